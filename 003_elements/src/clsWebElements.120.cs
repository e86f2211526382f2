/*
 * Builds the HTML detail panel for one computer. It loads localization rows from menu.xml and
 * opens one database connection at read-uncommitted isolation. From that connection it gathers the
 * device's owner, last-seen state, profile, patching, network and security-center data, then
 * writes a two-column table: labelled rows on the left, and on the right the device image from
 * GetHTMLComputerImageInfo with action buttons. lsType adds an "extended", "patching" or
 * "defender" section. When trc_Computer has no row for the id, details come instead from the
 * managed-device list of the client's configured tenant.
 */
using System;
using System.Text;
using System.Security;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.IO;
using System.Data;
using System.Web.UI;
using System.Web;
using System.Threading;
using System.Security.Principal;

using System.Data.SqlClient;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Runtime;
using elements;
using WelraNex;
using System.Linq.Expressions;
using Newtonsoft.Json;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns the panel HTML, or only a hidden input holding the id when no device name is
        /// found. lsClientId is overwritten by the clientid column of a trc_Computer row when one
        /// exists, and that value feeds every later query and button payload. loComputerInfoTable
        /// is read for its type='os' row and passed on to the image builder. liImageHeight 0 means
        /// "use the width". liRoleDeliveries above 0 adds an edit button.
        /// </summary>
        public static String GetHTMLComputerInfo(DataTable loComputerInfoTable, String lsComputerId, String lsClientId, String lsDeliveriesAgentVersion, String lsConnectionString, String lsType, String lsLanguage, String lsApplicationPath, string lsMapPath, String lsRequestURLHost, int liImageWidth, int liImageHeight, Boolean lbEnable3D,int liRoleDeliveries)
        {
            //get localization for server-side 
            DataTable ldt = new DataTable();

            // ldt is the localization table that every TranslateItem call receives by ref. When
            // menu.xml is missing or unreadable, it stays an empty table with no columns.
            if (File.Exists(lsMapPath + "\\content\\menu.xml")) {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Takes the second table of the DataSet; a file that yields fewer than two
                    // tables throws here and the empty catch keeps the empty ldt.
                    ldt = ds.Tables[1].Copy();
                }
                catch { }
            }
            // Doubles single quotes so the id can sit inside the SQL string literals below, e.g.
            // "ab'c" becomes "ab''c"; a null id becomes an empty string. The raw lsComputerId is
            // still used for logging, GetLastRebootForDevice and the HTML output.
            String lsComputerIdSql = (lsComputerId ?? "").Replace("'", "''");
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            // The connection opened here stays open for every query in the method and is closed
            // only at the end, after the isolation level is reset.
            loDB.Connected = true;
            // Switches this session to dirty reads so the many reads below do not wait on rows
            // locked by writers, at the cost of possibly seeing uncommitted data; the matching
            // reset to READ COMMITTED runs just before the connection is closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            loDB.GetDataTable("select * from pe_Package join pe_Release on pe_release.packageid=pe_package.packageid where PackageTypeID='01463BF3-2E83-4951-9048-7A6E0885394C'", true);
            // Security-center rows for this device, fetched once and later sorted by displayname
            // to build the product list in the "defender" section.
            DataTable ldtComputerMetaSecCenter = loDB.GetDataTable("select * from mp_SecurityCenter where computerid='" + lsComputerIdSql + "'", true);

            String lsPatchGroupId = "";

            writeToLogFile("start htmlcomputerinfo " + lsComputerId, ClueLogLevel._2_INFO);

            // Patch group membership is looked up only for the "patching" view; with several
            // membership rows the last one returned wins, and with none lsPatchGroupId stays
            // empty.
            if (lsType == "patching")
            {
                foreach (DataRow ldr in loDB.GetDataTable("SELECT * FROM [trc_wu_UpdatePatchGroupMembers] WHERE [MemberId]='" + lsComputerIdSql + "'", true).Rows)
                {
                    lsPatchGroupId = ldr["PatchGroupId"].ToString();
                }
            }

            String lsIPAddress = "";
            bool lbFound = false;
            // lbFound records whether trc_Computer knows the id; it decides below whether the
            // tenant lookup runs. The row's clientid replaces the caller's client id, and
            // ipaddress is shown later as the public IP in the "extended" view.
            foreach (System.Data.DataRow ldr in loDB.GetDataTable("SELECT * FROM trc_Computer where id='" + lsComputerIdSql + "'", true).Rows)
            {
                lbFound = true;
                lsClientId = ldr["clientid"].ToString();
                lsIPAddress = ldr["ipaddress"].ToString();
                String lsOperatingSystem = ldr["operatingsystem"].ToString();
                String lsArchitecture = ldr["architecture"].ToString();
                String lsExactOS = ldr["exactos"].ToString();
            }

            // Option list of patch groups: first a translated "all" entry whose value is the
            // client id, then each group of the client ordered by title. The "patching" section
            // scans it for the row whose value equals lsPatchGroupId to print that group's title.
            DataTable ldtPatchGroups = new DataTable();
            ldtPatchGroups.Columns.Add("text", typeof(String));
            ldtPatchGroups.Columns.Add("value", typeof(String));
            ldtPatchGroups.Columns.Add("color", typeof(String));
            ldtPatchGroups.Columns.Add("image", typeof(String));

            DataTable ldtDevices = new DataTable();

            //------ check for a match in Intune -------

            try
            {
                // Runs only for ids absent from trc_Computer, so lsClientId here is still the
                // caller's value. Any failure (no tenant setting, token or Graph errors) is
                // swallowed and leaves ldtDevices as an empty table with no columns.
                if (lbFound == false)
                {
                    String lsIntuneTenant = "";
                    // The tenant comes from the client's cus_pe_General rows, filtered in memory
                    // to sname='IntuneTenant'; with several matches the last one wins.
                    foreach (System.Data.DataRow ldr in loDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + (lsClientId ?? "").Replace("'", "''") + "'", true).Select("sname='IntuneTenant'"))
                        lsIntuneTenant = ldr["svalue"].ToString();

                    if (lsIntuneTenant != "")
                    {
                        clsMSGraphAPI loMSGraphAPI = new clsMSGraphAPI();
                        // Tokens are cached per client under the application's
                        // FentatiaData\clients\<clientid>\graphcache folder.
                        loMSGraphAPI.getAccessTokens(lsIntuneTenant, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", false);
                        ldtDevices = loMSGraphAPI.getManagedDevices(false, false);
                    }
                }
            }
            catch { }

            DataRow lrLocal = ldtPatchGroups.NewRow();
            lrLocal["text"] = clsString.TranslateItem("all", "global", lsLanguage, ref ldt);
            lrLocal["value"] = lsClientId;
            lrLocal["color"] = "transparent";
            lrLocal["image"] = "building.svg";
            ldtPatchGroups.Rows.Add(lrLocal);

            foreach (System.Data.DataRow ldr in loDB.GetDataTable("SELECT * FROM [trc_wu_UpdatePatchGroup] WHERE [clientid]='" + (lsClientId ?? "").Replace("'", "''") + "' ORDER BY [Title] ASC", true).Rows)
            {
                DataRow lr = ldtPatchGroups.NewRow();
                lr["text"] = ldr["Title"].ToString();
                lr["value"] = ldr["id"].ToString();
                lr["color"] = ldr["color"].ToString();
                lr["image"] = "transparent.png";
                ldtPatchGroups.Rows.Add(lr);
            }

            String lsModel = "";
            String lsBrand = "";

            // Model and manufacturer come from the caller's type='os' row. They feed only the OS
            // row of the "extended" view, and the tenant path below overwrites them with OS name
            // plus SKU and OS version.
            foreach (System.Data.DataRow ldr in loComputerInfoTable.Select("type='os'"))
            {
                lsModel = ldr["model"].ToString();
                lsBrand = ldr["manufacturer"].ToString();
            }

            clsString lcsString = new clsString();
            String lsComputerName = "";
            String lsDevOwner = "";
            String lsReleaseProfile = "";
            String lsDevLastSeen = "";
            String lsIPAddressInternal = "";

            String lsLastRefresh = "";
            String lsLastPatch = "";
            String lsLastReboot = "";
            // No code below reassigns these three, so the "patching" section prints "unknown" for
            // each next-run row.
            String lsNextRefresh = "unknown";
            String lsNextPatch = "unknown";
            String lsNextReboot = "unknown";
            String lsAVStatus = "";
            String lsAMStatus = "";
            String lsASStatus = "";

            String lsAVEngineVersion = "";
            String lsAVQSTime = "";
            String lsAVSchedTime = "";
            String lsAVProduct = "";
            String lsAVProductUpToDate = "";
            String lsAVMPProduct = "";
            String lsAVNISSigVer = "";
            String lsAVBMEnabled = "";
            String lsAVOAVEnabled = "";
            String lsAVNIS = "";

            writeToLogFile("middle htmlcomputerinfo " + lsComputerId, ClueLogLevel._2_INFO);
            if ((lsAVProduct == "") && (lsAVEngineVersion != ""))
                lsAVProduct = "Windows Defender";

            String lsSQLQuery = "";

            // One row per computer, with correlated subqueries adding single-value columns:
            // mdmserver title, presence of a driver class, login name and friendly name from
            // pe_login through pe_loginrelation, the wirelessstate, isprivate and lastreboot
            // metadata values, a touch-driver id, and a count of matching WMI rows.
            lsSQLQuery += "SELECT *, ";
            lsSQLQuery += "(SELECT TOP(1) [Title] FROM [trc_rawMDMSearch] JOIN [trc_ComputerMeta] ON CONVERT(nvarchar(36), [trc_rawMDMSearch].[Id])=[trc_ComputerMeta].[Value] AND [trc_ComputerMeta].[Name]='mdmserver' WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid]) [mdmserver], ";
            lsSQLQuery += "(SELECT TOP(1) [trc_rawDriver].[ClassGuid] FROM [trc_rawDriver] WHERE [trc_RawDriver].[ComputerId]=[trc_Computer].[Id] AND [ClassGuid]='{72631e54-78a4-11d0-bcf7-00aa00b7b32a}') [ClassGuid], ";
            lsSQLQuery += "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] WHERE [pe_loginrelation].[host_id]=[trc_computer].[id]) [slogin], ";
            lsSQLQuery += "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id] WHERE [pe_loginrelation].[host_id]=[trc_computer].[id]) [sfriendlyname], ";
            lsSQLQuery += "(select top(1) [value] from [trc_ComputerMeta] where trc_ComputerMeta.computerid=trc_Computer.id and [name]='wirelessstate') [wirelessstate], ";
            lsSQLQuery += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='isprivate') [isprivate], ";
            lsSQLQuery += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='lastreboot') [lastreboot], ";
            lsSQLQuery += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch], (select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";
            lsSQLQuery += "FROM [trc_computer] ";
            // The left join attaches at most one terminal session that is connected, active or
            // busy and has a user name. A computer with no such session still returns its row,
            // with the session columns null.
            lsSQLQuery += "LEFT JOIN trc_rawTerminalSession ON [trc_rawTerminalSession].[Id]=(SELECT TOP(1) [id] from [trc_rawTerminalSession] WHERE ([State]='wtsconnected' or [State]='wtsactive' or [state]='WTSBusy') and UserName<>'' AND [ComputerId]=[trc_Computer].[Id]) ";
            lsSQLQuery += "WHERE trc_computer.[Id]='" + lsComputerIdSql + "'";
            writeToLogFile(lsSQLQuery, ClueLogLevel._2_INFO);
            DataTable lTrcComputer = loDB.GetDataTable(lsSQLQuery, true);

            // Source tag sent as "sourcetype" in the info and reboot button payloads; it becomes
            // "intune" when the details come from the tenant device list.
            String lsInfoType = "deliveries";
            String lsImage = "";

            // Days after which a host counts as dead for the online image, defaulting to 90 and
            // overridable per client in cus_General. A non-numeric setting makes Convert.ToInt32
            // throw inside the image try blocks, leaving lsImage empty.
            String lsHostDeadDays = "90";

            try
            {
                foreach (DataRow ldr in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + (lsClientId ?? "").Replace("'", "''") + "' AND [sName]='hostdeaddays'", true).Rows)
                    lsHostDeadDays = ldr["sValue"].ToString();
            }
            catch { }

            try
            {
                // The tenant device list is used only when the SQL lookup returned no computer
                // row. If ldtDevices is still the empty column-less table, Select on "id" throws
                // and this outer catch skips the block, so lsComputerName stays empty and no panel
                // is drawn.
                if (lTrcComputer.Rows.Count == 0)
                {
                    foreach (DataRow ldr in ldtDevices.Select("id='" + lsComputerIdSql + "'"))
                    {
                        lsComputerName = ldr["deviceName"].ToString();
                        String lsBrand2 = clsString.FlattenManufacturer(ldr["Manufacturer"].ToString());
                        String lsModel2 = clsString.FlattenProduct(ldr["Model"].ToString());
                        // In this path the OS label is rebuilt from tenant fields, so the
                        // "extended" OS row reads "<operatingsystem> <skufamily> <osversion>".
                        lsModel = ldr["operatingsystem"].ToString() + " " + ldr["skufamily"].ToString();
                        lsBrand = ldr["osversion"].ToString();
                        lsDevOwner = HttpUtility.HtmlEncode(ldr["userPrincipalName"].ToString());
                        lsDevLastSeen = ldr["lastSyncDateTime"].ToString();

                        // A missing or unparseable lastSyncDateTime falls back to 2000-01-01,
                        // which passes an old date to GetImageForOnline. Wireless state is always
                        // false here.
                        DateTime ldaLastPing2 = Convert.ToDateTime("2000-01-01");
                        try { ldaLastPing2 = Convert.ToDateTime(ldr["lastSyncDateTime"]); }
                        catch { }

                        Boolean lbWirelessState2 = false;

                        try
                        {
                            lsImage = lsApplicationPath + "/Content/images/" + lcsString.GetImageForOnline(ldaLastPing2, 10, Convert.ToInt32(lsHostDeadDays), lbWirelessState2, "", "", "", "", "");
                        }
                        catch { }

                        lsInfoType = "intune";
                    }
                }
            }
            catch { }

            writeToLogFile("now hosttable", ClueLogLevel._2_INFO);
            // Normally at most one row, since the query filters on a single id. Each field below
            // is wrapped separately so one bad column does not stop the others.
            foreach (System.Data.DataRow ldr in lTrcComputer.Rows)
            {
                lsClientId = ldr["clientid"].ToString();
                string lsPCBrand = clsString.FlattenManufacturer(ldr["PCManufacturer"].ToString());
                string lsPCModel = clsString.FlattenProduct(ldr["PCModel"].ToString());
                bool lbWirelessState = false;
                try
                {
                    try
                    {
                        // Only the exact lowercase text "true" sets the flag; "True" or "1" leave
                        // it false.
                        if (ldr["wirelessstate"].ToString() == "true")
                        {
                            lbWirelessState = true;
                        }
                    }
                    catch  { }
                }
                catch { }

                try
                {
                    // A direct cast, so a null lastpingdate throws and lsImage stays empty. The
                    // button block later chooses power-on, reboot or nothing by searching this
                    // file name.
                    DateTime ldaLastPing = (DateTime)ldr["lastpingdate"];
                    lsImage = lsApplicationPath + "/Content/images/" + lcsString.GetImageForOnline(ldaLastPing, 10, Convert.ToInt32(lsHostDeadDays), lbWirelessState, "", "", ldr["workstationname"].ToString(), ldr["username"].ToString(), ldr["domain"].ToString());
                }
                catch { }
                lsComputerName = ldr["name"].ToString();

                try
                {
                    // Takes the MAC of the first NIC and inserts colons every two characters, e.g.
                    // "001A2B3C4D5E" becomes "00:1A:2B:3C:4D:5E". A value shorter than 12
                    // characters throws inside Substring and is kept unformatted. The "extended"
                    // branch clears this variable and refills it with an IPv4 address, and only
                    // that branch renders it.
                    foreach (System.Data.DataRow ldr2 in loDB.GetDataTable("SELECT TOP(1) * FROM [trc_Computer] JOIN [pe_nic] ON [pe_nic].[host_id]=[trc_Computer].[Id] WHERE [trc_Computer].[Id]='" + lsComputerIdSql + "'", true).Rows)
                    {
                        lsIPAddressInternal = ldr2["MacAddress"].ToString();
                        try
                        {
                            lsIPAddressInternal = lsIPAddressInternal.Substring(0, 2) + ":" + lsIPAddressInternal.Substring(2, 2) + ":" + lsIPAddressInternal.Substring(4, 2) + ":" + lsIPAddressInternal.Substring(6, 2) + ":" + lsIPAddressInternal.Substring(8, 2) + ":" + lsIPAddressInternal.Substring(10, 2);
                        }
                        catch { }
                    }
                }
                catch { }

                try
                {
                    // Owner rules: a last logged-in user whose name contains "admin" (any case) is
                    // not shown; a domain-qualified name keeps only the part after the first
                    // backslash, e.g. "CORP\jdoe" shows "jdoe". A linked login from pe_login, when
                    // present, replaces this with a green person icon, the login and an optional
                    // friendly name in parentheses.
                    if (ldr["LastLoggedInUser"].ToString().ToLower().Contains("admin") == false)
                    {
                        if (ldr["LastLoggedInUser"].ToString().ToLower().Contains("\\") == true)
                        {
                            lsDevOwner = "<img src=\"" + lsApplicationPath + "/Content/images/transparent.png\" 22px />&nbsp;" + HttpUtility.HtmlEncode(ldr["LastLoggedInUser"].ToString().Substring(ldr["LastLoggedInUser"].ToString().IndexOf("\\") + 1));
                        }
                        else
                        {
                            lsDevOwner = "<img src=\"" + lsApplicationPath + "/Content/images/transparent.png\" 22px />&nbsp;" + HttpUtility.HtmlEncode(ldr["LastLoggedInUser"].ToString());
                        }
                    }
                    if (ldr["sLogin"].ToString() != "")
                    {
                        lsDevOwner = "<img src=\"" + lsApplicationPath + "/Content/images/person_green.svg\" style='width: 22px; height: 22px;' />&nbsp;" + HttpUtility.HtmlEncode(ldr["sLogin"].ToString());
                        String lsFriendlyName = "";
                        try { lsFriendlyName = ldr["sFriendlyName"].ToString(); }
                        catch { }
                        if (lsFriendlyName != "")
                        {
                            lsDevOwner += " (" + HttpUtility.HtmlEncode(lsFriendlyName) + ")";
                        }
                    }
                }
                catch { }
                // Runs on the whole owner markup, not only the name: backslashes become spaces,
                // and the double quotes around the img src become single quotes, which keeps the
                // tag valid.
                lsDevOwner = lsDevOwner.Replace("\\", " ");
                lsDevOwner = lsDevOwner.Replace("\"", "'");

                // The release profile title is taken from the first schedule row joined to its
                // profile; with no schedule it stays empty.
                DataTable ldt2 = loDB.GetDataTable("SELECT * FROM [trc_computer] JOIN [pe_Schedule] ON [trc_computer].[id]=[pe_Schedule].[host_id] JOIN [pe_profile] ON [pe_profile].[profile_id]=[pe_schedule].[profile_id] WHERE [trc_computer].[id]='" + lsComputerIdSql + "'", true);
                if (ldt2.Rows.Count > 0)
                {
                    lsReleaseProfile = ldt2.Rows[0]["profiletitle"].ToString();

                    String lsReleaseProfileId = ldt2.Rows[0]["profile_id"].ToString();
                }
                try
                {
                    Convert.ToString(Convert.ToInt64(ldr["MemoryBytes"].ToString()) / 1024 / 1024);
                }
                catch
                {
                }
                try
                {
                    // Last-seen is reformatted as dd.MM.yyyy HH:mm:ss. A value that does not parse
                    // as a date is shown as stored.
                    lsDevLastSeen = ldr["LastPingDate"].ToString();
                    try
                    {
                        lsDevLastSeen = Convert.ToDateTime(lsDevLastSeen).ToString("dd.MM.yyyy HH:mm:ss");
                    }
                    catch { }
                }
                catch { }

                // ORDER BY FinishedDate DESC with TOP(1) picks the most recently finished task of
                // this type as "Last Refresh"; the query further down does the same for another
                // task type as "Last Patching". With no finished task the value stays empty.
                foreach (System.Data.DataRow ldr2 in loDB.GetDataTable("SELECT TOP(1) * FROM [pe_taskpatch] WHERE [ComputerId]='" + lsComputerIdSql + "' AND [Type]='C79EB122-E617-4D1C-9B88-9E45F7EE2206' AND [FinishedDate] IS NOT NULL ORDER BY [FinishedDate] DESC", true).Rows)
                {
                    lsLastRefresh = ((DateTime)ldr2["FinishedDate"]).ToString("dd.MM.yyyy HH:mm:ss");
                }

                // This WMI query has no computer filter. The whole table goes to
                // GetLastRebootForDevice together with the device id and the lastreboot metadata
                // value.
                DataTable ldtWMI = loDB.GetDataTable("select * from trc_rawWMI where wmiconfigid='50397eb3-292d-425b-9c56-fbed1c355da8'", true);

                DateTime ldaLastReboot = clsReport.GetLastRebootForDevice(lsComputerId, ldr["lastreboot"].ToString(), ldtWMI);
                lsLastReboot = ldaLastReboot.ToString("dd.MM.yyyy HH:mm:ss");

                try
                {
                    foreach (System.Data.DataRow ldr2 in loDB.GetDataTable("SELECT TOP(1) * FROM [pe_taskpatch] WHERE [ComputerId]='" + lsComputerIdSql + "' AND [Type]='6C6B7D55-70B5-43BD-949B-04FB4CCA8097' AND [FinishedDate] IS NOT NULL ORDER BY [FinishedDate] DESC", true).Rows)
                    {
                        lsLastPatch = ((DateTime)ldr2["FinishedDate"]).ToString("dd.MM.yyyy HH:mm:ss");
                    }
                }
                catch { }
            }

            writeToLogFile("middle htmlcomputerinfo extended " + lsComputerId, ClueLogLevel._2_INFO);
            // In the "extended" view the internal IP becomes the device's IPv4 address, skipping
            // 169.* addresses; with several interfaces the last row returned wins, and with none
            // it is empty.
            if (lsType == "extended")
            {
                lsIPAddressInternal = "";
                foreach (DataRow ldr in loDB.GetDataTable("SELECT * from pe_NetworkInterface join pe_NetworkInterfaceIpAddress on pe_NetworkInterface.Id=pe_NetworkInterfaceIpAddress.NetworkInterfaceId where pe_NetworkInterfaceIpAddress.IsV6=0 AND [pe_NetworkInterface].[ComputerId]='" + lsComputerIdSql + "' AND [Address] NOT LIKE '169.%'", true).Rows)
                {
                    lsIPAddressInternal = ldr["Address"].ToString();
                }
               
                writeToLogFile("now monitor", ClueLogLevel._2_INFO);
            }
            if (lsType == "defender")
            {
                // Maps each stored preference name/value pair into the matching local; unknown
                // names are ignored and a repeated name keeps its last value. Scan times are
                // shortened to dd.MM.yyyy HH:mm when they parse as dates.
                foreach (System.Data.DataRow ldr in loDB.GetDataTable("SELECT * FROM [mp_Preference] where [computerid]='" + lsComputerIdSql + "'", true).Rows)
                {
                    switch (ldr["preference"].ToString())
                    {
                        case "AMProductVersion":
                            lsAVMPProduct = ldr["value"].ToString();
                            break;
                        case "AMServiceEnabled":
                            lsAMStatus = ldr["value"].ToString();
                            break;
                        case "AntivirusEnabled":
                            lsAVStatus = ldr["value"].ToString();
                            break;
                        case "ScanScheduleTime":
                            {
                                lsAVSchedTime = ldr["value"].ToString();
                                try { lsAVSchedTime = Convert.ToDateTime(lsAVSchedTime).ToString("dd.MM.yyyy HH:mm"); }
                                catch { }
                                break;
                            }
                        case "AntispywareEnabled":
                            lsASStatus = ldr["value"].ToString();
                            break;
                        case "QuickScanStartTime":
                            {
                                lsAVQSTime = ldr["value"].ToString();
                                try { lsAVQSTime = Convert.ToDateTime(lsAVQSTime).ToString("dd.MM.yyyy HH:mm"); }
                                catch { }
                                break;
                            }
                        case "OnAccessProtectionEnabled":
                            String lsOAPEnabled = ldr["value"].ToString();
                            break;
                        case "RealTimeProtectionEnabled":
                            String lsRTPEnabled = ldr["value"].ToString();
                            break;
                        case "SecurityCenterdisplayName":
                            lsAVProduct = ldr["value"].ToString();
                            break;
                        case "AMEngineVersion":
                            lsAVEngineVersion = ldr["value"].ToString();
                            break;
                        case "NISSignatureVersion":
                            lsAVNISSigVer = ldr["value"].ToString();
                            break;
                        case "BehaviorMonitorEnabled":
                            lsAVBMEnabled = ldr["value"].ToString();
                            break;
                        case "IoavProtectionEnabled":
                            lsAVOAVEnabled = ldr["value"].ToString();
                            break;
                        case "NISEnabled":
                            lsAVNIS = ldr["value"].ToString();
                            break;
                        case "SecurityCenterproductState":
                            lsAVProductUpToDate = ldr["value"].ToString();
                            break;
                    }
                }
            }

            writeToLogFile("end htmlcomputerinfo now html " + lsComputerId, ClueLogLevel._2_INFO);
            StringBuilder lsbHTML = new StringBuilder();

            // The visible panel is written only when a device name came from trc_Computer or from
            // the tenant device list; otherwise the result holds just the hidden input at the end.
            if (lsComputerName != "")
            {
                lsbHTML.AppendLine("<table style='width: 100%;'>");
                lsbHTML.AppendLine("<tr>");
                lsbHTML.AppendLine("<td style='width: 90%' valign='top'>");
                lsbHTML.AppendLine("<table style='width: 100%;'>");

                lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>" + clsString.TranslateItem("lblTitleDeviceName", "global", lsLanguage, ref ldt) + "</td><td  style='width: 60%;'>" + HttpUtility.HtmlEncode(lsComputerName) + "</td></tr>");
                // lsDevOwner is inserted without encoding because it already contains img markup;
                // its text parts were HTML-encoded where it was built.
                lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>" + clsString.TranslateItem("deviceowner", "global", lsLanguage, ref ldt) + " </td><td  style='width: 60%;'>" + lsDevOwner + "</td></tr>");
                lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>" + clsString.TranslateItem("lblTitleProfile", "global", lsLanguage, ref ldt) + " </td><td  style='width: 60%;'>" + HttpUtility.HtmlEncode(lsReleaseProfile) + "</td></tr>");
                lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>" + clsString.TranslateItem("lastseen", "global", lsLanguage, ref ldt) + " </td><td  style='width: 60%;'><img src='" + lsImage + "' style='width: 22px; height: 22px;' />&nbsp;" + HttpUtility.HtmlEncode(lsDevLastSeen) + "</td></tr>");
                if (lsDeliveriesAgentVersion != "")
                {
                    lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Deliveries </td><td  style='width: 60%;'>" + HttpUtility.HtmlEncode(lsDeliveriesAgentVersion) + "</td></tr>");
                }
                if (lsType == "extended")
                {
                    lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>" + clsString.TranslateItem("internalip", "global", lsLanguage, ref ldt) + "</td><td>" + HttpUtility.HtmlEncode(lsIPAddressInternal) + "</td></tr>");
                    lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>" + clsString.TranslateItem("publicip", "global", lsLanguage, ref ldt) + "</td><td>" + HttpUtility.HtmlEncode(lsIPAddress) + "</td></tr>");
                    lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>" + clsString.TranslateItem("os", "global", lsLanguage, ref ldt) + "</td><td>" + HttpUtility.HtmlEncode(lsModel + " " + lsBrand) + "</td></tr>");

                }
                if (lsType == "defender")
                {
                    // Two defender layouts, chosen by the security-center display name read from
                    // the preferences. Both build the product list the same way. Entries are
                    // sorted by displayname and joined with commas, the trailing comma is removed,
                    // and an entry whose "active" state is "False" is struck through. For example,
                    // A active and B inactive give "<span >A</span>,<span style='text-decoration:
                    // line-through;'>B</span>".
                    if (lsAVProduct != "Windows Defender")
                    {
                        string lsProduct = "";
                        foreach (System.Data.DataRow ldr in ldtComputerMetaSecCenter.Select("", "displayname asc"))
                        {
                            string lsProductState = clsString.GetMPSecurityProductState(ldr["productstate"].ToString(),"active");
                            string lsStrike = "";
                            if (lsProductState == "False")
                            {
                                lsStrike = "style='text-decoration: line-through;'";
                            }
                            lsProduct = lsProduct + "<span " + lsStrike + ">" + HttpUtility.HtmlEncode(ldr["displayname"].ToString()) + "</span>" + ",";
                        }
                        if (lsProduct.EndsWith(","))
                        {
                            lsProduct = lsProduct.Substring(0, lsProduct.Length - 1);
                        }
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Product </td><td style='width: 60%;'>" + lsProduct + "</td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Up to date </td><td style='width: 60%;'>" + clsString.GetMPSecurityProductState(lsAVProductUpToDate, "uptodate") + "</td></tr>");
                        // Five empty rows match the five detail rows (Engine to Last Quickscan) of
                        // the other layout, so both layouts have the same row count.
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'> </td><td style='width: 60%;'></td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'> </td><td style='width: 60%;'></td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'> </td><td style='width: 60%;'></td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'> </td><td style='width: 60%;'></td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'> </td><td style='width: 60%;'></td></tr>");
                    }
                    else
                    {
                        string lsProduct = "";
                        foreach (System.Data.DataRow ldr in ldtComputerMetaSecCenter.Select("", "displayname asc"))
                        {

                            string lsProductState = clsString.GetMPSecurityProductState(ldr["productstate"].ToString(), "active");
                            string lsStrike = "";
                            if (lsProductState == "False")
                            {
                                lsStrike = "style='text-decoration: line-through;'";
                            }
                            lsProduct = lsProduct + "<span " + lsStrike + ">" + HttpUtility.HtmlEncode(ldr["displayname"].ToString()) + "</span>" + ",";
                        }
                        if (lsProduct.EndsWith(","))
                        {
                            lsProduct = lsProduct.Substring(0, lsProduct.Length - 1);
                        }
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Product </td><td style='width: 60%;'>" + lsProduct + "</td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Engine </td><td style='width: 60%;'>" + HttpUtility.HtmlEncode(lsAVEngineVersion) + "</td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>MPProduct </td><td style='width: 60%;'>" + HttpUtility.HtmlEncode(lsAVMPProduct) + "</td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>NISSignature </td><td style='width: 60%;'>" + HttpUtility.HtmlEncode(lsAVNISSigVer) + "</td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Scheduled Time </td><td style='width: 60%;'>" + HttpUtility.HtmlEncode(lsAVSchedTime) + "</td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Last Quickscan </td><td style='width: 60%;'>" + HttpUtility.HtmlEncode(lsAVQSTime) + "</td></tr>");
                }
                }
                // The patch group cell lists the title of every option row whose value equals the
                // stored group id. The date cells are inserted unencoded; they hold only values
                // formatted as dates.
                if (lsType == "patching")
                {
                    lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>" + clsString.TranslateItem("patchgroup", "deliveries.patching", lsLanguage, ref ldt) + " </td><td  style='width: 60%;'>");
                    foreach (System.Data.DataRow lrPatchGroup in ldtPatchGroups.Rows)
                    {
                        if (lrPatchGroup["value"].ToString() == lsPatchGroupId)
                        {
                            lsbHTML.AppendLine(HttpUtility.HtmlEncode(lrPatchGroup["text"].ToString()));
                        }
                    }
                    lsbHTML.AppendLine("</td></tr>");

                    lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Last Refresh </td><td style='width: 60%;'>" + lsLastRefresh + "</td></tr>");
                    lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Last Patching </td><td style='width: 60%;'>" + lsLastPatch + "</td></tr>");
                    lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Last Reboot </td><td style='width: 60%;'>" + lsLastReboot + "</td></tr>");
                }
                // The status rows here have three cells, with an empty min-width spacer in the
                // middle, unlike the two-cell rows above. For other products most states are
                // derived from the productState value through GetMPSecurityProductState, and the
                // rest print "?".
                if (lsType == "defender")
                {
                    if (lsAVProduct != "Windows Defender")
                    {
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Anti-Virus </td><td style='min-width: 36px;'></td><td style='width: 60%;'>" + clsString.GetMPSecurityProductState(lsAVProductUpToDate, "antivirus") + "</td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Anti-Malware </td><td style='min-width: 36px;'></td><td style='width: 60%;'>?</td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Anti-Spyware </td><td style='min-width: 36px;'></td><td style='width: 60%;'>" + clsString.GetMPSecurityProductState(lsAVProductUpToDate, "firewall") + "</td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Firewall </td><td style='min-width: 36px;'></td><td style='width: 60%;'>" + clsString.GetMPSecurityProductState(lsAVProductUpToDate, "firewall") + "</td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Behavior-Monitor </td><td style='min-width: 36px;'></td><td style='width: 60%;'>?</td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Office-Antivirus </td><td style='min-width: 36px;'></td><td style='width: 60%;'>?</td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Network Inspection </td><td style='min-width: 36px;'></td><td style='width: 60%;'>?</td></tr>");
                    }
                    else
                    {
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Anti-Virus </td><td style='min-width: 36px;'></td><td style='width: 60%;'>" + HttpUtility.HtmlEncode(lsAVStatus) + "</td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Anti-Malware </td><td style='min-width: 36px;'></td><td style='width: 60%;'>" + HttpUtility.HtmlEncode(lsAMStatus) + "</td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Anti-Spyware </td><td style='min-width: 36px;'></td><td style='width: 60%;'>" + HttpUtility.HtmlEncode(lsASStatus) + "</td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Firewall </td><td style='min-width: 36px;'></td><td style='width: 60%;'>" + clsString.GetMPSecurityProductState(lsAVProductUpToDate, "firewall") + "</td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Behavior-Monitor </td><td style='min-width: 36px;'></td><td style='width: 60%;'>" + HttpUtility.HtmlEncode(lsAVBMEnabled) + "</td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Office-Antivirus </td><td style='min-width: 36px;'></td><td style='width: 60%;'>" + HttpUtility.HtmlEncode(lsAVOAVEnabled) + "</td></tr>");
                        lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Network Inspection </td><td style='min-width: 36px;'></td><td style='width: 60%;'>" + HttpUtility.HtmlEncode(lsAVNIS) + "</td></tr>");
                    }
                }
                if (lsType == "patching")
                {
                    lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'> </td><td style='min-width: 36px;'></td><td  style='width: 60%;'></td></tr>");
                    lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Next Refresh </td><td style='min-width: 36px;'></td><td style='width: 60%;'>" + lsNextRefresh + "</td></tr>");
                    lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Next Patching </td><td style='min-width: 36px;'></td><td style='width: 60%;'>" + lsNextPatch + "</td></tr>");
                    lsbHTML.AppendLine("<tr style='height: 36px;'><td style='width: 40%;'>Next Reboot </td><td style='min-width: 36px;'></td><td style='width: 60%;'>" + lsNextReboot + "</td></tr>");
                }
                lsbHTML.AppendLine("</table>");

                lsbHTML.AppendLine("</td>");

                // The right column is sized to the requested image width and holds the device
                // image plus, for wide enough panels, a row of action buttons.
                lsbHTML.AppendLine("<td style='width: " + liImageWidth.ToString() + "px' valign='top'>");
                lsbHTML.AppendLine("<table style='width: 100%;'>");
                lsbHTML.AppendLine("<tr><td>");
                writeToLogFile("getting 3d image", ClueLogLevel._2_INFO);
                writeToLogFile("getting 3d image " + loComputerInfoTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);

                String lsHTMLDevice3D = "";
                {
                    lsHTMLDevice3D = "";

                    // The image builder receives the caller's computer table and the client id,
                    // which may have been replaced by the trc_Computer value above.
                    lsHTMLDevice3D = GetHTMLComputerImageInfo(loComputerInfoTable, lsClientId, lsComputerId, lsLanguage, lsApplicationPath);

                    // Height defaults to the width and is capped at 320; for example, width 400
                    // with height 0 becomes 400 and then 320.
                    if (liImageHeight == 0) liImageHeight = liImageWidth;
                    if (liImageHeight >= 320) liImageHeight = 320;

                    lsbHTML.AppendLine("<div class='c3d_container' style='height: " + liImageHeight.ToString() + "px; width: " + liImageWidth.ToString() + "px; margin:0px'>");
                    lsbHTML.AppendLine(lsHTMLDevice3D);
                    lsbHTML.AppendLine("</div>");
                    
                    lsbHTML.AppendLine("</td></tr>");

                    lsbHTML.AppendLine("<tr><td>");
                    // Buttons appear only when the image column is at least 184 pixels wide; any
                    // exception while building them is swallowed.
                    if (liImageWidth >= 184)
                    {
                        try
                        {
                            lsbHTML.AppendLine("<table><tr><td>");
                            {
                                // The payload is JSON text inside a JavaScript string inside a
                                // single-quoted attribute. Each \\\" in the C# source emits \", so
                                // the browser sees
                                // jsoncommondialog(event,"{\"clientid\":\"...\"}",...), whose
                                // string value is {"clientid":"..."}.
                                lsbHTML.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + EncodeDialogArgument(lsClientId) + "\\\",\\\"computerid\\\":\\\"" + EncodeDialogArgument(lsComputerId) + "\\\",\\\"sourcetype\\\":\\\"" + EncodeDialogArgument(lsInfoType) + "\\\",\\\"language\\\":\\\"" + EncodeDialogArgument(lsLanguage) + "\\\"}\",\"stagingInfoDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                            }
                            lsbHTML.AppendLine("</td><td>");
                            // The edit button requires liRoleDeliveries above 0; the info button
                            // is always shown.
                            if (liRoleDeliveries > 0)
                            {
                                lsbHTML.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + EncodeDialogArgument(lsClientId) + "\\\",\\\"computerid\\\":\\\"" + EncodeDialogArgument(lsComputerId) + "\\\",\\\"language\\\":\\\"" + EncodeDialogArgument(lsLanguage) + "\\\"}\",\"stagingPropertiesDialog\",false)' class='divButton'><img src='/fragments2/content/images/edit.svg' style='width: 22px; height: 22px;'></div>");
                            }
                            // The buttons follow the status image file name: one containing
                            // "power_off" gets a wake button, and otherwise one containing "_on"
                            // gets reboot, power-off and remote buttons. An empty or other name
                            // gets none of them.
                            if (lsImage.ToLower().Contains("power_off"))
                            {
                                lsbHTML.AppendLine("</td><td>");
                                lsbHTML.AppendLine("<div title='" + clsString.TranslateItem("dialogpoweron", "global", lsLanguage, ref ldt) + "' onclick='poweronbuttonclick(event,\"{\\\"clientid\\\":\\\"" + EncodeDialogArgument(lsClientId) + "\\\",\\\"computerid\\\":\\\"" + EncodeDialogArgument(lsComputerId) + "\\\",\\\"language\\\":\\\"" + EncodeDialogArgument(lsLanguage) + "\\\"}\")'  class='divButton'><img src='/fragments2/content/images/wakeonlan.svg' style='width: 22px; height: 22px;'></div>");
                            }
                            else if (lsImage.ToLower().Contains("_on"))
                            {
                                lsbHTML.AppendLine("</td><td>");
                                String lsRefreshIcon = lsApplicationPath + "/content/images/reboot.svg";
                                // A queued reboot task with this RebootId that has not started
                                // swaps the reboot icon for a loading animation. The power-off
                                // query below does the same with a different RebootId.
                                foreach (System.Data.DataRow ldr in loDB.GetDataTable("SELECT * FROM [pe_taskreboot] WHERE [computerid]='" + lsComputerIdSql + "' AND [StartedDate] IS NULL and [RebootId]='00000000-0000-0000-0000-000000000001'", true).Rows)
                                {
                                    lsRefreshIcon = lsApplicationPath + "/content/images/ajax-loader.gif";
                                }
                                lsbHTML.AppendLine("<div title='" + clsString.TranslateItem("btnReboot", "global", lsLanguage, ref ldt) + "' onclick='rebootbuttonclick(event,\"{\\\"clientid\\\":\\\"" + EncodeDialogArgument(lsClientId) + "\\\",\\\"computerid\\\":\\\"" + EncodeDialogArgument(lsComputerId) + "\\\",\\\"sourcetype\\\":\\\"" + EncodeDialogArgument(lsInfoType) + "\\\",\\\"language\\\":\\\"" + EncodeDialogArgument(lsLanguage) + "\\\"}\",\"stagingInfoDialog\",false)' class='divButton'><img src='" + lsRefreshIcon + "' style='width: 22px; height: 22px;'></div>");
                                lsbHTML.AppendLine("</td><td>");
                                String lsPowerOffIcon = lsApplicationPath + "/content/images/power_off.svg";
                                foreach (System.Data.DataRow ldr in loDB.GetDataTable("SELECT * FROM [pe_taskreboot] WHERE [computerid]='" + lsComputerIdSql + "' AND [StartedDate] IS NULL and [RebootId]='00000000-0000-1000-0000-000000000000'", true).Rows)
                                {
                                    lsPowerOffIcon = lsApplicationPath + "/content/images/ajax-loader.gif";
                                }
                                lsbHTML.AppendLine("<div title='" + clsString.TranslateItem("dialogpoweroff", "global", lsLanguage, ref ldt) + "' onclick='poweroffbuttonclick(event,\"{\\\"clientid\\\":\\\"" + EncodeDialogArgument(lsClientId) + "\\\",\\\"computerid\\\":\\\"" + EncodeDialogArgument(lsComputerId) + "\\\",\\\"language\\\":\\\"" + EncodeDialogArgument(lsLanguage) + "\\\"}\")' class='divButton'><img src='" + lsPowerOffIcon + "' style='width: 22px; height: 22px;'></div>");

                                String lsRemoteTools = "";
                                // The remote-control button needs a non-empty remotetools setting
                                // for the client. Its image checks for "dead" and "off" are
                                // case-sensitive, unlike the lowercased checks above.
                                foreach (System.Data.DataRow ldr in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE  [client_id]='" + (lsClientId ?? "").Replace("'", "''") + "' AND [sName]='remotetools'", true).Rows)
                                {
                                    lsRemoteTools = ldr["sValue"].ToString();
                                }

                                {
                                    {
                                        lsbHTML.AppendLine("</td><td>");
                                        {
                                            String lsRemoteControlButton = "";
                                            if ((lsImage.Contains("dead") == false) && (lsImage.Contains("off") == false) && (lsRemoteTools != ""))
                                            {
                                                lsRemoteControlButton = "<div class='divButton' onclick='remoteconnect(event,\"{\\\"clientid\\\":\\\"" + EncodeDialogArgument(lsClientId) + "\\\",\\\"computerid\\\":\\\"" + EncodeDialogArgument(lsComputerId) + "\\\",\\\"language\\\":\\\"" + EncodeDialogArgument(lsLanguage) + "\\\"}\")'><img src='/fragments2/Content/images/remotedesktop.svg' title='" + clsString.TranslateItem("lblTitleRemote", "deliveries.staging", lsLanguage, ref ldt) + "' style='width: 22px; height: 22px;'></div>";
                                            }
                                            // Appends even when the button is empty, so the table
                                            // cell opened above is still closed in the same way.
                                            lsbHTML.AppendLine(lsRemoteControlButton);
                                        }
                                    }
                                }

                            }
                            lsbHTML.AppendLine("</td></tr></table>");
                        }
                        catch
                        {
                        }
                    }
                    lsbHTML.AppendLine("</td></tr>");
                    lsbHTML.AppendLine("</table>");
                    lsbHTML.AppendLine("</td>");
                    lsbHTML.AppendLine("</tr>");
                    lsbHTML.AppendLine("</table>");
                }
            }

            // Always written, even when no panel was drawn; the id is attribute-encoded because it
            // sits in a single-quoted value.
            lsbHTML.AppendLine("<input type='hidden' id='hidComputerId' value='" + HttpUtility.HtmlAttributeEncode(lsComputerId) + "'>");
            string lsHTML = lsbHTML.ToString();
            // Returns the session to READ COMMITTED before closing, undoing the setting made when
            // the connection was opened.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            lcsString = null;

            return lsHTML;
        }

        /// <summary>
        /// Worked example: a"b becomes a\"b after the first JavaScriptStringEncode, a\\\"b after
        /// the second, and a\\\&amp;quot;b after HtmlAttributeEncode. The browser decodes the
        /// attribute back to a\\\"b, JavaScript parses the literal to a\"b, and JSON parsing yields
        /// a"b. A null value becomes an empty string.
        /// </summary>
        private static String EncodeDialogArgument(String lsValue)
        {
            // value sits in a JSON string, inside a JavaScript string, inside an HTML attribute
            return HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(lsValue ?? "")));
        }
    }
}
