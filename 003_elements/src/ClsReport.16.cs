/*
 * Builds per-computer report tables: the Windows edition and version of each computer with a
 * matching license key, installed memory, processor year, and the backup files of a single
 * computer. Each method opens its own clsDB connection and runs a SQL query whose filter is built
 * from the caller's ids. It then adds string helper columns, fills them row by row through
 * clsString helpers and in-memory DataTable.Select lookups, copies the rows into a fresh clone of
 * the table in sorted order (some methods drop rows on the way) and closes the connection. Lookups
 * that find nothing throw inside empty catch blocks, which leaves that helper value blank instead
 * of failing the whole report.
 */
using System;
using System.Data;

namespace elements
{
    public partial class clsReport
    {
        public DataTable GetTracesOSByComputer(string lsConnectionString, string lsServerMapPath, string lsMultiClientId)
        {
            clsDB lodb = new clsDB("");
            lodb.ConnectionString = lsConnectionString;
            lodb.TimeOut = 1800;
            // The connection is opened before any GetDataTable call and closed again just before
            // the method returns.
            lodb.Connected = true;

            string sClients = "";
            // Splits the semicolon-separated client list and skips empty entries, doubling single
            // quotes inside each id. For example "a;b;" becomes "[client_id]='a' OR
            // [client_id]='b' OR ", and the trimming step below turns that into a usable OR chain.
            foreach (string sClient in lsMultiClientId.Split(Convert.ToChar(";")))
            {
                if (sClient != "")
                {
                    sClients = sClients + "[client_id]='" + sClient.Replace("'", "''") + "' OR ";
                }
            }
            if (sClients.EndsWith(" OR "))
            {
                // Cutting three characters removes the trailing "OR " and leaves a single space,
                // which is harmless inside the surrounding parentheses.
                sClients = sClients.Substring(0, sClients.Length - 3);
            }

            // Get all systems
            string sQuery = "";
            sQuery = "select [trc_Computer].[Id] [ComputerId], [PCManufacturer] [Manufacturer], [PCModel], [hasBattery], [OperatingSystem],[ExactOS], [Architecture], [LastPingDate], [LastLoggedInUser], [PCModel] [Description], [Name], (SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where [pe_loginrelation].[host_id]=[trc_computer].[id]) [sFriendlyName], (SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where [pe_loginrelation].[host_id]=[trc_computer].[id]) [sLogin], ";
            sQuery += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}'"; // Driver 36fc9e60-c465-11cf-8056-444553540000 should be the generic version of a touch screen, but we are not using that version, and it generates false positives so do not add it
            sQuery += " and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
            // The count is passed on as text to GetImageForPC, so any computer with at least one
            // matching WMI row gives a non-zero value.
            sQuery += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and ComputerId=trc_Computer.id) [isWorkStation] ";
            sQuery += "from trc_Computer ";

            // The same client OR chain is reused for the software query below, so both queries are
            // limited to the same set of clients.
            sQuery = sQuery + "where (" + sClients + ")  AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) AND ([OperatingSystem] IS NULL OR [OperatingSystem] not like 'docking' ) ";

            clsString lostrings = new clsString();
            // The lookup tables below are loaded once, in full, and then searched in memory with
            // Select for each computer, instead of running one SQL query per computer.
            DataTable ldtSystems = lodb.GetDataTable(sQuery, true);
            DataTable ldtKeysDirect = lodb.GetDataTable("SELECT * FROM [pe_license_key] JOIN [pe_license_key_relation] ON pe_license_key_relation.license_key=pe_license_key.table_id  join pe_license_content on pe_license_content.license_id=pe_license_key.license_id", true);
            DataTable ldtKeys = lodb.GetDataTable("select * from pe_license_content join pe_license_key on pe_license_key.license_id=pe_license_content.license_id join pe_license on pe_license.license_id=pe_license_key.license_id", true);
            DataTable ldtSoftware = lodb.GetDataTable("select pe_Software.*, pe_Package.PackageComment from pe_Software join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID where PackageTypeID='9EC362A5-E60C-44B0-A9CC-BF70EA84BA30' and (" + sClients + ")", true);
            DataTable ldtOS = lodb.GetDataTable("SELECT * FROM [pe_OS]", true);
            DataTable ldtXMLHardware = lodb.GetDataTable("select * from trc_rawWMI where WMIConfigId='3cc5269e-1b65-4c1b-9321-b6b310666cd7'", true);

            // Columns added after loading start as DBNull in every row, and ToString on DBNull
            // gives "". The empty checks further down depend on that.
            ldtSystems.Columns.Add("shelper_manufacturer", typeof(string));
            ldtSystems.Columns.Add("shelper_product", typeof(string));
            ldtSystems.Columns.Add("shelper_version", typeof(string));
            ldtSystems.Columns.Add("shelper_image", typeof(string));
            ldtSystems.Columns.Add("shelper_login", typeof(string));
            ldtSystems.Columns.Add("LicenseKey", typeof(string));

            foreach (DataRow ldrSystem in ldtSystems.Rows)
            {
                string sDisplayVersion = "";
                string sCaption = "";
                try
                {
                    // If several WMI rows exist for one computer, each iteration overwrites the
                    // values, so the last matching row wins. When none match, both strings stay ""
                    // and the version and product come out blank.
                    foreach (DataRow ldrXMLHardware in ldtXMLHardware.Select("computerid='" + ldrSystem["computerid"].ToString() + "'"))
                    {
                        sDisplayVersion = ldrXMLHardware["value1"].ToString();
                        sCaption = clsString.GetWindowsEditionFromWMI(ldrXMLHardware["name"].ToString());
                    }
                }
                catch
                {
                }

                // The owner text comes from GetPCOwner, which receives the last logged-in user,
                // the related login and its friendly name.
                ldrSystem["shelper_login"] = lostrings.GetPCOwner(ldrSystem["LastLoggedInUser"].ToString(), ldrSystem["sLogin"].ToString(), ldrSystem["sFriendlyName"].ToString(), lsServerMapPath, true);              

                ldrSystem["shelper_version"] = clsString.GetWindowsVersionFromBuild(sCaption, sDisplayVersion);                

                // The manufacturer is always "Microsoft" here, so the later sort by manufacturer
                // and product is in effect a sort by edition caption.
                ldrSystem["shelper_manufacturer"] = "Microsoft";

                ldrSystem["shelper_product"] = sCaption;

                // The image path is the server path, then "/Content/images/", then the file name
                // that GetImageForPC picks from the battery, vendor, model, OS, touch and
                // workstation values.
                ldrSystem["shelper_image"] = lsServerMapPath + "/Content/images/" + lostrings.GetImageForPC(ldrSystem["hasbattery"].ToString(), ldrSystem["Manufacturer"].ToString(), ldrSystem["PCModel"].ToString(), ldrSystem["OperatingSystem"].ToString(), ldrSystem["hastouch"].ToString(), ldrSystem["isworkstation"].ToString());

                string sOSTitle = "";
                try
                {
                    // The edition caption is matched against the long OS title in pe_OS to find
                    // the short title. Indexing [0] on an empty result throws, the catch swallows
                    // it, and sOSTitle stays "".
                    sOSTitle = ldtOS.Select("OSLongTitle='" + sCaption + "'")[0]["ostitle"].ToString();
                }
                catch
                {

                }
                string sSoftwareId = "";
                if (sOSTitle != "")
                {
                    try
                    {
                        // The short OS title is matched to a package comment to find the software
                        // id. This step runs only when an OS title was found; otherwise the
                        // license key stays blank.
                        sSoftwareId = ldtSoftware.Select("PackageComment='" + sOSTitle + "'")[0]["softwareid"].ToString();
                    }
                    catch
                    {
                    }
                }
                if (sSoftwareId != "")
                {
                    try
                    {
                        // Looks first for a key tied directly to this computer and this software.
                        // Sorting by sKey descending means the highest key value is used when
                        // several match.
                        ldrSystem["licensekey"] = ldtKeysDirect.Select("ComputerId='" + ldrSystem["computerid"].ToString() + "' AND [software_id]='" + sSoftwareId + "'", "sKey DESC")[0]["sKey"].ToString();
                    }
                    catch
                    {
                    }
                    if (ldrSystem["licensekey"].ToString() == "")
                    {
                        try
                        {
                            // The fallback runs only when no direct key relation exists for this
                            // software on any computer. It then takes the highest sKey among all
                            // keys of the software. If direct relations exist but none for this
                            // computer, the key stays blank.
                            if (ldtKeysDirect.Select("[software_id]='" + sSoftwareId + "'").Length == 0)
                            {
                                ldrSystem["licensekey"] = ldtKeys.Select("software_id='" + sSoftwareId + "'", "sKey DESC")[0]["sKey"].ToString();
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            
            // Clone copies only the schema, so the final table starts empty with the same columns,
            // including the helper columns.
            DataTable ldtSystemsFinal = ldtSystems.Clone();

            // An empty filter returns every row, ordered by manufacturer and then product. Copying
            // the rows in this order is what gives the returned table its sort.
            DataRow[] ldrSystems = ldtSystems.Select("", "shelper_manufacturer ASC, shelper_product ASC");
            foreach (DataRow ldrSystem in ldrSystems)
            {
                try
                {
                    DataRow ldrSystemNew = ldtSystemsFinal.NewRow();
                    foreach(DataColumn ldcSystem in ldtSystems.Columns)
                    {
                        // Values are copied column by column by name. A row that fails to copy is
                        // skipped by the catch, not reported.
                        ldrSystemNew[ldcSystem.ColumnName] = ldrSystem[ldcSystem.ColumnName];
                    }
                    ldtSystemsFinal.Rows.Add(ldrSystemNew);
                }
                catch
                {
                    
                }
            }

            lostrings = null;

            lodb.Connected = false;
            lodb = null;
            return ldtSystemsFinal;
        }
        public DataTable GetTracesMemoryByComputer2(string lsConnectionString, string lsServerMapPath, string lsClientId, bool lbIncludeDead, string lsHostDeadDays)
        {
            clsDB lodb = new clsDB("");
            lodb.ConnectionString = lsConnectionString;
            lodb.TimeOut = 1800;
            lodb.Connected = true;

            string sQuery = "";
            // Manufacturer is selected as an empty string and hasBattery is converted to text, so
            // these columns hold strings.
            sQuery += "select [trc_Computer].[Id] [ComputerId], '' [Manufacturer], [MemoryBytes], [LastLoggedInUser], PCModel, CONVERT(nvarchar,[hasBattery]) [hasBattery], [OperatingSystem],[ExactOS], [architecture], [LastPingDate], [trc_Computer].[Name], (SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_Computer].[id] ) [sFriendlyName], (SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_Computer].[id] ) [sLogin]  ";
            sQuery += "from trc_Computer ";
            sQuery = sQuery + "where [clientid]='" + (lsClientId ?? "").Replace("'", "''") + "' ";
            if (!lbIncludeDead)
            {
                // Builds the cutoff from the number of days given as text. For example "30" keeps
                // only computers whose last ping is later than the date 30 days before today,
                // written as yyyy-MM-dd. Text that is not a number throws here, outside any catch.
                sQuery = sQuery + "AND [LastPingDate]>'" + DateTime.Now.AddDays(Convert.ToInt32(-Convert.ToInt32(lsHostDeadDays))).ToString("yyyy-MM-dd") + "' ";
            }
            sQuery = sQuery + "AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";
            // iPhone and iPad models and docking entries are kept out of the report.
            sQuery = sQuery + "AND ([PCModel] IS NULL OR NOT ([PCModel] LIKE 'iphone%' OR [PCModel] LIKE 'ipad%'))  ";
            sQuery = sQuery + "AND ([OperatingSystem] IS NULL OR NOT ([OperatingSystem]='Docking')) ";

            DataTable ldtSystems = lodb.GetDataTable(sQuery, true);

            clsString lostrings = new clsString();

            ldtSystems.Columns.Add("shelper_manufacturer", typeof(string));
            ldtSystems.Columns.Add("shelper_product", typeof(string));
            ldtSystems.Columns.Add("shelper_image", typeof(string));
            ldtSystems.Columns.Add("shelper_login", typeof(string));

            foreach (DataRow ldrSystem in ldtSystems.Rows)
            {
                ldrSystem["shelper_login"] = lostrings.GetPCOwner(ldrSystem["LastLoggedInUser"].ToString(), ldrSystem["sLogin"].ToString(), ldrSystem["sFriendlyName"].ToString(), lsServerMapPath, true);

                try
                {
                    ldrSystem["shelper_manufacturer"] = "Microsoft";

                    // Divides bytes by 1024 twice with integer division, giving whole MiB. For
                    // example 8589934592 becomes "8192". Empty or DBNull MemoryBytes makes
                    // Convert.ToInt64 throw, and the product is left blank.
                    ldrSystem["shelper_product"] = Convert.ToString(Convert.ToInt64(ldrSystem["MemoryBytes"].ToString()) / 1024/ 1024);
                }
                catch
                {

                }              

                // Every computer in this report gets the same generic host image.
                ldrSystem["shelper_image"] = lsServerMapPath + "/Content/images/host_d.svg";
            }


            DataTable ldtSystemsFinal = ldtSystems.Clone();

            // shelper_product is a string column, so the sort is textual. For example "16384"
            // sorts before "8192".
            DataRow[] ldrSystems = ldtSystems.Select("", "shelper_manufacturer ASC, shelper_product ASC");
            foreach (DataRow ldrSystem in ldrSystems)
            {
                try
                {
                    // Keeps only products of three or more characters, that is 100 MiB or more.
                    // For example "512" is kept, while "64" and blank values are dropped.
                    if (ldrSystem["shelper_product"].ToString().Length > 2)
                    {
                        DataRow ldrSystemNew = ldtSystemsFinal.NewRow();
                        foreach (DataColumn ldcSystem in ldtSystems.Columns)
                        {
                            ldrSystemNew[ldcSystem.ColumnName] = ldrSystem[ldcSystem.ColumnName];
                        }
                        ldtSystemsFinal.Rows.Add(ldrSystemNew);
                    }
                }
                catch
                {

                }
            }

            lostrings = null;

            lodb.Connected = false;
            lodb = null;
            return ldtSystemsFinal;
        }
        public DataTable GetTracesYearByComputer2(string lsConnectionString, string lsServerMapPath, string lsClientId, bool lbIncludeDead, string lsHostDeadDays)
        {
            clsDB lodb = new clsDB("");
            lodb.ConnectionString = lsConnectionString;
            lodb.TimeOut = 1800;
            lodb.Connected = true;

            // Loaded once and searched in memory for each computer. The name of the matching WMI
            // row is used as the processor text.
            DataTable ldtXMLHardware = lodb.GetDataTable("select * from trc_rawWMI where WMIConfigId='4CF7A47D-0F42-4091-A7F7-B58A5BC2EC69'", true);


            string sQuery = "";
            sQuery += "select min(convert(nvarchar(36),trc_rawDriver.Id)), [trc_Computer].[Id] [ComputerId], MIN([Manufacturer]) [Manufacturer], MIN(trc_rawDriver.[Name]) [Description], MIN([LastLoggedInUser]) [LastLoggedInUser], MIN([PCModel]) [PCModel], MIN(CONVERT(nvarchar,[hasBattery])) [hasBattery], MIN([OperatingSystem]) [OperatingSystem], min(ExactOS) [ExactOS], MIN([architecture]) [architecture], MIN([LastPingDate]) [LastPingDate], MIN([trc_Computer].[Name]) [Name], (SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawDriver].[computerid] ) [sFriendlyName], (SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] where  [pe_loginrelation].[host_id]=[trc_rawDriver].[computerid] ) [sLogin]  ";
            sQuery += "from trc_Computer ";
            // The left join keeps computers without a matching driver row. Grouping by computer
            // then folds any number of driver rows into one row per computer, and the MIN
            // aggregates pick one value for each column.
            sQuery += "left outer join trc_rawDriver on trc_rawDriver.ComputerId=trc_Computer.Id and trc_rawDriver.ClassGuid='{50127dc3-0f36-415e-a6cc-4cb3be910b65}' ";
            sQuery = sQuery + "where [clientid]='" + (lsClientId ?? "").Replace("'", "''") + "' ";
            if (!lbIncludeDead)
            {
                // Same dead-host cutoff as in the memory report: lsHostDeadDays is read as a
                // number of days back from today.
                sQuery = sQuery + "AND [LastPingDate]>'" + DateTime.Now.AddDays(Convert.ToInt32(-Convert.ToInt32(lsHostDeadDays))).ToString("yyyy-MM-dd") + "' ";
            }
            sQuery = sQuery + "AND ([trc_Computer].[Deleted] IS NULL OR [trc_Computer].[Deleted]=0) ";
            sQuery = sQuery + "AND ([PCModel] IS NULL OR NOT ([PCModel] LIKE 'iphone%' OR [PCModel] LIKE 'ipad%'))  ";
            sQuery = sQuery + "AND ([OperatingSystem] IS NULL OR NOT ([OperatingSystem]='Docking')) ";
            sQuery = sQuery + "group by trc_Computer.Id, trc_rawDriver.ComputerId ";

            DataTable ldtSystems = lodb.GetDataTable(sQuery, true);

            clsString lostrings = new clsString();

            ldtSystems.Columns.Add("shelper_manufacturer", typeof(string));
            ldtSystems.Columns.Add("shelper_product", typeof(string));
            ldtSystems.Columns.Add("shelper_image", typeof(string));
            ldtSystems.Columns.Add("shelper_login", typeof(string));

            foreach (DataRow ldrSystem in ldtSystems.Rows)
            {
                ldrSystem["shelper_login"] = lostrings.GetPCOwner(ldrSystem["LastLoggedInUser"].ToString(), ldrSystem["sLogin"].ToString(), ldrSystem["sFriendlyName"].ToString(), lsServerMapPath, true);

         

                string sDriverMfr = "";
                // When several WMI rows match, the last one overwrites the others. With no match
                // the processor text stays "".
                foreach (DataRow ldrDriver in ldtXMLHardware.Select("computerid='" + ldrSystem["computerid"].ToString() + "'"))
                {
                    sDriverMfr = ldrDriver["name"].ToString();
                }

                try
                {
                    ldrSystem["shelper_manufacturer"] = sDriverMfr;

                    // The product column gets the year that GetProcessorYear returns for the
                    // processor text, with an empty second argument.
                    ldrSystem["shelper_product"] = clsString.GetProcessorYear(sDriverMfr, "");
                }
                catch
                {

                }

                ldrSystem["shelper_image"] = lsServerMapPath + "/Content/images/host_d.svg";
            }


            DataTable ldtSystemsFinal = ldtSystems.Clone();

            DataRow[] ldrSystems = ldtSystems.Select("", "shelper_manufacturer ASC, shelper_product ASC");
            foreach (DataRow ldrSystem in ldrSystems)
            {
                try
                {
                    // Computers for which no year could be derived are left out of the result.
                    if( ldrSystem["shelper_product"].ToString() != "" )
                    {
                        DataRow ldrSystemNew = ldtSystemsFinal.NewRow();
                        foreach (DataColumn ldcSystem in ldtSystems.Columns)
                        {
                            ldrSystemNew[ldcSystem.ColumnName] = ldrSystem[ldcSystem.ColumnName];
                        }
                        ldtSystemsFinal.Rows.Add(ldrSystemNew);                   
                    }
                }
                catch
                {

                }
            }

            lostrings = null;

            lodb.Connected = false;
            lodb = null;
            return ldtSystemsFinal;
        }
        public DataTable GetBackups(string lsConnectionString, string lsServerMapPath, string lsComputerId)
        {
            clsDB lodb = new clsDB("");
            lodb.ConnectionString = lsConnectionString;
            lodb.TimeOut = 1800;
            lodb.Connected = true;

            string sQuery = "";
            // The file size is divided by 1024 three times in SQL. With an integer column this
            // truncates, so 5368709120 becomes 5.
            sQuery += "SELECT pe_InternalBackup.table_id, trc_Computer.Name, sFileName, iFileSize / 1024 / 1024 / 1024 [iFileSize] , dLastModified, pe_TaskBackupRestore.Id [TaskRestoreId], [pe_InternalBackup].[sShare], ";
            sQuery += "(SELECT TOP(1) [sTitle] FROM [pe_InternalBackupShares] WHERE [pe_InternalBackupShares].[sShare]=[pe_InternalBackup].[sShare]) [sTitle] ";
            sQuery += "FROM [pe_InternalBackup] ";
            // Backup files are tied to their restore task by matching the first 36 characters of
            // the file name to the task id as text. The task in turn gives the computer.
            sQuery += "JOIN pe_TaskBackupRestore on CONVERT(nvarchar(36),pe_TaskBackupRestore.Id)=SUBSTRING(sfilename,1,36) JOIN [trc_Computer] ON [trc_Computer].[Id]=pe_TaskBackupRestore.[computerid] ";
            // Excludes backups whose task id already appears as the parameter of a deletebackup
            // broker task. The second check below does the same comparison without converting the
            // parameter to text.
            sQuery += "WHERE (SELECT TOP(1) [Id] FROM [pe_BrokerTask] WHERE CONVERT(nvarchar(36),[pe_BrokerTask].[sParameter])=CONVERT(nvarchar(36),pe_TaskBackupRestore.Id) AND [sCommand]='deletebackup') IS NULL ";
            sQuery = sQuery + "AND ([trc_Computer].[Id] ='" + (lsComputerId ?? "").Replace("'", "''") + "') ";
            sQuery += "AND (SELECT TOP(1) [Id] FROM [pe_BrokerTask] WHERE [sCommand]='deletebackup' AND [sParameter]=pe_taskBackupRestore.Id) IS NULL ";

            DataTable ldtBackups = lodb.GetDataTable(sQuery, true);
            ldtBackups.Columns.Add("shelper_title", typeof(string));
            ldtBackups.Columns.Add("shelper_filename", typeof(string));
            ldtBackups.Columns.Add("simage_local", typeof(string));
            ldtBackups.Columns.Add("simage_localusb", typeof(string));
            ldtBackups.Columns.Add("simage_network", typeof(string));
            long lnTotalSize = 0;
            foreach (DataRow ldrBackup in ldtBackups.Rows)
            {
                ldrBackup["simage_local"] = lsServerMapPath + "/content/images/transparent.png";
                ldrBackup["simage_localusb"] = lsServerMapPath + "/content/images/transparent.png";
                ldrBackup["simage_network"] = lsServerMapPath + "/content/images/transparent.png";
                // The share path is lowercased, so "C:\Backups" also counts as a local backup.
                if (ldrBackup["sShare"].ToString().ToLower().Contains("c:\\"))
                {
                    ldrBackup["simage_local"] = lsServerMapPath + "/content/images/tick-button-green.svg";
                }
                // A share on drive d: or e: marks the row as stored on local USB.
                if (ldrBackup["sShare"].ToString().ToLower().Contains("d:\\") || ldrBackup["sShare"].ToString().ToLower().Contains("e:\\"))
                {
                    ldrBackup["simage_localusb"] = lsServerMapPath + "/content/images/tick-button-green.svg";
                }
                // A title found in pe_InternalBackupShares for the share marks the row as a
                // network copy.
                if (ldrBackup["sTitle"].ToString() != "")
                {
                    ldrBackup["simage_network"] = lsServerMapPath + "/content/images/tick-button-green.svg";
                }

                
                // The lowercased file name is the key for merging rows that describe the same
                // backup file.
                ldrBackup["shelper_filename"] = ldrBackup["sFileName"].ToString().ToLower();
                ldrBackup["shelper_title"] = "";
                try
                {
                    ldrBackup["shelper_title"] = ldrBackup["sTitle"].ToString();
                }
                catch
                {

                }
                try
                {
                    lnTotalSize += Convert.ToInt64(ldrBackup["iFileSize"]);
                }
                catch
                {

                }
            }

            DataTable ldtBackupsDone = ldtBackups.Clone();
                        
            string lsAddedFileName = "";

            // Sorting by file name puts duplicates next to each other. lsAddedFileName holds the
            // previous name, so only the first row of each run of equal names is copied.
            foreach (DataRow ldrBackup in ldtBackups.Select("", "shelper_filename asc"))
            {
                if (lsAddedFileName != ldrBackup["shelper_filename"].ToString())
                {
                    DataRow ldrBackupNew = ldtBackupsDone.NewRow();
                    foreach (DataColumn ldcSystem in ldtBackups.Columns)
                    {
                        ldrBackupNew[ldcSystem.ColumnName] = ldrBackup[ldcSystem.ColumnName];
                    }

                    // Each flag is merged across all rows with the same file name: if any copy is
                    // ticked, the merged row is ticked. For example, one copy on a C:\ share and
                    // one on a network share give a single row with both the local and the network
                    // tick.
                    if (ldtBackups.Select("shelper_filename='" + ldrBackup["shelper_filename"] + "' AND [simage_local]<>'" + lsServerMapPath + "/content/images/transparent.png'").Length != 0)
                    {
                        ldrBackupNew["simage_local"] = lsServerMapPath + "/content/images/tick-button-green.svg";
                    }
                    if (ldtBackups.Select("shelper_filename='" + ldrBackup["shelper_filename"] + "' AND [simage_localusb]<>'" + lsServerMapPath + "/content/images/transparent.png'").Length != 0)
                    {
                        ldrBackupNew["simage_localusb"] = lsServerMapPath + "/content/images/tick-button-green.svg";
                    }
                    if (ldtBackups.Select("shelper_filename='" + ldrBackup["shelper_filename"] + "' AND [simage_network]<>'" + lsServerMapPath + "/content/images/transparent.png'").Length != 0)
                    {
                        ldrBackupNew["simage_network"] = lsServerMapPath + "/content/images/tick-button-green.svg";
                    }
                    if (ldtBackups.Select("shelper_filename='" + ldrBackup["shelper_filename"] + "' AND [shelper_title]<>''").Length != 0)
                    {
                        // The title comes from the first row with this file name that has a
                        // non-empty title, so a row with a blank title still gets the name of the
                        // network share.
                        ldrBackupNew["shelper_title"] = ldtBackups.Select("shelper_filename='" + ldrBackup["shelper_filename"] + "' AND [shelper_title]<>''")[0]["shelper_title"].ToString();
                    }

                    ldtBackupsDone.Rows.Add(ldrBackupNew);
                }
                // Updated on every row, including skipped duplicates, so the comparison always
                // uses the file name just seen.
                lsAddedFileName = ldrBackup["shelper_filename"].ToString();
            }

            lodb.Connected = false;
            lodb = null;
            return ldtBackupsDone;
        }
    }
}
