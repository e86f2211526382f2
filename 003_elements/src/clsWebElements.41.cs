/*
 * Builds the pinboard dataset shown to one client and computer: posted messages, scheduled
 * maintenance tasks that target the computer, and software-group entries of its profile are merged
 * into one "pin_message" table, then matched with content, a settings row and feedback. One
 * database connection is opened at the start and runs all reads at READ UNCOMMITTED; it is set
 * back and closed only at the end. Along the way the computer's last reboot time is taken from the
 * caller or from trc_ComputerMeta, and is written back there when it changed. The order of steps
 * matters: the message table must be complete before content and feedback are filtered against it.
 * Helper columns ("ihelper_*", "shelper_*", "dhelper_*") carry computed values between these
 * steps.
 */
using System;
using System.Data;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using TracesAndDeliveries;
using elements;
using System.Diagnostics.Eventing.Reader;
using WelraNex;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Web.Security;
using System.Web;
using Microsoft.Win32;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Web.UI.WebControls;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns a DataSet with the tables pin_message, pin_messagecontent, pin_settings and
        /// pin_messagefeedback. lbShowOnlyUnread drops messages that already have feedback from
        /// this computer. lsLastReboot is a date string that may be empty. lsMapPath is the folder
        /// that holds content\menu.xml. lsApplicationPath is only passed on to
        /// pinboardGetDataMessage.
        /// </summary>
        public static DataSet pinboardGetDataPersonalItems(string lsClientId, string lsComputerId, string lsProfileId, Boolean lbShowOnlyUnread, string lsLastReboot, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {           
            // Both ids are logged unescaped at info level, before any other work.
            writeToLogFile("pinboardgetdatapersonalitems clientid " + lsClientId, ClueLogLevel._2_INFO);
            writeToLogFile("pinboardgetdatapersonalitems computerid " + lsComputerId, ClueLogLevel._2_INFO);
            // dtTMPP receives the second table of menu.xml and is later passed by ref to
            // clsString.TranslateItem for the reboot and software-update titles. When the file is
            // missing or unreadable it stays an empty table.
            DataTable dtTMPP = new DataTable();
            DataTable dtHittable = new DataTable();
            // The path is built by plain concatenation, so lsMapPath is expected to come without a
            // trailing backslash.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet dsMenu = new DataSet();
                    // ReadXml infers the tables from the file. If the file yields only one table,
                    // Tables[1] throws and the empty catch swallows it. dtHittable then keeps its
                    // copy of the first table, while dtTMPP stays empty.
                    dsMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    dtHittable = dsMenu.Tables[0].Copy();
                    dtTMPP = dsMenu.Tables[1].Copy();
                }
                catch
                {

                }
            }
            
            clsDB db = new clsDB("");
            db.ConnectionString = lsConnectionString;
            // The connection string and timeout are set before Connected is switched on, so the
            // connection is opened with these settings.
            db.TimeOut = 1800;
            db.Connected = true;

      

            // Makes every later read on this connection a dirty read that does not wait on locks.
            // The matching reset to READ COMMITTED comes just before the connection is closed at
            // the end.
            db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Null ids become "" and single quotes are doubled. The results can then sit inside
            // '...' literals both in SQL text and in DataTable.Select filter expressions, which
            // use the same doubling rule.
            String lsClientIdSql = (lsClientId ?? "").Replace("'", "''");
            String lsComputerIdSql = (lsComputerId ?? "").Replace("'", "''");
            String lsProfileIdSql = (lsProfileId ?? "").Replace("'", "''");

            // qTools supplies GetNextScheduledTime, GetPreviousScheduledTime and GetSoftwareName
            // for the scheduled-task and profile rows further down.
            clsString qTools = new clsString();
            DataSet dsRes = new DataSet();
            // lastRebootComputerMeta holds the reboot value already stored in trc_ComputerMeta, so
            // it can be compared with the caller's value.
            String lastRebootComputerMeta = "";
            String lsRebootTime = "";
            try
            {
                // An empty or unparsable lsLastReboot throws here and leaves lsRebootTime as "",
                // which sends the code to the stored value below. A null string parses to
                // DateTime.MinValue instead of failing.
                DateTime dtReboot = Convert.ToDateTime(lsLastReboot);
                lsRebootTime = dtReboot.ToString("yyyy-MM-ddTHH:mm:ss");
            }
            catch
            {

            }
            try
            {

               
                // The computer's meta rows are read once and reused both to fall back to the
                // stored reboot time and to compare it with the new one.
                DataTable dtComputerMeta = db.GetDataTable("select * from trc_ComputerMeta where computerid='" + lsComputerIdSql + "'", true);
                // No usable reboot time came from the caller, so the stored "lastreboot" value is
                // used. When several such rows exist, the last one that parses wins.
                if (lsRebootTime == "")
                {
                    foreach (DataRow dr in dtComputerMeta.Rows)
                    {
                        if (dr["name"].ToString() == "lastreboot")
                        {
                            try
                            {
                                DateTime dt = Convert.ToDateTime(dr["value"].ToString());
                                lsRebootTime = dt.ToString("yyyy-MM-ddTHH:mm:ss");
                            }
                            catch
                            {

                            }
                        }
                    }
                }
                else
                {
                    // The caller supplied a reboot time, so it is synchronised into
                    // trc_ComputerMeta.
                    if (lsLastReboot != "")
                    {
                        try
                        {
                            // Re-parses the same string as above and therefore yields the same
                            // formatted value that was already in lsRebootTime.
                            DateTime dt = Convert.ToDateTime(lsLastReboot);
                            lsRebootTime = dt.ToString("yyyy-MM-ddTHH:mm:ss");

                            writeToLogFile("pinboardgetdatapersonalitems lastreboot " + lsRebootTime, ClueLogLevel._2_INFO);
                            // If several "lastreboot" rows exist, only the last row's value is
                            // used for the comparison.
                            foreach (DataRow dr in dtComputerMeta.Rows)
                            {
                                if (dr["name"].ToString() == "lastreboot")
                                {
                                    lastRebootComputerMeta = dr["value"].ToString();
                                }
                            }
                            // This is a plain string comparison. The insert below stores the value
                            // in the same "yyyy-MM-ddTHH:mm:ss" format, so a write happens only
                            // when the reboot time really changed. Deleting before inserting
                            // leaves a single "lastreboot" row for the computer.
                            if (lastRebootComputerMeta != lsRebootTime)
                            {
                                // The logged statement shows the raw computer id, while the
                                // executed one uses the escaped id.
                                writeToLogFile("delete from trc_ComputerMeta where computerid='" + lsComputerId + "' and name='lastreboot'", ClueLogLevel._2_INFO);
                                db.ExecuteCommand("delete from trc_ComputerMeta where computerid='" + lsComputerIdSql + "' and name='lastreboot'");
                                writeToLogFile("INSERT INTO [trc_ComputerMeta] ([id], [computerid], [name], [value], [timewritten]) VALUES ('" + System.Guid.NewGuid().ToString() + "','" + lsComputerId + "', 'lastreboot', '" + lsRebootTime + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')", ClueLogLevel._2_INFO);
                                db.ExecuteCommand("INSERT INTO [trc_ComputerMeta] ([id], [computerid], [name], [value], [timewritten]) VALUES ('" + System.Guid.NewGuid().ToString() + "','" + lsComputerIdSql + "', 'lastreboot', '" + lsRebootTime + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')");
                            }
                        }
                        catch
                        {

                        }
                    }
                }
           
            }
            catch
            {

            }
            // From here on lsRebootTime is either a formatted timestamp or "". The reboot checks
            // below treat "" as unknown.
            writeToLogFile("lastreboot is " + lsRebootTime, ClueLogLevel._2_INFO);
            // Message meta and target tables are loaded whole and then filtered in memory with
            // Select for each message, rather than queried once per message.
            DataTable dtTMPMeta = db.GetDataTable("SELECT * FROM [pin_messagemeta]", true);
            DataTable dtTMPTarget = db.GetDataTable("SELECT * FROM [pin_messageTarget]", true);
            // Only messages of this client that are current are taken: dDate has passed, dValid is
            // still ahead, and the message is not a draft. They are sorted by iNumber descending,
            // so later numbers come first.
            String lsQueryNew = "SELECT * FROM [pin_message] WHERE [client_id]='" + lsClientIdSql + "' AND [dValid]>'" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "' AND [dDate]<='" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "' AND [iIsDraft]<>1 ORDER BY [iNumber] DESC";
            writeToLogFile(lsQueryNew, ClueLogLevel._2_INFO);
            DataTable dtTMP = db.GetDataTable(lsQueryNew, true);
            int li = dtTMP.Rows.Count;
            writeToLogFile(li.ToString(), ClueLogLevel._2_INFO);
            // dtDeploy joins deployments with their release, package, software and manufacturer
            // for this client only. Both the task rows and the profile rows look up their software
            // title in it by deployid.
            String lsQueryScheduledTask = "select * from pe_deployxml join pe_Release on pe_deployxml.releaseid=pe_Release.ReleaseId join pe_Package on pe_Package.PackageId=pe_Release.PackageId join pe_Software on pe_Software.softwareid=pe_Package.SoftwareId join pe_manufacturer on pe_manufacturer.manufacturerid=pe_software.manufacturerid where pe_software.client_id='" + lsClientIdSql + "'";
            DataTable dtDeploy = db.GetDataTable(lsQueryScheduledTask, true);
            // Any feedback row of this computer for a message counts as "read" in the message loop
            // below.
            DataTable dtFeedback = db.GetDataTable("SELECT * FROM [pin_MessageFeedback] WHERE [ObjectType]='computer' AND [Object_Id]='" + lsComputerIdSql + "'", true);
            // The helper columns are added before Clone, so the result table dtRetMessages has
            // them too, and task and profile rows can fill them.
            dtTMP.Columns.Add("shelper_softwaretitle", typeof(String));
            dtTMP.Columns.Add("shelper_tasktype", typeof(String));
            dtTMP.Columns.Add("ihelper_order", typeof(int));
            dtTMP.Columns.Add("ihelper_read", typeof(int));
            dtTMP.Columns.Add("ihelper_repeatminutes", typeof(int));
            // Clone copies only the schema. Rows are copied in one by one, and only when they pass
            // targeting and the unread filter.
            DataTable dtRetMessages = dtTMP.Clone();
            foreach (DataRow drCurr in dtTMP.Rows)
            {
                try
                {
                    Boolean lbAdd = false;
                    // Posted messages get order 10, while task and profile rows get 1. The default
                    // repeat interval is 60 minutes unless a repetition meta row sets it.
                    drCurr["ihelper_order"] = 10 ;
                    drCurr["ihelper_repeatminutes"] = 60;
                    try
                    {
                        // The repetition codes map to minutes: "0"→0, "1"→360, "2"→60, "3"→10. Any
                        // other value keeps the default of 60. With several repetition rows, the
                        // last one applies.
                        foreach (DataRow drCurrR in dtTMPMeta.Select("message_id='" + drCurr["id"].ToString() + "' and [name]='repetition'"))
                        {
                             switch (drCurrR["value"].ToString()) {
                                case "0":
                                    drCurr["ihelper_repeatminutes"] = 0;
                                    break;
                                case "1":
                                    drCurr["ihelper_repeatminutes"] = 360;
                                    break;
                                case "2":
                                    drCurr["ihelper_repeatminutes"] = 60;
                                    break;
                                case "3":
                                    drCurr["ihelper_repeatminutes"] = 10;
                                    break;
                            }
                        }
                        
                    
                    }
                    catch
                    {
                    
                    }
                    // A message is shown when one of its target rows names this client id or this
                    // computer id.
                    if (dtTMPTarget.Select("message_id='" + drCurr["id"].ToString() + "' and targetid='" + lsClientIdSql + "'").Length != 0)
                    {
                        lbAdd = true;

                    }
                    else
                    {
                        try
                        {
                            if (dtTMPTarget.Select("message_id='" + drCurr["id"].ToString() + "' AND targetid='" + lsComputerIdSql + "'").Length != 0)
                            {
                                lbAdd = true;
                            }
                        }
                        catch
                        {

                        }
                    }
                    // A message with no target rows at all counts as addressed to everyone. One
                    // that has targets, none of them matching, is logged and skipped.
                    if (lbAdd == false)
                    {
                        if (dtTMPTarget.Select("message_id='" + drCurr["id"].ToString() + "'").Length == 0)
                        {
                            lbAdd = true;
                        }
                        else
                        {
                            writeToLogFile("message is not valid, no clientid " + lsClientId + " or computerid " + lsComputerId + " matches", ClueLogLevel._2_INFO);
                        }
                    }
                    if (lbAdd)
                    {
                        try{
                            // ihelper_read is 0 unless this computer has left feedback for the
                            // message. With lbShowOnlyUnread set, read messages are then dropped.
                            drCurr["ihelper_read"] = 0;
                            if (dtFeedback.Select("message_id='" + drCurr["id"].ToString() + "'").Length != 0)
                            {
                                    drCurr["ihelper_read"] = 1;
               
                            }
                        
                            if ((lbShowOnlyUnread) && (drCurr["ihelper_read"].ToString() == "1"))
                            {
                                lbAdd = false;
                            }
                        } catch (Exception e) {
                            writeToLogFile(e.Message, ClueLogLevel._2_INFO);
                        }
                    }
                    if (lbAdd)
                    {
                        DataRow drNew = dtRetMessages.NewRow();
                        // Columns are copied by name, each inside its own try. A column that fails
                        // to copy stays DBNull without losing the whole row.
                        foreach (DataColumn dc in dtTMP.Columns)
                        {
                            try
                            {
                                drNew[dc.ColumnName] = drCurr[dc.ColumnName];
                             }
                             catch
                             {
                                    
                             }
                        }
                        dtRetMessages.Rows.Add(drNew);
                    }
                   
                }
                catch (Exception ex)
                {
                    // A failure on one message is logged and only that message is skipped. The
                    // loop goes on with the rest.
                    writeToLogFile("error: " + ex.Message, ClueLogLevel._2_INFO);
                }

            }
            writeToLogFile("pinboardGetDataPersonalItems: messagetable done " + dtRetMessages.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            // Only active scheduled tasks of this client that involve user interaction are
            // candidates for the pinboard.
            DataTable dtSchedTask = db.GetDataTable("select * from pe_ScheduledTask WHERE [clientid]='" + lsClientIdSql + "' AND [Active]=1 AND [UserInteraction]=1", true);
            dtSchedTask.Columns.Add("ihelper_valid", typeof(int));
            dtSchedTask.Columns.Add("ihelper_order", typeof(int));
            dtSchedTask.Columns.Add("shelper_text", typeof(string));
            dtSchedTask.Columns.Add("shelper_tasktype", typeof(string));
            dtSchedTask.Columns.Add("dhelper_validdate",typeof(DateTime));
            dtSchedTask.Columns.Add("ihelper_read", typeof(int));
            try
            {
                // The query result may already contain an ihelper_repeatminutes column.
                // DataTable.Columns.Add would then throw a duplicate-name exception, which the
                // catch ignores, and the existing column is used.
                dtSchedTask.Columns.Add("ihelper_repeatminutes", typeof(int));
            }
            catch
            {
            
            }
            // All task targets are loaded once and filtered in memory for each task.
            DataTable dtTargets = db.GetDataTable("SELECT * FROM [pe_scheduledtasktarget]", true);
            foreach (DataRow drCurr in dtSchedTask.Rows)
            {
                try
                {
                    // These are the defaults for each task row. The repeat value of 180 stays in
                    // dtSchedTask, while the pin_message row built later gets 190.
                    drCurr["shelper_text"] = "";
                    drCurr["ihelper_order"] = 1;
                    drCurr["ihelper_read"] = 0;
                    drCurr["ihelper_repeatminutes"] = 180;
                    Boolean lbIsTarget = false;
                    // A task targets this computer if a target row matches, checked in this order:
                    // the computer, then the client, then the profile (only when lsProfileId is
                    // not empty), then any group the computer belongs to. The first match ends the
                    // search.
                    if (dtTargets.Select("[targetid]='" + lsComputerIdSql + "' AND [TargetType]='computer' AND [ScheduledTaskId]='" + drCurr["id"].ToString() + "'").Length != 0)
                    {
                        lbIsTarget = true;
                    }
                    if (!lbIsTarget)
                    {
                        if (dtTargets.Select("[targetid]='" + lsClientIdSql + "' AND [TargetType]='client' AND [ScheduledTaskId]='" + drCurr["id"].ToString() + "'").Length != 0)
                        {
                            lbIsTarget = true;
                        }
                    }
                    if (!lbIsTarget)
                    {
                        if ((lsProfileId != "") && (dtTargets.Select("[targetid]='" + lsProfileIdSql + "' AND [TargetType]='profile' AND [ScheduledTaskId]='" + drCurr["id"].ToString() + "'").Length != 0))
                        {
                            lbIsTarget = true;
                        }
                    }
                    if (!lbIsTarget)
                    {
                        // The computer's group memberships are queried again for each task that
                        // has not matched yet.
                        foreach (DataRow drGrpRelation in db.GetDataTable("SELECT * FROM cus_trc_GroupsRelation where computer_id='" + lsComputerIdSql + "'", true).Rows)
                        {
                            if ((dtTargets.Select("[targetid]='" + drGrpRelation["group_id"].ToString() + "' AND [TargetType]='group' AND [ScheduledTaskId]='" + drCurr["id"].ToString() + "'").Length != 0))
                            {
                                lbIsTarget = true;
                            }
                        }
                    }
                    // A pe_ScheduledTaskForce row for this task and computer removes the task from
                    // the pinboard, even when it is targeted.
                    if ((lbIsTarget) && (db.GetDataTable("SELECT TOP(1) * FROM [pe_ScheduledTaskForce] WHERE [ScheduledTaskId]='" + drCurr["id"].ToString() + "' AND [ComputerId]='" + lsComputerIdSql + "'", true).Rows.Count > 0))
                    {
                        lbIsTarget = false;
                    }
                    Boolean lbIsValid = lbIsTarget;
                    if (lbIsValid)
                    {
                        lbIsValid = false;
                        // A missing FinalDate counts as 300 days ahead, so it passes. A FinalDate
                        // already past drops the task here, before the recurrence rules run.
                        DateTime dtFinalDate = DateTime.Now.AddDays(300);
                        try
                        {
                            if (drCurr["FinalDate"]!=System.DBNull.Value)
                            {
                                dtFinalDate = (DateTime)drCurr["FinalDate"];
                            }
                        }
                        catch
                        {

                        }
                        if(dtFinalDate > DateTime.Now){
                            lbIsValid = true;
                        }
                    }
                    if (lbIsValid)
                    {
                        lbIsValid = false;
                        writeToLogFile("check if task " + drCurr["id"].ToString() + " is recurring", ClueLogLevel._2_INFO);
                        // A null or non-numeric RecurringMinutes stays 0. The task is then handled
                        // as a one-off in the else branch below.
                        int liRecurringMinutes = 0;
                        try
                        {
                            liRecurringMinutes = Convert.ToInt32(drCurr["RecurringMinutes"].ToString());
                        }
                        catch
                        {

                        }
                        writeToLogFile("check if task " + drCurr["id"].ToString() + " is recurring " + liRecurringMinutes.ToString(), ClueLogLevel._2_INFO);
                        Boolean lbIsClassicRecurring = false;
                        try
                        {
                            // Nonzero values above -2000 are classic recurrences, and this
                            // includes small negative numbers such as -10. Values of -2000 or less
                            // take the branch that counts in days and depends on reboots.
                            if (liRecurringMinutes != 0)
                            {
                                if (liRecurringMinutes > -2000)
                                {
                                    lbIsClassicRecurring = true;
                                }
                                writeToLogFile("task is recurring and classic is " + lbIsClassicRecurring.ToString(), ClueLogLevel._2_INFO);
                                if (lbIsClassicRecurring==false)
                                {                               
                                    int liDaysToAdd = -liRecurringMinutes;
                                    // The day offset is RecurringMinutes minus 2000. For example
                                    // -2007 gives -4007, so the three dates below are set 4007
                                    // days before now.
                                    liDaysToAdd = liRecurringMinutes-2000;
                                    lbIsValid = false;
                                    writeToLogFile("this is the new reboot stuff! (" + liDaysToAdd.ToString() + ")", ClueLogLevel._2_INFO);
                                    writeToLogFile("this is the new reboot stuff!", ClueLogLevel._2_INFO);
                                    // In this branch only reboot tasks can become valid. Any other
                                    // task type stays invalid.
                                    if (drCurr["TaskType"].ToString().ToLower() == "reboot")
                                    {
                                        // 2000-01-01 is the sentinel for "no reboot time known".
                                        // The check below needs a real reboot time that is more
                                        // than 14 days old.
                                        DateTime dtrebootd = Convert.ToDateTime("2000-01-01");
                                        try
                                        {                                
                                            dtrebootd = Convert.ToDateTime(lsRebootTime);
                                        }
                                        catch
                                        {
                                        }
                                        // For example, a reboot 20 days ago makes the task valid,
                                        // while one 3 days ago, or an unknown reboot time, does
                                        // not.
                                        if ((dtrebootd != Convert.ToDateTime("2000-01-01")) && (dtrebootd.AddDays(14) < DateTime.Now))
                                        {
                                            lbIsValid = true;
                                        }
                                    }
                                    // These row values are overwritten in memory only.
                                    // dhelper_validdate later becomes the dValid of the
                                    // pin_message row.
                                    drCurr["ScheduleStart"] = DateTime.Now.AddDays(liDaysToAdd);                                  
                                    drCurr["FinalDate"] = DateTime.Now.AddDays(liDaysToAdd);
                                    drCurr["dhelper_validdate"] = DateTime.Now.AddDays(liDaysToAdd);                                    
                                }
                                else
                                {

                                    // The cast throws if schedulestart is DBNull. The catch
                                    // further down only logs it, and lbIsValid is still false at
                                    // that point, so the task is dropped.
                                    DateTime dtStart = (DateTime)drCurr["schedulestart"];
                                    DateTime dtNext = DateTime.Now.AddDays(300);
                                    DateTime dtPrev = DateTime.Now.AddDays(-300);
                                    DateTime dtRebootd = Convert.ToDateTime("2000-01-01");
                                                                        
                                    //first check when the last execution was
                                    DataTable dtLast = db.GetDataTable("SELECT TOP(1) * FROM [pe_ScheduledTaskLog] WHERE [ScheduledTaskId]='" + drCurr["Id"].ToString() + "' AND [ComputerId]='" + lsComputerIdSql + "' ORDER BY ExecutionDate DESC", true);
                                    if (dtLast.Rows.Count > 0)
                                    {                                       
                                        dtPrev = (DateTime)dtLast.Rows[0]["ExecutionDate"];
                                        drCurr["shelper_text"] = drCurr["shelper_text"]?.ToString() + "Last executiondate was:" + dtPrev.ToString();
                                    }
                                    else
                                    {
                                        drCurr["shelper_text"] = drCurr["shelper_text"]?.ToString() + "Last executiondate was: never";
                                    }
 
                                    //get next execution
                                    dtNext = qTools.GetNextScheduledTime(dtStart, liRecurringMinutes);
                                    //get last execution
                                    dtPrev = qTools.GetPreviousScheduledTime(dtNext, liRecurringMinutes);
                                    // dtNext and dtPrev come from the clsString schedule helpers.
                                    // dtPrev is derived from dtNext, so the value read from the
                                    // log does not affect validity. shelper_text is built up with
                                    // HTML line breaks.
                                    drCurr["shelper_text"] = drCurr["shelper_text"]?.ToString() + "<br />Next executiondate is :" + dtNext.ToString();


                                    writeToLogFile("setting reboot valid to false", ClueLogLevel._2_INFO);
                                    lbIsValid = false;
                                    // A classic reboot task is valid by default. It becomes
                                    // invalid only when the computer's last reboot is later than
                                    // the previous scheduled slot. An unparsable or empty reboot
                                    // time leaves it valid through the empty catch.
                                    if (drCurr["tasktype"].ToString().ToLower() == "reboot")
                                    {
                                        writeToLogFile("setting reboot valid to true", ClueLogLevel._2_INFO);
                                        lbIsValid = true;
                                        try
                                        {
                                            writeToLogFile("is " + lsRebootTime + ">" + dtPrev.ToString("yyyy-MM-ddTHH:mm:ss"), ClueLogLevel._2_INFO);
                                            // For example, if the previous slot was two days ago
                                            // and the computer rebooted yesterday, the reboot is
                                            // already done and the task is hidden.
                                            if (Convert.ToDateTime(lsRebootTime) > dtPrev)
                                            {
                                                writeToLogFile("yes, setting to false", ClueLogLevel._2_INFO);
                                                lbIsValid = false;
                                            }
                                        }
                                        catch
                                        {

                                        }


                                    }
                                    else
                                    {
                                        // A non-reboot classic task is shown only while a next run
                                        // lies in the future, and that time becomes its
                                        // valid-until date.
                                        if (dtNext > DateTime.Now)
                                        {
                                            drCurr["dhelper_validdate"] = dtNext;
                                            lbIsValid = true;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // This is a one-off task. Without a FinalDate it is shown only
                                // until ScheduleStart. With a FinalDate, which was already checked
                                // to lie in the future, it is shown after ScheduleStart until the
                                // FinalDate.
                                lbIsValid = false;
                                if (drCurr["FinalDate"] == System.DBNull.Value){
                                    if (DateTime.Now < (DateTime)drCurr["ScheduleStart"])
                                    {
                                        drCurr["dhelper_validdate"] = (DateTime)drCurr["ScheduleStart"];
                                        lbIsValid = true;
                                    }
                                }
                                else
                                {
                                    if (DateTime.Now > (DateTime)drCurr["ScheduleStart"])
                                    {
                                        drCurr["dhelper_validdate"] = (DateTime)drCurr["FinalDate"];
                                        lbIsValid = true;
                                    }
                                }
                                // This assignment replaces shelper_text rather than appending to
                                // it. The cast throws on a DBNull ScheduleStart, and the catch
                                // below then drops the task.
                                drCurr["shelper_text"] = "will execute: " + (DateTime)drCurr["ScheduleStart"];                            
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the recurrence evaluation leaves lbIsValid false, so
                            // the task is not shown.
                            writeToLogFile(ex.Message, ClueLogLevel._2_INFO);
                        }
                    }
                    if (lbIsValid)
                    {
                        if ((lbShowOnlyUnread) && (drCurr["ihelper_read"].ToString() == "1"))
                        {
                            lbIsValid = false;
                        }
                    }
                    if (lbIsValid)
                    {
                        try
                        {

    
                            // ihelper_valid=1 is the marker used later to build content rows and
                            // feedback rows for exactly these tasks.
                            drCurr["ihelper_valid"] = 1;
                            drCurr["shelper_tasktype"] = drCurr["TaskType"].ToString().ToLower();
                            writeToLogFile("scheduledrow adding: ", ClueLogLevel._2_INFO);
                            // The task becomes a pin_message row whose id is the task Id. Content
                            // rows are later linked to it through message_id.
                            DataRow drNew = dtRetMessages.NewRow();
                            drNew["id"] = drCurr["Id"].ToString();
                            drNew["ihelper_read"] = 0;
                            drNew["client_id"] = lsClientId;
                            // iNumber 99999 and order 1 set these maintenance rows apart from
                            // posted messages, which have order 10.
                            drNew["iNumber"] = 99999;
                            drNew["ihelper_order"] = 1;
                            drNew["ihelper_repeatminutes"] = 190;
                            drNew["sAuthor"] = "Maintenance";
                            drNew["dDate"] = DateTime.Now;
                            // The valid-until date computed above becomes dValid. When no branch
                            // set it, it stays DBNull.
                            drNew["dValid"] = drCurr["dhelper_validdate"];
                            drNew["iIsDraft"] = 0;
                            try
                            {
                                drNew["shelper_tasktype"] = drCurr["shelper_tasktype"].ToString().ToLower();
                            }
                            catch
                            {

                            }
                            try
                            {
                                if (drCurr["shelper_tasktype"].ToString().ToLower() == "reboot")
                                {
                                    drNew["iIsUrgent"] = 0;
                                    // The reboot title is translated through the menu.xml table. A
                                    // deploy match found below can still replace it.
                                    drNew["shelper_softwaretitle"] = clsString.TranslateItem("btnReboot", "global", lsLanguage, ref dtTMPP);
                                }
                                else
                                {
                                    drNew["iIsUrgent"] = 0;
                                }
                            }
                            catch
                            {

                            }
                            drNew["sType"] = "";
                            try
                            {
                                // sType is first cleared, then set to "maintenance" inside a try.
                                // If that assignment throws, the row keeps the empty value.
                                drNew["sType"] = "maintenance";
                            }
                            catch
                            {
                            
                            }
                            // TaskArguments is looked up as a deploy id among the client's
                            // deployments. With several matches, the title of the last one is
                            // kept, and a failed name lookup stores "".
                            foreach (DataRow drTM in dtDeploy.Select("deployid='" + drCurr["taskarguments"].ToString() + "'"))
                            {
                                String lsRelTitle = "";
                                try{
                                    lsRelTitle= qTools.GetSoftwareName(drTM["manufacturertitle"].ToString(), drTM["product"].ToString(), drTM["version"].ToString(), drTM["releasename"].ToString(), "", "", drTM["packagetypeid"].ToString(),false, ""); 
                                } catch (Exception ex) {
                                    writeToLogFile("error: " + ex.Message, ClueLogLevel._2_INFO);
                                }
                                drNew["shelper_softwaretitle"] = lsRelTitle;
                            }
                            writeToLogFile("now adding row", ClueLogLevel._2_INFO);
                            // A failure while building the row is logged, and the task is left out
                            // of pin_message. It keeps ihelper_valid=1, however, so content is
                            // still built for it below.
                            dtRetMessages.Rows.Add(drNew);
                        }
                        catch (Exception ex)
                        {
                            writeToLogFile("errorpin: " + ex.Message, ClueLogLevel._2_INFO);
                        
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error anywhere in one task's evaluation is logged, and the loop goes on
                    // with the next task.
                    writeToLogFile("error: ex." + ex.Message, ClueLogLevel._2_INFO);
                }
            }
            // This query lists the deployments of software groups linked to this profile whose
            // sObjectType starts with "scheduled". Each resulting row adds one pin_message entry.
            lsQueryScheduledTask = "select * from pe_SoftwareGroupRelation ";
            lsQueryScheduledTask += "join pe_SoftwareGroupContent on pe_SoftwareGroupContent.softwaregroup_id=pe_SoftwareGroupRelation.softwaregroup_id ";
            lsQueryScheduledTask += "join pe_DeployXML on pe_DeployXML.DeployID=pe_SoftwareGroupContent.deploy_id ";
            lsQueryScheduledTask += "join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID ";
            lsQueryScheduledTask += "join pe_Package on pe_Package.PackageID=pe_Release.PackageID ";
            lsQueryScheduledTask += "join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID ";
            lsQueryScheduledTask += "join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
            lsQueryScheduledTask += "where profile_id = '" + lsProfileIdSql + "' ";
            lsQueryScheduledTask += "and sObjectType like 'scheduled%' ";
            writeToLogFile(lsQueryScheduledTask, ClueLogLevel._2_INFO);

            DataTable dtPInfo = db.GetDataTable(lsQueryScheduledTask, true);
            foreach (DataRow drCurr in dtPInfo.Rows)
            {

                    writeToLogFile("inside profile_id " + lsProfileId,ClueLogLevel._2_INFO);
                try
                {
                    DataRow drNew = dtRetMessages.NewRow();
                    // Every profile row uses the profile id as its message id, so several
                    // software-group rows produce several pin_message rows with the same id.
                    drNew["id"] = lsProfileId;
                    drNew["ihelper_read"] = 0;
                    drNew["client_id"] = lsClientId;
                    drNew["iNumber"] = 99999;
                    drNew["ihelper_order"] = 1;
                    drNew["ihelper_repeatminutes"] = 190;
                    drNew["sAuthor"] = "Maintenance";
                    drNew["dDate"] = DateTime.Now;
                    // Profile entries are valid for three days from now.
                    drNew["dValid"] = DateTime.Now.AddDays(3);
                    drNew["iIsDraft"] = 0;
                    try
                    {
                        drNew["shelper_tasktype"] = "profile";
                    }
                    catch
                    {
                    }
                    drNew["iIsUrgent"] = 0;
                    drNew["sType"] = "";
                    try
                    {
                        drNew["sType"] = "maintenance";
                    }
                    catch
                    {

                    }
                    // Only deployments in the client's own dtDeploy can match. The title set in
                    // this loop is replaced right after by the translated "softwareupdate" text,
                    // which is what the row keeps.
                    foreach (DataRow drTM in dtDeploy.Select("deployid='" + drCurr["deployid"].ToString() + "'"))
                    {
                        String lsRelTitle = "";
                        try
                        {
                            lsRelTitle = qTools.GetSoftwareName(drTM["manufacturertitle"].ToString(), drTM["product"].ToString(), drTM["version"].ToString(), drTM["releasename"].ToString(), "", "", drTM["packagetypeid"].ToString(), false, "");
                        }
                        catch (Exception ex)
                        {
                            writeToLogFile("error: " + ex.Message, ClueLogLevel._2_INFO);
                        }
                        drNew["shelper_softwaretitle"] = lsRelTitle;
                    }
                    drNew["shelper_softwaretitle"] = clsString.TranslateItem("softwareupdate", "global", lsLanguage, ref dtTMPP);
                    dtRetMessages.Rows.Add(drNew);
                }
                catch (Exception ex)
                {
                    writeToLogFile(ex.Message, ClueLogLevel._2_INFO);
                }
            }

            // Copy puts an independent copy into the result. dtRetMessages itself is still used
            // below to filter feedback.
            dtRetMessages.TableName = "pin_message";
            dsRes.Tables.Add(dtRetMessages.Copy());

            // All message content is loaded. Only rows whose message_id appears in the finished
            // pin_message table are kept, so skipped messages bring no content.
            dtTMP = db.GetDataTable("SELECT * FROM [pin_messagecontent]", true);
            dtTMP.Columns.Add("sContentPlain", typeof(String));
            // The sContentPlain column is added before Clone, so content rows built here can carry
            // plain text.
            DataTable dtRetContent = dtTMP.Clone();
            foreach(DataRow drc in dtTMP.Rows){
                if (dsRes.Tables["pin_message"].Select("id='" + drc["message_id"].ToString() + "'").Length != 0)
                {
                    DataRow drNew = dtRetContent.NewRow();
                    foreach (DataColumn dc in dtTMP.Columns)
                    {
                        drNew[dc.ColumnName] = drc[dc.ColumnName];
                    }
                    dtRetContent.Rows.Add(drNew);
                }
            }
            li = dtSchedTask.Rows.Count;
            writeToLogFile("now scheduledtable " + li.ToString(), ClueLogLevel._2_INFO);
            // Each valid task gets two content rows, English (1033) and German (1031). They start
            // with the task name and the schedule text built earlier.
            foreach (DataRow drc in dtSchedTask.Select("ihelper_valid=1",""))
            {
                writeToLogFile("inside scheduledtable " + drc["id"].ToString(), ClueLogLevel._2_INFO);
                try
                {
                    DataRow drNew = dtRetContent.NewRow();
                    drNew["id"] = Guid.NewGuid().ToString();
                    drNew["message_id"] = drc["Id"].ToString();
                    drNew["iLanguage"] = 1033;
                    drNew["sTitle"] = drc["TaskName"].ToString();
                    drNew["sContent"] = drc["shelper_text"].ToString();
                    // If the task's arguments name a known deployment, pinboardGetDataMessage is
                    // called for the task id once per matching software row. Its last returned row
                    // overwrites the title and both content fields.
                    foreach(DataRow drDo in db.GetDataTable("SELECT * FROM [pe_Software] JOIN [pe_Package] ON [pe_Package].[SoftwareId]=[pe_Software].[SoftwareID] JOIN [pe_Release] ON [pe_Release].[PackageId]=[pe_Package].[PackageId] JOIN [pe_DeployXML] ON [pe_DeployXML].[ReleaseId]=[pe_Release].[ReleaseID] JOIN [pe_Manufacturer] ON [pe_Manufacturer].[ManufacturerID]=[pe_Software].[ManufacturerID] WHERE [pe_DeployXML].[DeployId]='" + drc["TaskArguments"].ToString().Replace("'", "''") + "'", true).Rows)
                    {
                        foreach (DataRow drCP in pinboardGetDataMessage(lsClientId, lsComputerId, drNew["message_id"].ToString(), db.ConnectionString, "english", lsApplicationPath, lsMapPath).Rows)
                        {
                            drNew["sTitle"] = drCP["sTitle"].ToString();
                            drNew["sContent"] = drCP["sContent"].ToString();
                            drNew["sContentPlain"] = drCP["sContentPlain"].ToString();
                        }
                    }
                    dtRetContent.Rows.Add(drNew);

                    // The German row repeats the same steps as the English one and only differs in
                    // language code and the language passed on.
                    drNew = dtRetContent.NewRow();
                    drNew["id"] = Guid.NewGuid().ToString();
                    drNew["message_id"] = drc["Id"].ToString();
                    drNew["iLanguage"] = 1031;
                    drNew["sTitle"] = drc["TaskName"].ToString();
                    drNew["sContent"] = drc["shelper_text"].ToString();
                    foreach (DataRow drDo in db.GetDataTable("SELECT * FROM [pe_Software] JOIN [pe_Package] ON [pe_Package].[SoftwareId]=[pe_Software].[SoftwareID] JOIN [pe_Release] ON [pe_Release].[PackageId]=[pe_Package].[PackageId] JOIN [pe_DeployXML] ON [pe_DeployXML].[ReleaseId]=[pe_Release].[ReleaseID] JOIN [pe_Manufacturer] ON [pe_Manufacturer].[ManufacturerID]=[pe_Software].[ManufacturerID] WHERE [pe_DeployXML].[DeployId]='" + drc["TaskArguments"].ToString().Replace("'", "''") + "'", true).Rows)
                    {
                        foreach (DataRow drCP in pinboardGetDataMessage(lsClientId, lsComputerId, drNew["message_id"].ToString(), db.ConnectionString, "german", lsApplicationPath, lsMapPath).Rows)
                        {
                            drNew["sTitle"] = drCP["sTitle"].ToString();
                            drNew["sContent"] = drCP["sContent"].ToString();
                            drNew["sContentPlain"] = drCP["sContentPlain"].ToString();
                        }
                    }
                    dtRetContent.Rows.Add(drNew);
                }
                catch (Exception ex)
                {
                    // A failure for one task drops its remaining content rows, for example the
                    // German row after the English one was added.
                    writeToLogFile("error: ex " + ex.Message, ClueLogLevel._2_INFO);
                }
            }
            // This is the same profile query as before, run again. For each resulting row, the
            // content returned by pinboardGetDataMessage for the profile id is added in English
            // and German.
            lsQueryScheduledTask = "select * from pe_SoftwareGroupRelation ";
            lsQueryScheduledTask += "join pe_SoftwareGroupContent on pe_SoftwareGroupContent.softwaregroup_id=pe_SoftwareGroupRelation.softwaregroup_id ";
            lsQueryScheduledTask += "join pe_DeployXML on pe_DeployXML.DeployID=pe_SoftwareGroupContent.deploy_id ";
            lsQueryScheduledTask += "join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID ";
            lsQueryScheduledTask += "join pe_Package on pe_Package.PackageID=pe_Release.PackageID ";
            lsQueryScheduledTask += "join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID ";
            lsQueryScheduledTask += "join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
            lsQueryScheduledTask += "where profile_id = '" + lsProfileIdSql + "' ";
            lsQueryScheduledTask += "and sObjectType like 'scheduled%' ";
            writeToLogFile(lsQueryScheduledTask, ClueLogLevel._2_INFO);
            DataTable dtPInfoACD = db.GetDataTable(lsQueryScheduledTask, true);
            foreach (DataRow drCurr in dtPInfoACD.Rows)
            {
                writeToLogFile("inside profile_id " + lsProfileId, ClueLogLevel._2_INFO);
                // Each call returns zero or more rows, and every returned row becomes a content
                // row linked through message_id to the profile entry.
                foreach (DataRow drCP in pinboardGetDataMessage(lsClientId, lsComputerId, lsProfileId, db.ConnectionString, "english", lsApplicationPath, lsMapPath).Rows)
                {
                    DataRow drNew = dtRetContent.NewRow();
                    drNew["id"] = Guid.NewGuid().ToString();
                    drNew["message_id"] = lsProfileId;
                    drNew["iLanguage"] = 1033;
                    drNew["sTitle"] = drCP["sTitle"].ToString();
                    drNew["sContent"] = drCP["sContent"].ToString();
                    drNew["sContentPlain"] = drCP["sContentPlain"].ToString();
                    dtRetContent.Rows.Add(drNew);
                }
                foreach (DataRow drCP in pinboardGetDataMessage(lsClientId, lsComputerId, lsProfileId, db.ConnectionString, "german", lsApplicationPath, lsMapPath).Rows)
                {
                    DataRow drNew = dtRetContent.NewRow();
                    drNew["id"] = Guid.NewGuid().ToString();
                    drNew["message_id"] = lsProfileId;
                    drNew["iLanguage"] = 1031;
                    drNew["sTitle"] = drCP["sTitle"].ToString();
                    drNew["sContent"] = drCP["sContent"].ToString();
                    drNew["sContentPlain"] = drCP["sContentPlain"].ToString();
                    dtRetContent.Rows.Add(drNew);
                }
            }
            dtRetContent.TableName = "pin_messagecontent";
            // A blank or DBNull sContentPlain falls back to sContent, so every content row has
            // plain text, possibly still containing markup.
            foreach (DataRow dr in dtRetContent.Rows)
            {
                if (dr["sContentPlain"].ToString() == "")
                {
                    dr["sContentPlain"] = dr["sContent"].ToString();

                }
            }
            dsRes.Tables.Add(dtRetContent.Copy());

            // The pin_settings table holds name/value pairs, here only the client id.
            var dtHelper = new DataTable();
            dtHelper.Columns.Add("sName", typeof(String));
            dtHelper.Columns.Add("sValue", typeof(String));

            DataRow drNewH = dtHelper.NewRow();
            drNewH["sName"] = "clientid";
            drNewH["sValue"] = lsClientId;
            dtHelper.Rows.Add(drNewH);

            dtHelper.TableName = "pin_settings";
            dsRes.Tables.Add(dtHelper.Copy());

            // The feedback table uses dtFeedback's schema, filled from two sources: valid tasks
            // first, then real feedback rows.
            dtHelper = dtFeedback.Clone();
            try
            {
                // Each valid task's pin_message row is copied by the feedback columns' names. If a
                // feedback column is missing from pin_message, the indexer throws and the catch
                // ends this whole loop, including the tasks not yet copied.
                foreach (DataRow drNRT in dtSchedTask.Select("ihelper_valid=1", "")) {
                foreach (DataRow drMes in dtRetMessages.Select("id='" + drNRT["id"].ToString() + "'"))
                {
                    DataRow drNew = dtHelper.NewRow();
                    foreach (DataColumn dc in dtHelper.Columns)
                    {
                        drNew[dc.ColumnName] = drMes[dc.ColumnName];
                    }
                    dtHelper.Rows.Add(drNew);
                }
                }
            }
            catch
            {
            }
            // Real feedback of this computer is kept only for messages that are in the result. A
            // message id that appears more than once in pin_message copies the feedback row once
            // per match.
            foreach (DataRow drMes in dtFeedback.Rows)
            {
                foreach (DataRow drRes in dtRetMessages.Select("id='" + drMes["message_id"].ToString() + "'"))
                {
                    DataRow drNew = dtHelper.NewRow();
                    foreach (DataColumn dc in dtHelper.Columns)
                    {
                        drNew[dc.ColumnName] = drMes[dc.ColumnName];
                    }
                    dtHelper.Rows.Add(drNew);
                }
            }
            dtHelper.TableName = "pin_messagefeedback";
            dsRes.Tables.Add(dtHelper.Copy());
  
            String lsTMP = "messages is ";
            li = dsRes.Tables["pin_message"].Rows.Count;
            writeToLogFile(lsTMP + li.ToString(), ClueLogLevel._2_INFO);
            writeToLogFile("finishing pinboardgetdatapersonalitems", ClueLogLevel._2_INFO);

            qTools = null;
            // The isolation level is set back before the connection is closed. The dataset stays
            // usable afterwards because it holds copies of the data.
            db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            db.Connected = false;
            db = null;
            return dsRes;
        }
    }
}
