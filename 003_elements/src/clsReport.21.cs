/*
 * Builds Excel workbooks and lookup tables from inventory data read through clsDB.
 * ExportTracesComputers walks one or more client ids, turning each client's computers into rows of
 * a fixed-schema PC table, and calls ExportAddHardwareType once per device type to fill matching
 * device tables. All tables grow across clients, with duplicates dropped by Id or DeviceId, and
 * are then written as worksheets of one EPPlus package returned as bytes. ExportLicenseUsage does
 * the same for a single license table, and GetTracesManualTable fills two ref tables with software
 * packages and, for each package, a count of computers that match its ARP texts.
 */
using System;
using System.Linq;
using System.Data;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.IO;
using System.IO.Compression;
using System.Web.Configuration;
using System.Web;
using Newtonsoft.Json;
using Ionic.Zip;
using OfficeOpenXml;
using WelraNex;
namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// Returns the bytes of an .xlsx package with a PC sheet and seven device sheets, or a
        /// one-byte array when no computer row was collected for any client. lsMultiClientId is a
        /// ';'-separated list of client ids; when it is empty, lsProposedClientId is used as the
        /// only id. Data is read per client, so the number of queries grows with the number of ids.
        /// </summary>
        public byte[] ExportTracesComputers(string lsConnectionString, String lsProposedClientId, string lsMultiClientId, string lsMapPath)
        {
            // Schema of the PC sheet; the column order here is the column order in the workbook.
            // Later code writes "id", "architecture" and "year", which reach these columns because
            // DataTable column names are matched case-insensitively when unique.
            DataTable finaltable = new DataTable();
            finaltable.Columns.Add("Name", typeof(string));
            finaltable.Columns.Add("PCManufacturer", typeof(string));
            finaltable.Columns.Add("PCModel", typeof(string));
            finaltable.Columns.Add("Owner", typeof(string));
            finaltable.Columns.Add("Profile", typeof(string));
            finaltable.Columns.Add("OperatingSystemEdition", typeof(string));
            finaltable.Columns.Add("OperatingSystemVersion", typeof(string));
            finaltable.Columns.Add("OperatingSystemBuild", typeof(string));
            finaltable.Columns.Add("Architecture", typeof(string));
            finaltable.Columns.Add("Memory", typeof(Int64));
            finaltable.Columns.Add("Year", typeof(string));
            finaltable.Columns.Add("LastPingDate", typeof(DateTime));
            finaltable.Columns.Add("Unused", typeof(Int64));
            finaltable.Columns.Add("MacAddress", typeof(string));
            finaltable.Columns.Add("Serial", typeof(string));
            finaltable.Columns.Add("BIOSVersion", typeof(string));
            finaltable.Columns.Add("HDCapacity", typeof(Int64));
            finaltable.Columns.Add("HDFree", typeof(Int64));
            finaltable.Columns.Add("AgentVersion", typeof(string));
            finaltable.Columns.Add("RealVersion", typeof(string));
            finaltable.Columns.Add("Customer", typeof(string));
            finaltable.Columns.Add("Id", typeof(string));

            if (lsMultiClientId == "")
            {
                lsMultiClientId = lsProposedClientId;
            }
            // Accumulators for the whole export: the PC table plus one table per device type. They
            // start without columns and get their schema on first fill, which is what the
            // Columns.Count checks further down test for.
            DataTable finalfinalptable = new DataTable();
            DataTable finalfinalmtable = new DataTable();
            DataTable finalfinalktable = new DataTable();
            DataTable finalfinalmttable = new DataTable();
            DataTable finalfinalstable = new DataTable();
            DataTable finalfinalctable = new DataTable();
            DataTable finalfinalhtable = new DataTable();
            DataTable finalfinallctable = new DataTable();

            // One connection serves every query in the method and is closed only after the client
            // loop has finished.
            clsDB lsConnectionCloud = new clsDB("");
            lsConnectionCloud.ConnectionString = lsConnectionString; lsConnectionCloud.Connected = true;

            lsConnectionCloud.GetDataTable("select * from pe_os join pe_osfamily on pe_osfamily.osfamily_id=pe_os.osfamily_id", true);
            // Client, OS-WMI, BIOS-WMI, CPU-WMI and agent tables are read once for all clients and
            // then filtered in memory per computer with DataTable.Select on computerid.
            DataTable lsClientTable = lsConnectionCloud.GetDataTable("select * from cus_Clients", true);
            DataTable lsWMITable = lsConnectionCloud.GetDataTable("select * from trc_rawWMI where WMIConfigId='3cc5269e-1b65-4c1b-9321-b6b310666cd7'", true);
            DataTable lsWMITable_BIOS = lsConnectionCloud.GetDataTable("select * from trc_rawWMI where WMIConfigId='82D7F650-8F36-4220-A4BD-163DBDE435FF'", true);
            DataTable lsWMITable_CPU = lsConnectionCloud.GetDataTable("select * from trc_rawWMI where WMIConfigId='4CF7A47D-0F42-4091-A7F7-B58A5BC2EC69'", true);
            DataTable lsAgentTable = lsConnectionCloud.GetDataTable("select trc_Computer.id [ComputerId], pe_AgentVersion.* from trc_Computer join pe_AgentVersion on pe_AgentVersion.Id=trc_Computer.DeliveriesAgentVersion",true);
            clsString loString = new clsString();

            // Each id in the list is handled in turn; an empty segment, such as the one after a
            // trailing ';', is still processed as a client id.
            foreach (string lsClientId in lsMultiClientId.Split(Convert.ToChar(";")))
            {
                // Doubling single quotes keeps an id such as O'Neil inside the SQL string literal
                // it is concatenated into.
                string lsSqlClientId = lsClientId.Replace("'", "''");
                // Default agent release of the client; it becomes each computer's AgentVersion
                // unless a computer-specific release in lsComputerTable replaces it.
                DataTable lsKIOSKTable = lsConnectionCloud.GetDataTable("select * from ud_ReleaseClient join pe_AgentVersion on pe_AgentVersion.Id=ud_ReleaseClient.agent_id where isDefault='1' and ud_ReleaseClient.client_id='" + lsSqlClientId + "'", true);
                DataTable lsComputerTable = lsConnectionCloud.GetDataTable("select trc_Computer.id [ComputerId], pe_AgentVersion.* from ud_ReleaseComputer join trc_Computer on trc_Computer.Id=ud_ReleaseComputer.computer_id join pe_AgentVersion on ud_ReleaseComputer.agent_id=pe_AgentVersion.Id and trc_Computer.clientid='" + lsSqlClientId + "'", true);

                // Days without a ping after which a computer counts as unused. It is 90 unless a
                // cus_General "hostdeaddays" row for this client holds an integer; with several
                // rows the last parsable one wins, and non-numeric values are ignored by the empty
                // catch.
                int liHostLifetimeInDays = 90;
                foreach (DataRow rwHostLifetimeInDays in lsConnectionCloud.GetDataTable("SELECT * FROM [cus_General] WHERE [sName]='hostdeaddays' AND [client_id]='" + lsSqlClientId + "'",true).Rows)
                {
                    try
                    {
                        liHostLifetimeInDays = Convert.ToInt32(rwHostLifetimeInDays["sValue"].ToString());
                    }
                    catch { }
                }

                DataTable hardwarePreselect = lsConnectionCloud.GetDataTable("SELECT * FROM [trc_rawWMI] join cus_trc_WMIConfig on cus_trc_WMIConfig.Id=trc_rawWMI.WMIConfigId where Title3='SerialNumber'", true);

                string lsText = "";
                // Main per-computer query: computers of this client that are not flagged deleted,
                // sorted by name. The correlated TOP(1) subqueries add one MAC address, one login,
                // one profile title and one friendly name per computer, so each computer yields
                // exactly one row.
                lsText += "SELECT [trc_Computer].[Id], [Name], [PCManufacturer], [PCModel], [OperatingSystem], [ExactOS], [architecture], [LastPingDate], [MemoryBytes], [LastLoggedInUser], [LastPingDate], [ExactOS], [clientid], ";
                lsText += "(SELECT TOP(1) [macaddress] FROM [pe_nic] WHERE [pe_nic].[host_id]=[trc_Computer].[Id]) [macaddress], ";
                lsText += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] WHERE [pe_loginrelation].[host_id]=[trc_computer].[id]) [slogin], ";
                lsText += "(SELECT TOP(1) [profiletitle] FROM [pe_schedule] JOIN [pe_profile] ON [pe_profile].[profile_id]=[pe_schedule].[profile_id] WHERE [pe_schedule].[host_id]=[trc_computer].[id]) [profiletitle], ";
                lsText += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] WHERE [pe_loginrelation].[host_id]=[trc_computer].[id]) [sfriendlyname] ";
                lsText += "FROM [trc_Computer] ";
                lsText += "WHERE [clientid]='" + lsSqlClientId + "' AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";
                lsText += "ORDER BY [Name] ASC";
                DataTable lsHOSTTable = lsConnectionCloud.GetDataTable(lsText, true);

                DataTable lsNetworkInterfaceTable = lsConnectionCloud.GetDataTable("SELECT * FROM [pe_NetworkInterface]", true);
                DataTable lsDriveTable = lsConnectionCloud.GetDataTable("SELECT * FROM [trc_rawHarddisk] ORDER BY [IsSystemDrive] DESC", true);

                // Each computer becomes one PC row. Almost every field is set inside its own try
                // block, so a missing column or a bad value only leaves that cell empty and the
                // row is still added.
                foreach (DataRow lsHOSTRow in lsHOSTTable.Rows)
                {
                    DataRow finalrow = finaltable.NewRow();
                    finalrow["id"] = lsHOSTRow["id"].ToString();

                    try
                    {
                        finalrow["Name"] = lsHOSTRow["Name"].ToString();
                        // clsString.FlattenManufacturer normalises the raw manufacturer text
                        // before it is stored.
                        finalrow["PCManufacturer"] = clsString.FlattenManufacturer(lsHOSTRow["PCManufacturer"].ToString());
                        finalrow["PCModel"] = lsHOSTRow["PCModel"].ToString();
                        finalrow["architecture"] = lsHOSTRow["architecture"].ToString();
                    }
                    catch { }

                    try
                    {
                        string lsOsVersion="";
                        string lsOsEdition="";
                        string lsOsBuild="";
                        // When several OS WMI rows exist for a computer, the values of the last
                        // matching row are kept. The build comes from Value1, and the version is
                        // derived from that build with "10" passed as the first argument.
                        foreach (DataRow lsWMIRow in lsWMITable.Select("computerid='" + lsHOSTRow["id"].ToString() + "'"))
                        {
                            string lsName = lsWMIRow["name"].ToString();
                            lsOsBuild = lsWMIRow["Value1"].ToString();
                            lsOsVersion = clsString.GetWindowsVersionFromBuild("10", lsWMIRow["Value1"].ToString());
                            lsOsEdition = clsString.GetWindowsEditionFromWMI(lsWMIRow["name"].ToString());
                        }
                        finalrow["OperatingSystemEdition"] = lsOsEdition;
                        finalrow["OperatingSystemVersion"] = lsOsVersion;
                        finalrow["OperatingSystemBuild"] = lsOsBuild;
                    }
                    catch { }

                    // The CPU name comes from the last matching CPU WMI row and stays empty when
                    // there is none; the Year column is then derived from it.
                    string lsCPU = "";
                    foreach (DataRow lsWMIRow in lsWMITable_CPU.Select("computerid='" + lsHOSTRow["id"].ToString() + "'"))
                    {
                        lsCPU= lsWMIRow["name"].ToString();
                    }
                    try
                    {
                        finalrow["year"] = clsString.GetProcessorYear(lsCPU, "");
                    }
                    catch { }

                    try
                    {
                        // Owner is worked out by loString.GetPCOwner from the last logged-in user,
                        // the login and the friendly name returned by the subqueries.
                        finalrow["Owner"] = loString.GetPCOwner(lsHOSTRow["LastLoggedInUser"].ToString(), lsHOSTRow["sLogin"].ToString(), lsHOSTRow["sFriendlyName"].ToString(), "", false);
                    }
                    catch { }
                    try
                    {
                        finalrow["Profile"] = lsHOSTRow["profiletitle"].ToString();
                    }
                    catch { }

                    try
                    {
                        // Converts bytes to MiB by integer division, e.g. 8589934592 / 1024 / 1024
                        // = 8192. The direct (Int64) cast throws on DBNull or on another numeric
                        // type, and the catch then leaves Memory empty.
                        finalrow["Memory"] = Convert.ToInt64((Int64)lsHOSTRow["MemoryBytes"] / 1024 / 1024);
                    }
                    catch { }

                    try
                    {
                        // The text is stored in a DateTime column; if the column cannot convert
                        // it, the catch leaves LastPingDate empty.
                        finalrow["LastPingDate"] = lsHOSTRow["LastPingDate"].ToString();
                    }
                    catch { }

                    try
                    {
                        // Serial comes from Value3 of WMI rows whose config title is SerialNumber;
                        // with several matches the last one wins.
                        foreach (DataRow lsWMIRow in hardwarePreselect.Select("computerid='" + lsHOSTRow["id"].ToString() + "'"))
                        {
                            finalrow["Serial"] = lsWMIRow["value3"].ToString();
                        }
                    }
                    catch { }

                    try
                    {
                        foreach (DataRow lsWMIRow in lsWMITable_BIOS.Select("computerid='" + lsHOSTRow["id"].ToString() + "'"))
                        {
                            finalrow["BIOSVersion"] = lsWMIRow["value0"].ToString();
                        }
                    }
                    catch { }

                    try
                    {
                        // Seeds MacAddress with the single address from the pe_nic subquery; the
                        // loop below appends further ones.
                        finalrow["MacAddress"] = lsHOSTRow["macaddress"].ToString();
                    }
                    catch { }

                    try
                    {
                        // Every pe_NetworkInterface address of the computer whose text is not
                        // already contained in MacAddress (compared in upper case) is appended
                        // after a space. For example, "AA:BB" plus interfaces "aa:bb" and "CC:DD"
                        // gives "AA:BB CC:DD".
                        DataRow[] lsNIC = lsNetworkInterfaceTable.Select("ComputerId='" + lsHOSTRow["Id"].ToString() + "'");
                        ClueLog.log("found rows: " + lsNIC.Length, ClueLogLevel._2_INFO);
                        foreach (DataRow lsNICRow in lsNIC)
                        {
                            if (!finalrow["MacAddress"].ToString().ToUpper().Contains(lsNICRow["macadress"].ToString().ToUpper()))
                            {
                                finalrow["MacAddress"] = finalrow["MacAddress"].ToString() + " " + lsNICRow["MacAdress"].ToString();
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        ClueLog.log("error: " + exc.Message, ClueLogLevel._2_INFO);
                    }
                    try
                    {
                        // When the seed address was empty, the first appended address starts with
                        // a space, and Trim removes it.
                        finalrow["MacAddress"] = finalrow["MacAddress"].ToString().Trim();
                    }
                    catch { }
                    ClueLog.log("macaddress is " + finalrow["macaddress"].ToString(), ClueLogLevel._2_INFO);

                    {
                        try
                        {
                            // The drive table is read ordered by IsSystemDrive descending, and
                            // only the first matching row is used. Capacity is bytes / 1024^3 by
                            // integer division, so 500107862016 bytes gives 465.
                            foreach (DataRow lDriveRow in lsDriveTable.Select("ComputerId='" + lsHOSTRow["Id"].ToString() + "'"))
                            {
                                finalrow["HDCapacity"] = Convert.ToInt64((Int64)lDriveRow["TotalBytes"] / 1024 / 1024 / 1024);
                                break;
                            }
                        }
                        catch { }

                        try
                        {
                            // Free space is read from the same first drive row with the same
                            // truncating division to whole GiB.
                            foreach (DataRow lDriveRow in lsDriveTable.Select("ComputerId='" + lsHOSTRow["Id"].ToString() + "'"))
                            {
                                finalrow["HDFree"] = Convert.ToInt64((Int64)lDriveRow["FreeBytes"] / 1024 / 1024 / 1024);
                                break;
                            }
                        }
                        catch { }
                        // Unused is 0 by default. It becomes 1 when the last ping plus the
                        // lifetime lies before now: with 90 days, a computer last pinged 100 days
                        // ago is flagged. A ping date that cannot be parsed falls back to
                        // 01-01-2000 and therefore also counts as unused.
                        finalrow["Unused"] = 0;
                        try
                        {
                            DateTime ldtLastPingDate = Convert.ToDateTime("01-01-2000");
                            try
                            { ldtLastPingDate = Convert.ToDateTime(lsHOSTRow["LastPingDate"].ToString()); }
                            catch { }

                            if (ldtLastPingDate.AddDays(liHostLifetimeInDays) < DateTime.Now)
                            {
                                finalrow["Unused"] = 1;
                            }
                        }
                        catch { }

                        // AgentVersion takes the client's default release first and is then
                        // overridden by any release assigned to this computer; with several
                        // matching rows in either table the last one wins.
                        string lsAgentVersion = "";
                        foreach (DataRow lsKIOSKRow in lsKIOSKTable.Rows)
                        {
                            lsAgentVersion = lsKIOSKRow["name"].ToString();
                        }

                        foreach (DataRow lsComputerRow in lsComputerTable.Select("computerid='" + lsHOSTRow["id"].ToString() + "'"))
                        {
                            lsAgentVersion = lsComputerRow["name"].ToString();
                        }

                        finalrow["AgentVersion"] = lsAgentVersion;

                        // RealVersion is the agent version that trc_Computer records for the
                        // computer through DeliveriesAgentVersion, looked up independently of the
                        // release tables above.
                        string lsRealAgentVersion = "";
                        foreach (DataRow lsRealComputerRow in lsAgentTable.Select("computerid='" + lsHOSTRow["id"].ToString() + "'"))
                        {
                            lsRealAgentVersion = lsRealComputerRow["name"].ToString();
                        }

                        finalrow["RealVersion"] = lsRealAgentVersion;
                        try
                        {
                            // Customer is the sName of the first client whose client_id matches;
                            // when none matches, indexing [0] throws and the catch leaves the cell
                            // empty.
                            finalrow["Customer"] = lsClientTable.Select("client_id='" + lsHOSTRow["clientid"].ToString() + "'")[0]["sName"].ToString();
                        }
                        catch { }

                        finaltable.Rows.Add(finalrow);
                    }
                }

                // The first pass copies the schema of finaltable, so the PC sheet always has the
                // same columns as finaltable.
                if (finalfinalptable.Columns.Count == 0)
                {
                    finalfinalptable = finaltable.Clone();
                }
                // finaltable is never cleared between clients, so rows from earlier ids are seen
                // again on later passes; the Id check keeps each computer once in the accumulated
                // table.
                foreach (DataRow r in finaltable.Rows)
                {
                    if (finalfinalptable.Select("id='" + r["id"].ToString() + "'").Length == 0)
                    {
                        DataRow newrow = finalfinalptable.NewRow();
                        foreach (DataColumn c in finalfinalptable.Columns)
                        {
                            newrow[c.ColumnName] = r[c.ColumnName];
                        }
                        finalfinalptable.Rows.Add(newrow);
                    }
                }
                // Each call merges this client's devices of one type into the matching
                // accumulator; it takes the table by ref because the first call replaces the empty
                // table with a clone of the new schema.
                ExportAddHardwareType(ref finalfinalmtable, lsClientTable, "monitor", lsClientId, lsConnectionString, lsMapPath);
                ExportAddHardwareType(ref finalfinalktable, lsClientTable, "keyboard", lsClientId, lsConnectionString, lsMapPath);
                ExportAddHardwareType(ref finalfinalmttable, lsClientTable, "mouse", lsClientId, lsConnectionString, lsMapPath);
                ExportAddHardwareType(ref finalfinalstable, lsClientTable, "printer", lsClientId, lsConnectionString, lsMapPath);
                ExportAddHardwareType(ref finalfinalctable, lsClientTable, "scanner", lsClientId, lsConnectionString, lsMapPath);
                ExportAddHardwareType(ref finalfinalhtable, lsClientTable, "camera", lsClientId, lsConnectionString, lsMapPath);
                ExportAddHardwareType(ref finalfinallctable, lsClientTable, "hdd", lsClientId, lsConnectionString, lsMapPath);
            }
            // The connection is closed here, after the last client; the hardware helper receives
            // only the connection string.
            lsConnectionCloud.Connected = false; lsConnectionCloud = null;

            loString = null;
            // The one-byte default is returned unchanged when no computer row exists, even if
            // device tables have rows.
            byte[] readBuffer = new byte[1];
            if (finalfinalptable.Rows.Count > 0)
            {
                MemoryStream ms2 = new MemoryStream();
                // The package writes into ms2, and p.Save() must run before ToArray or the buffer
                // holds no workbook.
                ExcelPackage p = new ExcelPackage(ms2);
                ExcelWorksheet work = p.Workbook.Worksheets.Add("PC");
                work.View.ShowGridLines = false;
                int iC1 = 1;
                // Header row 1 of the PC sheet lists every column, Id included, and data starts at
                // row 2; EPPlus cells are 1-based.
                foreach (DataColumn colh in finalfinalptable.Columns)
                {
                    {
                        work.Cells[1, iC1].Value = colh.ColumnName;
                        iC1++;
                    }
                }
                int iR1 = 2;
                foreach (DataRow r3 in finalfinalptable.Rows)
                {
                    iC1 = 1;
                    foreach (DataColumn colh in finalfinalptable.Columns)
                    {
                        work.Cells[iR1, iC1].Value = r3[colh.ColumnName];
                        iC1++;
                    }
                    iR1++;
                }

                work = p.Workbook.Worksheets.Add("Monitor");
                work.View.ShowGridLines = false;
                iC1 = 1;
                foreach (DataColumn colh in finalfinalmtable.Columns)
                {
                    // Device sheets drop every column whose name ends in "id" (DeviceId, for
                    // instance) or starts with "shelper_", compared in lower case. The header loop
                    // and the row loop apply the same test, which keeps values under their
                    // headers.
                    if (!colh.ColumnName.ToLower().EndsWith("id") && !colh.ColumnName.ToLower().StartsWith("shelper_"))
                    {
                        work.Cells[1, iC1].Value = colh.ColumnName;
                        iC1++;
                    }
                }
                iR1 = 2;
                foreach (DataRow r3 in finalfinalmtable.Rows)
                {
                    iC1 = 1;
                    foreach (DataColumn colh in finalfinalmtable.Columns)
                    {
                        if (!colh.ColumnName.ToLower().EndsWith("id") && !colh.ColumnName.ToLower().StartsWith("shelper_"))
                        {
                            work.Cells[iR1, iC1].Value = r3[colh.ColumnName];
                            iC1++;
                        }
                    }
                    iR1++;
                }

                work = p.Workbook.Worksheets.Add("Keyboard");
                work.View.ShowGridLines = false;
                iC1 = 1;
                foreach (DataColumn colh in finalfinalktable.Columns)
                {
                    if (!colh.ColumnName.ToLower().EndsWith("id") && !colh.ColumnName.ToLower().StartsWith("shelper_"))
                    {
                        work.Cells[1, iC1].Value = colh.ColumnName;
                        iC1++;
                    }
                }
                iR1 = 2;
                foreach (DataRow r3 in finalfinalktable.Rows)
                {
                    iC1 = 1;
                    foreach (DataColumn colh in finalfinalktable.Columns)
                    {
                        if (!colh.ColumnName.ToLower().EndsWith("id") && !colh.ColumnName.ToLower().StartsWith("shelper_"))
                        {
                            work.Cells[iR1, iC1].Value = r3[colh.ColumnName];
                            iC1++;
                        }
                    }
                    iR1++;
                }

                work = p.Workbook.Worksheets.Add("Mouse");
                work.View.ShowGridLines = false;
                iC1 = 1;
                foreach (DataColumn colh in finalfinalmttable.Columns)
                {
                    if (!colh.ColumnName.ToLower().EndsWith("id") && !colh.ColumnName.ToLower().StartsWith("shelper_"))
                    {
                        work.Cells[1, iC1].Value = colh.ColumnName;
                        iC1++;
                    }
                }
                iR1 = 2;
                foreach (DataRow r3 in finalfinalmttable.Rows)
                {
                    iC1 = 1;
                    foreach (DataColumn colh in finalfinalmttable.Columns)
                    {
                        if (!colh.ColumnName.ToLower().EndsWith("id") && !colh.ColumnName.ToLower().StartsWith("shelper_"))
                        {
                            work.Cells[iR1, iC1].Value = r3[colh.ColumnName];
                            iC1++;
                        }
                    }
                    iR1++;
                }

                // Same layout as the other device sheets; iR1 is only set earlier here, before the
                // header loop, which does not use it.
                work = p.Workbook.Worksheets.Add("Printer");
                work.View.ShowGridLines = false;
                iC1 = 1;
                iR1 = 2;
                foreach (DataColumn colh in finalfinalstable.Columns)
                {
                    if (!colh.ColumnName.ToLower().EndsWith("id") && !colh.ColumnName.ToLower().StartsWith("shelper_"))
                    {
                        work.Cells[1, iC1].Value = colh.ColumnName;
                        iC1++;
                    }
                }
                foreach (DataRow r3 in finalfinalstable.Rows)
                {
                    iC1 = 1;
                    foreach (DataColumn colh in finalfinalstable.Columns)
                    {
                        if (!colh.ColumnName.ToLower().EndsWith("id") && !colh.ColumnName.ToLower().StartsWith("shelper_"))
                        {
                            work.Cells[iR1, iC1].Value = r3[colh.ColumnName];
                            iC1++;
                        }
                    }
                    iR1++;
                }

                work = p.Workbook.Worksheets.Add("Scanner");
                work.View.ShowGridLines = false;
                iC1 = 1;
                foreach (DataColumn colh in finalfinalctable.Columns)
                {
                    if (!colh.ColumnName.ToLower().EndsWith("id") && !colh.ColumnName.ToLower().StartsWith("shelper_"))
                    {
                        work.Cells[1, iC1].Value = colh.ColumnName;
                        iC1++;
                    }
                }
                iR1 = 2;
                foreach (DataRow r3 in finalfinalctable.Rows)
                {
                    iC1 = 1;
                    foreach (DataColumn colh in finalfinalctable.Columns)
                    {
                        if (!colh.ColumnName.ToLower().EndsWith("id") && !colh.ColumnName.ToLower().StartsWith("shelper_"))
                        {
                            work.Cells[iR1, iC1].Value = r3[colh.ColumnName];
                            iC1++;
                        }
                    }
                    iR1++;
                }

                work = p.Workbook.Worksheets.Add("Camera");
                work.View.ShowGridLines = false;
                iC1 = 1;
                foreach (DataColumn colh in finalfinalhtable.Columns)
                {
                    if (!colh.ColumnName.ToLower().EndsWith("id") && !colh.ColumnName.ToLower().StartsWith("shelper_"))
                    {
                        work.Cells[1, iC1].Value = colh.ColumnName;
                        iC1++;
                    }
                }
                iR1 = 2;
                foreach (DataRow r3 in finalfinalhtable.Rows)
                {
                    iC1 = 1;
                    foreach (DataColumn colh in finalfinalhtable.Columns)
                    {
                        if (!colh.ColumnName.ToLower().EndsWith("id") && !colh.ColumnName.ToLower().StartsWith("shelper_"))
                        {
                            work.Cells[iR1, iC1].Value = r3[colh.ColumnName];
                            iC1++;
                        }
                    }
                    iR1++;
                }

                // Last sheet; it lists the "hdd" device rows, which carry the extra Size column.
                work = p.Workbook.Worksheets.Add("HDD");
                work.View.ShowGridLines = false;
                iC1 = 1;
                foreach (DataColumn colh in finalfinallctable.Columns)
                {
                    if (!colh.ColumnName.ToLower().EndsWith("id") && !colh.ColumnName.ToLower().StartsWith("shelper_"))
                    {
                        work.Cells[1, iC1].Value = colh.ColumnName;
                        iC1++;
                    }
                }
                iR1 = 2;
                foreach (DataRow r3 in finalfinallctable.Rows)
                {
                    iC1 = 1;
                    foreach (DataColumn colh in finalfinallctable.Columns)
                    {
                        if (!colh.ColumnName.ToLower().EndsWith("id") && !colh.ColumnName.ToLower().StartsWith("shelper_"))
                        {
                            work.Cells[iR1, iC1].Value = r3[colh.ColumnName];
                            iC1++;
                        }
                    }
                    iR1++;
                }
                // Serialises the whole package into ms2; the byte array is copied out before the
                // stream is disposed.
                p.Save();
                readBuffer = ms2.ToArray();
                ms2.Dispose();
            }

            return readBuffer;
        }

        /// <summary>
        /// Fetches this client's devices of lsType through GetTracesHardware, maps them onto a
        /// small per-type schema and merges them by DeviceId into loFinalMonitorTable. Rows are
        /// kept only when both the virtual and the internal column are false, so the source table
        /// must have those boolean columns.
        /// </summary>
        private void ExportAddHardwareType(ref DataTable loFinalMonitorTable, DataTable loClientTable, string lsType, string lsClientId, string lsConnectionString, string lsServerMapPath)
        {
            DataTable lsMonitorTable = new DataTable();
            lsMonitorTable = GetTracesHardware(lsType, "", lsClientId, true, "", lsConnectionString, "", lsServerMapPath);
            DataTable loMonitorTable = new DataTable();

            // The schema depends on lsType: Name is added only for printers, Resolution, Size,
            // Zoll and Year only for monitors, and Size also for hdd. DeviceId comes last and is
            // hidden on the sheet by its "id" suffix.
            loMonitorTable.Columns.Add("Manufacturer", typeof(string));
            loMonitorTable.Columns.Add("Model", typeof(string));
            if (lsType == "printer")
            {
                loMonitorTable.Columns.Add("Name", typeof(string));
            }
            loMonitorTable.Columns.Add("Owner", typeof(string));
            switch (lsType)
            {
                case "monitor":
                    loMonitorTable.Columns.Add("Resolution", typeof(string));
                    loMonitorTable.Columns.Add("Size", typeof(string));
                    loMonitorTable.Columns.Add("Zoll", typeof(string));
                    loMonitorTable.Columns.Add("Year", typeof(string));
                    break;
                case "hdd":
                    loMonitorTable.Columns.Add("Size", typeof(string));
                    break;
            }
            loMonitorTable.Columns.Add("PCName", typeof(string));
            loMonitorTable.Columns.Add("Customer", typeof(string));
            loMonitorTable.Columns.Add("DeviceId", typeof(string));

            foreach (DataRow lsMonitorRow in lsMonitorTable.Select("virtual=false and internal=false"))
            {
                DataRow finalrow = loMonitorTable.NewRow();

                try
                {
                    // Each field is copied in its own try block, so fields that are missing from
                    // the source table or from this type's schema leave only that cell empty.
                    finalrow["DeviceId"] = lsMonitorRow["DeviceId"].ToString();
                }
                catch { }

                try
                {
                    finalrow["PCName"] = lsMonitorRow["PCName"].ToString();
                }
                catch { }

                try
                {
                    // Customer comes from the first client row matching the device's clientid;
                    // with no match the index throws and the cell stays empty.
                    DataRow[] t2 = loClientTable.Select("client_id='" + lsMonitorRow["clientid"].ToString() + "'");
                    finalrow["customer"] = t2[0]["sName"].ToString();
                }
                catch { }

                try
                {
                    finalrow["Model"] = lsMonitorRow["model"].ToString();
                }
                catch { }

                try
                {
                    finalrow["Manufacturer"] = lsMonitorRow["manufacturer"].ToString();
                }
                catch { }

                try
                {
                    // Writing Name, Resolution, Size or Year to a type whose schema lacks that
                    // column throws, and the empty catch skips it, which lets one mapping serve
                    // every type.
                    finalrow["Name"] = lsMonitorRow["Name"].ToString();
                }
                catch { }

                try
                {
                    finalrow["Owner"] = lsMonitorRow["PCOwner"].ToString();
                }
                catch { }

                try
                {
                    finalrow["Resolution"] = lsMonitorRow["Resolution"].ToString();
                }
                catch { }

                try
                {
                    finalrow["Size"] = lsMonitorRow["Size"].ToString();
                }
                catch { }

                try
                {
                    finalrow["Year"] = lsMonitorRow["Year"].ToString();
                }
                catch { }

                loMonitorTable.Rows.Add(finalrow);
            }
            // On the first call the accumulator has no columns and takes this type's schema; later
            // calls add rows to it.
            if (loFinalMonitorTable.Columns.Count == 0)
            {
                loFinalMonitorTable = loMonitorTable.Clone();
            }
            foreach (DataRow r in loMonitorTable.Rows)
            {
                // A DeviceId already present, for example from an earlier client in the same
                // export, is not added again.
                if (loFinalMonitorTable.Select("DeviceId='" + r["DeviceId"].ToString() + "'").Length == 0)
                {
                    DataRow newrow = loFinalMonitorTable.NewRow();
                    foreach (DataColumn c in loFinalMonitorTable.Columns)
                    {
                        newrow[c.ColumnName] = r[c.ColumnName];
                    }
                    loFinalMonitorTable.Rows.Add(newrow);
                }
            }
        }

        /// <summary>
        /// Builds a single "LicenseUsage" sheet from GetTracesLicenses for one client, using the
        /// same column filter as the device sheets. Returns a one-byte array when the table has no
        /// rows.
        /// </summary>
        public byte[] ExportLicenseUsage(string lsConnectionString, string lsClientId)
        {
            DataTable loTracesTable;
            loTracesTable = GetTracesLicenses(lsConnectionString, "", "", lsClientId, false, false);
            byte[] readBufferhardware = new byte[1];
            if (loTracesTable.Rows.Count > 0)
            {
                MemoryStream ms2 = new MemoryStream();
                ExcelPackage p = new ExcelPackage(ms2);
                ExcelWorksheet work = p.Workbook.Worksheets.Add("LicenseUsage");
                work.View.ShowGridLines = false;
                int iC1 = 1;
                foreach (DataColumn colh in loTracesTable.Columns)
                {
                    {
                        // Columns ending in "id" or starting with "shelper_" are left out of both
                        // the header and the data rows, so headers and values stay aligned.
                        if (!colh.ColumnName.ToLower().EndsWith("id") && !colh.ColumnName.ToLower().StartsWith("shelper_"))
                        {
                            work.Cells[1, iC1].Value = colh.ColumnName;
                            iC1++;
                        }
                    }
                }
                int iR1 = 2;
                foreach (DataRow r3 in loTracesTable.Rows)
                {
                    iC1 = 1;
                    foreach (DataColumn colh in loTracesTable.Columns)
                    {
                        if (!colh.ColumnName.ToLower().EndsWith("id") && !colh.ColumnName.ToLower().StartsWith("shelper_"))
                        {
                            work.Cells[iR1, iC1].Value = r3[colh.ColumnName];
                            iC1++;
                        }
                    }
                    iR1++;
                }

                p.Save();
                readBufferhardware = ms2.ToArray();
                ms2.Dispose();
            }
            return readBufferhardware;
        }

        /// <summary>
        /// Fills loManufacturerTable with the distinct manufacturers of this client's packages of
        /// one fixed package type, and loSoftwareTable with those packages. Each package row also
        /// gets its manufacturer title, an icon URL and iCount, the number of distinct ComputerId
        /// values in the table named by lsTempProductTableFull whose Value matches any of the
        /// package's ARP texts.
        /// </summary>
        public void GetTracesManualTable(string lsConnectionString, string lsServerMapPath, string lsClientId, string lsTempProductTable, string lsTempProductTableFull, ref DataTable loManufacturerTable, ref DataTable loSoftwareTable)
        {
            clsDB myClueConnection = new clsDB("");

            myClueConnection.ConnectionString = lsConnectionString;
            // The timeout is set before connecting. Reads then run under READ UNCOMMITTED, which
            // is reset to READ COMMITTED before disconnecting.
            myClueConnection.TimeOut = 1800;
            myClueConnection.Connected = true;
            myClueConnection.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // A null client id becomes an empty string before the single quotes are doubled for
            // the SQL literals below.
            string lsSqlClientId = (lsClientId ?? "").Replace("'", "''");
            DataTable loSoftwareTableWork = myClueConnection.GetDataTable("SELECT * FROM [pe_Software] JOIN [pe_Package] ON [pe_Package].[SoftwareID]=[pe_Software].[SoftwareID] JOIN [pe_Architecture] ON [pe_Architecture].[ArchitectureId]=[pe_Package].[ArchitectureId] WHERE [pe_Package].[PackageTypeID]='074f1e15-eb41-4994-8f78-70e7e0578a2b' AND [client_id]='" + lsSqlClientId + "'", true);
            DataTable loManufacturerTableWork = myClueConnection.GetDataTable("SELECT [ManufacturerTitle], [pe_Manufacturer].[ManufacturerID] FROM [pe_Software] JOIN [pe_Package] ON [pe_Package].[SoftwareID]=[pe_Software].[SoftwareID] JOIN [pe_Manufacturer] ON [pe_Manufacturer].[ManufacturerID]=[pe_Software].[ManufacturerID] WHERE [pe_Package].[PackageTypeID]='074f1e15-eb41-4994-8f78-70e7e0578a2b' AND [client_id]='" + lsSqlClientId + "' GROUP BY [ManufacturerTitle], [pe_Manufacturer].[ManufacturerID]", true);
            DataTable loARPTable = myClueConnection.GetDataTable("SELECT * FROM [pe_ARP] JOIN [pe_package] ON [pe_Package].[packageid]=[pe_ARP].[packageid] WHERE [client_id]='" + lsSqlClientId + "'", true);
            // Releases are read for all packages without a client filter and are matched to
            // software in memory by softwareid.
            DataTable loReleaseTable = myClueConnection.GetDataTable("SELECT * FROM [pe_package] JOIN [pe_release] on [pe_release].[packageid]=[pe_package].[packageid]", true);
            string lsQuery = "";
            // Columns added to the working table that are filled only inside the manufacturer
            // loop.
            loSoftwareTableWork.Columns.Add("Manufacturer", typeof(string));
            loSoftwareTableWork.Columns.Add("iCount", typeof(Int64));
            loSoftwareTableWork.Columns.Add("ImageUrl", typeof(string));

            // Manufacturers are visited in ManufacturerTitle order, and each software row of that
            // manufacturer is completed in turn.
            foreach (DataRow rwPackage in loManufacturerTableWork.Select("", "ManufacturerTitle ASC"))
            {
                foreach (DataRow r in loSoftwareTableWork.Select("ManufacturerID='" + rwPackage["ManufacturerID"].ToString() + "'"))
                {
                    // Each package starts with the package-type icon; a release whose
                    // "<ReleaseID>_16.png" exists under the client's package folder replaces it,
                    // and with several such files the last release checked wins.
                    r["imageurl"] = "~/Content/images/packagetype074f1e15-eb41-4994-8f78-70e7e0578a2b_16.png";
                    r["Manufacturer"] = rwPackage["ManufacturerTitle"].ToString();
                    string lsReleaseId = "";
                    foreach (DataRow upd in loReleaseTable.Select("[softwareid]='" + r["SoftwareID"].ToString() + "'"))
                    {
                        lsReleaseId = upd["ReleaseID"].ToString();
                        if (File.Exists(lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + lsReleaseId + "_16.png"))
                        {
                            r["imageurl"] = "~/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + lsReleaseId + "_16.png";
                        }
                    }
                    // Builds an OR list of LIKE tests over the package's ARP texts, with quotes
                    // doubled. Two texts "Foo%" and "Bar" give "([Value] LIKE 'Foo%' OR [Value]
                    // LIKE 'Bar' ) "; Substring cuts " OR" and leaves the trailing space.
                    string lsFullARP = "";
                    lsFullARP += "(";
                    foreach (DataRow arp in loARPTable.Select("[softwareid]='" + r["softwareid"].ToString() + "'"))
                    {
                        lsFullARP += "[Value] LIKE '" + arp["ARPText"]?.ToString().Replace("'", "''") + "' OR ";
                    }
                    if (lsFullARP.EndsWith(" OR "))
                    {
                        lsFullARP = lsFullARP.Substring(0, lsFullARP.Length - 3);
                    }
                    lsFullARP += ") ";
                    lsQuery = "";
                    // The temp table name is bracketed with "]" doubled so the name stays one
                    // identifier. GROUP BY ComputerId makes the row count a count of distinct
                    // computers, e.g. three matching rows from two computers give 2.
                    lsQuery += "select [ComputerId] from [" + (lsTempProductTableFull ?? "").Replace("]", "]]") + "] WHERE (" + lsFullARP + ") GROUP BY [ComputerId]";
                    int liICount = 0;
                    liICount=myClueConnection.GetDataTable(lsQuery, true).Rows.Count;
                    r["iCount"] = liICount;
                    // AcceptChanges marks the updated row as unchanged, so iCount, Manufacturer
                    // and ImageUrl look like loaded values to any later change tracking.
                    r.AcceptChanges();
                }
            }
            // The ref parameters receive the working tables only after every row has been
            // completed.
            loSoftwareTable = loSoftwareTableWork;
            loManufacturerTable = loManufacturerTableWork;
            myClueConnection.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            myClueConnection.Connected = false; myClueConnection = null;
        }
    }
}
