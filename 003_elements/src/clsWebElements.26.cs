/*
 * Builds the ticket editing form and several HTML list fragments for a ticket system, all as
 * strings and tables that a web page inserts. ticketGetDataMain reads one ticket from tic_ticket,
 * lets non-empty caller values override the stored fields, and returns a field descriptor table.
 * ticketGetHTMLMain turns that table into a form of text inputs, a textarea, read-only text and
 * select lists. The other methods render DataTables or an XmlDocument that callers have already
 * loaded, as alternating-colour table rows. Their action buttons call jsoncommondialog with a JSON
 * payload and a dialog name. Every method except ticketGetHTMLSecurityIP loads its own translation
 * table from content\menu.xml for clsString.TranslateItem.
 */
using System;
using System.Data;
using System.Net;
using System.Text;

namespace elements
{
	public partial class clsWebElements
    {

        /// <summary>
        /// Returns one row per form field, in display order, for ticketGetHTMLMain to render.
        /// Values start as the stored ticket columns and are then replaced by any non-empty
        /// provided argument. Each combobox row also carries its option lists. lsTicketId of ""
        /// skips the database lookup, so a new ticket gets only the provided values and empty
        /// defaults.
        /// </summary>
        public static DataTable ticketGetDataMain(string lsClientId,
                                string lsTicketId,
                                string lsProvidedOwnerLogin,
                                string lsProvidedTargetType,
                                string lsProvidedTargetValue,
                                string lsProvidedCategoryType,
                                string lsProvidedDescription,
                                string lsProvidedPriority,
                                string lsLanguage,
                                string lsConnectionString,
                                string lsApplicationPath,
                                string lsMapPath)
        {
            // patterntitles, patternvalues and patternimages hold pipe-joined lists that are
            // matched by position, and only combobox rows fill them. No row here sets help, so it
            // stays DBNull.
            DataTable loDataTable = new DataTable();
            loDataTable.Columns.Add("name", typeof(string));
            loDataTable.Columns.Add("title", typeof(string));
            loDataTable.Columns.Add("type", typeof(string));
            loDataTable.Columns.Add("patterntitles", typeof(string));
            loDataTable.Columns.Add("patternvalues", typeof(string));
            loDataTable.Columns.Add("patternimages", typeof(string));
            loDataTable.Columns.Add("value", typeof(string));
            loDataTable.Columns.Add("help", typeof(string));

            // If menu.xml is missing or cannot be read, loMenu stays an empty table with no
            // columns. It is passed by ref to every TranslateItem call below whatever its state.
            DataTable loMenu = new DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Tables[1] is the second table that ReadXml infers from the file. A file that
                    // yields fewer tables throws here, the catch below swallows it, and loMenu
                    // stays empty.
                    loMenu = loDataSet.Tables[1].Copy();
                }
                catch
                {
                    // DO NOTHING
                }
            }

            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // Reads on this session use dirty reads until the level is set back to READ COMMITTED
            // just before disconnecting at the end of the method.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsTargetType = "";
            string lsCategoryType = "";
            string lsDescription = "";
            string lsPriority = "";
            string lsTargetValue = "";
            string lsOwnerLogin = "";
            string lsTicketNumber = "";

            // A null lsTicketId also passes this test and is queried as the empty id, because the
            // null is turned into "" in the query.
            if (lsTicketId != "")
            {
                // Each single quote in the id is doubled so the id stays inside the SQL literal.
                // For example, a'b becomes id='a''b'.
                DataTable ins = loDB.GetDataTable("select * from tic_ticket where id='" + (lsTicketId ?? "").Replace("'", "''") + "'", true);
                // If the query returns several rows, the last row's values win. With no rows,
                // every field stays "" and only provided values fill the form.
                foreach (DataRow dr in ins.Rows)
                {
                    lsTicketNumber = dr["ticketnumber"].ToString();
                    lsTargetType = dr["targettype"].ToString();
                    lsCategoryType = dr["categorytype"].ToString();
                    lsDescription = dr["description"].ToString();
                    lsPriority = dr["priority"].ToString();
                    lsTargetValue = dr["targetvalue"].ToString();
                    lsOwnerLogin = dr["ownerlogin"].ToString();
                }
            }

            // A provided value replaces the stored one only when it is non-empty. An empty
            // argument therefore keeps the stored value and cannot clear a field. The same rule
            // applies to the five checks that follow.
            if (lsProvidedOwnerLogin != "")
            {
                lsOwnerLogin = lsProvidedOwnerLogin;
            }
            if (lsProvidedTargetType != "")
            {
                lsTargetType = lsProvidedTargetType;
            }
            if (lsProvidedTargetValue != "")
            {
                lsTargetValue = lsProvidedTargetValue;
            }
            if (lsProvidedCategoryType != "")
            {
                lsCategoryType = lsProvidedCategoryType;
            }
            if (lsProvidedPriority != "")
            {
                lsPriority = lsProvidedPriority;
            }
            if (lsProvidedDescription != "")
            {
                lsDescription = lsProvidedDescription;
            }

            clsReport loReport = new clsReport("");

            // Rows are added in this order: number, ownerlogin, targettype, an optional
            // targetvalue, categorytype, description and priority. ticketGetHTMLMain renders them
            // in table order.
            DataRow loDataRowRow = loDataTable.NewRow();
            loDataRowRow["name"] = "number";
            loDataRowRow["title"] = clsString.TranslateItem("ticketnumber", "global", lsLanguage, ref loMenu);
            // The comment type makes ticketGetHTMLMain print the value as encoded text with no
            // input, so the ticket number cannot be edited.
            loDataRowRow["type"] = "comment";
            loDataRowRow["value"] = lsTicketNumber;
            loDataTable.Rows.Add(loDataRowRow);

            loDataRowRow = loDataTable.NewRow();
            loDataRowRow["name"] = "ownerlogin";
            loDataRowRow["title"] = clsString.TranslateItem("owner", "global", lsLanguage, ref loMenu);
            loDataRowRow["type"] = "text";
            loDataRowRow["value"] = lsOwnerLogin;
            loDataTable.Rows.Add(loDataRowRow);

            loDataRowRow = loDataTable.NewRow();
            loDataRowRow["name"] = "targettype";
            loDataRowRow["title"] = clsString.TranslateItem("tickettype", "global", lsLanguage, ref loMenu);
            loDataRowRow["type"] = "combobox";

            // These three buffers are reused by each combobox block below, and each block resets
            // them before appending.
            string lsListActualPattern = "";
            string lsListActualValues = "";
            string lsListActualImage = "";

            // The rows returned are read through their text, value and image columns. Each entry
            // is appended followed by a pipe, so the three strings grow in step, one segment per
            // row.
            foreach (DataRow dr in ticketGetDataTargetTypes(lsClientId, true, lsConnectionString, lsLanguage).Rows)
            {
                lsListActualPattern += dr["text"].ToString() + "|";
                lsListActualValues += dr["value"].ToString() + "|";
                // Image paths starting with ~/ are rewritten under /fragments2/. For example,
                // ~/img/a.png becomes /fragments2/img/a.png.
                lsListActualImage += dr["image"].ToString().Replace("~/", "/fragments2/") + "|";
            }
            // The trailing separator is removed so that splitting later yields exactly one segment
            // per row. For example, A|B| becomes A|B. With no rows, the string stays "".
            if (lsListActualPattern.EndsWith("|")) { lsListActualPattern = lsListActualPattern.Substring(0, lsListActualPattern.Length - 1); }
            if (lsListActualValues.EndsWith("|")) { lsListActualValues = lsListActualValues.Substring(0, lsListActualValues.Length - 1); }
            if (lsListActualImage.EndsWith("|")) { lsListActualImage = lsListActualImage.Substring(0, lsListActualImage.Length - 1); }

            loDataRowRow["patterntitles"] = lsListActualPattern;
            loDataRowRow["patternvalues"] = lsListActualValues;
            loDataRowRow["patternimages"] = lsListActualImage;
            // ticketGetHTMLMain compares this value as an exact string against each patternvalues
            // segment to mark the selected option.
            loDataRowRow["value"] = lsTargetType;
            loDataTable.Rows.Add(loDataRowRow);

            try
            {
                // The items depend on the resolved target type, which may come from the ticket or
                // from lsProvidedTargetType. It may also be "" when neither supplies one.
                DataTable loDataTableItems = ticketGetDataTargetItems(lsClientId, lsTargetType, lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
                // The targetvalue row exists only when the target type has items. With none, or
                // with any exception in this block, the form has no target value field.
                if (loDataTableItems.Rows.Count > 0)
                {

                    lsListActualPattern = "";
                    lsListActualValues = "";
                    lsListActualImage = "";

                    foreach (DataRow dr in loDataTableItems.Rows)
                    {
                        lsListActualPattern += dr["text"].ToString() + "|";
                        lsListActualValues += dr["value"].ToString() + "|";
                        lsListActualImage += dr["image"].ToString().Replace("~/", "/fragments2/") + "|";
                    }
                    if (lsListActualPattern.EndsWith("|")) { lsListActualPattern = lsListActualPattern.Substring(0, lsListActualPattern.Length - 1); }
                    if (lsListActualValues.EndsWith("|")) { lsListActualValues = lsListActualValues.Substring(0, lsListActualValues.Length - 1); }
                    if (lsListActualImage.EndsWith("|")) { lsListActualImage = lsListActualImage.Substring(0, lsListActualImage.Length - 1); }

                    loDataRowRow = loDataTable.NewRow();
                    loDataRowRow["name"] = "targetvalue";
                    loDataRowRow["title"] = clsString.TranslateItem("targetvalue", "global", lsLanguage, ref loMenu);
                    loDataRowRow["type"] = "combobox";

                    loDataRowRow["patterntitles"] = lsListActualPattern;
                    loDataRowRow["patternvalues"] = lsListActualValues;
                    loDataRowRow["patternimages"] = lsListActualImage;
                    loDataRowRow["value"] = lsTargetValue;
                    loDataTable.Rows.Add(loDataRowRow);
                }
            }
            catch
            {
            }

            // The Rows.Add call sits at the end of the try, so if fetching the sub types throws,
            // no categorytype row is added and the remaining rows still follow.
            try
            {
                loDataRowRow = loDataTable.NewRow();
                loDataRowRow["name"] = "categorytype";
                loDataRowRow["title"] = clsString.TranslateItem("categorytype", "global", lsLanguage, ref loMenu);
                loDataRowRow["type"] = "combobox";

                lsListActualPattern = "";
                lsListActualValues = "";
                lsListActualImage = "";

                // The category options are looked up by the resolved target type, so changing the
                // target type changes this list.
                foreach (DataRow dr in GetTicketTargetSubTypes(lsTargetType, lsClientId, lsConnectionString, lsLanguage, lsMapPath).Rows)
                {
                    lsListActualPattern += dr["text"].ToString() + "|";
                    lsListActualValues += dr["value"].ToString() + "|";
                    lsListActualImage += dr["image"].ToString().Replace("~/", "/fragments2/") + "|";
                }
                if (lsListActualPattern.EndsWith("|")) { lsListActualPattern = lsListActualPattern.Substring(0, lsListActualPattern.Length - 1); }
                if (lsListActualValues.EndsWith("|")) { lsListActualValues = lsListActualValues.Substring(0, lsListActualValues.Length - 1); }
                if (lsListActualImage.EndsWith("|")) { lsListActualImage = lsListActualImage.Substring(0, lsListActualImage.Length - 1); }

                loDataRowRow["patterntitles"] = lsListActualPattern;
                loDataRowRow["patternvalues"] = lsListActualValues;
                loDataRowRow["patternimages"] = lsListActualImage;
                loDataRowRow["value"] = lsCategoryType;
                loDataTable.Rows.Add(loDataRowRow);
            }
            catch
            {
            }

            loDataRowRow = loDataTable.NewRow();
            loDataRowRow["name"] = "description";
            loDataRowRow["title"] = clsString.TranslateItem("description", "global", lsLanguage, ref loMenu);
            // The textarea type makes ticketGetHTMLMain render a 200px-high multi-line box for the
            // description.
            loDataRowRow["type"] = "textarea";
            loDataRowRow["value"] = lsDescription;
            loDataTable.Rows.Add(loDataRowRow);

            loDataRowRow = loDataTable.NewRow();
            loDataRowRow["name"] = "priority";
            loDataRowRow["title"] = clsString.TranslateItem("priority", "global", lsLanguage, ref loMenu);
            loDataRowRow["type"] = "combobox";
            // The four labels are translated from the keys ticketpriority0 to ticketpriority3.
            // They pair by position with the fixed values 0 to 3 below, so a stored priority of 2
            // selects the third label.
            loDataRowRow["patterntitles"] = clsString.TranslateItem("ticketpriority0", "global", lsLanguage, ref loMenu) + "|" +
                                            clsString.TranslateItem("ticketpriority1", "global", lsLanguage, ref loMenu) + "|" +
                                            clsString.TranslateItem("ticketpriority2", "global", lsLanguage, ref loMenu) + "|" +
                                            clsString.TranslateItem("ticketpriority3", "global", lsLanguage, ref loMenu);
            loDataRowRow["patternvalues"] = "0|1|2|3";
            // Three pipes split into four empty strings, one per priority. ticketGetHTMLMain then
            // gives each option its transparent image fallback.
            loDataRowRow["patternimages"] = "|||";
            loDataRowRow["value"] = lsPriority;
            loDataTable.Rows.Add(loDataRowRow);

            // The isolation level is restored on the session before the connection is closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            return loDataTable;
        }

        /// <summary>
        /// Renders the descriptor table from ticketGetDataMain as a three-column form: title,
        /// control and help button. It then adds a Save button that calls ticketsave and a hidden
        /// hidTicketId field. Each control's id is ticketmain followed by the row's name, for
        /// example ticketmainpriority.
        /// </summary>
        public static string ticketGetHTMLMain(DataTable loDataTable,
                                    string lsClientId,
                                    string lsTicketId,
                                    string lsLanguage,
                                    string lsApplicationPath,
                                    string lsMapPath)
        {

            // menu.xml is loaded the same way as in ticketGetDataMain, and loMenu is left empty on
            // any failure.
            DataTable loMenu = new DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenu = loDataSet.Tables[1].Copy();
                }
                catch
                {
                    // DO NOTHING
                }
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<table style='width: 100%' class='gridsearchtable'>");
            // The colour is toggled before each row is written, so the first row is #ffffff, the
            // second #eeeeee, and so on.
            String lsBackGroundColor = "#eeeeee";

            foreach (DataRow dr in loDataTable.Rows)
            {
                if (lsBackGroundColor == "#eeeeee") { lsBackGroundColor = "#ffffff"; }
                else { lsBackGroundColor = "#eeeeee"; }

                sb.AppendLine("<tr style='background-color: " + lsBackGroundColor + "; height: 36px;'>");
                // The title is inserted without encoding, unlike the values in the control cell.
                sb.AppendLine("<td style='width: 40%;'>" + dr["title"].ToString() + "</td>");
                sb.AppendLine("<td>");

                // A row whose type matches none of the cases gets an empty control cell but still
                // its title and help cells.
                switch (dr["type"].ToString())
                {
                    case "comment":
                        sb.AppendLine(WebUtility.HtmlEncode(dr["value"].ToString()));
                        break;
                    case "text":
                        sb.AppendLine("<input class='choseninput' style='width: 100%;' id='ticketmain" + dr["name"].ToString() + "' value='" + WebUtility.HtmlEncode(dr["value"].ToString()) + "' />");
                        break;
                    case "textarea":
                        sb.AppendLine("<textarea class='choseninput' style='width: 100%; height: 200px' id='ticketmain" + dr["name"].ToString() + "'>" + WebUtility.HtmlEncode(dr["value"].ToString()) + "</textarea>");
                        break;
                    case "combobox":
                        // The current value is also written into an HTML comment, so it appears in
                        // the page source beside the select.
                        sb.AppendLine("<!-- " + WebUtility.HtmlEncode(dr["value"].ToString()) + " -->");
                        // Every select calls ticketmainchange when its choice changes.
                        sb.AppendLine("<select class='chosen' style='width: 100%;' id='ticketmain" + dr["name"].ToString() + "' onchange='ticketmainchange()' >");

                        // liSelected is the position of the current option. It indexes the value
                        // and image lists in parallel with the titles and is not a flag.
                        int liSelected = 0;
                        // An empty patterntitles still splits into one empty segment, which
                        // produces a single option with empty text and value.
                        foreach (string lsValue in dr["patterntitles"].ToString().Split(Convert.ToChar("|")))
                        {
                            string lsSelected = "";
                            // The titles, values and images are matched by position, so the three
                            // lists must have at least as many segments as the titles. Only an
                            // exact, case-sensitive match with the row's value adds the selected
                            // attribute.
                            if (dr["value"].ToString() == dr["patternvalues"].ToString().Split(Convert.ToChar("|"))[liSelected]) { lsSelected = " selected "; }

                            string lsImage = dr["patternimages"].ToString().Split(Convert.ToChar("|"))[liSelected];
                            // An empty image segment is replaced by transparent.png under
                            // lsApplicationPath. This gives every option an img attribute.
                            if (lsImage == "") { lsImage = lsApplicationPath + "/content/images/transparent.png"; }
                            // The try covers only the append. An exception while building one
                            // option drops that option, and the index still advances.
                            try
                            {
                                sb.AppendLine("<option img='" + WebUtility.HtmlEncode(lsImage) + "' value='" + WebUtility.HtmlEncode(dr["patternvalues"].ToString().Split(Convert.ToChar("|"))[liSelected]) + "' " + lsSelected + ">" + WebUtility.HtmlEncode(lsValue) + "</option>");

                            }
                            catch
                            {

                            }

                            liSelected += 1;
                        }

                        sb.AppendLine("</select>");
                        break;

                }

                sb.AppendLine("</td>");
                // Rows from ticketGetDataMain never set help. DBNull prints as "", so they always
                // get the empty 36px cell.
                if (dr["help"].ToString() == "")
                {
                    sb.AppendLine("<td style='width: 36px;' ></td>");
                }
                else
                {
                    // The help text goes into the JSON payload inside the onclick attribute. The
                    // output has the shape
                    // jsoncommondialog(event,"{\"tooltip\":\"...\",\"language\":\"en\"}","tooltipDialog",false).
                    sb.AppendLine("<td style='width: 36px;' ><div onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + dr["help"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"tooltipDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div></td>");
                }
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</table>");
            sb.AppendLine("<br />");
            sb.AppendLine("<div class='divButtonLong' id='butSave' onclick='ticketsave()'>Save</div>");
            sb.AppendLine("<input type='hidden' name='hidTicketId' id='hidTicketId' value='" + WebUtility.HtmlEncode(lsTicketId) + "' />");
            return sb.ToString();
        }

        /// <summary>
        /// Lists the entries of the ipSecurity section for each location element whose path ends
        /// with lsApplicationPath. Each entry becomes a row showing its ipAddress attribute and a
        /// trash link.
        /// </summary>
        public static string ticketGetHTMLSecurityIP(System.Xml.XmlDocument loDocument,
                                                    string lsApplicationPath)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<div style='max-height: 500px; height: 500px; overflow-y: scroll;'>");
            sb.AppendLine("<table style='width: 100%' class='gridsearchtable'>");
            sb.AppendLine("<tr style='background-color: #eeeeee; height: 36px;'>");
            sb.AppendLine("<td style='width: 120px;'>Date</td>");
            sb.AppendLine("<td style='width: 36px;'></td>");
            sb.AppendLine("</tr>");
            String lsBackGroundColor = "#eeeeee";

            // Only direct children of the document element are scanned, and the name is compared
            // in lower case. For example, Location and location both match.
            foreach (System.Xml.XmlNode loNode1 in loDocument.DocumentElement.ChildNodes)
            {
                if (loNode1.Name.ToLower() == "location")
                {
                    // The match is by suffix. For example, a location path of Default Web Site/app
                    // matches lsApplicationPath app.
                    if (loNode1.Attributes["path"].Value.ToString().EndsWith(lsApplicationPath))
                    {
                        // Each matching location must contain
                        // system.webServer/security/ipSecurity, because SelectSingleNode returns
                        // null when the path is absent. Each child node must also carry an
                        // ipAddress attribute.
                        foreach (System.Xml.XmlNode loNode2 in loNode1.SelectSingleNode("system.webServer/security/ipSecurity").ChildNodes)
                        {
                            if (lsBackGroundColor == "#eeeeee") { lsBackGroundColor = "#ffffff"; }
                            else { lsBackGroundColor = "#eeeeee"; }

                            sb.AppendLine("<tr style='background-color: " + lsBackGroundColor + "; height: 36px;'>");
                            sb.AppendLine("<td style='width: 120px;'>" + loNode2.Attributes["ipAddress"].Value.ToString() + "</td>");
                            sb.AppendLine("<td style='width: 36px;'><a href='/fragments2/Shop/Request?request_id='><div class='divButton'><img src='/fragments2/Content/images/trash.svg' style='width: 22px; height: 22px;'></div></a></td>");
                            sb.AppendLine("</tr>");
                        }
                    }
                }
            }

            sb.AppendLine("</table>");
            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Renders a history log as a scrolling table. An empty lsTicketId selects the all-tickets
        /// layout with a ticket number column and three action buttons. A ticket id selects the
        /// single-ticket layout, where only comment entries get an edit button.
        /// </summary>
        public static string ticketGetHTMLHistory(DataTable loDataTable,
                                                    string lsClientId,
                                                    string lsTicketId,
                                                    string lsLanguage,
                                                    string lsApplicationPath,
                                                    string lsMapPath)
        {

            DataTable loMenu = new DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenu = loDataSet.Tables[1].Copy();
                }
                catch
                {
                    // DO NOTHING
                }
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<div style='max-height: 500px; height: 500px; overflow-y: scroll;'>");
            sb.AppendLine("<table style='width: 100%' class='gridsearchtable'>");
            sb.AppendLine("<tr style='background-color: #eeeeee; height: 36px;'>");
            sb.AppendLine("<td style='width: 120px;'>Date</td>");
            // Header and body cells must stay in step. Without a ticket id there are 8 columns:
            // date, number, user, type, comment and three actions. With one there are 5: date,
            // user, type, comment and one action cell.
            if (lsTicketId == "")
            {
                sb.AppendLine("<td style='width: 50px;'>Ticket Number</td>");
            }
            sb.AppendLine("<td>UserName</td>");
            sb.AppendLine("<td>Type</td>");
            sb.AppendLine("<td>Comment</td>");
            if (lsTicketId == "")
            {
                sb.AppendLine("<td style='width: 36px;'></td>");
                sb.AppendLine("<td style='width: 36px;'></td>");
                sb.AppendLine("<td style='width: 36px;'></td>");
            }
            else
            {
                sb.AppendLine("<td style='width: 36px;'></td>");
            }
            sb.AppendLine("</tr>");
            String lsBackGroundColor = "#eeeeee";

            foreach (DataRow dr in loDataTable.Rows)
            {
                if (lsBackGroundColor == "#eeeeee") { lsBackGroundColor = "#ffffff"; }
                else { lsBackGroundColor = "#eeeeee"; }

                sb.AppendLine("<tr style='background-color: " + lsBackGroundColor + "; height: 36px;'>");
                sb.AppendLine("<td style='width: 120px;'>" + dr["dDateTime"].ToString() + "</td>");
                if (lsTicketId == "")
                {
                    sb.AppendLine("<td style='width: 50px;'>" + WebUtility.HtmlEncode(dr["TicketNumber"].ToString()) + "</td>");
                }
                sb.AppendLine("<td>" + WebUtility.HtmlEncode(dr["UserName"].ToString()) + "</td>");
                sb.AppendLine("<td>" + WebUtility.HtmlEncode(dr["sType"].ToString()) + "</td>");
                sb.AppendLine("<td>" + WebUtility.HtmlEncode(dr["shelper_Value"].ToString()) + "</td>");

                // In the all-tickets layout, each row opens the ticket property and delete dialogs
                // with the row's ticketid, and links to the Shop Request page.
                if (lsTicketId == "")
                {
                    sb.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + dr["ticketid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"ticketPropertyDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/tickets.svg' title='" + clsString.TranslateItem("edit", "library", lsLanguage, ref loMenu) + "' style='width: 22px; height: 22px;' /></div></td>");
                }
                if (lsTicketId == "")
                {
                    sb.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + dr["ticketid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"ticketDeleteDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loMenu) + "' style='width: 22px; height: 22px;' /></div></td>");
                }

                if (lsTicketId == "")
                {
                    sb.AppendLine("<td style='width: 36px;'><a href='/fragments2/Shop/Request?request_id=" + dr["ticketid"].ToString() + "'><div class='divButton'><img src='/fragments2/Content/images/report_yellow_success.svg' style='width: 22px; height: 22px;'></div></a></td>");
                }

                // In the single-ticket layout, the action cell is always written, either as an
                // edit button or as an empty td. This keeps the row at five cells.
                if (lsTicketId != "")
                {
                    if (dr["sType"].ToString() == "comment")
                    {
                        // The log edit dialog receives both the ticket id and the entry's
                        // ticketlogid.
                        sb.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + dr["ticketid"].ToString() + "\\\",\\\"ticketlogid\\\":\\\"" + dr["ticketlogid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"ticketLogDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/edit.svg' title='" + clsString.TranslateItem("edit", "library", lsLanguage, ref loMenu) + "' style='width: 22px; height: 22px;' /></div></td>");
                    }
                    else
                    {
                        sb.AppendLine("<td></td>");
                    }
                }
                sb.AppendLine("</tr>");
            }

            sb.AppendLine("</table>");
            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Renders journal entries as an 11-column scrolling table: a checkbox, the display fields,
        /// a charged icon, the total, and edit and delete buttons. The proposed ticket and user ids
        /// are passed only to the edit dialog.
        /// </summary>
        public static string ticketGetHTMLJournal(DataTable loDataTable,
                                        string lsClientId,
                                        string lsProposedTicketId,
                                        string lsProposedUserId,
                                        string lsLanguage,
                                        string lsApplicationPath,
                                        string lsMapPath)
        {

            DataTable loMenu = new DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenu = loDataSet.Tables[1].Copy();
                }
                catch
                {
                    // DO NOTHING
                }
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<div style='max-height: 500px; height: 500px; overflow-y: scroll;'>");
            sb.AppendLine("<table style='width: 100%' class='gridsearchtable'>");
            sb.AppendLine("<tr style='background-color: #eeeeee; height: 36px;'>");
            sb.AppendLine("<td style='width: 36px;'></td>");
            sb.AppendLine("<td style='width: 72px;'>Weekday</td>");
            sb.AppendLine("<td>Ticket</td>");
            sb.AppendLine("<td>Comment</td>");
            sb.AppendLine("<td>StartDate</td>");
            sb.AppendLine("<td>EndDate</td>");
            sb.AppendLine("<td>Break</td>");
            sb.AppendLine("<td style='width: 36px;'></td>");
            sb.AppendLine("<td style='width: 72px;'>Total</td>");
            sb.AppendLine("<td style='width: 36px;'></td>");
            sb.AppendLine("<td style='width: 36px;'></td>");
            sb.AppendLine("</tr>");
            String lsBackGroundColor = "#eeeeee";

            foreach (DataRow dr in loDataTable.Rows)
            {
                if (lsBackGroundColor == "#eeeeee") { lsBackGroundColor = "#ffffff"; }
                else { lsBackGroundColor = "#eeeeee"; }
                sb.AppendLine("<tr style='background-color: " + lsBackGroundColor + "'>");

                sb.AppendLine("<td style='width: 36px;'>");
                sb.AppendLine("<div style='min-width: 36px; width: 36px; overflow: hidden; float: left; padding-top: 4px;'>");
                // The journal id is used as the checkbox value and id and in its name, so one
                // entry's box is checkboxitem followed by that id.
                sb.AppendLine("<input type='checkbox' value='" + dr["journal_id"].ToString() + "' class='checkboxitem' name='checkboxitem" + dr["journal_id"].ToString() + "' id='" + dr["journal_id"].ToString() + "' style='margin: 4px; width: 22px; height: 22px;'>");
                sb.AppendLine("</div>");
                sb.AppendLine("</td>");

                sb.AppendLine("<td style='width: 120px;'>" + dr["shelper_weekday"].ToString() + "</td>");
                sb.AppendLine("<td>" + dr["shelper_title"].ToString() + "</td>");
                sb.AppendLine("<td>" + WebUtility.HtmlEncode(dr["sComment"].ToString()) + "</td>");
                sb.AppendLine("<td>" + dr["dStartDate"].ToString() + "</td>");
                sb.AppendLine("<td>" + dr["dEndDate"].ToString() + "</td>");
                sb.AppendLine("<td>" + dr["shelper_break"].ToString() + "</td>");
                // The charged image path gets the same ~/ to /fragments2/ rewrite as the combobox
                // images.
                sb.AppendLine("<td style='width: 36px;'><img src='" + dr["simage_charged"].ToString().Replace("~/", "/fragments2/") + "' style='width: 22px; height: 22px;' /></td>");
                sb.AppendLine("<td>" + dr["shelper_total"].ToString() + "</td>");
                // The edit dialog gets the journal id along with the caller's proposed ticket and
                // user ids. The delete dialog below gets only the journal id.
                sb.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"journalid\\\":\\\"" + dr["journal_id"].ToString() + "\\\",\\\"ticketid\\\":\\\"" + lsProposedTicketId + "\\\",\\\"userid\\\":\\\"" + lsProposedUserId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"ticketJournalDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/calendar.svg' title='" + clsString.TranslateItem("edit", "library", lsLanguage, ref loMenu) + "' style='width: 22px; height: 22px;' /></div></td>");
                sb.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"journalid\\\":\\\"" + dr["journal_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"ticketJournalDeleteDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loMenu) + "' style='width: 22px; height: 22px;' /></div></td>");
                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</table>");
            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Renders the ticket list as a 17-column scrolling table. The columns are a checkbox,
        /// priority icon, deadline, number, status colour and text, owner, assignee, target icon,
        /// file icons, target, hours, charged icon and four action buttons.
        /// </summary>
        public static string ticketGetHTMLTickets(DataTable loDataTable,
                                            string lsClientId,
                                            string lsUserId,
                                            string lsLanguage,
                                            string lsApplicationPath,
                                            string lsMapPath)
        {

            DataTable loMenu = new DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenu = loDataSet.Tables[1].Copy();
                }
                catch
                {
                    // DO NOTHING
                }
            }


            // An instance is created because GetImageForFileType is called through an object,
            // while TranslateItem and GetColorForTicketStatus are called statically.
            clsString loString = new clsString();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<div style='max-height: 500px; height: 500px; overflow-y: scroll;'>");
            sb.AppendLine("<table style='width: 100%' class='gridsearchtable'>");
            sb.AppendLine("<tr style='background-color: #eeeeee; height: 36px;'>");
            sb.AppendLine("<td style='width: 36px;'></td>");
            sb.AppendLine("<td style='width: 36px;'>Prio</td>");
            sb.AppendLine("<td style='width: 100px;'>Deadline</td>");
            sb.AppendLine("<td><div style='max-width: 36px; overflow: hidden;'>" + clsString.TranslateItem("ticketnumber", "global", lsLanguage, ref loMenu) + "</div></td>");
            sb.AppendLine("<td style='width: 36px;'></td>");
            sb.AppendLine("<td>Status</td>");
            sb.AppendLine("<td>" + clsString.TranslateItem("owner", "global", lsLanguage, ref loMenu) + "</td>");
            sb.AppendLine("<td>" + clsString.TranslateItem("assignee", "global", lsLanguage, ref loMenu) + "</td>");
            sb.AppendLine("<td style='width: 36px;'></td>");
            sb.AppendLine("<td></td>");
            sb.AppendLine("<td>Target</td>");
            sb.AppendLine("<td>Hours</td>");
            sb.AppendLine("<td>Charged</td>");
            sb.AppendLine("<td style='width: 36px;'></td>");
            sb.AppendLine("<td style='width: 36px;'></td>");
            sb.AppendLine("<td style='width: 36px;'></td>");
            sb.AppendLine("<td style='width: 36px;'></td>");
            sb.AppendLine("</tr>");
            String lsBackGroundColor = "#eeeeee";

            foreach (DataRow dr in loDataTable.Rows)
            {
                if (lsBackGroundColor == "#eeeeee") { lsBackGroundColor = "#ffffff"; }
                else { lsBackGroundColor = "#eeeeee"; }
                sb.AppendLine("<tr style='background-color: " + lsBackGroundColor + "'>");

                sb.AppendLine("<td style=\"width: 36px;\">");
                sb.AppendLine("<div style=\"min-width: 36px; width: 36px; overflow: hidden; float: left; padding-top: 4px;\">");
                sb.AppendLine("<input type=\"checkbox\" value=\"" + dr["id"].ToString() + "\" class=\"checkboxitem\" name=\"checkboxitem" + dr["id"].ToString() + "\" id=\"" + dr["id"].ToString() + "\"  style='margin: 4px; width: 22px; height: 22px;' />");
                sb.AppendLine("</div>");
                sb.AppendLine("</td>");

                sb.AppendLine("<td style='width: 36px;'><img src='" + dr["shelper_imageprio"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
                sb.AppendLine("<td>" + dr["shelper_deadline"].ToString() + "</td>");
                // The search tag text is appended right after the encoded ticket number in the
                // same cell.
                sb.AppendLine("<td>" + WebUtility.HtmlEncode(dr["TicketNumber"].ToString()) + dr["shelper_searchtag"].ToString() + "</td>");

                int liStatus = 0;
                // The cast succeeds only when the column holds a boxed Int32. DBNull or any other
                // type leaves liStatus at 0 before the colour lookup.
                try { liStatus = (int)dr["status"]; } catch { }
                sb.AppendLine("<td><div style='float: left; width: 16px; height: 16px; margin: 8px; background-color: " + clsString.GetColorForTicketStatus(liStatus) + "; border: 1px solid #ccc;'></div></td>");

                sb.AppendLine("<td><div style='float: left; height: 22px; margin: 4px;'>" + dr["shelper_status"].ToString() + "</div></td>");
                sb.AppendLine("<td>" + WebUtility.HtmlEncode(dr["shelper_ownername"].ToString()) + "</td>");
                sb.AppendLine("<td>" + WebUtility.HtmlEncode(dr["AssigneeName"].ToString()) + "</td>");
                sb.AppendLine("<td><img src='" + dr["shelper_imagetarget"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
                sb.AppendLine("<td>");
                // shelper_rawfileinstall holds pipe-separated file paths, and each one yields a
                // button. An empty field splits into one empty segment, which the catch below
                // skips.
                foreach (string lsString in dr["shelper_rawfileinstall"].ToString().Split(Convert.ToChar("|")))
                {
                    try
                    {
                        // The URL is built from the part of the path starting at \cluebizdata\,
                        // found case-insensitively, with backslashes turned into slashes. A path
                        // without that folder makes IndexOf return -1, Substring throws, and that
                        // file gets no button.
                        string lsDataUrl = lsApplicationPath + "/" + lsString.Substring(lsString.ToLower().IndexOf("\\cluebizdata\\")).Replace("\\", "/");

                        // In the file and url values, backslashes become pipes and single quotes
                        // are removed. This keeps backslashes from acting as escapes in the JSON
                        // string and keeps a quote from ending the single-quoted onclick
                        // attribute.
                        sb.AppendLine("<div class='divButton' style='float: left;' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"file\\\":\\\"" + lsString.ToString().Replace("\\", "|").Replace("'", "") + "\\\",\\\"url\\\":\\\"" + lsDataUrl.Replace("\\", "|").Replace("'", "") + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"commonFileInfoDialog\",false)' ><img src='" + lsApplicationPath + "/Content/images/" + loString.GetImageForFileType(lsString) + "' title='" + System.IO.Path.GetFileName(lsString) + "' style='width: 22px; height: 22px;' /></div>");
                    }
                    catch
                    {
                        // DO NOTHING
                    }
                }

                sb.AppendLine("</td>");
                sb.AppendLine("<td><div style='max-width: 200px;'>" + dr["shelper_target"].ToString() + "</div></td>");
                sb.AppendLine("<td>" + dr["shelper_hours"].ToString() + "</td>");
                sb.AppendLine("<td><img src='" + dr["simage_charged"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
                // An empty journalid with the row's ticket id and lsUserId opens the journal
                // dialog for a new entry on this ticket.
                sb.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + dr["id"].ToString() + "\\\",\\\"journalid\\\":\\\"\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"ticketJournalDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/calendar.svg' title='" + clsString.TranslateItem("edit", "library", lsLanguage, ref loMenu) + "' style='width: 22px; height: 22px;' /></div></td>");
                sb.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + dr["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"ticketPropertyDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/tickets.svg' title='" + clsString.TranslateItem("edit", "library", lsLanguage, ref loMenu) + "' style='width: 22px; height: 22px;' /></div></td>");
                sb.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + dr["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"ticketDeleteDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loMenu) + "' style='width: 22px; height: 22px;' /></div></td>");
                sb.AppendLine("<td style='width: 36px;'><a href='/fragments2/Shop/Request?request_id=" + dr["id"].ToString() + "'><div class='divButton'><img src='/fragments2/Content/images/report_yellow_success.svg' style='width: 22px; height: 22px;'></div></a></td>");
                sb.AppendLine("</tr>");
            }
            sb.AppendLine("</table>");
            sb.AppendLine("</div>");

            loString = null;

            return sb.ToString();
        }
    }

    
}
