/*
 * Helpers that turn documentation group names and order step tables into display settings and HTML
 * fragments. documentationGetGroupTitleAndType maps a raw group name to a translated title, a
 * group type and a pixel height, using clsString.TranslateItem for the known placeholder names.
 * The two form hub methods each render a DataTable of order steps into an HTML table with per-row
 * action buttons, report and mail icons, an optional interruption row, and pause/resume and cancel
 * buttons. Their inline onclick handlers receive JSON text assembled by concatenation. The methods
 * keep no state between calls and work only on their arguments.
 */
using System;
using System.Data;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Security;
using Ionic.Zip;
using Ionic.Zlib;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;



namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns everything through ref parameters rather than a return value, so the caller's
        /// variables are overwritten on every call and loItemTable may be replaced or filled by
        /// TranslateItem. The title and type start as the raw name and the height starts at 200,
        /// and the switch below then changes them. For example, "%screenrec%" keeps type
        /// "%screenrec%", gets the translated title and height 1200, while "Details" with 5 fields
        /// gets type "", title "Details" and height 190.
        /// </summary>
        public static void documentationGetGroupTitleAndType(String lsOriginalGroupName, int liFieldCount, ref String lsGroupTitle, ref String lsGroupType, ref int liGroupHeight, ref DataTable loItemTable, String lsLanguage)
        {
            liGroupHeight = 200;
            lsGroupTitle = lsOriginalGroupName;
            lsGroupType = lsOriginalGroupName;

            // Only names beginning with "%" count as placeholder groups, so any other name leaves
            // the group type empty. Callers can therefore test the type against "" to tell
            // ordinary field groups from placeholder groups.
            if (!lsGroupType.StartsWith("%"))
            {
                lsGroupType = "";
            }
            // The height grows with the field count only for ordinary groups with more than 3
            // fields, at 38 pixels per field, so 4 fields give 152 and 10 give 380. Groups with 3
            // or fewer fields, and every placeholder group, keep 200 unless a case below sets its
            // own height.
            if (lsGroupType == "" && liFieldCount > 3)
            {
                liGroupHeight = liFieldCount * 38;
            }

            // The switch tests the title, which at this point still equals the original name, and
            // compares exactly, so case or spacing differences fall through to the default. A
            // placeholder that has no case here, such as "%other%", keeps its raw text as the
            // title.
            switch (lsGroupTitle)
            {
                case "%timeline%":
                    // Every case has the same pattern: a translation key plus a section name (this
                    // one "fastwrapper", the others "global"), and a null result becomes "" so the
                    // title is never null.
                    lsGroupTitle = clsString.TranslateItem("slatimeline", "fastwrapper", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%docuwizard%":
                    // This case and the formhub, intunedeploy and screenrec cases also replace the
                    // default height of 200 with a fixed value that overrides the field count
                    // rule.
                    lsGroupTitle = clsString.TranslateItem("docuwizard", "global", lsLanguage, ref loItemTable) ?? ""; liGroupHeight = 80;
                    break;
                case "%complexity%":
                    lsGroupTitle = clsString.TranslateItem("complexity", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%attachement%":
                    lsGroupTitle = clsString.TranslateItem("attachements", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%log%":
                    lsGroupTitle = clsString.TranslateItem("modulelog", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%packageinfo%":
                    lsGroupTitle = clsString.TranslateItem("modulepackageinfo", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%snapshotverdict%":
                    lsGroupTitle = clsString.TranslateItem("modulesnapshotverdict", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%snapshotmeta%":
                    lsGroupTitle = clsString.TranslateItem("modulesnapshotmeta", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%snapshotfiles%":
                    lsGroupTitle = clsString.TranslateItem("modulesnapshotfiles", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%snapshotregistry%":
                    lsGroupTitle = clsString.TranslateItem("modulesnapshotregistry", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%snapshotsignatures%":
                    lsGroupTitle = clsString.TranslateItem("modulesnapshotsignatures", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%snapshotlogs%":
                    lsGroupTitle = clsString.TranslateItem("modulesnapshotlogs", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%snapshotapplications%":
                    lsGroupTitle = clsString.TranslateItem("modulesnapshotapplications", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%snapshotnetwork%":
                    lsGroupTitle = clsString.TranslateItem("modulesnapshotnetwork", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%snapshoteventvwr%":
                    lsGroupTitle = clsString.TranslateItem("modulesnapshoteventvwr", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%xmldocu%":
                    lsGroupTitle = clsString.TranslateItem("modulexmldocu", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%testchk%":
                    lsGroupTitle = clsString.TranslateItem("moduletestcenterchecks", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%testhead%":
                    lsGroupTitle = clsString.TranslateItem("moduletesthead", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%checksum%":
                    lsGroupTitle = clsString.TranslateItem("modulechecksum", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%firewall%":
                    lsGroupTitle = clsString.TranslateItem("modulefirewall", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%applocker%":
                    lsGroupTitle = clsString.TranslateItem("moduleapplocker", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%formhub%":
                    lsGroupTitle = clsString.TranslateItem("moduleformhub", "global", lsLanguage, ref loItemTable) ?? ""; liGroupHeight = 300;
                    break;
                case "%genfields%":
                    // The translated text is overwritten straight away, so this group always ends
                    // up with the fixed title "Installation" whatever the language; the
                    // TranslateItem call still runs and can still change loItemTable.
                    lsGroupTitle = clsString.TranslateItem("modulegenfields", "global", lsLanguage, ref loItemTable) ?? ""; lsGroupTitle = "Installation";
                    break;
                case "%orderlogo%":
                    lsGroupTitle = clsString.TranslateItem("moduleorderlogo", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%verdictleadtester%":
                    lsGroupTitle = clsString.TranslateItem("moduleverdictleadtester", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%verdictengineer%":
                    lsGroupTitle = clsString.TranslateItem("moduleverdictengineer", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%verdictapplicationowner%":
                    lsGroupTitle = clsString.TranslateItem("moduleverdictapplicationowner", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%verdictsecurityteam%":
                    lsGroupTitle = clsString.TranslateItem("moduleverdictsecurityteam", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%verdictdeployer%":
                    lsGroupTitle = clsString.TranslateItem("moduleverdictdeployer", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%docuhead%":
                    lsGroupTitle = clsString.TranslateItem("moduledocuheader", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%uathead%":
                    lsGroupTitle = clsString.TranslateItem("moduleuathead", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%intunedeploy%":
                    lsGroupTitle = clsString.TranslateItem("moduleintunedeploy", "global", lsLanguage, ref loItemTable) ?? ""; liGroupHeight = 900;
                    break;
                case "%prereq%":
                    lsGroupTitle = clsString.TranslateItem("moduleprerequisites", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%verdict%":
                    lsGroupTitle = clsString.TranslateItem("moduleverdict", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%screenrec%":
                    lsGroupTitle = clsString.TranslateItem("modulescreenrecorder", "global", lsLanguage, ref loItemTable) ?? ""; liGroupHeight = 1200;
                    break;
                case "%pdfviewer%":
                    lsGroupTitle = clsString.TranslateItem("modulepdfviewer", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                case "%extensions%":
                    lsGroupTitle = clsString.TranslateItem("moduleextensions", "global", lsLanguage, ref loItemTable) ?? "";
                    break;
                // Names with no matching case keep the title, type and height set above.
                default:
                    break;
            }
        }

        /// <summary>
        /// Builds the HTML table for the order steps in loDataTable, sorted by its "order" column,
        /// and returns it as one string. Each row must have the columns title, startdate, enddate,
        /// comment, buttonaction, url, category, mailtemplate and ticketid; the buttonaction cases
        /// also read from, to, noform, deployid and buttontitle. A missing column makes the DataRow
        /// indexer throw, and because that happens inside the loop the exception reaches the
        /// caller. lsApplicationPath has no effect on the output.
        /// </summary>
        public static String documentationGetHTMLFormHub(DataTable loDataTable, String lsClientId, String lsOrderId, String lsUserId, String lsLanguage, String lsApplicationPath, String lsMapPath)
        {
            // Reads menu.xml under lsMapPath when the file exists and keeps a copy of the second
            // table of the DataSet it produces. A read failure, or a file with fewer than two
            // tables, is swallowed and leaves an empty table.
            DataTable loStoreTable = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataset = new DataSet();
                    loDataset.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loStoreTable = loDataset.Tables[1].Copy();
                }
                catch
                {
                }
            }

            // The interruption state starts off cleared. It is set only when a row carries an
            // interruption whose date is not yet in the past, or whose date cannot be parsed.
            Boolean lbInterrupted = false;
            String lsInterruptComment = "";
            String lsInterruptUntil = "";
            try
            {
                // Only the first row with a non-empty interruptedrole is used. The whole block
                // sits in a try, so a table without the interruptedrole column silently counts as
                // not interrupted here.
                DataRow[] loInterruptRows = loDataTable.Select("interruptedrole<>''");
                if (loDataTable.Select("interruptedrole<>''").Length > 0)
                {
                    lbInterrupted = true;
                    try
                    {
                        // Convert.ToDateTime parses with the current culture, and the date is
                        // shown back as day.month.year. If parsing fails the catch keeps
                        // lbInterrupted true and lsInterruptUntil stays "", so the interruption
                        // row appears with an empty date cell.
                        DateTime ldDateTime = Convert.ToDateTime(loInterruptRows[0]["interrupteddate"].ToString());
                        lsInterruptUntil = ldDateTime.ToString("dd.MM.yyyy");
                        // An interruption whose date is already earlier than now is treated as
                        // ended. For example, an interrupteddate one day in the past clears the
                        // flag, so neither the red row nor the resume button appears.
                        if (ldDateTime < DateTime.Now)
                        {
                            lbInterrupted = false;
                        }
                    }
                    catch
                    {

                    }
                    // The comment is read only for an interruption that is still active; an
                    // expired one leaves lsInterruptComment empty.
                    if (lbInterrupted)
                    {
                        lsInterruptComment = loInterruptRows[0]["interruptedcomment"].ToString();
                        String lsInterruptRole = loInterruptRows[0]["interruptedrole"].ToString();
                    }
                }
            }
            catch
            {
            }

            // Starts empty so that the first toggle below produces #eeeeee. Rows then alternate
            // #eeeeee, #ffffff, #eeeeee and so on, in sorted order.
            String lsAlternatingRow = "";

            StringBuilder lsbDocumentContent = new StringBuilder();
            // Writes the header row with fixed German labels; these labels are not passed through
            // the translation used elsewhere in this class.
            lsbDocumentContent.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            lsbDocumentContent.AppendLine("<tr style='height: 36px;'>");
            lsbDocumentContent.AppendLine("<td><b>Bericht</b></td>");
            lsbDocumentContent.AppendLine("<td><b>Startdatum</b></td>");
            lsbDocumentContent.AppendLine("<td><b>Erledigungsdatum</b></td>");
            lsbDocumentContent.AppendLine("<td><b>Ergebnis</b></td>");
            lsbDocumentContent.AppendLine("<td></td>");
            lsbDocumentContent.AppendLine("<td style='width: 36px;'></div>");
            lsbDocumentContent.AppendLine("</tr>");

            // An empty filter selects every row, and the sort string orders them by the "order"
            // column ascending. Rows are not filtered, so interruption rows are also rendered as
            // normal steps.
            foreach (DataRow loDataRow in loDataTable.Select("", "order asc"))
            {
                if (lsAlternatingRow == "#eeeeee")
                {
                    lsAlternatingRow = "#ffffff";
                }
                else
                {
                    lsAlternatingRow = "#eeeeee";
                }
                lsbDocumentContent.AppendLine("<tr style='height: 36px; background-color: "+lsAlternatingRow+"'>");
                // The title and comment texts are HTML encoded, while the date texts below are
                // written as they come.
                lsbDocumentContent.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["title"].ToString()) + "</td>");

                // The exact text "01.01.2000" in either date column produces an empty cell instead
                // of the date; any other text, including "", is written unchanged.
                if (loDataRow["startdate"].ToString() != "01.01.2000")
                {
                    lsbDocumentContent.AppendLine("<td>" + loDataRow["startdate"].ToString() + "</td>");
                }
                else
                {
                    lsbDocumentContent.AppendLine("<td></td>");
                }
                if (loDataRow["enddate"].ToString() != "01.01.2000")
                {
                    lsbDocumentContent.AppendLine("<td>" + loDataRow["enddate"].ToString() + "</td>");
                }
                else
                {
                    lsbDocumentContent.AppendLine("<td></td>");
                }

                lsbDocumentContent.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["comment"].ToString()) + "</td>");

                // buttonaction chooses which button, if any, goes into the second of the two
                // button cells; the 90 pixel cell before it stays empty in this method. Unknown
                // actions and an empty action both produce the same two empty cells.
                if (loDataRow["buttonaction"].ToString() != "")
                {
                    switch (loDataRow["buttonaction"].ToString())
                    {
                        case "statuschange":
                            // The onclick argument is a JavaScript string literal holding escaped
                            // JSON, so after parsing in the browser it reads
                            // {"clientid":"...","orderid":"...",...}. The step's from and to
                            // values are passed with the order, and the dialog name comes as the
                            // second argument.
                            lsbDocumentContent.AppendLine("<td style='width: 90px;'></td><td><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"from\\\":\\\"" + loDataRow["from"].ToString() + "\\\",\\\"to\\\":\\\"" + loDataRow["to"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"requestMoveStatusDialog\",true)'  class='divButtonMedium'>" + loDataRow["buttontitle"].ToString() + "</div></td>");
                            break;
                        case "ticketchange":
                            // A noform value of exactly "true" adds "autosuccess":"true" to the
                            // payload. Both branches otherwise send the same ticket, category,
                            // order and deploy ids, with multi false and sendmail and
                            // autogeneratepackage true.
                            if (loDataRow["noform"].ToString()=="true")
                                lsbDocumentContent.AppendLine("<td style='width: 90px;'></td><td><div onclick='ticketpropertyclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + loDataRow["ticketid"].ToString() + "\\\",\\\"proposedtickettype\\\":\\\"" + loDataRow["category"].ToString() + "\\\",\\\"proposedorderid\\\":\\\"" + lsOrderId + "\\\",\\\"proposeddeployid\\\":\\\"" + loDataRow["deployid"].ToString() + "\\\",\\\"multi\\\":\\\"false\\\",\\\"sendmail\\\": \\\"true\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\",\\\"autogeneratepackage\\\":\\\"true\\\",\\\"autosuccess\\\":\\\"true\\\"}\")'  class='divButtonMedium'>" + loDataRow["buttontitle"].ToString() + "</div></td>");
                            else
                                lsbDocumentContent.AppendLine("<td style='width: 90px;'></td><td><div onclick='ticketpropertyclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + loDataRow["ticketid"].ToString() + "\\\",\\\"proposedtickettype\\\":\\\"" + loDataRow["category"].ToString() + "\\\",\\\"proposedorderid\\\":\\\"" + lsOrderId + "\\\",\\\"proposeddeployid\\\":\\\"" + loDataRow["deployid"].ToString() + "\\\",\\\"multi\\\":\\\"false\\\",\\\"sendmail\\\": \\\"true\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\",\\\"autogeneratepackage\\\":\\\"true\\\"}\")'  class='divButtonMedium'>" + loDataRow["buttontitle"].ToString() + "</div></td>");
                            break;
                        case "ticketreset":
                            // The reset payload carries only the client, ticket and language, with
                            // no order id.
                            lsbDocumentContent.AppendLine("<td style='width: 90px;'></td><td><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + loDataRow["ticketid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"requestResetTicketDialog\",true)'  class='divButtonMedium'>" + loDataRow["buttontitle"].ToString() + "</div></td>");
                            break;
                        default:
                            lsbDocumentContent.AppendLine("<td style='width: 90px;'></td><td></td>");
                            break;
                    }
                }
                else
                {
                    lsbDocumentContent.AppendLine("<td style='width: 90px;'></td><td></td>");
                }

                lsbDocumentContent.AppendLine("<td style='width: 36px;'>");
                // The report icon link appears only when url is non-empty; the cell itself is
                // always written, which keeps the column count the same across rows.
                if (loDataRow["url"].ToString() != "")
                {
                    // Blue is the default icon for any category not listed, such as "integration".
                    // Both "other" and "pilot" map to the gray icon.
                    String lsColor = "report_blue_success.svg";
                    switch (loDataRow["category"].ToString())
                    {
                        case "sat":
                            lsColor = "report_yellow_success.svg"; break;
                        case "uat":
                            lsColor = "report_orange_success.svg"; break;
                        case "other":
                            lsColor = "report_gray_success.svg"; break;
                        case "deployment":
                            lsColor = "report_pink_success.svg"; break;
                        case "pilot":
                            lsColor = "report_gray_success.svg"; break;
                        default:
                            break;
                    }
                    // The url and category go through HtmlAttributeEncode because they sit inside
                    // single-quoted attributes, and the category is also copied onto the button as
                    // a custom category attribute.
                    lsbDocumentContent.AppendLine("<a href='" + HttpUtility.HtmlAttributeEncode(loDataRow["url"].ToString()) + "'><div class='divButton' category='" + HttpUtility.HtmlAttributeEncode(loDataRow["category"].ToString()) + "'><img src='/fragments2/Content/images/" + lsColor + "' style='width: 22px; height: 22px;' /></div></a>");

                }
                lsbDocumentContent.AppendLine("</td>");
                lsbDocumentContent.AppendLine("<td style='width: 36px;'>");
                // The mail button depends only on mailtemplate here; the XEOL variant also
                // requires a buttonaction.
                if (loDataRow["mailtemplate"].ToString() != "")
                {
                    // Unlike the other handlers, this one passes a JavaScript template literal in
                    // backticks, so the JSON inside uses plain, unescaped double quotes. profileid
                    // is always sent as an empty string.
                    lsbDocumentContent.AppendLine("<div class='divButton' onclick='sendmail(event,`{\"clientid\":\"" + lsClientId + "\",\"ticketid\":\"" + loDataRow["ticketid"].ToString() + "\",\"mailtemplate\":\"" + loDataRow["mailtemplate"].ToString() + "\",\"profileid\":\"\",\"language\":\"" + lsLanguage + "\"}`)'><img src='/fragments2/content/images/mail.svg' style='width: 22px; height: 22px;' /></div>");
                }
                lsbDocumentContent.AppendLine("</td>");
                lsbDocumentContent.AppendLine("</tr>");


            }
            // The interruption row comes after all step rows, highlighted in red, with the encoded
            // comment spread over four columns and the until date in its own cell.
            if (lbInterrupted)
            {
                lsbDocumentContent.AppendLine("<tr style='height: 36px; background-color: #fcc;'><td>Unterbrochen</td><td colspan='4'>" + HttpUtility.HtmlEncode(lsInterruptComment) + "</td><td>" + lsInterruptUntil + "</td><td></td></tr>");
            }
            lsbDocumentContent.AppendLine("</table>");

            lsbDocumentContent.AppendLine("<p>&nbsp;</p>");

            // Only one of the two long buttons appears: resume while an interruption is active,
            // and pause otherwise. Both call orderlogdialogclick with the same payload apart from
            // the action value.
            lsbDocumentContent.AppendLine("<table><tr><td>");
            if (lbInterrupted)
            {
                lsbDocumentContent.AppendLine("<div class='divButtonLong' onclick='orderlogdialogclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\",\\\"action\\\":\\\"resume\\\"}\")' >Unterbrechung aufheben</div>");
            }
            else
            {
                lsbDocumentContent.AppendLine("<div class='divButtonLong' onclick='orderlogdialogclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\",\\\"action\\\":\\\"pause\\\"}\")' >Bestellung unterbrechen</div>");
            }

            lsbDocumentContent.AppendLine("</td>");
            // The cancel button is always rendered, whatever the interruption state, and passes
            // true as the third argument to jsoncommondialog.
            lsbDocumentContent.AppendLine("<td><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"orderCancelDialog\",true)' class=\"divButtonLong\">Bestellung abbrechen</div></td>");
            lsbDocumentContent.AppendLine("</tr></table>");
            lsbDocumentContent.AppendLine("<p>&nbsp;</p>");

            // The returned string ends with a newline and a non-breaking-space paragraph after the
            // button table, because AppendLine adds a line break after every fragment.
            return lsbDocumentContent.ToString();
        }

        /// <summary>
        /// Renders the same kind of step table as documentationGetHTMLFormHub, but with an extra
        /// responsible column, duedate and result columns in place of enddate and comment, and a
        /// different set of button actions. Rows must have title, responsible, startdate, duedate,
        /// result, buttonaction, url, category, mailtemplate and ticketid; realorderstatus is also
        /// needed when buttonaction is empty, and the default action reads deployid and
        /// buttontitle.
        /// </summary>
        public static String documentationGetHTMLFormHubXEOL(DataTable loDataTable, String lsClientId, String lsOrderId, String lsUserId, String lsLanguage, String lsApplicationPath, String lsMapPath)
        {
            DataTable loStoreTable = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataset = new DataSet();
                    loDataset.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loStoreTable = loDataset.Tables[1].Copy();
                }
                catch
                {
                }
            }

            Boolean lbInterrupted = false;
            String lsInterruptComment = "";
            String lsInterruptUntil = "";
            // There is no outer try around this block, so a table without an interruptedrole
            // column makes Select throw to the caller. Otherwise the first matching row is used
            // and dates are parsed and checked the same way as in the hub method above.
            DataRow[] loInterruptRows = loDataTable.Select("interruptedrole<>''");
            if (loDataTable.Select("interruptedrole<>''").Length > 0)
            {
                lbInterrupted = true;
                try
                {
                    // An unparsable interrupteddate leaves the order marked as interrupted with an
                    // empty until date. A date earlier than now clears the flag.
                    DateTime ldDateTime = Convert.ToDateTime(loInterruptRows[0]["interrupteddate"].ToString());
                    lsInterruptUntil = ldDateTime.ToString("dd.MM.yyyy");
                    if (ldDateTime < DateTime.Now)
                    {
                        lbInterrupted = false;
                    }
                }
                catch
                {

                }
                if (lbInterrupted)
                {
                    lsInterruptComment = loInterruptRows[0]["interruptedcomment"].ToString();
                    String lsInterruptRole = loInterruptRows[0]["interruptedrole"].ToString();
                }
            }


            String lsAlternatingRow = "";

            StringBuilder lsbDocumentContent = new StringBuilder();
            lsbDocumentContent.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            lsbDocumentContent.AppendLine("<tr style='height: 36px;'>");
            lsbDocumentContent.AppendLine("<td><b>Bericht</b></td>");
            lsbDocumentContent.AppendLine("<td><b>Verantwortlich</b></td>");
            lsbDocumentContent.AppendLine("<td><b>Startdatum</b></td>");
            lsbDocumentContent.AppendLine("<td><b>Erledigungsdatum</b></td>");
            lsbDocumentContent.AppendLine("<td><b>Ergebnis</b></td>");
            lsbDocumentContent.AppendLine("<td></td>");
            lsbDocumentContent.AppendLine("<td style='width: 36px;'></div>");
            lsbDocumentContent.AppendLine("</tr>");

            // Selects every row and sorts by "order" ascending, with alternating colours starting
            // at #eeeeee.
            foreach (DataRow loDataRow in loDataTable.Select("", "order asc"))
            {
                if (lsAlternatingRow == "#eeeeee")
                {
                    lsAlternatingRow = "#ffffff";
                }
                else
                {
                    lsAlternatingRow = "#eeeeee";
                }
                lsbDocumentContent.AppendLine("<tr style='height: 36px; background-color: " + lsAlternatingRow + "'>");
                lsbDocumentContent.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["title"].ToString()) + "</td>");
                lsbDocumentContent.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["responsible"].ToString()) + "</td>");
                // Both date columns are written as they come, without the "01.01.2000" blanking
                // used in the hub method above and without HTML encoding.
                lsbDocumentContent.AppendLine("<td>" + loDataRow["startdate"].ToString() + "</td>");
                lsbDocumentContent.AppendLine("<td>" + loDataRow["duedate"].ToString() + "</td>");
                lsbDocumentContent.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["result"].ToString()) + "</td>");

                // A non-empty buttonaction always produces two cells: an optional Reset button in
                // the 90 pixel cell and the main action button after it. An empty action instead
                // writes an empty cell followed by a cell carrying the row's realorderstatus in a
                // status attribute.
                if (loDataRow["buttonaction"].ToString() != "")
                {

                    switch (loDataRow["buttonaction"].ToString())
                    {
                        // statusmove and orderreset both pass false as the third argument to
                        // jsoncommondialog, where the hub method passes true. statusmove sends
                        // only the client, order and language.
                        case "statusmove":
                            lsbDocumentContent.AppendLine("<td style='width: 90px;'></td><td><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"requestMoveStatusDialog\",false)'  class='divButtonMedium'>" + loDataRow["buttontitle"].ToString() + "</div></td>");
                            break;
                        case "orderreset":
                            // orderreset sends the row's ticketid together with the ticket reset
                            // dialog name.
                            lsbDocumentContent.AppendLine("<td style='width: 90px;'></td><td><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + loDataRow["ticketid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"requestResetTicketDialog\",false)'  class='divButtonMedium'>" + loDataRow["buttontitle"].ToString() + "</div></td>");
                            break;
                        default:
                            // Any other non-empty action is treated as a ticket action. With no
                            // ticketid yet, it offers only the ticket property button, which sends
                            // an empty ticketid so the ticket can be created from the proposed
                            // type, order and deploy ids.
                            if (loDataRow["ticketid"].ToString() == "")
                            {
                                // Only the integration and sat categories add
                                // "autogeneratepackage":"true" to the payload; for example, a uat
                                // step without a ticket gets the same payload without that flag.
                                if (loDataRow["category"].ToString() == "integration" || loDataRow["category"].ToString() == "sat")
                                {
                                    lsbDocumentContent.AppendLine("<td style='width: 90px;'></td><td><div onclick='ticketpropertyclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + loDataRow["ticketid"].ToString() + "\\\",\\\"proposedtickettype\\\":\\\"" + loDataRow["category"].ToString() + "\\\",\\\"proposedorderid\\\":\\\"" + lsOrderId + "\\\",\\\"proposeddeployid\\\":\\\"" + loDataRow["deployid"].ToString() + "\\\",\\\"multi\\\":\\\"false\\\",\\\"sendmail\\\": \\\"true\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\",\\\"autogeneratepackage\\\":\\\"true\\\"}\")'  class='divButtonMedium'>" + loDataRow["buttontitle"].ToString() + "</div></td>");
                                }
                                else
                                {
                                    lsbDocumentContent.AppendLine("<td style='width: 90px;'></td><td><div onclick='ticketpropertyclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + loDataRow["ticketid"].ToString() + "\\\",\\\"proposedtickettype\\\":\\\"" + loDataRow["category"].ToString() + "\\\",\\\"proposedorderid\\\":\\\"" + lsOrderId + "\\\",\\\"proposeddeployid\\\":\\\"" + loDataRow["deployid"].ToString() + "\\\",\\\"multi\\\":\\\"false\\\",\\\"sendmail\\\": \\\"true\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")'  class='divButtonMedium'>" + loDataRow["buttontitle"].ToString() + "</div></td>");
                                }
                            }
                            else
                            {
                                // A row that already has a ticket gets a fixed "Reset" button in
                                // the 90 pixel cell, opening the reset dialog for that ticket,
                                // next to the usual property button labelled with buttontitle.
                                lsbDocumentContent.AppendLine("<td style='width: 90px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + loDataRow["ticketid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"requestResetTicketDialog\",false)'  class='divButtonMedium'>Reset</div></td><td><div onclick='ticketpropertyclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + loDataRow["ticketid"].ToString() + "\\\",\\\"proposedtickettype\\\":\\\"" + loDataRow["category"].ToString() + "\\\",\\\"proposedorderid\\\":\\\"" + lsOrderId + "\\\",\\\"proposeddeployid\\\":\\\"" + loDataRow["deployid"].ToString() + "\\\",\\\"multi\\\":\\\"false\\\",\\\"sendmail\\\": \\\"true\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")'  class='divButtonMedium'>" + loDataRow["buttontitle"].ToString() + "</div></td>");
                            }
                            break;
                    }
                }
                else
                {
                    // The status attribute holds the raw realorderstatus text with no visible
                    // content, so any use of it has to read the attribute itself.
                    lsbDocumentContent.AppendLine("<td></td><td status='" + loDataRow["realorderstatus"].ToString() + "'></td>");
                }

                lsbDocumentContent.AppendLine("<td style='width: 36px;'>");
                if (loDataRow["url"].ToString() != "")
                {
                    String lsColor = "report_blue_success.svg";
                    switch (loDataRow["category"].ToString())
                    {
                        case "sat":
                            lsColor = "report_yellow_success.svg"; break;
                        case "uat":
                            lsColor = "report_orange_success.svg"; break;
                        case "other":
                            lsColor = "report_gray_success.svg"; break;
                        case "deployment":
                            lsColor = "report_pink_success.svg"; break;
                        case "pilot":
                            lsColor = "report_gray_success.svg"; break;
                        default:
                            break;
                    }
                    // Categories starting with "orderstatus" never get a report link, even when
                    // url is set; the surrounding cell is still written empty.
                    if (!loDataRow["category"].ToString().StartsWith("orderstatus"))
                    {
                        lsbDocumentContent.AppendLine("<a href='" + HttpUtility.HtmlAttributeEncode(loDataRow["url"].ToString()) + "'><div class='divButton' category='" + HttpUtility.HtmlAttributeEncode(loDataRow["category"].ToString()) + "'><img src='/fragments2/Content/images/" + lsColor + "' style='width: 22px; height: 22px;' /></div></a>");
                    }
                }
                lsbDocumentContent.AppendLine("</td>");
                lsbDocumentContent.AppendLine("<td style='width: 36px;'>");
                // The mail button needs both a mail template and a non-empty buttonaction, so rows
                // without an action never offer mail even when a template is set.
                if (loDataRow["mailtemplate"].ToString() != "" && loDataRow["buttonaction"].ToString() != "" )
                {
                    lsbDocumentContent.AppendLine("<div class='divButton' onclick='sendmail(event,`{\"clientid\":\"" + lsClientId + "\",\"ticketid\":\"" + loDataRow["ticketid"].ToString() + "\",\"mailtemplate\":\"" + loDataRow["mailtemplate"].ToString() + "\",\"profileid\":\"\",\"language\":\"" + lsLanguage + "\"}`)'><img src='/fragments2/content/images/mail.svg' style='width: 22px; height: 22px;' /></div>");
                }
                lsbDocumentContent.AppendLine("</td>");

                lsbDocumentContent.AppendLine("</tr>");

            }
            // Same trailing interruption row as the hub method: red background, encoded comment
            // across four columns, then the until date.
            if (lbInterrupted)
            {
                lsbDocumentContent.AppendLine("<tr style='height: 36px; background-color: #fcc;'><td>Unterbrochen</td><td colspan='4'>" + HttpUtility.HtmlEncode(lsInterruptComment) + "</td><td>" + lsInterruptUntil + "</td><td></td></tr>");
            }
            lsbDocumentContent.AppendLine("</table>");

            lsbDocumentContent.AppendLine("<p>&nbsp;</p>");
            lsbDocumentContent.AppendLine("<table><tr><td>");

            // Shows resume while an interruption is active and pause otherwise; the pause/resume
            // choice follows lbInterrupted exactly as computed above.
            if (lbInterrupted)
            {
                lsbDocumentContent.AppendLine("<div class='divButtonLong' onclick='orderlogdialogclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\",\\\"action\\\":\\\"resume\\\"}\")' >Unterbrechung aufheben</div>");
            }
            else
            {
                lsbDocumentContent.AppendLine("<div class='divButtonLong' onclick='orderlogdialogclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\",\\\"action\\\":\\\"pause\\\"}\")' >Bestellung unterbrechen</div>");
            }

            lsbDocumentContent.AppendLine("</td>");
            // The cancel button is always present and passes true as the third argument, unlike
            // the row buttons in this method, which pass false.
            lsbDocumentContent.AppendLine("<td><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"orderCancelDialog\",true)' class=\"divButtonLong\">Bestellung abbrechen</div></td>");
            lsbDocumentContent.AppendLine("</tr></table>");
            lsbDocumentContent.AppendLine("<p>&nbsp;</p>");
            return lsbDocumentContent.ToString();
        }
    }
}
