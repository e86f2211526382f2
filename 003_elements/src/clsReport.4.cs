/*
 * Builds report data for a software package from SQL tables. There are two outputs: a table of
 * per-OS compatibility rows and a display title. GetCompatibility finds the package's client and
 * walks the client's OS templates in iOrder. For each template it gathers severities from the
 * calculated package result, a shim exe or MSI record and a per-OS meta value, then combines them
 * with GetCompatibilityFinal into an icon path beside an HTML description. GetPackageTitle builds
 * a manufacturer/product/version title, which a release title or a folder name from the crawler
 * path may replace, then cuts it to 100 characters and HTML-encodes it. Every query is built by
 * concatenation, with each value passed through EscapeSqlLiteral.
 */
using System;
using System.Linq;
using System.Data;

namespace elements
{
    public partial class clsReport
    {

        /// <summary>
        /// Returns dt2, which holds one row per OS template that is linked to the package's client
        /// and still found in ele_CodeOSTemplates. Each row carries the OS title, an HTML value and
        /// a severity icon path under lsWebImageRoot.
        /// </summary>
        public DataTable GetCompatibility(string lsPackageId, clsDB lcDB, string lsWebImageRoot, ref int liCompatibility)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("name", typeof(string));
            dt.Columns.Add("value", typeof(string));
            dt.Columns.Add("compatibility", typeof(int));
            dt.Columns.Add("shelper_compatibility", typeof(string));

            var loDBLocal = lcDB;
            // The connection is switched on before the first query; GetCompatibility switches lcDB
            // off again just before returning.
            loDBLocal.Connected = true;
            // Only client_id is read from this row. When the package is unknown, lsClientId stays
            // empty, and the shim relation query below then matches client_id ''.
            DataTable ldt = loDBLocal.GetDataTable("SELECT [client_id], [sType] FROM [ele_SyncElements] WHERE [sIdentifier]='" + EscapeSqlLiteral(lsPackageId) + "'", true);
            string lsClientId = "";
            if (ldt.Rows.Count > 0)
            {
                lsClientId = ldt.Rows[0]["client_id"].ToString();
            }

            // The ID list comes from GetPackageIDsFromPackageID on a cloned connection. An ID
            // containing ';' overrides that list with its own parts, so "a;b" gives ["a","b"].
            string[] lar_asPackageIds = GetPackageIDsFromPackageID(lsPackageId, lcDB.Clone());
            if (lsPackageId.Contains(";"))
            {
                lar_asPackageIds = lsPackageId.Split(Convert.ToChar(";"));
            }

            string sqlkw = "";
            foreach (var pkgidloop in lar_asPackageIds)
            {
                sqlkw = sqlkw + "[sIdentifier]='" + EscapeSqlLiteral(pkgidloop) + "' OR ";
            }
            // Cutting the last three characters drops the trailing "OR ". For ["a","b"] the result
            // is "([sIdentifier]='a' OR [sIdentifier]='b' ) ". An empty array would make Substring
            // throw, because the length to take is then -3.
            sqlkw = "(" + sqlkw.Substring(0, sqlkw.Length - 3) + ") ";

            // The OS templates linked to the client are ordered by iOrder, and this order becomes
            // the row order of the returned table.
            DataTable ltdt1 = lcDB.GetDataTable("SELECT * FROM [cus_ShimRelation] JOIN [ele_CodeOSTemplates] ON [ele_CodeOSTemplates].[os_id]=[cus_ShimRelation].[os_id] WHERE [client_id]='" + EscapeSqlLiteral(lsClientId) + "' ORDER BY [iOrder] ASC", true);

            DataTable dt2 = new DataTable();
            dt2.Columns.Add("name", typeof(string));
            dt2.Columns.Add("value", typeof(string));
            dt2.Columns.Add("compatibility", typeof(int));
            dt2.Columns.Add("shelper_compatibility", typeof(string));
            foreach (DataRow ldr in ltdt1.Rows)
            {
                DataRow _ldr2 = dt2.NewRow();
                clsReport loRPT = new clsReport("");
                clsString lcStr = new clsString();

                // The package row is read again on every pass so that manufacturer and product
                // name are available for the shim lookup.
                ldt = loDBLocal.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + EscapeSqlLiteral(lsPackageId) + "'", true);
                string lsManufacturer = "";
                string lsProductName = "";
                //package info
                if (ldt.Rows.Count > 0)
                {
                    lsManufacturer = ldt.Rows[0]["sManufacturer"].ToString();
                    lsProductName = ldt.Rows[0]["sProductName"].ToString();
                }

                //get OS Info
                ldt = loDBLocal.GetDataTable("SELECT * FROM [ele_CodeOSTemplates] WHERE [os_id]='" + EscapeSqlLiteral(ldr["os_id"].ToString()) + "'", true);
                // When no template row exists for this os_id, the pass adds nothing to dt2, so the
                // OS is silently left out.
                if (ldt.Rows.Count > 0)
                {
                    DataTable ldtShimRelation = new DataTable();
                    ldtShimRelation.Columns.Add("package_id", typeof(string));
                    ldtShimRelation.Columns.Add("shimpackage_id", typeof(string));
                    ldtShimRelation.Columns.Add("sValue", typeof(string));
                    ldtShimRelation.Columns.Add("iSeverityMicrosoft", typeof(int));
                    ldtShimRelation.Columns.Add("exe_id", typeof(string));

                    string lsMainPackage = "";

                    #region "Make Shim Relation Table from real data"
                    // The shim relation table is filled only when the package has a manufacturer;
                    // otherwise it stays empty.
                    if (lsManufacturer != "")
                    {
                        // The packagechild_id of the first dependency row of either listed type
                        // becomes the main package, lowercased before it is handed to the shim
                        // table lookup.
                        DataTable dtRelation = loDBLocal.GetDataTable("select * from [ele_Dependency] where ([dependencytype_id]='5cd52b5e-3424-4cfc-a3c4-54e18f60cbbf' OR [dependencytype_id]='49E9848C-571D-493D-8667-886947D348AF') and package_id='" + EscapeSqlLiteral(lsPackageId) + "'", true);
                        if (dtRelation.Rows.Count > 0)
                        {
                            lsMainPackage = dtRelation.Rows[0]["packagechild_id"].ToString().ToLower();
                        }

                        dtRelation = loRPT.GetCompatibilityShimTable(loDBLocal.Clone(), lsManufacturer, lsProductName, ldr["os_id"].ToString(), lsClientId, lsMainPackage);

                        // Any error while copying, such as a missing column, is swallowed, and the
                        // rows copied so far are kept.
                        try
                        {
                            foreach (DataRow dr in dtRelation.Rows)
                            {
                                DataRow lrnew = ldtShimRelation.NewRow();
                                lrnew["package_id"] = lsPackageId;
                                lrnew["shimpackage_id"] = dr["package_id"];
                                lrnew["iSeverityMicrosoft"] = dr["iProblemSeverity"];
                                lrnew["sValue"] = dr["sValue"];
                                lrnew["exe_id"] = dr["exe_id"];
                                ldtShimRelation.Rows.Add(lrnew);
                            }
                        }
                        catch { }
                    }
                    #endregion

                    #region "Handling Duplicates"
                    string lsVals = "";
                    foreach (DataRow dr in ldtShimRelation.Rows)
                    {
                        // Rows are compared only with the row just before them, so only a change
                        // in sValue from one row to the next counts as a new value. Equal values
                        // that are not adjacent are each handled again.
                        if (dr["sValue"].ToString() != lsVals)
                        {
                            // Quotes and angle brackets are stripped from the value.
                            string lsSValue = dr["sValue"].ToString().Replace("'", "").Replace("<", "").Replace(">", "");
                            string sExeId = dr["exe_id"].ToString();
                            int iProblemSeverity = -1;
                            try
                            {
                                // A severity that is not an integer leaves iProblemSeverity at -1.
                                iProblemSeverity = Convert.ToInt32(dr["iSeverityMicrosoft"].ToString());
                            }
                            catch { }
                        }
                        lsVals = dr["sValue"].ToString();

                    }
                    #endregion

                    // ldt still holds the ele_CodeOSTemplates result at this point. The title must
                    // be read before the dependency query below reuses ldt.
                    string lsTitle = ldt.Rows[0]["sTitle"].ToString();
                    string lsShimExeId = "";
                    string lsShimMSIId = "";
                    string lsAppHelpId = "";
                    string lsAppHelpHtml = "";
                    // A value of -1 means no severity was found from that source.
                    // liSeverityMicrosoft is not assigned again and reaches GetCompatibilityFinal
                    // as -1.
                    int liSeverityPackage = -1;
                    int liSeverityApp = -1;
                    int liSeverityMeta = -1;
                    int liSeverityMicrosoft = -1;
                    int severity = -1;

                    #region "Get Severities"
                    //package
                    string lsCompShimHtml = loRPT.GetCompatibilityCalculated(lsPackageId, lcDB, lsWebImageRoot, lsClientId, ldr["os_id"].ToString(), ref liSeverityPackage);

                    // The connection is set on again after GetCompatibilityCalculated, which was
                    // given lcDB, before more queries run on loDBLocal.
                    loDBLocal.Connected = true;
                    //dependency 
                    ldt = loDBLocal.GetDataTable("SELECT * FROM [ele_Dependency] WHERE [dependencytype_id]='49e9848c-571d-493d-8667-886947d348af' AND [package_id]='" + EscapeSqlLiteral(lsPackageId) + "'", true);
                    if (ldt.Rows.Count > 0)
                    {
                        // Only the first matching dependency row supplies the shim exe ID.
                        lsShimExeId = ldt.Rows[0]["packagechild_id"].ToString();
                    }

                    //exe
                    if (lsShimExeId != "")
                    {
                        // An ele_ShimExe row counts only if its package_id is listed in
                        // ele_SyncShimRelation for the current OS.
                        ldt = loDBLocal.GetDataTable("SELECT * FROM [ele_ShimExe] WHERE [exe_id]='" + EscapeSqlLiteral(lsShimExeId) + "' AND (SELECT COUNT(*) FROM [ele_SyncShimRelation] WHERE [os_id]='" + EscapeSqlLiteral(ldr["os_id"].ToString()) + "' AND [sIdentifier]=[ele_ShimExe].[package_id])>0", true);
                        if (ldt.Rows.Count > 0)
                        {
                            string lsVendor = ldt.Rows[0]["sVendor"].ToString();
                            string lsAppName = ldt.Rows[0]["sAppName"].ToString();
                            lsAppHelpId = ldt.Rows[0]["sHTMLHelpID"].ToString();
                            // Convert.ToInt32 throws on a non-numeric iProblemSeverity, and no
                            // catch surrounds it here.
                            liSeverityApp = Convert.ToInt32(ldt.Rows[0]["iProblemSeverity"].ToString());
                        }
                    }

                    //dependency 
                    ldt = loDBLocal.GetDataTable("SELECT * FROM [ele_Dependency] WHERE [dependencytype_id]='5cd52b5e-3424-4cfc-a3c4-54e18f60cbbf' AND [package_id]='" + EscapeSqlLiteral(lsPackageId) + "'", true);
                    if (ldt.Rows.Count > 0)
                    {
                        lsShimMSIId = ldt.Rows[0]["packagechild_id"].ToString();
                    }

                    //MSI
                    if (lsShimMSIId != "")
                    {
                        // The MSI lookup runs after the exe lookup. When both match, the MSI
                        // record's help ID and severity overwrite the exe's values.
                        ldt = loDBLocal.GetDataTable("SELECT * FROM [ele_ShimMSIPackage] WHERE [exe_id]='" + EscapeSqlLiteral(lsShimMSIId) + "' AND (SELECT COUNT(*) FROM [ele_SyncShimRelation] WHERE [os_id]='" + EscapeSqlLiteral(ldr["os_id"].ToString()) + "' AND [sIdentifier]=[ele_ShimMSIPackage].[package_id])>0", true);
                        if (ldt.Rows.Count > 0)
                        {
                            lsAppHelpId = ldt.Rows[0]["sHTMLHelpID"].ToString();
                            string lsVendor = ldt.Rows[0]["sVendor"].ToString();
                            string lsAppName = ldt.Rows[0]["sAppName"].ToString();
                            liSeverityApp = Convert.ToInt32(ldt.Rows[0]["iProblemSeverity"].ToString());
                        }
                    }

                    //meta severity
                    ldt = loDBLocal.GetDataTable("SELECT * FROM [ele_SyncElements_Meta] WHERE [sName]='severity" + EscapeSqlLiteral(ldr["os_id"].ToString()) + "' AND [package_id]='" + EscapeSqlLiteral(lsPackageId) + "'", true);
                    // The meta row name is "severity" followed by the os_id, so an os_id of "X" is
                    // looked up as "severityX".
                    if (ldt.Rows.Count > 0)
                    {
                        // The meta value must parse as an integer, or Convert.ToInt32 throws.
                        liSeverityMeta = Convert.ToInt32(ldt.Rows[0]["sValue"].ToString());
                    }

                    //Obtain AppHelp Details
                    if (lsAppHelpId != "")
                    {
                        // AppHelp details are fetched only when an exe or MSI record supplied a
                        // help ID.
                        ldt = loDBLocal.GetDataTable("SELECT * FROM [ele_ShimAppHelp] WHERE [htmlhelp_id]='" + EscapeSqlLiteral(lsAppHelpId) + "'", true);
                        if (ldt.Rows.Count > 0)
                        {
                            lsAppHelpHtml = lsAppHelpHtml + ldt.Rows[0]["sAppHelpDetails"].ToString();
                        }
                    }


                    //get printable severity
                    severity = loRPT.GetCompatibilityFinal(liSeverityApp, liSeverityMicrosoft, liSeverityPackage, liSeverityMeta);

                    #endregion

                    #region "Populate Result"
                    // The name column holds the OS template title, not the package title.
                    _ldr2["name"] = lsTitle;

                    //value in HTML
                    _ldr2["value"] = lsCompShimHtml;
                    // The value is the calculated package HTML followed by any AppHelp HTML.
                    _ldr2["value"] = _ldr2["value"].ToString() + lsAppHelpHtml;
                    // A value that is empty or made only of spaces is replaced by the default "no
                    // issues" text.
                    if (_ldr2["value"].ToString().Replace(" ", "") == "")
                    {
                        _ldr2["value"] = "No compatibility issues have been found.";
                    }

                    //value for shelper icon
                    _ldr2["shelper_compatibility"] = lsWebImageRoot + "severity" + severity.ToString() + "_16.png";

                    // The row is added only inside the template-found branch, which keeps one row
                    // per matched OS.
                    dt2.Rows.Add(_ldr2);
                    #endregion
                }
            }
            // This switches off the connection the caller passed in, so the caller has to set
            // Connected again before reusing lcDB.
            lcDB.Connected = false;
            return dt2;
        }

        /// <summary>
        /// Returns an empty string when no ele_SyncElements row matches the ID. Otherwise it
        /// returns a title of at most 100 characters before HTML encoding.
        /// </summary>
        public string GetPackageTitle(string lsPackageId, ref clsDB lcDB)
        {
            clsString loClsString = new clsString();

            string lintCat = "";
            string strName = "";

            // The subquery attaches the first crawler file name for the package as the
            // sFullFileName column.
            DataTable loPackage = lcDB.GetDataTable("SELECT *, (SELECT TOP(1) [sFullFileName] FROM [ele_SyncElements_CrawlerHelper] WHERE [package_id]=[sIdentifier]) [sFullFileName] FROM [ele_SyncElements] WHERE [sIdentifier]='" + EscapeSqlLiteral(lsPackageId) + "'", true);

            if (loPackage.Rows.Count > 0)
            {
                DataTable dt = lcDB.GetDataTable("SELECT * FROM [cus_CustomFieldContent] WHERE [package_id]='" + EscapeSqlLiteral(lsPackageId) + "'", true);
                string strCustomField = "";
                if (dt.Rows.Count > 0)
                {
                    strCustomField = dt.Rows[0]["sValue"].ToString();
                }

                // Trim removes only the outer spaces. Manufacturer "X", an empty product and
                // version "1.0" give "X  1.0", with the inner double space kept.
                lintCat = (loPackage.Rows[0]["sManufacturer"].ToString() + " " + loPackage.Rows[0]["sProductName"].ToString() + " " + loPackage.Rows[0]["sProductVersion"].ToString()).Trim();
                if (strCustomField != "")
                {
                    // The first custom field value found for the package is appended after a
                    // space.
                    lintCat = lintCat + " " + strCustomField;
                }

                // This lists the wrapper's child elements with their own type and first crawler
                // path. It is used below to find the child of a wrapper.
                DataTable ldt = lcDB.GetDataTable("SELECT [ele_SyncElements_Wrapper].*, [ele_SyncElements].[sManufacturer], [ele_SyncElements].[sProductName], [ele_SyncElements].[sProductVersion], [ele_SyncElements].[sType], (SELECT TOP(1) sFullFileName FROM [ele_SyncElements_CrawlerHelper] WHERE [ele_SyncElements_CrawlerHelper].[package_id]=[ele_SyncElements_Wrapper].[child_id]) [shelper_fullpath], [architecture_id], [origin_id] FROM [ele_SyncElements_Wrapper] JOIN [ele_SyncElements] ON [ele_SyncElements].[sIdentifier]=[ele_SyncElements_Wrapper].[child_id] WHERE [ele_SyncElements_Wrapper].[package_id]='" + EscapeSqlLiteral(loPackage.Rows[0]["sIdentifier"].ToString()) + "'", true);

                var lsPath = "";
                var lsSource = "";
                var lsTrace = "";
                int liFolderNo = -1;
                // For a wrapper, the share and path data come from its first child. Any other type
                // uses its own crawler row.
                if (loPackage.Rows[0]["sType"].ToString().ToLower() == "wrapper")
                {
                    var lsChildId = "";
                    DataRow[] filtered = null;
                    try
                    {
                        // A failing Select leaves filtered null. The next block then fails as
                        // well, that error is swallowed too, and lsChildId stays empty.
                        filtered = ldt.Select("package_id='" + EscapeSqlLiteral(loPackage.Rows[0]["sIdentifier"].ToString()) + "'");
                    }
                    catch { }

                    try
                    {
                        if (filtered.Length > 0) lsChildId = filtered[0]["child_id"].ToString();
                    }
                    catch { }

                    try
                    {
                        if (lsChildId != "")
                        {
                            DataTable ldt1 = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements_CrawlerHelper] JOIN [ele_SyncShares] ON [ele_SyncShares].[share_id]=[ele_SyncElements_CrawlerHelper].[share_id] WHERE package_id='" + EscapeSqlLiteral(lsChildId) + "'", true);
                            if (ldt1.Rows.Count > 0)
                            {
                                // iGroupName is expected to be an int and ssharetype a string. A
                                // failed cast is swallowed, keeping only the values assigned
                                // before it.
                                liFolderNo = (int)ldt1.Rows[0]["iGroupName"];
                                lsSource = (string)ldt1.Rows[0]["ssharetype"];
                                lsTrace = ldt1.Rows[0]["sFullFileName"].ToString();
                            }
                            ldt1 = null;
                        }
                    }
                    catch { }
                }
                else
                {
                    try
                    {
                        // Same share lookup as for a wrapper child, but keyed by the package's own
                        // identifier.
                        DataTable ldt1 = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements_CrawlerHelper] JOIN [ele_SyncShares] ON [ele_SyncShares].[share_id]=[ele_SyncElements_CrawlerHelper].[share_id] WHERE package_id='" + EscapeSqlLiteral(loPackage.Rows[0]["sIdentifier"].ToString()) + "'", true);
                        if (ldt1.Rows.Count > 0)
                        {
                            liFolderNo = (int)ldt1.Rows[0]["iGroupName"];
                            lsSource = (string)ldt1.Rows[0]["ssharetype"];
                            lsTrace = ldt1.Rows[0]["sFullFileName"].ToString();
                        }
                        ldt1 = null;
                    }
                    catch { }
                }

                // For packages from a deliveries share, the title can be replaced by release data.
                // The product name is used as the release ID to match.
                if (lsSource.ToLower() == "deliveriessource")
                {
                    string _lSFullFileLocal = loPackage.Rows[0]["sFullFileName"].ToString();
                    try
                    {
                        _lSFullFileLocal = loPackage.Rows[0]["sProductName"].ToString();
                    }
                    catch { }

                    // When a release matches, its manufacturer, product, version and title replace
                    // the title built so far.
                    DataTable dt1 = lcDB.GetDataTable("SELECT * FROM [pe_software] JOIN [pe_Manufacturer] ON [pe_Manufacturer].[ManufacturerID]=[pe_Software].[ManufacturerID] JOIN [pe_Architecture] ON [pe_Architecture].[ArchitectureId]=[pe_Package].[ArchitectureId] WHERE (SELECT TOP(1) [pe_release].[releaseid] FROM [pe_release] JOIN [pe_package] ON [pe_package].[packageid]=[pe_Release].[packageid] WHERE [pe_Package].[softwareid]=[pe_Software].[softwareid] AND [pe_Release].[releaseid]='" + EscapeSqlLiteral(_lSFullFileLocal) + "') IS NOT NULL", true);
                    if (dt1.Rows.Count > 0)
                    {
                        lintCat = dt1.Rows[0]["ManufacturerTitle"].ToString() + " " + dt1.Rows[0]["Product"].ToString() + " " + dt1.Rows[0]["Version"].ToString() + " " + dt1.Rows[0]["Title"].ToString();
                    }
                    dt1 = null;
                }
                else if (liFolderNo > 0)
                {
                    // Both branches start from the crawler path lsTrace. Any failure below leaves
                    // lsPath equal to the whole path.
                    try
                    {
                        if (loPackage.Rows[0]["sType"].ToString().ToLower() == "wrapper")
                        {
                            var lsChildId = "";
                            DataRow[] filtered = null;
                            try
                            {
                                filtered = ldt.Select("package_id='" + EscapeSqlLiteral(loPackage.Rows[0]["sIdentifier"].ToString()) + "'");
                            }
                            catch { }

                            try
                            {
                                if (filtered.Length > 0) lsChildId = filtered[0]["child_id"].ToString();
                            }
                            catch { }

                            lsPath = lsTrace;
                        }
                        else
                        {
                            lsPath = lsTrace;
                        }
                        // The first three characters, typically a drive prefix, are skipped, then
                        // the path is split on backslashes and the iGroupName-th part is taken.
                        // For "C:\a\b\c.exe" with liFolderNo 1, this gives "a\b\c.exe", then
                        // ["a","b","c.exe"], then "b". An index past the end throws and is caught.
                        lsPath = lsPath.Substring(3, lsPath.Length - 3).Split(Convert.ToChar(@"\"))[liFolderNo];
                    }
                    catch
                    {

                    }
                    // Once a folder number is known, the folder name, or the full path on failure,
                    // replaces the composed title.
                    lintCat = lsPath;
                }

                strName = lintCat;
                // The title is cut to 100 characters before HTML encoding, so the encoded string
                // can be longer than 100.
                if (strName.Length > 100)
                {
                    strName = strName.Substring(0, 100);
                }
                strName = loClsString.ConvertIntoHTMLCharacters(strName);
                loPackage = null;
            }
            loClsString = null;
            return strName;
        }
    }
}
