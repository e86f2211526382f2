/*
 * Produces report data and HTML fragments for a web front end out of cached XML files, DataTables
 * that callers pass in, and SQL queries. reportSoftwareGetDataTopInstalledFull reads a per-client
 * cache file, but only after isPathInFolder has confirmed that the built paths stay under the
 * clients folder. matchSoftwareIdTable works through detection rules in a fixed order and writes
 * software ids into a caller's table. The two reportHistory builders and softwareGetDataHeader
 * each load translations from content\menu.xml themselves. The methods that query the database
 * open a clsDB connection, switch it to READ UNCOMMITTED, and switch it back to READ COMMITTED
 * before disconnecting.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns the first table of the cached XML file "&lt;guideline&gt;_cached.xml" in the
        /// client's envscan folder. It returns an empty DataTable with no columns when
        /// lbForceReload is true, when the file is absent, or when either path resolves outside its
        /// parent folder. No data is rebuilt when the cache is skipped, so a forced reload also
        /// yields the empty table. An XML file that holds no table makes Tables[0] throw, and that
        /// exception is not caught.
        /// </summary>
        public static DataTable reportSoftwareGetDataTopInstalledFull(string lsClientId, string lsGuidelineId, bool lbForceReload, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            clsWebElements.writeToLogFileX("reportSoftwareGetDataTopInstalled clientid    " + lsClientId, WelraNex.ClueLogLevel._2_INFO);
            clsWebElements.writeToLogFileX("reportSoftwareGetDataTopInstalled guidelineid " + lsGuidelineId, WelraNex.ClueLogLevel._2_INFO);
            DataTable dataTable = new DataTable();
            // Paths are joined with backslashes, so lsMapPath is expected without a trailing
            // separator. For example, "D:\site" gives
            // "D:\site\cluebizdata\clients\<client>\envscan\".
            string lsClientsFolder = lsMapPath + "\\cluebizdata\\clients\\";
            string lsEnvScanFolder = lsClientsFolder + lsClientId + "\\envscan\\";
            string lsCachedFile = lsEnvScanFolder + lsGuidelineId + "_cached.xml";
            // The && operators short-circuit, so both containment checks run before File.Exists. A
            // client id such as "..\other" resolves the envscan folder outside the clients folder,
            // fails the first check, and the file system is not probed at all.
            if (isPathInFolder(lsEnvScanFolder, lsClientsFolder) && isPathInFolder(lsCachedFile, lsEnvScanFolder) && File.Exists(lsCachedFile) && !lbForceReload)
            {
                dataTable = new DataTable();
                DataSet dataSet = new DataSet();
                dataSet.ReadXml(lsCachedFile);
                // Copy detaches the table from the temporary DataSet, so the caller receives a
                // standalone table that can be added to another DataSet.
                dataTable = dataSet.Tables[0].Copy();
            }
            return dataTable;
        }

        /// <summary>
        /// Decides whether lsPath lies strictly inside lsFolder once both are resolved to absolute
        /// paths. GetFullPath collapses "." and ".." segments, so "C:\a\clients\x\..\..\web.config"
        /// becomes "C:\a\web.config" and fails the test against "C:\a\clients\".
        /// </summary>
        private static bool isPathInFolder(string lsPath, string lsFolder)
        {
            try
            {
                // Trailing separators are trimmed and exactly one is appended. This stops a
                // sibling folder from passing as a prefix: "C:\a\clients" becomes "C:\a\clients\",
                // which "C:\a\clients2\f.xml" does not start with. The folder itself, without a
                // trailing separator, also does not match.
                string lsFullFolder = Path.GetFullPath(lsFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // The comparison ignores case, matching the case-insensitive file names on
                // Windows.
                return Path.GetFullPath(lsPath).StartsWith(lsFullFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any exception from GetFullPath, such as a null path or illegal characters,
                // counts as "not inside". Callers therefore treat a bad path the same way as an
                // escaping one.
                return false;
            }
        }

        /// <summary>
        /// Fills originalsoftwareid and a new detectionType column in softwareTable from the rules
        /// in detectTable (columns softwareid, type, parameter). The passes run in a fixed
        /// priority. Upgrade codes overwrite unconditionally. Product codes and uninstall keys,
        /// display names, and alternate display names only fill rows that are still null. The
        /// ignore rules run last and blank out every row they match, whatever was assigned before.
        /// detectTable is changed as well, because rule rows without a software id are deleted from
        /// it.
        /// </summary>
        private static void matchSoftwareIdTable(DataTable detectTable, ref DataTable softwareTable)
        {
            // This line runs outside the try block. softwareTable must not already have a
            // detectionType column, or Columns.Add throws to the caller before any matching is
            // done.
            softwareTable.Columns.Add("detectionType", typeof(string));
            clsWebElements.writeToLogFileX("matchSoftwareIdTable", WelraNex.ClueLogLevel._2_INFO);
            clsWebElements.writeToLogFileX("matchSoftwareIdTable detectTable " + detectTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            foreach (DataColumn column in detectTable.Columns)
                clsWebElements.writeToLogFileX(column.ColumnName, WelraNex.ClueLogLevel._2_INFO);
            try
            {
                // The loop walks backward so that the indexes still to be visited stay valid when
                // Delete removes a freshly added row from the collection outright. Deleted rows
                // also drop out of the Select calls below, which return only current rows.
                for (int index = detectTable.Rows.Count - 1; index >= 0; --index)
                {
                    DataRow row = detectTable.Rows[index];
                    if (row["softwareid"].ToString() == "")
                        row.Delete();
                }
                // Upgrade-code rules assign without checking for an existing value. If two rules
                // share the same parameter, the later one in Select order wins.
                foreach (DataRow row in detectTable.Select("type='upgradecode'"))
                {
                    foreach (DataRow dataRow in softwareTable.Select("shelper_originalupgradecode='" + row["parameter"]?.ToString() + "'"))
                    {
                        dataRow["originalsoftwareid"] = row["softwareid"];
                        dataRow["detectionType"] = row["type"];
                    }
                }
                // All four key types compare against the same shelper_originalproductcode column.
                // Each row keeps the first software id it receives, because of the IsNull guard.
                foreach (DataRow row in detectTable.Select("type='productcode' OR type='uninstallkey' OR type='uninstallkeyx86' OR type='uninstallkeyx64' "))
                {
                    foreach (DataRow dataRow in softwareTable.Select("shelper_originalproductcode='" + row["parameter"]?.ToString() + "'"))
                    {
                        if (dataRow.IsNull("originalsoftwareid"))
                        {
                            dataRow["originalsoftwareid"] = row["softwareid"];
                            dataRow["detectionType"] = row["type"];
                        }
                    }
                }
                // Display-name rules run after all code-based rules. Thanks to the IsNull guard,
                // they only reach rows that no upgrade code, product code or uninstall key has
                // claimed.
                foreach (DataRow row in detectTable.Select("type='displayname'"))
                {
                    // The lowered parameter becomes an unanchored regex: '*', '+' and '%' each
                    // turn into ".*". For example, "%acrobat reader%" becomes ".*acrobat reader.*"
                    // and matches "adobe acrobat reader dc".
                    string lpattern = row["parameter"].ToString().ToLower().Replace("*", ".*").Replace("+", ".*").Replace("%", ".*");
                    foreach (DataRow dataRow2 in softwareTable.Rows)
                    {
                        if (dataRow2.IsNull("originalsoftwareid"))
                        {
                            bool flag = false;
                            string lmatch = dataRow2["shelper_originaldisplayname"].ToString().ToLower();
                            // Only a '%' in the parameter switches to regex matching. Without one,
                            // the whole lowered parameter must equal the lowered display name, so
                            // "7-zip" matches "7-Zip" but not "7-Zip 19.00".
                            if (row["parameter"].ToString().ToLower().Contains('%'))
                            {
                                if (Regex.IsMatch(lmatch, lpattern))
                                    flag = true;
                            }
                            else if (lmatch == row["parameter"].ToString().ToLower())
                                flag = true;
                            if (flag)
                            {
                                dataRow2["originalsoftwareid"] = row["softwareid"];
                                dataRow2["detectionType"] = row["type"];
                            }
                        }
                    }
                }
                // Same matching as the displayname pass, but it runs only after that pass has
                // finished. Alternate names therefore apply only to rows that no primary
                // display-name rule has claimed.
                foreach (DataRow row in detectTable.Select("type='displaynamealternate'"))
                {
                    string lpattern = row["parameter"].ToString().ToLower().Replace("*", ".*").Replace("+", ".*").Replace("%", ".*");
                    foreach (DataRow dataRow2 in softwareTable.Rows)
                    {
                        if (dataRow2.IsNull("originalsoftwareid"))
                        {
                            bool flag = false;
                            string lmatch = dataRow2["shelper_originaldisplayname"].ToString().ToLower();
                            if (row["parameter"].ToString().ToLower().Contains('%'))
                            {
                                if (Regex.IsMatch(lmatch, lpattern))
                                    flag = true;
                            }
                            else if (lmatch == row["parameter"].ToString().ToLower())
                                flag = true;
                            if (flag)
                            {
                                dataRow2["originalsoftwareid"] = row["softwareid"];
                                dataRow2["detectionType"] = row["type"];
                            }
                        }
                    }
                }
                // The ignore pass has no IsNull guard. A match here replaces any earlier
                // assignment, and the rule type is recorded as detectionType.
                foreach (DataRow row in detectTable.Select("type='displaynameignore'"))
                {
                    string lpattern = row["parameter"].ToString().ToLower().Replace("*", ".*").Replace("+", ".*").Replace("%", ".*");
                    foreach (DataRow dataRow in softwareTable.Rows)
                    {
                        bool flag = false;
                        string lmatch = dataRow["shelper_originaldisplayname"].ToString().ToLower();
                        if (row["parameter"].ToString().ToLower().Contains('%'))
                        {
                            if (Regex.IsMatch(lmatch, lpattern))
                                flag = true;
                        }
                        else if (lmatch == row["parameter"].ToString().ToLower())
                            flag = true;
                        if (flag)
                        {
                            // An empty string, not DBNull, marks ignored rows. Later IsNull checks
                            // treat these rows as decided, and consumers can tell them apart from
                            // rows that are simply unmatched.
                            dataRow["originalsoftwareid"] = (object)"";
                            dataRow["detectionType"] = row["type"];
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends matching at the step where it occurred, for example a regex
                // that Regex rejects, a Select filter it cannot parse, or a missing column.
                // Assignments made before that point stay in softwareTable, and only the message
                // is logged.
                clsWebElements.writeToLogFileX("matchsoftwareidtable " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }
        }

        /// <summary>
        /// Renders deployment-history rows as an HTML table. The header row is followed by one row
        /// per input row, and both have thirteen cells in the same order. Values from loDataTable
        /// are concatenated into the markup as they are. DataRow lookups ignore case when no two
        /// columns differ only by case, which is why "name" and "Name" reach the same column.
        /// </summary>
        public static string reportHistoryGetHTMLList(DataTable loDataTable, int liHeight, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            DataTable loMenuLanguageTable = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet dataSet = new DataSet();
                    dataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Tables[1] is the second table that ReadXml builds from menu.xml. A missing
                    // or unreadable file leaves loMenuLanguageTable empty, and the same table is
                    // passed by reference to every TranslateItem call.
                    loMenuLanguageTable = dataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }
            clsString clsString = new clsString();
            // A positive liHeight wraps the table in a fixed-height scrolling div. Zero or a
            // negative value gives the bare table, and the matching close tag is written only
            // under the same condition.
            if (liHeight > 0)
                stringBuilder.AppendLine("<div style=\"height: " + liHeight.ToString() + "px; overflow-y: scroll;\">");
            stringBuilder.AppendLine("<table style=\"width: 100%;\" class=\"gridsearchtable\">");
            // The header row uses #eeeeee. The toggle at the top of the loop flips the color
            // before each data row, so data rows alternate white, grey, white, starting with
            // white.
            string str1 = "#eeeeee";
            stringBuilder.AppendLine("<tr style=\"background-color: " + str1 + "; height: 36px;\">");
            stringBuilder.AppendLine("<td></td>");
            stringBuilder.AppendLine("<td style=\"width: 12%;\">" + clsString.TranslateItem("lblTitleDeviceName", "global", lsLanguage, ref loMenuLanguageTable) + "</td>");
            stringBuilder.AppendLine("<td style=\"width: 36px; min-width: 36px;\"></td>");
            stringBuilder.AppendLine("<td style=\"width: 12%;\">" + clsString.TranslateItem("lblTitleTask", "deliveries.staging", lsLanguage, ref loMenuLanguageTable) + "</td>");
            stringBuilder.AppendLine("<td style=\"width: 36px; min-width: 36px;\"></td>");
            stringBuilder.AppendLine("<td style=\"width: 28%;\">" + clsString.TranslateItem("lblTitleProduct", "global", lsLanguage, ref loMenuLanguageTable) + "</td>");
            stringBuilder.AppendLine("<td style=\"width: 140px;\">" + clsString.TranslateItem("scheduledstart", "scheduled", lsLanguage, ref loMenuLanguageTable) + "</td>");
            stringBuilder.AppendLine("<td style=\"width: 80px;\">" + clsString.TranslateItem("scheduledend", "scheduled", lsLanguage, ref loMenuLanguageTable) + "</td>");
            stringBuilder.AppendLine("<td style=\"width: 15%;\"><div style='max-height: 36px; overflow: hidden;'>" + clsString.TranslateItem("message", "global", lsLanguage, ref loMenuLanguageTable) + "</div></td>");
            stringBuilder.AppendLine("<td style=\"width: 36px; min-width: 36px;\">" + clsString.TranslateItem("amount", "global", lsLanguage, ref loMenuLanguageTable) + "</td>");
            stringBuilder.AppendLine("<td></td>");
            stringBuilder.AppendLine("<td></td>");
            stringBuilder.AppendLine("<td style=\"width: 36px; min-width: 36px;\"></td>");
            stringBuilder.AppendLine("</tr>");
            foreach (DataRow row in loDataTable.Rows)
            {
                if (str1 == "#eeeeee")
                    str1 = "#ffffff";
                else
                    str1 = "#eeeeee";
                stringBuilder.AppendLine("<tr style=\"background-color: " + str1 + "; height: 36px;\">");
                stringBuilder.AppendLine("<td style=\"width: 36px; min-width: 36px;\"  class=\"mobilehide\">");
                // The onclick builds a JSON object inside a JavaScript string literal, using
                // escaped double quotes, and passes it to jsoncommondialog with the dialog name
                // stagingPowerDialog. A "~" in simage_online is replaced by the site prefix, so
                // "~Content/images/on.svg" becomes "/fragments2/Content/images/on.svg".
                stringBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + row["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + row["computerid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingPowerDialog\",false)' class='divButton'><img src='" + row["simage_online"].ToString().Replace("~", "/fragments2/") + "' style='width: 22px; height: 22px;'></div>");
                stringBuilder.AppendLine("</td>");
                stringBuilder.AppendLine("<td style=\"width: 12%;\">" + row["ComputerName"].ToString() + "</td>");
                string str2 = "/fragments2/content/images/transparent.png";
                // The task name picks an icon after lowercasing, so "Install" and "INSTALL" both
                // get install.svg. Any other task, or an empty one, keeps the transparent
                // placeholder so the cell keeps its width.
                switch (row["name"].ToString().ToLower())
                {
                    case "install":
                        str2 = "/fragments2/content/images/install.svg";
                        break;
                    case "repair":
                        str2 = "/fragments2/content/images/repair.svg";
                        break;
                    case "uninstall":
                        str2 = "/fragments2/content/images/uninstall.svg";
                        break;
                }
                stringBuilder.AppendLine("<td style=\"width: 36px; min-width: 36px;\"><img src='" + str2 + "' style='width: 22px; height: 22px;' /></td>");
                stringBuilder.AppendLine("<td style=\"width: 12%;\">" + clsString.TranslateItem(row["Name"].ToString(), "global", lsLanguage, ref loMenuLanguageTable) + "</td>");
                stringBuilder.AppendLine("<td style=\"width: 36px; min-width: 36px;\">" + row["shelper_imagesoftware"].ToString() + "</td>");
                // The architecture argument is always "x86" here, and the same call with the same
                // arguments is used in reportHistoryGetHTMLListOverview.
                stringBuilder.AppendLine("<td style=\"width: 28%;\">" + clsString.GetSoftwareName(row["ManufacturerTitle"].ToString(), row["Product"].ToString(), row["Version"].ToString(), row["ReleaseName"].ToString(), "x86", "", row["packagetypeid"].ToString(), true, "") + "</td>");
                string str3 = "";
                try
                {
                    // DateTime.Parse reads the value using the current culture. An empty or
                    // unparsable start date throws, the empty catch swallows it, and the cell is
                    // left blank instead of the whole render failing.
                    str3 = DateTime.Parse(row["shelper_startdate"].ToString()).ToString("dd.MM.yyyy HH:mm:ss");
                }
                catch
                {
                }
                stringBuilder.AppendLine("<td style=\"width: 140px; text-align: right;\">" + str3 + "</td>");
                string str4 = "";
                try
                {
                    // The finish date is handled the same way. A row that is still running, with
                    // an empty shelper_finish, shows only the &nbsp; in its cell.
                    str4 = DateTime.Parse(row["shelper_finish"].ToString()).ToString("dd.MM.yyyy HH:mm:ss");
                }
                catch
                {
                }
                stringBuilder.AppendLine("<td style=\"width: 80px; text-align: right;\">" + str4 + "&nbsp;</td>");
                stringBuilder.AppendLine("<td style=\"width: 15%;\"><div style='max-height: 36px; overflow: hidden;'>" + row["shelper_message"].ToString() + "</div></td>");
                stringBuilder.AppendLine("<td style=\"width: 36px; min-width: 36px;\">" + row["ErrorCount"].ToString() + "</td>");
                // The info button sends clientid, deployid, computerid and language to the
                // soeInfoDialog. The image path is rooted at lsApplicationPath, while the store
                // and report links below use fixed /fragments2 paths.
                stringBuilder.AppendLine("<td style=\"width: 36px; min-width: 36px;\"><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + row["clientid"].ToString() + "\\\",\\\"deployid\\\":\\\"" + row["deployid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + row["computerid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"soeInfoDialog\",false)' ><img src='" + lsApplicationPath + "/Content/images/info.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref loMenuLanguageTable) + "' style='width: 22px; height: 22px;' /></div></td>");
                stringBuilder.AppendLine("<td style=\"width: 36px; min-width: 36px;\"><a href='/fragments2/Deliveries/packagestore?cid=" + row["computerid"].ToString() + "&clientid=" + row["clientid"].ToString() + "'><div class='divButton'><img src='/fragments2/Content/images/store.svg' title='Bericht' style='width: 22px; height: 22px;'></div></a></td>");
                stringBuilder.AppendLine("<td style=\"width: 36px; min-width: 36px;\"><a href='/fragments2/Deliveries/Reports/QualityCheck?id=" + row["computerid"].ToString() + "&clientid=" + row["clientid"].ToString() + "'><div class='divButton'><img src='/fragments2/Content/images/report_orange_success.svg' title='Bericht' style='width: 22px; height: 22px;'></div></a></td>");
                stringBuilder.AppendLine("</tr>");
            }
            stringBuilder.AppendLine("</table>");
            if (liHeight > 0)
                stringBuilder.AppendLine("</div>");
            clsString = null;
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Aggregates install and repair history rows per deploy id into a temporary table, then
        /// renders one HTML row per deployment, busiest first. Each row carries an info button that
        /// opens the deployment history dialog for the given client and date range. lsDateFrom and
        /// lsDateTo are only passed through into that dialog's JSON and do not filter the input
        /// tables.
        /// </summary>
        public static string reportHistoryGetHTMLListOverview(DataTable loDataTableInstall, DataTable loDataTableRepair, string lsClientId, string lsDateFrom, string lsDateTo, int liHeight, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            DataTable loMenuLanguageTable = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet dataSet = new DataSet();
                    dataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuLanguageTable = dataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }
            clsString clsString = new clsString();
            // This working table acts as a keyed accumulator. Each deploy id gets one row, and the
            // Select on deployid below serves as the lookup.
            DataTable dataTable = new DataTable();
            dataTable.Columns.Add("deployid", typeof(string));
            dataTable.Columns.Add("softwarename", typeof(string));
            dataTable.Columns.Add("shelper_image", typeof(string));
            dataTable.Columns.Add("countinstall", typeof(int));
            dataTable.Columns.Add("countrepair", typeof(int));
            dataTable.Columns.Add("countall", typeof(int));
            clsWebElements.writeToLogFile("reportHistoryGetHTMLListOverview " + loDataTableInstall.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            foreach (DataRow row in loDataTableInstall.Rows)
            {
                // The first row seen for a deploy id supplies its software name and image, and
                // later rows only raise the counter. If install rows hold deploy A twice and B
                // once, A ends with countinstall 2 and B with 1.
                DataRow[] dataRowArray = dataTable.Select("deployid='" + row["deployid"].ToString() + "'");
                if (dataRowArray.Length == 0)
                {
                    DataRow dataRow = dataTable.NewRow();
                    dataRow["deployid"] = (object)row["deployid"].ToString();
                    dataRow["softwarename"] = (object)clsString.GetSoftwareName(row["ManufacturerTitle"].ToString(), row["Product"].ToString(), row["Version"].ToString(), row["ReleaseName"].ToString(), "x86", "", row["packagetypeid"].ToString(), true, "");
                    dataRow["shelper_image"] = (object)row["shelper_imagesoftware"].ToString();
                    dataRow["countinstall"] = (object)1;
                    dataRow["countrepair"] = (object)0;
                    dataTable.Rows.Add(dataRow);
                }
                else
                    dataRowArray[0]["countinstall"] = (object)(Convert.ToInt32(dataRowArray[0]["countinstall"]) + 1);
            }
            // Repair rows go into the same accumulator. A deploy id that occurs only in repairs
            // gets a new row with countinstall 0. Continuing the example, one repair for A gives A
            // 2 and 1, and B keeps 1 and 0.
            foreach (DataRow row in loDataTableRepair.Rows)
            {
                DataRow[] dataRowArray = dataTable.Select("deployid='" + row["deployid"].ToString() + "'");
                if (dataRowArray.Length == 0)
                {
                    DataRow dataRow = dataTable.NewRow();
                    dataRow["deployid"] = (object)row["deployid"].ToString();
                    dataRow["softwarename"] = (object)clsString.GetSoftwareName(row["ManufacturerTitle"].ToString(), row["Product"].ToString(), row["Version"].ToString(), row["ReleaseName"].ToString(), "x86", "", row["packagetypeid"].ToString(), true, "");
                    dataRow["shelper_image"] = (object)row["shelper_imagesoftware"].ToString();
                    dataRow["countinstall"] = (object)0;
                    dataRow["countrepair"] = (object)1;
                    dataTable.Rows.Add(dataRow);
                }
                else
                    dataRowArray[0]["countrepair"] = (object)(Convert.ToInt32(dataRowArray[0]["countrepair"]) + 1);
            }
            // countall is filled only after both loops, so it covers installs and repairs
            // together. In the example, A gets 3 and B gets 1. Select("", "") returns all current
            // rows.
            foreach (DataRow dataRow in dataTable.Select("", ""))
                dataRow["countall"] = (object)(Convert.ToInt32(dataRow["countinstall"]) + Convert.ToInt32(dataRow["countrepair"]));
            clsWebElements.writeToLogFile("reportHistoryGetHTMLListOverview loOverviewTable " + dataTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            if (liHeight > 0)
                stringBuilder.AppendLine("<div style=\"height: " + liHeight.ToString() + "px; overflow-y: scroll;\">");
            stringBuilder.AppendLine("<table style=\"width: 100%;\" class=\"gridsearchtable\">");
            string str = "#eeeeee";
            stringBuilder.AppendLine("<tr style=\"background-color: " + str + "; height: 36px;\">");
            stringBuilder.AppendLine("<td style=\"width: 32px;\"></td>");
            stringBuilder.AppendLine("<td style=\"width: 80%;\">" + clsString.TranslateItem("lblTitleProduct", "global", lsLanguage, ref loMenuLanguageTable) + "</td>");
            stringBuilder.AppendLine("<td style=\"width: 10%;\">" + clsString.TranslateItem("install", "global", lsLanguage, ref loMenuLanguageTable) + "</td>");
            stringBuilder.AppendLine("<td style=\"width: 10%;\">" + clsString.TranslateItem("repair", "global", lsLanguage, ref loMenuLanguageTable) + "</td>");
            stringBuilder.AppendLine("<td style='width: 36px;'></td>");
            stringBuilder.AppendLine("</tr>");
            // Sorting on countall descending puts the most frequently deployed software first, so
            // A (3) is rendered before B (1).
            foreach (DataRow row in dataTable.Select("", "countall desc"))
            {
                if (str == "#eeeeee")
                    str = "#ffffff";
                else
                    str = "#eeeeee";
                stringBuilder.AppendLine("<tr style=\"background-color: " + str + "; height: 36px;\">");
                stringBuilder.AppendLine("<td style=\"width: 32px;\">" + row["shelper_image"].ToString() + "</td>");
                stringBuilder.AppendLine("<td style=\"width: 80%;\">" + row["softwarename"].ToString() + "</td>");
                stringBuilder.AppendLine("<td style=\"width: 10%;\">" + row["countinstall"].ToString() + "</div></td>");
                stringBuilder.AppendLine("<td style=\"width: 10%;\">" + row["countrepair"].ToString() + "</div></td>");
                // Unlike the per-row list, this dialog receives the caller's lsClientId together
                // with the date range, because an overview row stands for many history rows.
                stringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"deployid\\\":\\\"" + row["deployid"].ToString() + "\\\",\\\"datefrom\\\":\\\"" + lsDateFrom + "\\\",\\\"dateto\\\":\\\"" + lsDateTo + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"deploymentHistoryTooltipDialog\",false)' ><img src='" + lsApplicationPath + "/Content/images/info.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref loMenuLanguageTable) + "' style='width: 22px; height: 22px;' /></div></td>");
                stringBuilder.AppendLine("</tr>");
            }
            stringBuilder.AppendLine("</table>");
            if (liHeight > 0)
                stringBuilder.AppendLine("</div>");
            clsString = null;
            return stringBuilder.ToString();
        }


        /// <summary>
        /// Builds a name/value table describing one piece of software for a header panel, and fills
        /// clientid on every row at the end. A deploy id is looked up through the package tables,
        /// and a display name is looked up in the raw registry rows. A deploy id that matches
        /// nothing falls back to the registry path. The name column holds translated labels or
        /// fixed keys such as "Type" and "shelper_image", which callers can use to find the image
        /// URL.
        /// </summary>
        public static DataTable softwareGetDataHeader(string lsDeployId, string lsDisplayName, string lsMultiClientId, string lsConnectionString, string lsLanguage, string lsMapPath)
        {
            DataTable loMenuLanguageTable = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet dataSet = new DataSet();
                    dataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuLanguageTable = dataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }
            clsWebElements.writeToLogFile("softwareGetDataHeader DeployId: " + lsDeployId, WelraNex.ClueLogLevel._2_INFO);
            clsWebElements.writeToLogFile("softwareGetDataHeader DisplayName: " + lsDisplayName, WelraNex.ClueLogLevel._2_INFO);
            clsDB clsDb = new clsDB("");
            clsDb.ConnectionString = lsConnectionString;
            clsDb.TimeOut = 1800;
            clsDb.Connected = true;
            // The session reads uncommitted data for the duration of these reports. The level is
            // set back before Connected is switched off, so later use of the same session starts
            // from READ COMMITTED again.
            clsDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            new clsReport("");
            DataTable dataTable1 = new DataTable();
            dataTable1.Columns.Add("name", typeof(string));
            dataTable1.Columns.Add("value", typeof(string));
            dataTable1.Columns.Add("sFieldDescription", typeof(string));
            dataTable1.Columns.Add("clientid", typeof(string));
            string str1 = "";
            string str2 = "";
            string str3 = "";
            string str4 = "";
            string str5 = "";
            // The first lookup runs only when a deploy id is given with no display name. If
            // several joined rows come back, the values of the last row are the ones that remain.
            if (lsDeployId != "" && lsDisplayName == "")
            {
                string str6 = "";
                foreach (DataRow row in clsDb.GetDataTable("SELECT * FROM pe_Software join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerId join pe_Package on pe_Package.softwareid=pe_Software.softwareid join pe_Release on pe_Release.PackageId=pe_Package.PackageId join pe_deployxml on pe_deployxml.releaseid=pe_Release.releaseid  where deployid='" + escapeSqlLiteral(lsDeployId) + "'", true).Rows)
                {
                    str6 = row["softwareid"].ToString();
                    str3 = row["product"].ToString();
                    str4 = row["version"].ToString();
                    str1 = row["packagetypeid"].ToString();
                    str2 = row["releasename"].ToString();
                    str5 = row["client_id"].ToString();
                }
                // No software matched the deploy id, so the id is read as "displayname|other". The
                // part before the first '|' becomes the display name, and clearing lsDeployId
                // steers execution to the registry branch. Such an id must contain a '|', because
                // otherwise indexing [1] throws. For example, "Foo Tool|x" gives the display name
                // "Foo Tool".
                if (str6 == "")
                {
                    lsDisplayName = lsDeployId.Split(Convert.ToChar("|"))[0];
                    _ = lsDeployId.Split(Convert.ToChar("|"))[1];
                    lsDeployId = "";
                }
            }
            // For the package type id compared here, the header is built from fixed values:
            // manufacturer "Microsoft", product text from
            // clsString.GetWindowsVersionFromBuild("10", release name), and the windows.svg image.
            // str1 is set only by the first query above, so a deploy id passed together with a
            // display name skips this branch.
            if (str1.ToUpper() == "9EC362A5-E60C-44B0-A9CC-BF70EA84BA30")
            {
                string str6 = "/fragments2/Content/images/windows.svg";
                DataTable dataTable2 = dataTable1;
                DataRow row1 = dataTable2.NewRow();
                row1["name"] = (object)clsString.TranslateItem("lblTitleManufacturer", "global", lsLanguage, ref loMenuLanguageTable);
                row1["value"] = (object)"Microsoft";
                dataTable2.Rows.Add(row1);
                DataRow row2 = dataTable1.NewRow();
                row2["name"] = (object)clsString.TranslateItem("lblTitleProduct", "global", lsLanguage, ref loMenuLanguageTable);
                row2["value"] = (object)(str3 + " " + str4 + " " + clsString.GetWindowsVersionFromBuild("10", str2));
                dataTable1.Rows.Add(row2);
                DataRow row3 = dataTable1.NewRow();
                row3["name"] = (object)"shelper_image";
                row3["value"] = (object)str6;
                dataTable1.Rows.Add(row3);
            }
            else if (lsDeployId != "")
            {
                // Each joined row adds its own group of rows: manufacturer, product plus version,
                // release, languages, Type, file size and image. A deploy id that matches several
                // rows therefore produces repeated groups.
                foreach (DataRow row in clsDb.GetDataTable("SELECT *, (select top(1) [releaseid] from pe_Release join pe_Package on pe_Package.PackageID=pe_Release.PackageID where pe_Package.SoftwareID=pe_Software.SoftwareID) [ReleaseID] FROM pe_Software join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerId join pe_Package on pe_Package.softwareid=pe_Software.softwareid join pe_Release on pe_Release.packageid=pe_Package.packageid join pe_Deployxml on pe_Deployxml.releaseid=pe_Release.ReleaseId  where pe_deployxml.deployid='" + escapeSqlLiteral(lsDeployId) + "'", true).Rows)
                {
                    DataTable dataTable2 = dataTable1;
                    DataRow row1 = dataTable2.NewRow();
                    row1["name"] = (object)clsString.TranslateItem("lblTitleManufacturer", "global", lsLanguage, ref loMenuLanguageTable);
                    row1["value"] = (object)row["ManufacturerTitle"].ToString();
                    dataTable2.Rows.Add(row1);
                    DataRow row2 = dataTable1.NewRow();
                    row2["name"] = (object)clsString.TranslateItem("lblTitleProduct", "global", lsLanguage, ref loMenuLanguageTable);
                    row2["value"] = (object)(row["Product"].ToString() + " " + row["Version"].ToString());
                    dataTable2.Rows.Add(row2);
                    DataRow row3 = dataTable1.NewRow();
                    row3["name"] = (object)clsString.TranslateItem("lblTitleProductVersion", "global", lsLanguage, ref loMenuLanguageTable);
                    row3["value"] = (object)row["ReleaseName"].ToString();
                    dataTable2.Rows.Add(row3);
                    string str6 = "";
                    // The language abbreviations of all packages of the software are joined with a
                    // space after each one, so two languages give something like "de en " with a
                    // trailing space.
                    foreach (DataRow row4 in clsDb.GetDataTable("SELECT abbreviation FROM pe_packagelanguages join pe_language on pe_language.language_id=pe_packagelanguages.languageid join pe_package on pe_packagelanguages.packageid=pe_package.packageid where softwareid='" + row["softwareid"].ToString() + "' GROUP BY [abbreviation]", true).Rows)
                        str6 = str6 + row4["abbreviation"].ToString() + " ";
                    DataRow row5 = dataTable2.NewRow();
                    row5["name"] = (object)clsString.TranslateItem("lblTitleLanguage", "global", lsLanguage, ref loMenuLanguageTable);
                    row5["value"] = (object)str6;
                    dataTable2.Rows.Add(row5);
                    DataRow row6 = dataTable2.NewRow();
                    row6["name"] = (object)"Type";
                    row6["value"] = (object)"Deployable";
                    dataTable2.Rows.Add(row6);
                    // Only the first productive package row is used, because of the break. A size
                    // that Convert.ToInt64 cannot read becomes 0 and is still shown through
                    // GetSizeAsString. If there is no such package, no file-size row is added.
                    foreach (DataRow row7 in clsDb.GetDataTable("SELECT * FROM pe_productivepackage join pe_release on pe_release.releaseid=pe_productivepackage.id join pe_package on pe_package.packageid=pe_release.packageid where pe_package.softwareid='" + row["softwareid"].ToString() + "'", true).Rows)
                    {
                        long num = 0;
                        try
                        {
                            num = Convert.ToInt64(row7["size"]);
                        }
                        catch
                        {
                        }
                        DataRow row8 = dataTable2.NewRow();
                        row8["name"] = (object)clsString.TranslateItem("filesize", "global", lsLanguage, ref loMenuLanguageTable);
                        row8["value"] = (object)clsString.GetSizeAsString(num);
                        dataTable2.Rows.Add(row8);
                        break;
                    }
                    // The image URL points at the client's package folder and ends in
                    // "<ReleaseId>_256.png".
                    string str7 = "/fragments2/FentatiaData/clients/" + row["client_id"].ToString() + "/pesetup/packages/" + row["ReleaseId"].ToString() + "_256.png";
                    DataRow row9 = dataTable2.NewRow();
                    row9["name"] = (object)"shelper_image";
                    row9["value"] = (object)str7;
                    dataTable2.Rows.Add(row9);
                }
            }
            else
            {
                clsWebElements.writeToLogFile("SELECT TOP(1) [KeyPath] FROM [trc_rawRegistry] WHERE [name]='DisplayName' AND [Value]='" + escapeSqlLiteral(lsDisplayName) + "'", WelraNex.ClueLogLevel._2_INFO);
                // TOP(1) means at most one registry key is used, the first whose DisplayName
                // equals the display name exactly. If no key matches, this branch adds no rows and
                // the method returns an empty table.
                foreach (DataRow row1 in clsDb.GetDataTable("SELECT TOP(1) [KeyPath] FROM [trc_rawRegistry] WHERE [name]='DisplayName' AND [Value]='" + escapeSqlLiteral(lsDisplayName) + "'", true).Rows)
                {
                    foreach (DataRow row2 in clsDb.GetDataTable("SELECT TOP(1) [Value] FROM [trc_rawRegistry] WHERE [keyPath]='" + escapeSqlLiteral(row1["KeyPath"].ToString()) + "' AND [Name]='Publisher'", true).Rows)
                    {
                        DataRow row3 = dataTable1.NewRow();
                        row3["name"] = (object)clsString.TranslateItem("lblTitleManufacturer", "global", lsLanguage, ref loMenuLanguageTable);
                        row3["value"] = (object)clsString.FlattenManufacturer(row2["Value"].ToString());
                        dataTable1.Rows.Add(row3);
                    }
                    // When DisplayVersion is present and not already part of the flattened product
                    // name, it is appended. If FlattenProduct gives "Foo" and the version is
                    // "2.1", the value is "Foo 2.1". If it gives "Foo 2.1", the value stays as it
                    // is.
                    string lsSource = "";
                    foreach (DataRow row2 in clsDb.GetDataTable("SELECT TOP(1) [Value] FROM [trc_rawRegistry] WHERE [keyPath]='" + escapeSqlLiteral(row1["KeyPath"].ToString()) + "' AND [Name]='DisplayVersion'", true).Rows)
                        lsSource = row2["Value"].ToString();
                    string str6 = clsString.FlattenProduct(lsDisplayName);
                    if (lsSource != "" && !str6.Contains(lsSource))
                        str6 = str6 + " " + lsSource;
                    DataRow row3_1 = dataTable1.NewRow();
                    row3_1["name"] = (object)clsString.TranslateItem("lblTitleProduct", "global", lsLanguage, ref loMenuLanguageTable);
                    row3_1["value"] = (object)str6;
                    dataTable1.Rows.Add(row3_1);
                    DataRow row3_2 = dataTable1.NewRow();
                    row3_2["name"] = (object)"Type";
                    row3_2["value"] = (object)"Unclassified";
                    dataTable1.Rows.Add(row3_2);
                    foreach (DataRow row2 in clsDb.GetDataTable("SELECT TOP(1) [Value] FROM [trc_rawRegistry] WHERE [keyPath]='" + escapeSqlLiteral(row1["KeyPath"].ToString()) + "' AND [Name]='EstimatedSize'", true).Rows)
                    {
                        int num = 0;
                        try
                        {
                            // EstimatedSize is converted with Convert.ToInt32, and a failure
                            // leaves 0. The number is shown as it stands with " MB" appended,
                            // without the size formatting used in the deploy branch.
                            num = Convert.ToInt32(row2["Value"]);
                        }
                        catch
                        {
                        }
                        DataRow row3 = dataTable1.NewRow();
                        row3["name"] = (object)clsString.TranslateItem("filesize", "global", lsLanguage, ref loMenuLanguageTable);
                        row3["value"] = (object)(num.ToString() + " MB");
                        dataTable1.Rows.Add(row3);
                    }
                    // The registry path adds an "Amount" row with an empty value and a transparent
                    // image, so the caller still finds these names even without a package image.
                    DataRow row3_3 = dataTable1.NewRow();
                    row3_3["name"] = (object)"Amount";
                    row3_3["value"] = (object)"";
                    dataTable1.Rows.Add(row3_3);
                    string str7 = "/fragments2/Content/images/transparent.png";
                    DataRow row3_4 = dataTable1.NewRow();
                    row3_4["name"] = (object)"shelper_image";
                    row3_4["value"] = (object)str7;
                    dataTable1.Rows.Add(row3_4);
                }
            }
            clsDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            clsDb.Connected = false;
            // str5 comes only from the first deploy-id lookup. Rows built through the registry
            // path therefore get an empty clientid.
            foreach (DataRow row in dataTable1.Rows)
                row["clientid"] = (object)str5;
            return dataTable1;
        }

        /// <summary>
        /// Returns the clients from sharedGetDataClients that have at least one profile with either
        /// of the two fixed osbase ids. Each returned client gets a profile_id and the number of
        /// computers recorded for it. Clients without such a profile are left out of the result.
        /// </summary>
        public static DataTable dattoGetDataSites(
          string lsUserId,
          string lsConnectionString,
          string lsMapPath,
          string lsApplicationPath)
        {
            clsDB clsDb = new clsDB("");
            clsDb.ConnectionString = lsConnectionString;
            clsDb.TimeOut = 1800;
            clsDb.Connected = true;
            clsDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            DataTable dataTable1 = clsWebElements.sharedGetDataClients(lsUserId, lsConnectionString);
            clsWebElements.writeToLogFile("dattosite has " + dataTable1.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            // The columns are added before Clone, so the cloned result schema includes profile_id
            // and icount. The copy loop below then carries them over as nulls until they are
            // filled.
            dataTable1.Columns.Add("profile_id", typeof(string));
            dataTable1.Columns.Add("icount", typeof(int));
            DataTable table = dataTable1.Clone();
            // All computers and all matching profiles are loaded once. Per-client counts and
            // lookups are then done in memory with Select instead of one query per client.
            DataTable dataTable2 = clsDb.GetDataTable("select * from trc_computer", true);
            DataTable dataTable3 = clsDb.GetDataTable("select * from pe_profile where osbase_id='DA770000-0000-0000-0000-00DA770DA770' or osbase_id='DA770000-1111-0000-0000-00DA770DA770'", true);
            foreach (DataRow row1 in dataTable1.Rows)
            {
                // A client qualifies only when at least one profile row carries its client_id.
                if (dataTable3.Select("client_id='" + row1["client_id"].ToString() + "'").Length != 0)
                {
                    DataRow row2 = table.NewRow();
                    foreach (DataColumn column in table.Columns)
                        row2[column.ColumnName] = row1[column.ColumnName];
                    try
                    {
                        // icount counts the trc_computer rows whose clientid equals the client's
                        // id. If Select throws, the empty catch leaves icount null for that
                        // client.
                        row2["icount"] = (object)dataTable2.Select("clientid='" + row1["client_id"]?.ToString() + "'").Length;
                    }
                    catch
                    {
                    }
                    // If a client has several matching profiles, each loop pass overwrites
                    // profile_id, so the id from the last row in Select order is kept.
                    foreach (DataRow row3_1 in dataTable3.Select("client_id='" + row1["client_id"].ToString() + "'"))
                        row2["profile_id"] = (object)row3_1["profile_id"].ToString();
                    table.Rows.Add(row2);
                }
            }
            clsDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            clsDb.Connected = false;
            return table;
        }

    }
}
