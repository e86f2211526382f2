/*
 * Builds the data tables and HTML fragments for several views of one client. These are a mail
 * template list with file paths, a status legend, a feed of recent mails and order log entries, a
 * per-computer rollout overview for one deployment, Wi-Fi SSID counts and a network gateway
 * overview. Methods that query the database configure a clsDB instance, switch the session to READ
 * UNCOMMITTED for their reads and set READ COMMITTED again before disconnecting. Each HTML method
 * takes the table produced by its matching data method, loads a dictionary from content\menu.xml
 * when that file exists, and writes rows with alternating background colors. Many steps swallow
 * exceptions, so a missing file, table or column yields partial output instead of an error.
 */
using WelraNex;
using System;
using System.Data;
using System.IO;
using System.Text;
using Path = System.IO.Path;
using File = System.IO.File;
using Directory = System.IO.Directory;

namespace elements
{
    public partial class clsWebElements
    {
        // Retrieve mailtemplate(s)
        public static DataTable mailtemplateGetItems(string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Starts as an empty table so a failed workflow lookup still leaves a usable object;
            // the per-row Select further down then throws inside its own try, and usesvar stays
            // empty for every row.
            DataTable loTemplateTable = new DataTable();
            try
            {
                // Step 1. Get all items from the campaign event workflow
                loTemplateTable = settingsGetDataWorkflowEvent(lsClientId, lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
            } catch (Exception ex)
            {
                // The failure is only logged at info level, and the method goes on to build the
                // template list without workflow data.
                writeToLogFile("error " + ex.Message, ClueLogLevel._2_INFO);
            }

            // Step 2. Create a static table
            DataTable loTable = new DataTable();
            // name is the shown label and value is the key matched against file names on disk.
            // pathsubject and pathcontent are the two text files of a template, and usesvar is
            // filled from the workflow's pospone column.
            loTable.Columns.Add("name", typeof(string));
            loTable.Columns.Add("value", typeof(string));
            loTable.Columns.Add("pathsubject", typeof(string));
            loTable.Columns.Add("pathcontent", typeof(string));
            loTable.Columns.Add("usesvar", typeof(string));

            // The seven standard templates are always listed first and in this order, whether or
            // not their files exist on disk.
            DataRow rowInsert = loTable.NewRow();
            rowInsert["name"] = "checklist";
            loTable.Rows.Add(rowInsert);

            rowInsert = loTable.NewRow();
            rowInsert["name"] = "satinvitation";
            loTable.Rows.Add(rowInsert);

            rowInsert = loTable.NewRow();
            rowInsert["name"] = "uatinvitation";
            loTable.Rows.Add(rowInsert);

            rowInsert = loTable.NewRow();
            rowInsert["name"] = "otherinvitation";
            loTable.Rows.Add(rowInsert);

            rowInsert = loTable.NewRow();
            rowInsert["name"] = "deploymentinvitation";
            loTable.Rows.Add(rowInsert);

            rowInsert = loTable.NewRow();
            rowInsert["name"] = "uatconfirmation";
            loTable.Rows.Add(rowInsert);

            rowInsert = loTable.NewRow();
            rowInsert["name"] = "orderconfirmation";
            loTable.Rows.Add(rowInsert);

            foreach (DataRow rowTest in loTable.Rows)
            {
                // Example: for client "42", the row "checklist" gets the value "checklist" and the
                // paths checklist_subject.txt and checklist_content.txt inside that client's
                // mailtemplate folder under lsMapPath.
                rowTest["value"] = rowTest["name"].ToString();
                rowTest["pathsubject"] = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\mailtemplate\" + rowTest["name"].ToString() + "_subject.txt";
                rowTest["pathcontent"] = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\mailtemplate\" + rowTest["name"].ToString() + "_content.txt";
            }

            // Step 3. Get all mail templates on disk. Add non-standard templates from disk
            try
            {
                // Directory.GetFiles throws when the client's mailtemplate folder does not exist;
                // the empty catch then leaves just the standard rows.
                foreach (string f in Directory.GetFiles(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\mailtemplate", "*.txt"))
                {
                    // lbExists stays true only when no listed template matches the file, which
                    // means the file belongs to a template that still has to be added.
                    bool lbExists = true;
                    writeToLogFile("found " + f, ClueLogLevel._2_INFO);
                    foreach (DataRow rowScan in loTable.Rows)
                    {
                        // The lowercased file name is matched by prefix, so "checklist_subject"
                        // matches "checklist". Rows added earlier in this same loop are scanned
                        // too. For custom_subject.txt followed by custom_content.txt, the first
                        // file adds "custom" and the second then matches it, so no duplicate is
                        // created. A file such as checklist2_subject.txt also starts with
                        // "checklist" and therefore gets no row of its own.
                        if (Path.GetFileNameWithoutExtension(f).ToLower().StartsWith(rowScan["value"].ToString()))
                        {
                            lbExists = false;
                        }
                    }
                    if (lbExists)
                    {
                        string lsFile = Path.GetFileNameWithoutExtension(f).ToLower();
                        // Removing both suffixes turns either file of a pair into the bare
                        // template name. Replace removes the text wherever it occurs in the name,
                        // not just at the end.
                        lsFile = lsFile.Replace("_subject", "");
                        lsFile = lsFile.Replace("_content", "");
                        DataRow rowInserting = loTable.NewRow();
                        rowInserting["name"] = lsFile;
                        rowInserting["value"] = lsFile;
                        // Both paths are built from the stripped name, so they are set even when
                        // only one of the two files exists on disk.
                        rowInserting["pathsubject"] = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\mailtemplate\" + lsFile + "_subject.txt";
                        rowInserting["pathcontent"] = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\mailtemplate\" + lsFile + "_content.txt";
                        loTable.Rows.Add(rowInserting);
                    }
                }
            } catch {

            }

            // The four updatehub rows are appended after the disk scan. The scan therefore never
            // matched files against them, and these rows get no subject or content paths, so those
            // cells stay DBNull.
            rowInsert = loTable.NewRow();
            rowInsert["name"] = "updatehub";
            rowInsert["value"] = "updatehub";
            loTable.Rows.Add(rowInsert);
            rowInsert = loTable.NewRow();
            rowInsert["name"] = "updatehubcritical";
            rowInsert["value"] = "updatehubcritical";
            loTable.Rows.Add(rowInsert);
            rowInsert = loTable.NewRow();
            rowInsert["name"] = "updatehubroot";
            rowInsert["value"] = "updatehubroot";
            loTable.Rows.Add(rowInsert);
            rowInsert = loTable.NewRow();
            rowInsert["name"] = "updatehubrootcritical";
            rowInsert["value"] = "updatehubrootcritical";
            loTable.Rows.Add(rowInsert);

            // Fill usesvar using loTemplateTable
            foreach (DataRow rowUpdate in loTable.Rows)
            {
                try
                {
                    writeToLogFile("looking for template = '" + rowUpdate["name"].ToString() + "'", ClueLogLevel._2_INFO);
                    // The filter puts the template name in quotes and expects loTemplateTable to
                    // have a template column. A missing column or a failed lookup throws, and the
                    // empty catch leaves usesvar unset for that row only.
                    DataRow[] loResults = loTemplateTable.Select("template='" + rowUpdate["name"].ToString() + "'");
                    writeToLogFile("found " + loResults.Length.ToString(), ClueLogLevel._2_INFO);
                    foreach (DataRow rowResult in loResults)
                    {
                        // Only pospone values longer than 10 characters are taken. When several
                        // workflow rows match the same template, the last qualifying one wins.
                        if (rowResult["pospone"].ToString().Length > 10)
                        {
                            rowUpdate["usesvar"] = rowResult["pospone"].ToString();
                        }
                    }
                } catch
                {

                }
            }

            writeToLogFile("mailtemplateGetItems: final", ClueLogLevel._2_INFO);
            foreach (DataRow rowLoop in loTable.Rows)
            {
                foreach (DataColumn colLoop in loTable.Columns)
                {
                    // Empty cells hold DBNull rather than null, so they are logged as an empty
                    // string after the "=".
                    writeToLogFile("mailtemplategetitems: [" + colLoop.ColumnName + "]=" + rowLoop[colLoop.ColumnName]?.ToString(), ClueLogLevel._2_INFO);
                }
            }

            return loTable;
        }


        // Retrieve data to populate legend table
        public static DataTable requestGetDataLegend(string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loDictionary = new DataTable();
            DataTable loDictionary2 = new DataTable();
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loDictionary = loDataSet.Tables[1].Copy();
                } catch
                {

                }
            }
            if (File.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\menu.xml"))
            {
                try
                {
                    DataSet loDataSet2 = new DataSet();
                    loDataSet2.ReadXml(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\menu.xml");
                    loDictionary2 = loDataSet2.Tables[1].Copy();
                }
                catch
                {

                }
            }

            // Uses a dedicated connection with a 1800 second command timeout, and switches to
            // dirty reads before any query runs.
            clsDB moDB = new clsDB("");
            moDB.ConnectionString = lsConnectionString;
            moDB.TimeOut = 1800;
            moDB.Connected = true;
            moDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // Doubling single quotes keeps the client id inside the SQL string literal. lsClientId
            // must not be null, or Replace throws before any query runs.
            moDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + lsClientId.Replace("'", "''") + "'", true);
            moDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientId.Replace("'", "''") + "'", true);

            // The returned status table comes from documentationGetDataStatus called with false,
            // and it is the only value this method hands back.
            DataTable loStatus = documentationGetDataStatus(lsClientId, false, lsLanguage, lsConnectionString, lsMapPath);

            moDB.GetDataTable("select * from obk_Clients_Meta where sname='excludestatus' and client_id='" + lsClientId.Replace("'", "''") + "'", true);

            // An isolation level set with SET stays in effect for the whole session, so it is
            // reset before the connection is released.
            moDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            moDB.Connected = false;
            moDB = null;

            return loStatus;
        }


        /// <summary>
        /// Expects the columns shelper_status, shelper_lead, color and description, as in the
        /// status table returned by requestGetDataLegend.
        /// </summary>
        public static String requestGetHTMLLegend(DataTable loDataTable, String lsLanguage, string lsMapPath)
        {
            StringBuilder html = new StringBuilder();

            // Stays an empty table when menu.xml is missing or unreadable. Only the second table
            // (index 1) of the parsed XML is used as the dictionary for TranslateItem.
            DataTable loDictionary = new DataTable();
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loDictionary = loDataSet.Tables[1].Copy();
                } catch
                {

                }
            }

            html.AppendLine("<table style=\"width: 100%;\" class=\"gridsearchtable\">");
            html.AppendLine("<tr style='height: 36px; background-color: #eee;'><td></td><td>" + clsString.TranslateItem("status", "global", lsLanguage, ref loDictionary) + "</td><td>" + clsString.TranslateItem("lead", "global", lsLanguage, ref loDictionary) + "</td><td>" + clsString.TranslateItem("description", "global", lsLanguage, ref loDictionary) + "</td></tr>");


            // Step iterate over all rows
            string liLineNumberColor = "#eeeeee";
            foreach (DataRow myRow in loDataTable.Rows)
            {
                // Rows with an empty status are skipped entirely and do not flip the row color.
                if (myRow["shelper_status"].ToString() != "")
                {
                    // The color flips before each row is written, so the first legend row is white
                    // (#ffffff) below the #eee header.
                    if (liLineNumberColor == "#eeeeee")
                    {
                        liLineNumberColor = "#ffffff";
                    }
                    else
                    {
                        liLineNumberColor = "#eeeeee";
                    }
                    // The color value is written straight into the inline CSS of a 16x16 swatch,
                    // so it must already be a CSS color string.
                    html.AppendLine("<tr style='background-color: " + liLineNumberColor + ";height: 36px;'><td valign='top' style='vertical-align: top !important;'><div style='position: relative; width: 16px; height: 16px; margin: 8px; background-color: " + myRow["color"].ToString() + "; float: left; white-space: nowrap;border: 1px solid #aaa;'></div></td><td valign='top' style='width: 25%; vertical-align: top !important;'>" + myRow["shelper_status"].ToString() + "</td><td valign='top' style='width: 25%; vertical-align: top !important;'>" + myRow["shelper_lead"].ToString() + "</td><td valign='top' style='width: 50%; vertical-align: top !important;'>" + myRow["description"].ToString() + "</tr>");
                }
            }

            html.AppendLine("</table>");

            return html.ToString();
        }


        // Retrieve data to populate latest 50 entries
        public static DataTable requestGetDataLatest(string lsClientId, bool lbIncludeEngineeringComments, string lsOwner, int liRole, string lsConnectionString)
        {

            clsDB moDB = new clsDB("");
            moDB.ConnectionString = lsConnectionString;
            moDB.TimeOut = 1800;
            moDB.Connected = true;
            moDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // Takes the 50 newest log entries of the client's orders. The subquery picks one
            // e-mail address from tic_ExternalUsers for the entry's user_id, which serves as the
            // fallback user name when the left join to aspnet_Users finds nobody.
            string lsCommand = "select top(50) [obk_SyncOrders].[order_id], [dDate], [sText], aspnet_Users.UserName, obk_SyncOrders.sManufacturer, sProductName, sVersion, ";
            lsCommand += "(select top(1) tic_ExternalUsers.EMail from tic_ExternalUsers where ExternalUserId=user_id) [ExternalUserName] ";
            lsCommand += "from obk_Log ";
            lsCommand += "left outer join aspnet_Users on user_id=aspnet_Users.UserId ";
            lsCommand += "join obk_SyncOrders on obk_SyncOrders.order_id=obk_Log.order_id ";
            lsCommand += "WHERE client_id='" + lsClientId.Replace("'", "''") + "' ";
            // The owner filter applies only when an owner is given and liRole is 0, and it matches
            // the owner as a substring of sAppOwnerMail.
            if (lsOwner!="" && liRole==0)
            {
                lsCommand += "AND [sAppOwnerMail] like '%" + lsOwner.Replace("'", "''") + "%' ";
            }

            lsCommand += "order by dDate DESC";
            DataTable loDataTable = moDB.GetDataTable(lsCommand, true); 

            // Bring into product mode
            loDataTable.Columns.Add("shelper_report", typeof(string));
            // Adds the helper columns that requestGetHTMLLatest reads for the report link and the
            // shown user name.
            loDataTable.Columns.Add("shelper_username", typeof(string));
            foreach (DataRow mySubRow in loDataTable.Rows)
            {
                // Iterate over all sub table rows
                mySubRow["shelper_report"] = "/fragments2/Shop/OrderDescription?order_id=" + mySubRow["order_id"].ToString();
                // DataRow lookup by name falls back to a case-insensitive match, so "username"
                // finds the UserName column and "externalusername" finds ExternalUserName.
                mySubRow["shelper_username"] = mySubRow["username"].ToString();
                // A DBNull e-mail prints as an empty string. The external address replaces the
                // account name only when the subquery found one.
                if (mySubRow["ExternalUserName"].ToString()!="")
                {
                    mySubRow["shelper_username"] = mySubRow["externalusername"].ToString();
                }
            }

            moDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            moDB.Connected = false;
            moDB = null;

            return loDataTable;
        }


        /// <summary>
        /// Writes mail rows first and log rows after them, each group newest first.
        /// liLineNumberColor is shared by both loops, so the striping continues across the two
        /// groups. loMailTable must not be null, since its Rows count is read directly.
        /// </summary>
        public static String requestGetHTMLLatest(DataTable loDataTable, DataTable loMailTable, DataTable loClientsMetaTable, String lsLanguage, string lsMapPath)
        {
            StringBuilder html = new StringBuilder();

            DataTable loDictionary = new DataTable();
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loDictionary = loDataSet.Tables[1].Copy();
                } catch
                {

                }
            }


            html.AppendLine("<div style=\"height: 260px; height: 260px; overflow-y: scroll;\"><table style=\"width: 100%;\" class=\"gridsearchtable\">");


            // Step iterate over all rows
            string liLineNumberColor = "#eeeeee";

            if (loMailTable.Rows.Count > 0)
            {
                try
                {
                    // An empty filter returns every row, sorted here by dDateTime in descending
                    // order.
                    foreach (DataRow myRow in loMailTable.Select("", "dDateTime DESC"))
                    {
                        if (liLineNumberColor == "#eeeeee")
                        {
                            liLineNumberColor = "#ffffff";
                        }
                        else
                        {
                            liLineNumberColor = "#eeeeee";
                        }
                        html.AppendLine("<tr style=\"background-color: " + liLineNumberColor + ";\">");
                        // The cast throws on a DBNull date. The catch then ends the mail section
                        // at that row, and rows already written stay in the output.
                        html.AppendLine("<td style=\"vertical-align: top; width: 130px; min-width: 130px;\">" + ((DateTime)myRow["dDateTime"]).ToString("dd.MM.yyyy HH:mm") + "</td>");
                        html.AppendLine("<td style=\"vertical-align: top; width: 240px; word-break: break-word;\">" + System.Net.WebUtility.HtmlEncode(myRow["sSubject"].ToString()) + "</td>");
                        // This empty cell takes the place of the product column in log rows, so
                        // mail rows and log rows line up in the same five columns.
                        html.AppendLine("<td style=\"vertical-align: top; word-break: break-word;\"></td>");
                        html.AppendLine("<td style=\"vertical-align: top; word-break: break-word;\" class='mobilehide'>" + System.Net.WebUtility.HtmlEncode(myRow["sFrom"].ToString()) + "</td>");
                        html.AppendLine("<td style=\"vertical-align: top; width: 36px;\">");
                        // Inside the onclick attribute, each \" becomes a quote within the
                        // JavaScript string. For client 7, mail 12 and language "en",
                        // requestMailDialog receives
                        // {"clientid":"7","mailid":"12","language":"en"}.
                        html.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + myRow["clientid"].ToString() + "\\\",\\\"mailid\\\":\\\"" + myRow["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"requestMailDialog\",true)' class='divButton'><img src='/fragments2/content/images/merge.svg' style='width: 22px; height: 22px;'></div>");
                        html.AppendLine("</td>");
                        html.AppendLine("</tr>");
                    }
                } catch
                {

                }
            }


            try
            {
                // Needs dDate, sText, the product fields and both shelper columns, so loDataTable
                // has to come from requestGetDataLatest. A bad row stops the rest of the log
                // section.
                foreach (DataRow myRow in loDataTable.Select("", "dDate DESC"))
                {
                    // Iterate over all rows
                    if (liLineNumberColor == "#eeeeee")
                    {
                        liLineNumberColor = "#ffffff";
                    }
                    else
                    {
                        liLineNumberColor = "#eeeeee";
                    }
                    html.AppendLine("<tr style=\"background-color: " + liLineNumberColor + ";\">");
                    html.AppendLine("<td style=\"vertical-align: top; width: 130px; min-width: 130px;\">" + ((DateTime)myRow["dDate"]).ToString("dd.MM.yyyy HH:mm") + "</td>");
                    string lsActivity = myRow["sText"].ToString();
                    // ReplaceLogVariables resolves the placeholders in the log text using the
                    // dictionary, the client's meta table and the language.
                    lsActivity = clsString.ReplaceLogVariables(lsActivity, ref loDictionary, loClientsMetaTable, lsLanguage);
                    html.AppendLine("<td style=\"vertical-align: top; word-break: break-word;\">" + lsActivity + "</td>");
                    html.AppendLine("<td style=\"vertical-align: top; word-break: break-word;\">" + System.Net.WebUtility.HtmlEncode(myRow["sManufacturer"].ToString() + " " + myRow["sProductName"].ToString() + " " + myRow["sVersion"].ToString()) + "</td>");
                    html.AppendLine("<td style=\"vertical-align: top; word-break: break-word;\" class='mobilehide'>" + System.Net.WebUtility.HtmlEncode(myRow["shelper_username"].ToString()) + "</td>");
                    // The link target is the order description URL built in requestGetDataLatest.
                    html.AppendLine("<td style=\"vertical-align: top; width: 36px;\"><a href='" + myRow["shelper_report"].ToString() + "'><div class=\"divButton\"><img src='/fragments2/Content/images/report_blue_success.svg' style='width: 22px; height: 22px;'></div></a></td>");
                    html.AppendLine("</tr>");
                }
            } catch
            {

            }

            html.AppendLine("</table>");
            html.AppendLine("</div>");

            return html.ToString();
        }



        /// <summary>
        /// Reads name, id, FinishedDate, HistoryCount, RegistryConfirm, HistoryStart and
        /// HistoryFinish. These match the aliases returned by p2pGetDataRolloutOverview, because
        /// column lookup falls back to a case-insensitive match.
        /// </summary>
        public static String p2pGetHTMLRolloutOverview(DataTable loDataTable, string lsClientId, String lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loDictionary = new DataTable();
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loDictionary = loDataSet.Tables[1].Copy();
                } catch
                {

                }
            }
            StringBuilder html = new StringBuilder();

            html.AppendLine("<table style=\"width: 100%;\" class='gridsearchtable'>");
            // The color is stored without the leading '#', which the style string adds. The header
            // row uses ffffff, so the first data row becomes eeeeee.
            string liLineNumberColor = "ffffff";

            html.AppendLine("<tr style='background-color: #" + liLineNumberColor + "; height: 42px;'>");
            html.AppendLine("<td style='width: 10%;'>Device</td>");
            html.AppendLine("<td style='width: 10%;'>FinishedDate</td>");
            html.AppendLine("<td style='width: 42px;'>Retries</td>");
            html.AppendLine("<td style='width: 50%;'>RegistryConfirm</td>");
            html.AppendLine("<td style='width: 25%;'>HistoryStart</td>");
            html.AppendLine("<td style='width: 5%;'>HistoryFinish</td>");
            html.AppendLine("<td style='width: 42px;'></td>");
            html.AppendLine("</tr>");

            // Step 3. Iterate over all rows
            foreach (DataRow myRow in loDataTable.Rows)
            {
                if (liLineNumberColor == "ffffff")
                {
                    liLineNumberColor = "eeeeee";
                }
                else
                {
                    liLineNumberColor = "ffffff";
                }
                html.AppendLine("<tr style='background-color: #" + liLineNumberColor + "; height: 42px;'>");
                html.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(myRow["name"].ToString()) + "</td>");
                // Dates and counts come from DataRow.ToString, which formats dates with the
                // current culture and turns DBNull into an empty cell.
                html.AppendLine("<td>" + myRow["FinishedDate"].ToString() + "</td>");
                html.AppendLine("<td>" + myRow["HistoryCount"].ToString() + "</td>");
                html.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(myRow["RegistryConfirm"].ToString()) + "</td>");
                html.AppendLine("<td>" + myRow["HistoryStart"].ToString() + "</td>");
                html.AppendLine("<td>" + myRow["HistoryFinish"].ToString() + "</td>");
                // Opens stagingInfoDialog for this computer, passing the row's id as computerid
                // and "deliveries" as the source type.
                html.AppendLine("<td><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + myRow["id"].ToString() + "\\\",\\\"sourcetype\\\":\\\"deliveries\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingInfoDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div></td>");
                html.AppendLine("</tr>");
            }

            html.AppendLine("</table>");
            return html.ToString();
        }


        public static DataTable p2pGetDataRolloutOverview(string lsClientId, string lsConnectionString, string lsDeployId) {
            clsDB moDB = new clsDB("");
            moDB.ConnectionString = lsConnectionString;
            moDB.TimeOut = 1800;
            moDB.Connected = true;
            moDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsCommandString = "";
            // Returns one row per install, uninstall or repair task of the deployment. The first
            // column is the number of hours since the computer last pinged.
            lsCommandString += "select DATEDIFF(hour, trc_Computer.LastPingDate, GETDATE()), pe_taskinstalluninstallrepair.FinishedDate, LastErrorMessage, ErrorCount, trc_computer.id, trc_Computer.name, trc_computer.LastPingDate, ";
            // RegistryConfirm is non-null only when the computer has a matching displayname value
            // in its raw registry data.
            lsCommandString += "(select top(1) value from trc_rawRegistry where name = 'displayname' and value = 'deskalerts' and ComputerId = trc_Computer.Id) [RegistryConfirm], ";
            // HistoryCount counts every history entry of this deployment for the computer.
            // historystart is the latest ReceivedInformationTime, and Historyfinish is the
            // FinishedTime linked to that same latest entry.
            lsCommandString += "(select count(*) from pe_History where DeployId = '" + lsDeployId.Replace("'", "''") + "' and trc_Computer.Id = pe_History.ComputerId) [HistoryCount], ";
            lsCommandString += "(select top(1) pe_History.ReceivedInformationTime from pe_History where DeployId = '" + lsDeployId.Replace("'", "''") + "' and trc_Computer.Id = pe_History.ComputerId order by ReceivedInformationTime desc) [historystart], ";
            lsCommandString += "(select top(1) pe_HistoryFinish.FinishedTime from pe_History join pe_HistoryFinish on pe_HistoryFinish.HistoryId = pe_History.Id where DeployId = '" + lsDeployId.Replace("'", "''") + "' and trc_Computer.Id = pe_History.ComputerId order by ReceivedInformationTime desc) [Historyfinish] ";
            lsCommandString += "from pe_taskinstalluninstallrepair ";
            lsCommandString += "join trc_Computer on trc_Computer.Id = pe_TaskInstallUninstallRepair.ComputerId ";
            lsCommandString += "where DeployId = '" + lsDeployId.Replace("'", "''") + "' ";
            // DATEDIFF(hour) counts hour boundaries crossed. A ping at 10:00 checked at 10:59
            // gives 0 and is kept, while a ping at 10:59 checked at 11:00 gives 1 and is dropped.
            lsCommandString += "and DATEDIFF(hour, trc_Computer.LastPingDate, GETDATE())= 0 ";
            // The filter makes the DATEDIFF term the same for every row, so rows are ordered by
            // FinishedDate in effect, with NULL dates first in ascending order on SQL Server.
            lsCommandString += "order by DATEDIFF(hour, trc_Computer.LastPingDate, GETDATE()) asc, FinishedDate asc ";

            DataTable loTaskTable = moDB.GetDataTable(lsCommandString, true);

            moDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            moDB.Connected = false;


            return loTaskTable;
        }


        public static DataTable WLanGetData(string lsClientId, string lsConnectionString)
        {
            clsDB moDB = new clsDB("");
            moDB.ConnectionString = lsConnectionString;
            moDB.TimeOut = 1800;
            moDB.Connected = true;
            moDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsCommand = "";
            // Counts rows in trc_rawWLan per SSID, across all of the client's computers, with the
            // most common SSID first.
            lsCommand += "select SSID, count(*) [count] ";
            lsCommand += "from trc_rawWLan ";
            lsCommand += "join trc_Computer on trc_Computer.id=trc_rawWLan.ComputerId ";
            // The cutoff is 90 days before the web server's current time. NOT (LastPingDate <
            // cutoff) keeps pings on or after the cutoff and drops computers whose LastPingDate is
            // NULL.
            lsCommand += "where trc_Computer.ClientId='" + lsClientId.Replace("'", "''") + "' and not LastPingDate<'" + DateTime.Now.AddDays(-90).ToString() + "' ";
            lsCommand += "group by SSID ";
            lsCommand += "order by [count] desc ";


            DataTable loDataTable = moDB.GetDataTable(lsCommand, true);


            moDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            moDB.Connected = false;
            moDB = null;


            return loDataTable;
        }


        public static String WLanGetHTML(DataTable loDataTable, String lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loDictionary = new DataTable();
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loDictionary = loDataSet.Tables[1].Copy();
                } catch
                {

                }
            }

            StringBuilder html = new StringBuilder();
            // The table sits in a scroll box with a fixed height of 200px, so long SSID lists
            // scroll instead of growing the page.
            html.AppendLine("<div style=\"height: 200px; height: 200px; width: 100%; overflow-y: scroll;\">");
            html.AppendLine("<table style=\"width: 100%;\" class='gridsearchtable'>");
            string liLineNumberColor = "ffffff";

            html.AppendLine("<tr style='background-color: #" + liLineNumberColor + "; height: 36px;'>");
            html.AppendLine("<td style='width: 80%;'>SSID</td>");
            html.AppendLine("<td style='width: 10%;'>Amount</td>");
            html.AppendLine("<td style='width: 36px;'></td>");
            html.AppendLine("</tr>");

            // Step 3. Iterate over all rows
            foreach (DataRow myRow in loDataTable.Rows)
            {
                if (liLineNumberColor == "ffffff")
                {
                    liLineNumberColor = "eeeeee";
                }
                else
                {
                    liLineNumberColor = "ffffff";
                }
                html.AppendLine("<tr style='background-color: #" + liLineNumberColor + "; height: 36px;'>");
                html.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(myRow["SSID"].ToString()) + "</td>");
                // "Count" reaches the SQL alias [count] through the case-insensitive column
                // lookup.
                html.AppendLine("<td>" + myRow["Count"].ToString() + "</td>");
                html.AppendLine("<td style='width: 36px;'></td>");
                html.AppendLine("</tr>");
            }

            html.AppendLine("</table>");
            html.AppendLine("</div>");
            return html.ToString();
        }



        public static DataTable p2pGetDataOverviewItems(string lsClientId, string lsConnectionString)
        {
            // Step 1. Get some context
            clsDB moDB = new clsDB("");
            moDB.ConnectionString = lsConnectionString;
            moDB.TimeOut = 1800;
            moDB.Connected = true;
            moDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // The rule table is fetched with the connection string only, while this method's own
            // connection is already open.
            DataTable loRuleTable = p2pGetDataGroupItems(lsClientId, lsConnectionString);
            writeToLogFile("ruletable: " + loRuleTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            string lsCommand = "";
            // Groups the client's IPv4 addresses by gateway and counts them. It skips 169.*
            // link-local addresses, computers without a ping in the last 90 days and gateway
            // strings of six characters or less.
            lsCommand += "select gateway, count(*) [icount] ";
            lsCommand += "from pe_networkinterfaceipaddress ";
            lsCommand += "join pe_networkinterface on pe_networkinterface.Id=pe_networkinterfaceipaddress.NetworkInterfaceId ";
            lsCommand += "join trc_computer on trc_computer.id=pe_networkinterface.computerid ";
            lsCommand += "where isv6=0 and address not like '169.%' ";
            lsCommand += "and trc_computer.clientid='" + lsClientId.Replace("'", "''") + "' ";
            lsCommand += "and lastpingdate>'" + DateTime.Now.AddDays(-90).ToString("yyyy-MM-dd") + "' ";
            lsCommand += "and len(gateway)>6 ";
            lsCommand += "group by gateway ";
            lsCommand += "order by icount desc ";
            // Holds every interface address of the client, with no date filter. It is used only to
            // pick a sample IP address for each gateway.
            DataTable loInterfaceTable = moDB.GetDataTable("select * from trc_Computer join pe_NetworkInterface on pe_NetworkInterface.ComputerId=trc_computer.id join pe_NetworkInterfaceIpAddress on pe_NetworkInterfaceIpAddress.NetworkInterfaceId=pe_NetworkInterface.Id where clientid='" + lsClientId.Replace("'", "''") + "'", true);
            DataTable loDescTable = moDB.GetDataTable("SELECT * FROM cus_General where client_id='" + lsClientId.Replace("'", "''") + "' and [sName] LIKE 'p2pgtdesc%' ", true);

            DataTable loGatewayTable = moDB.GetDataTable(lsCommand, true);
            loGatewayTable.Columns.Add("shelper_ipaddress", typeof(string));
            loGatewayTable.Columns.Add("rule", typeof(string));
            loGatewayTable.Columns.Add("description", typeof(string));
            loGatewayTable.Columns.Add("shelper_gateway", typeof(string));
            foreach (DataRow myRow in loGatewayTable.Rows)
            {
                // Each matching interface overwrites shelper_ipaddress, so the last row returned
                // by Select stays as the sample address.
                foreach (DataRow mySubRow in loInterfaceTable.Select("gateway='" + myRow["gateway"].ToString() + "'"))
                {
                    myRow["shelper_ipaddress"] = mySubRow["ipaddress"].ToString();
                }
                // The formatted gateway is stored separately because it is the sort key for the
                // returned table.
                myRow["shelper_gateway"] = clsString.GetFormattedIPV4(myRow["Gateway"].ToString());
                // Defaults that apply when no rule or description is found: rule "default" and
                // description ".".
                myRow["rule"] = "default";
                myRow["description"] = ".";
                try
                {
                    foreach (DataRow mySubRow in loRuleTable.Rows)
                    {
                        if (mySubRow["gateway"].ToString().Contains(myRow["gateway"].ToString()))
                        {
                            myRow["rule"] = mySubRow["rule"].ToString();
                        }
                    }
                } catch
                {

                }
                try
                {
                    // Looks up the description under the setting name "p2pgtdesc" plus the
                    // gateway, for example p2pgtdesc192.168.1.1. With no match, indexing [0]
                    // throws, the catch runs and the description stays ".".
                    myRow["description"] = loDescTable.Select("sname='p2pgtdesc" + myRow["gateway"].ToString() + "'")[0]["sValue"].ToString();
                } catch
                {

                }
            }

            moDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            // The database reads are finished here; the rest of the method only reshapes rows in
            // memory.
            moDB.Connected = false;

            // Clone copies only the schema. The rows are then copied over in ascending string
            // order of shelper_gateway, so callers get them in that order and not in the count
            // order of the SQL query.
            DataTable loReturnTable = loGatewayTable.Clone();
            foreach (DataRow myRow in loGatewayTable.Select("", "shelper_gateway ASC"))
            {
                DataRow rowKlon = loReturnTable.NewRow();
                foreach (DataColumn colLoop in loReturnTable.Columns)
                {
                    rowKlon[colLoop.ColumnName] = myRow[colLoop.ColumnName];
                }
                loReturnTable.Rows.Add(rowKlon);
            }

            return loReturnTable;

        }
    }
}
