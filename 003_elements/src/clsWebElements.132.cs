/*
 * Builds the solution overview table for one client. It reads SQL Server tables through one clsDB
 * instance set to READ UNCOMMITTED and scans the client's MSIX folder on disk. It then enriches
 * each sol_Family row with HTML snippets, a chosen public version, the locally packaged version
 * for each package kind and architecture, and boolean status flags. Seven filtered deployment
 * queries plus the MSIX scan supply the local versions. sol_publicversion, sol_PublicVersionStatus
 * and the winget table supply the public version, and pe_serveraction supplies pending build
 * actions. Each row is enriched inside its own try that logs and continues, and a copy of the
 * table is returned after the isolation level is reset.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;
using WelraNex;
using System.Net.NetworkInformation;
using System.Net.Http.Headers;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Xml.Serialization;


namespace elements
{
    public partial class clsWebElements
    {
        #region solution

        /// <summary>
        /// Returns one row per sol_Family record of the client, in the Manufacturer then Product
        /// order of the query, carrying all family columns plus the shelper_/bhelper_ helper
        /// columns added below. lsClientId is used both inside SQL literals and as a folder name
        /// under FentatiaData. lsApplicationPath prefixes every generated link and image URL.
        /// lsMapPath is the physical root under which App_Temp and FentatiaData are looked up.
        /// Failures while enriching a single row are logged and leave that row partly filled rather
        /// than ending the call.
        /// </summary>
        public static DataTable solutionGetDataItems(string lsClientId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            // Every query in this method runs through this one clsDB instance. The connection
            // string and timeout are assigned before Connected is set to true, and Connected is
            // only cleared at the very end.
            clsDB waiting = new clsDB("");

            waiting.ConnectionString = lsConnectionString;
            waiting.TimeOut = 1800;
            waiting.Connected = true;

            // Lets the long chain of reads below run without waiting on writers' locks, at the
            // cost of possibly seeing uncommitted rows. The setting is session-wide in SQL Server,
            // which is why the same connection sets it back to READ COMMITTED just before it is
            // released.
            waiting.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            DataTable lsLocalData = new DataTable();
            string x;
            // Doubling every single quote lets the client id sit inside the '...' literals of the
            // hand-built SQL below. A null client id becomes an empty string, so the WHERE clauses
            // then match rows whose client id is empty.
            string lsSqlClientId = (lsClientId ?? "").Replace("'", "''");

            try
            {
                // Loads the detection.xml snapshot from App_Temp into a DataSet only when the file
                // exists. If it is absent, the DataSet stays empty.
                writeToLogFile("reading from " + lsMapPath + "\\App_Temp\\detection.xml", ClueLogLevel._2_INFO);

                DataSet lsSet = new DataSet();

                if (System.IO.File.Exists(lsMapPath + "\\App_Temp\\detection.xml"))
                {
                    lsSet.ReadXml(lsMapPath + "\\App_Temp\\detection.xml");
                }

                // If the DataSet has no familymeta table, Tables returns null and Copy throws. The
                // empty catch below swallows that and any read error, so the method carries on
                // without this data.
                DataTable lsFamMeta = lsSet.Tables["familymeta"].Copy();
            }
            catch { }

            DataTable wingettable = new DataTable();

            new clsString();

            // Lists every software deployment with manufacturer, product, version, target
            // collection and release name, with no client or type filter. CreationTime comes from
            // one pe_ProductivePackage row whose id equals the release id.
            x = "SELECT pe_Software.SoftwareId, pe_Manufacturer.ManufacturerTitle, pe_Software.Product, pe_Software.Version, pe_DeployXMLRelease.CollectionID, pe_Release.ReleaseName, (select top(1) pe_ProductivePackage.CreationTime from pe_ProductivePackage where pe_ProductivePackage.id=pe_Release.ReleaseID) [CreationTime] ";
            x += " FROM [pe_Software] ";
            x += " join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
            x += " join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID ";
            x += " join pe_Release on pe_Release.PackageID=pe_Package.PackageID ";
            x += " join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID ";
            x += " join pe_DeployXMLRelease on pe_DeployXMLRelease.DeployID=pe_DeployXML.DeployID ";
            x += " order by pe_Manufacturer.ManufacturerTitle, pe_Software.Product, pe_Software.Version ";

            waiting.GetDataTable(x, true);

            DataTable lowingetable = new DataTable();

            // The six queries that follow share this select and join chain and the client and
            // 'shop' group filters. They differ only in the PackageTypeID values and the
            // ArchitectureId they require. The variable each result is stored in decides which
            // shelper_version column it later feeds.
            x = "SELECT pe_Software.SoftwareId, pe_Manufacturer.ManufacturerTitle, pe_Software.Product, pe_Software.Version, pe_DeployXMLRelease.CollectionID, pe_Release.ReleaseName, (select top(1) pe_ProductivePackage.CreationTime from pe_ProductivePackage where pe_ProductivePackage.id=pe_Release.ReleaseID) [CreationTime] ";
            x += " FROM [pe_Software] ";
            x += " join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
            x += " join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID ";
            x += " join pe_Release on pe_Release.PackageID=pe_Package.PackageID ";
            x += " join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID ";
            x += " join pe_DeployXMLRelease on pe_DeployXMLRelease.DeployID=pe_DeployXML.DeployID ";
            x += " join pe_Collection on pe_Collection.CollectionID=pe_DeployXMLRelease.CollectionID ";
            // Links a deployment collection to a custom group by comparing group_id with the
            // collection title, both converted to nvarchar(36) text. Only collections whose title
            // holds that text match.
            x += " join cus_trc_Groups on convert(nvarchar(36),cus_trc_Groups.group_id)=convert(nvarchar(36),pe_Collection.collectiontitle) ";
            x += " where pe_Software.client_id='" + lsSqlClientId + "' ";
            // Only collections belonging to a cus_trc_Groups row titled exactly 'shop' are kept.
            x += " and cus_trc_Groups.sGroupTitle='shop' ";
            x += " and (PackageTypeID='97054A19-A3B6-4213-9A30-AD50D7270344' or PackageTypeID='551C4C56-805A-47DF-9D8F-50F7DFBCD513') ";
            x += " and pe_Package.ArchitectureId='CB0CDBC3-C691-4374-B221-729C90461821' ";
            x += " order by pe_Manufacturer.ManufacturerTitle, pe_Software.Product, pe_Software.Version ";

            // These rows later fill shelper_versionlegacyx86 for families whose LocalSoftwareId
            // equals the SoftwareId.
            lowingetable = waiting.GetDataTable(x, true);

            DataTable lowingettable = new DataTable();

            x = "SELECT pe_Software.SoftwareId, pe_Manufacturer.ManufacturerTitle, pe_Software.Product, pe_Software.Version, pe_DeployXMLRelease.CollectionID, pe_Release.ReleaseName, (select top(1) pe_ProductivePackage.CreationTime from pe_ProductivePackage where pe_ProductivePackage.id=pe_Release.ReleaseID) [CreationTime] ";
            x += " FROM [pe_Software] ";
            x += " join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
            x += " join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID ";
            x += " join pe_Release on pe_Release.PackageID=pe_Package.PackageID ";
            x += " join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID ";
            x += " join pe_DeployXMLRelease on pe_DeployXMLRelease.DeployID=pe_DeployXML.DeployID ";
            x += " join pe_Collection on pe_Collection.CollectionID=pe_DeployXMLRelease.CollectionID ";
            x += " join cus_trc_Groups on convert(nvarchar(36),cus_trc_Groups.group_id)=convert(nvarchar(36),pe_Collection.collectiontitle) ";
            x += " where pe_Software.client_id='" + lsSqlClientId + "' ";
            x += " and cus_trc_Groups.sGroupTitle='shop' ";
            x += " and (PackageTypeID='97054A19-A3B6-4213-9A30-AD50D7270344' or PackageTypeID='551C4C56-805A-47DF-9D8F-50F7DFBCD513') ";
            x += " and pe_Package.ArchitectureId='303678C9-C5F9-4221-9077-34F5C1F7DF86' ";
            x += " order by pe_Manufacturer.ManufacturerTitle, pe_Software.Product, pe_Software.Version ";

            // Same query as the previous one with a different ArchitectureId. These rows later
            // fill shelper_versionlegacyx64.
            lowingettable = waiting.GetDataTable(x, true);

            DataTable lowinglatable = new DataTable();

            x = "SELECT pe_Software.SoftwareId, pe_Manufacturer.ManufacturerTitle, pe_Software.Product, pe_Software.Version, pe_DeployXMLRelease.CollectionID, pe_Release.ReleaseName, (select top(1) pe_ProductivePackage.CreationTime from pe_ProductivePackage where pe_ProductivePackage.id=pe_Release.ReleaseID) [CreationTime] ";
            x += " FROM [pe_Software] ";
            x += " join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
            x += " join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID ";
            x += " join pe_Release on pe_Release.PackageID=pe_Package.PackageID ";
            x += " join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID ";
            x += " join pe_DeployXMLRelease on pe_DeployXMLRelease.DeployID=pe_DeployXML.DeployID ";
            x += " join pe_Collection on pe_Collection.CollectionID=pe_DeployXMLRelease.CollectionID ";
            x += " join cus_trc_Groups on convert(nvarchar(36),cus_trc_Groups.group_id)=convert(nvarchar(36),pe_Collection.collectiontitle) ";
            x += " where pe_Software.client_id='" + lsSqlClientId + "' ";
            x += " and cus_trc_Groups.sGroupTitle='shop' ";
            x += " and (PackageTypeID='97054A19-A3B6-4213-9A30-AD50D7270344' or PackageTypeID='551C4C56-805A-47DF-9D8F-50F7DFBCD513') ";
            x += " and pe_Package.ArchitectureId='75A8C98B-0661-4FE8-8B71-E59D55900DA9' ";
            x += " order by pe_Manufacturer.ManufacturerTitle, pe_Software.Product, pe_Software.Version ";

            // Third architecture with the same two package types. These rows later fill
            // shelper_versionlegacyarm64.
            lowinglatable = waiting.GetDataTable(x, true);

            DataTable appvtable = new DataTable();

            x = "SELECT pe_Software.SoftwareId, pe_Manufacturer.ManufacturerTitle, pe_Software.Product, pe_Software.Version, pe_DeployXMLRelease.CollectionID, pe_Release.ReleaseName, (select top(1) pe_ProductivePackage.CreationTime from pe_ProductivePackage where pe_ProductivePackage.id=pe_Release.ReleaseID) [CreationTime] ";
            x += " FROM [pe_Software] ";
            x += " join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
            x += " join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID ";
            x += " join pe_Release on pe_Release.PackageID=pe_Package.PackageID ";
            x += " join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID ";
            x += " join pe_DeployXMLRelease on pe_DeployXMLRelease.DeployID=pe_DeployXML.DeployID ";
            x += " join pe_Collection on pe_Collection.CollectionID=pe_DeployXMLRelease.CollectionID ";
            x += " join cus_trc_Groups on convert(nvarchar(36),cus_trc_Groups.group_id)=convert(nvarchar(36),pe_Collection.collectiontitle) ";
            x += " where pe_Software.client_id='" + lsSqlClientId + "' ";
            x += " and cus_trc_Groups.sGroupTitle='shop' ";
            // Unlike the three queries above, this one and the next accept a single PackageTypeID.
            x += " and (PackageTypeID='f20b2729-dd60-43c5-bf37-3e91e50c89c8') ";
            x += " and pe_Package.ArchitectureId='CB0CDBC3-C691-4374-B221-729C90461821' ";
            x += " order by pe_Manufacturer.ManufacturerTitle, pe_Software.Product, pe_Software.Version ";

            // These rows later fill shelper_versionappvx86.
            appvtable = waiting.GetDataTable(x, true);

            DataTable appvtablex64 = new DataTable();

            x = "SELECT pe_Software.SoftwareId, pe_Manufacturer.ManufacturerTitle, pe_Software.Product, pe_Software.Version, pe_DeployXMLRelease.CollectionID, pe_Release.ReleaseName, (select top(1) pe_ProductivePackage.CreationTime from pe_ProductivePackage where pe_ProductivePackage.id=pe_Release.ReleaseID) [CreationTime] ";
            x += " FROM [pe_Software] ";
            x += " join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
            x += " join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID ";
            x += " join pe_Release on pe_Release.PackageID=pe_Package.PackageID ";
            x += " join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID ";
            x += " join pe_DeployXMLRelease on pe_DeployXMLRelease.DeployID=pe_DeployXML.DeployID ";
            x += " join pe_Collection on pe_Collection.CollectionID=pe_DeployXMLRelease.CollectionID ";
            x += " join cus_trc_Groups on convert(nvarchar(36),cus_trc_Groups.group_id)=convert(nvarchar(36),pe_Collection.collectiontitle) ";
            x += " where pe_Software.client_id='" + lsSqlClientId + "' ";
            x += " and cus_trc_Groups.sGroupTitle='shop' ";
            x += " and (PackageTypeID='f20b2729-dd60-43c5-bf37-3e91e50c89c8') ";
            x += " and pe_Package.ArchitectureId='303678C9-C5F9-4221-9077-34F5C1F7DF86' ";
            x += " order by pe_Manufacturer.ManufacturerTitle, pe_Software.Product, pe_Software.Version ";

            // Same single package type with the ArchitectureId used by the second query. These
            // rows later fill shelper_versionappvx64.
            appvtablex64 = waiting.GetDataTable(x, true);

            DataTable macostablex64 = new DataTable();

            x = "SELECT pe_Software.SoftwareId, pe_Manufacturer.ManufacturerTitle, pe_Software.Product, pe_Software.Version, pe_DeployXMLRelease.CollectionID, pe_Release.ReleaseName, (select top(1) pe_ProductivePackage.CreationTime from pe_ProductivePackage where pe_ProductivePackage.id=pe_Release.ReleaseID) [CreationTime] ";
            x += " FROM [pe_Software] ";
            x += " join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
            x += " join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID ";
            x += " join pe_Release on pe_Release.PackageID=pe_Package.PackageID ";
            x += " join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID ";
            x += " join pe_DeployXMLRelease on pe_DeployXMLRelease.DeployID=pe_DeployXML.DeployID ";
            x += " join pe_Collection on pe_Collection.CollectionID=pe_DeployXMLRelease.CollectionID ";
            x += " join cus_trc_Groups on convert(nvarchar(36),cus_trc_Groups.group_id)=convert(nvarchar(36),pe_Collection.collectiontitle) ";
            x += " where pe_Software.client_id='" + lsSqlClientId + "' ";
            x += " and cus_trc_Groups.sGroupTitle='shop' ";
            // The last two queries use another single PackageTypeID, paired with the second and
            // third ArchitectureId values seen above.
            x += " and (PackageTypeID='801a3add-beef-45bb-a281-250ab39c5d51') ";
            x += " and pe_Package.ArchitectureId='303678C9-C5F9-4221-9077-34F5C1F7DF86' ";
            x += " order by pe_Manufacturer.ManufacturerTitle, pe_Software.Product, pe_Software.Version ";

            // These rows later fill shelper_versionmacosx64.
            macostablex64 = waiting.GetDataTable(x, true);

            DataTable macostablearm64 = new DataTable();

            x = "SELECT pe_Software.SoftwareId, pe_Manufacturer.ManufacturerTitle, pe_Software.Product, pe_Software.Version, pe_DeployXMLRelease.CollectionID, pe_Release.ReleaseName, (select top(1) pe_ProductivePackage.CreationTime from pe_ProductivePackage where pe_ProductivePackage.id=pe_Release.ReleaseID) [CreationTime] ";
            x += " FROM [pe_Software] ";
            x += " join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
            x += " join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID ";
            x += " join pe_Release on pe_Release.PackageID=pe_Package.PackageID ";
            x += " join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID ";
            x += " join pe_DeployXMLRelease on pe_DeployXMLRelease.DeployID=pe_DeployXML.DeployID ";
            x += " join pe_Collection on pe_Collection.CollectionID=pe_DeployXMLRelease.CollectionID ";
            x += " join cus_trc_Groups on convert(nvarchar(36),cus_trc_Groups.group_id)=convert(nvarchar(36),pe_Collection.collectiontitle) ";
            x += " where pe_Software.client_id='" + lsSqlClientId + "' ";
            x += " and cus_trc_Groups.sGroupTitle='shop' ";
            x += " and (PackageTypeID='801a3add-beef-45bb-a281-250ab39c5d51') ";
            x += " and pe_Package.ArchitectureId='75A8C98B-0661-4FE8-8B71-E59D55900DA9' ";
            x += " order by pe_Manufacturer.ManufacturerTitle, pe_Software.Product, pe_Software.Version ";

            // These rows later fill shelper_versionmacosarm64.
            macostablearm64 = waiting.GetDataTable(x, true);

            // Holds, for each product id and architecture found among the client's .msix files,
            // the highest version seen, as a Version string in releasename. It is later matched
            // against LocalSoftwareId to fill the three shelper_versionmsix columns.
            DataTable localmsixtable = new DataTable();

            localmsixtable.Columns.Add("softwareid", typeof(System.String));
            localmsixtable.Columns.Add("releasename", typeof(System.String));
            localmsixtable.Columns.Add("architecture", typeof(System.String));

            try
            {
                // Only .msix files directly in FentatiaData\clients\<client id>\msix under
                // lsMapPath are scanned, without subfolders. If the folder does not exist,
                // GetFiles throws, the outer catch ends the scan, and localmsixtable stays empty.
                foreach (String lsFilePath in System.IO.Directory.GetFiles(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\msix", "*.msix", System.IO.SearchOption.TopDirectoryOnly))
                {
                    String msixProduct = "";
                    try
                    {
                        // The product id is the first 36 characters of the file name without
                        // extension. A shorter name makes Substring throw, which leaves
                        // msixProduct empty so the file is skipped.
                        msixProduct = System.IO.Path.GetFileNameWithoutExtension(lsFilePath).Substring(0, 36);
                    }
                    catch
                    {
                        // filename not long enough
                    }

                    if (msixProduct != "")
                    {
                        String lsArch = "x86";
                        if (lsFilePath.ToLower().Contains("-x64"))
                        {
                            lsArch = "x64";
                        }
                        if (lsFilePath.ToLower().Contains("-arm64"))
                        {
                            lsArch = "arm64";
                        }
                        Version compareVersion = new Version("0.0.0.0");
                        foreach (DataRow dr3old in localmsixtable.Select("softwareid='" + msixProduct + "' and architecture='" + lsArch + "'"))
                        {
                            try
                            {
                                compareVersion = new Version(clsString.GetCalculatedVersion(dr3old["releasename"].ToString()));
                            }
                            catch { }
                        }

                        // The version comes from the file name through clsString. If the result
                        // cannot be parsed, Version throws here, and the outer catch ends the
                        // whole scan while keeping the rows already added.
                        Version localVersion = new Version(clsString.GetCalculatedVersion(clsString.GetVersionFromFilename(lsFilePath)));

                        if (compareVersion < localVersion)
                        {
                            if (localmsixtable.Select("softwareid='" + msixProduct + "' and architecture='" + lsArch + "'").Length == 0)
                            {
                                DataRow dr3 = localmsixtable.NewRow();
                                dr3["softwareid"] = msixProduct;
                                dr3["releasename"] = localVersion.ToString();
                                dr3["architecture"] = lsArch;
                                localmsixtable.Rows.Add(dr3);
                            }
                            else
                            {
                                // Updates the existing row in place, so each product and
                                // architecture pair keeps exactly one row.
                                localmsixtable.Select("softwareid='" + msixProduct + "' and architecture='" + lsArch + "'")[0]["releasename"] = localVersion.ToString();
                            }
                        }
                    }
                }
            }
            catch { }

            // Every public version row for all families is loaded once and filtered per family in
            // memory with DataTable.Select.
            DataTable sol_publicversion = waiting.GetDataTable("SELECT * FROM [sol_publicversion]", true);

            // Only status rows with [status]=1 are loaded. Their build values act as a floor:
            // later, a public version lower than any of them for the same family is rejected.
            DataTable sol_PublicVersionStatusAction = waiting.GetDataTable("SELECT * FROM [sol_PublicVersionStatus] where [status]=1", true);

            // Loads the pending server actions of the four solution build kinds. Their sParameter
            // values are matched by prefix against a family id to fill the server action and busy
            // columns.
            DataTable serveractiontable = waiting.GetDataTable("select * from pe_serveraction where sAction='createpackagefromsolution' or sAction='createappvfromsolution' or sAction='createmsixfromsolution' or saction='createmacosfromsolution'", true);

            writeToLogFile("serveractiontable has " + serveractiontable.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            // Per-family version history for this client, newest first, so the first row that
            // parses per family is the latest. It also carries the family's macosdirectdownloadurl
            // meta value.
            x = "";
            x += "SELECT *, ";
            x += "(SELECT TOP(1) [value] from sol_family_meta where [sol_family_meta].[familyid]=[sol_Family].[id] and [sol_family_meta].[name]='macosdirectdownloadurl') [macosdirectdownloadurl] ";
            x += "FROM sol_PublicVersionHistory ";
            x += "join sol_Family on sol_family.id=sol_publicversionhistory.familyid ";
            x += "where clientid='" + lsSqlClientId + "' ";
            x += "order by [newdate] desc ";

            DataTable sol_PublicVersionHistory = waiting.GetDataTable(x, true);

            // The main result set is one row per family of the client. Each sol_family_meta value
            // the page needs is pulled in as a column through a TOP(1) subquery, so a missing meta
            // row yields NULL and a duplicate name yields one of its values.
            x = "SELECT *, ";
            x += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='priority') priority, ";
            x += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enablelegacyx86') enablelegacyx86, ";
            x += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enablelegacyx64') enablelegacyx64, ";
            x += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enablelegacyarm64') enablelegacyarm64, ";
            x += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enableappvx86') enableappvx86, ";
            x += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enablemsixx86') enablemsixx86, ";
            x += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enableappvx64') enableappvx64, ";
            x += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enablemsixx64') enablemsixx64, ";
            x += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enableappvarm64') enableappvarm64, ";
            x += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enablemsixarm64') enablemsixarm64, ";
            x += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enablemacosx64') enablemacosx64, ";
            x += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enablemacosarm64') enablemacosarm64, ";
            x += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='wingeturl') wingeturl, ";
            x += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='posponedate') posponedate, ";
            x += "(select top(1) [Value] from sol_family_meta where familyid=sol_Family.id and name='enableappvconvert') enableappvconvert ";
            x += "FROM sol_Family ";
            x += "WHERE clientid='" + lsSqlClientId + "' ";
            x += "ORDER BY [Manufacturer] ASC, [Product] ASC ";

            writeToLogFile(x, ClueLogLevel._2_INFO);

            // Every later step adds columns to these rows or fills them. The returned table is a
            // copy of this one.
            DataTable soldetail = waiting.GetDataTable(x, true);

            // All meta rows of every family. Existence checks on this table, not the values in the
            // subquery columns, decide the bhelper_required flags.
            DataTable sol_family_meta = waiting.GetDataTable("select * from sol_family_meta", true);

            // Any row here whose solutionid equals a family id marks that family as having several
            // builds.
            DataTable sol_FamilyDownload = waiting.GetDataTable("SELECT * FROM sol_FamilyDownload", true);

            // Helper columns added to soldetail after loading. The shelper_ columns carry display
            // text or HTML, the bhelper_ columns carry flags, and the version columns carry
            // version strings.
            soldetail.Columns.Add("shelper_product");
            soldetail.Columns.Add("shelper_link");
            soldetail.Columns.Add("shelper_linkraw", typeof(System.String));
            soldetail.Columns.Add("shelper_image");
            soldetail.Columns.Add("shelper_flexera");
            soldetail.Columns.Add("shelper_flexeralink");
            soldetail.Columns.Add("shelper_tooltip");
            soldetail.Columns.Add("shelper_source");
            soldetail.Columns.Add("shelper_priority");
            soldetail.Columns.Add("publicversion");
            soldetail.Columns.Add("chocolateyversion");
            soldetail.Columns.Add("hippoversion");
            soldetail.Columns.Add("snapshotversion");
            soldetail.Columns.Add("shelper_searchtag", typeof(System.String));
            soldetail.Columns.Add("shelper_serveractionx86", typeof(System.String));
            soldetail.Columns.Add("shelper_serveractionx64", typeof(System.String));
            soldetail.Columns.Add("shelper_date", typeof(System.String));
            soldetail.Columns.Add("shelper_packagedate", typeof(System.String));
            soldetail.Columns.Add("shelper_publicsource", typeof(System.String));
            soldetail.Columns.Add("shelper_publicbuild", typeof(System.String));
            soldetail.Columns.Add("bhelper_multibuild", typeof(System.String));

            // The msix deploy id columns are added but not written in this method, so they come
            // back as DBNull.
            soldetail.Columns.Add("msixx86deployid", typeof(System.String));
            soldetail.Columns.Add("msixx64deployid", typeof(System.String));
            soldetail.Columns.Add("msixarm64deployid", typeof(System.String));
            soldetail.Columns.Add("bhelper_mustshowbuttonany", typeof(System.String));

            // One local version column per package kind and architecture, ten in all. The same ten
            // suffixes are reused by the required, match, busy and issues groups below.
            soldetail.Columns.Add("shelper_versionlegacyx86", typeof(System.String));
            soldetail.Columns.Add("shelper_versionlegacyx64", typeof(System.String));
            soldetail.Columns.Add("shelper_versionlegacyarm64", typeof(System.String));
            soldetail.Columns.Add("shelper_versionappvx86", typeof(System.String));
            soldetail.Columns.Add("shelper_versionappvx64", typeof(System.String));
            soldetail.Columns.Add("shelper_versionmsixx86", typeof(System.String));
            soldetail.Columns.Add("shelper_versionmsixx64", typeof(System.String));
            soldetail.Columns.Add("shelper_versionmsixarm64", typeof(System.String));
            soldetail.Columns.Add("shelper_versionmacosx64", typeof(System.String));
            soldetail.Columns.Add("shelper_versionmacosarm64", typeof(System.String));

            // Set from the presence of an enable<kind><arch> meta row for the family.
            soldetail.Columns.Add("bhelper_requiredlegacyx86", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_requiredlegacyx64", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_requiredlegacyarm64", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_requiredappvx86", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_requiredappvx64", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_requiredmsixx86", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_requiredmsixx64", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_requiredmsixarm64", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_requiredmacosx64", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_requiredmacosarm64", typeof(System.Boolean));

            // True means the local build is not behind the public version, or that the target does
            // not need checking.
            soldetail.Columns.Add("bhelper_matchversionlegacyx86", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_matchversionlegacyx64", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_matchversionlegacyarm64", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_matchversionappvx86", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_matchversionappvx64", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_matchversionmsixx86", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_matchversionmsixx64", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_matchversionmsixarm64", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_matchversionmacosx64", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_matchversionmacosarm64", typeof(System.Boolean));

            // True means a server action to build that kind and architecture is already queued for
            // the family.
            soldetail.Columns.Add("bhelper_busylegacyx86", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_busylegacyx64", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_busylegacyarm64", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_busyappvx86", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_busyappvx64", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_busymsixx86", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_busymsixx64", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_busymsixarm64", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_busymacosx64", typeof(System.Boolean));
            soldetail.Columns.Add("bhelper_busymacosarm64", typeof(System.Boolean));

            // Free-text issue notes copied from the issuelegacy and issuevirtual meta rows.
            soldetail.Columns.Add("shelper_issueslegacyx86", typeof(System.String));
            soldetail.Columns.Add("shelper_issueslegacyx64", typeof(System.String));
            soldetail.Columns.Add("shelper_issueslegacyarm64", typeof(System.String));
            soldetail.Columns.Add("shelper_issuesappvx86", typeof(System.String));
            soldetail.Columns.Add("shelper_issuesappvx64", typeof(System.String));
            soldetail.Columns.Add("shelper_issuesmsixx86", typeof(System.String));
            soldetail.Columns.Add("shelper_issuesmsixx64", typeof(System.String));
            soldetail.Columns.Add("shelper_issuesmsixarm64", typeof(System.String));
            soldetail.Columns.Add("shelper_issuesmacosx64", typeof(System.String));
            soldetail.Columns.Add("shelper_issuesmacosarm64", typeof(System.String));

            // Each family row is enriched independently. An exception anywhere in the body is
            // logged by the catch at the end of the loop, and the row keeps whatever had been
            // filled before the error.
            foreach (System.Data.DataRow dr in soldetail.Rows)
            {
                try
                {
                    dr["bhelper_multibuild"] = false;

                    try
                    {
                        // Any download row for the family turns the multibuild flag on. A Select
                        // error keeps it false.
                        if (sol_FamilyDownload.Select("solutionid='" + dr["id"].ToString() + "'").Length > 0)
                        {
                            dr["bhelper_multibuild"] = true;
                        }
                    }
                    catch { }

                    // Matches actions whose sParameter starts with the family id. When several
                    // match, the last one's action name wins, and the same name goes into both the
                    // x86 and x64 columns.
                    foreach (System.Data.DataRow drx86serveraction in serveractiontable.Select("sParameter like '" + dr["id"].ToString() + "%'"))
                    {
                        dr["shelper_serveractionx86"] = drx86serveraction["saction"].ToString();
                        dr["shelper_serveractionx64"] = drx86serveraction["saction"].ToString();
                    }

                    // History rows arrive newest first, so the break keeps the newest row whose
                    // newdate converts. A row whose date fails to convert falls through to the
                    // next, older one.
                    foreach (System.Data.DataRow dr0 in sol_PublicVersionHistory.Select("familyid='" + dr["id"].ToString() + "'"))
                    {
                        try
                        {
                            dr["shelper_date"] = Convert.ToDateTime(dr0["newdate"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                            dr["shelper_publicsource"] = dr0["source"].ToString();
                            dr["shelper_publicbuild"] = dr0["build"].ToString();
                            break;
                        }
                        catch { }
                    }
                    // Families without a priority meta value get "X" so the column is never empty.
                    dr["shelper_priority"] = dr["priority"].ToString();
                    if (dr["shelper_priority"].ToString() == "") { dr["shelper_priority"] = "X"; }
                    // The product label joins manufacturer and product with a space. The edit link
                    // and its raw URL both point to the SolutionDetail fragment for this family id
                    // under lsApplicationPath.
                    dr["shelper_product"] = dr["Manufacturer"].ToString() + " " + dr["Product"].ToString();
                    dr["shelper_link"] = "<a href=\"" + lsApplicationPath + "/Fragments/SolutionDetail?family_id=" + dr["id"].ToString() + "\" /><img src=\"" + lsApplicationPath + "/Content/images/icon_edit_16px.png\" /></a>";
                    dr["shelper_linkraw"] = lsApplicationPath + "/Fragments/SolutionDetail?family_id=" + dr["id"].ToString();
                    dr["shelper_image"] = "<img src=\"" + lsApplicationPath + "/content/images/transparent.png\" width=\"32\" height=\"32\" />";
                    dr["shelper_source"] = "<img src=\"" + lsApplicationPath + "/content/images/transparent.png\" width=\"32\" height=\"32\" />";
                    // Picks a 16px source icon for the selectmedia values file, folder and
                    // chocolatey. Any other value keeps the 32px transparent placeholder.
                    switch (dr["selectmedia"].ToString())
                    {
                        case "file":
                            dr["shelper_source"] = "<img src=\"" + lsApplicationPath + "/content/images/file_exe_16.gif\" width=\"16\" height=\"16\" />";
                            break;
                        case "folder":
                            dr["shelper_source"] = "<img src=\"" + lsApplicationPath + "/content/images/folder_16.png\" width=\"16\" height=\"16\" />";
                            break;
                        case "chocolatey":
                            dr["shelper_source"] = "<img src=\"" + lsApplicationPath + "/content/images/chocolatey_16.png\" width=\"16\" height=\"16\" />";
                            break;
                    }
                    // The family image is the SVG named after the family id in the client's
                    // solution folder under FentatiaData.
                    dr["shelper_image"] = "<img src=\"" + lsApplicationPath + "/FentatiaData/clients/" + lsClientId + "/solution/" + dr["id"].ToString() + ".svg\" width=\"32\" height=\"32\" />";


                    // Chocolatey candidates are checked first. The accepted ones set both
                    // chocolateyversion and publicversion, and later sources may overwrite
                    // publicversion. The order is chocolatey, portableapps, filehippo, custom; the
                    // last accepted build wins.
                    foreach (System.Data.DataRow dr2 in sol_publicversion.Select("familyid='" + dr["id"].ToString() + "' AND [source]='chocolatey'"))
                    {
                        Boolean badd = true;
                        foreach (System.Data.DataRow dr2b in sol_PublicVersionStatusAction.Select("familyid='" + dr["id"].ToString() + "'"))
                        {
                            if (Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[0]) * 99999 * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[1]) * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[2]) * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[3]) < Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[0]) * 99999 * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[1]) * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[2]) * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[3]))
                            {
                                badd = false;
                            }
                        }

                        // With no status=1 rows for the family, every candidate is accepted.
                        if (badd == true)
                        {
                            dr["chocolateyversion"] = dr2["Build"].ToString();
                            dr["publicversion"] = dr2["Build"].ToString();
                        }
                    }

                    // Portableapps builds only update publicversion and have no source-specific
                    // column.
                    foreach (System.Data.DataRow dr2 in sol_publicversion.Select("familyid='" + dr["id"].ToString() + "' AND [source]='portableapps'"))
                    {
                        Boolean badd = true;
                        foreach (System.Data.DataRow dr2b in sol_PublicVersionStatusAction.Select("familyid='" + dr["id"].ToString() + "'"))
                        {
                            if (Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[0]) * 99999 * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[1]) * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[2]) * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[3]) < Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[0]) * 99999 * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[1]) * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[2]) * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[3]))
                            {
                                badd = false;
                            }
                        }

                        if (badd == true)
                        {
                            dr["publicversion"] = dr2["Build"].ToString();
                        }
                    }
                    // Accepted filehippo builds also set hippoversion.
                    foreach (System.Data.DataRow dr2 in sol_publicversion.Select("familyid='" + dr["id"].ToString() + "' AND [source]='filehippo'"))
                    {
                        Boolean badd = true;
                        foreach (System.Data.DataRow dr2b in sol_PublicVersionStatusAction.Select("familyid='" + dr["id"].ToString() + "'"))
                        {
                            if (Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[0]) * 99999 * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[1]) * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[2]) * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[3]) < Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[0]) * 99999 * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[1]) * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[2]) * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[3]))
                            {
                                badd = false;
                            }
                        }

                        if (badd == true)
                        {
                            dr["hippoversion"] = dr2["Build"].ToString();
                            dr["publicversion"] = dr2["Build"].ToString();
                        }
                    }
                    // Custom builds go through the same floor check.
                    foreach (System.Data.DataRow dr2 in sol_publicversion.Select("familyid='" + dr["id"].ToString() + "' AND [source]='custom'"))
                    {
                        Boolean badd = true;
                        foreach (System.Data.DataRow dr2b in sol_PublicVersionStatusAction.Select("familyid='" + dr["id"].ToString() + "'"))
                        {
                            if (Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[0]) * 99999 * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[1]) * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[2]) * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[3]) < Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[0]) * 99999 * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[1]) * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[2]) * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[3]))
                            {
                                badd = false;
                            }
                        }

                        if (badd == true)
                        {
                            // Unlike the other sources, a custom build is stored in its calculated
                            // form rather than the raw Build text.
                            dr["publicversion"] = clsString.GetCalculatedVersion(dr2["Build"].ToString());
                        }
                    }


                    // Fallback when no named source produced a version. Any source row of the
                    // family is tried, in table order, and the last one that passes the checks
                    // wins.
                    if (dr["publicversion"].ToString() == "")
                    {
                        foreach (System.Data.DataRow dr2 in sol_publicversion.Select("familyid='" + dr["id"].ToString() + "'"))
                        {
                            String lsVersion = clsString.GetCalculatedVersion(dr2["Build"].ToString());
                            if (lsVersion != "0.0.0.0")
                            {
                                Boolean badd = true;
                                foreach (System.Data.DataRow dr2b in sol_PublicVersionStatusAction.Select("familyid='" + dr["id"].ToString() + "'"))
                                {
                                    if (Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[0]) * 99999 * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[1]) * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[2]) * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2["build"].ToString()).Split(Convert.ToChar("."))[3]) < Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[0]) * 99999 * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[1]) * 99999 * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[2]) * 99999 + Convert.ToInt64(clsString.GetCalculatedVersion(dr2b["build"].ToString()).Split(Convert.ToChar("."))[3]))
                                    {
                                        badd = false;
                                    }
                                }

                                if (badd == true)
                                {
                                    dr["publicversion"] = lsVersion;
                                }
                            }
                        }
                    }

                    try
                    {
                        // The winget step runs only when wingettable holds rows and the family has
                        // a wingeturl meta value. Rows are matched on packageidentifier equal to
                        // that value.
                        if ((wingettable.Rows.Count > 0) && (dr["wingeturl"].ToString() != ""))
                        {
                            writeToLogFile("looking for " + dr["wingeturl"].ToString(), ClueLogLevel._2_INFO);

                            DataRow[] lowingeRows = wingettable.Select("packageidentifier='" + dr["wingeturl"].ToString() + "'");

                            for (int ai = 0; ai < lowingeRows.Length; ai++)
                            {
                                DataRow dr2 = lowingeRows[ai];
                                writeToLogFile("found lowingetrow " + dr2["packageversion"].ToString(), ClueLogLevel._2_INFO);

                                try
                                {
                                    String lsCompare = "0.0.0.0";
                                    if (dr["publicversion"].ToString() != "") { lsCompare = dr["publicversion"].ToString(); }
                                    Version v1 = new Version(lsCompare);
                                    Version v2 = new Version(dr2["packageversion"].ToString());
                                    int result = v2.CompareTo(v1);
                                    writeToLogFile("comparing " + dr2["packageversion"].ToString() + " to " + lsCompare + "=" + result.ToString(), ClueLogLevel._2_INFO);
                                    if (result > 0)
                                    {
                                        writeToLogFile("setting publicversion to " + dr2["packageversion"].ToString(), ClueLogLevel._2_INFO);

                                        dr["publicversion"] = dr2["packageversion"].ToString();
                                    }
                                    else
                                    {
                                        writeToLogFile("skipping because version is " + result.ToString(), ClueLogLevel._2_INFO);
                                    }
                                }
                                catch { }

                                try
                                {
                                    // Both dates default to 2000-01-01, so a missing or unparsable
                                    // history date loses to any real winget release date. An
                                    // unparsable release date never replaces a real one.
                                    DateTime dt1 = Convert.ToDateTime("2000-01-01");
                                    DateTime dt2 = Convert.ToDateTime("2000-01-01");

                                    try
                                    {
                                        dt1 = Convert.ToDateTime(dr["shelper_date"].ToString());
                                    }
                                    catch { }

                                    try
                                    {
                                        dt2 = Convert.ToDateTime(dr2["releasedate"].ToString());
                                    }
                                    catch { }

                                    if (dt1 < dt2)
                                    {
                                        dr["shelper_date"] = Convert.ToDateTime(dr2["releasedate"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                    }

                                    // Both the normal path and the catch break out, so only the
                                    // first matching winget row is ever considered.
                                    break;
                                }
                                catch { break; }
                            }
                        }
                    }
                    catch { }

                    // Local versions are looked up only for families linked to a local software
                    // id. Otherwise every shelper_version column stays empty.
                    if (dr["LocalSoftwareId"].ToString() != "")
                    {
                        // When several deployments match, the version of the last row wins.
                        // shelper_packagedate is set once, from the first row across all the
                        // lookups whose creationtime converts.
                        foreach (System.Data.DataRow dr2 in lowingetable.Select("softwareid='" + dr["LocalSoftwareId"].ToString() + "'"))
                        {
                            dr["shelper_versionlegacyx86"] = clsString.GetCalculatedVersion(dr2["ReleaseName"].ToString());
                            try
                            {
                                if (dr["shelper_packagedate"].ToString() == "")
                                {
                                    dr["shelper_packagedate"] = Convert.ToDateTime(dr2["creationtime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                }
                            }
                            catch
                            {
                            }
                        }
                        // Same pattern with the x64 legacy table.
                        foreach (System.Data.DataRow dr2 in lowingettable.Select("softwareid='" + dr["LocalSoftwareId"].ToString() + "'"))
                        {
                            dr["shelper_versionlegacyx64"] = clsString.GetCalculatedVersion(dr2["ReleaseName"].ToString());
                            try
                            {
                                if (dr["shelper_packagedate"].ToString() == "")
                                {
                                    dr["shelper_packagedate"] = Convert.ToDateTime(dr2["creationtime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                }
                            }
                            catch
                            {
                            }
                        }
                        // Same pattern with the arm64 legacy table.
                        foreach (System.Data.DataRow dr2 in lowinglatable.Select("softwareid='" + dr["LocalSoftwareId"].ToString() + "'"))
                        {
                            dr["shelper_versionlegacyarm64"] = clsString.GetCalculatedVersion(dr2["ReleaseName"].ToString());
                            try
                            {
                                if (dr["shelper_packagedate"].ToString() == "")
                                {
                                    dr["shelper_packagedate"] = Convert.ToDateTime(dr2["creationtime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                }
                            }
                            catch
                            {
                            }
                        }
                        // Same pattern with the App-V tables, which fill the appv x86 and x64
                        // columns.
                        foreach (System.Data.DataRow dr2 in appvtable.Select("softwareid='" + dr["LocalSoftwareId"].ToString() + "'"))
                        {
                            dr["shelper_versionappvx86"] = clsString.GetCalculatedVersion(dr2["ReleaseName"].ToString());
                            try
                            {
                                if (dr["shelper_packagedate"].ToString() == "")
                                {
                                    dr["shelper_packagedate"] = Convert.ToDateTime(dr2["creationtime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                }
                            }
                            catch
                            {
                            }
                        }
                        foreach (System.Data.DataRow dr2 in appvtablex64.Select("softwareid='" + dr["LocalSoftwareId"].ToString() + "'"))
                        {
                            dr["shelper_versionappvx64"] = clsString.GetCalculatedVersion(dr2["ReleaseName"].ToString());
                            try
                            {
                                if (dr["shelper_packagedate"].ToString() == "")
                                {
                                    dr["shelper_packagedate"] = Convert.ToDateTime(dr2["creationtime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                }
                            }
                            catch
                            {
                            }
                        }
                        // Same pattern with the two macOS tables.
                        foreach (System.Data.DataRow dr2 in macostablex64.Select("softwareid='" + dr["LocalSoftwareId"].ToString() + "'"))
                        {
                            dr["shelper_versionmacosx64"] = clsString.GetCalculatedVersion(dr2["ReleaseName"].ToString());
                            try
                            {
                                if (dr["shelper_packagedate"].ToString() == "")
                                {
                                    dr["shelper_packagedate"] = Convert.ToDateTime(dr2["creationtime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                }
                            }
                            catch
                            {
                            }
                        }
                        foreach (System.Data.DataRow dr2 in macostablearm64.Select("softwareid='" + dr["LocalSoftwareId"].ToString() + "'"))
                        {
                            dr["shelper_versionmacosarm64"] = clsString.GetCalculatedVersion(dr2["ReleaseName"].ToString());
                            try
                            {
                                if (dr["shelper_packagedate"].ToString() == "")
                                {
                                    dr["shelper_packagedate"] = Convert.ToDateTime(dr2["creationtime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                }
                            }
                            catch
                            {
                            }
                        }
                        // The MSIX versions come from the disk scan, keyed by the 36-character
                        // file name prefix and the architecture derived from the path.
                        foreach (System.Data.DataRow dr2 in localmsixtable.Select("softwareid='" + dr["LocalSoftwareId"].ToString() + "' and architecture='x86'"))
                        {
                            dr["shelper_versionmsixx86"] = clsString.GetCalculatedVersion(dr2["ReleaseName"].ToString());
                            try
                            {
                                if (dr["shelper_packagedate"].ToString() == "")
                                {
                                    dr["shelper_packagedate"] = Convert.ToDateTime(dr2["creationtime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                }
                            }
                            catch
                            {
                            }
                        }
                        foreach (System.Data.DataRow dr2 in localmsixtable.Select("softwareid='" + dr["LocalSoftwareId"].ToString() + "' and architecture='x64'"))
                        {
                            dr["shelper_versionmsixx64"] = clsString.GetCalculatedVersion(dr2["ReleaseName"].ToString());
                            try
                            {
                                if (dr["shelper_packagedate"].ToString() == "")
                                {
                                    dr["shelper_packagedate"] = Convert.ToDateTime(dr2["creationtime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                }
                            }
                            catch
                            {
                            }
                        }
                        foreach (System.Data.DataRow dr2 in localmsixtable.Select("softwareid='" + dr["LocalSoftwareId"].ToString() + "' and architecture='arm64'"))
                        {
                            dr["shelper_versionmsixarm64"] = clsString.GetCalculatedVersion(dr2["ReleaseName"].ToString());
                            try
                            {
                                if (dr["shelper_packagedate"].ToString() == "")
                                {
                                    dr["shelper_packagedate"] = Convert.ToDateTime(dr2["creationtime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Both Secunia fields are cleared first, so a family without flexerasoftware
                    // ends with empty link and tooltip.
                    dr["shelper_tooltip"] = "";
                    dr["shelper_flexeralink"] = "";

                    if (dr["flexerasoftware"].ToString() != "")
                    {
                        // Builds an advisory search URL on secunia.com, with spaces in the
                        // flexerasoftware name turned into '+'.
                        string url = "https://secunia.com/community/advisories/search/?adv_search=1&s=1&search=" + dr["flexerasoftware"].ToString().Replace(" ", "+") + "&vuln_software_os=1&critical%5B%5D=0&impact%5B%5D=0&where%5B%5D=0";
                        string tooltip = "Secunia Advisories for " + dr["flexerasoftware"].ToString() + "<br />";
                        int iTooltip = 99;

                        // iTooltip starts at 99 and is then set to 4, so the icon path is
                        // criticality_4_16px.png whenever flexerasoftware is set.
                        if (iTooltip == 99) { iTooltip = 4; }

                        dr["shelper_flexeralink"] = url;
                        dr["shelper_flexera"] = "~/content/images/criticality_" + iTooltip.ToString() + "_16px.png";
                        dr["shelper_tooltip"] = tooltip;
                    }
                    // Families without an advisory icon get the transparent image, so
                    // shelper_flexera is never empty.
                    if (dr["shelper_flexera"].ToString() == "") { dr["shelper_flexera"] = "~/content/images/transparent.png"; }

                    // The priority filter value becomes "all " plus the priority. For example,
                    // priority 2 gives "all 2" and a missing one gives "all ".
                    String lsAllPriority = "";
                    try
                    {
                        lsAllPriority = "all " + dr["Priority"].ToString() + "";
                    }
                    catch { }

                    // A hidden div whose JSON-like text holds the search box and priority values
                    // for this family. The fallback without values stays if building the full text
                    // fails.
                    dr["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">{\"MainContent_txtSearch\":\"\", \"MainContent_ddlPriority\":\"\"}</div>";
                    try
                    {
                        dr["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">{ \"MainContent_txtSearch\":\"" + dr["Manufacturer"].ToString() + " " + dr["Product"].ToString() + "\", \"MainContent_ddlPriority\":\"" + lsAllPriority + "\"}</div>";
                    }
                    catch { }

                    // Each required flag turns true when at least one meta row with that name
                    // exists for the family, whatever its value. A row holding "0" therefore still
                    // makes the target required.
                    dr["bhelper_requiredlegacyx86"] = false;

                    foreach (System.Data.DataRow dr2 in sol_family_meta.Select("name='enablelegacyx86' and familyid='" + dr["id"].ToString() + "'"))
                    {
                        dr["bhelper_requiredlegacyx86"] = true;
                    }

                    dr["bhelper_requiredlegacyx64"] = false;

                    foreach (System.Data.DataRow dr2 in sol_family_meta.Select("name='enablelegacyx64' and familyid='" + dr["id"].ToString() + "'"))
                    {
                        dr["bhelper_requiredlegacyx64"] = true;
                    }

                    dr["bhelper_requiredlegacyarm64"] = false;

                    foreach (System.Data.DataRow dr2 in sol_family_meta.Select("name='enablelegacyarm64' and familyid='" + dr["id"].ToString() + "'"))
                    {
                        dr["bhelper_requiredlegacyarm64"] = true;
                    }

                    dr["bhelper_requiredappvx86"] = false;

                    foreach (System.Data.DataRow dr2 in sol_family_meta.Select("name='enableappvx86' and familyid='" + dr["id"].ToString() + "'"))
                    {
                        dr["bhelper_requiredappvx86"] = true;
                    }

                    dr["bhelper_requiredappvx64"] = false;

                    foreach (System.Data.DataRow dr2 in sol_family_meta.Select("name='enableappvx64' and familyid='" + dr["id"].ToString() + "'"))
                    {
                        dr["bhelper_requiredappvx64"] = true;
                    }

                    dr["bhelper_requiredmsixx86"] = false;

                    foreach (System.Data.DataRow dr2 in sol_family_meta.Select("name='enablemsixx86' and familyid='" + dr["id"].ToString() + "'"))
                    {
                        dr["bhelper_requiredmsixx86"] = true;
                    }

                    dr["bhelper_requiredmsixx64"] = false;

                    foreach (System.Data.DataRow dr2 in sol_family_meta.Select("name='enablemsixx64' and familyid='" + dr["id"].ToString() + "'"))
                    {
                        dr["bhelper_requiredmsixx64"] = true;
                    }

                    dr["bhelper_requiredmsixarm64"] = false;

                    foreach (System.Data.DataRow dr2 in sol_family_meta.Select("name='enablemsixarm64' and familyid='" + dr["id"].ToString() + "'"))
                    {
                        dr["bhelper_requiredmsixarm64"] = true;
                    }

                    dr["bhelper_requiredmacosx64"] = false;

                    foreach (System.Data.DataRow dr2 in sol_family_meta.Select("name='enablemacosx64' and familyid='" + dr["id"].ToString() + "'"))
                    {
                        dr["bhelper_requiredmacosx64"] = true;
                    }

                    dr["bhelper_requiredmacosarm64"] = false;

                    foreach (System.Data.DataRow dr2 in sol_family_meta.Select("name='enablemacosarm64' and familyid='" + dr["id"].ToString() + "'"))
                    {
                        dr["bhelper_requiredmacosarm64"] = true;
                    }

                    // The default date lies in the past, so without a parsable posponedate no
                    // target is postponed.
                    DateTime lsPospone = Convert.ToDateTime("2000-01-01T00:00:00");

                    try
                    {
                        lsPospone = Convert.ToDateTime(dr["posponedate"].ToString());
                    }
                    catch { }

                    // Starts as matched and can only turn false for a required target. Unrequired
                    // targets always report true.
                    dr["bhelper_matchversionlegacyx86"] = true;

                    if (dr["bhelper_requiredlegacyx86"].ToString().ToLower() == "true")
                    {
                        if (new Version(clsString.GetCalculatedVersion(dr["publicversion"].ToString())) > new Version(clsString.GetCalculatedVersion(dr["shelper_versionlegacyx86"].ToString())))
                        {
                            dr["bhelper_matchversionlegacyx86"] = false;
                        }
                        // No known public version means nothing to be behind, so the target counts
                        // as matched.
                        if (clsString.GetCalculatedVersion(dr["publicversion"].ToString()) == "0.0.0.0")
                        {
                            dr["bhelper_matchversionlegacyx86"] = true;
                        }
                        // A posponedate later than now suppresses the mismatch for every target of
                        // this family.
                        if (lsPospone > DateTime.Now)
                        {
                            dr["bhelper_matchversionlegacyx86"] = true;
                        }
                    }

                    // The x64, arm64, App-V and MSIX checks below repeat the x86 logic against
                    // their own local version columns.
                    dr["bhelper_matchversionlegacyx64"] = true;

                    if (dr["bhelper_requiredlegacyx64"].ToString().ToLower() == "true")
                    {
                        if (new Version(clsString.GetCalculatedVersion(dr["publicversion"].ToString())) > new Version(clsString.GetCalculatedVersion(dr["shelper_versionlegacyx64"].ToString())))
                        {
                            dr["bhelper_matchversionlegacyx64"] = false;
                        }
                        if (clsString.GetCalculatedVersion(dr["publicversion"].ToString()) == "0.0.0.0")
                        {
                            dr["bhelper_matchversionlegacyx64"] = true;
                        }
                        if (lsPospone > DateTime.Now)
                        {
                            dr["bhelper_matchversionlegacyx64"] = true;
                        }
                    }

                    dr["bhelper_matchversionlegacyarm64"] = true;

                    if (dr["bhelper_requiredlegacyarm64"].ToString().ToLower() == "true")
                    {
                        if (new Version(clsString.GetCalculatedVersion(dr["publicversion"].ToString())) > new Version(clsString.GetCalculatedVersion(dr["shelper_versionlegacyarm64"].ToString())))
                        {
                            dr["bhelper_matchversionlegacyarm64"] = false;
                        }
                        if (clsString.GetCalculatedVersion(dr["publicversion"].ToString()) == "0.0.0.0")
                        {
                            dr["bhelper_matchversionlegacyarm64"] = true;
                        }
                        if (lsPospone > DateTime.Now)
                        {
                            dr["bhelper_matchversionlegacyarm64"] = true;
                        }
                    }

                    dr["bhelper_matchversionappvx86"] = true;

                    if (dr["bhelper_requiredappvx86"].ToString().ToLower() == "true")
                    {
                        if (new Version(clsString.GetCalculatedVersion(dr["publicversion"].ToString())) > new Version(clsString.GetCalculatedVersion(dr["shelper_versionappvx86"].ToString())))
                        {
                            dr["bhelper_matchversionappvx86"] = false;
                        }
                        if (clsString.GetCalculatedVersion(dr["publicversion"].ToString()) == "0.0.0.0")
                        {
                            dr["bhelper_matchversionappvx86"] = true;
                        }
                        if (lsPospone > DateTime.Now)
                        {
                            dr["bhelper_matchversionappvx86"] = true;
                        }
                    }

                    dr["bhelper_matchversionappvx64"] = true;

                    if (dr["bhelper_requiredappvx64"].ToString().ToLower() == "true")
                    {
                        if (new Version(clsString.GetCalculatedVersion(dr["publicversion"].ToString())) > new Version(clsString.GetCalculatedVersion(dr["shelper_versionappvx64"].ToString())))
                        {
                            dr["bhelper_matchversionappvx64"] = false;
                        }
                        if (clsString.GetCalculatedVersion(dr["publicversion"].ToString()) == "0.0.0.0")
                        {
                            dr["bhelper_matchversionappvx64"] = true;
                        }
                        if (lsPospone > DateTime.Now)
                        {
                            dr["bhelper_matchversionappvx64"] = true;
                        }
                    }

                    dr["bhelper_matchversionmsixx86"] = true;

                    if (dr["bhelper_requiredmsixx86"].ToString().ToLower() == "true")
                    {
                        if (new Version(clsString.GetCalculatedVersion(dr["publicversion"].ToString())) > new Version(clsString.GetCalculatedVersion(dr["shelper_versionmsixx86"].ToString())))
                        {
                            dr["bhelper_matchversionmsixx86"] = false;
                        }
                        if (clsString.GetCalculatedVersion(dr["publicversion"].ToString()) == "0.0.0.0")
                        {
                            dr["bhelper_matchversionmsixx86"] = true;
                        }
                        if (lsPospone > DateTime.Now)
                        {
                            dr["bhelper_matchversionmsixx86"] = true;
                        }
                    }

                    dr["bhelper_matchversionmsixx64"] = true;

                    if (dr["bhelper_requiredmsixx64"].ToString().ToLower() == "true")
                    {
                        if (new Version(clsString.GetCalculatedVersion(dr["publicversion"].ToString())) > new Version(clsString.GetCalculatedVersion(dr["shelper_versionmsixx64"].ToString())))
                        {
                            dr["bhelper_matchversionmsixx64"] = false;
                        }
                        if (clsString.GetCalculatedVersion(dr["publicversion"].ToString()) == "0.0.0.0")
                        {
                            dr["bhelper_matchversionmsixx64"] = true;
                        }
                        if (lsPospone > DateTime.Now)
                        {
                            dr["bhelper_matchversionmsixx64"] = true;
                        }
                    }

                    dr["bhelper_matchversionmsixarm64"] = true;

                    if (dr["bhelper_requiredmsixarm64"].ToString().ToLower() == "true")
                    {
                        if (new Version(clsString.GetCalculatedVersion(dr["publicversion"].ToString())) > new Version(clsString.GetCalculatedVersion(dr["shelper_versionmsixarm64"].ToString())))
                        {
                            dr["bhelper_matchversionmsixarm64"] = false;
                        }
                        if (clsString.GetCalculatedVersion(dr["publicversion"].ToString()) == "0.0.0.0")
                        {
                            dr["bhelper_matchversionmsixarm64"] = true;
                        }
                        if (lsPospone > DateTime.Now)
                        {
                            dr["bhelper_matchversionmsixarm64"] = true;
                        }
                    }

                    // The two macOS checks have their own try, so a version that cannot be parsed
                    // here only stops these two checks and does not end the rest of the row.
                    try
                    {
                        dr["bhelper_matchversionmacosx64"] = true;

                        if (dr["bhelper_requiredmacosx64"].ToString().ToLower() == "true")
                        {
                            if (new Version(clsString.GetCalculatedVersion(dr["publicversion"].ToString())) > new Version(clsString.GetCalculatedVersion(dr["shelper_versionmacosx64"].ToString())))
                            {
                                dr["bhelper_matchversionmacosx64"] = false;
                            }
                            if (clsString.GetCalculatedVersion(dr["publicversion"].ToString()) == "0.0.0.0")
                            {
                                dr["bhelper_matchversionmacosx64"] = true;
                            }
                            if (lsPospone > DateTime.Now)
                            {
                                dr["bhelper_matchversionmacosx64"] = true;
                            }
                        }

                        dr["bhelper_matchversionmacosarm64"] = true;

                        if (dr["bhelper_requiredmacosarm64"].ToString().ToLower() == "true")
                        {
                            if (new Version(clsString.GetCalculatedVersion(dr["publicversion"].ToString())) > new Version(clsString.GetCalculatedVersion(dr["shelper_versionmacosarm64"].ToString())))
                            {
                                dr["bhelper_matchversionmacosarm64"] = false;
                            }
                            if (clsString.GetCalculatedVersion(dr["publicversion"].ToString()) == "0.0.0.0")
                            {
                                dr["bhelper_matchversionmacosarm64"] = true;
                            }
                            if (lsPospone > DateTime.Now)
                            {
                                dr["bhelper_matchversionmacosarm64"] = true;
                            }
                        }
                    }
                    catch { }

                    // A single issuelegacy note applies to all three legacy architectures. With
                    // several meta rows, the last one's value wins.
                    dr["shelper_issueslegacyx86"] = "";
                    dr["shelper_issueslegacyx64"] = "";
                    dr["shelper_issueslegacyarm64"] = "";

                    foreach (System.Data.DataRow dr2 in sol_family_meta.Select("name='issuelegacy' and familyid='" + dr["id"].ToString() + "'"))
                    {
                        dr["shelper_issueslegacyx86"] = dr2["value"].ToString();
                        dr["shelper_issueslegacyx64"] = dr2["value"].ToString();
                        dr["shelper_issueslegacyarm64"] = dr2["value"].ToString();
                    }

                    dr["shelper_issuesappvx86"] = "";
                    dr["shelper_issuesappvx64"] = "";
                    dr["shelper_issuesmsixx86"] = "";
                    dr["shelper_issuesmsixx64"] = "";
                    dr["shelper_issuesmsixarm64"] = "";

                    // The issuevirtual note is shared by all App-V and MSIX targets.
                    foreach (System.Data.DataRow dr2 in sol_family_meta.Select("name='issuevirtual' and familyid='" + dr["id"].ToString() + "'"))
                    {
                        dr["shelper_issuesappvx86"] = dr2["value"].ToString();
                        dr["shelper_issuesappvx64"] = dr2["value"].ToString();
                        dr["shelper_issuesmsixx86"] = dr2["value"].ToString();
                        dr["shelper_issuesmsixx64"] = dr2["value"].ToString();
                        dr["shelper_issuesmsixarm64"] = dr2["value"].ToString();
                    }

                    // No meta name feeds the macOS issue columns, so they are always empty.
                    dr["shelper_issuesmacosx64"] = "";
                    dr["shelper_issuesmacosarm64"] = "";

                    // All busy flags start false for every row, so only a matching server action
                    // can raise one.
                    dr["bhelper_busylegacyx86"] = false;
                    dr["bhelper_busylegacyx64"] = false;
                    dr["bhelper_busylegacyarm64"] = false;
                    dr["bhelper_busyappvx86"] = false;
                    dr["bhelper_busyappvx64"] = false;
                    dr["bhelper_busymsixx86"] = false;
                    dr["bhelper_busymsixx64"] = false;
                    dr["bhelper_busymsixarm64"] = false;
                    dr["bhelper_busymacosx64"] = false;
                    dr["bhelper_busymacosarm64"] = false;

                    try
                    {
                        // Busy flags are only computed for families with a local software id.
                        // Matching uses the family id as an sParameter prefix.
                        if (dr["localsoftwareid"].ToString() != "")
                        {
                            writeToLogFile("sparameter like '" + dr["localsoftwareid"].ToString() + "%'", ClueLogLevel._2_INFO);

                            foreach (System.Data.DataRow dr2 in serveractiontable.Select("sparameter like '" + dr["id"].ToString() + "%'"))
                            {
                                writeToLogFile("busylegacy: " + dr["id"].ToString() + ":" + dr2["saction"].ToString(), ClueLogLevel._2_INFO);

                                // Each flag needs both the architecture text inside the
                                // lower-cased sParameter and the exact action name. For example,
                                // "<id>;x64" with createmsixfromsolution sets only
                                // bhelper_busymsixx64.
                                if ((dr2["sParameter"].ToString().ToLower().Contains("x86")) && (dr2["saction"].ToString().ToLower() == "createpackagefromsolution"))
                                {
                                    dr["bhelper_busylegacyx86"] = true;
                                }

                                if ((dr2["sParameter"].ToString().ToLower().Contains("x64")) && (dr2["saction"].ToString().ToLower() == "createpackagefromsolution"))
                                {
                                    dr["bhelper_busylegacyx64"] = true;
                                }

                                if ((dr2["sParameter"].ToString().ToLower().Contains("arm64")) && (dr2["saction"].ToString().ToLower() == "createpackagefromsolution"))
                                {
                                    dr["bhelper_busylegacyarm64"] = true;
                                }

                                if ((dr2["sParameter"].ToString().ToLower().Contains("x86")) && (dr2["saction"].ToString().ToLower() == "createappvfromsolution"))
                                {
                                    dr["bhelper_busyappvx86"] = true;
                                }

                                if ((dr2["sParameter"].ToString().ToLower().Contains("x64")) && (dr2["saction"].ToString().ToLower() == "createappvfromsolution"))
                                {
                                    dr["bhelper_busyappvx64"] = true;
                                }

                                if ((dr2["sParameter"].ToString().ToLower().Contains("x86")) && (dr2["saction"].ToString().ToLower() == "createmsixfromsolution"))
                                {
                                    dr["bhelper_busymsixx86"] = true;
                                }

                                if ((dr2["sParameter"].ToString().ToLower().Contains("x64")) && (dr2["saction"].ToString().ToLower() == "createmsixfromsolution"))
                                {
                                    dr["bhelper_busymsixx64"] = true;
                                }

                                if ((dr2["sParameter"].ToString().ToLower().Contains("arm64")) && (dr2["saction"].ToString().ToLower() == "createmsixfromsolution"))
                                {
                                    dr["bhelper_busymsixarm64"] = true;
                                }

                                if ((dr2["sParameter"].ToString().ToLower().Contains("x64")) && (dr2["saction"].ToString().ToLower() == "createmacosfromsolution"))
                                {
                                    dr["bhelper_busymacosx64"] = true;
                                }

                                if ((dr2["sParameter"].ToString().ToLower().Contains("arm64")) && (dr2["saction"].ToString().ToLower() == "createmacosfromsolution"))
                                {
                                    dr["bhelper_busymacosarm64"] = true;
                                }
                            }
                        }
                    }
                    catch { }

                    // The flag is stored as the text "true" or an empty string, not as a Boolean.
                    dr["bhelper_mustshowbuttonany"] = "";

                    // A family with neither legacy x86 nor legacy x64 required always shows the
                    // button.
                    if (dr["bhelper_requiredlegacyx86"].ToString().ToLower() != "true" && dr["bhelper_requiredlegacyx64"].ToString().ToLower() != "true")
                    {
                        dr["bhelper_mustshowbuttonany"] = "true";
                    }
                    // Otherwise the button shows when any required target is not matched. Each of
                    // the ten checks can only set the value and never clear it.
                    if (dr["bhelper_matchversionlegacyx86"].ToString().ToLower() == "false" && dr["bhelper_requiredlegacyx86"].ToString().ToLower() == "true")
                    {
                        dr["bhelper_mustshowbuttonany"] = "true";
                    }
                    if (dr["bhelper_matchversionlegacyx64"].ToString().ToLower() == "false" && dr["bhelper_requiredlegacyx64"].ToString().ToLower() == "true")
                    {
                        dr["bhelper_mustshowbuttonany"] = "true";
                    }
                    if (dr["bhelper_matchversionlegacyarm64"].ToString().ToLower() == "false" && dr["bhelper_requiredlegacyarm64"].ToString().ToLower() == "true")
                    {
                        dr["bhelper_mustshowbuttonany"] = "true";
                    }
                    if (dr["bhelper_matchversionappvx86"].ToString().ToLower() == "false" && dr["bhelper_requiredappvx86"].ToString().ToLower() == "true")
                    {
                        dr["bhelper_mustshowbuttonany"] = "true";
                    }
                    if (dr["bhelper_matchversionappvx64"].ToString().ToLower() == "false" && dr["bhelper_requiredappvx64"].ToString().ToLower() == "true")
                    {
                        dr["bhelper_mustshowbuttonany"] = "true";
                    }
                    if (dr["bhelper_matchversionmsixx86"].ToString().ToLower() == "false" && dr["bhelper_requiredmsixx86"].ToString().ToLower() == "true")
                    {
                        dr["bhelper_mustshowbuttonany"] = "true";
                    }
                    if (dr["bhelper_matchversionmsixx64"].ToString().ToLower() == "false" && dr["bhelper_requiredmsixx64"].ToString().ToLower() == "true")
                    {
                        dr["bhelper_mustshowbuttonany"] = "true";
                    }
                    if (dr["bhelper_matchversionmsixarm64"].ToString().ToLower() == "false" && dr["bhelper_requiredmsixarm64"].ToString().ToLower() == "true")
                    {
                        dr["bhelper_mustshowbuttonany"] = "true";
                    }
                    if (dr["bhelper_matchversionmacosx64"].ToString().ToLower() == "false" && dr["bhelper_requiredmacosx64"].ToString().ToLower() == "true")
                    {
                        dr["bhelper_mustshowbuttonany"] = "true";
                    }
                    if (dr["bhelper_matchversionmacosarm64"].ToString().ToLower() == "false" && dr["bhelper_requiredmacosarm64"].ToString().ToLower() == "true")
                    {
                        dr["bhelper_mustshowbuttonany"] = "true";
                    }

                    // The App-V overrides run after bhelper_mustshowbuttonany has been decided, so
                    // they do not change that flag.
                    writeToLogFile("enableappvconvert is " + dr["enableappvconvert"].ToString(), ClueLogLevel._2_INFO);
                    if (dr["enableappvconvert"].ToString() == "1")
                    {
                        writeToLogFile("enableappvconvert is 1, [" + dr["bhelper_matchversionmsixx64"].ToString().ToLower() + "]", ClueLogLevel._2_INFO);
                        // With enableappvconvert set to "1", a matched MSIX target also marks the
                        // App-V target of the same architecture as matched. The MSIX version
                        // column is then overwritten with the App-V version.
                        if (dr["bhelper_matchversionmsixx86"].ToString().ToLower() == "true")
                        {
                            dr["bhelper_matchversionappvx86"] = "true";
                            dr["shelper_versionmsixx86"] = dr["shelper_versionappvx86"].ToString();
                        }

                        if (dr["bhelper_matchversionmsixx64"].ToString().ToLower() == "true")
                        {
                            dr["bhelper_matchversionappvx64"] = "true";
                            dr["shelper_versionmsixx64"] = dr["shelper_versionappvx64"].ToString();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the message is logged. The row stays in the result with the columns
                    // filled before the failure, and the loop goes on to the next family.
                    writeToLogFile("error: " + ex.Message, ClueLogLevel._2_INFO);
                }
            }

            DataTable sol_PreReqRelation = waiting.GetDataTable("select * from sol_PreReqRelation", true);

            // Clone copies the schema, including every helper column and its type, but no rows.
            DataTable dtret = soldetail.Clone();

            foreach (DataRow dr2 in soldetail.Rows)
            {
                DataRow dr3 = dtret.NewRow();

                // Values are copied column by column, so the returned rows are new rows owned by
                // dtret rather than by soldetail.
                foreach (DataColumn dtci in soldetail.Columns)
                {
                    dr3[dtci.ColumnName] = dr2[dtci.ColumnName];
                }

                dtret.Rows.Add(dr3);
            }

            // The isolation level is restored on the same session before Connected is cleared.
            // Later users of that session then read with the default level again.
            waiting.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            waiting.Connected = false;
            waiting = null;

            writeToLogFile("returning " + dtret.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            // The returned table has the same row count and order as soldetail.
            return dtret;
        }

        #endregion
    }
}
