/*
 * Builds the list of packages that collide with one package, or with a semicolon list of packages,
 * among the other packages of the same client, and refreshes the collision cache tables from it.
 * GetCollisions does all of its work in one SQL Server session. It creates temp tables with a GUID
 * suffix, then runs a registry pass and a file pass; each pass gathers colliding packages into
 * #tmpfinal_0 in batches, and the results are merged into a DataTable. It then drops packages
 * linked through ele_Dependency, sets a colour and level from the package's group, marks rows with
 * no detailed collisions, and returns at most 41 rows with report links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO.Compression;
using System.IdentityModel;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using WelraNex;

namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// Returns up to 41 colliding packages, ordered by collision level and then by
        /// manufacturer, product name and version. lsTypes must be non-null and hold at least one
        /// element, because every statement that lists types iterates it and trims the trailing
        /// operator. lsClientId is used only when the lookup of lsPackageId in ele_SyncElements
        /// finds no row. lsWebRoot and lsWebImageRoot go only into link and image text and into the
        /// detailed collision calls.
        /// </summary>
        public DataTable GetCollisions(string lsPackageId, clsDB lcDB, string[] lsTypes, string lsClientId, string lsWebRoot, string lsWebImageRoot)
        {
            // In the first step this is replaced by a copy of the grouped #tmpfinal_0 rows; only
            // the second step adds to it row by row.
            DataTable ldtbFinal=new DataTable();
            DataTable ldtbProperties;
            DataRow dr;
            // Used only to choose the image file name for each element type when the output rows
            // are built.
            clsString lcFunc = new clsString();

            // Every statement below, including the '#' temp tables, relies on this connection
            // staying open until Connected is set to false near the end.
            lcDB.Connected = true;

            // This setting applies to the whole session. Reads do not wait for locks held by
            // writers and may see uncommitted rows, which matches the NOLOCK hints in the queries.
            // It is set back to READ COMMITTED before disconnecting.
            lcDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // escape the values pasted into the statements
            if (lsPackageId != null)
            {
                // Doubling single quotes lets the value sit inside a '...' literal in the SQL
                // built below; for example, O'Brien becomes O''Brien.
                lsPackageId = lsPackageId.Replace("'", "''");
            }
            if (lsTypes != null)
            {
                // Array.ConvertAll returns a new array with every type escaped in the same way;
                // null entries stay null.
                lsTypes = Array.ConvertAll(lsTypes, lsValue => lsValue == null ? null : lsValue.Replace("'", "''"));
            }

            // This lookup uses the whole lsPackageId string. With a list such as "A;B", no
            // identifier matches, so lsClientId keeps the value that was passed in.
            DataTable ldtbPackage = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + lsPackageId + "'");
            if (ldtbPackage.Rows.Count > 0)
            {
                // The client of the package in the database takes precedence over the lsClientId
                // argument.
                lsClientId = ldtbPackage.Rows[0]["client_id"].ToString();
            }
            ldtbPackage = null;
            if (lsClientId != null)
            {
                // The client id is escaped after the lookup because it may now come from the
                // database, and it is pasted into many statements below.
                lsClientId = lsClientId.Replace("'", "''");
            }

            //----------------------------------
            // Get all that package ids
            string[] laPackageIds = this.GetPackageIDsFromPackageID(lsPackageId, lcDB.Clone());
            // A semicolon list replaces whatever GetPackageIDsFromPackageID returned; for example,
            // "A;B" becomes {"A","B"}. Every query that filters on "own" packages then uses these
            // ids.
            if (lsPackageId.Contains(";"))
            {
                laPackageIds = lsPackageId.Split(Convert.ToChar(";"));
            }

            // Step 0 finds registry collisions and step 1 finds file collisions; the do loop below
            // runs for the values 0 and 1.
            int liStep = 0;

            // ========================================================================================
            // tmpfinal_0
            // ========================================================================================
            string lsGuid;
            string ls0;
            string lsCommand;

            // The GUID without dashes gives 32 hex characters. It is appended to every temp table,
            // constraint and index name. Named constraints on temp tables must be unique in tempdb
            // across sessions, so calls running in parallel would clash without the suffix.
            lsGuid = Guid.NewGuid().ToString().Replace("-", "");
            // #tmpfinal_0 collects one row per colliding package. Both steps write to it, and it
            // is not cleared between them, so it grows from step 0 to step 1.
            ls0 = "#tmpfinal_0" + lsGuid;
            lsCommand = "";
            lsCommand += "CREATE TABLE [" + ls0 + "] ";
            lsCommand += "( ";
            lsCommand += "table_id uniqueidentifier NOT NULL, ";
            lsCommand += "sOtherManufacturer nvarchar(255) NULL, ";
            lsCommand += "sOtherProductName nvarchar(255) NULL, ";
            lsCommand += "sOtherProductVersion nvarchar(255) NULL, ";
            lsCommand += "sOtherType nvarchar(50) NULL, ";
            lsCommand += "sOtherIdentifier uniqueidentifier NOT NULL, ";
            lsCommand += "sOtherOrigin nvarchar(50) NULL ";
            lsCommand += ") ";
            lcDB.ExecuteCommand(lsCommand);

            lsCommand = "";
            lsCommand += "ALTER TABLE [" + ls0 + "] ADD CONSTRAINT ";
            // The clustered primary key on table_id takes the NEWID() values assigned when rows
            // are grouped into this table.
            lsCommand += "[PK_tmpx_0" + lsGuid + "] PRIMARY KEY CLUSTERED ";
            lsCommand += "( ";
            lsCommand += "table_id ";
            lsCommand += ") WITH( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsCommand);

            lsCommand = "";
            // The index on sOtherIdentifier serves the per-package subqueries in the UPDATE
            // statements that fill in manufacturer, product, version and origin.
            lsCommand += "CREATE NONCLUSTERED INDEX [IX_Table_1_xxx_" + lsGuid + "] ON [" + ls0 + "] ";
            lsCommand += "( ";
            lsCommand += "sOtherIdentifier ";
            lsCommand += ") WITH( PAD_INDEX = ON, FILLFACTOR = 90, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            lcDB.ExecuteCommand(lsCommand);

            // ========================================================================================
            // disableversioncollision
            // ========================================================================================
            bool lbDisableversioncollision = false;
            // Reads the client's disableversioncollision setting. When it is on, the registry pass
            // drops the 'Version' value rule and the file pass drops pairs where neither side is
            // uninstalled.
            ldtbProperties = lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientId + "' AND [sName]='disableversioncollision'");
            // Only the exact text "1" turns the flag on; values such as "true" or "01" leave it
            // false. The exclcollision settings further down are different: for them, the presence
            // of a row alone is enough.
            if (ldtbProperties.Rows.Count > 0 && ldtbProperties.Rows[0]["sValue"].ToString() == "1")
            {
                lbDisableversioncollision = true;
            }

            // ========================================================================================
            // tmpitem_0
            // ========================================================================================
            string ls3;
            string lsItemTable;

            // #tmpitem_0 holds the identifiers of packages that belong to a group with
            // iCollisionLevel above 0. When it is non-empty, only those packages can appear as the
            // other side of a collision.
            lsItemTable = "#tmpitem_0" + lsGuid;
            lsCommand = "";
            lsCommand += "CREATE TABLE [" + lsItemTable + "] ";
            lsCommand += "( ";
            lsCommand += "sIdentifier uniqueidentifier NOT NULL ";
            lsCommand += ") ";
            lcDB.ExecuteCommand(lsCommand);
            
            ls3 = "";
            ls3 += "INSERT INTO [" + lsItemTable + "] ";
            ls3 += "SELECT [ele_SyncElements].[sIdentifier] ";
            ls3 += "FROM [ele_SyncElements] ";
            ls3 += "WHERE ";
            // The first subquery matches packages that are related to such a group directly, and
            // the second matches packages related through ele_SyncElements_Wrapper. SQL binds AND
            // more tightly than OR, so the client_id test below is combined with the second
            // subquery only.
            ls3 += "(SELECT TOP(1) cus_GroupsRelation.[table_id] from cus_GroupsRelation join cus_Groups on cus_groups.group_id=cus_GroupsRelation.group_id where cus_GroupsRelation.package_id=ele_SyncElements.sIdentifier and [cus_Groups].[iCollisionLevel]>0) IS NOT NULL ";
            ls3 += "OR ";
            ls3 += "(SELECT TOP(1) cus_GroupsRelation.[table_id] from cus_GroupsRelation join cus_Groups on cus_groups.group_id=cus_GroupsRelation.group_id join ele_SyncElements_Wrapper on ele_SyncElements_Wrapper.package_id=ele_SyncElements.sIdentifier where cus_GroupsRelation.package_id=ele_SyncElements_Wrapper.package_id and [cus_Groups].[iCollisionLevel]>0) IS NOT NULL ";
            ls3 += "and [ele_SyncElements].[client_id]='" + lsClientId + "' ";
            lcDB.ExecuteCommand(ls3);

            ls3 = "";
            ls3 += "ALTER TABLE [" + lsItemTable + "] ADD CONSTRAINT ";
            ls3 += "[PK_tmpx_443" + lsGuid + "] PRIMARY KEY CLUSTERED ";
            ls3 += "( ";
            ls3 += "sIdentifier ";
            ls3 += ") WITH( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
            // The primary key is added after the insert, so the table is filled first and the
            // clustered index is built once.
            lcDB.ExecuteCommand(ls3);

            // Only the row count of this table is used. An empty table means that no group
            // restriction is added to the candidate queries.
            DataTable ldtbAdded = lcDB.GetDataTable("SELECT * FROM [" + lsItemTable + "]");

            // Each step builds its own working tables, fills #tmpfinal_0 and drops its tables. The
            // merge into ldtbFinal after the switch then runs once per step.
            do
            {
                switch (liStep)
                {
                    case 0:
                        // ========================================================================================
                        // tmp_0_registry
                        // ========================================================================================                            
                        string ls1 = "#tmp_0_registry" + lsGuid;
                        string ls2 = "#tmp_0_registry_tiny" + lsGuid;
                        string ls4 = "#tmp_0_packageregistry" + lsGuid;
                        
                        lsCommand = "";
                        // Each ls1 row pairs one registry value of an own package (the Local
                        // columns) with a registry row of another package that has the same key
                        // and name hash (the Other columns), together with that package's type,
                        // client and workflow.
                        lsCommand += "CREATE TABLE [" + ls1 + "] ";
                        lsCommand += "( ";
                        lsCommand += "table_id uniqueidentifier NOT NULL, ";
                        lsCommand += "sLocalRoot nvarchar(16) NULL, ";
                        lsCommand += "sOtherRoot nvarchar(16) NULL, ";
                        lsCommand += "sLocalKey nvarchar(400) NULL, ";
                        lsCommand += "sLocalName nvarchar(400) NULL, ";
                        lsCommand += "sLocalValueMD5 nvarchar(36) NULL, ";
                        lsCommand += "sOtherValueMD5 nvarchar(36) NULL, ";
                        lsCommand += "sLocalComponent nvarchar(50) NULL, ";
                        lsCommand += "sOtherComponent nvarchar(50) NULL, ";
                        lsCommand += "iLocalUninstalled int NULL, ";
                        lsCommand += "iOtherUninstalled int NULL, ";
                        lsCommand += "sOtherIdentifier uniqueidentifier NOT NULL, ";
                        lsCommand += "sOtherType nvarchar(50) NULL, ";
                        lsCommand += "client_id uniqueidentifier NULL, ";
                        lsCommand += "workflow_id uniqueidentifier NULL ";
                        lsCommand += ") ";
                        lcDB.ExecuteCommand(lsCommand);
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_temptableregistry" + lsGuid + "_tableid] ON [" + ls1 + "] (table_id) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");

                        // ========================================================================================
                        // tmp_0_registry_tiny
                        // ========================================================================================

                        lsCommand = "";
                        // ls2 only grows during the batch loop. Its row count is what the loop
                        // compares before and after each pass to decide whether another pass is
                        // needed.
                        lsCommand += "CREATE TABLE [" + ls2 + "] ";
                        lsCommand += "( ";
                        lsCommand += "table_id uniqueidentifier NOT NULL ";
                        lsCommand += ") ";
                        lcDB.ExecuteCommand(lsCommand);
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_registry_tiny" + lsGuid + "_indextableid] ON [" + ls2 + "] (table_id) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");


                        // ========================================================================================
                        // tmp_0_packageregistry
                        // ========================================================================================
                        lsCommand = "";
                        // ls4 copies the own packages' registry rows once, so each batch joins
                        // against a small indexed table instead of filtering ele_vieRegistry every
                        // time.
                        lsCommand += "CREATE TABLE [" + ls4 + "] ";
                        lsCommand += "( ";
                        lsCommand += "[table_id] [uniqueidentifier] NOT NULL, ";
                        lsCommand += "[package_id] [uniqueidentifier] NOT NULL, ";
                        lsCommand += "[sForeignTable] [nvarchar](32) NULL, ";
                        lsCommand += "[sForeignKey] [uniqueidentifier] NULL, ";
                        lsCommand += "[sRoot] [nvarchar](16) NOT NULL, ";
                        lsCommand += "[sKey] [nvarchar](400) NULL, ";
                        lsCommand += "[sKeyMD5] [nvarchar](36) NULL, ";
                        lsCommand += "[sName] [nvarchar](400) NULL, ";
                        lsCommand += "[sNameMD5] [nvarchar](36) NULL, ";
                        lsCommand += "[sValue] [nvarchar](400) NULL, ";
                        lsCommand += "[sValueMD5] [nvarchar](36) NULL, ";
                        lsCommand += "[sRegistryType] [nvarchar](16) NULL, ";
                        lsCommand += "[sComponent] [nvarchar](50) NULL, ";
                        lsCommand += "[iInstalled] [int] NULL, ";
                        lsCommand += "[iUninstalled] [int] NULL, ";
                        lsCommand += "CONSTRAINT [PK_reg" + lsGuid + "] PRIMARY KEY CLUSTERED ";
                        lsCommand += "(";
                        lsCommand += "[table_id] ASC";
                        lsCommand += ") WITH (PAD_INDEX = ON, FILLFACTOR = 90, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON)) ";
                        lcDB.ExecuteCommand(lsCommand);

                        // fill with search
                        lsCommand = "";
                        lsCommand += "INSERT INTO [" + ls4 + "] ";
                        // The value is cut to 400 characters to fit sValue nvarchar(400);
                        // comparisons use sValueMD5, so the cut does not change which pairs match.
                        // Rows with an empty sKey are not copied.
                        lsCommand += "SELECT [table_id], [package_id], [sForeignTable], [sForeignKey], [sRoot], [sKey], [sKeyMD5], [sName], [sNameMD5], LEFT([sValue],400), [sValueMD5], [sRegistryType], [sComponent], [iInstalled], [iUninstalled] FROM [ele_vieRegistry] ";
                        lsCommand += "WITH (NOLOCK) ";
                        lsCommand += "WHERE ";
                        lsCommand += "[sKey]<>'' AND (";
                        // Builds "[package_id]='A' OR [package_id]='B' OR ", then cuts the last
                        // three characters, "OR ", leaving a trailing space before the closing
                        // parenthesis.
                        foreach (string lsPackageId2 in laPackageIds)
                        {
                            lsCommand += "[package_id]='" + lsPackageId2 + "' OR ";
                        }
                        lsCommand = lsCommand.Substring(0, lsCommand.Length - 3);
                        lsCommand += ") ";
                        lcDB.ExecuteCommand(lsCommand);

                        // create indices
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packageregistry" + lsGuid + "_packageid] ON [" + ls4 + "] (package_id) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                        // These indexes cover the columns used in the join with ele_vieRegistry
                        // (key and name hashes) and in the later filters on component, uninstall
                        // state and root.
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packageregistry" + lsGuid + "_scomponent] ON [" + ls4 + "] (sComponent) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packageregistry" + lsGuid + "_iuninstalled] ON [" + ls4 + "] (iUninstalled) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packageregistry" + lsGuid + "_sKeyMD5] ON [" + ls4 + "] (sKeyMD5) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packageregistry" + lsGuid + "_sNameMD5] ON [" + ls4 + "] (sNameMD5) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packageregistry" + lsGuid + "_sValueMD5] ON [" + ls4 + "] (sValueMD5) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packageregistry" + lsGuid + "_sRoot] ON [" + ls4 + "] (sRoot) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");


                        // ========================================================================================
                        // Add all found entries from the table to the final temp table
                        // ========================================================================================
                        long llCount1;
                        long llCount2;
                        long llProtection2;

                        // llCount1 and llCount2 hold the ls2 row count before and after a pass;
                        // the loop ends when a pass records no new ids.
                        llCount1 = 0;
                        llCount2 = 0;
                        llProtection2 = 0;
                        do
                        {
                            llProtection2++;
                            // The loop stops after 50 passes. With 1000 rows per pass, at most
                            // 50,000 candidate registry rows are examined per call.
                            if (llProtection2 > 50)
                            {
                                break;
                            }

                            llCount1 = 0;
                            try
                            {
                                // If the count query fails, the count stays 0.
                                llCount1 = Convert.ToInt64(lcDB.GetDataTable("SELECT COUNT(*) FROM [" + ls2 + "]")
                                    .Rows[0][0]);
                                
                            }
                            catch
                            {
                            }
                            lsCommand = "";
                            lsCommand += "INSERT INTO [" + ls1 + "] ";
                            // Each pass takes at most 1000 registry rows of other packages that
                            // share both key hash and name hash with an own registry row. Local
                            // columns come from ls4 and Other columns from the joined view.
                            lsCommand += "SELECT TOP(1000) [ele_vieregistry_other].[table_id] [table_id], [" + ls4 + "].[sRoot] [sLocalRoot], [ele_vieregistry_other].[sRoot] [sOtherRoot], [" + ls4 + "].[sKey] [sLocalKey], [" + ls4 + "].[sName] [sLocalName], [" + ls4 + "].[sValueMD5] [sLocalValueMD5], [ele_VieRegistry_other].[sValueMD5] [sOtherValueMD5], [" + ls4 + "].[sComponent] [sLocalComponent], [ele_VieRegistry_Other].[sComponent] [sOtherComponent], [" + ls4 + "].[iUninstalled] [iLocalUninstalled], [ele_VieRegistry_Other].[iUninstalled] [iOtherUninstalled], [ele_vieregistry_other].[package_id] [sOtherIdentifier], [ele_SyncElements].[sType] [sOtherType], [ele_SyncElements].[client_id] [client_id], [ele_SyncElements].[workflow_id] [workflow_id] ";
                            lsCommand += "FROM [" + ls4 + "]  ";
                            lsCommand += "WITH (NOLOCK)  ";
                            // The temp table's text columns take the collation of tempdb. COLLATE
                            // DATABASE_DEFAULT avoids a collation conflict when they are compared
                            // with columns of the database.
                            lsCommand += "JOIN [ele_vieregistry] [ele_vieregistry_other] ON [" + ls4 + "].[sKeyMD5]=[ele_vieregistry_other].[sKeyMD5] COLLATE DATABASE_DEFAULT AND [" + ls4 + "].[sNameMD5]=[ele_vieregistry_other].[sNameMD5] COLLATE DATABASE_DEFAULT AND (";
                            // Excludes the own package ids and, by re-reading #tmpfinal_0 on every
                            // pass, every package already found. Each pass therefore searches a
                            // smaller set. Cutting four characters removes "AND " and leaves the
                            // trailing space.
                            foreach (string lsPackageId2 in laPackageIds)
                            {
                                lsCommand += "[ele_vieregistry_other].[package_id]<>'" + lsPackageId2 + "' AND ";
                            }
                            foreach (DataRow drAdded in lcDB.GetDataTable("SELECT * FROM [" + ls0 + "]").Rows)
                            {
                                lsCommand += "[ele_vieregistry_other].[package_id]<>'" + drAdded["sOtherIdentifier"].ToString() + "' AND ";
                            }
                            lsCommand = lsCommand.Substring(0, lsCommand.Length - 4);
                            lsCommand += ") ";
                            lsCommand += "JOIN [ele_SyncElements] ON [ele_SyncElements].[sIdentifier]=[ele_vieRegistry_other].[package_id] ";
                            lsCommand += "WHERE ( ";
                            // Skips other-side registry rows whose table_id is already in ls2, so
                            // the next TOP(1000) batch reaches rows that have not been seen yet.
                            lsCommand += "(SELECT TOP(1) [table_id] FROM [" + ls2 + "] [Subtmp] WHERE [Subtmp].[table_id]=[ele_vieRegistry_other].[table_id]) IS NULL ";
                            lsCommand += ") AND ( ";
                            // Only packages whose sType matches one of lsTypes qualify; for
                            // example, {"msi","os"} yields "[sType]='msi' OR [sType]='os' " after
                            // the cut.
                            foreach (string lsType in lsTypes)
                            {
                                lsCommand += "[sType]='" + lsType + "' OR ";
                            }
                            lsCommand = lsCommand.Substring(0,lsCommand.Length-3);
                            lsCommand += ") ";
                            if (ldtbAdded.Rows.Count > 0)
                            {
                                // Applied only when #tmpitem_0 has rows: the other package must
                                // then be one of the grouped packages.
                                lsCommand += "AND (SELECT TOP(1) [" + lsItemTable + "].[sIdentifier] FROM [" + lsItemTable + "] WHERE [" + lsItemTable + "].[sIdentifier]=[ele_SyncElements].[sIdentifier]) IS NOT NULL ";
                            }
                            lcDB.ExecuteCommand(lsCommand);
                            // Records the ids of this batch before any filtering, so rows that are
                            // filtered away below are still not fetched again. GROUP BY removes
                            // duplicates within the batch, and the subquery skips ids ls2 already
                            // holds.
                            lcDB.ExecuteCommand("INSERT INTO [" + ls2 + "] SELECT [table_id] FROM [" + ls1 + "] WHERE (SELECT COUNT(*) FROM [" + ls2 + "] [Sub] WHERE [" + ls1 + "].[table_id]=[Sub].[table_id])=0 GROUP BY [table_id]");

                            // Delete if not in the given defined types
                            lsCommand = "";
                            // Removes rows whose type matches none of lsTypes and whose package is
                            // not yet in #tmpfinal_0, provided they show a difference. The added
                            // condition is the value hash, plus the component when no "os;" is
                            // found.
                            lsCommand += "DELETE FROM [" + ls1 + "] ";
                            lsCommand += "WHERE (";
                            foreach (string lsType in lsTypes)
                            {
                                lsCommand += "[sOtherType]<>'" + lsType + "' AND ";
                            }
                            foreach (DataRow drAdded in lcDB.GetDataTable("SELECT * FROM [" + ls0 + "]").Rows)
                            {
                                lsCommand += "[sOtherIdentifier]<>'" + drAdded["sOtherIdentifier"].ToString() + "' AND ";
                            }
                            lsCommand = lsCommand.Substring(0, lsCommand.Length - 4);
                            lsCommand += ") ";
                            // The test looks at the joined type list; for example, {"os","msi"}
                            // joins to "os;msi", which contains "os;". In that case component
                            // differences are ignored here and in the later rules.
                            if (string.Join(";", lsTypes).Contains("os;")==false)
                            {
                                lsCommand += " AND (([sLocalValueMD5]<>[sOtherValueMD5]) OR ([sLocalComponent]<>[sOtherComponent])) ";
                            }
                            else
                            {
                                lsCommand += " AND (([sLocalValueMD5]<>[sOtherValueMD5])) ";
                            }
                            lcDB.ExecuteCommand(lsCommand);

                            // delete all from different client_id
                            lcDB.ExecuteCommand("DELETE FROM [" + ls1 + "] WHERE [client_id]<>'" + lsClientId + "'");

                            // delete all deployment targets
                            lcDB.ExecuteCommand("DELETE FROM [" + ls1 + "] WHERE [sLocalKey] LIKE '%[[]%]%'");

                            // For each of the four exclcollision settings, the existence of a row
                            // for the client is enough; sValue is not read. Each setting removes
                            // the rows of one fixed workflow id.
                            if (lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='"+lsClientId+"' AND [sName]='exclcollisionengineering'").Rows.Count>0)
                            {
                                lcDB.ExecuteCommand("DELETE FROM [" + ls1 + "] WHERE [workflow_id]='88db20bf-4e40-486b-acab-f1a8a9c05e13'");
                            }
                            if (lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientId + "' AND [sName]='exclcollisionintegration'").Rows.Count > 0)
                            {
                                lcDB.ExecuteCommand("DELETE FROM [" + ls1 + "] WHERE [workflow_id]='379ce503-8f32-4bd4-80b5-86cc2a95cbcf'");
                            }
                            if (lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientId + "' AND [sName]='exclcollisionproductive'").Rows.Count > 0)
                            {
                                lcDB.ExecuteCommand("DELETE FROM [" + ls1 + "] WHERE [workflow_id]='5c2df614-fa9a-4ea0-b283-501637d00e4c'");
                            }
                            if (lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientId + "' AND [sName]='exclcollisioninactive'").Rows.Count > 0)
                            {
                                lcDB.ExecuteCommand("DELETE FROM [" + ls1 + "] WHERE [workflow_id]='1d190c2d-262a-4cd9-81fb-72cedce52fc8'");
                            }
                            // Drops pairs whose other package has the manufacturer value
                            // 'EmbeddedCustomAction'.
                            lcDB.ExecuteCommand("DELETE FROM [" + ls1 + "] WHERE (SELECT TOP(1) [sIdentifier] FROM [ele_SyncElements] WHERE [sIdentifier]=[sOtherIdentifier] AND [sManufacturer]='EmbeddedCustomAction') IS NOT NULL");

                            if (string.Join(";", lsTypes).Contains("os;") == false)
                            {
                                // Outside "os;" mode, a pair counts only if the value or the
                                // component differs. Pairs where neither side has iUninstalled set
                                // are removed as well.
                                lcDB.ExecuteCommand("DELETE FROM [" + ls1 + "] WHERE ([sLocalValueMD5]=[sOtherValueMD5]) AND ([sLocalComponent]=[sOtherComponent]) ");
                                lcDB.ExecuteCommand("DELETE FROM [" + ls1 + "] WHERE [iLocalUninstalled]=0 AND [iOtherUninstalled]=0 ");
                                if (lbDisableversioncollision)
                                {
                                    // With the flag on, registry values named 'Version' under the
                                    // root value 'MHKCR86' do not count as collisions.
                                    lcDB.ExecuteCommand("DELETE FROM [" + ls1 + "] WHERE [sLocalName]='Version' AND [sLocalRoot]='MHKCR86' ");
                                }
                            }
                            else
                            {
                                // In "os;" mode, only the value hash decides: identical values are
                                // removed and the component is not considered.
                                lcDB.ExecuteCommand("DELETE FROM [" + ls1 + "] WHERE [sLocalValueMD5]=[sOtherValueMD5] ");
                            }


                            // Add the distinct list to the final table
                            ldtbProperties = lcDB.GetDataTable("SELECT NEWID() [table_id], [sOtherIdentifier], '' [sOtherManufacturer], '' [sOtherProductName], '' [sOtherProductVersion], NULL [sOtherOrigin], MIN([sOtherType]) [sOtherType] FROM [" + ls1 + "] GROUP BY [sOtherIdentifier]");
                            
                            foreach (DataRow dr2 in ldtbProperties.Rows)
                            {
                                
                                // Each grouped row is handed to ModifyRow with the #tmpfinal_0
                                // name, so the next pass's exclusion list includes these packages.
                                lcDB.ModifyRow(dr2, ls0);
                            }

                            // ls1 is emptied so that the next pass sees only its own batch, while
                            // ls2 keeps the memory of fetched ids.
                            lcDB.ExecuteCommand("DELETE FROM [" + ls1 + "] ");

                            llCount2 = 0;
                            try
                            {
                                // Count after the pass. For example, 0→1000, then 1000→1600, then
                                // 1600→1600: the third pass added nothing, so the loop ends.
                                llCount2 = Convert.ToInt64(lcDB.GetDataTable("SELECT COUNT(*) FROM [" + ls2 + "]")
                                    .Rows[0][0]);

                            }
                            catch
                            {
                            }
                        } while (llCount1 != llCount2);

                        if (llProtection2 > 500)
                        {
                            ClueLog.log("run into timeout while finding collisions", ClueLogLevel._3_WARNING);
                        }

                        // drop both tables
                        lcDB.ExecuteCommand("DROP TABLE [" + ls4 + "]");
                        // Fills the descriptive columns of every #tmpfinal_0 row from
                        // ele_SyncElements, taking the first match for each package.
                        lcDB.ExecuteCommand("UPDATE [" + ls0 + "] SET [sOtherManufacturer]=(SELECT TOP(1) [sManufacturer] FROM [ele_SyncElements] WHERE [ele_SyncElements].[sIdentifier]=[" + ls0 + "].[sOtherIdentifier])");
                        lcDB.ExecuteCommand("UPDATE [" + ls0 + "] SET [sOtherProductName]=(SELECT TOP(1) [sProductName] FROM [ele_SyncElements] WHERE [ele_SyncElements].[sIdentifier]=[" + ls0 + "].[sOtherIdentifier])");
                        lcDB.ExecuteCommand("UPDATE [" + ls0 + "] SET [sOtherProductVersion]=(SELECT TOP(1) [sProductVersion] FROM [ele_SyncElements] WHERE [ele_SyncElements].[sIdentifier]=[" + ls0 + "].[sOtherIdentifier])");
                        lcDB.ExecuteCommand("UPDATE [" + ls0 + "] SET [sOtherOrigin]=(SELECT TOP(1) [origin_id] FROM [ele_SyncElements] WHERE [ele_SyncElements].[sIdentifier]=[" + ls0 + "].[sOtherIdentifier])");                            
                        // The working tables are dropped now because the file step creates its own
                        // tables under different names.
                        lcDB.ExecuteCommand("DROP TABLE [" + ls1 + "]");
                        lcDB.ExecuteCommand("DROP TABLE [" + ls2 + "]");

                        break;



                    case 1:
                        // ========================================================================================
                        // tmp_0_file
                        // ========================================================================================
                        string ls5 = "#tmp_0_file" + lsGuid;
                        string ls6 = "#tmp_0_file_tiny" + lsGuid;
                        // ls5 holds the file match pairs of a batch, ls6 the ids already fetched,
                        // and ls7 the own packages' file rows.
                        string ls7 = "#tmp_0_packagefile" + lsGuid;


                        // ========================================================================================
                        // tmp_0_packagefile
                        // ========================================================================================
                        lsCommand = "";
                        lsCommand += "CREATE TABLE [" + ls7 + "] ";
                        lsCommand += "( ";
                        lsCommand += "[table_id] [uniqueidentifier] NOT NULL,";
                        lsCommand += "[package_id] [uniqueidentifier] NOT NULL,";
                        lsCommand += "[sForeignTable] [nvarchar](255) NULL,";
                        lsCommand += "[sForeignKey] [uniqueidentifier] NULL,";
                        lsCommand += "[sFileName] [nvarchar](400) NOT NULL,";
                        lsCommand += "[sFileNameMD5] [nvarchar](36) NULL,";
                        lsCommand += "[sDirectory] [uniqueidentifier] NULL,";
                        lsCommand += "[iFileSize] [bigint] NOT NULL,";
                        lsCommand += "[sVersion] [nvarchar](255) NULL,";
                        lsCommand += "[sLanguage] [nvarchar](512) NULL,";
                        lsCommand += "[sComponent] [nvarchar](50) NULL,";
                        lsCommand += "[iInstalled] [int] NOT NULL,";
                        lsCommand += "[iUninstalled] [int] NOT NULL,";
                        lsCommand += "CONSTRAINT [PK_" + lsGuid + "] PRIMARY KEY CLUSTERED ";
                        lsCommand += "(";
                        lsCommand += "[table_id] ASC";
                        lsCommand += ") WITH (PAD_INDEX = ON, FILLFACTOR = 90, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON)) ";
                        lcDB.ExecuteCommand(lsCommand);

                        // fill with search
                        lsCommand = "";
                        lsCommand += "INSERT INTO [" + ls7 + "] ";
                        // INSERT ... SELECT * maps columns by position, so the column order of
                        // ele_vieFile must match the 13 columns of ls7. Unlike the registry copy,
                        // rows are not filtered on an empty name.
                        lsCommand += "SELECT * FROM [ele_vieFile] ";
                        lsCommand += "WITH (NOLOCK) ";
                        lsCommand += "WHERE ";
                        // The WHERE clause holds only this OR list, so no parenthesis is needed.
                        // The cut removes "OR " from the final entry.
                        foreach (string lsPackageId2 in laPackageIds)
                        {
                            lsCommand += "[package_id]='" + lsPackageId2 + "' OR ";
                        }
                        lsCommand = lsCommand.Substring(0, lsCommand.Length - 3);
                        lcDB.ExecuteCommand(lsCommand);

                        // create indices
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsGuid + "_packageid] ON [" + ls7 + "] (package_id) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsGuid + "_scomponent] ON [" + ls7 + "] (sComponent) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsGuid + "_iuninstalled] ON [" + ls7 + "] (iUninstalled) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsGuid + "_sFileNameMD5] ON [" + ls7 + "] (sFileNameMD5) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsGuid + "_iFileSize] ON [" + ls7 + "] (iFileSize) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsGuid + "_sVersion] ON [" + ls7 + "] (sVersion) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsGuid + "_sLanguage] ON [" + ls7 + "] (sLanguage) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                        

                        // ========================================================================================
                        // tmp_0_file
                        // ========================================================================================
                        lsCommand = "";
                        // The root and path hash columns are inserted as NULL and filled later
                        // from ele_vieDirectory, after the cheaper filters have reduced the batch.
                        lsCommand += "CREATE TABLE [" + ls5 + "] ";
                        lsCommand += "( ";
                        lsCommand += "table_id uniqueidentifier NOT NULL, ";
                        lsCommand += "sFileName nvarchar(400) NULL, ";
                        lsCommand += "sLocalDirectory uniqueidentifier NULL, ";
                        lsCommand += "sOtherDirectory uniqueidentifier NULL, ";
                        lsCommand += "sLocalRootMD5 nvarchar(36) NULL, ";
                        lsCommand += "sOtherRootMD5 nvarchar(36) NULL, ";
                        lsCommand += "sLocalPathMD5 nvarchar(36) NULL, ";
                        lsCommand += "sOtherPathMD5 nvarchar(36) NULL, ";
                        lsCommand += "iLocalFileSize bigint NULL, ";
                        lsCommand += "iOtherFileSize bigint NULL, ";
                        lsCommand += "sLocalVersion nvarchar(255) NULL, ";
                        lsCommand += "sOtherVersion nvarchar(255) NULL, ";
                        lsCommand += "sLocalLanguage nvarchar(512) NULL, ";
                        lsCommand += "sOtherLanguage nvarchar(512) NULL, ";
                        lsCommand += "sLocalComponent nvarchar(50) NULL, ";
                        lsCommand += "sOtherComponent nvarchar(50) NULL, ";
                        lsCommand += "iLocalUninstalled int NULL, ";
                        lsCommand += "iOtherUninstalled int NULL, ";
                        lsCommand += "sOtherIdentifier uniqueidentifier NOT NULL, ";
                        lsCommand += "sOtherType nvarchar(50) NULL, ";
                        lsCommand += "client_id uniqueidentifier NULL, ";
                        lsCommand += "workflow_id uniqueidentifier NULL ";
                        lsCommand += ") ";
                        lcDB.ExecuteCommand(lsCommand);
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_file" + lsGuid + "_indextableid] ON [" + ls5 + "] (table_id) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_file" + lsGuid + "_indexlocaldirectory] ON [" + ls5 + "] (sLocalDirectory) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_file" + lsGuid + "_indexotherdirectory] ON [" + ls5 + "] (sOtherDirectory) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");

                        // ========================================================================================
                        // tmp_0_file_tiny
                        // ========================================================================================

                        lsCommand = "";
                        // Plays the same role as ls2 in the registry step: the ids of other-side
                        // file rows already fetched, which the loop counts to detect a pass that
                        // added nothing.
                        lsCommand += "CREATE TABLE [" + ls6 + "] ";
                        lsCommand += "( ";
                        lsCommand += "table_id uniqueidentifier NOT NULL ";
                        lsCommand += ") ";
                        lcDB.ExecuteCommand(lsCommand);
                        lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_file_tiny" + lsGuid + "__indextableid] ON [" + ls6 + "] (table_id) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");


                        // ========================================================================================
                        // Add all found entries from the table to the final temp table
                        // ========================================================================================
                        long llCount3;
                        long llCount4;
                        int liProtection2;

                        // llCount3 and llCount4 are the ls6 counts before and after a pass, and
                        // the pass limit is again 50.
                        llCount3 = 0;
                        llCount4 = 0;
                        liProtection2 = 0;
                        do
                        {
                            liProtection2++;
                            if (liProtection2 > 50)
                            {
                                break;
                            }

                            llCount3 = 0;
                            try
                            {
                                llCount3 = Convert.ToInt64(lcDB.GetDataTable("SELECT COUNT(*) FROM [" + ls6 + "]")
                                    .Rows[0][0]);
                            }
                            catch
                            {
                            }
                            lsCommand = "";
                            lsCommand += "INSERT INTO [" + ls5 + "] ";
                            // Pairs an own file with a file of another package. The four hash
                            // columns are NULL placeholders for the directory checks further down.
                            lsCommand += "SELECT TOP(1000) [ele_viefile_other].[table_id] [table_id], [" + ls7 + "].[sFileName] [sFileName], [" + ls7 + "].[sDirectory] [sLocalDirectory], [ele_vieFile_other].[sDirectory] [sOtherDirectory], NULL [sLocalRootMD5], NULL [sOtherRootMD5], NULL [sLocalPathMD5], NULL [sOtherPathMD5], [" + ls7 + "].[iFileSize] [iLocalFileSize], [ele_vieFile_other].[iFileSize] [iOtherFileSize], [" + ls7 + "].[sVersion] [sLocalVersion], [ele_vieFile_other].[sVersion] [sOtherVersion], [" + ls7 + "].[sLanguage] [sLocalLanguage], [ele_vieFile_other].[sLanguage] [sOtherLanguage], [" + ls7 + "].[sComponent] [sLocalComponent], [ele_vieFile_other].[sComponent] [sOtherComponent], [" + ls7 + "].[iUninstalled] [iLocalUninstalled], [ele_VieFile_Other].[iUninstalled] [iOtherUninstalled], [ele_VieFile_other].[package_id] [sOtherIdentifier], [ele_SyncElements].[sType] [sOtherType], [ele_SyncElements].[client_id] [client_id], [ele_SyncElements].[workflow_id] [workflow_id] ";
                            lsCommand += "FROM [" + ls7 + "]  ";
                            lsCommand += "WITH (NOLOCK)  ";
                            // Files match on the file name hash, and only pairs that already
                            // differ in size, version or language are joined. Outside "os;" mode,
                            // a component difference also qualifies.
                            lsCommand += "JOIN [ele_viefile] [ele_viefile_other] ON [" + ls7 + "].[sFileNameMD5]=[ele_viefile_other].[sFileNameMD5] COLLATE DATABASE_DEFAULT AND ";
                            if (string.Join(";", lsTypes).Contains("os;")==false)
                            {
                                lsCommand += " ([" + ls7 + "].[iFileSize]<>[ele_vieFile_Other].[iFileSize] OR [" + ls7 + "].[sVersion]<>[ele_vieFile_Other].[sVersion] COLLATE DATABASE_DEFAULT OR [" + ls7 + "].[sLanguage]<>[ele_vieFile_Other].[sLanguage] COLLATE DATABASE_DEFAULT OR [" + ls7 + "].[sComponent]<>[ele_vieFile_Other].[sComponent] COLLATE DATABASE_DEFAULT) ";
                            }
                            else
                            {
                                lsCommand += " ([" + ls7 + "].[iFileSize]<>[ele_vieFile_Other].[iFileSize] OR [" + ls7 + "].[sVersion]<>[ele_vieFile_Other].[sVersion] COLLATE DATABASE_DEFAULT OR [" + ls7 + "].[sLanguage]<>[ele_vieFile_Other].[sLanguage] COLLATE DATABASE_DEFAULT) ";
                            }
                            lsCommand += " AND (";
                            foreach (string lsPackageId2 in laPackageIds)
                            {
                                // As in the registry step, own packages and packages already in
                                // #tmpfinal_0 are excluded, and the cut removes the trailing "AND
                                // ".
                                lsCommand += "[ele_viefile_other].[package_id]<>'" + lsPackageId2 + "' AND ";
                            }
                            foreach (DataRow drAdded in lcDB.GetDataTable("SELECT * FROM [" + ls0 + "]").Rows)
                            {
                                lsCommand += "[ele_viefile_other].[package_id]<>'" + drAdded["sOtherIdentifier"].ToString() + "' AND ";
                            }
                            lsCommand = lsCommand.Substring(0, lsCommand.Length - 4);
                            lsCommand += ") ";
                            lsCommand += "JOIN [ele_SyncElements] ON [ele_SyncElements].[sIdentifier]=[ele_vieFile_Other].[package_id] ";
                            lsCommand += "WHERE ( ";
                            // Skips other-side file rows whose ids are already recorded in ls6.
                            lsCommand += "(SELECT TOP(1) [table_id] FROM [" + ls6 + "] [Subtmp] WHERE [Subtmp].[table_id]=[ele_vieFile_Other].[table_id]) IS NULL ";
                            lsCommand += ") AND (";
                            foreach (string lsType in lsTypes)
                            {
                                lsCommand += "[sType]='" + lsType + "' OR ";
                            }
                            lsCommand = lsCommand.Substring(0,lsCommand.Length-3);
                            lsCommand += ") ";
                            if (ldtbAdded.Rows.Count > 0)
                            {
                                lsCommand += "AND (SELECT TOP(1) [" + lsItemTable + "].[sIdentifier] FROM [" + lsItemTable + "] WHERE [" + lsItemTable + "].[sIdentifier]=[ele_SyncElements].[sIdentifier]) IS NOT NULL ";
                            }
                            // Excludes own files with an empty name hash, which would otherwise
                            // match every other file with an empty hash.
                            lsCommand += " AND [" + ls7 + "].[sFileNameMD5]<>'' ";
                            if (string.Join(";", lsTypes).Contains("os;") == false)
                            {
                                // Outside "os;" mode, the pair must also differ in component, and
                                // at least one side must have iUninstalled other than 0.
                                lsCommand += " AND ([" + ls7 + "].[sComponent]<>[ele_viefile_other].[sComponent] COLLATE DATABASE_DEFAULT AND NOT ([" + ls7 + "].[iUninstalled]=0 AND [ele_vieFile_other].[iUninstalled]=0)) ";
                            }
                            
                            lcDB.ExecuteCommand(lsCommand);

                            // delete all differnt client ids
                            lcDB.ExecuteCommand("DELETE FROM [" + ls5 + "] WHERE [client_id]<>'" + lsClientId + "'");


                            // Records the ids of the remaining rows; the subquery and GROUP BY
                            // keep each id once in ls6.
                            lcDB.ExecuteCommand("INSERT INTO [" + ls6 + "] SELECT [table_id] FROM [" + ls5 + "] WHERE (SELECT TOP(1) [table_id] FROM [" + ls6 + "] [Sub] WHERE [" + ls5 + "].[table_id]=[Sub].[table_id]) IS NULL GROUP BY [table_id]");


                            // Delete the excluded workflows and embedded custom actions
                            if (lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientId + "' AND [sName]='exclcollisionengineering'").Rows.Count > 0)
                            {
                                lcDB.ExecuteCommand("DELETE FROM [" + ls5 + "] WHERE [workflow_id]='88db20bf-4e40-486b-acab-f1a8a9c05e13'");
                            }
                            if (lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientId + "' AND [sName]='exclcollisionintegration'").Rows.Count > 0)
                            {
                                lcDB.ExecuteCommand("DELETE FROM [" + ls5 + "] WHERE [workflow_id]='379ce503-8f32-4bd4-80b5-86cc2a95cbcf'");
                            }
                            if (lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientId + "' AND [sName]='exclcollisionproductive'").Rows.Count > 0)
                            {
                                lcDB.ExecuteCommand("DELETE FROM [" + ls5 + "] WHERE [workflow_id]='5c2df614-fa9a-4ea0-b283-501637d00e4c'");
                            }
                            if (lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientId + "' AND [sName]='exclcollisioninactive'").Rows.Count > 0)
                            {
                                lcDB.ExecuteCommand("DELETE FROM [" + ls5 + "] WHERE [workflow_id]='1d190c2d-262a-4cd9-81fb-72cedce52fc8'");
                            }
                            lcDB.ExecuteCommand("DELETE FROM [" + ls5 + "] WHERE (SELECT TOP(1) [sIdentifier] FROM [ele_SyncElements] WHERE [sIdentifier]=[sOtherIdentifier] AND [sManufacturer]='EmbeddedCustomAction') IS NOT NULL");


                            // add MD5 value
                            lcDB.ExecuteCommand("UPDATE [" + ls5 + "] SET [sLocalRootMD5]=(SELECT TOP(1) [sRootMD5] FROM [ele_vieDirectory] WHERE [table_id]=[sLocalDirectory]) WHERE [sLocalRootMD5] IS NULL ");
                            lcDB.ExecuteCommand("UPDATE [" + ls5 + "] SET [sOtherRootMD5]=(SELECT TOP(1) [sRootMD5] FROM [ele_vieDirectory] WHERE [table_id]=[sOtherDirectory]) WHERE [sOtherRootMD5] IS NULL ");
                            // Keeps only pairs whose directories share a root hash; pairs with an
                            // unknown root on either side are removed.
                            lcDB.ExecuteCommand("DELETE FROM [" + ls5 + "] WHERE [sLocalRootMD5]<>[sOtherRootMD5] OR [sLocalRootMD5] IS NULL OR [sOtherRootMD5] IS NULL ");
                            // Path hashes are looked up only for pairs that passed the root check,
                            // and the next delete keeps only files in the same directory path.
                            lcDB.ExecuteCommand("UPDATE [" + ls5 + "] SET [sLocalPathMD5]=(SELECT TOP(1) [sPathMD5] FROM [ele_vieDirectory] WHERE [table_id]=[sLocalDirectory]) WHERE [sLocalPathMD5] IS NULL ");
                            lcDB.ExecuteCommand("UPDATE [" + ls5 + "] SET [sOtherPathMD5]=(SELECT TOP(1) [sPathMD5] FROM [ele_vieDirectory] WHERE [table_id]=[sOtherDirectory]) WHERE [sOtherPathMD5] IS NULL ");
                            lcDB.ExecuteCommand("DELETE FROM [" + ls5 + "] WHERE [sLocalPathMD5]<>[sOtherPathMD5] OR [sLocalPathMD5] IS NULL OR [sOtherPathMD5] IS NULL ");


                            // remove false hits
                            if (string.Join(";", lsTypes).Contains("os;") == false)
                            {
                                // Outside "os;" mode, pairs equal in size, version, language and
                                // component are removed. With the disableversioncollision flag,
                                // pairs where neither side has iUninstalled set are removed too.
                                lcDB.ExecuteCommand("DELETE FROM [" + ls5 + "] WHERE [iLocalFileSize]=[iOtherFileSize] AND [sLocalVersion]=[sOtherVersion] AND [sLocalLanguage]=[sOtherLanguage] AND [sLocalComponent]=[sOtherComponent] ");
                                if (lbDisableversioncollision)
                                {
                                    lcDB.ExecuteCommand("DELETE FROM [" + ls5 + "] WHERE [iLocalUninstalled]=0 AND [iOtherUninstalled]=0 ");
                                }
                            }
                            else
                            {
                                // In "os;" mode, the component is ignored, and only identical
                                // size, version and language remove a pair.
                                lcDB.ExecuteCommand("DELETE FROM [" + ls5 + "] WHERE [iLocalFileSize]=[iOtherFileSize] AND [sLocalVersion]=[sOtherVersion] AND [sLocalLanguage]=[sOtherLanguage] ");
                            }
                            
                            // Add the distinct list to the final table
                            ldtbProperties = lcDB.GetDataTable("SELECT NEWID() [table_id], [sOtherIdentifier], '' [sOtherManufacturer], '' [sOtherProductName], '' [sOtherProductVersion], NULL [sOtherOrigin], MIN([sOtherType]) [sOtherType] FROM [" + ls5 + "] GROUP BY [sOtherIdentifier]");
                            foreach (DataRow dr2 in ldtbProperties.Rows)
                            {
                                lcDB.ModifyRow(dr2, ls0);
                            }

                            // Only the batch table is emptied; ls6 keeps growing until a pass adds
                            // no ids.
                            lcDB.ExecuteCommand("DELETE FROM [" + ls5 + "] ");

                            llCount4 = 0;
                            try
                            {
                                llCount4 = Convert.ToInt64(lcDB.GetDataTable("SELECT COUNT(*) FROM [" + ls6 + "]")
                                    .Rows[0][0]);

                            }
                            catch
                            {
                            }
                        } while (llCount3 != llCount4);

                        if (liProtection2 > 500)
                        {
                            ClueLog.log("run into timeout while finding collisions", ClueLogLevel._4_ERROR);
                        }

                        // drop both tables
                        lcDB.ExecuteCommand("DROP TABLE [" + ls7 + "] ");
                        // The descriptive columns are filled again for all #tmpfinal_0 rows,
                        // including those found in step 0, which receive the same values.
                        lcDB.ExecuteCommand("UPDATE [" + ls0 + "] SET [sOtherManufacturer]=(SELECT TOP(1) [sManufacturer] FROM [ele_SyncElements] WHERE [ele_SyncElements].[sIdentifier]=[" + ls0 + "].[sOtherIdentifier])");
                        lcDB.ExecuteCommand("UPDATE [" + ls0 + "] SET [sOtherProductName]=(SELECT TOP(1) [sProductName] FROM [ele_SyncElements] WHERE [ele_SyncElements].[sIdentifier]=[" + ls0 + "].[sOtherIdentifier])");
                        lcDB.ExecuteCommand("UPDATE [" + ls0 + "] SET [sOtherProductVersion]=(SELECT TOP(1) [sProductVersion] FROM [ele_SyncElements] WHERE [ele_SyncElements].[sIdentifier]=[" + ls0 + "].[sOtherIdentifier])");
                        lcDB.ExecuteCommand("UPDATE [" + ls0 + "] SET [sOtherOrigin]=(SELECT TOP(1) [origin_id] FROM [ele_SyncElements] WHERE [ele_SyncElements].[sIdentifier]=[" + ls0 + "].[sOtherIdentifier])");
                        lcDB.ExecuteCommand("DROP TABLE [" + ls5 + "]");
                        lcDB.ExecuteCommand("DROP TABLE [" + ls6 + "]");

                        // After this step the merge below runs once more, and then liStep reaches
                        // 2, which ends the loop.
                        break;
                }



                // Add to final table
                ldtbProperties = lcDB.GetDataTable("SELECT MIN([sOtherManufacturer]) [sOtherManufacturer], MIN([sOtherProductName]) [sOtherProductName], MIN([sOtherProductVersion]) [sOtherProductVersion], MIN([sOtherType]) [sOtherType], [sOtherIdentifier], MIN([sOtherOrigin]) FROM [" + ls0 + "] GROUP BY [sOtherIdentifier] ");
                if (liStep == 0)
                {
                    // In step 0, the grouped result becomes the output table, and its column names
                    // set the schema that step 1 copies into.
                    ldtbFinal = ldtbProperties.Copy();
                }
                else
                {
                    foreach (DataRow dr2 in ldtbProperties.Rows)
                    {
                        // A package already present from the registry step is not added again;
                        // DataTable.Select compares the identifier text inside quotes.
                        if (ldtbFinal.Select("sOtherIdentifier='" + dr2["sOtherIdentifier"].ToString() + "'").Length == 0)
                        {
                            dr = ldtbFinal.NewRow();
                            // Copies values by column name, so every column of ldtbFinal must
                            // exist under the same name in the grouped result.
                            foreach (DataColumn dc in ldtbFinal.Columns)
                            {
                                    dr[dc.ColumnName] = dr2[dc.ColumnName];
                            }
                            ldtbFinal.Rows.Add(dr);
                        }
                    }
                }



                liStep++;
            } while (liStep <= 1);

            // Dependencies
            ldtbProperties = lcDB.GetDataTable("SELECT * FROM [ele_Dependency] WHERE [package_id]='"+laPackageIds[0]+"' OR [packagechild_id]='"+laPackageIds[0]+"'");

            // Add column for colors
            ldtbFinal.Columns.Add("shelper_backcolor", typeof(string));
            ldtbFinal.Columns.Add("iCollisionLevel", typeof(Int32));

            // delete all that has dependency
            bool lbDel1 = false;
            // Any result package that appears in these dependency rows, on either side, is
            // removed. Deleting a row while foreach walks the collection throws, so the loop
            // deletes one row, commits with AcceptChanges and starts the walk again.
            do
            {
                lbDel1 = true;
                foreach (DataRow dr2 in ldtbFinal.Rows)
                {
                    if (ldtbProperties.Select("package_id='" + dr2["sOtherIdentifier"].ToString() + "' OR packagechild_id='" + dr2["sOtherIdentifier"].ToString() + "'").Length > 0)
                    {
                        dr2.Delete();
                        ldtbFinal.AcceptChanges();
                        lbDel1 = false;
                        break;
                    }
                }
            } while (lbDel1==false);

            // colors
            DataTable ldtbGroups = lcDB.GetDataTable("SELECT * FROM [cus_Groups] WHERE [client_id]='"+lsClientId+"'");
            DataTable ldtbGroupsRelation = lcDB.GetDataTable("SELECT * FROM [cus_GroupsRelation]");
            bool lbBreak1 = false;
            // lbBreak1 is set to true at the start and is not cleared, so the breaks on it do not
            // fire and this pass runs once over every row.
            do
            {
                lbBreak1 = true;
                foreach (DataRow dr2 in ldtbFinal.Rows)
                {
                    // Defaults for every row: grey background and level 1, which stay when the
                    // package has no group of this client.
                    dr2["shelper_backcolor"] = "#eeeeee";
                    dr2["iCollisionLevel"] = 1;
                    foreach (DataRow dr3 in ldtbGroupsRelation.Select("package_id='" + dr2["sOtherIdentifier"].ToString() + "'"))
                    {
                        DataRow[] laGroups = ldtbGroups.Select("group_id='" + dr3["group_id"].ToString() + "'");
                        if (laGroups.Length > 0)
                        {
                            // A value that cannot be parsed keeps level 1.
                            int liCollisionLevel = 1;
                            try
                            {
                                liCollisionLevel = Convert.ToInt32(laGroups[0]["iCollisionLevel"].ToString());
                            }
                            catch
                            {
                            }
                            // Only level 2 changes the row, to the orange background and level 2;
                            // levels 0, 1 and any other value keep the defaults.
                            switch (liCollisionLevel)
                            {
                                case 0:
                                    break;
                                case 1:
                                    break;
                                case 2:
                                    dr2["shelper_backcolor"] = "#FFCF7C";
                                    dr2["iCollisionLevel"] = 2;
                                    break;
                            }

                            // Only the first relation whose group belongs to the client decides
                            // the level; later relations are not read.
                            break;
                        }
                        if (lbBreak1 == false)
                        {
                            break;
                        }
                    }
                    if (lbBreak1 == false)
                    {
                        break;
                    }
                }
            } while (lbBreak1==false);

            // mark all entries without detailed collisions
            ldtbFinal.Columns.Add("deleted", typeof(Int32));
            try
            {
                bool lbBreak2 = false;
                do
                {
                    lbBreak2 = true;
                    foreach (DataRow dr2 in ldtbFinal.Rows)
                    {
                        dr2["deleted"] = 0;
                        // Both detailed calls receive the whole lsPackageId, including a semicolon
                        // list, and the other package's id. The file call runs only when the
                        // registry call returns no rows.
                        if (this.GetDetailledCollisionsRegistry(lsPackageId, dr2["sOtherIdentifier"].ToString(), lcDB, lsWebImageRoot).Rows.Count == 0 && this.GetDetailledCollisionsFiles(lsPackageId, dr2["sOtherIdentifier"].ToString(), lcDB, lsWebImageRoot).Rows.Count == 0)
                        {
                            dr2["deleted"] = 1;
                        }
                    }
                    ldtbFinal.AcceptChanges();
                    lbBreak2 = true;
                } while (lbBreak2 == false);
            }
            catch
            {
            }

            ldtbGroups = null;
            ldtbGroupsRelation = null;


            // ========================================================================================
            // GENERATE A NEW TABLE WITH THE NEW BORDER LINE
            // ========================================================================================
            DataTable ldtbFinal2 = ldtbFinal.Clone();
            ldtbFinal2.Columns.Add("shelper_ReportSingle", typeof(string));
            ldtbFinal2.Columns.Add("shelper_ReportContent", typeof(string));
            ldtbFinal2.Columns.Add("shelper_ReportStructure", typeof(string));
            ldtbFinal2.Columns.Add("shelper_ReportIntegration", typeof(string));
            ldtbFinal2.Columns.Add("shelper_ReportDetail", typeof(string));
            ldtbFinal2.Columns.Add("shelper_image", typeof(string));
            ldtbFinal2.Columns.Add("shelper_image_tooltip", typeof(string));

            int liCounter = 0;
            // Rows marked deleted are skipped. Level 2 rows come first, then manufacturer, product
            // name and version in ascending order.
            foreach (DataRow dr2 in ldtbFinal.Select("[deleted]<>1", "[iCollisionLevel] DESC, [sOtherManufacturer] ASC, [sOtherProductName] ASC, [sOtherProductVersion] ASC"))
            {
                liCounter++;
                dr = ldtbFinal2.NewRow();
                foreach (DataColumn dc in ldtbFinal.Columns)
                {
                    dr[dc.ColumnName] = dr2[dc.ColumnName];
                }
                // Each link opens one report view for the other package, and the images come from
                // lsWebImageRoot.
                dr["shelper_ReportSingle"] = "<a href=\"" + lsWebRoot + "/Fragments/Reports/SingleReport?package_id=" + dr["sOtherIdentifier"].ToString() + "\" Title=\"Single Report\"><img src=\"" + lsWebImageRoot + "icon_report_16px.png\" border=\"0\" /></a>";
                dr["shelper_ReportContent"] = "<a href=\"" + lsWebRoot + "/Fragments/Reports/Content?package_id=" + dr["sOtherIdentifier"].ToString() + "\" Title=\"Content Report\"><img src=\"" + lsWebImageRoot + "icon_report_tree_16px.png\" border=\"0\" /></a>";
                dr["shelper_ReportStructure"] = "<a href=\"" + lsWebRoot + "/Fragments/Reports/Structure?package_id=" + dr["sOtherIdentifier"].ToString() + "\" Title=\"Structure Report\"><img src=\"" + lsWebImageRoot + "icon_report_grid_16px.png\" border=\"0\" /></a>";
                dr["shelper_ReportIntegration"] = "<a href=\"" + lsWebRoot + "/Fragments/Reports/Integration?package_id=" + dr["sOtherIdentifier"].ToString() + "\" Title=\"Integration Report\"><img src=\"" + lsWebImageRoot + "file_vbs_16.gif\" border=\"0\" /></a>";
                // The element type selects the icon file name through clsString, and the type text
                // becomes its tooltip.
                dr["shelper_image"] = lsWebImageRoot + lcFunc.GetImageForElementType(dr2["sOtherType"].ToString());
                dr["shelper_image_tooltip"] = dr2["sOtherType"].ToString();

                ldtbFinal2.Rows.Add(dr);
                // The counter is raised before the row is added, so the break after the 41st row
                // limits the output to 41 rows.
                if (liCounter > 40)
                {
                    break;
                }
            }
            ldtbProperties = null;


            // delete the final and item table
            ldtbFinal2.Columns.Remove("deleted");
            string ls4_1;
            ls4_1 = "";
            ls4_1 += "DROP TABLE [" + ls0 + "] ";
            // The temp tables are dropped explicitly instead of waiting for the session to end.
            lcDB.ExecuteCommand(ls4_1);

            ls4_1 = "";
            ls4_1 += "DROP TABLE[" + lsItemTable + "] ";
            lcDB.ExecuteCommand(ls4_1);



            // add all items to the cache table
            foreach (DataRow dr3 in lcDB.GetDataTable("SELECT * FROM [ele_vieCollisionCacheData] LEFT OUTER JOIN [ele_SyncElements] ON [ele_SyncElements].[sIdentifier]=[ele_vieCollisionCacheData].[otherpackage_id] WHERE [package_id]='"+lsPackageId+"'").Rows)
            {
                bool lbFound = false;
                foreach(string lsType in lsTypes)
                {
                    if (dr3["sType"].ToString() == lsType)
                    {
                        lbFound = true;
                    }
                    if (dr3["sType"].ToString() == "")
                    {
                        lbFound = true;
                    }
                }
                if (lbFound)
                {
                    lcDB.ExecuteCommand("DELETE FROM [ele_vieCollisionCacheData] WHERE [table_id]='" + dr3["table_id"].ToString() + "'");
                }
            }
            foreach (DataRow dr3 in ldtbFinal2.Rows)
            {
                // Stores one cache row per returned package, so the cache holds at most the 41
                // listed rows. collisiontype receives a new GUID for each row.
                lcDB.ExecuteCommand("INSERT INTO [ele_vieCollisionCacheData] ([table_id], [package_id], [otherpackage_id], [collisiontype]) VALUES ('" + Guid.NewGuid().ToString() + "', '" + lsPackageId + "', '" + dr3["sOtherIdentifier"].ToString() + "', '" + Guid.NewGuid().ToString() + "')");
            }

            // add to the date table
            string lsType1 = "package";
            if (string.Join(";", lsTypes).Contains("os;"))
            {
                lsType1 = "os";
            }
            if (string.Join(";", lsTypes).Contains("msm"))
            {
                lsType1 = "msm";
            }
            
            // Only the refresh date of this package and type is replaced, so a refresh of another
            // type keeps its own date.
            lcDB.ExecuteCommand("DELETE FROM [ele_vieCollisionCacheDate] WHERE [package_id]='" + lsPackageId + "' AND [sType]='"+lsType1+"'");
            // The TOP(1) query is used only for its schema; NewRow works even when the table has
            // no rows.
            DataRow dr4 = lcDB.GetDataTable("SELECT TOP(1) * FROM [ele_vieCollisionCacheDate]").NewRow();
            dr4["table_id"] = Guid.NewGuid().ToString();
            dr4["package_id"] = lsPackageId;
            dr4["dLastRefresh"] = DateTime.Now;
            dr4["sType"] = lsType1;
            // ModifyRow stores the new refresh date under the table name
            // ele_vieCollisionCacheDate.
            lcDB.ModifyRow(dr4, "ele_vieCollisionCacheDate");


            // Restores the default isolation level for the session before the connection is
            // closed.
            lcDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            lcDB.Connected = false;


            // The returned table holds the grouped collision columns, colour and level, and the
            // link and image columns.
            return ldtbFinal2;

          
        }


    }
}
