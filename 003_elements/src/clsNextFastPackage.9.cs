/*
 * Collects shortcut definitions, records the vendor files found in a folder, guesses the package
 * type from their file extensions, copies folder trees, converts paths between real Windows paths,
 * %variable% forms and virtual-path tokens, and writes log and status output.
 * GetShortcutsFromConfiguration reads coConfigurationTable and the serialized package text.
 * LoadFromFolder fills coVendorSourceFiles, which DetectNextFastPackageType then reads to set
 * coNextFastPackageType, so the two must run in that order. CopyFolder threads its depth counters
 * and its lookfor/replace table through each recursive call by ref. Logging goes through
 * writeToLogFile, which also uses the shared csLogFile path.
 */
using System;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using ZetaLongPaths;
using WelraNex;


namespace elements
{

    public partial class clsNextFastPackage
    {
        /// <summary>
        /// Builds a table with path, destination and id columns from two sources in order: first
        /// the 'rawshortcut' rows of coConfigurationTable, then the addshortcut tags inside the
        /// initialize section. A path already present from the first source is not added again from
        /// the second.
        /// </summary>
        public DataTable GetShortcutsFromConfiguration()
        {
            writeToLogFile("get shortcuts");
            DataTable loShortcutTable = new DataTable();
            loShortcutTable.Columns.Add("path", typeof(string));
            loShortcutTable.Columns.Add("destination", typeof(string));
            loShortcutTable.Columns.Add("id", typeof(string));

            writeToLogFile("configuraitontable has: " + coConfigurationTable.Rows.Count);
            foreach (DataRow loRow in coConfigurationTable.Select("type='rawshortcut'"))
            {
                // The check is case-insensitive, so any row whose name mentions %PUBLIC% in any
                // casing is left out entirely.
                if (loRow["name"].ToString().ToUpper().Contains("%PUBLIC%") == false)
                {
                    DataRow loNewRow = loShortcutTable.NewRow();
                    loNewRow["path"] = loRow["name"].ToString();
                    loNewRow["destination"] = loRow["value"].ToString();
                    loNewRow["id"] = "";
                    try
                    {
                        // If reading the parameter column throws, for example because the table
                        // has no such column, the exception is swallowed and id keeps the empty
                        // string set above.
                        loNewRow["id"] = loRow["parameter"].ToString();
                    }
                    catch
                    {
                    }
                    loShortcutTable.Rows.Add(loNewRow);
                }
            }


            string lsAllJsonContent = ConvertObjectToString();
            clsString loclsString = new clsString();

            // Only the text between the first <initialize> and </initialize> markers of the
            // serialized package is searched for shortcut tags.
            string lsG = loclsString.FindBetween(lsAllJsonContent, "<initialize>", "</initialize>");

            // Splitting on "<addshortcut " leaves whatever precedes the first tag as the first
            // piece, and each later piece begins with a tag's attributes. Example:
            // `<x/><addshortcut path="a" destination="b"/>` gives "<x/>" and `path="a"
            // destination="b"/>`.
            foreach (string lsShortcut in lsG.Split(new string[] { "<addshortcut " }, StringSplitOptions.None))
            {
                string lsShortCutTag = "";
                try
                {

                    bool lbIsRealShortcutCommand = true;
                    // Pieces that begin with "<" are never read as tags. A piece with no ">" at
                    // all makes Substring throw; the catch leaves the tag empty, so that piece is
                    // skipped too.
                    if (lsShortcut.StartsWith("<")) { lbIsRealShortcutCommand = false; }
                    lsShortCutTag = "";
                    if (lbIsRealShortcutCommand)
                    {
                        // The tag is the text up to the first ">". For `path="a"
                        // destination="b"/>` it becomes `path="a" destination="b"/`.
                        lsShortCutTag = lsShortcut.Substring(0, lsShortcut.IndexOf(">"));
                    }
                }
                catch { }

                if (lsShortCutTag != "")
                {
                    writeToLogFile("[" + lsShortCutTag + "]");
                    string lsPath = "";
                    string lsDestination = "";
                    // process shortcut
                    lsPath = System.Text.RegularExpressions.Regex.Match(lsShortCutTag, "path=\"(.*?)\"", RegexOptions.Singleline).Groups[1].Value;
                    lsDestination = System.Text.RegularExpressions.Regex.Match(lsShortCutTag, "destination=\"(.*?)\"", RegexOptions.Singleline).Groups[1].Value;
                    if (lsPath != "")
                    {
                        writeToLogFile("path: " + lsPath);
                        writeToLogFile("destination: " + lsDestination);

                        // add to shortcut table
                        if (loShortcutTable.Select("path='" + lsPath.Replace("\\\\", "\\").Replace("'", "''") + "'").Length == 0)
                        {
                            DataRow loNewRow = loShortcutTable.NewRow();
                            loNewRow["path"] = lsPath;
                            loNewRow["destination"] = lsDestination;
                            loNewRow["id"] = "";
                            loShortcutTable.Rows.Add(loNewRow);
                        }
                    }



                }
            }


            writeToLogFile("shortcuttable has: " + loShortcutTable.Rows.Count);
            return loShortcutTable;
        }
        public void LoadFromFolder(string lsFolder)
        {
            // Clearing the table first means repeated calls replace the file list instead of
            // adding to it.
            coVendorSourceFiles.Rows.Clear();
            // Only files directly in the folder are listed, not files in subfolders. Each row
            // stores the full path.
            string[] laFiles = Directory.GetFiles(lsFolder, "*.*", SearchOption.TopDirectoryOnly);
            foreach (string lsFile in laFiles)
            {
                DataRow loNewRow = coVendorSourceFiles.NewRow();
                loNewRow["path"] = lsFile;
                coVendorSourceFiles.Rows.Add(loNewRow);
            }
        }


        /// <summary>
        /// Tests every vendor file against each extension, case-insensitively. A later match
        /// overwrites an earlier one, so the last matching file in row order decides. If no file
        /// matches, the type stays nothing.
        /// </summary>
        public bool DetectNextFastPackageType(string lsTempFolder)
        {
            bool lbResult = false;
            coNextFastPackageType = NextFastPackageTypeEnum.nothing;

            foreach (DataRow loRow in coVendorSourceFiles.Rows)
            {
                try
                {
                    if (loRow["path"].ToString().ToLower().EndsWith(".appv")) { coNextFastPackageType = NextFastPackageTypeEnum.appv; }
                    if (loRow["path"].ToString().ToLower().EndsWith(".msi")) { coNextFastPackageType = NextFastPackageTypeEnum.msi; }
                    if (loRow["path"].ToString().ToLower().EndsWith(".pkg")) { coNextFastPackageType = NextFastPackageTypeEnum.macos; }
                    if (loRow["path"].ToString().ToLower().EndsWith(".dmg")) { coNextFastPackageType = NextFastPackageTypeEnum.macos; }
                    if (loRow["path"].ToString().ToLower().EndsWith(".bz2")) { coNextFastPackageType = NextFastPackageTypeEnum.macos; }
                    // ".app.zip" must match as a whole suffix, so other .zip files leave the type
                    // unchanged. ".appx" on the line after ".ppkg" maps to msix, the same as
                    // ".msix".
                    if (loRow["path"].ToString().ToLower().EndsWith(".app.zip")) { coNextFastPackageType = NextFastPackageTypeEnum.macos; }
                    if (loRow["path"].ToString().ToLower().EndsWith(".msix")) { coNextFastPackageType = NextFastPackageTypeEnum.msix; }
                    if (loRow["path"].ToString().ToLower().EndsWith(".msu")) { coNextFastPackageType = NextFastPackageTypeEnum.msu; }
                    if (loRow["path"].ToString().ToLower().EndsWith(".ppkg")) { coNextFastPackageType = NextFastPackageTypeEnum.ppkg; }
                    if (loRow["path"].ToString().ToLower().EndsWith(".appx")) { coNextFastPackageType = NextFastPackageTypeEnum.msix; }
                }
                catch { }

            }
            return lbResult;
        }


        /// <summary>
        /// Copies the files of sourceFolder into destFolder, then recurses into each subfolder. The
        /// target of each subfolder is computed from its path relative to lsOriginalSourceFolder,
        /// placed under lsOriginalTargetFolder and rewritten by the first matching lookfor/replace
        /// row. liLevel tracks recursion depth and liFolderModifiedLevel tracks the depth of the
        /// latest rewrite; both are shared by ref across the whole recursion.
        /// </summary>
        public static void CopyFolder(string sourceFolder, string destFolder, ref DataTable loDataTable, ref int liLevel, ref int liFolderModifiedLevel, string lsOriginalSourceFolder, string lsOriginalTargetFolder, bool lbReplacePercent)
        {
            liLevel += 1;
            writeToLogFile("copyfolder " + Path.GetFileName(sourceFolder) + " -> " + Path.GetFileName(destFolder));
            writeToLogFile("sourcefolders " + Path.GetFileName(lsOriginalSourceFolder) + " -> " + Path.GetFileName(lsOriginalTargetFolder));
            ZlpDirectoryInfo di = new ZlpDirectoryInfo(sourceFolder);
            foreach (ZlpFileInfo file in di.GetFiles())
            {
                try
                {
                    // The destination is created only when the source folder has at least one
                    // file, so a folder with no files gets no directory from this call.
                    if (!ZlpIOHelper.DirectoryExists(destFolder))
                    {
                        ZlpIOHelper.CreateDirectory(destFolder);
                    }
                }
                catch (Exception ex)
                {
                    writeToLogFile("rror1: " + ex.Message);
                }
                string lsDest = destFolder + @"\" + Path.GetFileName(file.FullName);

                if (lbReplacePercent)
                {
                    // With lbReplacePercent set, an encoded %20 in the destination becomes a
                    // space. Example: My%20App\a.txt becomes My App\a.txt.
                    lsDest = lsDest.Replace("%20", " ");
                }


                try
                {
                    ZlpIOHelper.CopyFile(file.FullName, lsDest, true);
                }
                catch (Exception ex)
                {
                    writeToLogFile("rror2: " + ex.Message);
                }
            }

            foreach (ZlpDirectoryInfo diSourceSubDir in ZlpIOHelper.GetDirectories(sourceFolder, "*"))
            {
                // lsOriginalSourceFolder must be a prefix of every subfolder path, because its
                // length is simply cut off. Example: with a root of C:\t\src, the subfolder
                // C:\t\src\Root\VFS gives Root\VFS, so the default target is <target>\Root\VFS.
                string lsCurrent = diSourceSubDir.FullName.Substring(lsOriginalSourceFolder.Length);
                if (lsCurrent.StartsWith(@"\")) { lsCurrent = lsCurrent.Substring(1); }
                string lsTheirLocation = lsOriginalTargetFolder + @"\" + lsCurrent;

                bool lbSomethingTouched = false;
                foreach (DataRow loModificationRow in loDataTable.Rows)
                {
                    string lsLookFor = loModificationRow["lookfor"].ToString();
                    string lsReplace = loModificationRow["replace"].ToString();
                    // A trailing backslash is moved to the front, so "ProgramFilesX64\" becomes
                    // "\ProgramFilesX64" and only matches a whole segment after a separator. A
                    // lookfor of "\" alone stays "\", which matches every path and leads to the
                    // branch below.
                    if (lsLookFor.EndsWith(@"\")) { lsLookFor = @"\" + lsLookFor.Substring(0, lsLookFor.Length - 1); }
                    if (lsReplace.EndsWith(@"\")) { lsReplace = @"\" + lsReplace.Substring(0, lsReplace.Length - 1); }
                    // The match is tested against the full source path, case-insensitively, not
                    // only against the relative part.
                    if (diSourceSubDir.FullName.ToLower().Contains(lsLookFor.ToLower()) == true)
                    {
                        // without this special case, removal of architecture from virtual path wont work
                        if (lsLookFor == @"\")
                        {
                            liFolderModifiedLevel = liLevel;
                            writeToLogFile("this is slash0 (lookfor " + lsLookFor + ", replace " + lsReplace + ")");
                            // For a bare "\" lookfor, the whole relative path is dropped and the
                            // folder goes directly to the target root plus the replace text.
                            lsTheirLocation = lsOriginalTargetFolder + @"\" + lsReplace;
                            writeToLogFile("this is slash1 is " + lsTheirLocation + ")");
                            lbSomethingTouched = true;
                        }
                        else
                        {
                            liFolderModifiedLevel = liLevel;
                            string lsTempDest = diSourceSubDir.FullName.Substring(lsOriginalSourceFolder.Length);
                            writeToLogFile("tempdest0 is " + lsTempDest + " (lookfor " + lsLookFor + ", replace " + lsReplace + ")");
                            // The leading "\" lets a lookfor that starts with a backslash match
                            // the first segment. Example: relative ProgramFilesX64\App with
                            // lookfor \ProgramFilesX64 and replace \ProgramFilesX86 gives
                            // \ProgramFilesX86\App, which becomes ProgramFilesX86\App once the
                            // slash below is stripped.
                            lsTempDest = clsString.ReplaceCaseInsensitive(@"\" + lsTempDest, lsLookFor, lsReplace);
                            writeToLogFile("tempdest1 is " + lsTempDest);
                            if (lsTempDest.StartsWith(@"\")) {
                                lsTempDest = lsTempDest.Substring(1);
                            }
                            lsTheirLocation = lsOriginalTargetFolder + @"\" + lsTempDest;
                            writeToLogFile("dest2 is " + lsTheirLocation);
                            lbSomethingTouched = true;
                        }
                    }
                    // Only the first matching row is applied to a subfolder; later rows are
                    // ignored for it.
                    if (lbSomethingTouched)
                    {
                        break;
                    }
                }

                if (lbReplacePercent)
                {
                    lsTheirLocation = lsTheirLocation.Replace("%20", " ");
                }

                // Example: a location containing ProgramFilesX64(x86) becomes ProgramFilesX86.
                lsTheirLocation = lsTheirLocation.Replace("ProgramFilesX64(x86)", "ProgramFilesX86");

                writeToLogFile("now calling copyfolder with [" + diSourceSubDir.FullName + "] -> [" + lsTheirLocation + "]");
                // Each deeper level computes its own target again from the original roots and its
                // full relative path, not from the rewritten target of its parent. Only the files
                // of the current subfolder land directly in lsTheirLocation.
                CopyFolder(diSourceSubDir.FullName, lsTheirLocation, ref loDataTable, ref liLevel, ref liFolderModifiedLevel, lsOriginalSourceFolder, lsOriginalTargetFolder, lbReplacePercent);
            }


            liLevel -= 1;
            // When unwinding above the depth where the last rewrite happened, the marker resets to
            // 0. Example: a rewrite at level 2 is cleared when returning from level 2 drops
            // liLevel to 1.
            if (liLevel < liFolderModifiedLevel)
            {
                liFolderModifiedLevel = 0;
            }
        }


        /// <summary>
        /// Plain recursive copy that keeps the same names and overwrites existing files. A failure
        /// to create the top folder or to copy any single file is ignored, and the copy carries on.
        /// </summary>
        public static void CopyFolderSimple(string sourceFolder, string destFolder)
        {
            try
            {
                ZlpIOHelper.CreateDirectory(destFolder);
            }
            catch
            {
            }
            ZlpDirectoryInfo di = new ZlpDirectoryInfo(sourceFolder);
            foreach (ZlpFileInfo file in di.GetFiles())
            {
                if (!ZlpIOHelper.DirectoryExists(destFolder))
                {
                    ZlpIOHelper.CreateDirectory(destFolder);
                }
                string lsDest = destFolder + @"\" + Path.GetFileName(file.FullName);
                try
                {
                    ZlpIOHelper.CopyFile(file.FullName, lsDest, true);
                }
                catch
                {
                }
            }

            ZlpDirectoryInfo diSource = new ZlpDirectoryInfo(sourceFolder);
            foreach (ZlpDirectoryInfo diSourceSubDir in diSource.GetDirectories())
            {
                string lsDestSubDir = destFolder + @"\" + Path.GetFileName(diSourceSubDir.FullName);

                CopyFolderSimple(diSourceSubDir.FullName, lsDestSubDir);
            }
        }


        /// <summary>
        /// Only the exact-case HKEY_LOCAL_MACHINE\ prefix is shortened; other hives pass through
        /// unchanged. Example: HKEY_LOCAL_MACHINE\Software\X becomes HKLM\Software\X.
        /// </summary>
        public static string ConvertHardcodedRegToFormattedReg(string lsPath)
        {
            string lsResult = "";

            lsResult = lsPath.Replace(@"HKEY_LOCAL_MACHINE\", @"HKLM\");

            return lsResult;
        }


        public static string ConvertHardcodedPathToFormattedPath(string lsPath, string lsArchitecture)
        {
            string r = lsPath;

            // The replacements ignore case. "c:\Program Files\" cannot match inside "c:\Program
            // Files (x86)\", because a space follows "Files" there and not a backslash.
            r = ZlpExtensions.Replace(r, @"c:\Program Files\", @"%ProgramFiles%\", StringComparison.OrdinalIgnoreCase);
            r = ZlpExtensions.Replace(r, @"c:\Program Files (x86)\", @"%ProgramFiles(x86)%\", StringComparison.OrdinalIgnoreCase);
            r = ZlpExtensions.Replace(r, @"c:\ProgramData\", @"%ProgramData%\", StringComparison.OrdinalIgnoreCase);
            r = ZlpExtensions.Replace(r, @"c:\Windows\", @"%windir%\", StringComparison.OrdinalIgnoreCase);
            // For user paths the results of the replacements above are discarded: the
            // %LOCALAPPDATA% branch rebuilds from lsPath. Example:
            // C:\Users\name\AppData\Local\App\x.dat becomes %LOCALAPPDATA%\App\x.dat.
            if (lsPath.ToLower().Contains(@"c:\users\"))
            {
                if (lsPath.ToLower().Contains(@"\appdata\local\"))
                {
                    try
                    {
                        r = @"%LOCALAPPDATA%\" + lsPath.Substring(lsPath.ToLower().IndexOf(@"\appdata\local\") + @"\appdata\local\".Length);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    try
                    {
                        r = r.Substring(@"c:\users\".Length);
                        r = @"%USERPROFILE%\" + r.Substring(r.IndexOf(@"\") + 1);
                    }
                    catch
                    {
                    }
                }
            }

            return r;
        }
        /// <summary>
        /// Maps bare virtual folder names, each followed by a backslash, to variables, matching
        /// case-sensitively. Example: ProgramFilesX86\App becomes %ProgramFiles(x86)%\App.
        /// </summary>
        public static string ConvertUnformattedInternalVirtualPathToRealPath(string lsPath, string lsArchitecture)
        {
            
            string r = lsPath;
            r = r.Replace(@"AppVPackageDrive\", @"%SystemDrive%\");
            r = r.Replace(@"ProgramFilesX64\", @"%ProgramFiles%\");
            r = r.Replace(@"ProgramFilesX86\", @"%ProgramFiles(x86)%\");
            return r;
        }

        /// <summary>
        /// Maps bracketed tokens to variables. The Programs token expands to the all-users Start
        /// Menu Programs path.
        /// </summary>
        public static string ConvertInternalVirtualPathToRealPath(string lsPath, string lsArchitecture)
        {
            string r = lsPath;

            r = r.Replace(@"[{Programs}]", @"%Programdata%\Microsoft\Windows\Start Menu\Programs");
            r = r.Replace(@"[{ProgramFilesX64}]", @"%ProgramFiles%");
            r = r.Replace(@"[{ProgramFilesX86}]", @"%ProgramFiles(x86)%");
            return r;
        }
        /// <summary>
        /// Wraps bare names in brackets, unless the bracketed form already appears anywhere in the
        /// string; in that case no occurrence of that name is changed. Example: ProgramFilesX64\App
        /// becomes [{ProgramFilesX64}]\App.
        /// </summary>
        public static string ConvertInternalVirtualPathToAppvInternalPath(string lsPath)
        {
            string r = lsPath;
            if (!r.Contains("[{ProgramFilesX64}]")) { r = r.Replace(@"ProgramFilesX64", @"[{ProgramFilesX64}]"); }
            if (!r.Contains("[{ProgramFilesX86}]")) { r = r.Replace(@"ProgramFilesX86", @"[{ProgramFilesX86}]"); }
            return r;
        }
        public static string ConvertRealPathToInternalVirtualPath(string lsPath, string lsArchitecture)
        {
            string r = "";
            r = lsPath;

            // Only the exact string "x64" selects the X64 names; any other value, including "" or
            // "x86", maps %ProgramFiles% to X86. %ProgramFiles(x86)% is not touched by the first
            // replace, because "%ProgramFiles%" needs a % right after "Files".
            if (lsArchitecture == "x64")
            {
                r = r.Replace(@"%ProgramFiles%", @"ProgramFilesX64");
                r = r.Replace(@"%CommonProgramFiles", @"ProgramFilesCommonX64");
            }
            else
            {
                r = r.Replace(@"%ProgramFiles%", @"ProgramFilesX86");
                r = r.Replace(@"%CommonProgramFiles", @"ProgramFilesCommonX86");
            }
            r = r.Replace(@"%ProgramFiles(x86)%", @"ProgramFilesX86");
            r = r.Replace(@"%CommonProgramFiles(x86)%", @"ProgramFilesCommonX86");
            r = r.Replace(@"%ProgramData%", @"Common Programs");
            r = r.Replace(@"%WINDIR%\Fonts", @"Fonts");
            r = r.Replace(@"%AppData%", @"AppData");
            r = r.Replace(@"%LocalAppData%", @"LocalAppData");
            r = r.Replace(@"%USERPROFILE%", @"Profile");
            r = r.Replace(@"%WINDIR%", @"Windows");
            r = r.Replace(@"%WINDIR%\System32", @"SystemX64");
            r = r.Replace(@"%WINDIR%\SysWOW6432", @"SystemX86");
            return r;
        }
        /// <summary>
        /// Bracketed counterpart of the method above. Example for x64: %ProgramFiles%\App\a.exe
        /// becomes [{ProgramFilesX64}]\App\a.exe.
        /// </summary>
        public static string ConvertRealPathToFormattedInternalVirtualPath(string lsPath, string lsArchitecture)
        {
            string r = "";
            r = lsPath;

            if(lsArchitecture=="x64")
            {
                r = r.Replace(@"%ProgramFiles%", @"[{ProgramFilesX64}]");
                r = r.Replace(@"%CommonProgramFiles%", @"[{ProgramFilesCommonX64}]");
            }
            else
            {
                r = r.Replace(@"%ProgramFiles%", @"[{ProgramFilesX86}]");
                r = r.Replace(@"%CommonProgramFiles(x86)%", @"[{ProgramFilesCommonX86}]");
            }
           r = r.Replace(@"%ProgramFiles(x86)%", @"[{ProgramFilesX86}]");
            r = r.Replace(@"%ProgramData%", @"[{Common Programs}]");
            r = r.Replace(@"%WINDIR%\Fonts", @"[{Fonts}]");
            r = r.Replace(@"%AppData%", @"[{AppData}]");
            r = r.Replace(@"%LocalAppData%", @"[{LocalAppData}]");

            r = r.Replace(@"%USERPROFILE%", @"[{Profile}]");
            r = r.Replace(@"%WINDIR%", @"[{Windows}]");
            r = r.Replace(@"%WINDIR%\System32", @"[{SystemX64}]");
            r = r.Replace(@"%WINDIR%\SysWOW6432", @"[{SystemX86}]");


            return r;
        }
        /// <summary>
        /// Returns the text between the first pair of double quotes. Example: "C:\a b\app.exe" /x
        /// gives C:\a b\app.exe. Input with no quote gives "". With only an opening quote, the rest
        /// of the string is returned. Empty input makes Substring throw, the catch swallows it, and
        /// "" is returned.
        /// </summary>
        public string GetApplicationFromVerbCommand(string lsVerbCommand)
        {
            string lsResult = "";
            bool lbFinish = false;
            int i = 0;
            try
            {
                do
                {
                    // The append runs before the quote test, so the opening quote is never added,
                    // while the closing quote is added and then removed below.
                    if (lbFinish) { lsResult = lsResult + lsVerbCommand.Substring(i, 1); };

                    if (lsVerbCommand.Substring(i, 1) == @"""")
                    {
                        if (!lbFinish)
                        {
                            lbFinish = true;
                        }
                        else
                        {
                            // dont include the closing quote
                            lsResult = lsResult.Substring(0, lsResult.Length - 1);
                            break;
                        }
                    }
                    i++;
                }
                while (i < lsVerbCommand.Length);
            }
            catch { }

            return lsResult;
        }

        /// <summary>
        /// Deletes the status file and writes it again as a DataSet XML with a single "status" row,
        /// so the file only ever holds the latest message. Nothing happens when csLogFile is empty.
        /// </summary>
        public void writeToLogFilePublic(string logMessage)
        {
            if (csLogFile != "")
            {
                try
                {
                    File.Delete(csLogFile);
                }
                catch
                {
                }
                try
                {
                    DataTable loTable = new DataTable();
                    loTable.TableName = "status";
                    loTable.Columns.Add("text", typeof(string));
                    DataRow loStatusRow = loTable.NewRow();
                    loStatusRow["text"] = logMessage;
                    loTable.Rows.Add(loStatusRow);

                    // write state
                    DataSet loPubicStateDataSet = new DataSet();
                    loPubicStateDataSet.Tables.Add(loTable);
                    loPubicStateDataSet.WriteXml(csLogFile);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Messages of one character or fewer are dropped completely. Every longer message goes to
        /// the ClueLog file. Only messages flagged public also replace the status file, in the same
        /// single-row XML form as writeToLogFilePublic.
        /// </summary>
        public static void writeToLogFile(string logMessage, bool lbIsPublic = false)
        {
            if (logMessage.Length > 1)
            {
                ClueLog.log(logMessage, ClueLogLevel._2_INFO, @"%temp%\nextfastpackage.log", "", true);
                if (csLogFile != "")
                {
                    if (lbIsPublic)
                    {
                        try
              
                        {
                            File.Delete(csLogFile);
                        }
                        catch
                        {

                        }
                        try
                        {
                            DataTable loTable = new DataTable();
                            loTable.TableName = "status";
                            loTable.Columns.Add("text", typeof(string));
                            DataRow loStatusRow = loTable.NewRow();
                            loStatusRow["text"] = logMessage;
                            loTable.Rows.Add(loStatusRow);

                            // write state
                            DataSet loPubicStateDataSet = new DataSet();
                            loPubicStateDataSet.Tables.Add(loTable);
                            loPubicStateDataSet.WriteXml(csLogFile);
                            // this is for the UI
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }


    }

}
