/*
 * Builds the data table behind one clicked node of a hardware tree report for a client. It reads
 * raw hardware traces for the clicked branch, from managed, unmanaged or unclassified sources. It
 * then narrows the rows by the clicked tree level (manufacturer or product) and adds helper
 * columns for names, images, online state and a report link. One database connection is opened
 * with READ UNCOMMITTED isolation at the start, and the isolation is reset before it is closed.
 * Rows whose online icon marks them as dead are dropped from the returned table.
 */
using System;
using Newtonsoft.Json;
using System.Linq;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Security.Claims;
using System.IO.Compression;
using System.Data;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// lsPath is the clicked tree path, split on "/" (e.g. "Managed Hardware/Memory"), and
        /// lsValue is the clicked node value, split on ":" (e.g. "level0:", "level1:Dell" or
        /// "level2:Dell:Latitude 5400"). liHostDeadDays feeds the online icon choice, which in turn
        /// decides which rows are removed at the end.
        /// </summary>
        public static DataTable reportHardwareGetDataTreeData(string lsClientId, string lsConnectionString, string lsPath, string lsValue, int liHostDeadDays, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");

            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            // The connection stays open across every query below and is only closed after the
            // isolation level has been reset near the end.
            loDB.Connected = true;

            string sql = @"";
            // The isolation level applies to the whole session, so the report reads do not wait on
            // locks and may see uncommitted rows; it is set back to READ COMMITTED before
            // disconnecting.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // Single quotes in the client id are doubled so it stays one SQL string literal, and a
            // null id becomes an empty string.
            DataTable dtSettings = loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + (lsClientId ?? "").Replace("'", "''") + "' AND [sName]='hostdeaddays'", true);
            foreach (DataRow dr in dtSettings.Rows)
            {
                string sValue = dr["sValue"].ToString();
            }

            bool isComputer = false;


            writeToLogFile("clientid: " + lsClientId, ClueLogLevel._2_INFO);
            writeToLogFile("clicked path: " + lsPath, ClueLogLevel._2_INFO);
            writeToLogFile("clicked value: " + lsValue, ClueLogLevel._2_INFO);
            //level 0, display manufacturer
            //level 1, display product

            string type = "";
            sql = "";

            bool insaneTree = false;
            // With insaneTree false, virtualQry excludes both virtual and internal rows; with it
            // true only internal rows would be excluded. The string is appended to later
            // DataTable.Select filters.
            string virtualQry = "virtual=false and internal=false";
            if (insaneTree) virtualQry = "internal=false";

            writeToLogFile("sql: " + sql, ClueLogLevel._2_INFO);

            clsReport lowReport = new clsReport("");
            DataTable dtReportData = new DataTable();
            // sql is empty here, so the raw data comes from the report object rather than from a
            // direct query.
            if (sql == "")
            {

                writeToLogFile("now path is: " + lsPath, ClueLogLevel._2_INFO);
                DataTable dtRawReportData = new DataTable();
                string lsSubPathValue = "";
                try
                {
                    // Takes the second path segment, e.g. "Managed Hardware/Memory" gives
                    // "Memory". A path with no "/" throws IndexOutOfRange, which is swallowed, and
                    // the segment stays empty.
                    lsSubPathValue = lsPath.Split(Convert.ToChar("/"))[1];
                }
                catch { }
                // The managed-hardware traces for the sub path are loaded first; the branches
                // below replace them entirely when the path names an unmanaged or unclassified
                // category.
                dtRawReportData = lowReport.GetTracesHardware(lsSubPathValue, "", lsClientId, true, "", loDB.ConnectionString, lsApplicationPath, lsMapPath);
                if (lsPath.StartsWith("Unmanaged Hardware/Router"))
                {
                    // Passes everything after the first colon as a filter, e.g. "level1:Cisco"
                    // gives "Cisco" and "level2:a:b" gives "a:b"; a value without a colon passes
                    // an empty filter.
                    if (lsValue.Contains(":"))
                        dtRawReportData = lowReport.GetTracesUnmanagedRouterByComputer(loDB.ConnectionString, lsApplicationPath, lsMapPath, lsClientId, lsValue.Substring(lsValue.IndexOf(":") + 1));
                    else
                        dtRawReportData = lowReport.GetTracesUnmanagedRouterByComputer(loDB.ConnectionString, lsApplicationPath, lsMapPath, lsClientId, "");
                }
                if (lsPath.StartsWith("Unmanaged Hardware/NAS"))
                {
                    if (lsValue.Contains(":"))
                        dtRawReportData = lowReport.GetTracesUnmanagedNASByComputer(loDB.ConnectionString, lsApplicationPath, lsMapPath, lsClientId, lsValue.Substring(lsValue.IndexOf(":") + 1));
                    else
                        dtRawReportData = lowReport.GetTracesUnmanagedNASByComputer(loDB.ConnectionString, lsApplicationPath, lsMapPath, lsClientId, "");
                }
                if (lsPath.StartsWith("Unmanaged Hardware/Phone"))
                {
                    if (lsValue.Contains(":"))
                        dtRawReportData = lowReport.GetTracesUnmanagedPhoneByComputer(loDB.ConnectionString, lsApplicationPath, lsMapPath, lsClientId, lsValue.Substring(lsValue.IndexOf(":") + 1));
                    else
                        dtRawReportData = lowReport.GetTracesUnmanagedPhoneByComputer(loDB.ConnectionString, lsApplicationPath, lsMapPath, lsClientId, "");
                }
                if (lsPath.StartsWith("Unmanaged Hardware/Printer"))
                {
                    if (lsValue.Contains(":"))
                        dtRawReportData = lowReport.GetTracesUnmanagedPrinterByComputer(loDB.ConnectionString, lsApplicationPath, lsMapPath, lsClientId, lsValue.Substring(lsValue.IndexOf(":") + 1));
                    else
                        dtRawReportData = lowReport.GetTracesUnmanagedPrinterByComputer(loDB.ConnectionString, lsApplicationPath, lsMapPath, lsClientId, "");
                }
                if (lsPath.StartsWith("Unmanaged Hardware/Virtual"))
                {
                    if (lsValue.Contains(":"))
                        dtRawReportData = lowReport.GetTracesUnmanagedVirtualByComputer(loDB.ConnectionString, lsApplicationPath, lsMapPath, lsClientId, lsValue.Substring(lsValue.IndexOf(":") + 1));
                    else
                        dtRawReportData = lowReport.GetTracesUnmanagedVirtualByComputer(loDB.ConnectionString, lsApplicationPath, lsMapPath, lsClientId, "");
                }
                if (lsPath.StartsWith("Unmanaged Hardware/Computer"))
                {
                    if (lsValue.Contains(":"))
                        dtRawReportData = lowReport.GetTracesUnmanagedComputerByComputer(loDB.ConnectionString, lsApplicationPath, lsMapPath, lsClientId, lsValue.Substring(lsValue.IndexOf(":") + 1));
                    else
                        dtRawReportData = lowReport.GetTracesUnmanagedComputerByComputer(loDB.ConnectionString, lsApplicationPath, lsMapPath, lsClientId, "");
                }
                // This prefix has no trailing slash, so it also matches the bare "Unclassified
                // Hardware" node. That bare node then falls to the else branch below, because the
                // copy test requires the slash.
                if (lsPath.StartsWith("Unclassified Hardware"))
                {
                    if (lsValue.Contains(":"))
                        dtRawReportData = lowReport.GetTracesUnclassifiedByComputer(loDB.ConnectionString, lsApplicationPath, lsMapPath, lsClientId, lsValue.Substring(lsValue.IndexOf(":") + 1));
                    else
                        dtRawReportData = lowReport.GetTracesUnclassifiedByComputer(loDB.ConnectionString, lsApplicationPath, lsMapPath, lsClientId, "");
                }

                // Unmanaged and unclassified data is taken as-is, with no level filtering; only
                // managed data goes through the manufacturer and product filtering below.
                if (lsPath.StartsWith("Unmanaged Hardware/") || lsPath.StartsWith("Unclassified Hardware/"))
                {
                    dtReportData = dtRawReportData.Copy();
                }
                else
                {
                    // When the source returned no columns at all, dtReportData stays an empty
                    // table with no schema, and the column additions below define its schema.
                    if (dtRawReportData.Columns.Count > 0)
                    {
                        bool found = false;
                        foreach (DataColumn dc in dtRawReportData.Columns)
                        {
                            // The check is case-insensitive, so a column named
                            // "SHELPER_MANUFACTURER" also counts as present.
                            if (dc.ColumnName.ToLower() == "shelper_manufacturer")
                            {
                                found = true;
                            }
                        }
                        // Without helper columns, the raw table must have manufacturer, model,
                        // pcowner, pcname and image columns; the copies below throw otherwise, and
                        // nothing here catches that. Every row's hardware type is set to the sub
                        // path segment.
                        if (!found)
                        {
                            //clean all part to get hardware to update data
                            dtRawReportData.Columns.Add("shelper_manufacturer", typeof(string));
                            dtRawReportData.Columns.Add("shelper_product", typeof(string));
                            dtRawReportData.Columns.Add("shelper_name", typeof(string));
                            dtRawReportData.Columns.Add("shelper_login", typeof(string));
                            dtRawReportData.Columns.Add("shelper_image", typeof(string));
                            dtRawReportData.Columns.Add("shelper_hardwaretype", typeof(string));
                                      
                            foreach(DataRow dr in dtRawReportData.Rows)
                            {
                                dr["shelper_manufacturer"] = dr["manufacturer"].ToString();
                                dr["shelper_product"] = dr["model"].ToString();
                                dr["shelper_login"] = dr["pcowner"].ToString();
                                dr["shelper_name"] = dr["pcname"].ToString();
                                dr["shelper_image"] = dr["image"].ToString();
                                dr["shelper_hardwaretype"] = lsSubPathValue;
                                
                            }

                        }
                        else
                        {
                            //clean all part to get hardware to update data
                            try {
                                // Adding a column that already exists throws and is ignored.
                                // Either way, every row is then forced to virtual=false and
                                // internal=false, so all rows pass virtualQry.
                                dtRawReportData.Columns.Add("virtual", typeof(bool));
                            } catch { }
                            try {
                                dtRawReportData.Columns.Add("internal", typeof(bool));
                            } catch { }
                            foreach (DataRow dr in dtRawReportData.Rows)
                            {
                                dr["virtual"] = false;
                                dr["internal"] = false;
                            }
                        }

                        writeToLogFile("fix for new structure: " + found.ToString() + " " + dtRawReportData.Rows.Count, ClueLogLevel._2_INFO);

                        // Clone copies only the schema, so dtReportData starts empty and receives
                        // only the rows selected below.
                        dtReportData = dtRawReportData.Clone();

                        // If no row is non-virtual, nothing is copied and dtReportData stays
                        // empty.
                        if (dtRawReportData.Select("virtual=false").Length > 0)
                        {

                            // Level 0 is the manufacturer list, so every row passing virtualQry is
                            // kept.
                            if (lsValue.StartsWith("level0:"))
                            {
                                foreach (DataRow dr in dtRawReportData.Select(virtualQry))
                                {
                                    DataRow dr2 = dtReportData.NewRow();
                                    foreach (DataColumn dc in dtReportData.Columns)
                                    {
                                        dr2[dc.ColumnName] = dr[dc.ColumnName];
                                    }
                                    dtReportData.Rows.Add(dr2);
                                }
                            }
                            else if (lsValue.StartsWith("level1:"))
                            {
                                // For memory, the second segment is matched against model instead
                                // of shelper_manufacturer, and virtualQry is not applied.
                                if (type == "memory")
                                {
                                    foreach (DataRow dr in dtRawReportData.Select("model='" + lsValue.Split(Convert.ToChar(":"))[1].Replace("'", "''") + "'"))
                                    {
                                        DataRow dr2 = dtReportData.NewRow();
                                        foreach (DataColumn dc in dtReportData.Columns)
                                        {
                                            dr2[dc.ColumnName] = dr[dc.ColumnName];
                                        }
                                        dtReportData.Rows.Add(dr2);
                                    }
                                }
                                else
                                {
                                    // Keeps rows whose manufacturer equals the second value
                                    // segment, e.g. "level1:Dell" selects
                                    // shelper_manufacturer='Dell'. Quotes are doubled for the
                                    // DataTable expression literal, and the comparison follows the
                                    // table's CaseSensitive setting.
                                    foreach (DataRow dr in dtRawReportData.Select("shelper_manufacturer='" + lsValue.Split(Convert.ToChar(":"))[1].Replace("'", "''") + "' and " + virtualQry))
                                    {
                                        DataRow dr2 = dtReportData.NewRow();
                                        foreach (DataColumn dc in dtReportData.Columns)
                                        {
                                            dr2[dc.ColumnName] = dr[dc.ColumnName];
                                        }
                                        dtReportData.Rows.Add(dr2);
                                    }
                                }

                            }
                            else
                            {
                                // Any value not starting with level0 or level1 is treated as a
                                // product click and needs at least three segments;
                                // "level2:Dell:Latitude 5400" selects shelper_product='Latitude
                                // 5400'. Fewer segments throw IndexOutOfRange, which is not caught
                                // here.
                                foreach (DataRow dr in dtRawReportData.Select("shelper_product='" + lsValue.Split(Convert.ToChar(":"))[2].Replace("'", "''") + "' and " + virtualQry))
                                {
                                    DataRow dr2 = dtReportData.NewRow();
                                    foreach (DataColumn dc in dtReportData.Columns)
                                    {
                                        dr2[dc.ColumnName] = dr[dc.ColumnName];
                                    }
                                    dtReportData.Rows.Add(dr2);
                                }
                            }
                        }


                    } //count is 0, do nothing
                }

            }
            else
            {
                dtReportData = loDB.GetDataTable(sql, true);
            }

            writeToLogFile("lsPath:  found " + dtReportData.Rows.Count, ClueLogLevel._2_INFO);

            //add or fill columns for images 
            try { dtReportData.Columns.Add("shelper_manufacturer", typeof(string)); } catch { }
            try { dtReportData.Columns.Add("shelper_product", typeof(string)); } catch { }
            try { dtReportData.Columns.Add("shelper_online", typeof(string)); } catch { }
            try { dtReportData.Columns.Add("shelper_login", typeof(string)); } catch { }
            try { dtReportData.Columns.Add("shelper_image", typeof(string)); } catch { }
            try { dtReportData.Columns.Add("shelper_name", typeof(string)); } catch { }
            // Unlike its neighbours, shelper_report is added without a guard, so a source table
            // that already has this column makes the method throw here.
            dtReportData.Columns.Add("shelper_report", typeof(string));
            try { dtReportData.Columns.Add("simage_os", typeof(string)); } catch { }

            clsString lowString = new clsString();

            // BIOS rows for one fixed WMI configuration, looked up per computer below for the OS
            // image.
            DataTable dtWMIBios = loDB.GetDataTable("select * from trc_rawWMI where WMIConfigId='3cc5269e-1b65-4c1b-9321-b6b310666cd7'", true);
            // Operating systems joined with their families, passed to the OS image lookup.
            DataTable dtOs = loDB.GetDataTable("select * from pe_os join pe_osfamily on pe_osfamily.osfamily_id=pe_os.osfamily_id", true);

            // dtTree gets the full schema, including the helper columns just added, but no rows.
            DataTable dtTree = dtReportData.Clone();
            if ((lsPath.StartsWith("Unmanaged Hardware/") || lsPath.StartsWith("Unclassified Hardware/")) && (lsPath.Split(Convert.ToChar("/")).Length > 1))
            {
                foreach (DataRow dr in dtReportData.Rows)
                {
                    // Unmanaged and unclassified devices get a powered-on icon as a default; the
                    // ping-based pass further down may replace it.
                    dr["shelper_online"] = "~/Content/images/power_on.svg";
                }
            }

            // In the computer row format, each row is enriched and then kept only when it matches
            // the clicked level.
            if (isComputer)
            {
                writeToLogFile("running iscomputer " + dtReportData.Rows.Count, ClueLogLevel._2_INFO);
                //sublevels are computers, show computer in a row format
                foreach (DataRow dr in dtReportData.Rows)
                {
                    try
                    {

                        string lsBiosValue = "";
                        string lsBiosName = "";
                        // When several BIOS rows match one computer, the values of the last one
                        // win.
                        foreach (DataRow d2 in dtWMIBios.Select("computerid='" + dr["ComputerId"].ToString().Replace("'", "''") + "'"))
                        {
                            lsBiosValue = d2["Value1"].ToString();
                            lsBiosName = d2["name"].ToString();
                        }

                        try
                        {
                            dr["simage_os"] = clsString.GetImageForOS(dr["OperatingSystem"].ToString(), lsBiosName, lsBiosValue, dr["architecture"].ToString(), dr["ExactOS"].ToString(), dtOs, lsApplicationPath);
                            writeToLogFile("image_os: " + dr["simage_os"].ToString(), ClueLogLevel._2_INFO);
                        }
                        catch (Exception exd)
                        {
                            writeToLogFile("image_os: " + exd.Message, ClueLogLevel._2_INFO);
                        }

                        dr["shelper_online"] = "/fragments2/Content/images/transparent.png";
                        dr["shelper_image"] = "/fragments2/Content/images/transparent.png";

                        // A blank display name falls back to the name column, if that column
                        // exists.
                        if (dr["shelper_name"].ToString() == "")
                        {
                            try { dr["shelper_name"] = dr["name"].ToString(); } catch { }
                        }

                        // Each enrichment has its own try, so a missing source column leaves only
                        // that helper unchanged rather than dropping the row.
                        try { dr["shelper_image"] = lowString.GetImageForPC(dr["HasBattery"].ToString(), dr["Manufacturer"].ToString(), dr["PCModel"].ToString(), dr["OperatingSystem"].ToString(), "hastouchtodo", "") ?? "";  } catch { }
                        try { dr["shelper_manufacturer"] = clsString.FlattenManufacturer(dr["manufacturer"].ToString()); } catch { }
                        try { dr["shelper_product"] = clsString.FlattenProduct(dr["description"].ToString()); } catch { }
                        try { dr["shelper_login"] = lowString.GetPCOwner(dr["LastLoggedInUser"].ToString(), dr["sLogin"].ToString(), dr["sFriendlyName"].ToString(), lsApplicationPath, true); } catch { }

                        bool isValid = true;
                        // At level 1, the Memory branch accepts every row; other branches compare
                        // the flattened manufacturer with the second value segment, ignoring case.
                        if (lsValue.StartsWith("level1:"))
                        {
                            writeToLogFile(lsPath, ClueLogLevel._2_INFO);
                            if (lsPath.StartsWith("Managed Hardware/Memory"))
                            {
                                writeToLogFile("is memory", ClueLogLevel._2_INFO);
                                isValid = true;
                            }
                            else
                            {
                                isValid = false;
                                if (dr["shelper_manufacturer"].ToString().ToLower() == lsValue.Split(Convert.ToChar(":"))[1].ToLower())
                                {
                                    isValid = true;
                                }
                            }

                        }
                        // At level 2, the flattened product must equal the third value segment,
                        // ignoring case, e.g. "latitude 5400" matches "level2:Dell:Latitude 5400".
                        if (lsValue.StartsWith("level2:"))
                        {
                            isValid = false;
                            writeToLogFile(dr["shelper_product"].ToString().ToLower() + "==" + lsValue.Split(Convert.ToChar(":"))[2].ToLower(), ClueLogLevel._2_INFO);
                            if (dr["shelper_product"].ToString().ToLower() == lsValue.Split(Convert.ToChar(":"))[2].ToLower())
                            {
                                writeToLogFile("found level2", ClueLogLevel._2_INFO);
                                isValid = true;
                            }
                        }

                        if (isValid)
                        {
                            DataRow drNew = dtTree.NewRow();
                            foreach (DataColumn dc in dtReportData.Columns)
                            {
                                drNew[dc.ColumnName] = dr[dc.ColumnName];
                            }
                            dtTree.Rows.Add(drNew);
                        }
                    } 
                    catch (Exception ex)
                    {
                        // Any other failure on a row is logged and that row is left out of dtTree.
                        writeToLogFile("ex:" + ex.Message, ClueLogLevel._2_INFO);
                    }
                }
            }
            else
            {
                writeToLogFile("running ishardware " + dtReportData.Rows.Count + " value: " + lsValue, ClueLogLevel._2_INFO);
                //sublevels are others, show device type in a tile format
                foreach (DataRow dr in dtReportData.Rows)
                {
                    // Blank helper manufacturer and product fall back to the raw manufacturer and
                    // model columns, where they exist.
                    try { if (dr["shelper_manufacturer"].ToString() == "") { dr["shelper_manufacturer"] = dr["manufacturer"].ToString(); } } catch { }
                    try { if (dr["shelper_product"].ToString() == "") { dr["shelper_product"] = dr["model"].ToString(); } } catch { }
                }
                // Both branches copy every row, because level filtering for this data already
                // happened while dtReportData was built.
                if (lsValue.StartsWith("level1:"))
                {
                    dtTree = dtReportData.Copy();
                }
                else
                {
                    dtTree = dtReportData.Copy();
                }
            }

            try {
                // Adds a search tag column only when the table lacks one; it is not filled here.
                dtTree.Columns.Add("shelper_searchtag", typeof(string)); 
            }
            catch { }

            foreach (DataRow dr in dtTree.Rows)
            {
                // The online icon comes from LastPingDate, liHostDeadDays and the token error. If
                // LastPingDate is missing or not a DateTime, the cast throws, and the row keeps
                // its earlier icon value.
                try { dr["shelper_online"] = "~/Content/images/" + lowString.GetImageForOnline((DateTime)dr["LastPingDate"], 10, liHostDeadDays, false, "", dr["tokenerror"].ToString(), null, null, null); } catch { }
                // Builds a link to the quality check report for the row's computer. Both query
                // values are URI-escaped, and a null client id becomes empty.
                try { dr["shelper_report"] = "<a href=\"" + lsApplicationPath + "/Deliveries/Reports/QualityCheck?id=" + Uri.EscapeDataString(dr["computerid"].ToString()) + "&clientid=" + Uri.EscapeDataString(lsClientId ?? "") + "\" ><img src=\"" + lsApplicationPath + "/Content/images/report_orange_success.svg\" border=\"0\" /></a>"; } catch {
                }
            }

            lowString = null;
            lowReport = null;

            // Resets the session isolation level set at the start before the connection is
            // released.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            //remove deadhw
            DataTable dtRes = dtTree.Clone();
            foreach (DataRow dr in dtTree.Rows)
            {
                bool add = true;
                // Any row whose online icon path contains "dead" is excluded, so hosts past the
                // dead-days limit never reach the caller.
                if (dr["shelper_online"].ToString().Contains("dead")) add = false;
                if (add)
                {
                    DataRow drNew = dtRes.NewRow();
                    foreach (DataColumn dc in dtTree.Columns)
                    {
                        drNew[dc.ColumnName] = dr[dc.ColumnName];
                    }
                    try
                    {
                        // A bare image name gets the application image folder prefix, e.g.
                        // "dell.png" becomes lsApplicationPath + "/content/images/dell.png". Paths
                        // that already contain "/content", in any letter case, are left as they
                        // are.
                        if (drNew["shelper_image"].ToString().Length > 0 && !drNew["shelper_image"].ToString().ToLower().Contains("/content"))
                            drNew["shelper_image"] = lsApplicationPath + "/content/images/" + drNew["shelper_image"].ToString();
                    }
                    catch { }
                    dtRes.Rows.Add(drNew);
                }
            }

            // The logged count is taken from dtTree, before dead rows are removed, so it can be
            // larger than the number of returned rows.
            writeToLogFile("end getlistdata: "+dtTree.Rows.Count, ClueLogLevel._2_INFO);

            // The returned table has the dtTree schema, including every helper column, with dead
            // rows filtered out.
            return dtRes;
        }
    }
}
