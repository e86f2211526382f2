/*
 * Turns an extracted App-V package into metadata tables and builds a new App-V package from them
 * with makeappx. ReadAllMetaDataFromInstallerFile searches the extracted folder for
 * AppxManifest.xml and FilesystemMetadata.xml. The manifest is parsed into coManifestDocument, and
 * the Get* methods read it to fill the inherited shortcut, ProgId, extension, COM class and
 * application tables. The filesystem metadata fills the empty-directory and opaque-directory
 * tables. SaveToFile then reads those tables to lay out FinalPath, writes the package XML files
 * and runs makeappx, so the metadata must be read first. GetAdditionalScripts and CreateDeployXML
 * produce the PowerShell scripts and the deployment XML that calls them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ZetaLongPaths;
using System.Xml;
using System.Data;
using System.IO;

namespace elements
{
    /// <summary>
    /// App-V variant of clsNextFastPackage. It overrides the load, save, script and deploy hooks
    /// and works on inherited state such as ExtractedPath, FinalPath, appVPath, VirtualMappingTable
    /// and the metadata tables. The instance fields below carry parsed data between the read phase
    /// and the write phase, so one object should handle one package from reading through saving.
    /// </summary>
    public class clsNextFastPackageAppV : clsNextFastPackage
    {
        /// <summary>
        /// Path of the manifest most recently passed to LoadFromManifestFile. It is recorded before
        /// the file is read, so it holds the path even when parsing then fails.
        /// </summary>
        private string csManifestFile = "";
        /// <summary>
        /// Parsed App-V manifest that ReadAsset and every Get* method walk. It starts as an empty
        /// XDocument with a null Root. Until a manifest parses, those methods throw inside their
        /// own try blocks and return "" or an empty table with only its columns.
        /// </summary>
        private XDocument coManifestDocument = new XDocument();
        /// <summary>
        /// Rows of long and short directory names read from the EmptyDirectories section of
        /// FilesystemMetadata.xml. SaveToFile writes them back as EmptyDirectories entries. Until
        /// LoadFromFileSystemMetaData runs, the table has no columns and no rows, so SaveToFile
        /// writes an empty element.
        /// </summary>
        private DataTable coEmptyDirectoriesTable = new DataTable();
        /// <summary>
        /// Rows of long and short names from the OpaqueDirectories section. When SaveToFile
        /// generates FilesystemMetadata.xml, these rows take precedence over the entries it would
        /// otherwise derive from VirtualMappingTable.
        /// </summary>
        private DataTable coOpaqueDirectories = new DataTable();
        /// <summary>
        /// Each instance starts with its own key: a new GUID in upper case wrapped in braces, 38
        /// characters in all. CreateDeployXML uses it as the productcode and as the name of the
        /// Uninstall registry key, so the value stays fixed for the life of the object unless it is
        /// set.
        /// </summary>
        private string csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
        public override string UninstallKey
        {

            // Setting the key to an empty string makes the next read create a new braced GUID and
            // keep it. Any other value, including null, is returned exactly as it was set.
            get
            {
                if (csUninstallKey == "")
                {
                    csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                }

                return csUninstallKey;
            }
            set
            {
                csUninstallKey = value;
            }
        }
        /// <summary>
        /// Loads the App-V manifest and fills Product, Manufacturer, ReleaseName, Version and
        /// possibly Architecture from it. ReadAllMetaDataFromInstallerFile calls this before the
        /// Get* methods because they all read coManifestDocument. If the file is missing,
        /// ReadAllText throws to the caller. Parse errors, by contrast, are swallowed.
        /// </summary>
        public override void LoadFromManifestFile(string lsManifestFile, bool lbOnlyAppMeta)
        {
            csManifestFile = lsManifestFile;
            string lscontent = System.IO.File.ReadAllText(csManifestFile);
            try
            {
                // When parsing fails, coManifestDocument keeps its previous value: either the
                // empty starting document or an earlier manifest. The asset reads that follow then
                // return "" or the older values.
                coManifestDocument = XDocument.Parse(lscontent);
            }
            catch { }



            // The three properties come from the AssetIntelligence section. ReadAsset matches by
            // substring of the element name and returns "" when nothing matches.
            Product = ReadAsset("ProductName");
            Manufacturer = ReadAsset("Publisher");
            ReleaseName = ReadAsset("ProductVersion");
            clsString pcsString = new clsString();
            try
            {
                // Version is whatever clsString.GetMajorFromVersion returns for ReleaseName,
                // turned into a string. Any exception leaves Version as it was before the call.
                // CreateDeployXML uses Version in the registry DisplayName, while ReleaseName
                // becomes DisplayVersion.
                Version = pcsString.GetMajorFromVersion(ReleaseName).ToString();
            }
            catch { }

            // The raw manifest text is searched rather than the parsed XML, so the token anywhere
            // in the file sets x64. When the token is absent, Architecture is left as it was and
            // is not reset.
            if(lscontent.Contains("ProgramFilesX64"))
            {
                Architecture = ArchitectureType.x64;

            }
            pcsString = null;


            
        }
        /// <summary>
        /// Rebuilds both directory tables from a FilesystemMetadata.xml file. Each call creates new
        /// tables with long and short columns, so rows from an earlier call are discarded. Only
        /// top-level nodes named exactly Metadata are entered. Their children are matched
        /// case-insensitively as emptydirectories or opaquedirectories, and each child of those
        /// adds one row built from its Long and Short attributes.
        /// </summary>
        public void LoadFromFileSystemMetaData(string lsFileSytemMetaDataFile)
        {
            writeToLogFile("readingfilesytemmetadatatata");

            coEmptyDirectoriesTable = new DataTable();
            coEmptyDirectoriesTable.Columns.Add("long", typeof(string));
            coEmptyDirectoriesTable.Columns.Add("short", typeof(string));

            coOpaqueDirectories = new DataTable();
            coOpaqueDirectories.Columns.Add("long", typeof(string));
            coOpaqueDirectories.Columns.Add("short", typeof(string));

            try
            {

                XmlDocument loFileSystemMetaData = new XmlDocument();
                // Load failures, such as a missing file or malformed XML, are caught by the outer
                // handler and logged. The tables keep their columns but no rows, so SaveToFile
                // later writes empty sections.
                loFileSystemMetaData.Load(lsFileSytemMetaDataFile);




                writeToLogFile("reading filesytemmetadtaafile");
                foreach (XmlNode loNode in loFileSystemMetaData.ChildNodes)
                {
                    writeToLogFile(loNode.Name);
                    // Top-level ChildNodes also include the XML declaration. It is skipped because
                    // its name is not Metadata.
                    if (loNode.Name == "Metadata")
                    {
                        writeToLogFile("inside metadata");
                        foreach (XmlNode loMetaNode in loNode.ChildNodes)
                        {
                            writeToLogFile("found metanode " + loMetaNode.Name);

                            if (loMetaNode.Name.ToLower() == "emptydirectories")
                            {
                                writeToLogFile("found emptydirectories " + loMetaNode.ChildNodes.Count.ToString());
                                foreach (XmlNode loEmptyDirNode in loMetaNode.ChildNodes)
                                {
                                    try
                                    {
                                        DataRow loDr = coEmptyDirectoriesTable.NewRow();
                                        // An entry without a Long or Short attribute, or a
                                        // non-element child whose Attributes is null, throws
                                        // before Rows.Add. The inner catch then drops only that
                                        // entry. For example, an entry written as Entry
                                        // Long="Root\VFS\X" Short="Root\VFS\X~1" becomes one row,
                                        // while a bare Entry with no attributes adds nothing.
                                        loDr["long"] = loEmptyDirNode.Attributes["Long"].Value.ToString();
                                        loDr["short"] = loEmptyDirNode.Attributes["Short"].Value.ToString();
                                        coEmptyDirectoriesTable.Rows.Add(loDr);
                                    }
                                    catch { }
                                }
                            }

                            if (loMetaNode.Name.ToLower() == "opaquedirectories")
                            {
                                writeToLogFile("found opaquedirectories " + loMetaNode.InnerXml);
                                writeToLogFile("found opaquedirectories " + loMetaNode.ChildNodes.Count.ToString());
                                foreach (XmlNode loOpaqueDirNode in loMetaNode.ChildNodes)
                                {
                                    try
                                    {
                                        writeToLogFile("foundx " + loOpaqueDirNode.InnerXml.ToString());
                                        writeToLogFile("foundy " + loOpaqueDirNode.Attributes["Long"].Value.ToString());
                                        DataRow loDr = coOpaqueDirectories.NewRow();
                                        // Same per-entry rule as for empty directories: the row is
                                        // added only after both attributes have been read.
                                        loDr["long"] = loOpaqueDirNode.Attributes["Long"].Value.ToString();
                                        loDr["short"] = loOpaqueDirNode.Attributes["Short"].Value.ToString();
                                        coOpaqueDirectories.Rows.Add(loDr);
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                writeToLogFile("error " + ex.Message);
            }
            // The final counts are logged whether or not loading succeeded. That makes a missing
            // or unreadable metadata file visible as zero rows in the log.
            writeToLogFile("emptydirectory has " + coEmptyDirectoriesTable.Rows.Count.ToString());
            writeToLogFile("opaquedirectories has " + coOpaqueDirectories.Rows.Count.ToString());




        }
        private string GetShortnameFromFileSystem(XmlDocument loDocument, string lsLongName)
        {

            foreach (XmlNode loNode in loDocument.ChildNodes)
            {
                writeToLogFile(loNode.Name);
                if (loNode.Name == "Metadata")
                {
                    writeToLogFile("inside metadata");
                    foreach (XmlNode loMetaNode in loNode.ChildNodes)
                    {
                        writeToLogFile("found metanode " + loMetaNode.Name);

                        if (loMetaNode.Name.ToLower() == "filesystem")
                        {
                            if (loMetaNode.InnerXml.IndexOf(lsLongName) > 0)
                            {
                                loMetaNode.InnerXml.Substring(loMetaNode.InnerXml.IndexOf(lsLongName));
                            }
                        }


                    }
                }
            }
            return "";


        }
        /// <summary>
        /// Returns the text of an asset element under AssetIntelligence, or "" when there is no
        /// match or the manifest is not loaded. XName.ToString() gives "{namespace}local", so
        /// EndsWith and Contains effectively test the local name. Matching is by substring over all
        /// grandchildren, and the last match wins. For example, asking for "ProductName" also
        /// matches any element whose local name contains that text.
        /// </summary>
        private string ReadAsset(string lsAssetName)
        {
            string Result = "";
            try
            {
                foreach (XElement element in coManifestDocument.Root.Elements())
                {
                    if (element.NodeType == XmlNodeType.Element && element.Name.ToString().EndsWith("AssetIntelligence"))
                    {
                        foreach (XElement subElement in element.Elements())
                        {
                            foreach (XElement attribute in subElement.Elements())
                            {
                                if (attribute.Name.ToString().Contains(lsAssetName))
                                {
                                    Result = attribute.Value.ToString();
                                }
                            }
                        }
                    }
                }


            }
            catch { }
            return Result;
        }

        /// <summary>
        /// Writes installappv.ps1 and uninstallappv.ps1, which are the two scripts CreateDeployXML
        /// tells powershell to run. It then copies each file in appVPath except .msix files into
        /// FinalZipPath. The two script writes are outside any try, so an invalid lsTargetFolder
        /// throws to the caller. Whenever the method returns, it returns true.
        /// </summary>
        public override bool GetAdditionalScripts(string lsTargetFolder)
        {

            File.WriteAllText(lsTargetFolder + "\\installappv.ps1", GetPowershellScript("install"));
            File.WriteAllText(lsTargetFolder + "\\uninstallappv.ps1", GetPowershellScript("uninstall"));
            try
            {
                // The single try covers the whole loop. Because copies do not overwrite, one file
                // that already exists in FinalZipPath stops the copying of every file after it in
                // enumeration order.
                foreach (string file in System.IO.Directory.GetFiles(this.appVPath))
                {
                    if (!file.ToLower().EndsWith(".msix"))
                    {
                        System.IO.File.Copy(file, this.FinalZipPath + "\\" + System.IO.Path.GetFileName(file), false);
                    }
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Builds the application table from AppV.AppPath extensions. Each child of an Extensions
        /// element whose serialized XML contains that category text is searched two levels down for
        /// an element whose name ends in applicationpath, and the last such element wins. The rows
        /// feed the AppPath and Applications sections that SaveToFile writes.
        /// </summary>
        public DataTable GetApplications()
        {
            DataTable Result = new DataTable();
            Result.Columns.Add("path", typeof(string));

            try
            {
                foreach (XElement element in coManifestDocument.Root.Elements())
                {
                    if (element.NodeType == XmlNodeType.Element && element.Name.ToString().EndsWith("Extensions"))
                    {
                        foreach (XElement subElement in element.Elements())
                        {
                            if (subElement.ToString().Contains("AppV.AppPath"))
                            {
                                string lsPath = "";
                                foreach (XElement attribute in subElement.Elements())
                                {
                                    try
                                    {
                                        foreach (XElement subsubElement in attribute.Elements())
                                        {
                                            if (subsubElement.Name.ToString().ToLower().EndsWith("applicationpath"))
                                            {
                                                lsPath = subsubElement.Value.ToString();
                                            }
                                        }
                                    }
                                    catch { }
                                }
                                // Single quotes are doubled for the DataTable filter syntax, so
                                // each distinct path is stored once. For example, C:\Bob's\a.exe
                                // becomes the filter path='C:\Bob''s\a.exe'. An entry with no
                                // applicationpath produces an empty path, and that empty path is
                                // also stored only once.
                                if (Result.Select("path='" + lsPath.Replace("'", "''") + "'").Length == 0)
                                {
                                    DataRow loDr = Result.NewRow();
                                    loDr["path"] = lsPath;
                                    Result.Rows.Add(loDr);
                                }



                            }
                        }
                    }
                }
            }
            catch (Exception ex) { writeToLogFile("error: " + ex.Message); }
            return Result;
        }
        /// <summary>
        /// Builds the shortcut table from AppV.Shortcut extensions. Grandchild element names are
        /// lower-cased and matched by suffix: file, target, icon, arguments, workingdirectory,
        /// description, showcommand and applicationid, with the last occurrence of each winning.
        /// Only path, destination, arguments, workdir and description are written to the row.
        /// iconpath therefore stays DBNull, which ToString() turns into "", so SaveToFile uses the
        /// target as the icon.
        /// </summary>
        public DataTable GetShortcuts()
        {
            DataTable Result = new DataTable();
            Result.Columns.Add("path", typeof(string));
            Result.Columns.Add("destination", typeof(string));
            Result.Columns.Add("arguments", typeof(string));
            Result.Columns.Add("workdir", typeof(string));
            Result.Columns.Add("iconpath", typeof(string));
            Result.Columns.Add("iconindex", typeof(string));
            Result.Columns.Add("description", typeof(string));
            try
            {
                foreach (XElement element in coManifestDocument.Root.Elements())
                {
                    if (element.NodeType == XmlNodeType.Element && element.Name.ToString().EndsWith("Extensions"))
                    {
                        foreach (XElement subElement in element.Elements())
                        {
                            if (subElement.ToString().Contains("AppV.Shortcut"))
                            {
                                string lsPath = "";
                                string lsTarget = "";
                                string lsIcon = "";
                                string lsArguments = "";
                                string lsWorkingDirectory = "";
                                string lsDescription = "";
                                string lsShowCommand = "";
                                string lsApplicationId = "";
                                foreach (XElement subsubElement in subElement.Elements())
                                {
                                    try
                                    {
                                        foreach (XElement subsubsubElement in subsubElement.Elements())
                                        {
                                            // Suffix tests are checked independently, so a single
                                            // name can satisfy more than one of them. "target" and
                                            // "icon" match only names that end with exactly those
                                            // letters.
                                            if (subsubsubElement.Name.ToString().ToLower().EndsWith("file"))
                                            {
                                                lsPath = subsubsubElement.Value.ToString();
                                            }
                                            if (subsubsubElement.Name.ToString().ToLower().EndsWith("target"))
                                            {
                                                lsTarget = subsubsubElement.Value.ToString();
                                            }
                                            if (subsubsubElement.Name.ToString().ToLower().EndsWith("icon"))
                                            {
                                                lsIcon = subsubsubElement.Value.ToString();
                                            }
                                            if (subsubsubElement.Name.ToString().ToLower().EndsWith("arguments"))
                                            {
                                                lsArguments = subsubsubElement.Value.ToString();
                                            }
                                            if (subsubsubElement.Name.ToString().ToLower().EndsWith("workingdirectory"))
                                            {
                                                lsWorkingDirectory = subsubsubElement.Value.ToString();
                                            }
                                            if (subsubsubElement.Name.ToString().ToLower().EndsWith("description"))
                                            {
                                                lsDescription = subsubsubElement.Value.ToString();
                                            }
                                            if (subsubsubElement.Name.ToString().ToLower().EndsWith("showcommand"))
                                            {
                                                lsShowCommand = subsubsubElement.Value.ToString();
                                            }
                                            if (subsubsubElement.Name.ToString().ToLower().EndsWith("applicationid"))
                                            {
                                                lsApplicationId = subsubsubElement.Value.ToString();
                                            }
                                        }
                                    }
                                    catch { }
                                }
                                if (lsShowCommand == "")
                                {
                                    lsShowCommand = "1";
                                }

                                // Shortcuts are deduplicated on destination and arguments, with
                                // quotes doubled for the filter. Two links to the same executable
                                // with the same arguments but different .lnk paths collapse into
                                // the first one found.
                                if (Result.Select("destination='" + lsTarget.Replace("'", "''") + "' and arguments='" + lsArguments.Replace("'", "''") + "'").Length == 0)
                                {
                                    DataRow loDr = Result.NewRow();
                                    loDr["path"] = lsPath;
                                    loDr["destination"] = lsTarget;
                                    loDr["arguments"] = lsArguments;
                                    loDr["workdir"] = lsWorkingDirectory;
                                    loDr["description"] = lsDescription;
                                    Result.Rows.Add(loDr);
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex) { writeToLogFile("error: " + ex.Message); }
            return Result;
        }

        /// <summary>
        /// Fills every metadata table from an extracted package. ExtractedPath is searched
        /// recursively for .xml files, and file names are compared case-insensitively. Each
        /// AppxManifest.xml found reloads coManifestDocument and replaces all five tables, so when
        /// there are several, the last one enumerated determines the result. GetFiles is not
        /// guarded, so a missing ExtractedPath throws to the caller.
        /// </summary>
        public override void ReadAllMetaDataFromInstallerFile()
        {
            writeToLogFile("appv readallmetadatafrominstallerfile " + this.ExtractedPath);
            foreach (string lsFile in Directory.GetFiles(ExtractedPath, "*.xml", SearchOption.AllDirectories))
            {
                writeToLogFile("checking file " + lsFile);
                if (Path.GetFileName(lsFile).ToLower() == "appxmanifest.xml")
                {
                    writeToLogFile("reading manifest " + lsFile);
                    // The manifest must be loaded before the five Get* calls, because each of them
                    // walks coManifestDocument rather than reading the file.
                    this.LoadFromManifestFile(lsFile, false);
                    ShortcutTable = this.GetShortcuts();
                    ProgIdTable = this.GetProgIds();
                    ExtensionTable = this.GetExtensions();
                    ClassTable = this.GetClasses();
                    ApplicationTable = this.GetApplications();
                }

                if (Path.GetFileName(lsFile).ToLower() == "filesystemmetadata.xml")
                {
                    writeToLogFile("reading filesystemmetadata " + lsFile);
                    // Fills the empty-directory and opaque-directory tables. SaveToFile reads them
                    // only when it has to generate FilesystemMetadata.xml itself.
                    this.LoadFromFileSystemMetaData(lsFile);

                }

            }

            // Second pass over the same files. Only the manifest branch is repeated, so the tables
            // are loaded again from the last AppxManifest.xml enumerated, after the filesystem
            // metadata has been read.
            foreach (string lsFile in Directory.GetFiles(ExtractedPath, "*.xml", SearchOption.AllDirectories))
            {
                writeToLogFile("checking file " + lsFile);
                if (Path.GetFileName(lsFile).ToLower() == "appxmanifest.xml")
                {
                    writeToLogFile("reading manifest " + lsFile);
                    this.LoadFromManifestFile(lsFile, false);
                    ShortcutTable = this.GetShortcuts();
                    ProgIdTable = this.GetProgIds();
                    ExtensionTable = this.GetExtensions();
                    ClassTable = this.GetClasses();
                    ApplicationTable = this.GetApplications();
                }

              

            }
        }
        /// <summary>
        /// Builds extension-to-ProgId pairs from AppV.FileTypeAssociation extensions. An Extension
        /// child with no attributes makes FirstAttribute null and throws. The outer catch logs the
        /// error and returns the rows gathered up to that point. Matching relies on the literal
        /// appv: prefix in the serialized XML, so a document that uses another prefix yields no
        /// rows.
        /// </summary>
        public DataTable GetExtensions()
        {
            DataTable Result = new DataTable();

            Result = new DataTable();
            Result.Columns.Add("extension", typeof(string));
            Result.Columns.Add("progid", typeof(string));
            try
            {
                foreach (XElement element in coManifestDocument.Root.Elements())
                {
                    if (element.NodeType == XmlNodeType.Element && element.Name.ToString().EndsWith("Extensions"))
                    {
                        foreach (XElement subElement in element.Elements())
                        {
                            if (subElement.FirstAttribute.Value.ToString() == "AppV.FileTypeAssociation")
                            {
                                string lsProgId = "";
                                string lsExtension = "";
                                foreach (XElement subsubElement in subElement.Elements())
                                {

                                    foreach (XElement subsubsubElement in subsubElement.Elements())
                                    {

                                        // XElement.ToString() serializes the whole element, so
                                        // this test selects elements that close with an explicit
                                        // FileExtension end tag. A self-closing FileExtension
                                        // element does not end this way and is not read.
                                        if (subsubsubElement.ToString().EndsWith("</appv:FileExtension>"))
                                        {
                                            foreach (XElement subsubsubsubElement in subsubsubElement.Elements())
                                            {

                                                if (subsubsubsubElement.ToString().StartsWith("<appv:ProgId"))
                                                {
                                                    lsProgId = subsubsubsubElement.Value;
                                                }
                                                if (subsubsubsubElement.ToString().StartsWith("<appv:Name"))
                                                {
                                                    lsExtension = subsubsubsubElement.Value;
                                                }
                                            }

                                        }

                                        if (subsubsubElement.ToString().EndsWith("</appv:ProgId>"))
                                        {
                                            foreach (XElement subsubsubsubElement in subsubsubElement.Elements())
                                            {

                                                if (subsubsubsubElement.ToString().StartsWith("<appv:Description"))
                                                {
                                                    string lsDescription = subsubsubsubElement.Value;
                                                }
                                                if (subsubsubsubElement.ToString().StartsWith("<appv:DefaultIcon"))
                                                {
                                                    string lsIcon = subsubsubsubElement.Value;
                                                }

                                                if (subsubsubsubElement.ToString().StartsWith("<appv:ShellCommands"))
                                                {
                                                    foreach (XElement subsubsubsubsubElement in subsubsubsubElement.Elements())
                                                    {
                                                        if (subsubsubsubsubElement.ToString().StartsWith("<appv:CommandLine"))
                                                        {
                                                            string lsCommand = subsubsubsubsubElement.Value;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }


                                }
                                // A row is added only when both the ProgId and the extension name
                                // were found. For example, a FileExtension with Name .txt and
                                // ProgId App.Txt gives one row, and one missing either value gives
                                // none. Pairs are not deduplicated.
                                if (lsProgId != "" && lsExtension != "")
                                {
                                    DataRow loDr = Result.NewRow();
                                    loDr["progid"] = lsProgId;
                                    loDr["extension"] = lsExtension;
                                    Result.Rows.Add(loDr);
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex) { writeToLogFile("error: " + ex.Message); }
            return Result;
        }

        /// <summary>
        /// Builds the COM class table from AppV.COM extensions. Each child of the extension gets an
        /// architecture tag. Classes are found four levels below it in elements whose serialized
        /// form ends with the Class end tag. ClassId is upper-cased, ProgId is stored in lsIcon and
        /// written to the progid column, TypeLibraryId goes to typelib, and a Library element two
        /// levels under InprocServer goes to inprocserver.
        /// </summary>
        public DataTable GetClasses()
        {
            DataTable Result = new DataTable();

            Result = new DataTable();
            Result.Columns.Add("clsid", typeof(string));
            Result.Columns.Add("architecture", typeof(string));
            Result.Columns.Add("progid", typeof(string));
            Result.Columns.Add("typelib", typeof(string));
            Result.Columns.Add("inprocserver", typeof(string));
            Result.Columns.Add("version", typeof(string));
            Result.Columns.Add("versionindependentprogid", typeof(string));
            try
            {
                foreach (XElement element in coManifestDocument.Root.Elements())
                {
                    if (element.NodeType == XmlNodeType.Element && element.Name.ToString().EndsWith("Extensions"))
                    {
                        foreach (XElement subElement in element.Elements())
                        {
                            if (subElement.FirstAttribute.Value.ToString() == "AppV.COM")
                            {
                                foreach (XElement subsubElement in subElement.Elements())
                                {
                                    string lsArchitecture = "";
                                    // The tests search the child's whole serialized XML,
                                    // attributes and descendants included. The 64 test runs
                                    // second, so text containing both "86" and "64" is tagged x64,
                                    // and text containing neither is tagged "".
                                    if (subsubElement.ToString().Contains("86"))
                                    {
                                        lsArchitecture = "x86";
                                    }
                                    if (subsubElement.ToString().Contains("64"))
                                    {
                                        lsArchitecture = "x64";
                                    }

                                    foreach (XElement subsubsubElement in subsubElement.Elements())
                                    {

                                        foreach (XElement subsubsubsubElement in subsubsubElement.Elements())
                                        {

                                            if (subsubsubsubElement.ToString().EndsWith("</appv:Class>"))
                                            {
                                                string lsClsid = "";
                                                string lsTypeLib = "";
                                                string lsIcon = "";
                                                string lsInprocServer = "";
                                                foreach (XElement subsubsubsubsubElement in subsubsubsubElement.Elements())
                                                {

                                                    if (subsubsubsubsubElement.ToString().StartsWith("<appv:ClassId"))
                                                    {
                                                        lsClsid = subsubsubsubsubElement.Value.ToUpper();
                                                    }
                                                    if (subsubsubsubsubElement.ToString().StartsWith("<appv:ProgId"))
                                                    {
                                                        lsIcon = subsubsubsubsubElement.Value;
                                                    }
                                                    if (subsubsubsubsubElement.ToString().StartsWith("<appv:TypeLibraryId"))
                                                    {
                                                        lsTypeLib = subsubsubsubsubElement.Value;
                                                    }
                                                    if (subsubsubsubsubElement.ToString().StartsWith("<appv:InprocServer"))
                                                    {
                                                        foreach (XElement subsubsubsubsubsubElement in subsubsubsubsubElement.Elements())
                                                        {
                                                            foreach (XElement subsubsubsubsubsubsubElement in subsubsubsubsubsubElement.Elements())
                                                            {
                                                                if (subsubsubsubsubsubsubElement.ToString().StartsWith("<appv:Library"))
                                                                {
                                                                    lsInprocServer = subsubsubsubsubsubsubElement.Value;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                // Deduplicates on clsid and architecture. Because
                                                // ClassId is upper-cased first, {abc…} and {ABC…}
                                                // under the same architecture collapse into one row.
                                                // The same clsid under x86 and under x64 stays as
                                                // two rows.
                                                if (Result.Select("clsid='" + lsClsid + "' and architecture='" + lsArchitecture + "'").Length == 0)
                                                {
                                                    DataRow loDr = Result.NewRow();
                                                    loDr["clsid"] = lsClsid;
                                                    loDr["architecture"] = lsArchitecture;
                                                    loDr["typelib"] = lsTypeLib;
                                                    loDr["inprocserver"] = lsInprocServer;
                                                    loDr["progid"] = lsIcon;
                                                    Result.Rows.Add(loDr);
                                                }

                                            }
                                        }



                                    }


                                }

                            }



                        }
                    }
                }
            }
            catch (Exception ex) { writeToLogFile("error: " + ex.Message); }

            return Result;
        }

        /// <summary>
        /// Builds the App-V layout in FinalPath from ExtractedPath and the metadata tables, then
        /// runs makeappx to pack it into lsTargetFile. The steps are: wipe and prepare FinalPath,
        /// copy the VFS content and scripts, add registry.dat, generate or keep
        /// FilesystemMetadata.xml and AppxManifest.xml, re-root shortcut files from the parameters,
        /// write StreamMap.xml and PackageHistory.xml, and pack. loParameterTable must have name
        /// and value columns.
        /// </summary>
        public override bool SaveToFile(string lsTargetFile, DataTable loParameterTable)
        {
            // A makeappx.exe under UploadedPath\windowskits takes precedence. Otherwise
            // makeAppXPath keeps its inherited value.
            if (System.IO.File.Exists(this.UploadedPath + @"\windowskits\makeappx.exe"))
            {
                this.makeAppXPath = this.UploadedPath + @"\windowskits\makeappx.exe";
            }
            writeToLogFile("savetoappv " + this.ExtractedPath);
            foreach (DataRow lodr in loParameterTable.Rows)
            {
                foreach (DataColumn col in loParameterTable.Columns)
                {
                    writeToLogFile("savetoappv parameters : " + col.ColumnName + "=" + lodr[col.ColumnName].ToString());
                }
            }


            string lsshopcustomstart = "";
            try
            {
                // The shopcustomstartmenu value, minus its first 36 characters, names another
                // parameter, and that parameter's value becomes the custom Start menu folder. For
                // example, a value made of 36 characters followed by Menu1 looks up the parameter
                // named Menu1. A value shorter than 36 characters makes Substring throw, the catch
                // keeps the whole value as the name, and the last matching row wins.
                foreach (DataRow loDr in loParameterTable.Select("[name]='shopcustomstartmenu'"))
                {
                    if (loDr["value"].ToString() != "")
                    {
                        string lsFixedName = loDr["value"].ToString();
                        try
                        {
                            lsFixedName = lsFixedName.Substring(36);
                        }
                        catch { }
                        foreach (DataRow loDr1 in loParameterTable.Rows)
                        {
                            if (loDr1["name"].ToString() == lsFixedName)
                            {
                                lsshopcustomstart = loDr1["value"].ToString();
                            }
                        }
                    }
                }
            }
            catch { }
            bool lbIsMsix = false;
            // For msix uploads FinalPath is reused as it is. For other uploads it is deleted and
            // recreated with an empty Root\VFS. Each of those three steps ignores its own failure,
            // so a locked old folder leaves its content behind.
            if (UploadType == UploadTypeEnum.msix)
            {
                lbIsMsix = true;
            }
            else
            {
                try
                {
                    System.IO.Directory.Delete(this.FinalPath, true);
                }
                catch { }
                try
                {
                    System.IO.Directory.CreateDirectory(this.FinalPath);
                }
                catch { }
                try
                {
                    System.IO.Directory.CreateDirectory(this.FinalPath + @"\Root\VFS");
                }
                catch { }
            }



            bool lbHasRoot = false;
            string lsvfsroot = this.FinalPath + @"\Root\VFS";
            foreach (DataRow loDr in this.VirtualMappingTable.Rows)
            {
                if (loDr["lookfor"].ToString() == @"\")
                {
                    lbHasRoot = true;
                    lsvfsroot = this.FinalPath + @"\Root\VFS\" + loDr["replace"].ToString().Replace("[architecture]", this.Architecture.ToString().ToUpper());

                    // The trailing backslash is trimmed so that later concatenations and log
                    // output do not produce a doubled separator.
                    if (lsvfsroot.EndsWith(@"\"))
                    {
                        lsvfsroot = lsvfsroot.Substring(0, lsvfsroot.Length - 1);
                    }

                    System.IO.Directory.CreateDirectory(lsvfsroot);

                }
                else
                {
                    loDr["replace"] = loDr["replace"].ToString().Replace("[architecture]", this.Architecture.ToString().ToUpper());
                }


            }




            string lsvfsfolder = this.ExtractedPath;
            bool lbFixForLibrary = false;
            writeToLogFile("looking for " + lsvfsfolder + @"\Root\VFS");
            // Library layout detection. If ExtractedPath\Root\VFS exists, it becomes the source,
            // and the next test then looks for Root\VFS\VFS under it. Otherwise the next test
            // looks for ExtractedPath\VFS. Either hit resets the target to FinalPath\Root\VFS,
            // overriding any root mapping, and marks the upload as already shaped like a package.
            if (System.IO.Directory.Exists(lsvfsfolder + @"\Root\VFS"))
            {
                lbFixForLibrary = true;
                lsvfsfolder = lsvfsfolder + @"\Root\VFS";
                lsvfsroot = this.FinalPath + @"\Root\VFS";
            }
            writeToLogFile("alternate, looking for " + lsvfsfolder + @"\VFS");
            if (System.IO.Directory.Exists(lsvfsfolder + @"\VFS"))
            {
                lbFixForLibrary = true;
                lsvfsfolder = lsvfsfolder + @"\VFS";
                lsvfsroot = this.FinalPath + @"\Root\VFS";
            }

            // For msix uploads the library flag is cleared. That stops the straight folder copy
            // and the copying of the source manifest and metadata files, so both XML files are
            // generated instead.
            if (UploadType == UploadTypeEnum.msix)
            {
                lbFixForLibrary = false;

            }
            writeToLogFile("preparing files in vfs (fixforlibrary is " + lbFixForLibrary.ToString() + ")");

            try
            {
                writeToLogFile("looking for " + lsvfsfolder.Replace(@"\Root\VFS", @"\Scripts"));
                // When the source is ExtractedPath\Root\VFS, the replacement points at
                // ExtractedPath\Scripts. The package scripts are copied from there into
                // FinalPath\Scripts.
                if (System.IO.Directory.Exists(lsvfsfolder.Replace(@"\Root\VFS", @"\Scripts")))
                {
                    writeToLogFile("copy from " + lsvfsfolder.Replace(@"\Root\VFS", @"\Scripts") + " to " + this.FinalPath + @"\Scripts");
                    CopyFolderSimple(lsvfsfolder.Replace(@"\Root\VFS", @"\Scripts"), this.FinalPath + @"\Scripts");
                }
            }
            catch
            {

            }
            if (!lbIsMsix)
            {
                // Without a library layout, the copy source depends on whether a root mapping
                // exists. With one, the content goes into the mapped root folder. Without one, it
                // goes into Root\VFS, taken from a VFS subfolder if present or otherwise from the
                // whole extracted tree.
                if (lbFixForLibrary)
                {
                    writeToLogFile("simple (library) copy " + lsvfsfolder + " -> " + lsvfsroot);
                    CopyFolderSimple(lsvfsfolder, lsvfsroot);
                }
                else
                {
                    this.VirtualMappingTable.Copy();
                    try
                    {
                        if (lbHasRoot)
                        {
                            writeToLogFile("simple copy " + lsvfsfolder + " -> " + lsvfsroot);
                            CopyFolderSimple(lsvfsfolder, lsvfsroot);
                        }
                        else if (ZetaLongPaths.ZlpIOHelper.DirectoryExists(lsvfsfolder + @"\VFS"))
                        {
                            writeToLogFile("advanced copy y " + lsvfsfolder + " -> " + lsvfsroot);
                            CopyFolderSimple(lsvfsfolder, lsvfsroot);
                        }
                        else
                        {
                            writeToLogFile("advanced copy x " + this.ExtractedPath + " -> " + lsvfsroot);
                            CopyFolderSimple(this.ExtractedPath, lsvfsroot);
                        }
                    }
                    catch { }
                }
            }
            // In a library layout the source registry.dat is copied. For uploads other than msix,
            // AppxManifest.xml and FilesystemMetadata.xml are copied as well, none of them
            // overwriting. Once present, these files make the generation steps below keep them
            // instead of writing new ones.
            if (lbFixForLibrary)
            {
                try
                {
                    if (System.IO.File.Exists(this.ExtractedPath + @"\registry.dat"))
                    {
                        System.IO.File.Copy(this.ExtractedPath + @"\registry.dat", this.FinalPath + @"\registry.dat", false);
                    }
                }
                catch { }
                writeToLogFile("UploadTypeAsString is " + UploadTypeAsString);
                writeToLogFile("target is " + this.TargetTypeAsString);
                if (UploadType != UploadTypeEnum.msix)
                {
                    try
                    {
                        if (System.IO.File.Exists(this.ExtractedPath + @"\AppxManifest.xml"))
                        {
                            System.IO.File.Copy(this.ExtractedPath + @"\AppxManifest.xml", this.FinalPath + @"\AppxManifest.xml", false);
                        }
                    }
                    catch { }
                    try
                    {
                        if (System.IO.File.Exists(this.ExtractedPath + @"\FilesystemMetadata.xml"))
                        {
                            System.IO.File.Copy(this.ExtractedPath + @"\FilesystemMetadata.xml", this.FinalPath + @"\FilesystemMetadata.xml", false);
                        }
                    }
                    catch { }
                }
            }
            writeToLogFile("after preparing files in vfs (fixforlibrary is " + lbFixForLibrary.ToString() + ")");

            try
            {
                // When no shortcut was read from a manifest, one is created for every extracted
                // file whose name equals MainInstallExe, ignoring case. The destination is the
                // path relative to ExtractedPath. For example, with ExtractedPath C:\x, the file
                // C:\x\VFS\ProgramFilesX64\App\a.exe gives VFS\ProgramFilesX64\App\a.exe, and
                // after the replacement ProgramFilesX64\App\a.exe. The link is named after
                // Product.
                if (this.ShortcutTable.Rows.Count == 0)
                {
                    if (this.MainInstallExe != "")
                    {
                        try
                        {
                            var rootDirectory = new ZlpDirectoryInfo(this.ExtractedPath);
                            var allFiles = rootDirectory.GetFiles(SearchOption.AllDirectories);
                            foreach (var TFile in allFiles)
                            {
                                writeToLogFile("checkign " + TFile.FullName);
                                if ((ZetaLongPaths.ZlpPathHelper.GetFileNameFromFilePath(TFile.FullName)).ToLower() == this.MainInstallExe.ToLower())
                                {
                                    DataRow loDr = this.ShortcutTable.NewRow();
                                    loDr["path"] = "%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\\" + this.Product + ".lnk";
                                    loDr["destination"] = TFile.FullName.Substring(this.ExtractedPath.Length + 1);
                                    writeToLogFile("destination is " + loDr["destination"].ToString());
                                    if (loDr["destination"].ToString().StartsWith(@"VFS\"))
                                    {
                                        // Replace removes every occurrence of VFS\ in the
                                        // destination, not only the leading one.
                                        loDr["destination"] = loDr["destination"].ToString().Replace(@"VFS\", "");
                                    }
                                    this.ShortcutTable.Rows.Add(loDr);
                                }
                            }

                        }
                        catch { }
                    }

                    // Last fallback: if the search found nothing, ExtractedMainFile is used as the
                    // destination without any check that the file exists.
                    if (this.ShortcutTable.Rows.Count == 0)
                    {
                        if (this.ExtractedMainFile != "")
                        {
                            DataRow loDr = this.ShortcutTable.NewRow();
                            loDr["path"] = "%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\\" + this.Product + ".lnk";
                            loDr["destination"] = this.ExtractedMainFile;
                            if (loDr["destination"].ToString().StartsWith(@"VFS\"))
                            {
                                loDr["destination"] = loDr["destination"].ToString().Replace(@"VFS\", "");
                            }
                            this.ShortcutTable.Rows.Add(loDr);
                        }
                    }
                }
            }
            catch { }

            try
            {
                // Keeps a registry.dat that is already in FinalPath. Otherwise it copies the
                // extracted one, or, if there is none, the one in appVPath. Failures are ignored,
                // so the package can end up without one.
                if (!System.IO.File.Exists(this.FinalPath + @"\registry.dat"))
                {
                    if (System.IO.File.Exists(this.ExtractedPath + @"\registry.dat"))
                    {
                        System.IO.File.Copy(this.ExtractedPath + @"\registry.dat", this.FinalPath + @"\registry.dat", false);
                    }
                    else
                    {
                        System.IO.File.Copy(this.appVPath + @"\registry.dat", this.FinalPath + @"\registry.dat", false);
                    }
                }
            }
            catch { }


            // Generated only when no FilesystemMetadata.xml was copied in. The root is a new
            // upper-case GUID under C:\, and its short form is the first six characters plus ~1.
            // For example, a GUID starting ABCDEF12 gives the short name C:\ABCDEF~1.
            // ProcessDirectory appends the entries found under FinalPath\Root\VFS, nested inside
            // the Root and VFS entries.
            if (!System.IO.File.Exists(this.FinalPath + @"\FilesystemMetadata.xml"))
            {
                writeToLogFile("now filesystemmeta");

                StringBuilder filesystemmeta = new StringBuilder();
                string lspackagesguid = Guid.NewGuid().ToString().ToUpper();
                filesystemmeta.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                filesystemmeta.AppendLine("<Metadata xmlns=\"http://schemas.microsoft.com/appv/2010/FilesystemMetadata\">");
                filesystemmeta.AppendLine("<Filesystem Root=\"C:\\" + lspackagesguid + "\" Short=\"C:\\" + lspackagesguid.Substring(0, 6) + "~1\">");
                filesystemmeta.AppendLine("<Entry Long=\"Root\">");
                filesystemmeta.AppendLine("<Entry Long=\"VFS\">");
                long lngFileTotalSize = 0;
                long lngFileCount = 0;
                writeToLogFile("processing filesyemmetadata (" + this.FinalPath + @"\ROOT\VFS)");
                ProcessDirectory(this.FinalPath + @"\Root\VFS", this.FinalPath + @"\Root\VFS", ref lngFileTotalSize, ref lngFileCount, ref filesystemmeta);
                writeToLogFile("processing done... ");
                filesystemmeta.AppendLine("</Entry>");
                filesystemmeta.AppendLine("</Entry>");
                filesystemmeta.AppendLine("</Filesystem>");
                // Empty directories are written back exactly as read by
                // LoadFromFileSystemMetaData. With no rows, a self-closing element is written.
                if (coEmptyDirectoriesTable.Rows.Count == 0)
                {
                    filesystemmeta.AppendLine("<EmptyDirectories />");
                }
                else
                {
                    filesystemmeta.AppendLine("<EmptyDirectories>");

                    foreach (DataRow dr in coEmptyDirectoriesTable.Rows)
                    {
                        filesystemmeta.AppendLine("<Entry Long=\"" + dr["long"].ToString() + "\" Short=\"" + dr["short"].ToString() + "\" />");
                    }
                    filesystemmeta.AppendLine("</EmptyDirectories>");
                }
                // Opaque directories come from the loaded metadata when there is any. Otherwise
                // each VirtualMappingTable replace value is used, already architecture-substituted
                // above, with a trailing backslash trimmed. For example, ProgramFilesX64\App\
                // becomes the entry Long="Root\VFS\ProgramFilesX64\App". Values are concatenated
                // into the XML as they are.
                if ((this.VirtualMappingTable.Rows.Count == 0) && (coOpaqueDirectories.Rows.Count == 0))
                {
                    filesystemmeta.AppendLine("<OpaqueDirectories />");
                }
                else
                {
                    filesystemmeta.AppendLine("<OpaqueDirectories>");
                    if (coOpaqueDirectories.Rows.Count > 0)
                    {
                        foreach (DataRow dr in coOpaqueDirectories.Rows)
                        {
                            filesystemmeta.AppendLine("  <Entry Long=\"" + dr["long"].ToString() + "\" Short=\"" + dr["short"].ToString() + "\" />");
                        }
                    }
                    else
                    {
                        foreach (DataRow Dr in this.VirtualMappingTable.Rows)
                        {
                            string lsPath = Dr["replace"].ToString();
                            if (lsPath.EndsWith("\\"))
                            {
                                lsPath = lsPath.Substring(0, lsPath.Length - 1);
                            }
                            filesystemmeta.AppendLine("<Entry Long=\"Root\\VFS\\" + lsPath + "\" />");
                        }
                    }
                    filesystemmeta.AppendLine("</OpaqueDirectories>");
                }
                filesystemmeta.AppendLine("<StaticDependencies />");
                filesystemmeta.AppendLine("</Metadata>");
                writeToLogFile("filesytemmetadata written");
                try
                {
                    // The file is deleted and then written in full, using UTF-8.
                    System.IO.File.Delete(this.FinalPath + @"\FilesystemMetadata.xml");
                }
                catch { }
                System.IO.File.WriteAllText(this.FinalPath + @"\FilesystemMetadata.xml", filesystemmeta.ToString(), Encoding.UTF8);
            }
            // New lower-case PackageId and VersionId values are made on every save, so two
            // packages built from the same input never share identity values. The generated
            // install and uninstall scripts read these back as the 36 characters after each
            // attribute's opening quote, which is the length of Guid.ToString().
            string lsPackageId = Guid.NewGuid().ToString().ToLower();
            string lsVersionId = Guid.NewGuid().ToString().ToLower();
            writeToLogFile("checking to craete appxmanifest" + lbFixForLibrary.ToString() + " finalpath " + this.FinalPath + @"\appxmanifest");
            // A manifest is written unless a library layout already supplied AppxManifest.xml. The
            // copied manifest is still post-processed below for Start menu folders.
            if (!lbFixForLibrary || (!System.IO.File.Exists(this.FinalPath + @"\AppxManifest.xml")))
            {
                writeToLogFile("inside appxmanifest crate");
                StringBuilder appxmanifest = new StringBuilder();
                appxmanifest.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                appxmanifest.AppendLine("<Package IgnorableNamespaces=\"appv appv1.1 appv1.2\" appv:IgnorableNamespaces=\"appv1.1 appv1.2\" xmlns=\"http://schemas.microsoft.com/appx/2010/manifest\" xmlns:appv=\"http://schemas.microsoft.com/appv/2010/manifest\" xmlns:appv1.1=\"http://schemas.microsoft.com/appv/2013/manifest\" xmlns:appv1.2=\"http://schemas.microsoft.com/appv/2014/manifest\">");
                // The Identity Version attribute is ReleaseName exactly as read, while DisplayName
                // combines Manufacturer, Product and the derived Version.
                appxmanifest.AppendLine("	<Identity Name=\"Reserved\" Publisher=\"CN=Reserved\" Version=\"" + this.ReleaseName + "\" appv:PackageId=\"" + lsPackageId + "\" appv:VersionId=\"" + lsVersionId + "\" />");
                appxmanifest.AppendLine("	<Properties>");
                appxmanifest.AppendLine("		<DisplayName>" + this.Manufacturer + " " + this.Product + " " + this.Version + "</DisplayName>");
                appxmanifest.AppendLine("		<PublisherDisplayName>Reserved</PublisherDisplayName>");
                appxmanifest.AppendLine("		<Description>Reserved</Description>");
                appxmanifest.AppendLine("		<Logo>Reserved.jpeg</Logo>");
                appxmanifest.AppendLine("		<appv:AppVPackageDescription>No description entered</appv:AppVPackageDescription>");
                appxmanifest.AppendLine("		<appv1.2:FullVFSWriteMode>true</appv1.2:FullVFSWriteMode>");
                appxmanifest.AppendLine("	</Properties>");
                appxmanifest.AppendLine("	<Resources>");
                appxmanifest.AppendLine("		<Resource Language=\"en-us\" />");
                appxmanifest.AppendLine("	</Resources>");
                appxmanifest.AppendLine("	<Prerequisites>");
                appxmanifest.AppendLine("		<OSMinVersion>10.0</OSMinVersion>");
                appxmanifest.AppendLine("		<OSMaxVersionTested>10.0</OSMaxVersionTested>");
                appxmanifest.AppendLine("		<appv:TargetOSes SequencingStationProcessorArchitecture=\"x64\" />");
                appxmanifest.AppendLine("	</Prerequisites>");
                appxmanifest.AppendLine("	<appv:Extensions>");

                try
                {
                    writeToLogFile("shortcuttable has " + this.ShortcutTable.Rows.Count.ToString());

                    foreach (DataRow loShortcut in this.ShortcutTable.Rows)
                    {
                        string xsLinkTarget = loShortcut["destination"].ToString();
                        // A destination without a backslash is a bare file name. The finished
                        // layout is then searched for an .exe with that name, and its path after
                        // FinalPath\Root\VFS\ is used, with the last match winning. For example,
                        // app.exe found at FinalPath\Root\VFS\ProgramFilesX64\App\app.exe becomes
                        // ProgramFilesX64\App\app.exe.
                        if (!loShortcut["destination"].ToString().Contains("\\"))
                        {
                            writeToLogFile("must fix shortcut path for appv " + this.FinalPath);
                            foreach (var file in ZetaLongPaths.ZlpIOHelper.GetFiles(this.FinalPath, "*.exe", SearchOption.AllDirectories))
                            {
                                writeToLogFile("parsing " + file.FullName);
                                if (file.Name.ToLower() == loShortcut["destination"].ToString().ToLower())
                                {
                                    xsLinkTarget = file.FullName.Substring(this.FinalPath.Length + @"\Root\VFS\".Length);
                                }
                            }


                        }

                        appxmanifest.AppendLine("<!-- shortcut from fastpackage -->");
                        appxmanifest.AppendLine("	<appv:Extension Category=\"AppV.Shortcut\">");
                        appxmanifest.AppendLine("				<appv:Shortcut>");
                        // Only the .lnk file name is kept, under [{Common Programs}]. The
                        // post-processing below can move it into a subfolder taken from the
                        // parameters.
                        appxmanifest.AppendLine("					<appv:File>[{Common Programs}]\\" + Path.GetFileNameWithoutExtension(loShortcut["path"].ToString()) + ".lnk</appv:File>");
                        writeToLogFile("shortcut create: original is v " + xsLinkTarget);
                        writeToLogFile("shortcut create: original is x " + ConvertRealPathToFormattedInternalVirtualPath(xsLinkTarget, this.Architecture.ToString()));
                        writeToLogFile("shortcut create: original is y " + ConvertInternalVirtualPathToAppvInternalPath(ConvertRealPathToFormattedInternalVirtualPath(xsLinkTarget, this.Architecture.ToString())));


                        // The target goes through two inherited conversions: from a real path to
                        // the formatted internal virtual path for this architecture, and from that
                        // to the App-V internal form.
                        appxmanifest.AppendLine("					<appv:Target>" + ConvertInternalVirtualPathToAppvInternalPath(ConvertRealPathToFormattedInternalVirtualPath(xsLinkTarget, this.Architecture.ToString())) + "</appv:Target>");
                        // Rows from GetShortcuts leave iconpath as DBNull, whose ToString() is "".
                        // Those shortcuts therefore use the converted link target as their icon.
                        if (loShortcut["iconpath"].ToString() != "")
                        {
                            appxmanifest.AppendLine("					<appv:Icon>" + ConvertInternalVirtualPathToAppvInternalPath(ConvertRealPathToFormattedInternalVirtualPath(loShortcut["iconpath"].ToString(), this.Architecture.ToString())) + "</appv:Icon>");
                        }
                        else
                        {
                            appxmanifest.AppendLine("					<appv:Icon>" + ConvertInternalVirtualPathToAppvInternalPath(ConvertRealPathToFormattedInternalVirtualPath(xsLinkTarget, this.Architecture.ToString())) + "</appv:Icon>");
                        }
                        appxmanifest.AppendLine("					<appv:Arguments>" + loShortcut["arguments"].ToString() + "</appv:Arguments>");
                        appxmanifest.AppendLine("					<appv:WorkingDirectory />");
                        appxmanifest.AppendLine("					<appv:Description />");
                        appxmanifest.AppendLine("					<appv:ShowCommand>1</appv:ShowCommand>");
                        // ApplicationId is converted from the destination column as stored, not
                        // from the file-name lookup above, so the two can differ for bare file
                        // names.
                        appxmanifest.AppendLine("					<appv:ApplicationId>" + ConvertInternalVirtualPathToAppvInternalPath(ConvertRealPathToFormattedInternalVirtualPath(loShortcut["destination"].ToString(), this.Architecture.ToString())) + "</appv:ApplicationId>");
                        appxmanifest.AppendLine("				</appv:Shortcut>");
                        appxmanifest.AppendLine("			</appv:Extension>");
                    }

                    // Only when the table still has no shortcuts, one is derived from the built
                    // layout. The candidates are tried in order: ExtractedMainFile's name, then
                    // MainInstallExe's name, then any .exe. lsPath holds the folder relative to
                    // Root\VFS with a trailing backslash. For example,
                    // FinalPath\Root\VFS\ProgramFilesX64\App\app.exe gives ProgramFilesX64\App\
                    // and lsArgument app.exe.
                    if (this.ShortcutTable.Rows.Count == 0)
                    {
                        writeToLogFile("looking for shortcut");
                        string lsPath = "";
                        string lsArgument = "";
                        if (this.ExtractedMainFile != "")
                        {
                            writeToLogFile("try one: looking for extractedmainfile (" + Path.GetFileName(this.ExtractedMainFile).ToLower() + ")");
                            try
                            {
                                foreach (string file in System.IO.Directory.GetFiles(this.FinalPath, "*.exe", SearchOption.AllDirectories))
                                {
                                    if (Path.GetFileName(file.ToLower()) == Path.GetFileName(this.ExtractedMainFile).ToLower())
                                    {
                                        // Substring leaves \Root\VFS\ProgramFilesX64\App\app.exe,
                                        // and removing \Root\VFS\ leaves
                                        // ProgramFilesX64\App\app.exe. GetDirectoryName then
                                        // reduces this to the folder.
                                        lsPath = file.Substring(this.FinalPath.Length);
                                        lsPath = lsPath.Replace(@"\Root\VFS\", "");
                                        lsPath = Path.GetDirectoryName(lsPath);
                                        lsPath = lsPath + @"\";
                                        lsArgument = Path.GetFileName(this.ExtractedMainFile);
                                    }
                                }
                            }
                            catch
                            {

                            }
                        }

                        if (lsPath == "")
                        {
                            if (this.MainInstallExe != "")
                            {
                                writeToLogFile("try two: looking for MainInstallExe (" + Path.GetFileName(this.MainInstallExe).ToLower() + ")");
                                try
                                {
                                    foreach (string file in System.IO.Directory.GetFiles(this.FinalPath, "*.exe", SearchOption.AllDirectories))
                                    {
                                        if (Path.GetFileName(file.ToLower()) == Path.GetFileName(this.MainInstallExe).ToLower())
                                        {
                                            lsPath = file.Substring(this.FinalPath.Length);
                                            lsPath = lsPath.Replace(@"\Root\VFS\", "");
                                            lsPath = Path.GetDirectoryName(lsPath);
                                            lsPath = lsPath + @"\";
                                            lsArgument = Path.GetFileName(this.MainInstallExe);
                                        }
                                    }
                                }
                                catch
                                {

                                }
                            }
                        }
                        if (lsPath == "")
                        {
                            writeToLogFile("try three: looking for else (" + Path.GetFileName(this.MainInstallExe).ToLower() + ")");
                            try
                            {
                                // Each .exe overwrites the previous result, so the last one in
                                // enumeration order is chosen.
                                foreach (string file in System.IO.Directory.GetFiles(this.FinalPath, "*.exe", SearchOption.AllDirectories))
                                {
                                    {
                                        lsPath = file.Substring(this.FinalPath.Length);
                                        lsPath = lsPath.Replace(@"\Root\VFS\", "");
                                        lsPath = Path.GetDirectoryName(lsPath);
                                        lsPath = lsPath + @"\";
                                        lsArgument = Path.GetFileName(file);
                                    }
                                }
                            }
                            catch
                            {

                            }
                        }
                        if (lsPath != "")
                        {
                            appxmanifest.AppendLine("<!-- from main folder -->");
                            appxmanifest.AppendLine("	<appv:Extension Category=\"AppV.Shortcut\">");
                            appxmanifest.AppendLine("				<appv:Shortcut>");
                            // This link is named after Manufacturer, Product and Version rather
                            // than after the executable.
                            appxmanifest.AppendLine("					<appv:File>[{Common Programs}]\\" + this.Manufacturer + " " + this.Product + " " + this.Version + ".lnk</appv:File>");
                            appxmanifest.AppendLine("					<appv:Target>" + ConvertInternalVirtualPathToAppvInternalPath(ConvertRealPathToFormattedInternalVirtualPath(lsPath, this.Architecture.ToString()) + Path.GetFileName(lsArgument)) + "</appv:Target>");
                            appxmanifest.AppendLine("					<appv:Icon>" + ConvertInternalVirtualPathToAppvInternalPath(ConvertRealPathToFormattedInternalVirtualPath(lsPath, this.Architecture.ToString()) + Path.GetFileName(lsArgument)) + "</appv:Icon>");
                            appxmanifest.AppendLine("					<appv:Arguments></appv:Arguments>");
                            appxmanifest.AppendLine("					<appv:WorkingDirectory />");
                            appxmanifest.AppendLine("					<appv:Description />");
                            appxmanifest.AppendLine("					<appv:ShowCommand>1</appv:ShowCommand>");
                            appxmanifest.AppendLine("					<appv:ApplicationId>" + ConvertInternalVirtualPathToAppvInternalPath(ConvertRealPathToFormattedInternalVirtualPath(lsPath, this.Architecture.ToString()) + Path.GetFileName(lsArgument)) + "</appv:ApplicationId>");
                            appxmanifest.AppendLine("				</appv:Shortcut>");
                            appxmanifest.AppendLine("			</appv:Extension>");
                        }
                    }
                }
                catch { }

                writeToLogFile("apptable has " + this.ApplicationTable.Rows.Count.ToString());
                writeToLogFile("apptable has columns: " + this.ApplicationTable.Columns.Count.ToString());
                try
                {
                    // Each application row becomes an AppPath extension. The name is the file
                    // name, the application path and ApplicationId are the same converted path,
                    // and the PATH prefix is the converted parent folder. Unlike the shortcut
                    // targets, these paths are not passed through the App-V internal conversion.
                    foreach (DataRow loApp in this.ApplicationTable.Rows)
                    {
                        try
                        {
                            foreach (DataColumn lodc in this.ApplicationTable.Columns)
                            {
                                writeToLogFile(lodc.ColumnName + ": " + loApp[lodc.ColumnName].ToString());
                            }
                        }
                        catch { }

                        appxmanifest.AppendLine("			<appv:Extension Category=\"AppV.AppPath\">");
                        appxmanifest.AppendLine("				<appv:AppPath>");
                        appxmanifest.AppendLine("					<appv:Name>" + Path.GetFileName(loApp["path"].ToString()) + "</appv:Name>");
                        appxmanifest.AppendLine("					<appv:ApplicationPath>" + ConvertRealPathToFormattedInternalVirtualPath(loApp["path"].ToString(), this.Architecture.ToString()) + "</appv:ApplicationPath>");
                        appxmanifest.AppendLine("					<appv:PATHEnvironmentVariablePrefix>" + ConvertRealPathToFormattedInternalVirtualPath(Path.GetDirectoryName(loApp["path"].ToString()), this.Architecture.ToString()) + "</appv:PATHEnvironmentVariablePrefix>");
                        appxmanifest.AppendLine("					<appv:ApplicationId>" + ConvertRealPathToFormattedInternalVirtualPath(loApp["path"].ToString(), this.Architecture.ToString()) + "</appv:ApplicationId>");
                        appxmanifest.AppendLine("				</appv:AppPath>");
                        appxmanifest.AppendLine("			</appv:Extension>");
                    }
                }
                catch (Exception ex)
                {
                    writeToLogFile("error apptable " + ex.Message);
                }
                appxmanifest.AppendLine("</appv:Extensions>");
                appxmanifest.AppendLine("<appv:AssetIntelligence />");
                try
                {
                    // With no applications the Applications element is written self-closing.
                    // Otherwise there is one Application per row, with the converted path as both
                    // Id and Target, and with Product and ReleaseName as its visual name.
                    if (this.ApplicationTable.Rows.Count == 0)
                    {
                        appxmanifest.AppendLine("	<Applications xmlns=\"http://schemas.microsoft.com/appv/2010/manifest\" />");
                    }
                    else
                    {
                        appxmanifest.AppendLine("	<Applications xmlns=\"http://schemas.microsoft.com/appv/2010/manifest\">");
                        foreach (DataRow loApp in this.ApplicationTable.Rows)
                        {
                            appxmanifest.AppendLine("			<Application Id=\"" + ConvertRealPathToFormattedInternalVirtualPath(loApp["path"].ToString(), this.Architecture.ToString()) + "\" Origin=\"Application\" TargetInPackage=\"true\">");
                            appxmanifest.AppendLine("				<Target>" + ConvertRealPathToFormattedInternalVirtualPath(loApp["path"].ToString(), this.Architecture.ToString()) + "</Target>");
                            appxmanifest.AppendLine("				<VisualElements>");
                            appxmanifest.AppendLine("					<Name>" + this.Product + " " + this.ReleaseName + "</Name>");
                            appxmanifest.AppendLine("					<Version>" + this.ReleaseName + "</Version>");
                            appxmanifest.AppendLine("				</VisualElements>");
                            appxmanifest.AppendLine("			</Application>");
                        }
                        appxmanifest.AppendLine("		</Applications>");
                    }
                }
                catch { }
                appxmanifest.AppendLine("</Package>");

                string targetmanifest = this.FinalPath + @"\AppxManifest.xml";
                writeToLogFile("must save to targetmanifest " + targetmanifest);
                System.IO.File.WriteAllText(targetmanifest, appxmanifest.ToString(), Encoding.UTF8);
            }
            writeToLogFile("loading appxmanifest");
            // Rewrites shortcut .lnk locations in whichever manifest is now in FinalPath. It walks
            // Package, then appv:Extensions, then each Extension with Category AppV.Shortcut, then
            // two levels down to appv:File. An Extension without a Category attribute throws. The
            // outer catch logs the error and the manifest is not re-saved.
            try
            {
                XmlDocument xDocument = new XmlDocument();
                xDocument.Load(this.FinalPath + @"\AppxManifest.xml");
                foreach (XmlNode loNode in xDocument.ChildNodes)
                {
                    string lsNodename = "";
                    try
                    {
                        lsNodename = loNode.Name;
                    }
                    catch { }
                    writeToLogFile(lsNodename);
                    if (lsNodename == "Package")
                    {
                        foreach (XmlNode loNode1 in loNode.ChildNodes)
                        {
                            string lsNodename1 = "";
                            try
                            {
                                lsNodename1 = loNode1.Name;
                            }
                            catch { }

                            if (lsNodename1 == "appv:Extensions")
                            {
                                writeToLogFile("fixing Identity stuff");
                                foreach (XmlNode loNode2 in loNode1.ChildNodes)
                                {
                                    string lsNodename2 = "";
                                    try
                                    {
                                        lsNodename2 = loNode2.Name;
                                    }
                                    catch { }
                                    if (lsNodename2 == "appv:Extension" && loNode2.Attributes["Category"].Value.ToString() == "AppV.Shortcut")
                                    {
                                        foreach (XmlNode loNode3 in loNode2.ChildNodes)
                                        {
                                            foreach (XmlNode loNode4 in loNode3.ChildNodes)
                                            {


                                                string lsNodename4 = "";
                                                try
                                                {
                                                    lsNodename4 = loNode4.Name;
                                                }
                                                catch { }
                                                if (lsNodename4 == "appv:File")
                                                {
                                                    writeToLogFile("inside file ");
                                                    string lsnewpath = "";
                                                    // AppvStartmenu, with the last matching row winning,
                                                    // moves the link into a Start menu subfolder. For
                                                    // example, [{Common Programs}]\App.lnk with
                                                    // AppvStartmenu Tools becomes [{Common
                                                    // Programs}]\Tools\App.lnk.
                                                    foreach (DataRow loDr in loParameterTable.Rows)
                                                    {
                                                        if (loDr["name"].ToString() == "AppvStartmenu")
                                                        {
                                                            lsnewpath = loDr["value"].ToString();
                                                        }
                                                    }
                                                    if (lsnewpath != "")
                                                    {
                                                        string lspath = loNode4.InnerText;
                                                        try
                                                        {
                                                            lspath = @"[{Common Programs}]\" + lsnewpath + @"\" + Path.GetFileName(lspath);
                                                        }
                                                        catch { }
                                                        writeToLogFile("nowpath is " + lspath);
                                                        loNode4.InnerText = lspath;
                                                    }
                                                    // Applied after AppvStartmenu, and rebuilt from only
                                                    // the file name, so this folder replaces the
                                                    // previous one. Continuing the example, Shop gives
                                                    // [{Common Programs}]\Shop\App.lnk.
                                                    if (lsshopcustomstart != "")
                                                    {
                                                        string lspath = loNode4.InnerText;
                                                        try
                                                        {
                                                            lspath = @"[{Common Programs}]\" + lsshopcustomstart + @"\" + Path.GetFileName(lspath);
                                                        }
                                                        catch { }
                                                        writeToLogFile("nowpath is " + lspath);
                                                        loNode4.InnerText = lspath;
                                                    }
                                                }


                                            }

                                        }
                                    }


                                }
                            }

                        }
                    }
                }
                try
                {
                    System.IO.File.Delete(this.FinalPath + @"\AppxManifest.xml");
                }
                catch { }
                // Saving rewrites the file from the parsed document, so the generated text is
                // replaced by XmlDocument's own serialization.
                xDocument.Save(this.FinalPath + @"\AppxManifest.xml");
            }
            catch (Exception ex)
            {
                writeToLogFile("appxmanifest error " + ex.Message);
            }
            writeToLogFile("donex");

            // StreamMap.xml always has the same content: a primary feature block with LoadAll set
            // and an empty publishing block.
            StringBuilder streamMap = new StringBuilder();
            streamMap.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            streamMap.AppendLine("<StreamMap xmlns=\"http://schemas.microsoft.com/appv/2010/streammap\">");
            streamMap.AppendLine("<FeatureBlock Id=\"PrimaryFeatureBlock\" LoadAll=\"true\" />");
            streamMap.AppendLine("<FeatureBlock Id=\"PublishingFeatureBlock\" />");
            streamMap.AppendLine("</StreamMap>");
            try
            {
                System.IO.File.Delete(this.FinalPath + @"\StreamMap.xml");
            }
            catch { }
            System.IO.File.WriteAllText(this.FinalPath + @"\StreamMap.xml", streamMap.ToString(), Encoding.UTF8); ;

            streamMap = new StringBuilder();
            streamMap.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            streamMap.AppendLine(@"<PackageHistory xmlns=""http://schemas.microsoft.com/appv/2010/PackageHistory"">");
            // Apart from the Time attribute, which is filled from the local clock, every value in
            // this history entry is a constant.
            streamMap.AppendLine(@"<PackageHistoryItem Time=""" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + @".2892583Z"" PackageVersion=""e6b9a668-ed1d-4634-866f-a3779e2ba4b5"" SequencerVersion=""10.0.14393.0"" SequencerUser=""FENTATIA"" SequencingStation=""FENTATIA"" WindowsVersion=""10.0.19042.0"" SystemFolder=""C:\Windows\system32"" WindowsFolder=""C:\Windows"" UserFolder=""C:\Users\Administrator"" SystemType=""1"" Processor=""Motorola 68040"" LastRebootNormal=""0"" TerminalServices=""0"" RemoteSession=""0"" NetFrameworkVersion=""4.0.30319.42000"" IEVersion=""9.11.19041.0"" PackageOSBitness=""64"" PackagingEngine=""Sequencer"" Locale=""de-CH"" InUpgrade=""false"" SaveMode=""eSave"" />");
            streamMap.AppendLine(@"</PackageHistory>");
            try
            {
                System.IO.File.Delete(this.FinalPath + @"\PackageHistory.xml");
            }
            catch { }
            System.IO.File.WriteAllText(this.FinalPath + @"\PackageHistory.xml", streamMap.ToString(), Encoding.UTF8);

            // makeappx packs FinalPath into lsTargetFile using SHA256 hashing. For example,
            // FinalPath C:\f and target C:\o.appv give: pack /v /h SHA256 /d "C:\f" /p "C:\o.appv"
            // /nv.
            string args = "pack /v /h SHA256 /d " + '"' + this.FinalPath + '"' + " /p " + '"' + lsTargetFile + '"' + " /nv";
            writeToLogFile("executing: " + this.makeAppXPath);
            writeToLogFile("parameters: " + args);
            System.Diagnostics.Process pProcess1 = new System.Diagnostics.Process();
            pProcess1.StartInfo.FileName = this.makeAppXPath;
            pProcess1.StartInfo.Arguments = args;
            pProcess1.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            pProcess1.Start();
            // The call blocks until makeappx exits and then returns true, whatever its exit code.
            // The output file is not checked.
            pProcess1.WaitForExit();

            return true;











        }

        /// <summary>
        /// Returns a PowerShell script that installs or removes the .appv package next to it. The
        /// script loads the appvclient module, enables package scripts, and looks for .appv files
        /// in its own folder or in its files subfolder. When exactly one is found it becomes the
        /// package, and the PackageId and VersionId are read out of the AppxManifest.xml inside the
        /// zip. Every action after that sits inside the check that the package file exists.
        /// </summary>
        public static string GetPowershellScript(string lsType)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Try {");
            sb.AppendLine("import-module appvclient");
            sb.AppendLine("}");
            sb.AppendLine("Catch { }");
            sb.AppendLine("Try {");
            sb.AppendLine("Set-AppvClientConfiguration -EnablePackageScripts 1");
            sb.AppendLine("}");
            sb.AppendLine("Catch { }");
            sb.AppendLine("$rootpath = $PSScriptRoot");
            sb.AppendLine("if([System.IO.Directory]::Exists($rootpath + \"\\files\"))");
            sb.AppendLine("{");
            sb.AppendLine("    $rootpath = $rootpath + '\\files'");
            sb.AppendLine("}");
            sb.AppendLine("$arr = [System.IO.Directory]::EnumerateFiles($rootpath,'*.appv','TopDirectoryOnly')");
            sb.AppendLine("$mainpackage = ''");
            sb.AppendLine("");
            sb.AppendLine("if($arr.Count -eq 1)");
            sb.AppendLine("{");
            sb.AppendLine(" $mainpackage = $arr[0]");
            sb.AppendLine("}");
            sb.AppendLine("if($arr.Count -lt 1)");
            sb.AppendLine("{");
            sb.AppendLine(" if($arr[0].Length > $arr[1].Length)");
            sb.AppendLine(" {");
            sb.AppendLine(" $mainpackage = $arr[0]");
            sb.AppendLine(" }");
            sb.AppendLine(" else");
            sb.AppendLine(" {");
            sb.AppendLine(" $mainpackage = $arr[1]");
            sb.AppendLine(" }");
            sb.AppendLine("}");
            sb.AppendLine("$mainpackageid = ''");
            sb.AppendLine("$mainversionid = ''");
            sb.AppendLine("");
            sb.AppendLine("if ([System.IO.File]::Exists($mainpackage))");
            sb.AppendLine("{");
            sb.AppendLine("try");
            sb.AppendLine("{");
            sb.AppendLine("	[Reflection.Assembly]::LoadWithPartialName('System.IO.Compression.FileSystem')");
            sb.AppendLine("	$zipstream = [System.IO.Compression.ZipFile]::OpenRead($mainpackage)");
            sb.AppendLine("");
            sb.AppendLine("    foreach($zippedfile in $zipstream.Entries)");
            sb.AppendLine("    {");
            sb.AppendLine("        if($zippedfile.Name.ToLower() -eq 'appxmanifest.xml')");
            sb.AppendLine("        {");
            sb.AppendLine("            $memorystream = New-Object System.IO.MemoryStream");
            sb.AppendLine("            $file = $zippedfile.Open()");
            sb.AppendLine("            $file.CopyTo($memorystream)");
            sb.AppendLine("            $file.Close");
            sb.AppendLine("            $memorystream.Position=0;");
            sb.AppendLine("            $streamread = New-Object System.IO.StreamReader($memorystream)");
            sb.AppendLine("            $stringstream = $streamread.ReadToEnd()");
            // The IDs are read as fixed 36-character slices after each attribute's opening quote.
            // That matches the length of the GUIDs that SaveToFile writes into Identity.
            sb.AppendLine("            $mainpackageid=$stringstream.Substring($stringstream.IndexOf('appv:PackageId=\"') + 'appv:PackageId=\"'.Length,36)");
            sb.AppendLine("            $mainversionid=$stringstream.Substring($stringstream.IndexOf('appv:VersionId=\"') + 'appv:VersionId=\"'.Length,36)");
            sb.AppendLine("            break;");
            sb.AppendLine("        }");
            sb.AppendLine("    }");
            sb.AppendLine("}");
            sb.AppendLine("catch { }");
            sb.AppendLine("");
            // Any lsType other than "uninstall" produces the install script.
            if (lsType == "uninstall")
            {
                // Uninstall acts on every client package whose Path contains the package file's
                // base name. It stops them globally, unpublishes them both globally and for the
                // current user, and then removes them. Each step is wrapped so that one failing
                // package does not stop the others.
                sb.AppendLine("$pattern = '*' + [System.IO.Path]::GetFileNameWithoutExtension($mainpackage) + '*'");
                sb.AppendLine("$packages = Get-AppvClientPackage -All | Where-Object Path -like $pattern");
                sb.AppendLine("foreach($package in $packages)");
                sb.AppendLine("{");
                sb.AppendLine("    Try {");
                sb.AppendLine("        Stop-AppvClientPackage -PackageId $package.PackageId -VersionId $package.VersionId -Global");
                sb.AppendLine("    }");
                sb.AppendLine("    Catch { }");
                sb.AppendLine("}");
                sb.AppendLine("");
                sb.AppendLine("foreach($package in $packages)");
                sb.AppendLine("{");
                sb.AppendLine("    Try {");
                sb.AppendLine("        Unpublish-AppvClientPackage -PackageId $package.PackageId -VersionId $package.VersionId -Global");
                sb.AppendLine("    }");
                sb.AppendLine("    Catch { }");
                sb.AppendLine("    Try {");
                sb.AppendLine("        Unpublish-AppvClientPackage -PackageId $package.PackageId -VersionId $package.VersionId");
                sb.AppendLine("    }");
                sb.AppendLine("    Catch { }");
                sb.AppendLine("}");
                sb.AppendLine("");
                sb.AppendLine("foreach($package in $packages)");
                sb.AppendLine("{");
                sb.AppendLine("    Try {");
                sb.AppendLine("        Remove-AppvClientPackage -PackageId $package.PackageId -VersionId $package.VersionId");
                sb.AppendLine("    }");
                sb.AppendLine("    Catch { }");
                sb.AppendLine("}");
                sb.AppendLine("}");
            }
            else
            {
                // The first *_DeploymentConfig.xml file beside the package, if there is one, is
                // passed as the dynamic deployment configuration. Otherwise the package is added
                // plainly.
                sb.AppendLine("$deploymentconfig = [string][System.IO.Directory]::EnumerateFiles([System.IO.Path]::GetDirectoryName($mainpackage),'*_DeploymentConfig.xml','TopDirectoryOnly')[0]");
                sb.AppendLine("if ([System.IO.File]::Exists($deploymentconfig))");
                sb.AppendLine("{");
                sb.AppendLine("    try {");
                sb.AppendLine("        Add-AppvClientPackage -Path $mainpackage -DynamicDeploymentConfiguration $deploymentconfig");
                sb.AppendLine("    }");
                sb.AppendLine("    catch { }");
                sb.AppendLine("}");
                sb.AppendLine("else");
                sb.AppendLine("{");
                sb.AppendLine("    try {");
                sb.AppendLine("        Add-AppvClientPackage -Path $mainpackage");
                sb.AppendLine("    }");
                sb.AppendLine("    catch { }");
                sb.AppendLine("}");
                sb.AppendLine("");
                sb.AppendLine("$pattern = '*' + [System.IO.Path]::GetFileNameWithoutExtension($mainpackage) + '*'");
                sb.AppendLine("$userconfig = [string][System.IO.Directory]::EnumerateFiles([System.IO.Path]::GetDirectoryName($mainpackage),'*_UserConfig.xml','TopDirectoryOnly')[0]");
                sb.AppendLine("");
                // After the add, packages are found again by the base-name pattern, then published
                // globally and mounted, so the content is loaded ahead of first launch.
                sb.AppendLine("$mainpackages = Get-AppvClientPackage -All | Where-Object Path -like $pattern");
                sb.AppendLine("foreach($mainpackage in $mainpackages)");
                sb.AppendLine("{");
                sb.AppendLine("    try {");
                sb.AppendLine("        Publish-AppvClientPackage -PackageId $mainpackage.PackageId -VersionId $mainpackage.VersionId -Global");
                sb.AppendLine("    }");
                sb.AppendLine("    catch { }");
                sb.AppendLine("}");
                sb.AppendLine("");
                sb.AppendLine("foreach($mainpackage in $mainpackages)");
                sb.AppendLine("{");
                sb.AppendLine("    Try {");
                sb.AppendLine("        Mount-AppvClientPackage -PackageId $mainpackage.PackageId -VersionId $mainpackage.VersionId");
                sb.AppendLine("    }");
                sb.AppendLine("    Catch { }");
                sb.AppendLine("}");
                sb.AppendLine("}");
                sb.AppendLine("");
            }

            return sb.ToString();



        }
        /// <summary>
        /// Returns the text between the first lsStart and the next lsEnd after it, or "" when the
        /// line is empty or no such pair is found. For example, with "a[b]c", "[" and "]": the
        /// start is found at 1, the index jumps to 2, the end is found at 3, and Substring(2, 1)
        /// returns "b".
        /// </summary>
        private string FindBetween(string lsLine, string lsStart, string lsEnd)
        {
            int lnI = 0;
            int lnPosStart = 0;
            string lsResult = "";
            bool lbStart = false;
            if (lsLine.Length > 0)
            {
                do
                {
                    if (lsLine.Substring(lnI, lsStart.Length) == lsStart)
                    {
                        if (!lbStart)
                        {
                            lnPosStart = lnI;
                            lbStart = true;
                            lnI = lnI + lsStart.Length;
                        }
                    }
                    if (lsLine.Substring(lnI, lsEnd.Length) == lsEnd)
                    {
                        if (lbStart)
                        {
                            lsResult = lsLine.Substring(lnPosStart + lsStart.Length, lnI - lnPosStart - lsStart.Length);
                            break;
                        }
                        else
                        {
                            lbStart = false;
                        }
                    }
                    lnI++;
                } while (lnI < lsLine.Length - lsStart.Length);
            }
            return lsResult;
        }
        /// <summary>
        /// Builds the ProgId table from the ProgIds lists inside AppV.COM extensions. Every child
        /// of a ProgIds element adds one row, even when no name was found, and rows are not
        /// deduplicated. Name, Description and a CommandLine two levels under ShellCommands fill
        /// the row, with the last value of each winning. The icon column stays DBNull.
        /// </summary>
        public DataTable GetProgIds()
        {
            DataTable Result = new DataTable();

            Result = new DataTable();
            Result.Columns.Add("progid", typeof(string));
            Result.Columns.Add("description", typeof(string));
            Result.Columns.Add("icon", typeof(string));
            Result.Columns.Add("command", typeof(string));

            try
            {
                foreach (XElement element in coManifestDocument.Root.Elements())
                {
                    if (element.NodeType == XmlNodeType.Element && element.Name.ToString().EndsWith("Extensions"))
                    {
                        foreach (XElement subElement in element.Elements())
                        {
                            if (subElement.FirstAttribute.Value.ToString() == "AppV.COM")
                            {

                                foreach (XElement subsubElement in subElement.Elements())
                                {

                                    foreach (XElement subsubsubElement in subsubElement.Elements())
                                    {

                                        if (subsubsubElement.ToString().EndsWith("</appv:ProgIds>"))
                                        {
                                            foreach (XElement subsubsubsubElement in subsubsubElement.Elements())
                                            {

                                                string lsProgId = "";
                                                string lsDescription = "";
                                                string lsCommand = "";

                                                foreach (XElement subsubsubsubsubElement in subsubsubsubElement.Elements())
                                                {

                                                    if (subsubsubsubsubElement.ToString().StartsWith("<appv:Name"))
                                                    {
                                                        lsProgId = subsubsubsubsubElement.Value;
                                                    }
                                                    if (subsubsubsubsubElement.ToString().StartsWith("<appv:Description"))
                                                    {
                                                        lsDescription = subsubsubsubsubElement.Value;
                                                    }
                                                    if (subsubsubsubsubElement.ToString().StartsWith("<appv:ShellCommands"))
                                                    {
                                                        foreach (XElement subsubsubsubsubsubElement in subsubsubsubsubElement.Elements())
                                                        {
                                                            foreach (XElement subsubsubsubsubsubsubElement in subsubsubsubsubsubElement.Elements())
                                                            {
                                                                if (subsubsubsubsubsubsubElement.ToString().StartsWith("<appv:CommandLine"))
                                                                {
                                                                    lsCommand = subsubsubsubsubsubsubElement.Value;
                                                                }
                                                            }
                                                        }
                                                    }



                                                }

                                                DataRow loDr = Result.NewRow();
                                                loDr["progid"] = lsProgId;
                                                loDr["description"] = lsDescription;
                                                loDr["command"] = lsCommand;
                                                Result.Rows.Add(loDr);



                                            }

                                        }
                                    }


                                }
                            }


                        }
                    }
                }
            }
            catch (Exception ex) { writeToLogFile("error: " + ex.Message); }
            return Result;
        }

        /// <summary>
        /// Builds the deploy document stored in the inherited Deploy property. Install runs
        /// installappv.ps1 through powershell and writes an Uninstall registry entry named by
        /// UninstallKey. Uninstall runs uninstallappv.ps1 and removes that key, and repair aborts
        /// with exit code 0. These script names are the ones GetAdditionalScripts writes.
        /// </summary>
        public override void CreateDeployXML()
        {
            writeToLogFile("createdeployxml appv real");

            StringBuilder builder = new StringBuilder();
            builder.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            builder.AppendLine("  <metadata>");
            builder.AppendLine("    <productname>" + this.Product + "</productname>");
            builder.AppendLine("    <productversion>" + this.ReleaseName + "</productversion>");
            // UninstallKey stays fixed for the instance, so the productcode and every registry
            // path below name the same key.
            builder.AppendLine("    <productcode>" + this.UninstallKey + "</productcode>");
            builder.AppendLine("    <manufacturer>" + this.Manufacturer + "</manufacturer>");
            builder.AppendLine("    <packager>fentatia</packager>");
            builder.AppendLine("    <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            builder.AppendLine("    <type>appv</type>");
            builder.AppendLine("    <releaseversion>" + ReleaseName + "</releaseversion>");
            if (Languages != "")
            {
                builder.AppendLine("    <languages>" + this.Languages + "</languages>");
            }
            builder.AppendLine("    <architecture>" + this.ArchitectureAsString + "</architecture>");
            if (this.MainInstallFolderx86 != "")
            {
                builder.AppendLine("    <maininstallfolderx86>" + this.MainInstallFolderx86 + "</maininstallfolderx86>");
            }
            if (this.MainInstallFolderx64 != "")
            {
                builder.AppendLine("    <maininstallfolderx64>" + this.MainInstallFolderx64 + "</maininstallfolderx64>");
            }
            if (this.MainInstallExe != "")
            {
                builder.AppendLine("    <maininstallexe>" + this.MainInstallExe + "</maininstallexe>");
            }
            builder.AppendLine("  </metadata>");
            builder.AppendLine("  <install>");
            builder.AppendLine("    <tasks>");
            builder.AppendLine("         <execute path=\"powershell\">");
            builder.AppendLine("           <parameters>");
            builder.AppendLine("             <parameter>-ExecutionPolicy UnRestricted</parameter>");
            builder.AppendLine("             <parameter>-File \".\\installappv.ps1\"</parameter>");
            builder.AppendLine("           </parameters>");
            builder.AppendLine("         </execute>");

            builder.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"DisplayName\" value=\"" + this.Product + " " + Version + "\" type=\"REG_SZ\" />");
            builder.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"DisplayVersion\" value=\"" + this.ReleaseName + "\" type=\"REG_SZ\" />");
            builder.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"Publisher\" value=\"" + this.Manufacturer + "\" type=\"REG_SZ\" />");
            // SystemComponent set to 1 keeps the entry out of the Windows list of installed
            // programs while the other values stay readable by tools.
            builder.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");
            builder.AppendLine("    </tasks>");
            builder.AppendLine("  </install>");
            builder.AppendLine("  <uninstall>");
            builder.AppendLine("    <tasks>");
            builder.AppendLine("         <execute path=\"powershell\">");
            builder.AppendLine("           <parameters>");
            builder.AppendLine("             <parameter>-ExecutionPolicy UnRestricted</parameter>");
            builder.AppendLine("             <parameter>-File \".\\uninstallappv.ps1\"</parameter>");
            builder.AppendLine("           </parameters>");
            builder.AppendLine("         </execute>");
            builder.AppendLine("         <removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\\\" />");
            builder.AppendLine("    </tasks>");
            builder.AppendLine("  </uninstall>");
            builder.AppendLine("  <repair>");
            builder.AppendLine("    <tasks>");
            builder.AppendLine("         <abort exitcode=\"0\" />");
            builder.AppendLine("    </tasks>");
            builder.AppendLine("  </repair>");
            // An initialize section is written only when there are shortcuts. Paths are converted
            // with a fixed "x64", whatever Architecture holds, and arguments are added only when
            // they are not empty.
            if (ShortcutTable.Rows.Count > 0)
            {
                builder.AppendLine("  <initialize>");
                builder.AppendLine("    <tasks>");
                foreach (DataRow loDr in ShortcutTable.Rows)
                {
                    string lsParameters = "path=\"" + ConvertInternalVirtualPathToRealPath(loDr["path"].ToString(), "x64") + "\" destination=\"" + ConvertInternalVirtualPathToRealPath(loDr["destination"].ToString(), "x64") + "\" ";


                    if (loDr["arguments"].ToString() != "")
                    {
                        lsParameters = lsParameters + "arguments=\"" + loDr["arguments"].ToString() + "\" ";
                    }

                    builder.AppendLine("<addshortcut " + lsParameters + " />");
                }

                builder.AppendLine("    </tasks>");
                builder.AppendLine("  </initialize>");
            }




            builder.AppendLine("</deploy>");

            try
            {
                // Deploy is replaced before parsing. If the concatenated text is not valid XML,
                // for example because a product name contains an ampersand, Deploy is left as an
                // empty document and no error is logged.
                Deploy = new XmlDocument();
                Deploy.LoadXml(builder.ToString());
                writeToLogFile("xml loaded sucessfully");
            }
            catch { }
        }

        /// <summary>
        /// Produces the same script text as GetPowershellScript for the same lsType, with the same
        /// package selection, ID extraction and install or uninstall steps.
        /// </summary>
        public static string GetAppVScript(string lsType, DataTable loParameterTable)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Try {");
            sb.AppendLine("import-module appvclient");
            sb.AppendLine("}");
            sb.AppendLine("Catch { }");
            sb.AppendLine("Try {");
            sb.AppendLine("Set-AppvClientConfiguration -EnablePackageScripts 1");
            sb.AppendLine("}");
            sb.AppendLine("Catch { }");
            sb.AppendLine("$rootpath = $PSScriptRoot");
            sb.AppendLine("if([System.IO.Directory]::Exists($rootpath + \"\\files\"))");
            sb.AppendLine("{");
            sb.AppendLine("    $rootpath = $rootpath + '\\files'");
            sb.AppendLine("}");
            sb.AppendLine("$arr = [System.IO.Directory]::EnumerateFiles($rootpath,'*.appv','TopDirectoryOnly')");
            sb.AppendLine("$mainpackage = ''");
            sb.AppendLine("");
            sb.AppendLine("if($arr.Count -eq 1)");
            sb.AppendLine("{");
            sb.AppendLine(" $mainpackage = $arr[0]");
            sb.AppendLine("}");
            sb.AppendLine("if($arr.Count -lt 1)");
            sb.AppendLine("{");
            sb.AppendLine(" if($arr[0].Length > $arr[1].Length)");
            sb.AppendLine(" {");
            sb.AppendLine(" $mainpackage = $arr[0]");
            sb.AppendLine(" }");
            sb.AppendLine(" else");
            sb.AppendLine(" {");
            sb.AppendLine(" $mainpackage = $arr[1]");
            sb.AppendLine(" }");
            sb.AppendLine("}");
            sb.AppendLine("$mainpackageid = ''");
            sb.AppendLine("$mainversionid = ''");
            sb.AppendLine("");
            sb.AppendLine("if ([System.IO.File]::Exists($mainpackage))");
            sb.AppendLine("{");
            sb.AppendLine("try");
            sb.AppendLine("{");
            // Loads the compression assembly so that ZipFile can open the .appv package and read
            // its manifest.
            sb.AppendLine("	[Reflection.Assembly]::LoadWithPartialName('System.IO.Compression.FileSystem')");
            sb.AppendLine("	$zipstream = [System.IO.Compression.ZipFile]::OpenRead($mainpackage)");
            sb.AppendLine("");
            sb.AppendLine("    foreach($zippedfile in $zipstream.Entries)");
            sb.AppendLine("    {");
            sb.AppendLine("        if($zippedfile.Name.ToLower() -eq 'appxmanifest.xml')");
            sb.AppendLine("        {");
            sb.AppendLine("            $memorystream = New-Object System.IO.MemoryStream");
            sb.AppendLine("            $file = $zippedfile.Open()");
            sb.AppendLine("            $file.CopyTo($memorystream)");
            sb.AppendLine("            $file.Close");
            sb.AppendLine("            $memorystream.Position=0;");
            sb.AppendLine("            $streamread = New-Object System.IO.StreamReader($memorystream)");
            sb.AppendLine("            $stringstream = $streamread.ReadToEnd()");
            sb.AppendLine("            $mainpackageid=$stringstream.Substring($stringstream.IndexOf('appv:PackageId=\"') + 'appv:PackageId=\"'.Length,36)");
            sb.AppendLine("            $mainversionid=$stringstream.Substring($stringstream.IndexOf('appv:VersionId=\"') + 'appv:VersionId=\"'.Length,36)");
            sb.AppendLine("            break;");
            sb.AppendLine("        }");
            sb.AppendLine("    }");
            sb.AppendLine("}");
            sb.AppendLine("catch { }");
            sb.AppendLine("");
            // As in GetPowershellScript, only the exact string "uninstall" selects the removal
            // branch. Every other value builds the add, publish and mount sequence.
            if (lsType == "uninstall")
            {
                sb.AppendLine("$pattern = '*' + [System.IO.Path]::GetFileNameWithoutExtension($mainpackage) + '*'");
                sb.AppendLine("$packages = Get-AppvClientPackage -All | Where-Object Path -like $pattern");
                sb.AppendLine("foreach($package in $packages)");
                sb.AppendLine("{");
                sb.AppendLine("    Try {");
                sb.AppendLine("        Stop-AppvClientPackage -PackageId $package.PackageId -VersionId $package.VersionId -Global");
                sb.AppendLine("    }");
                sb.AppendLine("    Catch { }");
                sb.AppendLine("}");
                sb.AppendLine("");
                sb.AppendLine("foreach($package in $packages)");
                sb.AppendLine("{");
                sb.AppendLine("    Try {");
                sb.AppendLine("        Unpublish-AppvClientPackage -PackageId $package.PackageId -VersionId $package.VersionId -Global");
                sb.AppendLine("    }");
                sb.AppendLine("    Catch { }");
                sb.AppendLine("    Try {");
                sb.AppendLine("        Unpublish-AppvClientPackage -PackageId $package.PackageId -VersionId $package.VersionId");
                sb.AppendLine("    }");
                sb.AppendLine("    Catch { }");
                sb.AppendLine("}");
                sb.AppendLine("");
                sb.AppendLine("foreach($package in $packages)");
                sb.AppendLine("{");
                sb.AppendLine("    Try {");
                sb.AppendLine("        Remove-AppvClientPackage -PackageId $package.PackageId -VersionId $package.VersionId");
                sb.AppendLine("    }");
                sb.AppendLine("    Catch { }");
                sb.AppendLine("}");
                sb.AppendLine("}");

            }
            else
            {
                sb.AppendLine("$deploymentconfig = [string][System.IO.Directory]::EnumerateFiles([System.IO.Path]::GetDirectoryName($mainpackage),'*_DeploymentConfig.xml','TopDirectoryOnly')[0]");
                sb.AppendLine("if ([System.IO.File]::Exists($deploymentconfig))");
                sb.AppendLine("{");
                sb.AppendLine("    try {");
                sb.AppendLine("        Add-AppvClientPackage -Path $mainpackage -DynamicDeploymentConfiguration $deploymentconfig");
                sb.AppendLine("    }");
                sb.AppendLine("    catch { }");
                sb.AppendLine("}");
                sb.AppendLine("else");
                sb.AppendLine("{");
                sb.AppendLine("    try {");
                sb.AppendLine("        Add-AppvClientPackage -Path $mainpackage");
                sb.AppendLine("    }");
                sb.AppendLine("    catch { }");
                sb.AppendLine("}");
                sb.AppendLine("");
                sb.AppendLine("$pattern = '*' + [System.IO.Path]::GetFileNameWithoutExtension($mainpackage) + '*'");
                sb.AppendLine("$userconfig = [string][System.IO.Directory]::EnumerateFiles([System.IO.Path]::GetDirectoryName($mainpackage),'*_UserConfig.xml','TopDirectoryOnly')[0]");
                sb.AppendLine("");
                sb.AppendLine("$mainpackages = Get-AppvClientPackage -All | Where-Object Path -like $pattern");
                sb.AppendLine("foreach($mainpackage in $mainpackages)");
                sb.AppendLine("{");
                sb.AppendLine("    try {");
                sb.AppendLine("        Publish-AppvClientPackage -PackageId $mainpackage.PackageId -VersionId $mainpackage.VersionId -Global");
                sb.AppendLine("    }");
                sb.AppendLine("    catch { }");
                sb.AppendLine("}");
                sb.AppendLine("");
                sb.AppendLine("foreach($mainpackage in $mainpackages)");
                sb.AppendLine("{");
                sb.AppendLine("    Try {");
                sb.AppendLine("        Mount-AppvClientPackage -PackageId $mainpackage.PackageId -VersionId $mainpackage.VersionId");
                sb.AppendLine("    }");
                sb.AppendLine("    Catch { }");
                sb.AppendLine("}");
                sb.AppendLine("}");
                sb.AppendLine("");
            }




            return sb.ToString();
        }
    }
}
