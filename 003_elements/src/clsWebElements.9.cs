/*
 * Builds the data and HTML for two web views: a per-computer backup status table and a list of
 * scheduled tasks. backupGetDataComputers opens its own database connection with dirty reads and
 * loads three settings tables and the internal backup file list once. It then runs one large query
 * for the client's non-mobile computers and, row by row, fills helper columns: name, images, sizes
 * in GB, backup age, backup rule, status icon and a hidden search tag. It returns a copy of the
 * table sorted by the row counter. scheduleGetHTMLItems renders a table whose shelper_* columns
 * are already filled into an HTML grid, translating headers through menu.xml, and calls
 * taskDialogArgument to embed a JSON argument in each row's click handlers.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace elements
{
	public partial class clsWebElements
	{
		/// <summary>
		/// Returns one row per computer of the client, with the query's columns plus the helper
		/// columns added below, ordered by Name. The row counter keeps the query's order, so the
		/// sort at the end leaves it unchanged. lsApplicationPath is prefixed to every image URL.
		/// </summary>
		public static DataTable backupGetDataComputers(string lsClientId, string lsConnectionString, string lsApplicationPath)
		{
			// The connection is owned by this method and closed at the end; the 1800-second
			// timeout covers the long correlated query below.
			clsDB clsDB = new clsDB("");
			clsDB.ConnectionString = lsConnectionString;
			clsDB.TimeOut = 1800;
			clsDB.Connected = true;
			// Every read below runs under READ UNCOMMITTED, and the level is set back to READ
			// COMMITTED before disconnecting.
			clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
			clsString clsString = new clsString();
			// Doubling single quotes lets the id sit inside the SQL string literals below; a null
			// id becomes an empty string.
			string clientIdSql = (lsClientId ?? "").Replace("'", "''");

			// Number of days before a host counts as dead: 90 unless the client has a hostdeaddays
			// setting. It is parsed with Convert.ToInt32 when the online image is chosen, so a
			// non-numeric stored value throws there.
			string text = "90";
			IEnumerator enumerator = clsDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + clientIdSql + "' AND [sName]='hostdeaddays'", true).Rows.GetEnumerator();
			try
			{
				// If several setting rows match, the last one read wins.
				while (enumerator.MoveNext())
				{
					DataRow dataRow = (DataRow)enumerator.Current;
					text = dataRow["sValue"].ToString();
				}
			}
			finally
			{
				if (enumerator is IDisposable)
				{
					(enumerator as IDisposable).Dispose();
				}
			}
			// These three settings tables and the backup list are read once and then filtered in
			// memory per computer with DataTable.Select, rather than queried again for each row.
			DataTable customerSettingsDt = clsDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + clientIdSql + "' AND [sName] LIKE 'internalbackup%'", true);
			DataTable profileSettingsDt = clsDB.GetDataTable("SELECT * FROM [pe_configuration] WHERE [sName] LIKE 'internalbackup%'", true);
			DataTable computerSettingsDt = clsDB.GetDataTable("SELECT * FROM [trc_ComputerMeta] WHERE [Name] LIKE 'internalbackup%'", true);
			string text2 = "";
			// Each backup file is linked to its restore task by the first 36 characters of the
			// file name, which must equal the task Id as text. The size is reduced to whole GB by
			// integer division, and rows come newest first, so the first match for a computer is
			// its latest file.
			DataTable internalBackupUsageDt = clsDB.GetDataTable("SELECT trc_Computer.Id ComputerId, sFileName, iFileSize / 1024 / 1024 / 1024 [iFileSize] , dLastModified, pe_TaskBackupRestore.Id [TaskRestoreId] FROM [pe_InternalBackup] JOIN pe_TaskBackupRestore on CONVERT(nvarchar(36),pe_TaskBackupRestore.Id)=SUBSTRING(sfilename,1,36) JOIN [trc_Computer] ON [trc_Computer].[Id]=pe_TaskBackupRestore.[computerid] ORDER BY [dLastModified] DESC ", true);
			text2 += "SELECT [Name], [trc_Computer].[Id], [HasBattery], [PCModel], [PCManufacturer], [OperatingSystem], [LastPingDate], [LastLoggedInUser], [TotalBytes], [FreeBytes], [trc_rawTerminalSession].[WorkstationName], [trc_rawTerminalSession].[UserName], [trc_rawTerminalSession].[Domain], ";
			// Each correlated subquery below adds one per-computer value; TOP(1) keeps each one a
			// single scalar even when several rows match.
			text2 += "(SELECT TOP(1) [Value] FROM trc_ComputerMeta WHERE trc_ComputerMeta.[Name]='internalbackuptype' AND [trc_ComputerMeta].[ComputerId]=[trc_Computer].[Id]) [backuptype], ";
			// backupsize comes from a pe_InternalBackup row whose sShare starts with "::" followed
			// by the computer Id.
			text2 += "(SELECT TOP(1) [iFileSize] FROM [pe_InternalBackup] WHERE [pe_InternalBackup].[sShare] LIKE '::' + CONVERT(nvarchar(36),[trc_Computer].[Id]) + '%') [backupsize], ";
			// BackupDate is the finish time of a backup task that finished with no error message;
			// it drives the backup age computed later.
			text2 += "(SELECT TOP(1) [pe_TaskBackupRestore].FinishedDate from pe_TaskBackupRestore where pe_TaskBackupRestore.Type='backup' AND pe_TaskBackupRestore.ComputerId=trc_Computer.Id and pe_TaskBackupRestore.FinishedDate IS NOT NULL and (pe_TaskBackupRestore.ErrorMessage IS NULL or pe_TaskBackupRestore.ErrorMessage='')) [BackupDate], ";
			text2 += "(SELECT TOP(1) [pe_TaskBackupRestore].CreatedDate from pe_TaskBackupRestore where pe_TaskBackupRestore.Type='backup' AND pe_TaskBackupRestore.ComputerId=trc_Computer.Id and pe_TaskBackupRestore.FinishedDate IS NULL) [BackupRunningDate], ";
			// RestoreRunningDate is returned but not used in this method; BackupRunningDate, by
			// contrast, switches the online image to a loader.
			text2 += "(SELECT TOP(1) [pe_TaskBackupRestore].CreatedDate from pe_TaskBackupRestore where pe_TaskBackupRestore.Type='restore' AND pe_TaskBackupRestore.ComputerId=trc_Computer.Id and pe_TaskBackupRestore.FinishedDate IS NULL) [RestoreRunningDate], ";
			text2 += "(SELECT TOP(1) [pe_schedule].profile_id from pe_schedule where pe_schedule.host_id=trc_Computer.Id) [profile_id], ";
			text2 += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[Id]=[trc_ComputerMeta].[Computerid] AND [Name]='wirelessstate') [wirelessstate], ";
			text2 += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[Id]=[trc_ComputerMeta].[Computerid] AND [Name]='donotdisturb') [donotdisturb], ";
			text2 += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[Id]=[trc_ComputerMeta].[Computerid] AND [Name]='compliancealias') [alias], ";
			// hasTouch holds the Id of a matching driver row, or NULL when none exists; only its
			// string form is passed to GetImageForPC.
			text2 += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
			// isWorkStation is a count, 0 or more, of WMI rows for the given config whose value1
			// starts with pci\ven_ and whose value0 is non-empty.
			text2 += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";
			text2 += "FROM [trc_Computer] ";
			// LEFT JOIN on the C: drive keeps computers without disk data; their TotalBytes and
			// FreeBytes are NULL, which leaves the size helpers at -1.
			text2 += "LEFT OUTER JOIN [trc_rawHarddisk] ON [trc_rawHarddisk].[ComputerId]=[trc_Computer].[Id] AND [trc_rawHarddisk].[Letter]='c' ";
			// At most one terminal session row joins per computer: a connected, active or busy
			// session with a non-empty user name.
			text2 += "LEFT JOIN trc_rawTerminalSession ON [trc_rawTerminalSession].[Id]=(SELECT TOP(1) [id] from [trc_rawTerminalSession] WHERE ([State]='wtsconnected' or [State]='wtsactive' or [state]='WTSBusy') and UserName<>'' AND [ComputerId]=[trc_Computer].[Id]) ";
			text2 = text2 + "WHERE [clientid]='" + clientIdSql + "' ";
			text2 += "AND ([Deleted] is null or [Deleted]=0) ";
			// Each exclusion keeps rows where the field is NULL, because NOT LIKE on NULL would
			// otherwise drop them.
			text2 += "AND (([PCModel] NOT LIKE 'iphone%' AND [PCModel] NOT LIKE 'ipad%') OR [PCModel] IS NULL) ";
			text2 += "AND (([PCManufacturer] NOT LIKE 'apple') OR [PCManufacturer] IS NULL) ";
			text2 += "AND (([OperatingSystem] NOT LIKE 'iOS%' AND [OperatingSystem] NOT LIKE 'android%' AND [OperatingSystem]<>'Docking') OR [OperatingSystem] IS NULL) ";
			text2 += "ORDER BY [Name]";
			DataTable dataTable = clsDB.GetDataTable(text2, true);
			// Columns starting with i hold numbers used for logic; columns starting with s hold
			// display strings or HTML.
			dataTable.Columns.Add("order", typeof(int));
			dataTable.Columns.Add("shelper_image", typeof(string));
			dataTable.Columns.Add("simage_online", typeof(string));
			dataTable.Columns.Add("simage_status", typeof(string));
			dataTable.Columns.Add("ihelper_used", typeof(long));
			dataTable.Columns.Add("ihelper_free", typeof(long));
			dataTable.Columns.Add("ihelper_backup", typeof(long));
			dataTable.Columns.Add("shelper_used", typeof(string));
			dataTable.Columns.Add("shelper_free", typeof(string));
			dataTable.Columns.Add("ihelper_backupage", typeof(int));
			dataTable.Columns.Add("shelper_backupage", typeof(string));
			dataTable.Columns.Add("shelper_rule", typeof(string));
			dataTable.Columns.Add("ihelper_rule", typeof(int));
			dataTable.Columns.Add("shelper_name", typeof(string));
			dataTable.Columns.Add("shelper_online", typeof(string));
			dataTable.Columns.Add("shelper_searchtag", typeof(string));
			// Running counter written to "order"; it starts at 1 and follows the query's Name
			// order.
			int num = 1;
			foreach (DataRow row in dataTable.Rows)
			{
				// Display name is the computer name unless a non-empty compliancealias exists.
				row["shelper_name"] = row["name"].ToString();
				try
				{
					if (row["alias"].ToString()!="")
						row["shelper_name"] = row["alias"].ToString();
				}
				catch
				{

				}
				try
				{
					row["shelper_image"] = lsApplicationPath + "/Content/images/" + clsString.GetImageForPC(row["HasBattery"].ToString(), row["PCManufacturer"].ToString(), row["PCModel"].ToString(), row["OperatingSystem"].ToString(), row["hastouch"].ToString(), row["isworkstation"].ToString());
				}
				catch
				{
				}
				bool wifi = false;
				try
				{
					// Wireless counts as on only for the exact lowercase string "true".
					if (row["wirelessstate"].ToString() == "true")
					{
						wifi = true;
					}
				}
				catch
				{
				}
				DateTime? lastPingDate = (row["lastpingdate"] == DBNull.Value) ? null : new DateTime?((DateTime)row["lastpingdate"]);
				// 10 and the dead-days value are passed with the ping date. The returned file name
				// is later searched for "_on" and "dead" to build the online filter tags.
				string imageForOnline = clsString.GetImageForOnline(lastPingDate, 10, Convert.ToInt32(text), wifi, row["donotdisturb"].ToString(), "", row["WorkstationName"].ToString(), row["UserName"].ToString(), row["Domain"].ToString());
				try
				{
					row["simage_online"] = lsApplicationPath + "/Content/images/" + imageForOnline;
				}
				catch
				{
				}
				// A running backup replaces the online image with a loader. Its name contains
				// neither "_on" nor "dead", so such a row is tagged "all alive".
				if (row["BackupRunningDate"].ToString() != "")
				{
					row["simage_online"] = lsApplicationPath + "/Content/images/ajax-loader.gif";
				}
				// Rule precedence is customer, then profile, then computer, each level overriding
				// the previous unless its value is "(general)" in any case. Example: customer "7",
				// profile "(general)", computer "14" gives "14".
				row["shelper_rule"] = "";
				DataRow[] array = customerSettingsDt.Select("sName='internalbackuprule'");
				foreach (DataRow dataRow2 in array)
				{
					if (dataRow2["sValue"].ToString().ToLower() != "(general)")
					{
						row["shelper_rule"] = dataRow2["sValue"].ToString();
					}
				}
				try
				{
					if (row["profile_id"].ToString() != "")
					{
						DataRow[] array2 = profileSettingsDt.Select("profile_id='" + row["profile_id"].ToString() + "' AND sName='internalbackuprule'");
						foreach (DataRow dataRow3 in array2)
						{
							if (dataRow3["sValue"].ToString().ToLower() != "(general)")
							{
								row["shelper_rule"] = dataRow3["sValue"].ToString();
							}
						}
					}
				}
				catch
				{
				}
				try
				{
					DataRow[] array3 = computerSettingsDt.Select("ComputerId='" + row["Id"].ToString() + "' AND Name='internalbackuprule'");
					foreach (DataRow dataRow4 in array3)
					{
						if (dataRow4["Value"].ToString().ToLower() != "(general)")
						{
							row["shelper_rule"] = dataRow4["Value"].ToString();
						}
					}
				}
				catch
				{
				}
				// Sentinels: -1 means unknown for used GB, free GB and backup age; 0 means no
				// backup size.
				row["ihelper_used"] = -1L;
				row["ihelper_free"] = -1L;
				row["ihelper_backup"] = 0L;
				row["ihelper_backupage"] = -1;
				try
				{
					if (row["freebytes"] != DBNull.Value)
					{
						// Used GB is (total - free) / 1024^3 with integer division. Example: total
						// 536870912000 and free 214748364800 give 300. The latest internal backup
						// file size, already in GB, is then subtracted.
						row["ihelper_used"] = (Convert.ToInt64(row["totalbytes"]) - Convert.ToInt64(row["freebytes"])) / 1024L / 1024L / 1024L;
						DataRow[] array4 = internalBackupUsageDt.Select("ComputerId='" + row["ID"].ToString() + "'");
						if (array4.Length != 0)
						{
							try
							{
								row["ihelper_used"] = Convert.ToInt64(row["ihelper_used"]) - Convert.ToInt64(array4[0]["iFileSize"]);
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
				try
				{
					if (row["freebytes"] != DBNull.Value)
					{
						row["ihelper_free"] = Convert.ToInt64(row["freebytes"]) / 1024L / 1024L / 1024L;
					}
				}
				catch
				{
				}
				if (row["backupsize"] != DBNull.Value)
				{
					try
					{
						// backupsize is in bytes here and is reduced to whole GB the same way.
						row["ihelper_backup"] = Convert.ToInt64(row["backupsize"]) / 1024L / 1024L / 1024L;
					}
					catch
					{
					}
				}
				// Only when free space is known is a non-zero backup moved from used to free.
				// Example: used 300, free 200, backup 50 give used 250, free 250. The backup age
				// is also only set inside this branch.
				if (Convert.ToString(row["ihelper_free"]) != "-1")
				{
					if (Convert.ToString(row["ihelper_backup"]) != "0")
					{
						row["ihelper_used"] = Convert.ToInt32(row["ihelper_used"]) - Convert.ToInt32(row["ihelper_backup"]);
						row["ihelper_free"] = Convert.ToInt32(row["ihelper_free"]) + Convert.ToInt32(row["ihelper_backup"]);
					}
					if (row["backupdate"] != DBNull.Value)
					{
						try
						{
							TimeSpan timeSpan = DateTime.Now - (DateTime)row["backupdate"];
							// TotalDays is fractional and is stored into the int column
							// ihelper_backupage.
							row["ihelper_backupage"] = timeSpan.TotalDays;
						}
						catch
						{
						}
					}
				}
				row["shelper_backupage"] = "";
				if (Convert.ToInt32(row["ihelper_backupage"]) > -1)
				{
					row["shelper_backupage"] = row["ihelper_backupage"].ToString();
				}
				// Both display strings become "?" when used is -1 or below; the check for free
				// also looks at the used value.
				int num2 = Convert.ToInt32(row["ihelper_used"]);
				int num3 = Convert.ToInt32(row["ihelper_free"]);
				row["shelper_used"] = ((num2 <= -1) ? "?" : num2.ToString());
				row["shelper_free"] = ((num2 <= -1) ? "?" : num3.ToString());
				// Status icon order: free greater than used gives a transparent tick. Otherwise a
				// listed backup type gives the same tick, unknown used gives a blank image, and
				// anything else gives the error contour. Example: used 250, free 250 is not
				// greater, so the backup type decides.
				if (num3 > num2)
				{
					row["simage_status"] = "<img src='" + lsApplicationPath + "/Content/images/tick-button-transparent.svg' style='width: 22px; height: 22px;'  />";
				}
				else if (row["backuptype"].ToString() == "networkonly" || row["backuptype"].ToString() == "localusbonly" || row["backuptype"].ToString() == "localusbandnetwork" || row["backuptype"].ToString() == "forbidden")
				{
					row["simage_status"] = "<img src='" + lsApplicationPath + "/Content/images/tick-button-transparent.svg' style='width: 22px; height: 22px;' />";
				}
				else if (num2 == -1)
				{
					row["simage_status"] = "<img src='" + lsApplicationPath + "/Content/images/transparent.png' style='width: 22px; height: 22px;' />";
				}
				else
				{
					row["simage_status"] = "<img src='" + lsApplicationPath + "/Content/images/error3_contour_16.png' style='width: 22px; height: 22px;' />";
				}
				// Any internal backup file for the computer overrides the icon with a green tick.
				if (internalBackupUsageDt.Select("ComputerId='" + row["Id"].ToString() + "'").Length != 0)
				{
					row["simage_status"] = "<img src='" + lsApplicationPath + "/Content/images/tick-button-green.svg' style='width: 22px; height: 22px;' />";
				}
				row["order"] = num;
				// Unless the rule is "ignore", a numeric rule is a maximum backup age in days. A
				// non-numeric rule leaves num5 at -1 and has no effect.
				if (row["shelper_rule"].ToString().ToLower() != "ignore")
				{
					int num5 = -1;
					int num6 = -1;
					try
					{
						num5 = Convert.ToInt32(row["shelper_rule"].ToString());
					}
					catch
					{
					}
					try
					{
						num6 = Convert.ToInt32(row["ihelper_backupage"].ToString());
					}
					catch
					{
					}
					// With a rule set, a missing age (-1) or an age above the rule replaces any
					// earlier icon, even the green tick. Example: rule 7, age 10 gives error3.svg.
					if (num5 > -1)
					{
						if (num6 == -1)
						{
							row["simage_status"] = "<img src='" + lsApplicationPath + "/Content/images/error3.svg' style='width: 22px; height: 22px;' />";
						}
						else if (num6 > num5)
						{
							row["simage_status"] = "<img src='" + lsApplicationPath + "/Content/images/error3.svg' style='width: 22px; height: 22px;' />";
						}
					}
				}
				// Search text joins name, manufacturer and model with spaces, with the last
				// logged-in user appended directly. <, > and ' are removed so the text cannot
				// break the markup built below.
				string text3 = row["name"].ToString() + " " + row["pcmanufacturer"].ToString() + " " + row["pcmodel"].ToString() + row["LastLoggedInUser"].ToString();
				text3 = text3.Replace("<", "").Replace(">", "").Replace("'", "");
				// Online filter tags: every row gets "all", plus "online" when the image name
				// contains "_on". It also gets exactly one of "alive" or "dead".
				string text4 = "all";
				if (row["simage_online"].ToString().Contains("_on"))
				{
					text4 += " online";
				}
				if (!row["simage_online"].ToString().Contains("dead"))
				{
					text4 += " alive";
				}
				if (row["simage_online"].ToString().Contains("dead"))
				{
					text4 += " dead";
				}
				row["shelper_online"] = text4;
				// Status tags are read back from the icon file name. "error3" matches both error
				// icons, so the error contour yields "notready error".
				string text5 = "(all)";
				if (row["simage_status"].ToString().Contains("tick-button-transparent"))
				{
					text5 += " ready";
				}
				if (row["simage_status"].ToString().Contains("error3_c"))
				{
					text5 += " notready";
				}
				if (row["simage_status"].ToString().Contains("-tick."))
				{
					text5 += " ok";
				}
				if (row["simage_status"].ToString().Contains("error3"))
				{
					text5 += " error";
				}
				// Hidden div holding JSON-like text keyed by control ids, with the search text and
				// both tag lists.
				row["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">{ \"MainContent_txtSearch\":\"" + text3 + "\", \"MainContent_ddlAlive\":\"" + text4 + "\", \"MainContent_ddlStatus\":\"" + text5 + "\" }</div>";
				// Backslashes become spaces so none can start an escape sequence in that JSON-like
				// text.
				row["shelper_searchtag"] = row["shelper_searchtag"].ToString().Replace("\\", " ");
				num++;
			}
			// Clone copies only the schema; rows are copied column by column in ascending order.
			DataTable dataTable2 = dataTable.Clone();
			foreach (DataRow row2 in dataTable.Select("", "order asc"))
			{
				DataRow dataRow5 = dataTable2.NewRow();
				foreach (DataColumn column in dataTable.Columns)
				{
					dataRow5[column.ColumnName] = row2[column.ColumnName];
				}
				dataTable2.Rows.Add(dataRow5);
			}
			clsString = null;
			customerSettingsDt.Dispose();
			computerSettingsDt.Dispose();
			customerSettingsDt.Dispose();
			// Resets the isolation level on the same connection before it is closed.
			clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
			clsDB.Connected = false;
			clsDB = null;
			return dataTable2;
		}

		/// <summary>
		/// Renders loCloneTable into an HTML table. It expects the columns id, RecurringMinutes,
		/// ScheduleStart, EOLDate, ihelper_hastarget and several shelper_* columns prepared
		/// elsewhere. lbCompact drops the next-task, EOL and information columns and the row click
		/// handler.
		/// </summary>
		public static string scheduleGetHTMLItems(DataTable loCloneTable, string lsSelectedItem, string lsClientId, bool lbCompact, string lsLanguage, string lsMapPath)
		{
			// Translation table: the second table of menu.xml. It stays empty if the file is
			// missing or cannot be read, and is passed by ref to every TranslateItem call.
			DataTable data = new DataTable();
			if (File.Exists(lsMapPath + "\\content\\menu.xml"))
			{
				try
				{
					DataSet dataSet = new DataSet();
					dataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
					data = dataSet.Tables[1].Copy();
				}
				catch
				{
				}
			}
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendLine("<div style='" + "max-height: 500px; overflow-y: scroll;" + "'>");
			stringBuilder.AppendLine("<table style='width: 100%' class='gridsearchtable'>");
			string text = "#eeeeee";
			stringBuilder.AppendLine("<tr style='background-color: " + text + "; height: 36px;'>");
			stringBuilder.AppendLine("<td style='width: 36px;'></td>");
			stringBuilder.AppendLine("<td>" + clsString.TranslateItem("taskname", "scheduled", lsLanguage, ref data) + "</td>");
			stringBuilder.AppendLine("<td class='mobilehide'>" + clsString.TranslateItem("start", "scheduled", lsLanguage, ref data) + "</td>");
			stringBuilder.AppendLine("<td><div class='mobilehide'>" + clsString.TranslateItem("recurring", "scheduled", lsLanguage, ref data) + "</div></td>");
			if (!lbCompact)
			{
				stringBuilder.AppendLine("<td class='mobilehide'>" + clsString.TranslateItem("nexttask", "scheduled", lsLanguage, ref data) + "</td>");
			}
			if (!lbCompact)
			{
				stringBuilder.AppendLine("<td class='mobilehide'>" + clsString.TranslateItem("eoldate", "scheduled", lsLanguage, ref data) + "</td>");
				stringBuilder.AppendLine("<td style='width: 36px;'><div style='" + "max-width: 24px; overflow: hidden;" + "'>" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref data) + "</div></td>");
			}
			stringBuilder.AppendLine("<td style='width: 36px;'></td>");
			stringBuilder.AppendLine("<td style='width: 74px;' colspan='2'>" + clsString.TranslateItem("targets", "scheduled", lsLanguage, ref data) + "</td>");
			stringBuilder.AppendLine("<td style='width: 36px;'></td>");
			stringBuilder.AppendLine("</tr>");
			// Row colour alternates white and grey, and the selected row turns blue. The blue
			// value also changes the stripe: rows 1–3 with row 2 selected come out white, blue,
			// grey.
			string text2 = "#eeeeee";
			foreach (DataRow row in loCloneTable.Rows)
			{
				// RecurringMinutes falls back to 0 when it cannot be parsed; a value below -2000
				// blanks both the start and the next-date cells.
				long num = 0L;
				try
				{
					num = Convert.ToInt64(row["RecurringMinutes"].ToString());
				}
				catch
				{
				}
				string text3 = "";
				// Rows whose shelper_active text contains "disabled" get a strike-through, grey
				// style.
				if (row["shelper_active"].ToString().Contains("disabled"))
				{
					text3 = "" + "text-decoration: line-through; color: #aaaaaa; " + "";
				}
				if (text2 == "#eeeeee")
				{
					text2 = "#ffffff";
				}
				else
				{
					text2 = "#eeeeee";
				}
				if (lsSelectedItem == row["id"].ToString())
				{
					text2 = "#5aa1dd";
				}
				// One encoded argument per row, shared by the row click and the edit, member and
				// delete buttons.
				string taskArgument = taskDialogArgument(lsClientId, row["id"].ToString(), lsLanguage);
				if (lbCompact)
				{
					stringBuilder.AppendLine("<tr id='taskid" + WebUtility.HtmlEncode(row["id"].ToString()) + "' style='background-color: " + text2 + "'>");
				}
				else
				{
					stringBuilder.AppendLine("<tr id='taskid" + WebUtility.HtmlEncode(row["id"].ToString()) + "' onclick='taskrowselectclick(event," + taskArgument + ")' style='background-color: " + text2 + "'>");
				}
				stringBuilder.AppendLine("<td style='width: 36px; cursor: pointer;'><img src='" + WebUtility.HtmlEncode(row["shelper_image"]?.ToString()) + "' style='" + "width: 22px; height: 22px; padding: 7px" + "' /></td>");
				// The task name is HTML-encoded, while the search tag is appended as is because it
				// is markup built with its text already stripped.
				stringBuilder.AppendLine("<td style='" + text3 + "; cursor: pointer;" + "'>" + WebUtility.HtmlEncode(row["shelper_taskname"].ToString()) + row["shelper_searchtag"].ToString() + "</td>");
				string text4 = "";
				try
				{
					// Dates are shown as dd.MM.yy HH:mm; if parsing fails the cell stays empty.
					text4 = Convert.ToDateTime(row["ScheduleStart"].ToString()).ToString("dd.MM.yy HH:mm");
				}
				catch
				{
				}
				if (num < -2000)
				{
					text4 = "";
				}
				stringBuilder.AppendLine("<td style='" + text3 + "; cursor: pointer;" + "' class='mobilehide'>" + text4 + "</td>");
				stringBuilder.AppendLine("<td style='" + text3 + "; cursor: pointer;" + "'><div style='" + "white-space: nowrap;" + "'><img src='" + WebUtility.HtmlEncode(row["shelper_recurringimage"].ToString()) + "' style='" + "margin-right: 4px; float: left; width: 22px; height: 22px;" + "' /><div class='mobilehide'>" + WebUtility.HtmlEncode(row["shelper_recurring"].ToString()) + "</div></div></td>");
				text4 = "";
				try
				{
					text4 = Convert.ToDateTime(row["shelper_nextdate"].ToString()).ToString("dd.MM.yy HH:mm");
				}
				catch
				{
				}
				// A next date that is not a date is shown as raw text, except "never", which is
				// translated.
				if (text4 == "")
				{
					text4 = row["shelper_nextdate"].ToString();
				}
				if (text4 == "never")
				{
					text4 = clsString.TranslateItem("schedulenever", "global", lsLanguage, ref data);
				}
				if (num < -2000)
				{
					text4 = "";
				}
				if (!lbCompact)
				{
					stringBuilder.AppendLine("<td class='mobilehide' style='" + text3 + "; cursor: pointer;" + "'>" + WebUtility.HtmlEncode(text4) + "</td>");
				}
				text4 = "";
				try
				{
					text4 = Convert.ToDateTime(row["EOLDate"].ToString()).ToString("dd.MM.yy");
				}
				catch
				{
				}
				if (!lbCompact)
				{
					stringBuilder.AppendLine("<td class='mobilehide' style='" + text3 + "; cursor: pointer;" + "'>" + text4 + "</td>");
				}
				// Empty targets show "all" unless shelper_active contains "sleep".
				string text5 = row["shelper_targets"].ToString();
				if (text5 == "" && !row["shelper_active"].ToString().Contains("sleep"))
				{
					text5 = "all";
				}
				if (!lbCompact)
				{
					// shelper_userinteraction is written without encoding, as ready-made markup.
					stringBuilder.AppendLine("<td style='width: 36px;; cursor: pointer;' class='mobilehide'>" + row["shelper_userinteraction"].ToString() + "</td>");
				}
				stringBuilder.AppendLine("<td style='" + "width: 36px;" + "'><div onclick='jsoncommondialog(event," + taskArgument + ",\"scheduleEditDialog\",true)' class=\"divButton\"><img src='/fragments2/Content/images/edit.svg' style='" + "width: 22px; height: 22px;" + "'></div></td>");
				// The target button appears only when ihelper_hastarget is exactly "1"; otherwise
				// a blank cell keeps the column aligned.
				if (row["ihelper_hastarget"].ToString() == "1")
				{
					stringBuilder.AppendLine("<td style='" + "width: 36px;" + "'><div onclick='jsoncommondialog(event," + taskArgument + ",\"scheduleMemberDialog\",true)' class=\"divButton\"><img src='/fragments2/Content/images/target.svg' style='" + "width: 22px; height: 22px;" + "'></div></td>");
				}
				else
				{
					stringBuilder.AppendLine("<td style='" + "width: 36px;" + "'>&nbsp;</td>");
				}
				stringBuilder.AppendLine("<td style='" + "width: 36px;" + "'>" + WebUtility.HtmlEncode(text5) + "</td>");
				stringBuilder.AppendLine("<td style='" + "width: 36px;" + "'><div onclick='jsoncommondialog(event," + taskArgument + ",\"scheduleDeleteDialog\",true)' class=\"divButton\"><img src='/fragments2/Content/images/trash.svg' style='" + "width: 22px; height: 22px;" + "'></div></td>");
				stringBuilder.AppendLine("</tr>");
			}
			stringBuilder.AppendLine("</table>");
			stringBuilder.AppendLine("</div>");
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Builds the argument passed to the client-side handlers. The id, task id and language are
		/// serialized to a JSON object, which is then wrapped as a JSON string literal with HTML
		/// characters escaped. That result is HTML-encoded so it can sit inside a single-quoted
		/// onclick attribute, and the browser decodes the entities back before the script runs, so
		/// the handler receives a string that holds the JSON object.
		/// </summary>
		private static string taskDialogArgument(string clientId, string taskId, string language)
		{
			Dictionary<string, string> argument = new Dictionary<string, string>
			{
				{ "clientid", clientId },
				{ "taskid", taskId },
				{ "language", language }
			};
			string json = JsonConvert.SerializeObject(argument);
			return WebUtility.HtmlEncode(JsonConvert.ToString(json, '"', StringEscapeHandling.EscapeHtml));
		}
	}
}
