/*
 * Sorts snapshot entries into named sections and builds two DataTables for robot task screens from
 * the database. The classifier takes an entry type ("applications", "file" or "registry") and a
 * path, lowercases the path, and runs ordered prefix and substring tests in which later matches
 * overwrite earlier ones. It returns the name of a SectionType value, or an empty string when the
 * type is none of the three. Both data methods open a clsDB with TimeOut 1800 and switch the
 * session to READ UNCOMMITTED before querying. After the queries they set it back to READ
 * COMMITTED and disconnect. The computers method merges the free-PC rows from clsReport with
 * hardware, WMI, package-icon and OS-image lookups into a table with fixed columns.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Data.OleDb;
using System.Data.SqlTypes;
using System.Security.Cryptography;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// lsName must not be null because it is lowercased before any test. All comparisons use
        /// the lowercase copy, so the result does not depend on the case of the input path.
        /// </summary>
        public static string robottaskGetDataSnapshotsContentSection(string lsType, string lsName)
        {
            // The empty string marks "no section chosen yet", and several later steps test for it
            // before they assign a section. Any unknown lsType falls through every branch and
            // returns it unchanged.
            string lsReturn = "";
            string lsName2LCase = lsName.ToLower();
            // Only the registry branch reads this flag. Its later root checks (HKLM software,
            // SYSTEM, HKCU) are skipped once an earlier rule has matched.
            bool lbSectionFound = false;

            if (lsType == "applications")
            {
                // The name is not examined, so every application entry gets the same section.
                lsReturn = SectionType.OtherGeneral.ToString();
            }

            if (lsType == "file")
            {
                //shortcuts
                if (lsName2LCase.EndsWith(".lnk") || lsName2LCase.EndsWith(".url"))
                {
                    lsReturn = SectionType.SystemShortcut.ToString();
                    if ((lsName2LCase.Contains("\\users\\")) && (!lsName2LCase.Contains("\\users\\public\\")))
                    {
                        lsReturn = SectionType.UserShortcut.ToString();
                    }
                }
                //attempt on unknown
                if (lsReturn == "")
                {
                    //system areas
                    if (lsName2LCase.StartsWith("c:\\program files\\"))
                    {
                        // Coarse top-level areas are tested first, and later refinement steps
                        // narrow them down.
                        lsReturn = SectionType.ProgramFiles.ToString(); lbSectionFound = true;
                    }
                    // "c:\program files (x86)\" does not begin with "c:\program files\", because a
                    // space follows "files" rather than a backslash, so it needs its own test.
                    if (lsName2LCase.StartsWith("c:\\program files (x86)\\"))
                    {
                        lsReturn = SectionType.ProgramFiles.ToString(); lbSectionFound = true;
                    }
                    if (lsName2LCase.StartsWith("c:\\programdata\\"))
                    {
                        lsReturn = SectionType.ProgramData.ToString(); lbSectionFound = true;
                    }
                    if (lsName2LCase.StartsWith("c:\\users\\"))
                    {
                        lsReturn = SectionType.UsersMain.ToString(); lbSectionFound = true;
                    }

                    // The literals are lowercased at run time because they are written in mixed
                    // case. Compared as written, they could never match the lowercase path.
                    if (lsName2LCase.StartsWith("c:\\Windows\\System32\\DriverStore\\FileRepository\\".ToLower()))
                    {
                        lsReturn = SectionType.Drivers.ToString(); lbSectionFound = true;
                    }
                    if (lsName2LCase.StartsWith("c:\\Windows\\System32\\Drivers\\".ToLower()))
                    {
                        lsReturn = SectionType.Drivers.ToString(); lbSectionFound = true;
                    }
                    if (lsName2LCase.StartsWith("c:\\Windows\\System32\\Spool\\Drivers\\".ToLower()))
                    {
                        lsReturn = SectionType.Drivers.ToString(); lbSectionFound = true;
                    }
                    if (lsName2LCase.StartsWith("c:\\Windows\\INF\\".ToLower()))
                    {
                        lsReturn = SectionType.Drivers.ToString(); lbSectionFound = true;
                    }
                    // This has no trailing backslash, so it matches both "catroot" and "catroot2"
                    // folders.
                    if (lsName2LCase.StartsWith("c:\\Windows\\System32\\CatRoot".ToLower()))
                    {
                        lsReturn = SectionType.Drivers.ToString(); lbSectionFound = true;
                    }
                    if (lsName2LCase.StartsWith("c:\\Windows\\Fonts\\".ToLower()))
                    {
                        lsReturn = SectionType.Fonts.ToString(); lbSectionFound = true;
                    }

                    // The fallback applies only when no earlier rule matched, so drivers and fonts
                    // under c:\windows keep their own sections.
                    if ((lsReturn == "") && (lsName2LCase.StartsWith("c:\\windows\\")))
                    {
                        lsReturn = SectionType.WindowsMain.ToString(); lbSectionFound = true;
                    }
                }

                // Each refinement runs only on its coarse section. Example: "c:\program files
                // (x86)\common files\x.dll" goes from ProgramFiles to CommonFiles.
                if (lsReturn == SectionType.ProgramFiles.ToString())
                {
                    if (lsName2LCase.Contains("c:\\program files\\common files\\")) { lsReturn = SectionType.CommonFiles.ToString(); }
                    if (lsName2LCase.Contains("c:\\program files (x86)\\common files\\")) { lsReturn = SectionType.CommonFiles.ToString(); }
                }
                if (lsReturn == SectionType.ProgramData.ToString())
                {
                    if (lsName2LCase.Contains("c:\\programdata\\package cache\\")) { lsReturn = SectionType.PackageCache.ToString(); }
                }
                // Only generic c:\windows paths get here, so "c:\windows\system32\drivers\..." is
                // already Drivers and skips these tests. Example: "c:\windows\syswow64\a.exe"
                // becomes WindowsSysWow64.
                if (lsReturn == SectionType.WindowsMain.ToString())
                {
                    if (lsName2LCase.Contains("c:\\windows\\winsxs\\")) { lsReturn = SectionType.WindowsWinSxS.ToString(); }
                    if (lsName2LCase.Contains("c:\\windows\\syswow64\\")) { lsReturn = SectionType.WindowsSysWow64.ToString(); }
                    if (lsName2LCase.Contains("c:\\windows\\system32\\")) { lsReturn = SectionType.WindowsSystem32.ToString(); }
                    if (lsName2LCase.Contains("c:\\windows\\microsoft.net\\")) { lsReturn = SectionType.WindowsMicrosoftNET.ToString(); }
                    if (lsName2LCase.Contains("c:\\windows\\prefetch\\")) { lsReturn = SectionType.WindowsPrefetch.ToString(); }
                    if (lsName2LCase.Contains("c:\\windows\\installer\\")) { lsReturn = SectionType.WindowsInstallerCache.ToString(); }
                    if (lsName2LCase.Contains("c:\\windows\\softwaredistribution\\")) { lsReturn = SectionType.WindowsSoftwareDistribution.ToString(); }
                    if (lsName2LCase.Contains("c:\\windows\\apppatch\\")) { lsReturn = SectionType.WindowsAppPatch.ToString(); }
                }

                // This is applied whatever section was chosen before. Example:
                // "c:\windows\system32\drivers\etc\hosts" first becomes Drivers and then
                // DriversETC.
                if (lsName2LCase.Contains("\\system32\\drivers\\etc")) { lsReturn = SectionType.DriversETC.ToString(); }




                // This matches "\windows\" anywhere in the path, not only under c:, and overrides
                // earlier sections such as Drivers or WindowsSystem32.
                if (lsName2LCase.Contains("\\windows\\"))
                {
                    if (lsName2LCase.EndsWith(".dll"))
                    {
                        // The flag is set when the file name starts with one of the listed runtime
                        // library stems. Example: "c:\windows\system32\msvcp140.dll" becomes
                        // WindowsCppRuntime.
                        bool lbPartialMatch = false;
                        if (lsName2LCase.Contains("\\mfc")) { lbPartialMatch = true; }
                        if (lsName2LCase.Contains("\\atl100")) { lbPartialMatch = true; }
                        if (lsName2LCase.Contains("\\mfc")) { lbPartialMatch = true; }
                        if (lsName2LCase.Contains("\\msvcp")) { lbPartialMatch = true; }
                        if (lsName2LCase.Contains("\\msvcr")) { lbPartialMatch = true; }
                        if (lsName2LCase.Contains("\\vcamp")) { lbPartialMatch = true; }
                        if (lsName2LCase.Contains("\\vccorlib")) { lbPartialMatch = true; }
                        if (lsName2LCase.Contains("\\vcomp")) { lbPartialMatch = true; }
                        if (lsName2LCase.Contains("\\vcruntime")) { lbPartialMatch = true; }
                        if (lsName2LCase.Contains("\\concrt")) { lbPartialMatch = true; }
                        if (lsName2LCase.Contains("\\msxml")) { lbPartialMatch = true; }
                        // Copies inside winsxs keep the section they already had, so a runtime DLL
                        // under "c:\windows\winsxs\" stays WindowsWinSxS.
                        if ((lbPartialMatch) && (!lsName2LCase.Contains("\\winsxs\\")))
                        {
                            lsReturn = SectionType.WindowsCppRuntime.ToString();
                        }
                    }
                    // This runs after the DLL check and so overrides it for any path under Windows
                    // that contains this folder.
                    if (lsName2LCase.Contains("\\downloaded installations\\")) { lsReturn = SectionType.DownloadedInstallations.ToString(); }
                }

                if (lsReturn == SectionType.UsersMain.ToString())
                {
                    if (lsName2LCase.Contains("\\appdata\\local\\")) { lsReturn = SectionType.UsersLocalAppData.ToString(); }
                    if (lsName2LCase.Contains("\\appdata\\roaming\\")) { lsReturn = SectionType.UsersAppData.ToString(); }
                }

                if (lsReturn == "")
                {
                    // This is the same text that SectionType.Other.ToString() gives in the
                    // registry branch, so both branches report unknown entries alike.
                    lsReturn = "Other";
                }
            }

            //registry
            if (lsType == "registry")
            {
                //classes
                if (lsName2LCase.StartsWith("hkey_local_machine\\software\\classes\\"))
                {
                    // Native and wow6432node class keys share one coarse section and are refined
                    // below. Setting the flag stops the later root checks from replacing it.
                    lsReturn = SectionType.HKCRMain.ToString();
                    lbSectionFound = true;
                };
                if (lsName2LCase.StartsWith("hkey_local_machine\\software\\wow6432node\\classes\\"))
                {
                    lsReturn = SectionType.HKCRMain.ToString();
                    lbSectionFound = true;
                };

                // Later tests overwrite earlier ones, so a key that matches several gets the last
                // one. Because any "\." is tested last, extension keys win. Example:
                // "...\classes\.txt\shellnew" becomes HKCRExtension.
                if (lsReturn == SectionType.HKCRMain.ToString())
                {
                    if (lsName2LCase.Contains("\\classes\\installer\\")) { lsReturn = SectionType.HKCRInstaller.ToString(); }
                    if (lsName2LCase.Contains("\\interface\\")) { lsReturn = SectionType.HKCRInterface.ToString(); }
                    if (lsName2LCase.Contains("\\appid\\")) { lsReturn = SectionType.HKCRAppId.ToString(); }
                    if (lsName2LCase.Contains("\\applications\\")) { lsReturn = SectionType.HKCRApplications.ToString(); }
                    if (lsName2LCase.Contains("\\mime\\")) { lsReturn = SectionType.HKCRMIME.ToString(); }
                    if (lsName2LCase.Contains("\\protocols\\")) { lsReturn = SectionType.HKCRProtocols.ToString(); }
                    if (lsName2LCase.Contains("\\record\\")) { lsReturn = SectionType.HKCRRecord.ToString(); }
                    if (lsName2LCase.Contains("\\clsid\\") || lsName2LCase.EndsWith("\\clsid")) { lsReturn = SectionType.HKCRCLSID.ToString(); }
                    if (lsName2LCase.Contains("\\typelib\\")) { lsReturn = SectionType.HKCRTypeLib.ToString(); }
                    if (lsName2LCase.Contains("\\.")) { lsReturn = SectionType.HKCRExtension.ToString(); }
                    // A class key that matched no sub-area is treated as a ProgId. Example:
                    // "hkey_local_machine\software\classes\txtfile" becomes HKCRProgId.
                    if(lsReturn==SectionType.HKCRMain.ToString())
                        lsReturn = SectionType.HKCRProgId.ToString();
                }

                //machine section
                if (lsName2LCase.Contains("\\software\\microsoft\\active setup\\")) { lsReturn = SectionType.HKLMActiveSetup.ToString(); lbSectionFound = true;}
                // Like the active setup test, these substring tests apply under any root and
                // override an HKCR section already chosen. They also set the flag, so the root
                // blocks below are skipped.
                if (lsName2LCase.Contains("\\app paths\\")) { lsReturn = SectionType.HKLMAppPaths.ToString(); lbSectionFound = true; }
                if (lsName2LCase.Contains("\\odbc.ini\\")) { lsReturn = SectionType.HKLMODBC.ToString(); lbSectionFound = true; }
                if (lsName2LCase.Contains("\\odbcinst.ini\\")) { lsReturn = SectionType.HKLMODBC.ToString(); lbSectionFound = true; }

                // For remaining HKLM software keys, uninstall entries are tested first, then
                // installer entries, then anything else under currentversion. Example:
                // "...\microsoft\windows\currentversion\run" becomes HKLMWindows.
                if ((!lbSectionFound) && (lsName2LCase.StartsWith("hkey_local_machine\\software\\")))
                {
                    if (lsName2LCase.Contains("\\windows\\currentversion\\"))
                    {
                        if (lsName2LCase.Contains("\\windows\\currentversion\\uninstall\\"))
                        {
                            lsReturn = SectionType.HKLMUninstall.ToString();
                            lbSectionFound = true;
                        }
                        else
                        {
                            if (lsName2LCase.Contains("\\currentversion\\installer\\"))
                            {
                                lsReturn = SectionType.HKLMInstaller.ToString();
                            }
                            else
                            {
                                lsReturn = SectionType.HKLMWindows.ToString();
                            }
                            lbSectionFound = true;
                        }
                    }
                    else
                    {
                        // Software keys outside "\windows\currentversion\" fall back to the
                        // general HKLM software section, which is refined for .NET further down.
                        lsReturn = SectionType.HKLMSoftware.ToString();
                        lbSectionFound = true;
                    }
                }

                //system
                if ((!lbSectionFound) && (lsName2LCase.StartsWith("hkey_local_machine\\system\\")))
                {
                    // Every SYSTEM key starts as SYSTEMMain. The services prefix has no trailing
                    // backslash, so it also matches the services key itself.
                    lsReturn = SectionType.SYSTEMMain.ToString();
                    if (lsName2LCase.StartsWith("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services".ToLower()))
                    {
                        lsReturn = SectionType.SYSTEMServices.ToString();
                    }
                    if (lsName2LCase.StartsWith("HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Environment".ToLower()))
                    {
                        // Only environment values whose name ends in "path" are marked. Example:
                        // "...\session manager\environment\path" becomes SYSTEMPath.
                        if (lsName2LCase.EndsWith("Path".ToLower()))
                        {
                            lsReturn = SectionType.SYSTEMPath.ToString();
                        }
                    }
                    lbSectionFound = true;
                }


                //user
                if ((!lbSectionFound) && (lsName2LCase.StartsWith("hkey_current_user\\")))
                {
                    // Every current-user key shares one section unless the internet-settings rule
                    // below overrides it.
                    lsReturn = SectionType.HKCUMain.ToString();
                    lbSectionFound = true;
                }

                //sub areas
                if (lsReturn == SectionType.HKLMSoftware.ToString())
                {
                    // This refines general HKLM software keys that belong to the .NET Framework.
                    if (lsName2LCase.Contains("\\microsoft\\.net framework\\")) { lsReturn = SectionType.HKLMMicrosoftNET.ToString(); }
                }
                if (lsReturn == SectionType.ProgramData.ToString())
                {
                    if (lsName2LCase.Contains("\\microsoft\\windows\\start menu\\")) { lsReturn = SectionType.SystemShortcut.ToString(); }
                }
                // This applies only to SYSTEM keys that are not services or the path value.
                // Example: "...\currentcontrolset\control\class\{...}" becomes SYSTEMDrivers.
                if (lsReturn == SectionType.SYSTEMMain.ToString())
                {
                    if (lsName2LCase.Contains("\\control\\print\\printers")) { lsReturn = SectionType.SYSTEMDrivers.ToString(); }
                    if (lsName2LCase.Contains("\\windows x64\\drivers")) { lsReturn = SectionType.SYSTEMDrivers.ToString(); }
                    if (lsName2LCase.Contains("\\control\\class")) { lsReturn = SectionType.SYSTEMDrivers.ToString(); }
                    if (lsName2LCase.Contains("\\enum\\swd\\printenum")) { lsReturn = SectionType.SYSTEMDrivers.ToString(); }
                    if (lsName2LCase.Contains("\\propertysystem\\")) { lsReturn = SectionType.SYSTEMDrivers.ToString(); }
                }

                // This is tested last and overrides any section, so internet settings under HKCU
                // and HKLM share one section.
                if (lsName2LCase.Contains("\\currentversion\\internet settings\\")) { lsReturn = SectionType.HKLMInternetSettings.ToString(); }

                // Keys under other roots, for example HKEY_USERS, end up here.
                if (lsReturn == "") { lsReturn = SectionType.Other.ToString(); }
            }
            return lsReturn;
        }





        /// <summary>
        /// Lists backup files joined to their restore task and computer, leaving out backups that a
        /// delete task already references, unless the share looks like a local drive path.
        /// </summary>
        public static System.Data.DataTable robottaskGetDataBackup(
            string lsConnectionString
        ) {
            clsDB loDatabase = new clsDB("");
            loDatabase.ConnectionString = lsConnectionString;
            loDatabase.TimeOut = 1800;
            loDatabase.Connected = true;
            // READ UNCOMMITTED lets these long reads go ahead without waiting on locks held by
            // other writers.
            loDatabase.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            //share backup
            string lsSql = "";
            // If iFileSize is an integer column, the division truncates to whole gigabytes.
            // Example: 5,000,000,000 bytes gives 4.
            lsSql += "SELECT pe_InternalBackup.table_id, trc_Computer.Name, trc_Computer.Id ComputerId, sFileName, iFileSize / 1024 / 1024 / 1024 [iFileSize] , dLastModified, pe_TaskBackupRestore.Id [TaskRestoreId], [pe_InternalBackup].[sShare], ";
            // TOP(1) keeps the subquery to a single value, so a share with several title rows
            // still yields one title.
            lsSql += "(SELECT TOP(1) [sTitle] FROM [pe_InternalBackupShares] WHERE [pe_InternalBackupShares].[sShare]=[pe_InternalBackup].[sShare]) [sTitle] ";
            lsSql += "FROM [pe_InternalBackup] ";
            // The first 36 characters of sFileName must equal the restore task Id as text, the
            // length of a GUID string, which ties each backup file to its task.
            lsSql += "JOIN pe_TaskBackupRestore on CONVERT(nvarchar(36),pe_TaskBackupRestore.Id)=SUBSTRING(sfilename,1,36) JOIN [trc_Computer] ON [trc_Computer].[Id]=pe_TaskBackupRestore.[computerid] ";
            lsSql += "WHERE ";
            // A file is kept when no 'deletebackup' broker task points at its restore task,
            // checked both as 36-character text and as a direct comparison.
            lsSql += "((SELECT TOP(1) [Id] FROM [pe_BrokerTask] WHERE CONVERT(nvarchar(36),[pe_BrokerTask].[sParameter])=CONVERT(nvarchar(36),pe_TaskBackupRestore.Id) AND [sCommand]='deletebackup') IS NULL ";
            lsSql += "AND (SELECT TOP(1) [Id] FROM [pe_BrokerTask] WHERE [sCommand]='deletebackup' AND [sParameter]=pe_taskBackupRestore.Id) IS NULL) ";
            lsSql += "OR ";
            // Rows whose share contains ":\" are returned whether or not a delete task exists.
            lsSql += "([sShare] LIKE '%:\\%') ";
            System.Data.DataTable loResults = loDatabase.GetDataTable(lsSql,true);
            // The isolation level is a session setting, so it is set back before the connection
            // closes.
            loDatabase.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDatabase.Connected = false;
            return loResults;
        }

        /// <summary>
        /// Builds the computer grid source by copying rows from the free-PC report and adding icon
        /// paths for software, hardware and operating system per computer.
        /// </summary>
        public static System.Data.DataTable robottaskGetDataComputers(
            string lsClientId,
            string lsTargetProfile2,
            bool lbchkShowOff,
            string lsRequestUrlHost,
            string lsApplicationPath,
            string lsMapPath,
            string lsConnectionString
        ) {
            // These fixed columns define the grid shape, and one row per free PC is added to them
            // later.
            System.Data.DataTable loPCList = new System.Data.DataTable();
            loPCList.Columns.Add("id", typeof(Guid));
            loPCList.Columns.Add("name", typeof(string));
            loPCList.Columns.Add("status", typeof(string));
            loPCList.Columns.Add("task", typeof(string));
            loPCList.Columns.Add("deployid", typeof(string));
            loPCList.Columns.Add("testid", typeof(string));
            loPCList.Columns.Add("releaseid", typeof(string));
            loPCList.Columns.Add("shelper_remotetext", typeof(string));
            loPCList.Columns.Add("shelper_remotetooltip", typeof(string));
            loPCList.Columns.Add("shelper_remoteimage", typeof(string));
            loPCList.Columns.Add("bhelper_remoteimgvisible", typeof(bool));
            loPCList.Columns.Add("shelper_image", typeof(string));
            loPCList.Columns.Add("simage_online", typeof(string));
            loPCList.Columns.Add("simage_os", typeof(string));
            loPCList.Columns.Add("simage_status", typeof(string));
            loPCList.Columns.Add("shelper_hardware", typeof(string));
            loPCList.Columns.Add("simage_software", typeof(string));
            loPCList.Columns.Add("shelper_name", typeof(string));

            writeToLogFile("grdPC start rebind", WelraNex.ClueLogLevel._2_INFO);
            clsReport loReport = new clsReport("");

            clsDB loDatabase = new clsDB("");
            loDatabase.ConnectionString = lsConnectionString;
            loDatabase.TimeOut = 1800;
            loDatabase.Connected = true;
            loDatabase.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            clsString loString = new clsString();
            // Single quotes are doubled so the id can sit inside a SQL string literal, for example
            // a'b becomes a''b, and null becomes an empty string.
            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");
            // The OS image table is loaded once and passed to every per-row OS lookup.
            System.Data.DataTable oOSImages = loDatabase.GetDataTable("SELECT * FROM [pe_os]", true);
            // hasTouch is the Id of the first matching driver of one device class with some device
            // ids excluded, or null. isWorkStation counts WMI rows whose value1 starts with
            // "pci\ven_" and whose value0 is not empty.
            System.Data.DataTable loResult = loDatabase.GetDataTable( "SELECT *, (SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch], (select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] FROM trc_Computer where clientid='" + lsClientIdSql + "'", true);

            string lsRemoteTools = "";
            // If several settings rows match, the last one wins; if none matches, lsRemoteTools
            // stays empty.
            foreach (System.Data.DataRow loRow in loDatabase.GetDataTable("SELECT * FROM [cus_General] WHERE  [client_id]='" + lsClientIdSql + "' AND [sName]='remotetools'", true).Rows)
            {
                try
                {
                    lsRemoteTools = loRow["sValue"].ToString();
                }
                catch { }
            }

            // The report receives the open clsDB by reference, together with the base URL built
            // from host plus application path.
            System.Data.DataTable loPCFree = loReport.GetRobotFreePCs(
                lsClientId, 
                ref loDatabase, 
                lsRequestUrlHost + lsApplicationPath, 
                lsApplicationPath, 
                lsMapPath, 
                lsRemoteTools, 
                true
            );
            
            writeToLogFile("freepc: " + loPCFree.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);

            // The hardware package list is loaded once and handed to every GetLargeImageForPC
            // call.
            System.Data.DataTable loHardwareTypes = loDatabase.GetDataTable("select * from pe_Package join pe_Release on pe_release.packageid=pe_package.packageid where PackageTypeID='01463BF3-2E83-4951-9048-7A6E0885394C'", true);
            writeToLogFile("hardwaretable has: " + loHardwareTypes.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);

            // WMI rows for every computer are loaded in one query and filtered in memory for each
            // PC.
            System.Data.DataTable loWmiHW = loDatabase.GetDataTable("select * from trc_rawWMI where WMIConfigId='3cc5269e-1b65-4c1b-9321-b6b310666cd7'", true);

            string lsFilter = "";

            try
            {
                // With an empty filter, Select returns every row, here sorted by name.
                foreach (System.Data.DataRow lrRow in loPCFree.Select(
                    lsFilter,
                    "name asc" //sort computers by name ascending
                )) {
                    System.Data.DataRow lrRowNew = loPCList.NewRow();
                    lrRowNew["id"] = lrRow["id"];
                    lrRowNew["name"] = lrRow["name"].ToString();
                    // The display name is HTML, with the profile title on a second line.
                    lrRowNew["shelper_name"] = lrRow["name"].ToString() + "<br />" + lrRow["profiletitle"].ToString();
                    lrRowNew["status"] = lrRow["status"].ToString();
                    lrRowNew["deployid"] = lrRow["deploy_id"].ToString();
                    lrRowNew["releaseid"] = lrRow["release_id"].ToString();
                    lrRowNew["task"] = "";
                    lrRowNew["simage_status"] = lrRow["simage_status"].ToString();
                    lrRowNew["shelper_remotetooltip"] = lrRow["shelper_remotetooltip"].ToString();
                    lrRowNew["shelper_remoteimage"] = lrRow["shelper_remoteimage"].ToString();
                    lrRowNew["bhelper_remoteimgvisible"] = lrRow["bhelper_remoteimgvisible"].ToString();

                    // The transparent image is the default and is replaced only when the release
                    // icon exists on disk. The disk check uses backslashes under lsMapPath, while
                    // the stored value is a forward-slash URL.
                    lrRowNew["simage_software"] = "/fragments2/content/images/transparent.png";
                    if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + lrRow["release_id"].ToString() + "_256.png"))
                    {
                        lrRowNew["simage_software"] = "/fragments2/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + lrRow["Release_id"].ToString() + "_256.png";
                    }

                    // If no detail row matches, shelper_hardware stays DBNull. If several match,
                    // the last one wins.
                    foreach (System.Data.DataRow lrRowResult in loResult.Select("id='" + lrRow["id"].ToString() + "'")) {
                        lrRowNew["shelper_hardware"] = loString.GetLargeImageForPC(
                            lrRowResult["hasbattery"].ToString(),
                            lrRowResult["PCManufacturer"].ToString(),
                            lrRowResult["PCModel"].ToString(),
                            lrRowResult["OperatingSystem"].ToString(),
                            lrRowResult["hastouch"].ToString(),
                            lrRowResult["isworkstation"].ToString(),
                            loHardwareTypes,
                            lsMapPath,
                            lsClientId
                        );
                    }

                    string lsOSVersion = "";
                    string lsDisplayName = "";
                    // The last matching WMI row supplies the version and display name. Without a
                    // match, both stay empty.
                    foreach (System.Data.DataRow lrRowOSWmi in loWmiHW.Select("computerid='" + lrRow["id"].ToString() + "'")) {
                        lsOSVersion = lrRowOSWmi["Value1"].ToString();
                        lsDisplayName = lrRowOSWmi["Name"].ToString();
                    }

                    // A failed OS lookup leaves shelper_image unset for this row but does not stop
                    // the loop.
                    try
                    {
                        string lsPreferedExtraOsImageExtension = clsString.GetRealOS(lrRow["OperatingSystem"].ToString(), lsDisplayName, lrRow["Architecture"].ToString(), lrRow["ExactOS"].ToString(), oOSImages);
                        //set image
                        string lsPreferedOSImage = clsString.GetImageForOS(
                            lrRow["operatingsystem"].ToString(),
                            lsDisplayName,
                            lsOSVersion,
                            lrRow["Architecture"].ToString(),
                            lrRow["ExactOS"].ToString(),
                            oOSImages,
                            lsApplicationPath
                        );
                        lrRowNew["shelper_image"] = lsPreferedOSImage;
                    }
                    catch { }
                    lrRowNew["simage_online"] = lrRow["simage_online"];
                    loPCList.Rows.Add(lrRowNew);
                }
            }
            catch (Exception ex) {
                // An exception in any row stops the rest of the loop, while rows already added are
                // still returned.
                writeToLogFile("errorex2: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }

            // The connection is set back to READ COMMITTED before it is closed, as in the backup
            // query.
            loDatabase.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDatabase.Connected = false;
            loDatabase = null;
            loReport = null;
            loString = null;
            writeToLogFile("grdPC end rebind: " + loPCList, WelraNex.ClueLogLevel._2_INFO);
            return loPCList;
        }
    }
}
