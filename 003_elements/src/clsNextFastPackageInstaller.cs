/*
 * Reads and edits Windows Installer packages: tables are loaded into DataTables through the
 * WindowsInstaller.Installer COM object, and install paths, executables, shortcuts, extensions,
 * ProgIds and verbs are derived from them. GetPathOfDirectory and ResolveFormatted do most of that
 * work by walking Directory parent chains and expanding bracketed tokens into environment-variable
 * paths such as %ProgramFiles%\App\. The Get* methods take the tables as arguments and read them
 * by their MSI column names, the shape LoadMSITable produces. SaveToFile copies the uploaded
 * package, applies the wrapper steps to the copy and has msi.dll write the difference to
 * setup.mst.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;

using System.Windows.Forms;
using System.Data;

using ZetaLongPaths;

using System.Text.RegularExpressions;

namespace elements
{
    public partial class clsNextFastPackageInstaller : clsNextFastPackage
    {
        /// <summary>
        /// Path of the package that LoadMSITable, ExtractBinaryFromTable and
        /// ApplyFastWrapperStepsToMSI open. It starts empty, so it has to be set through
        /// MSIFileName first; with an empty path the open fails and those methods log or swallow
        /// the error.
        /// </summary>
        string csMSIFileName = "";
        /// <summary>
        /// Kept for callers through MSTFileName; no method in this class reads it.
        /// </summary>
        string csMSTFileName = "";

        #region "MSI functionality"

        /// <summary>
        /// GenerateTransform is the only method here that calls msi.dll directly. Every other
        /// database access in this class goes through the WindowsInstaller.Installer COM object.
        /// </summary>
        [DllImport("msi.dll", SetLastError = true)]
        static extern uint MsiOpenDatabase(string szDatabasePath, IntPtr phPersist, out IntPtr phDatabase);

        [DllImport("msi.dll", SetLastError = true)]
        static extern uint MsiCloseHandle(IntPtr msiHandle);

        [DllImport("msi.dll", SetLastError = true)]
        static extern uint MsiCreateRecord(uint cParams);

        [DllImport("msi.dll", SetLastError = true)]
        static extern uint MsiDatabaseGenerateTransform(IntPtr hDatabase, IntPtr hDatabaseReference, string szTransformFile, uint iReserved1, uint iReserved2);

        [DllImport("msi.dll", SetLastError = true)]
        static extern uint MsiCreateTransformSummaryInfo(IntPtr hDatabase, IntPtr hDatabaseReference, string szTransformFile, uint errorConditions, uint validations);

        [DllImport("msi.dll", SetLastError = true)]
        static extern UInt32 MsiGetDatabaseState(IntPtr hDatabase);

        #endregion

        /// <summary>
        /// Plain accessor over csMSIFileName. SaveToFile sets it on a separate instance so that
        /// instance works on a temporary copy while this one keeps its own path.
        /// </summary>
        public string MSIFileName
        {
            get
            {
                return csMSIFileName;
            }
            set
            {
                csMSIFileName = value;
            }
        }

        /// <summary>
        /// Plain accessor over csMSTFileName, with no checks on the value.
        /// </summary>
        public string MSTFileName
        {
            get
            {
                return csMSTFileName;
            }
            set
            {
                csMSTFileName = value;
            }
        }

        /// <summary>
        /// Lists the full target path of every File row whose long name ends in ".exe", compared
        /// case-insensitively, in a single "path" column. Each file's Component_ is matched against
        /// the Component table. GetPathOfDirectory turns that component's Directory_ into a folder,
        /// and ResolveFormatted expands any bracketed tokens left in it. Files whose folder
        /// resolves to "" are dropped. An exception ends the scan silently and returns the rows
        /// collected up to that point.
        /// </summary>
        public DataTable GetPublicExe(DataTable loFileTable, DataTable loComponentTable, DataTable loDirectoryTable, DataTable loPropertyTable, DataTable loCustomActionTable, DataTable loFeatureTable, string lsArchitecture)
        {
            DataTable loDataTable = new DataTable();

            loDataTable = new DataTable();
            loDataTable.Columns.Add("path", typeof(string));

            try
            {

                foreach (DataRow loFiles in loFileTable.Rows)
                {
                    // With lbLongFileName true the long half of a "short|long" FileName is used,
                    // so "APP~1.EXE|application.exe" is tested and stored as "application.exe".
                    string lsFileName = ResolveFieldFileName(loFiles["FileName"].ToString(), true, false);
                    if (lsFileName.ToLower().EndsWith(".exe"))
                    {
                        foreach (DataRow loComponents in loComponentTable.Rows)
                        {
                            if (loComponents["Component"].ToString() == loFiles["Component_"].ToString())
                            {
                                string lsPath = GetPathOfDirectory(loComponents["Directory_"].ToString(), lsArchitecture, loDirectoryTable, loCustomActionTable, loPropertyTable);
                                lsPath = ResolveFormatted(lsPath, loFiles["Component_"].ToString(), lsArchitecture, loDirectoryTable, loPropertyTable, loFeatureTable, loComponentTable, loFileTable, loCustomActionTable, true);
                                // A folder that resolves to "" adds no row, so a file whose
                                // directory cannot be traced drops out of the list.
                                if (lsPath != "")
                                {
                                    DataRow loRow = loDataTable.NewRow();
                                    loRow["path"] = lsPath + lsFileName;
                                    loDataTable.Rows.Add(loRow);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return loDataTable;
        }
        /// <summary>
        /// Builds an extension-to-ProgId list from two sources: Registry rows first, then every
        /// Extension table row, with duplicates kept. A Registry row counts when its Root is 0, its
        /// Key is one segment starting with ".", its Name is empty (the key's default value) and
        /// its Value is non-empty. That Value is taken as the ProgId, so Key ".abc" with Value
        /// "Vendor.Doc" gives (".abc", "Vendor.Doc"). A Registry table with no columns, as
        /// LoadMSITable returns for a package without one, makes Select throw, and the empty catch
        /// turns that into no registry rows.
        /// </summary>
        public DataTable GetExtensions(DataTable loRegistryTable, DataTable loExtensionTable, DataTable loProgIdTable, string lsArchitecture, DataTable loComponentTable, DataTable loFileTable, DataTable loDirectoryTable, DataTable loPropertyTable, DataTable loFeatureTable)
        {
            DataTable loDataTable = new DataTable();

            loDataTable = new DataTable();
            loDataTable.Columns.Add("extension", typeof(string));
            loDataTable.Columns.Add("progid", typeof(string));

            //find from registry table first
            try
            {
                foreach (DataRow loRows in loRegistryTable.Select("[Root]=0"))
                {
                    bool lbPossible = true;

                    // All four tests must pass, and any one of them clears lbPossible. For
                    // example, ".abc\shell" fails on the backslash, and a named value under ".abc"
                    // fails on Name.
                    if (!loRows["Key"].ToString().StartsWith(".")) { lbPossible = false; };
                    if (loRows["Key"].ToString().Contains("\\")) { lbPossible = false; };
                    if (loRows["Value"].ToString().Length == 0) { lbPossible = false; };
                    if (loRows["Name"].ToString().Length > 0) { lbPossible = false; };

                    if (lbPossible)
                    {

                        DataRow loRow = loDataTable.NewRow();
                        string lsExtension = loRows["Key"].ToString();
                        // Extension table values usually lack the dot, so "abc" becomes ".abc".
                        // Registry keys already passed the leading-dot test above.
                        if (!lsExtension.StartsWith(".")) { lsExtension = "." + lsExtension; }
                        loRow["extension"] = lsExtension;
                        loRow["progid"] = loRows["Value"].ToString();
                        loDataTable.Rows.Add(loRow);
                    }
                }
            }
            catch
            {
            }


            //find from extension table 
            foreach (DataRow loRows in loExtensionTable.Rows)
            {
                // This pass runs outside any try block, so a missing Extension or ProgId_ column
                // throws to the caller. An Extension table with no rows adds nothing.
                DataRow loRow = loDataTable.NewRow();
                string lsExtension = loRows["Extension"].ToString();
                if (!lsExtension.StartsWith(".")) { lsExtension = "." + lsExtension; }
                loRow["extension"] = lsExtension;
                loRow["progid"] = loRows["ProgId_"].ToString();
                loDataTable.Rows.Add(loRow);
            }

            return loDataTable;
        }

        /// <summary>
        /// Collects shell verbs from Root 0 Registry rows whose Key contains "\shell\" and splits
        /// into exactly four parts. For "Vendor.Doc\shell\open\command", the verb is "open" and the
        /// ProgId is "Vendor.Doc". The row's Value, expanded through ResolveFormatted with the
        /// row's own Component_, becomes the command. Keys like "Vendor.Doc\shell\open" (three
        /// parts) or "Vendor.Doc\shell\open\ddeexec\topic" (five parts) are skipped. Any exception
        /// ends the scan and returns the rows gathered so far.
        /// </summary>
        public DataTable GetVerbs(DataTable loRegistryTable, DataTable loProgIdTable, string lsArchitecture, DataTable loComponentTable, DataTable loFileTable, DataTable loDirectoryTable, DataTable loPropertyTable, DataTable loFeatureTable, DataTable loCustomActionTable)
        {
            DataTable loDataTable = new DataTable();

            loDataTable = new DataTable();
            loDataTable.Columns.Add("verb", typeof(string));
            loDataTable.Columns.Add("command", typeof(string));
            loDataTable.Columns.Add("progid", typeof(string));
            loDataTable.Columns.Add("friendlyname", typeof(string));

            try
            {
                foreach (DataRow loRow in loRegistryTable.Select("[Root]=0"))
                {
                    bool lbVerb = false;

                    // The match ignores case, so "\Shell\" qualifies too. The part count below
                    // then keeps only the four-part form.
                    if (loRow["Key"].ToString().ToLower().Contains("\\shell\\")) { lbVerb = true; }
                    if (lbVerb)
                    {
                        if (loRow["Key"].ToString().Split('\\').Length != 4) { lbVerb = false; }
                    }

                    if (lbVerb)
                    {
                        //split the verb out
                        string lsVerb = "";
                        try
                        {
                            // In the four-part key checked above, index 2 holds the verb and index
                            // 0 holds the ProgId.
                            lsVerb = loRow["Key"].ToString().Split('\\')[2];
                        }
                        catch
                        {

                        }

                        string lsProgId = "";
                        try
                        {
                            lsProgId = loRow["Key"].ToString().Split('\\')[0];
                        }
                        catch
                        {

                        }

                        string lsResolvedCommand = "";
                        // DataRow column lookup by name falls back to a case-insensitive match, so
                        // "value" finds the Registry table's Value column.
                        lsResolvedCommand = ResolveFormatted(loRow["value"].ToString(), loRow["Component_"].ToString(), lsArchitecture, loDirectoryTable, loPropertyTable, loFeatureTable, loComponentTable, loFileTable, loCustomActionTable, true);



                        DataRow loNewRow = loDataTable.NewRow();
                        loNewRow["verb"] = lsVerb;
                        loNewRow["progid"] = lsProgId;
                        loNewRow["command"] = lsResolvedCommand;
                        loDataTable.Rows.Add(loNewRow);
                    }
                }
            }
            catch
            {
            }





            return loDataTable;
        }

        /// <summary>
        /// Builds ProgId rows from two sources. In the Registry pass, a Root 0 row whose Key is one
        /// segment not starting with ".", with empty Name and non-empty Value, is taken as a
        /// ProgId. Its "\DefaultIcon" and "\shell\open\command" subkey rows supply icon and command
        /// through ResolveFormatted, and the last matching row wins. In the ProgId table pass, each
        /// row's command and icon come from the key file of the component that the Extension table
        /// ties to that ProgId. An exception stops only the pass it occurs in, and rows already
        /// added are kept.
        /// </summary>
        public DataTable GetProgIds(DataTable loRegistryTable, DataTable loProgIdTable, DataTable loExtensionTable, DataTable loClassTable, string lsArchitecture, DataTable loComponentTable, DataTable loFileTable, DataTable loDirectoryTable, DataTable loPropertyTable, DataTable loFeatureTable, DataTable loCustomActionTable)
        {
            DataTable loDataTable = new DataTable();

            loDataTable = new DataTable();
            loDataTable.Columns.Add("progid", typeof(string));
            loDataTable.Columns.Add("description", typeof(string));
            loDataTable.Columns.Add("icon", typeof(string));
            loDataTable.Columns.Add("command", typeof(string));
            loDataTable.Columns.Add("clsid", typeof(string));
            loDataTable.Columns.Add("parent", typeof(string));

            //find from registry table first
            try
            {
                foreach (DataRow loRow in loRegistryTable.Select("[Root]=0"))
                {
                    bool lbPossible = true;

                    if (loRow["Key"].ToString().StartsWith(".")) { lbPossible = false; };
                    if (loRow["Key"].ToString().Contains("\\")) { lbPossible = false; };
                    if (loRow["Name"].ToString().Length > 0) { lbPossible = false; };
                    if (loRow["Value"].ToString().Length == 0) { lbPossible = false; };

                    if (lbPossible)
                    {

                        string lsIcon = "";
                        string lsCommand = "";
                        string lsParent = "";

                        // The key is embedded in a DataTable filter expression, so single quotes
                        // are doubled; A'B.Doc becomes 'A''B.Doc' inside the filter.
                        foreach (DataRow loIconRow in loRegistryTable.Select("key='" + loRow["Key"].ToString().Replace("'", "''") + "\\DefaultIcon'"))
                        {
                            lsIcon = ResolveFormatted(loIconRow["value"].ToString(), loIconRow["Component_"].ToString(), lsArchitecture, loDirectoryTable, loPropertyTable, loFeatureTable, loComponentTable, loFileTable, loCustomActionTable, true);
                        }
                        foreach (DataRow loCommandRow in loRegistryTable.Select("key='" + loRow["Key"].ToString().Replace("'", "''") + "\\shell\\open\\command'"))
                        {
                            lsCommand = ResolveFormatted(loCommandRow["value"].ToString(), loCommandRow["Component_"].ToString(), lsArchitecture, loDirectoryTable, loPropertyTable, loFeatureTable, loComponentTable, loFileTable, loCustomActionTable, true);
                        }

                        // An icon that resolves to a path starting with a backslash loses that
                        // first character, so "\app.exe,0" becomes "app.exe,0".
                        if (lsIcon.StartsWith("\\"))
                        {
                            try
                            {
                                lsIcon = lsIcon.Substring(1);
                            }
                            catch
                            {
                            }
                        }

                        DataRow loNewRow = loDataTable.NewRow();
                        loNewRow["progid"] = loRow["Key"].ToString();
                        loNewRow["description"] = loRow["Name"].ToString();
                        loNewRow["icon"] = lsIcon;
                        loNewRow["command"] = lsCommand;
                        loNewRow["parent"] = lsParent;
                        loDataTable.Rows.Add(loNewRow);
                    }
                }
            }
            catch
            {
            }



            //find from prog id table 
            try
            {
                foreach (DataRow loRow in loProgIdTable.Rows)
                {
                    string lsComponent = "";

                    try
                    {
                        // The Extension rows that name this ProgId supply the component. When
                        // several match, the last one's Component_ is used; with none, lsComponent
                        // stays "".
                        foreach (DataRow loFiles in loExtensionTable.Select("ProgId_='" + loRow["progid"].ToString().Replace("'", "''") + "'"))
                        {
                            lsComponent = loFiles["Component_"].ToString();
                        }
                    }
                    catch
                    {
                    }

                    string lsKeyPath = "";
                    string lsDirectory = "";

                    try
                    {
                        // KeyPath, which is the component's key File, and Directory_ come from the
                        // last Component row with that name. An empty lsComponent matches only a
                        // row whose name is itself empty, so both usually stay "".
                        foreach (DataRow loComponentRows in loComponentTable.Rows)
                        {
                            if (loComponentRows["Component"].ToString() == lsComponent)
                            {
                                lsKeyPath = loComponentRows["KeyPath"].ToString();
                                lsDirectory = loComponentRows["Directory_"].ToString();
                            }
                        }
                    }
                    catch
                    {
                    }

                    // Wrapping the KeyPath as "[#key]" sends it through ResolveFormatted's
                    // file-reference branch, which looks the key up in the File table.
                    string lsResolvedKeypath = "[#" + lsKeyPath + "]";
                    lsResolvedKeypath = ResolveFormatted(lsResolvedKeypath, lsComponent, lsArchitecture, loDirectoryTable, loPropertyTable, loFeatureTable, loComponentTable, loFileTable, loCustomActionTable, true);
                    string lsCommand = "";
                    lsCommand = "\"" + GetPathOfDirectory(lsDirectory, lsArchitecture, loDirectoryTable, loCustomActionTable, loPropertyTable) + lsResolvedKeypath + "\" \"%1\"";
                    string lsIcon = "";
                    lsIcon = GetPathOfDirectory(lsDirectory, lsArchitecture, loDirectoryTable, loCustomActionTable, loPropertyTable) + lsResolvedKeypath;

                    


                    DataRow loNewRow = loDataTable.NewRow();
                    loNewRow["progid"] = loRow["ProgId"].ToString();
                    loNewRow["description"] = loRow["Description"].ToString();
                    loNewRow["icon"] = lsIcon;
                    loNewRow["command"] = lsCommand;
                    loNewRow["clsid"] = loRow["Class_"].ToString();
                    loNewRow["parent"] = loRow["ProgId_Parent"].ToString();


                    loDataTable.Rows.Add(loNewRow);
                }
            }
            catch
            {
            }

            return loDataTable;
        }

        /// <summary>
        /// Lists the shortcuts a package creates, one row each with link path, destination,
        /// arguments, working folder and description; iconpath and iconindex are always empty. The
        /// link path is the shortcut's directory plus its long Name plus ".lnk", expanded by
        /// ResolveFormatted. The destination comes either from a File row, when GetFileFromShortcut
        /// yields a key, or from the Target expanded as a formatted string. Desktop shortcuts, rows
        /// with an empty destination and repeats of an earlier destination-and-arguments pair are
        /// left out. Unlike most Get* methods here, exceptions outside the per-field try blocks
        /// reach the caller.
        /// </summary>
        public DataTable GetShortcuts(string lsArchitecture, DataTable loShortcutTable, DataTable loComponentTable, DataTable loFileTable, DataTable loDirectoryTable, DataTable loPropertyTable, DataTable loFeatureTable, DataTable loCustomActionTable, bool lbCleanUp)
        {
            DataTable loDataTable = new DataTable();

            loDataTable.Columns.Add("path", typeof(string));
            loDataTable.Columns.Add("destination", typeof(string));
            loDataTable.Columns.Add("arguments", typeof(string));
            loDataTable.Columns.Add("workdir", typeof(string));
            loDataTable.Columns.Add("iconpath", typeof(string));
            loDataTable.Columns.Add("iconindex", typeof(string));
            loDataTable.Columns.Add("description", typeof(string));


            foreach (DataRow loShortcutRows in loShortcutTable.Rows)
            {
                string lsFile = "";
                string lsTarget = "";
                string lsArgument = "";
                string lsWorkDir = "";
                string lsDescription = "";

                string lsPath = GetPathOfDirectory(loShortcutRows["Directory_"].ToString(), lsArchitecture, loDirectoryTable, loCustomActionTable, loPropertyTable) + ResolveFieldFileName(loShortcutRows["Name"].ToString(), true, false) + ".lnk";
                lsPath = ResolveFormatted(lsPath, loShortcutRows["Component_"].ToString(), lsArchitecture, loDirectoryTable, loPropertyTable, loFeatureTable, loComponentTable, loFileTable, loCustomActionTable, true); 

                // GetFileFromShortcut returns the File key for "[!key]" or "[#key]" targets. For
                // any other target, such as an advertised Feature name, it returns the KeyPath of
                // the shortcut's component. It yields "" only when no such component or KeyPath
                // exists.
                lsFile = GetFileFromShortcut(loShortcutRows["target"].ToString(), loShortcutRows["component_"].ToString(), loComponentTable);
                // Arguments, WkDir and Description are each read in their own try block, so a
                // failure on one leaves that value "" without affecting the rest of the row. An
                // empty WkDir gives "" after a single pass of GetPathOfDirectory's loop.
                try
                {
                    lsArgument = ResolveFormatted(loShortcutRows["Arguments"].ToString(), loShortcutRows["component_"].ToString(), lsArchitecture, loDirectoryTable, loPropertyTable, loFeatureTable, loComponentTable, loFileTable, loCustomActionTable, true);
                }
                catch
                {
                }
                try
                {
                    lsWorkDir = GetPathOfDirectory(loShortcutRows["WkDir"].ToString(), lsArchitecture, loDirectoryTable, loCustomActionTable, loPropertyTable);
                }
                catch
                {
                }
                try
                {
                    lsDescription = loShortcutRows["Description"].ToString();
                }
                catch
                {
                }

                // With no file key, the Target is expanded as a formatted string. For example,
                // "[SystemFolder]notepad.exe" on a non-x64 package becomes
                // "%WINDIR%\System32\notepad.exe".
                if (lsFile == "")
                {
                    lsTarget = ResolveFormatted(loShortcutRows["target"].ToString(), loShortcutRows["component_"].ToString(), lsArchitecture, loDirectoryTable, loPropertyTable, loFeatureTable, loComponentTable, loFileTable, loCustomActionTable, true);
                }
                else
                {
                    lsTarget = "";

                    string lsFileRefComponent = "";
                    // The last File row with that key wins. When none matches, the component, file
                    // name and folder all stay "", so the destination is empty and the row is
                    // dropped below.
                    foreach (DataRow lofiles in loFileTable.Rows)
                    {
                        if (lofiles["File"].ToString() == lsFile)
                        {
                            lsFileRefComponent = lofiles["Component_"].ToString();
                            lsTarget = ResolveFieldFileName(lofiles["FileName"].ToString(), true, false);
                        }
                    }
                    string lsDir = "";
                    foreach (DataRow loComponentRows in loComponentTable.Rows)
                    {
                        if (loComponentRows["Component"].ToString() == lsFileRefComponent)
                        {
                            lsDir = loComponentRows["Directory_"].ToString();
                        }
                    }
                    if (lsDir != "")
                    {
                        string lsNewPath = GetPathOfDirectory(lsDir, lsArchitecture, loDirectoryTable, loCustomActionTable, loPropertyTable);
                        lsNewPath = ResolveFormatted(lsNewPath, lsFileRefComponent, lsArchitecture, loDirectoryTable, loPropertyTable, loFeatureTable, loComponentTable, loFileTable, loCustomActionTable, true);

                        // A folder that does not start with an environment variable is placed
                        // under %ProgramFiles(x86)%, so "Vendor\App\" becomes
                        // "%ProgramFiles(x86)%\Vendor\App\".
                        if (!lsNewPath.StartsWith("%"))
                        {
                            lsNewPath = "%ProgramFiles(x86)%\\" + lsNewPath;
                        }
                        lsTarget = lsNewPath + lsTarget;



                    }
                }


                bool lbUse = true;

                // Only the Directory_ value "DesktopFolder" itself is excluded. A shortcut in a
                // subfolder of the desktop has another Directory_ and is kept.
                if (loShortcutRows["Directory_"].ToString() == "DesktopFolder")
                {
                    lbUse = false;
                }

                // A row is rejected when an earlier one has the same destination and arguments, so
                // two menu links to the same program with the same arguments give one entry: the
                // first in Shortcut table order. Quotes are doubled for the filter expression.
                if (loDataTable.Select("destination='" + lsTarget.Replace("'", "''") + "' and arguments='" + lsArgument.Replace("'", "''") + "'").Length > 0)
                {
                    lbUse = false;
                }

                if (lbUse && lsTarget != "")
                {
                    DataRow loNewRow = loDataTable.NewRow();
                    loNewRow["path"] = lsPath;
                    loNewRow["destination"] = lsTarget;
                    loNewRow["arguments"] = lsArgument;
                    loNewRow["workdir"] = lsWorkDir;
                    loNewRow["iconpath"] = "";
                    loNewRow["iconindex"] = "";
                    loNewRow["description"] = lsDescription;
                    loDataTable.Rows.Add(loNewRow);
                }
            }


            return loDataTable;
        }

        /// <summary>
        /// Turns the File key chosen by GetMainFileForVirtualizationInternal into a full path. The
        /// File row gives Component_ and long name, the Component row gives Directory_, and
        /// GetPathOfDirectory gives the folder; %ProgramFiles(x86)%\ is prefixed when the folder
        /// does not start with "%". This folder is not passed through ResolveFormatted, unlike in
        /// GetMainFolderForVirtualization. Returns "" when no key is chosen or the key's component
        /// has no Directory_.
        /// </summary>
        public string GetMainFileForVirtualization(string lsArchitecture, DataTable loShortcutTable, DataTable loComponentTable, DataTable loFileTable, DataTable loDirectoryTable, DataTable loPropertyTable, DataTable loCustomActionTable)
        {
            string lsFileFromMSI = "";
            string lsPath = "";

            lsFileFromMSI = GetMainFileForVirtualizationInternal(loShortcutTable, loComponentTable, loFileTable, loDirectoryTable);

            if (lsFileFromMSI != "")
            {
                string lsFileRefComponent = "";
                string lsFileName = "";
                // When several File rows share the key, the last one supplies component and name.
                // The same last-match rule applies to the Component scan below.
                foreach (DataRow lofiles in loFileTable.Rows)
                {
                    if (lofiles["File"].ToString() == lsFileFromMSI)
                    {
                        lsFileRefComponent = lofiles["Component_"].ToString();
                        lsFileName = ResolveFieldFileName(lofiles["FileName"].ToString(), true, false);
                    }
                }
                string lsDir = "";
                foreach (DataRow loComponentRows in loComponentTable.Rows)
                {
                    if (loComponentRows["Component"].ToString() == lsFileRefComponent)
                    {
                        lsDir = loComponentRows["Directory_"].ToString();
                    }
                }

                if (lsDir != "")
                {
                    string lsNewPath = GetPathOfDirectory(lsDir, lsArchitecture, loDirectoryTable, loCustomActionTable, loPropertyTable);

                    if (!lsNewPath.StartsWith("%"))
                    {
                        lsNewPath = "%ProgramFiles(x86)%\\" + lsNewPath;
                    }
                    lsPath = lsNewPath + lsFileName;
                }
            }
            return lsPath;
        }

        /// <summary>
        /// Follows the same File, Component, Directory chain as GetMainFileForVirtualization but
        /// returns only the folder. The folder is expanded by ResolveFormatted with the file's
        /// component before the "%" check, so tokens left by GetPathOfDirectory, such as brackets
        /// in a custom action Target, are resolved first. Returns "" when no main file is found or
        /// its component has no directory.
        /// </summary>
        public string GetMainFolderForVirtualization(string lsArchitecture, DataTable loShortcutTable, DataTable loComponentTable, DataTable loFileTable, DataTable loDirectoryTable, DataTable loPropertyTable, DataTable loCustomActionTable, DataTable loFeatureTable)
        {
            string lsFileFromMSI = "";
            string lsPath = "";

            lsFileFromMSI = GetMainFileForVirtualizationInternal(loShortcutTable, loComponentTable, loFileTable, loDirectoryTable);

            if (lsFileFromMSI != "")
            {
                string lsFileRefComponent = "";
                foreach (DataRow lofiles in loFileTable.Rows)
                {
                    if (lofiles["File"].ToString() == lsFileFromMSI)
                    {
                        lsFileRefComponent = lofiles["Component_"].ToString();
                    }
                }
                string lsDir = "";
                foreach (DataRow loComponentRows in loComponentTable.Rows)
                {
                    if (loComponentRows["Component"].ToString() == lsFileRefComponent)
                    {
                        lsDir = loComponentRows["Directory_"].ToString();
                    }
                }

                if (lsDir != "")
                {
                    string lsNewPath = GetPathOfDirectory(lsDir, lsArchitecture, loDirectoryTable, loCustomActionTable, loPropertyTable);
                    lsNewPath = ResolveFormatted(lsNewPath, lsFileRefComponent, lsArchitecture, loDirectoryTable, loPropertyTable, loFeatureTable, loComponentTable, loFileTable, loCustomActionTable, true);

                    if (!lsNewPath.StartsWith("%"))
                    {
                        lsNewPath = "%ProgramFiles(x86)%\\" + lsNewPath;
                    }
                    lsPath = lsNewPath;
                }
            }
            return lsPath;
        }




        /// <summary>
        /// Picks the File key taken as the package's main program, trying four rules in order and
        /// stopping at the first that yields a key. First, the file of a DesktopFolder shortcut,
        /// with the last such row winning. Second, the first shortcut in table order whose file's
        /// long name ends in ".exe". Third, the file of the last shortcut row. Fourth, the last
        /// File row whose long name ends in ".exe". A package with no shortcuts and no .exe files
        /// gets "".
        /// </summary>
        private string GetMainFileForVirtualizationInternal(DataTable loShortcutTable, DataTable loComponentTable, DataTable loFileTable, DataTable loDirectoryTable)
        {
            string lsFileFromMSI = "";

            try
            {
                // The filter compares Directory_ exactly. A Shortcut table without that column
                // makes Select throw, and the empty catch passes control to the next rule.
                foreach (DataRow loShortcutRows in loShortcutTable.Select("Directory_='DesktopFolder'"))
                {
                    lsFileFromMSI = GetFileFromShortcut(loShortcutRows["target"].ToString(), loShortcutRows["component_"].ToString(), loComponentTable);
                }
            }
            catch
            {
            }

            if (lsFileFromMSI == "")
            {
                try
                {
                    foreach (DataRow loShortcutRows in loShortcutTable.Rows)
                    {

                        string lsFileFromThisShortcut = GetFileFromShortcut(loShortcutRows["target"].ToString(), loShortcutRows["component_"].ToString(), loComponentTable);

                        foreach (DataRow lsFileRow in loFileTable.Rows)
                        {
                            // Both conditions must hold: the file key matches the shortcut's file,
                            // and the file's long name ends in ".exe" in any case. The inner break
                            // stops the File scan, and the check below stops the shortcut scan.
                            if ((lsFileRow["file"].ToString() == lsFileFromThisShortcut) && ResolveFieldFileName(lsFileRow["FileName"].ToString(), true, false).ToLower().EndsWith(".exe"))
                            {
                                lsFileFromMSI = lsFileRow["File"].ToString();
                                break;
                            }
                        }

                        if (lsFileFromMSI != "")
                        {
                            break;
                        }
                    }
                }
                catch
                {
                }
            }


            if (lsFileFromMSI == "")
            {
                try
                {
                    foreach (DataRow loShortcutRows in loShortcutTable.Rows)
                    {
                        // Every row overwrites the result, so the value that remains is the last
                        // shortcut's file, even when that is "".
                        lsFileFromMSI = GetFileFromShortcut(loShortcutRows["target"].ToString(), loShortcutRows["component_"].ToString(), loComponentTable);
                    }
                }
                catch
                {
                }
            }


            if (lsFileFromMSI == "")
            {
                try
                {
                    foreach (DataRow lsFileRow in loFileTable.Rows)
                    {
                        // Every matching row overwrites the result, so the last .exe in File table
                        // order is returned.
                        if ((ResolveFieldFileName(lsFileRow["FileName"].ToString(), true, false).ToLower().EndsWith(".exe")))
                        {
                            lsFileFromMSI = lsFileRow["File"].ToString();
                        }
                    }
                }
                catch
                {
                }
            }



            return lsFileFromMSI;
        }

        /// <summary>
        /// Expands an MSI formatted string into a path. If the whole value equals a Feature name,
        /// the result is the path of lsComponent's key file: its folder plus long file name.
        /// Otherwise each bracketed token is handled in turn. "[#key]" or "[!key]" resolves a File
        /// key. Any other token is treated as a directory id through GetPathOfDirectory, which
        /// falls back to a Property of that name. For example, "[INSTALLDIR]app.exe" with
        /// INSTALLDIR resolving to "%ProgramFiles%\Vendor\" gives "%ProgramFiles%\Vendor\app.exe".
        /// </summary>
        public string ResolveFormatted(string lsValue, string lsComponent, string lsArchitecture, DataTable loDirectoryTable, DataTable loPropertyTable, DataTable loFeatureTable, DataTable loComponentTable, DataTable loFileTable, DataTable loCustomActionTable, bool lbFirstRun)
        {
            string lsResolved = lsValue;
            string pattern = @"\[(.*?)\]";
            bool lbRecursiveResolveDone = false;

            // The Feature test compares the whole value, not a token inside it. Any match sets
            // lbRecursiveResolveDone, which skips the token loop below.
            foreach (DataRow loRow in loFeatureTable.Rows)
            {
                if (loRow["feature"].ToString() == lsValue)
                {
                    foreach (DataRow loComponentRow in loComponentTable.Rows)
                    {
                        if (loComponentRow["component"].ToString() == lsComponent)
                        {
                            foreach (DataRow loFileRow in loFileTable.Rows)
                            {
                                if (loFileRow["file"].ToString() == loComponentRow["keypath"].ToString())
                                {
                                    lsResolved = GetPathOfDirectory(loComponentRow["directory_"].ToString(), lsArchitecture, loDirectoryTable, loCustomActionTable, loPropertyTable) + ResolveFieldFileName(loFileRow["filename"].ToString(), true, false);

                                    // Folder and file parts can meet as "\\", so doubled
                                    // backslashes are collapsed to one.
                                    lsResolved = lsResolved.Replace("\\\\", "\\");
                                    lbRecursiveResolveDone = true;
                                }
                            }
                        }
                    }
                }
            }

            //dirty hack for php and other environment variables using the brackets.
            if (!lbRecursiveResolveDone)
            {
                // The pattern is non-greedy, so "[A]x[B]" yields "[A]" and then "[B]" rather than
                // one match spanning both. A value without brackets gives a failed match with an
                // empty Value, which the body skips, and NextMatch then ends the loop.
                Match m = Regex.Match(lsValue, pattern);
                do
                {
                    string lsOutsideExpression = "";

                    // Both brackets are stripped, so "[INSTALLDIR]" becomes the id "INSTALLDIR"
                    // and "[#app.exe]" becomes "#app.exe".
                    string lsFastWrapperExpression = m.Value.ToString().Replace("[", "").Replace("]", "");

                    if (lsFastWrapperExpression != "")
                    {
                        //some kind of registered file replacement
                        if (lsFastWrapperExpression.StartsWith("!") || lsFastWrapperExpression.StartsWith("#"))
                        {
                            string lsComponentRef = "";
                            string lsFilename = "";
                            foreach (DataRow loRow in loFileTable.Rows)
                            {
                                if (loRow["file"].ToString() == lsFastWrapperExpression.Substring(1))
                                {
                                    lsComponentRef = loRow["component_"].ToString();
                                    lsFilename = ResolveFieldFileName(loRow["filename"].ToString(), true, false);
                                    break;
                                }
                            }

                            if (lsComponent != "")
                            {
                                foreach (DataRow loComponentRow in loComponentTable.Rows)
                                {
                                    if (loComponentRow["component"].ToString() == lsComponentRef)
                                    {
                                        // The resulting file path replaces lsResolved as a whole
                                        // rather than only the bracketed token, and the component
                                        // loop stops at its first match.
                                        lsResolved = GetPathOfDirectory(lsOutsideExpression, loComponentRow["directory_"].ToString(), loDirectoryTable, loCustomActionTable, loPropertyTable) + lsFilename;
                                        lsResolved = lsResolved.Replace("\\\\", "\\");
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The token is replaced by whatever GetPathOfDirectory returns, so an
                            // id that matches no directory, reserved folder or property is
                            // replaced with an empty string.
                            lsOutsideExpression = GetPathOfDirectory(lsFastWrapperExpression, lsArchitecture, loDirectoryTable, loCustomActionTable, loPropertyTable);
                            try
                            {
                                lsResolved = lsResolved.Replace("[" + lsFastWrapperExpression + "]", lsOutsideExpression);
                            }
                            catch
                            {
                            }

                            if (lsOutsideExpression == "")
                            {
                                foreach (DataRow loRow in loPropertyTable.Rows)
                                {
                                    if (loRow["Property"].ToString() == lsFastWrapperExpression)
                                    {
                                        lsResolved = lsResolved.Replace("[" + lsFastWrapperExpression + "]", loRow["Value"].ToString());
                                    }
                                }
                            }
                        }

                        // Doubled backslashes are collapsed after every token. For example,
                        // "[INSTALLDIR]\app.exe" with a folder ending in "\" keeps a single
                        // separator.
                        lsResolved = lsResolved.Replace("\\\\", "\\");
                    }
                    m = m.NextMatch();
                } while (m.Success);
            }

            // Only the first call recurses, and it passes lbFirstRun false, so at most one more
            // pass runs. That resolves one level of nesting, such as a property whose value is
            // itself "[ProgramFilesFolder]Vendor"; deeper nesting keeps its brackets.
            if (lbFirstRun && (lsResolved.Contains("[")))
            {
                lsResolved = ResolveFormatted(lsResolved, lsComponent, lsArchitecture, loDirectoryTable, loPropertyTable, loFeatureTable, loComponentTable, loFileTable, loCustomActionTable, false);
            }

            return lsResolved;
        }

        /// <summary>
        /// Picks one part of an MSI name field. ":" splits the target and source sides of a
        /// DefaultDir: lbAdminPath keeps the source side after the colon, otherwise the target side
        /// before it is kept. "|" then splits short and long names: lbLongFileName keeps the part
        /// after the bar, otherwise the part before it. "PROGRA~1|Program Files:SRC~1|Source" gives
        /// "Program Files" for (true, false) and "Source" for (true, true). Only the first ":" and
        /// first "|" count.
        /// </summary>
        public string ResolveFieldFileName(string lsValue, bool lbLongFileName, bool lbAdminPath)
        {
            string lsFileName = lsValue;

            if (lsFileName.Contains(":"))
            {
                if (lbAdminPath)
                {
                    lsFileName = lsFileName.Substring(lsFileName.IndexOf(Convert.ToChar(":")) + 1);
                }
                else
                {
                    lsFileName = lsFileName.Substring(0, lsFileName.IndexOf(Convert.ToChar(":")));
                }
            }

            if (lsFileName.Contains("|"))
            {
                if (lbLongFileName)
                {
                    lsFileName = lsFileName.Substring(lsFileName.IndexOf("|") + 1);
                }
                else
                {
                    lsFileName = lsFileName.Substring(0, lsFileName.IndexOf("|"));
                }
            }
            // A lone "." is returned as "". GetPathOfDirectory's default case then adds only a
            // backslash, which its collapse of doubled backslashes removes.
            if (lsFileName == ".")
            {
                lsFileName = "";
            }
            return lsFileName;
        }

        /// <summary>
        /// Gets the File key a Shortcut Target points at. "[!key]" and "[#key]" lose their first
        /// two characters and every "]", so "[#app.exe]" gives "app.exe". Any other Target, such as
        /// an advertised Feature name or a formatted path, is answered with the KeyPath of the
        /// shortcut's own component, taken from the last matching Component row. Returns "" when
        /// none is found.
        /// </summary>
        private string GetFileFromShortcut(string lsTarget, string lsComponent, DataTable loComponentTable)
        {
            string lsReturn = "";

            if (lsTarget.StartsWith("[!"))
            {
                try
                {
                    lsReturn = lsTarget.Substring(2).Replace("]", "");
                }
                catch
                {
                }
            }
            else if (lsTarget.StartsWith("[#"))
            {
                try
                {
                    lsReturn = lsTarget.Substring(2).Replace("]", "");
                }
                catch
                {
                }
            }
            else
            {
                foreach (DataRow loComponentRow in loComponentTable.Rows)
                {
                    if (loComponentRow["Component"].ToString() == lsComponent)
                    {
                        lsReturn = loComponentRow["KeyPath"].ToString();
                    }
                }
            }

            return lsReturn;
        }

        /// <summary>
        /// Builds a folder path from the source side of each DefaultDir, walking Directory_Parent
        /// upward and adding each segment with a trailing backslash. The walk stops at an empty
        /// parent, at TARGETDIR, at a missing row or after 100 steps, and TARGETDIR's own
        /// DefaultDir is never added. For example, INSTALLDIR "App:AppSrc" under "Vendor" under
        /// TARGETDIR gives "Vendor\AppSrc\". An empty Directory table gives "".
        /// </summary>
        public string GetAdminPath(string lsDirectory, DataTable loDirectoryTable)
        {
            string lsDir = "";

            // This sets CaseSensitive on the caller's table, so it also affects later Select calls
            // on that same table. GetPathOfDirectory and GetAdminPathOfDirectory set it in the
            // same way.
            loDirectoryTable.CaseSensitive = true;
            int liRetries;
            if (loDirectoryTable.Rows.Count > 0)
            {
                DataRow[] drRow;
                string lsCurrentDir = lsDirectory;
                bool lbEndTrigger = false;
                // The 100-step cap ends the walk if Directory_Parent links form a cycle.
                liRetries = 0;
                do
                {
                    liRetries++;
                    drRow = loDirectoryTable.Select("Directory='" + lsCurrentDir + "'");

                    if (drRow.Length != 0)
                    {
                        lsDir = ResolveFieldFileName(drRow[0]["DefaultDir"].ToString(), true, true) + "\\" + lsDir;
                        lsCurrentDir = drRow[0]["Directory_Parent"].ToString();
                    }
                    else
                    {
                        lbEndTrigger = true;
                    }
                }
                while (lsCurrentDir != "" && lsCurrentDir != "TARGETDIR" && lbEndTrigger == false && liRetries < 100);
            }

            return lsDir;

        }


        /// <summary>
        /// Turns a Directory id into a folder path by walking Directory_Parent links upward and
        /// adding segments in front. Each step tries four sources in order: a custom action row of
        /// Type 307 whose Source is the current id, the id's Directory row, a reserved folder name,
        /// and then a Property of that name. With x64, INSTALLDIR "APP|App" under "Vendor" under
        /// ProgramFilesFolder gives "App\", then "Vendor\App\", then
        /// "%ProgramFiles(x86)%\Vendor\App\", and the walk stops. An empty Directory table gives ""
        /// without any lookup.
        /// </summary>
        public string GetPathOfDirectory(string lsDirectory, string lsArchitecture, DataTable loDirectoryTable, DataTable loCustomActionTable, DataTable loPropertyTable)
        {
            string lsDir = "";

            loDirectoryTable.CaseSensitive = true;
            int liRetries;
            if (loDirectoryTable.Rows.Count > 0)
            {
                DataRow[] drRow;
                string lsCurrentDir = lsDirectory;
                bool lbEndTrigger = false;

                liRetries = 0;
                do
                {
                    bool lbResolved = false;

                    liRetries++;


                    try
                    {
                        // A Type 307 row whose Source equals the current id supplies its Target
                        // plus "\" as the whole path, dropping segments gathered so far. It also
                        // ends the walk by clearing lsCurrentDir. A table without those columns
                        // falls into the empty catch, and the walk goes on with the Directory
                        // table.
                        drRow = loCustomActionTable.Select("Type='307'");
                        foreach (DataRow customactiondr in drRow)
                        {
                            if (customactiondr["Source"].ToString() == lsCurrentDir)
                            {
                                lsDir = customactiondr["Target"].ToString() + @"\";
                                lsCurrentDir = "";
                                lbResolved = true;
                                break;

                            }
                        }
                    }
                    catch
                    {
                    }


                    if (lbResolved == false)
                    {
                        drRow = loDirectoryTable.Select("Directory='" + lsCurrentDir + "'");

                        string lsReservedMSI = ResolveReservedMSIDirectory(lsDirectory, lsArchitecture);
                        if (drRow.Length != 0)
                        {
                            lbResolved = true;

                            // Well-known folder ids become environment-variable roots. With
                            // lsArchitecture "x64" in any case, ProgramFilesFolder,
                            // CommonFilesFolder and SystemFolder map to their x86 locations;
                            // otherwise they map to the plain ones. Cases that set lbEndTrigger
                            // stop the walk there. AppDataFolder, CommonAppDataFolder,
                            // CommonFilesFolder, FontsFolder, LocalAppDataFolder and
                            // CommonFiles64Folder do not set it, so the walk goes on through their
                            // Directory_Parent.
                            switch (drRow[0]["Directory"].ToString())
                            {
                                case "AppDataFolder":
                                    lsDir = "%APPDATA%\\" + lsDir;
                                    break;
                                case "CommonAppDataFolder":
                                    lsDir = "%ProgramData%\\" + lsDir;
                                    break;
                                case "CommonFilesFolder":

                                    if (lsArchitecture.ToLower() == "x64")
                                    {
                                        lsDir = "%CommonProgramFiles(x86)%\\" + lsDir;
                                    }
                                    else
                                    {
                                        lsDir = "%CommonProgramFiles%\\" + lsDir;
                                    }


                                    break;
                                case "FontsFolder":
                                    lsDir = "%WINDIR%\\Fonts\\" + lsDir;
                                    break;
                                case "LocalAppDataFolder":
                                    lsDir = "%LOCALAPPDATA%\\" + lsDir;
                                    break;
                                case "CommonFiles64Folder":
                                    lsDir = "%CommonFiles64Folder%\\" + lsDir;
                                    break;
                                case "System64Folder":
                                    lsDir = "%WINDIR%\\System32\\" + lsDir;
                                    lbEndTrigger = true;
                                    break;
                                case "SystemFolder":
                                    if (lsArchitecture.ToLower() == "x64")
                                    {

                                        lsDir = "%WINDIR%\\SysWOW64\\" + lsDir;
                                    }
                                    else
                                    {
                                        lsDir = "%WINDIR%\\System32\\" + lsDir;
                                    }
                                    lbEndTrigger = true;
                                    break;
                                case "ProgramFilesFolder":
                                    if (lsArchitecture.ToLower() == "x64")
                                    {
                                        lsDir = "%ProgramFiles(x86)%\\" + lsDir;
                                    }
                                    else
                                    {
                                        lsDir = "%ProgramFiles%\\" + lsDir;
                                    }
                                    lbEndTrigger = true;
                                    break;
                                case "WindowsFolder":
                                    lsDir = "%WINDIR%\\" + lsDir;
                                    lbEndTrigger = true;
                                    break;
                                case "ProgramFiles64Folder":
                                    lsDir = "%ProgramFiles%\\" + lsDir;
                                    lbEndTrigger = true;
                                    break;
                                case "ProgramMenuFolder":
                                    lsDir = "%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\\" + lsDir;
                                    lbEndTrigger = true;
                                    break;
                                case "StartMenuFolder":
                                    lsDir = "%ProgramData%\\Microsoft\\Windows\\Start Menu\\" + lsDir;
                                    lbEndTrigger = true;
                                    break;
                                case "DesktopFolder":
                                    lsDir = "%PUBLIC%\\Desktop\\" + lsDir;
                                    lbEndTrigger = true;
                                    break;
                                default:
                                    // Any other id adds the long target name of its DefaultDir, so
                                    // "VENDO~1|Vendor:Src" adds "Vendor\".
                                    string lsResolvedPath = ResolveFieldFileName(drRow[0]["DefaultDir"].ToString(), true, false);
                                    if (lsResolvedPath != ".")
                                    {
                                        lsDir = lsResolvedPath + "\\" + lsDir;
                                    }
                                    break;

                            }
                            // The parent is taken after every matched row. When it is "" or
                            // TARGETDIR, the loop condition ends the walk before TARGETDIR's own
                            // row is read.
                            lsCurrentDir = drRow[0]["Directory_Parent"].ToString();
                        }
                        else if (lsReservedMSI != "")
                        {

                            // With no Directory row, a reserved folder name maps straight to its
                            // root and ends the walk. For example, a DesktopFolder id absent from
                            // the table gives "%PUBLIC%\Desktop\".
                            lsCurrentDir = "";
                            lsDir = lsReservedMSI;
                            lbResolved = true;

                        }
                    }

                    if (lbResolved == false)
                    {
                        // A Property value replaces the collected path. lsCurrentDir is not
                        // changed on this path, so the 100-step cap is what ends the loop in this
                        // case.
                        DataRow[] drPropertyRow = loPropertyTable.Select("Property='" + lsCurrentDir + "'");
                        if (drPropertyRow.Length != 0)
                        {
                            lsDir = drPropertyRow[0]["Value"].ToString();
                        }
                    }
                }

                while (lsCurrentDir != "" && lsCurrentDir != "TARGETDIR" && lbEndTrigger == false && liRetries < 100);
            }

            // The remaining steps tidy the result: a leading ".\" is removed, a trailing backslash
            // after "@" is trimmed, doubled backslashes become single, and a path starting with
            // "\" gets "c:" in front, so "\Vendor\App\" becomes "c:\Vendor\App\".
            if (lsDir.StartsWith(".\\"))
            {
                lsDir = lsDir.Substring(2);
            }

            if (lsDir.EndsWith("@\\"))
            {
                lsDir = lsDir.Substring(0, lsDir.Length - 1);
            }

            if (lsDir.Contains("\\\\"))
            {
                lsDir = lsDir.Replace("\\\\", "\\");
            }

            if (lsDir.StartsWith("\\"))
            {
                lsDir = "c:" + lsDir;
            }

            return lsDir;

        }

        /// <summary>
        /// Maps a reserved folder name straight to its root, using the same table and x64 rules as
        /// GetPathOfDirectory's switch. lsDir is still "" when each case runs, so the result is
        /// only the root, e.g. "%APPDATA%\". The match is case-sensitive, and any other name,
        /// including ids defined only in a package's Directory table, gives "".
        /// </summary>
        private string ResolveReservedMSIDirectory(string lsDirectory, string lsArchitecture)
        {
            string lsDir = "";
            switch (lsDirectory)
            {
                case "AppDataFolder":
                    lsDir = "%APPDATA%\\" + lsDir;
                    break;
                case "CommonAppDataFolder":
                    lsDir = "%ProgramData%\\" + lsDir;
                    break;
                case "CommonFilesFolder":

                    if (lsArchitecture.ToLower() == "x64")
                    {
                        lsDir = "%CommonProgramFiles(x86)%\\" + lsDir;
                    }
                    else
                    {
                        lsDir = "%CommonProgramFiles%\\" + lsDir;
                    }


                    break;
                case "FontsFolder":
                    lsDir = "%WINDIR%\\Fonts\\" + lsDir;
                    break;
                case "LocalAppDataFolder":
                    lsDir = "%LOCALAPPDATA%\\" + lsDir;
                    break;
                case "CommonFiles64Folder":
                    lsDir = "%CommonFiles64Folder%\\" + lsDir;
                    break;
                case "System64Folder":
                    lsDir = "%WINDIR%\\System32\\" + lsDir;
                    break;
                case "SystemFolder":
                    if (lsArchitecture.ToLower() == "x64")
                    {
                        lsDir = "%WINDIR%\\SysWOW64\\" + lsDir;
                    }
                    else
                    {
                        lsDir = "%WINDIR%\\System32\\" + lsDir;
                    }
                    break;
                case "ProgramFilesFolder":
                    if (lsArchitecture.ToLower() == "x64")
                    {
                        lsDir = "%ProgramFiles(x86)%\\" + lsDir;
                    }
                    else
                    {
                        lsDir = "%ProgramFiles%\\" + lsDir;
                    }
                    break;
                case "WindowsFolder":
                    lsDir = "%WINDIR%\\" + lsDir;
                    break;
                case "ProgramFiles64Folder":
                    lsDir = "%ProgramFiles%\\" + lsDir;
                    break;
                case "ProgramMenuFolder":
                    lsDir = "%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\\" + lsDir;
                    break;
                case "StartMenuFolder":
                    lsDir = "%ProgramData%\\Microsoft\\Windows\\Start Menu\\" + lsDir;
                    break;
                case "DesktopFolder":
                    lsDir = "%PUBLIC%\\Desktop\\" + lsDir;
                    break;

            }
            return lsDir;
        }

        /// <summary>
        /// Builds the source-side path like GetAdminPath. A missing Directory row ends the walk
        /// through break, and a leading ".\" is removed from the result. The same 100-step cap
        /// bounds the walk, and the caller's table is set to case-sensitive.
        /// </summary>
        private string GetAdminPathOfDirectory(string lsDirectory, DataTable loDirectoryTable)
        {
            string lsDir = "";

            loDirectoryTable.CaseSensitive = true;
            int liRetries;
            if (loDirectoryTable.Rows.Count > 0)
            {
                DataRow[] drRow;
                string lsCurrentDir = lsDirectory;

                liRetries = 0;
                do
                {
                    liRetries++;
                    drRow = loDirectoryTable.Select("Directory='" + lsCurrentDir + "'");

                    if (drRow.Length == 0)
                    {
                        break;
                    }

                    string lsDefault = ResolveFieldFileName(drRow[0]["DefaultDir"].ToString(), true, true);
                    if (lsDefault != ".")
                    {
                        lsDir = lsDefault + "\\" + lsDir;
                    }
                    lsCurrentDir = drRow[0]["Directory_Parent"].ToString();

                }
                while (lsCurrentDir != "" && lsCurrentDir != "TARGETDIR" && liRetries < 100);
            }


            if (lsDir.StartsWith(".\\"))
            {
                lsDir = lsDir.Substring(2);
            }

            return lsDir;
        }

        /// <summary>
        /// Writes the stream held in column 2 of the row whose Name equals lsName, in table lsTable
        /// of MSIFileName, to lsTargetFile, replacing any existing file. The name is passed as a
        /// view parameter, so it needs no quoting; the table name is placed between backticks. With
        /// no matching row nothing is written and no file is created. Any COM or file error is
        /// logged through writeToLogFile and not rethrown.
        /// </summary>
        public void ExtractBinaryFromTable(string lsTable, string lsName, string lsTargetFile)
        {
            string lsMSIFile = csMSIFileName;

            Type loType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
            try
            {
                dynamic loInstaller = Activator.CreateInstance(loType);

                dynamic loDataBase = loInstaller.OpenDatabase(lsMSIFile, 0);// open MSI read only

                dynamic loView = loDataBase.OpenView("SELECT * FROM `" + lsTable + "` WHERE `Name`=?");
                dynamic loParameters = loInstaller.CreateRecord(1);
                loParameters.set_StringData(1, lsName);
                loView.Execute(loParameters);

                dynamic loRecord = loView.Fetch();
                if (loRecord != null)
                {
                    // get_DataSize gives the stream's length in bytes. Using it as the read size
                    // lets a single ReadStream call return the whole stream.
                    int bytes = loRecord.get_DataSize(2);

                    String mao;


                    //remember, we can only call Readstream ONCE on a record, and then we lose access to all field columns (_streams bug in Windows Installer);
                    mao = loRecord.ReadStream(2, bytes, WindowsInstaller.MsiReadStream.msiReadStreamAnsi);


                    StreamWriter lofile = new StreamWriter(lsTargetFile, false);
                    lofile.Write(mao);
                    lofile.Flush();
                    lofile.Close();

                }

                loRecord = null;
                loView.Close();

                // The view is closed and released before the database. Each later step sits in its
                // own try block, so a failure in one still lets the next run.
                Marshal.FinalReleaseComObject(loView);
                try
                {
                    loDataBase.Commit();
                }
                catch
                { }
                try
                {
                    Marshal.FinalReleaseComObject(loDataBase);
                }
                catch
                { }
                try
                {
                    loDataBase = null;
                }
                catch
                { }
            }
            catch (Exception ex)
            {
                writeToLogFile(ex.Message);

            }

        }

        /// <summary>
        /// Applies the transform lsTransformname directly to the package lsFileName, changing that
        /// file in place. msiTransformErrorNone suppresses no transform error, so a mismatching
        /// transform throws. Only the releases are guarded, so failures in opening, applying or
        /// committing reach the caller. Without the Commit call the applied changes would not be
        /// written to disk.
        /// </summary>
        public static void MergeTransformWithMSI(string lsFileName, string lsTransformname)
        {
            Type loType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
            dynamic loInstaller = Activator.CreateInstance(loType);

            dynamic loDataBase = loInstaller.OpenDatabase(lsFileName, 2);// open MSI for writing

            loDataBase.ApplyTransform(lsTransformname, WindowsInstaller.MsiTransformError.msiTransformErrorNone);



            loDataBase.Commit();
            try
            {
                Marshal.FinalReleaseComObject(loDataBase);
            }
            catch
            { }
            loDataBase = null;

            try
            {
                Marshal.FinalReleaseComObject(loDataBase);
            }
            catch
            { }

        }
        /// <summary>
        /// Writes to lsOutputFile a transform holding the differences between lsOriginalFile and
        /// lsTransformedFile. It first stamps the transformed file with a new RevisionNumber, an
        /// upper-case GUID in braces, through WriteSummary, which has committed and released its
        /// own database object before the raw handles are opened here. Errors are logged at both
        /// try levels and never thrown, and the last log lines report whether the output file
        /// exists.
        /// </summary>
        public void GenerateTransform(string lsOriginalFile, string lsTransformedFile, string lsOutputFile)
        {
            writeToLogFile("generate mstfile " + lsOutputFile);
            writeToLogFile("original filename is " + lsOriginalFile);
            writeToLogFile("transfor filename is " + lsTransformedFile);

            try
            {

                WriteSummary(lsTransformedFile, "RevisionNumber", "{" + Guid.NewGuid().ToString().ToUpper() + "}");

                IntPtr lhModifiedDatabaseHandle = IntPtr.Zero;
                IntPtr lhOriginalDatabsHandle = IntPtr.Zero;

                try
                {
                    uint liMSIResult;

                    // A zero persist value opens both databases in read-only mode, the same mode
                    // the COM calls elsewhere label "read only" with 0.
                    IntPtr lphPersist = new IntPtr(0);

                    writeToLogFile("starting mst creation");

                    liMSIResult = MsiOpenDatabase(lsTransformedFile, lphPersist, out lhModifiedDatabaseHandle);
                    writeToLogFile("starting mst creation s " + lhModifiedDatabaseHandle.ToString());

                    liMSIResult = MsiGetDatabaseState(lhModifiedDatabaseHandle);
                    writeToLogFile("starting mst creation t " + lhModifiedDatabaseHandle.ToString());

                    liMSIResult = MsiOpenDatabase(lsOriginalFile, lphPersist, out lhOriginalDatabsHandle);
                    writeToLogFile("starting mst creation o " + lhOriginalDatabsHandle.ToString());

                    liMSIResult = MsiGetDatabaseState(lhOriginalDatabsHandle);

                    // The transform is generated only when both opens produced a handle. Otherwise
                    // only the close calls and the existence log run.
                    if (lhModifiedDatabaseHandle != IntPtr.Zero && lhOriginalDatabsHandle != IntPtr.Zero)
                    {
                        writeToLogFile("mModifiedDatabaseHandle " + lhModifiedDatabaseHandle.ToString());
                        writeToLogFile("mOriginalDatabaseHandle " + lhOriginalDatabsHandle.ToString());
                        writeToLogFile("now generating transform " + lsOutputFile);


                        // The modified package is the base database and the original is the
                        // reference. The transform therefore records what turns the original into
                        // the modified package.
                        liMSIResult = MsiDatabaseGenerateTransform(lhModifiedDatabaseHandle, lhOriginalDatabsHandle, lsOutputFile, 0, 0);
                        writeToLogFile("result is " + liMSIResult.ToString());

                        writeToLogFile("now generating MsiCreateTransformSummaryInfo " + lsOutputFile);

                        // This adds a summary stream to the transform file just written, passing 0
                        // for both the error-condition and validation flags. Its result code is
                        // stored but not logged.
                        liMSIResult = MsiCreateTransformSummaryInfo(lhModifiedDatabaseHandle, lhOriginalDatabsHandle, lsOutputFile, 0, 0);


                    }
                }
                catch (Exception ex)
                {
                    writeToLogFile("error transform " + ex.Message);
                }
                finally
                {
                    // Both handles are closed even when an open failed and the handle is still
                    // IntPtr.Zero.
                    MsiCloseHandle(lhOriginalDatabsHandle);
                    MsiCloseHandle(lhModifiedDatabaseHandle);
                }
            }
            catch (Exception ex)
            {
                writeToLogFile("error " + ex.Message);
            }
            writeToLogFile("transfor filename exists " + lsOutputFile);
            if (File.Exists(lsOutputFile))
            {
                writeToLogFile("transfor filename exists yes");
            }
            else
            {
                writeToLogFile("transfor filename exists no");
            }


        }

        /// <summary>
        /// Applies the wrapper step rows (type, name, parameter0, parameter1) to MSIFileName:
        /// msistep runs the SQL in parameter0, msipropertychange sets property name to
        /// parameter1, msipropertydelete removes property name, binaryfile puts the file
        /// parameter1 into the Binary table row name, msisummarychange sets summary property
        /// name to parameter1. With lbSummaryOnly only the summary rows run: a transform does not
        /// carry summary information, so they are applied to the package itself as well.
        /// Failures are logged; the remaining rows still run.
        /// </summary>
        public void ApplyFastWrapperStepsToMSI(DataTable loStepsTable, bool lbSummaryOnly)
        {
            writeToLogFile("ApplyFastWrapperStepsToMSI " + csMSIFileName + " summaryonly " + lbSummaryOnly.ToString());

            if (lbSummaryOnly == false)
            {
                try
                {
                    Type loType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                    dynamic loInstaller = Activator.CreateInstance(loType);
                    // One database object serves all non-summary rows and is committed once at the
                    // end, so the successful steps reach disk together. If the open itself fails,
                    // the outer catch logs it, no step runs, and the summary rows below still run.
                    dynamic loDataBase = loInstaller.OpenDatabase(csMSIFileName, 2);// open MSI for writing

                    foreach (DataRow loRow in loStepsTable.Rows)
                    {
                        string lsName = loRow["name"].ToString();
                        try
                        {
                            // Rows whose type matches no case, msisummarychange included, pass
                            // through the switch with no effect here.
                            switch (loRow["type"].ToString())
                            {
                                case "msistep":
                                    ExecuteMSIView(loDataBase, loRow["parameter0"].ToString(), null);
                                    break;
                                case "msipropertychange":
                                    // Record fields follow the order of the "?" placeholders:
                                    // field 1 is the new value and field 2 is the property name.
                                    dynamic loChange = loInstaller.CreateRecord(2);
                                    loChange.set_StringData(1, loRow["parameter1"].ToString());
                                    loChange.set_StringData(2, lsName);
                                    ExecuteMSIView(loDataBase, "UPDATE `Property` SET `Value`=? WHERE `Property`=?", loChange);
                                    break;
                                case "msipropertydelete":
                                    dynamic loDelete = loInstaller.CreateRecord(1);
                                    loDelete.set_StringData(1, lsName);
                                    ExecuteMSIView(loDataBase, "DELETE FROM `Property` WHERE `Property`=?", loDelete);
                                    break;
                                case "binaryfile":
                                    // Modify needs an executed view whose columns match the
                                    // record, so Binary is selected as Name then Data. SetStream
                                    // loads the file named by parameter1 into field 2.
                                    dynamic loBinaryView = loDataBase.OpenView("SELECT `Name`, `Data` FROM `Binary`");
                                    loBinaryView.Execute();
                                    dynamic loBinary = loInstaller.CreateRecord(2);
                                    loBinary.set_StringData(1, lsName);
                                    loBinary.SetStream(2, loRow["parameter1"].ToString());
                                    loBinaryView.Modify(3, loBinary);// msiViewModifyAssign: insert or replace
                                    loBinaryView.Close();
                                    Marshal.FinalReleaseComObject(loBinaryView);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            writeToLogFile("ApplyFastWrapperStepsToMSI " + loRow["type"].ToString() + " " + lsName + ": " + ex.Message);
                        }
                    }

                    // Commit runs only if the open succeeded. A step that threw was logged above
                    // and is simply absent from what gets committed.
                    loDataBase.Commit();
                    try
                    {
                        Marshal.FinalReleaseComObject(loDataBase);
                    }
                    catch
                    { }
                    loDataBase = null;
                }
                catch (Exception ex)
                {
                    writeToLogFile("ApplyFastWrapperStepsToMSI: " + ex.Message);
                }
            }

            // Summary rows run after the database above has been committed and released, each
            // through WriteSummary's own open, persist and commit. They run in both modes and in
            // Steps table order.
            foreach (DataRow loRow in loStepsTable.Select("type='msisummarychange'"))
            {
                WriteSummary(csMSIFileName, loRow["name"].ToString(), loRow["parameter1"].ToString());
            }
        }

        /// <summary>
        /// Runs one SQL statement on an open database. Pass null as loParameters for a statement
        /// without "?" placeholders, or a record with one field per placeholder. The view is closed
        /// and released right after Execute, so only the database object stays open until Commit.
        /// Errors from OpenView or Execute propagate to the caller.
        /// </summary>
        private void ExecuteMSIView(dynamic loDataBase, string lsQuery, dynamic loParameters)
        {
            dynamic loView = loDataBase.OpenView(lsQuery);
            loView.Execute(loParameters);
            loView.Close();
            Marshal.FinalReleaseComObject(loView);
        }

        #region clsNextFastPackage overrides
        /// <summary>
        /// Produces FinalZipPath\setup.mst from the wrapper steps without changing the uploaded
        /// package. The steps in FastWrapperParameterTable are applied to a temporary copy through
        /// a separate instance whose MSIFileName points at that copy. GenerateTransform then
        /// compares the untouched upload against the modified copy, and the copy is deleted
        /// afterwards. The method returns true in every case, including when transform generation
        /// fails, so success is not reported through the return value.
        /// </summary>
        public override bool SaveToFile(string lsTargetFile, DataTable loParamterTable)
        {
            writeToLogFile("installer save to file");
            writeToLogFile("Generating MST file", true);

            foreach (DataRow loRow in FastWrapperParameterTable.Rows)
            {
                writeToLogFile("parameter: " + loRow["parameter0"].ToString());
            }

            clsNextFastPackageInstaller loPackageInstaller = new clsNextFastPackageInstaller();

            // The new GUID's text is appended to the full file name, so the copy sits next to the
            // upload under a name such as "setup.msi" followed by the GUID.
            string lsTransformedMSI = UploadedMainFile + Guid.NewGuid().ToString();

            writeToLogFile("copyfile for mst " + UploadedMainFile + "->" + lsTransformedMSI);
            // CopyFile's last argument lets it overwrite an existing file of that name.
            ZlpIOHelper.CopyFile(UploadedMainFile, lsTransformedMSI, true);


            loPackageInstaller.MSIFileName = lsTransformedMSI;
            loPackageInstaller.ApplyFastWrapperStepsToMSI(FastWrapperParameterTable, false);

            try
            {
                writeToLogFile("generating transform to " + FinalZipPath + "\\setup.mst");
                loPackageInstaller.GenerateTransform(UploadedMainFile, lsTransformedMSI, FinalZipPath + "\\setup.mst");
            }
            catch
            {
            }

            //clean up 
            ZlpIOHelper.DeleteFile(lsTransformedMSI);
            loPackageInstaller = null;
            return true;
        }

        #endregion

        #region msi tables
        /// <summary>
        /// Returns table lsTable of MSIFileName as a DataTable, with TableName set to lsTable in
        /// every case. "Summary" is handled as a pseudo-table of Summary and Value rows built from
        /// the summary information. Any other name is first looked up in _Tables by exact,
        /// case-sensitive match, and an unknown name yields an empty table with no columns.
        /// Failures are swallowed, so a partly filled table can be returned.
        /// </summary>
        public DataTable LoadMSITable(string lsTable)
        {
            DataTable loDataTable = new DataTable();

            try
            {
                Type loType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                dynamic loInstaller = Activator.CreateInstance(loType);

                dynamic loDataBase = loInstaller.OpenDatabase(csMSIFileName, 0);// open MSI read only

                if (lsTable == "Summary")
                {
                    loDataTable.Columns.Add("Summary", typeof(string));
                    loDataTable.Columns.Add("Value", typeof(string));
                    dynamic loSummaryInfo = loDataBase.SummaryInformation;
                    // Property ids 1 to PropertyCount are read. Ids that GetSummaryTitleFromInt
                    // has no name for, such as 10 and 17, are skipped, and a get_Property failure
                    // skips only that id.
                    for (int i = 1; i <= loSummaryInfo.PropertyCount; i++)
                    {
                        DataRow loRow = loDataTable.NewRow();
                        try
                        {
                            string lsSumaryTitle = GetSummaryTitleFromInt(i);
                            loRow["Summary"] = lsSumaryTitle;
                            loRow["Value"] = loSummaryInfo.get_Property(i);
                            if (lsSumaryTitle != "")
                            {
                                loDataTable.Rows.Add(loRow);
                            }
                        }
                        catch
                        {
                        }
                    }

                    Marshal.FinalReleaseComObject(loSummaryInfo);
                }
                else
                {
                    bool lbFound = false;

                    // Every table name in the package is read and written to the log, and lbFound
                    // records whether any matches lsTable exactly.
                    dynamic loTablesView = loDataBase.OpenView("SELECT * FROM `_Tables`");
                    loTablesView.Execute();
                    dynamic loFoundTable = loTablesView.Fetch();

                    while (loFoundTable != null)
                    {
                        string lsRealTableName = loFoundTable.get_StringData(1);
                        writeToLogFile(lsRealTableName);
                        if (lsRealTableName == lsTable)
                        {
                            lbFound = true;
                        }
                        loFoundTable = loTablesView.Fetch();
                    }


                    dynamic loView;
                    if (lbFound)
                    {
                        try
                        {

                            loView = loDataBase.OpenView("SELECT * FROM `" + lsTable + "`");
                            loView.Execute();

                            int i = 1;
                            // Columns are added in view order from ColumnInfo names and type codes
                            // such as "s72" or "I2", so DataTable column i-1 lines up with record
                            // field i. Fields with empty names add no column.
                            for (; i <= loView.ColumnInfo(WindowsInstaller.MsiColumnInfo.msiColumnInfoNames).FieldCount; i++)
                            {
                                string lsRecordName = loView.ColumnInfo(WindowsInstaller.MsiColumnInfo.msiColumnInfoNames).get_StringData(i);
                                if (lsRecordName != "")
                                {
                                    AddColumnFromMSI(ref loDataTable, lsRecordName, loView.ColumnInfo(WindowsInstaller.MsiColumnInfo.msiColumnInfoTypes).StringData[i]);
                                }
                            }

                            dynamic loRecord = loView.Fetch();

                            while (loRecord != null)
                            {
                                i = 1;
                                DataRow loRow = loDataTable.NewRow();

                                for (; i <= loDataTable.Columns.Count; i++)
                                {
                                    try
                                    {
                                        // The cell value depends on the column type. Integer
                                        // columns take 0 for an empty field, and the typed column
                                        // converts any other string. Object columns, which hold
                                        // binary streams, stay DBNull because no stream is read.
                                        // Any other type takes the string as is. A conversion that
                                        // fails leaves the cell DBNull through the empty catch.
                                        switch (loRow.Table.Columns[i - 1].DataType.FullName)
                                        {
                                            case "System.Int16":
                                                //hack
                                                if (loRecord.get_StringData(i) == "")
                                                {
                                                    loRow[i - 1] = 0;
                                                }
                                                else
                                                {
                                                    loRow[i - 1] = loRecord.get_StringData(i);
                                                }

                                                break;
                                            case "System.Int32":
                                                //hack
                                                if (loRecord.get_StringData(i) == "")
                                                {
                                                    loRow[i - 1] = 0;
                                                }
                                                else
                                                {
                                                    loRow[i - 1] = loRecord.get_StringData(i);
                                                }

                                                break;
                                            case "System.Object":
                                                //not supported
                                                break;
                                            default:
                                                //all fine!
                                                loRow[i - 1] = loRecord.get_StringData(i);
                                                break;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }

                                loDataTable.Rows.Add(loRow);
                                // Fetch returns null after the last row, which ends the loop.
                                loRecord = loView.Fetch();

                            }

                            try
                            {
                                Marshal.FinalReleaseComObject(loRecord);
                            }
                            catch
                            {

                            }
                            try
                            {
                                loView.Close();
                            }
                            catch
                            {

                            }
                        }
                        catch (Exception ex)
                        {
                            writeToLogFile("error " + lsTable + " " + ex.Message);
                        }
                    }
                    loView = null;
                }
                loDataBase = null;
            }
            catch
            {
            }
            loDataTable.TableName = lsTable;
            return loDataTable;
        }

        /// <summary>
        /// Sets one summary property of lsMSIFile and commits the change.
        /// GetSummaryNumberFromString maps the name by exact case. WordCount is the only property
        /// written as an integer, so its value must parse, e.g. "2"; every other property is
        /// written as a string. Returns true in every case, and failures such as an unknown name or
        /// a file that cannot be opened for writing are swallowed.
        /// </summary>
        public bool WriteSummary(string lsMSIFile, string lsproperty, string lsvalue)
        {
            dynamic loSummaryInfo;
            try
            {
                Type loType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                dynamic loInstaller = Activator.CreateInstance(loType);

                dynamic loDataBase = loInstaller.OpenDatabase(lsMSIFile, 2);// open MSI for writing 

                loSummaryInfo = loDataBase.SummaryInformation[19];

                if (lsproperty == "WordCount")
                {
                    loSummaryInfo.set_Property(GetSummaryNumberFromString(lsproperty), Int32.Parse(lsvalue));
                }
                else
                {
                    loSummaryInfo.set_Property(GetSummaryNumberFromString(lsproperty), lsvalue);
                }

                // Persist writes the summary stream into the database, and the Commit below saves
                // the database to disk. Both are needed, in this order.
                loSummaryInfo.Persist();

                Marshal.FinalReleaseComObject(loSummaryInfo);


                try
                {
                    loDataBase.Commit();
                }
                catch
                { }
                try
                {
                    Marshal.FinalReleaseComObject(loDataBase);
                }
                catch
                { }
                try
                {
                    loDataBase = null;
                }
                catch
                { }




            }
            catch
            {

            }

            loSummaryInfo = null;
            return true;
        }


        /// <summary>
        /// Adds a column whose .NET type follows the MSI column type code, read case-insensitively
        /// by first letter: "i2" or "I2" gives short, "i4" or "I4" gives int, "s" gives string and
        /// "v" gives object. Every other letter, including the localizable "l", gives string.
        /// Always returns true.
        /// </summary>
        private bool AddColumnFromMSI(ref DataTable lodatatable, string lsname, string lsmsitype)
        {
            /*
            s*	String variable (case-sensitive). Can be any length. 
            l*	Localizable string variable (case-sensitive). Can be any length. 
            i2	Integer field. 16-bit (includes types i1, i2, and int) 
            V*	Binary data. 
            */
            switch (lsmsitype.Substring(0, 1).ToLower())
            {
                case "i":
                    switch (lsmsitype.Substring(1, 1).ToLower())
                    {
                        case "2":
                            lodatatable.Columns.Add(lsname, typeof(short));
                            break;
                        case "4":
                            lodatatable.Columns.Add(lsname, typeof(int));
                            break;
                    }

                    break;
                case "s":
                    lodatatable.Columns.Add(lsname, typeof(string));
                    break;


                case "v":
                    lodatatable.Columns.Add(lsname, typeof(object));
                    break;
                default:
                    lodatatable.Columns.Add(lsname, typeof(string));
                    break;
            }

            return true;
        }


        //https://msdn.microsoft.com/en-us/library/aa372056.aspx

        private string GetSummaryTitleFromInt(int linumber)
        {
            // Names a summary property id for LoadMSITable's Summary rows. Ids 10 and 17, and any
            // id outside 1 to 19, give "", which LoadMSITable uses to skip that id.
            string lsResult = "";
            switch (linumber)
            {
            case 1:
                lsResult = "Codepage";
                break;

                case 2:
                    lsResult = "Title";
                    break;

                case 3:
                    lsResult = "Subject";
                    break;

                case 4:
                    lsResult = "Author";
                    break;

                case 5:
                    lsResult = "Keywords";
                    break;

                case 6:
                    lsResult = "Comments";
                    break;
                case 7:
                    lsResult = "Template";
                    break;


                case 8:
                    lsResult = "LastSavedBy";
                    break;

                case 9:
                    lsResult = "RevisionNumber";
                    break;


                case 11:
                    lsResult = "LastPrinted";
                    break;

                case 12:
                    lsResult = "CreateTimeDate";
                    break;

                case 13:
                    lsResult = "LastSaveTimeDate";
                    break;

                case 14:
                    lsResult = "PageCount";
                    break;
                case 15:
                    lsResult = "WordCount";
                    break;

                case 16:
                    lsResult = "CharacterCount";
                    break;
                case 18:
                    lsResult = "CreatingApplication";
                    break;
                case 19:
                    lsResult = "Security";
                    break;
            }

            return lsResult;


        }

        /// <summary>
        /// Maps a summary property name back to its id for WriteSummary, matching names exactly
        /// with case. An unknown name returns -1, and WriteSummary's catch absorbs the failed write
        /// that follows.
        /// </summary>
        private int GetSummaryNumberFromString(string lsstring)
        {
            int liResult = -1;
            switch (lsstring)
            {
                case "CodePage":
                    liResult = 1;
                    break;

                case "Title":
                    liResult = 2;
                    break;

                case "Subject":
                    liResult = 3;
                    break;

                case "Author":
                    liResult = 4;
                    break;

                case "Keywords":
                    liResult = 5;
                    break;

                case "Comments":
                    liResult = 6;
                    break;
                case "Template":
                    liResult = 7;
                    break;


                case "LastSavedBy":
                    liResult = 8;
                    break;

                case "RevisionNumber":
                    liResult = 9;
                    break;


                case "LastPrinted":
                    liResult = 11;
                    break;

                case "CreateTimeDate":
                    liResult = 12;
                    break;

                case "LastSaveTimeDate":
                    liResult = 13;
                    break;

                case "PageCount":
                    liResult = 14;
                    break;
                case "WordCount":
                    liResult = 15;
                    break;

                case "CharacterCount":
                    liResult = 16;
                    break;
                case "CreatingApplication":
                    liResult = 18;
                    break;
                case "Security":
                    liResult = 19;
                    break;
            }

            return liResult;


        }
        #endregion
    }
}
