/*
 * Builds the rows behind a staging grid of one client's computers, or of a single computer when an
 * id is given. One large SQL query fetches computer rows with schedule, network, session and
 * per-computer metadata through correlated subqueries. Several lookup tables are loaded once and
 * then filtered in memory for each row. The query result is copied into a new table that keeps
 * lastpingdate as a date and turns every other value into a string. Helper columns are then
 * appended and filled per row with image URLs, HTML snippets, progress text and a hidden search
 * tag. The session runs at READ UNCOMMITTED for the whole read and is set back to READ COMMITTED
 * before disconnecting.
 */
using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using System.IO;
using System.Web;
using System.Web.UI.WebControls;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Ionic.Zip;
using OffregLib;
using WelraNex;
using TracesAndDeliveries;
using System.Diagnostics.Eventing.Reader;


namespace elements
{
    public partial class clsWebElements
    {





        #region WorkSheet
        /// <summary>
        /// Returns at most 10000 rows, because of the TOP in the main query. lsComputerId ""
        /// selects every non-deleted computer of lsClientId; any other value narrows the result to
        /// that one id. lsApplicationPath prefixes every image and link URL, and lsMapPath is the
        /// file-system root under which content\menu.xml is looked for. liHostDeadDays is handed on
        /// to GetImageForOnline together with a fixed 10.
        /// </summary>
        public static DataTable stagingGetDataComputers(string lsClientId, string lsComputerId, int liHostDeadDays, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.Connected = true;

            // Dirty reads let the many following reads avoid waiting on writers' locks; the
            // isolation level stays on this session until the matching reset near the end of the
            // method.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            DataTable loMenuDataTable = new DataTable();
            // The menu file is read only when present. Any parse error, or a file with fewer than
            // two tables, is swallowed and leaves loMenuDataTable as an empty table.
            if (File.Exists(lsMapPath + @"\content\menu.xml") == true)
            {
                try
                {
                    DataSet loMenu = new DataSet();
                    loMenu.ReadXml(lsMapPath + @"\content\menu.xml");
                    loMenuDataTable = loMenu.Tables[1].Copy();
                }
                catch { }
            }

            // These three tables are loaded unfiltered by client. Backup/restore rows are later
            // matched by computerid, serial rows by computerid (value3 holds the serial), and the
            // OS table is passed whole to GetRealOS and GetImageForOS.
            DataTable loBackupRestoreTasks = loDB.GetDataTable("select * from pe_TaskBackupRestore", true);

            DataTable loWMIConfigId = loDB.GetDataTable("SELECT * FROM [trc_rawWMI] join cus_trc_WMIConfig on cus_trc_WMIConfig.Id=trc_rawWMI.WMIConfigId where Title3='SerialNumber'", true);
            DataTable loWMIOS = loDB.GetDataTable("select * from pe_os join pe_osfamily on pe_osfamily.osfamily_id=pe_os.osfamily_id", true);

            string lsQuery = "";
            
            // twice the same column for legacy reasons
            lsQuery += "SELECT TOP(10000) [trc_computer].*, [pe_schedule].[task_id], [pe_schedule].[os_id], [pe_schedule].[language_id], [pe_schedule].[profile_id], [pe_schedule].[iWipeD], [pe_nic].[macaddress], [pe_schedule].[iActive], ";

            // The model and Manufacturer aliases feed the search tag, while PCModel and
            // PCManufacturer are read by name for the icon and quality-check logic.
            lsQuery += "[PCModel] [model], [OperatingSystem], [ExactOS], [trc_rawTerminalSession].[WorkstationName], [trc_rawTerminalSession].[UserName], [trc_rawTerminalSession].[Domain], ";
            lsQuery += "[PCManufacturer] [Manufacturer], [HasBattery], ";
            lsQuery += "[lastpingdate], ";
            lsQuery += "[PCManufacturer], ";
            
            // Each of these four subqueries takes one related login with TOP(1) and no ORDER BY; a
            // host with no login relation gets NULL, which later becomes "".
            lsQuery += "(SELECT TOP(1) [pe_login].[login_id] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] WHERE [pe_loginrelation].[host_id]=[trc_computer].[id]) [login_id], ";
            lsQuery += "(SELECT TOP(1) [pe_login].[ObjectGuid] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] WHERE [pe_loginrelation].[host_id]=[trc_computer].[id]) [ObjectGuid], ";
            lsQuery += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] WHERE [pe_loginrelation].[host_id]=[trc_computer].[id]) [slogin], ";
            lsQuery += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] WHERE [pe_loginrelation].[host_id]=[trc_computer].[id]) [sfriendlyname], ";
            // A status meta value of '100' is excluded here, so a finished computer reads as
            // having no status; that is what the empty-string checks further down rely on.
            lsQuery += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='status' AND [Value]<>'100') [status], ";
            // Only statustext is ordered by TimeWritten, so it returns the newest text; the other
            // meta lookups take any matching row.
            lsQuery += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='statustext' ORDER BY [TimeWritten] DESC) [statustext], ";
            lsQuery += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='qualitycheck') [qualitycheck], ";
            lsQuery += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='mdmserver') [mdmserver], ";
            lsQuery += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='isprivate') [isprivate], ";
            lsQuery += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='vmwarevcloud') [vmwarevcloud], ";
            lsQuery += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='stagingos') [stagingos], ";
            lsQuery += "(SELECT TOP(1) [sValue] FROM [pe_configuration] WHERE [pe_configuration].[sName]='remotedesktop' AND [pe_configuration].[sValue]<>'cf6b9912-4913-47b2-af58-762b89c5dae4' AND [pe_configuration].[profile_id]=[pe_schedule].[profile_id]) [remotedesktop], ";
            lsQuery += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_Computer].[Id]=[trc_ComputerMeta].[Computerid] AND [Name]='compliancealias') [compliancealias], ";
            lsQuery += "(select top(1) [value] from [trc_ComputerMeta] where trc_ComputerMeta.computerid=trc_Computer.id and [name]='wirelessstate') [wirelessstate], ";
            lsQuery += "(select top(1) [value] from [trc_ComputerMeta] where trc_ComputerMeta.computerid=trc_Computer.id and [name]='donotdisturb') [donotdisturb], ";
            lsQuery += "(select top(1) [value] from [trc_ComputerMeta] where trc_ComputerMeta.computerid=trc_Computer.id and [name]='tokenerror') [tokenerror], ";
            lsQuery += "(select top(1) [value0] from trc_rawWMI where WMIConfigId='7dd7f9f0-3661-403d-8925-b36a7d5b24c4' and computerid=trc_Computer.Id) [realcomputername], ";
            lsQuery += "(select top(1) [value] from [trc_ComputerMeta] where trc_ComputerMeta.computerid=trc_Computer.id and [name]='uuid') [uuid], ";
            lsQuery += "(select top(1) [OSLongTitle] from [pe_os] where pe_os.os_id=pe_schedule.os_id) [targetos], ";
            // The constant keeps an iCountQCheck column present in the result.
            lsQuery += "0 [iCountQCheck], ";
            lsQuery += "(SELECT TOP(1) [MacAddress] FROM [pe_nic] WHERE [pe_nic].[host_id]=[trc_Computer].[Id]) MacAddress, ";
            // Secondary MAC taken from pe_networkinterface, whose column is spelled MacAdress; it
            // is used when the pe_nic MAC is empty or all zeros.
            lsQuery += "(SELECT TOP(1) [MacAdress] FROM [pe_networkinterface] WHERE [pe_networkinterface].[computerid]=[trc_Computer].[Id] and (macadress<>'' OR macaddress is not null)) MacAddressAlt, ";
            // Whole days since the last ping, e.g. a ping three days ago gives 3; NULL when
            // LastPingDate is NULL.
            lsQuery += "DATEDIFF(DAY, LastPingDate,  GETDATE()) [Age], ";
            // In C# the doubled backslashes become single ones in SQL, so the pattern
            // 'ROOT\\WPD\\%' reaches the server as ROOT\WPD\%. A non-empty id therefore means at
            // least one driver of this class remains after the three DeviceId patterns are
            // excluded.
            lsQuery += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";  // digitizer
            // Yields a count rather than a flag; 0 means no matching PCI rows. The count reaches
            // GetImageForPC as its string form.
            lsQuery += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";  // pci

            lsQuery += "FROM [trc_computer] ";

            lsQuery += "LEFT JOIN [pe_schedule] ON [trc_computer].[id]=[pe_schedule].[host_id] ";
            lsQuery += "LEFT JOIN [pe_task] ON [pe_task].[task_id]=[pe_schedule].[task_id] ";
            lsQuery += "LEFT JOIN [pe_nic] ON [pe_nic].[host_id]=[trc_computer].[id] ";
            // The subquery picks a single session in a connected, active or busy state with a
            // non-empty UserName, so the join never multiplies rows. Computers without such a
            // session get NULL WorkstationName, UserName and Domain.
            lsQuery += "LEFT JOIN trc_rawTerminalSession ON [trc_rawTerminalSession].[Id]=(SELECT TOP(1) [id] from [trc_rawTerminalSession] WHERE ([State]='wtsconnected' or [State]='wtsactive' or [state]='WTSBusy') and UserName<>'' AND [ComputerId]=[trc_Computer].[Id]) ";

            // Each condition ends in "AND " so further filters can be appended; the dangling one
            // is cut off afterwards.
            lsQuery += "WHERE [clientid]='" + SqlEscape(lsClientId) + "' AND ";
            lsQuery += "([trc_Computer].[Deleted]='false' OR [trc_Computer].[Deleted] IS NULL) AND ";

            if (lsComputerId != "") { lsQuery += "[trc_Computer].[Id]='" + SqlEscape(lsComputerId) + "' AND "; }
            // Drops the last four characters, the trailing "AND ", e.g. "... IS NULL) AND "
            // becomes "... IS NULL) " with a space left before ORDER BY.
            lsQuery = lsQuery.Substring(0, lsQuery.Length - 4);
            // SQL Server sorts NULL lowest, so with DESC the computers that have a pending status
            // come first, and each group is then ordered by name.
            lsQuery += "ORDER BY [status] DESC, [name] ASC";

            // The full SQL text is logged at info level, which helps trace slow or failing grid
            // loads.
            writeToLogFile("grdStaging: start " + lsQuery, ClueLogLevel._2_INFO);

            DataTable loComputerData = loDB.GetDataTable(lsQuery, true);

            foreach (DataRow loJam in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE  [client_id]='" + SqlEscape(lsClientId) + "' AND [sName]='remotetools'", true).Rows)
            {
                string lsRemoteTool = loJam["sValue"].ToString();
            }



            writeToLogFile("grdStaging: table done", ClueLogLevel._2_INFO);

            // The copy below ignores the source column types and makes every column a string
            // except lastpingdate, which keeps DateTime so the grid can sort by date.
            DataTable loDataTable = new DataTable();

            // create table from data-return (the fields are not altering)
            foreach (DataColumn loColumn in loComputerData.Columns)
            {
                if (loColumn.ColumnName.ToLower() == "lastpingdate")
                {
                    loDataTable.Columns.Add(loColumn.ColumnName, typeof(System.DateTime));
                }
                else
                {
                    // DataColumnCollection.Add throws on a name that is already present; the empty
                    // catch skips that column, so only one column of a repeated name survives.
                    try
                    {
                        loDataTable.Columns.Add(loColumn.ColumnName, typeof(string));
                    }
                    catch { }
                }
            }

            // fill table from data-return
            foreach (DataRow loComputerRow in loComputerData.Rows)
            {
                // Each value is copied by column name inside its own try, so one failing cell
                // leaves that cell DBNull without losing the row.
                DataRow loDataRow = loDataTable.NewRow();

                foreach (DataColumn loDataColumn in loComputerData.Columns)
                {
                    // if column is lastpingdate add as datetime so we can add custom sort
                    if (loDataColumn.ColumnName.ToLower() == "lastpingdate")
                    {
                        try { loDataRow[loDataColumn.ColumnName] = loComputerRow[loDataColumn.ColumnName]; }
                        catch { }
                    }
                    else
                    {
                        // ToString turns DBNull into "", which is why the rest of the method tests
                        // columns against "" rather than for null.
                        try { loDataRow[loDataColumn.ColumnName] = loComputerRow[loDataColumn.ColumnName].ToString(); }
                        catch { }
                    }
                }
                loDataTable.Rows.Add(loDataRow);
            }

            // The helper columns are added after the rows exist, so every row starts with DBNull
            // in them. All of them are strings except the two remote-visibility booleans.
            loDataTable.Columns.Add("datasource", typeof(string));
            loDataTable.Columns.Add("shelper_os", typeof(string));
            loDataTable.Columns.Add("shelper_name", typeof(string));
            loDataTable.Columns.Add("shelper_image", typeof(string));
            loDataTable.Columns.Add("shelper_groups", typeof(string));
            loDataTable.Columns.Add("shelper_simplegroups", typeof(string));
            loDataTable.Columns.Add("shelper_vncimage", typeof(string));
            loDataTable.Columns.Add("shelper_qcheckimage", typeof(string));
            loDataTable.Columns.Add("shelper_appstoreimage", typeof(string));
            loDataTable.Columns.Add("bhelper_active", typeof(string));
            loDataTable.Columns.Add("shelper_status", typeof(string));
            loDataTable.Columns.Add("shelper_statustext", typeof(string));
            loDataTable.Columns.Add("shelper_imagestatus", typeof(string));
            loDataTable.Columns.Add("shelper_table", typeof(string));
            loDataTable.Columns.Add("shelper_macaddress", typeof(string));
            loDataTable.Columns.Add("simage_online", typeof(string));
            loDataTable.Columns.Add("simage_private", typeof(string));
            loDataTable.Columns.Add("shelper_login", typeof(string));
            loDataTable.Columns.Add("shelper_loginsimple", typeof(string));
            loDataTable.Columns.Add("shelper_friendlyname", typeof(string));
            loDataTable.Columns.Add("bhelper_remotevisible", typeof(bool));
            loDataTable.Columns.Add("bhelper_remoteimgvisible", typeof(bool));
            loDataTable.Columns.Add("shelper_remotetext", typeof(string));
            loDataTable.Columns.Add("shelper_serial", typeof(string));
            loDataTable.Columns.Add("shelper_realos", typeof(string));
            loDataTable.Columns.Add("shelper_targetos", typeof(string));
            loDataTable.Columns.Add("shelper_username", typeof(string));

            loDataTable.Columns.Add("shelper_online", typeof(string));
            loDataTable.Columns.Add("shelper_searchtag", typeof(string));
            loDataTable.Columns.Add("shelper_tooltag", typeof(string));

            loDataTable.Columns.Add("shelper_osversion", typeof(string));
            loDataTable.Columns.Add("shelper_osbuild", typeof(string));
            loDataTable.Columns.Add("shelper_buildingid", typeof(string));

            writeToLogFile("generaltable", ClueLogLevel._2_INFO);
            // Each lookup below is fetched once for the whole client and filtered per computer
            // with DataTable.Select, so the row loop avoids a query per lookup. The four tables
            // passed by ref to GetBuildingId are the p2p settings, the building relations, the
            // gateways and the profbui settings.
            DataTable loGeneralTable = loDB.GetDataTable("select * from cus_General where sname like 'p2p%' and client_id='" + SqlEscape(lsClientId) + "'", true);

            writeToLogFile("loBuildingComputerRelationTable", ClueLogLevel._2_INFO);
            DataTable loBuildingComputerRelationTable = loDB.GetDataTable("select * from pe_BuildingComputerRelation join pe_building on pe_building.building_id=pe_BuildingComputerRelation.building_id where pe_building.client_id='" + SqlEscape(lsClientId) + "'", true);

            writeToLogFile("loGatewayTable", ClueLogLevel._2_INFO);
            DataTable loGatewayTable = loDB.GetDataTable("select gateway, trc_Computer.Id from pe_networkinterfaceipaddress join pe_networkinterface on pe_networkinterface.Id=pe_networkinterfaceipaddress.NetworkInterfaceId join trc_computer on trc_computer.Id=pe_NetworkInterface.ComputerId where trc_Computer.ClientId='" + SqlEscape(lsClientId) + "' and GateWay is not null", true);

            writeToLogFile("cus_General", ClueLogLevel._2_INFO);
            DataTable loCustomBuildingsAutoBuilding = loDB.GetDataTable("select * from cus_General where sname like 'profbui%' and client_id='" + SqlEscape(lsClientId) + "'", true);

            writeToLogFile("cus_trc_groupsRelation", ClueLogLevel._2_INFO);
            // Group relations are read for all clients, unlike the other lookups; the per-row
            // Select on computer_id narrows them.
            DataTable loCustomGroups = loDB.GetDataTable("SELECT * FROM [cus_trc_groupsRelation] JOIN [cus_trc_groups] ON [cus_trc_groups].[group_id]=[cus_trc_groupsRelation].[group_id]", false);

            writeToLogFile("pe_TaskInstallUninstallRepair", ClueLogLevel._2_INFO);
            // Any row left after this filter (two or more errors, excluding two specific messages)
            // turns a computer's quality-check icon into the deploy-red variant.
            DataTable loInstalUninstallErrors = loDB.GetDataTable("select * from pe_TaskInstallUninstallRepair where ErrorCount>=2 AND (LastErrorMessage<>'Sequence contains no elements' AND LastErrorMessage<>'Nullable object must have a value.')", true);

            writeToLogFile("pe_NetworkInterface", ClueLogLevel._2_INFO);
            DataTable loMacAdress = loDB.GetDataTable("select * from pe_NetworkInterface join trc_computer on trc_computer.id=pe_networkinterface.computerid where trc_computer.ClientId='" + SqlEscape(lsClientId) + "'", true);

            writeToLogFile("trc_rawWMI", ClueLogLevel._2_INFO);
            DataTable loWmiOsTable = loDB.GetDataTable("select * from trc_rawWMI where WMIConfigId='3cc5269e-1b65-4c1b-9321-b6b310666cd7'", true);

            writeToLogFile("trc_rawLDAPUserMeta", ClueLogLevel._2_INFO);
            DataTable loAbout = loDB.GetDataTable("SELECT * FROM trc_rawLDAPUserMeta JOIN trc_rawLDAPUser on trc_rawLDAPUser.Id=trc_rawLDAPUserMeta.UserId", true);

            writeToLogFile("cus_trc_CustomFieldContentComputer", ClueLogLevel._2_INFO);
            DataTable loCustomField = loDB.GetDataTable("SELECT * FROM cus_trc_CustomFieldContentComputer JOIN trc_Computer ON trc_Computer.Id=cus_trc_CustomFieldContentComputer.host_id WHERE trc_Computer.clientid='" + SqlEscape(lsClientId) + "'", true);

            writeToLogFile("trc_ComputerMeta", ClueLogLevel._2_INFO);
            DataTable loTrcComputerMeta = loDB.GetDataTable("SELECT * FROM trc_ComputerMeta where name='stagingverdict'", true);



            writeToLogFile("all prepared", ClueLogLevel._2_INFO);

            string lsIntuneTenant = "";

            DataTable loMetaTable = loDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + SqlEscape(lsClientId) + "'", true);
            // When several IntuneTenant rows exist, the last one read wins. The value is only
            // written to the log.
            DataRow[] loMetaResult = loMetaTable.Select("sname='IntuneTenant'");

            foreach (DataRow r in loMetaResult)
            {
                lsIntuneTenant = r["svalue"].ToString();
            }
            writeToLogFile("tenant is " + lsIntuneTenant, ClueLogLevel._2_INFO);

            string lsCurrentBuildingId = "";

            // The last buildingid row wins; the value is passed to GetBuildingId as the client's
            // current building.
            foreach (DataRow loJam in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + SqlEscape(lsClientId) + "' AND [sName]='buildingid'", true).Rows)
            {
                lsCurrentBuildingId = loJam["sValue"].ToString();
            }


            writeToLogFile("wmiostable has " + loWmiOsTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            clsReport loReport = new clsReport("");
            clsString loTraceCs = new clsString();

            foreach (DataRow loRow in loDataTable.Rows)
            {
                // datasource was just added and is DBNull for every row, which ToString turns into
                // "", so each row is set to deliveries.
                if (loRow["datasource"].ToString() == "") { loRow["datasource"] = "deliveries"; }

                loRow["shelper_realos"] = "";
                // x86 is kept only when the row has no architecture column at all, since the
                // indexer throws for an unknown name. A column that exists but holds no value
                // yields "".
                string lsArchitecture = "x86";
                try { lsArchitecture = loRow["architecture"].ToString(); }
                catch { }
                string lsInternalBuild = "";

                // With several WMI OS rows for one computer, the last one sets the build, the
                // derived version and lsInternalBuild.
                foreach (DataRow loOsVersionRow in loWmiOsTable.Select("computerid='" + loRow["id"].ToString() + "'"))
                {
                    loRow["shelper_osbuild"] = loOsVersionRow["Value1"].ToString();
                    loRow["shelper_osversion"] = clsString.GetWindowsVersionFromBuild("10", loOsVersionRow["Value1"].ToString());
                    lsInternalBuild = loOsVersionRow["name"].ToString();
                }

                try
                {
                    // On any failure shelper_realos stays "", and that empty value then reaches
                    // the ddlOS search value.
                    loRow["shelper_realos"] = clsString.GetRealOS(loRow["OperatingSystem"].ToString(), lsInternalBuild, lsArchitecture, loRow["ExactOS"].ToString(), loWMIOS);
                }
                catch { }

                loRow["shelper_targetos"] = "";
                try { loRow["shelper_targetos"] = loRow["targetos"].ToString(); }
                catch { }

                // The id comes from the computer row, while the profile comes from the joined
                // schedule and can be "".
                loRow["shelper_buildingid"] = clsString.GetBuildingId(loRow["id"].ToString(), lsCurrentBuildingId, loRow["profile_id"].ToString(), ref loGatewayTable, ref loBuildingComputerRelationTable, ref loGeneralTable, ref loCustomBuildingsAutoBuilding);

                loRow["shelper_name"] = loRow["name"].ToString();
                // With an alias set, the display name reads e.g. "Reception (PC-042)"; otherwise
                // it is the plain name.
                if (loRow["compliancealias"].ToString() != "")
                {
                    loRow["shelper_name"] = loRow["compliancealias"].ToString() + " (" + loRow["name"].ToString() + ")";
                }


                try
                {
                    // The last matching WMI row supplies the serial, and a Select failure leaves
                    // shelper_serial DBNull.
                    foreach (DataRow loSerialRow in loWMIConfigId.Select("computerid='" + loRow["id"].ToString() + "'"))
                    {
                        loRow["shelper_serial"] = loSerialRow["value3"].ToString();
                    }
                }
                catch { }

                // The two calls pass the same inputs and differ only in the final flag; one fills
                // shelper_login and the other shelper_loginsimple.
                loRow["shelper_login"] = loTraceCs.GetPCOwner(loRow["LastLoggedInUser"].ToString(), loRow["sLogin"].ToString(), loRow["sFriendlyName"].ToString(), lsApplicationPath, true);
                loRow["shelper_loginsimple"] = loTraceCs.GetPCOwner(loRow["LastLoggedInUser"].ToString(), loRow["sLogin"].ToString(), loRow["sFriendlyName"].ToString(), lsApplicationPath, false);

                loRow["shelper_friendlyname"] = loRow["sFriendlyName"].ToString();

                loRow["simage_private"] = lsApplicationPath + "/Content/images/transparent.png";
                // Any non-empty isprivate meta value, whatever its content, shows the private
                // icon.
                if (loRow["isprivate"].ToString() != "")
                {
                    loRow["simage_private"] = lsApplicationPath + "/Content/images/private_16.png";
                }

                loRow["simage_online"] = lsApplicationPath + "/Content/images/power_off.svg";
                {
                    bool wirelessState = false;
                    // Only the exact lowercase text "true" counts as wireless.
                    try { if (loRow["wirelessstate"].ToString() == "true") { wirelessState = true; } }
                    catch { }


                    try
                    {
                        // Convert.ToDateTime throws on a DBNull ping date, and the catch then
                        // keeps the power_off default.
                        loRow["simage_online"] = lsApplicationPath + "/Content/images/" + loTraceCs.GetImageForOnline(Convert.ToDateTime(loRow["lastpingdate"]), 10, liHostDeadDays,wirelessState,loRow["donotdisturb"].ToString(), loRow["tokenerror"].ToString(), loRow["WorkstationName"].ToString(), loRow["UserName"].ToString(), loRow["Domain"].ToString());
                    }
                    catch { }
                    // status is non-empty only for values other than 100, because of the query
                    // filter, so a pending computer always shows the loader whatever
                    // GetImageForOnline returned.
                    if (loRow["status"].ToString() != "")
                    {
                        loRow["simage_online"] = lsApplicationPath + "/Content/images/ajax-loader.gif";
                    }

                    loRow["bhelper_active"] = "yes";
                    // Anything except "1", including "" for a computer without a schedule, counts
                    // as inactive.
                    if (loRow["iActive"].ToString() != "1") { loRow["bhelper_active"] = "no"; }

                    loRow["shelper_imagestatus"] = lsApplicationPath + "/Content/images/transparent.png";
                    // E.g. an active computer with status "45" gets the loader image, "45%" and
                    // the latest status text.
                    if (loRow["status"].ToString() != "" && loRow["status"].ToString() != "100" && loRow["iActive"].ToString() == "1")
                    {
                        loRow["shelper_imagestatus"] = lsApplicationPath + "/Content/images/ajax-loader.gif";
                        loRow["shelper_status"] = loRow["status"].ToString() + "%";
                        loRow["shelper_statustext"] = loRow["statustext"].ToString();

                        int liStatus = Convert.ToInt32(loRow["status"].ToString());
                    }

                    // backup
                    if (loRow["task_id"].ToString() == "298b5bce-219f-4181-a9b9-83f47e10f942" && loRow["iActive"].ToString() == "1")
                    {
                        // A backup counts as running when a task row for this computer has a start
                        // date and no finish date; the fixed 20% replaces any percentage set
                        // above.
                        if (loBackupRestoreTasks.Select("[computerid]='" + loRow["Id"].ToString() + "' AND StartedDate is not null and FinishedDate is null").Length > 0)
                        {
                            loRow["shelper_imagestatus"] = lsApplicationPath + "/Content/images/ajax-loader.gif";
                            loRow["shelper_status"] = "20%";
                            loRow["shelper_statustext"] = "Performing backup.";
                        }
                    }

                    // restore
                    if (loRow["task_id"].ToString() != "298b5bce-219f-4181-a9b9-83f47e10f942" && loRow["task_id"].ToString() != "918df41b-cf98-4a81-8088-bebdd5d65097")
                    {
                        // For schedules whose task is neither of the two ids, an "initializing"
                        // status text (any case) with a status other than 100 reports a restore at
                        // 20%. This overrides the values set above.
                        if (loRow["statustext"].ToString().ToLower() == "initializing" && loRow["status"].ToString() != "100")
                        {
                            loRow["shelper_imagestatus"] = lsApplicationPath + "/Content/images/ajax-loader.gif";
                            loRow["shelper_status"] = "20%";
                            loRow["shelper_statustext"] = "Restoring backup.";
                        }

                    }

                    {
                        string macAddress = "";
                        macAddress = loRow["macaddress"].ToString();
                        // "000000000000" is treated like a missing MAC and replaced by the
                        // pe_networkinterface value, which may itself be "".
                        if (macAddress == "" || macAddress == "000000000000") { macAddress = loRow["MacAddressAlt"].ToString(); }
                        loRow["shelper_macaddress"] = macAddress;

                        loRow["shelper_image"] = lsApplicationPath + "/Content/images/" + loTraceCs.GetImageForPC(loRow["HasBattery"].ToString(), loRow["PCManufacturer"].ToString(), loRow["PCModel"].ToString(), loRow["OperatingSystem"].ToString(),loRow["hastouch"].ToString(), loRow["isworkstation"].ToString());

                        // Both id and client id are URL-encoded because the link is placed inside
                        // an href.
                        string lsQualityCheckLink = lsApplicationPath + "/Deliveries/Reports/QualityCheck?id=" + HttpUtility.UrlEncode(loRow["id"].ToString()) + "&clientid=" + HttpUtility.UrlEncode(lsClientId);

                        // Without a manufacturer the cell gets a bare transparent image and no
                        // link.
                        if (loRow["PCManufacturer"].ToString() == "")
                        {
                            loRow["shelper_qcheckimage"] = "<img src=\"" + lsApplicationPath + "/Content/images/transparent.png\" />";
                        }
                        else
                        {
                            // Only "1" selects the red icon; "0", "" and any other value give the
                            // normal one.
                            switch (loRow["qualitycheck"].ToString())
                            {
                                case "0":
                                    loRow["shelper_qcheckimage"] = "<a href=\"" + lsQualityCheckLink + "\" ><img src=\"" + lsApplicationPath + "/Content/images/icon_report_deliveries_16px.png\" border=0 /></a>";
                                    break;
                                case "1":
                                    loRow["shelper_qcheckimage"] = "<a href=\"" + lsQualityCheckLink + "\" ><img src=\"" + lsApplicationPath + "/Content/images/icon_report_deliveries_red_16px.png\" border=0 /></a>";
                                    break;
                                default:
                                    loRow["shelper_qcheckimage"] = "<a href=\"" + lsQualityCheckLink + "\" ><img src=\"" + lsApplicationPath + "/Content/images/icon_report_deliveries_16px.png\" border=0 /></a>";
                                    break;
                            }

                            if (loTrcComputerMeta.Select("computerid='" + loRow["id"].ToString() + "' and name='compatible'").Length > 0)
                            {
                                loRow["shelper_qcheckimage"] = "<a href=\"" + lsQualityCheckLink + "\" ><img src=\"" + lsApplicationPath + "/Content/images/icon_report_deliveries_16px.png\" border=0 /></a>";
                            }

                            // The checks run in order and each overwrites the last, so an install
                            // error shows deploy-red unless a later iOS, Android or Apple check
                            // resets it to the normal icon.
                            if (loInstalUninstallErrors.Select("ComputerId='" + loRow["id"].ToString() + "'").Length > 0)
                            {
                                loRow["shelper_qcheckimage"] = "<a href=\"" + lsQualityCheckLink + "\" ><img src=\"" + lsApplicationPath + "/Content/images/icon_report_deliveries_deployred_16px.png\" border=0 /></a>";
                            }

                            if (loRow["OperatingSystem"].ToString().ToUpper() == "IOS" || loRow["OperatingSystem"].ToString().ToLower().StartsWith("android"))
                            {
                                loRow["shelper_qcheckimage"] = "<a href=\"" + lsQualityCheckLink + "\" ><img src=\"" + lsApplicationPath + "/Content/images/icon_report_deliveries_16px.png\" border=0 /></a>";
                            }
                        }

                        if (loRow["PCManufacturer"].ToString().ToLower() == "apple")
                        {
                            loRow["shelper_qcheckimage"] = "<a href=\"" + lsQualityCheckLink + "\" ><img src=\"" + lsApplicationPath + "/Content/images/icon_report_deliveries_16px.png\" border=0 /></a>";
                        }


                        // The cid and clientid values go into this URL without encoding.
                        loRow["shelper_appstoreimage"] = lsApplicationPath + "/Deliveries/PackageStore?cid=" + loRow["id"].ToString() + "&clientid=" + lsClientId;

                        loRow["shelper_vncimage"] = lsApplicationPath + "/Content/images/transparent.png";
                        loRow["bhelper_remotevisible"] = true;
                        loRow["bhelper_remoteimgvisible"] = false;
                        loRow["shelper_remotetext"] = "";

                        if (loRow["PCModel"].ToString().ToLower().Contains("iphone") == true)
                        {
                            loRow["bhelper_remoteimgvisible"] = false;
                            loRow["bhelper_remotevisible"] = true;
                            loRow["shelper_vncimage"] = lsApplicationPath + "/Content/images/mobile_16.png";
                        }

                        if (loRow["PCModel"].ToString().ToLower().Contains("ipad") == true)
                        {
                            loRow["bhelper_remoteimgvisible"] = false;
                            loRow["bhelper_remotevisible"] = true;
                            loRow["shelper_vncimage"] = lsApplicationPath + "/Content/images/mobile_16.png";
                        }

                        if (loRow["OperatingSystem"].ToString().ToLower().Contains("android") == true)
                        {
                            loRow["bhelper_remoteimgvisible"] = false;
                            loRow["bhelper_remotevisible"] = true;
                            loRow["shelper_vncimage"] = lsApplicationPath + "/Content/images/mobile_16.png";
                        }

                        // The state is read back from the online image's file name. E.g. a
                        // power_off image gives "offline", then "alive offline", then "all alive
                        // offline"; an ajax loader gives "all alive online"; an image matching no
                        // pattern gives "all dead".
                        loRow["shelper_online"] = "dead";

                        if (loRow["simage_online"].ToString().Contains("power_on") == true || loRow["simage_online"].ToString().Contains("power_on_wireless") == true || loRow["simage_online"].ToString().Contains("power_on_logon_wireless") == true || loRow["simage_online"].ToString().Contains("ajax") == true)
                        {
                            loRow["shelper_online"] = "online";
                        }
                        if (loRow["simage_online"].ToString().Contains("logon") == true)
                        {
                            loRow["shelper_online"] += " loggedon";
                        }
                        if (loRow["simage_online"].ToString().Contains("power_off") == true)
                        {
                            loRow["shelper_online"] = "offline";
                        }

                        if (loRow["shelper_online"].ToString() != "dead")
                        {
                            loRow["shelper_online"] = "alive " + loRow["shelper_online"].ToString();
                        }
                        if (loRow["shelper_online"].ToString().ToLower().Contains("wireless"))
                        {
                            loRow["shelper_online"] = "wireless " + loRow["shelper_online"].ToString();
                        }
                        // A "broken" image prepends "alive offline" to whatever state was derived,
                        // e.g. "dead" becomes "alive offline dead" before the "all" prefix.
                        if (loRow["simage_online"].ToString().ToLower().Contains("broken"))
                        {
                            loRow["shelper_online"] = "alive offline " + loRow["shelper_online"].ToString();
                        }
                        // The leading "all" makes every row match the "all" choice of the alive
                        // filter.
                        loRow["shelper_online"] = "all " + loRow["shelper_online"].ToString();

                        loRow["shelper_os"] = clsString.GetImageForOS(loRow["OperatingSystem"].ToString(), lsInternalBuild, loRow["shelper_osbuild"].ToString(), lsArchitecture, loRow["ExactOS"].ToString(), loWMIOS, lsApplicationPath);

                        string lsGroups = "", lsGroupImageHtml = "";
                        string simplegroups = "";

                        // group
                        foreach (DataRow loGroup in loCustomGroups.Select("computer_id='" + loRow["Id"].ToString() + "'", "[sGroupTitle] ASC"))
                        {
                            lsGroups += " " + loGroup["group_id"].ToString();
                            // Title and colour are attribute-encoded because both go inside HTML
                            // attribute values.
                            lsGroupImageHtml += "<div title=\"" + HttpUtility.HtmlAttributeEncode(loGroup["sGroupTitle"].ToString()) + "\" style=\"float:left; width:10px; background-color:" + HttpUtility.HtmlAttributeEncode(loGroup["sColor"].ToString()) + ";\">&nbsp;</div>";
                            simplegroups += loGroup["sGroupTitle"].ToString() + ",";
                        }
                        loRow["shelper_groups"] = lsGroupImageHtml;

                        if(simplegroups.EndsWith(","))
                        {
                            // remove last
                            simplegroups = simplegroups.Substring(0, simplegroups.Length-1);
                        }
                        if (simplegroups == "")
                        {
                            simplegroups = "(unclassified)";
                        }

                        loRow["shelper_simplegroups"] = simplegroups;
                        



                        // Holds an HTML table with the name and, for computers that have a login,
                        // that login's custom fields; every value is HTML-encoded.
                        loRow["shelper_table"] = "<table>";
                        // add name anyway, little bit faster this way
                        loRow["shelper_table"] += "<tr><td>Name</td><td>" + HttpUtility.HtmlEncode(loRow["name"].ToString()) + "</td></tr>";

                        if (loRow["login_id"].ToString() != "")
                        {
                            // This query runs once per computer that has a login, so large grids
                            // make one extra round trip per such row.
                            foreach (DataRow loUserRow in loDB.GetDataTable("SELECT * FROM [cus_trc_CustomFieldContentLogin] JOIN cus_trc_CustomField ON cus_trc_CustomField.customfield_id=cus_trc_CustomFieldContentLogin.customfield_id WHERE [login_id]='" + SqlEscape(loRow["login_id"].ToString()) + "'", true).Rows)
                            {
                                loRow["shelper_table"] += "<tr><td>" + HttpUtility.HtmlEncode(loUserRow["sName"].ToString()) + ":</td><td><strong>" + HttpUtility.HtmlEncode(loUserRow["sValue"].ToString()) + "</strong></td></tr>";
                            }
                        }

                        loRow["shelper_table"] += "</table>";


                        //----------------------------------------------------------------------------------------------------------------------------------------------
                        // this is query for real time search. 
                        //----------------------------------------------------------------------------------------------------------------------------------------------

                        {
                        // get this computer mac/adress
                        string lsPeNicMac = "";
                        // All pe_NetworkInterface MACs of the computer are appended, separated by
                        // spaces, so a search on any of them matches.
                        foreach (DataRow loMac in loMacAdress.Select("computerid='" + loRow["id"].ToString() + "'"))
                        {
                            lsPeNicMac += " " + loMac["macadress"].ToString();
                        }

                        // add some stuff to the row that we can search on
                         loRow["shelper_searchtag"] = loRow["name"].ToString()
                            + " " + loRow["compliancealias"].ToString()
                            + " " + loRow["MacAddress"].ToString()
                            + " " + loRow["MacAddressAlt"].ToString()
                            + " " + lsPeNicMac
                            + " " + loRow["shelper_friendlyname"].ToString()
                            + " " + loRow["manufacturer"].ToString()
                            + " " + loRow["model"].ToString()
                            + " " + loRow["shelper_serial"].ToString()
                            + " " + loRow["LastLoggedInUser"].ToString()
                            + " " + loRow["sLogin"].ToString()
                            + " " + loRow["sFriendlyName"].ToString()
                            + " " + loRow["shelper_osversion"].ToString();

                        try
                        {
                            // The catch keeps the tag built so far if the ObjectGuid filter or a
                            // column lookup fails, for example on a value that breaks the Select
                            // expression.
                            foreach (DataRow loAboutRow in loAbout.Select("ObjectGuid='" + loRow["objectguid"].ToString() + "'"))
                            {
                                if (loAboutRow["value"].ToString() != "")
                                    loRow["shelper_searchtag"] += " " + loAboutRow["value"].ToString();
                            }
                        }
                        catch { }

                        try
                        {
                            foreach (DataRow loCustomFieldRow in loCustomField.Select("host_id='" + loRow["id"].ToString() + "'"))
                            {
                                if (loCustomFieldRow["sValue"].ToString() != "")
                                    loRow["shelper_searchtag"] += " " + loCustomFieldRow["sValue"].ToString();
                            }
                        }
                        catch { }




                        // Characters are stripped first and then HTML-encoded, because the tag is
                        // later embedded as text inside a div.
                        loRow["shelper_searchtag"] = HttpUtility.HtmlEncode(clsString.RemoveUglyJsonCharacters(loRow["shelper_searchtag"].ToString()));

                        // E.g. a computer with profile P gets "(all) P", and one without a profile
                        // gets "(all) (no profile)", so the profile filter can match either
                        // "(all)" or the specific value.
                        string tmpSearch = "(all)";
                        if (loRow["profile_id"].ToString() != "")
                        {
                            tmpSearch += " " + loRow["profile_id"].ToString();
                        }
                        else
                        {
                            tmpSearch += " (no profile)";
                        }
                        string tmpOs = "(all)";
                        tmpOs += " " + loRow["shelper_realos"].ToString();
                        tmpOs += " " + loRow["shelper_osbuild"].ToString();
                        tmpOs = HttpUtility.HtmlEncode(tmpOs);
                        // Wraps the search values in a hidden div whose JSON-like keys name the
                        // search box, profile, OS, alive, group and building filters. The building
                        // value is prefixed with "all" in the same way as the others.
                        loRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">{ \"MainContent_txtSearch\":\"" + loRow["shelper_searchtag"].ToString() + "\",\"ddlProfile\":\"" + tmpSearch + "\",\"ddlOS\":\"" + tmpOs + "\",\"ddlAlive\":\"" + loRow["shelper_online"].ToString() + "\",\"MainContent_ddlGroup3\":\"" + lsGroups + "\",\"ddlBuilding\":\"all " + loRow["shelper_buildingid"].ToString() + "\"}</div>";
                    }
                    }
                }

            }
            loTraceCs = null;

            // Restores the default isolation level before disconnecting, so the dirty-read setting
            // does not stay on the session.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            writeToLogFile("grdStaging: all done", ClueLogLevel._2_INFO);

            return loDataTable;



        }

        /// <summary>
        /// Doubles single quotes so a value fits inside a '...' SQL literal, e.g. it's becomes
        /// it''s. A null input returns null, which string concatenation treats as empty.
        /// </summary>
        private static string SqlEscape(string lsValue)
        {
            if (lsValue == null) { return null; }
            return lsValue.Replace("'", "''");
        }
        #endregion
    }








}
