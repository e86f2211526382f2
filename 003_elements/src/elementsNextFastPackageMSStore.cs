/*
 * Turns Microsoft Store apps and Windows update packages (.msu/.cab) into packages described by a
 * generated deploy XML document. For store apps, ReadAllMetaDataFromOnline fills UploadedPath with
 * package files from an external downloader, takes publisher, name, version, description and a
 * logo from a catalog XML, then keeps one valid installer as UploadedMainFile and deletes the
 * other candidates. For update packages, ReadAllMetaDataFromInstallerFile reads architecture and a
 * KB number from .msu file names and unpacks .cab files. Both CreateDeployXML overrides only read
 * properties such as Product, Manufacturer, ReleaseName, UninstallKey and UploadedMainFile, so the
 * metadata readers have to run first. Most file, process and download steps swallow their
 * exceptions, so a failure usually shows up only as missing files or empty properties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

using Newtonsoft.Json;

namespace elements
{
    /// <summary>
    /// Store-app package: takes metadata from extracted manifests or from the store catalog, picks
    /// one installer file, and writes an msstore deploy document that installs it through an
    /// appinstaller task.
    /// </summary>
    public class clsNextFastPackageMSStore : clsNextFastPackage
    {
        /// <summary>
        /// Loads the bundle manifest first and then the package manifest, both through
        /// LoadFromManifestFile. If both files exist, both are loaded in that order, so anything
        /// the second load assigns is applied after the bundle's values.
        /// </summary>
        public override void ReadAllMetaDataFromExtractedMainFile(bool lbOnlyAppMeta)
        {
            clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromExtractedMainFile", false);


            // Paths are joined with a literal backslash, so ExtractedPath is expected to have no
            // trailing separator. For example, C:\x gives
            // C:\x\AppxMetadata\AppxBundleManifest.xml.
            clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromExtractedMainFile " + this.ExtractedPath + "\\AppxMetadata\\AppxBundleManifest.xml", false);
            if (System.IO.File.Exists(this.ExtractedPath + "\\AppxMetadata\\AppxBundleManifest.xml"))
            {
                clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromExtractedMainFile reading from " + this.ExtractedPath + "\\AppxMetadata\\AppxBundleManifest.xml", false);
                LoadFromManifestFile(this.ExtractedPath + "\\AppxMetadata\\AppxBundleManifest.xml", lbOnlyAppMeta);
            }
            clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromExtractedMainFile " + this.ExtractedPath + "\\AppxManifest.xml", false);
            if (System.IO.File.Exists(this.ExtractedPath + "\\AppxManifest.xml"))
            {
                clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromExtractedMainFile reading from " + this.ExtractedPath + "\\AppxManifest.xml", false);
                LoadFromManifestFile(this.ExtractedPath + "\\AppxManifest.xml", lbOnlyAppMeta);
            }

        }
        /// <summary>
        /// Fills UploadedPath with the store package files, reads catalog metadata and the logo,
        /// then settles on UploadedMainFile and deletes the competing main candidates. Because
        /// every download and directory step swallows its exceptions, failures only appear as
        /// absent files or an empty UploadedMainFile.
        /// </summary>
        public override void ReadAllMetaDataFromOnline()
        {
            clsNextFastPackage.writeToLogFile("readallmetadatafromonline msstore!!! ", false);
            clsNextFastPackage.writeToLogFile("uploadparameter0 " + this.UploadParameter0, false);
            clsNextFastPackage.writeToLogFile("uploadparameter1 " + this.UploadParameter1, false);
            clsNextFastPackage.writeToLogFile("uploadparameter2 " + this.UploadParameter2, false);

            // Sets TLS 1.2 process-wide before the WebClient logo download below. Because
            // ServicePointManager is global, this also applies to any later HTTP call in the
            // process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            clsNextFastPackage.writeToLogFile("found packages", false);
            clsNextFastPackage.writeToLogFile("looking for existing files  in " + this.UploadedPath, false);
            try
            {
                // CreateDirectory does nothing when the folder already exists. Any other error is
                // ignored, and the GetFiles calls below then decide what happens.
                Directory.CreateDirectory(this.UploadedPath);
            }
            catch
            {

            }
            // If even one file is already in UploadedPath, the download is skipped, so a second
            // run reuses the earlier files instead of fetching them again. The loop body only
            // clears the flag and logs the skip.
            bool lbDownload = true;
            try
            {
                foreach (string file in Directory.GetFiles(this.UploadedPath)) { lbDownload = false; clsNextFastPackage.writeToLogFile("found existing files  in " + this.UploadedPath + " must skip", false); }
            }
            catch
            {
            }
            if (lbDownload)
            {
                // The downloader gets two quoted arguments: UploadParameter1, which is the same
                // identifier used for the catalog lookup below, and the target folder.
                // UploadedMainFile is cleared only on this download path.
                string lsArgs = QuoteArgument(this.UploadParameter1) + " " + QuoteArgument(this.UploadedPath);
                this.UploadedMainFile = "";
                clsNextFastPackage.writeToLogFile("running " + this.MSStoreDownloader + " [" + lsArgs + "]", false);
                Process unpacker = new Process
                {
                    StartInfo = { Arguments = lsArgs, FileName = MSStoreDownloader }
                };
                // Blocks until the downloader exits, with no timeout. Whether it succeeded is
                // judged only afterwards, by which files turn up in UploadedPath.
                unpacker.Start();
                unpacker.WaitForExit();
                clsNextFastPackage.writeToLogFile("done " + MSStoreDownloader + " [" + lsArgs + "]", false);
            }

            lbDownload = true;
            foreach (string file in Directory.GetFiles(this.ImagePath)) { lbDownload = false; }
            try
            {
                clsNextFastPackage.writeToLogFile("reading msstorexmlpath " + this.MSStoreXMLPath, false);

                DataSet loDS = new DataSet();

                // The catalog XML is loaded into a DataSet. A table named msstore with
                // packageidentifier, imageurl, publisher, packagename, version and
                // shortdescription columns is expected; if it is missing, the failure lands in the
                // outer catch and no metadata is set.
                loDS.ReadXml(this.MSStoreXMLPath);
                // Single quotes are doubled for the DataTable.Select filter, so O'Neil becomes
                // 'O''Neil'. A null parameter becomes an empty string and matches only rows whose
                // identifier is empty.
                string lsPackageIdentifier = (this.UploadParameter1 ?? "").Replace("'", "''");
                // If several catalog rows match, each one downloads its logo over the previous
                // _logo.png and overwrites the properties, so the last matching row wins.
                foreach (DataRow loRow in loDS.Tables["msstore"].Select("packageidentifier='" + lsPackageIdentifier + "'"))
                {
                    try
                    {
                        clsNextFastPackage.writeToLogFile("downloading from " + loRow["imageurl"].ToString(), false);
                        clsNextFastPackage.writeToLogFile("downloading to " + this.ImagePath, false);
                        using (WebClient lo = new WebClient())
                        {
                            // The logo request is sent with the current Windows identity's
                            // credentials. The image is always saved as _logo.png in ImagePath,
                            // replacing any earlier file.
                            lo.UseDefaultCredentials = true;
                            try
                            {
                                Directory.CreateDirectory(this.ImagePath);
                            }
                            catch
                            {
                            }
                            try
                            {
                                lo.DownloadFile(loRow["imageurl"].ToString(), this.ImagePath + "\\_logo.png");
                            }
                            catch
                            {

                            }
                        }
                    }
                    catch
                    {

                    }

                    // Publisher and package name pass through the clsString flatten helpers. The
                    // catalog version becomes ReleaseName rather than Version, and the short
                    // description lands in DescriptionDE, which later makes CreateDeployXML emit a
                    // descriptionde config entry.
                    this.Manufacturer = clsString.FlattenManufacturer(loRow["publisher"].ToString());
                    this.Product = clsString.FlattenProduct(loRow["packagename"].ToString());
                    this.ReleaseName = loRow["version"].ToString();
                    this.DescriptionDE = loRow["shortdescription"].ToString();
                }

            }
            catch
            {
            }

            #region cleaning up folder

            bool lbBundleFound = false;
            foreach (string file in Directory.GetFiles(this.UploadedPath))
            {
                // Files ending in .eappxbundle are deleted before the candidate table is built, so
                // they can never become the main file.
                if (file.ToLower().EndsWith(".eappxbundle")) { File.Delete(file); }
                if (file.ToLower().EndsWith(".msix")) { lbBundleFound = true; }
                if (file.ToLower().EndsWith(".msixbundle")) { lbBundleFound = true; }
            }

            // Holds one row per file with a recognised package extension. Only rows flagged
            // mainfile take part in the selection and deletion passes below; rows that are never
            // flagged keep DBNull in that column.
            DataTable loFiles = new DataTable();
            loFiles.Columns.Add("file", typeof(string));
            loFiles.Columns.Add("size", typeof(long));
            loFiles.Columns.Add("architecture", typeof(string));
            loFiles.Columns.Add("type", typeof(string));
            loFiles.Columns.Add("version", typeof(string));
            loFiles.Columns.Add("calculatedversion", typeof(string));
            loFiles.Columns.Add("mainfile", typeof(bool));

            foreach (string file in Directory.GetFiles(this.UploadedPath))
            {
                DataRow loRow = loFiles.NewRow();
                loRow["file"] = file;

                loRow["size"] = new FileInfo(file).Length;
                if (Path.GetFileNameWithoutExtension(file).ToLower().Contains("_x86_"))
                {
                    loRow["architecture"] = "x86";
                }
                if (Path.GetFileNameWithoutExtension(file).ToLower().Contains("_x64_"))
                {
                    loRow["architecture"] = "x64";
                }
                if (Path.GetFileNameWithoutExtension(file).ToLower().Contains("_arm64_"))
                {
                    loRow["architecture"] = "arm64";
                }
                if (Path.GetFileNameWithoutExtension(file).ToLower().Contains("_neutral_"))
                {
                    loRow["architecture"] = "neutral";
                }

                // The type comes from the extension. Only .appxbundle and .msixbundle start out
                // flagged as main files; .appx and .msix rows are flagged later, and only if no
                // bundle was chosen.
                if (file.ToLower().EndsWith(".appx"))
                {
                    loRow["type"] = "appx";
                }
                if (file.ToLower().EndsWith(".msix"))
                {
                    loRow["type"] = "msix";
                }
                if (file.ToLower().EndsWith(".appxbundle"))
                {
                    loRow["type"] = "appxbundle";
                    loRow["mainfile"] = true;
                }
                if (file.ToLower().EndsWith(".msixbundle"))
                {

                    loRow["type"] = "msixbundle";
                    loRow["mainfile"] = true;
                }
                loRow["version"] = clsString.GetVersionFromFilename(Path.GetFileNameWithoutExtension(file));
                // calculatedversion is stored as a string, so the sorts below compare it as text
                // rather than as numbers.
                loRow["calculatedversion"] = clsString.GetCalculatedVersionZeroed(loRow["version"].ToString());
                // A file with no recognised extension has DBNull as its type, which ToString turns
                // into "", so it is never added to the table.
                if (loRow["type"].ToString() != "")
                {
                    loFiles.Rows.Add(loRow);
                }
            }

            // Valid bundles are visited in ascending calculatedversion order, and each valid one
            // overwrites UploadedMainFile, so the highest-sorting valid bundle is kept. For
            // example, with valid bundles at 1.0 and 2.0, the 2.0 bundle wins.
            foreach (DataRow loRow in loFiles.Select("mainfile='true'", "calculatedversion asc"))
            {
                if (clsNextFastPackage.IsInstallerFileValid(loRow["file"].ToString()))
                {
                    this.UploadedMainFile = loRow["file"].ToString();
                }
            }

            clsNextFastPackage.writeToLogFile("uploadedmainfile1 is [" + this.UploadedMainFile + "]", false);
            // When no valid bundle exists, valid .msix files become candidates. The arm64 builds
            // are excluded from the selection pass.
            if (this.UploadedMainFile == "")
            {
                foreach (DataRow loRow in loFiles.Rows)
                {
                    if (loRow["type"].ToString() == "msix")
                    {
                        if (clsNextFastPackage.IsInstallerFileValid(loRow["file"].ToString()))
                        {
                            loRow["mainfile"] = true;
                        }
                    }
                }

                // The last valid row wins, so the highest version is kept. For equal versions, the
                // descending architecture sort places x86 before x64 before neutral, so x64 is
                // kept over x86.
                foreach (DataRow loRow in loFiles.Select("mainfile='true' and architecture<>'arm64'", "calculatedversion asc, architecture desc"))
                {
                    if (clsNextFastPackage.IsInstallerFileValid(loRow["file"].ToString()))
                    {
                        this.UploadedMainFile = loRow["file"].ToString();
                    }
                }
            }
            // Same fallback as above, but for .appx files, and it runs only when neither a bundle
            // nor an msix was chosen.
            if (this.UploadedMainFile == "")
            {
                foreach (DataRow loRow in loFiles.Rows)
                {
                    if (loRow["type"].ToString() == "appx")
                    {
                        if (clsNextFastPackage.IsInstallerFileValid(loRow["file"].ToString()))
                        {
                            loRow["mainfile"] = true;
                        }
                    }
                }

                foreach (DataRow loRow in loFiles.Select("mainfile='true' and architecture<>'arm64'", "calculatedversion asc, architecture desc"))
                {
                    if (clsNextFastPackage.IsInstallerFileValid(loRow["file"].ToString()))
                    {
                        this.UploadedMainFile = loRow["file"].ToString();
                    }
                }
            }

            clsNextFastPackage.writeToLogFile("uploadedmainfile2 is [" + this.UploadedMainFile + "]", false);

            // Deletes every flagged file except the chosen one, meaning unselected bundles and
            // validated msix/appx rows. Files that were never flagged stay on disk; for example,
            // the plain .msix files stay when a bundle was chosen.
            foreach (DataRow loRow in loFiles.Select("mainfile='true'"))
            {
                if (loRow["file"].ToString() != this.UploadedMainFile)
                {
                    File.Delete(loRow["file"].ToString());
                }
            }
            #endregion

            clsNextFastPackage.writeToLogFile("uploadedmainfile3 is [" + this.UploadedMainFile + "]", false);

        }


        /// <summary>
        /// Builds the msstore deploy document from properties that ReadAllMetaDataFromOnline or the
        /// manifest readers set earlier. The result is stored in Deploy.
        /// </summary>
        public override void CreateDeployXML()
        {
            clsNextFastPackage.writeToLogFile("creating deploy.xml for msstore", false);
            foreach (DataRow loRow in this.FastWrapperParameterTable.Rows)
            {
                switch (loRow["type"].ToString())
                {
                    case "silentinstallparameters":
                        string lsSilentInstallParameters = loRow["parameter0"].ToString(); break;
                    case "silentuninstallparameters":
                        string lsSilentUnInstallParameters = loRow["parameter0"].ToString(); break;
                    case "silentuninstallfilex86":
                        string lsSilentUninstallFileX86 = loRow["parameter0"].ToString().Replace("/", "\\"); break;
                    case "silentuninstallfilex64":
                        string lsSilentUninstallFileX64 = loRow["parameter0"].ToString().Replace("/", "\\"); break;
                    case "uninstallkey":
                        string lsUninstallKey = loRow["parameter0"].ToString(); break;
                    case "uploadparameter0":
                        string lsParameter0 = loRow["parameter0"].ToString(); break;
                    case "uploadparameter1":
                        string lsParameter1 = loRow["parameter0"].ToString(); break;
                    case "uploadparameter2":
                        string lsParameter2 = loRow["parameter0"].ToString(); break;
                }
            }

            // The XML is assembled as text. Values other than the descriptions are inserted as-is,
            // so they must not contain XML special characters, or LoadXml at the end fails.
            StringBuilder lo = new StringBuilder();
            lo.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            lo.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            lo.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            lo.AppendLine("<metadata>");
            lo.AppendLine(" <productname>" + this.Product + "</productname>");
            lo.AppendLine(" <productversion>" + this.Version + "</productversion>");
            // The product code is upper-cased only when MSStoreType is "msi"; otherwise
            // UninstallKey is written unchanged.
            if (this.MSStoreType == "msi")
            {
                lo.AppendLine(" <productcode>" + this.UninstallKey.ToUpper() + "</productcode>");
            }
            else
            {
                lo.AppendLine(" <productcode>" + this.UninstallKey + "</productcode>");
            }

            lo.AppendLine(" <manufacturer>" + this.Manufacturer + "</manufacturer>");
            lo.AppendLine(" <packager>fentatia</packager>");
            // The creation date uses local time in yyyy-MM-dd format.
            lo.AppendLine(" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            lo.AppendLine(" <type>msstore</type>");
            lo.AppendLine(" <releaseversion>" + this.ReleaseName + "</releaseversion>");
            if (this.Languages != "")
            {
                lo.AppendLine("    <languages>" + this.Languages + "</languages>");
            }
            lo.AppendLine(" <architecture>" + this.ArchitectureAsString + "</architecture>");
            if (this.MainInstallFolderx86 != "")
            {
                lo.AppendLine("    <maininstallfolderx86>" + this.MainInstallFolderx86 + "</maininstallfolderx86>");
            }
            if (this.MainInstallFolderx64 != "")
            {
                lo.AppendLine("    <maininstallfolderx64>" + this.MainInstallFolderx64 + "</maininstallfolderx64>");
            }
            if (this.MainInstallExe != "")
            {
                lo.AppendLine("    <maininstallexe>" + this.MainInstallExe + "</maininstallexe>");
            }
            lo.AppendLine("</metadata>");

            lo.AppendLine("  <install>");
            lo.AppendLine("    <tasks>");
            // These two comments record the package format and the main file name in the generated
            // XML; they do not drive any task.
            lo.AppendLine("<!-- packageformat " + this.MSStoreType + " -->");
            lo.AppendLine("<!-- packageformat " + Path.GetFileName(this.UploadedMainFile) + " -->");
            // Contains is used rather than EndsWith, so bundle names such as App.msixbundle or
            // App.appxbundle also get the appinstaller task. If no main file was chosen, no
            // install task is written.
            if (this.UploadedMainFile.ToString().ToLower().Contains(".msix") || this.UploadedMainFile.ToString().ToLower().Contains(".appx"))
            {
                lo.AppendLine("<appinstaller action=\"install\" filename=\"" + Path.GetFileName(this.UploadedMainFile) + "\" />");
            }

            // Only the exact string x64 writes to the native Uninstall key. Every other
            // architecture value, including neutral or empty, goes under WOW6432Node.
            // SystemComponent=1 is written as a DWORD.
            if (this.ArchitectureAsString == "x64")
            {
                lo.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"DisplayName\" value=\"" + this.Manufacturer + " " + this.Product + "\" type=\"REG_SZ\" />");
                lo.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"DisplayVersion\" value=\"" + this.ReleaseName + "\" type=\"REG_SZ\" />");
                lo.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"Publisher\" value=\"" + this.Manufacturer + "\" type=\"REG_SZ\" />");
                lo.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");
            }
            else
            {
                lo.AppendLine("<addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"DisplayName\" value=\"" + this.Manufacturer + " " + this.Product + "\" type=\"REG_SZ\" />");
                lo.AppendLine("<addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"DisplayVersion\" value=\"" + this.ReleaseName + "\" type=\"REG_SZ\" />");
                lo.AppendLine("<addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"Publisher\" value=\"" + this.Manufacturer + "\" type=\"REG_SZ\" />");
                lo.AppendLine("<addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");

            }

            lo.AppendLine("    </tasks>");
            lo.AppendLine("  </install>");
            lo.AppendLine("  <uninstall>");
            lo.AppendLine("    <tasks>");

            if (this.UploadedMainFile.ToString().ToLower().Contains(".msix") || this.UploadedMainFile.ToString().ToLower().Contains(".appx"))
            {
                string lsPackageName = this.ManifestAppName;
                if (lsPackageName == "")
                {
                    lsPackageName = Path.GetFileNameWithoutExtension(this.UploadedMainFile);
                    if (lsPackageName.IndexOf("_") > 0)
                    {
                        try
                        {
                            lsPackageName = lsPackageName.Substring(0, lsPackageName.IndexOf("_"));
                        }
                        catch
                        {
                        }
                    }
                }

                lo.AppendLine("<appinstaller action=\"uninstall\" name=\"" + lsPackageName + "\" />");
            }



            if (this.ArchitectureAsString == "x64")
            {
                // The removeregkey path ends with a backslash, so the value reads Uninstall\{key}\
                // before the closing quote.
                lo.AppendLine("<removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\\\" />");
            }
            else
            {
                lo.AppendLine("<removeregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\\\" />");
            }


            lo.AppendLine("    </tasks>");
            lo.AppendLine("  </uninstall>");
            // Repair has no real work: it only aborts with exit code 0.
            lo.AppendLine("<repair>");
            lo.AppendLine("<tasks>");
            lo.AppendLine("<abort exitcode=\"0\" />");
            lo.AppendLine("</tasks>");
            lo.AppendLine("</repair>");
            bool lbConfiguration = false;
            // The configuration section is written only when at least one description is
            // non-empty. Each description is passed through EncodeAsHTML so it can sit inside an
            // attribute.
            if (this.DescriptionDE != "" || this.DescriptionEN != "" || this.DescriptionFR != "" || this.DescriptionIT != "" || this.DescriptionES != "")
            {
                lbConfiguration = true;
            }

            if (lbConfiguration)
            {
                lo.AppendLine("<configuration>");
                if (this.DescriptionEN != "")
                {
                    lo.AppendLine("<config type=\"meta\" name=\"descriptionen\" value=\"" + clsString.EncodeAsHTML(this.DescriptionEN, true) + "\" />");
                }
                if (this.DescriptionDE != "")
                {
                    lo.AppendLine("<config type=\"meta\" name=\"descriptionde\" value=\"" + clsString.EncodeAsHTML(this.DescriptionDE, true) + "\" />");
                }
                if (this.DescriptionFR != "")
                {
                    lo.AppendLine("<config type=\"meta\" name=\"descriptionfr\" value=\"" + clsString.EncodeAsHTML(this.DescriptionFR, true) + "\" />");
                }
                if (this.DescriptionIT != "")
                {
                    lo.AppendLine("<config type=\"meta\" name=\"descriptionit\" value=\"" + clsString.EncodeAsHTML(this.DescriptionIT, true) + "\" />");
                }
                if (this.DescriptionES != "")
                {
                    lo.AppendLine("<config type=\"meta\" name=\"descriptiones\" value=\"" + clsString.EncodeAsHTML(this.DescriptionES, true) + "\" />");
                }
                lo.AppendLine("</configuration>");
            }



            lo.AppendLine("</deploy>");

            // The full XML is logged before parsing. If parsing fails, the error message is logged
            // and Deploy is left as a new, empty XmlDocument.
            clsNextFastPackage.writeToLogFile(lo.ToString(), false);
            try
            {
                this.Deploy = new XmlDocument();
                this.Deploy.LoadXml(lo.ToString());
            }
            catch (Exception ex)
            {
                clsNextFastPackage.writeToLogFile("error: " + ex.Message, false);
            }
        }




        /// <summary>
        /// Deletes FinalPath recursively and recreates it empty. Both arguments are ignored, and it
        /// returns true even when either step failed.
        /// </summary>
        public override bool SaveToFile(string lsTargetFile, System.Data.DataTable loParamterTable)
        {

            try
            {
                Directory.Delete(this.FinalPath, true);
            }
            catch
            {
            }
            try
            {
                Directory.CreateDirectory(this.FinalPath);
            }
            catch
            {
            }
            return true;
        }
        /// <summary>
        /// Quotes one argument using the Windows command-line rules. Backslashes right before a
        /// quote are doubled and the quote is escaped; trailing backslashes are doubled before the
        /// closing quote; any other backslash stays as it is. For example, C:\dir\ becomes
        /// "C:\dir\\" and a"b becomes "a\"b". A null value becomes "".
        /// </summary>
        private static string QuoteArgument(string lsValue)
        {
            lsValue = lsValue ?? "";
            StringBuilder loSB = new StringBuilder("\"");
            int liBackslashes = 0;
            foreach (char c in lsValue)
            {
                if (c == '\\') { liBackslashes++; continue; }
                if (c == '"') { loSB.Append('\\', liBackslashes * 2 + 1); loSB.Append('"'); }
                else { loSB.Append('\\', liBackslashes); loSB.Append(c); }
                liBackslashes = 0;
            }
            loSB.Append('\\', liBackslashes * 2);
            loSB.Append('"');
            return loSB.ToString();
        }
        /// <summary>
        /// Returns the value for the key, or the default of the value type when the key is absent:
        /// null for reference types, 0 for numbers.
        /// </summary>
        private static Vtype dictGet<Ktype, Vtype>(Dictionary<Ktype, Vtype> dict, Ktype key)
        {
            if (dict.ContainsKey(key))
            {
                return dict[key];
            }
            return default(Vtype);
        }
    }

    /// <summary>
    /// Windows update package: reads architecture and a KB number from .msu file names and writes
    /// deploy tasks that run wusa.exe and dism.exe.
    /// </summary>
    public class clsNextFastPackageMSU : clsNextFastPackage
    {

        public clsNextFastPackageMSU() { }
        /// <summary>
        /// Each instance starts with a fresh upper-case GUID in braces. The getter generates a new
        /// one only when the key was set to "", so the product code differs per instance unless it
        /// is assigned.
        /// </summary>
        string csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
        public override string UninstallKey
        {
            get
            {
                if (this.csUninstallKey == "")
                {
                    this.csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                }
                return this.csUninstallKey;
            }
            set
            {
                this.csUninstallKey = value;
            }
        }
        /// <summary>
        /// Builds a deploy document of type silent from the files currently in UploadedPath.
        /// UploadedPath must exist, because the GetFiles calls here are not guarded.
        /// </summary>
        public override void CreateDeployXML()
        {

            System.Text.StringBuilder lo = new StringBuilder();
            lo.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            lo.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            lo.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            lo.AppendLine("<metadata>");
            lo.AppendLine(" <productname>" + this.Product + "</productname>");
            lo.AppendLine(" <productversion>" + this.Version + "</productversion>");
            lo.AppendLine(" <productcode>" + this.UninstallKey + "</productcode>");
            lo.AppendLine(" <manufacturer>" + this.Manufacturer + "</manufacturer>");
            lo.AppendLine(" <packager>fentatia</packager>");
            lo.AppendLine(" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            lo.AppendLine(" <type>silent</type>");
            lo.AppendLine(" <releaseversion>" + this.ReleaseName + "</releaseversion>");
            lo.AppendLine(" <architecture>" + this.ArchitectureAsString + "</architecture>");
            if (this.MainInstallFolderx86 != "")
            {
                lo.AppendLine("    <maininstallfolderx86>" + this.MainInstallFolderx86 + "</maininstallfolderx86>");
            }
            if (this.MainInstallFolderx64 != "")
            {
                lo.AppendLine("    <maininstallfolderx64>" + this.MainInstallFolderx64 + "</maininstallfolderx64>");
            }
            if (this.MainInstallExe != "")
            {
                lo.AppendLine("    <maininstallexe>" + this.MainInstallExe + "</maininstallexe>");
            }
            if (this.Languages != "")
            {
                lo.AppendLine("    <languages>" + this.Languages + "</languages>");
            }
            lo.AppendLine("</metadata>");

            lo.AppendLine("  <install>");
            lo.AppendLine("<!-- patching -->");
            lo.AppendLine("    <tasks>");
            // Each .msu file gets a wusa.exe call with its file name plus /quiet /norestart, in
            // the order GetFiles returns them.
            foreach (string file in Directory.GetFiles(this.UploadedPath, "*.msu"))
            {
                lo.AppendLine("<execute path=\"wusa.exe\">");
                lo.AppendLine("<parameters>");
                lo.AppendLine("<parameter>" + Path.GetFileName(file) + "</parameter>");
                lo.AppendLine("<parameter>/quiet</parameter>");
                lo.AppendLine("<parameter>/norestart</parameter>");
                lo.AppendLine("</parameters>");
                lo.AppendLine("</execute>");
            }
            // Each .cab file is added with DISM against the running system. The path is written
            // relative to %CurrentFolder%, which stays unexpanded in the XML.
            foreach (string file in Directory.GetFiles(this.UploadedPath, "*.cab"))
            {
                lo.AppendLine("<execute path=\"dism.exe\">");
                lo.AppendLine("<parameters>");
                lo.AppendLine("<parameter>/Online</parameter>");
                lo.AppendLine("<parameter>/Add-Package</parameter>");
                lo.AppendLine("<parameter>/PackagePath:\"%CurrentFolder%\\" + Path.GetFileName(file) + "\"</parameter>");
                lo.AppendLine("</parameters>");
                lo.AppendLine("</execute>");
            }


            // Registry entries always go to the native Uninstall key, whatever
            // ArchitectureAsString is. DisplayName combines Product and Version.
            lo.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"DisplayName\" value=\"" + this.Product + " " + this.Version + "\" type=\"REG_SZ\" />");
            lo.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"DisplayVersion\" value=\"" + this.ReleaseName + "\" type=\"REG_SZ\" />");
            lo.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"Publisher\" value=\"" + this.Manufacturer + "\" type=\"REG_SZ\" />");
            lo.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");

            lo.AppendLine("    </tasks>");
            lo.AppendLine("  </install>");
            lo.AppendLine("  <uninstall>");
            lo.AppendLine("    <tasks>");
            // Only .msu files get an uninstall step, through wusa /uninstall. The .cab packages
            // added with DISM have no matching removal task.
            foreach (string file in Directory.GetFiles(this.UploadedPath, "*.msu"))
            {
                lo.AppendLine("<execute path=\"wusa.exe\">");
                lo.AppendLine("<parameters>");
                lo.AppendLine("<parameter>" + Path.GetFileName(file) + "</parameter>");
                lo.AppendLine("<parameter>/uninstall</parameter>");

                lo.AppendLine("<parameter>/quiet</parameter>");
                lo.AppendLine("<parameter>/norestart</parameter>");
                lo.AppendLine("</parameters>");
                lo.AppendLine("</execute>");
            }

            lo.AppendLine("         <removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\\\" />");
            lo.AppendLine("    </tasks>");
            lo.AppendLine("  </uninstall>");
            lo.AppendLine("<repair>");
            lo.AppendLine("<tasks>");
            lo.AppendLine("<abort exitcode=\"0\" />");
            lo.AppendLine("</tasks>");
            lo.AppendLine("</repair>");
            lo.AppendLine("</deploy>");

            // A parse failure here is ignored without logging, and Deploy stays empty.
            try
            {
                this.Deploy = new XmlDocument();
                this.Deploy.LoadXml(lo.ToString());
            }
            catch
            {

            }
        }
        /// <summary>
        /// Copies the .msu and .cab files into FinalZipPath, then extracts the setup archive there.
        /// File.Copy does not overwrite, so a file that is already present throws and is skipped.
        /// </summary>
        public override void CopyAllFilesFromUploadedToFinalZip()
        {
            try
            {
                foreach (string file in Directory.GetFiles(this.UploadedPath))
                {
                    if (file.ToLower().EndsWith(".msu"))
                    {
                        try
                        {
                            File.Copy(file, this.FinalZipPath + "\\" + Path.GetFileName(file));
                        }
                        catch
                        {
                        }
                    }
                    if (file.ToLower().EndsWith(".cab"))
                    {
                        try
                        {
                            File.Copy(file, this.FinalZipPath + "\\" + Path.GetFileName(file));
                        }
                        catch
                        {
                        }
                    }

                }
            }
            catch
            {
            }
            // The setup archive is read with the DotNetZip library. It is opened outside any try,
            // so a missing or unreadable archive throws out of this method.
            using (Ionic.Zip.ZipFile zipfile = Ionic.Zip.ZipFile.Read(this.DeliveriesSetupPath))
            {

                foreach (Ionic.Zip.ZipEntry entry in zipfile)
                {

                    // Any entry whose name contains deploy.xml, in any letter case, is skipped, so
                    // the deploy document generated for this package is not replaced by the one in
                    // the archive.
                    if (entry.FileName.ToLower().Contains("deploy.xml") == false)
                    {
                        try
                        {
                            // Entries are flattened to their file names, so same-named files from
                            // different folders overwrite each other through FileMode.Create.
                            // Directory entries give an empty file name; opening that path fails,
                            // and the error is caught.
                            clsNextFastPackage.writeToLogFile("adding file " + Path.GetFileName(entry.FileName), false);
                            MemoryStream ms = new System.IO.MemoryStream();
                            entry.Extract(ms);
                            ms.Seek(0, SeekOrigin.Begin);
                            using (FileStream fileStream = new FileStream(this.FinalZipPath + "\\" + Path.GetFileName(entry.FileName), FileMode.Create, FileAccess.Write))
                            {
                                ms.CopyTo(fileStream);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Sets Manufacturer, ArchitectureAsString and Product from the uploaded files.
        /// Architecture defaults to x64 and Product to the KB text, which is empty when no .msu
        /// file is present.
        /// </summary>
        public override void ReadAllMetaDataFromInstallerFile()
        {
            string lsArchitectureAsString = "x64";
            string lsMSUFamilyMeta = "";
            clsString loS = new clsString();
            try
            {
                foreach (string file in Directory.GetFiles(this.UploadedPath))
                {

                    if (file.ToLower().EndsWith(".msu"))
                    {
                        // Architecture is never reset per file. x86 is checked after arm64, so a
                        // name containing both ends up as x86, and with several .msu files the
                        // last match sticks.
                        if (Path.GetFileNameWithoutExtension(file).ToLower().Contains("arm64"))
                        {
                            lsArchitectureAsString = "arm64";
                        }
                        if (Path.GetFileNameWithoutExtension(file).ToLower().Contains("x86"))
                        {
                            lsArchitectureAsString = "x86";
                        }
                        // The KB number is whatever FindBetween returns between the markers -kb
                        // and - in the lower-cased name; for windows10.0-kb5034441-x64, the
                        // markers surround 5034441. Each .msu file overwrites the previous result,
                        // so the last one wins.
                        lsMSUFamilyMeta = loS.FindBetween(Path.GetFileNameWithoutExtension(file).ToLower(), "-kb", "-");
                        if (lsMSUFamilyMeta != "")
                        {
                            lsMSUFamilyMeta = "KB" + lsMSUFamilyMeta;
                        }
                    }
                    if (file.ToLower().EndsWith(".cab"))
                    {

                        // ExtractedPath is wiped before each .cab is unpacked, so only the
                        // contents of the last .cab remain.
                        try
                        {
                            Directory.Delete(this.ExtractedPath, true);
                        }
                        catch
                        {
                        }
                        try
                        {
                            Directory.CreateDirectory(this.ExtractedPath);
                        }
                        catch
                        {
                        }

                        Process loP = new Process();
                        loP.StartInfo.FileName = this.sevenzPath;
                        // The arguments follow 7-Zip's command-line form: x extracts with folder
                        // structure, -o sets the output folder, and -y answers yes to every
                        // prompt.
                        loP.StartInfo.Arguments = "x \"" + file + "\" -o\"" + this.ExtractedPath + "\" -y";
                        loP.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        loP.StartInfo.RedirectStandardOutput = true;
                        loP.StartInfo.UseShellExecute = false;
                        loP.StartInfo.CreateNoWindow = true;
                        loP.Start();
                        // Standard output is read line by line into the log until the stream ends,
                        // which keeps the redirected output from filling up while the extractor
                        // runs.
                        while (loP.StandardOutput.EndOfStream == false)
                        {
                            clsNextFastPackage.writeToLogFile(loP.StandardOutput.ReadLine(), false);
                        }
                        clsNextFastPackage.writeToLogFile(loP.StartInfo.FileName + " " + loP.StartInfo.Arguments, false);
                    }
                }
            }
            catch
            {
            }
            this.Manufacturer = "Microsoft";
            this.ArchitectureAsString = lsArchitectureAsString;
            // Product is the upper-cased KB text, for example KB5034441, or an empty string when
            // no .msu name yielded one.
            this.Product = lsMSUFamilyMeta.ToUpper();
        }
    }
}
