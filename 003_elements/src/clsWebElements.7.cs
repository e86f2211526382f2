/*
 * Builds the release list for one software id: the database's package/release/deploy rows, plus
 * extra rows made from the Microsoft Store, MSIX files, the software family and winget. It reads
 * several lookup tables once, then adds display columns (icon paths, tooltip HTML, architecture
 * label, calculated versions) to each database row. Extra rows are appended after the database
 * rows in this order: Microsoft Store, MSIX files, family, winget. The MSIX scan needs the client
 * id from the first row, and the winget query needs the family id left by the last processed row,
 * so the steps must run in sequence. The connection runs at READ UNCOMMITTED from the start and is
 * set back to READ COMMITTED just before it is closed.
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
        /// Returns the enriched release table. The three path arguments feed different steps:
        /// lsApplicationPath prefixes every image URL, and lsMapPath is the file-system root used
        /// to read msstore.xml, to find the client's msix folder and to locate the winget data.
        /// Rows created here, rather than read from the database, get fresh GUIDs for release,
        /// package and deploy id, so those ids change on every call.
        /// </summary>
        public static DataTable libraryGetDataRelease(string lsSoftwareId, string lsConnnectionString, string lsApplicationPath, string lsMapPath)
        {
            // One clsDB instance serves every query in the method and is released at the end,
            // after the isolation level has been reset.
            var clsDB = new clsDB("");
            clsDB.ConnectionString = lsConnnectionString;
            clsDB.TimeOut = 1800;
            clsDB.Connected = true;
            // Sets the isolation level to READ UNCOMMITTED before all lookups below. The matching
            // reset to READ COMMITTED runs at the end of the method, so any new early return must
            // also reset it.
            clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            writeToLogFileX("librarygetdatarelease", ClueLogLevel._2_INFO);

            // Escapes single quotes by doubling them, as T-SQL literals require, and turns null
            // into an empty string, so the id can go into the quoted WHERE clauses of the main
            // query and the family query.
            string lsSoftwareIdSql = (lsSoftwareId ?? "").Replace("'", "''");

            string lsSql = "";
            // Main query: one row per package, release and deploy entry joined for the software.
            // Each scalar subquery uses top(1), so a meta entry with several matching rows adds no
            // extra rows. A missing entry gives NULL in that column.
            lsSql += "SELECT pe_Package.PackageTypeId, pe_Package.PackageId, pe_Package.ArchitectureId, pe_Release.ReleaseId, pe_Release.ReleaseName, pe_software.client_id, pe_Software.SoftwareId, pe_DeployXML.DeployId, pe_Package.PackageComment, ";
            lsSql += "(select top(1) sol_family.Id from sol_family where localsoftwareid=pe_software.softwareid) [FamilyId], ";
            // A deploy entry counts as having a dependency when it appears on either side of
            // pe_DeployDependency, as parent or as child.
            lsSql += "(select top(1) [deploydependency_id] FROM pe_DeployDependency WHERE pe_DeployXML.DeployID=pe_DeployDependency.deployxml_id OR pe_DeployXML.DeployID=pe_DeployDependency.deployxmlchild_id) [deploydependency_id], ";
            lsSql += "(select top(1) [id] FROM pe_ReleaseMeta WHERE pe_ReleaseMeta.ReleaseID=pe_Release.releaseid AND [name] like 'prereq%') [prereq], ";
            // CreationTime is the pe_ProductivePackage entry whose Id equals the deploy row's
            // ReleaseID. When there is none the value is NULL, and the date formatting below
            // quietly leaves shelper_creationtime empty.
            lsSql += "(select top(1) [CreationTime] from pe_ProductivePackage where pe_ProductivePackage.Id=pe_DeployXML.ReleaseID) [CreationTime], ";
            lsSql += "(select top(1) [value] from pe_ReleaseMeta where pe_ReleaseMeta.ReleaseId=pe_Release.ReleaseID AND [name]='internalid') [InternalId], ";
            lsSql += "(select top(1) [value] from pe_ReleaseMeta where pe_ReleaseMeta.ReleaseId=pe_Release.ReleaseID AND [name]='role') [role], ";
            // The store id and winget URL come from the family meta of the family whose
            // localsoftwareid is this software. The loop below uses msstoreid to create store
            // rows.
            lsSql += "(select top(1) [value] from sol_Family_Meta join sol_Family on sol_Family.id=sol_Family_Meta.FamilyId where sol_family_meta.Name='microsoftstoreid' and localsoftwareid=pe_software.softwareid) [msstoreid], ";
            lsSql += "(select top(1) [value] from sol_Family_Meta join sol_Family on sol_Family.id=sol_Family_Meta.FamilyId where sol_family_meta.Name='wingeturl' and localsoftwareid = pe_software.softwareid) [winget], ";
            lsSql += "(select top(1) sol_family.SelectMedia from sol_family where localsoftwareid=pe_software.softwareid) [SelectMedia], ";
            // Counts the assignments per deploy entry with count rather than top(1), so it is 0,
            // never NULL, when there are none.
            lsSql += "(select count([pe_assignment].ID) from pe_assignment where pe_Assignment.DeployId=pe_DeployXML.DeployId) [assignmentcount], ";
            lsSql += "(select top(1) [softwaregroup_id] from pe_SoftwareGroupContent where pe_SoftwareGroupContent.deploy_id=pe_DeployXML.deployid) [softwaregroup_id] ";
            lsSql += "FROM pe_Package ";
            lsSql += "JOIN pe_Release ON pe_Release.PackageId=pe_Package.PackageId ";
            lsSql += "JOIN pe_Software ON pe_Software.SoftwareId=Pe_Package.SoftwareId ";
            lsSql += "JOIN pe_DeployXML ON pe_DeployXML.ReleaseId=pe_Release.ReleaseId ";
            lsSql += "WHERE pe_Software.[SoftwareId]='" + lsSoftwareIdSql + "' ";
            // Sorts by the release name as text, descending. The last row processed in the loop is
            // therefore the lowest name, and its familyid is the one the winget step uses.
            lsSql += "ORDER BY [ReleaseName] DESC";

            writeToLogFileX(lsSql, ClueLogLevel._2_INFO);

            // Set again for each processed row in the main loop. After the loop it holds the last
            // row's familyid, or stays empty when the main query returned no rows.
            string lsFamilyId = "";

            // Reference tables are loaded in full once and then searched in memory with
            // DataTable.Select for every row, instead of querying per row.
            DataTable dtOS = clsDB.GetDataTable("SELECT * FROM [pe_os]", true);
            DataTable dtStatus = clsDB.GetDataTable("SELECT * FROM [pe_status]", true);
            DataTable dtTrc = clsDB.GetDataTable("SELECT * FROM [cus_trc_groups]", true);
            DataTable dtProductive = clsDB.GetDataTable("SELECT * FROM [pe_ProductivePackage]", true);
            // Joins package languages to the language names, so each row here carries the
            // PackageID and the abbreviation used for the language text.
            DataTable dtLanguages = clsDB.GetDataTable("SELECT * FROM [pe_PackageLanguages] JOIN [pe_Language] ON [pe_Language].Language_ID=[pe_PackageLanguages].LanguageId ORDER BY [CountryCode] ASC", true);
            // Only the row count of this table is used: if it has any row, every row in the result
            // gets the download icon.
            DataTable dtGuideLine = clsDB.GetDataTable("select * from [obk_GuideLine]", true);

            // Both tables start with no columns. The check Columns.Count == 0 below marks them as
            // not loaded yet, so each file is read at most once per call, on the first row that
            // needs it.
            DataTable dtDataMsStore = new DataTable();
            DataTable dtDataWinget = new DataTable();

            // The second argument true is passed to every GetDataTable call in this method.
            DataTable res = clsDB.GetDataTable(lsSql, true);

            // These helper columns are added to the result itself, so database rows and generated
            // rows share one schema and the caller can bind a single table.
            res.Columns.Add("shelper_imagebtnedit", typeof(string));
            res.Columns.Add("simage_packagetype", typeof(string));
            res.Columns.Add("simage_architecture", typeof(string));
            res.Columns.Add("shelper_architecture", typeof(string));
            res.Columns.Add("shelper_imagebtnrelease", typeof(string));
            res.Columns.Add("shelper_imagebtnguideline", typeof(string));
            res.Columns.Add("shelper_releasetooltip", typeof(string));
            res.Columns.Add("shelper_imagelanguage", typeof(string));
            res.Columns.Add("shelper_creationtime", typeof(string));
            res.Columns.Add("shelper_calculatedversion", typeof(string));
            res.Columns.Add("shelper_calculatedversionzeroed", typeof(string));
            res.Columns.Add("shelper_msixfile", typeof(string));
            res.Columns.Add("shelper_pkgfile", typeof(string));
            res.Columns.Add("shelper_uploadprotected", typeof(string));
            res.Columns.Add("shelper_image", typeof(string));
            res.Columns.Add("shelper_msstoreid", typeof(string));
            res.Columns.Add("shelper_winget", typeof(string));
            res.Columns.Add("shelper_source", typeof(string));

            // clsString computes the two version forms from a release name or version string; it
            // is used for database rows and generated rows alike.
            var clsString = new clsString();

            // Clone copies the schema, including the helper columns just added, but no rows. Store
            // rows are gathered here instead of in res because res.Rows is being enumerated while
            // they are created; they are copied into res after the loop.
            DataTable dtMsStorePackages = res.Clone();

            string lsClientId = string.Empty;
            // Takes the client id from the first row only, then leaves the loop. With no rows it
            // stays empty, which affects the guideline queries and the msix folder path below.
            foreach (DataRow drF in res.Rows)
            {
                try
                {
                    lsClientId = drF["client_id"].ToString();
                    break;
                }
                catch
                {
                }
            }

            //preload settings
            DataTable dtShop = clsDB.GetDataTable("select * from obk_Guideline join obk_GuidelineMeta on obk_GuidelineMeta.GuidelineId=obk_Guideline.Id where clientid='" + lsClientId.Replace("'", "''") + "' and name='shopintunenaming'", true);
            foreach (DataRow dr in dtShop.Rows)
            {
                if (dr["value"].ToString() != "")
                {
                    string lsShopIntuneNaming = dr["value"].ToString();
                }
            }

            //shopintuneuploadasdraft
            string lsShopIntuneUpoadAsDraft = "";
            // Reads every guideline meta entry named like shopintuneuploadasdraft. The loop keeps
            // the value of the last row returned.
            foreach (DataRow dr in clsDB.GetDataTable("select * from obk_GuidelineMeta join obk_Guideline on obk_Guideline.Id=obk_guidelineMeta.guidelineid where [name] like 'shopintuneuploadasdraft'", true).Rows)
            {
                    lsShopIntuneUpoadAsDraft = dr["value"].ToString();
            }

            try
            {
                // Main enrichment pass over the database rows. It is inside one try, so an
                // exception that no inner catch handles ends the pass for the rows still left, and
                // lsFamilyId keeps the value of the last row reached.
                foreach (DataRow dr in res.Rows)
                {
                    lsFamilyId = dr["familyid"].ToString();

                    // Cleared first, then set to the draft value only when that value is
                    // non-empty, so the column is never left null.
                    dr["shelper_uploadprotected"] = "";

                    if(lsShopIntuneUpoadAsDraft!="")
                    {
                        dr["shelper_uploadprotected"] = lsShopIntuneUpoadAsDraft;
                    }


                    try
                    {
                        // Formats as yyyy-MM-dd. When creationtime is DBNull or not a date, the
                        // conversion throws, the empty catch swallows it, and the column stays
                        // null.
                        dr["shelper_creationtime"] = System.Convert.ToDateTime(dr["creationtime"]).ToString("yyyy-MM-dd");
                    }
                    catch
                    {
                    }
                    dr["shelper_imagebtnguideline"] = "";
                    if (dtGuideLine.Rows.Count > 0)
                    {
                        dr["shelper_imagebtnguideline"] = lsApplicationPath + "/Content/images/download.svg";
                    }
                    // The package type icon file name is the package type id itself, so every type
                    // needs a matching svg under Content/images.
                    dr["simage_packagetype"] = lsApplicationPath + "/Content/images/packagetype" + dr["packagetypeid"].ToString() + ".svg";

                    // Defaults to x86, then compares the upper-cased architecture id with three
                    // known ids, for x64, arm and arm64. Any other id keeps the x86 label.
                    dr["simage_architecture"] = lsApplicationPath + "/Content/images/archx86.svg";
                    dr["shelper_architecture"] = "x86";

                    if (dr["architectureid"].ToString().ToUpper() == "303678C9-C5F9-4221-9077-34F5C1F7DF86")
                    {
                        dr["simage_architecture"] = lsApplicationPath + "/Content/images/archx64.svg";
                        dr["shelper_architecture"] = "x64";
                    }
                    if (dr["architectureid"].ToString().ToUpper() == "F246F00B-4B00-49D4-9ECE-71F8EF10517B")
                    {
                        dr["simage_architecture"] = lsApplicationPath + "/Content/images/archarm.svg";
                        dr["shelper_architecture"] = "arm";
                    }
                    if (dr["architectureid"].ToString().ToUpper() == "75A8C98B-0661-4FE8-8B71-E59D55900DA9")
                    {
                        dr["simage_architecture"] = lsApplicationPath + "/Content/images/archarm64.svg";
                        dr["shelper_architecture"] = "arm64";
                    }

                    dr["shelper_imagebtnedit"] = lsApplicationPath + "/Content/images/edit.svg";
                    // Package type id, lower-cased, compared with the four literal ids below.
                    string test = dr["packagetypeid"].ToString().ToLower();

                    // The edit icon becomes the loader gif only when the package type is none of
                    // the four listed and the release id is not an Id in pe_ProductivePackage. In
                    // every other case edit.svg stays.
                    if (test != "6bc9a4c6-11a7-4a76-8698-a0f5aa7d4401"
                        && test != "074f1e15-eb41-4994-8f78-70e7e0578a2b"
                        && test != "97caaa76-76fa-43c6-ab50-94655e4f0219"
                        && test != "3dec7323-c71d-4c55-b167-dc8ab08d5dab"
                        && dtProductive.Select("Id='" + dr["ReleaseId"].ToString() + "'").Length == 0)
                    {
                        dr["shelper_imagebtnedit"] = lsApplicationPath + "/Content/images/ajax-loader.gif";
                    }


                    // Starts with the empty release icon. It switches to the full icon below as
                    // soon as any collection row that is not a computer or computer-group
                    // collection is found.
                    dr["shelper_imagebtnrelease"] = lsApplicationPath + "/Content/images/release_empty_blue.svg";

                    // Builds a space-separated list of language abbreviations for the package,
                    // with a trailing space; for example two languages give "de en ". A failed
                    // Select is logged, and the text built so far stays.
                    dr["shelper_imagelanguage"] = "";
                    try
                    {
                        foreach (DataRow drL in dtLanguages.Select("PackageID='" + dr["packageid"].ToString() + "'"))
                        {
                            dr["shelper_imagelanguage"] += drL["abbreviation"].ToString() + " ";
                        }
                    }
                    catch(System.Exception ex) {
                        writeToLogFileX("languageerror: " + ex.Message, ClueLogLevel._2_INFO);
                    }

                    // Per-row query: every collection this release is deployed to, with status,
                    // and the trc group when the collection title holds a group id. Ordering by
                    // the collection type id as text gives a fixed order to the tooltip lines.
                    foreach (DataRow drC in clsDB.GetDataTable("SELECT * FROM [pe_DeployXMLRelease] JOIN [pe_DeployXML] on [pe_DeployXML].[DeployId]=[pe_DeployXMLRelease].[DeployId] join pe_Collection on pe_Collection.CollectionID=pe_DeployXMLRelease.CollectionID join pe_Status on pe_Status.StatusID=pe_DeployXMLRelease.StatusID left outer join cus_trc_Groups on convert(nvarchar(36),cus_trc_Groups.group_id)=pe_Collection.CollectionTitle WHERE [ReleaseId]='" + dr["ReleaseId"].ToString().Replace("'", "''") + "' ORDER BY CONVERT(nvarchar(36),[CollectionTypeID]) ASC", true).Rows)
                    {
                        // Each collection row has its own try. A missing status or OS match makes
                        // the [0] index throw; that one collection is then logged and skipped, and
                        // the others still add their lines.
                        try
                        {
                            string lsType = drC["CollectionTypeID"].ToString();

                            //Computer AND Computer Group
                            if (lsType == "94990544-77eb-4e29-8593-e2b0f0f240c4" || lsType == "01463bf3-2e83-4951-9048-7a6e0885394c")
                            {
                                // For computer and computer-group collections, the CollectionTitle
                                // holds an OS family id. A line is added only when pe_os knows
                                // that id.
                                if (dtOS.Select("osfamily_id='" + drC["CollectionTitle"].ToString() + "'").Length > 0)
                                {
                                    // Adds the OS line only when its title is not already in the
                                    // tooltip, so several collections for the same OS family give
                                    // one line, carrying the first status found.
                                    if (dr["shelper_releasetooltip"].ToString().IndexOf(dtOS.Select("osfamily_id='" + drC["CollectionTitle"].ToString() + "'")[0]["OSTitle"].ToString()) < 0)
                                    {
                                        dr["shelper_releasetooltip"] += "<img src='" + lsApplicationPath + "/Content/images/packagetype9ec362a5-e60c-44b0-a9cc-bf70ea84ba30.svg'  style='width: 22px; height: 22px;' />&nbsp;" + dtOS.Select("osfamily_id='" + drC["CollectionTitle"].ToString() + "'")[0]["OSTitle"].ToString() + ": " + dtStatus.Select("statusid='" + drC["statusid"].ToString() + "'")[0]["statustitle"].ToString() + "<br />";
                                    }
                                }
                            }
                            else
                            {
                                // Any other collection type marks the release as released, whether
                                // or not a tooltip line follows.
                                dr["shelper_imagebtnrelease"] = lsApplicationPath + "/Content/images/release_full_blue.svg";
                                // The "(all)" collection always adds a line, with no duplicate
                                // check. A trc group adds a line only when its title is not
                                // already present.
                                if (drC["CollectionTitle"].ToString() == "(all)")
                                {
                                    dr["shelper_releasetooltip"] += "<img src='" + lsApplicationPath + "/Content/images/icon_globe_16px.png'  style='width: 22px; height: 22px;' />&nbsp;(all): " + dtStatus.Select("statusid='" + drC["statusid"].ToString() + "'")[0]["statustitle"].ToString() + "<br />";
                                }
                                else if (dtTrc.Select("group_id='" + drC["CollectionTitle"].ToString() + "'").Length > 0)
                                {
                                    if (dr["shelper_releasetooltip"].ToString().IndexOf(dtTrc.Select("group_id='" + drC["CollectionTitle"].ToString() + "'")[0]["sGroupTitle"].ToString()) < 0)
                                    {
                                        dr["shelper_releasetooltip"] += "<img src='" + lsApplicationPath + "/Content/images/icon_globe_16px.png'  style='width: 22px; height: 22px;' />&nbsp;" + dtTrc.Select("group_id='" + drC["CollectionTitle"].ToString() + "'")[0]["sGroupTitle"].ToString() + ": " + dtStatus.Select("statusid='" + drC["statusid"].ToString() + "'")[0]["statustitle"].ToString() + "<br />";
                                    }
                                }
                            }
                        }
                        catch (System.Exception ex) {
                            writeToLogFileX("error: " + ex.Message, ClueLogLevel._2_INFO);
                        }
                    }

                    // Both version columns come from the release name, by the clsString helpers.
                    dr["shelper_calculatedversion"] = clsString.GetCalculatedVersion(dr["ReleaseName"].ToString());
                    dr["shelper_calculatedversionzeroed"] = clsString.GetCalculatedVersionZeroed(dr["ReleaseName"].ToString());


                    // Copies the store id from the subquery. A NULL becomes an empty string, which
                    // skips the store step below.
                    dr["shelper_msstoreid"] = dr["msstoreid"].ToString();
                    try
                    {
                        if (dr["shelper_msstoreid"].ToString() != "")
                        {
                            writeToLogFile("inside msstoreid", ClueLogLevel._2_INFO);
                            // Deduplicates by store id: several database rows with the same family
                            // store id create one store row only, because each new row's
                            // internalid is checked in dtMsStorePackages.
                            if (dtMsStorePackages.Select("internalid='" + dr["shelper_msstoreid"].ToString() + "'").Length == 0)
                            {
                                // Loads msstore.xml once and keeps a copy of its msstore table. If
                                // the file or the table is missing, the exception leaves this step
                                // through the empty catch below, and no store row is made for this
                                // database row.
                                if (dtDataMsStore.Columns.Count == 0)
                                {
                                    DataSet lds = new DataSet();
                                    lds.ReadXml(lsMapPath + "\\content\\msstore.xml");
                                    dtDataMsStore = lds.Tables["msstore"].Copy();
                                    lds.Dispose();
                                }

                                // The architecture id is fixed to the id that the x64 check below
                                // tests, so store rows always show x64 and the arm64 check cannot
                                // match.
                                string lsArchId = "303678C9-C5F9-4221-9077-34F5C1F7DF86";
                                string lsReleaseId = System.Guid.NewGuid().ToString();
                                string lsPackageId = System.Guid.NewGuid().ToString();
                                string lsDeployId = System.Guid.NewGuid().ToString();
                                string lsImage = "";
                                string lsVersion = "1.0.0.0";
                                // Looks up image URL and version by package identifier. When there
                                // are several matches the last one wins; with none the image stays
                                // empty and the version stays 1.0.0.0.
                                foreach (DataRow drMS in dtDataMsStore.Select("packageidentifier='" + dr["shelper_msstoreid"].ToString() + "'"))
                                {
                                    lsImage = drMS["imageurl"].ToString();
                                    lsVersion = drMS["version"].ToString();
                                }

                                // The store row holds only these columns; the main-query columns
                                // not set here stay null.
                                DataRow nr = dtMsStorePackages.NewRow();
                                nr["packagetypeid"] = "5b843ad4-f3ac-4ad0-b9f8-183819879ff6";
                                nr["packageid"] = lsPackageId;
                                nr["deployid"] = lsDeployId;
                                nr["releaseid"] = lsReleaseId;
                                nr["softwareid"] = lsSoftwareId;
                                nr["shelper_image"] = lsImage;
                                nr["packagecomment"] = dr["shelper_msstoreid"].ToString();
                                nr["internalid"] = dr["shelper_msstoreid"].ToString();
                                nr["shelper_msstoreid"] = dr["shelper_msstoreid"].ToString();
                                nr["architectureid"] = lsArchId;
                                nr["simage_architecture"] = lsApplicationPath + "/Content/images/archx86.svg";
                                nr["shelper_architecture"] = "x86";
                                if (nr["architectureid"].ToString().ToUpper() == "303678C9-C5F9-4221-9077-34F5C1F7DF86")
                                {
                                    nr["simage_architecture"] = lsApplicationPath + "/Content/images/archx64.svg";
                                    nr["shelper_architecture"] = "x64";
                                }
                                if (nr["architectureid"].ToString().ToLower() == "75a8c98b-0661-4fe8-8b71-e59d55900da9")
                                {
                                    nr["simage_architecture"] = lsApplicationPath + "/Content/images/archarm64.svg";
                                    nr["shelper_architecture"] = "arm64";
                                }
                                nr["simage_packagetype"] = lsApplicationPath + "/Content/images/packagetype" + nr["packagetypeid"].ToString() + ".svg";
                                nr["shelper_imagebtnguideline"] = "";
                                if (dtGuideLine.Rows.Count > 0)
                                {
                                    nr["shelper_imagebtnguideline"] = lsApplicationPath + "/Content/images/download.svg";
                                }
                                // Generated rows carry the fixed language text MUI instead of a
                                // list of abbreviations.
                                nr["shelper_imagelanguage"] = "MUI";

                                writeToLogFileX("msix version", ClueLogLevel._2_INFO);
                                nr["shelper_calculatedversion"] = clsString.GetCalculatedVersion(lsVersion);
                                nr["shelper_calculatedversionzeroed"] = clsString.GetCalculatedVersionZeroed(lsVersion);

                                dtMsStorePackages.Rows.Add(nr);
                            }
                        }
                    }
                    catch
                    { 
                    }

                }
            }
            catch (System.Exception ex) {
                // Logs the error that ended the main pass. The steps below still run with whatever
                // rows were already enriched.
                writeToLogFileX("error library: " + ex.Message, ClueLogLevel._2_INFO);
            }

            // Copies the collected store rows into res column by column. The names match because
            // dtMsStorePackages is a clone of res.
            foreach (DataRow dr in dtMsStorePackages.Rows)
            {
                DataRow nr = res.NewRow();
                foreach (DataColumn dc in dtMsStorePackages.Columns)
                {
                    nr[dc.ColumnName] = dr[dc.ColumnName];
                }
                res.Rows.Add(nr);
            }

            writeToLogFileX("adding msix " + res.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            //MSIX
            try
            {
                // A null software id throws here, inside the try, so the whole MSIX step is
                // skipped and only the error is logged.
                writeToLogFileX(lsSoftwareId.ToLower(), ClueLogLevel._2_INFO);
                // MSIX files are read from lsMapPath\cluebizdata\clients\<client id>\msix, without
                // subfolders. When no client id was found, the path has an empty client segment.
                if (System.IO.Directory.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\msix"))
                {
                    foreach (string s in System.IO.Directory.GetFiles(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\msix", "*.msix", System.IO.SearchOption.TopDirectoryOnly))
                    {

                        // A file belongs to this software when its name, ignoring case, starts
                        // with the software id; for example "<softwareid>-1.2.3-x64.msix".
                        if (Path.GetFileName(s).ToLower().StartsWith(lsSoftwareId.ToLower()))
                        {
                            writeToLogFileX("libarygetdatarelease: " + s, ClueLogLevel._2_INFO);
                                // This default id matches neither check below, so the label falls
                                // back to x86. "-x64" switches to the x64 id; "-arm64" is tested
                                // second and wins when a name holds both.
                                string lsArchId = "CB0CDBC3-C691-4374-B221-729C90461821";
                            if (Path.GetFileName(s).ToLower().Contains("-x64"))
                            {
                                lsArchId = "303678C9-C5F9-4221-9077-34F5C1F7DF86";
                            }
                            if (Path.GetFileName(s).ToLower().Contains("-arm64"))
                            {
                                lsArchId = "75a8c98b-0661-4fe8-8b71-e59d55900da9";
                            }
                            string lsReleaseId = System.Guid.NewGuid().ToString();
                            string lsPackageId = System.Guid.NewGuid().ToString();
                            string lsDeployId = System.Guid.NewGuid().ToString();

                            DataRow nr = res.NewRow();
                            nr["packagetypeid"] = "0AAAB7BB-D78A-4946-80D3-E96976738168";
                            nr["packageid"] = lsPackageId;
                            nr["deployid"] = lsDeployId;
                            nr["releaseid"] = lsReleaseId;
                            nr["softwareid"] = lsSoftwareId;
                            nr["packagecomment"] = "";

                            // Keeps the file name without its extension, so the file can be found
                            // again.
                            nr["shelper_msixfile"] = Path.GetFileNameWithoutExtension(s);


                            string lsVersion = "1.0.0.0";
                            try
                            {
                                // Takes the first dotted number run in the file name:
                                // "app-1.2.3-x64" gives "1.2.3". With no match, Matches[0] throws,
                                // the catch swallows it, and the version stays 1.0.0.0.
                                System.Text.RegularExpressions.Regex v = new System.Text.RegularExpressions.Regex("\\d+(\\.\\d+)+");
                                string test = v.Matches(Path.GetFileNameWithoutExtension(s))[0].Value;
                                if (test != "")
                                {
                                    lsVersion = test;
                                }
                            }
                            catch
                            {
                            }

                            nr["architectureid"] = lsArchId;
                            nr["simage_architecture"] = lsApplicationPath + "/Content/images/archx86.svg";
                            nr["shelper_architecture"] = "x86";
                            if (nr["architectureid"].ToString().ToUpper() == "303678C9-C5F9-4221-9077-34F5C1F7DF86")
                            {
                                nr["simage_architecture"] = lsApplicationPath + "/Content/images/archx64.svg";
                                nr["shelper_architecture"] = "x64";
                            }
                            if (nr["architectureid"].ToString().ToLower() == "75a8c98b-0661-4fe8-8b71-e59d55900da9")
                            {
                                nr["simage_architecture"] = lsApplicationPath + "/Content/images/archarm64.svg";
                                nr["shelper_architecture"] = "arm64";
                            }
                            nr["simage_packagetype"] = lsApplicationPath + "/Content/images/packagetype" + nr["packagetypeid"].ToString() + ".svg";
                            nr["shelper_imagebtnguideline"] = "";
                            if (dtGuideLine.Rows.Count > 0)
                            {
                                nr["shelper_imagebtnguideline"] = lsApplicationPath + "/Content/images/download.svg";
                            }
                            nr["shelper_imagelanguage"] = "MUI";


                            writeToLogFileX("msix version", ClueLogLevel._2_INFO);
                            nr["shelper_calculatedversion"] = clsString.GetCalculatedVersion(lsVersion);
                            nr["shelper_calculatedversionzeroed"] = clsString.GetCalculatedVersionZeroed(lsVersion);
                            // shelper_source marks where a generated row came from: msix, family
                            // or winget. Database rows and store rows leave it null.
                            nr["shelper_source"] = "msix";

                            res.Rows.Add(nr);
                        }
                    }
                }
            }
            catch(System.Exception ex)
            {
                // Any failure in the MSIX step, such as a missing directory permission, stops the
                // remaining files of that step only.
                writeToLogFileX("error: " + ex.Message, ClueLogLevel._2_INFO);
            }
            writeToLogFileX("done adding msix " + res.Rows.Count.ToString(), ClueLogLevel._2_INFO);


            //Family
            foreach (DataRow dr in clsDB.GetDataTable("select *, (select top(1) [value] from sol_Family_Meta where FamilyId=sol_Family.id and sol_Family_Meta.Name='microsoftstoreid') [msstoreid] from sol_family where id='" + lsSoftwareIdSql + "'", true).Rows)
            {
                // Family step: one row for each sol_family entry whose id equals the software id.
                // It reloads msstore.xml only if the store step did not already load it. A failed
                // load leaves the table without columns.
                try
                {
                    if (dtDataMsStore.Columns.Count == 0)
                    {
                        DataSet lds = new DataSet();
                        lds.ReadXml(lsMapPath + "\\content\\msstore.xml");
                        dtDataMsStore = lds.Tables["msstore"].Copy();
                        lds.Dispose();
                    }
                }
                catch
                {
                }


                    // This id matches neither check below, so family rows always show x86.
                    string lsArchId = "CB0CDBC3-C691-4374-B221-729C90461821";
                    string lsReleaseId = System.Guid.NewGuid().ToString();
                    string lsPackageId = System.Guid.NewGuid().ToString();
                    string lsDeployId = System.Guid.NewGuid().ToString();
                    string lsImage = "";
                string lsVersion = "1.0.0.0";
                try
                {
                    foreach (DataRow drMS in dtDataMsStore.Select("packageidentifier='" + dr["msstoreid"].ToString() + "'"))
                    {
                        lsImage = drMS["imageurl"].ToString();
                        lsVersion = drMS["version"].ToString();
                    }
                }
                catch
                {
                }

                    DataRow nr = res.NewRow();
                    // Family rows set familyid from the family entry itself, unlike store rows,
                    // which leave it null.
                    nr["familyid"] = dr["id"].ToString();
                    nr["packagetypeid"] = "5b843ad4-f3ac-4ad0-b9f8-183819879ff6";
                    nr["packageid"] = lsPackageId;
                    nr["deployid"] = lsDeployId;
                    nr["releaseid"] = lsReleaseId;
                    nr["softwareid"] = lsSoftwareId;
                    nr["shelper_image"] = lsImage;
                    nr["packagecomment"] = dr["msstoreid"].ToString();
                    nr["internalid"] = dr["msstoreid"].ToString();
                    nr["shelper_msstoreid"] = dr["msstoreid"].ToString();
                    nr["architectureid"] = lsArchId;
                    nr["simage_architecture"] = lsApplicationPath + "/Content/images/archx86.svg";
                    nr["shelper_architecture"] = "x86";
                    if (nr["architectureid"].ToString().ToUpper() == "303678C9-C5F9-4221-9077-34F5C1F7DF86")
                    {
                        nr["simage_architecture"] = lsApplicationPath + "/Content/images/archx64.svg";
                        nr["shelper_architecture"] = "x64";
                    }
                    if (nr["architectureid"].ToString().ToLower() == "75a8c98b-0661-4fe8-8b71-e59d55900da9")
                    {
                        nr["simage_architecture"] = lsApplicationPath + "/Content/images/archarm64.svg";
                        nr["shelper_architecture"] = "arm64";
                    }
                    nr["simage_packagetype"] = lsApplicationPath + "/Content/images/packagetype" + nr["packagetypeid"].ToString() + ".svg";
                    nr["shelper_imagebtnguideline"] = "";
                    if (dtGuideLine.Rows.Count > 0)
                    {
                        nr["shelper_imagebtnguideline"] = lsApplicationPath + "/Content/images/download.svg";
                    }
                    nr["shelper_imagelanguage"] = "MUI";


                    writeToLogFileX("msix version", ClueLogLevel._2_INFO);
                    nr["shelper_calculatedversion"] = clsString.GetCalculatedVersion(lsVersion);
                    nr["shelper_calculatedversionzeroed"] = clsString.GetCalculatedVersionZeroed(lsVersion);
                    nr["shelper_source"] = "family";

                    res.Rows.Add(nr);
                }

            //Winget
            string lsWingetSql = "";
            // Winget step: reads the family's winget URL and its three legacy flags, but only when
            // the family's SelectMedia is store, for the family id left by the main pass.
            lsWingetSql += "select *, ";
            lsWingetSql += "(select top(1) [value] from sol_Family_Meta where FamilyId=sol_Family.id and sol_Family_Meta.Name='wingeturl') [winget], ";
            lsWingetSql += "(select top(1) [value] from sol_Family_Meta where FamilyId=sol_Family.id and sol_Family_Meta.Name='enablelegacyx86') [enablelegacyx86], ";
            lsWingetSql += "(select top(1) [value] from sol_Family_Meta where FamilyId=sol_Family.id and sol_Family_Meta.Name='enablelegacyx64') [enablelegacyx64], ";
            lsWingetSql += "(select top(1) [value] from sol_Family_Meta where FamilyId=sol_Family.id and sol_Family_Meta.Name='enablelegacyarm64') [enablelegacyarm64] ";
            lsWingetSql += "from sol_family where id='" + lsFamilyId.Replace("'", "''") + "' and [SelectMedia]='store'";

            // Each returned family row can add up to three rows below, one for each legacy flag
            // equal to "1".
            DataTable lsDebugDBSettings = clsDB.GetDataTable(lsWingetSql, true);

            foreach (DataRow dr in lsDebugDBSettings.Rows)
            {
                try
                {
                    // Loads the winget data once through solutionGetDataWingetFile. The DataTable
                    // passed by ref is a fresh local that is not read afterwards, and a failure
                    // leaves dtDataWinget without columns.
                    if (dtDataWinget.Columns.Count == 0)
                    {
                        DataTable x = new DataTable();
                        dtDataWinget = solutionGetDataWingetFile(lsMapPath, ref x, false);
                    }
                }
                catch { }


                string debug010 = "wwwwwwiiiiiinnnnnget";
                writeToLogFileX(debug010, ClueLogLevel._2_INFO);

                // The image is an svg named after the family id in the client's solution folder,
                // built from lsClientId and lsFamilyId found earlier.
                string lsImage = "/fragments2/FentatiaData/clients/" + lsClientId + "/solution/" + lsFamilyId + ".svg";
                string lsVersion = "1.0.0.0";
                try
                {
                    // The version is the packageversion of the last winget entry matching the
                    // family's winget URL. With no match, or no loaded data, it stays 1.0.0.0.
                    foreach (DataRow drMS in dtDataWinget.Select("packageidentifier='" + dr["winget"].ToString() + "'"))
                    {
                        lsVersion = drMS["packageversion"].ToString();
                        
                        try
                        {
                            string lsInstallerType = drMS["installertype"].ToString();
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }

                // Only the exact string "1" enables a row; NULL or any other value adds nothing.
                if (dr["enablelegacyx86"].ToString() == "1")
                {
                    writeToLogFileX("enablelegacyx86", ClueLogLevel._2_INFO);
                    string lsReleaseId = System.Guid.NewGuid().ToString();
                    string lsPackageId = System.Guid.NewGuid().ToString();
                    string lsDeployId = System.Guid.NewGuid().ToString();

                    DataRow nr = res.NewRow();
                    nr["familyid"] = dr["id"].ToString();
                    // Default package type id, replaced when the family type is msi. The try keeps
                    // the default when the type column is missing or unreadable.
                    nr["packagetypeid"] = "6378d171-4b90-4f88-9f22-8e1585aede05";
                    try
                    {
                        if (dr["type"].ToString() == "msi")
                        {
                            nr["packagetypeid"] = "0621f957-be61-4ba3-b865-36d8163ab15a";
                        }
                    }
                    catch { }
                    nr["packageid"] = lsPackageId;
                    nr["deployid"] = lsDeployId;
                    nr["releaseid"] = lsReleaseId;
                    nr["softwareid"] = lsSoftwareId;
                    nr["shelper_image"] = lsImage;
                    nr["packagecomment"] = dr["winget"].ToString();
                    nr["internalid"] = dr["winget"].ToString();
                    nr["shelper_winget"] = dr["winget"].ToString();
                    // Architecture and label are set directly here, with no comparison against the
                    // known ids as in the other steps.
                    nr["architectureid"] = "CB0CDBC3-C691-4374-B221-729C90461821";
                    nr["simage_architecture"] = lsApplicationPath + "/Content/images/archx86.svg";
                    nr["shelper_architecture"] = "x86";
                    
                    nr["simage_packagetype"] = lsApplicationPath + "/Content/images/packagetype" + nr["packagetypeid"].ToString() + ".svg";
                    nr["shelper_imagebtnguideline"] = "";
                    if (dtGuideLine.Rows.Count > 0)
                    {
                        nr["shelper_imagebtnguideline"] = lsApplicationPath + "/Content/images/download.svg";
                    }
                    nr["shelper_imagelanguage"] = "MUI";


                    writeToLogFileX("msix version", ClueLogLevel._2_INFO);
                    nr["shelper_calculatedversion"] = clsString.GetCalculatedVersion(lsVersion);
                    nr["shelper_calculatedversionzeroed"] = clsString.GetCalculatedVersionZeroed(lsVersion);
                    nr["shelper_source"] = "winget";

                    res.Rows.Add(nr);

                }

                // Same as the x86 row, but with the x64 architecture id, label and icon, and the
                // same two package type ids.
                if (dr["enablelegacyx64"].ToString() == "1")
                {
                    writeToLogFileX("enablelegacyx64", ClueLogLevel._2_INFO);
                    string lsReleaseId = System.Guid.NewGuid().ToString();
                    string lsPackageId = System.Guid.NewGuid().ToString();
                    string lsDeployId = System.Guid.NewGuid().ToString();

                    DataRow nr = res.NewRow();
                    nr["familyid"] = dr["id"].ToString();
                    nr["packagetypeid"] = "6378d171-4b90-4f88-9f22-8e1585aede05";
                    try
                    {
                        if (dr["type"].ToString() == "msi")
                        {
                            nr["packagetypeid"] = "0621f957-be61-4ba3-b865-36d8163ab15a";
                        }
                    }
                    catch { }
                    nr["packageid"] = lsPackageId;
                    nr["deployid"] = lsDeployId;
                    nr["releaseid"] = lsReleaseId;
                    nr["softwareid"] = lsSoftwareId;
                    nr["shelper_image"] = lsImage;
                    nr["packagecomment"] = dr["winget"].ToString();
                    nr["internalid"] = dr["winget"].ToString();
                    nr["shelper_winget"] = dr["winget"].ToString();
                    nr["architectureid"] = "303678C9-C5F9-4221-9077-34F5C1F7DF86";
                    nr["shelper_architecture"] = "x64";
                    nr["simage_architecture"] = lsApplicationPath + "/Content/images/archx64.svg";
                    nr["simage_packagetype"] = lsApplicationPath + "/Content/images/packagetype" + nr["packagetypeid"].ToString() + ".svg";
                    nr["shelper_imagebtnguideline"] = "";
                    if (dtGuideLine.Rows.Count > 0)
                    {
                        nr["shelper_imagebtnguideline"] = lsApplicationPath + "/Content/images/download.svg";
                    }
                    nr["shelper_imagelanguage"] = "MUI";


                    writeToLogFileX("msix version", ClueLogLevel._2_INFO);
                    nr["shelper_calculatedversion"] = clsString.GetCalculatedVersion(lsVersion);
                    nr["shelper_calculatedversionzeroed"] = clsString.GetCalculatedVersionZeroed(lsVersion);
                    nr["shelper_source"] = "winget";

                    res.Rows.Add(nr);

                }

                // The arm64 row uses its own pair of package type ids, for the default and for
                // msi, unlike the x86 and x64 rows.
                if (dr["enablelegacyarm64"].ToString() == "1")
                {
                    writeToLogFileX("enablelegacyarm64", ClueLogLevel._2_INFO);
                    string lsReleaseId = System.Guid.NewGuid().ToString();
                    string lsPackageId = System.Guid.NewGuid().ToString();
                    string lsDeployId = System.Guid.NewGuid().ToString();

                    DataRow nr = res.NewRow();
                    nr["familyid"] = dr["id"].ToString();
                    nr["packagetypeid"] = "01b4f2b3-7b40-4b83-9b5c-7378557c4753";
                    try
                    {
                        if (dr["type"].ToString() == "msi")
                        {
                            nr["packagetypeid"] = "75d411ae-face-4148-a789-a450621b8a57";
                        }
                    }
                    catch { }
                    nr["packageid"] = lsPackageId;
                    nr["deployid"] = lsDeployId;
                    nr["releaseid"] = lsReleaseId;
                    nr["softwareid"] = lsSoftwareId;
                    nr["shelper_image"] = lsImage;
                    nr["packagecomment"] = dr["winget"].ToString();
                    nr["internalid"] = dr["winget"].ToString();
                    nr["shelper_winget"] = dr["winget"].ToString();
                    nr["architectureid"] = "75a8c98b-0661-4fe8-8b71-e59d55900da9";
                    nr["shelper_architecture"] = "arm64";
                    nr["simage_architecture"] = lsApplicationPath + "/Content/images/archarm64.svg";
                    nr["simage_packagetype"] = lsApplicationPath + "/Content/images/packagetype" + nr["packagetypeid"].ToString() + ".svg";
                    nr["shelper_imagebtnguideline"] = "";
                    if (dtGuideLine.Rows.Count > 0)
                    {
                        nr["shelper_imagebtnguideline"] = lsApplicationPath + "/Content/images/download.svg";
                    }
                    nr["shelper_imagelanguage"] = "MUI";


                    writeToLogFileX("msix version", ClueLogLevel._2_INFO);
                    nr["shelper_calculatedversion"] = clsString.GetCalculatedVersion(lsVersion);
                    nr["shelper_calculatedversionzeroed"] = clsString.GetCalculatedVersionZeroed(lsVersion);
                    nr["shelper_source"] = "winget";

                    res.Rows.Add(nr);

                }

            }

            // Restores READ COMMITTED before the connection is closed. This runs only when no
            // exception has escaped above; several steps before it have no catch of their own.
            clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            clsDB.Connected = false;
            clsDB = null;

            // Row order: database rows sorted by release name, then store, MSIX, family and winget
            // rows in that order. The appended rows are not sorted again.
            return res;
        }

    }
}
