/*
 * Builds DataTables for web grids of computers by querying a SQL Server database through clsDB,
 * then filling each row with image paths, online-state labels and hidden search-tag HTML.
 * blockedGetDataIssues works through a semicolon-separated list of client ids. For each client it
 * finds groups of task rows that pass a count threshold, matches them to that client's computers,
 * and adds software details before returning rows sorted by name and software.
 * patchingGetDataComputersForPatch lists one client's computers that have rows for a given update,
 * adding OS, patch-group and install-status images. Both queries open the session at READ
 * UNCOMMITTED and set READ COMMITTED again before disconnecting; GetDataComputerInfo passes its
 * arguments through to clsReport.
 */
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Net.Http;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http.Headers;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns one row for each pairing of a task group over the threshold with a matching
        /// computer row, for every client id in lsMultiClientId. For example, "a;b" runs the
        /// per-client block twice, and all results go into one table that is sorted at the end.
        /// </summary>
        public static DataTable blockedGetDataIssues(string lsMultiClientId, bool lbAliveOnly, string lsConnectionString, string lsApplicationPath)
        {
            writeToLogFile("start blockedGetDataIssues " + lsMultiClientId, WelraNex.ClueLogLevel._2_INFO);
            clsDB mobj_db = new clsDB("");
            mobj_db.ConnectionString = lsConnectionString;
            // The timeout and connection string are set before Connected is switched on, so they
            // apply to the session that every query below shares.
            mobj_db.TimeOut = 1800;
            mobj_db.Connected = true;
            // Lets the reads below skip waiting on other sessions' locks, at the cost of possibly
            // seeing uncommitted rows; the level is set back to READ COMMITTED after the client
            // loop.
            mobj_db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // Result schema. shelper_statusimage, simage_os and shelper_remotetext are declared
            // but never assigned in this method, so they stay DBNull in every row.
            DataTable ldt_Return = new DataTable();
            ldt_Return.Columns.Add("computerid", typeof(string));
            ldt_Return.Columns.Add("deployid", typeof(string));
            ldt_Return.Columns.Add("name", typeof(string));
            ldt_Return.Columns.Add("pcmanufacturer", typeof(string));
            ldt_Return.Columns.Add("pcmodel", typeof(string));
            ldt_Return.Columns.Add("lastpingdate", typeof(DateTime));
            ldt_Return.Columns.Add("LastLoggedInUser", typeof(string));
            ldt_Return.Columns.Add("WorkstationName", typeof(string));
            ldt_Return.Columns.Add("Domain", typeof(string));
            ldt_Return.Columns.Add("UserName", typeof(string));
            ldt_Return.Columns.Add("hasBattery", typeof(string));
            ldt_Return.Columns.Add("hasTouch", typeof(string));
            ldt_Return.Columns.Add("isworkstation", typeof(string));
            ldt_Return.Columns.Add("OperatingSystem", typeof(string));
            ldt_Return.Columns.Add("clientid", typeof(string));
            ldt_Return.Columns.Add("shelper_image", typeof(string));
            ldt_Return.Columns.Add("simage_online", typeof(string));
            ldt_Return.Columns.Add("shelper_statusimage", typeof(string));
            ldt_Return.Columns.Add("simage_os", typeof(string));
            ldt_Return.Columns.Add("shelper_remotetext", typeof(string));
            ldt_Return.Columns.Add("shelper_searchtag", typeof(string));
            ldt_Return.Columns.Add("shelper_online", typeof(string));
            ldt_Return.Columns.Add("shelper_software", typeof(string));
            // Loaded once for all clients and filtered in memory by deployid inside the row loop.
            // Because every join is an inner join, a deployment missing any link in the chain gets
            // no software name.
            DataTable ldt_Software = mobj_db.GetDataTable("SELECT * FROM [pe_Software] JOIN [pe_Package] ON [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId] join [pe_Manufacturer] ON pe_Manufacturer.Manufacturerid=pe_Software.manufacturerid JOIN [pe_Release] ON [pe_Release].[PackageId]=[pe_Package].[PackageId] JOIN [pe_DeployXML] ON [pe_DeployXML].[ReleaseId]=[pe_Release].[ReleaseId] join pe_packagetype on pe_packagetype.packagetypeid=pe_package.packagetypeid  join pe_Architecture on pe_Architecture.ArchitectureID=pe_Package.ArchitectureID  ");
            // Each segment is handled on its own. A trailing or doubled ';' yields an empty id,
            // which still runs a full pass with clientid ''.
            foreach (string lsClientId in lsMultiClientId.Split(Convert.ToChar(";")))
            {
                writeToLogFile("start blockedGetDataIssues [" + lsClientId + "]", WelraNex.ClueLogLevel._2_INFO);
                // Counts task rows per computer, deployment and Type, and keeps only groups with
                // more than 50 rows: 51 qualifies, 50 does not. A computer with two Types for the
                // same deployment produces two groups, so it appears twice in the result. Single
                // quotes are doubled to keep the id inside the SQL literal.
                DataTable ldt_BlockedRows2 = mobj_db.GetDataTable("select ComputerId, pe_TaskInstallUninstallRepair.DeployId, pe_TaskInstallUninstallRepair.Type, count(pe_taskinstalluninstallrepair.id) [icount] from pe_TaskInstallUninstallRepair join trc_Computer on trc_Computer.id=pe_TaskInstallUninstallRepair.ComputerId where ClientId='" + lsClientId.Replace("'", "''") + "' group by ComputerId, pe_TaskInstallUninstallRepair.DeployId, pe_TaskInstallUninstallRepair.Type having count(pe_taskinstalluninstallrepair.id)>50");
                writeToLogFile("issuetable has " + ldt_BlockedRows2.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
                // Covers the rest of this client's work. An exception here is logged and the loop
                // moves to the next client, and rows already added to the result stay there.
                try
                {
                    // The default is 90 days. If several cus_General rows match, the last one read
                    // wins.
                    string lsAliveDays = "90";
                    foreach (DataRow dr in mobj_db.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientId.Replace("'", "''") + "' AND [sName]='hostdeaddays'").Rows)
                    {
                        lsAliveDays = dr["sValue"].ToString();
                    }
                    int lnDays = 90;
                    try
                    {
                        // A non-numeric setting leaves lnDays at 90, because the assignment never
                        // completes: "30" gives 30, while "abc" gives 90.
                        lnDays = Convert.ToInt32(lsAliveDays);
                    }
                    catch { }
                    writeToLogFile("deaddays: " + lnDays.ToString(), WelraNex.ClueLogLevel._2_INFO);

                    string lssql = "";
                    // SELECT * keeps every computer column. hasTouch holds the id of the first
                    // matching driver or NULL, and isWorkStation is a count that can be 0.
                    lssql+="SELECT *, [trc_rawTerminalSession].[WorkstationName], [trc_rawTerminalSession].[UserName], [trc_rawTerminalSession].[Domain], ";
                    lssql+="(select top(1) [profile_id] from [pe_schedule] where pe_schedule.host_id=trc_Computer.id) [profileid], ";
                    lssql+="(select top(1) [value] from [trc_ComputerMeta] where trc_ComputerMeta.computerid=trc_Computer.id and [name]='wirelessstate') [wirelessstate], ";
                    lssql += "(select top(1) [value] from [trc_ComputerMeta] where trc_ComputerMeta.computerid=trc_Computer.id and [name]='compliancealias') [compliancealias], ";
                    lssql += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
                    lssql += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";
                    lssql += "FROM [trc_Computer] ";
                    // Joins at most one connected, active or busy session that has a user name.
                    // TOP(1) has no ORDER BY, so which session is chosen when several qualify is
                    // not fixed, and computers without one get NULL session columns.
                    lssql += "LEFT JOIN trc_rawTerminalSession ON [trc_rawTerminalSession].[Id]=(SELECT TOP(1) [id] from [trc_rawTerminalSession] WHERE ([State]='wtsconnected' or [State]='wtsactive' or [state]='WTSBusy') and UserName<>'' AND [ComputerId]=[trc_Computer].[Id]) ";
                    // A computer with several schedule rows comes back once per schedule. Each
                    // copy then matches in the Select below and adds its own output row.
                    lssql += "LEFT OUTER JOIN pe_schedule ON [pe_schedule].[host_id]=[trc_Computer].[Id] ";
                    lssql = lssql + "WHERE  [clientid]='" + lsClientId.Replace("'", "''") + "' ";
                    // Deleted rows are excluded unless the flag is NULL or 'false', and iPhone and
                    // iPad models are dropped; a NULL PCModel is kept explicitly, since NOT LIKE
                    // alone would exclude it.
                    lssql += "AND ([Deleted] IS NULL OR [Deleted]='false') ";
                    lssql += "AND (([PCModel] NOT LIKE 'iphone%' AND [PCModel] NOT LIKE 'ipad%') OR [PCModel] IS NULL) ";
                    lssql += "ORDER BY [Name] ASC";

                    // Logs the complete SQL text, client id included, at info level.
                    writeToLogFile(lssql,WelraNex.ClueLogLevel._2_INFO);
                    writeToLogFile("end step1 blockedGetDataIssues", WelraNex.ClueLogLevel._2_INFO);
                    DataTable ldt_AlivePings = null;
                    ldt_AlivePings = mobj_db.GetDataTable(lssql);

                    writeToLogFile("end step1 blockedGetDataIssues " + ldt_AlivePings.Rows.Count, WelraNex.ClueLogLevel._2_INFO);

                    clsReport mobj_Report = new clsReport("");
                    clsString mobj_Convert = new clsString();

                    writeToLogFile("parsing", WelraNex.ClueLogLevel._2_INFO);


                    // Nested loop: each task group is matched to computer rows by id. Groups whose
                    // computer was filtered out above (deleted, iPhone or iPad, or another client)
                    // add nothing.
                    foreach(DataRow dr in ldt_BlockedRows2.Rows)
                    {
                        foreach (DataRow uo in ldt_AlivePings.Select("id='" + dr["computerid"].ToString()+ "'"))
                        {
                            // Per-row guard: any failure while building a row drops only that row,
                            // after logging it.
                            try
                            {
                                DataRow ldr_New = ldt_Return.NewRow();
                                ldr_New["computerid"] = uo["id"].ToString();
                                ldr_New["deployid"] = dr["deployid"].ToString();
                                ldr_New["name"] = uo["name"].ToString();
                                ldr_New["clientid"] = uo["clientid"].ToString();
                                ldr_New["pcmanufacturer"] = uo["pcmanufacturer"].ToString();
                                ldr_New["pcmodel"] = uo["pcmodel"].ToString();
                                ldr_New["hasbattery"] = uo["hasbattery"].ToString();
                                ldr_New["hastouch"] = uo["hastouch"].ToString();
                                ldr_New["isworkstation"] = uo["isworkstation"].ToString();
                                ldr_New["OperatingSystem"] = uo["OperatingSystem"].ToString();
                                ldr_New["lastpingdate"] = uo["lastpingdate"].ToString();
                                ldr_New["LastLoggedInUser"] = uo["LastLoggedInUser"].ToString();

                                // The session columns may be absent or unreadable. On failure each
                                // is left DBNull, which the ToString calls below turn into "".
                                try
                                {
                                    ldr_New["UserName"] = uo["UserName"].ToString();
                                }
                                catch { }
                                try
                                {
                                    ldr_New["Domain"] = uo["Domain"].ToString();
                                }
                                catch { }
                                try
                                {
                                    ldr_New["WorkstationName"] = uo["WorkstationName"].ToString();
                                }
                                catch { }

                                bool lbState = false;
                                try
                                {
                                    // Only the exact lowercase text "true" marks the computer as
                                    // wireless; NULL, "True" or anything else leaves it false.
                                    if (uo["wirelessstate"].ToString() == "true")
                                    {
                                        lbState = true;
                                    }
                                }
                                catch { }
                                string lsOnline = "";
                                try
                                {
                                    // Unboxing a DBNull ping date to DateTime? throws; the error
                                    // is logged and lsOnline stays "".
                                    lsOnline = mobj_Convert.GetImageForOnline((DateTime?)ldr_New["lastpingdate"], 10, lnDays, lbState, "", "", ldr_New["WorkstationName"].ToString(), ldr_New["UserName"].ToString(), ldr_New["Domain"].ToString());
                                }
                                catch (Exception ex) { writeToLogFile("getimageforonline: " + ex.Message, WelraNex.ClueLogLevel._2_INFO); }
                                // An empty or failed online lookup falls back to the dead image,
                                // so the classification below then yields "all dead".
                                if (lsOnline == "")
                                {
                                    lsOnline = "power_dead.svg";
                                }

                                ldr_New["shelper_software"] = "";
                                // If several software rows share the deployid, each one overwrites
                                // the last, and the final row read supplies the name. With no
                                // match the value stays "".
                                foreach (DataRow dr2 in ldt_Software.Select("deployid='" + dr["deployid"].ToString() + "'"))
                                {
                                    ldr_New["shelper_software"] = mobj_Convert.GetSoftwareName(dr2["manufacturertitle"].ToString(), dr2["product"].ToString(), dr2["version"].ToString(), dr2["releasename"].ToString(), dr2["releasename"].ToString(), "", dr2["packagetypeid"].ToString(), false, "");
                                }

                                //Images
                                try
                                {
                                    // GetImageForPC returns a file name, which is prefixed with
                                    // the application's image folder. Any failure leaves
                                    // shelper_image DBNull.
                                    ldr_New["shelper_image"] = lsApplicationPath + "/Content/images/" + mobj_Convert.GetImageForPC(ldr_New["HasBattery"].ToString(), ldr_New["PCManufacturer"].ToString(), ldr_New["PCModel"].ToString(), ldr_New["OperatingSystem"].ToString(), ldr_New["hastouch"].ToString(), ldr_New["isworkstation"].ToString());
                                }
                                catch { }
                                try
                                {
                                    ldr_New["simage_online"] = lsApplicationPath + "/Content/images/" + lsOnline;
                                }
                                catch { }
                                
                                string lsSearch = "";
                                // Free text that the hidden search tag carries for client-side
                                // filtering.
                                lsSearch = ldr_New["name"].ToString() + " " + ldr_New["pcmanufacturer"].ToString() + " " + ldr_New["pcmodel"].ToString() + " " + ldr_New["LastLoggedInUser"].ToString();


                                // The state is read from the online image path: a path containing
                                // "dead" gives "all dead", one containing "_on" gives "all alive
                                // online", and anything else gives "all alive". For example,
                                // ".../power_dead.svg" gives "all dead".
                                string lshelper = "all";
                                if(ldr_New["simage_online"].ToString().Contains("dead"))
                                {
                                    lshelper = "all dead";
                                }
                                else
                                {
                                    lshelper = "all alive";
                                    if (ldr_New["simage_online"].ToString().Contains("_on"))
                                    {
                                        lshelper = "all alive online";
                                    }
                                }
                                ldr_New["shelper_online"] = lshelper;

                                // A hidden div holding JSON-like text wrapped in single quotes.
                                // Its keys match form control ids, and the search text is
                                // HTML-encoded first.
                                ldr_New["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">'{ \"MainContent_txtComputerSearch\":\"" + WebUtility.HtmlEncode(lsSearch) + "\",\"MainContent_ddlAlive\":\"" + lshelper + "\"}'</div>";
                                ldr_New["shelper_searchtag"] = ldr_New["shelper_searchtag"].ToString().Replace("\\", " ");
                                ldt_Return.Rows.Add(ldr_New);
                            }
                            catch(Exception exc)
                            {
                                writeToLogFile("blockederror: " + exc.Message, WelraNex.ClueLogLevel._2_INFO);
                            }

                        }

                    }
                    mobj_Convert = null;
                    writeToLogFile("parsing done", WelraNex.ClueLogLevel._2_INFO);
                }
                catch (Exception ex) { writeToLogFile("ccccc " + ex.Message, WelraNex.ClueLogLevel._2_INFO); }

                
                
                writeToLogFile("end block [" + lsClientId + "]", WelraNex.ClueLogLevel._2_INFO);
            }
            
            // Sets the session back to READ COMMITTED before disconnecting, undoing the change
            // made when the connection opened.
            mobj_db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            mobj_db.Connected = false;
            mobj_db = null;
            writeToLogFile("end grd2Computer_NeedDataSource", WelraNex.ClueLogLevel._2_INFO);

            // Clone copies only the schema. Rows are then copied in the order Select returns them,
            // sorted by name and then shelper_software, so the returned table is already in that
            // order.
            DataTable ldt_Order = ldt_Return.Clone();
            foreach (DataRow ldr_New in ldt_Return.Select("", "name asc, shelper_software asc"))
            {
                DataRow ldr_New4 = ldt_Order.NewRow();
                foreach (DataColumn ldc_Clone in ldt_Order.Columns)
                {
                    ldr_New4[ldc_Clone.ColumnName] = ldr_New[ldc_Clone.ColumnName];
                }
                ldt_Order.Rows.Add(ldr_New4);
            }
            return ldt_Order;
        }

        /// <summary>
        /// Returns every computer of lsClientId that has a row for update lsHotfixId, with added
        /// columns for the PC, OS, online, patch-group and install-status images and a search tag.
        /// </summary>
        public static DataTable patchingGetDataComputersForPatch(string lsHotfixId, string lsClientId, string lsConnectionString, string lsApplicationPath)
        {
            clsDB mobj_db = new clsDB("");
            mobj_db.ConnectionString = lsConnectionString;
            mobj_db.Connected = true;
            mobj_db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            writeToLogFile("patchGuiRefreshComputersForPatch: hotfixid " + lsHotfixId, WelraNex.ClueLogLevel._2_INFO);

            // Null ids become "" and quotes are doubled once. These escaped values are reused in
            // every query below.
            string lsHotfixIdSql = (lsHotfixId ?? "").Replace("'", "''");
            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");

            // The OS catalogue is read once and used for both GetRealOS and the OS image lookup in
            // each row.
            DataTable ldt_os = mobj_db.GetDataTable("SELECT * FROM [pe_os]");

            string lsSql = "";
            lsSql += "SELECT *, ";
            // A customer-level allow flag for this update; it is NULL when the customer has no
            // row.
            lsSql = lsSql + "(SELECT TOP(1) [InstallAllow] FROM [trc_wu_CustomerUpdates] WHERE trc_wu_CustomerUpdates.[UpdateId]='" + lsHotfixIdSql + "' AND trc_wu_CustomerUpdates.[customerid]='" + lsClientIdSql + "') [CustomerInstallAllow], ";
            lsSql += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[Id]=[trc_ComputerMeta].[Computerid] AND [Name]='wirelessstate') [wirelessstate], ";
            lsSql += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[Id]=[trc_ComputerMeta].[Computerid] AND [Name]='compliancealias') [compliancealias], ";
            // Only unstarted tasks are considered (StartedDate IS NULL). The same Type value
            // separates TaskRefresh (equal) from TaskPatch (not equal).
            lsSql += "(SELECT TOP(1) [Id] FROM [pe_taskpatch] WHERE [ComputerId]=[trc_Computer].[Id] AND [Type]='C79EB122-E617-4D1C-9B88-9E45F7EE2206' AND [StartedDate] IS NULL) TaskRefresh, ";
            lsSql += "(SELECT TOP(1) [Id] FROM [pe_taskpatch] WHERE [ComputerId]=[trc_Computer].[Id] AND [Type]<>'C79EB122-E617-4D1C-9B88-9E45F7EE2206' AND [StartedDate] IS NULL) TaskPatch, ";
            lsSql += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
            lsSql += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";
            lsSql += "FROM [trc_Computer] ";
            // An inner join, so only computers with a row for this update are returned.
            // IsInstalled and InstallAllow, which are read later, arrive through SELECT *.
            lsSql += "JOIN [trc_wu_ComputerUpdates] ON [trc_Computer].[Id]=[trc_wu_ComputerUpdates].[ComputerID] ";
            lsSql = lsSql + "WHERE [UpdateId]='" + lsHotfixIdSql + "' AND [clientid]='" + lsClientIdSql + "' ";

            DataTable ldt_Computers = mobj_db.GetDataTable(lsSql);
            writeToLogFile(lsSql, WelraNex.ClueLogLevel._2_INFO);

            // Patch-group memberships for this client. Only the first membership found for a
            // computer is used to colour its cell.
            DataTable ldt_PatchgroupAssigns = mobj_db.GetDataTable("SELECT * FROM trc_wu_UpdatePatchGroupMembers JOIN [trc_wu_updatepatchgroup] on [trc_wu_updatepatchgroup].[id]=[trc_wu_UpdatePatchGroupMembers].PatchGroupId WHERE [clientid]='" + lsClientIdSql + "'");

            // Rows for one WMI config across all computers, with no client filter. They are
            // matched by computerid in the loop to get a workstation name.
            DataTable ldt_rawWMI = mobj_db.GetDataTable("select * from trc_rawWMI where WMIConfigId='3cc5269e-1b65-4c1b-9321-b6b310666cd7'");

            writeToLogFile("datatable: " + ldt_Computers.Rows.Count, WelraNex.ClueLogLevel._2_INFO);
            // Kept as a string here and converted only when the online image is built. A
            // non-numeric value makes that conversion throw, so simage_online stays DBNull.
            string lsAliveDays = "90";
            foreach (DataRow dr in mobj_db.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientIdSql + "' AND [sName]='hostdeaddays'").Rows)
            {
                lsAliveDays = dr["sValue"].ToString();
            }
            writeToLogFile("deaddays: " + lsAliveDays, WelraNex.ClueLogLevel._2_INFO);

            // The helper columns are added after the fill, so each starts as DBNull until the loop
            // sets it.
            ldt_Computers.Columns.Add("shelper_image", typeof(string));
            ldt_Computers.Columns.Add("shelper_statusimage", typeof(string));
            ldt_Computers.Columns.Add("simage_online", typeof(string));
            ldt_Computers.Columns.Add("simage_os", typeof(string));
            ldt_Computers.Columns.Add("shelper_searchtag", typeof(string));
            ldt_Computers.Columns.Add("simage_patchgroup", typeof(string));
            clsReport mobj_Report = new clsReport("");
            clsString mobj_Convert = new clsString();
            foreach (DataRow dr in ldt_Computers.Rows)
            {
                string lsWorkstationName = "";

                try
                {
                    // The last matching WMI row wins. Without a match the name stays "" when it is
                    // passed to GetRealOS.
                    foreach (DataRow ldr_WMI_SYSTEM in ldt_rawWMI.Select("computerid='" + dr["id"].ToString() + "'"))
                    {
                        lsWorkstationName = ldr_WMI_SYSTEM["name"].ToString();
                    }
                }
                catch { }

                // A transparent placeholder stays in place unless the resolved OS title matches a
                // pe_os row.
                dr["simage_os"] = lsApplicationPath + "/Content/images/transparent.png";
                string lsRealOS = clsString.GetRealOS(dr["OperatingSystem"].ToString(), lsWorkstationName, dr["Architecture"].ToString(), dr["ExactOS"].ToString(), ldt_os);
                // The last matching OS row wins. An os_id of 7, for example, gives
                // ".../os_7_256.png".
                foreach (DataRow dr2 in ldt_os.Select("oslongtitle='" + lsRealOS + "'"))
                {
                    dr["simage_os"] = lsApplicationPath + "/Content/images/os_" + dr2["os_id"].ToString() + "_256.png";
                }
                dr["shelper_image"] = lsApplicationPath + "/Content/images/" + mobj_Convert.GetImageForPC(dr["HasBattery"].ToString(), dr["PCManufacturer"].ToString(), dr["PCModel"].ToString(), dr["OperatingSystem"].ToString(), dr["hastouch"].ToString(), dr["isworkstation"].ToString());
                try
                {
                    // Wireless state is always passed as false here, and the session fields as
                    // null, unlike the blocked-issues grid.
                    dr["simage_online"] = lsApplicationPath + "/Content/images/" + mobj_Convert.GetImageForOnline((DateTime?)dr["lastpingdate"], 10, Convert.ToInt32(lsAliveDays), false, "", "", null, null, null);
                }
                catch { }
                try
                {
                    // A placeholder image with no title. It is replaced by one carrying the first
                    // group's HTML-encoded Title and Color when a membership exists.
                    dr["simage_patchgroup"] = "<img src='" + lsApplicationPath + "/Content/images/transparent.png' />";
                    DataRow[] ldrs_patchgroupassigns = ldt_PatchgroupAssigns.Select("MemberId='" + dr["id"].ToString() + "'");
                    if (ldrs_patchgroupassigns.Length > 0)
                    {
                        dr["simage_patchgroup"] = "<img src='" + lsApplicationPath + "/Content/images/transparent.png' title='" + WebUtility.HtmlEncode(ldrs_patchgroupassigns[0]["Title"].ToString()) + "' style='background-color: " + WebUtility.HtmlEncode(ldrs_patchgroupassigns[0]["Color"].ToString()) + ";' />";
                    }
                }
                catch { }


                // Case-insensitive "true" shows the green tick. Otherwise the allow flags decide
                // between the two error images.
                if (dr["IsInstalled"].ToString().ToLower() == "true")
                {
                    dr["shelper_statusimage"] = lsApplicationPath + "/Content/images/tick-button-green.svg";
                }
                else
                {
                    bool lbAllow = false;
                    try
                    {
                        // The customer flag is read first. The computer's InstallAllow then
                        // replaces it whenever it holds a bool, because a DBNull cast throws and
                        // keeps the earlier value. Customer true with computer NULL gives true;
                        // customer false with computer true gives true.
                        lbAllow = (bool)dr["CustomerInstallAllow"];
                    }
                    catch { }
                    try
                    {
                        lbAllow = (bool)dr["InstallAllow"];
                    }
                    catch { }

                    // Allowed but not installed shows error2.svg; not allowed shows error3.svg.
                    if (lbAllow)
                    {
                        dr["shelper_statusimage"] = lsApplicationPath + "/Content/images/error2.svg";
                    }
                    else
                    {
                        dr["shelper_statusimage"] = lsApplicationPath + "/Content/images/error3.svg";
                    }
                }
                // Uses a different key than the blocked grid and includes compliancealias. The
                // text is HTML-encoded, and backslashes are replaced on the next line.
                dr["shelper_searchtag"] = "<div style='display: none' class='searchtag'>{ 'MainContent_txtComputer2Search':'" + WebUtility.HtmlEncode(dr["name"].ToString() + " " + dr["compliancealias"].ToString() + " " + dr["pcmanufacturer"].ToString() + " " + dr["pcmodel"].ToString() + dr["LastLoggedInUser"].ToString()) + "' }</div>";
                dr["shelper_searchtag"] = dr["shelper_searchtag"].ToString().Replace("\\", " ");
            }
            // Restores READ COMMITTED before the connection is closed and released.
            mobj_db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            mobj_db.Connected = false;
            mobj_db = null;
            mobj_Convert = null;
            return ldt_Computers;
        }

        /// <summary>
        /// Creates a clsReport and returns the table from its GetAllLocalHardware, passing every
        /// argument through unchanged.
        /// </summary>
        public static DataTable GetDataComputerInfo(string lsComputerId, string lsClientId, string lsConnectionString, string lsApplicationPath, string lsServerMapPath)
        {
            clsReport mobj_clsreport = new clsReport("");
            return mobj_clsreport.GetAllLocalHardware(lsComputerId, lsClientId, lsConnectionString, lsApplicationPath, lsServerMapPath);
        }
    }
}
