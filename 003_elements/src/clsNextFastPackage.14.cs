/*
 * Converts package paths between folder-token notations (FSLogix-style tokens, Windows environment
 * variables and App-V VFS tokens), splits uninstall command lines into an executable and its
 * arguments, and reads an App-V style manifest. The manifest readers look up identity and property
 * values, file-type associations and the main executable under the manifest's VFS folders.
 * LoadFromManifestFile parses the file into ManifestDocument, calls ReadManifestAsset for names
 * and publishers, and fills Product, Manufacturer, ReleaseName, ArchitectureAsString, Version and
 * the MainInstall* fields. DetectUploadFiles checks the files under UploadedPath against the
 * extensions accepted for an upload type. IsConsoleApp reads a PE header to tell GUI executables
 * from console ones. Most steps log through writeToLogFile and swallow exceptions, so failures
 * show up as empty strings or empty tables rather than thrown errors.
 */
namespace elements
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using System.Web;
    using System.IO;

    public partial class clsNextFastPackage
    {

        /// <summary>
        /// The architecture type.
        /// </summary>
        public enum ArchitectureType
        {
            /// <summary>
            /// The x86 architecture.
            /// </summary>
            x86 = 0,

            /// <summary>
            /// The x64 architecture.
            /// </summary>
            x64 = 1,

            /// <summary>
            /// The arm architecture.
            /// </summary>
            arm = 2,

            /// <summary>
            /// The arm64 architecture.
            /// </summary>
            arm64 = 3,
        }
        /// <summary>
        /// Each two-letter code has an explicit value from 0 to 5, so reordering the members does
        /// not change the integer stored for any code.
        /// </summary>
        public enum LanguageTypeTwoChars
        {
            EN = 0,
            DE = 1,
            FR = 2,
            IT = 3,
            SE = 4,
            ES = 5
        }

        /// <summary>
        /// Both fields are static, so every instance of the class shares one log path value and one
        /// DataTable, created once when the class is first used.
        /// </summary>
        private static string csLogFile = "";
        private static System.Data.DataTable coImageResult = new System.Data.DataTable();

        /// <summary>
        /// Walks from the node up through Parent to the root, prepending each ancestor's name and a
        /// backslash. For example, node b under a under root gives "root\a\b". XName.ToString
        /// returns the expanded form, so namespaced elements appear as "{uri}local" in the result.
        /// A node with no parent returns just its own name.
        /// </summary>
        public static string GetMyPath(XElement node)
        {
            string lsResult = node.Name.ToString();
            XElement loParent = node;
            while (loParent.Parent != null)
            {
                loParent = loParent.Parent;
                lsResult = loParent.Name.ToString() + "\\" + lsResult;
            }
            return lsResult;
        }

        /// <summary>
        /// Maps FSLogix-style folder tokens to Windows environment variables, so
        /// "%ProgramFilesFolder32%\App" becomes "%ProgramFiles(x86)%\App". Each Replace is a plain,
        /// case-sensitive match applied in order. Tokens not listed pass through unchanged.
        /// </summary>
        public static string ReplaceFSLogixToRealPath(string lsPath)
        {
            return lsPath
                .Replace("%ProgramFilesFolder64%", "%ProgramFiles%")
                .Replace("%ProgramFilesFolder32%", @"%ProgramFiles(x86)%")
                .Replace("%WindowsFolder%", "%WINDIR%")
                .Replace("%CommonAppDataFolder%", "%ProgramData%")
                .Replace("%CommonStartMenuFolder%", "%ProgramData%\\Microsoft\\Windows\\Start Menu")
                .Replace("%CommonFilesFolder64%", "%CommonProgramFiles%")
                .Replace("%CommonFilesFolder32%", @"%CommonProgramFiles(x86)%");
        }

        /// <summary>
        /// Maps in the reverse direction. Both %WINDIR% and %SystemRoot% become %WindowsFolder%, so
        /// a round trip through ReplaceFSLogixToRealPath turns %SystemRoot% into %WINDIR%.
        /// "%ProgramFiles%" does not match inside "%ProgramFiles(x86)%" or "%CommonProgramFiles%",
        /// because its leading percent sign must come directly before "Program". Those tokens
        /// therefore reach their own replacements intact.
        /// </summary>
        public static string ReplaceRealPathToFSLogix(string lsPath)
        {
            return lsPath
                .Replace("%ProgramFiles%", "%ProgramFilesFolder64%")
                .Replace(@"%ProgramFiles(x86)%", "%ProgramFilesFolder32%")
                .Replace("%WINDIR%", "%WindowsFolder%")
                .Replace("%SystemRoot%", "%WindowsFolder%")
                .Replace("%ProgramData%", "%CommonAppDataFolder%")
                .Replace("%ProgramData%\\Microsoft\\Windows\\Start Menu", "%CommonStartMenuFolder%")
                .Replace("%CommonProgramFiles%", "%CommonFilesFolder64%")
                .Replace(@"%CommonProgramFiles(x86)%", "%CommonFilesFolder32%");
        }

        /// <summary>
        /// Returns the executable part of an uninstall command line, with quotes removed and a
        /// leading Program Files folder turned into %ProgramFiles%. Returns "" when the string
        /// contains no ".exe".
        /// </summary>
        public static string GetExeFromUninstallString(string lsUninstallString)
        {
            string lsResult = "";
            try
            {
                // The search runs on a lowercased copy, so ".EXE" also matches, but the cut is
                // made on the original string and keeps its casing. Only the first ".exe" counts.
                // A null input throws inside the try, and the result stays "".
                int liExeIndex = lsUninstallString.ToLower().IndexOf(".exe");
                if (liExeIndex >= 0)
                {
                    lsResult = lsUninstallString.Substring(0, liExeIndex + 4);
                }
            }
            catch
            {
            }

            lsResult = lsResult.Replace("\\\"", "\"");
            lsResult = lsResult.Replace("\"", "");
            lsResult = lsResult.Replace("\\\\", "\\");
            // Only these three casings of the Program Files prefix are rewritten; a prefix such as
            // "C:\PROGRAM FILES\" is left as it is.
            lsResult = lsResult.Replace(@"C:\Program Files\", "%ProgramFiles%\\");
            lsResult = lsResult.Replace(@"c:\Program Files\", "%ProgramFiles%\\");
            lsResult = lsResult.Replace(@"c:\program files\", "%ProgramFiles%\\");

            writeToLogFile("GetExeFromUninstallString " + lsResult);
            return lsResult;
        }

        /// <summary>
        /// Returns the arguments that follow the executable in an uninstall command line, trimmed.
        /// It finds the executable the same way as GetExeFromUninstallString and removes it from
        /// the full string.
        /// </summary>
        public static string GetParamFromUninstallString(string lsUninstallString)
        {
            string lsResult = "";
            string lsExe;

            // split uninstallstring
            writeToLogFile("GetParamFromUninstallString string is [" + lsUninstallString + "]");
            try
            {
                int liExeIndex = lsUninstallString.ToLower().IndexOf(".exe");
                if (liExeIndex >= 0)
                {
                    lsResult = lsUninstallString.Substring(0, liExeIndex + 4);
                }
            }
            catch
            {
            }

            // Unlike GetExeFromUninstallString, doubled backslashes are not collapsed here. lsExe
            // therefore keeps the path exactly as it appears in the uninstall string, which the
            // removals below need in order to match.
            lsResult = lsResult.Replace("\\\"", "\"");
            lsResult = lsResult.Replace("\"", "");

            writeToLogFile("GetParamFromUninstallString exe is [" + lsResult + "]");

            lsExe = lsResult;

            // start with whole string
            lsResult = lsUninstallString;
            lsResult = lsResult.Replace("\\\"", "\"");
            // remove everything until path+exe
            lsResult = lsResult.Replace("\"" + lsExe + "\"", "");
            // String.Replace throws ArgumentException for an empty old value, so the second
            // removal is skipped when no ".exe" was found. In that case the whole string is
            // returned, with \" unescaped, any empty quote pair removed and the ends trimmed.
            if (lsExe != "")
            {
                lsResult = lsResult.Replace(lsExe, "");
            }

            lsResult = lsResult.Trim();
            // Backslash collapsing runs after the executable has been removed, so it changes only
            // the returned arguments.
            lsResult = lsResult.Replace("\\\\", "\\");

            writeToLogFile("GetParamFromUninstallString returning [" + lsResult + "]");
            return lsResult;
        }

        /// <summary>
        /// Turns App-V VFS folder prefixes into bracketed tokens, so "Root/VFS/ProgramFilesX64/App"
        /// becomes "[{ProgramFilesX64}]/App". Only the forward-slash forms match; backslash paths
        /// pass through unchanged.
        /// </summary>
        public static string ReplaceRealPathToAppv(string lsPath)
        {
            return lsPath
                .Replace("Root/VFS/ProgramFilesX64", "[{ProgramFilesX64}]")
                .Replace("Root/VFS/ProgramFilesX86", "[{ProgramFilesX86}]");
        }

        /// <summary>
        /// Strips every "[{" and "}]" instead of mapping tokens back to VFS paths.
        /// "[{ProgramFilesX86}]/App" becomes "ProgramFilesX86/App", not the Root/VFS form.
        /// </summary>
        public static string ReplaceAppVPathToReal(string lsPath)
        {
            return lsPath
                .Replace("[{", "")
                .Replace("}]", "");
        }

        public static System.Data.DataTable GetExtensionsFromManifest(string lsManifestContent)
        {
            // The seven columns are added before parsing, so callers always get the same schema
            // even when parsing fails and no rows are added.
            System.Data.DataTable loResult = new System.Data.DataTable();
            loResult.Columns.Add("extension", typeof(string));
            loResult.Columns.Add("progid", typeof(string));
            loResult.Columns.Add("description", typeof(string));
            loResult.Columns.Add("flags", typeof(string));
            loResult.Columns.Add("applicationid", typeof(string));
            loResult.Columns.Add("progidname", typeof(string));
            loResult.Columns.Add("commandline", typeof(string));

            string lsExtension;
            string lsProgID;
            string lsDescription;
            string lsEditFlags;
            string lsApplicationID;
            string lsProgIdName;
            string lsProgIdCommandLine;

            writeToLogFile("getshortcutsfrommanifest:");
            writeToLogFile(lsManifestContent);
            try
            {
                // Parse errors, and any exception during the walk, are caught by the outer
                // handler. The table then holds only the rows added before the failure.
                XDocument loManifestDoc = XDocument.Parse(lsManifestContent);
                foreach (var loNode in loManifestDoc.Root.Elements())
                {
                    if (loNode.NodeType == XmlNodeType.Element)
                    {
                        // Name.ToString() yields "{namespace}local", so EndsWith matches on the
                        // local name whatever namespace the manifest uses.
                        if (loNode.Name.ToString().EndsWith("Extensions"))
                        {
                            // <Extensions>
                            //<Extension Category="AppV.FileTypeAssociation">
                            //  <AppV:FileTypeAssociation>
                            //    <AppV:FileExtension AppV:Name=".htm" AppV:ProgId="CustomProg1" />
                            //    <AppV:FileExtension AppV:Name=".html" />
                            //    <AppV:FileExtension AppV:Name=".pdf" />
                            //    <AppV:ProgId AppV:Name="CustomProg1" AppV:Description="Empty (.htm .html)" AppV:EditFlags="5128">
                            //      <AppV:ShellCommands>
                            //        <AppV:ShellCommand AppV:Verb="new">
                            //          <AppV:ApplicationId>{ee6f50b6-7e59-4e97-9ddd-2392e722c62b}</AppV:ApplicationId>
                            //          <AppV:Name>Notizblock öffnen</AppV:Name>
                            //          <AppV:CommandLine>%SystemRoot%\system32\notepad.exe %1</AppV:CommandLine>
                            //        </AppV:ShellCommand>
                            //      </AppV:ShellCommands>
                            //    </AppV:ProgId>
                            //    <AppV:ProgId AppV:Description="Adobe Portable Document Format" AppV:EditFlags="262200">
                            //      <AppV:ShellCommands>
                            //        <AppV:ShellCommand AppV:Verb="open">
                            //          <AppV:ApplicationId>{855c7274-6257-45b9-a543-b5c33ed8947b}</AppV:ApplicationId>
                            //          <AppV:Name>Open with Adobe Acrobat Reader DC</AppV:Name>
                            //          <AppV:CommandLine>&quot;C:\Program Files (x86)\Adobe\Acrobat Reader DC\Reader\AcroRd32.exe&quot; &quot;%1&quot;</AppV:CommandLine>
                            //        </AppV:ShellCommand>
                            //      </AppV:ShellCommands>
                            //    </AppV:ProgId>
                            //  </AppV:FileTypeAssociation>
                            //</Extension>
                            //</Extensions>

                            foreach (var loExtensions in loNode.Elements())
                            {
                                // The test runs on the serialized XML of the whole element, so the
                                // Category attribute or any descendant text containing this value
                                // qualifies. Each qualifying element produces exactly one row.
                                if (loExtensions.ToString().Contains("AppV.FileTypeAssociation"))
                                {
                                    writeToLogFile("extensionnodeget: " + loExtensions.ToString());

                                    // Reset for each qualifying element, so values from a previous
                                    // Extension never carry over into the next row.
                                    lsExtension = "";
                                    lsProgID = "";
                                    lsDescription = "";
                                    lsEditFlags = "";
                                    lsApplicationID = "";
                                    lsProgIdName = "";
                                    lsProgIdCommandLine = "";

                                    foreach (var loFile in loExtensions.Elements())
                                    {
                                        foreach (var loSubNode in loFile.Elements())
                                        {
                                            // Also a serialized-text test. It is case-sensitive
                                            // and needs the literal lowercase "appv" prefix in the
                                            // output of ToString.
                                            if (loSubNode.ToString().Contains("<appv:FileExtension"))
                                            {
                                                foreach (var loFileExtension in loSubNode.Elements())
                                                {
                                                    // Child elements are matched by the end of their
                                                    // lowercased name. A later match overwrites an
                                                    // earlier one, so when an association has several
                                                    // such children the row keeps the last value found
                                                    // for each column.
                                                    if (loFileExtension.Name.ToString().ToLower().EndsWith("name"))
                                                    {
                                                        lsExtension = loFileExtension.Value;
                                                    }
                                                    if (loFileExtension.Name.ToString().ToLower().EndsWith("progid"))
                                                    {
                                                        lsProgID = loFileExtension.Value;
                                                    }
                                                }
                                            }
                                            // Description, edit flags and shell commands are read
                                            // from child elements of ProgId, with the same
                                            // last-match-wins rule.
                                            if (loSubNode.ToString().Contains("<appv:ProgId"))
                                            {
                                                foreach (var loProgSubNode in loSubNode.Elements())
                                                {
                                                    if (loProgSubNode.Name.ToString().ToLower().EndsWith("description"))
                                                    {
                                                        lsDescription = loProgSubNode.Value;
                                                    }
                                                    if (loProgSubNode.Name.ToString().ToLower().EndsWith("editflags"))
                                                    {
                                                        lsEditFlags = loProgSubNode.Value;
                                                    }
                                                    if (loProgSubNode.Name.ToString().ToLower().EndsWith("shellcommands"))
                                                    {
                                                        // Shell command values sit two levels down, under
                                                        // ShellCommands and then each ShellCommand. When
                                                        // several commands exist, the row keeps the values
                                                        // from the last one.
                                                        foreach (var loProgCommands in loProgSubNode.Elements())
                                                        {
                                                            foreach (var loProgCommand in loProgCommands.Elements())
                                                            {
                                                                if (loProgCommand.Name.ToString().ToLower().EndsWith("applicationid"))
                                                                {
                                                                    lsApplicationID = loProgCommand.Value;
                                                                }
                                                                if (loProgCommand.Name.ToString().ToLower().EndsWith("name"))
                                                                {
                                                                    lsProgIdName = loProgCommand.Value;
                                                                }
                                                                if (loProgCommand.Name.ToString().ToLower().EndsWith("commandline"))
                                                                {
                                                                    lsProgIdCommandLine = loProgCommand.Value;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    writeToLogFile("found extension: " + lsExtension);
                                    writeToLogFile("found progid: " + lsProgID);
                                    writeToLogFile("found description: " + lsDescription);
                                    writeToLogFile("found applicationid: " + lsApplicationID);
                                    writeToLogFile("found lsProgIdName: " + lsProgIdName);
                                    writeToLogFile("found lsProgIdCommandLine: " + lsProgIdCommandLine);

                                    writeToLogFile("adding row...");
                                    // A failure to add a row is logged and skipped, and the walk
                                    // continues with the next qualifying element.
                                    try
                                    {
                                        System.Data.DataRow loRow = loResult.NewRow();
                                        loRow["extension"] = lsExtension;
                                        loRow["progid"] = lsProgID;
                                        loRow["description"] = lsDescription;
                                        loRow["flags"] = lsEditFlags;
                                        loRow["applicationid"] = lsApplicationID;
                                        loRow["progidname"] = lsProgIdName;
                                        loRow["commandline"] = lsProgIdCommandLine;
                                        loResult.Rows.Add(loRow);
                                    }
                                    catch (Exception loExc)
                                    {
                                        writeToLogFile("row added error: " + loExc.Message);
                                    }
                                    writeToLogFile("row added...");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception loError)
            {
                writeToLogFile("error: " + loError.Message);
            }
            writeToLogFile("getextensionsfrommanifest: found " + loResult.Rows.Count.ToString() + " items");
            return loResult;
        }

        /// <summary>
        /// Returns "" when the upload is acceptable, "empty" when the table has no rows, and
        /// otherwise an error code for the upload type. Only the row count of loUploadedFileTable
        /// is used; the files themselves are listed from this.UploadedPath.
        /// </summary>
        public string DetectUploadFiles(string lsUploadType, string lsTargetType, string lsSubType, System.Data.DataTable loUploadedFileTable)
        {
            writeToLogFile("Detecting uploaded files");
            writeToLogFile("Detecting uploaded files uploadtype is " + lsUploadType);
            writeToLogFile("Detecting uploaded files targetType is " + lsTargetType);
            writeToLogFile("Detecting uploaded files subtype is " + lsSubType);

            string lsResult = "";
            int liCounter = 0;

            liCounter = loUploadedFileTable.Rows.Count;
            writeToLogFile("counter is " + liCounter.ToString());
            if (liCounter == 0)
            {
                lsResult = "empty";
            }
            else
            {
                // An upload type that matches no case returns "", the same value as an accepted
                // upload.
                switch (lsUploadType)
                {
                    case "deployxml":
                        var lbDeployXmlExists = false;
                        // Declared with var in this case, lsUploadedFileList is in scope for the
                        // whole switch block and is reassigned by the later cases. This listing is
                        // not inside a try, so a missing UploadedPath throws out of the method
                        // here. Only the top directory is searched. Any name ending in
                        // "deploy.xml", in any casing, counts.
                        var lsUploadedFileList = System.IO.Directory.GetFiles(this.UploadedPath, "*.*", System.IO.SearchOption.TopDirectoryOnly);
                        for (int i = 0; i < lsUploadedFileList.Length; i++)
                        {
                            if (lsUploadedFileList[i].ToLower().EndsWith("deploy.xml"))
                            {
                                lbDeployXmlExists = true;
                            }
                        }
                        if (!lbDeployXmlExists)
                        {
                            // lsResult is still "" inside the switch, so the "empty" check never
                            // blocks setting the error code.
                            if (lsResult != "empty")
                            {
                                lsResult = "nodeployxml";
                            }
                        }
                        break;
                    case "setup":
                    case "publicsolution":
                        var lbSetupExists = false;
                        // Target type "macos" selects the Mac installer and archive extensions;
                        // every other target type uses the Windows list below. Both branches
                        // search all subdirectories of UploadedPath, so a file in a subfolder
                        // qualifies.
                        if (lsTargetType == "macos")
                        {
                            // A failure while listing files is swallowed. lbSetupExists stays
                            // false and the result becomes "nosetupfile".
                            try
                            {
                                // acceptable is pkg, dmg, bz2, zip or tar
                                lsUploadedFileList = System.IO.Directory.GetFiles(this.UploadedPath, "*.*", System.IO.SearchOption.AllDirectories);
                                for (int i = 0; i < lsUploadedFileList.Length; i++)
                                {
                                    var lsCurrentFile = lsUploadedFileList[i];
                                    if (lsCurrentFile.ToLower().EndsWith(".pkg"))
                                    {
                                        lbSetupExists = true;
                                    }
                                    if (lsCurrentFile.ToLower().EndsWith(".dmg"))
                                    {
                                        lbSetupExists = true;
                                    }
                                    if (lsCurrentFile.ToLower().EndsWith(".bz2"))
                                    {
                                        lbSetupExists = true;
                                    }
                                    if (lsCurrentFile.ToLower().EndsWith(".app.zip"))
                                    {
                                        lbSetupExists = true;
                                    }
                                    if (lsCurrentFile.ToLower().EndsWith(".zip"))
                                    {
                                        lbSetupExists = true;
                                    }
                                    if (lsCurrentFile.ToLower().EndsWith(".tar"))
                                    {
                                        lbSetupExists = true;
                                    }
                                }
                            }
                            catch
                            {
                            }

                        }
                        else
                        { 
                            try
                            {
                                // acceptable is  exe or msi
                                lsUploadedFileList = System.IO.Directory.GetFiles(this.UploadedPath, "*.*", System.IO.SearchOption.AllDirectories);
                                for (int i = 0; i < lsUploadedFileList.Length; i++)
                                {
                                    var lsCurrentFile = lsUploadedFileList[i];
                                    if (lsCurrentFile.ToLower().EndsWith(".exe"))
                                    {
                                        lbSetupExists = true;
                                    }
                                    if (lsCurrentFile.ToLower().EndsWith(".msi"))
                                    {
                                        lbSetupExists = true;
                                    }
                                    if (lsCurrentFile.ToLower().EndsWith(".cmd"))
                                    {
                                        lbSetupExists = true;
                                    }
                                    if (lsCurrentFile.ToLower().EndsWith(".bat"))
                                    {
                                        lbSetupExists = true;
                                    }
                                    if (lsCurrentFile.ToLower().EndsWith(".js"))
                                    {
                                        lbSetupExists = true;
                                    }
                                    if (lsCurrentFile.ToLower().EndsWith(".vbs"))
                                    {
                                        lbSetupExists = true;
                                    }
                                    if (lsCurrentFile.ToLower().EndsWith(".ps1"))
                                    {
                                        lbSetupExists = true;
                                    }
                                    if (lsCurrentFile.ToLower().EndsWith(".msu"))
                                    {
                                        lbSetupExists = true;
                                    }

                                    if (lsCurrentFile.ToLower().EndsWith(".ppkg"))
                                    {
                                        lbSetupExists = true;
                                    }
                                    if (lsCurrentFile.ToLower().EndsWith(".appv"))
                                    {
                                        lbSetupExists = true;
                                    }
                                    if (lsCurrentFile.ToLower().EndsWith(".appx"))
                                    {
                                        lbSetupExists = true;
                                    }
                                    if (lsCurrentFile.ToLower().EndsWith(".msix"))
                                    {
                                        lbSetupExists = true;
                                    }

                                    // Font and certificate extensions count only for their own
                                    // subtype. A lone "logo.ttf" passes for subtype "font" but
                                    // yields "nosetupfile" for any other subtype.
                                    if (lsSubType == "font")
                                    {
                                        if (lsCurrentFile.ToLower().EndsWith(".ttf"))
                                        {
                                            lbSetupExists = true;
                                        }
                                        if (lsCurrentFile.ToLower().EndsWith(".oft"))
                                        {
                                            lbSetupExists = true;
                                        }
                                    }
                                    if (lsSubType == "certificate")
                                    {
                                        if (lsCurrentFile.ToLower().EndsWith(".crt"))
                                        {
                                            lbSetupExists = true;
                                        }
                                        if (lsCurrentFile.ToLower().EndsWith(".cer"))
                                        {
                                            lbSetupExists = true;
                                        }
                                        if (lsCurrentFile.ToLower().EndsWith(".pfx"))
                                        {
                                            lbSetupExists = true;
                                        }
                                        if (lsCurrentFile.ToLower().EndsWith(".p12"))
                                        {
                                            lbSetupExists = true;
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                        if (!lbSetupExists)
                        {
                            if (lsResult != "empty")
                            {
                                lsResult = "nosetupfile";
                            }
                        }
                        else
                        { 
                            lsResult = "";
                        }
                        break;
                    // Any .exe or .zip file anywhere under UploadedPath accepts a portable upload.
                    // A listing failure counts as none found.
                    case "portable":
                        var lbExeExists = false;
                        try
                        {
                            // acceptable is exe or zip
                            lsUploadedFileList = System.IO.Directory.GetFiles(this.UploadedPath, "*.*", System.IO.SearchOption.AllDirectories);
                            for (int i = 0; i < lsUploadedFileList.Length; i++)
                            {
                                if (lsUploadedFileList[i].ToLower().EndsWith(".exe"))
                                {
                                    lbExeExists = true;
                                }
                                if (lsUploadedFileList[i].ToLower().EndsWith(".zip"))
                                {
                                    lbExeExists = true;
                                }
                            }
                        }
                        catch
                        {
                        }
                        if (lbExeExists)
                        {
                            lsResult = "";
                        }
                        else
                        {
                            if (lsResult != "empty")
                            {
                                lsResult = "noportablefile";
                            }
                        }
                        break;
                    // Both App-V upload types need at least one .appv file. When none is found
                    // they return the same "noportablefile" code as the portable case.
                    case "appv":
                    case "appvshortcut":
                        var lbAppvExists = false;
                        try
                        {
                            // acceptable is appv
                            lsUploadedFileList = System.IO.Directory.GetFiles(this.UploadedPath, "*.*", System.IO.SearchOption.AllDirectories);
                            for (int i = 0; i < lsUploadedFileList.Length; i++)
                            {
                                if (lsUploadedFileList[i].ToLower().EndsWith(".appv"))
                                {
                                    lbAppvExists = true;
                                }
                            }
                        }
                        catch
                        {
                        }
                        if (lbAppvExists)
                        {
                            lsResult = "";
                        }
                        else
                        {
                            if (lsResult != "empty")
                            {
                                lsResult = "noportablefile";
                            }
                        }
                        break;
                }
            }

            writeToLogFile("returning: " + lsResult);
            return lsResult;
        }

        public virtual void LoadFromManifestFile(string lsManifestFile, Boolean lbOnlyAppMeta)
        {
            // The file is read outside any try. A missing or unreadable file throws to the caller,
            // and by then only csManifestFile has changed.
            csManifestFile = lsManifestFile;

            string lsManifestContent = System.IO.File.ReadAllText(csManifestFile);
            try
            {
                // A parse failure is swallowed and leaves ManifestDocument as it was. Later steps
                // that use it sit inside try blocks or work on the raw text instead.
                ManifestDocument = XDocument.Parse(lsManifestContent);
            }
            catch
            {

            }
            writeToLogFile("read manifest " + lsManifestContent);

            clsString loString = new clsString();

            // Name and Publisher are read even when lbOnlyAppMeta is true; the rest of the
            // metadata below is read only when it is false.
            ManifestAppName = ReadManifestAsset("Name");
            ManifestPublisher = ReadManifestAsset("Publisher");

            if (!lbOnlyAppMeta)
            {

                try
                {
                    // After flattening, dots become spaces and the ends are trimmed, so a
                    // flattened "App.Tools" becomes "App Tools".
                    Product = clsString.FlattenProduct(ReadManifestAsset("DisplayName"));
                    Product = Product.Replace(".", " ");
                    Product = Product.Trim();
                    Manufacturer = clsString.FlattenManufacturer(ReadManifestAsset("PublisherDisplayName"));
                    // Takes the text after the first ' Version="' in the serialized document.
                    // Whichever element with a Version attribute serializes first supplies
                    // ReleaseName.
                    ReleaseName = loString.FindBetween(ManifestDocument.ToString(), " Version=\"", "\"");
                    // Architecture
                    // appv: Architecture="9",   applications: ProcessorArchitecture="x64"
                    if (ManifestDocument.ToString().Contains(" Architecture="))
                    {
                        ArchitectureAsString = loString.FindBetween(ManifestDocument.ToString(), " Architecture=\"", "\"");
                    }
                    // Checked second, so ProcessorArchitecture wins when both attributes appear.
                    // The leading space in " Architecture=" keeps the first test from matching
                    // inside ProcessorArchitecture.
                    if (ManifestDocument.ToString().Contains(" ProcessorArchitecture="))
                    {
                        ArchitectureAsString = loString.FindBetween(ManifestDocument.ToString(), " ProcessorArchitecture=\"", "\"");
                    }
                    // eventually set version
                    try
                    {
                        // A failure here skips only Version. Exceptions elsewhere in the outer try
                        // abandon the remaining metadata steps without notice.
                        Version = loString.GetMajorFromVersion(ReleaseName).ToString();
                    }
                    catch
                    {
                    }
                    try
                    {
                        foreach (var loNode in ManifestDocument.Root.Elements())
                        {
                            if (loNode.NodeType == XmlNodeType.Element && loNode.Name.ToString().EndsWith("Applications"))
                            {
                                foreach (XElement loSubApplication in loNode.Elements())
                                {
                                }
                            }
                        }
                    }
                    catch
                    {

                    }
                }
                catch
                {

                }
            }

            // Executable paths come from the raw text, not the parsed document, so this part runs
            // even when parsing failed. Splitting on 'Executable="' makes every fragment after the
            // first start with an attribute value.
            if (lsManifestContent.Contains(@"Executable=""VFS\"))
            {
                string[] lsSplitExecutableArray = lsManifestContent.Split(new string[] { "Executable=\"" }, StringSplitOptions.None);
                writeToLogFile("items found: " + lsSplitExecutableArray.Length.ToString());
                foreach (string lcItem in lsSplitExecutableArray)
                {
                    string lsExecutable = "";
                    // Only fragments starting with VFS\ are used, cut at the next quote. A VFS\
                    // fragment with no closing quote makes Substring throw, and lsExecutable stays
                    // empty.
                    if (lcItem.StartsWith(@"VFS\"))
                    {
                        try
                        {
                            lsExecutable = lcItem.Substring(0, lcItem.IndexOf("\""));
                        }
                        catch
                        {

                        }
                    }

                    if (lsExecutable != "")
                    {
                        writeToLogFile("found main executable: " + lsExecutable);
                    }

                    // Only the first accepted path is kept. Empty fragments also reach this point,
                    // but Path.GetFileName("") returns "", so MainInstallExe stays empty and a
                    // later fragment can still be taken.
                    if (MainInstallExe == "")
                    {
                        bool lbTaking = true;
                        // don't take unins*.exe, don't take psflauncher
                        if (lsExecutable.ToLower().Contains(@"\unins"))
                        {
                            lbTaking = false;
                        }
                        if (lsExecutable.ToLower().Contains(@"\psflauncher"))
                        {
                            lbTaking = false;
                        }
                        if (lbTaking)
                        {
                            // main executable
                            try
                            {
                                MainInstallExe = System.IO.Path.GetFileName(lsExecutable);
                            }
                            catch
                            {

                            }

                            try
                            {
                                // For VFS\ProgramFilesX86\App\app.exe, the x86 folder becomes
                                // %ProgramFiles%\App and the x64 folder becomes
                                // %ProgramFiles(x86)%\App. A VFS\ProgramFilesX64 path is rewritten
                                // only in the x64 folder, to %ProgramFiles%\..., and stays
                                // unchanged in the x86 folder.
                                MainInstallFolderx86 = System.IO.Path.GetDirectoryName(lsExecutable);
                                // VFS\ProgramFilesX86\7-Zip
                                MainInstallFolderx86 = MainInstallFolderx86.Replace(@"VFS\ProgramFilesX86", "%ProgramFiles%");
                            }
                            catch
                            {

                            }

                            try
                            {
                                MainInstallFolderx64 = System.IO.Path.GetDirectoryName(lsExecutable);
                                // VFS\ProgramFilesX86\7-Zip
                                MainInstallFolderx64 = MainInstallFolderx64.Replace(@"VFS\ProgramFilesX86", "%ProgramFiles(x86)%");
                                MainInstallFolderx64 = MainInstallFolderx64.Replace(@"VFS\ProgramFilesX64", "%ProgramFiles%");
                            }
                            catch
                            {

                            }

                        }

                    }

                }
            }
            loString = null;

            // Every call ends by clearing ExtensionTable, so anything that fills it has to run
            // after this method.
            ExtensionTable.Clear();
        }

        public void RemoveCommentsFromXML()
        {
            // Round-trips DeployAsString through LINQ to XML to drop every XComment node, then
            // reloads coDeploy from the cleaned text. XDocument.ToString omits the XML declaration
            // and re-indents, so the text can differ from the original beyond the removed
            // comments. If parsing fails, coDeploy is left as it was.
            try
            {
                XDocument loXDoc = XDocument.Parse(DeployAsString);
                loXDoc.DescendantNodes().OfType<XComment>().Remove();
                coDeploy = new XmlDocument();
                coDeploy.LoadXml(loXDoc.ToString());
            }
            catch
            {

            }
        }

        // Example: Name, Version, PublisherDisplayName, Publisher, DisplayName, Architecture
        public string ReadManifestAsset(string lsAssetName)
        {
            // Searches two places under the manifest root. The first is child elements of any
            // element whose name ends with "Properties", matched by "}" plus the asset name. The
            // second is attributes of any element ending with "Identity", matched by exact
            // unqualified name. The "}" keeps "Name" from matching "{ns}DisplayName", and it also
            // means a Properties child with no namespace never matches. Later matches overwrite
            // earlier ones. An exception, for example from an unset coManifestDocument, ends the
            // search with whatever value was found so far, usually "".
            string lsResult = "";

            try
            {
                foreach (var loNode in coManifestDocument.Root.Elements())
                {
                    if (loNode.NodeType == XmlNodeType.Element)
                    {
                        if (loNode.Name.ToString().EndsWith("Properties"))
                        {
                            foreach (var subNode in loNode.Elements())
                            {
                                if (subNode.Name.ToString().EndsWith("}" + lsAssetName)) lsResult = subNode.Value.ToString();
                            }
                        }
                        if (loNode.Name.ToString().EndsWith("Identity"))
                        {
                            foreach (var loAttrib in loNode.Attributes())
                            {
                                if (loAttrib.Name == lsAssetName) lsResult = loAttrib.Value.ToString();
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            writeToLogFile("readasset: " + lsAssetName + "=" + lsResult);
            return lsResult;
        }

        public static string IsConsoleApp(string exePath)
        {
            // Returns "gui", "cli" or "unknown". A null, empty or nonexistent path returns
            // "unknown" before the file is opened.
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                return "unknown";

            try
            {
                using (FileStream fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (BinaryReader br = new BinaryReader(fs))
                {
                    // A PE image begins with the DOS header, whose first two bytes read as 0x5A4D
                    // in little-endian order. Offset 0x3C of that header holds the file offset of
                    // the PE header.
                    if (br.ReadUInt16() != 0x5A4D)
                        return "unknown";

                    fs.Seek(0x3C, SeekOrigin.Begin);
                    uint peOffset = br.ReadUInt32();

                    // The PE header begins with the four-byte signature "PE" followed by two zero
                    // bytes, which reads as 0x00004550.
                    fs.Seek(peOffset, SeekOrigin.Begin);
                    if (br.ReadUInt32() != 0x00004550)
                        return "unknown";

                    // Skips the 20-byte COFF file header that follows the signature and lands on
                    // the optional header. Its first field, the magic, is 0x10B for PE32 and 0x20B
                    // for PE32+.
                    fs.Seek(20, SeekOrigin.Current);

                    long optionalHeaderPos = fs.Position;
                    ushort magic = br.ReadUInt16();

                    // Determine correct offset for Subsystem
                    if (magic == 0x010B || magic == 0x020B)
                    {
                        // Subsystem sits at offset 68 of the optional header in both formats.
                        // PE32+ drops the four-byte BaseOfData field but widens ImageBase by four
                        // bytes, so both branches of the conditional give 68.
                        uint subsystemOffset = magic == 0x010B ? 68u : 68u; // PE32 or PE32+
                        fs.Position = optionalHeaderPos + subsystemOffset;

                        ushort subsystem = br.ReadUInt16();
                        // Subsystem 2 is the Windows GUI subsystem and 3 the Windows console
                        // subsystem. All other values, such as native or EFI images, report
                        // "unknown".
                        switch (subsystem)
                        {
                            case 2: return "gui";
                            case 3: return "cli";
                            default: return "unknown";
                        }
                    }

                    return "unknown";
                }
            }
            catch
            {
                // A truncated file or an out-of-range PE offset ends here and returns "unknown"
                // instead of throwing to the caller.
                return "unknown";
            }
        }

    }
}
