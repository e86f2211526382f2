/*
 * Builds one flat hardware inventory table for a single computer. Each row carries a "type" tag
 * such as computer, pctype, os, bios, cpu, memory, monitor, printer or router. The computer's
 * client id, its tenant setting and its main record are looked up first. If the database has no
 * record for the computer but the client has a tenant value, a reduced inventory is built from the
 * managed-device list that clsMSGraphAPI returns. Otherwise the inventory is assembled from the
 * stored computer record, raw WMI rows and one GetTracesHardware call per device category, always
 * in the same order. Every row then gets a manufacturer image name before the table is returned.
 */
using WelraNex;
using System;
using System.Data;
using System.Linq;

namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// Sets up ClueLog to write debug-level output to report.log under the %TEMP% path, without
        /// using the string argument. GetAllLocalHardware creates a second instance through this
        /// constructor, so ClueLog.config runs again on that call.
        /// </summary>
        public clsReport(string lsLog4NetConfigFile)
        {
            ClueLog.config("%TEMP%\\report.log", ClueLogLevel._1_DEBUG);
        }


        /// <summary>
        /// Returns one row per detected component of lsComputerId. lsClientId may be passed empty,
        /// in which case it is taken from the trc_computer record. The two path arguments are only
        /// forwarded to the Graph cache path and to GetTracesHardware. Row ids are regenerated with
        /// Guid.NewGuid on every call, so they cannot be used to match rows between two calls.
        /// </summary>
        public DataTable GetAllLocalHardware(string lsComputerId, string lsClientId, string lsConnectionString, string lsApplicationPath, string lsServerMapPath)
        {
            // The result schema is shared by every row type. A given type fills only the columns
            // it needs and leaves the rest as DBNull. For example, size, zoll and resolution are
            // filled by the hdd, monitor, wlan and router rows, and IPAddress only by printer,
            // wlan and router rows.
            DataTable ldt = new DataTable();
            ldt.Columns.Add("id", typeof(Guid));
            ldt.Columns.Add("manufacturer", typeof(string));
            ldt.Columns.Add("manufacturerimage", typeof(string));
            ldt.Columns.Add("model", typeof(string));
            ldt.Columns.Add("name", typeof(string));
            ldt.Columns.Add("type", typeof(string));
            ldt.Columns.Add("year", typeof(string));
            ldt.Columns.Add("resolution", typeof(string));
            ldt.Columns.Add("size", typeof(string));
            ldt.Columns.Add("zoll", typeof(string));
            ldt.Columns.Add("internal", typeof(bool));
            ldt.Columns.Add("virtual", typeof(bool));
            ldt.Columns.Add("IPAddress", typeof(string));

            // A single clsDB connection serves all direct queries in this method. It is closed
            // near the end, after the last GetTracesHardware call, which receives only the
            // connection string and not this object.
            clsDB ldbT = new clsDB("");
            ldbT.ConnectionString = lsConnectionString;
            ldbT.TimeOut = 1800;
            ldbT.Connected = true;

            string lsPCName = "";
            // The client id is looked up only when the caller leaves it empty. If several rows
            // match, the last one wins. If no computer row exists, lsClientId stays "", and the
            // tenant and hostdeaddays lookups below then run against an empty client id.
            if(lsClientId=="")
            {
                foreach (DataRow ldrTemp in ldbT.GetDataTable("select * from trc_computer where id='" + EscapeSqlLiteral(lsComputerId) + "'", true).Rows)
                {
                    lsClientId = ldrTemp["clientid"].ToString();
                    lsPCName = ldrTemp["name"].ToString();
                }
            }
                        
            string lsTenant = "";
            // The general settings of the client are loaded and filtered in memory with
            // DataTable.Select for the 'IntuneTenant' entry. If several entries exist, the last
            // one wins. A non-empty tenant is the only thing that enables the Graph branch further
            // down.
            foreach (DataRow ldr in ldbT.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + EscapeSqlLiteral(lsClientId) + "'", true).Select("sname='IntuneTenant'"))
            {
                lsTenant = ldr["svalue"].ToString();
            }
            // Falls back to "60" when the client has no hostdeaddays entry in cus_General.
            // Otherwise the value of the last matching row is kept as a string.
            string lsHostDeadDays = "60";
            foreach (DataRow ldr in ldbT.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + EscapeSqlLiteral(lsClientId) + "' AND [sName]='hostdeaddays'", true).Rows)
            {
                lsHostDeadDays = ldr["sValue"].ToString();
            }

            ClueLog.log("GetAllLocalHardware clientid: "+ lsClientId);
            ClueLog.log("GetAllLocalHardware tenant: " + lsTenant);
            // This second report instance is used only for its GetTracesHardware calls in the
            // database branch. Building it re-runs the ClueLog configuration in the constructor.
            clsReport ldM = new clsReport("");
            string lsSQL = "select *, ";
            // Each scalar subquery adds one derived column to the computer row. wirelessstate and
            // profile_id take the first matching value, and the columns are DBNull when nothing
            // matches.
            lsSQL += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[Id]=[trc_ComputerMeta].[Computerid] AND [Name]='wirelessstate') [wirelessstate], ";
            lsSQL += "(select top(1) [profile_id] from pe_schedule where host_id=trc_Computer.id) [profile_id], ";
            // hasTouch holds the id of the first driver of the given class GUID whose DeviceId
            // matches none of the excluded patterns. When no driver qualifies it is DBNull, which
            // turns into "" when passed on as a string.
            lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
            // isWorkStation is a count, not a flag. For example, three WMI rows with a 'pci\ven_'
            // value1 and a non-empty value0 give "3", and none give "0". GetPCTypeFromPC receives
            // this count as a string.
            lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";
            lsSQL += "from trc_computer ";
            // The LEFT JOIN keeps the computer row even when it has no session. The subquery picks
            // at most one connected, active or busy session with a non-empty user name, so the
            // join cannot multiply the computer row.
            lsSQL += "LEFT JOIN trc_rawTerminalSession ON [trc_rawTerminalSession].[Id]=(SELECT TOP(1) [id] from [trc_rawTerminalSession] WHERE ([State]='wtsconnected' or [State]='wtsactive' or [state]='WTSBusy') and UserName<>'' AND [ComputerId]=[trc_Computer].[Id]) ";
            lsSQL += "where trc_Computer.Id='" + EscapeSqlLiteral(lsComputerId) + "' ";


            string lsPCType = "", lsVersion = "", lsYear = "", lsManufacturer = "", lsModel = "";
            // The processor WMI rows are loaded before the branch is chosen, but only the database
            // branch reads them.
            DataTable ldtCPU = ldbT.GetDataTable("select * from trc_rawWMI where WMIConfigId='4CF7A47D-0F42-4091-A7F7-B58A5BC2EC69' AND [computerid]='" + EscapeSqlLiteral(lsComputerId) + "'", true);

            clsString ldS = new clsString();
            DataTable ldtAll = ldbT.GetDataTable(lsSQL, true);
            // An empty result means the computer id is unknown to trc_computer. Only then can the
            // managed-device list stand in for the inventory. Without a tenant, the method returns
            // an empty table, and the image loop at the end has nothing to do.
            if (ldtAll.Rows.Count == 0)
            {
                if (lsTenant != "")
                {
                    clsMSGraphAPI ldG = new clsMSGraphAPI();
                    // The tokens are fetched before getManagedDevices is called, and their cache
                    // lives in a per-client graphcache folder under lsServerMapPath. The folder
                    // name is built from lsClientId, so an empty client id gives a path ending in
                    // "clients\\graphcache".
                    ldG.getAccessTokens(lsTenant, lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", false);

                    DataTable ldtMDM = ldG.getManagedDevices(false, false);

                    ClueLog.log("getalllocalhardware graphapi has " + ldtMDM.Rows.Count);
                    // Only managed devices whose id equals the requested computer id are used. The
                    // rows from the loop body are appended for each match, so two matching devices
                    // would add two complete sets.
                    foreach (DataRow ldrMDM in ldtMDM.Select("id='" + lsComputerId + "'"))
                    {
                        lsPCName = "";
                        // deviceName is read inside a try so that a failing read leaves lsPCName
                        // as "" instead of aborting. The computer row further down still reads the
                        // same column without protection.
                        try
                        {
                            lsPCName = ldrMDM["deviceName"].ToString();
                        }
                        catch
                        {
                        }
                        // There is no battery, touch or workstation data from this source. The
                        // first argument is a fixed "false" and the last two are empty strings, so
                        // the type is derived from manufacturer, model, name and operating system
                        // alone.
                        lsPCType = clsString.GetPCTypeFromPC("false", ldrMDM["manufacturer"].ToString(), ldrMDM["model"].ToString(), lsPCName, ldrMDM["operatingSystem"].ToString(), "", "");
                        lsVersion = clsString.GetImageForPC(lsPCType);
                        lsManufacturer = clsString.FlattenManufacturer(ldrMDM["manufacturer"].ToString());
                        lsModel = clsString.FlattenProduct(ldrMDM["model"].ToString());
                        // These name checks run after the type and flattened names are computed
                        // and override them. For example, a device named "Sales-iPad" ends with
                        // type "ipad", model "iPad" and the fixed manufacturer string set below. A
                        // name containing both words ends as the iPad values, because that check
                        // runs second.
                        if(lsPCName.ToLower().Contains("iphone"))
                        {
                            lsManufacturer = "Apple";
                            lsModel = "iPhone";
                            lsPCType = "iphone";
                        }
                        if (lsPCName.ToLower().Contains("ipad"))
                        {
                            lsManufacturer = "Apple";
                            lsModel = "iPad";
                            lsPCType = "ipad";
                        }
                        string lsOSMan = "";
                        string lsOSMod = "";
                        // The OS row here puts the build-derived version in manufacturer and
                        // operatingSystem plus skufamily in model. The database branch uses the
                        // same manufacturer and model layout for its os row.
                        lsOSMod = ldrMDM["operatingSystem"].ToString() + " " + ldrMDM["skufamily"].ToString();
                        lsOSMan = clsString.GetWindowsVersionFromBuild("10", ldrMDM["osVersion"].ToString());
                        string lsBiosMan = "";
                        // The serial number from the managed device becomes the model of the bios
                        // row. The bios manufacturer and year are left as empty strings because
                        // this source supplies neither.
                        string lsBiosMod = ldrMDM["serialNumber"].ToString();
                        string lsBiosVer = "";
                        // A year is derived only for devices whose flattened manufacturer is
                        // "apple" (compared case-insensitively), using the serial number. For
                        // every other device, lsYear keeps its initial "" and the computer row's
                        // year stays empty.
                        if (lsManufacturer.ToLower() == "apple")
                        {
                            lsYear = clsString.GetMacYear(lsBiosMod);
                        }
                        DataRow ldrTR;
                        ldrTR = ldt.NewRow();
                        // The computer row in this branch takes its name from the Graph device and
                        // is marked external. Its virtual column is not set and stays DBNull.
                        ldrTR["id"] = Guid.NewGuid().ToString();
                        ldrTR["manufacturer"] = lsManufacturer;
                        ldrTR["model"] = lsModel;
                        ldrTR["name"] = ldrMDM["devicename"].ToString();
                        ldrTR["type"] = "computer";
                        ldrTR["year"] = lsYear;
                        ldrTR["internal"] = false;
                        ldt.Rows.Add(ldrTR);

                        // The pctype row stores the derived type in manufacturer and the image
                        // chosen for that type in model. The final loop therefore looks up a
                        // manufacturer image for the type string as well.
                        DataRow ldr = ldt.NewRow();
                        ldr["id"] = Guid.NewGuid().ToString();
                        ldr["manufacturer"] = lsPCType;
                        ldr["model"] = lsVersion;
                        ldr["type"] = "pctype";
                        ldr["internal"] = true;
                        ldr["virtual"] = false;
                        ldt.Rows.Add(ldr);

                        ldrTR = ldt.NewRow();
                        ldrTR["id"] = Guid.NewGuid().ToString();
                        ldrTR["manufacturer"] = lsOSMan;
                        ldrTR["model"] = lsOSMod;
                        ldrTR["type"] = "os";
                        ldrTR["virtual"] = false;
                        ldrTR["internal"] = true;
                        ldt.Rows.Add(ldrTR);

                        ldr = ldt.NewRow();
                        ldr["id"] = Guid.NewGuid().ToString();
                        ldr["manufacturer"] = lsBiosMan;
                        ldr["model"] = lsBiosMod;
                        ldr["year"] = lsBiosVer;
                        ldr["type"] = "bios";
                        ldr["virtual"] = false;
                        ldr["internal"] = true;
                        ldt.Rows.Add(ldr);
                        // Only these three type strings get placeholder peripherals. In that case
                        // one "Default" monitor, one mouse and one keyboard row are added, all
                        // marked external and non-virtual. Other types get no peripheral rows from
                        // this source.
                        if (lsPCType=="desktop" || lsPCType== "workstation" || lsPCType== "appledesktop")
                        {
                            ClueLog.log("adding mouse and monitor");
                            ldr = ldt.NewRow();
                            ldr["id"] = Guid.NewGuid().ToString();
                            ldr["manufacturer"] = "Default";
                            ldr["model"] = "Default";
                            ldr["type"] = "monitor";
                            ldr["virtual"] = false;
                            ldr["internal"] = false;
                            ldt.Rows.Add(ldr);

                            ldr = ldt.NewRow();
                            ldr["id"] = Guid.NewGuid().ToString();
                            ldr["manufacturer"] = "Default";
                            ldr["model"] = "Default";
                            ldr["type"] = "mouse";
                            ldr["virtual"] = false;
                            ldr["internal"] = false;
                            ldt.Rows.Add(ldr);

                            ldr = ldt.NewRow();
                            ldr["id"] = Guid.NewGuid().ToString();
                            ldr["manufacturer"] = "Default";
                            ldr["model"] = "Default";
                            ldr["type"] = "keyboard";
                            ldr["virtual"] = false;
                            ldr["internal"] = false;
                            ldt.Rows.Add(ldr);
                        }
                    }
                }
            }
            else
            {
                // The SQL filters on a single id, so this loop normally runs once. Each returned
                // row adds a computer row and a pctype row. The os, bios and category rows below
                // are added only once, after the loop.
                foreach (DataRow ldrTemp in ldtAll.Rows)
                {
                    // Unlike the Graph branch, this path passes the stored battery flag and the
                    // hasTouch and isWorkStation subquery values. GetPCTypeFromPC can therefore
                    // tell touch devices and workstations apart from the rest.
                    lsPCType = clsString.GetPCTypeFromPC(ldrTemp["HasBattery"].ToString(), ldrTemp["PCManufacturer"].ToString(), ldrTemp["PCModel"].ToString(), ldrTemp["name"].ToString(), ldrTemp["OperatingSystem"].ToString(), ldrTemp["hastouch"].ToString(), ldrTemp["isworkstation"].ToString());
                    lsVersion = clsString.GetImageForPC(lsPCType);
                    lsManufacturer = clsString.FlattenManufacturer(ldrTemp["pcmanufacturer"].ToString());
                    lsModel = clsString.FlattenProduct(ldrTemp["pcmodel"].ToString());
                    string lsCPUName = "";
                    // If there are several processor rows, only the last name is kept. The year on
                    // the computer row is derived from that one name through GetProcessorYear.
                    foreach (DataRow ldrCPU in ldtCPU.Rows)
                    {
                        lsCPUName = ldrCPU["name"].ToString();
                    }
                    lsYear = clsString.GetProcessorYear(lsCPUName, "");

                    DataRow ldrTR;
                    ldrTR = ldt.NewRow();
                    ldrTR["id"] = Guid.NewGuid().ToString();
                    ldrTR["manufacturer"] = lsManufacturer;
                    ldrTR["model"] = lsModel;
                    ldrTR["name"] = ldrTemp["name"].ToString();
                    ldrTR["type"] = "computer";
                    ldrTR["year"] = lsYear;
                    ldrTR["internal"] = false;
                    ldt.Rows.Add(ldrTR);

                    DataRow ldr = ldt.NewRow();
                    ldr["id"] = Guid.NewGuid().ToString();
                    ldr["manufacturer"] = lsPCType;
                    ldr["model"] = lsVersion;
                    ldr["type"] = "pctype";
                    ldr["internal"] = true;
                    ldr["virtual"] = false;
                    ldt.Rows.Add(ldr);
                }

                // Reads the operating system WMI rows for this computer, and the last row
                // determines both values. With no rows, an os row is still added, with empty
                // manufacturer and model.
                DataTable ldtOS = ldbT.GetDataTable("select * from trc_rawWMI where WMIConfigId='3cc5269e-1b65-4c1b-9321-b6b310666cd7' and computerid='" + EscapeSqlLiteral(lsComputerId) + "'", true);
                lsVersion = "";
                lsModel = "";
                // The edition comes from the WMI name column and the version from the build number
                // in Value1. They are stored as model and manufacturer, matching the os row layout
                // used in the Graph branch.
                foreach (DataRow ldrOS in ldtOS.Rows)
                {
                    lsModel = clsString.GetWindowsEditionFromWMI(ldrOS["name"].ToString());
                    lsVersion = clsString.GetWindowsVersionFromBuild("10", ldrOS["Value1"].ToString());
                }
                
                DataRow ldrOSRow = ldt.NewRow();
                ldrOSRow["id"] = Guid.NewGuid().ToString();
                ldrOSRow["manufacturer"] = lsVersion;
                ldrOSRow["model"] = lsModel;
                ldrOSRow["type"] = "os";
                ldrOSRow["virtual"] = false;
                ldrOSRow["internal"] = true;
                ldt.Rows.Add(ldrOSRow);

                lsVersion = "";
                lsVersion = "";
                // lsYear is cleared here, so the processor year calculated above is no longer
                // available. From this point on, lsYear holds only the BIOS year.
                lsYear = "";
                foreach (DataRow ldrBios in ldbT.GetDataTable("SELECT * FROM [trc_rawWMI] join cus_trc_WMIConfig on cus_trc_WMIConfig.Id=trc_rawWMI.WMIConfigId where Title0='SMBIOSBIOSVersion' AND trc_rawWMI.[ComputerId]='" + EscapeSqlLiteral(lsComputerId) + "'", true).Rows)
                {
                    lsVersion = clsString.FlattenManufacturer(ldrBios["Value1"].ToString()) + " " + ldrBios["Value0"].ToString();
                    try
                    {
                        // The BIOS year is the first four characters of Value4. For example,
                        // "20190315000000.000000+000" gives "2019". A value shorter than four
                        // characters throws inside Substring, the exception is swallowed, and the
                        // previous lsYear (at first "") is kept.
                        lsYear = ldrBios["Value4"].ToString().Substring(0, 4);
                    }
                    catch
                    {

                    }
                }

                string lsSerial = "";

                // The whole serial number query sits inside the try, so a failure of the query or
                // the column read leaves lsSerial as "" or the last value read. A missing serial
                // then never stops the method.
                try
                {
                    foreach (DataRow ldrBios in ldbT.GetDataTable("SELECT * FROM [trc_rawWMI] join cus_trc_WMIConfig on cus_trc_WMIConfig.Id=trc_rawWMI.WMIConfigId where Title3='SerialNumber' AND trc_rawWMI.[ComputerId]='" + EscapeSqlLiteral(lsComputerId) + "'", true).Rows)
                    {
                        lsSerial = ldrBios["Value3"].ToString().Trim();
                    }
                }
                catch
                {
    
                }

                // Exactly one bios row is added in this branch, even when no BIOS data was found.
                // Its manufacturer is the flattened Value1 followed by a space and the Value0
                // version string, for example "X 1.2.3" when Value1 flattens to "X" and Value0 is
                // "1.2.3".
                DataRow ldrBiosRow = ldt.NewRow();
                ldrBiosRow["id"] = Guid.NewGuid().ToString();
                ldrBiosRow["manufacturer"] = lsVersion;
                ldrBiosRow["model"] = lsSerial;
                ldrBiosRow["year"] = lsYear;
                ldrBiosRow["type"] = "bios";
                ldrBiosRow["virtual"] = false;
                ldrBiosRow["internal"] = true;
                ldt.Rows.Add(ldrBiosRow);

                // hardware
                DataTable ldtHardware = ldM.GetTracesHardware("cpu", lsComputerId, lsClientId, true, "", ldbT.ConnectionString, lsApplicationPath, lsServerMapPath);
                // Each category result is filtered in memory to this computer and, for most
                // categories, to non-virtual entries. Every surviving entry becomes one row tagged
                // with the category name, copying manufacturer and model.
                foreach (DataRow ldrHardware in ldtHardware.Select("ComputerId='" + lsComputerId + "' and virtual='false'"))
                {
                    DataRow ldrTRCPU = ldt.NewRow();
                    ldrTRCPU["id"] = Guid.NewGuid().ToString();
                    ldrTRCPU["manufacturer"] = ldrHardware["manufacturer"].ToString();
                    ldrTRCPU["model"] = ldrHardware["model"].ToString();
                    ldrTRCPU["type"] = "cpu";
                    // CPU rows take lsYear, which at this point holds the BIOS year from the loop
                    // above, or "" if none was found. They do not take the processor year used on
                    // the computer row.
                    ldrTRCPU["year"] = lsYear;
                    ldrTRCPU["virtual"] = false;
                    ldrTRCPU["internal"] = true;
                    ldt.Rows.Add(ldrTRCPU);
                }

                ldtHardware = ldM.GetTracesHardware("memory", lsComputerId, lsClientId, true, "", ldbT.ConnectionString, lsApplicationPath, lsServerMapPath);
                // The memory filter checks only the computer id. Every memory entry is copied and
                // written as non-virtual and internal, whatever its source flags say.
                foreach (DataRow ldrHardware in ldtHardware.Select("ComputerId='" + lsComputerId + "'"))
                {
                    DataRow ldrTRMemory1 = ldt.NewRow();
                    ldrTRMemory1["id"] = Guid.NewGuid().ToString();
                    ldrTRMemory1["manufacturer"] = ldrHardware["manufacturer"].ToString();
                    ldrTRMemory1["model"] = ldrHardware["model"].ToString();
                    ldrTRMemory1["type"] = "memory";
                    ldrTRMemory1["virtual"] = false;
                    ldrTRMemory1["internal"] = true;
                    ldt.Rows.Add(ldrTRMemory1);
                }

                ldtHardware = ldM.GetTracesHardware("hdd", lsComputerId, lsClientId, true, "", ldbT.ConnectionString, lsApplicationPath, lsServerMapPath);
                // From this category on, the internal and virtual values are copied from the
                // hardware row as they are, instead of being fixed to true and false as for cpu
                // and memory.
                foreach (DataRow ldrHardware in ldtHardware.Select("ComputerId='" + lsComputerId + "' and virtual=false"))
                {
                    DataRow ldrTRHDD = ldt.NewRow();
                    ldrTRHDD["id"] = Guid.NewGuid().ToString();
                    ldrTRHDD["manufacturer"] = ldrHardware["manufacturer"].ToString();
                    ldrTRHDD["model"] = ldrHardware["model"].ToString();
                    ldrTRHDD["type"] = "hdd";
                    ldrTRHDD["virtual"] = ldrHardware["virtual"];
                    ldrTRHDD["internal"] = ldrHardware["internal"];
                    // The size column is copied inside a try, so a hardware table without that
                    // column still yields an hdd row, only with size left empty.
                    try
                    {
                        ldrTRHDD["size"] = ldrHardware["size"].ToString();
                    }
                    catch
                    {

                    }
                    ldt.Rows.Add(ldrTRHDD);
                }

                ldtHardware = ldM.GetTracesHardware("mouse", lsComputerId, lsClientId, true, "", ldbT.ConnectionString, lsApplicationPath, lsServerMapPath);
                foreach (DataRow ldrHardware in ldtHardware.Select("ComputerId='" + lsComputerId + "' and virtual=false"))
                {
                    DataRow ldrTRMouse = ldt.NewRow();
                    ldrTRMouse["id"] = Guid.NewGuid().ToString();
                    ldrTRMouse["manufacturer"] = ldrHardware["manufacturer"].ToString();
                    ldrTRMouse["model"] = ldrHardware["model"].ToString();
                    ldrTRMouse["type"] = "mouse";
                    ldrTRMouse["virtual"] = ldrHardware["virtual"];
                    ldrTRMouse["internal"] = ldrHardware["internal"];
                    ldt.Rows.Add(ldrTRMouse);
                }

                ldtHardware = ldM.GetTracesHardware("keyboard", lsComputerId, lsClientId, true, "", ldbT.ConnectionString, lsApplicationPath, lsServerMapPath);
                foreach (DataRow ldrHardware in ldtHardware.Select("ComputerId='" + lsComputerId + "' and virtual=false"))
                {
                    DataRow ldrTRKB = ldt.NewRow();
                    ldrTRKB["id"] = Guid.NewGuid().ToString();
                    ldrTRKB["manufacturer"] = ldrHardware["manufacturer"].ToString();
                    ldrTRKB["model"] = ldrHardware["model"].ToString();
                    ldrTRKB["type"] = "keyboard";
                    ldrTRKB["internal"] = ldrHardware["internal"];
                    ldrTRKB["virtual"] = ldrHardware["virtual"];
                    ldt.Rows.Add(ldrTRKB);
                }

                ldtHardware = ldM.GetTracesHardware("audio", lsComputerId, lsClientId, true, "", ldbT.ConnectionString, lsApplicationPath, lsServerMapPath);
                foreach (DataRow ldrHardware in ldtHardware.Select("ComputerId='" + lsComputerId + "' and virtual=false"))
                {
                    DataRow ldrTRAudio = ldt.NewRow();
                    ldrTRAudio["id"] = Guid.NewGuid().ToString();
                    ldrTRAudio["manufacturer"] = ldrHardware["manufacturer"].ToString();
                    ldrTRAudio["model"] = ldrHardware["model"].ToString();
                    ldrTRAudio["type"] = "audio";
                    ldrTRAudio["internal"] = ldrHardware["internal"];
                    ldrTRAudio["virtual"] = ldrHardware["virtual"];
                    ldt.Rows.Add(ldrTRAudio);
                }

                ldtHardware = ldM.GetTracesHardware("display", lsComputerId, lsClientId, true, "", ldbT.ConnectionString, lsApplicationPath, lsServerMapPath);
                foreach (DataRow ldrHardware in ldtHardware.Select("ComputerId='" + lsComputerId + "' and virtual=false"))
                {
                    DataRow ldrTRDisplay = ldt.NewRow();
                    ldrTRDisplay["id"] = Guid.NewGuid().ToString();
                    ldrTRDisplay["manufacturer"] = ldrHardware["manufacturer"].ToString();
                    ldrTRDisplay["model"] = ldrHardware["model"].ToString();
                    ldrTRDisplay["type"] = "display";
                    ldrTRDisplay["internal"] = ldrHardware["internal"];
                    ldrTRDisplay["virtual"] = ldrHardware["virtual"];
                    ldt.Rows.Add(ldrTRDisplay);
                }

                ldtHardware = ldM.GetTracesHardware("camera", lsComputerId, lsClientId, true, "", ldbT.ConnectionString, lsApplicationPath, lsServerMapPath);
                foreach (DataRow ldrHardware in ldtHardware.Select("ComputerId='" + lsComputerId + "' and virtual=false"))
                {
                    DataRow ldrTR1 = ldt.NewRow();
                    ldrTR1["id"] = Guid.NewGuid().ToString();
                    ldrTR1["manufacturer"] = ldrHardware["manufacturer"].ToString();
                    ldrTR1["model"] = ldrHardware["model"].ToString();
                    ldrTR1["type"] = "camera";
                    ldrTR1["internal"] = ldrHardware["internal"];
                    ldrTR1["virtual"] = ldrHardware["virtual"];
                    ldt.Rows.Add(ldrTR1);
                }

                ldtHardware = ldM.GetTracesHardware("scanner", lsComputerId, lsClientId, true, "", ldbT.ConnectionString, lsApplicationPath, lsServerMapPath);
                foreach (DataRow ldrHardware in ldtHardware.Select("ComputerId='" + lsComputerId + "' and virtual=false"))
                {
                    DataRow ldrTRScanner1 = ldt.NewRow();
                    ldrTRScanner1["id"] = Guid.NewGuid().ToString();
                    ldrTRScanner1["manufacturer"] = ldrHardware["manufacturer"].ToString();
                    ldrTRScanner1["model"] = ldrHardware["model"].ToString();
                    ldrTRScanner1["type"] = "scanner";
                    ldrTRScanner1["internal"] = ldrHardware["internal"];
                    ldrTRScanner1["virtual"] = ldrHardware["virtual"];
                    ldt.Rows.Add(ldrTRScanner1);
                }

                ldtHardware = ldM.GetTracesHardware("monitor", lsComputerId, lsClientId, true, "", ldbT.ConnectionString, lsApplicationPath, lsServerMapPath);
                foreach (DataRow ldrHardware in ldtHardware.Select("ComputerId='" + lsComputerId + "' and virtual=false"))
                {
                    DataRow ldrTRMonitor1 = ldt.NewRow();
                    ldrTRMonitor1["id"] = Guid.NewGuid().ToString();
                    ldrTRMonitor1["manufacturer"] = ldrHardware["manufacturer"].ToString();
                    ldrTRMonitor1["model"] = ldrHardware["model"].ToString();
                    ldrTRMonitor1["type"] = "monitor";
                    ldrTRMonitor1["internal"] = ldrHardware["internal"];
                    ldrTRMonitor1["virtual"] = ldrHardware["virtual"];
                    // Monitor rows also copy size, zoll, resolution and year. These reads are not
                    // guarded, so the monitor result must contain all four columns.
                    ldrTRMonitor1["size"] = ldrHardware["size"].ToString();
                    ldrTRMonitor1["zoll"] = ldrHardware["zoll"].ToString();
                    ldrTRMonitor1["resolution"] = ldrHardware["resolution"].ToString();
                    ldrTRMonitor1["year"] = ldrHardware["year"].ToString();
                    ldt.Rows.Add(ldrTRMonitor1);
                }

                ldtHardware = ldM.GetTracesHardware("localinkprinter", lsComputerId, lsClientId, true, "", ldbT.ConnectionString, lsApplicationPath, lsServerMapPath);
                foreach (DataRow ldrHardware in ldtHardware.Select("ComputerId='" + lsComputerId + "' and virtual=false"))
                {
                    DataRow ldrTRlip = ldt.NewRow();
                    ldrTRlip["id"] = Guid.NewGuid().ToString();
                    ldrTRlip["manufacturer"] = ldrHardware["manufacturer"].ToString();
                    ldrTRlip["model"] = ldrHardware["model"].ToString();
                    ldrTRlip["name"] = ldrHardware["name"].ToString();
                    ldrTRlip["type"] = "localinkprinter";
                    ldrTRlip["internal"] = ldrHardware["internal"];
                    ldrTRlip["virtual"] = ldrHardware["virtual"];
                    // The lowercase "ipaddress" finds the "IPAddress" column because DataRow
                    // column lookup falls back to a case-insensitive match. The same lookup serves
                    // the later printer, wlan and router rows.
                    ldrTRlip["ipaddress"] = ldrHardware["ipaddress"].ToString();
                    ldt.Rows.Add(ldrTRlip);
                }

                ldtHardware = ldM.GetTracesHardware("locallaserprinter", lsComputerId, lsClientId, true, "", ldbT.ConnectionString, lsApplicationPath, lsServerMapPath);
                foreach (DataRow ldrHardware in ldtHardware.Select("ComputerId='" + lsComputerId + "' and virtual=false"))
                {
                    DataRow ldrTLP = ldt.NewRow();
                    ldrTLP["id"] = Guid.NewGuid().ToString();
                    ldrTLP["manufacturer"] = ldrHardware["manufacturer"].ToString();
                    ldrTLP["model"] = ldrHardware["model"].ToString();
                    ldrTLP["name"] = ldrHardware["name"].ToString();
                    ldrTLP["type"] = "locallaserprinter";
                    ldrTLP["internal"] = ldrHardware["internal"];
                    ldrTLP["virtual"] = ldrHardware["virtual"];
                    ldrTLP["ipaddress"] = ldrHardware["ipaddress"].ToString();
                    ldt.Rows.Add(ldrTLP);
                }

                ldtHardware = ldM.GetTracesHardware("networklaserprinter", lsComputerId, lsClientId, true, "", ldbT.ConnectionString, lsApplicationPath, lsServerMapPath);
                foreach (DataRow ldrHardware in ldtHardware.Select("ComputerId='" + lsComputerId + "' and virtual=false"))
                {
                    DataRow ldrTLP = ldt.NewRow();
                    ldrTLP["id"] = Guid.NewGuid().ToString();
                    ldrTLP["manufacturer"] = ldrHardware["manufacturer"].ToString();
                    ldrTLP["model"] = ldrHardware["model"].ToString();
                    ldrTLP["name"] = ldrHardware["name"].ToString();
                    ldrTLP["type"] = "networklaserprinter";
                    ldrTLP["internal"] = ldrHardware["internal"];
                    ldrTLP["virtual"] = ldrHardware["virtual"];
                    ldrTLP["ipaddress"] = ldrHardware["ipaddress"].ToString();
                    ldt.Rows.Add(ldrTLP);
                }

                ldtHardware = ldM.GetTracesHardware("locallabelprinter", lsComputerId, lsClientId, true, "", ldbT.ConnectionString, lsApplicationPath, lsServerMapPath);
                foreach (DataRow ldrHardware in ldtHardware.Select("ComputerId='" + lsComputerId + "' and virtual=false"))
                {
                    DataRow ldrTLbP = ldt.NewRow();
                    ldrTLbP["id"] = Guid.NewGuid().ToString();
                    ldrTLbP["manufacturer"] = ldrHardware["manufacturer"].ToString();
                    ldrTLbP["model"] = ldrHardware["model"].ToString();
                    ldrTLbP["name"] = ldrHardware["name"].ToString();
                    ldrTLbP["type"] = "locallabelprinter";
                    ldrTLbP["internal"] = ldrHardware["internal"];
                    ldrTLbP["virtual"] = ldrHardware["virtual"];
                    ldrTLbP["ipaddress"] = ldrHardware["ipaddress"].ToString();
                    ldt.Rows.Add(ldrTLbP);
                }

                // The wlan and router rows share one shape. Besides name and IP address, they copy
                // size and zoll, so both results must provide these columns or the read throws.
                ldtHardware = ldM.GetTracesHardware("wlan", lsComputerId, lsClientId, true, "", ldbT.ConnectionString, lsApplicationPath, lsServerMapPath);
                foreach (DataRow ldrHardware in ldtHardware.Select("ComputerId='" + lsComputerId + "' and virtual=false"))
                {
                    DataRow ldrWLAN = ldt.NewRow();
                    ldrWLAN["id"] = Guid.NewGuid().ToString();
                    ldrWLAN["manufacturer"] = ldrHardware["manufacturer"].ToString();
                    ldrWLAN["model"] = ldrHardware["model"].ToString();
                    ldrWLAN["name"] = ldrHardware["name"].ToString();
                    ldrWLAN["size"] = ldrHardware["size"].ToString();
                    ldrWLAN["zoll"] = ldrHardware["zoll"].ToString();
                    ldrWLAN["type"] = "wlan";
                    ldrWLAN["internal"] = ldrHardware["internal"];
                    ldrWLAN["virtual"] = ldrHardware["virtual"];
                    ldrWLAN["ipaddress"] = ldrHardware["ipaddress"].ToString();
                    ldt.Rows.Add(ldrWLAN);
                }
                ldtHardware = ldM.GetTracesHardware("router", lsComputerId, lsClientId, true, "", ldbT.ConnectionString, lsApplicationPath, lsServerMapPath);
                // The logged count is the unfiltered number of router rows returned, taken before
                // the computer and virtual filter is applied.
                ClueLog.log("getalllocalhardware router " + ldtHardware.Rows.Count);
                foreach (DataRow ldrHardware in ldtHardware.Select("ComputerId='" + lsComputerId + "' and virtual=false"))
                {
                    DataRow ldrWLAN = ldt.NewRow();
                    ldrWLAN["id"] = Guid.NewGuid().ToString();
                    ldrWLAN["manufacturer"] = ldrHardware["manufacturer"].ToString();
                    ldrWLAN["model"] = ldrHardware["model"].ToString();
                    ldrWLAN["name"] = ldrHardware["name"].ToString();
                    ldrWLAN["size"] = ldrHardware["size"].ToString();
                    ldrWLAN["zoll"] = ldrHardware["zoll"].ToString();
                    ldrWLAN["type"] = "router";
                    ldrWLAN["internal"] = ldrHardware["internal"];
                    ldrWLAN["virtual"] = ldrHardware["virtual"];
                    ldrWLAN["ipaddress"] = ldrHardware["ipaddress"].ToString();
                    ldt.Rows.Add(ldrWLAN);
                }
            }
            // The connection is closed only after every database read and category lookup. Adding
            // a query after this line would require reconnecting first.
            ldbT.Connected = false;
            ldbT = null;

            // Runs after both branches and over every row type, including pctype rows, whose
            // manufacturer column holds the PC type. Each row gets the image name returned for
            // that string.
            foreach (DataRow ldr in ldt.Rows)
            {
                ldr["manufacturerimage"] = clsString.GetImageForManufacturer(ldr["manufacturer"].ToString());
            }
            ClueLog.log("GetAllLocalHardware exit: ");
            // The returned table is either empty, or built entirely from one of the two branches,
            // never a mix. The tenant path ends with the computer, pctype, os and bios rows plus
            // optional peripherals, and the database path with the full category list.
            return ldt;
        }
    }
}
