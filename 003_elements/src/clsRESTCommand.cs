/*
 * Queues remote actions for one managed computer by writing database rows that the device side
 * picks up: unbreak, power off, do-not-disturb, staging reset, inventory refresh, patch refresh
 * and install, and Defender read and scan. Most public methods follow the same path: they resolve
 * the computer's client id from trc_Computer, clear any earlier unstarted request of the same
 * kind, and insert the new task or meta row. Many then write a jobrequest meta row and send a
 * SignalR jobrequest message, and all finish by recording the action through SysLog.
 * GetSignalrServer runs just before each SendAction because it fills the static fields the call
 * reads. Caller-supplied values that go into SQL text pass through EscapeSqlText, which doubles
 * single quotes.
 */
using System;
using System.Linq;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;

namespace elements
{
    public partial class clsRESTCommand
    {
        /// <summary>
        /// Endpoint argument passed to SignalRClient.SendAction. Only GetSignalrServer writes it,
        /// and because it is static it is shared by every caller in the process.
        /// </summary>
        static string csSignalrServer = "";
        /// <summary>
        /// Raw sValue of the client's DeliveriesServer setting in cus_pe_General, as last read by
        /// GetSignalrServer. It is empty when the client has no such row.
        /// </summary>
        static string csDeliveriesServer = "";
        /// <summary>
        /// Makes a value fit inside a single-quoted SQL literal by doubling each apostrophe, so
        /// it's becomes it''s. A null input comes back as null, and string concatenation then turns
        /// it into an empty literal.
        /// </summary>
        static string EscapeSqlText(string lsValue)
        {
            return lsValue == null ? null : lsValue.Replace("'", "''");
        }
        /// <summary>
        /// Reads the client's DeliveriesServer setting into the two static fields. Both fields are
        /// cleared first, so a client without the setting does not inherit the previous caller's
        /// value. lcDB is never reassigned here.
        /// </summary>
        static void GetSignalrServer(ref clsDB lcDB, string lsClientId)
        {
            csDeliveriesServer = "";
            csSignalrServer = "";

            // If several rows match, each one overwrites the fields and the last row read wins.
            foreach (System.Data.DataRow lcRow in lcDB.GetDataTable("SELECT * FROM [cus_pe_General] WHERE [sName]='DeliveriesServer' AND [client_id]='" + EscapeSqlText(lsClientId) + "'", true).Rows)
            {
                csDeliveriesServer = lcRow["sValue"].ToString();
                csSignalrServer = csDeliveriesServer.ToString().Replace("https:","http:");
                csSignalrServer = csSignalrServer.ToString().ToLower().Replace("/fragments2", "/signalrServer");
            }
            csSignalrServer = "";

        }
        /// <summary>
        /// Clears a device's token state by removing its tokenerror meta row and its pe_Token rows,
        /// then logs the action. It always returns an empty string.
        /// </summary>
        public static string DeviceUnbreak(ref clsDB lcDB, string lsComputerId, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            string lsClientId = "";
            // Resolves the owning client from trc_Computer. If no row matches, lsClientId stays
            // empty and the deletes and SysLog still run. If several rows match, the last one
            // wins.
            foreach (System.Data.DataRow lcRow in lcDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [Id]='" + EscapeSqlText(lsComputerId) + "'", true).Rows)
            {
                lsClientId = lcRow["clientid"].ToString();
            }

            lcDB.ExecuteCommand("DELETE FROM [trc_ComputerMeta] WHERE [computerid]='" + EscapeSqlText(lsComputerId) + "' AND [name]='tokenerror'");
            // Removes every token row whose objectid is this computer, whatever its state.
            lcDB.ExecuteCommand("DELETE FROM [pe_Token] WHERE [objectid]='" + EscapeSqlText(lsComputerId) + "'");
            // log this action
            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, clsRESTCommand.SysLogCategory.deviceaction, "unbreak", lsComputerId, "", lsMapPath);

            return "";
        }
        /// <summary>
        /// Asks a device to power off, but only if it has pinged within the last 30 minutes.
        /// Otherwise nothing is written or logged and the empty string is returned. For an online
        /// device it drops reboot scheduled-task targets, queues a fresh pe_taskreboot row, flags a
        /// jobrequest, notifies the device over SignalR and returns the new reboot id.
        /// </summary>
        public static string DevicePowerOff(ref clsDB lcDB, string lsComputerId, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            string lsClientId = "";
            string lsRebootId = "";

            foreach (System.Data.DataRow lcRow in lcDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [Id]='" + EscapeSqlText(lsComputerId) + "'", true).Rows)
            {
                lsClientId = lcRow["clientid"].ToString();
            }
            bool lbOn = false;
            foreach (System.Data.DataRow lcRow in lcDB.GetDataTable("SELECT *, DATEDIFF(DAY, LastPingDate,  GETDATE()) [Age] FROM [trc_Computer] WHERE [Id]='" + EscapeSqlText(lsComputerId) + "'", true).Rows)
            {
                // Example: a device whose last ping was at 10:00 counts as online until 10:30
                // local time. At 10:20 lbOn becomes true; at 10:45 it stays false.
                if (((DateTime)lcRow["lastpingdate"]).AddMinutes(30) > DateTime.Now)
                {
                    lbOn = true;
                }
            }

            if (lbOn)
            {



                // delete scheduled tasktargets and delete when no targets left and busyness is reboot
                try
                {
                    // Picks this computer's scheduled-task targets whose parent task has tasktype
                    // reboot; targets of other task types are left alone. Any exception in this
                    // cleanup is swallowed, so the power-off request is still queued.
                    string lcSQL = "select * from pe_ScheduledTaskTarget where targetid='" + EscapeSqlText(lsComputerId) + "' and (select top(1) tasktype from pe_ScheduledTask where pe_ScheduledTask.id=pe_ScheduledTaskTarget.ScheduledTaskId and tasktype='reboot') is not null";
                    foreach (System.Data.DataRow lcRow in lcDB.GetDataTable(lcSQL, true).Rows)
                    {
                        lcDB.ExecuteCommand("delete from pe_scheduledtasktarget where id='" + lcRow["id"].ToString()+"'");
                        // The parent task is deleted only when the subquery finds no remaining
                        // target. A reboot task shared with other computers therefore survives,
                        // losing just this computer's target.
                        lcDB.ExecuteCommand("delete from pe_scheduledtask where id='" + lcRow["scheduledtaskid"].ToString() + "' and (select top(1) pe_scheduledtasktarget.[id] from pe_scheduledtasktarget where pe_scheduledtasktarget.scheduledtaskid='" + lcRow["scheduledtaskid"].ToString() + "') IS NULL");
                    }
                }
                catch
                {
                }                               


                // Generated up front because it is both the new pe_taskreboot row id and the
                // method's return value.
                lsRebootId = System.Guid.NewGuid().ToString();
                // Deleting unstarted reboot rows first stops repeated calls from stacking pending
                // reboots. Rows with a StartedDate are kept.
                lcDB.ExecuteCommand("DELETE FROM [pe_taskreboot] WHERE [computerid]='" + EscapeSqlText(lsComputerId) + "' AND [StartedDate] IS NULL");

                // The query repeats the delete's filter, so it normally returns no rows. It is
                // used for its schema: NewRow yields a row with the pe_taskreboot columns, which
                // is then handed to ModifyRow.
                System.Data.DataRow lcRow2 = lcDB.GetDataTable("SELECT * FROM [pe_taskreboot] WHERE [computerid]='" + EscapeSqlText(lsComputerId) + "' AND [StartedDate] IS NULL", true).NewRow();
                lcRow2["id"] = lsRebootId;
                lcRow2["computerid"] = lsComputerId;
                lcRow2["createddate"] = DateTime.Now;
                lcRow2["RebootId"] = new Guid("00000000-0000-1000-0000-000000000000");
                lcDB.ModifyRow(lcRow2, "pe_taskreboot");
                                
                // Same schema approach: TOP(1) fetches at most one existing row just to obtain
                // trc_ComputerMeta's columns for a new jobrequest flag. Unlike the patch and
                // Defender methods, this path does not delete an earlier jobrequest row first.
                lcRow2 = lcDB.GetDataTable("SELECT TOP(1) * FROM [trc_ComputerMeta]", true).NewRow();
                lcRow2["Id"] = System.Guid.NewGuid().ToString();
                lcRow2["ComputerId"] = lsComputerId;
                lcRow2["name"] = "jobrequest";
                lcRow2["value"] = "true";
                lcRow2["TimeWritten"] = DateTime.Now;
                lcDB.ModifyRow(lcRow2, "trc_ComputerMeta");

                // send signalr message to refresh tasks
                GetSignalrServer(ref lcDB, lsClientId);
                try
                {
                    // SignalR failures are caught and only their message is written to the log
                    // file. The rows inserted above stay in place and SysLog still runs.
                    TracesAndDeliveries.SignalRMessage lcReceiver_Message = new TracesAndDeliveries.SignalRMessage();                    
                    // The sender field carries the client id and the recipient field the computer
                    // id. The same client id is also passed to SendAction.
                    lcReceiver_Message.FromComputerId = lsClientId;
                    lcReceiver_Message.ToComputerId = lsComputerId;
                    lcReceiver_Message.Action = "jobrequest";

                    TracesAndDeliveries.SignalRClient.SendAction(csSignalrServer, lsClientId, lcReceiver_Message);

                }
                catch (System.Exception err)
                {
                    writeToLogFile("error: " + err.Message, false);
                }

                // log this action
                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, clsRESTCommand.SysLogCategory.deviceaction, "power off", lsComputerId, "", lsMapPath);
            }

            return lsRebootId;
        }
        /// <summary>
        /// Turns do-not-disturb on or off for one computer. In both cases it first removes the
        /// current donotdisturb meta row and any undonotdisturb scheduled task for this computer,
        /// together with its targets. Turning it on then writes a fresh flag and, when lsDuration
        /// is given, schedules an undonotdisturb task that many minutes ahead. lsRebootId is never
        /// assigned, so the method always returns an empty string.
        /// </summary>
        public static string DeviceDoNotDisturb(ref clsDB lcDB, string lsComputerId, bool lbValue, string lsDuration, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            string lsClientId = "";
            string lsRebootId = "";

            foreach (System.Data.DataRow lcRow in lcDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [Id]='" + EscapeSqlText(lsComputerId) + "'", true).Rows)
            {
                lsClientId = lcRow["clientid"].ToString();
            }

            lcDB.ExecuteCommand("delete from trc_ComputerMeta where [computerid]='" + EscapeSqlText(lsComputerId) + "' and name='donotdisturb'");

            // Targets are removed before their tasks, and only where the parent task type is
            // undonotdisturb. The tasks are then matched by the name computer plus the id, which
            // is the name the insert below gives them.
            lcDB.ExecuteCommand("delete from pe_scheduledtasktarget where targettype='computer' and targetid='" + EscapeSqlText(lsComputerId) + "' and (select top(1) [id] from [pe_scheduledtask] where [pe_scheduledtask].[id]=[pe_scheduledtasktarget].[scheduledtaskid] and pe_scheduledtask.[tasktype]='undonotdisturb') is not null ");
            lcDB.ExecuteCommand("delete from pe_scheduledtask where [tasktype]='undonotdisturb' AND [taskname]='computer" + EscapeSqlText(lsComputerId)+"'");

            writeToLogFile("insert into trc_ComputerMeta ([id], [computerid], [name], [value], [timewritten]) values ('"+ System.Guid.NewGuid().ToString()+ "', '" + lsComputerId + "', 'donotdisturb', 'true', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')",false);

            if(lbValue)
            {
                lcDB.ExecuteCommand("insert into trc_ComputerMeta ([id], [computerid], [name], [value], [timewritten]) values ('" + System.Guid.NewGuid().ToString() + "', '" + EscapeSqlText(lsComputerId) + "', 'donotdisturb', 'true', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')");

                // lsDuration is in minutes and must parse as an integer. Convert.ToInt32 throws on
                // text such as 1h, and by then the donotdisturb flag has already been inserted. A
                // null lsDuration passes this check and converts to 0, which schedules the task
                // for now. Example: 90 at 14:00 gives a schedulestart of 15:30.
                if (lsDuration!="")
                {
                    // The same id links the task row to its target row.
                    string lsScheduleTaskId = System.Guid.NewGuid().ToString();

                    writeToLogFile("insert into pe_scheduledtask ([id], [clientid], [tasktype], [taskname], [taskarguments], [schedulestart], [recurringminutes], [recurringevent], [userinteraction], [active]) VALUES ('"
                    + lsScheduleTaskId+"', '" + lsClientId+ "', 'undonotdisturb', 'computer" + lsComputerId + "', '', '" + DateTime.Now.AddMinutes(Convert.ToInt32(lsDuration)).ToString()+"', 0, '', '0', '1')",false);

                    // The task is inserted with recurringminutes 0 and active 1, so schedulestart
                    // is its only timing.
                    lcDB.ExecuteCommand("insert into pe_scheduledtask ([id], [clientid], [tasktype], [taskname], [taskarguments], [schedulestart], [recurringminutes], [recurringevent], [userinteraction], [active]) VALUES ('"
                    + lsScheduleTaskId + "', '" + EscapeSqlText(lsClientId) + "', 'undonotdisturb', 'computer" + EscapeSqlText(lsComputerId) + "', '', '" + DateTime.Now.AddMinutes(Convert.ToInt32(lsDuration)).ToString() + "', 0, '', '0', '1')");

                    lcDB.ExecuteCommand("insert into pe_scheduledtasktarget ([id], [scheduledtaskid], [targettype], [targetid]) VALUES ('" + System.Guid.NewGuid().ToString() + "', '" + lsScheduleTaskId + "', 'computer', '" + EscapeSqlText(lsComputerId) + "')");



                }
            }

            // The detail passed to SysLog is lbValue as text, True or False.
            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, clsRESTCommand.SysLogCategory.deviceaction, "donotdisturb", lsComputerId, lbValue.ToString(), lsMapPath);

            return lsRebootId;
        }
        /// <summary>
        /// Resets a computer's stored state so it can be staged again. It deletes the staging
        /// record, optionally the p2p package parts, most meta rows, raw registry and driver data,
        /// install and reboot tasks, certain assignments and token state. For computers with one
        /// specific schedule it also removes backup-restore data.
        /// </summary>
        public static void DevicePrepareForStaging(ref clsDB lcDB, string lsComputerId, bool lbResetP2PData, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            string lsClientId = "";

            writeToLogFile("refresh inventory");

            // delete staging record
            lcDB.ExecuteCommand("delete from [pe_staging] where [ComputerId]='" + EscapeSqlText(lsComputerId) + "'");

            // remove p2p records            
            if(lbResetP2PData)
            {
                lcDB.ExecuteCommand("delete from pe_ComputerPackagePart WHERE [ComputerId]='" + EscapeSqlText(lsComputerId) + "'");
            }

            // empty all data tables
            lcDB.ExecuteCommand("delete from trc_computermeta where [ComputerId]='" + EscapeSqlText(lsComputerId) + "' AND [name]<>'initialip' AND NOT [name] LIKE 'internalbackup%' AND NOT [name]='isprivate' and not name like '%anydesk%' and not name like '%teamv%' and not name='uuid' and not [name]='stagingos'");
            lcDB.ExecuteCommand("delete from trc_rawRegistry where [ComputerId]='" + EscapeSqlText(lsComputerId) + "'");
            lcDB.ExecuteCommand("delete from trc_rawDriver where [ComputerId]='" + EscapeSqlText(lsComputerId) + "'");
            lcDB.ExecuteCommand("delete from pe_taskInstallUninstallRepair where [ComputerId]='" + EscapeSqlText(lsComputerId) + "'");
            lcDB.ExecuteCommand("delete from pe_taskReboot where [ComputerId]='" + EscapeSqlText(lsComputerId) + "'");

            // remove pre-installed assignments
            lcDB.ExecuteCommand("delete from pe_Assignment where ComputerId='" + EscapeSqlText(lsComputerId) + "' and (select top(1) pe_DeployXML.DeployID from pe_Package join pe_Release on pe_Release.PackageID=pe_Package.PackageID join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID where pe_Assignment.DeployId=pe_DeployXML.DeployID and PackageTypeid='9EC362A5-E60C-44B0-A9CC-BF70EA84BA30' and ComputerId='" + EscapeSqlText(lsComputerId) + "') IS NOT NULL");

            lcDB.ExecuteCommand("DELETE FROM [trc_ComputerMeta] WHERE [computerid]='" + EscapeSqlText(lsComputerId) + "' AND [name]='tokenerror'");
            lcDB.ExecuteCommand("DELETE FROM [pe_Token] WHERE [objectid]='" + EscapeSqlText(lsComputerId) + "'");

            // remove backup restore device
            foreach (System.Data.DataRow lcRow in lcDB.GetDataTable("SELECT * FROM [pe_schedule] WHERE [host_id]='" + EscapeSqlText(lsComputerId) + "' AND task_id='918df41b-cf98-4a81-8088-bebdd5d65097'", true).Rows)
            {
                lcDB.ExecuteCommand("delete from pe_TaskBackupRestore where [ComputerId]='" + EscapeSqlText(lsComputerId) + "'");
                // Removes backup rows whose sshare starts with two colons, the computer id, then
                // :c: followed by anything.
                lcDB.ExecuteCommand("delete from pe_internalbackup where sshare like '::"+EscapeSqlText(lsComputerId)+":c:%'");
            }

            // log this action
            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, clsRESTCommand.SysLogCategory.deviceaction, "prepareforstaging", lsComputerId, "", lsMapPath);

        }
        /// <summary>
        /// Requests a fresh inventory upload. It replaces the tracesrequest meta row, sends a
        /// SignalR jobrequest, and queues a refreshqcheck pe_serveraction for the client with the
        /// computer id as its parameter. The generated id names the new meta row and is returned.
        /// No jobrequest meta row is written here.
        /// </summary>
        public static string DeviceRefresh(ref clsDB lcDB, string lsComputerId, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            writeToLogFile("refresh inventory");

            string lsClientId = "";
            string lsTraceRequestId = System.Guid.NewGuid().ToString();

            foreach (System.Data.DataRow lcRow in lcDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [Id]='" + EscapeSqlText(lsComputerId) + "'", true).Rows)
            {
                lsClientId = lcRow["clientid"].ToString();
            }

            // set request for inventory test
            lcDB.ExecuteCommand("DELETE FROM [trc_ComputerMeta] WHERE [ComputerId]='" + EscapeSqlText(lsComputerId) + "' AND [Name]='tracesrequest'");
            // Delete-then-insert keeps a single tracesrequest row per computer from this path. The
            // timestamp is local time in the yyyy-MM-ddTHH:mm:ss pattern.
            lcDB.ExecuteCommand("INSERT INTO [trc_ComputerMeta] ([Id], [ComputerId], [Name], [Value], [TimeWritten]) VALUES ('" + lsTraceRequestId + "', '" + EscapeSqlText(lsComputerId) + "', 'tracesrequest', 'true', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')");
            // send signalr message to refresh tasks
            GetSignalrServer(ref lcDB, lsClientId);
            try
            {
                TracesAndDeliveries.SignalRMessage lcReceiver_Message = new TracesAndDeliveries.SignalRMessage();
                lcReceiver_Message.FromComputerId = lsClientId;
                lcReceiver_Message.ToComputerId = lsComputerId;
                lcReceiver_Message.Action = "jobrequest";
                writeToLogFile("sending message now...");

                TracesAndDeliveries.SignalRClient.SendAction(csSignalrServer, lsClientId, lcReceiver_Message);
            }
            catch (System.Exception err)
            {
                writeToLogFile("error: " + err.Message, false); ;
            }

            writeToLogFile("qcheck: insert into pe_serveraction ([serveraction_id], [client_id], [sAction], [sParameter], [dDateTime]) VALUES ('" + System.Guid.NewGuid().ToString() + "', '" + lsClientId + "', 'refreshqcheck', '" + lsComputerId + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')", false);

            // Runs after the SignalR attempt, whether or not that attempt failed.
            lcDB.ExecuteCommand("insert into pe_serveraction ([serveraction_id], [client_id], [sAction], [sParameter], [dDateTime]) VALUES ('" + System.Guid.NewGuid().ToString() + "', '" + EscapeSqlText(lsClientId) + "', 'refreshqcheck', '" + EscapeSqlText(lsComputerId) + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')");

            // log this action
            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, clsRESTCommand.SysLogCategory.deviceaction, "refreshinventory", lsComputerId, "", lsMapPath);

            return lsTraceRequestId;
        }
        /// <summary>
        /// Queues a patch refresh task and a traces upload, then replaces the jobrequest flag and
        /// notifies the device. lsTaskId becomes the new pe_TaskPatch row id and is returned. The
        /// inner braces only group statements, so every step always runs.
        /// </summary>
        public static string DevicePatchRefresh(ref clsDB lcDB, string lsComputerId, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            string lsClientId = "";
            string lsTaskId = System.Guid.NewGuid().ToString();

            foreach (System.Data.DataRow lcRow in lcDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [Id]='" + EscapeSqlText(lsComputerId) + "'", true).Rows)
            {
                lsClientId = lcRow["clientid"].ToString();
            }


            {
                writeToLogFile("INSERT INTO [pe_TaskPatch] ([Id], [ComputerId], [CreatedDate], [Type]) VALUES ('" + System.Guid.NewGuid().ToString() + "', '" + lsComputerId + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "', 'c79eb122-e617-4d1c-9b88-9e45f7ee2206')", false);

                // send a task to refresh patches on the device
                lcDB.ExecuteCommand("DELETE FROM [pe_TaskPatch] WHERE [computerid]='" + EscapeSqlText(lsComputerId) + "' AND [Type]='c79eb122-e617-4d1c-9b88-9e45f7ee2206' AND [StartedDate] IS NULL");
                // Unstarted tasks of this Type are deleted first, so repeated calls leave one
                // pending refresh; a task that has already started is not touched.
                lcDB.ExecuteCommand("INSERT INTO [pe_TaskPatch] ([Id], [ComputerId], [CreatedDate], [Type]) VALUES ('" + lsTaskId + "', '" + EscapeSqlText(lsComputerId) + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "', 'c79eb122-e617-4d1c-9b88-9e45f7ee2206')");

                writeToLogFile("INSERT INTO [pe_TaskPatch] ([Id], [ComputerId], [CreatedDate], [Type]) VALUES ('" + System.Guid.NewGuid().ToString() + "', '" + lsComputerId + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "', 'c79eb122-e617-4d1c-9b88-9e45f7ee2206')", false);
                // trigger traces to upload info right away
                lcDB.ExecuteCommand("DELETE FROM [trc_ComputerMeta] WHERE [ComputerId]='" + EscapeSqlText(lsComputerId) + "' AND [Name]='tracesrequest'");
                lcDB.ExecuteCommand("INSERT INTO [trc_ComputerMeta] ([Id], [ComputerId], [Name], [Value], [TimeWritten]) VALUES ('" + System.Guid.NewGuid().ToString() + "', '" + EscapeSqlText(lsComputerId) + "', 'tracesrequest', 'true', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')");

                // send signalr message to refresh tasks
                lcDB.ExecuteCommand("DELETE FROM [trc_ComputerMeta] WHERE [ComputerId]='" + EscapeSqlText(lsComputerId) + "' AND [name]='jobrequest'");
                // The earlier jobrequest row has just been deleted, so this replaces the flag
                // instead of adding a second one. Only the table schema is taken from the query.
                System.Data.DataRow lcRow2 = lcDB.GetDataTable("SELECT TOP(1) * FROM [trc_ComputerMeta]", true).NewRow();
                lcRow2["Id"] = System.Guid.NewGuid().ToString();
                lcRow2["ComputerId"] = lsComputerId;
                lcRow2["name"] = "jobrequest";
                lcRow2["value"] = "true";
                lcRow2["TimeWritten"] = DateTime.Now;
                lcDB.ModifyRow(lcRow2, "trc_ComputerMeta");

                GetSignalrServer(ref lcDB, lsClientId);
                try
                {
                    TracesAndDeliveries.SignalRMessage lcReceiver_Message = new TracesAndDeliveries.SignalRMessage();
                    lcReceiver_Message.FromComputerId = lsClientId;
                    lcReceiver_Message.ToComputerId = lsComputerId;
                    lcReceiver_Message.Action = "jobrequest";

                    TracesAndDeliveries.SignalRClient.SendAction(csSignalrServer, lsClientId, lcReceiver_Message);

                }
                catch (System.Exception err)
                {
                    writeToLogFile("error: " + err.Message, false); ;
                }
                // log this action
                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, clsRESTCommand.SysLogCategory.deviceaction, "refresh patches", lsComputerId, "", lsMapPath);
            }



            return lsTaskId;
        }
        /// <summary>
        /// Queues a patch install task plus a follow-up task of the same Type DevicePatchRefresh
        /// uses, then flags and notifies the device. It returns the install task id.
        /// </summary>
        public static string DevicePatchInstall(ref clsDB lcDB, string lsComputerId, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            string lsClientId = "";
            string lsTaskId = System.Guid.NewGuid().ToString();

            foreach (System.Data.DataRow lcRow in lcDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [Id]='" + EscapeSqlText(lsComputerId) + "'", true).Rows)
            {
                lsClientId = lcRow["clientid"].ToString();
            }

            // request patch installation
            lcDB.ExecuteCommand("DELETE FROM [pe_TaskPatch] WHERE [computerid]='" + EscapeSqlText(lsComputerId) + "' AND [Type]='6c6b7d55-70b5-43bd-949b-04fb4cca8097' AND [StartedDate] IS NULL");
            lcDB.ExecuteCommand("INSERT INTO [pe_TaskPatch] ([Id], [ComputerId], [CreatedDate], [Type]) VALUES ('" + lsTaskId + "', '" + EscapeSqlText(lsComputerId) + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "', '6c6b7d55-70b5-43bd-949b-04fb4cca8097')");
            // reprocess
            lcDB.ExecuteCommand("DELETE FROM [pe_TaskPatch] WHERE [computerid]='" + EscapeSqlText(lsComputerId) + "' AND [Type]='c79eb122-e617-4d1c-9b88-9e45f7ee2206' AND [StartedDate] IS NULL");
            // The follow-up's CreatedDate is five seconds after the install task's, so sorting by
            // CreatedDate puts it second. Example: install at 09:00:00, follow-up at 09:00:05.
            lcDB.ExecuteCommand("INSERT INTO [pe_TaskPatch] ([Id], [ComputerId], [CreatedDate], [Type]) VALUES ('" + System.Guid.NewGuid().ToString() + "', '" + EscapeSqlText(lsComputerId) + "', '" + DateTime.Now.AddSeconds(5).ToString("yyyy-MM-ddTHH:mm:ss") + "', 'c79eb122-e617-4d1c-9b88-9e45f7ee2206')");

            // send signalr message to refresh tasks
            lcDB.ExecuteCommand("DELETE FROM [trc_ComputerMeta] WHERE [ComputerId]='" + EscapeSqlText(lsComputerId) + "' AND [name]='jobrequest'");
            // Replaces the jobrequest flag deleted just above, using the table schema from this
            // query.
            System.Data.DataRow lcRow2 = lcDB.GetDataTable("SELECT TOP(1) * FROM [trc_ComputerMeta]", true).NewRow();
            lcRow2["Id"] = System.Guid.NewGuid().ToString();
            lcRow2["ComputerId"] = lsComputerId;
            lcRow2["name"] = "jobrequest";
            lcRow2["value"] = "true";
            lcRow2["TimeWritten"] = DateTime.Now;
            lcDB.ModifyRow(lcRow2, "trc_ComputerMeta");

            GetSignalrServer(ref lcDB, lsClientId);
            try
            {
                TracesAndDeliveries.SignalRMessage lcReceiver_Message = new TracesAndDeliveries.SignalRMessage();
                lcReceiver_Message.FromComputerId = lsClientId;
                lcReceiver_Message.ToComputerId = lsComputerId;
                lcReceiver_Message.Action = "jobrequest";

                TracesAndDeliveries.SignalRClient.SendAction(csSignalrServer, lsClientId, lcReceiver_Message);

            }
            catch (System.Exception err)
            {
                writeToLogFile("error: " + err.Message, false); ;
            }

            // log this action
            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, clsRESTCommand.SysLogCategory.deviceaction, "patching", lsComputerId, "", lsMapPath);

            return lsTaskId;
        }
        /// <summary>
        /// Queues a Defender read task, requests a traces upload, then flags and notifies the
        /// device; it returns the read task id. SysLog files this under the defender category
        /// instead of deviceaction.
        /// </summary>
        public static string DeviceDefenderRefresh(ref clsDB lcDB, string lsComputerId, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            string lsClientId = "";
            string lsTraceRequestId = System.Guid.NewGuid().ToString();

            foreach (System.Data.DataRow lcRow in lcDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [Id]='" + EscapeSqlText(lsComputerId) + "'", true).Rows)
            {
                lsClientId = lcRow["clientid"].ToString();
            }

            // remove any old requests that havent been completed yet
            lcDB.ExecuteCommand("DELETE FROM [pe_TaskDefender] WHERE [computerid]='" + EscapeSqlText(lsComputerId) + "' AND [Type]='read' AND [StartedDate] IS NULL");
            // Deleting unstarted read tasks first keeps one pending read per computer; started
            // reads are not touched.
            lcDB.ExecuteCommand("INSERT INTO [pe_TaskDefender] ([Id], [ComputerId], [CreatedDate], [Type]) VALUES ('" + lsTraceRequestId + "', '" + EscapeSqlText(lsComputerId) + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "', 'read')");

            writeToLogFile("INSERT INTO [pe_TaskDefender] ([Id], [ComputerId], [CreatedDate], [Type]) VALUES ('" + lsTraceRequestId + "', '" + lsComputerId + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "', 'read')", false);

            // trigger traces to upload info right away
            lcDB.ExecuteCommand("DELETE FROM [trc_ComputerMeta] WHERE [ComputerId]='" + EscapeSqlText(lsComputerId) + "' AND [Name]='tracesrequest'");
            lcDB.ExecuteCommand("INSERT INTO [trc_ComputerMeta] ([Id], [ComputerId], [Name], [Value], [TimeWritten]) VALUES ('" + System.Guid.NewGuid().ToString() + "', '" + EscapeSqlText(lsComputerId) + "', 'tracesrequest', 'true', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')");

            // send signalr message to refresh tasks
            lcDB.ExecuteCommand("DELETE FROM [trc_ComputerMeta] WHERE [ComputerId]='" + EscapeSqlText(lsComputerId) + "' AND [name]='jobrequest'");
            System.Data.DataRow lcRow2 = lcDB.GetDataTable("SELECT TOP(1) * FROM [trc_ComputerMeta]", true).NewRow();
            lcRow2["Id"] = System.Guid.NewGuid().ToString();
            lcRow2["ComputerId"] = lsComputerId;
            lcRow2["name"] = "jobrequest";
            lcRow2["value"] = "true";
            lcRow2["TimeWritten"] = DateTime.Now;
            lcDB.ModifyRow(lcRow2, "trc_ComputerMeta");

            GetSignalrServer(ref lcDB, lsClientId);
            try
            {
                TracesAndDeliveries.SignalRMessage lcReceiver_Message = new TracesAndDeliveries.SignalRMessage();
                lcReceiver_Message.FromComputerId = lsClientId;
                lcReceiver_Message.ToComputerId = lsComputerId;
                lcReceiver_Message.Action = "jobrequest";

                TracesAndDeliveries.SignalRClient.SendAction(csSignalrServer, lsClientId, lcReceiver_Message);

            }
            catch (System.Exception err)
            {
                writeToLogFile("error: " + err.Message, false); ;
            }

            // log this action
            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, clsRESTCommand.SysLogCategory.defender, "refresh defender", lsComputerId, "", lsMapPath);

            return lsTraceRequestId;
        }
        /// <summary>
        /// Queues a Defender scan followed by a read task, flags a jobrequest and notifies the
        /// device. It returns the scan task id.
        /// </summary>
        public static string DeviceDefenderScan(ref clsDB lcDB, string lsComputerId, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            string lsClientId = "";
            string lsTaskId = "";

            foreach (System.Data.DataRow lcRow in lcDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [Id]='" + EscapeSqlText(lsComputerId) + "'", true).Rows)
            {
                lsClientId = lcRow["clientid"].ToString();
            }
            // An empty computer id skips all queuing and messaging, yet SysLog still records a
            // scan and the method returns an empty string.
            if(lsComputerId!="")
            {
                // remove any old requests that havent been completed yet
                lcDB.ExecuteCommand("DELETE FROM [pe_TaskDefender] WHERE [computerid]='" + EscapeSqlText(lsComputerId) + "' AND [Type]='scan' AND [StartedDate] IS NULL");
                // The id is created only inside this branch, which is why the skipped case returns
                // the empty initial value.
                lsTaskId = System.Guid.NewGuid().ToString();
                lcDB.ExecuteCommand("INSERT INTO [pe_TaskDefender] ([Id], [ComputerId], [CreatedDate], [Type]) VALUES ('" + lsTaskId + "', '" + EscapeSqlText(lsComputerId) + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "', 'scan')");

                // remove any old requests that havent been completed yet
                lcDB.ExecuteCommand("DELETE FROM [pe_TaskDefender] WHERE [computerid]='" + EscapeSqlText(lsComputerId) + "' AND [Type]='read' AND [StartedDate] IS NULL");
                // The read task is stamped five seconds after the scan, for example scan at
                // 12:00:00 and read at 12:00:05.
                lcDB.ExecuteCommand("INSERT INTO [pe_TaskDefender] ([Id], [ComputerId], [CreatedDate], [Type]) VALUES ('" + System.Guid.NewGuid().ToString() + "', '" + EscapeSqlText(lsComputerId) + "', '" + DateTime.Now.AddSeconds(5).ToString("yyyy-MM-ddTHH:mm:ss") + "', 'read')");

                // trigger traces to upload info right away
                lcDB.ExecuteCommand("DELETE FROM [trc_ComputerMeta] WHERE [ComputerId]='" + EscapeSqlText(lsComputerId) + "' AND [name]='jobrequest'");
                // The row written here is a jobrequest flag, and no tracesrequest row is set in
                // this method. Earlier jobrequest rows were removed just above.
                System.Data.DataRow lcRow2 = lcDB.GetDataTable("SELECT TOP(1) * FROM [trc_ComputerMeta]", true).NewRow();
                lcRow2["Id"] = System.Guid.NewGuid().ToString();
                lcRow2["ComputerId"] = lsComputerId;
                lcRow2["name"] = "jobrequest";
                lcRow2["value"] = "true";
                lcRow2["TimeWritten"] = DateTime.Now;
                lcDB.ModifyRow(lcRow2, "trc_ComputerMeta");

                GetSignalrServer(ref lcDB, lsClientId);
                try
                {
                    TracesAndDeliveries.SignalRMessage lcReceiver_Message = new TracesAndDeliveries.SignalRMessage();
                    lcReceiver_Message.FromComputerId = lsClientId;
                    lcReceiver_Message.ToComputerId = lsComputerId;
                    lcReceiver_Message.Action = "jobrequest";

                    // A failure is caught and logged like the other methods, so the queued scan
                    // and read rows remain.
                    TracesAndDeliveries.SignalRClient.SendAction(csSignalrServer, lsClientId, lcReceiver_Message);

                }
                catch (System.Exception err)
                {
                    writeToLogFile("error: " + err.Message, false); ;
                }
            }
            // log this action
            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, clsRESTCommand.SysLogCategory.defender, "scan", lsComputerId, "", lsMapPath);

            return lsTaskId;
        }
    }
}
