/*
 * Builds report data for a web front end from several unrelated static helpers of one partial
 * class. One renders a per-computer disk table as an HTML string with colour-coded status squares.
 * Another assembles, through the Microsoft Graph wrapper, the devices that carry a given software
 * release, and derives install state, dates and a sort code for each. A third maps detection
 * values (upgrade code, product code, display names) to a software id by trying rules in a fixed
 * order. The last fetches a software catalog from a package server into a caller-supplied table.
 * All of them log progress through the class's shared log writers.
 */
using System;
using System.Web;
using System.Data;
using System.Security.Cryptography;
using System.Resources;
using System.IO;
using System.Text;
using System.Net.Mail;

using System.Web.UI;

using WelraNex;

namespace elements
{
	#region webadmin main class

	public partial class clsWebElements
	{

        /// <summary>
        /// Returns one HTML table, one row per row of loDataTable, with power and info buttons, OS
        /// icon, computer name, a column for each drive and a report link. A positive liHeight
        /// wraps the table in a fixed-height scrolling div; zero or less emits the bare table. The
        /// client id, language and row id are placed unencoded inside the onclick JSON and the
        /// report link query.
        /// </summary>
        public static string reportHardwareGetHTMLHDD(DataTable loDataTable, int liHeight, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            StringBuilder lsbOutput = new StringBuilder();

            DataTable loTable = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    System.Data.DataSet ds = new System.Data.DataSet();
                    ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loTable = ds.Tables[1].Copy();
                }
                catch { }
            }

            // Drives D to G are shown only if at least one row has a non-empty shelper_ddrive; the
            // header and every data row test this same flag, so their column counts stay equal.
            bool lbWithDDrives = false;
            foreach(DataRow dr in loDataTable.Rows)
            {
                if (dr["shelper_ddrive"].ToString() != "")
                {
                    lbWithDDrives = true;
                    break;
                }
            }


            if (liHeight > 0)
            {
                lsbOutput.AppendLine("<div style='height: " + liHeight.ToString() + "px; overflow-y: scroll;'>");
            }
            lsbOutput.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            //
            // capterio header
            //
            string lsRowBackColor = "#eeeeee";
            // The header takes the first grey colour, so the loop below flips to white for the
            // first data row and the rows alternate from there.
            lsbOutput.AppendLine("<tr style='background-color: " + lsRowBackColor + "; height: 36px;'>");
            lsbOutput.AppendLine("<td style='width: 36px;' class='mobilehide'></td>");
            lsbOutput.AppendLine("<td style='width: 36px;' class='mobilehide'></td>");
            // Without the extra drive columns, the computer column widens from 20% to 70% to fill
            // the space the four 12% drive columns would take.
            if (lbWithDDrives)
            {
                lsbOutput.AppendLine("<td style='width: 20%;'>Computer</td>");
            }
            else
            {
                lsbOutput.AppendLine("<td style='width: 70%;'>Computer</td>");
            }
            lsbOutput.AppendLine("<td style='width: 12%;'>C</td>");
            if (lbWithDDrives)
            {
                lsbOutput.AppendLine("<td style='width: 12%;'>D</td>");
                lsbOutput.AppendLine("<td style='width: 12%;' class='mobilehide'>E</td>");
                lsbOutput.AppendLine("<td style='width: 12%;' class='mobilehide'>F</td>");
                lsbOutput.AppendLine("<td style='width: 12%;' class='mobilehide'>G</td>");
            }
            // This unnamed header cell lines up with the per-row status text column emitted after
            // the drive cells.
            lsbOutput.AppendLine("<td class='mobilehide'></td>");
            lsbOutput.AppendLine("<td style='width: 36px;' class='mobilehide'></td>");
            lsbOutput.AppendLine("<td style='width: 36px;' class='mobilehide'></td>");
            lsbOutput.AppendLine("</tr>");

            //
            // data
            //
            foreach (DataRow dr in loDataTable.Select("", "ihelper_cstatus desc"))
            {
                // Toggles between the two row colours on every pass; for example, rows one, two
                // and three get white, grey and white.
                if (lsRowBackColor == "#eeeeee")
                {
                    lsRowBackColor = "#ffffff";
                }
                else
                {
                    lsRowBackColor = "#eeeeee";
                }
                lsbOutput.AppendLine("<tr style='background-color: " + lsRowBackColor + "; height: 36px;'>");
                lsbOutput.AppendLine("<td style='width: 36px; min-width: 36px;'  class='mobilehide'>");
                // The C# escapes produce a JavaScript string holding JSON with clientid,
                // computerid and language, which jsoncommondialog receives together with the
                // dialog name. A "~" in the stored image path is replaced so the path resolves
                // under /fragments2/.
                lsbOutput.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + dr["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingPowerDialog\",false)' class='divButton'><img src='" + dr["simage_online"].ToString().Replace("~", "/fragments2/") + "' style='width: 22px; height: 22px;'></div>");
                lsbOutput.AppendLine("</td>");
                lsbOutput.AppendLine("<td style='width: 36px;'>");
                // The OS image column is written as stored, without encoding, so it can carry
                // ready-made markup.
                lsbOutput.AppendLine(dr["simage_os"].ToString());
                lsbOutput.AppendLine("</td>");
                // Encoded once and used both as the cn attribute value and as the cell text.
                string lsComputerNameHtml = HttpUtility.HtmlEncode(dr["shelper_computername"].ToString());
                if (lbWithDDrives)
                {
                    lsbOutput.AppendLine("<td style='width: 20%;' cn='" + lsComputerNameHtml + "'>" + lsComputerNameHtml + "</td>");
                }
                else
                {
                    lsbOutput.AppendLine("<td style='width: 70%;' cn='" + lsComputerNameHtml + "'>" + lsComputerNameHtml + "</td>");
                }
                string lsHtmlStatus = "";
                // The square starts transparent and is recoloured for status 0, 1 or 2; any other
                // number stays transparent, and a value Convert cannot turn into an int throws
                // into the empty catch, which also leaves it transparent.
                try
                {
                    lsHtmlStatus = "<div style='width: 22px; height: 22px; background: transparent; float: left;'>&nbsp;</div>";
                    if (Convert.ToInt32(dr["ihelper_cstatus"]) == 0){ lsHtmlStatus = "<div style='width: 22px; height: 22px; background: #5aa1dd; float: left;'>&nbsp;</div>"; }
                    if (Convert.ToInt32(dr["ihelper_cstatus"]) == 1) { lsHtmlStatus = "<div style='width: 22px; height: 22px; background: #ffcc00; float: left;'>&nbsp;</div>"; }
                    if (Convert.ToInt32(dr["ihelper_cstatus"]) == 2) { lsHtmlStatus = "<div style='width: 22px; height: 22px; background: #f17b00; float: left;'>&nbsp;</div>"; }
                }
                catch{ }
                // Each drive cell is the floated 22px status square followed by the encoded drive
                // text.
                lsbOutput.AppendLine("<td style='width: 12%;'>" + lsHtmlStatus + "<div style='float: left; padding-left: 5px;'>" + HttpUtility.HtmlEncode(dr["shelper_cdrive"].ToString()) + "</div></td>");
                
                
                if (lbWithDDrives)
                {
                    // Drives D, E, F and G repeat the C drive pattern, each with its own status
                    // column; E, F and G also carry the mobilehide class.
                    try
                    {
                        lsHtmlStatus = "<div style='width: 22px; height: 22px; background: transparent; float: left;'>&nbsp;</div>";
                        if (Convert.ToInt32(dr["ihelper_dstatus"]) == 0) { lsHtmlStatus = "<div style='width: 22px; height: 22px; background: #5aa1dd; float: left;'>&nbsp;</div>"; }
                        if (Convert.ToInt32(dr["ihelper_dstatus"]) == 1) { lsHtmlStatus = "<div style='width: 22px; height: 22px; background: #ffcc00; float: left;'>&nbsp;</div>"; }
                        if (Convert.ToInt32(dr["ihelper_dstatus"]) == 2) { lsHtmlStatus = "<div style='width: 22px; height: 22px; background: #f17b00; float: left;'>&nbsp;</div>"; }
                    }
                    catch { }
                    lsbOutput.AppendLine("<td style='width: 12%;'>" + lsHtmlStatus + "<div style='float: left; padding-left: 5px;'>" + HttpUtility.HtmlEncode(dr["shelper_ddrive"].ToString()) + "</div></td>");
                    try
                    {
                        lsHtmlStatus = "<div style='width: 22px; height: 22px; background: transparent; float: left;'>&nbsp;</div>";
                        if (Convert.ToInt32(dr["ihelper_estatus"]) == 0) { lsHtmlStatus = "<div style='width: 22px; height: 22px; background: #5aa1dd; float: left;'>&nbsp;</div>"; }
                        if (Convert.ToInt32(dr["ihelper_estatus"]) == 1) { lsHtmlStatus = "<div style='width: 22px; height: 22px; background: #ffcc00; float: left;'>&nbsp;</div>"; }
                        if (Convert.ToInt32(dr["ihelper_estatus"]) == 2) { lsHtmlStatus = "<div style='width: 22px; height: 22px; background: #f17b00; float: left;'>&nbsp;</div>"; }
                    }
                    catch { }
                    lsbOutput.AppendLine("<td style='width: 12%;' class='mobilehide'>" + lsHtmlStatus + "<div style='float: left; padding-left: 5px;'>" + HttpUtility.HtmlEncode(dr["shelper_edrive"].ToString()) + "</div></td>");
                    try
                    {
                        lsHtmlStatus = "<div style='width: 22px; height: 22px; background: transparent; float: left;'>&nbsp;</div>";
                        if (Convert.ToInt32(dr["ihelper_fstatus"]) == 0) { lsHtmlStatus = "<div style='width: 22px; height: 22px; background: #5aa1dd; float: left;'>&nbsp;</div>"; }
                        if (Convert.ToInt32(dr["ihelper_fstatus"]) == 1) { lsHtmlStatus = "<div style='width: 22px; height: 22px; background: #ffcc00; float: left;'>&nbsp;</div>"; }
                        if (Convert.ToInt32(dr["ihelper_fstatus"]) == 2) { lsHtmlStatus = "<div style='width: 22px; height: 22px; background: #f17b00; float: left;'>&nbsp;</div>"; }
                    }
                    catch { }
                    lsbOutput.AppendLine("<td style='width: 12%;' class='mobilehide'>" + lsHtmlStatus + "<div style='float: left; padding-left: 5px;'>" + HttpUtility.HtmlEncode(dr["shelper_fdrive"].ToString()) + "</div></td>");
                    try
                    {
                        lsHtmlStatus = "<div style='width: 22px; height: 22px; background: transparent; float: left;'>&nbsp;</div>";
                        if (Convert.ToInt32(dr["ihelper_gstatus"]) == 0) { lsHtmlStatus = "<div style='width: 22px; height: 22px; background: #5aa1dd; float: left;'>&nbsp;</div>"; }
                        if (Convert.ToInt32(dr["ihelper_gstatus"]) == 1) { lsHtmlStatus = "<div style='width: 22px; height: 22px; background: #ffcc00; float: left;'>&nbsp;</div>"; }
                        if (Convert.ToInt32(dr["ihelper_gstatus"]) == 2) { lsHtmlStatus = "<div style='width: 22px; height: 22px; background: #f17b00; float: left;'>&nbsp;</div>"; }
                    }
                    catch { }
                    lsbOutput.AppendLine("<td style='width: 12%;' class='mobilehide'>" + lsHtmlStatus + "<div style='float: left; padding-left: 5px;'>" + HttpUtility.HtmlEncode(dr["shelper_gdrive"].ToString()) + "</div></td>");
                }
                // A status of exactly "OK" is shown as an empty cell, so only non-OK texts appear;
                // the comparison is case-sensitive.
                string lsStatus = dr["status"].ToString();
                if (lsStatus == "OK") { lsStatus = ""; }
                lsbOutput.AppendLine("<td style='width: 12%;' class='mobilehide'>" + HttpUtility.HtmlEncode(lsStatus) + "</td>");
                // Links to the quality check report for this row's id and the client; the id comes
                // from the row and is not encoded.
                lsbOutput.AppendLine("<td style='width: 36px; min-width: 36px;' class='mobilehide'><a href='/fragments2/Deliveries/Reports/QualityCheck?id=" + dr["id"].ToString() + "&clientid=" + lsClientId + "'><div class='divButton'><img src='/fragments2/Content/images/report_orange_success.svg' style='width: 22px; height: 22px;'></div></a></td>");
                lsbOutput.AppendLine("<td style='width: 36px;'>");
                // Opens the info dialog with the same values as the power button plus a fixed
                // sourcetype of deliveries.
                lsbOutput.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + dr["id"].ToString() + "\\\",\\\"sourcetype\\\":\\\"deliveries\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingInfoDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                lsbOutput.AppendLine("</td>"); 
                lsbOutput.AppendLine("</tr>");
            }

            //
            lsbOutput.AppendLine("</table>");
            // Closes the scrolling div only when it was opened above, keeping the markup balanced.
            if (liHeight > 0)
            {
                lsbOutput.AppendLine("</div>");
            }

            return lsbOutput.ToString();
        }

        /// <summary>
        /// Returns a table of devices for one software release, with twelve string columns, all
        /// named shelper_*. Devices come from two Graph sources: devices where the detected app was
        /// found, and install status records of managed mobile apps whose notes name the software
        /// id and release. When the client has no IntuneTenant setting, or a step fails, the caller
        /// gets the empty column set or the rows built up to the failure, since errors are only
        /// logged.
        /// </summary>
        public static DataTable reportsSoftwareGetInstalledFromIntune(string lsClientId, string lsDetectedAppId, string lsReleaseId, string lsSoftwareId, string lsReleaseName, DataTable loManagedDevicesTable, DataTable loMobileAppsTable, bool lbForceData, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDb = new clsDB("");
            loDb.ConnectionString = lsConnectionString;
            loDb.Connected = true;
            writeToLogFile("reportsSoftwareGetInstalledFromIntune for " + lsDetectedAppId, ClueLogLevel._2_INFO);

            string lsM365AppsId = "";
            // Reads the client's general settings and keeps the svalue of the row whose sname is
            // IntuneTenant; with several such rows the last one wins, and with none the Graph
            // section is skipped.
            foreach (DataRow loRow in loDb.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + (lsClientId ?? "").Replace("'", "''") + "'", true).Select("sname='IntuneTenant'"))
            {
                lsM365AppsId = loRow["svalue"].ToString();
            }

            DataTable loTable = new DataTable();
            loTable.Columns.Add("shelper_deviceid", typeof(string));
            loTable.Columns.Add("shelper_devicename", typeof(string));
            loTable.Columns.Add("shelper_otherappid", typeof(string));
            loTable.Columns.Add("shelper_applicationid", typeof(string));
            loTable.Columns.Add("shelper_userid", typeof(string));
            loTable.Columns.Add("shelper_username", typeof(string));
            loTable.Columns.Add("shelper_lastmodifieddatetime", typeof(string));
            loTable.Columns.Add("shelper_lastsyncdatetime", typeof(string));
            loTable.Columns.Add("shelper_appinstallstate", typeof(string));
            loTable.Columns.Add("shelper_releasename", typeof(string));
            loTable.Columns.Add("shelper_order", typeof(string));
            loTable.Columns.Add("shelper_type", typeof(string));

            if (lsM365AppsId != "")
            {
                try
                {
                    clsMSGraphAPI loGraph = new clsMSGraphAPI();
                    // Graph tokens are cached under a per-client folder below the mapped path, so
                    // each client keeps its own cache.
                    loGraph.getAccessTokens(lsM365AppsId, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", false);

                    //
                    // extra
                    //
                    DataTable loInstallStatus = new DataTable();
                    writeToLogFile("releaseid=" + lsReleaseId, ClueLogLevel._2_INFO);
                    writeToLogFile("softwareid=" + lsSoftwareId, ClueLogLevel._2_INFO);
                    int liLoop = loMobileAppsTable.Rows.Count;
                    writeToLogFile(liLoop.ToString() + " getmobileapplist", ClueLogLevel._2_INFO);
                    try
                    {
                        foreach (DataRow loRow in loMobileAppsTable.Rows)
                        {
                            string lsNotes = loRow["notes"].ToString();
                            string lsAppId = loRow["id"].ToString();
                            // An app qualifies when its notes contain the software id, compared in
                            // lower case, and also the release name, compared case-sensitively.
                            // For example, notes "pkg ABC123 rel 2.1" match software id "abc123"
                            // and release "rel 2.1".
                            if (lsNotes != "" && lsNotes.ToLower().Contains(lsSoftwareId.ToLower()))
                            {
                                writeToLogFile("found softwareid " + lsNotes + ", looking for releasename [" + lsReleaseName + "]", ClueLogLevel._2_INFO);
                                if (lsNotes.Contains(lsReleaseName))
                                {
                                    writeToLogFile("also found lsReleaseName " + lsNotes, ClueLogLevel._2_INFO);
                                    // loManagedDevicesTable is passed by ref, so the callee can
                                    // replace it; the later sync-date lookups read whatever table
                                    // this leaves in place.
                                    DataTable loAppInstallStatus = loGraph.getMobileAppsInstallStatus(lsAppId, ref loManagedDevicesTable, false, false);
                                    // The first matching app's status table is copied whole to fix
                                    // the column set; rows from later apps are merged by column
                                    // name, and a column missing from a later table is skipped by
                                    // the empty catch, leaving that cell empty.
                                    if (loInstallStatus.Columns.Count == 0)
                                    {
                                        loInstallStatus = loAppInstallStatus.Copy();
                                    }
                                    else
                                    {
                                        foreach (DataRow loAppRow in loAppInstallStatus.Rows)
                                        {
                                            DataRow loInstallStatusRow = loInstallStatus.NewRow();
                                            foreach (DataColumn loInstallsStatusColumn in loInstallStatus.Columns)
                                            {
                                                try
                                                {
                                                    loInstallStatusRow[loInstallsStatusColumn.ColumnName] = loAppRow[loInstallsStatusColumn.ColumnName];
                                                }
                                                catch
                                                {
                                                }
                                            }
                                            loInstallStatus.Rows.Add(loInstallStatusRow);
                                        }
                                    }
                                }
                            }
                        }
                        // The merge has its own try, so a failure here is logged and the work goes
                        // on with whatever install status rows were gathered.
                        writeToLogFile("mobileappsinstallstatus is " + loInstallStatus.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                    }
                    catch(System.Exception rex)
                    {
                        writeToLogFile("error rex " + rex.Message, ClueLogLevel._2_INFO);
                    }
                    //
                    // assets from detectedapp
                    //
                    DataTable loDevicesForDetectedSoftware = loGraph.getDevicesForDetectedSoftware(lsDetectedAppId, false, lbForceData);
                    // Every device reporting the detected app becomes a row of type detectedmain,
                    // marked installedsuccess, with both dates left empty until filled below.
                    foreach (DataRow loDevice in loDevicesForDetectedSoftware.Rows)
                    {
                        DataRow loNewDevicesForDetectedSoftware = loTable.NewRow();
                        loNewDevicesForDetectedSoftware["shelper_deviceid"] = loDevice["Id"].ToString();
                        loNewDevicesForDetectedSoftware["shelper_devicename"] = loDevice["deviceName"].ToString();
                        loNewDevicesForDetectedSoftware["shelper_applicationid"] = lsDetectedAppId;
                        loNewDevicesForDetectedSoftware["shelper_otherappid"] = "";
                        loNewDevicesForDetectedSoftware["shelper_userid"] = loDevice["userId"].ToString();
                        loNewDevicesForDetectedSoftware["shelper_username"] = loDevice["emailAddress"].ToString();
                        loNewDevicesForDetectedSoftware["shelper_lastmodifieddatetime"] = "";
                        loNewDevicesForDetectedSoftware["shelper_lastsyncdatetime"] = "";
                        loNewDevicesForDetectedSoftware["shelper_appinstallstate"] = "installedsuccess";
                        loNewDevicesForDetectedSoftware["shelper_releasename"] = lsReleaseName;
                        loNewDevicesForDetectedSoftware["shelper_order"] = "";
                        loNewDevicesForDetectedSoftware["shelper_type"] = "detectedmain";
                        loTable.Rows.Add(loNewDevicesForDetectedSoftware);
                    }

                    //
                    // then Assets from detected details. Find new ones
                    //
                    writeToLogFile("add machines from installstatus", ClueLogLevel._2_INFO);
                    // Install status rows add a device only if no row for that device id exists
                    // yet, so a device reported by both sources appears once, as its detectedmain
                    // row.
                    foreach (DataRow loRow in loInstallStatus.Rows)
                    {
                        if (loTable.Select("shelper_deviceid='" + loRow["deviceid"].ToString() + "'").Length == 0)
                        {
                            writeToLogFile("must add machine " + loRow["DeviceName"].ToString(), ClueLogLevel._2_INFO);
                            writeToLogFile("graphtable *****", ClueLogLevel._2_INFO);
                            foreach (DataColumn loTemp in loRow.Table.Columns)
                            {
                                writeToLogFile(loTemp.ColumnName + "=" + loRow[loTemp.ColumnName].ToString(), ClueLogLevel._2_INFO);
                            }
                            // Only records whose state is installed or failed, compared in lower
                            // case, create a row; other states are logged and dropped.
                            if (loRow["AppInstallState_loc"].ToString().ToLower() == "installed" || loRow["AppInstallState_loc"].ToString().ToLower() == "failed")
                            {
                                DataRow loNewRow = loTable.NewRow();
                                loNewRow["shelper_deviceid"] = loRow["DeviceId"].ToString();
                                loNewRow["shelper_devicename"] = loRow["DeviceName"].ToString();
                                loNewRow["shelper_applicationid"] = loRow["ApplicationId"].ToString();
                                loNewRow["shelper_otherappid"] = "";
                                loNewRow["shelper_userid"] = "";
                                loNewRow["shelper_username"] = loRow["UserPrincipalName"].ToString();
                                loNewRow["shelper_lastsyncdatetime"] = "";
                                try
                                {
                                    // Dates are rewritten as yyyy-MM-ddTHH:mm:ss so that plain
                                    // string sorting later orders them by time; a value Convert
                                    // cannot parse leaves the cell empty.
                                    loNewRow["shelper_lastmodifieddatetime"] = Convert.ToDateTime(loRow["LastModifiedDateTime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                }
                                catch
                                {
                                }
                                loNewRow["shelper_appinstallstate"] = loRow["AppInstallState_loc"].ToString().ToLower();
                                loNewRow["shelper_releasename"] = lsReleaseName;
                                loNewRow["shelper_order"] = "";
                                loNewRow["shelper_type"] = "installstatus";
                                loTable.Rows.Add(loNewRow);
                            }
                            writeToLogFile("row written to graphtable: ", ClueLogLevel._2_INFO);
                        }
                        else
                        {
                            // For a device already present, only installed or failed records
                            // update the date; any exception in this block is swallowed.
                            try
                            {
                                foreach (DataRow loRow2 in loTable.Select("shelper_deviceid='" + loRow["deviceid"].ToString() + "'"))
                                {
                                    if (loRow["AppInstallState_loc"].ToString().ToLower() == "installed" ||
                                        loRow["AppInstallState_loc"].ToString().ToLower() == "failed")
                                    {
                                        loRow2["shelper_lastmodifieddatetime"] = Convert.ToDateTime(loRow["LastModifiedDateTime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                        if (loRow["AppInstallState_loc"].ToString().ToLower() == "failed")
                                        {
                                            loRow2["shelper_installstate"] = "failed";
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Fills the last sync time from the managed devices table by device id; the
                    // last matching row wins, an unparsable value keeps the previous one, and no
                    // match writes the 2000-01-01 default.
                    foreach (DataRow loRow in loTable.Rows)
                    {
                        DateTime ldtLastSyncDateTime=Convert.ToDateTime("2000-01-01T00:00:00");
                        foreach (DataRow loRowInt in loManagedDevicesTable.Select("id='" + loRow["shelper_deviceid"].ToString() + "'"))
                        {
                            try
                            {
                                ldtLastSyncDateTime = Convert.ToDateTime(loRowInt["lastSyncDateTime"].ToString());
                            }
                            catch
                            {
                            }
                        }
                        loRow["shelper_lastsyncdatetime"] = ldtLastSyncDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
                    }

                    //
                    // patch them all with the information from the detail information
                    //
                    try
                    {
                        // Rows with an empty shelper_otherappid are marked installedconfirmed;
                        // both row builders above leave that column empty.
                        foreach (DataRow loRow in loTable.Rows)
                        {
                            if (loRow["shelper_otherappid"].ToString() == "")
                            {
                                loRow["shelper_appinstallstate"] = "installedconfirmed";
                                loRow["shelper_releasename"] = lsReleaseName;
                            }
                            try
                            {
                                string lsDevicename = loRow["shelper_devicename"].ToString();
                                string lsDeviceid = loRow["shelper_deviceid"].ToString();
                                    // Takes the install status records for this device that are
                                    // Installed or Failed, oldest first; the loop breaks after the
                                    // first, so the earliest record supplies the application id,
                                    // user principal name and date.
                                    DataRow[] lrInstallStatus = loInstallStatus.Select("deviceid='" + loRow["shelper_deviceid"].ToString() + "' and (AppInstallState_loc='Installed' or AppInstallState_loc='Failed')","LastModifiedDateTime ASC");
                                    for (int i = 0; i < lrInstallStatus.Length; i++)
                                    {
                                        DataRow loRowX = lrInstallStatus[i];
                                        loRow["shelper_applicationid"] = loRowX["applicationid"].ToString();
                                        loRow["shelper_userid"] = loRowX["UserPrincipalName"].ToString();
                                        string lsLastModifiedDateTime = "";
                                        try
                                        {
                                            lsLastModifiedDateTime = Convert.ToDateTime(loRowX["LastModifiedDateTime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                        }
                                        catch
                                        {
                                        }
                                        loRow["shelper_lastmodifieddatetime"] = lsLastModifiedDateTime;
                                        // The install state from the record is copied only when
                                        // the row is not already installedconfirmed.
                                        if (loRow["shelper_appinstallstate"].ToString() != "installedconfirmed")
                                        {
                                            loRow["shelper_appinstallstate"] = loRowX["AppInstallState_loc"].ToString();
                                            loRow["shelper_releasename"] = lsReleaseName;
                                        }
                                        break;
                                    }
                            }
                            catch(System.Exception lrx)
                            {
                                writeToLogFile("error ex " + lrx.Message, ClueLogLevel._2_INFO);
                            }
                        }
                    }
                    catch
                    {
                    }

                    //
                    // decide on the basis of the deviceid, if the date is over 90 days, from now, then the row is dead.
                    //
                    try
                    {
                        // A device is dead when its last sync plus 90 days is before now. For
                        // example, a last sync 100 days ago gives a limit 10 days ago, so the row
                        // becomes dead; a device missing from the managed devices table keeps the
                        // 2000-01-01 default and also becomes dead.
                        foreach (DataRow loRow in loTable.Rows)
                        {
                            DateTime ldtLastSyncDateTime = Convert.ToDateTime("2000-01-01");
                            try
                            {
                                foreach (DataRow loRowInt in loManagedDevicesTable.Select("id='" + loRow["shelper_deviceid"].ToString() + "'"))
                                {
                                    ldtLastSyncDateTime = Convert.ToDateTime(loRowInt["lastSyncDateTime"].ToString());
                                }
                            }
                            catch
                            {
                            }
                            if (ldtLastSyncDateTime.AddDays(90) < DateTime.Now)
                            {
                                loRow["shelper_appinstallstate"] = "dead";
                            }
                        }
                    }
                    catch
                    {
                    }

                    //
                    // calculate icons
                    //
                    foreach (DataRow loRow in loTable.Rows)
                    {
                        // The sort code defaults to v; any state containing installed
                        // (installedsuccess, installedconfirmed, installed) gives x, and dead
                        // gives d. A failed row keeps v.
                        loRow["shelper_order"] = "v";
                        if (loRow["shelper_appinstallstate"].ToString().Contains("installed"))
                        {
                            loRow["shelper_order"] = "x";
                        }
                        if (loRow["shelper_appinstallstate"].ToString().Contains("dead"))
                        {
                            loRow["shelper_order"] = "d";
                        }
                    }

                    //
                    // patch missing installdates
                    //
                    writeToLogFile("patch missing installdates", ClueLogLevel._2_INFO);
                    {
                        // Falls back to the current time when no row has a date.
                        string lsFirstLastModifiedDateTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                        // The ascending sort puts empty strings first; the loop skips them and
                        // takes the first non-empty value, the earliest date since all dates share
                        // one sortable format. For example, values "", "2023-05-01T10:00:00" and
                        // "2024-01-01T08:00:00" pick the May 2023 one.
                        foreach (DataRow loRow in loTable.Select("", "shelper_LastModifiedDateTime ASC"))
                        {
                            if (loRow["shelper_LastModifiedDateTime"].ToString() != "")
                            {
                                lsFirstLastModifiedDateTime = loRow["shelper_LastModifiedDateTime"].ToString();
                                break;
                            }
                        }
                        writeToLogFile("first date is missing installdates", ClueLogLevel._2_INFO);
                        // Rows with a state but no date get that earliest date, so every such row
                        // ends with an install date.
                        foreach (DataRow loRow in loTable.Rows)
                        {
                            if (loRow["shelper_appinstallstate"].ToString() != "" && loRow["shelper_LastModifiedDateTime"].ToString() == "")
                            {
                                loRow["shelper_LastModifiedDateTime"] = lsFirstLastModifiedDateTime;
                            }
                        }
                        loGraph = null;
                    }
                }
                catch(System.Exception lex)
                {
                    writeToLogFile("error " + lex.Message, ClueLogLevel._2_INFO);
                }
            }
            // The database is used only for the settings lookup at the start; it is disconnected
            // here in every case, Graph data or not.
            loDb.Connected = false;
            loDb = null;

            // Writes every returned row, column by column, to the log before returning.
            foreach (DataRow loRow in loTable.Rows)
            {
                string lsLogText = "x ";
                foreach (DataColumn loTemp in loTable.Columns)
                {
                    lsLogText += "[" + loTemp.ColumnName + "]=" + loRow[loTemp.ColumnName].ToString();
                }
                writeToLogFile(lsLogText, ClueLogLevel._2_INFO);
            }
            writeToLogFile("reportsSoftwareGetInstalledFromIntune ok " + loTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            return loTable;
        }

        /// <summary>
        /// Returns the software id of the first detection rule matching the given values, or an
        /// empty string when none matches. The rules are tried in a fixed order: upgrade code, then
        /// product code, then display name, then alternate display names, and each later stage runs
        /// only while no id has been found. The publisher and display version parameters are not
        /// read.
        /// </summary>
        public static string reportSoftwareGetOriginalSoftwareIdFromDetection(DataTable loDetectSoftwareTable, string lsOriginalPublisher, string lsOriginalDisplayName, string lsOriginalDisplayVersion, string lsProductCode, string lsUpgradeCode)
        {
            string lsOriginalSoftwareId = "";


            writeToLogFile("reportSoftwareGetOriginalSoftwareIdFromDetection " + lsOriginalDisplayName, ClueLogLevel._2_INFO);

            //
            // upgradecode
            //
            if (lsOriginalSoftwareId == "" && lsUpgradeCode != "")
            {
                // Upgrade codes are compared whole and case-insensitively; the first matching rule
                // wins.
                foreach (DataRow loRow in loDetectSoftwareTable.Select("type='upgradecode'"))
                {
                    if (loRow["parameter"].ToString().ToLower() == lsUpgradeCode.ToLower())
                    {
                        lsOriginalSoftwareId = loRow["softwareid"].ToString();
                        break;
                    }
                }
            }

            //
            // productcode
            //
            if (lsOriginalSoftwareId == "" && lsProductCode != "")
            {
                writeToLogFile("productcode is " + lsProductCode, ClueLogLevel._2_INFO);
                // The product code is checked against productcode rules and against all three
                // uninstall key types, so a code stored under any of them matches.
                foreach (DataRow loRow in loDetectSoftwareTable.Select("type='productcode' or type='uninstallkey' or type='uninstallkeyx86' or type='uninstallkeyx64'"))
                {
                    if (loRow["parameter"].ToString().ToLower() == lsProductCode.ToLower())
                    {
                        lsOriginalSoftwareId = loRow["softwareid"].ToString();
                        break;
                    }
                }
            }

            //
            // display name
            //
            if (lsOriginalSoftwareId == "")
            {
                try
                {
                    foreach (DataRow loRow in loDetectSoftwareTable.Select("type='displayname'"))
                    {
                        // A % in the stored name is turned into *, so both mark a wildcard. An
                        // exact case-insensitive match is tried first; only a pattern containing *
                        // then becomes a regex.
                        string lsFromDatabase = loRow["parameter"].ToString().Replace("%", "*");
                        try
                        {
                            bool lbMatchesDetection = false;
                            if (lsOriginalDisplayName.ToLower() == lsFromDatabase.ToLower())
                            {
                                lbMatchesDetection = true;
                            }
                            if (!lbMatchesDetection)
                            {
                                if (lsFromDatabase.Contains("*"))
                                {
                                    // Each * or + becomes .* and the lower-cased pattern is
                                    // matched with IsMatch, which is unanchored and so finds the
                                    // pattern anywhere in the name. For example, "Adobe*Reader"
                                    // becomes "adobe.*reader" and matches "Adobe Acrobat Reader
                                    // DC". Other regex characters keep their regex meaning, and a
                                    // pattern that fails to parse throws into the catch and counts
                                    // as no match.
                                    string lsFromDatabaseRegex = lsFromDatabase.Replace("*", ".*");
                                    lsFromDatabaseRegex = lsFromDatabaseRegex.Replace("+", ".*");
                                    lsFromDatabaseRegex = lsFromDatabaseRegex.Replace("%", ".*");
                                    try
                                    {
                                        lbMatchesDetection = System.Text.RegularExpressions.Regex.IsMatch(lsOriginalDisplayName.ToString().ToLower(), lsFromDatabaseRegex.ToLower());
                                    }
                                    catch { }
                                }
                            }

                            if (lbMatchesDetection)
                            {
                                lsOriginalSoftwareId = loRow["softwareid"].ToString();
                                break;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            //
            // alternate displayname
            //
            if (lsOriginalSoftwareId == "")
            {
                try
                {
                    foreach (DataRow loRow in loDetectSoftwareTable.Select("type='displaynamealternate'"))
                    {
                        // An alternate parameter holds several names separated by "|", each tested
                        // in turn; empty pieces are skipped.
                        string lsFromDatabaseAll = loRow["parameter"].ToString().Replace("%", "*");
                        foreach (string lsFromDatabase in lsFromDatabaseAll.Split(Convert.ToChar("|")))
                        {
                            if (lsFromDatabase != "")
                            {
                                try
                                {
                                    writeToLogFile("comparing displaynamealt " + lsFromDatabase.ToLower() + " to " + lsOriginalDisplayName.ToString().ToLower(), ClueLogLevel._2_INFO);

                                    bool lbMatchesDetection = false;
                                    if (lsOriginalDisplayName.ToLower() == lsFromDatabase.ToLower())
                                    {
                                        lbMatchesDetection = true;
                                    }
                                    if (!lbMatchesDetection)
                                    {
                                        if (lsFromDatabase.Contains("*"))
                                        {
                                            writeToLogFile("comparing displaynamealt ismatch " + lsOriginalDisplayName.ToLower() + " to " + lsFromDatabaseAll.Replace("*", ".*").ToLower(), ClueLogLevel._2_INFO);
                                            // The regex is built from the whole parameter rather
                                            // than the current piece, so its "|" separators act as
                                            // regex alternation, and any alternative with a
                                            // wildcard can make the match.
                                            string lsFromDatabaseRegex = lsFromDatabaseAll.Replace("*", ".*");
                                            lsFromDatabaseRegex = lsFromDatabaseRegex.Replace("+", ".*");
                                            lsFromDatabaseRegex = lsFromDatabaseRegex.Replace("%", ".*");
                                            if (lsOriginalDisplayName.Contains("2010") && lsFromDatabaseRegex.Contains("2010"))
                                            {
                                                writeToLogFile("20102010", ClueLogLevel._2_INFO);
                                            }
                                            try
                                            {
                                                lbMatchesDetection = System.Text.RegularExpressions.Regex.IsMatch(lsOriginalDisplayName.ToLower(), lsFromDatabaseRegex.ToLower());
                                            }
                                            catch { }
                                            writeToLogFile("result: " + lbMatchesDetection.ToString(), ClueLogLevel._2_INFO);
                                        }
                                    }

                                    if (lbMatchesDetection)
                                    {
                                        lsOriginalSoftwareId = loRow["softwareid"].ToString();
                                        // This break leaves only the loop over pieces; the
                                        // remaining rules are still visited, but once the id is
                                        // set the row loop keeps checking and the last matching
                                        // rule can overwrite it.
                                        break;
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
                catch { }
            }

            return lsOriginalSoftwareId;
        }


		/// <summary>
		/// Requests the software catalog from the package server and replaces loCatalogTable with
		/// the converted result. If the conversion throws, the error is logged and the caller's
		/// table is kept, so loCatalogTable must be non-null on entry, because its row count is
		/// logged either way.
		/// </summary>
		public static void reportSoftwareGetDataTopInstalledGetCatalog(string lsPackageServer, string lsUserId, string lsClientId, string lsShopClientId, string lsMapPath, ref DataTable loCatalogTable)
		{
			// get the all catalog
			DateTime ldtTimer = DateTime.Now;
            writeToLogFileX("reportSoftwareGetDataTopInstalled getting catalog", ClueLogLevel._2_INFO);
			// This string is handed to appLibraryImportGetDataFromExternal as the server access
			// token.
			string lsServerAccessToken = "YOUR_SERVER_ACCESS_TOKEN";

            // Sends user, client and shop client ids with full set to false, building the JSON by
            // plain concatenation, so the ids are not escaped.
            dynamic loResult = _jsonExternal(lsPackageServer, "publicShopGetSoftwareCatalog", "{\"userid\":\"" + lsUserId + "\", \"clientid\":\"" + lsClientId + "\", \"shopclientid\":\"" + lsShopClientId + "\", \"full\":\"false\"}");
            writeToLogFileX("reportSoftwareGetDataTopInstalled done getting catalog", ClueLogLevel._2_INFO);
            try
            {
                loCatalogTable = appLibraryImportGetDataFromExternal(loResult, lsPackageServer, lsUserId, lsClientId, lsShopClientId, lsServerAccessToken, lsMapPath);
            }
            catch(System.Exception lex)
            {
                writeToLogFileX("error " + lex.Message, ClueLogLevel._2_INFO);
            }
            // Logs the seconds elapsed since ldtTimer, covering both the request and the
            // conversion.
            writeToLogFileX("reportSoftwareGetDataTopInstalled done getting catalog took " + (DateTime.Now - ldtTimer).TotalSeconds.ToString() + " secs", ClueLogLevel._2_INFO);
            writeToLogFileX("reportSoftwareGetDataTopInstalled catalogtable has " + loCatalogTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
        }
    }
	#endregion
}
