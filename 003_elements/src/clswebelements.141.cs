/*
 * Builds the release list the shop shows for one software id and returns it as a DataTable whose
 * columns are all strings. Rows come from four sources in this order: database releases with their
 * languages and shop assignment, .msix files in one client folder on disk, Microsoft Store
 * versions listed in content\msstore.xml, and winget versions for the resolved family. All rows
 * then receive the family id, version helper columns and a translated package-type label. MSIX and
 * App-V rows below the highest MSIX version get their released value overwritten, and App-V rows
 * may be added that mirror released MSIX rows. A single database connection, opened near the
 * start, serves every query and is closed just before the table is returned.
 */
using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;

namespace elements
{
public partial class clsWebElements
    {
        /// <summary>
        /// lsShopClientId only narrows the released lookup for database releases, lsLanguage only
        /// picks translations, and lsMapPath is the root folder for every file read here.
        /// lsApplicationPath is not read in this method.
        /// </summary>
        public static DataTable publicShopGetReleaseTable(string lsSoftwareId, string lsShopClientId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            // dt55 holds the translation table that TranslateItem receives by ref later on. It
            // stays an empty table when menu.xml is missing or cannot be read.
            DataTable dt55 = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet ds55 = new DataSet();
                    ds55.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // The translation data is the second table of the DataSet built from menu.xml.
                    // If the file has fewer tables or is malformed, the exception is swallowed and
                    // dt55 keeps the empty table created above.
                    dt55 = ds55.Tables[1].Copy();
                }
                catch
                {
                }
            }

            clsDB db = new clsDB("");
            db.ConnectionString = lsConnectionString;
            db.Connected = true;
            writeToLogFile("publicShopGetReleaseTable " + lsSoftwareId, WelraNex.ClueLogLevel._2_INFO);

            // Single quotes are doubled because both ids are pasted into SQL string literals. A
            // null id becomes an empty string, so the queries run and simply match nothing.
            string lsSoftwareIdSql = (lsSoftwareId ?? "").Replace("'", "''");
            string lsShopClientIdSql = (lsShopClientId ?? "").Replace("'", "''");

            // g receives the resolved family id. A family whose id equals lsSoftwareId is checked
            // first. A family whose localsoftwareid equals it is checked second and overrides the
            // first result. Within each query the last row wins. If neither query matches, g stays
            // empty, and later family-based steps then find nothing.
            string g = "";
            foreach (DataRow rwx in db.GetDataTable("select * from sol_family where id='" + lsSoftwareIdSql + "'", true).Rows)
            {
                g = rwx["id"].ToString();
            }
            foreach (DataRow rwx in db.GetDataTable("select * from sol_family where localsoftwareid='" + lsSoftwareIdSql + "'", true).Rows)
            {
                g = rwx["id"].ToString();
            }
            // familytable is the resolved family row plus its enableappvconvert meta value. It is
            // read only at the App-V conversion step near the end.
            DataTable familytable = db.GetDataTable("select *, (select top(1) [value] from sol_family_meta where name='enableappvconvert' and sol_family_meta.familyid=sol_family.id) [enableappvconvert] from sol_family where sol_family.id='" + g.Replace("'", "''") + "'", true);
            writeToLogFile("familytable has " + familytable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);

            // actual releases
            DataTable ldt = db.GetDataTable("select pe_Release.ReleaseID, [deployid], [packagetypeid], [architectureid], [ReleaseName], " +
                                            "(select top(1) tableid from pe_DeployXMLRelease join pe_Collection on pe_Collection.CollectionID=pe_deployxmlrelease.CollectionID join cus_trc_Groups on CONVERT(nvarchar(36),cus_trc_Groups.group_id)=pe_Collection.CollectionTitle and cus_trc_Groups.sGroupTitle='shop' and cus_trc_Groups.client_id='" + lsShopClientIdSql + "' and pe_DeployXMLRelease.DeployID=pe_DeployXML.DeployID) [releasedhelper], " +
                                            "(select top(1) pe_ProductivePackage.Size from pe_ProductivePackage where pe_ProductivePackage.id=pe_Release.ReleaseID) [size], " +
                                            "(select top(1) pe_ProductivePackage.CreationTime from pe_ProductivePackage where pe_ProductivePackage.id=pe_Release.ReleaseID) [CreationTime] " +
                                            "from pe_Package join pe_Release on pe_Release.PackageID=pe_Package.PackageID join pe_DeployXML on pe_deployxml.ReleaseID=pe_Release.ReleaseID where pe_package.SoftwareID='" + lsSoftwareIdSql + "'", true);
            // actual releaselanguages
            DataTable languagetable = db.GetDataTable("select * from pe_PackageLanguages join pe_language on pe_language.language_id=pe_PackageLanguages.LanguageID join pe_Package on pe_Package.PackageID=pe_PackageLanguages.PackageID join pe_Release on pe_Release.PackageID=pe_Package.PackageID join pe_DeployXML on pe_deployxml.ReleaseID=pe_Release.ReleaseID where pe_Package.SoftwareID='" + lsSoftwareIdSql + "'", true);

            // internal sources
            ldt.Columns.Add("released", typeof(string));
            // The query above lists one row per deploy entry of each release of the software's
            // packages. releasedhelper is non-null only when that deploy entry belongs to a
            // collection titled after a group named 'shop' for the given client. Size and
            // CreationTime come from the matching productive package. The columns added here are
            // the ones that the file, store and winget rows fill in later.
            ldt.Columns.Add("languages", typeof(string));
            ldt.Columns.Add("releasedate", typeof(string));
            ldt.Columns.Add("source", typeof(string));
            ldt.Columns.Add("familyid", typeof(string));
            // Only rows from the database query exist at this point. Rows added further down fill
            // these columns themselves.
            foreach (DataRow rw in ldt.Rows)
            {
                // A null releasedhelper turns into an empty string, so a release without a shop
                // assignment for this client ends up with an empty released value.
                rw["released"] = rw["releasedhelper"].ToString();
                rw["languages"] = "";
                // Collects the language abbreviations for this deploy id. Each one is stored with
                // a trailing semicolon, and the IndexOf check skips any abbreviation that is
                // already present.
                foreach (DataRow rwl in languagetable.Select("deployid='" + rw["deployid"].ToString() + "'"))
                {
                    if (rw["languages"].ToString().IndexOf(rwl["abbreviation"].ToString() + ";") == -1) { rw["languages"] = rw["languages"].ToString() + rwl["abbreviation"].ToString() + ";"; }
                }
                // Removes the final semicolon. For example, "EN;DE;" becomes "EN;DE". Rows with no
                // languages stay empty.
                if (rw["languages"].ToString().EndsWith(";")) { rw["languages"] = rw["languages"].ToString().Substring(0, rw["languages"].ToString().Length - 1); }
                // Sorts the abbreviations alphabetically, so "EN;DE" becomes "DE;EN". An empty
                // string splits into one empty item and joins back to "".
                try { rw["languages"] = string.Join(";", rw["languages"].ToString().Split(';').OrderBy(x => x)); } catch { }
                DateTime ldt2 = System.Convert.ToDateTime("2000-01-01");
                // When CreationTime is null or cannot be converted, the 2000-01-01 fallback stays
                // in place. The date is then stored as text in the form "2000-01-01T00:00:00".
                try { ldt2 = System.Convert.ToDateTime(rw["creationtime"]); } catch { }
                rw["releasedate"] = ldt2.ToString("yyyy-MM-ddTHH:mm:ss");
                rw["source"] = "fentatia";
            }
            string lsMessage = "publicdatatable has ";
            writeToLogFile(lsMessage + ldt.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            // Any failure while listing the folder, such as a missing directory, is swallowed. The
            // method then goes on without file-based rows.
            try
            {
                // Only .msix files lying directly in this one client folder are scanned.
                // Subfolders are ignored.
                foreach (ZetaLongPaths.ZlpFileInfo fi in new ZetaLongPaths.ZlpDirectoryInfo(lsMapPath + "\\FentatiaData\\clients\\e2ef5b9c-2757-4399-94b3-9042134c3284\\msix").GetFiles("*.msix", System.IO.SearchOption.TopDirectoryOnly))
                {
                    // The file name is lowercased before the comparison, while lsSoftwareId is
                    // used exactly as passed.
                    if (fi.Name.ToLower().StartsWith(lsSoftwareId))
                    {
                        try
                        {
                            DataRow rw55 = ldt.NewRow();
                            // The release id depends only on the lowercased file name without its
                            // extension. The same id is also used as DeployID and as the released
                            // value, so every file row counts as released.
                            rw55["ReleaseID"] = clsChecksum.CreateGuidFromChecksum(clsChecksum.CreateChecksumFromString(fi.NameWithoutExtension.ToLower()));
                            rw55["DeployID"] = rw55["ReleaseID"].ToString();
                            rw55["packagetypeid"] = "0aaab7bb-d78a-4946-80d3-e96976738168";
                            string pai = "303678c9-c5f9-4221-9077-34f5c1f7df86";
                            // The architecture is x64 unless the lowercased name contains "-x86-".
                            // For example, "...-x86-..." is treated as x86, and any other name is
                            // treated as x64.
                            if (fi.Name.ToLower().Contains("-x86-"))
                            {
                                pai = "cb0cdbc3-c691-4374-b221-729c90461821";
                            }
                            rw55["architectureid"] = pai;
                            // The version is read from the file name after its first 36
                            // characters. A name shorter than that throws, and the catch below
                            // logs the error and skips only that file.
                            rw55["releasename"] = clsString.GetVersionFromFilename(fi.Name.ToLower().Substring(36));
                            rw55["released"] = rw55["ReleaseID"].ToString();
                            rw55["size"] = fi.Length;
                            // File rows get a fixed five-language list. Because that text is
                            // longer than three characters, no language suffix is added to their
                            // label later.
                            rw55["languages"] = "DE;EN;ES;FR;IT";
                            rw55["source"] = "fentatia";
                            DateTime ldt55 = System.Convert.ToDateTime("2000-01-01");
                            // Uses the file's last write time as the release date, with the
                            // 2000-01-01 fallback if the conversion fails.
                            try { ldt55 = System.Convert.ToDateTime(fi.LastWriteTime); } catch { }
                            rw55["releasedate"] = ldt55.ToString("yyyy-MM-ddTHH:mm:ss");
                            writeToLogFile(rw55["DeployID"].ToString() + " " + fi.NameWithoutExtension.ToLower(), WelraNex.ClueLogLevel._2_INFO);
                            ldt.Rows.Add(rw55);
                        }
                        catch (Exception ex55)
                        {
                            // A failure on one file is logged, and scanning moves on to the next
                            // file.
                            writeToLogFile(ex55.Message, WelraNex.ClueLogLevel._2_INFO);
                        }
                    }
                }
            }
            catch
            {
            }

            // ms store
            foreach (DataRow rws in db.GetDataTable("select *, (select top(1) [value] from sol_Family_Meta where sol_Family_Meta.FamilyId=sol_Family.Id and sol_Family_Meta.name='microsoftstoreid') [msstoreid] from sol_Family where id='" + lsSoftwareIdSql + "'", true).Rows)
            {
                // This first store pass handles the family whose id equals lsSoftwareId. It only
                // runs when that family has a non-empty microsoftstoreid meta value.
                if (rws["msstoreid"].ToString() != "")
                {
                    DataTable familymeta = new DataTable();
                    try
                    {
                        writeToLogFile("reading from " + lsMapPath + "\\App_Temp\\detection.xml", WelraNex.ClueLogLevel._2_INFO);
                        DataSet ds = new DataSet();
                        if (System.IO.File.Exists(lsMapPath + "\\App_Temp\\detection.xml"))
                        {
                            familymeta.ReadXml(lsMapPath + "\\App_Temp\\detection.xml");
                        }
                        familymeta = ds.Tables["familymeta"].Copy();
                    }
                    catch { }

                    DataTable storetable = new DataTable();
                    try
                    {
                        writeToLogFile("reading55 from " + lsMapPath + "\\content\\msstore.xml", WelraNex.ClueLogLevel._2_INFO);
                        DataSet ds = new DataSet();
                        if (System.IO.File.Exists(lsMapPath + "\\content\\msstore.xml"))
                        {
                            ds.ReadXml(lsMapPath + "\\content\\msstore.xml");
                        }
                        // An empty DataSet has no table 0, so a missing msstore.xml throws here.
                        // The catch leaves storetable empty, and the Rows.Count check below then
                        // skips this family.
                        storetable = ds.Tables[0].Copy();
                    }
                    catch { }
                    if (storetable.Rows.Count > 0)
                    {
                        // The helper column exists only to sort matching store entries by version.
                        // It is filled only on rows whose packageidentifier equals the family's
                        // store id.
                        storetable.Columns.Add("shelper_calculatedversion", typeof(string));
                        foreach (DataRow rw55 in storetable.Select("packageidentifier='" + rws["msstoreid"].ToString() + "'"))
                        {
                            rw55["shelper_calculatedversion"] = clsString.GetCalculatedVersionZeroed(rw55["version"].ToString());
                        }
                        // Sorting by the helper column is a text sort in descending order, so
                        // store rows are appended from the highest version string to the lowest.
                        foreach (DataRow rw55 in storetable.Select("packageidentifier='" + rws["msstoreid"].ToString() + "'", "shelper_calculatedversion DESC"))
                        {
                            DataRow rw = ldt.NewRow();
                            // Release and deploy id are both set to the family id, so every store
                            // version of the family shares one id. The package type and
                            // architecture are fixed values that the label switches below read as
                            // MSIX and x64.
                            rw["ReleaseID"] = rws["id"].ToString();
                            rw["DeployID"] = rws["id"].ToString();
                            rw["packagetypeid"] = "0aaab7bb-d78a-4946-80d3-e96976738168";
                            string pai = "303678c9-c5f9-4221-9077-34f5c1f7df86";
                            rw["architectureid"] = pai;
                            rw["releasename"] = clsString.GetCalculatedVersion(rw55["version"].ToString());
                            // Store rows get a constant, non-empty released value. The MSIX
                            // version check further down can still overwrite it.
                            rw["released"] = "cb0cdbc3-c691-4374-b221-729c90461821";
                            rw["size"] = "0";
                            // Store size is the parsed integer when it can be converted. Otherwise
                            // it stays "0".
                            try { rw["size"] = Convert.ToInt64(rw55["size"].ToString()).ToString(); } catch { }
                            DateTime ldt551 = System.Convert.ToDateTime("2000-01-01");
                            try { ldt551 = System.Convert.ToDateTime(rw55["lastmodifieddate"].ToString()); } catch { }
                            rw["releasedate"] = ldt551.ToString("yyyy-MM-ddTHH:mm:ss");
                            rw["languages"] = "DE;EN;ES;FR;IT";
                            rw["source"] = "msstore";
                            writeToLogFile(rw["DeployID"].ToString() + " " + rws["msstoreid"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            ldt.Rows.Add(rw);
                        }
                    }
                }
            }
            // This second store pass handles families whose LocalSoftwareId equals lsSoftwareId.
            // It differs from the first pass in three ways: versions go through
            // GetCalculatedVersion before zeroing, releasename holds the zeroed form, and each
            // added row clears released on matching earlier rows.
            foreach (DataRow rws in db.GetDataTable("select *, (select top(1) value from sol_Family_Meta where sol_Family_Meta.FamilyId=sol_Family.id and [name]='microsoftstoreid') [msstoreid] from sol_Family where LocalSoftwareId='" + lsSoftwareIdSql + "'", true).Rows)
            {
                if (rws["msstoreid"].ToString() != "")
                {
                    DataTable familymeta = new DataTable();
                    try
                    {
                        writeToLogFile("reading from " + lsMapPath + "\\App_Temp\\detection.xml", WelraNex.ClueLogLevel._2_INFO);
                        DataSet ds = new DataSet();
                        if (System.IO.File.Exists(lsMapPath + "\\App_Temp\\detection.xml"))
                        {
                            familymeta.ReadXml(lsMapPath + "\\App_Temp\\detection.xml");
                        }
                        familymeta = ds.Tables["familymeta"].Copy();
                    }
                    catch { }

                    DataTable storetable = new DataTable();
                    try
                    {
                        writeToLogFile("reading66 from " + lsMapPath + "\\content\\msstore.xml", WelraNex.ClueLogLevel._2_INFO);
                        DataSet ds = new DataSet();
                        if (System.IO.File.Exists(lsMapPath + "\\content\\msstore.xml"))
                        {
                            ds.ReadXml(lsMapPath + "\\content\\msstore.xml");
                        }
                        storetable = ds.Tables[0].Copy();
                    }
                    catch { }
                    if (storetable.Rows.Count > 0)
                    {
                        storetable.Columns.Add("shelper_calculatedversion", typeof(string));
                        foreach (DataRow rw55 in storetable.Select("packageidentifier='" + rws["msstoreid"].ToString() + "'"))
                        {
                            // The raw store version is normalised first and then zeroed. This sort
                            // key drives the descending order in the next loop.
                            string lsX = clsString.GetCalculatedVersion(rw55["version"].ToString());
                            rw55["shelper_calculatedversion"] = clsString.GetCalculatedVersionZeroed(lsX);
                        }
                        foreach (DataRow rw55 in storetable.Select("packageidentifier='" + rws["msstoreid"].ToString() + "'", "shelper_calculatedversion DESC"))
                        {
                            DataRow rw = ldt.NewRow();
                            rw["ReleaseID"] = rws["id"].ToString();
                            rw["DeployID"] = rws["id"].ToString();
                            rw["packagetypeid"] = "0aaab7bb-d78a-4946-80d3-e96976738168";
                            string pai = "303678c9-c5f9-4221-9077-34f5c1f7df86";
                            rw["architectureid"] = pai;
                            string lsX = clsString.GetCalculatedVersion(rw55["version"].ToString());
                            rw["releasename"] = clsString.GetCalculatedVersionZeroed(lsX);
                            rw["released"] = "cb0cdbc3-c691-4374-b221-729c90461821";
                            rw["size"] = "0";
                            try { rw["size"] = Convert.ToInt64(rw55["size"].ToString()).ToString(); } catch { }
                            DateTime ldt551 = System.Convert.ToDateTime("2000-01-01");
                            try { ldt551 = System.Convert.ToDateTime(rw55["lastmodifieddate"].ToString()); } catch { }
                            rw["releasedate"] = ldt551.ToString("yyyy-MM-ddTHH:mm:ss");
                            rw["source"] = "msstore";
                            rw["languages"] = "DE;EN;ES;FR;IT";
                            writeToLogFile(rw["DeployID"].ToString() + " " + rws["msstoreid"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            try
                            {
                                // Before the new row is added, released is blanked on every row
                                // already in the table that has the same package type and
                                // architecture. The new row is not yet part of ldt, so it keeps
                                // its own value. Among rows of that type and architecture, only
                                // those added after the last clear still carry a non-empty
                                // released value.
                                foreach (DataRow rws2 in ldt.Select("packagetypeid='" + rw["packagetypeid"].ToString() + "' and [architectureid]='" + rw["architectureid"].ToString() + "'"))
                                {
                                    rws2["released"] = "";
                                }
                            }
                            catch
                            {
                            }
                            ldt.Rows.Add(rw);
                        }
                    }
                }
            }

            // The winget query returns the resolved family g only when its selectmedia is 'store'.
            // It also reads the winget package id and the three enablelegacy flags from the family
            // meta data. When g is empty, no rows come back.
            string lsSql55 = "select *, " +
                    "(select top(1) value from sol_Family_Meta where sol_Family_Meta.FamilyId=sol_Family.id and [name]='wingeturl') [wingeturl], " +
                    "(select top(1) value from sol_Family_Meta where sol_Family_Meta.FamilyId=sol_Family.id and [name]='enablelegacyx86') [enablelegacyx86], " +
                    "(select top(1) value from sol_Family_Meta where sol_Family_Meta.FamilyId=sol_Family.id and [name]='enablelegacyx64') [enablelegacyx64], " +
                    "(select top(1) value from sol_Family_Meta where sol_Family_Meta.FamilyId=sol_Family.id and [name]='enablelegacyarm64') [enablelegacyarm64]  " +
                    "from sol_Family where sol_Family.id='" + g.Replace("'", "''") + "' and [selectmedia]='store'";
            writeToLogFile("publicshopgetreleasetable sql is " + lsSql55, WelraNex.ClueLogLevel._2_INFO);
            // winget
            DataTable dtw = db.GetDataTable(lsSql55, true);
            writeToLogFile("publicshopgetreleasetable count is " + dtw.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            // Every returned family row is handled the same way. A row with an empty wingeturl
            // adds nothing.
            foreach (DataRow rws in dtw.Rows)
            {
                writeToLogFile("wingeturl is " + rws["wingeturl"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                if (rws["wingeturl"].ToString() != "")
                {
                    DataTable familymeta = new DataTable();
                    try
                    {
                        writeToLogFile("reading from " + lsMapPath + "\\App_Temp\\detection.xml", WelraNex.ClueLogLevel._2_INFO);
                        DataSet ds = new DataSet();
                        if (System.IO.File.Exists(lsMapPath + "\\App_Temp\\detection.xml"))
                        {
                            familymeta.ReadXml(lsMapPath + "\\App_Temp\\detection.xml");
                        }
                        familymeta = ds.Tables["familymeta"].Copy();
                    }
                    catch { }

                    DataTable wingettable = new DataTable();
                    DataTable wingetservertable = new DataTable();
                    // The second argument is filled by ref. Only the returned table is used after
                    // this call.
                    wingettable = solutionGetDataWingetFile(lsMapPath, ref wingetservertable, false);
                    writeToLogFile("wingettable has " + wingettable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
                    // An empty winget table skips this family. Otherwise, the matching entries get
                    // a zeroed version used as the sort key.
                    if (wingettable.Rows.Count > 0)
                    {
                        writeToLogFile("looking for wingettable", WelraNex.ClueLogLevel._2_INFO);
                        writeToLogFile("looking for wingettable [" + rws["wingeturl"].ToString() + "]", WelraNex.ClueLogLevel._2_INFO);
                        wingettable.Columns.Add("shelper_calculatedversion", typeof(string));
                        foreach (DataRow rw55 in wingettable.Select("packageidentifier='" + rws["wingeturl"].ToString() + "'"))
                        {
                            string lsX = clsString.GetCalculatedVersion(rw55["packageversion"].ToString());
                            rw55["shelper_calculatedversion"] = clsString.GetCalculatedVersionZeroed(lsX);
                        }
                        // These three installer URLs are only written to the log. After the loop
                        // they hold the values from the last row visited, which is the lowest
                        // version in the descending sort. Each read has its own try, so a missing
                        // column leaves that variable unchanged.
                        string installerx86 = "";
                        string installerx64 = "";
                        string installerNeutral = "";
                        try
                        {
                            foreach (DataRow rw55 in wingettable.Select("packageidentifier='" + rws["wingeturl"].ToString() + "'", "shelper_calculatedversion DESC"))
                            {
                                try
                                {
                                    installerx86 = rw55["installerurlx86"].ToString();
                                }
                                catch { }
                                try
                                {
                                    installerx64 = rw55["installerurlx64"].ToString();
                                }
                                catch { }
                                try
                                {
                                    installerNeutral = rw55["installerurlneutral"].ToString();
                                }
                                catch { }
                            }
                        }
                        catch (Exception ex)
                        {
                            writeToLogFile("error " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
                        }
                        writeToLogFile("installerx86 " + installerx86, WelraNex.ClueLogLevel._2_INFO);
                        writeToLogFile("installerx64 " + installerx64, WelraNex.ClueLogLevel._2_INFO);
                        writeToLogFile("installerNeutral " + installerNeutral, WelraNex.ClueLogLevel._2_INFO);
                        // wingettable released
                        try
                        {
                            // Each matching winget version yields up to three rows, one for each
                            // architecture whose enablelegacy flag is exactly "1".
                            foreach (DataRow rw55 in wingettable.Select("packageidentifier='" + rws["wingeturl"].ToString() + "'", "shelper_calculatedversion DESC"))
                            {
                                // x86
                                if (rws["enablelegacyx86"].ToString() == "1")
                                {
                                    writeToLogFile("enablelegacyx86 1", WelraNex.ClueLogLevel._2_INFO);
                                    string lsIdX = rws["id"].ToString();
                                    // The id is the family id with its last two characters
                                    // replaced. For example, a 36-character id ending in "c3d4"
                                    // ends in "c386" for x86, "c364" for x64 and "c365" for arm64.
                                    // An id shorter than 34 characters throws. For x86 and x64 the
                                    // exception reaches the outer catch and ends the whole version
                                    // loop.
                                    lsIdX = lsIdX.Substring(0, 34) + "86";
                                    DataRow rw = ldt.NewRow();
                                    rw["ReleaseID"] = lsIdX;
                                    rw["DeployID"] = lsIdX;
                                    rw["packagetypeid"] = "551c4c56-805a-47df-9d8f-50f7dfbcd513";
                                    try
                                    {
                                        // Entries whose installertype is wix or msi get the second
                                        // legacy type id instead of the first. A missing column
                                        // keeps the first. Both ids map to the same legacy label
                                        // and sort order further down.
                                        if (rw55["installertype"].ToString() == "wix" || rw55["installertype"].ToString() == "msi")
                                        {
                                            rw["packagetypeid"] = "97054a19-a3b6-4213-9a30-ad50d7270344";
                                        }
                                    }
                                    catch { }
                                    // This id is upper case, and the architecture switch below
                                    // lowercases before comparing. It matches neither listed case,
                                    // so the label falls back to its default of x86.
                                    string pai = "CB0CDBC3-C691-4374-B221-729C90461821";
                                    rw["architectureid"] = pai;
                                    string lsX = clsString.GetCalculatedVersion(rw55["packageversion"].ToString());
                                    rw["releasename"] = clsString.GetCalculatedVersionZeroed(lsX);
                                    rw["released"] = "cb0cdbc3-c691-4374-b221-729c90461821";
                                    rw["size"] = "0";
                                    // Size is always "0" for winget rows. The release date comes
                                    // from the winget entry, with the 2000-01-01 fallback.
                                    try { rw["size"] = Convert.ToInt64(0).ToString(); } catch { }
                                    DateTime ldt551 = System.Convert.ToDateTime("2000-01-01");
                                    try { ldt551 = System.Convert.ToDateTime(rw55["releasedate"].ToString()); } catch { }
                                    rw["releasedate"] = ldt551.ToString("yyyy-MM-ddTHH:mm:ss");
                                    rw["languages"] = "DE;EN;ES;FR;IT";
                                    rw["source"] = "winget";
                                    writeToLogFile(rw["DeployID"].ToString() + " " + rws["wingeturl"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                                    try
                                    {
                                        // Blanks released on existing rows of the same package
                                        // type and architecture before adding this row, as in the
                                        // second store pass.
                                        foreach (DataRow rws2 in ldt.Select("packagetypeid='" + rw["packagetypeid"].ToString() + "' and [architectureid]='" + rw["architectureid"].ToString() + "'"))
                                        {
                                            rws2["released"] = "";
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    ldt.Rows.Add(rw);
                                }
                                // x64
                                if (rws["enablelegacyx64"].ToString() == "1")
                                {
                                    writeToLogFile("enablelegacyx64 1", WelraNex.ClueLogLevel._2_INFO);
                                    DataRow rw = ldt.NewRow();
                                    string lsIdX = rws["id"].ToString();
                                    // Same construction as the x86 row, but with "64" as the id
                                    // suffix and the architecture id that the switch below reads
                                    // as x64.
                                    lsIdX = lsIdX.Substring(0, 34) + "64";
                                    rw["ReleaseID"] = lsIdX;
                                    rw["DeployID"] = lsIdX;
                                    rw["packagetypeid"] = "551c4c56-805a-47df-9d8f-50f7dfbcd513";
                                    try
                                    {
                                        if (rw55["installertype"].ToString() == "wix" || rw55["installertype"].ToString() == "msi")
                                        {
                                            rw["packagetypeid"] = "97054a19-a3b6-4213-9a30-ad50d7270344";
                                        }
                                    }
                                    catch { }
                                    string pai = "303678c9-c5f9-4221-9077-34f5c1f7df86";
                                    rw["architectureid"] = pai;
                                    string lsX = clsString.GetCalculatedVersion(rw55["packageversion"].ToString());
                                    rw["releasename"] = clsString.GetCalculatedVersionZeroed(lsX);
                                    rw["released"] = "cb0cdbc3-c691-4374-b221-729c90461821";
                                    rw["size"] = "0";
                                    try { rw["size"] = Convert.ToInt64(0).ToString(); } catch { }
                                    DateTime ldt551 = System.Convert.ToDateTime("2000-01-01");
                                    try { ldt551 = System.Convert.ToDateTime(rw55["releasedate"].ToString()); } catch { }
                                    rw["releasedate"] = ldt551.ToString("yyyy-MM-ddTHH:mm:ss");
                                    rw["languages"] = "DE;EN;ES;FR;IT";
                                    rw["source"] = "winget";
                                    writeToLogFile(rw["DeployID"].ToString() + " " + rws["wingeturl"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                                    try
                                    {
                                        foreach (DataRow rws2 in ldt.Select("packagetypeid='" + rw["packagetypeid"].ToString() + "' and [architectureid]='" + rw["architectureid"].ToString() + "'"))
                                        {
                                            rws2["released"] = "";
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    ldt.Rows.Add(rw);
                                }
                                // arm
                                try
                                {
                                    // The arm64 row has its own try. A failure here is logged as
                                    // "arm is broken" and the loop continues with the next
                                    // version, unlike a failure in the x86 or x64 parts.
                                    if (rws["enablelegacyarm64"].ToString() == "1")
                                    {
                                        DataRow rw = ldt.NewRow();
                                        string lsIdX = rws["id"].ToString();
                                        lsIdX = lsIdX.Substring(0, 34) + "65";
                                        rw["ReleaseID"] = lsIdX;
                                        rw["DeployID"] = lsIdX;
                                        rw["packagetypeid"] = "551c4c56-805a-47df-9d8f-50f7dfbcd513";
                                        try
                                        {
                                            if (rw55["installertype"].ToString() == "wix" || rw55["installertype"].ToString() == "msi")
                                            {
                                                rw["packagetypeid"] = "97054a19-a3b6-4213-9a30-ad50d7270344";
                                            }
                                        }
                                        catch { }
                                        // This id is also upper case, but after lowercasing it
                                        // matches the arm64 case in the switch below.
                                        string pai = "75A8C98B-0661-4FE8-8B71-E59D55900DA9";
                                        rw["architectureid"] = pai;
                                        string lsX = clsString.GetCalculatedVersion(rw55["packageversion"].ToString());
                                        rw["releasename"] = clsString.GetCalculatedVersionZeroed(lsX);
                                        rw["released"] = "cb0cdbc3-c691-4374-b221-729c90461821";
                                        rw["size"] = "0";
                                        try { rw["size"] = Convert.ToInt64(0).ToString(); } catch { }
                                        DateTime ldt551 = System.Convert.ToDateTime("2000-01-01");
                                        try { ldt551 = System.Convert.ToDateTime(rw55["releasedate"].ToString()); } catch { }
                                        rw["releasedate"] = ldt551.ToString("yyyy-MM-ddTHH:mm:ss");
                                        rw["languages"] = "DE;EN;ES;FR;IT";
                                        rw["source"] = "winget";
                                        writeToLogFile(rw["DeployID"].ToString() + " " + rws["wingeturl"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                                        try
                                        {
                                            foreach (DataRow rws2 in ldt.Select("packagetypeid='" + rw["packagetypeid"].ToString() + "' and [architectureid]='" + rw["architectureid"].ToString() + "'"))
                                            {
                                                rws2["released"] = "";
                                            }
                                        }
                                        catch
                                        {
                                        }
                                        ldt.Rows.Add(rw);
                                    }
                                }
                                catch (Exception exArm)
                                {
                                    writeToLogFile("arm is broken " + exArm.Message, WelraNex.ClueLogLevel._2_INFO);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            writeToLogFile("installererror " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
                        }
                    }
                }
            }
            writeToLogFile("now releasetable has " + ldt.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);

            // Copies every row into a table whose columns are all strings. Null values become
            // empty strings, so the text filters below, such as released<>'...', compare plain
            // strings and treat unset values as "".
            DataTable ldtx = new DataTable();
            foreach (DataColumn dcx in ldt.Columns)
            {
                ldtx.Columns.Add(dcx.ColumnName, typeof(string));
            }
            // copy all values as strings
            foreach (DataRow rwx in ldt.Rows)
            {
                DataRow rwl = ldtx.NewRow();
                foreach (DataColumn dcx in ldt.Columns)
                {
                    rwl[dcx.ColumnName] = rwx[dcx.ColumnName].ToString();
                }
                ldtx.Rows.Add(rwl);
            }

            // The try covers the case where a column of that name already exists, which would make
            // Add throw.
            try { ldtx.Columns.Add("softwareid", typeof(string)); } catch { }
            ldtx.Columns.Add("shelper_calculatedversion", typeof(string));
            ldtx.Columns.Add("shelper_calculatedversionzeroed", typeof(string));
            ldtx.Columns.Add("shelper_packagetype", typeof(string));
            ldtx.Columns.Add("shelper_packagetypeorder", typeof(string));

            foreach (DataRow rw in ldtx.Rows)
            {
                // Every row gets the resolved family id, which is an empty string when no family
                // was found.
                rw["familyid"] = g;
                rw["shelper_calculatedversion"] = clsString.GetCalculatedVersion(rw["releasename"].ToString());
                // Both version helpers are computed from releasename, so all sources are compared
                // in the same form.
                rw["shelper_calculatedversionzeroed"] = clsString.GetCalculatedVersionZeroed(rw["releasename"].ToString());
                rw["shelper_packagetype"] = rw["packagetypeid"].ToString();
                // Maps known package type ids to translated labels taken from dt55. A type id not
                // listed here keeps the raw id as its label.
                switch (rw["packagetypeid"].ToString().ToLower())
                {
                    case "551c4c56-805a-47df-9d8f-50f7dfbcd513":
                    case "97054a19-a3b6-4213-9a30-ad50d7270344":
                        rw["shelper_packagetype"] = clsString.TranslateItem("packagetypelegacy", "global", lsLanguage, ref dt55);
                        break;
                    case "f20b2729-dd60-43c5-bf37-3e91e50c89c8":
                        rw["shelper_packagetype"] = clsString.TranslateItem("packagetypeappv", "global", lsLanguage, ref dt55);
                        break;
                    case "0aaab7bb-d78a-4946-80d3-e96976738168":
                        rw["shelper_packagetype"] = clsString.TranslateItem("packagetypemsix", "global", lsLanguage, ref dt55);
                        break;
                    case "801a3add-beef-45bb-a281-250ab39c5d51":
                        rw["shelper_packagetype"] = clsString.TranslateItem("packagetypemacos", "global", lsLanguage, ref dt55);
                        break;
                }

                // Anything other than the two listed architecture ids is labelled x86, including
                // the upper-case id used for winget x86 rows.
                string lsArch = "x86";
                switch (rw["architectureid"].ToString().ToLower())
                {
                    case "303678c9-c5f9-4221-9077-34f5c1f7df86":
                        lsArch = "x64";
                        break;
                    case "75a8c98b-0661-4fe8-8b71-e59d55900da9":
                        lsArch = "arm64";
                        break;
                }
                rw["shelper_packagetype"] = rw["shelper_packagetype"].ToString() + " " + lsArch;
                // A language suffix is added only when languages holds one to three characters, in
                // practice a single abbreviation. For example, "DE" produces "<label> x64 DE",
                // while "DE;EN" or the fixed five-language list adds nothing.
                if (rw["languages"].ToString().Length > 0 && rw["languages"].ToString().Length < 4)
                {
                    rw["shelper_packagetype"] = rw["shelper_packagetype"].ToString() + " " + rw["languages"].ToString();
                }

            }

            // get max msix version
            string lsMaxMsix = "";
            // Takes the first MSIX row in descending text order of the zeroed version. lsMaxMsix
            // stays empty when there are no MSIX rows.
            foreach (DataRow rw55 in ldtx.Select("packagetypeid='0aaab7bb-d78a-4946-80d3-e96976738168'", "shelper_calculatedversionzeroed desc"))
            {
                lsMaxMsix = rw55["shelper_calculatedversionzeroed"].ToString();
                break;
            }
            writeToLogFile(lsMaxMsix, WelraNex.ClueLogLevel._2_INFO);

            // mark lower versions as not released
            foreach (DataRow rw in ldtx.Select("packagetypeid='0aaab7bb-d78a-4946-80d3-e96976738168' or packagetypeid='f20b2729-dd60-43c5-bf37-3e91e50c89c8'", "shelper_calculatedversionzeroed desc"))
            {
                // Every MSIX or App-V row whose zeroed version differs from the maximum gets
                // released overwritten. Rows that tie with the maximum keep their value. When
                // lsMaxMsix is empty, every such row with a non-empty version is overwritten. A
                // failed assignment is logged and the row is left as it was.
                if (rw["shelper_calculatedversionzeroed"].ToString() != lsMaxMsix)
                {
                    writeToLogFile("must delete version " + rw["shelper_calculatedversion"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                    try
                    {
                        rw["released"] = new Guid("00000000-0000-0000-0000-000000000000");
                    }
                    catch (Exception ex55)
                    {
                        writeToLogFile("errorx " + ex55.Message, WelraNex.ClueLogLevel._2_INFO);
                    }
                }
            }

            // now add deviations
            foreach (DataRow rw in familytable.Rows)
            {
                writeToLogFile("enableappvconvert: " + rw["enableappvconvert"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                // The App-V conversion only runs when the family's enableappvconvert meta value is
                // exactly "1".
                if (rw["enableappvconvert"].ToString() == "1")
                {
                    writeToLogFile("finaltableY has " + ldtx.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
                    writeToLogFile("finaltableX has " + ldtx.Select("packagetypeid='0aaab7bb-d78a-4946-80d3-e96976738168' and released<>'00000000-0000-0000-0000-000000000000'").Length.ToString(), WelraNex.ClueLogLevel._2_INFO);
                    // Select returns a fixed array, so the App-V rows added in this loop are not
                    // visited again. The filter keeps MSIX rows whose released value was not
                    // overwritten above, and that includes rows with an empty released value.
                    foreach (DataRow rw2 in ldtx.Select("packagetypeid='0aaab7bb-d78a-4946-80d3-e96976738168' and released<>'00000000-0000-0000-0000-000000000000'"))
                    {
                        writeToLogFile("add appvconvert", WelraNex.ClueLogLevel._2_INFO);
                        try
                        {
                            DataRow rw3 = ldtx.NewRow();
                            // The App-V id keeps the deploy id but replaces its first three
                            // characters with "000". For example, "abc12345-..." becomes
                            // "00012345-...". A deploy id shorter than three characters throws,
                            // and the catch logs the error and skips that row.
                            rw3["ReleaseID"] = "000" + rw2["deployid"].ToString().Substring(3);
                            rw3["DeployID"] = rw3["releaseid"].ToString();
                            rw3["packagetypeid"] = "f20b2729-dd60-43c5-bf37-3e91e50c89c8";
                            rw3["architectureid"] = rw2["architectureid"].ToString();
                            rw3["releasename"] = rw2["releasename"].ToString();
                            // The App-V row marks itself as released with its own id. It copies
                            // architecture, name, size and calculated version from its MSIX row.
                            // Languages, release date, source and the zeroed version are not set.
                            rw3["released"] = rw3["releaseid"].ToString();
                            rw3["size"] = rw2["size"].ToString();
                            rw3["shelper_calculatedversion"] = rw2["shelper_calculatedversion"].ToString();
                            string lsArch = "x86";
                            switch (rw2["architectureid"].ToString().ToLower())
                            {
                                case "303678c9-c5f9-4221-9077-34f5c1f7df86":
                                    lsArch = "x64";
                                    break;
                                case "75a8c98b-0661-4fe8-8b71-e59d55900da9":
                                    lsArch = "arm64";
                                    break;
                            }
                            // The label is the translated App-V text plus the architecture, with
                            // no language suffix.
                            rw3["shelper_packagetype"] = clsString.TranslateItem("packagetypeappv", "global", lsLanguage, ref dt55) + " " + lsArch;
                            ldtx.Rows.Add(rw3);
                        }
                        catch (Exception ex66)
                        {
                            writeToLogFile("error: " + ex66.Message, WelraNex.ClueLogLevel._2_INFO);
                        }
                    }
                }
            }

            // Stamps the requested software id on every row and sets the numeric text used to
            // order package types. Legacy rows get 1, App-V rows 7, the macOS type 9 and unlisted
            // types 5.
            foreach (DataRow rw in ldtx.Rows)
            {
                rw["softwareid"] = lsSoftwareId;
                switch (rw["packagetypeid"].ToString().ToLower())
                {
                    case "551c4c56-805a-47df-9d8f-50f7dfbcd513":
                    case "97054a19-a3b6-4213-9a30-ad50d7270344":
                        rw["shelper_packagetypeorder"] = "1";
                        break;
                    case "f20b2729-dd60-43c5-bf37-3e91e50c89c8":
                        rw["shelper_packagetypeorder"] = "7";
                        break;
                    // MSIX rows get no order value here, and their label is reset to the plain
                    // translation. This drops the architecture and language suffix added earlier.
                    case "0aaab7bb-d78a-4946-80d3-e96976738168":
                        rw["shelper_packagetype"] = clsString.TranslateItem("packagetypemsix", "global", lsLanguage, ref dt55);
                        break;
                    case "801a3add-beef-45bb-a281-250ab39c5d51":
                        rw["shelper_packagetypeorder"] = "9";
                        break;
                    default:
                        rw["shelper_packagetypeorder"] = "5";
                        break;
                }

            }

            writeToLogFile("now releasetableX has " + ldtx.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);

            // The connection is opened once near the start and closed only here, after every query
            // has run.
            db.Connected = false;
            db = null;
            return ldtx;
        }
    }
}
