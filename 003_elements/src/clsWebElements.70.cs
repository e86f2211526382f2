/*
 * Builds a last-reboot report for one or more clients and renders it as an HTML table.
 * reportHardwareGetDataLastReboot reads per-client settings and lists the clients' computers from
 * trc_computer. It gives each computer a reboot date from raw WMI rows and metadata, grades it
 * with a verdict and colour, and appends Intune-managed devices fetched through clsMSGraphAPI. It
 * then drops rows whose online image marks them dead or, when configured, switched off.
 * reportHardwareGetHTMLLastReboot takes that table, addressed by the same column names, and writes
 * rows with the worst verdict first; dialogArgumentValue encodes the values placed in the inline
 * dialog handlers. Only the data method uses the database, opening and closing its own connection.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using System.Web.UI;
using System.Windows.Forms;
using System.Text;
using System.Net.NetworkInformation;
using OfficeOpenXml;
using System.Security.Policy;
using System.Linq;
using System.Web;
using WelraNex;
using OfficeOpenXml.Table;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO.Compression;
using Ionic.Zip;
using Ionic.Zlib;
using TracesAndDeliveries;
using System.Security.Cryptography;
using OffregLib;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Every query is driven by the semicolon-separated client ids in lsMultiClientId.
        /// lsApplicationPath prefixes image paths and lsMapPath locates the per-client Graph cache.
        /// Returns a table with the twelve columns defined below, one row per kept device.
        /// </summary>
        public static System.Data.DataTable reportHardwareGetDataLastReboot(string lsMultiClientId, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            var loConn = new clsDB("")
            {
                ConnectionString = lsConnectionString,
                TimeOut = 1800,
                Connected = true
            };

            // Runs first on the same connection so the later reads on it use read-uncommitted
            // isolation: SQL Server reads then don't wait on row locks and may include uncommitted
            // changes.
            loConn.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            writeToLogFile("reportHardwareGetDataLastReboot: ", ClueLogLevel._2_INFO);

            // These defaults apply when no client sets hideswitchedoffmachines or
            // patchingrebootdays. They feed the final filter and the verdict calls.
            bool lbOnlyReallyLastSeen = false;
            int graceDaysForReboot = 30;

            // Settings are read client by client, so a later client's patchingrebootdays overrides
            // an earlier one. hideswitchedoffmachines can only switch the flag on, never back off.
            // An empty input still yields one empty id.
            foreach (string clientid in lsMultiClientId.Split(System.Convert.ToChar(";")))
            {
                // The id is quoted by doubling single quotes before it is concatenated into the
                // literal.
                foreach (System.Data.DataRow row in loConn.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + clientid.Replace("'", "''") + "'", true).Rows)
                {
                    switch (row["sName"].ToString())
                    {
                        case "hideswitchedoffmachines":
                            if (row["sValue"].ToString() == "true")
                            {
                                lbOnlyReallyLastSeen = true;
                            }
                            break;
                        case "patchingrebootdays":
                            // A non-integer value makes Convert.ToInt32 throw; the exception is
                            // swallowed, keeping 30 or an earlier client's value.
                            try
                            {
                                graceDaysForReboot = Convert.ToInt32(row["sValue"].ToString());
                            }
                            catch
                            {

                            }
                            break;
                    }
                }
            }

            // The result schema. dhelper_ columns hold dates, ihelper_ holds an integer day count,
            // and shelper_/simage_ hold strings. They are filled by the passes below, and most are
            // read by name in reportHardwareGetHTMLLastReboot.
            var returnTable = new System.Data.DataTable();
            returnTable.Columns.Add("computerid", typeof(string));
            returnTable.Columns.Add("computertype", typeof(string));
            returnTable.Columns.Add("shelper_name", typeof(string));
            returnTable.Columns.Add("shelper_primaryuser", typeof(string));
            returnTable.Columns.Add("simage_online", typeof(string));
            returnTable.Columns.Add("simage_os", typeof(string));
            returnTable.Columns.Add("dhelper_lastpingdate", typeof(DateTime));
            returnTable.Columns.Add("dhelper_patchdate", typeof(DateTime));
            returnTable.Columns.Add("dhelper_lastreboot", typeof(DateTime));
            returnTable.Columns.Add("ihelper_lastrebootdays", typeof(int));
            returnTable.Columns.Add("shelper_color", typeof(string));
            returnTable.Columns.Add("shelper_verdict", typeof(string));

            string lssql = "";
            lssql += "select * from trc_computer where (";
            foreach (string clientid in lsMultiClientId.Split(System.Convert.ToChar(";")))
            {
                lssql += "ClientId='" + clientid.Replace("'", "''") + "' OR ";
            }

            // Drops the trailing "OR " of the last clause. For example, ids "a;b" give
            // "ClientId='a' OR ClientId='b' OR "; after cutting three characters, the ") " closes
            // the group.
            lssql = lssql.Substring(0, lssql.Length - 3);

            lssql += ") ";

            writeToLogFileX(lssql, ClueLogLevel._2_INFO);

            var table_tracescomputer = loConn.GetDataTable(lssql, true);

            writeToLogFileX(table_tracescomputer.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            // Lookup tables are loaded once in full and filtered in memory per device with
            // DataTable.Select. They are: raw WMI rows for one fixed configuration id (SKU and
            // release), the OS catalogue joined to its family, and the lastreboot metadata
            // entries.
            var table_rawwmi3cc = loConn.GetDataTable("select * from trc_rawWMI where WMIConfigId='3cc5269e-1b65-4c1b-9321-b6b310666cd7'", true);
            var table_os = loConn.GetDataTable("select * from pe_os join pe_osfamily on pe_osfamily.osfamily_id=pe_os.osfamily_id", true);
            var table_traces_computermeta = loConn.GetDataTable("select * from trc_computermeta where name='lastreboot'", true);

            var lsso = new clsString();
            // days is the hostdeaddays threshold as a string, default "90"; the last matching row
            // over all clients wins. It is converted to a number only inside try blocks, so a
            // non-numeric value makes those steps leave their columns empty.
            string days = "90";

            foreach (string clientid in lsMultiClientId.Split(System.Convert.ToChar(";")))
            {
                foreach (System.Data.DataRow row in loConn.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + clientid.Replace("'", "''") + "' AND [sName]='hostdeaddays'", true).Rows)
                {
                    days = row["sValue"].ToString();
                }
            }

            writeToLogFileX("found " + table_tracescomputer.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            // The first pass creates one row per tracked computer with only identity, user, last
            // ping and OS image. Reboot data and verdicts are added by later passes over
            // returnTable.
            foreach (System.Data.DataRow row2 in table_tracescomputer.Rows)
            {
                //just stuff that's needed for the list of machines
                System.Data.DataRow newrow = returnTable.NewRow();

                newrow["computerid"] = row2["id"].ToString();
                newrow["computertype"] = "native";
                newrow["shelper_name"] = row2["name"].ToString();

                newrow["shelper_primaryuser"] = row2["lastloggedinuser"].ToString();
                // An empty or unparsable lastpingdate leaves the column DBNull.
                try
                {
                    newrow["dhelper_lastpingdate"] = Convert.ToDateTime(row2["lastpingdate"].ToString());
                }
                catch
                {

                }

                string lsSKU = "";
                string lsRelease = "";
                // If several WMI rows exist for the computer, the last one returned supplies SKU
                // and release; with none, both stay empty strings.
                foreach (System.Data.DataRow row3 in table_rawwmi3cc.Select("computerid='" + row2["id"].ToString() + "'"))
                {
                    lsSKU = row3["Value1"].ToString();
                    lsRelease = row3["name"].ToString();
                }

                try
                {
                    // A failure inside GetImageForOS leaves simage_os DBNull.
                    newrow["simage_os"] = clsString.GetImageForOS(row2["OperatingSystem"].ToString(), lsRelease, lsSKU, row2["architecture"].ToString(), row2["ExactOS"].ToString(), table_os, lsApplicationPath);
                }
                catch
                {

                }
                returnTable.Rows.Add(newrow);

            }


            writeToLogFileX("returntable has " + returnTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            // Raw WMI rows for a second fixed configuration id, used only by
            // clsReport.GetLastRebootForDevice in the health pass.
            var table_rawwmi50367 = loConn.GetDataTable("select * from trc_rawWMI where wmiconfigid='50397eb3-292d-425b-9c56-fbed1c355da8'", true);

            //then update it with the info we need from the db
            lssql = "";

            // Joins the WMI rows of that configuration to their computers, with value0 becoming
            // lastreboot. A correlated subquery takes the newest finisheddate among the computer's
            // pe_TaskPatch rows of one fixed type as patchdate.
            lssql = "select [value0] [lastreboot], trc_computer.Id, trc_Computer.Name, trc_Computer.LastPingDate, trc_Computer.OperatingSystem, trc_Computer.ExactOS, trc_Computer.architecture, ";
            lssql += "(select top(1) [finisheddate] from pe_TaskPatch where pe_TaskPatch.Type='6C6B7D55-70B5-43BD-949B-04FB4CCA8097' and computerid=trc_rawwmi.computerid order by [finisheddate] desc) [patchdate] ";
            lssql += "from trc_rawWMI ";
            lssql += "join trc_Computer on trc_Computer.id=trc_rawWMI.ComputerId ";
            lssql += "where (";
            foreach (string clientid in lsMultiClientId.Split(System.Convert.ToChar(";")))
            {
                lssql += "ClientId='" + clientid.Replace("'", "''") + "' OR ";
            }

            // Same trailing "OR " trim as in the first client filter.
            lssql = lssql.Substring(0, lssql.Length - 3);

            lssql += ") ";
            lssql += "and wmiconfigid='50397eb3-292d-425b-9c56-fbed1c355da8' ";
            lssql += "order by [value0] desc";



            writeToLogFileX("reportHardwareGetDataLastReboot: "+lssql, ClueLogLevel._2_INFO);

            var table_lastreboot = loConn.GetDataTable(lssql, true);


            // The second pass fills patch and reboot dates by matching each computer id against
            // table_lastreboot and then the metadata table. The metadata loop runs second, so a
            // parseable metadata date replaces a WMI-derived one.
            foreach (System.Data.DataRow row4 in returnTable.Rows)
            {
                //check WMI stuff
                foreach (System.Data.DataRow row5 in table_lastreboot.Select("id='" + row4["computerid"].ToString() + "'"))
                {

                    try
                    {
                        // patchdate is NULL when no matching patch task exists; converting the
                        // empty string throws and the column stays DBNull.
                        row4["dhelper_patchdate"] = Convert.ToDateTime(row5["patchdate"].ToString());
                    }
                    catch
                    {

                    }
                    try
                    {
                        // 2000-01-01 serves as the "no date found" sentinel throughout; only
                        // values later than it are stored.
                        DateTime lastreboot = Convert.ToDateTime("2000-01-01");
                        try
                        {
                            try
                            {
                                // The first 14 characters of value0 are read as yyyyMMddHHmmss and
                                // rebuilt as yyyy-MM-ddTHH:mm:ss. A shorter string makes Substring
                                // throw, and the sentinel remains.
                                lastreboot = Convert.ToDateTime(row5["lastreboot"].ToString().Substring(0, 4) + "-" + row5["lastreboot"].ToString().Substring(4, 2) + "-" + row5["lastreboot"].ToString().Substring(6, 2) + "T" + row5["lastreboot"].ToString().Substring(8, 2) + ":" + row5["lastreboot"].ToString().Substring(10, 2) + ":" + row5["lastreboot"].ToString().Substring(12, 2));
                            }
                            catch
                            {

                            }
                            if (lastreboot > Convert.ToDateTime("2000-01-01"))
                            {
                                row4["dhelper_lastreboot"] = lastreboot;
                            }
                        }
                        catch
                        {

                        }
                    }
                    catch
                    {

                    }
                }

                //check traces metad
                foreach (System.Data.DataRow row6 in table_traces_computermeta.Select("computerid='" + row4["computerid"].ToString() + "'"))
                {
                    DateTime lastreboot = Convert.ToDateTime("2000-01-01");
                    try
                    {
                        try
                        {
                            // Metadata values are parsed directly, so they must already be in a
                            // form Convert.ToDateTime accepts.
                            lastreboot = Convert.ToDateTime(row6["value"].ToString());
                        }
                        catch
                        {

                        }
                        if (lastreboot > Convert.ToDateTime("2000-01-01"))
                        {
                            row4["dhelper_lastreboot"] = lastreboot;
                        }
                    }
                    catch
                    {

                    }
                }
            }

        


         

            writeToLogFileX("still here", ClueLogLevel._2_INFO);

            //process the health
            foreach (System.Data.DataRow row7 in returnTable.Rows)
            {
                // The third pass takes each row's final reboot date from
                // clsReport.GetLastRebootForDevice, which receives the computer id, the date
                // gathered so far as a string (empty when DBNull) and the raw WMI rows. Its result
                // replaces the sentinel just assigned.
                DateTime lastreboot = Convert.ToDateTime("2000-01-01");
                //handle bucketized values

                lastreboot = clsReport.GetLastRebootForDevice(row7["computerid"].ToString(), row7["dhelper_lastreboot"].ToString(), table_rawwmi50367);

                // Rows whose date is not after the sentinel get no day count and no online image.
                // As a result, the dead and switched-off filters at the end never drop them.
                if (lastreboot > Convert.ToDateTime("2000-01-01"))
                {
                    try
                    {
                        // Convert.ToInt32 rounds TotalDays to the nearest whole number: 2.6 days
                        // stores 3, and 2.4 days stores 2.
                        row7["ihelper_lastrebootdays"] = Convert.ToInt32((DateTime.Now - lastreboot).TotalDays);
                    }
                    catch
                    {

                    }

                    try
                    {
                        // The file name returned by GetImageForOnline is appended under
                        // /content/images/. The final filter looks for "dead" and "_off" in this
                        // path.
                        row7["simage_online"] = lsApplicationPath + "/content/images/" + lsso.GetImageForOnline(lastreboot, 10, Convert.ToInt32(days), false, "", "");
                    }
                    catch
                    {
                    }
                }

                // "good" survives only if GetVerdictForReboot throws. It matches none of the
                // switch cases below, so such rows get no colour.
                string lsVerdict = "good";
                try
                {
                    writeToLogFile("GetVerdictForReboot lastreboot: [lastreboot" + row7["dhelper_lastreboot"].ToString() + "]:[lastpingdate" + row7["dhelper_lastpingdate"].ToString() + "]:[rebootdays" + graceDaysForReboot.ToString() + "]:[hostdeaddays" + days + "]", ClueLogLevel._2_INFO);
                    // The dates are passed as strings along with the reboot grace days and
                    // host-dead days; DBNull columns arrive as empty strings.
                    lsVerdict = clsString.GetVerdictForReboot(
                        row7["dhelper_lastreboot"].ToString(),
                        row7["dhelper_lastpingdate"].ToString(),
                        row7["dhelper_patchdate"].ToString(),
                        graceDaysForReboot.ToString(),
                        days
                        );
                }
                catch
                {

                }

                row7["shelper_verdict"] = lsVerdict;

                // The numeric prefixes make ascending string sorts on shelper_verdict list "1bad",
                // then "2warning", then "4good". Any other value leaves shelper_color empty.
                switch (lsVerdict)
                {
                    case "4good":
                        row7["shelper_color"] = "#5aa1dd";
                        break;

                    case "2warning":
                        row7["shelper_color"] = "#ffcc00";
                        break;

                    case "1bad":
                        row7["shelper_color"] = "#f17b00";
                        break;
                };

            }

            //lets add the intune stuff
            foreach (string clientid in lsMultiClientId.Split(System.Convert.ToChar(";")))
            {
                string intunetenant = "";
                foreach (System.Data.DataRow row3 in loConn.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + clientid.Replace("'", "''") + "'", true).Select("sname='IntuneTenant'"))
                {
                    intunetenant = row3["svalue"].ToString();
                }

                if (intunetenant != "")
                {

                    var loGraph = new clsMSGraphAPI();
                    // The token cache lives in the client's graphcache folder under lsMapPath; the
                    // client id is inserted into the path as given.
                    loGraph.getAccessTokens(intunetenant, lsMapPath + "\\FentatiaData\\clients\\" + clientid + "\\graphcache", false);

                    writeToLogFileX("reportSoftwareGetDataTopInstalledInitIntune getting manageddevices table", ClueLogLevel._2_INFO);

                    var table_manageddevices = loGraph.getManagedDevices(false, false);
                    var table_userexperience = loGraph.getUserExperienceAnalyticsDeviceStartup(false);


                    // Adds a normalised yyyy-MM-ddTHH:mm:ss copy of lastSyncDateTime, left empty
                    // when parsing fails. This column is not carried into returnTable.
                    table_manageddevices.Columns.Add("shelper_lastsyncdatetime", typeof(string));
                    foreach (System.Data.DataRow lors in table_manageddevices.Rows)
                    {
                        lors["shelper_lastsyncdatetime"] = "";
                        try
                        {
                            lors["shelper_lastsyncdatetime"] = Convert.ToDateTime(lors["lastSyncDateTime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                        }
                        catch
                        {

                        }
                    }


                    writeToLogFileX("manageddeviced has " + table_manageddevices.Rows.Count.ToString(), ClueLogLevel._2_INFO);

                    // One try wraps the whole device loop. An exception outside the inner try
                    // blocks stops the remaining devices of this client and is only logged.
                    try
                    {
                        foreach (System.Data.DataRow lors in table_manageddevices.Rows)
                        {

                            // iOS and Android devices are skipped; every other device gets the
                            // image for Windows on x64.
                            if (lors["operatingSystem"].ToString() != "iOS" && lors["operatingSystem"].ToString() != "Android")
                            {

                                writeToLogFileX("manageddevice " + lors["id"].ToString() + ": " + lors["deviceName"].ToString(), ClueLogLevel._2_INFO);

                                System.Data.DataRow newrow = returnTable.NewRow();

                                newrow["computerid"] = lors["id"].ToString();
                                newrow["computertype"] = "intune";
                                newrow["shelper_name"] = lors["deviceName"].ToString();

                                writeToLogFileX("manageddevicx " + lors["id"].ToString() + ": " + newrow["shelper_name"].ToString(), ClueLogLevel._2_INFO);

                                try
                                {
                                    newrow["simage_os"] = clsString.GetImageForOS("Windows", "", "", "x64", "", table_os, lsApplicationPath);
                                }
                                catch
                                {

                                }

                                // Starts at the sentinel and keeps the latest parseable starttime
                                // among the device's startup records, matched on deviceid.
                                DateTime lastreboot = Convert.ToDateTime("2000-01-01");

                                foreach (System.Data.DataRow lors2 in table_userexperience.Select("deviceid='" + lors["id"].ToString() + "'"))
                                {
                                    writeToLogFileX("deviceid " + lors2["deviceid"].ToString() + ": " + lors2["starttime"].ToString(), ClueLogLevel._2_INFO);

                                    try
                                    {
                                        //17.08.2021 15:24:18,0 +03:00

                                        string day = lors2["starttime"].ToString().Split(System.Convert.ToChar("."))[0];
                                        // starttime is split on '.' into day, month and a
                                        // remainder. The remainder is cut at its first space to
                                        // leave the year, and the second space-separated token of
                                        // the whole string gives the time; these are rebuilt as
                                        // year-month-dayTtime.
                                        string month = lors2["starttime"].ToString().Split(System.Convert.ToChar("."))[1];
                                        string year = lors2["starttime"].ToString().Split(System.Convert.ToChar("."))[2];
                                        year = year.Substring(0, year.IndexOf(" ")).Trim();
                                        string time = lors2["starttime"].ToString().Split(System.Convert.ToChar(" "))[1];
                                        writeToLogFileX("xxxxx " + year + "-" + month + "-" + day + "T" + time, ClueLogLevel._2_INFO);

                                        DateTime lastreboot2 = Convert.ToDateTime(year + "-" + month + "-" + day + "T" + time);
                                        writeToLogFileX("deeex " + lastreboot2.ToString("yyyy-MM-ddTHH:mm:ss"), ClueLogLevel._2_INFO);
                                        // Records that fail to parse only log their message and
                                        // leave the maximum unchanged.
                                        if (lastreboot2 > lastreboot)
                                        {
                                            lastreboot = lastreboot2;
                                        }
                                    }
                                    catch (Exception ex2)
                                    {
                                        writeToLogFileX("error ex " + ex2.Message, ClueLogLevel._2_INFO);
                                    }
                                }

                                try
                                {
                                    newrow["simage_online"] = lsApplicationPath + "/content/images/" + lsso.GetImageForOnline(lastreboot, 10, Convert.ToInt32(days), false, "", "");
                                }
                                catch
                                {
                                }

                                // Round-tripping through the yyyy-MM-ddTHH:mm:ss string drops
                                // fractional seconds.
                                newrow["dhelper_lastreboot"] = Convert.ToDateTime(lastreboot.ToString("yyyy-MM-ddTHH:mm:ss"));

                                try
                                {
                                    newrow["ihelper_lastrebootdays"] = Convert.ToInt32((DateTime.Now - lastreboot).TotalDays);
                                }
                                catch
                                {

                                }

                                // Uses the same verdict and colour logic as native devices.
                                // dhelper_lastpingdate and dhelper_patchdate are never set for
                                // Intune rows, so both reach GetVerdictForReboot as empty strings.
                                string lsVerdict = "good";
                                try
                                {
                                    writeToLogFile("GetVerdictForReboot lastreboot: [lastreboot" + newrow["dhelper_lastreboot"].ToString() + "]:[lastpingdate" + newrow["dhelper_lastpingdate"].ToString() + "]:[rebootdays" + graceDaysForReboot.ToString() + "]:[hostdeaddays" + days + "]", ClueLogLevel._2_INFO);

                                    lsVerdict = clsString.GetVerdictForReboot(
                                        newrow["dhelper_lastreboot"].ToString(),
                                        newrow["dhelper_lastpingdate"].ToString(),
                                        newrow["dhelper_patchdate"].ToString(),
                                        graceDaysForReboot.ToString(),
                                        days
                                        );
                                }
                                catch
                                {

                                }

                                newrow["shelper_verdict"] = lsVerdict;

                                switch (lsVerdict)
                                {
                                    case "4good":
                                        newrow["shelper_color"] = "#5aa1dd";
                                        break;

                                    case "2warning":
                                        newrow["shelper_color"] = "#ffcc00";
                                        break;

                                    case "1bad":
                                        newrow["shelper_color"] = "#f17b00";
                                        break;
                                };

                                // Only devices with at least one parsed startup time join the
                                // report.
                                if (lastreboot > Convert.ToDateTime("2000-01-01"))
                                {
                                    returnTable.Rows.Add(newrow);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        writeToLogFileX("error: " + ex.Message, ClueLogLevel._2_INFO);
                    }
                }


            }

            writeToLogFileX("added intune", ClueLogLevel._2_INFO);

            //process false positive

            var returnTable2 = returnTable.Clone();

            //remove false positives from list
            foreach (System.Data.DataRow row3 in returnTable.Select("", "shelper_verdict ASC"))
            {
                // returnTable2 is a schema-only Clone. Rows are visited sorted by shelper_verdict
                // ascending, so kept rows are stored worst verdict first.
                bool lbLoadThisOne = true;

                // Rows whose image path contains "dead" are always dropped. With
                // hideswitchedoffmachines set, paths containing "_off" are dropped too. Rows with
                // no image are kept.
                if (row3["simage_online"].ToString().Contains("dead"))
                {
                    lbLoadThisOne = false;
                }

                if (lbOnlyReallyLastSeen && row3["simage_online"].ToString().Contains("_off"))
                {
                    lbLoadThisOne = false;
                }

                if (lbLoadThisOne)
                {
                    System.Data.DataRow row4 = returnTable2.NewRow();
                    // Copies values by column name into the cloned schema; a failed assignment
                    // leaves that column DBNull.
                    foreach (System.Data.DataColumn datacol in returnTable.Columns)
                    {
                        try
                        {
                            row4[datacol.ColumnName] = row3[datacol.ColumnName];
                        }
                        catch
                        {

                        }

                    }
                    returnTable2.Rows.Add(row4);
                }
            }

            // Closes the connection through the clsDB Connected property before returning.
            loConn.Connected = false;

            loConn = null;
            lsso = null;

            writeToLogFileX("returning: " + returnTable2.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            return returnTable2;

        }

        /// <summary>
        /// Renders a table produced by reportHardwareGetDataLastReboot. A liHeight above zero wraps
        /// it in a scrolling div of that pixel height. lsLanguage picks the header translations,
        /// and lsClientId and lsLanguage are embedded in each row's dialog handlers.
        /// </summary>
        public static string reportHardwareGetHTMLLastReboot(System.Data.DataTable loDataTable, int liHeight, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            var lsb = new StringBuilder();


            // Translations come from the second table of content/menu.xml under lsMapPath. If the
            // file is missing or unreadable, the empty table is passed to TranslateItem.
            var loLang = new System.Data.DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    var lods1 = new System.Data.DataSet();
                    lods1.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loLang = lods1.Tables[1].Copy();
                }
                catch
                {

                }
            }


            if (liHeight > 0)
            {
                lsb.AppendLine("<div style='height: " + liHeight.ToString() + "px; overflow-y: scroll;'>");
            }



            lsb.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");

            // The header uses the grey shade. Data rows alternate starting with white, because the
            // toggle runs before each rendered row.
            string lsColour = "#eeeeee";

            lsb.AppendLine("<tr style='background-color: " + lsColour + "; height: 36px;'>");
            // The eight header cells match the eight data cells: power-dialog icon, OS image,
            // name, user, last seen, last reboot, verdict swatch and info button.
            lsb.AppendLine("<td style='width: 36px;' class='mobilehide'></td>");
            lsb.AppendLine("<td style='width: 36px;' class='mobilehide'></td>");
            lsb.AppendLine("<td style='width: 24%;'>" + clsString.TranslateItem("lblTitleDeviceName", "global", lsLanguage, ref loLang) + "</td>");
            lsb.AppendLine("<td style='width: 24%;'>" + clsString.TranslateItem("username", "global", lsLanguage, ref loLang) + "</td>");
            lsb.AppendLine("<td style='width: 24%;'>" + clsString.TranslateItem("lastseen", "global", lsLanguage, ref loLang) + "</td>");
            lsb.AppendLine("<td style='width: 24%;'>" + clsString.TranslateItem("lastreboot", "global", lsLanguage, ref loLang) + "</td>");
            lsb.AppendLine("<td style='width: 36px;' class='mobilehide'></td>");
            lsb.AppendLine("<td style='width: 36px;' class='mobilehide'></td>");
            lsb.AppendLine("</tr>");



            // Sorted by verdict ascending (bad first), then by most days since reboot within a
            // verdict.
            foreach (System.Data.DataRow row in loDataTable.Select("","shelper_verdict ASC, ihelper_lastrebootdays desc"))
            {
                try
                {
                    string lsReturnDateTime = "";
                    //get the image 
                    try
                    {
                        // A DBNull reboot date makes Convert.ToDateTime throw, leaving
                        // lsReturnDateTime empty. Such rows are not rendered, so the alternating
                        // colour advances only for shown rows.
                        lsReturnDateTime = Convert.ToDateTime(row["dhelper_lastreboot"]).ToString("dd.MM.yyyy HH:mm:ss") + " (" + row["ihelper_lastrebootdays"].ToString() + " days ago)";
                    }
                    catch
                    {

                    }

                    if (lsReturnDateTime != "")
                    {
                        //switch the colour per row
                        if (lsColour == "#eeeeee")
                        {
                            lsColour = "#ffffff";
                        }
                        else
                        {
                            lsColour = "#eeeeee";
                        }
                        lsb.AppendLine("<tr style='background-color: " + lsColour + "; height: 36px;'>");

                        lsb.AppendLine("<td style='width: 36px; min-width: 36px;'  class='mobilehide'>");
                        // The power dialog receives a JSON object of client id, computer id and
                        // language. Each value goes through dialogArgumentValue because it sits
                        // inside JSON, inside a JS string, inside a single-quoted attribute. "~"
                        // in the image path becomes "/fragments2/".
                        lsb.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + dialogArgumentValue(lsClientId) + "\\\",\\\"computerid\\\":\\\"" + dialogArgumentValue(row["computerid"].ToString()) + "\\\",\\\"language\\\":\\\"" + dialogArgumentValue(lsLanguage) + "\\\"}\",\"stagingPowerDialog\",false)' class='divButton'><img src='" + row["simage_online"].ToString().Replace("~", "/fragments2/") + "' style='width: 22px; height: 22px;'></div>");
                        lsb.AppendLine("</td>");

                        lsb.AppendLine("<td style='width: 36px;'>");
                        // simage_os is written as stored, while name and user below are
                        // HTML-encoded.
                        lsb.AppendLine(row["simage_os"].ToString());
                        lsb.AppendLine("</td>");
                        lsb.AppendLine("<td style='width: 24%;'>" + HttpUtility.HtmlEncode(row["shelper_name"].ToString()) + "</td>");
                        lsb.AppendLine("<td style='width: 24%;'>" + HttpUtility.HtmlEncode(row["shelper_primaryuser"].ToString()) + "</td>");
                        
                        string lsReturnTime=""; 
                        try
                        {
                            // A DBNull last ping leaves this cell empty; this is always the case
                            // for Intune rows.
                            lsReturnTime = Convert.ToDateTime(row["dhelper_lastpingdate"]).ToString("dd.MM.yyyy HH:mm:ss");
                        }
                        catch
                        {

                        }
                        
                        lsb.AppendLine("<td style='width: 24%;'>" + lsReturnTime + "</td>");
                        lsb.AppendLine("<td style='width: 24%;'>" + lsReturnDateTime + "</td>");

                        // The swatch takes shelper_color as its background and shows the verdict
                        // text as a tooltip.
                        lsb.AppendLine("<td style='width: 36px;'><div style='width: 22px; height: 22px; background: " + row["shelper_color"].ToString() + "; float: left;' title='" + row["shelper_verdict"].ToString() + "' >&nbsp;</div></td>");

                        lsb.AppendLine("<td style='width: 36px;'>");
                        // Same argument encoding as the power dialog, plus a sourcetype of
                        // deliveries.
                        lsb.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + dialogArgumentValue(lsClientId) + "\\\",\\\"computerid\\\":\\\"" + dialogArgumentValue(row["computerid"].ToString()) + "\\\",\\\"sourcetype\\\":\\\"deliveries\\\",\\\"language\\\":\\\"" + dialogArgumentValue(lsLanguage) + "\\\"}\",\"stagingInfoDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                        lsb.AppendLine("</td>");


                        lsb.AppendLine("</tr>");
                    }
                }
                catch (Exception ex)
                {
                    // An exception for one row is logged, the row is skipped, and rendering
                    // continues.
                    writeToLogFile("2error " + ex.Message, ClueLogLevel._2_INFO);
                }
            }

            lsb.AppendLine("</table>");

            if (liHeight > 0)
            {
                lsb.AppendLine("</div>");
            }

            return lsb.ToString();
        }

        // value inside a JSON string, inside a double-quoted JS string, inside a single-quoted HTML attribute
        private static string dialogArgumentValue(string value)
        {
            // Encodes the innermost layer first. The first JavaScriptStringEncode escapes the
            // value for the JSON string; the second escapes those backslashes and quotes again for
            // the enclosing double-quoted JS string. HtmlAttributeEncode then escapes characters
            // for the single-quoted attribute, and null becomes an empty string.
            return HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(value ?? "")));
        }


    }
}
