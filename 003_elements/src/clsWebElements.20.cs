/*
 * Loads client settings from the database and turns them into HTML tables for a settings page:
 * mail-template variables, custom fields, and filter conditions. Each GetData method opens its own
 * clsDB connection and reads key/value rows from obk_clients_meta or the custom-field tables. It
 * then returns a DataTable with derived "shelper_" or flattened columns and closes the connection.
 * The matching GetHTML method takes that table, translates header captions from the second table
 * of content\menu.xml under the map path, and renders rows whose buttons call page scripts with a
 * JSON payload. Every value placed inside a quoted SQL literal goes through sqlEscapeLiteral.
 */
namespace elements
{
    //This class may contain scripting for the Web

    using OfficeOpenXml;
    using System;
    using System.Data;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using System.Web;
    using TracesAndDeliveries;

    public partial class clsWebElements
    {

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' SQL literal; for example
        /// O'Neil becomes O''Neil. Null becomes an empty string, so callers can concatenate the
        /// result without a null check.
        /// </summary>
        private static string sqlEscapeLiteral(string lsValue)
        {
            if (lsValue == null) { return ""; }
            return lsValue.Replace("'", "''");
        }

        /// <summary>
        /// Builds one row per mail-template variable for a client. The variable list comes from
        /// meta rows named maitmt&lt;id&gt;, whose value is the display name. The other properties
        /// of the same id are stored in sibling rows whose names use the prefixes maitmv, maitmp,
        /// maitmo, maitmx and maitmy. Any property without a matching row stays DBNull in the
        /// result.
        /// </summary>
        public static DataTable mailtemplateGetVars(
  string lsClientId
  , string lsConnectionString
  , string lsLanguage
  , string lsApplicationPath
  , string lsMapPath
)
        {

            writeToLogFile("starting settingsmailvarsgetdata " + lsClientId, WelraNex.ClueLogLevel._2_INFO);

            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            // The timeout is in the units clsDB expects; 1800 is used by every GetData method
            // here.
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            writeToLogFile("connected is " + loDB.Connected, WelraNex.ClueLogLevel._2_INFO);
            // Dirty reads are switched on for this session and switched back to READ COMMITTED
            // just before disconnecting, at the end of the method.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // The result schema is fixed and all columns are strings, so callers can read every
            // cell with ToString without type checks.
            DataTable loFinal = new DataTable();
            try
            {
                loFinal.Columns.Add("id", typeof(string));
                loFinal.Columns.Add("name", typeof(string));
                loFinal.Columns.Add("value", typeof(string));
                loFinal.Columns.Add("type", typeof(string));
                loFinal.Columns.Add("option", typeof(string));
                loFinal.Columns.Add("vardatax", typeof(string));
                loFinal.Columns.Add("vardatay", typeof(string));
             }
            catch(Exception e)
            {
                writeToLogFile(e.Message, WelraNex.ClueLogLevel._2_INFO);
            }
            writeToLogFile("finaltable has " + loFinal.Columns.Count, WelraNex.ClueLogLevel._2_INFO);

            DataTable loData = new DataTable();
            try
            {
                // Reads every meta row of the client once; the name and value lookups below work
                // on this in-memory copy. If the query throws, the error is only logged and loData
                // stays an empty table.
                loData = loDB.GetDataTable("select * from obk_clients_meta where client_id='" + sqlEscapeLiteral(lsClientId) + "'", true);
            }
            catch (Exception e)
            {
                writeToLogFile(e.Message, WelraNex.ClueLogLevel._2_INFO);
            }
            writeToLogFile("found " + loData.Rows.Count, WelraNex.ClueLogLevel._2_INFO);
            // DataTable.Select evaluates this filter in memory and, with the default CaseSensitive
            // setting, matches the prefix regardless of letter case.
            DataRow[] loRows = loData.Select("sname like 'maitmt%'");
            foreach (DataRow loRow in loRows)
            {
                DataRow loNew = loFinal.NewRow();
                // Strips the six-character prefix to get the variable id, so a row named maitmt12
                // gives the id "12". That id keys every sibling lookup below.
                loNew["id"] = loRow["sName"].ToString().Substring(6); //"maitmt" is 6 chars long
                writeToLogFile("id is " + loNew["id"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                loNew["name"] = loRow["sValue"].ToString();

                // The value row is looked up in the client's in-memory rows. If several rows
                // match, the loop keeps the last one.
                DataRow[] loRows2 = loData.Select("sname='maitmv" + loNew["id"].ToString() + "'");
                foreach(DataRow loRow2 in loRows2)
                {
                    loNew["value"] = loRow2["sValue"].ToString();
                }

                // The type, option, x and y properties are fetched with a fresh query each,
                // filtered only on sname. As with the value, the last matching row wins.
                loRows2 = loDB.GetDataTable("select * from obk_clients_meta where sname='maitmp" + sqlEscapeLiteral(loNew["id"].ToString()) + "'", true).Rows.Cast<DataRow>().ToArray();
                foreach (DataRow loRow2 in loRows2)
                {
                    loNew["type"] = loRow2["sValue"].ToString();
                }

                loRows2 = loDB.GetDataTable("select * from obk_clients_meta where sname='maitmo" + sqlEscapeLiteral(loNew["id"].ToString()) + "'", true).Rows.Cast<DataRow>().ToArray();
                foreach (DataRow loRow2 in loRows2)
                {
                    loNew["option"] = loRow2["sValue"].ToString();
                }


                loRows2 = loDB.GetDataTable("select * from obk_clients_meta where sname='maitmx" + sqlEscapeLiteral(loNew["id"].ToString()) + "'", true).Rows.Cast<DataRow>().ToArray();
                foreach (DataRow loRow2 in loRows2)
                {
                    loNew["vardatax"] = loRow2["sValue"].ToString();
                }

                loRows2 = loDB.GetDataTable("select * from obk_clients_meta where sname='maitmy" + sqlEscapeLiteral(loNew["id"].ToString()) + "'", true).Rows.Cast<DataRow>().ToArray();
                foreach (DataRow loRow2 in loRows2)
                {
                    loNew["vardatay"] = loRow2["sValue"].ToString();
                }

                // For the option "matrix", the matrix content lookup runs for the y and the x
                // variable ids. The value cell is then replaced by a fixed text instead of the
                // stored value.
                if (loNew["option"].ToString() == "matrix")
                {
                    DataTable loContent = mailtemplateGetMatrixContentTable(lsClientId, loNew["vardatay"].ToString(), lsLanguage, lsConnectionString, lsApplicationPath, lsMapPath);
                    loContent = mailtemplateGetMatrixContentTable(lsClientId, loNew["vardatax"].ToString(), lsLanguage, lsConnectionString, lsApplicationPath, lsMapPath);

                    loNew["value"] = "this is matrix xxx";
                }

                loFinal.Rows.Add(loNew);
            }

            // Restores the isolation level on this connection before it is closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            writeToLogFile("returning settingsmailvarsgetdata " + loFinal.Rows.Count, WelraNex.ClueLogLevel._2_INFO);
            return loFinal;
        }


        //settingsCustomFieldsXGetData
        public static DataTable settingsCustomFieldsXGetData(
  string lsClientId
, string lsConnectionString
, int liRole
, string lsLanguage
, string lsApplicationPath
, string lsMapPath

)
        {
            // The translation table stays empty when menu.xml is missing or cannot be read. Any
            // read error is swallowed, so TranslateItem then works on an empty table.
            DataTable loTranslation = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loTemp = new DataSet();
                    loTemp.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Only the second table of the XML DataSet holds the translations; Copy
                    // detaches it from the temporary DataSet.
                    loTranslation = loTemp.Tables[1].Copy();
                }
                catch
                {

                }
            }

            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            DataTable loCustomFields = loDB.GetDataTable("SELECT * FROM [cus_trc_CustomField] WHERE [client_id]='" + sqlEscapeLiteral(lsClientId) + "' ORDER BY [target_id] ASC, [iOrder] ASC, [sName] ASC", true);
            // The helper columns are added after the query so they exist on every row before the
            // loop fills them.
            loCustomFields.Columns.Add("shelper_required", typeof(string));
            loCustomFields.Columns.Add("shelper_imagedelete", typeof(string));
            loCustomFields.Columns.Add("shelper_target", typeof(string));
            loCustomFields.Columns.Add("shelper_visible", typeof(string));

            foreach (DataRow loCustomField in loCustomFields.Rows)
            {
                // A role value of 8 or more gets the trashcan icon path; lower roles get a
                // transparent image of the same slot.
                if ((int)liRole >= 8)
                { loCustomField["shelper_imagedelete"] = lsApplicationPath + "/Content/images/trashcan_black_16.png"; }
                else
                { loCustomField["shelper_imagedelete"] = lsApplicationPath + "/Content/images/transparent.png"; }

                // The direct cast requires iRequired to be a non-null integer column, otherwise it
                // throws. Zero yields a transparent spacer image, and any other value yields the
                // mandatory icon with a translated tooltip.
                if ((int)loCustomField["iRequired"] == 0)
                { loCustomField["shelper_required"] = "<img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' />"; }
                else
                { loCustomField["shelper_required"] = "<img src='/fragments2/content/images/mandatory.svg'  title='" + clsString.TranslateItem("required", "global", lsLanguage, ref loTranslation) + "' style='width: 22px; height: 22px;' />"; }


                string lsVisibility = "";
                // A missing or unreadable iVisibility leaves the string empty, which falls into
                // the else branch. Only the exact value "0" shows as a blank; anything else,
                // including null, shows "x".
                try { lsVisibility = loCustomField["iVisibility"].ToString(); } catch { }
                if (lsVisibility == "0")
                {
                    loCustomField["shelper_visible"] = " ";
                }
                else
                {
                    loCustomField["shelper_visible"] = "x";
                }

                // Three specific target ids map to the labels Login, License and Printer. Every
                // other target id, including an empty one, is labelled Computer.
                switch (loCustomField["target_id"].ToString())
                {
                    case "15213891-26e5-4e28-bc0c-92b0e7e5c58a":
                        loCustomField["shelper_target"] = "Login";
                        break;
                    case "8093bbb5-2127-4635-bb68-a7a725709475":
                        loCustomField["shelper_target"] = "License";
                        break;
                    case "eb2c3402-86e7-4974-9016-75e8dc43a6bb":
                        loCustomField["shelper_target"] = "Printer";
                        break;
                    default:
                        loCustomField["shelper_target"] = "Computer";
                        break;
                }
            }
            loDB.Connected = false;
            loDB = null;
            return loCustomFields;
        }

        /// <summary>
        /// Renders the table from settingsCustomFieldsXGetData as HTML. Each data row has up, down,
        /// edit and delete buttons. Plain text cells are HTML-encoded, while the two helper columns
        /// are written as-is because they already hold markup or a single mark.
        /// </summary>
        public static string settingsCustomFieldsXGetHTML(
  DataTable loDataTable
, string lsClientId
, string lsLanguage
, string lsApplicationPath
, string lsMapPath
)
        {
            DataTable loTranslation = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loTemp = new DataSet();
                    loTemp.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loTranslation = loTemp.Tables[1].Copy();
                }
                catch
                {

                }
            }


            System.Text.StringBuilder loStringBuilder = new System.Text.StringBuilder();
            loStringBuilder.AppendLine("<table style='width: 100%;'>");
            loStringBuilder.AppendLine("<tr style='background-color: #eeeeee; height: 36px;'>");
            loStringBuilder.AppendLine("<td>" + clsString.TranslateItem("customfieldname", "customfield", lsLanguage, ref loTranslation) + "</td>");
            loStringBuilder.AppendLine("<td>" + clsString.TranslateItem("customfieldtype", "customfield", lsLanguage, ref loTranslation) + "</td>");
            loStringBuilder.AppendLine("<td>" + clsString.TranslateItem("customfieldpattern", "customfield", lsLanguage, ref loTranslation) + "</td>");
            loStringBuilder.AppendLine("<td>" + clsString.TranslateItem("customfieldtarget", "customfield", lsLanguage, ref loTranslation) + "</td>");
            loStringBuilder.AppendLine("<td>" + clsString.TranslateItem("required", "global", lsLanguage, ref loTranslation) + "</td>");
            loStringBuilder.AppendLine("<td>" + clsString.TranslateItem("visibility", "global", lsLanguage, ref loTranslation) + "</td>");
            loStringBuilder.AppendLine("<td></td>");
            loStringBuilder.AppendLine("<td></td>");
            loStringBuilder.AppendLine("<td></td>");
            loStringBuilder.AppendLine("<td></td>");
            loStringBuilder.AppendLine("</tr>");

            // The colour is toggled before each row is written, so starting at grey makes the
            // first data row white and the rows then alternate.
            string lsBackgroundColor = "#eeeeee";
            int liCounter = 0;
            foreach (DataRow loRow in loDataTable.Rows)
            {
                // liCounter is 1-based and decides which move buttons to omit at the ends of the
                // list.
                liCounter++;
                if (lsBackgroundColor == "#eeeeee")
                { lsBackgroundColor = "#ffffff"; }
                else
                { lsBackgroundColor = "#eeeeee"; }

                loStringBuilder.AppendLine("<tr style=\"background-color: " + lsBackgroundColor + ";\">");
                loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(loRow["sName"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(loRow["sType"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(loRow["sPattern"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(loRow["shelper_target"].ToString()) + "</td>");

                loStringBuilder.AppendLine("<td>" + loRow["shelper_required"].ToString() + "</td>");
                loStringBuilder.AppendLine("<td>" + loRow["shelper_visible"].ToString() + "</td>");

                // The last row gets an empty cell instead of a down button; for three rows, row 1
                // shows only down, row 2 both, and row 3 only up. The onclick passes a JSON string
                // with clientid, customfieldid, direction and language, with its quotes
                // backslash-escaped inside the attribute.
                if (liCounter == loDataTable.Rows.Count)
                { loStringBuilder.AppendLine("<td style=\"width: 36px;\"></td>"); }
                else
                { loStringBuilder.AppendLine("<td style=\"width: 36px;\"><div onclick='customfieldmove(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loRow["customfield_id"].ToString() + "\\\",\\\"direction\\\":\\\"down\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/Content/images/arrow_down.svg' style='width: 22px; height: 22px;'></div></td>"); }

                // The first row (liCounter 1) gets an empty cell instead of an up button.
                if (liCounter == 1)
                { loStringBuilder.AppendLine("<td style=\"width: 36px;\"></td>"); }
                else
                { loStringBuilder.AppendLine("<td style=\"width: 36px;\"><div onclick='customfieldmove(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loRow["customfield_id"].ToString() + "\\\",\\\"direction\\\":\\\"up\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/Content/images/arrow_up.svg' style='width: 22px; height: 22px;'></div></td>"); }

                // Edit and delete both open jsoncommondialog with the same JSON payload. They
                // differ only in the dialog name passed as the second argument.
                loStringBuilder.AppendLine("<td style=\"width: 36px;\"><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loRow["customfield_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"customFieldDialog\",true)' class=\"divButton\"><img src='/fragments2/Content/images/edit.svg' style='width: 22px; height: 22px;'></div></td>");

                loStringBuilder.AppendLine("<td style=\"width: 36px;\"><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loRow["customfield_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"customFieldDeleteDialog\",true)' class=\"divButton\"><img src='/fragments2/Content/images/trash.svg' style='width: 22px; height: 22px;'></div></td>");

                loStringBuilder.AppendLine("</tr>");
            }

            loStringBuilder.AppendLine("</table>");
            return loStringBuilder.ToString();
        }
        /// <summary>
        /// Flattens filter conditions stored as meta rows into one row per condition line. Titles
        /// are stored as condmtitle&lt;conditionId&gt;, and condsbaseid&lt;lineId&gt; links a line
        /// to its condition through its value. The line's field id, comparison, value and
        /// combination are stored as condsfieldid, condsfieldcond, condsfieldvalu and
        /// condsfieldcomb followed by the line id. An empty lsFilterConditionId returns all
        /// conditions; otherwise only the lines of that condition are returned.
        /// </summary>
        public static DataTable settingsConditionsGetData(
  string lsFilterConditionId
, string lsClientId
, string lsConnectionString
, string lsApplicationPath
, string lsMapPath
)
        {


            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            DataTable loContent = new DataTable();
            loContent.Columns.Add("conditionid", typeof(string));
            loContent.Columns.Add("conditiontitle", typeof(string));
            loContent.Columns.Add("id", typeof(string));
            loContent.Columns.Add("fieldid", typeof(string));
            loContent.Columns.Add("fieldtitle", typeof(string));
            loContent.Columns.Add("fieldcondition", typeof(string));
            loContent.Columns.Add("fieldvalue", typeof(string));
            loContent.Columns.Add("fieldcombination", typeof(string));


            DataTable loFields = loDB.GetDataTable("select * from cus_CustomField where (sSource='order' or sSource is null or sSource='') and client_id='" + sqlEscapeLiteral(lsClientId) + "' order by [sName] ASC", true);

            writeToLogFile("settingsconditionsgetdata : select * from obk_Clients_Meta where [client_id]='" + sqlEscapeLiteral(lsClientId) + "' AND [sname] like 'condmtitle%'", WelraNex.ClueLogLevel._2_INFO);
            foreach (DataRow loTitleRow in loDB.GetDataTable("select * from obk_Clients_Meta where [client_id]='" + sqlEscapeLiteral(lsClientId) + "' AND [sname] like 'condmtitle%'", true).Rows)
            {
                // Replace removes the prefix to leave the condition id; for example condmtitle7
                // gives "7".
                string lsConditionId = loTitleRow["sname"].ToString().Replace("condmtitle", "");
                writeToLogFile("settingsconditionsgetdata found condition " + lsConditionId, WelraNex.ClueLogLevel._2_INFO);

                // With a filter, the same query finds the filtered condition's lines for every
                // title. The lbValid check further down then keeps those lines only under the
                // title whose id equals the filter. Without a filter, the query uses the current
                // title's own id.
                string lsQuery = "select * from obk_Clients_Meta where [client_id]='" + sqlEscapeLiteral(lsClientId) + "' AND [sname] like 'condsbaseid%' and [svalue]='" + sqlEscapeLiteral(lsFilterConditionId) + "'";
                if (lsFilterConditionId == "") { lsQuery = "select * from obk_Clients_Meta where [client_id]='" + sqlEscapeLiteral(lsClientId) + "' AND [sname] like 'condsbaseid%' and [svalue]='" + sqlEscapeLiteral(lsConditionId) + "'"; }

                foreach (DataRow loVariableRow in loDB.GetDataTable(lsQuery, true).Rows)
                {
                    // The line id is the part after condsbaseid; rows whose suffix is empty are
                    // skipped.
                    string lsId = loVariableRow["sname"].ToString().Replace("condsbaseid", "");
                    if (lsId != "")
                    {
                        string lsFieldId = "";
                        string lsFieldCondition = "";
                        string lsFieldValue = "";
                        string lsFieldCombination = "";
                        foreach (DataRow loSubVariableRow in loDB.GetDataTable("select * from obk_Clients_Meta where [client_id]='" + sqlEscapeLiteral(lsClientId) + "' AND [sname] like 'conds%" + sqlEscapeLiteral(lsId) + "'", true).Rows)
                        {
                            if (loSubVariableRow["sname"].ToString() == "condsfieldid" + lsId) { lsFieldId = loSubVariableRow["svalue"].ToString(); }
                            if (loSubVariableRow["sname"].ToString() == "condsfieldcond" + lsId) { lsFieldCondition = loSubVariableRow["svalue"].ToString(); }
                            if (loSubVariableRow["sname"].ToString() == "condsfieldvalu" + lsId) { lsFieldValue = loSubVariableRow["svalue"].ToString(); }
                            if (loSubVariableRow["sname"].ToString() == "condsfieldcomb" + lsId) { lsFieldCombination = loSubVariableRow["svalue"].ToString(); }
                        }

                        bool lbValid = true;
                        // With a filter set, a line is kept only when it sits under the condition
                        // id that matches the filter.
                        if (lsFilterConditionId != "")
                        {
                            lbValid = false;
                            if (lsFilterConditionId == lsConditionId)
                            {
                                lbValid = true;
                            }
                        }

                        if (lbValid == true)
                        {
                            DataRow loContentRow = loContent.NewRow();
                            loContentRow["conditionid"] = lsConditionId;
                            loContentRow["conditiontitle"] = loTitleRow["sValue"].ToString();
                            loContentRow["id"] = lsId;
                            loContentRow["fieldid"] = lsFieldId;
                            // The field title is the field id with an "x" appended, not a
                            // looked-up name.
                            loContentRow["fieldtitle"] = lsFieldId + "x";
                            loContentRow["fieldcondition"] = lsFieldCondition;
                            loContentRow["fieldvalue"] = lsFieldValue;
                            loContentRow["fieldcombination"] = lsFieldCombination;
                            loContent.Rows.Add(loContentRow);
                        }
                    }
                }
            }

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            writeToLogFile("settingsconditionsgetdata : returning " + loContent.Rows.Count, WelraNex.ClueLogLevel._2_INFO);


            return loContent;
        }

        /// <summary>
        /// Renders the flattened condition table as HTML, with one row per condition rather than
        /// per line. The header row is emitted only when there is data.
        /// </summary>
        public static string settingsConditionsGetHTML(
  DataTable loContentTable
, string lsClientId
, string lsLanguage
, string lsMapPath
)
        {
            StringBuilder loProcessStringBuilder = new StringBuilder();
            DataTable loTranslation = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loTemp = new DataSet();
                    loTemp.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loTranslation = loTemp.Tables[1].Copy();
                }
                catch
                {

                }
            }
            loProcessStringBuilder.AppendLine("<table class='gridsearchtable' style='width: 100%;'>");
            if (loContentTable.Rows.Count > 0)
            {
                loProcessStringBuilder.AppendLine("<tr style='height: 36px;'>");
                loProcessStringBuilder.AppendLine("<td style='width: 30%'>" + clsString.TranslateItem("title", "global", lsLanguage, ref loTranslation) + " </td>");
                loProcessStringBuilder.AppendLine("<td style='width: 30%'>" + clsString.TranslateItem("customfieldname", "customfield", lsLanguage, ref loTranslation) + " </td>");
                loProcessStringBuilder.AppendLine("<td style='width: 10%'></td>");
                loProcessStringBuilder.AppendLine("<td style='width: 30%'></td>");
                loProcessStringBuilder.AppendLine("<td style='width: 36px;'></div></td>");
                loProcessStringBuilder.AppendLine("<td style='width: 36px;'></div></td>");

                loProcessStringBuilder.AppendLine("</tr>");
            }


            string lsBackgroundColor = "#ffffff";
            int i = 0;
            string conditionid = "";
            // Rows are sorted by condition id so that the lines of one condition are adjacent. A
            // row is written only when the id changes from the previous row, so each condition
            // shows the values of its first line in that order.
            foreach (DataRow loRow in loContentTable.Select("","conditionid ASC"))
            {
                if (conditionid != loRow["conditionid"].ToString())
                {
                    // The colour toggles per written condition; it starts at white, so the first
                    // condition is grey.
                    if (lsBackgroundColor == "#eeeeee")
                    { lsBackgroundColor = "#ffffff"; }
                    else
                    { lsBackgroundColor = "#eeeeee"; }
                    string lsSingleBackgroundColor = lsBackgroundColor;


                    loProcessStringBuilder.AppendLine("<tr class='patchcomputerrow' id='patchcomputerrow" + HttpUtility.HtmlEncode(loRow["id"].ToString()) + "' style='background-color: " + lsSingleBackgroundColor + ";'>");
                    loProcessStringBuilder.AppendLine("<td style='width: 30%'>" + HttpUtility.HtmlEncode(loRow["conditiontitle"].ToString()) + "</td>");
                    loProcessStringBuilder.AppendLine("<td style='width: 30%'>" + HttpUtility.HtmlEncode(loRow["fieldtitle"].ToString()) + "</td>");
                    loProcessStringBuilder.AppendLine("<td style='width: 10%'>" + HttpUtility.HtmlEncode(loRow["fieldcondition"].ToString()) + "</td>");
                    loProcessStringBuilder.AppendLine("<td style='width: 30%'>" + HttpUtility.HtmlEncode(loRow["fieldvalue"].ToString()) + "</td>");
                    loProcessStringBuilder.AppendLine("<td style='width: 10%'>" + HttpUtility.HtmlEncode(loRow["fieldcombination"].ToString()) + "</td>");
                    // Delete and edit pass the same JSON payload of clientid, conditionid and
                    // language, calling settingsconditiondelete or settingsconditionproperty.
                    loProcessStringBuilder.AppendLine("<td style='width: 36px;'><div onclick='settingsconditiondelete(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"conditionid\\\":\\\"" + loRow["conditionid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/trash.svg' style='width: 22px; height: 22px;'></div></td>");
                    loProcessStringBuilder.AppendLine("<td style='width: 36px;'><div onclick='settingsconditionproperty(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"conditionid\\\":\\\"" + loRow["conditionid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/edit.svg' style='width: 22px; height: 22px;'></div></td>");
                    loProcessStringBuilder.AppendLine("</tr>");
                    i++;

                    
                }
                conditionid = loRow["conditionid"].ToString();

            }

            loProcessStringBuilder.AppendLine("</table>");

            return loProcessStringBuilder.ToString();
        }

        /// <summary>
        /// Returns the custom fields of a client for one field group and source, joined with their
        /// group so they can be ordered by group order. Helper columns are added for guideline
        /// title, arrow and delete icons, visibility and required marks. When lsSource is
        /// "guideline", only fields whose guideline id equals lsGuidelineId are kept.
        /// </summary>
        public static DataTable settingsCustomFieldsGetData(
  string lsClientId
, string lsSource
, string lsGuidelineId
, string lsSelectedGroupId
, int liRole
, string lsConnectionString
, string lsApplicationPath
, string lsMapPath
)
        {
            writeToLogFile("settingsCustomFieldsGetData start", WelraNex.ClueLogLevel._2_INFO);

            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Force mode lists fields that have no group at all. It is chosen when the selected
            // group id is all zeros, or when the selected group's name is %genfields%.
            bool lbForceMode = false;
            if (lsSelectedGroupId == "00000000-0000-0000-0000-000000000000") { lbForceMode = true; }
            foreach (DataRow loRow in loDB.GetDataTable("select * from cus_customfieldgroup where customfieldgroup_id='" + sqlEscapeLiteral(lsSelectedGroupId) + "' ", true).Rows)
            {
                if (loRow["sgroupname"].ToString() == "%genfields%")
                {
                    //this is the standard group, list the ordergeneral only
                    lbForceMode = true;
                }
            }

            string lsQuery = "select * ";
            lsQuery += "from cus_CustomField ";
            lsQuery += "left outer join cus_customfieldgroup on cus_customfieldgroup.customfieldgroup_id=cus_CustomField.customfieldgroup_id ";

            lsQuery += "where cus_CustomField.client_id='" + sqlEscapeLiteral(lsClientId) + "' ";
            if (lbForceMode == false)
            { lsQuery += "AND [cus_customfield].[customfieldgroup_id]='" + sqlEscapeLiteral(lsSelectedGroupId) + "' "; }
            else
            { lsQuery += "AND [cus_customfield].[customfieldgroup_id] IS NULL "; }

            // An empty source and "order" both match rows whose sSource is null, empty or "order";
            // any other source must match exactly.
            switch (lsSource)
            {
                case "":
                case "order":
                    lsQuery += "AND ([sSource] IS NULL OR [sSource]='' OR [sSource]='order') ";
                    break;
                default:
                    lsQuery += "AND [sSource]='" + sqlEscapeLiteral(lsSource) + "' ";
                    break;
            }

            lsQuery += "order by cus_CustomField.sSource ASC, cus_CustomFieldGroup.iOrder ASC, cus_CustomField.iOrder ASC, cus_CustomField.sName ASC";


            writeToLogFile(lsQuery, WelraNex.ClueLogLevel._2_INFO);

            // All guidelines are read once and matched in memory against each field below.
            DataTable loGuidelines = loDB.GetDataTable("select * from obk_guideline", true);


            DataTable loCustomFields = loDB.GetDataTable(lsQuery, true);
            loCustomFields.Columns.Add("shelper_required", typeof(string));
            loCustomFields.Columns.Add("shelper_guideline", typeof(string));
            loCustomFields.Columns.Add("shelper_guidelineid", typeof(string));
            loCustomFields.Columns.Add("shelper_visible", typeof(string));
            loCustomFields.Columns.Add("shelper_imagedown", typeof(string));
            loCustomFields.Columns.Add("shelper_imageup", typeof(string));
            loCustomFields.Columns.Add("shelper_imagedelete", typeof(string));

            int liCounter = 0;
            foreach (DataRow loCustomField in loCustomFields.Rows)
            {
                try
                {
                    // The guideline id of a field is taken from its sParameterType column; if that
                    // column is absent, the cell stays DBNull and matches no guideline.
                    loCustomField["shelper_guidelineid"] = loCustomField["sParameterType"].ToString();
                }
                catch { }
                // Every guideline row is compared; if several share the id, the last title wins.
                foreach (DataRow loGuideRow in loGuidelines.Rows)
                {
                    if (loCustomField["shelper_guidelineid"].ToString() == loGuideRow["id"].ToString())
                    {
                        loCustomField["shelper_guideline"] = loGuideRow["title"].ToString();
                    }
                }

                loCustomField["shelper_imageup"] = lsApplicationPath + "/Content/images/arrow_up.svg";
                // liCounter counts rows in query order, so only the first row gets a transparent
                // image in place of the up arrow.
                if (liCounter == 0)
                { loCustomField["shelper_imageup"] = lsApplicationPath + "/Content/images/transparent.png"; }


                loCustomField["shelper_imagedown"] = lsApplicationPath + "/Content/images/arrow_down.svg";
                // With 5 rows, the row at liCounter 4 is last and gets a transparent image in
                // place of the down arrow.
                if ((liCounter + 1) == loCustomFields.Rows.Count)
                { loCustomField["shelper_imagedown"] = lsApplicationPath + "/Content/images/transparent.png"; }

                if ((int)liRole >= 8)
                { loCustomField["shelper_imagedelete"] = lsApplicationPath + "/Content/images/trash.svg"; }
                else
                { loCustomField["shelper_imagedelete"] = lsApplicationPath + "/Content/images/transparent.png"; }


                loCustomField["shelper_visible"] = "";
                try
                {
                    // The mark starts as "H" and is cleared only when iVisibility is exactly 1. If
                    // the cast throws, for example on DBNull, the field keeps "H".
                    loCustomField["shelper_visible"] = "H";
                    if ((int)loCustomField["iVisibility"] == 1)
                    {
                        loCustomField["shelper_visible"] = "";
                    }
                }
                catch
                {

                }


                // The direct int cast requires iRequired to be a non-null integer; 0 gives a blank
                // mark and any other value gives "x".
                if ((int)loCustomField["iRequired"] == 0)
                { loCustomField["shelper_required"] = " "; }
                else
                { loCustomField["shelper_required"] = "x"; }


                liCounter = liCounter + 1;
            }

            // The connection is reset and closed before filtering, because the rest works only on
            // the in-memory table.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            //Clone the content table, and add only the contents that are of interest
            DataTable loContentTable = loCustomFields.Clone();
            foreach (DataRow loRow in loCustomFields.Rows)
            {
                bool lbValid = true;

                // Only the guideline source filters rows; any other source keeps every row that
                // the query returned.
                if (lsSource == "guideline")
                {
                    lbValid = false;
                    if (lsGuidelineId == loRow["shelper_guidelineid"].ToString())
                    {
                        lbValid = true;
                    }
                }
                if (lbValid == true)
                {
                    DataRow loContentRow = loContentTable.NewRow();
                    // Cells are copied by column name into a row of the cloned schema, so the
                    // result keeps the helper columns as well.
                    foreach (DataColumn loColumn in loCustomFields.Columns)
                    {
                        loContentRow[loColumn.ColumnName] = loRow[loColumn.ColumnName];
                    }

                    loContentTable.Rows.Add(loContentRow);

                }
            }

            writeToLogFile("settingsCustomFieldsGetData end", WelraNex.ClueLogLevel._2_INFO);
            return loContentTable;
        }

        /// <summary>
        /// Renders the table from settingsCustomFieldsGetData as HTML, with move, delete and edit
        /// buttons per field. A row whose customfield_id equals lsSelectedGroup is highlighted in
        /// blue instead of the alternating colour.
        /// </summary>
        public static string settingsCustomFieldsGetHTML(
DataTable loContentTable
, string lsClientId
, string lsSelectedGroup
, string lsLanguage
, string lsMapPath
)
        {
            StringBuilder loProcessStringBuilder = new StringBuilder();
            DataTable loTranslation = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loTemp = new DataSet();
                    loTemp.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loTranslation = loTemp.Tables[1].Copy();
                }
                catch
                {

                }
            }

            // The guideline column, in both the header and the rows, appears only when at least
            // one field has a guideline title.
            bool lbDisplayGuideHeader = false;
            foreach (DataRow loRow in loContentTable.Rows)
            {
                if (loRow["shelper_guideline"].ToString() != "") { lbDisplayGuideHeader = true; }
            }

            loProcessStringBuilder.AppendLine("<table class='gridsearchtable' style='width: 100%;'>");
            if (loContentTable.Rows.Count > 0)
            {
                loProcessStringBuilder.AppendLine("<tr style='height: 36px;'>");
                loProcessStringBuilder.AppendLine("<td style='width: 20%'>" + clsString.TranslateItem("customfieldname", "customfield", lsLanguage, ref loTranslation) + " </td>");
                if (lbDisplayGuideHeader == true)
                {
                    loProcessStringBuilder.AppendLine("<td style='width: 20%'>Guideline </td>");
                }
                loProcessStringBuilder.AppendLine("<td style='width: 15%'>" + clsString.TranslateItem("customfieldtype", "customfield", lsLanguage, ref loTranslation) + "</td>");
                loProcessStringBuilder.AppendLine("<td style='width: 30%'>" + clsString.TranslateItem("customfieldpattern", "customfield", lsLanguage, ref loTranslation) + "</td>");
                loProcessStringBuilder.AppendLine("<td style='width: 36px;'>Req</td>");
                loProcessStringBuilder.AppendLine("<td style='width: 36px;'></div></td>");
                loProcessStringBuilder.AppendLine("<td style='width: 36px;'></div></td>");
                loProcessStringBuilder.AppendLine("<td style='width: 36px;'></div></td>");
                loProcessStringBuilder.AppendLine("<td style='width: 36px;'></div></td>");

                loProcessStringBuilder.AppendLine("</tr>");
            }


            string lsBackgroundColor = "#ffffff";
            int i = 0;
            // Rows are ordered by guideline title, then iOrder. The move buttons follow this
            // display order, not the order of the table's rows.
            foreach (DataRow loRow in loContentTable.Select("","shelper_guideline asc, iOrder ASC"))
            {
                if (lsBackgroundColor == "#eeeeee")
                { lsBackgroundColor = "#ffffff"; }
                else
                { lsBackgroundColor = "#eeeeee"; }
                string lsSingleBackgroundColor = lsBackgroundColor;

                if (loRow["customfield_id"].ToString() == lsSelectedGroup)
                {
                    lsSingleBackgroundColor = "#5aa1dd";
                }

                loProcessStringBuilder.AppendLine("<tr class='patchcomputerrow' id='patchcomputerrow" + HttpUtility.HtmlEncode(loRow["customfield_id"].ToString()) + "' style='background-color: " + lsSingleBackgroundColor + ";'>");
                loProcessStringBuilder.AppendLine("<td style='width: 20%'>" + HttpUtility.HtmlEncode(loRow["sName"].ToString()) + "</td>");
                if (lbDisplayGuideHeader == true)
                {
                    loProcessStringBuilder.AppendLine("<td style='width: 20%'>" + HttpUtility.HtmlEncode(loRow["shelper_guideline"].ToString()) + "</td>");
                }
                loProcessStringBuilder.AppendLine("<td style='width: 15%'>" + HttpUtility.HtmlEncode(loRow["sType"].ToString()) + "</td>");
                loProcessStringBuilder.AppendLine("<td style='width: 30%'><div style='max-width: 600px; max-height: 22px; overflow: hidden;'>" + HttpUtility.HtmlEncode(loRow["sPattern"].ToString()) + "</div></td>");

                string lsMandatory = "<img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' />";
                // The mandatory icon is shown only when iRequired reads as the string "1"; any
                // other value gets a transparent spacer.
                if (loRow["iRequired"].ToString() == "1") { lsMandatory = "<img src='/fragments2/content/images/mandatory.svg' style='width: 22px; height: 22px;' title='" + clsString.TranslateItem("required", "global", lsLanguage, ref loTranslation) + "' />"; }
                loProcessStringBuilder.AppendLine("<td style='width: 36px'>" + lsMandatory + "</td>");


                string lsMoveUp = "";
                string lsMoveDown = "";

                // The counter i is the display position: the last displayed row gets no down
                // button and the first gets no up button. With one row, neither button is shown.
                if (i + 1 != loContentTable.Rows.Count)
                {
                    lsMoveDown = "<div onclick='customfieldmove(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loRow["customfield_id"].ToString() + "\\\",\\\"direction\\\":\\\"down\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")'  class='divButton moveDownButton'><img src='/fragments2/Content/images/arrow_down.svg' style='width: 22px; height: 22px;'></div>";
                }
                if (i > 0)
                {
                    lsMoveUp = "<div onclick='customfieldmove(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loRow["customfield_id"].ToString() + "\\\",\\\"direction\\\":\\\"up\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")'  class='divButton moveUpButton'><img src='/fragments2/Content/images/arrow_up.svg' style='width: 22px; height: 22px;'></div>";
                }

                loProcessStringBuilder.AppendLine("<td style='width: 36px;'>" + lsMoveDown + "</td>");
                loProcessStringBuilder.AppendLine("<td style='width: 36px;'>" + lsMoveUp + "</td>");







                // Delete and edit pass a JSON payload of clientid, customfieldid and language to
                // settingsfielddelete or settingsfieldproperty.
                loProcessStringBuilder.AppendLine("<td style='width: 36px;'><div onclick='settingsfielddelete(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loRow["customfield_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/trash.svg' style='width: 22px; height: 22px;'></div></td>");
                loProcessStringBuilder.AppendLine("<td style='width: 36px;'><div onclick='settingsfieldproperty(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + loRow["customfield_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/edit.svg' style='width: 22px; height: 22px;'></div></td>");
                loProcessStringBuilder.AppendLine("</tr>");
                i++;

            }

            loProcessStringBuilder.AppendLine("</table>");

            return loProcessStringBuilder.ToString();
        }


    }
}
