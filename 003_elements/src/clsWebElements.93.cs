/*
 * Builds a list of server actions by merging rows from pe_serveraction with servact entries in
 * obk_Clients_Meta, and works out for each action the local zip file name of its package download.
 * Both passes share one clsDB connection, which reads at READ UNCOMMITTED until it is set back to
 * READ COMMITTED at the end. For every action, the guideline's metadata is loaded into a
 * name/value table and passed with the deployment id to clsNextFastPackage, whose resolved
 * download name becomes the file name. Any failure there leaves deployid plus .zip as the name.
 * The combined rows are returned sorted by start time, newest first.
 */
using WelraNex;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns one row per action with id, action, client, deployment and guideline ids,
        /// numeric status, extra parameters, start time and local file name. lsClientId filters
        /// only the pe_serveraction query. A null id is treated as empty, and single quotes are
        /// doubled before the id is placed in the SQL text.
        /// </summary>
        public static DataTable libraryGetDataBaking(string lsClientId, string lsConnectionString)
        {
            clsDB loDb = new clsDB("");
            loDb.ConnectionString = lsConnectionString;
            loDb.TimeOut = 1800; // 30 minutes
            loDb.Connected = true;
            // Both passes read at READ UNCOMMITTED, so their selects do not wait on locks held by
            // writers. The level is restored before the connection is released.
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            DataTable serveractions = loDb.GetDataTable("select * from pe_serveraction where client_id='" + (lsClientId ?? "").Replace("'", "''") + "'", true);
            // Loaded once and searched in memory for each action. This query has no client filter,
            // so it holds every servact entry in the table.
            DataTable metaservact = loDb.GetDataTable("select * from obk_Clients_Meta WHERE [sName] LIKE 'servact%'", true);
            DataTable loReturnsAction = new DataTable();
            loReturnsAction.Columns.Add("id", typeof(string));
            loReturnsAction.Columns.Add("action", typeof(string));
            loReturnsAction.Columns.Add("clientid", typeof(string));
            loReturnsAction.Columns.Add("deployid", typeof(string));
            loReturnsAction.Columns.Add("guidelineid", typeof(string));
            loReturnsAction.Columns.Add("status", typeof(int));
            loReturnsAction.Columns.Add("parameters", typeof(string));
            loReturnsAction.Columns.Add("starttime", typeof(DateTime));
            loReturnsAction.Columns.Add("localfilename", typeof(string));
            foreach (DataRow dr in serveractions.Rows)
            {
                int iStatus = 0;
                // The pattern has no wildcard, so it matches the entry named servact followed by
                // this action's id, e.g. servact42 for id 42.
                DataRow[] meteact = metaservact.Select("[sName] like '" + "servact" + dr["serveraction_id"].ToString() + "'");
                
                if (meteact.Length == 0)
                {
                    // An action with no meta entry gets status 10.
                    iStatus = 10;
                }
                else
                {
                    string strMeth = "";
                    // If several entries match, the value of the last one is used.
                    foreach (DataRow drmeteact in meteact)
                    {
                        strMeth = drmeteact["sValue"].ToString();
                    }
                    if (strMeth != "")
                    {
                        try
                        {
                            // Status is the integer before the first pipe, e.g. 3 from a value
                            // starting 3|. An empty value or a non-numeric first part leaves
                            // status at 0.
                            iStatus = Convert.ToInt32(strMeth.Split(Convert.ToChar("|"))[0]);
                        }
                        catch { }
                    }
                }

                DataRow tnsact = loReturnsAction.NewRow();
                tnsact["id"] = dr["serveraction_id"].ToString();
                tnsact["action"] = dr["sAction"].ToString();
                tnsact["clientid"] = dr["client_id"].ToString();
                // sParameter is read as fixed-width fields: characters 0-35 are the deployment id,
                // 36-71 the guideline id, and everything from 72 on the parameters. A shorter
                // value makes Substring throw, and the catch leaves that column null, which later
                // reads as an empty string through ToString.
                try
                {
                    tnsact["deployid"] = dr["sParameter"].ToString().Substring(0, 36);
                }
                catch { }
                try
                {
                    tnsact["guidelineid"] = dr["sParameter"].ToString().Substring(36, 36);
                }
                catch { }
                tnsact["status"] = iStatus;
                // Preset so that a parameter string of 72 characters or fewer yields an empty
                // value rather than null.
                tnsact["parameters"] = "";
                try
                {
                    tnsact["parameters"] = dr["sParameter"].ToString().Substring(72);
                }
                catch { }
                try
                {
                    // A missing or unparsable dDateTime leaves starttime null.
                    tnsact["starttime"] = Convert.ToDateTime(dr["dDateTime"].ToString());
                }
                catch { }
                try
                {
                    // Fallback name kept if resolution below fails. With no deployment id it is
                    // just .zip.
                    tnsact["localfilename"] = tnsact["deployid"].ToString() + ".zip";
                }
                catch { }
                try
                {
                    writeToLogFile("librarygetdatabaking " + tnsact["deployid"].ToString(), ClueLogLevel._2_INFO);
                    string strLocalFilename = tnsact["localfilename"].ToString();
                    string strPROJECTGUID = "";
                    DataTable dtMeta = new DataTable();
                    dtMeta.Columns.Add("name", typeof(string));
                    dtMeta.Columns.Add("value", typeof(string));
                    dtMeta.Columns.Add("custom", typeof(bool));
                    dtMeta.Columns.Add("custompackage", typeof(bool));
                    // Guideline metadata rows become a name/value table with both custom flags
                    // false, and that table is later passed to ResolveDownloadName.
                    foreach (DataRow drMet in loDb.GetDataTable("select * from obk_GuidelineMeta where guidelineid='" + tnsact["guidelineid"].ToString().Replace("'", "''") + "'", true).Rows)
                    {
                        DataRow nnn = dtMeta.NewRow();
                        nnn["name"] = drMet["name"].ToString();
                        nnn["value"] = drMet["value"].ToString();
                        nnn["custom"] = false;
                        nnn["custompackage"] = false;
                        dtMeta.Rows.Add(nnn);
                    }
                    string strShopdeployment = "";
                    // Each metadata pair is logged. If shopdeployment appears more than once, the
                    // last value wins.
                    foreach (DataRow drMet in dtMeta.Rows)
                    {
                        writeToLogFile(drMet["name"].ToString() + "=" + drMet["value"].ToString(), ClueLogLevel._2_INFO);
                        if (drMet["name"].ToString() == "shopdeployment")
                        {
                            strShopdeployment = drMet["value"].ToString();
                        }
                    }
                    string strShopDownload = "";
                    DataRow[] dtrdls = dtMeta.Select("name='shopdownloadname'");
                    foreach (DataRow drdl in dtrdls)
                    {
                        strShopDownload = drdl["value"].ToString();
                    }
                    // Without a shopdownloadname entry the default naming template is used, so the
                    // non-empty check below is always true at that point.
                    if (strShopDownload == "")
                    {
                        strShopDownload = "manufacturerproductversionreleaselanguagearchitecture";
                    }
                    clsNextFastPackage loPackage = new clsNextFastPackage();
                    // Loads the package metadata for this deployment id into loPackage before its
                    // download name is resolved.
                    loPackage.ReadAllMetaDataFromDB(lsConnectionString, tnsact["deployid"].ToString());
                    if (strShopDownload != "")
                    {
                        // The resolved name plus .zip replaces the fallback. It is resolved with
                        // an empty project guid, the shopdeployment value and the guideline
                        // metadata.
                        strLocalFilename = loPackage.ResolveDownloadName(strShopDownload, "", strPROJECTGUID, true, strShopdeployment, dtMeta) + ".zip";

                    }
                    dtrdls = dtMeta.Select("name='shopdownloadname'");
                    foreach (DataRow drdl in dtrdls)
                    {
                        strShopDownload = drdl["value"].ToString();
                    }

                    tnsact["localfilename"] = strLocalFilename;

                }
                catch (Exception ex)
                {
                    // Resolution errors are only logged. The row is still added, keeping the
                    // fallback file name.
                    writeToLogFile("librarygetdatabaking " + tnsact["deployid"].ToString() + " error ex " + ex.Message, ClueLogLevel._2_INFO);
                }
                writeToLogFile("librarygetdatabaking  localfilename " + tnsact["localfilename"].ToString(), ClueLogLevel._2_INFO);

                loReturnsAction.Rows.Add(tnsact);
            }

            //switch from serveractions in sql table to using [obk_Clients_Meta]

            foreach (DataRow dr in loDb.GetDataTable("select * from [obk_Clients_Meta] WHERE [sName] like 'servact%'", true).Rows)
            {
                // A servact entry with fewer than five pipe-separated parts, a non-integer status
                // or an unparsable time throws before it is added and is skipped silently by the
                // outer catch.
                try
                {

                    DataRow tnsact = loReturnsAction.NewRow();
                    // Strips the 7-character servact prefix, so servact42 gives id 42.
                    tnsact["id"] = dr["sName"].ToString().Substring(7);
                    // sValue is laid out as status|starttime|action|deployid|guidelineid, and any
                    // parts beyond the fifth are ignored. The parameters column stays null for
                    // rows from this pass.
                    tnsact["action"] = dr["sValue"].ToString().Split(Convert.ToChar("|"))[2];
                    tnsact["clientid"] = dr["client_id"].ToString();
                    tnsact["deployid"] = dr["sValue"].ToString().Split(Convert.ToChar("|"))[3];
                    tnsact["guidelineid"] = dr["sValue"].ToString().Split(Convert.ToChar("|"))[4];
                    tnsact["status"] = Convert.ToInt32(dr["sValue"].ToString().Split(Convert.ToChar("|"))[0]);
                    tnsact["starttime"] = Convert.ToDateTime(dr["sValue"].ToString().Split(Convert.ToChar("|"))[1]);

                    // An id already present, from pe_serveraction or an earlier meta entry, keeps
                    // its existing row, and this entry is not added.
                    if (loReturnsAction.Select("id='" + tnsact["id"].ToString() + "'").Length == 0)
                    {
                        loReturnsAction.Rows.Add(tnsact);
                    }

                    try
                    {
                        // A row added just above is already in the table, so the file name set
                        // from here on shows up in the returned row.
                        tnsact["localfilename"] = tnsact["deployid"].ToString() + ".zip";
                    }
                    catch { }

                    try
                    {
                        writeToLogFile("librarygetdatabaking " + tnsact["deployid"].ToString(), ClueLogLevel._2_INFO);
                        string strLocalFilename = tnsact["localfilename"].ToString();
                        string strPROJECTGUID = "";
                        DataTable dtMeta = new DataTable();
                        dtMeta.Columns.Add("name", typeof(string));
                        dtMeta.Columns.Add("value", typeof(string));
                        dtMeta.Columns.Add("custom", typeof(bool));
                        dtMeta.Columns.Add("custompackage", typeof(bool));
                        foreach (DataRow drMet in loDb.GetDataTable("select * from obk_GuidelineMeta where guidelineid='" + tnsact["guidelineid"].ToString().Replace("'", "''") + "'", true).Rows)
                        {
                            DataRow nnn = dtMeta.NewRow();
                            nnn["name"] = drMet["name"].ToString();
                            nnn["value"] = drMet["value"].ToString();
                            nnn["custom"] = false;
                            nnn["custompackage"] = false;
                            dtMeta.Rows.Add(nnn);
                        }
                        string strShopdeployment = "";
                        foreach (DataRow drMet in dtMeta.Rows)
                        {
                            writeToLogFile(drMet["name"].ToString() + "=" + drMet["value"].ToString(), ClueLogLevel._2_INFO);
                            if (drMet["name"].ToString() == "shopdeployment")
                            {
                                strShopdeployment = drMet["value"].ToString();
                            }
                        }
                        string strShopDownload = "";
                        DataRow[] dtrdls = dtMeta.Select("name='shopdownloadname'");
                        foreach (DataRow drdl in dtrdls)
                        {
                            strShopDownload = drdl["value"].ToString();
                        }
                        if (strShopDownload == "")
                        {
                            strShopDownload = "manufacturerproductversionreleaselanguagearchitecture";
                        }
                        clsNextFastPackage loPackage = new clsNextFastPackage();
                        loPackage.ReadAllMetaDataFromDB(lsConnectionString, tnsact["deployid"].ToString());
                        if (strShopDownload != "")
                        {
                            strLocalFilename = loPackage.ResolveDownloadName(strShopDownload, "", strPROJECTGUID, true, strShopdeployment, dtMeta) + ".zip";

                        }
                        dtrdls = dtMeta.Select("name='shopdownloadname'");
                        foreach (DataRow drdl in dtrdls)
                        {
                            strShopDownload = drdl["value"].ToString();
                        }

                        tnsact["localfilename"] = strLocalFilename;

                    }
                    catch (Exception ex)
                    {
                        writeToLogFile("librarygetdatabakingx " + tnsact["deployid"].ToString() + " error ex " + ex.Message, ClueLogLevel._2_INFO);
                    }

                }
                catch { }

            }

            // Restores the default isolation level on the shared connection before it is released.
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDb.Connected = false;

            // Clone copies only the column schema, so loOut starts empty.
            DataTable loOut = loReturnsAction.Clone();

            // An empty filter selects every row, sorted by start time with the newest first. Each
            // row is copied column by column into loOut, so the returned table keeps that order.
            foreach (DataRow dr in loReturnsAction.Select("", "starttime desc"))
            {
                DataRow where = loOut.NewRow();
                foreach (DataColumn dc in loOut.Columns)
                {
                    where[dc.ColumnName] = dr[dc.ColumnName];
                }

                loOut.Rows.Add(where);
            }

            return loOut;
        }
    }
}
