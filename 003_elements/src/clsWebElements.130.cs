/*
 * Builds HTML report fragments and database lookups for software deployment.
 * documentationGetHTMLIntuneDeploy loads translations from menu.xml and gets pie and bar rows from
 * two report helpers. It embeds both charts as JSON text in div containers, then writes a totals
 * table and a per-device table. libraryGetDownloadParameters joins the meta name/value rows of a
 * guideline, and of its parent if it has one, into a query-string fragment. sharedGetDataClients
 * returns the clients a user may see, or every client when the user holds one particular role
 * relation.
 */
#region USING
using System;
using System.Data;
using System.IO;
using System.Text;
using OffregLib;
using TracesAndDeliveries;
using WelraNex;
using System.Web;
using System.Web.Security;
using System.Linq;
#endregion

namespace elements {
    public partial class clsWebElements {

        /// <summary>
        /// Returns one HTML string: pie chart and totals table, cumulative bar chart, then one row
        /// per device in loDataTable. When lbPrinterFriendly is true, both chart cells and the
        /// scrolling wrapper are left out, but every table is still written.
        /// </summary>
        public static string documentationGetHTMLIntuneDeploy(DataTable loDataTable, string lsClientId, bool lbPrinterFriendly, string lsLanguage, string lsApplicationPath, string lsMapPath) {
            DataTable ldt_menu = new DataTable();
            // The second table of menu.xml is the lookup that TranslateItem uses for the column
            // headers. If the file is missing or unreadable, ldt_menu stays an empty table.
            if (File.Exists(lsMapPath + @"\content\menu.xml")) {
                try {
                    DataSet loCacheDataSet = new DataSet();
                    loCacheDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    ldt_menu = loCacheDataSet.Tables[1].Copy();
                } catch { //fails if not all columns are there.. happens sometimes after update.
                }
            }

            // If either helper throws, its table stays empty. The matching chart then gets an
            // empty data array, and the totals table shows only Total 0.
            DataTable ldt_pie = new DataTable();
            try {
                ldt_pie = reportsSoftwareGetInstalledFromIntunePieData(loDataTable, lsClientId, lsLanguage, lsApplicationPath, lsMapPath);
            } catch {

            }

            clsString loString = new clsString();
            // li_tmpnr is a running sum over the bar rows. li_totals counts pie slices, but is
            // reset before the totals table is built.
            int li_totals = 0;
            int li_tmpnr = 0;

            DataTable ldt_bar = new DataTable();
            try {
                ldt_bar = reportsSoftwareGetInstalledFromIntuneBarData(loDataTable, lsClientId, lsLanguage, lsApplicationPath, lsMapPath);
            } catch {

            }

            StringBuilder lo_sb = new StringBuilder();

            writeToLogFile("bartable done", ClueLogLevel._2_INFO);
            string json = "";
            try {
                json = "{\"barchart\":";
                try {
                    string lsColor = "#365E7F";
                    // Each data entry is [label, number, color]. The array is closed after the
                    // loop, once the trailing comma is removed.
                    json = json + "{\"width\":\"3\",\"type\":\"bar\", \"onclick\":\"clickPie\", \"onhover\":\"hoverPie\", \"data\":["; //"["AppA",3, \"#fdae6b\"[

                    foreach (DataRow ldrw in ldt_bar.Rows) {
                        // The color flips before each row, so the first bar is #5C9FD9 and the
                        // bars then alternate with #365E7F.
                        if (lsColor == "#365E7F") {
                            lsColor = "#5C9FD9";
                        } else {
                            lsColor = "#365E7F";
                        }
                        int li_value = 0;
                        try {
                            // A value that is not an integer counts as 0, but its bar is still
                            // written.
                            li_value = Convert.ToInt32(ldrw["value"].ToString());
                        } catch { }
                        // Bars are cumulative, not per row. Values 2, 3 and 1 become bar heights
                        // 2, 5 and 6.
                        li_tmpnr = li_tmpnr + li_value;
                        json = json + "[\"" + ldrw["shelper_name"].ToString() + "\"," + li_tmpnr.ToString() + ", \"" + lsColor + "\"],";

                    }
                    // With no rows the text ends in "[", so nothing is cut and the result is
                    // "data":[].
                    if (json.EndsWith(",")) { json = json.Substring(0, json.Length - 1); } //bescherm..
                    json = json + "]}";
                    json = json + ", \"floormirror\": {\"size\": 320, \"reflection\": 0.2 }";


                    // The camera position is fixed and does not depend on the data.
                    string lsCameraX = "1.0317";
                    string lsCameraY = "0.4965";
                    string lsCameraZ = "1.6092";

                    json = json + "       , \"camera\":{\"position\":[" + lsCameraX + "," + lsCameraY + "," + lsCameraZ + "]} ";
                    json = json + "}"; //close the first {.
                } catch (Exception ex) {
                    writeToLogFile("error bartable " + ex.Message, ClueLogLevel._2_INFO);
                }

            } catch {

            }

            writeToLogFile("barchart is " + json, ClueLogLevel._2_INFO);

            //existing software chart
            string pie = "";
            try {
                pie = "{\"piechart\": { \"onclick\":\"clickPie(chartdata)\", \"onhover\":\"hoverPie\", \"data\":[";
                foreach (DataRow ldrw in ldt_pie.Rows) {
                    // The test compares text, so only the exact string "0" is skipped. Those rows
                    // still appear in the totals table below.
                    if (ldrw["value"].ToString() != "0") {
                        pie = pie + "[\"" + ldrw["shelper_name"].ToString() + "\"," + ldrw["value"].ToString() + ", \"" + ldrw["shelper_color"].ToString() + "\"],";
                        li_totals++;
                    }
                }
                if (pie.EndsWith(",")) { pie = pie.Substring(0, pie.Length - 1); } //bescherm..
                pie = pie + "]}";
                pie = pie + ", \"floormirror\": {\"size\": 320, \"reflection\": 0.2 }";
                pie = pie + "       , \"camera\":{} ";
                pie = pie + "}"; //close the first {
            } catch (Exception ex) {
                writeToLogFile("error piechart " + ex.Message, ClueLogLevel._2_INFO);
            }


            writeToLogFile("piechart is " + pie, ClueLogLevel._2_INFO);


            lo_sb.AppendLine("<table style='width: 100%'>"); // >  1
            lo_sb.AppendLine("<tr>"); //table1

            // The pie cell is left out for printer output, and the totals cell then fills the row
            // alone.
            if (!lbPrinterFriendly) {
                lo_sb.AppendLine("<td style='width: 50%; vertical-align: top;'>"); //
                lo_sb.AppendLine("<div id='piechart' class='c3d_container' style='height: 400px'>");
                lo_sb.AppendLine(pie);
                lo_sb.AppendLine("</div>");
                lo_sb.AppendLine("</td>");
            }

            lo_sb.AppendLine("<td style='width: 50%; vertical-align: top;'>"); //
            lo_sb.AppendLine("<table style='width: 100%;'>");

            // After this reset, Total holds the sum of the values, not the slice count from the
            // pie loop.
            li_totals = 0;
            foreach (DataRow ldrw in ldt_pie.Rows) {
                lo_sb.AppendLine("<tr style='height: 36px;'><td>" + HttpUtility.HtmlEncode(ldrw["shelper_name"].ToString()) + "</td><td style='text-align: right;'>" + HttpUtility.HtmlEncode(ldrw["value"].ToString()) + "</td></tr>");
                try {
                    // Values that are not integers add nothing. Values 4, 7 and "x" give Total 11.
                    li_totals = li_totals + Convert.ToInt32(ldrw["value"].ToString());
                } catch {

                }
            }
            lo_sb.AppendLine("<tr style='height: 36px;'><td></td><td style='text-align: right;'>_______________</td></tr>");
            lo_sb.AppendLine("<tr style='height: 36px;'><td>Total</td><td style='text-align: right;'>" + li_totals.ToString() + "</td></tr>");

            lo_sb.AppendLine("</table>");
            lo_sb.AppendLine("</td></tr></table>");



            writeToLogFile("now second table", ClueLogLevel._2_INFO);
            //date chart.
            lo_sb.AppendLine("<table style='width: 100%'>"); // > 0
            lo_sb.AppendLine("<tr>"); //table1

            // For printer output this table has only an empty row, because the bar chart cell is
            // skipped.
            if (!lbPrinterFriendly) {
                lo_sb.AppendLine("<td style='width: 100%; vertical-align: top;'>"); //
                lo_sb.AppendLine("<div id='barchart' class='c3d_container' style='height: 300px; width: 800px;'>");
                lo_sb.AppendLine(json);
                lo_sb.AppendLine("</div>");
                lo_sb.AppendLine("</td>");
            }

            lo_sb.AppendLine("</tr></table>");


            // This scrolling wrapper is closed further down under the same condition, so the div
            // tags stay balanced.
            if (!lbPrinterFriendly) {
                lo_sb.AppendLine("<div style='height: 400px; width: 100%; overflow-y: scroll;'>");
            }
            //show table now with individual clients
            lo_sb.AppendLine("<table style='width: 100%;' class='gridsearchtable'>"); // > 0

            lo_sb.AppendLine("<tr>"); //tableheader

            lo_sb.AppendLine("<td></td>");
            // Header labels come from ldt_menu. The last one is taken from the "scheduled"
            // section, the others from "global".
            lo_sb.AppendLine("<td>" + clsString.TranslateItem("lblTitleDeviceName", "global", lsLanguage, ref ldt_menu) + "</td>");
            lo_sb.AppendLine("<td>" + clsString.TranslateItem("username", "global", lsLanguage, ref ldt_menu) + "</td>");
            lo_sb.AppendLine("<td>" + clsString.TranslateItem("lblTitleProductVersion", "global", lsLanguage, ref ldt_menu) + "</td>");
            lo_sb.AppendLine("<td>" + clsString.TranslateItem("lastseen", "global", lsLanguage, ref ldt_menu) + "</td>");
            lo_sb.AppendLine("<td>" + clsString.TranslateItem("startdate", "scheduled", lsLanguage, ref ldt_menu) + "</td>");




            lo_sb.AppendLine("</tr>");

            writeToLogFile("now real table", ClueLogLevel._2_INFO);



            try {
                // An empty filter selects all rows, sorted by shelper_order and then
                // shelper_LastModifiedDateTime, both descending. A missing column throws into the
                // catch below, and the rows already written stay in the output.
                foreach (DataRow ldrw in loDataTable.Select("", "shelper_order desc, shelper_LastModifiedDateTime desc")) {

                    lo_sb.AppendLine("<tr style='height: 36px;'>");

                    // A state of exactly "installed" gets the gray icon. Any longer value that
                    // starts with "installed" gets the blue icon. Every other state gets a
                    // transparent image so the column keeps its width.
                    if (ldrw["shelper_appinstallstate"].ToString().StartsWith("installed")) {
                        if (ldrw["shelper_appinstallstate"].ToString() == "dead") {
                            lo_sb.AppendLine("<td><img src='/fragments2/content/images/power_dead.svg' style='width: 22px; height: 22px;' /></td>");
                        } else if (ldrw["shelper_appinstallstate"].ToString() == "installed") {
                            lo_sb.AppendLine("<td><img src='/fragments2/content/images/accept_gray.svg' style='width: 22px; height: 22px;' /></td>");
                        } else {
                            lo_sb.AppendLine("<td><img src='/fragments2/content/images/accept_blue.svg' style='width: 22px; height: 22px;' /></td>");
                        }
                    } else {
                        lo_sb.AppendLine("<td><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' /></td>");
                    }



                    //to recognize devices that did not send in info
                    DateTime lodt_lastsync = Convert.ToDateTime("2000-01-01");
                    // An empty or unparsable sync date keeps the 2000-01-01 fallback, so that
                    // device counts as stale.
                    try { lodt_lastsync = Convert.ToDateTime(ldrw["shelper_lastsyncdatetime"].ToString()); } catch { }
                    TimeSpan lodt_diff = (DateTime.Now - lodt_lastsync);
                    string lsStrike = "";
                    // Devices whose last sync is more than 90 days old get a struck-through name.
                    // A sync 100 days ago gives 100 > 90, so the name is struck through.
                    if (lodt_diff.TotalDays > 90) {
                        lsStrike = "text-decoration: line-through";
                    }
                    //end recognition..

                    lo_sb.AppendLine("<td style='" + lsStrike + "'>" + HttpUtility.HtmlEncode(ldrw["shelper_deviceName"].ToString()) + "</td>");
                    // Long usernames are clipped to a 200px box, and the full name stays readable
                    // in the title attribute.
                    lo_sb.AppendLine("<td><div style='max-width: 200px; max-height: 22p; overflow: hidden;' title='" + HttpUtility.HtmlAttributeEncode(ldrw["shelper_username"].ToString()) + "'>" + HttpUtility.HtmlEncode(ldrw["shelper_username"].ToString()) + "</div></td>");

                    lo_sb.AppendLine("<td style='text-align: right;'>" + HttpUtility.HtmlEncode(ldrw["shelper_releasename"].ToString()) + "</td>");



                    string lscasedate_shelper_lastsyncdatetime = "";
                    try {
                        // Dates are parsed with the current culture and shown as dd.MM.yy HH:mm.
                        // If parsing fails, the cell is empty.
                        lscasedate_shelper_lastsyncdatetime = Convert.ToDateTime(ldrw["shelper_lastsyncdatetime"].ToString()).ToString("dd.MM.yy HH:mm");
                    } catch { }
                    lo_sb.AppendLine("<td style='text-align: right;'>" + lscasedate_shelper_lastsyncdatetime + "</td>");

                    string lscasedate_shelper_lastmodifieddatetime = "";
                    try {
                        lscasedate_shelper_lastmodifieddatetime = Convert.ToDateTime(ldrw["shelper_lastmodifieddatetime"].ToString()).ToString("dd.MM.yy HH:mm");
                    } catch { }
                    lo_sb.AppendLine("<td style='text-align: right;'>" + lscasedate_shelper_lastmodifieddatetime + "</td>");

                    lo_sb.AppendLine("</tr>");
                }
            } catch (Exception ex) {
                writeToLogFile("error ex " + ex.Message, ClueLogLevel._2_INFO);
            }



            lo_sb.AppendLine("</table>");
            if (!lbPrinterFriendly) {
                lo_sb.AppendLine("</div>");
            }

            return lo_sb.ToString();
        }




        /// <summary>
        /// Returns a query-string fragment in which each pair starts with "&amp;". It always ends
        /// with &amp;startparameter=true and always includes a clientid pair.
        /// </summary>
        public static string libraryGetDownloadParameters(string lsClientId, string lsGuidelineId, string lsConnectionString) {

            writeToLogFile("libraryGetDownloadParameters clientid " + lsClientId, ClueLogLevel._2_INFO);
            writeToLogFile("libraryGetDownloadParameters guidelineid " + lsGuidelineId, ClueLogLevel._2_INFO);
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.Connected = true;

            // Doubling single quotes keeps the id inside the SQL string literal. A null id is
            // treated as empty.
            string lsGuidelineIdSql = (lsGuidelineId ?? "").Replace("'", "''");

            string lsParentId = "";
            //Search for the applicationkey
            foreach (DataRow ldrw in loDB.GetDataTable("select * from obk_Guideline where id='" + lsGuidelineIdSql + "'", true).Rows) {
                // If several rows match, the last one's parentid is kept. If none match,
                // lsParentId stays empty and the single-guideline query is used.
                lsParentId = ldrw["parentid"].ToString();

            }
            writeToLogFile("libraryShowDownloadDetails: parentid" + lsParentId, ClueLogLevel._2_INFO);

            string lsParentIdSql = lsParentId.Replace("'", "''");

            string lsExtraSearch = "";
            // Names from both guidelines are grouped into one row each. value comes from the
            // guideline itself and parentvalue from its parent, so a name defined only on the
            // parent still appears.
            if (lsParentId != "") {
                lsExtraSearch = lsExtraSearch + "select [name], ";
                lsExtraSearch = lsExtraSearch + "(select top(1) [value] from obk_GuidelineMeta parentmeta where parentmeta.guidelineid='" + lsGuidelineIdSql + "' and obk_GuidelineMeta.Name=parentmeta.Name) [value], ";
                lsExtraSearch = lsExtraSearch + "(select top(1) [value] from obk_GuidelineMeta parentmeta where parentmeta.guidelineid='" + lsParentIdSql + "' and obk_GuidelineMeta.Name=parentmeta.Name) [parentvalue] ";
                lsExtraSearch = lsExtraSearch + "from obk_GuidelineMeta where guidelineid='" + lsGuidelineIdSql + "' or GuidelineId='" + lsParentIdSql + "' ";

                lsExtraSearch = lsExtraSearch + "group by [name]";
            } else {
                // With no parent, parentvalue is an empty literal, so the fallback below never
                // fills anything in.
                lsExtraSearch = lsExtraSearch + "select [name], ";
                lsExtraSearch = lsExtraSearch + "(select top(1) [value] from obk_GuidelineMeta parentmeta where parentmeta.guidelineid='" + lsGuidelineIdSql + "' and obk_GuidelineMeta.Name=parentmeta.Name) [value], ";
                lsExtraSearch = lsExtraSearch + "'' [parentvalue] ";
                lsExtraSearch = lsExtraSearch + "from obk_GuidelineMeta where guidelineid='" + lsGuidelineIdSql + "' ";

                lsExtraSearch = lsExtraSearch + "group by [name]";
            }

            writeToLogFile("shopdowloaddetails: " + lsExtraSearch, ClueLogLevel._2_INFO);


            clsString loDec = new clsString();
            string lsExtraParameters = "";
            foreach (DataRow ldrw in loDB.GetDataTable(lsExtraSearch, true).Rows) {

                string lscaserecord_value = ldrw["value"].ToString();
                // The guideline's own value wins, and the parent's value is used only when the own
                // value is empty. For example, own "" and parent "30" give &name=30. Names that
                // are empty in both are dropped.
                if (lscaserecord_value == "") { lscaserecord_value = ldrw["parentvalue"].ToString(); }
                if (lscaserecord_value != "") {
                    // The shopweb entry is never passed on. In values, backslashes become &bsol;
                    // and plus signs become %2B, so C:\a+b is sent as C:&bsol;a%2Bb. Other
                    // characters are left as they are.
                    if (ldrw["name"].ToString() != "shopweb") {
                        lsExtraParameters = lsExtraParameters + "&" + ldrw["name"].ToString() + "=" +
             lscaserecord_value.Replace(@"\", "&bsol;").Replace("+", "%2B");
                    }
                }

            }

            // This is a substring test on the whole fragment, so it also matches a shopdeployment
            // value that merely begins with "intune".
            if (lsExtraParameters.Contains("shopdeployment=intune")) {
                lsExtraParameters = lsExtraParameters + "&intunewrapper=enabled";
            }

            // The check ignores case, so a clientid already taken from the meta data is kept and
            // lsClientId is not added.
            if (!lsExtraParameters.ToLower().Contains("&clientid=")) {
                lsExtraParameters = lsExtraParameters + "&clientid=" + lsClientId;
            }
            lsExtraParameters += "&startparameter=true";
            // The connection is released only on this normal path. An exception in a query leaves
            // it as it was.
            loDB.Connected = false;
            loDB = null;
            return lsExtraParameters;
        }



        /// <summary>
        /// Returns client_id, sName and deliveriesserver for the clients linked to lsUserId,
        /// ordered by name.
        /// </summary>
        public static DataTable sharedGetDataClients(string lsUserId, string lsConnectionString) {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            // The long timeout and READ UNCOMMITTED apply to this connection only. The isolation
            // level is set back to READ COMMITTED after the query, before disconnecting.
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsUserIdSql = (lsUserId ?? "").Replace("'", "''");

            // Any relation row with this role id sets the flag to 9, which switches the query to
            // all clients.
            int i1KaWachtwoord = 0;
            foreach (DataRow ldrw in loDB.GetDataTable("select * from cus_ClientsRelation where user_id='" + lsUserIdSql + "' and role_id='" + "4918A016-D369-4375-AB13-1C5D0E4A8BC4'", true).Rows) {
                i1KaWachtwoord = 9;
            }
            string sSQL = "";
            // deliveriesserver takes the first sValue named deliveriesserver in cus_pe_General for
            // each client, or null when there is none.
            sSQL = sSQL + "select cus_Clients.client_id, cus_Clients.sName, ";

            //17/9/29 add support for eigen deliveries server per client
            sSQL = sSQL + "(select top(1) [sValue] FROM cus_pe_General where cus_pe_General.client_id=cus_clients.client_id and cus_pe_General.sName='deliveriesserver') [deliveriesserver] ";

            if (i1KaWachtwoord == 9) {
                sSQL = sSQL + "from cus_Clients ";
            } else {
                // One client can have several relation rows for the same user. Grouping by client
                // keeps one row per client.
                sSQL = sSQL + "from cus_ClientsRelation join cus_Clients on cus_Clients.client_id=cus_ClientsRelation.client_id where user_id='" + lsUserIdSql + "' ";
                sSQL = sSQL + "group by cus_Clients.client_id, cus_Clients.sName ";
            }
            sSQL = sSQL + "order by sname ASC ";

            writeToLogFile(sSQL, ClueLogLevel._2_INFO);
            DataTable ldtCustomers = loDB.GetDataTable(sSQL, true);
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            return ldtCustomers;
        }

    }

}
