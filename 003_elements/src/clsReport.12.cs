/*
 * Builds a display table of the file, registry or custom-action entries of one package, or of a
 * bundle of packages, that a client's code exclusion rules flag. GetExclusionList loads the source
 * rows for the chosen resource and keeps those matched by forbidden rules. For custom actions it
 * instead tests every action against the rules by action name. It then applies the non-forbidden
 * rules, which strike rows through, clear their issue mark or drop them. GetCodeExclusionListSQL
 * supplies each package's active rules, weighing disable flags set at general and at origin level.
 * The Resolve helpers turn root placeholders into readable paths and registry keys for the helper
 * columns.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;

namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// Returns a sorted copy of the flagged rows with a Resource column added. lsPackageId may
        /// be one id or a semicolon-separated list. lsResource picks the branch: "file", "registry"
        /// or "customaction". Any other value returns an empty DataTable with no columns.
        /// lbShowHidden keeps rows matched by hiding rules and only strikes them through.
        /// litreatunknownactionsasissue only affects custom actions. The connection is opened here
        /// and closed before the sort step, with the isolation level lowered in between.
        /// </summary>
        public DataTable GetExclusionList(string lsPackageId, string lsClientID, clsDB lcDB, string lsResource, string lsWebImageRoot, bool lbShowHidden, int litreatunknownactionsasissue)
        {
            // Instance for helpers
            clsString lcString = new clsString();

            // Result table
            DataTable loExclusionResult = null;

            // Additional load of relevant package ids (bundle)
            DataTable loPackageTable;
            // Holds a DataTable.Select filter expression built from one forbidden rule; it uses
            // ADO.NET expression syntax, not T-SQL.
            string lsexclusName;

            // SQL
            lcDB.Connected = true;
            // The client's general settings; each file row passes them to GetActualOSTemplateID to
            // choose the OS template used for path resolution. Apostrophes in the id are doubled
            // so the literal stays intact.
            DataTable loGeneral = lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientID.Replace("'", "''") + "'", true);
            string lsSQL;

            // Performance tweak
            lcDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // The bundle lookup runs on a clone of the database object. An explicit semicolon list
            // replaces the lookup result; for example, "A;B" yields {"A","B"}.
            string[] lsPackageIDs = GetPackageIDsFromPackageID(lsPackageId, lcDB.Clone()); // update 2019
            if (lsPackageId.Contains(";")) { lsPackageIDs = lsPackageId.Split(Convert.ToChar(";")); } // update 2019

            // Resource filter
            switch (lsResource)
            {
                // Files go through a physical table so the rows can be indexed and enriched
                // server-side before one read into memory.
                case "file":
                    // A GUID in hex form plus the current date gives every call its own table
                    // name, so concurrent calls do not collide; an example shape is tmp_<32 hex
                    // digits>_yyyyMMdd.
                    string lsTempTableNameFile = "tmp_" + Guid.NewGuid().ToString().Replace("-", "") + "_" + DateTime.Now.ToString("yyyyMMdd");
                    // A second GUID names the primary key and suffixes every index name below,
                    // because these names must be unique in the database.
                    string lsConstraintName = Guid.NewGuid().ToString().Replace("-", "");
                    lsSQL = "";
                    lsSQL = lsSQL + "CREATE TABLE [" + lsTempTableNameFile + "] ";
                    lsSQL = lsSQL + "( ";
                    lsSQL = lsSQL + "[table_id] [uniqueidentifier] NOT NULL,";
                    lsSQL = lsSQL + "[package_id] uniqueidentifier NOT NULL, ";
                    lsSQL = lsSQL + "[sForeignTable] [nvarchar](255) NULL,";
                    lsSQL = lsSQL + "[sForeignKey] [uniqueidentifier] NULL,";
                    lsSQL = lsSQL + "[sFileName] [nvarchar](400) NOT NULL,";
                    lsSQL = lsSQL + "[sFileNameMD5] [nvarchar](36) NULL,";
                    lsSQL = lsSQL + "[sDirectory] [uniqueidentifier] NULL,";
                    lsSQL = lsSQL + "[iFileSize] [bigint] NOT NULL,";
                    lsSQL = lsSQL + "[sVersion] [nvarchar](255) NULL,";
                    lsSQL = lsSQL + "[sLanguage] [nvarchar](512) NULL,";
                    lsSQL = lsSQL + "[sComponent] [nvarchar](50) NULL,";
                    lsSQL = lsSQL + "[iInstalled] [int] NOT NULL,";
                    lsSQL = lsSQL + "[iUninstalled] [int] NOT NULL,";
                    // The clustered key is table_id with IGNORE_DUP_KEY OFF, so two source rows
                    // with the same table_id would make the insert fail.
                    lsSQL = lsSQL + "CONSTRAINT [PK_" + lsConstraintName + "] PRIMARY KEY CLUSTERED ";
                    lsSQL = lsSQL + "(";
                    lsSQL = lsSQL + "[table_id] ASC";
                    lsSQL = lsSQL + ") WITH (PAD_INDEX = ON, FILLFACTOR = 90, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON)) ";
                    lcDB.ExecuteCommand(lsSQL);
                    lsSQL = "";
                    // INSERT without a column list maps ele_vieFile columns by position, so that
                    // view must expose exactly these thirteen columns in this order.
                    lsSQL = lsSQL + "INSERT INTO [" + lsTempTableNameFile + "] ";
                    lsSQL = lsSQL + "SELECT * FROM [ele_vieFile] ";
                    lsSQL = lsSQL + "WHERE ";
                    foreach (string lsPkgId in lsPackageIDs) // update 2019
                    {
                        // Each id adds an OR branch. For ids A and B the text reads "WHERE
                        // [package_id]='A' OR [package_id]='B' OR ", and the next step cuts the
                        // last three characters.
                        lsSQL = lsSQL + "[package_id]='" + lsPkgId.Replace("'", "''") + "' OR ";
                    }
                    lsSQL = lsSQL.Substring(0, lsSQL.Length - 3);
                    lcDB.ExecuteCommand(lsSQL); // insert data to temp table && arrange indices //

                    // Indexes are built after the bulk insert, on the columns the later updates
                    // and joins touch.
                    lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsConstraintName + "_packageid] ON [" + lsTempTableNameFile + "] (package_id) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                    lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsConstraintName + "_scomponent] ON [" + lsTempTableNameFile + "] (sComponent) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                    lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsConstraintName + "_iuninstalled] ON [" + lsTempTableNameFile + "] (iUninstalled) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                    lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsConstraintName + "_sFileNameMD5] ON [" + lsTempTableNameFile + "] (sFileNameMD5) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                    lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsConstraintName + "_iFileSize] ON [" + lsTempTableNameFile + "] (iFileSize) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                    lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsConstraintName + "_sVersion] ON [" + lsTempTableNameFile + "] (sVersion) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                    lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsConstraintName + "_sLanguage] ON [" + lsTempTableNameFile + "] (sLanguage) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");


                    // Code Exclusion list and source data
                    loPackageTable = GetCodeExclusionListSQL(lsPackageId, lsClientID, lcDB, "file");
                    // client_id is added after the insert because ele_vieFile does not supply it.
                    // Each row takes the first ele_SyncElements match on its package id, or NULL
                    // when there is none.
                    lcDB.ExecuteCommand("ALTER TABLE [" + lsTempTableNameFile + "] ADD [client_id] uniqueidentifier NULL");
                    lcDB.ExecuteCommand("UPDATE [" + lsTempTableNameFile + "] SET [client_id]=(SELECT TOP(1) [client_id] FROM [ele_SyncElements] WHERE [ele_SyncElements].[sIdentifier]=[" + lsTempTableNameFile + "].[package_id])");
                    lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsConstraintName + "_clientid] ON [" + lsTempTableNameFile + "] (client_id) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");
                    // Root, path and architecture come from the file's directory row. Files whose
                    // sDirectory has no ele_vieDirectory match keep NULLs, which later read as
                    // empty strings.
                    lcDB.ExecuteCommand("ALTER TABLE [" + lsTempTableNameFile + "] ADD [sRoot] nvarchar(255) NULL");
                    lcDB.ExecuteCommand("ALTER TABLE [" + lsTempTableNameFile + "] ADD [sPath] nvarchar(2048) NULL");
                    lcDB.ExecuteCommand("ALTER TABLE [" + lsTempTableNameFile + "] ADD [architecture_id] uniqueidentifier NULL");
                    lcDB.ExecuteCommand("UPDATE [" + lsTempTableNameFile + "] SET [" + lsTempTableNameFile + "].[sRoot]=[ele_vieDirectory].[sRoot], [" + lsTempTableNameFile + "].[sPath]=[ele_vieDirectory].[sPath], [" + lsTempTableNameFile + "].[architecture_id]=[ele_vieDirectory].[architecture_id] FROM [ele_vieDirectory] WHERE [ele_vieDirectory].[table_id]=[" + lsTempTableNameFile + "].[sDirectory]");
                    lcDB.ExecuteCommand("CREATE NONCLUSTERED INDEX [index_0_packagefile" + lsConstraintName + "_architectureid] ON [" + lsTempTableNameFile + "] (architecture_id) WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON)");

                    // The whole enriched table is read into memory before the drop, so everything
                    // after this point works on loSourceData only.
                    DataTable loSourceData = lcDB.GetDataTable("SELECT * FROM [" + lsTempTableNameFile + "]", true);
                    lcDB.ExecuteCommand("DROP TABLE [" + lsTempTableNameFile + "]");

                    // Exclusion list
                    loExclusionResult = new DataTable();
                    // The output schema for files; table_id is typed Guid so the duplicate test by
                    // table_id compares ids, and the shelper_* columns carry display values.
                    loExclusionResult.Columns.Add("table_id", typeof(Guid));
                    loExclusionResult.Columns.Add("client_id", typeof(string));
                    loExclusionResult.Columns.Add("package_id", typeof(string));
                    loExclusionResult.Columns.Add("architecture_id", typeof(string));
                    loExclusionResult.Columns.Add("sRoot", typeof(string));
                    loExclusionResult.Columns.Add("sPath", typeof(string));
                    loExclusionResult.Columns.Add("sFileName", typeof(string));
                    loExclusionResult.Columns.Add("iFileSize", typeof(int));
                    loExclusionResult.Columns.Add("sVersion", typeof(string));
                    loExclusionResult.Columns.Add("shelper_path", typeof(string));
                    loExclusionResult.Columns.Add("shelper_image", typeof(string));
                    loExclusionResult.Columns.Add("shelper_textstyle", typeof(string));
                    loExclusionResult.Columns.Add("shelper_text", typeof(string));
                    loExclusionResult.Columns.Add("shelper_attr0", typeof(string));
                    loExclusionResult.Columns.Add("shelper_attr1", typeof(string));
                    loExclusionResult.Columns.Add("iHidden", typeof(int));
                    loExclusionResult.Columns.Add("iIssue", typeof(int));

                    // Forbidden content filter
                    DataTable CodeResolvePath = lcDB.GetDataTable("SELECT * FROM [ele_CodeResolvePath]", true);
                    // Each forbidden rule becomes an AND of LIKE tests on its non-empty patterns.
                    // For example, path "%temp%" with name "%.log" gives "[sPath] LIKE '%temp%'
                    // AND [sFileName] LIKE '%.log' ". GetCodeExclusionListSQL only returns rules
                    // with at least one non-empty pattern, so the leading "AND " is always present
                    // to strip.
                    foreach (DataRow dr in loPackageTable.Select("iIsForbidden=1"))
                    {
                        lsexclusName = "";
                        if (dr["sPatternRoot"].ToString() != "") { lsexclusName = lsexclusName + "AND [sRoot] LIKE '" + dr["sPatternRoot"].ToString() + "' "; }
                        if (dr["sPatternPath"].ToString() != "") { lsexclusName = lsexclusName + "AND [sPath] LIKE '" + dr["sPatternPath"].ToString() + "' "; }
                        if (dr["sPatternName"].ToString() != "") { lsexclusName = lsexclusName + "AND [sFileName] LIKE '" + dr["sPatternName"].ToString() + "' "; }
                        lsexclusName = lsexclusName.Substring(4);

                        DataRow[] loTemp = null;
                        try
                        {
                            // DataTable LIKE accepts wildcards only at the start or end of a
                            // pattern. A rule whose expression cannot be parsed throws here, and
                            // the catch leaves loTemp null so that rule adds nothing.
                            loTemp = loSourceData.Select(lsexclusName);
                        }
                        catch (Exception)
                        {
                        }
                        if (loTemp != null)
                        {
                            foreach (DataRow dreditrow in loTemp)
                            {
                                DataRow drnextrow = loExclusionResult.NewRow();
                                foreach (DataColumn dc in loExclusionResult.Columns)
                                {
                                    // Only columns present in both tables are copied. A value that
                                    // cannot be stored is swallowed per cell, leaving that cell
                                    // DBNull.
                                    if (drnextrow.Table.Columns.Contains(dc.ColumnName.ToString()) && dreditrow.Table.Columns.Contains(dc.ColumnName.ToString()))
                                    {
                                        try
                                        {
                                            drnextrow[dc.ColumnName] = dreditrow[dc.ColumnName];
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                                // A file matched by several forbidden rules is added once, on its
                                // first match by table_id.
                                if (loExclusionResult.Select("table_id='" + drnextrow["table_id"].ToString() + "'").Length == 0) { loExclusionResult.Rows.Add(drnextrow); }
                            }
                            loExclusionResult.AcceptChanges();
                        }

                        // Rows
                        foreach (DataRow drnextrow in loExclusionResult.Select("", ""))
                        {
                            // This pass recomputes helper columns for every row collected so far,
                            // not just the new ones. The path is the resolved root plus sPath;
                            // with no resolve row for root "X" it becomes "[X]\" followed by
                            // sPath.
                            drnextrow["shelper_path"] = ResolveFileRootVariable(drnextrow["sRoot"].ToString(), CodeResolvePath, GetActualOSTemplateID(loGeneral, drnextrow["client_id"].ToString(), drnextrow["architecture_id"].ToString())) + drnextrow["sPath"].ToString();
                            drnextrow["shelper_image"] = lsWebImageRoot + lcString.GetImageForFileType(drnextrow["sFileName"].ToString());
                            drnextrow["shelper_text"] = drnextrow["shelper_path"].ToString() + drnextrow["sFileName"].ToString();
                            drnextrow["shelper_textstyle"] = "";
                            // Every collected row starts visible and flagged as an issue; the
                            // hidden-rule pass below may clear the flag.
                            drnextrow["iHidden"] = 0;
                            drnextrow["iIssue"] = 1;
                            drnextrow["shelper_attr0"] = drnextrow["iFileSize"].ToString();
                            drnextrow["shelper_attr1"] = drnextrow["sVersion"].ToString();
                        }
                    }

                    // Hidden content filter
                    bool lbDone;
                    // Deleting a row invalidates the foreach over Rows, so each deletion breaks
                    // out and the scan restarts from the first row. The loop ends after a full
                    // pass that deletes nothing.
                    do
                    {
                        lbDone = true;
                        foreach (DataRow dr in loExclusionResult.Rows)
                        {
                            // Rules are fetched per row for that row's package, because
                            // package-specific rules differ between bundle members. This costs at
                            // least one query per row per pass.
                            loPackageTable = GetCodeExclusionListSQL(dr["package_id"].ToString(), lsClientID, lcDB, "file");
                            foreach (DataRow dr1 in loPackageTable.Select("[iIsForbidden]=0"))
                            {
                                // The table_id condition narrows the Select to the current row.
                                // For example, "[table_id]='g' AND [sFileName] LIKE '%.tmp' " is
                                // non-empty only if row g matches the rule.
                                lsSQL = "[table_id]='" + dr["table_id"].ToString() + "' ";
                                if (dr1["sPatternRoot"].ToString() != "") { lsSQL = lsSQL + "AND [sRoot] LIKE '" + dr1["sPatternRoot"].ToString() + "' "; }
                                if (dr1["sPatternPath"].ToString() != "") { lsSQL = lsSQL + "AND [sPath] LIKE '" + dr1["sPatternPath"].ToString() + "' "; }
                                if (dr1["sPatternName"].ToString() != "") { lsSQL = lsSQL + "AND [sFileName] LIKE '" + dr1["sPatternName"].ToString() + "' "; }
                                if (loExclusionResult.Select(lsSQL).Length != 0)
                                {
                                    dr["shelper_textstyle"] = "";
                                    if (!lbShowHidden)
                                    {
                                        // A matching rule without a package is global. When hidden
                                        // rows are not shown, such a match removes the row
                                        // outright; package rules only strike it through with
                                        // iIssue 0.
                                        if (dr1["package_id"].ToString() == "") // deleted global exclusion rule detection and update
                                        {
                                            dr.Delete();
                                            loExclusionResult.AcceptChanges();
                                            lbDone = false;
                                            break;
                                        }
                                        dr["shelper_textstyle"] = "text-decoration: line-through;";
                                        dr["iIssue"] = 0;
                                    }
                                    else
                                    {
                                        dr["shelper_textstyle"] = "text-decoration: line-through;";
                                        dr["iIssue"] = 0;
                                    }
                                }
                            }
                            // Propagates the deletion break out of the row loop so that the
                            // do-while rescans a collection without the deleted row.
                            if (!lbDone) { break; }
                        }
                    } while (!lbDone);

                    break;
                // Registry rows are queried directly with client and architecture joined in. The
                // forbidden rules come from the first package id only.
                case "registry":
                    // Source data
                    DataTable loPackageTableReg = GetCodeExclusionListSQL(lsPackageIDs[0], lsClientID, lcDB, "registry");
                    lsSQL = "";
                    // TOP(1000) caps the combined result across all package ids, not each package.
                    lsSQL = lsSQL + "SELECT TOP(1000) [ele_vieRegistry].*, [ele_SyncElements].[client_id], [ele_SyncElements].[architecture_id] ";
                    lsSQL = lsSQL + "FROM [ele_vieRegistry] ";
                    // The inner join drops registry rows whose package has no ele_SyncElements
                    // row. Several sync rows per identifier would repeat a registry row, and the
                    // table_id check below collapses such repeats.
                    lsSQL = lsSQL + "JOIN [ele_SyncElements] ON [ele_SyncElements].[sIdentifier]=[ele_vieRegistry].[package_id] ";
                    lsSQL = lsSQL + "WHERE (";
                    foreach (string lsPkgId in lsPackageIDs) // update 2019
                    {
                        lsSQL = lsSQL + "[ele_vieRegistry].[package_id]='" + lsPkgId.Replace("'", "''") + "' OR ";
                    }
                    lsSQL = lsSQL.Substring(0, lsSQL.Length - 3);
                    lsSQL = lsSQL + ") ";
                    DataTable loSourceDataReg = lcDB.GetDataTable(lsSQL, true);

                    // Exclusion list
                    loExclusionResult = new DataTable();
                    loExclusionResult.Columns.Add("table_id", typeof(Guid));
                    loExclusionResult.Columns.Add("client_id", typeof(string));
                    loExclusionResult.Columns.Add("package_id", typeof(string));
                    loExclusionResult.Columns.Add("architecture_id", typeof(string));
                    loExclusionResult.Columns.Add("sRoot", typeof(string));
                    loExclusionResult.Columns.Add("sKey", typeof(string));
                    loExclusionResult.Columns.Add("sName", typeof(string));
                    loExclusionResult.Columns.Add("sValue", typeof(string));
                    loExclusionResult.Columns.Add("sRegistryType", typeof(string));
                    loExclusionResult.Columns.Add("shelper_key", typeof(string));
                    loExclusionResult.Columns.Add("shelper_image", typeof(string));
                    loExclusionResult.Columns.Add("shelper_textstyle", typeof(string));
                    loExclusionResult.Columns.Add("shelper_text", typeof(string));
                    loExclusionResult.Columns.Add("shelper_attr0", typeof(string));
                    loExclusionResult.Columns.Add("shelper_attr1", typeof(string));
                    // Marks rows for removal so the hidden pass can flag them without altering the
                    // row collection it is scanning.
                    loExclusionResult.Columns.Add("ihelper_deleted", typeof(int));
                    loExclusionResult.Columns.Add("iHidden", typeof(int));
                    loExclusionResult.Columns.Add("iIssue", typeof(int));

                    // A pattern part containing % is tested with LIKE, otherwise with plain
                    // equality. For example, name "Version" becomes "[sName] = 'Version'" while
                    // "Ver%" becomes "[sName] LIKE 'Ver%'".
                    foreach (DataRow dr in loPackageTableReg.Select("iIsForbidden=1"))
                    {
                        lsexclusName = "";
                        if (dr["sPatternRoot"].ToString() != "")
                        {
                            if (dr["sPatternRoot"].ToString().Contains("%"))
                                lsexclusName = lsexclusName + "AND [sRoot] LIKE '" + dr["sPatternRoot"].ToString() + "' ";
                            else
                                lsexclusName = lsexclusName + "AND [sRoot] = '" + dr["sPatternRoot"].ToString() + "' ";
                        }

                        if (dr["sPatternPath"].ToString() != "")
                        {
                            if (dr["sPatternPath"].ToString().Contains("%"))
                                lsexclusName = lsexclusName + "AND [sKey] LIKE '" + dr["sPatternPath"].ToString() + "' ";
                            else
                                lsexclusName = lsexclusName + "AND [sKey] = '" + dr["sPatternPath"].ToString() + "' ";
                        }

                        if (dr["sPatternName"].ToString() != "")
                        {
                            if (dr["sPatternName"].ToString().Contains("%"))
                                lsexclusName = lsexclusName + "AND [sName] LIKE '" + dr["sPatternName"].ToString() + "' ";
                            else
                                lsexclusName = lsexclusName + "AND [sName] = '" + dr["sPatternName"].ToString() + "' ";
                        }
                        lsexclusName = lsexclusName.Substring(4);

                        DataRow[] loTemp = null;
                        try
                        {
                            // As with files, a filter that fails to parse is swallowed and the
                            // rule contributes no rows.
                            loTemp = loSourceDataReg.Select(lsexclusName);
                        }
                        catch (Exception)
                        {

                        }

                        if (loTemp != null)
                        {
                            foreach (DataRow dreditrow in loTemp)
                            {
                                DataRow drnextrow = loExclusionResult.NewRow();
                                foreach (DataColumn dc in loExclusionResult.Columns)
                                {
                                    try
                                    {
                                        // Copies only the columns the registry query returns;
                                        // columns without a source, such as the helpers, stay
                                        // DBNull until the pass below.
                                        if (dreditrow.Table.Columns.Contains(dc.ColumnName)) drnextrow[dc.ColumnName] = dreditrow[dc.ColumnName];
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                // A registry row matched by several forbidden rules is added only
                                // once, keyed by table_id.
                                if (loExclusionResult.Select("table_id='" + drnextrow["table_id"].ToString() + "'").Length == 0) { loExclusionResult.Rows.Add(drnextrow); }
                            }
                            loExclusionResult.AcceptChanges();
                        }

                        // Rows
                        foreach (DataRow drnextrow in loExclusionResult.Select("", ""))
                        {
                            // Root "MHKLM64" with sKey "Software\A" and sName "B" gives key
                            // "HKLM\Software\A" and text "HKLM\Software\A\B".
                            drnextrow["shelper_key"] = ResolveRegistryRootVariable(drnextrow["sRoot"].ToString(), drnextrow["architecture_id"].ToString()) + drnextrow["sKey"].ToString();
                            drnextrow["shelper_image"] = lsWebImageRoot + lcString.GetImageForRegistryType(drnextrow["sRegistryType"].ToString());
                            drnextrow["shelper_text"] = drnextrow["shelper_key"].ToString() + "\\" + drnextrow["sName"].ToString();
                            drnextrow["shelper_attr0"] = drnextrow["sValue"].ToString();
                            drnextrow["shelper_attr1"] = "";
                            // The string "0" is converted by the DataRow into the int column.
                            drnextrow["ihelper_deleted"] = "0";
                            drnextrow["shelper_textstyle"] = "";
                            drnextrow["iHidden"] = 0;
                            drnextrow["iIssue"] = 1;
                        }
                    }

                    // Hidden content filter
                    bool lbDone2;
                    // Iterates a Select snapshot, so setting cells is safe. A global match marks
                    // the row deleted and ends that row's rule loop. Marked rows are excluded from
                    // later passes, and passes repeat until one marks no row.
                    do
                    {
                        lbDone2 = true;
                        foreach (DataRow dr in loExclusionResult.Select("ihelper_deleted<>1"))
                        {
                            // Unlike the forbidden step, hiding rules come from each row's own
                            // package.
                            loPackageTable = GetCodeExclusionListSQL(dr["package_id"].ToString(), lsClientID, lcDB, "registry");
                            foreach (DataRow dr1 in loPackageTable.Select("[iIsForbidden]=0"))
                            {
                                lsSQL = "[table_id]='" + dr["table_id"].ToString() + "' ";
                                if (dr1["sPatternRoot"].ToString() != "") { lsSQL = lsSQL + "AND [sRoot] LIKE '" + dr1["sPatternRoot"].ToString() + "' "; }
                                // Hiding rules always use LIKE, unlike the exact-or-LIKE choice
                                // made for forbidden rules above.
                                if (dr1["sPatternPath"].ToString() != "") { lsSQL = lsSQL + "AND [sKey] LIKE '" + dr1["sPatternPath"].ToString() + "' "; }
                                if (dr1["sPatternName"].ToString() != "") { lsSQL = lsSQL + "AND [sName] LIKE '" + dr1["sPatternName"].ToString() + "' "; }
                                if (loExclusionResult.Select(lsSQL).Length != 0)
                                {
                                    dr["shelper_textstyle"] = "";
                                    if (!lbShowHidden)
                                    {
                                        if (dr1["package_id"].ToString() == "") // deleted global exclusion rule detection and update
                                        {
                                            dr["ihelper_deleted"] = "1";
                                            lbDone2 = false;
                                            break;
                                        }
                                        dr["shelper_textstyle"] = "text-decoration: line-through;";
                                        dr["iIssue"] = 0;
                                    }
                                    else
                                    {
                                        dr["shelper_textstyle"] = "text-decoration: line-through;";
                                        dr["iIssue"] = 0;
                                    }
                                }
                            }
                        }
                    } while (!lbDone2);

                    // delete helper data
                    do
                    {
                        lbDone2 = true;
                        foreach (DataRow dr in loExclusionResult.Rows)
                        {
                            if (dr["ihelper_deleted"].ToString() == "1")
                            {
                                dr.Delete();
                                loExclusionResult.AcceptChanges();
                                lbDone2 = false;
                                break;
                            }
                        }
                    } while (!lbDone2);

                    break;
                // Custom actions are read with sIDGuid exposed as table_id and sorted by Action;
                // matching is by action name, not by the forbidden-pattern collection used above.
                case "customaction":
                    // Source data
                    loPackageTable = new DataTable();
                    lsSQL = "SELECT TOP (1000) [ele_MSICustomAction].[sIDGuid] [table_id], [ele_MSICustomAction].* FROM [ele_MSICustomAction] WHERE (";
                    foreach (string str in lsPackageIDs) // update 2019
                    {
                        lsSQL = lsSQL + "[ele_MSICustomAction].[sIdentifier]='" + str.Replace("'", "''") + "' OR ";
                    }
                    lsSQL = lsSQL.Substring(0, lsSQL.Length - 3);
                    lsSQL = lsSQL + ") ";
                    // Since 51 contains every bit of 35, this keeps a row unless all bits of 51
                    // are set. For example, Type 35 is kept and Type 51 is dropped.
                    lsSQL = lsSQL + "AND (([Type] & 35)<>35 OR ([Type] & 51)<>51) "; // file commit, dll commit
                    lsSQL = lsSQL + "ORDER BY [Action] ";
                    DataTable laActions = lcDB.GetDataTable(lsSQL, true);
                    // Helper columns are appended to the fetched table itself; iHidden and iIssue
                    // stay DBNull until the loop below.
                    laActions.Columns.Add("shelper_image", typeof(string));
                    laActions.Columns.Add("shelper_textstyle", typeof(string));
                    laActions.Columns.Add("shelper_text", typeof(string));
                    laActions.Columns.Add("shelper_attr0", typeof(string));
                    laActions.Columns.Add("shelper_attr1", typeof(string));
                    laActions.Columns.Add("iHidden", typeof(int));
                    laActions.Columns.Add("iIssue", typeof(int));
                    foreach (DataRow dr in laActions.Rows)
                    {
                        // The cast requires Type to arrive as a boxed int; any other stored type
                        // throws here.
                        dr["shelper_image"] = lsWebImageRoot + lcString.GetImageForCustomAction((int)dr["Type"]);
                        dr["shelper_textstyle"] = "";
                        dr["shelper_text"] = dr["action"].ToString();
                        dr["shelper_attr0"] = dr["source"].ToString();
                        dr["shelper_attr1"] = dr["target"].ToString();
                    }

                    if (loExclusionResult == null)
                    {
                        // The action table, with its helper columns filled, becomes the working
                        // result.
                        loExclusionResult = laActions.Copy();
                    }
                    else
                    {
                        loExclusionResult.Merge(laActions);
                    }

                    // Each restart follows one deletion, so the counter stops the loop after 1000
                    // passes even if rows are still being removed.
                    int lnOuterLoopBreaker = 0;
                    bool lbFoundSomething;
                    do
                    {
                        lnOuterLoopBreaker += 1;
                        if (lnOuterLoopBreaker > 1000) { break; }
                        lbFoundSomething = true;
                        int lnCounter = 0;
                        string lsLastIdentifier = "";
                        // Sorting by sIdentifier lets lsLastIdentifier reuse one package's rule
                        // table across consecutive rows. The cache is reset each pass, so the
                        // first row always fetches.
                        foreach (DataRow dr in loExclusionResult.Select("", "sIdentifier ASC"))
                        {
                            lnCounter += 1;
                            dr["iHidden"] = 0;
                            // In mode 1 every action is an issue unless a non-forbidden rule names
                            // it exactly in sPatternPath. In any other mode, only actions that no
                            // forbidden rule names are touched. Either way a touched action is
                            // deleted when hidden rows are not shown, or struck through with
                            // iIssue 0.
                            if (litreatunknownactionsasissue == 1)
                            {
                                dr["iIssue"] = 1;
                                if (lsLastIdentifier != dr["sIdentifier"].ToString()) { loPackageTable = GetCodeExclusionListSQL(dr["sIdentifier"].ToString(), lsClientID, lcDB, "customaction"); }
                                lsLastIdentifier = dr["sIdentifier"].ToString(); // speed opt.
                                // Matching is exact equality of the rule's sPatternPath with the
                                // action name; wildcards in the pattern are not expanded here.
                                if (loPackageTable.Select("[sPatternPath]='" + dr["Action"].ToString() + "' AND [iIsForbidden]=0").Length != 0)
                                {
                                    dr["shelper_textstyle"] = "";
                                    dr["iIssue"] = 1; // orange mark
                                    if (!lbShowHidden)
                                    {
                                        dr.Delete();
                                        loExclusionResult.AcceptChanges();
                                        lbFoundSomething = false;
                                        break;
                                    }
                                    else
                                    {
                                        dr["shelper_textstyle"] = "text-decoration: line-through;";
                                        dr["iIssue"] = 0;
                                    }
                                }
                            }
                            else
                            {
                                if (lsLastIdentifier != dr["sIdentifier"].ToString()) { loPackageTable = GetCodeExclusionListSQL(dr["sIdentifier"].ToString(), lsClientID, lcDB, "customaction"); }
                                lsLastIdentifier = dr["sIdentifier"].ToString(); // speed opt.
                                // In this mode an action that a forbidden rule names keeps iIssue
                                // DBNull and the empty text style from the setup loop.
                                if (loPackageTable.Select("[sPatternPath]='" + dr["Action"].ToString() + "' AND [iIsForbidden]=1").Length == 0)
                                {
                                    dr["shelper_textstyle"] = "";
                                    dr["iIssue"] = 1;
                                    if (!lbShowHidden)
                                    {
                                        dr.Delete();
                                        loExclusionResult.AcceptChanges();
                                        lbFoundSomething = false;
                                        break;
                                    }
                                    else
                                    {
                                        dr["shelper_textstyle"] = "text-decoration: line-through;";
                                        dr["iIssue"] = 0;
                                    }
                                }
                            }
                        }
                    } while (!lbFoundSomething);
                    break;
                default:
                    break;
            }

            // Performance tweak
            lcDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            // Finalize
            lcDB.Connected = false;
            // The helper object is released only after the last GetImageFor call.
            lcString = null; // instance for string helpers

            // Sort source and generated data
            DataTable loSortedResult = new DataTable();
            // The result is null when lsResource matched none of the three branches, leaving
            // loSortedResult as an empty table without columns.
            if (loExclusionResult != null)
            {
                // Clone copies the schema only; the extra Resource column is why rows are copied
                // by hand instead of reordered in place.
                loSortedResult = loExclusionResult.Clone();
                loSortedResult.Columns.Add("Resource", typeof(string));
                DataRow[] laOrderedRows = loSortedResult.Select("", "");
                switch (lsResource)
                {
                    case "file":
                        // Files sort by path and then name; registry rows sort by root, key, name
                        // and value; custom actions sort by action name.
                        laOrderedRows = loExclusionResult.Select("", "[sPath] ASC, [sFileName] ASC");
                        break;
                    case "registry":
                        laOrderedRows = loExclusionResult.Select("", "[sRoot] ASC, [sKey] ASC, [sName] ASC, [sValue] ASC");
                        break;
                    case "customaction":
                        laOrderedRows = loExclusionResult.Select("", "[Action] ASC");
                        break;
                }
                foreach (DataRow dr in laOrderedRows)
                {
                    DataRow drN = loSortedResult.NewRow();
                    // Columns are copied by name from the source row's table, which has every
                    // column of the clone except Resource.
                    foreach (DataColumn dc in dr.Table.Columns)
                    {
                        drN[dc.ColumnName] = dr[dc.ColumnName];
                    }
                    drN["Resource"] = lsResource; // bind resource tag to result table rows (for helr only)
                    loSortedResult.Rows.Add(drN);
                }
            }

            // Return
            return loSortedResult;
        }

        /// <summary>
        /// Returns the client's active rules for a resource that apply globally or to this package.
        /// The package's origin_id is looked up first. For every rule, two subqueries give the
        /// minimum iDisabled of its relation rows at general level (origin_id NULL) and at that
        /// origin. The returned table keeps both computed columns.
        /// </summary>
        private DataTable GetCodeExclusionListSQL(string lsPackageId, string lsClientId, clsDB lcDB, string lsResource)
        {
            string lsSQL = "";
            string lsOriginId = "";

            // OUTPUT
            DataTable loExclusionList;

            // Get origin id
            lsSQL = "";
            // With an empty package id, or no matching sync row, lsOriginId stays empty and the
            // origin flag is selected as NULL.
            if (lsPackageId != "")
            {
                DataTable loPkg = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + lsPackageId.Replace("'", "''") + "'", true);
                if (loPkg.Rows.Count > 0) { lsOriginId = loPkg.Rows[0]["origin_id"].ToString(); }
                loPkg.Dispose();
            }

            // Build code exclusion query
            if (lsClientId != "")
            {
                lsSQL = lsSQL + "SELECT *, ";
                // MIN means a single relation row with iDisabled 0 outweighs others with 1 at the
                // same level.
                lsSQL = lsSQL + "(SELECT MIN([iDisabled]) FROM [ele_CodeExclusionListRelation] WHERE [ele_CodeExclusionListRelation].[client_id]='" + lsClientId.Replace("'", "''") + "' AND [ele_CodeExclusionListRelation].[exclusion_id]=[ele_CodeExclusionList].[exclusion_id] AND [ele_CodeExclusionListRelation].[origin_id] IS NULL) [iDisabledByGeneral], ";
                if (lsOriginId != "")
                {
                    lsSQL = lsSQL + "(SELECT MIN([iDisabled]) FROM [ele_CodeExclusionListRelation] WHERE [ele_CodeExclusionListRelation].[client_id]='" + lsClientId.Replace("'", "''") + "' AND [ele_CodeExclusionListRelation].[exclusion_id]=[ele_CodeExclusionList].[exclusion_id] AND [ele_CodeExclusionListRelation].[origin_id]='" + lsOriginId.Replace("'", "''") + "') [iDisabledByOrigin] ";
                }
                else
                {
                    lsSQL = lsSQL + "NULL [iDisabledByOrigin] ";
                }
                lsSQL = lsSQL + "FROM [ele_CodeExclusionList] ";
                // Converting package_id to text and defaulting NULL to '1' selects global rules,
                // whose package_id is NULL, beside rules for this package.
                lsSQL = lsSQL + "WHERE [client_id]='" + lsClientId.Replace("'", "''") + "' AND (ISNULL(CONVERT(nvarchar(40),[package_id]),'1')='1' OR [package_id]='" + lsPackageId.Replace("'", "''") + "') ";
                if (lsResource != "") { lsSQL = lsSQL + "AND [sResource]='" + lsResource.Replace("'", "''") + "' "; }
                // Rules with all three patterns empty are left out, so every returned rule has at
                // least one non-empty pattern.
                lsSQL = lsSQL + "AND (sPatternRoot<>'' OR sPatternPath<>'' OR sPatternName<>'') ";
            }

            // Evaluate rows with given enabled/disabled flags and prepare for code visiblity/active flags logic
            DataTable loTempResult = lcDB.GetDataTable(lsSQL, true);
            // Clone gives the same schema with no rows, so only enabled rules are copied in.
            loExclusionList = loTempResult.Clone();
            foreach (DataRow dr in loTempResult.Rows)
            {
                bool enabled = true;
                // An origin-level flag, when present, decides alone; otherwise the general flag
                // does. For example, general 1 with origin 0 is enabled, general 1 with no origin
                // flag is disabled, and no flags at all is enabled.
                if (dr["iDisabledByOrigin"] == DBNull.Value)
                {
                    if (dr["iDisabledByGeneral"] != DBNull.Value && dr["iDisabledByGeneral"].ToString() == "1") { enabled = false; }
                }
                else
                {
                    if (dr["iDisabledByOrigin"].ToString() == "1") { enabled = false; }
                }
                if (enabled)
                {
                    DataRow drn = loExclusionList.NewRow();
                    foreach (DataColumn dc in loExclusionList.Columns)
                    {
                        drn[dc.ColumnName] = dr[dc.ColumnName];
                    }
                    loExclusionList.Rows.Add(drn);
                }
            }

            // OUTPUT
            return loExclusionList;
        }
        /// <summary>
        /// Replaces every "[root]" token in the value with the sRealPath of this OS template's
        /// rows, taken in ascending iIsAlternate order. Because the first replacement consumes the
        /// token, the lowest iIsAlternate row wins. For example, "[X]\foo" with X→"C:\A" at 0 and
        /// X→"D:\B" at 1 gives "C:\A\foo".
        /// </summary>
        public string ResolveRegistryVariables(string lsValue, DataTable loCodeResolvePath, string lsOSTemplateId)
        {
            // A table without columns, such as one loaded with no schema, would make the filtered
            // Select throw, so the value is then returned unchanged.
            if (loCodeResolvePath.Columns.Count > 0)
            {
                foreach (DataRow drResolve in loCodeResolvePath.Select("[os_id]='" + lsOSTemplateId + "'", "iIsAlternate ASC"))
                {
                    lsValue = lsValue.Replace("[" + drResolve["sRoot"].ToString() + "]", drResolve["sRealPath"].ToString());
                }
            }
            return lsValue;
        }
        /// <summary>
        /// Maps a file root to a real path. It tries rows for this root and OS template first, then
        /// rows for the root under any template, taking the lowest iIsAlternate each time. With no
        /// match it falls back to "[root]\". The result replaces the root only; callers append
        /// sPath.
        /// </summary>
        public string ResolveFileRootVariable(string lsRoot, DataTable loCodeResolvePath, string lsOSTemplateId)
        {
            string lsReplacement = "[" + lsRoot + "]\\"; // initial fallback value
            if (loCodeResolvePath.Columns.Count > 0)
            {

                DataRow[] drs = loCodeResolvePath.Select("[sRoot]='" + lsRoot + "' AND [os_id]='" + lsOSTemplateId + "'", "iIsAlternate ASC");
                if (drs.Length != 0)
                {
                    lsReplacement = drs[0]["sRealPath"].ToString();
                }
                else
                {
                    // The second lookup ignores os_id, so a root defined only for another template
                    // still resolves instead of falling back.
                    drs = loCodeResolvePath.Select("[sRoot]='" + lsRoot + "'", "iIsAlternate ASC");
                    if (drs.Length != 0)
                    {
                        lsReplacement = drs[0]["sRealPath"].ToString();
                    }
                }
            }
            return lsReplacement;
        }
        /// <summary>
        /// Maps a registry root code to a hive prefix ending in a backslash. An unknown code such
        /// as "Foo" yields "[Foo]\".
        /// </summary>
        public string ResolveRegistryRootVariable(string lsRoot, string lsArchitectureId)
        {
            string lsReplacement = "[" + lsRoot + "]\\";
            bool x86 = false;
            // Either of these two fixed ids sets the x86 flag; any other value, including empty,
            // leaves it false.
            if (lsArchitectureId == "a5986a27-98ae-4be0-a1d2-329a6c193bd9") { x86 = true; }
            if (lsArchitectureId == "ae358277-b863-4908-9d43-80de0ea37f58") { x86 = true; }

            switch (lsRoot)
            {
                case "MHKCR86":
                    // MHKCR86 resolves to HKCR\ whether or not the flag is set.
                    if (x86) { lsReplacement = "HKCR\\"; } else { lsReplacement = "HKCR\\"; }
                    break;
                case "MHKCR64":
                    lsReplacement = "HKCR\\";
                    break;
                case "UHKCU86":
                    // With the flag, "UHKCU86" gives "HKCU\Software\Wow6432Node\"; without it, the
                    // result is "HKCU\".
                    if (x86) { lsReplacement = "HKCU\\Software\\Wow6432Node\\"; } else { lsReplacement = "HKCU\\"; }
                    break;
                case "MHKCU64":
                    lsReplacement = "HKCU\\";
                    break;
                case "MHKLM86":
                    // With the flag, "MHKLM86" gives "HKLM\Software\Wow6432Node\"; without it, the
                    // result is "HKLM\".
                    if (x86) { lsReplacement = "HKLM\\Software\\Wow6432Node\\"; } else { lsReplacement = "HKLM\\"; }
                    break;
                case "MHKLM64":
                    lsReplacement = "HKLM\\";
                    break;
                default:
                    break;
            }
            return lsReplacement;
        }
    }
}
