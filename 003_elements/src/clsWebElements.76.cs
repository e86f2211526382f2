/*
 * Builds a software inventory table for one client and guideline by merging installed-software
 * data from several kinds of source: an offline scan XML, raw registry rows in the database, a
 * per-computer registry query for the "dattormm" deployment, and Graph-backed app, device and
 * install-status data for the "intune" deployment. Each source adds rows to one working table. The
 * rows then pass through copy-and-merge stages keyed by id, managedid, and hashedid plus release
 * name, which add catalog, CVE, image, category and search-tag data. Background threads load the
 * catalog and the Graph data while the other sources are read, and each thread is joined before
 * its result is used. The finished table is written to a per-guideline cache XML, which later
 * calls return directly unless a reload is forced.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using static elements.clsWebElements;

namespace elements {
    public partial class clsWebElements {
        /// <summary>
        /// lsMapPath is the root folder for every file path built here, lsApplicationPath only
        /// prefixes graph-cache image URLs, and lsConnectionString opens the database. The method
        /// returns either the cached table or a newly built one in which each row describes one
        /// product release. The id, hashedid, shelper_releasename and computer-id columns drive the
        /// merge steps below. Computer-id lists are pipe-separated strings, and device counts are
        /// derived by splitting them.
        /// </summary>
        public static DataTable reportSoftwareGetDataTopInstalled(string lsClientId, string lsGuidelineId, bool lbForceReload, string lsConnectionString, string lsApplicationPath, string lsMapPath) {

            writeToLogFileX("reportSoftwareGetDataTopInstalled clientid    " + lsClientId);
            writeToLogFileX("reportSoftwareGetDataTopInstalled guidelineid " + lsGuidelineId);

            // Both ids are used below as folder and file names in paths, so each must be a single
            // name segment. Null or empty values pass the check and simply produce shorter paths.
            reportSoftwareRequirePathSegment(lsClientId, nameof(lsClientId));
            reportSoftwareRequirePathSegment(lsGuidelineId, nameof(lsGuidelineId));

            // ##############################################
            // Hier habe ich alle Quellen der Vereinigungsmenge
            // ##############################################

            if (File.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\envscan\\" + lsGuidelineId + "_cached.xml") && !lbForceReload) {
                // Cache hit. This runs only when the cached XML exists and lbForceReload is false,
                // and it returns the first table of that file without touching the database. The
                // cache is the table that the end of this method writes with
                // XmlWriteMode.WriteSchema, so column types survive the round trip.
                DataTable returnCache = new DataTable();

                DataSet ds2 = new DataSet();

                ds2.ReadXml(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\envscan\\" + lsGuidelineId + "_cached.xml");
                returnCache = ds2.Tables[0].Copy();

                // The two computer-id columns are added in case the cached schema lacks them.
                // DataColumnCollection.Add throws when the name already exists, and the empty
                // catch turns that case into a no-op.
                try {
                    returnCache.Columns.Add("shelper_detectedcomputerids", typeof(string));
                } catch { }
                try {
                    returnCache.Columns.Add("shelper_assignedcomputerids", typeof(string));
                } catch { }
                writeToLogFileX("returning from cache " + returnCache.Rows.Count);

                return returnCache;
            }
            // TimeOut is set before Connected is switched on, so the value is in place when the
            // connection opens. The connection is closed again only at the end of the build path;
            // the cache-hit return above never creates it.
            clsDB database = new clsDB("");

            database.ConnectionString = lsConnectionString;
            database.TimeOut = 1800;
            database.Connected = true;

            // This statement sets the SQL Server isolation level for the session it runs on. The
            // queries below read without waiting on other transactions' locks, and may see
            // uncommitted rows, only if clsDB runs them on that same connection.
            database.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Single quotes are doubled so the ids can sit inside the quoted SQL literals below,
            // and null becomes an empty string. The raw ids, not these escaped copies, are still
            // used to build file paths.
            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");
            string lsGuidelineIdSql = (lsGuidelineId ?? "").Replace("'", "''");

            clsReport report = new clsReport("");
            clsString stringstuff = new clsString();



            // softwareTable joins software, manufacturer, package, release and deploy data for the
            // client. It is the lookup for softwareid, releaseid, deployid, originalsoftwareid,
            // manufacturertitle and product in the later enrichment steps.
            DataTable softwareTable = database.GetDataTable("SELECT * FROM [pe_Software] JOIN [pe_Manufacturer] ON [pe_Manufacturer].[ManufacturerID]=[pe_Software].[ManufacturerID] JOIN [pe_Package] on [pe_Package].[softwareid]=[pe_software].[softwareid] join [pe_Release] on pe_Release.PackageId=pe_Package.packageid join pe_deployxml on pe_deployxml.releaseid=pe_release.releaseid where client_id='" + lsClientIdSql + "'");

            string lsCVEWebsite = "nvdnistgov";

            // When several cus_general rows exist, the last one read wins. With no rows, the
            // default key above is kept; GetCVEUrl later turns this value plus a CVE id into a
            // URL.
            foreach (DataRow drCve in database.GetDataTable("select * from cus_general where sname='cvewebsite' and client_id='" + lsClientIdSql + "'").Rows) {
                lsCVEWebsite = drCve["svalue"].ToString();
            }
            writeToLogFileX("cvewebsite is " + lsCVEWebsite);


            string lsPackageServer = "https://productive.example/fragments2";

            DataTable generalTable = database.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + lsClientIdSql + "'");

            // generalTable is read once and filtered in memory with DataTable.Select, both here
            // and for the tenant lookup further down. As with the CVE website, the last matching
            // row overrides the default.
            foreach (DataRow loRow in generalTable.Select("sname='PackageServer'")) {
                lsPackageServer = loRow["sValue"].ToString();
            }

            string lsShopClientId = "";


            // lsShopClientId is always empty at this point, so the fixed GUID string is what the
            // catalog thread receives.
            if (lsShopClientId == "")
                lsShopClientId = "00000000-0000-0000-0000-000000000000";

            string lsUserId = "";

            DataTable loCatalogTable = new DataTable();

            // The lambda captures loCatalogTable and passes it by ref, so whatever table the
            // worker assigns becomes visible through this local. It is read only after
            // ThreadCatalog.Join() in the CVE loop, which guarantees the assignment has finished.
            Thread ThreadCatalog = new Thread(() => reportSoftwareGetDataTopInstalledGetCatalog(lsPackageServer, lsUserId, lsClientId, lsShopClientId, lsMapPath, ref loCatalogTable));
            ThreadCatalog.Start();



            string lsDeployment = "";

            writeToLogFileX("select * from obk_GuidelineMeta where Name='shopdeployment' and GuidelineId='" + lsGuidelineId + "'");
            // The guideline's shopdeployment meta value selects the branch used below. "intune"
            // and "dattormm" have their own branches. Any other value, including empty, allows the
            // raw-registry branch, but only when no scan file exists. With several rows, the last
            // one wins.
            foreach (DataRow drCurrent in database.GetDataTable("select * from obk_GuidelineMeta where Name='shopdeployment' and GuidelineId='" + lsGuidelineIdSql + "'").Rows) {
                lsDeployment = drCurrent["value"].ToString();
            }
            writeToLogFileX("deployment is " + lsDeployment);




            // ## CONTENT FILES

            DataTable dtAllCVE = new DataTable();
            DataTable dtFamilies = new DataTable();
            DataTable dtMatches = new DataTable();

            // Both solution-family tables are used only as arguments to IsAffectedByCVE. The meta
            // query keeps only names starting with cvefix.
            DataTable loSolutionFamily = database.GetDataTable("select * from sol_family where clientid='" + lsClientIdSql + "'");
            DataTable loSolutionFamilyMeta = database.GetDataTable("select * from sol_family_meta join sol_family on sol_family.id=sol_Family_Meta.familyid where clientid='" + lsClientIdSql + "' and name like 'cvefix%'");



            DataTable computers = database.GetDataTable("select * from trc_computer where clientid='" + lsClientIdSql + "'");
            // The managed-match file links detected items, managed items and hashed ids through a
            // matchtype column. The code below reads the values managed, update and category. Its
            // four-column default schema is used when the file is missing or unreadable.
            string lsPath = lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\envscan\\managedmatch_" + lsGuidelineId + ".xml";
            DataTable tableManaged = new DataTable();

            tableManaged.Columns.Add("detecteditemid", typeof(string));
            tableManaged.Columns.Add("manageditemid", typeof(string));
            tableManaged.Columns.Add("hasheditemid", typeof(string));
            tableManaged.Columns.Add("matchtype", typeof(string));
            tableManaged.TableName = "managedmatch";

            // A readable file replaces the default table with its first table. A read failure is
            // swallowed, and the empty default table stays in place.
            if (File.Exists(lsPath)) {
                try {
                    DataSet dsx = new DataSet();

                    dsx.ReadXml(lsPath);
                    tableManaged = dsx.Tables[0].Copy();
                } catch { }
            }

            // These adds make sure detecteditemid and hasheditemid exist even when the loaded file
            // lacks them. When a column is already present, the duplicate-name exception is
            // ignored.
            try {
                tableManaged.Columns.Add("detecteditemid", typeof(string));
            } catch { }

            try {
                tableManaged.Columns.Add("hasheditemid", typeof(string));
            } catch { }



            // ## LOAD CVE XML
            try {
                DataSet ds = new DataSet();

                ds.ReadXml(lsMapPath + "\\content\\cve.xml");
                dtAllCVE = ds.Tables[0].Copy();
                ds.Dispose();
            } catch { }
            // ## LOAD FAMILY XML
            try {
                DataSet ds = new DataSet();

                ds.ReadXml(lsMapPath + "\\content\\familyinfoslim.xml");
                dtFamilies = ds.Tables[0].Copy();
                ds.Dispose();
            } catch { }
            // ## LOAD MATCH XML
            try {
                DataSet ds = new DataSet();

                ds.ReadXml(lsMapPath + "\\content\\detectsoftware.xml");
                dtMatches = ds.Tables[0].Copy();
                ds.Dispose();
            } catch { }



            writeToLogFileX("reportSoftwareGetDataTopInstalled now starting building table");

            // dt is the working table that every source appends to. Its columns define the schema
            // that tabClone, problem, tabCF and sociClone copy through Clone(), so a column added
            // here appears in the returned and cached table.
            DataTable dt = new DataTable();


            dt.Columns.Add("id", typeof(string));
            dt.Columns.Add("type", typeof(string));
            dt.Columns.Add("category", typeof(string));
            dt.Columns.Add("update", typeof(string));
            dt.Columns.Add("mode", typeof(string));
            dt.Columns.Add("hidden", typeof(string));
            dt.Columns.Add("shelper_searchtag", typeof(string));
            dt.Columns.Add("shelper_manufacturer", typeof(string));
            dt.Columns.Add("shelper_product", typeof(string));
            dt.Columns.Add("shelper_releasename", typeof(string));
            dt.Columns.Add("shelper_publicreleasename", typeof(string));
            dt.Columns.Add("shelper_computername", typeof(string));
            dt.Columns.Add("ihelper_count", typeof(long));
            dt.Columns.Add("ihelper_realcount", typeof(long));
            dt.Columns.Add("ihelper_realcountother", typeof(long));
            dt.Columns.Add("ihelper_realcounttotal", typeof(long));
            dt.Columns.Add("shelper_originalpublisher", typeof(string));
            dt.Columns.Add("shelper_originaldisplayname", typeof(string));
            dt.Columns.Add("shelper_originaldisplayversion", typeof(string));
            dt.Columns.Add("shelper_originalproductcode", typeof(string));
            dt.Columns.Add("shelper_originalupgradecode", typeof(string));
            dt.Columns.Add("shelper_cve", typeof(string));
            dt.Columns.Add("shelper_cveurl", typeof(string));
            dt.Columns.Add("shelper_cverating", typeof(string));
            dt.Columns.Add("shelper_computerids", typeof(string));
            dt.Columns.Add("shelper_managedcomputerids", typeof(string));
            dt.Columns.Add("shelper_othercomputerids", typeof(string));
            dt.Columns.Add("shelper_assignedcomputerids", typeof(string));
            dt.Columns.Add("shelper_detectedcomputerids", typeof(string));
            dt.Columns.Add("shelper_serverpath", typeof(string));
            dt.Columns.Add("detectedid", typeof(string));
            dt.Columns.Add("managedid", typeof(string));
            dt.Columns.Add("updatetomanagedid", typeof(string));
            dt.Columns.Add("hashedid", typeof(string));
            dt.Columns.Add("deployid", typeof(string));
            dt.Columns.Add("releaseid", typeof(string));
            dt.Columns.Add("softwareid", typeof(string));
            dt.Columns.Add("originalsoftwareid", typeof(string));
            dt.Columns.Add("imageurl", typeof(string));
            dt.Columns.Add("updateimageurl", typeof(string));
            dt.Columns.Add("releasename", typeof(string));
            dt.Columns.Add("odata.type", typeof(string));



            // ## SELECT INTUNE TENANT

            string lsIntuneTenant = "";

            // The tenant comes from the same in-memory generalTable, and the last row wins. An
            // empty tenant keeps the intune branch from running even when the deployment is
            // "intune".
            foreach (DataRow loRow in generalTable.Select("sname='IntuneTenant'")) {
                lsIntuneTenant = loRow["svalue"].ToString();
            }


            // notes is added after the other columns but before any row is created, so every later
            // NewRow() includes it. It holds the managed app's notes text, which the intune branch
            // scans for deployid and softwareid strings.
            dt.Columns.Add("notes", typeof(string));




            // ## LOAD PE DEVICES

            DataTable loDeviceTable = database.GetDataTable("Select * from pe_software JOIN pe_Manufacturer on pe_Manufacturer.manufacturerid=pe_software.manufacturerid JOIN pe_package on pe_package.softwareid=pe_software.softwareid join pe_release on pe_release.packageid=pe_package.packageid join pe_deployxml on pe_deployxml.releaseid=pe_release.releaseid where client_id='" + lsClientIdSql + "'");





            // ## HELPER.FILE

            string lsScanFilePath = "";


            // lsScanFilePath stays empty unless the guideline's offline scan XML exists. That
            // choice decides both whether the offline branch runs and whether the registry branch
            // may run.
            if (File.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\envscan\\" + lsGuidelineId + ".xml")) {
                lsScanFilePath = lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\envscan\\" + lsGuidelineId + ".xml";
            }


            DataTable dtHelperFile = new DataTable();
            string lsScanFilePathFull = "";


            // The _full.xml file holds one row per host and product release. It is read only to
            // collect host names for the offline rows; when it is absent, dtHelperFile has no
            // columns and that lookup is skipped.
            if (File.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\envscan\\" + lsGuidelineId + "_full.xml")) {
                lsScanFilePathFull = lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\envscan\\" + lsGuidelineId + "_full.xml";

                DataSet dsHelper = new DataSet();

                dsHelper.ReadXml(lsScanFilePathFull);
                dtHelperFile = dsHelper.Tables[0].Copy();
            }





            DataTable loDetResultsPointer = new DataTable();






            DataTable loDetectedSoftware = new DataTable();
            DataTable loMobileAppList = new DataTable();
            DataTable loManagedDevicesTable = new DataTable();
            DataTable loAllDetectedDevices = new DataTable();


            // All four Graph-data threads start whatever the deployment value is. They are joined
            // only inside the intune branch, so in the other branches the method does not wait for
            // them and never reads their tables.
            Thread ThreadIntuneInitSoftware = new Thread(() => reportSoftwareGetDataTopInstalledInitIntuneSoftware(lsDeployment, lsIntuneTenant, lsMapPath, lsClientId, ref loDetectedSoftware));
            ThreadIntuneInitSoftware.Start();
            Thread ThreadIntuneInitApps = new Thread(() => reportSoftwareGetDataTopInstalledInitIntuneApps(lsDeployment, lsIntuneTenant, lsMapPath, lsClientId, ref loMobileAppList));
            ThreadIntuneInitApps.Start();
            Thread ThreadIntuneInitDevices = new Thread(() => reportSoftwareGetDataTopInstalledInitIntuneDevices(lsDeployment, lsIntuneTenant, lsMapPath, lsClientId, ref loManagedDevicesTable));
            ThreadIntuneInitDevices.Start();
            // loAllDetectedDevices is passed without ref. Only rows the worker adds to this same
            // table instance are visible here; a reassignment inside the worker would not be.
            Thread ThreadIntuneInitAllDetectedDevices = new Thread(() => reportSoftwareGetDataTopInstalledInitIntuneDetectedDevices(lsDeployment, lsIntuneTenant, lsMapPath, lsClientId, loAllDetectedDevices));
            ThreadIntuneInitAllDetectedDevices.Start();

            writeToLogFileX("reportSoftwareGetDataTopInstalled localfile " + lsScanFilePath);
            // Offline branch. Each row of the scan XML becomes one dt row of type "offline".
            // Columns that the scan file lacks are skipped by the per-field try blocks.
            if (lsScanFilePath != "") {
                writeToLogFileX("reportSoftwareGetDataTopInstalled loading from " + lsScanFilePath);

                DataSet ds = new DataSet();

                ds.ReadXml(lsScanFilePath);
                foreach (DataRow drHelpers in ds.Tables[0].Copy().Rows) {
                    DataRow drnew = dt.NewRow();

                    // This random id is only a placeholder; it is replaced below by a hash of
                    // publisher, display name and release name.
                    drnew["id"] = Guid.NewGuid().ToString();
                    drnew["type"] = "offline";

                    try { drnew["shelper_originaldisplayname"] = drHelpers["product"].ToString(); } catch { }
                    // This fallback runs only when product was missing or empty, and it sits
                    // outside a try. A scan file must therefore carry a productname column
                    // whenever product is absent or blank.
                    if (drnew["shelper_originaldisplayname"].ToString() == "") drnew["shelper_originaldisplayname"] = drHelpers["productname"].ToString();
                    try { drnew["shelper_originaldisplayversion"] = drHelpers["localversion"].ToString(); } catch { }
                    if (drnew["shelper_originaldisplayversion"].ToString() == "")
                        try { drnew["shelper_originaldisplayversion"] = drHelpers["releasename"].ToString(); } catch { }
                    try { drnew["shelper_originalpublisher"] = drHelpers["manufacturer"].ToString(); } catch { }
                    try { drnew["shelper_serverpath"] = drHelpers["helperpath"].ToString(); } catch { }
                    // When both columns exist, InfPath is written after helperpath and so
                    // overrides it.
                    try { drnew["shelper_serverpath"] = drHelpers["InfPath"].ToString(); } catch { }

                    string lsManufacturer = drnew["shelper_originalpublisher"].ToString();
                    string lsProduct = drnew["shelper_originaldisplayname"].ToString();
                    
                    // Any version text found inside the publisher and product strings is removed
                    // before flattening. The flattened manufacturer and product later feed
                    // hashedid, which has to be the same across releases of one product.
                    lsManufacturer = lsManufacturer.Replace(clsString.GetVersionFromString(lsManufacturer), "");
                    lsProduct = lsProduct.Replace(clsString.GetVersionFromString(lsProduct), "");

                    drnew["shelper_manufacturer"] = clsString.FlattenManufacturer(lsManufacturer); 
                    drnew["shelper_product"] = clsString.FlattenProduct(lsProduct);
                    drnew["shelper_releasename"] = clsString.GetCalculatedVersion(drnew["shelper_originaldisplayversion"].ToString());


                    // The id and hashedid are the same MD5-derived GUID of publisher plus display
                    // name plus the scan's releasename column. Rows for one publisher, product and
                    // release therefore collapse in the id dedupe below. This line is outside a
                    // try, so the releasename column is required.
                    drnew["id"] = clsString.ConvertToMd5HashGUID(drnew["shelper_originalpublisher"].ToString() + drnew["shelper_originaldisplayname"].ToString() + drHelpers["releasename"].ToString());
                    drnew["hashedid"] = clsString.ConvertToMd5HashGUID(drnew["shelper_originalpublisher"].ToString() + drnew["shelper_originaldisplayname"].ToString() + drHelpers["releasename"].ToString());

                    // managedid is set to the hash itself, which makes offline rows count as
                    // managed in the search tag, and which the managedid dedupe would key on were
                    // it not skipped for scan-file runs.
                    drnew["managedid"] = drnew["hashedid"].ToString();


                    drnew["mode"] = "all";



                    drnew["ihelper_count"] = 0;

                    try {
                        drnew["ihelper_count"] = Convert.ToInt32(drHelpers["Assignments"].ToString());
                    } catch { }

                    // ihelper_realcount starts as a copy of the Assignments count, or 0 when that
                    // column is missing or not an integer.
                    try {
                        drnew["ihelper_realcount"] = Convert.ToInt32(drnew["ihelper_count"].ToString());
                    } catch { }

                    if (dtHelperFile.Columns.Count > 0) {



                        try {
                            // Host names are appended as "|host", so the list starts with a
                            // separator. For two hosts the result is "|h1|h2", which the final
                            // count at the split step treats as three pieces. A value containing a
                            // single quote breaks the Select expression; the catch then leaves the
                            // row without hosts.
                            foreach (DataRow loRow in dtHelperFile.Select("manufacturer='" + drnew["shelper_originalpublisher"].ToString() +
                                "' and product='" + drnew["shelper_originaldisplayname"].ToString() +
                                "' and releasename='" + drnew["shelper_originaldisplayversion"].ToString() + "'")) {
                                drnew["shelper_computerids"] = drnew["shelper_computerids"].ToString() + "|" + loRow["hostname"].ToString();
                            }
                        } catch { }
                    }

                    dt.Rows.Add(drnew);
                }
            }


            // Raw-registry branch. It runs only for deployments other than intune and dattormm,
            // and only when no offline scan file exists.
            if (lsDeployment != "intune" && lsDeployment != "dattormm" && lsScanFilePath == "") {

                writeToLogFileX("reportSoftwareGetDataTopInstalled raw registry");



                // dtRegtable has one row per computer and uninstall key, with the DisplayVersion
                // value of the same KeyPath taken by subquery. It is used only to map products
                // back to computer ids.
                string lsRawRegQuery = "select keypath, trc_rawregistry.value [displayname], trc_computer.id, ";
                lsRawRegQuery += "(select top(1) value from trc_rawRegistry sub where sub.KeyPath=trc_rawRegistry.KeyPath and sub.Name='DisplayVersion') [displayversion]  ";
                lsRawRegQuery += "from trc_rawRegistry  ";
                lsRawRegQuery += "join trc_Computer on trc_rawRegistry.ComputerId=trc_Computer.Id  ";
                lsRawRegQuery += "where trc_rawRegistry.[name]='displayname'  ";
                lsRawRegQuery = lsRawRegQuery + "and trc_Computer.clientid='" + lsClientIdSql + "'";

                writeToLogFileX(lsRawRegQuery);

                DataTable dtRegtable = database.GetDataTable(lsRawRegQuery);

                writeToLogFileX("registry has " + dtRegtable.Rows.Count);



                writeToLogFileX("datatable get ");



                string lsSql = "";




                // This query groups the registry rows by keypath, so each uninstall key path
                // yields one row, with publisher, display name and version pulled from sibling
                // values of that key.
                lsSql = "select keypath, min(computerid) [computerid], min(value) [DisplayName], min(trc_rawRegistry.KeyPath) [KeyPath] ";
                lsSql += ", (select top(1) value from trc_rawRegistry sub where sub.KeyPath=trc_rawRegistry.KeyPath and sub.Name='DisplayVersion') [displayversion] ";
                lsSql += ", (select top(1) value from trc_rawRegistry sub where sub.KeyPath=trc_rawRegistry.KeyPath and sub.Name='DisplayName') [displayname] ";
                lsSql += ", (select top(1) value from trc_rawRegistry sub where sub.KeyPath=trc_rawRegistry.KeyPath and sub.Name='Publisher') [Manufacturer] ";
                lsSql += "from trc_rawRegistry join trc_Computer ";
                lsSql += "on trc_rawRegistry.ComputerId=trc_Computer.Id ";
                lsSql += "where trc_rawRegistry.Name='displayname' ";
                lsSql = lsSql + "and trc_Computer.clientid='" + lsClientIdSql + "' ";
                lsSql += "group by keypath ";


                DataTable loOfflineResult = database.GetDataTable(lsSql);
                
                writeToLogFileX("datatable ready " + lsSql);
                writeToLogFileX("datatable count " + loOfflineResult.Rows.Count);

                DataTable loOfflineProds = new DataTable();
                loOfflineProds.Columns.Add("id", typeof(string));
                loOfflineProds.Columns.Add("publisher", typeof(string));
                loOfflineProds.Columns.Add("displayname", typeof(string));
                loOfflineProds.Columns.Add("displayversion", typeof(string));
                loOfflineProds.Columns.Add("productcode", typeof(string));
                loOfflineProds.Columns.Add("keypath", typeof(string));
                loOfflineProds.Columns.Add("architecture", typeof(string));


                foreach (DataRow drOffline in loOfflineResult.Rows) {
                    DataRow newRow = loOfflineProds.NewRow();

                    // The id is set here for loOfflineProds, but the dt row built from it gets its
                    // own hash of the same three values further down.
                    newRow["id"] = clsString.ConvertToMd5HashGUID(drOffline["Manufacturer"].ToString() + drOffline["displayname"].ToString() + drOffline["displayversion"].ToString());

                    newRow["displayversion"] = drOffline["displayversion"].ToString();
                    newRow["displayname"] = drOffline["displayname"].ToString();
                    newRow["publisher"] = drOffline["Manufacturer"].ToString();
                    newRow["architecture"] = "x86";

                    try {
                        // A product is kept only when no kept row has the same display name and
                        // none has the same display version. With "A" 1.0 already kept, "B" 1.0 is
                        // dropped because its version matches. A quote in either value makes
                        // Select throw, and the exception is logged.
                        if (loOfflineProds.Select("displayname='" + drOffline["displayname"] + "'").Length == 0) {
                            if (loOfflineProds.Select("displayversion='" + drOffline["displayversion"] + "'").Length == 0) {
                                // The product code is the last backslash-separated segment of the
                                // key path. Every key path without "syswow6432node" in its
                                // lower-cased form is marked x64, and the rest stay x86.
                                string[] keySplit1 = drOffline["KeyPath"].ToString().Split(Convert.ToChar("\\"));
                                newRow["productcode"] = keySplit1[keySplit1.Length - 1];
                                newRow["keypath"] = drOffline["KeyPath"].ToString();
                                if (!newRow["keypath"].ToString().ToLower().Contains("syswow6432node")) {
                                    newRow["architecture"] = "x64";
                                }
                                loOfflineProds.Rows.Add(newRow);
                            }
                        }
                    } catch (Exception e) { writeToLogFile("ex.me " + e.Message); }
                }


                writeToLogFileX("identified products " + loOfflineProds.Rows.Count);


                foreach (DataRow drOffline in loOfflineProds.Rows) {
                    DataRow drnew = dt.NewRow();


                    // type is first set to "unmanaged" and then overwritten with "manual" below,
                    // so manual is what the row keeps.
                    drnew["type"] = "unmanaged";

                    drnew["shelper_originaldisplayversion"] = drOffline["displayversion"].ToString();
                    drnew["shelper_originaldisplayname"] = drOffline["displayname"].ToString();
                    drnew["shelper_originalpublisher"] = drOffline["publisher"].ToString();
                    drnew["shelper_originalupgradecode"] = "";
                    drnew["shelper_originalproductcode"] = drOffline["productcode"].ToString();





                    drnew["shelper_manufacturer"] = clsString.FlattenManufacturer(drnew["shelper_originalpublisher"].ToString());
                    drnew["shelper_product"] = clsString.FlattenProduct(drnew["shelper_originaldisplayname"].ToString());

                    drnew["shelper_releasename"] = clsString.GetCalculatedVersion(drnew["shelper_originaldisplayversion"].ToString());


                    drnew["ihelper_count"] = 0;
                    drnew["ihelper_realcount"] = 0;

                    drnew["imageurl"] = "/fragments2/content/images/packagetype074F1E15-EB41-4994-8F78-70E7E0578A2B.svg";


                    drnew["type"] = "manual";


                    try {
                        // Computer ids are appended as "id|" for every registry row with the same
                        // keypath whose display name and version both match. A row from an
                        // unmatched key ends with no computer ids.
                        foreach (DataRow loCompID in dtRegtable.Select("keypath='" + drOffline["keypath"].ToString() + "'")) {
                            if (loCompID["displayname"].ToString() == drOffline["displayname"].ToString() && loCompID["displayversion"].ToString() == drOffline["displayversion"].ToString()) {
                                drnew["shelper_computerids"] = drnew["shelper_computerids"].ToString() + loCompID["id"].ToString() + "|";
                            }
                        }
                    } catch (Exception e) { writeToLogFileX("kljlkjkjl" + e.Message); }

                    drnew["id"] = clsString.ConvertToMd5HashGUID(drnew["shelper_originalpublisher"].ToString() + drnew["shelper_originaldisplayname"].ToString() + drnew["shelper_originaldisplayversion"].ToString());

                    writeToLogFileX("shelper_computerids is " + drnew["shelper_computerids"].ToString());

                    dt.Rows.Add(drnew);
                }
            }




            // Datto branch. Every per-computer registry row becomes a candidate row. Candidates
            // with the same original display name and calculated release name are merged into one
            // row that collects their computer ids.
            if (lsDeployment == "dattormm") {

                writeToLogFileX("reportSoftwareGetDataTopInstalled starting dattormm");

                string sql = "";


                sql = "select [computerid], trc_Computer.Name [hostname], trc_rawregistry.[value] [displayname] ";
                sql += ", (select top(1) value from trc_rawRegistry sub where sub.KeyPath=trc_rawRegistry.KeyPath and sub.Name='DisplayVersion') [displayversion] ";
                sql += ", (select top(1) value from trc_rawRegistry sub where sub.KeyPath=trc_rawRegistry.KeyPath and sub.Name='Manufacturer') [Manufacturer] ";
                sql += ", (select top(1) value from trc_rawRegistry sub where sub.KeyPath=trc_rawRegistry.KeyPath and sub.Name='UpgradeCode') [UpgradeCode] ";
                sql += ", (select top(1) value from trc_rawRegistry sub where sub.KeyPath=trc_rawRegistry.KeyPath and sub.Name='ProductCode') [ProductCode] ";
                sql += ", (select top(1) value from trc_rawRegistry sub where sub.KeyPath=trc_rawRegistry.KeyPath and sub.Name='Architecture') [Architecture] ";
                sql += "from trc_rawRegistry ";
                sql += "join trc_Computer on trc_rawRegistry.ComputerId=trc_Computer.Id ";
                sql = sql + "where trc_Computer.ClientId='" + lsClientIdSql + "' and trc_rawRegistry.Name='displayname'";

                writeToLogFileX("dattox datatable get " + sql);
                DataTable loOfflineResult = database.GetDataTable(sql);


                writeToLogFileX("dattox datatable ready " + sql);
                writeToLogFileX("dattox datatable count " + loOfflineResult.Rows.Count);



                foreach (DataRow drOffline in loOfflineResult.Rows) {
                    try {
                        DataRow drnew = dt.NewRow();

                        // The id hashes manufacturer, display name and version. Manufacturer here
                        // comes from a registry value literally named Manufacturer, not Publisher.
                        drnew["id"] = clsString.ConvertToMd5HashGUID(drOffline["Manufacturer"].ToString() + drOffline["displayname"].ToString() + drOffline["displayversion"].ToString());

                        drnew["type"] = "unmanaged";

                        drnew["shelper_originaldisplayversion"] = drOffline["displayversion"].ToString();
                        drnew["shelper_originaldisplayname"] = drOffline["displayname"].ToString();
                        drnew["shelper_originalpublisher"] = drOffline["Manufacturer"].ToString();
                        drnew["shelper_originalupgradecode"] = drOffline["UpgradeCode"].ToString();
                        drnew["shelper_originalproductcode"] = drOffline["ProductCode"].ToString();


                        writeToLogFileX("datto row is " + drnew["shelper_originaldisplayname"].ToString());

                        string lsOriginalManufacturer = drnew["shelper_originalpublisher"].ToString();
                        string lsOriginalDisplayname = drnew["shelper_originaldisplayname"].ToString();


                        drnew["shelper_manufacturer"] = clsString.FlattenManufacturer(drnew["shelper_originalpublisher"].ToString());
                        drnew["shelper_product"] = clsString.FlattenProduct(drnew["shelper_originaldisplayname"].ToString());

                        drnew["shelper_releasename"] = clsString.GetCalculatedVersion(drnew["shelper_originaldisplayversion"].ToString());



                        drnew["imageurl"] = "/fragments2/content/images/packagetype074F1E15-EB41-4994-8F78-70E7E0578A2B.svg";


                        drnew["type"] = "manual";

                        // The first computer id goes in without a separator, and later ones are
                        // added as "|id", so the list has the form "a|b|c".
                        drnew["shelper_computerids"] = drnew["shelper_computerids"].ToString() + drOffline["computerid"].ToString();

                        // Merging is keyed on original display name plus shelper_releasename, not
                        // on id. Two publishers' products with the same name and version therefore
                        // end up in one row.
                        DataRow[] drCurrentResult = dt.Select("shelper_originaldisplayname='" + drnew["shelper_originaldisplayname"].ToString() +
                             "' AND shelper_releasename='" + drnew["shelper_releasename"].ToString() + "'");

                        writeToLogFileX("datto returntable has " + dt.Rows.Count + " (" + drCurrentResult.Length + ")");

                        if (drCurrentResult.Length == 0) {
                            dt.Rows.Add(drnew);
                        } else {
                            // The membership test is a substring check on the whole list, so an id
                            // that is contained in a longer id already in the list is not
                            // appended.
                            if (!drCurrentResult[0]["shelper_computerids"].ToString().Contains(drOffline["computerid"].ToString())) {
                                drCurrentResult[0]["shelper_computerids"] = drCurrentResult[0]["shelper_computerids"].ToString() + "|" + drOffline["computerid"].ToString();
                            }
                        }

                    } catch (Exception e) { writeToLogFileX("dattox error " + e.Message); }
                }
                writeToLogFileX("dattox returntable has " + dt.Rows.Count);
            }
            writeToLogFileX("reportSoftwareGetDataTopInstalled middle" + lsDeployment + " " + lsIntuneTenant);



            // Intune branch. It runs only for the "intune" deployment with a configured tenant.
            // Every table produced by the four threads is read inside this block, so each thread
            // is joined here first.
            if (lsDeployment == "intune" && lsIntuneTenant != "") {
                ThreadIntuneInitDevices.Join();

                writeToLogFileX("************* intuneinit devices finished");


                // loOldTable lists release meta name/value pairs for the client's software. It is
                // queried while the software and app threads finish, and the detected-software
                // loop uses it to map a display name and version back to a release and software
                // id.
                DataTable loOldTable = database.GetDataTable("select * from pe_ReleaseMeta join pe_Release on pe_Release.Releaseid=pe_ReleaseMeta.ReleaseId join pe_package on pe_package.packageid=pe_Release.packageid join pe_software on pe_software.softwareid=pe_package.softwareid where pe_software.client_id='" + lsClientIdSql + "'");

                writeToLogFileX("************* must wait for intuneinit to finish");
                ThreadIntuneInitSoftware.Join();
                writeToLogFileX("************* intuneinit software finished");
                ThreadIntuneInitApps.Join();
                writeToLogFileX("************* intuneinit apps finished");

                writeToLogFileX("************* wait for detecteddevices ************");
                ThreadIntuneInitAllDetectedDevices.Join();
                writeToLogFileX("********** detected finished ************** " + loAllDetectedDevices.Rows.Count);


                writeToLogFileX("************* intuneinit finished");

                writeToLogFileX("this is intune");



                clsMSGraphAPI msGraphAPI = new clsMSGraphAPI();
                
                // Access tokens are acquired before any Graph call below. The cache folder is
                // built from lsMapPath and the client id.
                msGraphAPI.getAccessTokens(lsIntuneTenant, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", false);

                // ############################# hier einmalig: add lastsyncdatetime


                writeToLogFileX("************* adding addlastsyncdatetime");
                // The detected-device table is replaced by the returned one, which gains last-sync
                // data from loManagedDevicesTable. The 90-day checks below read that data as
                // shelper_lastSyncDateTime.
                loAllDetectedDevices = msGraphAPI.getDevicesForDetectedSoftwareAddLastSyncDateTime(loAllDetectedDevices, loManagedDevicesTable);
                writeToLogFileX("************* done addlastsyncdatetime");




                // The rest of this branch runs inside one try whose catch is empty. An exception
                // at any step keeps the rows built so far and silently skips all the enrichment
                // after it.
                try {


                    writeToLogFileX("adding managed that are empty");
                    foreach (DataRow drManagedApp in loMobileAppList.Rows) {
                        // Managed apps that no dt row references by managedid get their own
                        // "mobileapp" row, so that assigned apps with no detected installs still
                        // appear.
                        if (drManagedApp["id"].ToString() != "" && dt.Select("managedid='" + drManagedApp["id"].ToString() + "'").Length == 0) {
                            bool showall = true;

                            // Apps whose lower-cased odata.type contains android, ios or macos are
                            // left out.
                            if (drManagedApp["odata.type"].ToString().ToLower().Contains("android"))
                                showall = false;
                            if (drManagedApp["odata.type"].ToString().ToLower().Contains("ios"))
                                showall = false;
                            if (drManagedApp["odata.type"].ToString().ToLower().Contains("macos"))
                                showall = false;

                            if (showall) {
                                writeToLogFileX("found managed " + drManagedApp["id"].ToString() + " " + drManagedApp["displayname"].ToString());
                                DataRow drNew = dt.NewRow();
                                drNew["id"] = drManagedApp["id"].ToString();

                                drNew["type"] = "mobileapp";
                                drNew["shelper_originalpublisher"] = drManagedApp["publisher"].ToString();
                                drNew["shelper_originaldisplayname"] = drManagedApp["displayname"].ToString();
                                drNew["shelper_originaldisplayversion"] = drManagedApp["displayversion"].ToString();
                                drNew["shelper_manufacturer"] = clsString.FlattenManufacturer(drManagedApp["publisher"].ToString());
                                drNew["shelper_product"] = clsString.FlattenProduct(stringstuff.RemoveVersionFromText(drManagedApp["displayname"].ToString()));
                                drNew["shelper_releasename"] = clsString.GetCalculatedVersion(drManagedApp["displayversion"].ToString());
                                drNew["ihelper_count"] = 0;
                                drNew["deployid"] = "";
                                drNew["releaseid"] = "";
                                drNew["softwareid"] = "";
                                drNew["releasename"] = drNew["shelper_releasename"].ToString();
                                drNew["detectedid"] = "";

                                // The managed-match file is read again for every added app. The
                                // last match found sets detectedid; a missing file or a missing
                                // managedmatch table leaves it empty.
                                try {
                                    DataSet dsx = new DataSet();

                                    dsx.ReadXml(lsPath);
                                    foreach (DataRow loRow in dsx.Tables["managedmatch"].Select("manageditemid='" + drManagedApp["id"].ToString() + "'")) {
                                        drNew["detectedid"] = loRow["detecteditemid"].ToString();
                                    }
                                } catch { }

                                drNew["notes"] = drManagedApp["notes"];
                                drNew["managedid"] = drManagedApp["id"].ToString();
                                drNew["imageurl"] = "/fragments2/Content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg";
                                dt.Rows.Add(drNew);
                                writeToLogFile("added row " + drManagedApp["displayname"].ToString());
                            }

                        }
                    }

                    // Each dt row whose lower-cased notes contain a deployid takes that row's
                    // deploy, release and software ids. With several matches, the last device row
                    // wins.
                    foreach (DataRow loRow in loDeviceTable.Rows) {
                        foreach (DataRow drManaged in dt.Rows) {
                            if (drManaged["notes"].ToString().ToLower().Contains(loRow["deployid"].ToString())) {
                                drManaged["deployid"] = loRow["deployid"].ToString();
                                drManaged["releaseid"] = loRow["releaseid"].ToString();
                                drManaged["softwareid"] = loRow["softwareid"].ToString();
                                drManaged["originalsoftwareid"] = loRow["originalsoftwareid"].ToString();
                            }
                        }
                    }

                    DateTime loDebugTime = DateTime.Now;
                    writeToLogFileX("detectedsoftware (" + loDetectedSoftware.Rows.Count + ") start, preparing returntable");
                    foreach (DataRow loRow in loDetectedSoftware.Rows) {

                        // Detected software of package type ios, msix or android is skipped. Every
                        // other entry becomes a row, unless it merges into an existing row by
                        // releaseid below.
                        if (loRow["packagetype"].ToString() != "ios" && loRow["packagetype"].ToString() != "msix" && loRow["packagetype"].ToString() != "android") {


                            string lsSoftwareId = "", lsReleaseId = "", lsReleaseName = "";

                            // First tier of the id lookup. It finds a release whose displayversion
                            // meta equals the detected Version and whose displayname meta equals
                            // the detected DisplayName, and the last match sets the release,
                            // software and release name.
                            try {
                                foreach (DataRow foundM42version in loOldTable.Select("name='displayversion' and value='" + loRow["Version"].ToString() + "'")) {
                                    foreach (DataRow foundM42Meta in loOldTable.Select("name='displayname' and value='" + loRow["DisplayName"].ToString() + "' and releaseid='" + foundM42version["releaseid"].ToString() + "'")) {
                                        lsReleaseId = foundM42Meta["releaseid"].ToString();

                                        try {
                                            lsSoftwareId = foundM42Meta["softwareid"].ToString();
                                        } catch { }
                                        try {
                                            lsReleaseName = foundM42Meta["releasename"].ToString();
                                        } catch { }
                                    }
                                }
                            } catch { }
                            // Second tier. It runs only when the first found no softwareid, and
                            // matches on display name alone, so it sets softwareid but leaves
                            // lsReleaseId empty.
                            try {
                                if (lsSoftwareId == "") {
                                    foreach (DataRow foundM42Meta in loOldTable.Select("name='displayname' and value='" + loRow["DisplayName"].ToString() + "'")) {
                                        lsSoftwareId = foundM42Meta["softwareid"].ToString();
                                    }
                                }
                            } catch { }
                            // Third tier. Each displaynamepattern meta value is tried with IsLike
                            // against the display name, and any release that matches supplies the
                            // softwareid. A pattern that throws is skipped.
                            try {
                                if (lsSoftwareId == "") {
                                    foreach (DataRow foundM42Meta in loOldTable.Select("name='displaynamepattern'")) {
                                        if (foundM42Meta["name"].ToString() != "") {
                                            try {
                                                string lsRegexPattern = foundM42Meta["value"].ToString();
                                                if (clsString.IsLike(loRow["Displayname"].ToString(), lsRegexPattern)) {
                                                    string lsFoundReleaseId = foundM42Meta["releaseid"].ToString();
                                                    foreach (DataRow regexFoundRow in loOldTable.Select("releaseid='" + lsFoundReleaseId + "'")) {
                                                        lsSoftwareId = regexFoundRow["softwareid"].ToString();
                                                    }
                                                }
                                            } catch { }

                                        }
                                    }
                                }
                            } catch { }

                            string lsDisplayName = clsString.RemoveUglyJsonCharacters(loRow["DisplayName"].ToString());
                            string lsDisplayVersion = clsString.RemoveUglyJsonCharacters(loRow["Publisher"].ToString());
                            string lsDisplayPublisher = clsString.GetVersionFromString(lsDisplayName);
                            if (lsDisplayPublisher != "0.0.0.0" && lsDisplayPublisher != "") {
                                lsDisplayName = lsDisplayName.Replace(lsDisplayPublisher, "");
                                lsDisplayName = lsDisplayName.Trim();
                            }
                            if (lsDisplayPublisher == "0.0.0.0") {
                                lsDisplayPublisher = clsString.GetCalculatedVersion(loRow["Version"].ToString());
                            }

                            DataRow addRow = dt.NewRow();
                            addRow["id"] = loRow["id"].ToString();
                            addRow["type"] = loRow["packagetype"].ToString();
                            addRow["shelper_originalpublisher"] = clsString.RemoveUglyJsonCharacters(loRow["Publisher"].ToString());
                            addRow["shelper_originaldisplayname"] = clsString.RemoveUglyJsonCharacters(loRow["DisplayName"].ToString());
                            addRow["shelper_originaldisplayversion"] = lsDisplayPublisher;
                            addRow["shelper_manufacturer"] = clsString.FlattenManufacturer(lsDisplayVersion);
                            addRow["shelper_product"] = clsString.FlattenProduct(lsDisplayName);
                            addRow["shelper_releasename"] = clsString.GetCalculatedVersion(loRow["Version"].ToString());
                            try {
                                addRow["ihelper_count"] = Convert.ToInt64(loRow["deviceCount"].ToString());
                            } catch { }

                            // -1 marks a count not yet derived from device lists. Rows still
                            // holding -1 after the counting step take ihelper_count instead, in
                            // the loop after this try block.
                            addRow["ihelper_realcount"] = -1;
                            addRow["releaseid"] = lsReleaseId;
                            addRow["softwareid"] = lsSoftwareId;
                            addRow["releasename"] = lsReleaseName;

                            // A resolved softwareid replaces the flattened manufacturer and
                            // product with the catalog's manufacturertitle and product, and sets a
                            // package image for the matching release.
                            if (lsSoftwareId != "") {


                                try {
                                    foreach (DataRow foundM42row in softwareTable.Select("softwareid='" + lsSoftwareId + "'")) {
                                        addRow["shelper_manufacturer"] = foundM42row["manufacturertitle"].ToString();
                                        addRow["shelper_product"] = foundM42row["product"].ToString();
                                        addRow["imageurl"] = "/fragments2/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + foundM42row["releaseid"].ToString() + "_256.png?guid=2";

                                    }
                                } catch { }
                            }

                            // A release match also links the row to the managed app whose notes
                            // contain both the softwareid and one of that software's deployids.
                            // The app's id becomes managedid and shelper_serverpath.
                            if (lsReleaseId != "") {
                                foreach (DataRow drowtc in loMobileAppList.Rows) {
                                    if (drowtc["notes"].ToString() != "" && lsSoftwareId != "" && drowtc["notes"].ToString().ToLower().Contains(lsSoftwareId.ToLower())) {
                                        try {

                                            foreach (DataRow loRow2 in loDeviceTable.Select("softwareid='" + lsSoftwareId + "'")) {
                                                if (drowtc["notes"].ToString().ToLower().Contains(loRow2["deployid"].ToString())) {
                                                    addRow["shelper_serverpath"] = drowtc["id"].ToString();
                                                    addRow["odata.type"] = drowtc["odata.type"].ToString();
                                                    addRow["managedid"] = drowtc["id"].ToString();
                                                    addRow["imageurl"] = "/fragments2/Content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg";
                                                }
                                            }
                                        } catch { }
                                    }
                                }
                            }


                            addRow["detectedid"] = addRow["id"].ToString();

                            // When dt already holds rows for this releaseid, such as managed-app
                            // rows whose releaseid came from their notes, those rows take this
                            // detected id and no new row is added.
                            bool lbNew = true;
                            if (lsReleaseId != "") {
                                foreach (DataRow loRowFind in dt.Select("releaseid='" + lsReleaseId + "'")) {
                                    loRowFind["detectedid"] = addRow["id"].ToString();
                                    lbNew = false;
                                }
                            }
                            if (lbNew)
                                dt.Rows.Add(addRow);
                        }
                    }

                    writeToLogFileX("detectedsoftware done, took " + (DateTime.Now - loDebugTime).TotalSeconds);

                    writeToLogFileX("detectedsoftware counting devices start for " + dt.Rows.Count);
                    // This thread was joined at the start of the branch, so the second Join
                    // returns at once.
                    ThreadIntuneInitAllDetectedDevices.Join();
                    writeToLogFileX("detectedsoftware counting devices all cached " + loAllDetectedDevices.Rows.Count);

                    

                        string lsPrevious = "";
                        writeToLogFileX("detectedsoftware counting devices all cached start");


                        try {
                            // This loop only logs each distinct detectedid once, in sorted order;
                            // it changes no data.
                            foreach (DataRow loRowTest in loAllDetectedDevices.Select("", "detectedid asc")) {


                                if (lsPrevious != loRowTest["detectedid"].ToString()) {
                                    writeToLogFileX("detected is " + loRowTest["detectedid"].ToString());
                                }
                                lsPrevious = loRowTest["detectedid"].ToString();
                            }
                        } catch (Exception ex) {
                            writeToLogFile("error ex " + ex.Message);
                        }
                        writeToLogFileX("detectedsoftware counting devices all cached end");


                        // Rows[0] is read outside a try. An empty detected-device table throws
                        // here, the branch-wide catch takes it, and the counting and
                        // install-status steps are skipped.
                        foreach (DataColumn loColumn in loAllDetectedDevices.Columns) {
                            writeToLogFileX("column " + loColumn + " is " + loAllDetectedDevices.Rows[0][loColumn.ColumnName].ToString());
                        }
                        try {
                            foreach (DataRow loRow in dt.Rows) {

                                // Devices are matched on their id column against the row id. Each
                                // device id not already present as "id|" is appended, but only for
                                // devices seen recently.
                                foreach (DataRow loRowx in loAllDetectedDevices.Select("id='" + loRow["id"].ToString() + "'")) {
                                    if (!loRow["shelper_computerids"].ToString().Contains(loRowx["id"].ToString() + "|")) {
                                        DateTime loLastSync = Convert.ToDateTime("2000-01-01");

                                        try { loLastSync = Convert.ToDateTime(loRowx["shelper_lastSyncDateTime"].ToString()); } catch { }

                                        writeToLogFile("found device " + loRowx["id"].ToString() + " lastsync " + loLastSync.ToString());

                                        // A device counts when its last sync was less than 90 days
                                        // ago. A missing or unparsable date falls back to
                                        // 2000-01-01 and is never counted. A sync 30 days ago
                                        // gives 30 + 90 days ahead of the sync date, which is
                                        // still after now, so the device is included.
                                        if (loLastSync.AddDays(90) > DateTime.Now) {
                                            loRow["shelper_computerids"] = loRow["shelper_computerids"].ToString() + loRowx["id"].ToString() + "|";
                                        }
                                    }
                                    if (!loRow["shelper_detectedcomputerids"].ToString().Contains(loRowx["id"].ToString() + "|")) {

                                        DateTime loLastSync = Convert.ToDateTime("2000-01-01");
                                        try { loLastSync = Convert.ToDateTime(loRowx["shelper_lastSyncDateTime"].ToString()); } catch { }
                                        if (loLastSync.AddDays(90) > DateTime.Now) {
                                            loRow["shelper_detectedcomputerids"] = loRow["shelper_detectedcomputerids"].ToString() + loRowx["id"].ToString() + "|";
                                        }
                                    }
                                }
                                // The count is the number of pieces after splitting on '|'. "a|b|"
                                // splits into three pieces, including the empty tail, so this
                                // value is provisional until the trimmed recount near the end.
                                loRow["ihelper_realcount"] = loRow["shelper_computerids"].ToString().Split(Convert.ToChar("|")).Length; ;
                            }
                        } catch (Exception ex) {
                            writeToLogFileX("error " + ex.Message);
                        }
                    writeToLogFileX("detectedsoftware counting devices end");

                    writeToLogFileX("add from status");
                    // Each row with a managedid gets that app's install status from Graph, one
                    // call per row. loManagedDevicesTable is passed by ref, so the call may update
                    // it.
                    foreach (DataRow loWithManagedID in dt.Select("managedid<>''")) {

                        DataTable loManagedDevicesTableLocal = msGraphAPI.getMobileAppsInstallStatus(loWithManagedID["managedid"].ToString(), ref loManagedDevicesTable, false, false);
                        writeToLogFileX("mobileappsinstallstatus end " + loWithManagedID["managedid"].ToString() + ":" + loManagedDevicesTableLocal.Rows.Count);
                        foreach (DataRow loRowLocal in loManagedDevicesTableLocal.Rows) {

                            // Only status rows with appinstallstate "S1" are used. They always go
                            // into shelper_managedcomputerids, and go into shelper_computerids
                            // only when their last sync passes the same 90-day test.
                            if (loRowLocal["appinstallstate"].ToString() == "S1") {
                                loWithManagedID["shelper_managedcomputerids"] = loWithManagedID["shelper_managedcomputerids"].ToString() + loRowLocal["deviceid"].ToString() + "|";
                                if (!loWithManagedID["shelper_computerids"].ToString().Contains(loRowLocal["deviceid"].ToString() + "|")) {
                                    DateTime loLastSync = Convert.ToDateTime("2000-01-01");

                                    try { loLastSync = Convert.ToDateTime(loRowLocal["shelper_lastSyncDateTime"].ToString()); } catch { }

                                    if (loLastSync.AddDays(90) > DateTime.Now) {
                                        loWithManagedID["shelper_computerids"] = loWithManagedID["shelper_computerids"].ToString() + loRowLocal["deviceid"].ToString() + "|";
                                    }
                                }
                            }
                        }
                        writeToLogFileX("final computerids has " + loWithManagedID["shelper_computerids"].ToString().Split(Convert.ToChar("|")).Length);
                        writeToLogFileX("final computerids is " + loWithManagedID["shelper_computerids"].ToString());
                        // The assigned list is set to the computer list of rows that have a
                        // managedid; for all other rows it keeps its earlier value.
                        loWithManagedID["shelper_assignedcomputerids"] = loWithManagedID["shelper_computerids"].ToString(); // at the moment detected == assigned

                    }



                } catch { }




                // Rows whose count was never derived from a device list still hold the -1 marker
                // and take the reported ihelper_count instead.
                foreach (DataRow drNew in dt.Rows) {

                    if (drNew["ihelper_realcount"].ToString() == "-1") {
                        drNew["ihelper_realcount"] = drNew["ihelper_count"];
                    }
                }
                msGraphAPI = null;


            }
            writeToLogFileX("reportSoftwareGetDataTopInstalled originalsoftwareid has " + dt.Select("originalsoftwareid<>''").Length);



            // ##############################################
            // Hier remove double entry
            // ##############################################
            // 1.Es soll niemals ein doppelter Eintrag im Result-Table vorkommen. Dass die ID identisch sein muss, wird in den Anfangszeilen vorgeschrieben.

            writeToLogFileX("reportSoftwareGetDataTopInstalled remove double ids (" + dt.Rows.Count + ")");
            // tabClone has dt's schema and no rows. Copying row by row with a set of seen ids
            // keeps the first row for each id and drops every later one.
            DataTable tabClone = dt.Clone();
            writeToLogFileX("reportSoftwareGetDataTopInstalled move to clone");



            var existingIds = new HashSet<string>();

            foreach (DataRow row in tabClone.Rows) {
                existingIds.Add(row["id"].ToString());
            }

            foreach (DataRow loRow in dt.Rows) {
                var id = loRow["id"].ToString();

                if (!existingIds.Contains(id)) {
                    var newRow = tabClone.NewRow();
                    foreach (DataColumn field in tabClone.Columns) {
                        newRow[field.ColumnName] = loRow[field.ColumnName];
                    }
                    tabClone.Rows.Add(newRow);
                    existingIds.Add(id);
                }
            }

            writeToLogFileX("reportSoftwareGetDataTopInstalled detecting catalog (" + tabClone.Rows.Count + ")");



            // # remove Matrix42-Entries
            writeToLogFileX("removematrix42 stuff");
            // Rows whose original display name starts with the fixed prefix in this line are left
            // out. The others are copied into problem, which carries the data from here on.
            DataTable problem = tabClone.Clone(); foreach (DataRow dor in tabClone.Rows) { if (!dor["shelper_originaldisplayname"].ToString().StartsWith("Matrix42 - ")) { DataRow print = problem.NewRow(); foreach (DataColumn droc in problem.Columns) { print[droc.ColumnName] = dor[droc.ColumnName]; } problem.Rows.Add(print); } }



            // problem is passed by ref, so matchSoftwareIdTable may replace the table as well as
            // change its rows. The steps below use whatever table it leaves behind.
            matchSoftwareIdTable(dtMatches, ref problem);


            writeToLogFileX("reportSoftwareGetDataTopInstalled detectedid");
            // # detectedid to managedid
            try {
                // A row with a detectedid takes managedid from the managed-match entry for that
                // detected item. With several entries, the last one wins.
                foreach (DataRow porow in problem.Rows) {
                    if (porow["detectedid"].ToString() != "") {
                        foreach (DataRow poro in tableManaged.Select("detecteditemid='" + porow["detectedid"].ToString() + "'")) {
                            porow["managedid"] = poro["manageditemid"].ToString();
                        }
                    }
                }
            } catch { }




            writeToLogFileX("reportSoftwareGetDataTopInstalled adding cve");

            writeToLogFileX("************* must wait for catalog table");
            // The catalog thread was started at the beginning, so this is the last possible point
            // to wait for it before loCatalogTable is read in the loop below.
            ThreadCatalog.Join();
            writeToLogFileX("************* ok, catalogtable finished");

            foreach (DataRow loRow in problem.Rows) {

                // Every row first gets the transparent image; the update and CVE steps below
                // replace it when they apply.
                loRow["updateimageurl"] = "<img src='/fragments2/content/images/transparent.png' style='width: 24px; height: 24px;' />";



                if (loRow["softwareid"].ToString() != "") {
                    try {
                        foreach (DataRow loRowSoft in loDeviceTable.Select("softwareid='" + loRow["softwareid"].ToString() + "'")) {
                            foreach (DataRow loRowCVE in dtAllCVE.Select("softwareid='" + loRowSoft["originalsoftwareid"].ToString() + "'")) {



                                string lsAffectedReleases = "";
                                // This path runs for rows with a softwareid that have CVE entries
                                // through the device table's originalsoftwareid. It compares
                                // against a cve column of the row.
                                lsAffectedReleases = IsAffectedByCVE(loRow["shelper_releasename"].ToString(), loRow["softwareid"].ToString(), false, dtAllCVE, loSolutionFamily, loSolutionFamilyMeta);

                                try {
                                    if (lsAffectedReleases.Contains(loRow["cve"].ToString())) {
                                        loRow["shelper_cve"] = GetWorstCVERating(lsAffectedReleases, dtAllCVE, true);
                                        loRow["shelper_cverating"] = GetWorstCVERating(lsAffectedReleases, dtAllCVE, false);
                                        loRow["shelper_cveurl"] = clsString.GetCVEUrl(lsCVEWebsite, GetWorstCVERating(lsAffectedReleases, dtAllCVE, true));
                                    }
                                } catch { }
                            }
                        }
                    } catch { }
                }

                if (loRow["originalsoftwareid"].ToString() != "") {

                    // Each version that fails to parse stays 0.0.0.0. drCurrentdetzusammengefasst
                    // holds the row's parsed shelper_releasename, and drCurrentNeuste holds the
                    // catalog release.
                    Version drCurrentdetzusammengefasst = new Version("0.0.0.0");
                    Version drCurrentNeuste = new Version("0.0.0.0");
                    Version drCurrentCVEMax = new Version("0.0.0.0");

                    try {
                        drCurrentdetzusammengefasst = new Version(loRow["shelper_releasename"].ToString());
                    } catch { }




                    try {
                        // The last parseable catalog release for the originalsoftwareid wins,
                        // which is not necessarily the highest one.
                        foreach (DataRow loRow2 in loCatalogTable.Select("softwareid='" + loRow["originalsoftwareid"].ToString() + "'")) {
                            try {
                                drCurrentNeuste = new Version(loRow2["releasename"].ToString());
                            } catch { }
                        }
                    } catch { }

                    try {
                        loRow["shelper_publicreleasename"] = drCurrentNeuste.ToString();
                    } catch { }
                    if (drCurrentNeuste > drCurrentdetzusammengefasst) {
                        loRow["update"] = "update";

                        loRow["updateimageurl"] = "<img src='/fragments2/content/images/downloadfromcloud.svg' style='width: 24px; height: 24px;' />";
                    }


                    try {
                        // For every CVE entry of the software whose maxversioncalc is above the
                        // detected version, update becomes "cve" and the urgent image replaces the
                        // update image. The last such entry sets the CVE fields. When a
                        // maxversioncalc fails to parse, the previous entry's value is reused.
                        foreach (DataRow loRowSoft in dtAllCVE.Select("softwareid='" + loRow["originalsoftwareid"].ToString() + "'")) {
                            try {

                                drCurrentCVEMax = new Version(loRowSoft["maxversioncalc"].ToString());

                            } catch { }
                            if (drCurrentdetzusammengefasst < drCurrentCVEMax) {
                                try {
                                    loRow["update"] = "cve";
                                    loRow["updateimageurl"] = "<img src='/fragments2/content/images/downloadfromcloudurgent.svg' style='width: 24px; height: 24px;' />";
                                } catch { }


                                try {
                                    loRow["shelper_cve"] = loRowSoft["cve"].ToString();
                                    loRow["shelper_cverating"] = loRowSoft["impactworst"].ToString();
                                    loRow["shelper_cveurl"] = clsString.GetCVEUrl(lsCVEWebsite, loRowSoft["cve"].ToString());
                                } catch { }
                            }
                        }
                    } catch { }



                    // For scan-file runs, the row gets a solution image built from
                    // originalsoftwareid. A matching dtFamilies row then replaces that image with
                    // one built from the family id and also replaces product and manufacturer.
                    if (lsScanFilePath != "") {
                        try {
                            loRow["imageurl"] = "https://productive.example/fragments2/FentatiaData/clients/00000000-0000-0000-0000-000000000000/solution/" + loRow["originalsoftwareid"].ToString() + ".svg?type=x";
                            foreach (DataRow loRowImage in dtFamilies.Select("softwareid='" + loRow["originalsoftwareid"].ToString() + "'")) {
                                loRow["imageurl"] = "https://productive.example/fragments2/FentatiaData/clients/00000000-0000-0000-0000-000000000000/solution/" + loRowImage["id"].ToString() + ".svg?type=y";
                                loRow["shelper_product"] = loRowImage["product"].ToString();
                                loRow["shelper_manufacturer"] = loRowImage["manufacturer"].ToString();
                            }
                        } catch { }
                    }
                }
            }
            writeToLogFileX("reportSoftwareGetDataTopInstalled managedid ");
            foreach (DataRow loRow in problem.Rows) {
                try {
                    // Rows with a softwareid get an originalsoftwareid from softwareTable when
                    // they lack one, and always get that release's package image, overriding any
                    // image set above.
                    if (loRow["softwareid"].ToString() != "") {
                        // for catalog entries instead of helper entries
                        if (loRow["originalsoftwareid"].ToString() == "") {
                            writeToLogFile("originalsoftwareid " + loRow["softwareid"].ToString());
                            foreach (DataRow loRow2 in softwareTable.Select("softwareid='" + loRow["softwareid"].ToString() + "'")) {
                                loRow["originalsoftwareid"] = loRow2["originalsoftwareid"].ToString();
                            }
                        }
                        foreach (DataRow loRow2 in softwareTable.Select("softwareid='" + loRow["softwareid"].ToString() + "'")) {
                            loRow["imageurl"] = "/fragments2/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + loRow2["releaseid"].ToString() + "_256.png?guid=x";
                        }
                    }


                    // Managed rows whose image is not a client-specific path get an image from
                    // their odata.type, or from a cached Graph icon when one exists.
                    if (loRow["managedid"].ToString() != "" && !loRow["imageurl"].ToString().ToLower().Contains("/clients/")) {


                        // A managedid of "ignore" marks the row hidden and blanks its image
                        // instead.
                        if (loRow["managedid"].ToString() == "ignore") {
                            loRow["hidden"] = "hidden";
                            loRow["imageurl"] = "/fragments2/content/images/transparent.png";
                        } else {

                            string lsGraphCacheFolder = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache";
                            loRow["imageurl"] = clsString.GetImageFromODataType(loRow["odata.type"].ToString());


                            // When both icon files exist, the jpg check runs last and wins over
                            // the png.
                            if (File.Exists(lsGraphCacheFolder + "\\" + loRow["managedid"].ToString() + ".png"))
                                loRow["imageurl"] = lsApplicationPath + "/fentatiadata/clients/" + lsClientId + "/graphcache/" + loRow["managedid"].ToString() + ".png";
                            if (File.Exists(lsGraphCacheFolder + "\\" + loRow["managedid"].ToString() + ".jpg"))
                                loRow["imageurl"] = lsApplicationPath + "/fentatiadata/clients/" + lsClientId + "/graphcache/" + loRow["managedid"].ToString() + ".jpg";
                        }
                    }

                    if (loRow["imageurl"].ToString() == "")
                        loRow["imageurl"] = "/fragments2/content/images/packagetype074F1E15-EB41-4994-8F78-70E7E0578A2B.svg";
                } catch { }
            }


            foreach (DataRow dror in problem.Rows) {

                // Managed rows whose original display name starts with the fixed prefix in this
                // line are hidden but kept in the table.
                if (dror["managedid"].ToString() != "" && dror["shelper_originaldisplayname"].ToString().StartsWith("SUP - ")) {
                    dror["hidden"] = "hidden";
                }
            }



            // ###############################################################
            // Achtung, ersetzt den DT, darum muss das am schluss gemacht sein
            // ###############################################################
            writeToLogFileX("reportSoftwareGetDataTopInstalled remove double apps ");
            // The comment above holds: tabCF replaces problem for every step that follows.
            DataTable tabCF = problem.Clone();

            // Without a scan file, rows are merged by managedid. Rows with an empty managedid are
            // always kept. For a repeated managedid, the first row absorbs the later row's
            // ihelper_realcount, so two rows with counts 3 and 2 become one row with 5. With a
            // scan file, tabCF is a plain copy.
            if (lsScanFilePath == "") {
                foreach (DataRow drFI in problem.Rows) {
                    DataRow[] crArray = tabCF.Select("managedid='" + drFI["managedid"].ToString() + "'");


                    bool lbAdd = true;
                    if (drFI["managedid"].ToString() != "")
                        if (crArray.Length > 0)
                            lbAdd = false;
                    if (lbAdd) {
                        DataRow drSem = tabCF.NewRow();
                        foreach (DataColumn drOC in tabCF.Columns) {
                            drSem[drOC.ColumnName] = drFI[drOC.ColumnName];
                        }
                        tabCF.Rows.Add(drSem);
                    } else {
                        try {
                            crArray[0]["ihelper_realcount"] = Convert.ToInt32(crArray[0]["ihelper_realcount"].ToString()) + Convert.ToInt32(drFI["ihelper_realcount"].ToString());
                        } catch { }
                    }
                }
            } else {
                tabCF = problem.Copy();
            }



            writeToLogFileX("reportSoftwareGetDataTopInstalled remove double ids by hash ");
            try {
                foreach (DataRow drFI in tabCF.Rows) {



                    // Rows with an originalsoftwareid take image, product and manufacturer from
                    // dtMatches and then from dtFamilies. Because dtFamilies is applied second, it
                    // wins when both match.
                    if (drFI["originalsoftwareid"].ToString() != "") {
                        try {
                            foreach (DataRow foundM42 in dtMatches.Select("softwareid='" + drFI["originalsoftwareid"].ToString() + "'")) {

                                drFI["imageurl"] = "https://productive.example/fragments2/FentatiaData/clients/00000000-0000-0000-0000-000000000000/pesetup/packages/" + foundM42["softwareid"].ToString() + "_256.png";
                                drFI["shelper_product"] = foundM42["product"].ToString();
                                drFI["shelper_manufacturer"] = foundM42["manufacturer"].ToString();
                            }
                        } catch { }
                        try {
                            foreach (DataRow loRowImage in dtFamilies.Select("softwareid='" + drFI["originalsoftwareid"].ToString() + "'")) {
                                drFI["imageurl"] = "https://productive.example/fragments2/FentatiaData/clients/00000000-0000-0000-0000-000000000000/solution/" + loRowImage["id"].ToString() + ".svg";
                                drFI["shelper_product"] = loRowImage["product"].ToString();
                                drFI["shelper_manufacturer"] = loRowImage["manufacturer"].ToString();
                            }
                        } catch { }
                    }
                    // An empty manufacturer is filled from any other row with the same
                    // shelper_product and a non-empty manufacturer. The last such row wins.
                    if (drFI["shelper_manufacturer"].ToString() == "") {
                        foreach (DataRow foor in tabCF.Select("shelper_product='" + drFI["shelper_product"].ToString() + "'")) {
                            if (foor["shelper_manufacturer"].ToString() != "") {
                                drFI["shelper_manufacturer"] = foor["shelper_manufacturer"].ToString();
                            }
                        }
                    }



                    // hashedid hashes only manufacturer and product, with no version. Every
                    // release of one product therefore shares a hashedid, which is what the
                    // sibling counting, mode and updatetomanagedid steps group on.
                    drFI["hashedid"] = clsString.ConvertToMd5HashGUID(drFI["shelper_manufacturer"].ToString() + drFI["shelper_product"].ToString());



                    // Managed-match entries for this hash can set managedid (matchtype managed)
                    // and update (matchtype update). With several entries of one type, the last
                    // one wins.
                    foreach (DataRow loRow in tableManaged.Select("hasheditemid='" + drFI["hashedid"].ToString() + "' and matchtype='managed'")) {
                        drFI["managedid"] = loRow["manageditemid"].ToString();
                    }
                    foreach (DataRow loRow in tableManaged.Select("hasheditemid='" + drFI["hashedid"].ToString() + "' and matchtype='update'")) {
                        drFI["update"] = loRow["manageditemid"].ToString();
                    }

                    if (drFI["shelper_cve"].ToString().Length > 3)
                        drFI["shelper_cveurl"] = clsString.GetCVEUrl(lsCVEWebsite, drFI["shelper_cve"].ToString());

                }
            } catch { }
            writeToLogFileX("part 2 remove double ids");



            // sociClone merges rows on the pair of hashedid and shelper_releasename. The first row
            // of each pair is kept, and later rows only add their ihelper_realcount to it.
            DataTable sociClone = tabCF.Clone();


            foreach (DataRow rac in tabCF.Rows) {
                // Hier muss auf jeden Fall das H-aschI-d überprüft werden und nicht die ID

                string hashedID = rac.Field<string>("hashedid");
                string relName = rac.Field<string>("shelper_releasename");


                DataRow[] foundRows = sociClone.Select("hashedid='" + hashedID + "' AND shelper_releasename='" + relName + "'");

                if (foundRows.Length == 0) {
                    DataRow drNew = sociClone.NewRow();
                    drNew.ItemArray = rac.ItemArray.Clone() as object[];
                    sociClone.Rows.Add(drNew);
                } else {
                    try {
                        // Field<long> throws when either count is DBNull, and the catch then
                        // leaves the kept row's count unchanged.
                        long ihelper_realcountCurrent = foundRows[0].Field<long>("ihelper_realcount");
                        long ihelper_realcountNew = rac.Field<long>("ihelper_realcount");
                        foundRows[0]["ihelper_realcount"] = ihelper_realcountCurrent + ihelper_realcountNew;
                    } catch { }
                }

            }
            writeToLogFileX("part 3 remove double ids");

            writeToLogFileX("part 4 fix deployid");
            foreach (DataRow drFound in sociClone.Rows) {
                // Managed rows without a releaseid look up their app in loMobileAppList and take
                // release, deploy, software and original ids from every softwareTable row whose
                // softwareid appears in the app's notes. The last match wins.
                if (drFound["managedid"].ToString() != "" && drFound["releaseid"].ToString() == "") {
                    try {
                        foreach (DataRow diManaged in loMobileAppList.Select("id='" + drFound["managedid"].ToString() + "'")) {
                            foreach (DataRow diSoftware in softwareTable.Rows) {

                                if (diManaged["notes"].ToString().ToLower().Contains(diSoftware["softwareid"].ToString().ToLower())) {
                                    try {
                                        drFound["releaseid"] = diSoftware["releaseid"].ToString();
                                        drFound["deployid"] = diSoftware["deployid"].ToString();
                                        drFound["softwareid"] = diSoftware["softwareid"].ToString();
                                        drFound["originalsoftwareid"] = diSoftware["originalsoftwareid"].ToString();
                                    } catch { }
                                }
                            }

                        }
                    } catch { }
                }
            }


            foreach (DataRow drFound in sociClone.Rows) {
                // Counts are rebuilt from the computer list after removing one trailing '|'.
                // "a|b|" becomes "a|b" and gives 2 for both counts. Rows with an empty list keep
                // their earlier counts.
                if (drFound["shelper_computerids"].ToString() != "") {
                    string lsCIDS = drFound["shelper_computerids"].ToString();
                    if (lsCIDS.EndsWith("|"))
                        lsCIDS = lsCIDS.Substring(0, lsCIDS.Length - 1);
                    try {
                        drFound["ihelper_count"] = lsCIDS.Split(Convert.ToChar("|")).Length;
                    } catch { }
                    try {
                        drFound["ihelper_realcount"] = lsCIDS.Split(Convert.ToChar("|")).Length;
                    } catch { }
                }
            }



            writeToLogFileX("reportSoftwareGetDataTopInstalled patch counter ");
            int lnCounter = 0, lastCounter = 0;

            foreach (DataRow kolaRow in sociClone.Rows) {

                long llRealNotInstalled = 0;
                lnCounter++;

                double howMuch = 0;
                // Progress is logged only when the rounded percentage changes to a multiple of
                // ten. With 200 rows, the 20th row gives 10 % and is logged.
                howMuch = Convert.ToDouble(lnCounter) / Convert.ToDouble(sociClone.Rows.Count) * 100;

                if (Convert.ToInt32(howMuch) != lastCounter) {
                    if (Convert.ToInt32(howMuch).ToString().EndsWith("0"))
                        writeToLogFileX("reportSoftwareGetDataTopInstalled patch counter " + Convert.ToInt32(howMuch) + "% " + lnCounter);
                }
                lastCounter = Convert.ToInt32(howMuch);


                // For each sibling row with the same hashedid but another release, every computer
                // id not found in this row's list is counted and appended to
                // shelper_othercomputerids, with no separator. The empty tail piece of a list
                // ending in '|' is always found, so it is never counted.
                foreach (DataRow drSim in sociClone.Select("hashedid='" + kolaRow["hashedid"].ToString() + "'")) {
                    if (drSim["shelper_releasename"].ToString() != kolaRow["shelper_releasename"].ToString()) {
                        foreach (string str in drSim["shelper_computerids"].ToString().Split(Convert.ToChar("|"))) {
                            if (!kolaRow["shelper_computerids"].ToString().Contains(str)) {
                                try {
                                    llRealNotInstalled++;
                                    kolaRow["shelper_othercomputerids"] = kolaRow["shelper_othercomputerids"]?.ToString() + str;
                                } catch { }
                            }
                        }
                    }
                }



                try {
                    // The total is the count of installs on other releases plus this release's own
                    // count.
                    kolaRow["ihelper_realcounttotal"] = llRealNotInstalled + Convert.ToInt32(kolaRow["ihelper_realcount"].ToString());
                } catch { }



                // Every mode is cleared here, because the next step relies on finding rows whose
                // mode is still empty.
                kolaRow["mode"] = "";
                kolaRow["ihelper_realcountother"] = llRealNotInstalled;



                Convert.ToInt32(howMuch);
            }

            writeToLogFileX("reportSoftwareGetDataTopInstalled fixing mode ");
            // Rows are visited by descending count, and each one takes "all prime" only when it is
            // the last row of its hashedid group still holding an empty mode, otherwise "all". For
            // a group with counts 5 and 2, the 5 row sees two empty modes and gets "all", and the
            // 2 row then sees one empty mode and gets "all prime".
            foreach (DataRow loRow in sociClone.Select("", "ihelper_realcount desc")) {
                // Ausschnitt aus alten Code
                DataRow[] foundrows = sociClone.Select(String.Format("hashedid='{0}' AND mode=''", loRow["hashedid"]), "ihelper_realcount desc");

                int count = 0;
                foreach (DataRow dr in foundrows) {
                    loRow["mode"] = count == 0 ? "all prime" : "all";
                    count++;
                }
            }



            writeToLogFileX("reportSoftwareGetDataTopInstalled fixing update " + sociClone.Rows.Count);
            foreach (DataRow loRow in sociClone.Rows) {
                // DBNull as string yields null, so rows with an empty or missing managedid take
                // the managedid of a sibling with the same hashedid. The last sibling found wins.
                if (string.IsNullOrEmpty(loRow["managedid"] as string)) {

                    foreach (var firstNonEmptyValueRow in sociClone.Select(string.Format("hashedid='{0}' AND managedid<>''", loRow["hashedid"]))) {
                        loRow["updatetomanagedid"] = firstNonEmptyValueRow["managedid"];

                    }
                }
            }


            writeToLogFileX("reportSoftwareGetDataTopInstalled adding searchtag ");
            foreach (DataRow loRow in sociClone.Rows) {
                // layerCode collects filter words for the type dropdown: "managed" when there is a
                // release link or a managedid, "detected" when there is a software id, and
                // "unknown" when neither applies. A row with a software id and a managedid gets
                // "all managed detected".
                string layerCode = "all";
                if ((loRow["softwareid"].ToString() != "" && loRow["releaseid"].ToString() != "") || loRow["managedid"].ToString() != "") {
                    layerCode = layerCode + " managed";
                }
                if ((loRow["originalsoftwareid"].ToString() != "" || loRow["softwareid"].ToString() != "")) {
                    layerCode = layerCode + " detected";
                }
                if (layerCode == "all")
                    layerCode = layerCode + " unknown";


                if (loRow["managedid"].ToString() == "ignore") {
                    layerCode = "hidden";
                    loRow["hidden"] = "hidden";
                }


                // A non-empty application type from the detection rules replaces the whole
                // layerCode, and the value "hidden" also hides the row.
                string lsLayerCodeCheck = clsString.GetApplicationTypeFromDetection(loRow["shelper_manufacturer"].ToString(),
                    loRow["shelper_product"].ToString(), loRow["shelper_originalpublisher"].ToString(), loRow["shelper_originaldisplayname"].ToString());
                if (lsLayerCodeCheck != "") {
                    layerCode = lsLayerCodeCheck;
                    if (layerCode == "hidden")
                        loRow["hidden"] = "hidden";
                }




                if (loRow["hidden"].ToString() == "hidden")
                    loRow["category"] = "hidden";


                try {
                    // A display name on the ignore list in dtMatches hides the row. The comparison
                    // ignores case and needs an exact match.
                    foreach (DataRow loRowIgnore in dtMatches.Select("type='displaynameignore'")) {
                        if (loRowIgnore["parameter"].ToString().ToLower() == loRow["shelper_originaldisplayname"].ToString().ToLower()) {
                            loRow["hidden"] = "hidden";
                        }
                    }
                } catch { }


                if (loRow["update"].ToString() == "autoupdate")
                    loRow["updateimageurl"] = "<img src='/fragments2/content/images/autoupdate.svg' style='width: 24px; height: 24px;' />";



                // lsStatuscode adds "affected" when the CVE text is longer than three characters,
                // and "update" when the row carries the plain download image, not the urgent one.
                string lsStatuscode = "all";

                if (loRow["shelper_cve"].ToString().Length > 3)
                    lsStatuscode = lsStatuscode + " affected";

                if (loRow["updateimageurl"].ToString().Contains("downloadfromcloud.svg"))
                    lsStatuscode = lsStatuscode + " update";


                // ihelper_realcounttotal of 12 gives "all 5 10", 7 gives "all 5", and 3 or an
                // unreadable value gives "all".
                string lsAmount = "all";

                try {
                    int lnAmount = 0;
                    try { lnAmount = Convert.ToInt32(loRow["ihelper_realcounttotal"]); } catch { }
                    if (lnAmount >= 5)
                        lsAmount = lsAmount + " 5";
                    if (lnAmount >= 10)
                        lsAmount = lsAmount + " 10";
                } catch { }



                // Category starts as "main", may be replaced by the detection rules, and may then
                // be replaced again by a managed-match entry of matchtype category. The value
                // "hidden" also hides the row.
                loRow["category"] = "main";

                string lsCategory = "all";
                string lsCatageoryCheck = clsString.GetApplicationCategoryFromDetection(loRow["shelper_manufacturer"].ToString(),
                    loRow["shelper_product"].ToString(), loRow["shelper_originalpublisher"].ToString(), loRow["shelper_originaldisplayname"].ToString());
                if (lsCatageoryCheck != "") {
                    lsCategory = lsCatageoryCheck;
                    loRow["category"] = lsCatageoryCheck;
                }




                try {
                    foreach (DataRow loCatRow in tableManaged.Select("hasheditemid='" + loRow["hashedid"].ToString()
                        + "' and matchtype='category'")) {
                        loRow["category"] = loCatRow["manageditemid"].ToString();
                        if (loRow["category"].ToString() == "hidden")
                            loRow["hidden"] = "hidden";

                    }
                } catch (Exception ex) {
                    writeToLogFile("test xxxxxx " + ex.Message);
                }
                if (loRow["hidden"].ToString() == "hidden")
                    loRow["category"] = "hidden";

                // prereq and driver replace the whole category filter text, any other category is
                // appended after "all main ", and a hidden row gets only "hidden".
                lsCategory = "all main ";
                if (loRow["category"].ToString() != "") {

                    if (loRow["category"].ToString() == "prereq")
                        lsCategory = "prereq";
                    else if (loRow["category"].ToString() == "driver")
                        lsCategory = "driver";
                    else
                        lsCategory = lsCategory + ' ' + loRow["category"].ToString();



                }

                if (loRow["hidden"].ToString() == "hidden") {

                    lsCategory = "hidden";
                }


                string lsProduct = "";

                string lsManufacturer = clsString.RemoveUglyJsonCharacters(loRow["shelper_manufacturer"].ToString());
                lsProduct = clsString.RemoveUglyJsonCharacters(loRow["shelper_product"].ToString());



                string allWords = lsManufacturer + " " + lsProduct;
                allWords = allWords.Trim();
                string lsModeFound = loRow["mode"].ToString();
                if (lsModeFound == "")
                    lsModeFound = "all";
                loRow["mode"] = lsModeFound;

                // The search tag is a JSON-like object that maps each filter control name to the
                // words this row matches, wrapped in a hidden div. The software filter entry
                // combines "all" with the row's hashedid.
                string loInternalstateNew = "{ \"MainContent_txtSearchList\":\"" + allWords + "\", \"MainContent_ddlSoftware\":\"all " + loRow["hashedid"].ToString() + "\", \"MainContent_ddlType\":\"" + layerCode +
                    "\", \"MainContent_ddlCVE\":\"" + lsStatuscode + "\", \"MainContent_ddlCategory\":\"" + lsCategory + "\", \"MainContent_ddlAmount\":\"" + lsAmount +
                    "\", \"MainContent_ddlMode\":\"" + lsModeFound + "\"}";



                // Backslashes are turned into spaces so that they cannot act as escape characters
                // inside the JSON string values.
                loInternalstateNew = loInternalstateNew.Replace("\\", " ");


                loRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchlisttag\">" + loInternalstateNew + "</div>";




                if (loRow["hidden"].ToString() == "hidden") {
                    loRow["imageurl"] = "/fragments2/content/images/transparent.png";
                }

            }

            // deployid is refreshed from softwareTable for every row with a releaseid, overriding
            // values set by the notes matching above.
            foreach (DataRow loRow in sociClone.Rows) {

                if (loRow["releaseid"].ToString() != "") {
                    foreach (DataRow loRow2 in softwareTable.Select("releaseid='" + loRow["releaseid"].ToString() + "'")) {
                        loRow["deployid"] = loRow2["deployid"].ToString();
                    }
                }
            }
            // Rows still without a detectedid take one from a managed-match entry for their
            // managedid, skipping entries whose detected item is empty.
            try {
                foreach (DataRow drRow in sociClone.Rows) {
                    if (drRow["detectedid"].ToString() == "") {
                        try {
                            foreach (DataRow loFound in tableManaged.Select("manageditemid='" + drRow["managedid"].ToString() + "'")) {
                                if (loFound["detecteditemid"].ToString() != "") {
                                    drRow["detectedid"] = loFound["detecteditemid"].ToString();
                                }
                            }
                        } catch { }
                    }

                }
            } catch { }



            writeToLogFileX("reportSoftwareGetDataTopInstalled finished");
            // The database is closed only on this build path; the cache-hit return at the top
            // never opens it.
            database.Connected = false;
            database = null;

            // An existing cache file is deleted first, so the write below starts from a fresh
            // file. A failed delete is ignored.
            if (File.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\envscan\\" + lsGuidelineId + "_cached.xml")) {
                try {
                    File.Delete(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\envscan\\" + lsGuidelineId + "_cached.xml");
                } catch { }

                lsScanFilePath = lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\envscan\\" + lsGuidelineId + "_cached.xml";
            }

            try {
                System.IO.Directory.CreateDirectory(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\envscan");
            } catch { }

            try {
                DataSet ds = new DataSet();

                // The table is named envscan and saved with its schema, so the cache-hit path
                // reads it back with the same column types. A failed write is swallowed, and the
                // built table is still returned.
                sociClone.TableName = "envscan";
                ds.Tables.Add(sociClone);
                ds.WriteXml(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\envscan\\" + lsGuidelineId + "_cached.xml", XmlWriteMode.WriteSchema);

                ds.Dispose();
            } catch { }
            return sociClone;
        }

        /// <summary>
        /// Null and empty values are accepted. ".", ".." and any value containing a character from
        /// Path.GetInvalidFileNameChars (on Windows this includes both slash characters) throw an
        /// ArgumentException naming the parameter.
        /// </summary>
        private static void reportSoftwareRequirePathSegment(string lsValue, string lsParamName) {
            if (string.IsNullOrEmpty(lsValue))
                return;
            if (lsValue == "." || lsValue == ".." || lsValue.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Value must be a single folder or file name.", lsParamName);
        }
    }
}
