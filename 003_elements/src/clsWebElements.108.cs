/*
 * Builds HTML fragments for an order's documentation pages: a status timeline with per-lead time
 * totals, a UAT verdict form filled from database lookups and an optional saved text file, and
 * either a recording player or a printable list of step screenshots. Each public method loads the
 * shared menu.xml translation table from lsMapPath\content and passes it by ref to
 * clsString.TranslateItem for every label. Each method returns its markup as one string. Paths
 * built from client, order or release values are checked with IsPathWithinFolder before files
 * under them are read. Only the verdict method opens its own clsDB connection: it reads with READ
 * UNCOMMITTED and switches back to READ COMMITTED before disconnecting.
 */
using WelraNex;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Windows.Forms;
using static System.Net.Mime.MediaTypeNames;
using System.IO.Compression;
using Newtonsoft.Json;
using System.Security.AccessControl;
using System.Drawing;
using static System.Net.WebRequestMethods;
using File = System.IO.File;
using System.Drawing.Imaging;
using System.Security;
using System.Net.Http.Headers;
using System.Net;
using Image = System.Drawing.Image;
using System.IO.Pipes;

namespace elements
{    
    public partial class clsWebElements
    {
        /// <summary>
        /// Renders the timeline in three parts: a two-row bar table whose cell widths follow each
        /// row's percent, a detail table of every phase in start order, and a summary of real
        /// working minutes grouped by lead. loDataTable must supply datestart, orderstatus,
        /// minutes, workingminutes, realworkingminutes, percent, sla, slaresult, color and lead.
        /// The unboxing casts below throw unless percent is stored as double and minutes,
        /// workingminutes and realworkingminutes as Int64.
        /// </summary>
        public static string documentationGetHTMLTimeline(DataTable loDataTable, DataTable loOrderClientMetaTable, DataTable lodocumentationStatusTable, string lsOrderId, string lsClientId, string lsHardSLACut, string lsProviderName, string lsCustomerName, string lsUserId, string lsShopRoleId, string lsLanguage, int liHeight, bool lbPrinterFriendly, string lsApplicationPath, string lsMapPath)
        {
            // get menu.xml to translate the field names  
            DataTable fentatiaMenuTranslateDataTable = new DataTable();
            // A missing or unreadable menu.xml leaves the translation table empty instead of
            // failing the page.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loMenuDataSet = new DataSet();
                    loMenuDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Only the second table of the DataSet read from menu.xml is kept; Copy
                    // detaches it from loMenuDataSet.
                    fentatiaMenuTranslateDataTable = loMenuDataSet.Tables[1].Copy();
                }
                catch { }
            }

            // get menu.xml to translate the field names  
            DataTable menuTranslateDataTable = new DataTable();
            // IsPathWithinFolder returns false when lsClientId resolves outside the clients
            // folder, for example through '..'; menuTranslateDataTable then stays empty.
            if (IsPathWithinFolder(lsMapPath + "\\FentatiaData\\clients", lsMapPath + "\\FentatiaData\\clients\\" + lsClientId) && File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml"))
            {
                try
                {
                    DataSet loMenuDataSet = new DataSet();
                    loMenuDataSet.ReadXml(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml");
                    menuTranslateDataTable = loMenuDataSet.Tables[1].Copy();
                }
                catch { }
            }

            

            // Set once the hard SLA cut status has been reached in the detail table, so the notice
            // row appears at most once even if several rows carry that status.
            bool lbSLACut = false;
            System.Text.StringBuilder lo1rstRowAsStringBuilder = new System.Text.StringBuilder();
            System.Text.StringBuilder lo2ndRowAsStringBuilder = new System.Text.StringBuilder();
            // Bars are ordered by start time, and orderstatus breaks ties between phases that
            // start at the same moment; the detail table further down sorts by datestart only.
            foreach (DataRow loDataRow in loDataTable.Select("", "datestart asc, orderstatus asc"))
            {
                string lsDurationString = "";
                // A null or non-numeric minutes value makes Convert throw; the cell then shows no
                // duration instead of aborting the whole timeline.
                try
                {
                    // 1st line
                    lsDurationString = clsString.GetDurationAsString(System.Convert.ToInt64(loDataRow["minutes"]), clsString.TranslateItem("minute", "global", lsLanguage, ref fentatiaMenuTranslateDataTable), clsString.TranslateItem("minutes", "global", lsLanguage, ref fentatiaMenuTranslateDataTable), clsString.TranslateItem("hour", "global", lsLanguage, ref fentatiaMenuTranslateDataTable), clsString.TranslateItem("hours", "global", lsLanguage, ref fentatiaMenuTranslateDataTable), clsString.TranslateItem("day", "global", lsLanguage, ref fentatiaMenuTranslateDataTable), clsString.TranslateItem("days", "global", lsLanguage, ref fentatiaMenuTranslateDataTable));
                }
                catch
                {

                }
                string lsHelperText = "";
                // If several status rows share the same iOrder, the last row's shelper_status
                // wins; if none match, the tooltip stays empty.
                foreach (DataRow loSHelperRow in lodocumentationStatusTable.Select("iOrder='" + loDataRow["orderstatus"].ToString() + "'"))
                {
                    lsHelperText = loSHelperRow["shelper_status"].ToString();
                }
                // Phases under 10 percent show a single space instead of a duration, so the text
                // does not crowd a narrow cell; the cell width is still set below.
                if ((double)loDataRow["percent"] < 10)
                {
                    lsDurationString = " ";
                }

                int liPercent = 1;

                // Convert.ToInt32 rounds half to even, so 12.5 becomes 12 and 13.5 becomes 14.
                try
                {
                    liPercent = System.Convert.ToInt32((double)loDataRow["percent"]);
                }
                catch
                {

                }
                // Zero or negative results are raised to 1 so every phase keeps a visible cell;
                // for example 0.4 rounds to 0 and becomes 1. A failed conversion already leaves 1.
                if (liPercent < 1)
                {
                    liPercent = 1;
                }

                string lsBorderColor = "#ffffff";
                // An slaresult of '1' draws a red border around the bar; any other value keeps the
                // white border.
                if (loDataRow["slaresult"].ToString() == "1")
                {
                    lsBorderColor = "#ff0000";
                }
                // The row's color value becomes the cell background, and lsHelperText becomes the
                // tooltip of the inner div.
                lo1rstRowAsStringBuilder.AppendLine("<td style='color: #ffffff; background-color: " + loDataRow["color"].ToString() + "; height: 36px; border: 2px solid " + lsBorderColor + "' width='" + liPercent + "%'><div title='" + lsHelperText + "' style='width: 100%; height: 30px; margin-top: 6px;'>&nbsp;" + lsDurationString + "</div></td>");
                // 2nd line
                lsDurationString = "";
                // The label defaults to the translation of 'orderstatus' plus the number, for
                // example key 'orderstatus3'. A client meta row with that same name overrides it,
                // and the last matching row wins.
                lsDurationString = clsString.TranslateItem("orderstatus" + loDataRow["orderstatus"].ToString(), "global", lsLanguage, ref fentatiaMenuTranslateDataTable);
                foreach (DataRow loOrderClientMetaRow in loOrderClientMetaTable.Select("sname='orderstatus" + loDataRow["orderstatus"].ToString() + "'"))
                {
                    lsDurationString = loOrderClientMetaRow["sValue"].ToString();
                }
                // An sla of '-1' shows no limit. Any other value is treated as hours and
                // multiplied by 60 before it is formatted like the minutes column, so an sla of 8
                // is formatted from 480.
                if (loDataRow["sla"].ToString() != "-1")
                {
                    try
                    {
                        lsDurationString = lsDurationString + " (max " + clsString.GetDurationAsString(System.Convert.ToInt64(loDataRow["sla"]) * 60, clsString.TranslateItem("minute", "global", lsLanguage, ref fentatiaMenuTranslateDataTable), clsString.TranslateItem("minutes", "global", lsLanguage, ref fentatiaMenuTranslateDataTable), clsString.TranslateItem("hour", "global", lsLanguage, ref fentatiaMenuTranslateDataTable), clsString.TranslateItem("hours", "global", lsLanguage, ref fentatiaMenuTranslateDataTable), clsString.TranslateItem("day", "global", lsLanguage, ref fentatiaMenuTranslateDataTable), clsString.TranslateItem("days", "global", lsLanguage, ref fentatiaMenuTranslateDataTable)) + ")";
                    }
                    catch { }
                }
                // The tooltip keeps the full label with its SLA suffix even when the visible text
                // is blanked for a narrow phase.
                lsHelperText = lsDurationString;
                // Uses the same under-10-percent rule as the bar row, so a label and its bar are
                // blanked together.
                if ((double)loDataRow["percent"] < 10)
                {
                    lsDurationString = " ";
                }
                lo2ndRowAsStringBuilder.AppendLine("<td width='" + liPercent + "%' style='text-align: center; height: 36px'><div title='" + lsHelperText + "' style='width: 100%; text-align: center; height: 36px'>" + lsDurationString + "</div></td>");
            }
            // Translated once here and reused as the lead text for 'application' rows in the
            // detail table.
            string lsXMLDocumentOwner = clsString.TranslateItem("owner", "global", lsLanguage, ref fentatiaMenuTranslateDataTable);
            long liTotalInMinutes = 0, liTotalInWorkingMinutes = 0;
            // Sums over every row in table order; the (long) unboxing requires Int64 columns.
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                liTotalInMinutes = liTotalInMinutes + (long)loDataRow["minutes"];
                liTotalInWorkingMinutes = liTotalInWorkingMinutes + (long)loDataRow["workingminutes"];
            }

            System.Text.StringBuilder lsReturnStringBuilder = new System.Text.StringBuilder();
            lsReturnStringBuilder.AppendLine("<table style='width: 100%'>");
            lsReturnStringBuilder.AppendLine("<tr style='height: 36px'>");
            // The status-name row built second is emitted above the coloured duration bars built
            // first, so the labels sit on top of the bars.
            lsReturnStringBuilder.AppendLine(lo2ndRowAsStringBuilder.ToString());
            lsReturnStringBuilder.AppendLine("</tr>");
            lsReturnStringBuilder.AppendLine("<tr style='height: 36px'>");
            lsReturnStringBuilder.AppendLine(lo1rstRowAsStringBuilder.ToString());
            lsReturnStringBuilder.AppendLine("</tr>");
            lsReturnStringBuilder.AppendLine("</table>");
            lsReturnStringBuilder.AppendLine("<br />");

            // 1st headline
            string lsRowColor = "";
            // The headline starts grey, and each data row flips the colour before it is written,
            // so the first data row is white and the rows alternate after that.
            lsRowColor = "#eeeeee";
            lsReturnStringBuilder.AppendLine("<table style='width: 100%'>");
            lsReturnStringBuilder.AppendLine("<tr style='height: 36px; background-color: " + lsRowColor + "'>");
            lsReturnStringBuilder.AppendLine("<td>" + clsString.TranslateItem("date", "global", lsLanguage, ref fentatiaMenuTranslateDataTable) + "</td>");
            lsReturnStringBuilder.AppendLine("<td>" + clsString.TranslateItem("weekday", "global", lsLanguage, ref fentatiaMenuTranslateDataTable) + "</td>");
            lsReturnStringBuilder.AppendLine("<td></td>");
            lsReturnStringBuilder.AppendLine("<td>Status</td>");
            lsReturnStringBuilder.AppendLine("<td>" + clsString.TranslateItem("durationeffecting", "global", lsLanguage, ref fentatiaMenuTranslateDataTable) + "</td>");
            lsReturnStringBuilder.AppendLine("<td style='width: 120px;'>" + clsString.TranslateItem("durationbusiness", "global", lsLanguage, ref fentatiaMenuTranslateDataTable) + "</td>");
            lsReturnStringBuilder.AppendLine("<td>" + clsString.TranslateItem("lead", "global", lsLanguage, ref fentatiaMenuTranslateDataTable) + "</td>");
            lsReturnStringBuilder.AppendLine("</tr>");
            foreach (DataRow loDataRow in loDataTable.Select("", "datestart asc"))
            {
                if (lsRowColor == "#eeeeee")
                {
                    lsRowColor = "#ffffff";
                }
                else
                {
                    lsRowColor = "#eeeeee";
                }
                // Convert.ToDateTime throws on a null or unparseable datestart, and that exception
                // is not caught here.
                System.DateTime ldFromDate = System.Convert.ToDateTime(loDataRow["datestart"]);
                lsReturnStringBuilder.AppendLine("<tr style='height: 36px; background-color: " + lsRowColor + "'>");
                lsReturnStringBuilder.AppendLine("<td>" + ldFromDate.ToString("dd.MM.yyyy HH:mm") + "</td>");
                // DayOfWeek converts to 0 for Sunday through 6 for Saturday, so a phase starting
                // on a Monday looks up the key 'weekday1'.
                lsReturnStringBuilder.AppendLine("<td>" + clsString.TranslateItem("weekday" + System.Convert.ToInt32(System.Enum.Parse(typeof(DayOfWeek), ldFromDate.DayOfWeek.ToString())), "global", lsLanguage, ref fentatiaMenuTranslateDataTable) + "</td>");
                // lead
                string lsPicture = "role_" + lsProviderName + ".svg";
                // The icon defaults to role_<lsProviderName>.svg; only the exact leads
                // 'application' and 'customer' get fixed icons.
                if (loDataRow["lead"].ToString() == "application")
                {
                    lsPicture = "role_application.svg";
                }
                if (loDataRow["lead"].ToString() == "customer")
                {
                    lsPicture = "role_customer.svg";
                }
                // The icon's tooltip shows the raw orderstatus number, not the translated label.
                lsReturnStringBuilder.AppendLine("<td><img src='/fragments2/content/images/" + lsPicture + "' style='width: 22px; height: 22px;' title='" + loDataRow["orderstatus"].ToString() + "' /></td>");
                // status
                string lsStatusText = clsString.TranslateItem("orderstatus" + loDataRow["orderstatus"].ToString(), "global", lsLanguage, ref fentatiaMenuTranslateDataTable);
                // Uses the same meta override as the bar labels, so both tables show the same
                // status text.
                foreach (DataRow loOrderClientMetaRow in loOrderClientMetaTable.Select("sname='orderstatus" + loDataRow["orderstatus"].ToString() + "'"))
                {
                    lsStatusText = loOrderClientMetaRow["sValue"].ToString();
                }
                lsReturnStringBuilder.AppendLine("<td>" + lsStatusText + "</td>");
                // effecting duration
                lsReturnStringBuilder.AppendLine("<td>");
                // The tooltip shows the raw minutes and realworkingminutes values next to the
                // formatted duration.
                lsReturnStringBuilder.AppendLine("<div title='" + loDataRow["minutes"].ToString() + " mins (" + loDataRow["realworkingminutes"].ToString() + ")' style='width: 100%;'>");
                try
                {
                    lsReturnStringBuilder.AppendLine(clsString.GetDurationAsString(System.Convert.ToInt64(loDataRow["minutes"]), clsString.TranslateItem("minute", "global", lsLanguage, ref fentatiaMenuTranslateDataTable), clsString.TranslateItem("minutes", "global", lsLanguage, ref fentatiaMenuTranslateDataTable), clsString.TranslateItem("hour", "global", lsLanguage, ref fentatiaMenuTranslateDataTable), clsString.TranslateItem("hours", "global", lsLanguage, ref fentatiaMenuTranslateDataTable), clsString.TranslateItem("day", "global", lsLanguage, ref fentatiaMenuTranslateDataTable), clsString.TranslateItem("days", "global", lsLanguage, ref fentatiaMenuTranslateDataTable)));
                }
                catch
                {

                }
                lsReturnStringBuilder.AppendLine("</div></td>");
                // real business duration
                lsReturnStringBuilder.AppendLine("<td style='text-align: right;'><div title='" + loDataRow["workingminutes"].ToString() + " mins' style='width: 100%;'>" + clsString.getHoursAndMinutesFromMinutes(System.Convert.ToInt64(loDataRow["workingminutes"])) + " h&nbsp;&nbsp;</div></td>");
                string lsDurationString;
                // The lead column shows the translated owner label for 'application',
                // lsCustomerName for 'customer', and the raw lead value for anything else.
                switch (loDataRow["lead"].ToString())
                {
                    case "application": lsDurationString = lsXMLDocumentOwner; break;
                    case "customer": lsDurationString = lsCustomerName; break;
                    default: lsDurationString = loDataRow["lead"].ToString(); break;
                }
                lsReturnStringBuilder.AppendLine("<td>" + lsDurationString + "</td></tr>");
                // An empty lsHardSLACut turns this off. Otherwise the first row whose orderstatus
                // equals it is followed by a full-width notice row spanning all seven columns.
                if (lsHardSLACut != "" && loDataRow["orderstatus"].ToString() == lsHardSLACut)
                {
                    if (!lbSLACut)
                    {
                        if (lsRowColor == "#eeeeee")
                        {
                            lsRowColor = "#ffffff";
                        }
                        else
                        {
                            lsRowColor = "#eeeeee";
                        }
                        lsReturnStringBuilder.AppendLine("<tr style='height: 36px;' ><td style='text-align: center;' colspan='7'>*** SLA Messung ist mit dem ersten UAT Start beendet. ***</td></tr>");
                    }
                    lbSLACut = true;
                }
            }
            lsReturnStringBuilder.AppendLine("</table>");
            lsReturnStringBuilder.AppendLine("<br />");
            // owner, lead, dependend
            long liLeadTotal = 0, liOwnerTotal = 0, liDependentTotal = 0;
            // Real working minutes are split by lead: 'customer' rows go to liLeadTotal,
            // 'application' rows to liOwnerTotal, and every other lead to liDependentTotal.
            foreach (DataRow loDataRow in loDataTable.Select("lead='customer'", ""))
            {
                liLeadTotal = liLeadTotal + (long)loDataRow["realworkingminutes"];
            }
            foreach (DataRow loDataRow in loDataTable.Select("lead='application'", ""))
            {
                liOwnerTotal = liOwnerTotal + (long)loDataRow["realworkingminutes"];
            }
            foreach (DataRow loDataRow in loDataTable.Select("lead<>'application' and lead<>'customer'", ""))
            {
                liDependentTotal = liDependentTotal + (long)loDataRow["realworkingminutes"];
            }
            // For example, 120 minutes led by application, 60 by customer and 30 by any other lead
            // give a total of 210.
            long liTotal = liLeadTotal + liOwnerTotal + liDependentTotal;
            lsReturnStringBuilder.AppendLine("<table style='width: 100%;'>");
            lsReturnStringBuilder.AppendLine("<tr><td style='width: 50%; vertical-align: top;'>");
            lsReturnStringBuilder.AppendLine("<table style='width: 90%;'>");
            // The owner row. The day count comes from the same minutes, with 8 and 17 passed as
            // the other arguments; these match the office-hours text printed beside the table.
            lsReturnStringBuilder.AppendLine("<tr style='height: 36px;'><td>" + clsString.TranslateItem("owner", "global", lsLanguage, ref fentatiaMenuTranslateDataTable) + "</td><td style='text-align: right;'>" + clsString.getHoursAndMinutesFromMinutes(liOwnerTotal) + " h&nbsp;&nbsp;</td><td style='text-align: right;'>(" + clsString.getWorkingDaysFromMinutes(liOwnerTotal, 8, 17).ToString() + " " + clsString.TranslateItem("days", "global", lsLanguage, ref fentatiaMenuTranslateDataTable) + ")</td></tr>");
            // liLeadTotal holds the customer-led minutes, and this row labels it with
            // lsCustomerName.
            lsReturnStringBuilder.AppendLine("<tr style='height: 36px;'><td>" + lsCustomerName + "</td><td style='text-align: right;'>" + clsString.getHoursAndMinutesFromMinutes(liLeadTotal) + " h&nbsp;&nbsp;</td><td style='text-align: right;'>(" + clsString.getWorkingDaysFromMinutes(liLeadTotal, 8, 17).ToString() + " " + clsString.TranslateItem("days", "global", lsLanguage, ref fentatiaMenuTranslateDataTable) + ")</td></tr>");
            // Minutes from any lead other than application or customer appear under
            // lsProviderName.
            lsReturnStringBuilder.AppendLine("<tr style='height: 36px;'><td>" + lsProviderName + "</td><td style='text-align: right;'>" + clsString.getHoursAndMinutesFromMinutes(liDependentTotal) + " h&nbsp;&nbsp;</td><td style='text-align: right;'>(" + clsString.getWorkingDaysFromMinutes(liDependentTotal, 8, 17).ToString() + " " + clsString.TranslateItem("days", "global", lsLanguage, ref fentatiaMenuTranslateDataTable) + ")</td></tr>");
            lsReturnStringBuilder.AppendLine("<tr style='height: 36px;'><td>Total</td><td style='text-align: right;'>" + clsString.getHoursAndMinutesFromMinutes(liTotal) + " h&nbsp;&nbsp;</td><td style='text-align: right;'>(" + clsString.getWorkingDaysFromMinutes(liTotal, 8, 17).ToString() + " " + clsString.TranslateItem("days", "global", lsLanguage, ref fentatiaMenuTranslateDataTable) + ")</td></tr>");
            lsReturnStringBuilder.AppendLine("</table>");
            lsReturnStringBuilder.AppendLine("</td><td style='width: 50%; vertical-align: top;'>");
            lsReturnStringBuilder.AppendLine("Office hours: 08:00 - 17:00 <br />");

            // Info
            if (lsShopRoleId == "a753c113-4eef-4f7e-bd55-1922f8ab91a9")
            {
                // Only this one shop role gets the 'Add exception' button. Its onclick passes
                // client id, order id and language as an entity-quoted JSON string to the
                // orderAddTimelineDialog dialog, with 'refreshpage' as the last argument.
                lsReturnStringBuilder.AppendLine("<div class='divButtonLong' onclick='jsoncommondialog(event,&quot;{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"orderAddTimelineDialog\",\"refreshpage\")' >Add exception</div>");
            }
            lsReturnStringBuilder.AppendLine("</td></tr>");
            lsReturnStringBuilder.AppendLine("</table>");

            lsReturnStringBuilder.AppendLine("<br />");

            return lsReturnStringBuilder.ToString();
        }
        /// <summary>
        /// Renders the UAT verdict editor for a ticket. It writes a textarea prefilled with any
        /// earlier verdict text. When editing is allowed it adds a compatible / not compatible
        /// drop-down; otherwise it shows the translated final status. The ticket's category type,
        /// target value, UAT test id and release id drive the verdict lookup, and client settings
        /// decide which textarea variant is written.
        /// </summary>
        public static string documentationGetHTMLVerdict(string lsClientId, string lsUserId, string lsTicketId, string lsConnectionString, string lsDeliveriesServer, string lsLanguage, bool lbPrinterFriendly, string lsApplicationPath, string lsMapPath)
        {
            // Doubles single quotes so each value stays inside the quoted SQL literal it is placed
            // in; null becomes an empty string. For example it's becomes it''s.
            string SqlEscape(string lsValue)
            {
                return (lsValue ?? "").Replace("'", "''");
            }

            System.Text.StringBuilder lsReturnStringBuilder = new System.Text.StringBuilder();


            // get menu.xml to translate the field names  
            DataTable fentatiaMenuTranslateDataTable = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loMenuDataSet = new DataSet();
                    loMenuDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    fentatiaMenuTranslateDataTable = loMenuDataSet.Tables[1].Copy();
                }
                catch { }
            }


            // Opens the connection and sets READ UNCOMMITTED for every query below; the matching
            // reset and disconnect happen just before the return.
            clsDB dataDB = new clsDB("");
            dataDB.ConnectionString = lsConnectionString;
            dataDB.TimeOut = 1800;
            dataDB.Connected = true;
            dataDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsReleaseId = "";
            string lsCategoryType = "";
            string lsTargetValue = "";
            string lsUATTestId = "";
            // Reads the ticket's categorytype and targetvalue. The UAT test id comes from ticket
            // meta, and the release id comes from the deploy record whose DeployID equals
            // targetvalue. When a query returns several rows the last one wins, and an unknown
            // ticket leaves all four values empty.
            foreach (DataRow loDataRow in dataDB.GetDataTable("select * from tic_ticket where id='" + SqlEscape(lsTicketId) + "'", true).Rows)
            {
                lsCategoryType = loDataRow["categorytype"].ToString();
                lsTargetValue = loDataRow["targetvalue"].ToString();
                foreach (DataRow loDataRow2 in dataDB.GetDataTable("select * from tic_TicketMeta where ticketId='" + SqlEscape(lsTicketId) + "' and sname='uattestid'", true).Rows)
                {
                    lsUATTestId = loDataRow2["svalue"].ToString();
                }
                foreach (DataRow loDataRow2 in dataDB.GetDataTable("select * from pe_DeployXML where DeployID='" + SqlEscape(lsTargetValue) + "'", true).Rows)
                {
                    lsReleaseId = loDataRow2["releaseid"].ToString();
                }
            }
            // Client-wide settings stored as name/value rows; only allowuatissues and
            // forceuatminlength are read, and the last matching row wins.
            DataTable loGeneralTable = dataDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + SqlEscape(lsClientId) + "'", true);
            string lsAllowUATIssues = "";
            foreach (DataRow loGeneralRow in loGeneralTable.Select("sname='allowuatissues'"))
            {
                lsAllowUATIssues = loGeneralRow["sValue"].ToString();
            }
            string lsForceUATMinLength = "";
            foreach (DataRow loGeneralRow in loGeneralTable.Select("sname='forceuatminlength'"))
            {
                lsForceUATMinLength = loGeneralRow["sValue"].ToString();
            }

            // Check Edit and Spectator and current status
            bool readyOnlyVerdict = false;
            string lsErrorMessage = "";

            // 40: okay
            // 110: okay with issues

            readyOnlyVerdict = false;
            lsErrorMessage = "";
            // Status 40, 110 or 120 locks the verdict and sets the translated text shown instead
            // of the drop-down. Any other status leaves the verdict editable and lsErrorMessage
            // empty.
            foreach (DataRow loDataRow in dataDB.GetDataTable("select * from tic_ticket where id='" + SqlEscape(lsTicketId) + "'", true).Rows)
            {
                writeToLogFile("looking for verdict: " + "select * from tic_ticket where id='" + SqlEscape(lsTicketId) + "'", ClueLogLevel._2_INFO);
                writeToLogFile("found verdict: " + loDataRow["status"].ToString(), ClueLogLevel._2_INFO);
                switch (loDataRow["status"].ToString())
                {
                    case "40":
                        readyOnlyVerdict = true;
                        lsErrorMessage = clsString.TranslateItem("compatible", "global", lsLanguage, ref fentatiaMenuTranslateDataTable);
                        break;
                    case "110":
                        lsErrorMessage = clsString.TranslateItem("compatiblewithissues", "global", lsLanguage, ref fentatiaMenuTranslateDataTable);
                        readyOnlyVerdict = true;
                        break;
                    case "120":
                        lsErrorMessage = clsString.TranslateItem("notcompatible", "global", lsLanguage, ref fentatiaMenuTranslateDataTable);
                        readyOnlyVerdict = true;
                        break;
                }
            }
            // Editing starts allowed and is turned off either by a final ticket status or by the
            // user's role.
            bool lbEditUatVerdict = true;
            if (readyOnlyVerdict)
            {
                lbEditUatVerdict = false;
            }

            string lsClientRoleId = "", lsShopRoleId = "", lsCustomerRoleId = "", lsProviderRoleId = "";
            // The role ids are filled by ref; the two listed shop roles lose edit rights whatever
            // the ticket status.
            clsNextPermission.GetRolesFromDB(lsConnectionString, lsUserId, lsClientId, "", ref lsClientRoleId, ref lsShopRoleId, ref lsCustomerRoleId, ref lsProviderRoleId);
            if (lsShopRoleId == "9dd62cf0-d7c8-4c31-9182-5db8431710cd" || lsShopRoleId == "4cf8508e-118d-44f1-9c46-a8eb05cc3559")
            {
                lbEditUatVerdict = false;
            }

            // The ' disabled ' text is spliced into whichever textarea variant is written below.
            string lsReadOnlyVerdictValue = "";
            if (!lbEditUatVerdict)
            {
                lsReadOnlyVerdictValue = " disabled ";
            }


            // get already entered verdict
            bool lbVerdictFromFile = false;
            string lsVerdict = "";
            try
            {


                // The saved verdict file is named <releaseId>-<categoryType>.txt in the client's
                // customfield folder; release R7 and category uat give R7-uat.txt. Both the client
                // folder and the file must resolve inside their parent folders, or no file is
                // read.
                string lsClientFolder = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId;
                string lsVerdictFile = lsClientFolder + "\\customfield\\" + lsReleaseId + "-" + lsCategoryType + ".txt";
                if (IsPathWithinFolder(lsMapPath + "\\FentatiaData\\clients", lsClientFolder) && IsPathWithinFolder(lsClientFolder + "\\customfield", lsVerdictFile))
                {
                    // A missing file throws, the exception is swallowed, and lsVerdict stays
                    // empty; only non-empty text counts as a saved verdict.
                    lsVerdict = System.IO.File.ReadAllText(lsVerdictFile);
                    if (lsVerdict != "")
                    {
                        lbVerdictFromFile = true;
                    }
                }
            }
            catch { }
            // Selects tickets sharing this ticket's target value and category type, each with its
            // first profileid and uattestid meta values as extra columns.
            DataTable loTicketTable = dataDB.GetDataTable("SELECT *, (SELECT TOP(1) [sValue] FROM [tic_TicketMeta] WHERE [sName]='profileid' AND [ticketid]=[tic_Ticket].[Id]) [profileid], (select top(1) sValue FROM [tic_Ticketmeta] WHERE [sName]='uattestid' AND tic_ticket.id=tic_ticketmeta.ticketid) [testid] FROM [tic_Ticket] WHERE [targetvalue]='" + SqlEscape(lsTargetValue) + "' AND [categorytype]='" + SqlEscape(lsCategoryType) + "'", true);

            try
            {
                // Without a saved file, robot history for the release and UAT test id is read
                // newest first. Both breaks stop after the first row, so only the latest entry is
                // considered, and its message is used only if it is non-empty.
                if (!lbVerdictFromFile)
                {
                    foreach (DataRow loDataRow in loTicketTable.Rows)
                    {
                        foreach (DataRow loDataRow2 in dataDB.GetDataTable("SELECT * FROM [pe_RobotHistory] WHERE [Releaseid]='" + SqlEscape(lsReleaseId) + "' AND [test_id]='" + SqlEscape(lsUATTestId) + "'  ORDER BY [dDateTime] DESC", true).Rows)
                        {
                            if (loDataRow2["sCompatibleMessage"].ToString() != "")
                            {
                                lbVerdictFromFile = false;
                                lsVerdict = loDataRow2["sCompatibleMessage"].ToString();
                                break;
                            }
                            break;
                        }
                    }
                }
            }
            catch
            {

            }
            // lbVerdictFromFile is never set true in the loop above, so without a saved file this
            // lookup by release and sCompatibleTitle always runs. A non-empty newest message here
            // replaces any text found by test id.
            if (!lbVerdictFromFile)
            {
                writeToLogFile("SELECT * FROM [pe_RobotHistory] WHERE [ReleaseId]='" + SqlEscape(lsReleaseId) + "' AND [sCompatibleTitle]='" + SqlEscape(lsCategoryType) + "' ORDER BY [dDateTime] DESC", ClueLogLevel._2_INFO);
                foreach (DataRow loDataRow2 in dataDB.GetDataTable("SELECT * FROM [pe_RobotHistory] WHERE [ReleaseId]='" + SqlEscape(lsReleaseId) + "' AND [sCompatibleTitle]='" + SqlEscape(lsCategoryType) + "' ORDER BY [dDateTime] DESC", true).Rows)
                {
                    if (loDataRow2["sCompatibleMessage"].ToString() != "")
                    {
                        lsVerdict = loDataRow2["sCompatibleMessage"].ToString();
                        break;
                    }
                    break;
                }
            }



            lsReturnStringBuilder.AppendLine("<table width='100%'>");
            lsReturnStringBuilder.AppendLine("    <tr>");
            lsReturnStringBuilder.AppendLine("        <td>");
            lsReturnStringBuilder.AppendLine("");
            // Unless allowuatissues is 'disabled', the textarea has no length rule. When it is
            // disabled and forceuatminlength is 'enabled', the textarea gets needed, regex
            // ^.{10,}$ (ten or more characters on one line) and the uatTextRegex callbacks.
            if (lsAllowUATIssues != "disabled")
            {
                // lsVerdict is placed between the tags unchanged, so the saved or robot text is
                // what the user sees and edits.
                lsReturnStringBuilder.AppendLine("<textarea " + lsReadOnlyVerdictValue + " rows='2' cols='20' class='choseninput' name='verdict' id='MainContent_txtVerdictTest2' class='choseninput' timedevent='input, inputUATKeyFunction, 1000' style='height: 200px; width: 100%;'>" + lsVerdict + "</textarea>");
            }
            else
            {
                if (lsForceUATMinLength == "enabled")
                {
                    lsReturnStringBuilder.AppendLine("<textarea " + lsReadOnlyVerdictValue + "  rows='2' cols='20' class='choseninput' name='verdict' id='MainContent_txtVerdictTest2' class='choseninput' timedevent='input, inputUATKeyFunction, 1000' style='height: 200px; width: 100%;' needed regex='^.{10,}$' regexokfct='uatTextRegex(true)' regexerrorfct='uatTextRegex(false)'>" + lsVerdict + "</textarea>");
                }
                else
                {
                    lsReturnStringBuilder.AppendLine("<textarea " + lsReadOnlyVerdictValue + " rows='2' cols='20' class='choseninput' name='verdict' id='MainContent_txtVerdictTest2' class='choseninput' timedevent='input, inputUATKeyFunction, 1000' style='height: 200px; width: 100%;'>" + lsVerdict + "</textarea>");
                }
            }
            lsReturnStringBuilder.AppendLine("        </td>");
            lsReturnStringBuilder.AppendLine("        <td style='padding-right: 10px; width: 200px; vertical-align: top; text-align: right;'>");
            lsReturnStringBuilder.AppendLine("");
            // When the verdict is locked, the translated status text replaces the drop-down. That
            // text is empty when only the shop role caused the lock.
            if (!lbEditUatVerdict)
            {
                lsReturnStringBuilder.AppendLine(lsErrorMessage);
            }
            else
            {
                lsReturnStringBuilder.AppendLine("<select name=\"MainContent_ddlVerdictTest\" id=\"MainContent_ddlVerdictTest\" class=\"chosen\" data-placeholder=\"" + clsString.TranslateItem("selectanoption", "global", lsLanguage, ref fentatiaMenuTranslateDataTable) + "\" onchange=\"verdictchange()\" style=\"width: 180px; display: none;\">");
                lsReturnStringBuilder.AppendLine("<option value=\"\" color=\"#FFFFFF\"></option>");
                string lsSelectedOption = "";
                // An option is marked selected when lsErrorMessage equals its translated label.
                if (lsErrorMessage == clsString.TranslateItem("compatible", "global", lsLanguage, ref fentatiaMenuTranslateDataTable))
                {
                    lsSelectedOption = " selected ";
                }
                lsReturnStringBuilder.AppendLine("<option " + lsSelectedOption + " value=\"compatible\" color=\"#5AA1DD\">" + clsString.TranslateItem("compatible", "global", lsLanguage, ref fentatiaMenuTranslateDataTable) + "</option>");
                lsSelectedOption = "";
                if (lsErrorMessage == clsString.TranslateItem("notcompatible", "global", lsLanguage, ref fentatiaMenuTranslateDataTable))
                {
                    lsSelectedOption = " selected ";
                }
                // The value submitted for this option is 'not compatible', with a space, unlike
                // its translation key.
                lsReturnStringBuilder.AppendLine("<option " + lsSelectedOption + "value=\"not compatible\" color=\"#F17B00\">" + clsString.TranslateItem("notcompatible", "global", lsLanguage, ref fentatiaMenuTranslateDataTable) + "</option>");
                lsReturnStringBuilder.AppendLine("</select>");
            }
            lsReturnStringBuilder.AppendLine("");
            lsReturnStringBuilder.AppendLine("&nbsp;<br />");

            lsReturnStringBuilder.AppendLine("");
            lsReturnStringBuilder.AppendLine("                                </td>");
            lsReturnStringBuilder.AppendLine("                            </tr>");
            // The send button is written with the disabled attribute and a JSON payload in which
            // clientid, ticketid, language and verdict are empty; only type is set to uat.
            lsReturnStringBuilder.AppendLine("<tr><td>&nbsp;</td><td valign='right' style='float: right;'><div class='divButton' id='btnsendverdict' onclick=\"uatverdictclick(event, &quot;{\\&quot;clientid\\&quot;:\\&quot;\\&quot;,\\&quot;ticketid\\&quot;:\\&quot;\\&quot;,\\&quot;language\\&quot;:\\&quot;\\&quot;,\\&quot;type\\&quot;:\\&quot;uat\\&quot;,\\&quot;verdict\\&quot;:\\&quot;\\&quot;}&quot;)\" style='width: 120px; float: right;' disabled>" + clsString.TranslateItem("send", "global", lsLanguage, ref fentatiaMenuTranslateDataTable) + "</div></td></tr>");
            lsReturnStringBuilder.AppendLine("                        </table>");

            // Restores the default isolation level before closing, reversing the switch made right
            // after connecting.
            dataDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            dataDB.Connected = false;



            return lsReturnStringBuilder.ToString();
        }
        /// <summary>
        /// Renders one of two views from an order's instruction folder. Printer-friendly mode gives
        /// a list of recorded step screenshots with their comments; otherwise it gives the
        /// read-only recording player. It returns an empty string when the client or order path
        /// resolves outside its parent folder.
        /// </summary>
        public static string documentationGetHTMLVideoEdit(string lsClientId, string lsUserId, string lsOrderId, string lsDeliveriesServer, string lsLanguage, bool lbPrinterFriendly, string lsApplicationPath, string lsMapPath)
        {
            System.Text.StringBuilder lsReturnStringBuilder = new System.Text.StringBuilder();

            // get menu.xml to translate the field names  
            DataTable fentatiaMenuTranslateDataTable = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loMenuDataSet = new DataSet();
                    loMenuDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    fentatiaMenuTranslateDataTable = loMenuDataSet.Tables[1].Copy();
                }
                catch { }
            }


            string lsVideoClientFolder = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId;
            // lsOrderId is checked against the client's source folder, so both ids must stay
            // inside their folders before any file below is touched.
            if (!IsPathWithinFolder(lsMapPath + "\\FentatiaData\\clients", lsVideoClientFolder) || !IsPathWithinFolder(lsVideoClientFolder + "\\source", lsVideoClientFolder + "\\source\\" + lsOrderId))
            {
                return lsReturnStringBuilder.ToString();
            }

            // Printer-friendly mode reads recording.highlevel (its first table, one row per step
            // with an id) and optional recording.documentation comments. Any failure is swallowed,
            // and whatever HTML was appended before it is kept.
            if (lbPrinterFriendly)
            {
                try
                {
                    DataSet loMenuDataSet = new DataSet();
                    loMenuDataSet.ReadXml(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\source\\" + lsOrderId + "\\instruction\\recording.highlevel");
                    DataTable loRecordingDataTable = loMenuDataSet.Tables[0].Copy();
                    DataTable loRecordingDocumentationDataTable = new DataTable();
                    loMenuDataSet = new DataSet();
                    try
                    {
                        loMenuDataSet.ReadXml(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\source\\" + lsOrderId + "\\instruction\\recording.documentation");
                        loRecordingDocumentationDataTable = loMenuDataSet.Tables[0].Copy();
                    }
                    catch { }
                    lsReturnStringBuilder.AppendLine("<table style='width: 100%'>");
                    foreach (DataRow loRow in loRecordingDataTable.Rows)
                    {
                        string lsComment = "";
                        try
                        {
                            // The last documentation row with the same id supplies the comment. If
                            // the documentation file failed to load, the empty table has no id
                            // column, so Select throws; the exception is caught and the step gets
                            // no comment.
                            foreach (DataRow loDocRow in loRecordingDocumentationDataTable.Select("id='" + loRow["id"].ToString() + "'"))
                            {
                                lsComment = loDocRow["comment"].ToString();
                            }
                        }
                        catch { }
                        // Each screenshot is linked from lsDeliveriesServer at
                        // instruction/images/pdfImages/<id>.jpg, 60 percent wide, with its comment
                        // beside it.
                        lsReturnStringBuilder.AppendLine("<tr><td style='width: 60%;'><img src='" + lsDeliveriesServer + "/FentatiaData/clients/" + lsClientId + "/source/" + lsOrderId + "/instruction/images/pdfImages/" + loRow["id"].ToString() + ".jpg' style='width: 100%;' /><br /></td><td style='width: 40%; vertical-align: top;'>" + lsComment + "</td></tr>");
                    }
                    lsReturnStringBuilder.AppendLine("</table>");
                    lsReturnStringBuilder.AppendLine("<p>&nbsp;</p>");
                }
                catch { }
            }
            else
            {
                // A recording.xml is moved to recording.capture by a copy followed by a delete. If
                // recording.capture already exists, File.Copy throws, the delete is skipped and
                // both files remain.
                if (File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\source\\" + lsOrderId + "\\instruction\\recording.xml"))
                {
                    try
                    {
                        File.Copy(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\source\\" + lsOrderId + "\\instruction\\recording.xml", lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\source\\" + lsOrderId + "\\instruction\\recording.capture");
                        File.Delete(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\source\\" + lsOrderId + "\\instruction\\recording.xml");
                    }
                    catch { }
                }

                // The command file URL defaults to recording.xml but is replaced by the first
                // *.capture file listed; GetFiles gives no guaranteed order when several exist.
                string xmlPath = lsApplicationPath + "/FentatiaData/clients/" + lsClientId + "/source/" + lsOrderId + "/instruction/recording.xml";
                try
                {
                    DirectoryInfo di = new DirectoryInfo(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\source\\" + lsOrderId + "\\instruction");
                    foreach (var fi in di.GetFiles("*.capture"))
                    {
                        xmlPath = lsApplicationPath + "/FentatiaData/clients/" + lsClientId + "/source/" + lsOrderId + "/instruction/" + fi.Name;
                        break;
                    }
                }
                catch { }
                // The player is emitted only when recording.capture exists; otherwise this branch
                // appends nothing and the method returns an empty string.
                if (File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\source\\" + lsOrderId + "\\instruction\\recording.capture"))
                {
                    lsReturnStringBuilder.AppendLine("<link rel='stylesheet' href='/fragments2/aspwebforms/shop/videoEditIncludes/screenRecorder.css'>    ");
                    lsReturnStringBuilder.AppendLine("<script language='javascript' src='/fragments2/aspwebforms/shop/videoEditIncludes/promise.min.js'></script>");
                    lsReturnStringBuilder.AppendLine("<script language='javascript' src='/fragments2/aspwebforms/shop/videoEditIncludes/db.js'></script>");
                    lsReturnStringBuilder.AppendLine("<script language='javascript' src='/fragments2/aspwebforms/shop/videoEditIncludes/screenRecorder.js'></script>");


                    lsReturnStringBuilder.AppendLine("<script type=\"text/javascript\">");
                    // videoPath and xmlCmdPath are built as URLs from lsApplicationPath with
                    // forward slashes, while the file checks above use lsMapPath with backslashes;
                    // readOnly is fixed to true.
                    lsReturnStringBuilder.AppendLine("var videoPath=\"" + lsApplicationPath + "/FentatiaData/clients/" + lsClientId + "/source/" + lsOrderId + "/instruction/recording.mp4\"");
                    lsReturnStringBuilder.AppendLine("var xmlCmdPath = \"" + xmlPath + "\"");
                    lsReturnStringBuilder.AppendLine("var readOnly = true");
                    lsReturnStringBuilder.AppendLine("</script>");


                    // The onclick and onmouse handlers named in this markup must be defined by
                    // script loaded on the page, such as the files included above.
                    lsReturnStringBuilder.AppendLine("    <center>");
                    lsReturnStringBuilder.AppendLine("        <div id=\"mainContainer\">");
                    lsReturnStringBuilder.AppendLine("            <div id=\"videoDiv\">");
                    lsReturnStringBuilder.AppendLine("                <div id=\"mainVideoDiv\">");
                    lsReturnStringBuilder.AppendLine("                    <video id=\"mainVideo\"></video>");
                    lsReturnStringBuilder.AppendLine("                    <canvas id=\"videoOverlayCan\"></canvas>");
                    lsReturnStringBuilder.AppendLine("                    <div id=\"textInput\"></div>");
                    lsReturnStringBuilder.AppendLine("                </div>");
                    lsReturnStringBuilder.AppendLine("                <div id=\"videoControlsDiv\">");
                    lsReturnStringBuilder.AppendLine("                    <i id=\"vidPlayPause\" class=\"fa fa-play\" onclick=\"videoPlayPause()\"></i>");
                    lsReturnStringBuilder.AppendLine("                    <i id=\"vidPrev\" class=\"fa fa-step-backward\" onclick=\"videoSkipCmd(-1)\"></i>");
                    lsReturnStringBuilder.AppendLine("                    <i id=\"vidNext\" class=\"fa fa-step-forward\" onclick=\"videoSkipCmd(1)\"></i>");
                    lsReturnStringBuilder.AppendLine("                    <div id=\"scrobblerDiv\" class=\"sliderDiv\">");
                    lsReturnStringBuilder.AppendLine("                        <div id=\"scrobblerHandle\" class=\"sliderHandle\" onmousedown=\"scrobblerHandleMouseDown(event)\">0</div>");
                    lsReturnStringBuilder.AppendLine("                    </div>");
                    lsReturnStringBuilder.AppendLine("                    <i id=\"vidFullscreen\" class=\"fa fa-expand\" onclick='enterFullscreen(document.getElementById(\"videoDiv\"))'></i>");
                    lsReturnStringBuilder.AppendLine("                    <div id=\"speedSliderDiv\" class=\"sliderDiv showPlay\" style=\"display:none\">");
                    lsReturnStringBuilder.AppendLine("                        play speed<div id=\"speedSliderHandle\" class=\"sliderHandle\" onmousedown=\"speedHandleMouseDown(event)\">100</div>");
                    lsReturnStringBuilder.AppendLine("                    </div>");
                    lsReturnStringBuilder.AppendLine("                </div>");
                    lsReturnStringBuilder.AppendLine("            </div>");
                    lsReturnStringBuilder.AppendLine("");
                    lsReturnStringBuilder.AppendLine("            <div id=\"guideComplete\">");
                    lsReturnStringBuilder.AppendLine("                <i id=\"readModeBtn\" class=\"fa fa-newspaper-o hidePlay\" onclick=\"readMode()\" style=\"left: 0px;top:-3px;position: absolute;margin: 10px;\"></i>");
                    lsReturnStringBuilder.AppendLine("                <h1 id=\"guideTitle\" class=\"hidePlay\">Guide Title</h1>");
                    lsReturnStringBuilder.AppendLine("                <div id=\"savingDiv\">saving...</div>");
                    lsReturnStringBuilder.AppendLine("                <i class=\"fa fa-print hidePlay\" onclick=\"printGuide()\" style=\"right: 0px; top: -3px; position: absolute; margin: 10px; display: none;\"></i>");
                    lsReturnStringBuilder.AppendLine("                <div id=\"guideProgressDiv\"><div id=\"guideProgress\"></div><div id=\"guideProgressText\">creating screenshots</div></div>");
                    lsReturnStringBuilder.AppendLine("                <div id=\"guideDiv\"></div>");
                    lsReturnStringBuilder.AppendLine("            </div>");
                    lsReturnStringBuilder.AppendLine("        </div>");
                    lsReturnStringBuilder.AppendLine("        <div id=\"dummyContainer\" style=\"height:100vh;\"></div>");
                    lsReturnStringBuilder.AppendLine("    </center>");
                    lsReturnStringBuilder.AppendLine("");
                    lsReturnStringBuilder.AppendLine("    <div id=\"guideVideos\"></div>");
                    lsReturnStringBuilder.AppendLine("    <div id=\"imageEditorDiv\">");
                    lsReturnStringBuilder.AppendLine("        <h1>Crop Image</h1>");
                    lsReturnStringBuilder.AppendLine("        <canvas id=\"imageEditorCan\" onmousedown=\"imageEdMD(event)\" onmousemove=\"imageEdMM(event)\"  onmouseup=\"imageEdMU(event)\"></canvas>");
                    lsReturnStringBuilder.AppendLine("        <div id=\"imageEditorButtons\">");
                    lsReturnStringBuilder.AppendLine("            <button onclick=\"imageEdOkBtn()\">OK</button><button onclick=\"imageEdCancelBtn()\">Cancel</button>");
                    lsReturnStringBuilder.AppendLine("        </div>");
                    lsReturnStringBuilder.AppendLine("        <div id=\"imageEditorSelectDiv\" onmousedown=\"imageEdMD(event)\" onmousemove=\"imageEdMM(event)\"  onmouseup=\"imageEdMU(event)\"></div>");
                    lsReturnStringBuilder.AppendLine("    </div>");
                    lsReturnStringBuilder.AppendLine("");
                    lsReturnStringBuilder.AppendLine("");
                }
            }
            return lsReturnStringBuilder.ToString();
        }

        /// <summary>
        /// Resolves both paths with GetFullPath, which collapses '..' segments, then checks
        /// case-insensitively that the path starts with the base plus one separator. The added
        /// separator stops a sibling such as clients2 from matching the base clients. For example,
        /// base C:\m\clients and path C:\m\clients\..\x resolve to C:\m\x, so the result is false.
        /// </summary>
        private static bool IsPathWithinFolder(string lsBaseFolder, string lsPath)
        {
            try
            {
                string lsFullBase = System.IO.Path.GetFullPath(lsBaseFolder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                return System.IO.Path.GetFullPath(lsPath).StartsWith(lsFullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Null, invalid characters or an overlong path make GetFullPath throw, and such
                // input is treated as outside the folder.
                return false;
            }
        }
    }
}
