/*
 * Four package variants build a deploy document and fill the build folder FinalZipPath from
 * uploaded files: two whose tasks only abort with exit code 0 (one also copies an uploaded
 * configuration XML), one that unpacks uploaded .msu files and removes the matching installed
 * update through a generated PowerShell script, and one that lays out a portable program and
 * installs it with a shortcut and uninstall registry entries. Each overrides CreateDeployXML,
 * CopyAllFilesFromUploadedToFinalZip and ReadAllMetaDataFromInstallerFile and works on base-class
 * state such as UploadedPath, FinalZipPath, DeliveriesSetupPath and the metadata properties.
 * CreateDeployXML concatenates metadata and tasks into an XML string and parses it into Deploy.
 * Every copy method ends by writing the entries of the DeliveriesSetupPath zip, except those named
 * like deploy.xml, flat into FinalZipPath.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;
using ZetaLongPaths;
using static elements.clsNextFastPackage;

namespace elements
{
    /// <summary>
    /// Deploy document carries metadata only; install, uninstall and repair each consist of a
    /// single abort with exit code 0.
    /// </summary>
    public class clsNextFastPackageOffice : clsNextFastPackage
    {
        /// <summary>
        /// Product code made once per instance as a lowercase GUID in braces, so repeated
        /// CreateDeployXML calls on one instance write the same code until the setter replaces it.
        /// </summary>
        string csUninstallKey = "{" + Guid.NewGuid().ToString() + "}";

        /// <summary>
        /// The setter stores any value as is; unlike the driver and portable variants, an empty
        /// value is not replaced by a fresh GUID on the next read.
        /// </summary>
        public override string UninstallKey
        {
            get
            {
                return csUninstallKey;
            }

            set
            {
                csUninstallKey = value;
            }
        }

        public override void CreateDeployXML()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            sb.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            sb.AppendLine("<metadata>");
            sb.AppendLine(" <productname>" + Product + "</productname>");
            sb.AppendLine(" <productversion>" + Version + "</productversion>");
            sb.AppendLine(" <productcode>" + UninstallKey + "</productcode>");
            sb.AppendLine(" <manufacturer>" + Manufacturer + "</manufacturer>");
            sb.AppendLine(" <packager>fentatia</packager>");
            sb.AppendLine(" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            sb.AppendLine(" <type>silent</type>");
            sb.AppendLine(" <releaseversion>" + ReleaseName + "</releaseversion>");
            // Optional elements are written only for values unequal to the empty string; a null
            // value passes this test and is written as an empty element, because concatenating
            // null yields nothing.
            if (Languages != "")
            {
                sb.AppendLine("    <languages>" + Languages + "</languages>");
            }
            sb.AppendLine(" <architecture>" + ArchitectureAsString + "</architecture>");

            if (MainInstallFolderx86 != "")
            {
                sb.AppendLine("    <maininstallfolderx86>" + MainInstallFolderx86 + "</maininstallfolderx86>");
            }
            if (MainInstallFolderx64 != "")
            {
                sb.AppendLine("    <maininstallfolderx64>" + MainInstallFolderx64 + "</maininstallfolderx64>");
            }
            if (MainInstallExe != "")
            {
                sb.AppendLine("    <maininstallexe>" + MainInstallExe + "</maininstallexe>");
            }
            sb.AppendLine("</metadata>");

            // Each tasks section holds only an abort with exit code 0, so install, uninstall and
            // repair end at once with that code.
            sb.AppendLine("  <install>");
            sb.AppendLine("    <tasks>");
            sb.AppendLine("<!-- office -->");
            sb.AppendLine("<abort exitcode=\"0\" />");

            sb.AppendLine("    </tasks>");
            sb.AppendLine("  </install>");

            sb.AppendLine("  <uninstall>");
            sb.AppendLine("    <tasks>");
            sb.AppendLine("<!-- office -->");
            sb.AppendLine("<abort exitcode=\"0\" />");
            sb.AppendLine("    </tasks>");
            sb.AppendLine("  </uninstall>");

            sb.AppendLine("<repair>");
            sb.AppendLine("<tasks>");
            sb.AppendLine("<abort exitcode=\"0\" />");
            sb.AppendLine("</tasks>");
            sb.AppendLine("</repair>");

            sb.AppendLine("</deploy>");
            // Deploy is replaced before parsing, so if the assembled text is not well-formed XML
            // the previous document is already gone, LoadXml throws, and the empty catch keeps the
            // exception from reaching the caller.
            try
            {
                Deploy = new XmlDocument();
                Deploy.LoadXml(sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Fills FinalZipPath in three steps: uploaded XML as configuration.xml, the top-level
        /// files of officePath, then the delivery files.
        /// </summary>
        public override void CopyAllFilesFromUploadedToFinalZip()
        {
            try
            {
                // xml
                String[] files = System.IO.Directory.GetFiles(UploadedPath);
                // Every upload ending in .xml, compared in lowercase, targets the one name
                // configuration.xml; File.Copy without overwrite throws once that file exists and
                // the inner catch swallows it, so only the first .xml that GetFiles returns is
                // kept.
                foreach (String sourcePath in files)
                {
                    if (sourcePath.ToLower().EndsWith(".xml"))
                    {
                        try
                        {
                            System.IO.File.Copy(sourcePath, FinalZipPath + "\\configuration.xml");
                        }
                        catch { }
                    }
                }
            }
            catch { }
            try
            {
                try
                {
                    // The try wraps the whole loop, and File.Copy does not overwrite, so the first
                    // file that already exists in FinalZipPath, or fails to copy, ends the loop
                    // and the remaining files of officePath are not copied.
                    foreach (string file in System.IO.Directory.GetFiles(officePath, "*.*", SearchOption.TopDirectoryOnly))
                    {
                        System.IO.File.Copy(file, FinalZipPath + "\\" + Path.GetFileName(file));
                    }
                }
                catch { }

            }
            catch { }

            // No catch surrounds this block, so an unreadable or missing DeliveriesSetupPath zip
            // throws out of the method after the earlier copies have run.
            using (ZipFile zip = Ionic.Zip.ZipFile.Read(DeliveriesSetupPath))
            {
                foreach (ZipEntry zipEntry in zip)
                {
                    // Any entry whose lowercase name contains deploy.xml is skipped, so no
                    // deploy.xml from the delivery zip lands in FinalZipPath.
                    if (zipEntry.FileName.ToLower().Contains("deploy.xml") == false)
                    {
                        try
                        {
                            writeToLogFile("adding file " + Path.GetFileName(zipEntry.FileName));
                            // The entry is extracted into memory, which leaves the stream position
                            // at its end; without the Seek back to 0, CopyTo would write an empty
                            // file.
                            MemoryStream ms = new MemoryStream();
                            zipEntry.Extract(ms);
                            ms.Seek(0, SeekOrigin.Begin);
                            // Path.GetFileName drops the entry's folders, so same-named entries
                            // from different folders overwrite each other and FileMode.Create
                            // overwrites uploaded files of that name; a folder entry yields an
                            // empty name, opening the stream fails and the catch skips it.
                            using (FileStream fileStream = new FileStream(FinalZipPath + "\\" + Path.GetFileName(zipEntry.FileName), FileMode.Create, System.IO.FileAccess.Write))
                            {
                                ms.CopyTo(fileStream);
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Reads nothing, so this variant's metadata is whatever the properties already hold.
        /// </summary>
        public override void ReadAllMetaDataFromInstallerFile()
        {
        }

    }

    /// <summary>
    /// Unpacks uploaded .msu files into FinalZipPath and writes removekb.ps1, which the install
    /// task runs to remove the matching installed update by its KB id.
    /// </summary>
    public class clsNextFastPackagePatchUninstall : clsNextFastPackage
    {
        public override void CreateDeployXML()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            sb.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            sb.AppendLine("<metadata>");
            sb.AppendLine(" <productname>" + Product + "</productname>");
            sb.AppendLine(" <productversion>" + Version + "</productversion>");
            // Unlike the other variants, the product code is a new GUID on every call and is not
            // stored, so two calls give two different codes.
            sb.AppendLine(" <productcode>{" + Guid.NewGuid().ToString() + "}</productcode>");
            sb.AppendLine(" <manufacturer>" + Manufacturer + "</manufacturer>");
            sb.AppendLine(" <packager>fentatia</packager>");
            sb.AppendLine(" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            sb.AppendLine(" <type>silent</type>");
            sb.AppendLine(" <releaseversion>" + ReleaseName + "</releaseversion>");
            if (Languages != "")
            {
                sb.AppendLine("    <languages>" + Languages + "</languages>");
            }
            sb.AppendLine(" <architecture>" + ArchitectureAsString + "</architecture>");

            if (MainInstallFolderx86 != "")
            {
                sb.AppendLine("    <maininstallfolderx86>" + MainInstallFolderx86 + "</maininstallfolderx86>");
            }
            if (MainInstallFolderx64 != "")
            {
                sb.AppendLine("    <maininstallfolderx64>" + MainInstallFolderx64 + "</maininstallfolderx64>");
            }
            if (MainInstallExe != "")
            {
                sb.AppendLine("    <maininstallexe>" + MainInstallExe + "</maininstallexe>");
            }
            sb.AppendLine("</metadata>");

            sb.AppendLine("  <install>");
            sb.AppendLine("    <tasks>");
            // The install task runs removekb.ps1 from the package folder through powershell.exe;
            // that script exists only after CopyAllFilesFromUploadedToFinalZip has written it into
            // FinalZipPath. Uninstall and repair abort with exit code 0.
            sb.AppendLine("<execute path=\"powershell.exe\">");
            sb.AppendLine("<parameters><parameter>-File .\\removekb.ps1 -ExecutionPolicy ByPass</parameter></parameters>");
            sb.AppendLine("</execute>");
            sb.AppendLine("    </tasks>");
            sb.AppendLine("  </install>");

            sb.AppendLine("  <uninstall>");
            sb.AppendLine("    <tasks>");
            sb.AppendLine("<abort exitcode=\"0\" />");
            sb.AppendLine("    </tasks>");
            sb.AppendLine("  </uninstall>");

            sb.AppendLine("<repair>");
            sb.AppendLine("<tasks>");
            sb.AppendLine("<abort exitcode=\"0\" />");
            sb.AppendLine("</tasks>");
            sb.AppendLine("</repair>");

            sb.AppendLine("</deploy>");
            try
            {
                Deploy = new XmlDocument();
                Deploy.LoadXml(sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Extracts every uploaded .msu, writes the removal script, then adds the delivery files;
        /// the script embeds Product as it stands when this runs, which
        /// ReadAllMetaDataFromInstallerFile sets from the .msu name.
        /// </summary>
        public override void CopyAllFilesFromUploadedToFinalZip()
        {
            writeToLogFile("CopyAllFilesFromUploadedToFinalZip");
            // extract msu
            String[] files = System.IO.Directory.GetFiles(UploadedPath, "*.msu");
            // Only the top level of UploadedPath is searched, and each .msu is extracted into the
            // same FinalZipPath, so files of several uploads share one folder.
            foreach (String sourcePath in files)
            {
                try
                {
                    Process p = new Process();
                    p.StartInfo.FileName = sevenzPath;
                    p.StartInfo.Arguments = "x \"" + sourcePath + "\" " + "" + "-o\"" + FinalZipPath + "\"" + " -y";
                    p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    p.Start();
                    // WaitForExit makes each extraction finish before the next one and before the
                    // script and delivery files are written; the exit code is not read, and a
                    // start failure is swallowed for that file only.
                    p.WaitForExit();
                }
                catch { }
            }



            // create powershell script
            var sbpowershell = new StringBuilder();
            var guid = Guid.NewGuid().ToString().ToUpper();
            try
            {
                // $hotfix holds Product uppercased, such as KB1234567; with an empty Product the
                // script matches only an installed hotfix whose ID is empty.
                sbpowershell.AppendLine("$hotfix = '" + Product.ToUpper() + "'");
                sbpowershell.AppendLine("$directory = $PSScriptRoot");
                sbpowershell.AppendLine("");
                sbpowershell.AppendLine("foreach ($hotfixinstalled in get-hotfix)");
                sbpowershell.AppendLine("{	");
                // Both IDs are lowercased before the comparison, and for an update that is not
                // installed the script does nothing.
                sbpowershell.AppendLine("    if ($hotfixinstalled.HotFixID.ToString().ToLower() -eq $hotfix.ToLower())");
                sbpowershell.AppendLine("    {");
                // $PSScriptRoot is the folder the script runs from, so the cab files extracted
                // beside it are searched there, top level only.
                sbpowershell.AppendLine("        foreach ($file in [System.IO.Directory]::GetFiles($PSScriptRoot, \"*.cab\"))");
                sbpowershell.AppendLine("        {");
                // A cab is used only if its uppercased file name contains the id; for KB1234567 a
                // name such as windows-kb1234567-x64.cab matches.
                sbpowershell.AppendLine("            if($file.ToUpper().Contains($hotfix))");
                sbpowershell.AppendLine("            {");
                // dism receives only the cab's file name, not its full path, and -Wait makes each
                // removal finish before the next cab is handled.
                sbpowershell.AppendLine("                $line = \"/online /remove-package /PackagePath:\" + [System.IO.Path]::GetFileName($file) + \" /quiet /norestart\"");
                sbpowershell.AppendLine("                Start-Process -FilePath \"dism.exe\" -ArgumentList $line -Wait");
                sbpowershell.AppendLine("            }");
                sbpowershell.AppendLine("        }");
                sbpowershell.AppendLine("    }");
                sbpowershell.AppendLine("}");

                try
                {
                    // The delete has its own catch so a missing file does not stop the write;
                    // Encoding.UTF8 puts a byte order mark at the start of the script.
                    System.IO.File.Delete(FinalZipPath + "\\removekb.ps1");
                }
                catch { }
                System.IO.File.WriteAllText(FinalZipPath + "\\removekb.ps1", sbpowershell.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // A failure building or writing the script is only logged, and the method goes on
                // to copy the delivery files.
                writeToLogFile("errrrrror: " + ex.Message);
            }

            // add deploy.xml data
            try
            {
                // Unlike the other variants, a failure to open the delivery zip is caught and
                // logged here instead of reaching the caller.
                using (ZipFile zip = Ionic.Zip.ZipFile.Read(DeliveriesSetupPath))
                {
                    foreach (ZipEntry zipEntry in zip)
                    {
                        if (zipEntry.FileName.ToLower().Contains("deploy.xml") == false)
                        {
                            try
                            {
                                writeToLogFile("adding file " + Path.GetFileName(zipEntry.FileName));
                                MemoryStream ms = new MemoryStream();
                                zipEntry.Extract(ms);
                                ms.Seek(0, SeekOrigin.Begin);
                                using (FileStream fileStream = new FileStream(FinalZipPath + "\\" + Path.GetFileName(zipEntry.FileName), FileMode.Create, System.IO.FileAccess.Write))
                                {
                                    ms.CopyTo(fileStream);
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                writeToLogFile("ddddd: " + ex.Message);
            }
        }

        /// <summary>
        /// Takes architecture and KB id from the names of the uploaded .msu files and always sets
        /// Manufacturer, ArchitectureAsString and Product, whether or not any .msu was found.
        /// </summary>
        public override void ReadAllMetaDataFromInstallerFile()
        {
            // arm64
            string sarch = "x64";
            // These defaults stand when no .msu is uploaded, giving architecture x64 and an empty
            // Product.
            string skbId = "";
            clsString lcsS = new clsString();

            try
            {
                foreach (String sourcePath in System.IO.Directory.GetFiles(UploadedPath))
                {
                    if (sourcePath.ToLower().EndsWith(".msu"))
                    {
                        // The checks run in this order, so a name containing both arm64 and x86
                        // ends as x86; once changed, the architecture is never reset to x64 by a
                        // later file.
                        if (Path.GetFileNameWithoutExtension(sourcePath).ToLower().Contains("arm64")) sarch = "arm64";
                        if (Path.GetFileNameWithoutExtension(sourcePath).ToLower().Contains("x86")) sarch = "x86";

                        // The id is taken from the lowercased name without extension and is
                        // overwritten for each .msu, so with several uploads the last one GetFiles
                        // returns decides Product, and an empty FindBetween result gets no KB
                        // prefix.
                        skbId = lcsS.FindBetween(Path.GetFileNameWithoutExtension(sourcePath).ToLower(), "-kb", "-");
                        if (skbId != "") skbId = "KB" + skbId;
                    }

                }
            }
            catch { }

            // The assignments also run when listing UploadedPath threw, in which case the defaults
            // above are written.
            this.Manufacturer = "Microsoft";
            this.ArchitectureAsString = sarch;
            this.Product = skbId.ToUpper();

        }
    }

    /// <summary>
    /// Unpacks uploaded .zip and .7z archives into FinalZipPath; the deploy document has type
    /// pedriver and tasks that only abort with exit code 0.
    /// </summary>
    public class clsNextFastPackagePEDriver : clsNextFastPackage
    {
        /// <summary>
        /// Uppercase GUID in braces, made once per instance.
        /// </summary>
        string csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";

        public override string UninstallKey
        {
            get
            {
                // A read after the key was set to the empty string makes and stores a new GUID, so
                // later reads return the same one; a null value is returned as null.
                if (csUninstallKey == "") csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";

                return csUninstallKey;
            }

            set
            {
                csUninstallKey = value;
            }
        }

        public override void CreateDeployXML()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            sb.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            sb.AppendLine("<metadata>");
            sb.AppendLine(" <productname>" + Product + "</productname>");
            sb.AppendLine(" <productversion>" + Version + "</productversion>");
            sb.AppendLine(" <productcode>" + UninstallKey + "</productcode>");
            sb.AppendLine(" <manufacturer>" + Manufacturer + "</manufacturer>");
            sb.AppendLine(" <packager>fentatia</packager>");
            sb.AppendLine(" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            sb.AppendLine(" <type>pedriver</type>");
            sb.AppendLine(" <releaseversion>" + ReleaseName + "</releaseversion>");
            if (Languages != "")
            {
                sb.AppendLine("    <languages>" + Languages + "</languages>");
            }
            sb.AppendLine(" <architecture>" + ArchitectureAsString + "</architecture>");

            if (MainInstallFolderx86 != "")
            {
                sb.AppendLine("    <maininstallfolderx86>" + MainInstallFolderx86 + "</maininstallfolderx86>");
            }
            if (MainInstallFolderx64 != "")
            {
                sb.AppendLine("    <maininstallfolderx64>" + MainInstallFolderx64 + "</maininstallfolderx64>");
            }
            if (MainInstallExe != "")
            {
                sb.AppendLine("    <maininstallexe>" + MainInstallExe + "</maininstallexe>");
            }
            sb.AppendLine("</metadata>");

            sb.AppendLine("  <install>");
            sb.AppendLine("    <tasks>");
            sb.AppendLine("   <abort exitcode=\"0\" />");
            sb.AppendLine("    </tasks>");
            sb.AppendLine("  </install>");

            sb.AppendLine("  <uninstall>");
            sb.AppendLine("    <tasks>");
            sb.AppendLine("   <abort exitcode=\"0\" />");
            sb.AppendLine("    </tasks>");
            sb.AppendLine("  </uninstall>");

            sb.AppendLine("<repair>");
            sb.AppendLine("<tasks>");
            sb.AppendLine("<abort exitcode=\"0\" />");
            sb.AppendLine("</tasks>");
            sb.AppendLine("</repair>");
            sb.AppendLine("</deploy>");
            try
            {
                Deploy = new XmlDocument();
                Deploy.LoadXml(sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Unpacks uploaded archives, keeping only entries that resolve inside FinalZipPath, then
        /// adds the delivery files.
        /// </summary>
        public override void CopyAllFilesFromUploadedToFinalZip()
        {
            // extract zip's to main zipfilepath
            try
            {
                foreach (String sourcePath in System.IO.Directory.GetFiles(UploadedPath))
                {
                    // Both extensions are opened with Ionic ZipFile; an archive that cannot be
                    // read throws inside the inner try and the loop goes on with the next upload.
                    if (sourcePath.ToLower().EndsWith(".zip") || sourcePath.ToLower().EndsWith(".7z"))
                    {
                        try
                        {
                            ZipFile zip1 = new ZipFile(sourcePath);
                            foreach (ZipEntry entry in zip1)
                            {
                                // An entry whose name resolves outside FinalZipPath, such as
                                // ..\x.inf, is skipped; accepted entries keep their folders and
                                // overwrite existing files silently.
                                if (IsInsideFolder(FinalZipPath, entry.FileName))
                                {
                                    entry.Extract(FinalZipPath, ExtractExistingFileAction.OverwriteSilently);
                                }
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // add deploy.xml data
            using (ZipFile zip = Ionic.Zip.ZipFile.Read(DeliveriesSetupPath))
            {
                // No catch surrounds the delivery zip here, so failing to open it throws to the
                // caller after the archives are unpacked.
                foreach (ZipEntry zipEntry in zip)
                {
                    if (zipEntry.FileName.ToLower().Contains("deploy.xml") == false)
                    {
                        try
                        {
                            writeToLogFile("adding file " + Path.GetFileName(zipEntry.FileName));
                            MemoryStream ms = new MemoryStream();
                            zipEntry.Extract(ms);
                            ms.Seek(0, SeekOrigin.Begin);
                            using (FileStream fileStream = new FileStream(FinalZipPath + "\\" + Path.GetFileName(zipEntry.FileName), FileMode.Create, System.IO.FileAccess.Write))
                            {
                                ms.CopyTo(fileStream);
                            }
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Only Architecture is set, to x64; nothing is read from the uploaded files.
        /// </summary>
        public override void ReadAllMetaDataFromInstallerFile()
        {
            Architecture = ArchitectureType.x64;
        }

        /// <summary>
        /// Resolves entryName against baseFolder and reports whether the full result stays below
        /// it; any path error counts as outside.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string entryName)
        {
            try
            {
                // The separator is appended so a sibling folder does not pass: with root C:\out\
                // the entry ..\out2\a.inf resolves to C:\out2\a.inf, which does not start with
                // C:\out\, while without the separator it would start with C:\out.
                string root = Path.GetFullPath(baseFolder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                string target = Path.GetFullPath(Path.Combine(root, entryName));
                // Case is ignored, as Windows file names are compared.
                return target.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Portable program: uploads are kept as one zip or copied into a folder named after the main
    /// exe, and the deploy document installs them under MainInstallFolderx64 with a Start menu
    /// shortcut, uninstall registry values and optional addpath and addfilepermission tasks.
    /// </summary>
    public class clsNextFastPackagePortable : clsNextFastPackage
    {
        /// <summary>
        /// One uppercase GUID per instance, renewed on read after being set to empty; because it is
        /// stored, the productcode and every uninstall registry path in one document name the same
        /// key.
        /// </summary>
        string csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";

        public override string UninstallKey
        {
            get
            {
                if (csUninstallKey == "") csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";

                return csUninstallKey;
            }

            set
            {
                csUninstallKey = value;
            }
        }

        /// <summary>
        /// Expects FinalZipPath to already hold what CopyAllFilesFromUploadedToFinalZip placed
        /// there: the main exe, top-level zips and subfolders found in it decide the folders and
        /// tasks written.
        /// </summary>
        public override void CreateDeployXML()
        {
            string sFolderX86 = this.MainInstallFolderx86;
            string sFolderX64_ = this.MainInstallFolderx64;
            string sShortcut = Product;

            // Defaults apply only when MainInstallFolderx64 is empty, and then both folders are
            // replaced, even a set x86 folder: MainInstallExe tool.exe gives %ProgramFiles%\tool.
            if (sFolderX64_ == "")
            {
                sFolderX86 = "%ProgramFiles%\\" + ZlpPathHelper.GetFileNameWithoutExtension(this.MainInstallExe);
                sFolderX64_ = "%ProgramFiles%\\" + ZlpPathHelper.GetFileNameWithoutExtension(this.MainInstallExe);
            }

            string sMainExe = this.MainInstallExe;
            // Falls back to the uploaded main file's name; if both are empty, the search below is
            // skipped and the three main-install elements are left out.
            if (sMainExe == "") sMainExe = Path.GetFileName(this.UploadedMainFile);
            if (sMainExe != "")
            {
                writeToLogFile("looking for " + sMainExe);
                writeToLogFile("looking in " + FinalZipPath);
                try
                {
                    foreach (ZlpFileInfo file in ZlpIOHelper.GetFiles(FinalZipPath, SearchOption.AllDirectories))
                    {
                        writeToLogFile("found file " + file.FullName);
                        // Every match overwrites both folders, so the last one found wins, and
                        // they are built from MainInstallFolderx64 even when it was empty and the
                        // defaults above applied.
                        if (file.Name.ToLower() == sMainExe.ToLower())
                        {
                            writeToLogFile("found target file " + file.Name.ToLower());
                            // Substring(FinalZipPath.Length) keeps the folder's part below
                            // FinalZipPath (empty for a file at the top); the result is joined
                            // with a backslash, and doubled separators are collapsed later where
                            // the path is reused.
                            sFolderX86 = this.MainInstallFolderx64 + "\\" + ZlpPathHelper.GetDirectory(file.FullName).Substring(FinalZipPath.Length);
                            sFolderX64_ = this.MainInstallFolderx64 + "\\" + ZlpPathHelper.GetDirectory(file.FullName).Substring(FinalZipPath.Length);
                        }
                    }
                }
                catch { }
            }

            // A non-empty UploadParameter6 replaces Product as the shortcut file name, used both
            // when adding and when removing the .lnk.
            if (this.UploadParameter6 != "") sShortcut = this.UploadParameter6;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            sb.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            sb.AppendLine("<metadata>");
            sb.AppendLine(" <productname>" + Product + "</productname>");
            sb.AppendLine(" <productversion>" + Version + "</productversion>");
            sb.AppendLine(" <productcode>" + UninstallKey + "</productcode>");
            sb.AppendLine(" <manufacturer>" + Manufacturer + "</manufacturer>");
            sb.AppendLine(" <packager>fentatia</packager>");
            sb.AppendLine(" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            sb.AppendLine(" <type>silent</type>");
            sb.AppendLine(" <releaseversion>" + ReleaseName + "</releaseversion>");
            sb.AppendLine(" <architecture>" + ArchitectureAsString + "</architecture>");
            // The two folders and the exe are written together, only when a main exe name is
            // known.
            if (sMainExe != "")
            {
                sb.AppendLine("    <maininstallfolderx86>" + sFolderX86 + "</maininstallfolderx86>");
                sb.AppendLine("    <maininstallfolderx64>" + sFolderX64_ + "</maininstallfolderx64>");
                sb.AppendLine("    <maininstallexe>" + sMainExe + "</maininstallexe>");
            }
            if (Languages != "")
            {
                sb.AppendLine("    <languages>" + Languages + "</languages>");
            }
            sb.AppendLine("</metadata>");

            // The upload parameters and two properties are echoed as XML comments, which add no
            // tasks.
            sb.AppendLine("<!-- UploadParameter0: " + UploadParameter0 + "-->");
            sb.AppendLine("<!-- UploadParameter1: " + UploadParameter1 + "-->");
            sb.AppendLine("<!-- UploadParameter2: " + UploadParameter2 + "-->");
            sb.AppendLine("<!-- UploadParameter3: " + UploadParameter3 + "-->");
            sb.AppendLine("<!-- UploadParameter4: " + UploadParameter4 + " (path) -->");
            sb.AppendLine("<!-- UploadParameter5: " + UploadParameter5 + " (permission) -->");
            sb.AppendLine("<!-- UploadParameter6: " + UploadParameter6 + "-->");
            sb.AppendLine("<!-- UploadParameter7: " + UploadParameter7 + "-->");
            sb.AppendLine("<!-- UploadParameter8: " + UploadParameter8 + "-->");
            sb.AppendLine("<!-- UploadParameter9: " + UploadParameter9 + "-->");
            sb.AppendLine("<!-- maininstallfolderx64: " + MainInstallFolderx64 + "-->");
            sb.AppendLine("<!-- mainInstallexe: " + MainInstallExe + "-->");
            sb.AppendLine("  <install>");
            sb.AppendLine("    <tasks>");

            // The running program is looked up by the main exe name without extension and killed
            // before any files are placed; with no main exe the name attribute is empty.
            sb.AppendLine("        <checkprocess name=\"" + ZlpPathHelper.GetFileNameWithoutExtension(sMainExe) + "\" loop=\"false\">");
            sb.AppendLine("           <killprocess name=\"" + ZlpPathHelper.GetFileNameWithoutExtension(sMainExe) + "\" />");
            sb.AppendLine("        </checkprocess>");

            // A zip at the top of FinalZipPath, as left when exactly one zip was uploaded, gives
            // one expandfolder line per zip, each naming the main exe's file name as source and
            // sFolderX64_ as destination, and no copyfolder lines.
            bool bIsZip = false;
            foreach (String folder in System.IO.Directory.GetFiles(FinalZipPath, "*.zip", SearchOption.TopDirectoryOnly))
            {
                bIsZip = true;
                sb.AppendLine("    <expandfolder source=\"" + ZlpPathHelper.GetFileNameFromFilePath(sMainExe) + "\" destination=\"" + sFolderX64_ + "\" />");
            }
            if (!bIsZip)
            {
                // Otherwise each top-level subfolder of FinalZipPath is copied, with overwrite, to
                // a folder of the same name under MainInstallFolderx64.
                foreach (ZlpDirectoryInfo folder in ZlpIOHelper.GetDirectories(FinalZipPath, "*"))
                {
                    sb.AppendLine("    <copyfolder source=\"" + folder.Name + "\" destination=\"" + MainInstallFolderx64 + "\\" + folder.Name + "\" overwrite=\"true\" />");
                }
            }

            // With UploadParameter5 enabled, one addpath for sFolderX64_ is written per exe named
            // like the main exe below FinalZipPath\<exe name without extension>; each pair of
            // backslashes becomes one, so C:\Apps\\tool becomes C:\Apps\tool.
            if (UploadParameter5 == "enabled")
            {
                foreach (ZlpFileInfo file in ZlpIOHelper.GetFiles(FinalZipPath + "\\" + ZlpPathHelper.GetFileNameWithoutExtension(sMainExe), "*.exe", SearchOption.AllDirectories))
                {
                    if (file.Name.ToLower() == ZlpPathHelper.GetFileNameFromFilePath(sMainExe).ToLower())
                    {
                        string sPath_ = sFolderX64_;
                        sPath_ = sPath_.Replace("\\\\", "\\");
                        sb.AppendLine("<addpath value=\"" + sPath_ + "\" />");
                    }
                }
            }
            // With UploadParameter4 enabled, Everyone gets modify rights on MainInstallFolderx64;
            // Append leaves no line break, which does not change the parsed XML.
            if (UploadParameter4 == "enabled")
            {
                sb.Append("<addfilepermission path=\"" + MainInstallFolderx64 + "\" permission=\"modify\" account=\"Everyone\" />");
            }




            // in case there is a main exe uploaded
            bool bShortcutCreated = false;
            // Searches the folder CopyAllFilesFromUploadedToFinalZip creates when it does not keep
            // a single zip, and uses only the first exe named like the main exe.
            foreach (ZlpFileInfo file in ZlpIOHelper.GetFiles(FinalZipPath + "\\" + ZlpPathHelper.GetFileNameWithoutExtension(sMainExe), "*.exe", SearchOption.AllDirectories))
            {
                if (file.Name.ToLower() == ZlpPathHelper.GetFileNameFromFilePath(sMainExe).ToLower())
                {
                    // The loop ends at the first match, before any shortcut is written.
                    if (UploadParameter0 == "console") break; // do not create shortcut for console programs

                    // Example: MainInstallFolderx64 C:\Apps\Tool, FinalZipPath C:\fz and file
                    // C:\fz\tool\tool.exe give C:\Apps\Tool\ plus \tool\tool.exe, and the Replace
                    // turns the doubled backslash into C:\Apps\Tool\tool\tool.exe.
                    string sPath = MainInstallFolderx64 + "\\" + file.FullName.Substring(FinalZipPath.Length);
                    sPath = sPath.Replace("\\\\", "\\");
                    sb.AppendLine("<addshortcut path=\"%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\\" + sShortcut + ".lnk\" destination=\"" + sPath + "\" />");
                    bShortcutCreated = true;
                    break;
                }
            }
            // When no shortcut was written above, the first exe found anywhere below
            // ExtractedPath\portable is used instead.
            if (!bShortcutCreated)
            {
                writeToLogFile("looking into " + this.ExtractedPath + "\\portable");
                foreach (ZlpFileInfo file in ZlpIOHelper.GetFiles(ExtractedPath + "\\portable", "*.exe", SearchOption.AllDirectories))
                {
                    // Example: sFolderX64_ %ProgramFiles%\tool and file D:\ex\portable\app\a.exe:
                    // the part from \portable is \portable\app\a.exe, removing \portable leaves
                    // \app\a.exe, giving %ProgramFiles%\tool\app\a.exe; the search and the removal
                    // are case-sensitive.
                    string sPath = sFolderX64_ + file.FullName.Substring(file.FullName.IndexOf("\\portable")).Replace("\\portable", "");
                    sb.AppendLine("<addshortcut path=\"%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\\" + sShortcut + ".lnk\" destination=\"" + sPath + "\" />");
                    break;
                }
            }

            //  registry uninstall 
            sb.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"DisplayName\" value=\"" + this.Product + " " + this.Version + "\" type=\"REG_SZ\" />");
            // DisplayName above joins Product and Version with a space, while DisplayVersion takes
            // ReleaseName; all values sit under the stored UninstallKey.
            sb.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"DisplayVersion\" value=\"" + this.ReleaseName + "\" type=\"REG_SZ\" />");
            sb.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"Publisher\" value=\"" + this.Manufacturer + "\" type=\"REG_SZ\" />");
            // SystemComponent set to 1 keeps the entry out of the Windows list of installed
            // programs.
            sb.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");
            sb.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"UninstallString\" value=\"ping localhost\" type=\"REG_SZ\" />");

            sb.AppendLine("    </tasks>");
            sb.AppendLine("  </install>");

            // uninstall section
            sb.AppendLine("  <uninstall>");
            // Uninstall repeats the process check and kill, then removes the folder, the shortcut
            // and the registry key.
            sb.AppendLine("    <tasks>");
            sb.AppendLine("        <checkprocess name=\"" + ZlpPathHelper.GetFileNameWithoutExtension(sMainExe) + "\" loop=\"false\">");
            sb.AppendLine("           <killprocess name=\"" + ZlpPathHelper.GetFileNameWithoutExtension(sMainExe) + "\" />");
            sb.AppendLine("        </checkprocess>");
            if (UploadParameter4 == "enabled")
            {
                sb.AppendLine("<removepath value=\"" + MainInstallFolderx64 + "\" />");
            }
            sb.AppendLine("        <removefolder path=\"" + MainInstallFolderx64 + "\" />");
            // The shortcut removal is left out for console programs, as on the install side where
            // the first match ends the search without a shortcut.
            if (UploadParameter0 != "console")
            {
                sb.AppendLine("        <removeshortcuts path=\"%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\" filename=\"" + sShortcut + ".lnk\" />");
            }
            sb.AppendLine("        <removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\\\" />");

            sb.AppendLine("    </tasks>");
            sb.AppendLine("  </uninstall>");

            sb.AppendLine("<repair>");
            sb.AppendLine("<tasks>");
            sb.AppendLine("<abort exitcode=\"0\" />");
            sb.AppendLine("</tasks>");
            sb.AppendLine("</repair>");

            sb.AppendLine("</deploy>");
            // As in the other variants, a malformed result leaves Deploy as the new XmlDocument
            // made here and nothing is thrown.
            try
            {
                Deploy = new XmlDocument();
                Deploy.LoadXml(sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Lays out the uploads in FinalZipPath the way CreateDeployXML later scans for them: a
        /// single uploaded zip is copied as is, anything else into a folder named after the main
        /// exe; the delivery files come last.
        /// </summary>
        public override void CopyAllFilesFromUploadedToFinalZip()
        {
            string sMainExe = this.MainInstallExe;

            string sFolderX86 = this.MainInstallFolderx86;
            string sFolderX64 = this.MainInstallFolderx64;


            // Each folder defaults on its own to %ProgramFiles%\ plus MainInstallExe without
            // extension when empty.
            if (sFolderX86 == "") sFolderX86 = "%ProgramFiles%\\" + ZlpPathHelper.GetFileNameWithoutExtension(this.MainInstallExe);
            if (sFolderX64 == "") sFolderX64 = "%ProgramFiles%\\" + ZlpPathHelper.GetFileNameWithoutExtension(this.MainInstallExe);
            // As in CreateDeployXML, an empty MainInstallExe falls back to the uploaded main
            // file's name; this name decides the target subfolder.
            if (sMainExe == "") sMainExe = Path.GetFileName(this.UploadedMainFile);

            if (UploadParameter3 != "")
            {
                string sFolder = UploadParameter3; // used full path is new root of zip
                sFolderX64 = UploadParameter3;
            }

            // The log line records the main exe name in use, including one taken from the uploaded
            // main file.
            writeToLogFile("copyallfilesfromuploadedtofinalzip! " + sMainExe);
            // copy all file to src /portable/ buildfolder
            // copy only the zip file if exactly one zip was uploaded
            string zipfile = "";
            // Only the top level of UploadedPath counts; with zero zips or two or more, zipfile
            // stays empty and the folder copy below is used.
            ZlpFileInfo[] dirs = ZlpIOHelper.GetFiles(UploadedPath, "*.zip", SearchOption.TopDirectoryOnly);
            if (dirs.Length == 1)
            {
                foreach (ZlpFileInfo file in dirs) zipfile = file.FullName;
            }

            // copy file from uploadedpath to finalpath
            if (zipfile.EndsWith(".zip"))
            {
                writeToLogFile("copyfile " + zipfile + " to " + FinalZipPath + "\\" + ZlpPathHelper.GetFileNameFromFilePath(sMainExe));
                try
                {
                    // The zip keeps its own file name and overwrites an earlier copy; a failed
                    // copy is swallowed, leaving FinalZipPath without it.
                    ZlpIOHelper.CopyFile(zipfile, FinalZipPath + "\\" + ZlpPathHelper.GetFileNameFromFilePath(zipfile), true);
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    // Example: main exe tool.exe gives FinalZipPath\tool, the folder
                    // CreateDeployXML searches for the exe and copies as a top-level subfolder; a
                    // creation error is ignored and CopyFolderSimple is still called.
                    ZlpIOHelper.CreateDirectory(FinalZipPath + "\\" + ZlpPathHelper.GetFileNameWithoutExtension(sMainExe));
                }
                catch
                {
                }
                CopyFolderSimple(this.UploadedPath, FinalZipPath + "\\" + ZlpPathHelper.GetFileNameWithoutExtension(sMainExe));
            }


            // add deploy.xml data
            using (ZipFile zip = Ionic.Zip.ZipFile.Read(DeliveriesSetupPath))
            {
                // Delivery files are written after the program files, so a same-named file at the
                // top of FinalZipPath is overwritten; an unreadable delivery zip throws to the
                // caller.
                foreach (ZipEntry zipEntry in zip)
                {
                    if (zipEntry.FileName.ToLower().Contains("deploy.xml") == false)
                    {
                        try
                        {
                            writeToLogFile("adding file " + Path.GetFileName(zipEntry.FileName));
                            MemoryStream ms = new MemoryStream();
                            zipEntry.Extract(ms);
                            ms.Seek(0, SeekOrigin.Begin);
                            using (FileStream fileStream = new FileStream(FinalZipPath + "\\" + Path.GetFileName(zipEntry.FileName), FileMode.Create, System.IO.FileAccess.Write))
                            {
                                ms.CopyTo(fileStream);
                            }
                        }
                        catch { }
                    }
                }
            }
        }
    }
}
