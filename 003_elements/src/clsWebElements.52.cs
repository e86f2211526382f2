/*
 * Builds two report tables from a database using string-built SQL, in which each user value is
 * escaped by doubling its single quotes. The first loads many lookup tables for a client and
 * passes them to clsReport, which returns a per-computer table according to the software type. It
 * then adds image paths, online state, filter tags and HTML fragments to each row, and drops dead
 * hosts unless told to keep them. The second follows a robot test to its release and returns that
 * release's history rows for one title. Each method opens its own clsDB, reads at read-uncommitted
 * isolation, and restores read-committed before disconnecting, so calls share no state.
 */
using System.Web;
using System.Data.OleDb;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI;
using System.Security;
using System.Data;
using System;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        #region Cues

        /// <summary>
        /// Returns the table with no columns created below when the client id or object type is the
        /// empty string. When the software type matches no case, it returns a table with only the
        /// helper columns and no rows. Otherwise it returns one row per computer, sorted by Name.
        /// </summary>
        public static DataTable reportSoftwareGetDataAlternateList2(string lsClientId, string lsObjectType, string lsObjectText, string lsObjectDisplayName, string lsSoftwareType, bool lbIncludeDead, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {

            clsDB loDb = new clsDB();
            loDb.ConnectionString = lsConnectionString;
            // Set before connecting because the many whole-table reads below can run long.
            loDb.TimeOut = 1800;
            loDb.Connected = true;
            // Lets the large reads below proceed without waiting on locks held by writers; the
            // matching reset near the end puts the session back to read-committed.
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // Null becomes empty and each quote is doubled, so "O'Hare" is embedded as 'O''Hare'
            // in every client filter below.
            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");
            // Default of 90 when the client has no hostdeaddays setting; if several rows exist,
            // the last one read wins. The value is later converted to an integer inside a try, so
            // a non-numeric setting only leaves the status image blank.
            string lsHostdeaddays = "90";
            foreach (DataRow loSettings in loDb.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientIdSql + "' AND [sName]='hostdeaddays'").Rows)
            {
                lsHostdeaddays = loSettings["sValue"].ToString();
            }

            // Most of these tables are read in full, not per client; they are handed whole to
            // clsReport, which does its own matching.
            DataTable loRawWMI = loDb.GetDataTable("select * from trc_ComputerMeta where [name] LIKE 'detect%'");
            DataTable tblstaging = loDb.GetDataTable("select * from pe_TaskInstallUninstallRepair order by [CreatedDate] DESC");

            DataTable loRawRegistry = loDb.GetDataTable("select * from trc_rawRegistry where name='uninstallstring'");
            DataTable pe_staging = loDb.GetDataTable("select * from pe_staging join pe_schedule on pe_staging.ComputerId=pe_schedule.host_id " +
                "where (select top(1) pe_deployxml.[deployid] " +
                "from pe_DeployXML " +
                "join pe_SoftwareGroupContent on pe_SoftwareGroupContent.deploy_id=pe_DeployXML.DeployID " +
                "join pe_SoftwareGroupRelation on pe_SoftwareGroupRelation.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id " +
                "where pe_staging.DeployId=pe_DeployXML.DeployID and pe_SoftwareGroupRelation.profile_id=pe_schedule.profile_id) IS NOT NULL ");
            DataTable loLicenseKeys = loDb.GetDataTable("SELECT * FROM [pe_license_key] JOIN [pe_license_key_relation] ON pe_license_key_relation.license_key=pe_license_key.table_id " +
                " join pe_license_content on pe_license_content.license_id=pe_license_key.license_id");
            DataTable license_key2 = loDb.GetDataTable("select * from pe_license_content join pe_license_key on pe_license_key.license_id=pe_license_content.license_id" +
                 " join pe_license on pe_license.license_id=pe_license_key.license_id");
            DataTable loSchedule = loDb.GetDataTable(
                "SELECT pe_schedule.*, trc_Computer.ClientId [clientid] FROM pe_schedule join trc_Computer on trc_Computer.Id=pe_schedule.host_id where trc_Computer.ClientId='" + lsClientIdSql + "'");
            // Logs the schedule query and then each of its column names.
            writeToLogFile("loscheduletablex SELECT pe_schedule.*, trc_Computer.ClientId [clientid] FROM pe_schedule join trc_Computer on trc_Computer.Id=pe_schedule.host_id where trc_Computer.ClientId='" + lsClientIdSql + "'", ClueLogLevel._2_INFO);
            foreach (DataColumn lc in loSchedule.Columns)
            {
                writeToLogFile("loscheduletablex " + lc.ColumnName, ClueLogLevel._2_INFO);
            }
            // The id of the job named registry is read here. The last matching row wins, and the
            // id stays empty when none exists. The LastTracesSoftwareDate subquery below filters
            // on this id.
            string lsRegistryCod = "";
            foreach (DataRow lodataRow in loDb.GetDataTable("select * from cus_trc_Job where name='registry'").Rows)
            {
                lsRegistryCod = lodataRow["id"].ToString();
            }
            // One row per computer of the client. hasTouch holds the id of the first matching
            // driver of the given class, or null. isWorkStation is a count of matching WMI rows,
            // not a flag. LastTracesSoftwareDate is the newest start of the registry job found
            // above.
            DataTable perange = loDb.GetDataTable("select " +
                "[trc_Computer].[Id] [ComputerId], " +
                "[trc_Computer].[HasBattery], " +
                "[trc_Computer].[PCModel], " +
                "[trc_Computer].[PCManufacturer], " +
                "[trc_Computer].[OperatingSystem], " +
                "[LastPingDate], " +
                "[LastLoggedInUser], " +
                "[PCManufacturer] [Manufacturer], " +
                 "[PCModel] [Description], " +
                 "[Name], " +
                "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id]  where [pe_loginrelation].[host_id]=[trc_computer].[id] ) [sFriendlyName], " +
                "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id]  where [pe_loginrelation].[host_id]=[trc_computer].[id] ) [sLogin], " +
                "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id " +
                    "AND ( " +
                    "trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' " +
                    "and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch], " +
                   "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation], " +
                    "(select top(1) [StartDate] from trc_jobhistory where trc_jobhistory.computerid=trc_Computer.id and ([jobid]='" + lsRegistryCod.Replace("'", "''") + "') ORDER BY [StartDate] DESC) [LastTracesSoftwareDate] " +
                    "from trc_Computer " +
                    "WHERE  [clientid]='" + lsClientIdSql + "' ");
            DataTable assignedtable = loDb.GetDataTable("select *, pe_Package.PackageTypeId from pe_Assignment join pe_DeployXML on pe_DeployXML.deployid=pe_Assignment.deployid join pe_Release on pe_Release.releaseid=pe_deployxml.releaseid join pe_Package on pe_Package.packageid=pe_Release.PackageId join pe_Software on pe_Software.softwareid=pe_Package.softwareid join pe_Manufacturer on pe_Manufacturer.manufacturerid=pe_Software.manufacturerid join pe_architecture on pe_architecture.architectureid=pe_package.architectureid where pe_Software.client_id='" + lsClientIdSql + "'");
            DataTable loPE_SoftwareGroupContent = loDb.GetDataTable("select * from pe_SoftwareGroupContent join pe_SoftwareGroup on pe_SoftwareGroup.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id " +
                "join pe_SoftwareGroupRelation on pe_SoftwareGroup.softwaregroup_id=pe_SoftwareGroupRelation.softwaregroup_id");
            DataTable features = loDb.GetDataTable("select * from pe_Software join pe_Package on pe_Package.softwareid=pe_Software.softwareid join pe_release on pe_Release.packageid=pe_Package.packageid join pe_deployxml on pe_deployxml.releaseid=pe_release.releaseid join pe_Manufacturer on pe_Manufacturer.manufacturerid=pe_Software.ManufacturerId");
            DataTable loOSData = loDb.GetDataTable("select * from trc_rawWMI where WMIConfigId='3cc5269e-1b65-4c1b-9321-b6b310666cd7'");


            // Result variable; keeps its empty, column-less state when the guard below fails.
            DataTable lo_GetDataFrame3a = new DataTable();
            clsReport loReport = new clsReport("");

            clsString loString = new clsString();
            DataTable loTable2 = new DataTable();

            DataTable loComputerMeta = loDb.GetDataTable("SELECT * FROM cus_trc_CustomFieldContentComputer");
            DataTable os_family = loDb.GetDataTable("select * from pe_os join pe_osfamily on pe_osfamily.osfamily_id=pe_os.osfamily_id");
            // Only the empty string is tested here, so the guard does not stop a null argument.
            if (lsClientId != "" && lsObjectType != "")
            {
                writeToLogFile("rebinding for " + lsSoftwareType, ClueLogLevel._2_INFO);
                switch (lsSoftwareType)
                {
                    case "deployable":
                        // Both variables point to the same table after this chained assignment, so
                        // later Adds on either name hit one column collection.
                        loTable2 = lo_GetDataFrame3a = loReport.GetAssignedTableByDeployIDY(lsObjectType, false, false, loRawWMI, tblstaging, loRawRegistry, pe_staging, license_key2, loLicenseKeys, loSchedule, perange, assignedtable, loPE_SoftwareGroupContent, features, loOSData, lsHostdeaddays, lsApplicationPath, lsMapPath);
                        loTable2.Columns.Add("manualpackagetype", typeof(string));
                        // DataColumnCollection.Add throws when the name already exists. The empty
                        // catch keeps the column the report table brought with it.
                        try { loTable2.Columns.Add("deployid", typeof(string)); }
                        catch { }
                        try { loTable2.Columns.Add("shelper_login", typeof(string)); }
                        catch { }
                        foreach (DataRow lodataRow in loTable2.Rows)
                        {
                            // GetPCOwner combines the last logged-in user, login and friendly
                            // name. The returned table must carry all three columns, because a
                            // missing one throws here outside any try.
                            lodataRow["shelper_login"] = loString.GetPCOwner(lodataRow["LastLoggedInUser"].ToString(), lodataRow["sLogin"].ToString(), lodataRow["sFriendlyName"].ToString(), lsApplicationPath, true);
                        }
                        lo_GetDataFrame3a = loTable2;
                        writeToLogFile("deployable: " + loTable2.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                        break;


                    case "manual":
                        // Same steps as the deployable case, except the result variable is left at
                        // its empty table. That does not matter, because the result is rebuilt
                        // from loTable2 after the switch.
                        loTable2 = loReport.GetAssignedTableByDeployIDY(lsObjectType, false, false, loRawWMI, tblstaging, loRawRegistry, pe_staging, license_key2, loLicenseKeys, loSchedule, perange, assignedtable, loPE_SoftwareGroupContent, features, loOSData, lsHostdeaddays, lsApplicationPath, lsMapPath);
                        loTable2.Columns.Add("manualpackagetype", typeof(string));
                        try { loTable2.Columns.Add("deployid", typeof(string)); }
                        catch { }
                        try { loTable2.Columns.Add("shelper_login", typeof(string)); }
                        catch { }
                        foreach (DataRow lodataRow in loTable2.Rows)
                        {
                            lodataRow["shelper_login"] = loString.GetPCOwner(lodataRow["LastLoggedInUser"].ToString(), lodataRow["sLogin"].ToString(), lodataRow["sFriendlyName"].ToString(), lsApplicationPath, true);
                        }
                        writeToLogFile("manual: " + loTable2.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                        break;

                    case "os":
                        // This case ignores the preloaded tables. clsReport queries all OS rows
                        // for the client itself, through the connection string.
                        DataTable talloscomputers = loReport.GetTracesOSByComputer(lsConnectionString, lsApplicationPath, lsClientId.ToString());

                        // Clone copies the schema without rows, so only rows passing the product
                        // filter below are added.
                        loTable2 = talloscomputers.Clone();
                        loTable2.Columns.Add("manualpackagetype", typeof(string));
                        loTable2.Columns.Add("deployid", typeof(string));

                        try { loTable2.Columns.Add("shelper_login", typeof(string)); }
                        catch { }
                        try { loTable2.Columns.Add("pcmanufacturer", typeof(string)); }
                        catch { }
                        string lsObjectTextFilter = (lsObjectText ?? "").Replace("'", "''");
                        // DataTable.Select also uses doubled quotes, so the escaped object text
                        // matches shelper_product exactly. For example, the text Windows 10 Pro
                        // keeps only the rows whose product is that value.
                        foreach (DataRow loOsRow in talloscomputers.Select("shelper_product='" + lsObjectTextFilter + "'", ""))
                        {
                            DataRow loNewRow = loTable2.NewRow();
                            // Copies every source column by name. The added manualpackagetype and
                            // deployid columns stay DBNull.
                            foreach (DataColumn lc in talloscomputers.Columns)
                            {
                                loNewRow[lc.ColumnName] = loOsRow[lc.ColumnName];
                            }
                            loNewRow["shelper_login"] = loString.GetPCOwner(loOsRow["LastLoggedInUser"].ToString(), loOsRow["sLogin"].ToString(), loOsRow["sFriendlyName"].ToString(), lsApplicationPath, true);
                            loTable2.Rows.Add(loNewRow);
                        }
                        writeToLogFile("os: " + loTable2.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                        break;
                    case "direct":
                        writeToLogFile("GetInstalledTableByDirectUninstall(" + lsObjectType + "," + lsObjectDisplayName + "," + lsClientId.ToString(), ClueLogLevel._2_INFO);
                        // Gets the computers that have the uninstall entry given by object type
                        // and display name. The result is stored under both variables.
                        loTable2 = lo_GetDataFrame3a = loReport.GetInstalledTableByDirectUninstall(lsObjectType, lsObjectDisplayName, lsConnectionString, lsClientId.ToString());
                        loTable2.Columns.Add("shelper_image", typeof(string));
                        try { loTable2.Columns.Add("shelper_login", typeof(string)); }
                        catch { }
                        // Image and owner are filled here, and the image is computed again in the
                        // shared loop below.
                        foreach (DataRow lodataRow in lo_GetDataFrame3a.Rows)
                        {
                            lodataRow["shelper_image"] = lsApplicationPath + "/Content/images/" + loString.GetImageForPC(lodataRow["HasBattery"].ToString(), lodataRow["PCManufacturer"].ToString(), lodataRow["PCModel"].ToString(), lodataRow["OperatingSystem"].ToString(), lodataRow["hastouch"].ToString(), lodataRow["isworkstation"].ToString());
                            lodataRow["shelper_login"] = loString.GetPCOwner(lodataRow["LastLoggedInUser"].ToString(), lodataRow["sLogin"].ToString(), lodataRow["sFriendlyName"].ToString(), lsApplicationPath, true);

                        }
                        loTable2 = lo_GetDataFrame3a;
                        writeToLogFile("direct: " + loTable2.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                        break;

                }



                // Shared decoration for every case. Each Add is guarded because some branches
                // already created the column. Where both variables point to one table, the second
                // Add of a pair is swallowed.
                try { loTable2.Columns.Add("shelper_image", typeof(string)); }
                catch { }
                try { loTable2.Columns.Add("shelper_status", typeof(string)); }
                catch { }
                try { loTable2.Columns.Add("simage_os", typeof(string)); }
                catch { }
                try { loTable2.Columns.Add("shelper_pctype", typeof(string)); }
                catch { }
                try { lo_GetDataFrame3a.Columns.Add("shelper_pctype", typeof(string)); }
                catch { }
                try { loTable2.Columns.Add("shelper_online", typeof(string)); }
                catch { }
                try { lo_GetDataFrame3a.Columns.Add("shelper_online", typeof(string)); }
                catch { }
                try { lo_GetDataFrame3a.Columns.Add("simage_online", typeof(string)); }
                catch { }
                try { loTable2.Columns.Add("shelper_report", typeof(string)); }
                catch { }
                try { lo_GetDataFrame3a.Columns.Add("shelper_report", typeof(string)); }
                catch { }
                try { loTable2.Columns.Add("shelper_searchtag", typeof(string)); }
                catch { }
                try { lo_GetDataFrame3a.Columns.Add("shelper_searchtag", typeof(string)); }
                catch { }
                // Fills the image, OS and status columns of each row; every lookup sits in its own
                // try, so one failure leaves only that column empty.
                foreach (DataRow age in loTable2.Rows)
                {
                    string lsFullOS = "";
                    string lsOSId = "";
                    // When a computer has several OS rows, the values from the last one are kept;
                    // with none, both strings stay empty.
                    foreach (DataRow loOS in loOSData.Select("computerid='" + age["computerid"].ToString() + "'"))
                    {
                        lsFullOS = loOS["Value1"].ToString();
                        String retVal = clsString.GetWindowsVersionFromBuild("10", loOS["Value1"].ToString());
                        lsOSId = loOS["Name"].ToString();
                    }

                    try
                    {
                        // The hardware fields pick a PC image file name, and the images folder
                        // path is put in front of it.
                        age["shelper_image"] = lsApplicationPath + "/Content/images/" + loString.GetImageForPC(age["HasBattery"].ToString(), age["PCManufacturer"].ToString(), age["PCModel"].ToString(), age["OperatingSystem"].ToString(), age["hastouch"].ToString(), age["isworkstation"].ToString());
                    }
                    catch { }
                    // StartsWith here compares against the lowercased application path and is
                    // case-sensitive. With path /app, a value already starting with
                    // /app/Content/images/ is left as is. A bare file name such as x.svg becomes
                    // /app/Content/images/x.svg.
                    if (age["shelper_image"].ToString() != "" && !age["shelper_image"].ToString().StartsWith(lsApplicationPath.ToLower()))
                    {
                        age["shelper_image"] = lsApplicationPath + "/Content/images/" + age["shelper_image"].ToString();
                    }
                    try
                    {
                        // OS image chosen from the coarse OS name, the OS row's name, the full OS
                        // value, architecture, ExactOS and the OS family table.
                        age["simage_os"] = clsString.GetImageForOS(age["OperatingSystem"].ToString(), lsOSId, lsFullOS, age["architecture"].ToString(), age["ExactOS"].ToString(), os_family, lsApplicationPath);
                    }
                    catch { }
                    // The cast fails on a DBNull ping date, and that leaves the status empty. The
                    // host-dead-days setting sets the cutoff used to judge the host dead.
                    try { age["shelper_status"] = lsApplicationPath + "/Content/images/" + loString.GetImageForOnline(((DateTime)age["lastpingdate"]), 10, Convert.ToInt32(lsHostdeaddays), false, "", ""); }
                    catch { }
                    // simage_online mirrors the status image path for the page.
                    try { age["simage_online"] = age["shelper_status"].ToString(); }
                    catch { }
                }

                // The result is rebuilt as an empty copy of the decorated schema, and kept rows
                // are copied into it in name order.
                lo_GetDataFrame3a = loTable2.Clone();
                // An empty filter returns all rows, sorted here by the Name column.
                DataRow[] latestsoftwarerows = loTable2.Select("", "Name ASC");

                foreach (DataRow latestsoftwarerow in latestsoftwarerows)
                {

                    // The tags are space-separated words that a type filter can match. An image
                    // path containing host_n gives "all notebook ", one containing host_d gives
                    // "all desktop ", and any other gives just "all ".
                    latestsoftwarerow["shelper_pctype"] = "all ";

                    if (latestsoftwarerow["shelper_image"].ToString().ToLower().Contains("host_d"))
                    {
                        latestsoftwarerow["shelper_pctype"] = latestsoftwarerow["shelper_pctype"].ToString() + "desktop ";
                    }
                    if (latestsoftwarerow["shelper_image"].ToString().ToLower().Contains("host_n"))
                    {
                        latestsoftwarerow["shelper_pctype"] = latestsoftwarerow["shelper_pctype"].ToString() + "notebook ";
                    }
                    // The online tags come from the status image path. A power_on image gives "all
                    // online alive ". A power_dead image gives "all dead ". Any other gives "all
                    // alive ".
                    latestsoftwarerow["shelper_online"] = "all ";
                    if (latestsoftwarerow["shelper_status"].ToString().ToLower().Contains("power_on"))
                    {
                        latestsoftwarerow["shelper_online"] = latestsoftwarerow["shelper_online"].ToString() + "online ";
                    }
                    if (!latestsoftwarerow["shelper_status"].ToString().ToLower().Contains("power_dead"))
                    {
                        latestsoftwarerow["shelper_online"] = latestsoftwarerow["shelper_online"].ToString() + "alive ";
                    }
                    if (latestsoftwarerow["shelper_status"].ToString().ToLower().Contains("power_dead"))
                    {
                        latestsoftwarerow["shelper_online"] = "all dead ";
                    }
                    // A hidden div whose JSON-like text maps page control ids to this row's search
                    // text, alive tag and type tag. Each value is HTML-encoded so the markup stays
                    // intact.
                    latestsoftwarerow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">{ \"MainContent_txtSearch\":\"" + HttpUtility.HtmlEncode(latestsoftwarerow["name"].ToString() + " " + latestsoftwarerow["pcmanufacturer"].ToString() + " " + latestsoftwarerow["pcmodel"].ToString() + latestsoftwarerow["LastLoggedInUser"].ToString()) + "\", \"MainContent_ddlAlive\":\"" + HttpUtility.HtmlEncode(latestsoftwarerow["shelper_online"].ToString()) + "\", \"MainContent_ddlType\":\"" + HttpUtility.HtmlEncode(latestsoftwarerow["shelper_pctype"].ToString()) + "\"}</div>";
                    latestsoftwarerow["shelper_searchtag"] = latestsoftwarerow["shelper_searchtag"].ToString().Replace("\\", " ");
                    // The link to the quality-check report carries the computer and client ids.
                    // Each is URL-encoded first and then attribute-encoded for the single-quoted
                    // href.
                    latestsoftwarerow["shelper_report"] = "<a href='" + lsApplicationPath + "/Deliveries/Reports/QualityCheck?id=" + HttpUtility.HtmlAttributeEncode(HttpUtility.UrlEncode(latestsoftwarerow["computerid"].ToString())) + "&clientid=" + HttpUtility.HtmlAttributeEncode(HttpUtility.UrlEncode(lsClientId)) + "'><img src='" + lsApplicationPath + "/Content/images/report_orange_success.svg' border='0' /></a>";
                    // A row is dropped only when dead hosts are excluded and its online tag
                    // contains dead; every other row is kept.
                    bool packageIsInstalled = true;
                    if (!lbIncludeDead && latestsoftwarerow["shelper_online"].ToString().Contains("dead"))
                    {
                        packageIsInstalled = false;
                    }
                    if (packageIsInstalled)
                    {
                        // Values are copied by column name; the result shares the schema made by
                        // Clone above.
                        DataRow dataRow = lo_GetDataFrame3a.NewRow();
                        foreach (DataColumn lc in loTable2.Columns)
                        {

                            dataRow[lc.ColumnName] = latestsoftwarerow[lc.ColumnName];
                        }
                        lo_GetDataFrame3a.Rows.Add(dataRow);
                    }

                }

            }


            // Resets the session to read-committed before disconnecting, so the connection is not
            // left at read-uncommitted.
            loReport = null;
            loString = null;

            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDb.Connected = false;
            loDb = null;


            return lo_GetDataFrame3a;
        }




        /// <summary>
        /// Finds the test's deploy id, then the release holding that deployment. It returns the
        /// history rows for that release whose sCompatibleTitle equals the type, newest dDateTime
        /// first. With an unknown test id both ids stay empty, and the final query filters on an
        /// empty release id.
        /// </summary>
        public static DataTable robotreportGetDataVerdictHistory(string lsTestId, string lsType, string lsClientId, string lsConnectionString)
        {
            clsDB loDb = new clsDB();
            loDb.ConnectionString = lsConnectionString;
            loDb.Connected = true;
            // Reads without waiting on writers' locks; reset to read-committed before returning.
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            string lsTestIdSql = (lsTestId ?? "").Replace("'", "''");
            string lsTypeSql = (lsType ?? "").Replace("'", "''");
            string lsDeployid = "";
            string lsReleaseId = "";
            // If several rows share the test id, the last deploy id read wins.
            foreach (DataRow row in loDb.GetDataTable("SELECT * FROM pe_RobotTest where [test_id]='" + lsTestIdSql + "'").Rows)
            {
                lsDeployid = row["deploy_id"].ToString();
            }

            // Joins package, release and deployment to reach the release id; the last matching row
            // wins.
            foreach (DataRow row in loDb.GetDataTable("SELECT * FROM pe_Package JOIN pe_Release on pe_Release.PackageId=pe_Package.PackageId join pe_DeployXML on pe_DeployXML.ReleaseId=pe_Release.ReleaseId where [deployid]='" + lsDeployid.Replace("'", "''") + "'").Rows)
            {
                string lsPackageId = row["packageid"].ToString();
                lsReleaseId = row["releaseid"].ToString();
                string lsSoftwareId = row["softwareid"].ToString();
            }
            // Logs the exact history query before running it.
            writeToLogFile("SELECT * FROM [pe_robothistory] WHERE [sCompatibleTitle]='" + lsTypeSql + "' and [releaseid]='" + lsReleaseId.Replace("'", "''") + "' order by [dDateTime] DESC", ClueLogLevel._2_INFO);
            DataTable fullhistorytable = loDb.GetDataTable("SELECT * FROM [pe_robothistory] WHERE [sCompatibleTitle]='" + lsTypeSql + "' and [releaseid]='" + lsReleaseId.Replace("'", "''") + "' order by [dDateTime] DESC");


            // Restores read-committed isolation before the connection is closed.
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDb.Connected = false;
            loDb = null;
            return fullhistorytable;

        }


        #endregion
    }
}
