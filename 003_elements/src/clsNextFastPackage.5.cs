/*
 * Turns an uploaded package into an extracted folder tree, then gathers metadata and icon images
 * for it. ExtractFilesFromUploadedFiles picks a path by upload type and file extension: it copies
 * a portable upload or unzips it, rebuilds a Windows Installer database into its directory layout
 * from the database tables and cabinets, or unpacks any other archive whole with the external
 * archiver at cs7zPath. It then unpacks nested appx files and turns icons found in executables and
 * .ico files into PNG files. ReadAllMetaDataFromExtracted picks the main file from the extracted
 * tree and ReadAllMetaDataFromExtractedMainFile reads executable metadata for it, while
 * ReadAllMetaDataFromSolutionDB overlays values taken from a family record and
 * GetGoogleImagesForSoftware runs external image tools that write into ImagePath. These methods
 * share the upload, extraction and image path members, so the metadata and icon steps work only on
 * what extraction left in those folders.
 */
using System;
using System.Net.Http;
using System.Web;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using TracesAndDeliveries;
using Microsoft.CSharp;
using ZetaLongPaths;
using Microsoft.Win32;
using Newtonsoft;
using Newtonsoft.Json;


namespace elements
{
    public partial class clsNextFastPackage
    {
        #region "functions"

        // main methode to copy the provided files locally to the server in the right directory
        // if the upload contains a zip or an msi file, these are extracted as well
        public virtual void ExtractFilesFromUploadedFiles(bool lbPreviewOnly, string lsWorkflowType)
        {
            writeToLogFile("Extracting files from provided package source", true);

            // Only the MSI cabinet step below looks at lbPreviewOnly, and lsWorkflowType appears
            // nowhere in this method except this trace, so the workflow type has no effect on what
            // is extracted.
            writeToLogFile("ExtractFilesFromUploadedFiles PreviewOnly " + lbPreviewOnly.ToString(), false);
            writeToLogFile("ExtractFilesFromUploadedFiles from " + csUploadedPath, false);
            writeToLogFile("ExtractFilesFromUploadedFiles to " + csExtractedPath, false);
            writeToLogFile("ExtractFilesFromUploadedFiles type " + coNextFastPackageType.ToString(), false);
            writeToLogFile("ExtractFilesFromUploadedFiles type " + UploadedMainFile, false);
            writeToLogFile("ExtractFilesFromUploadedFiles workflow " + lsWorkflowType, false);

            // The flag records whether csExtractedPath already holds any file or folder at its top
            // level. When it does, every upload-type branch is skipped, and only the appx and icon
            // passes at the end of the method run again over the existing tree.
            Boolean alreadyextracted = false;

            // only run this if not already extrcated
            try
            {
                // Finding a single file or folder is enough to set the flag. If listing the folder
                // throws, the empty catch leaves the flag false, so extraction goes ahead as on a
                // first run.
                foreach (ZlpFileInfo loFile in ZlpIOHelper.GetFiles(csExtractedPath, SearchOption.TopDirectoryOnly))
                {
                    alreadyextracted = true;
                }
                foreach (ZlpDirectoryInfo loFile in ZlpIOHelper.GetDirectories(csExtractedPath, SearchOption.TopDirectoryOnly))
                {
                    alreadyextracted = true;
                }
            }
            catch
            {

            }

                writeToLogFile("alreadyextracted: " + alreadyextracted.ToString(), false);
                // This block holds every upload-type branch. The appx, icon and PNG passes after
                // its closing brace run whatever the flag says.
                if (!alreadyextracted)
                {

                // The folder is deleted and recreated so extraction starts from an empty target.
                // Both errors are swallowed: if the folder is missing the delete throws, and the
                // create still runs.
                try
                {
                    Directory.Delete(csExtractedPath, true);
                }
                catch
                {

                }

                try
                {
                    Directory.CreateDirectory(csExtractedPath);
                }
                catch
                {

                }

                writeToLogFile("now checking extraction " + coUploadType.ToString(), false);
                writeToLogFile("now checking uploadedmainfile " + csUploadedMainFile.ToString(), false);

                // A portable upload is either one zip archive or a plain folder. Each .zip match
                // overwrites zipname, so if the upload folder holds two zips only the last one
                // listed is extracted.
                if (coUploadType == UploadTypeEnum.portable)
                {
                    writeToLogFile("now checking extraction for portable " + coUploadType.ToString(), false);
                    string zipname = "";
                    foreach (ZlpFileInfo file in ZlpIOHelper.GetFiles(UploadedPath, "*.*"))
                    {
                        if (file.Name.ToLower().EndsWith(".zip"))
                        {
                            zipname = file.FullName;
                        }
                    }
                    writeToLogFile("now checking extraction single zip " + zipname, false);
                    // With no zip in the upload folder, the else branch copies the whole upload
                    // folder unchanged into the extraction folder.
                    if (zipname != "")
                    {
                        // The archiver gets x to extract with folder paths, -o with the output
                        // folder joined to it without a space, and -y so every prompt is answered
                        // with yes and the hidden process never waits for input.
                        Process process = new Process();
                        process.StartInfo.FileName = cs7zPath;
                        process.StartInfo.Arguments = "x \"" + zipname + "\" -o\"" + ExtractedPath + "\" -y";
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;
                        process.Start();

                        // Redirected output is read line by line until the stream ends. Draining
                        // it keeps the pipe from filling up, and a line that contains a backslash
                        // is taken to be an extracted path and logged by its file name only.
                        while (!process.StandardOutput.EndOfStream)
                        {
                            try
                            {
                                String line = process.StandardOutput.ReadLine();
                                if (line.Contains("\\"))
                                {
                                    writeToLogFile("Extracting " + Path.GetFileName(line.Trim()), false);

                                    // For each such path line, the tool path, its arguments and
                                    // whether ExtractedPath exists are logged as well, so a
                                    // failing portable extraction can be traced from the log
                                    // alone.
                                    writeToLogFile("FileName " + cs7zPath, false);
                                    writeToLogFile("args " + process.StartInfo.Arguments, false);
                                    try
                                    {
                                        if (Directory.Exists(ExtractedPath))
                                        {
                                            writeToLogFile("directory " + ExtractedPath + " exists", false);
                                        }
                                        else
                                        {
                                            writeToLogFile("directory " + ExtractedPath + " not exists", false);
                                        }
                                    }
                                    catch
                                    {

                                    }
                                }
                            }
                            catch
                            {

                            }
                        }
                    }
                    else
                    {
                        CopyFolderSimple(UploadedPath, ExtractedPath);
                    }
                }
                // check for msi
                else if (csUploadedMainFile.ToLower().EndsWith(".msi"))
                {
                    writeToLogFile("start: ", false);
                    // A first handler reads only the Summary table. If any row has Summary equal
                    // to WordCount and Value equal to the string 4, the upload folder is copied as
                    // it is. For example, a row (WordCount, 4) sets lbIsMSILike, while a row
                    // (WordCount, 2) leads into the table-driven unpack below.
                    clsNextFastPackageInstaller msiHandler = new clsNextFastPackageInstaller();
                    msiHandler.MSIFileName = csUploadedMainFile;
                    DataTable loMainTable = msiHandler.LoadMSITable("Summary");
                    msiHandler = null;
                    Boolean lbIsMSILike = false;
                    foreach (DataRow loRow in loMainTable.Rows)
                    {
                        if (loRow["Summary"].ToString() == "WordCount")
                        {
                            if (loRow["Value"].ToString() == "4")
                            {
                                lbIsMSILike = true;
                            }
                        }
                    }

                    if (lbIsMSILike)
                    {
                        CopyFolderSimple(csUploadedPath, csExtractedPath);
                    }
                    else
                    {
                        // import icons
                        msiHandler = new clsNextFastPackageInstaller();

                        // A second handler reads the tables one at a time. The results of the
                        // Icon, Binary and _Streams loads are not kept in this method, only the
                        // four tables loaded after them are.
                        msiHandler.MSIFileName = csUploadedMainFile;
                        writeToLogFile("importing icon table", false);
                        msiHandler.LoadMSITable("Icon");

                        // import binary
                        writeToLogFile("importing binary table", false);
                        msiHandler.LoadMSITable("Binary");

                        // import streams
                        writeToLogFile("importing streams table", false);
                        msiHandler.LoadMSITable("_Streams");

                        // import media (contains the references)
                        writeToLogFile("importing media table", false);
                        // Media lists the cabinets and File maps each file key to its component
                        // and long name. Component maps each component to a Directory_ key, and
                        // GetAdminPath resolves that key through the Directory table into a
                        // relative folder.
                        DataTable loMediaTable = msiHandler.LoadMSITable("Media");
                        writeToLogFile("importing directory table", false);
                        DataTable loDirectoryTable = msiHandler.LoadMSITable("Directory");
                        writeToLogFile("importing file table", false);
                        DataTable loFileTable = msiHandler.LoadMSITable("File");
                        writeToLogFile("importing component table", false);
                        DataTable loComponentTable = msiHandler.LoadMSITable("Component");

                        writeToLogFile("Creating image...", false);
                        // ExtractedPath, ImagePath and the streams working folder are created one
                        // by one. Each failure is swallowed, so a folder that already exists does
                        // not stop the unpack.
                        try
                        {
                            ZlpIOHelper.CreateDirectory(ExtractedPath);
                        }
                        catch
                        {

                        }

                        try
                        {
                            ZlpIOHelper.CreateDirectory(ImagePath);
                        }
                        catch
                        {

                        }

                        try
                        {
                            ZlpIOHelper.CreateDirectory(ExtractedPath + "\\streams");
                        }
                        catch
                        {

                        }

                        //now put all files
                        Process process = new Process();
                        // The archiver opens the .msi file itself and writes each of its internal
                        // streams, embedded cabinets and icon streams among them, as a separate
                        // file into the streams folder.
                        process.StartInfo.FileName = cs7zPath;
                        process.StartInfo.Arguments = "x \"" + csUploadedMainFile + "\" -o\"" + ExtractedPath + "\\streams\" -y";
                        process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        process.StartInfo.RedirectStandardOutput = true;
                        process.StartInfo.UseShellExecute = false;
                        process.StartInfo.CreateNoWindow = true;
                        process.Start();

                        while (!process.StandardOutput.EndOfStream)
                        {
                            try
                            {
                                String line = process.StandardOutput.ReadLine();
                                if (line.Contains("\\"))
                                {
                                    writeToLogFile("Extracting " + Path.GetFileName(line.Trim()), false);
                                }
                            }
                            catch
                            {

                            }
                        }

                        // take all icons
                        foreach (ZlpFileInfo loFile in ZlpIOHelper.GetFiles(ExtractedPath + "\\streams", "*.*"))
                        {
                            // Streams whose names start with Icon. are copied to the top of
                            // ExtractedPath with an icon_ prefix, and every icon found in the copy
                            // is saved as a PNG file. For example, a stream Icon.app.exe becomes
                            // icon_Icon.app.exe, then icon_Icon.app0.png, icon_Icon.app1.png and
                            // so on, one per icon returned.
                            if (loFile.Name.StartsWith("Icon."))
                            {
                                ZlpIOHelper.CopyFile(loFile.FullName, ExtractedPath + "\\icon_" + loFile.Name, true);


                                try
                                {
                                    // If reading the icons fails, only the message is logged and
                                    // the next stream is tried. A failure to save a single bitmap
                                    // is swallowed without a log entry.
                                    Icon[] Icons = TsudaKageyu.IconUtil.GetBestIcons(ExtractedPath + "\\icon_" + loFile.Name);
                                    writeToLogFile("found icons: " + Icons.Length, false);
                                    for (int i = 0; i < Icons.Length; i++)
                                    {
                                        writeToLogFile("number " + i.ToString(), false);
                                        writeToLogFile("saving to " + ExtractedPath + "\\icon_" + Path.GetFileNameWithoutExtension(loFile.FullName) + i.ToString() + ".png", false);

                                        try
                                        {
                                            Icons[i].ToBitmap().Save(ExtractedPath + "\\icon_" + Path.GetFileNameWithoutExtension(loFile.FullName) + i.ToString() + ".png", System.Drawing.Imaging.ImageFormat.Png);
                                        }
                                        catch
                                        {

                                        }
                                    }



                                }
                                catch (Exception ex)
                                {
                                    writeToLogFile("errorx: " + ex.Message, false);
                                }
                            }
                        }

                        // In preview mode the cabinets are not unpacked and no files are placed.
                        // Only the icon PNGs from the step above remain after the working folders
                        // are removed further down.
                        if (!lbPreviewOnly)
                        {
                            int count = 0;
                            foreach (ZlpDirectoryInfo lofile in ZlpIOHelper.GetDirectories(ExtractedPath + "\\streams", "*"))
                            {
                                count = count + 1;
                            }

                            try
                            {
                                // The streamsx folder gets one subfolder per cabinet. This keeps
                                // the contents of different cabinets apart when two cabinets hold
                                // the same file key.
                                ZlpIOHelper.CreateDirectory(ExtractedPath + "\\streamsx");
                            }
                            catch
                            {

                            }

                            writeToLogFile("mediatable has " + loMediaTable.Rows.Count, false);
                            foreach (DataRow loMediaRow in loMediaTable.Rows)
                            {
                                // Every # in the cabinet name is removed so it matches the stream
                                // file name. For example, #data1.cab becomes data1.cab, and a name
                                // with no # is used unchanged.
                                string lsCabinet = loMediaRow["cabinet"].ToString();
                                lsCabinet = lsCabinet.Replace("#", "");
                                writeToLogFile("checking " + lsCabinet, false);
                                // A cabinet is unpacked only when its stream file exists and its
                                // target folder resolves below ExtractedPath. A name that fails
                                // either test, for example one with ..\ segments that leave the
                                // folder, is logged with the same does-not-exist message.
                                if (File.Exists(ExtractedPath + "\\streams\\" + lsCabinet) && IsInsideExtractedPath(ExtractedPath + "\\streamsx\\" + lsCabinet))
                                {
                                    writeToLogFile("create directory " + ExtractedPath + "\\streamsx\\" + lsCabinet, false);
                                    try
                                    {
                                        ZlpIOHelper.CreateDirectory(ExtractedPath + "\\streamsx\\" + lsCabinet);
                                    }
                                    catch
                                    {

                                    }

                                    // and now extract the cabinets to their folders
                                    try
                                    {
                                        Process processx = new Process();
                                        processx.StartInfo.FileName = cs7zPath;
                                        // The cabinet stream is unpacked into its own folder,
                                        // streamsx\<cabinet>. The file key named in the File table
                                        // is expected as a file name inside that folder.
                                        processx.StartInfo.Arguments = "x \"" + ExtractedPath + "\\streams\\" + lsCabinet + "\" -o\"" + ExtractedPath + "\\streamsx\\" + lsCabinet + "\" -y";
                                        processx.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                        processx.StartInfo.RedirectStandardOutput = true;
                                        processx.StartInfo.UseShellExecute = false;
                                        processx.StartInfo.CreateNoWindow = true;
                                        processx.Start();

                                        while (!processx.StandardOutput.EndOfStream)
                                        {
                                            try
                                            {
                                                String line = processx.StandardOutput.ReadLine();
                                                if (line.Contains("\\"))
                                                {
                                                    writeToLogFile("Extracting " + Path.GetFileName(line.Trim()), false);
                                                }
                                            }
                                            catch
                                            {

                                            }
                                        }

                                        // The full command line is logged only after the output
                                        // stream has ended, and any exception in this block is
                                        // swallowed so the next Media row is still processed.
                                        writeToLogFile(processx.StartInfo.FileName + " " + processx.StartInfo.Arguments, false);
                                    }
                                    catch
                                    {

                                    }
                                }
                                else
                                {
                                    writeToLogFile("cabinet " + lsCabinet + " does not exist.", false);
                                }
                            }


                            // Every File row is checked against every Component row, so the work
                            // grows as files times components. Each match, on Component equal to
                            // Component_, gives the Directory_ key that GetAdminPath turns into a
                            // relative folder.
                            foreach (DataRow loFileRow in loFileTable.Rows)
                            {
                                foreach (DataRow loComponentRow in loComponentTable.Rows)
                                {
                                    if (loComponentRow["Component"].ToString() == loFileRow["Component_"].ToString())
                                    {
                                        string lsAdminPath = msiHandler.GetAdminPath(loComponentRow["Directory_"].ToString(), loDirectoryTable);
                                        try
                                        {
                                            // The relative folder is trimmed of its trailing
                                            // separator: a lone backslash becomes an empty string,
                                            // and a value such as Program Files\App\ becomes
                                            // Program Files\App.
                                            if (lsAdminPath == @"\")
                                            {
                                                lsAdminPath = "";
                                            } else if (lsAdminPath.EndsWith("\\"))
                                            {
                                                lsAdminPath = lsAdminPath.Substring(0,lsAdminPath.Length-1);
                                            }
                                        }
                                        catch
                                        {

                                        }

                                        try
                                        {
                                            // The target folder is created only if it resolves
                                            // below ExtractedPath. An error on create is swallowed
                                            // and the copy below is still tried.
                                            if (IsInsideExtractedPath(ExtractedPath + "\\" + lsAdminPath))
                                            {
                                                ZlpIOHelper.CreateDirectory(ExtractedPath + "\\" + lsAdminPath);
                                            }
                                        }
                                        catch
                                        {

                                        }
                                        try
                                        {
                                            // Each file key is looked up once per Media row. The
                                            // copy in streamsx\<cabinet> is tried first, then a
                                            // stream of the same key directly in streams. With
                                            // several cabinets the same fallback stream can be
                                            // found on every pass and copied again, and each copy
                                            // overwrites the one before it.
                                            foreach (DataRow loMediaRow in loMediaTable.Rows)
                                            {
                                                string lsCabinet = loMediaRow["cabinet"].ToString();
                                                lsCabinet = lsCabinet.Replace("#", "");
                                                try
                                                {
                                                    string somefile = ExtractedPath + "\\streamsx\\" + lsCabinet + "\\" + loFileRow["File"].ToString();
                                                    if (!ZlpIOHelper.FileExists(somefile))
                                                    {
                                                        somefile = ExtractedPath + "\\streams\\" + loFileRow["File"].ToString();
                                                    }
                                                    // Three outcomes per lookup: a missing source is
                                                    // logged, a target that resolves outside
                                                    // ExtractedPath is logged and skipped, and otherwise
                                                    // the file is copied with overwrite to the relative
                                                    // folder plus the name from ResolveFieldFileName.
                                                    if (!ZlpIOHelper.FileExists(somefile))
                                                    {
                                                        writeToLogFile("not exist file " + somefile, false);
                                                    }
                                                    else if (!IsInsideExtractedPath(ExtractedPath + "\\" + lsAdminPath + msiHandler.ResolveFieldFileName(loFileRow["FileName"].ToString(), true, false)))
                                                    {
                                                        writeToLogFile("skipping file outside extraction folder: [" + Path.GetFileName(somefile) + "]", false);
                                                    } else
                                                    {
                                                        writeToLogFile("copyingfile: [" + Path.GetFileName(somefile) + "] to [" + Path.GetFileName(ExtractedPath) + "\\" + lsAdminPath + msiHandler.ResolveFieldFileName(loFileRow["FileName"].ToString(), true, false) + "]", false);
                                                        ZlpIOHelper.CopyFile(somefile, ExtractedPath + "\\" + lsAdminPath + msiHandler.ResolveFieldFileName(loFileRow["FileName"].ToString(), true, false), true);
                                                    }    
                                                }
                                                catch (Exception exc2)
                                                {
                                                    // A copy error is logged with both paths and the
                                                    // exception message, and the loop moves on to the
                                                    // next Media row, so one bad file does not stop the
                                                    // remaining files.
                                                    writeToLogFile("copyingfile error: [" + ExtractedPath + "\\streamsx\\" + lsCabinet + "\\" + loFileRow["File"].ToString() + "] to [" + ExtractedPath + "\\" + lsAdminPath + msiHandler.ResolveFieldFileName(loFileRow["FileName"].ToString(), true, false) + "]" + exc2.Message, false);
                                                }
                                            }
                                        }
                                        catch (Exception exc)
                                        {
                                            writeToLogFile(exc.Message, false);
                                        }
                                    }

                                }
                            }
                        }
                        // Both working folders are removed in preview and full mode alike, with
                        // errors swallowed. This leaves only the icon files and the rebuilt
                        // directory layout under ExtractedPath.
                        try
                        {
                            ZlpIOHelper.DeleteDirectory(ExtractedPath + "\\streams", true);
                        }
                        catch
                        {

                        }
                        try
                        {
                            ZlpIOHelper.DeleteDirectory(ExtractedPath + "\\streamsx", true);
                        }
                        catch
                        {

                        }

                        msiHandler = null;
                    }

                }
                else
                {


                    // otherwise by default first extract the file to some directory
                    if (csUploadedMainFile == "")
                    {
                        // With no main file named, every .zip at the top of the upload folder is
                        // extracted into the portable subfolder. Several zips are merged into that
                        // one folder, with later files overwriting earlier ones because of -y.
                        foreach (string lsFileNamex in Directory.GetFiles(UploadedPath))
                        {
                            if (lsFileNamex.ToLower().EndsWith(".zip"))
                            {
                                writeToLogFile("Extracting files zip " + cs7zPath, false);
                                writeToLogFile("Extracting files zip x \"" + lsFileNamex + "\" -o\"" + csExtractedPath + "\\portable\" -y", false);
                                try
                                {
                                    Process process = new Process();
                                    process.StartInfo.FileName = cs7zPath;
                                    process.StartInfo.Arguments = "x \"" + lsFileNamex + "\" -o\"" + csExtractedPath + "\\portable\" -y";
                                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                    process.StartInfo.RedirectStandardOutput = true;
                                    process.StartInfo.UseShellExecute = false;
                                    process.StartInfo.CreateNoWindow = true;
                                    process.Start();

                                    while (!process.StandardOutput.EndOfStream)
                                    {
                                        try
                                        {
                                            String line = process.StandardOutput.ReadLine();
                                            if (line.Contains("\\"))
                                            {
                                                writeToLogFile("Extracting " + Path.GetFileName(line.Trim()), false);
                                            }
                                        }
                                        catch
                                        {

                                        }
                                    }

                                    // Waiting for the archiver to exit after its output ends means
                                    // each zip is fully written before the next one starts.
                                    process.WaitForExit();
                                    writeToLogFile("Extracting files zip all extracted", false);
                                }
                                catch
                                {

                                }
                            }
                        }
                    }
                    else
                    {
                        writeToLogFile("Extracting files " + cs7zPath, false);
                        writeToLogFile("Extracting files x \"" + csUploadedMainFile + "\" -o\"" + csExtractedPath + "\" -y", false);
                        try
                        {
                            Process process = new Process();
                            process.StartInfo.FileName = cs7zPath;
                            // With a named main file, the whole archive is unpacked straight into
                            // csExtractedPath, and the wait below lets the VFS step see the
                            // finished tree.
                            process.StartInfo.Arguments = "x \"" + csUploadedMainFile + "\" -o\"" + csExtractedPath + "\" -y";
                            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                            process.StartInfo.RedirectStandardOutput = true;
                            process.StartInfo.UseShellExecute = false;
                            process.StartInfo.CreateNoWindow = true;
                            process.Start();

                            while (!process.StandardOutput.EndOfStream)
                            {
                                try
                                {
                                    String line = process.StandardOutput.ReadLine();
                                    if (line.Contains("\\"))
                                    {
                                        writeToLogFile("Extracting " + Path.GetFileName(line.Trim()), false);
                                    }
                                }
                                catch
                                {

                                }
                            }

                            process.WaitForExit();
                            writeToLogFile("Extracting files all extracted", false);
                        }
                        catch
                        {

                        }

                        // fix vfs
                        if (csUploadedMainFile.ToLower().EndsWith(".appv") | csUploadedMainFile.ToLower().EndsWith(".msix") | csUploadedMainFile.ToLower().EndsWith(".appx"))
                        {
                            writeToLogFile("fixing vfs for " + csExtractedPath, false);
                            FixVFSAfterExtract(csExtractedPath);
                        }


                    }

                    writeToLogFile("Extracting files done", false);

                }
             }
                    // now also extract appx so to get icons
                    writeToLogFile("looking for appx", false);
                    // This pass runs even when extraction was skipped. Every .appx anywhere under
                    // ExtractedPath is unpacked into a folder named after it at the top of
                    // csExtractedPath, for example pkg\App.appx into App, and the .appx file is
                    // then deleted so a second run does not unpack it again.
                    try
                    {
                        foreach (string lsFileNamex in Directory.GetFiles(ExtractedPath, "*.appx", SearchOption.AllDirectories))
                        {
                            writeToLogFile("Extracting appx " + Path.GetFileName(lsFileNamex), false);
                            try
                            {
                                // The target folder is created before the archiver runs, and any
                                // error is ignored. The archiver call below still runs, and a
                                // failure there is swallowed too.
                                Directory.CreateDirectory(csExtractedPath + "\\" + Path.GetFileNameWithoutExtension(lsFileNamex));
                            }
                            catch
                            {

                            }
                            try
                            {
                                Process process = new Process();
                                process.StartInfo.FileName = cs7zPath;
                                process.StartInfo.Arguments = "x \"" + lsFileNamex + "\" -o\"" + csExtractedPath + "\\" + Path.GetFileNameWithoutExtension(lsFileNamex) + "\" -y";
                                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                process.StartInfo.RedirectStandardOutput = true;
                                process.StartInfo.UseShellExecute = false;
                                process.StartInfo.CreateNoWindow = true;
                                process.Start();

                                while (!process.StandardOutput.EndOfStream)
                                {
                                    try
                                    {
                                        String line = process.StandardOutput.ReadLine();
                                        if (line.Contains("\\"))
                                        {
                                            writeToLogFile("Extracting " + Path.GetFileName(line.Trim()), false);
                                        }
                                    }
                                    catch
                                    {

                                    }
                                }
                            }
                            catch
                            {

                            }

                            try
                            {
                                // The source .appx is deleted even if its extraction failed,
                                // because each of the steps before this one swallows its own
                                // errors.
                                File.Delete(lsFileNamex);
                            }
                            catch
                            {

                            }
                        }
                    }
                    catch 
                    {

                    }

                    // use phase: try to extract icons
                    writeToLogFile("Scanning source for icons...", false);
                    try
                    {
                        // ImagePath is created here for later steps; an existing folder or an
                        // error is ignored.
                        Directory.CreateDirectory(ImagePath);
                    } catch
                    {

                    }

                    try
                    {
                        // Every .exe and .ico file anywhere in the extracted tree is scanned. Each
                        // icon found is saved as <name><index>.png at the top of ExtractedPath, so
                        // bin\tool.exe with two icons gives tool0.png and tool1.png.
                        foreach (string lsFile in Directory.GetFiles(ExtractedPath, "*.*", SearchOption.AllDirectories))
                        {
                            if (lsFile.ToLower().EndsWith(".exe") | lsFile.ToLower().EndsWith(".ico"))
                            {

                                try
                                {
                                    Icon[] Icons = TsudaKageyu.IconUtil.GetBestIcons(lsFile);
                                    writeToLogFile("found icons: " + Icons.Length, false);
                                    for (int i = 0; i < Icons.Length; i++)
                                    {
                                        writeToLogFile("number " + i.ToString(), false);
                                        writeToLogFile("saving to " + ExtractedPath + "\\" + Path.GetFileNameWithoutExtension(lsFile) + i.ToString() + ".png", false);

                                        try
                                        {
                                            Icons[i].ToBitmap().Save(ExtractedPath + "\\" + Path.GetFileNameWithoutExtension(lsFile) + i.ToString() + ".png", System.Drawing.Imaging.ImageFormat.Png);
                                        }
                                        catch
                                        {

                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    writeToLogFile("errorx: " + ex.Message, false);
                                }
                            }
                        }
                    }
                    catch
                    {

                    }

                    // copy all png
                    try
                    {
                        // Every PNG file in the tree is copied flat to the top of ExtractedPath
                        // under its own name. File.Copy without overwrite throws when the target
                        // exists, and that includes files already at the top level. The error is
                        // swallowed, so the first PNG with a given name is the one kept.
                        foreach (string lsFile in Directory.GetFiles(ExtractedPath, "*.png", SearchOption.AllDirectories))
                        {
                            try
                            {
                                File.Copy(lsFile, ExtractedPath + "\\" + Path.GetFileNameWithoutExtension(lsFile) + ".png");

                            }
                            catch
                            {

                            }
                        }
                    }
                    catch
                    {

                    }

                    // extract also out of exe

                    try
                    {
                        // Executables in the upload folder and all its subfolders are scanned as
                        // well, using the same naming as above. This way icons are still collected
                        // when the archive itself was not unpacked into executables.
                        foreach (string lsFile in Directory.GetFiles(UploadedPath, "*.exe", SearchOption.AllDirectories))
                        {
                            try
                            {
                                Icon[] Icons = TsudaKageyu.IconUtil.GetBestIcons(lsFile);
                                writeToLogFile("found icons: " + Icons.Length, false);
                                for (int i = 0; i < Icons.Length; i++)
                                {
                                    writeToLogFile("saving to " + ExtractedPath + "\\" + Path.GetFileNameWithoutExtension(lsFile) + i.ToString() + ".png", false);

                                    try
                                    {
                                        Icons[i].ToBitmap().Save(ExtractedPath + "\\" + Path.GetFileNameWithoutExtension(lsFile) + i.ToString() + ".png", System.Drawing.Imaging.ImageFormat.Png);
                                    }
                                    catch
                                    {

                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                writeToLogFile("errorx: " + ex.Message, false);
                            }
                        }
                    }
                    catch
                    {

                    }
        }

        // now online images
        // now we add the credentials to the online scraper
        public void GetGoogleImagesForSoftware()
        {
            // The search term starts as Manufacturer and Product joined by a space. The regex
            // folds a word repeated right after itself, so Acme Acme Editor becomes Acme Editor;
            // the match is case-sensitive, so Acme acme stays as it is.
            string lsSearchTerm = Manufacturer + " " + Product;
            writeToLogFile("getgoogleimagesforsoftware " + lsSearchTerm,false);
            try
            {
                lsSearchTerm = Regex.Replace(lsSearchTerm, @"\b(\w+)\s+\1\b", "$1");
            } catch
            {
                
            }
            lsSearchTerm = lsSearchTerm.Trim();
            // When the trimmed term is unknown in any letter case and MainInstallExe is set, that
            // name is used instead, with every .app removed, so Editor.app gives Editor.
            if (lsSearchTerm.ToLower()=="unknown" && MainInstallExe!="")
            {
               lsSearchTerm =MainInstallExe.Replace(".app","");
            }
            // looking for apple icons
            writeToLogFile("adding icns icons", false);
            try
            {
                ZlpDirectoryInfo di = new ZlpDirectoryInfo(ExtractedPath);
                // Each .icns file under ExtractedPath is passed to the tool at icnsreaderPath
                // together with ImagePath. The files are handled one at a time, and each wait has
                // no time limit.
                foreach (ZlpFileInfo loFile in di.GetFiles("*.icns", SearchOption.AllDirectories))
                {
                    Process process = new Process();
                    process.StartInfo.FileName = icnsreaderPath;
                    process.StartInfo.Arguments = "\"" + loFile.FullName + "\" \"" + ImagePath + "\"";
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();
                    writeToLogFile("running " + process.StartInfo.FileName + " " + process.StartInfo.Arguments, false);
                    process.WaitForExit();
                }
            } catch
            {

            }
            writeToLogFile("Adding online images for " + lsSearchTerm,false);
            try
            {
                Process process = new Process();
                process.StartInfo.FileName = gscaperPath;
                // Double quotes are removed from the term so the argument stays a single quoted
                // token. The word icon is appended inside the quotes, and ImagePath follows as the
                // second argument.
                process.StartInfo.Arguments = "\"" + lsSearchTerm.Replace("\"", "") + " icon\" \"" + ImagePath + "\"";
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                writeToLogFile("running " + process.StartInfo.FileName + " " + process.StartInfo.Arguments, false);
                // The scraper gets 50000 milliseconds to finish. If it is still running after
                // that, it is killed and the kill, or a failed kill, is logged.
                if (!process.WaitForExit(50000))
                {
                    try
                    {
                        process.Kill();
                        writeToLogFile("Process killed after 50 seconds timeout.",false);
                    }
                    catch (Exception ex)
                    {
                        writeToLogFile("Failed to kill process: " + ex.Message,false);
                    }
                }
            }
            catch
            {

            }

            try
            {
                // A file named busy is removed from ImagePath once the tools have run; an error,
                // for example when the file is missing, is ignored.
                File.Delete(ImagePath + "\\busy");
            }
            catch
            {

            }


            writeToLogFile("Preparing online images for " + Manufacturer + " " + Product, false);

        }

        // a general methode which invokes the right methode for extraction based on the type
        public virtual void ReadAllMetaDataFromExtracted()
        {
            writeToLogFile("Reading meta information from provided files", true);

            // Only file names are logged here, not full paths, while the upload type and main
            // install exe are logged as they are.
            writeToLogFile("ReadAllMetaDataFromExtracted looking for meta files in " + Path.GetFileName(csExtractedPath), false);
            writeToLogFile("ReadAllMetaDataFromExtracted found " + Path.GetFileName(csUploadedMainFile), false);
            writeToLogFile("ReadAllMetaDataFromExtracted vendorextractiontype is " + coUploadType.ToString(), false);
            writeToLogFile("ReadAllMetaDataFromExtracted maininstallexe is " + csMainInstallExe.ToString(), false);

            //read general applications in all cases
            csExtractedMainFile = "";

            // find main mainfile or use the file name as main main file
            clsString loClsString = new clsString();

            // For vdi and isoimage uploads, the first folder whose name ends in .app, at any
            // depth, becomes the main file. It is stored relative to the extraction folder, so
            // C:\x\Disk\Editor.app under C:\x gives Disk\Editor.app.
            switch (coUploadType)
            {
                case UploadTypeEnum.vdi:
                case UploadTypeEnum.isoimage:
                    csExtractedMainFile = "";
                    foreach (string file in Directory.GetDirectories(csExtractedPath, "*.app", SearchOption.AllDirectories))
                    {
                        csExtractedMainFile = file;
                        if (csExtractedMainFile != "")
                        {
                            csExtractedMainFile = csExtractedMainFile.Replace(csExtractedPath + "\\", "");
                            break;
                        }
                    }
                    break;
                default:
                    csExtractedMainFile = "";
                    foreach (string file in Directory.GetFiles(csExtractedPath, "*.exe", SearchOption.AllDirectories))
                    {
                        if (file.ToLower().Contains("\\unins"))
                        {
                            break;
                        }
                        csExtractedMainFile = file;
                        if (csExtractedMainFile != "")
                        {
                            csExtractedMainFile = csExtractedMainFile.Replace(csExtractedPath + "\\", "");
                            break;
                        }    
                    }
                    break;
            }

            // The chosen main file is logged by name only. An empty log value means no .app folder
            // or .exe was found for the upload type.
            writeToLogFile("ReadAllMetaDataFromExtracted csExtractedMainFile: " + Path.GetFileName(csExtractedMainFile), false);

        }

        // a general methode which invokes the right methode from the solution dadtabase
        public virtual void ReadAllMetaDataFromSolutionDB(DataTable loFamilyTableFull, DataTable loFamilyMetaTableFull, string lsFamilyId)
        {
            // Nothing below happens for an empty family id. Values already set on the package are
            // then left as they are.
            writeToLogFile("Reading data from global solution database", false);

            // everything which was not read from the msi or exe should now be read out from the solution database
            // as we have the metadata from a previous package step, but are missing it in this package, take it from there

            if (lsFamilyId != "")
            {
                try
                {
                    // Single quotes are doubled so the id stays one string literal inside the
                    // DataTable.Select filter, so O'Neil becomes O''Neil.
                    lsFamilyId = lsFamilyId.Replace("'", "''");
                    foreach (DataRow loFamilyRow in loFamilyTableFull.Select("id='" + lsFamilyId + "'"))
                    {
                        // Every row matching the id overwrites Manufacturer and Product, so with
                        // duplicate ids the last row wins.
                        Manufacturer = loFamilyRow["manufacturer"].ToString();
                        Product = loFamilyRow["product"].ToString();
                        try
                        {
                            // %replacereleasename% is replaced with ReleaseName in both install
                            // folders. The inner try means a missing column leaves the earlier
                            // values in place.
                            MainInstallFolderx86 = loFamilyRow["maininstallfolderx86"].ToString().Replace("%replacereleasename%", ReleaseName);
                            MainInstallFolderx64 = loFamilyRow["maininstallfolderx64"].ToString().Replace("%replacereleasename%", ReleaseName);
                            MainInstallExe = loFamilyRow["maininstallexe"].ToString();
                        } catch { }

                        // Version tokens are found by splitting on %resolveversion and reading
                        // each piece up to its next %. For example, App %resolveversionmajor%\bin
                        // gives App with no % (Substring throws and that piece is skipped) and
                        // major%\bin, which rebuilds %resolveversionmajor% and replaces it with
                        // the result of ResolveVersionDetect.
                        if (MainInstallFolderx86.Contains("%resolveversion"))
                        {
                            foreach (string output in MainInstallFolderx86.Split(new[] { "%resolveversion" }, StringSplitOptions.None))
                            {
                                string value = output;
                                try
                                {
                                    value = "resolveversion" + value.Substring(0, value.IndexOf("%"));
                                    value = "%" + value + "%";
                                    MainInstallFolderx86 = MainInstallFolderx86.Replace(value, clsString.ResolveVersionDetect(value, csReleaseName));
                                }
                                catch
                                { }
                            }
                        }

                        // The same token replacement runs on the x64 folder, independently of the
                        // x86 folder.
                        if (MainInstallFolderx64.Contains("%resolveversion"))
                        {
                            foreach (string output in MainInstallFolderx64.Split(new[] { "%resolveversion" }, StringSplitOptions.None))
                            {
                                string value = output;
                                try
                                {
                                    value = "resolveversion" + value.Substring(0, value.IndexOf("%"));
                                    value = "%" + value + "%";
                                    MainInstallFolderx64 = MainInstallFolderx64.Replace(value, clsString.ResolveVersionDetect(value, csReleaseName));
                                }
                                catch
                                { }
                            }
                        }

                        // If several languages rows exist for the family, the last one read is
                        // kept.
                        foreach (DataRow loLanRow in loFamilyMetaTableFull.Select("[name]='languages' and familyid='" + lsFamilyId + "'"))
                        {
                            Languages = loLanRow["value"].ToString();
                        }


                        // only legacy x64 enabled means x64 architecture
                        if (loFamilyMetaTableFull.Select("[familyid]='" + lsFamilyId + "' and [name]='enablelegacyx64' and [value]='1'").Length > 0)
                        {
                            if (loFamilyMetaTableFull.Select("[familyid]='" + lsFamilyId + "' and [name]='enablelegacyx86' and [value]='1'").Length < 1)
                            {
                                Architecture = ArchitectureType.x64;
                            }
                        }

                        writeToLogFile("readallmetadatafromsolutiondb  capability " + loFamilyMetaTableFull.Select("[familyid]='" + lsFamilyId + "' and [name] like 'capability%'").Length, false);

                        // the capabilities are taken from the DB only
                        coCapabilitiesTable.Rows.Clear();
                        foreach (DataRow loCapaRow in loFamilyMetaTableFull.Select("[familyid]='" + lsFamilyId + "' and [name] like 'capability%'"))
                        {
                            DataRow loNewRow = coCapabilitiesTable.NewRow();
                            loNewRow["capability"] = loCapaRow["value"].ToString();
                            coCapabilitiesTable.Rows.Add(loNewRow);
                        }

                        // descriptions
                        foreach (DataRow loMetaRow in loFamilyMetaTableFull.Select("[familyid]='" + lsFamilyId + "' and [name] like 'descriptionen'"))
                        {
                            DescriptionEN = loMetaRow["value"].ToString();
                        }
                        foreach (DataRow loMetaRow in loFamilyMetaTableFull.Select("[familyid]='" + lsFamilyId + "' and [name] like 'descriptionde'"))
                        {
                            DescriptionDE = loMetaRow["value"].ToString();
                        }
                        foreach (DataRow loMetaRow in loFamilyMetaTableFull.Select("[familyid]='" + lsFamilyId + "' and [name] like 'descriptionfr'"))
                        {
                            DescriptionFR = loMetaRow["value"].ToString();
                        }
                        foreach (DataRow loMetaRow in loFamilyMetaTableFull.Select("[familyid]='" + lsFamilyId + "' and [name] like 'descriptionit'"))
                        {
                            DescriptionIT = loMetaRow["value"].ToString();
                        }
                        foreach (DataRow loMetaRow in loFamilyMetaTableFull.Select("[familyid]='" + lsFamilyId + "' and [name] like 'descriptiones'"))
                        {
                            DescriptionES = loMetaRow["value"].ToString();
                        }

                        // UninstallKey is taken from ProductCode only for silent-type families
                        // with a non-empty code. Otherwise the key found earlier is kept, and
                        // version tokens in it are resolved the same way as in the folders.
                        if (loFamilyRow["type"].ToString() == "silent")
                        {
                            if (loFamilyRow["ProductCode"].ToString() != "")
                            {
                                UninstallKey = loFamilyRow["ProductCode"].ToString();
                            }
                        }

                        if (UninstallKey.Contains("%resolveversion"))
                        {
                            foreach (string output in UninstallKey.Split(new[] { "%resolveversion" }, StringSplitOptions.None))
                            {
                                string value = output;
                                try
                                {
                                    value = "resolveversion" + value.Substring(0, value.IndexOf("%"));
                                    value = "%" + value + "%";
                                    UninstallKey = UninstallKey.Replace(value, clsString.ResolveVersionDetect(value, csReleaseName));
                                }
                                catch
                                { }
                            }
                        }

                        writeToLogFile("readallmetadatafromsolutiondb  maininstallfolder " + MainInstallFolderx64, false);
                        // The trace shows the x64 folder and the capability count after the
                        // overlay.
                        writeToLogFile("readallmetadatafromsolutiondb  now " + coCapabilitiesTable.Rows.Count, false);
                    }

                }
                catch
                {

                }

                writeToLogFile("End reading data from global solution database uninstall is " + UninstallKey, false);
            }

        }



        // methode to read all available metadata from the extracted version of the main file
        public virtual void ReadAllMetaDataFromExtractedMainFile(bool lbOnlyAppMeta)
        {
            writeToLogFile("ReadAllMetaDataFromExtractedMainFile start " + NextFastPackageTypeAsString, false);
            // Nothing is read for msi packages, or when no main file was chosen.
            if (NextFastPackageType != NextFastPackageTypeEnum.msi)
            {
                if (ExtractedMainFile != "")
                {
                    foreach (string lsFileName in Directory.GetFiles(ExtractedPath, "*.exe", SearchOption.AllDirectories))
                    {
                        // Files are matched by name only, ignoring case and folder, and update.exe
                        // is always excluded. A main file with the same name in two folders is
                        // therefore read twice, once for each copy.
                        if ((Path.GetFileName(lsFileName).ToLower() == Path.GetFileName(ExtractedMainFile.ToLower())) & (Path.GetFileName(lsFileName).ToLower() != "update.exe"))
                        {
                            writeToLogFile("reading meta from " + lsFileName, false);
                            GetMetaInforFromExe(lsFileName);
                        }
                    }

                    // read maininstallexe also
                    foreach (string lsFileName in Directory.GetFiles(ExtractedPath, "*.exe", SearchOption.AllDirectories))
                    {
                        // The main install exe is matched the same way. If csMainInstallExe is
                        // empty its file name is empty, and no executable has an empty name, so
                        // nothing is read.
                        if ((Path.GetFileName(lsFileName).ToLower() == Path.GetFileName(csMainInstallExe.ToLower())) & (Path.GetFileName(lsFileName).ToLower() != "update.exe"))
                        {
                            writeToLogFile("reading met from " + lsFileName, false);
                            GetMetaInforFromExe(lsFileName);
                        }
                    }
                }
            }
        }

        // checks that a path resolves to a location below the extraction folder
        private bool IsInsideExtractedPath(string lsPath)
        {
            // The base is the full extraction path with exactly one trailing backslash, so
            // C:\pkg\ext becomes C:\pkg\ext\.
            string lsBase = Path.GetFullPath(ExtractedPath).TrimEnd('\\') + "\\";
            // GetFullPath resolves . and .. segments, so C:\pkg\ext\a\..\..\x becomes C:\pkg\x
            // before the comparison.
            string lsFull = Path.GetFullPath(lsPath);
            // The path counts as inside when it starts with the base, or when it is the base
            // itself with or without a trailing backslash. Both tests ignore case. Because the
            // base ends in a separator, C:\pkg\ext2\f does not match C:\pkg\ext.
            return lsFull.StartsWith(lsBase, StringComparison.OrdinalIgnoreCase) || string.Equals(lsFull.TrimEnd('\\') + "\\", lsBase, StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
