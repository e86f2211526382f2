/*
 * Builds an App-V package that only publishes a Start Menu shortcut, by staging a folder and
 * packing it with makeappx. SaveToFile resets FinalPath with a Root\VFS\ProgramFilesX86 tree,
 * converts the logo to file.ico and copies a registry.dat. It then writes FilesystemMetadata.xml,
 * AppxManifest.xml, StreamMap.xml and PackageHistory.xml there, and runs makeappx to pack the
 * folder into lsTargetFile. The shortcut is described by UploadParameter0 (target path),
 * UploadParameter1 (shortcut name) and UploadParameter3 (arguments). GetAdditionalScripts
 * separately writes install and uninstall PowerShell scripts obtained from clsNextFastPackageAppV.
 */
using System;
using System.Text;

namespace elements
{
    public class clsNextFastPackageAppVShortcut : clsNextFastPackage
    {
        /// <summary>
        /// Rows with "long" and "short" columns become EmptyDirectories entries in
        /// FilesystemMetadata.xml. While the table is empty, a self-closing element is written
        /// instead.
        /// </summary>
        private System.Data.DataTable coEmptyDirectoriesTable = new System.Data.DataTable();
        /// <summary>
        /// Rows with the same columns become OpaqueDirectories entries and, when any exist, take
        /// precedence over VirtualMappingTable.
        /// </summary>
        private System.Data.DataTable coOpaqueDirectories = new System.Data.DataTable();

        /// <summary>
        /// Braced, upper-case GUID per instance. The getter regenerates it only when it was set to
        /// an empty string.
        /// </summary>
        private string csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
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
        
        public override bool GetAdditionalScripts(string lsTargetFolder)
        {
            // Scripts of the same name in lsTargetFolder are overwritten. The folder must already
            // exist, and IO errors reach the caller because nothing here catches them.
            System.IO.File.WriteAllText(lsTargetFolder + "\\installappv.ps1", clsNextFastPackageAppV.GetPowershellScript("install"));
            System.IO.File.WriteAllText(lsTargetFolder + "\\uninstallappv.ps1", clsNextFastPackageAppV.GetPowershellScript("uninstall"));
            return true;
        }

        public override bool SaveToFile(string lsTargetFile, System.Data.DataTable loParameterTable)
        {
            clsNextFastPackage.writeToLogFile("clsNextFastPackageAppVShortcut", false);
            // A makeappx.exe under UploadedPath\windowskits overrides makeAppXPath; otherwise the
            // value already held is used for packing.
            if (System.IO.File.Exists(this.UploadedPath + "\\windowskits\\makeappx.exe"))
            {
                makeAppXPath = UploadedPath + "\\windowskits\\makeappx.exe";
            }

            clsNextFastPackage.writeToLogFile("savetoappv " + this.ExtractedPath, false);

            #region setup or cleanup src folder

            // Deleting FinalPath first means the later "does not exist" checks for registry.dat
            // and FilesystemMetadata.xml normally pass, so each build regenerates both. Errors are
            // swallowed, so a folder that could not be deleted keeps its old files and they are
            // not rewritten.
            try { System.IO.Directory.Delete(this.FinalPath, true); } catch { }
            try { System.IO.Directory.CreateDirectory(this.FinalPath); } catch { }
            // CreateDirectory also creates missing parents, so these calls leave
            // Root\VFS\ProgramFilesX86 ready for the icon.
            try { System.IO.Directory.CreateDirectory(this.FinalPath + "\\Root\\VFS"); } catch { }
            try { System.IO.Directory.CreateDirectory(this.FinalPath + "\\Root\\VFS\\ProgramFilesX86"); } catch { }
            try { System.IO.File.Delete(this.FinalPath + "\\Root\\VFS\\ProgramFilesX86\\file.ico"); } catch { }
            #endregion
            #region write image logo file

            try
            {
                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                // PngIconConverter.Convert, called with size 256, produces file.ico, which the
                // manifest references as [{ProgramFilesX86}]\file.ico. If ImageLogoPath is missing
                // or the conversion fails, the error is swallowed and no icon file is written.
                System.IO.FileStream fs = new System.IO.FileStream(this.ImageLogoPath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                writeToLogFile("writing imagelogo to " + this.FinalPath + "\\Root\\VFS\\ProgramFilesX86\\file.ico", false);
                System.IO.File.WriteAllBytes(this.FinalPath + "\\Root\\VFS\\ProgramFilesX86\\file.ico", clsNextDeployment.PngIconConverter.Convert(fs, 256, false));
                ms.Dispose();
            }
            catch { }
            #endregion
            #region registry.dat

            try
            {
                if (System.IO.File.Exists(this.FinalPath + "\\registry.dat") == false)
                {
                    // A registry.dat in ExtractedPath wins; otherwise the one in appVPath is
                    // copied. A failed copy is swallowed, leaving the staged folder without
                    // registry.dat.
                    if (System.IO.File.Exists(this.ExtractedPath + "\\registry.dat") == true)
                    {
                        System.IO.File.Copy(this.ExtractedPath + "\\registry.dat", this.FinalPath + "\\registry.dat");
                    }
                    else
                    {
                        System.IO.File.Copy(this.appVPath + "\\registry.dat", this.FinalPath + "\\registry.dat");
                    }
                }
            }
            catch { }
            #endregion

            #region FilesystemMetaData

            if (System.IO.File.Exists(this.FinalPath + "\\FilesystemMetadata.xml") == false)
            {
                writeToLogFile("now filesystemmeta", false);
              
                System.Text.StringBuilder zeFileSystemMeta = new System.Text.StringBuilder();
                // A fresh GUID names the virtual root, and the short form is its first six
                // characters plus ~1. For example 1B4E28BA-2FA1-... gives Root
                // "C:\1B4E28BA-2FA1-..." and Short "C:\1B4E28~1".
                var zeGuid = Guid.NewGuid();
                string zeGuidWithUppers = zeGuid.ToString().ToUpper();
                zeFileSystemMeta.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                zeFileSystemMeta.AppendLine("<Metadata xmlns=\"http://schemas.microsoft.com/appv/2010/FilesystemMetadata\">");

                zeFileSystemMeta.AppendLine("<Filesystem Root=\"C:\\" + zeGuidWithUppers + "\" Short=\"C:\\" + zeGuidWithUppers.Substring(0, 6) + "~1\">");
                zeFileSystemMeta.AppendLine("<Entry Long=\"Root\">");
                zeFileSystemMeta.AppendLine("<Entry Long=\"VFS\">");

                long lFiles = 0;
                long lSize = 0;





                writeToLogFile("processing filesyemmetadata (" + this.FinalPath + "\\ROOT\\VFS)", false);

                // ProcessDirectory receives the VFS folder as both of its first two arguments,
                // with the size and file counters and the builder passed by ref. Whatever it
                // appends lands between the opening VFS entry and the closing tags that follow.
                ProcessDirectory(this.FinalPath + "\\Root\\VFS", this.FinalPath + "\\Root\\VFS", ref lSize, ref lFiles, ref zeFileSystemMeta);



                writeToLogFile("processing done... ", false);

                // These two closings match the VFS and Root entries opened above, in reverse
                // order.
                zeFileSystemMeta.AppendLine("</Entry>");

                zeFileSystemMeta.AppendLine("</Entry>");
                zeFileSystemMeta.AppendLine("</Filesystem>");


                if (coEmptyDirectoriesTable.Rows.Count == 0)
                {
                    zeFileSystemMeta.AppendLine("<EmptyDirectories />");
                }
                else
                {
                    zeFileSystemMeta.AppendLine("<EmptyDirectories>");
                    foreach (System.Data.DataRow zRow in coEmptyDirectoriesTable.Rows)
                    {
                        zeFileSystemMeta.AppendLine("<Entry Long=\"" + zRow["long"].ToString() + "\" Short=\"" + zRow["short"].ToString() + "\" />");
                    }

                    zeFileSystemMeta.AppendLine("</EmptyDirectories>");
                }

                // OpaqueDirectories is self-closing only when both sources are empty. Otherwise
                // coOpaqueDirectories is used if it has rows, and VirtualMappingTable only as a
                // fallback; the two are never combined.
                if (this.VirtualMappingTable.Rows.Count == 0 && this.coOpaqueDirectories.Rows.Count == 0)
                {
                    zeFileSystemMeta.AppendLine("<OpaqueDirectories />");
                }
                else
                {
                    zeFileSystemMeta.AppendLine("<OpaqueDirectories>");
                    if (this.coOpaqueDirectories.Rows.Count > 0)
                    {
                        foreach (System.Data.DataRow zRow in coOpaqueDirectories.Rows)
                        {
                            zeFileSystemMeta.AppendLine("  <Entry Long=\"" + zRow["long"].ToString() + "\" Short=\"" + zRow["short"].ToString() + "\" />");
                        }
                    }
                    else
                    {
                        foreach (System.Data.DataRow zRow in this.VirtualMappingTable.Rows)
                        {
                            // A trailing backslash is dropped from the mapping's "replace" value;
                            // for example "ProgramFilesX86\Tool\" becomes Entry
                            // Long="Root\VFS\ProgramFilesX86\Tool".
                            string zcsReplace = zRow["replace"].ToString();
                            if (zcsReplace.EndsWith("\\"))
                            {
                                zcsReplace = zcsReplace.Substring(0, zcsReplace.Length - 1);
                            }

                            zeFileSystemMeta.AppendLine("<Entry Long=\"Root\\VFS\\" + zcsReplace + "\" />");
                        }
                    }

                    zeFileSystemMeta.AppendLine("</OpaqueDirectories>");
                }
                zeFileSystemMeta.AppendLine("<StaticDependencies />");
                zeFileSystemMeta.AppendLine("</Metadata>");
                writeToLogFile("filesytemmetadata written", false);
                try { System.IO.File.Delete(this.FinalPath + "\\FilesystemMetadata.xml"); } catch { }
                // Written as UTF-8 to match the encoding stated in the XML declaration.
                System.IO.File.WriteAllText(this.FinalPath + "\\FilesystemMetadata.xml", zeFileSystemMeta.ToString(), Encoding.UTF8);
            }

            #endregion


            // Three fresh lower-case GUIDs are made per build. The package and version IDs go into
            // Identity, and the app ID is written twice: as the Application Id and as the
            // shortcut's ApplicationId.
            string lcsPackageId = Guid.NewGuid().ToString().ToLower() ;
            string lcsVersionId = Guid.NewGuid().ToString().ToLower();
            string lcsAppId = Guid.NewGuid().ToString().ToLower();
            {
                // UploadParameter0 holds the HTML-encoded real path of the shortcut target, so it
                // is decoded before any path handling.
                string lcsPath = clsString.DecodeFromHTML(this.UploadParameter0);
                {
                    string lcsWorkingDirectory = "";
                    // The working directory is the target's parent folder. If GetDirectoryName
                    // throws on an invalid path, it stays empty.
                    try { lcsWorkingDirectory = System.IO.Path.GetDirectoryName(lcsPath); } catch { }



                    // Both paths are converted to the package's internal virtual form with "x64"
                    // as the architecture. The converted target feeds both the Application Target
                    // and the shortcut Target.
                    lcsPath = clsNextFastPackage.ConvertRealPathToFormattedInternalVirtualPath(lcsPath, "x64");
                    lcsWorkingDirectory = clsNextFastPackage.ConvertRealPathToFormattedInternalVirtualPath(lcsWorkingDirectory, "x64");

                    writeToLogFile("inside appxmanifest crate", false);
                    {
                        System.Text.StringBuilder zeManifest = new System.Text.StringBuilder();
                        zeManifest.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                        zeManifest.AppendLine("<Package IgnorableNamespaces=\"appv appv1.1 appv1.2\" appv:IgnorableNamespaces=\"appv1.1 appv1.2\" xmlns=\"http://schemas.microsoft.com/appx/2010/manifest\" xmlns:appv=\"http://schemas.microsoft.com/appv/2010/manifest\" xmlns:appv1.1=\"http://schemas.microsoft.com/appv/2013/manifest\" xmlns:appv1.2=\"http://schemas.microsoft.com/appv/2014/manifest\">");
                        // The Identity Version comes from ReleaseName. DisplayName joins
                        // Manufacturer, Product and Version with spaces, such as "Maker Tool 3".
                        zeManifest.AppendLine("	<Identity Name=\"Reserved\" Publisher=\"CN=Reserved\" Version=\"" + System.Security.SecurityElement.Escape(this.ReleaseName) + "\" appv:PackageId=\"" + lcsPackageId + "\" appv:VersionId=\"" + lcsVersionId + "\" />");
                        zeManifest.AppendLine("	<Properties>");
                        zeManifest.AppendLine("		<DisplayName>" + System.Security.SecurityElement.Escape(this.Manufacturer + " " + this.Product + " " + this.Version) + "</DisplayName>");
                        zeManifest.AppendLine("		<PublisherDisplayName>Reserved</PublisherDisplayName>");
                        zeManifest.AppendLine("		<Description>Reserved</Description>");
                        zeManifest.AppendLine("		<Logo>Reserved.jpeg</Logo>");
                        zeManifest.AppendLine("		<appv:AppVPackageDescription>No description entered</appv:AppVPackageDescription>");
                        zeManifest.AppendLine("		<appv1.2:FullVFSWriteMode>false</appv1.2:FullVFSWriteMode>");
                        zeManifest.AppendLine("	</Properties>");
                        zeManifest.AppendLine("	<Resources>");
                        zeManifest.AppendLine("		<Resource Language=\"en-us\" />");
                        zeManifest.AppendLine("	</Resources>");
                        zeManifest.AppendLine("	<Prerequisites>");
                        zeManifest.AppendLine("		<OSMinVersion>10.0</OSMinVersion>");
                        zeManifest.AppendLine("		<OSMaxVersionTested>10.0</OSMaxVersionTested>");
                        zeManifest.AppendLine("		<appv:TargetOSes SequencingStationProcessorArchitecture=\"x64\" />");
                        zeManifest.AppendLine("	</Prerequisites>");

                        zeManifest.AppendLine("		<appv:AssetIntelligence />");



                        zeManifest.AppendLine("		<Applications xmlns=\"http://schemas.microsoft.com/appv/2010/manifest\">");
                        zeManifest.AppendLine("			<Application Id=\"" + lcsAppId + "\" Origin=\"User\" TargetInPackage=\"false\">");

                        zeManifest.AppendLine("				<Target>" + System.Security.SecurityElement.Escape(lcsPath) + "</Target>");


                        zeManifest.AppendLine("				<VisualElements>");
                        // UploadParameter1 is HTML-decoded and used both as the application Name
                        // and as the .lnk file name under [{Start Menu}].
                        zeManifest.AppendLine("					<Name>" + System.Security.SecurityElement.Escape(clsString.DecodeFromHTML(this.UploadParameter1)) + "</Name>");
                        zeManifest.AppendLine("					<Version>" + System.Security.SecurityElement.Escape(this.ReleaseName) + "</Version>");
                        zeManifest.AppendLine("				</VisualElements>");
                        zeManifest.AppendLine("			</Application>");
                        zeManifest.AppendLine("		</Applications>");

 zeManifest.AppendLine("   <appv:Extensions>");
 zeManifest.AppendLine("        <appv:Extension Category=\"AppV.Shortcut\">");
 zeManifest.AppendLine("            <appv:Shortcut>");
 zeManifest.AppendLine("                <appv:File>[{Start Menu}]\\" + System.Security.SecurityElement.Escape(clsString.DecodeFromHTML(this.UploadParameter1)) + ".lnk</appv:File>");
 zeManifest.AppendLine("                <appv:Target>" + System.Security.SecurityElement.Escape(lcsPath) + "</appv:Target>");
 zeManifest.AppendLine("                <appv:Icon>[{ProgramFilesX86}]\\file.ico</appv:Icon>");
 // UploadParameter3 supplies the shortcut's command-line arguments, decoded and escaped like the
 // other uploaded values.
 zeManifest.AppendLine("                <appv:Arguments>" + System.Security.SecurityElement.Escape(clsString.DecodeFromHTML(this.UploadParameter3)) + "</appv:Arguments>");
 zeManifest.AppendLine("                <appv:WorkingDirectory>" + System.Security.SecurityElement.Escape(lcsWorkingDirectory) + "</appv:WorkingDirectory>");
 zeManifest.AppendLine("                <appv:ApplicationId>" + lcsAppId + "</appv:ApplicationId>");
 zeManifest.AppendLine("            </appv:Shortcut>");
 zeManifest.AppendLine("        </appv:Extension>");
 zeManifest.AppendLine("</appv:Extensions>");
 zeManifest.AppendLine("</Package>");





                        string lcsNewManifestFile = this.FinalPath + "\\AppxManifest.xml";
                       
                        writeToLogFile("must save to targetmanifest " + lcsNewManifestFile, false);
                        writeToLogFile("manifest is: " + zeManifest.ToString(), false);
                        // Overwrites any existing AppxManifest.xml as UTF-8. Write errors are not
                        // caught and end SaveToFile with an exception.
                        System.IO.File.WriteAllText(lcsNewManifestFile, zeManifest.ToString(), Encoding.UTF8);

                        #region create registry sidecar

                        System.Text.StringBuilder liStreamMap = new System.Text.StringBuilder();
                        liStreamMap.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                        liStreamMap.AppendLine("<StreamMap xmlns=\"http://schemas.microsoft.com/appv/2010/streammap\">");
                        // The stream map has fixed content: a primary feature block with LoadAll
                        // set and an empty publishing block.
                        liStreamMap.AppendLine("<FeatureBlock Id=\"PrimaryFeatureBlock\" LoadAll=\"true\" />");
                        liStreamMap.AppendLine("<FeatureBlock Id=\"PublishingFeatureBlock\" />");
                        liStreamMap.AppendLine("</StreamMap>");
                        try { System.IO.File.Delete(this.FinalPath + "\\StreamMap.xml"); } catch { }
                        System.IO.File.WriteAllText(this.FinalPath + "\\StreamMap.xml", liStreamMap.ToString(), Encoding.UTF8);
                        #endregion

                        #region create packagehistory

                        liStreamMap = new System.Text.StringBuilder();
                        liStreamMap.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                        liStreamMap.AppendLine("<PackageHistory xmlns=\"http://schemas.microsoft.com/appv/2010/PackageHistory\">");
                        // A fixed history entry in which only Time varies, formatted from
                        // DateTime.Now with a constant fractional-second suffix appended.
                        liStreamMap.AppendLine("<PackageHistoryItem Time=\"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + ".2892583Z\" PackageVersion=\"e6b9a668-ed1d-4634-866f-a3779e2ba4b5\" SequencerVersion=\"10.0.14393.0\" SequencerUser=\"FENTATIA\" SequencingStation=\"FENTATIA\" WindowsVersion=\"10.0.19042.0\" SystemFolder=\"C:\\Windows\\system32\" WindowsFolder=\"C:\\Windows\" UserFolder=\"C:\\Users\\Administrator\" SystemType=\"1\" Processor=\"Motorola 68040\" LastRebootNormal=\"0\" TerminalServices=\"0\" RemoteSession=\"0\" NetFrameworkVersion=\"4.0.30319.42000\" IEVersion=\"9.11.19041.0\" PackageOSBitness=\"64\" PackagingEngine=\"Sequencer\" Locale=\"de-CH\" InUpgrade=\"false\" SaveMode=\"eSave\" />");
                        liStreamMap.AppendLine("</PackageHistory>");
                        try { System.IO.File.Delete(this.FinalPath + "\\PackageHistory.xml"); } catch { }
                        System.IO.File.WriteAllText(this.FinalPath + "\\PackageHistory.xml", liStreamMap.ToString(), Encoding.UTF8);
                        #endregion

                        // makeappx packs the whole FinalPath folder (/d) into lsTargetFile (/p)
                        // with SHA256 hashing. Both paths are quoted, so they may contain spaces.
                        string lcsParameter = "pack /v /h SHA256 /d \"" + this.FinalPath + "\" /p \"" + lsTargetFile + "\" /nv";

                        writeToLogFile("executing: " + makeAppXPath, false);
                        writeToLogFile("parameters: " + lcsParameter, false);
                        System.Diagnostics.Process myprocess = new System.Diagnostics.Process();
                        myprocess.StartInfo.FileName = makeAppXPath;
                        myprocess.StartInfo.Arguments = lcsParameter;
                        myprocess.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                            ;
                        // Start throws if makeAppXPath does not point to a runnable file.
                        // Otherwise the method waits for the process to exit and returns true
                        // without reading its exit code.
                        myprocess.Start();
                        myprocess.WaitForExit();
                        
                        return true;
                    }
                }
            }
        }



    }
}
