/*
 * Builds HTML fragments for robot report and patching pages, and loads the patch data those pages
 * show. Every renderer writes a table with alternating row colours and passes cell text through
 * WebUtility.HtmlEncode. Values placed inside inline onclick JSON go through
 * JsonUnicodeAttributeValue, and values placed in SQL literals go through SqlEscapeValue.
 * patchingGetDataPatches queries patches for one client and adds shelper_* columns holding
 * prebuilt markup. patchingGetHTMLPatches then renders those columns, so its table must come from
 * that method. patchingGetHTMLLegend reads per-client thresholds from cus_General and renders a
 * status legend with translated tooltips.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' T-SQL string literal, e.g.
        /// O'Neil becomes O''Neil. A null value becomes an empty string.
        /// </summary>
        private static string SqlEscapeValue(string lsValue)
        {
            if (lsValue == null)
            {
                return "";
            }
            return lsValue.Replace("'", "''");
        }

        /// <summary>
        /// Makes a value safe to embed as a JSON string value inside a double-quoted JavaScript
        /// string inside a single-quoted HTML attribute. Returns an empty string for null.
        /// </summary>
        private static string JsonUnicodeAttributeValue(string lsValue)
        {
            if (lsValue == null)
            {
                return "";
            }
            StringBuilder loResult = new StringBuilder();
            foreach (char lcChar in lsValue)
            {
                // Only ASCII letters and digits, space, hyphen, underscore and dot pass through
                // unchanged. Every other char is escaped, including non-ASCII letters and quote,
                // backslash, angle-bracket and ampersand chars, so nothing can end the attribute,
                // the JS string or the JSON string.
                if ((lcChar < 128 && char.IsLetterOrDigit(lcChar)) || lcChar == ' ' || lcChar == '-' || lcChar == '_' || lcChar == '.')
                {
                    loResult.Append(lcChar);
                }
                else
                {
                    loResult.Append("\\\\u").Append(((int)lcChar).ToString("x4"));
                }
            }
            return loResult.ToString();
        }

        /// <summary>
        /// Renders the software package header: a title row with an edit button whose onclick
        /// passes client, deploy and language ids to jsoncommondialog, then one name/value row per
        /// table row. The table must have name and value columns.
        /// </summary>
        public static string robotreportGetHTMLPackageHeader(DataTable loTable, string lsClientId, string lsDeployId, string lsLanguage)
        {
            writeToLogFile("robotreportGetHTMLPackageHeader " + loTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            StringBuilder loHTML = new StringBuilder();
            string lsBackgroundColor = "#ffffff";

            // The \\\" sequences become \" in the HTML, which the JS double-quoted string turns
            // into plain quotes of the JSON object. The three caller values are therefore escaped
            // with JsonUnicodeAttributeValue rather than HTML-encoded.
            loHTML.AppendLine("<table style='width: 100%;'><tr><td><h2 class='sidebarmenu'>Software</h2></td><td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonUnicodeAttributeValue(lsClientId) + "\\\",\\\"deployid\\\":\\\"" + JsonUnicodeAttributeValue(lsDeployId) + "\\\",\\\"action\\\":\\\"edit\\\", \\\"language\\\":\\\"" + JsonUnicodeAttributeValue(lsLanguage) + "\\\",\\\"packagetype\\\":\\\"software\\\"}\",\"libraryPropertyDialog\",true)'><img src='/fragments2/content/images/edit.svg' style='width: 22px; height: 22px;'></div></td></tr></table><br />");
            loHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            foreach (DataRow loRow in loTable.Rows)
            {
                // Toggles the stripe colour before each row. Because the colour starts as white,
                // the first row is grey, the second white, and so on.
                if (lsBackgroundColor == "#eeeeee")
                {
                    lsBackgroundColor = "#ffffff";
                }
                else
                {
                    lsBackgroundColor = "#eeeeee";
                }
                loHTML.AppendLine("<tr style='background-color: " + lsBackgroundColor + "; height: 36px;'>");
                loHTML.AppendLine("<td style='width: 35%;'>" + WebUtility.HtmlEncode(loRow["name"].ToString()) + " </td>");
                loHTML.AppendLine("<td style='width: 65%;'>" + WebUtility.HtmlEncode(loRow["value"].ToString()) + " </td>");
                loHTML.AppendLine("</tr>");
            }
            loHTML.AppendLine("</table>");
            
            return loHTML.ToString();
        }

        /// <summary>
        /// Same name/value table as the package header, but with a plain heading and no edit
        /// button.
        /// </summary>
        public static string robotreportGetHTMLTestHeader(DataTable loTable, string lsLanguage)
        {
            StringBuilder loHTML = new StringBuilder();

            loHTML.AppendLine("<h2 class='sidebarmenu'>Testing</h2><br />");
            string lsBackgroundColor = "#ffffff";
            loHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            foreach (DataRow loRow in loTable.Rows)
            {
                if (lsBackgroundColor == "#eeeeee")
                {
                    lsBackgroundColor = "#ffffff";
                }
                else
                {
                    lsBackgroundColor = "#eeeeee";
                }
                loHTML.AppendLine("<tr style='background-color: " + lsBackgroundColor + "; height: 36px;'>");
                loHTML.AppendLine("<td style='width: 35%;'>" + WebUtility.HtmlEncode(loRow["name"].ToString()) + " </td>");
                loHTML.AppendLine("<td style='width: 65%;'>" + WebUtility.HtmlEncode(loRow["value"].ToString()) + " </td>");
                loHTML.AppendLine("</tr>");
            }
            
            loHTML.AppendLine("</table>");
            return loHTML.ToString();
        }

        /// <summary>
        /// Renders the installation step timeline. The table must have dStartDate, sDuration and
        /// sAction columns.
        /// </summary>
        public static string robotreportGetHTMLTimeline(DataTable loDataTable, string lsLanguage)
        {
            StringBuilder loHTML = new StringBuilder();

            string lsBackgroundColor = "#ffffff";

            // The heading is written only when there are rows, but the table tags are always
            // written, so an empty input yields an empty table.
            if (loDataTable.Rows.Count > 0)
            {
                loHTML.AppendLine("<h2>Testcenter: Installation Steps</h2><br />");
            }
            loHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            foreach (DataRow loRow in loDataTable.Rows)
            {
                if (lsBackgroundColor == "#eeeeee")
                {
                    lsBackgroundColor = "#ffffff";
                }
                else
                {
                    lsBackgroundColor = "#eeeeee";
                }
                loHTML.AppendLine("<tr style='background-color: " + lsBackgroundColor + "; height: 36px;'>");
                loHTML.AppendLine("<td style='width: 160px;'>" + WebUtility.HtmlEncode(loRow["dStartDate"].ToString()) + " </td>");
                loHTML.AppendLine("<td style='width: 100px;'>" + WebUtility.HtmlEncode(loRow["sDuration"].ToString()) + " </td>");
                loHTML.AppendLine("<td>" + WebUtility.HtmlEncode(loRow["sAction"].ToString()) + " </td>");
                loHTML.AppendLine("</tr>");
            }
            loHTML.AppendLine("</table>");

            return loHTML.ToString();
        }

        /// <summary>
        /// Loads the patches visible to one client, with per-update install counts, and adds
        /// display helper columns consumed by patchingGetHTMLPatches. A non-empty lsStartDate adds
        /// the iCountInstalledMonth column restricted to that timestamp range. When it is empty
        /// that column does not exist at all.
        /// </summary>
        public static DataTable patchingGetDataPatches(string lsClientId, string lsStartDate, string lsEndDate, string lsConnectionString, string lsApplicationPath)
        {
            writeToLogFile("start grdhotfix_needdatasource", WelraNex.ClueLogLevel._2_INFO);

            // The escaped copies are used in every SQL literal below. The raw lsStartDate is still
            // used for the empty check.
            string lsClientIdSql = SqlEscapeValue(lsClientId);
            string lsStartDateSql = SqlEscapeValue(lsStartDate);
            string lsEndDateSql = SqlEscapeValue(lsEndDate);

            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            // Long timeout because the query below runs several correlated subqueries per update
            // row.
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // Dirty reads apply to this connection for the queries below and are switched back to
            // READ COMMITTED before disconnecting.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Number of days since a computer's last ping after which it no longer counts,
            // defaulting to 90. If several hostdeaddays rows exist the last one wins. A
            // non-numeric value makes the later Convert.ToInt32 throw, and that is not caught
            // here.
            string lsDate = "90";
            foreach (DataRow loRow in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientIdSql + "' AND [sName]='hostdeaddays'", true).Rows)
            {
                lsDate = loRow["sValue"].ToString();
            }
            // The three top(1) subqueries take one arbitrary matching operating system, OS
            // language and category per update, with no ordering.
            string lsSQL = "SELECT [trc_wu_Update].*, trc_wu_KBArticle.[KBArticleID], ";
            lsSQL = lsSQL + "(select top(1) [OperatingSystem] from trc_wu_ComputerUpdates join trc_Computer on trc_Computer.Id=ComputerID where UpdateID=trc_wu_Update.ID) [OperatingSystem], ";
            lsSQL = lsSQL + "(select top(1) [OsLanguage] from trc_wu_ComputerUpdates join trc_Computer on trc_Computer.Id=ComputerID where UpdateID=trc_wu_Update.ID) [OsLanguage], ";
            lsSQL = lsSQL + "(select top(1) [name] from trc_wu_Category join trc_wu_UpdateCategory on trc_wu_Category.Id=trc_wu_UpdateCategory.CategoryID where UpdateID=trc_wu_Update.ID) [Category], ";
            if (lsStartDate != "")
            {
                // The cutoff is today minus the dead-days value. With 90 days, only computers
                // pinged within the last 90 days are counted, and the string-compared timestamp
                // bounds use the caller's date text as given.
                lsSQL = lsSQL + "(select count(*) from trc_wu_ComputerUpdates join trc_computer on trc_computer.id=trc_wu_ComputerUpdates.ComputerID where trc_wu_ComputerUpdates.UpdateID=trc_wu_Update.ID and trc_computer.lastpingdate>'" + (DateTime.Now.AddDays((System.Convert.ToInt32(lsDate) * -1))).ToString("yyyy-MM-ddTHH:mm:ss") + "' and trc_computer.clientid='" + lsClientIdSql + "' and isinstalled='1' and Timestamp>='" + lsStartDateSql + "' and timestamp<='" + lsEndDateSql + "') [iCountInstalledMonth], ";
            }
            // Installed and not-installed counts over the same recent computers of this client.
            // patchingGetHTMLPatches shows them as installed/total.
            lsSQL = lsSQL + "(select count(*) from trc_wu_ComputerUpdates join trc_computer on trc_computer.id=trc_wu_ComputerUpdates.ComputerID where trc_wu_ComputerUpdates.UpdateID=trc_wu_Update.ID and trc_computer.lastpingdate>'" + (DateTime.Now.AddDays((System.Convert.ToInt32(lsDate) * -1))).ToString("yyyy-MM-ddTHH:mm:ss") + "' and trc_computer.clientid='" + lsClientIdSql + "' and isinstalled='1') [iCountInstalled], ";
            lsSQL = lsSQL + "(select count(*) from trc_wu_ComputerUpdates join trc_computer on trc_computer.id=trc_wu_ComputerUpdates.ComputerID where trc_wu_ComputerUpdates.UpdateID=trc_wu_Update.ID and trc_computer.lastpingdate>'" + (DateTime.Now.AddDays((System.Convert.ToInt32(lsDate) * -1))).ToString("yyyy-MM-ddTHH:mm:ss") + "' and trc_computer.clientid='" + lsClientIdSql + "' and isinstalled='0') [iCountNotInstalled] ";
            lsSQL = lsSQL + "FROM [trc_wu_Update] ";
            lsSQL = lsSQL + "JOIN [trc_wu_CustomerUpdates] ON [trc_wu_CustomerUpdates].[UpdateId]=[trc_wu_Update].[Id] ";
            lsSQL = lsSQL + "left outer join trc_wu_UpdateKBArticle on trc_wu_UpdateKBArticle.UpdateID = trc_wu_update.ID ";
            lsSQL = lsSQL + "left outer join trc_wu_KBArticle on trc_wu_KBArticle.ID = trc_wu_UpdateKBArticle.KBArticleID ";
            string lsPatchingDrivers = "enabled";
            string lsPatchingDefender = "enabled";
            // Setting names are compared lowercased, but the values must be exactly "disabled" to
            // take effect. Anything else leaves the category included.
            foreach (DataRow loRow in loDB.GetDataTable("SELECT * FROM [cus_general] WHERE [client_id]='" + lsClientIdSql + "'", true).Rows)
            {
                switch (loRow["sName"].ToString().ToLower())
                {
                    case "patchingdrivers":
                        lsPatchingDrivers = loRow["sValue"].ToString();
                        break;

                    case "patchingdefender":
                        lsPatchingDefender = loRow["sValue"].ToString();
                        break;
                }
            }
            string lsSQLWhere = "";
            // Every condition ends with "and " or "AND ", so the trailing four characters are cut
            // off before use. Because this line always sets a non-empty clause, the branch below
            // always runs.
            lsSQLWhere = " [trc_wu_CustomerUpdates].[CustomerId]='" + lsClientIdSql + "' and ";
            if (lsPatchingDefender == "disabled")
            {
                lsSQLWhere = lsSQLWhere + " ([Title] NOT LIKE '%defender%') AND (trc_wu_KBArticle.[KBArticleID]<>'890830') AND ";
            }
            if (lsPatchingDrivers == "disabled")
            {
                lsSQLWhere = lsSQLWhere + " (type<>'driver')  AND (trc_wu_KBArticle.[KBArticleID]<>'890830') AND ";
            }

            if (lsSQLWhere != "")
            {
                lsSQLWhere = lsSQLWhere.Substring(0, lsSQLWhere.Length - 4);
                lsSQL = lsSQL + " where " + lsSQLWhere;
                // Keeps only updates that at least one of the client's recently pinged computers
                // reports, whether installed or not.
                lsSQL = lsSQL + " and (select top(1) trc_wu_ComputerUpdates.ID from trc_wu_ComputerUpdates join trc_computer on trc_computer.id=trc_wu_ComputerUpdates.ComputerID where trc_wu_ComputerUpdates.UpdateID=trc_wu_Update.ID and trc_computer.lastpingdate>'" + (DateTime.Now.AddDays((System.Convert.ToInt32(lsDate) * -1))).ToString("yyyy-MM-ddTHH:mm:ss") + "' and trc_computer.clientid='" + lsClientIdSql + "') is not null ";
            }
            // Newest deployment changes first. Row order here is the display order in
            // patchingGetHTMLPatches.
            lsSQL = lsSQL + " order by LastDeploymentChangeTime DESC ";
            writeToLogFile(lsSQL, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFileX(lsSQL, WelraNex.ClueLogLevel._2_INFO);
            DataTable loDataTable = loDB.GetDataTable(lsSQL, true);

            // Restores the default isolation level before the connection is released.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            // The helper columns are filled below and read by patchingGetHTMLPatches.
            // shelper_image and shelper_searchtag hold finished HTML that is appended there
            // without further encoding.
            loDataTable.Columns.Add("shelper_image", typeof(String));
            loDataTable.Columns.Add("shelper_installed", typeof(String));
            loDataTable.Columns.Add("shelper_textdecoration", typeof(String));
            loDataTable.Columns.Add("shelper_kbarticleid", typeof(String));
            loDataTable.Columns.Add("shelper_size", typeof(String));
            loDataTable.Columns.Add("shelper_searchtag", typeof(String));
            
            foreach (DataRow loRow in loDataTable.Rows)
            {
                try
                {
                    // The lookup by kbarticleid matches the KBArticleID column because DataRow
                    // name lookup falls back to a case-insensitive match. A null article id
                    // converts to an empty string, giving just "KB", which the next check clears.
                    loRow["shelper_kbarticleid"] = "KB" + loRow["kbarticleid"].ToString();
                }
                catch
                {
                }
                if (loRow["shelper_kbarticleid"].ToString() == "KB")
                {
                    loRow["shelper_kbarticleid"] = "";
                }

                // Default shown when maxdownloadsize is null or not numeric, since Convert.ToInt64
                // then throws and the catch keeps this value.
                loRow["shelper_size"] = "0 MB";
                try
                {
                    loRow["shelper_size"] = clsString.GetSizeAsString(System.Convert.ToInt64(loRow["maxdownloadsize"]));
                }
                catch
                {
                }
                
                loRow["shelper_textdecoration"] = "text-decoration: none; max-height: 36px; overflow: hidden; line-height: 14px;";
                // Both the application path and the image file name chosen from type, severity,
                // category and title are HTML-encoded, because this string is later inserted raw.
                loRow["shelper_image"] = "<img src=\"" + WebUtility.HtmlEncode(lsApplicationPath) + "/Content/images/" + WebUtility.HtmlEncode(clsString.GetImageForPatch(loRow["type"].ToString(), loRow["MsrcSeverity"].ToString(), loRow["category"].ToString(), loRow["title"].ToString())) + "\" style='width: 22px; height: 22px; margin: 5px;' />";
                // A hidden div with JSON-like text keyed by the search box and category dropdown
                // ids. It holds the title plus KB number, and the category entry is "all "
                // followed by the image name. The shelper_KBArticleID lookup again relies on
                // case-insensitive column matching.
                loRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtagmain\">{ \"MainContent_txtHotfixSearch\":\"" + WebUtility.HtmlEncode(clsString.RemoveUglyJsonCharacters(loRow["title"].ToString() + " " + loRow["shelper_KBArticleID"].ToString())) + "\",\"MainContent_ddlCategory\":\"all " + WebUtility.HtmlEncode(clsString.GetImageForPatch(loRow["type"].ToString(), loRow["MsrcSeverity"].ToString(), loRow["category"].ToString(), loRow["title"].ToString())) + "\"}</div>";
            }
            
            writeToLogFile("end grdhotfix_needdatasource", WelraNex.ClueLogLevel._2_INFO);
            return loDataTable;
        }


        /// <summary>
        /// Renders the patch list from a table produced by patchingGetDataPatches. Missing
        /// shelper_* columns throw, because those reads are not wrapped in try. liHeight above zero
        /// wraps the table in a scrolling div of that height. lsSelectedComputers holds the id of
        /// the row to highlight.
        /// </summary>
        public static string patchingGetHTMLPatches(DataTable loDataTable, int liHeight, string lsClientId, string lsStartDate, string lsEndDate, string lsSelectedComputers, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Translation table for the info button tooltip. When menu.xml is missing or
            // unreadable it stays empty and is still passed to TranslateItem.
            DataTable loDataSetMenu = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // The second table of the XML data set holds the translation rows. Copy
                    // detaches it from the data set that goes out of scope.
                    loDataSetMenu = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }
            StringBuilder loHTML = new StringBuilder();
            int liCount = 0;
            string lsBackgroundColor = "#ffffff";
            
            if (liHeight > 0)
            {
                loHTML.AppendLine("<div style=\"height: " + liHeight + "px; height: " + liHeight + "px; width: 98%; overflow-y: scroll;\">");
            }
            loHTML.AppendLine("<table style=\"width: 100%;\">");

            foreach (DataRow loRow in loDataTable.Rows)
            {
                    // At most 15000 rows are rendered. Later rows are still iterated but skipped.
                    if (liCount < 15000)
                    {
                        bool lbShow = true;

                        // With a date range, a row is shown only if it has installs in that range.
                        // Without one, every row is shown.
                        if (lsStartDate != "")
                        {
                            lbShow = false;
                        }

                        int liCountInstalled = 0;
                        int liCountNotInstalled = 0;
                        // Stays -1 when iCountInstalledMonth is absent, which happens whenever no
                        // start date was given, because the column lookup throws and the catch
                        // keeps the default.
                        int liCountInstalledMonth = -1;


                        try
                        {
                            liCountInstalled = System.Convert.ToInt32(loRow["icountinstalled"]);
                        }
                        catch
                        {
                        }
                        try
                        {
                            liCountInstalled = System.Convert.ToInt32(loRow["iCountInstalledMonth"]);
                        }
                        catch
                        {
                        }
                        try
                        {
                            liCountInstalledMonth = System.Convert.ToInt32(loRow["iCountInstalledMonth"]);
                        }
                        catch
                        {
                        }
                        if (liCountInstalledMonth > 0)
                        {
                            lbShow = true;
                        }

                        if (lbShow)
                        {
                            liCount = liCount + 1;
                            // With no selection passed in, the first shown row becomes the
                            // selected one and is highlighted.
                            if (lsSelectedComputers == "")
                            {
                                lsSelectedComputers = loRow["id"].ToString();
                            }

                            if (lsBackgroundColor == "#eeeeee")
                            {
                                lsBackgroundColor = "#ffffff";
                            }
                            else
                            {
                                lsBackgroundColor = "#eeeeee";
                            }
                            // The highlight overrides the stripe colour. The next row then sees a
                            // colour other than grey and turns grey. For example, rows grey,
                            // highlighted, grey, white follow from a selection in row two.
                            if (loRow["id"].ToString() == lsSelectedComputers)
                            {
                                lsBackgroundColor = "#5aa1dd";
                            }

                            // The row id attribute is HTML-encoded, while the JSON values inside
                            // onclick go through JsonUnicodeAttributeValue, matching the
                            // attribute-in-JS-in-JSON nesting described at that helper.
                            loHTML.AppendLine("<tr class='patchpatchrow' id='patchpatchrow" + WebUtility.HtmlEncode(loRow["id"].ToString()) + "' style=\"background-color: " + lsBackgroundColor + ";\" onclick='patchhotfixclick(event,\"{\\\"clientid\\\":\\\"" + JsonUnicodeAttributeValue(lsClientId) + "\\\",\\\"hotfixid\\\":\\\"" + JsonUnicodeAttributeValue(loRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonUnicodeAttributeValue(lsLanguage) + "\\\"}\")'   >");
                            // shelper_image is already encoded markup, so it is appended as is.
                            loHTML.AppendLine("<td style=\"width: 36px; cursor: pointer;\">" + loRow["shelper_image"].ToString() + "</td>");
                            loHTML.AppendLine("<td style=\"overflow: hidden; max-height: 36px; cursor: pointer; width: 90px; max-width: 90px;\">" + WebUtility.HtmlEncode(loRow["shelper_KBArticleID"].ToString()) + "</td>");
                            // The title attribute and visible title are encoded. The hidden search
                            // tag div is prebuilt markup and is appended raw after the title text.
                            loHTML.AppendLine("<td><div style='" + loRow["shelper_textdecoration"].ToString() + "; cursor: pointer;' title='" + WebUtility.HtmlEncode(loRow["title"].ToString()) + "'>" + WebUtility.HtmlEncode(loRow["Title"].ToString()) + loRow["shelper_searchtag"].ToString() + "</div></td>");
                            loHTML.AppendLine("<td style=\"overflow: hidden; max-height: 36px; width: 60px; max-width: 60px; cursor: pointer;\">" + WebUtility.HtmlEncode(loRow["shelper_Size"].ToString()) + "</td>");

                            string lsLastDeploymentChangeTime = "";
                            try
                            {
                                // Shown as two-digit day.month.year. A null or unparseable value
                                // leaves the cell empty.
                                lsLastDeploymentChangeTime = System.Convert.ToDateTime(loRow["LastDeploymentChangeTime"]).ToString("dd.MM.yy");
                            }
                            catch
                            {
                            }
                            loHTML.AppendLine("<td style=\"overflow: hidden; max-height: 36px; width: 60px; max-width: 60px; cursor: pointer;\">" + lsLastDeploymentChangeTime + "</td>");
                            try
                            {
                                liCountNotInstalled = System.Convert.ToInt32(loRow["icountnotinstalled"]);
                            }
                            catch
                            {
                            }
                            // With a date range the cell shows the in-range install count.
                            // Otherwise it shows installed/total, e.g. 3 installed and 2 not
                            // installed gives "3/5".
                            if (lsStartDate != "")
                            {
                                loHTML.AppendLine("<td style='text-align: right; padding-right: 4px; padding-left: 4px;'>" + liCountInstalledMonth.ToString() + "</td>");
                            }
                            else
                            {
                                loHTML.AppendLine("<td style='text-align: right; padding-right: 4px; padding-left: 4px;'>" + liCountInstalled.ToString() + "/" + (liCountInstalled + liCountNotInstalled).ToString() + "</td>");
                            }
                            // The info button opens patchTooltipDialog for this hotfix. Its title
                            // text is the translation of "information" in the "scheduled" group
                            // for the requested language.
                            loHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonUnicodeAttributeValue(lsClientId) + "\\\",\\\"hotfixid\\\":\\\"" + JsonUnicodeAttributeValue(loRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonUnicodeAttributeValue(lsLanguage) + "\\\"}\",\"patchTooltipDialog\",false)' ><img src='" + WebUtility.HtmlEncode(lsApplicationPath) + "/Content/images/info.svg' title='" + WebUtility.HtmlEncode(clsString.TranslateItem("information", "scheduled",lsLanguage,ref loDataSetMenu)) + "' style='width: 22px; height: 22px;' /></div></td>");
                            loHTML.AppendLine("</tr>");
                        }
                    }
            }
            loHTML.AppendLine("</table>");

            if (liHeight > 0)
            {
                loHTML.AppendLine("</div>");
            }

            return loHTML.ToString();
        }

        /// <summary>
        /// Renders a colour-coded patch status legend from loDataTable, which needs value, iOrder,
        /// color, statusvalue and shelper_name columns. lsMultiClientId is a semicolon-separated
        /// list of client ids. Thresholds from cus_General fill the placeholders in each row's
        /// tooltip text.
        /// </summary>
        public static string patchingGetHTMLLegend(DataTable loDataTable, string lsMultiClientId, int liMinFree, string lsWidth, bool lbShowEmptyValues, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loTranslations = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loTranslations = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // Defaults used when no client defines the setting or its value is not an integer.
            int liPatchingBad = 5;
            int liPatchingVeryBad = 10;
            int liPatchingRebootDays = 10;
            // Each listed client is queried in turn. A later client's valid value overrides an
            // earlier one, so with "a;b" both defining patchingbad, b's value is used.
            foreach (string lsMultiClientIdValue in lsMultiClientId.Split(System.Convert.ToChar(";")))
            {
                foreach (DataRow loRow in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + SqlEscapeValue(lsMultiClientIdValue) + "' AND [sName] IN ('patchingbad','patchingverybad','patchingrebootdays')",true).Rows)
                {
                    switch (loRow["sName"].ToString())
                    {
                        case "patchingbad":
                            try
                            {
                                liPatchingBad = System.Convert.ToInt32(loRow["sValue"].ToString());
                            }
                            catch
                            {
                            }
                            break;
                        case "patchingverybad":
                            try
                            {
                                liPatchingVeryBad = System.Convert.ToInt32(loRow["sValue"].ToString());
                            }
                            catch
                            {
                            }
                            break;
                        case "patchingrebootdays":
                            try
                            {
                                liPatchingRebootDays = System.Convert.ToInt32(loRow["sValue"].ToString());
                            }
                            catch
                            {
                            }
                            break;
                    }
                }
            }
            // Sets the isolation level just before the connection is closed. Nothing else runs on
            // this connection after it.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            loDB.Connected = false;
            loDB = null;


            string lsLanguageSmall = clsString.getSmallLanguageCode(lsLanguage);

            StringBuilder loHTML = new StringBuilder();

            loHTML.AppendLine("<table style='width: " + WebUtility.HtmlEncode(lsWidth) + ";' class='gridsearchtable'>");

            clsString loString = new clsString();

            string lsBackgroundColor = "";
            // A DataTable.Select filter expression that hides rows whose value is "0". An empty
            // filter selects every row. Rows come back ordered by iOrder descending.
            string lsHaving = "value<>'0'";
            if (lbShowEmptyValues)
            {
                lsHaving = "";
            }
            foreach (DataRow loRow in loDataTable.Select(lsHaving, "iOrder desc"))
            {
                if (lsBackgroundColor == "#eeeeee")
                {
                    lsBackgroundColor = "#ffffff";
                }
                else
                {
                    lsBackgroundColor = "#eeeeee";
                }
                string lsTooltipID = "";
                // Finds translation rows whose text in the selected language column equals this
                // row's display name. Their id plus "tooltip" is then translated and the bad and
                // very bad thresholds are filled in. If several rows match, the last one wins.
                // With no match the tooltip id stays empty.
                foreach (DataRow loRowTrans in loTranslations.Rows)
                {
                    if (loRowTrans["value" + lsLanguageSmall].ToString() == loRow["shelper_name"].ToString())
                    {
                        lsTooltipID = loRowTrans["id"].ToString() + "tooltip";
                        lsTooltipID = clsString.TranslateItem(lsTooltipID, "patching", lsLanguage, ref loTranslations);
                        lsTooltipID = lsTooltipID.Replace("%replaceverybad%", liPatchingVeryBad.ToString());
                        lsTooltipID = lsTooltipID.Replace("%replacebad%", liPatchingBad.ToString());
                    }
                }

                loHTML.AppendLine("<tr style='height: 36px; background-color: " + lsBackgroundColor + ";'>");
                loHTML.AppendLine("<td style='width: 36px;'><div style='margin: 5px; width: 22px; height: 22px; background-color: " + WebUtility.HtmlEncode(loRow["color"].ToString()) + ";'>&nbsp;</div></td>");
                loHTML.AppendLine("<td style='width: 36px;'><img src='/fragments2/content/images/" + WebUtility.HtmlEncode(clsString.GetImageForPatchVerdict(loRow["statusvalue"].ToString())) + "' style='width: 22px; height: 22px; margin: 6px;' /><!-- " + WebUtility.HtmlEncode(loRow["statusvalue"].ToString()) + " --></td>");
                // With empty values shown, the count cell is left blank rather than showing the
                // value.
                if (lbShowEmptyValues)
                {
                    loHTML.AppendLine("<td></td>");
                }
                else
                {
                    loHTML.AppendLine("<td style='text-align: right;'>" + WebUtility.HtmlEncode(loRow["value"].ToString()) + "&nbsp;</td>");
                }
                // The "full" status appends the minimum free space in GB, written as an encoded
                // less-than sign, e.g. "(&lt;10 GB)" for liMinFree 10.
                if (loRow["statusvalue"].ToString() == "full")
                {
                    loHTML.AppendLine("<td>" + WebUtility.HtmlEncode(loRow["shelper_name"].ToString()) + " (&lt;" + liMinFree + " GB)</td>");
                }
                else
                {
                    loHTML.AppendLine("<td>" + WebUtility.HtmlEncode(loRow["shelper_name"].ToString()) + "</td>");
                }
                // Passes the translated tooltip text itself, not an id, through the escaped JSON
                // to tooltipDialog.
                loHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + JsonUnicodeAttributeValue(lsTooltipID) + "\\\",\\\"language\\\":\\\"" + JsonUnicodeAttributeValue(lsLanguage) + "\\\"}\",\"tooltipDialog\",false)'><img src='/fragments2/content/images/info.svg'  style='width: 22px; height: 22px;' /></div></td>");
                loHTML.AppendLine("</tr>");
            }

            loHTML.AppendLine("</table>");
            
            return loHTML.ToString();
        }
    }
}
