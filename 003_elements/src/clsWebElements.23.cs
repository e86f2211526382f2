/*
 * Builds the HTML for a kanban board from DataTables: one table row per item in loCloneTable,
 * sorted by package title, each with a left cell of details and links and a right cell of five
 * status columns holding ticket cards. kanbanGetHTMLLines picks each item's tickets by status,
 * decides whether the row is shown at all, and hands every card to gui_GetTicket.
 * kanbanScriptValue escapes the values placed inside the inline onclick handlers. With an empty
 * deploy id the result is a complete scrolling table with a header row; otherwise only the row
 * markup is returned. Labels are translated through a table read from an optional menu.xml under
 * the map path.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        #region webfragments
        /// <summary>
        /// Returns the kanban markup as one string. lsStatus acts only through the value
        /// 'onlytickets', and lsResponsible and lsProfileId are only tested for being non-empty, so
        /// these three only hide items without tickets. lbMakeGroup switches each column between
        /// one card per ticket and one card per profile group and category. lbShowPriority adds a
        /// priority row under the responsible name. loClientsMetaTable and the other tables given
        /// to gui_GetTicket are passed on by ref unchanged.
        /// </summary>
        public static string kanbanGetHTMLLines(string lsDeployId, string lsClientId, System.Data.DataTable loCloneTable, System.Data.DataTable loTicketTable, System.Data.DataTable loOrderStatusTable, System.Data.DataTable loOrderStatusTableTitle, System.Data.DataTable loTicketStatusTable, System.Data.DataTable loOwnersTable, System.Data.DataTable loCustomFieldTable, System.Data.DataTable loProfileTable, System.Data.DataTable loCategoryTable, System.Data.DataTable loProfileGroupTable, ref DataTable loClientsMetaTable, string lsStatus, string lsResponsible, string lsProfileId, bool lbMakeGroup, bool lbShowPriority, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Stays an empty table when menu.xml is missing or cannot be read;
            // clsString.TranslateItem then receives this empty table by ref for every translated
            // label.
            System.Data.DataTable loStaticTranslation = new DataTable();
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loMenu = new DataSet();
                    loMenu.ReadXml(lsMapPath + @"\content\menu.xml");
                    // The translations are the second table that ReadXml infers from the file, and
                    // Copy detaches it from the DataSet. A file that yields fewer than two tables
                    // throws here, and the empty catch keeps the empty translation table.
                    loStaticTranslation = loMenu.Tables[1].Copy();
                }
                catch { }
            }
            // These log lines record the deploy id and the row counts of the item and ticket
            // tables before any filtering, all at INFO level.
            writeToLogFile("kanbanGetHTMLLines: deployid " + lsDeployId, ClueLogLevel._2_INFO);
            writeToLogFile("kanbanGetHTMLLines: loCloneTable " + loCloneTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            writeToLogFile("kanbangethtmllines: tickettable " + loTicketTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            System.Text.StringBuilder loSB = new StringBuilder();
            // Declared outside the item loop, so once a package row sets it in deploy mode it
            // stays true for every later row and suppresses their order-status block.
            bool lbOnlyOpen = false;
            // An empty deploy id means a full board: a header table with the five column titles,
            // then an opening scroll div and body table that are closed after the loop. A
            // non-empty deploy id skips all wrappers and returns only tr rows.
            if (lsDeployId == "")
            {
                loSB.AppendLine("<table width='100%' id='scrollTableHeader'>");
                loSB.AppendLine("<thead>");
                #region first row
                loSB.AppendLine("<tr style='height: 60px;'>");
                // This empty 230px header cell lines up with the 230px detail cell at the start of
                // every body row.
                loSB.AppendLine("\t\t\t<th style='width:230px;'>");
                loSB.AppendLine("</th>");
                loSB.AppendLine("<th style='padding-left: 7px; padding-right: 7px; padding-top: 4px; padding-bottom: 4px; height: 60px;'>");
                loSB.AppendLine("                            <div class='kanban'>");
                loSB.AppendLine("                                     <div class='kanbanCol' style='width: 20%; height: 50px; background-color: #f9f9f9; '>");
                // Each title is the sName of the loTicketStatusTable row for that status id, in
                // the order 10, 20, 110, 120, 40, the same order as the body columns. If any of
                // these ids has no row, indexing [0] throws, and as this code is outside any try
                // the exception leaves the method.
                loSB.AppendLine("                <h1 style='color: #aaaaaa; padding-top: 8px;'>" + loTicketStatusTable.Select("orderstatus_id='" + "10" + "'")[0]["sName"].ToString() + "</h1>");
                loSB.AppendLine("</div>");
                loSB.AppendLine("                                     <div class='kanbanCol' style='width: 20%; height: 50px; background-color: #f9f9f9; '>");
                loSB.AppendLine("                <h1 style='color: #aaaaaa; padding-top: 8px;'>" + loTicketStatusTable.Select("orderstatus_id='" + "20" + "'")[0]["sName"].ToString() + " </h1>");
                loSB.AppendLine("</div>");
                // The three coloured columns carry the same guid attributes as the body columns of
                // the same status; the first two header columns have none.
                loSB.AppendLine("                                     <div class='kanbanCol' style='background-color: #FFCC00; width: 20%; height: 50px; ' guid='00000000-0000-0000-0000-000000000110'>");
                loSB.AppendLine("                <h1 style='color: #ffffff; padding-top: 8px;'>" + loTicketStatusTable.Select("orderstatus_id='" + "110" + "'")[0]["sName"].ToString() + "</h1>");
                loSB.AppendLine("</div>");
                loSB.AppendLine("                                     <div class='kanbanCol' style='background-color: #F17B00; width: 20%; height: 50px; ' guid='00000000-0000-0000-0000-000000000120'>");
                loSB.AppendLine("                <h1 style='color: #ffffff; padding-top: 8px;'>" + loTicketStatusTable.Select("orderstatus_id='" + "120" + "'")[0]["sName"].ToString() + "</h1>");
                loSB.AppendLine("</div>");
                loSB.AppendLine("                                     <div class='kanbanCol' style='background-color: #5AA1DD; width: 20%; height: 50px; ' guid='00000000-0000-0000-0000-000000000040'>");
                loSB.AppendLine("                <h1 style='color: #ffffff; padding-top: 8px;'>" + loTicketStatusTable.Select("orderstatus_id='" + "40" + "'")[0]["sName"].ToString() + "</h1>");
                loSB.AppendLine("</div>");
                loSB.AppendLine("                            </div>");
                loSB.AppendLine("</th>");
                loSB.AppendLine("</tr>");
                #endregion
                loSB.AppendLine("</thead>");
                loSB.AppendLine("</table>");
                // Rows scroll inside this 500px div while the header table above stays in place;
                // the div, table and tbody opened here are closed after the loop only in this same
                // mode.
                loSB.AppendLine("<div id='scrollTableDiv' style='height: 500px; overflow: auto;' >");
                loSB.AppendLine("<table width='100%'>");
                loSB.AppendLine("<tbody>");

            }
            // An empty filter with a sort selects every item ordered by shelper_packagetitle
            // ascending. Tickets belong to an item when their TargetValue equals its mainid.
            foreach (DataRow loRow in loCloneTable.Select("", "shelper_packagetitle ASC"))
            {
                writeToLogFile("now inside mainid " + loRow["mainid"].ToString(), ClueLogLevel._2_INFO);
                // All work for one item is inside this try: a failure anywhere logs the message
                // and skips the item. Because the row is collected in loLineSB and only appended
                // to loSB at the end, no half-built row reaches the output.
                try
                {
                    // Six selections against the ticket table: every ticket of this item, then one
                    // set per status value. mainid is quoted into the DataTable filter expression.
                    // Tickets without a profileid are left out of all six.
                    DataRow[] loSelectRowAll = loTicketTable.Select("TargetValue='" + loRow["mainid"].ToString() + "' AND profileid is not null");
                    DataRow[] loSelectRow10 = loTicketTable.Select("TargetValue='" + loRow["mainid"].ToString() + "' and status='10' AND profileid is not null");
                    DataRow[] loSelectRow20 = loTicketTable.Select("TargetValue='" + loRow["mainid"].ToString() + "' and status='20' AND profileid is not null");
                    DataRow[] loSelectRow40 = loTicketTable.Select("TargetValue='" + loRow["mainid"].ToString() + "' and status='40' AND profileid is not null");
                    DataRow[] loSelectRow110 = loTicketTable.Select("TargetValue='" + loRow["mainid"].ToString() + "' and status='110' AND profileid is not null");
                    DataRow[] loSelectRow120 = loTicketTable.Select("TargetValue='" + loRow["mainid"].ToString() + "' and status='120' AND profileid is not null");
                    // When no profiles are loaded at all, the profile condition is dropped and
                    // every ticket of the item counts, so a board without profiles still shows its
                    // tickets.
                    if (loProfileTable.Rows.Count == 0)
                    {
                        loSelectRowAll = loTicketTable.Select("TargetValue='" + loRow["mainid"].ToString() + "' ");
                        loSelectRow10 = loTicketTable.Select("TargetValue='" + loRow["mainid"].ToString() + "' and status='10' ");
                        loSelectRow20 = loTicketTable.Select("TargetValue='" + loRow["mainid"].ToString() + "' and status='20' ");
                        loSelectRow40 = loTicketTable.Select("TargetValue='" + loRow["mainid"].ToString() + "' and status='40' ");
                        loSelectRow110 = loTicketTable.Select("TargetValue='" + loRow["mainid"].ToString() + "' and status='110' ");
                        loSelectRow120 = loTicketTable.Select("TargetValue='" + loRow["mainid"].ToString() + "' and status='120' ");
                    }
                    writeToLogFile("selectrowall: " + loSelectRowAll.Length.ToString(), ClueLogLevel._2_INFO);
                    writeToLogFile("selectrow10: " + loSelectRow10.Length.ToString(), ClueLogLevel._2_INFO);
                    // The count of all selected tickets decides both row visibility and row height
                    // below.
                    int liTicketCount = loSelectRowAll.Length;
                    // The per-item ticket count is only logged in deploy mode; without a deploy id
                    // the same fixed message is logged for every item.
                    if (lsDeployId != "")
                    {
                        writeToLogFile("ticketcount for " + loRow["mainid"].ToString() + " is " + liTicketCount.ToString(), ClueLogLevel._2_INFO);
                    }
                    else
                    {
                        writeToLogFile("deployid is empty", ClueLogLevel._2_INFO);
                    }
                    // An item starts visible and each of the three rules below can only turn it
                    // off, never back on, so their order does not matter.
                    bool lbValid = true;
                    // With lsStatus 'onlytickets', items with no selected tickets are hidden; any
                    // other lsStatus value has no effect here.
                    if (lsStatus == "onlytickets")
                    {
                        if (liTicketCount == 0)
                        {
                            lbValid = false;
                            writeToLogFile("valid is false because of onlytickess", ClueLogLevel._2_INFO);
                        }
                    }
                    // A non-empty responsible or profile filter also hides items without tickets;
                    // whether any ticket matches that responsible or profile is not checked in
                    // this method.
                    if (lsResponsible != "" || lsProfileId != "")
                    {
                        if (liTicketCount == 0)
                        {
                            lbValid = false;
                            writeToLogFile("valid is false because of lsResponsible", ClueLogLevel._2_INFO);
                        }
                    }
                    // In deploy mode every row whose maintype is 'order' is hidden, whatever its
                    // tickets.
                    if (lsDeployId != "")
                    {
                        if (loRow["maintype"].ToString() == "order" )
                        {
                            lbValid = false;
                            writeToLogFile("valid is false because of order", ClueLogLevel._2_INFO);
                        }
                    }
                    // Row markup collects here and is copied to loSB only once the whole row has
                    // been built.
                    System.Text.StringBuilder loLineSB = new StringBuilder();

                    if (lbValid)
                    {
                        writeToLogFile("lbvalid is " + lbValid.ToString(), ClueLogLevel._2_INFO);
                        // The row id is 'mainrow' followed by the item's mainid, one per item.
                        loLineSB.AppendLine("<tr class='rgAltRow' id='mainrow" + loRow["mainid"].ToString() + "'>");
                        // Column height in pixels: 450 by default, 290 for orders and for items
                        // without tickets. The same value sets the right td, every column div and
                        // every content div. Example: a package with 3 tickets gets 450, a package
                        // with 0 tickets gets 290.
                        int liHeight = 450;
                        if (loRow["maintype"].ToString() == "order")
                        {
                            liHeight = 290;
                        }
                        if (liTicketCount == 0)
                        {
                            liHeight = 290;
                        }
                        int liOrder2 = 990;
                        int iOrder = 0;
                        string loOrderStatus_id = "";
                        // Finds this item's place in the order-status list: the loop walks all
                        // statuses sorted by iOrder and keeps the iOrder and id of the one equal
                        // to the item's orderstatus_id, or leaves 0 and an empty id when none
                        // matches. A non-numeric iOrder throws and the empty catch keeps whatever
                        // had been found before.
                        try
                        {
                            foreach (DataRow loRow3 in loOrderStatusTable.Select("", "iOrder ASC"))
                            {
                                if (loRow["orderstatus_id"].ToString() == loRow3["orderstatus_id"].ToString())
                                {
                                    iOrder = Convert.ToInt32(loRow3["iOrder"].ToString());
                                    loOrderStatus_id = loRow3["orderstatus_id"].ToString();
                                }
                            }
                        }
                        catch { }
                        bool lbShowDeleteButton = true;
                        if (iOrder == 5) lbShowDeleteButton = false;
                        if (iOrder == 70) lbShowDeleteButton = false;
                        if (iOrder == 76) lbShowDeleteButton = false;
                        if (iOrder == 80) lbShowDeleteButton = false;
                        // The left cell is fixed at 230px to match the empty header cell and holds
                        // the title, ids, custom fields, links and the order-status block.
                        loLineSB.AppendLine("<td style='width: 230px; border-bottom-color: #aaaaaa; border-bottom-width: 1px; border-bottom-style: solid;' class='searchtag'>");
                        string lsSearchtag = "all";
                        if (liTicketCount > 0)
                        {
                            lsSearchtag = lsSearchtag + " onlytickets";
                        }
                        if (lbShowDeleteButton) lsSearchtag = lsSearchtag + " active";
                        lsSearchtag = lsSearchtag + " " + loOrderStatus_id;
                        // Space-separated project ids of all the item's tickets after 'all';
                        // duplicates are kept. Example: tickets in projects P1, P1 and P2 give
                        // 'all P1 P1 P2'.
                        string lsSearchtagProject = "all";
                        foreach (DataRow loRow5 in loSelectRowAll)
                        {
                            lsSearchtagProject = lsSearchtagProject + " " + loRow5["projectid"].ToString();
                        }
                        // Built the same way from the tickets' profileid values; with an empty
                        // loProfileTable, tickets without a profile add an empty token, giving a
                        // double space.
                        string lsSearchtagProfile = "all";
                        foreach (DataRow loRow5 in loSelectRowAll)
                        {
                            lsSearchtagProfile = lsSearchtagProfile + " " + loRow5["profileid"].ToString();
                        }
                        // lsid and lsid3 live outside the ticket loop, so if reading a column
                        // throws for one ticket the empty catch leaves the previous ticket's
                        // values and they are matched again.
                        string lsid = "";
                        string lsid3 = "";
                        // The trailing space in this seed lets the check after the loop tell
                        // whether any owner matched.
                        string lsSearchtagResponsible = "all ";
                        foreach (DataRow loRow5 in loSelectRowAll)
                        {
                            try
                            {
                                lsid = loRow5["assigneeid"].ToString();
                                lsid3 = loRow5["assigneevalue"].ToString();
                            }
                            catch { }
                            // An owner matches when its value equals the assignee id with one of
                            // the prefixes asp, ext or ads, or when its text equals the assignee
                            // name ignoring case. Each match appends the owner value, so one owner
                            // can appear several times. Example: assigneeid 7 and owner value
                            // 'ext7' give 'all  ext7'.
                            foreach (DataRow loRow20 in loOwnersTable.Rows)
                            {
                                if (lsid != "" && "asp" + lsid == loRow20["value"].ToString())
                                {
                                    lsSearchtagResponsible = lsSearchtagResponsible + " " + loRow20["value"].ToString();
                                }
                                if (lsid != "" && "ext" + lsid == loRow20["value"].ToString())
                                {
                                    lsSearchtagResponsible = lsSearchtagResponsible + " " + loRow20["value"].ToString();
                                }
                                if (lsid != "" && "ads" + lsid == loRow20["value"].ToString())
                                {
                                    lsSearchtagResponsible = lsSearchtagResponsible + " " + loRow20["value"].ToString();
                                }
                                if (lsid3 != "" && lsid3.ToLower() == loRow20["text"].ToString().ToLower())
                                {
                                    lsSearchtagResponsible = lsSearchtagResponsible + " " + loRow20["value"].ToString();
                                }
                            }
                        }
                        // With no match at all the tag becomes 'all none ', so items without a
                        // known responsible carry the token 'none'.
                        if (lsSearchtagResponsible == "all ")
                        {
                            lsSearchtagResponsible = "all none ";
                        }
                        // Starts empty and becomes a space plus the item's sPriority; a missing
                        // sPriority column leaves it empty.
                        string lsSearchtagPriority = "";
                        try
                        {
                            lsSearchtagPriority = lsSearchtagPriority + " " + loRow["sPriority"].ToString();
                        }
                        catch { }
                        // Hidden div holding a single-quoted object keyed by
                        // MainContent_txtSearch, MainContent_ddlPrio, MainContent_ddlProfile,
                        // MainContent_ddlResponsible and MainContent_ddlProject. The search text
                        // is the trimmed package title, a space and the internal id. Every value
                        // is HTML-encoded, which turns quotes and angle brackets in the data into
                        // entities so the object's quoting stays intact.
                        loLineSB.AppendLine("<div style='display: none;' class='searchtag'>{ 'MainContent_txtSearch':'" + WebUtility.HtmlEncode(loRow["shelper_packagetitle"].ToString().Trim() + " " + loRow["shelper_internalid"].ToString()) + "', 'MainContent_ddlPrio':'" + WebUtility.HtmlEncode(lsSearchtagPriority) + "', 'MainContent_ddlProfile':'" + WebUtility.HtmlEncode(lsSearchtagProfile) + "', 'MainContent_ddlResponsible':'" + WebUtility.HtmlEncode(lsSearchtagResponsible) + "', 'MainContent_ddlProject':'" + WebUtility.HtmlEncode(lsSearchtagProject) + "' }</div>");
                        // The title is HTML-encoded and clipped to a 72px box with an ellipsis.
                        loLineSB.AppendLine("<h2 style='text-overflow: ellipsis; overflow: hidden; height: 72px; line-height: 110%;'>" + WebUtility.HtmlEncode(loRow["shelper_packagetitle"].ToString()) + "</h2>");
                        loLineSB.AppendLine("<strong>" + WebUtility.HtmlEncode(loRow["shelper_internalid"].ToString()) + "</strong><br />");

                        // Only items with a non-empty order_id get the custom field lines and the
                        // link table with documentation, order description, delete and UAT
                        // entries.
                        if (loRow["order_id"].ToString() != "")
                        {
                            try
                            {
                                // Each custom field row for this order adds one HTML-encoded
                                // sValue line. A failing select is swallowed and the link table
                                // below still renders.
                                foreach (DataRow loRow5 in loCustomFieldTable.Select("order_id='" + loRow["order_id"].ToString() + "'"))
                                {
                                    loLineSB.AppendLine(WebUtility.HtmlEncode(loRow5["sValue"].ToString()) + "<br />");
                                }
                            }
                            catch { }
                            // The link table is 90% wide and centred; each icon sits in its own
                            // 36px cell after a text label.
                            loLineSB.AppendLine("<center><table style='width: 90%;'>");

                            loLineSB.AppendLine("<tr style='height: 40px;'><td style='text-align: left;'>");
                            // The label comes from the key 'request' in the 'global' section of
                            // the translation table loaded at the top.
                            loLineSB.AppendLine(clsString.TranslateItem("request", "global", lsLanguage, ref loStaticTranslation));
                            loLineSB.AppendLine("</td>");
                            // The order id, client id and language are percent-encoded with
                            // Uri.EscapeDataString before going into the query string.
                            loLineSB.AppendLine("<td style='width: 36px;'><a href='/fragments2/aspwebforms/shared/interface/downloadpdf.aspx?type=documentation&id=" + Uri.EscapeDataString(loRow["order_id"].ToString()) + "&client_id=" + Uri.EscapeDataString(lsClientId) + "&language=" + Uri.EscapeDataString(lsLanguage) + "'><div class='divButton'><img src='/fragments2/Content/images/pdf_blue.svg' style='width: 22px; height: 22px;' /></div></a></td>");
                            loLineSB.AppendLine("<td style='width: 36px;'><a href='/fragments2/shop/orderdescription?order_id=" + loRow["order_id"].ToString() + "'><div class='divButton'><img src='/fragments2/Content/images/report_blue_success.svg' style='width: 22px; height: 22px;' /></div></a></td>");
                            loLineSB.AppendLine("<td style='width: 36px;'>");
                            // The onclick passes a JSON-like string inside a double-quoted
                            // JavaScript literal inside a single-quoted HTML attribute. Each value
                            // goes through kanbanScriptValue, so quotes, backslashes and angle
                            // brackets never appear literally and none of the three levels of
                            // quoting is closed early.
                            loLineSB.AppendLine("<div onclick='orderdeleteclick(event,\"{\\\"clientid\\\":\\\"" + kanbanScriptValue(lsClientId) + "\\\",\\\"orderid\\\":\\\"" + kanbanScriptValue(loRow["order_id"].ToString()) + "\\\",\\\"language\\\":\\\"" + kanbanScriptValue(lsLanguage) + "\\\"}\")' class='divButton' style='float: left;'><img src='/fragments2/Content/images/trash.svg' style='width: 22px; height: 22px;'></div>");
                            loLineSB.AppendLine("</td></tr>");


                            // Only status-40 tickets whose categorytype is 'uat' in any letter
                            // case count. With several of them the loop keeps the id of the last
                            // one in selection order.
                            string lsUATID = "";
                            foreach (DataRow loRow5 in loSelectRow40)
                            {
                                if (loRow5["categorytype"].ToString().ToLower() == "uat")
                                {
                                    lsUATID = loRow5["id"].ToString();
                                }
                            }
                            // Without such a ticket no UAT row is written and the table holds only
                            // the request row.
                            if (lsUATID != "")
                            {
                                loLineSB.AppendLine("<tr style='height: 40px;'><td style='text-align: left;'>");
                                loLineSB.AppendLine("UAT");
                                loLineSB.AppendLine("</td>");
                                loLineSB.AppendLine("<td style='width: 36px;'><a href='/fragments2/aspwebforms/shared/interface/downloadpdf.aspx?type=uatreport&id=" + Uri.EscapeDataString(lsUATID) + "&client_id=" + Uri.EscapeDataString(lsClientId) + "&language=" + Uri.EscapeDataString(lsLanguage) + "'><div class='divButton'><img src='/fragments2/Content/images/pdf_orange.svg' style='width: 22px; height: 22px;' /></div></a></td>");
                                loLineSB.AppendLine("<td style='width: 36px;'><a href='/fragments2/Fragments/InstallRobot/UAT?ticket_id=" + lsUATID + "'><div class='divButton'><img src='/fragments2/Content/images/report_orange_success.svg' style='width: 22px; height: 22px;' /></div></a></td>");
                                loLineSB.AppendLine("<td style='width: 36px;'>");
                                loLineSB.AppendLine("</td></tr>");
                            }
                            // Closes the link table whether or not the UAT row was added.
                            loLineSB.AppendLine("</table></center>");
                        }
                        writeToLogFile("mainrow is maintype " + loRow["maintype"].ToString(), ClueLogLevel._2_INFO);
                        // Only package rows get the add-ticket button and a hidden form for a new
                        // ticket. The hidden div id and the ticket id given to gui_GetTicket both
                        // contain the item's mainid, so each package on the board has its own
                        // form.
                        if (loRow["maintype"].ToString() == "package")
                        {
                            loLineSB.AppendLine("<center>");
                            // ticketid and proposedtickettype are sent empty, proposeddeployid is
                            // this item's mainid and multi is fixed to 'false'. The button text is
                            // the translated 'btnAddTicket' label.
                            loLineSB.AppendLine("<div class='divButton' x='yyyyy' onclick='ticketpropertyclick(event,\"{\\\"clientid\\\":\\\"" + kanbanScriptValue(lsClientId) + "\\\",\\\"ticketid\\\":\\\"\\\",\\\"proposedtickettype\\\":\\\"\\\",\\\"proposeddeployid\\\":\\\"" + kanbanScriptValue(loRow["mainid"].ToString()) + "\\\",\\\"multi\\\":\\\"false\\\",\\\"language\\\":\\\"" + kanbanScriptValue(lsLanguage) + "\\\"}\")' style='width: 160px; padding-top: 4px;' >" + clsString.TranslateItem("btnAddTicket", "global", lsLanguage, ref loStaticTranslation) + "</div>");
                            loLineSB.AppendLine("</center>");
                            // Hidden with display none; its id is 'kanbanNew' plus mainid, and the
                            // Cancel and OK handlers below receive only that mainid.
                            loLineSB.AppendLine("<div id='kanbanNew" + loRow["mainid"].ToString() + "' style='display: none'>");

                            // Called with status 0, the ticket id 'new' plus mainid and empty
                            // values for the other ticket fields. Like every card call below, it
                            // also receives all of the item's tickets in loSelectRowAll by ref.
                            loLineSB.AppendLine(elements.clsWebElements.gui_GetTicket("new" + loRow["mainid"].ToString(), "", "", "", "", "", "", "", "", ref loProfileTable, ref loOwnersTable, ref loCategoryTable, 0, ref loClientsMetaTable, ref loStaticTranslation, lsClientId, lsLanguage, lbMakeGroup, lsApplicationPath, lsMapPath, ref loProfileGroupTable, ref loSelectRowAll));
                            loLineSB.AppendLine("<div style='width: 40%; float: left;' class='divButton' onclick=\"cancelnewticket('" + loRow["mainid"].ToString() + "');\">Cancel</div>&nbsp;");
                            loLineSB.AppendLine("<div style='width: 40%; float: left;' class='divButton' onclick=\"savenewticket('" + loRow["mainid"].ToString() + "');\">OK</div><br />");
                            loLineSB.AppendLine("</div>");
                            // In deploy mode a rendered package switches off the order-status
                            // block for this row and all later ones.
                            if (lsDeployId != "")
                            {
                                lbOnlyOpen = true;
                            }
                        }
                        // The order-status select and responsible block appear only while
                        // lbOnlyOpen is false and order_id has 36 characters, the length of a GUID
                        // in its hyphenated text form; shorter or empty ids skip the block.
                        if (lbOnlyOpen == false && loRow["order_id"].ToString().ToString().Length == 36)
                        {
                            // A second centred table: the first row holds the status select, the
                            // second the responsible name, and an optional third the priority.
                            loLineSB.AppendLine("<center><table style='width: 90%;'><tr style='height: 40px;'><td>");

                            try
                            {
                                // The select's id is 'orderstatus' followed by the order id, one
                                // per order on the board.
                                loLineSB.AppendLine("<select id='orderstatus" + loRow["order_id"].ToString() + "' onchange=\"orderstatuschanged('" + loRow["order_id"].ToString() + "' + this.value);\" style='width: 100%; height: 34px; margin-top: 2px; padding-top: 4px;' class='chosen' >");
                                // Options follow iOrder ascending. A status without a caption in
                                // loOrderStatusTableTitle is left out of the list, and the option
                                // equal to the item's current status is marked selected.
                                foreach (DataRow loRow5 in loOrderStatusTable.Select("", "iOrder ASC"))
                                {
                                    // The colour for each option comes from
                                    // clsString.GetColorForOrderStatus and is written as a color
                                    // attribute on the option.
                                    string lsColor = clsString.GetColorForOrderStatus(loRow5["orderstatus_id"].ToString());
                                    string lsStatusCaption = "";
                                    try
                                    {
                                        // The caption is looked up by iOrder, not by status id. A
                                        // missing row throws inside this inner try and leaves the
                                        // caption empty, which drops the option.
                                        lsStatusCaption = loOrderStatusTableTitle.Select("iOrder='" + loRow5["iOrder"].ToString() + "'")[0]["shelper_status"].ToString();
                                    }
                                    catch { }
                                    if (lsStatusCaption != "")
                                    {
                                        // Comparison is on the orderstatus_id text, so exactly the
                                        // item's current status is selected when it has a caption.
                                        if (loRow["orderstatus_id"].ToString() == loRow5["orderstatus_id"].ToString())
                                        {

                                            loLineSB.AppendLine("<option value='" + loRow5["orderstatus_id"].ToString() + "' selected color='" + lsColor + "'>" + WebUtility.HtmlEncode(lsStatusCaption) + "</option>");
                                            iOrder = Convert.ToInt32(loRow5["iOrder"].ToString());
                                        }
                                        else
                                        {
                                            loLineSB.AppendLine("<option value='" + loRow5["orderstatus_id"].ToString() + "' color='" + lsColor + "'>" + WebUtility.HtmlEncode(lsStatusCaption) + "</option>");
                                        }
                                    }
                                }
                                loLineSB.AppendLine("</select>");
                            }
                            catch
                            {
                            }

                            // The responsible is found through responsible_id with the same asp,
                            // ext and ads prefixes used for the search tag, but without the
                            // case-insensitive name match. If several owners match, the last one
                            // in loOwnersTable wins.
                            string lsWhatId = loRow["responsible_id"].ToString();
                            {
                                string lsWho = "";
                                loLineSB.AppendLine("</td></tr><tr style='height: 40px;'><td>");
                                foreach (DataRow loRow10 in loOwnersTable.Rows)
                                {
                                    string lsText = loRow10["text"].ToString();
                                    string lsValue = loRow10["value"].ToString();
                                    string lsImage = loRow10["image"].ToString();
                                    bool lbValid2 = false;
                                    if (lsWhatId != "" && "asp" + lsWhatId == loRow10["value"].ToString())
                                    {
                                        lbValid2 = true;
                                    }
                                    if (lsWhatId != "" && "ext" + lsWhatId == loRow10["value"].ToString())
                                    {
                                        lbValid2 = true;
                                    }
                                    if (lsWhatId != "" && "ads" + lsWhatId == loRow10["value"].ToString())
                                    {
                                        lbValid2 = true;
                                    }
                                    if (lbValid2)
                                    {
                                        // Backslashes become forward slashes, so a text 'a\b' is
                                        // shown as 'a/b'.
                                        lsWho = lsText.Replace("\\", "/");
                                    }
                                }
                                // With no matching owner lsWho is empty and only the line break is
                                // written.
                                loLineSB.AppendLine(WebUtility.HtmlEncode(lsWho) + "<br />");
                                loLineSB.AppendLine("</td></tr>");
                                // The priority row is shown only when lbShowPriority is set, as an
                                // HTML-encoded sPriority.
                                if (lbShowPriority)
                                {
                                    loLineSB.AppendLine("<tr><td>" + WebUtility.HtmlEncode(loRow["sPriority"].ToString()) + "</td></tr>");
                                }
                                loLineSB.AppendLine("</table></center>");
                            }
                        }
                        loLineSB.AppendLine("</td>");
                        // The right cell uses the same liHeight as the columns inside it, so
                        // taller rows never leave gaps under the cards.
                        loLineSB.AppendLine("<td style='padding-left: 7px; padding-right: 0px; padding-top: 4px; padding-bottom: 4px; height: " + liHeight.ToString() + "px;'>");
                        // The kanban div carries the item's mainid as guid, while each column div
                        // below carries a fixed guid per status.
                        loLineSB.AppendLine("                            <div class='kanban' guid='" + loRow["mainid"].ToString() + "'>");
                        loLineSB.AppendLine("");
                        loLineSB.AppendLine("");
                        loLineSB.AppendLine("");

                        #region statis ausgeben
                        // First column, status 10. Cards are only drawn for package rows; items of
                        // other types get empty columns of the same height.
                        loLineSB.AppendLine("                                     <div class='kanbanCol' style='width: 20%; height: " + liHeight.ToString() + "px; background-color: #f9f9f9;' guid='00000000-0000-0000-0000-000000000010'>");
                        loLineSB.AppendLine("                <div class='kanbanContent' style='height: " + liHeight.ToString() + "px;'>");
                        writeToLogFile("maintype: " + loRow["maintype"].ToString(), ClueLogLevel._2_INFO);

                        if (loRow["maintype"].ToString() == "package")
                        {
                            // Grouped mode: for each profile group row, each status-10 ticket
                            // whose profileid equals the group's profile_id produces a card, but
                            // only the first ticket for each pair of profilegroup_id and
                            // categorytype. The pair is stored as the two values joined, followed
                            // by '|', and checked with Contains. Example: group G1 and category
                            // dev give key 'G1dev'; a second ticket of that group and category is
                            // skipped.
                            if (lbMakeGroup)
                            {
                                string lsProfileGroupList = "";
                                foreach (DataRow loRow2 in loProfileGroupTable.Rows)
                                {
                                    // The outer loop runs over profile groups and the inner one
                                    // over tickets, so cards come out in profile group order
                                    // rather than ticket order.
                                    foreach (DataRow loRow20 in loSelectRow10)
                                    {
                                        if (loRow20["profileid"].ToString() == loRow2["profile_id"].ToString() && !lsProfileGroupList.Contains(loRow2["profilegroup_id"].ToString() + loRow20["categorytype"].ToString()))
                                        {
                                            string lsWhatId2 = "";
                                            string lsWho2 = "";
                                            try
                                            {
                                                lsWhatId2 = loRow20["assigneeid"].ToString();
                                                lsWho2 = loRow20["assigneevalue"].ToString();
                                            }
                                            catch { }
                                            // The key is recorded before the card is built, so
                                            // even a card whose markup holds the marker still
                                            // blocks later tickets of the same group and category.
                                            lsProfileGroupList = lsProfileGroupList + loRow2["profilegroup_id"].ToString() + loRow20["categorytype"].ToString() + "|";
                                            string lsReturn = "";
                                            // The group's profilegroup_id is passed as the ninth
                                            // argument; assignee id and name fall back to empty
                                            // when those columns are missing.
                                            lsReturn = gui_GetTicket(loRow20["id"].ToString(), loRow20["TargetValue"].ToString(), loRow20["categorytype"].ToString(), loRow20["profileid"].ToString(), loRow20["testuat"].ToString(), loRow20["ownerlogin"].ToString(), lsWhatId2, lsWho2, loRow2["profilegroup_id"].ToString(), ref loProfileTable, ref loOwnersTable, ref loCategoryTable, 10, ref loClientsMetaTable, ref loStaticTranslation, lsClientId, lsLanguage, lbMakeGroup, lsApplicationPath, lsMapPath, ref loProfileGroupTable, ref loSelectRowAll);
                                            // The card markup is appended whether or not it
                                            // contains the marker text.
                                            if (!lsReturn.Contains("-- valid is false --"))
                                            {
                                                liOrder2 = 10;
                                            }
                                            loLineSB.AppendLine(lsReturn);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                writeToLogFile("not makegroup", ClueLogLevel._2_INFO);
                                // Ungrouped mode: one card per status-10 ticket in selection
                                // order, with an empty profile group id.
                                foreach (DataRow loRow2 in loSelectRow10)
                                {
                                    string lsWhatId2 = "";
                                    string lsWho2 = "";
                                    try
                                    {
                                        lsWhatId2 = loRow2["assigneeid"].ToString();
                                        lsWho2 = loRow2["assigneevalue"].ToString();
                                    }
                                    catch { }
                                    string lsReturn = "";
                                    lsReturn = elements.clsWebElements.gui_GetTicket(loRow2["id"].ToString(), loRow2["TargetValue"].ToString(), loRow2["categorytype"].ToString(), loRow2["profileid"].ToString(), loRow2["testuat"].ToString(), loRow2["ownerlogin"].ToString(), lsWhatId2, lsWho2, "", ref loProfileTable, ref loOwnersTable, ref loCategoryTable, 10, ref loClientsMetaTable, ref loStaticTranslation, lsClientId, lsLanguage, lbMakeGroup, lsApplicationPath, lsMapPath, ref loProfileGroupTable, ref loSelectRowAll);
                                    loLineSB.AppendLine(lsReturn);
                                }
                            }
                        }
                        loLineSB.AppendLine("                     </div>");
                        loLineSB.AppendLine("                    </div>");
                        #endregion
                        #region in arbeit ausgeben
                        loLineSB.AppendLine("");
                        // Second column, status 20, built the same way as the first with 20 passed
                        // to gui_GetTicket.
                        loLineSB.AppendLine("                                     <div class='kanbanCol' style='width: 20%;height: " + liHeight.ToString() + "px; background-color: #f9f9f9;' guid='00000000-0000-0000-0000-000000000020'>");
                        loLineSB.AppendLine("                <div class='kanbanContent' style='height: " + liHeight.ToString() + "px;'>");
                        if (loRow["maintype"].ToString() == "package")
                        {
                            if (lbMakeGroup)
                            {
                                // Logs how many status-20 tickets were selected before grouping
                                // reduces them.
                                writeToLogFile("loSelectRow20 has " + loSelectRow20.Length.ToString(), ClueLogLevel._2_INFO);
                                string lsProfileGroupList = "";
                                foreach (DataRow loRow2 in loProfileGroupTable.Rows)
                                {
                                    foreach (DataRow loRow20 in loSelectRow20)
                                    {
                                        if (loRow20["profileid"].ToString() == loRow2["profile_id"].ToString()  && !lsProfileGroupList.Contains(loRow2["profilegroup_id"].ToString() + loRow20["categorytype"].ToString()))
                                        {
                                            string lsWhatId2 = "";
                                            string lsWho2 = "";
                                            try
                                            {
                                                lsWhatId2 = loRow20["assigneeid"].ToString();
                                                lsWho2 = loRow20["assigneevalue"].ToString();
                                            }
                                            catch { }
                                            lsProfileGroupList = lsProfileGroupList + loRow2["profilegroup_id"].ToString() + loRow20["categorytype"].ToString() + "|";
                                            string lsReturn = "";
                                            lsReturn = elements.clsWebElements.gui_GetTicket(loRow20["id"].ToString(), loRow20["TargetValue"].ToString(), loRow20["categorytype"].ToString(), loRow20["profileid"].ToString(), loRow20["testuat"].ToString(), loRow20["ownerlogin"].ToString(), lsWhatId2, lsWho2, loRow2["profilegroup_id"].ToString(), ref loProfileTable, ref loOwnersTable, ref loCategoryTable, 20, ref loClientsMetaTable, ref loStaticTranslation, lsClientId, lsLanguage, lbMakeGroup, lsApplicationPath, lsMapPath, ref loProfileGroupTable, ref loSelectRowAll);
                                            if (!lsReturn.Contains("-- valid is false --"))
                                            {
                                                if (liOrder2 >= 20)
                                                {
                                                    liOrder2 = 20;
                                                }
                                            }
                                            loLineSB.AppendLine(lsReturn);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Ungrouped status-20 cards, one per ticket with an empty profile
                                // group id.
                                foreach (DataRow loRow2 in loSelectRow20)
                                {
                                    string lsWhatId2 = "";
                                    string lsWho2 = "";
                                    try
                                    {
                                        lsWhatId2 = loRow2["assigneeid"].ToString();
                                        lsWho2 = loRow2["assigneevalue"].ToString();
                                    }
                                    catch { }
                                    string lsReturn = "";
                                    lsReturn = elements.clsWebElements.gui_GetTicket(loRow2["id"].ToString(), loRow2["TargetValue"].ToString(), loRow2["categorytype"].ToString(), loRow2["profileid"].ToString(), loRow2["testuat"].ToString(), loRow2["ownerlogin"].ToString(), lsWhatId2, lsWho2, "", ref loProfileTable, ref loOwnersTable, ref loCategoryTable, 20, ref loClientsMetaTable, ref loStaticTranslation, lsClientId, lsLanguage, lbMakeGroup, lsApplicationPath, lsMapPath, ref loProfileGroupTable, ref loSelectRowAll);
                                    loLineSB.AppendLine(lsReturn);
                                }
                            }
                        }
                        loLineSB.AppendLine("                     </div>");
                        loLineSB.AppendLine("                    </div>");
                        #endregion
                        #region in planung ausgeben
                        loLineSB.AppendLine("");
                        // Third column, status 110; in grouped mode its returned markup is
                        // appended without checking for the marker.
                        loLineSB.AppendLine("                                     <div class='kanbanCol' style='background-color: #FFCC00; width: 20%;height: " + liHeight.ToString() + "px;' guid='00000000-0000-0000-0000-000000000110'>");
                        loLineSB.AppendLine("                <div class='kanbanContent' style='height: " + liHeight.ToString() + "px;'>");
                        if (loRow["maintype"].ToString() == "package")
                        {
                            if (lbMakeGroup)
                            {
                                string lsProfileGroupList = "";
                                foreach (DataRow loRow2 in loProfileGroupTable.Rows)
                                {
                                    foreach (DataRow loRow20 in loSelectRow110)
                                    {
                                        if (loRow20["profileid"].ToString() == loRow2["profile_id"].ToString()  && !lsProfileGroupList.Contains(loRow2["profilegroup_id"].ToString() + loRow20["categorytype"].ToString()))
                                        {
                                            string lsWhatId2 = "";
                                            string lsWho2 = "";
                                            try
                                            {
                                                lsWhatId2 = loRow20["assigneeid"].ToString();
                                                lsWho2 = loRow20["assigneevalue"].ToString();
                                            }
                                            catch { }
                                            lsProfileGroupList = lsProfileGroupList + loRow2["profilegroup_id"].ToString() + loRow20["categorytype"].ToString() + "|";
                                            string lsReturn = "";
                                            lsReturn = elements.clsWebElements.gui_GetTicket(loRow20["id"].ToString(), loRow20["TargetValue"].ToString(), loRow20["categorytype"].ToString(), loRow20["profileid"].ToString(), loRow20["testuat"].ToString(), loRow20["ownerlogin"].ToString(), lsWhatId2, lsWho2, loRow2["profilegroup_id"].ToString(), ref loProfileTable, ref loOwnersTable, ref loCategoryTable, 110, ref loClientsMetaTable, ref loStaticTranslation, lsClientId, lsLanguage, lbMakeGroup, lsApplicationPath, lsMapPath, ref loProfileGroupTable, ref loSelectRowAll);
                                            loLineSB.AppendLine(lsReturn);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Ungrouped status-110 cards, one per ticket.
                                foreach (DataRow loRow2 in loSelectRow110)
                                {
                                    string lsWhatId2 = "";
                                    string lsWho2 = "";
                                    try
                                    {
                                        lsWhatId2 = loRow2["assigneeid"].ToString();
                                        lsWho2 = loRow2["assigneevalue"].ToString();
                                    }
                                    catch { }
                                    string lsReturn = "";
                                    lsReturn = elements.clsWebElements.gui_GetTicket(loRow2["id"].ToString(), loRow2["TargetValue"].ToString(), loRow2["categorytype"].ToString(), loRow2["profileid"].ToString(), loRow2["testuat"].ToString(), loRow2["ownerlogin"].ToString(), lsWhatId2, lsWho2, "", ref loProfileTable, ref loOwnersTable, ref loCategoryTable, 110, ref loClientsMetaTable, ref loStaticTranslation, lsClientId, lsLanguage, lbMakeGroup, lsApplicationPath, lsMapPath, ref loProfileGroupTable, ref loSelectRowAll);
                                    loLineSB.AppendLine(lsReturn);
                                }
                            }
                        }
                        loLineSB.AppendLine("                     </div>");
                        loLineSB.AppendLine("                    </div>");
                        #endregion
                        #region in Pruefung ausgeben
                        loLineSB.AppendLine("");
                        // Fourth column, status 120, same structure as the status-110 column.
                        loLineSB.AppendLine("                                     <div class='kanbanCol' style='background-color: #F17B00; width: 20%;height: " + liHeight.ToString() + "px;' guid='00000000-0000-0000-0000-000000000120'>");
                        loLineSB.AppendLine("                <div class='kanbanContent' style='height: " + liHeight.ToString() + "px;'>");
                        if (loRow["maintype"].ToString() == "package")
                        {
                            if (lbMakeGroup)
                            {
                                string lsProfileGroupList = "";
                                foreach (DataRow loRow2 in loProfileGroupTable.Rows)
                                {
                                    foreach (DataRow loRow20 in loSelectRow120)
                                    {
                                        if (loRow20["profileid"].ToString() == loRow2["profile_id"].ToString()  && !lsProfileGroupList.Contains(loRow2["profilegroup_id"].ToString() + loRow20["categorytype"].ToString()))
                                        {
                                            string lsWhatId2 = "";
                                            string lsWho2 = "";
                                            try
                                            {
                                                lsWhatId2 = loRow20["assigneeid"].ToString();
                                                lsWho2 = loRow20["assigneevalue"].ToString();
                                            }
                                            catch { }
                                            lsProfileGroupList = lsProfileGroupList + loRow2["profilegroup_id"].ToString() + loRow20["categorytype"].ToString() + "|";
                                            string lsReturn = "";
                                            lsReturn = elements.clsWebElements.gui_GetTicket(loRow20["id"].ToString(), loRow20["TargetValue"].ToString(), loRow20["categorytype"].ToString(), loRow20["profileid"].ToString(), loRow20["testuat"].ToString(), loRow20["ownerlogin"].ToString(), lsWhatId2, lsWho2, loRow2["profilegroup_id"].ToString(), ref loProfileTable, ref loOwnersTable, ref loCategoryTable, 120, ref loClientsMetaTable, ref loStaticTranslation, lsClientId, lsLanguage, lbMakeGroup, lsApplicationPath, lsMapPath, ref loProfileGroupTable, ref loSelectRowAll);
                                            loLineSB.AppendLine(lsReturn);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Ungrouped status-120 cards, one per ticket.
                                foreach (DataRow loRow2 in loSelectRow120)
                                {
                                    string lsWhatId2 = "";
                                    string lsWho2 = "";
                                    try
                                    {
                                        lsWhatId2 = loRow2["assigneeid"].ToString();
                                        lsWho2 = loRow2["assigneevalue"].ToString();
                                    }
                                    catch { }
                                    string lsReturn = "";
                                    lsReturn = elements.clsWebElements.gui_GetTicket(loRow2["id"].ToString(), loRow2["TargetValue"].ToString(), loRow2["categorytype"].ToString(), loRow2["profileid"].ToString(), loRow2["testuat"].ToString(), loRow2["ownerlogin"].ToString(), lsWhatId2, lsWho2, "", ref loProfileTable, ref loOwnersTable, ref loCategoryTable, 120, ref loClientsMetaTable, ref loStaticTranslation, lsClientId, lsLanguage, lbMakeGroup, lsApplicationPath, lsMapPath, ref loProfileGroupTable, ref loSelectRowAll);
                                    loLineSB.AppendLine(lsReturn);
                                }
                            }
                        }
                        loLineSB.AppendLine("                     </div>");
                        loLineSB.AppendLine("                    </div>");
                        #endregion
                        #region fertig ausgeben
                        loLineSB.AppendLine("");
                        // Fifth column, status 40; its tickets are the same ones searched for the
                        // UAT link in the left cell.
                        loLineSB.AppendLine("                                     <div class='kanbanCol' style='background-color: #5AA1DD; width: 20%;height: " + liHeight.ToString() + "px;' guid='00000000-0000-0000-0000-000000000040'>");
                        loLineSB.AppendLine("                <div class='kanbanContent' style='height: " + liHeight.ToString() + "px;'>");
                        if (loRow["maintype"].ToString() == "package")
                        {
                            if (lbMakeGroup)
                            {
                                string lsProfileGroupList = "";
                                foreach (DataRow loRow2 in loProfileGroupTable.Rows)
                                {
                                    foreach (DataRow loRow20 in loSelectRow40)
                                    {
                                        if (loRow20["profileid"].ToString() == loRow2["profile_id"].ToString()  && !lsProfileGroupList.Contains(loRow2["profilegroup_id"].ToString() + loRow20["categorytype"].ToString()))
                                        {
                                            string lsWhatId2 = "";
                                            string lsWho2 = "";
                                            try
                                            {
                                                lsWhatId2 = loRow20["assigneeid"].ToString();
                                                lsWho2 = loRow20["assigneevalue"].ToString();
                                            }
                                            catch { }
                                            lsProfileGroupList = lsProfileGroupList + loRow2["profilegroup_id"].ToString() + loRow20["categorytype"].ToString() + "|";
                                            string lsReturn = "";
                                            lsReturn = elements.clsWebElements.gui_GetTicket(loRow20["id"].ToString(), loRow20["TargetValue"].ToString(), loRow20["categorytype"].ToString(), loRow20["profileid"].ToString(), loRow20["testuat"].ToString(), loRow20["ownerlogin"].ToString(), lsWhatId2, lsWho2, loRow2["profilegroup_id"].ToString(), ref loProfileTable, ref loOwnersTable, ref loCategoryTable, 40, ref loClientsMetaTable, ref loStaticTranslation, lsClientId, lsLanguage, lbMakeGroup, lsApplicationPath, lsMapPath, ref loProfileGroupTable, ref loSelectRowAll);
                                            if (!lsReturn.Contains("-- valid is false --"))
                                            {
                                                if (liOrder2 >= 40)
                                                {
                                                    liOrder2 = 40;
                                                }
                                            }
                                            loLineSB.AppendLine(lsReturn);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Ungrouped status-40 cards, one per ticket.
                                foreach (DataRow loRow2 in loSelectRow40)
                                {
                                    string lsWhatId2 = "";
                                    string lsWho2 = "";
                                    try
                                    {
                                        lsWhatId2 = loRow2["assigneeid"].ToString();
                                        lsWho2 = loRow2["assigneevalue"].ToString();
                                    }
                                    catch { }
                                    string lsReturn = "";
                                    lsReturn = elements.clsWebElements.gui_GetTicket(loRow2["id"].ToString(), loRow2["TargetValue"].ToString(), loRow2["categorytype"].ToString(), loRow2["profileid"].ToString(), loRow2["testuat"].ToString(), loRow2["ownerlogin"].ToString(), lsWhatId2, lsWho2, "", ref loProfileTable, ref loOwnersTable, ref loCategoryTable, 40, ref loClientsMetaTable, ref loStaticTranslation, lsClientId, lsLanguage, lbMakeGroup, lsApplicationPath, lsMapPath, ref loProfileGroupTable, ref loSelectRowAll);
                                    loLineSB.AppendLine(lsReturn);
                                }
                            }
                        }
                        loLineSB.AppendLine("                     </div>");
                        loLineSB.AppendLine("                    </div>");
                        #endregion
                        loLineSB.AppendLine("");
                        loLineSB.AppendLine("");
                        loLineSB.AppendLine("                            </div>");
                        loLineSB.AppendLine("                        </td>");
                        loLineSB.AppendLine("\t\t</tr>");
                        // Reached only when every step of the row succeeded, so a failing row adds
                        // nothing to the output.
                        loSB.Append(loLineSB.ToString());
                    }
                }
                catch (System.Exception ex)
                {
                    // Only the exception message is logged, at INFO level, and the loop continues
                    // with the next item.
                    writeToLogFile("ex: " + ex.Message, ClueLogLevel._2_INFO);
                }
            }
            // Closes the tbody, table and scroll div opened before the loop; in deploy mode
            // nothing was opened, so nothing is closed.
            if (lsDeployId == "")
            {
                loSB.AppendLine("</tbody>");
                loSB.AppendLine("\t\t</table>");
                loSB.AppendLine("</div>");
            }
            // In deploy mode the result is an empty string when no item is valid; in full-board
            // mode it still holds the header and an empty body.
            return loSB.ToString();
        }

        private static string kanbanScriptValue(string lsValue)
        {
            StringBuilder loSB = new StringBuilder();
            // Null is treated as empty and gives an empty result. Characters are taken one UTF-16
            // unit at a time, so a character outside the basic plane becomes two escapes, one per
            // surrogate.
            foreach (char lcChar in lsValue ?? "")
            {
                // char.IsLetterOrDigit accepts all Unicode letters and digits, so accented letters
                // pass through unescaped.
                if (char.IsLetterOrDigit(lcChar) || lcChar == '-' || lcChar == '_' || lcChar == '.')
                {
                    loSB.Append(lcChar);
                }
                else
                {
                    // A char is at most 0xFFFF, so the x4 format always yields exactly four hex
                    // digits.
                    loSB.Append("\\\\u").Append(((int)lcChar).ToString("x4"));
                }
            }
            return loSB.ToString();
        }
        #endregion
    }
}
