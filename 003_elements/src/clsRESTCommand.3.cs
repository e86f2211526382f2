/*
 * Static REST command handlers on the partial class that change devices, clients and tickets
 * through a clsDB passed by ref. Id values that end up in SQL text are passed through SqlEscape
 * first, then concatenated into statements run with GetDataTable and ExecuteCommand, and most
 * handlers finish with a SysLog entry. The device handlers first read the computer's clientid from
 * trc_Computer. DeviceRemove purges dependent rows before deleting the computer, while
 * DeviceSetProfile and DeviceSetOS create a pe_schedule row when the host has none and update it
 * otherwise. ClientAdd and TicketMove also work with files under lsMapPath, and touch
 * client-specific paths only when IsInsideFolder confirms they resolve below the clients folder.
 * TicketMove also writes order log rows and passes mail sending on to writemailwhileticketstatus.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Data;
using OffregLib;
using Ionic.Zip;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Net.Http;

namespace elements
{
    public partial class clsRESTCommand
    {
        /// <summary>
        /// Removes a computer and every row keyed to it across the pe_ and trc_ tables. Returns
        /// "ok" when the computer row exists, and "error" without changing anything when no
        /// clientid could be read for the id.
        /// </summary>
        public static string DeviceRemove(ref clsDB lcDB, string lsComputerId, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            lsComputerId = SqlEscape(lsComputerId);
            string lsClientId = "";
            // The loop keeps the clientid of the last matching row. If no computer has this id,
            // lsClientId stays empty and the method returns "error".
            foreach (DataRow dr in lcDB.GetDataTable("select * from trc_Computer where id='" + lsComputerId + "'").Rows)
            {
                lsClientId = dr["clientid"].ToString();
            }
            if (lsClientId != "")
            {
                // Before the dependent rows are removed, the computer is flagged Deleted and a new
                // GUID is appended to its Name, so "PC01" becomes "PC01" followed by the GUID
                // text.
                lcDB.ExecuteCommand("update trc_Computer set Deleted='true' where [id]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("update trc_computer set Name=[Name] + '" + Guid.NewGuid().ToString() + "' where [id]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [pe_Assignment] WHERE [computerid]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [pe_ComputerPackagePart] WHERE [computerid]='" + lsComputerId + "'");
                // Also removes package-part rows that point at this computer as the other
                // computer, not only the rows it owns.
                lcDB.ExecuteCommand("DELETE FROM [pe_ComputerPackagePart] WHERE [othercomputerid]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [pe_log] WHERE [host_id]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [pe_meta] WHERE [host_id]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [pe_nic] WHERE [host_id]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [pe_schedule] WHERE [host_id]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [pe_TaskBackupRestore] WHERE [ComputerId]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [pe_TaskDownload] WHERE [ComputerId]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [pe_TaskPatch] WHERE [ComputerId]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [pe_TaskReboot] WHERE [ComputerId]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [trc_FileImport] WHERE [computerid]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [trc_rawdriver] WHERE [computerid]='" + lsComputerId + "'");
                // The event log is deleted in batches of 2000 rows and recounted after each batch.
                // The loop ends when the count reads "0" or after 3000 passes, so one call removes
                // at most 6,000,000 rows. For example, 4500 rows take three passes: 2500 are left,
                // then 500, then 0.
                int i = 0;  
                do
                {
                    i = i + 1;
                    lcDB.ExecuteCommand("DELETE TOP(2000) FROM [trc_raweventlog] WHERE [computerid]='" + lsComputerId + "'");
                } while (lcDB.GetDataTable("SELECT COUNT(*) FROM [trc_raweventlog] WHERE [computerid]='" + lsComputerId + "'").Rows[0][0].ToString() != "0"
                && i < 3000);
                lcDB.ExecuteCommand("DELETE FROM [trc_rawEventLogLastEventTime] WHERE [computerid]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [trc_rawHarddisk] WHERE [computerid]='" + lsComputerId + "'");
                // trc_rawUserOrGroup has no computer column, so its rows are matched through this
                // computer's local groups and local users. These two deletes must run before the
                // trc_rawLocalGroup and trc_rawLocalUser rows are removed, or the subqueries would
                // find nothing.
                lcDB.ExecuteCommand("DELETE FROM [trc_rawUserOrGroup] where (select COUNT(*) from trc_rawLocalGroup where ComputerId='" + lsComputerId + "' and trc_rawUserOrGroup.LocalGroupId=trc_rawLocalGroup.Id)>0");
                lcDB.ExecuteCommand("DELETE FROM [trc_rawUserOrGroup] where (select COUNT(*) from trc_rawLocalUser where ComputerId='" + lsComputerId + "' and trc_rawUserOrGroup.LocalUserId=trc_rawLocalUser.Id)>0");
                lcDB.ExecuteCommand("DELETE FROM [trc_rawLocalGroup] WHERE [computerid]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [trc_rawLocalUser] WHERE [computerid]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [trc_rawRegistry] WHERE [computerid]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [trc_rawSoftware] WHERE [computerid]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [trc_error] WHERE [computerid]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [trc_JobHistory] WHERE [computerid]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [trc_wu_ComputerUpdates] WHERE [computerid]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [trc_rawRunningProgram] WHERE [computerid]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [trc_rawFileOrFolder] WHERE [computerid]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [trc_Error] WHERE [computerid]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [trc_FileImport] WHERE [computerid]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("DELETE FROM [trc_JobHistory] WHERE [computerid]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("delete from [trc_rawTerminalSession] where [computerid]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("delete from trc_wu_updateruns where [ComputerId]='" + lsComputerId + "'");
                //finally delete the computer
                lcDB.ExecuteCommand("DELETE FROM [trc_computer] WHERE [id]='" + lsComputerId + "'");
                // The removal is logged under the device-action category with level 5, using the
                // clientid read at the start.
                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.deviceaction, "removing device", lsComputerId, "", lsMapPath);
                return "ok";
            }
            return "error";
        }

        /// <summary>
        /// Turns the host's pe_schedule rows on or off through iActive and always returns "ok". If
        /// the computer is unknown, lsClientId stays empty but the updates still run against the
        /// escaped id.
        /// </summary>
        public static string DeviceSetActive(ref clsDB lcDB, string lsComputerId, bool lbValue, bool lbForce, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            lsComputerId = SqlEscape(lsComputerId);
            string lsClientId = "";
            foreach (DataRow dr in lcDB.GetDataTable("select * from trc_computer where id='" + lsComputerId + "'").Rows)
            {
                lsClientId = dr["clientid"].ToString();
            }
            if (lbValue == true)
            {
                // The SQL text is written to the log file before it is executed, so the log shows
                // the statement even if execution fails.
                writeToLogFile("UPDATE [pe_schedule] SET [iActive]='1' WHERE [host_id]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("UPDATE [pe_schedule] SET [iActive]='1' WHERE [host_id]='" + lsComputerId + "'");
                // On activation, any 'status' meta row for the computer is removed.
                lcDB.ExecuteCommand("DELETE FROM [trc_ComputerMeta] WHERE [ComputerId]='" + lsComputerId + "' and [name]='status'");
                if (lbForce == true)  // This is the case when one wants to let an end user work through its deployments. Normally this shouldnt be do before the device has an active schedule. (check in browser)
                {
                    // When forced, DeviceBootInPE is also called with the same caller details.
                    DeviceBootInPE(ref lcDB, lsComputerId, lsUserId, lsIPAddress, lsMapPath);
                }
                // The activation entry is logged with an empty IP address, while the deactivation
                // entry below uses lsIPAddress.
                SysLog(ref lcDB, lsClientId, lsUserId, "", 5, SysLogCategory.deviceaction, "setactive", lsComputerId, "true", lsMapPath);
            }
            else
            {
                writeToLogFile("UPDATE [pe_schedule] SET [iActive]='0' WHERE [host_id]='" + lsComputerId + "'");
                lcDB.ExecuteCommand("UPDATE [pe_schedule] SET [iActive]='0' WHERE [host_id]='" + lsComputerId + "'");
                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.deviceaction, "setactive", lsComputerId, "false", lsMapPath);
            }
            return "ok";
        }

        /// <summary>
        /// Sets the deployment profile for a computer. If the host has a pe_schedule row, only its
        /// profile_id is updated. If it has none and the client is known, a new inactive schedule
        /// is inserted. An empty computer id skips everything, and the method still returns "ok".
        /// </summary>
        public static string DeviceSetProfile(ref clsDB lcDB, string lsComputerId, string lsProfileId, string lsUserId, string lsIPAddress,string lsMapPath)
        {
            lsComputerId = SqlEscape(lsComputerId);
            lsProfileId = SqlEscape(lsProfileId);
            if (lsComputerId != "")
            {
                string lsClientId = "";
                string lsComputerName = "";
                // If several rows match, the client and name come from the last row read.
                foreach (System.Data.DataRow dr in lcDB.GetDataTable("SELECT * FROM trc_Computer where id='" + lsComputerId + "'").Rows)
                {
                    lsClientId = dr["clientid"].ToString();
                    lsComputerName = dr["name"].ToString();
                }
                string lsScheduleId = "";

                // lsScheduleId holds the last schedule found for the host. An empty value means
                // the host has no schedule yet.
                foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM pe_schedule where host_id='" + lsComputerId + "'").Rows)
                {
                    lsScheduleId = dr["schedule_id"].ToString();
                }

                writeToLogFile("setting profile for " + lsComputerId + " (" + lsComputerName + ") to " + lsProfileId + " (" + lsClientId + ") [" + lsScheduleId + "]");
                if (lsScheduleId == "")
                {
                    if (lsClientId != "")
                    {
                        clsReport lcReport = new clsReport("");
                        // Among the OS rows GetAllAvailableOS returns for the client, only the
                        // deployid of the last row is used to pick the new schedule's OS.
                        System.Data.DataTable dtReport = lcReport.GetAllAvailableOS(lsClientId, lcDB);

                        string lsReportDeployId = "";
                        foreach (DataRow drReport in dtReport.Rows)
                        {
                            lsReportDeployId = drReport["deployid"].ToString();
                        }
                        // These values are used as they stand when the join below finds no row for
                        // the chosen deploy id.
                        string lsOSID = "00000000-0000-0000-0000-000000000000";
                        string lsLanguageId = "A4D5DB27-7B9A-495C-B1F4-CE5B7F96821D";

                        // The join resolves a deploy id to an OS by matching the package comment
                        // against the OS title. The last matching row gives os_id, and the
                        // language is the last one listed for that row's package.
                        foreach (DataRow dr in lcDB.GetDataTable("select * from pe_DeployXML join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID join pe_Package on pe_Package.PackageID=pe_Release.PackageID join pe_os on pe_os.OSTitle=pe_Package.PackageComment where DeployID='" + lsReportDeployId + "'").Rows)
                        {
                            lsOSID = dr["os_id"].ToString();

                            foreach (DataRow drXMLLanguage in lcDB.GetDataTable("select * from pe_PackageLanguages where PackageID='" + dr["packageid"].ToString() + "'").Rows)
                            {
                                lsLanguageId = drXMLLanguage["languageid"].ToString();
                            }
                        }
                        // The new schedule starts with iwiped and iActive at 0 and a fixed task
                        // id. DeviceSetActive can switch it on later.
                        string lsSQL = "INSERT INTO [pe_schedule] ([schedule_id], [task_id], [os_id], [language_id], [profile_id], [host_id], [iwiped], [iActive]) VALUES ('" + Guid.NewGuid().ToString() + "', '918DF41B-CF98-4A81-8088-BEBDD5D65097', '" + lsOSID + "', '" + lsLanguageId + "', '" + lsProfileId + "', '" + lsComputerId + "', '0', '0')";
                        // The connection is set to connected before the insert is executed.
                        lcDB.Connected = true;
                        writeToLogFile(lcDB.Connected.ToString());
                        lcDB.ExecuteCommand(lsSQL);
                        writeToLogFile(lsSQL);
                    }
                }
                else
                {
                    // An existing schedule keeps its OS and language, and only the profile
                    // changes, for every schedule row of the host.
                    lcDB.ExecuteCommand("UPDATE [pe_schedule] SET [profile_id]='" + lsProfileId + "' WHERE [host_id]='" + lsComputerId + "'");
                    writeToLogFile("UPDATE [pe_schedule] SET [profile_id]='" + lsProfileId + "' WHERE [host_id]='" + lsComputerId + "'");
                }
                // The change is logged even when no schedule was written because the client was
                // unknown.
                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.deviceaction, "setprofile", lsComputerId, lsProfileId, lsMapPath);
            }
            return "ok";
        }

        /// <summary>
        /// Stores the chosen deploy id as the computer's 'stagingos' meta value and writes the
        /// matching OS and language into the host's schedule. If there is no schedule and the
        /// client is known, a schedule is created with the client's profile. This handler writes no
        /// SysLog entry and always returns "ok".
        /// </summary>
        public static string DeviceSetOS(ref clsDB lcDB, string lsComputerId, string lsDeployId, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            lsComputerId = SqlEscape(lsComputerId);
            lsDeployId = SqlEscape(lsDeployId);
            writeToLogFile("this is devicesetos");
            if (lsComputerId != "")
            {
                string lsOSID = "";
                string lsLanguageId = "";
                string lsClientId = "";
                foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM trc_Computer where id='" + lsComputerId + "'").Rows)
                {
                    lsClientId = dr["clientid"].ToString();
                }
                writeToLogFile("DELETE FROM [trc_ComputerMeta] WHERE [Name]='stagingos' AND [ComputerId]='" + lsComputerId + "'");
                // Any existing 'stagingos' row is cleared first, so a call with an empty
                // lsDeployId removes the value, and a call with an id leaves a single new row.
                lcDB.ExecuteCommand("DELETE FROM [trc_ComputerMeta] WHERE [Name]='stagingos' AND [ComputerId]='" + lsComputerId + "'");
                if (lsDeployId != "")
                {
                    // A failing insert is ignored, and the OS and language lookup still runs.
                    try
                    {
                        // TimeWritten is local time in the sortable yyyy-MM-ddTHH:mm:ss form.
                        writeToLogFile("INSERT INTO [trc_ComputerMeta] ([Id], [ComputerId], [Name], [Value], [TimeWritten]) VALUES ('" + Guid.NewGuid().ToString() + "', '" + lsComputerId + "', 'stagingos', '" + lsDeployId + "','" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')");
                        lcDB.ExecuteCommand("INSERT INTO [trc_ComputerMeta] ([Id], [ComputerId], [Name], [Value], [TimeWritten]) VALUES ('" + Guid.NewGuid().ToString() + "', '" + lsComputerId + "', 'stagingos', '" + lsDeployId + "','" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')");

                    }
                    catch
                    {
                    }
                    writeToLogFile("select * from pe_DeployXML join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID join pe_Package on pe_Package.PackageID=pe_Release.PackageID join pe_os on pe_os.OSTitle=pe_Package.PackageComment where DeployID='" + lsDeployId + "'");
                    // This is the same deploy-to-OS join as in DeviceSetProfile, with the last row
                    // and last package language winning. With an empty deploy id, lsOSID and
                    // lsLanguageId stay empty.
                    foreach (DataRow dr in lcDB.GetDataTable("select * from pe_DeployXML join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID join pe_Package on pe_Package.PackageID=pe_Release.PackageID join pe_os on pe_os.OSTitle=pe_Package.PackageComment where DeployID='" + lsDeployId + "'").Rows)
                    {
                        lsOSID = dr["os_id"].ToString();

                        foreach (DataRow drXMLLanguage in lcDB.GetDataTable("select * from pe_PackageLanguages where PackageID='" + dr["packageid"].ToString() + "'").Rows)
                        {
                            lsLanguageId = drXMLLanguage["languageid"].ToString();
                        }
                    }
                }

                writeToLogFile("language id is " + lsLanguageId);
                string lsScheduleId = "";

                foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM pe_schedule where host_id='" + lsComputerId + "'").Rows)
                {
                    lsScheduleId = dr["schedule_id"].ToString();
                }

                // Without a schedule, a new inactive one is inserted, but only when the computer's
                // client is known.
                if (lsScheduleId=="")
                {
                    if(lsClientId!="")
                    {
                        //find profile from client
                        string lsProfile = "";
                        writeToLogFile("SELECT * FROM [pe_Profile] WHERE [client_id]='" + lsClientId + "'");
                        // The profile is the last pe_Profile row of the client, or empty if the
                        // client has none.
                        foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM [pe_Profile] WHERE [client_id]='" + lsClientId + "'").Rows)
                        {
                            lsProfile = dr["profile_id"].ToString();
                        }

                        writeToLogFile("INSERT INTO [pe_schedule] ([schedule_id], [task_id], [os_id], [language_id], [profile_id], [host_id], [iwiped], [iActive]) VALUES ('" + Guid.NewGuid().ToString() + "', '918DF41B-CF98-4A81-8088-BEBDD5D65097', '" + lsOSID + "', '" + lsLanguageId + "', '" + lsProfile + "', '" + lsComputerId + "', '0', '0')");
                        lcDB.ExecuteCommand("INSERT INTO [pe_schedule] ([schedule_id], [task_id], [os_id], [language_id], [profile_id], [host_id], [iwiped], [iActive]) VALUES ('" + Guid.NewGuid().ToString() + "', '918DF41B-CF98-4A81-8088-BEBDD5D65097', '" + lsOSID + "', '" + lsLanguageId + "', '" + lsProfile + "', '" + lsComputerId + "', '0', '0')");

                    }
                }
                else
                {
                        // The update is keyed by the last schedule_id found. If lsDeployId was
                        // empty, os_id and language_id are both set to empty strings here.
                        lcDB.ExecuteCommand("UPDATE [pe_schedule] SET [os_id]='" + lsOSID + "' WHERE [schedule_id]='" + lsScheduleId + "'");
                        lcDB.ExecuteCommand("UPDATE [pe_schedule] SET [language_id]='" + lsLanguageId + "' WHERE [schedule_id]='" + lsScheduleId + "'");
                }

            }
          
            return "ok";
        }

        /// <summary>
        /// Creates a client with a default guideline, license-code rows, a deliveries server
        /// setting and its own folder tree under lsMapPath. Returns the client id that was used. If
        /// a client with the same name already exists, nothing is created and an empty string is
        /// returned.
        /// </summary>
        public static string ClientAdd(ref clsDB lcDB, string lsClientId, string lsName, string lsPublicURL, string lsImageURL, string lsMapPath, string lsUserId, string lsIPAddress)
        {
            lsClientId = SqlEscape(lsClientId);
            lsName = SqlEscape(lsName);
            lsPublicURL = SqlEscape(lsPublicURL);
            // An empty incoming id is replaced by a new GUID, so callers may either supply an id
            // or let one be generated.
            if (lsClientId == "")
            {
                lsClientId = Guid.NewGuid().ToString();
            }
            bool lbFound = false;
            // Duplicates are detected by name only, so an existing id with a new name is not
            // caught here.
            foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM cus_Clients where sName='" + lsName + "'").Rows)
            {
                lbFound = true;
            }
            if (lbFound == false)
            {
                //create client
                //client
                lcDB.ExecuteCommand("INSERT INTO [cus_Clients] ([client_id], [sName], [sAddress], [sTown]) VALUES ('" + lsClientId + "','" + lsName + "','','')");
                // The guideline id is kept so the meta row below can be linked to it.
                string lsGuidelineID = Guid.NewGuid().ToString();
                lcDB.ExecuteCommand("INSERT INTO [obk_Guideline] ([Id], [ClientId], [Title]) VALUES ('" + lsGuidelineID + "','" + lsClientId + "','Default')"); //meta guideline
                lcDB.ExecuteCommand("INSERT INTO [obk_GuidelineMeta] ([Id], [guidelineid], [name], [value]) VALUES ('" + Guid.NewGuid().ToString() + "','" + lsGuidelineID + "','shopdeployment','intune')"); //meta guideline

                //license keys
                lcDB.ExecuteCommand("INSERT INTO [ele_CodeDB] ([table_id], [client_id], [sName], [sValue]) VALUES ('" + Guid.NewGuid().ToString() + "', '" + lsClientId + "', 'licensedeliveries', 'LICENSE_KEY_DELIVERIES_PLACEHOLDER')");
                // Each license code is stored as its own ele_CodeDB row, keyed by client and
                // sName.
                lcDB.ExecuteCommand("INSERT INTO [ele_CodeDB] ([table_id], [client_id], [sName], [sValue]) VALUES ('" + Guid.NewGuid().ToString() + "', '" + lsClientId + "', 'licensetraces', 'LICENSE_KEY_TRACES_PLACEHOLDER')");
                lcDB.ExecuteCommand("INSERT INTO [ele_CodeDB] ([table_id], [client_id], [sName], [sValue]) VALUES ('" + Guid.NewGuid().ToString() + "', '" + lsClientId + "', 'licenseshop', 'LICENSE_KEY_SHOP_PLACEHOLDER')");

                //server
                lcDB.ExecuteCommand("INSERT INTO [cus_pe_General] ([table_id], [client_id], [sName], [sValue]) VALUES ('" + Guid.NewGuid().ToString() + "','" + lsClientId + "','deliveriesserver','" + lsPublicURL + "')");

                //manage directory
                try
                {
                    // Directory.CreateDirectory does nothing when the folder already exists.
                    // Errors in each step are swallowed, so a failed folder step does not stop the
                    // others or the SysLog call.
                    System.IO.Directory.CreateDirectory(lsMapPath + @"\CluebizData");
                }
                catch
                {

                }
                try
                {
                    System.IO.Directory.CreateDirectory(lsMapPath + @"\CluebizData\clients");

                }
                catch
                {

                }
                // The client folders are created only if the client id resolves to a path directly
                // below the clients folder. Otherwise the database rows remain, but no folders are
                // made.
                if (IsInsideFolder(lsMapPath + @"\CluebizData\clients", lsMapPath + @"\CluebizData\clients\" + lsClientId))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(lsMapPath + @"\CluebizData\clients\" + lsClientId);

                    }
                    catch
                    {

                    }
                    try
                    {
                        System.IO.Directory.CreateDirectory(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\pesetup");
                    }
                    catch
                    {

                    }
                    try
                    {
                        System.IO.Directory.CreateDirectory(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\pesetup\packages");
                    }
                    catch
                    {

                    }
                    try
                    {
                        System.IO.Directory.CreateDirectory(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\target");
                    }
                    catch
                    {

                    }
                    try
                    {
                        // A transparent image is copied in as the client logo. File.Copy does not
                        // overwrite, so an existing logo.png makes it throw, and that exception is
                        // swallowed.
                        System.IO.File.Copy(lsMapPath + @"\content\images\transparent.png", lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\logo.png");
                    }
                    catch
                    {

                    }
                }
                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.client, "Adding client ", lsClientId, "", lsMapPath);
            }
            else
            {
                // A duplicate name makes the method return an empty id.
                lsClientId = "";
            }
            return lsClientId;
        }

        /// <summary>
        /// Logs the deletion first, then deletes the ticket row by its escaped id. The method
        /// always returns an empty string.
        /// </summary>
        public static string TicketDelete(ref clsDB lcDB, string lsClientId, string lsUserId, string lsTicketId, string lsIPAddress, string lsApplicationPath, string lsMapPath)
        {
            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.client, "Deleting ticket " + lsTicketId, lsClientId, "", lsMapPath);
            lcDB.ExecuteCommand("DELETE FROM tic_ticket where id='" + SqlEscape(lsTicketId) + "'");
            return "";
        }


        /// <summary>
        /// Moves a ticket to a new status, records the change in tic_Log, and cleans up release
        /// data when the new status is 20 or lower. When the ticket's deploy id belongs to a synced
        /// order, it also writes order log rows, builds a mail text and triggers the status mail. A
        /// SysLog entry is written in every case.
        /// </summary>
        public static string TicketMove(ref clsDB lcDB, string lsClientId, string lsUserId, string lsTicketId, int liOldStatus, int liNewStatus, string lsLanguage, string lsIPAddress, string lsApplicationPath, string lsMapPath)
        {
            lsClientId = SqlEscape(lsClientId);
            lsUserId = SqlEscape(lsUserId);
            lsTicketId = SqlEscape(lsTicketId);
            // Checked once and reused below, so client-specific files are read or deleted only
            // when the client id resolves inside the clients folder.
            bool lbClientFolder = IsInsideFolder(lsMapPath + @"\CluebizData\clients", lsMapPath + @"\CluebizData\clients\" + lsClientId);
            writeToLogFile("UPDATE tic_Ticket SET status='" + liNewStatus + "' WHERE id='" + lsTicketId + "'");
            lcDB.ExecuteCommand("UPDATE tic_Ticket SET status='" + liNewStatus + "' WHERE id='" + lsTicketId + "'");
            // The status change is stored as "old|new". For example, moving from 10 to 20 stores
            // "10|20".
            lcDB.ExecuteCommand("insert into tic_Log (tic_log.Id, ticketid, userid, dDateTime, sType, sValue, sComment) values (newid(), '" + lsTicketId + "', '" + lsUserId + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "', 'statuschange','" + liOldStatus + "|" + liNewStatus + "','')");

            System.Data.DataTable dtAccessRights = new DataTable();
            // Access rights come from the second table of the site-wide menu.xml. If the file is
            // missing or cannot be read, the table stays empty and is still passed by ref to the
            // translations.
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(lsMapPath + @"\content\menu.xml");
                    dtAccessRights = ds.Tables[1].Copy();
                }
                catch
                {
                }
            }

            System.Data.DataTable dtCustomerAccessRights = new DataTable();
            if (lbClientFolder && System.IO.File.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\menu.xml"))
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\menu.xml");
                    DataTable dtr = ds.Tables[1].Copy();

                }
                catch
                {
                }
            }

            // The client language defaults to "english" and is replaced by the value of the
            // client's cus_General row named 'language', if there is one.
            string lsClientLanguage = "english";
            foreach (DataRow drClient in lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientId + "'").Select("sname='language'"))
            {
                lsClientLanguage = drClient["sValue"].ToString();
            }

            DataTable dtClientMeta = lcDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + lsClientId + "'");

            // The ticket's targetvalue is used as a deploy id. The order id comes from
            // obk_SyncOrders for that deploy id, with the last row winning, and stays empty when
            // no order is synced.
            System.Data.DataTable dtTicket = lcDB.GetDataTable("SELECT * FROM tic_Ticket WHERE tic_Ticket.id='" + lsTicketId + "'");
            string lsDeployId = "";
            string lsOrderId = "";
            string lsCategoryType = "";
            foreach (DataRow dr in dtTicket.Rows)
            {
                foreach (DataRow drOrder in lcDB.GetDataTable("select [order_id] from obk_SyncOrders where deploy_id='" + dr["targetvalue"].ToString() + "'").Rows)
                {
                    lsOrderId = drOrder["order_id"].ToString();
                }
                lsCategoryType = dr["categorytype"].ToString();
                lsDeployId = dr["targetvalue"].ToString();
            }
            string lsreleaseId = "";
            // The release id is looked up through pe_DeployXML. It is needed for the custom-field
            // file name and the pe_RobotHistory cleanup.
            foreach (DataRow drreleaseId in lcDB.GetDataTable("select * from pe_DeployXML Where deployid='" + lsDeployId + "'").Rows)
            {
                lsreleaseId = drreleaseId["releaseid"].ToString();
            }
            foreach (DataRow dr in lcDB.GetDataTable("select * from tic_ticket where TargetValue='" + lsDeployId + "' and CategoryType='uat'").Rows)
            {
                string lsTicket = dr["id"].ToString();
                try
                {
                    int lieval = Convert.ToInt32(dr["status"]);

                }
                catch
                {
                }

            }
                
            // For new statuses of 20 or lower, such as 10 or 20, the custom-field file
            // "<releaseid>-<categorytype>.txt" and the pe_RobotHistory rows for the same release
            // and category are removed.
            if (liNewStatus <= 20)
            {
                //remove customfield file
                try
                {
                    string lsCustomFieldFile = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\customfield\" + lsreleaseId + "-" + lsCategoryType + ".txt";
                    // The file is deleted only if it resolves inside the client's customfield
                    // folder. A missing file or any error is ignored.
                    if (lbClientFolder && IsInsideFolder(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\customfield", lsCustomFieldFile))
                    {
                        System.IO.File.Delete(lsCustomFieldFile);
                    }
                }
                catch
                {
                }
                lcDB.ExecuteCommand("delete from pe_RobotHistory where [releaseid]='" + lsreleaseId + "' and [scompatibletitle]='" + lsCategoryType + "'");
            }




            //find packages for this order and write an event in logs
            if (lsOrderId != "")
            {
                try
                {
                    // Fetching TOP(1) from obk_Log gives a row with the table's schema. The new
                    // row is filled in and handed to ModifyRow. For category "uat" moving from 10
                    // to 20, sText is "ticketstatuschange:uat:10:20".
                    System.Data.DataRow drMeta = lcDB.GetDataTable("SELECT TOP(1) * FROM [obk_Log]").NewRow();
                    drMeta["log_id"] = Guid.NewGuid().ToString();
                    drMeta["order_id"] = lsOrderId;
                    drMeta["user_id"] = lsUserId;
                    drMeta["dDate"] = System.DateTime.Now;
                    drMeta["sText"] = "ticketstatuschange:" + lsCategoryType + ":" + liOldStatus.ToString() + ":" + liNewStatus.ToString();
                    lcDB.ModifyRow(drMeta, "obk_Log");

                }
                catch (Exception ex)
                {
                    writeToLogFile("error: " + ex.Message);
                }
                //find mail address for event
                string lsMailAddress0 = "";
                writeToLogFile("select * from obk_Clients_Meta where client_id='" + lsClientId + "' and sName='meta" + lsCategoryType + "0000000000" + liNewStatus.ToString() + "' ");
                // Mail addresses are read from the client meta key "meta" plus category plus ten
                // zeros plus the new status. For "uat" and status 20, the key is
                // "metauat000000000020". Every non-empty value is appended with a leading ';',
                // which gives a string such as ";a@x;b@y".
                foreach (DataRow drGeneral in lcDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + lsClientId + "' and sName='meta" + lsCategoryType + "0000000000" + liNewStatus.ToString() + "'").Rows)
                {
                    if (drGeneral["sValue"].ToString() != "")
                    {
                        lsMailAddress0 = lsMailAddress0 + ";" + drGeneral["sValue"].ToString();
                    }
                }

                writeToLogFile("additionalmail0 is " + lsMailAddress0);
                // A result shorter than three characters means no usable address was found. In
                // that case a second key is tried, built from "mete" plus category plus nine zeros
                // plus status, for example "meteuat00000000020".
                if (lsMailAddress0.Length < 3)
                {
                    writeToLogFile("2nd select * from obk_Clients_Meta where client_id='" + lsClientId + "' and sName='mete" + lsCategoryType + "000000000" + liNewStatus.ToString() + "'");
                    foreach (DataRow drGeneral in lcDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + lsClientId + "' and sName='mete" + lsCategoryType + "000000000" + liNewStatus.ToString() + "'").Rows)
                    {
                        writeToLogFile("found " + drGeneral["sValue"].ToString());
                        if (drGeneral["sValue"].ToString() != "")
                        {
                            lsMailAddress0 = lsMailAddress0 + ";" + drGeneral["sValue"].ToString();
                        }
                    }
                }

                writeToLogFile("additionalmail1 is " + lsMailAddress0);

                string lsStatus0 = "";
                // Only the statuses 10, 20, 40, 110 and 120 map to a translation key. Any other
                // status leaves lsStatus0 empty, so the mail text ends without a status name.
                switch (liNewStatus)
                {
                    case 10:
                        lsStatus0 = clsString.TranslateItem("orderstatus20", "global", lsLanguage, ref dtAccessRights);
                        break;
                    case 20:
                        lsStatus0 = clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref dtAccessRights);
                        break;
                    case 110:
                        lsStatus0 = clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref dtAccessRights);
                        break;
                    case 120:
                        lsStatus0 = clsString.TranslateItem("orderstatus74", "global", lsLanguage, ref dtAccessRights);
                        break;
                    case 40:
                        lsStatus0 = clsString.TranslateItem("compatible", "global", lsLanguage, ref dtAccessRights);
                        break;
                }
                // The default text is kept only when no package row matches the deploy id.
                // Otherwise the last row builds "manufacturer product version release: category
                // movedto status" from translated parts.
                string lsMailBody0 = "Paketstatus verändert.";
                foreach (DataRow drPackageInfo in lcDB.GetDataTable("select * from pe_Software join pe_Package on pe_Package.Softwareid=pe_Software.softwareid join pe_Release on pe_Release.packageid=pe_package.packageid join pe_Deployxml on pe_Deployxml.releaseid=pe_Release.releaseid join pe_Manufacturer on pe_manufacturer.manufacturerid=pe_software.manufacturerid where pe_deployxml.deployid='" + lsDeployId + "'").Rows)
                {
                    lsMailBody0 = drPackageInfo["ManufacturerTitle"].ToString() + " " + drPackageInfo["Product"].ToString() + " " + drPackageInfo["Version"].ToString() + " " + drPackageInfo["releasename"].ToString() + ": " + clsString.TranslateItem("category" + lsCategoryType, "global", lsLanguage, ref dtAccessRights) + " " + clsString.TranslateItem("movedto", "global", lsLanguage, ref dtAccessRights) + " " + lsStatus0;
                }

                if (lsOrderId != "")
                {
                    try
                    {
                        System.Data.DataRow dr = lcDB.GetDataTable("SELECT TOP(1) * FROM [obk_Log]").NewRow();
                        dr["log_id"] = Guid.NewGuid().ToString();
                        dr["order_id"] = lsOrderId;
                        dr["user_id"] = lsUserId;
                        dr["dDate"] = System.DateTime.Now;
                        // The mail request is stored as an order log entry in the form
                        // "sendmail:[ticketmove]:[body]:[addresses]".
                        dr["sText"] = "sendmail:[ticketmove]:[" + lsMailBody0 + "]:[" + lsMailAddress0 + "]"; ;
                        lcDB.ModifyRow(dr, "obk_Log");
                    }
                    catch (Exception ex)
                    {

                        writeToLogFile("error: " + ex.Message);
                    }
                }

                //check if we have to send a mail
                DataTable sSetting;
                {
                    // The client's workflow-event settings are loaded for the client language and
                    // passed by ref, together with the access rights, to
                    // writemailwhileticketstatus, which decides on the mail for the new status.
                    sSetting = clsWebElements.settingsGetDataWorkflowEvent(lsClientId, lcDB.ConnectionString, lsClientLanguage, "", lsMapPath);
                    writemailwhileticketstatus(liNewStatus, lsTicketId, lsUserId, lsLanguage, lsClientLanguage, lsIPAddress, lsApplicationPath, lsMapPath, ref sSetting, ref lcDB, ref dtAccessRights);
                }
            }
            // This entry is written whether or not an order was found, and records the old and new
            // status as "old|new".
            SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.kanban, "ticket", "statuschange", liOldStatus.ToString() + "|" + liNewStatus.ToString(), lsMapPath);
            return "";

        }


        /// <summary>
        /// Returns true only if lsPath resolves to a location strictly below lsBaseFolder. Both
        /// paths are normalized with Path.GetFullPath, so ".." segments are resolved before the
        /// comparison. A separator is added to the base, so "C:\d\clients" matches
        /// "C:\d\clients\abc" but not "C:\d\clientsX" or the base itself. The comparison ignores
        /// case, and any exception from an invalid path returns false.
        /// </summary>
        private static bool IsInsideFolder(string lsBaseFolder, string lsPath)
        {
            try
            {
                string lsFullBase = Path.GetFullPath(lsBaseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(lsPath).StartsWith(lsFullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
