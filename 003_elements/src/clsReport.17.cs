/*
 * Builds a hardware inventory table for one hardware category, covering either every live computer
 * of a client or a single computer. It first reads a per-client cut-off in days, which drops
 * computers that have not pinged recently. A category-specific SQL query then loads a working
 * table, and per-row helpers on clsString fill in type, image, year or internal flags. A mapping
 * loop copies each working row into a fixed report schema, using the case's default image where a
 * row has none. The result is then deduplicated per computer, manufacturer and model, and is
 * finally either grouped by a caller-chosen column with counts or given a count of 1 per row.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Web.UI.WebControls;

namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// Returns the report table described by the columns below. lsHardwareType picks the query.
        /// An empty lsComputerId reports the whole client named by lsClientId. lsGroupedBy, when
        /// not empty, must name a report column and collapses rows that share a value in it.
        /// lsApplicationPath prefixes the image URLs. lsMapPath is the file-system root for the
        /// per-client Graph token cache.
        /// </summary>
        public DataTable GetTracesHardware(string lsHardwareType,
                                           string lsComputerId,
                                           string lsClientId,
                                           bool lbAliveOnly,                                           
                                           string lsGroupedBy,
                                           string lsConnectionString,
                                           string lsApplicationPath, string lsMapPath)
        {
            // This one clsDB instance serves every query in the method. It is opened here and only
            // set back to disconnected just before the return, after deduplication and grouping.
            clsDB ldb = new clsDB("");
            ldb.ConnectionString = lsConnectionString;
            // The time-out is set to 30*60 = 1800. The case queries carry several correlated
            // subqueries per row, so they can run long on large clients.
            ldb.TimeOut = 30 * 60;
            ldb.Connected = true;
            // This is the default window used when no numeric client setting exists. Computers
            // whose LastPingDate is not after today minus this many days are left out by most case
            // queries below.
            int lnHostDeadDays = 90;

            // Single quotes are doubled so the ids can sit inside single-quoted SQL literals, and
            // null becomes "". The branch tests below still compare the raw lsComputerId with "",
            // so a null computer id takes the single-computer branch and matches on an empty id.
            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");
            string lsComputerIdSql = (lsComputerId ?? "").Replace("'", "''");
            
            // Every matching settings row is read in turn, so the last numeric value wins. A value
            // that does not convert throws, is swallowed, and leaves the previous value in place
            // (90 if none converted). Example: a value of "14" makes the ping cut-off today minus
            // 14 days.
            foreach (DataRow ldr in ldb.GetDataTable("SELECT * FROM [cus_General] WHERE [sName]='hostdeaddays' AND [client_id]='" + lsClientIdSql + "'", true).Rows)
            {
                try
                {
                    // for hotels its short days!
                    lnHostDeadDays = Convert.ToInt32(ldr["sValue"].ToString());
                }
                catch
                {
                }
            }
            
            // GetImageForPrinter and GetPCOwner are called on this instance. The other clsString
            // helpers used in the method are called statically.
            clsString ls = new clsString();
            // This is the fixed output schema that every case is mapped into. The later row
            // indexers use different letter case, e.g. "computerid" and "pcname", and still
            // resolve because DataTable column lookup by name falls back to a case-insensitive
            // match.
            DataTable ldtReport = new DataTable();
            ldtReport.Columns.Add("DeviceId", typeof(string));
            ldtReport.Columns.Add("ComputerId", typeof(string));            
            ldtReport.Columns.Add("ClientId", typeof(string));
            ldtReport.Columns.Add("Manufacturer", typeof(string));
            ldtReport.Columns.Add("Model", typeof(string));            
            ldtReport.Columns.Add("Name", typeof(string));
            ldtReport.Columns.Add("Type", typeof(string));
            ldtReport.Columns.Add("Profile", typeof(string));                   
            ldtReport.Columns.Add("PCName", typeof(string));
            ldtReport.Columns.Add("PCManufacturer", typeof(string));
            ldtReport.Columns.Add("PCModel", typeof(string));
            ldtReport.Columns.Add("PCType", typeof(string));
            ldtReport.Columns.Add("PCOwner", typeof(string));
            ldtReport.Columns.Add("PCAlias", typeof(string));            
            ldtReport.Columns.Add("Image", typeof(string));
            // Count is filled only at the end. It holds 1 per row, or the number of deduplicated
            // rows folded into the row when lsGroupedBy is set.
            ldtReport.Columns.Add("Count", typeof(int));
            // internal and virtual are booleans set in the mapping loop. Monitor and hdd decide
            // internal in their own code; every other case takes it from FlattenIsInternal.
            ldtReport.Columns.Add("internal", typeof(bool));
            ldtReport.Columns.Add("virtual", typeof(bool));
            ldtReport.Columns.Add("resolution", typeof(string));
            ldtReport.Columns.Add("size", typeof(string));
            ldtReport.Columns.Add("zoll", typeof(string));
            ldtReport.Columns.Add("year", typeof(string));
            ldtReport.Columns.Add("ipaddress", typeof(string));
            ldtReport.Columns.Add("OperatingSystem", typeof(string));

            WelraNex.ClueLog.log("gettraceshardware " + lsHardwareType, WelraNex.ClueLogLevel._2_INFO, "", "", false);
            // This is the working table. Each case replaces it with its own query result plus any
            // columns it adds. The mapping loop after the switch then reads those columns by name,
            // so a column a case lacks simply stays unset in the report.
            DataTable ldt = new DataTable();            
            // This is the default image URL for rows whose own image column is missing or empty.
            // The computer-type cases leave it as "", because they compute an image per row
            // instead.
            string lsImage = "";
            #region DefineCompleteTable
            // The type is lowered only for this case match. The filters inside the cases, the
            // second switch and the internal/keyboard checks after it all compare lsHardwareType
            // exactly as the caller passed it.
            switch (lsHardwareType.ToLower())
            {   
                // All of these labels run one shared query over trc_Computer. The label only
                // decides, at the end of the case, which computed type values are kept.
                case "desktop":
                case "notebook":
                case "hololens":
                case "physical":
                case "computer":
                case "virtual":                
                case "server":
                case "iphone":
                case "ipad":
                case "workstation":
                case "applenotebook":
                case "appledesktop":
                case "tablet":
                {
                    string lsSQL = "";
                    // The computer itself is the device here, so DeviceId and ComputerId are both
                    // the computer id, and Manufacturer, Model and Name repeat the PC columns for
                    // the mapping loop.
                    lsSQL += "select trc_Computer.id [DeviceId], [trc_Computer].[Id] [ComputerId], [PCManufacturer] [Manufacturer], [PCModel] [Model], [trc_Computer].[Name] [name], [trc_Computer].[Name] [PCName], [PCManufacturer], [PCModel], [LastLoggedInUser], [hasBattery], [OperatingSystem], [ExactOS], [architecture], [LastPingDate], ";
                    // Each correlated subquery uses TOP(1) or count, so it yields one value per
                    // computer: processor name, friendly name, profile title, login, a touch
                    // driver id and a count used as a workstation hint. hasTouch and isWorkStation
                    // reach GetPCTypeFromPC as text.
                    lsSQL += "(select TOP(1) trc_rawWMI.Name from trc_rawWMI where WMIConfigId='4CF7A47D-0F42-4091-A7F7-B58A5BC2EC69' and trc_rawWMI.ComputerId=trc_Computer.Id) [processorname], ";                    
                    lsSQL += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where [pe_loginrelation].[host_id]=[trc_computer].[id]) [sFriendlyName], ";
                    lsSQL += "(SELECT TOP(1) [profiletitle] FROM [pe_profile] JOIN [pe_schedule] ON [pe_schedule].[profile_id]=[pe_profile].[profile_id] where [pe_schedule].[host_id]=[trc_computer].[id]) [profiletitle], ";                   
                    lsSQL += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where [pe_loginrelation].[host_id]=[trc_computer].[id]) [sLogin], ";
                    lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";                    
                    lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";
                    lsSQL += "from trc_Computer ";
                    // An empty computer id selects all computers of the client. Otherwise only the
                    // one computer id is matched, and the client id is not checked in this query.
                    if (lsComputerId == "")
                        lsSQL += "where trc_Computer.clientid = '" + lsClientIdSql + "'";
                    else
                        lsSQL += "where trc_Computer.id = '" + lsComputerIdSql + "' ";

                    // Live rows may carry Deleted as either NULL or 0, so both count as not
                    // deleted.
                    lsSQL += "AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";

                    // The cut-off is rendered as yyyy-MM-dd and compared with a strict
                    // greater-than. With the default 90, a computer last pinged 100 days ago is
                    // excluded.
                    lsSQL += "and trc_Computer.LastPingDate > '" + DateTime.Now.AddDays(-lnHostDeadDays).ToString("yyyy-MM-dd") + "' ";

                    ldt = ldb.GetDataTable(lsSQL, true);

                    // These three columns are filled in code for every row, rather than computed
                    // in SQL.
                    ldt.Columns.Add("type", typeof(string));
                    ldt.Columns.Add("image", typeof(string));
                    ldt.Columns.Add("year", typeof(string));

                    foreach (DataRow ldr in ldt.Rows)
                    {
                        // If type detection throws, type stays DBNull. GetImageForPC on the next
                        // line then receives "", and such a row can only survive the filter below
                        // when lsHardwareType is "computer".
                        try
                        {                            
                            ldr["type"] = clsString.GetPCTypeFromPC(ldr["hasBattery"].ToString(), ldr["PCManufacturer"].ToString(), ldr["PCModel"].ToString(), ldr["name"].ToString(), ldr["OperatingSystem"].ToString(), ldr["hastouch"].ToString(), ldr["isWorkStation"].ToString());
                        }
                        catch
                        {
                            // no type is set 
                        }                        
                        ldr["image"] = clsString.GetImageForPC(ldr["type"].ToString());
                        try
                        {
                            // The year is derived from the processor name alone. Any failure
                            // leaves year empty for that row.
                            ldr["year"] = clsString.GetProcessorYear(ldr["processorname"].ToString(), "");
                        }
                        catch
                        {
                        }
                    }                   

                    // The value is read from the settings row named IntuneTenant. The last
                    // matching row wins, and an empty value skips the Graph lookup completely.
                    string lsRecordPCOwern = "";
                    // Settings for the client are loaded in full, and the name is then filtered in
                    // memory with DataTable.Select.
                    foreach (DataRow ldr in ldb.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + lsClientIdSql + "'",true).Select("sname='IntuneTenant'"))
                    {
                        lsRecordPCOwern = ldr["svalue"].ToString();
                    }

                    if (lsRecordPCOwern!="")
                    {
                        clsMSGraphAPI lmg = new clsMSGraphAPI();
                        // Access tokens are cached in a per-client graphcache folder below
                        // lsMapPath. The raw lsClientId, not the quote-doubled one, forms the
                        // folder name.
                        lmg.getAccessTokens(lsRecordPCOwern, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", false);
                        // Each managed device read through Graph becomes an extra row in the same
                        // working table. It is then filtered by type exactly like the SQL rows.
                        foreach (DataRow ldrDevice in lmg.getManagedDevices(false, false).Rows)
                        {
                            try
                            {
                                // The Graph id serves as both device id and computer id. The
                                // ping-date and deleted filters of the SQL query never apply to
                                // these rows, and columns not set here, such as processorname or
                                // profiletitle, stay DBNull.
                                DataRow ldrIntune = ldt.NewRow();
                                ldrIntune["deviceid"] = ldrDevice["id"].ToString();
                                ldrIntune["computerid"] = ldrDevice["id"].ToString();
                                string lsDeviceName = ldrDevice["deviceName"].ToString();
                                try
                                {
                                    // Substring(0, 49) throws for names shorter than 49
                                    // characters, and the catch then keeps those names whole. Only
                                    // names longer than 49 characters are cut to their first 49.
                                    lsDeviceName = lsDeviceName.Substring(0, 49);
                                }
                                catch
                                {
                                }
                                ldrIntune["name"] = lsDeviceName;
                                ldrIntune["pcname"] = lsDeviceName;
                                ldrIntune["sLogin"] = ldrDevice["userPrincipalName"].ToString();
                                ldrIntune["Model"] = ldrDevice["model"].ToString();
                                ldrIntune["Manufacturer"] = ldrDevice["manufacturer"].ToString();
                                // Only a battery flag of "false", the manufacturer, the model and
                                // the device name are available from Graph, so the type rests on
                                // those. The OS, touch and workstation arguments are passed as "".
                                ldrIntune["type"] = clsString.GetPCTypeFromPC("false", ldrIntune["Manufacturer"].ToString(), ldrIntune["Model"].ToString(), ldrIntune["pcname"].ToString(), "", "", "");
                                ldrIntune["image"] = clsString.GetImageForPC(ldrIntune["type"].ToString());
                                // The surrounding catch means a failure anywhere in one device
                                // drops only that device. The rest of the list is still added.
                                ldt.Rows.Add(ldrIntune);
                            }
                            catch
                            {
                            }
                        }
                    }
                                      
                    // Clone copies the columns but no rows. Matching rows are then copied column
                    // by column into the new table, which replaces the working table.
                    DataTable ldt2 = ldt.Clone();
                    // Example: "notebook" keeps rows whose computed type equals notebook. A label
                    // keeps rows only when GetPCTypeFromPC actually returns that same text.
                    DataRow[] ldrs = ldt.Select("type='" + lsHardwareType + "'");
                    // "physical" keeps every row whose type is not virtual. "computer" uses an
                    // empty filter, which returns every row regardless of type.
                    if (lsHardwareType == "physical")
                        ldrs = ldt.Select("type<>'virtual'");
                    if (lsHardwareType == "computer")
                        ldrs = ldt.Select("");
                    foreach (DataRow ldr in ldrs)
                    {
                        DataRow ldrNew = ldt2.NewRow();
                        foreach (DataColumn ldc in ldt2.Columns)
                            ldrNew[ldc.ColumnName] = ldr[ldc.ColumnName];

                        ldt2.Rows.Add(ldrNew);
                    }
                    ldt = ldt2;
                    break;
                }
                // All printer labels share one query. The label filters on the type that
                // GetPrinterType computes per row.
                case "printer":
                case "localinkprinter":
                case "locallaserprinter":
                case "networklaserprinter":
                case "locallabelprinter":
                case "localvirtualprinter":
                    {   
                        string lsSQL = "";
                        // Each printer WMI record becomes one row joined to its computer. The left
                        // joins add driver, configured printer and printer hardware data only
                        // where names match, so those columns can be NULL.
                        lsSQL += "select trc_rawWMI.Id [DeviceId], trc_Computer.Id [ComputerId], trc_rawWMI.Name [wminame], trc_rawWMI.value0 [product], trc_rawWMI.Value3 [PrintProcessor], trc_rawWMI.Value4 [WMIDeviceID], trc_rawDriver.[PNPDeviceId] [PNPDeviceId], trc_rawWMI.value5 [Attributes], trc_rawwmi.value1 [port], trc_rawdriver.Manufacturer, printer_id, [PrinterType], pe_PrinterHardware.[IPAddress], pe_PrinterHardware.HardwareDescription, [trc_Computer].[Name] [PCName], [PCManufacturer], [PCModel], [LastLoggedInUser], [hasBattery], [OperatingSystem], [ExactOS], [architecture], [LastPingDate] ";
                        // WMIIPAddress is Value2 of another WMI row on the same computer whose
                        // Name equals this printer's port (Value1). It serves as the second IP
                        // source below.
                        lsSQL += ", (select top(1) [value2] from trc_rawwmi wmiprinterport where trc_rawwmi.ComputerId=trc_rawWMI.ComputerId and wmiprinterport.[Name]=trc_rawWMI.[Value1]) [WMIIPAddress] ";
                        lsSQL += "from trc_rawWMI ";
                        lsSQL += "join trc_Computer on trc_Computer.id = trc_rawWMI.ComputerId ";
                        lsSQL += "left outer join trc_rawDriver on trc_rawDriver.Description = trc_rawWMI.Value0 and trc_rawDriver.ComputerId = trc_rawWMI.ComputerId ";
                        lsSQL += "left outer join pe_printer on value4 = pe_printer.sPrinterName ";
                        lsSQL += "left outer join pe_PrinterHardware on pe_PrinterHardware.printerhardware_id = pe_printer.printerhardware_id and pe_PrinterHardware.client_id = trc_Computer.ClientId ";
                        // Only WMI rows of this configuration id are read. Unlike most other
                        // cases, this query has no Deleted or LastPingDate condition.
                        lsSQL += "where trc_rawWMI.WMIConfigId = 'F5875B59-E5A0-444D-B205-E53B5B7E793D' ";

                        if (lsComputerId == "")
                            lsSQL += "and trc_Computer.clientid = '" + lsClientIdSql + "'";
                        else
                            lsSQL += "and trc_Computer.id = '" + lsComputerIdSql + "' ";

                        DataTable ldt3 = ldb.GetDataTable(lsSQL, true);

                        // The names here are added empty and filled per row below. The
                        // manufacturer column, which comes from the driver join, is overwritten in
                        // the same loop.
                        ldt3.Columns.Add("name", typeof(string));
                        ldt3.Columns.Add("model", typeof(string));
                        ldt3.Columns.Add("type", typeof(string));
                        ldt3.Columns.Add("image", typeof(string));

                        foreach (DataRow ldr in ldt3.Rows)
                        {
                            try
                            {
                                string lsManufacturer = "";
                                string lsModel = "";
                                string lsName = "";
                                // The WMI name and the product text are split into manufacturer,
                                // model and name through the ref outputs. Those three values then
                                // replace the joined driver values.
                                clsString.FlattenPrinterManufacturerModelAndName(ldr["wminame"].ToString(), ldr["product"].ToString(), ref lsManufacturer, ref lsModel, ref lsName);
                                ldr["manufacturer"] = lsManufacturer;
                                ldr["model"] = lsModel;
                                ldr["name"] = lsName;
                                // The printer type comes from the flattened manufacturer and model
                                // plus the port and attribute text. That type drives the image
                                // here and the label filter below.
                                ldr["type"] = clsString.GetPrinterType(lsManufacturer, lsModel, ldr["port"].ToString(), ldr["attributes"].ToString());

                                ldr["image"] = ls.GetImageForPrinter(ldr["type"].ToString());

                                // The IP comes from a fallback chain: the printer hardware IP,
                                // then the port's WMI value, then the port name itself. Example:
                                // with no hardware record and no matching port row, ipaddress
                                // becomes the raw port name.
                                if (ldr["ipaddress"].ToString() == "")
                                    ldr["ipaddress"] = ldr["WMIIPAddress"].ToString();
                                if (ldr["ipaddress"].ToString() == "")
                                    ldr["ipaddress"] = ldr["port"].ToString();

                                // lsImage is overwritten on every row, so it ends up holding the
                                // last row's image. The mapping loop uses it only for rows whose
                                // own image is empty.
                                lsImage = lsApplicationPath + "/Content/images/" + ldr["Image"].ToString();
                            }
                            catch (Exception eGDI)
                            {
                                // A failure is logged, and the row keeps whatever columns were set
                                // before the exception. Its type may therefore be empty, and it is
                                // then filtered by that value.
                                WelraNex.ClueLog.log("errror: " + eGDI.Message, WelraNex.ClueLogLevel._2_INFO, "", "", false);
                            }

                        }
                        DataTable ldt4 = ldt3.Clone();
                        // Example: "locallaserprinter" keeps only those rows. "printer" keeps
                        // every row whose type is not localvirtualprinter.
                        DataRow[] ldrs4 = ldt3.Select("type='" + lsHardwareType + "'");
                        if (lsHardwareType == "printer")
                            ldrs4 = ldt3.Select("type<>'localvirtualprinter'");
                        foreach (DataRow ldr in ldrs4)
                        {
                            DataRow ldrNew = ldt4.NewRow();
                            foreach (DataColumn ldc in ldt4.Columns)
                                ldrNew[ldc.ColumnName] = ldr[ldc.ColumnName];

                            ldt4.Rows.Add(ldrNew);
                        }
                        ldt = ldt4;
                        break;
                    }
                // This case returns two different shapes. For a whole client there is one row per
                // network name; for a single computer there is one row per scanned network.
                case "wlan":
                    {
                        string lsSQL = "";
                        if (lsComputerId == "")
                        {
                            // In client mode, Zoll holds the best signal quality and Size is 0.
                            // Each MIN is taken separately, so PCName, PCModel and the other
                            // computer columns may come from different computers sharing the SSID.
                            lsSQL += "select min(ComputerId) [ComputerId], min(trc_rawwlan.Id) [deviceid], 'Microsoft' [Manufacturer], ssid [name], ssid [model], MAX(trc_rawWLan.SignalQuality) [Zoll], 0 [Size], count(*) [countwlan], MIN([trc_Computer].[Name]) [PCName], MIN([PCManufacturer]) [PCManufacturer], MIN([PCModel]) [PCModel], MIN([LastLoggedInUser]) [LastLoggedInUser], MIN(CONVERT(nvarchar,[hasBattery])) [hasBattery], MIN([OperatingSystem]) [OperatingSystem], MIN([ExactOS]) [ExactOS], MIN([architecture]) [architecture], MIN([LastPingDate]) [LastPingDate] ";
                            lsSQL += " from trc_rawWLan ";
                            lsSQL += " join trc_Computer on trc_Computer.Id=trc_rawWLan.ComputerId ";
                            lsSQL += " WHERE [trc_Computer].[clientid]='" + lsClientIdSql + "' ";
                            lsSQL += " AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";
                            lsSQL += " and trc_Computer.LastPingDate > '" + DateTime.Now.AddDays(-lnHostDeadDays).ToString("yyyy-MM-dd") + "' ";
                            lsSQL += " and ssid<>'' ";
                            lsSQL += " group by ssid ";
                            // Only SSIDs seen in more than 3 scan rows are kept. With 4 rows an
                            // SSID stays, and with 3 it is dropped; the most frequent SSIDs come
                            // first.
                            lsSQL += " having count(*)>3 ";
                            lsSQL += " order by [countwlan] desc ";
                        }
                        else
                        {
                            // In single-computer mode, Zoll carries the signal quality and Size
                            // carries IsConnected. The mapping loop copies both unchanged.
                            lsSQL += "select trc_rawWLan.id [DeviceId], 'Microsoft' [Manufacturer], trc_rawWLan.SSID [Model], trc_rawWLan.SSID [Name], trc_rawWLan.SignalQuality [Zoll], trc_rawWLan.IsConnected [Size], [trc_Computer].[Id] [ComputerId], [trc_Computer].[Name] [PCName], [PCManufacturer], [PCModel], [LastLoggedInUser], [hasBattery], [OperatingSystem], [ExactOS], [architecture], [LastPingDate], ";
                            lsSQL += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawWLan].[computerid] ) [sFriendlyName], ";                            
                            lsSQL += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where [pe_loginrelation].[host_id]=[trc_computer].[id]) [sLogin], ";
                            lsSQL += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[Id]=[trc_ComputerMeta].[Computerid] AND [Name]='wirelessstate') [wirelessstate], ";
                            lsSQL += "(select top(1) [profile_id] from pe_schedule where host_id=trc_Computer.id) [profile_id], ";                            
                            lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
                            lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";
                            lsSQL += "from trc_computer ";
                            lsSQL += "join trc_rawWLan ";
                            lsSQL += "on trc_Computer.id=trc_rawWLan.ComputerId ";
                            // At most one session id is matched per computer, so this join does
                            // not multiply rows. None of its columns are selected.
                            lsSQL += "LEFT JOIN trc_rawTerminalSession ON [trc_rawTerminalSession].[Id]=(SELECT TOP(1) [id] from [trc_rawTerminalSession] WHERE ([State]='wtsconnected' or [State]='wtsactive' or [state]='WTSBusy') and UserName<>'' AND [ComputerId]=[trc_Computer].[Id]) ";
                            lsSQL += "WHERE [trc_Computer].[id]='" + lsComputerIdSql + "' ";
                            lsSQL += "AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";
                            lsSQL += "and trc_Computer.LastPingDate > '" + DateTime.Now.AddDays(-lnHostDeadDays).ToString("yyyy-MM-dd") + "' ";
                        }

                        ldt = ldb.GetDataTable(lsSQL, true);
                        // The WLAN result has no image column, so every row takes this image.
                        lsImage = lsApplicationPath + "/Content/images/wireless.svg";
                        break;
                    }
                case "monitor":
                    {
                        string lsSQL = "";
                        // trc_rawEDID.* brings the fields the mapping loop reads: ManufacturerId,
                        // Descriptor3, Descriptor4, width, height, PhysicalWidth, PhysicalHeight
                        // and year.
                        lsSQL += "select trc_rawEDID.id [DeviceId], trc_rawEDID.*, [trc_Computer].[Id] [ComputerId], [trc_Computer].[Name] [PCName], [PCManufacturer], [PCModel], [LastLoggedInUser], [hasBattery], [OperatingSystem], [ExactOS], [architecture], [LastPingDate], ";                        
                        lsSQL += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawEDID].[computerid] ) [sFriendlyName], ";
                        lsSQL += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where [pe_loginrelation].[host_id]=[trc_computer].[id]) [sLogin], ";
                        lsSQL += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[Id]=[trc_ComputerMeta].[Computerid] AND [Name]='wirelessstate') [wirelessstate], ";
                        lsSQL += "(select top(1) [profile_id] from pe_schedule where host_id=trc_Computer.id) [profile_id], ";
                        lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
                        lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";
                        lsSQL += "from trc_computer ";
                        lsSQL += "join trc_rawEDID ";
                        lsSQL += "on trc_Computer.id=trc_rawEDID.ComputerId ";
                        lsSQL += "LEFT JOIN trc_rawTerminalSession ON [trc_rawTerminalSession].[Id]=(SELECT TOP(1) [id] from [trc_rawTerminalSession] WHERE ([State]='wtsconnected' or [State]='wtsactive' or [state]='WTSBusy') and UserName<>'' AND [ComputerId]=[trc_Computer].[Id]) ";
                        
                        // The client branch filters on the unqualified clientid column, which the
                        // query resolves to trc_Computer.
                        if (lsComputerId != "")
                            lsSQL += " WHERE [trc_Computer].[id]='" + lsComputerIdSql + "' ";
                        else
                            lsSQL += " WHERE [clientid]='" + lsClientIdSql + "' ";

                        lsSQL += "AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";
                        lsSQL += "and trc_Computer.LastPingDate > '" + DateTime.Now.AddDays(-lnHostDeadDays).ToString("yyyy-MM-dd") + "' ";

                        ldt = ldb.GetDataTable(lsSQL, true);
                        // The SQL text and then the row count are logged at info level.
                        WelraNex.ClueLog.log(lsSQL, WelraNex.ClueLogLevel._2_INFO, "", "", false);
                        WelraNex.ClueLog.log(ldt.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO, "", "", false);
                        // These columns are added empty. The mapping loop builds the report values
                        // directly from the EDID fields, not from these columns.
                        ldt.Columns.Add("manufacturer", typeof(string));
                        ldt.Columns.Add("model", typeof(string));
                        ldt.Columns.Add("name", typeof(string));
                        ldt.Columns.Add("resolution", typeof(string));
                        ldt.Columns.Add("size", typeof(string));
                        ldt.Columns.Add("zoll", typeof(string));

                        // Monitor rows have no image column, so each row shows this monitor image.
                        lsImage = lsApplicationPath + "/Content/images/monitor.svg";
                        break;
                    }
                case "memory":
                    {
                        string lsSQL = "";
                        // Memory produces one row per computer, using the computer id as the
                        // device id. Installed memory comes from MemoryBytes.
                        lsSQL += "select [trc_Computer].[Id] [DeviceId], [trc_Computer].[Id] [ComputerId], [PCManufacturer] [Manufacturer], [MemoryBytes] [MemoryBytes], '' [name], [trc_Computer].[Name] [PCName], [PCManufacturer], [PCModel], [LastLoggedInUser], [hasBattery], [OperatingSystem], [ExactOS], [architecture], [LastPingDate], ";
                        lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
                        lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation], ";
                        lsSQL += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_Computer].[id] ) [sFriendlyName], ";
                        lsSQL += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_Computer].[id] ) [sLogin]  ";

                        lsSQL += "FROM trc_Computer ";
                        if (lsComputerId != "")
                            lsSQL += " WHERE [trc_Computer].[id]='" + lsComputerIdSql + "' ";
                        else
                            lsSQL += " WHERE [clientid]='" + lsClientIdSql + "' ";

                        lsSQL += "AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";
                        lsSQL += "and trc_Computer.LastPingDate > '" + DateTime.Now.AddDays(-lnHostDeadDays).ToString("yyyy-MM-dd") + "' ";
                        ldt = ldb.GetDataTable(lsSQL, true);
                        ldt.Columns.Add("model", typeof(string));
                        ldt.Columns.Add("size", typeof(string));

                        foreach (DataRow ldr in ldt.Rows)
                        {
                            try
                            {
                                // Bytes are converted to MiB with integer division. Example:
                                // 17179869184 bytes gives 16384.
                                ldr["model"] = Convert.ToString((Convert.ToInt64(ldr["MemoryBytes"].ToString()) / 1024 / 1024));
                                // The value is left-padded with zeros to 20 characters so that
                                // sorting as text matches numeric order. Example: "16384" gets 15
                                // zeros. A value longer than 20 digits, or a non-numeric
                                // MemoryBytes, throws and leaves size empty.
                                ldr["size"] = "0000000000000000000000000000000000000000000000000000".Substring(0, 20 - ldr["model"].ToString().Length) + ldr["model"].ToString();
                            }
                            catch
                            {
                            }
                        }
                        lsImage = lsApplicationPath + "/Content/images/memory.svg";
                        break;
                    }
                case "cpu":
                    {
                        DataTable dtProcessor = ldb.GetDataTable("select * from trc_rawWMI where WMIConfigId='4CF7A47D-0F42-4091-A7F7-B58A5BC2EC69'", true);

                        string lsSQL = "";
                        // There is one row per driver of this class GUID on each computer. The
                        // mapping loop replaces the driver's manufacturer and description with
                        // values derived from processorname.
                        lsSQL += "select trc_rawDriver.id [DeviceId], [trc_Computer].[Id] [ComputerId], [Manufacturer], [Description] [Model], '' [name], [trc_Computer].[Name] [PCName], [PCManufacturer], [PCModel], [LastLoggedInUser], [hasBattery], [OperatingSystem], [ExactOS], [architecture], [LastPingDate], ";
                        lsSQL += "(select TOP(1) trc_rawWMI.Name from trc_rawWMI where WMIConfigId='4CF7A47D-0F42-4091-A7F7-B58A5BC2EC69' and trc_rawWMI.ComputerId=trc_Computer.Id) [processorname], ";
                        lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
                        lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation], ";
                        lsSQL += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawDriver].[computerid] ) [sFriendlyName], ";
                        lsSQL += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawDriver].[computerid] ) [sLogin]  ";
                        lsSQL += "from trc_rawDriver ";
                        lsSQL += "join trc_Computer on trc_rawDriver.ComputerId=trc_Computer.Id ";
                        lsSQL += "where ClassGuid='{50127dc3-0f36-415e-a6cc-4cb3be910b65}' ";

                        if (lsComputerId != "")
                            lsSQL += " AND [trc_Computer].[id]='" + lsComputerIdSql + "' ";
                        else
                            lsSQL += " AND [clientid]='" + lsClientIdSql + "' ";

                        lsSQL += "AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";
                        lsSQL += "and trc_Computer.LastPingDate > '" + DateTime.Now.AddDays(-lnHostDeadDays).ToString("yyyy-MM-dd") + "' ";
                        ldt = ldb.GetDataTable(lsSQL, true);
                        ldt.Columns.Add("year", typeof(string));

                        foreach (DataRow ldr in ldt.Rows)
                        {
                            try
                            {
                                // The year is derived from the processor name. Any failure leaves
                                // year empty for that row.
                                ldr["year"] = clsString.GetProcessorYear(ldr["processorname"].ToString(), "");
                            }
                            catch
                            {
                            }
                        }
                        lsImage = lsApplicationPath + "/Content/images/cpu.svg";
                        break;
                    }
                case "hdd":
                    {
                        string lsSQL = "";
                        // Each disk WMI row is left-joined to another WMI row with the same Name
                        // on the same computer, for signature and size. Size can therefore be
                        // NULL, and several alternate matches repeat the disk, which the later
                        // deduplication may collapse.
                        lsSQL += "select trc_rawWMI.id [DeviceId], [trc_Computer].[Id] [ComputerId], trc_rawWMI.[Value5] [WMIManufacturer], trc_rawWMI.[Value0] [WMIModel], trc_rawWMI.[Value4] [WMIInterfaceType], [trc_rawWMIAlternate].[value0] [Signature], [trc_rawWMIAlternate].[value5] [size], '' [name], [trc_Computer].[Name] [PCName], [PCManufacturer], [PCModel], [LastLoggedInUser], [hasBattery], [OperatingSystem], [ExactOS], [architecture], [LastPingDate], ";
                        lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
                        lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation], ";
                        lsSQL += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawWMI].[computerid] ) [sFriendlyName], ";
                        lsSQL += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawWMI].[computerid] ) [sLogin]  ";
                        lsSQL += "from trc_rawWMI ";
                        lsSQL += "left outer join trc_rawWMI trc_rawWMIAlternate on trc_rawWMIAlternate.Name=trc_rawWMI.Name and trc_rawWMI.ComputerId=trc_rawWMIAlternate.ComputerId and trc_rawWMIAlternate.WMIConfigId='96ceea36-097f-4e3f-b55d-855944178ce0' ";
                        lsSQL += "join trc_Computer on trc_rawWMI.ComputerId=trc_Computer.Id ";
                        lsSQL += "where trc_rawWMI.WMIConfigId='AD83BC35-B213-4963-9B6E-431507413E79' ";
                        
                        if (lsComputerId != "")
                            lsSQL += " AND [trc_Computer].[id]='" + lsComputerIdSql + "' ";
                        else
                            lsSQL += " AND [clientid]='" + lsClientIdSql + "' ";

                        lsSQL += "AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";
                        lsSQL += "and trc_Computer.LastPingDate > '" + DateTime.Now.AddDays(-lnHostDeadDays).ToString("yyyy-MM-dd") + "' ";

                        ldt = ldb.GetDataTable(lsSQL, true);
                        WelraNex.ClueLog.log("hdd: "+ ldt.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO, "", "", false);
                        WelraNex.ClueLog.log("hdd: " + lsSQL, WelraNex.ClueLogLevel._2_INFO, "", "", false);

                        ldt.Columns.Add("manufacturer", typeof(string));
                        ldt.Columns.Add("model", typeof(string));        
                        ldt.Columns.Add("internal", typeof(bool));
                        
                        foreach (DataRow ldr in ldt.Rows)
                        {
                            string lsManufacturer="";
                            string lsModel="";
                            string lsName="";
                            // Raw and flattened values are logged before and after flattening, one
                            // line each per disk.
                            WelraNex.ClueLog.log("flattenhdd  " + ldr["wmimanufacturer"].ToString() + " - " + ldr["wmimodel"].ToString(), WelraNex.ClueLogLevel._2_INFO, "", "", false);
                            // The WMI manufacturer and model are flattened through the ref outputs
                            // before being written to the row.
                            clsString.FlattenHDDManufacturerModelAndName(ldr["wmimanufacturer"].ToString(), ldr["wmimodel"].ToString(), ref lsManufacturer, ref lsModel, ref lsName);
                            WelraNex.ClueLog.log("flattenhddx " + lsManufacturer + " - " + lsModel, WelraNex.ClueLogLevel._2_INFO, "", "", false);
                            ldr["manufacturer"] = lsManufacturer;
                            ldr["model"] = lsModel;
                            // internal is decided from the WMI interface type and the flattened
                            // manufacturer. The mapping loop copies it, and because hdd is
                            // excluded from the later internal reset, this value reaches the
                            // report.
                            ldr["internal"] = clsString.FlattenHDDIsInternal(ldr["WMIInterfaceType"].ToString(), lsManufacturer);
                            WelraNex.ClueLog.log("flattenhddz " + ldr["manufacturer"].ToString() + " - " + ldr["model"].ToString() + " - internal " + ldr["internal"].ToString(), WelraNex.ClueLogLevel._2_INFO, "", "", false);
                        }
                        // Every hdd row shows this image, internal or not, since the result has no
                        // image column.
                        lsImage = lsApplicationPath + "/Content/images/hddexternal.svg";
                        break;
                    }
                case "scanner":
                    {
                        string lsSQL = "";
                        // Scanner and camera read the same driver class and differ only in their
                        // WHERE clause.
                        lsSQL += "select trc_rawDriver.id [DeviceId], [trc_Computer].[Id] [ComputerId], [Manufacturer], [Description] [Model], '' [name], [trc_Computer].[Name] [PCName], [PCManufacturer], [PCModel], [LastLoggedInUser], [hasBattery], [OperatingSystem], [ExactOS], [architecture], [LastPingDate], ";
                        lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
                        lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation], ";
                        lsSQL += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawDriver].[computerid] ) [sFriendlyName], ";
                        lsSQL += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawDriver].[computerid] ) [sLogin]  ";
                        lsSQL += "from trc_rawDriver ";
                        lsSQL += "join trc_Computer on trc_rawDriver.ComputerId=trc_Computer.Id ";
                        // A scanner is a driver of the class whose DeviceId or Description matches
                        // any of these patterns. The camera case negates the same condition, so a
                        // driver with non-null DeviceId and Description lands in exactly one of
                        // the two lists.
                        lsSQL += "where (ClassGuid='{6bdd1fc6-810f-11d0-bec7-08002be2092f}' AND ([DeviceId] LIKE 'ROOT\\%' OR [DeviceId] LIKE 'SWD\\DAFWSDPROVIDER\\%' OR [Description] LIKE 'hp lj %' OR [Description] LIKE 'hp office%' OR [Description] LIKE 'hp desk%')) ";                        

                        if (lsComputerId != "")
                            lsSQL += " AND [trc_Computer].[id]='" + lsComputerIdSql + "' ";
                        else
                            lsSQL += " AND [clientid]='" + lsClientIdSql + "' ";

                        lsSQL += "AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";
                        lsSQL += "and trc_Computer.LastPingDate > '" + DateTime.Now.AddDays(-lnHostDeadDays).ToString("yyyy-MM-dd") + "' ";
                        ldt = ldb.GetDataTable(lsSQL, true);
                        lsImage = lsApplicationPath + "/Content/images/scan.svg";
                        break;
                    }
                case "mouse":
                    {
                        string lsSQL = "";
                        // Mouse, keyboard, display and audio share this query shape. Only the
                        // driver class GUID and the default image differ between them.
                        lsSQL += "select trc_rawDriver.id [DeviceId], [trc_Computer].[Id] [ComputerId], [Manufacturer], [Description] [Model], '' [name], [trc_Computer].[Name] [PCName], [PCManufacturer], [PCModel], [LastLoggedInUser], [hasBattery], [OperatingSystem], [ExactOS], [architecture], [LastPingDate], ";
                        lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
                        lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation], ";
                        lsSQL += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawDriver].[computerid] ) [sFriendlyName], ";
                        lsSQL += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawDriver].[computerid] ) [sLogin]  ";
                        lsSQL += "from trc_rawDriver ";
                        lsSQL += "join trc_Computer on trc_rawDriver.ComputerId=trc_Computer.Id ";
                        lsSQL += "where ClassGuid='{4D36E96F-E325-11CE-BFC1-08002BE10318}' ";                        

                        if (lsComputerId != "")
                            lsSQL += " AND [trc_Computer].[id]='" + lsComputerIdSql + "' ";
                        else
                            lsSQL += " AND [clientid]='" + lsClientIdSql + "' ";

                        lsSQL += "AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";
                        lsSQL += "and trc_Computer.LastPingDate > '" + DateTime.Now.AddDays(-lnHostDeadDays).ToString("yyyy-MM-dd") + "' ";
                        ldt = ldb.GetDataTable(lsSQL, true);
                        lsImage = lsApplicationPath + "/Content/images/mouse.svg";
                        break;
                    }
                case "keyboard":
                    {
                        string lsSQL = "";
                        lsSQL += "select trc_rawDriver.id [DeviceId], [trc_Computer].[Id] [ComputerId], [Manufacturer], [Description] [Model], '' [name], [trc_Computer].[Name] [PCName], [PCManufacturer], [PCModel], [LastLoggedInUser], [hasBattery], [OperatingSystem], [ExactOS], [architecture], [LastPingDate], ";
                        lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
                        lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation], ";
                        lsSQL += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawDriver].[computerid] ) [sFriendlyName], ";
                        lsSQL += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawDriver].[computerid] ) [sLogin]  ";
                        lsSQL += "from trc_rawDriver ";
                        lsSQL += "join trc_Computer on trc_rawDriver.ComputerId=trc_Computer.Id ";
                        lsSQL += "where ClassGuid='{4D36E96B-E325-11CE-BFC1-08002BE10318}' ";                        

                        if (lsComputerId != "")
                            lsSQL += " AND [trc_Computer].[id]='" + lsComputerIdSql + "' ";
                        else
                            lsSQL += " AND [clientid]='" + lsClientIdSql + "' ";

                        lsSQL += "AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";
                        lsSQL += "and trc_Computer.LastPingDate > '" + DateTime.Now.AddDays(-lnHostDeadDays).ToString("yyyy-MM-dd") + "' ";
                        ldt = ldb.GetDataTable(lsSQL, true);
                        lsImage = lsApplicationPath + "/Content/images/keyboard.svg";
                        break;
                    }                
                case "display":
                    {
                        string lsSQL = "";
                        lsSQL += "select trc_rawDriver.id [DeviceId], [trc_Computer].[Id] [ComputerId], [Manufacturer], [Description] [Model], '' [name], [trc_Computer].[Name] [PCName], [PCManufacturer], [PCModel], [LastLoggedInUser], [hasBattery], [OperatingSystem], [ExactOS], [architecture], [LastPingDate], ";
                        lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
                        lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation], ";
                        lsSQL += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawDriver].[computerid] ) [sFriendlyName], ";
                        lsSQL += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawDriver].[computerid] ) [sLogin]  ";
                        lsSQL += "from trc_rawDriver ";
                        lsSQL += "join trc_Computer on trc_rawDriver.ComputerId=trc_Computer.Id ";
                        lsSQL += "where ClassGuid='{4D36E968-E325-11CE-BFC1-08002BE10318}' ";
                                                
                        if (lsComputerId != "")
                            lsSQL += " AND [trc_Computer].[id]='" + lsComputerIdSql + "' ";
                        else
                            lsSQL += " AND [clientid]='" + lsClientIdSql + "' ";

                        lsSQL += "AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";
                        lsSQL += "and trc_Computer.LastPingDate > '" + DateTime.Now.AddDays(-lnHostDeadDays).ToString("yyyy-MM-dd") + "' ";
                        ldt = ldb.GetDataTable(lsSQL, true);
                        lsImage = lsApplicationPath + "/Content/images/display.svg";
                        break;
                    }                
                case "audio":
                    {
                        string lsSQL = "";
                        lsSQL += "select trc_rawDriver.id [DeviceId], [trc_Computer].[Id] [ComputerId], [Manufacturer], [Description] [Model], '' [name], [trc_Computer].[Name] [PCName], [PCManufacturer], [PCModel], [LastLoggedInUser], [hasBattery], [OperatingSystem], [ExactOS], [architecture], [LastPingDate], ";
                        lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
                        lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation], ";
                        lsSQL += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawDriver].[computerid] ) [sFriendlyName], ";
                        lsSQL += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawDriver].[computerid] ) [sLogin]  ";
                        lsSQL += "from trc_rawDriver ";
                        lsSQL += "join trc_Computer on trc_rawDriver.ComputerId=trc_Computer.Id ";
                        lsSQL += "where ClassGuid='{4d36e96c-e325-11ce-bfc1-08002be10318}' ";
                        
                        if (lsComputerId != "")
                            lsSQL += " AND [trc_Computer].[id]='" + lsComputerIdSql + "' ";
                        else
                            lsSQL += " AND [clientid]='" + lsClientIdSql + "' ";

                        lsSQL += "AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";
                        lsSQL += "and trc_Computer.LastPingDate > '" + DateTime.Now.AddDays(-lnHostDeadDays).ToString("yyyy-MM-dd") + "' ";
                        ldt = ldb.GetDataTable(lsSQL, true);
                        lsImage = lsApplicationPath + "/Content/images/audio.svg";
                        break;
                    }                
                case "camera":
                    {
                        string lsSQL = "";
                        lsSQL += "select trc_rawDriver.id [DeviceId], [trc_Computer].[Id] [ComputerId], [Manufacturer], [Description] [Model], '' [name], [trc_Computer].[Name] [PCName], [PCManufacturer], [PCModel], [LastLoggedInUser], [hasBattery], [OperatingSystem], [ExactOS], [architecture], [LastPingDate], ";
                        lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
                        lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation], ";
                        lsSQL += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawDriver].[computerid] ) [sFriendlyName], ";
                        lsSQL += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawDriver].[computerid] ) [sLogin]  ";
                        lsSQL += "from trc_rawDriver ";
                        lsSQL += "join trc_Computer on trc_rawDriver.ComputerId=trc_Computer.Id ";
                        // This is the exact negation of the scanner condition, so this class's
                        // drivers not taken as scanners are listed here.
                        lsSQL += "where (ClassGuid='{6bdd1fc6-810f-11d0-bec7-08002be2092f}' AND NOT ([DeviceId] LIKE 'ROOT\\%' OR [DeviceId] LIKE 'SWD\\DAFWSDPROVIDER\\%' OR [Description] LIKE 'hp lj %' OR [Description] LIKE 'hp office%' OR [Description] LIKE 'hp desk%' )) ";
                     
                        if (lsComputerId != "")
                            lsSQL += " AND [trc_Computer].[id]='" + lsComputerIdSql + "' ";
                        else
                            lsSQL += " AND [clientid]='" + lsClientIdSql + "' ";

                        lsSQL += "AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";
                        lsSQL += "and trc_Computer.LastPingDate > '" + DateTime.Now.AddDays(-lnHostDeadDays).ToString("yyyy-MM-dd") + "' ";
                        ldt = ldb.GetDataTable(lsSQL, true);
                        lsImage = lsApplicationPath + "/Content/images/camera.svg";
                        break;
                    }                
                case "router":
                    {
                        string lsSQL = "";
                        // Router produces one row per gateway. The gateway address doubles as
                        // description, model, name and IPAddress, and each MIN is computed
                        // separately, so the PC columns may come from different computers.
                        lsSQL += "select min(pe_NetworkInterfaceIpAddress.id) [DeviceId], min([trc_Computer].[Id]) [ComputerId], 'Microsoft' [Manufacturer], min(pe_NetworkInterfaceIpAddress.GateWay) [Description], min(pe_NetworkInterfaceIpAddress.GateWay) [Model], min(pe_NetworkInterfaceIpAddress.GateWay) [name], min(pe_NetworkInterfaceIpAddress.GateWay) [IPAddress], min([trc_Computer].[Name]) [PCName], min([PCManufacturer]) [PCManufacturer] , Min([PCModel]) [PCModel],  Min([LastLoggedInUser]) [LastLoggedInUser], min(Convert(nvarchar, [hasBattery])) [hasBattery], min([OperatingSystem]) [OperatingSystem], min([architecture]) [architecture], min([LastPingDate]) [LastPingDate], ";
                        // Size counts every IP address row with this gateway across the whole
                        // client. It has no deleted or ping-date condition and does not depend on
                        // lsComputerId.
                        lsSQL += " (select count(*) from pe_NetworkInterfaceIpAddress sub join pe_NetworkInterface [subinterface] on [subinterface].Id=sub.NetworkInterfaceId join trc_Computer [subcomputer] on [subcomputer].Id=subinterface.ComputerId where sub.GateWay=pe_NetworkInterfaceIpAddress.GateWay and clientid='" + lsClientIdSql + "') [Size] ";
                        lsSQL += "from trc_computer ";
                        lsSQL += "join pe_NetworkInterface on trc_Computer.Id=pe_NetworkInterface.ComputerId ";
                        lsSQL += "join pe_NetworkInterfaceIpAddress on pe_NetworkInterfaceIpAddress.NetworkInterfaceId=pe_NetworkInterface.Id ";
                        // Only ethernet interfaces with a gateway are considered.
                        lsSQL += "where GateWay is not null and type='ethernet' ";                        
                        lsSQL += " AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";
                        lsSQL += " and trc_Computer.LastPingDate > '" + DateTime.Now.AddDays(-lnHostDeadDays).ToString("yyyy-MM-dd") + "' ";

                        if (lsComputerId != "")
                            lsSQL += " AND [trc_Computer].[id]='" + lsComputerIdSql + "' ";
                        else
                            lsSQL += " AND [clientid]='" + lsClientIdSql + "' ";

                        // In client mode a gateway needs more than 3 rows, so 4 are enough to keep
                        // it. For a single computer every gateway is kept.
                        lsSQL += "group by GateWay ";
                        if (lsComputerId == "")
                            lsSQL += " having count(*)>3 ";

                        WelraNex.ClueLog.log(lsSQL, WelraNex.ClueLogLevel._2_INFO, "", "", false);

                        // The SQL and the row count are logged around the query, at info level.
                        ldt = ldb.GetDataTable(lsSQL, true);
                        WelraNex.ClueLog.log(ldt.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO, "", "", false);

                        lsImage = lsApplicationPath + "/Content/images/router.svg";
                        break;
                    }
            }
            #endregion
            
            // Each source row becomes one report row. Reads that only some cases supply are
            // wrapped in try blocks, because a missing column throws and leaves the target DBNull.
            foreach (DataRow ldrSource in ldt.Rows)
            {
                DataRow ldrNew = ldtReport.NewRow();
                try
                {
                    ldrNew["computerid"] = ldrSource["computerid"].ToString();
                }
                catch
                {
                }
                try
                {
                    // profiletitle exists only in the computer-type query, so the profile column
                    // stays empty for every other case.
                    ldrNew["profile"] = ldrSource["profiletitle"].ToString();
                }
                catch
                {
                }
                try
                {
                    ldrNew["pcname"] = ldrSource["pcname"].ToString();
                }
                catch
                {
                }
                try
                {
                    // clientid is always the caller's lsClientId, even when a single computer was
                    // requested.
                    ldrNew["clientid"] = lsClientId;
                }
                catch
                {
                }
                try
                {
                    // The owner is built from the last logged-in user, login and friendly name.
                    // The printer, router and WLAN client-mode results lack sLogin, so the read
                    // throws and pcowner stays empty for them.
                    ldrNew["pcowner"] = ls.GetPCOwner(ldrSource["LastLoggedInUser"].ToString(), ldrSource["sLogin"].ToString(), ldrSource["sFriendlyName"].ToString(), lsApplicationPath, true);
                }
                catch
                {
                }
                string lbType = "";                
                try
                {
                    lbType = ldrSource["type"].ToString();
                }
                catch
                {
                }
                // A per-row type exists for the computer and printer cases. Every other case falls
                // back to the requested hardware type as passed.
                if(lbType=="")
                {
                    ldrNew["type"] = lsHardwareType;
                }
                else
                {
                    ldrNew["type"] = lbType;
                }

                // These two calls have no try. Every case's query selects PCManufacturer and
                // PCModel, and a DBNull value, as on Graph rows, turns into "".
                ldrNew["pcmanufacturer"] = clsString.FlattenManufacturer(ldrSource["pcmanufacturer"].ToString());
                ldrNew["pcmodel"] = clsString.FlattenProduct(ldrSource["pcmodel"].ToString());

                try
                {
                    // The PC type is computed from the flattened PC manufacturer and model. For
                    // the printer, router and WLAN client-mode results, which have no hastouch
                    // column, it throws and pctype stays empty.
                    ldrNew["pctype"] = clsString.GetPCTypeFromPC(ldrSource["hasbattery"].ToString(), ldrNew["pcmanufacturer"].ToString(), ldrNew["pcmodel"].ToString(), ldrSource["name"].ToString(), ldrSource["operatingsystem"].ToString(), ldrSource["hastouch"].ToString(),ldrSource["isworkstation"].ToString());
                }
                catch
                {
                }

                // Every case's result has a DeviceId column, so this assignment needs no try.
                ldrNew["deviceid"] = ldrSource["deviceid"].ToString();                                
                try
                {
                    // Only the printer and router results carry an ipaddress column.
                    ldrNew["ipaddress"] = ldrSource["ipaddress"].ToString();
                }
                catch
                {
                }
                                
                // This switch compares the raw lsHardwareType case-sensitively, so a caller
                // passing "CPU" gets the default branch here.
                switch(lsHardwareType)
                {
                    case "cpu":
                        //manufacturer    Intel
                        //model AMD Ryzen 9 3900X 12-Core Processor 
                        //year ryzen9 3900x - 2019
                        ldrNew["Manufacturer"] = "Intel";
                        if (ldrSource["processorname"].ToString().ToLower().Contains("amd"))
                            ldrNew["manufacturer"] = "AMD";

                        // The CPU branch sets only manufacturer and model. name, size and year are
                        // left unset for CPU rows.
                        ldrNew["model"] = clsString.FlattenCPUName(ldrSource["processorname"].ToString());
                        break;
                    case "monitor":
                        //manufacturer    SAM
                        ldrNew["Manufacturer"] = clsString.FlattenEDIDManufacturer(ldrSource["ManufacturerId"].ToString());
                        //model   SyncMaster
                        ldrNew["model"] = clsString.FlattenEDIDModel(ldrSource["ManufacturerId"].ToString(),ldrSource["Descriptor3"].ToString(), ldrSource["Descriptor4"].ToString());
                        //resolution  1920x1080
                        ldrNew["resolution"] = ldrSource["width"].ToString() + "x" + ldrSource["height"].ToString();
                        //size    51cm x 29cm                        
                        ldrNew["size"] = ldrSource["PhysicalWidth"].ToString() + "cm x " + ldrSource["PhysicalHeight"].ToString() + "cm";
                        //zoll    23
                        ldrNew["zoll"] = clsString.GetZollFromSize(ldrNew["size"].ToString());
                        // The year is copied unchanged from the EDID row.
                        ldrNew["year"] = ldrSource["year"].ToString();
                        ldrNew["type"] = "monitor";
                        // This defaults to false and is set to true below when
                        // FlattenEDIDIsExternal returns the text "internal".
                        ldrNew["internal"] = false;

                        // to identify "additional" monitors
                        WelraNex.ClueLog.log("flattenedid: [" + ldrSource["ManufacturerId"].ToString() + "],[" + ldrNew["pcmanufacturer"].ToString() + "],[" + ldrNew["pcmodel"].ToString() + "],[" + ldrNew["pctype"].ToString() + "],[" + ldt.Select("computerid='"+ ldrSource["computerid"].ToString() + "'").Length.ToString() + "],[" + ldrSource["Descriptor3"].ToString().Trim() + "],[" + ldrSource["Descriptor4"].ToString().Trim() + "],[" + ldrSource["PhysicalWidth"].ToString() + "],[" + ldrSource["PhysicalHeight"].ToString(), WelraNex.ClueLogLevel._2_INFO, "", "", false);
                        // The same call is evaluated twice, once for the log and once for the
                        // test. It receives the number of monitor rows for this computer, e.g. 2
                        // for a computer with two EDID records.
                        WelraNex.ClueLog.log("flattenedid: " + clsString.FlattenEDIDIsExternal(ldrSource["ManufacturerId"].ToString(), ldrNew["pcmanufacturer"].ToString(), ldrNew["pcmodel"].ToString(), ldrNew["pctype"].ToString(), ldt.Select("computerid='" + ldrSource["computerid"].ToString() + "'").Length, ldrSource["Descriptor3"].ToString().Trim(), ldrSource["Descriptor4"].ToString().Trim(), ldrSource["PhysicalWidth"].ToString(), ldrSource["PhysicalHeight"].ToString()), WelraNex.ClueLogLevel._2_INFO, "", "", false);
                        if(clsString.FlattenEDIDIsExternal(ldrSource["ManufacturerId"].ToString(), ldrNew["pcmanufacturer"].ToString(), ldrNew["pcmodel"].ToString(), ldrNew["pctype"].ToString(), ldt.Select("computerid='" + ldrSource["computerid"].ToString() + "'").Length, ldrSource["Descriptor3"].ToString().Trim(), ldrSource["Descriptor4"].ToString().Trim(), ldrSource["PhysicalWidth"].ToString(), ldrSource["PhysicalHeight"].ToString())== "internal")
                        {
                            ldrNew["internal"] = true;
                        }
                        break;
                    case "wlan":
                        // WLAN values are copied raw, with no flattening. Which meaning size and
                        // zoll carry depends on the mode described in the WLAN case.
                        ldrNew["Manufacturer"] = ldrSource["Manufacturer"].ToString();
                        ldrNew["model"] = ldrSource["model"].ToString();
                        ldrNew["name"] = ldrSource["name"].ToString();
                        ldrNew["size"] = ldrSource["size"].ToString();
                        ldrNew["zoll"] = ldrSource["zoll"].ToString();
                        // type and internal are fixed here, but internal is overwritten by the
                        // FlattenIsInternal step after this switch.
                        ldrNew["type"] = "wlan";
                        ldrNew["internal"] = false;                        
                        break;
                    default:
                        // This is the default path for all remaining cases. Each field has its own
                        // try because size exists only in memory, hdd and router, year only in
                        // computer and cpu, and internal only in hdd.
                        try
                        {
                            // The manufacturer and model are normalised by FlattenManufacturer and
                            // FlattenProduct before they feed the deduplication key.
                            ldrNew["manufacturer"] = clsString.FlattenManufacturer(ldrSource["Manufacturer"].ToString());
                        }
                        catch
                        {
                        }
                        try
                        {
                            ldrNew["name"] = ldrSource["name"].ToString();
                        }
                        catch
                        {
                        }
                        try
                        {
                            ldrNew["model"] = clsString.FlattenProduct(ldrSource["model"].ToString());
                        }
                        catch
                        {
                        }
                        try
                        {
                            ldrNew["size"] = ldrSource["size"].ToString();
                        }
                        catch
                        {
                        }
                        try
                        {
                            ldrNew["year"] = ldrSource["year"].ToString();
                        }
                        catch
                        {
                        }
                        try
                        {
                            // The value is copied as an object, so the hdd boolean from
                            // FlattenHDDIsInternal passes through unchanged.
                            ldrNew["internal"] = ldrSource["internal"];
                        }
                        catch
                        {
                        }                        
                        break;
                }
                string lsCoalescedImage = "";
                try
                {
                    lsCoalescedImage = ldrSource["image"].ToString();
                }
                catch
                {
                }
                // A row's own image wins over the case default. Example: a printer row keeps its
                // GetImageForPrinter result, and a mouse row, with no image column, gets
                // mouse.svg.
                if (lsCoalescedImage=="")
                {
                    ldrNew["image"] = lsImage;
                }
                else
                {
                    ldrNew["image"] = lsCoalescedImage;
                }

                // Monitor and hdd keep the internal flag decided earlier. Every other case is
                // reset to false and then set from FlattenIsInternal, which overrides the WLAN
                // false and any copied value.
                if (lsHardwareType != "monitor" && lsHardwareType != "hdd")
                {
                    ldrNew["internal"] = false;
                    if (clsString.FlattenIsInternal(lsHardwareType, ldrNew["manufacturer"].ToString(), ldrNew["model"].ToString(), ldrNew["PCManufacturer"].ToString(), ldrNew["PCModel"].ToString())) ldrNew["internal"] = true;
                }
                // Every case gets a virtual flag from the same four device and PC values.
                ldrNew["virtual"] = false;
                if (clsString.FlattenIsVirtual(lsHardwareType, ldrNew["manufacturer"].ToString(), ldrNew["model"].ToString(), ldrNew["PCManufacturer"].ToString(), ldrNew["PCModel"].ToString())) ldrNew["virtual"] = true;

                // A keyboard on a notebook or tablet counts as internal when it is that computer's
                // only keyboard row in the working table. This runs after FlattenIsInternal, so it
                // can only turn internal on: one row becomes internal, and with two rows both keep
                // the earlier result.
                if (lsHardwareType == "keyboard")
                {
                    try
                    {
                        if (ldrNew["pctype"].ToString() == "notebook" || ldrNew["pctype"].ToString()=="tablet")
                        {
                            if (ldt.Select("computerid='" + ldrSource["computerid"].ToString() + "'").Length <= 1)
                            {
                                ldrNew["internal"] = true;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                    
                ldtReport.Rows.Add(ldrNew);
            }
            // The clsString instance is not used after the mapping loop.
            ls = null;

            // Deduplication keeps the first row for each combination of computer id, manufacturer
            // and model. The sort by manufacturer and then model sets the row order of the result.
            DataTable dtReportUnique = ldtReport.Clone();
            foreach (DataRow ldr in ldtReport.Copy().Select("", "manufacturer ASC, model ASC"))
            {
                try
                {
                    // to not have duplicates from computerid per host - only one spec per computer for the device
                    if (dtReportUnique.Select("computerid='" + ldr["computerid"].ToString() + "' AND [manufacturer]='" + ldr["manufacturer"].ToString() + "' AND  [model]='" + ldr["Model"].ToString() + "'").Length == 0)
                    {
                        DataRow ldrNew = dtReportUnique.NewRow();
                        foreach (DataColumn ldc in ldtReport.Columns)
                        {
                            ldrNew[ldc.ColumnName] = ldr[ldc.ColumnName];
                        }
                        dtReportUnique.Rows.Add(ldrNew);
                    }
                }
                catch
                {
                }
            }
            // The deduplicated table is the result when no grouping is requested.
            DataTable dtReturnTable = dtReportUnique.Copy();
            // The grouping column is logged before any grouping starts.
            WelraNex.ClueLog.log("grouped by is " + lsGroupedBy, WelraNex.ClueLogLevel._2_INFO, "", "", false);

            // add counts to the datatable while grouping it
            if (lsGroupedBy != "")
            {
                // Grouping starts from an empty copy of the columns. Example: with lsGroupedBy
                // "model" and five rows of model X, one row with count 5 results, keeping the
                // first row's computer id and other columns.
                dtReturnTable = dtReportUnique.Clone();

                foreach (DataRow ldrSupply in dtReportUnique.Rows)
                {
                    try
                    {
                        WelraNex.ClueLog.log("select is " + lsGroupedBy + "='" + ldrSupply[lsGroupedBy].ToString() + "'", WelraNex.ClueLogLevel._2_INFO, "", "", false);
                        // lsGroupedBy must name a report column; otherwise the indexer throws, the
                        // error is logged, and the row is skipped. Values are quoted into the
                        // filter, so a single quote in a value fails the same way.
                        DataRow[] ldrReturnTableSelect = dtReturnTable.Select(lsGroupedBy + "='" + ldrSupply[lsGroupedBy].ToString() + "'");
                        if (ldrReturnTableSelect.Length == 0)
                        {
                            DataRow ldrNew = dtReturnTable.NewRow();
                            foreach (DataColumn ldc in dtReturnTable.Columns)
                            {
                                ldrNew[ldc.ColumnName] = ldrSupply[ldc.ColumnName];
                            }
                            // The first row seen for a value becomes the group's representative
                            // and starts its count at 1.
                            ldrNew["count"] = 1;
                            dtReturnTable.Rows.Add(ldrNew);
                        }
                        else
                        {
                            WelraNex.ClueLog.log("found select (" + ldrReturnTableSelect.Length.ToString() + ")", WelraNex.ClueLogLevel._2_INFO, "", "", false);
                            try
                            {
                                // A later row with the same value only raises the representative's
                                // count by one. Its own columns are discarded.
                                ldrReturnTableSelect[0]["count"] = Convert.ToInt32(ldrReturnTableSelect[0]["count"]) + 1;
                                WelraNex.ClueLog.log("now returntablerow has " + ldrReturnTableSelect[0]["count"].ToString(), WelraNex.ClueLogLevel._2_INFO, "", "", false);
                                // This commits the count change on the whole return table. A
                                // failure is logged and leaves the count unchanged.
                                dtReturnTable.AcceptChanges();
                            }
                            catch (Exception ex)
                            {
                                WelraNex.ClueLog.log(ex.Message, WelraNex.ClueLogLevel._2_INFO, "", "", false);
                            }
                        }
                    }
                    catch (Exception exGroup)
                    {
                        WelraNex.ClueLog.log("error grouping hardware " + exGroup.Message, WelraNex.ClueLogLevel._2_INFO, "", "", false);
                    }
                }
            }
            else
            {
                // Without grouping, every deduplicated row counts as 1.
                foreach (DataRow ldr in dtReturnTable.Rows)
                    ldr["count"] = 1;
            }
                                 
            // The shared connection is marked disconnected once all queries are done.
            ldb.Connected = false;
            ldb = null;

            // The caller receives either the grouped table or the ungrouped deduplicated copy.
            return dtReturnTable;
        }
    }
}
