/*
 * Builds display tables for report pages from database queries: a package's dependencies in both
 * directions, the monitored computers with their compliance state, and the cached collisions of a
 * package. Each method opens the connection of the clsDB it uses through Connected, fills
 * DataTables with GetDataTable, and adds helper columns holding image paths or ready-made HTML
 * links built from the given web roots. On the normal path each method closes the connection
 * before it returns. Per-row lookups mostly use DataTable.Select on tables loaded up front rather
 * than further queries. The dependency and collision results are copied into a cloned table in a
 * fixed sort order, while the computer list keeps the order of its SQL.
 */
using System;
using System.Linq;
using System.Web;

namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// Returns DataTable with following structure:
        /// 'package_id', 'dependencytype_id', 'dependency_id', 'sDependencytypeTitle',
        /// 'sManufacturer', 'sProductName', 'sProductVersion', 'sUserName', 'sType',
        /// 'shelper_image', 'shelper_ReportSingle', 'shelper_ReportContent', 'shelper_ReportStructure','shelper_ReportIntegration', 'shelper_ReportDetail', 'ihelper_IsChild'
        /// </summary>
        public System.Data.DataTable GetDependencies(string[] lsPackageIds, clsDB lcDB, string[] lsTypes, string lsWebImageRoot, string lsWebRoot)
        {
            // Maps each sType to an image file name through GetImageForElementType, which is
            // appended to lsWebImageRoot.
            clsString lcString = new clsString();
            // init function table.
            System.Data.DataTable lcTableFunction = new System.Data.DataTable();
            // Working table for both query passes; it holds every column either query returns, so
            // result rows can be copied in by column name, plus helper columns filled afterwards.
            lcTableFunction.Columns.Add("package_id", typeof(Guid));
            lcTableFunction.Columns.Add("dependency_id", typeof(Guid));
            lcTableFunction.Columns.Add("dependencytype_id", typeof(Guid));

            lcTableFunction.Columns.Add("sDependencyTypeTitle", typeof(String));
            lcTableFunction.Columns.Add("sManufacturer", typeof(String));
            lcTableFunction.Columns.Add("sProductName", typeof(String));
            lcTableFunction.Columns.Add("sProductVersion", typeof(String));
            lcTableFunction.Columns.Add("sUserName", typeof(String));
            lcTableFunction.Columns.Add("sType", typeof(String));

            // add helper columns
            lcTableFunction.Columns.Add("shelper_image", typeof(String));
            lcTableFunction.Columns.Add("shelper_ReportSingle", typeof(String));
            lcTableFunction.Columns.Add("shelper_ReportContent", typeof(String));
            lcTableFunction.Columns.Add("shelper_ReportStructure", typeof(String));
            lcTableFunction.Columns.Add("shelper_ReportIntegration", typeof(String));
            lcTableFunction.Columns.Add("shelper_ReportDetail", typeof(String));
            // Receives the integers 0 or 1 below, depending on which query pass produced the row.
            lcTableFunction.Columns.Add("ihelper_IsChild", typeof(String));

            System.Data.DataTable lcTableDependencies = new System.Data.DataTable();
            System.Data.DataRow lcRowFunction;

            string lsSql = "";
            // The connection stays open across both queries and the copy, and is closed just
            // before returning.
            lcDB.Connected = true;
            // build reverse dependency
            lsSql = "";
            // First pass: dependency rows where the requested package is package_id; the joined
            // element is the packagechild_id side, and its identifier is aliased to package_id so
            // each row points at the other package.
            lsSql += "SELECT [ele_Dependency].[dependency_id], [ele_Dependency].[dependencytype_id], [ele_SyncElements].[sIdentifier] [package_id], [ele_CodeDependencyType].[sDependencyTypeTitle], [ele_SyncElements].[sManufacturer], [ele_SyncElements].[sProductName], [ele_SyncElements].[sProductVersion], [ele_SyncElements].[sType] ";
            lsSql += "FROM [ele_Dependency] ";
            lsSql += "JOIN [ele_SyncElements] ON [ele_Dependency].[packagechild_id]=[ele_SyncElements].[sIdentifier] AND (";
            // Each type adds one "sType='x' OR " term with single quotes doubled; for types A and
            // B the text ends "='A' OR [...]='B' OR ", and cutting three characters removes the
            // final "OR " and leaves a space before the closing parenthesis. lsTypes needs at
            // least one entry, or the cut removes text from "AND (" instead.
            foreach (string tempType in lsTypes)
                lsSql += "[ele_SyncElements].[sType]='" + tempType?.Replace("'", "''") + "' OR ";
            lsSql = lsSql.Substring(0, lsSql.Length - 3);
            lsSql += ") ";
            lsSql += "JOIN [ele_CodeDependencyType] ON [ele_CodeDependencyType].[dependencytype_id]=[ele_Dependency].[dependencytype_id] ";
            // Only the first entry of lsPackageIds is used by both passes.
            lsSql += "WHERE [ele_Dependency].[package_id]='" + lsPackageIds[0]?.Replace("'", "''") + "'";

            System.Data.DataTable lcTableContent;
            lcTableContent = lcDB.GetDataTable(lsSql, true);

            foreach (System.Data.DataRow lcRow in lcTableContent.Rows)
            {
                lcRowFunction = lcTableFunction.NewRow();

                // Every column of the query result has a same-named column in the working table,
                // so this copy fills the first eight data columns by name.
                foreach (System.Data.DataColumn lcColumn in lcTableContent.Columns)
                    lcRowFunction[lcColumn.ColumnName] = lcRow[lcColumn.ColumnName];
                lcRowFunction["shelper_image"] = lsWebImageRoot + lcString.GetImageForElementType(lcRow["sType"].ToString());
                // Rows from this pass get the flag 0.
                lcRowFunction["ihelper_IsChild"] = 0;
                lcTableFunction.Rows.Add(lcRowFunction);
            }

            // build reference dependency
            lsSql = "";
            // Second pass swaps the roles: the requested package is matched as packagechild_id,
            // the parent side is joined and aliased to package_id, and sDependencyTypeReverseTitle
            // is aliased to sDependencyTypeTitle so both passes fill the same column.
            lsSql += "SELECT [ele_Dependency].[dependency_id], [ele_Dependency].[dependencytype_id], [ele_SyncElements].[sIdentifier] [package_id], [ele_CodeDependencyType].[sDependencyTypeReverseTitle] [sDependencyTypeTitle], [ele_SyncElements].[sManufacturer], [ele_SyncElements].[sProductName], [ele_SyncElements].[sProductVersion], [ele_SyncElements].[sType] ";
            lsSql += "FROM [ele_Dependency] ";
            lsSql += "JOIN [ele_SyncElements] ON [ele_Dependency].[package_id]=[ele_SyncElements].[sIdentifier] AND (";
            foreach (string tempType in lsTypes)
                lsSql += "[ele_SyncElements].[sType]='" + tempType?.Replace("'", "''") + "' OR ";
            lsSql = lsSql.Substring(0, lsSql.Length - 3);
            lsSql += ") ";
            lsSql += "JOIN [ele_CodeDependencyType] ON [ele_CodeDependencyType].[dependencytype_id]=[ele_Dependency].[dependencytype_id] ";
            lsSql += "WHERE [ele_Dependency].[packagechild_id]='" + lsPackageIds[0]?.Replace("'", "''") + "'";

            lcTableContent = lcDB.GetDataTable(lsSql, true);

            foreach (System.Data.DataRow lcRow in lcTableContent.Rows)
            {
                lcRowFunction = lcTableFunction.NewRow();

                foreach (System.Data.DataColumn lcColumn in lcTableContent.Columns)
                    lcRowFunction[lcColumn.ColumnName] = lcRow[lcColumn.ColumnName];
                lcRowFunction["shelper_image"] = lsWebImageRoot + lcString.GetImageForElementType(lcRow["sType"].ToString());
                // Rows from this pass get the flag 1, so callers can tell the two directions
                // apart.
                lcRowFunction["ihelper_IsChild"] = 1;
                lcTableFunction.Rows.Add(lcRowFunction);
            }

            // now copy and order by sManufacturer, sProductName, sProductVersion
            lcTableDependencies = lcTableFunction.Clone();
            // An empty filter makes Select return every row, sorted by dependency type title first
            // and only then by manufacturer, product name and version.
            foreach (System.Data.DataRow lcRow in lcTableFunction.Select("", "[sDependencyTypeTitle] ASC, [sManufacturer] ASC, [sProductName] ASC, [sProductVersion] ASC"))
            {
                lcRowFunction = lcTableDependencies.NewRow();
                // Iterates the second query's columns, which match the first query's; helper
                // columns are not among them, which is why ihelper_IsChild and shelper_image are
                // copied explicitly below.
                foreach (System.Data.DataColumn lcColumn in lcTableContent.Columns)
                    lcRowFunction[lcColumn.ColumnName] = lcRow[lcColumn.ColumnName];

                // Each report link targets the other package through package_id; lsWebImageRoot is
                // joined to icon file names with no separator, so it must already end with one.
                lcRowFunction["shelper_ReportSingle"] = "<a href=\"" + lsWebRoot + "/Fragments/Reports/SingleReport?package_id=" + lcRowFunction["package_id"].ToString() + "\" Title=\"Single Report\"><img src=\"" + lsWebImageRoot + "icon_report_16px.png\" border=\"0\" /></a>";
                lcRowFunction["shelper_ReportContent"] = "<a href=\"" + lsWebRoot + "/Fragments/Reports/Content?package_id=" + lcRowFunction["package_id"].ToString() + "\" Title=\"Content Report\"><img src=\"" + lsWebImageRoot + "icon_report_tree_16px.png\" border=\"0\" /></a>";
                lcRowFunction["shelper_ReportStructure"] = "<a href=\"" + lsWebRoot + "/Fragments/Reports/Structure?package_id=" + lcRowFunction["package_id"].ToString() + "\" Title=\"Structure Report\"><img src=\"" + lsWebImageRoot + "icon_report_grid_16px.png\" border=\"0\" /></a>";
                lcRowFunction["shelper_ReportIntegration"] = "<a href=\"" + lsWebRoot + "/Fragments/Reports/Integration?package_id=" + lcRowFunction["package_id"].ToString() + "\" Title=\"Integration Report\"><img src=\"" + lsWebImageRoot + "file_vbs_16.gif\" border=\"0\" /></a>";
                // The detail column is set to an empty string rather than a link.
                lcRowFunction["shelper_ReportDetail"] = "";
                // These two helper values exist only in the working table and would be lost
                // without this copy.
                lcRowFunction["ihelper_IsChild"] = lcRow["ihelper_IsChild"];
                lcRowFunction["shelper_image"] = lcRow["shelper_image"];

                lcTableDependencies.Rows.Add(lcRowFunction);
            }
            // Closed only on the normal path; the connection is left open if a query throws.
            lcDB.Connected = false;
            lcString = null;
            return lcTableDependencies;
        }

        /// <summary>
        /// Returns System.Data.DataTable ordered by Name with following structure:
        /// 'shelper_image', 'shelper_link', 'shelper_ComplianceId', 'shelper_ComplianceName', 'shelper_Result' 
        /// </summary>
        public System.Data.DataTable GetMonitoringComputerList(string lsClientId, string lsConnectionString, bool ShowAll, string lsServerApplicationPath)
        {
            // we need an independent database
            clsDB lcDB = new clsDB("");
            // A separate clsDB built from the connection string, so the connection settings of
            // other clsDB instances are not touched; TimeOut is set before connecting.
            lcDB.ConnectionString = lsConnectionString;
            lcDB.TimeOut = 1800;
            lcDB.Connected = true;

            // Profiles, recent results and the whitelist are loaded once and searched per computer
            // with Select.
            System.Data.DataTable lcProfiles = lcDB.GetDataTable("SELECT * FROM mon_Profile", true);
            // Only results sent in the last 15 minutes by the web server's clock are loaded; at
            // 10:30:00 the cutoff is "…10:15:00". Computers without a result in that window are
            // later marked "no data found".
            System.Data.DataTable lcResult = lcDB.GetDataTable("SELECT * FROM [mon_Result] JOIN [mon_ComplianceListContent] ON [mon_ComplianceListContent].[CheckGuid]=[mon_Result].[CheckGuid] JOIN [mon_Command] ON [mon_ComplianceListContent].[CommandId]=[mon_Command].[Id] WHERE [SendDate]>'" + System.DateTime.Now.AddMinutes(-15).ToString("yyyy-MM-dd HH:mm:ss") + "'", true);
            System.Data.DataTable lcWhiteList = lcDB.GetDataTable("SELECT * FROM [mon_WhiteList]", true);
            System.Data.DataTable lcComputer;

            // read all computers
            string lsSql = "";
            // A computer is listed only if it has a non-null complianceprofile meta value and
            // Deleted is null or 0; the Name order here is the order of the returned table.
            lsSql += "SELECT * FROM [trc_Computer] WHERE (SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_ComputerMeta].[ComputerId]=[trc_Computer].[Id] AND [Name]='complianceprofile') IS NOT NULL AND ([Deleted] IS NULL OR [Deleted]=0) ";
            // ShowAll skips the client filter and lists computers of every client.
            if (!ShowAll)
                lsSql += "and [clientid]='" + lsClientId?.Replace("'", "''") + "' ";
            lsSql += "ORDER BY [Name] ASC";
            lcComputer = lcDB.GetDataTable(lsSql, true);
            // Meta rows for all four names are loaded for every computer, not only those listed
            // above.
            System.Data.DataTable lcComputerMetaData = lcDB.GetDataTable("SELECT * FROM trc_ComputerMeta WHERE [Name]='complianceprofile' OR [name]='compliancealias' or [name]='donotdisturb' or [name]='tokenerror'", true);

            // Helper columns are added to the query result itself, which is the table returned.
            lcComputer.Columns.Add("shelper_ComplianceId", typeof(System.String));
            lcComputer.Columns.Add("shelper_ComplianceName", typeof(System.String));
            lcComputer.Columns.Add("shelper_Result", typeof(System.String));
            lcComputer.Columns.Add("shelper_Date", typeof(System.String));
            lcComputer.Columns.Add("shelper_Comment", typeof(System.String));
            lcComputer.Columns.Add("shelper_image", typeof(System.String));
            lcComputer.Columns.Add("shelper_link", typeof(System.String));
            lcComputer.Columns.Add("simage_online", typeof(System.String));
            lcComputer.Columns.Add("shelper_alias", typeof(System.String));
            lcComputer.Columns.Add("simage_suspend", typeof(System.String));

            clsString lcString = new clsString();

            foreach (System.Data.DataRow lcComputerRow in lcComputer.Rows)
            {
                // Defaults to the plain name; a compliancealias entry turns it into "alias
                // (Name)", so alias "Lab" and name "PC7" give "Lab (PC7)". Select()[0] throws when
                // nothing matches, and the empty catch keeps the default; the following lookups
                // use the same pattern.
                lcComputerRow["shelper_alias"] = lcComputerRow["Name"].ToString();
                try
                {
                    lcComputerRow["shelper_alias"] = lcComputerMetaData.Select("ComputerId='" + lcComputerRow["id"].ToString() + "' and name='compliancealias'")[0]["Value"].ToString() + " (" + lcComputerRow["Name"].ToString() + ")";
                }
                catch { }
                // donotdisturb and tokenerror stay empty strings when absent and are passed on to
                // GetImageForOnline.
                string lsDontDisturb = "";
                try
                {
                    lsDontDisturb = lcComputerMetaData.Select("ComputerId='" + lcComputerRow["id"].ToString() + "' and name='donotdisturb'")[0]["Value"].ToString();
                }
                catch { }

                string lsTokenError = "";
                try
                {
                    lsTokenError = lcComputerMetaData.Select("ComputerId='" + lcComputerRow["id"].ToString() + "' and name='tokenerror'")[0]["Value"].ToString();
                }
                catch { }



                // default
                lcComputerRow["simage_online"] = "<img src='" + lsServerApplicationPath + "/Content/images/power_off.svg'  style='width: 22px; height: 22px;' />";

                // online state from last ping date
                try
                {
                    // The cast throws when lastpingdate is DBNull, so a computer that never pinged
                    // keeps the power_off image.
                    lcComputerRow["simage_online"] = "<img src='" + lsServerApplicationPath + "/Content/images/" + lcString.GetImageForOnline((System.DateTime?)lcComputerRow["lastpingdate"], 10, 90, false, lsDontDisturb, lsTokenError, null, null, null) + "'  style='width: 22px; height: 22px;' />";
                }
                catch { }



                // A whitelist entry gives the sleep icon; the suspended check further down detects
                // it by the text "sleep" in this column.
                if (lcWhiteList.Select("[computerid]='" + lcComputerRow["id"].ToString() + "'").Length == 0)
                {
                    lcComputerRow["simage_suspend"] = "<img src=\"" + lsServerApplicationPath + "/Content/images/transparent.png\" />";
                }
                else
                {
                    lcComputerRow["simage_suspend"] = "<img src=\"" + lsServerApplicationPath + "/Content/images/sleep_16.png\" />";
                }




                try
                {
                    // The profile id from meta is then used to look up the profile title; the
                    // differing letter case in column names still resolves, since DataRow name
                    // lookups fall back to case-insensitive matching.
                    lcComputerRow["shelper_ComplianceId"] = lcComputerMetaData.Select("ComputerId='" + lcComputerRow["id"].ToString() + "' and name='complianceprofile'")[0]["Value"].ToString();
                }
                catch { }
                try
                {
                    lcComputerRow["shelper_complianceName"] = lcProfiles.Select("Id='" + lcComputerRow["shelper_complianceid"].ToString() + "'")[0]["Title"].ToString();
                }
                catch { }
                // -1 means undecided; if an exception leaves it at -1, the computer gets the same
                // red image as a failed result.
                int liResult = -1;
                try
                {
                    // Recent results for this computer whose Valid is 'false'; with none, the
                    // computer counts as passing for now.
                    System.Data.DataRow[] lcTempRows = lcResult.Select("ComputerId='" + lcComputerRow["id"].ToString() + "' AND [Valid]='false'");
                    if (lcTempRows.Length == 0)
                        liResult = 1;
                    else
                    {
                        // Starts at 1 and drops to 0 for any listed row whose Valid does not
                        // convert to 1.
                        liResult = 1;
                        var query = @"";
                        query += @"SELECT *, ";
                        // For each check of the computer's profile, reads this computer's latest
                        // Result, Valid and SendDate through correlated subqueries ordered by
                        // SendDate.
                        query += @"(SELECT TOP(1) [Result] from mon_Result where mon_Result.CheckGuid=mon_ComplianceListContent.CheckGuid AND [mon_Result].[ComputerId]='" + lcComputerRow["id"].ToString().Replace("'", "''") + @"' ORDER BY [SendDate] DESC) [Result], ";
                        query += @"(SELECT TOP(1) [Valid] from mon_Result where mon_Result.CheckGuid=mon_ComplianceListContent.CheckGuid AND [mon_Result].[ComputerId]='" + lcComputerRow["id"].ToString().Replace("'", "''") + @"' ORDER BY [SendDate] DESC) [Valid], ";
                        query += @"(SELECT TOP(1) [SendDate] from mon_Result where mon_Result.CheckGuid=mon_ComplianceListContent.CheckGuid AND [mon_Result].[ComputerId]='" + lcComputerRow["id"].ToString().Replace("'", "''") + @"' ORDER BY [SendDate] DESC) [SendDate] ";
                        query += @"FROM [mon_ComplianceListContent] ";
                        query += @"JOIN [mon_Command] ON [mon_Command].[Id]=[mon_ComplianceListContent].[CommandId] ";
                        query += @"JOIN [mon_ComplianceListRelation] ON [mon_ComplianceListRelation].[ListId]=[mon_ComplianceListContent].[ListId] ";
                        query += @"WHERE [mon_ComplianceListRelation].[ProfileId]='" + lcComputerRow["shelper_ComplianceId"].ToString().Replace("'", "''") + @"'";
                        System.Data.DataTable lcResultDetails = lcDB.GetDataTable(query, true);

                        foreach (System.Data.DataRow lcRow in lcTempRows)
                        {
                            // A Valid value that cannot be converted leaves -1, which counts as a
                            // failure.
                            int liTempValid = -1;
                            try
                            {
                                liTempValid = Convert.ToInt32(lcRow["Valid"]);
                            }
                            catch { }
                            if (liTempValid != 1)
                            {
                                // Appends the failed command title and a comma; the first append
                                // starts from DBNull, whose ToString is empty, giving for example
                                // "Disk,Firewall,".
                                lcComputerRow["shelper_Comment"] = lcComputerRow["shelper_Comment"]?.ToString() + lcRow["CommandTitle"].ToString() + ",";
                                liResult = 0;
                            }
                        }
                        // Removes the final comma, so "Disk,Firewall," becomes "Disk,Firewall".
                        if (lcComputerRow["shelper_Comment"].ToString().EndsWith(","))
                            lcComputerRow["shelper_Comment"] = lcComputerRow["shelper_Comment"].ToString().Substring(0, lcComputerRow["shelper_Comment"].ToString().Length - 1);
                    }

                    // A computer with no invalid rows also scores 1 when it has no recent rows at
                    // all; this check turns that case into 0 with "no data found".
                    if (liResult == 1)
                        if (lcResult.Select("ComputerId='" + lcComputerRow["id"].ToString() + "'").Length == 0)
                        {
                            liResult = 0;
                            lcComputerRow["shelper_Comment"] = "no data found";
                        }
                    // Suspension overrides everything above: the result becomes 1 and the comment
                    // is replaced with "suspended".
                    if (lcComputerRow["simage_suspend"].ToString().Contains("sleep"))
                    {
                        liResult = 1;
                        lcComputerRow["shelper_Comment"] = "suspended";
                    }
                }
                catch { }

                // Only 1 gives traffic0; both 0 and -1 give traffic2. These paths are app-relative
                // with "~" rather than prefixed with lsServerApplicationPath.
                if (liResult == 1)
                    lcComputerRow["shelper_image"] = "~/Content/images/traffic0_16.png";
                else
                    lcComputerRow["shelper_image"] = "~/Content/images/traffic2_16.png";

                // Name and id are URL-encoded into the query string of the monitor detail link.
                lcComputerRow["shelper_link"] = "<a href=\"" + lsServerApplicationPath + "/Traces/Monitor/Detail?computername=" + HttpUtility.UrlEncode(lcComputerRow["Name"].ToString()) + "&cid=" + HttpUtility.UrlEncode(lcComputerRow["id"].ToString()) + "\"><img src=\"" + lsServerApplicationPath + "/Content/images/report_orange_success.svg\" /></a>";
                try
                {
                    // Time of day of the computer's latest recent result; with none, Select()[0]
                    // throws and the column stays null.
                    lcComputerRow["shelper_Date"] = ((System.DateTime)lcResult.Select("ComputerId='" + lcComputerRow["id"].ToString() + "'", "SendDate DESC")[0]["SendDate"]).ToString("HH:mm:ss");
                }
                catch { }
            }

            lcDB.Connected = false;
            lcDB = null;
            return lcComputer;
        }

        /// <summary>
        /// Lists packages from the collision cache for lsPackageId, restricted to lsTypes, drops
        /// those linked to the package by a dependency, ranks them by the client's group collision
        /// level, and adds report links; at most 41 rows are returned.
        /// </summary>
        public System.Data.DataTable GetCollisionsFromCache(string lsPackageId, clsDB lcDB, string[] lsTypes, string lsClientId, string lsWebRoot, string lsWebImageRoot)
        {
            // prepare result table
            System.Data.DataTable lcCollisions = new System.Data.DataTable();
            // The sOther columns describe the colliding package, not the requested one.
            lcCollisions.Columns.Add("sOtherManufacturer", typeof(System.String));
            lcCollisions.Columns.Add("sOtherProductName", typeof(System.String));
            lcCollisions.Columns.Add("sOtherProductVersion", typeof(System.String));
            lcCollisions.Columns.Add("sOtherType", typeof(System.String));
            lcCollisions.Columns.Add("sOtherIdentifier", typeof(System.String));
            lcCollisions.Columns.Add("sOtherOrigin", typeof(System.String));

            // helper
            lcCollisions.Columns.Add("shelper_backcolor", typeof(System.String));
            // An int column, so the final sort on level is numeric.
            lcCollisions.Columns.Add("iCollisionLevel", typeof(int));

            lcCollisions.Columns.Add("shelper_ReportSingle", typeof(string));
            lcCollisions.Columns.Add("shelper_ReportContent", typeof(string));
            lcCollisions.Columns.Add("shelper_ReportStructure", typeof(string));
            lcCollisions.Columns.Add("shelper_ReportIntegration", typeof(string));
            lcCollisions.Columns.Add("shelper_ReportDetail", typeof(string));
            lcCollisions.Columns.Add("shelper_image", typeof(string));
            lcCollisions.Columns.Add("shelper_image_tooltip", typeof(string));

            lcDB.Connected = true;
            // solve upgrade and origin packages
            string[] lsPackageIDs = this.GetPackageIDsFromPackageID(lsPackageId, lcDB.Clone());
            if (lsPackageId.Contains(";"))
                lsPackageIDs = lsPackageId.Split(Convert.ToChar(";"));

            // now do first step: read all collision data from cache and map in result table
            var query = @"SELECT * FROM [ele_vieCollisionCacheData] JOIN [ele_SyncElements] ON [ele_SyncElements].[sIdentifier]=[ele_vieCollisionCacheData].[otherpackage_id] LEFT OUTER JOIN [cus_Origin] ON [cus_Origin].[origin_id]=[ele_SyncElements].[origin_id] WHERE [ele_vieCollisionCacheData].[package_id]='" + lsPackageId.Replace("'", "''") + "'";
            System.Data.DataTable lcCollisionCacheData = lcDB.GetDataTable(query, true);

            foreach (System.Data.DataRow lcRow in lcCollisionCacheData.Rows)
            {
                // check for ELE-1516
                try
                {
                    // check if this type should be integrated in the result
                    foreach (string lsType in lsTypes)
                        if (lsType == lcRow["sType"].ToString())
                        {
                            System.Data.DataRow lcRowNew = lcCollisions.NewRow();
                            lcRowNew["sOtherManufacturer"] = lcRow["sManufacturer"].ToString();
                            lcRowNew["sOtherProductName"] = lcRow["sProductName"].ToString();
                            lcRowNew["sOtherProductVersion"] = lcRow["sProductVersion"].ToString();
                            lcRowNew["sOtherType"] = lcRow["sType"].ToString();
                            lcRowNew["sOtherIdentifier"] = lcRow["otherpackage_id"].ToString();
                            lcRowNew["sOtherOrigin"] = lcRow["sOriginTitle"].ToString();
                            lcCollisions.Rows.Add(lcRowNew);
                        }
                }
                catch { }
            }

            // now filter "active dependencies"
            lcCollisionCacheData = lcDB.GetDataTable("SELECT * FROM [ele_Dependency] WHERE [package_id]='" + lsPackageIDs[0]?.Replace("'", "''") + "' OR [packagechild_id]='" + lsPackageIDs[0]?.Replace("'", "''") + "'", true);
            // The cache table variable now holds dependencies where the first id is parent or
            // child; a collision whose other package appears on either side of any of them is
            // removed.
            Boolean lbNextLoop = false;

            do
            {
                lbNextLoop = true;
                // Deleting while enumerating Rows would break the foreach, so each deletion is
                // committed with AcceptChanges and the scan restarts; removing n rows takes n+1
                // passes, ending after one full pass without a deletion.
                foreach (System.Data.DataRow lcRow in lcCollisions.Rows)
                    if (lcCollisionCacheData.Select("package_id='" + lcRow["sOtherIdentifier"].ToString() + "' OR packagechild_id='" + lcRow["sOtherIdentifier"].ToString() + "'").Length != 0)
                    {
                        lcRow.Delete();
                        lcCollisions.AcceptChanges();
                        // mark to restart loop
                        lbNextLoop = false;
                        break;
                    }
            } while (!lbNextLoop);



            // now read settings of client
            System.Data.DataTable lcGroups = lcDB.GetDataTable("SELECT * FROM [cus_Groups] WHERE [client_id]='" + lsClientId?.Replace("'", "''") + "'", true);
            // Groups of this client and all group relations are loaded once and searched per
            // collision row.
            System.Data.DataTable lcGroupsRelation = lcDB.GetDataTable("SELECT * FROM [cus_GroupsRelation]", true);

            // loop cache for get collison level
            lbNextLoop = false;
            do
            {
                lbNextLoop = true;
                foreach (System.Data.DataRow lcRow in lcCollisions.Rows)
                {


                    // Every row starts at level 1 with a grey background before its groups are
                    // checked.
                    lcRow["shelper_backcolor"] = "#eeeeee";
                    lcRow["iCollisionLevel"] = 1;
                    // Relations are checked in the order Select returns; the first one whose group
                    // belongs to this client decides the level, and groups of other clients are
                    // skipped.
                    foreach (System.Data.DataRow lcRelationRow in lcGroupsRelation.Select("package_id='" + lcRow["sOtherIdentifier"].ToString() + "'"))
                    {
                        System.Data.DataRow[] lcTempGroup = lcGroups.Select("group_id='" + lcRelationRow["group_id"].ToString() + "'");
                        if (lcTempGroup.Length != 0)
                        {
                            int liCollisionLevel = 1;
                            try
                            {
                                // An unparsable level falls back to 1.
                                liCollisionLevel = Convert.ToInt32(lcTempGroup[0]["iCollisionLevel"].ToString());
                            }
                            catch { }
                            // Only level 2 changes the row, to an orange background and level 2;
                            // 0, 1 and any other number keep the default.
                            switch (liCollisionLevel)
                            {
                                case 0:
                                    {
                                        break;
                                    }
                                case 1:
                                    {
                                        break;
                                    }
                                case 2:
                                    {
                                        lcRow["shelper_backcolor"] = "#FFCF7C";
                                        lcRow["iCollisionLevel"] = 2;
                                        break;
                                    }
                            }
                            break;
                        }
                    }
                    if (!lbNextLoop)
                        break;

                }

            } while (!lbNextLoop);

            // now copy and order by Level, sManufacturer, sProductName, sProductVersion
            clsString lcString = new clsString();
            // Clone copies only the schema; rows are then added in sort order, level 2 first, then
            // manufacturer, product name and version.
            System.Data.DataTable lcCollisionsNew = lcCollisions.Clone();
            int iZaehler = 0;
            foreach (System.Data.DataRow lcRow in lcCollisions.Select("", "[iCollisionLevel] DESC, [sOtherManufacturer] ASC, [sOtherProductName] ASC, [sOtherProductVersion] ASC"))
            {
                // The counter is checked after the row is added, so the copy stops once 41 rows
                // are in the table.
                iZaehler++;
                System.Data.DataRow lcRowNew = lcCollisionsNew.NewRow();
                foreach (System.Data.DataColumn lcColumn in lcCollisions.Columns)
                    lcRowNew[lcColumn.ColumnName] = lcRow[lcColumn.ColumnName];

                // Report links are keyed by the other package's identifier, with the same four
                // report pages as the dependency list.
                lcRowNew["shelper_ReportSingle"] = "<a href=\"" + lsWebRoot + "/Fragments/Reports/SingleReport?package_id=" + lcRowNew["sOtherIdentifier"].ToString() + "\" Title=\"Single Report\"><img src=\"" + lsWebImageRoot + "icon_report_16px.png\" border=\"0\" /></a>";
                lcRowNew["shelper_ReportContent"] = "<a href=\"" + lsWebRoot + "/Fragments/Reports/Content?package_id=" + lcRowNew["sOtherIdentifier"].ToString() + "\" Title=\"Content Report\"><img src=\"" + lsWebImageRoot + "icon_report_tree_16px.png\" border=\"0\" /></a>";
                lcRowNew["shelper_ReportStructure"] = "<a href=\"" + lsWebRoot + "/Fragments/Reports/Structure?package_id=" + lcRowNew["sOtherIdentifier"].ToString() + "\" Title=\"Structure Report\"><img src=\"" + lsWebImageRoot + "icon_report_grid_16px.png\" border=\"0\" /></a>";
                lcRowNew["shelper_ReportIntegration"] = "<a href=\"" + lsWebRoot + "/Fragments/Reports/Integration?package_id=" + lcRowNew["sOtherIdentifier"].ToString() + "\" Title=\"Integration Report\"><img src=\"" + lsWebImageRoot + "file_vbs_16.gif\" border=\"0\" /></a>";

                // The icon comes from the package type, and the tooltip shows the raw type text.
                lcRowNew["shelper_image"] = lsWebImageRoot + lcString.GetImageForElementType(lcRow["sOtherType"].ToString());
                lcRowNew["shelper_image_tooltip"] = lcRow["sOtherType"].ToString();
                lcCollisionsNew.Rows.Add(lcRowNew);

                if (iZaehler > 40)
                    break;
            }
            lcString = null;
            // clean up
            lcDB.Connected = false;
            return lcCollisionsNew;
        }
    }
}
