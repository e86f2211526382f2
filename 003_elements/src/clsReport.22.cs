/*
 * Builds per-computer DataTables for software reports. Two methods query SQL through clsDB: one
 * finds computers whose registry shows a product, by display name or uninstall key path, and the
 * other finds computers with cached installed-software records for a deploy id. The third method
 * works only on tables the caller passes in and lists the computers assigned to a deployment,
 * either directly or through scheduled software-group profiles. Each method creates a fixed set of
 * columns and adds rows keyed by computer id, checking for an existing id with DataTable.Select
 * where it avoids duplicates. It then copies computer details, an online-status image path and a
 * license key onto the rows. The assignment and deploy-id results are copied row by row into a
 * cloned table, which drops dead or unusable hosts.
 */
using System;
using System.Linq;
using System.Data;
using System.Web;
using System.Web.Configuration;
using elements;
using Newtonsoft.Json;
using System.Windows.Forms;


namespace elements
{
    public partial class clsReport
    {


        /// <summary>
        /// Returns one row per computer whose raw registry has a DisplayName value for the product,
        /// limited to lsClientId. The values from matching cached installed-software records are
        /// added to the row as manualpackagetype, deployid and tableid.
        /// </summary>
        public DataTable GetInstalledTableByDirectUninstall(string lsKeyPath, string lsDisplayName, string lsConnectionString, string lsClientId)
        {
            WelraNex.ClueLog.log("GetInstalledTableByDirectUninstall: keypath " + lsKeyPath, WelraNex.ClueLogLevel._2_INFO);
            WelraNex.ClueLog.log("GetInstalledTableByDirectUninstall: displayname " + lsDisplayName, WelraNex.ClueLogLevel._2_INFO);
            WelraNex.ClueLog.log("GetInstalledTableByDirectUninstall: client id " + lsClientId, WelraNex.ClueLogLevel._2_INFO);

            clsDB loDB = new clsDB();
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // Under read uncommitted, the large SELECTs below don't wait on locks held by writers,
            // at the cost of possibly seeing rows that aren't committed yet.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Code below reads and writes these columns in lower case, such as "pcmodel" and
            // "hasbattery". That works because a DataRow column lookup by name falls back to a
            // case-insensitive match.
            DataTable loReturnTable = new DataTable();
            loReturnTable.Columns.Add("computerid", typeof(string));
            loReturnTable.Columns.Add("object", typeof(string));
            loReturnTable.Columns.Add("HasBattery", typeof(string));
            loReturnTable.Columns.Add("HasTouch", typeof(string));
            loReturnTable.Columns.Add("isworkstation", typeof(string));
            loReturnTable.Columns.Add("PCModel", typeof(string));
            loReturnTable.Columns.Add("PCManufacturer", typeof(string));
            loReturnTable.Columns.Add("OperatingSystem", typeof(string));
            loReturnTable.Columns.Add("Architecture", typeof(string));
            loReturnTable.Columns.Add("LastPingDate", typeof(DateTime));
            loReturnTable.Columns.Add("Manufacturer", typeof(string));
            loReturnTable.Columns.Add("Description", typeof(string));
            loReturnTable.Columns.Add("Name", typeof(string));
            loReturnTable.Columns.Add("LastLoggedInUser", typeof(string));
            loReturnTable.Columns.Add("sLogin", typeof(string));
            loReturnTable.Columns.Add("sFriendlyName", typeof(string));
            loReturnTable.Columns.Add("LicenseKey", typeof(string));
            loReturnTable.Columns.Add("manualpackagetype", typeof(string));
            loReturnTable.Columns.Add("tableid", typeof(string));
            loReturnTable.Columns.Add("deployid", typeof(string));

            


            string query = "";
            string query2 = "";

            // Only an exact empty string selects the key-path branch. Any other value, null
            // included, is matched against the registry DisplayName value.
            if (lsDisplayName != "")
            {
                query = "SELECT *, trc_Computer.Name [ComputerName] FROM trc_rawregistry join trc_Computer on trc_Computer.Id=trc_rawregistry.computerid where trc_rawregistry.[name]='DisplayName' AND trc_rawregistry.[Value]='" + EscapeSqlValue(lsDisplayName) + "' AND [clientId]='" + EscapeSqlValue(lsClientId) + "' ORDER BY [trc_Computer].[Name] ASC";
                // The cached query has no client filter. It is only read through the per-computer
                // Select in the loop below, so cached rows for computers outside the first result
                // are never used.
                query2 = "SELECT * FROM trc_cached_installedsoftware join trc_Computer on trc_Computer.Id=trc_cached_installedsoftware.computerid where trc_cached_installedsoftware.[name]='DisplayName' AND trc_cached_installedsoftware.[Value]='" + EscapeSqlValue(lsDisplayName) + "' ORDER BY [trc_Computer].[Name] ASC";
            }
            else
            {
                string lcKeypath1 = lsKeyPath.ToLower();
                lcKeypath1 = lsKeyPath.Replace(@"\wow6432node", "");
                string lcKeypath2 = lsKeyPath.Replace(@"\software", @"\software\wow6432node");

                // Matching either key path finds the product whether it was recorded under the
                // 64-bit or the 32-bit registry view.
                query = "SELECT *, trc_Computer.Name [ComputerName] FROM trc_rawregistry join trc_Computer on trc_Computer.Id=trc_rawregistry.computerid where trc_rawregistry.[name]='DisplayName' AND (trc_rawregistry.[keyPath]='" + EscapeSqlValue(lcKeypath2) + "' OR trc_rawregistry.[keyPath]='" + EscapeSqlValue(lcKeypath1) + "') AND [clientId]='" + EscapeSqlValue(lsClientId) + "' ORDER BY [trc_Computer].[Name] ASC";
                query2 = "SELECT *, trc_Computer.Name [ComputerName] FROM trc_cached_installedsoftware join trc_Computer on trc_Computer.Id=trc_cached_installedsoftware.computerid where trc_cached_installedsoftware.[name]='DisplayName' AND (trc_cached_installedsoftware.[keyPath]='" + EscapeSqlValue(lcKeypath2) + "' OR trc_cached_installedsoftware.[keyPath]='" + EscapeSqlValue(lcKeypath1) + "') ORDER BY [trc_Computer].[Name] ASC";
            }

            WelraNex.ClueLog.log(query, WelraNex.ClueLogLevel._2_INFO);
            WelraNex.ClueLog.log(query2, WelraNex.ClueLogLevel._2_INFO);

            // Both result sets are loaded before the loop. The cached table is then searched in
            // memory for each registry row instead of being queried again.
            DataTable dbTable = loDB.GetDataTable(query);
            DataTable dbTable2 = loDB.GetDataTable(query2);
            int countRecords = dbTable.Rows.Count;
            WelraNex.ClueLog.log(countRecords.ToString(), WelraNex.ClueLogLevel._2_INFO);
            countRecords = dbTable2.Rows.Count;
            WelraNex.ClueLog.log(countRecords.ToString() + " (cached)", WelraNex.ClueLogLevel._2_INFO);


            // A computer can have several matching registry rows, for example one per registry
            // view. The Select check keeps only the first row for each computerid, and later rows
            // for that computer are ignored.
            foreach (DataRow dbRow in dbTable.Rows)
            {
                try {
                    // Any exception for this registry row goes to the outer catch, which logs it
                    // and skips the computer. No row is added for it.
                    if (loReturnTable.Select("computerid='" + dbRow["computerid"].ToString() + "'").Length == 0)
                    {
                        DataRow dr = loReturnTable.NewRow();
                        dr["computerid"] = dbRow["computerid"].ToString();
                        dr["object"] = "";
                        dr["pcmodel"] = dbRow["pcmodel"].ToString();
                        dr["pcmanufacturer"] = dbRow["pcManufacturer"].ToString();
                        // Each optional column gets its own try because SELECT * may not return
                        // it. The field then stays DBNull, and the row is still added.
                        try {
                            dr["hasbattery"] = dbRow["hasbattery"].ToString();
                        } catch { }
                        try {
                            dr["isworkstation"] = dbRow["isworkstation"].ToString();
                        } catch { }
                        try {
                            dr["hastouch"] = dbRow["hastouch"].ToString();
                        } catch { }
                        dr["OperatingSystem"] = dbRow["OperatingSystem"].ToString();
                        try {
                            dr["architecture"] = dbRow["architecture"].ToString();
                        } catch { }
                        // ComputerName is the alias set in the query. It is needed because the
                        // registry table's own [name] column holds 'DisplayName', not the computer
                        // name.
                        dr["Name"] = dbRow["computername"].ToString();
                        try {
                            // Value is the registry DisplayName value. In either branch,
                            // Description therefore holds the product name as that computer
                            // reports it.
                            dr["Description"] = dbRow["Value"].ToString();
                        } catch { }
                        try {
                            dr["LastPingDate"] = dbRow["LastPingDate"];
                        } catch { }
                        try {
                            dr["LastLoggedInUser"] = dbRow["LastLoggedInUser"];
                        } catch { }
                        try {
                            // The cached match uses both the exact keypath of this registry row
                            // and the computer. If several cached rows match, the last one's
                            // package type, deploy id and table id win. If none match, these three
                            // columns stay DBNull.
                            foreach (DataRow loCachedRow in dbTable2.Select("keypath='" + dbRow["keypath"].ToString() + "' and [computerid]='" + dbRow["computerid"].ToString() + "'"))
                            {
                                WelraNex.ClueLog.log("found cached record", WelraNex.ClueLogLevel._2_INFO);
                                WelraNex.ClueLog.log(loCachedRow["packagetype"].ToString() + ":", WelraNex.ClueLogLevel._2_INFO);
                                dr["manualpackagetype"] = loCachedRow["packagetype"].ToString();
                                dr["deployid"] = loCachedRow["deployid"].ToString();
                                dr["tableid"] = loCachedRow["table_id"].ToString();
                            }
                        }
                        catch (Exception exTest)
                        {
                            WelraNex.ClueLog.log("cached record: " + exTest.Message, WelraNex.ClueLogLevel._2_INFO);
                        }
                        loReturnTable.Rows.Add(dr);


                    }
                }
                catch(Exception exTest)
                {
                    WelraNex.ClueLog.log(exTest.Message, WelraNex.ClueLogLevel._2_INFO);
                }
            }


            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // Setting Connected to false closes the connection before the table is returned.
            loDB.Connected = false;
            loDB = null;

            return loReturnTable;
        }

        /// <summary>
        /// Works only on DataTables the caller has already loaded and opens no connection of its
        /// own. It starts with the computers directly assigned to lsDeployId, adds computers
        /// reached through schedules whose profile content holds the deployment, and fills their
        /// details. Unless lbFast is set, it also adds a license key and a software state. It
        /// returns only the rows that pass the dead, name and platform filters.
        /// </summary>
        public DataTable GetAssignedTableByDeployIDY(string lsDeployId, bool lbFast, bool lbIgnoreDead, DataTable loDetectionTable, DataTable loTaskTable, DataTable loRegistryTable, DataTable loStagingTable, DataTable loLicenseKeys, DataTable loLicenseKeyRelation, DataTable loScheduleTable, DataTable loComputerTable, DataTable loAssignmentTable, DataTable loSoftwareGroupContent, DataTable loSoftwareTable, DataTable loWMIOSTable, string lsHostDeadDays, string lsApplicationPath, string lsMapPath)
        {
            clsString loHelperString = new clsString();
            WelraNex.ClueLog.log("GetAssignedTableByDeployID=" + lsDeployId, WelraNex.ClueLogLevel._2_INFO);

            string lsSoftwareId = "";

            string lsManufacturerTitle = "";
            string lsUninstallKey = "";

            // If several software rows match, the last one wins. If none match, all three values
            // stay "", and the license lookups below then compare software_id with an empty
            // string.
            foreach(DataRow loSoftware in loSoftwareTable.Select("deployid='" + lsDeployId + "'"))
            {
                lsSoftwareId = loSoftware["softwareid"].ToString();
                lsManufacturerTitle = loSoftware["manufacturertitle"].ToString();
                lsUninstallKey = loSoftware["uninstallkey"].ToString();
            }

            WelraNex.ClueLog.log("softwareid=" + lsSoftwareId, WelraNex.ClueLogLevel._2_INFO);



            // These loops only log the column names of the schedule and group-content tables. They
            // change no data.
            WelraNex.ClueLog.log("scheduletable nw", WelraNex.ClueLogLevel._2_INFO);
            foreach (DataColumn colTest in loScheduleTable.Columns)
                WelraNex.ClueLog.log("ssss " + colTest.ColumnName, WelraNex.ClueLogLevel._2_INFO);

            WelraNex.ClueLog.log("softwaregroupcontenttable has " + loSoftwareGroupContent.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            foreach (DataColumn colTest in loSoftwareGroupContent.Columns)
                WelraNex.ClueLog.log("sofffffff " + colTest.ColumnName, WelraNex.ClueLogLevel._2_INFO);



            DataTable loReturnTable = new DataTable();
            loReturnTable.Columns.Add("computerid", typeof(string));
            loReturnTable.Columns.Add("clientid", typeof(string));
            loReturnTable.Columns.Add("deployid", typeof(string));
            loReturnTable.Columns.Add("manufacturertitle", typeof(string));
            loReturnTable.Columns.Add("object", typeof(string));
            loReturnTable.Columns.Add("HasBattery", typeof(string));
            loReturnTable.Columns.Add("PCModel", typeof(string));
            loReturnTable.Columns.Add("PCManufacturer", typeof(string));
            loReturnTable.Columns.Add("OperatingSystem", typeof(string));
            loReturnTable.Columns.Add("ExactOS", typeof(string));
            loReturnTable.Columns.Add("Architecture", typeof(string));
            loReturnTable.Columns.Add("LastPingDate", typeof(DateTime));
            loReturnTable.Columns.Add("Manufacturer", typeof(string));
            loReturnTable.Columns.Add("Description", typeof(string));
            loReturnTable.Columns.Add("Name", typeof(string));
            loReturnTable.Columns.Add("sLogin", typeof(string));
            loReturnTable.Columns.Add("sFriendlyName", typeof(string));
            loReturnTable.Columns.Add("LastLoggedInUser", typeof(string));
            loReturnTable.Columns.Add("LicenseKey", typeof(string));
            loReturnTable.Columns.Add("bIsCore", typeof(bool));
            loReturnTable.Columns.Add("shelper_online", typeof(string));
            loReturnTable.Columns.Add("shelper_image", typeof(string));
            loReturnTable.Columns.Add("shelper_platform", typeof(string));
            loReturnTable.Columns.Add("shelper_os", typeof(string));
            loReturnTable.Columns.Add("shelper_architecture", typeof(string));
            loReturnTable.Columns.Add("shelper_softwarestate", typeof(string));
            loReturnTable.Columns.Add("simage_softwarestate", typeof(string));
            loReturnTable.Columns.Add("lasttracessoftwaredate", typeof(string));
            

            WelraNex.ClueLog.log("now assignmenttable " + loAssignmentTable.Rows.Count.ToString() + " " + loAssignmentTable.Columns.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            // Direct assignments are added without a duplicate check, and bIsCore is false for
            // them. A computer with two assignment rows for this deploy id appears twice.
            foreach (DataRow dbRow1 in loAssignmentTable.Select("deployid='" + lsDeployId + "'"))
            {

                DataRow dr = loReturnTable.NewRow();
                dr["computerid"] = dbRow1["computerid"];
                dr["clientid"] = dbRow1["client_id"];
                dr["bIsCore"] = false;
                loReturnTable.Rows.Add(dr);

            }


            WelraNex.ClueLog.log("loReturnTable has " + loReturnTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);

            // One try covers the whole schedule loop. An exception on any schedule row ends
            // processing of all remaining schedule rows.
            try
            {
                foreach (DataRow dbRow3 in loScheduleTable.Rows)
                {

                    // A schedule row counts only when the group content of its profile contains
                    // this deploy id. The first matching content row supplies the platform, OS and
                    // architecture.
                    DataRow[] loSoftwareGroupContent_Rows = loSoftwareGroupContent.Select("profile_id='" + dbRow3["profile_id"].ToString() + "' and deploy_id='" + lsDeployId + "'");

                    if (loSoftwareGroupContent_Rows.Length > 0)
                    {
                        // A computer that is already present, directly assigned or added by an
                        // earlier schedule, is not added again. A directly assigned computer
                        // therefore keeps bIsCore false and no shelper_platform.
                        if (loReturnTable.Select("computerid='" + dbRow3["host_id"].ToString() + "'").Length == 0)
                        {
                            DataRow dr = loReturnTable.NewRow();
                            dr["computerid"] = dbRow3["host_id"];
                            dr["clientid"] = dbRow3["clientid"].ToString();
                            dr["bIsCore"] = true;
                            try
                            {
                                // sPlatform may be missing, so it has its own try. A missing sOS
                                // or sArchitecture throws into the outer catch and stops the loop.
                                dr["shelper_platform"] = loSoftwareGroupContent_Rows[0]["sPlatform"].ToString();
                            }
                            catch { }
                            dr["shelper_os"] = loSoftwareGroupContent_Rows[0]["sOS"].ToString();
                            dr["shelper_architecture"] = loSoftwareGroupContent_Rows[0]["sArchitecture"].ToString();
                            loReturnTable.Rows.Add(dr);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                WelraNex.ClueLog.log("sceduledtable2: Error " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }


            // Deploy id, title and object are set only after both sources have added their rows,
            // so rows from assignments and rows from schedules get the same values.
            foreach (DataRow dbRow2 in loReturnTable.Rows)
            {
                dbRow2["deployid"] = lsDeployId;
                dbRow2["manufacturertitle"] = lsManufacturerTitle;

                dbRow2["object"] = "computer";

            }



            foreach (DataRow dbRow2 in loReturnTable.Rows)
            {
                try
                {
                    // If no computer row matches, none of the details are filled. Name then stays
                    // empty, and the filter below drops the row.
                    DataRow[] dbRows = loComputerTable.Select("ComputerId='" + dbRow2["computerid"].ToString() + "'");
                    if (dbRows.Length > 0)
                    {
                        try {
                            // Any failure leaves shelper_online empty, for example a DBNull
                            // lastpingdate that can't be cast to DateTime or a non-numeric
                            // lsHostDeadDays. A row with an empty value is never treated as dead.
                            dbRow2["shelper_online"] = lsApplicationPath + "/Content/images/" + loHelperString.GetImageForOnline((DateTime)dbRows[0]["lastpingdate"], 10, Convert.ToInt32(lsHostDeadDays), false, "", "");
                        }
                        catch { }
                        try { dbRow2["hasbattery"] = dbRows[0]["hasbattery"]; } catch { }
                        try { dbRow2["PCModel"] = dbRows[0]["PCModel"]; } catch { }
                        try { dbRow2["lasttracessoftwaredate"] = dbRows[0]["lasttracessoftwaredate"]; } catch { }
                        try { dbRow2["PCManufacturer"] = dbRows[0]["PCManufacturer"]; } catch { }
                        try { dbRow2["OperatingSystem"] = dbRows[0]["OperatingSystem"]; } catch { }
                        try { dbRow2["ExactOS"] = dbRows[0]["ExactOS"]; } catch { }
                        try { dbRow2["Architecture"] = dbRows[0]["Architecture"]; } catch { }
                        try { dbRow2["LastPingDate"] = dbRows[0]["LastPingDate"]; } catch { }
                        try { dbRow2["LastLoggedInUser"] = dbRows[0]["LastLoggedInUser"]; } catch { }
                        try { dbRow2["Manufacturer"] = dbRows[0]["Manufacturer"]; } catch { }
                        try { dbRow2["Description"] = dbRows[0]["Description"]; } catch { }
                        try { dbRow2["sFriendlyName"] = dbRows[0]["sFriendlyName"]; } catch { }
                        try { dbRow2["sLogin"] = dbRows[0]["sLogin"]; } catch { }
                        try { dbRow2["name"] = dbRows[0]["Name"]; } catch { }

                        try {
                            // The PC image is built from battery, manufacturer, model and OS.
                            // Those values must be copied above before this line runs.
                            dbRow2["shelper_image"] = loHelperString.GetImageForPC(dbRow2["HasBattery"].ToString(), dbRow2["PCManufacturer"].ToString(), dbRow2["PCModel"].ToString(), dbRow2["OperatingSystem"].ToString(), "hastouchtodo","");
                        }
                        catch { }

                        // Fast mode skips the license lookups here and the software-state work
                        // below.
                        if(!lbFast)
                        {

                            try
                            {
                                // The relations for this computer and software are sorted by sKey
                                // descending, and the first key is taken. If there is none, [0]
                                // throws, the empty catch runs, and the field stays DBNull.
                                dbRow2["licensekey"] = loLicenseKeyRelation.Select("ComputerId='" + dbRow2["computerid"].ToString() + "' AND [software_id]='" + lsSoftwareId + "'", "sKey DESC")[0]["sKey"].ToString();
                            }
                            catch
                            {
                            }

                            // DBNull.ToString() is "", so a failed lookup and an empty key both
                            // reach the fallback.
                            if (dbRow2["licensekey"].ToString() == "")
                            {
                                try
                                {
                                    // The general key is used only when no computer has a relation
                                    // for this software at all. If some computer holds a relation
                                    // for this software but this one doesn't, the field stays
                                    // empty. For example, with keys only assigned to host A, host
                                    // B gets no key.
                                    if (loLicenseKeyRelation.Select("[software_id]='" + lsSoftwareId + "'").Length == 0)
                                    {
                                        dbRow2["licensekey"] = loLicenseKeys.Select("software_id='" + lsSoftwareId + "'", "sKey DESC")[0]["sKey"].ToString();
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                catch (Exception exTest)
                {
                    WelraNex.ClueLog.log("computer: " + exTest.Message, WelraNex.ClueLogLevel._2_INFO);
                }
            }

            WelraNex.ClueLog.log("moving returntable (" + loReturnTable.Rows.Count.ToString() + ")", WelraNex.ClueLogLevel._2_INFO);

            // Clone copies the schema only. The rows that pass the filters are copied one by one
            // below.
            DataTable loCloneTable = loReturnTable.Clone();
            foreach (DataRow dbRow3 in loReturnTable.Rows)
            {
                bool include = true;

                // A host counts as dead when the "dead" substring appears in its online-image
                // path.
                if (lbIgnoreDead && dbRow3["shelper_online"].ToString().Contains("dead"))
                    include = false;

                if (dbRow3["name"].ToString() == "")
                    include = false;

                // Only rows from schedules carry a platform, because DBNull gives "" here. For
                // those rows, an image path containing "host_n" needs a platform containing
                // "mobile", and any other image needs a platform containing "desktop". For
                // example, image ".../host_n..." with platform "Desktop" is excluded.
                if (dbRow3["shelper_platform"].ToString() != "")
                {
                    if (dbRow3["shelper_image"].ToString().ToLower().Contains("host_n") && !dbRow3["shelper_platform"].ToString().ToLower().Contains("mobile"))
                        include = false;
                    if (!dbRow3["shelper_image"].ToString().ToLower().Contains("host_n") && !dbRow3["shelper_platform"].ToString().ToLower().Contains("desktop"))
                        include = false;
                }

                // The state is set to "" before the filter so that rows kept in fast mode carry an
                // empty string rather than DBNull.
                dbRow3["shelper_softwarestate"] = "";

                if (include)
                {
                    try
                    {
                        if (!lbFast)
                        {
                            string lsWMIOS = "";
                            // If several WMI OS rows exist for the computer, the last value1 wins.
                            // If there is none, "" is passed.
                            foreach (DataRow dbRowWMIOS in loWMIOSTable.Select("computerid='" + dbRow3["computerid"].ToString() + "'"))
                            {
                                lsWMIOS = dbRowWMIOS["value1"].ToString();
                            }

                            // bIsCore is passed as the text of a bool, "True" or "False". The
                            // state string is then turned into an image by
                            // getSoftwareStateVisibleImage. A failure in either call leaves the
                            // state "" and still keeps the row.
                            dbRow3["shelper_softwarestate"] = getSoftwareStateY(lsDeployId, dbRow3["computerid"].ToString(), dbRow3["biscore"].ToString(), lsUninstallKey, lsWMIOS, dbRow3["lasttracessoftwaredate"].ToString(), loAssignmentTable, loStagingTable, loTaskTable, loRegistryTable, loDetectionTable);
                            dbRow3["simage_softwarestate"] = getSoftwareStateVisibleImage(dbRow3["shelper_softwarestate"].ToString());
                        }
                    }
                    catch { }
                }

                if (include)
                {
                    // Values are copied column by column by name, because both tables share the
                    // cloned schema.
                    DataRow dr = loCloneTable.NewRow();

                    foreach (DataColumn dbCol in loReturnTable.Columns)
                    {
                        dr[dbCol.ColumnName] = dbRow3[dbCol.ColumnName];
                    }
                    loCloneTable.Rows.Add(dr);
                }
            }

            loHelperString = null;

            WelraNex.ClueLog.log("moved loCloneTable (" + loCloneTable.Rows.Count.ToString() + ")", WelraNex.ClueLogLevel._2_INFO);

            return loCloneTable;

        }

        /// <summary>
        /// Lists the computers with cached installed-software records for the deploy id and fills
        /// in details and a license key from their computer rows. Dead hosts are left out when
        /// lbIgnoreDead is set.
        /// </summary>
        public DataTable GetInstalledTableByDeployID(string lsDeployId, string lsConnectionString, string lsClientId, bool lbIgnoreDead, string lsApplicationPath)
        {

            clsDB loDB = new clsDB();
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            string lcSoftwareId = "";
            clsString loHelperString = new clsString();

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");


            // Defaults to "90". A hostdeaddays entry in cus_General for the client overrides it,
            // and if there are several entries the last row wins.
            string lsHostDeadDays = "90";

            

                // The value is kept as a string and converted with Convert.ToInt32 only when the
                // online image is built. A non-numeric value there makes shelper_online empty.
                DataTable dbTable000 = loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + EscapeSqlValue(lsClientId) + "' AND [sName]='hostdeaddays'");

                foreach (DataRow dbRow0 in dbTable000.Rows)
                {
                    lsHostDeadDays = dbRow0["sValue"].ToString();
                }
            

            DataTable loReturnTable = new DataTable();
            loReturnTable.Columns.Add("computerid", typeof(string));
            loReturnTable.Columns.Add("deployid", typeof(string));
            loReturnTable.Columns.Add("object", typeof(string));
            loReturnTable.Columns.Add("HasBattery", typeof(string));
            loReturnTable.Columns.Add("PCModel", typeof(string));
            loReturnTable.Columns.Add("PCManufacturer", typeof(string));
            loReturnTable.Columns.Add("OperatingSystem", typeof(string));
            loReturnTable.Columns.Add("Architecture", typeof(string));
            loReturnTable.Columns.Add("LastPingDate", typeof(DateTime));
            loReturnTable.Columns.Add("Manufacturer", typeof(string));
            loReturnTable.Columns.Add("Description", typeof(string));
            loReturnTable.Columns.Add("Name", typeof(string));
            loReturnTable.Columns.Add("sLogin", typeof(string));
            loReturnTable.Columns.Add("sFriendlyName", typeof(string));
            loReturnTable.Columns.Add("LastLoggedInUser", typeof(string));
            loReturnTable.Columns.Add("LicenseKey", typeof(string));
            loReturnTable.Columns.Add("shelper_online", typeof(string));


            // The deploy id leads through pe_deployxml to its release, then to its package and
            // that package's softwareid. If several rows match, the last wins. If none match,
            // lcSoftwareId stays "".
            DataTable dbTable01 = loDB.GetDataTable("select * from pe_Package join pe_release on pe_Release.packageid=pe_Package.packageid join pe_deployxml on pe_deployxml.releaseid=pe_release.releaseid where pe_deployxml.deployid='" + EscapeSqlValue(lsDeployId) + "'");
            foreach (DataRow dbRow01 in dbTable01.Rows)
            {
                lcSoftwareId = dbRow01["softwareid"].ToString();
            }

            // The license tables are loaded in full for every client and filtered in memory for
            // each computer. The first table links keys to computers, and the second lists all
            // keys of licenses that contain the software.
            DataTable loLicenseKeyData = loDB.GetDataTable("SELECT * FROM [pe_license_key] JOIN [pe_license_key_relation] ON pe_license_key_relation.license_key=pe_license_key.table_id  join pe_license_content on pe_license_content.license_id=pe_license_key.license_id");
            DataTable loLicenseKeyData2 = loDB.GetDataTable("select * from pe_license_content join pe_license_key on pe_license_key.license_id=pe_license_content.license_id join pe_license on pe_license.license_id=pe_license_key.license_id");

            try
            {
                WelraNex.ClueLog.log("select [computerid] from trc_cached_InstalledSoftware join trc_Computer on trc_cached_InstalledSoftware.ComputerId=trc_Computer.Id where trc_cached_InstalledSoftware.deployid='" + EscapeSqlValue(lsDeployId) + "' and (trc_Computer.Deleted<>1 or trc_Computer.Deleted IS NULL)", WelraNex.ClueLogLevel._2_INFO);
                // Computers flagged Deleted=1 are excluded, and a NULL Deleted counts as not
                // deleted. If this query throws, the error is logged and the table stays empty.
                DataTable dbTable04 = loDB.GetDataTable("select [computerid] from trc_cached_InstalledSoftware join trc_Computer on trc_cached_InstalledSoftware.ComputerId=trc_Computer.Id where trc_cached_InstalledSoftware.deployid='" + EscapeSqlValue(lsDeployId) + "' and (trc_Computer.Deleted<>1 or trc_Computer.Deleted IS NULL)");
                foreach (DataRow dbRow4 in dbTable04.Rows)
                {
                    // A computer with several cached records for the deployment is added only
                    // once.
                    if (loReturnTable.Select("computerid='" + dbRow4["computerid"].ToString() + "'").Length == 0)
                    {
                        DataRow dr = loReturnTable.NewRow();
                        dr["computerid"] = dbRow4["computerid"].ToString();
                        dr["deployid"] = lsDeployId;
                        dr["object"] = "computer";
                        loReturnTable.Rows.Add(dr);
                    }


                }
            }
            catch (Exception ex)
            {
                WelraNex.ClueLog.log("getisntalledtablebysoftwareid: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }


            string computerSQL = "";

            // Manufacturer and Description reuse PCManufacturer and PCModel under other names. The
            // subqueries add the first login found for the host and a tokenerror value from
            // trc_ComputerMeta.
            computerSQL = computerSQL + "select [trc_Computer].[Id] [ComputerId], [trc_Computer].[HasBattery], [trc_Computer].[PCModel], [trc_Computer].[PCManufacturer], [trc_Computer].[OperatingSystem], [ExactOS], [LastPingDate], [LastLoggedInUser], [PCManufacturer] [Manufacturer], [PCModel] [Description], [Name], ";
            computerSQL = computerSQL + "(SELECT TOP(1) [sFriendlyName] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id]  where [pe_loginrelation].[host_id]=[trc_computer].[id] ) [sFriendlyName], ";
            computerSQL = computerSQL + "(SELECT TOP(1) [sLogin] FROM [pe_login] JOIN [pe_loginrelation] ON [pe_loginrelation].[login_id]=[pe_login].[login_id]  where [pe_loginrelation].[host_id]=[trc_computer].[id] ) [sLogin],   ";

            computerSQL = computerSQL + "(SELECT TOP(1) [value] FROM [trc_ComputerMeta] where [trc_ComputerMeta].[ComputerId]=[trc_computer].[id] and [name]='tokenerror' ) [tokenerror]   ";

            computerSQL = computerSQL + "from trc_Computer ";
            // Only computers of lsClientId are loaded. A cached row whose computer isn't in this
            // result keeps only its id, deploy id and object.
            computerSQL = computerSQL + "WHERE [clientid]='" + EscapeSqlValue(lsClientId) + "' ";



            DataTable dbComputerTable = loDB.GetDataTable(computerSQL);

            WelraNex.ClueLog.log("counttable has " + loReturnTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            WelraNex.ClueLog.log("computertable has " + dbComputerTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);


            foreach (DataRow dbRow2 in loReturnTable.Rows)
            {
                try {
                    DataRow[] dbRowComputerList = dbComputerTable.Select("ComputerId='" + dbRow2["computerid"] + "'");
                    if (dbRowComputerList.Length > 0)
                    {
                        DataRow dbComputerRow = dbRowComputerList[0];
                        
                        try
                        {
                            // Unlike the assignment method, this call passes the host's tokenerror
                            // value to GetImageForOnline.
                            dbRow2["shelper_online"] = lsApplicationPath + "/Content/images/" + loHelperString.GetImageForOnline((DateTime)dbComputerRow["lastpingdate"], 10, Convert.ToInt32(lsHostDeadDays),false,"",dbComputerRow["tokenerror"].ToString()); 
                        }
                        catch { }
                        try { dbRow2["hasbattery"] = dbComputerRow["hasbattery"]; } catch { }
                        try { dbRow2["PCModel"] = dbComputerRow["PCModel"]; } catch { }
                        try { dbRow2["PCManufacturer"] = dbComputerRow["PCManufacturer"]; } catch { }
                        try { dbRow2["OperatingSystem"] = dbComputerRow["OperatingSystem"]; } catch { }
                        try { dbRow2["Architecture"] = dbComputerRow["Architecture"]; } catch { }
                        try { dbRow2["LastPingDate"] = dbComputerRow["LastPingDate"]; } catch { }
                        try { dbRow2["LastLoggedInUser"] = dbComputerRow["LastLoggedInUser"]; } catch { }
                        try { dbRow2["Manufacturer"] = dbComputerRow["Manufacturer"]; } catch { }
                        try { dbRow2["Description"] = dbComputerRow["Description"]; } catch { }
                        try { dbRow2["sFriendlyName"] = dbComputerRow["sFriendlyName"]; } catch { }
                        try { dbRow2["sLogin"] = dbComputerRow["sLogin"]; } catch { }
                        try { dbRow2["name"] = dbComputerRow["Name"]; } catch { }


                        try
                        {
                            // Same lookup as in the assignment method: take the highest sKey
                            // linked to this computer for the software. If none exists, the empty
                            // catch leaves the field DBNull.
                            dbRow2["licensekey"] = loLicenseKeyData.Select("ComputerId='" + dbRow2["computerid"].ToString() + "' AND [software_id]='" + lcSoftwareId + "'", "sKey DESC")[0]["sKey"].ToString();
                        }
                        catch
                        {
                        }

                        if (dbRow2["licensekey"].ToString() == "")
                        {
                            try
                            {
                                // The general key is used only when no relation exists for this
                                // software at all. Its value is the highest sKey among the keys of
                                // licenses that contain the software.
                                if (loLicenseKeyData.Select("[software_id]='" + lcSoftwareId + "'").Length == 0)
                                {
                                    dbRow2["licensekey"] = loLicenseKeyData2.Select("software_id='" + lcSoftwareId + "'", "sKey DESC")[0]["sKey"].ToString();
                                }
                            }
                            catch
                            {
                            }
                        }

                    }
                }
                catch { }
            }

            // Here only dead hosts are dropped. Rows without a computer name stay in the result.
            DataTable cloneTable = loReturnTable.Clone();
            foreach (DataRow dbRow3 in loReturnTable.Rows)
            {
                bool include2 = true;
                
                if(lbIgnoreDead)
                {
                    if (dbRow3["shelper_online"].ToString().Contains("dead"))
                        include2 = false;
                }
                if (include2)
                {
                    DataRow dr = cloneTable.NewRow();

                    foreach (DataColumn dbCol in loReturnTable.Columns)
                    {
                        dr[dbCol.ColumnName] = dbRow3[dbCol.ColumnName];
                    }
                    cloneTable.Rows.Add(dr);
                }

            }


            // Read committed is restored on the connection before it is closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            loHelperString = null;

            return cloneTable;

        }

    }
}
