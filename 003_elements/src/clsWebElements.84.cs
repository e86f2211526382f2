/*
 * Builds the package-store list for one client and, optionally, one computer. It reads client
 * settings and the device's state from the database, composes one SQL query that selects
 * deployable releases, then adds HTML fragments for icons, status and search to each row. Finally
 * it filters, sorts and caps those rows into the returned table. A single clsDB connection is
 * switched to READ UNCOMMITTED for the reads and back to READ COMMITTED before returning. Device
 * lookups made early are held until each row's install state is computed. Most exceptions are
 * caught and ignored, so the caller gets whatever result table existed at that point.
 */
using System;
using System.Data;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns one row per visible package with display helper columns and a bhelper_intune
        /// flag. If the query stage fails before the result schema is built, it returns a table
        /// with no columns. lsMapPath is the physical site root used for file checks; the image
        /// URLs themselves are site-relative.
        /// </summary>
        public static DataTable packagestoreGetDataPackages(string lsClientId, string lsComputerId, string lsCollectionTitles, bool lbCoreChecked, string lsRole, string lsUserId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Stays a column-less empty table unless execution reaches the schema copy further
            // down, so callers must not assume any column exists.
            DataTable ldtResultFinalFinal = new DataTable();

            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    DataTable nodesTable = ds.Tables[1];
                    DataTable clonedTable = nodesTable.Copy();
                }
                catch
                {
                }

            }

            clsString ex = new clsString();
            // Supplies the computer's traced software, each row's install state, and the icon and
            // text shown for that state.
            clsReport lxReport = new clsReport("packagestoregetdatapackages");



            DataTable dt = new DataTable();
            // Every query in the method runs on this one connection; setting Connected to true
            // opens it, and the timeout value is passed straight to clsDB.
            clsDB ldb = new clsDB("");
            ldb.ConnectionString = lsConnectionString;
            ldb.TimeOut = 1800;
            ldb.Connected = true;

            #region set isolation level
            // Lets the many reads below proceed without waiting on locks, at the cost of possibly
            // seeing uncommitted rows; the level is restored near the end.
            ldb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            #endregion

            DataTable loFirstCloneTable = new DataTable();

            // Client and computer ids are spliced into SQL string literals, so each single quote
            // is doubled, e.g. a'b becomes a''b; null becomes an empty string.
            string lsSafeClientId = (lsClientId ?? "").Replace("'", "''");
            string lsSafeComputerId = (lsComputerId ?? "").Replace("'", "''");

            try
            {
                ldb.GetDataTable("SELECT * FROM [pe_Collection] WHERE [clientid]='" + lsSafeClientId + "'");
            }
            catch
            {
            }
            // Set to true only when the computer has no trc_Computer row while intuneAssigned
            // holds rows; it then narrows the final filter and marks each result row with
            // bhelper_intune.
            bool lbIntuneAssignments = false;
            DataTable intuneFilteredAssignedAndInstalled = new DataTable();
            DataTable intuneAssigned = new DataTable();
            foreach (DataRow ldr in ldb.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + lsSafeClientId + "'").Select("sname='IntuneTenant'"))
            {
                string sTenant = ldr["svalue"].ToString();
            }


            {
                writeToLogFileX("packagestoregetdatapackages userid " + lsUserId, WelraNex.ClueLogLevel._2_INFO);
                writeToLogFileX("packagestoregetdatapackages role " + lsRole, WelraNex.ClueLogLevel._2_INFO);

                // These two values form the image URL for one package type, keyed by the row's
                // UninstallKey.
                string lsInternalClientId = "e2ef5b9c-2757-4399-94b3-9042134c3284";
                string lsWebvolumeURL = "https://webvolume.example/fragments2";
                DataTable ldtGroupsRelation = new DataTable();

                DataTable ldtTaskTable = new DataTable();
                DataTable loStagingTable = new DataTable();
                DataTable loAssignmentTable = new DataTable();
                DataTable ldtReleaseMeta = new DataTable();

                // Defaults used when no computer id is given or the computer is not found: the
                // Windows package filter applies, architecture stays x86 and no OS-family filter
                // is added.
                string lsOSLongTitle = "Windows 10";
                string lsOsFamilyId = "";

                string lsComputerArchitecture = "x86";
                bool lbBillions = false;
                bool lbDrivers = false;
                DataTable ldtOS = ldb.GetDataTable("SELECT * FROM [pe_OS]");

                DataTable ldtLanguages = ldb.GetDataTable("select * from pe_PackageLanguages join pe_language on pe_language.language_id=pe_PackageLanguages.LanguageID");

                writeToLogFileX("packagestoregetdatapackages computerid: " + lsComputerId, WelraNex.ClueLogLevel._2_INFO);
                string lsID = "";
                string lsTime = "";
                string lsDetectionState = "";
                DataTable ldtGeneral = ldb.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsSafeClientId + "'");
                bool HideProfilePackages = false;
                bool lbHideRepairButtons = false;
                // A flag is switched on only by the exact lowercase setting name together with the
                // exact value "true"; any other spelling or value leaves it false.
                foreach (DataRow ldr in ldtGeneral.Rows)
                {
                    if (ldr["sName"].ToString() == "showosinpackagestore" && ldr["sValue"].ToString() == "true")
                    {
                        lbBillions = true;
                    }
                    if (ldr["sName"].ToString() == "showdriversinpackagestore" && ldr["sValue"].ToString() == "true")
                    {
                        lbDrivers = true;
                    }
                    if (ldr["sName"].ToString() == "hideprofilepackages" && ldr["sValue"].ToString() == "true")
                    {
                        HideProfilePackages = true;
                    }
                    if (ldr["sName"].ToString() == "hiderepairbuttons" && ldr["sValue"].ToString() == "true")
                    {
                        lbHideRepairButtons = true;
                    }
                }
                writeToLogFileX("driversenabled: " + lbDrivers.ToString(), WelraNex.ClueLogLevel._2_INFO);
                writeToLogFileX("HideProfilePackages: " + HideProfilePackages.ToString(), WelraNex.ClueLogLevel._2_INFO);

                // All per-device lookups are skipped for an empty computer id, leaving the tables
                // empty and the OS defaults in place.
                if (lsComputerId != "")
                {
                    // Rows named detect<deployid> are read again per package to fill
                    // shelper_detection, and are also passed to the state computation.
                    ldtReleaseMeta = ldb.GetDataTable("select * from trc_ComputerMeta where computerid='" + lsSafeComputerId + "' and [name] LIKE 'detect%'");
                    ldtTaskTable = ldb.GetDataTable("select * from pe_TaskInstallUninstallRepair where computerid='" + lsSafeComputerId + "' order by [CreatedDate] DESC");
                    loAssignmentTable = ldb.GetDataTable("select *, pe_Package.PackageTypeId from pe_Assignment join pe_DeployXML on pe_DeployXML.deployid=pe_Assignment.deployid join pe_Release on pe_Release.releaseid=pe_deployxml.releaseid join pe_Package on pe_Package.packageid=pe_Release.PackageId join pe_Software on pe_Software.softwareid=pe_Package.softwareid join pe_Manufacturer on pe_Manufacturer.manufacturerid=pe_Software.manufacturerid join pe_architecture on pe_architecture.architectureid=pe_package.architectureid where ComputerId='" + lsSafeComputerId + "'");
                    ldtGroupsRelation = ldb.GetDataTable("select * from trc_rawRegistry where ComputerId='" + lsSafeComputerId + "' and name='uninstallstring'");
                    loStagingTable = ldb.GetDataTable("select * from pe_staging join pe_schedule on pe_staging.ComputerId=pe_schedule.host_id where computerid='" + lsSafeComputerId + "' and (select top(1) pe_deployxml.[deployid] from pe_DeployXML join pe_SoftwareGroupContent on pe_SoftwareGroupContent.deploy_id=pe_DeployXML.DeployID join pe_SoftwareGroupRelation on pe_SoftwareGroupRelation.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id where pe_staging.DeployId=pe_DeployXML.DeployID and pe_SoftwareGroupRelation.profile_id=pe_schedule.profile_id) IS NOT NULL ");
                    // Each row overwrites the previous one, so the values come from the last row
                    // returned. lsTime feeds the OS resolution and lsID feeds the state
                    // computation.
                    foreach (DataRow ldr in ldb.GetDataTable("select * from trc_rawWMI where WMIConfigId='3cc5269e-1b65-4c1b-9321-b6b310666cd7' and computerid='" + lsSafeComputerId + "'").Rows)
                    {
                        lsID = ldr["value1"].ToString();
                        lsTime = ldr["name"].ToString();
                    }


                    {
                        string lsJobId = "";
                        // Keeps the id of the last job named registry; if there is none, the next
                        // query filters on an empty jobid.
                        foreach (DataRow ldr in ldb.GetDataTable("select * from cus_trc_Job where name='registry'").Rows)
                        {
                            lsJobId = ldr["id"].ToString();
                        }

                        // Each row overwrites lsDetectionState, so under the DESC ordering the
                        // value kept is the start date of the last row returned.
                        foreach (DataRow ldr in ldb.GetDataTable("select * from trc_jobhistory where computerid='" + lsSafeComputerId + "' AND ([jobid]='" + lsJobId + "') ORDER BY [StartDate] DESC").Rows)
                        {
                            lsDetectionState = ldr["startdate"].ToString();
                        }
                    }

                    {
                        bool lbFoundComputer = false;
                        foreach (DataRow ldr in ldb.GetDataTable("SELECT * FROM trc_Computer where id='" + lsSafeComputerId + "'").Rows)
                        {
                            lbFoundComputer = true;
                            lsComputerArchitecture = "x86";
                            // Architecture is reset to x86 for each computer row and only raised
                            // to x64 when a pe_OS row with this long title has "64" in its short
                            // title.
                            lsOSLongTitle = clsString.GetRealOS(ldr["operatingsystem"].ToString(), lsTime, ldr["architecture"].ToString(), ldr["ExactOS"].ToString(), ldtOS);
                            {
                                // The last matching pe_OS row decides lsOsFamilyId; any single
                                // matching title containing "64" is enough for x64.
                                foreach (DataRow ldrOS in ldtOS.Select("oslongtitle='" + lsOSLongTitle + "'"))
                                {
                                    if (ldrOS["ostitle"].ToString().Contains("64"))
                                    {
                                        lsComputerArchitecture = "x64";
                                    }
                                    lsOsFamilyId = ldrOS["osfamily_id"].ToString();
                                }
                            }
                        }
                        if (!lbFoundComputer && intuneAssigned.Rows.Count > 0)
                        {
                            writeToLogFile("found apps for this device", WelraNex.ClueLogLevel._2_INFO);
                            lbIntuneAssignments = true;
                        }
                        // Schedule rows are read after the computer row, so an OS found through
                        // the schedule replaces the OS family set above. Architecture can only be
                        // raised to x64 here, never lowered. A failing row is ignored.
                        foreach (DataRow ldrS in ldb.GetDataTable("SELECT * FROM pe_schedule where host_id='" + lsSafeComputerId + "'").Rows)
                        {
                            try
                            {
                                foreach (DataRow ldrOS in ldtOS.Select("os_id='" + ldrS["os_id"].ToString() + "'"))
                                {
                                    lsOsFamilyId = ldrOS["osfamily_id"].ToString();
                                    if (ldrOS["ostitle"].ToString().Contains("64"))
                                    {
                                        lsComputerArchitecture = "x64";
                                    }
                                }
                            }
                            catch
                            {

                            }
                        }

                    }
                }

                #region evaluate db query
                string lsDeviceProfileId = "";
                string lsDeployXMLWhere = "";

                // By default a release must carry one specific status in its collection; when a
                // user id is given a second status is also accepted.
                lsDeployXMLWhere = "([pe_deployxmlrelease].[statusid]='e87d986b-7c9b-4a2e-8bb9-ba7e5ea33845') ";

                try
                {
                    if (lsUserId != "")
                    {
                        lsDeployXMLWhere = "([pe_deployxmlrelease].[statusid]='a236799e-30b4-4de8-81a3-d0dcb50ece24' OR [pe_deployxmlrelease].[statusid]='e87d986b-7c9b-4a2e-8bb9-ba7e5ea33845') ";
                    }

                    if (lsComputerId != "")
                    {
                        // Only the first joined row's profile is used; with no schedule or profile
                        // the id stays empty and no core column is computed.
                        var lsOsDeviceProfileIdTable = ldb.GetDataTable("SELECT * FROM [trc_computer] JOIN [pe_Schedule] ON [trc_computer].[id]=[pe_Schedule].[host_id] JOIN [pe_profile] ON [pe_profile].[profile_id]=[pe_schedule].[profile_id] LEFT OUTER JOIN pe_os on pe_schedule.os_id=pe_os.os_id LEFT OUTER JOIN pe_osfamily on pe_osfamily.osfamily_id=pe_os.osfamily_id WHERE [trc_Computer].[id]='" + lsSafeComputerId + "'");
                        if (lsOsDeviceProfileIdTable.Rows.Count > 0)
                        {
                            lsDeviceProfileId = lsOsDeviceProfileIdTable.Rows[0]["profile_id"].ToString();
                        }
                    }
                    writeToLogFileX("packagestoregetdatapackages profileid: " + lsDeviceProfileId, WelraNex.ClueLogLevel._2_INFO);

                    
                    // Base column list; bIsCore and groupstatusid are appended below so the result
                    // always has both columns, whichever branch runs.
                    string lsQuery = "select [pe_release].[releaseid], [releasecomment], [pe_software].[manufacturerid], [pe_package].[packageid], [pe_software].[softwareid], [deployid], [product], [version], [ManufacturerTitle], [SoftwareTypeTitle], [PackageComment], [Size], [pe_package].[packagetypeid], [pe_packagetype].[Description] [packagetypetitle], [ReleaseName], [pe_Package].[ArchitectureId], [UninstallKey], ";
                    if (lsDeviceProfileId.ToString() != "")
                    {
                        // bIsCore holds a software-group-content id when the deploy belongs to a
                        // software group tied to the device's profile, otherwise NULL; later, a
                        // non-empty value marks the row as core (greyed, ordered last, hideable).
                        lsQuery += "(select TOP(1) [softwaregroupcontent_id] from pe_SoftwareGroupContent join pe_SoftwareGroupRelation on pe_SoftwareGroupRelation.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id where pe_SoftwareGroupContent.deploy_id=pe_DeployXML.DeployID and pe_SoftwareGroupRelation.profile_id='" + lsDeviceProfileId + "') [bIsCore], ";
                        lsQuery += "'' [groupstatusid] ";
                    }
                    else
                    {
                        lsQuery += "'' [bIsCore], ";
                        lsQuery += "'' [groupstatusid] ";
                    }
                    
                    lsQuery += "from [pe_software] ";
                    lsQuery += "left outer join [pe_softwaretype] on [pe_software].[softwaretypeid]=[pe_softwaretype].[softwaretypeid] ";
                    lsQuery += "join [pe_manufacturer] on [pe_manufacturer].[manufacturerid]=[pe_software].[Manufacturerid] ";
                    lsQuery += "join [pe_Package] on pe_Package.SoftwareID=pe_Software.SoftwareID ";
                    lsQuery += "join [pe_packagetype] on pe_package.packagetypeid = pe_packagetype.packagetypeid ";
                    lsQuery += "join [pe_Release] on pe_Release.PackageID=pe_Package.PackageID ";
                    lsQuery += "join [pe_deployxml] on [pe_deployxml].[releaseid]=[pe_release].[releaseid] ";
                    lsQuery += "left outer join [pe_ProductivePackage] ON [pe_ProductivePackage].[Id]=[pe_Release].[ReleaseID] ";
                    lsQuery += "where ";

                    // Every clause ends in AND; the trailing AND is cut off after the last clause.
                    lsQuery += "[pe_software].[client_id]='" + lsSafeClientId + "' AND ";

                    // A macOS device sees only one package type. Any other OS title sees the six
                    // listed Windows types, plus one more type each when the OS and driver
                    // settings are on.
                    if (lsOSLongTitle.ToLower() == "macos")
                    {
                        var lsMacOsPackageFilter = "[pe_package].[packagetypeid]='801a3add-beef-45bb-a281-250ab39c5d51' ";

                        lsQuery += "(" + lsMacOsPackageFilter + ") AND ";
                    }
                    else
                    {
                        String lsWindowsPackageFilter = "[pe_package].[packagetypeid]='97054a19-a3b6-4213-9a30-ad50d7270344' OR [pe_package].[packagetypeid]='551c4c56-805a-47df-9d8f-50f7dfbcd513'  OR [pe_package].[packagetypeid]='626ab26b-d7ce-4c53-8447-f8fa69273693' OR [pe_package].[packagetypeid]='074f1e15-eb41-4994-8f78-70e7e0578a2b' OR [pe_package].[packagetypeid]='f20b2729-dd60-43c5-bf37-3e91e50c89c8' OR [pe_package].[packagetypeid]='97caaa76-76fa-43c6-ab50-94655e4f0219' ";

                        if (lbBillions)
                        {
                            lsWindowsPackageFilter += "OR [pe_package].[packagetypeid]='9ec362a5-e60c-44b0-a9cc-bf70ea84ba30' ";
                        }
                        if (lbDrivers)
                        {
                            lsWindowsPackageFilter += "OR [pe_package].[packagetypeid]='01463bf3-2e83-4951-9048-7a6e0885394c' ";
                        }
                        lsQuery += "(" + lsWindowsPackageFilter + ") AND ";
                    }

                    // Release, package and deploy must all be undeleted.
                    lsQuery += "[pe_release].[deleted]=0 AND [pe_package].[deleted]=0 AND [pe_deployxml].[deleted]=0 AND ";

                    if (lsOsFamilyId != "")
                    {
                        // Restricts to deploys released into the OS-family collection whose title
                        // equals the family id. Only the first matching collection is used because
                        // of the break; with none, no OS filter is added.
                        foreach (DataRow ldr in ldb.GetDataTable("SELECT * FROM pe_Collection WHERE CollectionTypeId='94990544-77EB-4E29-8593-E2B0F0F240C4' AND [CollectionTitle]='" + lsOsFamilyId + "' AND [ClientId]='" + lsSafeClientId + "'").Rows)
                        {
                            lsQuery += " (SELECT TOP(1) [tableid] [myosfamilyid] FROM pe_deployxmlrelease WHERE [pe_deployxmlrelease].[deployid]=[pe_deployxml].[deployid] AND [pe_deployxmlrelease].[collectionid]='" + ldr["collectionid"].ToString() + "') IS NOT NULL AND ";
                            break;
                        }

                    }

                    // A deploy qualifies only if at least one release row exists in a collection
                    // of this type with an accepted status.
                    lsQuery += "(SELECT TOP(1) [tableid] from [pe_deployxmlrelease] join pe_Collection on pe_Collection.collectionid=pe_deployxmlrelease.collectionid where collectiontypeid='AF62C891-F5B4-46A4-A6C7-B8D73458CBC0' AND [pe_deployxmlrelease].[deployid]=[pe_deployxml].[deployid] AND (" + lsDeployXMLWhere + " )) IS NOT NULL AND ";
                    // Removes the trailing "AND " (four characters), e.g. "... IS NOT NULL AND "
                    // becomes "... IS NOT NULL " before the ORDER BY is appended.
                    lsQuery = lsQuery.Substring(0, lsQuery.Length - 4);

                    // This SQL ordering is later replaced by the in-memory sort on shelper_order
                    // and shelper_software.
                    lsQuery += "order by ManufacturerTitle asc, Product asc, Version asc";
                    writeToLogFileX("rebind starting query: " + lsQuery, WelraNex.ClueLogLevel._2_INFO);

                    #endregion



                    // Clone copies only the schema; rows are copied column by column so a filter
                    // can be applied per row.
                    loFirstCloneTable = ldb.GetDataTable(lsQuery);
                    DataTable ldtClone = loFirstCloneTable.Clone();
                    foreach (DataRow ldr in loFirstCloneTable.Rows)
                    {
                        DataRow ldrR = ldtClone.NewRow();

                        foreach (DataColumn ldc in loFirstCloneTable.Columns)
                        {
                            ldrR[ldc.ColumnName] = ldr[ldc.ColumnName];
                        }
                        bool lbOK = true;
                        // Rows with an empty size are dropped, except for the one package type
                        // compared here case-insensitively.
                        if (ldr["size"].ToString() == "" && ldr["packagetypeid"].ToString().ToUpper() != "97CAAA76-76FA-43C6-AB50-94655E4F0219")
                        {
                            lbOK = false;
                        }

                        if (lbOK)
                        {
                            ldtClone.Rows.Add(ldrR);
                        }
                    }

                    writeToLogFileX("loFirstCloneTable" + ldtClone.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
                    // Guarded by the count check because Rows[0] needs at least one row.
                    if (ldtClone.Rows.Count > 0)
                    {
                        writeToLogFileX(ldtClone.Rows[0]["product"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                    }



                    #region manual software
                    {
                        if (lsComputerId != "")
                        {
                            // Traced software whose value column is 'manual' is mapped onto the
                            // same columns as query rows, using fixed ids and a fixed package
                            // type.
                            foreach (DataRow ldr in lxReport.GetTracesSoftwareForPC(lsComputerId, ldb.ConnectionString, lsMapPath, lsApplicationPath).Select("[value]='manual'"))
                            {
                                try
                                {
                                    DataRow ldrNewR = ldtClone.NewRow();
                                    ldrNewR["releaseid"] = "11111111-1111-1111-1111-111111111111";
                                    ldrNewR["manufacturerid"] = "11111111-1111-1111-1111-111111111111";
                                    ldrNewR["packageid"] = "11111111-1111-1111-1111-111111111111";
                                    ldrNewR["softwareid"] = "11111111-1111-1111-1111-111111111111";
                                    ldrNewR["deployid"] = "11111111-1111-1111-1111-111111111111";
                                    string lsProduct = ldr["name"].ToString();
                                    try
                                    {
                                        // Caps the product name at 49 characters; a shorter name
                                        // makes Substring throw, and the catch keeps the full
                                        // name.
                                        lsProduct = lsProduct.Substring(0, 49);
                                    }
                                    catch
                                    {
                                    }

                                    ldrNewR["packagetypeid"] = "074F1E15-EB41-4994-8F78-70E7E0578A2B";
                                    ldrNewR["packagetypetitle"] = "Manual";
                                    ldrNewR["product"] = lsProduct;
                                    ldrNewR["architectureid"] = "CB0CDBC3-C691-4374-B221-729C90461821";
                                    ldrNewR["ManufacturerTitle"] = ldr["ManufacturerTitle"].ToString();
                                    ldrNewR["ReleaseName"] = ldr["ReleaseName"].ToString();
                                    ldrNewR["PackageComment"] = "";
                                    ldrNewR["Version"] = "";
                                    ldrNewR["Size"] = 0;
                                    ldrNewR["groupstatusid"] = "";
                                }
                                catch (Exception ex1)
                                {
                                    // A missing column in the traced data lands here; the message
                                    // is logged and processing continues with the next entry.
                                    writeToLogFile(ex1.Message, WelraNex.ClueLogLevel._2_INFO);
                                }
                            }
                        }
                    }
                    #endregion



                    // Helper columns filled per row below; all but the screenshot count hold
                    // strings, mostly HTML fragments, and they are carried into the result table.
                    ldtClone.Columns.Add("packagetag", typeof(string));
                    ldtClone.Columns.Add("shelper_searchtag", typeof(string));
                    ldtClone.Columns.Add("shelper_dialog", typeof(string));
                    ldtClone.Columns.Add("shelperimage_button", typeof(string));
                    ldtClone.Columns.Add("shelper_error", typeof(string));
                    ldtClone.Columns.Add("shelper_language", typeof(string));
                    ldtClone.Columns.Add("shelper_software", typeof(string));
                    ldtClone.Columns.Add("shelper_image", typeof(string));
                    ldtClone.Columns.Add("shelper_packagetype", typeof(string));
                    ldtClone.Columns.Add("shelper_status", typeof(string));
                    ldtClone.Columns.Add("ihelper_screenshotcount", typeof(int));
                    ldtClone.Columns.Add("shelper_data", typeof(string));
                    ldtClone.Columns.Add("shelper_greybackground", typeof(string));
                    ldtClone.Columns.Add("shelper_order", typeof(string));
                    ldtClone.Columns.Add("shelper_softwarestate", typeof(string));
                    ldtClone.Columns.Add("shelper_update", typeof(string));
                    ldtClone.Columns.Add("shelper_license", typeof(string));
                    ldtClone.Columns.Add("shelper_detection", typeof(string));
                    ldtClone.Columns.Add("shelper_hiderepairbuttons", typeof(string));
                    writeToLogFileX("getting licenses ", WelraNex.ClueLogLevel._2_INFO);
                    writeToLogFileX("tasktable has " + ldtTaskTable.Rows.Count, WelraNex.ClueLogLevel._2_INFO);
                    {
                        foreach (DataRow ldr in ldtClone.Rows)
                        {
                            // A hyphen-free GUID gives each row unique ids for its busy, status
                            // and hidden spans.
                            string lsBusyId = Guid.NewGuid().ToString().Replace("-", "");
                            ldr["shelper_softwarestate"] = "";
                            // Stored as the lowercase text "true" or "false".
                            ldr["shelper_hiderepairbuttons"] = lbHideRepairButtons.ToString().ToLower();
                            try
                            {
                                // If the state computation throws, the state stays empty. An empty
                                // state later triggers the assignment check that can hide the row.
                                ldr["shelper_softwarestate"] = lxReport.getSoftwareStateY(ldr["deployid"].ToString(), lsComputerId, ldr["biscore"].ToString(), ldr["UninstallKey"].ToString(), lsID, lsDetectionState, loAssignmentTable, loStagingTable, ldtTaskTable, ldtGroupsRelation, ldtReleaseMeta);
                            }
                            catch
                            {
                            }
                            string lsSoftwareState = ldr["shelper_softwarestate"].ToString();
                            string lsGreyBackground = "";
                            // Sort key: b = installed or failed, c = in progress (spinner), d =
                            // done (check), g = default, x = core. Later assignments win; e.g. an
                            // installed core row with a check icon goes b, then x, then d.
                            string lsFirstCharOrder = "g";

                            if (lsComputerId != "")
                            {
                                // The last matching detection entry wins; without one the column
                                // stays null.
                                foreach (DataRow ldrR in ldtReleaseMeta.Select("name='detect" + ldr["deployid"].ToString() + "'"))
                                {
                                    ldr["shelper_detection"] = ldrR["value"].ToString();
                                }
                                // Only device rows can be greyed by state; both installed* and
                                // notinstallfailed* states count.
                                if (lsSoftwareState.StartsWith("installed") || lsSoftwareState.StartsWith("notinstallfailed"))
                                {
                                    lsGreyBackground = "greyBackground";
                                    lsFirstCharOrder = "b";
                                }
                            }
                            ldr["ihelper_screenshotcount"] = 0;
                            // Attribute text inserted into the row's markup so client code can
                            // read the deploy id.
                            ldr["shelper_data"] = " data-deployId=\"" + ldr["deployid"].ToString() + "\" ";

                            // Rows carrying the fixed release id from the manual block get a
                            // transparent image and a grey background.
                            if (ldr["releaseid"].ToString() == "11111111-1111-1111-1111-111111111111")
                            {
                                lsGreyBackground = "greyBackground";
                                ldr["shelper_image"] = "<img src=\"/fragments2/content/images/transparent.png\" alt=\"\" />";
                            }
                            else if (ldr["biscore"].ToString() == "")
                            {
                                // Uses the release's own 256-pixel PNG only if it exists on disk
                                // under the client's package folder; otherwise the generic
                                // package-type SVG is used.
                                if (File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + ldr["ReleaseId"].ToString() + "_256.png"))
                                {
                                    ldr["shelper_image"] = "<img src=\"/fragments2/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + ldr["ReleaseId"].ToString() + "_256.png\" alt=\"\" style='width: 56px; height: 56px;' />";
                                }
                                else
                                {
                                    ldr["shelper_image"] = "<img src=\"/fragments2/content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg\" alt=\"\" style='width: 56px; height: 56px;' />";
                                }
                            }
                            else
                            {
                                // Core rows are greyed, their image is rendered in grayscale, and
                                // they sort last with key x unless a state icon later changes the
                                // key.
                                lsGreyBackground = "greyBackground";
                                if (File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + ldr["ReleaseId"].ToString() + "_256.png"))
                                {
                                    ldr["shelper_image"] = "<img src=\"/fragments2/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + ldr["ReleaseId"].ToString() + "_256.png\" alt=\"\" style=\"filter: gray; -webkit-filter: grayscale(1); filter: grayscale(1);width: 56px; height: 56px;\" />";
                                }
                                else
                                {
                                    ldr["shelper_image"] = "<img src=\"/fragments2/content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg\" alt=\"\" style=\"filter: gray; -webkit-filter: grayscale(1); filter: grayscale(1); width: 56px; height: 56px;\" />";
                                }
                                lsFirstCharOrder = "x";
                            }


                            // Runs after the image choice above, so this package type always shows
                            // windows.svg, replacing any grayscale core image.
                            if (ldr["packagetypeid"].ToString().ToUpper() == "9EC362A5-E60C-44B0-A9CC-BF70EA84BA30")
                            {
                                ldr["shelper_image"] = "<img src=\"/fragments2/content/images/windows.svg\" alt=\"\" style='width: 56px; height: 56px;' />";
                            }


                            // These two package types get a 16-pixel badge placed over the
                            // bottom-left corner of the main image.
                            if (ldr["packagetypeid"].ToString().ToLower() == "f20b2729-dd60-43c5-bf37-3e91e50c89c8")
                            {
                                ldr["shelper_packagetype"] = "<img src=\"/fragments2/content/images/packagetypef20b2729-dd60-43c5-bf37-3e91e50c89c8_16.png\" alt=\"\" style=\"top: 48px; left: 2px; width: 16px; height: 16px; position: absolute; background-color: #fff;\" />";
                            }


                            if (ldr["packagetypeid"].ToString().ToLower() == "626ab26b-d7ce-4c53-8447-f8fa69273693")
                            {
                                ldr["shelper_packagetype"] = "<img src=\"/fragments2/content/images/packagetype626ab26b-d7ce-4c53-8447-f8fa69273693_16.png\" alt=\"\" style=\"top: 48px; left: 2px; width: 16px; height: 16px; position: absolute; background-color: #fff;\" />";
                            }

                            // This package type takes its image from the external volume URL keyed
                            // by UninstallKey, replacing any image chosen earlier.
                            if (ldr["packagetypeid"].ToString().ToLower() == "97caaa76-76fa-43c6-ab50-94655e4f0219")
                            {
                                ldr["shelper_image"] = "<img src=\"" + lsWebvolumeURL + "/FentatiaData/clients/" + lsInternalClientId + "/solution/" + ldr["Uninstallkey"].ToString() + "_256.png\" alt=\"\" style='width: 56px; height: 56px;' />";
                            }

                            // Written here, before the icon checks below adjust lsGreyBackground.
                            ldr["shelper_greybackground"] = lsGreyBackground;

                            {
                                string lsExactSoftwareState = "";
                                string lsIcon = "";

                                if (lsSoftwareState != "")
                                {
                                    lsExactSoftwareState = lsSoftwareState;
                                }
                                lsIcon = lxReport.getSoftwareStateVisibleImage(lsExactSoftwareState);
                                // The check test runs after the spinner test, so an icon
                                // containing both ends with key d.
                                if (lsIcon.Contains("spinner"))
                                {
                                    lsFirstCharOrder = "c";
                                    lsGreyBackground = "greyBackground";
                                }

                                if (lsIcon.Contains("check"))
                                {
                                    lsFirstCharOrder = "d";
                                    lsGreyBackground = "greyBackground";
                                }
                                // Converts the raw state into display text; the raw state is kept
                                // separately in the hidden span.
                                lsExactSoftwareState = lxReport.getSoftwareStateVisibleText(lsExactSoftwareState);


                                {
                                    string lsLanguages = "";
                                    // Abbreviations of all languages linked to the package are
                                    // joined with spaces, e.g. "DE FR".
                                    if (ldtLanguages.Rows.Count > 0)
                                    {
                                        foreach (DataRow ldrL in ldtLanguages.Select("packageid='" + ldr["PackageId"].ToString() + "'"))
                                        {
                                            lsLanguages += " " + ldrL["abbreviation"].ToString();
                                        }
                                        lsLanguages = lsLanguages.Trim();
                                    }

                                    // English alone is not shown, and any list longer than one
                                    // two-letter code is cleared. So "DE" is kept, while "DE FR"
                                    // (5 characters) becomes empty.
                                    if (lsLanguages == "EN")
                                    {
                                        lsLanguages = "";
                                    }


                                    if (lsLanguages.Length > 2)
                                    {
                                        lsLanguages = "";
                                    }
                                    // The busy, status and hidden spans share lsBusyId, so client
                                    // code can update icon and text and read the raw state of one
                                    // row.
                                    ldr["shelper_status"] = "<span id=\"spanbusy_" + lsBusyId + "\" class=\"spanbusy\">";
                                    ldr["shelper_status"] += lsIcon;
                                    ldr["shelper_status"] += "</span>";


                                    ldr["shelper_status"] += "<span id=\"spanstatus_" + lsBusyId + "\" class=\"spanstatus\">" + lsExactSoftwareState + "</span>";

                                    ldr["shelper_status"] += "<span style=\"display: none;\" id=\"spanhidden_" + lsBusyId + "\" class=\"spanhidden\">" + lsSoftwareState + "</span>";


                                    // Hidden JSON-like text matched against the search box, built
                                    // from manufacturer and product.
                                    ldr["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">{ \"MainContent_txtSearch\":\"" + ldr["ManufacturerTitle"].ToString() + " " + ldr["Product"].ToString() + "\"}</div>";
                                    {
                                        // Only the one architecture id checked here yields x64 in
                                        // the displayed name; every other id, including the manual
                                        // rows' id, shows x86.
                                        string lsComputerArchitectureFinalFinal = "x86";
                                        if (ldr["architectureid"].ToString().ToUpper() == "303678C9-C5F9-4221-9077-34F5C1F7DF86")
                                        {
                                            lsComputerArchitectureFinalFinal = "x64";
                                        }

                                        ldr["shelper_software"] = ex.GetSoftwareName(ldr["ManufacturerTitle"].ToString(), ldr["Product"].ToString(), ldr["Version"].ToString(), ldr["ReleaseName"].ToString(), lsComputerArchitectureFinalFinal, lsLanguages, ldr["packagetypeid"].ToString(), false, "");
                                        ldr["shelper_order"] = lsFirstCharOrder;
                                    }
                                }
                            }
                        }
                    }
                    // Marks all edits as committed so the rows are in the Unchanged state before
                    // they are sorted and copied.
                    ldtClone.AcceptChanges();
                    // Rows[0] needs at least one row; with none, the exception goes to the outer
                    // catch and the result remains the column-less table.
                    writeToLogFileX("firstclone: " + ldtClone.Rows[0]["shelper_software"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                    writeToLogFileX("firstclone: " + ldtClone.Rows.Count, WelraNex.ClueLogLevel._2_INFO);

                    // Schema only, plus bhelper_intune; rows are added below after filtering.
                    ldtResultFinalFinal = ldtClone.Clone();
                    ldtResultFinalFinal.Columns.Add("bhelper_intune", typeof(bool));
                    int lrows = 0;
                    {


                        // Every release assignment of this client's software in the collection
                        // type also used by the main query, matched below by deploy id and
                        // collection title.
                        DataTable loIntuneAssignmentTable = ldb.GetDataTable("select * from pe_DeployXMLRelease join pe_Collection on pe_Collection.CollectionID=pe_DeployXMLRelease.CollectionID join pe_DeployXML on pe_deployxml.DeployID=pe_DeployXMLRelease.DeployID join pe_Release on pe_Release.ReleaseID=pe_deployxml.ReleaseID join pe_Package on pe_Package.PackageID=pe_Release.PackageID join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID where collectiontypeid='AF62C891-F5B4-46A4-A6C7-B8D73458CBC0' and pe_Software.client_id='" + lsSafeClientId + "'");






                        // Group memberships of all the client's computers; only this computer's
                        // rows are consulted per package.
                        DataTable ldtGR1 = ldb.GetDataTable("select * from cus_trc_GroupsRelation join trc_Computer on trc_Computer.Id=cus_trc_GroupsRelation.computer_id where ClientId='" + lsSafeClientId + "'");

                        writeToLogFileX("lbCoreChecked " + lbCoreChecked.ToString(), WelraNex.ClueLogLevel._2_INFO);
                        // Core rows can be hidden only when hideprofilepackages is on and the
                        // caller passed lbCoreChecked as false.
                        if (!HideProfilePackages)
                        {
                            lbCoreChecked = true;
                        }


                        // An empty filter selects every row, sorted by the order key and then the
                        // software name.
                        foreach (DataRow ldr in ldtClone.Select("", "shelper_order ASC, shelper_software ASC"))
                        {
                            bool lbShowWrite = true; // Core or non core fragments

                            // A non-empty bIsCore marks the row as core, and core rows are left
                            // out when core display is off.
                            if (!lbCoreChecked && ldr["biscore"].ToString() != "")
                            {
                                lbShowWrite = false;
                            }

                            // A row with no state is shown only if its deploy is assigned to the
                            // collection titled "(all)", or to a collection whose title equals one
                            // of this computer's group ids. An exception keeps whatever visibility
                            // was set before it.
                            if (ldr["shelper_softwarestate"].ToString() == "")
                            {
                                try
                                {
                                    if (loIntuneAssignmentTable.Select("deployid='" + ldr["deployid"].ToString() + "' and [collectiontitle]='(all)'").Length == 0)

                                    {
                                        lbShowWrite = false;
                                        foreach (var ldrGR in ldtGR1.Select("computer_id='" + lsSafeComputerId + "'"))
                                        {
                                            foreach (var ldrOnlyCoreFrag in loIntuneAssignmentTable.Select("collectiontitle='" + ldrGR["group_id"].ToString() + "'"))
                                            {
                                                lbShowWrite = true;
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }

                            if (lbShowWrite)
                            {
                                // In Intune mode, a row stays visible only when the filtered
                                // Intune table has a row whose notes equal its deploy id. If the
                                // deploy is also assigned, the state is forced to
                                // installedsuccess.
                                if ( lbIntuneAssignments)
                                {
                                    lbShowWrite = false;
                                    try
                                    {
                                        foreach (var ldrTX in intuneFilteredAssignedAndInstalled.Select("notes='" + ldr["deployid"].ToString() + "'"))

                                        {
                                            lbShowWrite = true;
                                            foreach (var ldrXT in intuneAssigned.Select("deployid='" + ldr["deployid"].ToString() + "'"))

                                            {
                                                ldr["shelper_softwarestate"] = "installedsuccess";
                                            }
                                        }
                                    }
                                    catch (Exception ex1)
                                    {
                                        writeToLogFile("errorpack: " + ex1.Message, WelraNex.ClueLogLevel._2_INFO);
                                    }
                                }
                            }

                            if (lbShowWrite)
                            {
                                // Copies every helper and query column by name; bhelper_intune
                                // repeats the method-wide Intune flag.
                                DataRow ldrN = ldtResultFinalFinal.NewRow();
                                ldrN["bhelper_intune"] = false;
                                if (lbIntuneAssignments)
                                {
                                    ldrN["bhelper_intune"] = true;
                                }

                                foreach (DataColumn ldc in ldtClone.Columns)
                                {
                                    ldrN[ldc.ColumnName] = ldr[ldc.ColumnName];
                                }
                                ldtResultFinalFinal.Rows.Add(ldrN);
                                lrows += 1;
                                // The check follows the increment, so at most 251 rows are
                                // returned: the 251st row makes lrows 251 and stops the loop.
                                if (lrows > 250)
                                {
                                    break;
                                }
                            }
                        }
                        try
                        {
                            // Wrapped because an empty result has no row 0.
                            writeToLogFileX("final: " + ldtResultFinalFinal.Rows[0]["shelper_software"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }

                {
                    #region set isolation level
                    // Placed after the catch, so the isolation level is restored even when the
                    // query stage failed.
                    ldb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
                    #endregion
                    // Disconnects, then drops the references to the helpers.
                    ldb.Connected = false;

                    ldb = null;
                    ex = null;
                    lxReport = null;

                    writeToLogFileX(lsComputerArchitecture, WelraNex.ClueLogLevel._2_INFO);
                    writeToLogFileX("second clone table: " + ldtResultFinalFinal.Rows.Count, WelraNex.ClueLogLevel._2_INFO);

                    // Returns the filtered rows, or the column-less table if the query stage
                    // failed before the result schema was built.
                    return ldtResultFinalFinal;

                }
            }

        }
    }
}
