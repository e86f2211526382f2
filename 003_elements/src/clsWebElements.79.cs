/*
 * Builds HTML fragments and a report table for a software deployment web interface. The catalog
 * method turns a sorted DataTable of applications into a grid of status, rollout, automation and
 * inventory cells, whose buttons call client-side dialog functions with JSON payloads. The header
 * method renders name/value rows beside an image and, for a 36-character deploy id, three action
 * buttons. Values from rows and parameters mostly go through the private encoders, which stack
 * JavaScript-string and HTML escaping to match where each value lands. The history report queries
 * deployment task records through clsDB under read-uncommitted isolation and adds display columns
 * row by row. When the client has an IntuneTenant setting, it replaces that result with
 * installed-app rows from clsMSGraphAPI.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Security.Cryptography;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using OffregLib;
using Deliveries.FastWrapper;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.IO.Compression;
using Microsoft.Win32;
using System.Net.Http;
using System.Web.SessionState;
using Microsoft.Win32.SafeHandles;
using System.Windows.Forms;
using System.Data.SqlClient;
using WelraNex;


namespace elements
{
    public partial class clsWebElements
    {

    
          

        /// <summary>
        /// Emits one header row and then one row per entry of loDataTable. Each row reads image,
        /// softwarename, shelper_searchtag, shelper_invarch, shelper_invversion, releasename,
        /// shelper_status, ihelper_totalcount, ihelper_count, ihelper_foreigncount, softwareid,
        /// guidelineid, shelper_rolloutaction, shelper_libversion, shelper_download and, for pilot
        /// rows, dhelper_productiverelease, shelper_scheduledtaskid and shelper_localdeployid.
        /// </summary>
        public static string dattoSoftwareGetHTMLCatalog(DataTable loDataTable, string lsClientId, string lsGuidelineId, string lsLanguage, string lsMapPath, string lsApplicationPath)
        {


            DataTable loMenu = new DataTable();
            // Reads the second table of menu.xml only when the file exists. If the file has fewer
            // than two tables or fails to parse, the exception is swallowed and loMenu stays an
            // empty table.
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loMenuDataSet = new DataSet();
                    loMenuDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loMenu = loMenuDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            string envscanpath = "";
            // The envscan file is looked up per client and guideline. Its presence labels the
            // trailing header cell Static and suppresses the automation dropdown in every row.
            if (File.Exists(lsMapPath + @"\cluebizdata\clients\" + lsClientId + "\\envscan\\" + lsGuidelineId + ".xml"))
            {
                envscanpath = lsMapPath + @"\cluebizdata\clients\" + lsClientId + "\\envscan\\" + lsGuidelineId + ".xml";
            }

          


            StringBuilder loSourceOrder = new StringBuilder();
            loSourceOrder.AppendLine("<table style='width: 100%' class='gridsearchtable'>");

            // Nothing in this method reassigns lsColor, so every data row gets a transparent
            // background.
            string lsColor = "transparent";

            loSourceOrder.AppendLine("<tr style='height: 36px;'>");
            loSourceOrder.AppendLine("<td style='width: 36px;'></td>");
            loSourceOrder.AppendLine("<td>Software</td>");
            loSourceOrder.AppendLine("<td>Architecture</td>");          
            loSourceOrder.AppendLine("<td>Your Version</td>");
            loSourceOrder.AppendLine("<td>Version</td>");
            loSourceOrder.AppendLine("<td>Status</td>");
            loSourceOrder.AppendLine("<td>Action</td>");
            loSourceOrder.AppendLine("<td>Roll.</td>");
            loSourceOrder.AppendLine("<td>Automatisation</td>");
            string ls = "";
            if (envscanpath != "")
            {
                ls = "Static";
            }
            // Each data row has twelve cells: nine match the labelled headers, and the Download
            // cell plus the two inventory counters share this one cell spanning three columns.
            loSourceOrder.AppendLine("<td colspan='3'>" + ls + "</td>");
            loSourceOrder.AppendLine("</tr>");

            // The empty filter selects all rows, and only the sort string matters. Rows sort by
            // shelper_order descending, then total count and foreign count descending, then name
            // ascending. For example, two rows with equal order and totals 5 and 3 list the 5
            // first.
            DataRow[] loApplicationRows = loDataTable.Select("", "shelper_order desc, ihelper_totalcount desc, ihelper_foreigncount desc, softwarename asc");
            foreach (DataRow dr in loApplicationRows)
            {
                // Any exception inside a row, such as a missing column or a failed conversion, is
                // swallowed and the loop continues with the next row.
                try
                {
                    loSourceOrder.AppendLine("<tr style='background-color: " + lsColor + "; height: 36px;'>");
                    // The encoded image value is joined onto a fixed base address and given a
                    // _256.png suffix, so the column holds a path fragment rather than a full URL.
                    loSourceOrder.AppendLine("<td style='width: 36px;'><img src='" + "https://library.example/fragments2" + htmlEncode(dr["image"].ToString()) + "_256.png' loading='lazy' style='width: 24px; height: 24px;' /></td>");
                    loSourceOrder.AppendLine("<td style='width: 40%;'>" + htmlEncode(dr["softwarename"].ToString())+ dr["shelper_searchtag"].ToString() + "</td>");
                    loSourceOrder.AppendLine("<td style='width: 10%; text-align: right; padding-right: 4px;'>" + htmlEncode(dr["shelper_invarch"].ToString()) + "</td>");
                    // Both the inventoried version and the release version pass through
                    // clsString.GetCalculatedVersion, so the two neighbouring columns show values
                    // in the same form.
                    loSourceOrder.AppendLine("<td style='width: 10%; text-align: right; padding-right: 4px;'>" + htmlEncode(clsString.GetCalculatedVersion(dr["shelper_invversion"].ToString())) + "</td>");
                    loSourceOrder.AppendLine("<td style='width: 10%; text-align: right; padding-right: 4px;'>" + htmlEncode(clsString.GetCalculatedVersion(dr["releasename"].ToString())) + "</td>");
                    string lsStatus = "";
                    if (dr["shelper_status"].ToString() != "")
                    {
                        lsStatus = dr["shelper_status"].ToString();
                    }

                    loSourceOrder.AppendLine("<td style='width: 10%;'>" + htmlEncode(lsStatus) + "</td>");
                    // The action button appears only when both counts are nonzero. The test
                    // compares the string form, so a DBNull cell (which gives "") or a value like
                    // "00" counts as nonzero.
                    if (dr["ihelper_totalcount"].ToString() != "0" && dr["ihelper_foreigncount"].ToString() != "0")
                    {
                        // A pilot status offers Stop rollout, productive and ignored get an empty
                        // cell, and any other status, including empty, offers Update now. Both
                        // buttons open dattoUpdateNowDialog with the same payload and differ only
                        // in their label.
                        if (dr["shelper_status"].ToString() == "pilot")
                        {
                            // The first argument is a JSON text inside a double-quoted JS string
                            // inside a single-quoted HTML attribute, so jsonHtmlEncode escapes for
                            // JS twice and then for HTML. Worked trace: a"b becomes a\"b, then
                            // a\\\"b, then a\\\&quot;b. The browser decodes the attribute back to
                            // a\\\"b, the JS string becomes a\"b, and JSON parsing yields a"b.
                            loSourceOrder.AppendLine("<td style='width: 100px;'><div onclick='jsoncommondialog(event,\"{\\\"softwareid\\\":\\\"" + jsonHtmlEncode(dr["softwareid"].ToString()) + "\\\",\\\"guidelineid\\\":\\\"" + jsonHtmlEncode(dr["guidelineid"].ToString()) + "\\\",\\\"language\\\":\\\"" + jsonHtmlEncode(lsLanguage) + "\\\"}\",\"dattoUpdateNowDialog\",true)' class='divButtonMedium'>Stop rollout...</div></td>");
                        }                                           
                        else if (dr["shelper_status"].ToString() == "productive" || dr["shelper_status"].ToString() == "ignored")
                        {
                            loSourceOrder.AppendLine("<td style='width: 100px;'></td>");
                        }
                        else
                        {
                            loSourceOrder.AppendLine("<td style='width: 100px;'><div onclick='jsoncommondialog(event,\"{\\\"softwareid\\\":\\\"" + jsonHtmlEncode(dr["softwareid"].ToString()) + "\\\",\\\"guidelineid\\\":\\\"" + jsonHtmlEncode(dr["guidelineid"].ToString()) + "\\\",\\\"language\\\":\\\"" + jsonHtmlEncode(lsLanguage) + "\\\"}\",\"dattoUpdateNowDialog\",true)' class='divButtonMedium'>Update now...</div></td>");
                        }
                    }
                    else
                    {
                        loSourceOrder.AppendLine("<td style='width: 100px;'></td>");
                    }

                    if (dr["ihelper_totalcount"].ToString() != "0" && dr["ihelper_foreigncount"].ToString() != "0")
                    {
                        if (dr["shelper_status"].ToString() == "pilot")
                        {
                            // The value is the number of days from now until
                            // dhelper_productiverelease, and it is negative for a past date. If
                            // the date cannot be parsed, the swallowed exception leaves it at 0.
                            double lsDays = 0;
                            try
                            {
                                 lsDays =  (Convert.ToDateTime( dr["dhelper_productiverelease"].ToString()) - DateTime.Now).TotalDays;
                            }
                            catch
                            {
                            }
                           
                            // Convert.ToInt32 on a double rounds to the nearest integer, so 2.6
                            // days ahead shows +3. The bubble's title shows the raw release date,
                            // and a click opens the schedule rollout dialog with the task id and
                            // the local deploy id.
                            loSourceOrder.AppendLine("<td style='width: 64px;'><div class='divButton'   onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + jsonHtmlEncode(lsClientId) + "\\\",\\\"scheduledtaskid\\\":\\\"" + jsonHtmlEncode(dr["shelper_scheduledtaskid"].ToString()) + "\\\",\\\"deployid\\\":\\\"" + jsonHtmlEncode(dr["shelper_localdeployid"].ToString()) + "\\\",\\\"guidelineid\\\":\\\"" + jsonHtmlEncode(dr["guidelineid"].ToString()) + "\\\",\\\"language\\\":\\\"" + jsonHtmlEncode(lsLanguage) + "\\\"}\",\"dattoScheduleRolloutDialog\",true)' style='width: 64px;'  ><div style='background-color: #6666ff; border-radius: 20px; min-width: 32px; text-color: #000000; margin-right: 6px;' title='" + htmlEncode(dr["dhelper_productiverelease"].ToString()) + "'>+" + Convert.ToInt32(lsDays).ToString() + "</div></div></td>");
                        }
                        else
                        {
                            loSourceOrder.AppendLine("<td style='width: 64px;'></td>");
                        }
                    }
                    else
                    {
                        loSourceOrder.AppendLine("<td style='width: 64px;'></td>");
                    }

                    // The stored rollout action is exposed as an attribute on the cell even when
                    // no dropdown is rendered inside it.
                    loSourceOrder.AppendLine("<td roll='" + htmlEncode(dr["shelper_rolloutaction"].ToString()) + "' style='width: 20%; padding-right: 6px'>");

                    string lsAction = dr["shelper_rolloutaction"].ToString();
                    // The dropdown appears only for software with a nonzero total count and only
                    // when no envscan file exists; otherwise the cell stays empty.
                    if (dr["ihelper_totalcount"].ToString() != "0" && envscanpath == "")
                    {
                        // The onchange handler passes the client id and software id inside
                        // backtick template literals. jsHtmlEncode escapes backticks and dollar
                        // signs for exactly that context before HTML-encoding for the attribute.
                        loSourceOrder.AppendLine("<select onchange='dattomodifysoftwareautoupdate(event,`" + jsHtmlEncode(lsClientId) + "`,`" + jsHtmlEncode(dr["softwareid"].ToString()) + "`)' id='sel" + htmlEncode(dr["softwarename"].ToString()) + "' class='chosen' style='width: 100%'>");
                        string lsSelected = "";
                        // The option whose value matches shelper_rolloutaction gets the selected
                        // attribute. If none matches, the browser shows the first option, Manually
                        // approve.
                        if (lsAction == "manually")
                        {
                            lsSelected = " selected ";
                        }
                        string lsBeschriftung = "Manually approve";
                        // A non-empty shelper_libversion is shown in parentheses after both
                        // approve labels, for example "Auto approve (2.1)".
                        if (dr["shelper_libversion"].ToString() != "")
                        {
                            lsBeschriftung += " (" + htmlEncode(dr["shelper_libversion"].ToString()) + ")";
                        }
                        loSourceOrder.AppendLine("<option " + lsSelected + " value='manually'>" + lsBeschriftung + "</option>");
                        lsSelected = "";
                        if (lsAction == "auto")
                        {
                            lsSelected = " selected ";
                        }
                        lsBeschriftung = "Auto approve";
                        if (dr["shelper_libversion"].ToString() != "")
                        {
                            lsBeschriftung += " (" + htmlEncode(dr["shelper_libversion"].ToString()) + ")";
                        }
                        loSourceOrder.AppendLine("<option " + lsSelected + " value='auto'>" + lsBeschriftung + "</option>");
                        lsSelected = "";
                        if (lsAction == "ignored")
                        {
                            lsSelected = " selected ";
                        }
                        loSourceOrder.AppendLine("<option " + lsSelected + " value='ignored'>Ignored</option>");

                        loSourceOrder.AppendLine("</select>");
                    }
                    loSourceOrder.AppendLine("</td>");
                    // The Download link is rendered for every row, even when shelper_download is
                    // empty.
                    loSourceOrder.AppendLine("<td style='width: 100px;'><a href='" + htmlEncode(dr["shelper_download"].ToString()) + "' style='padding-right: 6px;'><div class='divButtonMedium' name='downloadbutton'>Download</div></a></td>");

                    // A zero total count yields two empty cells, keeping the row at twelve cells
                    // like the header.
                    if (dr["ihelper_totalcount"].ToString() == "0")
                    {
                        loSourceOrder.AppendLine("<td style='text-align: right'></td>");
                        loSourceOrder.AppendLine("<td style='text-align: right'></td>");
                    }
                    else
                    {
                        string lsStyle = "";
                        // A green counter with count "0" is hidden with display:none rather than
                        // omitted, so the cell and column alignment stay intact.
                        if (dr["ihelper_count"].ToString() == "0")
                        {
                            lsStyle = "display: none;";
                        }
                        // The green and red counters open the same inventory dialog, and the order
                        // field ("green" or "red") tells the dialog which set was clicked.
                        loSourceOrder.AppendLine("<td style='width: 64px; text-align: right'><div style='width: 64px;" + lsStyle + "' class='divButton'  onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + jsonHtmlEncode(lsClientId) + "\\\",\\\"softwareid\\\":\\\"" + jsonHtmlEncode(dr["softwareid"].ToString()) + "\\\",\\\"publicversion\\\":\\\"" + jsonHtmlEncode(dr["releasename"].ToString()) + "\\\",\\\"order\\\":\\\"green\\\",\\\"language\\\":\\\"" + jsonHtmlEncode(lsLanguage) + "\\\"}\",\"dattoInventoryDialog\",true)' ><div style='background-color: #14C266; border-radius: 20px; min-width: 32px; text-color: #000000; margin-right: 6px;'>" + htmlEncode(dr["ihelper_count"].ToString()) + "</div></div></td>");
                        if (dr["ihelper_foreigncount"].ToString() == "0")
                        {
                            loSourceOrder.AppendLine("<td style='text-align: right'></td>");
                        }
                        else
                        {
                            lsStyle = "";
                            if (dr["ihelper_foreigncount"].ToString() == "0")
                            {
                                lsStyle = "display: none;";
                            }
                            loSourceOrder.AppendLine("<td style='width: 64px; text-align: right'><div style='width: 64px;" + lsStyle + "' class='divButton'  onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + jsonHtmlEncode(lsClientId) + "\\\",\\\"softwareid\\\":\\\"" + jsonHtmlEncode(dr["softwareid"].ToString()) + "\\\",\\\"publicversion\\\":\\\"" + jsonHtmlEncode(dr["releasename"].ToString()) + "\\\",\\\"order\\\":\\\"red\\\",\\\"language\\\":\\\"" + jsonHtmlEncode(lsLanguage) + "\\\"}\",\"dattoInventoryDialog\",true)' ><div style='background-color: #D22F2D; border-radius: 20px; min-width: 32px; text-color: #000000; margin-right: 6px;'>" + htmlEncode(dr["ihelper_foreigncount"].ToString()) + "</div></div></td>");
                        }
                    }

                    loSourceOrder.AppendLine("</tr>");
                }
                catch
                {
                }
            }

            loSourceOrder.AppendLine("</table>");

            return loSourceOrder.ToString();
        }


        /// <summary>
        /// Lays out a two-column table: on the left, a grid of name/value rows from loDataTable; on
        /// the right, an image and, under conditions, three buttons. loDataTable needs name and
        /// value columns, and also clientid when buttons are rendered.
        /// </summary>
        public static string softwareGetHTMLHeader(DataTable loDataTable, string lsDeployId, string lsMultiClientId, string lsLanguage, string lsMapPath)
        {


            // The menu table is loaded with the same rules as in the catalog method: the second
            // table of menu.xml, or an empty table on any failure.
            DataTable loMenu = new DataTable();
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loMenuDataSet = new DataSet();
                    loMenuDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loMenu = loMenuDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }


            StringBuilder loSourceOrder = new StringBuilder();
            loSourceOrder.AppendLine("<table style='width: 100%'>");
            loSourceOrder.AppendLine("<tr><td valign='top' style='width: 90%;'>");
            loSourceOrder.AppendLine("<table style='width: 100%' class='gridsearchtable'>");

            string lsColor = "#eeeeee";


            string lsImage = "";

            foreach (DataRow dr in loDataTable.Rows)
            {
                // A row named shelper_image is not displayed, and its value becomes the image
                // source. If several such rows exist, the last one wins. When there is none, the
                // img gets an empty src.
                if (dr["name"].ToString() == "shelper_image")
                {
                    lsImage = dr["value"].ToString();
                    continue;
                }
                // The colour toggles before each displayed row is written, so the first visible
                // row is white, the second grey, and so on. Skipped image rows do not affect the
                // alternation.
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }
                loSourceOrder.AppendLine("<tr style='background-color: " + lsColor + "; height: 36px;'>");
                loSourceOrder.AppendLine("<td>" + htmlEncode(dr["name"].ToString()) + "</td>");
                loSourceOrder.AppendLine("<td>" + htmlEncode(dr["value"].ToString()) + "</td>");
                loSourceOrder.AppendLine("</tr>");
            }

            loSourceOrder.AppendLine("</table>");
            loSourceOrder.AppendLine("</td><td valign='top'><img src='" + htmlEncode(lsImage) + "' style='width: 92px; height: 92px; padding-left: 10px;' /><br />");


            // Buttons are added only for a deploy id of exactly 36 characters (the length of a
            // hyphenated GUID string) that contains no pipe. There must also be at least one row,
            // because the client id is read from the first row.
            if (lsDeployId.Length == 36 && !lsDeployId.Contains("|") && loDataTable.Rows.Count > 0)
            {

                loSourceOrder.AppendLine("<table><tr>");
                loSourceOrder.AppendLine("<td>");
                string lsImageButton = "/fragments2/content/images/edit.svg";
                // The edit button calls propertybuttonclick rather than jsoncommondialog, with an
                // empty softwareid, action edit and role 9.
                loSourceOrder.AppendLine("<div onclick='propertybuttonclick(event,\"{\\\"clientid\\\":\\\"" + jsonHtmlEncode(loDataTable.Rows[0]["clientid"].ToString()) + "\\\",\\\"deployid\\\":\\\"" + jsonHtmlEncode(lsDeployId) + "\\\",\\\"softwareid\\\":\\\"\\\",\\\"action\\\":\\\"edit\\\",\\\"role\\\":\\\"9\\\",\\\"language\\\":\\\"" + jsonHtmlEncode(lsLanguage) + "\\\"}\")' class='divButton'><img src='" + lsImageButton + "' style='width: 22px; height: 22px;'></div>");
                loSourceOrder.AppendLine("</td>");
                loSourceOrder.AppendLine("<td>");
                lsImageButton = "/fragments2/content/images/release_full_blue.svg";
                loSourceOrder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + jsonHtmlEncode(loDataTable.Rows[0]["clientid"].ToString()) + "\\\",\\\"deployid\\\":\\\"" + jsonHtmlEncode(lsDeployId) + "\\\",\\\"language\\\":\\\"" + jsonHtmlEncode(lsLanguage) + "\\\"}\",\"libraryStatusDialog\",true)' class='divButton'><img src='" + lsImageButton + "' style='width: 22px; height: 22px;'></div>");
                loSourceOrder.AppendLine("</td>");
                loSourceOrder.AppendLine("<td>");
                lsImageButton = "/fragments2/content/images/info.svg";
                // This info dialog is the only one here called with false as its third argument;
                // the other two buttons pass true.
                loSourceOrder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + jsonHtmlEncode(loDataTable.Rows[0]["clientid"].ToString()) + "\\\",\\\"deployid\\\":\\\"" + jsonHtmlEncode(lsDeployId) + "\\\",\\\"language\\\":\\\"" + jsonHtmlEncode(lsLanguage) + "\\\"}\",\"soeInfoDialog\",false)' class='divButton'><img src='" + lsImageButton + "' style='width: 22px; height: 22px;'></div>");
                loSourceOrder.AppendLine("</td>");
                loSourceOrder.AppendLine("</tr></table>");
            }
            loSourceOrder.AppendLine("</td></tr></table>");

            return loSourceOrder.ToString();
        }




        /// <summary>
        /// A null value becomes an empty string, so callers can pass DataRow.ToString results or
        /// nulls without a check. WebUtility.HtmlEncode escapes &lt;, &gt;, &amp;, " and ', which
        /// matters because the attributes here are single-quoted.
        /// </summary>
        private static string htmlEncode(string lsValue)
        {
            return System.Net.WebUtility.HtmlEncode(lsValue ?? "");
        }


        private static string jsEncode(string lsValue)
        {
            return System.Web.HttpUtility.JavaScriptStringEncode(lsValue ?? "").Replace("`", "\\u0060").Replace("$", "\\u0024");
        }


        /// <summary>
        /// This is for a value inside a JS string within an HTML attribute. JS escaping comes first
        /// and HTML escaping last, because the browser decodes the attribute before it parses the
        /// script.
        /// </summary>
        private static string jsHtmlEncode(string lsValue)
        {
            return htmlEncode(jsEncode(lsValue));
        }


        /// <summary>
        /// This is for a value inside a JSON text that itself sits in a JS string within an HTML
        /// attribute. The value needs two JS escaping layers, one for each string it is nested in,
        /// plus an outer HTML layer.
        /// </summary>
        private static string jsonHtmlEncode(string lsValue)
        {
            return htmlEncode(jsEncode(jsEncode(lsValue)));
        }


        /// <summary>
        /// Report history history deploy task
        /// </summary>
        public static DataTable reportHistoryGetDataList(string lsClientId, string lsComputerId, string lsAction, string lsSoftware, int liMessage, string lsStartDate, string lsEndDate, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            // The command timeout is set to 1800 before connecting. The session then switches to
            // read-uncommitted, which is switched back to read-committed just before the
            // connection closes at the end of the method.
            clsDB loDb = new clsDB("");
            loDb.ConnectionString = lsConnectionString;
            loDb.TimeOut = 1800;
            loDb.Connected = true;

            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // "(all)" for the computer means the query filters by client instead. "(all)" for the
            // action and for the software likewise drops those filters below.
            if (lsComputerId == "(all)")
            {
                lsComputerId = "";
            }
            writeToLogFile("reportHistoryGetDataList: clientid " + lsClientId, ClueLogLevel._2_INFO);
            writeToLogFile("reportHistoryGetDataList: action " + lsAction, ClueLogLevel._2_INFO);



            string lsSql = "";
            try
            {
                // Returns at most the 500 newest tasks, because of top(500) together with the
                // order by CreatedDate descending at the end. The chain of inner joins from task
                // to type, deploy XML, release, package, software, manufacturer and computer drops
                // any task with a broken link.
                lsSql += "select top(500) pe_TaskInstallUninstallRepairType.ID, pe_Manufacturer.ManufacturerTitle, pe_Software.*, pe_TaskInstallUninstallRepairType.Name, pe_Release.ReleaseID, pe_Release.ReleaseName, pe_Package.PackageTypeId, pe_TaskInstallUninstallRepair.CreatedDate, pe_TaskInstallUninstallRepair.StartDate, pe_TaskInstallUninstallRepair.FinishedDate, LastErrorMessage, ErrorCount, trc_Computer.Name ComputerName, trc_Computer.Id ComputerId, trc_Computer.ClientId, pe_deployxml.deployid, trc_Computer.lastpingdate, [trc_rawTerminalSession].[WorkstationName], [trc_rawTerminalSession].[UserName], [trc_rawTerminalSession].[Domain], ";
                // The wirelessstate subquery picks one metadata value per computer. It is read
                // later as the exact string "true" to mark a wireless connection.
                lsSql += "(SELECT TOP(1) [value] from [trc_ComputerMeta] where trc_ComputerMeta.computerid=trc_Computer.id and [name]='wirelessstate') [wirelessstate] ";
                lsSql += "from pe_TaskInstallUninstallRepair ";
                lsSql += "join pe_TaskInstallUninstallRepairType on pe_TaskInstallUninstallRepairType.Id=pe_TaskInstallUninstallRepair.Type ";
                lsSql += "join pe_deployxml on pe_deployxml.deployid=pe_TaskInstallUninstallRepair.DeployId ";
                lsSql += "join pe_Release on pe_DeployXML.ReleaseID=pe_Release.ReleaseID ";
                lsSql += "join pe_Package on pe_Package.PackageID=pe_Release.PackageID ";
                lsSql += "join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID ";
                lsSql += "join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
                lsSql += "join trc_Computer on trc_Computer.Id=pe_TaskInstallUninstallRepair.ComputerId ";
                // The left join attaches at most one terminal session per computer, a connected,
                // active or busy one with a non-empty user name. Without one, WorkstationName,
                // UserName and Domain come back null.
                lsSql += "LEFT JOIN trc_rawTerminalSession ON [trc_rawTerminalSession].[Id]=(SELECT TOP(1) [id] from [trc_rawTerminalSession] WHERE ([State]='wtsconnected' or [State]='wtsactive' or [state]='WTSBusy') and UserName<>'' AND [ComputerId]=[trc_Computer].[Id]) ";


                // A specific computer id takes precedence over the client id. Computers flagged
                // deleted are excluded either way, while a null deleted flag is treated as not
                // deleted.
                if (lsComputerId != "")
                {
                    lsSql += "where trc_Computer.Id='" + sqlEscape(lsComputerId) + "' ";
                }
                else
                {
                    lsSql += "where trc_Computer.ClientId='" + sqlEscape(lsClientId) + "' ";
                }
                lsSql += "and (trc_Computer.deleted=0 or trc_Computer.deleted is null) ";
                if (lsAction != "(all)")
                {
                    lsSql += "and [pe_TaskInstallUninstallRepairType].[Name]='" + sqlEscape(lsAction) + "' ";
                }
                if (lsSoftware != "(all)")
                {
                    // The software filter compares against the task's DeployId, so lsSoftware
                    // carries a deploy id rather than a software name.
                    lsSql += "and [pe_TaskInstallUninstallRepair].[DeployId]='" + sqlEscape(lsSoftware) + "' ";
                }
                // liMessage 1 keeps tasks with no error message, 2 keeps tasks with one, and any
                // other value applies no message filter.
                switch (liMessage)
                {
                    case 1:
                        lsSql += "and ([pe_TaskInstallUninstallRepair].[LastErrorMessage]='' or [pe_TaskInstallUninstallRepair].[LastErrorMessage] is null) ";
                        break;
                    case 2:
                        lsSql += "and [pe_TaskInstallUninstallRepair].[LastErrorMessage]<>'' ";
                        break;
                }
                // The dates are inserted as string literals, and SQL Server converts them when
                // comparing with CreatedDate, so their format must be one the server accepts.
                if (lsStartDate != "")
                {
                    lsSql += "and [pe_TaskInstallUninstallRepair].[CreatedDate]>='" + sqlEscape(lsStartDate) + "' ";
                }
                if (lsEndDate != "")
                {
                    lsSql += "and [pe_TaskInstallUninstallRepair].[CreatedDate]<='" + sqlEscape(lsEndDate) + "' ";
                }

                lsSql += "order by pe_TaskInstallUninstallRepair.CreatedDate DESC ";

            }catch(System.Exception ex)
            {
                writeToLogFile("reportHistoryGetDataList: error " + ex.Message, ClueLogLevel._2_INFO);
            }
            writeToLogFile("reportHistoryGetDataList: sql " + lsSql, ClueLogLevel._2_INFO);
            DataTable loHistoryTable = loDb.GetDataTable(lsSql, true);
            writeToLogFile("reportHistoryGetDataList: result " + loHistoryTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            // The default is 90 days unless cus_General holds a hostdeaddays entry for the client,
            // and with several entries the last one read wins. The value is converted per row
            // inside a try, so a non-numeric setting leaves simage_online empty for every row.
            string lsHostDeadDays = "90";
            DataTable loHostDeadDaysTable = loDb.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + sqlEscape(lsClientId) + "' AND [sName]='hostdeaddays'", true);
            foreach (DataRow dr in loHostDeadDaysTable.Rows)
            {
                lsHostDeadDays = dr["sValue"].ToString();
            }

            clsString loString = new clsString();
            loHistoryTable.Columns.Add("simage_online", typeof(string));
            loHistoryTable.Columns.Add("shelper_message");
            loHistoryTable.Columns.Add("shelper_startdate");
            loHistoryTable.Columns.Add("shelper_finish");
            loHistoryTable.Columns.Add("shelper_imagesoftware", typeof(string));
            loHistoryTable.Columns.Add("shelper_searchtag", typeof(string));
            foreach (DataRow dr in loHistoryTable.Rows)
            {

                // The wireless flag defaults to false when the column is missing or holds anything
                // other than "true".
                bool lbWlan = false;
                try
                {
                    if (dr["wirelessstate"].ToString() == "true")
                    {
                        lbWlan = true;
                    }
                }
                catch
                {

                }
                try
                {
                    // The cast to DateTime? throws for a DBNull lastpingdate, so computers with no
                    // ping date get no online image.
                    dr["simage_online"] = lsApplicationPath + "/Content/images/" + loString.GetImageForOnline(((DateTime?)dr["lastpingdate"]), 10, Convert.ToInt32(lsHostDeadDays), lbWlan, "", "", dr["WorkstationName"].ToString(), dr["UserName"].ToString(), dr["Domain"].ToString());
                }
                catch
                {
                }
                dr["shelper_imagesoftware"] = "<img src=\"" + lsApplicationPath + "/Content/images/transparent.png\" style='width: 24px; height: 24px;' />";
                // The icon path is built from the release id under the client's package folder. A
                // release of one fixed package type uses windows.svg instead.
                dr["shelper_imagesoftware"] = "<img src=\"" + htmlEncode(lsApplicationPath) + "/FentatiaData/clients/" + htmlEncode(lsClientId) + "/pesetup/packages/" + htmlEncode(dr["ReleaseId"].ToString()) + "_256.png\" style='width: 24px; height: 24px;' />";
                if (dr["packagetypeid"].ToString().ToUpper() == "9EC362A5-E60C-44B0-A9CC-BF70EA84BA30")
                {
                    dr["shelper_imagesoftware"] = "<img src=\"" + lsApplicationPath + "/Content/images/windows.svg\" style='width: 24px; height: 24px;' />";
                }
                dr["shelper_message"] =  "";
                try
                {
                    dr["shelper_message"] = dr["LastErrorMessage"].ToString();
                }
                catch
                {
                }
                // Messages longer than 80 characters are cut to 80 and marked with an ellipsis, so
                // a 100-character message becomes 83 characters.
                if (dr["shelper_message"].ToString().Length > 80)
                {
                    dr["shelper_message"] = dr["shelper_message"].ToString().Substring(0, 80) + "...";
                }
                 
                dr["shelper_startdate"] = "";
                try
                {
                    // The start shows day, month, two-digit year and time, while the finish shows
                    // only the time. A null date fails the cast and leaves an empty string.
                    dr["shelper_startdate"] = ((DateTime)dr["startdate"]).ToString("dd.MM.yy HH:mm");
                }
                catch
                {
                }

                dr["shelper_finish"] = "";
                try
                {
                    dr["shelper_finish"] = ((DateTime)dr["finisheddate"]).ToString("HH:mm");
                }
                catch
                {
                }

                string lsProduct = "all ";
                // The hidden searchlisttag div carries a JSON-like object with the product name.
                // Product must be among the pe_Software columns, and since this line is outside
                // any try, a missing column ends the whole call with an exception.
                dr["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchlisttag\">{ \"MainContent_txtSearchList\":\"" + jsHtmlEncode(dr["Product"].ToString()) + "\", \"MainContent_ddlAction\":\"" + lsProduct + "\"}</div>";

            }




             

            // Reads the client's IntuneTenant value from cus_pe_General, with the last matching
            // row winning. A non-empty value switches the report to the graph-based rows below.
            string lsMobileAppFilter = "";
            DataTable loMobileAppFilters = loDb.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='"+ sqlEscape(lsClientId) +"'",true);
            foreach(DataRow dr in loMobileAppFilters.Select("sname='IntuneTenant'"))
            {
                lsMobileAppFilter = dr["svalue"].ToString();
            }

             writeToLogFile("reportHistoryGetDataList returning (x) " + loHistoryTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            DataTable loMobileAppGuideline = loDb.GetDataTable("select * from pe_software JOIN pe_package on pe_package.softwareid=pe_software.softwareid join pe_release on pe_release.packageid=pe_package.packageid join pe_deployxml on pe_deployxml.releaseid=pe_release.releaseid where client_id='" + sqlEscape(lsClientId) + "'",true);

            // The SQL result is discarded in this branch. The new table has only string columns,
            // reusing the names the SQL rows expose so that consumers read the same fields, plus
            // applicationid.
            if (lsMobileAppFilter != "")
            {
                loHistoryTable = new DataTable();
                loHistoryTable.Columns.Add("clientid", typeof(string));
                loHistoryTable.Columns.Add("computerid", typeof(string));
                loHistoryTable.Columns.Add("applicationid", typeof(string));
                loHistoryTable.Columns.Add("computername", typeof(string));
                loHistoryTable.Columns.Add("Name", typeof(string));
                loHistoryTable.Columns.Add("ManufacturerTitle", typeof(string));
                loHistoryTable.Columns.Add("Product", typeof(string));
                loHistoryTable.Columns.Add("Version", typeof(string));
                loHistoryTable.Columns.Add("ReleaseName", typeof(string));
                loHistoryTable.Columns.Add("packagetypeid", typeof(string));
                loHistoryTable.Columns.Add("deployid", typeof(string));
                loHistoryTable.Columns.Add("errorcount", typeof(string));
                loHistoryTable.Columns.Add("simage_online", typeof(string));
                loHistoryTable.Columns.Add("shelper_message");
                loHistoryTable.Columns.Add("shelper_startdate");
                loHistoryTable.Columns.Add("shelper_finish");
                loHistoryTable.Columns.Add("shelper_imagesoftware", typeof(string));
                loHistoryTable.Columns.Add("shelper_searchtag", typeof(string));


                clsMSGraphAPI loMSGraphAPI = new clsMSGraphAPI();
                // Tokens are requested for the tenant value, with a per-client graphcache folder
                // under the map path.
                loMSGraphAPI.getAccessTokens(lsMobileAppFilter, lsMapPath + @"\CluebizData\clients\"+ lsClientId + @"\graphcache", false);
                DataTable loMobileAppList = loMSGraphAPI.getMobileAppList(false);
                string lsUIDS = "";
                // The app ids are joined with a trailing pipe, so ids a and b give "a|b|".
                foreach (DataRow dr in loMobileAppList.Rows)
                {
                    lsUIDS += dr["id"].ToString() + "|";
                }
                writeToLogFile("mobileappids" + lsUIDS, ClueLogLevel._2_INFO);

                DataTable loManagedDevices = loMSGraphAPI.getManagedDevices(false,false);
                // The managed-device table is passed by ref, so the status call may replace it.
                DataTable loIntunAppsStatus = loMSGraphAPI.getMobileAppsInstallStatus(lsUIDS, ref loManagedDevices, false,false);
                writeToLogFile("mobileappids" + lsUIDS, ClueLogLevel._2_INFO);
                foreach (DataColumn loC in loMobileAppList.Columns)
                {
                    writeToLogFile("loMobileAppList " + loC.ColumnName, ClueLogLevel._2_INFO);
                }
                foreach (DataColumn loC in loIntunAppsStatus.Columns)
                {
                    writeToLogFile("installtable " + loC.ColumnName, ClueLogLevel._2_INFO);
                }


                string loSelecter = "all ";
                writeToLogFile(loSelecter + loIntunAppsStatus.Select("").Length.ToString(), ClueLogLevel._2_INFO);
                try
                {
                    string loSelecter2 = "installed ";
                    writeToLogFile(loSelecter2 + loIntunAppsStatus.Select("AppInstallState_loc='installed'").Length.ToString(), ClueLogLevel._2_INFO);
                }
                catch
                {
                }

                try
                {
                    
                    // Only installs in the installed state become rows. Each is labelled install
                    // with an error count of "0" and placeholder product and version values, which
                    // the app lookup further down fills in.
                    foreach (DataRow drappuid in loIntunAppsStatus.Select("AppInstallState_loc='installed'"))
                    {
                        DataRow drmob = loHistoryTable.NewRow();
                        
                        drmob["clientid"] = lsClientId;
                        drmob["applicationid"] = drappuid["applicationid"].ToString();
                        drmob["computerid"] = drappuid["deviceid"].ToString();
                        drmob["computername"] = drappuid["devicename"].ToString();
                        drmob["Name"] = "install";
                        drmob["ManufacturerTitle"] = "";
                        drmob["Product"] = "";
                        drmob["Version"] = "";
                        drmob["ReleaseName"] = "1.0.0.0";
                        drmob["packagetypeid"] = "";
                        drmob["deployid"] = "";
                        drmob["errorcount"] = "0";
                        string lsTime = "";
                        try
                        {
                            // The sortable yyyy-MM-ddTHH:mm:ss format makes the string sort on
                            // shelper_startdate below chronological. A time that cannot be parsed
                            // stays empty, and such rows are dropped by that filter.
                            lsTime = Convert.ToDateTime(drappuid["LastModifiedDateTime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                            
                        }
                        catch
                        {
                        }

                        drmob["shelper_startdate"] = lsTime;

                        loHistoryTable.Rows.Add(drmob);
                       
                    }
                }
                catch
                {
                }


                foreach (DataColumn loC in loMobileAppList.Columns)
                {
                    writeToLogFile(loC.ColumnName, ClueLogLevel._2_INFO);

                }


                int liii = 0;

                // The clone has the same columns and no rows, and it receives the filtered,
                // newest-first copies.
                DataTable loHistoryTableClone = loHistoryTable.Clone();
                try
                {
                    foreach (DataRow dr in loHistoryTable.Select("shelper_startdate<>''", "shelper_startdate desc"))
                    {
                        DataRow drnew = loHistoryTableClone.NewRow();
                        foreach (DataColumn loC in loHistoryTableClone.Columns)
                        {
                            drnew[loC.ColumnName] = dr[loC.ColumnName];
                        }
                        bool lbRemove = false;
                        //cleaning off IOS stuff

                        foreach (DataRow drias in loMobileAppList.Select("id='" + dr["applicationid"].ToString() + "'"))
                        {
                            drnew["Product"] = drias["DisplayName"].ToString();
                            drnew["ReleaseName"] = drias["displayversion"].ToString();
                            if (drias["odata.type"].ToString().ToLower().Contains("android") || drias["odata.type"].ToString().ToLower().Contains("ios") || drias["odata.type"].ToString().ToLower().Contains("wingetapp"))
                            {
                                lbRemove = true;
                            }
                        }


                        if(!lbRemove) {
                            loHistoryTableClone.Rows.Add(drnew);
                            // The counter rises after each add and the loop breaks once it exceeds
                            // 1000, so at most 1001 rows are kept.
                            liii++;
                            if (liii > 1000)
                            {
                                break;
                            }
                        }

                    }
                }
                catch
                {
                }

                loHistoryTable = loHistoryTableClone.Copy();
            }





            writeToLogFile("reportHistoryGetDataList returning (y) " + loHistoryTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            loString = null;

            // The session goes back to read-committed before disconnecting, so the connection does
            // not keep the dirty-read setting.
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDb.Connected = false;
            loDb = null;
            writeToLogFile("reportHistoryGetDataList returning " + loHistoryTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            return loHistoryTable;
        }
    }
}
