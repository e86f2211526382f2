/*
 * Lists the computers that have one known software product installed, refreshes that list from
 * clsMSGraphAPI results and renders it as a filterable HTML grid.
 * inventoryRefreshDevicesForKnownSoftware rewrites the software and managed relation rows for the
 * product's releases, but only when the guideline's shopdeployment setting is "intune".
 * inventoryGetDevicesForKnownSoftwareData reads those relation tables, merges them into one row
 * per computer name, stores device counts in the meta tables and returns the merged DataTable.
 * inventoryGetDevicesForKnownSoftwareHTML takes that table, relies on columns such as
 * releasenamecalculated, online and status, and emits the filter bar and grid markup. Each
 * database method opens its own clsDB connection from the connection string it is given.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using WelraNex;
using System.Linq;
using elements;
namespace elements
{
    public partial class clsWebElements
    {


        /// <summary>
        /// Builds the dialog markup from a table shaped like the one
        /// inventoryGetDevicesForKnownSoftwareData returns. The input must have the columns
        /// releaseid, releasename, releasenamecalculated, computername, lastloggedinuser, online,
        /// status, installdate and lastpingdate, or the row indexers throw. An empty table still
        /// yields the filter bar and a grid with only the header row.
        /// </summary>
        public static string inventoryGetDevicesForKnownSoftwareHTML(DataTable loDataTable)
        {
            string lsSql = "start inventoryGetDevicesForKnownSoftwareHTML ";
            writeToLogFile(lsSql + loDataTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            System.Text.StringBuilder loStringBuilder = new System.Text.StringBuilder();

            // The first table is the filter bar: a free-text box and three dropdowns, each calling
            // gridSearch with dialogsearchlisttag, which is the class of the hidden per-row div
            // written further down.
            loStringBuilder.AppendLine("<table style='width: 100%;'>");
            loStringBuilder.AppendLine("<tr>");
            loStringBuilder.AppendLine("<td><input id='dialogsearchsearch' onkeyup='gridSearch(`dialogsearchlisttag`)' style='width: 100%' /></td>");
            loStringBuilder.AppendLine("<td style='width: 150px'><select id='dialogsearchreleasename' class='cluesel' onchange='gridSearch(`dialogsearchlisttag`)' style='width: 100%;'>");
            loStringBuilder.AppendLine("<option value='all'>(all)</option>");
            // Holds the release name of the previous row, so only the first row of each run of
            // equal names adds an option.
            string lsReleaseName = "";

            // Sorting by releasenamecalculated descending lists releases from the highest
            // calculated version down and puts rows of one release next to each other. Example:
            // release names 2.1, 2.1, 1.0 give the options "2.1 (2)" and "1.0 (1)".
            foreach (System.Data.DataRow loRow in loDataTable.Select("","releasenamecalculated desc"))
            {


                // The option value is the releaseid of the first row in the run. The count in
                // brackets is the number of rows whose releasenamecalculated equals this row's,
                // found by a second Select over the whole table.
                if (lsReleaseName != loRow["releasename"].ToString())
                    loStringBuilder.AppendLine("<option value='" + System.Net.WebUtility.HtmlEncode(loRow["releaseid"].ToString()) + "'>" + System.Net.WebUtility.HtmlEncode(loRow["releasename"].ToString()) + " (" + loDataTable.Select("releasenamecalculated='" + loRow["releasenamecalculated"].ToString() + "'").Length.ToString() + ")</option>");
                lsReleaseName = loRow["releasename"].ToString();
            }


            loStringBuilder.AppendLine("</select></td>");
            // The status and online option values are the same words the hidden row data uses
            // further down, with successful and alive preselected.
            loStringBuilder.AppendLine("<td style='width: 120px'><select id='dialogsearchstatus' class='cluesel' onchange='gridSearch(`dialogsearchlisttag`)' class='cluesel' style='width: 100%;'>");
            loStringBuilder.AppendLine("<option value='all'>all</option>");
            loStringBuilder.AppendLine("<option value='successful' selected>sucessful</option>");
            loStringBuilder.AppendLine("<option value='failed'>failed</option>");
            loStringBuilder.AppendLine("<option value='not applicable'>not applicable</option>");
            loStringBuilder.AppendLine("</select></td>");
            loStringBuilder.AppendLine("<td style='width: 120px'><select id='dialogsearchonline' class='cluesel' onchange='gridSearch(`dialogsearchlisttag`)' class='cluesel' style='width: 100%;'>");
            loStringBuilder.AppendLine("<option value='all'>all</option>");
            loStringBuilder.AppendLine("<option value='alive' selected>alive</option>");
            loStringBuilder.AppendLine("<option value='dead'>dead</option>");
            loStringBuilder.AppendLine("</select></td>");
            loStringBuilder.AppendLine("</tr>");
            loStringBuilder.AppendLine("</table>");
            loStringBuilder.AppendLine("<div style='width: 100%'>");
            loStringBuilder.AppendLine("<table style = 'width: 100%;' class='gridsearchtable'>");

            // The header has seven columns; the first, narrow one holds the online icon.
            loStringBuilder.AppendLine("<tr style='height: 36px;'><th style='width: 32px;'></th><th>Name</th><th>User</th><th>Release</th><th style='width: 100px;'>Status</th><th style='width: 100px;'>Installdate</th><th style='width: 130px;'>LastOnline</th></tr>");
            clsString loString = new clsString();
            int liCount = 0;
            // Grid rows are ordered by the online column descending and then by computer name,
            // independently of the release sort above.
            foreach (System.Data.DataRow loRow in loDataTable.Select("", "online desc, computername asc"))
            {
                liCount++;
                // Fallback for an empty or unparsable lastpingdate; such a row then shows the days
                // elapsed since 2000-01-01.
                DateTime ldDate = Convert.ToDateTime("2000-01-01");
                try { ldDate = Convert.ToDateTime(loRow["lastpingdate"].ToString()); } catch { }

                string lsDateOnlineHuman = "";
                // Convert.ToInt32 rounds the fractional day count to the nearest whole number, so
                // a ping 3.6 days ago shows "4 days" and one 3.4 days ago shows "3 days".
                try { lsDateOnlineHuman = Convert.ToInt32((DateTime.Now - ldDate).TotalDays).ToString() + " days"; } catch { }


                string lsIstallDate = "";
                // installdate arrives from the data method as yyyy-MM-ddTHH:mm:ss and is shown as
                // day.month.year; an empty or unparsable value leaves the cell blank.
                try { lsIstallDate = Convert.ToDateTime(loRow["installdate"].ToString()).ToString("dd.MM.yyyy"); } catch { }

                loStringBuilder.AppendLine("<tr style='height: 36px;'>");

                // The online column holds an image file name, which is used as the icon file under
                // /fragments2/content/images/.
                loStringBuilder.AppendLine("<td style='width: 36px;'><img src='/fragments2/content/images/" + System.Net.WebUtility.HtmlEncode(loRow["online"].ToString()) + "' style='width: 22px; height: 22px;' /></td>");

                // Classifies the row for the online filter: any online value containing "dead",
                // such as power_dead.svg, counts as dead, everything else as alive. The trailing
                // space separates the word from what follows in the hidden data string.
                string lsOnline = "alive ";
                if (loRow["online"].ToString().Contains("dead")) { lsOnline = "dead "; }

                // Status defaults to successful, which is where the "confirmed" status given to
                // software-inventory rows ends up. A status containing "not applicable" wins over
                // one containing "failed" because it is checked last.
                string lsStatus = "successful ";
                if (loRow["status"].ToString().ToLower().Contains("failed"))
                    lsStatus = "failed ";

                if (loRow["status"].ToString().ToLower().Contains("not applicable"))
                    lsStatus = "not applicable ";


                // For display the user is lowercased and backslashes become forward slashes.
                string lsLoggedInUser = "";
                lsLoggedInUser = loRow["lastloggedinuser"].ToString().ToLower();
                lsLoggedInUser = lsLoggedInUser.Replace("\\", "/");

                // The hidden div carries the row's filter data as a single-quoted object whose
                // keys are the ids of the four filter controls. Each dropdown value begins with
                // "all " so the all option's value is present in every row. The search text is the
                // computer name plus the logged-in user passed through RemoveUglyJsonCharacters
                // and HTML encoding. The visible cell text is the computer name.
                loStringBuilder.AppendLine("<td style='min-width: 140px;'><div style='display: none;' class='dialogsearchlisttag' hidden>{ 'dialogsearchsearch': '" + System.Net.WebUtility.HtmlEncode(loRow["computername"].ToString()) + " " + System.Net.WebUtility.HtmlEncode(clsString.RemoveUglyJsonCharacters(loRow["lastloggedinuser"].ToString())) + "', 'dialogsearchreleasename': 'all " + System.Net.WebUtility.HtmlEncode(loRow["releaseid"].ToString()) + "', 'dialogsearchonline': 'all " + lsOnline + "', 'dialogsearchstatus': 'all " + lsStatus + "'}</div>" + System.Net.WebUtility.HtmlEncode(loRow["computername"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td style='max-width: 140px; overflow: hidden;'>" + System.Net.WebUtility.HtmlEncode(lsLoggedInUser) + "</td>");
                loStringBuilder.AppendLine("<td style='text-align: right;'>" + System.Net.WebUtility.HtmlEncode(loRow["releasename"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loRow["status"].ToString().ToLower()) + "</td>");
                // Install date and online age are inserted without HTML encoding; both are built
                // here only from a formatted date or a number.
                loStringBuilder.AppendLine("<td style='text-align: right;'>" + lsIstallDate + "</td>");
                loStringBuilder.AppendLine("<td style='text-align: right;'>" + lsDateOnlineHuman + "</td>");
                loStringBuilder.AppendLine("</tr>");
            }
            loStringBuilder.AppendLine("</table>");
            loStringBuilder.AppendLine("</div>");


            writeToLogFile("start inventoryGetDevicesForKnownSoftwareHTML returning", ClueLogLevel._2_INFO);
            return loStringBuilder.ToString();
        }

        /// <summary>
        /// Collects every computer linked to the known software lsKnownSoftwareId through both the
        /// software-inventory relations and the managed-app relations. It reduces them to one row
        /// per computer name and, as a side effect, replaces the device counts in
        /// inv_knownsoftwaremeta and inv_knownsoftwarereleasemeta.
        /// </summary>
        public static DataTable inventoryGetDevicesForKnownSoftwareData(string lsClientId, string lsKnownSoftwareId, string lsConnectionString, string lsLanguage)
        {
            writeToLogFile("inventoryGetDevicesForKnownSoftwareData: clientid " + lsClientId, ClueLogLevel._2_INFO);
            writeToLogFile("inventoryGetDevicesForKnownSoftwareData: knownsoftwareid " + lsKnownSoftwareId, ClueLogLevel._2_INFO);

            // Setting Connected to true opens the connection; it is set back to false just before
            // the return.
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.Connected = true;

            // Days without a ping after which a host counts as dead: 90 unless the client has a
            // hostdeaddays setting, and with several matching rows the last one read wins.
            string lsHostDeadDays = "90";
            foreach (DataRow loRow in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + EscapeSqlLiteral(lsClientId) + "' AND [sName]='hostdeaddays'", true).Rows)
            {
                lsHostDeadDays = loRow["sValue"].ToString();
            }

            // Working table of string columns; online and releasenamecalculated stay empty until
            // both sources have been merged.
            DataTable loDataTable = new DataTable();

            loDataTable.Columns.Add("computerid", typeof(string));
            loDataTable.Columns.Add("computername", typeof(string));
            loDataTable.Columns.Add("lastloggedinuser", typeof(string));
            loDataTable.Columns.Add("releaseid", typeof(string));
            loDataTable.Columns.Add("releasename", typeof(string));
            loDataTable.Columns.Add("releasenamecalculated", typeof(string));
            loDataTable.Columns.Add("installdate", typeof(string));
            loDataTable.Columns.Add("lastpingdate", typeof(string));
            loDataTable.Columns.Add("online", typeof(string));
            loDataTable.Columns.Add("status", typeof(string));
            loDataTable.Columns.Add("statusdetail", typeof(string));

            string lsSql;

            // First source, software-inventory hits: known software, its releases, their release
            // relations, raw software rows matching hash and guideline, the raw-to-computer
            // relations and finally the computers, limited to this known software id.
            lsSql = "select * ";
            lsSql = lsSql + "from inv_knownsoftware ";
            lsSql = lsSql + "join inv_KnownSoftwareRelease on inv_KnownSoftwareRelease.KnownSoftwareId=inv_KnownSoftware.id ";
            lsSql = lsSql + "join inv_knownsoftwarereleaserelation on inv_knownsoftwarereleaserelation.knownsoftwarereleaseid=inv_KnownSoftwareRelease.id ";
            lsSql = lsSql + "join inv_softwareraw on inv_softwareraw.hashmd5=inv_knownsoftwarereleaserelation.relationhashmd5 and inv_softwareraw.guidelineid=inv_knownsoftware.guidelineid  ";
            lsSql = lsSql + "join inv_softwarerawrelation on inv_softwarerawrelation.softwarerawid=inv_softwareraw.id ";
            lsSql = lsSql + "join trc_Computer on trc_computer.id=inv_softwarerawrelation.computerid ";
            lsSql = lsSql + "where inv_knownsoftware.id='" + EscapeSqlLiteral(lsKnownSoftwareId) + "'";

            writeToLogFile("showKnownSoftwareInfoDialog x " + lsSql, ClueLogLevel._2_INFO);
            // The braces after this line only scope a block. Each joined row of the first query
            // becomes one working row, so a computer reached through several raw entries appears
            // several times here.
            DataTable loDataTableX = loDB.GetDataTable(lsSql, true);
            {
                writeToLogFile("showKnownSoftwareInfoDialog x " + loDataTableX.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                foreach (DataRow loRow in loDataTableX.Rows)
                {

                    DataRow loNewRow = loDataTable.NewRow();

                    loNewRow["releaseid"] = loRow["knownsoftwarereleaseid"].ToString();
                    loNewRow["computerid"] = loRow["computerid"].ToString();
                    loNewRow["computername"] = loRow["name"].ToString();
                    loNewRow["lastloggedinuser"] = loRow["lastloggedinuser"].ToString();
                    loNewRow["releasename"] = loRow["releasename"].ToString();
                    // Software-inventory rows have no status of their own and are marked
                    // confirmed, which the HTML grid shows as successful and the meta counts
                    // include.
                    loNewRow["status"] = "confirmed";

                    // Dates are normalized to yyyy-MM-ddTHH:mm:ss; a null, empty or unparsable
                    // value leaves an empty string instead of throwing.
                    string lsLastPingDate = "";
                    try
                    {
                        DateTime ldDate;
                        ldDate = Convert.ToDateTime(loRow["lastpingdate"].ToString());
                        lsLastPingDate = ldDate.ToString("yyyy-MM-ddTHH:mm:ss");
                    }
                    catch { }

                    string lsInstallDate = "";
                    try
                    {
                        DateTime ldDate;
                        ldDate = Convert.ToDateTime(loRow["installdate"].ToString());
                        lsInstallDate = ldDate.ToString("yyyy-MM-ddTHH:mm:ss");
                    }
                    catch { }

                    loNewRow["installdate"] = lsInstallDate;
                    loNewRow["lastpingdate"] = lsLastPingDate;


                    loDataTable.Rows.Add(loNewRow);
                }

                // Second source: the same chain through inv_managedraw and inv_ManagedRawRelation,
                // whose relation rows carry a status. loDataTableX is reused to hold this result.
                lsSql = "select * ";
                lsSql = lsSql + "from inv_knownsoftware ";
                lsSql = lsSql + "join inv_KnownSoftwareRelease on inv_KnownSoftwareRelease.KnownSoftwareId=inv_KnownSoftware.id ";
                lsSql = lsSql + "join inv_knownsoftwarereleaserelation on inv_knownsoftwarereleaserelation.knownsoftwarereleaseid=inv_KnownSoftwareRelease.id ";
                lsSql = lsSql + "join inv_managedraw on inv_managedraw.hashmd5=inv_knownsoftwarereleaserelation.relationhashmd5 and inv_managedraw.guidelineid=inv_knownsoftware.guidelineid ";
                lsSql = lsSql + "join inv_ManagedRawRelation on inv_ManagedRawRelation.managedrawid=inv_managedraw.id ";
                lsSql = lsSql + "join trc_Computer on trc_computer.id=inv_ManagedRawRelation.computerid ";
                lsSql = lsSql + "where inv_knownsoftware.id='" + EscapeSqlLiteral(lsKnownSoftwareId) + "' ";

                writeToLogFile("showKnownSoftwareInfoDialog y " + lsSql, ClueLogLevel._2_INFO);
                loDataTableX = loDB.GetDataTable(lsSql, true);
            }
            writeToLogFile("showKnownSoftwareInfoDialog y " + loDataTableX.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            foreach (DataRow loRow in loDataTableX.Rows)
            {

                // Merges by computerid: a computer missing from the software rows is added with
                // the managed status, otherwise every existing row for it takes the managed
                // values.
                DataRow[] loRows = loDataTable.Select("computerid='" + loRow["computerid"].ToString() + "'");
                if (loRows.Length == 0)
                {
                    DataRow loNewRow = loDataTable.NewRow();

                    loNewRow["releaseid"] = loRow["knownsoftwarereleaseid"].ToString();
                    loNewRow["computerid"] = loRow["computerid"].ToString();
                    loNewRow["computername"] = loRow["name"].ToString();
                    loNewRow["lastloggedinuser"] = loRow["lastloggedinuser"].ToString();
                    loNewRow["releasename"] = loRow["releasename"].ToString();
                    loNewRow["status"] = loRow["status"].ToString();


                    string lsLastPingDate = "";
                    try
                    {
                        DateTime ldDate;
                        ldDate = Convert.ToDateTime(loRow["lastpingdate"].ToString());
                        lsLastPingDate = ldDate.ToString("yyyy-MM-ddTHH:mm:ss");
                    }
                    catch { }

                    string lsInstallDate = "";
                    try
                    {
                        DateTime ldDate;
                        ldDate = Convert.ToDateTime(loRow["installdate"].ToString());
                        lsInstallDate = ldDate.ToString("yyyy-MM-ddTHH:mm:ss");
                    }
                    catch { }

                    loNewRow["installdate"] = lsInstallDate;
                    loNewRow["lastpingdate"] = lsLastPingDate;

                    loDataTable.Rows.Add(loNewRow);
                }
                else
                {
                    // For existing rows the install date is replaced only when the managed row has
                    // a parsable one, while status is overwritten in every case. Example: a
                    // confirmed row whose managed match says failed and has no install date keeps
                    // its date and becomes failed.
                    foreach (DataRow loRow1 in loRows)
                    {
                        string lsInstallDate = "";
                        try
                        {
                            DateTime ldDate;
                            ldDate = Convert.ToDateTime(loRow["installdate"].ToString());
                            lsInstallDate = ldDate.ToString("yyyy-MM-ddTHH:mm:ss");
                        }
                        catch { }

                        if (lsInstallDate != "")
                        {
                            loRow1["installdate"] = lsInstallDate;
                        }

                        loRow1["status"] = loRow["status"].ToString();
                    }
                }
            }

            // Fills the derived columns on every row. GetImageForOnline receives the last ping
            // date, the value 10 and the dead-days threshold; its result is the icon name that the
            // counts below compare with power_dead.svg.
            clsString loString = new clsString();
            foreach (DataRow loRow in loDataTable.Rows)
            {
                try
                {

                    // Same 2000-01-01 fallback as in the HTML method when lastpingdate is empty or
                    // unparsable.
                    DateTime ldDate = Convert.ToDateTime("2000-01-01");
                    try { ldDate = Convert.ToDateTime(loRow["lastpingdate"].ToString()); } catch { }
                    // If hostdeaddays is not a whole number, Convert.ToInt32 throws, the catch
                    // swallows it and online stays null for this row.
                    loRow["online"] = loString.GetImageForOnline(ldDate, 10, Convert.ToInt32(lsHostDeadDays), false, "", "", null, null, null);
                }
                catch { }
                // Outside the try, so releasenamecalculated is set even when the online step
                // failed; it drives the ordering and the per-release counts of the release
                // dropdown.
                loRow["releasenamecalculated"] = clsString.GetCalculatedVersionZeroed(loRow["releasename"].ToString());
            }
            loString = null;


            writeToLogFile("inventory bla bla", ClueLogLevel._2_INFO);


            // Clone copies only the schema, giving an empty table with the same columns for the
            // deduplicated result.
            DataTable loDataTableX1 = new DataTable();
            loDataTableX1 = loDataTable.Clone();

            string lsPrevName = "";
            try
            {
                // Keeps one row per computer name: after sorting by name ascending and user
                // descending, a row is copied only when its name differs from the previous row's.
                // Example: PC1 with users "b" and "a" keeps only the "b" row, so its release and
                // status come from that row.
                foreach (DataRow loRow in loDataTable.Select("", "computername asc, lastloggedinuser desc"))
                {
                    if (lsPrevName != loRow["computername"].ToString())
                    {
                        DataRow loRow1 = loDataTableX1.NewRow();
                        foreach (DataColumn loCol in loDataTableX1.Columns)
                        {
                            // Values are copied column by column because a DataRow belongs to one
                            // table and Rows.Add rejects a row from another table.
                            loRow1[loCol.ColumnName] = loRow[loCol.ColumnName];
                        }
                        loDataTableX1.Rows.Add(loRow1);
                    }
                    lsPrevName = loRow["computername"].ToString();
                    string lsTxt = loRow["lastloggedinuser"].ToString();
                    string lsTxt1 = loRow["lastpingdate"].ToString();
                }
            }
            catch (Exception e)
            {
                // An exception ends the copy loop early; the rows copied so far are still used for
                // the counts and returned.
                writeToLogFile("in error " + e.Message, ClueLogLevel._2_INFO);
            }


            writeToLogFile("clonetable has " + loDataTableX1.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            // Product-level counts are replaced by delete then insert, leaving one row per count
            // name for this known software after a run without errors.
            loDB.ExecuteCommand("delete from inv_knownsoftwaremeta where knownsoftwareid='" + EscapeSqlLiteral(lsKnownSoftwareId) + "' and name='totaldevicesavailable'");
            loDB.ExecuteCommand("delete from inv_knownsoftwaremeta where knownsoftwareid='" + EscapeSqlLiteral(lsKnownSoftwareId) + "' and name='totaldevicesdead'");
            // Available counts rows whose icon is not power_dead.svg and whose status is neither
            // failed nor not applicable; dead counts power_dead.svg rows under the same status
            // rule. Both read the deduplicated table, so a computer counts once.
            loDB.ExecuteCommand("insert into inv_knownsoftwaremeta ([id], [knownsoftwareid], [name], [value]) VALUES ('" + Guid.NewGuid().ToString() + "','" + EscapeSqlLiteral(lsKnownSoftwareId) + "','totaldevicesavailable','" + loDataTableX1.Select("online<>'power_dead.svg' and status<>'failed' and status<>'not applicable'").Length.ToString() + "')");
            loDB.ExecuteCommand("insert into inv_knownsoftwaremeta ([id], [knownsoftwareid], [name], [value]) VALUES ('" + Guid.NewGuid().ToString() + "','" + EscapeSqlLiteral(lsKnownSoftwareId) + "','totaldevicesdead','" + loDataTableX1.Select("online='power_dead.svg' and status<>'failed' and status<>'not applicable'").Length.ToString() + "')");

            try
            {
                writeToLogFile("updateing knownsoftwarereleasemeta select * from inv_knownsoftwarerelease where knownsoftwareid='" + lsKnownSoftwareId + "'", ClueLogLevel._2_INFO);
                // Repeats the two counts for each release of this known software, filtering the
                // deduplicated rows by releaseid. Because each computer keeps one row, it counts
                // toward at most one release.
                foreach (DataRow loRow in loDB.GetDataTable("select * from inv_knownsoftwarerelease where knownsoftwareid='" + EscapeSqlLiteral(lsKnownSoftwareId) + "'", true).Rows)
                {
                    loDB.ExecuteCommand("delete from inv_knownsoftwarereleasemeta where knownsoftwarereleaseid='" + EscapeSqlLiteral(loRow["id"].ToString()) + "' and name='totaldevicesavailable'");
                    loDB.ExecuteCommand("delete from inv_knownsoftwarereleasemeta where knownsoftwarereleaseid='" + EscapeSqlLiteral(loRow["id"].ToString()) + "' and name='totaldevicesdead'");

                    // The log line writes the same insert statement as the next line, but with the
                    // ids unescaped and its own new Guid.
                    writeToLogFile("insert into inv_knownsoftwarereleasemeta ([id], [knownsoftwarereleaseid], [name], [value]) VALUES ('" + Guid.NewGuid().ToString() + "','" + loRow["id"].ToString() + "','totaldevicesavailable','" + loDataTableX1.Select("releaseid='" + loRow["id"].ToString() + "' and online<>'power_dead.svg' and status<>'failed' and status<>'not applicable'").Length.ToString() + "')", ClueLogLevel._2_INFO);
                    loDB.ExecuteCommand("insert into inv_knownsoftwarereleasemeta ([id], [knownsoftwarereleaseid], [name], [value]) VALUES ('" + Guid.NewGuid().ToString() + "','" + EscapeSqlLiteral(loRow["id"].ToString()) + "','totaldevicesavailable','" + loDataTableX1.Select("releaseid='" + loRow["id"].ToString() + "' and online<>'power_dead.svg' and status<>'failed' and status<>'not applicable'").Length.ToString() + "')");
                    loDB.ExecuteCommand("insert into inv_knownsoftwarereleasemeta ([id], [knownsoftwarereleaseid], [name], [value]) VALUES ('" + Guid.NewGuid().ToString() + "','" + EscapeSqlLiteral(loRow["id"].ToString()) + "','totaldevicesdead','" + loDataTableX1.Select("releaseid='" + loRow["id"].ToString() + "' and online='power_dead.svg' and status<>'failed' and status<>'not applicable'").Length.ToString() + "')");
                }
            }
            catch (Exception e)
            {
                // A failure in any release's statements stops the remaining releases and is only
                // logged; the product-level counts written above remain.
                writeToLogFile("error ex " + e.Message, ClueLogLevel._2_INFO);
            }

            // Runs after every write; the returned DataTable lives in memory and needs no open
            // connection.
            loDB.Connected = false;
            loDB = null;

            return loDataTableX1;
        }

        /// <summary>
        /// Rewrites the stored device relations of one known software from clsMSGraphAPI results.
        /// No database row is changed unless the guideline's shopdeployment meta value is "intune";
        /// otherwise the method only reads and logs.
        /// </summary>
        public static void inventoryRefreshDevicesForKnownSoftware(string lsClientId, string lsknownSoftwareId, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.Connected = true;

            writeToLogFile("inventoryRefreshDevicesForKnownSoftware " + lsknownSoftwareId, ClueLogLevel._2_INFO);

            string lsTenantGuid = "";
            // The tenant id comes from the client's IntuneTenant setting; the name is matched in
            // memory by DataTable.Select, the last match wins and it stays empty when there is
            // none.
            foreach (DataRow loRow in loDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + EscapeSqlLiteral(lsClientId) + "'", true).Select("sname='IntuneTenant'"))
            {
                lsTenantGuid = loRow["svalue"].ToString();
            }


            string lsGuidelineId = "";
            // The guideline id is escaped once here and then concatenated as it is into every
            // later statement that uses it.
            foreach (DataRow loRow in loDB.GetDataTable("select * from inv_knownsoftware where id='" + EscapeSqlLiteral(lsknownSoftwareId) + "'", true).Rows)
            {
                lsGuidelineId = EscapeSqlLiteral(loRow["guidelineid"].ToString());
            }

            string lsShopDeployment = "";
            // shopdeployment decides below whether any refresh happens; without a row it stays
            // empty.
            foreach (DataRow loRow in loDB.GetDataTable("select * from obk_GuidelineMeta where GuidelineId='" + lsGuidelineId + "' and name='shopdeployment'", true).Rows)
            {
                lsShopDeployment = loRow["value"].ToString();
            }


            string lsSql = "";

            // One result row per release relation of this known software. Each subquery returns
            // the hash, rawid or id of a raw entry in this guideline carrying the relation's hash,
            // and yields null unless the relation type matches its table, so software relations
            // fill only the Software columns and managed ones only the Managed columns.
            lsSql = lsSql + "select *, inv_knownsoftwarerelease.id KnownSoftwareReleaseId, ";
            lsSql = lsSql + "(select top(1) [HashMD5] from inv_SoftwareRaw where inv_softwareraw.guidelineid='" + lsGuidelineId + "' and inv_SoftwareRaw.HashMD5=inv_KnownSoftwareReleaseRelation.RelationHashMD5 and inv_KnownSoftwareReleaseRelation.RelationType='software') [SoftwareHashMD5], ";
            lsSql = lsSql + "(select top(1) [rawid] from inv_SoftwareRaw where inv_softwareraw.guidelineid='" + lsGuidelineId + "' and inv_SoftwareRaw.HashMD5=inv_KnownSoftwareReleaseRelation.RelationHashMD5 and inv_KnownSoftwareReleaseRelation.RelationType='software') [SoftwareRawId], ";
            lsSql = lsSql + "(select top(1) [id] from inv_SoftwareRaw where inv_softwareraw.guidelineid='" + lsGuidelineId + "' and inv_SoftwareRaw.HashMD5=inv_KnownSoftwareReleaseRelation.RelationHashMD5 and inv_KnownSoftwareReleaseRelation.RelationType='software') [SoftwareId], ";
            lsSql = lsSql + "(select top(1) [HashMD5] from inv_ManagedRaw where inv_ManagedRaw.guidelineid='" + lsGuidelineId + "' and inv_ManagedRaw.HashMD5=inv_KnownSoftwareReleaseRelation.RelationHashMD5 and inv_KnownSoftwareReleaseRelation.RelationType='managed') [ManagedHashMD5], ";
            lsSql = lsSql + "(select top(1) [rawid] from inv_ManagedRaw where inv_ManagedRaw.guidelineid='" + lsGuidelineId + "' and inv_ManagedRaw.HashMD5=inv_KnownSoftwareReleaseRelation.RelationHashMD5 and inv_KnownSoftwareReleaseRelation.RelationType='managed') [ManagedRawId],  ";
            lsSql = lsSql + "(select top(1) [id] from inv_ManagedRaw where inv_ManagedRaw.guidelineid='" + lsGuidelineId + "' and inv_ManagedRaw.HashMD5=inv_KnownSoftwareReleaseRelation.RelationHashMD5 and inv_KnownSoftwareReleaseRelation.RelationType='managed') [ManagedId]  ";
            lsSql = lsSql + "from inv_KnownSoftwareReleaseRelation ";
            lsSql = lsSql + "join inv_KnownSoftwareRelease on inv_KnownSoftwareRelease.id=inv_KnownSoftwareReleaseRelation.KnownSoftwareReleaseId ";
            lsSql = lsSql + "where inv_KnownSoftwareRelease.KnownSoftwareId='" + EscapeSqlLiteral(lsknownSoftwareId) + "' ";

            writeToLogFile("inventoryRefreshDevicesForKnownSoftware " + lsSql, ClueLogLevel._2_INFO);
            DataTable loDataTable = loDB.GetDataTable(lsSql, true);
            {
                writeToLogFile("inventoryRefreshDevicesForKnownSoftware " + loDataTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                foreach (DataRow loRow in loDataTable.Rows)
                {
                    // Every column of every relation row is logged before the row is handled.
                    foreach (DataColumn loColumne in loRow.Table.Columns)
                    {
                        writeToLogFile("inventoryRefreshDevicesForKnownSoftware " + loColumne.ColumnName + "=" + loRow[loColumne.ColumnName].ToString(), ClueLogLevel._2_INFO);
                    }

                    if (loRow["relationtype"].ToString() == "managed")
                    {
                        // This break leaves the whole row loop, not just this row, so a non-intune
                        // deployment ends processing at the first managed relation.
                        if (lsShopDeployment != "intune")
                            break;

                        clsMSGraphAPI loGraph = new clsMSGraphAPI();
                        DataTable loAppsInstallStatus1 = new DataTable();
                        DataTable loApps = new DataTable();
                        DataTable loDetectedApps = new DataTable();

                        try
                        {
                            loGraph = new clsMSGraphAPI();
                            writeToLogFile("getting access token for " + lsTenantGuid, ClueLogLevel._2_INFO);
                            // Access tokens for the tenant are requested with a cache folder under
                            // lsMapPath\FentatiaData\clients\<client id>\graphcache.
                            loGraph.getAccessTokens(lsTenantGuid, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", false);
                            writeToLogFile("token is " + lsTenantGuid, ClueLogLevel._2_INFO);
                            DataTable loManagedApps = new DataTable();
                            // The managed devices table is passed by ref into the install-status
                            // call, which is keyed on the relation's managedrawid.
                            loManagedApps = loGraph.getManagedDevices(true, false);

                            writeToLogFile("loAppsInstallStatus is " + loAppsInstallStatus1.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                            loAppsInstallStatus1 = loGraph.getMobileAppsInstallStatusZ(loRow["managedrawid"].ToString(), ref loManagedApps, false, true);
                            writeToLogFile("loAppsInstallStatus is " + loAppsInstallStatus1.Rows.Count.ToString(), ClueLogLevel._2_INFO);

                            foreach (DataColumn loColumne in loAppsInstallStatus1.Columns)
                            {
                                foreach (DataRow loRow1 in loAppsInstallStatus1.Rows)
                                {
                                    writeToLogFile("row " + loColumne.ColumnName + "=" + loRow1[loColumne.ColumnName].ToString(), ClueLogLevel._2_INFO);
                                }
                            }


                            try
                            {
                                // Existing relations for this managed id are deleted before the
                                // inserts. If an insert throws, for example on an unparsable
                                // LastModifiedDateTime, the rows inserted so far stay, the rest
                                // are missing and the error is only logged.
                                loDB.ExecuteCommand("delete from inv_ManagedRawRelation where ManagedRawId='" + EscapeSqlLiteral(loRow["ManagedId"].ToString()) + "'");
                                foreach (DataRow loRow1 in loAppsInstallStatus1.Rows)
                                {
                                    writeToLogFile("INSERT INTO inv_ManagedRawRelation ([Id], [ManagedRawId], [ComputerId], [InstallDate], [Status], [StatusDetail]) VALUES ('" + Guid.NewGuid().ToString() + "','" + loRow["ManagedId"].ToString() + "','" + loRow1["deviceid"].ToString() + "','" + Convert.ToDateTime(loRow1["LastModifiedDateTime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss") + "','" + loRow1["AppInstallState_loc"].ToString() + "','" + loRow1["AppInstallStateDetails"].ToString() + "')", ClueLogLevel._2_INFO);
                                    // Each status row becomes one relation: deviceid as
                                    // ComputerId, LastModifiedDateTime in yyyy-MM-ddTHH:mm:ss as
                                    // InstallDate, AppInstallState_loc as Status and
                                    // AppInstallStateDetails as StatusDetail.
                                    loDB.ExecuteCommand("INSERT INTO inv_ManagedRawRelation ([Id], [ManagedRawId], [ComputerId], [InstallDate], [Status], [StatusDetail]) VALUES ('" + Guid.NewGuid().ToString() + "','" + EscapeSqlLiteral(loRow["ManagedId"].ToString()) + "','" + EscapeSqlLiteral(loRow1["deviceid"].ToString()) + "','" + Convert.ToDateTime(loRow1["LastModifiedDateTime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss") + "','" + EscapeSqlLiteral(loRow1["AppInstallState_loc"].ToString()) + "','" + EscapeSqlLiteral(loRow1["AppInstallStateDetails"].ToString()) + "')");
                                }
                            }
                            catch (Exception e)
                            {
                                writeToLogFile(e.Message, ClueLogLevel._2_INFO);
                            }
                        }
                        catch
                        { }
                        // Unconditional break: after the first managed relation, whether its
                        // refresh worked or not, no further relation rows are processed.
                        break;
                    }
                    else
                    {
                        writeToLogFile("relationtype is  " + loRow["relationtype"].ToString(), ClueLogLevel._2_INFO);
                        // Software relations are refreshed only under intune; any other
                        // combination of relation type and deployment is just logged and skipped.
                        if (loRow["relationtype"].ToString() == "software" && lsShopDeployment=="intune")
                        {
                            clsMSGraphAPI loGraph = new clsMSGraphAPI();
                            DataTable loDetectedApps = new DataTable();
                            DataTable loApps = new DataTable();
                            DataTable loAppsInstallStatus1 = new DataTable();
                            try
                            {
                                loGraph = new clsMSGraphAPI();
                                writeToLogFile("getting access token for " + lsTenantGuid, ClueLogLevel._2_INFO);
                                loGraph.getAccessTokens(lsTenantGuid, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", false);
                                writeToLogFile("token is " + lsTenantGuid, ClueLogLevel._2_INFO);
                                // The detected software list is fetched and scanned for the entry
                                // whose id equals SoftwareRawId; a match is only written to the
                                // log.
                                loDetectedApps = loGraph.getDetectedSoftware("", true);
                                writeToLogFile("inventoryRefreshDevicesForKnownSoftware detected software found " + loDetectedApps.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                                foreach (DataColumn loColumne1 in loDetectedApps.Columns)
                                {
                                    writeToLogFile("detected software found col " + loColumne1.ColumnName, ClueLogLevel._2_INFO);
                                }

                                writeToLogFile("inventoryRefreshDevicesForKnownSoftware looking for " + loRow["SoftwareRawId"].ToString(), ClueLogLevel._2_INFO);
                                foreach (DataRow loRow1 in loDetectedApps.Rows)
                                {
                                    if (loRow["SoftwareRawId"].ToString() == loRow1["id"].ToString())
                                    {
                                        writeToLogFile("inventoryRefreshDevicesForKnownSoftware found " + loRow1["id"].ToString(), ClueLogLevel._2_INFO);

                                    }
                                }

                                writeToLogFile("inventoryRefreshDevicesForKnownSoftware rawid is " + loRow["SoftwareRawId"].ToString(), ClueLogLevel._2_INFO);
                                writeToLogFile("inventoryRefreshDevicesForKnownSoftware rawid is " + loRow["SoftwareRawId"].ToString(), ClueLogLevel._2_INFO);


                                DataTable loComputers;
                                // The devices returned for SoftwareRawId become the new relation
                                // rows below.
                                loComputers = loGraph.getDevicesForDetectedSoftware(loRow["SoftwareRawId"].ToString(), false, true);
                                writeToLogFile("inventoryRefreshDevicesForKnownSoftware is " + loComputers.Rows.Count.ToString(), ClueLogLevel._2_INFO);

                                writeToLogFile("inventoryRefreshDevicesForKnownSoftware select * from inv_softwarerawrelation where (select top(1) [id] from inv_softwareraw where guidelineid='" + lsGuidelineId + "' and inv_softwareraw.id=inv_softwarerawrelation.SoftwareRawId and inv_softwareraw.hashmd5='" + loRow["SoftwareHashMD5"].ToString() + "') is not null", ClueLogLevel._2_INFO);
                                // Deletes every raw-software relation whose raw entry has this
                                // guideline and the relation's hash, so all raw entries sharing
                                // that hash lose their devices, not just the one named by
                                // SoftwareId.
                                loDB.ExecuteCommand("delete from inv_softwarerawrelation where (select top(1) [id] from inv_softwareraw where guidelineid='" + lsGuidelineId + "' and inv_softwareraw.id=inv_softwarerawrelation.SoftwareRawId and inv_softwareraw.hashmd5='" + EscapeSqlLiteral(loRow["SoftwareHashMD5"].ToString()) + "') is not null");
                                // Every insert points at the SoftwareId chosen by the top(1)
                                // subquery and takes the current local time as InstallDate,
                                // because this source supplies no install date.
                                foreach (DataRow loRow1 in loComputers.Rows)
                                {
                                    writeToLogFile("INSERT INTO inv_SoftwareRawRelation ([Id], [SoftwareRawId], [ComputerId], [InstallDate]) VALUES ('" + Guid.NewGuid().ToString() + "','" + loRow["softwareid"].ToString() + "','" + loRow1["id"].ToString() + "','" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')", ClueLogLevel._2_INFO);
                                    loDB.ExecuteCommand("INSERT INTO inv_SoftwareRawRelation ([Id], [SoftwareRawId], [ComputerId], [InstallDate]) VALUES ('" + Guid.NewGuid().ToString() + "','" + EscapeSqlLiteral(loRow["softwareid"].ToString()) + "','" + EscapeSqlLiteral(loRow1["id"].ToString()) + "','" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "')");
                                }
                                // The inv_refresh row for this raw id and guideline is replaced,
                                // recording the current time as the last refresh of this software.
                                loDB.ExecuteCommand("delete from inv_refresh where action='refreshsoftware' and object='" + EscapeSqlLiteral(loRow["SoftwareRawId"].ToString()) + "' and guidelineid='" + lsGuidelineId + "'");
                                loDB.ExecuteCommand("insert into inv_refresh ([id], [action], [object], [refreshdate], [guidelineid]) VALUES ('" + lsGuidelineId + "', 'refreshsoftware', '" + EscapeSqlLiteral(loRow["softwarerawid"].ToString()) + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "', '" + lsGuidelineId + "')");
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                // Runs after the loop, including when a break ended it early.
                loDB.Connected = false;
                loDB = null;
            }
        }
    }
}
