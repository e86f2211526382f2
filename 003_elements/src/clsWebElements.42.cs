/*
 * Builds pinboard data for a web front end: the details of one message or scheduled task, the open
 * software and reboot tasks of one computer, an HTML table of such tasks, and the message list of
 * a client with display helper columns. Each data method opens its own clsDB connection from the
 * given connection string and sets the session to READ UNCOMMITTED. It runs queries that embed
 * values passed through escapeSqlLiteral, then sets READ COMMITTED again before disconnecting.
 * Translations come from the second table of content\menu.xml under the map path, which is passed
 * by reference to clsString.TranslateItem. pinboardGetDataOpenTasks fills the type, deadline and
 * title columns that pinboardGetHTMLOpenTasks reads.
 */
using WelraNex;
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
namespace elements
{

    public partial class clsWebElements
    {
        /// <summary>
        /// Prepares a value for embedding between single quotes in the query strings below by
        /// doubling each quote, e.g. O'Neil becomes O''Neil.
        /// </summary>
        private static string escapeSqlLiteral(string lsValue)
        {
            // A null value yields an empty string, so a missing id turns into a comparison against
            // '' rather than an exception.
            if (lsValue == null)
            {
                return "";
            }
            return lsValue.Replace("'", "''");
        }

        /// <summary>
        /// Returns a table with up to two rows. The first holds the content for lsMessageId, taken
        /// from a pin message or, if there is none, from a scheduled task with that id; it is added
        /// only when the content is non-empty. The second lists scheduled software of the software
        /// groups whose profile_id equals lsMessageId. lsCollectionString is used as the connection
        /// string.
        /// </summary>
        public static DataTable pinboardGetDataMessage(string lsClientId, string lsComputerId, string lsMessageId, string lsCollectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loDataTable = new DataTable();
            // If menu.xml is missing or cannot be read, the translation table stays empty and
            // TranslateItem is called with that empty table.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet dataSet = new DataSet();
                    dataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Only the second table of the XML data set is used; Copy detaches it from the
                    // DataSet. If the file has fewer tables, the exception is swallowed and the
                    // table stays empty.
                    loDataTable = dataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }
            clsDB clsDB = new clsDB("");
            clsDB.ConnectionString = lsCollectionString;
            clsDB.TimeOut = 1800;
            clsDB.Connected = true;
            // The isolation level persists for the session, which is why it is set back to READ
            // COMMITTED before disconnecting at the end.
            clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // The join yields one row per pin_MessageContent row of the message; each row carries
            // its own iLanguage, title and content next to the shared message columns.
            string commandText = "select * from pin_message join pin_messagecontent on pin_MessageContent.Message_id=pin_Message.Id where pin_message.id='" + escapeSqlLiteral(lsMessageId) + "'";
            clsWebElements.writeToLogFile(commandText, ClueLogLevel._2_INFO);
            DataTable messageTable = clsDB.GetDataTable(commandText, true);
            DataTable resultTable = new DataTable();
            resultTable.Columns.Add("id", typeof(Guid));
            resultTable.Columns.Add("sNumber", typeof(string));
            resultTable.Columns.Add("sTitle", typeof(string));
            resultTable.Columns.Add("sContent", typeof(string));
            resultTable.Columns.Add("sContentPlain", typeof(string));
            resultTable.Columns.Add("dDate", typeof(DateTime));
            // Language names other than the four cases, including null, keep the default of 1033.
            // The id is compared as text with the iLanguage column.
            int languageId = 1033;
            switch (lsLanguage)
            {
                case "english":
                    languageId = 1033;
                    break;
                case "german":
                    languageId = 1031;
                    break;
                case "french":
                    languageId = 1036;
                    break;
                case "italian":
                    languageId = 1034;
                    break;
            }
            clsWebElements.writeToLogFile("pinboardGetHTMLPersonalContent: " + lsLanguage, ClueLogLevel._2_INFO);
            clsString loStringFunctions = new clsString();
            string title = "";
            string content = "";
            string contentPlain = "";
            string number = "";
            // Fallback date kept when neither message rows nor task rows set messageDate; the
            // second result row also uses it.
            DateTime messageDate = Convert.ToDateTime("2000-01-01T00:00:00");
            // First pass: number and date come from the last row. Title and content come from the
            // last row in the requested language whose value is non-empty; each field is checked
            // separately.
            foreach (DataRow messageRow in messageTable.Rows)
            {
                number = messageRow["iNumber"].ToString();
                messageDate = Convert.ToDateTime(messageRow["dDate"].ToString());
                if (messageRow["sTitle"].ToString() != "" && messageRow["iLanguage"].ToString() == languageId.ToString())
                {
                    title = messageRow["sTitle"].ToString();
                }
                if (messageRow["sContent"].ToString() != "" && messageRow["iLanguage"].ToString() == languageId.ToString())
                {
                    content = messageRow["sContent"].ToString();
                }
            }
            // Second pass fills a still-empty title or content from the first row of any language
            // that has one. Example: with rows German "Hallo" and English "" and languageId 1033,
            // the title stays empty after the first pass and becomes "Hallo" here.
            foreach (DataRow messageRow in messageTable.Rows)
            {
                if (title == "" && messageRow["sTitle"].ToString() != "")
                {
                    title = messageRow["sTitle"].ToString();
                }
                if (content == "" && messageRow["sContent"].ToString() != "")
                {
                    content = messageRow["sContent"].ToString();
                }
            }
            // Without message rows, the id is looked up as a scheduled task instead, and the task
            // type decides how title and content are built.
            if (messageTable.Rows.Count == 0)
            {
                string logPrefix = "pinboardGetHTMLPersonalContent: ";
                int rowCount = messageTable.Rows.Count;
                clsWebElements.writeToLogFile(logPrefix + rowCount.ToString(), ClueLogLevel._2_INFO);
                DataTable taskTable = clsDB.GetDataTable("select * from pe_ScheduledTask where id='" + escapeSqlLiteral(lsMessageId) + "'", true);
                foreach (DataRow taskRow in taskTable.Rows)
                {
                    int recurringMinutes = 0;
                    try
                    {
                        // A null or non-numeric RecurringMinutes leaves 0, which is above -2000
                        // and so counts as a regular schedule.
                        recurringMinutes = Convert.ToInt32(taskRow["RecurringMinutes"].ToString());
                    }
                    catch
                    {
                    }
                    bool isRegularSchedule = false;
                    if (recurringMinutes > -2000)
                    {
                        isRegularSchedule = true;
                    }
                    title = "scheduled";
                    // The cast requires schedulestart to hold a DateTime; a DBNull value throws
                    // here.
                    DateTime scheduleStart = (DateTime)taskRow["schedulestart"];
                    DateTime nextScheduledTime = loStringFunctions.GetNextScheduledTime(scheduleStart, recurringMinutes);
                    loStringFunctions.GetPreviousScheduledTime(nextScheduledTime, recurringMinutes);
                    DateTime lastExecutionDate = Convert.ToDateTime("2000-01-01");
                    // Reads the newest log entry of this task for this computer; without one,
                    // lastExecutionDate keeps its fallback value.
                    DataTable taskLogTable = clsDB.GetDataTable("SELECT TOP(1) * FROM [pe_ScheduledTaskLog] WHERE [ScheduledTaskId]='" + escapeSqlLiteral(taskRow["Id"].ToString()) + "' AND [ComputerId]='" + escapeSqlLiteral(lsComputerId) + "' ORDER BY ExecutionDate DESC", true);
                    if (taskLogTable.Rows.Count > 0)
                    {
                        lastExecutionDate = (DateTime)taskLogTable.Rows[0]["ExecutionDate"];
                    }
                    if (!isRegularSchedule)
                    {
                        clsWebElements.writeToLogFile("this is the new reboot stuff!", ClueLogLevel._2_INFO);
                        clsWebElements.writeToLogFile("this is the new reboot stuff!", ClueLogLevel._2_INFO);
                    }
                    // Rows built from a task use the fixed number 99999, as does the
                    // scheduled-software row further down.
                    number = "99999";
                    string softwareName = "";
                    // Lower-casing lets values such as "Reboot" or "INSTALL" match the comparisons
                    // below.
                    string taskType = taskRow["tasktype"].ToString().ToLower();
                    if (taskType == "reboot")
                    {
                        title = clsString.TranslateItem("btnReboot", "global", lsLanguage, ref loDataTable);
                        messageDate = Convert.ToDateTime(taskRow["schedulestart"].ToString());
                        // A non-empty finaldate replaces schedulestart as the shown date.
                        if (taskRow["finaldate"].ToString() != "")
                        {
                            messageDate = Convert.ToDateTime(taskRow["finaldate"].ToString());
                        }
                        string lastRebootValue = "";
                        DateTime lastRebootDate = Convert.ToDateTime("2000-01-01");
                        // Scans all meta rows of the computer; the last "lastreboot" row wins. An
                        // unparseable value keeps lastRebootDate at its fallback but still leaves
                        // the raw text in lastRebootValue.
                        foreach (DataRow metaRow in clsDB.GetDataTable("select * from trc_ComputerMeta where computerid='" + escapeSqlLiteral(lsComputerId) + "'", true).Rows)
                        {
                            if (metaRow["name"].ToString() == "lastreboot")
                            {
                                lastRebootValue = metaRow["value"].ToString();
                                try
                                {
                                    lastRebootDate = Convert.ToDateTime(lastRebootValue);
                                }
                                catch
                                {
                                }
                            }
                        }
                        string rebootPendingText = clsString.TranslateItem("rebootpendingwithdate", "global", lsLanguage, ref loDataTable);
                        string placeholder = "%replace%";
                        // The deadline shown is the last reboot plus 21 days, e.g. a reboot ten
                        // days ago gives a deadline eleven days from now. Without a lastreboot
                        // entry it is computed from the fallback date.
                        content = rebootPendingText.Replace(placeholder, lastRebootDate.AddDays(21.0).ToString("dd.MM.yyyy HH:mm")) + "<br />";
                        content += "<br />";
                        // If lastRebootValue is empty or not a date, Convert throws and the "last
                        // executed" line is left out entirely.
                        try
                        {
                            content = content + "<br />" + clsString.TranslateItem("rebootlastexecute", "global", lsLanguage, ref loDataTable).Replace("%replace%", Convert.ToDateTime(lastRebootValue).ToString("dd.MM.yyyy HH:mm")) + "<br />";
                        }
                        catch
                        {
                        }
                        // The button carries the HTML-encoded computer id and a reboot action for
                        // the trayiconaction handler. Its label is always looked up in English,
                        // unlike the texts above.
                        content = content + "<br /><div class='divButtonLong' id='rebootbutton' onclick='trayiconaction(event)' action='reboot' computerid='" + WebUtility.HtmlEncode(lsComputerId) + "' parameter=''>" + clsString.TranslateItem("btnReboot", "global", "english", ref loDataTable) + "</div>";
                        // The plain variant holds only the short "reboot pending" translation,
                        // without dates or markup.
                        contentPlain = clsString.TranslateItem("rebootpending", "global", lsLanguage, ref loDataTable);
                    }
                    else if (taskType == "install")
                    {
                        // Selects software joined to the deploy id in TaskArguments. The block
                        // below runs once per joined row, and each run appends to content.
                        foreach (DataRow deployRow in clsDB.GetDataTable("SELECT * FROM [pe_Software] JOIN [pe_Package] ON [pe_Package].[SoftwareId]=[pe_Software].[SoftwareID] JOIN [pe_Release] ON [pe_Release].[PackageId]=[pe_Package].[PackageId] JOIN [pe_DeployXML] ON [pe_DeployXML].[ReleaseId]=[pe_Release].[ReleaseID] JOIN [pe_Manufacturer] ON [pe_Manufacturer].[ManufacturerID]=[pe_Software].[ManufacturerID] WHERE [pe_DeployXML].[DeployId]='" + escapeSqlLiteral(taskRow["TaskArguments"].ToString()) + "'", true).Rows)
                        {
                            // Both branches build content the same way for each software row of
                            // the deploy id.
                            if (taskRow["FinalDate"] != DBNull.Value)
                            {
                                string softwareQuery = "select * from pe_deployxml join pe_Release on pe_deployxml.releaseid=pe_Release.ReleaseId join pe_Package on pe_Package.PackageId=pe_Release.PackageId join pe_Software on pe_Software.softwareid=pe_Package.SoftwareId join pe_manufacturer on pe_manufacturer.manufacturerid=pe_software.manufacturerid where deployid='" + escapeSqlLiteral(taskRow["taskarguments"].ToString()) + "'";
                                clsWebElements.writeToLogFile(softwareQuery, ClueLogLevel._2_INFO);
                                foreach (DataRow softwareRow in clsDB.GetDataTable(softwareQuery, true).Rows)
                                {
                                    // Same date rule as for reboots: finaldate overrides
                                    // schedulestart when present.
                                    messageDate = Convert.ToDateTime(taskRow["schedulestart"].ToString());
                                    if (taskRow["finaldate"].ToString() != "")
                                    {
                                        messageDate = Convert.ToDateTime(taskRow["finaldate"].ToString());
                                    }
                                    try
                                    {
                                        // If GetSoftwareName throws, the error is logged and
                                        // softwareName keeps its previous value, initially empty,
                                        // which then becomes the title.
                                        softwareName = loStringFunctions.GetSoftwareName(softwareRow["manufacturertitle"].ToString(), softwareRow["product"].ToString(), softwareRow["version"].ToString(), softwareRow["releasename"].ToString(), "", "", softwareRow["packagetypeid"].ToString(), false, "");
                                    }
                                    catch (Exception ex)
                                    {
                                        clsWebElements.writeToLogFile("error: " + ex.Message, ClueLogLevel._2_INFO);
                                    }
                                    title = softwareName;
                                    string daysLeft = "";
                                    try
                                    {
                                        // TimeSpan.Days truncates toward zero, e.g. 2 days 20
                                        // hours gives "2"; a passed deadline gives a negative
                                        // number, and an unparseable finaldate leaves the text
                                        // empty.
                                        TimeSpan timeSpan = Convert.ToDateTime(taskRow["finaldate"].ToString()) - DateTime.Now;
                                        daysLeft = timeSpan.Days.ToString();
                                    }
                                    catch
                                    {
                                    }
                                    // Appends a German notice; manufacturer, product and finaldate
                                    // are HTML-encoded, while daysLeft is numeric text or empty.
                                    content = content + "Die Software " + WebUtility.HtmlEncode(softwareRow["manufacturertitle"].ToString()) + " " + WebUtility.HtmlEncode(softwareRow["product"].ToString()) + " muss bis spätestens " + WebUtility.HtmlEncode(taskRow["finaldate"].ToString()) + " (noch " + daysLeft + " Tage) installiert werden. Bitte klicken Sie zur gewünschten Zeit auf den untenstehenden Knopf.";
                                    content += "<br />";
                                    content += "<br />";
                                    // The install button label is translated into lsLanguage.
                                    content = content + "<div class='divButtonLong'>" + clsString.TranslateItem("install", "global", lsLanguage, ref loDataTable) + "</div>";
                                }
                            }
                            else
                            {
                                // Same query and text building as the branch with a final date;
                                // the finaldate-dependent parts fall back to their defaults or
                                // throw-and-skip paths.
                                string softwareQuery = "select * from pe_deployxml join pe_Release on pe_deployxml.releaseid=pe_Release.ReleaseId join pe_Package on pe_Package.PackageId=pe_Release.PackageId join pe_Software on pe_Software.softwareid=pe_Package.SoftwareId join pe_manufacturer on pe_manufacturer.manufacturerid=pe_software.manufacturerid where deployid='" + escapeSqlLiteral(taskRow["taskarguments"].ToString()) + "'";
                                clsWebElements.writeToLogFile(softwareQuery, ClueLogLevel._2_INFO);
                                foreach (DataRow softwareRow in clsDB.GetDataTable(softwareQuery, true).Rows)
                                {
                                    messageDate = Convert.ToDateTime(taskRow["schedulestart"].ToString());
                                    if (taskRow["finaldate"].ToString() != "")
                                    {
                                        messageDate = Convert.ToDateTime(taskRow["finaldate"].ToString());
                                    }
                                    try
                                    {
                                        softwareName = loStringFunctions.GetSoftwareName(softwareRow["manufacturertitle"].ToString(), softwareRow["product"].ToString(), softwareRow["version"].ToString(), softwareRow["releasename"].ToString(), "", "", softwareRow["packagetypeid"].ToString(), false, "");
                                    }
                                    catch (Exception ex)
                                    {
                                        clsWebElements.writeToLogFile("error: " + ex.Message, ClueLogLevel._2_INFO);
                                    }
                                    title = softwareName;
                                    string daysLeft = "";
                                    try
                                    {
                                        TimeSpan timeSpan = Convert.ToDateTime(taskRow["finaldate"].ToString()) - DateTime.Now;
                                        daysLeft = timeSpan.Days.ToString();
                                    }
                                    catch
                                    {
                                    }
                                    content = content + "Die Software " + WebUtility.HtmlEncode(softwareRow["manufacturertitle"].ToString()) + " " + WebUtility.HtmlEncode(softwareRow["product"].ToString()) + " muss bis spätestens " + WebUtility.HtmlEncode(taskRow["finaldate"].ToString()) + " (noch " + daysLeft + " Tage) installiert werden. Bitte klicken Sie zur gewünschten Zeit auf den untenstehenden Knopf.";
                                    content += "<br />";
                                    content += "<br />";
                                    content = content + "<div class='divButtonLong'>" + clsString.TranslateItem("install", "global", lsLanguage, ref loDataTable) + "</div>";
                                }
                            }
                            // The plain variant becomes the full HTML content built so far, set
                            // after each joined row.
                            contentPlain = content;
                        }
                    }
                    else if (taskType == "uninstall")
                    {
                        // For uninstall tasks each joined row replaces content instead of
                        // appending to it, so only the last row's markup is kept.
                        foreach (DataRow uninstallRow in clsDB.GetDataTable("SELECT * FROM [pe_Software] JOIN [pe_Package] ON [pe_Package].[SoftwareId]=[pe_Software].[SoftwareID] JOIN [pe_Release] ON [pe_Release].[PackageId]=[pe_Package].[PackageId] JOIN [pe_DeployXML] ON [pe_DeployXML].[ReleaseId]=[pe_Release].[ReleaseID] JOIN [pe_Manufacturer] ON [pe_Manufacturer].[ManufacturerID]=[pe_Software].[ManufacturerID] WHERE [pe_DeployXML].[DeployId]='" + escapeSqlLiteral(taskRow["TaskArguments"].ToString()) + "'", true).Rows)
                        {
                            // The package icon path is built from the application path, the
                            // HTML-encoded client id and the release id with a _64.png suffix.
                            content = "<table width=\"100%\"><tr><td valign=\"top\"><img src=\"" + lsApplicationPath + "/fentatiadata/clients/" + WebUtility.HtmlEncode(lsClientId) + "/pesetup/packages/" + WebUtility.HtmlEncode(uninstallRow["ReleaseId"].ToString()) + "_64.png\" /></td>";
                            // dhelper_validdate must hold a DateTime for both casts. The days left
                            // are truncated toward zero, like TimeSpan.Days elsewhere.
                            content = content + "<td valign=\"top\">The software '" + WebUtility.HtmlEncode(uninstallRow["ManufacturerTitle"].ToString()) + " " + WebUtility.HtmlEncode(uninstallRow["Product"].ToString()) + " " + WebUtility.HtmlEncode(uninstallRow["Version"].ToString()) + "' must be uninstalled from your machine until " + ((DateTime)taskRow["dhelper_validdate"]).ToString("dd.MM.yyyy") + " (" + ((DateTime)taskRow["dhelper_validdate"] - DateTime.Now).Days + " days left.)<br />Do you want to start this uninstallation now?";
                            content += "<br />&nbsp;<br />";
                            // Query parameters are first URI-escaped and then HTML-encoded for the
                            // src attribute; the language parameter is fixed at 1033.
                            content = content + "<iframe width=\"400\" height=\"100\" style=\"border:none;\" frameborder=\"0\" src=\"" + lsApplicationPath + "/AspWebForms/Shared/Interface/pinboardruntask.aspx?cid=" + WebUtility.HtmlEncode(Uri.EscapeDataString(lsComputerId ?? "")) + "&tid=" + WebUtility.HtmlEncode(Uri.EscapeDataString(taskRow["Id"].ToString())) + "&lng=1033\" ></iframe></td>";
                            content += "</tr></table>";
                        }
                    }
                }
            }
            // No first row is produced when content stayed empty, e.g. for an id that is neither a
            // message nor a known task, or for a task type other than the three handled.
            if (content != "")
            {
                DataRow messageResultRow = resultTable.NewRow();
                messageResultRow["id"] = lsMessageId;
                messageResultRow["sNumber"] = number;
                messageResultRow["dDate"] = Convert.ToDateTime(messageDate);
                messageResultRow["sTitle"] = title;
                messageResultRow["sContent"] = content;
                messageResultRow["sContentPlain"] = contentPlain;
                resultTable.Rows.Add(messageResultRow);
            }
            // Builds the second result row from software groups linked to profile_id = lsMessageId
            // whose sObjectType starts with "scheduled".
            commandText = "";
            commandText = "select * from pe_SoftwareGroupRelation ";
            commandText = commandText + "join pe_SoftwareGroupContent on pe_SoftwareGroupContent.softwaregroup_id=pe_SoftwareGroupRelation.softwaregroup_id ";
            commandText = commandText + "join pe_DeployXML on pe_DeployXML.DeployID=pe_SoftwareGroupContent.deploy_id ";
            commandText = commandText + "join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID ";
            commandText = commandText + "join pe_Package on pe_Package.PackageID=pe_Release.PackageID ";
            commandText = commandText + "join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID ";
            commandText = commandText + "join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
            commandText = commandText + "where profile_id='" + escapeSqlLiteral(lsMessageId) + "' and sObjectType like 'scheduled%'";
            DataTable scheduledSoftwareTable = clsDB.GetDataTable(commandText, true);
            if (scheduledSoftwareTable.Rows.Count > 0)
            {
                DataRow updateRow = resultTable.NewRow();
                updateRow["id"] = lsMessageId;
                updateRow["sNumber"] = "99999";
                // Uses the date determined above, or the fallback when nothing set it.
                updateRow["dDate"] = Convert.ToDateTime(messageDate);
                updateRow["sTitle"] = clsString.TranslateItem("softwareupdate", "global", lsLanguage, ref loDataTable);
                updateRow["sContent"] = "";
                // Product names are HTML-encoded and joined with <br />; the plain column is
                // overwritten with the same text on each pass and ends equal to sContent.
                foreach (DataRow softwareRow in scheduledSoftwareTable.Rows)
                {
                    updateRow["sContent"] = updateRow["sContent"].ToString() + WebUtility.HtmlEncode(softwareRow["Product"].ToString()) + "<br />";
                    updateRow["sContentPlain"] = updateRow["sContent"].ToString();
                }
                resultTable.Rows.Add(updateRow);
            }

            loStringFunctions = null;
            // Restores the default isolation level before the connection is closed.
            clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            clsDB.Connected = false;
            clsDB = null;
            return resultTable;
        }

        /// <summary>
        /// Lists open tasks for one computer: a "pendingsoftware" row per scheduled software of its
        /// profile and a "pendingreboot" row per matching reboot task of its client.
        /// lsLastRebootDate, lsLanguage and both paths are not read here.
        /// </summary>
        public static DataTable pinboardGetDataOpenTasks(string lsComputerId, string lsLastRebootDate, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            clsDB clsDB = new clsDB("");
            clsDB.ConnectionString = lsConnectionString;
            clsDB.TimeOut = 1800;
            clsDB.Connected = true;
            clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            DataTable openTasks = new DataTable();
            openTasks.Columns.Add("id", typeof(Guid));
            openTasks.Columns.Add("itemid", typeof(Guid));
            openTasks.Columns.Add("clientid", typeof(Guid));
            openTasks.Columns.Add("type", typeof(string));
            openTasks.Columns.Add("deadline", typeof(string));
            openTasks.Columns.Add("title", typeof(string));
            openTasks.Columns.Add("description", typeof(string));
            string clientId = "";
            string profileId = "";
            clsWebElements.writeToLogFile("pinboardGetDataOpenTasks select * from trc_computer left outer join pe_schedule on pe_schedule.host_id=trc_Computer.id where trc_computer.id='" + escapeSqlLiteral(lsComputerId) + "'", ClueLogLevel._2_INFO);
            // The left outer join keeps the computer even without a schedule, in which case
            // profile_id is empty. The last row wins; an unknown computer leaves both ids empty,
            // and the later queries then compare against ''.
            DataTable computerTable = clsDB.GetDataTable("select * from trc_computer left outer join pe_schedule on pe_schedule.host_id=trc_Computer.id where trc_computer.id='" + escapeSqlLiteral(lsComputerId) + "'", true);
            foreach (DataRow computerRow in computerTable.Rows)
            {
                clientId = computerRow["clientid"].ToString();
                profileId = computerRow["profile_id"].ToString();
            }
            // Returns all software group entries reachable from the profile, joined down to
            // manufacturer data for the title.
            DataTable softwareTable = clsDB.GetDataTable("select * from pe_SoftwareGroupContent join pe_SoftwareGroup on pe_SoftwareGroup.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id join pe_SoftwareGroupRelation on pe_SoftwareGroupRelation.softwaregroup_id=pe_SoftwareGroup.softwaregroup_id join pe_DeployXML on pe_deployxml.DeployID=pe_SoftwareGroupContent.deploy_id join pe_Release on pe_Release.ReleaseID=pe_deployxml.ReleaseID join pe_Package on pe_Package.PackageID=pe_Release.PackageID join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID  where profile_id='" + escapeSqlLiteral(profileId) + "'", true);
            foreach (DataRow softwareRow in softwareTable.Rows)
            {
                // Only entries whose sObjectType starts with "scheduled" become tasks.
                if (softwareRow["sObjectType"].ToString().StartsWith("scheduled"))
                {
                    DataRow taskRow = openTasks.NewRow();
                    // Both the row id and the item id are the deploy id; the string is stored into
                    // Guid columns.
                    taskRow["id"] = softwareRow["deploy_id"].ToString();
                    taskRow["clientid"] = clientId;
                    taskRow["itemid"] = softwareRow["deploy_id"].ToString();
                    taskRow["type"] = "pendingsoftware";
                    // The deadline is the text after "scheduled" and before the first "|", e.g.
                    // "scheduledX|Y" yields "X".
                    string deadline = softwareRow["sObjectType"].ToString().Replace("scheduled", "");
                    try
                    {
                        deadline = deadline.Split(Convert.ToChar("|"))[0];
                    }
                    catch
                    {
                    }
                    taskRow["deadline"] = deadline;
                    taskRow["title"] = softwareRow["manufacturertitle"].ToString() + " " + softwareRow["Product"].ToString() + " " + softwareRow["version"].ToString();
                    taskRow["description"] = "Must install software";
                    openTasks.Rows.Add(taskRow);
                }
            }
            // Selects the client's reboot tasks with RecurringMinutes below -2000.
            // pinboardGetDataMessage treats only values above -2000 as regular schedules, so an
            // exact -2000 fits neither.
            DataTable rebootTable = clsDB.GetDataTable("select * from  pe_ScheduledTask where ClientId='" + escapeSqlLiteral(clientId) + "' and tasktype='reboot' and RecurringMinutes<-2000", true);
            foreach (DataRow rebootRow in rebootTable.Rows)
            {
                DataRow taskRow = openTasks.NewRow();
                taskRow["id"] = rebootRow["id"].ToString();
                taskRow["clientid"] = clientId;
                taskRow["type"] = "pendingreboot";
                // The reboot deadline is always one day from now in sortable format; it contains
                // no "|", so the split keeps it whole.
                string deadline = DateTime.Now.AddDays(1.0).ToString("yyyy-MM-ddTHH:mm:ss");
                try
                {
                    deadline = deadline.Split(Convert.ToChar("|"))[0];
                }
                catch
                {
                }
                taskRow["deadline"] = deadline;
                taskRow["title"] = "Reboot";
                taskRow["description"] = "Must reboot";
                openTasks.Rows.Add(taskRow);
            }
            // Restores the isolation level before closing; unlike the other methods, the clsDB
            // reference is not set to null.
            clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            clsDB.Connected = false;
            return openTasks;
        }

        /// <summary>
        /// Renders an HTML table with one row per entry whose type equals lsType, showing the
        /// title, the deadline date and a translated "hours" text. Translations are loaded from
        /// menu.xml as in pinboardGetDataMessage.
        /// </summary>
        public static string pinboardGetHTMLOpenTasks(DataTable loDataTable, string lsType, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable translationTable = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet dataSet = new DataSet();
                    dataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    translationTable = dataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("<table class='gridsearch' style='width: 100%;'>");
            // Every row's deadline is parsed, but only rows of the requested type are written.
            foreach (DataRow row in loDataTable.Rows)
            {
                DateTime now = DateTime.Now;
                string deadlineDate = "";
                string deadlineHour = "";
                try
                {
                    // An unparseable deadline leaves both date and hour empty. deadlineHour is the
                    // hour of day of the deadline, e.g. 14:30 gives "14", which is then shown as
                    // "in 14 hours".
                    now = Convert.ToDateTime(row["deadline"].ToString());
                    deadlineDate = now.ToString("dd.MM.yyyy");
                    deadlineHour = now.Hour.ToString();
                }
                catch
                {
                }
                if (row["type"].ToString() == lsType)
                {
                    // Only the title is HTML-encoded; the date and hour are generated from a
                    // parsed DateTime.
                    stringBuilder.AppendLine("<tr style='height: 36px;'><td>" + WebUtility.HtmlEncode(row["title"].ToString()) + "</td><td>" + deadlineDate + "</td><td>in " + deadlineHour + " " + clsString.TranslateItem("hours", "global", lsLanguage, ref translationTable) + "</td></tr>");
                }
            }
            stringBuilder.AppendLine("</table>");
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns all pin messages of a client, newest number first, with added helper columns for
        /// a search tag, urgent and draft icons, and a target summary. lsCollectionString is used
        /// as the connection string.
        /// </summary>
        public static DataTable pinboardGetDataItems(string lsClientId, string lsCollectionString, string lsApplicationPath, string lsMapPath)
        {
            clsDB clsDB = new clsDB("");
            clsDB.ConnectionString = lsCollectionString;
            clsDB.TimeOut = 1800;
            clsDB.Connected = true;
            clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            string commandText = "";
            commandText += "SELECT *, ";
            // Subqueries add the first non-empty title of any content row, one target type, and
            // the number of target rows per message.
            commandText += "(SELECT TOP(1) [sTitle] FROM [pin_MessageContent] WHERE [pin_Message].[id]=[pin_MessageContent].[message_id] AND ([sTitle]<>'' AND [sTitle] IS NOT NULL)) [sTitle], ";
            commandText += "(SELECT TOP(1) [TargetType] FROM [pin_MessageTarget] WHERE [pin_MessageTarget].[Message_id]=[pin_Message].[Id]) [TargetType], ";
            commandText += "(SELECT COUNT(*) [TargetId] FROM [pin_MessageTarget] WHERE [pin_MessageTarget].[Message_id]=[pin_Message].[Id]) [TargetCount] ";
            commandText += "FROM [pin_Message] ";
            commandText = commandText + "WHERE [client_id]='" + escapeSqlLiteral(lsClientId) + "' ";
            commandText += "ORDER BY [iNumber] DESC";
            DataTable messageTable = clsDB.GetDataTable(commandText, true);
            // Helper columns are added after the fill and start as DBNull until the loop sets
            // them.
            messageTable.Columns.Add("shelper_draft", typeof(string));
            messageTable.Columns.Add("shelper_urgent", typeof(string));
            messageTable.Columns.Add("shelper_targets", typeof(string));
            messageTable.Columns.Add("shelper_searchtag", typeof(string));
            messageTable.Columns.Add("shelper_title", typeof(string));
            foreach (DataRow row in messageTable.Rows)
            {
                string title = row["stitle"].ToString();
                string activeState = "all";
                try
                {
                    // A dValid in the past gives "all dead", otherwise "all active"; a null or
                    // unparseable dValid leaves just "all".
                    activeState = ((!(Convert.ToDateTime(row["dValid"]) < DateTime.Now)) ? (activeState + " active") : (activeState + " dead"));
                }
                catch
                {
                }
                // A hidden div holds JSON-like text with the encoded title and active state,
                // presumably for client-side filtering. The next line replaces backslashes with
                // spaces.
                row["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">'{ \"MainContent_txtSearch\":\"" + WebUtility.HtmlEncode(title) + "\",\"MainContent_ddlActive\":\"" + activeState + "\"}'</div>";
                row["shelper_searchtag"] = row["shelper_searchtag"].ToString().Replace("\\", " ");
                row["shelper_draft"] = "";
                row["shelper_urgent"] = "";
                // Only the exact text "1" counts as set for the urgent and draft flags; any other
                // value leaves the column empty.
                if (row["iisUrgent"].ToString() == "1")
                {
                    row["shelper_urgent"] = "<img src=\"" + lsApplicationPath + "/Content/images/urgent_16.png\" />";
                }
                if (row["iisDraft"].ToString() == "1")
                {
                    row["shelper_draft"] = "<img src=\"" + lsApplicationPath + "/Content/images/draft_16.png\" />";
                }
                // For computer targets the count is shown, for profile and client targets an icon.
                // Any other or missing target type leaves shelper_targets as DBNull.
                switch (row["targettype"].ToString())
                {
                    case "computer":
                        row["shelper_targets"] = row["TargetCount"].ToString();
                        break;
                    case "profile":
                        row["shelper_targets"] = "<img src=\"" + lsApplicationPath + "/Content/images/profile_16.png\" title=\"Profile\" />";
                        break;
                    case "client":
                        row["shelper_targets"] = "<img src=\"" + lsApplicationPath + "/Content/images/general_16.png\" title=\"(general)\" />";
                        break;
                }
            }
            // Restores the default isolation level, then disconnects before the filled table is
            // returned.
            clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            clsDB.Connected = false;
            clsDB = null;
            return messageTable;
        }
    }

}
