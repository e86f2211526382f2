/*
 * Builds the table of computers (or, for one package type, LDAP user rows) that a software report
 * lists for one or more clients, chosen by a selector type and value. The method opens a database
 * connection with dirty reads and derives a client filter and a host-dead day count from the
 * semicolon-separated client ids. It then preloads lookup tables that the DeployID path hands to
 * clsReport. A switch on lsType fills loComputerTable2 from a type-specific query or report call
 * and adds an owner column. A shared pass then adds client name, device, online and OS image
 * columns plus a report link to each row, and rows whose online image contains "dead" are dropped
 * before the isolation level is restored and the connection closed.
 */
using System;
using System.Linq;
using System.Data;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using System.Net.Http.Headers;
using System.Net.Http;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
    public static DataTable reportSoftwareGetDataComputersForSoftware(string lsMultiClientId, string lsValue, string lsType, string lsConnectionString, string lsApplicationPath, string lsMapPath)
		 {


			 // One clsDB instance serves every query in the method. Its ConnectionString and
			 // TimeOut are assigned before Connected is switched on, and it is switched off again
			 // only after the final table has been built.
			 clsDB loDB = new clsDB("");

			 loDB.ConnectionString = lsConnectionString;
			 // The long timeout applies to every GetDataTable call below, including the wide
			 // correlated-subquery selects on trc_Computer.
			 loDB.TimeOut = 1800;
			 loDB.Connected = true;

			 

			 string lsSQL = "";



			 lsSQL = "";
			 // Every read below runs with READ UNCOMMITTED on this connection. The level is set
			 // back to READ COMMITTED just before the connection is released at the end, so any
			 // code that returns early would leave it changed.
			 loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");


			 // "90" is used only when no selected client has a hostdeaddays row. Later it is
			 // converted with Convert.ToInt32 and passed to GetImageForOnline as the day
			 // threshold.
			 string lsGreenDays = "90";

			// Each client in the list is checked in order and each matching row overwrites
			// lsGreenDays, so the last client that has a setting wins. For "a;b" with values 30
			// for a and 60 for b, the result is "60".
			foreach (string lsCurClient in lsMultiClientId.Split(Convert.ToChar(";")))
			{
				foreach (DataRow loRow in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsCurClient.Replace("'", "''") + "' AND [sName]='hostdeaddays'", true).Rows)
				{
					lsGreenDays = loRow["sValue"].ToString();

				}

			}





			writeToLogFile("multiclientid: " + lsMultiClientId, ClueLogLevel._2_INFO);

			 // Builds an OR chain of quoted client ids with single quotes doubled. Empty segments,
			 // such as the one after a trailing semicolon, are skipped. For "a;b;" the result is
			 // "[client_id]='a' OR [client_id]='b' OR ".
			 string lsClientWhere = "";
				foreach (string lsCurClient in lsMultiClientId.Split(Convert.ToChar(";")))
				{
					if (lsCurClient != "") { 
					 lsClientWhere += "[client_id]='" + lsCurClient.Replace("'", "''") + "' OR ";
					 }
				}
			 


			 // " OR " is four characters but only three are cut, so "...='b' OR " becomes "...='b'
			 // " with a trailing space. That space is harmless inside the surrounding parentheses.
			 if (lsClientWhere.EndsWith(" OR ")) 
			 {
				lsClientWhere = lsClientWhere.Substring(0, lsClientWhere.Length - 3);
			 }


			 DataTable loMetaTable;
			 DataTable loInstallReferences;
			 DataTable loUninstallStrings;
			 DataTable ldtStagedSearch;
			 DataTable ldtLicenseKeyUsed;
			 DataTable loLicense;
			 DataTable ldtSchedules;
			 // The tables loaded from here to loRawWMI are read once, without a client filter
			 // unless the query includes lsClientWhere. The DeployID default branch then hands
			 // them together to GetAssignedTableByDeployIDY instead of querying per computer.
			 loMetaTable = loDB.GetDataTable("select * from trc_ComputerMeta where [name] LIKE 'detect%'", true);

			 loInstallReferences = loDB.GetDataTable("select * from pe_TaskInstallUninstallRepair order by [CreatedDate] DESC", true);

			 loUninstallStrings = loDB.GetDataTable("select * from trc_rawRegistry where name='uninstallstring'", true);

			 // Keeps staging rows only when the staged deploy id appears in a software group
			 // linked to the schedule's profile for the same host.
			 ldtStagedSearch = loDB.GetDataTable("select * from pe_staging join pe_schedule on pe_staging.ComputerId=pe_schedule.host_id where (select top(1) pe_deployxml.[deployid] from pe_DeployXML join pe_SoftwareGroupContent on pe_SoftwareGroupContent.deploy_id=pe_DeployXML.DeployID join pe_SoftwareGroupRelation on pe_SoftwareGroupRelation.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id where pe_staging.DeployId=pe_DeployXML.DeployID and pe_SoftwareGroupRelation.profile_id=pe_schedule.profile_id) IS NOT NULL ", true);

			 ldtLicenseKeyUsed = loDB.GetDataTable("SELECT * FROM [pe_license_key] JOIN [pe_license_key_relation] ON pe_license_key_relation.license_key=pe_license_key.table_id  join pe_license_content on pe_license_content.license_id=pe_license_key.license_id", true);

			 loLicense = loDB.GetDataTable("select * from pe_license_content join pe_license_key on pe_license_key.license_id=pe_license_content.license_id join pe_license on pe_license.license_id=pe_license_key.license_id", true);

			 // trc_Computer names its client column clientid, so the shared filter is rewritten
			 // from client_id before it is spliced into this query. The same rewrite is used for
			 // the computer table and the uninstall branch.
			 ldtSchedules = loDB.GetDataTable("SELECT pe_schedule.*, trc_Computer.ClientId FROM pe_schedule join trc_Computer on trc_Computer.Id=pe_schedule.host_id where (" + lsClientWhere.Replace("client_id", "clientid") + ")", true);

			writeToLogFile("loschedueltavley SELECT pe_schedule.*, trc_Computer.ClientId FROM pe_schedule join trc_Computer on trc_Computer.Id=pe_schedule.host_id where (" + lsClientWhere.Replace("client_id", "clientid") + ")", ClueLogLevel._2_INFO);

			// Logs the name of each column the schedule join returned, one log entry per column.
			foreach (DataColumn loCol in ldtSchedules.Columns)
			{
				writeToLogFile("loschedueltavley " + loCol.ColumnName, ClueLogLevel._2_INFO);


			}



			 // Only the id from the last row named 'registry' is kept. It feeds the
			 // LastTracesSoftwareDate subquery below, which picks the newest StartDate of that job
			 // for each computer.
			 string lsRegistryJobID = "";
			foreach (DataRow loRow in loDB.GetDataTable("select * from cus_trc_Job where name='registry'", true).Rows)
			{
				lsRegistryJobID = loRow["id"].ToString();
			}


			 // Besides the base columns, each computer gets its first login friendly name and
			 // login, the id of one matching driver row as hasTouch, a count of matching WMI rows
			 // as isWorkStation, and the registry job's last start date.
			 DataTable loComputerTable = loDB.GetDataTable("select [trc_Computer].[Id] [ComputerId], [trc_Computer].[HasBattery], [trc_Computer].[PCModel], [trc_Computer].[PCManufacturer], [trc_Computer].[OperatingSystem], [LastPingDate], [LastLoggedInUser], [PCManufacturer] [Manufacturer], [PCModel] [Description], [Name], (SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id]  where [pe_loginrelation].[host_id]=[trc_computer].[id] ) [sFriendlyName], (SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id]  where [pe_loginrelation].[host_id]=[trc_computer].[id] ) [sLogin], (SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch], (select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation], (select top(1) [StartDate] from trc_jobhistory where trc_jobhistory.computerid=trc_Computer.id and ([jobid]='" + lsRegistryJobID + "') ORDER BY [StartDate] DESC) [LastTracesSoftwareDate] from trc_Computer WHERE  (" + lsClientWhere.Replace("client_id", "clientid") + ") ", true);

			 writeToLogFile("select [trc_Computer].[Id] [ComputerId], [trc_Computer].[HasBattery], [trc_Computer].[PCModel], [trc_Computer].[PCManufacturer], [trc_Computer].[OperatingSystem], [LastPingDate], [LastLoggedInUser], [PCManufacturer] [Manufacturer], [PCModel] [Description], [Name], (SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id]  where [pe_loginrelation].[host_id]=[trc_computer].[id] ) [sFriendlyName], (SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id]  where [pe_loginrelation].[host_id]=[trc_computer].[id] ) [sLogin], (SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch], (select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation], (select top(1) [StartDate] from trc_jobhistory where trc_jobhistory.computerid=trc_Computer.id and ([jobid]='" + lsRegistryJobID + "') ORDER BY [StartDate] DESC) [LastTracesSoftwareDate] from trc_Computer WHERE  (" + lsClientWhere.Replace("client_id", "clientid") + ") ", ClueLogLevel._2_INFO);

			 writeToLogFile("computertable: " + loComputerTable.Rows.Count.ToString() + " " + loComputerTable.Columns.Count.ToString(), ClueLogLevel._2_INFO);




			 // The assignment query keeps the client_id form of the filter, without the clientid
			 // rewrite used for trc_Computer.
			 DataTable loAssignmentTable = loDB.GetDataTable("select *, pe_Package.PackageTypeId from pe_Assignment join pe_DeployXML on pe_DeployXML.deployid=pe_Assignment.deployid join pe_Release on pe_Release.releaseid=pe_deployxml.releaseid join pe_Package on pe_Package.packageid=pe_Release.PackageId join pe_Software on pe_Software.softwareid=pe_Package.softwareid join pe_Manufacturer on pe_Manufacturer.manufacturerid=pe_Software.manufacturerid join pe_architecture on pe_architecture.architectureid=pe_package.architectureid where (" + lsClientWhere + ")", true);
			writeToLogFile("assignmenttable sql: select *, pe_Package.PackageTypeId from pe_Assignment join pe_DeployXML on pe_DeployXML.deployid=pe_Assignment.deployid join pe_Release on pe_Release.releaseid=pe_deployxml.releaseid join pe_Package on pe_Package.packageid=pe_Release.PackageId join pe_Software on pe_Software.softwareid=pe_Package.softwareid join pe_Manufacturer on pe_Manufacturer.manufacturerid=pe_Software.manufacturerid join pe_architecture on pe_architecture.architectureid=pe_package.architectureid where (" + lsClientWhere + ")", ClueLogLevel._2_INFO);
			writeToLogFile("assignmenttable has: " + loAssignmentTable.Rows.Count.ToString() + " " + loAssignmentTable.Columns.Count.ToString(), ClueLogLevel._2_INFO);

			 // The group content, software, OS, WMI and client tables are loaded for every client.
			 // The client filter is applied later when rows are matched by id.
			 DataTable loGroupContentTable = loDB.GetDataTable("select * from pe_SoftwareGroupContent join pe_SoftwareGroup on pe_SoftwareGroup.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id join pe_SoftwareGroupRelation on pe_SoftwareGroup.softwaregroup_id=pe_SoftwareGroupRelation.softwaregroup_id", true);
			 writeToLogFile("SoftwareGroupContent has: " + loGroupContentTable.Rows.Count.ToString() + " " + loGroupContentTable.Columns.Count.ToString(), ClueLogLevel._2_INFO);


			 DataTable loSoftwareTable = loDB.GetDataTable("select * from pe_Software join pe_Package on pe_Package.softwareid=pe_Software.softwareid join pe_release on pe_Release.packageid=pe_Package.packageid join pe_deployxml on pe_deployxml.releaseid=pe_release.releaseid join pe_Manufacturer on pe_Manufacturer.manufacturerid=pe_Software.ManufacturerId", true);
			 writeToLogFile("loSoftwareTable has: " + loSoftwareTable.Rows.Count.ToString() + " " + loSoftwareTable.Columns.Count.ToString(), ClueLogLevel._2_INFO);




			 DataTable loOSTable = loDB.GetDataTable("select * from pe_os join pe_osfamily on pe_osfamily.osfamily_id=pe_os.osfamily_id",true);


			 // Only WMI rows for this one config id are loaded. The per-row loop below takes name
			 // and Value1 from them as the OS build and build architecture.
			 DataTable loRawWMI =loDB.GetDataTable("select * from trc_rawWMI where WMIConfigId='3cc5269e-1b65-4c1b-9321-b6b310666cd7'",true) ;

			 // Used in the row loop to look up a display name for each row's clientid.
			 DataTable ldtClients = loDB.GetDataTable("select * from cus_clients",true);

			 clsReport loReport = new clsReport("");
			clsString loString = new clsString();

			// Every case of the switch replaces this table. It stays this empty, column-less table
			// only if the uninstall branch fails before its query runs.
			DataTable loComputerTable2 = new DataTable();

			writeToLogFile("type is: " + lsType, ClueLogLevel._2_INFO);

			// Each case must leave loComputerTable2 with a shelper_login column, because later
			// steps write to or read from columns such as clientid, computerid and lastpingdate
			// inside try blocks.
			switch (lsType)
			{
				// Selects computers whose raw registry holds an uninstall DisplayName that matches
				// any ARP text pattern of the package behind the given deploy id.
				case "ManualDeployID":
					{

						string lsWhereArp="";
						DataTable loAssingmentSoftwrae = loDB.GetDataTable("SELECT * FROM [pe_Package] JOIN [pe_ARP] ON [pe_ARP].[packageid]=[pe_Package].[packageid] JOIN [pe_Release] ON [pe_Release].[packageid]=[pe_Package].[packageid] JOIN [pe_DeployXML].[releaseid]=[pe_Release].[releaseid] WHERE [deployid]='" + lsValue.Replace("'", "''") + "'", true);
						if (loAssingmentSoftwrae.Rows.Count > 0)
						{
							// The key path test covers both the native and the Wow6432Node
							// Uninstall hives, and only values named DisplayName are compared.
							lsWhereArp += "(([KeyPath] LIKE 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%' OR [KeyPath] LIKE 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%') AND [Name]='DisplayName') AND (";
							foreach (DataRow loRow in loAssingmentSoftwrae.Rows)
							{
								// ARPText is used as a LIKE pattern, so any wildcards stored in it
								// take effect. Single quotes are doubled before splicing.
								lsWhereArp += "[Value] LIKE '" + loRow["ARPText"]?.ToString().Replace("'", "''") + "' OR ";
							}
							// Cutting three characters drops the last "OR " and leaves a space
							// before the closing parenthesis that is appended next.
							lsWhereArp = lsWhereArp.Substring(0, lsWhereArp.Length - 3);
							lsWhereArp += ") ";

						}
						loAssingmentSoftwrae.Dispose();
						lsSQL = "";
						lsSQL += "select [trc_Computer].[Id] [ComputerId], [trc_Computer].[HasBattery], [trc_Computer].[PCModel], [trc_Computer].[PCManufacturer], [trc_Computer].[OperatingSystem], [trc_Computer].[ExactOS], [trc_Computer].[clientid], [LastPingDate], [LastLoggedInUser], [PCManufacturer] [Manufacturer], [PCModel] [Description], [Name], (SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id]  where [pe_loginrelation].[host_id]=[trc_computer].[id] ) [sFriendlyName], (SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id]  where [pe_loginrelation].[host_id]=[trc_computer].[id] ) [sLogin]   ";
						lsSQL += "from trc_Computer ";
						lsSQL += "WHERE  (" + lsClientWhere + ") ";
						// A computer qualifies when at least one of its registry rows satisfies
						// the ARP clause. The subquery's TOP(1) id is only compared with NULL.
						lsSQL += "AND (SELECT TOP(1) [Id] FROM trc_rawregistry WHERE [ComputerId]=[trc_Computer].[Id] AND (" + lsWhereArp + ")) IS NOT NULL";
						loComputerTable2 = loDB.GetDataTable(lsSQL, true);
						// shelper_login is filled row by row. If GetPCOwner or the cleanup call
						// throws for a row, that row's value stays null.
						loComputerTable2.Columns.Add("shelper_login", typeof(string));
						foreach (DataRow loRow in loComputerTable2.Rows)
						{
							try {
								loRow["shelper_login"] = clsString.RemoveUglyJsonCharacters(loString.GetPCOwner(loRow["LastLoggedInUser"].ToString(), loRow["sLogin"].ToString(), loRow["sFriendlyName"].ToString(), lsApplicationPath, true));
							}
							catch { }
						}
					}
					break;
				// The package type of the deploy id decides between two LDAP group lookups and the
				// general assignment report.
				case "DeployID":
					{
						writeToLogFile("now inside deployid", ClueLogLevel._2_INFO);
						// If several rows match, the loop below keeps the package type and comment
						// of the last one. If none match, both stay empty and the default case is
						// taken.
						DataTable loAssingmentSoftwrae = loDB.GetDataTable("SELECT * FROM [pe_package] JOIN [pe_release] on [pe_release].[packageid]=[pe_package].[packageid] join [pe_DeployXML] on [pe_DeployXML].[ReleaseId]=[pe_Release].[ReleaseId] WHERE [deployid]='" + lsValue.Replace("'", "''") + "'",true);


						string lsPackageTypeID="";
						string lsPackageComments="";
						foreach (DataRow loRow in loAssingmentSoftwrae.Rows)
						{

							lsPackageTypeID = loRow["PackageTypeID"].ToString();

							lsPackageComments = loRow["PackageComment"].ToString();
						}

						
						writeToLogFile("lsPackageTypeID is " + lsPackageTypeID, ClueLogLevel._2_INFO);
						// The package type id is lower-cased before it is compared with the two
						// literal ids, so stored ids in upper case still match.
						switch (lsPackageTypeID.ToLower())
						{
							case "509ebb3a-9e7e-4356-9d2d-1ccff2b1c785":
								lsSQL = "";
								lsSQL += "select [trc_Computer].[Id] [ComputerId], [trc_Computer].[HasBattery], [trc_Computer].[PCModel], [trc_Computer].[PCManufacturer], [trc_Computer].[OperatingSystem], [trc_Computer].[ExactOS], [trc_Computer].[clientid], [trc_Computer].[Architecture],  [PCManufacturer] [Manufacturer], [PCModel] [Description], [LastPingDate], [LastLoggedInUser], [Name], (SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id]  where [pe_loginrelation].[host_id]=[trc_computer].[id] ) [sFriendlyName], (SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id]  where [pe_loginrelation].[host_id]=[trc_computer].[id] ) [sLogin]  ";
								lsSQL += "from trc_Computer ";
								lsSQL += "WHERE (" + lsClientWhere + ") ";
								// The LDAP group guid is read as the 36 characters starting at
								// index 36 of the package comment, so the comment must be at least
								// 72 characters long. A computer qualifies when an LDAP computer
								// with the same Name belongs to that group.
								lsSQL += "AND (select top(1) trc_rawLDAPGroupComputerRelation.id from trc_rawLDAPGroupComputerRelation join trc_rawLDAPComputer on trc_rawLDAPComputer.ObjectGuid=trc_rawLDAPGroupComputerRelation.ComputerGuid and trc_rawLDAPComputer.Name=trc_computer.Name AND [groupguid]='" + lsPackageComments.Substring(36, 36) + "') IS NOT NULL ";
								loComputerTable2 = loDB.GetDataTable(lsSQL, true);
								break;
							case "f8db92ee-948f-4c1e-9972-69c4d5a0e4b9":
								lsSQL = "";
								// User rows are shaped like computer rows: the user Id becomes
								// ComputerId, Name fills both Manufacturer and Name, DisplayName
								// becomes Description, and several device columns are blank or
								// NULL so that the shared steps below find the columns they read.
								lsSQL += "select [trc_rawLDAPUser].[Id] [ComputerId], NULL [HasBattery], '' [PCModel], '' [OperatingSystem], [trc_Computer].[ExactOS], [trc_Computer].[clientid], [trc_Computer].[Architecture],  [Name] [Manufacturer], '' [LastLoggedInUser], [DisplayName] [Description], [Name], '' [sFriendlyName], '' [sLogin]  ";
								lsSQL += "from trc_rawLDAPUser ";
								lsSQL += "join trc_rawLDAPSearch ON trc_rawLDAPUser.LDAPSearchID=trc_rawLDAPSearch.Id ";
								lsSQL += "WHERE  (" + lsClientWhere + ") ";
								// Users are matched through the user-group relation on ObjectGuid,
								// using the same 36-character slice of the package comment as the
								// group guid.
								lsSQL += "AND (select top(1) trc_rawLDAPGroupUserRelation.id from trc_rawLDAPGroupUserRelation where trc_rawLDAPGroupUserRelation.UserGuid=trc_rawLDAPUser.ObjectGuid AND [groupguid]='" + lsPackageComments.Substring(36, 36) + "') IS NOT NULL ";
								loComputerTable2 = loDB.GetDataTable(lsSQL, true);
								break;
							default:
								// All preloaded tables plus the day threshold and paths are passed
								// here. The returned table's columns decide which of the helper
								// columns added later already exist.
								loComputerTable2 = loReport.GetAssignedTableByDeployIDY(lsValue, false, true, loMetaTable, loInstallReferences, loUninstallStrings, ldtStagedSearch, loLicense, ldtLicenseKeyUsed, ldtSchedules, loComputerTable, loAssignmentTable, loGroupContentTable, loSoftwareTable, loRawWMI, lsGreenDays, lsApplicationPath, lsMapPath);
								writeToLogFile("assignementtablebydeployid has " + loComputerTable2.Rows.Count, ClueLogLevel._2_INFO);
								break;
						}
						// Unlike the other branches, the owner value here is stored without the
						// RemoveUglyJsonCharacters pass.
						loComputerTable2.Columns.Add("shelper_login", typeof(string));
						foreach (DataRow loRow in loComputerTable2.Rows)
						{
							try
							{
								loRow["shelper_login"] = loString.GetPCOwner(loRow["LastLoggedInUser"].ToString(), loRow["sLogin"].ToString(), loRow["sFriendlyName"].ToString(), lsApplicationPath, true);
							}
							catch { }
						}


					}

				break;
				// The clientid filter compares against a newly generated GUID, so the query in
				// effect returns only the column layout, and the loop that follows has no rows to
				// fill.
				case "ManufacturerID":
					{

						lsSQL = "";


						lsSQL += "select [trc_Computer].[Id] [ComputerId], [trc_Computer].[HasBattery], [trc_Computer].[PCModel], [trc_Computer].[PCManufacturer], [trc_Computer].[OperatingSystem], [trc_Computer].[ExactOS], [trc_Computer].[clientid], [trc_Computer].[Architecture], [LastPingDate], [LastLoggedInUser], [PCManufacturer] [Manufacturer], [PCModel] [Description], [Name],  '' [User], '' [sLogin]  ";
						lsSQL += "from trc_Computer where [clientid]='"+Guid.NewGuid()+"' ";

						loComputerTable2 = loDB.GetDataTable(lsSQL, true);
						loComputerTable2.Columns.Add("shelper_login", typeof(string));
						foreach (DataRow loRow in loComputerTable2.Rows)
						{
							// This row shape has a blank User column and no sFriendlyName column.
							// shelper_login is copied from User.
							loRow["shelper_login"] = clsString.RemoveUglyJsonCharacters(loRow["User"].ToString());
						}

					}
					break;
				// lsValue is expected in the form "registryValue|version". For "abc|1.2",
				// computers are kept only when a cached installed-software row has value 'abc' and
				// DisplayVersion '1.2'.
				case "uninstall":
				try { 
				string lsRawRegID = "";
				string lsThisVersion = "";
				// When lsValue has no '|', the index [1] throws and is caught here, so lsRawRegID
				// keeps the split result and lsThisVersion stays empty.
				try
				{
					lsRawRegID = lsValue.Split(Convert.ToChar("|"))[0];
					lsThisVersion = lsValue.Split(Convert.ToChar("|"))[1];
						}
				catch { }

						writeToLogFile("type is uninstall:", ClueLogLevel._2_INFO);
						lsSQL = "";
						lsSQL += "select [trc_Computer].[Id] [ComputerId], [trc_Computer].[HasBattery], [trc_Computer].[PCModel], [trc_Computer].[PCManufacturer], [trc_Computer].[OperatingSystem], [trc_Computer].[ExactOS], [trc_Computer].[clientid], [trc_Computer].[Architecture], [LastPingDate],  [PCManufacturer] [Manufacturer], [PCModel] [Description], [Name], [LastLoggedInUser], (SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id]  where [pe_loginrelation].[host_id]=[trc_computer].[id] ) [sFriendlyName], (SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id]  where [pe_loginrelation].[host_id]=[trc_computer].[id] ) [sLogin]  ";
						lsSQL += "from trc_Computer where (" + lsClientWhere.Replace("client_id", "clientid") + ") ";
						lsSQL += "AND (select top(1) [table_id] from trc_cached_InstalledSoftware where value='" + lsRawRegID.Replace("'", "''") + "' ";
						// An empty version leaves out the DisplayVersion test, so every installed
						// version of the value matches.
						if (lsThisVersion != "")
						{
							lsSQL += "and [DisplayVersion]='" + lsThisVersion.Replace("'", "''") + "' ";
						}
						// The subquery ties each cached row to the outer computer. A non-null
						// result means that computer has the software.
						lsSQL += "and ComputerId=trc_Computer.Id) is not null ";


						loComputerTable2 = loDB.GetDataTable(lsSQL, true);

						writeToLogFile("sql: " + lsSQL, ClueLogLevel._2_INFO);


						loComputerTable2.Columns.Add("shelper_login", typeof(string));
						foreach (DataRow loRow in loComputerTable2.Rows)
						{
							try
							{
								loRow["shelper_login"] = clsString.RemoveUglyJsonCharacters(loString.GetPCOwner(loRow["LastLoggedInUser"].ToString(), loRow["sLogin"].ToString(), loRow["sFriendlyName"].ToString(), lsApplicationPath, true));

							}
							catch {}
						}
					}
					catch { }
					break;
				// Filters the OS-per-computer report to rows whose shelper_product equals lsValue
				// exactly, including case.
				case "os":
					 {
						// The report is built from the connection string and client list, not from
						// the tables preloaded above.
						DataTable ldt = loReport.GetTracesOSByComputer(loDB.ConnectionString, lsApplicationPath,lsMultiClientId);
						// Clone copies only the schema, so matching rows are copied into it column
						// by column.
						loComputerTable2 = ldt.Clone();
						foreach (DataRow row in ldt.Rows)
						{
							if (row["shelper_product"].ToString() == lsValue)
							{
								DataRow newRow = loComputerTable2.NewRow();
								foreach (DataColumn col in ldt.Columns)
								{
									newRow[col.ColumnName] = row[col.ColumnName];
								}

								loComputerTable2.Rows.Add(newRow);
							}
						}
						// This add runs outside a try, so it relies on the report table not having
						// a shelper_login column already.
						loComputerTable2.Columns.Add("shelper_login", typeof(string));
						foreach (DataRow loRow in loComputerTable2.Rows)
						{
							try
							{
								loRow["shelper_login"] = clsString.RemoveUglyJsonCharacters(loString.GetPCOwner(loRow["LastLoggedInUser"].ToString(), loRow["sLogin"].ToString(), loRow["sFriendlyName"].ToString(), lsApplicationPath, true));

							}
							catch { }
						}

					}
					break;
				// Any unrecognised lsType uses a computer row layout filtered on a newly generated
				// GUID, so in effect the result has columns but no rows.
				default:
					lsSQL = "";
					lsSQL += "select [trc_Computer].[Id] [ComputerId], [trc_Computer].[HasBattery], [trc_Computer].[PCModel], [trc_Computer].[PCManufacturer], [trc_Computer].[OperatingSystem], [trc_Computer].[ExactOS], [trc_Computer].[clientid], [trc_Computer].[Architecture], [LastPingDate], [LastLoggedInUser], [PCManufacturer] [Manufacturer], [PCModel] [Description], [Name],  '' [sFriendlyName], '' [sLogin]  ";
					lsSQL += "from trc_Computer where [clientid]='" + Guid.NewGuid() + "' ";
					loComputerTable2 = loDB.GetDataTable(lsSQL, true);
					loComputerTable2.Columns.Add("shelper_login", typeof(string));
					foreach (DataRow loRow in loComputerTable2.Rows)
					{
						try
						{
							loRow["shelper_login"] = clsString.RemoveUglyJsonCharacters(loString.GetPCOwner(loRow["LastLoggedInUser"].ToString(), loRow["sLogin"].ToString(), loRow["sFriendlyName"].ToString(), lsApplicationPath, true));
							
						}
						catch { }
					}
					break;

			}

			writeToLogFile("adding helper columns", ClueLogLevel._2_INFO);

			// These two columns are added without a try, so the branch result must not already
			// contain them. shelper_searchtag is not filled anywhere in this method.
			loComputerTable2.Columns.Add("shelper_report", typeof(string));
			loComputerTable2.Columns.Add("shelper_searchtag", typeof(string));
			// Each of these columns is added in its own try. A name the branch result already has
			// raises an exception that is swallowed, so only that one add is skipped and the
			// existing column is reused.
			try
			{
				loComputerTable2.Columns.Add("shelper_image",typeof(string));
			}
			catch { }
			try
			{
				loComputerTable2.Columns.Add("simage_os", typeof(string));
			}
			catch { }
			try
			{
				loComputerTable2.Columns.Add("simage_online", typeof(string));
			}
			catch { }
			try
			{
				loComputerTable2.Columns.Add("shelper_clientname", typeof(string));
			}
			catch { }

			// Each per-row step is wrapped separately, so a missing column or bad value leaves
			// only that helper value null and the other values are still filled.
			foreach (DataRow loRow in loComputerTable2.Rows)
			{

				try
				{
					// Rows are matched on the raw clientid text, and when several client rows
					// match, the last sname wins.
					foreach (DataRow loClient in ldtClients.Select("client_id='" + loRow["clientid"].ToString() + "'"))
					{
						loRow["shelper_clientname"] = loClient["sname"].ToString();
					}
				}
				catch { }



				// The image name from GetImageForPC is prefixed with the application's
				// Content/images path.
				try { loRow["shelper_image"] = lsApplicationPath + "/Content/images/" + loString.GetImageForPC(loRow["HasBattery"].ToString(), loRow["PCManufacturer"].ToString(), loRow["PCModel"].ToString(), loRow["OperatingSystem"].ToString(), "hastouchtodo",""); } catch { }
				// lastpingdate is cast directly to DateTime, so a null ping date throws here and
				// leaves simage_online null. That row is then kept by the dead filter below.
				try { loRow["simage_online"] = lsApplicationPath + "/Content/images/" + loString.GetImageForOnline((DateTime)loRow["lastpingdate"], 10, Convert.ToInt32(lsGreenDays), false, "", "", null, null, null); } catch { }




				string lsOSBuild = "";
				string lsOSBuildArch="";
				try
				{
					// When several WMI rows exist for the computer, the last one supplies both the
					// build name and its Value1.
					foreach (DataRow loPingDetail in loRawWMI.Select("computerid='" + loRow["computerid"].ToString() + "'"))
					{
						lsOSBuild = loPingDetail["name"].ToString();
						lsOSBuildArch = loPingDetail["Value1"].ToString();
					}

				}
				catch { }

				writeToLogFile("lsosbuild is " + lsOSBuildArch, ClueLogLevel._2_INFO);

				// A failure here is logged with the exception message instead of being ignored
				// like the other image steps.
				try { loRow["simage_os"] = clsString.GetImageForOS(loRow["operatingsystem"].ToString(), lsOSBuild, lsOSBuildArch, loRow["architecture"].ToString(), loRow["ExactOS"].ToString(), loOSTable, lsApplicationPath); }catch(Exception ex) { writeToLogFile("error for osbuild: " + ex.Message, ClueLogLevel._2_INFO); }



				// Builds an HTML link to the QualityCheck report for this computer and client. The
				// ids are spliced into the URL as they are.
				loRow["shelper_report"] = "<a href='" + lsApplicationPath + "/Deliveries/Reports/QualityCheck?id=" + loRow["computerid"].ToString() + "&clientid=" + loRow["clientid"].ToString() + "'><img src='" + lsApplicationPath + "/Content/images/report_orange_success.svg' border='0' /></a>";



			}

			writeToLogFile("helper columns part 1 done", ClueLogLevel._2_INFO);

			// Clone gives an empty table with the same columns. Rows are copied column by column,
			// and only rows whose online image path does not contain "dead" are copied.
			DataTable loNoDeadTable= loComputerTable2.Clone();
				foreach(DataRow loRow in loComputerTable2.Rows)
				{
					bool lbNoDead=true;
					// The test is on the image path text from GetImageForOnline, so any path
					// containing "dead" removes the row, whatever the rest of the name is.
					if(loRow["simage_online"].ToString().Contains("dead"))
					{
						lbNoDead=false;
					}
					if(lbNoDead)
					{
						DataRow loNewRow=loNoDeadTable.NewRow();
						foreach(DataColumn loCol in loNoDeadTable.Columns)
						{
							loNewRow[loCol.ColumnName]=loRow[loCol.ColumnName];
						}
						loNoDeadTable.Rows.Add(loNewRow);

					}
				}


				// Restores the isolation level set at the start before the connection is switched
				// off, so a pooled connection is not handed on with dirty reads enabled.
				loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
				loString = null;
				loDB.Connected = false;
				loDB = null;

				writeToLogFile("returning: " + loNoDeadTable.Rows.Count, ClueLogLevel._2_INFO);
				loReport = null;





			 // Callers get only the rows that are not dead. The row and helper columns come from
			 // whichever branch ran.
			 return loNoDeadTable;










		 }
    }
}
