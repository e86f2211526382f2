/*
 * Queues device actions and one-off scheduled tasks for managed computers by writing rows through
 * clsDB, and for several actions also sends the device a SignalR message. Most device methods
 * first look up the computer's client id in trc_Computer. They then clear the computer's
 * not-yet-started rows in pe_TaskBackupRestore or pe_taskreboot and insert a fresh row, built with
 * NewRow on a query result and saved with ModifyRow. A trc_ComputerMeta row named jobrequest and a
 * SignalR jobrequest message announce the work. Every SendAction call uses csSignalrServer after
 * GetSignalrServer has been called for the same client. TaskAdd and TaskDelete manage
 * pe_ScheduledTask rows with their pe_ScheduledTaskTarget rows, DeviceAdd registers computers, and
 * most paths end with a SysLog entry.
 */
using System;
using System.Data;
using System.Net;

using elements;

namespace elements
{
    public partial class clsRESTCommand
    {
        /// <summary>
        /// Queues a backup for one computer and returns the id of the new pe_TaskBackupRestore row.
        /// The steps run in a fixed order: clear old backup/restore rows, insert the new one,
        /// replace the jobrequest flag, send the SignalR message, then point the host's first
        /// pe_schedule row at a fixed task and activate it. If no trc_Computer row matches,
        /// lsClientId stays empty and the later lookup, message and log entry all use that empty
        /// client id.
        /// </summary>
        public static string DeviceBackup(ref clsDB lcDB, string lsComputerId, string lsUserId, string lsIPAddress, string lsMapPath )
        {
            string lsClientId = "";
            string lsResultId = "";

            // When several rows match, the loop keeps the clientid of the last one; with no match
            // the empty default remains.
            foreach (DataRow lrRow in lcDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [Id]='" + EscapeSqlLiteral(lsComputerId) + "'", true).Rows)
            {
                lsClientId = lrRow["clientid"].ToString();
            }

            // The SignalR server is resolved before any writes, so csSignalrServer is set by the
            // time SendAction runs further down.
            GetSignalrServer(ref lcDB, lsClientId);
            
            // Two deletes clear the computer's earlier queue: this one removes rows that have not
            // finished, the one after removes rows that have not started, so after the insert only
            // finished history and this new request remain.
            lcDB.ExecuteCommand("DELETE FROM [pe_TaskBackupRestore] WHERE [ComputerId]='" + EscapeSqlLiteral(lsComputerId) + "' AND [FinishedDate] IS NULL");

            foreach (DataRow lrRow in lcDB.GetDataTable("SELECT * FROM pe_schedule where [host_id]='" + EscapeSqlLiteral(lsComputerId) + "'", true).Rows)
            {
                string lsScheduleId = lrRow["schedule_id"].ToString();
            }

            lcDB.ExecuteCommand("DELETE FROM [pe_TaskBackupRestore] WHERE [computerid]='" + EscapeSqlLiteral(lsComputerId) + "' AND [StartedDate] IS NULL");
            lsResultId = Guid.NewGuid().ToString();
            // CreatedDate is written as local time in the yyyy-MM-ddTHH:mm:ss layout, and the Type
            // column marks the row as a backup.
            lcDB.ExecuteCommand("INSERT INTO [pe_TaskBackupRestore] ([Id], [ComputerId], [CreatedDate], [Type]) VALUES ('" + lsResultId + "', '" + EscapeSqlLiteral(lsComputerId) + "', '" + System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "', 'backup')");
            
            // The jobrequest flag is replaced rather than added: the computer's old jobrequest row
            // is deleted first, so repeated calls do not pile up flags.
            lcDB.ExecuteCommand("DELETE FROM [trc_ComputerMeta] WHERE [ComputerId]='" + EscapeSqlLiteral(lsComputerId) + "' AND [name]='jobrequest'");
            // The TOP(1) query is used only for its schema: NewRow returns a detached row with
            // trc_ComputerMeta's columns, which is filled here and passed to ModifyRow for that
            // table.
            DataRow lrRow2 = lcDB.GetDataTable("SELECT TOP(1) * FROM [trc_ComputerMeta]", true).NewRow();
            lrRow2["Id"] = Guid.NewGuid().ToString();
            lrRow2["ComputerId"] = lsComputerId;
            lrRow2["name"] = "jobrequest";
            lrRow2["value"] = "true";
            lrRow2["TimeWritten"] = DateTime.Now;
            lcDB.ModifyRow(lrRow2, "trc_ComputerMeta");

            // A failed SignalR send is only logged; the rows written above are not rolled back, so
            // the queued backup stays in the database.
            try
            {
                TracesAndDeliveries.SignalRMessage lcMessage = new TracesAndDeliveries.SignalRMessage();
                lcMessage.FromComputerId = lsComputerId;
                lcMessage.ToComputerId = lsComputerId;
                lcMessage.Action = "jobrequest";
                TracesAndDeliveries.SignalRClient.SendAction(csSignalrServer, lsClientId, lcMessage);
            }
            catch (Exception ex)
            {
                writeToLogFile("error: " + ex.Message, false);
            }

            // Only the host's first schedule row changes: its task_id is set to a fixed id and
            // iActive to 1, then it is saved through ModifyRow. A computer without a pe_schedule
            // row gets no schedule change, but its backup row is still queued and returned.
            DataTable lcTable = lcDB.GetDataTable("SELECT * FROM [pe_schedule] WHERE [host_id]='" + EscapeSqlLiteral(lsComputerId) + "'", true);
            if (lcTable.Rows.Count > 0)
            {
                lcTable.Rows[0]["task_id"] = "298b5bce-219f-4181-a9b9-83f47e10f942";
                lcTable.Rows[0]["iActive"] = 1;
                lcDB.ModifyRow(lcTable.Rows[0], "pe_schedule");
            }

            // Logged at level 5 under the backup category; every SysLog call in this class passes
            // level 5.
            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.backup, "running backup", lsComputerId, "", lsMapPath);
            return lsResultId;
        }

        /// <summary>
        /// Queues a restore of lsTaskId for a computer. When the host has a pe_schedule row, the
        /// first one is pointed at lsTaskId and activated, and a pending reboot row is queued. The
        /// jobrequest flag, the SignalR message and the log entry happen in every case. lsResultId
        /// is never assigned, so the method returns an empty string.
        /// </summary>
        public static string DeviceRestore(ref clsDB lcDB, string lsComputerId, string lsTaskId, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            string lsClientId = "";
            string lsResultId = "";

            foreach (DataRow lrRow in lcDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [Id]='" + EscapeSqlLiteral(lsComputerId) + "'", true).Rows)
            {
                lsClientId = lrRow["clientid"].ToString();
            }

            GetSignalrServer(ref lcDB, lsClientId);
            
            DataTable lcTable = lcDB.GetDataTable("SELECT * FROM [pe_schedule] WHERE [host_id]='" + EscapeSqlLiteral(lsComputerId) + "'", true);
            if (lcTable.Rows.Count > 0)
            {
                // GetDataTable is used here to run the UPDATE statements. Both match on the
                // schedule_id of the first host row, so only that schedule changes even when the
                // host has several.
                lcDB.GetDataTable("UPDATE [pe_schedule] SET [task_id]='" + EscapeSqlLiteral(lsTaskId) + "' WHERE [schedule_id]='" + lcTable.Rows[0]["schedule_id"].ToString() + "'", true);
                lcDB.GetDataTable("UPDATE [pe_schedule] SET [iActive]=1 WHERE [schedule_id]='" + lcTable.Rows[0]["schedule_id"].ToString() + "'", true);
                // Any not-yet-started reboot row for the computer is removed before the new one is
                // built, so only this request stays pending. The RebootId set below is the same
                // value that DeviceReboot uses for type 2 and that DeviceBootInPE always uses.
                lcDB.ExecuteCommand("DELETE FROM [pe_taskreboot] WHERE [computerid]='" + EscapeSqlLiteral(lsComputerId) + "' AND [StartedDate] IS NULL");
                // After the delete above this select normally returns no rows; it only supplies
                // the pe_taskreboot schema for NewRow.
                DataRow lrRow = lcDB.GetDataTable("SELECT * FROM [pe_taskreboot] WHERE [computerid]='" + EscapeSqlLiteral(lsComputerId) + "' AND [StartedDate] IS NULL", true).NewRow();

                lrRow["id"] = Guid.NewGuid().ToString();
                lrRow["computerid"] = lsComputerId;
                lrRow["createddate"] = DateTime.Now;
                lrRow["RebootId"] = new Guid("00000000-0000-0000-0002-000000000000");
                lcDB.ModifyRow(lrRow, "pe_taskreboot");
            }

            // Same jobrequest replacement as in DeviceBackup; it runs whether or not a schedule
            // row was found.
            lcDB.ExecuteCommand("DELETE FROM [trc_ComputerMeta] WHERE [ComputerId]='" + EscapeSqlLiteral(lsComputerId) + "' AND [name]='jobrequest'");
            DataRow lrRow2 = lcDB.GetDataTable("SELECT TOP(1) * FROM [trc_ComputerMeta]", true).NewRow();
            lrRow2["Id"] = Guid.NewGuid().ToString();
            lrRow2["ComputerId"] = lsComputerId;
            lrRow2["name"] = "jobrequest";
            lrRow2["value"] = "true";
            lrRow2["TimeWritten"] = DateTime.Now;
            lcDB.ModifyRow(lrRow2, "trc_ComputerMeta");

            try
            {
                TracesAndDeliveries.SignalRMessage lcMessage = new TracesAndDeliveries.SignalRMessage();
                lcMessage.FromComputerId = lsComputerId;
                lcMessage.ToComputerId = lsComputerId;
                lcMessage.Action = "jobrequest";
                TracesAndDeliveries.SignalRClient.SendAction(csSignalrServer, lsClientId, lcMessage);
            }
            catch (Exception ex)
            {
                writeToLogFile("error: " + ex.Message, false);
            }

            // The restored task id goes to SysLog in the position that DeviceBackup fills with an
            // empty string.
            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.backup, "running restore", lsComputerId, lsTaskId, lsMapPath);
            return lsResultId;
        }
        /// <summary>
        /// Queues a hibernate request only for a computer that pinged within the last 30 minutes.
        /// Otherwise nothing is written or logged and an empty string is returned. When queued, the
        /// returned id is that of the new pe_taskreboot row, whose fixed RebootId differs from
        /// every value the reboot methods write.
        /// </summary>
        public static string DeviceHibernate(ref clsDB lcDB, string lsComputerId, string lsUserId, string lsIPAddress, string lsMapPath )
        {
            string lsClientId = "";
            string lsResultId = "";

            foreach (DataRow lrRow in lcDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [Id]='" + EscapeSqlLiteral(lsComputerId) + "'", true).Rows)
            {
                lsClientId = lrRow["clientid"].ToString();
            }

            bool lbLastPing = false;

            // Online check: LastPingDate plus 30 minutes must lie after the current local time.
            // For example, a ping at 10:00 counts until 10:30, so a call at 10:45 leaves the flag
            // false. A NULL LastPingDate makes Convert.ToDateTime throw out of this method.
            foreach (DataRow lrRow in lcDB.GetDataTable("SELECT *, DATEDIFF(DAY, LastPingDate,  GETDATE()) [Age] FROM [trc_Computer] WHERE [Id]='" + EscapeSqlLiteral(lsComputerId) + "'", true).Rows)
            {
                if (Convert.ToDateTime(lrRow["lastpingdate"]).AddMinutes(30) > DateTime.Now) {
                    lbLastPing = true;
                }
            }

            if (lbLastPing)
            {
                // All of the computer's pending reboot rows are cleared first, so this hibernate
                // request replaces any queued reboot, boot or wake-up row that has not started.
                lcDB.ExecuteCommand("DELETE FROM [pe_taskreboot] WHERE [computerid]='" + EscapeSqlLiteral(lsComputerId) + "' AND [StartedDate] IS NULL");
                DataRow lrRow = lcDB.GetDataTable("SELECT * FROM [pe_taskreboot] WHERE [computerid]='" + EscapeSqlLiteral(lsComputerId) + "' AND [StartedDate] IS NULL", true).NewRow();
                lsResultId = Guid.NewGuid().ToString();
                lrRow["id"] = lsResultId;
                lrRow["computerid"] = lsComputerId;
                lrRow["createddate"] = DateTime.Now;
                lrRow["RebootId"] = new Guid("00000000-0000-3000-0000-000000000000");
                lcDB.ModifyRow(lrRow, "pe_taskreboot");

                // lrRow is reused for a new jobrequest meta row built from the trc_ComputerMeta
                // schema.
                lrRow = lcDB.GetDataTable("SELECT TOP(1) * FROM [trc_ComputerMeta]", true).NewRow();
                lrRow["Id"] = Guid.NewGuid().ToString();
                lrRow["ComputerId"] = lsComputerId;
                lrRow["name"] = "jobrequest";
                lrRow["value"] = "true";
                lrRow["TimeWritten"] = DateTime.Now;
                lcDB.ModifyRow(lrRow, "trc_ComputerMeta");

                try
                {
                    TracesAndDeliveries.SignalRMessage lcMessage = new TracesAndDeliveries.SignalRMessage();
                    lcMessage.FromComputerId = lsClientId;
                    lcMessage.ToComputerId = lsComputerId;
                    lcMessage.Action = "jobrequest";
                    writeToLogFile("sending message now...", false);
                }
                catch (Exception ex)
                {
                    writeToLogFile("error: " + ex.Message, false);
                }

                // Logged under the deviceaction category, whereas backup and restore use the
                // backup category.
                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.deviceaction, "hibernate", lsComputerId, "", lsMapPath);
            }
            return lsResultId;
        }

        /// <summary>
        /// Queues a reboot for a computer and returns the new pe_taskreboot id, or an empty string
        /// when the computer has not pinged in the last 30 minutes. Before that check it makes sure
        /// pe_taskreboot has a RebootId column. When the computer is online, it also points the
        /// host's schedules at a fixed task, removes the computer's scheduled reboot tasks and
        /// sends a SignalR jobrequest.
        /// </summary>
        public static string DeviceReboot(ref clsDB lcDB, string lsComputerId, string lsRebootType, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            // lsRebootType selects the RebootId: "1" and "2" map to the two values below, and any
            // other string, null included, keeps this initial value.
            string lsRebootTypeId = "00000000-0000-0000-0000-000000000000";

            if (lsRebootType == "1")
            {
                lsRebootTypeId = "00000000-0000-0000-0000-000000000001";
            }

            if (lsRebootType == "2")
            {
                lsRebootTypeId = "00000000-0000-0000-0002-000000000000";
            }

            string lsResultId = "";
            string lsClientId = "";

            foreach (DataRow lrRow in lcDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [Id]='" + EscapeSqlLiteral(lsComputerId) + "'", true).Rows)
            {
                lsClientId = lrRow["clientid"].ToString();
            }

            bool lbLastPing = false;

            foreach (DataRow lrRow in lcDB.GetDataTable("SELECT *, DATEDIFF(DAY, LastPingDate,  GETDATE()) [Age] FROM [trc_Computer] WHERE [Id]='" + EscapeSqlLiteral(lsComputerId) + "'", true).Rows)
            {
                if (Convert.ToDateTime(lrRow["lastpingdate"]).AddMinutes(30) > DateTime.Now)
                {
                    lbLastPing = true;
                }
            }

            bool lbRebootIdExists = false;
            // The column check reads the schema of a one-row result, so it only runs when
            // pe_taskreboot holds at least one row. On an empty table the flag stays false and the
            // ALTER TABLE below is issued.
            foreach (DataRow lrRow in lcDB.GetDataTable("select top(1) * from pe_taskreboot", true).Rows)
            {
                foreach (DataColumn lrRow2 in lrRow.Table.Columns)
                {
                    if (lrRow2.ToString().ToLower() == "rebootid")
                    {
                        lbRebootIdExists = true;
                    }
                }
            }

            // The column is added before the insert below because that insert assigns RebootId,
            // which must be present in the selected schema.
            if (!lbRebootIdExists)
            {
                lcDB.ExecuteCommand("ALTER TABLE pe_TaskReboot ADD RebootId uniqueidentifier NULL");
            }

            if (lbLastPing)
            {
                // Every pe_schedule row of the host gets the same fixed task_id that
                // DeviceBootInPE sets.
                lcDB.ExecuteCommand("UPDATE [pe_schedule] SET [task_id]='918DF41B-CF98-4A81-8088-BEBDD5D65097' WHERE [host_id]='" + EscapeSqlLiteral(lsComputerId) + "'");
                lcDB.ExecuteCommand("DELETE FROM [pe_taskreboot] WHERE [computerid]='" + EscapeSqlLiteral(lsComputerId) + "' AND [StartedDate] IS NULL");
                writeToLogFile("SELECT * FROM [pe_taskreboot] WHERE [computerid]='" + EscapeSqlLiteral(lsComputerId) + "' AND [StartedDate] IS NULL", false);
                // As in DeviceRestore, this select follows the delete and only supplies the schema
                // for the new row.
                DataRow lrRow = lcDB.GetDataTable("SELECT * FROM [pe_taskreboot] WHERE [computerid]='" + EscapeSqlLiteral(lsComputerId) + "' AND [StartedDate] IS NULL", true).NewRow();
                lsResultId = Guid.NewGuid().ToString();
                lrRow["id"] = lsResultId;
                lrRow["computerid"] = lsComputerId;
                lrRow["createddate"] = DateTime.Now;
                // Stores the RebootId chosen from lsRebootType at the start of the method.
                lrRow["RebootId"] = new Guid(lsRebootTypeId);
                lcDB.ModifyRow(lrRow, "pe_taskreboot");

                // Removes other scheduled reboot tasks for this computer
                try
                {
                    // The subquery is non-null only when the target's parent task has tasktype
                    // reboot, so only targets of reboot tasks aimed at this computer are returned.
                    string lsSql = "select * from pe_ScheduledTaskTarget where targetid='" + EscapeSqlLiteral(lsComputerId) + "' and (select top(1) tasktype from pe_ScheduledTask where pe_ScheduledTask.id=pe_ScheduledTaskTarget.ScheduledTaskId and tasktype='reboot') is not null";
                    // Any error in this clean-up falls into the empty catch, so the reboot row
                    // already saved, the SignalR message and the log entry below still happen.
                    foreach (DataRow lrRow2 in lcDB.GetDataTable(lsSql, true).Rows)
                    {
                        lcDB.ExecuteCommand("delete from pe_scheduledtasktarget where id='" + lrRow2["id"].ToString() + "'");
                        // The task row is deleted only when no target of it remains. For example,
                        // a reboot task aimed at this computer and one other computer keeps its
                        // row and the other target, while one aimed only at this computer is
                        // removed entirely.
                        lcDB.ExecuteCommand("delete from pe_scheduledtask where id='" + lrRow2["scheduledtaskid"].ToString() + "' and (select top(1) pe_scheduledtasktarget.[id] from pe_scheduledtasktarget where pe_scheduledtasktarget.scheduledtaskid='" + lrRow2["scheduledtaskid"].ToString() + "') IS NULL");
                    }
                }
                catch
                {
                }

                // The SignalR server is resolved only on the online path, right before SendAction
                // uses csSignalrServer.
                GetSignalrServer(ref lcDB, lsClientId);
                try
                {
                    TracesAndDeliveries.SignalRMessage lcMessage = new TracesAndDeliveries.SignalRMessage();
                    lcMessage.FromComputerId = lsClientId;
                    lcMessage.ToComputerId = lsComputerId;
                    lcMessage.Action = "jobrequest";
                    writeToLogFile("sending message now...", false);
                    TracesAndDeliveries.SignalRClient.SendAction(csSignalrServer, lsClientId, lcMessage);
                }
                catch (Exception ex)
                {
                    writeToLogFile("error: " + ex.Message, false);
                }

                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.deviceaction, "rebooting", lsComputerId, "", lsMapPath);
            }
            return lsResultId;
        }

        /// <summary>
        /// Handles a power-on request by queueing work on other devices instead of writing a row
        /// for the target. It finds the target's IPv4 ethernet address and MAC and takes the first
        /// three octets as a subnet prefix. For each client returned by
        /// clsReport.GetValidWakeupClients that pinged within 30 minutes, it writes a pending
        /// pe_taskreboot row whose RebootId embeds the target's MAC, plus a jobrequest flag. It
        /// returns the id of the last row written, or a fresh GUID stored nowhere when none was
        /// written.
        /// </summary>
        public static string DevicePowerOn(ref clsDB lcDB, string lsComputerId, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            string lsIPAddress2 = "";
            string lsMac = "";
            string lsClientId = "";
            string lsComputerName = "";
            string lsResultId;
            Guid lcRebootId = Guid.NewGuid();
            lsResultId = lcRebootId.ToString();

            writeToLogFile("sendwakeup", false);
            // Pending rows for the target are cleared, except those whose RebootId text starts
            // with A, the prefix this method writes, so wake-up rows created by this method are
            // kept.
            lcDB.ExecuteCommand("DELETE FROM [pe_taskreboot] WHERE [computerid]='" + EscapeSqlLiteral(lsComputerId) + "' AND [StartedDate] IS NULL AND NOT convert(nvarchar(36),rebootid) like 'A%'");
            
            foreach (DataRow lrRow in lcDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [Id]='" + EscapeSqlLiteral(lsComputerId) + "'", true).Rows)
            {
                lsComputerName = lrRow["Name"].ToString();
                lsClientId = lrRow["clientid"].ToString();
            }

            writeToLogFile("sendwakeup: " + lsComputerId + " - " + lsComputerName, false);
            // Only IPv4 ethernet addresses that have a MAC and lie outside the 169.254 link-local
            // range are considered. With several matches the last row supplies both the address
            // and the MAC, so the two always come from the same row.
            foreach (DataRow lrRow in lcDB.GetDataTable("select * from pe_NetworkInterface join pe_NetworkInterfaceIpAddress on pe_NetworkInterfaceIpAddress.NetworkInterfaceId=pe_NetworkInterface.Id where ComputerId='" + EscapeSqlLiteral(lsComputerId) + "' and IsV6=0 and Type='ethernet' AND Address NOT LIKE '169.254.%' AND macadress<>'' ", true).Rows)
            {
                lsIPAddress2 = lrRow["Address"].ToString();
                lsMac = lrRow["MacAdress"].ToString();
            }

            string lsSignalRServer = "";
            foreach (DataRow lrRow in lcDB.GetDataTable("SELECT * FROM [cus_pe_General] WHERE [sName]='DeliveriesServer' AND [client_id]='" + lsClientId + "'", true).Rows)
            {
                lsSignalRServer = lrRow["sValue"].ToString().Replace("https:", "http:").ToLower().Replace("/fragments2", "/signalrServer");
            }

            // Without a usable address no wake-up rows are written, but the SysLog entry is still
            // made.
            if (lsIPAddress2 != "")
            {
                string lsSubnet = "";
                try
                {
                    // Builds the prefix from the first three dot-separated parts, each followed by
                    // a dot, so a.b.c.d gives a.b.c. with a trailing dot. An address with fewer
                    // parts throws inside the loop, and the catch keeps what was built; a two-part
                    // value, for example, yields both parts, each followed by a dot.
                    for(int liTemp = 0; liTemp < 3; liTemp++)
                    {
                        lsSubnet = lsSubnet + lsIPAddress2.Split(Convert.ToChar("."))[liTemp].ToString() + ".";
                    }
                }catch
                {

                }

                clsReport lcReport = new clsReport("");

                // GetValidWakeupClients returns SQL text, which is logged and then run; its rows
                // supply the id and LastPingDate read below.
                string lsSql = lcReport.GetValidWakeupClients(lsSubnet, lsClientId);
                writeToLogFile("getting wakeup clients: " + lsSql, false);
                foreach (DataRow lrRow in lcDB.GetDataTable(lsSql, true).Rows)
                {
                    // The default of 200 years back makes a missing or unparsable LastPingDate
                    // fail the 30-minute check, so such clients are skipped instead of causing an
                    // exception.
                    DateTime ldLastPing = DateTime.Now.AddYears(-200);
                    try
                    {
                        ldLastPing = Convert.ToDateTime(lrRow["LastPingDate"].ToString());
                    }
                    catch
                    {
                    }

                    if (ldLastPing.AddMinutes(30) > DateTime.Now)
                    {
                        DateTime ldDate = DateTime.Now;
                        string lsRebootId = "";

                        // The first character of the reboot id marks the kind of reboot;
                        // A is used for devices woken up by a power on event
                        try
                        {
                            // Builds the id in the 8-4-4-4-12 layout that new Guid expects. The
                            // parts are: A plus MAC characters 0 to 6; MAC 7 to 10; MAC 11 plus
                            // timestamp digits 0 to 2; timestamp 3 to 6; timestamp 7 to 13 plus
                            // five zeros, where the timestamp is yyyyMMddHHmmss. This needs a MAC
                            // of at least 12 hex characters without separators. A shorter MAC
                            // throws in Substring, the catch keeps a partial id, and the later
                            // Substring or Guid parse then throws out of the method.
                            lsRebootId = lsRebootId + "A";
                            lsRebootId = lsRebootId + lsMac.Substring(0, 7) + "-";
                            lsRebootId = lsRebootId + lsMac.Substring(7, 4) + "-";
                            lsRebootId = lsRebootId + lsMac.Substring(11, 1) + ldDate.ToString("yyyyMMddHHmmss").Substring(0, 3) + "-";
                            lsRebootId = lsRebootId + ldDate.ToString("yyyyMMddHHmmss").Substring(3, 4) + "-";
                            lsRebootId = lsRebootId + ldDate.ToString("yyyyMMddHHmmss").Substring(7) + "00000";
                        }
                        catch
                        {
                        }

                        // Deletes only this client's pending rows whose RebootId starts with the
                        // same first 10 characters: A, seven MAC characters, the dash and one more
                        // MAC character. A new request for the same target MAC replaces the
                        // earlier pending one, while other pending work for the client is
                        // untouched.
                        lcDB.ExecuteCommand("DELETE FROM [pe_taskreboot] WHERE [computerid]='" + lrRow["id"].ToString() + "' AND [StartedDate] IS NULL AND convert(nvarchar(36),RebootId) LIKE '" + lsRebootId.Substring(0, 10) + "%'");
                        DataRow lrRow3 = lcDB.GetDataTable("SELECT * FROM [pe_taskreboot] WHERE [computerid]='" + lrRow["id"].ToString() + "' AND [StartedDate] IS NULL", true).NewRow();

                        // Each written row gets a new id and lsResultId follows it, so the return
                        // value is the id of the last client queued.
                        lcRebootId = Guid.NewGuid();
                        lsResultId = lcRebootId.ToString();

                        lrRow3["id"] = lsResultId;
                        lrRow3["computerid"] = lrRow["id"].ToString();
                        lrRow3["createddate"] = DateTime.Now;
                        lrRow3["RebootId"] = new Guid(lsRebootId);
                        lcDB.ModifyRow(lrRow3, "pe_taskreboot");

                        // The jobrequest flag is written for the waking client, not for the target
                        // computer.
                        lrRow3 = lcDB.GetDataTable("SELECT TOP(1) * FROM [trc_ComputerMeta]", true).NewRow();
                        lrRow3["Id"] = Guid.NewGuid().ToString();
                        lrRow3["ComputerId"] = lrRow["id"].ToString();
                        lrRow3["name"] = "jobrequest";
                        lrRow3["value"] = "true";
                        lrRow3["TimeWritten"] = DateTime.Now;
                        lcDB.ModifyRow(lrRow3, "trc_ComputerMeta");
                    }
                }
            }

            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.deviceaction, "power on", lsComputerId, "", lsMapPath);

            return lsResultId;
        }

        /// <summary>
        /// Queues a boot into PE with no online check. It sets the host's pe_schedule rows to the
        /// same fixed task as DeviceReboot and replaces any pending reboot row with one carrying
        /// the RebootId that DeviceReboot uses for type 2. It then sends a SignalR jobrequest and
        /// returns the new row id.
        /// </summary>
        public static string DeviceBootInPE(ref clsDB lcDB, string lsComputerId, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            string lsClientId = "";
            string lsResultId = "";
            
            foreach (DataRow lrRow in lcDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [Id]='" + EscapeSqlLiteral(lsComputerId) + "'", true).Rows)
            {
                lsClientId = lrRow["clientid"].ToString();
            }

            lcDB.ExecuteCommand("UPDATE [pe_schedule] SET [task_id]='918DF41B-CF98-4A81-8088-BEBDD5D65097' WHERE [host_id]='" + EscapeSqlLiteral(lsComputerId) + "'");
            string lsRebootTypeId = "00000000-0000-0000-0002-000000000000";
            lcDB.ExecuteCommand("DELETE FROM [pe_taskreboot] WHERE [computerid]='" + EscapeSqlLiteral(lsComputerId) + "' AND [StartedDate] IS NULL");
            writeToLogFile("SELECT * FROM [pe_taskreboot] WHERE [computerid]='" + EscapeSqlLiteral(lsComputerId) + "' AND [StartedDate] IS NULL", false);
            DataRow lrRow2 = lcDB.GetDataTable("SELECT * FROM [pe_taskreboot] WHERE [computerid]='" + EscapeSqlLiteral(lsComputerId) + "' AND [StartedDate] IS NULL", true).NewRow();
            lsResultId = Guid.NewGuid().ToString();
            lrRow2["id"] = lsResultId;
            lrRow2["computerid"] = lsComputerId;
            lrRow2["createddate"] = DateTime.Now;
            lrRow2["RebootId"] = new Guid(lsRebootTypeId);
            lcDB.ModifyRow(lrRow2, "pe_taskreboot");

            GetSignalrServer(ref lcDB, lsClientId);
            try
            {
                TracesAndDeliveries.SignalRMessage lcMessage = new TracesAndDeliveries.SignalRMessage();
                lcMessage.FromComputerId = lsClientId;
                lcMessage.ToComputerId = lsComputerId;
                lcMessage.Action = "jobrequest";
                writeToLogFile("sending message now...", false);
                TracesAndDeliveries.SignalRClient.SendAction(csSignalrServer, lsClientId, lcMessage);
            }
            catch (Exception ex)
            {
                writeToLogFile("error: " + ex.Message, false);
            }

            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.deviceaction, "Boot into PE", lsComputerId, "", lsMapPath);
            return lsResultId;
        }
        /// <summary>
        /// Creates a one-off scheduled task for a single computer and returns its new id. Any task
        /// with the same name for the same client is removed first, targets before the task row, so
        /// a task name is unique within a client. The optional dates are written in separate
        /// updates after the insert.
        /// </summary>
        public static string TaskAdd(ref clsDB lcDB, string lsClientId, string lsComputerId, string lsTaskType, string lsTaskName, string lsTaskArguments, DateTime ldInteractionStart, DateTime ldScheduleStart, DateTime ldEOLDate, string lsUserId, string lsIPAddress, string lsMapPath, bool lbAllowInteraction = false)
        {
            string lsTaskId = Guid.NewGuid().ToString();
            string lsSql = "SELECT * FROM [pe_ScheduledTask] WHERE [taskname]='" + EscapeSqlLiteral(lsTaskName) + "' and [clientid]='" + EscapeSqlLiteral(lsClientId) + "'";
            foreach (DataRow lrRow in lcDB.GetDataTable(lsSql, true).Rows)
            {
                lsSql = "DELETE FROM [pe_ScheduledTaskTarget] WHERE [scheduledtaskid]='" + lrRow["id"].ToString() + "'";
                writeToLogFile(lsSql, false);
                lcDB.ExecuteCommand(lsSql);

                lsSql = "DELETE FROM [pe_ScheduledTask] WHERE [id]='" + lrRow["id"].ToString() + "'";
                writeToLogFile(lsSql, false);
                lcDB.ExecuteCommand(lsSql);
            }

            string lsAllowInteraction = "0";
            if (lbAllowInteraction)
            {
                lsAllowInteraction = "1";
            }

            // The row is stored with RecurringMinutes 0, an empty RecurringEvent and Active 1;
            // UserInteraction holds lbAllowInteraction as 1 or 0.
            lsSql = "INSERT INTO [pe_ScheduledTask] ([id], [clientid], [tasktype], [taskname], [TaskArguments], [ScheduleStart], [RecurringMinutes], [RecurringEvent], [UserInteraction], [Active]) VALUES ('" + lsTaskId + "', '" + EscapeSqlLiteral(lsClientId) + "','" + EscapeSqlLiteral(lsTaskType) + "', '" + EscapeSqlLiteral(lsTaskName) + "', '" + EscapeSqlLiteral(lsTaskArguments) + "', '" + ldScheduleStart.ToString("yyyy-MM-ddTHH:mm:ss") + "', '0', '','" + lsAllowInteraction + "', '1')";
            writeToLogFile(lsSql, false);
            lcDB.ExecuteCommand(lsSql);

            // Dates not after the cutoff leave the column unset, so a caller can pass
            // DateTime.MinValue to skip it; eoldate below follows the same rule.
            // ldInteractionStart is written to the finaldate column.
            if (ldInteractionStart > Convert.ToDateTime("2000-01-01T00:00:00"))
            {
                lcDB.ExecuteCommand("UPDATE [pe_scheduledtask] set [finaldate]='" + ldInteractionStart.ToString("yyyy-MM-ddTHH:mm:ss") + "' WHERE [id]='" + lsTaskId + "'");
            }

            if (ldEOLDate > Convert.ToDateTime("2000-01-01T00:00:00"))
            {
                lcDB.ExecuteCommand("UPDATE [pe_scheduledtask] set [eoldate]='" + ldEOLDate.ToString("yyyy-MM-ddTHH:mm:ss") + "' WHERE [id]='" + lsTaskId + "'");
            }

            // The single target has targettype computer and is inserted after the task row it
            // refers to.
            lsSql = "INSERT INTO pe_ScheduledTaskTarget ([id], [scheduledtaskid], [targettype], [targetid]) VALUES ('" + Guid.NewGuid().ToString() + "','" + lsTaskId + "','computer','" + EscapeSqlLiteral(lsComputerId) + "')";
            writeToLogFile(lsSql, false);
            lcDB.ExecuteCommand(lsSql);

            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.deviceaction, "adding task " + lsTaskName + " (" + lsTaskId + ")", lsComputerId, "", lsMapPath);

            return lsTaskId;
        }

        /// <summary>
        /// Deletes a client's scheduled tasks by name: lsTaskId is compared with the taskname
        /// column, not with id. Targets are removed before each task row. The method returns ok
        /// whether or not anything matched, and it passes lsTaskId to SysLog where the other
        /// methods pass a computer id.
        /// </summary>
        public static string TaskDelete(ref clsDB lcDB, string lsClientId, string lsTaskId, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            string lsSql = "SELECT * FROM [pe_ScheduledTask] WHERE [taskname]='" + EscapeSqlLiteral(lsTaskId) + "' and [clientid]='" + EscapeSqlLiteral(lsClientId) + "'";
            foreach (DataRow lrRow in lcDB.GetDataTable(lsSql, true).Rows)
            {
                lsSql = "DELETE FROM [pe_ScheduledTaskTarget] WHERE [scheduledtaskid]='" + lrRow["id"].ToString() + "'";
                writeToLogFile(lsSql, false);
                lcDB.ExecuteCommand(lsSql);

                lsSql = "DELETE FROM [pe_ScheduledTask] WHERE [id]='" + lrRow["id"].ToString() + "'";
                writeToLogFile(lsSql, false);
                lcDB.ExecuteCommand(lsSql);
            }

            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.deviceaction, "deleting task", lsTaskId, "", lsMapPath);
            return "ok";
        }

        /// <summary>
        /// Registers a computer under a client and returns its new id. An empty name skips all
        /// writes, logs with an empty id and returns an empty string. A name already present for
        /// the client returns error without logging.
        /// </summary>
        public static string DeviceAdd(ref clsDB lcDB, string lsClientId, string lsComputerName, string lsMAC, string lsUUID, string lsComputerType, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            writeToLogFile("deviceadd " + lsComputerName, false);
            string lsResultId = "";

            if (lsComputerName != "")
            {
                // Spaces are stripped before the duplicate check, and the name is stored in upper
                // case.
                lsComputerName = lsComputerName.Replace(" ", "");

                if(lsUUID != "")
                {
                    // Removes this UUID from whichever computer held it before. This runs ahead of
                    // the duplicate check, so it happens even when error is returned.
                    lcDB.ExecuteCommand("DELETE FROM [trc_ComputerMeta] WHERE [Name]='uuid' AND [Value]='" + EscapeSqlLiteral(lsUUID) + "'");
                }

                if (lcDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [name]='" + EscapeSqlLiteral(lsComputerName) + "' AND [clientid]='" + EscapeSqlLiteral(lsClientId) + "'", true).Rows.Count == 0)
                {
                    lsResultId = Guid.NewGuid().ToString();
                    // The new computer starts as online, with LastPingDate set to now and an empty
                    // IP address, so it passes the 30-minute check in DeviceReboot and
                    // DeviceHibernate right away.
                    lcDB.ExecuteCommand("INSERT INTO [trc_Computer] ([Id], [ClientId], [Name], [CreatedDate], [LastPingDate], [IPAddress], [Online]) VALUES ('" + lsResultId + "','" + EscapeSqlLiteral(lsClientId) + "','" + EscapeSqlLiteral(lsComputerName.ToUpper()) + "','" + System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "','" + System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "','',1)");
                    writeToLogFile("INSERT INTO [trc_Computer] ([Id], [ClientId], [Name], [CreatedDate], [LastPingDate], [IPAddress], [Online]) VALUES ('" + lsResultId + "','" + EscapeSqlLiteral(lsClientId) + "','" + EscapeSqlLiteral(lsComputerName.ToUpper()) + "','" + System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "','" + System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "','',1)", false);

                    if (lsUUID != "")
                    {
                        // The UUID is stored as a meta row of the new computer only when one was
                        // given.
                        lcDB.ExecuteCommand("INSERT INTO [trc_ComputerMeta] ([Id], [ComputerId], [Name], [Value], [TimeWritten]) VALUES ('" + Guid.NewGuid().ToString() + "','" + lsResultId + "','UUID','" + EscapeSqlLiteral(lsUUID) + "','" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')");
                    }
                }
                else
                {
                    return "error";
                }
            }

            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.deviceaction, "adding device", lsResultId, "", lsMapPath);
            return lsResultId;
        }

    }
}
