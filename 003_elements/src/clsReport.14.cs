/*
 * Prepares DataTables that a web view can show directly, filled with icon paths, HTML snippets and
 * display flags. GetPackagesFromFolder filters a caller-supplied package table by folder prefix,
 * import status, severity and workflow, then adds helper columns to each kept row.
 * GetPackageIDsFromPackageID expands one package identifier into itself plus its wrapper children
 * and dependencies. GetTracesDevices lists a client's registered devices, and GetTracesIPScan
 * merges raw IP-scan rows with computers, gateways, printers, vendor MAC prefixes and registered
 * devices. The two Escape helpers quote values for DataTable.Select expressions, and each database
 * method opens its own clsDB connection and closes it before returning.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Data;
using System.IO;
using WelraNex;

namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// Returns a new table with the schema of loDataTable plus helper columns, holding at most
        /// one row per package_id. Rows are chosen by a Select expression built from the arguments.
        /// A status, severity or workflow value that matches none of the labels below adds no
        /// condition. Any exception inside the row loop is logged, and the rows added up to that
        /// point are still returned.
        /// </summary>
        public DataTable GetPackagesFromFolder(string lsPath, string lsShareId, string lsApplicationPath, string lsStatus, string lsSeverity, string lsWorkflow, ref DataTable loDataTable)
        {
            clsString lcString = new clsString();


            // Clone copies only the schema, so loReturn starts empty and its columns match the
            // source before the helper columns are added.
            DataTable loReturn = loDataTable.Clone();

            // A prefix match. For example, a path of C:\pkg gives "fullname like 'C:\pkg%'", and
            // any *, %, [ or ] in the path is bracketed so it matches literally.
            string lsFilter = "fullname like '" + EscapeLikeValue(lsPath) + "%' ";
            if (lsPath == "")
            {
                // With an empty path the filter becomes an exact match on the literal 'x' instead
                // of a prefix match on everything.
                lsFilter = "fullname = 'x' ";
            }
            switch(lsStatus)
            {
                case "(imported)":
                    // Import state is read from the scan date: any non-null dScan counts as
                    // imported.
                    lsFilter += "AND [dScan] IS NOT NULL ";
                    break;
                case "(not imported)":
                    lsFilter += "AND [dScan] IS NULL ";
                    break;

            }
            switch (lsSeverity)
            {
                // Each severity label maps to one iSeverity value, from 0 for compatible to 2 for
                // not compatible.
                case "(compatible)":
                    lsFilter += "AND [iSeverity]=0 ";
                    break;
                case "(compatible with issues)":
                    lsFilter += "AND [iSeverity]=1 ";
                    break;
                case "(not compatible)":
                    lsFilter += "AND [iSeverity]=2 ";
                    break;
            }

            if (lsWorkflow == "(not inactive)")
            {
                // Leaves out rows whose workflow_id equals this single identifier. Rows with any
                // other workflow_id, or a null one, stay.
                lsFilter += "AND [workflow_id]<>'1d190c2d-262a-4cd9-81fb-72cedce52fc8' ";
            }

            // The filter is applied to the source table before the helper columns exist on
            // loReturn, so it may only use source columns.
            DataRow[] toRows = loDataTable.Select(lsFilter);

            loReturn.Columns.Add("FileName", typeof(string));
            loReturn.Columns.Add("shelper_imagetype", typeof(string));
            loReturn.Columns.Add("shelper_groups", typeof(string));
            loReturn.Columns.Add("shelper_imagescan", typeof(string));
            loReturn.Columns.Add("shelper_imageseverity", typeof(string));
            loReturn.Columns.Add("shelper_imagemedal", typeof(string));
            loReturn.Columns.Add("shelper_imagearchitecture", typeof(string));
            loReturn.Columns.Add("shelper_imageorigin", typeof(string));
            loReturn.Columns.Add("shelper_reportsingle", typeof(string));
            loReturn.Columns.Add("bhelper_visiblescan", typeof(bool));
            loReturn.Columns.Add("bhelper_visible", typeof(bool));
            loReturn.Columns.Add("shelper_imagemedaltooltip", typeof(string));

            try
            {
                foreach (DataRow row in toRows)
                {

                    bool lbAdd = true;
                    // A .zip entry is kept only when sCompressedPath names the file inside it. A
                    // bare archive with no compressed path is skipped.
                    if (row["fullname"].ToString().ToLower().EndsWith(".zip") && row["sCompressedPath"].ToString() == "")
                    {
                        lbAdd = false;
                    }

                    if (lbAdd == true)
                    {
                        DataRow nRow = loReturn.NewRow();
                        // Copies by column name from the source schema. The helper columns are not
                        // in loDataTable, so they are filled separately below.
                        foreach (DataColumn column in loDataTable.Columns)
                        {
                            nRow[column.ColumnName] = row[column.ColumnName];
                        }

                        nRow["bhelper_visiblescan"] = true;
                        nRow["shelper_imagetype"] = "~/content/images/transparent.png";

                        try
                        {
                            // If the element-type lookup throws, the transparent placeholder set
                            // just above stays in place.
                            nRow["shelper_imagetype"] = "~/content/images/" + lcString.GetImageForElementType(row["sType"].ToString());
                        }
                        catch
                        {
                        }

                        // A transparent result, either from the placeholder or returned by the
                        // lookup, falls back to the image chosen by file extension.
                        if (nRow["shelper_imagetype"].ToString().Contains("transparent"))
                        {
                            nRow["shelper_imagetype"] = "~/content/images/" + lcString.GetImageForFileType(row["fullname"].ToString());
                        }

                        nRow["FileName"] = Path.GetFileName(row["FullName"].ToString());
                        if(nRow["FileName"].ToString().ToLower().EndsWith(".zip"))
                        {
                            // For archives, the displayed name is the file inside the archive. For
                            // example, fullname X\a.zip with sCompressedPath dir\setup.msi shows
                            // setup.msi.
                            nRow["FileName"] = Path.GetFileName(row["sCompressedPath"].ToString());
                        }

                        if (nRow["package_id"].ToString() != "" && nRow["dScan"].ToString() != "")
                        {
                            // The report link is built only for rows that have both a package_id
                            // and a scan date, so packages that were never scanned get no link.
                            nRow["shelper_reportsingle"] = "<a href=\"" + lsApplicationPath + "/Fragments/Reports/SingleReport?package_id=" + row["package_id"].ToString() + "\"><img src=\"" + lsApplicationPath + "/Content/images/icon_report_fragments_16px.png\" border=\"0\" /></a>";
                        }

                        nRow["shelper_imagescan"] = lsApplicationPath + "/Content/images/scan.svg";
                        if (nRow["sStatus"].ToString() != "")
                        {

                            // A running status shows the animated loader. Any other non-empty
                            // status shows a static icon chosen by iPrio, and a priority other
                            // than 0, 1 or 2 keeps scan.svg.
                            if (nRow["sStatus"].ToString() == "running")
                            {
                                nRow["shelper_imagescan"] = lsApplicationPath + "/Content/images/ajax-loader.gif";
                            }
                            else
                            {
                                switch (nRow["iPrio"].ToString())
                                {
                                    case "0":
                                        nRow["shelper_imagescan"] = lsApplicationPath + "/Content/images/ajax-loader_0.png";
                                        break;
                                    case "1":
                                        nRow["shelper_imagescan"] = lsApplicationPath + "/Content/images/ajax-loader_1.png";
                                        break;
                                    case "2":
                                        nRow["shelper_imagescan"] = lsApplicationPath + "/Content/images/ajax-loader_2.png";
                                        break;
                                }
                            }
                        }

                        // The visibility rules below run in order and later ones win. Rows start
                        // hidden and become visible when they have an sType, a .msp or .mst name,
                        // or a .zip compressed path.
                        nRow["bhelper_visible"] = false;

                        if (nRow["sType"].ToString() != "")
                        {
                            nRow["bhelper_visible"] = true;
                            nRow["bhelper_visiblescan"] = true;
                        }

                        if (nRow["fullname"].ToString().ToLower().EndsWith(".msp"))
                        {
                            nRow["bhelper_visible"] = true;
                            // Patch and transform files are visible but get no scan action, even
                            // when they also have an sType.
                            nRow["bhelper_visiblescan"] = false;
                        }

                        if (nRow["fullname"].ToString().ToLower().EndsWith(".mst"))
                        {
                            nRow["bhelper_visible"] = true;
                            nRow["bhelper_visiblescan"] = false;
                        }

                        // A compressed path ending in .zip turns scanning back on, which overrides
                        // the .msp or .mst rule above.
                        if (nRow["sCompressedPath"].ToString().ToLower().EndsWith(".zip"))
                        {
                            nRow["bhelper_visible"] = true;
                            nRow["bhelper_visiblescan"] = true;
                        }


                        int liMedal = -1;
                        int liSeverity = -1;

                        try
                        {
                            // An unboxing cast works only when the stored value is exactly an
                            // Int32. DBNull or any other type throws, and the value stays at -1.
                            liSeverity = (int)nRow["iSeverity"];
                        }
                        catch
                        {
                        }

                        try
                        {
                            liMedal = (int)nRow["iMedal"];
                        }
                        catch
                        {
                        }

                        // This fixed date stands for "no scan date". It is replaced only when
                        // dScan is non-null and converts to a date.
                        DateTime ldScan = Convert.ToDateTime("2000-01-01T00:00:00");
                        try
                        {
                            if (nRow["dScan"] != DBNull.Value)
                            {
                                ldScan = Convert.ToDateTime(nRow["dScan"]);
                            }
                        }
                        catch
                        {
                        }

                        // Medal 0 gets the traffic icon only for scanned rows. An unscanned medal
                        // 0 falls through to the text branch and shows "&nbsp;?".
                        if (liMedal == 0 && ldScan != Convert.ToDateTime("2000-01-01T00:00:00"))
                        {
                            nRow["shelper_imagemedal"] = "<img src=\"" + lsApplicationPath + "/Content/images/traffic0_16.png\" />";
                            nRow["shelper_imagemedaltooltip"] = "0";
                        }
                        else
                        {
                            // The medal is rendered as two text characters. For example, 7 gives
                            // "&nbsp;&nbsp;7", 42 gives "42", and 123 (three or more characters)
                            // gives "XX". The values 0 and -1 give "&nbsp;?". A negative such as
                            // -5 is taken from its characters and gives "-5".
                            string liTens = "&nbsp;&nbsp;";
                            string liUnits = "0";
                            string liFullNumber = liMedal.ToString();
                            if (liFullNumber.Length > 0)
                            {
                                liUnits = liFullNumber.Substring(liFullNumber.Length - 1);
                            }
                            if (liFullNumber.Length > 1)
                            {
                                liTens = liFullNumber.Substring(liFullNumber.Length - 2, 1);
                            }
                            if (liFullNumber.Length > 2)
                            {
                                liTens = "X";
                                liUnits = "X";
                            }
                            if (liFullNumber.Trim() == "0" || liFullNumber == "-1" || liFullNumber == "")
                            {
                                liTens = "&nbsp;";
                                liUnits = "?";
                            }
                            nRow["shelper_imagemedal"] = liTens + liUnits;
                            nRow["shelper_imagemedaltooltip"] =  liTens + liUnits;
                        }

                        // The severity number goes straight into the file name. For example, 1
                        // gives severity1_16.png, and a value that failed to cast gives
                        // severity-1_16.png.
                        nRow["shelper_imageseverity"] = "<img src=\"" + lsApplicationPath + "/Content/images/severity" + liSeverity + "_16.png\" />";

                        // Only this one architecture_id, compared in lower case, selects the
                        // archx86 icon. Every other value, including an empty one, gets archx64.
                        if (nRow["architecture_id"].ToString().ToLower() == "6a737b5b-fc2f-4fed-bb87-26be4084a557")
                        {
                            nRow["shelper_imagearchitecture"] = "<img src=\"" + lsApplicationPath + "/Content/images/archx86_16.png\" />";
                        }
                        else
                        {
                            nRow["shelper_imagearchitecture"] = "<img src=\"" + lsApplicationPath + "/Content/images/archx64_16.png\" />";
                        }

                        nRow["shelper_imageorigin"] = "";
                        if (nRow["originimage"].ToString() != "")
                        {
                            try
                            {
                                // originimage is used as a file name under Content/images without
                                // any check on its value.
                                nRow["shelper_imageorigin"] = "<img src=\"" + lsApplicationPath + "/Content/images/" + nRow["originimage"].ToString() + "\" />";
                            }
                            catch
                            {
                            }
                        }
                        // Removes duplicates by package_id. The first row for each package_id in
                        // filter order is kept and later ones are dropped. Rows with an empty
                        // package_id all match "package_id=''", so only the first of them is kept.
                        if (lbAdd == true && loReturn.Select("package_id='" + EscapeFilterValue(nRow["package_id"].ToString()) + "'").Length == 0)
                        {
                            loReturn.Rows.Add(nRow);
                        }
                    }
                }

            }
            catch(Exception lcEx)
            {
                // The exception is logged at info level and not rethrown, so the caller gets a
                // partial table and no error.
                ClueLog.log("getpacakgesfromfolder error: " + lcEx.Message + lcEx.InnerException, ClueLogLevel._2_INFO);
            }

            return loReturn;
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a quoted literal in a DataTable.Select
        /// expression, for example O'Neil becomes O''Neil. A null value is treated as empty.
        /// </summary>
        private static string EscapeFilterValue(string lsValue)
        {
            return (lsValue ?? "").Replace("'", "''");
        }

        /// <summary>
        /// Escapes text for a DataColumn LIKE pattern. The wildcards * and %, and the brackets, are
        /// each wrapped in brackets so they match literally, and single quotes are doubled. For
        /// example, a[1]% becomes a[[]1[]][%].
        /// </summary>
        private static string EscapeLikeValue(string lsValue)
        {
            StringBuilder lsEscaped = new StringBuilder();
            foreach (char lcChar in lsValue ?? "")
            {
                switch (lcChar)
                {
                    case '*':
                    case '%':
                    case '[':
                    case ']':
                        lsEscaped.Append('[').Append(lcChar).Append(']');
                        break;
                    case '\'':
                        lsEscaped.Append("''");
                        break;
                    default:
                        lsEscaped.Append(lcChar);
                        break;
                }
            }
            return lsEscaped.ToString();
        }

        /// <summary>
        /// Returns the given identifier first, then the children found in the database, in query
        /// order. Input that already contains ';' is not looked up, only split. For example, "a;b"
        /// becomes "a;b;" and splits into "a", "b" and an empty last entry.
        /// </summary>
        private string[] GetPackageIDsFromPackageID(string lsPackageId, clsDB lcDB)
        {
            // Every identifier is followed by ';'. The single trailing separator is cut off
            // further down only on the database path.
            string lsReturn = lsPackageId + ";";
            if (lsPackageId.Contains(";") == false)
            {
                string lsPackageIdSql = lsPackageId.Replace("'", "''");
                lcDB.Connected = true;
                DataTable luTestTable = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + lsPackageIdSql + "'");
                // An identifier with no ele_SyncElements row skips both child queries, so the
                // result is just the identifier itself.
                if (luTestTable.Rows.Count > 0)
                {
                    if (luTestTable.Rows[0]["sType"].ToString() == "wrapper")
                    {
                        //Wrappers
                        DataTable luSubTable = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements_Wrapper] WHERE [package_id]='" + lsPackageIdSql + "' AND (SELECT COUNT(*) FROM [ele_SyncElements] WHERE [sIdentifier]=[child_id] AND [workflow_id]='1d190c2d-262a-4cd9-81fb-72cedce52fc8')=0");
                        StringBuilder lsSubUrls = new StringBuilder();
                        foreach (DataRow luSubRow in luSubTable.Rows)
                        {
                            lsSubUrls.Append(luSubRow["child_id"].ToString());
                            lsSubUrls.Append(";");
                        }
                        lsReturn += lsSubUrls.ToString();
                    }
                    {
                        //Dependency
                        DataTable luSubTable = lcDB.GetDataTable("SELECT * FROM [ele_Dependency] WHERE [package_id]='" + lsPackageIdSql + "' AND [Dependencytype_id]='d854f2ca-2f38-47f7-81de-72e9f07c3153'");
                        if (luSubTable.Rows.Count > 0)
                        {
                            StringBuilder lsSubUrls = new StringBuilder();
                            foreach (DataRow luSubRow in luSubTable.Rows)
                            {
                                lsSubUrls.Append(luSubRow["packagechild_id"].ToString());
                                lsSubUrls.Append(";");
                            }
                            lsReturn += lsSubUrls.ToString();
                        }
                    }
                }
                lcDB.Connected = false;
                // Removes the final ';' so that Split yields no empty last entry. For example,
                // "p;c1;c2;" becomes "p;c1;c2".
                if (lsReturn.EndsWith(";"))
                {
                    try
                    {
                        lsReturn = lsReturn.Substring(0, lsReturn.Length - 1);
                    }
                    catch
                    {
                    }
                }
            }
            return lsReturn.Split(Convert.ToChar(";"));
        }

        /// <summary>
        /// Loads the client's devices, joined to their device types, and adds an icon column and an
        /// online-status icon column to each row. The result holds the query's columns as returned,
        /// plus these two.
        /// </summary>
        public DataTable GetTracesDevices(string lsConnectionString, string lsServerMapPath, string lsClientId)
        {
            // The client id is put inside a quoted SQL literal, so its single quotes are doubled
            // and a null becomes empty.
            lsClientId = (lsClientId ?? "").Replace("'", "''");
            string lsSqlDevices = "";
            lsSqlDevices += "select *, [sManufacturer] [shelper_manufacturer], [sModel] [shelper_product], [sDescription] [Name], [sDeviceTypeTitle] [shelper_devicetype], ";
            // online holds a MAC only when the device's sMac appears in the raw IP scan table.
            // Otherwise it is null and the device counts as offline.
            lsSqlDevices += "(select top(1) [mac] from trc_rawIPScan where trc_rawIPScan.mac=pe_device.sMac) [online] ";
            lsSqlDevices += "from pe_device ";
            lsSqlDevices += "join pe_devicetype on pe_devicetype.devicetype_id=pe_device.devicetype_id ";
            lsSqlDevices += "where pe_device.Client_Id='" + lsClientId + "' ";
            lsSqlDevices += "order by sDeviceTypeTitle asc";

            clsReport lcReport = new clsReport("");
            clsString lcString = new clsString();

            clsDB lcDB = new clsDB("");
            lcDB.ConnectionString = lsConnectionString;
            // The 1800-second timeout applies to this connection's queries.
            lcDB.TimeOut = 1800;
            lcDB.Connected = true;

            DataTable loDevices = lcDB.GetDataTable(lsSqlDevices); 
            loDevices.Columns.Add("shelper_image", typeof(string));
            loDevices.Columns.Add("simage_online", typeof(string));
            foreach (DataRow row in loDevices.Rows)
            {
                row["shelper_image"] = "~/content/images/unknown_16.png";
                // The type icon is found by file name on disk, with spaces turned into
                // underscores. For example, "Network Printer" looks for Network_Printer_16.png,
                // and if that file is missing unknown_16.png stays.
                if (File.Exists(lsServerMapPath + "\\content\\images\\" + row["sDeviceTypeTitle"].ToString().Replace(" ", "_") + "_16.png"))
                {
                    row["shelper_image"] = "~/content/images/" + row["sDeviceTypeTitle"].ToString().Replace(" ", "_") + "_16.png";
                }
                row["simage_online"] = "~/content/images/power_off.svg";

                if(row["online"].ToString() != "")
                {
                    row["simage_online"] = "~/content/images/power_on.svg";
                }

                // A device with no MAC cannot be matched to the scan, so it shows a transparent
                // image in place of the on or off icon. This check comes last and overrides the
                // online result.
                if(row["sMac"].ToString() == "")
                {
                    row["simage_online"] = "~/content/images/transparent.png";
                }

                ClueLog.log("manufacturer: " + row["shelper_manufacturer"].ToString() + ", " + row["shelper_product"].ToString(), ClueLogLevel._2_INFO);

            }
            lcDB.Connected = false;
            lcDB = null;

            return loDevices;
        }

        /// <summary>
        /// Builds one row per MAC address seen by the client's recently active scanning computers.
        /// Each row gets a display name, id, manufacturer, product, type, padded IP, gateway, scan
        /// time and icon. The passes run in order and later passes overwrite earlier values. The
        /// result leaves out one MAC prefix and is sorted by type, then IP.
        /// </summary>
        public DataTable GetTracesIPScan(string lsConnectionString, string lsApplicationPath, string lsServerMapPath, string lsClientId)
        {
            lsClientId = (lsClientId ?? "").Replace("'", "''");

            clsReport lcReport = new clsReport("");
            clsString lcString = new clsString();

            clsDB lcDB = new clsDB("");
            lcDB.ConnectionString = lsConnectionString;
            lcDB.TimeOut = 1800;
            lcDB.Connected = true;

            // The activity window defaults to 90 days. A parsable hostdeaddays setting for the
            // client replaces it. With several rows the last parsable one wins, and an unparsable
            // value keeps the previous number.
            int liDeadDays = 90;
            foreach (DataRow lrSetting in lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [sName]='hostdeaddays' AND [client_id]='" + lsClientId + "'").Rows)
            {
                try
                {
                    liDeadDays = Convert.ToInt32(lrSetting["sValue"].ToString());
                }
                catch
                {
                }
            }

            string lsSql = "";
            // Grouping by Mac with MIN on every other column gives exactly one row per MAC. When
            // one MAC was seen with several IPs or names, the smallest value of each column is
            // kept, each chosen on its own.
            lsSql += "select min(trc_rawipscan.IPv4) [IpV4], trc_rawipscan.Mac, min(trc_rawipscan.Name) [Name], min(sub.Name) [DeliveriesName], min(sub.Id) [DeliveriesId], min(sub.PCManufacturer) [PCManufacturer], min(sub.PCModel) [PCModel], CAST(MIN(CAST(sub.[HasBattery] AS INT)) AS BIT) [HasBattery], min(sub.OperatingSystem) [OperatingSystem], min(sub.ExactOS) [ExactOS], min(CONVERT(nvarchar(36),sub.Id)) [ComputerId], min(trc_rawipscan.Manufacturer) [Manufacturer], min(trc_rawipscan.Description) [Description], MIN(Convert(nvarchar(36),trc_rawIPScan.ComputerId)) [OriginalComputerId], MIN(Convert(nvarchar(36),[pe_Device].[device_id])) [device_id], min(trc_Computer.name) [scanname], min(trc_Computer.id) [scanid]   ";
            lsSql += "from trc_rawipscan ";
            lsSql += "join trc_computer on trc_computer.id=trc_rawipscan.computerid ";
            lsSql += "left join pe_NetworkInterface on pe_NetworkInterface.MacAdress=trc_rawipscan.mac ";
            lsSql += "left join trc_computer sub on sub.id=pe_NetworkInterface.ComputerId ";
            lsSql += "left join pe_Device on pe_Device.smac=trc_rawipscan.mac ";
            // Leaves out the all-F and all-zero MACs, along with IPs starting 169.254, 224. or
            // 239.255.
            lsSql += "where trc_Computer.ClientId='" + lsClientId + "' AND NOT (trc_rawipscan.mac='FFFFFFFFFFFF' OR trc_rawipscan.mac='000000000000') and not (ipv4 like '169.254%' or ipv4 like '224.%'  or ipv4 like '239.255.%') ";
            // Only scans reported by computers that have at least one network interface recorded
            // are counted.
            lsSql += "and (select top(1) [id] from pe_NetworkInterface where pe_NetworkInterface.ComputerId=trc_rawIPScan.ComputerId) is not null ";
            // With the default 90 days and a run on 2024-06-30, this keeps scanning computers
            // whose LastPingDate is after 2024-04-01.
            lsSql += "and trc_Computer.LastPingDate > '" + DateTime.Now.AddDays(0-liDeadDays).ToString("yyyy-MM-dd") + "' ";
            lsSql += "group by trc_rawipscan.Mac ";



            // These lookup tables are loaded once and searched in memory with Select for each scan
            // row, so there is no query per row.
            DataTable loCodeVendorMac = lcDB.GetDataTable("SELECT * FROM ele_CodeVendorMac");
            DataTable loPrinterHardware = lcDB.GetDataTable("SELECT * FROM [pe_PrinterHardware] where [client_id]='" + lsClientId + "'");
            ClueLog.log("printerhardware has " + loPrinterHardware.Rows.Count, ClueLogLevel._2_INFO);
            DataTable loPusherDeviceTypes = lcDB.GetDataTable("SELECT * FROM pe_DeviceType");
            DataTable loElementsDevices = lcDB.GetDataTable("SELECT * FROM pe_Device join pe_devicetype on pe_devicetype.devicetype_id=pe_device.devicetype_id where [client_id]='" + lsClientId + "'");
            // StartDate comes from the job history of the job named ipscan. Rows are looked up by
            // trc_Computer id through scanid below.
            DataTable loScanStart = lcDB.GetDataTable("select id, (select top(1) trc_JobHistory.StartDate from trc_JobHistory join cus_trc_Job on cus_trc_Job.id=trc_JobHistory.JobId and cus_trc_job.Name='ipscan') [StartDate] from trc_Computer where clientid='" + lsClientId + "'");
            // The same dead-days window limits the computers that hostname matching may use later.
            DataTable loComputer = lcDB.GetDataTable("select * from trc_Computer where lastpingdate>'" + DateTime.Now.AddDays(0 - liDeadDays).ToString("yyyy-MM-dd") + "' and clientid='" + lsClientId + "'");
            DataTable loTable = lcDB.GetDataTable(lsSql);
            loTable.Columns.Add("shelper_name");
            loTable.Columns.Add("shelper_manufacturer");
            loTable.Columns.Add("shelper_product");
            loTable.Columns.Add("shelper_type");
            loTable.Columns.Add("shelper_id");
            loTable.Columns.Add("shelper_ip");
            loTable.Columns.Add("shelper_image");
            loTable.Columns.Add("shelper_datetime");

            lsSql = "";
            lsSql += "select trc_Computer.Id , ";
            lsSql += "(select top(1) [gateway] from pe_NetworkInterfaceIpAddress join pe_NetworkInterface on pe_NetworkInterface.Id=pe_NetworkInterfaceIpAddress.NetworkInterfaceId where GateWay is not null and IsV6='false' and gateway is not null and pe_NetworkInterface.ComputerId=trc_Computer.Id) [gateway] ";
            lsSql += "from trc_Computer ";
            lsSql += "where clientid='" + lsClientId + "' ";
            DataTable luGateways = lcDB.GetDataTable(lsSql);

            loTable.Columns.Add("shelper_gateway", typeof(string));
            loTable.Columns.Add("shelper_buildingid", typeof(Guid));
            foreach (DataRow lrRow in loTable.Rows)
            {
                try
                {
                    // If no start row matches, indexing [0] throws, the exception is caught, and
                    // shelper_datetime stays null.
                    DateTime lsScan = Convert.ToDateTime(loScanStart.Select("id='" + EscapeFilterValue(lrRow["scanid"].ToString()) + "'")[0]["startdate"]);
                    lrRow["shelper_datetime"] = lsScan.ToString("yyyy-MM-ddTHH:mm:ss");
                }
                catch
                { }
                // If several gateway rows share the id, the last one wins.
                foreach(DataRow luGatewayRow in luGateways.Select("id='" + EscapeFilterValue(lrRow["OriginalComputerId"].ToString()) + "'"))
                {
                    try
                    {
                        lrRow["shelper_gateway"] = luGatewayRow["gateway"].ToString();
                    }
                    catch
                    {
                    }
                }
               
                string lsIp = "";
                try
                {
                    // Column lookup by name ignores case here, so "ipv4" reads the query's IpV4
                    // column.
                    lsIp = lrRow["ipv4"].ToString();
                }
                catch
                {
                }
                foreach (string lsIpPart in lsIp.Split(Convert.ToChar(".")))
                {
                    string lsIpValue = lsIpPart;
                    if (lsIpValue.Length == 1)
                    {
                        lsIpValue = "00" + lsIpValue;
                    }
                    if (lsIpValue.Length == 2)
                    {
                        lsIpValue = "0" + lsIpValue;
                    }
                    lrRow["shelper_ip"] = lrRow["shelper_ip"].ToString() + lsIpValue + ".";
                }

                // Removes the dot added after the last octet. An empty IP gives "." and ends as
                // "".
                if (lrRow["shelper_ip"].ToString().EndsWith("."))
                {
                    lrRow["shelper_ip"] = lrRow["shelper_ip"].ToString().Substring(0, lrRow["shelper_ip"].ToString().Length - 1);
                }

                // The name of the matched computer (deliveriesname) takes precedence over the name
                // in the raw scan.
                lrRow["shelper_name"] = lrRow["name"];
                if(lrRow["deliveriesname"].ToString() != "")
                {
                    lrRow["shelper_name"] = lrRow["deliveriesname"].ToString();
                }
                lrRow["shelper_id"] = lrRow["DeliveriesId"].ToString();
                lrRow["shelper_manufacturer"] = lrRow["manufacturer"].ToString();
                lrRow["shelper_product"] = lrRow["Description"].ToString();
                lrRow["shelper_type"] = "";


                if (lrRow["PCManufacturer"].ToString() != "")
                {
                    lrRow["shelper_manufacturer"] = clsString.FlattenManufacturer(lrRow["PCManufacturer"].ToString());
                }
                if(lrRow["PCModel"].ToString() != "")
                {
                    lrRow["shelper_product"] = lrRow["PCModel"].ToString();
                }
                // A non-empty ComputerId means the MAC belongs to an interface of a known
                // computer. A host name containing .local or .ch also marks the row as a computer.
                if (lrRow["ComputerId"].ToString() != "")
                {
                    lrRow["shelper_type"] = "computer";
                }
                if (lrRow["Name"].ToString().ToLower().Contains(".local"))
                {
                    lrRow["shelper_type"] = "computer";
                }
                if (lrRow["Name"].ToString().ToLower().Contains(".ch"))
                {
                    lrRow["shelper_type"] = "computer";
                }

                if (lrRow["shelper_manufacturer"].ToString() == "")
                {
                    // When no manufacturer is known yet, the first six characters of the MAC are
                    // looked up in the vendor prefix table. If several rows match, the last one
                    // wins.
                    foreach (DataRow loMac in loCodeVendorMac.Select("macrange='" + EscapeFilterValue(lrRow["mac"].ToString().Substring(0, 6)) + "'"))
                    {

                        lrRow["shelper_manufacturer"] = clsString.FlattenManufacturer(loMac["Manufacturer"].ToString().Trim());
                    }
                }

                string lsProduct = "";
                string lsType = "";
                string lsShelperManufacturer = lrRow["shelper_manufacturer"].ToString();
                // Only non-empty results from this call overwrite product, manufacturer or type,
                // so an empty output keeps the value set earlier.
                clsString.FlattenManufacturerFromMac(lrRow["mac"].ToString(), lrRow["shelper_name"].ToString(), ref lsShelperManufacturer, ref lsProduct, ref lsType);
                if (lsProduct != "")
                {
                    lrRow["shelper_product"] = lsProduct;
                }
                if (lsShelperManufacturer != "")
                {
                    lrRow["shelper_manufacturer"] = lsShelperManufacturer;
                }
                if (lsType != "")
                {
                    lrRow["shelper_type"] = lsType;
                }



            }

            loTable.AcceptChanges();
            
            //Gateway
            DataTable loGatewayRows = lcDB.GetDataTable("select * from pe_NetworkInterface join pe_NetworkInterfaceIpAddress on pe_NetworkInterfaceIpAddress.NetworkInterfaceId=pe_NetworkInterface.Id join trc_Computer on trc_Computer.Id=pe_NetworkInterface.ComputerId where gateway is not null and trc_Computer.ClientId='" + lsClientId + "'");
            // Second pass. A scanned IP that appears as a gateway of any of the client's
            // interfaces becomes a router, unless it is already a printer.
            foreach (DataRow lrRow in loTable.Rows)
            {
                if (loGatewayRows.Select("gateway='" + EscapeFilterValue(lrRow["ipv4"].ToString()) + "'").Length > 0)
                {
                    if (lrRow["shelper_type"].ToString().ToLower() != "printer")
                    {
                        lrRow["shelper_type"] = "router";
                        lrRow["shelper_image"] = lsApplicationPath + "/Content/images/router.svg";
                    }
                }
                try
                {
                    // A MAC found in the client's printer hardware becomes a printer afterwards,
                    // so it wins over the router label set just above.
                    foreach (DataRow lorow in loPrinterHardware.Select("MacAddress='" + EscapeFilterValue(lrRow["mac"].ToString()) + "'"))
                    {
                        ClueLog.log("found mac address: " + lrRow["mac"].ToString(), ClueLogLevel._2_INFO);
                        try
                        {
                            lrRow["shelper_product"] = lorow["hardwaredescription"].ToString();
                            string lsprintertype = lorow["printertype"].ToString();
                            lrRow["shelper_type"] = "printer";
                            // Icons set in this pass are replaced in the final pass, which
                            // rebuilds shelper_image from the type.
                            lrRow["shelper_image"] = lsApplicationPath + "/Content/images/printer.svg";
                            ClueLog.log("shelper_product: " + lrRow["shelper_product"].ToString(), ClueLogLevel._2_INFO);
                        }
                        catch (Exception e1p)
                        {
                            ClueLog.log(e1p.Message, ClueLogLevel._2_INFO);
                        }
                    }
                }catch(Exception e2p)
                {

                }
            }

            // Third pass, for rows that still have no id. Select takes its snapshot of rows before
            // the loop, so a row that gets an id from a host name match still goes through the
            // device match below.
            foreach (DataRow lrRow in loTable.Select("shelper_id=''"))
            {
                if (lrRow["shelper_name"].ToString() != "")
                {
                    string lsHostName = lrRow["shelper_name"].ToString();
                    if (lsHostName.Contains("."))
                    {
                        // Only the text before the first dot is compared. For example,
                        // pc01.corp.local is looked up as pc01 among the recently active
                        // computers.
                        lsHostName = lsHostName.Substring(0, lsHostName.IndexOf("."));
                    }
                    lsHostName = lsHostName.Replace(".", "");
                    foreach (DataRow lrComputer in loComputer.Select("name='" + EscapeFilterValue(lsHostName) + "'"))
                    {
                        lrRow["shelper_id"] = lrComputer["id"].ToString();
                        lrRow["shelper_name"] = lrComputer["name"].ToString();
                        lrRow["shelper_manufacturer"] = lrComputer["pcmanufacturer"].ToString();
                        lrRow["shelper_product"] = lrComputer["pcmodel"].ToString();
                        lrRow["shelper_type"] = "computer";
                    }
                }

                try
                {
                    // A device registered with this MAC overwrites id, name, manufacturer, product
                    // and type, using its device type title as the type. If several match, the
                    // last one wins.
                    foreach (DataRow lrbRow in loElementsDevices.Select("smac='" + EscapeFilterValue(lrRow["mac"].ToString()) + "'"))
                    {
                        ClueLog.log("gettracesipscan: found device " + lrbRow["sdescription"].ToString() + " " + lrRow["shelper_type"].ToString(), ClueLogLevel._2_INFO);
                        
                        try
                        {
                            lrRow["shelper_id"] = lrbRow["device_id"].ToString();
                        }
                        catch
                        {

                        }
                        try
                        {
                            lrRow["shelper_name"] = lrbRow["sdescription"].ToString();
                        }
                        catch
                        {

                        }
                        try
                        {
                            lrRow["shelper_manufacturer"] = lrbRow["sManufacturer"].ToString();
                        }
                        catch
                        {

                        }
                        try
                        {
                            lrRow["shelper_product"] = lrbRow["sModel"].ToString();
                        }
                        catch
                        {

                        }
                        try
                        {
                            lrRow["shelper_type"] = lrbRow["sdevicetypetitle"].ToString();
                        }
                        catch
                        {

                        }
                    }
                }
                catch
                {
                }
            }

            DataTable loTableReturn = loTable.Clone();
            // The sort order is shelper_type, then shelper_ip. Because the IP was padded, the
            // order within each type is numeric.
            foreach (DataRow lrRow in loTable.Select("", "shelper_type ASC, shelper_ip ASC"))
            {
                // Rows whose MAC begins with 01005e, compared in lower case, are left out of the
                // result.
                if (lrRow["Mac"].ToString().ToLower().StartsWith("01005e") == false)
                {
                    DataRow lrRow2 = loTableReturn.NewRow();
                    lrRow["shelper_image"] = lsApplicationPath + "/Content/images/unknown_16.png";
                    try
                    {
                        // The image is first chosen as a PC image for every row. The switch below
                        // then replaces it only for the listed types, so "computer" and other
                        // types keep this result.
                        lrRow["shelper_image"] = lsApplicationPath + "/Content/images/" + lcString.GetImageForPC(lrRow["hasbattery"].ToString(), lrRow["pcmanufacturer"].ToString(), lrRow["pcmodel"].ToString(), lrRow["OperatingSystem"].ToString(), "hastouchtodo", "");
                    }
                    catch { }

                    switch (lrRow["shelper_type"].ToString().ToLower())
                    {
                        case "printer":
                            lrRow["shelper_image"] = lsApplicationPath + "/Content/images/printer.svg";
                            break;
                        case "virtual":
                            lrRow["shelper_image"] = lsApplicationPath + "/Content/images/host_v.svg";
                            break;
                        case "router":
                            lrRow["shelper_image"] = lsApplicationPath + "/Content/images/router_16.png";
                            break;
                        case "nas":
                            lrRow["shelper_image"] = lsApplicationPath + "/Content/images/nas_16.png";
                            break;
                        case "iphone":
                        case "phone":
                            lrRow["shelper_image"] = lsApplicationPath + "/Content/images/host_iphone_16.png";
                            break;
                        case "":
                            lrRow["shelper_image"] = lsApplicationPath + "/Content/images/unknown_16.png";
                            break;
                    }

                    // loTableReturn was cloned from loTable, so the columns match, and each copy
                    // is guarded on its own.
                    foreach (DataColumn dc in loTable.Columns)
                    {
                        try
                        {
                            lrRow2[dc.ColumnName] = lrRow[dc.ColumnName];
                        }
                        catch { }
                    }

                    loTableReturn.Rows.Add(lrRow2);


                }
            }
            

            lcDB.Connected = false;
            lcDB = null;

            return loTableReturn;
        }
    }
}
