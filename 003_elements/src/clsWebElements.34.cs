/*
 * Loads one snapshot XML file and returns the section named by lsType as a DataTable ready for
 * display. When a connection string is given, a database query runs first, and any failure there
 * is swallowed so that the file is still processed. The "meta" type builds a fixed name/value
 * table from the file's "snapshot" table, its write time and its start and end dates. Other types
 * copy the matching table from the XML. Every result then gets helper columns, per-row derived
 * values and an MD5-based id, then a type-specific filter, then section, validity, color and a
 * hidden search tag per row. Registry service rows get a final check that a DisplayName row exists
 * for the service.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Web;
using WelraNex;
using Microsoft.Win32;
using Newtonsoft.Json;
using Microsoft.CSharp;
using System.Windows.Forms;
using DataTable = System.Data.DataTable;
using File = System.IO.File;
using System.Web.Security;
using System.Web.UI;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns a cell as a string, or "" when the row is null, the column is absent, or the
        /// value is null or DBNull. This lets the enumeration pass read columns that only some
        /// snapshot types carry. For example, reading "remoteip" from a registry row yields ""
        /// instead of throwing ArgumentException.
        /// </summary>
        private static string robottaskGetDataSnapshotsContentGetStr(DataRow row, string colName)
        {
            if (row == null)
            {
                return "";
            }

            // The null-conditional access covers a row that has no table, so that case also falls
            // through to "".
            DataColumnCollection columns = row.Table?.Columns;
            if (columns == null || !columns.Contains(colName))
            {
                return "";
            }

            object value = row[colName];
            if (value == null || value == DBNull.Value)
            {
                return "";
            }

            // The ?? "" keeps the result non-null, so callers can compare and concatenate it
            // without checks.
            return Convert.ToString(value) ?? "";
        }

        /// <summary>
        /// Builds the display table for one snapshot section. lsDirectFile is the XML path and
        /// lsType selects the section: meta, registry, files_and_folders, applications, logs,
        /// signatures, network, eventlog or any table name present in the file. A missing file
        /// gives an empty table that still carries the helper columns and the table name.
        /// </summary>
        public static DataTable robottaskGetDataSnapshotsContent(string lsClientId, string lsDirectFile, string lsType, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Every later branch compares lsType against lower-case literals, so it is normalised
            // once here. A null lsType throws NullReferenceException at this point.
            lsType = lsType.ToLower();
            DataTable loReturnTable = new DataTable();
            // Only an empty string skips the database step. A null connection string still enters
            // the try block, where any failure is absorbed.
            if (lsConnectionString != "")
            {
                try
                {
                    var clsDb = new clsDB("") { ConnectionString = lsConnectionString, TimeOut = 1800, Connected = true };
                    // In SQL Server this isolation level applies to later statements on the same
                    // session: the read takes no shared locks and may see uncommitted rows.
                    clsDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
                    writeToLogFile("robottaskGetDataSnapshotsContent " + lsType, ClueLogLevel._2_INFO);
                    // Single quotes in the client id are doubled so that the value stays inside
                    // the SQL string literal, e.g. a'b becomes a''b. A null id is treated as "".
                    clsDb.GetDataTable("select * from pe_Software join pe_Package on pe_Package.softwareid=pe_Software.softwareid join pe_release on pe_Release.packageid=pe_Package.packageid join pe_deployxml on pe_deployxml.releaseid=pe_release.releaseid join pe_Manufacturer on pe_Manufacturer.manufacturerid=pe_Software.ManufacturerId where client_id='" + (lsClientId ?? "").Replace("'", "''") + "'", true);
                    clsDb.Connected = false;
                }
                catch { }
            }
            // Starts with name/value columns. The meta branch fills these; other types replace the
            // table with a copy from the XML, and if none matches it stays empty with just these
            // two columns.
            DataTable returnTable = new DataTable();
            returnTable.Columns.Add("name", typeof(string));
            returnTable.Columns.Add("value", typeof(string));
            string lsTestresultfilewithpath = lsDirectFile;
            writeToLogFile("robottaskgetdatasnapshots " + lsTestresultfilewithpath, ClueLogLevel._2_INFO);
            writeToLogFile("robottaskgetdatasnapshots " + lsType, ClueLogLevel._2_INFO);
            // Without the file both branches are skipped, and execution falls through to the
            // column additions with zero rows.
            if (File.Exists(lsTestresultfilewithpath))
            {
                writeToLogFile("file is found", ClueLogLevel._2_INFO);
                if (lsType == "meta")
                {
                    try
                    {
                        string lsSnapTypepath = "";
                        string lsManufacturerpath = "";
                        string lsProductpath = "";
                        string lsVersionpath = "";
                        string lsReleasepath = "";
                        // A parse failure here leaves all five values as "". The meta rows below
                        // are still added, just with empty values.
                        try
                        {
                            writeToLogFile("reading file for meta", ClueLogLevel._2_INFO);
                            var ds = new DataSet();
                            ds.ReadXml(lsTestresultfilewithpath);
                            writeToLogFile("reading file for meta " + ds.Tables.Count.ToString(), ClueLogLevel._2_INFO);
                            // DataSet.ReadXml infers one table per repeated element. Only the
                            // table named "snapshot" is scanned, and if a name appears twice, the
                            // later row's value overwrites the earlier one.
                            foreach (DataTable mtable in ds.Tables)
                            {
                                if (mtable.TableName.ToLower() == "snapshot")
                                {
                                    writeToLogFile("found meta " + mtable.TableName.ToLower(), ClueLogLevel._2_INFO);
                                    foreach (DataRow row in mtable.Rows)
                                    {
                                        // Names outside the five cases are ignored. A snapshot
                                        // table without a name or value column throws, and the
                                        // surrounding catch absorbs it.
                                        switch (row["name"].ToString())
                                        {
                                            case "type":
                                                lsSnapTypepath = row["value"].ToString();
                                                break;
                                            case "manufacturer":
                                                lsManufacturerpath = row["value"].ToString();
                                                break;
                                            case "product":
                                                lsProductpath = row["value"].ToString();
                                                break;
                                            case "version":
                                                lsVersionpath = row["value"].ToString();
                                                break;
                                            case "releasename":
                                                lsReleasepath = row["value"].ToString();
                                                break;

                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                        writeToLogFile("read meta snapshot", ClueLogLevel._2_INFO);
                        string lsFilewithpath = lsTestresultfilewithpath;
                        // The meta rows are added in a fixed order: Manufacturer, Product,
                        // Version, Release, Type, Date, StartDate, EndDate, Duration.
                        DataRow loRow = returnTable.NewRow();
                        loRow["name"] = "Manufacturer";
                        loRow["value"] = lsManufacturerpath;
                        returnTable.Rows.Add(loRow);
                        writeToLogFile("loReturnTable has now y " + returnTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                        loRow = returnTable.NewRow();
                        loRow["name"] = "Product";
                        loRow["value"] = lsProductpath;
                        returnTable.Rows.Add(loRow);
                        loRow = returnTable.NewRow();
                        loRow["name"] = "Version";
                        loRow["value"] = lsVersionpath;
                        returnTable.Rows.Add(loRow);
                        loRow = returnTable.NewRow();
                        loRow["name"] = "Release";
                        loRow["value"] = lsReleasepath;
                        returnTable.Rows.Add(loRow);
                        writeToLogFile("loReturnTable has now x " + returnTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                        try
                        {
                            loRow = returnTable.NewRow();
                            loRow["name"] = "Type";
                            loRow["value"] = lsSnapTypepath;
                            returnTable.Rows.Add(loRow);
                        }
                        catch { }
                        writeToLogFile("loReturnTable has now y " + returnTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                        try
                        {
                            loRow = returnTable.NewRow();
                            loRow["name"] = "Date";
                            // Date is the XML file's own last-write time, not a value read from
                            // its content, in day.month.year 24-hour format.
                            loRow["value"] = new FileInfo(lsFilewithpath).LastWriteTime.ToString("dd.MM.yyyy HH:mm:ss");
                            returnTable.Rows.Add(loRow);
                        }
                        catch { }
                        writeToLogFile("loReturnTable has now z " + returnTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                        // This fallback stays in place when startdate is missing or unparseable.
                        // It is parsed as an ISO-style string, so the current culture does not
                        // affect it.
                        DateTime lsStart = Convert.ToDateTime("2000-01-01T00:00:00");
                        try
                        {
                            writeToLogFile("get startdate", ClueLogLevel._2_INFO);
                            writeToLogFile("get startdate " + lsTestresultfilewithpath.ToString(), ClueLogLevel._2_INFO);
                            // The returned string goes through Convert.ToDateTime, so it must be
                            // parseable in the current culture, or the fallback remains.
                            string lsTestresult = clsTestResult.GetSingleValue(lsTestresultfilewithpath.ToString(), "startdate", new DataTable());
                            writeToLogFile("startdate is " + lsTestresult, ClueLogLevel._2_INFO);
                            lsStart = Convert.ToDateTime(lsTestresult);
                            writeToLogFile("startdate is converted " + lsStart.ToString(), ClueLogLevel._2_INFO);
                        }
                        catch (Exception Ex)
                        {
                            writeToLogFile("error catch " + Ex.Message, ClueLogLevel._2_INFO);
                        }
                        // enddate uses the same fallback, and its errors are swallowed without
                        // logging.
                        DateTime lsEnd = Convert.ToDateTime("2000-01-01T00:00:00");
                        try
                        {
                            lsEnd = Convert.ToDateTime(clsTestResult.GetSingleValue(lsTestresultfilewithpath, "enddate", new DataTable()));
                        }
                        catch { }
                        writeToLogFile("loReturnTable has now v " + lsEnd.ToString(), ClueLogLevel._2_INFO);
                        try
                        {
                            loRow = returnTable.NewRow();
                            loRow["name"] = "StartDate";
                            loRow["value"] = lsStart.ToString("dd.MM.yyyy HH:mm:ss");
                            returnTable.Rows.Add(loRow);
                        }
                        catch { }
                        try
                        {
                            loRow = returnTable.NewRow();
                            loRow["name"] = "EndDate";
                            loRow["value"] = lsEnd.ToString("dd.MM.yyyy HH:mm:ss"); 
                            returnTable.Rows.Add(loRow);
                        }
                        catch { }
                        try
                        {
                            loRow = returnTable.NewRow();
                            loRow["name"] = "Duration";
                            // Convert.ToInt32 on a double rounds half to even. For example, start
                            // 10:00:00 and end 11:30:30 give 90.5 minutes, shown as "90 minutes".
                            // When both dates fall back, the result is "0 minutes"; when only the
                            // end is missing, the value is negative.
                            loRow["value"] = Convert.ToInt32((lsEnd - lsStart).TotalMinutes).ToString() + " minutes";
                            returnTable.Rows.Add(loRow);
                        }
                        catch { }
                        writeToLogFile("ending meta creation", ClueLogLevel._2_INFO);
                    }
                    catch { }
                }
                writeToLogFile("looking into " + lsTestresultfilewithpath, ClueLogLevel._2_INFO);
                // The XML is read again here. The last table in ds.Tables order whose name matches
                // wins. Copy detaches it from the DataSet so that columns can be added later.
                if (lsType != "meta")
                {
                    try
                    {
                        DataSet ds = new DataSet();
                        ds.ReadXml(lsTestresultfilewithpath);
                        foreach (DataTable table in ds.Tables)
                        {
                            if (table.TableName.ToLower() == lsType)
                            {
                                returnTable = table.Copy();
                            }
                            // logs and signatures have no table of their own; both are built from
                            // files_and_folders and narrowed further by the filters after the
                            // first pass.
                            if (lsType.ToLower() == "logs" && table.TableName.ToLower() == "files_and_folders")
                            {
                                returnTable = table.Copy();
                            }
                            if (lsType.ToLower() == "signatures" && table.TableName.ToLower() == "files_and_folders")
                            {
                                returnTable = table.Copy();
                            }
                        }
                    }
                    catch(Exception Ex)
                    {
                        writeToLogFile("error ex " + Ex.Message, ClueLogLevel._2_INFO);
                    }
                }
            }
            writeToLogFile("robottaskGetDataSnapshotsContent " + lsType + " done " + returnTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            // DataColumnCollection.Add throws DuplicateNameException for a name already present,
            // so the copied tables must not already contain these helper column names.
            returnTable.Columns.Add("shelper_searchtag", typeof(string));
            returnTable.Columns.Add("shelper_section", typeof(string));
            returnTable.Columns.Add("shelper_sectioncolor", typeof(string));
            returnTable.Columns.Add("shelper_valid", typeof(string));
            if (lsType.ToLower() == "registry")
            {
                returnTable.Columns.Add("shelper_key", typeof(string));
                returnTable.Columns.Add("shelper_name", typeof(string));
                returnTable.Columns.Add("shelper_value", typeof(string));
            }
            if (lsType.ToLower() == "files_and_folders")
            {
                returnTable.Columns.Add("shelper_path", typeof(string));
                returnTable.Columns.Add("shelper_internalpath", typeof(string));
                // Later code writes row["filesize"]. DataTable column lookup falls back to a
                // case-insensitive match, so that write lands in this FileSize column.
                returnTable.Columns.Add("FileSize", typeof(string));
            }
            if (lsType.ToLower() == "applications")
            {
                returnTable.Columns.Add("shelper_path", typeof(string));
            }
            if (lsType.ToLower() == "logs")
            {
                returnTable.Columns.Add("shelper_path", typeof(string));
                returnTable.Columns.Add("FileSize", typeof(string));
                returnTable.Columns.Add("shelper_logtype", typeof(string));
                returnTable.Columns.Add("shelper_detectedline", typeof(string));
                returnTable.Columns.Add("shelper_detecteditem", typeof(string));
            }
            if (lsType.ToLower() == "signatures")
            {
                returnTable.Columns.Add("shelper_path", typeof(string));
                returnTable.Columns.Add("FileSize", typeof(string));
            }
            if (lsType.ToLower() == "network")
            {
                returnTable.Columns.Add("company", typeof(string));
                returnTable.Columns.Add("country", typeof(string));
                returnTable.Columns.Add("sentdata", typeof(string));
                returnTable.Columns.Add("receiveddata", typeof(string));
            }
            // Every type gets an id column. It is filled in the first pass from an MD5-based GUID.
            returnTable.Columns.Add("id", typeof(string));
            writeToLogFile("robottaskGetDataSnapshotsContent " + lsType + " start " + returnTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            int totalrows = 0;
            // The first pass fills type-specific derived values. Apart from the inner try blocks,
            // an exception here leaves the method uncaught.
            foreach (DataRow row in returnTable.Rows)
            {
                totalrows = totalrows + 1;
                if (lsType.ToLower() == "network")
                {
                    // GetStr is used so that a table without a RemoteIPInfo column yields ""
                    // instead of throwing.
                    string InfoString = robottaskGetDataSnapshotsContentGetStr(row, "RemoteIPInfo");
                    writeToLogFile("modifying network " + InfoString, ClueLogLevel._2_INFO);
                    string lsCountry = "";
                    string lsCompany = "";
                    
                    try
                    {
                        if (lsCompany.StartsWith("AS"))
                        {
                            lsCompany = lsCompany.Substring(lsCompany.IndexOf(" ")).Trim();

                        }
                    }
                    catch { }
                    row["country"] = lsCountry;
                    // The company value is passed through FlattenManufacturer before the url is
                    // appended below.
                    row["company"] = clsString.FlattenManufacturer(lsCompany);
                    try
                    {
                        // Non-numeric or missing "sent" and "received" values throw inside these
                        // try blocks, leaving the size cells as DBNull.
                        row["sentdata"] = clsString.GetSizeAsString(Convert.ToInt64(row["sent"]));
                    }
                    catch { }
                    try
                    {
                        row["receiveddata"] = clsString.GetSizeAsString(Convert.ToInt64(row["received"]));
                    }
                    catch { }
                    // When a url is present it is appended in parentheses, e.g. company X with url
                    // y becomes "X (y)". This changes the key used by the network de-duplication
                    // later.
                    if (row["url"].ToString() != "")
                    {
                        row["company"] = row["company"].ToString() + " (" + row["url"].ToString() + ")";
                    }
                }
                // This is a substring test, so it matches files_and_folders. Only that type added
                // shelper_internalpath and FileSize above.
                if (lsType.ToLower().Contains("files"))
                {
                    row["shelper_path"] = row["name"].ToString();
                    // The order matters: the internal virtual path is derived from the
                    // already-formatted path, not from the raw name. Both conversions use the
                    // "x64" view.
                    row["shelper_path"] = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(row["shelper_path"].ToString(), "x64");
                    row["shelper_internalpath"] = clsNextFastPackage.ConvertRealPathToInternalVirtualPath(row["shelper_path"].ToString(), "x64");
                    try
                    {
                        row["filesize"] = clsString.GetSizeAsString(Convert.ToInt64(row["size"]));
                    }
                    catch { }
                }
                if (lsType.ToLower().Contains("logs"))
                {

                    row["shelper_path"] = row["name"].ToString();
                    row["shelper_path"] = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(row["shelper_path"].ToString(), "x64");
                    try
                    {
                        row["filesize"] = clsString.GetSizeAsString(Convert.ToInt64(row["size"]));
                    }
                    catch { }
                }
                if (lsType.ToLower().Contains("signatures"))
                {

                    row["shelper_path"] = row["name"].ToString();
                    row["shelper_path"] = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(row["shelper_path"].ToString(), "x64");
                    try
                    {
                        row["filesize"] = clsString.GetSizeAsString(Convert.ToInt64(row["size"]));
                    }
                    catch { }
                }
                // applications derives its path from executablepath and falls back to the row's
                // name when the formatted path comes back empty.
                if (lsType.ToLower().Contains("applications"))
                {
                    row["shelper_path"] = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(row["executablepath"].ToString(), "x64");
                    if (row["shelper_path"].ToString() == "")
                    {
                        row["shelper_path"] = row["name"].ToString();
                    }
                }
                // Registry values are copied into shelper_* columns. The original path, key and
                // value columns stay untouched, so later steps can still read them.
                if (lsType.ToLower().Contains("registry"))
                {
                    writeToLogFile("robottaskGetDataSnapshotsContent " + lsType + " start " + totalrows.ToString() + " " + row["type"].ToString() + " " + row["path"].ToString(), ClueLogLevel._2_INFO);
                    try
                    {
                        row["shelper_key"] = row["path"].ToString();
                        // Hive names are shortened, e.g. HKEY_LOCAL_MACHINE\SOFTWARE\X becomes
                        // HKLM\SOFTWARE\X. The service check at the end depends on this HKLM form.
                        row["shelper_key"] = row["shelper_key"].ToString().Replace("HKEY_CURRENT_USER\\", "HKCU\\");
                        row["shelper_key"] = row["shelper_key"].ToString().Replace("HKEY_LOCAL_MACHINE\\", "HKLM\\");
                        row["shelper_name"] = row["key"].ToString();
                        row["shelper_value"] = row["value"].ToString();
                        // Escaped quotes become &quot; before doubled backslashes are collapsed,
                        // e.g. C:\\Temp becomes C:\Temp.
                        row["shelper_value"] = row["shelper_value"].ToString().Replace("\\\"", "&quot;");
                        row["shelper_value"] = row["shelper_value"].ToString().Replace("\\\\", "\\");
                        if (row["type"].ToString().ToLower() == "reg_sz")
                        {
                            row["shelper_value"] = row["shelper_value"].ToString().Trim();
                        }
                        if (row["type"].ToString().ToLower() == "reg_dword")
                        {
                            try {
                                // The DWORD is parsed from the original value column and stored
                                // into a string column, so leading zeros vanish, e.g. "0042"
                                // becomes "42". A non-numeric value keeps the unescaped text.
                                row["shelper_value"] = Convert.ToInt64(row["value"].ToString());
                            }
                            catch { }
                        }
                    }
                    catch (Exception Ex)
                    {
                        writeToLogFile("error " + Ex.Message, ClueLogLevel._2_INFO);
                    }

                }
                // The id is an MD5-based GUID over fields concatenated without a separator. As a
                // result, "ab"+"c" and "a"+"bc" produce the same id.
                switch (lsType.ToLower())
                {
                    case "eventlog":
                        row["id"] = clsString.ConvertToMd5HashGUID(row["log"].ToString() + row["time"].ToString() + row["source"].ToString());
                        break;
                    case "network":
                        row["id"] = clsString.ConvertToMd5HashGUID(row["localip"].ToString() + row["localport"].ToString() + row["remoteip"].ToString() + row["remoteport"].ToString() + row["exe"].ToString());
                        break;
                    default:
                        row["id"] = clsString.ConvertToMd5HashGUID(row["name"].ToString());
                        break;
                }
            }
            writeToLogFile("robottaskGetDataSnapshotsContent " + lsType + " end " + returnTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            // Only files whose name ends in ".log", compared case-insensitively, are kept. Clone
            // copies the schema without rows, and each cell is copied column by column.
            if (lsType == "logs")
            {
                writeToLogFile("this is logs", ClueLogLevel._2_INFO);
                DataTable finaltable = returnTable.Clone();
                foreach (DataRow row in returnTable.Rows)
                {
                    if (row["name"].ToString().ToLower().EndsWith(".log"))
                    {
                        DataRow NewRow = finaltable.NewRow();
                        foreach (DataColumn finalcolumn in finaltable.Columns)
                        {
                            NewRow[finalcolumn.ColumnName] = row[finalcolumn.ColumnName];
                        }
                        finaltable.Rows.Add(NewRow);
                    }
                }
                returnTable = finaltable.Copy();
                writeToLogFile("modified logs", ClueLogLevel._2_INFO);
            }
            // Kept rows are .exe or .dll files that have an empty al_Publisher, pass the
            // files_and_folders validity check and whose name lacks the exact lower-case
            // "\windowsapps\".
            if (lsType == "signatures")
            {
                writeToLogFile("this is signatures, returntable has " + returnTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                DataTable finaltable = returnTable.Clone();
                foreach (DataRow row in returnTable.Rows)
                {
                    if (row["name"].ToString().ToLower().EndsWith(".exe") || row["name"].ToString().ToLower().EndsWith(".dll"))
                    {
                        string SignerLevelString = "";
                        try
                        {
                            // A missing al_Publisher column throws here and is caught, so such
                            // rows count as having no publisher.
                            SignerLevelString = row["al_Publisher"].ToString();
                        }
                        catch { }
                        try
                        {
                            // Validity here is judged only by the type and the file name; all
                            // other criteria are passed as "".
                            if (SignerLevelString == "" && robottaskGetDataSnapshotsContentValid("files_and_folders", row["name"].ToString(), "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", ""))
                            {
                                if (!row["name"].ToString().Contains("\\windowsapps\\"))
                                {
                                    DataRow NewRow = finaltable.NewRow();
                                    foreach (DataColumn finalcolumn in finaltable.Columns)
                                    {
                                        NewRow[finalcolumn.ColumnName] = row[finalcolumn.ColumnName];
                                    }
                                    finaltable.Rows.Add(NewRow);
                                }
                            }
                        }
                        catch { }
                    }
                }
                returnTable = finaltable.Copy();
            }
            // Keeps the first row for each distinct company string. Quotes are doubled for the
            // Select filter expression. Because the url was appended earlier, the same company
            // with different urls stays as separate rows.
            if (lsType == "network")
            {
                writeToLogFile("this is network", ClueLogLevel._2_INFO);
                DataTable finaltable = returnTable.Clone();
                foreach(DataRow row in returnTable.Rows)
                {
                    if(finaltable.Select("company='" + row["company"].ToString().Replace("'", "''") + "'").Length == 0)
                    {
                        DataRow NewRow = finaltable.NewRow();
                        foreach(DataColumn finalcolumn in finaltable.Columns)
                        {
                            NewRow[finalcolumn.ColumnName] = row[finalcolumn.ColumnName];
                        }
                        finaltable.Rows.Add(NewRow);
                    }
                }
                returnTable = finaltable.Copy();
            }
            writeToLogFile("start enum rows for " + lsType + " " + returnTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            int enumrows = 0;
            // The second pass sets section, validity, color and search tag per row. A failure
            // inside one row is logged and that row is left partly filled. A failure of the loop
            // itself is logged and rethrown.
            try
            {
                foreach (DataRow row in returnTable.Rows)
                {
                    enumrows = enumrows + 1;
                    try
                    {
                        switch (lsType.ToLower())
                        {
                            case "network":
                            case "eventlog":
                                row["shelper_section"] = "";
                                break;
                            // A row defaults to signatureok. An .exe or .dll without a publisher
                            // becomes signaturenok, which is the case for every row the signatures
                            // filter kept.
                            case "signatures":
                                row["shelper_section"] = "signatureok";
                                try
                                {
                                    if (row["name"].ToString().ToLower().EndsWith(".exe") || row["name"].ToString().ToLower().EndsWith(".dll"))
                                    {
                                        row["shelper_section"] = "signaturenok";
                                        string SignerLevelString = "";
                                        try
                                        {
                                            SignerLevelString = row["al_publisher"].ToString();
                                        }
                                        catch { }
                                        if (SignerLevelString != "")
                                        {
                                            row["shelper_section"] = "signatureok";
                                        }
                                    }
                                }
                                catch { }
                                break;
                            default:
                                // Registry, applications and all remaining types derive the
                                // section from the row's name. The category passed is "registry",
                                // "applications" or "file".
                                if (lsType.ToLower() == "registry")
                                {
                                    writeToLogFile("enumcount " + enumrows.ToString() + "/x", ClueLogLevel._2_INFO);
                                    row["shelper_section"] = robottaskGetDataSnapshotsContentSection("registry", row["name"].ToString());
                                    writeToLogFile("section is " + enumrows.ToString() + "/x", ClueLogLevel._2_INFO);
                                }
                                else
                                {
                                    if (lsType.ToLower() == "applications")
                                    {
                                        row["shelper_section"] = robottaskGetDataSnapshotsContentSection("applications", row["name"].ToString());
                                    }
                                    else
                                    {
                                        row["shelper_section"] = robottaskGetDataSnapshotsContentSection("file", row["name"].ToString());
                                    }
                                }
                                break;
                        }
                        string remoteip = "";
                        string remoteport = "";
                        string name = "";
                        string itemname = "";
                        string RemoteIPInfo = "";
                        string country = "";
                        string company = "";
                        string url = "";
                        string exe = "";
                        string exepath = "";
                        string commandline = "";
                        string log = "";
                        string source = "";
                        string section = "";
                        string path = "";
                        string key = "";
                        string value = "";
                        clsWebElements.LogType logtype = clsWebElements.LogType.unknown;
                        writeToLogFile("getting robottaskGetDataSnapshotsContentGetStr", ClueLogLevel._2_INFO);
                        // Every criterion is read through GetStr, so the same validity call works
                        // for any type and absent columns become "".
                        remoteip = robottaskGetDataSnapshotsContentGetStr(row, "remoteip");
                        remoteport = robottaskGetDataSnapshotsContentGetStr(row, "remoteport");
                        name = robottaskGetDataSnapshotsContentGetStr(row, "name");
                        itemname = robottaskGetDataSnapshotsContentGetStr(row, "info");
                        RemoteIPInfo = robottaskGetDataSnapshotsContentGetStr(row, "remoteipinfo");
                        country = robottaskGetDataSnapshotsContentGetStr(row, "country");
                        company = robottaskGetDataSnapshotsContentGetStr(row, "company");
                        url = robottaskGetDataSnapshotsContentGetStr(row, "url");
                        exe = robottaskGetDataSnapshotsContentGetStr(row, "exe");
                        exepath = robottaskGetDataSnapshotsContentGetStr(row, "executablepath");
                        commandline = robottaskGetDataSnapshotsContentGetStr(row, "commandline");
                        log = robottaskGetDataSnapshotsContentGetStr(row, "log");
                        source = robottaskGetDataSnapshotsContentGetStr(row, "source");
                        section = robottaskGetDataSnapshotsContentGetStr(row, "shelper_section");
                        path = robottaskGetDataSnapshotsContentGetStr(row, "path");
                        key = robottaskGetDataSnapshotsContentGetStr(row, "key");
                        value = robottaskGetDataSnapshotsContentGetStr(row, "value");
                        writeToLogFile("valid check " + lsType, ClueLogLevel._2_INFO);
                        // Rows are valid unless the check explicitly returns false. If the check
                        // throws, the row stays "true".
                        row["shelper_valid"] = "true";
                        try
                        {
                            if (!robottaskGetDataSnapshotsContentValid(lsType, name, section, path, key, value, itemname, remoteip, remoteport, RemoteIPInfo, country, company, url, exe, log, source, exepath, commandline))
                            {
                                row["shelper_valid"] = "false";
                            }
                        }
                        catch { }
                        writeToLogFile("valid result " + lsType, ClueLogLevel._2_INFO);

                        string searchName = "";
                        try
                        {
                            searchName = row["name"].ToString();
                        }
                        catch { }
                        // The name is embedded in the JSON-like search tag below, so characters
                        // that would break it are stripped first.
                        searchName = clsString.RemoveUglyJsonCharacters(searchName);
                        // The color comes from the section. applications and logs override it with
                        // white, and GetLogContent may then replace it through its ref parameter.
                        string ColorString = clsString.GetSectionColor(row["shelper_section"].ToString());
                        if (lsType == "applications")
                        {
                            ColorString = "#ffffff";
                        }
                        string error1 = "";
                        string error2 = "";
                        if (lsType == "logs")
                        {
                            writeToLogFile("logs " , ClueLogLevel._2_INFO);
                            ColorString = "#ffffff";
                            try
                            {
                                writeToLogFile("logtype for " + row["name"].ToString(), ClueLogLevel._2_INFO);
                                // GetLogContent scans the log's content column and returns,
                                // through ref parameters, the log type, a color and two detected
                                // strings, which are stored in the logs-only helper columns.
                                clsTestResult.GetLogContent(row["content"].ToString(), ref logtype, ref ColorString, ref error1, ref error2);
                                writeToLogFile("logtype for " + row["name"].ToString() + ":" + logtype.ToString(), ClueLogLevel._2_INFO);
                                row["shelper_logtype"] = logtype.ToString();
                                row["shelper_detectedline"] = error1;
                                row["shelper_detecteditem"] = error2;
                            }
                            catch(Exception Ex)
                            {
                                writeToLogFile("encoded error " +  Ex.Message, ClueLogLevel._2_INFO);
                            }
                        }
                        // The color maps to a priority filter: #ffcc00 means caution, #f17b00
                        // means warning, and anything else means ignore.
                        string priority = "ignore";
                        if (ColorString == "#ffcc00")
                        {
                            priority = "caution";
                        }
                        if (ColorString == "#f17b00")
                        {
                            priority = "warning";
                        }
                        // Builds a hidden div whose class and keys use the type with spaces turned
                        // into underscores. For example, for registry with name Foo, section S,
                        // priority ignore and valid true, the body is
                        // {"registry_txtSearch":"Foo","registry_ddlSection":"all
                        // S","registry_ddlPrio":"all ignore","registry_ddlValid":"true all"}.
                        row["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag_" + lsType.ToLower().Replace(" ", "_") + "\">{ \"" + lsType.ToLower().Replace(" ", "_") + "_txtSearch\":\"" + searchName + "\",\"" + lsType.ToLower().Replace(" ", "_") + "_ddlSection\":\"all " + row["shelper_section"].ToString() + "\",\"" + lsType.ToLower().Replace(" ", "_") + "_ddlPrio\":\"all " + priority + "\",\"" + lsType.ToLower().Replace(" ", "_") + "_ddlValid\":\"" + row["shelper_valid"] + " all\"}</div>";
                        // Every backslash in the tag becomes a space, e.g. C:\a becomes "C: a", so
                        // paths cannot form JSON escape sequences.
                        row["shelper_searchtag"] = row["shelper_searchtag"].ToString().Replace("\\", " ");
                        row["shelper_sectioncolor"] = ColorString;
                    }
                    catch (Exception Ex)
                    {
                        writeToLogFile("enum error: " + Ex.Message, ClueLogLevel._2_INFO);
                    }
                }
            }
            catch (Exception e)
            {
                writeToLogFile("start enum rows " + e.Message, ClueLogLevel._2_INFO);
                throw;
            }
            

            // The table is named after the lower-cased type, so callers can tell which section it
            // holds.
            returnTable.TableName = lsType.ToLower();
            writeToLogFile("finish enum rows for " + lsType, ClueLogLevel._2_INFO);
            clsString proSnapDifference = new clsString();
            // For each registry row in the SYSTEMServices section, the service name is taken from
            // the key segment after "\Services\" up to the next backslash. For example,
            // HKLM\SYSTEM\CurrentControlSet\Services\Foo\Parameters gives Foo.
            if (lsType == "registry")
            {
                foreach (DataRow row in returnTable.Select("shelper_section='SYSTEMServices'"))
                {
                    string service = row["shelper_key"].ToString();
                    try
                    {
                        service = service.Substring(service.IndexOf("\\Services\\") + "\\Services\\".Length);
                    }
                    catch { }
                    try
                    {
                        if (service.Contains("\\"))
                        {
                            service = service.Substring(0, service.IndexOf("\\"));
                        }
                    }
                    catch { }
                    writeToLogFile("robottaskgetdatasnapshotcontent service " + service + "    " + row["shelper_key"].ToString(), ClueLogLevel._2_INFO);
                    bool blservicefound = false;
                    // The row is valid only if some row in the same section has exactly the key
                    // HKLM\SYSTEM\CurrentControlSet\Services\<service> and the name DisplayName.
                    // Quotes in the service name are doubled for the filter.
                    foreach (DataRow serviceSelectRow in returnTable.Select("shelper_section='SYSTEMServices' and shelper_key='HKLM\\SYSTEM\\CurrentControlSet\\Services\\" + service.Replace("'", "''") + "' and shelper_name='DisplayName'"))
                    {
                        blservicefound = true;
                    }
                    if (blservicefound == false)
                    {
                        // This only turns rows invalid. Rows already marked false by the earlier
                        // check stay false.
                        row["shelper_valid"] = "false";
                    }
                    writeToLogFile("robottaskgetdatasnapshotcontent service valid is " + blservicefound.ToString(), ClueLogLevel._2_INFO);
                }

            }
            // The table is returned after every pass, including when the file was missing and it
            // holds no rows.
            writeToLogFile("returning table " + returnTable.TableName + " (" + returnTable.Rows.Count.ToString() + ")", ClueLogLevel._2_INFO);
            return returnTable;
        }
    }


}
