/*
 * Builds two device report tables and formats the disk text they show.
 * reportHardwareGetDataDevicesPerMonth lists the non-deleted computers of one client, enriched by
 * SQL subqueries and then by helper columns holding image paths, OS build, owner, patch counts and
 * last reboot. reportHardwareGetDataHDD lists disk capacity for drives C to G across one or more
 * clients separated by semicolons, and appends Intune managed devices when a tenant is configured.
 * Each method opens its own clsDB connection, sets READ UNCOMMITTED, and loads the WMI OS rows and
 * the OS image table once. It reads the client's hostdeaddays setting and finally copies rows into
 * a clone, filtering on whether the online image path contains "dead". reportHardwareGetDataHDDSub
 * turns byte counts into the "used/total GB (percent)" text used for every drive column.
 */
using System;
using System.Linq;
using System.Data;

using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns one row per matching computer row, capped at 10000 by the query. lsDeadOnly
        /// chooses the filter at the end: "false" keeps rows not marked dead, "true" keeps only
        /// dead rows, and any other value keeps all of them. loPatchingTable must have an id column
        /// and the three shelper_open* columns, because they are copied into matching rows.
        /// lsConnectionString opens the connection, and lsApplicationPath prefixes every image URL.
        /// </summary>
        public static DataTable reportHardwareGetDataDevicesPerMonth(string lsClientId, DataTable loPatchingTable, string lsDeadOnly, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // Applies to the rest of this connection's session, so the reports below read without
            // waiting on writers' locks and may include uncommitted rows.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");



            // Both tables are loaded whole once, so each report row can be matched in memory with
            // DataTable.Select instead of running a query per row.
            DataTable loTable_WMI_OS = loDB.GetDataTable("select * from trc_rawWMI where WMIConfigId='3cc5269e-1b65-4c1b-9321-b6b310666cd7'", true);
            DataTable loTable_image = loDB.GetDataTable("select * from pe_os join pe_osfamily on pe_osfamily.osfamily_id=pe_os.osfamily_id", true);
            clsString loString = new clsString();



            // Default dead threshold in days. A cus_General hostdeaddays row for the client
            // overrides it, and when several rows exist the last one read wins.
            string lsDeventryDaysDead = "90";
            // The client id has single quotes doubled so it can sit inside a SQL string literal. A
            // null id becomes an empty string and matches only rows with client_id ''.
            foreach (DataRow loRow in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + (lsClientId ?? "").Replace("'", "''") + "' AND [sName]='hostdeaddays'", true).Rows) { lsDeventryDaysDead = loRow["sValue"].ToString(); }
            int liDeventryDaysDead = 90;
            // A non-numeric setting makes the conversion throw, and the swallowed exception leaves
            // the threshold at 90.
            try { liDeventryDaysDead = Convert.ToInt32(lsDeventryDaysDead); } catch { }

            DataTable loTable1 = new DataTable();

            string lsSQL = "";

            // The LEFT JOINs on pe_schedule, pe_task and pe_nic keep computers that have no
            // schedule or NIC. A computer with several matching schedule or pe_nic rows comes back
            // once per combination.
            lsSQL += "SELECT TOP(10000) [trc_computer].*, [pe_schedule].[task_id], [pe_schedule].[os_id], [pe_schedule].[language_id], [pe_schedule].[profile_id], [pe_schedule].[iWipeD], [pe_nic].[macaddress], [pe_schedule].[iActive], ";
            lsSQL += "[PCModel] [model], [OperatingSystem], [ExactOS], [trc_rawTerminalSession].[WorkstationName], [trc_rawTerminalSession].[UserName], [trc_rawTerminalSession].[Domain], ";
            lsSQL += "[PCManufacturer] [Manufacturer], [HasBattery], ";
            lsSQL += "[lastpingdate], ";
            lsSQL += "[PCManufacturer], ";
            // Each login subquery picks the first related login row through pe_loginrelation. It
            // yields NULL when the host has no login relation.
            lsSQL += "(SELECT TOP(1) [pe_login].[login_id] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] WHERE [pe_loginrelation].[host_id]=[trc_computer].[id]) [login_id], ";
            lsSQL += "(SELECT TOP(1) [pe_login].[ObjectGuid] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] WHERE [pe_loginrelation].[host_id]=[trc_computer].[id]) [ObjectGuid], ";
            lsSQL += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] WHERE [pe_loginrelation].[host_id]=[trc_computer].[id]) [slogin], ";
            lsSQL += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] WHERE [pe_loginrelation].[host_id]=[trc_computer].[id]) [sfriendlyname], ";
            // A status value of '100' is excluded here, so such computers get a NULL status. That
            // keeps them off the busy icon set later and places them with the no-status rows in
            // the ORDER BY.
            lsSQL += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='status' AND [Value]<>'100') [status], ";
            lsSQL += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='statustext' ORDER BY [TimeWritten] DESC) [statustext], ";
            lsSQL += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='qualitycheck') [qualitycheck], ";
            lsSQL += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='mdmserver') [mdmserver], ";
            lsSQL += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='isprivate') [isprivate], ";
            lsSQL += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='vmwarevcloud') [vmwarevcloud], ";
            lsSQL += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='stagingos') [stagingos], ";
            lsSQL += "(SELECT TOP(1) [sValue] FROM [pe_configuration] WHERE [pe_configuration].[sName]='remotedesktop' AND [pe_configuration].[sValue]<>'cf6b9912-4913-47b2-af58-762b89c5dae4' AND [pe_configuration].[profile_id]=[pe_schedule].[profile_id]) [remotedesktop], ";
            lsSQL += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[Id]=[trc_ComputerMeta].[Computerid] AND [Name]='compliancealias') [compliancealias], ";
            lsSQL += "(select top(1) [value] from [trc_ComputerMeta] where trc_ComputerMeta.computerid=trc_Computer.id and [name]='wirelessstate') [wirelessstate], ";
            lsSQL += "(select top(1) [value] from [trc_ComputerMeta] where trc_ComputerMeta.computerid=trc_Computer.id and [name]='donotdisturb') [donotdisturb], ";
            lsSQL += "(select top(1) [value] from [trc_ComputerMeta] where trc_ComputerMeta.computerid=trc_Computer.id and [name]='tokenerror') [tokenerror], ";
            // The trc_rawWMI subqueries pick rows by fixed WMIConfigId values and read value0 for
            // the given computer.
            lsSQL += "(select top(1) [value0] from trc_rawWMI where WMIConfigId='7dd7f9f0-3661-403d-8925-b36a7d5b24c4' and computerid=trc_Computer.Id) [realcomputername], ";
            lsSQL += "(select top(1) [value] from [trc_ComputerMeta] where trc_ComputerMeta.computerid=trc_Computer.id and [name]='uuid') [uuid], ";
            lsSQL += "(select top(1) [OSLongTitle] from [pe_os] where pe_os.os_id=pe_schedule.os_id) [targetos], ";
            // The reboot time comes from two sources, ComputerMeta here and WMI in the next
            // subquery. The row loop prefers the WMI value and falls back to this one.
            lsSQL += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='lastreboot') [lastrebootfrommeta], ";
            lsSQL += "(select TOP(1) [value0] from trc_rawWMI where WMIConfigId='50397eb3-292d-425b-9c56-fbed1c355da8' and trc_rawWMI.ComputerId=trc_Computer.id) [LastReboot], ";
            lsSQL += "0 [iCountQCheck], ";
            lsSQL += "(SELECT TOP(1) [MacAddress] FROM [pe_nic] WHERE [pe_nic].[host_id]=[trc_Computer].[Id]) MacAddress, ";
            lsSQL += "(SELECT TOP(1) [MacAdress] FROM [pe_networkinterface] WHERE [pe_networkinterface].[computerid]=[trc_Computer].[Id] and (macadress<>'' OR macaddress is not null)) MacAddressAlt, ";
            // Whole days since the last ping. It is NULL when LastPingDate is NULL.
            lsSQL += "DATEDIFF(DAY, LastPingDate,  GETDATE()) [Age], ";

            // Non-null when the computer has at least one driver row of the given class GUID
            // outside the excluded DeviceId prefixes. The "\\" in the C# string becomes a single
            // backslash in each LIKE pattern.
            lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
            // Counts WMI rows of the given config whose value1 starts with pci\ven_ and whose
            // value0 is non-empty. The count is 0 when none match, and it is handed to
            // GetImageForPC as text.
            lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";

            lsSQL += "FROM [trc_computer] ";
            lsSQL += "LEFT JOIN [pe_schedule] ON [trc_computer].[id]=[pe_schedule].[host_id] ";
            lsSQL += "LEFT JOIN [pe_task] ON [pe_task].[task_id]=[pe_schedule].[task_id] ";
            lsSQL += "LEFT JOIN [pe_nic] ON [pe_nic].[host_id]=[trc_computer].[id] ";
            // The session row is picked by a subquery: the first session in a connected, active or
            // busy state with a non-empty UserName. Computers without one still appear, with NULL
            // session columns that later read as empty strings.
            lsSQL += "LEFT JOIN trc_rawTerminalSession ON [trc_rawTerminalSession].[Id]=(SELECT TOP(1) [id] from [trc_rawTerminalSession] WHERE ([State]='wtsconnected' or [State]='wtsactive' or [state]='WTSBusy') and UserName<>'' AND [ComputerId]=[trc_Computer].[Id]) ";
            lsSQL += "WHERE [clientid]='" + (lsClientId ?? "").Replace("'", "''") + "' AND ";
            lsSQL += "([trc_Computer].[Deleted]='false' OR [trc_Computer].[Deleted] IS NULL) AND ";

            // Drops the trailing "AND " left by the last condition, so the clause ends with "IS
            // NULL) " before ORDER BY is appended.
            lsSQL = lsSQL.Substring(0, lsSQL.Length - 4);
            // In SQL Server, NULLs sort lowest under DESC, so computers with a pending status come
            // first, each group ordered by name.
            lsSQL += "ORDER BY [status] DESC, [name] ASC";

            clsWebElements.writeToLogFileX("grdStaging: start " + lsSQL, ClueLogLevel._2_INFO);
            loTable1 = loDB.GetDataTable(lsSQL, true);
            // Helper columns are added after the query so the loop can fill them. Every one starts
            // as DBNull, and rows that no step fills keep that value in the result.
            loTable1.Columns.Add("shelper_computername", typeof(string));
            loTable1.Columns.Add("shelper_status", typeof(string));
            loTable1.Columns.Add("shelper_statustext", typeof(string));
            loTable1.Columns.Add("shelper_imagestatus", typeof(string));
            loTable1.Columns.Add("shelper_image", typeof(string));
            loTable1.Columns.Add("shelper_os", typeof(string));
            loTable1.Columns.Add("shelper_osbuild", typeof(string));
            loTable1.Columns.Add("shelper_osversion", typeof(string));
            loTable1.Columns.Add("shelper_searchtag", typeof(string));
            loTable1.Columns.Add("shelper_login", typeof(string));
            loTable1.Columns.Add("simage_online", typeof(string));
            loTable1.Columns.Add("shelper_opennative", typeof(string));
            loTable1.Columns.Add("shelper_opendrivers", typeof(string));
            loTable1.Columns.Add("shelper_opensoftware", typeof(string));
            loTable1.Columns.Add("dhelper_lastreboot", typeof(DateTime));




            // Row enrichment. Each step runs per computer, and the steps that can fail are wrapped
            // in try blocks, so one bad value leaves a column empty instead of aborting the
            // report.
            foreach (DataRow loRow in loTable1.Rows)
            {
                loRow["shelper_computername"] = loRow["name"].ToString();
                // The try only covers a missing architecture column, which keeps "x86". A DBNull
                // value reads as an empty string, not as "x86".
                string lsArchitecture = "x86"; try { lsArchitecture = loRow["architecture"].ToString(); } catch { }

                string lsUsername = "";
                // When several WMI OS rows match the computer id, the last one decides the build,
                // the version and the username.
                foreach (DataRow loRow1 in loTable_WMI_OS.Select("computerid='" + loRow["id"].ToString() + "'"))
                {
                    loRow["shelper_osbuild"] = loRow1["Value1"].ToString();
                    loRow["shelper_osversion"] = clsString.GetWindowsVersionFromBuild("10", loRow1["Value1"].ToString());
                    lsUsername = loRow1["name"].ToString();
                }



                loRow["shelper_computername"] = loRow["name"].ToString();

                foreach (DataRow loRow1 in loTable_WMI_OS.Select("computerid='" + loRow["id"].ToString() + "'"))
                {
                    lsUsername = loRow1["name"].ToString();
                }

                // The file name returned by GetImageForPC is appended to the images folder under
                // lsApplicationPath.
                loRow["shelper_image"] =  lsApplicationPath + "/Content/images/" + loString.GetImageForPC(loRow["HasBattery"].ToString(), loRow["PCManufacturer"].ToString(), loRow["PCModel"].ToString(), loRow["OperatingSystem"].ToString(), loRow["hastouch"].ToString(),loRow["isworkstation"].ToString());
                // The OS image is chosen from several inputs: the computer's OperatingSystem and
                // ExactOS, the WMI username and build, the architecture, and the preloaded
                // pe_os/pe_osfamily table.
                loRow["shelper_os"] = clsString.GetImageForOS(loRow["OperatingSystem"].ToString(), lsUsername, loRow["shelper_osbuild"].ToString(), lsArchitecture, loRow["ExactOS"].ToString(), loTable_image, lsApplicationPath);


                bool lbWifiState = false;
                // Only the exact lowercase string "true" counts as wireless on. Any other value,
                // or NULL, leaves it false.
                try { if (loRow["wirelessstate"].ToString() == "true") { lbWifiState = true; } } catch { }
                // This is the icon when the online image cannot be computed. For example, a NULL
                // lastpingdate makes Convert.ToDateTime throw, and the catch keeps power_off.svg.
                loRow["simage_online"] = lsApplicationPath + "/Content/images/power_off.svg";
                try
                {
                    // The ping date, the value 10, the dead-days threshold and the state flags
                    // pass to GetImageForOnline. The final filter only checks whether the returned
                    // name contains "dead".
                    loRow["simage_online"] = lsApplicationPath + "/Content/images/" + loString.GetImageForOnline(Convert.ToDateTime(loRow["lastpingdate"]), 10, liDeventryDaysDead, lbWifiState, loRow["donotdisturb"].ToString(), loRow["tokenerror"].ToString(), loRow["WorkstationName"].ToString(), loRow["UserName"].ToString(), loRow["Domain"].ToString());
                }
                catch
                {
                }

                // Any remaining status value shows the loader image over the online icon. Only
                // rows whose status was missing or '100' keep their computed icon.
                if (loRow["status"].ToString() != "")
                {
                    loRow["simage_online"] = lsApplicationPath + "/Content/images/ajax-loader.gif";
                }

                loRow["shelper_login"] = loString.GetPCOwner(loRow["LastLoggedInUser"].ToString(), loRow["sLogin"].ToString(), loRow["sFriendlyName"].ToString(), lsApplicationPath, true);

                // Patch counts come from the caller's table by computer id. With no match the
                // three columns stay DBNull, and with several matches the last one wins.
                foreach (DataRow loRow1 in loPatchingTable.Select("id='" + loRow["id"].ToString() + "'"))
                {
                    loRow["shelper_opennative"] = loRow1["shelper_opennative"];
                    loRow["shelper_opendrivers"] = loRow1["shelper_opendrivers"];
                    loRow["shelper_opensoftware"] = loRow1["shelper_opensoftware"];
                }

                // The reboot time is rebuilt from the first 14 characters, read as yyyyMMddHHmmss
                // and reassembled as yyyy-MM-ddTHH:mm:ss. A value too short or not parseable
                // throws inside the inner try and keeps the 2000-01-01 sentinel.
                try
                {
                    DateTime ldDateTime = Convert.ToDateTime("2000-01-01");
                    try { ldDateTime = Convert.ToDateTime(loRow["lastreboot"].ToString().Substring(0, 4) + "-" + loRow["lastreboot"].ToString().Substring(4, 2) + "-" + loRow["lastreboot"].ToString().Substring(6, 2) + "T" + loRow["lastreboot"].ToString().Substring(8, 2) + ":" + loRow["lastreboot"].ToString().Substring(10, 2) + ":" + loRow["lastreboot"].ToString().Substring(12, 2)); } catch { }
                    // Only a time after the sentinel is accepted. Otherwise the ComputerMeta value
                    // is parsed the same way as a fallback.
                    if (ldDateTime > Convert.ToDateTime("2000-01-01"))
                    {
                        // The formatted string is stored in a DateTime column, so DataTable
                        // converts it back to a DateTime. A conversion failure is swallowed by the
                        // outer catch and leaves the column DBNull.
                        loRow["dhelper_lastreboot"] = ldDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
                    }
                    else
                    {
                        try { ldDateTime = Convert.ToDateTime(loRow["lastrebootfrommeta"].ToString().Substring(0, 4) + "-" + loRow["lastrebootfrommeta"].ToString().Substring(4, 2) + "-" + loRow["lastrebootfrommeta"].ToString().Substring(6, 2) + "T" + loRow["lastrebootfrommeta"].ToString().Substring(8, 2) + ":" + loRow["lastrebootfrommeta"].ToString().Substring(10, 2) + ":" + loRow["lastrebootfrommeta"].ToString().Substring(12, 2)); if (ldDateTime > Convert.ToDateTime("2000-01-01")) { loRow["dhelper_lastreboot"] = ldDateTime.ToString("yyyy-MM-ddTHH:mm:ss"); } } catch { }
                    }
                }
                catch
                {

                }
            }


            // Clone copies only the schema, with all added helper columns. Rows are copied column
            // by column by name, so the result is a separate table filtered on the dead marker.
            DataTable loTable1_clone = loTable1.Clone();
            foreach (DataRow oItem in loTable1.Rows)
            {
                if(lsDeadOnly=="false")
                {
                    if (!oItem["simage_online"].ToString().Contains("dead"))
                    {
                        DataRow loDataRow = loTable1_clone.NewRow();
                        foreach (DataColumn loColumn in loTable1_clone.Columns)
                        {
                            loDataRow[loColumn.ColumnName] = oItem[loColumn.ColumnName];
                        }
                        loTable1_clone.Rows.Add(loDataRow);
                    }
                }
                else if(lsDeadOnly=="true")
                {
                    if (oItem["simage_online"].ToString().Contains("dead"))
                    {
                        DataRow loDataRow = loTable1_clone.NewRow();
                        foreach (DataColumn loColumn in loTable1_clone.Columns)
                        {
                            loDataRow[loColumn.ColumnName] = oItem[loColumn.ColumnName];
                        }
                        loTable1_clone.Rows.Add(loDataRow);
                    }
                }
                else
                {
                    DataRow loDataRow = loTable1_clone.NewRow();
                    foreach (DataColumn loColumn in loTable1_clone.Columns)
                    {
                        loDataRow[loColumn.ColumnName] = oItem[loColumn.ColumnName];
                    }
                    loTable1_clone.Rows.Add(loDataRow);
                }
            }
           

            // The connection is closed only on this path. An exception thrown before here leaves
            // this method without reaching these lines.
            loDB.Connected = false;
            loDB = null;
            loString = null;
            return loTable1_clone;
        }



        /// <summary>
        /// Builds a disk-usage report for every client id in lsMultiClientId, separated by
        /// semicolons. A null lsMultiClientId throws at Split. An empty one becomes a single '' id.
        /// lsMapPath is the root for the per-client Graph cache folder. Rows whose online icon is
        /// marked dead are always dropped.
        /// </summary>
        public static DataTable reportHardwareGetDataHDD(string lsMultiClientId, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Grouping by Id and Name collapses the rows that the join with trc_rawHarddisk
            // produces per disk. MIN picks one value for the other computer columns. The join also
            // leaves out computers with no disk rows at all.
            string lsSQL = "select trc_computer.Id, trc_Computer.Name, min(trc_Computer.LastPingDate) [LastPingDate], min(trc_Computer.OperatingSystem) [OperatingSystem], min(trc_Computer.ExactOS) [ExactOS], min(trc_Computer.architecture) [architecture], ";
            // Each drive letter gets a total and a free subquery. A computer without that letter
            // gets NULL, which later makes Convert.ToInt64 throw, and the catch leaves the helper
            // columns for that drive empty.
            lsSQL += "(select top(1) trc_rawHarddisk.TotalBytes from trc_rawHarddisk where trc_rawHarddisk.ComputerId=trc_Computer.Id and Letter='c') [TotalC], ";
            lsSQL += "(select top(1) trc_rawHarddisk.FreeBytes from trc_rawHarddisk where trc_rawHarddisk.ComputerId=trc_Computer.Id and Letter='c') [FreeC], ";
            lsSQL += "(select top(1) trc_rawHarddisk.TotalBytes from trc_rawHarddisk where trc_rawHarddisk.ComputerId=trc_Computer.Id and Letter='d') [TotalD], ";
            lsSQL += "(select top(1) trc_rawHarddisk.FreeBytes from trc_rawHarddisk where trc_rawHarddisk.ComputerId=trc_Computer.Id and Letter='d') [FreeD], ";
            lsSQL += "(select top(1) trc_rawHarddisk.TotalBytes from trc_rawHarddisk where trc_rawHarddisk.ComputerId=trc_Computer.Id and Letter='e') [TotalE], ";
            lsSQL += "(select top(1) trc_rawHarddisk.FreeBytes from trc_rawHarddisk where trc_rawHarddisk.ComputerId=trc_Computer.Id and Letter='e') [FreeE], ";
            lsSQL += "(select top(1) trc_rawHarddisk.TotalBytes from trc_rawHarddisk where trc_rawHarddisk.ComputerId=trc_Computer.Id and Letter='f') [TotalF], ";
            lsSQL += "(select top(1) trc_rawHarddisk.FreeBytes from trc_rawHarddisk where trc_rawHarddisk.ComputerId=trc_Computer.Id and Letter='f') [FreeF], ";
            lsSQL += "(select top(1) trc_rawHarddisk.TotalBytes from trc_rawHarddisk where trc_rawHarddisk.ComputerId=trc_Computer.Id and Letter='g') [TotalG], ";
            lsSQL += "(select top(1) trc_rawHarddisk.FreeBytes from trc_rawHarddisk where trc_rawHarddisk.ComputerId=trc_Computer.Id and Letter='g') [FreeG], ";
            lsSQL += "(select top(1) [value1] from trc_rawWMI where WMIConfigId='ad83bc35-b213-4963-9b6e-431507413e79' and trc_Computer.id=trc_rawWMI.ComputerId) [Status], ";
            lsSQL += "(select top(1) trc_ComputerMeta.Value from trc_ComputerMeta where trc_ComputerMeta.ComputerId=trc_Computer.Id and [name]='tokenerror') [TokenError] ";
            lsSQL += "from trc_Computer ";
            lsSQL += "join trc_rawHarddisk on trc_Computer.Id=trc_rawHarddisk.ComputerId ";
            lsSQL += "where (";
            // Each client id becomes one quoted ClientId condition joined with OR. For "a;b" this
            // yields "ClientId='a' OR ClientId='b' OR " before trimming.
            foreach (string sItem in lsMultiClientId.Split(Convert.ToChar(";")))
            {
                lsSQL = lsSQL + "ClientId='" + sItem.Replace("'", "''") + "' OR ";
            }
            // Cutting three characters removes the final "OR " and keeps the space, so the clause
            // closes as "ClientId='b' )".
            lsSQL = lsSQL.Substring(0, lsSQL.Length - 3);
            lsSQL += ") ";
            lsSQL += "group by trc_Computer.Id, trc_Computer.Name ";
            lsSQL += "order by trc_Computer.Name ";
            clsWebElements.writeToLogFile("reporthardwaregetdatahdd: " + lsSQL, ClueLogLevel._2_INFO);



            DataTable loTable1 = loDB.GetDataTable(lsSQL, true);
            DataTable loTable_WMI_OS = loDB.GetDataTable("select * from trc_rawWMI where WMIConfigId='3cc5269e-1b65-4c1b-9321-b6b310666cd7'", true);
            DataTable loTable_image = loDB.GetDataTable("select * from pe_os join pe_osfamily on pe_osfamily.osfamily_id=pe_os.osfamily_id", true);
            clsString loString = new clsString();

            // With several clients the dead-days setting of the last listed client that has one is
            // used for every row. The value is not checked here, so it must parse as an integer
            // where the row loop converts it.
            string lsDeventryDaysDead = "90";
            foreach (string sItem in lsMultiClientId.Split(Convert.ToChar(";")))
            {
                foreach (DataRow loRow in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + sItem.Replace("'", "''") + "' AND [sName]='hostdeaddays'", true).Rows) { lsDeventryDaysDead = loRow["sValue"].ToString(); }
            }


            DataTable loTable0 = new DataTable();

            // Columns.Add with only a name creates string columns. Every copied value is stored as
            // text, which also lets the Intune rows later put their non-numeric ids into the id
            // column.
            foreach (DataColumn loColumn in loTable1.Columns)
            {
                loTable0.Columns.Add(loColumn.ColumnName);
            }

            foreach (DataRow loRow in loTable1.Rows)
            {
                DataRow loDataRow = loTable0.NewRow();
                foreach (DataColumn loColumn in loTable1.Columns)
                {
                    loDataRow[loColumn.ColumnName] = loRow[loColumn.ColumnName];
                }
                loTable0.Rows.Add(loDataRow);
            }


            // The query already returns the column as "Name". Add would not throw for a name that
            // differs only in case, but make a second, empty "name" column that the reads below
            // would pick, so it is added only when no column of that name exists in any case.
            try
            {
                if (!loTable0.Columns.Contains("name"))
                    loTable0.Columns.Add("name", typeof(string));
            }
            catch
            {

            }
            loTable0.Columns.Add("shelper_computername", typeof(string));
            loTable0.Columns.Add("ihelper_cpercent", typeof(int));
            loTable0.Columns.Add("ihelper_dpercent", typeof(int));
            loTable0.Columns.Add("ihelper_epercent", typeof(int));
            loTable0.Columns.Add("ihelper_fpercent", typeof(int));
            loTable0.Columns.Add("ihelper_gpercent", typeof(int));
            loTable0.Columns.Add("ihelper_cstatus", typeof(int));
            loTable0.Columns.Add("ihelper_dstatus", typeof(int));
            loTable0.Columns.Add("ihelper_estatus", typeof(int));
            loTable0.Columns.Add("ihelper_fstatus", typeof(int));
            loTable0.Columns.Add("ihelper_gstatus", typeof(int));
            loTable0.Columns.Add("shelper_cdrive", typeof(string));
            loTable0.Columns.Add("shelper_ddrive", typeof(string));
            loTable0.Columns.Add("shelper_edrive", typeof(string));
            loTable0.Columns.Add("shelper_fdrive", typeof(string));
            loTable0.Columns.Add("shelper_gdrive", typeof(string));
            loTable0.Columns.Add("simage_online", typeof(string));
            loTable0.Columns.Add("simage_os", typeof(string));

            // Per-row enrichment. The OS image and online icon calls are not guarded, so an
            // exception there ends the whole method. Each drive computation has its own try, so a
            // missing drive only leaves its columns empty.
            foreach (DataRow loRow in loTable0.Rows)
            {
                loRow["shelper_computername"] = loRow["name"].ToString();

                string lsUsername = "";
                string lsOS = "";
                // The last matching WMI OS row supplies both the build passed as lsOS and the
                // username.
                foreach (DataRow loRow1 in loTable_WMI_OS.Select("computerid='" + loRow["id"].ToString() + "'"))
                {
                    lsOS = loRow1["Value1"].ToString();
                    lsUsername = loRow1["name"].ToString();
                }


                loRow["simage_os"] = clsString.GetImageForOS(loRow["OperatingSystem"].ToString(), lsUsername, lsOS, loRow["architecture"].ToString(), loRow["ExactOS"].ToString(), loTable_image, lsApplicationPath);
                // LastPingDate is now a string column, so Convert.ToDateTime parses its text. A
                // computer without a ping date gives an empty string, and that throws out of the
                // method.
                loRow["simage_online"] = lsApplicationPath + "/content/images/" + loString.GetImageForOnline(Convert.ToDateTime(loRow["LastPingDate"]), 10, Convert.ToInt32(lsDeventryDaysDead), false, "", loRow["tokenerror"].ToString());


                try
                {
                    // GetHDDPercent and GetHDDStatus each receive total and free bytes, and the
                    // status call also receives the shared Status value from WMI. The results go
                    // into int columns.
                    loRow["ihelper_cpercent"] = clsString.GetHDDPercent(Convert.ToInt64(loRow["totalc"]), Convert.ToInt64(loRow["freec"]));
                }
                catch
                {

                }
                try
                {
                    loRow["ihelper_dpercent"] = clsString.GetHDDPercent(Convert.ToInt64(loRow["totald"]), Convert.ToInt64(loRow["freed"]));
                }
                catch
                {

                }
                try
                {
                    loRow["ihelper_epercent"] = clsString.GetHDDPercent(Convert.ToInt64(loRow["totale"]), Convert.ToInt64(loRow["freee"]));
                }
                catch
                {

                }
                try
                {
                    loRow["ihelper_fpercent"] = clsString.GetHDDPercent(Convert.ToInt64(loRow["totalf"]), Convert.ToInt64(loRow["freef"]));
                }
                catch
                {

                }
                try
                {
                    loRow["ihelper_gpercent"] = clsString.GetHDDPercent(Convert.ToInt64(loRow["totalg"]), Convert.ToInt64(loRow["freeg"]));
                }
                catch
                {

                }
                try
                {
                    loRow["ihelper_cstatus"] = clsString.GetHDDStatus(Convert.ToInt64(loRow["totalc"]), Convert.ToInt64(loRow["freec"]), loRow["status"].ToString());
                }
                catch
                {

                }
                try
                {
                    loRow["ihelper_dstatus"] = clsString.GetHDDStatus(Convert.ToInt64(loRow["totald"]), Convert.ToInt64(loRow["freed"]), loRow["status"].ToString());
                }
                catch
                {

                }
                try
                {
                    loRow["ihelper_estatus"] = clsString.GetHDDStatus(Convert.ToInt64(loRow["totale"]), Convert.ToInt64(loRow["freee"]), loRow["status"].ToString());
                }
                catch
                {

                }
                try
                {
                    loRow["ihelper_fstatus"] = clsString.GetHDDStatus(Convert.ToInt64(loRow["totalf"]), Convert.ToInt64(loRow["freef"]), loRow["status"].ToString());
                }
                catch
                {

                }
                try
                {
                    loRow["ihelper_gstatus"] = clsString.GetHDDStatus(Convert.ToInt64(loRow["totalg"]), Convert.ToInt64(loRow["freeg"]), loRow["status"].ToString());
                }
                catch
                {

                }
                try
                {
                    // The drive text comes from reportHardwareGetDataHDDSub below. For example,
                    // 500,000,000,000 total and 100,000,000,000 free bytes give "372/465 GB
                    // (80%)".
                    loRow["shelper_cdrive"] = reportHardwareGetDataHDDSub(Convert.ToInt64(loRow["totalc"]), Convert.ToInt64(loRow["freec"]));
                }
                catch
                {

                }
                try
                {
                    loRow["shelper_ddrive"] = reportHardwareGetDataHDDSub(Convert.ToInt64(loRow["totald"]), Convert.ToInt64(loRow["freed"]));
                }
                catch
                {

                }
                try
                {
                    loRow["shelper_edrive"] = reportHardwareGetDataHDDSub(Convert.ToInt64(loRow["totale"]), Convert.ToInt64(loRow["freee"]));
                }
                catch
                {

                }
                try
                {
                    loRow["shelper_fdrive"] = reportHardwareGetDataHDDSub(Convert.ToInt64(loRow["totalf"]), Convert.ToInt64(loRow["freef"]));
                }
                catch
                {

                }
                try
                {
                    loRow["shelper_gdrive"] = reportHardwareGetDataHDDSub(Convert.ToInt64(loRow["totalg"]), Convert.ToInt64(loRow["freeg"]));
                }
                catch
                {

                }
            }

            //manageddevices
            foreach (string sItem in lsMultiClientId.Split(Convert.ToChar(";")))
            {
                // Each client's IntuneTenant setting is read from cus_pe_General, and the last
                // matching row wins. An empty tenant skips the Graph part for that client.
                string lsTenant = "";
                foreach (DataRow loRow in loDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + sItem.Replace("'", "''") + "'", true).Select("sname='IntuneTenant'")) { lsTenant = loRow["svalue"].ToString(); }


                if (lsTenant != "")
                {
                    clsMSGraphAPI loGraph = new clsMSGraphAPI();
                    // Tokens are obtained for the tenant with a cache folder per client under
                    // lsMapPath. This has to happen before the managed-device query on the same
                    // clsMSGraphAPI instance.
                    loGraph.getAccessTokens(lsTenant, lsMapPath + "\\FentatiaData\\clients\\" + sItem + "\\graphcache", false);
                    clsWebElements.writeToLogFileX("reportSoftwareGetDataTopInstalledInitIntune getting manageddevices table", ClueLogLevel._2_INFO);
                    DataTable loManagedDevices = loGraph.getManagedDevices(false, false);

                    loGraph.getUserExperienceAnalyticsDeviceStartup(false);
                    loGraph.getUserExperienceAnalyticsDevicePerformance(false);

                    // The last sync time is normalised to yyyy-MM-ddTHH:mm:ss text. An unparseable
                    // or empty value stays "", which later makes the online icon call throw and be
                    // skipped.
                    loManagedDevices.Columns.Add("shelper_lastsyncdatetime", typeof(string));
                    foreach (DataRow loRowtmp in loManagedDevices.Rows)
                    {
                        loRowtmp["shelper_lastsyncdatetime"] = "";
                        try { loRowtmp["shelper_lastsyncdatetime"] = Convert.ToDateTime(loRowtmp["lastSyncDateTime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss"); } catch { }
                    }
                    foreach (DataRow oItemManagedDevices in loManagedDevices.Rows)
                    {
                        // The comparison is exact and case-sensitive, so only devices whose
                        // operatingSystem is not exactly "iOS" or "Android" are added.
                        if (oItemManagedDevices["operatingSystem"].ToString() != "iOS" && oItemManagedDevices["operatingSystem"].ToString() != "Android")
                        {
                            clsWebElements.writeToLogFile("manageddevice " + oItemManagedDevices["id"].ToString() + ": " + oItemManagedDevices["deviceName"].ToString(), ClueLogLevel._2_INFO);
                            // Each managed device becomes a new row with only id, name, OS image,
                            // online icon and C-drive columns set. The computer columns from SQL
                            // and drives D to G stay DBNull.
                            DataRow loRow = loTable0.NewRow();

                            loRow["id"] = oItemManagedDevices["id"].ToString();
                            loRow["name"] = oItemManagedDevices["deviceName"].ToString();
                            loRow["shelper_computername"] = oItemManagedDevices["deviceName"].ToString();


                            clsWebElements.writeToLogFile("manageddevicx " + oItemManagedDevices["id"].ToString() + ": " + loRow["name"].ToString(), ClueLogLevel._2_INFO);

                            // Managed devices have no WMI data, so a fixed Windows x64 description
                            // selects their OS image.
                            try{ loRow["simage_os"] = clsString.GetImageForOS("Windows", "", "", "x64", "", loTable_image, lsApplicationPath);} catch { }
                            try{ loRow["simage_online"] = lsApplicationPath + "/content/images/" + loString.GetImageForOnline(Convert.ToDateTime(oItemManagedDevices["shelper_lastsyncdatetime"]), 10, Convert.ToInt32(lsDeventryDaysDead), false, "", ""); }catch { }
                            // The device's total and free storage are treated as drive C for
                            // percentage, status and text.
                            try{ loRow["ihelper_cpercent"] = clsString.GetHDDPercent(Convert.ToInt64(oItemManagedDevices["totalStorageSpaceInBytes"]), Convert.ToInt64(oItemManagedDevices["freeStorageSpaceInBytes"]));}catch { }
                            try{ loRow["ihelper_cstatus"] = clsString.GetHDDStatus(Convert.ToInt64(oItemManagedDevices["totalStorageSpaceInBytes"]), Convert.ToInt64(oItemManagedDevices["freeStorageSpaceInBytes"]),"");}catch { }

                            try{ loRow["shelper_cdrive"] = reportHardwareGetDataHDDSub(Convert.ToInt64(oItemManagedDevices["totalStorageSpaceInBytes"]), Convert.ToInt64(oItemManagedDevices["freeStorageSpaceInBytes"]));}catch { }
                            try{ loRow["simage_online"] = lsApplicationPath + "/content/images/" + loString.GetImageForOnline(Convert.ToDateTime(oItemManagedDevices["shelper_lastsyncdatetime"]), 10, Convert.ToInt32(lsDeventryDaysDead), false, "", ""); }catch { }


                            // A device whose online icon could not be computed has a DBNull
                            // simage_online. It reads as "" in the filter below, so that device is
                            // kept.
                            loTable0.Rows.Add(loRow);
                        }
                    }
                }

                
            }
            // Only rows whose online image path does not contain "dead" are copied. This covers
            // both computer rows and Intune rows.
            DataTable loTable0_clone = loTable0.Clone();
            foreach (DataRow oItem in loTable0.Rows)
            {
                bool lbRecord = true;
                if (oItem["simage_online"].ToString().Contains("dead")) { lbRecord = false; }
                if(lbRecord)
                {
                    DataRow loDataRow = loTable0_clone.NewRow();
                    foreach (DataColumn loColumn in loTable0.Columns)
                    {
                        loDataRow[loColumn.ColumnName] = oItem[loColumn.ColumnName];
                    }
                    loTable0_clone.Rows.Add(loDataRow);
                }
            }


            loDB.Connected = false;
            loDB = null;
            loString = null;
            return loTable0_clone;
        }


        /// <summary>
        /// Returns used and total size in whole GiB, with the used share as a rounded percentage.
        /// Integer division truncates each figure, so sizes under 1 GiB show as 0.
        /// </summary>
        public static string reportHardwareGetDataHDDSub(long liTotal, long liFree)
        {
            string lsReturn = "";

            // Despite their names, total holds the used GiB (total minus free) and free holds the
            // total GiB.
            long total = Convert.ToInt64((liTotal - liFree) / 1024 / 1024 / 1024);
            long free = Convert.ToInt64(liTotal / 1024 / 1024 / 1024);
            lsReturn = total.ToString() + "/" + free.ToString();
            try
            {
                // If the total GiB is 0, the division gives NaN or infinity, Convert.ToInt32
                // throws OverflowException, and the text stays without the " GB (...)" part.
                double lidouble = Convert.ToDouble(total) / Convert.ToDouble(free);
                lidouble *= 100;
                // Convert.ToInt32 rounds to the nearest integer, with halves going to the even
                // neighbour. A ratio of 0.805 becomes 80.5 and then 80.
                lsReturn = lsReturn + " GB (" + Convert.ToString(Convert.ToInt32(lidouble)) + "%)";
            }
            catch { }


            // A drive smaller than 1 GiB, or with no bytes, produces "0/0", which is returned as
            // an empty string so the cell stays blank.
            if (lsReturn == "0/0") { lsReturn = ""; }

            return lsReturn;
        }
    }
}
