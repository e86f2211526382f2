/*
 * Builds the data and HTML fragments for install-robot reports and ticket lists. The AppLocker
 * method reads a per-deployment snapshot file, either XML or a `.htm` trace, from under the map
 * path. It keeps executable and DLL entries from file tables and executable paths from application
 * tables, drops excluded locations, and returns one row per distinct name. The checksum method
 * creates a `.checksum` file from a release zip when needed and returns its first table. The
 * remaining methods only turn tables passed in by the caller into HTML strings. Those strings use
 * alternating row colours, headings translated through the second table of `content\menu.xml`, and
 * buttons whose `onclick` handlers receive a JSON string.
 */
using System;
using System.Data;
using System.IO;
using System.Text;

using OffregLib;

using System.Windows.Forms;

using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {

        /// <summary>
        /// Returns a table with the columns name, size, sourcetype, `al_Path` and `al_Publisher`,
        /// filled from the install snapshot of the given deployment. `lsLanguage` and
        /// `lsApplicationPath` are not read here. If no snapshot file exists or it fails to load,
        /// the result has these columns and no rows.
        /// </summary>
        public static DataTable robotreportGetDataAppLocker(string lsClientId, string lsDeployId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // The connection is opened with a 1800-second timeout. Its isolation level is changed
            // here and set back just before it is closed at the end of the method.
            clsDB loDB = new clsDB("");

            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // Sets dirty reads for the session. The matching READ COMMITTED command near the end
            // must run before `Connected` is set to false, so the session goes back to its normal
            // level.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // snapshot results
            string lsInstallSnapshotResults = "";
            writeToLogFile("robotreportGetDataAppLocker [x" + lsDeployId + "x]", ClueLogLevel._2_INFO);

            // Stays an empty DataSet when neither snapshot file exists or loading fails, so the
            // table loop below runs zero times.
            DataSet loSnapshot = new DataSet();
            DataTable loResult = new DataTable();
            // Schema of the working table. `loFinalTable` is cloned from it, so any column added
            // here also appears in the returned table.
            loResult.Columns.Add("name", typeof(string));
            loResult.Columns.Add("size", typeof(string));
            loResult.Columns.Add("sourcetype", typeof(string));
            // newsnapshot columns
            loResult.Columns.Add("al_Path", typeof(string));
            loResult.Columns.Add("al_Publisher", typeof(string));

            // xml

            lsInstallSnapshotResults = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshot";

            // The `.xmlsnapshot` file is tried first and any read error is swallowed silently. In
            // that case `loSnapshot` may hold partial or no tables, and the `.htm` file is not
            // tried.
            if (System.IO.File.Exists(lsInstallSnapshotResults) == true)
            {
                try
                {
                    loSnapshot.ReadXml(lsInstallSnapshotResults);
                }
                catch
                {
                }
            }
            else
            {
                // might be tfs file

                lsInstallSnapshotResults = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".htm";
                writeToLogFile("check filename " + lsInstallSnapshotResults, ClueLogLevel._2_INFO);

                // The `.htm` file is checked only when the `.xmlsnapshot` file is absent. The path
                // it checks is logged just above.
                if (System.IO.File.Exists(lsInstallSnapshotResults) == true)
                {
                    try
                    {
                        // Replaces the empty DataSet with the tables parsed from the trace file.
                        // If the call throws, the message is logged and the empty DataSet remains.
                        loSnapshot = clsNextFastPackage.ReadFileTableFromSystrace(lsInstallSnapshotResults);
                    }
                    catch (Exception ex)
                    {
                        writeToLogFile("error " + ex.Message, ClueLogLevel._2_INFO);
                    }
                }
            }

            // exclusions
            //   our own runasuser service
            //   windows 
            //   c:\Program Files\ - windows + appdata folders
            // include
            //   exe and dll files
            // omit
            //   empty names


            string[] lsExSetup = {"Deliveries_Setup_RunAsUserService.exe",
                                   "c:\\Windows\\",
                                   "c:\\Program Files\\",
                                   "c:\\Program Files (x86)\\",
                                    "c:\\ProgramData\\Application Data\\Microsoft\\Windows Defender\\",
                                     "c:\\ProgramData\\Microsoft\\Windows Defender",
                                    "c:\\Windows\\ServiceProfiles\\NetworkService\\AppData\\Local\\Temp",
                                    "C:\\toolset\\"};

            // `lsExSetup` is matched against raw file-table names, before path conversion.
            // `lsExFull` is matched against application-table names after
            // `ConvertHardcodedPathToFormattedPath` has run. Both checks are case-insensitive
            // substring tests, so an entry can match anywhere in the name.
            string[] lsExFull = {"%windir%\\",
                                   "%ProgramFiles%\\",
                                   "%ProgramFiles(x86)%\\",
                                   "%ProgramData%\\",
                                   "\\SysTracer.exe",
                                   "\\TOTALCMD64.EXE",
                                    "MsiExec.exe ",
                                    "\\procexp64.exe",
                                    ".etl"};

            // Table names are matched by case-insensitive substring. "Files" goes to the file
            // branch and "Applications" to the app branch, and a table whose name contains both
            // words is processed by both.
            foreach (DataTable loTable in loSnapshot.Tables)
            {
                // file
                if (loTable.TableName.ToLower().Contains("file"))
                {
                    foreach (DataRow loFileItem in loTable.Rows)
                    {
                        bool lbProcess = true;


                        // Only names ending in `.exe` or `.dll` are kept, compared in lower case.
                        // For example, `Setup.EXE` passes and `readme.txt` is rejected.
                        if ((loFileItem["name"].ToString().ToLower().EndsWith(".exe") == false) &&
                            (loFileItem["name"].ToString().ToLower().EndsWith(".dll") == false))
                        {

                            lbProcess = false;


                            // Every name rejected by the extension test is logged at info level.
                            // Large snapshots can therefore produce many log lines.
                            writeToLogFile("applocker found " + loFileItem["name"].ToString().ToLower(), ClueLogLevel._2_INFO);



                        }

                        if (lbProcess == true)
                        {
                            foreach (string lsItem in lsExSetup)
                            {
                                // Any list entry found inside the lower-cased name rejects the
                                // row. For example, `C:\Program Files\App\a.dll` contains
                                // `c:\program files\` and is dropped.
                                if (loFileItem["name"].ToString().ToLower().Contains(lsItem.ToLower()) == true)
                                    lbProcess = false;
                            }

                            if (lbProcess == true)
                            {
                                // Single quotes are doubled so the name is a valid
                                // `DataTable.Select` string literal. For example, `it's.exe`
                                // becomes `'it''s.exe'`. A row is added only when no result row
                                // with that name already exists.
                                if (loResult.Select("name='" + loFileItem["name"].ToString().Replace("'", "''") + "'").Length == 0)
                                {
                                    DataRow loNewRow = loResult.NewRow();
                                    loNewRow["sourcetype"] = "file";
                                    loNewRow["name"] = loFileItem["name"].ToString();
                                    // The raw name written on the line above is immediately
                                    // overwritten with its converted form for x64. The stored name
                                    // is therefore never the raw snapshot path.
                                    loNewRow["name"] =  clsNextFastPackage.ConvertHardcodedPathToFormattedPath(loNewRow["name"].ToString(), "x64");
                                    loNewRow["size"] = loFileItem["size"].ToString();
                                    try
                                    {
                                        // `al_Path` and `al_Publisher` are optional in the source
                                        // table. Reading a missing column throws, the exception is
                                        // swallowed, and the cell stays DBNull.
                                        loNewRow["al_Path"] = loFileItem["al_Path"].ToString();
                                    }
                                    catch
                                    {
                                    }

                                    try
                                    {
                                        loNewRow["al_Publisher"] =  loFileItem["al_Publisher"].ToString();
                                    }
                                    catch
                                    {
                                    }


                                    loResult.Rows.Add(loNewRow);
                                }
                            }
                        }
                    }
                    // FILE
                }

                // APP
                if (loTable.TableName.ToLower().Contains("application"))
                {
                    // Every application row is tried, and no extension filter applies here. The
                    // `lbProcess` flag only turns false through the `lsExFull` check further down.
                    foreach (DataRow loAppItem in loTable.Rows)
                    {
                        bool lbProcess = true;

                        if (lbProcess == true)
                        {

                            if (lbProcess == true)
                            {
                                DataRow loNewRow = loResult.NewRow();
                                loNewRow["sourcetype"] = "app";

                                // get proper column
                                string lsFullpath = "";
                                // Scans every column except "name" for a value containing `.exe`
                                // and remembers that column's name. When several columns match,
                                // the last one in column order wins, and the choice is made
                                // separately for each row.
                                foreach (DataColumn loAppColumn in loTable.Columns)
                                {
                                    if (loAppColumn.ColumnName.ToLower() != "name")
                                    {
                                        if (loAppItem[loAppColumn.ColumnName].ToString().ToLower().Contains(".exe") == true)
                                            // get full path
                                            lsFullpath = loAppColumn.ColumnName;
                                    }
                                }
                                // If no column held `.exe`, `lsFullpath` is empty and indexing by
                                // it throws. The exception is swallowed and name stays DBNull, so
                                // the empty-name test below drops the row.
                                try
                                {
                                    loNewRow["name"] = clsNextFastPackage.ConvertHardcodedPathToFormattedPath( loAppItem[lsFullpath].ToString(), "x64");
                                }
                                catch
                                {
                                }

                                //  ev. windows, choclatey etc. raus

                                foreach (string lsItem in lsExFull)
                                {

                                    // The exclusion list is compared with the converted name, not
                                    // the raw column value.
                                    if (loNewRow["name"].ToString().ToLower().Contains(lsItem.ToLower()) == true)
                                        lbProcess = false;
                                }

                                // `ToString()` of a DBNull name gives an empty string, so rows
                                // with no path are dropped here. Unlike the file branch,
                                // application rows are not deduplicated at this point.
                                if (lbProcess == true && loNewRow["name"].ToString() != "")
                                {
                                    loResult.Rows.Add(loNewRow);
                                }
                            }
                        }
                    }
                }
            }

            // `Clone()` copies only the schema, giving an empty table with the same five columns
            // to fill without duplicates.
            DataTable loFinalTable = loResult.Clone();

            // remove doubles
            // file and programms
            foreach (DataRow loEntry in loResult.Rows)
            {
                // The first row for each name wins. File rows from a table come before that
                // table's application rows, so a file entry beats a later app entry with the same
                // name. `Select` equality uses the table's `CaseSensitive` setting, which defaults
                // to false.
                if (loFinalTable.Select("name='" + loEntry["name"].ToString().Replace("'", "''") + "'").Length == 0)
                {
                    DataRow loNewRow = loFinalTable.NewRow();
                    foreach (DataColumn loColumn in loResult.Columns)
                    {
                        // Copies every column by name, including DBNull values in `al_Path` and
                        // `al_Publisher`.
                        loNewRow[loColumn.ColumnName] = loEntry[loColumn.ColumnName];
                    }
                    loFinalTable.Rows.Add(loNewRow);
                }
            }

            // Restores the normal isolation level before the connection is closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;

            // Rows keep the order of their first occurrence in the snapshot tables.
            return loFinalTable;
        }

        /// <summary>
        /// Returns the first table of the release's `.checksum` XML file, creating that file from
        /// the release zip when only the zip exists. The connection string, language and
        /// application path are not read.
        /// </summary>
        public static DataTable robotreportGetDataChecksums(string lsClientId, string lsReleaseId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loTable = new DataTable();

            // Both files sit side by side in the client's `pesetup\packages` folder and share the
            // release id as their base name. When `lsClientId` is empty nothing is read and an
            // empty table with no columns is returned.
            string lsZipPath = lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\pesetup\\packages\\" + lsReleaseId + ".zip";
            string lsChecksumPath = lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\pesetup\\packages\\" + lsReleaseId + ".checksum";
            // zip file exists
            if (lsClientId != "")
            {
                // checksum exists?
                if ((System.IO.File.Exists(lsChecksumPath) == false) && (System.IO.File.Exists(lsZipPath) == true))
                {
                    // Runs only when the checksum file is missing and the zip is present. An
                    // existing checksum file is never regenerated, even if the zip changes later.
                    writeToLogFile("generating " + lsChecksumPath, ClueLogLevel._2_INFO);
                    clsChecksum.CreateChecksumFileFromZip(lsZipPath);
                }

                // Existence is checked again after generation, so a file created by the call above
                // is read in the same request.
                if (System.IO.File.Exists(lsChecksumPath) == true)
                {
                    writeToLogFile("reading " + lsChecksumPath, ClueLogLevel._2_INFO);

                    try
                    {
                        DataSet loData = new DataSet();
                        loData.ReadXml(lsChecksumPath);
                        // `Copy()` detaches the table from the temporary DataSet. A parse error,
                        // or a file with no tables, is swallowed and leaves the empty table.
                        loTable = loData.Tables[0].Copy();
                    }
                    catch
                    {
                    }
                }
            }

            // Callers get an empty, column-less table whenever the client id is empty, the files
            // are missing, or reading fails.
            return loTable;
        }

        /// <summary>
        /// Puts the software and test fragments side by side and appends a blank spacer row. The
        /// fragments are inserted as raw HTML without encoding. The length of the software fragment
        /// is logged.
        /// </summary>
        public static string robotreportGetHTMLHeader(string lsSoftwareContent, string lsTestContent, string lsTicketContent)
        {
            writeToLogFile("robotreportGetHTMLHeader [" + lsSoftwareContent.Length.ToString() + "]", ClueLogLevel._2_INFO);
            StringBuilder lsReport = new StringBuilder();
            // Two 48% floating columns separated by a 1% spacer that carries the `mobilehide`
            // class, 97% of the width in total.
            lsReport.AppendLine("<div style='width: 48%; float: left;'>");
            lsReport.AppendLine(lsSoftwareContent);
            lsReport.AppendLine("    </div><div style='width: 1%; float: left;' class='mobilehide'>&nbsp;</div><div style='width: 48%; float: left;'>");
            lsReport.AppendLine(lsTestContent);
            lsReport.AppendLine("</div>");

            // A single empty full-width row gives vertical space below the two floating columns.
            lsReport.AppendLine("<table style='width: 100%'>" +
                       "        <tr>" +
                       "            <td>&nbsp;</td>" +
                       "        </tr>" +
                       "    </table>");

            return lsReport.ToString();
        }


        /// <summary>
        /// Returns the "extensions" check value from `loCheckTable` under a translated heading, or
        /// an empty string when there is none. `lsApplicationPath` is not used.
        /// </summary>
        public static string robotreportGetHTMLExtensions(DataTable loCheckTable, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loLanguage = new DataTable();
            // The language table is the second table of `menu.xml`. If the file is missing or
            // unreadable, an empty table is passed by reference to `TranslateItem` instead.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loData = new DataSet();
                    loData.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loLanguage = loData.Tables[1].Copy();

                }
                catch
                {
                }
            }

            string lsExtensions = "";

            // Requires a `checktitle` column, whose value must equal "extensions" for a row to be
            // picked. When several rows match, the loop overwrites the value, so the last row
            // wins.
            foreach (DataRow loCheckItem in loCheckTable.Select("checktitle='extensions'"))
            {
                lsExtensions = loCheckItem["snapshotvalue"].ToString();
            }

            if (lsExtensions != "")
            {
                // The heading is added only for a non-empty value, so the caller can test the
                // result for "" to skip the section. The value itself is inserted as raw HTML.
                lsExtensions = "<h2 class='sidebarmenu'>" + clsString.TranslateItem("moduleextensions", "global", lsLanguage, ref loLanguage) + "</h2>" + lsExtensions;
            }
            return lsExtensions;
        }

        /// <summary>
        /// Renders the checks table. The columns are Check, then optional Library, then After
        /// Previous when `loDependencyTable` has rows, then After Installation, then After
        /// Uninstall when an uninstall snapshot name is given, then Verdict. An "Add Check" button
        /// follows the table. `loFinalTable` must provide `checktitle`, `snapshotvalue`, `result`,
        /// `verdict`, `id`, `softwareid`, `libraryvalue`, `previousvalue` and `uninstallvalue`.
        /// </summary>
        public static string robotreportGetHTMLChecks(DataTable loFinalTable, DataTable loDependencyTable, string lsClientId, string lsSoftwareId, string lsDeployId, string lsUserId, string lsSnapshotInstallFile, string lsSnapshotUpdateFile, string lsSnapshotUninstallFile, string lsPreviousTitle, bool lbShowLibrary, string lsLanguage, string lsApplicationPath, string lsMapPath, bool lbPrinterFriendly)
        {

            DataTable loLanguage = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loData = new DataSet();
                    loData.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loLanguage = loData.Tables[1].Copy();

                }
                catch
                {
                }
            }
            StringBuilder loHTML = new StringBuilder();
            // Every header cell gets this same width. With library shown the width is 20%, without
            // it 25%. When dependency rows exist it is 20% with library and 16% without, for
            // example 16% each for Check, After Previous, After Installation, After Uninstall and
            // Verdict.
            int lnDividion = 20;
            if (lbShowLibrary == false)
            {
                lnDividion = 25;
            }
            // optional check column
            if (loDependencyTable.Rows.Count > 0)
            {
                if (lbShowLibrary == true)
                {
                    lnDividion = 20;
                }
                else
                {
                    lnDividion = 16;
                }
            }

            // `table-layout: fixed` makes the browser use the header widths above rather than the
            // cell contents.
            loHTML.AppendLine("<h2 class='sidebarmenu'>" + clsString.TranslateItem("moduletestcenterchecks", "global", lsLanguage, ref loLanguage) + "</h2><br />");
            loHTML.AppendLine("<table style=\"width: 100%; table-layout: fixed;\" id=\"resulttable\">");
            loHTML.AppendLine("<tr style='min-height: 36px; height: 36px;'>");

            // The header colour flips before each cell starts, beginning from `#eeeeee`. The first
            // header is therefore white and the following present headers alternate grey and
            // white.
            string lsColor = "#eeeeee";
            if (lsColor == "#eeeeee")
                lsColor = "#ffffff";
            else
                lsColor = "#eeeeee";
            loHTML.AppendLine("<th style='width: " + lnDividion.ToString() + "%; background-color: " + lsColor + ";'>Check</th>");

            if (lbShowLibrary == true)
            {
                if (lsColor == "#eeeeee")
                    lsColor = "#ffffff";
                else
                    lsColor = "#eeeeee";
                loHTML.AppendLine("<th class=\"collapse minimized\" style='width: " + lnDividion.ToString() + "%; background-color: " + lsColor + ";'>Library</th>");
            }
            if (loDependencyTable.Rows.Count > 0)
            {
                if (lsColor == "#eeeeee")
                    lsColor = "#ffffff";
                else
                    lsColor = "#eeeeee";
                // The snapshot file names are placed in the header `title` attributes as tooltips.
                // This column appears only when `loDependencyTable` has rows.
                loHTML.AppendLine("<th class=\"collapse expanded\" style='width: " + lnDividion.ToString() + "%; background-color: " + lsColor + ";' title='" + lsSnapshotUpdateFile + "'>After Previous (" + lsPreviousTitle + ")</th>");
            }

            if (lsColor == "#eeeeee")
                lsColor = "#ffffff";
            else
                lsColor = "#eeeeee";
            loHTML.AppendLine("<th class=\"collapse expanded\" style='width: " + lnDividion.ToString() + "%; background-color: " + lsColor + ";' title='" + lsSnapshotInstallFile + "'>After Installation</th>");
            // The After Uninstall column exists only when an uninstall snapshot name was given.
            // The body cells below use the same test, so header and rows stay aligned.
            if (lsSnapshotUninstallFile != "")
            {
                if (lsColor == "#eeeeee")
                    lsColor = "#ffffff";
                else
                    lsColor = "#eeeeee";
                loHTML.AppendLine("<th class=\"collapse expanded\" style='width: " + lnDividion.ToString() + "%; background-color: " + lsColor + ";' title='" + lsSnapshotUninstallFile + "'>After Uninstall</th>");
            }
            if (lsColor == "#eeeeee")
                lsColor = "#ffffff";
            else
                lsColor = "#eeeeee";
            loHTML.AppendLine("<th style='width: " + lnDividion.ToString() + "%; background-color: " + lsColor + ";'>Verdict</th>");
            loHTML.AppendLine("</tr>");

            // `lnOdd` counts rows modulo 2 and is 1 for the 1st, 3rd, 5th row and so on. It
            // selects the darker shade on those rows.
            int lnOdd = 0;
            string lsRowColor = "";

            foreach (DataRow loRow in loFinalTable.Rows)
            {
                // Trace: row 1 sets it to 1, row 2 reaches 2 and resets to 0, row 3 sets it back
                // to 1.
                lnOdd = lnOdd + 1;
                if (lnOdd == 2)
                {
                    lnOdd = 0;
                }

                // Rows whose value contains a `<video` or `<img` tag get one wide value cell
                // instead of separate columns. Their colour continues from the running `lsColor`
                // rather than the zebra scheme of normal rows.
                if (loRow["snapshotvalue"].ToString().ToLower().Contains("<video") || loRow["snapshotvalue"].ToString().ToLower().Contains("<img"))
                {
                    if (lsColor == "#eeeeee")
                        lsColor = "#ffffff";
                    else
                        lsColor = "#eeeeee";
                    lsRowColor = lsColor;
                    loHTML.AppendLine("<tr style='height: 36px; min-height: 36px;'>");
                    loHTML.AppendLine("<td style='vertical-align: top; background-color: " + lsRowColor + ";'>" + loRow["checktitle"].ToString() + "</td>");
                    // optional check column
                    if (loDependencyTable.Rows.Count > 0)
                    {
                        // The value spans 4 columns when dependency rows exist. Otherwise it spans
                        // 3 with an uninstall snapshot and 2 without. The row then ends with the
                        // raw result text instead of a verdict selector.
                        loHTML.AppendLine("<td  style='vertical-align: top; background-color: " + lsRowColor + ";' colspan=\"4\">" + loRow["snapshotvalue"].ToString() + "</td>");
                    }
                    else
                    {
                        if (lsSnapshotUninstallFile != "")
                        {
                            loHTML.AppendLine("<td style='vertical-align: top; background-color: " + lsRowColor + ";' colspan=\"" + "3" + "\">" + loRow["snapshotvalue"].ToString() + "</td>");
                        }
                        else
                        {
                            loHTML.AppendLine("<td style='vertical-align: top; background-color: " + lsRowColor + ";' colspan=\"" + "2" + "\">" + loRow["snapshotvalue"].ToString() + "</td>");
                        }
                    }
                    loHTML.AppendLine("<td style='vertical-align: top; background-color: " + lsRowColor + ";'>" + loRow["result"].ToString() + "</td>");
                    loHTML.AppendLine("</tr>");
                }
                else
                {
                    // `lsColor` is reset so every normal row starts its first cell from the same
                    // point. On rows where `lnOdd` is 0 the cells alternate `#ffffff`/`#eeeeee`.
                    // On rows where it is 1 they alternate `#eeeeee`/`#dddddd`, giving a darker
                    // stripe every other row.
                    loHTML.AppendLine("<tr style='height: 36px; min-height: 36px;'>");
                    lsColor = "#eeeeee";
                    if (lsColor == "#eeeeee")
                        lsColor = "#ffffff";
                    else
                        lsColor = "#eeeeee";
                    lsRowColor = lsColor;
                    // On odd rows white becomes `#eeeeee` and grey becomes `#dddddd`, so every
                    // cell is one shade darker than on even rows.
                    if (lnOdd == 1)
                    {
                        if (lsColor == "#eeeeee")
                            lsRowColor = "#dddddd";
                        else
                            lsRowColor = "#eeeeee";
                    }
                    loHTML.AppendLine("<td style='vertical-align: top; background-color: " + lsRowColor + ";'>" + loRow["checktitle"].ToString() + "</td>");
                    // Each optional cell advances the colour only when it is actually emitted.
                    // Adjacent cells therefore always alternate, whichever columns are present.
                    if (lbShowLibrary == true)
                    {
                        if (lsColor == "#eeeeee")
                            lsColor = "#ffffff";
                        else
                            lsColor = "#eeeeee";
                        lsRowColor = lsColor;
                        if (lnOdd == 1)
                        {
                            if (lsColor == "#eeeeee")
                                lsRowColor = "#dddddd";
                            else
                                lsRowColor = "#eeeeee";
                        }
                        loHTML.AppendLine("<td style='background-color: " + lsRowColor + ";'>" + loRow["libraryvalue"].ToString() + "</td>");
                    }
                    // Shows the previous-release value under the After Previous header, only when
                    // dependency rows exist.
                    if (loDependencyTable.Rows.Count > 0)
                    {
                        if (lsColor == "#eeeeee")
                            lsColor = "#ffffff";
                        else
                            lsColor = "#eeeeee";
                        lsRowColor = lsColor;
                        if (lnOdd == 1)
                        {
                            if (lsColor == "#eeeeee")
                                lsRowColor = "#dddddd";
                            else
                                lsRowColor = "#eeeeee";
                        }
                        loHTML.AppendLine("<td style='background-color: " + lsRowColor + ";'>" + loRow["previousvalue"].ToString() + "</td>");
                    }
                    // optional check column
                    if (loDependencyTable.Rows.Count > 0)
                    {
                        // Both branches emit the same snapshot cell with the same colour step, so
                        // the After Installation column gets exactly one cell either way.
                        if (lsColor == "#eeeeee")
                            lsColor = "#ffffff";
                        else
                            lsColor = "#eeeeee";
                        lsRowColor = lsColor;
                        if (lnOdd == 1)
                        {
                            if (lsColor == "#eeeeee")
                                lsRowColor = "#dddddd";
                            else
                                lsRowColor = "#eeeeee";
                        }
                        loHTML.AppendLine("<td style='background-color: " + lsRowColor + ";'>" + loRow["snapshotvalue"].ToString() + "</td>");
                    }
                    else
                    {
                        if (lsColor == "#eeeeee")
                            lsColor = "#ffffff";
                        else
                            lsColor = "#eeeeee";
                        lsRowColor = lsColor;
                        if (lnOdd == 1)
                        {
                            if (lsColor == "#eeeeee")
                                lsRowColor = "#dddddd";
                            else
                                lsRowColor = "#eeeeee";
                        }
                        loHTML.AppendLine("<td style='background-color: " + lsRowColor + ";'>" + loRow["snapshotvalue"].ToString() + "</td>");
                    }
                    // Uninstall value cell, emitted under the same condition as the After
                    // Uninstall header.
                    if (lsSnapshotUninstallFile != "")
                    {
                        if (lsColor == "#eeeeee")
                            lsColor = "#ffffff";
                        else
                            lsColor = "#eeeeee";
                        lsRowColor = lsColor;
                        if (lnOdd == 1)
                        {
                            if (lsColor == "#eeeeee")
                                lsRowColor = "#dddddd";
                            else
                                lsRowColor = "#eeeeee";
                        }
                        loHTML.AppendLine("<td style='background-color: " + lsRowColor + ";'>" + loRow["uninstallvalue"].ToString() + "</td>");
                    }

                    // Verdict cell. It holds a selector, the raw result text, and for rows with a
                    // `softwareid` also the edit and remove buttons.
                    if (lsColor == "#eeeeee")
                        lsColor = "#ffffff";
                    else
                        lsColor = "#eeeeee";
                    lsRowColor = lsColor;
                    if (lnOdd == 1)
                    {
                        if (lsColor == "#eeeeee")
                            lsRowColor = "#dddddd";
                        else
                            lsRowColor = "#eeeeee";
                    }
                    loHTML.AppendLine("<td style='background-color: " + lsRowColor + ";vertical-align: top;'>");

                    // The match is exact and case-sensitive. "failed" offers failed, warning and
                    // ok, while "warning" offers only warning and ok. Any other result text, such
                    // as "ok", is written as-is with no selector.
                    switch (loRow["result"].ToString())
                    {
                        case "failed":
                            string lsVerdict = "failed";
                            if (loRow["verdict"].ToString() != "")
                                lsVerdict = loRow["verdict"].ToString();
                            loHTML.AppendLine("<div style='width: 100%;'>");
                            // `\\\"` in C# emits `\"`, so the handler receives a JSON string
                            // inside a JavaScript double-quoted literal. `verdictvalue` is left
                            // empty and the chosen option is passed separately as `this.value`.
                            // The select name is suffixed with the check id.
                            loHTML.AppendLine("<select name='verdict" + loRow["id"].ToString() + "' style='width: 95%;' " +
                                "onchange='checkverdictbuttonchange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"checkid\\\":\\\"" + loRow["id"].ToString() + "\\\"," +
                                 "\\\"softwareid\\\":\\\"" + lsSoftwareId + "\\\",\\\"deployid\\\":\\\"" + lsDeployId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"verdictvalue\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",this.value)' " +
                                "class='chosen' >");
                            string lsSelected = "";
                            // A stored verdict overrides the default. For example, result "failed"
                            // with verdict "ok" preselects ok. A stored value that is not among
                            // the options leaves nothing marked selected.
                            if (lsVerdict == "failed")
                                lsSelected = " selected ";
                            loHTML.AppendLine("<option color='#f17b00' value='failed' " + lsSelected + ">failed</option>");
                            lsSelected = "";
                            if (lsVerdict == "warning")
                                lsSelected = " selected ";
                            loHTML.AppendLine("<option color='#ffcc00' value='warning' " + lsSelected + ">warning</option>");
                            lsSelected = "";
                            if (lsVerdict == "ok")
                                lsSelected = " selected ";
                            loHTML.AppendLine("<option color='#ffffff' value='ok' " + lsSelected + ">ok</option>");
                            loHTML.AppendLine("</select>");
                            loHTML.AppendLine("</div>");
                            break;
                        case "warning":
                            string lsVerdictwarne = "warning";
                            if (loRow["verdict"].ToString() != "")
                                lsVerdictwarne = loRow["verdict"].ToString();
                            loHTML.AppendLine("<div style='width: 100%;'>");
                            // Same handler and JSON as the failed case, without the "failed"
                            // option, so a warning can only stay a warning or be accepted as ok.
                            loHTML.AppendLine("<select name='verdict" + loRow["id"].ToString() + "' style='width: 95%;' " +
                                "onchange='checkverdictbuttonchange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"checkid\\\":\\\"" + loRow["id"].ToString() + "\\\"," +
                                 "\\\"softwareid\\\":\\\"" + lsSoftwareId + "\\\",\\\"deployid\\\":\\\"" + lsDeployId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"verdictvalue\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",this.value)' " +
                                "class='chosen' >");
                            string lsSelectedwarne = "";
                            if (lsVerdictwarne == "warning")
                                lsSelectedwarne = " selected ";
                            loHTML.AppendLine("<option color='#ffcc00'  value='warning' " + lsSelectedwarne + ">warning</option>");
                            lsSelectedwarne = "";
                            if (lsVerdictwarne == "ok")
                                lsSelectedwarne = " selected ";
                            loHTML.AppendLine("<option color='#ffffff'  value='ok' " + lsSelectedwarne + ">ok</option>");
                            loHTML.AppendLine("</select>");
                            loHTML.AppendLine("</div>");
                            break;
                        default:
                            // Other results are inserted unencoded, so any HTML they contain is
                            // rendered.
                            loHTML.AppendLine(loRow["result"].ToString());
                            break;
                    }

                    // Edit and remove buttons appear only for checks that carry a `softwareid`.
                    // The JSON they send uses the `lsSoftwareId` parameter, not the row's value.
                    if (loRow["softwareid"].ToString() != "")
                    {
                        loHTML.AppendLine("<br />");

                        loHTML.AppendLine("   <div class=\"divButton\" style='width: 140px;' onclick='checkactionbuttonclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"checkid\\\":\\\"" + loRow["id"].ToString() + "\\\",\\\"softwareid\\\":\\\"" + lsSoftwareId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' > ");
                        loHTML.AppendLine("      Edit Check");
                        loHTML.AppendLine("   </div>");

                        loHTML.AppendLine("<br />");

                        loHTML.AppendLine("   <div class=\"divButton\" style='width: 140px;' onclick='checkdeletebuttonclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"checkid\\\":\\\"" + loRow["id"].ToString() + "\\\",\\\"softwareid\\\":\\\"" + lsSoftwareId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' > ");
                        loHTML.AppendLine("      Remove Check");
                        loHTML.AppendLine("   </div>");

                    }

                    loHTML.AppendLine("</td>");
                    loHTML.AppendLine("</tr>");
                }
            }
            loHTML.AppendLine("</table>");
            loHTML.AppendLine("<p>&nbsp;</p>");

            // The checkid "new" goes to the same `checkactionbuttonclick` handler used for
            // editing, so one dialog serves both creating and editing a check.
            loHTML.AppendLine("   <div class=\"divButton\" style='width: 160px;' onclick='checkactionbuttonclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"checkid\\\":\\\"new\\\",\\\"softwareid\\\":\\\"" + lsSoftwareId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' > ");
            loHTML.AppendLine("      Add Check");
            loHTML.AppendLine("   </div>");

            return loHTML.ToString();
        }



        /// <summary>
        /// Renders the ticket list as a scrollable table. Each row has an encoded ticket number,
        /// folder, profile, a colour-coded status, a scheduling icon, the assignee and owner, edit
        /// and delete dialog buttons, and a report link. `lsMapPath` is also used to locate the
        /// language file.
        /// </summary>
        public static string ticketGetHTMLItems(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loLanguage = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loData = new DataSet();
                    loData.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loLanguage = loData.Tables[1].Copy();

                }
                catch
                {
                }
            }
            StringBuilder lsMessage = new StringBuilder();
            // The fixed 500px height with vertical scrolling keeps long ticket lists from
            // stretching the page.
            lsMessage.AppendLine("<div style='max-height: 500px; height: 500px; overflow-y: scroll;'>");
            lsMessage.AppendLine("<table style='width: 100%' class='gridsearchtable'>");
            lsMessage.AppendLine("<tr style='background-color: #eeeeee; height: 36px;'>");
            lsMessage.AppendLine("<td>Ticket</td>");
            lsMessage.AppendLine("<td>Title</td>");
            lsMessage.AppendLine("<td>" + clsString.TranslateItem("profile", "global", lsLanguage, ref loLanguage) + "</td>");
            lsMessage.AppendLine("<td>" + clsString.TranslateItem("status", "global", lsLanguage, ref loLanguage) + "</td>");
            lsMessage.AppendLine("<td style='width: 36px;'></td>");
            lsMessage.AppendLine("<td>" + clsString.TranslateItem("assignee", "global", lsLanguage, ref loLanguage) + "</td>");
            lsMessage.AppendLine("<td>" + clsString.TranslateItem("owner", "global", lsLanguage, ref loLanguage) + "</td>");
            lsMessage.AppendLine("<td style='width: 36px;'></td>");
            lsMessage.AppendLine("<td style='width: 36px;'></td>");
            lsMessage.AppendLine("<td style='width: 36px;'></td>");
            lsMessage.AppendLine("</tr>");
            // The colour flips before each row, so the first data row is white after the grey
            // header and the rows alternate from there.
            string lsColor = "#eeeeee";
            foreach (DataRow loRow in loDataTable.Rows)
            {
                if (lsColor == "#eeeeee")
                    lsColor = "#ffffff";
                else
                    lsColor = "#eeeeee";

                lsMessage.AppendLine("<tr style='background-color: " + lsColor + "'>");
                lsMessage.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loRow["ticketnumber"].ToString()) + "</td>");
                lsMessage.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loRow["folder"].ToString()) + "</td>");
                lsMessage.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loRow["shelper_profile"].ToString()) + "</td>");
                int lnStatus = 0;
                try
                {
                    // A status that is empty or not numeric fails to convert and stays 0. That 0
                    // is still passed to `GetColorForTicketStatus`.
                    lnStatus = System.Convert.ToInt32(loRow["status"].ToString());
                }
                catch
                {
                }
                lsMessage.AppendLine("<td><div style='float: left; width: 16px; height: 16px; margin: 4px; background-color: " + clsString.GetColorForTicketStatus(lnStatus) + "; border: 1px #aaa solid;'>&nbsp;</div>" +
                    "<div style='float: left;'>" + System.Net.WebUtility.HtmlEncode(loRow["shelper_status"].ToString()) + "</div>" +
                    "</td>");
                // The clock icon is shown only for tickets with a machine. Its tooltip is the
                // machine name, a space, a colon, and then `shelper_fulltime`.
                if (loRow["Machine"].ToString() != "")
                {
                    lsMessage.AppendLine("<td><img src='/fragments2/content/images/scheduled.svg' title='" + System.Net.WebUtility.HtmlEncode(loRow["Machine"].ToString() + " :" + loRow["shelper_fulltime"].ToString()) + "' style='width: 22px; height: 22px; padding: 4px;' /></td>");
                }
                else
                {
                    lsMessage.AppendLine("<td></td>");
                }

                lsMessage.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loRow["AssigneeName"].ToString()) + "</td>");
                lsMessage.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loRow["OwnerName"].ToString()) + "</td>");

                // Both buttons open `jsoncommondialog` with the same JSON of client, ticket and
                // language. Only the dialog name differs: `ticketPropertyDialog` or
                // `ticketDeleteDialog`. The icon paths are built from `lsApplicationPath`.
                lsMessage.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + loRow["ticketid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"ticketPropertyDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/tickets.svg' title='" + clsString.TranslateItem("edit", "library", lsLanguage,  ref loLanguage) + "' style='width: 22px; height: 22px;' /></div></td>");
                lsMessage.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + loRow["ticketid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"ticketDeleteDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage,  ref loLanguage) + "' style='width: 22px; height: 22px;' /></div></td>");
                lsMessage.AppendLine("<td style='width: 36px;'>");
                // installrobot special
                if (loRow["CategoryType"].ToString() == "sat")
                {
                    // only browser robot for now
                    if (!loRow["shelper_reporturl"].ToString().Contains("ticket_id="))
                    {
                        // For "sat" tickets the report link is shown only when the report URL does
                        // not contain `ticket_id=`. Otherwise the last cell stays empty.
                        lsMessage.AppendLine("<a href='" + System.Net.WebUtility.HtmlEncode(loRow["shelper_reporturl"].ToString()) + "'><div class=\"divButton\"><img src='/fragments2/Content/images/report_yellow_success.svg' style='width: 22px; height: 22px;'></div></a>");
                    }
                }
                else  // all others
                {
                    // All other categories always get the report link, even when
                    // `shelper_reporturl` is empty.
                    lsMessage.AppendLine("<a href='" + System.Net.WebUtility.HtmlEncode(loRow["shelper_reporturl"].ToString()) + "'><div class=\"divButton\"><img src='/fragments2/Content/images/report_yellow_success.svg' style='width: 22px; height: 22px;'></div></a>");
                }
                lsMessage.AppendLine("</td>");
                lsMessage.AppendLine("</tr>");
            }
            lsMessage.AppendLine("</table>");
            lsMessage.AppendLine("</div>");
            return lsMessage.ToString();
        }

        /// <summary>
        /// Renders reservation tickets as device, start, time, subject and owner columns. The same
        /// edit and delete dialog buttons are used as in `ticketGetHTMLItems`, and the report link
        /// is built from the ticket id instead of a stored URL.
        /// </summary>
        public static string ticketGetHTMLReservationItems(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loLanguage = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loData = new DataSet();
                    loData.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loLanguage = loData.Tables[1].Copy();

                }
                catch
                {
                }
            }
            StringBuilder lsMessage = new StringBuilder();
            lsMessage.AppendLine("<div style='max-height: 500px; height: 500px; overflow-y: scroll;'>");
            lsMessage.AppendLine("<table style='width: 100%' class='gridsearchtable'>");
            lsMessage.AppendLine("<tr style='background-color: #eeeeee; height: 36px;'>");
            lsMessage.AppendLine("<td>" + clsString.TranslateItem("devicename", "global", lsLanguage, ref loLanguage) + "</td>");
            lsMessage.AppendLine("<td>" + clsString.TranslateItem("startdate", "scheduled", lsLanguage, ref loLanguage) + "</td>");
            lsMessage.AppendLine("<td>" + clsString.TranslateItem("time", "global", lsLanguage, ref loLanguage) + "</td>");
            lsMessage.AppendLine("<td>" + clsString.TranslateItem("lblTitleProduct", "global", lsLanguage, ref loLanguage) + "</td>");
            lsMessage.AppendLine("<td>" + clsString.TranslateItem("owner", "global", lsLanguage, ref loLanguage) + "</td>");
            lsMessage.AppendLine("<td style='width: 36px;'></td>");
            lsMessage.AppendLine("<td style='width: 36px;'></td>");
            lsMessage.AppendLine("<td style='width: 36px;'></td>");
            lsMessage.AppendLine("</tr>");
            string lsColor = "#eeeeee";
            foreach (DataRow loRow in loDataTable.Rows)
            {
                if (lsColor == "#eeeeee")
                    lsColor = "#ffffff";
                else
                    lsColor = "#eeeeee";

                // Rows alternate the same way as in the ticket list, starting white. Values from
                // the row are HTML-encoded before insertion.
                lsMessage.AppendLine("<tr style='background-color: " + lsColor + "'>");
                lsMessage.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loRow["shelper_pc"].ToString()) + "</td>");
                lsMessage.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loRow["shelper_from"].ToString()) + "</td>");
                lsMessage.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loRow["shelper_to"].ToString()) + "</td>");
                lsMessage.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loRow["shelper_subject"].ToString()) + "</td>");
                lsMessage.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loRow["OwnerLogin"].ToString()) + "</td>");
                lsMessage.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + loRow["ticketid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"ticketPropertyDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/tickets.svg' title='" + clsString.TranslateItem("edit", "library", lsLanguage, ref loLanguage) + "' style='width: 22px; height: 22px;' /></div></td>");
                lsMessage.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + loRow["ticketid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"ticketDeleteDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loLanguage) + "' style='width: 22px; height: 22px;' /></div></td>");
                // The report link always points to the installrobot uat page with the row's ticket
                // id as `ticket_id`. Every reservation row therefore gets a report button.
                lsMessage.AppendLine("<td style='width: 36px;'><a href='/fragments2/fragments/installrobot/uat?ticket_id=" + loRow["ticketid"].ToString() + "'><div class='divButton'><img src='/fragments2/Content/images/report_yellow_success.svg' style='width: 22px; height: 22px;'></div></a></td>");
                lsMessage.AppendLine("</tr>");
            }
            lsMessage.AppendLine("</table>");
            lsMessage.AppendLine("</div>");
            return lsMessage.ToString();
        }

    }
}
