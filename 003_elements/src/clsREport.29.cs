/*
 * Builds report data for one client: a merged assignee list from four user tables, a per-computer
 * deployment state string, display text and image markup for those states, a computer id resolved
 * from a UUID or MAC addresses, and lists of Windows editions and OS packages. getSoftwareStateY
 * works only on DataTables the caller has already loaded, and returns state strings that
 * getSoftwareStateVisibleText and getSoftwareStateVisibleImage turn into a label and an img tag,
 * with the image method calling the text method for every title. The methods that take a clsDB set
 * Connected to true and switch the session to READ UNCOMMITTED before querying, then set READ
 * COMMITTED again before returning; GetTicketAssignees opens its own clsDB from a connection
 * string instead. Every string value placed inside a SQL literal is passed through QuoteSqlValue
 * first.
 */
using WelraNex;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;
using System.Web;

namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// Doubles each single quote so the value can sit inside a single-quoted T-SQL literal,
        /// e.g. O'Brien becomes O''Brien; a null value becomes an empty string, so the WHERE clause
        /// then compares against ''.
        /// </summary>
        private static string QuoteSqlValue(string lsValue)
        {
            return lsValue == null ? "" : lsValue.Replace("'", "''");
        }

        /// <summary>
        /// Returns rows with text, value and image columns, in this order: users related to the
        /// client, external users, logins, and AD relations. The value column is a three-letter
        /// prefix (asp, ext, ass, ads) followed by the id from the source table, which keeps ids
        /// from the four sources apart; for example, a UserId of 42 becomes "asp42".
        /// </summary>
        public DataTable GetTicketAssignees(string lsClientId, string lsConnectionString)
        {
            // The connection string is assigned before Connected is set to true, and every query
            // below runs on that open connection.
            var lcDB = new clsDB("");

            lcDB.ConnectionString = lsConnectionString;
            lcDB.Connected = true;
            var loTable = new DataTable();
            // All three columns are strings. The image column holds an app-relative path that
            // starts with "~".
            loTable.Columns.Add("text", typeof(string));
            loTable.Columns.Add("value", typeof(string));
            loTable.Columns.Add("image", typeof(string));

            //Users related to the client
            foreach (DataRow myRow in lcDB.GetDataTable("SELECT * FROM [aspnet_Users] JOIN [cus_ClientsRelation] ON [cus_ClientsRelation].[user_id]=[aspnet_Users].[userid] WHERE [cus_ClientsRelation].[client_id]='" + QuoteSqlValue(lsClientId) + "' ORDER BY [UserName] ASC", true).Rows)
            {
                var lcRow = loTable.NewRow();
                // Users related to the client come back sorted by UserName and are shown under
                // that name.
                lcRow["text"] = myRow["UserName"].ToString();
                lcRow["value"] = "asp" + myRow["UserId"].ToString();
                lcRow["image"] = "~/content/images/person_green.svg";

                loTable.Rows.Add(lcRow);
            }

            //External users
            foreach (DataRow myRow in lcDB.GetDataTable("select * from tic_ExternalUsers WHERE [ClientId]='" + QuoteSqlValue(lsClientId) + "'", true).Rows)
            {
                var lcRow = loTable.NewRow();
                // External users are shown by email address. This query has no ORDER BY, so their
                // order is whatever the database returns.
                lcRow["text"] = myRow["email"].ToString();
                lcRow["value"] = "ext" + myRow["ExternalUserId"].ToString();
                lcRow["image"] = "~/content/images/person_blue.svg";
                loTable.Rows.Add(lcRow);
            }

            //Logins
            foreach (DataRow myRow in lcDB.GetDataTable("select sLogin, login_id, sFriendlyName FROM pe_login WHERE [client_id]='" + QuoteSqlValue(lsClientId) + "' ORDER BY [sLogin] ASC", true).Rows)
            {
                // Logins with an empty sLogin never reach the duplicate check and are never added.
                // For the others, lsAddUser stays true unless a row with the same text already
                // exists.
                var lsAddUser = true;
                if (myRow["sLogin"].ToString() != "")

                {

                    //skip logins that are already listed
                    foreach (DataRow lcRowAD in loTable.Rows)
                    {
                        // The comparison lowercases both sides and checks every row added so far,
                        // including logins added earlier in this loop. So "Admin" is skipped when
                        // a user "admin" is already listed, and a login that repeats within
                        // pe_login is added only once.
                        if (lcRowAD["text"].ToString().ToLower() == myRow["sLogin"].ToString().ToLower())
                        {
                            lsAddUser = false;
                            break;
                        }
                    }

                    if (lsAddUser == true)
                    {
                        var lcRow = loTable.NewRow();
                        lcRow["text"] = myRow["sLogin"].ToString();
                        // The value uses the login_id column, not sLogin, so two logins whose
                        // names differ only in letter case still produce a single row.
                        lcRow["value"] = "ass" + myRow["login_id"].ToString();
                        lcRow["image"] = "~/content/images/person_blue.svg";
                        loTable.Rows.Add(lcRow);
                    }
                }
            }

            //AD users
            try
            {
                // AD relations are added without the duplicate check. If this query or the loop
                // throws, the empty catch swallows the error, keeps any AD rows already added, and
                // the earlier sections are still returned.
                foreach (DataRow myRow in lcDB.GetDataTable("select [user_id], sLogin from cus_ClientsRelationAD where client_id='" + QuoteSqlValue(lsClientId) + "' ORDER BY sLogin ASC", true).Rows)

                {
                    var lcRow = loTable.NewRow();
                    lcRow["text"] = myRow["sLogin"].ToString();
                    lcRow["value"] = "ads" + myRow["user_id"].ToString();
                    lcRow["image"] = "~/content/images/person_green.svg";
                    loTable.Rows.Add(lcRow);
                }
            }
            catch
            {
            }




            //finish up
            lcDB.Connected = false;
            // Connected is set to false before the table is returned, so the returned DataTable no
            // longer depends on the connection.
            lcDB = null;
            return loTable;
        }

        /// <summary>
        /// Maps a state produced by getSoftwareStateY to a short label. The final states in the
        /// first case group get an empty label, three in-progress states get installing, removing
        /// or waiting, and any other state comes back unchanged; for example, "waitingstaging"
        /// stays "waitingstaging".
        /// </summary>
        public String getSoftwareStateVisibleText(String lsMyState)
        {

            var lsResult = lsMyState;


            switch (lsMyState)
            {
                case "confirmed":
                case "installedsuccess":
                case "installedstaging":
                case "notinstallfailed":
                case "installedconfirmed":
                case "removedsuccess":
                case "installedrepairsuccess":
                    lsResult = "";
                    break;
                case "installedstarted":
                    lsResult = "installing";
                    break;
                case "removestarted":
                    lsResult = "removing";
                    break;
                case "installedassigned":
                    lsResult = "waiting";
                    break;
            }

            // This check runs after the switch, so it overrides it: "installedblocked" and any
            // other state containing "blocked" get an empty label.
            if (lsMyState.Contains("blocked"))
            {
                lsResult = "";
            }



            return lsResult;
        }

        /// <summary>
        /// Builds a 22px img tag whose title is the label from getSoftwareStateVisibleText. The
        /// checks run in order and each match replaces the earlier result: a spinner by default,
        /// then accept icons, then the failed icon, then the blocked icons. An empty state,
        /// "installedmanually", "installedcore" and "removedsuccess" match none of them and return
        /// an empty string.
        /// </summary>
        public string getSoftwareStateVisibleImage(String lsMyState)
        {

            var lsResult = "";

            // Any non-empty state outside this list starts with the spinner, e.g.
            // "installedassigned", "waitingstaging" or "installedstarted". A later check may
            // replace it.
            if (lsMyState != "" &&
                lsMyState != "installedmanually" &&
                lsMyState != "installedcore" &&
                lsMyState != "installedconfirmed" &&
                lsMyState != "removedsuccess" &&
                lsMyState != "installedsuccess" &&
                lsMyState != "installedrepairsuccess")
            {
                lsResult = "<img src='/fragments2/content/images/ajax-loader.gif' style='width: 22px; height: 22px;' title='" + getSoftwareStateVisibleText(lsMyState) + "' />";
            }



            // These are substring checks, and "confirmed" is tested first. So "installedconfirmed"
            // gets the blue icon, while "installedsuccess", "installedstaging" and
            // "installedrepairsuccess" get the gray one.
            if (lsMyState.Contains("confirmed") || lsMyState.Contains("installedsuccess") || lsMyState.Contains("installedstaging") || lsMyState.Contains("installedrepairsuccess"))
            {
                if (lsMyState.Contains("confirmed"))
                {
                    lsResult = "<img src='/fragments2/content/images/accept_blue.svg' style='width: 22px; height: 22px;' title='" + getSoftwareStateVisibleText(lsMyState) + "' />";
                }
                else
                {
                    lsResult = "<img src='/fragments2/content/images/accept_gray.svg' style='width: 22px; height: 22px;' title='" + getSoftwareStateVisibleText(lsMyState) + "' />";
                }
            }

            // Only the exact string "notinstallfailed" gets the failed icon. Other failure states,
            // such as "notremovedfailed" and "installedrepairfailed", keep the spinner set above.
            if (lsMyState == "notinstallfailed")
            {
                lsResult = "<img src='/fragments2/content/images/failed.svg' style='width: 22px; height: 22px;' title='" + getSoftwareStateVisibleText(lsMyState) + "' />";
            }

            // Checked last, so it overrides every earlier result. A blocked state whose text
            // contains "installed" gets the gray accept icon; any other blocked state gets the
            // error icon.
            if (lsMyState.Contains("blocked"))
            {
                if (lsMyState.Contains("installed"))
                {
                    lsResult = "<img src='/fragments2/content/images/accept_gray.svg' style='width: 22px; height: 22px;' title='" + getSoftwareStateVisibleText(lsMyState) + "' />";
                }
                else
                {
                    lsResult = "<img src='/fragments2/content/images/error2.svg' style='width: 22px; height: 22px;' title='" + getSoftwareStateVisibleText(lsMyState) + "' />";
                }
            }

            return lsResult;
        }

        /// <summary>
        /// Derives a state for one deployment on one computer from tables the caller loaded. The
        /// stages run in a fixed order and each can overwrite the state: assignment, core or
        /// staging, tasks, detection, registry, task-count block, empty uninstall key, and OS
        /// version. If nothing matches, the result is an empty string. An exception inside the try
        /// is logged and the state reached so far is kept; the two final stages still run
        /// afterwards.
        /// </summary>
        public String getSoftwareStateY(string lsDeployId, string lsComputerId, string lsIsCore, string lsUninstallKey, string lsActualOSVersion, string lsLastTracesSoftwareDate, DataTable loAssignmentTable, DataTable loStagingTable, DataTable loTaskTable, DataTable loRegistryTable, DataTable loDetectionTable)
        {

            String lsResult = "";
            String lsTaskType = "";
            String lsPackageType = "";
            // Starts as "none" rather than empty. The override near the end therefore fires only
            // when an assignment row was found and its uninstallkey column was empty.
            string lsUninstallKeyPath = "none";

            // These log calls read Rows and Columns of the assignment, staging, registry and task
            // tables outside the try, so those tables must not be null.
            ClueLog.log("getsoftwarestateX: " + lsDeployId + " assignmenttable: " + loAssignmentTable.Rows.Count.ToString() + " " + loStagingTable.Rows.Count.ToString() + " " + lsComputerId + " uninstallkey: " + lsUninstallKey, ClueLogLevel._2_INFO, "", "", false);
            ClueLog.log("registrytable has " + loRegistryTable.Columns.Count.ToString() + " columns and " + loRegistryTable.Rows.Count.ToString() + " rows", ClueLogLevel._2_INFO, "", "", false);
            ClueLog.log("assignmenttable has " + loAssignmentTable.Columns.Count.ToString() + " columns and " + loAssignmentTable.Rows.Count.ToString() + " rows", ClueLogLevel._2_INFO, "", "", false);
            ClueLog.log("tasktable has " + loTaskTable.Columns.Count.ToString() + " columns and " + loTaskTable.Rows.Count.ToString() + " rows", ClueLogLevel._2_INFO, "", "", false);

            try
            {
                // This fixed deploy id gives "installedmanually" and skips the assignment, staging
                // and task stages. The detection, registry and task-count stages below still run
                // and can change it.
                if (lsDeployId == "11111111-1111-1111-1111-111111111111")
                {
                    lsResult = "installedmanually";
                }

                else
                {
                    ClueLog.log("assignmenttable start", ClueLogLevel._2_INFO, "", "", false);
                    if (loAssignmentTable.Rows.Count > 0)
                    {
                        // If several assignment rows match, the last one sets the package type and
                        // uninstall key path. The ids are embedded in single quotes inside the
                        // DataTable filter expression.
                        foreach (DataRow lcRow in loAssignmentTable.Select("deployid='" + lsDeployId + "' and computerid='" + lsComputerId + "'"))
                        {
                            lsResult = "installedassigned";

                            lsPackageType = lcRow["packagetypeid"].ToString();
                            lsUninstallKeyPath = lcRow["uninstallkey"].ToString();
                        }
                    }

                    ClueLog.log("assignmenttable done", ClueLogLevel._2_INFO, "", "", false);


                    // A non-empty lsIsCore forces "installedcore" and replaces
                    // "installedassigned". Otherwise, a matching staging row alone also gives
                    // "installedcore", even when there is no assignment row.
                    if (lsIsCore != "")
                    {
                        lsResult = "installedcore";
                    }
                    else
                    {
                        ClueLog.log("looking if stagingtable has: " + lsDeployId, ClueLogLevel._2_INFO, "", "", false);

                        if (loStagingTable.Rows.Count > 0)
                        {
                            if (loStagingTable.Select("deployid='" + lsDeployId + "' and computerid='" + lsComputerId + "'").Length > 0)
                            {
                                ClueLog.log("found installedcore", ClueLogLevel._2_INFO, "", "", false);
                                lsResult = "installedcore";
                            };
                        }
                    }



                    // For assigned or core states, a matching staging row with a finisheddate
                    // gives "installedstaging"; a matching row without one gives "waitingstaging".
                    // Because "waitingstaging" does not start with "installed", the install and
                    // repair task checks below skip it.
                    if (lsResult == "installedassigned" || lsResult == "installedcore")
                    {
                        if (loStagingTable.Rows.Count > 0)
                        {
                            ClueLog.log("stagingtable start", ClueLogLevel._2_INFO, "", "", false);
                            DataRow[] loRows = loStagingTable.Select("deployid='" + lsDeployId + "' and computerid='" + lsComputerId + "'");
                            if (loRows.Length > 0)
                            {
                                string lsFinishedDate = "";
                                try
                                {
                                    lsFinishedDate = loRows[0]["finisheddate"].ToString();
                                }
                                catch
                                {
                                }
                                if (lsFinishedDate != "")
                                {
                                    lsResult = "installedstaging";
                                }
                                else
                                {
                                    lsResult = "waitingstaging";
                                }
                            };
                            ClueLog.log("stagingtable done", ClueLogLevel._2_INFO, "", "", false);
                        }
                    }

                    if (loTaskTable.Rows.Count > 0)
                    {
                        ClueLog.log("tasktable start", ClueLogLevel._2_INFO, "", "", false);
                        // The rows are sorted by CreatedDate descending, so loRows[0] is the
                        // newest task. If no task matches, loRows[0] throws in each try and the
                        // empty catch leaves every field as "", so no task type below matches.
                        DataRow[] loRows = loTaskTable.Select("deployid='" + lsDeployId + "' and computerid='" + lsComputerId + "'", "CreatedDate DESC");
                        string lsTaskCreatedDate = "";
                        string lsTaskStartDate = "";
                        string lsTaskFinishedDate = "";
                        string lsTaskLastErrorMessage = "";
                        string lsTaskNotEnoughDiskSpaceDate = "";
                        try
                        {
                            lsTaskType = loRows[0]["Type"].ToString();
                        }
                        catch
                        {
                        }

                        try
                        {
                            lsTaskCreatedDate = loRows[0]["CreatedDate"].ToString();
                        }
                        catch
                        {
                        }
                        try
                        {
                            lsTaskStartDate = loRows[0]["StartDate"].ToString();
                        }
                        catch
                        {
                        }
                        try
                        {
                            lsTaskFinishedDate = loRows[0]["FinishedDate"].ToString();
                        }
                        catch
                        {
                        }
                        try
                        {
                            lsTaskLastErrorMessage = loRows[0]["LastErrorMessage"].ToString();
                        }
                        catch
                        {
                        }
                        try
                        {
                            lsTaskNotEnoughDiskSpaceDate = loRows[0]["NotEnoughDiskSpaceDate"].ToString();
                        }
                        catch
                        {
                        }
                        // Inside each task-type block the checks run from least to most advanced,
                        // and the last one that applies wins. A finished task becomes a success,
                        // but an error message or a NotEnoughDiskSpaceDate overrides it; for
                        // example, FinishedDate set and LastErrorMessage "x" gives
                        // "notinstallfailed".
                        if (lsResult.StartsWith("installed"))
                        {
                            if (lsTaskType.ToUpper() == "4B7EFAC2-8A0A-439E-B3DF-13F671C63236")
                            {
                                if (lsTaskCreatedDate != "")
                                {
                                    lsResult = "installedstarted";
                                }
                                if (lsTaskStartDate != "")
                                {
                                    lsResult = "installedstarted";
                                }
                                if (lsTaskFinishedDate != "")
                                {
                                    lsResult = "installedsuccess";
                                }
                                if (lsTaskNotEnoughDiskSpaceDate != "" || lsTaskLastErrorMessage != "")
                                {
                                    lsResult = "notinstallfailed";
                                }
                            }

                            // The second task type follows the same pattern and gives the repair
                            // states. It has no CreatedDate step, so a task that has only been
                            // created leaves the state unchanged.
                            if (lsTaskType.ToUpper() == "D04FF56D-0736-45D2-B039-CB154AA7EA8F")
                            {
                                if (lsTaskStartDate != "")
                                {
                                    lsResult = "installedrepairstared";
                                }
                                if (lsTaskFinishedDate != "")
                                {
                                    lsResult = "installedrepairsuccess";
                                }
                                if (lsTaskNotEnoughDiskSpaceDate != "" || lsTaskLastErrorMessage != "")
                                {
                                    lsResult = "installedrepairfailed";
                                }
                            }
                        }

                        // The removal states are considered only when the state does not start
                        // with "installed". This covers "", "waitingstaging", and a
                        // "notinstallfailed" set just above.
                        if (lsResult.StartsWith("installed") == false)
                        {
                            if (lsTaskType.ToUpper() == "5B3D1B9C-5A13-407E-A438-9AEA79E7DF85")
                            {
                                if (lsTaskCreatedDate != "")
                                {
                                    lsResult = "removedstarted";
                                }
                                if (lsTaskStartDate != "")
                                {
                                    lsResult = "removedstarted";
                                }
                                if (lsTaskFinishedDate != "")
                                {
                                    lsResult = "removedsuccess";
                                }
                                if (lsTaskNotEnoughDiskSpaceDate != "" || lsTaskLastErrorMessage != "")
                                {
                                    lsResult = "notremovedfailed";
                                }
                            }
                        }

                        ClueLog.log("tasktable end", ClueLogLevel._2_INFO, "", "", false);
                    }
                }


                {
                    var detectionDone = false;
                    var kbFound = false;
                    {
                        ClueLog.log("detectiontable start", ClueLogLevel._2_INFO, "", "", false);

                        // Detection is evaluated only when the computer has at least one detection
                        // row of any name. The row name being looked for is "detect" followed by
                        // the deploy id.
                        var detectionRows = loDetectionTable.Select("computerid='" + lsComputerId + "'");
                        if (detectionRows.Length > 0)
                        {


                            //found it and negative
                            if (lsResult.StartsWith("installed"))
                            {


                                // A false detection result turns an installed state into
                                // "notinstallfailed". It also marks detection as done, so the
                                // registry fallback is skipped.
                                var loRowsD = loDetectionTable.Select("name='detect" + lsDeployId + "' and computerid='" + lsComputerId + "' and value='false'");

                                if (loRowsD.Length > 0)
                                {
                                    kbFound = true;
                                    // An extra log line with the detection row id is written only
                                    // for this one computer id.
                                    if (lsComputerId.ToString().ToLower() == "b3fac1f4-820a-4e30-b464-6404ddd6abe6")
                                    {
                                        ClueLog.log("this is the one detect " + loRowsD[0]["id"].ToString(), ClueLogLevel._2_INFO, "", "", false);
                                    }
                                    lsResult = "notinstallfailed";
                                    detectionDone = true;
                                }

                            }

                            // A true detection result turns the state into "installedconfirmed".
                            // This also covers a "notinstallfailed" set just above, so when both a
                            // false and a true row exist, the true row wins.
                            if (lsResult.StartsWith("notinstallfailed") || lsResult.StartsWith("installed"))
                            {
                                //found it and positive
                                var loRowsD = loDetectionTable.Select("name='detect" + lsDeployId + "' and computerid='" + lsComputerId + "' and value='true'");

                                if (loRowsD.Length > 0)
                                {
                                    kbFound = true;
                                    if (lsComputerId.ToString().ToLower() == "b3fac1f4-820a-4e30-b464-6404ddd6abe6")
                                    {
                                        ClueLog.log("this is the one detect " + loRowsD[0]["id"].ToString(), ClueLogLevel._2_INFO, "", "", false);
                                    }
                                    lsResult = "installedconfirmed";
                                    detectionDone = true;
                                };
                            }
                        }


                        ClueLog.log("detectiontable end", ClueLogLevel._2_INFO, "", "", false);

                        //without a detection result look for the uninstall key in the registry
                        if (kbFound == false)
                        {
                            // The registry fallback runs only when no detection row matched, the
                            // state starts with "installed", and an uninstall key was passed. Any
                            // registry row for the computer whose KeyPath ends with the key,
                            // compared without regard to case, confirms the install; for example,
                            // the key "abc" matches a KeyPath ending in "\ABC".
                            if (lsResult.StartsWith("installed"))
                            {
                                if (detectionDone == false)
                                {
                                    if (lsUninstallKey != "")
                                    {
                                        ClueLog.log("loRegistryTable start, looking for " + lsUninstallKey + " for computer " + lsComputerId, ClueLogLevel._2_INFO, "", "", false);

                                        foreach (DataRow dr in loRegistryTable.Select("computerid='" + lsComputerId + "'"))
                                        {
                                            if (dr["KeyPath"].ToString().ToLower().EndsWith(lsUninstallKey.ToLower()))
                                            {
                                                lsResult = "installedconfirmed";
                                                ClueLog.log("found keypath " + dr["keypath"].ToString(), ClueLogLevel._2_INFO, "", "", false);
                                                break;
                                            }
                                        }

                                        ClueLog.log("loRegistryTable end", ClueLogLevel._2_INFO, "", "", false);
                                    }
                                }




                            }
                        }

                        ClueLog.log("loTaskTable start", ClueLogLevel._2_INFO, "", "", false);

                        // This counts every task for the deployment and computer, regardless of
                        // type or outcome. At 50 or more the state becomes blocked; for example,
                        // 50 tasks on an "installedconfirmed" state give "installedblocked", and
                        // on "" they give "notinstalledblocked".
                        var loRowsT = loTaskTable.Select("deployid='" + lsDeployId + "' and computerid='" + lsComputerId + "'");

                        if (loRowsT.Length >= 50)
                        {
                            //50 or more tasks for this deployment, so mark it as blocked
                            if (lsResult.StartsWith("installed"))
                            {
                                lsResult = "installedblocked";

                            }
                            else
                            {
                                lsResult = "notinstalledblocked";
                            }
                        }
                        ClueLog.log("loTaskTable end", ClueLogLevel._2_INFO, "", "", false);

                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. Whatever state was reached before the exception is
                // kept and passed to the two stages below.
                ClueLog.log("error: " + ex.Message, ClueLogLevel._2_INFO, "", "", false);
            }

            // Runs after the try and overrides everything before it, including blocked and
            // detection results. It applies when the assignment row had an empty uninstallkey and
            // the caller passed no key.
            if (lsUninstallKeyPath == "" && lsUninstallKey == "")
            {
                lsResult = "installedsuccess";
            }

            // Only one package type has its own handling. For that type, the assignment's
            // releasename is compared with the actual OS version by prefix, and the result
            // replaces every earlier state.
            switch (lsPackageType.ToUpper())
            {
                case ("9EC362A5-E60C-44B0-A9CC-BF70EA84BA30"):
                    {
                        ClueLog.log("this is os", ClueLogLevel._2_INFO, "", "", false);

                        var lsFound = false;
                        var lsAssignmentVersion = "";

                        // This is the same filter that set lsPackageType, so lsFound is true here
                        // whenever the assignment table still holds the matching row.
                        foreach (DataRow lcRow in loAssignmentTable.Select("deployid='" + lsDeployId + "' and computerid='" + lsComputerId + "'"))
                        {

                            lsFound = true;
                            lsAssignmentVersion = lcRow["releasename"].ToString();

                        }

                        // GetCalculatedVersion is used only in these log lines. The comparison
                        // below works on the raw strings.
                        ClueLog.log("actualversion:   [" + clsString.GetCalculatedVersion(lsActualOSVersion) + "] " + lsActualOSVersion, ClueLogLevel._2_INFO, "", "", false);
                        ClueLog.log("expectedversion: [" + clsString.GetCalculatedVersion(lsAssignmentVersion) + "] " + lsAssignmentVersion, ClueLogLevel._2_INFO, "", "", false);

                        if (lsFound == true)
                        {
                            // This is a prefix test: a releasename of "10.0.19045" with an actual
                            // version of "10.0" gives "installedconfirmed". An empty actual
                            // version matches any releasename.
                            if (lsAssignmentVersion.StartsWith(lsActualOSVersion))
                            {
                                lsResult = "installedconfirmed";
                            }
                            else
                            {
                                lsResult = "notinstallfailed";
                            }
                        }

                        break;
                    }
            }
            ClueLog.log("returning: " + lsResult, ClueLogLevel._2_INFO, "", "", false);
            return lsResult;
        }

        /// <summary>
        /// Looks up the computer id first by the "uuid" meta value, among computers not marked
        /// deleted, and scoped to the client when lsClientId is non-empty. If that finds nothing,
        /// each MAC in the semicolon-separated list is tried in order, first against pe_nic and
        /// then against pe_NetworkInterface. Computers whose OperatingSystem is "docking" are
        /// skipped, and so are MACs that also appear on such a computer. An empty string means no
        /// match.
        /// </summary>
        public string GetComputerIdFromMacsAndUUID(string lsClientId, clsDB lcDB, string lsMacs, string lsUUID)
        {
            //ClientId may be empty....

            lcDB.Connected = true;
            // Colons are removed, so "AA:BB:CC" becomes "AABBCC". Semicolons stay, because they
            // separate the MACs for the Split below.
            lsMacs = lsMacs.Replace(":", "");

            ClueLog.log("GetComputerIdFromMacsAndUUID " + lsMacs, ClueLogLevel._2_INFO, "", "", false);
            ClueLog.log("GetComputerIdFromMacsAndUUID " + lsUUID, ClueLogLevel._2_INFO, "", "", false);
            ClueLog.log("GetComputerIdFromMacsAndUUID " + lsClientId, ClueLogLevel._2_INFO, "", "", false);

            // The session stays at READ UNCOMMITTED for all of the lookups below. It is set back
            // to READ COMMITTED just before the method returns.
            lcDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            var lsResult = "";


            if (lsUUID != "")
            {
                if (lsClientId != "")
                {
                    var lsSystemIdSQL = "SELECT * FROM [trc_ComputerMeta] JOIN [trc_Computer] ON [trc_Computer].[id]=[trc_ComputerMeta].[ComputerId] WHERE [clientid]='" + QuoteSqlValue(lsClientId) + "' AND [trc_ComputerMeta].[name]='uuid' AND [trc_ComputerMeta].[value]='" + QuoteSqlValue(lsUUID) + "' AND (trc_Computer.deleted='0' or trc_Computer.deleted is null)";
                    ClueLog.log(lsSystemIdSQL, ClueLogLevel._2_INFO, "", "", false);
                    // If several rows match the UUID, the last row's computerid is returned.
                    foreach (DataRow lcMyRow in lcDB.GetDataTable(lsSystemIdSQL, true).Rows)
                    {
                        lsResult = lcMyRow["computerid"].ToString();
                    }
                }
                else
                {
                    var lsSystemIdSQL = "SELECT * FROM [trc_ComputerMeta] JOIN [trc_Computer] ON [trc_Computer].[id]=[trc_ComputerMeta].[ComputerId] WHERE [trc_ComputerMeta].[name]='uuid' AND [trc_ComputerMeta].[value]='" + QuoteSqlValue(lsUUID) + "' AND (trc_Computer.deleted='0' or trc_Computer.deleted is null)";

                    ClueLog.log(lsSystemIdSQL, ClueLogLevel._2_INFO, "", "", false);

                    foreach (DataRow lcMyRow in lcDB.GetDataTable(lsSystemIdSQL, true).Rows)
                    {
                        lsResult = lcMyRow["computerid"].ToString();
                    }
                }
            }

            if (lsResult == "")
            {
                // The NICs of docking computers are loaded once, filtered by client when one is
                // given. Each candidate's MAC is checked against this list.
                DataTable loSystemDocks = new DataTable();

                if (lsClientId == "")
                {
                    loSystemDocks = lcDB.GetDataTable("select * from pe_nic join trc_Computer on trc_Computer.id=pe_nic.host_id where OperatingSystem='docking'", true);
                }
                else
                {
                    loSystemDocks = lcDB.GetDataTable("select * from pe_nic join trc_Computer on trc_Computer.id=pe_nic.host_id where OperatingSystem='docking' and trc_Computer.ClientId='" + QuoteSqlValue(lsClientId) + "'", true);
                }

                // After a match is found, the remaining MACs skip both lookups, because each is
                // guarded by lsResult == "".
                foreach (string macadress in lsMacs.Split(System.Convert.ToChar(";")))
                {
                    if (lsResult == "")
                    {
                        ClueLog.log("trying with mac address " + macadress, ClueLogLevel._2_INFO, "", "", false);

                        var loTable = new DataTable();
                        string lsSystemSQL = "";

                        if (lsClientId == "")
                        {
                            lsSystemSQL = "SELECT * FROM [pe_nic] JOIN [trc_Computer] ON [trc_Computer].[id]=[pe_nic].[host_id] where [macaddress]='" + QuoteSqlValue(macadress) + "'";
                        }
                        else
                        {
                            lsSystemSQL = "SELECT * FROM [pe_nic] JOIN [trc_Computer] ON [trc_Computer].[id]=[pe_nic].[host_id] where [macaddress]='" + QuoteSqlValue(macadress) + "' AND trc_Computer.[clientid]='" + QuoteSqlValue(lsClientId) + "'";
                        }
                        loTable = lcDB.GetDataTable(lsSystemSQL, true);
                        ClueLog.log(lsSystemSQL, ClueLogLevel._2_INFO, "", "", false);
                        ClueLog.log("found " + loTable.Rows.Count.ToString(), ClueLogLevel._2_INFO, "", "", false);
                        foreach (DataRow lcMyRow in loTable.Rows)
                        {
                            try
                            {
                                // The MAC is compared again here, ignoring letter case. Among the
                                // qualifying rows, the last one sets the result.
                                if (lcMyRow["macaddress"].ToString().ToUpper() == macadress.ToUpper())
                                {
                                    var os = "";
                                    try
                                    {
                                        os = lcMyRow["operatingsystem"].ToString();
                                    }
                                    catch
                                    {
                                    }

                                    if (os.ToLower() != "docking")
                                    {
                                        ClueLog.log("found mac address " + macadress + " for " + lcMyRow["host_id"].ToString(), ClueLogLevel._2_INFO, "", "", false);
                                        var found = false;
                                        // Any docking NIC with the same MAC sets found, which
                                        // rejects this computer.
                                        foreach (DataRow dr in loSystemDocks.Select("macaddress='" + lcMyRow["macaddress"].ToString() + "'"))
                                        {
                                            found = true;
                                        }
                                        if (!found)
                                        {
                                            lsResult = lcMyRow["host_id"].ToString();

                                        }
                                    }
                                }
                            }
                            catch
                            {

                            }
                        }
                    }
                    // The pe_NetworkInterface lookup, where the column is spelled MacAdress, runs
                    // only when pe_nic gave no result for this MAC. The id comes from the
                    // trc_Computer columns.
                    if (lsResult == "")
                    {
                        var loTable = new DataTable();
                        if (lsClientId == "")
                        {
                            loTable = lcDB.GetDataTable("select trc_Computer.* from pe_NetworkInterface join trc_Computer on trc_Computer.id=pe_NetworkInterface.ComputerId where MacAdress='" + QuoteSqlValue(macadress) + "'", true);
                        }
                        else
                        {
                            loTable = lcDB.GetDataTable("select trc_Computer.* from pe_NetworkInterface join trc_Computer on trc_Computer.id=pe_NetworkInterface.ComputerId where MacAdress='" + QuoteSqlValue(macadress) + "' and clientid='" + QuoteSqlValue(lsClientId) + "'", true);
                        }

                        foreach (DataRow lcMyRow in loTable.Rows)
                        {
                            var os = "";
                            try
                            {
                                os = lcMyRow["operatingsystem"].ToString();
                            }
                            catch
                            {
                            }

                            if (os.ToLower() != "docking")
                            {

                                var found = false;
                                try
                                {
                                    // If reading this column or running the Select throws, the
                                    // catch leaves found false and the computer is accepted.
                                    foreach (DataRow dr in loSystemDocks.Select("macaddress='" + lcMyRow["macadress"].ToString() + "'"))
                                    {
                                        found = true;
                                    }
                                }
                                catch
                                {
                                }
                                if (!found)
                                {
                                    lsResult = lcMyRow["id"].ToString();

                                }
                            }
                        }
                    }
                }
            }

            // Sets READ COMMITTED again for the session, ending the READ UNCOMMITTED period
            // started above.
            lcDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            ClueLog.log("GetComputerIdFromMacsAndUUID found " + lsResult, ClueLogLevel._2_INFO, "", "", false);
            lcDB.Connected = true;
            return lsResult;

        }

        /// <summary>
        /// Ignores both parameters and always returns the same three Windows edition names. Each id
        /// is a fresh Guid created on every call, so the ids differ from one call to the next.
        /// </summary>
        public DataTable GetAllAvailableEditions(string lsClientId, string lsLanguage)
        {

            // The collection initializer adds an id column of type Guid and a value column of type
            // string.
            var loResult = new DataTable()
            {
                Columns = { { "id", typeof(Guid) }, { "value", typeof(string) } },
            };

            var lcRow = loResult.NewRow();
            lcRow["id"] = Guid.NewGuid();
            lcRow["value"] = "Windows Standard";
            loResult.Rows.Add(lcRow);

            lcRow = loResult.NewRow();
            lcRow["id"] = Guid.NewGuid();
            lcRow["value"] = "Windows Professional";
            loResult.Rows.Add(lcRow);

            lcRow = loResult.NewRow();
            lcRow["id"] = Guid.NewGuid();
            lcRow["value"] = "Windows Enterprise";
            loResult.Rows.Add(lcRow);

            return loResult;

        }

        /// <summary>
        /// Returns OS packages for one client, from a single query that joins software, package,
        /// release, languages, deploy XML, OS, OS family and architecture. The rows are limited to
        /// one package type and one OS base, and each must have at least one pe_DeployXMLRelease
        /// row with the given status. The caller's clsDB is left with Connected set to false.
        /// </summary>
        public DataTable GetAllAvailableOS(string lsClientId, clsDB lcDB)
        {

            lcDB.Connected = true;
            lcDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            var lsSQL = "";
            lsSQL += "select *, ";
            // Language_Id and abbreviation each take one language row through top(1) with no ORDER
            // BY. The join on pe_PackageLanguages below also repeats the package once for each of
            // its language rows.
            lsSQL += "(select top(1) [languageid] FROM [pe_PackageLanguages] WHERE [pe_PackageLanguages].[PackageId]=[pe_Package].[PackageId]) [Language_Id], ";
            lsSQL += "(select top(1) [abbreviation] FROM [pe_PackageLanguages] JOIN pe_Language on pe_Language.language_id=pe_PackageLanguages.languageid WHERE [pe_PackageLanguages].[PackageId]=[pe_Package].[PackageId]) [abbreviation] ";
            lsSQL += "from pe_Software ";
            lsSQL += "join pe_Package on  pe_Package.softwareid=pe_Software.softwareid ";
            lsSQL += "join pe_Release on pe_Release.PackageId=pe_Package.Packageid ";
            lsSQL += "join pe_PackageLanguages on pe_Package.PackageID=pe_PackageLanguages.PackageID ";
            lsSQL += "join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID ";
            // The OS is matched by comparing the text of OSTitle with the package's
            // PackageComment.
            lsSQL += "join pe_os on pe_os.OSTitle=pe_Package.PackageComment ";
            lsSQL += "join pe_osfamily on pe_osfamily.osfamily_id=pe_os.osfamily_id ";
            lsSQL += " join pe_Architecture on pe_Architecture.ArchitectureID=pe_Package.ArchitectureID ";
            lsSQL += "where packagetypeid='9EC362A5-E60C-44B0-A9CC-BF70EA84BA30' and client_id='" + QuoteSqlValue(lsClientId) + "' and osbase_id='e582c236-52a2-4122-bff1-05af930b502c' ";
            lsSQL += "and (select top(1) pe_DeployXMLRelease.TableID from pe_DeployXMLRelease where pe_DeployXMLRelease.DeployID=pe_DeployXML.DeployID and [statusid]='A236799E-30B4-4DE8-81A3-D0DCB50ECE24') is not null ";

            // Rows are sorted by the OS's own Order column, then by product, then by version.
            lsSQL += "order by pe_os.[Order] asc, [product] ASC, [version] ASC ";


            var loResult = lcDB.GetDataTable(lsSQL, true);

            // Sets READ COMMITTED again and disconnects before returning the already-filled table.
            lcDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            lcDB.Connected = false;

            return loResult;


        }


    }
}
