/*
 * Turns database rows into display-ready DataTables and HTML for a web UI: the scheduled tasks of
 * one client, the run history of one scheduled task, and the patch list of one computer. Each data
 * method opens its own clsDB connection, switches the session to READ UNCOMMITTED, runs its
 * queries, then sets READ COMMITTED again and disconnects. Extra columns prefixed shelper_,
 * ihelper_ or simage_ carry precomputed text, image URLs under the application path, HTML img
 * snippets and a hidden search-tag div per row. scheduleGetHTMLHistory reads the column names that
 * scheduleGetDataHistory produces, so it is fed that method's output.
 */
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
        /// Returns the scheduled tasks data of a client
        /// </summary>
        public static DataTable scheduleGetDataItems(string lsClientId, string lsTaskType, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            // Connection settings are assigned before Connected is set to true, and this one
            // connection serves every query in the method until it is disconnected at the end.
            clsDB loConnection = new clsDB("");
            loConnection.ConnectionString = lsConnectionString;
            loConnection.TimeOut = 1800;
            loConnection.Connected = true;

            DataTable loReturnTable = new DataTable();

            // Translation table for TranslateItem and GetTextForTimeSpan, taken as the second
            // table of the menu.xml DataSet. If the file is absent, is not readable XML, or yields
            // fewer than two tables, the exception is swallowed and this empty DataTable is passed
            // on instead.
            DataTable loTranslateReplace = new DataTable();
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loTranslateReplace = loDataSet.Tables[1].Copy();
                }
                catch
                {

                }
            }

            // Single quotes are doubled so the id can sit inside the quoted SQL literals below,
            // and a null id is treated as an empty string instead of throwing.
            string lsSafeClientId = (lsClientId ?? "").Replace("'", "''");

            // READ UNCOMMITTED lets the following reads proceed without waiting on locks held by
            // other sessions, at the cost of possibly seeing uncommitted rows; it is set back at
            // the end of the method.
            loConnection.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            string lsSqlCommand = "";
            lsSqlCommand += "SELECT *, ";
            // TargetType comes from one target row picked by TOP(1) without ORDER BY, so a task
            // whose targets have mixed types shows whichever type SQL Server returns first; a task
            // with no targets gets NULL here and 0 as TargetCount.
            lsSqlCommand += "(SELECT TOP(1) [TargetType] FROM [pe_ScheduledTaskTarget] WHERE [pe_ScheduledTaskTarget].[ScheduledTaskId]=[pe_ScheduledTask].[Id]) [TargetType], ";
            lsSqlCommand += "(SELECT COUNT(*) [TargetId] FROM [pe_ScheduledTaskTarget] WHERE [pe_ScheduledTaskTarget].[ScheduledTaskId]=[pe_ScheduledTask].[Id]) [TargetCount] ";
            lsSqlCommand += "FROM pe_ScheduledTask ";
            lsSqlCommand += "WHERE [clientid]='" + lsSafeClientId + "' ";
            // Only the exact value "patching" narrows the list to the two patch task types; any
            // other lsTaskType, null included, returns every task of the client.
            if (lsTaskType == "patching")
            {
                lsSqlCommand += "AND ([tasktype]='patchread' OR [tasktype]='patchinstall') ";
            }
            lsSqlCommand += "ORDER BY [TaskName] ASC ";

            clsString loClsString = new clsString();

            DataTable loScheduled = loConnection.GetDataTable(lsSqlCommand, true);
            // All computers of the client are loaded once, so do-not-disturb tasks can look up a
            // computer name in memory instead of querying per row.
            DataTable loComputers = loConnection.GetDataTable("select * from trc_Computer where clientid='" + lsSafeClientId + "'", true);

            // Helper columns are appended to the query result; each starts as DBNull in every
            // existing row and is filled in the loop below.
            loScheduled.Columns.Add("shelper_image", typeof(System.String));
            loScheduled.Columns.Add("shelper_nextdate", typeof(System.String));
            loScheduled.Columns.Add("shelper_finaldate", typeof(System.String));
            loScheduled.Columns.Add("shelper_recurring", typeof(System.String));
            loScheduled.Columns.Add("shelper_recurringimage", typeof(System.String));
            loScheduled.Columns.Add("shelper_targets", typeof(System.String));
            loScheduled.Columns.Add("shelper_active", typeof(System.String));
            loScheduled.Columns.Add("shelper_userinteraction", typeof(System.String));
            loScheduled.Columns.Add("ihelper_valid", typeof(System.Int32));
            loScheduled.Columns.Add("shelper_searchtag", typeof(System.String));
            loScheduled.Columns.Add("shelper_taskname", typeof(System.String));



            loScheduled.Columns.Add("ihelper_hastarget", typeof(System.String));
            foreach (DataRow loDataRow in loScheduled.Rows)
            {
                // llRecurring holds RecurringMinutes as a number only for the recurrence image
                // choice further down; a NULL or non-numeric value leaves it 0.
                long llRecurring = 0;
                try
                {
                    llRecurring = Convert.ToInt64(loDataRow["RecurringMinutes"].ToString());
                }
                catch
                {

                }
                // Defaults for every row: the task counts as having a target and as valid, has an
                // empty final date text and shows its stored name; the switch below overrides some
                // of these for certain task types.
                loDataRow["ihelper_hastarget"] = 1;
                loDataRow["ihelper_valid"] = 1;
                loDataRow["shelper_finaldate"] = "";
                loDataRow["shelper_taskname"] = loDataRow["taskname"].ToString();
                // Only do-not-disturb, undo-do-not-disturb and message tasks are handled here,
                // matched exactly as stored; every other task type keeps the defaults.
                switch (loDataRow["tasktype"].ToString())
                {
                    case "donotdisturb":
                    case "undonotdisturb":
                        try
                        {
                            // displays the computer as optional
                            loDataRow["ihelper_hastarget"] = 0;
                            // The display name becomes the translated task type, a colon and the
                            // computer name. The computer id is taken from taskname by removing
                            // the text "computer", so "computer" followed by an id yields that id,
                            // which is looked up in the client's computers. If none matches,
                            // indexing [0] throws and the catch keeps the stored task name, while
                            // ihelper_hastarget is already 0.
                            string lsTask = clsString.TranslateItem(loDataRow["tasktype"].ToString(), "global", lsLanguage, ref loTranslateReplace);
                            loDataRow["shelper_taskname"] = lsTask + ": " + loComputers.Select("id='" + loDataRow["taskname"].ToString().Replace("computer", "") + "'")[0]["name"];
                        }
                        catch
                        {

                        }
                        break;
                    case "message":
                        try
                        {
                            // makes it never optional
                            loDataRow["ihelper_hastarget"] = 0;

                        }
                        catch
                        {

                        }
                        break;
                }

                // The final date is shown as short weekday, day.month and time; values at or after
                // 2098-01-01 are shown as "never". A NULL final date keeps the empty text set
                // above.
                if (loDataRow["finaldate"] != DBNull.Value)
                {
                    loDataRow["shelper_finaldate"] = ((DateTime)loDataRow["finaldate"]).ToString("ddd dd.MM HH:mm");
                    if ((DateTime)loDataRow["finaldate"] >= Convert.ToDateTime("2098-01-01"))
                    {
                        loDataRow["shelper_finaldate"] = "never";
                    }
                }

                // One-time tasks (RecurringMinutes stored as 0) derive the next date from start
                // and final date. Start in the future gives the final date if set, else the start.
                // Start in the past gives "" without a final date, "never" once the final date has
                // passed, and "optional" while it is still ahead. Recurring tasks ask
                // GetNextScheduledTime instead.
                if (loDataRow["RecurringMinutes"].ToString() == "0")
                {
                    if ((DateTime)loDataRow["schedulestart"] < DateTime.Now)
                    {
                        // starttime in the past
                        if (loDataRow["finaldate"] == DBNull.Value)
                        {
                            // there is no final date, and recurring = 0 therefore it's a onetimer, skip
                            loDataRow["shelper_nextdate"] = "";
                        }
                        else if ((DateTime)loDataRow["finaldate"] < DateTime.Now)
                        {
                            loDataRow["shelper_nextdate"] = "never";
                        }
                        else
                        {
                            loDataRow["shelper_nextdate"] = "optional";
                        }
                    }
                    else
                    {
                        if (loDataRow["finaldate"] == DBNull.Value)
                        {
                            // Next-date texts use the sortable yyyy-MM-ddTHH:mm:ss pattern, unlike
                            // the display pattern of shelper_finaldate.
                            loDataRow["shelper_nextdate"] = ((DateTime)loDataRow["schedulestart"]).ToString("yyyy-MM-ddTHH:mm:ss");
                        }
                        else
                        {
                            loDataRow["shelper_nextdate"] = ((DateTime)loDataRow["finaldate"]).ToString("yyyy-MM-ddTHH:mm:ss");
                        }
                    }
                }
                else
                {
                    // The next run comes from clsString.GetNextScheduledTime, given the start date
                    // and the interval in minutes, formatted in the same sortable pattern as the
                    // one-time branch.
                    loDataRow["shelper_nextdate"] = loClsString.GetNextScheduledTime((DateTime)loDataRow["schedulestart"], Convert.ToInt32(loDataRow["RecurringMinutes"])).ToString("yyyy-MM-ddTHH:mm:ss");
                }

                try
                {
                    // The recurrence text is translated through the menu.xml table; if the
                    // conversion or the helper fails, the cell stays DBNull and reads as an empty
                    // string in the check below.
                    loDataRow["shelper_recurring"] = loClsString.GetTextForTimeSpan(Convert.ToInt32(loDataRow["RecurringMinutes"].ToString()), lsLanguage, ref loTranslateReplace);
                }
                catch
                {

                }

                // Image choice: the recurrence text "never" wins; otherwise RecurringMinutes below
                // -2000 selects the skip-forward icon, and everything else, including 0, positive
                // and unparsable values, the skip-back icon. For example -3000 gives
                // skipforward.svg and 60 gives skipback.svg, unless the text for them is "never".
                if (loDataRow["shelper_recurring"].ToString() == "never")
                {
                    loDataRow["shelper_recurringimage"] = lsApplicationPath + "/Content/images/explosion.svg";
                }
                else if (llRecurring < -2000)
                {
                    loDataRow["shelper_recurringimage"] = lsApplicationPath + "/Content/images/skipforward.svg";
                }
                else
                {
                    loDataRow["shelper_recurringimage"] = lsApplicationPath + "/Content/images/skipback.svg";
                }



                try
                {
                    // Computer targets show the count of target rows; profile, group and client
                    // targets show a fixed 22-pixel icon with a title. A NULL target type from a
                    // task without targets matches no case and leaves the cell DBNull.
                    switch (loDataRow["targettype"].ToString())
                    {
                        case "computer":
                            loDataRow["shelper_targets"] = loDataRow["TargetCount"].ToString();
                            break;
                        case "profile":
                            loDataRow["shelper_targets"] = "<img src=\"" + lsApplicationPath + "/Content/images/profile.svg\" title=\"Profile\" style=\"width: 22px; height: 22px; padding: 7px;\" />";
                            break;
                        case "group":
                            loDataRow["shelper_targets"] = "<img src=\"" + lsApplicationPath + "/Content/images/group.svg\" title=\"Group\" style=\"width: 22px; height: 22px; padding: 7px;\" />";
                            break;
                        case "client":
                            loDataRow["shelper_targets"] = "<img src=\"" + lsApplicationPath + "/Content/images/general.svg\" title=\"(general)\" style=\"width: 22px; height: 22px; padding: 7px;\" />";
                            break;
                    }
                }
                catch
                {

                }




                // The task type is lower-cased here, so stored casing does not affect the icon;
                // types not listed get a transparent placeholder image.
                switch (loDataRow["tasktype"].ToString().ToLower())
                {
                    case "defenderread":
                        loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/defenderread.svg";
                        break;
                    case "defenderaction":
                        loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/defenderscan.svg";
                        break;
                    case "patchread":
                        loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/patchscan.svg";
                        break;
                    case "patchinstall":
                        loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/patching.svg";
                        break;
                    case "script":
                        loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/packagetype6bc9a4c6-11a7-4a76-8698-a0f5aa7d4401.svg";
                        break;
                    case "wakeup":
                        loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/power_on.svg";
                        break;
                    case "reboot":
                        loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/reboot.svg";
                        break;
                    case "hibernate":
                        loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/hibernate.svg";
                        break;
                    case "shutdown":
                        loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/power_off.svg";
                        break;
                    case "backup":
                        loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/backup.svg";
                        break;
                    case "restore":
                        loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/restore.svg";
                        break;
                    case "install":
                        loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/install.svg";
                        break;
                    case "uninstall":
                        loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/uninstall.svg";
                        break;
                    case "repair":
                        loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/repair.svg";
                        break;
                    case "donotdisturb":
                        loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/donotdisturb.svg";
                        break;
                    case "undonotdisturb":
                        loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/undonotdisturb.svg";
                        break;
                    case "message":
                        loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/mail.svg";
                        break;
                    default:
                        loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/transparent.png";
                        break;
                }

                // UserInteraction is compared as text with "1"; any other value, NULL included,
                // selects the transparent image titled "No Information".
                if (loDataRow["UserInteraction"].ToString() == "1")
                {
                    loDataRow["shelper_userinteraction"] = "<img src=\"" + lsApplicationPath + "/content/images/person_green.svg\" style=\"width: 22px; height: 22px; padding: 7px;\" title=\"Information active\" />";
                }
                else
                {
                    loDataRow["shelper_userinteraction"] = "<img src=\"" + lsApplicationPath + "/content/images/transparent.png\" style=\"width: 22px; height: 22px; padding: 7px;\" title=\"No Information\" />";
                }

                // Active is compared as text with "1" the same way; these icons are 36 pixels
                // without padding, larger than the 22-pixel icons elsewhere in the row.
                if (loDataRow["Active"].ToString() == "1")
                {
                    loDataRow["shelper_active"] = "<img src=\"" + lsApplicationPath + "/content/images/enabled.svg\" style=\"width: 36px; height: 36px; padding: 0px;\" title=\"Active\" />";
                }
                else
                {
                    loDataRow["shelper_active"] = "<img src=\"" + lsApplicationPath + "/content/images/disabled.svg\" style=\"width: 36px; height: 36px; padding: 0px;\" title=\"Disabled\" />";
                }

                // The hidden div holds a JSON-like object keyed by page control names: the
                // HTML-encoded task name for the search box and, for the type list, "all "
                // followed by the lower-cased task type, for example "all reboot".
                loDataRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">{ \"MainContent_txtSearch\":\"" + WebUtility.HtmlEncode(loDataRow["taskname"].ToString()) + "\",\"ddlTaskType\" : \"all " + WebUtility.HtmlEncode(loDataRow["tasktype"].ToString().ToLower()) + "\" }</div>";
            }


            // Clone copies only the column schema, so the rows matching ihelper_valid=1 are copied
            // value by value into a new table, which is what is returned; every row had
            // ihelper_valid set to 1 above.
            DataTable loClonedTarget = loScheduled.Clone();
            foreach (DataRow loDataRow in loScheduled.Select("ihelper_valid=1"))
            {
                DataRow loDestRow = loClonedTarget.NewRow();
                foreach (DataColumn loDataColumn in loScheduled.Columns)
                {
                    loDestRow[loDataColumn.ColumnName] = loDataRow[loDataColumn.ColumnName];
                }
                loClonedTarget.Rows.Add(loDestRow);
            }
            // The isolation level changed at the start is restored before disconnecting; the
            // returned DataTable holds its own data and stays usable without the connection.
            loConnection.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loConnection.Connected = false;
            loConnection = null;
            return loClonedTarget;
        }

        /// <summary>
        /// populates the history data radgrid 
        /// </summary>
        public static DataTable scheduleGetDataHistory(string lsTaskId, string lsClientId, string lsLanguage, string lsConnectionString, string lsApplicationPath)
        {
            clsDB loConnection = new clsDB("");
            loConnection.ConnectionString = lsConnectionString;
            loConnection.TimeOut = 1800;
            loConnection.Connected = true;


            // The id parameter is used unchanged as the scheduled task id in the WHERE clause
            // below.
            string lsTaskName = "";
            lsTaskName = lsTaskId;

            string lsSqlCommand = "";
            loConnection.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Result schema: computer name, the three dates and the error text, plus the
            // computer-type icon and the online-state icon; shelper_searchtag is added only after
            // the rows are filled.
            DataTable loReturnTable = new DataTable();

            loReturnTable.Columns.Add("name", typeof(System.String));
            loReturnTable.Columns.Add("ScheduleStart", typeof(System.DateTime));
            loReturnTable.Columns.Add("TaskStart", typeof(System.DateTime));
            loReturnTable.Columns.Add("TaskFinish", typeof(System.DateTime));
            loReturnTable.Columns.Add("Error", typeof(System.String));

            loReturnTable.Columns.Add("shelper_image", typeof(System.String));
            loReturnTable.Columns.Add("simage_online", typeof(System.String));

            bool lbHasDefenderEvents = false;
            // Probe query: pe_TaskDefender columns are referenced only when this returns a table
            // with columns. Otherwise the defender subqueries are left out of the SELECT list, and
            // in the defender case below reading the missing column throws, which the per-field
            // catch blocks absorb, so those cells stay empty.
            DataTable loTestDefenderDataTable = loConnection.GetDataTable("SELECT top(1) * FROM pe_TaskDefender", true);
            if (loTestDefenderDataTable.Columns.Count > 0)
            {
                lbHasDefenderEvents = true;
            }



            lsSqlCommand = "";
            // TOP(500) with ORDER BY ExecutionDate DESC keeps the 500 most recent log entries of
            // the task. Start, finish and error values come from correlated subqueries against
            // each task type's table keyed by TargetTaskId, so every log row carries one column
            // per type and the loop below picks the set matching tasktype.
            lsSqlCommand += "SELECT TOP(500) [pe_scheduledtasklog].*, [pe_scheduledtask].[tasktype], ";
            lsSqlCommand += "trc_Computer.[Name], ";
            lsSqlCommand += "trc_Computer.[PCModel] , ";
            lsSqlCommand += "trc_Computer.[PCManufacturer] , ";
            lsSqlCommand += "trc_Computer.[OperatingSystem] , ";
            lsSqlCommand += "trc_Computer.[LastPingDate] , ";
            lsSqlCommand += "trc_Computer.[HasBattery], ";
            lsSqlCommand += "(select top(1) [starteddate] from pe_TaskScript where pe_TaskScript.Id=pe_ScheduledTaskLog.TargetTaskId) [starteddateforscript],  ";
            lsSqlCommand += "(select top(1) [starteddate] from pe_TaskPatch where pe_TaskPatch.Id=pe_ScheduledTaskLog.TargetTaskId) [starteddateforpatch], ";
            lsSqlCommand += "(select top(1) [starteddate] from pe_TaskBackupRestore where pe_TaskBackupRestore.Id=pe_ScheduledTaskLog.TargetTaskId) [starteddateforbackuprestore],  ";
            lsSqlCommand += "(select top(1) [starteddate] from pe_TaskReboot where pe_TaskReboot.Id=pe_ScheduledTaskLog.TargetTaskId) [starteddateforreboot],  ";
            if (lbHasDefenderEvents)
            {
                lsSqlCommand += "(select top(1) [starteddate] from pe_TaskDefender where pe_TaskDefender.Id=pe_ScheduledTaskLog.TargetTaskId) [starteddatefordefender],  ";
            }
            lsSqlCommand += "(select top(1) [finisheddate] from pe_TaskScript where pe_TaskScript.Id=pe_ScheduledTaskLog.TargetTaskId) [finisheddateforscript],  ";
            lsSqlCommand += "(select top(1) [finisheddate] from pe_TaskPatch where pe_TaskPatch.Id=pe_ScheduledTaskLog.TargetTaskId) [finisheddateforpatch], ";
            lsSqlCommand += "(select top(1) [finisheddate] from pe_TaskBackupRestore where pe_TaskBackupRestore.Id=pe_ScheduledTaskLog.TargetTaskId) [finisheddateforbackuprestore],  ";
            lsSqlCommand += "(select top(1) [finisheddate] from pe_TaskReboot where pe_TaskReboot.Id=pe_ScheduledTaskLog.TargetTaskId) [finisheddateforreboot], ";
            if (lbHasDefenderEvents)
            {
                lsSqlCommand += "(select top(1) [finisheddate] from pe_TaskDefender where pe_TaskDefender.Id=pe_ScheduledTaskLog.TargetTaskId) [finisheddatefordefender],  ";
            }
            lsSqlCommand += "(select top(1) [errormessage] from pe_TaskScript where pe_TaskScript.Id=pe_ScheduledTaskLog.TargetTaskId) [errormessageforscript],  ";
            lsSqlCommand += "(select top(1) [errormessage] from pe_TaskPatch where pe_TaskPatch.Id=pe_ScheduledTaskLog.TargetTaskId) [errormessageforpatch], ";
            lsSqlCommand += "(select top(1) [errormessage] from pe_TaskBackupRestore where pe_TaskBackupRestore.Id=pe_ScheduledTaskLog.TargetTaskId) [errormessageforbackuprestore],  ";
            // This item ends without a comma while the optional defender item and the next line
            // each begin with one, so the column list stays valid whether or not the defender
            // subquery is included.
            lsSqlCommand += "(select top(1) [errormessage] from pe_TaskReboot where pe_TaskReboot.Id=pe_ScheduledTaskLog.TargetTaskId) [errormessageforreboot] ";

            if (lbHasDefenderEvents)
            {
                lsSqlCommand += ", (select top(1) [errormessage] from pe_TaskDefender where pe_TaskDefender.Id=pe_ScheduledTaskLog.TargetTaskId) [errormessagefordefender] ";
            }

            // wirelessstate and donotdisturb are single values from the computer's name/value meta
            // table, used for the online icon below.
            lsSqlCommand += ", (SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[Id]=[trc_ComputerMeta].[Computerid] AND [Name]='wirelessstate') [wirelessstate], ";
            lsSqlCommand += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[Id]=[trc_ComputerMeta].[Computerid] AND [Name]='donotdisturb') [donotdisturb], ";

            // hasTouch and isWorkStation come from the computer's raw driver and WMI rows and are
            // only passed on to GetImageForPC; the last item has no trailing comma because FROM
            // follows.
            lsSqlCommand += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
            lsSqlCommand += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";




            lsSqlCommand += "FROM [pe_scheduledtasklog] ";
            lsSqlCommand += "JOIN [pe_scheduledtask] ON [pe_scheduledtask].[id]=[pe_scheduledtasklog].[scheduledtaskid] ";
            lsSqlCommand += "JOIN [trc_Computer] ON [trc_Computer].[Id]=[pe_scheduledtasklog].[computerid] ";
            // Quotes in the task id are doubled for the SQL literal, and a null id is treated as
            // an empty string.
            lsSqlCommand += "WHERE [scheduledtaskid]='" + (lsTaskName ?? "").Replace("'", "''") + "' ";

            lsSqlCommand += "ORDER BY [ExecutionDate] DESC, trc_Computer.Name ASC ";
            DataTable loRawTable = loConnection.GetDataTable(lsSqlCommand, true);
            // The complete SQL text is written to the log at info level on every call.
            writeToLogFile(lsSqlCommand, WelraNex.ClueLogLevel._2_INFO);

            loRawTable.Columns.Add("TaskStart", typeof(System.DateTime));
            loRawTable.Columns.Add("TaskFinish", typeof(System.DateTime));
            loRawTable.Columns.Add("Error", typeof(System.String));
            foreach (DataRow loDataRow in loRawTable.Rows)
            {
                try
                {
                    // Each log row builds one result row; an exception anywhere in this block is
                    // logged and the row is left out, because Rows.Add is the last step.
                    DataRow newRow = loReturnTable.NewRow();

                    newRow["name"] = loDataRow["name"].ToString();
                    // DataRow column lookup ignores case, so "schedulestart" writes the
                    // ScheduleStart column.
                    newRow["schedulestart"] = loDataRow["executiondate"];
                    // The task type picks which subquery columns fill start, finish and error:
                    // script, patch, backup/restore, reboot and defender types each have their own
                    // set. Other types such as wakeup, shutdown or message match no case and keep
                    // those cells DBNull. Each field is copied in its own try, so one failing
                    // column does not block the others.
                    switch (loDataRow["tasktype"].ToString().ToLower())
                    {
                        case "script":
                            try
                            {
                                newRow["TaskStart"] = loDataRow["starteddateforscript"];
                            }
                            catch
                            {

                            }
                            try
                            {
                                newRow["TaskFinish"] = loDataRow["finisheddateforscript"];
                            }
                            catch
                            {

                            }
                            try
                            {
                                newRow["Error"] = loDataRow["errormessageforscript"];
                            }
                            catch
                            {

                            }

                            break;
                        case "patchread":
                        case "patchinstall":
                            try
                            {
                                newRow["TaskStart"] = loDataRow["starteddateforpatch"];
                            }
                            catch
                            {

                            }
                            try
                            {
                                newRow["TaskFinish"] = loDataRow["finisheddateforpatch"];
                            }
                            catch
                            {

                            }

                            try
                            {
                                newRow["Error"] = loDataRow["errormessageforpatch"];
                            }
                            catch
                            {

                            }
                            break;
                        case "restore":
                        case "backup":
                            try
                            {
                                newRow["TaskStart"] = loDataRow["starteddateforbackuprestore"];
                            }
                            catch
                            {

                            }
                            try
                            {
                                newRow["TaskFinish"] = loDataRow["finisheddateforbackuprestore"];
                            }
                            catch
                            {

                            }
                            try
                            {
                                newRow["Error"] = loDataRow["errormessageforbackuprestore"];
                            }
                            catch
                            {
                            }

                            break;

                        case "reboot":
                            try
                            {
                                newRow["TaskStart"] = loDataRow["starteddateforreboot"];
                            }
                            catch
                            {

                            }
                            try
                            {
                                newRow["TaskFinish"] = loDataRow["finisheddateforreboot"];
                            }
                            catch
                            {

                            }
                            try
                            {
                                newRow["Error"] = loDataRow["errormessageforreboot"];
                            }
                            catch
                            {
                            }
                            break;
                        case "defenderread":
                        case "defenderaction":
                            try
                            {
                                newRow["TaskStart"] = loDataRow["starteddatefordefender"];
                            }
                            catch
                            {

                            }
                            try
                            {
                                newRow["TaskFinish"] = loDataRow["finisheddatefordefender"];
                            }
                            catch
                            {

                            }

                            try
                            {
                                newRow["Error"] = loDataRow["errormessagefordefender"];
                            }
                            catch
                            {
                            }
                            break;
                    }

                    clsString loClsString = new clsString();
                    try
                    {
                        // GetImageForPC returns an image file name from the computer's battery,
                        // manufacturer, model, OS, touch and workstation values, appended to the
                        // images folder URL; on failure the cell stays empty.
                        newRow["shelper_image"] = lsApplicationPath + "/Content/images/" + loClsString.GetImageForPC(loDataRow["HasBattery"].ToString(),
                             loDataRow["PCManufacturer"].ToString(),
                             loDataRow["PCModel"].ToString(),
                             loDataRow["OperatingSystem"].ToString(),
                             loDataRow["hastouch"].ToString(),
                             loDataRow["isworkstation"].ToString());
                    }
                    catch
                    {

                    }
                    try
                    {
                        // Only the stored text "true", in any casing, counts as wireless active;
                        // NULL or any other text counts as inactive.
                        bool lbIsWirelessActive = false;
                        if (loDataRow["wirelessstate"].ToString().ToLower() == "true")
                        {
                            lbIsWirelessActive = true;
                        }


                        // GetImageForOnline receives the last ping date, the values 10 and 90, the
                        // wireless flag and the do-not-disturb value; a NULL lastpingdate makes
                        // the DateTime cast throw, so the catch leaves simage_online empty.
                        newRow["simage_online"] = lsApplicationPath + "/Content/images/" + loClsString.GetImageForOnline((DateTime)loDataRow["lastpingdate"], 10, 90, lbIsWirelessActive,
                            loDataRow["donotdisturb"].ToString(),
                            "",
                            null,
                            null,
                            null);
                    }
                    catch
                    {

                    }
                    loClsString = null;

                    loReturnTable.Rows.Add(newRow);

                }
                catch (Exception e)
                {
                    writeToLogFile("radgrid3 error: " + e.Message, WelraNex.ClueLogLevel._2_INFO);
                }

            }
            writeToLogFile("radgrid3: done", WelraNex.ClueLogLevel._2_INFO);
            // The search-tag column is added once all data rows exist and is filled in the copy
            // loop below.
            loReturnTable.Columns.Add("shelper_searchtag", typeof(System.String));


            int liMax = 0;
            DataTable loClonedTarget = loReturnTable.Clone();
            // Rows are re-sorted by ScheduleStart, newest first, through DataTable.Select, whose
            // empty filter string selects every row, and copied into a fresh table with the same
            // schema.
            foreach (DataRow loDataRow in loReturnTable.Select("", "schedulestart desc"))
            {
                // The alive text is derived from the online image URL: a URL containing "dead"
                // gives "all dead ", otherwise "all alive ", with "online " appended when it also
                // contains "_on". An empty URL, left when the online image failed, counts as alive
                // but not online.
                string lsAliveType = "all ";
                if (loDataRow["simage_online"].ToString().Contains("dead"))
                {
                    lsAliveType += "dead ";
                }
                else
                {
                    lsAliveType += "alive ";

                    if (loDataRow["simage_online"].ToString().Contains("_on"))
                    {
                        lsAliveType += "online ";
                    }


                }
                bool lbtarget = true;
                liMax++;

                // This tag uses single quotes and the class searchtaghistory, and maps the
                // HTML-encoded computer name to the history search box and the alive text to the
                // alive drop-down.
                loDataRow["shelper_searchtag"] = "<div style='display: none' class='searchtaghistory'>{ 'MainContent_txtScheduleSearch':'" + WebUtility.HtmlEncode(loDataRow["name"].ToString()) + "', 'MainContent_ddlAlive':'" + lsAliveType + "'}</div>";

                if (lbtarget)
                {
                    DataRow destRow = loClonedTarget.NewRow();
                    foreach (DataColumn loDataColumn in loReturnTable.Columns)
                    {
                        destRow[loDataColumn.ColumnName] = loDataRow[loDataColumn.ColumnName];
                    }
                    loClonedTarget.Rows.Add(destRow);
                }

                if (liMax > 1000)
                {
                    // only display the latest 1000 items
                    break;
                }
            }
            // Same isolation reset and disconnect as in scheduleGetDataItems; the returned table
            // no longer needs the connection.
            loConnection.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loConnection.Connected = false;
            loConnection = null;
            return loClonedTarget;

        }

        /// <summary>
        /// Creates a HTML string from a datatable, resembling the structure of the history radgrid 3, to be used to populate a ModalPopupExtended.
        /// </summary>
        public static string scheduleGetHTMLHistory(DataTable loDataTable, string lsLanguage, string lsMapPath)
        {


            // Translations come from the same menu.xml table as in scheduleGetDataItems and are
            // used only for the header cells.
            DataTable loTranslateReplace = new DataTable();
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loTranslateReplace = loDataSet.Tables[1].Copy();
                }
                catch
                {

                }
            }
            // Two info-level log lines record the language and the translated task-name header on
            // every call.
            writeToLogFile("gethtmlhistory: " + lsLanguage, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("xxx: " + clsString.TranslateItem("taskname", "scheduled", lsLanguage, ref loTranslateReplace), WelraNex.ClueLogLevel._2_INFO);



            // The markup is a fixed 300-pixel scrolling div around a table whose header cells
            // match the history grid: icon, name, scheduled date, start, end (carrying the
            // mobilehide class) and an untitled error column.
            StringBuilder lsb = new StringBuilder();

            lsb.AppendLine("<div style='max-height: 300px; height: 300px; overflow-y: scroll;'>");
            lsb.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
            lsb.AppendLine("<tr style='background-color: #eeeeee; height: 36px;'>");
            lsb.AppendLine("<td style='width: 36px;'></td>");
            lsb.AppendLine("<td style='width: 140px;'>" + clsString.TranslateItem("taskname", "scheduled", lsLanguage, ref loTranslateReplace) + "</td>");
            lsb.AppendLine("<td style='width: 120px;'>" + clsString.TranslateItem("scheduleddate", "scheduled", lsLanguage, ref loTranslateReplace) + "</td>");
            lsb.AppendLine("<td style='width: 120px;'>" + clsString.TranslateItem("scheduledstart", "scheduled", lsLanguage, ref loTranslateReplace) + "</td>");
            lsb.AppendLine("<td class='mobilehide' style='width: 120px;'>" + clsString.TranslateItem("scheduledend", "scheduled", lsLanguage, ref loTranslateReplace) + "</td>");

            lsb.AppendLine("<td></td>");
            lsb.AppendLine("</tr>");

            // The color toggles before each row is written, so the first data row is white and
            // rows then alternate with the grey of the header.
            string lsColor = "#eeeeee";

            // Expects the columns simage_online, name, shelper_searchtag, ScheduleStart,
            // TaskStart, TaskFinish and Error; a missing column throws out of this method, since
            // only the date conversions are guarded.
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

                lsb.AppendLine("<tr style='height: 36px; background-color: " + lsColor + ";'>");
                lsb.AppendLine("<td style='width: 36px;'><img src='" + loDataRow["simage_online"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
                // The name is HTML-encoded, while the search tag is inserted as prepared markup;
                // its div is hidden, so the cell shows only the name.
                lsb.AppendLine("<td style='width: 140px;'>" + WebUtility.HtmlEncode(loDataRow["name"].ToString()) + loDataRow["shelper_searchtag"].ToString() + "</td>");
                // Each date is parsed from its text and shown as dd.MM.yyyy HH:mm; a DBNull date
                // turns into an empty string, Convert.ToDateTime throws, and the cell stays empty.
                string lsDateString = "";
                try
                {
                    lsDateString = Convert.ToDateTime(loDataRow["ScheduleStart"].ToString()).ToString("dd.MM.yyyy HH:mm");
                }
                catch
                {

                }
                lsb.AppendLine("<td style='width: 120px;'>" + lsDateString + "</td>");
                lsDateString = "";
                try
                {
                    lsDateString = Convert.ToDateTime(loDataRow["TaskStart"].ToString()).ToString("dd.MM.yyyy HH:mm");
                }
                catch
                {

                }
                lsb.AppendLine("<td  style='width: 120px;'>" + lsDateString + "</td>");

                lsDateString = "";
                try
                {
                    lsDateString = Convert.ToDateTime(loDataRow["TaskFinish"].ToString()).ToString("dd.MM.yyyy HH:mm");
                }
                catch
                {

                }
                lsb.AppendLine("<td  style='width: 120px;' class='mobilehide'>" + lsDateString + "</td>");
                // The error text can hold any message from the task tables, so it is HTML-encoded
                // before insertion.
                lsb.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["Error"].ToString()) + "</td>");
                lsb.AppendLine("</tr>");
            }

            lsb.AppendLine("</table>");
            lsb.AppendLine("</div>");


            return lsb.ToString();
        }




        /// <summary>
        /// Returns a patches table for a given ComputerId, using the selected filter settings
        /// </summary>
        public static DataTable patchingGetDataPatchesForComputer(string lsComputerId, string lsFilterCategory, string lsFilterStatus, string lsFilterReleased, string lsLanguage, string lsUserId, string lsConnectionString, string lsApplicationPath)
        {


            // This connection serves only the patch report and the computer lookup and is closed
            // before the result table is assembled.
            clsDB loConnection = new clsDB("");
            loConnection.ConnectionString = lsConnectionString;
            loConnection.Connected = true;
            loConnection.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            writeToLogFileX("patchGuiRefreshPatchesForComputer: computerid " + lsComputerId, WelraNex.ClueLogLevel._2_INFO);



            // Filter defaults are status 2 and released 1. Both conversions share one try, so a
            // non-numeric lsFilterStatus leaves both defaults in place, while a bad
            // lsFilterReleased keeps only the released default. A null string converts to 0, not
            // to the default.
            int liFilterStatus = 2;
            int liFilterReleased = 1;
            try
            {
                liFilterStatus = Convert.ToInt32(lsFilterStatus);
                liFilterReleased = Convert.ToInt32(lsFilterReleased);
            }
            catch
            {

            }


            clsReport loReport = new clsReport("");
            writeToLogFileX("GetDeliveriesPatches:  ", WelraNex.ClueLogLevel._2_INFO);
            // clsReport.GetDeliveriesPatches runs the patch query on this connection, passed by
            // ref, with the category, status and released filters; it has to run before the
            // connection is closed below.
            DataTable loDataTableProfiles = loReport.GetDeliveriesPatches(lsComputerId, ref loConnection, lsFilterCategory, liFilterStatus, "", liFilterReleased, lsApplicationPath, false);
            writeToLogFileX("patchGuiRefreshPatchesForComputer:  datatable: " + loDataTableProfiles.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);

            // Quotes in the computer id are doubled for the SQL literals below, and a null id is
            // treated as an empty string.
            string lsSafeComputerId = (lsComputerId ?? "").Replace("'", "''");

            bool lbShowWindowsUpdateWarning;
            DataTable loComputers = loConnection.GetDataTable("SELECT * FROM trc_Computer where id='" + lsSafeComputerId + "'", true);
            lbShowWindowsUpdateWarning = false;
            foreach (DataRow loDataRow2 in loComputers.Rows)
            {
                string lsClientId = loDataRow2["clientid"].ToString();

                if (loDataRow2["operatingsystem"].ToString().Contains(" 10") && loDataRow2["operatingsystem"].ToString().ToLower().Contains("windows"))
                {
                    lbShowWindowsUpdateWarning = true;
                    DataTable loTestDefenderDataTable = loConnection.GetDataTable("select [Value1] from trc_rawWMI where computerid='" + lsSafeComputerId + "' and WMIConfigId='3CC5269E-1B65-4C1B-9321-B6B310666CD7'", true);
                    foreach (DataRow loDataRow3 in loTestDefenderDataTable.Rows)
                    {
                        if (loDataRow3["Value1"].ToString() == "10.0.19042")
                        {
                            lbShowWindowsUpdateWarning = false;

                        }
                    }
                }

            }
            // From here on only in-memory tables are used.
            loConnection.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loConnection.Connected = false;
            loConnection = null;


            // The result schema is a fixed subset of the report columns; every name here must
            // exist in the report table, because the copy loop reads each source column by the
            // same name.
            DataTable loReturnTable = new DataTable();
            loReturnTable.Columns.Add("id", typeof(System.Guid));
            loReturnTable.Columns.Add("isinstalled", typeof(System.String));
            loReturnTable.Columns.Add("title", typeof(System.String));
            loReturnTable.Columns.Add("shelper_image", typeof(System.String));
            loReturnTable.Columns.Add("shelper_KBArticleID", typeof(System.String));
            loReturnTable.Columns.Add("shelper_textdecoration", typeof(System.String));
            loReturnTable.Columns.Add("LastDeploymentChangeTime", typeof(System.DateTime));
            loReturnTable.Columns.Add("shelper_Size", typeof(System.String));

            try
            {
                // Rows are copied newest LastDeploymentChangeTime first. A missing source column,
                // or a value that cannot be stored in the target column type, throws out of the
                // whole loop; rows copied before that stay in the result and the error is logged.
                foreach (DataRow loDataRow in loDataTableProfiles.Select("", "LastDeploymentChangeTime DESC"))
                {
                    DataRow newRow = loReturnTable.NewRow();
                    foreach (DataColumn dc in loReturnTable.Columns)
                    {
                        newRow[dc.ColumnName] = loDataRow[dc.ColumnName];
                    }
                    loReturnTable.Rows.Add(newRow);
                }
            }
            catch (Exception e)
            {
                writeToLogFileX("ERROR CLONING: " + e.Message, WelraNex.ClueLogLevel._2_INFO);
            }

            // shelper_searchtag is added only after copying, because the copy loop reads every
            // result column from the report rows, which have no such column.
            loReturnTable.Columns.Add("shelper_searchtag", typeof(System.String));
            try
            {
                foreach (DataRow loDataRow in loReturnTable.Select("", "LastDeploymentChangeTime DESC"))
                {

                    // The hidden tag for the hotfix search box joins the title, passed through
                    // RemoveUglyJsonCharacters and HTML encoding, and the encoded KB article id,
                    // separated by a space.
                    loDataRow["shelper_searchtag"] = "<div style='display: none' class='searchtagsub'>{ 'txtHotfix2Search':'" + WebUtility.HtmlEncode(clsString.RemoveUglyJsonCharacters(loDataRow["title"].ToString())) + " " + WebUtility.HtmlEncode(loDataRow["shelper_KBArticleID"].ToString()) + "'}</div>";
                }
            }
            catch
            {

            }
            writeToLogFileX("clonetable has: " + loReturnTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);


            return loReturnTable;

        }



    }
}
