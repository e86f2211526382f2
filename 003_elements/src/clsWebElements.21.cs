/*
 * Loads and displays the custom field groups on a settings screen, and loads a ticket's time
 * journal. settingsCustomFieldsGetDataGroup reads a client's groups from cus_customfieldgroup,
 * sorted by iOrder, and adds image-path columns. settingsCustomFieldsGetHTMLGroup renders such a
 * table as an HTML grid with select, move, delete and edit buttons, whose onclick arguments are
 * JSON strings built with EncodeOnclickJsonValue. ticketGetDataJournal reads tic_journal rows with
 * looked-up names, adds display columns and works out each entry's hours. Both database methods
 * open their own clsDB connection, switch it to READ UNCOMMITTED for the reads and set READ
 * COMMITTED again at the end.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Script.Serialization;
using System.Security.Principal;
using Newtonsoft.Json;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns every custom field group of one client whose sType fits lsSource, sorted by
        /// iOrder. Three added string columns hold image URLs built from lsApplicationPath, so a
        /// grid can bind the move and delete icons directly.
        /// </summary>
        public static DataTable settingsCustomFieldsGetDataGroup(string lsClientId, string lsSource, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {

            clsDB loDb = new clsDB("");
            loDb.ConnectionString = lsConnectionString;
            loDb.TimeOut = 1800;
            loDb.Connected = true;
            // READ UNCOMMITTED lets the select run without waiting on locks held by other
            // transactions. The price is that it may see uncommitted rows.
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            clsWebElements.writeToLogFile("start grdstatus_needdatasource", ClueLogLevel._2_INFO);

            DataTable loComplaintsTable = new DataTable();
            // Reads the second table of menu.xml when the file exists. An empty catch swallows any
            // read or index failure, so a missing or malformed file never stops the query.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    DataTable loDataTable2 = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            string lsSQL = "SELECT * FROM cus_customfieldgroup ";
            // The client id is put in single quotes with embedded quotes doubled. Prefixing ""
            // turns a null id into an empty string instead of throwing.
            lsSQL = lsSQL + "WHERE [client_id]='" + ("" + lsClientId).Replace("'", "''") + "' ";

            // "order" and the empty string both select untyped groups: sType null, 'order' or ''.
            // Any other value must match sType exactly, e.g. "report" adds AND ([sType]='report').
            // A null lsSource matches neither case, so it falls to default and becomes [sType]=''.
            switch (lsSource)
            {
                case "order":
                    lsSQL = lsSQL + "AND ([sType] IS NULL OR [sType]='order' OR [sType]='') ";
                    break;
                case "":
                    lsSQL = lsSQL + "AND ([sType] IS NULL OR [sType]='order' OR [sType]='') ";
                    break;
                default:
                    lsSQL = lsSQL + "AND ([sType]='" + ("" + lsSource).Replace("'", "''") + "') ";
                    break;
            }

            // Sorting by iOrder makes the row position equal the display position, which the
            // first/last arrow logic below relies on.
            lsSQL = lsSQL + "ORDER BY [iOrder] ASC";
            clsWebElements.writeToLogFile(lsSQL, ClueLogLevel._2_INFO);

            DataTable loDataTable = loDb.GetDataTable(lsSQL, true);
            loDataTable.Columns.Add("shelper_imageup", typeof(string));
            loDataTable.Columns.Add("shelper_imagedown", typeof(string));
            loDataTable.Columns.Add("shelper_imagedelete", typeof(string));

            int i = 0;

            clsWebElements.writeToLogFile("table has " + loDataTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            // Counter i marks the first row, which gets a transparent up image, and the last row,
            // which gets a transparent down image. With three rows: row 0 shows only down, row 1
            // both, row 2 only up. A single row gets both transparent.
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                loDataRow["shelper_imageup"] = lsApplicationPath + "/Content/images/arrow_up.svg";
                if (i == 0)
                {
                    loDataRow["shelper_imageup"] = lsApplicationPath + "/Content/images/transparent.png";
                }
                loDataRow["shelper_imagedown"] = lsApplicationPath + "/Content/images/arrow_down.svg";
                if (i + 1 == loDataTable.Rows.Count)
                {
                    loDataRow["shelper_imagedown"] = lsApplicationPath + "/Content/images/transparent.png";
                }
                loDataRow["shelper_imagedelete"] = lsApplicationPath + "/Content/images/trash.svg";

                i = i + 1;
            }
            // Sets the connection back to READ COMMITTED after the reads, before the reference is
            // dropped.
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDb = null;
            return loDataTable;
        }

        /// <summary>
        /// Builds the HTML grid of groups from a table shaped like
        /// settingsCustomFieldsGetDataGroup's result. Rows are re-sorted by iOrder here, so the
        /// input order does not matter. The row whose customfieldgroup_id equals lsSelectedGroup is
        /// highlighted.
        /// </summary>
        public static string settingsCustomFieldsGetHTMLGroup(DataTable loContentTable, string lsClientId, string lsSelectedGroup, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loComplaintsTable = new DataTable();
            // The second table of menu.xml is the lookup table passed to clsString.TranslateItem
            // below. If the file is missing or unreadable, an empty table is passed instead.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loComplaintsTable = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }
            System.Text.StringBuilder loStringBuilder = new System.Text.StringBuilder();
            loStringBuilder.AppendLine("<table class='gridsearchtable' style='width: 100%;'>");

            // Starts at white so the toggle below gives the first row #eeeeee.
            string lsBGColor = "#ffffff";

            // Client id and language are the same on every row, so they are encoded once, outside
            // the loop.
            string lsJsClientId = EncodeOnclickJsonValue(lsClientId);
            string lsJsLanguage = EncodeOnclickJsonValue(lsLanguage);

            int i = 0;
            // Select with an empty filter returns all rows, sorted by iOrder. i counts positions
            // in that sorted order, not in the table's own order.
            foreach (DataRow loDataRow in loContentTable.Select("", "iOrder ASC"))
            {
                string lsTitle = loDataRow["sGroupName"].ToString();
                // Names wrapped in percent signs stand for built-in modules. They are replaced by
                // a translated label in grey, all from the "global" section except %timeline%,
                // which uses "fastwrapper". Any other name is user text and is HTML-encoded before
                // output.
                switch (lsTitle)
                {
                    case "%timeline%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("slatimeline", "fastwrapper", lsLanguage, ref loComplaintsTable) + "</span>";
                        break;
                    case "%docuwizard%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("docuwizard", "global", lsLanguage, ref loComplaintsTable) + "</span>";
                        break;
                    case "%complexity%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("complexity", "global", lsLanguage, ref loComplaintsTable) + "</span>";
                        break;
                    case "%attachement%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("attachements", "global", lsLanguage, ref loComplaintsTable) + "</span>";
                        break;
                    case "%log%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("modulelog", "global", lsLanguage, ref loComplaintsTable) + "</span>";
                        break;
                    case "%packageinfo%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("modulepackageinfo", "global", lsLanguage, ref loComplaintsTable) + "</span>";
                        break;
                    case "%snapshotverdict%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("modulesnapshotverdict", "global", lsLanguage, ref loComplaintsTable) + "</span>";
                        break;
                    case "%snapshotmeta%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("modulesnapshotmeta", "global", lsLanguage, ref loComplaintsTable) + "</span>";
                        break;
                    case "%snapshotfiles%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("modulesnapshotfiles", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%snapshotregistry%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("modulesnapshotregistry", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%snapshotsignatures%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("modulesnapshotsignatures", "global", lsLanguage, ref loComplaintsTable) + "</span>";
                        break;
                    case "%snapshotlogs%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("modulesnapshotlogs", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%snapshotapplications%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("modulesnapshotapplications", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%snapshotnetwork%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("modulesnapshotnetwork", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%snapshoteventvwr%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("modulesnapshoteventvwr", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%xmldocu%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("modulexmldocu", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%testchk%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("moduletestcenterchecks", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%testhead%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("moduletesthead", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%checksum%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("modulechecksum", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%firewall%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("modulefirewall", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%applocker%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("moduleapplocker", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%formhub%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("moduleformhub", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%genfields%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("modulegenfields", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%orderlogo%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("moduleorderlogo", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%verdictleadtester%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("moduleverdictleadtester", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%verdictengineer%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("moduleverdictengineer", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%verdictapplicationowner%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("moduleverdictapplicationowner", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%verdictsecurityteam%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("moduleverdictsecurityteam", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%verdictdeployer%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("moduleverdictdeployer", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%docuhead%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("moduledocuheader", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%uathead%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("moduleuathead", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%intunedeploy%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("moduleintunedeploy", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%prereq%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("moduleprerequisites", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%verdict%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("moduleverdict", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%screenrec%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("modulescreenrecorder", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%pdfviewer%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("modulepdfviewer", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    case "%extensions%":
                        lsTitle = "<span style='color: #ccc;'>" + clsString.TranslateItem("moduleextensions", "global", lsLanguage, ref loComplaintsTable)+ "</span>";
                        break;
                    default:
                        lsTitle = HttpUtility.HtmlEncode(lsTitle);
                        break;
                }


                // Alternates the stripe colour on each row: #eeeeee, #ffffff, #eeeeee, and so on.
                if (lsBGColor == "#eeeeee")
                {
                    lsBGColor = "#ffffff";
                }
                else
                {
                    lsBGColor = "#eeeeee";
                }

                string lsBGColorRowCandy = lsBGColor;
                // The highlight only replaces this row's colour. lsBGColor has already toggled, so
                // the striping of later rows is unchanged.
                if (loDataRow["customfieldgroup_id"].ToString() == lsSelectedGroup)
                {
                    lsBGColorRowCandy = "#5aa1dd";
                }

                // The JSON gets the raw sgroupname, e.g. "%timeline%", not the translated label
                // shown in the cell.
                string lsJsGroupId = EncodeOnclickJsonValue(loDataRow["customfieldgroup_id"].ToString());
                string lsJsGroupName = EncodeOnclickJsonValue(loDataRow["sgroupname"].ToString());

                // The row id is "patchcomputerrow" plus the attribute-encoded group id, so client
                // script can find a row by its group.
                loStringBuilder.AppendLine("<tr class='patchcomputerrow' id='patchcomputerrow" + HttpUtility.HtmlAttributeEncode(loDataRow["customfieldgroup_id"].ToString()) + "' style='background-color: " + lsBGColorRowCandy + ";'>");

                // The onclick argument is JSON text inside a double-quoted JavaScript string
                // inside a single-quoted HTML attribute. Each \\\" in C# emits \", which the
                // JavaScript string turns into the JSON quote. That is why the values go through
                // EncodeOnclickJsonValue, which matches those layers.
                loStringBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'><div onclick='groupclick(event,\"{\\\"clientid\\\":\\\"" + lsJsClientId + "\\\",\\\"customfieldgroupid\\\":\\\"" + lsJsGroupId + "\\\",\\\"customgroupname\\\":\\\"" + lsJsGroupName + "\\\",\\\"language\\\":\\\"" + lsJsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/select.svg' style='width: 22px; height: 22px;'></div></td>");
                loStringBuilder.AppendLine("<td>" + lsTitle + "</td>");

                // Both buttons stay empty strings unless set below, so edge rows render empty
                // cells and every row keeps the same column count.
                string lsImageDown = "";
                string lsImageUp = "";
                // The first row gets no up button, since nothing is above it.
                if (i > 0)
                {
                    lsImageUp = "<div onclick='customfieldgroupmove(event,\"{\\\"clientid\\\":\\\"" + lsJsClientId + "\\\",\\\"customfieldgroupid\\\":\\\"" + lsJsGroupId + "\\\",\\\"direction\\\":\\\"up\\\",\\\"language\\\":\\\"" + lsJsLanguage + "\\\"}\")' class='divButton moveUpButton'><img src='/fragments2/Content/images/arrow_up.svg' style='width: 22px; height: 22px;'></div>";
                }
                // Rows.Count - 1 is the last position, because the empty filter visits every row.
                // With three rows, the down button appears on i = 0 and 1 only.
                if (i != loContentTable.Rows.Count - 1)
                {
                    lsImageDown = "<div onclick='customfieldgroupmove(event,\"{\\\"clientid\\\":\\\"" + lsJsClientId + "\\\",\\\"customfieldgroupid\\\":\\\"" + lsJsGroupId + "\\\",\\\"direction\\\":\\\"down\\\",\\\"language\\\":\\\"" + lsJsLanguage + "\\\"}\")' class='divButton moveDownButton'><img src='/fragments2/Content/images/arrow_down.svg' style='width: 22px; height: 22px;'></div>";
                }
                // The down cell is written before the up cell, so the down arrow is the left
                // column of the pair.
                loStringBuilder.AppendLine("<td style='width: 36px;'>" + lsImageDown + "</td>");
                loStringBuilder.AppendLine("<td style='width: 36px;'>" + lsImageUp + "</td>");


                //delete is not possible for fixed groups
                if (loDataRow["customfieldgroup_id"].ToString().Contains("00000000-0000-0000-0000-000000000000"))
                {
                    // An empty cell stands in for the delete button so the columns stay aligned.
                    loStringBuilder.AppendLine("<td></td>");
                }
                else
                {
                    loStringBuilder.AppendLine("<td style='width: 36px;'><div onclick='settingsgroupdelete(event,\"{\\\"clientid\\\":\\\"" + lsJsClientId + "\\\",\\\"customfieldgroupid\\\":\\\"" + lsJsGroupId + "\\\",\\\"language\\\":\\\"" + lsJsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/trash.svg' style='width: 22px; height: 22px;'></div></td>");
                }
                // The same fixed-group check also hides the edit button, again leaving an empty
                // cell in its place.
                if (loDataRow["customfieldgroup_id"].ToString().Contains("00000000-0000-0000-0000-000000000000"))
                {
                    loStringBuilder.AppendLine("<td></td>");
                }
                else
                {
                    // The edit call also passes the group's sType, encoded the same way as the
                    // other values.
                    loStringBuilder.AppendLine("<td style='width: 36px;'><div onclick='settingsgroupproperty(event,\"{\\\"clientid\\\":\\\"" + lsJsClientId + "\\\",\\\"customfieldgroupid\\\":\\\"" + lsJsGroupId + "\\\",\\\"type\\\":\\\"" + EncodeOnclickJsonValue(loDataRow["sType"].ToString()) + "\\\",\\\"language\\\":\\\"" + lsJsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/edit.svg' style='width: 22px; height: 22px;'></div></td>");
                }
                loStringBuilder.AppendLine("</tr>");
                i = i + 1;
            }

            loStringBuilder.AppendLine("</table>");

            // Returns the markup as one string with a line break after each row and cell, ready to
            // insert into the page.
            return loStringBuilder.ToString();
        }

        /// <summary>
        /// Returns a client's time-journal rows in start-date order, all tickets when lsTicketId is
        /// empty, otherwise only that ticket. Display columns are added for the charge icon, label,
        /// title, times, weekday or user, and hours worked.
        /// </summary>
        public static DataTable ticketGetDataJournal(string lsClientId, string lsTicketId, string lsProposedTicketId, string lsUserId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            // clsString is used here only for GetSoftwareName when a journal row's TargetValue
            // matches a deployment.
            clsString loTranslation = new clsString();

            clsDB loDb = new clsDB("");
            loDb.ConnectionString = lsConnectionString;
            loDb.TimeOut = 1800;
            loDb.Connected = true;
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsSQL = "SELECT *, ";
            // Correlated subqueries add UserName, ProjectName, CategoryType, TargetValue and
            // TicketNumber. TOP(1) keeps each to one value, and a missing match gives NULL, which
            // ToString later turns into "".
            lsSQL = lsSQL + "(SELECT TOP(1) [UserName] FROM [aspnet_Users] WHERE [aspnet_Users].[UserId]=[tic_journal].[user_id]) [UserName], ";
            lsSQL = lsSQL + "(SELECT TOP(1) [ProjectName] FROM [tic_Project] WHERE [tic_Project].[ProjectId]=[tic_journal].[project_id]) [ProjectName], ";
            lsSQL = lsSQL + "(SELECT TOP(1) [CategoryType] FROM [tic_Ticket] WHERE [tic_Ticket].[Id]=[tic_Journal].[ticket_id]) [CategoryType], ";
            lsSQL = lsSQL + "(SELECT TOP(1) [TargetValue] FROM [tic_Ticket] WHERE [tic_Ticket].[Id]=[tic_Journal].[ticket_id]) [TargetValue], ";
            lsSQL = lsSQL + "(SELECT TOP(1) [TicketNumber] from [tic_Ticket] WHERE [tic_Ticket].[Id]=[tic_Journal].[ticket_id]) [TicketNumber] ";
            lsSQL = lsSQL + "FROM [tic_journal] ";
            lsSQL = lsSQL + "WHERE [client_id]='" + ("" + lsClientId).Replace("'", "''") + "' ";
            // A null lsTicketId is not equal to "", so it adds [ticket_id]='' rather than dropping
            // the filter.
            if (lsTicketId != "")
            {
                lsSQL = lsSQL + "AND [ticket_id]='" + ("" + lsTicketId).Replace("'", "''") + "' ";
            }
            lsSQL = lsSQL + "ORDER BY [dStartDate] ASC";

            DataTable loDataTable = loDb.GetDataTable(lsSQL, true);
            loDataTable.Columns.Add("shelper_weekday", typeof(string));
            loDataTable.Columns.Add("shelper_imagedelete", typeof(string));
            loDataTable.Columns.Add("shelper_startdate", typeof(string));
            loDataTable.Columns.Add("shelper_enddate", typeof(string));
            loDataTable.Columns.Add("shelper_title", typeof(string));
            loDataTable.Columns.Add("shelper_total", typeof(string));
            loDataTable.Columns.Add("shelper_break", typeof(string));
            loDataTable.Columns.Add("shelper_duration", typeof(TimeSpan));
            loDataTable.Columns.Add("shelper_projectname", typeof(string));
            loDataTable.Columns.Add("simage_charged", typeof(string));

            // The whole software/package/release/deployment/manufacturer join is loaded once, then
            // filtered in memory per journal row by deployid. This avoids one query per row.
            DataTable loData = loDb.GetDataTable("SELECT * FROM pe_Software join pe_Package on pe_Package.Softwareid=pe_Software.softwareid join pe_Release on pe_Release.packageid=pe_Package.packageid join pe_DeployXML on pe_Deployxml.releaseid=pe_Release.releaseid join pe_Manufacturer on pe_Manufacturer.manufacturerid=pe_Software.manufacturerid ", true);

            double liTotalTime = 0;

            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                // Maps iCharged to an icon: 1 green tick, 2 transparent tick, 3 error icon. Any
                // other value, including NULL, keeps the transparent placeholder.
                loDataRow["simage_charged"] = "~/Content/images/transparent.png";
                if (loDataRow["iCharged"].ToString() == "1")
                {
                    loDataRow["simage_charged"] = "~/Content/images/tick-button-green.svg";
                }
                if (loDataRow["iCharged"].ToString() == "2")
                {
                    loDataRow["simage_charged"] = "~/Content/images/tick-button-transparent.svg";
                }
                if (loDataRow["iCharged"].ToString() == "3")
                {
                    loDataRow["simage_charged"] = "~/Content/images/error2.svg";
                }
                // The label falls back in order: a ticket number wins over a project name, which
                // wins over "(empty)". A row with project "X" and ticket "T-5" shows "T-5".
                loDataRow["shelper_projectname"] = "(empty)";
                if (loDataRow["ProjectName"].ToString() != "")
                {
                    loDataRow["shelper_projectname"] = loDataRow["ProjectName"].ToString();
                }
                if (loDataRow["TicketNumber"].ToString() != "")
                {
                    loDataRow["shelper_projectname"] = loDataRow["TicketNumber"].ToString();                    
                }

                // Default title is "ticketnumber: categorytype", e.g. "T-5: Install". If
                // deployments match targetvalue, their software name replaces it; with several
                // matches the last one wins.
                loDataRow["shelper_title"] = loDataRow["ticketnumber"].ToString() + ": " + loDataRow["categorytype"].ToString();
                foreach (DataRow loDataRowAdd in loData.Select("deployid='" + loDataRow["targetvalue"].ToString().Replace("'", "''") + "'"))
                {
                    loDataRow["shelper_title"] = loTranslation.GetSoftwareName(loDataRowAdd["manufacturertitle"].ToString(), loDataRowAdd["product"].ToString(), loDataRowAdd["version"].ToString(), loDataRowAdd["releasename"].ToString(), "", "", loDataRowAdd["packagetypeid"].ToString(), false, "");
                }

                // dStartDate, dEndDate and dBreak must not be NULL: these direct DateTime casts
                // throw on DBNull.
                loDataRow["shelper_startdate"] = ((DateTime)loDataRow["dStartDate"]).ToString("HH:mm");
                loDataRow["shelper_enddate"] = ((DateTime)loDataRow["dEndDate"]).ToString("HH:mm");
                // The weekday is the first two characters of the current culture's abbreviated day
                // name, e.g. "Mo" from "Mon".
                loDataRow["shelper_weekday"] = ((DateTime)loDataRow["dStartDate"]).ToString("ddd").Substring(0, 2);
                // Entries by someone other than lsUserId show that user's name in the weekday
                // column. If reading it fails, the weekday stays.
                if (lsUserId != loDataRow["user_id"].ToString())
                {
                    try
                    {
                        loDataRow["shelper_weekday"] = loDataRow["username"].ToString();
                    }
                    catch
                    {
                    }
                }
                // dBreak is a DateTime whose time of day is the break length, so only its hour and
                // minute are used.
                loDataRow["shelper_break"] = ((DateTime)loDataRow["dBreak"]).ToString("HH:mm");
                string lsTotal = "";
                // Worked hours are end minus start minus break. Example: 08:00 to 16:30 with a
                // 00:30 break gives 8:30 - 0:30 = 8.00. Seconds in dBreak are ignored, and the
                // "0.00" format follows the current culture.
                TimeSpan loTimeSpan = ((DateTime)loDataRow["dEndDate"]) - ((DateTime)loDataRow["dStartDate"]);
                loTimeSpan = loTimeSpan.Subtract(new TimeSpan(Convert.ToInt32(((DateTime)loDataRow["dBreak"]).Hour), Convert.ToInt32(((DateTime)loDataRow["dBreak"]).Minute), 0));
                lsTotal = loTimeSpan.TotalHours.ToString("0.00");
                loDataRow["shelper_total"] = lsTotal;
                liTotalTime = liTotalTime + loTimeSpan.TotalHours;
            }

            // Sets the isolation level back to READ COMMITTED and disconnects before returning.
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDb.Connected = false;
            loDb = null;
            return loDataTable;

        }

        /// <summary>
        /// Prepares a value for the JSON-in-a-JavaScript-string-in-an-HTML-attribute layering of
        /// the onclick handlers. It is JavaScript-encoded twice, then attribute-encoded. Example:
        /// a"b becomes a\"b, then a\\\"b, and the quote becomes an entity. The browser undoes each
        /// layer in turn, so JSON parsing yields a"b again. A null value becomes "".
        /// </summary>
        private static string EncodeOnclickJsonValue(string lsValue)
        {
            return HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode("" + lsValue)));
        }

        /// <summary>
        /// Rounds dt up to the next whole multiple of d, counted in ticks from DateTime's zero
        /// point. Example: 10:07 with d of 15 minutes gives 10:15. The -1 leaves an exact multiple
        /// such as 10:15 unchanged. A zero d throws DivideByZeroException, and the result's Kind is
        /// Unspecified.
        /// </summary>
        private static DateTime RoundUp(DateTime dt, TimeSpan d)
        {
            return new DateTime((dt.Ticks + d.Ticks - 1) / d.Ticks * d.Ticks);
        }
    }
}
