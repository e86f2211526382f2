/*
 * Builds a per-file collision report between a package, or a list of packages, and one other
 * package. It first reads the client, the architecture and the package-type flags, then copies the
 * local files into a session temp table. Those files are joined by name, root and path hash
 * against the other package's files, and the pairs that differ in the ways the package type cares
 * about are kept. MSI key-path and component-name data are added in SQL, the rows are read into
 * memory and the temp tables are dropped. Each row then gets display helper columns, and rows
 * whose resolved path matches a client exclusion pattern are left out.
 */
using System;
using System.Data;
using System.IO;
using OfficeOpenXml;
using System.Web;
using Newtonsoft.Json;
using System.Web.UI.WebControls;

namespace elements
{
    public partial class clsReport
    {

        /// <summary>
        /// Returns a new DataTable holding the collision columns plus the shelper_* columns,
        /// ordered by local root, path and file name, with lsWebImageRoot prefixed to every image
        /// name. The # temp tables below are SQL Server session tables, so the lcDB calls must
        /// share one session for each step to see them.
        /// </summary>
        public DataTable GetDetailledCollisionsFiles(string lsCurrentPackageId, string lsOtherPackageId, clsDB lcDB, string lsWebImageRoot)
        {
            clsString lcString = new clsString();
            string lsSQL = "";
            string lsOSTemplateId = "a1e7999e-07a7-4c83-9cbf-98ab2542ee89";
            string lsClientId = "";
            // Fallback architecture; it is replaced only when the current package's type-joined
            // row carries a non-null architecture_id.
            string lsArchitectureId = "6a737b5b-fc2f-4fed-bb87-26be4084a557";

            // The client comes from the first matching row of the current package, and an unknown
            // id leaves lsClientId empty. Single quotes are doubled here and in every later query
            // so each value stays inside its SQL string literal.
            DataTable lcData = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] " +
                                                    "WHERE [sIdentifier]='" + lsCurrentPackageId.Replace("'", "''") + "'", true);
            if (lcData.Rows.Count > 0)
            {
                lsClientId = lcData.Rows[0]["client_id"].ToString();
            }
            lcData = null;

            // Client file exclusion rules; they are applied per row in the loop below, after the
            // display path has been resolved.
            DataTable lcCustomExcludeData = lcDB.GetDataTable("SELECT * FROM ele_CodeExclusionList WHERE [sResource]='file' AND [client_id]='" + lsClientId.Replace("'", "''") + "'", true);

            // GetPackageIDsFromPackageID supplies the default list. A semicolon-separated id
            // replaces it, so "A;B" becomes {"A","B"}.
            string[] lsPackageIds = this.GetPackageIDsFromPackageID(lsCurrentPackageId, lcDB.Clone());
            if (lsCurrentPackageId.Contains(";"))
            {
                lsPackageIds = lsCurrentPackageId.Split(Convert.ToChar(";"));
            }

            // iOS handling starts off and is turned on if either package's type has iOS = "1". MSI
            // handling starts on and is turned off only when the other package's type has iMSI =
            // "0".
            bool lbHandlePackageAsiOS = false;
            bool lbHandlePackageAsMSI = true;
            lcData = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] " +
                                            " JOIN [ele_CodePackageType] ON [ele_CodePackageType].[sType]=[ele_SyncElements].[sType] " +
                                            "WHERE [sIdentifier]='" + lsCurrentPackageId.Replace("'", "''") + "'", true);
            if (lcData.Rows.Count > 0)
            {
                // Architecture and client are overridden together, and only when this row has a
                // non-null architecture.
                if (!(lcData.Rows[0]["architecture_id"] is DBNull))
                {
                    lsArchitectureId = lcData.Rows[0]["architecture_id"].ToString();
                    lsClientId = lcData.Rows[0]["client_id"].ToString();
                }
                if (lcData.Rows[0]["iOS"].ToString() == "1")
                {
                    lbHandlePackageAsiOS = true;
                }
            }

            // The other package contributes only its type flags; its architecture and client are
            // not read.
            lcData = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] " +
                                            " JOIN [ele_CodePackageType] ON [ele_CodePackageType].[sType]=[ele_SyncElements].[sType] " +
                                            "WHERE [sIdentifier]='" + lsOtherPackageId.Replace("'", "''") + "'", true);
            if (lcData.Rows.Count > 0)
            {
                if (lcData.Rows[0]["iOS"].ToString() == "1")
                {
                    lbHandlePackageAsiOS = true;
                }
                if (lcData.Rows[0]["iMSI"].ToString() == "0")
                {
                    lbHandlePackageAsMSI = false;
                }
            }
            lcData = null;


            // A client setting with sValue "1" removes the size-or-version clause from the non-iOS
            // collision filter. Any other value, or no row at all, keeps that clause.
            bool lbDisableVersionCollision = false;
            DataTable lcCustomData = lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientId.Replace("'", "''") + "' AND [sName]='disableversioncollision'", true);
            if (lcCustomData.Rows.Count > 0 && lcCustomData.Rows[0]["sValue"].ToString() == "1")
            {
                lbDisableVersionCollision = true;
            }

            // The OS template is chosen from all of the client's general settings together with
            // the client and the architecture. It is used later to expand root variables into
            // display paths.
            lsOSTemplateId = this.GetActualOSTemplateID(lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientId.Replace("'", "''") + "'", true), lsClientId, lsArchitectureId);

            string lsRandomKeyFile = "";
            string lsTableCollisionTempFileName = "";
            string lsTableFileFilteredPackageTempName = "";

            // A hyphen-free GUID (32 hex characters) is appended to every temp table, constraint
            // and index name, so concurrent runs never share a name.
            lsRandomKeyFile = Guid.NewGuid().ToString().Replace("-", "");
            lsTableCollisionTempFileName = "#tmp_0_detailledcolfile" + lsRandomKeyFile;
            lsTableFileFilteredPackageTempName = "#tmp_0_detailledpackagefile" + lsRandomKeyFile;

            lsSQL = "";
            // Filtered copy of ele_vieFile. The INSERT ... SELECT * below fills these columns by
            // position, so their count and order must match the view's columns.
            lsSQL += "CREATE TABLE [" + lsTableFileFilteredPackageTempName + "] ";
            lsSQL += "( ";
            lsSQL += "[table_id] [uniqueidentifier] NOT NULL,";
            lsSQL += "[package_id] uniqueidentifier NOT NULL, ";
            lsSQL += "[sForeignTable] [nvarchar](255) NULL,";
            lsSQL += "[sForeignKey] [uniqueidentifier] NULL,";
            lsSQL += "[sFileName] [nvarchar](400) NOT NULL,";
            lsSQL += "[sFileNameMD5] [nvarchar](36) NULL,";
            lsSQL += "[sDirectory] [uniqueidentifier] NULL,";
            lsSQL += "[iFileSize] [bigint] NOT NULL,";
            lsSQL += "[sVersion] [nvarchar](255) NULL,";
            lsSQL += "[sLanguage] [nvarchar](512) NULL,";
            lsSQL += "[sComponent] [nvarchar](50) NULL,";
            lsSQL += "[iInstalled] [int] NOT NULL,";
            lsSQL += "[iUninstalled] [int] NOT NULL,";
            lsSQL += "CONSTRAINT [PK_" + lsRandomKeyFile + "] PRIMARY KEY CLUSTERED ";
            lsSQL += "(";
            lsSQL += "[table_id] ASC";
            lsSQL += ") WITH (PAD_INDEX = ON, FILLFACTOR = 90, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON)) ";
            lcDB.ExecuteCommand(lsSQL);

            lsSQL = "";
            lsSQL += "INSERT INTO [" + lsTableFileFilteredPackageTempName + "] ";
            lsSQL += "SELECT * FROM [ele_vieFile] ";
            lsSQL += "WHERE ";
            // Adds one OR term per package id, which leaves a trailing "OR ". The Substring cuts
            // it off, so ids X and Y give "[package_id]='X' OR [package_id]='Y' ".
            foreach (string lsSPId in lsPackageIds)
            {
                lsSQL += "[package_id]='" + lsSPId.Replace("'", "''") + "' OR ";
            }
            lsSQL = lsSQL.Substring(0, lsSQL.Length - 3);
            lcDB.ExecuteCommand(lsSQL);


            // Secondary indexes on the filtered copy; they change only query speed, not which rows
            // are found.
            lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsRandomKeyFile + "_packageid] ON [" + lsTableFileFilteredPackageTempName + "] (package_id) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
            lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsRandomKeyFile + "_scomponent] ON [" + lsTableFileFilteredPackageTempName + "] (sComponent) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
            lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsRandomKeyFile + "_iuninstalled] ON [" + lsTableFileFilteredPackageTempName + "] (iUninstalled) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
            lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsRandomKeyFile + "_sFileNameMD5] ON [" + lsTableFileFilteredPackageTempName + "] (sFileNameMD5) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
            lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsRandomKeyFile + "_iFileSize] ON [" + lsTableFileFilteredPackageTempName + "] (iFileSize) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
            lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsRandomKeyFile + "_sVersion] ON [" + lsTableFileFilteredPackageTempName + "] (sVersion) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
            lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsRandomKeyFile + "_sLanguage] ON [" + lsTableFileFilteredPackageTempName + "] (sLanguage) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");


            // temporary collision table for files
            lsSQL = "";
            lsSQL += "CREATE TABLE [" + lsTableCollisionTempFileName + "] ";
            lsSQL += "( ";
            lsSQL += "table_id uniqueidentifier NOT NULL, ";
            lsSQL += "package_id uniqueidentifier NOT NULL, ";
            lsSQL += "packageother_id uniqueidentifier NOT NULL, ";
            lsSQL += "sLocalRoot nvarchar(255) NULL, ";
            lsSQL += "sOtherRoot nvarchar(255) NULL, ";
            lsSQL += "sLocalPath nvarchar(2048) NULL, ";
            lsSQL += "sOtherPath nvarchar(2048) NULL, ";
            lsSQL += "sLocalFileName nvarchar(400) NULL, ";
            lsSQL += "iLocalFileSize bigint NULL, ";
            lsSQL += "sLocalVersion nvarchar(255) NULL, ";
            lsSQL += "iOtherFileSize bigint NULL, ";
            lsSQL += "sOtherVersion nvarchar(255) NULL, ";
            lsSQL += "sLocalForeignKey uniqueidentifier NULL, ";
            lsSQL += "sOtherForeignKey uniqueidentifier NULL, ";
            lsSQL += "sLocalComponent nvarchar(50) NULL, ";
            lsSQL += "sOtherComponent nvarchar(50) NULL, ";
            lsSQL += "iLocalUninstalled int NULL, ";
            lsSQL += "iOtherUninstalled int NULL, ";
            // Key-path and component-name columns start as 0 or '' from the INSERT, and the UPDATE
            // statements after it fill them in.
            lsSQL += "iLocalKeyPath int NULL, ";
            lsSQL += "iOtherKeyPath int NULL, ";
            lsSQL += "sLocalComponentName nvarchar(255) NULL, ";
            lsSQL += "sOtherComponentName nvarchar(255) NULL, ";
            lsSQL += "iLocalMSM int NULL, ";
            lsSQL += "iOtherMSM int NULL ";
            lsSQL += ") ";
            lcDB.ExecuteCommand(lsSQL);



            // fill in the table with the collision files
            lsSQL = "";
            lsSQL += "INSERT INTO [" + lsTableCollisionTempFileName + "] ";
            // Each local file is paired with every file in the other package that has the same
            // name and whose directory has the same root and path hash. GROUP BY table_id
            // collapses these pairs to one row per local file. Each MIN is taken separately, so
            // with several matches the other-side values may come from different matched files.
            lsSQL += "SELECT " +
                    "[" + lsTableFileFilteredPackageTempName + "].[table_id] [table_id], " +
                    " MIN(CONVERT(nchar(36),[" + lsTableFileFilteredPackageTempName + "].package_id)) [package_id], " +
                    " MIN(CONVERT(nchar(36),ele_viefile_other.package_id)) [packageother_id], " +
                    " MIN([ele_viedirectory_local].[sRoot]) [sLocalRoot], " +
                    " MIN([ele_viedirectory_other].[sRoot]) [sOtherRoot], " +
                    " MIN([ele_viedirectory_local].[sPath]) [sLocalPath], " +
                    " MIN([ele_viedirectory_other].[sPath]) [sOtherPath], " +
                    " MIN([" + lsTableFileFilteredPackageTempName + "].[sFileName]) [sLocalFileName], " +
                    " MIN([" + lsTableFileFilteredPackageTempName + "].[iFileSize]) [iLocalFileSize], " +
                    " MIN([" + lsTableFileFilteredPackageTempName + "].[sVersion]) [sLocalVersion], " +
                    " MIN([ele_viefile_other].[iFileSize]) [iOtherFileSize], " +
                    " MIN([ele_viefile_other].[sVersion]) [sOtherVersion], " +
                    " MIN(CONVERT(VARCHAR(255),[" + lsTableFileFilteredPackageTempName + "].[sForeignKey])) [sLocalForeignKey], " +
                    " MIN(CONVERT(VARCHAR(255),[ele_viefile_other].[sForeignKey])) [sOtherForeignKey], " +
                    " MIN([" + lsTableFileFilteredPackageTempName + "].[sComponent]) [sLocalComponent], " +
                    " MIN([ele_viefile_other].[sComponent]) [sOtherComponent], " +
                    " MIN([" + lsTableFileFilteredPackageTempName + "].[iUninstalled]) [iLocalUninstalled], " +
                    " MIN([ele_viefile_other].[iUninstalled]) [iOtherUninstalled], " +
                    " 0 [iLocalKeyPath], " +
                    " 0 [iOtherKeyPath], " +
                    " '' [sLocalComponentName], " +
                    " '' [sOtherComponentName], " +
                    " 0 [iLocalMSM], " +
                    " 0 [iOtherMSM] ";
            lsSQL += "FROM [" + lsTableFileFilteredPackageTempName + "] ";
            lsSQL += " WITH (NOLOCK) ";
            lsSQL += " JOIN [ele_viedirectory] [ele_viedirectory_local] ";
            lsSQL += "   ON [" + lsTableFileFilteredPackageTempName + "].[sDirectory] = [ele_viedirectory_local].[table_id] ";
            lsSQL += " JOIN [ele_vieFile] [ele_viefile_other] ";
            // COLLATE DATABASE_DEFAULT makes both sides compare under the current database's
            // collation, since the temp table's text columns take tempdb's collation.
            lsSQL += "   ON [" + lsTableFileFilteredPackageTempName + "].[sFileName]=[ele_viefile_other].[sFileName] COLLATE DATABASE_DEFAULT AND [ele_viefile_other].[package_id]='" + lsOtherPackageId.Replace("'", "''") + "' ";
            lsSQL += " JOIN [ele_viedirectory] [ele_viedirectory_other] ";
            lsSQL += "   ON [ele_viefile_other].[sDirectory] = [ele_viedirectory_other].[table_id] AND [ele_viedirectory_local].[sRoot]=[ele_viedirectory_other].[sRoot] COLLATE DATABASE_DEFAULT AND [ele_viedirectory_local].[sPathMD5]=[ele_viedirectory_other].[sPathMD5] COLLATE DATABASE_DEFAULT ";
            lsSQL += "WHERE ";
            // iOS rule: a pair collides when size or version differ and at least one side is
            // removed on uninstall. Sizes 100 and 120 with both iUninstalled at 0 are not kept. A
            // NULL version makes the version test unknown, so only a size difference can count.
            if (lbHandlePackageAsiOS)
            {
                lsSQL += "  (([" + lsTableFileFilteredPackageTempName + "].[iFileSize]<>[ele_viefile_other].[iFileSize] OR [" + lsTableFileFilteredPackageTempName + "].[sVersion]<>[ele_viefile_other].[sVersion] COLLATE DATABASE_DEFAULT) AND ([" + lsTableFileFilteredPackageTempName + "].[iUninstalled]<>0 OR [ele_viefile_other].[iUninstalled]<>0)) ";
            }
            else
            {
                // Non-iOS rule: (size or version differ and the components differ) OR (the
                // components differ and either side uninstalls). When disableversioncollision is
                // set, only the second clause remains. Both clauses need different components, so
                // files in the same component are never reported.
                lsSQL += "  (";
                if (!lbDisableVersionCollision)
                {
                    lsSQL += " (([" + lsTableFileFilteredPackageTempName + "].[iFileSize]<>[ele_viefile_other].[iFileSize] OR [" + lsTableFileFilteredPackageTempName + "].[sVersion]<>[ele_viefile_other].[sVersion] COLLATE DATABASE_DEFAULT) AND [" + lsTableFileFilteredPackageTempName + "].[sComponent]<>[ele_viefile_other].[sComponent] COLLATE DATABASE_DEFAULT ) ";
                    lsSQL += "   OR ";
                }
                lsSQL += " ([" + lsTableFileFilteredPackageTempName + "].[sComponent]<>[ele_viefile_other].[sComponent] COLLATE DATABASE_DEFAULT AND ([" + lsTableFileFilteredPackageTempName + "].[iUninstalled]<>0 OR [ele_viefile_other].[iUninstalled]<>0))) ";
            }
            lsSQL += "GROUP BY [" + lsTableFileFilteredPackageTempName + "].[table_id] ";
            lcDB.ExecuteCommand(lsSQL);



            // Index on table_id of the collision table; it affects speed only.
            lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_coltemptablefile" + lsRandomKeyFile + "_tableid] ON [" + lsTableCollisionTempFileName + "] (table_id) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");


            // iLocalKeyPath becomes 1 when the row's local foreign key names an ele_MSIFile entry
            // that is the KeyPath of component sLocalComponent in the local package. A null
            // foreign key leaves 0. The next statement does the same for the other side, using
            // packageother_id.
            lcDB.ExecuteCommand("UPDATE [" + lsTableCollisionTempFileName + "] SET iLocalKeyPath=1 WHERE (SELECT TOP(1) [ele_MSIFile].[sIDGuid] FROM [ele_MSIFile] JOIN [ele_MSIComponent] ON [ele_MSIComponent].[ComponentId]=[" + lsTableCollisionTempFileName + "].[sLocalComponent] COLLATE DATABASE_DEFAULT AND [ele_MSIComponent].[sIdentifier]=[" + lsTableCollisionTempFileName + "].[package_id] AND [ele_MSIComponent].[KeyPath]=[ele_MSIFile].[File] COLLATE DATABASE_DEFAULT  WHERE [ele_MSIFile].[sIDGuid]=[" + lsTableCollisionTempFileName + "].[sLocalForeignKey] AND [" + lsTableCollisionTempFileName + "].[sLocalForeignKey] IS NOT NULL) IS NOT NULL");
            lcDB.ExecuteCommand("UPDATE [" + lsTableCollisionTempFileName + "] SET iOtherKeyPath=1 WHERE (SELECT TOP(1) [ele_MSIFile].[sIDGuid] FROM [ele_MSIFile] JOIN [ele_MSIComponent] ON [ele_MSIComponent].[ComponentId]=[" + lsTableCollisionTempFileName + "].[sOtherComponent] COLLATE DATABASE_DEFAULT AND [ele_MSIComponent].[sIdentifier]=[" + lsTableCollisionTempFileName + "].[packageother_id] AND [ele_MSIComponent].[KeyPath]=[ele_MSIFile].[File] COLLATE DATABASE_DEFAULT WHERE [ele_MSIFile].[sIDGuid]=[" + lsTableCollisionTempFileName + "].[sOtherForeignKey] AND [" + lsTableCollisionTempFileName + "].[sOtherForeignKey] IS NOT NULL) IS NOT NULL");
            // Each component name is the first Component_ found in ele_MSIFile for that component
            // id. When nothing matches, the scalar subquery sets the column to NULL, which later
            // reads as "".
            lcDB.ExecuteCommand("UPDATE [" + lsTableCollisionTempFileName + "] SET sLocalComponentName=(SELECT TOP(1) [ele_MSIFile].[Component_] FROM [ele_MSIFile] JOIN [ele_MSIComponent] ON [ele_MSIComponent].[sIdentifier]=[ele_MSIFile].[sIdentifier] WHERE [ele_MSIComponent].[ComponentID]=[" + lsTableCollisionTempFileName + "].[sLocalComponent] COLLATE DATABASE_DEFAULT) ");
            lcDB.ExecuteCommand("UPDATE [" + lsTableCollisionTempFileName + "] SET sOtherComponentName=(SELECT TOP(1) [ele_MSIFile].[Component_] FROM [ele_MSIFile] JOIN [ele_MSIComponent] ON [ele_MSIComponent].[sIdentifier]=[ele_MSIFile].[sIdentifier] WHERE [ele_MSIComponent].[ComponentID]=[" + lsTableCollisionTempFileName + "].[sOtherComponent] COLLATE DATABASE_DEFAULT) ");



            // fetch the collisions
            DataTable lcPackageData = lcDB.GetDataTable("SELECT * FROM [" + lsTableCollisionTempFileName + "] ORDER BY [sLocalRoot], [sLocalPath], [sLocalFileName]", true);



            // remove temporary tables
            lcDB.ExecuteCommand("DROP TABLE [" + lsTableFileFilteredPackageTempName + "]");
            // Both temp tables are dropped once the collisions are in memory; everything after
            // this works only on DataTables.
            lcDB.ExecuteCommand("DROP TABLE [" + lsTableCollisionTempFileName + "]");

            // load other data
            DataTable lcResolveData = lcDB.GetDataTable("SELECT * FROM [ele_CodeResolvePath]", true);

            // Display helper columns, all strings. They are added before Clone so the returned
            // table's schema includes them.
            lcPackageData.Columns.Add("shelper_image", typeof(System.String));
            lcPackageData.Columns.Add("shelper_path", typeof(System.String));
            lcPackageData.Columns.Add("shelper_imagelocaluninstall", typeof(System.String));
            lcPackageData.Columns.Add("shelper_imageotheruninstall", typeof(System.String));
            lcPackageData.Columns.Add("shelper_imagelocalkeypath", typeof(System.String));
            lcPackageData.Columns.Add("shelper_imageotherkeypath", typeof(System.String));
            lcPackageData.Columns.Add("shelper_tooltiplocaluninstall", typeof(System.String));
            lcPackageData.Columns.Add("shelper_tooltipotheruninstall", typeof(System.String));
            lcPackageData.Columns.Add("shelper_colorfilesize", typeof(System.String));
            lcPackageData.Columns.Add("shelper_colorversion", typeof(System.String));
            lcPackageData.Columns.Add("shelper_colorcomponent", typeof(System.String));
            lcPackageData.Columns.Add("shelper_colorlocaluninstall", typeof(System.String));
            lcPackageData.Columns.Add("shelper_colorotheruninstall", typeof(System.String));

            // Clone copies the schema only; rows that are kept are copied into it at the end of
            // the loop.
            DataTable lcPackageReturnTable = lcPackageData.Clone();

            foreach (DataRow lcFileRow in lcPackageData.Rows)
            {
                // A row is kept unless an exclusion pattern matches; all helper values are
                // computed even for rows that are dropped.
                bool lbAddToTable = true;

                // resolve helper columns
                lcFileRow["shelper_image"] = lsWebImageRoot + lcString.GetImageForFileType(lcFileRow["sLocalFileName"].ToString());
                // The local root variable is resolved through ele_CodeResolvePath data for the
                // chosen OS template, then the local path is appended.
                lcFileRow["shelper_path"] = this.ResolveFileRootVariable(lcFileRow["sLocalRoot"].ToString(), lcResolveData, lsOSTemplateId) + lcFileRow["sLocalPath"].ToString();


                // REMOVE COLLISIONS THAT MATCH CUSTOM EXCLUDE OPTIONS ---
                foreach (DataRow lcCustomExcludeRow in lcCustomExcludeData.Rows)
                {
                    // Every '%' is stripped from the pattern and the remaining text must occur
                    // anywhere in the resolved path, so "%\Temp\%" excludes any path containing
                    // "\Temp\". The comparison is case-sensitive, empty patterns are skipped and
                    // the first hit ends the scan.
                    if (lcCustomExcludeRow["sPatternPath"].ToString() != "" && lcFileRow["shelper_path"].ToString().Contains(lcCustomExcludeRow["sPatternPath"].ToString().Replace("%", "")))
                    {
                        lbAddToTable = false;
                        break;
                    }
                }

                // An uninstall value of 0 means permanent with no highlight; any other value gets
                // the uninstall icon and a red border. The value is unboxed directly as int from
                // the temp table's int column.
                if ((int)lcFileRow["iLocalUninstalled"] == 0)
                {
                    lcFileRow["shelper_imagelocaluninstall"] = lsWebImageRoot + @"icon_permanent_16.png";
                    lcFileRow["shelper_tooltiplocaluninstall"] = "permanent";
                    lcFileRow["shelper_colorlocaluninstall"] = "";
                }
                else
                {
                    lcFileRow["shelper_imagelocaluninstall"] = lsWebImageRoot + @"icon_uninstall_16.png";
                    lcFileRow["shelper_tooltiplocaluninstall"] = "is removed during uninstall";
                    lcFileRow["shelper_colorlocaluninstall"] = @"border-width: 2px; border-color: #ff0000; border-style: solid;";
                }
                if ((int)lcFileRow["iOtherUninstalled"] == 0)
                {
                    lcFileRow["shelper_imageotheruninstall"] = lsWebImageRoot + @"icon_permanent_16.png";
                    lcFileRow["shelper_tooltipotheruninstall"] = "permanent";
                    lcFileRow["shelper_colorotheruninstall"] = "";
                }
                else
                {
                    lcFileRow["shelper_imageotheruninstall"] = lsWebImageRoot + @"icon_uninstall_16.png";
                    lcFileRow["shelper_tooltipotheruninstall"] = "is uninstalled during removal";
                    lcFileRow["shelper_colorotheruninstall"] = @"border-width: 2px; border-color: #ff0000; border-style: solid;";
                }

                // Sizes and versions are compared as strings, so two NULLs count as equal, while
                // any difference gets a red border.
                if (lcFileRow["iLocalFileSize"].ToString() != lcFileRow["iOtherFileSize"].ToString())
                {
                    lcFileRow["shelper_colorfilesize"] = @"border-width: 2px; border-color: #ff0000; border-style: solid;";
                }
                else
                {
                    lcFileRow["shelper_colorfilesize"] = "";
                }
                if (lcFileRow["sLocalVersion"].ToString() != lcFileRow["sOtherVersion"].ToString())
                {
                    lcFileRow["shelper_colorversion"] = @"border-width: 2px; border-color: #ff0000; border-style: solid;";
                }
                else
                {
                    lcFileRow["shelper_colorversion"] = "";
                }
                // A component difference gets a red border for MSI handling, and the cell is
                // hidden when the other package's type is not MSI.
                if (lcFileRow["sLocalComponent"].ToString() != lcFileRow["sOtherComponent"].ToString())
                {
                    if (!lbHandlePackageAsMSI)
                    {
                        lcFileRow["shelper_colorcomponent"] = @"visibility: hidden;";
                    }
                    else
                    {
                        lcFileRow["shelper_colorcomponent"] = @"border-width: 2px; border-color: #ff0000; border-style: solid;";
                    }
                }
                else
                {
                    lcFileRow["shelper_colorcomponent"] = "";
                }

                // For iOS the other side's uninstall cell is always hidden, overriding the style
                // set above.
                if (lbHandlePackageAsiOS)
                {
                    lcFileRow["shelper_colorotheruninstall"] = @"visibility: hidden;";
                }


                // A key-path icon when the UPDATE set the flag, otherwise a transparent
                // placeholder of the same role.
                if (lcFileRow["iLocalKeyPath"].ToString() == "1")
                {
                    lcFileRow["shelper_imagelocalkeypath"] = lsWebImageRoot + @"icon_keypath_16.png";
                }
                else
                {
                    lcFileRow["shelper_imagelocalkeypath"] = lsWebImageRoot + @"transparent.png";
                }
                if (lcFileRow["iOtherKeyPath"].ToString() == "1")
                {
                    lcFileRow["shelper_imageotherkeypath"] = lsWebImageRoot + @"icon_keypath_16.png";
                }
                else
                {
                    lcFileRow["shelper_imageotherkeypath"] = lsWebImageRoot + @"transparent.png";
                }

                try
                {
                    // Merge-module marker: a name longer than 37 characters with '.' at index
                    // Length-37, that is a dot followed by exactly 36 characters, replaces the
                    // key-path image. A 50-character name is checked at index 13. The empty catch
                    // leaves the image chosen above if the test fails.
                    if (lcFileRow["sLocalComponentName"].ToString().Length > 37 && lcFileRow["sLocalComponentName"].ToString().Substring(lcFileRow["sLocalComponentName"].ToString().Length - 37, 1) == ".")
                    {
                        lcFileRow["shelper_imagelocalkeypath"] =  lsWebImageRoot + @"mergemodule_16.png";
                    }
                } catch
                {
                }
                try
                {
                    // Same merge-module test for the other side's component name and key-path
                    // image.
                    if (lcFileRow["sOtherComponentName"].ToString().Length > 37 && lcFileRow["sOtherComponentName"].ToString().Substring(lcFileRow["sOtherComponentName"].ToString().Length - 37, 1) == ".")
                    {
                        lcFileRow["shelper_imageotherkeypath"] =  lsWebImageRoot + @"mergemodule_16.png";
                    }
                } catch
                {
                }

                // Kept rows are copied value by value, by column name, into the schema-only clone,
                // so the returned table does not share rows with lcPackageData.
                if (lbAddToTable)
                {
                    DataRow lcNewRow = lcPackageReturnTable.NewRow();
                    foreach (DataColumn lcCurCol in lcPackageReturnTable.Columns)
                    {
                        lcNewRow[lcCurCol.ColumnName] = lcFileRow[lcCurCol.ColumnName];
                    }
                    lcPackageReturnTable.Rows.Add(lcNewRow);
                }
            }

            lcResolveData = null;
            lcString = null;

            // When nothing collides, or every row is excluded, an empty table with the full schema
            // is returned.
            return lcPackageReturnTable;
        }


    }
}
