/*
 * Builds HTML fragments and supporting data for a web UI: it converts Markdown to HTML, renders a
 * guideline section as a table of custom field lines, and supports a documentation hub whose steps
 * move orders and tickets between statuses. The guideline renderer loads the shared and
 * client-specific menu XML and the permission XML from under the map path. It then opens a
 * database connection to read provider and customer display names and the user's roles and
 * licenses, and hands each field row to customFieldGetLine along with those values. The hub
 * helpers map a step's target value to a status id, test whether a value matches the current order
 * or ticket status, and decide whether a ticket category may proceed at a given order status. They
 * also build the hub's step table, whose columns match what the HTML listing method reads.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Reflection.Emit;
using System.Runtime.Versioning;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using System.Web;
using System.Web.UI;
using TracesAndDeliveries;


namespace elements
{
    public partial class clsWebElements
    {

        #region MarkdownSupport

        /// <summary>
        /// Creates a new MarkdownSharp converter on each call and returns its Transform output, so
        /// no converter state carries over between calls.
        /// </summary>
        public static string convertMarkdownToHTML(string lsText)
        {
            HeyRed.MarkdownSharp.Markdown loMarkdown = new HeyRed.MarkdownSharp.Markdown();
            string lsAnswer = loMarkdown.Transform(lsText);
            return lsAnswer;
        }

        #endregion MarkdownSupport

        #region Guidelines



        /// <summary>
        /// Each row of loDataTable describes one field. The result is a section-head div carrying
        /// the guideline name as id and the encoded title, an optional description paragraph, and a
        /// table of the rendered field lines. loOrderMeta is passed by ref down to
        /// customFieldGetLine, so whatever that method assigns reaches the caller.
        /// lbPrinterFriendly adds an italic description row under fields that have one.
        /// </summary>
        public static string guidelinesGetHTML(DataTable loDataTable, string lsGuidelineId, string lsGuidelineName, string lsUserId, string lsGuidelineTitle, string lsGuidelineDescription,
            string lsClientId, string lsLanguage, string lsConnectionString,
            string lsApplicationPath, string lsMapPath,
            ref DataTable loOrderMeta, bool lbPrinterFriendly)
        {
            System.Text.StringBuilder loHTML = new System.Text.StringBuilder();
            DataTable loMenu = new DataTable();
            // Takes the second table (index 1) of the menu DataSet. A missing file or any read
            // failure, including a DataSet with fewer than two tables, leaves loMenu as an empty
            // table instead of throwing.
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loMenu = loDataSet.Tables[1].Copy();
                }
                catch { }
            }

            DataTable loCustomMenu = new DataTable();
            // The client-specific menu lives in a folder named by the client id and falls back to
            // an empty table in the same way as the shared menu.
            if (System.IO.File.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\menu.xml");
                    loCustomMenu = loDataSet.Tables[1].Copy();
                }
                catch { }
            }
            // The whole permission DataSet is kept, not one table; it is handed to
            // getRolesAndLicensesFromDB below. If the file is absent or unreadable, it stays
            // empty.
            DataSet loPermissionTable = new DataSet();
            if (System.IO.File.Exists(lsMapPath + @"\content\permission.xml"))
            {
                try
                {
                    loPermissionTable.ReadXml(lsMapPath + @"\content\permission.xml");
                }
                catch { }
            }
            // The connection opens when Connected is set to true and stays open for every query
            // and field line below until it is closed near the end of the method.
            clsDB loDBFunctions = new clsDB("");
            loDBFunctions.ConnectionString = lsConnectionString;
            loDBFunctions.TimeOut = 1800;
            loDBFunctions.Connected = true;
            // cus_general holds name/value pairs in sname and sValue. Single quotes in the client
            // id are doubled so they stay inside the SQL string literal, and a null id becomes an
            // empty string.
            DataTable loResultSQL = loDBFunctions.GetDataTable("SELECT * FROM [cus_general] WHERE [client_id]='" + (lsClientId ?? "").Replace("'", "''") + "'", true);
            // The default provider name holds unless a providername row has a non-empty value. If
            // several such rows exist, the last one in the result wins.
            string lsProviderName = "Fentatia";
            foreach (DataRow loRowSQL in loResultSQL.Rows)
            {
                if (loRowSQL["sname"].ToString() == "providername")
                {
                    if (loRowSQL["sValue"].ToString() != "")
                    {
                        lsProviderName = loRowSQL["sValue"].ToString();
                    }
                }
            }
            // The alternate provider name stays empty when no non-empty providernamealt row
            // exists.
            string lsProviderNameAlt = "";
            foreach (DataRow lofRowSQL in loResultSQL.Rows)
            {
                if (lofRowSQL["sname"].ToString() == "providernamealt")
                {
                    if (lofRowSQL["sValue"].ToString() != "")
                    {
                        lsProviderNameAlt = lofRowSQL["sValue"].ToString();
                    }
                }
            }
            // The customer label defaults to the translation of "customer" in the "global" section
            // of the loaded menu for the requested language, and a non-empty customername row
            // overrides it.
            string lsCustomerName = clsString.TranslateItem("customer", "global", lsLanguage, ref loMenu);
            foreach (DataRow lofRowSQL in loResultSQL.Rows)
            {
                if (lofRowSQL["sname"].ToString() == "customername")
                {
                    if (lofRowSQL["sValue"].ToString() != "")
                    {
                        lsCustomerName = lofRowSQL["sValue"].ToString();
                    }
                }
            }
            // The user's client relations, their AD counterpart and the full ele_CodeDB table feed
            // getRolesAndLicensesFromDB, which fills the seven strings below through ref
            // parameters.
            DataTable loCustomRelation = loDBFunctions.GetDataTable("select * from cus_ClientsRelation where user_id='" + (lsUserId ?? "").Replace("'", "''") + "'", true);
            DataTable loCustomRelationAD = loDBFunctions.GetDataTable("select * from cus_ClientsRelationAD where user_id='" + (lsUserId ?? "").Replace("'", "''") + "'", true);
            DataTable loMetaCodeDBTable = loDBFunctions.GetDataTable("select * from ele_CodeDB", true);
            string lsRoles = "";
            string lsLicenses = "";
            string lsDepartments = "";
            string lsInstitutions = "";
            string lsEntities = "";
            string lsLocations = "";
            string lsJobClasses = "";
            getRolesAndLicensesFromDB(lsClientId, lsUserId, loCustomRelation, loCustomRelationAD, loMetaCodeDBTable, loPermissionTable, ref lsRoles, ref lsLicenses, ref lsDepartments, ref lsInstitutions, ref lsEntities, ref lsLocations, ref lsJobClasses);

            // Row shading alternates between two greys starting with #eeeeee. The same colour is
            // used for a field line and its printer-friendly description row.
            string lsLineColor = "#eeeeee";
            string lsGuidelineIDYetAgain = lsGuidelineId;
            StringBuilder loBuilder = new StringBuilder();

            foreach (DataRow loItemRow in loDataTable.Rows)
            {
                string lsCondition = "";
                // Reading a column that the table lacks throws, so the catch lets tables without
                // sCondition or sVisibility render with an empty condition or visibility.
                try
                {
                    lsCondition = loItemRow["sCondition"].ToString();
                }
                catch { }

                string lsDepartmentVisibity = "";
                try
                {
                    lsDepartmentVisibity = loItemRow["sVisibility"].ToString();
                }
                catch { }


                // Menus, order metadata and the open database helper are passed by ref, so
                // customFieldGetLine can use or replace them. An empty return means the field
                // produced no line.
                string lsEventHTML = customFieldGetLine(loItemRow, "guideline", lsLineColor, lbPrinterFriendly, lsClientId, lsUserId, lsGuidelineIDYetAgain, "", lsProviderName, lsProviderNameAlt, lsCustomerName, lsRoles, lsLicenses, lsDepartments, lsInstitutions, false, false, lsCondition, lsDepartmentVisibity, lsLanguage, ref loMenu, ref loCustomMenu, ref loOrderMeta, ref loDBFunctions, lsApplicationPath, lsMapPath);
                loBuilder.Append(lsEventHTML);
                // Unlike sCondition and sVisibility, sFieldDescription is read without a guard, so
                // in printer-friendly mode the column must exist or the indexer throws.
                if (lbPrinterFriendly)
                {
                    if (loItemRow["sFieldDescription"].ToString() != "")
                    {
                        loBuilder.AppendLine("<tr style='background-color: " + lsLineColor + "; height: 36px;'>");
                        loBuilder.AppendLine("<td></td><td><i>" + HttpUtility.HtmlEncode(loItemRow["sFieldDescription"].ToString()) + "</i></td><td></td>");
                        loBuilder.AppendLine("</tr>");
                    }
                }


                // The shade flips only after a field rendered something, so suppressed fields do
                // not break the alternation. Example: rows A visible, B empty, C visible give A
                // #eeeeee, B nothing, C #ffffff.
                if (lsEventHTML != "")
                {
                    if (lsLineColor == "#eeeeee")
                    {
                        lsLineColor = "#ffffff";
                    }
                    else
                    {
                        lsLineColor = "#eeeeee";
                    }
                }
            }

            // The section is assembled only after all rows are built. Name, title and description
            // are HTML-encoded, while the field lines are appended as customFieldGetLine produced
            // them.
            loHTML.AppendLine("<div id='" + HttpUtility.HtmlEncode(lsGuidelineName) + "' class='section-head'>");
            loHTML.AppendLine("<h2>" + HttpUtility.HtmlEncode(lsGuidelineTitle) + "</h2>");
            loHTML.AppendLine("</div>");
            if (lsGuidelineDescription != "")
            {
                loHTML.AppendLine("<p>" + HttpUtility.HtmlEncode(lsGuidelineDescription) + "</p>");
            }
            loHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            loHTML.Append(loBuilder.ToString());
            loHTML.AppendLine("</table>");
            loHTML.AppendLine("<p>&nbsp;</p>");
            // The connection is closed once every field line has been rendered, because
            // customFieldGetLine received the open helper.
            loDBFunctions.Connected = false;
            loDBFunctions = null;
            return loHTML.ToString();
        }

        #endregion Guidelines







        #region DocumentationHub
        /// <summary>
        /// Maps a hub step's target value to a status id. A target starting with one of the six
        /// ticket prefixes yields the matching ticket status; none of these prefixes is a prefix of
        /// another, so at most one matches. Example: "ticsat40" returns lsTicketStatusSAT. An
        /// unmatched target returns "". A null target throws on StartsWith.
        /// </summary>
        public static string documentationGetDataFormHubStatusId(string lsTargetValue, string lsOrderStatusId, string lsTicketStatusIntegration, string lsTicketStatusSAT, string lsTicketStatusUAT, string lsTicketStatusOther, string lsTicketStatusDeployment, string lsTicketStatusPilot)
        {
            string lsAnswer = "";
            if (lsTargetValue.StartsWith("ticintegration"))
            {
                lsAnswer = lsTicketStatusIntegration;
            }
            if (lsTargetValue.StartsWith("ticsat"))
            {
                lsAnswer = lsTicketStatusSAT;
            }
            if (lsTargetValue.StartsWith("ticuat"))
            {
                lsAnswer = lsTicketStatusUAT;
            }
            if (lsTargetValue.StartsWith("ticother"))
            {
                lsAnswer = lsTicketStatusOther;
            }
            if (lsTargetValue.StartsWith("ticdeployment"))
            {
                lsAnswer = lsTicketStatusDeployment;
            }
            if (lsTargetValue.StartsWith("ticpilot"))
            {
                lsAnswer = lsTicketStatusPilot;
            }
            // 36 characters is the length of a hyphenated GUID string. Only targets at least that
            // long are checked for the order status id, and a match overrides any ticket status
            // chosen above.
            if (lsTargetValue.Length>=36)
            {
                if (lsOrderStatusId != "")
                {
                    if (lsTargetValue.Contains(lsOrderStatusId))
                    {
                        lsAnswer = lsOrderStatusId;
                    }
                }
            }
            return lsAnswer;
        }

        /// <summary>
        /// Returns true when the target equals the current order status id, or when it carries a
        /// ticket prefix and the rest equals that category's current ticket status. Example: target
        /// "ticsat40" with SAT status "40" gives true. Empty statuses never match, so an unset
        /// category cannot count as reached.
        /// </summary>
        public static bool documentationGetDataFormHubIsIt(string lsTargetValue, string lsOrderStatusId, string lsTicketStatusIntegration, string lsTicketStatusSAT, string lsTicketStatusUAT, string lsTicketStatusOther, string lsTicketStatusDeployment, string lsTicketStatusPilot)
        {
            bool lbAnswer = false;
            // The empty-target guard keeps an empty target from matching an empty order status id.
            if (lsTargetValue != "")
            {
                if (lsTargetValue == lsOrderStatusId)
                {
                    lbAnswer = true;
                }
            }
            if (lsTargetValue.StartsWith("ticintegration"))
            {
                if (lsTicketStatusIntegration != "")
                {
                    // Replace removes every occurrence of the prefix, not only the leading one.
                    // The remainder is compared exactly, so "ticintegration40" matches status "40"
                    // but not "040".
                    if (lsTargetValue.Replace("ticintegration","") == lsTicketStatusIntegration)
                    {
                        lbAnswer = true;
                    }
                }
            }
            if (lsTargetValue.StartsWith("ticsat"))
            {
                if (lsTicketStatusSAT != "")
                {
                    if (lsTargetValue.Replace("ticsat", "") == lsTicketStatusSAT)
                    {
                        lbAnswer = true;
                    }
                }
            }
            if (lsTargetValue.StartsWith("ticuat"))
            {
                if (lsTicketStatusUAT != "")
                {
                    if (lsTargetValue.Replace("ticuat", "") == lsTicketStatusUAT)
                    {
                        lbAnswer = true;
                    }
                }
            }
            if (lsTargetValue.StartsWith("ticother"))
            {
                if (lsTicketStatusOther != "")
                {
                    if (lsTargetValue.Replace("ticother", "") == lsTicketStatusOther)
                    {
                        lbAnswer = true;
                    }
                }
            }
            if (lsTargetValue.StartsWith("ticdeployment"))
            {
                if (lsTicketStatusDeployment != "")
                {
                    if (lsTargetValue.Replace("ticdeployment", "") == lsTicketStatusDeployment)
                    {
                        lbAnswer = true;
                    }
                }
            }
            if (lsTargetValue.StartsWith("ticpilot"))
            {
                if (lsTicketStatusPilot != "")
                {
                    if (lsTargetValue.Replace("ticpilot", "") == lsTicketStatusPilot)
                    {
                        lbAnswer = true;
                    }
                }
            }
            return lbAnswer;
        }




        /// <summary>
        /// Logs the category and order status at INFO, then accepts the step only when the order
        /// status id is in a fixed list for the ticket category. Categories other than integration,
        /// sat, other and uat, such as deployment or pilot, always return false. Each list is a
        /// subset of the one for the category before it, in the order integration, sat, other.
        /// </summary>
        public static bool documentationGetDataFormHubThisStepValid(string lsTicketCategory, string lsOrderStatusId, string lsAvailableCategories, DataTable lodocumentationStatusTable)
        {
            bool lbAnswer = false;
            writeToLogFile("documentationGetDataFormHubThisStepValid: " + lsTicketCategory + "/" + lsOrderStatusId, WelraNex.ClueLogLevel.INFO);
            if (lsTicketCategory == "integration")
            {
                if (lsOrderStatusId == "a3b79d50-0aa5-4c23-8f8d-b879d569c8a7"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000162"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000064"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000056"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000058"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000121"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000123"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000066"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000068"
                    || lsOrderStatusId == "bd31edf7-6421-4c13-a390-8195ce3479aa"
                    )
                {
                    lbAnswer = true;
                }
            }
            if (lsTicketCategory == "sat")
            {
                if (lsOrderStatusId == "00000000-0000-0000-0000-000000000064"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000056"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000058"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000121"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000123"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000066"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000068"
                )
                {
                    lbAnswer = true;
                }
            }
            if (lsTicketCategory == "other")
            {
                if (lsOrderStatusId == "00000000-0000-0000-0000-000000000058"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000121"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000123"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000066"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000068"
                    || lsOrderStatusId == "00000000-0000-0000-0000-000000000068"
                )
                {
                    lbAnswer = true;
                }
            }
            if (lsTicketCategory == "uat")
            {
                // lsAvailableCategories is searched for "other;" including the semicolon, so the
                // list is expected to be semicolon-terminated. When an other step exists, uat
                // accepts three distinct status ids; without it, uat accepts the same five as the
                // other category.
                if (lsAvailableCategories.Contains("other;"))
                {
                    if (lsOrderStatusId == "00000000-0000-0000-0000-000000000123"
                        || lsOrderStatusId == "00000000-0000-0000-0000-000000000066"
                        || lsOrderStatusId == "00000000-0000-0000-0000-000000000068"
                    )
                    {
                        lbAnswer = true;
                    }
                }
                else
                {
                    if (lsOrderStatusId == "00000000-0000-0000-0000-000000000058"
                        || lsOrderStatusId == "00000000-0000-0000-0000-000000000121"
                        || lsOrderStatusId == "00000000-0000-0000-0000-000000000123"
                        || lsOrderStatusId == "00000000-0000-0000-0000-000000000066"
                        || lsOrderStatusId == "00000000-0000-0000-0000-000000000068"
                        || lsOrderStatusId == "00000000-0000-0000-0000-000000000068"
                    )
                    {
                        lbAnswer = true;
                    }
                }
            }
            return lbAnswer;
        }


        /// <summary>
        /// Renders hub steps as a table with Title, Action and Autoconfirm headers plus two narrow
        /// columns. Rows are sorted by their order value. title, action and noform are written as
        /// stored, and the last cell holds an edit button that opens formHubTemplateItemDialog
        /// through jsoncommondialog.
        /// </summary>
        public static string documentationGetHTMLFormHubTemplate(DataTable loHubTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loMenu = new DataTable();
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loMenu = loDataSet.Tables[1].Copy();
                }
                catch { }
            }
            // Starting from an empty colour makes the first data row #eeeeee, and later rows
            // alternate with #ffffff.
            string lsLineColor = "";
            StringBuilder loHTML = new StringBuilder();
            loHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            loHTML.AppendLine("<tr style='height: 36px;'>");
            loHTML.AppendLine("<td><b>Title</b></td>");
            loHTML.AppendLine("<td><b>Action</b></td>");
            loHTML.AppendLine("<td><b>Autoconfirm</b></td>");
            loHTML.AppendLine("<td style='width: 36px;'></div>");
            loHTML.AppendLine("<td style='width: 36px;'></div>");
            loHTML.AppendLine("</tr>");

            // An empty filter in Select returns every row, so the only effect here is the
            // ascending sort on the order column.
            DataRow[] loDataRow = loHubTable.Select("", "order asc"); 
            foreach (DataRow lorow2 in loDataRow)
            {
                if (lsLineColor == "#eeeeee")
                {
                    lsLineColor = "#ffffff";
                }
                else
                {
                    lsLineColor = "#eeeeee";
                }
                loHTML.AppendLine("<tr style='height: 36px; background-color: " + lsLineColor + "'>");
                loHTML.AppendLine("<td>" + lorow2["title"].ToString() + "</td>");
                loHTML.AppendLine("<td>" + lorow2["action"].ToString() + "</td>");
                loHTML.AppendLine("<td>" + lorow2["noform"].ToString() + "</td>");
                loHTML.AppendLine("<td style='width: 36px;'>");
                

                loHTML.AppendLine("</td>");
                loHTML.AppendLine("<td style='width: 36px;'>");
                // The dialog argument is a JavaScript string holding JSON with the client id, the
                // row id and the language. Its opening quote is written as &quot; and its inner
                // quotes as backslash-escaped quotes, so the single-quoted onclick attribute is
                // not cut short.
                loHTML.AppendLine(
                    "<div title='" + lorow2["id"].ToString() + "' class='divButton' onclick='jsoncommondialog(event,&quot;{" +
                    "\\\"clientid\\\":\\\"" + lsClientId + "\\\"," +
                    "\\\"id\\\":\\\"" + lorow2["id"].ToString() + "\\\"," +
                    "\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"formHubTemplateItemDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/edit.svg' style='width: 22px; height: 22px;'  /></div>");
                loHTML.AppendLine("</td>");
                loHTML.AppendLine("</tr>");
            }
            loHTML.AppendLine("</table>");
            loHTML.AppendLine("<p>&nbsp;</p>");
            return loHTML.ToString();
        }


        /// <summary>
        /// Builds an in-memory hub step table with 19 columns. When the client has no huid entry in
        /// obk_Clients_Meta, default steps are added, chosen by client id; when one is found, no
        /// rows are added here. A final pass sets mailtemplate from each row's from value. The
        /// connection reads under READ UNCOMMITTED and is switched back to READ COMMITTED before it
        /// is closed.
        /// </summary>
        public static DataTable documentationGetDataFormHubTemplate(string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loMenu = new DataTable();
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loMenu = loDataSet.Tables[1].Copy();
                }
                catch { }
            }
            clsDB loDBFunctions = new clsDB("");
            loDBFunctions.ConnectionString = lsConnectionString;
            loDBFunctions.TimeOut = 1800;
            loDBFunctions.Connected = true;
            // The isolation level applies to the session, so the meta lookup does not wait on
            // other transactions' locks. It is reset before disconnecting so later work on this
            // session does not keep reading uncommitted data.
            loDBFunctions.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            DataTable loHubTable = new DataTable();
            loHubTable.Columns.Add("id", typeof(string));
            loHubTable.Columns.Add("order", typeof(Int32));
            loHubTable.Columns.Add("title", typeof(string));
            loHubTable.Columns.Add("action", typeof(string));
            loHubTable.Columns.Add("conditionid", typeof(string));
            loHubTable.Columns.Add("from", typeof(string));
            loHubTable.Columns.Add("to", typeof(string));
            loHubTable.Columns.Add("fail", typeof(string));
            loHubTable.Columns.Add("success", typeof(string));
            loHubTable.Columns.Add("visible", typeof(bool));
            loHubTable.Columns.Add("buttonaction", typeof(string));
            loHubTable.Columns.Add("buttontitle", typeof(string));
            loHubTable.Columns.Add("noform", typeof(string));
            loHubTable.Columns.Add("comment", typeof(string));
            loHubTable.Columns.Add("url", typeof(string));
            loHubTable.Columns.Add("ticketid", typeof(string));
            loHubTable.Columns.Add("deployid", typeof(string));
            loHubTable.Columns.Add("category", typeof(string));
            loHubTable.Columns.Add("mailtemplate", typeof(string));
            string lsHubId = "";
            // LIKE 'huid%' picks meta names that begin with huid, and the hub id is the name with
            // every "huid" removed. If several rows match, the last one read wins.
            foreach (DataRow lorow in loDBFunctions.GetDataTable("select * from obk_Clients_Meta where obk_Clients_Meta.sName like 'huid%' and client_id='" + (lsClientId ?? "").Replace("'", "''") + "'", true).Rows)
            {
                lsHubId = lorow["sName"].ToString().Replace("huid", "");
            }
            DataRow loDataRow1 = loHubTable.NewRow();
            // Default steps are added only when no hub id was found.
            if (lsHubId == "")
            {
                // For this one client id, two status-change steps with orders 10 and 15 chain
                // order statuses: the first step's to value is the second step's from value.
                // success holds semicolon-separated status ids, and noform is "true" for both.
                if (lsClientId == "bdcf2bfd-ee31-4007-9fc6-f257b9c9aaab")
                {
                    loDataRow1 = loHubTable.NewRow();
                    loDataRow1["id"] = "00000000-0000-0000-0000-000000000010";
                    loDataRow1["order"] = 10;
                    loDataRow1["title"] = "Administrative Validierung (AVOR)";

                    loDataRow1["action"] = "statuschange";
                    loDataRow1["conditionid"] = "";
                    loDataRow1["from"] = "2732fff8-7bf0-4e2f-879d-1bf3901b2099";
                    loDataRow1["to"] = "6b6f3162-0b62-4dc1-9e8a-e9720258b9e5";
                    loDataRow1["success"] = "6b6f3162-0b62-4dc1-9e8a-e9720258b9e5;bd31edf7-6421-4c13-a390-8195ce3479aa";
                    loDataRow1["fail"] = "";
                    loDataRow1["noform"] = "true";
                    loHubTable.Rows.Add(loDataRow1);



                    loDataRow1 = loHubTable.NewRow();
                    loDataRow1["id"] = "00000000-0000-0000-0000-000000000015";
                    loDataRow1["order"] = 15;
                    loDataRow1["title"] = "Technische Validierung (AVOR)";

                    loDataRow1["action"] = "statuschange";
                    loDataRow1["conditionid"] = "";
                    loDataRow1["from"] = "6b6f3162-0b62-4dc1-9e8a-e9720258b9e5";
                    loDataRow1["to"] = "bd31edf7-6421-4c13-a390-8195ce3479aa";
                    loDataRow1["success"] = "bd31edf7-6421-4c13-a390-8195ce3479aa";
                    loDataRow1["fail"] = "";
                    loDataRow1["noform"] = "true";
                    loHubTable.Rows.Add(loDataRow1);

                }

                // Every other client gets an Integration ticket step with order 20 that targets
                // ticint20, succeeds on ticint40 and fails on ticint120.
                if (lsClientId != "bdcf2bfd-ee31-4007-9fc6-f257b9c9aaab")
                {
                    //integration
                    loDataRow1 = loHubTable.NewRow();
                    loDataRow1["id"] = "00000000-0000-0000-0000-000000000015";
                    loDataRow1["order"] = 20;
                    loDataRow1["title"] = "Integration";
                    loDataRow1["action"] = "ticketchange";
                    loDataRow1["conditionid"] = "";
                    loDataRow1["to"] = "ticint20";
                    loDataRow1["success"] = "ticint40";
                    loDataRow1["fail"] = "ticint120";
                    loDataRow1["noform"] = "true";
                    loHubTable.Rows.Add(loDataRow1);

                }
                //common

                loDataRow1 = loHubTable.NewRow();
                // This SAT step is added for every client without a hub id; only its title and
                // from status depend on the client. Its success value ticsat40 is the from value
                // of the UAT and other steps, which is how those steps chain after it.
                loDataRow1["id"] = "00000000-0000-0000-0000-000000000020";
                loDataRow1["order"] = 20;

                loDataRow1["title"] = "System Acceptance Test";
                if (lsClientId == "bdcf2bfd-ee31-4007-9fc6-f257b9c9aaab")
                {
                    loDataRow1["title"] = "Qualitätsabnahme (QA)";
                }
                loDataRow1["action"] = "ticketchange";
                loDataRow1["conditionid"] = "";
                if (lsClientId == "bdcf2bfd-ee31-4007-9fc6-f257b9c9aaab")
                {
                    loDataRow1["from"] = "bd31edf7-6421-4c13-a390-8195ce3479aa";
                }
                else
                {
                    loDataRow1["from"] = "a3b79d50-0aa5-4c23-8f8d-b879d569c8a7";
                }
                loDataRow1["to"] = "ticsat20";
                loDataRow1["success"] = "ticsat40";
                loDataRow1["fail"] = "ticsat120";
                loDataRow1["noform"] = "false";
                if (lsClientId == "bdcf2bfd-ee31-4007-9fc6-f257b9c9aaab")
                {
                    loDataRow1["noform"] = "false";
                }
                loHubTable.Rows.Add(loDataRow1);

                // UAT starts from the SAT success status ticsat40 and has order 30, so it sorts
                // last in the listing.
                loDataRow1 = loHubTable.NewRow();
                loDataRow1["id"] = "00000000-0000-0000-0000-000000000030";
                loDataRow1["order"] = 30;

                loDataRow1["title"] = "User Acceptance Test";
                if (lsClientId == "bdcf2bfd-ee31-4007-9fc6-f257b9c9aaab")
                {
                    loDataRow1["title"] = "User Akzeptanztest (UAT)";
                }
                loDataRow1["action"] = "ticketchange";
                loDataRow1["conditionid"] = "";
                loDataRow1["from"] = "ticsat40";
                loDataRow1["to"] = "ticuat20";
                loDataRow1["success"] = "ticuat40";
                loDataRow1["fail"] = "ticuat120";
                loDataRow1["noform"] = "false";
                loHubTable.Rows.Add(loDataRow1);




                // The other step gets order 25, so it sorts between SAT (20) and UAT (30) when
                // listed. Its conditionid has a default value, and one client id gets a different
                // one.
                if (lsClientId != "bdcf2bfd-ee31-4007-9fc6-f257b9c9aaab")
                {
                    //other
                    loDataRow1 = loHubTable.NewRow();
                    loDataRow1["id"] = "00000000-0000-0000-0000-000000000040";
                    loDataRow1["order"] = 25;
                    loDataRow1["title"] = "VDI";
                    if (lsClientId == "bdcf2bfd-ee31-4007-9fc6-f257b9c9aaab")
                    {
                        loDataRow1["title"] = "2. Qualitätsabnahme (2nd QA)";
                    }
                    loDataRow1["action"] = "ticketchange";
                    loDataRow1["conditionid"] = "ef752193-6a7c-4b3d-af00-9b89ddbbb091";
                    if (lsClientId == "ad398352-7acf-4594-a18d-55965276dfa3")
                    {
                        loDataRow1["conditionid"] = "601c989f-da8b-4898-8c2e-7be22866107a";
                    }
                    loDataRow1["from"] = "ticsat40";
                    loDataRow1["to"] = "ticother20";
                    loDataRow1["success"] = "ticother40";
                    loDataRow1["fail"] = "ticother120";
                    loDataRow1["noform"] = "false";
                    loHubTable.Rows.Add(loDataRow1);
                }
            }



            // Rows whose from value starts with "sat" or "uat" get the matching invitation mail
            // template; all other rows keep mailtemplate as DBNull.
            foreach (DataRow lorow2 in loHubTable.Rows)
            {
                if (lorow2["from"].ToString().StartsWith("sat"))
                {
                    lorow2["mailtemplate"] = "satinvitation";
                }
                if (lorow2["from"].ToString().StartsWith("uat"))
                {
                    lorow2["mailtemplate"] = "uatinvitation";
                }
            }


            // Restores the default isolation level set at the start, before the connection is
            // closed and the table is returned.
            loDBFunctions.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDBFunctions.Connected = false;
            return loHubTable;
        }


        #endregion DocumentationHub
    }
}
