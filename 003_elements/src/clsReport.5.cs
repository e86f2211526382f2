/*
 * Scores how complex a package, or a semicolon-separated set of packages, is to handle. It returns
 * a display table with one row per enabled built-in criterion, one row per client-defined custom
 * criterion, and a closing verdict row, and it writes the overall level (0 easy, 1 medium, 2 high)
 * into the ref argument. The client's cus_General settings decide which built-in criteria run,
 * their two thresholds, their point weights and, in advanced mode, the point levels for the
 * verdict. Counts come from one SQL query with a correlated subquery per enabled criterion, summed
 * over all matched elements and compared with the thresholds. Custom criteria can only raise the
 * level, and a per-package complexityfixed meta value overrides it last.
 */
using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography;

namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// liComplexity is reset and computed only when at least one matched element has a package
        /// type flagged iPackage=1. Otherwise the caller's value is left unchanged and the returned
        /// table has its columns but no rows. lcDB is switched to connected at the start and back
        /// to disconnected before the return on both paths.
        /// </summary>
        public DataTable GetComplexity(string lsPackageId, clsDB lcDB, string lsWebImageRoot, ref int liComplexity)
        {
            // name, value and points hold display strings, some wrapped in strong tags. complexity
            // holds each row's 0-2 level and iscustom marks client-defined criteria.
            // customcomplexity_id, iSeverity and the three title columns are filled only on custom
            // rows, and shelper_complexity is filled by the formatting loop at the end.
            DataTable lcComplexity = new DataTable();
            lcComplexity.Columns.Add("name", typeof(System.String));
            lcComplexity.Columns.Add("value", typeof(System.String));
            lcComplexity.Columns.Add("points", typeof(System.String));
            lcComplexity.Columns.Add("complexity", typeof(System.Int32));
            lcComplexity.Columns.Add("iscustom", typeof(System.Int32));
            lcComplexity.Columns.Add("shelper_complexity", typeof(System.String));
            lcComplexity.Columns.Add("shelper_tooltip", typeof(System.String));
            lcComplexity.Columns.Add("customcomplexity_id", typeof(System.String));
            lcComplexity.Columns.Add("iSeverity", typeof(System.Int32));
            lcComplexity.Columns.Add("sEasyTitle", typeof(System.String));
            lcComplexity.Columns.Add("sMediumTitle", typeof(System.String));
            lcComplexity.Columns.Add("sHighTitle", typeof(System.String));
            // The id lookup below receives a clone of lcDB, not lcDB itself; every later query
            // goes through this connected instance.
            lcDB.Connected = true;

            // If the argument contains ';', the looked-up ids are discarded and the argument is
            // split on ';' instead, so "A;B" yields the ids A and B exactly as typed.
            string[] lsPackageIDs = this.GetPackageIDsFromPackageID(lsPackageId, lcDB.Clone());
            if (lsPackageId.Contains(";"))
            {
                lsPackageIDs = lsPackageId.Split(System.Convert.ToChar(";"));
            }

            string lsCondition = "";
            // Each id becomes an equality test on sIdentifier, with single quotes doubled so that
            // a quote inside an id stays within the SQL literal. The tests are joined with OR, and
            // the same condition is reused by the three element queries below.
            foreach (string lsItem in lsPackageIDs)
            {
                lsCondition += "[sIdentifier]='" + lsItem.Replace("'", "''") + "' OR ";
            }
            // The last three characters cut are the trailing "OR ". With ids A and B the text
            // "[sIdentifier]='A' OR [sIdentifier]='B' OR " becomes "([sIdentifier]='A' OR
            // [sIdentifier]='B' ) ". At least one id is needed, because with none the length
            // passed to Substring is -3 and it throws.
            lsCondition = "(" + lsCondition.Substring(0, lsCondition.Length - 3) + ") ";

            // Only the first matched element supplies the client id, so with several ids all
            // settings and custom criteria come from that one client. With no match the id stays
            // empty and the settings query looks up client_id=''.
            DataTable lcTable = lcDB.GetDataTable("SELECT [client_id], [sType] FROM [ele_SyncElements] WHERE " + lsCondition, true);
            string lsClientId = "";
            if (lcTable.Rows.Count > 0)
            {
                lsClientId = lcTable.Rows[0]["client_id"].ToString();
            }

            // This query acts as a gate: the rest of the method runs only if some matched
            // element's type is marked as a package in ele_CodePackageType. The rows themselves
            // are not read, only their count.
            lcTable = lcDB.GetDataTable("SELECT * " +
                                        "FROM [ele_syncelements] " +
                                        "join [ele_CodePackageType] " +
                                        "on [ele_CodePackageType].[sType]=[ele_SyncElements].[sType] " +
                                        "where [ele_CodePackageType].[iPackage]=1 " +
                                        "AND " + lsCondition, true);
            if (lcTable.Rows.Count > 0)
            {
                // Every per-client setting is held in this one table as sName/sValue pairs and
                // queried in memory with DataTable.Select from here on. The presence of the "0"
                // threshold row of a criterion is what enables that criterion throughout the
                // method.
                DataTable lcSettings = lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientId.Replace("'", "''") + "'", true);
                
                // The SELECT is assembled as one column per criterion. An enabled criterion gets a
                // correlated subquery on the current element, and a disabled one gets the constant
                // -1, so the column set is the same whichever criteria are enabled and the summing
                // loop can read every column by name.
                string lsSQL = "";
                lsSQL += "SELECT *, ";

                // File criterion: counts every file row belonging to the element.
                if (lcSettings.Select("sName='complexityfile0'").Length!=0)
                {
                    lsSQL += "(SELECT COUNT([ele_vieFile].[package_id]) FROM [ele_vieFile] WITH (NOLOCK) WHERE (";
                    lsSQL += "[ele_vieFile].[package_id]=[ele_SyncElements].[sIdentifier] ";
                    lsSQL += ")) [iCountFile], ";
                }
                else
                {
                    // The -1 placeholder is summed like a real count, giving -N over N elements.
                    // It stays below the default threshold of 0, so a disabled criterion always
                    // ends at level 0.
                    lsSQL += "-1 [iCountFile], ";
                }

                if (lcSettings.Select("sName='complexityregistry0'").Length != 0)
                {
                    // Registry criterion: counts every registry row belonging to the element.
                    lsSQL += "(SELECT COUNT([ele_vieRegistry].[package_id]) FROM [ele_vieRegistry]  WITH (NOLOCK) WHERE [ele_vieRegistry].[package_id]=[ele_SyncElements].[sIdentifier]) [iCountRegistry], ";
                }
                else
                {
                    lsSQL += "-1 [iCountRegistry], ";
                }

                if (lcSettings.Select("sName='complexitycustomaction0'").Length != 0)
                {
                    // Custom action criterion: counts rows in ele_MSICustomAction whose
                    // sIdentifier equals the element's.
                    lsSQL += "(SELECT COUNT([ele_MSICustomAction].[sIdentifier]) FROM [ele_MSICustomAction]  WITH (NOLOCK) WHERE [ele_MSICustomAction].[sIdentifier]=[ele_SyncElements].[sIdentifier]) [iCountCustomAction], ";
                }
                else
                {
                    lsSQL += "-1 [iCountCustomAction], ";
                }

                if (lcSettings.Select("sName='complexityodbc0'").Length != 0)
                {
                    // The doubled backslashes are C# escapes, so SQL receives software\odbc\% and
                    // counts registry rows whose key begins with that path. The trailing % matches
                    // the rest of the key.
                    lsSQL += "(SELECT COUNT([ele_vieRegistry].[package_id]) FROM [ele_vieregistry]  WITH (NOLOCK) WHERE ([skey] LIKE 'software\\odbc\\%') AND [ele_vieRegistry].[package_id]=[ele_SyncElements].[sIdentifier]) [iCountODBC], ";
                }
                else
                {
                    lsSQL += "-1 [iCountODBC], ";
                }

                if (lcSettings.Select("sName='complexityservices0'").Length != 0)
                {
                    // The %controlset% segment lets one pattern match any control set name between
                    // system\ and \services\. Only keys below that point are counted.
                    lsSQL += "(SELECT COUNT([ele_vieRegistry].[package_id]) FROM [ele_vieregistry]  WITH (NOLOCK) WHERE ([skey] LIKE 'system\\%controlset%\\services\\%') AND [ele_vieRegistry].[package_id]=[ele_SyncElements].[sIdentifier]) [iCountServices], ";
                }
                else
                {
                    lsSQL += "-1 [iCountServices], ";
                }

                if (lcSettings.Select("sName='complexityhardware0'").Length != 0)
                {
                    // Hardware criterion: counts registry rows whose key starts with any of the
                    // three control set branches enum, control or hardware. The OR group is
                    // bracketed so the package_id test applies to all three.
                    lsSQL += "(SELECT COUNT([ele_vieRegistry].[package_id]) FROM [ele_vieregistry]  WITH (NOLOCK) WHERE ([skey] LIKE 'system\\%controlset%\\enum%' OR " +
                                                                                                                                       " [skey] LIKE 'system\\%controlset%\\control%' OR " +
                                                                                                                                       "[skey] LIKE 'system\\%controlset%\\hardware%') AND [ele_vieRegistry].[package_id]=[ele_SyncElements].[sIdentifier]) [iCountHardware], ";
                }
                else
                {
                    lsSQL += "-1 [iCountHardware], ";
                }

                if (lcSettings.Select("sName='complexitysystem0'").Length != 0)
                {
                    // System criterion: counts file rows whose file name contains host or services
                    // anywhere in the name, not only at the start.
                    lsSQL += "(SELECT COUNT([ele_vieFile].[package_id]) FROM [ele_vieFile]  WITH (NOLOCK) WHERE ([sFileName] LIKE '%host%' OR  [sFileName] LIKE '%services%') AND [ele_vieFile].[package_id]=[ele_SyncElements].[sIdentifier]) [iCountSystem], ";
                }
                else
                {
                    lsSQL += "-1 [iCountSystem], ";
                }

                if (lcSettings.Select("sName='complexitysourcesize0'").Length != 0)
                {
                    // This column is a SUM of iFileSize rather than a count. SQL returns NULL for
                    // an element without files, and the summing loop then skips that element.
                    lsSQL += "(SELECT SUM([ele_vieFile].[iFileSize]) FROM [ele_vieFile]  WITH (NOLOCK) WHERE [ele_vieFile].[package_id]=[ele_SyncElements].[sIdentifier]) [iCountSourceSize], ";
                }
                else
                {
                    lsSQL += "-1 [iCountSourceSize], ";
                }

                if (lcSettings.Select("sName='complexitypersonalfiles0'").Length != 0)
                {
                    // Personal files criterion: joins each file to its directory row and counts
                    // files whose directory sRoot starts with U.
                    lsSQL += "(SELECT COUNT([ele_vieFile].[package_id]) FROM [ele_vieFile] JOIN [ele_vieDirectory] ON [ele_vieFile].[sDirectory]=[ele_vieDirectory].[table_id] WHERE ([sRoot] LIKE 'U%') AND [ele_vieFile].[package_id]=[ele_SyncElements].[sIdentifier]) [iCountPersonalFiles], ";
                }
                else
                {
                    lsSQL += "-1 [iCountPersonalFiles], ";
                }

                // Removes the ", " left after the last column before the FROM clause is appended.
                lsSQL = lsSQL.Substring(0, lsSQL.Length - 2);
                lsSQL += " FROM [ele_SyncElements] ";
                lsSQL += "WHERE ";
                lsSQL += lsCondition;
                // The result has one row per matched element, and its count columns are added up
                // across elements below.
                DataTable lcAnalysis = lcDB.GetDataTable(lsSQL, true);

                ////
                //// Advanced criteria?
                ////
                int liAdvancedCriteria = 0;
                // Advanced mode is on only when the client has a complexitymode setting whose
                // value is exactly advanced. In that mode the verdict comes from weighted points
                // rather than from the highest criterion level.
                if (lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientId.Replace("'", "''") + "' AND [sName]='complexitymode' AND [sValue]='advanced'", true).Rows.Count > 0)
                {
                    liAdvancedCriteria = 1;
                }

                ////
                //// Sum up counts
                ////
                long liCountFile = 0;
                long liCountRegistry = 0;
                long liCountCustomAction = 0;
                long liCountODBC = 0;
                long liCountServices = 0;
                long liCountHardware = 0;
                long liCountSystem = 0;
                long liCountSourceSize = 0;
                long liCountPersonalFiles = 0;
                // Counts are accumulated in long across all matched elements, so a multi-package
                // request is scored as one combined package.
                foreach (DataRow lcRow in lcAnalysis.Rows)
                {
                    // A NULL column arrives as DBNull, and Convert.ToInt32 throws on it. The empty
                    // catch makes that element add nothing to this total instead of aborting the
                    // loop.
                    try { liCountFile += System.Convert.ToInt32(lcRow["iCountFile"]); } catch { }
                    try { liCountRegistry += System.Convert.ToInt32(lcRow["iCountRegistry"]); } catch { }
                    try { liCountCustomAction += System.Convert.ToInt32(lcRow["iCountCustomAction"]); } catch { }
                    try { liCountODBC += System.Convert.ToInt32(lcRow["iCountODBC"]); } catch { }
                    try { liCountServices += System.Convert.ToInt32(lcRow["iCountServices"]); } catch { }
                    try { liCountHardware += System.Convert.ToInt32(lcRow["iCountHardware"]); } catch { }
                    try { liCountSystem += System.Convert.ToInt32(lcRow["iCountSystem"]); } catch { }
                    // Each element's byte sum is divided by 1024 twice with integer division
                    // before summing, so 3,000,000 bytes adds 2 and anything below 1,048,576 adds
                    // 0. A sum beyond the Int32 range throws OverflowException, which is caught,
                    // and that element adds 0.
                    try { liCountSourceSize += (System.Convert.ToInt32(lcRow["iCountSourceSize"]) / 1024 / 1024); } catch { }
                    try { liCountPersonalFiles += System.Convert.ToInt32(lcRow["iCountPersonalFiles"]); } catch { }
                }

                // Each criterion has two thresholds: the "0" setting is the upper bound for easy
                // and the "1" setting the upper bound for medium. These parses are not wrapped in
                // try, so a non-numeric value throws out of the method.
                int liCriteriaFileLimit0 = 0;
                if (lcSettings.Select("sName='complexityfile0'").Length != 0)
                {
                    liCriteriaFileLimit0 = System.Convert.ToInt32(lcSettings.Select("sName='complexityfile0'")[0]["sValue"].ToString());
                }

                // A missing "1" setting leaves the medium bound at 0, so any positive count then
                // exceeds both bounds and scores level 2.
                int liCriteriaFileLimit1 = 0;
                if (lcSettings.Select("sName='complexityfile1'").Length != 0)
                {
                    liCriteriaFileLimit1 = System.Convert.ToInt32(lcSettings.Select("sName='complexityfile1'")[0]["sValue"].ToString());
                }


                int liCriteriaRegistryLimit0 = 0;
                if (lcSettings.Select("sName='complexityregistry0'").Length != 0)
                {
                    liCriteriaRegistryLimit0 = System.Convert.ToInt32(lcSettings.Select("sName='complexityregistry0'")[0]["sValue"].ToString());
                }

                int liCriteriaRegistryLimit1 = 0;
                if (lcSettings.Select("sName='complexityregistry1'").Length != 0)
                {
                    liCriteriaRegistryLimit1 = System.Convert.ToInt32(lcSettings.Select("sName='complexityregistry1'")[0]["sValue"].ToString());
                }

                int liCriteriaCustomActionLimit0 = 0;
                if (lcSettings.Select("sName='complexitycustomaction0'").Length != 0)
                {
                    liCriteriaCustomActionLimit0 = System.Convert.ToInt32(lcSettings.Select("sName='complexitycustomaction0'")[0]["sValue"].ToString());
                }

                int liCriteriaCustomActionLimit1 = 0;
                if (lcSettings.Select("sName='complexitycustomaction1'").Length != 0)
                {
                    liCriteriaCustomActionLimit1 = System.Convert.ToInt32(lcSettings.Select("sName='complexitycustomaction1'")[0]["sValue"].ToString());
                }


                int liCriteriaODBCLimit0 = 0;
                if (lcSettings.Select("sName='complexityodbc0'").Length != 0)
                {
                    liCriteriaODBCLimit0 = System.Convert.ToInt32(lcSettings.Select("sName='complexityodbc0'")[0]["sValue"].ToString());
                }

                int liCriteriaODBCLimit1 = 0;
                if (lcSettings.Select("sName='complexityodbc1'").Length != 0)
                {
                    liCriteriaODBCLimit1 = System.Convert.ToInt32(lcSettings.Select("sName='complexityodbc1'")[0]["sValue"].ToString());
                }

                int liCriteriaServicesLimit0 = 0;
                if (lcSettings.Select("sName='complexityservices0'").Length != 0)
                {
                    liCriteriaServicesLimit0 = System.Convert.ToInt32(lcSettings.Select("sName='complexityservices0'")[0]["sValue"].ToString());
                }

                int liCriteriaServicesLimit1 = 0;
                if (lcSettings.Select("sName='complexityservices1'").Length != 0)
                {
                    liCriteriaServicesLimit1 = System.Convert.ToInt32(lcSettings.Select("sName='complexityservices1'")[0]["sValue"].ToString());
                }

                int liCriteriaHardwareLimit0 = 0;
                if (lcSettings.Select("sName='complexityhardware0'").Length != 0)
                {
                    liCriteriaHardwareLimit0 = System.Convert.ToInt32(lcSettings.Select("sName='complexityhardware0'")[0]["sValue"].ToString());
                }

                int liCriteriaHardwareLimit1 = 0;
                if (lcSettings.Select("sName='complexityhardware1'").Length != 0)
                {
                    liCriteriaHardwareLimit1 = System.Convert.ToInt32(lcSettings.Select("sName='complexityhardware1'")[0]["sValue"].ToString());
                }

                int liCriteriaSystemLimit0 = 0;
                if (lcSettings.Select("sName='complexitysystem0'").Length != 0)
                {
                    liCriteriaSystemLimit0 = System.Convert.ToInt32(lcSettings.Select("sName='complexitysystem0'")[0]["sValue"].ToString());
                }

                int liCriteriaSystemLimit1 = 0;
                if (lcSettings.Select("sName='complexitysystem1'").Length != 0)
                {
                    liCriteriaSystemLimit1 = System.Convert.ToInt32(lcSettings.Select("sName='complexitysystem1'")[0]["sValue"].ToString());
                }

                // The source size bounds are parsed as long to match liCountSourceSize. They are
                // compared in the same 1024*1024 unit that the summing loop produces.
                long liCriteriaSourcesizeLimit0 = 0;
                if (lcSettings.Select("sName='complexitysourcesize0'").Length != 0)
                {
                    liCriteriaSourcesizeLimit0 = System.Convert.ToInt64(lcSettings.Select("sName='complexitysourcesize0'")[0]["sValue"].ToString());
                }

                long liCriteriaSourcesizeLimit1 = 0;
                if (lcSettings.Select("sName='complexitysourcesize1'").Length != 0)
                {
                    liCriteriaSourcesizeLimit1 = System.Convert.ToInt64(lcSettings.Select("sName='complexitysourcesize1'")[0]["sValue"].ToString());
                }


                int liCriteriaPersonalfilesLimit0 = 0;
                if (lcSettings.Select("sName='complexitypersonalfiles0'").Length != 0)
                {
                    liCriteriaPersonalfilesLimit0 = System.Convert.ToInt32(lcSettings.Select("sName='complexitypersonalfiles0'")[0]["sValue"].ToString());
                }

                int liCriteriaPersonalfilesLimit1 = 0;
                if (lcSettings.Select("sName='complexitypersonalfiles1'").Length != 0)
                {
                    liCriteriaPersonalfilesLimit1 = System.Convert.ToInt32(lcSettings.Select("sName='complexitypersonalfiles1'")[0]["sValue"].ToString());
                }

                
                // Per-criterion weights, in points, read from the complexityquant* settings. A
                // missing or non-numeric weight stays 0, which removes that criterion from both
                // the earned and the total points.
                int liQuantityFile = 0;
                int liQuantityRegistry = 0;
                int liQuantityCustomAction = 0;
                int liQuantityODBC = 0;
                int liQuantityServices = 0;
                int liQuantityHardware = 0;
                int liQuantitySystem = 0;
                int liQuantitySourceSize = 0;
                int liQuantityPersonalFiles = 0;

                // -1 marks a point level that the client did not set; it is replaced by a default
                // derived from the total points further down.
                int liLevelEasy = -1;
                int liLevelMedium = -1;
                

                // Every settings row is checked against every name, so if a name appears twice the
                // later row wins. A value that fails to parse keeps whatever was read before it.
                foreach (DataRow lcRow in lcSettings.Rows)
                {
                    if (lcRow["sName"].ToString() == "complexityquantfile")
                    {
                        try { liQuantityFile = System.Convert.ToInt32(lcRow["sValue"].ToString()); } catch { }
                    }

                    if (lcRow["sName"].ToString() == "complexityquantregistry")
                    {
                        try { liQuantityRegistry = System.Convert.ToInt32(lcRow["sValue"].ToString()); } catch { }
                    }

                    if (lcRow["sName"].ToString() == "complexityquantcustomaction")
                    {
                        try { liQuantityCustomAction = System.Convert.ToInt32(lcRow["sValue"].ToString()); } catch { }
                    }

                    if (lcRow["sName"].ToString() == "complexityquantodbc")
                    {
                        try { liQuantityODBC = System.Convert.ToInt32(lcRow["sValue"].ToString()); } catch { }
                    }

                    if (lcRow["sName"].ToString() == "complexityquantservices")
                    {
                        try { liQuantityServices = System.Convert.ToInt32(lcRow["sValue"].ToString()); } catch { }
                    }

                    if (lcRow["sName"].ToString() == "complexityquanthardware")
                    {
                        try { liQuantityHardware = System.Convert.ToInt32(lcRow["sValue"].ToString()); } catch { }
                    }

                    if (lcRow["sName"].ToString() == "complexityquantsystem")
                    {
                        try { liQuantitySystem = System.Convert.ToInt32(lcRow["sValue"].ToString()); } catch { }
                    }

                    if (lcRow["sName"].ToString() == "complexityquantsourcesize")
                    {
                        try { liQuantitySourceSize = System.Convert.ToInt32(lcRow["sValue"].ToString()); } catch { }
                    }

                    if (lcRow["sName"].ToString() == "complexityquantpersonalfiles")
                    {
                        try { liQuantityPersonalFiles = System.Convert.ToInt32(lcRow["sValue"].ToString()); } catch { }
                    }

                    if (lcRow["sName"].ToString() == "complexitylevel0")
                    {
                        try { liLevelEasy = System.Convert.ToInt32(lcRow["sValue"].ToString()); } catch { }
                    }

                    if (lcRow["sName"].ToString() == "complexitylevel1")
                    {
                        try { liLevelMedium = System.Convert.ToInt32(lcRow["sValue"].ToString()); } catch { }
                    }
                }



                //
                // Calculate complexity
                //
                liComplexity = 0;
                // Each criterion gets level 0, 1 or 2, and liComplexity keeps the highest level
                // reached by any criterion. With bounds 100 and 500, a count of 100 stays 0, 101
                // to 500 gives 1 and 501 or more gives 2.
                int liLocalComplexityFile = 0;
                if (liCountFile > liCriteriaFileLimit0)
                {
                    liLocalComplexityFile = 1;
                    if (liComplexity < 1) { liComplexity = 1; }
                }
                // The two tests are independent. If the "1" bound is below the "0" bound, a count
                // above the "1" bound but not the "0" bound still gets level 2.
                if (liCountFile > liCriteriaFileLimit1)
                {
                    liLocalComplexityFile = 2;
                    if (liComplexity < 2) { liComplexity = 2; }
                }


                int liLocalComplexityRegistry = 0;
                if (liCountRegistry > liCriteriaRegistryLimit0)
                {
                    liLocalComplexityRegistry = 1;
                    if (liComplexity < 1) { liComplexity = 1; }
                }
                if (liCountRegistry > liCriteriaRegistryLimit1)
                {
                    liLocalComplexityRegistry = 2;
                    if (liComplexity < 2) { liComplexity = 2; }
                }


                int liLocalComplexityCustomAction = 0;
                if (liCountCustomAction > liCriteriaCustomActionLimit0)
                {
                    liLocalComplexityCustomAction = 1;
                    if (liComplexity < 1) { liComplexity = 1; }
                }
                if (liCountCustomAction > liCriteriaCustomActionLimit1)
                {
                    liLocalComplexityCustomAction = 2;
                    if (liComplexity < 2) { liComplexity = 2; }
                }


                int liLocalComplexityODBC = 0;
                if (liCountODBC > liCriteriaODBCLimit0)
                {
                    liLocalComplexityODBC = 1;
                    if (liComplexity < 1) { liComplexity = 1; }
                }
                if (liCountODBC > liCriteriaODBCLimit1)
                {
                    liLocalComplexityODBC = 2;
                    if (liComplexity < 2) { liComplexity = 2; }
                }


                int liLocalComplexityServices = 0;
                if (liCountServices > liCriteriaServicesLimit0)
                {
                    liLocalComplexityServices = 1;
                    if (liComplexity < 1) { liComplexity = 1; }
                }
                if (liCountServices > liCriteriaServicesLimit1)
                {
                    liLocalComplexityServices = 2;
                    if (liComplexity < 2) { liComplexity = 2; }
                }


                int liLocalComplexityHardware = 0;
                if (liCountHardware > liCriteriaHardwareLimit0)
                {
                    liLocalComplexityHardware = 1;
                    if (liComplexity < 1) { liComplexity = 1; }
                }
                if (liCountHardware > liCriteriaHardwareLimit1)
                {
                    liLocalComplexityHardware = 2;
                    if (liComplexity < 2) { liComplexity = 2; }
                }


                int liLocalComplexitySystem = 0;
                if (liCountSystem > liCriteriaSystemLimit0)
                {
                    liLocalComplexitySystem = 1;
                    if (liComplexity < 1) { liComplexity = 1; }
                }
                if (liCountSystem > liCriteriaSystemLimit1)
                {
                    liLocalComplexitySystem = 2;
                    if (liComplexity < 2) { liComplexity = 2; }
                }


                int liLocalComplexitySourcesize = 0;
                // Source size compares the truncated per-element sum against the bounds. For
                // example, with an easy bound of 10, three elements of 3.9 size units each add 3
                // apiece and give 9, which stays at level 0.
                if (liCountSourceSize > liCriteriaSourcesizeLimit0)
                {
                    liLocalComplexitySourcesize = 1;
                    if (liComplexity < 1) { liComplexity = 1; }
                }
                if (liCountSourceSize > liCriteriaSourcesizeLimit1)
                {
                    liLocalComplexitySourcesize = 2;
                    if (liComplexity < 2) { liComplexity = 2; }
                }


                int liLocalComplexityPersonalfiles = 0;
                if (liCountPersonalFiles > liCriteriaPersonalfilesLimit0)
                {
                    liLocalComplexityPersonalfiles = 1;
                    if (liComplexity < 1) { liComplexity = 1; }
                }
                if (liCountPersonalFiles > liCriteriaPersonalfilesLimit1)
                {
                    liLocalComplexityPersonalfiles = 2;
                    if (liComplexity < 2) { liComplexity = 2; }
                }

                // A criterion earns none, half or all of its weight for levels 0, 1 and 2.
                // Convert.ToInt32 rounds halves to even, so weight 5 at level 1 earns 2 (2.5) and
                // weight 7 at level 1 earns 4 (3.5).
                int liComplexityPoints = 0;
                liComplexityPoints += System.Convert.ToInt32(liQuantityFile * (liLocalComplexityFile / 2.0));
                liComplexityPoints += System.Convert.ToInt32(liQuantityRegistry * (liLocalComplexityRegistry / (2.0)));
                liComplexityPoints += System.Convert.ToInt32(liQuantityCustomAction * (liLocalComplexityCustomAction / (2.0)));
                liComplexityPoints += System.Convert.ToInt32(liQuantityODBC * (liLocalComplexityODBC / (2.0)));
                liComplexityPoints += System.Convert.ToInt32(liQuantityServices * (liLocalComplexityServices / (2.0)));
                liComplexityPoints += System.Convert.ToInt32(liQuantityHardware * (liLocalComplexityHardware / (2.0)));
                liComplexityPoints += System.Convert.ToInt32(liQuantitySystem * (liLocalComplexitySystem / (2.0)));
                liComplexityPoints += System.Convert.ToInt32(liQuantitySourceSize * (liLocalComplexitySourcesize / (2.0)));
                liComplexityPoints += System.Convert.ToInt32(liQuantityPersonalFiles * (liLocalComplexityPersonalfiles / (2.0)));

                // The maximum obtainable points are the sum of all weights, including weights of
                // criteria that are disabled.
                int liTotalPoints = 0;
                liTotalPoints += liQuantityFile;
                liTotalPoints += liQuantityRegistry;
                liTotalPoints += liQuantityCustomAction;
                liTotalPoints += liQuantityODBC;
                liTotalPoints += liQuantityServices;
                liTotalPoints += liQuantityHardware;
                liTotalPoints += liQuantitySystem;
                liTotalPoints += liQuantitySourceSize;
                liTotalPoints += liQuantityPersonalFiles;

                // Default levels: easy is half the total rounded to even, and medium is the whole
                // total. With a total of 10 that gives 5 and 10, and with a total of 5 it gives 2
                // (2.5 rounded) and 5.
                if (liLevelEasy == -1){ liLevelEasy = System.Convert.ToInt32(System.Convert.ToDouble(liTotalPoints) / 2.0); }
                if (liLevelMedium == -1) { liLevelMedium = liTotalPoints; }

                // In advanced mode the level reached by the thresholds is discarded and replaced
                // by a comparison of earned points with the two point levels. Custom criteria are
                // applied after this, so they can still raise the result.
                if (liAdvancedCriteria == 1)
                {
                    liComplexity = 0;
                    // The comparisons use >=. With all weights at 0 and no levels set, both levels
                    // default to 0, the earned 0 meets both, and the result is 2.
                    if (System.Convert.ToDouble(liComplexityPoints) >= liLevelEasy)
                    {
                        liComplexity = 1;
                    }

                    if (liComplexityPoints >= liLevelMedium)
                    {
                        liComplexity = 2;
                    }
                }
                
                



                // A display row is added only for enabled criteria, using the same "0" setting
                // test that chose between subquery and -1 above. The rows therefore appear in a
                // fixed order: files, registry, custom actions, ODBC, services, hardware, system,
                // source size, personal files.
                if (lcSettings.Select("sName='complexityfile0'").Length != 0)
                {
                    DataRow lcNewRow = lcComplexity.NewRow();
                    lcNewRow["name"] = "Files";
                    // Shows earned of possible points for this criterion, for example level 1 with
                    // weight 5 gives "2 of 5". The formatting loop blanks this text again unless
                    // advanced mode is on.
                    lcNewRow["points"] = (System.Convert.ToInt32(liLocalComplexityFile * (liQuantityFile / 2.0))).ToString() + " of " + liQuantityFile.ToString();
                    lcNewRow["value"] = liCountFile.ToString() + " files";
                    lcNewRow["complexity"] = liLocalComplexityFile;
                    lcNewRow["iscustom"] = 0;
                    lcNewRow["shelper_tooltip"] = lcNewRow["name"].ToString();
                    // The tooltip is built with literal {br} tokens rather than real line breaks,
                    // and it lists the two bounds that were compared above.
                    lcNewRow["shelper_tooltip"] += "{br} (easy: " + liCriteriaFileLimit0.ToString() + " items){br}";
                    lcNewRow["shelper_tooltip"] += " (medium: " + liCriteriaFileLimit1.ToString() + " items){br}";
                    lcNewRow["shelper_tooltip"] += " (high: infinite items){br}";

                    // Criteria that reached level 1 or 2 have their name and value wrapped in
                    // strong tags, so the consumer renders these columns as HTML.
                    if (liLocalComplexityFile > 0)
                    {
                        lcNewRow["name"] = "<strong>" + lcNewRow["name"].ToString() + "</strong>";
                        lcNewRow["value"] = "<strong>" + lcNewRow["value"].ToString() + "</strong>";
                    }
                    lcComplexity.Rows.Add(lcNewRow);
                }

                // The registry, custom action, ODBC, services, hardware, system, source size and
                // personal files rows below repeat the file row's pattern, each with its own
                // count, level, weight and bounds.
                if (lcSettings.Select("sName='complexityregistry0'").Length != 0)
                {
                    DataRow lcNewRow = lcComplexity.NewRow();
                    lcNewRow["name"] = "Registry Keys";
                    lcNewRow["points"] = (System.Convert.ToInt32(liLocalComplexityRegistry * (liQuantityRegistry / 2.0))).ToString() + " of " + liQuantityRegistry.ToString();
                    lcNewRow["value"] = liCountRegistry.ToString() + " keys";
                    lcNewRow["complexity"] = liLocalComplexityRegistry;
                    lcNewRow["iscustom"] = 0;
                    lcNewRow["shelper_tooltip"] = lcNewRow["name"].ToString();
                    lcNewRow["shelper_tooltip"] += "{br} (easy: " + liCriteriaRegistryLimit0.ToString() + " keys){br}";
                    lcNewRow["shelper_tooltip"] += " (medium: " + liCriteriaRegistryLimit1.ToString() + " keys){br}";
                    lcNewRow["shelper_tooltip"] += " (high: infinite keys){br}";

                    if (liLocalComplexityRegistry > 0)
                    {
                        lcNewRow["name"] = "<strong>" + lcNewRow["name"].ToString() + "</strong>";
                        lcNewRow["value"] = "<strong>" + lcNewRow["value"].ToString() + "</strong>";
                    }
                    lcComplexity.Rows.Add(lcNewRow);
                }

                if (lcSettings.Select("sName='complexitycustomaction0'").Length != 0)
                {
                    DataRow lcNewRow = lcComplexity.NewRow();
                    lcNewRow["name"] = "Custom Actions";
                    lcNewRow["points"] = (System.Convert.ToInt32(liLocalComplexityCustomAction * (liQuantityCustomAction / 2.0))).ToString() + " of " + liQuantityCustomAction.ToString();
                    lcNewRow["value"] = liCountCustomAction.ToString() + " actions";
                    lcNewRow["complexity"] = liLocalComplexityCustomAction;
                    lcNewRow["iscustom"] = 0;
                    lcNewRow["shelper_tooltip"] = lcNewRow["name"].ToString();
                    lcNewRow["shelper_tooltip"] += "{br} (easy: " + liCriteriaCustomActionLimit0.ToString() + " actions){br}";
                    lcNewRow["shelper_tooltip"] += " (medium: " + liCriteriaCustomActionLimit1.ToString() + " actions){br}";
                    lcNewRow["shelper_tooltip"] += " (high: infinite actions){br}";

                    if (liLocalComplexityCustomAction > 0)
                    {
                        lcNewRow["name"] = "<strong>" + lcNewRow["name"].ToString() + "</strong>";
                        lcNewRow["value"] = "<strong>" + lcNewRow["value"].ToString() + "</strong>";
                    }
                    lcComplexity.Rows.Add(lcNewRow);
                }

                if (lcSettings.Select("sName='complexityodbc0'").Length != 0)
                {
                    DataRow lcNewRow = lcComplexity.NewRow();
                    lcNewRow["name"] = "ODBC Entries";
                    lcNewRow["points"] = (System.Convert.ToInt32(liLocalComplexityODBC * (liQuantityODBC / 2.0))).ToString() + " of " + liQuantityODBC.ToString();
                    lcNewRow["value"] = liCountODBC.ToString() + " entries";
                    lcNewRow["complexity"] = liLocalComplexityODBC;
                    lcNewRow["iscustom"] = 0;
                    lcNewRow["shelper_tooltip"] = lcNewRow["name"].ToString();
                    lcNewRow["shelper_tooltip"] += "{br} (easy: " + liCriteriaODBCLimit0.ToString() + " entries){br}";
                    lcNewRow["shelper_tooltip"] += " (medium: " + liCriteriaODBCLimit1.ToString() + " entries){br}";
                    lcNewRow["shelper_tooltip"] += " (high: infinite entries){br}";

                    if (liLocalComplexityODBC > 0)
                    {
                        lcNewRow["name"] = "<strong>" + lcNewRow["name"].ToString() + "</strong>";
                        lcNewRow["value"] = "<strong>" + lcNewRow["value"].ToString() + "</strong>";
                    }
                    lcComplexity.Rows.Add(lcNewRow);
                }

                if (lcSettings.Select("sName='complexityservices0'").Length != 0)
                {
                    DataRow lcNewRow = lcComplexity.NewRow();
                    lcNewRow["name"] = "Services";
                    lcNewRow["points"] = (System.Convert.ToInt32(liLocalComplexityServices * (liQuantityServices / 2.0))).ToString() + " of " + liQuantityServices.ToString();
                    lcNewRow["value"] = liCountServices.ToString() + " services";
                    lcNewRow["complexity"] = liLocalComplexityServices;
                    lcNewRow["iscustom"] = 0;
                    lcNewRow["shelper_tooltip"] = lcNewRow["name"].ToString();
                    lcNewRow["shelper_tooltip"] += "{br} (easy: " + liCriteriaServicesLimit0.ToString() + " services){br}";
                    lcNewRow["shelper_tooltip"] += " (medium: " + liCriteriaServicesLimit1.ToString() + " services){br}";
                    lcNewRow["shelper_tooltip"] += " (high: infinite services){br}";

                    if (liLocalComplexityServices > 0)
                    {
                        lcNewRow["name"] = "<strong>" + lcNewRow["name"].ToString() + "</strong>";
                        lcNewRow["value"] = "<strong>" + lcNewRow["value"].ToString() + "</strong>";
                    }
                    lcComplexity.Rows.Add(lcNewRow);
                }

                // The hardware value is labelled with the unit keys and is built from
                // liCountHardware.
                if (lcSettings.Select("sName='complexityhardware0'").Length != 0)
                {
                    DataRow lcNewRow = lcComplexity.NewRow();
                    lcNewRow["name"] = "Hardware entries";
                    lcNewRow["points"] = (System.Convert.ToInt32(liLocalComplexityHardware * (liQuantityHardware / 2.0))).ToString() + " of " + liQuantityHardware.ToString();
                    lcNewRow["value"] = liCountHardware.ToString() + " keys";
                    lcNewRow["complexity"] = liLocalComplexityHardware;
                    lcNewRow["iscustom"] = 0;
                    lcNewRow["shelper_tooltip"] = lcNewRow["name"].ToString();
                    lcNewRow["shelper_tooltip"] += "{br} (easy: " + liCriteriaHardwareLimit0.ToString() + " keys){br}";
                    lcNewRow["shelper_tooltip"] += " (medium: " + liCriteriaHardwareLimit1.ToString() + " keys){br}";
                    lcNewRow["shelper_tooltip"] += " (high: infinite keys){br}";

                    if (liLocalComplexityHardware > 0)
                    {
                        lcNewRow["name"] = "<strong>" + lcNewRow["name"].ToString() + "</strong>";
                        lcNewRow["value"] = "<strong>" + lcNewRow["value"].ToString() + "</strong>";
                    }
                    lcComplexity.Rows.Add(lcNewRow);
                }

                if (lcSettings.Select("sName='complexitysystem0'").Length != 0)
                {
                    DataRow lcNewRow = lcComplexity.NewRow();
                    lcNewRow["name"] = "System entries";
                    lcNewRow["points"] = (System.Convert.ToInt32(liLocalComplexitySystem * (liQuantitySystem / 2.0))).ToString() + " of " + liQuantitySystem.ToString();
                    lcNewRow["value"] = liCountSystem.ToString() + " keys";
                    lcNewRow["complexity"] = liLocalComplexitySystem;
                    lcNewRow["iscustom"] = 0;
                    lcNewRow["shelper_tooltip"] = lcNewRow["name"].ToString();
                    lcNewRow["shelper_tooltip"] += "{br} (easy: " + liCriteriaSystemLimit0.ToString() + " keys){br}";
                    lcNewRow["shelper_tooltip"] += " (medium: " + liCriteriaSystemLimit1.ToString() + " keys){br}";
                    lcNewRow["shelper_tooltip"] += " (high: infinite keys){br}";

                    if (liLocalComplexitySystem > 0)
                    {
                        lcNewRow["name"] = "<strong>" + lcNewRow["name"].ToString() + "</strong>";
                        lcNewRow["value"] = "<strong>" + lcNewRow["value"].ToString() + "</strong>";
                    }
                    lcComplexity.Rows.Add(lcNewRow);
                }

                if (lcSettings.Select("sName='complexitysourcesize0'").Length != 0)
                {
                    DataRow lcNewRow = lcComplexity.NewRow();
                    lcNewRow["name"] = "Source size";
                    lcNewRow["points"] = (System.Convert.ToInt32(liLocalComplexitySourcesize * (liQuantitySourceSize / 2.0))).ToString() + " of " + liQuantitySourceSize.ToString();
                    // The value shows the truncated per-element sum in the 1024*1024 unit,
                    // labelled MB, the same number that was compared with the bounds.
                    lcNewRow["value"] = liCountSourceSize.ToString() + " MB";
                    lcNewRow["complexity"] = liLocalComplexitySourcesize;
                    lcNewRow["iscustom"] = 0;
                    lcNewRow["shelper_tooltip"] = lcNewRow["name"].ToString();
                    lcNewRow["shelper_tooltip"] += "{br} (easy: " + liCriteriaSourcesizeLimit0.ToString() + " MB){br}";
                    lcNewRow["shelper_tooltip"] += " (medium: " + liCriteriaSourcesizeLimit1.ToString() + " MB){br}";
                    lcNewRow["shelper_tooltip"] += " (high: infinite MB){br}";

                    if (liLocalComplexitySourcesize > 0)
                    {
                        lcNewRow["name"] = "<strong>" + lcNewRow["name"].ToString() + "</strong>";
                        lcNewRow["value"] = "<strong>" + lcNewRow["value"].ToString() + "</strong>";
                    }
                    lcComplexity.Rows.Add(lcNewRow);
                }

                if (lcSettings.Select("sName='complexitypersonalfiles0'").Length != 0)
                {
                    DataRow lcNewRow = lcComplexity.NewRow();
                    lcNewRow["name"] = "Personal files";
                    lcNewRow["points"] = (System.Convert.ToInt32(liLocalComplexityPersonalfiles * (liQuantityPersonalFiles / 2.0))).ToString() + " of " + liQuantityPersonalFiles.ToString();
                    lcNewRow["value"] = liCountPersonalFiles.ToString() + " files";
                    lcNewRow["complexity"] = liLocalComplexityPersonalfiles;
                    lcNewRow["iscustom"] = 0;
                    lcNewRow["shelper_tooltip"] = lcNewRow["name"].ToString();
                    lcNewRow["shelper_tooltip"] += "{br} (easy: " + liCriteriaPersonalfilesLimit0.ToString() + " files){br}";
                    lcNewRow["shelper_tooltip"] += " (medium: " + liCriteriaPersonalfilesLimit1.ToString() + " files){br}";
                    lcNewRow["shelper_tooltip"] += " (high: infinite files){br}";

                    if (liLocalComplexityPersonalfiles > 0)
                    {
                        lcNewRow["name"] = "<strong>" + lcNewRow["name"].ToString() + "</strong>";
                        lcNewRow["value"] = "<strong>" + lcNewRow["value"].ToString() + "</strong>";
                    }
                    lcComplexity.Rows.Add(lcNewRow);
                }


                // Loads the client's custom criteria in iOrder order. For each one, the subquery
                // takes one iSeverity from its content rows that match lsPackageId exactly as
                // passed to the method, not the split id list. A criterion with no matching
                // content gets a NULL severity.
                DataTable lcCustomComplexityCriteria = lcDB.GetDataTable("SELECT *, " +
                                                                         "(SELECT TOP(1) [iSeverity] FROM [cus_CustomComplexityContent] " +
                                                                         "WHERE [cus_CustomComplexityContent].[customcomplexity_id]=[cus_CustomComplexity].[customcomplexity_id] " +
                                                                         "AND [package_id]='" + lsPackageId.Replace("'", "''") + "') [iSeverity] " +
                                                                         "FROM [cus_CustomComplexity] " +
                                                                         "WHERE [client_id]='" + lsClientId.Replace("'", "''") + "' " +
                                                                         "ORDER BY [iOrder] ASC", true);
                foreach (DataRow lcRow in lcCustomComplexityCriteria.Rows)
                {
                    // In this loop a custom criterion scores its own level, earned points and
                    // display row.
                    int liLocalComplexity = 0;
                    try
                    {
                        // A stored severity is one higher than the level: 1, 2 and 3 map to 0, 1
                        // and 2. A NULL severity gives an empty string, the parse throws, the
                        // catch keeps the level at 0, and that criterion earns no points.
                        liLocalComplexity = System.Convert.ToInt32(lcRow["iSeverity"].ToString()) - 1;
                    }
                    catch{ }

                    // A custom level can only raise the overall result, in either mode, and never
                    // lower it.
                    if (liLocalComplexity > liComplexity)
                    {
                        liComplexity = liLocalComplexity;
                    }

                    int liQuantity = 0;
                    try
                    {
                        // iQuantity is the custom criterion's weight. A missing or non-numeric
                        // value leaves it at 0, so that criterion earns no points.
                        liQuantity = System.Convert.ToInt32(lcRow["iQuantity"].ToString());
                    }
                    catch { }

                    // Custom points and weights are added after the advanced verdict was already
                    // decided, so they change only the "x of y" shown on the verdict row, not the
                    // level itself.
                    liComplexityPoints += System.Convert.ToInt32(liLocalComplexity * (liQuantity / 2.0));
                    liTotalPoints += liQuantity;

                    DataRow lcNewRow = lcComplexity.NewRow();
                    lcNewRow["name"] = lcRow["sComplexityTitle"].ToString();
                    lcNewRow["shelper_tooltip"] = lcRow["sComplexityTitle"].ToString();
                    // Custom rows show points only in advanced mode, and their value column is
                    // left empty because custom criteria carry no count.
                    if (liAdvancedCriteria == 1)
                    {
                        lcNewRow["points"] = (System.Convert.ToInt32(liLocalComplexity * (liQuantity / 2.0))).ToString() + " of " + liQuantity.ToString();
                    }
                    lcNewRow["value"] = "";
                    lcNewRow["complexity"] = liLocalComplexity;
                    lcNewRow["iscustom"] = 1;
                    lcNewRow["customcomplexity_id"] = lcRow["customcomplexity_id"].ToString();
                    // The raw severity is copied as returned by the query, so it can be DBNull
                    // when the package has no content for this criterion.
                    lcNewRow["iSeverity"] = lcRow["iSeverity"];
                    lcNewRow["sEasyTitle"] = lcRow["sEasyTitle"].ToString();
                    lcNewRow["sMediumTitle"] = lcRow["sMediumTitle"].ToString();
                    lcNewRow["sHighTitle"] = lcRow["sHighTitle"].ToString();

                    lcComplexity.Rows.Add(lcNewRow);
                }

                // A complexityfixed meta row for the package replaces everything computed above,
                // including custom raises. A non-numeric value is ignored and the computed level
                // is kept.
                DataTable lcComplexityFixed = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements_Meta] WHERE [package_id]='" + lsPackageId.Replace("'", "''") + "' AND [sName]='complexityfixed'", true);
                if (lcComplexityFixed.Rows.Count > 0)
                {
                    try
                    {
                        liComplexity = System.Convert.ToInt32(lcComplexityFixed.Rows[0]["sValue"].ToString());
                    }
                    catch { }
                }

                // The verdict row is appended last, and only when at least one criterion row
                // exists. An enabled client with no criteria and no custom rows therefore gets an
                // empty table, even though liComplexity is still set.
                if (lcComplexity.Rows.Count > 0)
                {
                    DataRow lcNewRowTotal = lcComplexity.NewRow();
                    lcNewRowTotal["name"] = "<strong>Final verdict</strong>";
                    lcNewRowTotal["shelper_tooltip"] = "";
                    if (liAdvancedCriteria == 1)
                    {
                        // In advanced mode the tooltip lists the two point levels that the earned
                        // points were compared against.
                        lcNewRowTotal["shelper_tooltip"] += "(easy: " + liLevelEasy.ToString() + " points){br}";
                        lcNewRowTotal["shelper_tooltip"] += " (medium: " + liLevelMedium.ToString() + " points){br}";
                        lcNewRowTotal["shelper_tooltip"] += " (high: infinite files){br}";
                    }
                    lcNewRowTotal["iscustom"] = 0;
                    if (liAdvancedCriteria == 1)
                    {
                        // The totals include custom criteria, for example built-in "3 of 10" plus
                        // a custom level 2 with weight 4 gives "7 of 14".
                        lcNewRowTotal["points"] = "<strong>" + liComplexityPoints + " of " + liTotalPoints + "</strong>";
                    }
                    
                    // Only the levels 0 to 2 get a verdict text. A fixed value outside that range
                    // leaves value and tooltip unchanged, while complexity still receives the
                    // number. In simple mode the tooltip is replaced by the plain verdict word.
                    switch (liComplexity)
                    {
                        case 0:
                            lcNewRowTotal["value"] = "<strong>easy</strong>";
                            if (liAdvancedCriteria == 0)
                            {
                                lcNewRowTotal["shelper_tooltip"] = "easy";
                            }
                            break;
                        case 1:
                            lcNewRowTotal["value"] = "<strong>medium</strong>";
                            if (liAdvancedCriteria == 0)
                            {
                                lcNewRowTotal["shelper_tooltip"] = "medium";
                            }
                            break;
                        case 2:
                            lcNewRowTotal["value"] = "<strong>high</strong>";
                            if (liAdvancedCriteria == 0)
                            {
                                lcNewRowTotal["shelper_tooltip"] = "high";
                            }
                            break;
                    }
                    lcNewRowTotal["complexity"] = liComplexity;
                    lcComplexity.Rows.Add(lcNewRowTotal);
                }

                //
                // Format rows
                //
                foreach (DataRow lcRow in lcComplexity.Rows)
                {
                    // This loop runs over every row, verdict included. In simple mode all points
                    // text is cleared, so points appear only in advanced mode.
                    if (liAdvancedCriteria == 0)
                    {
                        lcRow["points"] = "";
                    }

                    // The icon path joins lsWebImageRoot with the row's level, for example level 1
                    // gives lsWebImageRoot + "symbol_packcomplexity_1_16.png". No separator is
                    // inserted, so the root must supply its own.
                    lcRow["shelper_complexity"] = lsWebImageRoot + "symbol_packcomplexity_" + lcRow["complexity"].ToString() + "_16.png";
                }
            }
            // Reached on both the gated and the full path, so the connection opened at the start
            // is switched off before the table is returned.
            lcDB.Connected = false;
            return lcComplexity;
        }
    }
}
