/*
 * Builds one status table for a single client's software families, which a page can show directly.
 * It first loads its inputs: a detection XML file, winget and store tables from helper methods,
 * the package tester and CVE XML files, several database queries, and a scan of the client's msix
 * folder for the newest file version per software id and architecture. It then walks every family
 * row and fills the added shelper_ columns. These hold HTML icon cells for each packaging target,
 * the newest public version and its date, a status letter, a link and a priority. The icons are
 * chosen by repeatedly rewriting the same cells, so the order of the steps decides the final
 * result. A last pass attaches CVE results from the local release names. Almost every step sits in
 * an empty catch, so a failing input leaves the affected value at its default instead of stopping
 * the method.
 */
using System;
using System.Data;
using System.IO;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns the family table for lsClientId with the shelper_ columns added, one row per
        /// family, sorted by manufacturer and product. lbFast true skips loading store data and the
        /// CVE file. Because the CVE table then stays empty, the CVE pass at the end changes
        /// nothing. An empty lsClientId also skips store data, and its SQL filters match only
        /// families stored with an empty client id.
        /// </summary>
        public static DataTable solutionGetDataItemsNext(bool lbFast, string lsClientId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {

            // One connection serves every query below. It is opened here and only closed just
            // before the return, so each GetDataTable call in between needs Connected to be true.
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            writeToLogFileX("solutionGetDataItemsNext " + lsClientId, ClueLogLevel._2_INFO);

            // Sets the isolation level for this session, so the later reads do not wait on locks
            // held by other writers and may see uncommitted rows.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            DataTable loDetectionTable = new DataTable();

            try
            {
                // When the file is missing, the DataSet gets no tables, Tables["familymeta"]
                // returns null and Copy throws. The catch then leaves loDetectionTable as an empty
                // table.
                writeToLogFileX("reading from " + lsMapPath + @"\App_Temp\detection.xml", ClueLogLevel._2_INFO);
                DataSet loDetectionTableDS = new DataSet();
                if (System.IO.File.Exists(lsMapPath + @"\App_Temp\detection.xml"))
                {
              
                    loDetectionTableDS.ReadXml(lsMapPath + @"\App_Temp\detection.xml");
                }
                loDetectionTable = loDetectionTableDS.Tables["familymeta"].Copy();

            }
            catch
            {
            }

            writeToLogFileX("solutionGetDataItemsNext winget ", ClueLogLevel._2_INFO);
            // The detection table is passed by ref, so the helper can read, change or replace the
            // instance that the store helper receives next.
            DataTable loWingetTable = solutionGetDataWingetFile(lsMapPath, ref loDetectionTable, false);
            writeToLogFileX("solutionGetDataItemsNext msstore ", ClueLogLevel._2_INFO);
            DataTable loMSStoreTable = new DataTable();
            // Store data is loaded only for a non-empty client id outside fast mode. Otherwise
            // loMSStoreTable stays an empty table with no columns, and the Select on it later
            // throws inside its own catch.
            if (lsClientId!="" && lbFast==false)
                loMSStoreTable = solutionGetDataMSStoreFile(lsMapPath, ref loDetectionTable);

            writeToLogFileX("loPackageTesterTable " + lsClientId, ClueLogLevel._2_INFO);
            DataTable loPackageTesterTable;
            try
            {
                DataSet loPackageTester = new DataSet();
                // Only the first table of the file is used. A missing or unreadable file leaves an
                // empty table, and the tester step further down is then skipped for every family.
                loPackageTester.ReadXml(lsMapPath + @"\content\packagetester.xml");
                loPackageTesterTable = loPackageTester.Tables[0];
            }
            catch
            {
                loPackageTesterTable = new DataTable();
            }

            writeToLogFileX("loCVETable " + lsClientId, ClueLogLevel._2_INFO);
            DataTable loCVETable = new DataTable();

            // In fast mode loCVETable keeps zero rows, and the row count check in the CVE pass
            // relies on that.
            if (lbFast==false)
            {
                try
                {
                    DataSet loCVE = new DataSet();
                    loCVE.ReadXml(lsMapPath + @"\content\cve.xml");
               
                    loCVETable = loCVE.Tables[0];
                }
                catch
                {
                    loCVETable = new DataTable();
                }
            }
            writeToLogFileX("solutionGetDataItemsNext init done", ClueLogLevel._2_INFO);
            // Doubling single quotes keeps the client id inside its SQL string literal. The same
            // escaped value is reused in every query built below.
            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");
            string lsSQL = "";
            lsSQL = "";


            // Each subquery turns one named sol_family_meta value into a column of the family row.
            // A missing name yields NULL, and DBNull.ToString() gives "", so the later != "" tests
            // treat it as unset. The value stored under 'microsoftstoreid' is exposed as
            // msstoreid. lastVersionCheck is the newest newdate from history rows with Source
            // 'custom'.
            lsSQL = @"SELECT *, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='version') version, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='priority') priority, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enablelegacyx86') enablelegacyx86, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enablelegacyx64') enablelegacyx64, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enablelegacyarm64') enablelegacyarm64, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enableappvx86') enableappvx86, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enablemsixx86') enablemsixx86, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enableappvx64') enableappvx64, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enablemsixx64') enablemsixx64, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enableappvarm64') enableappvarm64, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enablemsixarm64') enablemsixarm64, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enablemacosx64') enablemacosx64, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enablemacosarm64') enablemacosarm64, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='wingeturl') wingeturl, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='microsoftstoreid') msstoreid, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='posponedate') posponedate, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='freezeversion') freezeversion, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enableappvconvert') enableappvconvert, ";
            lsSQL += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='versionrepeat') versionrepeat, ";
            lsSQL += "(select top(1) [newdate] from sol_PublicVersionHistory where FamilyId=sol_family.id and Source='custom' order by newdate desc) lastVersionCheck ";
            lsSQL += "FROM sol_Family ";
            lsSQL += "WHERE clientid='" + lsClientIdSql + "' ";
            // This ordering is the order of the returned rows, because rows are only changed later
            // and never sorted again.
            lsSQL += "ORDER BY [Manufacturer] ASC, [Product] ASC ";
            writeToLogFileX(lsSQL, ClueLogLevel._2_INFO);
            DataTable loFamilyTable = loDB.GetDataTable(lsSQL, true);

            lsSQL = "";
            lsSQL += "SELECT *, ";
            lsSQL += "(SELECT TOP(1) [value] from sol_family_meta where [sol_family_meta].[familyid]=[sol_Family].[id] and [sol_family_meta].[name]='macosdirectdownloadurl') [macosdirectdownloadurl] ";
            lsSQL += "FROM sol_PublicVersionHistory ";
            lsSQL += "join sol_Family on sol_family.id=sol_publicversionhistory.familyid ";
            lsSQL += "where clientid='" + lsClientIdSql + "' ";
            lsSQL += "order by [newdate] desc ";
            // Rows come newest first by newdate. The per-family loop relies on this and takes only
            // the first match as the latest public entry and its source.
            DataTable sol_PublicVersionTable = loDB.GetDataTable(lsSQL, true);

            // Holds public versions of every family with no client filter. The per-family loop
            // selects by familyid and only uses them to raise the version, never the date.
            DataTable extraTable = loDB.GetDataTable("SELECT * FROM [sol_publicversion]", true);
            // These two tables feed IsAffectedByCVE in the CVE pass. The meta table joins every
            // family without a client filter.
            DataTable loFamilyTableSingle = loDB.GetDataTable("SELECT * FROM [sol_family] where clientid='" + lsClientIdSql + "'", true);
            DataTable loFamilyMetaTableSingle = loDB.GetDataTable("SELECT * FROM [sol_family_meta] JOIN [sol_family] on [sol_family].[id]=[sol_family_meta].[familyid]", true);

            string lsShopCollectionId = "";
            // Finds the collection whose title equals the group_id of the client's 'shop' group.
            // When several match, the last one read wins. With none, lsShopCollectionId stays ""
            // and the Released subquery below then only matches rows with an empty CollectionId.
            foreach (DataRow row in loDB.GetDataTable("select * from cus_trc_Groups where sGroupTitle='shop' and client_id='" + lsClientIdSql + "'", true).Rows)
            {
                foreach (DataRow row2 in loDB.GetDataTable("select * from pe_Collection where CollectionTitle='" + row["group_id"].ToString().Replace("'", "''") + "' and ClientId='" + lsClientIdSql + "'", true).Rows)
                {
                    lsShopCollectionId = row2["CollectionId"].ToString();
                }
            }
            lsSQL = "";
            lsSQL = "select *, ";
            // CreationTime comes from the productive package with the release id. Released is the
            // status id of this deploy in the shop collection, or NULL when it was not deployed
            // there. Per-family code reads a non-empty released as deployed.
            lsSQL += "(select top(1) pe_ProductivePackage.CreationTime from pe_ProductivePackage where pe_ProductivePackage.Id=pe_Release.ReleaseID) [CreationTime] ";
            lsSQL += ", (select top(1) pe_DeployXMLRelease.StatusID from pe_DeployXMLRelease where pe_DeployXMLRelease.DeployId=pe_deployxml.deployid and pe_DeployXMLRelease.CollectionId='" + lsShopCollectionId.Replace("'", "''") + "') [Released] ";
            lsSQL += "from pe_software ";
            lsSQL += "join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID ";
            lsSQL += "join pe_Release on pe_Release.PackageID=pe_Package.PackageID ";
            lsSQL += "join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID ";
            writeToLogFile(lsSQL, ClueLogLevel._2_INFO);
            // This table is filtered in memory many times per family by softwareid, so the
            // database is not queried again inside the loop.
            DataTable loPackageTable = loDB.GetDataTable(lsSQL, true);

            writeToLogFileX("solutionGetDataItemsNext loPackageTable", ClueLogLevel._2_INFO);

            // Collects, for each softwareid and architecture pair, the highest version found among
            // the msix files. The msix checks further down compare against this table.
            DataTable loPackageFileTable = new DataTable();
            loPackageFileTable.Columns.Add("softwareid", typeof(System.String));
            loPackageFileTable.Columns.Add("releasename", typeof(System.String));
            loPackageFileTable.Columns.Add("architecture", typeof(System.String));

            try
            {
                //find all products in the MSIX folder
                foreach (string filepath in Directory.GetFiles(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\msix", "*.msix", SearchOption.TopDirectoryOnly))
                {
                    string softwareid = "";
                    // The software id is the first 36 characters of the file name. Shorter names
                    // throw in Substring, leave softwareid as "", and the file is skipped.
                    try { softwareid = Path.GetFileNameWithoutExtension(filepath).Substring(0, 36); } catch { }
                 
                    if (softwareid != "")
                    {
                        // Architecture defaults to x86. The arm64 check runs last, so a name
                        // containing both "-x64" and "-arm64" is filed as arm64.
                        string architecture = "x86";
                        if (filepath.ToLower().Contains("-x64")) architecture = "x64";
                        if (filepath.ToLower().Contains("-arm64")) architecture = "arm64";
                        Version versionTemp = new Version("0.0.0.0");
                        foreach (DataRow existingPackageFile in loPackageFileTable.Select("softwareid='" + softwareid + "' and architecture='" + architecture + "'"))
                        { 
                            try { versionTemp = new Version(clsString.GetCalculatedVersion(existingPackageFile["releasename"].ToString())); } catch { }
                        }
                        Version fileVersion = new Version("0.0.0.0");
                        try
                        {
                            // When no version can be read from the file name, fileVersion stays
                            // 0.0.0.0. It is then never greater than versionTemp, so such a file
                            // is never recorded.
                            fileVersion = new Version(clsString.GetCalculatedVersion(clsString.GetVersionFromFilename(filepath)));
                        }
                        catch
                        {
                        }
                        try
                        { 
                            if (versionTemp < fileVersion)
                            {
                                if (loPackageFileTable.Select("softwareid='" + softwareid + "' and architecture='" + architecture + "'").Length == 0)
                                {
                                    DataRow loPackageFileRow = loPackageFileTable.NewRow();
                                    loPackageFileRow["softwareid"] = softwareid;
                                    loPackageFileRow["releasename"] = fileVersion.ToString();
                                    loPackageFileRow["architecture"] = architecture;
                                    loPackageFileTable.Rows.Add(loPackageFileRow);
                                }
                                else
                                {
                                    loPackageFileTable.Select("softwareid='" + softwareid + "' and architecture='" + architecture + "'")[0]["releasename"] = fileVersion.ToString();
                                }                      
                            }         
                        }
                        catch
                        {
                        }
                    }
                }
           
            }
            catch
            {
            }


            // These added columns start as DBNull. Every later read goes through ToString, which
            // turns DBNull into "", so an unset column reads as empty.
            loFamilyTable.Columns.Add("shelper_image", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_haserrors", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_product", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_searchtag", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_packagedate", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_publicdate", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_publicsource", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_publicbuild", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_linkraw", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_priority", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_legacyx86", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_legacyx64", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_legacyarm64", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_legacyx86releasename", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_legacyx64releasename", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_legacyarm64releasename", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_msixx86", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_msixx64", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_appvx86", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_appvx64", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_cve", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_cveimpact", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_cvemaxversion", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_cvelocal", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_cveremote", typeof(System.String));
            loFamilyTable.Columns.Add("shelper_lastversionchecksuccess", typeof(System.String));
        

          
       
            clsString loString = new clsString();
            int familyIndex = 0;
            writeToLogFileX("solutionGetDataItemsNext start", ClueLogLevel._2_INFO);
            // Each family row is finished independently. Only the deploy ids and newVersion,
            // newDate and foundSource are local to one pass.
            foreach (DataRow loRow in loFamilyTable.Rows)
            {
                writeToLogFileX(familyIndex.ToString() + " x familyid: " + loRow["id"].ToString(), ClueLogLevel._2_INFO);
                familyIndex++;
                // The icon path is built from the application path, the client id and the family
                // id, with an .svg extension.
                loRow["shelper_image"] = "<img src=\"" + lsApplicationPath + "/FentatiaData/clients/" + lsClientId + "/solution/" + loRow["id"].ToString() + ".svg\" width=\"32\" height=\"32\" />";
                loRow["shelper_product"] = loRow["Manufacturer"].ToString() + " " + loRow["Product"].ToString();
                if (loRow["version"].ToString() != "")
                    loRow["shelper_product"] = loRow["shelper_product"].ToString() + " " + loRow["version"].ToString();
                // This empty search tag is a fallback that stays only if building the filled tag
                // below throws.
                loRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">{\"MainContent_txtSearch\":\"" + "" + "\", \"MainContent_ddlPriority\":\"" + "" + "\"}</div>";

                // With no versionrepeat value, the 4-week rule is used.
                string durationPosponeDate = "pospone4week";
                if (loRow["versionrepeat"].ToString() != "")
                    durationPosponeDate = loRow["versionrepeat"].ToString();
                // Unrecognised versionrepeat values keep "true". For the four known values the
                // result is "true" only if lastversioncheck plus the period is later than now. For
                // example, under pospone2week a check 10 days ago gives true and one 20 days ago
                // gives false. A missing lastversioncheck makes Convert.ToDateTime("") throw,
                // which leaves "false".
                loRow["shelper_lastversionchecksuccess"] = "true";            
                try
                {
                    if (durationPosponeDate == "pospone1week")
                    {
                        loRow["shelper_lastversionchecksuccess"] = "false";
                        DateTime checkCheckDate = System.Convert.ToDateTime(loRow["lastversioncheck"].ToString());
                        if (checkCheckDate.AddDays(7) > System.DateTime.Now)
                        {
                            loRow["shelper_lastversionchecksuccess"] = "true";
                        }
                    }
                    if (durationPosponeDate == "pospone2week")
                    {
                        loRow["shelper_lastversionchecksuccess"] = "false";
                        DateTime checkCheckDate = System.Convert.ToDateTime(loRow["lastversioncheck"].ToString());
                        if (checkCheckDate.AddDays(14) > System.DateTime.Now)
                        {
                            loRow["shelper_lastversionchecksuccess"] = "true";
                        }
                    }
                    if (durationPosponeDate == "pospone3week")
                    {
                        loRow["shelper_lastversionchecksuccess"] = "false";
                        DateTime checkCheckDate = System.Convert.ToDateTime(loRow["lastversioncheck"].ToString());
                        if (checkCheckDate.AddDays(21) > System.DateTime.Now)
                        {
                            loRow["shelper_lastversionchecksuccess"] = "true";
                        }
                    }
                    if (durationPosponeDate == "pospone4week")
                    {
                        loRow["shelper_lastversionchecksuccess"] = "false";
                        DateTime checkCheckDate = System.Convert.ToDateTime(loRow["lastversioncheck"].ToString());
                        // The 4-week rule adds 30 days, not 28.
                        if (checkCheckDate.AddDays(30) > System.DateTime.Now)
                        {
                            loRow["shelper_lastversionchecksuccess"] = "true";
                        }
                    }
                }
                catch
                {
                }



                // The priority part of the tag is prefixed with "all ", so the tag always contains
                // "all" followed by the family's priority.
                try { loRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">{ \"MainContent_txtSearch\":\"" + loRow["Manufacturer"].ToString() + " " + loRow["Product"].ToString() + "\", \"MainContent_ddlPriority\":\"" + ("all "+loRow["Priority"].ToString()) + "\"}</div>"; } catch { }

                //add package date
                try
                {
                    // The packages are sorted by creation time descending and the loop breaks
                    // after the first one. The date is therefore the newest creation time of the
                    // family's local software, formatted as a sortable timestamp.
                    if (loRow["shelper_packagedate"].ToString() == "")
                    {
                        DataRow[] foundPackages = loPackageTable.Select("softwareid='" + loRow["localsoftwareid"].ToString() + "'", "creationtime desc");
                        for (int k = 0; k < foundPackages.Length; k++)
                        {
                            loRow["shelper_packagedate"] = System.Convert.ToDateTime(foundPackages[k]["creationtime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                            break;
                        }
                    }
                }
                catch
                {
                }


                // These record the deploy id behind each accepted legacy cell. The tester step
                // looks up results by them, and an empty id skips that architecture.
                string deployIdLegacyX86 = "";
                string deployIdLegacyX64 = "";
                string deployIdLegacyARM64 = "";

                // "-" means the target is not enabled. An enabled target starts as a warning icon,
                // and the steps below either accept it or set it back to "-".
                loRow["shelper_legacyx86"] = "-";
                loRow["shelper_legacyx64"] = "-";
                loRow["shelper_legacyarm64"] = "-";
                loRow["shelper_appvx86"] = "-";
                loRow["shelper_appvx64"] = "-";
                loRow["shelper_msixx86"] = "-";
                loRow["shelper_msixx64"] = "-";

                if (loRow["enablelegacyx86"].ToString() != "") loRow["shelper_legacyx86"] = "<img src='/fragments2/content/images/warningsign.svg' style='width: 22px; height: 22px;' />";
                if (loRow["enablelegacyx64"].ToString() != "") loRow["shelper_legacyx64"] = "<img src='/fragments2/content/images/warningsign.svg' style='width: 22px; height: 22px;' />";
                if (loRow["enablelegacyarm64"].ToString() != "") loRow["shelper_legacyarm64"] = "<img src='/fragments2/content/images/warningsign.svg' style='width: 22px; height: 22px;' />";
                if (loRow["enablemsixx86"].ToString() != "") loRow["shelper_msixx86"] = "<img src='/fragments2/content/images/warningsign.svg' style='width: 22px; height: 22px;' />";
                if (loRow["enablemsixx64"].ToString() != "") loRow["shelper_msixx64"] = "<img src='/fragments2/content/images/warningsign.svg' style='width: 22px; height: 22px;' />";

                writeToLogFile(familyIndex.ToString() + " x familyid: " + loRow["id"].ToString() + " " + loRow["localsoftwareid"].ToString() + " " + loPackageTable.Select("softwareid='" + loRow["localsoftwareid"].ToString() + "'").Length + " ", ClueLogLevel._2_INFO);
                try
                {
                    // Packages are walked newest first, and every released match for an
                    // architecture overwrites the cell and deploy id. What remains is therefore
                    // the matching row that comes last in this order, which is the earliest
                    // created.
                    foreach (DataRow loPackageRow in loPackageTable.Select("softwareid='" + loRow["localsoftwareid"].ToString() + "'", "creationtime desc"))
                    {
                        Version releasenameVersionCheckSource = new Version("0.0.0.0");
                        try { releasenameVersionCheckSource = new Version(loPackageRow["releasename"].ToString()); } catch { }

                        // Extra log output is written only for this one software id and has no
                        // effect on the result.
                        if (loPackageRow["softwareid"].ToString().ToLower() == "dd013dd5-c002-4c34-9ac2-4d7ffbb6bd8c")
                        {
                            writeToLogFile("this is readerdc tempversion is " + releasenameVersionCheckSource.ToString(), ClueLogLevel._2_INFO);
                        }
                        //LEGACY X86
                        try
                        { 
                        // A package counts for legacy x86 only when the family enables it, the
                        // architecture id matches and the package type is one of the two listed
                        // ids.
                        if (loRow["enablelegacyx86"].ToString() != "" && loPackageRow["architectureid"].ToString().ToLower() == "cb0cdbc3-c691-4374-b221-729c90461821") //x86
                        {
                            if (loPackageRow["packagetypeid"].ToString().ToLower() == "551c4c56-805a-47df-9d8f-50f7dfbcd513" || loPackageRow["packagetypeid"].ToString().ToLower() == "97054a19-a3b6-4213-9a30-ad50d7270344") //zip and exe
                            {
                                    if (loPackageRow["softwareid"].ToString().ToLower() == "dd013dd5-c002-4c34-9ac2-4d7ffbb6bd8c")
                                    {
                                        writeToLogFile("this is readerdc inside released " + loPackageRow["released"].ToString(), ClueLogLevel._2_INFO);
                                    }
                                    // Only packages deployed to the shop collection (released not
                                    // empty) turn the warning into an accepted icon.
                                    if (loPackageRow["released"].ToString() !="")
                                {
                                    deployIdLegacyX86 = loPackageRow["deployid"].ToString();

                                    loRow["shelper_legacyx86releasename"] = loPackageRow["releasename"].ToString();

                                    // The title attribute holds the calculated version. The
                                    // catalog check further down cuts it back out of this string,
                                    // so the `title='` prefix and the closing quote must stay as
                                    // they are.
                                    loRow["shelper_legacyx86"] = "<img src='/fragments2/content/images/accept_gray.svg' style='width: 22px; height: 22px;' title='" + clsString.GetCalculatedVersion(releasenameVersionCheckSource.ToString()) + "' deployid='" + deployIdLegacyX86 + "' />";
                                }
                            }
                        }
                        }
                        catch
                        {
                        }
                        //LEGACY X64
                        try
                        {
                        // Unlike the x86 branch, this logs the family id for every package
                        // whenever legacy x64 is enabled, whatever the package's architecture.
                        if (loRow["enablelegacyx64"].ToString() != "")
                        {
                            writeToLogFile("familyid: " + loRow["id"].ToString(), ClueLogLevel._2_INFO);
                            if (loPackageRow["architectureid"].ToString().ToUpper() == "303678C9-C5F9-4221-9077-34F5C1F7DF86") //x64
                            {
                                if (loPackageRow["packagetypeid"].ToString().ToLower() == "551c4c56-805a-47df-9d8f-50f7dfbcd513" || loPackageRow["packagetypeid"].ToString().ToLower() == "97054a19-a3b6-4213-9a30-ad50d7270344") //zip and exe
                                    {
                                    writeToLogFile("familyid: " + loRow["id"].ToString() + " found " + loPackageRow["deployid"].ToString(), ClueLogLevel._2_INFO);
                                    if (loPackageRow["released"].ToString() != "")
                                    {
                                        deployIdLegacyX64 = loPackageRow["deployid"].ToString();

                                        loRow["shelper_legacyx64releasename"] = loPackageRow["releasename"].ToString();

                                        loRow["shelper_legacyx64"] = "<img src='/fragments2/content/images/accept_gray.svg' style='width: 22px; height: 22px;' title='" + clsString.GetCalculatedVersion(releasenameVersionCheckSource.ToString()) + "' deployid='" + deployIdLegacyX64 + "' />";
                                    }
                                }
                            }
                        }
                       }
                        catch
                        {
                        }
                        //LEGACY ARM64
                        try
                        {
                        // Same rule as the x86 and x64 branches, with this architecture id and the
                        // legacy arm64 flag.
                        if (loRow["enablelegacyarm64"].ToString() != "")
                            if (loPackageRow["architectureid"].ToString().ToUpper() == "75A8C98B-0661-4FE8-8B71-E59D55900DA9") 
                            {
                                if (loPackageRow["packagetypeid"].ToString().ToLower() == "551c4c56-805a-47df-9d8f-50f7dfbcd513" || loPackageRow["packagetypeid"].ToString().ToLower() == "97054a19-a3b6-4213-9a30-ad50d7270344") //zip and exe
                                {
                                    if (loPackageRow["released"].ToString() != "")
                                    {
                                        deployIdLegacyARM64 = loPackageRow["deployid"].ToString();

                                        loRow["shelper_legacyarm64releasename"] = loPackageRow["releasename"].ToString();

                                        loRow["shelper_legacyarm64"] = "<img src='/fragments2/content/images/accept_gray.svg' style='width: 22px; height: 22px;' title='" + clsString.GetCalculatedVersion(releasenameVersionCheckSource.ToString()) + "' deployid='" + deployIdLegacyARM64 + "' />";
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    
                    }
                }
                catch
                {
                }
                if (loRow["localsoftwareid"].ToString().ToLower() == "dd013dd5-c002-4c34-9ac2-4d7ffbb6bd8c")
                {
                    writeToLogFileX("this is readerdc end", ClueLogLevel._2_INFO);
                }
                //public
                Version newVersion = new Version("0.0.0.0");

                DateTime newDate = System.Convert.ToDateTime("2000-01-01");
                string foundSource = "";

                //get public source, set the date, show last when error
                try
                {
                    // Because the history is sorted newest first, the break keeps only the latest
                    // entry's date, source and build. A build that cannot be parsed leaves
                    // newVersion at 0.0.0.0.
                    foreach (DataRow extraRow in sol_PublicVersionTable.Select("familyid='" + loRow["id"].ToString() + "'"))
               
                    {
                        try
                        {
                            try
                            {
                                newDate = System.Convert.ToDateTime(extraRow["newdate"].ToString());
                            }
                            catch
                            {
                            }
                           
                             foundSource = extraRow["source"].ToString();

                            try { newVersion = new Version(extraRow["build"].ToString()); } catch { }
                            break;
                        }
                        catch
                        {
                        }

                    }
                }
                catch
                {
                }
                //official source is public ok, use that one
                try
                {
                    foreach (DataRow extraRow in extraTable.Select("familyid='" + loRow["id"].ToString() + "'"))
                    {
                        Version extraVersion = new Version("0.0.0.0");
                        try { extraVersion = new Version(extraRow["build"].ToString()); } catch { }
                        if (newVersion < extraVersion)
                        {
                            newVersion = extraVersion;
                        }
                        
                    }
                }
                catch
                {
                }


                try
                {
                    if (loRow["wingeturl"].ToString() != "")
                    {
                        // Winget rows are matched by packageidentifier against the family's
                        // wingeturl, and each can raise both the version and the date.
                        foreach (DataRow wingetRow in loWingetTable.Select("packageidentifier='" + loRow["wingeturl"].ToString() + "'"))
                        {

                            Version tempVersion = new Version("0.0.0.0");
                            try { tempVersion = new Version(wingetRow["packageversion"].ToString()); } catch { }
                            if (newVersion < tempVersion)
                            {
                                newVersion = tempVersion;
                            }
                            DateTime tempDate = System.Convert.ToDateTime("2000-01-01");
                            try { tempDate = System.Convert.ToDateTime(wingetRow["releasedate"].ToString()); } catch { }
                            if (tempDate > newDate)
                            {
                                newDate = tempDate;
                            }
                            // For families whose selectmedia is "store", enabled legacy x86 and
                            // x64 cells are accepted directly with the winget version, and
                            // deployid='winget' replaces a package deploy id.
                            if (loRow["selectmedia"].ToString() == "store")
                            {
                                if (loRow["enablelegacyx86"].ToString() != "") loRow["shelper_legacyx86"] = "<img src='/fragments2/content/images/accept_gray.svg' style='width: 22px; height: 22px;' title='" + clsString.GetCalculatedVersion(tempVersion.ToString()) + "' deployid='winget' />";
                                if (loRow["enablelegacyx64"].ToString() != "") loRow["shelper_legacyx64"] = "<img src='/fragments2/content/images/accept_gray.svg' style='width: 22px; height: 22px;' title='" + clsString.GetCalculatedVersion(tempVersion.ToString()) + "' deployid='winget' />";
                            }
                        }
                    }
                }
                catch
                {
                }
                //msstoreid         
                try
                {
                    if (loRow["msstoreid"].ToString() != "")
                    {
                        writeToLogFileX("his is msstoreid ", ClueLogLevel._2_INFO);

                        try
                        {

                            // Store rows can raise the version and the date like winget rows. They
                            // accept the msix cell of an architecture when either its legacy or
                            // its msix target is enabled.
                            foreach (DataRow loMSStoreRow in loMSStoreTable.Select("packageidentifier='" + loRow["msstoreid"].ToString() + "'"))
                            {
                                Version tempVersion = new Version("0.0.0.0");
                                try { tempVersion = new Version(loMSStoreRow["version"].ToString());  } catch { }
                                if (newVersion < tempVersion) { newVersion = tempVersion; }
                                DateTime tempDate = System.Convert.ToDateTime("2000-01-01");
                                try { tempDate = System.Convert.ToDateTime(loMSStoreRow["lastmodifieddate"].ToString()); } catch { }
                                if (tempDate > newDate) { newDate = tempDate; }
                                if (loRow["enablelegacyx86"].ToString() != "" || loRow["enablemsixx86"].ToString() != "") loRow["shelper_msixx86"] = "<img src='/fragments2/content/images/accept_gray.svg' style='width: 22px; height: 22px;' title='" + clsString.GetCalculatedVersion(tempVersion.ToString()) + "' />";
                                if (loRow["enablelegacyx64"].ToString() != "" || loRow["enablemsixx64"].ToString() != "") loRow["shelper_msixx64"] = "<img src='/fragments2/content/images/accept_gray.svg' style='width: 22px; height: 22px;' title='" + clsString.GetCalculatedVersion(tempVersion.ToString()) + "' />";
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }



                try
                { 
                // A legacy warning goes back to "-" when there is nothing to act on. That is the
                // case when the family has no local software id, the software has no package
                // deployed to the shop collection, or no public version is known.
                if (loRow["shelper_legacyx86"].ToString().Contains("warningsign.svg"))
                {
                    //소프트 웨어없음
                    if (loRow["localsoftwareid"].ToString() == "")
                    {
                            loRow["shelper_legacyx86"] = "-";
                    }
                    else
                    {
                        // DataTable.Select understands "is not null", so packages whose Released
                        // subquery gave NULL are not counted.
                        if (loPackageTable.Select("softwareid='" + loRow["localsoftwareid"].ToString() + "' and released is not null").Length == 0)
                            {
                                loRow["shelper_legacyx86"] = "-";
                            }
                        if (newVersion.ToString() == "0.0.0.0")
                        {
                            loRow["shelper_legacyx86"] = "-";
                        }
                    }
                }
                if (loRow["shelper_legacyx64"].ToString().Contains("warningsign.svg"))
                {
                    //소프트 웨어없음
                    if (loRow["localsoftwareid"].ToString() == "")
                    {
                            loRow["shelper_legacyx64"] = "-";
                    }
                    else
                    {
                        if (loPackageTable.Select("softwareid='" + loRow["localsoftwareid"].ToString() + "' and released is not null").Length == 0)
                            {
                                loRow["shelper_legacyx64"] = "-";
                            }
                        if (newVersion.ToString() == "0.0.0.0")
                        {
                            loRow["shelper_legacyx64"] = "-";
                        }
                    }
                }

                if (loRow["shelper_legacyarm64"].ToString().Contains("warningsign.svg"))
                {
                    //소프트 웨어없음
                    if (loRow["localsoftwareid"].ToString() == "")
                    {
                        loRow["shelper_legacyarm64"] = "-";
                    }
                    else
                    {
                        if (loPackageTable.Select("softwareid='" + loRow["localsoftwareid"].ToString() + "' and released is not null").Length == 0)
                        {
                            loRow["shelper_legacyarm64"] = "-";
                        }
                        if (newVersion.ToString() == "0.0.0.0")
                        {
                            loRow["shelper_legacyarm64"] = "-";
                        }
                    }
                }


                //no software found remove the warning because it cannot be uploaded
                if (loRow["shelper_msixx86"].ToString().Contains("/accept") && loRow["localsoftwareid"].ToString() == "")
                {
                    loRow["shelper_legacyx86"] = "-";
                }
                if (loRow["shelper_msixx64"].ToString().Contains("/accept") && loRow["localsoftwareid"].ToString() == "")
                {
                    loRow["shelper_legacyx64"] = "-";
                }



                if (loRow["shelper_msixx86"].ToString().Contains("warningsign.svg") && loRow["msstoreid"].ToString() == "")
                {
                    bool found = false;
                    string foundReleasename = "";
                    foreach (DataRow pfRow in loPackageFileTable.Select("softwareid='" + loRow["localsoftwareid"].ToString() + "' and [architecture]='x86'", "releasename asc"))
                    {
                        foundReleasename = pfRow["releasename"].ToString();
                            if (pfRow["releasename"].ToString() == newVersion.ToString())
                        {
                                found = true;

                            foundReleasename = pfRow["releasename"].ToString();
                        }

                        if (found) break;
                    }
                    if (found)
                    {
                        loRow["shelper_msixx86"] = "<img src='/fragments2/content/images/accept_gray.svg' style='width: 22px; height: 22px;' title='" + clsString.GetCalculatedVersion(foundReleasename) + "' />";
                    }
                    else
                    {
                        // With no match, the title shows the last releasename seen, or an empty
                        // version when no file exists.
                        loRow["shelper_msixx86"] = "<img src='/fragments2/content/images/warningsign.svg' style='width: 22px; height: 22px;' title='" + clsString.GetCalculatedVersion(foundReleasename) + "' />";
                    }
                }
                if (loRow["shelper_msixx64"].ToString().Contains("warningsign.svg") && loRow["msstoreid"].ToString() == "")
                {

                        bool found = false;
                        string foundReleasename = "";
                        foreach (DataRow pfRow in loPackageFileTable.Select("softwareid='" + loRow["localsoftwareid"].ToString() + "' and [architecture]='x64'", "releasename asc"))
                        {
                            foundReleasename = pfRow["releasename"].ToString();
                            try
                            {
                                if (new Version(clsString.GetCalculatedVersion(pfRow["releasename"].ToString())) >= newVersion)
                                {
                                    found = true;
                                    foundReleasename = pfRow["releasename"].ToString();
                                }
                            }
                            catch
                            {
                            }
                            if (found) break;
                        }
                    if (found)
                    {
                        loRow["shelper_msixx64"] = "<img src='/fragments2/content/images/accept_gray.svg' style='width: 22px; height: 22px;' title='" + clsString.GetCalculatedVersion(foundReleasename) + "' />";
                    }
                    else
                    {
                        // The warning title shows the local version and the public version,
                        // separated by "=".
                        loRow["shelper_msixx64"] = "<img src='/fragments2/content/images/warningsign.svg' style='width: 22px; height: 22px;' title='" + clsString.GetCalculatedVersion(foundReleasename) + "=" + clsString.GetCalculatedVersion(newVersion.ToString()) + "' />";
                    }
                }

                }
                catch
                {
                }



                // These three columns are written after all sources have been merged, so they hold
                // the final public date, build and history source of the family.
                loRow["shelper_publicdate"] = newDate.ToString("yyyy-MM-ddTHH:mm:ss");

                loRow["shelper_publicbuild"] = newVersion.ToString();


                loRow["shelper_publicsource"] = foundSource;



                //check if software catalog is on par with official public update
                if (loRow["shelper_legacyx86"].ToString().Contains("/accept"))
                {
                    string currentVersion = "";
                    try
                    {
                        currentVersion = loRow["shelper_legacyx86"].ToString().Substring(loRow["shelper_legacyx86"].ToString().IndexOf("title=") + 7);
                        currentVersion = currentVersion.Substring(0, currentVersion.IndexOf("'"));
                    }
                    catch
                    {
                    }
                    if (newVersion.ToString() != "0.0.0.0")
                    {
                        try
                        {
                            // When the extracted text does not parse, the exception skips the
                            // replace, so the x86 cell stays accepted.
                            if (new Version(currentVersion) < newVersion)
                            {
                                loRow["shelper_legacyx86"] = loRow["shelper_legacyx86"].ToString().Replace("accept_gray.svg", "warningsign.svg");
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                if (loRow["shelper_legacyx64"].ToString().Contains("/accept"))
                {
                    string currentVersion = "";
                    try
                    {
                        currentVersion = loRow["shelper_legacyx64"].ToString().Substring(loRow["shelper_legacyx64"].ToString().IndexOf("title=") + 7);
                        currentVersion = currentVersion.Substring(0, currentVersion.IndexOf("'"));
                    }
                    catch
                    {
                    }
                    if (newVersion.ToString() != "0.0.0.0")
                    {
                        Version currentVersionSource = new Version("0.0.0.0");
                        try { currentVersionSource = new Version(currentVersion); } catch { }
                        if (currentVersionSource < newVersion)
                        {                          
                            loRow["shelper_legacyx64"] = loRow["shelper_legacyx64"].ToString().Replace("accept_gray.svg", "warningsign.svg");
                        }
                    }
                }
                if (loRow["shelper_legacyarm64"].ToString().Contains("/accept"))
                {
                    string currentVersion = "";
                    try
                    {
                        currentVersion = loRow["shelper_legacyarm64"].ToString().Substring(loRow["shelper_legacyarm64"].ToString().IndexOf("title=") + 7);
                        currentVersion = currentVersion.Substring(0, currentVersion.IndexOf("'"));
                    }
                    catch
                    {
                    }
                    if (newVersion.ToString() != "0.0.0.0")
                    {
                        Version currentVersionSource = new Version("0.0.0.0");
                        try { currentVersionSource = new Version(currentVersion); } catch { }
                        if (currentVersionSource < newVersion)
                        {
                            loRow["shelper_legacyarm64"] = loRow["shelper_legacyarm64"].ToString().Replace("accept_gray.svg", "warningsign.svg");
                        }
                    }
                }

                // App-V cells are accepted only when the family has no store id and the matching
                // msix cell is already accepted.
                if (loRow["enableappvconvert"].ToString() != "")
                {
                    writeToLogFileX("appvconvert ", ClueLogLevel._2_INFO);

                    //msix based apv on microsoft store based appv will be ignored
                    if (loRow["msstoreid"].ToString() == "")
                    {
                        if (loRow["shelper_msixx86"].ToString().Contains("/accept"))
                        {
                            loRow["shelper_appvx86"] = "<img src='/fragments2/content/images/accept_gray.svg' style='width: 22px; height: 22px;' />";
                        }
                        if (loRow["shelper_msixx64"].ToString().Contains("/accept"))
                        {
                            loRow["shelper_appvx64"] = "<img src='/fragments2/content/images/accept_gray.svg' style='width: 22px; height: 22px;' />";
                        }
                    }

                }


                //local update check if exist and compare, set to done if ok, set to action if not ok

                writeToLogFileX("now tester", ClueLogLevel._2_INFO);

                // The tester result for a deploy id turns a gray accept blue for "ok" and red for
                // any other non-empty text. Only the gray icon is replaced, so warnings stay as
                // they are, and after the first replacement later tester rows change nothing.
                if (loPackageTesterTable.Rows.Count > 0)
                {
                    if (deployIdLegacyX86!="") { 
                    foreach (DataRow ltRow in loPackageTesterTable.Select("softwareCatalogDeployId='" + deployIdLegacyX86 + "'"))
                    {
                            try
                            {

                                if (ltRow["ptTestResult"].ToString().ToLower() == "ok") 
                                {
                                    loRow["shelper_legacyx86"] = loRow["shelper_legacyx86"].ToString().Replace("/accept_gray.svg", "/accept_blue.svg");
                                }
                    
                                if (ltRow["ptTestResult"].ToString().ToLower().Length >0 && ltRow["ptTestResult"].ToString().ToLower() != "ok")
                                {
                                    loRow["shelper_legacyx86"] = loRow["shelper_legacyx86"].ToString().Replace("/accept_gray.svg", "/accept_red.svg");
                                }
                            }
                        catch
                        {
                        }
                    }
                    }
                    if (deployIdLegacyX64 != "")
                    {
                        foreach (DataRow ltRow in loPackageTesterTable.Select("softwareCatalogDeployId='" + deployIdLegacyX64 + "'"))
                        {
                            try
                            {
                                writeToLogFile("pttestresult " + ltRow["ptTestResult"].ToString(), ClueLogLevel._2_INFO);
                            }
                            catch(Exception exx)
                            {
                                writeToLogFile(exx.Message, ClueLogLevel._2_INFO);
                            }
                            try
                            {
                                if (ltRow["ptTestResult"].ToString().ToLower() == "ok") loRow["shelper_legacyx64"] = loRow["shelper_legacyx64"].ToString().Replace("/accept_gray.svg", "/accept_blue.svg");
                                if (ltRow["ptTestResult"].ToString().ToLower().Length > 0 && ltRow["ptTestResult"].ToString().ToLower() != "ok") loRow["shelper_legacyx64"] = loRow["shelper_legacyx64"].ToString().Replace("/accept_gray.svg", "/accept_red.svg");
                        }
                        catch
                            {
                        }
                    }
                    }
                    if (deployIdLegacyARM64 != "")
                    {
                        foreach (DataRow ltRow in loPackageTesterTable.Select("softwareCatalogDeployId='" + deployIdLegacyARM64 + "'"))
                        {
                            try
                            {
                                
                                if (ltRow["ptTestResult"].ToString().ToLower() == "ok") loRow["shelper_legacyarm64"] = loRow["shelper_legacyarm64"].ToString().Replace("/accept_gray.svg", "/accept_blue.svg");
                                if (ltRow["ptTestResult"].ToString().ToLower().Length > 0 && ltRow["ptTestResult"].ToString().ToLower() != "ok") loRow["shelper_legacyarm64"] = loRow["shelper_legacyarm64"].ToString().Replace("/accept_gray.svg", "/accept_red.svg");
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                // App-V and msix accepts become blue here without any tester result.
                loRow["shelper_appvx86"] = loRow["shelper_appvx86"].ToString().Replace("accept_gray.svg", "accept_blue.svg");
                loRow["shelper_appvx64"] = loRow["shelper_appvx64"].ToString().Replace("accept_gray.svg", "accept_blue.svg");
                loRow["shelper_msixx86"] = loRow["shelper_msixx86"].ToString().Replace("accept_gray.svg", "accept_blue.svg");
                loRow["shelper_msixx64"] = loRow["shelper_msixx64"].ToString().Replace("accept_gray.svg", "accept_blue.svg");


                //for winget 
                if (loRow["selectmedia"].ToString() == "store")
                {
                    if (loRow["shelper_legacyx86"].ToString().Contains("warningsign"))
                        loRow["shelper_legacyx86"] = loRow["shelper_legacyx86"].ToString().Replace("warningsign.svg", "accept_gray.svg");
                    if (loRow["shelper_legacyx64"].ToString().Contains("warningsign"))
                        loRow["shelper_legacyx64"] = loRow["shelper_legacyx64"].ToString().Replace("warningsign.svg", "accept_gray.svg");
                    if (loRow["shelper_legacyarm64"].ToString().Contains("warningsign"))
                        loRow["shelper_legacyarm64"] = loRow["shelper_legacyarm64"].ToString().Replace("warningsign.svg", "accept_gray.svg");
                }

                // When the frozen version equals the public version in calculated form, every
                // warning on the row is turned into a gray accept.
                if (loRow["freezeversion"].ToString() != "" && clsString.GetCalculatedVersion(loRow["freezeversion"].ToString()) == clsString.GetCalculatedVersion(newVersion.ToString()))
                {
                    loRow["shelper_legacyx86"] = loRow["shelper_legacyx86"].ToString().Replace("warningsign.svg", "accept_gray.svg");
                    loRow["shelper_legacyx64"] = loRow["shelper_legacyx64"].ToString().Replace("warningsign.svg", "accept_gray.svg");
                    loRow["shelper_legacyarm64"] = loRow["shelper_legacyarm64"].ToString().Replace("warningsign.svg", "accept_gray.svg");
                    loRow["shelper_msixx86"] = loRow["shelper_msixx86"].ToString().Replace("warningsign.svg", "accept_gray.svg");
                    loRow["shelper_msixx64"] = loRow["shelper_msixx64"].ToString().Replace("warningsign.svg", "accept_gray.svg");
                    loRow["shelper_appvx86"] = loRow["shelper_appvx86"].ToString().Replace("warningsign.svg", "accept_gray.svg");
                    loRow["shelper_appvx64"] = loRow["shelper_appvx64"].ToString().Replace("warningsign.svg", "accept_gray.svg");
                }

                // "g" is the default. Any warning in the five legacy and msix cells makes it "x".
                // When all five are "-", the following check sets "a", which also wins over "x".
                loRow["shelper_haserrors"] = "g"; //group
                if (loRow["shelper_legacyx86"].ToString().Contains("warningsign.svg")) loRow["shelper_haserrors"] = "x";
                if (loRow["shelper_legacyx64"].ToString().Contains("warningsign.svg")) loRow["shelper_haserrors"] = "x";
                if (loRow["shelper_legacyarm64"].ToString().Contains("warningsign.svg")) loRow["shelper_haserrors"] = "x";
                if (loRow["shelper_msixx86"].ToString().Contains("warningsign.svg")) loRow["shelper_haserrors"] = "x";
                if (loRow["shelper_msixx64"].ToString().Contains("warningsign.svg")) loRow["shelper_haserrors"] = "x";

                //nothing to do right now
                if (loRow["shelper_legacyx86"].ToString() == "-" && loRow["shelper_legacyx64"].ToString() == "-" && loRow["shelper_legacyarm64"].ToString() == "-" && loRow["shelper_msixx86"].ToString() == "-" && loRow["shelper_msixx64"].ToString() == "-")
                {
                    loRow["shelper_haserrors"] = "a"; //action
                }


                loRow["shelper_linkraw"] = lsApplicationPath + "/Fragments/SolutionDetail?family_id=" + loRow["id"].ToString();

                loRow["shelper_priority"] = loRow["priority"].ToString();
                // A family without a priority gets 9. The integer is stored as the text "9"
                // because the column is a string.
                if (loRow["shelper_priority"].ToString() == "") loRow["shelper_priority"] = 9;


            }



            writeToLogFileX("first part done", ClueLogLevel._2_INFO);


            // The CVE pass is skipped entirely for this one client id.
            if (lsClientId != "e2ef5b9c-2757-4399-94b3-9042134c3284")
            {
                writeToLogFileX("not e2e", ClueLogLevel._2_INFO);
                // Select("") returns every row, so each family is checked after all rows have been
                // finished.
                foreach (DataRow checkAllSoftware in loFamilyTable.Select(""))
                {
                    
                    writeToLogFileX("running cve for " + checkAllSoftware["localsoftwareid"].ToString() + ":" + checkAllSoftware["cvesoftware"].ToString(), ClueLogLevel._2_INFO);
                    // Families are skipped for this one software id, for an empty cvesoftware, or
                    // when no CVE data was loaded.
                    if (checkAllSoftware["localsoftwareid"].ToString() != "baf5549d-c872-4331-a973-763da826538b" && checkAllSoftware["cvesoftware"].ToString() != ""
                         && loCVETable.Rows.Count > 0)
                    {
                        // The cutoff is 1 January of the year five years before the current one; a
                        // run in year Y compares publisheddate with 'Y-5-01-01'.
                        writeToLogFileX("found " + loCVETable.Select("softwareid='" + checkAllSoftware["localsoftwareid"].ToString() + "' and publisheddate>'" + (System.DateTime.Now.AddYears(-5).Year) + "-01-01'").Length.ToString(), ClueLogLevel._2_INFO);
                   
                        int testCounter = 0;
                        // None of the arguments below use cverow. Each pass recomputes the same
                        // values, and the counter stops the loop once it passes 100, that is after
                        // at most 101 rows. With no matching rows, the CVE columns stay empty.
                        foreach (DataRow cverow in loCVETable.Select("softwareid='" + checkAllSoftware["localsoftwareid"].ToString() + "' and publisheddate>'" + (System.DateTime.Now.AddYears(-5).Year) + "-01-01'", "publisheddate desc"))
                        {
                            Version oldVersion = new Version("0.0.0.0");
                            try
                            { 
                                if (checkAllSoftware["shelper_legacyx86releasename"].ToString() != "") { oldVersion = new Version(checkAllSoftware["shelper_legacyx86releasename"].ToString()); }
                            }
                            catch
                            {
                            }
                            try
                            {
                                // The x64 release name is read after the x86 one, so when both
                                // parse, the x64 version is the one checked.
                                if (checkAllSoftware["shelper_legacyx64releasename"].ToString() != "") { oldVersion = new Version(checkAllSoftware["shelper_legacyx64releasename"].ToString()); }
                            }
                            catch
                            {
                            }
                            checkAllSoftware["shelper_cvelocal"] = oldVersion.ToString();

                            try
                            {
                                // The result string from IsAffectedByCVE is kept as it is. When it
                                // is empty, no impact rating is looked up.
                                checkAllSoftware["shelper_cve"] = IsAffectedByCVE(oldVersion.ToString(), checkAllSoftware["localsoftwareid"].ToString(), true, loCVETable, loFamilyTableSingle, loFamilyMetaTableSingle);
                            }
                            catch
                            {
                            }

                            if (checkAllSoftware["shelper_cve"].ToString()!="")
                            {
                                try
                                {
                                    // The impact column receives whatever GetWorstCVERating
                                    // returns for the CVE string held in shelper_cve.
                                    checkAllSoftware["shelper_cveimpact"] = GetWorstCVERating(checkAllSoftware["shelper_cve"].ToString(), loCVETable, false);
                                }
                                catch
                                {
                                }
                            }
                            writeToLogFileX(testCounter.ToString(), ClueLogLevel._2_INFO);
                            testCounter++;
                            if (testCounter > 100) break;
                        }
                    }
              
                }
            }


            writeToLogFileX("solutionGetDataItemsNext all done.", ClueLogLevel._2_INFO);
   

            // The connection is closed only on this normal path at the end, after every query has
            // run.
            loDB.Connected = false;
            loDB = null;


            // The returned table is the family query result, with the shelper_ columns filled for
            // each row.
            return loFamilyTable;
        }
    }
}
