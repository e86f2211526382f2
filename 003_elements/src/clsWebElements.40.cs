/*
 * Builds HTML fragments for a web front end: grids of robot-settings projects and profile groups,
 * an admin grid of pinboard messages, and a per-computer personal pinboard list with a message
 * view, plus one query that loads profile groups for a client. Every HTML builder first tries to
 * read translation tables from content\menu.xml under the given map path and falls back to an
 * empty table if that fails. It then appends table rows to a StringBuilder from a DataTable the
 * caller supplies. Click handlers receive a JSON object written inside a JavaScript string
 * literal, and JsonValue escapes each value for that nesting. Only
 * robotsettingsGetDataProfileGroup opens a database connection; the other methods work on data
 * already loaded.
 */
using System;
using System.Web;
using System.Text;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http;
using System.Dynamic;

namespace elements
{
	public partial class clsWebElements
	{
        /// <summary>
        /// Encodes twice because the value sits at two levels: once inside a JSON string, and that
        /// JSON sits inside a JavaScript string literal. For input a"b the first pass gives a\"b
        /// and the second gives a\\\"b. The script literal turns that back into a\"b, and JSON
        /// parsing then yields a"b.
        /// </summary>
        private static string JsonValue(string lsValue)
        {
            // value inside a JSON string that is itself passed as a JavaScript string literal
            return HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(lsValue));
        }

        /// <summary>
        /// Renders one grid row per project with a delete button and an edit button. Each button
        /// passes clientid, projectid and language as JSON to jsoncommondialog, together with the
        /// dialog name to open.
        /// </summary>
        public static string robotsettingsGetHTMLProjects(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loMenuTranslationTable = new DataTable();
            // If the file is missing, the XML cannot be read, or there is no second table, the
            // catch leaves loMenuTranslationTable as an empty table, and the grid is still built.
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loMenu = new DataSet();
                    loMenu.ReadXml(lsMapPath + @"\content\menu.xml");
                    // The second table of menu.xml serves as the translation source for the
                    // TranslateItem calls below; it is passed by ref on every call.
                    loMenuTranslationTable = loMenu.Tables[1].Copy();
                }
                catch
                {

                }
            }


            StringBuilder lsStringBuffer = new StringBuilder();

            lsStringBuffer.AppendLine("<table style=\"width: 100%;\" class=\"gridsearchtable\">");

            string lsColor = "#eeeeee";

            // The header takes #eeeeee, and the loop toggles the colour before each row, so the
            // first data row is white and the rows then alternate.
            lsStringBuffer.AppendLine("<tr style=\"background-color: " + lsColor + "; height: 36px;\">");
            lsStringBuffer.AppendLine("<td >" + "Title" + "</td>");
            lsStringBuffer.AppendLine("<td style='width: 36px;'></td>");
            lsStringBuffer.AppendLine("<td style='width: 36px;'></td>");
            lsStringBuffer.AppendLine("</tr>");

            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }
                string lsCurrentColor = lsColor;

                lsStringBuffer.AppendLine("<tr style=\"background-color: " + lsCurrentColor + "; height: 36px;\">");

                // The project name is HTML-encoded so that markup characters in the name show as
                // text.
                lsStringBuffer.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["projectname"].ToString()) + "</td>");
	            // The delete button opens robotProjectDeleteDialog. Its tooltip is the "delete"
	            // entry of the "library" section, translated.
	            lsStringBuffer.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonValue(lsClientId) + "\\\",\\\"projectid\\\":\\\"" + JsonValue(loDataRow["projectid"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonValue(lsLanguage) + "\\\"}\",\"robotProjectDeleteDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loMenuTranslationTable) + "' style='width: 22px; height: 22px;' /></div></td>");
	            // The edit button opens robotProjectDialog with the same JSON payload as the
	            // delete button. Only the dialog name, the icon and the tooltip differ.
	            lsStringBuffer.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonValue(lsClientId) + "\\\",\\\"projectid\\\":\\\"" + JsonValue(loDataRow["projectid"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonValue(lsLanguage) + "\\\"}\",\"robotProjectDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/edit.svg' title='" + clsString.TranslateItem("dialogcheckproperties", "global", lsLanguage, ref loMenuTranslationTable) + "' style='width: 22px; height: 22px;' /></div></td>");

                lsStringBuffer.AppendLine("</tr>");
            }

            lsStringBuffer.AppendLine("</table>");

            return lsStringBuffer.ToString();
        }



        /// <summary>
        /// Loads every pe_profilegroup row for one client. The connection is opened through the
        /// Connected property and closed again before the table is returned. The timeout is set to
        /// 1800.
        /// </summary>
        public static DataTable robotsettingsGetDataProfileGroup(string lsClientId, string lsLanguage, string lsConnectionString)
        {

            clsDB loDB = new clsDB("") { ConnectionString = lsConnectionString, TimeOut = 1800, Connected = true };

            // The read runs at READ UNCOMMITTED, so it does not wait on locks held by other
            // sessions and may see uncommitted rows.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // Single quotes are doubled to keep the value inside the T-SQL string literal, so
            // O'Neil becomes O''Neil. A null client id becomes an empty string.
            DataTable loDataTable = loDB.GetDataTable("SELECT * FROM [pe_profilegroup] WHERE [client_id]='" + (lsClientId ?? "").Replace("'", "''") + "'", true);
            // The isolation level persists on the SQL Server session, so it is set back to READ
            // COMMITTED after the read.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            loDB.Connected = false;

            return loDataTable;
        }
        /// <summary>
        /// Same layout and alternating colours as the project grid, but for profile groups. It
        /// reads the profilegrouptitle and profilegroup_id columns and sends profilegroupid in the
        /// JSON payload.
        /// </summary>
        public static string robotsettingsGetHTMLProfileGroup(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loMenuTranslationTable = new DataTable();
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loMenu = new DataSet();
                    loMenu.ReadXml(lsMapPath + @"\content\menu.xml");
                    loMenuTranslationTable = loMenu.Tables[1].Copy();
                }
                catch
                {

                }
            }


            StringBuilder lsStringBuffer = new StringBuilder();

            lsStringBuffer.AppendLine("<table style=\"width: 100%;\" class=\"gridsearchtable\">");

            string lsColor = "#eeeeee";

            lsStringBuffer.AppendLine("<tr style=\"background-color: " + lsColor + "; height: 36px;\">");
            // The header cell shows the literal text profilegrouptitle; it is not passed through
            // TranslateItem.
            lsStringBuffer.AppendLine("<td >" + "profilegrouptitle" + "</td>");
            lsStringBuffer.AppendLine("<td style='width: 36px;'></td>");
            lsStringBuffer.AppendLine("<td style='width: 36px;'></td>");
            lsStringBuffer.AppendLine("</tr>");

            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }
                string lsCurrentColor = lsColor;

                lsStringBuffer.AppendLine("<tr style=\"background-color: " + lsCurrentColor + "; height: 36px;\">");

                lsStringBuffer.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["profilegrouptitle"].ToString()) + "</td>");
                // The delete button opens robotProfileGroupDeleteDialog. The edit button on the
                // next line opens robotProfileGroupDialog with the same payload.
                lsStringBuffer.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonValue(lsClientId) + "\\\",\\\"profilegroupid\\\":\\\"" + JsonValue(loDataRow["profilegroup_id"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonValue(lsLanguage) + "\\\"}\",\"robotProfileGroupDeleteDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loMenuTranslationTable) + "' style='width: 22px; height: 22px;' /></div></td>");
                lsStringBuffer.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonValue(lsClientId) + "\\\",\\\"profilegroupid\\\":\\\"" + JsonValue(loDataRow["profilegroup_id"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonValue(lsLanguage) + "\\\"}\",\"robotProfileGroupDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/edit.svg' title='" + clsString.TranslateItem("dialogcheckproperties", "global", lsLanguage, ref loMenuTranslationTable) + "' style='width: 22px; height: 22px;' /></div></td>");

                lsStringBuffer.AppendLine("</tr>");
            }

            lsStringBuffer.AppendLine("</table>");

            return lsStringBuffer.ToString();
        }




        /// <summary>
        /// Renders the admin grid of pinboard messages. The whole row is clickable, and each row
        /// adds cells for number, flags, title, author, start date, validity, edit, targets and
        /// delete.
        /// </summary>
        public static string pinboardGetHTMLItems(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loMenuTranslationTable = new DataTable();
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loMenu = new DataSet();
                    loMenu.ReadXml(lsMapPath + @"\content\menu.xml");
                    loMenuTranslationTable = loMenu.Tables[1].Copy();
                }
                catch
                {

                }
            }


            StringBuilder lsStringBuffer = new StringBuilder();

            lsStringBuffer.AppendLine("<table style=\"width: 100%;\" class=\"gridsearchtable\">");

            string lsColor = "#eeeeee";

            // The header has eleven cells that line up with the row cells below. In order they
            // are: number (72px), draft, urgent, title, author, start date, validity, edit button,
            // target button, target text and delete button.
            lsStringBuffer.AppendLine("<tr style=\"background-color: " + lsColor + "; height: 36px;\">");
            lsStringBuffer.AppendLine("<td style='width: 72px;'></td>");
            lsStringBuffer.AppendLine("<td style='width: 36px;'></td>");
            lsStringBuffer.AppendLine("<td style='width: 36px;'></td>");
            lsStringBuffer.AppendLine("<td>" + clsString.TranslateItem("title", "global", lsLanguage, ref loMenuTranslationTable) + "</td>");
            lsStringBuffer.AppendLine("<td>" + "Author" + "</td>");
            lsStringBuffer.AppendLine("<td style='width: 120px;'>" + clsString.TranslateItem("startdate", "scheduled", lsLanguage, ref loMenuTranslationTable) + "</td>");
            lsStringBuffer.AppendLine("<td style='width: 120px;'>" + clsString.TranslateItem("Validity", "global", lsLanguage, ref loMenuTranslationTable) + "</td>");
            lsStringBuffer.AppendLine("<td style='width: 36px;'></td>");
            lsStringBuffer.AppendLine("<td style='width: 36px;'></td>");
            lsStringBuffer.AppendLine("<td style='width: 36px;'>" + clsString.TranslateItem("targets", "scheduled", lsLanguage, ref loMenuTranslationTable) + "</td>");
            lsStringBuffer.AppendLine("<td style='width: 36px;'></td>");
            lsStringBuffer.AppendLine("</tr>");

            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }
                string lsCurrentColor = lsColor;



                // Clicking anywhere in the row calls messageclick with clientid, messageid and
                // language. The buttons inside the row sit in this element too, so in the DOM
                // their clicks also bubble up to this handler.
                lsStringBuffer.AppendLine("<tr style='background-color: " + lsCurrentColor + "; height: 36px;' onclick='messageclick(event,\"{\\\"clientid\\\":\\\"" + JsonValue(lsClientId) + "\\\",\\\"messageid\\\":\\\"" + JsonValue(loDataRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonValue(lsLanguage) + "\\\"}\")' >");

                string lsFormatedNumber = loDataRow["iNumber"].ToString();
                // Left-pads the number with zeros to six characters: "42" takes Substring(0, 4) =
                // "0000" and becomes "000042". A number longer than six characters gives a
                // negative length, and Substring then throws ArgumentOutOfRangeException.
                lsFormatedNumber = "0000000000".Substring(0, 6 - lsFormatedNumber.Length) + lsFormatedNumber;

                lsStringBuffer.AppendLine("<td style='cursor: pointer;'>" + lsFormatedNumber + "</td>");
                // The shelper_ columns are written into the cell as they are, without HTML
                // encoding, unlike the title and author.
                lsStringBuffer.AppendLine("<td style='cursor: pointer;'>" + loDataRow["shelper_draft"].ToString() + "</td>");
                lsStringBuffer.AppendLine("<td style='cursor: pointer;'>" + loDataRow["shelper_urgent"].ToString() + "</td>");
                // The encoded title is followed directly by the unencoded shelper_searchtag value
                // in the same cell.
                lsStringBuffer.AppendLine("<td style='cursor: pointer;'>" + HttpUtility.HtmlEncode(loDataRow["sTitle"].ToString()) + loDataRow["shelper_searchtag"].ToString() + "</td>");
                lsStringBuffer.AppendLine("<td style='cursor: pointer;'>" + HttpUtility.HtmlEncode(loDataRow["sAuthor"].ToString()) + "</td>");

                string lsFormatedDate = "";
                // A DBNull or non-date value makes the cast throw. The catch then leaves the cell
                // empty. Otherwise the date shows as day.month.year hours:minutes.
                try
                {
                    lsFormatedDate = ((DateTime)(loDataRow["dDate"])).ToString("dd.MM.yyyy HH:mm");
                }
                catch
                {

                }

                lsStringBuffer.AppendLine("<td style='cursor: pointer; text-align: right; padding-right: 4px;'>" + lsFormatedDate + "</td>");

                lsFormatedDate = "";
                try
                {
                    // Same handling for the validity column. lsFormatedDate is reset first so that
                    // an earlier value does not carry over.
                    lsFormatedDate = ((DateTime)(loDataRow["dValid"])).ToString("dd.MM.yyyy HH:mm");
                }
                catch
                {

                }
                lsStringBuffer.AppendLine("<td style='cursor: pointer; text-align: right; padding-right: 4px;'>" + lsFormatedDate + "</td>");

	            // Edit calls messagebuttonclick directly rather than jsoncommondialog. The target
	            // button on the next line opens pinboardMemberDialog.
	            lsStringBuffer.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='messagebuttonclick(event,\"{\\\"clientid\\\":\\\"" + JsonValue(lsClientId) + "\\\",\\\"messageid\\\":\\\"" + JsonValue(loDataRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonValue(lsLanguage) + "\\\"}\")' ><img src='" + lsApplicationPath + "/Content/images/edit.svg' title='" + clsString.TranslateItem("dialogcheckproperties", "global", lsLanguage, ref loMenuTranslationTable) + "' style='width: 22px; height: 22px;' /></div></td>");
                lsStringBuffer.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonValue(lsClientId) + "\\\",\\\"messageid\\\":\\\"" + JsonValue(loDataRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonValue(lsLanguage) + "\\\"}\",\"pinboardMemberDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/target.svg' title='" + clsString.TranslateItem("targets", "scheduled", lsLanguage, ref loMenuTranslationTable) + "' style='width: 22px; height: 22px;' /></div></td>");
                lsStringBuffer.AppendLine("<td style='cursor: pointer;'>" + loDataRow["shelper_targets"].ToString() + "</td>");
                // The delete button opens pinboardMessageDeleteDialog with the same clientid,
                // messageid and language payload.
                lsStringBuffer.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonValue(lsClientId) + "\\\",\\\"messageid\\\":\\\"" + JsonValue(loDataRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonValue(lsLanguage) + "\\\"}\",\"pinboardMessageDeleteDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loMenuTranslationTable) + "' style='width: 22px; height: 22px;' /></div></td>");

                lsStringBuffer.AppendLine("</tr>");
            }

            lsStringBuffer.AppendLine("</table>");

            return lsStringBuffer.ToString();
        }


        // web frontend
        // personal area

        public static string pinboardGetHTMLPersonalTitles(DataTable loMessageTable, DataTable loMessageContentTable, DataTable loMessageFeedbackTable, string lsClientId, string lsComputerId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Builds the personal message list for one computer. Each message gets an icon, a
            // clickable title (bold while unconfirmed) and a number. Titles come from
            // loMessageContentTable, and confirmations come from loMessageFeedbackTable.
            DataTable loLibraryTranslationTable = new DataTable();
            DataTable loMenuTranslationTable = new DataTable();
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loMenu = new DataSet();
                    loMenu.ReadXml(lsMapPath + @"\content\menu.xml");
                    loLibraryTranslationTable = loMenu.Tables[0].Copy();
                    loMenuTranslationTable = loMenu.Tables[1].Copy();
                }
                catch
                {

                }
            }

            // Maps the language name to a numeric language id, which is compared against the
            // iLanguage column of the content rows. Unknown names keep the starting value 1033.
            int liLanguage = 1033;
            switch (lsLanguage)
            {
                case "english":
                    liLanguage = 1033;
                    break;
                case "german":
                    liLanguage = (int)clsWinAPI.LANGID.deDE;
                    break;
                case "french":
                    liLanguage = (int)clsWinAPI.LANGID.frFR;
                    break;
                case "italian":
                    liLanguage = 1034;
                    break;
                default:
                    break;
            }


            StringBuilder lsStringBuffer = new StringBuilder();

            // Starts at white so that the toggle makes the first message row #eeeeee.
            string lsColor = "#ffffff";

            // Logs the message table's column and row counts at info level before rendering.
            writeToLogFile("pinboardGetHTMLPersonalTitles columns " + loMessageTable.Columns.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("pinboardGetHTMLPersonalTitles rows " + loMessageTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);

            lsStringBuffer.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");

            // nachrichten zeilenweise verarbeiten

            if (loMessageTable.Rows.Count > 0)
            {
                // DataTable.Select with an empty filter returns all rows, sorted by ihelper_order
                // ascending and then by inumber descending.
                foreach (DataRow loMessageRow in loMessageTable.Select("", "ihelper_order asc, inumber desc"))
                {
                    // zeilenfarbe setzen
                    if (lsColor == "#eeeeee")
                    {
                        lsColor = "#ffffff";
                    }
                    else
                    {
                        lsColor = "#eeeeee";
                    }

                    // tr
                    // ------------------
                    lsStringBuffer.AppendLine("<tr  id='message" + HttpUtility.HtmlAttributeEncode(loMessageRow["id"].ToString()) + "' style='background-color: " + lsColor + "; height: 36px;'>");

                    // The row id "message" plus the message id identifies the row element.
                    // lsIdentification is reused below for the feedback lookup and the click
                    // payload.
                    string lsIdentification = loMessageRow["id"].ToString();

                    string lsTitle = "";
                    // The first pass keeps a non-empty title in the chosen language. If several
                    // content rows match, the last one wins because each match overwrites lsTitle.
                    foreach (DataRow loMessageDataRow in loMessageContentTable.Select("message_id='" + loMessageRow["id"].ToString() + "'"))
                    {
                        if (loMessageDataRow["sTitle"].ToString() != "" && loMessageDataRow["iLanguage"].ToString() == liLanguage.ToString())
                        {
                            lsTitle = loMessageDataRow["sTitle"].ToString();
                        }
                    }
                    if (lsTitle == "")
                    {
                        // Fallback when no title exists in the chosen language: the last non-empty
                        // title in any language. If there is none, the title stays empty.
                        foreach (DataRow loMessageDataRow in loMessageContentTable.Select("message_id='" + loMessageRow["id"].ToString() + "'"))
                        {
                            if (loMessageDataRow["sTitle"].ToString() != "")
                            {
                                lsTitle = loMessageDataRow["sTitle"].ToString();
                            }
                        }

                    }

                    // Encoded before the strong tags are added, so the title text is escaped but
                    // the tags still render as markup.
                    lsTitle = HttpUtility.HtmlEncode(lsTitle);

                    // mark the text
                    bool lbConfirmed = false;
                    // A feedback row for this computer and this message counts as a confirmation.
                    // Unconfirmed messages get a bold title.
                    if (loMessageFeedbackTable.Select("object_id='" + lsComputerId + "' and [message_id]='" + lsIdentification + "'").Length > 0)
                    {
                        lbConfirmed = true;
                    }
                    if (!lbConfirmed)
                    {
                        lsTitle = "<strong>" + lsTitle + "</strong>";
                    }


                    // icon
                    if (loMessageRow["sAuthor"].ToString() == "Maintenance")
                    {
                        string lsTaskType = "";
                        // If the shelper_tasktype column is absent, the catch leaves lsTaskType
                        // empty, and the install icon is shown.
                        try
                        {
                            lsTaskType = loMessageRow["shelper_tasktype"].ToString().ToLower();
                        }
                        catch { }

                        // Messages with the author "Maintenance" get a reboot icon for task type
                        // reboot and an install icon for any other type. All other authors get the
                        // mail icon.
                        if (lsTaskType == "reboot")
                        {
                            lsStringBuffer.AppendLine("<td style='width: 32px;'><img src='" + "/fragments2/content/images/reboot.svg" + "' style='width: 22px; height: 22px;' /></td>");
                        }
                        else
                        {
                            lsStringBuffer.AppendLine("<td style='width: 32px;'><img src='" + "/fragments2/content/images/install.svg" + "' style='width: 22px; height: 22px;' /></td>");
                        }

                    }
                    else
                    {
                        lsStringBuffer.AppendLine("<td style='width: 32px;'><img src='" + "/fragments2/content/images/mail.svg" + "' style='width: 22px; height: 22px;' /></td>");
                    }

	                // Clicking the title calls pinboardselectedclick. Its payload also carries the
	                // computer id, unlike the admin grid.
	                lsStringBuffer.AppendLine("<td style='cursor: pointer;' onclick='pinboardselectedclick(event,\"{\\\"clientid\\\":\\\"" + JsonValue(lsClientId) + "\\\",\\\"messageid\\\":\\\"" + JsonValue(lsIdentification) + "\\\",\\\"computerid\\\":\\\"" + JsonValue(lsComputerId) + "\\\",\\\"language\\\":\\\"" + JsonValue(lsLanguage) + "\\\"}\")'>" + lsTitle + "</td>");

	                var lsNumber = loMessageRow["iNumber"].ToString();

	                // hide number
	                if (loMessageRow["sAuthor"].ToString() == "Maintenance")
	                {
		                // Maintenance messages show no number, so their number cell is empty.
		                lsNumber = "";
	                }

	                lsStringBuffer.AppendLine("<td style='width: 60px; text-align: right; padding-right: 4px;'>" + lsNumber + "</td>");

	                lsStringBuffer.AppendLine("</tr>");
                }
            }

            // With no message rows the result is an empty table element.
            lsStringBuffer.AppendLine("</table>");

            return lsStringBuffer.ToString();
        }
        /// <summary>
        /// Renders the full view of each row in loDataTable: a heading with number, title and date,
        /// a confirm button that calls messageread(), and then the message content.
        /// </summary>
        public static string pinboardGetHTMLPersonalContent(DataTable loDataTable, string lsClientId, string lsMessageId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loLibraryTranslationTable = new DataTable();
            DataTable loMenuTranslationTable = new DataTable();
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loMenu = new DataSet();
                    loMenu.ReadXml(lsMapPath + @"\content\menu.xml");
                    loLibraryTranslationTable = loMenu.Tables[0].Copy();
                    loMenuTranslationTable = loMenu.Tables[1].Copy();
                }
                catch
                {

                }
            }



            StringBuilder lsStringBuffer = new StringBuilder();



            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                // The number is shown as "number: " before the title. Any number containing 99999
                // drops the prefix entirely.
                string lsNumber = HttpUtility.HtmlEncode(loDataRow["sNumber"].ToString()) + ": ";
                if (lsNumber.Contains("99999"))
                {
                    lsNumber = "";
                }
                // The date is written with DataRow's default ToString, so its format follows the
                // server's current culture. It differs from the fixed format used in the admin
                // grid.
                lsStringBuffer.AppendLine("<table style='width: 100%;'><tr><td><h2>" + lsNumber + HttpUtility.HtmlEncode(loDataRow["sTitle"].ToString()) + "</h2></td>" + "<td style='text-align: right; width: 100px;'><div style='text-align: right; width: 100%;'>" + HttpUtility.HtmlEncode(loDataRow["dDate"].ToString()) + "</div></td></tr></table>");

	            // show confirm button
                lsStringBuffer.AppendLine("<table style='width: 100%;'><tr><td><hr /></td><td style='width: 32px;'><div class='divButton' onclick='messageread()'><img src='" + "/fragments2/content/images/accept.svg" + "' style='width: 22px; height: 22px;' /></div></td></tr></table>");

	            // sContent is appended without encoding, so the stored content is rendered as
	            // HTML, followed by a line break.
	            lsStringBuffer.AppendLine(loDataRow["sContent"].ToString() + "<br />");
            }

            return lsStringBuffer.ToString();
        }
	}
}
