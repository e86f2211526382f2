/*
 * Builds the rows for a client's package share grid. It fills one DataTable with a fixed set of
 * columns from one of three sources, chosen by lsSharesValue. A 36-character share value lists
 * that share's incoming folders, joined with release metadata, robot test state and files found on
 * disk under lsMapPath; "library" lists the client's deployable releases; "snapshots" lists
 * captured snapshots that have an output file. After filling, two shared passes run over every
 * row: one clears actions for some statuses, and one computes the compatibility icon. All database
 * work goes through one clsDB connection that is opened first and closed last, and an exception
 * not caught by an inner handler is logged and stops filling early.
 */
using System;
using System.Data;
using System.IO;
using System.Data.SqlClient;



using System.Drawing.Imaging;
using System.IO.Compression;

using TracesAndDeliveries;

using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using Newtonsoft.Json;
using System.Windows.Forms;
using Ionic.Zip;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns a new table holding copies of the filled rows, newest dhelper_date first.
        /// lsTargetTypeId, lsTargetStatus and lsHidden only filter incoming rows. lsApplicationPath
        /// prefixes every generated href and img src. lsMapPath is the physical root under which
        /// per-client folders are probed with File.Exists and Directory.Exists. Nothing is written
        /// to disk; the only writes are to ele_SyncShares_Incoming.
        /// </summary>
        public static DataTable robotshareGetDataItems(string lsClientId, string lsSearch, string lsTargetTypeId, string lsTargetProfileId, string lsTargetStatus, string lsHidden, string lsSharesValue, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            writeToLogFile("start robotsharegetdatatitems", WelraNex.ClueLogLevel._2_INFO);
            int liNumberItems = 0;
            // These columns are the schema of the returned table, because the result is built with
            // dt.Clone. Reading or writing a column name on r that is not added here throws an
            // ArgumentException.
            DataTable dt = new DataTable();
            dt.Columns.Add("incoming_id", typeof(string));
            dt.Columns.Add("folder", typeof(string));
            dt.Columns.Add("target", typeof(string));
            dt.Columns.Add("status", typeof(string));
            dt.Columns.Add("type", typeof(string));
            dt.Columns.Add("sSourceType", typeof(string));
            dt.Columns.Add("action", typeof(string));
            dt.Columns.Add("download", typeof(string));
            dt.Columns.Add("downloaddff", typeof(string));
            dt.Columns.Add("downloadmsi", typeof(string));
            dt.Columns.Add("report", typeof(string));
            dt.Columns.Add("compatibility", typeof(string));
            dt.Columns.Add("manufacturer", typeof(string));
            dt.Columns.Add("productname", typeof(string));
            dt.Columns.Add("productversion", typeof(string));
            dt.Columns.Add("shelper_packagename", typeof(string));
            dt.Columns.Add("shelper_image", typeof(string));
            dt.Columns.Add("simage_status", typeof(string));
            dt.Columns.Add("simage_prereq", typeof(string));
            dt.Columns.Add("shelper_uninstallkey", typeof(string));
            dt.Columns.Add("bhelper_editvisible", typeof(bool));
            dt.Columns.Add("simage_property", typeof(string));
            dt.Columns.Add("engineercompatibility", typeof(string));
            dt.Columns.Add("mscompatibility", typeof(string));
            dt.Columns.Add("installrobotcentercompatible", typeof(string));
            dt.Columns.Add("installrobotfragmentscompatible", typeof(string));
            dt.Columns.Add("installrobotfragmentscompatiblecomment", typeof(string));
            dt.Columns.Add("installrobotuatcompatible", typeof(string));
            dt.Columns.Add("mscompatibilityweb", typeof(string));
            dt.Columns.Add("shelper_fragmentsreport", typeof(string));
            dt.Columns.Add("simage_folder", typeof(string));
            // dhelper_date is the only DateTime column and the key of the final descending sort.
            // Rows whose branch never sets it still take part in that sort.
            dt.Columns.Add("dhelper_date", typeof(System.DateTime));
            dt.Columns.Add("shelper_verdictimage", typeof(string));
            dt.Columns.Add("shelper_verdictresult", typeof(string));
            dt.Columns.Add("shelper_verdictvalue", typeof(string));
            // targetreleaseid is filled only by the snapshots branch and softwareid only by the
            // library branch; incoming rows leave both empty.
            dt.Columns.Add("targetreleaseid", typeof(string));
            dt.Columns.Add("softwareid", typeof(string));

            // loReport is used only to compute each incoming row's robot verdict through
            // GetPackageRobotState.
            clsReport loReport = new clsReport("");

            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            // Connected is switched on before the first query and off after the main block, so
            // every query below shares this one connection. The TimeOut of 1800 applies to all of
            // them, including the per-row lookups inside the loops.
            loDB.Connected = true;

            writeToLogFile("getdatatable start", WelraNex.ClueLogLevel._2_INFO);
            DataTable tblreturn;

            // read incoming
            try {
                // Quote doubling keeps each value inside the '...' SQL string literals it is
                // pasted into; for example it's becomes it''s. The ?? "" maps a null argument to
                // an empty string first.
                string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");
                string lsSearchSql = (lsSearch ?? "").Replace("'", "''");
                string lsSharesValueSql = (lsSharesValue ?? "").Replace("'", "''");
                string lsTargetProfileIdSql = (lsTargetProfileId ?? "").Replace("'", "''");
                // The HTML-encoded copies are used only inside generated href and src attributes.
                // The raw lsClientId is still used to build file system paths.
                string lsApplicationPathHtml = System.Net.WebUtility.HtmlEncode(lsApplicationPath ?? "");
                string lsClientIdHtml = System.Net.WebUtility.HtmlEncode(lsClientId ?? "");

                string lsLibraryshare = "";

                // Dirty reads are allowed for all following queries on this connection. The level
                // is set back to READ COMMITTED only at the end of the try block, so an exception
                // skips that reset; the connection is closed afterwards either way.
                loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
                DataTable tblos = loDB.GetDataTable("SELECT * FROM [pe_os]", true);

                // Holds snapshots whose deployment object type is appv or appx, or whose template
                // is createmsi. The incoming filter matches incoming_id against snapshot_id in
                // this table, and the snapshots branch uses it to find output files.
                DataTable tblappvsnapshots = loDB.GetDataTable("select * from pe_robotsnapshot join pe_robottest on pe_robottest.test_id=pe_robotsnapshot.test_id join pe_DeployXML on pe_robottest.deploy_id=pe_DeployXML.DeployID where (sObjectType='appv' or sObjectType='appx' or [sTemplate]='createmsi')", true);

                DataTable tblrobothistory = new DataTable();
                // Loads the robot history for the target profile. If this query fails, the table
                // stays empty instead of aborting the listing, and GetPackageRobotState receives
                // no history.
                try { tblrobothistory = loDB.GetDataTable("select * from pe_robothistory where profile_id='" + lsTargetProfileIdSql + "'", true); } catch { }

                writeToLogFile("grdStatus_NeedDataSource: still here", WelraNex.ClueLogLevel._2_INFO);
                string lsSql;
                // Only a share value of exactly 36 characters, the length of a GUID in its usual
                // text form, takes the incoming branch; "library" and "snapshots" are handled by
                // the blocks further down. A null lsSharesValue throws here, and the outer handler
                // logs it, so an empty table is returned.
                if (lsSharesValue.Length == 36)
                {
                    writeToLogFile("preparing query", WelraNex.ClueLogLevel._2_INFO);
                    lsSql = "";
                    lsSql += "SELECT *, ";
                    // Each correlated subquery adds one computed column per incoming row: the
                    // first server action and the first still-open robot action whose parameter is
                    // this incoming_id, the newest test snapshot, the deploy id, the uninstall
                    // key, and the ids of the incominghidden and incomingskipped meta entries.
                    // Those two ids are NULL when the flag is absent.
                    lsSql += "(SELECT TOP(1) [sAction] FROM pe_serveraction where sParameter=Convert(nvarchar(36),incoming_id)) [sServerAction], ";
                    lsSql += "(SELECT TOP(1) [sAction] FROM pe_robotaction where sParameter=Convert(nvarchar(36),incoming_id) AND [dEndDate] IS NULL) [sRobotAction], ";
                    // TOP(1) with ORDER BY dStartDate DESC picks the snapshot of the most recently
                    // started test for a deployment of this release.
                    lsSql += "(SELECT TOP(1) [snapshot_id] FROM [pe_robotsnapshot] JOIN [pe_robottest] ON [pe_robottest].[test_id]=[pe_robotsnapshot].[test_id] JOIN [pe_DeployXML] on [pe_DeployXML].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] WHERE [pe_robottest].[deploy_id]=[pe_deployxml].[deployid] ORDER BY [dStartDate] DESC) [snapshot_id], ";
                    lsSql += "(SELECT TOP(1) [deployid] FROM [pe_DeployXML] where [pe_DeployXML].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] ) [deploy_id], ";
                    lsSql += "(SELECT TOP(1) [uninstallkey] FROM [pe_Release] where [pe_Release].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] ) [uninstallkey], ";
                    lsSql += "(SELECT TOP(1) [id] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='incominghidden') [isHidden], ";
                    lsSql += "(SELECT TOP(1) [id] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='incomingskipped') [isSkipped], ";

                    // The seven ratings come from pe_ReleaseMeta values looked up by name.
                    // installrobotengineercompatible, installrobotmscompatible and
                    // installrobotmsweb are renamed to engineercompatibility, mscompatibility and
                    // mscompatibilityweb, so they match the dt column names used later.
                    lsSql += "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='installrobotengineercompatible') [engineercompatibility], ";
                    lsSql += "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='installrobotmscompatible') [mscompatibility], ";
                    lsSql += "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='installrobotcentercompatible') [installrobotcentercompatible], ";
                    lsSql += "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='installrobotfragmentscompatible') [installrobotfragmentscompatible], ";
                    lsSql += "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='installrobotfragmentscompatiblecomment') [installrobotfragmentscompatiblecomment], ";
                    lsSql += "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='installrobotuatcompatible') [installrobotuatcompatible], ";
                    lsSql += "(SELECT TOP(1) [value] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='installrobotmsweb') [mscompatibilityweb] ";

                    lsSql += "FROM [ele_SyncShares_Incoming] ";
                    lsSql += "JOIN [ele_SyncShares] ON [ele_SyncShares].[share_id]=[ele_SyncShares_Incoming].[share_id] ";
                    // client_id limits the rows to shares of this client. Every row must pass this
                    // clause whatever filters follow.
                    lsSql += "WHERE [client_id]='" + lsClientIdSql + "' ";

                    // Only "hidehidden" and "onlyhidden" change the SQL. The first drops releases
                    // carrying either flag, and the second keeps only releases carrying at least
                    // one. Any other value, including "hidehiddenandskipped", adds no clause here.
                    switch (lsHidden)
                    {
                        case "hidehidden":
                            lsSql += "AND (SELECT TOP(1) [id] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND ([pe_ReleaseMeta].[Name]='incominghidden' or [pe_ReleaseMeta].[Name]='incomingskipped')) IS NULL "; break;
                        case "onlyhidden":
                            lsSql += "AND ((SELECT TOP(1) [id] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='incominghidden') IS NOT NULL or (SELECT TOP(1) [id] FROM [pe_ReleaseMeta] WHERE [pe_ReleaseMeta].[ReleaseId]=[ele_SyncShares_Incoming].[Incoming_id] AND [pe_ReleaseMeta].[Name]='incomingskipped') IS NOT NULL ) "; break;
                    }

                    // An empty search adds no clause. Otherwise sName must contain the search text
                    // anywhere, as a LIKE '%text%' match.
                    if (lsSearch != "")
                    {
                        lsSql += "AND [sName] LIKE '%" + lsSearchSql + "%' ";
                    }

                    {
                        // A share value starting with "appv" or "library" skips the share_id
                        // clause and lists rows from all of the client's shares. The appv case is
                        // narrowed again per row against tblappvsnapshots.
                        bool lbAddincomingclause = true;

                        if (lsSharesValue.StartsWith("appv"))
                        {
                            lbAddincomingclause = false;
                        }

                        if (lsSharesValue.StartsWith("library"))
                        {
                            lbAddincomingclause = false;
                        }

                        if (lbAddincomingclause)
                        {
                            lsSql += "AND [ele_SyncShares_Incoming].[share_id]='" + lsSharesValueSql + "' ";
                        }
                    }
                    // Rows arrive sorted by sName, but the final sort by dhelper_date decides the
                    // returned order.
                    lsSql += "ORDER BY [sName] ASC";

                    writeToLogFile("incoming: " + lsSql, WelraNex.ClueLogLevel._2_INFO);
                    // Loads two sets of deploy-release rows in the '(all)' collection, each
                    // limited to its own listed status ids. They are only probed by deployid, to
                    // choose the icon of rows whose robot verdict is unknown.
                    DataTable readytoinstall = loDB.GetDataTable("select * from pe_deployxmlrelease join pe_Collection on pe_Collection.CollectionID=pe_DeployXMLRelease.CollectionID and CollectionTitle='(all)' and ([statusid]='E87D986B-7C9B-4A2E-8BB9-BA7E5EA33845' or [statusid]='CDA38753-B974-4633-8881-9791A8D5C922' or [statusid]='A236799E-30B4-4DE8-81A3-D0DCB50ECE24')", true);
                    DataTable installcompleted = loDB.GetDataTable("select * from pe_deployxmlrelease join pe_Collection on pe_Collection.CollectionID=pe_DeployXMLRelease.CollectionID and CollectionTitle='(all)' and ([statusid]='65ff65ae-2e3f-473c-8e17-c272d62289c3' or [statusid]='76932d10-3d5f-40d3-9b2d-758ad1a77073')", true);
                    DataTable tbl = loDB.GetDataTable(lsSql, true);
                    DataTable tbl2 = loDB.GetDataTable("SELECT * FROM [ele_SyncShares] WHERE [share_id]='" + lsSharesValueSql + "'", true);
                    tbl2 = loDB.GetDataTable("SELECT * FROM [ele_SyncShares] WHERE [sShare] LIKE '" + lsLibraryshare + "' AND [client_id]='" + lsClientIdSql + "'", true);
                    if (tbl2.Rows.Count > 0)
                    {
                        string lsLibraryShareId = tbl2.Rows[0]["share_id"].ToString();
                    }
                    // Holds crawled elements stored under an installrobotuncompressed folder for
                    // this client. Rows are matched to incoming ids by path below, to find an
                    // incoming report and to fill in missing product names.
                    DataTable tblLibrary = loDB.GetDataTable("SELECT * FROM [ele_SyncElements] JOIN [ele_SyncElements_CrawlerHelper] ON [ele_SyncElements_CrawlerHelper].[package_id]=[ele_SyncElements].[sIdentifier] JOIN [ele_SyncShares] ON [ele_SyncShares].[share_id]=[ele_SyncElements_CrawlerHelper].[share_id] WHERE [ele_SyncElements].[client_id]='" + lsClientIdSql + "' AND [sFullFileName] LIKE '%\\installrobotuncompressed\\%'", true);
                   
                    DataTable robotsnapshotdatatable = new DataTable();
                    // Holds snapshot rows of tests deployed with the runcompatibilitytest
                    // template. Together with tblrobothistory, they are the input
                    // GetPackageRobotState uses to judge each package.
                    DataTable loHelperRunningTests = loDB.GetDataTable("SELECT * FROM [pe_robottest] join pe_robotsnapshot on pe_robotsnapshot.test_id=pe_robottest.test_id JOIN [pe_DeployXML] on [pe_DeployXML].[DeployId]=[pe_robottest].[Deploy_Id] and sTemplate='runcompatibilitytest' where sObjectType='snapshot'", true);

                    // Each incoming row becomes one candidate r, built in this order: verdict,
                    // folder icon, target name, action, msi detection, status and links, names,
                    // icons, busy state. The inclusion checks at the end decide whether r is added
                    // to dt.
                    foreach (DataRow rr in tbl.Rows)
                    {
                        DataRow r;
                        // NewRow only gives r the schema of dt. The row becomes part of dt only
                        // when dt.Rows.Add runs at the end with lbAdd still true.
                        r = dt.NewRow();

                        // Transparent placeholders keep the status and property image columns
                        // non-empty until a later step sets a real icon.
                        r["simage_status"] = "~/Content/images/transparent.png";
                        r["simage_property"] = "~/Content/images/icon_edit_transparent_16px.png";

                        string lsState = "";
                        string lsResult = "";
                        string lsImage = "";
                        string lsValue = "";
                        // Computes the verdict for this incoming id and the requested profile,
                        // returning value, state, image and result through ref. Value, image and
                        // result go into the three shelper_verdict columns below.
                        loReport.GetPackageRobotState(rr["incoming_id"].ToString(), lsTargetProfileId, tblrobothistory, loHelperRunningTests, ref lsValue, ref lsState, ref lsImage, ref lsResult);

                        r["shelper_verdictimage"] = lsImage;
                        r["shelper_verdictresult"] = lsResult;
                        r["shelper_verdictvalue"] = lsValue;
                        // For an unknown verdict on a row that has a deployment, the icon shows
                        // deployment progress instead. It is booksstack when the deploy id is
                        // missing from readytoinstall and blueup when it is present. It becomes
                        // error.gif whenever the id is in installcompleted, because that check
                        // runs last. The target-status filters further down read these icon names.
                        if ((r["shelper_verdictimage"].ToString().ToLower().Contains("unknown")) && (rr["deploy_id"].ToString()!=""))
                        {
                            //not running and not completed
                            if (readytoinstall.Select("deployid='" + rr["deploy_id"].ToString() + "'").Length == 0)
                            {
                                r["shelper_verdictimage"] = "~/content/images/booksstack_16.png";
                            } else  r["shelper_verdictimage"] = "~/content/images/icon_blueup_16px.png";
                            //something went wrong
                            if (installcompleted.Select("deployid='" + rr["deploy_id"].ToString() + "'").Length != 0)
                            {
                                r["shelper_verdictimage"] = "~/content/images/error.gif";
                            }
                        }
                        

                        // sSourceType is copied before the switches below, which pick both the
                        // folder icon and shelper_image from its lowercased value.
                        r["sSourceType"] = rr["sSourceType"].ToString();
                        //foldertype
                        r["simage_folder"] = "~/content/images/folder_16.png";
                        // lsLibraryshare is reused here as a scratch variable for the lowercased
                        // source type. Only two source type values get their own folder icon; all
                        // others keep folder_16.
                        lsLibraryshare = rr["sSourceType"].ToString().ToLower();
                        switch (lsLibraryshare)
                        {
                            case "columbus":
                                r["simage_folder"] = "~/content/images/deployment_columbus_16.png"; break;
                            case "sccm":
                                r["simage_folder"] = "~/content/images/deployment_sccm_16.png"; break;
                        }

                        // The prerequisite image is always the transparent placeholder for
                        // incoming rows.
                        r["simage_prereq"] = "~/Content/images/transparent.png";

                        r["incoming_id"] = rr["incoming_id"].ToString();
                        // folder is the share-relative folder name with ".\" in front.
                        r["folder"] = "." + "\\" + rr["sName"].ToString();
                        {
                            // Example: manufacturer "unknown", product "My App" and an empty
                            // version give "unknown_My App_". Then this becomes "My App_", then
                            // "My_App_". The trailing underscore is cut and ".zip" added, so
                            // target is "My_App.zip". Only one trailing underscore is removed.
                            // Rows that end as "New Folder" have target cleared later.
                            string lsCustomname = rr["sManufacturer"].ToString() + "_" + rr["sProductName"].ToString() + "_" + rr["sProductVersion"].ToString();
                            lsCustomname = lsCustomname.Replace("unknown_", "");
                            lsCustomname = lsCustomname.Replace(" ", "_");
                            if (lsCustomname.EndsWith("_")) lsCustomname = lsCustomname.Substring(0, lsCustomname.Length - 1);
                            lsCustomname += ".zip";

                            r["target"] = lsCustomname;
                        }



                        // action takes the first non-empty value among the pending server action,
                        // the open robot action and the row's own sAction column.
                        r["action"] = rr["sServerAction"].ToString();
                        if (r["action"].ToString() == "")
                        {
                            r["action"] = rr["sRobotAction"].ToString();
                        }
                        if (r["action"].ToString() == "") r["action"] = rr["sAction"].ToString();
                        // type starts as "silent". It becomes "msi" when an MSI file is found in
                        // the uncompressed folder, or when the release has an uninstall key.
                        r["type"] = "silent";
                        
                        // Each top-level *.msi in this incoming id's uncompressed folder sets type
                        // to msi and rewrites downloadmsi. With several MSI files, the link points
                        // to the last one enumerated.
                        if (Directory.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotuncompressed\" + rr["incoming_id"].ToString()))
                        {
                            var uncomdir = new System.IO.DirectoryInfo(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotuncompressed\" + rr["incoming_id"].ToString());
                            foreach (var f in uncomdir.GetFiles("*.msi", SearchOption.TopDirectoryOnly))
                            {
                                r["type"] = "msi";
                                r["downloadmsi"] = @"<a href=""" + lsApplicationPathHtml + @"/FentatiaData/Clients/" + lsClientIdHtml + @"/installrobotuncompressed/" + System.Net.WebUtility.HtmlEncode(rr["incoming_id"].ToString()) + @"/" + System.Net.WebUtility.HtmlEncode(f.Name) + @"""" +" /><img src=\"" + lsApplicationPathHtml + @"/Content/images/file_msi_16.png"" /></a>";
                            }
                        }

                        r["download"] = "";
                        // Status is refined by later overwrites. It is "New Folder" by default and
                        // "Ready for library import" when a zip exists under installrobot. The
                        // release checks, the incoming report and the busy actions below can each
                        // replace it.
                        r["status"] = "New Folder";
                        if (File.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobot\" + rr["incoming_id"].ToString() + ".zip"))
                        {
                            r["download"] = @"<a href=""" + lsApplicationPathHtml + @"/FentatiaData/Clients/" + lsClientIdHtml + @"/installrobot/" + System.Net.WebUtility.HtmlEncode(rr["incoming_id"].ToString()) + @".zip"" ><img src=""" + lsApplicationPathHtml + @"/Content/images/file_zip_16.gif"" /></a>";
                            r["status"] = "Ready for library import";
                        }

                        string lsTargetProfileIdTemp = "";
                        {
                            // A release joined to a deployment, with ReleaseID equal to this
                            // incoming id, marks the row "Ready for install". It also sets
                            // lsTargetProfileIdTemp, which later switches on the edit icon.
                            DataTable tblTemp = loDB.GetDataTable("SELECT * FROM [pe_Release] join pe_deployxml on pe_deployxml.ReleaseID=pe_release.ReleaseID WHERE [pe_Release].[ReleaseID]='" + rr["incoming_id"].ToString() + "'", true);
                            if (tblTemp.Rows.Count > 0)
                            {
                                lsTargetProfileIdTemp = "97054a19-a3b6-4213-9a30-ad50d7270344";
                                r["status"] = "Ready for install";
                                r["shelper_uninstallkey"] = tblTemp.Rows[0]["UninstallKey"].ToString();
                                // A non-empty uninstall key upgrades the status to "Ready for
                                // automated testing" and forces type to msi. Then every computer
                                // whose installrobotactualdeploy meta value equals the deploy id
                                // marks the test as running, and the last such computer names the
                                // status. Query errors are swallowed and keep the earlier status.
                                if (tblTemp.Rows[0]["UninstallKey"].ToString() != "")
                                {
                                    r["status"] = "Ready for automated testing";
                                    r["type"] = "msi";
                                    try
                                    {
                                        foreach (DataRow crow in loDB.GetDataTable("SELECT trc_ComputerMeta.*, trc_Computer.Name [ComputerName] FROM [trc_ComputerMeta] JOIN trc_Computer on trc_Computer.id=trc_ComputerMeta.ComputerId WHERE trc_ComputerMeta.[Name]='installrobotactualdeploy' AND [Value]='" + tblTemp.Rows[0]["DeployId"].ToString() + "'", true).Rows)
                                        {
                                            r["simage_status"] = "~/Content/images/ajax-loader.gif";
                                            r["status"] = "Test is running on " + crow["ComputerName"].ToString();
                                        }
                                    }
                                    catch { }
                                }
                            }

                            // A snapshot.msi in the uncompressed folder replaces any downloadmsi
                            // link set by the MSI scan above.
                            if (File.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotuncompressed\" + rr["incoming_id"].ToString() + @"\snapshot.msi"))
                            {
                                r["downloadmsi"] = @"<a href=""" + lsApplicationPathHtml + @"/FentatiaData/Clients/" + lsClientIdHtml + @"/installrobotuncompressed/" + System.Net.WebUtility.HtmlEncode(rr["incoming_id"].ToString()) + @"/snapshot.msi" + @"""" + " /><img src=\"" + lsApplicationPathHtml + @"/Content/images/file_msi_16.png"" /></a>";
                            }

                            // report stays empty unless a matching library element is found below.
                            r["report"] = "";
                            //check reports
                            DataRow[] dra = tblLibrary.Select("sFullFileName LIKE '%\\" + rr["incoming_id"].ToString() + "\\%' AND sFullFileName NOT LIKE '%\\fragmentssnapshot\\%' AND sFullFileName NOT LIKE '%.vbs'");

                            // Names start from the incoming row and may be replaced by the lookups
                            // below.
                            r["manufacturer"] = rr["sManufacturer"].ToString();
                            r["productname"] = rr["sProductName"].ToString();
                            r["productversion"] = rr["sProductVersion"].ToString();

                            // Each copy has its own try, so a missing or failing value leaves only
                            // that column unset and the others are still copied.
                            try { r["engineercompatibility"] = rr["engineercompatibility"]; } catch { }
                            try { r["mscompatibility"] = rr["mscompatibility"]; } catch { }
                            try { r["installrobotcentercompatible"] = rr["installrobotcentercompatible"]; } catch { }
                            try { r["installrobotfragmentscompatible"] = rr["installrobotfragmentscompatible"]; } catch { }
                            try { r["installrobotfragmentscompatiblecomment"] = rr["installrobotfragmentscompatiblecomment"]; } catch { }
                            try { r["installrobotuatcompatible"] = rr["installrobotuatcompatible"]; } catch { }
                            try { r["mscompatibilityweb"] = rr["mscompatibilityweb"]; } catch { }

                            try
                            {
                                if (r["installrobotfragmentscompatiblecomment"].ToString() != "")
                                {
                                    // The link passes the fragments comment value as package_id,
                                    // HTML-encoded. The compatibility pass at the end writes this
                                    // column again with the orange icon.
                                    r["shelper_fragmentsreport"] = "<a href=\"" + lsApplicationPathHtml + "/Fragments/Reports/SingleReport?package_id=" + System.Net.WebUtility.HtmlEncode(rr["installrobotfragmentscompatiblecomment"].ToString()) + "\"><img src=\"" + lsApplicationPathHtml + @"/Content/images/report_yellow_success.svg" + "\" /></a>";
                                }
                                
                            }
                            catch { }

                            // lsGuiTest and lsAppvTest hold the pending server and robot action
                            // names. When set, they mark the row busy further down.
                            string lsGuiTest = "";
                            try
                            {
                                lsGuiTest = rr["sServerAction"].ToString();
                            }
                            catch { };
                            string lsAppvTest = "";
                            try
                            {
                                lsAppvTest = rr["sRobotAction"].ToString();
                            }
                            catch { };

                            // A matching report adds the report link and replaces the status with
                            // the report message. Later, only the busy checks can override that
                            // status.
                            if (dra.Length > 0)
                            {
                                r["report"] = @"<a href=""" + lsApplicationPathHtml + @"/fragments/reports/IncomingReport?package_id=" + System.Net.WebUtility.HtmlEncode(dra[0]["sIdentifier"].ToString()) + @"""" + " /><img src=\"" + lsApplicationPathHtml + @"/Content/images/report_orange_success.svg" + "\" /></a>";
                                r["status"] = "Incoming report available, ready for production";

                                //try and get name
                                if ((rr["sManufacturer"].ToString() == "") || (rr["sManufacturer"].ToString() == "unknown"))
                                {
                                    if (r["type"].ToString() == "msi")
                                    {
                                        DataTable tb312 = loDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + dra[0]["sIdentifier"].ToString() + "'", true);
                                        if (tb312.Rows.Count > 0)
                                        {
                                            try {
                                                r["manufacturer"] = tb312.Rows[0]["sManufacturer"].ToString();
                                                r["productname"] = tb312.Rows[0]["sProductName"].ToString();
                                                r["productversion"] = tb312.Rows[0]["sProductVersion"].ToString();
                                                DataRow r2 = loDB.GetDataTable("select * from ele_SyncShares_Incoming where incoming_id='" + rr["incoming_id"].ToString() + "'", true).Rows[0];
                                                r2["sManufacturer"] = r["manufacturer"].ToString();
                                                r2["sProductName"] = r["productname"].ToString();
                                                r2["sProductVersion"] = r["productversion"].ToString();
                                                loDB.ModifyRow(r2, "ele_SyncShares_Incoming");
                                            } catch { }
                                        }
                                    }
                                }
                            }
                            // A silent row still without a manufacturer gets "unknown", its folder
                            // as product and an empty version, and this is also stored. For folder
                            // ".\Tool", the next listing builds "unknown_.\Tool_", which the
                            // target rule reduces to ".\Tool.zip".
                            if ((r["manufacturer"].ToString() == "") && (r["type"].ToString()=="silent"))
                            {
                                r["manufacturer"] = "unknown";
                                r["productname"] = r["folder"];
                                r["productversion"] = "";
                                DataRow r2 = loDB.GetDataTable("select * from ele_SyncShares_Incoming where incoming_id='" + rr["incoming_id"].ToString() + "'", true).Rows[0];
                                r2["sManufacturer"] = r["manufacturer"].ToString();
                                r2["sProductName"] = r["productname"].ToString();
                                r2["sProductVersion"] = r["productversion"].ToString();
                                loDB.ModifyRow(r2, "ele_SyncShares_Incoming");
                            }
                            //check image
                            r["shelper_image"] = "~/Content/images/transparent.png";
                            if (r["type"].ToString() == "silent")
                            {
                                r["shelper_image"] = "~/Content/images/file_exe_16.gif";
                            }

                            lsLibraryshare = r["sSourceType"].ToString().ToLower();
                            switch (lsLibraryshare)
                            {
                                case "msi":
                                    r["shelper_image"] = "~/Content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg"; break;
                                case "silent":
                                    r["shelper_image"] = "~/Content/images/packagetype451c4c56-805a-47df-9d8f-50f7dfbcd513.svg"; break;
                                case "garlevik":
                                    r["shelper_image"] = "~/Content/images/icon_star_16px.png"; break;
                                case "appv":
                                    r["shelper_image"] = "~/Content/images/packagetypef20b2729-dd60-43c5-bf37-3e91e50c89c8.svg"; break;
                                case "appx":
                                    r["shelper_image"] = "~/Content/images/packagetype0aaab7bb-d78a-4946-80d3-e96976738168.svg"; break;
                            }

                            // Rows past "New Folder" link to a finished package zip under
                            // pesetup\packages when one exists, replacing the installrobot zip
                            // link. The "notlibrary" filter recognises this link by its icon name.
                            if (r["status"].ToString() != "New Folder")
                            {
                                //media is ready for download
                                if (File.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\pesetup\packages\" + rr["incoming_id"].ToString() + ".zip"))
                                {
                                    r["download"] = @"<a href=""" + lsApplicationPathHtml + @"/FentatiaData/Clients/" + lsClientIdHtml + @"/pesetup/packages/" + System.Net.WebUtility.HtmlEncode(rr["incoming_id"].ToString()) + @".zip""" + " ><img src=\"" + lsApplicationPathHtml + @"/Content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg" + "\" /></a>";
                                }
                                // The edit icon is shown only when a release with a deployment was
                                // found for this incoming id.
                                if (lsTargetProfileIdTemp!="")
                                {
                                    r["simage_property"] = "~/Content/images/edit.svg";
                                }
                            }

                            // shelper_packagename is built after the name lookups, so it includes
                            // any names just found.
                            r["shelper_packagename"] = r["manufacturer"].ToString() + " " + r["productname"].ToString() + " " + r["productversion"].ToString();
                            
                            // A pending server or robot action overrides any status computed above
                            // with "Busy with <action>". When both exist, the robot action wins
                            // because it is checked second.
                            if (lsGuiTest != "")
                            {
                                r["simage_status"] = "~/Content/images/ajax-loader.gif";
                                r["status"] = "Busy with " + lsGuiTest;
                            }
                            if (lsAppvTest != "")
                            {
                                r["simage_status"] = "~/Content/images/ajax-loader.gif";
                                r["status"] = "Busy with " + lsAppvTest;
                            }
                            // A non-empty sAction only adds the loader icon and leaves the status
                            // unchanged.
                            if (rr["saction"].ToString() != "")
                            {
                                r["simage_status"] = "~/Content/images/ajax-loader.gif";
                            }

                            r["bhelper_editvisible"] = true;
                            // New Folder rows cannot be edited and lose their target. As a result,
                            // "(already generated)" drops them and "(not yet generated)" keeps
                            // them.
                            if (r["status"].ToString() == "New Folder")
                            {
                                r["bhelper_editvisible"] = false;
                                r["target"] = "";
                            }

                            // The dff link is added only when a snapshot id exists and its .dff
                            // file is on disk.
                            if ((rr["snapshot_id"].ToString() != "") && File.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + rr["snapshot_id"].ToString() + ".dff"))
                            {
                                r["downloaddff"] = @"<a href=""" + lsApplicationPathHtml + @"/FentatiaData/Clients/" + lsClientIdHtml + @"/installrobotsnapshot/" + System.Net.WebUtility.HtmlEncode(rr["snapshot_id"].ToString()) + ".dff" + @"""" + " /><img src=\"" + lsApplicationPathHtml + @"/Content/images/file_dff.svg" + "\" /></a>";
                            }

                            // A skipped release replaces any dff link with an error icon.
                            if (rr["isskipped"].ToString() != "")
                            {
                                r["downloaddff"] = @"<img src=""" + lsApplicationPathHtml + @"/Content/images/error.gif"" />";
                            }
                        }

                        //single item inclusion
                        bool lbAdd = true;

                        //targetstype
                        if (lsTargetTypeId == "notlibrary")
                        {
                            // lbAdd starts true. "notlibrary" keeps only rows with a download link
                            // that is not a pesetup package link. "empty" keeps only rows without
                            // a download whose image name does not contain "msi".
                            lbAdd = true;
                            if (r["download"].ToString() == "") lbAdd = false;
                            if (r["download"].ToString().Contains("packagetype97054a19")) lbAdd = false;
                        }
                        if (lsTargetTypeId == "empty")
                        {
                            lbAdd = false;
                            if (!r["shelper_image"].ToString().ToLower().Contains("msi"))
                            {
                                lbAdd = true;
                            }
                            if (r["download"].ToString() != "") lbAdd = false;
                        }

                        // The type filters run only if the earlier checks still allow the row.
                        // Each keeps rows by a substring of shelper_image; for example, "exe"
                        // keeps silent rows showing file_exe_16.gif. The sSourceType "appx" check
                        // applies whatever lsTargetTypeId is.
                        if (lbAdd)
                        {
                            if (lsTargetTypeId == "msi")
                            {
                                lbAdd = false;
                                if (r["shelper_image"].ToString().ToLower().Contains("msi"))
                                {
                                    lbAdd = true;
                                }
                            }
                            if (lsTargetTypeId == "exe")
                            {
                                lbAdd = false;
                                if (r["shelper_image"].ToString().ToLower().Contains("exe"))
                                {
                                    lbAdd = true;
                                }
                            }
                            if (lsTargetTypeId == "appv")
                            {
                                lbAdd = false;
                                if (r["shelper_image"].ToString().ToLower().Contains("packagetypef20b2729-dd60-43c5-bf37-3e91e50c89c8_16"))
                                {
                                    lbAdd = true;
                                }
                            }
                            if (r["sSourceType"].ToString() == "appx")
                            {
                                lbAdd = false;
                                if (r["shelper_image"].ToString().ToLower().Contains("packagetype0aaab7bb-d78a-4946-80d3-e96976738168_16"))
                                {
                                    lbAdd = true;
                                }
                            }
                        }

                        //not sharetype
                        if (lsSharesValue.StartsWith("appv"))
                        {
                            // For share values starting with appv or appx, the row is included
                            // only when its incoming_id equals a snapshot_id in tblappvsnapshots.
                            // This overrides all earlier filters, in both directions.
                            lbAdd = false;
                            writeToLogFile("loappvtable: " + tblappvsnapshots.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile("snapshot_id='" + r["incoming_id"].ToString() + "'", WelraNex.ClueLogLevel._2_INFO);
                            if (tblappvsnapshots.Select("snapshot_id='" + r["incoming_id"].ToString() + "'").Length > 0)
                            {
                                lbAdd = true;
                            }
                        }

                        if (lsSharesValue.StartsWith("appx"))
                        {
                            lbAdd = false;
                            writeToLogFile("loappvtable: " + tblappvsnapshots.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile("snapshot_id='" + r["incoming_id"].ToString() + "'", WelraNex.ClueLogLevel._2_INFO);
                            if (tblappvsnapshots.Select("snapshot_id='" + r["incoming_id"].ToString() + "'").Length > 0)
                            {
                                lbAdd = true;
                            }
                        }

                        // Any share value containing "snapshots" excludes every incoming row.
                        if (lsSharesValue.ToLower().Contains("snapshots"))
                        {
                            lbAdd = false;
                        }

                        //result hidden
                        if ((lsHidden.ToLower() == "hidehidden") || (lsHidden.ToLower() == "hidehiddenandskipped"))
                        {
                            if (r["shelper_verdictresult"].ToString() == "not compatible")
                            {
                                lbAdd = false;
                            }
                        }

                        // The target-status filters run last. The "generated" and "(not in
                        // library)" values can only clear lbAdd. The "(already in ...)" values
                        // reset lbAdd from the verdict icon alone and can re-admit rows dropped
                        // earlier; for example, "(already in productive)" keeps exactly the rows
                        // showing blueup.
                        if (lsTargetStatus == "(already generated)")
                        {
                            if (r["target"].ToString() == "") lbAdd = false;
                        }
                        if (lsTargetStatus == "(not yet generated)")
                        {
                            if (r["target"].ToString() != "") lbAdd = false;
                        }
                        if (lsTargetStatus == "(not in library)")
                        {
                            if (r["shelper_verdictimage"].ToString().ToLower().Contains("booksstack")) lbAdd = false;
                            if (r["shelper_verdictimage"].ToString().ToLower().Contains("blueup")) lbAdd = false;
                            if (r["shelper_verdictimage"].ToString().ToLower().Contains("error")) lbAdd = false;
                            // "(not in library)" also needs a target, so New Folder rows never
                            // pass it.
                            if (r["target"].ToString() == "") { lbAdd = false; }
                        }
                        if (lsTargetStatus == "(already in library)")
                        {
                            lbAdd = false;
                            if (r["shelper_verdictimage"].ToString().ToLower().Contains("booksstack")) lbAdd = true;
                            if (r["shelper_verdictimage"].ToString().ToLower().Contains("blueup")) lbAdd = true;
                        }
                        if (lsTargetStatus == "(already in productive)")
                        {
                            lbAdd = false;
                            if (r["shelper_verdictimage"].ToString().ToLower().Contains("blueup")) lbAdd = true;
                        }
                        if (lsTargetStatus == "(already in library not productive)")
                        {
                            lbAdd = false;
                            if (r["shelper_verdictimage"].ToString().ToLower().Contains("booksstack")) lbAdd = true;
                        }

                        if (lbAdd)
                        {
                            dt.Rows.Add(r);
                        }
                    }
                    
                }

                // The library branch lists every deployable release of the client, joined through
                // software, package, release, deployment and manufacturer. The search text is
                // matched against product, manufacturer, release name or release comment.
                if (lsSharesValue.ToLower() == "library")
                {
                    lsSql = "";
                    lsSql += "SELECT *, ";
                    // The CreationTime of the productive package whose id equals the release id
                    // becomes dhelper_date, the key of the final sort.
                    lsSql += "(SELECT TOP(1) [CreationTime] FROM [pe_ProductivePackage] WHERE [pe_ProductivePackage].[id]=[pe_Release].[ReleaseId]) [CreationTime] ";
                    lsSql += "FROM [pe_Software] ";
                    lsSql += "JOIN [pe_Package] ON [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId] ";
                    lsSql += "JOIN [pe_Release] ON [pe_Release].[PackageId]=[pe_Package].[PackageId] ";
                    lsSql += "JOIN [pe_DeployXML] ON [pe_DeployXML].[ReleaseId]=[pe_Release].[ReleaseId] ";
                    lsSql += "JOIN [pe_Manufacturer] ON [pe_Manufacturer].[ManufacturerId]=[pe_Software].[ManufacturerId] ";
                    lsSql += "WHERE [pe_Software].[client_id]='" + lsClientIdSql + "' ";
                    if (lsSearch != "")
                    {
                        lsSql += "AND ([Product] LIKE '%" + lsSearchSql + "%' OR [ManufacturerTitle] LIKE '%" + lsSearchSql + "%' OR [ReleaseName] LIKE '%" + lsSearchSql + "%' OR [ReleaseComment] LIKE '%" + lsSearchSql + "%') ";
                    }
                    lsSql += "ORDER BY [ManufacturerTitle] ASC, [Product] ASC, [Version] ASC ";
                    writeToLogFile("library is: " + lsSql, WelraNex.ClueLogLevel._2_INFO);

                    // Package-language pairs are loaded once here and filtered per row by
                    // packageid.
                    DataTable langtable = loDB.GetDataTable("select * from pe_language join pe_PackageLanguages on pe_PackageLanguages.LanguageID=pe_language.language_id", true);
                    

                    foreach (DataRow rr in loDB.GetDataTable(lsSql, true).Rows)
                    {
                        DataRow r;
                        r = dt.NewRow();

                        // In this branch, incoming_id holds the deployment id and target holds the
                        // release comment.
                        r["incoming_id"] = rr["deployid"].ToString();
                        r["status"] = "Library";
                        r["type"] = "library";
                        r["action"] = "";
                        r["softwareid"] = rr["softwareid"].ToString();

                        r["target"] = rr["ReleaseComment"].ToString();
                        // folder is "<manufacturer> <product> <version>", followed by " (x64)"
                        // when architectureid matches the one id tested here, then the release
                        // name in brackets, then the language list.
                        r["folder"] = rr["ManufacturerTitle"].ToString() + " " + rr["Product"].ToString() + " " + rr["Version"].ToString();
                        // Each suffix has its own try, so a missing or failing column leaves
                        // folder as built so far.
                        try
                        {
                            if (rr["architectureid"].ToString().ToUpper() == "303678C9-C5F9-4221-9077-34F5C1F7DF86")
                            {
                                r["folder"] += " (x64)";
                            }
                        } catch { }
                        try
                        {
                            if (rr["ReleaseName"].ToString() != "")
                            {
                                r["folder"] += " (" + rr["ReleaseName"].ToString() + ")";
                            }
                        } catch { }

                        string lsListOfLanguages = "";
                        // Abbreviations are joined with spaces, and Trim removes the trailing
                        // space.
                        foreach (DataRow r2 in langtable.Select("packageid='" + rr["packageid"].ToString() + "'"))
                        {
                            lsListOfLanguages += r2["Abbreviation"].ToString() + " ";
                        }
                        lsListOfLanguages = lsListOfLanguages.Trim();
                        // More than two characters collapses to "MUI". "EN DE" has 5 characters
                        // and becomes "MUI", while a single "EN" stays as it is. A lone
                        // abbreviation longer than two characters would also become "MUI".
                        if (lsListOfLanguages.Length>2)
                        {
                            lsListOfLanguages = "MUI";
                        }
                        if (lsListOfLanguages != "")
                        {
                            r["folder"] += " (" + lsListOfLanguages + ")";
                        }

                        // Library rows have no links, no busy or prerequisite icon and no
                        // uninstall key, and can always be edited.
                        r["download"] = "";
                        r["downloadmsi"] = "";
                        r["report"] = "";
                        r["compatibility"] = "";

                        r["simage_status"] = "~/Content/images/transparent.png";
                        r["simage_property"] = "~/Content/images/icon_edit_transparent_16px.png";
                        r["manufacturer"] = rr["ManufacturerTitle"].ToString();
                        r["productname"] = rr["Product"].ToString();
                        r["productversion"] = rr["Version"].ToString();
                        r["shelper_packagename"] = rr["ManufacturerTitle"].ToString() + " " + rr["Product"].ToString() + " " + rr["Version"].ToString();
                        // The image path embeds the package type id: type id X gives
                        // ~/Content/images/packagetypeX_16.png.
                        r["shelper_image"] = @"~/Content/images/packagetype" + rr["PackageTypeId"].ToString() + "_16.png";
                        r["simage_status"] = "";
                        r["simage_prereq"] = "";
                        r["shelper_uninstallkey"] = "";
                        r["bhelper_editvisible"] = true;

                        // If the column is missing or fails, the date stays unset.
                        try { r["dhelper_date"] = rr["CreationTime"]; } catch { }


                        dt.Rows.Add(r);
                    }
                }

                // The snapshots branch lists snapshots of appv, appx or createmsi tests for the
                // client, newest upload first. It keeps only snapshots that have a generated
                // output, and adds at most 50 rows.
                if (lsSharesValue.ToLower() == "snapshots")
                {
                    DataTable packagetable = loDB.GetDataTable("SELECT * FROM [pe_Software] join [pe_Package] on [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId] JOIN [pe_Release] on [pe_Release].[PackageId]=[pe_Package].[PackageId]", true);

                    // All server actions are loaded once here and probed per snapshot by
                    // sParameter.
                    DataTable serveractions = loDB.GetDataTable("SELECT * FROM pe_serveraction", true);

                    lsSql = "select *, ";
                    // targetreleaseid is set when a release exists whose id equals the snapshot
                    // id. appvdeployid is the deployment of a release whose comment holds the
                    // snapshot id as text, and it is appended to the folder name.
                    lsSql += "(select top(1) pe_Release.ReleaseId from pe_Release where pe_Release.ReleaseId=pe_robotsnapshot.snapshot_id) [targetreleaseid], ";
                    lsSql += "(select top(1) deployid from pe_deployxml join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID where pe_Release.ReleaseComment=Convert(nvarchar(36),snapshot_id)) appvdeployid ";
                    lsSql += "from pe_robotsnapshot ";
                    lsSql += "join pe_robottest on pe_robottest.test_id=pe_robotsnapshot.test_id ";
                    lsSql += "join pe_DeployXML on pe_DeployXML.DeployID=pe_robottest.deploy_id ";
                    lsSql += "join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID ";
                    lsSql += "join pe_Package on pe_Package.PackageID=pe_Release.PackageID ";
                    lsSql += "join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID ";
                    lsSql += "join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
                    lsSql += "where (sObjectType='appv' or sObjectType='appx' or [sTemplate]='createmsi') and pe_software.client_id='" + lsClientIdSql + "' ";
                    if (lsSearch != "")
                    {
                        lsSql += "AND ([ManufacturerTitle] LIKE '%" + lsSearchSql + "%' OR [Product] LIKE '%" + lsSearchSql + "%') ";
                    }
                    lsSql += "order by [dUploadDate] DESC";
                    writeToLogFile("refresh snapshots: " + lsSql, WelraNex.ClueLogLevel._2_INFO);
                    // aimax counts the rows actually added, so the limit of 50 below can be
                    // enforced.
                    int aimax = 0;
                    foreach (DataRow rr in loDB.GetDataTable(lsSql, true).Rows)
                    {
                        DataRow r;
                        r = dt.NewRow();
                        // Each row is built inside its own try. A failure logs the message and
                        // skips only that snapshot.
                        try
                        {
                            writeToLogFile("added row " + rr["Product"].ToString() + rr["snapshot_id"].ToString() + " " + rr["sobjecttype"].ToString(), WelraNex.ClueLogLevel._2_INFO);

                            // incoming_id holds the snapshot id, and the status starts as "New
                            // Folder" until the checks below change it.
                            r["incoming_id"] = rr["snapshot_id"].ToString();
                            r["status"] = "New Folder";
                            r["type"] = "snapshot";
                            r["action"] = "";
                            r["targetreleaseid"] = rr["targetreleaseid"].ToString();

                            r["folder"] = rr["ManufacturerTitle"].ToString() + " " + rr["Product"].ToString() + " " + rr["Version"].ToString();
                            try
                            {
                                // Unlike the library branch, every snapshot folder gets " x64" or
                                // " x86", without brackets.
                                if (rr["architectureid"].ToString().ToUpper() == "303678C9-C5F9-4221-9077-34F5C1F7DF86")
                                {
                                    r["folder"] += " x64";
                                } else r["folder"] += " x86";
                            } catch { }
                            try
                            {
                                if (rr["ReleaseName"].ToString() != "")
                                {
                                    r["folder"] += " (" + rr["ReleaseName"].ToString() + ")";
                                }
                            }
                            catch { }
                            try
                            {
                                r["folder"] += " (" + rr["appvdeployid"].ToString() + ")";
                            }
                            catch { }
                            r["download"] = "";
                            r["shelper_image"] = "~/Content/images/packagetypef20b2729-dd60-43c5-bf37-3e91e50c89c8_16.png";
                            // The dff column always links to the snapshot's .appv output, whether
                            // or not that file exists.
                            r["downloaddff"] = @"<a href=""" + lsApplicationPathHtml + @"/fentatiadata/clients/" + lsClientIdHtml + @"/installrobotsnapshot/" + System.Net.WebUtility.HtmlEncode(rr["snapshot_id"].ToString()) + @".appv""" + " /><img src=\"" + lsApplicationPathHtml + @"/Content/images/packagetypef20b2729-dd60-43c5-bf37-3e91e50c89c8.svg" + "\" style='width: 22px; height: 22px;' /></a>";
                            r["downloadmsi"] = "";
                            r["report"] = "";
                            r["compatibility"] = "";

                            r["simage_status"] = "~/Content/images/transparent.png";
                            r["simage_property"] = "~/Content/images/icon_edit_transparent_16px.png";
                            r["manufacturer"] = rr["ManufacturerTitle"].ToString();
                            r["productname"] = rr["Product"].ToString();
                            r["productversion"] = rr["Version"].ToString();
                            r["shelper_packagename"] = rr["ManufacturerTitle"].ToString() + " " + rr["Product"].ToString() + " " + rr["Version"].ToString();
                            r["simage_status"] = "";
                            r["simage_prereq"] = "";
                            r["shelper_uninstallkey"] = "";
                            r["bhelper_editvisible"] = true;



                            // A server action whose parameter is this snapshot id shows the row as
                            // "Preparing package". An existing target release then overrides that
                            // status with "Ready for testing or integration", which the pass after
                            // filling uses to clear the action.
                            if (serveractions.Select("sParameter='" + rr["snapshot_id"].ToString() + "'").Length > 0)
                            {
                                r["simage_status"] = "~/Content/images/ajax-loader.gif";
                                r["status"] = "Preparing package";
                            }

                            if (rr["targetreleaseid"].ToString() != "")
                            {
                                r["status"] = "Ready for testing or integration";
                            }
                            bool lbadd = true;

                            // Repeats the search in memory, ignoring case, on product and
                            // manufacturer only.
                            if ((lbadd) && (lsSearch != ""))
                            {
                                lbadd = false;
                                if (r["productname"].ToString().ToLower().Contains(lsSearch.ToLower())) lbadd = true;
                                if (r["manufacturer"].ToString().ToLower().Contains(lsSearch.ToLower())) lbadd = true;
                            }

                            if (lbadd)
                            {
                                writeToLogFile("appv: looking for available file...", WelraNex.ClueLogLevel._2_INFO);
                                try
                                {
                                    // A zip under pesetup\packages gives the row a target built
                                    // from folder, with spaces and brackets turned into
                                    // underscores. For example, "Foo Tool 1.0 x64 (abc)" becomes
                                    // "Foo_Tool_1.0_x64__abc_.zip". dhelper_date is taken from the
                                    // zip's last write time.
                                    if (File.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\pesetup\packages\" + r["incoming_id"].ToString() + ".zip"))
                                    {
                                        r["type"] = "appv";
                                        r["target"] = r["target"].ToString().Trim();

                                        r["target"] = r["folder"].ToString().Replace(" ", "_");
                                        r["target"] = r["target"].ToString().Replace("(", "_");
                                        r["target"] = r["target"].ToString().Replace(")", "_");
                                        r["target"] += ".zip";

                                        try
                                        {
                                            r["dhelper_date"] = new FileInfo(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\pesetup\packages\" + r["incoming_id"].ToString() + ".zip").LastWriteTime;
                                        }
                                        catch { }
                                    }
                                } catch { }
                                if (lbadd)
                                {
                                    writeToLogFile("appx: looking for available file...", WelraNex.ClueLogLevel._2_INFO);
                                    try
                                    {
                                        // This tests the same pesetup zip path as the block above.
                                        // When the file exists, type ends as "appx" and the target
                                        // is rebuilt the same way.
                                        if (File.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\pesetup\packages\" + r["incoming_id"].ToString() + ".zip"))
                                        {
                                            r["type"] = "appx";
                                            r["target"] = r["target"].ToString().Trim();

                                            r["target"] = r["folder"].ToString().Replace(" ", "_");
                                            r["target"] = r["target"].ToString().Replace("(", "_");
                                            r["target"] = r["target"].ToString().Replace(")", "_");
                                            r["target"] += ".zip";

                                            try
                                            {
                                                r["dhelper_date"] = new FileInfo(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\pesetup\packages\" + r["incoming_id"].ToString() + ".zip").LastWriteTime;
                                            }
                                            catch { }
                                        }
                                    } catch { }
                                }
                                try
                                {
                                    // A zip under installrobot takes precedence over the pesetup
                                    // result. type becomes appv, status becomes "Ready for library
                                    // import", and " (installrobot: <id>)" is appended to the
                                    // target. If a matching snapshot row has a .msi output, type
                                    // becomes msisnapshot with the dff icon.
                                    if (File.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobot\" + r["incoming_id"].ToString() + ".zip"))
                                    {
                                        writeToLogFile("ok", WelraNex.ClueLogLevel._2_INFO);
                                        r["type"] = "appv";
                                        r["target"] = r["target"].ToString().Trim();

                                        r["target"] = r["folder"].ToString().Replace(" ", "_");
                                        r["target"] = r["target"].ToString().Replace("(", "_");
                                        r["target"] = r["target"].ToString().Replace(")", "_");
                                        r["target"] += ".zip";
                                        r["target"] += " (installrobot: " + r["incoming_id"].ToString() + ")";
                                        r["status"] = "Ready for library import";
                                        try
                                        {
                                            // rr["snapshot_id"] holds the same value as
                                            // incoming_id, so this reads the date of the
                                            // installrobot zip just found.
                                            r["dhelper_date"] = new FileInfo(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobot\" + rr["snapshot_id"].ToString() + ".zip").LastWriteTime;
                                        }
                                        catch { }

                                        //add snapshot as has no associated package          
                                        foreach (DataRow rr2 in tblappvsnapshots.Select("snapshot_id='" + r["incoming_id"] + "'"))
                                        {
                                            if (File.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + r["incoming_id"] + ".msi"))
                                            {
                                                r["type"] = "msisnapshot";
                                                r["shelper_image"] = "~/Content/images/file_dff.svg";
                                            }
                                        }
                                    }
                                } catch { }


                                // When no zip was found, the snapshot folder is searched for
                                // .appv, .appx and .msi outputs, in that order. Each later hit
                                // overwrites type, target and date; for example, with both .appv
                                // and .msi present, the row ends as msisnapshot.
                                if (r["target"].ToString() == "")
                                {
                                    writeToLogFile("now looking into snapshot", WelraNex.ClueLogLevel._2_INFO);
                                    try
                                    {
                                        foreach (DataRow rr2 in tblappvsnapshots.Select("snapshot_id='" + r["incoming_id"] + "'"))
                                        {
                                            if (File.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + r["incoming_id"] + ".appv"))
                                            {
                                                r["type"] = "appv";
                                                r["target"] = r["folder"].ToString().Replace(" ", "_") + ".appv";
                                                r["target"] = r["target"].ToString().Replace("(", "_");
                                                r["target"] = r["target"].ToString().Replace(")", "_");
                                                try
                                                {
                                                    r["dhelper_date"] = new FileInfo(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + r["incoming_id"] + ".appv").LastWriteTime;
                                                }
                                                catch { }
                                            }
                                            if (File.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + r["incoming_id"] + ".appx"))
                                            {
                                                r["type"] = "appx";
                                                r["target"] = r["folder"].ToString().Replace(" ", "_") + ".appx";
                                                r["target"] = r["target"].ToString().Replace("(", "_");
                                                r["target"] = r["target"].ToString().Replace(")", "_");
                                                try
                                                {
                                                    r["dhelper_date"] = new FileInfo(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + r["incoming_id"] + ".appx").LastWriteTime;
                                                }
                                                catch { }
                                            }
                                            writeToLogFile("looking for " + lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + r["incoming_id"] + ".msi", WelraNex.ClueLogLevel._2_INFO);
                                            if (File.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + r["incoming_id"] + ".msi"))
                                            {
                                                r["type"] = "msisnapshot";
                                                r["target"] = r["folder"].ToString().Replace(" ", "_") + ".msi";
                                                r["target"] = r["target"].ToString().Replace("(", "_");
                                                r["target"] = r["target"].ToString().Replace(")", "_");
                                                try
                                                {
                                                    r["dhelper_date"] = new FileInfo(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + r["incoming_id"] + ".msi").LastWriteTime;
                                                }
                                                catch { }

                                                r["shelper_image"] = "~/Content/images/file_dff.svg";
                                                writeToLogFile("found file ", WelraNex.ClueLogLevel._2_INFO);
                                            }
                                        }
                                    }
                                    catch { }
                                }
                            }

                            // A row with no target at this point has no output file and is
                            // dropped.
                            if (r["target"].ToString() == "")
                            {
                                lbadd = false;
                            }

                            // Targets that name raw snapshot outputs are blanked after the check
                            // above. Such rows stay listed but show no target text; only zip-based
                            // targets remain visible.
                            if (r["target"].ToString().ToLower().EndsWith(".appv")) r["target"] = "";
                            if (r["target"].ToString().ToLower().EndsWith(".appx")) r["target"] = "";
                            if (r["target"].ToString().ToLower().EndsWith(".msi")) r["target"] = "";
                            
                            // At most 50 rows are added, and only added rows get ": <snapshot id>"
                            // appended to folder. liNumberItems still counts every eligible
                            // snapshot, including those past the limit.
                            if ((lbadd) && (aimax < 50))
                            {
                                r["folder"] = r["folder"].ToString() + ": " + r["incoming_id"].ToString();
                                dt.Rows.Add(r);
                                aimax++;
                            }

                            if (lbadd) liNumberItems++;
                        }
                        catch (Exception ex)
                        {
                            writeToLogFile(ex.Message, WelraNex.ClueLogLevel._2_INFO);
                        }
                    }
                }
                // After all branches, rows with status "Ready for production" or "Ready for
                // testing or integration" have their action cleared, both in dt and in
                // ele_SyncShares_Incoming for the same id.
                foreach (DataRow r in dt.Rows)
                {
                    switch (r["status"].ToString())
                    {
                        case "Ready for production":
                            r["action"] = "";
                            loDB.ExecuteCommand("UPDATE [ele_SyncShares_Incoming] SET [sAction]='' WHERE [incoming_id]='" + r["incoming_id"].ToString() + "'");
                            break;
                        case "Ready for testing or integration":
                            r["action"] = "";
                            loDB.ExecuteCommand("UPDATE [ele_SyncShares_Incoming] SET [sAction]='' WHERE [incoming_id]='" + r["incoming_id"].ToString() + "'");
                            break;
                    };
                }

                // liNumberItems is restarted and ends as the number of rows in dt.
                liNumberItems = 0;
                foreach (DataRow r in dt.Rows)
                {
                    liNumberItems++;
                    try
                    {
                        // compatibility is rebuilt from scratch for every row. Each later check
                        // that finds a value overwrites the earlier icon, so the last rating
                        // present in the order ms, center, fragments, uat, engineer sets the icon
                        // and its title. For example, mscompatibility "compatible" plus
                        // engineercompatibility "not compatible" shows person_green_error_16.
                        r["compatibility"] = "";
                        try
                        {
                            if (r["ishidden"].ToString() != "")
                            {
                                r["compatibility"] = "<img src=\"" + lsApplicationPathHtml + @"/Content/images/report_orange_success.svg" + "\" style='width: 22px; height: 22px;' title=\"hidden\" />";
                            }
                        }
                        catch { }
                        try
                        {
                            if (r["isskipped"].ToString() != "")
                            {
                                r["compatibility"] = "<img src=\"" + lsApplicationPathHtml + @"/Content/images/error.gif" + "\" style='width: 22px; height: 22px;' title=\"skipped\" />";
                            }
                        }
                        catch { }
                        if (r["mscompatibility"].ToString() != "")
                        {
                            // Only the exact text "not compatible", ignoring case, selects the
                            // error icon. Any other non-empty value selects the normal icon, and
                            // the raw value is shown HTML-encoded in the title.
                            if (r["mscompatibility"].ToString().ToLower() == "not compatible")
                            {
                                r["compatibility"] = "<img src=\"" + lsApplicationPathHtml + @"/Content/images/packagetype9ec362a5-e60c-44b0-a9cc-bf70ea84ba30_error_16.png" + "\" title=\"mscompatibility: " + System.Net.WebUtility.HtmlEncode(r["mscompatibility"].ToString()) + "\" />";
                            }
                            else
                            {
                                r["compatibility"] = "<img src=\"" + lsApplicationPathHtml + @"/Content/images/packagetype9ec362a5-e60c-44b0-a9cc-bf70ea84ba30_16.png" + "\" title=\"mscompatibility: " + System.Net.WebUtility.HtmlEncode(r["mscompatibility"].ToString()) + "\" />";
                            }
                        }
                        if (r["installrobotcentercompatible"].ToString() != "")
                        {
                            if (r["installrobotcentercompatible"].ToString().ToLower() == "not compatible")
                            {
                                r["compatibility"] = "<img src=\"" + lsApplicationPathHtml + @"/Content/images/robot_error_16.png" + "\" title=\"robotcompatibility: " + System.Net.WebUtility.HtmlEncode(r["installrobotcentercompatible"].ToString()) + "\" />";
                            }
                            else
                            {
                                r["compatibility"] = "<img src=\"" + lsApplicationPathHtml + @"/Content/images/robot_16.png" + "\" title=\"robotcompatibility: " + System.Net.WebUtility.HtmlEncode(r["installrobotcentercompatible"].ToString()) + "\" />";
                            }
                        }
                        if (r["installrobotfragmentscompatible"].ToString() != "")
                        {
                            // Fragments and engineer ratings have a third state, "compatible with
                            // issues". Any other value falls to the default icon.
                            switch (r["installrobotfragmentscompatible"].ToString().ToLower())
                            {
                                case "not compatible":
                                    r["compatibility"] = "<img src=\"" + lsApplicationPathHtml + @"/Content/images/fragments_black_error_16.png" + "\" title=\"fragmentscompatibility: " + System.Net.WebUtility.HtmlEncode(r["installrobotfragmentscompatible"].ToString()) + "\" />"; break;
                                case "compatible with issues":
                                    r["compatibility"] = "<img src=\"" + lsApplicationPathHtml + @"/Content/images/fragments_black_issues_16.png" + "\" title=\"fragmentscompatibility: " + System.Net.WebUtility.HtmlEncode(r["installrobotfragmentscompatible"].ToString()) + "\" />"; break;
                                default:
                                    r["compatibility"] = "<img src=\"" + lsApplicationPathHtml + @"/Content/images/fragments_black_16.png" + "\" title=\"fragmentscompatibility: " + System.Net.WebUtility.HtmlEncode(r["installrobotfragmentscompatible"].ToString()) + "\" />"; break;
                            }
                        }
                        if (r["installrobotuatcompatible"].ToString() != "")
                        {
                            if (r["installrobotuatcompatible"].ToString().ToLower() == "not compatible")
                            {
                                r["compatibility"] = "<img src=\"" + lsApplicationPathHtml + @"/Content/images/person_woman_error_16.png" + "\" title=\"uatcompatibility: " + System.Net.WebUtility.HtmlEncode(r["installrobotuatcompatible"].ToString()) + "\" />";
                            }
                            else
                            {
                                r["compatibility"] = "<img src=\"" + lsApplicationPathHtml + @"/Content/images/person_woman_16.png" + "\" title=\"uatcompatibility: " + System.Net.WebUtility.HtmlEncode(r["installrobotuatcompatible"].ToString()) + "\" />";
                            }
                        }
                        if (r["engineercompatibility"].ToString() != "")
                        {
                            switch (r["engineercompatibility"].ToString().ToLower())
                            {
                                case "not compatible": r["compatibility"] = "<img src=\"" + lsApplicationPathHtml + @"/Content/images/person_green_error_16.png" + "\" title=\"engineercompatibility: " + System.Net.WebUtility.HtmlEncode(r["engineercompatibility"].ToString()) + "\" />"; break;
                                case "compatible with issues": r["compatibility"] = "<img src=\"" + lsApplicationPathHtml + @"/Content/images/person_green_issues_16.png" + "\" title=\"engineercompatibility: " + System.Net.WebUtility.HtmlEncode(r["engineercompatibility"].ToString()) + "\" />"; break;
                                default: r["compatibility"] = "<img src=\"" + lsApplicationPathHtml + @"/Content/images/person_green.svg" + "\" title=\"engineercompatibility: " + System.Net.WebUtility.HtmlEncode(r["engineercompatibility"].ToString()) + "\" />"; break;
                            }
                        }
                        try
                        {
                            // Rewrites the fragments report link with the orange icon, replacing
                            // the yellow icon set for incoming rows.
                            if (r["installrobotfragmentscompatiblecomment"].ToString() != "")
                            {
                                r["shelper_fragmentsreport"] = "<a href=\"" + lsApplicationPathHtml + "/Fragments/Reports/SingleReport?package_id=" + System.Net.WebUtility.HtmlEncode(r["installrobotfragmentscompatiblecomment"].ToString()) + "\"><img src=\"" + lsApplicationPathHtml + @"/Content/images/report_orange_success.svg" + "\" /></a>";
                            }
                        }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        // A failure logs the message and leaves that row's compatibility as far as
                        // it got. The next row is still processed.
                        writeToLogFile("error compaitbility: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
                    }
                }
                loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            }
            catch (Exception ex)
            {
                // Logs the message and the inner exception. dt keeps the rows added before the
                // failure, and they are still returned in sorted order.
                writeToLogFile("error: " + ex.Message + " - " + ex.InnerException?.ToString(), WelraNex.ClueLogLevel._2_INFO);
            }
            // This runs whether or not the main block succeeded.
            loDB.Connected = false;
            loDB = null;
            // Clone copies only the schema. Rows are copied column by column in the order given by
            // Select with an empty filter and the sort "dhelper_date DESC", so the returned table
            // is ordered newest first and holds no rows of dt itself.
            DataTable returnDataTable = dt.Clone();
            foreach (DataRow r1 in dt.Select("", "dhelper_date DESC"))
            {
                DataRow r2 = returnDataTable.NewRow();
                foreach (DataColumn c in returnDataTable.Columns)
                {
                    r2[c.ColumnName] = r1[c.ColumnName];
                }
                returnDataTable.Rows.Add(r2);
            }
            tblreturn = returnDataTable;

            loReport = null;

            writeToLogFile("end robotsharegetdatatitems", WelraNex.ClueLogLevel._2_INFO);
            return tblreturn;
        }
    }
}
