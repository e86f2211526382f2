/*
 * Builds two SQL Server result tables for package reporting, each by creating a session-local temp
 * table (the # prefix), filling and indexing it with a series of commands, reading it into a
 * DataTable and dropping it. GetDetailledCollisionsRegistry compares the registry entries of one
 * package, or a set of packages, against a second package and returns the colliding entries, each
 * annotated with display helpers for images, tooltips and CSS. It reads client settings from
 * cus_General and a client-specific exclusion list to decide which collisions count and which rows
 * are shown. GetPackagesSyncTable opens its own connection from a connection string and returns
 * scanned share files, joined to their packages and enriched with pending action status, medal,
 * severity and release id. Every temp table name carries a fresh GUID, so concurrent calls on
 * different sessions don't collide on table, index or constraint names.
 */
using Newtonsoft.Json;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Windows.Forms;

namespace elements {
    public partial class clsReport {

        /// <summary>
        /// Doubles single quotes so a value can sit inside a '...' SQL literal or DataTable filter
        /// literal, turning O'Brien into O''Brien; null becomes an empty string instead of
        /// throwing.
        /// </summary>
        private static string EscapeSqlValue(string lsValue) {
            return lsValue == null ? "" : lsValue.Replace("'", "''");
        }

        /// <summary>
        /// Returns one row per registry entry of the current package(s) that collides with an entry
        /// of lsOtherPackageId on the same root, key and name, keeping only rows not matched by the
        /// client's exclusion patterns. Settings are read first, because the iOS and
        /// version-collision switches change the WHERE clause of the collision query, and the iOS
        /// and MSI switches change the helper columns filled afterwards.
        /// </summary>
        public DataTable GetDetailledCollisionsRegistry(string lsCurrentPackageId, string lsOtherPackageId, clsDB lcDB, string lsWebImageRoot) {
            clsString loHelpString = new clsString();
            string lsSQL = "";
            string lsClientID = "";
            bool lbIsIOSApp = false;

            // Stays true unless the other package's type row has iMSI equal to "0", in which case
            // component differences are hidden rather than highlighted.
            bool lbHasMSIMSM = true;

            // Default architecture, replaced only when the current package's type row carries a
            // non-null architecture_id.
            string lsArchitectureID = "6a737b5b-fc2f-4fed-bb87-26be4084a557";

            DataTable loTableRoot;
            // First lookup only supplies the client id, which the exclusion list query below
            // needs.
            loTableRoot = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + EscapeSqlValue(lsCurrentPackageId) + "'", true);
            if (loTableRoot.Rows.Count > 0) {
                lsClientID = loTableRoot.Rows[0]["client_id"].ToString();
            }
            loTableRoot = null;

            DataTable loTableCodeExclusion;
            // Registry exclusion patterns for this client; applied in memory after the collision
            // rows are built, not in SQL.
            loTableCodeExclusion = lcDB.GetDataTable("SELECT * FROM ele_CodeExclusionList WHERE [sResource]='registry' AND [client_id]='" + EscapeSqlValue(lsClientID) + "'", true);

            string[] lsaPackageIDFromPackageID = GetPackageIDsFromPackageID(lsCurrentPackageId, lcDB.Clone());
            // A semicolon-separated input is taken as an explicit list of package ids and replaces
            // the ids looked up from the database; with "a;b" the list becomes ["a", "b"].
            if (lsCurrentPackageId.Contains(";")) {
                lsaPackageIDFromPackageID = lsCurrentPackageId.Split(Convert.ToChar(";"));
            }

            // Here the client id is re-read together with the architecture, but only when
            // architecture_id is not null; otherwise the client id from the first lookup stays.
            loTableRoot = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] JOIN [ele_CodePackageType] ON [ele_CodePackageType].[sType]=[ele_SyncElements].[sType] WHERE [sIdentifier]='" + EscapeSqlValue(lsCurrentPackageId) + "'", true);
            if (loTableRoot.Rows.Count > 0) {
                if (loTableRoot.Rows[0]["architecture_id"] != DBNull.Value) {
                    lsArchitectureID = loTableRoot.Rows[0]["architecture_id"].ToString();
                    lsClientID = loTableRoot.Rows[0]["client_id"].ToString();
                }
                // lbIsIOSApp becomes true if either the current or the other package has iOS set
                // to "1", so one iOS side is enough to switch to the iOS collision rule.
                if (loTableRoot.Rows[0]["iOS"].ToString()=="1") {
                    lbIsIOSApp = true;
                }
            }

            loTableRoot = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] JOIN [ele_CodePackageType] ON [ele_CodePackageType].[sType]=[ele_SyncElements].[sType] WHERE [sIdentifier]='" + EscapeSqlValue(lsOtherPackageId) + "'", true);
            if (loTableRoot.Rows.Count > 0) {
                if (loTableRoot.Rows[0]["iOS"].ToString() == "1") {
                    lbIsIOSApp = true;
                }
                if (loTableRoot.Rows[0]["iMSI"].ToString() == "0") {
                    lbHasMSIMSM = false;
                }
            }

            bool lbSwitchDisableVersionCollision = false;
            DataTable loTableGeneral;
            // The optional client setting disableversioncollision with value "1" excludes rows
            // named Version under one specific root from the value-and-component collision branch
            // below.
            loTableGeneral = lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + EscapeSqlValue(lsClientID) + "' AND [sName]='disableversioncollision'", true);
            if (loTableGeneral.Rows.Count > 0) {
                if (loTableGeneral.Rows[0]["sValue"].ToString() == "1") {
                    lbSwitchDisableVersionCollision = true;
                }
            }

            loTableRoot = null;
            // Loads all general settings of the client, which GetActualOSTemplateID filters by
            // architecture name.
            loTableGeneral = lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + EscapeSqlValue(lsClientID) + "'", true);
            GetActualOSTemplateID(loTableGeneral, lsClientID, lsArchitectureID);

            Guid loGuidID_reg = Guid.NewGuid();
            // A GUID without hyphens gives a 32-character suffix shared by both temp tables and
            // their index and constraint names.
            string sID_reg = loGuidID_reg.ToString().Replace("-", "");
            string lsTableSourceName = "#tmp_0_detailledcollregistry" + sID_reg;
            string lsTableSourceNamePackageRegistry = "#tmp_0_detailledpackageregistry" + sID_reg;
            string lsTMPSQL = "";

            ///////////////
            //prepare table with all registry entries for the involved packages
            ///////////////
            lsTMPSQL = "";
            // Working copy of the registry rows of all involved current packages, so the heavy
            // join below runs against a small indexed table instead of the whole view.
            lsTMPSQL += "CREATE TABLE [" + lsTableSourceNamePackageRegistry + "] ";
            lsTMPSQL += "( ";
            lsTMPSQL += "[table_id] [uniqueidentifier] NOT NULL, ";
            lsTMPSQL += "[package_id] [uniqueidentifier] NOT NULL, ";
            lsTMPSQL += "[sForeignTable] [nvarchar](32) NULL, ";
            lsTMPSQL += "[sForeignKey] [uniqueidentifier] NULL, ";
            lsTMPSQL += "[sRoot] [nvarchar](16) NOT NULL, ";
            lsTMPSQL += "[sKey] [nvarchar](400) NULL, ";
            lsTMPSQL += "[sKeyMD5] [nvarchar](36) NULL, ";
            lsTMPSQL += "[sName] [nvarchar](400) NULL, ";
            lsTMPSQL += "[sNameMD5] [nvarchar](36) NULL, ";
            lsTMPSQL += "[sValue] [nvarchar](400) NULL, ";
            lsTMPSQL += "[sValueMD5] [nvarchar](36) NULL, ";
            lsTMPSQL += "[sRegistryType] [nvarchar](16) NULL, ";
            lsTMPSQL += "[sComponent] [nvarchar](50) NULL, ";
            lsTMPSQL += "[iInstalled] [int] NULL, ";
            lsTMPSQL += "[iUninstalled] [int] NULL, ";
            // The primary key constraint name carries the suffix too, since named constraints on
            // temp tables must be unique across the server.
            lsTMPSQL += "CONSTRAINT [PK_reg"+sID_reg+"] PRIMARY KEY CLUSTERED ";
            lsTMPSQL += "(";
            lsTMPSQL += "[table_id] ASC";
            lsTMPSQL += ") WITH (PAD_INDEX = ON, FILLFACTOR = 90, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON)) ";
            lcDB.ExecuteCommand(lsTMPSQL);
            lsTMPSQL = "";
            lsTMPSQL += "INSERT INTO [" + lsTableSourceNamePackageRegistry + "] ";
            // Values are cut to 400 characters by LEFT to fit the nvarchar(400) column; rows with
            // an empty key are skipped.
            lsTMPSQL += "SELECT [table_id], [package_id], [sForeignTable], [sForeignKey], [sRoot], [sKey], [sKeyMD5], [sName], [sNameMD5], LEFT([sValue],400), [sValueMD5], [sRegistryType], [sComponent], [iInstalled], [iUninstalled] FROM [ele_vieRegistry] ";
            lsTMPSQL += "WHERE ";
            lsTMPSQL += "[sKey]<>'' AND (";
            foreach (string loPackageID_Registry in lsaPackageIDFromPackageID) {
                lsTMPSQL += "[package_id]='" + EscapeSqlValue(loPackageID_Registry) + "' OR ";
            }
            // Removes the trailing "OR " left by the loop; with ids a and b the text ends
            // "[package_id]='a' OR [package_id]='b' " before the closing parenthesis is added.
            lsTMPSQL = lsTMPSQL.Substring(0, lsTMPSQL.Length - 3);
            lsTMPSQL += ") ";
            lcDB.ExecuteCommand(lsTMPSQL);
            // These indexes cover the columns used by the join and filters that follow (package,
            // component, uninstall flag, root and the three MD5 columns).
            lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packageregistry" + sID_reg + "_packageid] ON [" + lsTableSourceNamePackageRegistry + "] (package_id) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
            lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packageregistry" + sID_reg + "_scomponent] ON [" + lsTableSourceNamePackageRegistry + "] (sComponent) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
            lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packageregistry" + sID_reg + "_iuninstalled] ON [" + lsTableSourceNamePackageRegistry + "] (iUninstalled) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
            lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packageregistry" + sID_reg + "_sKeyMD5] ON [" + lsTableSourceNamePackageRegistry + "] (sKeyMD5) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
            lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packageregistry" + sID_reg + "_sNameMD5] ON [" + lsTableSourceNamePackageRegistry + "] (sNameMD5) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
            lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packageregistry" + sID_reg + "_sValueMD5] ON [" + lsTableSourceNamePackageRegistry + "] (sValueMD5) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
            lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packageregistry" + sID_reg + "_sRoot] ON [" + lsTableSourceNamePackageRegistry + "] (sRoot) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");

            ///////////////
            //prepare table for source data - PART I: Set up results table
            ///////////////
            lsTMPSQL = "";
            // Result layout: local columns come from the current package rows, other columns from
            // the matching row of lsOtherPackageId; key path, component names and MSM flags start
            // as 0 or empty and some are filled by later updates.
            lsTMPSQL += "CREATE TABLE [" + lsTableSourceName + "] ";
            lsTMPSQL += "( ";
            lsTMPSQL += "table_id uniqueidentifier NOT NULL, ";
            lsTMPSQL += "package_id uniqueidentifier NOT NULL, ";
            lsTMPSQL += "packageother_id uniqueidentifier NOT NULL, ";
            lsTMPSQL += "sLocalRoot nvarchar(16) NULL, ";
            lsTMPSQL += "sLocalKey nvarchar(400) NULL, ";
            lsTMPSQL += "sLocalName nvarchar(400) NULL, ";
            lsTMPSQL += "sLocalValue nvarchar(400) NULL, ";
            lsTMPSQL += "sLocalForeignKey uniqueidentifier NULL, ";
            lsTMPSQL += "sOtherForeignKey uniqueidentifier NULL, ";
            lsTMPSQL += "sOtherValue nvarchar(400) NULL, ";
            lsTMPSQL += "sLocalRegistryType nvarchar(16) NULL, ";
            lsTMPSQL += "sOtherRegistryType nvarchar(16) NULL, ";
            lsTMPSQL += "sLocalComponent nvarchar(50) NULL, ";
            lsTMPSQL += "sOtherComponent nvarchar(50) NULL, ";
            lsTMPSQL += "iLocalUninstalled int NULL, ";
            lsTMPSQL += "iOtherUninstalled int NULL, ";
            lsTMPSQL += "iLocalKeyPath int NULL, ";
            lsTMPSQL += "iOtherKeyPath int NULL, ";
            lsTMPSQL += "sLocalComponentName nvarchar(255) NULL, ";
            lsTMPSQL += "sOtherComponentName nvarchar(255) NULL, ";
            lsTMPSQL += "iLocalMSM int NULL, ";
            lsTMPSQL += "iOtherMSM int NULL ";
            lsTMPSQL += ") ";
            lcDB.ExecuteCommand(lsTMPSQL);

            //prepare table for source data - PART I: Prefill source table with simple collisions
            lsSQL = "";
            lsSQL += "INSERT INTO [" + lsTableSourceName + "] ";
            // GROUP BY table_id yields exactly one result row per local registry row, even when
            // several rows of the other package match; each MIN is taken per column, so with
            // several matches the other-side columns may come from different matching rows. Ids
            // are converted to text for the aggregate and converted back on insert.
            lsSQL += "SELECT [" + lsTableSourceNamePackageRegistry + "].[table_id] [table_id], MIN(CONVERT(nchar(36),[" + lsTableSourceNamePackageRegistry + "].package_id)) [package_id], MIN(CONVERT(nchar(36),ele_vieregistry_other.package_id)) [packageother_id], MIN([" + lsTableSourceNamePackageRegistry + "].[sRoot]) [sLocalRoot], MIN([" + lsTableSourceNamePackageRegistry + "].[sKey]) [sLocalKey], MIN([" + lsTableSourceNamePackageRegistry + "].[sName]) [sLocalName], MIN([" + lsTableSourceNamePackageRegistry + "].[sValue]) [sLocalValue], MIN(CONVERT(VARCHAR(255),[" + lsTableSourceNamePackageRegistry + "].[sForeignKey])) [sLocalForeignKey], MIN(CONVERT(VARCHAR(255),[ele_vieregistry_other].[sForeignKey])) [sOtherForeignKey], MIN([ele_vieregistry_other].[sValue]) [sOtherValue], MIN([" + lsTableSourceNamePackageRegistry + "].[sRegistryType]) [sLocalRegistryType], MIN([ele_vieregistry_other].[sRegistryType]) [sOtherRegistryType], MIN([" + lsTableSourceNamePackageRegistry + "].[sComponent]) [sLocalComponent] , MIN([ele_vieregistry_other].[sComponent]) [sOtherComponent], MIN([" + lsTableSourceNamePackageRegistry + "].[iUninstalled]) [iLocalUninstalled], MIN([ele_vieregistry_other].[iUninstalled]) [iOtherUninstalled], 0 [iLocalKeyPath], 0 [iOtherKeyPath], '' [sLocalComponentName], '' [sOtherComponentName], 0 [iLocalMSM], 0 [iOtherMSM] ";
            lsSQL += "FROM [" + lsTableSourceNamePackageRegistry + "] ";
            lsSQL += " WITH (NOLOCK) ";
            lsSQL += "  JOIN [ele_vieregistry] [ele_vieregistry_other] ";
            // Two entries match when root, key hash and name hash are equal and the other side
            // belongs to lsOtherPackageId; COLLATE DATABASE_DEFAULT lets temp-table columns, which
            // take the tempdb collation, be compared with the view's columns.
            lsSQL += "     ON [" + lsTableSourceNamePackageRegistry + "].[sRoot]=[ele_vieregistry_other].[sRoot] COLLATE DATABASE_DEFAULT AND [" + lsTableSourceNamePackageRegistry + "].[sKeyMD5]=[ele_vieregistry_other].[sKeyMD5] COLLATE DATABASE_DEFAULT AND [" + lsTableSourceNamePackageRegistry + "].[sNameMD5]=[ele_vieregistry_other].[sNameMD5] COLLATE DATABASE_DEFAULT AND [ele_vieregistry_other].[package_id]='" + EscapeSqlValue(lsOtherPackageId) + "' ";
            lsSQL += "WHERE    ";
            // For iOS only one rule applies: values differ and at least one side is removed on
            // uninstall. Equal values never collide here, whatever the uninstall flags.
            if (lbIsIOSApp) {
                lsSQL += "  ([" + lsTableSourceNamePackageRegistry + "].[sValueMD5]<>[ele_vieregistry_other].[sValueMD5] COLLATE DATABASE_DEFAULT AND ([" + lsTableSourceNamePackageRegistry + "].[iUninstalled]<>0 OR [ele_vieregistry_other].[iUninstalled]<>0)) ";
            } else {
                // First non-iOS rule: values differ and the entries belong to different
                // components. Example: same key and name, value 1 versus 2, components A and B
                // gives a collision; same values in A and B does not, unless the second rule
                // applies.
                lsSQL += "  ((([" + lsTableSourceNamePackageRegistry + "].[sValueMD5]<>[ele_vieregistry_other].[sValueMD5] COLLATE DATABASE_DEFAULT AND [" + lsTableSourceNamePackageRegistry + "].[sComponent]<>[ele_vieregistry_other].[sComponent] COLLATE DATABASE_DEFAULT ) ";
                if (lbSwitchDisableVersionCollision) {
                    lsSQL += " AND NOT ([" + lsTableSourceNamePackageRegistry + "].[sName]='Version' AND [" + lsTableSourceNamePackageRegistry + "].[sRoot]='MHKCR86') ";
                }
                lsSQL += ") ";
                // Second non-iOS rule: different components where at least one side is removed on
                // uninstall, even if the values are equal.
                lsSQL += "  OR (([" + lsTableSourceNamePackageRegistry + "].[sComponent]<>[ele_vieregistry_other].[sComponent] COLLATE DATABASE_DEFAULT AND ([" + lsTableSourceNamePackageRegistry + "].[iUninstalled]<>0 OR [ele_vieregistry_other].[iUninstalled]<>0)) ";
                lsSQL += ")) ";
            }
            lsSQL += "GROUP BY [" + lsTableSourceNamePackageRegistry + "].[table_id] ";
            lcDB.ExecuteCommand(lsSQL);

            // In T-SQL LIKE, [[] matches a literal '[', so this drops every collision whose key
            // contains '[' followed later by ']'.
            lcDB.ExecuteCommand("DELETE FROM [" + lsTableSourceName + "] WHERE [sLocalKey] LIKE '%[[]%]%'");

            //prepare table for source data - PART II: Create Index
            lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_coltemptableregistry" + sID_reg + "_tableid] ON [" + lsTableSourceName + "] (table_id) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");

            //other properties
            lcDB.ExecuteCommand("UPDATE [" + lsTableSourceName + "] SET iLocalKeyPath=1 WHERE (SELECT TOP(1) [ele_MSIRegistry].[sIDGuid] FROM [ele_MSIRegistry] JOIN [ele_MSIComponent] ON [ele_MSIComponent].[ComponentId]=[" + lsTableSourceName + "].[sLocalComponent] COLLATE DATABASE_DEFAULT AND [ele_MSIComponent].[sIdentifier]=[" + lsTableSourceName + "].[package_id] AND [ele_MSIComponent].[KeyPath]=[ele_MSIRegistry].[Registry] COLLATE DATABASE_DEFAULT  WHERE [ele_MSIRegistry].[sIDGuid]=[" + lsTableSourceName + "].[sLocalForeignKey] AND [" + lsTableSourceName + "].[sLocalForeignKey] IS NOT NULL) IS NOT NULL");
            // Same key path check for the other package, using the other foreign key, component
            // and package id.
            lcDB.ExecuteCommand("UPDATE [" + lsTableSourceName + "] SET iOtherKeyPath=1 WHERE (SELECT TOP(1) [ele_MSIRegistry].[sIDGuid] FROM [ele_MSIRegistry] JOIN [ele_MSIComponent] ON [ele_MSIComponent].[ComponentId]=[" + lsTableSourceName + "].[sOtherComponent] COLLATE DATABASE_DEFAULT AND [ele_MSIComponent].[sIdentifier]=[" + lsTableSourceName + "].[packageother_id] AND [ele_MSIComponent].[KeyPath]=[ele_MSIRegistry].[Registry] COLLATE DATABASE_DEFAULT WHERE [ele_MSIRegistry].[sIDGuid]=[" + lsTableSourceName + "].[sOtherForeignKey] AND [" + lsTableSourceName + "].[sOtherForeignKey] IS NOT NULL) IS NOT NULL");
            // Component names are looked up by ComponentID alone, not limited to the row's
            // package; rows with no match get NULL.
            lcDB.ExecuteCommand("UPDATE [" + lsTableSourceName + "] SET sLocalComponentName=(SELECT TOP(1) [ele_MSIRegistry].[Component_] FROM [ele_MSIRegistry] JOIN [ele_MSIComponent] ON [ele_MSIComponent].[sIdentifier]=[ele_MSIRegistry].[sIdentifier] WHERE [ele_MSIComponent].[ComponentID]=[" + lsTableSourceName + "].[sLocalComponent] COLLATE DATABASE_DEFAULT) ");
            lcDB.ExecuteCommand("UPDATE [" + lsTableSourceName + "] SET sOtherComponentName=(SELECT TOP(1) [ele_MSIRegistry].[Component_] FROM [ele_MSIRegistry] JOIN [ele_MSIComponent] ON [ele_MSIComponent].[sIdentifier]=[ele_MSIRegistry].[sIdentifier] WHERE [ele_MSIComponent].[ComponentID]=[" + lsTableSourceName + "].[sOtherComponent] COLLATE DATABASE_DEFAULT) ");

            //return result
            DataTable loTableResult;
            // The result is sorted by root, key and name before both temp tables are dropped, so
            // all later work is in memory.
            loTableResult = lcDB.GetDataTable("SELECT * FROM [" + lsTableSourceName + "] ORDER BY [sLocalRoot], [sLocalKey], [sLocalName]", true);
            lcDB.ExecuteCommand("DROP TABLE [" + lsTableSourceName + "]");
            lcDB.ExecuteCommand("DROP TABLE [" + lsTableSourceNamePackageRegistry + "]");
            // Helper columns exist only in the DataTable and are filled per row below for display.
            loTableResult.Columns.Add("shelper_image", typeof(string));
            loTableResult.Columns.Add("shelper_key", typeof(string));
            loTableResult.Columns.Add("shelper_colorvalue", typeof(string));
            loTableResult.Columns.Add("shelper_colorcomponent", typeof(string));
            loTableResult.Columns.Add("shelper_imagelocalkeypath", typeof(string));
            loTableResult.Columns.Add("shelper_imageotherkeypath", typeof(string));
            loTableResult.Columns.Add("shelper_imagelocaluninstall", typeof(string));
            loTableResult.Columns.Add("shelper_imageotheruninstall", typeof(string));
            loTableResult.Columns.Add("shelper_tooltiplocaluninstall", typeof(string));
            loTableResult.Columns.Add("shelper_tooltipotheruninstall", typeof(string));
            loTableResult.Columns.Add("shelper_colorlocaluninstall", typeof(string));
            loTableResult.Columns.Add("shelper_colorotheruninstall", typeof(string));


            // Clone copies the schema, helper columns included, but no rows; only rows that pass
            // the exclusion check are copied into it.
            DataTable loTableResultCopy = loTableResult.Clone();


            foreach (DataRow loRow in loTableResult.Rows) {
                bool lbAddRow = true;
                // The key shown combines the resolved root with the stored key, and exclusion
                // patterns are matched against this combined text.
                loRow["shelper_image"] = lsWebImageRoot + loHelpString.GetImageForRegistryType(loRow["sLocalRegistryType"].ToString());
                loRow["shelper_key"] = ResolveRegistryRootVariable(loRow["sLocalRoot"].ToString(), lsArchitectureID) + loRow["sLocalKey"].ToString();
                foreach (DataRow loRowExcl in loTableCodeExclusion.Rows) {
                    try {
                        // Empty patterns are skipped because Contains("") would be true and
                        // exclude every row.
                        if (loRowExcl["sPatternPath"].ToString() != "") {
                            // Percent signs are stripped and the rest is tested as a plain
                            // case-sensitive substring; pattern %Software\Foo% excludes any key
                            // containing Software\Foo. Errors while reading a pattern are caught
                            // and that pattern is ignored.
                            if (loRow["shelper_key"].ToString().Contains(loRowExcl["sPatternPath"].ToString().Replace("%", ""))) {
                                lbAddRow = false;
                                //exclude this row as if it was not here
                                break;
                            }
                        }
                    } catch {
                    }
                }

                // Each side gets a permanent icon with no border when its uninstall flag is 0,
                // otherwise an uninstall icon, tooltip and red border.
                if ((int)loRow["iLocalUninstalled"] == 0) {
                    loRow["shelper_imagelocaluninstall"] = lsWebImageRoot + "icon_permanent_16.png";
                    loRow["shelper_tooltiplocaluninstall"] = "permanent";
                    loRow["shelper_colorlocaluninstall"] = "";
                } else {
                    loRow["shelper_imagelocaluninstall"] = lsWebImageRoot + "icon_uninstall_16.png";
                    loRow["shelper_tooltiplocaluninstall"] = "is removed during uninstall";
                    loRow["shelper_colorlocaluninstall"] = "border-width: 2px; border-color: #ff0000; border-style: solid;";
                }
                if ((int)loRow["iOtherUninstalled"] == 0) {
                    loRow["shelper_imageotheruninstall"] = lsWebImageRoot + "icon_permanent_16.png";
                    loRow["shelper_tooltipotheruninstall"] = "permanent";
                    loRow["shelper_colorotheruninstall"] = "";
                } else {
                    loRow["shelper_imageotheruninstall"] = lsWebImageRoot + "icon_uninstall_16.png";
                    loRow["shelper_tooltipotheruninstall"] = "is removed during uninstall";
                    loRow["shelper_colorotheruninstall"] = "border-width: 2px; border-color: #ff0000; border-style: solid;";
                }

                // Compares the full text values; rows that reached here through the uninstall
                // rules can have equal values and then get no border.
                if (loRow["sLocalValue"].ToString() != loRow["sOtherValue"].ToString()) {
                    loRow["shelper_colorvalue"] = "border-width: 2px; border-color: #ff0000; border-style: solid;";
                } else {
                    loRow["shelper_colorvalue"] = "";
                }

                // Differing components get a red border, or are hidden when the other package is
                // not MSI based.
                if (loRow["sLocalComponent"].ToString() != loRow["sOtherComponent"].ToString()) {
                    if (!lbHasMSIMSM) {
                        loRow["shelper_colorcomponent"] = "visibility: hidden;";
                    } else {
                        loRow["shelper_colorcomponent"] = "border-width: 2px; border-color: #ff0000; border-style: solid;";
                    }
                } else {
                    loRow["shelper_colorcomponent"] = "";
                }

                // Must run after the other-uninstall block, as it overwrites the style set there
                // for iOS packages.
                if (lbIsIOSApp) {
                    loRow["shelper_colorotheruninstall"] = "visibility: hidden;";
                }

                //local keypath
                if (loRow["iLocalKeyPath"].ToString() == "1") {
                    loRow["shelper_imagelocalkeypath"] = lsWebImageRoot + "icon_keypath_16.png";
                } else {
                    loRow["shelper_imagelocalkeypath"] = lsWebImageRoot + "transparent.png";
                }

                //other keypath
                if (loRow["iOtherKeyPath"].ToString() == "1") {
                    loRow["shelper_imageotherkeypath"] = lsWebImageRoot + "icon_keypath_16.png";
                } else {
                    loRow["shelper_imageotherkeypath"] = lsWebImageRoot + "transparent.png";
                }

                //shared .net registry entry
                try {
                    // A component name longer than 37 characters with a '.' followed by exactly 36
                    // more characters gets the merge module icon; for a 41-character name the dot
                    // must be at index 4. This replaces the key path icon set above, so it must
                    // come after it.
                    if (loRow["sLocalComponentName"].ToString().Length > 37) {
                        if (loRow["sLocalComponentName"].ToString().Substring(loRow["sLocalComponentName"].ToString().Length - 37, 1) == ".") {
                            loRow["shelper_imagelocalkeypath"] = lsWebImageRoot + "mergemodule_16.png";
                        }
                    }
                } catch {
                }
                try {
                    if (loRow["sOtherComponentName"].ToString().Length > 37) {
                        if (loRow["sOtherComponentName"].ToString().Substring(loRow["sOtherComponentName"].ToString().Length - 37, 1) == ".") {
                            loRow["shelper_imageotherkeypath"] = lsWebImageRoot + "mergemodule_16.png";
                        }
                    }
                } catch {
                }

                // Copies by column name; every column of the copy exists in the source, as the
                // copy was cloned from it.
                if (lbAddRow) {
                    DataRow newRow = loTableResultCopy.NewRow();
                    foreach (DataColumn loCol in loTableResultCopy.Columns) {
                        newRow[loCol.ColumnName] = loRow[loCol.ColumnName];
                    }
                    loTableResultCopy.Rows.Add(newRow);
                }
            }

            loHelpString = null;

            return loTableResultCopy;
        }

        /// <summary>
        /// Maps the architecture id to a setting name, looks up that setting for the client in the
        /// given cus_General rows, and returns its sValue or the built-in default template id when
        /// no row matches.
        /// </summary>
        public string GetActualOSTemplateID(DataTable loTableGeneral, string lsClientID, string lsArchitectureID) {
            string lsArchitectureName = "";
            string lsArchitectureTemplateID = "a1e7999e-07a7-4c83-9cbf-98ab2542ee89";
            // Only two ids are mapped explicitly; any other id, the default one included, uses
            // viewx86.
            switch (lsArchitectureID) {
                case "ae358277-b863-4908-9d43-80de0ea37f58":
                    lsArchitectureName = "viewia64";
                    break;
                case "a5986a27-98ae-4be0-a1d2-329a6c193bd9":
                    lsArchitectureName = "viewx64";
                    break;
                default:
                    lsArchitectureName = "viewx86";
                    break;
            }
            // DataTable.Select uses its own filter syntax, where quotes are also escaped by
            // doubling; the first matching row wins.
            DataRow[] loRows = loTableGeneral.Select("sName='" + lsArchitectureName + "' AND client_id='" + EscapeSqlValue(lsClientID) + "'");
            if (loRows.Length > 0) {
                lsArchitectureTemplateID = loRows[0]["sValue"].ToString();
            }
            return lsArchitectureTemplateID;
        }

        /// <summary>
        /// Opens a dedicated connection, so the temp table lives in that connection's session and
        /// is visible to every command that follows until it is dropped and the connection closed.
        /// </summary>
        public DataTable GetPackagesSyncTable(string lsConnectionString) {
            clsDB lcDB = new clsDB("");
            lcDB.ConnectionString = lsConnectionString;
            lcDB.Connected = true;
            // GUID suffix keeps the temp table name unique; index names below have no suffix, as
            // index names only need to be unique within their table.
            string lsTableName = "#tmpmytemp" + System.Guid.NewGuid().ToString().Replace("-", "");
            string lsSQL = "";

            //create new data table
            lsSQL = "";
            lsSQL += "CREATE TABLE [" + lsTableName + "] ";
            lsSQL += "([Id] [uniqueidentifier] NOT NULL PRIMARY KEY, ";
            lsSQL += "[fullname] VARCHAR(400), ";
            lsSQL += "[dscan] DATETIME NULL, ";
            lsSQL += "[package_id] uniqueidentifier, ";
            lsSQL += "[origin_id] uniqueidentifier, ";
            lsSQL += "[originimage] VARCHAR(400), ";
            lsSQL += "[sCompressedPath] VARCHAR(400), ";
            lsSQL += "[sType] VARCHAR(50), ";
            lsSQL += "[architecture_id] uniqueidentifier, ";
            lsSQL += "[deleted] bit NOT NULL, ";
            lsSQL += "[sManufacturer] VARCHAR(400), ";
            lsSQL += "[sProductName] VARCHAR(400), ";
            lsSQL += "[sProductVersion]  VARCHAR(400), ";
            lsSQL += "[workflow_id] uniqueidentifier) ";
            lcDB.ExecuteCommand(lsSQL);

            //insert row
            lsSQL = "insert into [" + lsTableName + "] ";
            // Each scanned file gets a new id; left joins keep files with no package, in which
            // case package columns are NULL. fullname is stored in lower case, so the later LIKE
            // patterns such as '%.zip' also match upper-case file names.
            lsSQL += "select NEWID() id, lower(fullname) fullname, dscan, ele_SyncElements.sIdentifier package_id, ele_SyncElements.origin_id origin_id, sImage originimage, sCompressedPath, sType, architecture_id, ele_SyncShares_ScanFile.Deleted, sManufacturer, sProductName, sProductVersion, workflow_id ";
            lsSQL += "from ele_SyncShares_ScanFile ";
            lsSQL += "left outer join ele_SyncElements_CrawlerHelper on ele_SyncElements_CrawlerHelper.sFullFileName=FullName ";
            lsSQL += "left outer join ele_SyncElements on ele_SyncElements.sIdentifier=ele_SyncElements_CrawlerHelper.package_id ";
            lsSQL += "left outer join cus_origin on cus_origin.origin_id=ele_SyncElements.origin_id and cus_origin.client_id=ele_SyncElements.client_id ";
            lcDB.ExecuteCommand(lsSQL);

            //create index
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_dScan ON [" + lsTableName + "] ";
            lsSQL += "( ";
            lsSQL += "dScan ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            //create index
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_Deleted ON [" + lsTableName + "] ";
            lsSQL += "( ";
            lsSQL += "Deleted ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            //kick out uninteresting deleted shares_scanfile that are not package files anymore
            lsSQL = "delete from [" + lsTableName + "] ";
            // Drops files flagged deleted that were never scanned; deleted files with a scan date
            // stay in the result.
            lsSQL += "where (Deleted=1 and dScan is null)";
            lcDB.ExecuteCommand(lsSQL);

            //create index
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_Fullname ON [" + lsTableName + "] ";
            lsSQL += "( ";
            lsSQL += "fullname ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            //create index
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_scompressedpath ON [" + lsTableName + "] ";
            lsSQL += "( ";
            lsSQL += "scompressedpath ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            //kick out .zip files without compressedpath
            lsSQL = "delete from [" + lsTableName + "] ";
            // Archive files are kept only when they have a compressed path.
            lsSQL += "where (fullname like '%.zip' AND scompressedpath IS NULL) ";
            lcDB.ExecuteCommand(lsSQL);

            //kick out .cab files without compressedpath
            lsSQL = "delete from [" + lsTableName + "] ";
            lsSQL += "where (fullname like '%.cab' AND scompressedpath IS NULL) ";
            lcDB.ExecuteCommand(lsSQL);

            //completely replace status message with a combined status from above, it only matters if there is an Action update still processing and would override the msi parser
            lsSQL = "";
            lsSQL += "ALTER TABLE [" + lsTableName + "] ADD sStatus nvarchar(50) NULL";
            lcDB.ExecuteCommand(lsSQL);
            //create index
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_PackageId ON [" + lsTableName + "] ";
            lsSQL += "( ";
            lsSQL += "package_id ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);
            lsSQL = "";
            lsSQL += "UPDATE [" + lsTableName + "] SET [sStatus]=(SELECT TOP(1) [sStatus] FROM ele_SyncElements_Action where ele_SyncElements_Action.package_id=[" + lsTableName + "].package_id AND ([sAction]='copy' OR [sAction]='refreshissues') AND ([sStatus]='todo' OR [sStatus]='running')) ";
            lcDB.ExecuteCommand(lsSQL);

            //get medal and severity
            lsSQL = "";
            lsSQL += "ALTER TABLE [" + lsTableName + "] ADD iMedal INT NULL";
            lcDB.ExecuteCommand(lsSQL);
            lsSQL = "";
            lsSQL += "ALTER TABLE [" + lsTableName + "] ADD sMedal NVARCHAR(30) NULL";
            lcDB.ExecuteCommand(lsSQL);
            // Medal is taken from any meta row whose name starts with medal, once converted to INT
            // and once as the raw text.
            lcDB.ExecuteCommand("UPDATE [" + lsTableName + "] SET [iMedal]=(SELECT TOP(1) CONVERT(INT,[sValue]) FROM ele_SyncElements_Meta where ele_SyncElements_Meta.package_id=[" + lsTableName + "].package_id AND sName LIKE 'medal%')");
            lcDB.ExecuteCommand("UPDATE [" + lsTableName + "] SET [sMedal]=(SELECT TOP(1) [sValue] FROM ele_SyncElements_Meta where ele_SyncElements_Meta.package_id=[" + lsTableName + "].package_id AND sName LIKE 'medal%')");
            lsSQL = "";
            lsSQL += "ALTER TABLE [" + lsTableName + "] ADD iSeverity INT NULL";
            lcDB.ExecuteCommand(lsSQL);
            // Severity takes the top meta value by descending sValue among names starting with
            // sev, converted to INT.
            lcDB.ExecuteCommand("UPDATE [" + lsTableName + "] SET [iSeverity]=(SELECT TOP(1) CONVERT(INT,[sValue]) FROM ele_SyncElements_Meta where ele_SyncElements_Meta.package_id=[" + lsTableName + "].package_id AND sName LIKE 'sev%' ORDER BY [sValue] DESC)");

            //get release id if available
            lsSQL = "";
            lsSQL += "ALTER TABLE [" + lsTableName + "] ADD ReleaseId NVARCHAR(36) NULL";
            lcDB.ExecuteCommand(lsSQL);
            // For files under a pesetup\packages folder, takes 36 characters starting 39 from the
            // end; for a 100-character name that is characters 61 to 96 (SQL substring counts from
            // 1).
            lcDB.ExecuteCommand("UPDATE [" + lsTableName + "] SET [ReleaseId]=substring(fullname,len(fullname)-39,36) where fullname like '%\\pesetup\\packages\\%'");
            //create index
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_ReleaseId ON [" + lsTableName + "] ";
            lsSQL += "( ";
            lsSQL += "ReleaseId ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);
            // A window that contains a backslash cannot be a release id, so it is reset to NULL.
            lcDB.ExecuteCommand("UPDATE [" + lsTableName + "] SET [ReleaseId]=NULL WHERE ReleaseId like '%\\%'");

            //create index
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_Medal ON [" + lsTableName + "] ";
            lsSQL += "( ";
            lsSQL += "iMedal ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            //create index
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_Severity ON [" + lsTableName + "] ";
            lsSQL += "( ";
            lsSQL += "iSeverity ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            //create index
            lsSQL = "";
            lsSQL += "CREATE NONCLUSTERED INDEX IX_Workflow ON [" + lsTableName + "] ";
            lsSQL += "( ";
            lsSQL += "workflow_id ";
            lsSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsSQL);

            //read out data
            DataTable loTable;
            // All rows are read before the table is dropped and the connection closed, so the
            // returned DataTable no longer depends on the database.
            loTable = lcDB.GetDataTable("SELECT * FROM [" + lsTableName + "]", true);

            lcDB.ExecuteCommand("DROP TABLE [" + lsTableName + "]");
            lcDB.Connected = false;
            lcDB = null;

            return loTable;
        }


    }


}
