/*
 * Builds the table of software a shop client can import, and first tries a file cache keyed by
 * client, package type, detail level and full flag. On a cache miss it opens a database connection
 * and finds the client's shop collection. It then runs one large query over software, package,
 * release and deployment records and adds helper columns for display name, availability, free flag
 * and format. Except for the "prereq" package type, it appends Microsoft Store and winget families
 * not already present, enriching them from XML files under the map path. Without the full flag it
 * keeps one row per softwareid, then adjusts availability, fills descriptions at "high" detail and
 * writes the result back to the cache.
 */
using WelraNex;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Imaging;
using System.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace elements
{
    ////////////////////////////////////////////////////////////////////////////////////////////
    /////////////////// PUBLIC SHOP FUNCTIONS //////////////////////
    ////////////////////////////////////////////////////////////////////////////////////////////

    public partial class clsWebElements
    {

        /// <summary>
        /// Returns one row per deployment (full) or per software (not full), with string helper
        /// columns named shelper_*. The license arguments only affect the availability values.
        /// lsMapPath is the root under which the msix folder and the msstore.xml and winget.xml
        /// files are looked up.
        /// </summary>
        public static System.Data.DataTable publicShopGetImportTable(string lsShopClientId, string lsPackageType, Boolean lbFull, string lsLicenseDeliveries, string lsLicenseShop, string lsLanguage, string lsConnectionString, string lsDetailLevel, string lsApplicationPath, string lsMapPath)
        {
            writeToLogFile("publicShopGetImportTable lsShopClientId:" + lsShopClientId + " lsPackageType:" + lsPackageType + " lbFull:" + lbFull.ToString() + " lsLicenseDeliveries:" + lsLicenseDeliveries + " lsLicenseShop:" + lsLicenseShop + " detaillevel:" + lsDetailLevel, ClueLogLevel._2_INFO);
            // Only an empty string is replaced. Because the level is part of the cache key, "" and
            // "low" resolve to the same cache entry.
            if (lsDetailLevel == "")
            {
                lsDetailLevel = "low";
            }

            //get from cache
            writeToLogFile("simple filecache is " + simpleFileCache.cachePath, ClueLogLevel._2_INFO);
            // For example, client "abc", type "app", level "low" and full true give the key
            // "publicShopGetImportTable_abc_app_low_true". The license arguments and map path are
            // not part of the key, so a hit returns whatever availability values were stored with
            // that entry.
            string lsCachedXML = simpleFileCache.Get("publicShopGetImportTable_" + lsShopClientId + "_" + lsPackageType + "_" + lsDetailLevel + "_" + lbFull.ToString().ToLower(),true);
            // An empty result is treated as a cache miss and falls through to the full rebuild
            // below.
            if (lsCachedXML != "")
            {
                // Any failure while parsing the cached XML, including a missing "table" table, is
                // swallowed, and the method continues as on a miss.
                try
                {
                    DataSet ds = new DataSet();
                    using (System.IO.StringReader reader = new System.IO.StringReader(lsCachedXML))
                    {
                        ds.ReadXml(reader);
                    }
                    writeToLogFile("using cache", ClueLogLevel._2_INFO);
                    // The name "table" matches the name given at the cache write near the end.
                    // Copy returns a table that is not attached to the temporary DataSet.
                    return ds.Tables["table"].Copy();
                }
                catch
                {
                }
            }

            clsDB ldb = new clsDB("");
            ldb.ConnectionString = lsConnectionString;
            // The connection stays open for the collection lookup, the main query and both family
            // queries, and it is closed only after the de-duplication step.
            ldb.Connected = true;

            // Single quotes are doubled so the client id can sit inside the quoted SQL literals
            // used by every query in this method.
            string lsShopClientIdSql = (lsShopClientId ?? "").Replace("'", "''");

            // collection id
            String collectionId = "";
            // The shop collection is the pe_Collection row whose CollectionTitle equals the text
            // form of the group id of a group titled 'shop'.
            string lcmd = "select * from pe_Collection join cus_trc_Groups on Convert(nvarchar(36),cus_trc_Groups.group_id)=pe_Collection.CollectionTitle where cus_trc_Groups.sGroupTitle='shop' and clientid='" + lsShopClientIdSql + "'";
            writeToLogFile(lcmd, ClueLogLevel._2_INFO);
            // If several rows match, the last one read wins. If none match, collectionId stays
            // empty and is inserted as is into the released subqueries below.
            foreach (System.Data.DataRow ldr in ldb.GetDataTable(lcmd, true).Rows)
            {
                collectionId = ldr["collectionid"].ToString();
            }
            string lsSQL = "";
            // [released] is the tableid of a pe_deployxmlrelease entry linking this deployment to
            // the shop collection, or NULL when it is not released there. The non-full filter
            // tests the same condition.
            lsSQL += "select *, (select top(1) tableid from pe_deployxmlrelease where pe_deployxmlrelease.collectionid='" + collectionId + "' and pe_deployxmlrelease.deployid=pe_deployxml.deployid) [released],  ";
            // Each family subquery correlates through sol_Family.LocalSoftwareId to the current
            // software. When several meta rows match, top(1) without an order returns one of them.
            lsSQL += "(select top(1) [value] from sol_Family join sol_Family_Meta on sol_Family_Meta.FamilyId=sol_Family.Id where sol_Family_Meta.Name='priority' and value='1' and LocalSoftwareId=pe_Software.softwareid) [priority], ";
            lsSQL += "(select top(1) [value] from sol_Family join sol_Family_Meta on sol_Family_Meta.FamilyId=sol_Family.Id where sol_Family_Meta.Name='displayname' and value='1' and LocalSoftwareId=pe_Software.softwareid) [displayname], ";
            // [tags] is read again at the availability step, where the tag substrings are checked.
            lsSQL += "(select top(1) [value] from sol_Family join sol_Family_Meta on sol_Family_Meta.FamilyId=sol_Family.Id where sol_Family_Meta.Name='tags' and LocalSoftwareId=pe_Software.softwareid) [tags], ";
            lsSQL += "(select top(1) [description] from sol_Family where LocalSoftwareId=pe_Software.softwareid) [descriptionen], ";
            lsSQL += "(select top(1) [value] from sol_Family join sol_Family_Meta on sol_Family_Meta.FamilyId=sol_Family.Id where sol_Family_Meta.Name='descriptionde' and LocalSoftwareId=pe_Software.softwareid) [descriptionde], ";
            lsSQL += "(select top(1) [value] from sol_Family join sol_Family_Meta on sol_Family_Meta.FamilyId=sol_Family.Id where sol_Family_Meta.Name='descriptionfr' and LocalSoftwareId=pe_Software.softwareid) [descriptionfr], ";
            lsSQL += "(select top(1) [value] from sol_Family join sol_Family_Meta on sol_Family_Meta.FamilyId=sol_Family.Id where sol_Family_Meta.Name='descriptionit' and LocalSoftwareId=pe_Software.softwareid) [descriptionit], ";
            lsSQL += "(select top(1) [value] from sol_Family join sol_Family_Meta on sol_Family_Meta.FamilyId=sol_Family.Id where sol_Family_Meta.Name='descriptiones' and LocalSoftwareId=pe_Software.softwareid) [descriptiones], ";
            lsSQL += "(select top(1) [value] from sol_Family join sol_Family_Meta on sol_Family_Meta.FamilyId=sol_Family.Id where sol_Family_Meta.Name='license' and LocalSoftwareId=pe_Software.softwareid) [license], ";
            // Counts productive packages created after a cutoff date for any package of the same
            // software, excluding the same three package types that the main filter excludes. The
            // string is left open at the date literal so the cutoff can be appended.
            string lsZlicAdd = "(select count(*) from pe_ProductivePackage join pe_Release subrelease on subrelease.ReleaseID=pe_ProductivePackage.Id join pe_Package subpackage on subpackage.PackageID=subrelease.PackageID where subpackage.SoftwareID=pe_Software.SoftwareID and (subpackage.packagetypeid<>'f20b2729-dd60-43c5-bf37-3e91e50c89c8' and subpackage.packagetypeid<>'0aaab7bb-d78a-4946-80d3-e96976738168' and subpackage.packagetypeid<>'801A3ADD-BEEF-45BB-A281-250AB39C5D51') and pe_ProductivePackage.CreationTime>'";
            DateTime ldat = DateTime.Now;
            // The cutoff is one year before the current local time. It is formatted as yyyy-MM-dd
            // and closed with a quote and the [releasesperyear] alias.
            ldat = ldat.AddYears(-1);
            lsSQL += lsZlicAdd + ldat.ToString("yyyy-MM-dd") + "') [releasesperyear], ";
            // [familyid] decides later whether the "high" detail level copies description and
            // license fallbacks into a row.
            lsSQL += "(select top(1) [id] from sol_Family where LocalSoftwareId=pe_software.softwareid) [familyid] ";
            lsSQL += "from pe_software ";
            // All of these are inner joins, so software lacking any of the joined records drops
            // out. A software with several packages, releases or deployments yields one row for
            // each combination.
            lsSQL += "join pe_package on pe_package.softwareid=pe_software.softwareid ";
            lsSQL += "join pe_release on pe_release.packageid=pe_package.packageid ";
            lsSQL += "join pe_deployxml on pe_Deployxml.releaseid=pe_Release.releaseid ";
            lsSQL += "join pe_Manufacturer on pe_manufacturer.manufacturerid=pe_software.manufacturerid ";
            lsSQL += "join pe_Architecture on pe_Architecture.ArchitectureID=pe_Package.ArchitectureID ";
            lsSQL += "join pe_ProductivePackage on pe_ProductivePackage.Id=pe_Release.ReleaseID ";
            lsSQL += "where pe_software.client_id='" + lsShopClientIdSql + "' ";
            // Without the full flag, only deployments released into the client's shop collection
            // are returned.
            if (!lbFull)
            {
                lsSQL += "and (select top(1) tableid from pe_deployxmlrelease where pe_deployxmlrelease.collectionid='" + collectionId + "' and pe_deployxmlrelease.deployid=pe_deployxml.deployid) IS NOT NULL ";
            }
            // Rows of these three package types are excluded, matching the exclusion used in
            // [releasesperyear].
            lsSQL += "and packagetypeid<>'f20b2729-dd60-43c5-bf37-3e91e50c89c8' and packagetypeid<>'0aaab7bb-d78a-4946-80d3-e96976738168' and packagetypeid<>'801A3ADD-BEEF-45BB-A281-250AB39C5D51' ";
            // For "prereq", each deployment must also be released into one fixed collection, in
            // addition to any other filter.
            if (lsPackageType == "prereq")
            {
                lsSQL += "and (select top(1) pe_DeployXMLRelease.DeployID from pe_DeployXMLRelease where pe_DeployXMLRelease.DeployID=pe_deployxml.DeployID and CollectionID='AC47ED1E-AE67-4793-8162-C8514509331A') IS NOT NULL ";
            }
            writeToLogFile(lsSQL, ClueLogLevel._2_INFO);

            //msix file determination
            List<string> lsaMsixFilesList = new List<string>();
            try
            {
                // Msix packages are found only by file name, directly in the client's msix folder
                // under the map path. A missing folder throws and leaves the list empty.
                string[] lsaFileName = Directory.GetFiles(lsMapPath + "\\FentatiaData\\clients\\" + lsShopClientId + "\\msix", "*.msix", System.IO.SearchOption.TopDirectoryOnly);
                foreach (string arch in lsaFileName)
                {
                    // The first 36 characters, the length of a textual GUID, are compared with
                    // softwareid later. A name shorter than that throws, and the catch ends the
                    // scan with the names gathered so far.
                    lsaMsixFilesList.Add(Path.GetFileNameWithoutExtension(arch).Substring(0, 36));
                }
            }
            catch
            {
            }
            writeToLogFile("msixFilesList: " + String.Join(", ", lsaMsixFilesList.ToArray()), ClueLogLevel._2_INFO);

            writeToLogFile("publicShopGetImportTable: 85% OF THE TOTAL RUNTIME IS USED BY THIS SINGLE SQL STATEMENT !!!!! \n" + lsSQL, ClueLogLevel._2_INFO);
            System.Data.DataTable ldtPersonalData = ldb.GetDataTable(lsSQL, true);
            // All helper columns are strings, so flags hold the text "true", "false" or "buy"
            // rather than booleans.
            ldtPersonalData.Columns.Add("shelper_available", typeof(string));
            ldtPersonalData.Columns.Add("shelper_free", typeof(string));
            ldtPersonalData.Columns.Add("shelper_softwarename", typeof(string));
            ldtPersonalData.Columns.Add("shelper_format", typeof(string));
            ldtPersonalData.Columns.Add("shelper_multi", typeof(string));
            ldtPersonalData.Columns.Add("shelper_msstoreid", typeof(string));
            ldtPersonalData.Columns.Add("shelper_winget", typeof(string));
            ldtPersonalData.Columns.Add("shelper_formersoftwareid", typeof(string));
            ldtPersonalData.Columns.Add("shelper_descriptionde", typeof(string));
            ldtPersonalData.Columns.Add("shelper_descriptionen", typeof(string));
            ldtPersonalData.Columns.Add("shelper_descriptionfr", typeof(string));
            ldtPersonalData.Columns.Add("shelper_descriptionit", typeof(string));
            ldtPersonalData.Columns.Add("shelper_descriptiones", typeof(string));
            ldtPersonalData.Columns.Add("shelper_license", typeof(string));
            ldtPersonalData.Columns.Add("shelper_tags", typeof(string));
            foreach (DataRow ldrr in ldtPersonalData.Rows)
            {
                // A version of "0" is omitted from the display name. For example, Acme, Tool and
                // 2.1 give "Acme Tool 2.1", while version "0" gives "Acme Tool".
                if (ldrr["version"].ToString() == "0")
                {
                    ldrr["shelper_softwarename"] = ldrr["manufacturertitle"].ToString() + " " + ldrr["product"].ToString();
                }
                else
                {
                    ldrr["shelper_softwarename"] = ldrr["manufacturertitle"].ToString() + " " + ldrr["product"].ToString() + " " + ldrr["version"].ToString();
                }
                // Availability is decided in order, and later steps overwrite earlier ones. A
                // non-empty deliveries or shop license sets "true", and one specific shop license
                // forces "false" again.
                ldrr["shelper_available"] = "false";
                ldrr["shelper_free"] = "false";
                if (lsLicenseDeliveries != "")
                {
                    ldrr["shelper_available"] = "true";
                }
                if (lsLicenseShop != "")
                {
                    ldrr["shelper_available"] = "true";
                }
                if (lsLicenseShop == "0e68c46a-22d7-4ddb-bc5b-4b5e94a5977e")
                {
                    ldrr["shelper_available"] = "false";
                }
                // Anything not yet "true" becomes "buy" unless the shop license is one of two
                // listed values. For example, both licenses empty gives "false" at first, then
                // "buy".
                if (lsLicenseShop.ToLower() != "3e0bf811-9c47-43c1-aac2-4dd4be14c76d" && lsLicenseShop.ToLower() != "719aacf7-5dee-4c8b-b03c-2cf8f68ad9e1" && ldrr["shelper_available"].ToString() != "true")
                {
                    ldrr["shelper_available"] = "buy";
                }
                // A family priority of "1" overrides everything above and marks the row both
                // available and free.
                if (ldrr["priority"].ToString() == "1")
                {
                    ldrr["shelper_available"] = "true";
                    ldrr["shelper_free"] = "true";
                }
                // The format is a space-separated list of tokens. It starts at "legacy", so a
                // software with a matching msix file ends up as "legacy msix".
                ldrr["shelper_format"] = "legacy";
                if (ldrr["packagetypeid"].ToString().ToUpper() == "801A3ADD-BEEF-45BB-A281-250AB39C5D51")
                {
                    ldrr["shelper_format"] = ldrr["shelper_format"].ToString() + " macos";
                }
                // The match is an exact, case-sensitive string comparison between softwareid and
                // the 36-character file name prefix.
                if (lsaMsixFilesList.Contains(ldrr["softwareid"].ToString()))
                {
                    ldrr["shelper_format"] = ldrr["shelper_format"].ToString() + " msix";
                }
            }
            // Store and winget families are added only for package types other than "prereq".
            if (lsPackageType != "prereq")
            {
                //msstore software
                DataTable ldtPersonalMsMetaData = new DataTable();
                // The metadata file is optional. When it is missing, the DataSet has no tables,
                // Tables[0] throws and the table stays empty without columns. The Select on it
                // below then throws, and that catch skips enrichment.
                try
                {
                    DataSet ds = new DataSet();
                    if (File.Exists(lsMapPath + "\\content\\msstore.xml"))
                    {
                        ds.ReadXml(lsMapPath + "\\content\\msstore.xml");
                    }
                    ldtPersonalMsMetaData = ds.Tables[0].Copy();
                }
                catch
                {
                }

                lsSQL = "";
                // Store ids beginning with "XP" are excluded both from the [msstoreid] column and
                // from the family filter.
                lsSQL += "select *, (select top(1) [value] from sol_Family_Meta where name='microsoftstoreid' and not [value] like 'XP%' and FamilyId=sol_Family.id) [msstoreid] ";
                lsSQL += ", (select top(1) [value] from sol_Family_Meta where name='version' and FamilyId=sol_Family.id) [version] ";
                lsSQL += ", (select top(1) [value] from sol_Family_meta where FamilyId=sol_Family.Id and sol_Family_Meta.Name='descriptionde') [descriptionde] ";
                lsSQL += ", (select top(1) [value] from sol_Family_meta where FamilyId=sol_Family.Id and sol_Family_Meta.Name='descriptionfr') [descriptionfr] ";
                lsSQL += ", (select top(1) [value] from sol_Family_meta where FamilyId=sol_Family.Id and sol_Family_Meta.Name='descriptionit') [descriptionit] ";
                lsSQL += ", (select top(1) [value] from sol_Family_meta where FamilyId=sol_Family.Id and sol_Family_Meta.Name='descriptiones') [descriptiones] ";
                lsSQL += ", (select top(1) [value] from sol_Family_meta where FamilyId=sol_Family.Id and sol_Family_Meta.Name='license') [license] ";
                lsSQL += ", (select top(1) [value] from sol_Family_meta where FamilyId=sol_Family.Id and sol_Family_Meta.Name='tags') [tags] ";
                // Keeps families of this client that carry a qualifying microsoftstoreid meta
                // entry, and selects all sol_Family columns along with the meta values.
                lsSQL += "from sol_Family where (select top(1) [name] from sol_Family_Meta where name='microsoftstoreid' and not [value] like 'XP%' and FamilyId=sol_Family.id) is not null and (select top(1) [name] from sol_Family_Meta where name='virtualautomationlevel' and value='full' and sol_Family_meta.value='full') is not null ";
                lsSQL += "and clientid='" + lsShopClientIdSql + "'";
                writeToLogFile(lsSQL, ClueLogLevel._2_INFO);
                foreach (System.Data.DataRow ldrpki in ldb.GetDataTable(lsSQL, true).Rows)
                {
                    // A family is skipped when a row from the main query already has its local
                    // software id as softwareid, so package-based rows take precedence over the
                    // store entry.
                    if (ldtPersonalData.Select("softwareid='" + ldrpki["localsoftwareid"].ToString() + "'").Length == 0)
                    {
                        try
                        {
                            // The new row has to fit the main query's schema, including the
                            // suffixed duplicate columns such as SoftwareID1 that come from select
                            // * over joined tables. The family id becomes softwareid, and the
                            // local software id is kept in shelper_formersoftwareid.
                            System.Data.DataRow ldrpko = ldtPersonalData.NewRow();
                            ldrpko["softwareid"] = ldrpki["id"].ToString();
                            ldrpko["SoftwareID1"] = ldrpki["id"].ToString();
                            ldrpko["shelper_formersoftwareid"] = ldrpki["localsoftwareid"].ToString();
                            ldrpko["familyid"] = ldrpki["id"].ToString();
                            ldrpko["PackageTypeID"] = "00000000-0000-0000-0000-000000000000";
                            // The package, release, deployment, architecture and row id columns
                            // get new random GUIDs, so their values change on every rebuild.
                            ldrpko["ArchitectureID"] = System.Guid.NewGuid().ToString(); ;
                            ldrpko["ArchitectureID1"] = System.Guid.NewGuid().ToString(); ;
                            ldrpko["packageid"] = System.Guid.NewGuid().ToString(); ;
                            ldrpko["PackageID1"] = System.Guid.NewGuid().ToString(); ;
                            ldrpko["releaseid"] = System.Guid.NewGuid().ToString(); ;
                            ldrpko["releaseid1"] = System.Guid.NewGuid().ToString(); ;
                            ldrpko["deployid"] = System.Guid.NewGuid().ToString(); ;
                            ldrpko["id"] = System.Guid.NewGuid().ToString(); ;
                            ldrpko["manufacturerid"] = "00000000-0000-0000-0000-000000000000";
                            ldrpko["manufacturerid1"] = System.Guid.NewGuid().ToString(); ;
                            ldrpko["product"] = ldrpki["Product"].ToString();
                            ldrpko["manufacturertitle"] = ldrpki["Manufacturer"].ToString();
                            // The version starts at "0". A NULL meta value reads back as "", and
                            // the display name check below treats both "" and "0" as having no
                            // version.
                            ldrpko["version"] = "0";
                            try
                            {
                                ldrpko["version"] = ldrpki["version"].ToString();
                            }
                            catch
                            {
                            }
                            // packagecomment carries the store id for these rows, and
                            // shelper_msstoreid repeats it.
                            ldrpko["packagecomment"] = ldrpki["msstoreid"].ToString();
                            ldrpko["title"] = "";
                            ldrpko["name"] = "";
                            // The fixed default date is kept when lastmodifieddate is missing from
                            // sol_Family or cannot be converted.
                            ldrpko["CreationTime"] = Convert.ToDateTime("2000-01-01");
                            try
                            {
                                ldrpko["CreationTime"] = Convert.ToDateTime(ldrpki["lastmodifieddate"]);
                            }
                            catch
                            {
                            }
                            ldrpko["size"] = 0;
                            ldrpko["ready"] = true;
                            ldrpko["Clientid"] = lsShopClientId;
                            ldrpko["deleted"] = false;
                            ldrpko["deleted1"] = false;
                            ldrpko["deleted2"] = false;
                            ldrpko["deleted3"] = false;

                            ldrpko["shelper_msstoreid"] = ldrpki["msstoreid"].ToString();
                            ldrpko["shelper_softwarename"] = ldrpki["Manufacturer"].ToString() + " " + ldrpki["Product"].ToString();
                            if (ldrpki["version"].ToString() != "" && ldrpki["version"].ToString() != "0")
                            {
                                ldrpko["shelper_softwarename"] = ldrpki["Manufacturer"].ToString() + " " + ldrpki["Product"].ToString() + " " + ldrpki["version"].ToString();
                            }
                            ldrpko["shelper_available"] = "true";
                            // For either of these two shop license values, store rows are offered
                            // as "buy"; for any other value they are "true".
                            if (lsLicenseShop == "0e68c46a-22d7-4ddb-bc5b-4b5e94a5977e" || lsLicenseShop == "a5a2fa51-dcc6-4114-88af-48d83c050b84")
                            {
                                ldrpko["shelper_available"] = "buy";
                            }
                            ldrpko["shelper_free"] = "false";
                            // Store rows get the format "msix solution" rather than the "legacy"
                            // base used for the other rows.
                            ldrpko["shelper_format"] = "msix solution";
                            try
                            {
                                // Metadata rows are matched on packageidentifier equal to the
                                // store id. If several match, the values of the last one remain.
                                // Each field has its own catch, so a column missing from the XML
                                // leaves just that helper field unset.
                                foreach (DataRow ldrja in ldtPersonalMsMetaData.Select("packageidentifier='" + ldrpki["msstoreid"].ToString() + "'"))
                                {
                                    try
                                    {
                                        // The metadata date replaces the database modification
                                        // date whenever it parses.
                                        ldrpko["CreationTime"] = Convert.ToDateTime(ldrja["lastmodifieddate"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        ldrpko["shelper_descriptionen"] = ldrja["description"].ToString();
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        ldrpko["shelper_descriptionde"] = ldrja["descriptionde"].ToString();
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        ldrpko["shelper_descriptionfr"] = ldrja["descriptionfr"].ToString();
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        ldrpko["shelper_descriptionit"] = ldrja["descriptionit"].ToString();
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        ldrpko["shelper_descriptiones"] = ldrja["descriptiones"].ToString();
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        ldrpko["shelper_license"] = ldrja["license"].ToString();
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        ldrpko["shelper_tags"] = ldrja["tags"].ToString();
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        ldrpko["releasename"] = ldrja["version"].ToString();
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            catch
                            {
                            }

                            // Any failure while filling the row, such as a column the schema
                            // lacks, is logged, and that family is left out instead of aborting
                            // the build.
                            ldtPersonalData.Rows.Add(ldrpko);
                        }
                        catch (Exception err)
                        {
                            writeToLogFile("error: " + err.Message, ClueLogLevel._2_INFO);
                        }
                    }
                }

                // add winget software
                lsSQL = "";
                // Winget families are those of this client that have a wingeturl meta entry and
                // selectmedia 'store'.
                lsSQL += "select *, (select top(1) [value] from sol_Family_Meta where name='wingeturl' and FamilyId=sol_Family.id) [wingeturl] ";
                lsSQL += ", (select top(1) [value] from sol_Family_Meta where name='version' and FamilyId=sol_Family.id) [version] ";
                lsSQL += ", (select top(1) [value] from sol_Family_meta where FamilyId=sol_Family.Id and sol_Family_Meta.Name='descriptionde') [descriptionde] ";
                lsSQL += ", (select top(1) [value] from sol_Family_meta where FamilyId=sol_Family.Id and sol_Family_Meta.Name='descriptionfr') [descriptionfr] ";
                lsSQL += ", (select top(1) [value] from sol_Family_meta where FamilyId=sol_Family.Id and sol_Family_Meta.Name='descriptionit') [descriptionit] ";
                lsSQL += ", (select top(1) [value] from sol_Family_meta where FamilyId=sol_Family.Id and sol_Family_Meta.Name='descriptiones') [descriptiones] ";
                lsSQL += ", (select top(1) [value] from sol_Family_meta where FamilyId=sol_Family.Id and sol_Family_Meta.Name='license') [license] ";
                lsSQL += ", (select top(1) [value] from sol_Family_meta where FamilyId=sol_Family.Id and sol_Family_Meta.Name='tags') [tags] ";
                lsSQL += "from sol_Family where (select top(1) [name] from sol_Family_Meta where name='wingeturl' and FamilyId=sol_Family.id) is not null and selectmedia='store' ";
                lsSQL += "and clientid='" + lsShopClientIdSql + "'";
                writeToLogFile("winget: " + lsSQL, ClueLogLevel._2_INFO);
                DataTable ldtWingetMetadata = new DataTable();
                try
                {
                    DataSet ds2 = new DataSet();
                    // The same optional-file pattern as msstore.xml applies here. Without the
                    // file, the Select calls below throw and are caught, so rows get no release
                    // date or release name from it.
                    if (File.Exists(lsMapPath + "\\content\\winget.xml"))
                    {
                        ds2.ReadXml(lsMapPath + "\\content\\winget.xml");
                    }
                    ldtWingetMetadata = ds2.Tables[0].Copy();
                }
                catch
                {
                }
                foreach (System.Data.DataRow ldrpki in ldb.GetDataTable(lsSQL, true).Rows)
                {
                    //do we have software handler item in pe_software that has same localsoftwareid?
                    DataRow[] ldrr = ldtPersonalData.Select("softwareid='" + ldrpki["localsoftwareid"] + "'");
                    if (ldrr.Length == 0)
                    {
                        //no, import winget as software handler
                        try
                        {
                            // The columns are filled as for the store rows, but packagecomment and
                            // shelper_winget hold the winget URL, and the format is plain
                            // "legacy".
                            System.Data.DataRow ldrpko = ldtPersonalData.NewRow();
                            ldrpko["softwareid"] = ldrpki["id"].ToString();
                            ldrpko["shelper_formersoftwareid"] = ldrpki["localsoftwareid"].ToString();
                            ldrpko["SoftwareID1"] = ldrpki["id"].ToString();
                            ldrpko["familyid"] = ldrpki["id"].ToString();
                            ldrpko["PackageTypeID"] = "00000000-0000-0000-0000-000000000000";
                            ldrpko["ArchitectureID"] = System.Guid.NewGuid().ToString(); ;
                            ldrpko["ArchitectureID1"] = System.Guid.NewGuid().ToString(); ;
                            ldrpko["packageid"] = System.Guid.NewGuid().ToString(); ;
                            ldrpko["PackageID1"] = System.Guid.NewGuid().ToString(); ;
                            ldrpko["releaseid"] = System.Guid.NewGuid().ToString(); ;
                            ldrpko["releaseid1"] = System.Guid.NewGuid().ToString(); ;
                            ldrpko["deployid"] = System.Guid.NewGuid().ToString(); ;
                            ldrpko["id"] = System.Guid.NewGuid().ToString(); ;
                            ldrpko["manufacturerid"] = "00000000-0000-0000-0000-000000000000";
                            ldrpko["manufacturerid1"] = System.Guid.NewGuid().ToString(); ;
                            ldrpko["product"] = ldrpki["Product"].ToString();
                            ldrpko["manufacturertitle"] = ldrpki["Manufacturer"].ToString();
                            string version = "0";
                            // The version is taken only when the meta value is non-empty.
                            // Otherwise it stays "0", and the display name then omits it.
                            ldrpko["version"] = "0";
                            if (ldrpki["version"].ToString() != "")
                            {
                                version = ldrpki["version"].ToString();
                                ldrpko["version"] = version;
                            }
                            ldrpko["packagecomment"] = ldrpki["wingeturl"].ToString();
                            ldrpko["title"] = "";
                            ldrpko["name"] = "";
                            ldrpko["CreationTime"] = Convert.ToDateTime("2000-01-01");
                            try
                            {
                                ldrpko["CreationTime"] = Convert.ToDateTime(ldrpki["lastmodifieddate"]);
                            }
                            catch
                            {
                            }
                            try
                            {
                                // "..." remains as the English description only when reading the
                                // description column fails. Otherwise it is replaced on the next
                                // step.
                                ldrpko["shelper_descriptionen"] = "...";
                            }
                            catch
                            {
                            }
                            try
                            {
                                ldrpko["shelper_descriptionen"] = ldrpki["description"].ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                ldrpko["shelper_descriptionde"] = ldrpki["descriptionde"].ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                ldrpko["shelper_descriptionfr"] = ldrpki["descriptionfr"].ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                ldrpko["shelper_descriptionit"] = ldrpki["descriptionit"].ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                ldrpko["shelper_descriptiones"] = ldrpki["descriptiones"].ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                ldrpko["shelper_license"] = ldrpki["license"].ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                ldrpko["shelper_tags"] = ldrpki["tags"].ToString();
                            }
                            catch
                            {
                            }
                            ldrpko["size"] = 0;
                            ldrpko["ready"] = true;
                            ldrpko["Clientid"] = lsShopClientId;
                            ldrpko["deleted"] = false;
                            ldrpko["deleted1"] = false;
                            ldrpko["deleted2"] = false;
                            ldrpko["deleted3"] = false;

                            ldrpko["shelper_winget"] = ldrpki["wingeturl"].ToString();
                            ldrpko["shelper_softwarename"] = ldrpki["Manufacturer"].ToString() + " " + ldrpki["Product"].ToString();
                            if (ldrpki["version"].ToString() != "" && ldrpki["version"].ToString() != "0")
                            {
                                ldrpko["shelper_softwarename"] = ldrpki["Manufacturer"].ToString() + " " + ldrpki["Product"].ToString() + " " + ldrpki["version"].ToString();
                            }
                            ldrpko["shelper_available"] = "true";
                            // These two shop license values turn winget rows into "buy", the same
                            // rule used for store rows.
                            if (lsLicenseShop == "0e68c46a-22d7-4ddb-bc5b-4b5e94a5977e" || lsLicenseShop == "a5a2fa51-dcc6-4114-88af-48d83c050b84")
                            {
                                ldrpko["shelper_available"] = "buy";
                            }
                            ldrpko["shelper_free"] = "false";
                            ldrpko["shelper_format"] = "legacy";
                            try
                            {
                                // Only metadata rows flagged latest='true' for this winget
                                // identifier are used. The last match sets the creation time and
                                // the release name, which is computed by
                                // clsString.GetCalculatedVersion.
                                foreach (DataRow ldrja in ldtWingetMetadata.Select("latest='true' and packageidentifier='" + ldrpki["wingeturl"].ToString() + "'"))
                                {
                                    try
                                    {
                                        ldrpko["CreationTime"] = Convert.ToDateTime(ldrja["releasedate"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        ldrpko["releasename"] = clsString.GetCalculatedVersion(ldrja["packageversion"].ToString());
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            catch
                            {
                            }

                            ldtPersonalData.Rows.Add(ldrpko);
                        }
                        catch(Exception err)
                        {
                            // A failed row is logged, and that winget family is skipped.
                            writeToLogFile("error: " + err.Message, ClueLogLevel._2_INFO);
                        }
                    }
                    else
                    {
                        //yes, add winget data to existing software
                        try
                        {
                            // For an existing software, only CreationTime and releasename of the
                            // first matching row are changed from the winget metadata. Its
                            // availability, format and descriptions stay as computed above.
                            foreach (DataRow ldrja in ldtWingetMetadata.Select("latest='true' and packageidentifier='" + ldrpki["wingeturl"].ToString() + "'"))
                            {
                                try
                                {
                                    ldrr[0]["CreationTime"] = Convert.ToDateTime(ldrja["releasedate"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                }
                                catch
                                {
                                }

                                try
                                {
                                    ldrr[0]["releasename"] = clsString.GetCalculatedVersion(ldrja["packageversion"].ToString());
                                }
                                catch
                                {
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // In full mode the table is returned with one row per deployment, and shelper_multi
            // stays unset.
            System.Data.DataTable ldtPersonalDataOut = ldtPersonalData;
            if (!lbFull)
            {
                //create empty table
                ldtPersonalDataOut = ldtPersonalData.Clone();
                //fill with unique products
                foreach (DataRow ldr in ldtPersonalData.Rows)
                {
                    // The first row for each softwareid is kept with shelper_multi "false", and
                    // any later duplicate only flips the kept row to "true". For example, rows A,
                    // A, B give A marked "true" and B marked "false".
                    DataRow[] ldrpko = ldtPersonalDataOut.Select("softwareid='" + ldr["softwareid"].ToString() + "'");
                    if (ldrpko.Length == 0)
                    {
                        ldr["shelper_multi"] = "false";
                        // The flag is written on the source row before ImportRow copies it, so the
                        // kept row starts with "false".
                        ldtPersonalDataOut.ImportRow(ldr);
                    }
                    else
                    {
                        ldrpko[0]["shelper_multi"] = "true";
                    }
                }
            }
            // The connection is closed only here, after the last query, which ran in the winget
            // step.
            ldb.Connected = false;
            ldb = null;
            // This pass runs after de-duplication, on the output rows only. For "prereq", and for
            // every shop license other than the two listed, every row ends as "true", which
            // replaces the earlier "buy" and "false" values.
            foreach (DataRow ldr in ldtPersonalDataOut.Rows)
            {
                Boolean imTrue = false;
                if (lsPackageType == "prereq")
                {
                    imTrue = true;
                }
                else
                {
                    imTrue = true;
                    // For these two licenses, only rows whose [tags] column contains the matching
                    // tag become "true", and other rows keep their earlier value. Store and winget
                    // rows fill shelper_tags but not [tags], so this check does not make them
                    // "true".
                    if (lsLicenseShop == "0e68c46a-22d7-4ddb-bc5b-4b5e94a5977e" || lsLicenseShop == "a5a2fa51-dcc6-4114-88af-48d83c050b84")
                    {
                        imTrue = false;
                        if (lsLicenseShop == "0e68c46a-22d7-4ddb-bc5b-4b5e94a5977e" && ldr["tags"].ToString().Contains("labtagonsmall"))
                        {
                            imTrue = true;
                        }
                        if (lsLicenseShop == "a5a2fa51-dcc6-4114-88af-48d83c050b84" && ldr["tags"].ToString().Contains("labtagonstandard"))
                        {
                            imTrue = true;
                        }
                    }
                }
                if (imTrue)
                {
                    ldr["shelper_available"] = "true";
                }
            }

            // At "high" detail, helper fields left empty are filled from the family columns of the
            // main query. Rows whose familyid is NULL or empty are left unchanged.
            if (lsDetailLevel == "high")
            {
                foreach (DataRow r in ldtPersonalDataOut.Rows)
                {
                    if (r["familyid"].ToString() != "")
                    {
                        // A value already set from store metadata or the winget query is kept, and
                        // only an empty or NULL helper field takes the fallback.
                        if (r["shelper_descriptionde"].ToString() == "")
                        {
                            r["shelper_descriptionde"] = r["descriptionde"].ToString();
                        }

                        if (r["shelper_descriptionen"].ToString() == "")
                        {
                            r["shelper_descriptionen"] = r["descriptionen"].ToString();
                        }

                        if (r["shelper_descriptionfr"].ToString() == "")
                        {
                            r["shelper_descriptionfr"] = r["descriptionfr"].ToString();
                        }

                        if (r["shelper_descriptionit"].ToString() == "")
                        {
                            r["shelper_descriptionit"] = r["descriptionit"].ToString();
                        }

                        if (r["shelper_descriptiones"].ToString() == "")
                        {
                            r["shelper_descriptiones"] = r["descriptiones"].ToString();
                        }

                        if (r["shelper_license"].ToString() == "")
                        {
                            r["shelper_license"] = r["license"].ToString();
                        }

                        if (r["shelper_tags"].ToString() == "")
                        {
                            r["shelper_tags"] = r["tags"].ToString();
                        }
                    }
                }
            }

            try
            {
                DataSet ldsCached = new DataSet();
                // The table is renamed to "table" so the cache read path at the top can find it by
                // name. The rename also applies to the returned table.
                ldtPersonalDataOut.TableName = "table";
                ldsCached.Tables.Add(ldtPersonalDataOut);
                StringWriter stringWriter = new StringWriter();
                ldsCached.WriteXml(stringWriter);
                // The key is built exactly as at the read, and 86400 is passed as the lifetime
                // argument. Any failure while serializing or storing is ignored, and the result is
                // still returned.
                simpleFileCache.Set("publicShopGetImportTable_" + lsShopClientId + "_" + lsPackageType + "_" + lsDetailLevel + "_" + lbFull.ToString().ToLower(), stringWriter.ToString(),86400);
            }
            catch
            {
            }

            // The logged count is the number of rows returned, after de-duplication when the full
            // flag is off.
            writeToLogFile("publicshopgetimporttable " + ldtPersonalDataOut.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            return ldtPersonalDataOut;
        }
    }
}
