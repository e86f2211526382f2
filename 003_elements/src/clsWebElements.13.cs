/*
 * Builds the data tables and HTML fragments behind software-list and robot-report views from the
 * database and local XML files. The two software-list methods share one pattern: open a clsDB
 * connection with READ UNCOMMITTED, look up the client id, run one large join, add helper columns,
 * and fill those columns per row by comparing release versions. The robot-report methods either
 * load a timeline table or turn a caller's DataTable into an HTML string. Most of them read
 * translations from the second table of content\menu.xml. Each database method sets the isolation
 * level back to READ COMMITTED and disconnects before it returns.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        private static string EncodeJsStringLiteral(string lsValue)
        {
            StringBuilder loResult = new StringBuilder();
            // A null input is treated as empty, so the result is an empty string rather than an
            // exception.
            foreach (char lcChar in lsValue ?? "")
            {
                if (lcChar < 128 && char.IsLetterOrDigit(lcChar)) { loResult.Append(lcChar); }
                else { loResult.Append("\\u").Append(((int)lcChar).ToString("x4")); }
            }
            return loResult.ToString();
        }

        /// <summary>
        /// Returns every software-group content row linked to one profile, with helper columns that
        /// tell the view whether an item has a newer release. It needs a connection string, and it
        /// uses the application path to build icon URLs. Rows come back in relation order, then
        /// content order.
        /// </summary>
        public static DataTable profileGetDataSoftwareListContentForProfile(string lsProfileId, string lsLanguage, string lsConnectionString, string lsAppliationPath, string lsMapPath)
        {
            // GET CLIENTID FROM PROFILE
            clsDB loDataProvider = new clsDB("");
            loDataProvider.ConnectionString = lsConnectionString;
            loDataProvider.TimeOut = 1800;
            loDataProvider.Connected = true;
            // The level is set per session on this connection and is reset near the end. Lookups
            // here read rows without waiting on locks, so they may include uncommitted changes.
            loDataProvider.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsClientId = "";
            // Single quotes in the id are doubled for the SQL literal. If several rows match, the
            // last one's client_id wins. If none match, the id stays "", which differs from the
            // hard-coded id below, so the version checks still run.
            foreach (DataRow loRow in loDataProvider.GetDataTable("SELECT * FROM pe_profile where profile_id='" + (lsProfileId ?? "").Replace("'", "''") + "'").Rows)
            {
                lsClientId = loRow["client_id"].ToString();
            }

            DataTable loPackageStoreSoftwareTable = new DataTable();

            string lsSql = "";
            // The alias igrouporder exposes the content row's own order next to the many columns
            // that "select *" brings back. Left outer joins keep content rows that have no deploy,
            // release or package, leaving those columns DBNull.
            lsSql += "select *, pe_softwaregroupcontent.iOrder [igrouporder] from pe_softwaregroup ";
            lsSql += "join pe_softwaregrouprelation on pe_softwaregroup.softwaregroup_id=pe_SoftwareGroupRelation.softwaregroup_id  ";
            lsSql += "join pe_profile on pe_profile.profile_id=pe_SoftwareGroupRelation.profile_id  ";
            lsSql += "join pe_SoftwareGroupContent on pe_SoftwareGroupContent.softwaregroup_id=pe_SoftwareGroup.softwaregroup_id ";
            lsSql += "left outer join pe_DeployXML on pe_DeployXML.DeployID=pe_SoftwareGroupContent.deploy_id ";
            lsSql += "left outer join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID ";
            lsSql += "left outer join pe_Package on pe_Package.PackageID=pe_Release.PackageID ";
            lsSql += "left outer join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID ";
            lsSql += "left outer join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
            lsSql += "left outer join pe_ProductivePackage on pe_ProductivePackage.Id=pe_Release.ReleaseID ";
            lsSql += "left outer join pe_Architecture on pe_Architecture.ArchitectureID=pe_Package.ArchitectureID ";
            lsSql += "where pe_softwaregrouprelation.profile_id='" + (lsProfileId ?? "").Replace("'", "''") + "' ";
            lsSql += "order by pe_SoftwareGroupRelation.iOrder asc, pe_SoftwareGroupContent.iOrder asc ";

            DataTable resultsDataTable = loDataProvider.GetDataTable(lsSql);
            // These columns are filled only by the version checks below. They remain DBNull for
            // rows that no check marks, including every row of the excluded client.
            resultsDataTable.Columns.Add("shelper_originalsoftwareid", typeof(System.String));
            resultsDataTable.Columns.Add("shelper_imageurl", typeof(System.String));
            resultsDataTable.Columns.Add("shelper_localversion", typeof(System.String));
            resultsDataTable.Columns.Add("shelper_targetversion", typeof(System.String));
            resultsDataTable.Columns.Add("shelper_targetdeployid", typeof(System.String));
            resultsDataTable.Columns.Add("bhelper_visible", typeof(System.Boolean));

            clsString loString = new clsString();
            // All package, release and deploy rows are loaded once and filtered in memory for each
            // result row, instead of running one query per row.
            DataTable loSoftwareList = loDataProvider.GetDataTable("SELECT * FROM [pe_Package] JOIN [pe_Release] ON [pe_Release].[PackageId]=[pe_Package].[PackageId] JOIN [pe_DeployXML] ON [pe_DeployXML].[ReleaseId]=[pe_Release].[ReleaseId] ");

            foreach (DataRow loRow in resultsDataTable.Rows)
            {
                // Rows of this one hard-coded client id skip every version check and keep DBNull
                // helper columns.
                if (lsClientId.ToLower() != "e2ef5b9c-2757-4399-94b3-9042134c3284")
                {
                    // GET LATEST VERSION
                    string lsLatestVersion = "";
                    string lsLatestDeployId = "";
                    // Finds the highest release among all deploys of the row's software id and
                    // remembers that deploy's id. A DBNull softwareid turns into the filter
                    // softwareid=''.
                    foreach (DataRow loRowLookup in loSoftwareList.Select("softwareid='" + loRow["softwareid"].ToString() + "'"))
                    {
                        try
                        {
                            Version loVersionCompare = new Version(clsString.GetCalculatedVersion(loRowLookup["ReleaseName"].ToString()));
                            Version loVersionCompare2 = new Version(clsString.GetCalculatedVersion(lsLatestVersion));
                            if (loVersionCompare.CompareTo(loVersionCompare2) > 0)
                            {
                                lsLatestVersion = clsString.GetCalculatedVersion(loRowLookup["ReleaseName"].ToString());
                                lsLatestDeployId = loRowLookup["deployid"].ToString();
                            }
                        }
                        catch { }
                    }
                    // Before any later overrides, the local version is the latest calculated
                    // release found, or "" when the lookups matched nothing or none parsed.
                    loRow["shelper_localversion"] = lsLatestVersion;
                    loRow["shelper_targetdeployid"] = lsLatestDeployId;

                    string lsOriginalSoftwareId = "";
                    // The catch keeps the id as "" if the joined result has no originalsoftwareid
                    // column.
                    try
                    {
                        lsOriginalSoftwareId = loRow["originalsoftwareid"].ToString();
                    }
                    catch { }

                    try
                    {
                        // Looks for package-store entries with the row's original software id.
                        // Each entry whose calculated release differs from the local version marks
                        // the row for a cloud download. When several entries match, the last
                        // differing one sets the target version.
                        DataRow[] loRows = loPackageStoreSoftwareTable.Select("softwareid='" + lsOriginalSoftwareId + "'");
                        if (loRows.Length > 0)
                        {
                            // SOFTWARE ID SPECIFIC

                            foreach (DataRow loRowPackageStore in loRows)
                            {
                                string lsTargetVersion = "";
                                try
                                {
                                    lsTargetVersion = clsString.GetCalculatedVersion(loRowPackageStore["ReleaseName"].ToString());
                                }
                                catch { }
                                string lsLocalVersion = "";
                                try
                                {
                                    lsLocalVersion = loRow["shelper_localversion"].ToString();
                                }
                                catch { }

                                if (lsTargetVersion != "0.0.0.0" && lsLocalVersion != "0.0.0.0")
                                {
                                    if (lsTargetVersion != lsLocalVersion)
                                    {
                                        loRow["shelper_originalsoftwareid"] = loRow["originalsoftwareid"].ToString();
                                        loRow["shelper_imageurl"] = lsAppliationPath + "/Content/images/downloadfromcloud.png";
                                        loRow["shelper_targetversion"] = lsTargetVersion;
                                        loRow["bhelper_visible"] = true;
                                    }
                                }
                            }
                        }
                    }
                    catch { }

                    try
                    {
                        // A second match by manufacturer title, product and version. Any matching
                        // store release whose calculated version differs from the local version
                        // marks the row, and the store's software id becomes the original id.
                        DataRow[] loRows = loPackageStoreSoftwareTable.Select("ManufacturerTitle='" + loRow["manufacturertitle"].ToString() + "' AND Product='" + loRow["product"].ToString() + "' AND Version='" + loRow["version"].ToString() + "'");
                        if (loRows.Length > 0)
                        {
                            foreach (DataRow loRowPackageStore in loRows)
                            {
                                if (clsString.GetCalculatedVersion(loRowPackageStore["ReleaseName"].ToString()) != loRow["shelper_localversion"].ToString())
                                {
                                    loRow["shelper_targetversion"] = loRow["ReleaseName"].ToString();
                                    loRow["shelper_originalsoftwareid"] = loRowPackageStore["softwareid"].ToString();
                                    loRow["shelper_imageurl"] = lsAppliationPath + "/Content/images/downloadfromcloud.png";
                                    loRow["shelper_targetversion"] = loRowPackageStore["ReleaseName"].ToString();
                                    loRow["bhelper_visible"] = true; 
                                }
                            }
                        }
                    }
                    catch { }

                    try
                    {
                        // This check runs last, so when it fires it replaces whatever the store
                        // checks set. The icon becomes update.svg, the original id is cleared, and
                        // the target becomes the latest release and deploy found above.
                        if (lsLatestVersion != "")
                        {
                            // Fires when the row's own release differs from the latest one. The
                            // local version is then replaced by the raw release name, not its
                            // calculated form.
                            if (clsString.GetCalculatedVersion(loRow["releasename"].ToString()) != clsString.GetCalculatedVersion(lsLatestVersion))
                            {
                                loRow["shelper_localversion"] = loRow["releasename"].ToString();
                                loRow["shelper_originalsoftwareid"] = "";
                                loRow["shelper_imageurl"] = lsAppliationPath + "/Content/images/update.svg";
                                loRow["shelper_targetversion"] = lsLatestVersion;
                                loRow["shelper_targetdeployid"] = lsLatestDeployId;
                                loRow["bhelper_visible"] = true;
                            }
                        }
                    }
                    catch { }
                }
            }

            // These steps run only when nothing above throws. They restore the session's default
            // isolation before the connection is closed.
            loDataProvider.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDataProvider.Connected = false;
            loDataProvider = null;

            return resultsDataTable;
        }

        /// <summary>
        /// Same version logic as the profile method, but keyed by a software group id. It also
        /// reads App_Temp\packagestore.xml under the map path for the store checks. Its result has
        /// three more helper columns that describe the object type of each row and its scheduled
        /// part.
        /// </summary>
        public static DataTable profileGetDataSoftwareListContentForSoftwareGroup(string lsSoftwareGroupId, string lsLanguage, string lsConnectionString, string lsAppliationPath, string lsMapPath)
        {
            // GET CLIENTID FROM PROFILE
            clsDB loDataProvider = new clsDB("");
            loDataProvider.ConnectionString = lsConnectionString;
            loDataProvider.TimeOut = 1800;
            loDataProvider.Connected = true;
            loDataProvider.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsClientId = "";
            // The client id is read from the software group row itself; as before, the last match
            // wins and no match leaves "".
            foreach (DataRow loRow in loDataProvider.GetDataTable("SELECT * FROM pe_softwaregroup where softwaregroup_id='" + (lsSoftwareGroupId ?? "").Replace("'", "''") + "'").Rows)
            {
                lsClientId = loRow["client_id"].ToString();
            }

            DataTable loPackageStoreSoftwareTable = new DataTable();
            //*** OPEN PACKAGESTORE XML
            if (lsClientId != "e2ef5b9c-2757-4399-94b3-9042134c3284")
            {
                if (File.Exists(lsMapPath + "\\App_Temp\\packagestore.xml"))
                {
                    DataSet loDataSetTemp = new DataSet();
                    try
                    {
                        // Any read error in the XML is swallowed, and the store table stays empty.
                        loDataSetTemp.ReadXml(lsMapPath + "\\App_Temp\\packagestore.xml");
                        foreach (DataTable loTable in loDataSetTemp.Tables)
                        {
                            // Only a table named "software" is copied. Without one, the store
                            // table has no columns, so the column filters below throw and their
                            // catch blocks skip both store checks.
                            if (loTable.TableName.ToString() == "software")
                            {
                                loPackageStoreSoftwareTable = loTable.Copy();
                            }
                        }
                    }
                    catch { }
                }
            }
            
            string lsSql = "";
            lsSql += "select *, pe_softwaregroupcontent.iOrder [igrouporder] from pe_softwaregroup ";
            lsSql += "join pe_softwaregrouprelation on pe_softwaregroup.softwaregroup_id=pe_SoftwareGroupRelation.softwaregroup_id  ";
            lsSql += "join pe_profile on pe_profile.profile_id=pe_SoftwareGroupRelation.profile_id  ";
            lsSql += "join pe_SoftwareGroupContent on pe_SoftwareGroupContent.softwaregroup_id=pe_SoftwareGroup.softwaregroup_id ";
            lsSql += "left outer join pe_DeployXML on pe_DeployXML.DeployID=pe_SoftwareGroupContent.deploy_id ";
            lsSql += "left outer join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID ";
            lsSql += "left outer join pe_Package on pe_Package.PackageID=pe_Release.PackageID ";
            lsSql += "left outer join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID ";
            lsSql += "left outer join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
            lsSql += "left outer join pe_ProductivePackage on pe_ProductivePackage.Id=pe_Release.ReleaseID ";
            // The filter is on the relation's software group id, so one row comes back per profile
            // relation and content item of that group.
            lsSql += "where pe_softwaregrouprelation.softwaregroup_id='" + (lsSoftwareGroupId ?? "").Replace("'", "''") + "' ";
            lsSql += "order by pe_SoftwareGroupRelation.iOrder asc, pe_SoftwareGroupContent.iOrder asc ";

            DataTable resultsDataTable = loDataProvider.GetDataTable(lsSql);
            // Both the full SQL text and the row count go to the log at info level.
            writeToLogFile("profileGetDataSoftwareListContentForSoftwareGroup " + lsSql, ClueLogLevel._2_INFO);
            writeToLogFile("profileGetDataSoftwareListContentForSoftwareGroup has " + resultsDataTable.Rows.Count, ClueLogLevel._2_INFO);

            resultsDataTable.Columns.Add("shelper_originalsoftwareid", typeof(System.String));
            resultsDataTable.Columns.Add("shelper_imageurl", typeof(System.String));
            resultsDataTable.Columns.Add("shelper_localversion", typeof(System.String));
            resultsDataTable.Columns.Add("shelper_targetversion", typeof(System.String));
            resultsDataTable.Columns.Add("shelper_targetdeployid", typeof(System.String));
            resultsDataTable.Columns.Add("bhelper_visible", typeof(System.Boolean));
            // shelper_software holds a display name, shelper_objecttype a normalised type, and
            // shelper_scheduled the part taken from a scheduled type string.
            resultsDataTable.Columns.Add("shelper_software", typeof(System.String));
            resultsDataTable.Columns.Add("shelper_objecttype", typeof(System.String));
            resultsDataTable.Columns.Add("shelper_scheduled", typeof(System.String));

            clsString loString = new clsString();
            DataTable loSoftwareList = loDataProvider.GetDataTable("SELECT * FROM [pe_Package] JOIN [pe_Release] ON [pe_Release].[PackageId]=[pe_Package].[PackageId] JOIN [pe_DeployXML] ON [pe_DeployXML].[ReleaseId]=[pe_Release].[ReleaseId] ");

            
            foreach (DataRow loRow in resultsDataTable.Rows)
            {
                // The outer catch only guards the version checks. The object-type steps after it
                // still run for a row whose checks failed.
                try
                {
                    if (lsClientId.ToLower() != "e2ef5b9c-2757-4399-94b3-9042134c3284")
                    {
                        // GET LATEST VERSION
                        string lsLatestVersion = "";
                        string lsLatestDeployId = "";
                        // The same latest-release search as in the profile method, including its
                        // numeric Version comparison.
                        foreach (DataRow loRowLookup in loSoftwareList.Select("softwareid='" + loRow["softwareid"].ToString() + "'"))
                        {
                            try
                            {
                                Version loVersionCompare = new Version(clsString.GetCalculatedVersion(loRowLookup["ReleaseName"].ToString()));
                                Version loVersionCompare2 = new Version(clsString.GetCalculatedVersion(lsLatestVersion));
                                if (loVersionCompare.CompareTo(loVersionCompare2) > 0)
                                {
                                    lsLatestVersion = clsString.GetCalculatedVersion(loRowLookup["ReleaseName"].ToString());
                                    lsLatestDeployId = loRowLookup["deployid"].ToString();
                                }
                            }
                            catch { }
                        }
                        loRow["shelper_localversion"] = lsLatestVersion;
                        loRow["shelper_targetdeployid"] = lsLatestDeployId;

                        string lsOriginalSoftwareId = "";
                        try
                        {
                            lsOriginalSoftwareId = loRow["originalsoftwareid"].ToString();
                        }
                        catch { }

                        try
                        {
                            // The store lookup by original software id, applied as in the profile
                            // method.
                            DataRow[] loRows = loPackageStoreSoftwareTable.Select("softwareid='" + lsOriginalSoftwareId + "'");
                            if (loRows.Length > 0)
                            {
                                // SOFTWARE ID SPECIFIC

                                foreach (DataRow loRowPackageStore in loRows)
                                {
                                    string lsTargetVersion = "";
                                    try
                                    {
                                        lsTargetVersion = clsString.GetCalculatedVersion(loRowPackageStore["ReleaseName"].ToString());
                                    }
                                    catch { }
                                    string lsLocalVersion = "";
                                    try
                                    {
                                        lsLocalVersion = loRow["shelper_localversion"].ToString();
                                    }
                                    catch { }

                                    if (lsTargetVersion != "0.0.0.0" && lsLocalVersion != "0.0.0.0")
                                    {
                                        if (lsTargetVersion != lsLocalVersion)
                                        {
                                            loRow["shelper_originalsoftwareid"] = loRow["originalsoftwareid"].ToString();
                                            loRow["shelper_imageurl"] = lsAppliationPath + "/Content/images/downloadfromcloud.png";
                                            loRow["shelper_targetversion"] = lsTargetVersion;
                                            loRow["bhelper_visible"] = true;
                                        }
                                    }
                                }
                            }
                        }
                        catch { }

                        try
                        {
                            // The store lookup by manufacturer, product and version, applied as in
                            // the profile method.
                            DataRow[] loRows = loPackageStoreSoftwareTable.Select("ManufacturerTitle='" + loRow["manufacturertitle"].ToString() + "' AND Product='" + loRow["product"].ToString() + "' AND Version='" + loRow["version"].ToString() + "'");
                            if (loRows.Length > 0)
                            {
                                foreach (DataRow loRowPackageStore in loRows)
                                {
                                    if (clsString.GetCalculatedVersion(loRowPackageStore["ReleaseName"].ToString()) != loRow["shelper_localversion"].ToString())
                                    {
                                        loRow["shelper_targetversion"] = loRow["ReleaseName"].ToString();
                                        loRow["shelper_originalsoftwareid"] = loRowPackageStore["softwareid"].ToString();
                                        loRow["shelper_imageurl"] = lsAppliationPath + "/Content/images/downloadfromcloud.png";
                                        loRow["shelper_targetversion"] = loRowPackageStore["ReleaseName"].ToString();
                                        loRow["bhelper_visible"] = true;
                                    }
                                }
                            }
                        }
                        catch { }

                        try
                        {
                            // Last check again, so a differing latest release overrides both store
                            // results for the row.
                            if (lsLatestVersion != "")
                            {
                                if (clsString.GetCalculatedVersion(loRow["releasename"].ToString()) != clsString.GetCalculatedVersion(lsLatestVersion))
                                {
                                    loRow["shelper_localversion"] = loRow["releasename"].ToString();
                                    loRow["shelper_originalsoftwareid"] = "";
                                    loRow["shelper_imageurl"] = lsAppliationPath + "/Content/images/update.svg";
                                    loRow["shelper_targetversion"] = lsLatestVersion;
                                    loRow["shelper_targetdeployid"] = lsLatestDeployId;
                                    loRow["bhelper_visible"] = true;
                                }
                            }
                        }
                        catch { }
                    }
                }
                catch { }

                // ADD ADDITIONAL INFO ABOUT OBJECT TYPE
                loRow["shelper_objecttype"] = loRow["sobjecttype"].ToString();
                // The comparison is case-sensitive: only the exact text "package" gets a built
                // display name. Any other type, including every scheduled one, shows its raw type
                // string.
                if (loRow["sobjecttype"].ToString() == "package")
                {
                    // The name is built from manufacturer, product, version, release and package
                    // type, with a fixed "x86" architecture argument.
                    loRow["shelper_software"] = loString.GetSoftwareName(loRow["ManufacturerTitle"].ToString(), loRow["Product"].ToString(), loRow["Version"].ToString(), loRow["ReleaseName"].ToString(), "x86", "", loRow["packagetypeid"].ToString(), true, "");
                }
                else
                {
                    loRow["shelper_software"] = loRow["sobjecttype"].ToString();
                }
                
                // Scheduled entries are shown as packages. This step runs after the name step, so
                // their shelper_software still holds the raw type string.
                if (loRow["sObjectType"].ToString().StartsWith("scheduled"))
                {
                    loRow["shelper_objecttype"] = "package";
                    try
                    {
                        // Index 9 is just past the nine letters of "scheduled". For example,
                        // "scheduledABC|rest" first gives "ABC|rest".
                        loRow["shelper_scheduled"] = loRow["sObjectType"].ToString().Substring(9);
                        // Cuts at the first "|", so the example ends as "ABC". Without a "|",
                        // IndexOf returns -1 and Substring throws; the catch then keeps the whole
                        // remainder from the previous line.
                        loRow["shelper_scheduled"] = loRow["shelper_scheduled"].ToString().Substring(0, loRow["shelper_scheduled"].ToString().IndexOf("|"));
                    }
                    catch { }
                }
            }
            loString = null;


            loDataProvider.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDataProvider.Connected = false;
            loDataProvider = null;

            return resultsDataTable;
        }

        /// <summary>
        /// Loads the robot actions of one test in start order. It adds text columns that show the
        /// minutes between consecutive start times.
        /// </summary>
        public static System.Data.DataTable robotreportGetDataTimeline(string lsTestId, string lsConnectionString)
        {
            clsDB loDataProvider = new clsDB("");
            loDataProvider.ConnectionString = lsConnectionString;
            loDataProvider.TimeOut = 1800;
            loDataProvider.Connected = true;
            loDataProvider.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // Single quotes in the test id are doubled before it goes into the SQL literal.
            System.Data.DataTable loDataTable = loDataProvider.GetDataTable("SELECT * FROM [pe_robotaction] where test_id='" + (lsTestId ?? "").Replace("'", "''") + "' order by [dStartDate] ASC");

            writeToLogFile("timeline: found " + loDataTable.Rows.Count, ClueLogLevel._2_INFO);

            loDataTable.Columns.Add("sDuration", typeof(System.String));
            loDataTable.Columns.Add("sDurationDraft", typeof(System.String));
            // sSelect is set to an empty string for every row, so the column is never DBNull.
            loDataTable.Columns.Add("sSelect", typeof(System.String));
            
            // A sentinel date. It stays below the 2001 threshold until the first row with a
            // readable start date replaces it, so that row gets no gap.
            DateTime ldpreviousDateDraft = System.Convert.ToDateTime("2000-01-01T00:00:00");
            foreach (DataRow loRow in loDataTable.Rows)
            {
                loRow["sSelect"] = "";
                try
                {
                    // For each later row, the gap from the previous start is written to both
                    // columns.
                    if (ldpreviousDateDraft > System.Convert.ToDateTime("2001-01-01T00:00:00"))
                    {
                        System.TimeSpan lsDiffence = ((DateTime)loRow["dStartDate"]) - ldpreviousDateDraft;
                        // Convert.ToInt32 rounds the minutes to the nearest whole number, with
                        // ties going to the even number. A gap of 7 minutes 40 seconds is 7.67, so
                        // it shows as "8 mins".
                        loRow["sDuration"] = System.Convert.ToInt32(lsDiffence.TotalMinutes).ToString() + " mins";
                        loRow["sDurationDraft"] = System.Convert.ToInt32(lsDiffence.TotalMinutes).ToString() + " mins";
                    }
                }
                catch { }

                try
                {
                    // A DBNull or non-date start throws here. The catch keeps the previous date,
                    // so the next gap is measured from the last readable start.
                    ldpreviousDateDraft = (DateTime)loRow["dStartDate"];
                }
                catch { }
            }

            string lsDurationDraft = "0 mins";
            // Shifts values one row down: each row's sDuration becomes the previous row's
            // sDurationDraft, and the first row gets "0 mins". With starts at 10:00, 10:05 and
            // 10:12, the rows end as "0 mins", "" (the first row's draft is DBNull) and "5 mins".
            foreach (DataRow loRow in loDataTable.Select("", "dStartDate ASC"))
            {
                loRow["sDuration"] = lsDurationDraft;
                lsDurationDraft = loRow["sDurationDraft"].ToString();
            }
            
            loDataProvider.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDataProvider.Connected = false;
            loDataProvider = null;
            return loDataTable;
        }

        /// <summary>
        /// Renders test check rows as an HTML table with a colored result marker. Rows whose raw
        /// snapshot is too short after cleaning are left out. Compact mode shows the cleaned raw
        /// value instead of the formatted snapshot value, and neither compact nor printer mode
        /// shows the download link.
        /// </summary>
        public static string robotreportGetHTMLTestResult(DataTable loDataTable, string lsClientId, string lsDeployId, bool lbCompact, bool lbPrinterFriendly, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loMenu = new DataTable();
            // Index 1 assumes the menu file yields at least two tables. If it yields fewer, or the
            // file fails to parse, the catch leaves an empty table.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet lsMenu = new DataSet();
                    lsMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenu = lsMenu.Tables[1].Copy();
                }
                catch { }
            }

            StringBuilder laHTML = new StringBuilder();
            if (!lbCompact && !lbPrinterFriendly)
            {
                // The ids are URL-escaped and then HTML-encoded for the href attribute. &amp; is
                // how an ampersand between query parameters is written inside HTML.
                laHTML.AppendLine( "<table style='width: 100%;'><tr><td style='width: 90%;'></td><td><a href='/fragments2/aspwebforms/shared/interface/downloadxml.aspx?deployid=" + WebUtility.HtmlEncode(Uri.EscapeDataString(lsDeployId ?? "")) + "&amp;client_id=" + WebUtility.HtmlEncode(Uri.EscapeDataString(lsClientId ?? "")) + "&amp;type=snapshot' target='_new'><div class='divButtonLong'>Download</div></a></td></tr></table>");
            }

            laHTML.AppendLine("<table id='testresulttable' style='width: 100%;' class='gridsearchtable layoutfixed' >");

            laHTML.AppendLine("<thead>");
            laHTML.AppendLine("<tr style='height: 36px;'>");
            laHTML.AppendLine("<th style='width: 36px;'></th>");
            laHTML.AppendLine("<th resize sort>Item</th>");
            laHTML.AppendLine("<th resize sort>Value</th>");
            laHTML.AppendLine("<th style='width: 36px;'></th>");
            laHTML.AppendLine("</tr>");
            laHTML.AppendLine("</thead>");

            laHTML.AppendLine("<tbody>");
            foreach (DataRow loRow in loDataTable.Rows)
            {
                bool show = true;
                
                // The raw value is hidden when its cleaned form is four characters or fewer; the
                // same cleaned form feeds the raw and rawlen attributes.
                if (clsString.RemoveUglyJsonCharacters(loRow["snapshotvalueraw"].ToString()).Length < 5)
                {
                    show = false;
                }
                    
                if (show)
                {
                    // raw and rawlen carry the cleaned raw value and its length in the markup,
                    // outside the visible cells.
                    laHTML.AppendLine("<tr style='height: 36px;' raw='" + WebUtility.HtmlEncode(clsString.RemoveUglyJsonCharacters(loRow["snapshotvalueraw"].ToString())) + "' rawlen='" + clsString.RemoveUglyJsonCharacters(loRow["snapshotvalueraw"].ToString()).Length + "'>");

                    string lsBorderColor = "#ffffff";
                    // Green marks "ok" and orange marks "failed". Any other result keeps a white
                    // box.
                    if (loRow["result"].ToString() == "ok") { lsBorderColor = "#009600"; }
                    if (loRow["result"].ToString() == "failed") { lsBorderColor = "#f17b00"; }

                    laHTML.AppendLine("<td><div style='width: 22px; height: 22px; background-color: " + lsBorderColor + "; margin: 6px;'></div></td>");

                    laHTML.AppendLine("<td>" + WebUtility.HtmlEncode(loRow["CheckTitle"].ToString()) + "<br />" + WebUtility.HtmlEncode(loRow["libraryvalue"].ToString()) + "</td>");

                    if (!lbCompact)
                    {
                        laHTML.AppendLine("<td>" + loRow["snapshotvalue"].ToString() + "</td>");
                    }
                    else
                    {
                        // Backslashes become forward slashes before cleaning and encoding, so
                        // Windows paths show as a/b/c.
                        laHTML.AppendLine("<td>" + WebUtility.HtmlEncode(clsString.RemoveUglyJsonCharacters(loRow["snapshotvalueraw"].ToString().Replace("\\", "/"))) + "</td>");
                    }
                    laHTML.AppendLine("<td>&nbsp;</td>");

                    laHTML.AppendLine("</tr>");
                }
            }
            laHTML.AppendLine("</tbody>");

            laHTML.AppendLine("</table>");

            return laHTML.ToString();
        }

        /// <summary>
        /// Renders firewall rules as a striped table sorted by order and then name. When at least
        /// one rule comes from the registry, a translated note is added, and only registry rows
        /// keep an icon.
        /// </summary>
        public static string robotreportGetHTMLFirewall(DataTable loDataTable, string lsDeployId, bool lbPrinterFriendly, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loMenu = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet lsMenu = new DataSet();
                    lsMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenu = lsMenu.Tables[1].Copy();
                }
                catch { }
            }

            StringBuilder laHTML = new StringBuilder();

            string lsLocalDeployId = lsDeployId;
            if (!lbPrinterFriendly)
            {
                laHTML.AppendLine("<table><tr>");
                laHTML.AppendLine("<td>");
                laHTML.AppendLine("<div class=\"divButtonLong\" onclick=\"uploadtest(event,'" + EncodeJsStringLiteral(lsLocalDeployId) + "')\">Upload Test</div>");
                laHTML.AppendLine("</td></tr></table>");
                laHTML.AppendLine("<br />");
            }
            
            // The translation uses the key "firewallhandled" in the "global" section of the menu
            // table.
            if (loDataTable.Select("sourcetype='registry'").Length > 0)
            {
                laHTML.AppendLine("<p>" + clsString.TranslateItem("firewallhandled", "global", lsLanguage, ref loMenu) + "</p>");
            }
            
            laHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            string lsColorDraft = "#ffffff";
            // The sort needs order and name columns. This Select is outside the per-row try, so a
            // table without them throws to the caller.
            foreach (DataRow loRow in loDataTable.Select("", "order asc, name asc"))
            {
                try
                {
                    // The color starts white and flips before each row, so the first row is grey
                    // and the rows alternate from there.
                    if (lsColorDraft == "#eeeeee") { lsColorDraft = "#ffffff"; } else { lsColorDraft = "#eeeeee"; }

                    string sSize = "0";
                    string sName = "";
                    try { sName = loRow["name"].ToString(); } catch { }
                    // Any "</table>" text is removed from the name before it is HTML-encoded.
                    sName = sName.Replace("</table>", "");
                    try { sSize = loRow["size"].ToString().Replace(",", ""); } catch { }
                    // Commas are stripped first, so "1,048,576" parses as 1048576. If parsing
                    // fails, the catch keeps the stripped text as the size shown.
                    try { sSize = clsString.GetSizeAsString(System.Convert.ToInt64(sSize)); } catch { }
                    string lsRuleIcon = "/fragments2/content/images/idea.svg";
                    // The table-wide registry test is repeated for each row. When it holds,
                    // non-registry rows get a transparent icon, and the next check gives registry
                    // rows accept.svg.
                    if (loDataTable.Select("sourcetype='registry'").Length > 0) 
                    {
                        lsRuleIcon = "/fragments2/content/images/transparent.png";
                    }
                    if (loRow["sourcetype"].ToString() == "registry")
                    {
                        lsRuleIcon = "/fragments2/content/images/accept.svg";
                    }
                    laHTML.AppendLine("<tr style='height: 36px; background-color: " + lsColorDraft + ";'>");
                    laHTML.AppendLine("<td style='width: 36px;'>");
                    laHTML.AppendLine("<img src='" + lsRuleIcon + "' style='width: 22px; height: 22px; padding-right: 6px; padding-left: 6px;' >");
                    laHTML.AppendLine("</td>");
                    laHTML.AppendLine("<td style='width: 80%;'>" + WebUtility.HtmlEncode(sName) + "</td>");
                    laHTML.AppendLine("<td style='text-align: right; width: 20%;'>" + sSize + "</td>");
                    laHTML.AppendLine("</tr>");
                }
                catch { }
            }
            laHTML.AppendLine("</table>");

            // The whole generated HTML is written to the log at info level.
            writeToLogFile("robotreportgethtmlfirewall " + laHTML.ToString(), ClueLogLevel._2_INFO);

            return laHTML.ToString();
        }

        /// <summary>
        /// Renders AppLocker entries sorted by name, each with an icon for its source, an icon for
        /// its rule kind, and its source type. Lists of more than 30 rows sit in a scrollable box
        /// unless printer-friendly output is requested.
        /// </summary>
        public static string robotreportGetHTMLAppLocker(DataTable loDataTable, string lsDeployId, bool lbPrinterFriendly, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loMenu = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet lsMenu = new DataSet();
                    lsMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenu = lsMenu.Tables[1].Copy();
                }
                catch { }
            }
            StringBuilder laHTML = new StringBuilder();

            string lsLocalDeployId = lsDeployId;

            if (!lbPrinterFriendly)
            {
                laHTML.AppendLine("<table><tr>");
                laHTML.AppendLine("<td>");
                laHTML.AppendLine("<div class=\"divButtonLong\" onclick=\"uploadtest(event,'" + EncodeJsStringLiteral(lsLocalDeployId) + "')\">Upload Test</div>");
                laHTML.AppendLine("</td><td style='width: 90%'>");
                laHTML.AppendLine("</td><td>");
                // The download button's label comes from the "download" translation key, and the
                // link asks for the applocker export of this deploy.
                laHTML.AppendLine("<a href=\"/fragments2/aspwebforms/shared/interface/downloadxml.aspx?type=applocker&amp;deployid=" + WebUtility.HtmlEncode(Uri.EscapeDataString(lsDeployId ?? "")) + "\"><div class=\"divButtonLong\">" + clsString.TranslateItem("download", "global", lsLanguage, ref loMenu) + "</div></a>");
                laHTML.AppendLine("</td></tr></table>");

                laHTML.AppendLine("<br />");
            }

            // An empty table gives only the translated "applockernoinfo" message and no grid.
            if (loDataTable.Rows.Count == 0)
            {
                laHTML.AppendLine("<p>" + clsString.TranslateItem("applockernoinfo", "global", lsLanguage, ref loMenu) + "</p>");
            }
            else
            {
                // The same two conditions open the scroll box here and close it after the table,
                // so the div tags always pair up.
                if (loDataTable.Rows.Count > 30)
                {
                    if (!lbPrinterFriendly)
                    {
                        laHTML.AppendLine("<div style='width: 100%; height: 300px; overflow-y: scroll;'>");
                    }
                }
                laHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
                string lsColorDraft = "#ffffff";
                foreach (DataRow loRow in loDataTable.Select("", "name asc"))
                {
                    try
                    {
                        if (lsColorDraft == "#eeeeee") { lsColorDraft = "#ffffff"; } else { lsColorDraft = "#eeeeee"; }
                        string sSize = "0";
                        string sName = "";
                        try { sName = loRow["name"].ToString(); } catch { }
                        sName = sName.Replace("</table>", "");
                        try { sSize = loRow["size"].ToString().Replace(",", ""); } catch { }
                        try { sSize = clsString.GetSizeAsString(System.Convert.ToInt64(sSize)); } catch { }
                        laHTML.AppendLine("<tr style='height: 36px; background-color: " + lsColorDraft + ";'>");
                        string lsRuleIcon = "/fragments2/content/images/idea.svg";
                        if (loRow["sourcetype"].ToString() == "registry")
                        {
                            lsRuleIcon = "/fragments2/content/images/accept.svg";
                        }
                        laHTML.AppendLine("<td style='width: 36px;'>");
                        laHTML.AppendLine("<img src='" + lsRuleIcon + "' style='width: 22px; height: 22px; padding-right: 6px; padding-left: 6px;' >");
                        laHTML.AppendLine("</td>");


                        laHTML.AppendLine("<td style='width: 90%'>" + WebUtility.HtmlEncode(sName) + "</td>");

                        string sSecurity = "";
                        // The publisher test runs second, so secure.svg wins over hash.svg. A
                        // missing column throws and the catch leaves the previous value, so an
                        // entry can end with no icon.
                        try { if (loRow["al_Path"].ToString() != "FileNotFound") { sSecurity = "<img src='/fragments2/content/images/hash.svg' style='width: 22px; height: 22px;' />"; } } catch { }
                        try { if (loRow["al_Publisher"].ToString() != "") { sSecurity = "<img src='/fragments2/content/images/secure.svg' style='width: 22px; height: 22px;' />"; } } catch { }
                        laHTML.AppendLine("<td style='width: 36px;'>" + sSecurity + "</td>");

                        // The last column shows the row's sourcetype as HTML-encoded text.
                        laHTML.AppendLine("<td style='text-align: right; width: 20%;'>" + WebUtility.HtmlEncode(loRow["sourcetype"].ToString()) + "</td>");
                        laHTML.AppendLine("</tr>");
                    }
                    catch { }
                }
                laHTML.AppendLine("</table>");
                if (loDataTable.Rows.Count > 30)
                {
                    if (!lbPrinterFriendly)
                    {
                        laHTML.AppendLine("</div>");
                    }
                }
            }
            writeToLogFile("robotreportgethtmlfirewall " + laHTML.ToString(), ClueLogLevel._2_INFO);

            return laHTML.ToString();
        }

        /// <summary>
        /// Renders file checksums with their expiration dates in a grid, inside a fixed-height
        /// scroll box unless printer-friendly output is requested. It skips a fixed set of
        /// deployment files and all SVG and PNG files.
        /// </summary>
        public static string robotreportGetHTMLChecksums(DataTable loDataTable, bool lbPrinterFriendly, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loMenu = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet lsMenu = new DataSet();
                    lsMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenu = lsMenu.Tables[1].Copy();
                }
                catch { }
            }
            StringBuilder laHTML = new StringBuilder();
            // Names are compared after lowercasing, so "Deploy.XML" is skipped as well.
            string[] deliveriesdefaultfiles = "deploy.xml|deploy.xsd|deploy.xsl|deliveries_setup.exe|deliveries_setup.exe.config".Split('|');
            string lsColorDraft = "#ffffff";
            if (!lbPrinterFriendly)
            {
                laHTML.AppendLine("<div style='height: 200px; max-width: 400px; overflow-y: scroll;'>");
            }
            laHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            foreach (DataRow loRow in loDataTable.Rows)
            {
                // The color flips for every row, including skipped ones, so two rows that are
                // shown can end up with the same color.
                if (lsColorDraft == "#eeeeee") { lsColorDraft = "#ffffff"; } else { lsColorDraft = "#eeeeee"; }
                bool lbValid = true;
                if (deliveriesdefaultfiles.Contains(loRow["filename"].ToString().ToLower()))
                {
                    lbValid = false;
                }
                // Image files are left out by extension, so "logo.PNG" and "icon.svg" are skipped
                // too.
                if (loRow["filename"].ToString().ToLower().EndsWith(".svg"))
                {
                    lbValid = false;
                }
                if (loRow["filename"].ToString().ToLower().EndsWith(".png"))
                {
                    lbValid = false;
                }
                if (lbValid)
                {
                    laHTML.AppendLine("<tr style='background-color: " + lsColorDraft + "; height: 36px;'>");

                    string lsToShowDraft = "";
                    // The date is parsed with the current culture and shown as day.month.year. A
                    // DBNull or unparsable value leaves the text empty.
                    try { lsToShowDraft = System.Convert.ToDateTime(loRow["expirationdate"].ToString()).ToString("dd.MM.yyyy"); } catch { }
                        
                    string lsImage = "/fragments2/content/images/transparent.png";
                    // The secure icon appears only when a readable expiration date exists. Other
                    // rows get a transparent placeholder of the same size, which keeps the columns
                    // aligned.
                    if (lsToShowDraft != "")
                    {
                        lsImage = "/fragments2/content/images/secure.svg";
                    }
                    laHTML.AppendLine("<td style='width: 32px;'><img src='" + lsImage + "' style='width: 22px; height: 22px;' /></td>");
                    laHTML.AppendLine("<td>" + WebUtility.HtmlEncode(loRow["filename"].ToString()) + "</td>");
                    laHTML.AppendLine("<td>" + WebUtility.HtmlEncode(loRow["hash"].ToString()) + "</td>");
                    laHTML.AppendLine("<td>" + lsToShowDraft + "</td>");
                    laHTML.AppendLine("</tr>");
                }
            }
            laHTML.AppendLine("</table>");
            if (!lbPrinterFriendly)
            {
                laHTML.AppendLine("</div>");
            }
            return laHTML.ToString();
        }

    }
}
