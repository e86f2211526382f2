/*
 * Builds HTML tables and data tables for a workflow-event settings grid and for per-computer
 * quality-check views. settingsGetHTMLWorkflowEvent and qualityCheckGetHTMLSoftware both load
 * translations from the second table of content\menu.xml under lsMapPath, and all three HTML
 * builders alternate #eeeeee and #ffffff row stripes. qualityCheckGetDataSoftware fills a software
 * table for one computer, either from the Graph helper when the client has a tenant setting that
 * yields rows, or else from clsReport's traced software. qualityCheckGetHTMLSoftware then reads
 * that table's columns, such as value, deployid, tableid and computerid, to decide which action
 * buttons each row gets. The two data methods each open their own clsDB connection, switch it to
 * READ UNCOMMITTED for their reads, and restore READ COMMITTED before disconnecting.
 */
using System;
using System.Text;
using System.Data;
using System.IO;
using System.Web;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        public static string settingsGetHTMLWorkflowEvent(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Stays an empty table when menu.xml is missing or fails to load, because read errors
            // are swallowed; every TranslateItem call below receives whatever this ends up
            // holding.
            DataTable loTransTable = new DataTable();
            string lsTranslationPath = lsMapPath + "\\content\\menu.xml";
            if (System.IO.File.Exists(lsTranslationPath) == true)
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsTranslationPath);
                    // Only the second table of the XML data set is used; a file with fewer tables
                    // throws here and falls into the empty catch, leaving the empty table.
                    loTransTable = loDataSet.Tables[1].Copy();
                }
                catch { }
            }

            StringBuilder lsbWidgetHTML = new StringBuilder();
            clsReport loReport = new clsReport("");

            // Seed for the stripes: each row flips the colour before writing, so the first data
            // row is #eeeeee, the second #ffffff, and so on.
            string lsColor = "#ffffff";

            
            lsbWidgetHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");

          
            // Header row has nine cells to match the nine data cells; the empty 36px cells sit
            // above the action icon, the event colour swatch and the two button columns.
            lsbWidgetHTML.AppendLine("<tr>");
            lsbWidgetHTML.AppendLine("<td style='width: 36px;'></td>");
            lsbWidgetHTML.AppendLine("<td>" + clsString.TranslateItem("title", "global", lsLanguage, ref loTransTable) + "</td>");
            lsbWidgetHTML.AppendLine("<td style='width: 36px;'></td>");
            lsbWidgetHTML.AppendLine("<td>" + clsString.TranslateItem("trigger", "global", lsLanguage, ref loTransTable) + "</td>");
            lsbWidgetHTML.AppendLine("<td>" + clsString.TranslateItem("delayindaystitle", "deliveries.patching",  lsLanguage, ref loTransTable) + "</td>");

            lsbWidgetHTML.AppendLine("<td>" + clsString.TranslateItem("mailtemplate", "global", lsLanguage, ref loTransTable) + "</td>");
            lsbWidgetHTML.AppendLine("<td>" + clsString.TranslateItem("condition", "scheduled", lsLanguage, ref loTransTable) + "</td>");
            lsbWidgetHTML.AppendLine("<td></td>");
            lsbWidgetHTML.AppendLine("<td></td>");

            lsbWidgetHTML.AppendLine("</tr>");

            // An empty filter returns every row, sorted by title, then event, then order; the
            // table must have all the columns read below or the indexers throw.
            foreach (DataRow drItem in loDataTable.Select("","[title] ASC, [event] ASC, [order] ASC"))
            {
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }

                lsbWidgetHTML.AppendLine("<tr style='background-color: " + lsColor + "; height: 36px;'>");

                lsbWidgetHTML.AppendLine("<td>");
                // Fallback icon for any action other than message or ticket, so the icon cell
                // keeps the same size on every row.
                string image = "/fragments2/content/images/transparent.png";
                switch (drItem["action"].ToString())
                {
                    case "message":
                        image = "/fragments2/content/images/mail.svg";
                        break;
                    case "ticket":
                        image = "/fragments2/content/images/tickets.svg";
                        break;

                }
                lsbWidgetHTML.AppendLine("<img src='"+ image + "' style='width: 22px; height: 22px;' />");
                lsbWidgetHTML.AppendLine("</td>");

                // The search tag is appended straight after the title with no separator.
                lsbWidgetHTML.AppendLine("<td>" + drItem["title"].ToString() + drItem["shelper_searchtag"].ToString() + "</td>");

                // The event colour value becomes the CSS background of a 16px swatch with a grey
                // border.
                lsbWidgetHTML.AppendLine("<td style='width: 36px;'><div style='width: 16px; height: 16px; background-color: "+ drItem["shelper_eventcolor"].ToString() +"; border: 1px solid #aaa;'></div></td>");
                lsbWidgetHTML.AppendLine("<td>" + drItem["eventtitle"].ToString() + "</td>");

                // Stays 0 when the column is DBNull or not convertible, since the conversion
                // exception is swallowed; 0 then shows the translated 'immediately' label.
                int liPospone = 0;
                try
                {
                    liPospone = Convert.ToInt32(drItem["pospone"]);
                }
                catch { }

                string lsLabel = clsString.TranslateItem("immediately", "global", lsLanguage, ref loTransTable);
                // The value is turned into whole days by integer division by 24: exactly 24 gives
                // '+ 1' with the singular 'day' translation, 72 gives '+ 3' with the plural
                // 'days'.
                if (liPospone > 0)
                {
                    if (liPospone == 24)
                    {
                        
                        lsLabel = "+ " + (liPospone / 24).ToString() + " " + clsString.TranslateItem("day", "global", lsLanguage, ref loTransTable);
                    }
                    else
                    {
                        lsLabel = "+ " + (liPospone / 24).ToString() + " " + clsString.TranslateItem("days", "global", lsLanguage, ref loTransTable);
                    }
                }

                lsbWidgetHTML.AppendLine("<td>" + lsLabel + "</td>");
                lsbWidgetHTML.AppendLine("<td style='padding-left: 8px;'>" + drItem["template"].ToString() + "</td>");
                lsbWidgetHTML.AppendLine("<td style='padding-right: 8px;'>" + drItem["conditiontitle"].ToString() + "</td>");

                lsbWidgetHTML.AppendLine("<td style='width: 36px;'>");

                // The attribute decodes &quot; to a double quote, so jsoncommondialog receives a
                // double-quoted string holding JSON with escaped inner quotes (clientid, id,
                // language), plus the dialog name settingsMailDeleteDialog.
                string lsQuery = "onclick='jsoncommondialog(event,&quot;{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"id\\\":\\\"" + drItem["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"settingsMailDeleteDialog\")'";
                lsbWidgetHTML.AppendLine("<div " + lsQuery + " class=\"divButton\"><img src='/fragments2/content/images/trash.svg' style='width: 22px; height: 22px;'></div>");

                lsbWidgetHTML.AppendLine("</td>");
                lsbWidgetHTML.AppendLine("<td style='width: 36px;'>");
              
                // Edit button opens settingsMailPickDialog with the same payload and a trailing
                // true argument; its tooltip shows order and id joined by a colon, e.g. '3:'
                // followed by the id. This icon path is the only one built from lsApplicationPath.
                lsbWidgetHTML.AppendLine("<div title='" +drItem["order"].ToString()+":"+drItem["id"].ToString() + "' class='divButton' onclick='jsoncommondialog(event,&quot;{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"id\\\":\\\"" + drItem["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"settingsMailPickDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/edit.svg' style='width: 22px; height: 22px;'  /></div>");

                lsbWidgetHTML.AppendLine("</td>");

                lsbWidgetHTML.AppendLine("</tr>");

            }

            lsbWidgetHTML.AppendLine("</table>");

            return lsbWidgetHTML.ToString();
        }

        /// <summary>
        /// Returns one row per detected software item for the computer, with the column layout that
        /// qualityCheckGetHTMLSoftware reads.
        /// </summary>
        public static DataTable qualityCheckGetDataSoftware(string lsComputerId, string lsClientId, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
         

            // Stays empty unless the Graph helper returns rows; its row count decides which source
            // fills the result.
            DataTable loSoftwareTable = new DataTable();
            DataTable loData = new DataTable();

           
            // This layout survives only in the Graph branch, because the fallback branch replaces
            // loData with the report's own table.
            loData.Columns.Add("Name", typeof(String));
            loData.Columns.Add("Value", typeof(String));
            loData.Columns.Add("ColorName", typeof(String));
            loData.Columns.Add("sPlatform", typeof(String));
            loData.Columns.Add("Count", typeof(int));
            loData.Columns.Add("shelper_image", typeof(String));
            loData.Columns.Add("softwareid", typeof(Guid));
            loData.Columns.Add("packageid", typeof(Guid));
            loData.Columns.Add("packagetypeid", typeof(String));
            loData.Columns.Add("releaseid", typeof(Guid));
            loData.Columns.Add("deployid", typeof(Guid));

            loData.Columns.Add("manualpackagetype", typeof(String));
            loData.Columns.Add("uninstallstring", typeof(String));
            loData.Columns.Add("uninstallkey", typeof(String));
            loData.Columns.Add("displayname", typeof(String));
            loData.Columns.Add("tableid", typeof(Guid));
            loData.Columns.Add("ReleaseName", typeof(String));
            loData.Columns.Add("ManufacturerTitle", typeof(String));
            loData.Columns.Add("Product", typeof(String));
            loData.Columns.Add("Version", typeof(String));
            loData.Columns.Add("SoftwareState", typeof(String));
            loData.Columns.Add("valid", typeof(bool));

            loData.Columns.Add("LastTracesSoftwareDate", typeof(String));
            
            loData.Columns.Add("shelper_softwarestate", typeof(String));
            loData.Columns.Add("shelper_value", typeof(String));

            try
            {
                loData.Columns.Add("computerid", typeof(String));
            }
            catch { }

            // One connection serves the whole method with a 1800 timeout and uncommitted reads;
            // the isolation level is reset and the connection closed after either branch.
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Single quotes are doubled so the value can sit inside the quoted SQL literals below;
            // null becomes an empty string.
            string lsSafeClientId = (lsClientId ?? "").Replace("'", "''");

            string lsTenant = "";
            DataRow[] foundMsPeSettingsRows;
            // Loads all general settings rows for the client, then filters them in memory by
            // sname.
            foundMsPeSettingsRows = loDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + lsSafeClientId + "'", true).Select("sname='IntuneTenant'");
            // If several rows match, the last one's svalue wins.
            foreach (DataRow drItem in foundMsPeSettingsRows)
            {

                lsTenant = drItem["svalue"].ToString();
            }

            // An empty tenant skips the Graph lookup, leaving loSoftwareTable empty and forcing
            // the report-based fallback.
            if (lsTenant != "")
            {
                clsMSGraphAPI loGraphAPI = new clsMSGraphAPI();
                // The token cache is kept in a per-client graphcache folder under lsMapPath, built
                // from the raw client id.
                loGraphAPI.getAccessTokens(lsTenant, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", false);
                loSoftwareTable = loGraphAPI.getDetectedSoftware(lsComputerId, false);

            }




            // A tenant that yields no detected software also takes the else branch.
            if (loSoftwareTable.Rows.Count > 0)
            {
                // Loads every deploy definition for the client once, joining software, package,
                // release, deploy XML and manufacturer, so each detected item is matched in memory
                // by deployid instead of by one query per row.
                DataTable loDeployTable = loDB.GetDataTable("select * from pe_software join pe_package on pe_package.softwareid=pe_software.softwareid join pe_release on pe_release.packageid=pe_package.packageid join pe_deployxml on pe_deployxml.releaseid=pe_release.releaseid join pe_manufacturer on pe_manufacturer.manufacturerid=pe_software.manufacturerid where pe_software.client_id='" + lsSafeClientId + "'", true);
                writeToLogFile("softwaretable has " + loDeployTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);

                foreach (DataRow drEntry in loSoftwareTable.Rows)
                {
                    DataRow drNew = loData.NewRow();
                    // The Graph item id is kept as uninstallkey; the rendered table later shows it
                    // in a hidden div after the state value.
                    drNew["uninstallkey"] = drEntry["id"].ToString();
                    // Name joins display name and version with a space, e.g. 'App 1.2', while
                    // Version is left empty.
                    drNew["name"] = drEntry["displayName"].ToString() + " " + drEntry["version"].ToString();
                    drNew["product"] = drEntry["displayName"].ToString();
                    drNew["version"] = "";
                    drNew["shelper_image"] = "<img src=\"/fragments2/Content/images/packagetype074F1E15-EB41-4994-8F78-70E7E0578A2B.svg\" style=\"width: 22px; height: 22px;\" />";

                    // A 64-character id switches to a different package-type icon than the default
                    // one set just above.
                    if (drNew["uninstallkey"].ToString().Length == 64)
                    {
                        drNew["shelper_image"] = "<img src=\"/fragments2/Content/images/packagetype0aaab7bb-d78a-4946-80d3-e96976738168.svg\" style=\"width: 22px; height: 22px;\" />";
                    }

                    // If the Graph table has no deployid column the indexer throws, deployid stays
                    // empty, and the row takes the else branch.
                    try
                    {
                        drNew["deployid"] = drEntry["deployid"].ToString();
                    }
                    catch { }


                    if (drNew["deployid"].ToString() != "")
                    {
                        writeToLogFile("found deployid " + drNew["deployid"].ToString(), ClueLogLevel._2_INFO);
                        // With several matches the last row's ids remain; no match leaves
                        // releaseid empty, so the transparent icon set next stays in place.
                        foreach (DataRow drItem in loDeployTable.Select("deployid='" + drNew["deployid"].ToString() + "'"))
                        {
                            drNew["softwareid"] = drItem["softwareid"].ToString();
                            drNew["releaseid"] = drItem["releaseid"].ToString();
                            drNew["packageid"] = drItem["packageid"].ToString();
                            drNew["packagetypeid"] = drItem["packagetypeid"].ToString();
                        }
                        drNew["shelper_image"] = "<img src=\"/fragments2/Content/images/transparent.png\" style=\"width: 22px; height: 22px;\" />";

                        if (drNew["releaseid"].ToString() != "")
                        {
                            // With a release found, the icon becomes that release's _256.png from
                            // the client's pesetup packages folder.
                            drNew["shelper_image"] = "<img src=\"/fragments2/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + drNew["releaseid"].ToString() + "_256.png\" style=\"width: 22px; height: 22px;\" />";
                        }

                        drNew["value"] = "installedconfirmed";
                    
                    }
                    else
                    {
                        drNew["shelper_image"] = "<img src=\"/fragments2/Content/images/packagetype074F1E15-EB41-4994-8F78-70E7E0578A2B.svg\" style=\"width: 22px; height: 22px;\" />";
                        // Both branches mark the item installedconfirmed; they differ only in the
                        // ids and the icon.
                        drNew["value"] = "installedconfirmed";
                    
                    }
                    loData.Rows.Add(drNew);
                }
            }
            else
            {
                clsReport loReport = new clsReport("");
                // Fallback: the report's traced software for the computer replaces loData
                // entirely, so the columns defined above don't apply here.
                loData = loReport.GetTracesSoftwareForPC(lsComputerId, lsConnectionString, lsMapPath, lsApplicationPath);

                // This add is unguarded, so a report table that already has shelper_value throws
                // here; computerid is wrapped, so an existing column is simply reused.
                loData.Columns.Add("shelper_value", typeof(String));
                try
                {
                    loData.Columns.Add("computerid", typeof(String));
                }
                catch { }

                foreach (DataRow drItem in loData.Rows)
                {
                    // Copies each row's state into shelper_value and stamps the computer id, which
                    // the info button in qualityCheckGetHTMLSoftware sends to soeInfoDialog.
                    drItem["shelper_value"] = drItem["value"];
                    try
                    {
                        drItem["computerid"] = lsComputerId;
                    }
                    catch { }

                }
            }
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;


            return loData;
        }
        public static DataTable qualityCheckGetDataComputerCustomFields(string lsComputerId, string lsConnectionString)
        {
            
            // Opens its own connection with the same timeout and the same switch to uncommitted
            // reads, reset before disconnecting.
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Quotes are doubled for use inside the SQL literals; null becomes an empty string.
            string lsSafeComputerId = (lsComputerId ?? "").Replace("'", "''");

            string lsSQL = "";
            // sValue is a correlated subquery taking TOP(1) from this computer's content rows for
            // each field, so required fields without content still appear, with a null sValue,
            // sorted by sName.
            lsSQL = "select *, (SELECT TOP(1) [sValue] FROM cus_trc_CustomFieldContentComputer where cus_trc_CustomFieldContentComputer.host_id='"+ lsSafeComputerId + "' AND cus_trc_CustomFieldContentComputer.customfield_id=cus_trc_customField.customfield_id) [sValue] from cus_trc_CustomField where cus_trc_CustomField.client_id='" + lsSafeComputerId + "' and target_id='F5FF3381-63A9-4E82-A72B-E9CCDD5BE899' and iRequired=1 ORDER BY [sName] ASC ";



            DataTable loDataTable = loDB.GetDataTable(lsSQL,true);

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            return loDataTable;
        }
        /// <summary>
        /// A positive liHeight wraps the table in a fixed-height, vertically scrolling div; zero or
        /// less leaves it unwrapped.
        /// </summary>
        public static string qualityCheckGetHTMLComputerInformation(DataTable loDataTable, int liHeight)
        {
            StringBuilder lsbWidgetHTML = new StringBuilder();
            string lsColor = "#ffffff";

            if (liHeight > 0)
            {
                lsbWidgetHTML.AppendLine("<div style='height: " + liHeight.ToString() + "px; width: 100%; overflow-y: scroll;'>");
            }

            lsbWidgetHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");

            foreach (DataRow drRow in loDataTable.Rows)
            {
                

                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }

                lsbWidgetHTML.AppendLine("<tr style='background-color: " + lsColor + "; height: 36px;'>");
                // Reads columns named Name and Value; a table without them throws.
                lsbWidgetHTML.AppendLine("<td>" + drRow["Name"].ToString() + "</td>");
                lsbWidgetHTML.AppendLine("<td>" + drRow["Value"].ToString() + "</td>");

                lsbWidgetHTML.AppendLine("</tr>");
            }

            lsbWidgetHTML.AppendLine("</table>");

            if (liHeight > 0)
            {
                lsbWidgetHTML.AppendLine("</div>");
            }

            return lsbWidgetHTML.ToString();
        }


        /// <summary>
        /// Renders the table from qualityCheckGetDataSoftware; lbPrinterFriendly drops the four
        /// action columns, leaving icon, name and state.
        /// </summary>
        public static string qualityCheckGetHTMLSoftware(DataTable loDataTable, string lsClientId, string lsLanguage, int liHeight, bool lbPrinterFriendly, string lsMapPath)
        {
           

            // Same menu.xml loading as in settingsGetHTMLWorkflowEvent; here it only feeds the
            // uninstall and add-rule tooltips.
            DataTable loTranslationTable = new DataTable();
            string lsTranslationPath = lsMapPath + "\\content\\menu.xml";
            if (System.IO.File.Exists(lsTranslationPath) == true)
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsTranslationPath);
                    loTranslationTable = loDataSet.Tables[1].Copy();
                }
                catch { }
            }

            StringBuilder lsbWidgetHTML = new StringBuilder();
            clsReport loReport = new clsReport("");

            string lsColor = "#ffffff";

            if (liHeight > 0)
            {
                lsbWidgetHTML.AppendLine("<div style='height: " + liHeight.ToString() + "px; width: 100%; overflow-y: scroll;'>");
            }

            lsbWidgetHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");

            foreach (DataRow drRow in loDataTable.Rows)
            {
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }

                // A pink colorname (any case) overrides the stripe with light red, but the stripe
                // sequence keeps flipping underneath, so the next row still alternates normally.
                string lsRowColor = lsColor;

                if (drRow["colorname"].ToString().ToLower() == "pink")
                {
                    lsRowColor = "#ffcccc";
                }

                lsbWidgetHTML.AppendLine("<tr style='background-color: " + lsRowColor + "; height: 36px;'>");

                // Double quotes in the stored image tag become single quotes, and '~' is expanded
                // to /fragments2 before the tag is written into the cell.
                lsbWidgetHTML.AppendLine("<td style='width: 36px;'>" + drRow["shelper_image"].ToString().Replace("\"","'").Replace("~","/fragments2") + "</td>");
                lsbWidgetHTML.AppendLine("<td>" + HttpUtility.HtmlEncode(drRow["Name"].ToString()) + "</td>");

               // The state icon comes from clsReport; the hidden div carries the state value
               // followed directly by the uninstall key, e.g. 'installedconfirmed' and then the
               // id.
               lsbWidgetHTML.AppendLine("<td style='width: 36px;'>" + loReport.getSoftwareStateVisibleImage(drRow["value"].ToString()) + "<div style='display:none'>"+ HttpUtility.HtmlEncode(drRow["value"].ToString() + drRow["uninstallkey"].ToString())+"</div>"+"</td>");

                if (lbPrinterFriendly == false)
                {
                    lsbWidgetHTML.AppendLine("<td style='width: 36px;'>");

                    // Manual items get an info button keyed by tableid; other rows get one only
                    // when a deployid exists.
                    if (drRow["Value"].ToString() == "manual")
                    {

                        lsbWidgetHTML.AppendLine("<div onclick='manualiteminfoclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"tableid\\\":\\\"" + drRow["tableid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                    }
                    else
                    {
                        // Sends clientid, computerid, deployid and language to soeInfoDialog.
                        if (drRow["deployid"].ToString() != "")
                        {
                            lsbWidgetHTML.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + drRow["computerid"].ToString() + "\\\",\\\"deployid\\\":\\\"" + drRow["deployid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"soeInfoDialog\")' class=\"divButton\"><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                        }
                    }
                    lsbWidgetHTML.AppendLine("</td>");


                    lsbWidgetHTML.AppendLine("<td style='width: 36px;'>");
                    // The edit button, which sends deployid and softwareid, appears only for rows
                    // with a deployid.
                    if (drRow["deployid"].ToString() != "")
                    {
                        lsbWidgetHTML.AppendLine("<div onclick='propertybuttonclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"deployid\\\":\\\"" + drRow["deployid"].ToString() + "\\\",\\\"softwareid\\\":\\\"" + drRow["softwareid"].ToString() + "\\\",\\\"action\\\":\\\"edit\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/content/images/edit.svg' style='width: 22px; height: 22px;'></div>");
                    }
                    lsbWidgetHTML.AppendLine("</td>");

                    lsbWidgetHTML.AppendLine("<td style='width: 36px;'>");

                    
                    // The uninstall button appears only for rows without a deployid whose
                    // manualpackagetype is exactly 'msi'.
                    if (drRow["deployid"].ToString() == "" && drRow["manualpackagetype"].ToString()=="msi")
                    {
                        lsbWidgetHTML.AppendLine("<div onclick='manualuninstallbuttonclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"tableid\\\":\\\"" + drRow["tableid"].ToString() + "\\\",\\\"action\\\":\\\"uninstall\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\" title='" + clsString.TranslateItem("uninstall", "global", lsLanguage, ref loTranslationTable) + "'><img src='/fragments2/content/images/uninstall.svg' style='width: 22px; height: 22px;'></div>");

                    }
                    lsbWidgetHTML.AppendLine("</td>");

                    lsbWidgetHTML.AppendLine("<td style='width: 36px;'>");
                    // Publisher and name are free text, so they go through the double encoder;
                    // client id and language are inserted as they are.
                    string lsQuery = "{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"publisher\\\":\\\"" + encodeJsonValueInScriptString(drRow["ManufacturerTitle"].ToString()) + "\\\",\\\"arptext\\\":\\\"" + encodeJsonValueInScriptString(drRow["Name"].ToString()) + "\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}";
                    lsbWidgetHTML.AppendLine("<div onclick='jsoncommondialog(event,\"" + lsQuery + "\",\"unknownSoftwareNewRuleDialog\",true)' class=\"divButton\" title='" + clsString.TranslateItem("btnAddRule", "deliveries.settings.patching", lsLanguage, ref loTranslationTable) + "'><img src='/fragments2/content/images/merge.svg' style='width: 22px; height: 22px;'></div>");

                    lsbWidgetHTML.AppendLine("</td>");
                }

               

                lsbWidgetHTML.AppendLine("</tr>");
            }

            lsbWidgetHTML.AppendLine("</table>");

            if (liHeight > 0)
            {
                lsbWidgetHTML.AppendLine("</div>");
            }

            loReport = null;
            return lsbWidgetHTML.ToString();
        }

        /// <summary>
        /// Encodes twice because the JSON value sits inside a script string literal: a"b becomes
        /// a\"b, then a\\\"b, which the script literal turns back into a\"b for JSON to parse as
        /// a"b. Null becomes an empty string.
        /// </summary>
        private static string encodeJsonValueInScriptString(string lsValue)
        {
            return HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(lsValue ?? ""));
        }


    }



}
