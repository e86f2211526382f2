/*
 * Reads one computer's deployment task history, and detection records for one computer or several
 * clients, from SQL Server through clsDB; it also turns detection and exclusion tables into
 * scrollable HTML grids. Each data method opens its own clsDB, switches the session to READ
 * UNCOMMITTED and builds SQL by concatenation, with single quotes in the id doubled. It sets READ
 * COMMITTED again before disconnecting. packagestoreGetDataTask maps several task sources onto one
 * twelve-column layout, collapses back-to-back repeats into one row marked Retry, and sorts by
 * creation date. Each HTML method takes the table returned by the matching data method and reads
 * its column names, such as id, threatname, filepath, severityid and DetectionDate, or
 * configuration_id and sValue. Grid rows alternate two background colours and carry buttons that
 * call the client-side jsoncommondialog function with a small JSON argument.
 */
using WelraNex;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

namespace elements
{
    public partial class clsWebElements
    {



        /// <summary>
        /// Gathers install, uninstall, repair, staging, script, backup/restore and reboot tasks for
        /// one computer into one table. Repeated consecutive entries are collapsed, and the rows
        /// come back newest-created first. When lbSmall is true the result is cut after 21 rows;
        /// otherwise every merged row is returned.
        /// </summary>
        public static DataTable packagestoreGetDataTask(string lsClientId, string lsComputerId, string lsConnectionString, bool lbSmall)
        {
            // Each data method in this class uses the same order: set the connection string and
            // timeout, set Connected to true, then issue the isolation-level command before any
            // query runs.
            clsDB loCD = new clsDB("");

            loCD.ConnectionString = lsConnectionString;
            loCD.TimeOut = 1800; // Must be much more than usual!
            loCD.Connected = true;
            // Every query below runs at READ UNCOMMITTED on this session, so rows that other
            // transactions are still writing are read without waiting on their locks; the level is
            // set back to READ COMMITTED near the end.
            loCD.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Doubling each single quote lets the id sit inside the '...' literals of every query
            // below; a null id becomes an empty string, so Replace is never called on null.
            string lsComputerIdSql = (lsComputerId ?? "").Replace("'", "''");

            string lsSQL;
            // Install/uninstall/repair tasks are joined through deploy, release, package, software
            // and manufacturer. TaskType comes from the Name column of the type lookup table. The
            // chain supplies the ManufacturerTitle, Product, Version and ReleaseName read below.
            // Because these are inner joins, a task with any missing link in the chain is not
            // returned.
            lsSQL = "SELECT pe_TaskInstallUninstallRepair.CreatedDate, pe_TaskInstallUninstallRepair.StartDate, pe_TaskInstallUninstallRepair.*, pe_TaskInstallUninstallRepairType.Name TaskType, pe_Software.*, pe_Manufacturer.ManufacturerTitle, pe_Release.ReleaseName, pe_Release.ReleaseId, pe_Package.PackageTypeId ";
            lsSQL = lsSQL + "FROM pe_TaskInstallUninstallRepair ";
            lsSQL = lsSQL + "JOIN pe_TaskInstallUninstallRepairType on pe_TaskInstallUninstallRepairType.Id = pe_TaskInstallUninstallRepair.Type ";
            lsSQL = lsSQL + "JOIN pe_DeployXML on pe_DeployXML.DeployId = pe_TaskInstallUninstallRepair.DeployId ";
            lsSQL = lsSQL + "JOIN pe_Release on pe_DeployXML.ReleaseId = pe_Release.ReleaseId ";
            lsSQL = lsSQL + "JOIN pe_Package on pe_Package.PackageId = pe_Release.PackageId ";
            lsSQL = lsSQL + "JOIN pe_Software on pe_Package.SoftwareId = pe_Software.SoftwareId ";
            lsSQL = lsSQL + "JOIN pe_Manufacturer on pe_Manufacturer.ManufacturerId = pe_Software.ManufacturerId ";
            lsSQL = lsSQL + "where computerid = '" + lsComputerIdSql + "' ";
            // Sorting by StartDate and then CreatedDate, newest first, sets the order in which
            // these rows enter the merged table, and the collapse step depends on that order.
            lsSQL = lsSQL + "ORDER BY pe_TaskInstallUninstallRepair.StartDate DESC, pe_TaskInstallUninstallRepair.CreatedDate DESC";

            DataTable loDataTable_Task = loCD.GetDataTable(lsSQL, true);

            writeToLogFile(lsSQL, ClueLogLevel._2_INFO);

            // Staging rows get the literal TaskType 'Install' in SQL, so they share their type
            // string with install tasks; their label in the merged table is 'Staging'.
            lsSQL = "SELECT pe_Staging.CreatedDate, pe_Staging.StartedDate, pe_Staging.*, 'Install' TaskType, pe_Software.*, pe_Manufacturer.ManufacturerTitle, pe_Release.ReleaseName, pe_Release.ReleaseId, pe_Package.PackageTypeId ";
            lsSQL = lsSQL + "FROM pe_Staging ";
            lsSQL = lsSQL + "JOIN pe_DeployXML on pe_DeployXML.DeployId = pe_Staging.DeployId ";
            lsSQL = lsSQL + "JOIN pe_Release on pe_DeployXML.ReleaseId = pe_Release.ReleaseId ";
            lsSQL = lsSQL + "JOIN pe_Package on pe_Package.PackageId = pe_Release.PackageId ";
            lsSQL = lsSQL + "JOIN pe_Software on pe_Package.SoftwareId = pe_Software.SoftwareId ";
            lsSQL = lsSQL + "JOIN pe_Manufacturer on pe_Manufacturer.ManufacturerId = pe_Software.ManufacturerId ";
            lsSQL = lsSQL + "where computerid = '" + lsComputerIdSql + "' ";
            // Staging rows are sorted by StartedDate only, newest first.
            lsSQL = lsSQL + "ORDER BY pe_Staging.StartedDate DESC";

            DataTable loDataTable_Staging = loCD.GetDataTable(lsSQL, true);

            writeToLogFile(lsSQL, ClueLogLevel._2_INFO);

            // Only the 50 most recently created reboot rows are read. This query has no join, so
            // columns such as packagetypeid may be absent, which is why copying them is wrapped in
            // try below.
            DataTable loDataTable_Reboot = loCD.GetDataTable("select top(50) * from pe_taskreboot where computerid='" + lsComputerIdSql + "' order by createddate desc", true);

            DataTable loDataTable_Patch = loCD.GetDataTable("select top(50) * from pe_TaskPatch where computerid='" + lsComputerIdSql + "' order by createddate desc", true);

            // Create result table layout
            DataTable loDataTable_Result = new DataTable();
            // Every source is mapped onto these twelve columns. The shelper_ columns hold display
            // values: the software text, the type label, the error text and a hidden search tag.
            loDataTable_Result.Columns.Add("CreatedDate", typeof(DateTime));
            loDataTable_Result.Columns.Add("StartDate", typeof(DateTime));
            loDataTable_Result.Columns.Add("FinishedDate", typeof(DateTime));
            loDataTable_Result.Columns.Add("TaskType", typeof(string));
            // ReleaseId is typed Guid, so each source has to supply a value that converts to Guid;
            // reboot rows put their RebootId here.
            loDataTable_Result.Columns.Add("ReleaseId", typeof(Guid));
            loDataTable_Result.Columns.Add("DeployId", typeof(string));
            loDataTable_Result.Columns.Add("computerid", typeof(string));
            loDataTable_Result.Columns.Add("shelper_software", typeof(string));
            loDataTable_Result.Columns.Add("shelper_type", typeof(string));
            loDataTable_Result.Columns.Add("shelper_error", typeof(string));
            loDataTable_Result.Columns.Add("shelper_searchtag", typeof(string));
            loDataTable_Result.Columns.Add("packagetypeid", typeof(string));

            // Task rows are added first, in the SQL order. Staging, script, backup/restore and
            // reboot rows follow, in that order. The collapse step compares each row only with the
            // row added just before it, so this insertion order decides what counts as a repeat.
            foreach (DataRow loDataRow in loDataTable_Task.Rows)
            {
                DataRow loDataRow_Result = loDataTable_Result.NewRow();

                loDataRow_Result["CreatedDate"] = loDataRow["CreatedDate"];
                loDataRow_Result["StartDate"] = loDataRow["StartDate"];
                loDataRow_Result["FinishedDate"] = loDataRow["FinishedDate"];
                loDataRow_Result["TaskType"] = loDataRow["TaskType"];
                loDataRow_Result["ReleaseId"] = loDataRow["ReleaseId"];
                // If the source row has no such column, the exception is swallowed and the cell
                // stays DBNull.
                try { loDataRow_Result["DeployId"] = loDataRow["deployid"].ToString(); } catch { }
                try { loDataRow_Result["packagetypeid"] = loDataRow["packagetypeid"].ToString(); } catch { }
                loDataRow_Result["computerid"] = lsComputerId;
                // The display name is manufacturer, product, version and release joined by single
                // spaces, e.g. "Maker Tool 2.1 R1".
                loDataRow_Result["shelper_software"] = loDataRow["ManufacturerTitle"].ToString() + " " + loDataRow["Product"].ToString() + " " + loDataRow["Version"].ToString() + " " + loDataRow["ReleaseName"].ToString();
                loDataRow_Result["shelper_type"] = loDataRow["TaskType"].ToString();
                loDataRow_Result["shelper_error"] = loDataRow["LastErrorMessage"].ToString();
                // A hidden div holds a JSON-like text keyed by page control ids: the software text
                // and the task type. For task rows the type entry is prefixed with "all ", while
                // staging rows carry the bare type.
                loDataRow_Result["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtagtask\">'{ \"MainContent_txtTaskSearch\":\"" + loDataRow["ManufacturerTitle"].ToString() + " " + loDataRow["Product"].ToString() + " " + loDataRow["Version"].ToString() + " " + loDataRow["ReleaseName"].ToString() + "\",\"MainContent_ddlTaskType\":\"all " + loDataRow["tasktype"].ToString() + "\"}'</div>";
                // Every backslash in the tag, including any inside product or release names,
                // becomes a space.
                loDataRow_Result["shelper_searchtag"] = loDataRow_Result["shelper_searchtag"].ToString().Replace("\\", " ");

                loDataTable_Result.Rows.Add(loDataRow_Result);

            }

            // Staging rows are appended after all task rows and keep the staging query's
            // StartedDate order.
            foreach (DataRow loDataRow in loDataTable_Staging.Rows)
            {
                DataRow loDataRow_Result = loDataTable_Result.NewRow();

                loDataRow_Result["CreatedDate"] = loDataRow["CreatedDate"];
                // The staging table names its start column StartedDate; it is mapped onto the
                // result's StartDate.
                loDataRow_Result["StartDate"] = loDataRow["StartedDate"];
                loDataRow_Result["FinishedDate"] = loDataRow["FinishedDate"];
                loDataRow_Result["TaskType"] = loDataRow["TaskType"];
                loDataRow_Result["ReleaseId"] = loDataRow["ReleaseId"];
                try { loDataRow_Result["DeployId"] = loDataRow["deployid"].ToString(); } catch { }
                try { loDataRow_Result["packagetypeid"] = loDataRow["packagetypeid"].ToString(); } catch { }
                loDataRow_Result["computerid"] = lsComputerId;
                loDataRow_Result["shelper_software"] = loDataRow["ManufacturerTitle"].ToString() + " " + loDataRow["Product"].ToString() + " " + loDataRow["Version"].ToString() + " " + loDataRow["ReleaseName"].ToString();
                // The staging label is fixed, while TaskType keeps the 'Install' value set in SQL;
                // the collapse step compares TaskType, not this label.
                loDataRow_Result["shelper_type"] = "Staging";
                loDataRow_Result["shelper_error"] = loDataRow["ErrorMessage"].ToString();
                loDataRow_Result["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtagtask\">'{ \"MainContent_txtTaskSearch\":\"" + loDataRow["ManufacturerTitle"].ToString() + " " + loDataRow["Product"].ToString() + " " + loDataRow["Version"].ToString() + " " + loDataRow["ReleaseName"].ToString() + "\",\"MainContent_ddlTaskType\":\"" + loDataRow["tasktype"].ToString() + "\"}'</div>";
                loDataRow_Result["shelper_searchtag"] = loDataRow_Result["shelper_searchtag"].ToString().Replace("\\", " ");

                loDataTable_Result.Rows.Add(loDataRow_Result);
            }

            // Reads up to 100 script tasks, newest start first, joined down to the manufacturer.
            // The inner joins leave out scripts whose deploy chain is incomplete.
            lsSQL = "select top(100) * from pe_TaskScript ";
            lsSQL = lsSQL + "join pe_DeployXML on pe_DeployXML.DeployID=pe_TaskScript.DeployId ";
            lsSQL = lsSQL + "join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID ";
            lsSQL = lsSQL + "join pe_Package on pe_Package.PackageID=pe_Release.PackageID ";
            lsSQL = lsSQL + "join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID ";
            lsSQL = lsSQL + "join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
            lsSQL = lsSQL + "where computerid='" + lsComputerIdSql + "' ";
            lsSQL = lsSQL + "order by StartedDate desc ";

            foreach (DataRow loDataRow in loCD.GetDataTable(lsSQL, true).Rows)
            {
                DataRow loDataRow_Result = loDataTable_Result.NewRow();

                loDataRow_Result["CreatedDate"] = loDataRow["CreatedDate"];
                loDataRow_Result["StartDate"] = loDataRow["StartedDate"];
                loDataRow_Result["FinishedDate"] = loDataRow["FinishedDate"];
                // TaskType is fixed to 'Script'. The collapse step never merges Script rows, so
                // each run of the same script stays a separate row.
                loDataRow_Result["TaskType"] = "Script";
                loDataRow_Result["ReleaseId"] = loDataRow["ReleaseId"];
                try { loDataRow_Result["DeployId"] = loDataRow["deployid"].ToString(); } catch { }
                try { loDataRow_Result["packagetypeid"] = loDataRow["packagetypeid"].ToString(); } catch { }
                loDataRow_Result["computerid"] = lsComputerId;
                // Script display text holds only the product and release name, with no
                // manufacturer or version.
                loDataRow_Result["shelper_software"] = loDataRow["Product"].ToString() + " " + loDataRow["ReleaseName"].ToString();
                loDataRow_Result["shelper_type"] = "Script";
                loDataRow_Result["shelper_error"] = loDataRow["ErrorMessage"].ToString();
                // Unlike task and staging rows, the search tag takes its type from the result
                // row's TaskType, which is always 'Script' here.
                loDataRow_Result["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtagtask\">'{ \"MainContent_txtTaskSearch\":\"" + loDataRow["Product"].ToString() + " " + loDataRow["ReleaseName"].ToString() + "\",\"MainContent_ddlTaskType\":\"" + loDataRow_Result["TaskType"].ToString() + "\"}'</div>";
                loDataRow_Result["shelper_searchtag"] = loDataRow_Result["shelper_searchtag"].ToString().Replace("\\", " ");

                loDataTable_Result.Rows.Add(loDataRow_Result);

            }




            // Reads up to 100 backup/restore tasks, newest start first. There are no joins, so
            // there is no software text, and ReleaseId and DeployId get constant values.
            lsSQL = "select top(100) * from pe_TaskBackupRestore ";
            lsSQL = lsSQL + "where computerid='" + lsComputerIdSql + "' ";
            lsSQL = lsSQL + "order by StartedDate desc ";

            foreach (DataRow loDataRow in loCD.GetDataTable(lsSQL, true).Rows)
            {
                DataRow loDataRow_Result = loDataTable_Result.NewRow();

                loDataRow_Result["CreatedDate"] = loDataRow["CreatedDate"];
                loDataRow_Result["StartDate"] = loDataRow["StartedDate"];
                loDataRow_Result["FinishedDate"] = loDataRow["FinishedDate"];
                // The table's own type column supplies both TaskType and the shelper_type label.
                loDataRow_Result["TaskType"] = loDataRow["type"];
                loDataRow_Result["ReleaseId"] = new Guid("00000000-0000-0000-0000-000000000000");
                try { loDataRow_Result["DeployId"] = "00000000-0000-0000-0000-000000000000"; } catch { }
                try { loDataRow_Result["packagetypeid"] = loDataRow["packagetypeid"].ToString(); } catch { }
                loDataRow_Result["computerid"] = lsComputerId;
                loDataRow_Result["shelper_software"] = "";
                loDataRow_Result["shelper_type"] = loDataRow["type"];
                loDataRow_Result["shelper_error"] = loDataRow["ErrorMessage"].ToString();
                // The search text is empty because these rows have no software; only the type
                // entry is filled.
                loDataRow_Result["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtagtask\">'{ \"MainContent_txtTaskSearch\":\"\",\"MainContent_ddlTaskType\":\"" + loDataRow_Result["TaskType"].ToString() + "\"}'</div>";
                loDataRow_Result["shelper_searchtag"] = loDataRow_Result["shelper_searchtag"].ToString().Replace("\\", " ");

                loDataTable_Result.Rows.Add(loDataRow_Result);

            }

            // Reboot rows come last; only rows with a recognised RebootId survive the check at the
            // end of the loop.
            foreach (DataRow loDataRow in loDataTable_Reboot.Rows)
            {
                DataRow loDataRow_Result = loDataTable_Result.NewRow();

                loDataRow_Result["CreatedDate"] = loDataRow["CreatedDate"];
                loDataRow_Result["StartDate"] = loDataRow["StartedDate"];
                loDataRow_Result["FinishedDate"] = loDataRow["FinishedDate"];
                // shelper_type starts empty so that an unrecognised RebootId leaves it empty and
                // the row is dropped below.
                loDataRow_Result["shelper_type"] = "";
                // Only two RebootId values are recognised, giving TaskType "reboot" or "poweroff"
                // and a matching label; any other value leaves TaskType DBNull.
                switch (loDataRow["RebootId"].ToString())
                {
                    case "00000000-0000-0000-0000-000000000001":
                        loDataRow_Result["TaskType"] = "reboot";
                        loDataRow_Result["shelper_type"] = "Reboot";
                        break;
                    case "00000000-0000-1000-0000-000000000000":
                        loDataRow_Result["TaskType"] = "poweroff";
                        loDataRow_Result["shelper_type"] = "Power off";
                        break;
                }
                // RebootId goes into ReleaseId, so the collapse step treats consecutive reboots
                // with the same type and id like repeated installs of one release.
                loDataRow_Result["ReleaseId"] = loDataRow["RebootId"];
                loDataRow_Result["deployid"] = "00000000-0000-0000-0000-000000000000";
                try { loDataRow_Result["packagetypeid"] = loDataRow["packagetypeid"].ToString(); } catch { }
                loDataRow_Result["computerid"] = lsComputerId;
                loDataRow_Result["shelper_software"] = "";
                loDataRow_Result["shelper_error"] = loDataRow["ErrorMessage"].ToString();
                loDataRow_Result["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtagtask\">'{ \"MainContent_txtTaskSearch\":\"\",\"MainContent_ddlTaskType\":\"" + loDataRow_Result["TaskType"].ToString() + "\"}'</div>";
                loDataRow_Result["shelper_searchtag"] = loDataRow_Result["shelper_searchtag"].ToString().Replace("\\", " ");

                // A row made with NewRow but never added is discarded, so reboot rows with an
                // unrecognised id never reach the result.
                if (loDataRow_Result["shelper_type"].ToString() != "")
                {
                    loDataTable_Result.Rows.Add(loDataRow_Result);
                }

            }

            // Stacked results
            DataTable loDatatable_Stacked=loDataTable_Result.Clone();
            
            // These hold the type and release of the previous row in loDataTable_Result. Starting
            // them empty means the first row always starts a stacked row unless both of its values
            // are empty.
            string lastlastTask = "";
            string lastlastReleaseId = "";

            foreach (DataRow loDataRow in loDataTable_Result.Rows)
            {
                // A row starts a new stacked row when its type or release differs from the
                // previous merged row, or when it is a Script or a repair in any letter case.
                // Otherwise nothing is added, and the last stacked row's error text is replaced
                // with "Retry". Example: three consecutive Install rows for one release give one
                // row whose shelper_error is "Retry". The type comparison with the previous row is
                // case-sensitive.
                if (lastlastTask !=loDataRow["tasktype"].ToString() | lastlastReleaseId != loDataRow["releaseid"].ToString() | loDataRow["tasktype"].ToString()=="Script" | loDataRow["tasktype"].ToString().ToLower() == "repair")
                {
                    DataRow loDataRow_Result = loDatatable_Stacked.NewRow();
                    foreach (DataColumn loDataComlumn in loDatatable_Stacked.Columns)
                    {
                        // The stacked table is a Clone of the merged table, so every column name
                        // exists on both rows.
                        loDataRow_Result[loDataComlumn.ColumnName] = loDataRow[loDataComlumn.ColumnName];
                    }
                    loDatatable_Stacked.Rows.Add(loDataRow_Result);
                }
                else
                {
                    try
                    {
                        // The try covers an empty stacked table, where Count - 1 is -1.
                        loDatatable_Stacked.Rows[loDatatable_Stacked.Rows.Count - 1]["shelper_error"] = "Retry";
                    }
                    catch { }
                }
                // These are updated for every merged row, including collapsed ones, so each
                // comparison is always with the row just before it.
                lastlastTask = loDataRow["tasktype"].ToString();
                lastlastReleaseId= loDataRow["releaseid"].ToString();
            }


            // The isolation level goes back to READ COMMITTED before the connection is dropped; no
            // query runs after this point.
            loCD.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loCD.Connected = false;
            loCD = null;

            DataTable loResult = loDatatable_Stacked.Clone();

            int liCount = 0;
            // Select with an empty filter returns all stacked rows sorted by CreatedDate
            // descending. This re-sorts the whole set across sources, so collapsing happens in
            // source order but output is in creation order.
            foreach (DataRow loDataRow in loDatatable_Stacked.Select("", "CreatedDate DESC"))
            {
                liCount++;
                DataRow loDataRow_Result = loResult.NewRow();
                foreach (DataColumn loDataComlumn in loResult.Columns)
                {
                    loDataRow_Result[loDataComlumn.ColumnName] = loDataRow[loDataComlumn.ColumnName];
                }
                loResult.Rows.Add(loDataRow_Result);

                // liCount is raised before the row is added and tested after, so with lbSmall the
                // loop stops once the 21st row is in: at most 21 rows are returned.
                if (lbSmall == true && liCount>20)
                {
                    break;
                }
            }
            
            return loResult;
        }


        /// <summary>
        /// Returns every configuration entry of one profile whose sName starts with "defenderexcl",
        /// sorted by sValue; defenderGetHTMLExclusionList renders this table.
        /// </summary>
        public static DataTable defenderGetDataExclusionList(string lsProfileId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            writeToLogFile("start defenderGetExclusionList", ClueLogLevel._2_INFO);


            clsDB loCD = new clsDB("");
            loCD.ConnectionString = lsConnectionString;
            loCD.TimeOut = 1800; // Must be much more than usual!
            loCD.Connected = true;
            loCD.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // Single quotes in the profile id are doubled for the quoted literal; null becomes an
            // empty string.
            string lsProfileIdSql = (lsProfileId ?? "").Replace("'", "''");
            string lsSQL = "";
            lsSQL = lsSQL + "SELECT * ";
            lsSQL = lsSQL + "FROM [pe_configuration] ";
            lsSQL = lsSQL + "WHERE  [profile_id]='" + lsProfileIdSql + "' ";
            lsSQL = lsSQL + "AND [sName] LIKE 'defenderexcl%' ";
            lsSQL = lsSQL + "ORDER BY [sValue] ASC ";
            writeToLogFile(lsSQL, ClueLogLevel._2_INFO);
            DataTable loDataTable = loCD.GetDataTable(lsSQL, true);
            // The shelper_searchtag column is added so the table offers it, but no value is
            // written to it here, so its cells stay DBNull.
            loDataTable.Columns.Add("shelper_searchtag", typeof(string));

            writeToLogFile("parsing done", ClueLogLevel._2_INFO);
            loCD.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loCD.Connected = false;
            loCD = null;
            // With CaseSensitive off, string comparisons in Select filters and sorts on this table
            // ignore case.
            loDataTable.CaseSensitive = false;
            writeToLogFile("end defenderGetDataHistory", ClueLogLevel._2_INFO);
            return loDataTable;
        }

        /// <summary>
        /// Loads detection records for several clients passed as one semicolon-separated string and
        /// appends them to one table, one client after another. Each client's rows are newest
        /// first, but the combined table is not re-sorted: for "c1;c2", all rows of c1 come before
        /// those of c2.
        /// </summary>
        public static DataTable defenderGetDataList(string lsMultiClientId, string lsConnectionString, string lsApplicationPath)
        {
            writeToLogFile("start defenderGetDataHistory", ClueLogLevel._2_INFO);


            clsDB loCD = new clsDB("");
            loCD.ConnectionString = lsConnectionString;
            loCD.TimeOut = 1800; // Must be much more than usual!
            loCD.Connected = true;
            loCD.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            DataTable loDataTable = new DataTable();


            // Split keeps empty entries, so a trailing or doubled ';' still runs a query with an
            // empty clientid.
            string[] lsMultiClientIdArray = lsMultiClientId.Split(Convert.ToChar(";"));

            foreach (string lsClientId in lsMultiClientIdArray)
            {
                // Any exception for one client, from the query, the added column or the copy, is
                // swallowed and the loop moves on to the next client; rows already copied for that
                // client stay in the table.
                try
                {
                    string lsClientIdSql = lsClientId.Replace("'", "''");
                    string lsSQL = "";
                    lsSQL = lsSQL + "SELECT *, ";
                    // Three correlated subqueries add one file path per detection (lowest filetype
                    // first), the threat name and the severity id.
                    lsSQL = lsSQL + "(select top(1) [filepath] from mp_DetectionResource where mp_DetectionResource.DetectionId=mp_Detection.Id order by filetype asc) [filepath], ";
                    lsSQL = lsSQL + "(select top(1) [threatname] from mp_Category where mp_Category.ThreatId=mp_Detection.ThreatId) [ThreatName], ";
                    lsSQL = lsSQL + "(select top(1) [severityid] from mp_Category where mp_Category.ThreatId=mp_Detection.ThreatId) [severityid] ";
                    lsSQL = lsSQL + "FROM [mp_Detection] ";
                    // The join to trc_Computer supplies the clientid used in the filter and adds
                    // the computer's columns to each detection row.
                    lsSQL = lsSQL + "JOIN trc_Computer on trc_Computer.id=mp_Detection.computerid ";
                    lsSQL = lsSQL + "WHERE  [clientid]='" + lsClientIdSql + "' ";
                    lsSQL = lsSQL + "ORDER BY [DetectionDate] DESC ";
                    writeToLogFile("end step1 defenderGetDataHistory", ClueLogLevel._2_INFO);
                    writeToLogFile(lsSQL, ClueLogLevel._2_INFO);
                    DataTable loComputerData = loCD.GetDataTable(lsSQL, true);
                    loComputerData.Columns.Add("shelper_searchtag", typeof(string));

                    foreach (DataRow loDataRow in loComputerData.Rows)
                    {
                        string lsValue = "";


                        lsValue = loDataRow["threatid"].ToString();

                        // The tag is the threat id in a hidden div. The C# escapes leave
                        // backslash-quote pairs in the text, and the next line turns each
                        // backslash into a space, leaving just the quotes.
                        loDataRow["shelper_searchtag"] = "<div style='display: none' class='searchtag'>\"{ \\\"MainContent_txtHistorySearch\\\":\\\"" + lsValue + "\\\"}\"</div>";
                        loDataRow["shelper_searchtag"] = loDataRow["shelper_searchtag"].ToString().Replace("\\", " ");
                    }

                    writeToLogFile("parsing done", ClueLogLevel._2_INFO);



                    // The result table starts with no columns. The first client whose query gets
                    // this far supplies the schema through Clone. Later clients' rows are copied
                    // by those column names, so each later query has to return at least those
                    // columns.
                    int liColumnCount = 0;
                    try
                    {
                        liColumnCount = loDataTable.Columns.Count;
                    } catch { }

                    if (liColumnCount == 0) {
                        loDataTable = loComputerData.Clone();
                    }

                    foreach (DataRow loDataRow in loComputerData.Rows)
                    {
                        DataRow loNewDataRow = loDataTable.NewRow();

                        foreach (DataColumn loDataColumn in loDataTable.Columns)
                        {
                            loNewDataRow[loDataColumn.ColumnName] = loDataRow[loDataColumn.ColumnName];
                        }

                        loDataTable.Rows.Add(loNewDataRow);
                    }




                } catch { }

            }

            loCD.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loCD.Connected = false;
            loCD = null;


            writeToLogFile("end defenderGetDataHistory", ClueLogLevel._2_INFO);
            return loDataTable;
        }
        
        /// <summary>
        /// Renders the table from defenderGetDataList as a scrollable grid liHeight pixels high
        /// with one row per detection. Rows alternate colours: the first row is #eeeeee, the second
        /// #ffffff, and so on.
        /// </summary>
        public static string defenderGetHTMLList(DataTable loDataTable,int liHeight, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            System.Text.StringBuilder loReturn = new StringBuilder();

            string lsColor = "#ffffff";
            string lsColorRow = "#ffffff";


            loReturn.AppendLine("<div style='height: "+liHeight.ToString()+ "px; height: " + liHeight.ToString() + "px; width: 100%; overflow-y: scroll;'>");
            loReturn.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");

            foreach (DataRow loRow in loDataTable.Rows)
            {
                // The colour flips before each row is written, which is why the first row gets
                // #eeeeee.
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }

                lsColorRow = lsColor;

                // The row element id is "historyrow" followed by the detection id.
                loReturn.AppendLine("<tr class='historyrow' id='historyrow" + loRow["id"].ToString() + "' style='background-color: " + lsColorRow + ";'>");



                // The name column comes from the joined computer data. Text columns are
                // HTML-encoded; the severity id is written as it is.
                loReturn.AppendLine("<td style='width: 160px;'>" + System.Net.WebUtility.HtmlEncode(loRow["name"].ToString()) + "</td>");
                loReturn.AppendLine("<td style='width: 36px; text-align: right;'>" + loRow["severityid"].ToString() + "&nbsp;</td>");




                loReturn.AppendLine("<td style='width: 160px;'>" + System.Net.WebUtility.HtmlEncode(loRow["threatname"].ToString()) + "</td>");
                string lsFilePath = loRow["filepath"].ToString();
                // A leading underscore is removed from the path, e.g. "_C:\a.exe" becomes
                // "C:\a.exe".
                try { if (lsFilePath.StartsWith("_")) { lsFilePath = lsFilePath.Substring(1); } } catch { }
                // After HTML encoding, each backslash is written as the &bsol; entity, which the
                // browser still shows as a backslash. This cell's width is what is left after the
                // fixed columns: 160 + 36 + 160 + 120 + 36 = 512 pixels.
                loReturn.AppendLine("<td style='width: calc(100%-512px); overflow: hidden;'>" + System.Net.WebUtility.HtmlEncode(lsFilePath).Replace(@"\", @"&bsol;") + "</td>");
                string lsImageInfo = "/fragments2/content/images/info.svg";

                // DetectionDate is turned into text and parsed back with the current culture, then
                // shown as day.month.two-digit year followed by 24-hour hours:minutes.
                loReturn.AppendLine("<td style='width: 120px;'>&nbsp;" + Convert.ToDateTime(loRow["DetectionDate"].ToString()).ToString("dd.MM.yy HH:mm") + " </td>");
                // The info button passes jsoncommondialog a JSON text holding the detection id and
                // language, the dialog name virusInfoDialog and false. The inner JSON quotes are
                // written as backslash-quote inside the double-quoted script string.
                loReturn.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"detectionid\\\":\\\"" + loRow["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"virusInfoDialog\",false)' class='divButton'><img src='" + lsImageInfo + "' style='width: 22px; height: 22px;'></div></td>");
                loReturn.AppendLine("</tr>");
            }

            loReturn.AppendLine("</table>");
            loReturn.AppendLine("</div>");

            return loReturn.ToString();
        }

        /// <summary>
        /// Renders the exclusion entries from defenderGetDataExclusionList as a grid liHeight
        /// pixels high. Each row shows the sValue with a delete button and an edit button, and both
        /// buttons carry the configuration id, the profile id and the language.
        /// </summary>
        public static string defenderGetHTMLExclusionList(DataTable loDataTable,string lsProfileId, int liHeight, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            System.Text.StringBuilder loReturn = new StringBuilder();

            string lsColor = "#ffffff";
            string lsColorRow = "#ffffff";


            loReturn.AppendLine("<div style='height: " + liHeight.ToString() + "px; height: " + liHeight.ToString() + "px; width: 100%; overflow-y: scroll;'>");
            loReturn.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");

            foreach (DataRow loRow in loDataTable.Rows)
            {
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }

                lsColorRow = lsColor;

                // The row element id is "configurationrow" followed by configuration_id, so the
                // row can be found by that id.
                loReturn.AppendLine("<tr class='historyrow' id='configurationrow" + loRow["configuration_id"].ToString() + "' style='background-color: " + lsColorRow + ";'>");



                 // Only the excluded value is shown, HTML-encoded, and it takes all width not used
                 // by the two 36-pixel button cells.
                 loReturn.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loRow["sValue"].ToString()) + "</td>");


                // The delete button opens defenderExclusionDeleteDialog with true as the last
                // argument; its icon path is built from lsApplicationPath.
                loReturn.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"configurationid\\\":\\\"" + loRow["configuration_id"].ToString() + "\\\",\\\"profileid\\\":\\\"" + lsProfileId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"defenderExclusionDeleteDialog\",true)' class='divButton'><img src='" + lsApplicationPath + "/content/images/trash.svg' style='width: 22px; height: 22px;'></div></td>");



                string lsImageInfo = lsApplicationPath+"/content/images/edit.svg";

                // The edit button sends the same JSON as the delete button but opens
                // defenderExclusionDialog.
                loReturn.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"configurationid\\\":\\\"" + loRow["configuration_id"].ToString() + "\\\",\\\"profileid\\\":\\\"" + lsProfileId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"defenderExclusionDialog\",true)' class='divButton'><img src='" + lsImageInfo + "' style='width: 22px; height: 22px;'></div></td>");
                loReturn.AppendLine("</tr>");
            }

            loReturn.AppendLine("</table>");
            loReturn.AppendLine("</div>");

            return loReturn.ToString();
        }

        /// <summary>
        /// Loads detection records for one computer, with the same subquery columns and search tag
        /// as defenderGetDataList but without the computer join, and returns them newest first.
        /// CaseSensitive is turned off on the returned table, so Select filters and sorts on it
        /// ignore case.
        /// </summary>
        public static DataTable defenderGetDataHistory(string lsComputerId, string lsConnectionString, string lsApplicationPath)
        {
            writeToLogFile("start defenderGetDataHistory", ClueLogLevel._2_INFO);

            
            clsDB loCD = new clsDB("");
            loCD.ConnectionString = lsConnectionString;
            loCD.TimeOut = 1800; // Must be much more than usual!
            loCD.Connected = true;
            loCD.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // Single quotes in the computer id are doubled for the quoted literal; null becomes an
            // empty string.
            string lsComputerIdSql = (lsComputerId ?? "").Replace("'", "''");
            string lsSQL = "";
            lsSQL = lsSQL + "SELECT *, ";
            lsSQL = lsSQL + "(select top(1) [filepath] from mp_DetectionResource where mp_DetectionResource.DetectionId=mp_Detection.Id order by filetype asc) [filepath], ";
            lsSQL = lsSQL + "(select top(1) [threatname] from mp_Category where mp_Category.ThreatId=mp_Detection.ThreatId) [ThreatName], ";
            lsSQL = lsSQL + "(select top(1) [severityid] from mp_Category where mp_Category.ThreatId=mp_Detection.ThreatId) [severityid] ";
            lsSQL = lsSQL + "FROM [mp_Detection] ";
            lsSQL = lsSQL + "WHERE  [computerid]='" + lsComputerIdSql + "' ";
            lsSQL = lsSQL + "ORDER BY [DetectionDate] DESC ";
            writeToLogFile("end step1 defenderGetDataHistory", ClueLogLevel._2_INFO);
            writeToLogFile(lsSQL, ClueLogLevel._2_INFO);
            DataTable loComputerData = loCD.GetDataTable(lsSQL, true);
            loComputerData.Columns.Add("shelper_searchtag", typeof(string));
            
            foreach (DataRow loDataRow in loComputerData.Rows)
            {
                string lsValue = "";


                lsValue = loDataRow["threatid"].ToString();

                // As in defenderGetDataList, the threat id goes into a hidden div, and the
                // following Replace turns the escape backslashes into spaces.
                loDataRow["shelper_searchtag"] = "<div style='display: none' class='searchtag'>\"{ \\\"MainContent_txtHistorySearch\\\":\\\"" + lsValue + "\\\"}\"</div>";
                loDataRow["shelper_searchtag"] = loDataRow["shelper_searchtag"].ToString().Replace("\\", " ");
            }

            writeToLogFile("parsing done", ClueLogLevel._2_INFO);
            loCD.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loCD.Connected = false;
            loCD = null;
            loComputerData.CaseSensitive = false;
            writeToLogFile("end defenderGetDataHistory", ClueLogLevel._2_INFO);
            return loComputerData;
        }

        /// <summary>
        /// Renders the table from defenderGetDataHistory as a grid with a fixed 200-pixel scroll
        /// area. It has the same rows, colours and info button as defenderGetHTMLList, but no
        /// computer name column.
        /// </summary>
        public static string defenderGetHTMLHistory(DataTable loDataTable, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            System.Text.StringBuilder loReturn = new StringBuilder();

            string lsColor = "#ffffff";
            string lsColorRow = "#ffffff";


            loReturn.AppendLine("<div style='height: 200px; height: 200px; width: 100%; overflow-y: scroll;'>");
            loReturn.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
            foreach (DataRow loRow in loDataTable.Rows)
            {
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }

                lsColorRow = lsColor;
                
                loReturn.AppendLine("<tr class='historyrow' id='historyrow" + loRow["id"].ToString() + "' style='background-color: " + lsColorRow + ";'>");

                loReturn.AppendLine("<td style='width: 36px; text-align: right;'>" + loRow["severityid"].ToString() + "&nbsp;</td>");

                loReturn.AppendLine("<td style='width: 160px; overflow: hidden;'>" + System.Net.WebUtility.HtmlEncode(loRow["threatname"].ToString()) + "</td>");
                string lsFilePath = loRow["filepath"].ToString();
                try { if (lsFilePath.StartsWith("_")) { lsFilePath = lsFilePath.Substring(1); } } catch { }
                // Without the name column, the fixed widths add up to 36 + 160 + 120 + 36 = 352
                // pixels, and the path cell takes the rest.
                loReturn.AppendLine("<td style='width: calc(100%-352px); overflow: hidden;'>" + System.Net.WebUtility.HtmlEncode(lsFilePath).Replace(@"\", @"&bsol;") + "</td>");
                string lsImageInfo = "/fragments2/content/images/info.svg";

                // The date goes through the same text round trip as in defenderGetHTMLList and
                // uses the same dd.MM.yy HH:mm format.
                loReturn.AppendLine("<td style='width: 120px; overflow: hidden;'>&nbsp;" + Convert.ToDateTime(loRow["DetectionDate"].ToString()).ToString("dd.MM.yy HH:mm") + " </td>");
                loReturn.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"detectionid\\\":\\\"" + loRow["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"virusInfoDialog\",false)' class='divButton'><img src='" + lsImageInfo + "' style='width: 22px; height: 22px;'></div></td>");
                loReturn.AppendLine("</tr>");
            }

            loReturn.AppendLine("</table>");
            loReturn.AppendLine("</div>");

            return loReturn.ToString();
        }
    }
}
