/*
 * Builds a table of software update candidates for one client from database tables and XML files
 * under lsMapPath, then ranks and filters it for display. An open clsDB connection reads client
 * settings and the client's local packages. The XML files supply a raw release feed, family data
 * and CVE data. Rows enter one working table from up to four sources, tagged newthisweek,
 * cvethisweek, localpackage or freshpackage. Each row then gets a family, an image, the best local
 * release and its worst CVE. It is then ordered or hidden by comparing local and remote versions,
 * and a new table holding the kept rows is returned.
 */
using System;
using System.Linq;
using System.Data;
using System.Windows;
using System.IO;
using System.Data.Common;
using elements;
using WelraNex;
using System.Windows.Forms;
using System.Web;
using System.Net.NetworkInformation;


namespace elements
{
    public partial class clsWebElements
    {

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal, and turns
        /// null into an empty string; for example a'b becomes a''b.
        /// </summary>
        private static string updateHubSqlValue(string lsValue)
        {
            return (lsValue ?? "").Replace("'", "''");
        }

        /// <summary>
        /// ldFrom and ldTo bound the newthisweek and freshpackage rows, lsMapPath is the folder
        /// holding the content XML and image files, and lbCriticalOnly keeps only urgent rows that
        /// are not marked deleted.
        /// </summary>
        public static DataTable updateHubGetData(string lsClientId, DateTime ldFrom, DateTime ldTo, bool lbCriticalOnly, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            clsDB myDB = new clsDB("");
            myDB.ConnectionString = lsConnectionString;
            myDB.TimeOut = 1800;
            // The connection opened here stays open for every query below and is closed only near
            // the end; READ UNCOMMITTED lets these reads skip waiting on row locks, at the cost of
            // possibly seeing uncommitted data.
            myDB.Connected = true;
            myDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            bool lbSpecialMode = false;
            // Any matching row turns special mode on; the row contents are not read. Special mode
            // changes the release name lookup, the image host and the server id further down.
            foreach (DataRow dr in myDB.GetDataTable("select * from cus_general where sname='specialupdatemode' and svalue='enabled' and client_id='"+ updateHubSqlValue(lsClientId) + "'", true).Rows)
            {
                lbSpecialMode = true;
                
            }

            string lsCVEWebsite = "nvdnistgov";

            // The last matching row wins, and a missing or empty setting falls back to the
            // default, which later goes to GetCVEUrl to build CVE links.
            foreach (DataRow dr in myDB.GetDataTable("select * from cus_general where sname='cvewebsite' and client_id='" + updateHubSqlValue(lsClientId) + "'", true).Rows)
            {
                lsCVEWebsite = dr["svalue"].ToString();
            }
            if (lsCVEWebsite == "")
                lsCVEWebsite = "nvdnistgov";

            ClueLog.log("updateHubGetData " + lbSpecialMode.ToString(), ClueLogLevel._2_INFO, "%temp%\\webelementsx.log", "",true);
            string ls;
            ls = "";
            // One row per software, package, release and deploy XML combination for this client;
            // the raw rows are matched to it through its originalsoftwareid column.
            ls = ls + "select * from pe_software ";
            ls = ls + "join pe_package on pe_package.softwareid=pe_software.softwareid ";
            ls = ls + "join pe_release on pe_release.packageid=pe_package.packageid ";
            ls = ls + "join pe_deployxml on pe_deployxml.releaseid=pe_release.releaseid ";
            ls = ls + "where client_id='" + updateHubSqlValue(lsClientId) + "'";

            DataTable loLocalTable = myDB.GetDataTable(ls, true);
            // The calculated name is stored as a string and is used only to order local releases
            // when the best local release is picked further down.
            loLocalTable.Columns.Add("releasenamecalculated", typeof(string));
            foreach (DataRow dr in loLocalTable.Rows)
                dr["releasenamecalculated"] = clsString.GetCalculatedVersionZeroed(dr["releasename"].ToString());

            ClueLog.log("updateHubGetData loLocalTable " + loLocalTable.Rows.Count.ToString(), ClueLogLevel._2_INFO, "%temp%\\webelementsx.log","",true);



            DataTable loMenuTable = new DataTable();


            // If the file is missing or unreadable, loMenuTable stays an empty table; when it
            // loads, the second table in the dataset is taken.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuTable = ds.Tables[1].Copy();
                }
                catch
                {

                }
            }

            DataTable loCVETable = new DataTable();

            // If cve.xml is missing or broken, loCVETable stays an empty table with no columns, so
            // later Select calls on it throw and are caught by the try around the CVE pass.
            if (System.IO.File.Exists(lsMapPath + "\\content\\cve.xml"))
            {
                writeToLogFile("reading cve.xml", ClueLogLevel._2_INFO);
                try
                {


                    DataSet ds = new DataSet();
                    ds.ReadXml(lsMapPath + "\\content\\cve.xml");
                    loCVETable = ds.Tables[0].Copy();
                }
                catch (Exception exExt)
                {
                    writeToLogFile("error " + exExt.Message, ClueLogLevel._2_INFO);
                }

            }
            writeToLogFile("cve.xml has " + loCVETable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            DataTable loPESetup = myDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='"+ updateHubSqlValue(lsClientId) + "'", true);
            string lsPESource= "";
            DataRow[] lrwz = loPESetup.Select("sname='PackageServer'");
            Int32 xz = 0;
            foreach (DataRow drx in lrwz)
            {
                lsPESource = (drx["sValue"].ToString());
                xz = xz + 1;
            }
            string lsPackageServerId = "";
            // The last PackageServerId row wins and the value stays empty if there is none; it
            // selects which sol_family rows are loaded next.
            foreach (DataRow drx in loPESetup.Select("sname='PackageServerId'"))
            {
                lsPackageServerId = (drx["sValue"].ToString());
                 
            }

            // Both family tables are only passed on to IsAffectedByCVE for each returned row.
            DataTable loFamilies = myDB.GetDataTable("select * from sol_family where clientid='" + updateHubSqlValue(lsPackageServerId) + "'",true);
            DataTable loFamiliesMeta = myDB.GetDataTable("select * from sol_family_meta join sol_family on sol_family.id=sol_Family_Meta.familyid where clientid='" + updateHubSqlValue(lsPackageServerId) + "' and name='cvefix%'", true);
            // Working table that collects rows from all sources; its Source column records which
            // branch added each row.
            DataTable wingetFeed = new DataTable();
            wingetFeed.Columns.Add("softwareid", typeof(string));
            wingetFeed.Columns.Add("releaseid", typeof(string));
            wingetFeed.Columns.Add("date", typeof(DateTime));
            wingetFeed.Columns.Add("Manufacturer", typeof(string));
            wingetFeed.Columns.Add("Product", typeof(string));
            wingetFeed.Columns.Add("Version", typeof(string));
            wingetFeed.Columns.Add("ReleaseName", typeof(string));
            wingetFeed.Columns.Add("Type", typeof(string));
            wingetFeed.Columns.Add("Source", typeof(string));
            wingetFeed.Columns.Add("Id", typeof(string));

            // This two-column schema stays only if familyinfoslim.xml fails to load; otherwise the
            // file's table replaces it.
            DataTable loFamiliesSlim = new DataTable();
            loFamiliesSlim.Columns.Add("id", typeof(string));
            loFamiliesSlim.Columns.Add("softwareid", typeof(string));


            // An exception anywhere in this block, such as ReadXml on a missing
            // newrelease90days.xml, skips the rest of the gathering steps. Rows added before it
            // stay, and the enrichment after the catch still runs.
            try
            {

                // The schema built here is replaced by the file's first table at 164, so its
                // columns matter only to the extent the file matches them.
                DataTable loRawDataTable = new DataTable();
                loRawDataTable.Columns.Add("manufacturer", typeof(string));
                loRawDataTable.Columns.Add("product", typeof(string));
                loRawDataTable.Columns.Add("version", typeof(string));
                loRawDataTable.Columns.Add("releasename", typeof(string));
                loRawDataTable.Columns.Add("date", typeof(string));
                loRawDataTable.Columns.Add("softwareid", typeof(string));
                loRawDataTable.Columns.Add("deployid", typeof(string));
                loRawDataTable.Columns.Add("type", typeof(string));
                loRawDataTable.Columns.Add("cves", typeof(string));
                loRawDataTable.Columns.Add("id", typeof(string));
                loRawDataTable.Columns.Add("maxversion", typeof(string));
                loRawDataTable.Columns.Add("impact", typeof(string));
                loRawDataTable.Columns.Add("url", typeof(string));
                loRawDataTable.Columns.Add("hasfix", typeof(string));
                loRawDataTable.Columns.Add("packagestoreversion", typeof(string));
                loRawDataTable.Columns.Add("shelper_cveurl", typeof(string));



                DataSet ds = new DataSet();
                ds.ReadXml(lsMapPath + "\\content\\newrelease90days.xml");
   
                loRawDataTable = ds.Tables[0].Copy();
                ds.Dispose();

                ds = new DataSet();
                ds.ReadXml(lsMapPath + "\\content\\familyinfoslim.xml");
                loFamiliesSlim = ds.Tables[0].Copy();
                ds.Dispose();

               

                ClueLog.log("updateHubGetData loRawDataTable has  " + loRawDataTable.Rows.Count.ToString(), ClueLogLevel._2_INFO, "%temp%\\webelementsx.log","",true);

                // Dates are compared against ISO formatted text, winget and cve rows are excluded,
                // and rows come newest first. The copy loop below fills each feed column from the
                // raw column of the same name. DataRow name lookup falls back to a
                // case-insensitive match, so Manufacturer finds manufacturer. A column the raw row
                // lacks throws and is left null.
                foreach (DataRow dr in loRawDataTable.Select("(date>='" + ldFrom.ToString("yyyy-MM-ddTHH:mm:ss") + "' and date<='" + ldTo.ToString("yyyy-MM-ddTHH:mm:ss") + "') and type<>'winget' and type<>'cve'", "date desc"))
                {
                    DataRow drx = wingetFeed.NewRow();
                    foreach (DataColumn dc in wingetFeed.Columns)
                    {
                        try
                        {
                            drx[dc.ColumnName] = dr[dc.ColumnName];
                        }
                        catch
                        {

                        }
                    }
                    // The cast works only when the raw date column is typed DateTime; otherwise
                    // the catch keeps the value already copied.
                    try { 
                    drx["date"] = ((DateTime)dr["date"]).ToString("yyyy-MM-ddTHH:mm:ss");
                    }
                    catch
                    {

                    }
                    // Assigning to source reaches the Source column through the same
                    // case-insensitive lookup.
                    drx["source"] = "newthisweek";
                    wingetFeed.Rows.Add(drx);

                }

                // This block runs to the end of the try, covering the cvethisweek, localpackage
                // and freshpackage sections, so in critical-only mode the feed holds just
                // newthisweek rows.
                if (!lbCriticalOnly)
                {
                   

                // CVE rows are taken from the last twelve months counted from now, not from ldFrom
                // and ldTo, and only when hasfix is the text true.
                foreach (DataRow dr in loRawDataTable.Select("date>'"+DateTime.Now.AddMonths(-12).ToString("yyyy-MM-ddTHH:mm:ss")+"' and type='cve' and hasfix='true'", "date desc"))
                {
                    DataRow drx = wingetFeed.NewRow();
                    foreach (DataColumn dc in wingetFeed.Columns)
                    {
                        try
                        {
                            drx[dc.ColumnName] = dr[dc.ColumnName];
                        }
                        catch
                        {

                        }
                    }
                    try
                    {
                        drx["date"] = ((DateTime)dr["date"]).ToString("yyyy-MM-ddTHH:mm:ss");
                    }
                    catch
                    {

                    }
                    try
                    {
                        // The CVE's maxversion replaces the release name, so the
                        // local-versus-remote comparison later treats that version as the remote
                        // one.
                        drx["releasename"] = dr["maxversion"].ToString();
                    }
                    catch
                    {

                    }
                    drx["source"] = "cvethisweek";
                    wingetFeed.Rows.Add(drx);
                }

                ClueLog.log("updateHubGetData loLocalTable x " + loLocalTable.Rows.Count.ToString(), ClueLogLevel._2_INFO, "%temp%\\webelementsx.log", "", true);

                // Every local package row is visited, and each raw feed row with its
                // originalsoftwareid is a candidate localpackage row.
                foreach (DataRow loLocal in loLocalTable.Select("", ""))
                {
                    ClueLog.log("updatehubgetdata inside localtable, looking for " + loLocal["originalsoftwareid"].ToString(), ClueLogLevel._2_INFO, "%temp%\\webelementsx.log", "", true);

                    foreach (DataRow dr in loRawDataTable.Select("softwareid='" + loLocal["originalsoftwareid"].ToString() + "'"))
                    {


                        ClueLog.log("found localsoftewareid " + loLocal["originalsoftwareid"].ToString()+" "+ loLocal["product"].ToString(), ClueLogLevel._2_INFO, "%temp%\\webelementsx.log", "", true);

                        ClueLog.log("filtering existing for source='localpackage' and softwareid='" + dr["softwareid"].ToString() + "'",ClueLogLevel._2_INFO, "%temp%\\webelementsx.log", "", true);
                        ClueLog.log("length is " + wingetFeed.Select("source='localpackage' and softwareid='" + dr["softwareid"].ToString() + "'").Length.ToString(), ClueLogLevel._2_INFO, "%temp%\\webelementsx.log", "", true);
                        // At most one localpackage row is kept per softwareid: once one is added,
                        // later raw rows and later local rows with that id are skipped. A row
                        // rejected by lbFeed adds nothing, so the next matching raw row can still
                        // be added.
                        if (wingetFeed.Select("source='localpackage' and softwareid='" + dr["softwareid"].ToString() + "'").Length == 0)
                        {
                            ClueLog.log("inside select", ClueLogLevel._2_INFO, "%temp%\\webelementsx.log", "", true);

                            string ltype, lt2;
                            ltype = "";
                            lt2 = "";


                            // The last family row for the softwareid supplies both values; with no
                            // family row, both stay empty and the winget exclusion cannot apply.
                            foreach (DataRow drxx in loFamiliesSlim.Select("softwareid='" + dr["softwareid"].ToString() + "'"))
                            {
                                ltype = drxx["selectmedia"].ToString();
                                lt2 = drxx["wingeturl"].ToString();

                            }


                            {
                                DataRow drx = wingetFeed.NewRow();
                                foreach (DataColumn dc in wingetFeed.Columns)
                                {

                                    try
                                    {
                                        drx[dc.ColumnName] = dr[dc.ColumnName];
                                    }
                                    catch
                                    {

                                    }

                                }

                                try
                                {
                                    drx["date"] = ((DateTime)dr["date"]).ToString("yyyy-MM-ddTHH:mm:ss");
                                }
                                catch
                                {

                                }

                                bool lbFeed = true;

                                // For example, a winget row whose family has a wingeturl and
                                // selectmedia msi is left out, while the same row with selectmedia
                                // store is kept. msstore rows are always left out.
                                if (dr["type"].ToString() == "winget" && lt2 != "" && ltype != "store")
                                    lbFeed = false;

                                if ((dr["type"].ToString() == "msstore"))
                                    lbFeed = false;


                                drx["source"] = "localpackage";
                                writeToLogFile(lbFeed.ToString(), ClueLogLevel._2_INFO);

                                if (lbFeed)
                                {
                                    // In special mode the release name is replaced by the
                                    // calculated build of the last sol_PublicVersion row tied to
                                    // this local software id; with no such row it stays as copied.
                                    if (lbSpecialMode)
                                    {
                                        writeToLogFile("specialmode is active, must fix releasename", ClueLogLevel._2_INFO);

                                        foreach (DataRow drxx in myDB.GetDataTable("select * from sol_PublicVersion join sol_Family on sol_Family.id=sol_PublicVersion.FamilyId where LocalSoftwareId='" + updateHubSqlValue(drx["softwareid"].ToString()) + "'", true).Rows)
                                        {
                                            drx["releasename"] = clsString.GetCalculatedVersion(drxx["build"].ToString());
                                        }


                                    }
                                    wingetFeed.Rows.Add(drx);


                                    ClueLog.log("added row", ClueLogLevel._2_INFO, "%temp%\\webelementsx.log","",true);
                                    foreach (DataColumn dc in wingetFeed.Columns)
                                    {
                                        ClueLog.log("row " + dc.ColumnName + ": " + drx[dc.ColumnName].ToString(), ClueLogLevel._2_INFO, "%temp%\\webelementsx.log", "", true);
                                    }
                                   
                                }
                            }
                        }
                    }


                }

                    // Package store releases in the date range are added only if their softwareid
                    // has a family row. The break keeps one row per raw row even when several
                    // family rows match.
                    foreach (DataRow dr in loRawDataTable.Select("(date>='" + ldFrom.ToString("yyyy-MM-ddTHH:mm:ss") + "' and date<='" + ldTo.ToString("yyyy-MM-ddTHH:mm:ss") + "') and type='packagestore'", "date desc"))
                    {
                        foreach (DataRow drxx in loFamiliesSlim.Select("softwareid='" + dr["softwareid"].ToString() + "'"))
                        {


                            DataRow drx = wingetFeed.NewRow();
                            foreach (DataColumn dc in wingetFeed.Columns)
                            {
                                try
                                {
                                    drx[dc.ColumnName] = dr[dc.ColumnName];
                                }
                                catch
                                {

                                }
                            }
                            try
                            {
                                drx["date"] = ((DateTime)dr["date"]).ToString("yyyy-MM-ddTHH:mm:ss");
                            }
                            catch
                            {

                            }
                            drx["source"] = "freshpackage";
                            wingetFeed.Rows.Add(drx);
                            break;
                        }
                    }
                }





                
            }
            catch (Exception exr)
            {
                ClueLog.log("updateHubGetData error " + exr.Message, ClueLogLevel._2_INFO, "%temp%\\webelementsx.log","",true);
            }
            ClueLog.log("updateHubGetData datatable " + wingetFeed.Rows.Count.ToString(), ClueLogLevel._2_INFO, "%temp%\\webelementsx.log","",true);
            ClueLog.log("updateHubGetData familyslim has  " + loFamiliesSlim.Rows.Count.ToString(), ClueLogLevel._2_INFO, "%temp%\\webelementsx.log","",true);
            // These columns are added after gathering, so existing rows start with DBNull until
            // the loop below sets them.
            wingetFeed.Columns.Add("familyid", typeof(string));
            wingetFeed.Columns.Add("cveworstrating", typeof(string));
            wingetFeed.Columns.Add("cveworstid", typeof(string));
            wingetFeed.Columns.Add("shelper_localsoftwareid", typeof(string));
            wingetFeed.Columns.Add("shelper_localreleasename", typeof(string));
            wingetFeed.Columns.Add("shelper_statusimage", typeof(string));
            wingetFeed.Columns.Add("shelper_image", typeof(string));
            wingetFeed.Columns.Add("ihelper_order", typeof(int));
            wingetFeed.Columns.Add("shelper_deleted", typeof(string));
            try
            {
                wingetFeed.Columns.Add("shelper_cveurl", typeof(string));
            }
            catch
            {

            }
            foreach (DataRow dr in wingetFeed.Rows)
            {


                // The defaults give the later empty-string tests and version parsing a value even
                // when no local package or CVE matches.
                dr["shelper_localsoftwareid"] = "";
                dr["shelper_localreleasename"] = "";
                dr["cveworstrating"] = "0.0";
                dr["cveworstid"] = "";


                try
                {
                    // Two lookups set the family: first by softwareid, then by family id equal to
                    // the softwareid, the second overriding the first. With no match, familyid
                    // stays DBNull and reads as empty below.
                    foreach (DataRow loSlim in loFamiliesSlim.Select("softwareid='" + dr["softwareid"].ToString() + "'"))
                    {
                        dr["familyid"] = loSlim["id"].ToString();
                    }
                    foreach (DataRow loSlim in loFamiliesSlim.Select("id='" + dr["softwareid"].ToString() + "'"))
                    {
                        dr["familyid"] = loSlim["id"].ToString();
                    }
                }
                catch
                {

                }

                string lsHost = "https://productive.example";
                string lsServerId = "e2ef5b9c-2757-4399-94b3-9042134c3284";

                // Special mode changes the host and server id used for the row images in this loop
                // only; the status images set later always use the first host.
                if(lbSpecialMode)
                {
                    lsHost = "https://special.example";
                    lsServerId = "a0398d55-d249-4517-b716-875f610bbdb3";
                }

                    dr["shelper_image"] = lsHost+"/fragments2/content/images/transparent.png";
                if (dr["familyid"].ToString() != "")
                    dr["shelper_image"] = lsHost + "/fragments2/FentatiaData/clients/"+ lsServerId + "/solution/" + dr["familyid"].ToString() + ".svg";

                // lsServerId differs from the first id only in special mode, so this fallback runs
                // only then. When the family svg is not on disk under lsMapPath, the image resets
                // to transparent. It is then replaced by the 256 pixel png of any local release of
                // this software found on disk, the last one found winning.
                if(!System.IO.File.Exists(lsMapPath+"\\FentatiaData\\clients\\" + lsServerId + "\\solution\\"+ dr["familyid"].ToString() + ".svg") && lsServerId!= "e2ef5b9c-2757-4399-94b3-9042134c3284")
                {
                    
                        dr["shelper_image"] = lsHost + "/fragments2/content/images/transparent.png" ;
                        foreach(DataRow dr2 in loLocalTable.Select("softwareid='"+dr["softwareid"].ToString()+"'"))
                        {
                        if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsServerId + "\\pesetup\\packages\\"+dr2["releaseid"].ToString()+ "_256.png"))
                            {
                                dr["shelper_image"] = lsHost + "/fragments2/fentatiadata/clients/" + lsServerId + "/pesetup/packages/"+dr2["releaseid"].ToString() + "_256.png" ;
                            }
                        }
                }
            }
           

            // Local rows are walked in descending string order of releasenamecalculated, and only
            // the first to reach a feed row fills it. Each feed row therefore gets the local
            // release that sorts highest; with local releases sorting as 2.0 and 1.5, the feed row
            // keeps 2.0.
            foreach (DataRow dr in loLocalTable.Select("", "releasenamecalculated desc"))
            {
                foreach (DataRow drx in wingetFeed.Select("softwareid='" + dr["originalsoftwareid"].ToString() + "'"))
                {
                    if (drx["shelper_localsoftwareid"].ToString() == "")
                    {
                        drx["shelper_localsoftwareid"] = dr["originalsoftwareid"].ToString();
                        drx["shelper_localreleasename"] = dr["releasename"].ToString();
                    }
                }
            }

            // A row carrying an id, such as a CVE row from the raw feed, takes that id as its
            // worst CVE and gets a link to it.
            foreach (DataRow drx in wingetFeed.Rows)
            {
                if (drx["id"].ToString() != "")
                {
                    drx["cveworstid"] = drx["id"].ToString();
                    try
                    {
                        drx["shelper_cveurl"] = clsString.GetCVEUrl(lsCVEWebsite, drx["cveworstid"].ToString());
                    }
                    catch (Exception exc)
                    {
                        writeToLogFile("cveurl " + exc.Message, ClueLogLevel._2_INFO);
                    }
                }


            }
            

            {
                try
                {
                    writeToLogFile("cvetable has " + loCVETable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                    foreach (DataRow drx in wingetFeed.Rows)
                    {
                        // Rows without a CVE id get the highest impact CVE from cve.xml that
                        // applies to their software and local version.
                        if (drx["cveworstid"].ToString() == "")
                        {
                            double CVEImpactXMax = 0;
                            string CVEImpactXId = "";

                            writeToLogFile("looking for softwareid " + drx["softwareid"].ToString(), ClueLogLevel._2_INFO);
                            foreach (DataRow drCVE in loCVETable.Select("softwareid='" + drx["softwareid"].ToString() + "'"))
                            {
                                writeToLogFile("found softwareid " + drx["softwareid"].ToString(),  ClueLogLevel._2_INFO);
                               
                                double lImpact = 0;
                                try
                                {
                                    // An unparsable impact counts as 0, which never beats the
                                    // starting maximum because the comparison below is strict.
                                    lImpact = Convert.ToDouble(drCVE["impact"].ToString());
                                }
                                catch
                                {
                                }
                                string lsCveMaxVersion = "0.0.0.0";
                                string lsCveRelName = "0.0.0.0";
                                try
                                {
                                    lsCveRelName = clsString.GetCalculatedVersion(drx["shelper_localreleasename"].ToString());
                                }
                                catch { }
                                try
                                {
                                    lsCveMaxVersion = clsString.GetCalculatedVersion(drCVE["maxversioncalc"].ToString());
                                }
                                catch { }

                                // A CVE counts only when a local version is known and is at or
                                // below the CVE's maxversioncalc. For example, with local 5.1, CVE
                                // A at max 5.2 with impact 7.5 and CVE B at max 5.0 with impact
                                // 9.8, B is skipped and A is chosen with rating 7.5.
                                if(lsCveRelName!= "0.0.0.0" && System.Version.Parse(lsCveRelName) <= System.Version.Parse(lsCveMaxVersion))
                                if (lImpact > CVEImpactXMax)
                                {
                                    writeToLogFile("found cve worst " + CVEImpactXMax.ToString(),  ClueLogLevel._2_INFO); 

                                    CVEImpactXMax = lImpact;
                                    CVEImpactXId = drCVE["cve"].ToString();
                                }


                            }
                            // With no qualifying CVE the id stays empty and the rating becomes
                            // 0.0, which also keeps the row off the urgent path below.
                            drx["cveworstid"] = CVEImpactXId;
                            drx["cveworstrating"] = CVEImpactXMax.ToString("0.0");

                        }
                        else
                        {
                            // For rows that already had an id, the rating is the impact of the
                            // last cve.xml row with that id; with no match it stays 0.0.
                            foreach (DataRow drCVE in loCVETable.Select("cve='" + drx["cveworstid"].ToString() + "'"))
                            {
                                drx["cveworstrating"] = drCVE["impact"].ToString();
                            }



                        }

                    }
                }
                catch(Exception exx)
                {
                    // An exception here, for example from Version.Parse on a value it cannot read,
                    // ends the pass for all remaining rows, which keep their defaults.
                    writeToLogFile("error ex " + exx.Message, ClueLogLevel._2_INFO);
                }
            }

            foreach (DataRow dr in wingetFeed.Rows)
            {

                // Order 30 with a transparent status image is the state for rows with no known
                // local version or no newer remote version.
                dr["ihelper_order"] = 30;
                dr["shelper_deleted"] = "false";
                dr["shelper_statusimage"] = "https://productive.example/fragments2/content/images/transparent.png";

                string lsCalcLocal = "0.0.0.0";
                string lsCalcRemote = "0.0.0.0";
                string lsCalcCVEMin = "0.0.0.0";

                try
                {
                    lsCalcLocal = clsString.GetCalculatedVersion(dr["shelper_localreleasename"].ToString());
                }
                catch
                {

                }

                try
                {
                     lsCalcRemote = clsString.GetCalculatedVersion(dr["releasename"].ToString());
                }
                catch
                {

                }
                    

                
                if (lsCalcLocal!= "0.0.0.0" && System.Version.Parse(lsCalcLocal) < System.Version.Parse(lsCalcRemote))
                {
                    

                    

                    dr["ihelper_order"] = 20;

                    dr["shelper_statusimage"] = "https://productive.example/fragments2/content/images/downloadfromcloud.svg";

                    if (dr["cveworstid"].ToString() != "")
                    {
                        dr["ihelper_order"] = 10;
                        dr["shelper_statusimage"] = "https://productive.example/fragments2/content/images/downloadfromcloudurgent.svg";
                    }

                }
                // A local version at or above the remote one marks the row deleted, so both return
                // filters drop it. With an unknown local version, neither branch runs.
                if (lsCalcLocal != "0.0.0.0" &&System.Version.Parse(lsCalcLocal) >= System.Version.Parse(lsCalcRemote))
                {
                    dr["shelper_deleted"] = "true";

                }
            }

            // cvethisweek rows always show the urgent image whatever the versions, but their order
            // and deleted flag stay as computed above.
            foreach (DataRow dr in wingetFeed.Select("source='cvethisweek'"))
            {
                dr["shelper_statusimage"] = "https://productive.example/fragments2/content/images/downloadfromcloudurgent.svg";
            }
            // Clone copies only the schema. Rows are copied column by column because a DataRow can
            // belong to only one table.
            DataTable ldReturn = wingetFeed.Copy();
            if (lbCriticalOnly)
            {

                ldReturn = wingetFeed.Clone();
                // Critical-only output keeps rows whose status image is the urgent one and that
                // are not deleted.
                foreach (DataRow dr in wingetFeed.Select("shelper_statusimage='https://productive.example/fragments2/content/images/downloadfromcloudurgent.svg' and shelper_deleted='false'"))
                {
                   
                        DataRow dr2 = ldReturn.NewRow();
                        foreach (DataColumn dc in ldReturn.Columns)
                        {
                            dr2[dc.ColumnName] = dr[dc.ColumnName];
                        }
                        ldReturn.Rows.Add(dr2);
                    
                }

            }
            else
            {
               

                ldReturn = wingetFeed.Clone();
                // Otherwise every row not marked deleted is returned, in the feed's insertion
                // order.
                foreach (DataRow dr in wingetFeed.Select("shelper_deleted='false'"))
                {

                    DataRow dr2 = ldReturn.NewRow();
                    foreach (DataColumn dc in ldReturn.Columns)
                    {
                        dr2[dc.ColumnName] = dr[dc.ColumnName];
                    }
                    ldReturn.Rows.Add(dr2);

                }

            }
   

            // Each step gets its own try, so a failure in one leaves the others to run for the
            // same row.
            foreach(DataRow dr in ldReturn.Rows)
            {
                try
                {
                    dr["cves"] = IsAffectedByCVE(dr["shelper_local"].ToString(), dr["softwareid"].ToString(), true, loCVETable, loFamilies, loFamiliesMeta);
                }
                catch
                {

                }
                try
                {
                    dr["impact"] = GetWorstCVERating(dr["cves"].ToString(), loCVETable, false);
                }
                catch
                {

                }
                try
                {
                    
                    if (dr["cveworstid"].ToString() != "")
                    {
                        // The link is rebuilt from the final worst CVE id, which for rows without
                        // an id comes from the cve.xml pass.
                        dr["shelper_cveurl"] = clsString.GetCVEUrl(lsCVEWebsite, dr["cveworstid"].ToString()); 
                    }
                }
                catch (Exception exc)
                {
                    writeToLogFile("cveurl " + exc.Message, ClueLogLevel._2_INFO);
                }

            }
            


            myDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // Closing the connection here ends its use; the return table holds no live database
            // rows.
            myDB.Connected = false;
            
            return ldReturn;
        }
    }
}
