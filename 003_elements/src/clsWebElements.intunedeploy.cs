/*
 * Feeds the Intune deploy report of a ticket and its two charts. documentationGetDataIntuneDeploy
 * follows the ticket to its deploy, release and software, reads the client's IntuneTenant, and
 * loads managed devices and mobile apps through Graph only when both tenant and software are
 * known. It then hands everything to reportsSoftwareGetInstalledFromIntune. The pie and bar
 * methods each aggregate that result table: the pie by install state, the bar by day of last
 * change for installed devices.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Intune install state of the release a ticket points at (tic_ticket.targetvalue is the
        /// deploy id), one row per device as reportsSoftwareGetInstalledFromIntune returns it. The
        /// Graph tables are only read when the client has an IntuneTenant; without one the table
        /// is empty.
        /// </summary>
        public static DataTable documentationGetDataIntuneDeploy(string lsClientId, string lsTicketId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsDeployId = "";
            // The last matching row wins; without a ticket the deploy id stays empty, and so do
            // the release and software ids below.
            foreach (DataRow loRow in loDB.GetSecureDataTable("select * from tic_ticket where id=@ticketid", new Dictionary<string, string> { { "@ticketid", lsTicketId ?? "" } }, true).Rows)
            {
                lsDeployId = loRow["targetvalue"].ToString();
            }
            string lsReleaseId = "";
            string lsSoftwareId = "";
            string lsReleaseName = "";
            // The joins reach the package for the software id; if several rows match, the last one
            // sets all three values.
            foreach (DataRow loRow in loDB.GetSecureDataTable("select * from pe_deployxml join pe_release on pe_release.releaseid=pe_deployxml.releaseid join pe_package on pe_package.packageid=pe_release.packageid where pe_deployxml.deployid=@deployid", new Dictionary<string, string> { { "@deployid", lsDeployId } }, true).Rows)
            {
                lsReleaseId = loRow["releaseid"].ToString();
                lsSoftwareId = loRow["softwareid"].ToString();
                lsReleaseName = loRow["releasename"].ToString();
            }
            string lsTenant = "";
            foreach (DataRow loRow in loDB.GetSecureDataTable("SELECT * FROM cus_pe_General WHERE [client_id]=@clientid AND [sname]='IntuneTenant'", new Dictionary<string, string> { { "@clientid", lsClientId ?? "" } }, true).Rows)
            {
                lsTenant = loRow["svalue"].ToString();
            }
            // Database reads end here, so the isolation level is reset and the connection is
            // closed before the Graph calls.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            DataTable loManagedDevices = new DataTable();
            DataTable loMobileApps = new DataTable();
            // Without a tenant or a software id the empty tables are passed on unchanged.
            if (lsTenant != "" && lsSoftwareId != "")
            {
                try
                {
                    clsMSGraphAPI loGraph = new clsMSGraphAPI();
                    // Tokens are cached under the client's folder in the application's map path.
                    loGraph.getAccessTokens(lsTenant, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", false);
                    loManagedDevices = loGraph.getManagedDevices(false, false);
                    loMobileApps = loGraph.getMobileAppList(false);
                }
                catch (Exception ex)
                {
                    // The error is only logged at info level; a device table already loaded before
                    // the failure is still passed on with an empty app list.
                    writeToLogFile("documentationGetDataIntuneDeploy " + ex.Message, ClueLogLevel._2_INFO);
                }
            }
            return reportsSoftwareGetInstalledFromIntune(lsClientId, "", lsReleaseId, lsSoftwareId, lsReleaseName, loManagedDevices, loMobileApps, false, lsConnectionString, lsApplicationPath, lsMapPath);
        }

        /// <summary>
        /// Counts the devices of a reportsSoftwareGetInstalledFromIntune table per install state,
        /// one row per state with shelper_name, value and shelper_color for the pie chart.
        /// </summary>
        public static DataTable reportsSoftwareGetInstalledFromIntunePieData(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loTranslate = new DataTable();
            // The translations are the second table of menu.xml; a missing or unreadable file
            // leaves the table empty, and names then fall back to the raw state.
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loTranslate = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }
            DataTable loPie = new DataTable();
            loPie.Columns.Add("shelper_state", typeof(string));
            loPie.Columns.Add("shelper_name", typeof(string));
            loPie.Columns.Add("value", typeof(int));
            loPie.Columns.Add("shelper_color", typeof(string));
            foreach (DataRow loRow in loDataTable.Rows)
            {
                // States are lower-cased so that differently cased values are counted as one
                // slice.
                string lsState = loRow["shelper_appinstallstate"].ToString().ToLower();
                // An existing slice for the state is incremented; otherwise a new slice starts at
                // 1.
                DataRow[] loFound = loPie.Select("shelper_state='" + lsState.Replace("'", "''") + "'");
                if (loFound.Length > 0)
                {
                    loFound[0]["value"] = Convert.ToInt32(loFound[0]["value"]) + 1;
                    continue;
                }
                DataRow loNew = loPie.NewRow();
                loNew["shelper_state"] = lsState;
                // An empty translation falls back to the lower-cased state text.
                loNew["shelper_name"] = clsString.TranslateItem(lsState, "global", lsLanguage, ref loTranslate);
                if (loNew["shelper_name"].ToString() == "")
                {
                    loNew["shelper_name"] = lsState;
                }
                loNew["value"] = 1;
                // Blue stays only for states starting with "installed"; "failed" becomes orange,
                // "dead" grey, and any other state, e.g. "pending", yellow.
                loNew["shelper_color"] = "#5aa1dd";
                if (lsState == "failed")
                {
                    loNew["shelper_color"] = "#f17b00";
                }
                if (lsState == "dead")
                {
                    loNew["shelper_color"] = "#aaaaaa";
                }
                if (!lsState.StartsWith("installed") && lsState != "failed" && lsState != "dead")
                {
                    loNew["shelper_color"] = "#ffcc00";
                }
                loPie.Rows.Add(loNew);
            }
            return loPie;
        }

        /// <summary>
        /// Counts the installations of a reportsSoftwareGetInstalledFromIntune table per day of
        /// shelper_lastmodifieddatetime, oldest day first (the bar chart adds them up).
        /// </summary>
        public static DataTable reportsSoftwareGetInstalledFromIntuneBarData(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loBar = new DataTable();
            loBar.Columns.Add("shelper_name", typeof(string));
            loBar.Columns.Add("value", typeof(int));
            // An empty filter with a sort string returns all rows ordered by last change. Bars are
            // added in the order their day first appears, so this sort sets the day order.
            foreach (DataRow loRow in loDataTable.Select("", "shelper_lastmodifieddatetime asc"))
            {
                // Only states starting with "installed" are counted; every other device row is
                // skipped.
                if (!loRow["shelper_appinstallstate"].ToString().ToLower().StartsWith("installed"))
                {
                    continue;
                }
                string lsDay = "";
                try
                {
                    // Rows with an empty or unparsable date are skipped; the time is dropped so
                    // every change on one day shares a single "yyyy-MM-dd" key.
                    lsDay = Convert.ToDateTime(loRow["shelper_lastmodifieddatetime"].ToString()).ToString("yyyy-MM-dd");
                }
                catch
                {
                    continue;
                }
                // The day key holds only digits and hyphens, so it needs no quote escaping in the
                // filter.
                DataRow[] loFound = loBar.Select("shelper_name='" + lsDay + "'");
                if (loFound.Length > 0)
                {
                    loFound[0]["value"] = Convert.ToInt32(loFound[0]["value"]) + 1;
                }
                else
                {
                    DataRow loNew = loBar.NewRow();
                    loNew["shelper_name"] = lsDay;
                    loNew["value"] = 1;
                    loBar.Rows.Add(loNew);
                }
            }
            return loBar;
        }
    }
}
