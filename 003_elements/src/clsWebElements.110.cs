/*
 * Builds and renders the information-grabber settings grid. The first method loads translation
 * labels and permission XML from the content folder under lsMapPath. It then opens a clsDB
 * connection with dirty reads and queries client, job and system tables. It returns a DataTable
 * with one row per collector: text flags for readonly and enabled, the current value,
 * pipe-separated option names and values, a comment and a sort order. The second method sorts that
 * table by order and writes an HTML table, showing either fixed text or a select list per row. The
 * two methods share only the column names and the "true"/"false" strings both of them test.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Text;

namespace elements
{
    partial class clsWebElements
    {
        /// <summary>
        /// Returns one settings row per collector (Heartbeat, Inventory, Driver, edid, ipscan,
        /// Registry, WMI, wlan, TerminalSession), each with a hard-coded default that matching rows
        /// from cus_General or cus_trc_Job may overwrite. The database connection is opened here
        /// and closed again before the method returns.
        /// </summary>
        public static DataTable settingsGetDataInformationGrabber(string lsClientId, string lsUserId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            var loDataTable = new DataTable();
            DataTable loDataTableElementsLabels = new DataTable();
            DataTable loDataTableDeliveriesLabels = new DataTable();
            // The menu file's second table supplies the labels for TranslateItem. A missing or
            // unreadable file is ignored, leaving an empty label table.
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loXml = new DataSet();
                    loXml.ReadXml(lsMapPath + @"\content\menu.xml");
                    var loElementMenuItems = loXml.Tables[0].Copy();
                    loDataTableDeliveriesLabels = loXml.Tables[1].Copy();
                }
                catch 
                {
                }
            }
            DataSet loDataSetRoles = new DataSet();
            // Permission roles are read into a DataSet that is handed to
            // getRolesAndLicensesFromDB. Read errors are swallowed, so the DataSet may stay empty.
            if (System.IO.File.Exists(lsMapPath + @"\content\permission.xml"))
            {
                try
                {
                    loDataSetRoles.ReadXml(lsMapPath + @"\content\permission.xml");
                }
                catch
                {

                }
            }
            // The connection is opened once and reused by every query below. The isolation level
            // set here is put back to READ COMMITTED at the end, before the connection is dropped.
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Single quotes are doubled because both ids are pasted into SQL string literals.
            // Example: O'Neil becomes O''Neil, and a null id becomes an empty string.
            string lsUserIdSql = (lsUserId ?? "").Replace("'", "''");
            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");
            // These two relation tables and the code table exist only to feed the roles and
            // licence lookup below.
            DataTable loClientsRelation = loDB.GetDataTable("select * from cus_ClientsRelation where user_id='" + lsUserIdSql + "'", true);
            DataTable loClientsRelationAD = loDB.GetDataTable("select * from cus_ClientsRelationAD where user_id='" + lsUserIdSql + "'", true);
            DataTable loCodeDB = loDB.GetDataTable("select * from ele_CodeDB", true);
            string lsRoles = "";
            string lsResultConnectors = "";
            string lsResultConfig = "";
            string lsEnabledDirectory = "";
            string lsEnabledZenleTros = "";
            string lsEnabledAutorun = "";
            string lsEnabledDynamicTargetstype = "";
            // Fills the seven ref strings from the user and client relations, the code table and
            // the permission roles.
            getRolesAndLicensesFromDB(lsClientId, lsUserId, loClientsRelation, loClientsRelationAD, loCodeDB, loDataSetRoles, ref lsRoles, ref lsResultConnectors, ref lsResultConfig, ref lsEnabledDirectory, ref lsEnabledZenleTros,
                ref lsEnabledAutorun, ref lsEnabledDynamicTargetstype);
            // The whole job table is loaded once and then filtered in memory with Select for each
            // collector. The filter text uses the [name] column, which DataTable.Select matches
            // case-insensitively by default.
            DataTable loDataTableTrackScan = loDB.GetDataTable("SELECT * FROM [cus_trc_Job]", true);

            // Every column except order is a string, so flags are stored as "true"/"false". The
            // renderer compares them as exact text.
            loDataTable = new DataTable();
            loDataTable.Columns.Add("type", typeof(string));
            loDataTable.Columns.Add("title", typeof(string));
            loDataTable.Columns.Add("readonly", typeof(string));
            loDataTable.Columns.Add("enabled", typeof(string));
            loDataTable.Columns.Add("value", typeof(string));
            loDataTable.Columns.Add("patternname", typeof(string));
            loDataTable.Columns.Add("patternvalue", typeof(string));
            loDataTable.Columns.Add("comment", typeof(string));
            loDataTable.Columns.Add("order", typeof(int));
            // The heartbeat row is the only editable row (readonly "false"), so the renderer gives
            // it a select list. Its value defaults to 30000.
            var loRow = loDataTable.NewRow();
            loRow["type"] = "Heartbeat";
            loRow["title"] = clsString.TranslateItem("heartbeattitle", "deliveries.settings.profile", lsLanguage, ref loDataTableDeliveriesLabels);
            loRow["enabled"] = "true";
            loRow["readonly"] = "false";
            loRow["value"] = "30000";
            // If several cus_General rows match, the last one read wins. If none match, the 30000
            // default stays.
            foreach (DataRow loDataRow in loDB.GetDataTable("select * from cus_General where client_id='" + lsClientIdSql + "' and sname='heartbeattime'", true).Rows)
            {
                loRow["value"] = loDataRow["sValue"].ToString();
            }
            // Option names and the patternvalue list on the next line are paired by position: the
            // first name goes with 30000, the fourth with 300000. The renderer indexes the names
            // by the value's position, so both lists must have the same number of entries.
            loRow["patternname"] = "30 " + clsString.TranslateItem("seconds", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|1 " + clsString.TranslateItem("minute", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|2 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|5 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref loDataTableDeliveriesLabels);
            loRow["patternvalue"] = "30000|60000|120000|300000";
            loRow["order"] = 10;
            loRow["comment"] = "";
            // Counts computers whose LastPingDate falls within the last five minutes of this
            // server's local clock. The cutoff is sent as an ISO-style text literal. count(*)
            // always returns one row, so the comment is always set.
            foreach (DataRow loDataRow in loDB.GetDataTable("select count(*) [icount] from trc_Computer where LastPingDate>'" + DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-ddTHH:mm:ss") + "'", true).Rows)
            {
                loRow["comment"] = loDataRow["icount"].ToString() + " requests in the last 5 minutes.";
            }
            loDataTable.Rows.Add(loRow);
            loRow = loDataTable.NewRow();
            loRow["type"] = "Inventory";
            loRow["title"] = "Inventory";
            loRow["enabled"] = "true";
            // The job row for this collector, matched by name, decides the enabled flag and the
            // interval. Without a matching row the defaults set here remain.
            foreach (DataRow loDataRow in loDataTableTrackScan.Select("[name]='inventory'"))
            {
                if (loDataRow["DefaultEnabled"].ToString().ToLower() == "1")
                {
                    loRow["enabled"] = "true";
                }
            }
            // A read-only row is shown as plain text, not as a select list. The text is found only
            // when value exactly equals one entry of patternvalue.
            loRow["readonly"] = "true";
            loRow["value"] = "345600";
            // DefaultTimeSpan replaces the default. If several job rows share the name, the last
            // one wins.
            foreach (DataRow loDataRow in loDataTableTrackScan.Select("[name]='inventory'"))
            {//3600|21600|43200|86400|172800|345600
                loRow["value"] = loDataRow["DefaultTimeSpan"].ToString();
            }
            loRow["patternname"] = "1 " + clsString.TranslateItem("minute", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|6 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|12 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|1 " + clsString.TranslateItem("day", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|2 " + clsString.TranslateItem("days", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|4 " + clsString.TranslateItem("days", "global", lsLanguage, ref loDataTableDeliveriesLabels);
            loRow["patternvalue"] = "3600|21600|43200|86400|172800|345600";
            loRow["order"] = 20;
            loDataTable.Rows.Add(loRow);

            loRow = loDataTable.NewRow();
            loRow["type"] = "Driver";
            loRow["title"] = "Drivers";
            loRow["enabled"] = "true";
            // Unlike the other collectors, this copies the lowercased DefaultEnabled text as it
            // is, instead of mapping "1" to "true". The renderer shows "disabled" only when that
            // text is exactly "false".
            foreach (DataRow loDataRow in loDataTableTrackScan.Select("[name]='driver'"))
            {
                loRow["enabled"] = loDataRow["DefaultEnabled"].ToString().ToLower();
            }
            loRow["readonly"] = "true";
            loRow["value"] = "86400";
            foreach (DataRow loDataRow in loDataTableTrackScan.Select("[name]='driver'"))
            {//3600|21600|43200|86400|172800|345600
                loRow["value"] = loDataRow["DefaultTimeSpan"].ToString();
            }
            loRow["patternname"] = "1 " + clsString.TranslateItem("minute", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|6 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|12 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|1 " + clsString.TranslateItem("day", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|2 " + clsString.TranslateItem("days", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|4 " + clsString.TranslateItem("days", "global", lsLanguage, ref loDataTableDeliveriesLabels);
            loRow["patternvalue"] = "3600|21600|43200|86400|172800|345600";
            loRow["order"] = 30;
            loDataTable.Rows.Add(loRow);

            loRow = loDataTable.NewRow();
            loRow["type"] = "edid";
            loRow["title"] = "Monitors";
            loRow["enabled"] = "true";
            foreach (DataRow loDataRow in loDataTableTrackScan.Select("[name]='edid'"))
            {
                if (loDataRow["DefaultEnabled"].ToString().ToLower() == "1")
                {
                    loRow["enabled"] = "true";
                }
            }
            loRow["readonly"] = "true";
            loRow["value"] = "86400";
            foreach (DataRow loDataRow in loDataTableTrackScan.Select("[name]='edid'"))
            {//3600|21600|43200|86400|172800|345600
                loRow["value"] = loDataRow["DefaultTimeSpan"].ToString();
            }
            loRow["patternname"] = "1 " + clsString.TranslateItem("minute", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|6 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|12 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|1 " + clsString.TranslateItem("day", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|2 " + clsString.TranslateItem("days", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|4 " + clsString.TranslateItem("days", "global", lsLanguage, ref loDataTableDeliveriesLabels);
            loRow["patternvalue"] = "3600|21600|43200|86400|172800|345600";
            loRow["order"] = 40;
            loDataTable.Rows.Add(loRow);

            // This row starts disabled and switches on only when DefaultEnabled reads exactly "1"
            // after ToString and ToLower.
            loRow = loDataTable.NewRow();
            loRow["type"] = "ipscan";
            loRow["title"] = "IP Scanning";
            loRow["enabled"] = "false";
            foreach (DataRow loDataRow in loDataTableTrackScan.Select("[name]='ipscan'"))
            {
                if (loDataRow["DefaultEnabled"].ToString().ToLower() == "1")
                {
                    loRow["enabled"] = "true";
                }
            }
            loRow["readonly"] = "true";
            loRow["value"] = "86400";
            foreach (DataRow loDataRow in loDataTableTrackScan.Select("[name]='ipscan'"))
            {//3600|21600|43200|86400|172800|345600
                loRow["value"] = loDataRow["DefaultTimeSpan"].ToString();
            }
            loRow["patternname"] = "1 " + clsString.TranslateItem("minute", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|6 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|12 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|1 " + clsString.TranslateItem("day", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|2 " + clsString.TranslateItem("days", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|4 " + clsString.TranslateItem("days", "global", lsLanguage, ref loDataTableDeliveriesLabels);
            loRow["patternvalue"] = "3600|21600|43200|86400|172800|345600";
            loRow["order"] = 50;
            loDataTable.Rows.Add(loRow);

            loRow = loDataTable.NewRow();
            loRow["type"] = "Registry";
            loRow["title"] = "Registry";
            loRow["enabled"] = "false";
            foreach (DataRow loDataRow in loDataTableTrackScan.Select("[name]='registry'"))
            {
                if (loDataRow["DefaultEnabled"].ToString().ToLower() == "1")
                {
                    loRow["enabled"] = "true";
                }
            }
            loRow["readonly"] = "true";
            loRow["value"] = "86400";
            foreach (DataRow loDataRow in loDataTableTrackScan.Select("[name]='registry'"))
            {//3600|21600|43200|86400|172800|345600
                loRow["value"] = loDataRow["DefaultTimeSpan"].ToString();
            }
            loRow["patternname"] = "1 " + clsString.TranslateItem("minute", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|6 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|12 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|1 " + clsString.TranslateItem("day", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|2 " + clsString.TranslateItem("days", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|4 " + clsString.TranslateItem("days", "global", lsLanguage, ref loDataTableDeliveriesLabels);
            loRow["patternvalue"] = "3600|21600|43200|86400|172800|345600";
            loRow["order"] = 60;
            // Both figures start at "0" and keep that value if their query throws. Both queries
            // are wrapped separately, so one failing does not blank the other.
            string lsRegistryCount = "0";
            string lsRegistryCountTotalSize = "0";
            try
            {
                // index_id < 2 keeps only the heap or clustered index partitions, so each row of
                // trc_rawRegistry is counted once. If no partition matches, SUM returns NULL, and
                // the count becomes an empty string instead of "0".
                lsRegistryCount = loDB.GetDataTable("SELECT Total_Rows= SUM(st.row_count) FROM sys.dm_db_partition_stats st WHERE object_name(object_id) = 'trc_rawRegistry' AND (index_id < 2)", true).Rows[0][0].ToString();
            }
            catch
            {
            }
            try
            {
                // The size is total_pages times 8 KB, divided by 1024 twice with integer division,
                // which gives whole gigabytes. Example: 3,000,000 pages × 8 = 24,000,000, then
                // /1024 = 23437, then /1024 = 22 GB. When no row comes back, Rows[0] throws and
                // the "0" default stays.
                lsRegistryCountTotalSize = loDB.GetDataTable("SELECT s.Name AS SchemaName, t.NAME AS TableName, p.rows AS RowCounts, SUM(a.total_pages) * 8 / 1024 / 1024 AS TotalSpaceKB, SUM(a.used_pages) * 8 AS UsedSpaceKB, (SUM(a.total_pages) - SUM(a.used_pages)) * 8 AS UnusedSpaceKB FROM sys.tables t INNER JOIN sys.schemas s ON s.schema_id = t.schema_id INNER JOIN sys.indexes i ON t.OBJECT_ID = i.object_id INNER JOIN sys.partitions p ON i.object_id = p.OBJECT_ID AND i.index_id = p.index_id INNER JOIN sys.allocation_units a ON p.partition_id = a.container_id WHERE t.NAME = 'trc_rawRegistry' AND t.is_ms_shipped = 0 AND i.OBJECT_ID > 255 GROUP BY t.Name, s.Name, p.Rows", true).Rows[0]["TotalSpaceKB"].ToString() + " GB";
            }
            catch
            {
            }

            // The registry comment combines the row count and the size, for example "1200 items,
            // size is 3 GB, …".
            loRow["comment"] = lsRegistryCount + " items, size is " + lsRegistryCountTotalSize + ", This should stay below 20 GB";
            loDataTable.Rows.Add(loRow);

            loRow = loDataTable.NewRow();
            // The readonly flag is set before the job lookup here. The order of these assignments
            // has no effect on the result.
            loRow["type"] = "WMI";
            loRow["title"] = "WMI";
            loRow["enabled"] = "false";
            loRow["readonly"] = "true";
            foreach (DataRow loDataRow in loDataTableTrackScan.Select("[name]='wmi'"))
            {
                if (loDataRow["DefaultEnabled"].ToString().ToLower() == "1")
                {
                    loRow["enabled"] = "true";
                }
            }
            loRow["value"] = "86400";
            foreach (DataRow loDataRow in loDataTableTrackScan.Select("[name]='wmi'"))
            {//3600|21600|43200|86400|172800|345600
                loRow["value"] = loDataRow["DefaultTimeSpan"].ToString().ToLower();
            }
            loRow["patternname"] = "1 " + clsString.TranslateItem("minute", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|6 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|12 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|1 " + clsString.TranslateItem("day", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|2 " + clsString.TranslateItem("days", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|4 " + clsString.TranslateItem("days", "global", lsLanguage, ref loDataTableDeliveriesLabels);
            loRow["patternvalue"] = "3600|21600|43200|86400|172800|345600";
            loRow["order"] = 70;
            loDataTable.Rows.Add(loRow);

            loRow = loDataTable.NewRow();
            loRow["type"] = "wlan";
            loRow["title"] = "WLan";
            loRow["enabled"] = "false";
            loRow["readonly"] = "true";
            foreach (DataRow loDataRow in loDataTableTrackScan.Select("[name]='wlan'"))
            {
                if (loDataRow["DefaultEnabled"].ToString().ToLower() == "1")
                {
                    loRow["enabled"] = "true";
                }
            }
            loRow["value"] = "86400";
            foreach (DataRow loDataRow in loDataTableTrackScan.Select("[name]='wlan'"))
            {//3600|21600|43200|86400|172800|345600
                loRow["value"] = loDataRow["DefaultTimeSpan"].ToString().ToLower();
            }
            loRow["patternname"] = "1 " + clsString.TranslateItem("minute", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|6 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|12 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|1 " + clsString.TranslateItem("day", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|2 " + clsString.TranslateItem("days", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|4 " + clsString.TranslateItem("days", "global", lsLanguage, ref loDataTableDeliveriesLabels);
            loRow["patternvalue"] = "3600|21600|43200|86400|172800|345600";
            // Order 75 places WLan between WMI (70) and TerminalSession (80) when the renderer
            // sorts.
            loRow["order"] = 75;
            loDataTable.Rows.Add(loRow);

            loRow = loDataTable.NewRow();
            loRow["type"] = "TerminalSession";
            loRow["title"] = "TerminalSession";
            loRow["enabled"] = "false";
            foreach (DataRow loDataRow in loDataTableTrackScan.Select("[name]='TerminalSession'"))
            {
                if (loDataRow["DefaultEnabled"].ToString().ToLower() == "1")
                {
                    loRow["enabled"] = "true";
                }
            }
            loRow["readonly"] = "true";
            // Terminal sessions default to 3600, the first entry of the pattern list, where the
            // other job-based collectors default to 86400 or 345600.
            loRow["value"] = "3600";
            foreach (DataRow loDataRow in loDataTableTrackScan.Select("[name]='TerminalSession'"))
            {//3600|21600|43200|86400|172800|345600
                loRow["value"] = loDataRow["DefaultTimeSpan"].ToString().ToLower();
            }
            loRow["patternname"] = "1 " + clsString.TranslateItem("minute", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|6 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|12 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|1 " + clsString.TranslateItem("day", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|2 " + clsString.TranslateItem("days", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "|4 " + clsString.TranslateItem("days", "global", lsLanguage, ref loDataTableDeliveriesLabels);
            loRow["patternvalue"] = "3600|21600|43200|86400|172800|345600";
            loRow["order"] = 80;
            loDataTable.Rows.Add(loRow);

            // The isolation level is restored before disconnecting, so a pooled or reused
            // connection does not keep dirty reads.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            return loDataTable;
        }

        /// <summary>
        /// Renders the table from settingsGetDataInformationGrabber as an HTML grid. Each row gets
        /// four cells: title, then text or a select list, then the comment, then the raw value.
        /// Labels are reloaded from menu.xml here, so this method does not depend on the caller's
        /// label table.
        /// </summary>
        public static string settingsGetHTMLInformationGrabber(DataTable loDataTable, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            var loResult = new StringBuilder();
            DataTable loDataTableDeliveriesLabels = new DataTable();
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loXml = new DataSet();
                    loXml.ReadXml(lsMapPath + @"\content\menu.xml");
                    loDataTableDeliveriesLabels = loXml.Tables[1].Copy();
                }
                catch
                {
                }
            }

            // The header row lists only the Type caption and two blank cells.
            loResult.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            loResult.AppendLine("<tr>");
            loResult.AppendLine("<td>Type</td>");
            loResult.AppendLine("<td></td>");
            loResult.AppendLine("<td></td>");
            loResult.AppendLine("</tr>");
            // The colour flips before each row is written, so the first row gets #eeeeee and then
            // rows alternate with #ffffff.
            string lsBGColor = "#ffffff";
            // An empty filter with "[order] ASC" returns every row, sorted by the integer order
            // column.
            foreach (DataRow loDataRow in loDataTable.Select("", "[order] ASC"))
            {
                if (lsBGColor == "#eeeeee")
                {
                    lsBGColor = "#ffffff";
                }
                else
                {
                    lsBGColor = "#eeeeee";
                }
                loResult.AppendLine("<tr style='background-color: " + lsBGColor +"; height: 36px;'>");
                loResult.AppendLine("<td>" + loDataRow["title"].ToString() + "</td>");
                loResult.AppendLine("<td>");
                // Read-only rows print text: the "disabled" label when enabled is exactly "false".
                // Otherwise they print the option name whose position matches the value.
                if (loDataRow["readonly"].ToString() == "true")
                {
                    if (loDataRow["enabled"].ToString() == "false")
                    {
                        loResult.AppendLine(clsString.TranslateItem("disabled", "global", lsLanguage, ref loDataTableDeliveriesLabels));
                    }
                    else
                    {
                        int i = 0;
                        // Every entry of patternvalue equal to value appends its name, so
                        // duplicate entries would print the name more than once. If no entry
                        // matches, the cell stays empty.
                        foreach (String loValue in loDataRow["patternvalue"].ToString().Split('|'))
                        {
                            if (loValue == loDataRow["value"].ToString())
                            {
                                // The index i must exist in patternname as well. A shorter name
                                // list throws IndexOutOfRangeException here.
                                loResult.AppendLine(loDataRow["patternname"].ToString().Split('|')[i]);
                            }
                            i++;
                        }
                    }
                }
                else
                {
                    // Editable rows get a select list. A "disabled" option comes first, then one
                    // option per patternvalue entry.
                    int i = 0;
                    string lsSelected = "";
                    loResult.AppendLine("<select class='chosen' style='width: 100%;'>");
                    // When the row is disabled, the "disabled" option is pre-selected, and the
                    // loop below selects nothing else.
                    if (loDataRow["enabled"].ToString() == "false")
                    {
                        lsSelected = " selected ";
                    }

                    loResult.AppendLine("<option value='disabled' " + lsSelected + ">" + clsString.TranslateItem("disabled", "global", lsLanguage, ref loDataTableDeliveriesLabels) + "</option>");
                    foreach (String loValue in loDataRow["patternvalue"].ToString().Split('|'))
                    {
                        lsSelected = "";
                        // An enabled row selects the option whose value equals the stored value.
                        // If nothing matches, the browser falls back to the first option,
                        // "disabled".
                        if (loDataRow["enabled"].ToString() != "false")
                        {
                            if (loValue == loDataRow["value"].ToString())
                            {
                                lsSelected = " selected ";
                            }
                        }
                        // The option value is the raw patternvalue entry, and its label is the
                        // patternname at the same position. Example: 60000 is paired with "1
                        // minute".
                        loResult.AppendLine("<option value='" + loValue + "' " + lsSelected + ">" + loDataRow["patternname"].ToString().Split('|')[i] + "</option>");
                        i++;
                    }
                    loResult.AppendLine("</select>");
                }
                loResult.AppendLine("</td>");
                // The comment and the raw value are written into their cells without any change to
                // the text.
                loResult.AppendLine("<td>" + loDataRow["comment"].ToString() + "</td>");
                loResult.AppendLine("<td>" + loDataRow["value"].ToString() + "</td>");
                loResult.AppendLine("</tr>");
            }
            loResult.AppendLine("</table>");
            // The HTML is returned as one string, with one element per line because AppendLine is
            // used throughout.
            return loResult.ToString();
        }

    }


}
