/*
 * Builds one DataTable of hardware or computer rows for a drill-down list, running once for each
 * client id in a semicolon-separated list. For each client it picks a source table by object type
 * and object name, using GetTracesHardware, GetTracesPCByClient or GetTracesOSByComputer. It keeps
 * the rows that match the object value, then adds display helper columns: a report link, a hidden
 * search tag, online and OS images, and the client name. A single connection is used for the whole
 * run. It reads at READ UNCOMMITTED and is set back to READ COMMITTED at the end. The client, OS
 * and WMI lookup tables are loaded once and shared by every client pass, and each pass's rows are
 * appended to one result table.
 */
using System;
using System.Linq;
using System.Web;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Serialization;
using Microsoft.CSharp.RuntimeBinder;
using WelraNex;
using System.Windows;
using Microsoft.Win32;
using System.Data;
using System.Web.Security;
namespace elements
{
    public partial class clsWebElements
    {

        /// <summary>
        /// Returns the merged rows for every client in lsMultiClientId. lsObjectType picks the
        /// device family and lsObjectName the attribute; both are compared in lower case.
        /// lsObjectValue is the value to match. An unknown type or name leaves that client without
        /// columns, so it adds nothing. If no client adds anything, the result is a DataTable with
        /// no columns and no rows. For most branches an empty lsObjectValue gives the source schema
        /// with no rows. The computer manufacturer and profile branches instead copy every row.
        /// </summary>
        public static System.Data.DataTable reportHardwareGetDataOverviewList(string lsMultiClientId, string lsObjectType, string lsObjectName, string lsObjectValue, string lsCollectionString, string lsApplicationPath, string lsMapPath)
        {

            // One clsDB object serves the direct queries below. The report helper calls receive
            // only its ConnectionString, not the object itself.
            clsDB db = new clsDB("");
            db.ConnectionString = lsCollectionString;
            db.TimeOut = 1800;

            // The connection must be open before the isolation level is set. The SET applies to
            // this session, so every later query on db reads without waiting on locks and may see
            // uncommitted rows. It is set back to READ COMMITTED just before the disconnect at the
            // end.
            db.Connected = true;
            db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // All clients are loaded once. The enrichment loop looks up each row's clientid here
            // to fill clientname, instead of querying per row.
            DataTable clientTable = db.GetDataTable("select * from cus_clients", true);
            // OS rows are joined to their family and loaded once. The table is only passed on to
            // clsString.GetImageForOS for each result row.
            DataTable ostable = db.GetDataTable("select * from pe_os join pe_osfamily on pe_osfamily.osfamily_id=pe_os.osfamily_id", true);

            // Raw WMI rows for one fixed WMIConfigId, loaded once for all clients. For each
            // computer, the enrichment loop takes Value1 and name from the matching rows and hands
            // them to GetImageForOS.
            DataTable WMI_Status = db.GetDataTable("select * from trc_rawWMI where WMIConfigId='3cc5269e-1b65-4c1b-9321-b6b310666cd7'", true);

            writeToLogFile("reportHardwareGetDataOverviewList: objecttype  " + lsObjectType, ClueLogLevel._2_INFO);
            writeToLogFile("reportHardwareGetDataOverviewList: objectname  " + lsObjectName, ClueLogLevel._2_INFO);
            writeToLogFile("reportHardwareGetDataOverviewList: objectvalue " + lsObjectValue, ClueLogLevel._2_INFO);

            // Both helpers are created once and reused for every client pass. theStringHelper
            // supplies the online-status image name in the enrichment loop.
            clsReport theReport = new clsReport("");
            clsString theStringHelper = new clsString();

            // Starts with no columns. It takes its schema from the first client whose table has
            // any columns, and all later clients are copied into that schema.
            DataTable realfinaltable = new DataTable();
            // Each id between semicolons gets its own pass. "A;B" gives two passes. A trailing
            // semicolon, as in "A;", adds a pass with an empty id.
            foreach (string lsMyClientId in lsMultiClientId.Split(Convert.ToChar(";")))
            {

                // A fresh table with zero columns for this client. If no branch below assigns a
                // table, the column check after the switch skips this client entirely.
                DataTable finaltable = new DataTable();

                // Defaults to 90. A cus_General row named hostdeaddays for this client overrides
                // it, and if there are several, the last one read wins. Single quotes in the
                // client id are doubled so they stay inside the SQL literal. The value is later
                // converted with Convert.ToInt32 for the online image. A non-numeric setting makes
                // that call throw inside its try, which leaves shelper_online empty.
                string lsnDeadDays = "90";
                foreach (DataRow dr in db.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsMyClientId.Replace("'", "''") + "' AND [sName]='hostdeaddays'", true).Rows)
                {
                    lsnDeadDays = dr["sValue"].ToString();
                }



                // Outer dispatch on the device family. Each family then switches on the attribute
                // name. A value that matches no case falls through with finaltable still
                // column-less.
                switch (lsObjectType.ToLower())
                {
                    case "printer":
                        switch (lsObjectName.ToLower())
                        {
                            case "type":
                                if (lsObjectName.ToLower() == "type")
                                {
                                    writeToLogFile("now type", ClueLogLevel._2_INFO);
                                    // Loads all printer traces for this client. Clone below copies
                                    // only the schema and constraints, so the table starts empty
                                    // and gets rows only through the copy loop.
                                    DataTable printerTypeTable = theReport.GetTracesHardware("printer", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                    finaltable = printerTypeTable.Clone();
                                    // This branch does not compare lsObjectValue with any column.
                                    // Any non-empty value copies every printer row, and an empty
                                    // value leaves the schema with no rows.
                                    if (lsObjectValue != "")
                                    {
                                        // Select("") applies no filter and returns every row of
                                        // the source table.
                                        foreach (DataRow finaldr in printerTypeTable.Select(""))
                                        {

                                            // A new row is filled column by column by name.
                                            // finaltable is a clone of the source, so every column
                                            // name exists in both tables.
                                            DataRow finalnewrow = finaltable.NewRow();
                                            foreach (DataColumn column in finaltable.Columns)
                                            {
                                                finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                            }
                                            finaltable.Rows.Add(finalnewrow);
                                        }
                                    }
                                }
                                break;

                            case "model":
                                if (lsObjectName.ToLower() == "model")
                                {
                                    writeToLogFile("now model", ClueLogLevel._2_INFO);
                                    DataTable printerModelTable = theReport.GetTracesHardware("printer", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                    finaltable = printerModelTable.Clone();
                                    if (lsObjectValue != "")
                                    {
                                        foreach (DataRow finaldr in printerModelTable.Select(""))
                                        {
                                            Boolean bAddRow = false;
                                            // Only the stored model is normalized: %20 becomes a
                                            // space, parentheses are removed and the result is
                                            // lower-cased. The value is only lower-cased. For
                                            // example, model "LaserJet%20(M402)" becomes "laserjet
                                            // m402" and matches value "LaserJet M402". A value
                                            // that still contains parentheses can never match.
                                            if (finaldr["model"].ToString().Replace("%20", " ").Replace("(", "").Replace(")", "").ToLower() == lsObjectValue.ToLower())
                                            {
                                                bAddRow = true;
                                            }
                                            if (bAddRow)
                                            {
                                                DataRow finalnewrow = finaltable.NewRow();
                                                foreach (DataColumn column in finaltable.Columns)
                                                {
                                                    finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                                }
                                                finaltable.Rows.Add(finalnewrow);
                                            }
                                        }
                                    }
                                }
                                break;

                        }
                        break;

                    case "display":
                        switch (lsObjectName.ToLower())
                        {
                            case "model":
                                if (lsObjectName.ToLower() == "model")
                                {
                                    writeToLogFile("now model", ClueLogLevel._2_INFO);
                                    DataTable displayModelTable = theReport.GetTracesHardware("display", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                    finaltable = displayModelTable.Clone();
                                    if (lsObjectValue != "")
                                    {
                                        foreach (DataRow finaldr in displayModelTable.Select(""))
                                        {
                                            // Logs both sides of the comparison for each display
                                            // row, so a value that fails to match can be checked
                                            // against the normalized text.
                                            writeToLogFile("comparing [" + finaldr["manufacturer"].ToString().ToLower() + " " + finaldr["model"].ToString().Replace("%20", " ").Replace("(", "").Replace(")", "").ToLower() + "] to [" + lsObjectValue.ToLower() + "]", ClueLogLevel._2_INFO);
                                            Boolean bAddRow = false;
                                            // The match key is the lower-cased manufacturer, a
                                            // space, and the normalized model. For example,
                                            // manufacturer "Dell" with model "P2419H%20(A)" gives
                                            // "dell p2419h a", which equals the value "Dell P2419H
                                            // A".
                                            if (finaldr["manufacturer"].ToString().ToLower() + " " + finaldr["model"].ToString().Replace("%20", " ").Replace("(", "").Replace(")", "").ToLower() == lsObjectValue.ToLower())
                                            {
                                                bAddRow = true;
                                            }
                                            if (bAddRow)
                                            {
                                                DataRow finalnewrow = finaltable.NewRow();
                                                foreach (DataColumn column in finaltable.Columns)
                                                {
                                                    finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                                }
                                                finaltable.Rows.Add(finalnewrow);
                                            }
                                        }
                                    }
                                }
                                break;

                            case "manufacturer":
                                writeToLogFile("now manufacturer", ClueLogLevel._2_INFO);
                                DataTable displayManufacturerTable = theReport.GetTracesHardware("display", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                finaltable = displayManufacturerTable.Clone();
                                if (lsObjectValue != "")
                                {
                                    foreach (DataRow finaldr in displayManufacturerTable.Select(""))
                                    {
                                        Boolean bAddRow = false;
                                        // Plain case-insensitive equality on manufacturer. Unlike
                                        // the model branches, %20 and parentheses are not
                                        // rewritten on either side.
                                        if (lsObjectValue != "" && finaldr["manufacturer"].ToString().ToLower() == lsObjectValue.ToLower())
                                        {
                                            bAddRow = true;
                                        }
                                        if (bAddRow)
                                        {
                                            DataRow finalnewrow = finaltable.NewRow();
                                            foreach (DataColumn column in finaltable.Columns)
                                            {
                                                finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                            }
                                            finaltable.Rows.Add(finalnewrow);
                                        }
                                    }
                                }
                                break;

                        }
                        break;

                    case "monitor":
                        switch (lsObjectName.ToLower())
                        {
                            case "model":
                                if (lsObjectName.ToLower() == "model")
                                {
                                    writeToLogFile("now model", ClueLogLevel._2_INFO);
                                    DataTable monitorModelTable = theReport.GetTracesHardware("monitor", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                    finaltable = monitorModelTable.Clone();
                                    if (lsObjectValue != "")
                                    {
                                        // Only monitors whose virtual and internal columns are
                                        // both false are compared. Virtual and built-in screens
                                        // never reach the result in any monitor branch.
                                        foreach (DataRow finaldr in monitorModelTable.Select("virtual=false and internal=false"))
                                        {
                                            writeToLogFile("comparing [" + finaldr["manufacturer"].ToString().ToLower() + " " + finaldr["model"].ToString().Replace("%20", " ").Replace("(", "").Replace(")", "").ToLower() + "] to [" + lsObjectValue.ToLower() + "]", ClueLogLevel._2_INFO);
                                            Boolean bAddRow = false;
                                            // Same manufacturer-plus-model key as the display
                                            // branch. For example, "Samsung" with "S24F350" must
                                            // be sent as "samsung s24f350" in any letter case.
                                            if (finaldr["manufacturer"].ToString().ToLower() + " " + finaldr["model"].ToString().Replace("%20", " ").Replace("(", "").Replace(")", "").ToLower() == lsObjectValue.ToLower())
                                            {
                                                bAddRow = true;
                                            }
                                            if (bAddRow)
                                            {
                                                DataRow finalnewrow = finaltable.NewRow();
                                                foreach (DataColumn column in finaltable.Columns)
                                                {
                                                    finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                                }
                                                finaltable.Rows.Add(finalnewrow);
                                            }
                                        }
                                    }
                                }
                                break;

                            case "manufacturer":
                                writeToLogFile("now manufacturer", ClueLogLevel._2_INFO);
                                DataTable monitorManufacturerTable = theReport.GetTracesHardware("monitor", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                finaltable = monitorManufacturerTable.Clone();
                                if (lsObjectValue != "")
                                {
                                    // Manufacturer match for monitors, again limited to rows where
                                    // virtual and internal are false. The comparison is
                                    // case-insensitive with no other normalization.
                                    foreach (DataRow finaldr in monitorManufacturerTable.Select("virtual=false and internal=false"))
                                    {
                                        Boolean bAddRow = false;
                                        if (lsObjectValue != "" && finaldr["manufacturer"].ToString().ToLower() == lsObjectValue.ToLower())
                                        {
                                            bAddRow = true;
                                        }
                                        if (bAddRow)
                                        {
                                            DataRow finalnewrow = finaltable.NewRow();
                                            foreach (DataColumn column in finaltable.Columns)
                                            {
                                                finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                            }
                                            finaltable.Rows.Add(finalnewrow);
                                        }
                                    }
                                }
                                break;

                            case "resolution":
                                if (lsObjectName.ToLower() == "resolution")
                                {
                                    DataTable monitorResolutionTable = theReport.GetTracesHardware("monitor", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                    finaltable = monitorResolutionTable.Clone();
                                    if (lsObjectValue != "")
                                    {
                                        foreach (DataRow finaldr in monitorResolutionTable.Select("virtual=false and internal=false"))
                                        {
                                            Boolean bAddRow = false;
                                            // The resolution text is compared case-insensitively
                                            // as stored, with no space or %20 handling.
                                            if (finaldr["resolution"].ToString().ToLower() == lsObjectValue.ToLower())
                                            {
                                                bAddRow = true;
                                            }
                                            if (bAddRow)
                                            {
                                                DataRow finalnewrow = finaltable.NewRow();
                                                foreach (DataColumn column in finaltable.Columns)
                                                {
                                                    finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                                }
                                                finaltable.Rows.Add(finalnewrow);
                                            }
                                        }
                                    }
                                }
                                break;

                            case "size":
                                if (lsObjectName.ToLower() == "size")
                                {
                                    DataTable monitorSizeTable = theReport.GetTracesHardware("monitor", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                    finaltable = monitorSizeTable.Clone();
                                    if (lsObjectValue != "")
                                    {
                                        foreach (DataRow finaldr in monitorSizeTable.Select("virtual=false and internal=false"))
                                        {
                                            // Logs pcname, size and zoll for each candidate row.
                                            // The match below uses the zoll column, not size.
                                            writeToLogFile("monitorsize: " + finaldr["pcname"].ToString() + " " + finaldr["size"].ToString() + " " + finaldr["zoll"].ToString(), ClueLogLevel._2_INFO);
                                            Boolean bAddRow = false;
                                            // The zoll value is compared as text. A stored "24"
                                            // does not match a value of "24.0".
                                            if (finaldr["zoll"].ToString().ToLower() == lsObjectValue.ToLower())
                                            {
                                                bAddRow = true;
                                            }
                                            if (bAddRow)
                                            {
                                                DataRow finalnewrow = finaltable.NewRow();
                                                foreach (DataColumn column in finaltable.Columns)
                                                {
                                                    finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                                }
                                                finaltable.Rows.Add(finalnewrow);
                                            }
                                        }
                                    }
                                }
                                break;
                            case "year":
                                if (lsObjectName.ToLower() == "year")
                                {
                                    DataTable monitorYearTable = theReport.GetTracesHardware("monitor", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                    finaltable = monitorYearTable.Clone();
                                    if (lsObjectValue != "")
                                    {
                                        foreach (DataRow finaldr in monitorYearTable.Select("virtual=false and internal=false"))
                                        {
                                            Boolean bAddRow = false;
                                            // The year is compared as exact, case-sensitive text.
                                            // Unlike the other monitor branches, the value is not
                                            // lower-cased.
                                            if (finaldr["year"].ToString() == lsObjectValue)
                                            {
                                                bAddRow = true;
                                            }
                                            if (bAddRow)
                                            {
                                                DataRow finalnewrow = finaltable.NewRow();
                                                foreach (DataColumn column in finaltable.Columns)
                                                {
                                                    finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                                }
                                                finaltable.Rows.Add(finalnewrow);
                                            }
                                        }
                                    }
                                }
                                break;

                        }
                        break;

                    case "computer":
                        switch (lsObjectName.ToLower())
                        {
                            case "client":
                                // Resolves the client display name in lsObjectValue to a client
                                // id. The name is normalized like the model values, and its quotes
                                // are doubled for the SQL literal. If several clients share the
                                // name, the last one read wins. If none matches, the id stays
                                // empty.
                                string lsMyClientId2 = "";
                                foreach (DataRow dr in db.GetDataTable("select * from cus_clients where sname='" + lsObjectValue.ToString().Replace("%20", " ").Replace("(", "").Replace(")", "").Replace("'", "''") + "'", true).Rows)
                                {
                                    lsMyClientId2 = dr["client_id"].ToString();
                                    writeToLogFile("found lsMyClientId" + lsMyClientId2, ClueLogLevel._2_INFO);
                                }

                                // Rows are fetched only in the pass whose own client id equals the
                                // resolved one. With the list "A;B" and a value naming client B,
                                // pass A contributes nothing and pass B returns that client's PCs.
                                if (lsMyClientId == lsMyClientId2)
                                {
                                    finaltable = theReport.GetTracesPCByClient(db.ConnectionString, lsApplicationPath, lsMapPath, lsMyClientId2);
                                    writeToLogFile("client has " + finaltable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                                    // Logs the first column name. The empty catch covers a
                                    // returned table with no columns, where Columns[0] would
                                    // throw.
                                    try
                                    {
                                        writeToLogFile("client firstrow is " + finaltable.Columns[0].ColumnName.ToString(), ClueLogLevel._2_INFO);
                                    }
                                    catch { }
                                }
                                break;

                            case "type":
                                if (lsObjectName.ToLower() == "type")
                                {
                                    // Here the value names the trace source itself. Rows are not
                                    // filtered further, and the whole table returned for that
                                    // source becomes the result. Any value outside the listed
                                    // ones, including an empty one, leaves finaltable without
                                    // columns.
                                    switch (lsObjectValue.ToLower())
                                    {
                                        case "desktop":
                                        case "notebook":
                                        case "tablet":
                                        case "server":
                                        case "virtual":
                                        case "docking":
                                        case "workstation":
                                            switch (lsObjectValue.ToLower())
                                            {
                                                case "desktop":
                                                    finaltable = theReport.GetTracesHardware("desktop", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                                    break;
                                                case "virtual":
                                                    finaltable = theReport.GetTracesHardware("virtual", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                                    break;
                                                case "docking":
                                                    finaltable = theReport.GetTracesHardware("docking", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                                    break;
                                                case "tablet":
                                                    finaltable = theReport.GetTracesHardware("tablet", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                                    break;
                                                case "server":
                                                    finaltable = theReport.GetTracesHardware("tablet", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                                    break;
                                                case "notebook":
                                                    finaltable = theReport.GetTracesHardware("notebook", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                                    break;
                                                case "workstation":
                                                    finaltable = theReport.GetTracesHardware("workstation", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                                    break;
                                            }
                                            break;
                                    }
                                }
                                break;

                            case "manufacturer":
                                writeToLogFile("reporthardwaregetdataoverviewlist", ClueLogLevel._2_INFO);
                                // Physical hardware is the source for the manufacturer filter. The
                                // row count is logged before filtering to help compare with the
                                // filtered count logged at the end of the branch.
                                DataTable tempHardwareTable = theReport.GetTracesHardware("physical", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                writeToLogFile("found " + tempHardwareTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                                finaltable = tempHardwareTable.Clone();

                                if (lsObjectValue != "")
                                {
                                    // The filter is a DataTable expression. %20 in the value
                                    // becomes a space. The comparison follows the table's
                                    // CaseSensitive setting, which is false by default.
                                    foreach (DataRow finaldr in tempHardwareTable.Select("manufacturer = '" + lsObjectValue.Replace("%20", " ") + "'"))
                                    {

                                        DataRow finalnewrow = finaltable.NewRow();
                                        foreach (DataColumn column in finaltable.Columns)
                                        {
                                            // A column that cannot be copied is skipped and keeps
                                            // its default. Rows.Add is also guarded: a row that
                                            // breaks a constraint carried over by Clone, such as a
                                            // duplicate key, is dropped while the rest are still
                                            // copied.
                                            try
                                            {
                                                finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                            }
                                            catch { }
                                        }
                                        try
                                        {
                                            finaltable.Rows.Add(finalnewrow);
                                        }
                                        catch { }
                                    }

                                }
                                else
                                {
                                    // With an empty value, this branch copies every physical row
                                    // instead of returning only the schema.
                                    foreach (DataRow finaldr in tempHardwareTable.Select(""))
                                    {

                                        DataRow finalnewrow = finaltable.NewRow();
                                        foreach (DataColumn column in finaltable.Columns)
                                        {
                                            try
                                            {
                                                finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                            }
                                            catch { }
                                        }
                                        try
                                        {
                                            finaltable.Rows.Add(finalnewrow);
                                        }
                                        catch { }
                                    }
                                }
                                writeToLogFile("reporthardwaregetdataoverviewlist 1: finaltable has " + finaltable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                                break;
                            case "profile":
                                writeToLogFile("reporthardwaregetdataoverviewlist", ClueLogLevel._2_INFO);
                                // The computer trace source feeds the profile filter. It uses the
                                // same guarded copy as the manufacturer branch, and all rows are
                                // copied when the value is empty.
                                DataTable tempComputerTable = theReport.GetTracesHardware("computer", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                writeToLogFile("found " + tempComputerTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);

                                finaltable = tempComputerTable.Clone();

                                if (lsObjectValue != "")
                                {
                                    // Rows are kept whose profile equals the value with %20 turned
                                    // into spaces, as a DataTable expression comparison.
                                    foreach (DataRow finaldr in tempComputerTable.Select("profile = '" + lsObjectValue.Replace("%20", " ") + "'"))
                                    {

                                        DataRow finalnewrow = finaltable.NewRow();
                                        foreach (DataColumn column in finaltable.Columns)
                                        {
                                            try
                                            {
                                                finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                            }
                                            catch { }
                                        }
                                        try
                                        {
                                            finaltable.Rows.Add(finalnewrow);
                                        }
                                        catch { }
                                    }

                                }
                                else
                                {
                                    foreach (DataRow finaldr in tempComputerTable.Select(""))
                                    {

                                        DataRow finalnewrow = finaltable.NewRow();
                                        foreach (DataColumn column in finaltable.Columns)
                                        {
                                            try
                                            {
                                                finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                            }
                                            catch { }
                                        }
                                        try
                                        {
                                            finaltable.Rows.Add(finalnewrow);
                                        }
                                        catch { }
                                    }
                                }
                                writeToLogFile("reporthardwaregetdataoverviewlist 1: finaltable has " + finaltable.Rows.Count.ToString(), ClueLogLevel._2_INFO);


                                break;

                            case "model":
                                if (lsObjectName.ToLower() == "model")
                                {
                                    DataTable physicalModelTable = theReport.GetTracesHardware("physical", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                    finaltable = physicalModelTable.Clone();
                                    if (lsObjectValue != "")
                                    {
                                        // In a DataTable expression, + joins strings. A row with
                                        // manufacturer "HP" and model "EliteBook 840" therefore
                                        // matches the value "HP%20EliteBook%20840", once %20 is
                                        // turned into spaces.
                                        foreach (DataRow finaldr in physicalModelTable.Select("manufacturer + ' ' + model = '" + lsObjectValue.Replace("%20", " ") + "'"))
                                        {

                                            DataRow finalnewrow = finaltable.NewRow();
                                            foreach (DataColumn column in finaltable.Columns)
                                            {
                                                try
                                                {
                                                    finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                                }
                                                catch { }
                                            }
                                            try
                                            {
                                                finaltable.Rows.Add(finalnewrow);
                                            }
                                            catch { }
                                        }
                                    }
                                }
                                break;

                            case "cpu":
                                if (lsObjectName.ToLower() == "cpu")
                                {
                                    DataTable cpuTable = theReport.GetTracesHardware("cpu", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                    finaltable = cpuTable.Clone();
                                    if (lsObjectValue != "")
                                    {
                                        // CPU rows are matched on model. The column copy is
                                        // guarded, but Rows.Add is not, so a failing add is not
                                        // swallowed here as it is in the manufacturer, profile and
                                        // model branches.
                                        foreach (DataRow finaldr in cpuTable.Select("model='" + lsObjectValue.Replace("%20", " ") + "'"))
                                        {

                                            DataRow finalnewrow = finaltable.NewRow();
                                            foreach (DataColumn column in finaltable.Columns)
                                            {
                                                try
                                                {
                                                    finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                                }
                                                catch { }
                                            }
                                            finaltable.Rows.Add(finalnewrow);
                                        }
                                    }
                                }
                                break;

                            case "os":
                                if (lsObjectName.ToLower() == "os")
                                {
                                    // OS rows come from a separate per-computer OS call that takes
                                    // no map path. They are matched on product and version joined
                                    // by a space, such as "Windows 10" plus "22H2" giving "Windows
                                    // 10 22H2".
                                    DataTable osComputerTable = theReport.GetTracesOSByComputer(db.ConnectionString, lsApplicationPath, lsMyClientId);
                                    finaltable = osComputerTable.Clone();
                                    if (lsObjectValue != "")
                                    {
                                        foreach (DataRow finaldr in osComputerTable.Select("shelper_product + ' ' + shelper_version = '" + lsObjectValue.Replace("%20", " ") + "'"))
                                        {

                                            DataRow finalnewrow = finaltable.NewRow();
                                            foreach (DataColumn column in finaltable.Columns)
                                            {
                                                try
                                                {
                                                    finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                                }
                                                catch { }
                                            }
                                            finaltable.Rows.Add(finalnewrow);
                                        }
                                    }
                                }
                                break;

                            case "osedition":
                                if (lsObjectName.ToLower() == "osedition")
                                {
                                    DataTable osEditionTable = theReport.GetTracesOSByComputer(db.ConnectionString, lsApplicationPath, lsMyClientId);
                                    finaltable = osEditionTable.Clone();
                                    if (lsObjectValue != "")
                                    {
                                        // Edition matching uses the same OS table but compares
                                        // shelper_product only, without the version.
                                        foreach (DataRow finaldr in osEditionTable.Select("shelper_product = '" + lsObjectValue.Replace("%20", " ") + "'"))
                                        {

                                            DataRow finalnewrow = finaltable.NewRow();
                                            foreach (DataColumn column in finaltable.Columns)
                                            {
                                                try
                                                {
                                                    finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                                }
                                                catch { }
                                            }
                                            finaltable.Rows.Add(finalnewrow);
                                        }
                                    }
                                }
                                break;

                            case "memory":
                                if (lsObjectName.ToLower() == "memory")
                                {
                                    DataTable memoryTable = theReport.GetTracesHardware("memory", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                    finaltable = memoryTable.Clone();
                                    // Logs the model of every memory row before filtering, one log
                                    // line per row.
                                    foreach (DataRow dr in memoryTable.Rows)
                                    {
                                        writeToLogFile("model: " + dr["model"]?.ToString(), ClueLogLevel._2_INFO);
                                    }
                                    if (lsObjectValue != "")
                                    {
                                        // The special value "all" clears the filter, and
                                        // Select("") then copies every memory row. Any other value
                                        // must equal the model exactly, after %20 is turned into
                                        // spaces.
                                        string filterfinaltable = "model='" + lsObjectValue.Replace("%20", " ") + "'";
                                        if (lsObjectValue == "all")
                                        {
                                            filterfinaltable = "";
                                        }
                                        foreach (DataRow finaldr in memoryTable.Select(filterfinaltable))
                                        {

                                            DataRow finalnewrow = finaltable.NewRow();
                                            foreach (DataColumn column in finaltable.Columns)
                                            {
                                                try
                                                {
                                                    finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                                }
                                                catch { }
                                            }
                                            finaltable.Rows.Add(finalnewrow);
                                        }
                                    }
                                }
                                break;

                            case "year":
                                if (lsObjectName.ToLower() == "year")
                                {
                                    DataTable physicalYearTable = theReport.GetTracesHardware("physical", "", lsMyClientId, true, "", db.ConnectionString, lsApplicationPath, lsMapPath);
                                    finaltable = physicalYearTable.Clone();
                                    if (lsObjectValue != "")
                                    {
                                        // Same "all" rule as memory, applied to physical hardware.
                                        // Otherwise the year column is compared to the value as a
                                        // quoted string literal.
                                        string filterfinaltable = "year='" + lsObjectValue.Replace("%20", " ") + "'";
                                        if (lsObjectValue == "all")
                                        {
                                            filterfinaltable = "";
                                        }

                                        foreach (DataRow finaldr in physicalYearTable.Select(filterfinaltable))
                                        {

                                            DataRow finalnewrow = finaltable.NewRow();
                                            foreach (DataColumn column in finaltable.Columns)
                                            {
                                                try
                                                {
                                                    finalnewrow[column.ColumnName] = finaldr[column.ColumnName];
                                                }
                                                catch { }
                                            }
                                            finaltable.Rows.Add(finalnewrow);
                                        }
                                    }
                                }
                                break;

                        }
                        break;

                }
                // Only clients whose table has columns are enriched and merged. A clone with zero
                // rows still passes, so a matching schema with no rows can set the schema of the
                // merged result.
                if (finaltable.Columns.Count > 0)
                {
                    writeToLogFile("now final table has " + finaltable.Columns.Count.ToString() + " columns [" + lsMyClientId + "]", ClueLogLevel._2_INFO);


                    // These two columns are added without a guard, so the source table must not
                    // already contain them. The columns that follow are added inside try blocks,
                    // so any of those already present in the source is kept as it is.
                    finaltable.Columns.Add("shelper_linkreport", typeof(string));
                    finaltable.Columns.Add("shelper_searchtag", typeof(string));
                    try
                    {
                        finaltable.Columns.Add("shelper_online", typeof(string));
                    }
                    catch { }
                    try
                    {
                        finaltable.Columns.Add("simage_os", typeof(string));
                    }
                    catch { }
                    try
                    {
                        finaltable.Columns.Add("shelper_image", typeof(string));
                    }
                    catch { }
                    try
                    {
                        finaltable.Columns.Add("shelper_name", typeof(string));
                    }
                    catch { }
                    try
                    {
                        finaltable.Columns.Add("shelper_manufacturer", typeof(string));
                    }
                    catch { }
                    try
                    {
                        finaltable.Columns.Add("shelper_product", typeof(string));
                    }
                    catch { }
                    try
                    {
                        finaltable.Columns.Add("shelper_login", typeof(string));
                    }
                    catch { }

                    try
                    {
                        finaltable.Columns.Add("ExactOS", typeof(string));
                    }
                    catch { }

                    try
                    {
                        finaltable.Columns.Add("clientname", typeof(string));
                    }
                    catch { }
                    try
                    {
                        // The rows are visited in Name order. The sort affects only this loop, not
                        // the row order of finaltable. The outer try covers the whole loop: a
                        // missing Name column, or any unguarded step that throws, ends enrichment
                        // for the rest of this client's rows. Those rows are still merged
                        // afterwards.
                        foreach (DataRow dr in finaltable.Select("", "[Name] ASC"))
                        {
                            try
                            {
                                // Looks up the client name by the row's clientid. If no client
                                // matches, indexing [0] throws, the catch swallows it, and
                                // clientname stays empty.
                                dr["clientname"] = clientTable.Select("client_id='" + dr["clientid"].ToString() + "'")[0]["sName"].ToString();

                            }
                            catch { }
                            // When the source gives no helper image, the plain image column is
                            // used instead, if it exists.
                            if (dr["shelper_image"].ToString() == "")
                            {
                                try
                                {
                                    dr["shelper_image"] = dr["image"].ToString();
                                }
                                catch { }
                            }
                            // A bare file name is turned into a path under the application's
                            // content/images folder. For example, "pc.png" becomes
                            // lsApplicationPath + "/content/images/pc.png". Any value that already
                            // contains a slash is kept unchanged.
                            if (dr["shelper_image"].ToString() != "" && !dr["shelper_image"].ToString().Contains("/"))
                            {
                                dr["shelper_image"] = lsApplicationPath + "/content/images/" + dr["shelper_image"].ToString();
                            }
                            // Missing helper manufacturer and product values are filled from the
                            // manufacturer and model columns. Each fill is guarded because not
                            // every source has those columns.
                            if (dr["shelper_manufacturer"].ToString() == "")
                            {
                                try
                                {
                                    if (dr["manufacturer"].ToString() != "")
                                    {
                                        dr["shelper_manufacturer"] = dr["manufacturer"].ToString();
                                    }
                                }
                                catch { }
                            }

                            if (dr["shelper_product"].ToString() == "")
                            {
                                try
                                {
                                    if (dr["model"].ToString() != "")
                                    {
                                        dr["shelper_product"] = dr["model"].ToString();
                                    }
                                }
                                catch { }
                            }

                            // The display name falls back first to name, then to pcname if name is
                            // empty too.
                            if (dr["shelper_name"].ToString() == "")
                            {
                                dr["shelper_name"] = dr["name"].ToString();
                            }
                            if (dr["shelper_name"].ToString() == "")
                            {
                                try
                                {
                                    dr["shelper_name"] = dr["pcname"].ToString();
                                }
                                catch { }
                            }

                            // Builds an HTML link to the QualityCheck report for this computer.
                            // The computer and client ids are URL-encoded so that characters such
                            // as & or spaces stay inside their query parameters.
                            dr["shelper_linkreport"] = "<a href=\"" +
                                lsApplicationPath + "/Deliveries/Reports/QualityCheck?id=" + HttpUtility.UrlEncode(dr["computerid"].ToString()) + "&clientid=" + HttpUtility.UrlEncode(lsMyClientId) + "\" ><img src=\"" + lsApplicationPath + "/Content/images/report_orange_success.svg\" border=\"0\" /></a>";


                            try
                            {
                                // Picks the online-status image from LastPingDate, together with
                                // 10 and the dead-days setting of this client. If the date is
                                // missing or cannot be converted, the catch leaves shelper_online
                                // empty.
                                dr["shelper_online"] = "~/Content/images/" + theStringHelper.GetImageForOnline(Convert.ToDateTime(dr["LastPingDate"]), 10, Convert.ToInt32(lsnDeadDays), false, "", "", null, null, null);
                            }
                            catch { }
                            // Builds the status words that the hidden search tag exposes. An image
                            // name containing "dead" gives "all dead ". Otherwise the text is "all
                            // alive ", with "online " added if the name contains "_on". An empty
                            // shelper_online gives "all alive ".
                            string dr_online = "all ";
                            if (dr["shelper_online"].ToString().Contains("dead"))
                            {
                                dr_online += "dead ";
                            }
                            else
                            {
                                dr_online += "alive ";
                                if (dr["shelper_online"].ToString().Contains("_on"))
                                {
                                    dr_online += "online ";
                                }

                            }

                            // The search text is manufacturer, product, the Name column and login,
                            // separated by spaces. Empty parts still leave their separating
                            // spaces.
                            string searchText = dr["shelper_manufacturer"].ToString() + " " + dr["shelper_product"].ToString() + " " + dr["Name"].ToString() + " " + dr["shelper_login"].ToString();
                            // The search text is JSON-escaped first and then HTML-escaped, because
                            // it sits inside a JSON string within a hidden div. A quote in a model
                            // name becomes \" first and then \&quot;.
                            dr["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchlisttag\">{ \"MainContent_txtSearchList\":\"" + HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(searchText)) + "\", \"MainContent_ddlAlive\":\"" + HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(dr_online)) + "\"}</div>";

                            try
                            {
                                string bitlevel = "";
                                string name = "";
                                // If several WMI rows match the computer, the last one read
                                // supplies the bit level and name. With no match, both stay empty.
                                foreach (DataRow d in WMI_Status.Select("computerid='" + dr["computerid"].ToString() + "'"))
                                {
                                    bitlevel = d["Value1"].ToString();
                                    name = d["name"].ToString();
                                }
                                // The OS image is chosen from the OS columns of the row, the WMI
                                // values and the shared ostable. Failures here are logged with
                                // their message instead of being silently dropped, and simage_os
                                // then keeps its previous value.
                                dr["simage_os"] = clsString.GetImageForOS(dr["OperatingSystem"].ToString(), name, bitlevel, dr["architecture"].ToString(), dr["exactos"].ToString(), ostable, lsApplicationPath);
                            }
                            catch (Exception ex)
                            {
                                writeToLogFile("ex: " + ex.Message, ClueLogLevel._2_INFO);
                            }
                        }
                    }
                    catch { }

                    // The first contributing client sets the schema of the merged result. Each
                    // later client's table must contain every column of that schema, because the
                    // copy below reads them by name without a guard.
                    if (realfinaltable.Columns.Count == 0)
                    {
                        realfinaltable = finaltable.Clone();
                    }
                    // Rows are copied by column name into the merged table, in their stored order,
                    // not the Name order used during enrichment.
                    foreach (DataRow dr in finaltable.Rows)
                    {
                        DataRow newrealfinaltablerow = realfinaltable.NewRow();
                        foreach (DataColumn column in realfinaltable.Columns)
                        {
                            newrealfinaltablerow[column.ColumnName] = dr[column.ColumnName];
                        }
                        realfinaltable.Rows.Add(newrealfinaltablerow);
                    }


                }
            }

            // The connection is set back to READ COMMITTED before it is closed, so the session
            // does not keep the dirty-read level.
            theStringHelper = null;


            db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            db.Connected = false;
            db = null;

            // Logs the final size. The second line also logs the first column name, or an empty
            // text when the result has no columns.
            writeToLogFile("realfinaltable has " + realfinaltable.Rows.Count.ToString() + " rows and " + realfinaltable.Columns.Count.ToString() + " columns", ClueLogLevel._2_INFO);


            writeToLogFile("realfinaltable has " + realfinaltable.Rows.Count.ToString() + " rows and " + realfinaltable.Columns.Count.ToString() + " columns, computer id is " + (realfinaltable.Columns.Count > 0 ? realfinaltable.Columns[0].ColumnName : ""), ClueLogLevel._2_INFO);

            // The caller receives the merged table. It has no columns when no client produced a
            // source table.
            return realfinaltable;
        }


    }
}
