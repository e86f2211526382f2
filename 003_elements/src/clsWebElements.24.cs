/*
 * Builds HTML fragments as strings for a ticket board and for printer–computer link lists, and
 * loads the DataTables that the printer fragments read. gui_GetTicket renders one ticket card,
 * either for a single profile or, when grouping is requested, with one row per profile of a
 * profile group; the state of that group decides whether the card is hidden. Each printer data
 * method opens a clsDB connection, switches to read-uncommitted isolation for its query, then
 * restores read-committed and disconnects before returning a table, and the matching HTML method
 * walks that table's rows. Button handlers in the markup receive JSON-like payloads with
 * backslash-escaped quotes inside single-quoted onclick attributes, so quoting must stay balanced
 * when these strings are edited.
 */
using System;
using System.Linq;
using System.Data;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using WelraNex;

#region Using directives


#endregion


namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Renders one kanban ticket card as an HTML string in up to four parts. The header is a
        /// category picker for ids starting with "new", and otherwise a translated title with a
        /// delete button. Next comes either the single profile's title or, when lbMakeGroup is
        /// true, a per-profile list for lsProfileGroupId built from loGroupTicketContent. Last come
        /// the owner and assignee names and, for saved ungrouped tickets, a mail button and a Test
        /// link. A grouped card that fails the status check is still returned, but wrapped in a
        /// hidden div.
        /// </summary>
        protected static string gui_GetTicket(string lsTicketId, string lsDeployId, string lsCategoryType, string lsProfileId, string lsTestUAT, string lsOwnerLogin, string lsAssigneeId, string lsAssigneeValue, string lsProfileGroupId, ref DataTable loProfileTable, ref DataTable loOwnersTable, ref DataTable loCategoryTypeTable, int liActualStatus, ref DataTable loClientsMetaTable, ref DataTable loItemTable, string lsClientId, string lsLanguage, bool lbMakeGroup, string lsApplicationPath, string lsMapPath, ref DataTable loProfileGroupTable, ref DataRow[] loGroupTicketContent)
        {

            // Stays true unless the grouped status check below rejects the card for the column
            // given by liActualStatus. It is read only at the end, to decide whether to hide the
            // card.
            bool lbValid = true;
            writeToLogFile("gui_getticket " + lsTicketId, ClueLogLevel._2_INFO);

            System.Text.StringBuilder html = new System.Text.StringBuilder();
            // Client script reads the encoded ticket id and category from these attributes, and
            // the background colour is chosen from the category type.
            html.AppendLine("<div class='kanbanEl' guid='" + System.Net.WebUtility.HtmlEncode(lsTicketId) + "' category='" + System.Net.WebUtility.HtmlEncode(lsCategoryType) + "' ");
            html.AppendLine("style='background: " + clsString.GetColorForTicketType(lsCategoryType) + ";' ");
            html.AppendLine(">");

            // Ids beginning with "new" mark a card that has not been saved yet. Such a card gets a
            // category picker instead of a title, and later gets no mail button or Test link.
            if (lsTicketId.StartsWith("new"))
            {
                html.AppendLine("New<br />");
                // Choosing a category calls profileclick with the chosen value followed directly
                // by the ticket id, so "uat" and "new1" give "uatnew1".
                html.AppendLine("<select id='category" + lsTicketId + "' onchange=\"profileclick(this.value + '" + lsTicketId + "');\" style='width: 98%; height: 34px;  color: #000; margin-top: 2px;'>");
                // The placeholder has an empty value and is preselected, so picking any real
                // category changes the value and fires onchange.
                html.AppendLine("  <option value='' selected>(Category)</option>");
                // Category rows must have "value" and "text" columns. An empty table leaves only
                // the placeholder in the list.
                if (loCategoryTypeTable.Rows.Count > 0)
                {
                    foreach (DataRow rowCategory in loCategoryTypeTable.Rows)
                    {
                        html.AppendLine("  <option value='" + System.Net.WebUtility.HtmlEncode(rowCategory["value"].ToString()) + "'>" + System.Net.WebUtility.HtmlEncode(rowCategory["text"].ToString()) + "</option>");
                    }
                }
                html.AppendLine("</select>");
                html.AppendLine("<br />");
            }
            else
            {
                // The translation key is "category" followed by the type, for example
                // "categoryuat". An empty translation falls back to the raw type text.
                string lsCategoryTitle = clsString.TranslateItem("category" + lsCategoryType, "global", lsLanguage, ref loItemTable);
                if (lsCategoryTitle == "") { lsCategoryTitle = lsCategoryType; }

                string lsMetaValue = "";
                // Only "other" and "deployment" can be renamed per client through
                // loClientsMetaTable. If several meta rows match, the last row's sValue wins, and
                // an empty value keeps the translated title.
                switch (lsCategoryType)
                {
                    case "other":
                        foreach (DataRow rowMeta in loClientsMetaTable.Select("sName='ticketcategoryother'"))
                        {
                            lsMetaValue = rowMeta["sValue"].ToString();
                        }
                        if (lsMetaValue != "") { lsCategoryTitle = lsMetaValue; }
                        break;
                    case "deployment":
                        foreach (DataRow rowMeta in loClientsMetaTable.Select("sName='ticketcategorydeployment'"))
                        {
                            lsMetaValue = rowMeta["sValue"].ToString();
                        }
                        if (lsMetaValue != "") { lsCategoryTitle = lsMetaValue; }
                        break;
                }

                html.AppendLine("<table style='width: 100%'><tr><td style='width: 90%'><h1>" + System.Net.WebUtility.HtmlEncode(lsCategoryTitle) + "</h1></td>");
                // The delete payload tells the server whether to remove the whole group. It is
                // "true" only when the card is rendered grouped.
                string lsDeleteGroup = "false";
                if (lbMakeGroup) { lsDeleteGroup = "true"; }
                html.AppendLine("<td style='width: 22px'><div style='width: 100%; width: 20px; height: 18px; padding-top: 0px; margin-top: 0px; float: right; line-height: 14px;' id='btndeleteticket" + lsTicketId + "' class='divButton' " +
                                "onclick='ticketdeleteclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + lsTicketId + "\\\",\\\"deployid\\\":\\\"" + lsDeployId + "\\\",\\\"deletegroup\\\":\\\"" + lsDeleteGroup + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\");'>x</div></td></tr></table>");
            }

            //Declarations for the group levels
            int minvalue = 10;
            // Despite their names, after the group scan minvalue holds the highest member status
            // (never below 10) and maxvalue holds the lowest (never above 990). Outside grouped
            // mode they stay at 10 and 990, and both end up in HTML comments at the bottom of the
            // card.
            int maxvalue = 990;
            writeToLogFile("gui_getticket makegroup " + lbMakeGroup.ToString(), ClueLogLevel._2_INFO);
            if (!lbMakeGroup)
            {

                // Each profile row whose profile_id equals lsProfileId adds a title row with a
                // properties button that sends prefergrouping false. If no row matches, nothing is
                // added here.
                foreach (DataRow rowProfile in loProfileTable.Rows)
                {
                    if (lsProfileId == rowProfile["profile_id"].ToString())
                        {
                            html.AppendLine("<table style='width: 100%;'>");
                            html.AppendLine("<tr style='height: 36px;'><td style='text-align: left;'>");
                            html.AppendLine("<strong>" + System.Net.WebUtility.HtmlEncode(rowProfile["profiletitle"].ToString()) + "</strong>");
                            html.AppendLine("</td><td style='width: 36px;'>");
                            html.AppendLine("<div onclick='ticketpropertyclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + lsTicketId + "\\\",\\\"prefergrouping\\\":\\\"false\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'>" +
                                            "<img src='/fragments2/Content/images/tickets.svg' style='width: 22px; height: 22px;'></div>");
                            html.AppendLine("</td></tr>");
                            html.AppendLine("</table>");
                        }

                }


                // With no profile rows at all, the properties button is still shown, only without
                // a title.
                if (loProfileTable.Rows.Count == 0)
                {



                    html.AppendLine("<table style='width: 100%;'>");
                    html.AppendLine("<tr style='height: 36px;'><td style='text-align: left;'>");
                    html.AppendLine("</td><td style='width: 36px;'>");
                    html.AppendLine("<div onclick='ticketpropertyclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + lsTicketId + "\\\",\\\"prefergrouping\\\":\\\"false\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'>" +
                                            "<img src='/fragments2/Content/images/tickets.svg' style='width: 22px; height: 22px;'></div>");
                    html.AppendLine("</td></tr>");
                    html.AppendLine("</table>");

                }
            }
            else
            {

                //gegroepeerd: 
                try
                {
                    // Defaults to 0 when the group table cannot be read, and a count of 0 skips
                    // both grouped sections below.
                    int profilegroupcount = 0;
                    try
                    {
                        profilegroupcount = loProfileGroupTable.Rows.Count;
                    }
                    catch { }
                    writeToLogFile("gui_getticket  profilegroupcount " + profilegroupcount, ClueLogLevel._2_INFO);
                    writeToLogFile("gui_getticket  loProfileGroupTable " + loProfileGroupTable.Rows.Count, ClueLogLevel._2_INFO);

                    // Semicolon-separated list of group ids already seen. A group that appears on
                    // several rows, one per member profile, therefore gets its title row only
                    // once.
                    string idsAlreadyAdded = "";

                    if (profilegroupcount > 0)
                    {
                        // Only the row for lsProfileGroupId produces output, and its properties
                        // button asks for grouping with prefergrouping true. A row that throws is
                        // logged and skipped.
                        foreach (DataRow rowProfileGroup in loProfileGroupTable.Rows)
                        {
                            try
                            {
                                if (!(idsAlreadyAdded.Contains(rowProfileGroup["profilegroup_id"].ToString())))
                                {
                                    idsAlreadyAdded = idsAlreadyAdded + rowProfileGroup["profilegroup_id"].ToString() + ";";
                                    if (lsProfileGroupId == rowProfileGroup["profilegroup_id"].ToString())
                                    {
                                        html.AppendLine("<table style='width: 100%;'>");
                                        html.AppendLine("<tr style='height: 36px;'><td style='text-align: left;'>");
                                        html.AppendLine("<strong>" + System.Net.WebUtility.HtmlEncode(rowProfileGroup["profilegrouptitle"].ToString()) + "</strong>");
                                        html.AppendLine("</td><td style='width: 32px;'>");
                                        html.AppendLine("<div onclick='ticketpropertyclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + lsTicketId + "\\\",\\\"prefergrouping\\\":\\\"true\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'>" +
                                            "<img src='/fragments2/Content/images/tickets.svg' style='width: 22px; height: 22px;'></div>");
                                        html.AppendLine("</td></tr>");
                                        html.AppendLine("</table>");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                writeToLogFile("errorprofilegroup: " + ex.Message, ClueLogLevel._2_INFO);
                            }
                        }



                    }

                    if (profilegroupcount > 0)
                    {

                        try
                        {
                            DataRow[] rowsProfileInGroup = null;
                            // Selects the member profiles of this group. For each one, the last
                            // ticket in loGroupTicketContent with the same profile id and this
                            // card's category supplies the status; members without such a ticket
                            // are ignored.
                            rowsProfileInGroup = loProfileGroupTable.Select("profilegroup_id='" + lsProfileGroupId + "'");
                            for (int k = 0; k < rowsProfileInGroup.Length; k++)
                            {
                                DataRow rowprofile = rowsProfileInGroup[k];

                                int numValue = -1;
                                foreach (DataRow ticket in loGroupTicketContent)
                                {
                                    if (ticket["Profileid"].ToString() == rowprofile["profile_id"].ToString() && ticket["categorytype"].ToString() == lsCategoryType)
                                    {
                                        numValue = System.Convert.ToInt32(ticket["status"]);
                                    }
                                }
                                if (numValue != -1)
                                {
                                    // Example: member statuses 20 and 40 give minvalue 40 and
                                    // maxvalue 20, while a single member at 10 gives 10 and 10.
                                    if (numValue > minvalue) { minvalue = numValue; }
                                    if (numValue < maxvalue) { maxvalue = numValue; }
                                }
                            }
                            // Keeps the card only in the column that matches its group. Column 10
                            // needs the lowest status at 10 or below; column 20 needs the lowest
                            // in 20..39; column 40 needs the lowest at least 40 and the highest at
                            // most 40. With statuses 20 and 40 only column 20 keeps the card, and
                            // with no matching tickets maxvalue stays 990, so only column 40 keeps
                            // it. Any other liActualStatus leaves the card visible.
                            switch (liActualStatus)
                            {
                                case 10:
                                    if (maxvalue > 10) { lbValid = false; };
                                    break;
                                case 20:
                                    if (maxvalue < 20) { lbValid = false; };
                                    if (maxvalue >= 40) { lbValid = false; };
                                    break;
                                case 40:
                                    if (maxvalue < 40 || minvalue > 40) { lbValid = false; };
                                    break;
                            }


                            // A second pass over the same members renders one row per profile. Its
                            // ticket lookup mirrors the first pass and keeps the last match's id
                            // and status.
                            rowsProfileInGroup = loProfileGroupTable.Select("profilegroup_id='" + lsProfileGroupId + "'");
                            for (int k = 0; k < rowsProfileInGroup.Length; k++)
                            {
                                DataRow rowprofile = rowsProfileInGroup[k];
                                bool tableexist = false;
                                int ticketstatus = -1;
                                // ticketguid keeps this initial text when the profile has no
                                // matching ticket, and the activate button then sends that text as
                                // currentticketid.
                                string ticketguid = "00000000-0000-0000-0000-000000000000";



                                foreach (DataRow ticket in loGroupTicketContent)
                                {

                                    if (ticket["Profileid"].ToString() == rowprofile["profile_id"].ToString() && ticket["categorytype"].ToString() == lsCategoryType)
                                    {
                                        tableexist = true;
                                        ticketguid = ticket["id"].ToString();
                                        ticketstatus = System.Convert.ToInt32(ticket["status"]);
                                        try
                                        {
                                            ticket["testuat"].ToString();
                                        }
                                        catch
                                        { }
                                    }

                                }
                                if (tableexist)
                                {

                                    // Only column 20 pre-ticks the checkbox, and only for a member
                                    // ticket already at status 40.
                                    string lschecked = "";
                                    switch (liActualStatus)
                                    {

                                        case 10:
                                            break;
                                        case 20:
                                            if (ticketstatus == 40)
                                            {
                                                lschecked = " checked";
                                            }
                                            break;
                                    }
                                    // lsmagnifywhite is never given another value here, so its
                                    // cell stays empty.
                                    string lsmagnifywhite = "";
                                    string lstestlink = "";

                                    // uat and sat members get a [T] link to that member ticket's
                                    // UAT page, and other categories leave the cell empty. For
                                    // sat, a non-empty id gives the link; otherwise non-breaking
                                    // spaces keep the column width.
                                    switch (lsCategoryType)
                                    {

                                        case "uat":

                                            lstestlink = "<a href='" + lsApplicationPath + "/Fragments/InstallRobot/UAT?ticket_id=" + ticketguid + "'>[T]</a>";

                                            break;
                                        case "sat":
                                            if (ticketguid != "")
                                            {
                                                lstestlink = "<a href='" + lsApplicationPath + "/Fragments/InstallRobot/UAT?ticket_id=" + ticketguid + "'>[T]</a>";
                                            }
                                            else
                                            {
                                                lstestlink = "&nbsp;&nbsp;&nbsp;";
                                            }
                                            break;
                                    }
                                    // Columns 10 and 40 show a plain title with a "-" button that
                                    // deletes only this member ticket (deletegroup false).
                                    if (liActualStatus == 10 || liActualStatus == 40)
                                    {
                                        html.AppendLine("<table style='width: 100%'><tr><td style='text-align: left'><span style='letter-spacing: -1px;'>" +
                                                        System.Net.WebUtility.HtmlEncode(rowprofile["profiletitle"].ToString()) + "</span></td>" +
                                                        "<td style='width: 10px'>" + lsmagnifywhite + "</td><td style='width: 20px'>" + lstestlink + "</td>" +
                                                        "<td style='width: 22px'><div style='cursor: pointer; width: 22px; height: 22px; line-height: 16px; padding: 0px;' " +
                                                        "onclick='ticketdeleteclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + ticketguid +
                                                        "\\\",\\\"deployid\\\":\\\"" + lsDeployId + "\\\",\\\"deletegroup\\\":\\\"false\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton' >" +
                                                        "-</div></td></tr></table>");

                                    }
                                    else
                                    {

                                        // Column 20 and any other status show a checkbox instead.
                                        // Its change handler receives the profile id, group id,
                                        // ticket id and deploy id joined with no separators,
                                        // followed by the checked state. The "-" payload in this
                                        // branch carries no deployid.
                                        html.AppendLine("<table style='width: 100%'><tr><td style='text-align: left'><input type='checkbox' name='chk" + rowprofile["profile_id"].ToString() + "' " + lschecked +
                                                        " onchange=\"profilecheckbox('" + rowprofile["profile_id"].ToString() + lsProfileGroupId + ticketguid + lsDeployId + "' + this.checked);\"  " +
                                                        "style='margin: 4px; width: 22px; height: 22px;' /><span style='letter-spacing: -1px;'>" + System.Net.WebUtility.HtmlEncode(rowprofile["profiletitle"].ToString()) + "</span></td>" +
                                                        "<td style='width: 10px'>" + lsmagnifywhite + "</td><td style='width: 20px'>" + lstestlink + "</td>" +
                                                        "<td style='width: 22px'><div style='cursor: pointer; width: 22px; height: 22px; line-height: 16px; padding: 0px;' " +
                                                        "onclick='ticketdeleteclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + ticketguid + "\\\",\\\"deletegroup\\\":\\\"false\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' " +
                                                        "class='divButton' >-</div></td></tr></table>");
                                    }

                                }
                                else
                                {

                                    // Group profiles without a ticket of this category appear
                                    // struck through, with a "+" button. That button sends the
                                    // profile, group, current ticket id, deploy id and category to
                                    // ticketactivateclick.
                                    html.AppendLine("<table style='width: 100%'><tr><td style='text-align: left'><span style='text-decoration: line-through; letter-spacing: -1px;'>" +
                                                    System.Net.WebUtility.HtmlEncode(rowprofile["profiletitle"].ToString()) + "</span></td>" +
                                                    "<td></td><td></td>" +
                                                    "<td style='width: 22px'><div style='cursor: pointer; width: 22px; height: 22px; line-height: 16px; padding: 0px;' " +
                                                    "onclick='ticketactivateclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"profileid\\\":\\\"" + rowprofile["profile_id"].ToString() + "\\\"" +
                                                    ",\\\"profilegroupid\\\":\\\"" + lsProfileGroupId + "\\\",\\\"currentticketid\\\":\\\"" + ticketguid + "\\\",\\\"deployid\\\":\\\"" + lsDeployId + "\\\",\\\"categorytype\\\":\\\"" + lsCategoryType + "\\\"}\")' " +
                                                    "class='divButton' >+</div></td></tr></table>");
                                }



                            }

                        }
                        catch (Exception ex)
                        {
                            // A failure here is logged, and any member rows already appended stay
                            // in the card.
                            writeToLogFile("error: " + ex.Message, ClueLogLevel._2_INFO);
                        }
                    }
                }
                catch (Exception ex)
                {
                    writeToLogFile("gui_getticket " + ex.Message, ClueLogLevel._2_INFO);
                }
            }
            writeToLogFile("gui_getticket errrrrrr " , ClueLogLevel._2_INFO);

            // The owner login appears only on uat and sat cards, and only when it is non-empty.
            if (lsCategoryType == "uat" || lsCategoryType == "sat")
            {
                if (lsOwnerLogin != "")
                {
                    html.AppendLine("<strong>" + System.Net.WebUtility.HtmlEncode(lsOwnerLogin) + "</strong><br />");
                }
            }

            string assigneeName = "";
            // Resolves the assignee display name from loOwnersTable. A row matches when its value
            // is "asp", "ext" or "ads" followed by lsAssigneeId, or when its text equals
            // lsAssigneeValue ignoring case. The last matching row wins, and no match leaves an
            // empty bold tag.
            foreach (DataRow rowowner in loOwnersTable.Rows)
            {
                string lsvalue1 = rowowner["text"].ToString();
                string lsvalue2 = rowowner["value"].ToString();
                string lsvalue3 = rowowner["image"].ToString();
                if (lsAssigneeId != "" && "asp" + lsAssigneeId == rowowner["value"].ToString()) { assigneeName = lsvalue1; }
                if (lsAssigneeId != "" && "ext" + lsAssigneeId == rowowner["value"].ToString()) { assigneeName = lsvalue1; }
                if (lsAssigneeId != "" && "ads" + lsAssigneeId == rowowner["value"].ToString()) { assigneeName = lsvalue1; }
                if (lsAssigneeValue != "" && lsAssigneeValue.ToLower() == rowowner["text"].ToString().ToLower()) { assigneeName = lsvalue1; }
            }
            assigneeName = assigneeName.Replace("\\", "/");
            html.AppendLine("<strong>" + System.Net.WebUtility.HtmlEncode(assigneeName) + "</strong>");

            // Mail and Test controls appear only on saved, ungrouped cards. uat, other, deployment
            // and sat each pick their own mail template, and any other category gets neither
            // control.
            if (!lsTicketId.StartsWith("new") && !lbMakeGroup)
            {
                switch (lsCategoryType)
                {
                    case "uat":
                        html.AppendLine("<table style='width: 100%;'>");
                        html.AppendLine("<tr style='height: 36px;'><td style='text-align: left;'>");
                        html.AppendLine("</td><td style='width: 36px;'>");
                        html.AppendLine("<div onclick='sendmail(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + lsTicketId + "\\\",\\\"mailtemplate\\\":\\\"uatinvitation\\\",\\\"profileid\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/mail.svg' style='width: 22px; height: 22px;'></div>");
                        html.AppendLine("</td></tr>");
                        html.AppendLine("</table>");
                        html.AppendLine("<a href='" + lsApplicationPath + "/Fragments/InstallRobot/UAT?ticket_id=" + lsTicketId + "'>Test</a>");


                        break;
                    case "other":
                        html.AppendLine("<table style='width: 100%;'>");
                        html.AppendLine("<tr style='height: 36px;'><td style='text-align: left;'>");
                        html.AppendLine("</td><td style='width: 36px;'>");
                        html.AppendLine("<div onclick='sendmail(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + lsTicketId + "\\\",\\\"mailtemplate\\\":\\\"otherinvitation\\\",\\\"profileid\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/mail.svg' style='width: 22px; height: 22px;'></div>");
                        html.AppendLine("</td></tr>");
                        html.AppendLine("</table>");
                        html.AppendLine("<a href='" + lsApplicationPath + "/Fragments/InstallRobot/UAT?ticket_id=" + lsTicketId + "'>Test</a>");
                        break;
                    case "deployment":
                        html.AppendLine("<table style='width: 100%;'>");
                        html.AppendLine("<tr style='height: 36px;'><td style='text-align: left;'>");

                        html.AppendLine("</td><td style='width: 36px;'>");
                        html.AppendLine("<div onclick='sendmail(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + lsTicketId + "\\\",\\\"mailtemplate\\\":\\\"deploymentinvitation\\\",\\\"profileid\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/mail.svg' style='width: 22px; height: 22px;'></div>");
                        html.AppendLine("</td></tr>");
                        html.AppendLine("</table>");
                        html.AppendLine("<a href='" + lsApplicationPath + "/Fragments/InstallRobot/UAT?ticket_id=" + lsTicketId + "'>Test</a>");

                        break;
                    case "sat":
                        html.AppendLine("<table style='width: 100%;'>");
                        html.AppendLine("<tr style='height: 36px;'><td style='text-align: left;'>");
                        html.AppendLine("</td><td style='width: 36px;'>");
                        html.AppendLine("<div onclick='sendmail(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + lsTicketId + "\\\",\\\"mailtemplate\\\":\\\"satinvitation\\\",\\\"profileid\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/mail.svg' style='width: 22px; height: 22px;'></div>");
                        html.AppendLine("</td></tr>");
                        html.AppendLine("</table>");
                        // A sat card links to a specific test through test_id when lsTestUAT is
                        // set, and otherwise to the ticket's UAT page like the other categories.
                        if (lsTestUAT == "")
                        {
                            html.AppendLine("<br /><a href='" + lsApplicationPath + "/Fragments/InstallRobot/UAT?ticket_id=" + lsTicketId + "'>Test</a>");
                        }
                        else
                        {
                            html.AppendLine("<br /><a href='" + lsApplicationPath + "/Fragments/InstallRobot/UAT?test_id=" + lsTestUAT + "'>Test</a>");
                        }

                        break;
                }
            }
            html.AppendLine("<br />");


            html.AppendLine(" </div>");
            // The group bounds and the validity flag are written as HTML comments after the card's
            // closing div, so they stay visible in the page source even when the card is hidden.
            html.AppendLine("<!-- min " + maxvalue.ToString() + " - max " + minvalue.ToString() + " -->");
            html.AppendLine("<!-- valid is " + lbValid.ToString().ToLower() + " -->");
            string lsReturn = html.ToString();
            // A rejected grouped card is not dropped: its markup comes back inside a display:none
            // wrapper, so callers always receive a non-empty string.
            if (lbValid == false)
            {
                lsReturn = "<div style='display: none;'>" + lsReturn + "</div>";
            }
            // The complete card markup is logged at info level on every call.
            writeToLogFile("returning " + lsReturn, ClueLogLevel._2_INFO);
            return lsReturn;
        }

        /// <summary>
        /// Returns the computers linked to one printer, as rows of the client's hardware trace
        /// table plus a printerid column. Relation rows joined to trc_Computer are matched to those
        /// computers by computerid, and each match is copied. A computer linked twice therefore
        /// appears twice, and a linked id missing from the trace table adds nothing.
        /// </summary>
        public static DataTable printerGetDataPrinterChilds(string lsClientId, string lsPrinterId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            // The timeout is 1800 seconds. Read-uncommitted isolation lets these reads proceed
            // without waiting on row locks, and it is reset before the connection closes.
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            clsReport loReport = new clsReport("");
            // The trace table supplies the output schema. printerid is added before cloning, so
            // the clone carries that column too.
            DataTable loComputers = loReport.GetTracesHardware("computer", "", lsClientId, false, "", lsConnectionString, lsApplicationPath, lsMapPath);
            loComputers.Columns.Add("printerid", typeof(string));
            string lsQuery = "SELECT * ";
            lsQuery = lsQuery + "FROM [pe_PrinterRelationComputer] JOIN [trc_Computer] on [trc_Computer].[Id]=[pe_PrinterRelationComputer].[computer_id] ";
            // Single quotes in the printer id are doubled, so a'b is sent as 'a''b' in the query.
            lsQuery = lsQuery + "WHERE [printer_id]='" + (lsPrinterId ?? "").Replace("'", "''") + "' ";
            DataTable loDataTable = loDB.GetDataTable(lsQuery, true);
            DataTable loDataTable2 = loComputers.Clone();
            foreach (DataRow rowAction in loDataTable.Rows)
            {
                // Relation rows come from SQL, and their computer_id is matched in memory against
                // the computerid column of the trace table.
                foreach (DataRow rowComputer in loComputers.Select("computerid='" + rowAction["computer_id"].ToString() + "'"))
                {
                    DataRow rowNew = loDataTable2.NewRow();
                    foreach (DataColumn col in loDataTable2.Columns)
                    {
                        // Values are copied column by column because a DataRow cannot be added to
                        // a table other than its own.
                        rowNew[col.ColumnName] = rowComputer[col.ColumnName];
                    }
                    rowNew["printerid"] = lsPrinterId;
                    loDataTable2.Rows.Add(rowNew);
                }
            }



            // Read-committed isolation is restored on this connection before it is closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            return loDataTable2;
        }

        /// <summary>
        /// Renders the computers of one printer as table rows, each with an unlink button. It
        /// expects rows shaped like the output of printerGetDataPrinterChilds, with image, Name,
        /// printerid and computerid columns. Button titles are translated from the second table of
        /// content\menu.xml under lsMapPath.
        /// </summary>
        public static string printerGetHTMLPrinterChilds(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loItemTable = new DataTable();
            // If menu.xml is missing or unreadable, the item table stays empty and is passed to
            // TranslateItem as it is.
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loItemDataset = new DataSet();
                    loItemDataset.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loItemTable = loItemDataset.Tables[1].Copy();
                }
                catch { }
            }
            System.Text.StringBuilder html = new System.Text.StringBuilder();

            html.AppendLine("<table style='width: 100%' class='gridsearchtable'>");
            // The colour toggles before each row, so rows alternate starting with white: #ffffff,
            // #eeeeee, #ffffff and so on.
            string color = "#eeeeee";
            foreach (DataRow rowPrinter in loDataTable.Rows)
            {
                if (color == "#eeeeee") { color = "#ffffff"; } else { color = "#eeeeee"; }

                html.AppendLine("<tr style='background-color: " + color + "; height: 36px;' >");

                html.AppendLine("<td style='width: 36px;'><img src='/fragments2/content/images/" + rowPrinter["image"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
                html.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(rowPrinter["Name"].ToString()) + "</td>");
                // Unlink opens printerUnlinkDialog with this row's printer id and computer id.
                html.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"printerid\\\":\\\"" + rowPrinter["printerid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + rowPrinter["computerid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"printerUnlinkDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loItemTable) + "' style='width: 22px; height: 22px;' /></div></td>");



                html.AppendLine("</tr>");
            }
            html.AppendLine("</table>");
            return html.ToString();


        }


        /// <summary>
        /// Returns the printers linked to one computer, joined with their relation rows, plus two
        /// icon columns. shelper_default ends as a green tick when iOrder is below 100 and as a
        /// transparent tick otherwise; iOrder 50 gives green and 100 gives transparent.
        /// printerGetHTMLComputerChilds uses that value as the set-default button icon.
        /// </summary>
        public static DataTable printerGetDataComputerChilds(string lsClientId, string lsComputerId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {

            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            string lsQuery = "";
            // Single quotes in the computer id are doubled before it is placed in the filter on
            // the relation's Computer_id.
            lsQuery = "SELECT * FROM [pe_Printer] join [pe_PrinterRelationComputer] on pe_PrinterRelationComputer.printer_id=pe_Printer.Printer_id WHERE pe_PrinterRelationComputer.Computer_id='" + (lsComputerId ?? "").Replace("'", "''") + "'";
            DataTable loDataTable = loDB.GetDataTable(lsQuery, true);
            loDataTable.Columns.Add("shelper_image", typeof(string));
            loDataTable.Columns.Add("shelper_default");

            foreach (DataRow row in loDataTable.Rows)
            {
                row["shelper_image"] = lsApplicationPath + "/Content/images/printer.svg";
                row["shelper_default"] = lsApplicationPath + "/Content/images/transparent.png";
                // This assignment replaces the previous one, so each row ends with either the
                // transparent tick or the green tick set below.
                row["shelper_default"] = lsApplicationPath + "/Content/images/tick-button-transparent.svg";
                if (System.Convert.ToInt32(row["iOrder"]) < 100) { row["shelper_default"] = lsApplicationPath + "/Content/images/tick-button-green.svg"; }
            }

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            return loDataTable;

        }

        /// <summary>
        /// Renders the printers of one computer with edit, set-default and unlink buttons. It reads
        /// sPrinterName, sFriendlyName, printer_id, computer_id and the two icon columns added by
        /// printerGetDataComputerChilds.
        /// </summary>
        public static string printerGetHTMLComputerChilds(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loItemTable = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loItemDataset = new DataSet();
                    loItemDataset.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loItemTable = loItemDataset.Tables[1].Copy();
                }
                catch { }
            }
            System.Text.StringBuilder html = new System.Text.StringBuilder();

            html.AppendLine("<table style='width: 100%' class='gridsearchtable'>");
            string color = "#eeeeee";
            foreach (DataRow rowPrinter in loDataTable.Rows)
            {
                if (color == "#eeeeee") { color = "#ffffff"; } else { color = "#eeeeee"; }

                html.AppendLine("<tr style='background-color: " + color + "; height: 36px;' >");
                // The icon path was already fully built by the data method, so it is used here
                // without a prefix.
                html.AppendLine("<td style='width: 36px;'><img src='" + rowPrinter["shelper_image"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
                html.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(rowPrinter["sPrinterName"].ToString()) + "</td>");
                html.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(rowPrinter["sFriendlyName"].ToString()) + "</td>");
                html.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"printerid\\\":\\\"" + rowPrinter["printer_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"printerEditDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/edit.svg' title='" + clsString.TranslateItem("edit", "library", lsLanguage, ref loItemTable) + "' style='width: 22px; height: 22px;' /></div></td>");
                // The set-default button's icon marks the printer whose iOrder is below 100.
                html.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"printerid\\\":\\\"" + rowPrinter["printer_id"].ToString() + "\\\",\\\"computerid\\\":\\\"" + rowPrinter["computer_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"printerSetDefaultDialog\",true)' ><img src='" + rowPrinter["shelper_default"].ToString() + "' title='Set Default' style='width: 22px; height: 22px;' /></div></td>");
                html.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"printerid\\\":\\\"" + rowPrinter["printer_id"].ToString() + "\\\",\\\"computerid\\\":\\\"" + rowPrinter["computer_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"printerUnlinkDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loItemTable) + "' style='width: 22px; height: 22px;' /></div></td>");

                html.AppendLine("</tr>");
            }
            html.AppendLine("</table>");
            return html.ToString();


        }

        /// <summary>
        /// Returns all printers whose hardware row belongs to lsClientId, ordered by printer name,
        /// each with iCount, the number of computers linked to it. The client filter sits on the
        /// left-joined hardware table, so printers without a hardware row are excluded. Display
        /// helper columns are added afterwards; only the patch group, image, colour and search tag
        /// columns get values here, and the rest stay null.
        /// </summary>
        public static DataTable printerGetDataPrinters(string lsClientId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {

            writeToLogFile("start grd2Computer_NeedDataSource", ClueLogLevel._2_INFO);

            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            string lsQuery = "";
            lsQuery = lsQuery + "SELECT *, ";
            lsQuery = lsQuery + "(SELECT COUNT(*) FROM [pe_printerrelationcomputer] where [pe_printer].[printer_id]=[pe_printerrelationcomputer].[printer_id]) [iCount] ";
            lsQuery = lsQuery + "FROM [pe_Printer] ";
            lsQuery = lsQuery + "LEFT JOIN [pe_PrinterHardware] ON [pe_PrinterHardware].[printerhardware_id]=[pe_Printer].[printerhardware_id] ";
            lsQuery = lsQuery + "WHERE pe_PrinterHardware.[client_id]='" + (lsClientId ?? "").Replace("'", "''") + "' ";
            lsQuery = lsQuery + "ORDER BY [sPrintername] ASC";
            DataTable loDataTable = loDB.GetDataTable(lsQuery, true);

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            // The connection is closed before the helper columns are filled, so everything after
            // this works on the in-memory table only.
            loDB.Connected = false;
            loDataTable.Columns.Add("shelper_image", typeof(string));
            loDataTable.Columns.Add("simage_online", typeof(string));
            loDataTable.Columns.Add("simage_patchgroup", typeof(string));
            loDataTable.Columns.Add("shelper_patchgroup", typeof(string));
            loDataTable.Columns.Add("shelper_statusimage", typeof(string));
            loDataTable.Columns.Add("scolor", typeof(string));
            loDataTable.Columns.Add("shelper_openpatches", typeof(string));
            loDataTable.Columns.Add("simage_os", typeof(string));
            loDataTable.Columns.Add("shelper_remotetext", typeof(string));
            loDataTable.Columns.Add("bhelper_remoteimgvisible", typeof(bool));
            loDataTable.Columns.Add("shelper_searchtag", typeof(string));
            clsReport loReport = new clsReport("");

            clsString loString = new clsString();
            // Each helper value is set inside its own try, so a failure in one leaves the others
            // set.
            foreach (DataRow row in loDataTable.Rows)
            {
                try
                {
                    row["shelper_patchgroup"] = "";
                    row["simage_patchgroup"] = "<img src=\"" + lsApplicationPath + "/Content/images/transparent.png\" />";

                }
                catch { }
                try
                {
                    row["shelper_image"] = lsApplicationPath + "/Content/images/" + loString.GetImageForPrinter("");

                }
                catch { }
                try
                {
                    // The added column is named "scolor". DataRow lookup by name falls back to a
                    // case-insensitive match, so "sColor" reaches it.
                    row["sColor"] = "#ffffff";

                }
                catch { }
                string lsprintername = row["sPrinterName"].ToString();
                // A hidden div holds a JSON-like object keyed by the search box id with the
                // encoded printer name. The name "HP 1", for example, gives {
                // "MainContent_txtSearch":"HP 1"} inside the div.
                row["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">'{ \"MainContent_txtSearch\":\"" + System.Net.WebUtility.HtmlEncode(lsprintername) + "\"}'</div>";
            }
            loString = null;
            // With CaseSensitive false, string comparisons in Select filters and sorting on this
            // table ignore case.
            loDataTable.CaseSensitive = false;
            // Rows are copied one by one into a clone of the schema. A row whose copy throws is
            // left out of the returned table instead of failing the whole call.
            DataTable loDataTable2 = loDataTable.Clone();
            foreach (DataRow fields in loDataTable.Rows)
            {
                try
                {
                    DataRow newdatarow = loDataTable2.NewRow();
                    foreach (DataColumn field in loDataTable.Columns)
                    {
                        newdatarow[field.ColumnName] = fields[field.ColumnName];
                    }
                    loDataTable2.Rows.Add(newdatarow);
                }
                catch { }
            }
            return loDataTable2;

        }
    }
}
