/*
 * Builds HTML table fragments for a web front end from DataTables, and loads some of those tables
 * from SQL Server through clsDB. Each GetData method opens a connection, switches the session to
 * READ UNCOMMITTED, reads a client id from the trc_Computer row where a lookup is needed, runs one
 * query, restores READ COMMITTED and disconnects. The matching GetHTML method turns the rows into
 * a striped gridsearchtable, wrapped in a fixed-height scrolling div when a positive height is
 * given. The printer-friendly flag leaves out interactive controls. Values placed inside the JSON
 * arguments of inline event handlers go through encodeJsonAttribute, and labels are translated
 * through clsString.TranslateItem using the second table of content\menu.xml.
 */
using Newtonsoft.Json;
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

namespace elements
{
    public partial class clsWebElements
    {

        /// <summary>
        /// Renders the attachment list for an order from rows that carry the columns sfilename,
        /// ssource, shelper_image, url, file and readonly, and can put a warning banner above the
        /// table depending on lsCheckEmptyFiles.
        /// </summary>
        public static string documentationGetHTMLAttachements(
            DataTable loDataTable,
            string lsClientId,
            string lsOrderId,
            string lsUserId,
            string lsGlobalRoleId,
            string lsShopRoleId,
            string lsLanguage,
            int liHeight,
            bool lbPrinterFriendly,
            string lsCheckEmptyFiles,
            string lsApplicationPath,
            string lsMapPath
            )
        {
            writeToLogFile("checkemptyfiles is " + lsCheckEmptyFiles, WelraNex.ClueLogLevel._2_INFO);

            // translate
            DataTable loTranslations = new DataTable();
            // The translation table is the second table of menu.xml. A missing file, unreadable
            // XML or a file with only one table leaves loTranslations empty, because every
            // exception here is swallowed.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Copy detaches the table from the DataSet so it can be handed to
                    // TranslateItem by ref on its own.
                    loTranslations = loDataSet.Tables[1].Copy();
                }
                catch { }
            }

            StringBuilder loStringBuilder = new StringBuilder();
            // Starts at white so the first visible row toggles to grey, giving grey, white, grey
            // and so on.
            string lsBackgroundColor = "#ffffff";

            // With "enabled" the banner appears only when there are no rows. With "onlyone" it
            // appears unless there is exactly one row, so 0 or 2 rows both show it. Any other
            // setting never shows it. The count includes rows that the loop below hides.
            if (lsCheckEmptyFiles == "enabled"
             || lsCheckEmptyFiles == "onlyone"
                )
            {
                bool lbUploadNecessary = true;

                if (loDataTable.Rows.Count == 0)
                {
                    lbUploadNecessary = false;
                }

                if (lsCheckEmptyFiles == "onlyone" && loDataTable.Rows.Count != 1)
                {
                    lbUploadNecessary = false;
                }

                if (!lbUploadNecessary)
                {
                    loStringBuilder.AppendLine("<div id='uploadnecessary' class='regexERROR' style='width: 100%; height: 36px; background-color: #ffDDDD;'>" + clsString.TranslateItem("pleaseuploadonefile", "global", lsLanguage, ref loTranslations) + "</div>");
                }
            }

            // A height of 0 or less leaves out the scrolling wrapper. Its closing div is added
            // under the same condition after the table.
            if (liHeight > 0)
            {
                loStringBuilder.AppendLine("<div style='height: " + liHeight.ToString() + "px; width: 100%; overflow-y: scroll;'>");
            }

            loStringBuilder.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                bool lbShow = true;
                // Hides .png files whose whole name, extension included, is exactly 40 characters
                // long, so 36 characters before ".png". The extension test ignores case.
                if (
                    loDataRow["sfilename"].ToString().ToLower().EndsWith(".png")
                 && loDataRow["sfilename"].ToString().Length == 40
                    )
                {
                    lbShow = false;
                }
                // Also hides names beginning with "recording.", ignoring case, and rows whose
                // ssource is exactly "Instruction", case-sensitive.
                if (loDataRow["sfilename"].ToString().ToLower().StartsWith("recording."))
                {
                    lbShow = false;
                }
                if (loDataRow["ssource"].ToString() == "Instruction")
                {
                    lbShow = false;
                }

                if (lbShow)
                {
                    // The colour only toggles for rows that are shown, so hidden rows do not break
                    // the alternation.
                    if (lsBackgroundColor == "#eeeeee")
                    {
                        lsBackgroundColor = "#ffffff";
                    }
                    else
                    {
                        lsBackgroundColor = "#eeeeee";
                    }
                    loStringBuilder.AppendLine("<tr style='background-color: " + lsBackgroundColor + "; height: 36px;'>");
                    // shelper_image is written without HTML encoding, unlike the other cells, so
                    // whatever markup the column holds is rendered as is.
                    loStringBuilder.AppendLine("<td style='width: 36px; min-width: 36px;'>" + loDataRow["shelper_image"].ToString() + "</td>");
                    loStringBuilder.AppendLine("<td style='width: 50%;'>" + WebUtility.HtmlEncode(loDataRow["ssource"].ToString()) + "</td>");
                    loStringBuilder.AppendLine("<td style='width: 50%;'><a href='" + WebUtility.HtmlEncode(loDataRow["url"].ToString()) + "'>" + WebUtility.HtmlEncode(loDataRow["sfilename"].ToString()) + "</a></td>");

                    // Printer-friendly output has no info or delete cells, so those rows have
                    // three cells instead of four or five.
                    if (!lbPrinterFriendly)
                    {
                        loStringBuilder.AppendLine("<td style='width: 36px;'>");
                        // The onclick passes a JSON text as a double-quoted JS string, opened by
                        // &quot; and closed by an escaped quote. Backslashes in file and url
                        // become '|' and single quotes are dropped before encodeJsonAttribute
                        // runs. clientid and language are inserted as given.
                        loStringBuilder.AppendLine("<div class='divButton' onclick='jsoncommondialog(event,&quot;{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"file\\\":\\\"" + encodeJsonAttribute(loDataRow["file"].ToString().Replace("\\", "|").Replace("'", "")) + "\\\",\\\"url\\\":\\\"" + encodeJsonAttribute(loDataRow["url"].ToString().Replace("\\", "|").Replace("'", "")) + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"commonFileInfoDialog\",false)'><img src='" + lsApplicationPath + "/Content/images/info.svg' style='width: 22px; height: 22px;' /></div>");
                        loStringBuilder.AppendLine("</td>");
                        // The delete button appears only when readonly reads "false" in any letter
                        // case. "true", an empty string or a DBNull value, whose ToString is
                        // empty, all hide it.
                        if (loDataRow["readonly"].ToString().ToLower() == "false")
                        {
                            // The delete payload identifies the attachment by order id and
                            // sfilename, not by the file path used for the info dialog.
                            loStringBuilder.AppendLine("<td style='width: 36px;'><div onclick='documentationdeleteattachementclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"filename\\\":\\\"" + encodeJsonAttribute(loDataRow["sfilename"].ToString()) + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/trash.svg' style='width: 22px; height: 22px;'></div></td>");
                        }
                    }

                    loStringBuilder.AppendLine("</tr>");
                }

            }
            loStringBuilder.AppendLine("</table>");

            if (liHeight > 0)
            {
                loStringBuilder.AppendLine("</div>");
            }

            return loStringBuilder.ToString();

        }

        /* QUALITYCHECK */
        public static DataTable qualityCheckGetDataStagingCheck(string lsComputerId, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {

            // TimeOut is set before Connected is switched on. The value 1800 is passed to clsDB
            // unchanged.
            clsDB loElementsDB = new clsDB("");
            loElementsDB.ConnectionString = lsConnectionString;
            loElementsDB.TimeOut = 1800;
            loElementsDB.Connected = true;
            // The isolation level stays on the session, so it applies to both reads below and is
            // set back to READ COMMITTED before disconnecting.
            loElementsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // A null id becomes an empty string and single quotes are doubled for the SQL literal,
            // for example O'B becomes O''B.
            string lsSafeComputerId = (lsComputerId ?? "").Replace("'", "''");
            string lsClientId = "";
            // If several computer rows match, the last clientid read wins. If none match,
            // lsClientId stays empty and the next query filters on client_id=''.
            foreach (DataRow loDataRow in loElementsDB.GetDataTable("SELECT * FROM trc_Computer where id='" + lsSafeComputerId + "'", true).Rows)
            {
                lsClientId = loDataRow["clientid"].ToString();
            }

            string lsQuery = "";
            // Because package_id is tested in the ON clause, every staging field of the client is
            // returned, ordered by iOrder, even when this computer has no content row. The content
            // columns are then null.
            lsQuery = "SELECT * FROM [cus_CustomField] LEFT OUTER JOIN [cus_CustomFieldContent] ON [cus_CustomField].[customfield_id]=[cus_CustomFieldContent].[customfield_id]  and [package_id]='" + lsSafeComputerId + "' WHERE [sSource]='staging' AND [client_id]='" + lsClientId.Replace("'", "''") + "' order by cus_CustomField.iOrder ";
            DataTable loDataTable = loElementsDB.GetDataTable(lsQuery, true);
            loElementsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loElementsDB.Connected = false;
            loElementsDB = null;
            return loDataTable;

        }

        /// <summary>
        /// Renders the staging custom fields of one computer as label, optional info button and
        /// either the plain value or an editor chosen by sType. It reads sName, sFieldDescription,
        /// sValue, sType, sPattern and customfield_id.
        /// </summary>
        public static string qualityCheckGetHTMLStagingCheck(DataTable loDataTable, string lsClientId, string lsComputerId, string lsUserId, string lsLanguage, int liHeight, bool lbPrinterFriendly)
        {

            StringBuilder loStringBuilder = new StringBuilder();
            string lsBackgroundColor = "#ffffff";

            if (liHeight > 0)
            {
                loStringBuilder.AppendLine("<div style='height: " + liHeight.ToString() + "px; width: 100%; overflow-y: scroll;'>");
            }

            loStringBuilder.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                if (lsBackgroundColor == "#eeeeee")
                {
                    lsBackgroundColor = "#ffffff";
                }
                else
                {
                    lsBackgroundColor = "#eeeeee";
                }
                loStringBuilder.AppendLine("<tr style='background-color: " + lsBackgroundColor + "; height: 36px;'>");
                loStringBuilder.AppendLine("<td style='width: 35%;'>" + WebUtility.HtmlEncode(loDataRow["sName"].ToString()) + "</td>");
                // The info button is interactive, so it is left out in printer-friendly mode
                // together with the editors below.
                if (!lbPrinterFriendly)
                {
                    loStringBuilder.AppendLine("<td style='width: 36px;'><div onclick='tooltipbuttonclick(event,\"{\\\"tooltip\\\":\\\"" + encodeJsonAttribute(loDataRow["sFieldDescription"].ToString()) + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div></td>");
                }
                // Printer-friendly mode shows only the HTML-encoded stored value, whatever the
                // field type.
                if (lbPrinterFriendly)
                {
                    loStringBuilder.AppendLine("<td style='width: 65%;'>");
                    loStringBuilder.AppendLine(WebUtility.HtmlEncode(loDataRow["sValue"].ToString()));
                    loStringBuilder.AppendLine("</td>");
                }
                else
                {
                    // "listview" becomes a select, "checkbox" a checkbox element, and every other
                    // type, including an empty one, a text input.
                    switch (loDataRow["sType"].ToString())
                    {
                        case "listview":
                            // The JSON carries an empty value field, and the chosen option is
                            // passed separately as this.value in the second argument.
                            loStringBuilder.AppendLine("<td style='width: 65%;'><select class='chosen' onchange='customfieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + encodeJsonAttribute(loDataRow["customfield_id"].ToString()) + "\\\",\\\"computerid\\\":\\\"" + lsComputerId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\",this.value)'  style='width: 98%;' name='value'>");
                            // Options come from sPattern split on '|', for example "A|B|C" gives
                            // three options. An empty pattern gives one empty option, since
                            // splitting "" yields a single empty string.
                            string[] lsOptions = loDataRow["sPattern"].ToString().Split(Convert.ToChar("|"));
                            for (int x = 0; x < lsOptions.Length; x++)
                            {
                                string lsOption = lsOptions[x];
                                string lsSelected = " ";
                                // An option is marked selected only when it equals the stored
                                // sValue exactly, including case and spaces.
                                if (lsOption == loDataRow["sValue"].ToString())
                                {
                                    lsSelected = " selected ";
                                }
                                loStringBuilder.AppendLine("<option value='" + WebUtility.HtmlEncode(lsOption) + "' " + lsSelected + ">" + WebUtility.HtmlEncode(lsOption) + "</option>");
                            }
                            loStringBuilder.AppendLine("</select></td>");
                            break;

                        case "checkbox":
                            loStringBuilder.AppendLine("<td style='width: 65%;'><checkbox style='margin: 4px; width: 22px; height: 22px;' name='value' value='" + WebUtility.HtmlEncode(loDataRow["sValue"].ToString()) + "'></td>");
                            break;

                        default:
                            loStringBuilder.AppendLine("<td style='width: 65%;'>");
                            // The input id joins "customfieldtext" with the field id. The
                            // timedEvent attribute lists keyup and paste, the handler name
                            // inputKeyFunction and 1000.
                            loStringBuilder.AppendLine("<input timedEvent='keyup|paste, inputKeyFunction, 1000' clientid='" + lsClientId + "' id='customfieldtext" + WebUtility.HtmlEncode(loDataRow["customfield_id"].ToString()) + "' class='choseninput' style='width: 98%;' name='value' value='" + WebUtility.HtmlEncode(loDataRow["sValue"].ToString()) + "'>");
                            loStringBuilder.AppendLine("</td>");
                            break;

                    }
                }

                loStringBuilder.AppendLine("</tr>");

            }
            loStringBuilder.AppendLine("</table>");

            if (liHeight > 0)
            {
                loStringBuilder.AppendLine("</div>");
            }

            return loStringBuilder.ToString();

        }

        /// <summary>
        /// Loads name and value of every required custom field of a fixed target for one computer,
        /// using the same connection and isolation pattern as the staging query.
        /// </summary>
        public static DataTable qualityCheckGetDataCustomFields(string lsComputerId, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {

            clsDB loElementsDB = new clsDB("");
            loElementsDB.ConnectionString = lsConnectionString;
            loElementsDB.TimeOut = 1800;
            loElementsDB.Connected = true;
            loElementsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Same quote doubling and last-row-wins client lookup as in the staging query.
            string lsSafeComputerId = (lsComputerId ?? "").Replace("'", "''");
            string lsClientId = "";
            foreach (DataRow loDataRow in loElementsDB.GetDataTable("SELECT * FROM trc_Computer where id='" + lsSafeComputerId + "'", true).Rows)
            {
                lsClientId = loDataRow["clientid"].ToString();
            }

            string lsQuery = "";
            // The correlated subquery uses TOP(1) without ORDER BY, so with several content rows
            // any one of their values may come back, and with none Value is null. The aliases Name
            // and Value are the columns that qualityCheckGetHTMLCustomFields reads.
            lsQuery = "select [sName] [Name], (SELECT TOP(1) [sValue] FROM cus_trc_CustomFieldContentComputer where cus_trc_CustomFieldContentComputer.host_id='" + lsSafeComputerId + "' AND cus_trc_CustomFieldContentComputer.customfield_id=cus_trc_customField.customfield_id) [Value] from cus_trc_CustomField where cus_trc_CustomField.client_id='" + lsClientId.Replace("'", "''") + "' and target_id='F5FF3381-63A9-4E82-A72B-E9CCDD5BE899' and iRequired=1 ORDER BY [sName] ASC ";
            DataTable loDataTable = loElementsDB.GetDataTable(lsQuery, true);
            loElementsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loElementsDB.Connected = false;
            loElementsDB = null;
            return loDataTable;

        }

        /// <summary>
        /// Renders the Name and Value columns as a read-only two-column striped table. A null Value
        /// prints as an empty cell, because DBNull's ToString is empty.
        /// </summary>
        public static string qualityCheckGetHTMLCustomFields(DataTable loDataTable, int liHeight)
        {

            StringBuilder loStringBuilder = new StringBuilder();
            string lsBackgroundColor = "#ffffff";

            if (liHeight > 0)
            {
                loStringBuilder.AppendLine("<div style='height: " + liHeight.ToString() + "px; width: 100%; overflow-y: scroll;'>");
            }

            loStringBuilder.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                if (lsBackgroundColor == "#eeeeee")
                {
                    lsBackgroundColor = "#ffffff";
                }
                else
                {
                    lsBackgroundColor = "#eeeeee";
                }
                loStringBuilder.AppendLine("<tr style='background-color: " + lsBackgroundColor + "; height: 36px;'>");
                loStringBuilder.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["Name"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["Value"].ToString()) + "</td>");
                loStringBuilder.AppendLine("</tr>");

            }
            loStringBuilder.AppendLine("</table>");

            if (liHeight > 0)
            {
                loStringBuilder.AppendLine("</div>");
            }

            return loStringBuilder.ToString();

        }

        /* SETTINGS */
        public static DataTable settingsGetDataWorkflowSLA(string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {

            // translate
            DataTable loTranslations = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loTranslations = loDataSet.Tables[1].Copy();
                }
                catch { }
            }

            // Both log lines are written at info level before the database is opened.
            writeToLogFile("settingsGetDataWorkflowSLA", WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("settingsGetDataWorkflowSLA: clientid " + lsClientId, WelraNex.ClueLogLevel._2_INFO);

            clsDB loElementsDB = new clsDB("");
            loElementsDB.ConnectionString = lsConnectionString;
            loElementsDB.TimeOut = 1800;
            loElementsDB.Connected = true;
            loElementsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // The matrix holds one row per stored SLA setting: a status id, a package workflow id
            // and the SLA value, all kept as strings.
            DataTable loMatrixTable = new DataTable();
            loMatrixTable.Columns.Add("statusid", typeof(System.String));
            loMatrixTable.Columns.Add("packageworkflowid", typeof(System.String));
            loMatrixTable.Columns.Add("value", typeof(System.String));

            // Settings are client meta rows whose sName starts with slastatus. The client id gets
            // the same null-to-empty conversion and quote doubling as the computer id above.
            foreach (DataRow loDataRow in loElementsDB.GetDataTable("SELECT * FROM [obk_Clients_Meta] WHERE [client_id]='" + (lsClientId ?? "").Replace("'", "''") + "' and sName LIKE 'slastatus%'", true).Rows)
            {
                string lsStatusId = loDataRow["sname"].ToString();
                // Replace removes every occurrence of "slastatus", so "slastatus5" becomes the
                // status id "5".
                lsStatusId = lsStatusId.Replace("slastatus", "");
                string lsValue = loDataRow["sValue"].ToString();
                string lsSLA = "";
                string lsWorkflowId = "";
                // A value such as "wf1|2" gives workflow "wf1" and SLA "2". Without '|' both stay
                // empty, and beyond the second part anything is ignored.
                if (lsValue.Contains("|"))
                {
                    lsWorkflowId = lsValue.Split(Convert.ToChar("|"))[0];
                    lsSLA = lsValue.Split(Convert.ToChar("|"))[1];
                }

                // Every meta row adds one matrix row. Duplicates are kept, and the HTML lookup
                // later takes the last match.
                DataRow loDataRow2 = loMatrixTable.NewRow();
                loDataRow2["statusid"] = lsStatusId;
                loDataRow2["packageworkflowid"] = lsWorkflowId;
                loDataRow2["value"] = lsSLA;

                loMatrixTable.Rows.Add(loDataRow2);
            }

            // The isolation level is set back before disconnecting, as in the other loaders.
            loElementsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loElementsDB.Connected = false;

            writeToLogFile("returning " + loMatrixTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            return loMatrixTable;

        }

        /// <summary>
        /// Renders an SLA grid with one row per status from loStatusTable (color, sTitle,
        /// orderstatus_id) and one column per package workflow with a non-empty title. Each cell is
        /// a dropdown preset from the matrix built by settingsGetDataWorkflowSLA.
        /// </summary>
        public static string settingsGetHTMLWorkflowSLA(DataTable loMatrixTable, DataTable loPackageWorkflowTable, DataTable loStatusTable, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {

            // translate
            DataTable loTranslations = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loTranslations = loDataSet.Tables[1].Copy();
                }
                catch { }
            }

            string lsLog = "settingsGetHTMLWorkflowSLA: ";

            int liMatrixRows = loMatrixTable.Rows.Count;

            writeToLogFile(lsLog + liMatrixRows, WelraNex.ClueLogLevel._2_INFO);

            StringBuilder loStringBuilder = new StringBuilder();
            loStringBuilder.AppendLine("<table style='width: 100%' class='gridsearchtable'>");

            // The header row is grey. Since toggling starts from this value, the first status row
            // is white.
            string lsBackgroundColor = "#eee";
            // Integer division over titled workflows plus two. Three workflows give 100/5 = 20, so
            // each header cell is 20%, and no workflows give 50.
            string lsPercentage = Convert.ToString(100 / (loPackageWorkflowTable.Select("title<>''").Length + 2));
            loStringBuilder.AppendLine("<tr style='background-color: " + lsBackgroundColor + "; height: 36px;'>");
            loStringBuilder.AppendLine("<td style='width: 36px;'></td>");
            loStringBuilder.AppendLine("<td></td>");
            // Header columns and body cells use the same title<>'' filter, so they line up
            // one-for-one.
            foreach (DataRow loDataRow in loPackageWorkflowTable.Select("title<>''"))
            {
                try
                {
                    loStringBuilder.AppendLine("<td style='width: " + lsPercentage + "%'><center>" + WebUtility.HtmlEncode(loDataRow["title"].ToString()) + "</center></td>");
                }
                catch { }
            }
            loStringBuilder.AppendLine("</tr>");

            foreach (DataRow loDataRow in loStatusTable.Rows)
            {
                if (lsBackgroundColor == "#fff")
                {
                    lsBackgroundColor = "#eee";
                }
                else
                {
                    lsBackgroundColor = "#fff";
                }
                loStringBuilder.AppendLine("<tr style='background-color: " + lsBackgroundColor + "; height: 36px;'>");
                loStringBuilder.AppendLine("<td style='width: 36px;'><div style='margin: 4px; width: 16px; height: 16px; border: solid #ccc 1px; background-color: " + WebUtility.HtmlEncode(loDataRow["color"].ToString()) + "'></div></td>");
                loStringBuilder.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["sTitle"].ToString()) + "</td>");
                foreach (DataRow loDataRowWorkflow in loPackageWorkflowTable.Select("title<>''"))
                {
                    // "0" is the disabled choice and stays the default when no matrix row matches
                    // or when the Select filter throws, which the empty catch absorbs. With
                    // several matches the last one wins.
                    string lsValue = "0";
                    try
                    {
                        // The matrix statusid is matched against orderstatus_id, and
                        // packageworkflowid against the workflow's name column, not its title.
                        foreach (DataRow loDataRowInner in loMatrixTable.Select("statusid='" + loDataRow["orderstatus_id"].ToString() + "' and packageworkflowid='" + loDataRowWorkflow["name"].ToString() + "'"))
                        {
                            lsValue = loDataRowInner["value"].ToString();
                        }
                    }
                    catch { }

                    try
                    {
                        loStringBuilder.AppendLine("<td><center>");
                        // The select carries statusid and packageworkflowid as attributes, and
                        // workflowslachanged receives only the event.
                        loStringBuilder.AppendLine("<select class='chosen' style='width: 90%;' statusid='" + WebUtility.HtmlEncode(loDataRow["orderstatus_id"].ToString()) + "' packageworkflowid='" + WebUtility.HtmlEncode(loDataRowWorkflow["name"].ToString()) + "' onchange='workflowslachanged(event)'>");
                        // The choices are fixed: 0, 0.5, 1, 2, 3, 4, 6, 10 and 14. Selection needs
                        // exact string equality, so a stored "1.0" or "5" marks nothing and the
                        // first option, disabled, shows. Values 0.5 and 1 use the "day" label, the
                        // others "days".
                        loStringBuilder.AppendLine("<option value='0'>" + clsString.TranslateItem("disabled", "global", lsLanguage, ref loTranslations) + "</option>");
                        string lsSelected = "";
                        if (lsValue == "0.5")
                        {
                            lsSelected = " selected ";
                        }
                        loStringBuilder.AppendLine("<option value='0.5' " + lsSelected + ">0.5 " + clsString.TranslateItem("day", "global", lsLanguage, ref loTranslations) + "</option>");
                        lsSelected = "";
                        if (lsValue == "1")
                        {
                            lsSelected = " selected ";
                        }
                        loStringBuilder.AppendLine("<option value='1' " + lsSelected + ">1 " + clsString.TranslateItem("day", "global", lsLanguage, ref loTranslations) + "</option>");
                        lsSelected = "";
                        if (lsValue == "2")
                        {
                            lsSelected = " selected ";
                        }
                        loStringBuilder.AppendLine("<option value='2' " + lsSelected + ">2 " + clsString.TranslateItem("days", "global", lsLanguage, ref loTranslations) + "</option>");
                        lsSelected = "";
                        if (lsValue == "3")
                        {
                            lsSelected = " selected ";
                        }
                        loStringBuilder.AppendLine("<option value='3' " + lsSelected + ">3 " + clsString.TranslateItem("days", "global", lsLanguage, ref loTranslations) + "</option>");
                        lsSelected = "";
                        if (lsValue == "4")
                        {
                            lsSelected = " selected ";
                        }
                        loStringBuilder.AppendLine("<option value='4' " + lsSelected + ">4 " + clsString.TranslateItem("days", "global", lsLanguage, ref loTranslations) + "</option>");
                        lsSelected = "";
                        if (lsValue == "6")
                        {
                            lsSelected = " selected ";
                        }
                        loStringBuilder.AppendLine("<option value='6' " + lsSelected + ">6 " + clsString.TranslateItem("days", "global", lsLanguage, ref loTranslations) + "</option>");
                        lsSelected = "";
                        if (lsValue == "10")
                        {
                            lsSelected = " selected ";
                        }
                        loStringBuilder.AppendLine("<option value='10' " + lsSelected + ">10 " + clsString.TranslateItem("days", "global", lsLanguage, ref loTranslations) + "</option>");
                        lsSelected = "";
                        if (lsValue == "14")
                        {
                            lsSelected = " selected ";
                        }
                        loStringBuilder.AppendLine("<option value='14' " + lsSelected + ">14 " + clsString.TranslateItem("days", "global", lsLanguage, ref loTranslations) + "</option>");
                        loStringBuilder.AppendLine("</select>");
                        loStringBuilder.AppendLine("</center></td>");
                    }
                    catch { }
                }
                loStringBuilder.AppendLine("</tr>");
            }

            loStringBuilder.AppendLine("</table>");

            return loStringBuilder.ToString();

        }

        /// <summary>
        /// Prepares a value for embedding inside a JSON string that is itself a double-quoted JS
        /// string inside an HTML attribute. For a"b: the JSON form a\"b becomes a\\\"b, then
        /// a\\\&amp;quot;b in the attribute. After HTML decoding the JS string holds a\"b, which
        /// reads back as a"b once parsed as JSON.
        /// </summary>
        private static string encodeJsonAttribute(string lsValue)
        {
            // JsonConvert.ToString returns a quoted JSON string literal, and Substring strips its
            // surrounding quotes while keeping the inner escapes. Null is treated as an empty
            // string.
            string lsJson = JsonConvert.ToString(lsValue ?? "");
            lsJson = lsJson.Substring(1, lsJson.Length - 2);
            // Backslashes are doubled first, so that the backslashes added for quotes on the next
            // step are not doubled again.
            string lsScript = lsJson.Replace("\\", "\\\\").Replace("\"", "\\\"");
            // HTML encoding last lets the text sit inside a quoted attribute, and the browser
            // removes it before the script runs.
            return WebUtility.HtmlEncode(lsScript);
        }

    }
}
