/*
 * Builds the error report tables for a package set from the analysis log. Both methods resolve the
 * requested package into one or more package ids, turn them into a shared OR filter, and then load
 * the client's error rules and the package set's code exclusion patterns. GetAnalyzeLogDetail
 * returns up to 100 log rows for one error, with HTML helper columns for the package icon, tooltip
 * and row title. GetAnalyzeLog groups the log into one row per error through two session temp
 * tables, then marks each error as hidden, disabled or still an issue. Both methods open the
 * connection at the start and close it before returning.
 */
#pragma warning disable CS0219 // Die Variable ist zugewiesen, aber ihr Wert wird niemals verwendet.
using System;
using System.Data;
using OffregLib;
using System.Web;
using System.Security;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Security.Cryptography;
using Newtonsoft.Json.Converters;
using System.Security.Cryptography.X509Certificates;
using System.IO.Compression;
using System.Windows.Forms;

namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// Data only comes back when the package's sync row has a client id. Otherwise
        /// lcAnalyzeLogData stays null, the AcceptChanges call below throws into the empty catch,
        /// and the method returns null.
        /// </summary>
        public DataTable GetAnalyzeLogDetail(string lsPackageId, string lsErrorId, clsDB lcDB, string lsWebImageRoot, string lsStructureReportLink)
        {
            lcDB.Connected = true;
            clsString lcString = new clsString();
            DataTable lcAnalyzeLogData = null;
            DataTable lcSyncData = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + (lsPackageId ?? "").Replace("'", "''") + "'", true);
            string lsClientId = "";
            if (lcSyncData.Rows.Count > 0)
            {
                lsClientId = lcSyncData.Rows[0]["client_id"].ToString();
            }
            
            // The resolved id list is replaced by the plain split parts when the id itself holds
            // ";". For example, "A;B" queries packages A and B directly.
            string[] lsPackageIds = GetPackageIDsFromPackageID(lsPackageId, lcDB.Clone());
            if (lsPackageId.Contains(";"))
            {
                lsPackageIds = lsPackageId.Split(Convert.ToChar(";"));
            }
            string lsWhere = "";
            foreach (string lsId in lsPackageIds)
            {
                lsWhere = lsWhere + "[package_id]='" + lsId.Replace("'", "''") + "' OR ";
            }
            // Cuts the trailing "OR " from the chain. Ids A and B give "([package_id]='A' OR
            // [package_id]='B' ) ". At least one id is needed, otherwise Substring receives a
            // negative length.
            lsWhere = "(" + lsWhere.Substring(0, lsWhere.Length - 3) + ") ";
            DataTable lcCodeExclusionList = lcDB.GetDataTable("SELECT * FROM [ele_CodeExclusionList] WHERE " + lsWhere + " AND [iIsForbidden]=0", true);
            
            DataTable lcFilteredInfo = lcDB.GetDataTable("SELECT * FROM [cus_OriginErrorRelation] WHERE [client_id]='" + lsClientId.Replace("'", "''") + "'", true);
            int liIgnore = 0;
            DataRow[] lcTestDR;
            // Reuses the same filter against sIdentifier to load the sync rows of every package in
            // the set. They supply the icon and tooltip for rows that come from a package other
            // than the requested one.
            DataTable lcSyncTable = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE " + lsWhere.Replace("package_id", "sIdentifier"), true);
            if (lsClientId != "")
            {
                bool libIsCus = false;
                // Tries catalogue errors first, which carry iIsRepairable. When nothing matches,
                // the fallback reads customer errors with a constant 0 and sets libIsCus. TOP(100)
                // caps both queries.
                lcAnalyzeLogData = lcDB.GetDataTable("SELECT TOP(100) [ele_AnalyzeLog].*, [ele_CodeError].[iIsRepairable] FROM [ele_AnalyzeLog] JOIN [ele_CodeError] ON [ele_CodeError].[error_id]=[ele_analyzelog].[error_id] WHERE " + lsWhere + " AND [ele_analyzelog].[error_id]='" + (lsErrorId ?? "").Replace("'", "''") + "' ORDER BY [sRowTitle] ASC", true);
                if (lcAnalyzeLogData.Rows.Count == 0)
                {
                    lcAnalyzeLogData = lcDB.GetDataTable("SELECT TOP(100) [ele_AnalyzeLog].*, 0 [iIsRepairable] FROM [ele_AnalyzeLog] JOIN [cus_Error] ON [cus_Error].[error_id]=[ele_analyzelog].[error_id] WHERE " + lsWhere + " AND [ele_analyzelog].[error_id]='" + (lsErrorId ?? "").Replace("'", "''") + "' ORDER BY [sRowTitle] ASC", true);
                    libIsCus = true;
                }
                lcAnalyzeLogData.Columns.Add("shelper_textstyle", typeof(string));
                lcAnalyzeLogData.Columns.Add("shelper_rowtitle", typeof(string));
                lcAnalyzeLogData.Columns.Add("iHidden", typeof(int));
                lcAnalyzeLogData.Columns.Add("iIssue", typeof(int));
                lcAnalyzeLogData.Columns.Add("shelper_package_id", typeof(string));
                lcAnalyzeLogData.Columns.Add("shelper_package_id_tooltip", typeof(string));
                foreach (DataRow lcDR in lcAnalyzeLogData.Rows)
                {
                    // Defaults are a transparent image and the raw package id. They stay in place
                    // for rows of the requested package, or when no sync row is found.
                    lcDR["shelper_package_id"] = "<img src=\"" + lsWebImageRoot + "transparent.png\" />";
                    lcDR["shelper_package_id_tooltip"] = lcDR["package_id"].ToString();
                    if (lsPackageId != lcDR["package_id"].ToString())
                    {
                        DataRow[] lcSyncRows = lcSyncTable.Select("sIdentifier='" + lcDR["package_id"].ToString() + "'");
                        if (lcSyncRows.Length > 0)
                        {
                            lcDR["shelper_package_id"] = "<img src=\"" + lsWebImageRoot + "\\" + lcString.GetImageForElementType(lcSyncRows[0]["sType"].ToString()) + "\" />";
                            lcDR["shelper_package_id_tooltip"] = lcSyncRows[0]["sManufacturer"].ToString() + " " + lcSyncRows[0]["sProductName"].ToString() + " " + lcSyncRows[0]["sProductVersion"].ToString() + " (" + lcSyncRows[0]["sFileName"].ToString() + ")";
                        }
                    }
                    // Values longer than seven characters get a link to the structure report,
                    // using the value without its first seven characters as the table name. Query
                    // parts are URL-encoded, the whole href is attribute-encoded, and the visible
                    // title is HTML-encoded.
                    if (lcDR["sForeignTable"].ToString().Length > 7)
                    {
                        lcDR["shelper_rowtitle"] = "<a href=\"" + HttpUtility.HtmlAttributeEncode(lsStructureReportLink + "?selectedtable=" + HttpUtility.UrlEncode(lcDR["sForeignTable"].ToString().Substring(7)) + "&selecteditem=" + HttpUtility.UrlEncode(lcDR["sRowTitle"].ToString())) + "\">" + HttpUtility.HtmlEncode(lcDR["srowtitle"].ToString()) + "</a>";
                    }
                    else
                    {
                        lcDR["shelper_rowtitle"] = HttpUtility.HtmlEncode(lcDR["sRowTitle"].ToString());
                    }
                    lcDR["shelper_textstyle"] = "";
                    lcDR["iHidden"] = 0;
                    lcDR["iIssue"] = 1;
                    // liIgnore is declared outside the loop, so it must be reset here, or one
                    // row's exclusion would carry over to the next row.
                    liIgnore = 0;
                    // The client-wide rule for this error has a null origin_id. Any match hides
                    // the row and takes its iDisabled value as the ignore flag.
                    lcTestDR = lcFilteredInfo.Select("origin_id is null AND error_id='" + lcDR["error_id"].ToString() + "'");
                    if (lcTestDR.Length > 0)
                    {
                        liIgnore = (int)lcTestDR[0]["iDisabled"];
                        lcDR["iHidden"] = 1;
                    }
                    // The origin-specific rule is checked after the client-wide one, so its
                    // iDisabled value wins when both exist. Rows[0] exists here because a
                    // non-empty client id came from it.
                    lcTestDR = lcFilteredInfo.Select("origin_id='" + lcSyncData.Rows[0]["origin_id"].ToString() + "' AND error_id='" + lcDR["error_id"].ToString() + "'");
                    if (lcTestDR.Length > 0)
                    {
                        liIgnore = (int)lcTestDR[0]["iDisabled"];
                        lcDR["iHidden"] = 1;
                    }
                    // An exclusion pattern matches when its root is the error id and its name
                    // equals the row title after RemoveHighComma.
                    lcTestDR = lcCodeExclusionList.Select("sPatternRoot='" + lcDR["error_id"].ToString() + "' AND sPatternName='" + lcString.RemoveHighComma(lcDR["sRowTitle"].ToString(), true) + "'");
                    if (lcTestDR.Length > 0)
                    {
                        liIgnore = 1;
                    }
                    // Only rows still counted are checked against the old value. Spaces are
                    // removed, the value is cut to 398 characters and prefixed with "#". For
                    // example, "a b c" becomes "#abc", and the longest result is 399 characters.
                    if (liIgnore == 0)
                    {
                        string lsOldValue = lcDR["sOldValue"].ToString();
                        lsOldValue = lsOldValue.Replace(" ", "");
                        int nTo = lsOldValue.Length;
                        if (nTo > 398)
                        {
                            nTo = 398;
                        }
                        lsOldValue = "#" + lsOldValue.Substring(0, nTo);
                        lcTestDR = lcCodeExclusionList.Select("sPatternRoot='" + lcDR["error_id"].ToString() + "' AND sPatternName='" + lcString.RemoveHighComma(lsOldValue, true) + "'");
                        if (lcTestDR.Length > 0)
                        {
                            liIgnore = 1;
                        }
                    }
                    // Ignored rows are struck through and no longer count as an issue.
                    if (liIgnore == 1)
                    {
                        lcDR["shelper_textstyle"] = "text-decoration: line-through;";
                        lcDR["iIssue"] = 0;
                    }
                    // Customer errors always count as an issue, even when they are struck through
                    // as ignored.
                    if (libIsCus)
                    {
                        lcDR["iIssue"] = 1;
                    }
                }
            }
            lcSyncTable = null;
            lcDB.Connected = false;
            lcString = null;
            try
            {
                // Commits the added helper column values, so the returned rows carry no pending
                // changes.
                lcAnalyzeLogData.AcceptChanges();
            }
            catch { };
            return lcAnalyzeLogData;
        }

        /// <summary>
        /// Summarises the log per error for the package set. liMaxErrors caps how many log rows are
        /// copied, and 0 or less means no cap. When there is no client id, the result is an empty
        /// table with no columns.
        /// </summary>
        public DataTable GetAnalyzeLog(string lsPackageId, clsDB lcDB, string lsWebImageRoot, string lsStructureReportLink, int liMaxErrors)
        {
            lcDB.Connected = true;

            DataTable lcData = new DataTable();
            DataTable lcSyncData = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + (lsPackageId ?? "").Replace("'", "''") + "'", true);
            string lsClientId = "";
            if (lcSyncData.Rows.Count > 0)
            {
                lsClientId = lcSyncData.Rows[0]["client_id"].ToString();
            }
            string lsWhere = "";
            string[] lsPackageIds = GetPackageIDsFromPackageID(lsPackageId, lcDB.Clone());
            if (lsPackageId.Contains(";"))
            {
                lsPackageIds = lsPackageId.Split(Convert.ToChar(";"));
            }
            foreach (string lsId in lsPackageIds)
            {
                lsWhere = lsWhere + "[package_id]='" + lsId.Replace("'", "''") + "' OR ";
            }
            lsWhere = "(" + lsWhere.Substring(0, lsWhere.Length - 3) + ") ";

            DataTable lcFilteredinfo = lcDB.GetDataTable("SELECT * FROM [cus_OriginErrorRelation] WHERE [client_id]='" + lsClientId.Replace("'", "''") + "'", true);
            DataTable lcCodeExclusionList = lcDB.GetDataTable("SELECT * FROM [ele_CodeExclusionList] WHERE " + lsWhere + " AND [iIsForbidden]=0", true);

            DataRow[] lcTestDR;
            int liIgnore = 0;

            // The two '#' tables exist only for this database session. Every step below depends on
            // lcDB keeping one connection while Connected is true.
            if (lsClientId != "")
            {
                // The GUID without dashes makes the temp table, key and index names unique for
                // each call. Named constraints on temp tables share one namespace in tempdb, so
                // fixed names could collide between concurrent calls.
                string lsGUID = Guid.NewGuid().ToString().Replace("-", "");
                string lsTempTable = "#tmplog_0" + lsGUID;
                string lsDistinctTempTable = "#tmplog_1" + lsGUID;
                string lsSqlCmd = "";

                lsSqlCmd = lsSqlCmd + "CREATE TABLE [" + lsTempTable + "] ";
                lsSqlCmd = lsSqlCmd + "( ";
                lsSqlCmd = lsSqlCmd + "table_id uniqueidentifier NOT NULL, ";
                lsSqlCmd = lsSqlCmd + "sTitle nvarchar(400) NULL, ";
                lsSqlCmd = lsSqlCmd + "iPriority int, ";
                lsSqlCmd = lsSqlCmd + "sDescription nvarchar(2048) NULL, ";
                lsSqlCmd = lsSqlCmd + "error_id uniqueidentifier NULL, ";
                lsSqlCmd = lsSqlCmd + "sRowTitle nvarchar(255) NULL, ";
                lsSqlCmd = lsSqlCmd + "iDisabled int ";
                lsSqlCmd = lsSqlCmd + ") ";
                lcDB.ExecuteCommand(lsSqlCmd);
                lsSqlCmd = "";

                lsSqlCmd = lsSqlCmd + "ALTER TABLE [" + lsTempTable + "] ADD CONSTRAINT ";
                lsSqlCmd = lsSqlCmd + "[PK_" + lsGUID + "_1] PRIMARY KEY CLUSTERED ";
                lsSqlCmd = lsSqlCmd + "( ";
                lsSqlCmd = lsSqlCmd + "table_id ";
                lsSqlCmd = lsSqlCmd + ") WITH( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
                lcDB.ExecuteCommand(lsSqlCmd);
                lsSqlCmd = "";

                string lsMaxTop = "";
                if (liMaxErrors > 0)
                {
                    // For example, liMaxErrors 50 yields "TOP (50) ". It limits copied log rows,
                    // not distinct errors.
                    lsMaxTop = "TOP (" + Convert.ToString(liMaxErrors) + ") ";
                }
                lsSqlCmd = "";
                lsSqlCmd = lsSqlCmd + "INSERT ";
                lsSqlCmd = lsSqlCmd + lsMaxTop;
                lsSqlCmd = lsSqlCmd + "INTO [" + lsTempTable + "] ";
                // One row is copied per log entry. Title, priority and description are
                // placeholders that the UPDATE statements below fill from the error catalogues.
                lsSqlCmd = lsSqlCmd + "SELECT NEWID() [table_id], '' [sTitle], -1 [iPriority], '' [sDescription], [ele_AnalyzeLog].[error_id] [error_id], [ele_AnalyzeLog].[sRowTitle], 0 [iDisabled] ";
                lsSqlCmd = lsSqlCmd + "FROM [ele_AnalyzeLog] ";
                lsSqlCmd = lsSqlCmd + "WHERE ";
                lsSqlCmd = lsSqlCmd + lsWhere;

                lcDB.ExecuteCommand(lsSqlCmd);
                lsSqlCmd = "";

                lsSqlCmd = lsSqlCmd + "CREATE NONCLUSTERED INDEX [IX_Table_" + lsGUID + "_1] ON [" + lsTempTable + "] ";
                lsSqlCmd = lsSqlCmd + "( ";
                lsSqlCmd = lsSqlCmd + "error_id ";
                lsSqlCmd = lsSqlCmd + ") WITH ( PAD_INDEX = ON, FILLFACTOR = 90, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
                lcDB.ExecuteCommand(lsSqlCmd);
                lsSqlCmd = "";

                lsSqlCmd = lsSqlCmd + "CREATE NONCLUSTERED INDEX [IX_Table_" + lsGUID + "_disabled] ON [" + lsTempTable + "] ";
                lsSqlCmd = lsSqlCmd + "( ";
                lsSqlCmd = lsSqlCmd + "iDisabled ";
                lsSqlCmd = lsSqlCmd + ") WITH ( PAD_INDEX = ON, FILLFACTOR = 90, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
                lcDB.ExecuteCommand(lsSqlCmd);
                lsSqlCmd = "";

                lsSqlCmd = lsSqlCmd + "CREATE NONCLUSTERED INDEX [IX_Table_" + lsGUID + "_rowtitle] ON [" + lsTempTable + "] ";
                lsSqlCmd = lsSqlCmd + "( ";
                lsSqlCmd = lsSqlCmd + "sRowTitle ";
                lsSqlCmd = lsSqlCmd + ") WITH ( PAD_INDEX = ON, FILLFACTOR = 90, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";

                lcDB.ExecuteCommand(lsSqlCmd);
                lsSqlCmd = "";

                lsSqlCmd = "";
                lsSqlCmd = lsSqlCmd + "CREATE TABLE [" + lsDistinctTempTable + "] ";
                lsSqlCmd = lsSqlCmd + "( ";
                lsSqlCmd = lsSqlCmd + "table_id uniqueidentifier NOT NULL, ";
                lsSqlCmd = lsSqlCmd + "sTitle nvarchar(400) NULL, ";
                lsSqlCmd = lsSqlCmd + "iPriority int, ";
                lsSqlCmd = lsSqlCmd + "sDescription nvarchar(2048) NULL, ";
                lsSqlCmd = lsSqlCmd + "error_id uniqueidentifier NULL, ";
                lsSqlCmd = lsSqlCmd + "iHidden int NOT NULL, ";
                lsSqlCmd = lsSqlCmd + "iIssue int NOT NULL, ";
                lsSqlCmd = lsSqlCmd + "iDisabled int NOT NULL ";
                lsSqlCmd = lsSqlCmd + ") ";
                lcDB.ExecuteCommand(lsSqlCmd);
                lsSqlCmd = "";

                lsSqlCmd = lsSqlCmd + "ALTER TABLE [" + lsDistinctTempTable + "] ADD CONSTRAINT ";
                lsSqlCmd = lsSqlCmd + "[PK_" + lsGUID + "_xxx2] PRIMARY KEY CLUSTERED ";
                lsSqlCmd = lsSqlCmd + "( ";
                lsSqlCmd = lsSqlCmd + "table_id ";
                lsSqlCmd = lsSqlCmd + ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
                lcDB.ExecuteCommand(lsSqlCmd);

                lsSqlCmd = "";
                lsSqlCmd = lsSqlCmd + "UPDATE [" + lsTempTable + "] ";
                // The title comes from the catalogue errors or the customer errors. When neither
                // has the error, the title becomes NULL and the row is removed later.
                lsSqlCmd = lsSqlCmd + "SET [sTitle]=(SELECT TOP(1) [sTitle] FROM [ele_CodeError] WHERE [ele_CodeError].[error_id]=[" + lsTempTable + "].[error_id] UNION SELECT TOP(1) [sTitle] FROM [cus_Error] WHERE [cus_Error].[error_id]=[" + lsTempTable + "].[error_id])";
                lcDB.ExecuteCommand(lsSqlCmd);
                lsSqlCmd = "";
                lsSqlCmd = lsSqlCmd + "UPDATE [" + lsTempTable + "] ";
                lsSqlCmd = lsSqlCmd + "SET [iPriority]=(SELECT TOP(1) [iPriority] FROM [ele_CodeError] WHERE [ele_CodeError].[error_id]=[" + lsTempTable + "].[error_id] UNION SELECT TOP(1) [iPriority] FROM [cus_Error] WHERE [cus_Error].[error_id]=[" + lsTempTable + "].[error_id])";
                lcDB.ExecuteCommand(lsSqlCmd);
                lsSqlCmd = "";
                lsSqlCmd = lsSqlCmd + "UPDATE [" + lsTempTable + "] ";
                // The description is read only from ele_CodeError, so customer errors end up with
                // a NULL description.
                lsSqlCmd = lsSqlCmd + "SET [sDescription]=(SELECT TOP(1) [sDescription] FROM [ele_CodeError] WHERE [ele_CodeError].[error_id]=[" + lsTempTable + "].[error_id])";
                lcDB.ExecuteCommand(lsSqlCmd);
                lsSqlCmd = "";

                // GROUP BY collapses all log rows of an error into one summary row with a fresh
                // key. The row starts with the defaults not hidden, an issue, and not disabled.
                lsSqlCmd = lsSqlCmd + "INSERT INTO [" + lsDistinctTempTable + "] ";
                lsSqlCmd = lsSqlCmd + "SELECT newid() [table_id], [sTitle], [iPriority], [sDescription], [error_id], 0 [iHidden], 1 [iIssue], 0 [iDisabled] ";
                lsSqlCmd = lsSqlCmd + "FROM [" + lsTempTable + "] ";
                lsSqlCmd = lsSqlCmd + "GROUP BY [sTitle], [iPriority], [sDescription], [error_id] ";
                lcDB.ExecuteCommand(lsSqlCmd);
                lsSqlCmd = "";

                lsSqlCmd = "";
                lsSqlCmd = lsSqlCmd + "CREATE NONCLUSTERED INDEX [IX_" + lsGUID + "_1] ON [" + lsDistinctTempTable + "] ";
                lsSqlCmd = lsSqlCmd + "( ";
                lsSqlCmd = lsSqlCmd + "error_id ";
                lsSqlCmd = lsSqlCmd + ") WITH ( PAD_INDEX = ON, FILLFACTOR = 90, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
                lcDB.ExecuteCommand(lsSqlCmd);
                lsSqlCmd = "";
                lsSqlCmd = lsSqlCmd + "CREATE NONCLUSTERED INDEX [IX_" + lsGUID + "_sTitle] ON [" + lsDistinctTempTable + "] ";
                lsSqlCmd = lsSqlCmd + "( ";
                lsSqlCmd = lsSqlCmd + "sTitle ";
                lsSqlCmd = lsSqlCmd + ") WITH ( PAD_INDEX = ON, FILLFACTOR = 90, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";
                lcDB.ExecuteCommand(lsSqlCmd);
                lsSqlCmd = "";

                lsSqlCmd = "";
                // Drops errors whose id matched neither catalogue, because their title stayed
                // NULL.
                lsSqlCmd = lsSqlCmd + "DELETE FROM [" + lsDistinctTempTable + "] WHERE [sTitle] IS NULL";
                lcDB.ExecuteCommand(lsSqlCmd);
                lsSqlCmd = "";
                lcData = lcDB.GetDataTable("SELECT * FROM [" + lsDistinctTempTable + "] ORDER BY [sTitle]", true);

                lcData.Columns.Add("shelper_image", typeof(string));
                lcData.Columns.Add("shelper_textstyle", typeof(string));

                // This is an in-memory copy of the per-row log. iDisabled changes made to it below
                // are never written back to SQL.
                DataTable lcTmpInfo = lcDB.GetDataTable("SELECT * FROM [" + lsTempTable + "]", true);
                clsString lcString = new clsString();
                foreach (DataRow lcDR in lcData.Rows)
                {
                    lcDR["iDisabled"] = 0;
                    lcDR["iHidden"] = 0;
                    lcDR["iIssue"] = 1;
                    lcDR["shelper_textstyle"] = "";

                    // The icon is chosen by priority. For example, priority 2 gives lsWebImageRoot
                    // + "error2_16.png".
                    lcDR["shelper_image"] = lsWebImageRoot + "error" + lcDR["iPriority"].ToString() + "_16.png";

                    // A client-wide rule (null origin) hides the error, stops it counting as an
                    // issue, and copies the rule's iDisabled value.
                    lcTestDR = lcFilteredinfo.Select("origin_id is null AND error_id='" + lcDR["error_id"].ToString() + "'");
                    if (lcTestDR.Length > 0)
                    {
                        lcDR["iDisabled"] = (int)lcTestDR[0]["iDisabled"];
                        lcDR["iHidden"] = 1;
                        lcDR["iIssue"] = 0;
                    }
                    // The origin-specific rule is applied second, so its iDisabled value overrides
                    // the client-wide one.
                    lcTestDR = lcFilteredinfo.Select("origin_id='" + lcSyncData.Rows[0]["origin_id"].ToString() + "' AND error_id='" + lcDR["error_id"].ToString() + "'");
                    if (lcTestDR.Length > 0)
                    {
                        lcDR["iDisabled"] = (int)lcTestDR[0]["iDisabled"];
                        lcDR["iHidden"] = 1;
                        lcDR["iIssue"] = 0;
                    }

                    // Errors not already disabled by a rule are checked row by row against the
                    // exclusion patterns.
                    if ((int)lcDR["iDisabled"] == 0)
                    {
                        // Each excluded log row is marked disabled in the copy. The loop stops at
                        // the first row that matches no pattern, because one remaining row already
                        // keeps the error an issue.
                        foreach (DataRow lcErrorLogDataDR in lcTmpInfo.Select("error_id='" + lcDR["error_id"].ToString() + "'"))
                        {
                            lcTestDR = lcCodeExclusionList.Select("sPatternRoot='" + lcDR["error_id"].ToString() + "' AND sPatternName='" + lcString.RemoveHighComma(lcErrorLogDataDR["sRowTitle"].ToString(), true) + "'");
                            if (lcTestDR.Length == 0) 
                            {
                                break;
                            }
                            else
                            {
                                lcErrorLogDataDR["iDisabled"] = (int)1;
                            }
                        }
                      
                        // For example, with rows A and B excluded and C not, the break at C leaves
                        // one row with iDisabled 0, so the error stays an issue. If all three rows
                        // are excluded, none remain, so the error is disabled. iHidden stays 0 in
                        // that case.
                        if (lcTmpInfo.Select("iDisabled=0 and error_id='" + lcDR["error_id"].ToString() + "'").Length == 0)
                        {
                            lcDR["iDisabled"] = (int)1;
                            lcDR["iIssue"] = (int)0;
                        }
                    }
                    // Covers both rule-disabled and fully excluded errors.
                    if ((int)lcDR["iDisabled"] == 1)
                    {
                        lcDR["shelper_textstyle"] = "text-decoration: line-through;";
                    }
                }
                lcString = null;
                // The temp tables are dropped only on this normal path. An exception earlier
                // leaves them until the session ends.
                lcDB.ExecuteCommand("DROP TABLE [" + lsTempTable + "] ");
                lcDB.ExecuteCommand("DROP TABLE [" + lsDistinctTempTable + "] ");
            }
            lcDB.Connected = false;
            return lcData;
        }
    }
}
