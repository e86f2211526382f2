/*
 * Builds HTML fragments for a web front end from database rows and data tables, and decides
 * whether an installed release is current. The printer view opens its own database connection and
 * reads the printer, then its hardware, then its software releases, in that order. It renders a
 * three-column table whose icon is chosen from files found on disk. The staging view needs no
 * database: it turns each computer row of a caller-supplied table, sorted by name, into a grid row
 * of checkboxes, status images and buttons whose click handlers receive JSON built inline, with
 * labels translated from the second table of content/menu.xml under the map path. The version
 * check compares converted release strings and can take the highest release from catalog rows.
 */
using WelraNex;
using Microsoft.CSharp;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;

namespace elements
{
    public partial class clsWebElements
    {
        #region printer
		/// <summary>
		/// Reads one printer's details and returns them as an HTML table fragment. The connection
		/// is switched to READ UNCOMMITTED for the lookups and set back to READ COMMITTED before it
		/// is closed, so every query must stay between those two commands. Missing rows leave
		/// fields empty instead of failing.
		/// </summary>
		public static string GetHTMLPrinterInfo(string lsPrinterId, string lsConnectionString, string lsType, string lsLanguage, string lsApplicationPath, string lsMapPath, string lsRequestURLHost)
        {
            DataTable loLafettop = new DataTable();
            // The menu file's second table is copied into loLafettop; if the file is absent, has
            // fewer than two tables or fails to parse, the empty catch leaves an empty table and
            // the method carries on.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet x = new DataSet();
                    x.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loLafettop = x.Tables[1].Copy();
                }
                catch
                {
                }
            }

            // The connection string and timeout are set before Connected is switched on, and the
            // isolation level is changed only after connecting, because it applies to the open
            // session.
            clsDB loDB_web = new clsDB("");
            loDB_web.ConnectionString = lsConnectionString;
            loDB_web.TimeOut = 1800;
            loDB_web.Connected = true;
            // READ UNCOMMITTED lets the reads below proceed without waiting on locks held by other
            // transactions, at the cost of possibly seeing rows that are not yet committed.
            loDB_web.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // All fields start empty and the icon starts as a transparent image, so the HTML is
            // still complete when the printer, hardware or release lookups find nothing.
            String lsClientId_printer = "", lsIconFile = lsApplicationPath + "/content/images/transparent.png", lsPrinterHardwareId = "", lsName = "", lsFriendlyName = "", lsDescription = "", lsPrinterType = "", lsIp = "", lsPrinterSoftwareIDHardwareBased="";

            // Single quotes are doubled so the id stays inside the SQL string literal, and a null
            // id becomes an empty string; for example O'Neil becomes 'O''Neil'. This first lookup
            // takes only the printer-level software id, and with several rows the last one wins.
            foreach (DataRow dr in loDB_web.GetDataTable("SELECT * FROM pe_printer where printer_id='" + (lsPrinterId ?? "").Replace("'", "''") + "'", true).Rows)
            {
                lsPrinterSoftwareIDHardwareBased = dr["printersoftware_id"].ToString();
            }

            // A second pass over the same printer reads the hardware link and the names; the
            // hardware id found here drives the next query, so the order of these lookups must be
            // kept.
            foreach (DataRow dr in loDB_web.GetDataTable("SELECT * FROM [pe_Printer] WHERE [printer_id]='" + (lsPrinterId ?? "").Replace("'", "''") + "'", true).Rows)
            {
                lsPrinterHardwareId = dr["printerhardware_id"].ToString();
                lsName = dr["sPrinterName"].ToString();
                lsFriendlyName = dr["sFriendlyName"].ToString();
            }
            // When a hardware row exists, its printerhardwaresoftware_id replaces the
            // printer-level software id read first, even if the new value is empty; with no
            // hardware row, the printer's own value goes into the release query.
            foreach (DataRow dr in loDB_web.GetDataTable("SELECT * FROM [pe_PrinterHardware] WHERE [printerhardware_id]='" + (lsPrinterHardwareId ?? "").Replace("'", "''") + "'", true).Rows)
            {
                lsPrinterType = dr["PrinterType"].ToString();
                lsIp = dr["IPAddress"].ToString();
                lsDescription = dr["HardwareDescription"].ToString();
                lsClientId_printer = dr["client_id"].ToString();
                lsPrinterSoftwareIDHardwareBased = dr["printerhardwaresoftware_id"].ToString();
            }

			// Every release of the chosen software is checked for a <ReleaseId>_256.png in the
			// client's folder under the map path. Each hit overwrites lsIconFile, so the last
			// matching release in result order supplies the icon, and the transparent default
			// stays when no file exists.
			foreach (DataRow dr in loDB_web.GetDataTable("SELECT * FROM [pe_Software] JOIN [pe_Package] on [pe_Package].[Softwareid]=[pe_Software].[softwareid] join [pe_Release] on [pe_Release].[PackageId]=[pe_Package].[PackageId] WHERE [pe_Software].[SoftwareId]='" + (lsPrinterSoftwareIDHardwareBased ?? "").Replace("'", "''") + "'", true).Rows)
            {
                // The full physical path is logged before the existence test, so a missing icon
                // can be traced from the log.
                elements.clsWebElements.writeToLogFile("looking for image " + lsMapPath + "\\cluebizdata\\clients\\" + lsClientId_printer + "\\pesetup\\packages\\" + dr["ReleaseId"].ToString() + "_256.png", ClueLogLevel._2_INFO);
                if (System.IO.File.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId_printer + "\\pesetup\\packages\\" + dr["ReleaseId"].ToString() + "_256.png"))
                {
                    // The existence test uses the physical path under the map path, while the
                    // returned src is a URL built from the application path and the client id.
                    lsIconFile = lsApplicationPath + "/FentatiaData/clients/" + lsClientId_printer + "/pesetup/packages/" + dr["ReleaseId"].ToString() + "_256.png";
                }
            }

			clsString loString = new clsString();

            StringBuilder lsReturn = new StringBuilder();
            // Layout is an outer one-row table with two 45% columns of label/value rows and a
            // 128-pixel picture cell; the empty 36px rows pad both columns to the same height.
            lsReturn.AppendLine("<table style='width: 100%;'>");
            lsReturn.AppendLine("<tr>");
            lsReturn.AppendLine("<td style='width: 45%' valign='top'>"); // left
            lsReturn.AppendLine("<table style='width: 100%;'>");
            // Database values are HTML-encoded before insertion, so names containing < or &
            // display as text.
            lsReturn.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Printer name</td><td  style='width: 60%;'>" + System.Net.WebUtility.HtmlEncode(lsName) + "</td></tr>");
            lsReturn.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Friendly name</td><td  style='width: 60%;'>" + System.Net.WebUtility.HtmlEncode(lsFriendlyName) + "</td></tr>");
            lsReturn.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'></td><td  style='width: 60%;'></td></tr>");
            lsReturn.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'></td><td  style='width: 60%;'></td></tr>");
            lsReturn.AppendLine("</table>");
            lsReturn.AppendLine("</td>");
            lsReturn.AppendLine("<td style='width: 45%' valign='top'>"); // mid
            lsReturn.AppendLine("<table style='width: 100%;'>");
            lsReturn.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>PrinterType </td><td  style='width: 60%;'>" + System.Net.WebUtility.HtmlEncode(lsPrinterType) + "</td></tr>");
            lsReturn.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>IP Address </td><td  style='width: 60%;'>" + System.Net.WebUtility.HtmlEncode(lsIp) + "</td></tr>");
            lsReturn.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Description</td><td  style='width: 60%;'>" + System.Net.WebUtility.HtmlEncode(lsDescription) + "</td></tr>");
            lsReturn.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'></td><td  style='width: 60%;'></td></tr>");
            lsReturn.AppendLine("</table>");
            lsReturn.AppendLine("</td>");
            lsReturn.AppendLine("<td style='width: 128px' valign='top'>"); // picture
            // The icon is drawn at 128 by 128 pixels whatever the size of the file, whether that
            // is the _256 image or the transparent placeholder.
            lsReturn.AppendLine("<img src='" + lsIconFile + "' style='width: 128px; height: 128px;'>");
            
            lsReturn.AppendLine("</td>");
            lsReturn.AppendLine("</tr>");
            lsReturn.AppendLine("</table>");

            // The HTML is taken as a string before the session is reset and disconnected, so
            // clearing loDB_web does not affect the result.
            string lsResult = lsReturn.ToString();
            // Restores READ COMMITTED on the same session before disconnecting, so the relaxed
            // level set at the start is not left on the connection.
            loDB_web.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB_web.Connected = false;
            loDB_web = null;
            return lsResult;
        }
        #endregion
        #region staging stuff

        /// <summary>
        /// This function will return the HTML output for the PC sold in staging page
        /// </summary>
        /// <param name="loDataTable"></param>
        /// <param name="lsClientId"></param>
        /// <param name="loProfileTable"></param>
        /// <param name="loTaskTable"></param>
        /// <param name="loBackupTable"></param>
        /// <param name="lsEnableQRPrint"></param>
        /// <param name="lsEnableQRFast"></param>
        /// <param name="lsDeliveriesServer"></param>
        /// <returns></returns>
        public static string stagingGetHTMLComputers(DataTable loDataTable, DataTable loRemotelyDevices, string lsClientId, string lsSelectedItems, DataTable loProfileTable, DataTable loTaskTable, DataTable loBackupTable, string lsRemoteTools, bool lbIsFeatureLicensedBackup, string lsEnableQRPrint, string lsEnableQRFast, string lsDeliveriesServer, bool lbNewGui, string lsLanguage, string lsApplicationPath, string lsRequestURLHost, string lsMapPath)
        {
            // Builds one table row per computer row. All translated labels are resolved once
            // before the loop, and each row's id, the client id and the language are carried into
            // the inline JSON that the browser's dialog handlers receive. Columns named shelper_*
            // hold prebuilt markup and are inserted as they are, while the computer name and the
            // profile title are encoded.
            clsWebElements.writeToLogFile("start stagingGetHTMLComputers", ClueLogLevel._2_INFO);
            lbNewGui = true;

            DataTable loLafettop = new DataTable();
            // If the menu file cannot be read, loLafettop stays empty and is still passed by
            // reference to every TranslateItem call below.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet x = new DataSet();
                    x.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loLafettop = x.Tables[1].Copy();
                }
                catch
                {
                }
            }

            // Each label is looked up by key and section in the menu table for the request
            // language; doing this once here keeps the per-row work to string building.
            String lsVariantTextUnattended = clsString.TranslateItem("unattend", "deliveries.staging", lsLanguage, ref loLafettop), lsVariantTextUnattendedBackup = clsString.TranslateItem("unattendandbackup", "deliveries.staging", lsLanguage, ref loLafettop), lsVariantTextBackup = clsString.TranslateItem("backup", "deliveries.staging", lsLanguage, ref loLafettop), lsVariantTextRestore = clsString.TranslateItem("restore", "deliveries.staging", lsLanguage, ref loLafettop);
            String lsVariantTextActiveyes = clsString.TranslateItem("ButtonYes", "global", lsLanguage, ref loLafettop), lsVariantTextActiveno = clsString.TranslateItem("ButtonNo", "global", lsLanguage, ref loLafettop), lsVariantTextActiveyesandreboot = clsString.TranslateItem("ButtonYesAndReboot", "global", lsLanguage, ref loLafettop);
            String lsPropertiesTitle = clsString.TranslateItem("lblTitleProperties", "deliveries.staging", lsLanguage, ref loLafettop);
            String lsProcessingStoreTitle = clsString.TranslateItem("lblTitleKiosk", "deliveries.staging", lsLanguage, ref loLafettop);
            string lsQualityCheckWord = clsString.TranslateItem("report", "global", lsLanguage, ref loLafettop);
            string lsTaskTitle = clsString.TranslateItem("lblTitleTask", "deliveries.staging", lsLanguage, ref loLafettop);

            int liCounter = 0;
            StringBuilder lsResult = new StringBuilder();
            lsResult.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");

            // An empty filter with sort "name asc" returns every row ordered by the name column,
            // so the output order does not depend on the order of rows in the table.
            foreach (DataRow dr in loDataTable.Select("", "name asc"))
            {
                liCounter++;
                if (liCounter == 2)
                {
                    liCounter = 0;
                }
                // Each computer yields exactly one tr of fixed 36px height, closed at the end of
                // the loop body.
                lsResult.AppendLine("<tr style=\"height: 36px;\">");

                lsResult.AppendLine("<td style=\"width: 26px;\">");
                lsResult.AppendLine("<div style=\"min-width: 26px; width: 26px; overflow: hidden; float: left; padding-top: 4px;\">");
                // The selection string holds ids wrapped in braces, and matching on "{id}" avoids
                // partial hits: for id 12 the search "{12}" is not found in "{112}", so only that
                // exact computer is pre-checked. The checkbox value keeps the same braces, so the
                // browser can send back the same format.
                if (lsSelectedItems.Contains("{" + dr["id"].ToString() + "}"))
                {
                    lsResult.AppendLine("<input type=\"checkbox\" value=\"{" + dr["id"].ToString() + "}\" onclick=\"handleclick(this);\" class=\"checkboxcomputer\" checked=\"checked\" name=\"checkboxcomputer" + dr["id"].ToString() + "\" style='margin: 4px; width: 22px; height: 22px;' />");
                }
                else
                {
                    lsResult.AppendLine("<input type=\"checkbox\" value=\"{" + dr["id"].ToString() + "}\" onclick=\"handleclick(this);\" class=\"checkboxcomputer\" name=\"checkboxcomputer" + dr["id"].ToString() + "\" style='margin: 4px; width: 22px; height: 22px;' />");
                }
                lsResult.AppendLine("</div>");
                lsResult.AppendLine("</td>");

                lsResult.AppendLine("<td style=\"width: 26px;\">");
                lsResult.AppendLine("<div style=\"min-width: 26px; width: 26px; overflow: hidden; float: left; padding-top: 4px;\">");
                // shelper_status is appended as markup already built for this row.
                lsResult.AppendLine(dr["shelper_status"].ToString());
                lsResult.AppendLine("</div>");
                lsResult.AppendLine("</td>");

                lsResult.AppendLine("<td style=\"width: 34px;\"  class=\"mobilehide\">");
                // The C# escapes emit backslash-quote pairs, so the attribute becomes
                // onclick='jsoncommondialog(event,"{\"clientid\":\"C1\",\"computerid\":\"42\",\"language\":\"english\"}","stagingPowerDialog",false)',
                // a JavaScript string holding JSON. The "~" prefix in the image path is replaced
                // with /fragments2/ to form the URL.
                lsResult.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + dr["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingPowerDialog\",false)' class='divButton'><img src='" + dr["simage_online"].ToString().Replace("~", "/fragments2/") + "' style='width: 22px; height: 22px;'></div>");
                lsResult.AppendLine("</td>");

                lsResult.AppendLine("<td style=\"width: 34px;\"  class=\"mobilehide\">");
                lsResult.AppendLine("<div style=\"min-width: 34px; width: 34px; overflow: hidden; float: left; padding-top: 4px;\">");
                // The row's hasbattery value is placed in a tag attribute on the helper image.
                lsResult.AppendLine("<img src=\"" + dr["shelper_image"].ToString().Replace("~", "/fragments2/") + "\" style=\"width: 32px; height: 32px;\" tag=\"" + dr["hasbattery"].ToString() + "\" />");
                lsResult.AppendLine("</div>");
                lsResult.AppendLine("</td>");

                lsResult.AppendLine("<td style=\"width: 34px;\">");
                lsResult.AppendLine("<div style=\"min-width: 34px; width: 34px; overflow: hidden; float: left; padding-top: 4px;\">");
                lsResult.AppendLine(dr["shelper_groups"].ToString());
                lsResult.AppendLine("</div>");
                lsResult.AppendLine("</td>");

                lsResult.AppendLine("<td style=\"width: 34px;\"  class=\"mobilehide\">");
                lsResult.AppendLine("<div style=\"min-width: 34px; width: 34px; overflow: hidden; float: left; padding-top: 4px;\">");
                // shelper_os is markup whose "~" paths are rewritten to /fragments2/, like the
                // images above.
                lsResult.AppendLine(dr["shelper_os"].ToString().Replace("~", "/fragments2/"));
                lsResult.AppendLine("</div>");
                lsResult.AppendLine("</td>");

                lsResult.AppendLine("<td style=\"width: 30%\" >");
                lsResult.AppendLine(dr["shelper_searchtag"].ToString());

                // For the display name, an alias goes first with the name in parentheses, and a
                // differing real computer name is appended after "(!". For example, alias
                // Reception, name PC01 and real name PC01-OLD give "Reception (PC01) (!PC01-OLD)";
                // a real name of pc01 differs only by case and is not appended.
                String lsComputerName = dr["name"].ToString();

                // These try blocks let tables without a compliancealias or realcomputername column
                // fall back to the plain name, since the DataRow indexer throws for an unknown
                // column.
                try
                {
                    if (dr["compliancealias"].ToString() != "")
                    {
                        lsComputerName = dr["compliancealias"].ToString() + " (" + dr["name"].ToString() + ")";
                    }
                }
                catch
                {
                }

                try
                {
                    if (dr["realcomputername"].ToString().ToUpper() != dr["name"].ToString().ToUpper() && dr["realcomputername"].ToString() != "")
                    {
                        lsComputerName = lsComputerName + " (!" + dr["realcomputername"].ToString() + ")";
                    }
                }
                catch { }


                // The assembled name is HTML-encoded because the alias and both names come from
                // data; shelper_login below is prebuilt markup.
                lsResult.AppendLine(System.Net.WebUtility.HtmlEncode(lsComputerName) + "<br />");
                lsResult.AppendLine("<div style=\"margin-top: -8px\">" + dr["shelper_login"].ToString() + "</div>");
                lsResult.AppendLine("</td>");
                lsResult.AppendLine("<td style=\"width: 30%\" class=\"mobilehide\">");
                // The hidden input keeps the row's profile_id under the id hidprofile<id> for
                // client scripts. Every profile row with a matching id adds its title, so
                // duplicate ids in loProfileTable show their title twice.
                lsResult.AppendLine("<input id=\"hidprofile" + dr["id"].ToString() + "\" type=\"hidden\" value=\"" + dr["profile_id"].ToString() + "\" />");
                foreach (DataRow drProfile in loProfileTable.Rows)
                {
                    if (dr["profile_id"].ToString() == drProfile["profile_id"].ToString())
                    {
                        lsResult.AppendLine("&nbsp;" + System.Net.WebUtility.HtmlEncode(drProfile["profiletitle"].ToString()));
                    }
                }
                lsResult.AppendLine("</td>");

                // The task column opens stagingTaskDialog with the computer id, client id and
                // language, passing true as the last argument where the power and info dialogs
                // pass false.
                if (lbNewGui)
                {
                    lsResult.AppendLine("<td style=\"width: 20%\">");
                    lsResult.AppendLine("<div class='divButton' style='width: 72px; float: right;' onclick='jsoncommondialog(event,\"{\\\"computerid\\\":\\\"" + dr["id"].ToString() + "\\\",\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingTaskDialog\",true)' >" + lsTaskTitle + "</div>");
                    lsResult.AppendLine("</td>");
                }
                else
                {

                    lsResult.AppendLine("<td style=\"width: 20%\" class=\"mobilehide\">");

                    lsResult.AppendLine("<select id=\"job" + dr["id"].ToString() + "\" onchange='stagingjob_onchange(event,\"{\\\"computerid\\\":\\\"" + dr["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\",\\\"value\\\":\\\"\" + this.options[this.selectedIndex].value + \"\\\"}\")' style=\"width: 98%; height: 34px; color: #000;\" class=\"choseninit\" >");
                    string lsOldValue = "";
                    if (lsLanguage == "german")
                    {
                        lsOldValue = "(kein Job)";
                    }
                    else
                    {
                        lsOldValue = "(no job)";
                    }

                    lsResult.AppendLine("  <option value=\"(no job)\">" + lsOldValue + "</option>");

                    foreach (DataRow dr1 in loTaskTable.Rows)
                    {
                        string lsTaskName = dr1["taskname"].ToString();
                        switch (dr1["taskname"].ToString().ToLower())
                        {
                            case "unattended":
                                lsTaskName = lsVariantTextUnattended;
                                break;
                            case "unattendedandbackup":
                                lsTaskName = lsVariantTextUnattendedBackup;
                                break;
                            case "backup":
                                lsTaskName = lsVariantTextBackup;
                                break;
                        }
                        string lsTaskId = dr1["task_id"].ToString();

                        // lets add image so its shown in UI
                        string lsIcon = "";
                        switch (dr1["taskname"].ToString().ToLower())
                        {
                            case "backup":
                                lsIcon = " img='" + lsApplicationPath + "/content/images/backup.svg' ";
                                break;
                            case "unattended":
                                lsIcon = " img='" + lsApplicationPath + "/content/images/unattend.svg' ";
                                break;
                        }

                        bool lbSelected = true;
                        if (dr1["task_id"].ToString().ToLower() == dr["task_id"].ToString())
                        { // selected
                            lbSelected = true;
                        }
                        bool lbShowThisSoftwareAsYouAreLicensedForIt = false;
                        if (dr1["task_id"].ToString().ToLower() != "c17a77f1-7642-4693-963b-943fe3e03435") // migration
                        {
                            if (dr1["taskname"].ToString().ToLower() == "backup")
                            { // check for license
                                if (lbIsFeatureLicensedBackup)
                                {
                                    lbShowThisSoftwareAsYouAreLicensedForIt = true;
                                }
                            }
                            else
                            {
                                lbShowThisSoftwareAsYouAreLicensedForIt = true;
                            }
                        }
                        else
                        {
                            lbShowThisSoftwareAsYouAreLicensedForIt = true;
                        }

                        if (lsTaskName.ToLower() == "restore")
                        {
                            lbShowThisSoftwareAsYouAreLicensedForIt = false; // restore can only done from backup dialog
                        }


                        if (lbShowThisSoftwareAsYouAreLicensedForIt)
                        {
                            if (lbSelected)
                            {
                                lsResult.AppendLine("  <option value=\"" + lsTaskId + "\" " + lsIcon + " selected=\"selected\">" + lsTaskName + "</option>");
                            }
                            else
                            {

                                lsResult.AppendLine("  <option value=\"" + lsTaskId + "\" " + lsIcon + ">" + lsTaskName + "</option>");
                            }
                        }
                    }

                    if (lbIsFeatureLicensedBackup)
                    {
                        lsResult.AppendLine("  <option value=\"unattendandbackup\" img=\"/fragments2/content/images/backup.svg\">Unattended and Backup</option>");

                        if (loBackupTable.Rows.Count > 0)
                        {
                            bool lbBreak = false;
                            foreach (DataRow drJob in loBackupTable.Select("computerid='" + dr["id"].ToString() + "'"))
                            {
                                bool lbSelected = false;
                                if (drJob["id"].ToString() == dr["task_id"].ToString())
                                {
                                    lbSelected = true;
                                }

                                // handle empty backups, if they have no filename
                                bool lbAddThisFileIntoTheMenu = true;
                                try
                                {
                                    if (drJob["sFileName"].ToString() == "")
                                    {
                                        lbAddThisFileIntoTheMenu = false;
                                        if (!lbBreak)
                                        {
                                            lbAddThisFileIntoTheMenu = true;
                                        }
                                    }
                                }
                                catch
                                {
                                }

                                if (lbAddThisFileIntoTheMenu)
                                {
                                    string lsResultRestoreIcon = " img='/fragments2/content/images/restore.svg' ";
                                    if (lbSelected)
                                    {
                                        lsResult.AppendLine("  <option value=\"" + drJob["Id"].ToString() + "\" " + lsResultRestoreIcon + " selected=\"selected\">" + lsVariantTextRestore + " " + drJob["dLastModified"].ToString() + "</option>");
                                    }
                                    else
                                    {

                                        lsResult.AppendLine("  <option value=\"" + drJob["Id"].ToString() + "\" " + lsResultRestoreIcon + " >" + lsVariantTextRestore + " " + drJob["dLastModified"].ToString() + "</option>");
                                    }
                                }
                                if (drJob["sFileName"].ToString() == "")
                                {
                                    lbBreak = true; // only the first empty backup is listed
                                }

                            }
                        }
                    }


                    lsResult.AppendLine("</select>");
                    lsResult.AppendLine("</td>");
                }

                if (lbNewGui == false)
                {
                    lsResult.AppendLine("<td style=\"width: 92px; min-width: 92px;\" class=\"mobilehide\">");
                    lsResult.AppendLine("<select id='active" + dr["id"].ToString() + "' onchange='stagingactive_onchange(event,\"{\\\"computerid\\\":\\\"" + dr["id"].ToString() + "\\\",\\\"profileid\\\":\\\"\\\",\\\"taskid\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\",\\\"value\\\":\\\"\" + this.options[this.selectedIndex].value + \"\\\"}\")' style=\"width: 98%; height: 34px; color: #000;\" class=\"choseninit\" >");
                    if (dr["iactive"].ToString() == "1")
                    {
                        lsResult.AppendLine("<option color='#5AA1DD' value=\"0\" selected=\"selected\">" + lsVariantTextActiveyes + "</option>");
                        lsResult.AppendLine("<option color='#5AA1DD' value=\"1\">" + lsVariantTextActiveyesandreboot + "</option>");
                        lsResult.AppendLine("<option color='#F17B00' value=\"2\">" + lsVariantTextActiveno + "</option>");
                    }
                    else
                    {
                        lsResult.AppendLine("<option color='#5AA1DD' value=\"0\">" + lsVariantTextActiveyes + "</option>");
                        lsResult.AppendLine("<option color='#5AA1DD' value=\"1\">" + lsVariantTextActiveyesandreboot + "</option>");
                        lsResult.AppendLine("<option color='#F17B00' value=\"2\" selected=\"selected\">" + lsVariantTextActiveno + "</option>");
                    }
                    lsResult.AppendLine("</select>");
                    lsResult.AppendLine("</td>");
                }

                // The properties and QR buttons below take the computer id from lsComputerId,
                // which is the same id the earlier cells read from dr.
                string lsComputerId = dr["id"].ToString();


                lsResult.AppendLine("<td style=\"width: 36px;\">");
                // Besides the client, computer and language, the info dialog receives the row's
                // datasource as sourcetype.
                lsResult.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + dr["id"].ToString() + "\\\",\\\"sourcetype\\\":\\\"" + dr["datasource"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingInfoDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                lsResult.AppendLine("</td>");

                // The store link passes the computer id as cid and the client id in its query
                // string.
                lsResult.AppendLine("<td style='width: 36px;'><a href='/fragments2/Deliveries/PackageStore?cid=" + dr["id"].ToString() + "&clientid=" + lsClientId + "'> <div class=\"divButton\"><img src='" + lsApplicationPath + "/Content/images/store.svg' title='" + lsProcessingStoreTitle + "' style='width: 22px; height: 22px;'></div></a></td>");
                lsResult.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + lsComputerId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingPropertiesDialog\",true)' class='divButton'><img src='" + lsApplicationPath + "/Content/images/edit.svg' title='" + lsPropertiesTitle + "' style='width: 22px; height: 22px;'></div></td>");
                // The QR cell is emitted only when the setting equals "true", ignoring case; any
                // other value omits the cell entirely, so the rows then have one cell fewer. The
                // deliveries server and fast-print flag are passed as given.
                if (lsEnableQRPrint.ToLower() == "true")
                {
                    lsResult.AppendLine("<td style=\"width: 36px;\" class=\"mobilehide\"><div onclick='printingclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + lsComputerId + "\\\",\\\"deliveriesserver\\\":\\\"" + lsDeliveriesServer + "\\\",\\\"fastprint\\\":\\\"" + lsEnableQRFast + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton mobilehide\"><img src='/fragments2/Content/images/qrcode.svg' title='QR' style='width: 22px; height: 22px;'></div></td>");
                }


				#region remote

				// remote disabled
				string lsRemote = "";
				// remote working
				if (dr["simage_online"].ToString().Contains("dead") == false && dr["simage_online"].ToString().Contains("off") == false)
				{

					// The remote button is considered only when the online image path contains
					// neither "dead" nor "off" and the tools setting is not empty; otherwise
					// lsRemote stays empty.
					if (lsRemoteTools != "")
					{
						// A setting that mentions "remotely" in any case shows the button only for
						// computers listed in loRemotelyDevices; any other non-empty setting shows
						// it for every online computer.
						if (lsRemoteTools.ToLower().Contains("remotely"))
						{

							bool lbRemotelyAvailable = false;
							if (loRemotelyDevices.Rows.Count > 0)
							{
								try
								{
									// Devices are matched on devicename equal to the computer
									// name. A name that breaks the filter expression, such as one
									// containing a quote, throws, and the catch treats that
									// computer as not available.
									if (loRemotelyDevices.Select("devicename='" + dr["name"].ToString().ToString() + "'").Length > 0)
									{
										lbRemotelyAvailable = true;
									}
								}
								catch
								{
								}
							}

							if (lbRemotelyAvailable == true)
							{
								// The remote title is translated per row here, unlike the labels
								// resolved before the loop.
								lsRemote = "<div class='divButton' onclick='remoteconnect(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + dr["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")'><img src='/fragments2/Content/images/remotedesktop.svg' title='" + clsString.TranslateItem("lblTitleRemote", "deliveries.staging", lsLanguage, ref loLafettop) + "' style='width: 22px; height: 22px;'></div>";
							}
						}
						else
						{
							lsRemote = "<div class='divButton' onclick='remoteconnect(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + dr["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")'><img src='/fragments2/Content/images/remotedesktop.svg' title='" + clsString.TranslateItem("lblTitleRemote", "deliveries.staging", lsLanguage, ref loLafettop) + "' style='width: 22px; height: 22px;'></div>";
						}
					}

				}

                // The cell is written even when lsRemote is empty, so every row keeps the remote
                // column.
                lsResult.AppendLine("<td style=\"width: 36px;\" class=\"mobilehide\">" + lsRemote + "</td>");
				#endregion

                lsResult.AppendLine("<td style=\"width: 36px;\">");
                // The quality-check link appears only for a non-empty image name that does not
                // contain "transparent". A name containing "red" selects
                // report_orange_warning.svg, and any other name selects the success icon.
                if (dr["shelper_qcheckimage"].ToString() != "" && dr["shelper_qcheckimage"].ToString().Contains("transparent") == false)
                {
                    lsResult.AppendLine("<a href=\"" + lsApplicationPath + "/Deliveries/Reports/QualityCheck?id=" + dr["id"].ToString() + "&clientid=" + lsClientId + "\" > <div class='divButton'> <img src='/fragments2/Content/images/");
                    if (dr["shelper_qcheckimage"].ToString().Contains("red"))
                    {
                        lsResult.AppendLine("report_orange_warning.svg");
                    }
                    else
                    {
                        lsResult.AppendLine("report_orange_success.svg");
                    }
                    lsResult.AppendLine("' title='" + lsQualityCheckWord + "'  style='width: 22px; height: 22px;'> </div></a>");
                }
                // The cell is closed whether or not a link was written, which keeps the column
                // count equal across rows.
                lsResult.AppendLine("</td></tr>");
            }
            lsResult.AppendLine("</table>");
            clsWebElements.writeToLogFile("end stagingGetHTMLComputers", ClueLogLevel._2_INFO);
            return lsResult.ToString();
        }
        #endregion



		public static bool dattoGetVerdictIsLocalVersionGood(string lsLocalRelease, string lsPublicRelease = "", System.Data.DataRow[] loCatalogRows = null)
		{
			bool lbIsGood = true;
			string lsPublicVersion = lsPublicRelease;

			// we loop through the catalog releases and take the highest one
			if (loCatalogRows != null)
			{
				System.Version loHighestVersion = new System.Version("0.0.0.0");
				foreach (DataRow dr in loCatalogRows)
				{
					System.Version loThisRow = new System.Version("0.0.0.0");

					try
					{
						loThisRow = new System.Version(clsString.GetCalculatedVersion(dr["releasename"].ToString()));
					}
					catch
					{
					}

					if (loThisRow > loHighestVersion)
					{
						loHighestVersion = loThisRow;
						// The raw release name is kept rather than its calculated form, because it
						// is converted again below.
						lsPublicVersion = dr["releasename"].ToString();
					}
				}
			}

			System.Version loRemoteRelease = new System.Version("0.0.0.0");
			System.Version loLocalRelease = new System.Version("0.0.0.0");
			try
			{
				// Here loRemoteRelease holds the converted local release and loLocalRelease holds
				// the public one, so the comparison below reads local < public.
				loRemoteRelease = new System.Version(clsString.GetCalculatedVersion(lsLocalRelease));
			}
			catch
			{
			}
			try
			{
				loLocalRelease = new System.Version(clsString.GetCalculatedVersion(lsPublicVersion));
			}
			catch
			{
			}

			if (loRemoteRelease < loLocalRelease)
			{
				lbIsGood = false; // all red
			}

			return lbIsGood;
		}
	}
}
