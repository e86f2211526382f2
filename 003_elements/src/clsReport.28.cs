/*
 * Builds report tables for a web UI: robot test computers with a computed status and HTML image
 * markup, the open or released update lists for all computers or for one computer, and the
 * distinct request owner addresses for a client. Each public method loads data through clsDB with
 * SQL built by string concatenation, then adds helper columns (prefixed shelper_, bhelper_ or
 * simage_) and fills them row by row in memory. Lookups against preloaded tables use
 * DataTable.Select filters. Caller-supplied ids and texts placed in executed SQL go through
 * EscapeSqlLiteral. Many steps sit in empty catch blocks, so a failing step leaves values from
 * earlier steps in place.
 */
using System;
using System.Linq;
using System.Data;
using WelraNex;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using System.Data.SqlTypes;
using System.Web.Configuration;
using System.Security.Cryptography;
using System.IO;
using System.Web.Script.Serialization;
using System.Dynamic;


namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' literal, for example
        /// O'Hara becomes O''Hara; a null input gives null back, which string concatenation then
        /// treats as empty.
        /// </summary>
        private static string EscapeSqlLiteral(string lsValue)
        {
            return lsValue?.Replace("'", "''");
        }

        /// <summary>
        /// Checks whether a name can be used as a single path segment. Null is rejected, "." and
        /// ".." are rejected, and any character from Path.GetInvalidFileNameChars rejects it, so
        /// "abc.png" passes while a name containing a backslash fails.
        /// </summary>
        private static bool IsSingleFolderName(string lsName)
        {
            if (lsName == null)
            {
                return false;
            }
            // An empty name passes, so GetRobotFreePCs may then build a screenshot path with an
            // empty client folder segment.
            if (lsName == "")
            {
                return true;
            }
            return lsName != "." && lsName != ".." && lsName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Lists computers scheduled under one fixed profile OS base id, gives each a status text
        /// and image markup, and returns a copy sorted by name. With lbIncludeBusy false, the SQL
        /// already keeps only idle, recently pinged rows, and the final copy keeps only rows whose
        /// status is still "ready". With it true, every non-deleted row is returned whatever its
        /// status. An empty lsClientId drops the client filter from the main query.
        /// </summary>
        public DataTable GetRobotFreePCs(string lsClientId, ref clsDB lcDB, string lsURL, string lsApplicationPath, string lsMapPath, string lsRemoteTools, bool lbIncludeBusy)
        {

            DataTable loDataTable = new DataTable();

            DataTable loDataTableDeliveries = new DataTable();
            // Preloaded delivery catalogue, looked up later by deployid to get releaseid plus
            // manufacturertitle, product, version and releasename for the status text.
            loDataTableDeliveries = lcDB.GetDataTable("SELECT * FROM [pe_Software] join [pe_Package] on pe_package.softwareid=pe_software.softwareid join pe_release on pe_release.packageid=pe_package.packageid join pe_deployxml on pe_deployxml.releaseid=pe_release.releaseid join pe_manufacturer on pe_manufacturer.manufacturerid=pe_software.manufacturerid", true);

            DataTable loScheduleDataTable = new DataTable();
            // Active schedules with their optional backup/restore task, matched later by host_id;
            // only the first match decides between the backup and restore texts.
            loScheduleDataTable = lcDB.GetDataTable("SELECT * FROM [pe_Schedule] LEFT OUTER JOIN [pe_TaskBackupRestore] on pe_TaskBackupRestore.Id=pe_Schedule.task_id  WHERE [iActive]=1", true);

            DataTable loAssignmentDataTable = new DataTable();
            // Manual assignments, matched later by computerid; they only affect rows whose status
            // is still "ready".
            loAssignmentDataTable = lcDB.GetDataTable("SELECT * FROM [pe_Assignment]", true);

            DataTable loRReservationDataTable = new DataTable();
            // Reservations, matched later by computerid; only the first row per computer is
            // checked against the current time.
            loRReservationDataTable = lcDB.GetDataTable("SELECT * FROM [pe_robotreservation]", true);

            DataTable loBackupTaskDataTable = new DataTable();
            // Backup tasks created within the last five minutes and not yet finished; a matching
            // computer gets "backup in progress".
            loBackupTaskDataTable = lcDB.GetDataTable("select * from pe_taskbackuprestore where DATEADD(MINUTE,5,CreatedDate)>GETDATE() and finisheddate is null", true);

            DataTable loRebootTaskDataTable = new DataTable();
            // Reboot tasks in the same five-minute, unfinished window, restricted to the two
            // listed rebootid values.
            loRebootTaskDataTable = lcDB.GetDataTable("select * from pe_taskreboot where DATEADD(MINUTE,5,CreatedDate)>GETDATE() and finisheddate is null and (rebootid='00000000-0000-0000-0000-000000000000' or rebootid='00000000-0000-0000-0000-000000000001')", true);

            DataTable loDataTableOS = new DataTable();
            loDataTableOS = lcDB.GetDataTable("SELECT * FROM [pe_OS]", true);

            string lsInternalRestoreScriptDeployId = "";
            // Reads the client's configured internal restore script deploy id. If several
            // configuration rows match, the last one wins; if none match, the id stays "" and the
            // restore-script condition in the busy filter is left out.
            DataTable loRestoreScriptRows = lcDB.GetDataTable("select * from pe_configuration join pe_profile on pe_profile.profile_id=pe_configuration.profile_id where pe_profile.osbase_id='9860c005-68cb-4332-a23a-62bd823f2f50' and pe_configuration.sName='internalrestorescript' and pe_profile.client_id='" + EscapeSqlLiteral(lsClientId) + "'", true);
            foreach (DataRow lrConfigurationDataRow in loRestoreScriptRows.Rows)
            {
                lsInternalRestoreScriptDeployId = lrConfigurationDataRow["sValue"].ToString();
            }

            DataTable loPendingInternalRestoreScriptDataTable = lcDB.GetDataTable("select * from pe_TaskScript where DeployId='"+ EscapeSqlLiteral(lsInternalRestoreScriptDeployId) + "' and (starteddate<dateadd(hour,-1,getdate()) or starteddate is null) and finisheddate is null", true);

            // Each sub-select uses top(1). Only sLastAction is ordered (newest dCreateDate first);
            // the others take whatever row the server returns first. Because of the schedule join,
            // a computer with several matching schedules appears once per schedule.
            string lsSQL = "";
            lsSQL = "SELECT *, ";
            lsSQL = lsSQL + "(select top(1) pe_robottest.test_id from pe_robottest where pe_robottest.computer_id = trc_Computer.id and pe_robottest.dEndDate is null) [test_id], ";
            lsSQL = lsSQL + "(select top(1) pe_robottest.[deploy_id] from pe_robottest where pe_robottest.computer_id = trc_Computer.id and pe_robottest.dEndDate is null) [deploy_id],  ";
            lsSQL = lsSQL + "(select top(1) sAction from pe_robotaction where pe_robotaction.computer_id=trc_Computer.id and dEndDate is null) [sAction], ";
            lsSQL = lsSQL + "(select top(1) sAction from pe_robotaction where pe_robotaction.computer_id=trc_Computer.id order by pe_robotaction.dCreateDate desc) [sLastAction], ";
            lsSQL = lsSQL + "(select top(1) value from trc_ComputerMeta where trc_ComputerMeta.computerid=trc_Computer.id and [name]='wirelessstate') [wirelessstate], ";
            lsSQL = lsSQL + "(select top(1) value from trc_ComputerMeta where trc_ComputerMeta.computerid=trc_Computer.id and [name]='donotdisturb') [donotdisturb] ";
            lsSQL = lsSQL + "FROM [trc_Computer] ";
            lsSQL = lsSQL + "JOIN [pe_schedule] ON [pe_schedule].[host_id]=[trc_Computer].[Id] ";
            lsSQL = lsSQL + "JOIN [pe_profile] on [pe_profile].[profile_id]=[pe_schedule].[profile_id] ";
            lsSQL = lsSQL + "WHERE [pe_profile].[osbase_id] = '9860c005-68cb-4332-a23a-62bd823f2f50' ";

            // A null client id also passes this test, and EscapeSqlLiteral(null) concatenates as
            // nothing, which gives [clientid]=''.
            if (lsClientId != "")
            {
                lsSQL = lsSQL + "AND [clientid]='" + EscapeSqlLiteral(lsClientId) + "' ";
            }
            // Busy filter: no open robot action, a ping within the last five minutes, iActive<>1
            // and, when a restore deploy id is known, no restore script task for this computer
            // that is unstarted or started over an hour ago and still unfinished.
            if (lbIncludeBusy == false)
            {
                lsSQL = lsSQL + "AND (select top(1) test_id from pe_robotaction where pe_robotaction.computer_id=trc_Computer.id and dEndDate is null) is null ";
                lsSQL = lsSQL + "AND trc_Computer.LastPingDate > DATEADD(mi,-5, getdate()) ";
                lsSQL = lsSQL + "AND iActive<>1 ";
                if (lsInternalRestoreScriptDeployId != "")
                {
                    lsSQL = lsSQL + "AND (select top(1) [id] from pe_TaskScript where DeployId='" + EscapeSqlLiteral(lsInternalRestoreScriptDeployId) + "' and (starteddate<dateadd(hour,-1,getdate()) or starteddate is null) and finisheddate is null and [computerid]=trc_Computer.id) is null ";
                }
            }
            // Rows marked deleted are removed in both modes; a NULL deleted counts as not deleted.
            lsSQL += "AND ([deleted] is null or [deleted]=0) ";
            ClueLog.log(lsSQL, ClueLogLevel._2_INFO);
            loDataTable = lcDB.GetDataTable(lsSQL, true);

            // Helper columns are added after loading, so they start as DBNull for every row; all
            // of them are strings except bhelper_remoteimgvisible.
            loDataTable.Columns.Add("status");
            loDataTable.Columns.Add("simage_status");
            loDataTable.Columns.Add("shelper_remotetooltip");
            loDataTable.Columns.Add("shelper_remoteimage");
            loDataTable.Columns.Add("bhelper_remoteimgvisible", typeof(bool));
            loDataTable.Columns.Add("simage_online");
            loDataTable.Columns.Add("simage_os");
            loDataTable.Columns.Add("release_id");
            clsString lcString= new clsString();
            // Status is decided by successive steps in which later ones overwrite earlier ones:
            // open test, active schedule, backup task, reboot task, the test's action text, then
            // assignment and reservation (only while still "ready"), and finally "off" for offline
            // rows. For example, a computer with an open test and a pending reboot ends up with
            // the action text, because the test step runs after the reboot step.
            foreach (DataRow lrDataRow in loDataTable.Rows)
            {
                // Only the exact string "true" sets the wireless flag; NULL, other text or a
                // missing column leave it false.
                bool lbWirelessState = false;
                try
                {
                    if(lrDataRow["wirelessstate"].ToString()=="true")
                    {
                        lbWirelessState= true;
                    }
                }catch
                {
                }
                lrDataRow["simage_status"] = "~/Content/images/transparent.png";
                // The powered-off image is the default. It stays in place when lastpingdate is
                // NULL, because the DateTime cast then throws before the replacement is assigned.
                lrDataRow["simage_online"] = "<img src='"+lsApplicationPath+ "/Content/images/power_off.svg' style='width: 22px; height: 22px;' />";
                try {
                    // The image file name comes from clsString.GetImageForOnline. The later checks
                    // look for "_off" or "_dead" in this markup, so those substrings are what mark
                    // a computer as offline.
                    lrDataRow["simage_online"] = "<img src='" + lsApplicationPath + "/Content/images/" + lcString.GetImageForOnline((DateTime)lrDataRow["lastpingdate"], 10, 90, lbWirelessState, lrDataRow["donotdisturb"].ToString(), "") + "'  style='width: 22px; height: 22px;' />";
                }
                catch { }
                lrDataRow["bhelper_remoteimgvisible"] = false;
                string lsURL2 = "";

                
                try {
                    lrDataRow["bhelper_remoteimgvisible"] = true;
                    // The link encodes the alias from lsURL, a fixed all-f id and lsRemoteTools
                    // separated by '|', followed by a placeholder software name and the computer
                    // id, behind a custom URL scheme.
                    lsURL2 = "alias=|||" + lsURL + "|ffffffff-ffff-ffff-ffff-ffffffffffff|" + lsRemoteTools + "&softwarename=xxx&computerid=" + lrDataRow["Id"].ToString() + "";
                    lrDataRow["shelper_remotetext"]= "<a href=\"fentatiardp://" + lsURL2 + "\"><img src=\"" + lsApplicationPath + "/Content/images/monitor.svg\" /></a>";
                }
                catch { }

                try
                {
                    // Every row starts as "ready"; the final filter later depends on this exact
                    // lower-case text.
                    lrDataRow["status"] = "ready";
                    if (lrDataRow["test_id"].ToString() != "" && lrDataRow["status"].ToString()=="ready")
                    {
                        // With an open test, the text of each matching delivery is appended, for
                        // example "initializing <manufacturer> <product> <version> (<release>)";
                        // release_id keeps the last match.
                        lrDataRow["status"] = "initializing";
                        foreach (DataRow lrDataRowDelivery in loDataTableDeliveries.Select("deployid='" + lrDataRow["deploy_id"].ToString() + "'"))
                        {
                            lrDataRow["release_id"] = lrDataRowDelivery["releaseid"].ToString();
                            lrDataRow["status"] = lrDataRow["status"]?.ToString() + " " + lrDataRowDelivery["manufacturertitle"].ToString() + " " + lrDataRowDelivery["product"].ToString() + " " + lrDataRowDelivery["version"].ToString() + " (" + lrDataRowDelivery["releasename"].ToString() + ")";
                        }
                        lrDataRow["simage_status"] = "~/Content/images/ajax-loader.gif";
                    }

                    //Preparing...
                    try
                    {
                        // Any active schedule for this host switches the status to "preparing" and
                        // shows the spinner, even if a later step replaces the text.
                        DataRow[] loDt = loScheduleDataTable.Select("host_id='" + lrDataRow["id"].ToString() + "'");
                        if (loDt.Length > 0)
                        {
                            lrDataRow["status"] = "preparing";
                            
                            try
                            {
                                // The first schedule's task_id is compared in upper case with a
                                // fixed id; a match means a backup is running and shows the backup
                                // TV image.
                                if (loDt[0]["task_id"].ToString().ToUpper()== "298B5BCE-219F-4181-A9B9-83F47E10F942")
                                {
                                    lrDataRow["status"] = "backup in progress";
                                    lrDataRow["shelper_remoteimage"] = "<img src=\"" + lsApplicationPath + "/Content/images/tvbackup.png\" width=\"76\" height=\"42\" /></a>";
                                }
                                else
                                {
                                    try
                                    {
                                        // Otherwise, a joined task whose type is "backup", in any
                                        // letter case, produces "restore in progress" with the
                                        // restore TV image.
                                        if (loDt[0]["type"].ToString().ToLower() == "backup")
                                        {
                                            lrDataRow["status"] = "restore in progress";
                                            lrDataRow["shelper_remoteimage"] = "<img src=\"" + lsApplicationPath + "/Content/images/tvrestore.png\" width=\"76\" height=\"42\" /></a>";
                                        }
                                        
                                    }
                                    catch { }
                                }
                                    

                            }
                            catch { }
                            lrDataRow["simage_status"] = "~/Content/images/ajax-loader.gif";
                        }
                    }
                    catch { }

                    //Backup...
                    try
                    {
                        // A recent unfinished backup task overrides "preparing" or "restore in
                        // progress" but does not change simage_status.
                        DataRow[] loDt = loBackupTaskDataTable.Select("computerid='" + lrDataRow["id"].ToString() + "'");
                        if (loDt.Length > 0)
                        {
                            lrDataRow["status"] = "backup in progress";
                            
                                lrDataRow["shelper_remoteimage"] = "<img src=\"" + lsApplicationPath + "/Content/images/tvbackup.png\" width=\"76\" height=\"42\" /></a>";
                        }
                    }
                    catch { }
                    //Reboot...
                    try
                    {
                        // A recent reboot task overrides the texts set above and shows the busy TV
                        // image.
                        DataRow[] loDt = loRebootTaskDataTable.Select("computerid='" + lrDataRow["id"].ToString() + "'");
                        if (loDt.Length > 0)
                        {
                            lrDataRow["status"] = "reboot in progress";
                            lrDataRow["shelper_remoteimage"] = "<img src=\"" + lsApplicationPath + "/Content/images/tvbusy.png\" width=\"76\" height=\"42\" /></a>";
                        }
                    }
                    catch { }


                    // For an open test, the status is rebuilt as the open action text plus " for "
                    // plus each delivery's description, for example "<action> for <manufacturer>
                    // <product> <version> (<release>)". This replaces any backup or reboot text.
                    if (lrDataRow["test_id"].ToString() != "")
                    {
                        lrDataRow["status"] = lrDataRow["sAction"].ToString()+" for ";
                        foreach (DataRow lrDataRowDelivery in loDataTableDeliveries.Select("deployid='" + lrDataRow["deploy_id"].ToString() + "'"))
                        {
                            lrDataRow["release_id"] = lrDataRowDelivery["releaseid"].ToString();
                            lrDataRow["status"] = lrDataRow["status"]?.ToString()+lrDataRowDelivery["manufacturertitle"].ToString() + " " + lrDataRowDelivery["product"].ToString() + " " + lrDataRowDelivery["version"].ToString() + " (" + lrDataRowDelivery["releasename"].ToString() + ")";
                        }
                        lrDataRow["simage_status"] = "~/Content/images/ajax-loader.gif";
                    }
                    // Only rows still "ready" are checked. Each matching delivery replaces the
                    // status, so the last one wins. The spinner is set for every assignment, even
                    // when no delivery matches and the status therefore stays "ready".
                    if (lrDataRow["status"].ToString() == "ready")
                    {
                        foreach (DataRow lrDataRowAssignment in loAssignmentDataTable.Select("computerid='" + lrDataRow["id"].ToString() + "'"))
                        {
                            foreach (DataRow lrDataRowDelivery in loDataTableDeliveries.Select("deployid='" + lrDataRowAssignment["deployid"].ToString() + "'"))
                            {
                                lrDataRow["release_id"] = lrDataRowDelivery["releaseid"].ToString();
                                lrDataRow["status"] ="Manual testing for "+lrDataRowDelivery["manufacturertitle"].ToString() + " " + lrDataRowDelivery["product"].ToString() + " " + lrDataRowDelivery["version"].ToString() + " (" + lrDataRowDelivery["releasename"].ToString() + ")";
                            }
                            lrDataRow["simage_status"] = "~/Content/images/ajax-loader.gif";
                        }
                    }

                    if (lrDataRow["status"].ToString() == "ready")
                    {
                        // Only the first reservation row is used. A missing or NULL date keeps the
                        // default of now plus 200 years, so the window test fails.
                        DataRow[] loReservationsRow = loRReservationDataTable.Select("computerid='"+lrDataRow["id"].ToString()+"'");
                        if(loReservationsRow.Length>0)
                        {
                            DateTime ldDateFrom = DateTime.Now.AddYears(200);
                            DateTime ldDateTo = DateTime.Now.AddYears(200);
                            try
                            {
                                ldDateFrom = (DateTime)loReservationsRow[0]["DateFrom"];
                            }catch { }
                            try
                            {
                                ldDateTo = (DateTime)loReservationsRow[0]["DateTo"];
                            }
                            catch { }

                            // The window bounds are exclusive. Example: DateFrom yesterday and
                            // DateTo tomorrow gives "reserved"; DateFrom NULL makes now > now+200y
                            // false, so the row stays "ready".
                            if (DateTime.Now >ldDateFrom && DateTime.Now <ldDateTo)
                            {
                                lrDataRow["simage_status"] = "~/Content/images/transparent.png";
                                lrDataRow["status"] = "reserved";
                            }
                        }
                    }
                    try
                    {
                        // The screenshot path is only probed when both the client id and
                        // "<id>.png" pass IsSingleFolderName. The file lives in the client's
                        // screenshot folder under lsMapPath.
                        if (IsSingleFolderName(lsClientId) && IsSingleFolderName(lrDataRow["id"].ToString() + ".png") && System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\"+lsClientId+ "\\screenshot\\" + lrDataRow["id"].ToString() + ".png") )
                        {
                            // The default is one year back, so a failed LastWriteTime read counts
                            // as a stale screenshot.
                            DateTime LastWrite = DateTime.Now.AddYears(-1);
                            FileInfo currentFileNameFileInfo = new FileInfo(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\screenshot\\" + lrDataRow["id"].ToString() + ".png");
                            try { LastWrite = currentFileNameFileInfo.LastWriteTime; } catch { }
                            // A screenshot written within the last five minutes is shown as a
                            // large tooltip and a small thumbnail. A fresh Guid in the query
                            // string makes each render request the file again.
                            if (LastWrite.AddMinutes(5) >DateTime.Now)
                            {
                                lrDataRow["shelper_remotetooltip"] = "<img src=\"" + lsApplicationPath + "/FentatiaData/Clients/" + lsClientId + "/screenshot/" + lrDataRow["id"].ToString() + ".png?guid="+Guid.NewGuid().ToString ()+ "\" width=\"320\" height=\"200\" /><br />"+LastWrite.ToString ("yyy-MM-dd HH:mm:ss");
                                lrDataRow["shelper_remoteimage"] = "<img src=\"" + lsApplicationPath + "/FentatiaData/Clients/" + lsClientId + "/screenshot/" + lrDataRow["id"].ToString() + ".png?guid=" + Guid.NewGuid().ToString() + "\" width=\"76\" height=\"42\" />";
                            }
                            else
                            {
                                lrDataRow["shelper_remotetooltip"] = "<img src=\"" + lsApplicationPath + "/Content/images/tvbusy.gif\" width=\"320\" height=\"200\" />";
                                lrDataRow["shelper_remoteimage"] = "<img src=\"" + lsApplicationPath + "/Content/images/tvbusy.gif\" width=\"76\" height=\"42\" />";

                            }
                        }
                        else
                        {
                            // Without a screenshot only the tooltip is set, so a backup, restore
                            // or reboot thumbnail chosen earlier is kept.
                            lrDataRow["shelper_remotetooltip"] = "<img src=\"" + lsApplicationPath + "/Content/images/tvbusy.gif\" width=\"320\" height=\"200\" />";
                        }

                    }
                    catch { }

		                    //get tv symbol
                            try
                            {
                                // An offline machine gets the black TV image and no tooltip,
                                // unless its status mentions restore or backup; in that case the
                                // task image stays.
                                if (lrDataRow["simage_online"].ToString().Contains("_off") && lrDataRow["status"].ToString().ToLower().Contains("restore")== false && lrDataRow["status"].ToString().ToLower().Contains("backup") == false)
                                {
                                    lrDataRow["shelper_remotetooltip"] ="";
                                    lrDataRow["shelper_remoteimage"] = "<img src=\"" + lsApplicationPath + "/Content/images/tvblack.png\" width=\"76\" height=\"42\" /></a>";
                                }
                            }
                            catch { }


                    try
                    {
                        // The raw OperatingSystem, Architecture and ExactOS fields are mapped by
                        // clsString.GetRealOS and then matched on oslongtitle. The last match sets
                        // the icon os_<os_id>_16.png, and no match leaves a transparent image.
                        string lsOS = clsString.GetRealOS(lrDataRow["OperatingSystem"].ToString(), "", lrDataRow["Architecture"].ToString(), lrDataRow["ExactOS"].ToString(),  loDataTableOS);
                        string lsOSImage = "transparent.png";
                        foreach (DataRow lrDataRowOS in loDataTableOS.Select("oslongtitle='" + lsOS + "'"))
                        {
                            lsOSImage = "os_" + lrDataRowOS["os_id"].ToString() + "_16.png";
                        }
                        lrDataRow["simage_os"] = "<img src=\"" + lsApplicationPath + "/Content/images/" + lsOSImage + "\" />";
                    }
                    catch { }

                    try
                    {
                        // Any offline or dead online image forces the status to "off", overriding
                        // every earlier status; in the default mode the final filter then drops
                        // the row.
                        if (lrDataRow["simage_online"].ToString().Contains("_off") || lrDataRow["simage_online"].ToString().Contains("_dead"))
                        {
                            lrDataRow["simage_status"] = "~/Content/images/transparent.png";
                            lrDataRow["status"] = "off";
                        }
                    }
                    catch {}




                }
                catch { }
            }

            //Alpha sorting, only free robots unless busy ones are included
            lcString = null;
            // Clone copies only the schema. Rows are copied column by column in name order, for
            // example rows "b" (ready) and "a" (off) return only "b" when busy rows are excluded,
            // and "a" then "b" when they are included.
            DataTable loDataTableNew = loDataTable.Clone();
            foreach (DataRow agent in loDataTable.Select("", "name asc"))
            {
                DataRow loDataRow = loDataTableNew.NewRow();
                foreach (DataColumn column in loDataTable.Columns)
                {
                    loDataRow[column.ColumnName] = agent[column.ColumnName];
                }
                if (lbIncludeBusy == false)
                {
                    if (loDataRow["status"].ToString() == "ready")
                    {
                        loDataTableNew.Rows.Add(loDataRow);
                    }
                }
                else
                {
                    loDataTableNew.Rows.Add(loDataRow);
                }
            }

            return loDataTableNew;
        }


        /// <summary>
        /// Returns every computer/update pair not yet installed, across all computers and not
        /// filtered by client. bhelper_valid is true when the update is released (action '1') in
        /// the computer's patch group or, for a computer without a group, in the group whose id
        /// equals lsClientId. shelper_image holds just an image name, not markup.
        /// </summary>
        public DataTable GetDeliveriesPatchesAll(ref clsDB lcDB, string lsClientId)
        {
            writeToLogFileX("GetDeliveriesPatchesAll lsClientId " + lsClientId, ClueLogLevel._2_INFO);

            // The isolation level is issued as a separate command, so it only affects the queries
            // below if clsDB runs them on the same session.
            lcDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsSQL = "";

            lsSQL = lsSQL + "SELECT trc_wu_computerUpdates.Id, trc_wu_computerUpdates.UpdateId, trc_wu_ComputerUpdates.ComputerID, ";
            lsSQL = lsSQL + "trc_wu_ComputerUpdates.InstallAllow, trc_wu_ComputerUpdates.IsInstalled, trc_wu_Update.*, ";
            lsSQL = lsSQL + "(select top(1) [name] from trc_wu_Category join trc_wu_UpdateCategory on trc_wu_Category.Id=trc_wu_UpdateCategory.CategoryID where UpdateID=trc_wu_Update.ID) [Category], ";
            // This takes one patch group membership for the computer; NULL becomes "" and triggers
            // the client id fallback below.
            lsSQL = lsSQL + "(SELECT TOP(1) [PatchGroupId] FROM [trc_wu_UpdatePatchGroupMembers] WHERE [MemberId]=[ComputerId]) [patchgroupid] ";
            lsSQL = lsSQL + "FROM [trc_wu_Update] ";
            lsSQL = lsSQL + "JOIN [trc_wu_ComputerUpdates] ON [trc_wu_ComputerUpdates].[UpdateId]=[trc_wu_Update].[Id] ";
            // Rows whose IsInstalled is NULL are also excluded, because a comparison with NULL is
            // never true.
            lsSQL = lsSQL + "WHERE [IsInstalled]<>'1' ";

            DataTable loDataTable = lcDB.GetDataTable(lsSQL, true);
            loDataTable.Columns.Add("bhelper_valid", typeof(bool));
            loDataTable.Columns.Add("shelper_image", typeof(string));

            DataTable loPatchGroupsDataTable = new DataTable();
            // Released content is loaded once and filtered in memory for each row instead of being
            // queried per update.
            loPatchGroupsDataTable = lcDB.GetDataTable("SELECT * FROM [trc_wu_UpdatePatchGroupContent] WHERE [action]='1'", true);

            foreach (DataRow lrDataRow in loDataTable.Rows)
            {
                lrDataRow["bhelper_valid"] = false;
                // Example: a computer with no group and lsClientId "C1" is valid for update X only
                // if a content row has UpdateId X and patchgroupid "C1".
                if (lrDataRow["patchgroupid"].ToString() == "")
                {
                    if (loPatchGroupsDataTable.Select("UpdateId='" + EscapeSqlLiteral(lrDataRow["UpdateId"]?.ToString()) + "' AND [patchgroupid]='" + EscapeSqlLiteral(lsClientId) + "'").Length > 0)
                    {
                        lrDataRow["bhelper_valid"] = true;
                    }

                }
                else
                {
                    if (loPatchGroupsDataTable.Select("UpdateId='" + lrDataRow["UpdateId"]?.ToString() + "' AND [patchgroupid]='" + lrDataRow["patchgroupid"].ToString() + "'").Length > 0)
                    {
                        lrDataRow["bhelper_valid"] = true;
                    }

                }

                try
                {
                    // If the image lookup throws, for example on a missing column, shelper_image
                    // stays DBNull.
                    lrDataRow["shelper_image"] = clsString.GetImageForPatch(lrDataRow["type"].ToString(), lrDataRow["MsrcSeverity"].ToString(), lrDataRow["category"].ToString(), lrDataRow["title"].ToString());
                }
                catch { }
            }
            writeToLogFileX("GetDeliveriesPatchesAll loDataTable " + loDataTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            return loDataTable;
        }

        /// <summary>
        /// Finds the computer's client and patch group and returns a display table. Any
        /// trc_rawAppGet row for the computer selects the "linux" branch, which lists application
        /// versions; otherwise the Windows update list is built with filters. An unknown computer
        /// (no clientid) returns an empty table without columns. lsCategory "" or "(all)" means no
        /// category filter; liIsInstalled 1 and 2 keep installed or not installed updates;
        /// liFilterReleased 1 and 2 keep released or not released updates; lbFastMode skips the
        /// category, size, KB, image and status work.
        /// </summary>
        public DataTable GetDeliveriesPatches(string lsComputerId, ref clsDB lcDB, string lsCategory, int liIsInstalled, string lsSearchTitle, int liFilterReleased, string lsApplicationPath, bool lbFastMode)
        {


            writeToLogFileX("getdeliveriespatches computerid " + lsComputerId, ClueLogLevel._2_INFO);
            //Find Group
            string lsClientId = "";

            DataTable loDataTablePatchGroupMembers0 = lcDB.GetDataTable("SELECT * FROM trc_Computer where id='" + EscapeSqlLiteral(lsComputerId) + "'", true);
            // If several rows were returned, the last one's clientid would win; the loop leaves ""
            // when the id is unknown.
            foreach (DataRow lrDataRowPatchGroupMember in loDataTablePatchGroupMembers0.Rows)
            {
                lsClientId = lrDataRowPatchGroupMember["clientid"].ToString();
            }
            writeToLogFileX("getdeliveriespatches clientid " + lsClientId, ClueLogLevel._2_INFO);

            string lsPatchGroupId = "";
            DataTable loDataTablePatchGroupMembers = lcDB.GetDataTable("SELECT * FROM [trc_wu_UpdatePatchGroupMembers] WHERE [MemberId]='" + EscapeSqlLiteral(lsComputerId) + "'", true);
            foreach (DataRow lrDataRowPatchGroupMember in loDataTablePatchGroupMembers.Rows)
            {
                lsPatchGroupId = lrDataRowPatchGroupMember["PatchGroupId"].ToString();
            }
            writeToLogFileX("getdeliveriespatches patchgroup " + lsPatchGroupId, ClueLogLevel._2_INFO);

            lcDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            DataTable loDataTableReturn = new DataTable();


            if(lsClientId != "")
            {
                string lsOS = "windows";
                // The existence of even one row is enough; its contents are never read.
                foreach(DataRow lrDataRow in lcDB.GetDataTable("SELECT top(1) * FROM [trc_rawAppGet] WHERE [computerid]='"+EscapeSqlLiteral(lsComputerId)+"'", true).Rows)
                {
                    lsOS = "linux";
                }
                writeToLogFileX("getdeliveriespatches os is "+ lsOS, ClueLogLevel._2_INFO);
                if (lsOS== "linux")
                {
                    string lsSQL1 = "";
                    lsSQL1 = lsSQL1 + "SELECT [id], [applicationname] [title], [localversion], [remoteversion], ";
                    lsSQL1 = lsSQL1 + "(select top(1) [value] from trc_rawappgetmeta where trc_rawappgetmeta.appgetid=trc_rawappget.id and [name]='size') [size], ";
                    lsSQL1 = lsSQL1 + "(select top(1) [value] from trc_rawappgetmeta where trc_rawappgetmeta.appgetid=trc_rawappget.id and [name]='bundleidentifier') [bundleidentifier] ";
                    lsSQL1 = lsSQL1 + "FROM [trc_rawAppGet] ";
                    // Only applications with a non-empty remote version are listed.
                    lsSQL1 = lsSQL1 + "WHERE [remoteversion]<>'' ";
                    lsSQL1 = lsSQL1 + "AND computerid='" + EscapeSqlLiteral(lsComputerId) + "'";

                    
                    DataTable loDataTable = lcDB.GetDataTable(lsSQL1, true);
                    ClueLog.log(lsSQL1, ClueLogLevel._2_INFO);
                    ClueLog.log(loDataTable.Rows.Count.ToString (), ClueLogLevel._2_INFO);
                    loDataTable.Columns.Add("LastDeploymentChangeTime", typeof(DateTime));
                    loDataTable.Columns.Add("shelper_image", typeof(string));
                    loDataTable.Columns.Add("shelper_statusimage", typeof(string));
                    loDataTable.Columns.Add("shelper_textdecoration", typeof(string));
                    loDataTable.Columns.Add("shelper_kbarticleid", typeof(string));
                    loDataTable.Columns.Add("shelper_size", typeof(string));
                    loDataTable.Columns.Add("isinstalled", typeof(string));


                    foreach (DataRow lrDataRow in loDataTable.Rows)
                    {
                        string lsBundle = "";
                        try
                        {
                            lsBundle = lrDataRow["bundleidentifier"].ToString();
                        }
                        catch { }
                        // Every row in this branch is marked installed with the string "true",
                        // since it lists installed applications.
                        lrDataRow["isinstalled"] = "true";
                        if (lsBundle!= "")
                        {
                            // Rows with a bundle identifier get the apple icon; all others get the
                            // penguin icon.
                            lrDataRow["shelper_image"] = "<img src=\"" + lsApplicationPath + "/Content/images/apple.svg\" style=\"width: 22px; height: 22px; padding: 5px;\" />";
                        }
                        else
                        {
                            lrDataRow["shelper_image"] = "<img src=\"" + lsApplicationPath + "/Content/images/penguin.svg\" style=\"width: 22px; height: 22px; padding: 5px;\" />";
                        }

                        lrDataRow["LastDeploymentChangeTime"] = DateTime.Now;
                        lrDataRow["shelper_textdecoration"] = "text-decoration: none;";
                        // Equal remote and local versions mean the application is up to date and
                        // is shown struck through, for example local 1.2 and remote 1.2.
                        if (lrDataRow["remoteversion"].ToString() == lrDataRow["localversion"].ToString())
                        {
                            lrDataRow["shelper_textdecoration"] = "text-decoration: line-through;";
                        }
                        // In this branch the KB column carries the remote version so that the
                        // shared grid has something to show.
                        lrDataRow["shelper_kbarticleid"] = lrDataRow["remoteversion"].ToString();
                        lrDataRow["shelper_size"] = 0;
                        try
                        {
                            // The size defaults to "1 MB". If the size meta value is NULL or not
                            // numeric, the conversion throws and the default stays; a computed "0
                            // Bytes" is also replaced by "1 MB".
                            lrDataRow["shelper_size"] = "1 MB";
                            try
                            {
                                lrDataRow["shelper_size"] = clsString.GetSizeAsString(Convert.ToInt64(lrDataRow["size"]));
                            }
                            catch { }
                            if (lrDataRow["shelper_size"].ToString() == "0 Bytes")
                            {
                                lrDataRow["shelper_size"] = "1 MB";
                            }
                        }
                        catch { }
                    }
                    loDataTableReturn = loDataTable;

                }
                else
                {
                    writeToLogFileX("getdeliveriespatches os is defa " + lsOS, ClueLogLevel._2_INFO);
                    string lsSQL1 = "";
                    lsSQL1 = lsSQL1 + "SELECT trc_wu_Update.*, ";
                    lsSQL1 = lsSQL1 + "trc_wu_ComputerUpdates.InstallAllow, trc_wu_ComputerUpdates.IsInstalled ";
                    // Client-level install permission, read per update and used below before the
                    // computer's own InstallAllow value.
                    lsSQL1 = lsSQL1 + ", (SELECT TOP(1) [InstallAllow] FROM [trc_wu_CustomerUpdates] WHERE [trc_wu_CustomerUpdates].[UpdateId]=[trc_wu_Update].[Id] AND [CustomerId]='" + EscapeSqlLiteral(lsClientId) + "') [CustomerInstallAllow] ";
                    lsSQL1 = lsSQL1 + ", (select top(1) trc_wu_KBArticle.[KBArticleID] from trc_wu_KBArticle join trc_wu_UpdateKBArticle ON trc_wu_UpdateKBArticle.KBArticleID=trc_wu_KBArticle.ID WHERE trc_wu_UpdateKBArticle.UpdateID=trc_wu_Update.ID) [KBArticleID] ";

                    // Fast mode leaves out the Category column; only non-fast mode reads
                    // "category" later, so its absence does no harm.
                    if (lbFastMode == false)
                    {
                        lsSQL1 = lsSQL1 + ", (select top(1) [name] from trc_wu_Category join trc_wu_UpdateCategory on trc_wu_Category.Id=trc_wu_UpdateCategory.CategoryID where UpdateID=trc_wu_Update.ID) [Category] ";
                    }
                    lsSQL1 = lsSQL1 + "FROM [trc_wu_Update] ";
                    lsSQL1 = lsSQL1 + "JOIN [trc_wu_ComputerUpdates] ON [trc_wu_ComputerUpdates].[UpdateId]=[trc_wu_Update].[Id] ";
                    lsSQL1 = lsSQL1 + "WHERE [ComputerId]='" + EscapeSqlLiteral(lsComputerId) + "' ";

                    if (lsCategory != "" && lsCategory != "(all)")
                    {
                        lsSQL1 = lsSQL1 + "AND (select top(1) [name] from trc_wu_Category join trc_wu_UpdateCategory on trc_wu_Category.Id=trc_wu_UpdateCategory.CategoryID where UpdateID=trc_wu_Update.ID) = '" + EscapeSqlLiteral(lsCategory) + "' ";

                    }
                    // 1 keeps installed updates, 2 keeps all others including NULL, and any other
                    // value applies no filter.
                    switch (liIsInstalled)
                    {
                        case 1:
                            lsSQL1 = lsSQL1 + "AND [IsInstalled]='true' ";
                            break;
                        case 2:
                            lsSQL1 = lsSQL1 + "AND [IsInstalled]<>'true' ";
                            break;
                    }
                    if (lsSearchTitle != "")
                    {
                        lsSQL1 = lsSQL1 + "AND [Title] LIKE '%" + EscapeSqlLiteral(lsSearchTitle) + "%' ";
                    }

                    writeToLogFileX("getdeliveriespatches os is " + lsOS, ClueLogLevel._2_INFO);
                    writeToLogFileX("GetDeliveriesPatches start: " + lsSQL1, ClueLogLevel._2_INFO);

                    DataTable loDataTable = lcDB.GetDataTable(lsSQL1, true);
                    writeToLogFileX("GetDeliveriesPatches end: " + lsSQL1, ClueLogLevel._2_INFO);

                    DataTable loDataTablePatchGroup = new DataTable();
                    // A computer without a patch group falls back to the group whose id equals its
                    // client id, the same rule as in GetDeliveriesPatchesAll.
                    if (lsPatchGroupId == "")
                    {
                        ClueLog.log("trc_wu_UpdatePatchGroupContent start: SELECT * FROM [trc_wu_UpdatePatchGroupContent] WHERE [PatchGroupId]='" + lsClientId + "'", ClueLogLevel._2_INFO);
                        loDataTablePatchGroup = lcDB.GetDataTable("SELECT * FROM [trc_wu_UpdatePatchGroupContent] WHERE [Action]='1' AND [PatchGroupId]='" + EscapeSqlLiteral(lsClientId) + "'", true);
                    }
                    else
                    {
                        ClueLog.log("trc_wu_UpdatePatchGroupContent start: SELECT * FROM [trc_wu_UpdatePatchGroupContent] WHERE [PatchGroupId]='" + lsPatchGroupId + "'", ClueLogLevel._2_INFO);
                        loDataTablePatchGroup = lcDB.GetDataTable("SELECT * FROM [trc_wu_UpdatePatchGroupContent] WHERE [Action]='1' AND [PatchGroupId]='" + EscapeSqlLiteral(lsPatchGroupId) + "'", true);
                    }

                    loDataTable.Columns.Add("shelper_image", typeof(string));
                    loDataTable.Columns.Add("shelper_statusimage", typeof(string));
                    loDataTable.Columns.Add("shelper_textdecoration", typeof(string));
                    loDataTable.Columns.Add("shelper_kbarticleid", typeof(string));
                    loDataTable.Columns.Add("shelper_size", typeof(string));
                    // If anything in the loop throws, the message is logged and the method returns
                    // the empty, column-less table created earlier, because the filtered copy is
                    // only assigned after the loop.
                    try
                    {
                        foreach (DataRow lrDataRow in loDataTable.Rows)
                        {
                            if (lbFastMode == false)
                            {
                                try {
                                    lrDataRow["shelper_kbarticleid"] = "KB" + lrDataRow["kbarticleid"].ToString();
                                }catch { }
                                lrDataRow["shelper_size"] = "1 MB";
                                try {
                                    lrDataRow["shelper_size"] = clsString.GetSizeAsString(Convert.ToInt64(lrDataRow["maxdownloadsize"]));
                                }
                                catch { }
                                if (lrDataRow["shelper_size"].ToString() == "0 Bytes")
                                {
                                    lrDataRow["shelper_size"] = "1 MB";
                                }
                            }


                                // An update counts as released when the patch group has an action
                                // '1' row for it. Unreleased updates are struck through, and this
                                // text is what liFilterReleased tests below.
                                if (loDataTablePatchGroup.Select("UpdateId='" + lrDataRow["id"]?.ToString() + "'").Length != 0)
                                {
                                    lrDataRow["shelper_textdecoration"] = "text-decoration: none;";
                                }
                                else
                                {
                                    lrDataRow["shelper_textdecoration"] = "text-decoration: line-through;";
                                }



                                if (lbFastMode == false)
                                {
                                    lrDataRow["shelper_image"] = "<img src=\"" + lsApplicationPath + "/Content/images/" + clsString.GetImageForPatch(lrDataRow["type"].ToString(), lrDataRow["MsrcSeverity"].ToString(), lrDataRow["category"].ToString(), lrDataRow["title"].ToString()) + "\" style=\"width: 22px; height: 22px; padding: 5px;\" />";

                                    // The client value is read first and the computer value
                                    // overrides it when present. Each DBNull cast throws and keeps
                                    // the previous value, so client true with computer NULL gives
                                    // true.
                                    bool lbInstallAllow = false;
                                    try
                                    {
                                        lbInstallAllow = (bool)lrDataRow["CustomerInstallAllow"];
                                    }
                                    catch { }
                                    try
                                    {
                                        lbInstallAllow = (bool)lrDataRow["InstallAllow"];
                                    }
                                    catch { }

                                    // There are four outcomes: installed and allowed gives a green
                                    // tick, installed but not allowed gives a transparent tick,
                                    // not installed but allowed gives error2, and otherwise
                                    // error3.
                                    if (lrDataRow["IsInstalled"].ToString().ToLower() == "true")
                                    {
                                        if (lbInstallAllow == true)
                                        {
                                            lrDataRow["shelper_statusimage"] = lsApplicationPath + "/Content/images/tick-button-green.svg";
                                        }
                                        else
                                        {
                                            lrDataRow["shelper_statusimage"] = lsApplicationPath + "/Content/images/tick-button-transparent.svg";
                                        }
                                    }
                                    else
                                    {
                                        if (lbInstallAllow == true)
                                        {
                                            lrDataRow["shelper_statusimage"] = lsApplicationPath + "/Content/images/error2.svg";
                                        }
                                        else
                                        {
                                            lrDataRow["shelper_statusimage"] = lsApplicationPath + "/Content/images/error3.svg";
                                        }
                                    }
                                }

                            
                        }
                        // Copies only the rows that pass the released filter into a clone with the
                        // same columns; liFilterReleased values other than 1 or 2 keep every row.
                        loDataTableReturn = loDataTable.Clone();
                        foreach (DataRow loDataRow in loDataTable.Rows)
                        {
                            bool lbAdd = true;
                            if (liFilterReleased == 1 && loDataRow["shelper_textdecoration"].ToString() == "text-decoration: line-through;")
                            {
                                lbAdd = false;
                            }
                            if (liFilterReleased == 2 && loDataRow["shelper_textdecoration"].ToString() != "text-decoration: line-through;")
                            {
                                lbAdd = false;
                            }
                            if (lbAdd == true)
                            {
                                DataRow newRow = loDataTableReturn.NewRow();
                                foreach (DataColumn column in loDataTable.Columns)
                                {
                                    newRow[column.ColumnName] = loDataRow[column.ColumnName];
                                }
                                loDataTableReturn.Rows.Add(newRow);
                            }
                        }

                        loDataTable.CaseSensitive = false;
                    }
                    catch (Exception ex)
                    {
                        ClueLog.log(ex.Message, ClueLogLevel._2_INFO);
                    }

                }
            }
            ClueLog.log("final table has " + loDataTableReturn.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            return loDataTableReturn;
        }

        #region Get Requests Owners
        /// <summary>
        /// Opens a separate clsDB from the given connection string and reads the client's sync
        /// orders sorted by owner address. It returns each distinct non-empty sAppOwnerMail once as
        /// text and value, with a fixed green person icon, in ascending order.
        /// </summary>
        public DataTable GetRequestOwners(string lsClientId, string lsConnectionString)
        {
            

            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.Connected = true;
            DataTable loSyncOrders = new DataTable();
            DataTable lotReturn = new DataTable();
            lotReturn.Columns.Add("text", typeof(string));
            lotReturn.Columns.Add("value", typeof(string));
            lotReturn.Columns.Add("image", typeof(string));

            // Every returned row shares this one image path.
            string lsImage = "~/content/images/person_green.svg";
            string lsOwner = "";
            string lsSQL = "SELECT * FROM [obk_SyncOrders] WHERE [obk_SyncOrders].[client_id]='" + 
                        EscapeSqlLiteral(lsClientId) + "'" +
                       " ORDER BY [sAppOwnerMail] ASC";


            loSyncOrders = loDB.GetDataTable(lsSQL, true);
            foreach (DataRow lcObkSyncOrdersRow in loSyncOrders.Rows)
            {
                lsOwner = "";
                // Orders with an empty or NULL owner address are skipped.
                if (lcObkSyncOrdersRow["sAppOwnermail"].ToString() != "")
                {
                    lsOwner = lcObkSyncOrdersRow["sAppOwnermail"].ToString();
                    // This is a duplicate check against rows already added. DataTable comparisons
                    // are case-insensitive by default, so "A@x" and "a@x" count as the same owner
                    // and only the first is kept.
                    if(lotReturn.Select("text='"+ lsOwner + "'").Length ==0)
                    {
                        DataRow loDataRow = lotReturn.NewRow();
                        loDataRow["text"]= lsOwner;
                        loDataRow["value"] = lsOwner;
                        loDataRow["image"] = lsImage;
                        lotReturn.Rows.Add(loDataRow);
                    }
                }
            }

            // Setting Connected to false closes the connection this method opened itself.
            loDB.Connected = false;
            loDB = null;

            return lotReturn;
        }
        #endregion

    }
}
