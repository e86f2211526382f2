/*
 * Prepares a package's logo images and its main uploaded file. SaveImages turns the configured
 * logo, either an SVG or a raster file, into a fixed set of PNG sizes named after the release id
 * in a target folder. GetMainFileAndVendorExtractionTypeFromUploadedFiles picks the main uploaded
 * file and refines the package type from file extensions. The SVG route converts through
 * ConvertSVGtoPNG with a magick.exe path derived from cs7zPath. The raster route uses
 * CreateNewImageSize, which always rescales from csImageLogoPath and may stamp an overlay, while
 * IsInstallerFileValid keeps framework dependency packages from being chosen as the main file.
 * Results go into shared instance state (csUploadedMainFile, coNextFastPackageType) or onto disk
 * rather than into return values.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Net.Http;
using System.Web;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Drawing;
using System.Security.Policy;
using System.Web.UI;
using System.Configuration.Assemblies;
using System.Linq.Expressions;
using System.Web.UI.WebControls;
using ZetaLongPaths;
using System.Web.UI.HtmlControls;
using System.Security.AccessControl;
using System.Security.Principal;

namespace elements
{
    public partial class clsNextFastPackage
    {

        /// <summary>
        /// Produces &lt;id&gt;.svg, &lt;id&gt;_main.png and &lt;id&gt;_256/_128/_64/_48/_32/_16.png
        /// in lsTargetPath. The SVG branch runs when csImageLogoPathSVG is set, and the raster
        /// branch runs only when it is empty, so at most one branch does work. Always returns true;
        /// failures reach only the log.
        /// </summary>
        public virtual bool SaveImages(string lsReleaseId, string lsTargetPath)
        {

            writeToLogFile("saveimagesx:  " + csImageLogoPath, false);
            writeToLogFile("overlaypathx: " + csImageOverlayPath, false);
            writeToLogFile("imageLogoPathSVGx: " + csImageLogoPathSVG, false);
            writeToLogFile("ReleaseId: " + lsReleaseId, false);




            if (csImageLogoPathSVG != "")
            {
                try
                {
                    // With an empty release id the SVG branch copies and converts nothing. The
                    // raster branch below has no such check and would write files named
                    // "_main.png", "_256.png" and so on.
                    if (lsReleaseId != "")
                    {

                        ZlpIOHelper.CopyFile(csImageLogoPathSVG, lsTargetPath + "\\" + lsReleaseId + ".svg", true);
                        // Old sized PNGs are removed one at a time, each in its own try, so a
                        // missing or locked file stops neither the remaining deletions nor the
                        // conversions that follow.
                        try
                        {
                            File.Delete(lsTargetPath + "\\" + lsReleaseId + "_256.png");
                        }
                        catch
                        {

                        }
                        try
                        {
                            File.Delete(lsTargetPath + "\\" + lsReleaseId + "_128.png");
                        }
                        catch
                        {

                        }
                        try
                        {
                            File.Delete(lsTargetPath + "\\" + lsReleaseId + "_64.png");
                        }
                        catch
                        {

                        }
                        try
                        {
                            File.Delete(lsTargetPath + "\\" + lsReleaseId + "_48.png");
                        }
                        catch
                        {

                        }
                        try
                        {
                            File.Delete(lsTargetPath + "\\" + lsReleaseId + "_32.png");
                        }
                        catch
                        {

                        }
                        try
                        {
                            File.Delete(lsTargetPath + "\\" + lsReleaseId + "_16.png");
                        }
                        catch
                        {

                        }
                        string lsFile = "\\magick\\magick.exe";
                        string lsPath = cs7zPath;
                        // magick.exe is expected in a magick folder under the same bin directory
                        // as cs7zPath. For example, C:\tool\bin\7z\7z.exe gives
                        // C:\tool\bin\magick\magick.exe. If cs7zPath contains no "\bin", IndexOf
                        // returns -1, Substring throws, and the outer catch logs it before any PNG
                        // is made.
                        lsPath = lsPath.Substring(0, lsPath.IndexOf("\\bin")) + "\\bin" + lsFile;
                        writeToLogFile("temp is " + lsPath, false);
                        lsFile = lsPath;
                        // Each call passes square dimensions, the output file and the converter
                        // path. The _main image is 2048 pixels square on this route versus 1024 on
                        // the raster route.
                        ConvertSVGtoPNG(2048, 2048, lsTargetPath + "\\" + lsReleaseId + "_main.png", lsFile);
                        ConvertSVGtoPNG(256, 256, lsTargetPath + "\\" + lsReleaseId + "_256.png", lsFile);
                        ConvertSVGtoPNG(128, 128, lsTargetPath + "\\" + lsReleaseId + "_128.png", lsFile);
                        ConvertSVGtoPNG(64, 64, lsTargetPath + "\\" + lsReleaseId + "_64.png", lsFile);
                        ConvertSVGtoPNG(48, 48, lsTargetPath + "\\" + lsReleaseId + "_48.png", lsFile);
                        ConvertSVGtoPNG(32, 32, lsTargetPath + "\\" + lsReleaseId + "_32.png", lsFile);
                        ConvertSVGtoPNG(16, 16, lsTargetPath + "\\" + lsReleaseId + "_16.png", lsFile);
                    }
                }
                catch (Exception ex)
                {
                    writeToLogFile("error ex " + ex.Message, false);
                }
            }


            // Raster route, taken only when a raster logo is configured and no SVG is.
            if (csImageLogoPath != "" && csImageLogoPathSVG == "")
            {

                // Clears every top-level PNG in the target folder, not only those of this release.
                // The logo itself is kept when it lives there, because the full paths are compared
                // without regard to case.
                foreach (string lsFile in Directory.GetFiles(lsTargetPath, "*.png", SearchOption.TopDirectoryOnly))
                {
                    if (lsFile.ToLower() != csImageLogoPath.ToLower())
                    {
                        File.Delete(lsFile);
                    }
                }

                // If the logo file does not exist, nothing is copied or generated, and the folder
                // is left without the PNGs the loop above removed.
                if (File.Exists(csImageLogoPath))
                {
                    // This unscaled copy is replaced by the 1024 rescale below, because
                    // CreateNewImageSize reads from csImageLogoPath and not from its target file.
                    // If that rescale fails, the copy remains.
                    File.Copy(csImageLogoPath, lsTargetPath + "\\" + lsReleaseId + "_main.png", true);

                    // The loop above has usually removed these files already. Each deletion is
                    // guarded, so a missing file is harmless.
                    try
                    {
                        File.Delete(lsTargetPath + "\\" + lsReleaseId + "_256.png");
                    }
                    catch
                    {

                    }
                    try
                    {
                        File.Delete(lsTargetPath + "\\" + lsReleaseId + "_128.png");
                    }
                    catch
                    {

                    }
                    try
                    {
                        File.Delete(lsTargetPath + "\\" + lsReleaseId + "_64.png");
                    }
                    catch
                    {

                    }
                    try
                    {
                        File.Delete(lsTargetPath + "\\" + lsReleaseId + "_48.png");
                    }
                    catch
                    {

                    }
                    try
                    {
                        File.Delete(lsTargetPath + "\\" + lsReleaseId + "_32.png");
                    }
                    catch
                    {

                    }
                    try
                    {
                        File.Delete(lsTargetPath + "\\" + lsReleaseId + "_16.png");
                    }
                    catch
                    {

                    }

                    // Each call writes a square image whose edge is the given number, for example
                    // 64x64 for _64.png.
                    CreateNewImageSize(lsTargetPath + "\\" + lsReleaseId + "_main.png", 1024);
                    CreateNewImageSize(lsTargetPath + "\\" + lsReleaseId + "_256.png", 256);
                    CreateNewImageSize(lsTargetPath + "\\" + lsReleaseId + "_128.png", 128);
                    CreateNewImageSize(lsTargetPath + "\\" + lsReleaseId + "_64.png", 64);
                    CreateNewImageSize(lsTargetPath + "\\" + lsReleaseId + "_48.png", 48);
                    CreateNewImageSize(lsTargetPath + "\\" + lsReleaseId + "_32.png", 32);
                    CreateNewImageSize(lsTargetPath + "\\" + lsReleaseId + "_16.png", 16);

                }


            }

            writeToLogFile(".", false);
            return true;
        }


        /// <summary>
        /// Draws the logo at csImageLogoPath stretched to a liHeight by liHeight square and saves
        /// it to lsTargetFile, so a non-square logo is distorted rather than padded. Any exception,
        /// such as an unreadable logo or a failed save, is swallowed and leaves no new file.
        /// </summary>
        void CreateNewImageSize(string lsTargetFile, int liHeight)
        {
            try
            {
                if (File.Exists(csImageLogoPath))
                {

                    Bitmap source = new Bitmap(csImageLogoPath);
                    Bitmap target = new Bitmap(liHeight, liHeight);
                    Graphics theGraph = Graphics.FromImage(target);
                    // Bicubic interpolation and high-quality smoothing are set before drawing so
                    // that they apply to both the downscaled logo and the overlay.
                    theGraph.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    theGraph.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    theGraph.DrawImage(source, 0, 0, liHeight, liHeight);
                    // A configured, existing overlay covers the bottom-right third, sized by
                    // integer division. For 256, 256/3 = 85, so it is drawn 85x85 at (170,170);
                    // for 16, it is 5x5 at (10,10). A failing overlay load is ignored and the
                    // image is saved without it.
                    if (ImageOverlayPath != "")
                    {
                        if (File.Exists(ImageOverlayPath))
                        {
                            try
                            {
                                Bitmap overlay = new Bitmap(ImageOverlayPath);
                                theGraph.DrawImage(overlay, liHeight / 3 * 2, liHeight / 3 * 2, liHeight / 3, liHeight / 3);
                            }
                            catch { }
                        }
                    }
                    target.Save(lsTargetFile);
                    target.Dispose();
                    theGraph.Dispose();


                }
            }
            catch
            {

            }
        }


        public virtual bool SaveToFile(string lsTargetFile, DataTable loParameterTable)
        {
            return true;
        }
        /// <summary>
        /// Returns false when the file name, lower-cased and without folder or extension, contains
        /// any of the listed framework package prefixes, and true otherwise. For example,
        /// Microsoft.VCLibs.x64.14.00.appx yields microsoft.vclibs.x64.14.00, which contains
        /// "microsoft.vclibs.", so it is rejected. A null name throws at the first ToLower.
        /// </summary>
        public static bool IsInstallerFileValid(string lsFileName)
        {

            bool lbResult = true;
            lsFileName = lsFileName.ToLower();
            writeToLogFile("installerfilevalid for " + lsFileName, false);

            if (Path.GetFileNameWithoutExtension(lsFileName).ToLower().Contains("microsoft.windowsappruntime."))
            {
                lbResult = false;
            }
            if (Path.GetFileNameWithoutExtension(lsFileName).ToLower().Contains("microsoft.vclibs."))
            {
                lbResult = false;
            }
            if (Path.GetFileNameWithoutExtension(lsFileName).ToLower().Contains("microsoft.ui.xaml."))
            {
                lbResult = false;
            }
            if (Path.GetFileNameWithoutExtension(lsFileName).ToLower().Contains("microsoft.net.native."))
            {
                lbResult = false;
            }
            if (Path.GetFileNameWithoutExtension(lsFileName).ToLower().Contains("microsoft.net.native."))
            {
                lbResult = false;
            }
            writeToLogFile("valid is " + lbResult.ToString(), false);
            return lbResult;

        }

        /// <summary>
        /// Sets csUploadedMainFile and may change coNextFastPackageType based on the files directly
        /// in csUploadedPath. Extension detection runs only when the current type is nothing,
        /// msstore, msstorexp or winget, so a type chosen elsewhere, such as wlan, is kept. The
        /// vsix and portable rules below run regardless and can overwrite the main file.
        /// </summary>
        public void GetMainFileAndVendorExtractionTypeFromUploadedFiles()
        {
            writeToLogFile("Detecting main installation files", true);
            writeToLogFile("GetMainFileAndVendorExtractionTypeFromUploadedFiles: " + coNextFastPackageType.ToString(), false);
            writeToLogFile("GetMainFileAndVendorExtractionTypeFromUploadedFiles: folder " + csUploadedPath, false);
            writeToLogFile("GetMainFileAndVendorExtractionTypeFromUploadedFiles: type " + this.SelectedType.ToString(), false);
            writeToLogFile("GetMainFileAndVendorExtractionTypeFromUploadedFiles: subtype " + this.SelectedSubType.ToString(), false);
            if (coNextFastPackageType == NextFastPackageTypeEnum.nothing || coNextFastPackageType == NextFastPackageTypeEnum.msstore || coNextFastPackageType == NextFastPackageTypeEnum.msstorexp || coNextFastPackageType == NextFastPackageTypeEnum.winget)
            {
                // An error such as a missing upload folder is swallowed, leaving whatever type and
                // main file were set before it.
                try
                {
                    // Files are tested in the order Directory.GetFiles returns them, and the first
                    // one with a recognised extension decides both type and main file. Endings are
                    // compared in lower case, so .MSI matches, and ".app.zip" maps to macos here,
                    // ahead of any portable zip handling.
                    foreach (string lsFile in Directory.GetFiles(csUploadedPath, "*.*", SearchOption.TopDirectoryOnly))
                    {
                        if (lsFile.ToLower().EndsWith(".msi"))
                        {
                            coNextFastPackageType = NextFastPackageTypeEnum.msi;
                            csUploadedMainFile = lsFile;
                            break;
                        }
                        if (lsFile.ToLower().EndsWith(".appv"))
                        {
                            coNextFastPackageType = NextFastPackageTypeEnum.appv;
                            csUploadedMainFile = lsFile;
                            break;
                        }

                        if (lsFile.ToLower().EndsWith(".pkg"))
                        {
                            coNextFastPackageType = NextFastPackageTypeEnum.macos;
                            csUploadedMainFile = lsFile;
                            break;
                        }
                        if (lsFile.ToLower().EndsWith(".dmg"))
                        {
                            coNextFastPackageType = NextFastPackageTypeEnum.macos;
                            csUploadedMainFile = lsFile;
                            break;
                        }
                        if (lsFile.ToLower().EndsWith(".bz2"))
                        {
                            coNextFastPackageType = NextFastPackageTypeEnum.macos;
                            csUploadedMainFile = lsFile;
                            break;
                        }
                        if (lsFile.ToLower().EndsWith(".app.zip"))
                        {
                            coNextFastPackageType = NextFastPackageTypeEnum.macos;
                            csUploadedMainFile = lsFile;
                            break;
                        }
                        if (lsFile.ToLower().EndsWith(".appx"))
                        {
                            // A framework package rejected by IsInstallerFileValid ends the whole
                            // scan, not just this file, so the type and main file keep their
                            // earlier values.
                            if (!IsInstallerFileValid(lsFile)) break;
                            coNextFastPackageType = NextFastPackageTypeEnum.msix;
                            csUploadedMainFile = lsFile;
                            break;
                        }
                        if (lsFile.ToLower().EndsWith(".msix"))
                        {
                            if (!IsInstallerFileValid(lsFile)) break;

                            coNextFastPackageType = NextFastPackageTypeEnum.msix;
                            csUploadedMainFile = lsFile;
                            break;
                        }
                        if (lsFile.ToLower().EndsWith(".appxbundle"))
                        {
                            if (!IsInstallerFileValid(lsFile)) break;
                            coNextFastPackageType = NextFastPackageTypeEnum.msix;
                            csUploadedMainFile = lsFile;
                            break;
                        }
                        if (lsFile.ToLower().EndsWith(".msixbundle"))
                        {
                            if (!IsInstallerFileValid(lsFile)) break;
                            coNextFastPackageType = NextFastPackageTypeEnum.msix;
                            csUploadedMainFile = lsFile;
                            break;
                        }
                        if (lsFile.ToLower().EndsWith(".msu"))
                        {
                            coNextFastPackageType = NextFastPackageTypeEnum.msu;
                            csUploadedMainFile = lsFile;
                            break;
                        }
                        if (lsFile.ToLower().EndsWith(".ppkg"))
                        {
                            coNextFastPackageType = NextFastPackageTypeEnum.ppkg;
                            csUploadedMainFile = lsFile;
                            break;
                        }

                        // Any of the four certificate endings, whether public certificate or key
                        // container, makes the upload a certificate package.
                        if (lsFile.ToLower().EndsWith(".crt") || lsFile.ToLower().EndsWith(".cer") || lsFile.ToLower().EndsWith(".pfx") || lsFile.ToLower().EndsWith(".p12"))
                        {
                            coNextFastPackageType = NextFastPackageTypeEnum.certificate;
                            csUploadedMainFile = lsFile;
                            break;
                        }

                    }
                    // The .exe fallback runs only while the type is still nothing or silent. An
                    // msstore, msstorexp or winget type that matched no known extension stays as
                    // it is.
                    if (coNextFastPackageType == NextFastPackageTypeEnum.nothing || coNextFastPackageType == NextFastPackageTypeEnum.silent)
                    {
                        foreach (string lsFile in Directory.GetFiles(csUploadedPath, "*.*", SearchOption.TopDirectoryOnly))
                        {
                            if (lsFile.ToLower().EndsWith(".exe"))
                            {
                                // An executable whose path contains deliveries_setup.exe stops
                                // this search, leaving the type unchanged even if another .exe
                                // follows.
                                if (lsFile.ToLower().Contains("deliveries_setup.exe")) break;


                                coNextFastPackageType = NextFastPackageTypeEnum.silent;
                                csUploadedMainFile = lsFile;
                                break;
                            }
                        }
                    }
                }
                catch
                {

                }
            }

            if (coNextFastPackageType == NextFastPackageTypeEnum.wlan)
            {

                // With several XML files, each overwrites the previous one, so the last one
                // returned becomes the main file.
                foreach (string lsFile in Directory.GetFiles(csUploadedPath, "*.xml", SearchOption.TopDirectoryOnly))
                {
                    csUploadedMainFile = lsFile;
                }

            }


            // .vsixpackage files are scanned after .vsix ones, so if both exist, a .vsixpackage
            // file wins.
            if (SelectedSubType == SelectedSubTypeEnum.vsix)
            {
                foreach (string lsFile in Directory.GetFiles(csUploadedPath, "*.vsix", SearchOption.TopDirectoryOnly))
                {
                    csUploadedMainFile = lsFile;
                }
                foreach (string lsFile in Directory.GetFiles(csUploadedPath, "*.vsixpackage", SearchOption.TopDirectoryOnly))
                {
                    csUploadedMainFile = lsFile;
                }

            }

            // A zip is used only when no main file has been found so far and the upload is
            // portable. Again, the last one listed is taken.
            if (csUploadedMainFile == "" && UploadType == UploadTypeEnum.portable)
            {
                foreach (string lsFile in Directory.GetFiles(csUploadedPath, "*.zip", SearchOption.TopDirectoryOnly))
                {
                    csUploadedMainFile = lsFile;
                }

            }

            // Logs the final type and main file, so the outcome of all the rules above can be
            // checked in the log.
            writeToLogFile("GetMainFileAndTypeFromUploadedFiles: now " + coNextFastPackageType.ToString(), false);
            writeToLogFile("GetMainFileAndTypeFromUploadedFiles: csVirtualUploadedOriginalMainFile " + csUploadedMainFile, false);
        }
    }

}
