/*
 * Builds the software inventory grid for one client and guideline, returned as a DataTable whose
 * columns carry HTML image and status markup. Rows come from one of two sources: the assigned
 * mobile apps read through clsMSGraphAPI when the guideline's meta marks shopdeployment as
 * 'intune', or else the packages table of a stored environment-scan XML. Each row is then enriched
 * from the catalog table, the optional slot-modify XML (its packages and updates tables) and the
 * sync orders. Rows are de-duplicated by software name, and an ignore list drawn from custom field
 * content drops some of them. Finally each kept row gets an up-to-date status icon and, where the
 * cve.xml entries apply, an urgent update link.
 */
using System.Data;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using elements;

namespace elements
{
    public partial class clsWebElements
    {

        /// <summary>
        /// Everything runs on one connection held open from start to end. The local tables are
        /// filled in stages: the slot-modify file, then the Intune or scan rows, then orders, then
        /// the de-duplicated copy that is returned. A failed load leaves a stage's table empty
        /// rather than stopping the method. Every path that runs to the end returns a table with at
        /// least the default column set.
        /// </summary>
        public static DataTable envScanCompactGetData(string lsClientId, string lsGuidelineId, string lsSlotFile, string lsSlotModifyFile,string lsConnectionString,DataTable loCatalogTable, string lsLanguage, string lsMapPath)
        {
         
            //
            clsDB loConDB2 = new clsDB("");
            loConDB2.ConnectionString = lsConnectionString;
            // 1800 seconds, so slow guideline, order and custom-field queries are not cut off by
            // the default command timeout.
            loConDB2.TimeOut = 1800;
            loConDB2.Connected = true;
            // Dirty reads are allowed for every query on this connection; the level is set back to
            // READ COMMITTED just before the connection is closed at the end.
            loConDB2.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            //
            DataTable loModifyTable = new DataTable();
            DataTable loUpdateTable = new DataTable();
            // These tables stay with zero columns when the slot-modify file or one of its tables
            // is missing; later steps check Columns.Count > 0 to mean "not loaded", so they must
            // not be given columns by default.
            DataTable loSlotModifyTable = new DataTable();
            DataTable loMetaTable = new DataTable();
            //
            writeToLogFile("lsSlotFile is " + lsSlotFile, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("lsSlotModifyFile is " + lsSlotModifyFile, WelraNex.ClueLogLevel._2_INFO);

            //
            if (lsSlotModifyFile == "")
            {
                // An empty modify path means the slot file itself also holds the packages and
                // updates overrides.
                lsSlotModifyFile = lsSlotFile;
            }
            //
            writeToLogFile("locatalogtable has " + loCatalogTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            //
            try
            {
                // A missing file is not an error; the override tables stay empty and the steps
                // that apply them are skipped.
                if (System.IO.File.Exists(lsSlotModifyFile))
                {
                    //
                    writeToLogFile("must load " + lsSlotModifyFile, WelraNex.ClueLogLevel._2_INFO);
                    DataSet loDataSet = new DataSet();
                    // Each table is copied on its own inside its own try, so a file with only an
                    // updates table still loads updates while packages stays column-less.
                    loDataSet.ReadXml(lsSlotModifyFile);
                    //
                    try { loMetaTable = loDataSet.Tables["meta"].Copy(); } catch { }
                    try
                    {
                        // The "packages" table of this file is keyed by helperpath and gives a
                        // parameter; it becomes the modify action for matching rows.
                        loSlotModifyTable = loDataSet.Tables["packages"].Copy();
                    }
                    catch { }
                    try
                    {
                        // The "updates" table is also keyed by helperpath; its parameter becomes
                        // modifyupdate.
                        loUpdateTable = loDataSet.Tables["updates"].Copy();
                    }
                    catch { }
                    //
                    writeToLogFile("loaded modifytablex " + lsSlotModifyFile, WelraNex.ClueLogLevel._2_INFO);
                    writeToLogFile("loaded modifytablex loMetaTable" + loMetaTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
                    writeToLogFile("loaded modifytablex loModifyTable " + loSlotModifyTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
                    writeToLogFile("loaded modifytablex loUpdateTable " + loUpdateTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
                }
            }
            catch { }
            //
            writeToLogFile("guidelineid is " + lsGuidelineId, WelraNex.ClueLogLevel._2_INFO);
            // With no guideline id neither source is read, loModifyTable keeps zero columns and
            // only gets the default columns further down.
            if (lsGuidelineId != "")
            {
                //
                DataTable loGStable = loConDB2.GetDataTable("select * from obk_GuidelineMeta where name='shopdeployment' and value='intune' and GuidelineId='" + quoteSqlValue(lsGuidelineId) + "'", true);
                //
                bool bIsIntune = false;
                //
                foreach (DataRow row in loGStable.Rows)
                {
                    // A single matching meta row is enough to choose the Intune path; the row
                    // count is otherwise unused.
                    bIsIntune = true;
                }
                //
                if (bIsIntune)
                {
                    string lsIntuneTenant = "";
                    // If several IntuneTenant settings exist, the last row returned wins; with
                    // none the tenant stays empty.
                    foreach (DataRow loCountrow in loConDB2.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + quoteSqlValue(lsClientId) + "'", true).Select("sname='IntuneTenant'"))
                    {
                        lsIntuneTenant = loCountrow["svalue"].ToString();

                    }
                    DataTable loMobileAppListTable = new DataTable();
                    try
                    {
                        clsMSGraphAPI loGraphAPI = new clsMSGraphAPI();
                        //
                        writeToLogFile("intuneSyncGetApps getting access token for " + lsIntuneTenant, WelraNex.ClueLogLevel._2_INFO);
                        // Tokens are cached under the client's folder below lsMapPath, so each
                        // client keeps its own token cache.
                        loGraphAPI.getAccessTokens(lsIntuneTenant, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", false);
                        // Any failure here is swallowed and leaves loMobileAppListTable as an
                        // empty table with no columns.
                        loMobileAppListTable = loGraphAPI.getMobileAppList(false);
                        writeToLogFile("intuneSyncGetApps found " + loMobileAppListTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
                    }
                    catch { }



                    {
                        //
                        DataTable loDeployXml = loConDB2.GetDataTable("select * from pe_Release join pe_deployxml on pe_deployxml.releaseid=pe_release.releaseid", true);
                        //
                        loMobileAppListTable.Columns.Add("shelper_image", typeof(string));
                        // These helper columns are added to the app list itself, so the later
                        // Clone gives loModifyTable both the app fields and the grid fields in one
                        // schema.
                        loMobileAppListTable.Columns.Add("softwarename", typeof(string));
                        loMobileAppListTable.Columns.Add("softwareid", typeof(string));
                        loMobileAppListTable.Columns.Add("localversion", typeof(string));
                        loMobileAppListTable.Columns.Add("remoteversion", typeof(string));
                        loMobileAppListTable.Columns.Add("assignments", typeof(string));
                        loMobileAppListTable.Columns.Add("shelper_update", typeof(string));
                        loMobileAppListTable.Columns.Add("shelper_remotesoftwarename", typeof(string));
                        loMobileAppListTable.Columns.Add("shelper_path", typeof(string));
                        loMobileAppListTable.Columns.Add("localcalculatedversion", typeof(string));
                        loMobileAppListTable.Columns.Add("ihelper_assignments", typeof(int));
                        loMobileAppListTable.Columns.Add("image", typeof(string));
                        loMobileAppListTable.Columns.Add("tags", typeof(string));
                        loMobileAppListTable.Columns.Add("releasesperyear", typeof(string));
                        loMobileAppListTable.Columns.Add("modifyaction", typeof(string));
                        loMobileAppListTable.Columns.Add("modifyupdate", typeof(string));
                        loMobileAppListTable.Columns.Add("shelper_deployment", typeof(string));
                        loMobileAppListTable.Columns.Add("shelper_source", typeof(string));
                        loMobileAppListTable.Columns.Add("shelper_status", typeof(string));
                        loMobileAppListTable.Columns.Add("shelper_packageimage", typeof(string));
                        //
                        foreach (DataRow loMobileRow in loMobileAppListTable.Select("isAssigned='True'"))
                        {
                            // The image string from the OData type is also used further down to
                            // pick which app kinds go into the grid.
                            string lsImage = clsString.GetImageFromODataType(loMobileRow["odata.type"].ToString());
                            loMobileRow["shelper_packageimage"] = lsImage;
                            loMobileRow["shelper_deployment"] = "intune";
                            loMobileRow["shelper_source"] = "environment";

                            loMobileRow["shelper_image"] = "";
                            loMobileRow["softwarename"] = loMobileRow["displayName"].ToString();
                            loMobileRow["softwareid"] = "";
                            loMobileRow["shelper_path"] = loMobileRow["id"].ToString();
                            // Default used when displayVersion is missing or its conversion
                            // throws.
                            loMobileRow["localversion"] = "1.0.0.0";
                            //
                            try
                            {
                                loMobileRow["localversion"] = clsString.GetFixedVersion(loMobileRow["displayVersion"].ToString());
                                // The fixed display version is run through GetCalculatedVersion
                                // with a trailing space appended; if either call throws,
                                // localversion keeps what it held at that point.
                                loMobileRow["localversion"] = clsString.GetCalculatedVersion(loMobileRow["localversion"].ToString() + " ");
                            }
                            catch { }
                            // The calculated form is what the status and CVE comparisons later
                            // parse as a System.Version.
                            loMobileRow["localcalculatedversion"] = clsString.GetCalculatedVersion(loMobileRow["localversion"].ToString());
                            //
                            loMobileRow["remoteversion"] = "";
                            loMobileRow["assignments"] = "0";
                            // Intune rows start with no assignment count; the status step later
                            // copies ihelper_assignments into assignments when assignments is
                            // zero.
                            loMobileRow["ihelper_assignments"] = 0;
                            loMobileRow["shelper_remotesoftwarename"] = "";
                            //
                            string lsNotes = "";
                            try
                            {
                                // The notes column may not exist in the app list, so the read is
                                // guarded and an empty note skips the deploy lookup.
                                lsNotes = loMobileRow["notes"].ToString();
                            }
                            catch { }
                            if (lsNotes != "")
                            {
                                foreach (DataRow loDeployRow in loDeployXml.Rows)
                                {
                                    // This is a case-insensitive substring test of each deployid
                                    // against the notes. Every deploy row is checked, so when
                                    // several ids appear, the release image of the last matching
                                    // row is kept.
                                    if (lsNotes.ToLower().Contains(loDeployRow["deployid"].ToString().ToLower()))
                                    {
                                        loMobileRow["shelper_image"] = "<img src='/fragments2/fentatiadata/clients/" + lsClientId + "/pesetup/packages/" + loDeployRow["releaseid"].ToString() + "_256.png' style='width: 22px; height: 22px;' />";
                                    }
                                }
                            }
                        }

                        // Clone copies only the schema; rows are added one at a time below, and
                        // only for the selected app kinds.
                        loModifyTable = loMobileAppListTable.Clone();
                        //
                        foreach (DataRow loMobileRow in loMobileAppListTable.Select("isAssigned='True'", "shelper_image desc, displayName ASC"))
                        {

                            string lsAssignment = "";
                            try
                            {
                                // The column lookup ignores case, so this reads the same
                                // isAssigned value the Select above filtered on.
                                lsAssignment = loMobileRow["isassigned"].ToString();
                            }
                            catch { }
                            //windows
                            if (loMobileRow["shelper_packageimage"].ToString().Contains("packagetype551c4c56-805a-") || loMobileRow["shelper_packageimage"].ToString().Contains("packagetype0aaab7bb"))
                            {
                                //packager, enfy or ms internal
                                if (lsAssignment.ToLower() == "true")
                                {
                                    // Copies every column by name from the app row; a column that
                                    // cannot be copied is skipped and keeps its default.
                                    DataRow loNewRow = loModifyTable.NewRow();
                                    foreach (DataColumn c in loModifyTable.Columns)
                                    {
                                        try
                                        {
                                            loNewRow[c.ColumnName] = loMobileRow[c.ColumnName];
                                        }
                                        catch { }
                                    }
                                    // Only applied when the slot-modify file supplied a packages
                                    // table.
                                    if (loSlotModifyTable.Columns.Count > 0)
                                    {
                                        try
                                        {
                                            // For Intune rows, shelper_path holds the app id, so
                                            // overrides in the file are keyed by that id.
                                            foreach (DataRow aRow in loSlotModifyTable.Select("helperpath='" + loNewRow["shelper_path"].ToString() + "'"))
                                            {
                                                loNewRow["modifyaction"] = aRow["parameter"].ToString();

                                                string lsGuid = "";
                                                try
                                                {
                                                    // The parameter is only treated as a catalog key if
                                                    // it parses as a Guid; the normalized lowercase form
                                                    // is used, so "{ABC...}" and "abc..." match the same
                                                    // catalog softwareid.
                                                    lsGuid = new Guid(aRow["parameter"].ToString()).ToString();
                                                }
                                                catch { }
                                                loNewRow["shelper_remotesoftwarename"] = lsGuid;
                                                // The parsed guid, or an empty string, is written
                                                // into notes with a leading " (".
                                                loNewRow["notes"] = " (" + lsGuid;
                                                if (lsGuid != "")
                                                {
                                                    try
                                                    {
                                                        // A catalog match replaces image, tags, name and
                                                        // softwareid with the catalog values and marks the
                                                        // row with the cloud update icon; releasesperyear
                                                        // and remoteversion are copied only if those catalog
                                                        // columns exist.
                                                        foreach (DataRow loCatalogRow in loCatalogTable.Select("softwareid='" + lsGuid + "'"))
                                                        {
                                                            //
                                                            loNewRow["image"] = "https://portal.vendor.example/fragments2" + loCatalogRow["image"].ToString();
                                                            loNewRow["tags"] = loCatalogRow["tags"].ToString();
                                                            loNewRow["shelper_remotesoftwarename"] = loCatalogRow["softwarename"].ToString();
                                                            loNewRow["softwareid"] = loCatalogRow["softwareid"].ToString();
                                                            try
                                                            {
                                                                loNewRow["releasesperyear"] = loCatalogRow["releasesperyear"];
                                                            }
                                                            catch { }
                                                            try
                                                            {
                                                                loNewRow["remoteversion"] = loCatalogRow["releasename"];
                                                            }
                                                            catch { }
                                                            //
                                                            loNewRow["shelper_update"] = "<img src='/fragments2/content/images/downloadfromcloud.svg' style='width: 22px; height: 22px;' />";
                                                        }
                                                    }
                                                    catch { }
                                                }
                                            }
                                        }
                                        catch (Exception loError)
                                        {
                                            // A failing override lookup is logged; the row is
                                            // still added below with what it already has.
                                            writeToLogFile(loError.Message, WelraNex.ClueLogLevel._2_INFO);
                                            loMobileRow["ihelper_assignments"] = 7;
                                        }
                                    }

                                    // Only applied when the slot-modify file supplied an updates
                                    // table; the last matching row's parameter wins.
                                    if (loUpdateTable.Columns.Count > 0)
                                    {
                                        try
                                        {
                                            foreach (DataRow aRow in loUpdateTable.Select("helperpath='" + loNewRow["shelper_path"].ToString() + "'"))
                                            {
                                                loNewRow["modifyupdate"] = aRow["parameter"].ToString();
                                            }
                                        }
                                        catch (Exception loError)
                                        {
                                            writeToLogFile(loError.Message, WelraNex.ClueLogLevel._2_INFO);
                                        }
                                    }
                                    // Only Intune rows that passed the kind and assignment tests
                                    // reach the grid.
                                    loModifyTable.Rows.Add(loNewRow);
                                }//end of isassiged == true
                            }//end of windowstypes
                        }
                        writeToLogFile("now intune datatable has " + loModifyTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
                    }
                }
                else
                {
                    //
                    try
                    {
                        // The scan is looked up per guideline in the client's envscan folder under
                        // lsMapPath; if the file is missing, loModifyTable keeps zero columns.
                        string lsScanName = lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\envscan\\" + lsGuidelineId + ".xml";
                        writeToLogFile("importing " + lsScanName, WelraNex.ClueLogLevel._2_INFO);
                        if (System.IO.File.Exists(lsScanName))
                        {
                            //
                            writeToLogFile("found " + lsScanName, WelraNex.ClueLogLevel._2_INFO);
                            DataSet loDataSet = new DataSet();
                            // The scan file may lack a packages table; the name test below ignores
                            // case.
                            loDataSet.ReadXml(lsScanName);
                            //
                            bool bTableExists = false;
                            foreach (DataTable t in loDataSet.Tables)
                            {
                                if (t.TableName.ToLower() == "packages")
                                {
                                    bTableExists = true;
                                }
                            }
                            //
                            if (bTableExists)
                            {
                                // Copy detaches the table from the DataSet so columns can be added
                                // freely.
                                loModifyTable = loDataSet.Tables["packages"].Copy();
                            }
                            else
                            {
                                loModifyTable = new DataTable();
                            }
                            //
                            try
                            {
                                // These three may already be in the scan XML, so each Add is
                                // guarded against the duplicate-name exception.
                                loModifyTable.Columns.Add("softwarename", typeof(string));
                            }
                            catch { }
                            try
                            {
                                loModifyTable.Columns.Add("remoteversion", typeof(string));
                            }
                            catch { }
                            try
                            {
                                loModifyTable.Columns.Add("softwareid", typeof(string));
                            }
                            catch { }
                            // The remaining columns are added without a guard, so the scan XML
                            // must not already contain any of them; a duplicate throws into the
                            // catch at the end of this branch and the rows are left unprocessed.
                            loModifyTable.Columns.Add("shelper_update", typeof(string));
                            loModifyTable.Columns.Add("shelper_remotesoftwarename", typeof(string));
                            loModifyTable.Columns.Add("shelper_path", typeof(string));
                            loModifyTable.Columns.Add("localcalculatedversion", typeof(string));
                            loModifyTable.Columns.Add("ihelper_assignments", typeof(int));
                            loModifyTable.Columns.Add("image", typeof(string));
                            loModifyTable.Columns.Add("tags", typeof(string));
                            loModifyTable.Columns.Add("releasesperyear", typeof(string));
                            loModifyTable.Columns.Add("modifyaction", typeof(string));
                            loModifyTable.Columns.Add("modifyupdate", typeof(string));
                            loModifyTable.Columns.Add("shelper_deployment", typeof(string));
                            loModifyTable.Columns.Add("shelper_source", typeof(string));
                            loModifyTable.Columns.Add("shelper_status", typeof(string));
                            loModifyTable.Columns.Add("shelper_packageimage", typeof(string));
                            //
                            foreach (DataRow loPackageRow in loModifyTable.Rows)
                            {
                                // A scan row with no software name falls back to its product
                                // value.
                                if (loPackageRow["softwarename"].ToString() == "")
                                {
                                    loPackageRow["softwarename"] = loPackageRow["product"].ToString();
                                }
                            }

                            foreach (DataRow loPackageRow in loModifyTable.Rows)
                            {
                                // Scan rows get an empty deployment marker, unlike the "intune"
                                // marker on the Intune path.
                                loPackageRow["shelper_deployment"] = "";
                                loPackageRow["shelper_source"] = "environment";
                                //
                                if (loPackageRow["softwareid"].ToString() != "")
                                {
                                    // Any row with a softwareid gets the cloud update icon, even
                                    // without a catalog match.
                                    loPackageRow["shelper_update"] = "<img src='/fragments2/content/images/downloadfromcloud.svg' style='width: 22px; height: 22px;' />";
                                    //
                                    string lsSoftwareName = loPackageRow["softwareid"].ToString();
                                    string lsImage = "";
                                    string lsTags = "";
                                    // Without a catalog match the displayed name falls back to the
                                    // softwareid itself, and image and tags become empty; with
                                    // several matches the last one wins.
                                    foreach (DataRow loCatalogRow in loCatalogTable.Select("softwareid='" + loPackageRow["softwareid"].ToString() + "'"))
                                    {
                                        lsSoftwareName = loCatalogRow["softwarename"].ToString();
                                        lsImage = "https://portal.vendor.example/fragments2" + loCatalogRow["image"].ToString();
                                        lsTags = loCatalogRow["tags"].ToString();
                                        try
                                        {
                                            loPackageRow["releasesperyear"] = loCatalogRow["releasesperyear"];
                                        }
                                        catch { }
                                    }
                                    loPackageRow["image"] = lsImage;
                                    loPackageRow["tags"] = lsTags;
                                    loPackageRow["shelper_remotesoftwarename"] = lsSoftwareName;
                                }//sowareid not empty
                                //
                                loPackageRow["shelper_path"] = loPackageRow["maininstallfile"].ToString();
                                // A main install file of fewer than two characters is treated as
                                // missing, and InfPath is used as the row key instead.
                                if (loPackageRow["shelper_path"].ToString().Length < 2)
                                {
                                    writeToLogFile("shelperpath is " + loPackageRow["shelper_path"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                                    loPackageRow["shelper_path"] = loPackageRow["InfPath"].ToString();
                                }
                                //
                                if (loPackageRow["localversion"].ToString().Length < 3)
                                {
                                    //
                                    foreach (string s in loPackageRow["shelper_path"].ToString().Split(Convert.ToChar("\\")))
                                    {
                                        try
                                        {
                                            // Runs only when localversion is shorter than three
                                            // characters. Each backslash-separated part of the
                                            // path is tried as a System.Version, and the last part
                                            // that parses wins: for "C:\Apps\7.4.2\setup.exe" only
                                            // "7.4.2" parses and is passed through
                                            // GetCalculatedVersion. Parts that are not versions
                                            // throw and are skipped.
                                            if (System.Version.Parse(s).ToString() != "")
                                            {
                                                loPackageRow["localversion"] = System.Version.Parse(s).ToString();
                                                loPackageRow["localversion"] = clsString.GetCalculatedVersion(loPackageRow["localversion"].ToString());
                                            }
                                        }
                                        catch { }
                                    }
                                }
                                //
                                if (loPackageRow["localversion"].ToString() == "0.0.0.0")
                                {
                                    loPackageRow["localversion"] = "";
                                }
                                //
                                loPackageRow["localcalculatedversion"] = clsString.GetCalculatedVersionZeroed(loPackageRow["localversion"].ToString());
                                //
                                loPackageRow["ihelper_assignments"] = 0;
                                try
                                {
                                    // A missing or non-numeric assignments value leaves the count
                                    // at 0.
                                    loPackageRow["ihelper_assignments"] = Convert.ToInt32(loPackageRow["assignments"]);
                                }
                                catch { }
                                //
                                //
                                if (loSlotModifyTable.Columns.Count > 0)
                                {
                                    try
                                    {
                                        // For scan rows, overrides are keyed by the install path
                                        // chosen above, so a changed path no longer matches its
                                        // override.
                                        foreach (DataRow aRow in loSlotModifyTable.Select("helperpath='" + loPackageRow["shelper_path"].ToString() + "'"))
                                        {
                                            loPackageRow["modifyaction"] = aRow["parameter"].ToString();

                                            string lsGuid = "";
                                            try
                                            {
                                                // Same guid test as on the Intune path, but here
                                                // notes and the remote name are not pre-set; only a
                                                // catalog hit changes the row's catalog fields.
                                                lsGuid = new Guid(aRow["parameter"].ToString()).ToString();
                                            }
                                            catch { }
                                            if (lsGuid != "")
                                            {
                                                try
                                                {
                                                    foreach (DataRow loCatalogRow in loCatalogTable.Select("softwareid='" + lsGuid + "'"))
                                                    {
                                                        //
                                                        loPackageRow["image"] = "https://portal.vendor.example/fragments2" + loCatalogRow["image"].ToString();
                                                        loPackageRow["tags"] = loCatalogRow["tags"].ToString();
                                                        loPackageRow["shelper_remotesoftwarename"] = loCatalogRow["softwarename"].ToString();
                                                        loPackageRow["softwareid"] = loCatalogRow["softwareid"].ToString();
                                                        try
                                                        {
                                                            loPackageRow["releasesperyear"] = loCatalogRow["releasesperyear"];
                                                        }
                                                        catch { }
                                                        try
                                                        {
                                                            loPackageRow["remoteversion"] = loCatalogRow["releasename"];
                                                        }
                                                        catch { }
                                                        //
                                                        loPackageRow["shelper_update"] = "<img src='/fragments2/content/images/downloadfromcloud.svg' style='width: 22px; height: 22px;' />";
                                                    }
                                                }
                                                catch { }
                                            }
                                        }
                                    }
                                    catch (Exception loError)
                                    {
                                        writeToLogFile(loError.Message, WelraNex.ClueLogLevel._2_INFO);
                                    }
                                }

                                // The last matching update row's parameter wins.
                                if (loUpdateTable.Columns.Count > 0)
                                {
                                    try
                                    {
                                        foreach (DataRow aRow in loUpdateTable.Select("helperpath='" + loPackageRow["shelper_path"].ToString() + "'"))
                                        {
                                            loPackageRow["modifyupdate"] = aRow["parameter"].ToString();
                                        }
                                    }
                                    catch (Exception loError)
                                    {
                                        writeToLogFile(loError.Message, WelraNex.ClueLogLevel._2_INFO);
                                    }
                                }

                            }
                            //
                        }//end of file exists

                    }
                    catch (Exception loError)
                    {
                        // Any failure in the scan branch is logged, and loModifyTable keeps
                        // whatever schema and rows it had reached.
                        writeToLogFile("error: " + loError.Message, WelraNex.ClueLogLevel._2_INFO);
                    }
                }
            }
            writeToLogFile("ok worked " + loModifyTable.Columns.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            //
            if (loModifyTable.Columns.Count==0)
            {
                // Gives the empty result the same columns the later steps read, so they can run
                // without checks. The notes and shelper_image columns are not part of this set.
                loModifyTable.Columns.Add("softwarename", typeof(string));
                loModifyTable.Columns.Add("softwareid", typeof(string));
                loModifyTable.Columns.Add("assignments", typeof(string));
                loModifyTable.Columns.Add("localversion", typeof(string));
                loModifyTable.Columns.Add("remoteversion", typeof(string));
                loModifyTable.Columns.Add("shelper_update", typeof(string));
                loModifyTable.Columns.Add("shelper_remotesoftwarename", typeof(string));
                loModifyTable.Columns.Add("shelper_path", typeof(string));
                loModifyTable.Columns.Add("localcalculatedversion", typeof(string));
                loModifyTable.Columns.Add("ihelper_assignments", typeof(int));
                loModifyTable.Columns.Add("image", typeof(string));
                loModifyTable.Columns.Add("tags", typeof(string));
                loModifyTable.Columns.Add("releasesperyear", typeof(string));
                loModifyTable.Columns.Add("modifyaction", typeof(string));
                loModifyTable.Columns.Add("modifyupdate", typeof(string));
                loModifyTable.Columns.Add("shelper_deployment", typeof(string));
                loModifyTable.Columns.Add("shelper_source", typeof(string));
                loModifyTable.Columns.Add("shelper_status", typeof(string));
                loModifyTable.Columns.Add("shelper_packageimage", typeof(string));
            }


            //
            writeToLogFile("(" + loModifyTable.Rows.Count.ToString() + ")", WelraNex.ClueLogLevel._2_INFO);
            //

            //get from orders
            writeToLogFile("adding planned orders", WelraNex.ClueLogLevel._2_INFO);
            // Planned orders are only added when the scan or Intune step produced at least one
            // row.
            if (loModifyTable.Rows.Count > 0)
            {
                foreach (DataRow dr in loConDB2.GetDataTable("select * from obk_syncorders where client_id='" + quoteSqlValue(lsClientId) + "'", true).Rows)
                {
                    DataRow loTestRow = loModifyTable.NewRow();
                    loTestRow["shelper_source"] = "order";
                    loTestRow["shelper_path"] = dr["order_id"].ToString();
                    // An order row is named "manufacturer product", so it collides with a scan row
                    // only if that row's name has exactly this form.
                    loTestRow["softwarename"] = dr["sManufacturer"].ToString() + " " + dr["sProductName"].ToString();

                    // localversion, localcalculatedversion and remoteversion are all derived from
                    // the same order version, so the local and remote versions are always equal
                    // for orders.
                    loTestRow["localversion"] = clsString.GetCalculatedVersion(dr["sVersion"].ToString());
                    loTestRow["localcalculatedversion"] = clsString.GetCalculatedVersion(loTestRow["localversion"].ToString()); ;
                    loTestRow["remoteversion"] = clsString.GetCalculatedVersion(loTestRow["localversion"].ToString()); ;
                    loTestRow["shelper_packageimage"] = "/fragments2/Content/images/report_black_success.svg";
                    loModifyTable.Rows.Add(loTestRow);
                }
            }
            //
            //now add orders not imported and not from the scan
            DataTable loIgnoreTable=loConDB2.GetDataTable("select * from obk_CustomFieldContent join obk_SyncOrders on obk_SyncOrders.order_id=obk_CustomFieldContent.order_id where customfield_id='44444444-0000-0000-0000-000000000025' and client_id='"+quoteSqlValue(lsClientId)+"'", true);
            // Clone gives the output the same schema but no rows; only the first row per software
            // name is copied into it.
            DataTable loCloneTable = loModifyTable.Clone();
            //
            if (loModifyTable.Rows.Count>0)
            {
                try
                {
                    // Sorted by name, then by calculated version descending, so the first row kept
                    // per name is the one with the highest version string. The column is a string,
                    // so the order is by text and not by version number.
                    foreach (DataRow loTestRow in loModifyTable.Select("", "softwarename, localcalculatedversion desc"))
                    {
                        try
                        {

                            bool bCopyRow = true;
                            //
                            if (loCloneTable.Select("softwarename='"+loTestRow["softwarename"].ToString()+"'").Length!=0)
                            {
                                // A name already in the output drops this row; the name test is
                                // exact and case-sensitive as DataTable.Select compares it.
                                bCopyRow = false;
                            }
                            if (loTestRow["shelper_source"].ToString() != "order")
                            {
                                // Orders are never dropped by the ignore list; other rows are
                                // dropped when their softwareid equals an svalue in the
                                // custom-field content of this client's orders.
                                if (loIgnoreTable.Select("svalue='"+ loTestRow["softwareid"].ToString() + "'").Length!=0)
                                {
                                    bCopyRow = false;
                                }
                            }
                            if (bCopyRow)
                            {
                                DataRow loNewRow = loCloneTable.NewRow();
                                foreach (DataColumn c in loCloneTable.Columns)
                                {
                                    // Both tables share one schema, so every column exists on both
                                    // sides.
                                    loNewRow[c.ColumnName] = loTestRow[c.ColumnName];
                                }
                                loCloneTable.Rows.Add(loNewRow);
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception loError)
                {
                    writeToLogFile("error: " + loError.Message, WelraNex.ClueLogLevel._2_INFO);
                }
            }
            //
            foreach (DataRow loTestRow in loCloneTable.Rows)
            {
                // The transparent image is the default status, kept when no remote version is
                // known.
                loTestRow["shelper_status"] = "<img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' />";
                if (loTestRow["shelper_source"].ToString()=="order")
                {
                    loTestRow["shelper_status"] = "<img src='/fragments2/content/images/accept_blue.svg' style='width: 22px; height: 22px;' />";
                }
                else
                {
                    // Unparsable versions fall back to 0.0.0.0.
                    System.Version loVersionLocal = new System.Version("0.0.0.0");
                    System.Version loVersionRemote = new System.Version("0.0.0.0");
                    //
                    try
                    {
                        loVersionLocal = new System.Version(loTestRow["localcalculatedversion"].ToString());
                    }//
                    catch { }
                    //
                    try
                    {
                        loVersionRemote = new System.Version(loTestRow["remoteversion"].ToString());
                    }
                    catch { }
                    //
                    if (loVersionLocal >= loVersionRemote && loVersionRemote.ToString() != "0.0.0.0")
                    {
                        loTestRow["shelper_status"] = "<img src='/fragments2/content/images/accept_blue.svg' style='width: 22px; height: 22px;' />";
                    }

                    if (loVersionRemote.ToString() != "0.0.0.0")
                    {
                        if (loVersionLocal < loVersionRemote)
                        {
                            loTestRow["shelper_status"] = "<img src='/fragments2/content/images/failed.svg' style='width: 22px; height: 22px;' />";
                        }
                    }
                    //
                    int iAssignment = 0;
                    try
                    {
                        // A null or non-numeric assignments value counts as 0.
                        iAssignment=Convert.ToInt32(loTestRow["assignments"]);
                    }
                    catch { }
                    //
                    if (iAssignment==0)
                    {
                        try
                        {
                            // Zero assignments are replaced by the numeric helper count, which for
                            // scan rows came from the same assignments field and for Intune rows
                            // is 0.
                            loTestRow["assignments"] = loTestRow["ihelper_assignments"];
                        }
                        catch { }
                    }
                }
            }
            //
            DataTable loCVEtable = new DataTable();
            try
            {
                DataSet loDataSet=new DataSet();
                // The CVE list is optional; if the file or its cveitems table is missing, the
                // table keeps zero columns and the CVE step is skipped.
                loDataSet.ReadXml(lsMapPath+ "\\content\\cve.xml");
                loCVEtable = loDataSet.Tables["cveitems"].Copy();
                
            }
            catch { }
            //
            foreach (DataRow loTestRow in loCloneTable.Rows)
            {
                // Only rows marked with the cloud update icon are checked; the urgent icon's file
                // name does not contain "cloud.svg".
                if (loTestRow["shelper_update"].ToString().Contains("cloud.svg") && loCVEtable.Columns.Count>0)
                {
                    // Every CVE entry for the softwareid is checked in turn, and the last entry
                    // whose version is above the installed one sets the link.
                    foreach (DataRow loCVErow in loCVEtable.Select("softwareid='"+ loTestRow["softwareid"].ToString() + "'"))
                    {
                        System.Version loInstalledVersion = new System.Version("0.0.0.0");
                        System.Version loCVEversion = new System.Version("0.0.0.0");
                        //
                        try
                        {
                            loInstalledVersion = new System.Version(loTestRow["localcalculatedversion"].ToString());
                        }//
                        catch { }
                        
                        //
                        try
                        {
                            loCVEversion = new System.Version(loCVErow["maxversioncalc"].ToString());
                        }
                        catch { }
                        //
                        if (loCVEversion>loInstalledVersion)
                        {
                            loTestRow["shelper_update"] = "<a href='" + loCVErow["cve"].ToString() + "' target='_new'><div class='divButton' style='width: 36px;'><img src='/fragments2/content/images/downloadfromcloudurgent.svg' title='"+loCVErow["impactworst"].ToString()+": " + loCVErow["maxversioncalc"].ToString() + "' style='width: 22px; height: 22px;' /></div></a>";
                        }
                    }
                }
            }
            //
            loConDB2.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            // Closes the connection opened at the start.
            loConDB2.Connected = false;
            writeToLogFile("returning clonetable with " + loCloneTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            // The returned table is the de-duplicated, filtered copy and not loModifyTable itself.
            return loCloneTable;
        }

        /// <summary>
        /// Prepares a value for the string-built SQL above: a null becomes an empty string and each
        /// single quote is doubled, so "O'Neil" becomes "O''Neil".
        /// </summary>
        private static string quoteSqlValue(string lsValue)
        {
            return (lsValue ?? "").Replace("'", "''");
        }

    }

}
