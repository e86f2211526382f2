/*
 * Builds the data tables and HTML grids for a client's solution prerequisites and for its syslog
 * rules, targets and log entries. Each data method opens a clsDB connection, reads under READ
 * UNCOMMITTED, filters by client id, and restores READ COMMITTED before disconnecting. The
 * matching HTML method turns the returned DataTable into a striped table. Button titles come from
 * a translation table in content\menu.xml under the map path. Each row's buttons carry a JSON
 * payload that opens a named dialog through jsoncommondialog. syslogGetDataItems also parses each
 * log message as JSON to filter on account, IP address, computer name and category.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Web;
using System.Data;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using System.Data.SqlClient;
using Ionic.Zip;
using System.Data.SqlTypes;
using WelraNex;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Prepares a value that ends up inside a JSON string, inside a JavaScript string literal,
        /// inside a single-quoted HTML attribute. It escapes for JavaScript twice, once per string
        /// layer, then HTML-attribute-encodes the result. Null becomes an empty string.
        /// </summary>
        private static string encodeDialogValue(string lsValue)
        {
            return HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(lsValue ?? "")));
        }

        /// <summary>
        /// Returns every prerequisite of the client, sorted by name. Four helper columns are added,
        /// and "checked" marks the rows linked to the given solution.
        /// </summary>
        public static DataTable solutionGetDataPrereq(string lsClientId, string lsSolutionId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            clsDB loConn = new clsDB("");
            loConn.ConnectionString = lsConnectionString;
            // The timeout is 1800; each data method in this class uses the same value.
            loConn.TimeOut = 1800;
            loConn.Connected = true;
            // Dirty reads are allowed only for the following queries; the level is set back to
            // READ COMMITTED before the connection is closed.
            loConn.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // The correlated subquery returns the id of one relation row between this prerequisite
            // and the solution, or NULL if there is none. TOP(1) keeps it to a single value when
            // duplicate relations exist. Quotes are doubled so the ids stay inside their SQL
            // string literals.
            DataTable loDataTable = loConn.GetDataTable("SELECT *, (SELECT TOP(1) id from sol_PreReqRelation where sol_PreReqRelation.familyId='" + (lsSolutionId ?? "").Replace("'", "''") + "' and sol_PreReqRelation.PrereqId=sol_PreReq.Id) [relationid] FROM sol_PreReq WHERE [clientid]='" + (lsClientId ?? "").Replace("'", "''") + "' order by [prereq] ASC", true);
            // "order" is added but not set here, so it renders as an empty cell unless the caller
            // fills it.
            loDataTable.Columns.Add("order", typeof(int));
            loDataTable.Columns.Add("checked", typeof(bool));
            loDataTable.Columns.Add("shelper_prereq", typeof(string));
            loDataTable.Columns.Add("familyid", typeof(string));
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                loDataRow["familyid"] = lsSolutionId;

                loDataRow["checked"] = false;
                // A NULL relationid converts to an empty string, so only linked prerequisites end
                // up checked.
                if (loDataRow["relationid"].ToString() != "") { loDataRow["checked"] = true; }

                loDataRow["shelper_prereq"] = loDataRow["prereq"].ToString();
                // The display name gets a version suffix for each marker it contains. For example,
                // "Tool 2013 x" becomes "Tool 2013 x 12.x". The three checks are independent, so a
                // name with two markers gets both suffixes.
                if (loDataRow["shelper_prereq"].ToString().Contains("2012 x") == true) { loDataRow["shelper_prereq"] = loDataRow["shelper_prereq"].ToString() + " 11.x"; }
                if (loDataRow["shelper_prereq"].ToString().Contains("2013 x") == true) { loDataRow["shelper_prereq"] = loDataRow["shelper_prereq"].ToString() + " 12.x"; }
                if (loDataRow["shelper_prereq"].ToString().Contains("2015 x") == true) { loDataRow["shelper_prereq"] = loDataRow["shelper_prereq"].ToString() + " 14.x"; }
            }

            // The isolation level is restored before disconnecting so the connection does not keep
            // READ UNCOMMITTED.
            loConn.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loConn.Connected = false; loConn = null;

            return loDataTable;
        }

        /// <summary>
        /// Renders the table from solutionGetDataPrereq as read-only rows: a disabled checkbox, the
        /// display name, the order, and an edit button that opens solutionPrereqDialog.
        /// </summary>
        public static string solutionGetHTMLPrereq(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loDataTableTranslate = new DataTable();
            DataTable loHelper = new DataTable();
            // Table 1 of menu.xml becomes the translation table. If the file is missing or cannot
            // be read, both tables stay empty and rendering goes on.
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loDataSetMenu = new DataSet();
                    loDataSetMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loHelper = loDataSetMenu.Tables[0].Copy();
                    loDataTableTranslate = loDataSetMenu.Tables[1].Copy();
                }
                catch { }
            }

            StringBuilder loStringBuilderHTML = new StringBuilder();
            string lsColor = "#ffffff";
            loStringBuilderHTML.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                // The colour toggles before each row, so the first row is #eeeeee, the second
                // #ffffff, and so on.
                if (lsColor == "#eeeeee") { lsColor = "#ffffff"; } else { lsColor = "#eeeeee"; }
                loStringBuilderHTML.AppendLine("<tr style='background-color: " + lsColor + "; height: 36px;'>");

                string lsChecked = "";
                // The check works whether "checked" holds a bool or the string "True".
                if (loDataRow["checked"].ToString().ToLower() == "true") { lsChecked = " checked "; }
                loStringBuilderHTML.AppendLine("<td style='width: 36px;'><input type='checkbox' style='width: 22px; height: 22px;' " + lsChecked + " disabled /></td>");

                loStringBuilderHTML.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["shelper_prereq"].ToString()) + "</td>");
                loStringBuilderHTML.AppendLine("<td style='width: 72px;'>" + HttpUtility.HtmlEncode(loDataRow["order"].ToString()) + "</td>");
                // The payload passes the client id, the prerequisite id as itemid, the solution id
                // from familyid, and the language. The same translation table is passed by ref to
                // every TranslateItem call.
                loStringBuilderHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeDialogValue(lsClientId) + "\\\",\\\"itemid\\\":\\\"" + encodeDialogValue(loDataRow["id"].ToString()) + "\\\",\\\"solutionid\\\":\\\"" + encodeDialogValue(loDataRow["familyid"].ToString()) + "\\\",\\\"language\\\":\\\"" + encodeDialogValue(lsLanguage) + "\\\"}\",\"solutionPrereqDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/edit.svg' title='" + clsString.TranslateItem("edit", "global", lsLanguage, ref loDataTableTranslate) + "' style='width: 22px; height: 22px;' /></div></td>");

                loStringBuilderHTML.AppendLine("</tr>");
            }
            loStringBuilderHTML.AppendLine("</table>");

            return loStringBuilderHTML.ToString();
        }

        /// <summary>
        /// Returns every log_Rule row of the client, unformatted, for syslogGetHTMLRules.
        /// </summary>
        public static DataTable syslogGetDataRules(string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loDataTableTranslate = new DataTable();
            DataTable loHelper = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loDataSetMenu = new DataSet();
                    loDataSetMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loHelper = loDataSetMenu.Tables[0].Copy();
                    loDataTableTranslate = loDataSetMenu.Tables[1].Copy();
                }
                catch { }
            }

            clsDB loConn = new clsDB("");
            loConn.ConnectionString = lsConnectionString;
            loConn.TimeOut = 1800;
            loConn.Connected = true;
            loConn.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Quotes in the client id are doubled so it stays inside the SQL literal.
            DataTable loDataTable = loConn.GetDataTable("SELECT * FROM log_Rule WHERE [clientid]='" + (lsClientId ?? "").Replace("'", "''") + "'", true);

            loConn.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            // This method leaves loConn set after disconnecting, unlike solutionGetDataPrereq.
            loConn.Connected = false;

            return loDataTable;
        }

        /// <summary>
        /// Renders rules as target, message pattern, rule type, and delete and edit buttons.
        /// loTargetTable must have id and targetvalue columns, like the table syslogGetDataTargets
        /// returns, so each target id can be shown by its value.
        /// </summary>
        public static string syslogGetHTMLRules(DataTable loDataTable, DataTable loTargetTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loDataTableTranslate = new DataTable();
            DataTable loHelper = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loDataSetMenu = new DataSet();
                    loDataSetMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loHelper = loDataSetMenu.Tables[0].Copy();
                    loDataTableTranslate = loDataSetMenu.Tables[1].Copy();
                }
                catch { }
            }

            StringBuilder loStringBuilderHTML = new StringBuilder();
            string lsColor = "#ffffff";
            loStringBuilderHTML.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                if (lsColor == "#eeeeee") { lsColor = "#ffffff"; } else { lsColor = "#eeeeee"; }
                loStringBuilderHTML.AppendLine("<tr style='background-color: " + lsColor + "; height: 36px;'>");

                string lsTarget = loDataRow["logtarget"].ToString();
                // If no target matches, the raw logtarget id is shown. If several match, the last
                // one wins. The id is quote-escaped for the DataTable.Select filter expression.
                foreach (DataRow loTargetRow in loTargetTable.Select("id='" + lsTarget.Replace("'", "''") + "'")) { lsTarget = loTargetRow["targetvalue"].ToString(); }
                loStringBuilderHTML.AppendLine("<td>" + HttpUtility.HtmlEncode(lsTarget) + "</td>");

                loStringBuilderHTML.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["MessagePattern"].ToString()) + "</td>");

                loStringBuilderHTML.AppendLine("<td style='width: 160px;'>" + HttpUtility.HtmlEncode(loDataRow["RuleType"].ToString()) + "</td>");
                
                // Delete and edit send the same payload of client id, rule id and language. Only
                // the dialog name and icon differ.
                loStringBuilderHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeDialogValue(lsClientId) + "\\\",\\\"ruleid\\\":\\\"" + encodeDialogValue(loDataRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + encodeDialogValue(lsLanguage) + "\\\"}\",\"syslogRuleDeleteDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loDataTableTranslate) + "' style='width: 22px; height: 22px;' /></div></td>");
                loStringBuilderHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeDialogValue(lsClientId) + "\\\",\\\"ruleid\\\":\\\"" + encodeDialogValue(loDataRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + encodeDialogValue(lsLanguage) + "\\\"}\",\"syslogRuleDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/edit.svg' title='" + clsString.TranslateItem("edit", "global", lsLanguage, ref loDataTableTranslate) + "' style='width: 22px; height: 22px;' /></div></td>");
                
                loStringBuilderHTML.AppendLine("</tr>");
            }
            loStringBuilderHTML.AppendLine("</table>");

            return loStringBuilderHTML.ToString();
        }

        /// <summary>
        /// Returns every log_Target row of the client for syslogGetHTMLTargets, and as the lookup
        /// table for syslogGetHTMLRules.
        /// </summary>
        public static DataTable syslogGetDataTargets(string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loDataTableTranslate = new DataTable();
            DataTable loHelper = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loDataSetMenu = new DataSet();
                    loDataSetMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loHelper = loDataSetMenu.Tables[0].Copy();
                    loDataTableTranslate = loDataSetMenu.Tables[1].Copy();
                }
                catch { }
            }

            clsDB loConn = new clsDB("");
            loConn.ConnectionString = lsConnectionString;
            loConn.TimeOut = 1800;
            loConn.Connected = true;
            loConn.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            DataTable loDataTable = loConn.GetDataTable("SELECT * FROM log_Target WHERE [clientid]='" + (lsClientId ?? "").Replace("'", "''") + "'", true);

            loConn.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loConn.Connected = false;

            return loDataTable;
        }

        /// <summary>
        /// Renders targets as type, value, and delete and edit buttons. The buttons open
        /// syslogTargetDeleteDialog and syslogTargetDialog with the target id as targetid.
        /// </summary>
        public static string syslogGetHTMLTargets(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loDataTableTranslate = new DataTable();
            DataTable loHelper = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loDataSetMenu = new DataSet();
                    loDataSetMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loHelper = loDataSetMenu.Tables[0].Copy();
                    loDataTableTranslate = loDataSetMenu.Tables[1].Copy();
                }
                catch { }
            }

            StringBuilder loStringBuilderHTML = new StringBuilder();
            string lsColor = "#ffffff";
            loStringBuilderHTML.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                if (lsColor == "#eeeeee") { lsColor = "#ffffff"; } else { lsColor = "#eeeeee"; }
                loStringBuilderHTML.AppendLine("<tr style='background-color: " + lsColor + "; height: 36px;'>");
                loStringBuilderHTML.AppendLine("<td style='width: 160px;'>" + HttpUtility.HtmlEncode(loDataRow["TargetType"].ToString()) + "</td>");
                loStringBuilderHTML.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["TargetValue"].ToString()) + "</td>");
                loStringBuilderHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeDialogValue(lsClientId) + "\\\",\\\"targetid\\\":\\\"" + encodeDialogValue(loDataRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + encodeDialogValue(lsLanguage) + "\\\"}\",\"syslogTargetDeleteDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loDataTableTranslate) + "' style='width: 22px; height: 22px;' /></div></td>");
                loStringBuilderHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeDialogValue(lsClientId) + "\\\",\\\"targetid\\\":\\\"" + encodeDialogValue(loDataRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + encodeDialogValue(lsLanguage) + "\\\"}\",\"syslogTargetDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/edit.svg' title='" + clsString.TranslateItem("edit", "global", lsLanguage, ref loDataTableTranslate) + "' style='width: 22px; height: 22px;' /></div></td>");
                loStringBuilderHTML.AppendLine("</tr>");
            }
            loStringBuilderHTML.AppendLine("</table>");

            return loStringBuilderHTML.ToString();
        }

        /// <summary>
        /// Returns up to 101 of the newest log entries of the client that match the search text and
        /// the field filters. Pass an empty string to skip a filter. A null account, IP address,
        /// computer name or category filter throws at ToUpper.
        /// </summary>
        public static DataTable syslogGetDataItems(string lsClientId, string lsAccount, string lsIPAddress, string lsCategory, string lsAction, string lsComputerName, string lsSearch, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loDataTableTranslate = new DataTable();
            DataTable loHelper = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loDataSetMenu = new DataSet();
                    loDataSetMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loHelper = loDataSetMenu.Tables[0].Copy();
                    loDataTableTranslate = loDataSetMenu.Tables[1].Copy();
                }
                catch { }
            }

            clsDB loConn = new clsDB("");
            loConn.ConnectionString = lsConnectionString;
            loConn.TimeOut = 1800;
            loConn.Connected = true;
            loConn.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // The SQL side caps the scan at the 5000 newest entries. Filtering by the JSON fields
            // then happens in memory on those rows only.
            string lsExec = "SELECT TOP(5000) * FROM log_Main WHERE [clientid]='" + (lsClientId ?? "").Replace("'", "''") + "' ";
            // A null lsSearch also passes this test, and it then adds LIKE '%%', which keeps every
            // row with a non-null message.
            if (lsSearch != "") { lsExec += "AND [message] LIKE '%" + (lsSearch ?? "").Replace("'", "''") + "%' "; }
            lsExec += "ORDER BY [dDateTime] DESC";
            // The final query text is written to the log at info level before it runs.
            writeToLogFile(lsExec, ClueLogLevel._2_INFO);
            DataTable loDataTableFind = loConn.GetDataTable(lsExec, true);
           
            // Clone copies only the schema, so the result starts empty with the same columns.
            DataTable loDataTable = loDataTableFind.Clone();
            int lnCounter = 0;
            foreach (DataRow loDataRow in loDataTableFind.Rows)
            {
                JsonSerializerSettings loJsonSerializerSettings = new JsonSerializerSettings();
                loJsonSerializerSettings.Formatting = Newtonsoft.Json.Formatting.Indented;

                string lsItemAccount = "";
                string lsItemIPAddress = "";
                string lsItemCategory = "";
                string lsItemComputerName = "";
                try
                {
                    // The message column holds JSON members without the outer braces, so braces
                    // are added before parsing. If the whole parse fails, all four fields stay
                    // empty. If one field is missing, only that field stays empty.
                    dynamic loObject = JsonConvert.DeserializeObject("{" + loDataRow["message"].ToString() + "}", loJsonSerializerSettings);
                    try { lsItemAccount = loObject.account.ToString(); }
                    catch { }
                    try { lsItemCategory = loObject.category.ToString(); }
                    catch { }
                    try { lsItemIPAddress = loObject.ipaddress.ToString(); }
                    catch { }
                    try { lsItemComputerName = loObject.computername.ToString(); }
                    catch { }
                }
                catch { }

                bool lbSearch = true;
                // The comparisons are case-insensitive exact matches, and every non-empty filter
                // must match. For example, an account filter "admin" keeps a message with
                // "account":"ADMIN", while a message with no account is dropped.
                if (lsAccount != "" && lsAccount.ToUpper() != lsItemAccount.ToUpper()) { lbSearch = false; }
                if (lsIPAddress != "" && lsIPAddress.ToUpper() != lsItemIPAddress.ToUpper()) { lbSearch = false; }
                if (lsComputerName != "" && lsComputerName.ToUpper() != lsItemComputerName.ToUpper()) { lbSearch = false; }
                if (lsCategory != "" && lsCategory.ToUpper() != lsItemCategory.ToUpper()) { lbSearch = false; }

                if (lbSearch == true)
                {
                    DataRow loNewDataRow = loDataTable.NewRow();
                    foreach (DataColumn loDataColumn in loDataTableFind.Columns)
                    {
                        // Values are copied by column name; both tables share the same schema
                        // because of Clone.
                        loNewDataRow[loDataColumn.ColumnName] = loDataRow[loDataColumn.ColumnName];
                    }
                    loDataTable.Rows.Add(loNewDataRow);
                    lnCounter++;
                }
                // The check runs after a row is added, so the loop stops once the 101st match is
                // in. Reading also stops early, which can leave later rows of the 5000 unexamined.
                if (lnCounter > 100) { break; }
            }

            // The isolation level is restored, then the connection is closed and released.
            loConn.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loConn.Connected = false; loConn = null;

            return loDataTable;
        }
    }
}
