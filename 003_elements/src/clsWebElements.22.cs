/*
 * Builds the ticket list for one client as a DataTable ready for a web page, with HTML snippets,
 * image URLs and formatted values stored in added string columns. One database session first loads
 * the tickets and every lookup table needed. Each ticket row is then enriched in a single pass.
 * Lookups such as journal hours, target names and deadline settings are filtered in memory with
 * DataTable.Select rather than queried per row. The session's isolation level is relaxed for the
 * reads and set back to READ COMMITTED before the connection is closed.
 */
using elements;
using Newtonsoft.Json;
using System;
using System.Data;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns the tic_Ticket rows for lsClientId, newest ticket number first, plus extra
        /// columns. lsApplicationPath prefixes every image and link URL. lsMapPath is the disk root
        /// searched for per-ticket attachment folders. lsLanguage and lsString are not read in the
        /// shown code.
        /// </summary>
        public static DataTable ticketGetDataTickets(string lsClientId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            // Single quotes are doubled so the id can sit inside the quoted SQL literals below. A
            // null id becomes an empty string.
            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");
            clsString lsString = new clsString();
            clsDB lsDB = new clsDB("");
            lsDB.ConnectionString = lsConnectionString;
            // Long timeout for the whole session, which runs several full-table reads.
            lsDB.TimeOut = 1800;
            lsDB.Connected = true;
            // Applies to every read on this connection until the matching reset after the loop.
            lsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // Loaded once for the client and filtered per ticket inside the loop by ticket_id.
            DataTable ltbJournal = lsDB.GetDataTable("SELECT * FROM [tic_Journal] WHERE [client_id]='" + lsClientIdSql + "'", true);

            string sSQL = "SELECT *, ";
            // BeginDate is the latest tic_Log time of any type for the ticket, because of the DESC
            // order. It is NULL when the ticket has no log entries.
            sSQL += "(SELECT TOP(1) [dDateTime] FROM [tic_Log] WHERE [ticketid]=[tic_Ticket].[id] ORDER BY [dDateTime] DESC) [BeginDate], ";
            // Latest time the status was logged as 20. The subquery on the next line does the same
            // for status 30.
            sSQL += "(SELECT TOP(1) [dDateTime] FROM [tic_Log] WHERE [ticketid]=[tic_Ticket].[id] and [tic_Log].[sValue]='20' AND [tic_Log].[sType]='status' ORDER BY [dDateTime] DESC) [WorkingDate], ";
            sSQL += "(SELECT TOP(1) [dDateTime] FROM [tic_Log] WHERE [ticketid]=[tic_Ticket].[id] and [tic_Log].[sValue]='30' AND [tic_Log].[sType]='status' ORDER BY [dDateTime] DESC) [SolvingDate], ";
            // OwnerName and AssigneeName are NULL when the id has no aspnet_Users row. OwnerName
            // then falls back to OwnerLogin in the loop.
            sSQL += "(SELECT TOP(1) [UserName] FROM [aspnet_Users] WHERE [aspnet_Users].[UserId]=[tic_Ticket].[OwnerId]) [OwnerName], ";
            sSQL += "(SELECT TOP(1) [UserName] FROM [aspnet_Users] WHERE [aspnet_Users].[UserId]=[tic_Ticket].[AssigneeId]) [AssigneeName] ";
            sSQL += "FROM [tic_Ticket] where clientid='" + lsClientIdSql + "' ";
            sSQL += "ORDER BY [ticketnumber] DESC ";
            DataTable ltbTickets = lsDB.GetDataTable(sSQL, true);

            //get rest of the data
            DataTable ltbTraces = lsDB.GetDataTable("SELECT * FROM [trc_Computer] where clientid='" + lsClientIdSql + "'", true);
            DataTable ltbLogins = lsDB.GetDataTable("SELECT * FROM [pe_login] where client_id='" + lsClientIdSql + "'", true);
            clsReport libReport = new clsReport("");
            // The two report calls differ in the type string and the flag. Products are later
            // matched on packageid and read from Product. Library rows are matched on deployid and
            // read from shelper_software.
            DataTable ltbSoftwareProducts = libReport.GetTracesProductiveSoftware(lsDB.ConnectionString, lsClientId, "deployable", false);
            DataTable ltbSoftwareLibrary = libReport.GetTracesProductiveSoftware(lsDB.ConnectionString, lsClientId, "library", true);
            DataTable ltbTargets = lsDB.GetDataTable("SELECT * FROM tic_Target where clientid='" + lsClientIdSql + "' ORDER BY [TargetName]", true);
            // Not filtered by client. It is used only to turn a category type into a display name.
            DataTable ltbTargetsSub = lsDB.GetDataTable("SELECT * FROM tic_TargetSub", true);
            // Per-client settings rows. Only the four ticketsolved* names are read below, as hour
            // counts for deadlines.
            DataTable ltbUpdates = lsDB.GetDataTable("SELECT * FROM [cus_General] WHERE ([sName] LIKE 'ticketsolved%' OR [sName] LIKE 'ticketassigned%') AND [client_id]='" + lsClientIdSql + "'", true);


            // Helper columns start as DBNull for every row and are filled in the loop. Columns
            // that are only assigned on some paths, such as shelper_imagetarget, can stay DBNull.
            ltbTickets.Columns.Add("shelper_imagecomplexity", typeof(string));
            ltbTickets.Columns.Add("shelper_tooltipcomplexity", typeof(string));
            ltbTickets.Columns.Add("shelper_orderdetail", typeof(string));
            ltbTickets.Columns.Add("shelper_imagedelete", typeof(string));
            ltbTickets.Columns.Add("shelper_target", typeof(string));
            ltbTickets.Columns.Add("shelper_imagetarget", typeof(string));
            ltbTickets.Columns.Add("shelper_category", typeof(string));
            ltbTickets.Columns.Add("shelper_imageprio", typeof(string));
            ltbTickets.Columns.Add("shelper_status", typeof(string));
            ltbTickets.Columns.Add("simage_charged", typeof(string));
            ltbTickets.Columns.Add("DeadLine", typeof(DateTime));
            ltbTickets.Columns.Add("shelper_deadline", typeof(string));
            ltbTickets.Columns.Add("shelper_ownername", typeof(string));
            ltbTickets.Columns.Add("shelper_hours", typeof(string));
            ltbTickets.Columns.Add("shelper_searchtag", typeof(string));
            ltbTickets.Columns.Add("shelper_rawfileinstall", typeof(string));

            // Declared outside the loop and reassigned only after a deadline is computed, so its
            // value carries over from one row to the next.
            TimeSpan lsSpan = new TimeSpan(0, 0, 0);
            foreach (DataRow ldrTicket in ltbTickets.Rows)
            {
                // Raw text for the hidden search tag. Double quotes are stripped from it before it
                // is embedded.
                string sSearchTag = ldrTicket["categorytype"].ToString() + " " + ldrTicket["Description"].ToString() + " " + ldrTicket["shelper_ownername"] + " " + ldrTicket["AssigneeName"];
                ldrTicket["shelper_ownername"] = ldrTicket["OwnerLogin"].ToString();
                if (ldrTicket["OwnerName"].ToString() != "")
                {
                    ldrTicket["shelper_ownername"] = ldrTicket["OwnerName"].ToString();
                }
                ldrTicket["shelper_rawfileinstall"] = "";
                // Attachments are looked for in
                // <lsMapPath>\CluebizData\clients\<clientId>\ticket\<ticket id>.
                writeToLogFile("looking for " + lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\ticket\" + ldrTicket["id"].ToString(), ClueLogLevel._2_INFO);
                if (System.IO.Directory.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\ticket\" + ldrTicket["id"].ToString()))
                {
                    writeToLogFile("found: " + lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\ticket\" + ldrTicket["id"].ToString(), ClueLogLevel._2_INFO);
                    System.IO.DirectoryInfo lsRootFolder = new System.IO.DirectoryInfo(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\ticket\" + ldrTicket["id"].ToString());
                    // Only top-level files are listed.
                    System.IO.FileInfo[] files = lsRootFolder.GetFiles("*.*", System.IO.SearchOption.TopDirectoryOnly);
                    foreach (System.IO.FileInfo file in files)
                    {
                        // Full paths are joined with a trailing pipe; two files give "a|b|".
                        // Starting from the empty string set above makes += a string
                        // concatenation.
                        ldrTicket["shelper_rawfileinstall"] += file.FullName + "|";
                    }
                }
                ldrTicket["shelper_deadline"] = "";
                try
                {
                    // The cast throws when BeginDate is NULL. The outer catch then leaves DeadLine
                    // as DBNull and shelper_deadline empty.
                    ldrTicket["DeadLine"] = (DateTime)ldrTicket["BeginDate"];
                    try
                    {
                        // Priorities 0 to 3 add the matching ticketsolved* hours; for example
                        // BeginDate 10:00 with ticketsolvednormal 24 gives 10:00 the next day. Any
                        // other priority keeps BeginDate as the deadline. A missing setting makes
                        // [0] throw, so DeadLine stays BeginDate and lsSpan is not updated.
                        switch (ldrTicket["Priority"].ToString())
                        {
                            case "0":
                                ldrTicket["DeadLine"] = ((DateTime)ldrTicket["DeadLine"]).AddHours(Convert.ToInt32(ltbUpdates.Select("sName='ticketsolvedlow'")[0]["sValue"]));
                                break;
                            case "1":
                                ldrTicket["DeadLine"] = ((DateTime)ldrTicket["DeadLine"]).AddHours(Convert.ToInt32(ltbUpdates.Select("sName='ticketsolvednormal'")[0]["sValue"]));
                                break;
                            case "2":
                                ldrTicket["DeadLine"] = ((DateTime)ldrTicket["DeadLine"]).AddHours(Convert.ToInt32(ltbUpdates.Select("sName='ticketsolvedhigh'")[0]["sValue"]));
                                break;
                            case "3":
                                ldrTicket["DeadLine"] = ((DateTime)ldrTicket["DeadLine"]).AddHours(Convert.ToInt32(ltbUpdates.Select("sName='ticketsolvedurgent'")[0]["sValue"]));
                                break;
                        }
                        // Positive while the deadline is still ahead, negative once it has passed.
                        lsSpan = (DateTime)ldrTicket["DeadLine"] - DateTime.Now;
                    }
                    catch
                    {
                    }
                    try
                    {
                        // Convert.ToInt32 rounds TotalHours to the nearest whole hour. Twenty
                        // minutes overdue (-0.33) gives 0 and no icon; forty minutes (-0.67) gives
                        // -1 and the icon. The icon also needs status below 30, which means
                        // Request or Working.
                        if (Convert.ToInt32(lsSpan.TotalHours) < 0 && Convert.ToInt32(ldrTicket["status"].ToString()) < 30)
                        {
                            ldrTicket["shelper_deadline"] += "<img src='" + lsApplicationPath + "/content/images/error2.svg' style=\"padding-right: 2px; width: 22px; height: 22px;\" />";
                        }
                        // Shows now plus the rounded hour offset, so the printed time can differ
                        // from DeadLine by up to half an hour.
                        ldrTicket["shelper_deadline"] += DateTime.Now.AddHours(Convert.ToInt32(lsSpan.TotalHours)).ToString("dd.MM HH:mm");
                    }
                    catch
                    {
                    }
                }
                catch
                {

                }



                // The default image is kept when the ticket has no journal rows or none with
                // iCharged 1, 2 or 3.
                ldrTicket["simage_charged"] = lsApplicationPath + "/Content/images/transparent.png";
                double dCharged = 0;
                if (ldrTicket["id"].ToString() != "")
                {
                    // The journal row processed last decides the charged image. Every row adds its
                    // hours.
                    foreach (DataRow ldrJournal in ltbJournal.Select("ticket_id='" + ldrTicket["id"].ToString() + "'"))
                    {
                        if (ldrJournal["iCharged"].ToString() == "1")
                        {
                            ldrTicket["simage_charged"] = lsApplicationPath + "/Content/images/tick-button-green.svg";
                        }
                        if (ldrJournal["iCharged"].ToString() == "2")
                        {
                            ldrTicket["simage_charged"] = lsApplicationPath + "/Content/images/tick-button-transparent.svg";
                        }
                        if (ldrJournal["iCharged"].ToString() == "3")
                        {
                            ldrTicket["simage_charged"] = lsApplicationPath + "/Content/images/error2.svg";
                        }
                        try
                        {
                            // Hours are end minus start minus the break, where only the break's
                            // hour and minute are used; 08:00 to 12:30 with a 00:30 break adds
                            // 4.0. A row with a NULL date makes the cast throw and is skipped.
                            TimeSpan lsiSpan = (DateTime)ldrJournal["dEndDate"] - (DateTime)ldrJournal["dStartDate"];
                            lsiSpan = lsiSpan.Subtract(new TimeSpan(Convert.ToInt32(((DateTime)ldrJournal["dBreak"]).Hour), Convert.ToInt32(((DateTime)ldrJournal["dBreak"]).Minute), 0));
                            dCharged += lsiSpan.TotalHours;
                        }
                        catch
                        {

                        }
                    }
                }
                // Two decimals, formatted in the current culture.
                ldrTicket["shelper_hours"] = dCharged.ToString("0.00");
                ldrTicket["shelper_status"] = "";
                // Unknown status codes leave the label empty.
                switch (ldrTicket["status"].ToString())
                {
                    case "10":
                        ldrTicket["shelper_status"] = "Request";
                        break;
                    case "20":
                        ldrTicket["shelper_status"] = "Working";
                        break;
                    case "30":
                        ldrTicket["shelper_status"] = "Solved";
                        break;
                    case "40":
                        ldrTicket["shelper_status"] = "Confirmed";
                        break;
                    case "110":
                        ldrTicket["shelper_status"] = "Interupted";
                        break;
                    case "120":
                        ldrTicket["shelper_status"] = "Cancelled";
                        break;
                }

                ldrTicket["shelper_imagedelete"] = lsApplicationPath + "/content/images/trash.svg";
                ldrTicket["shelper_imageprio"] = lsApplicationPath + "/content/images/transparent.png";
                try
                {
                    // Only priorities 0 to 2 have an icon; 3 keeps the transparent image.
                    switch (ldrTicket["Priority"].ToString())
                    {
                        case "0":
                            ldrTicket["shelper_imageprio"] = lsApplicationPath + "/content/images/symbol_packcomplexity_0_16.png";
                            break;
                        case "1":
                            ldrTicket["shelper_imageprio"] = lsApplicationPath + "/content/images/symbol_packcomplexity_1_16.png";
                            break;
                        case "2":
                            ldrTicket["shelper_imageprio"] = lsApplicationPath + "/content/images/symbol_packcomplexity_2_16.png";
                            break;
                    }
                }
                catch
                {

                }
                // Link to the shop request page, keyed by the ticket id.
                ldrTicket["shelper_orderdetail"] = "<a href='" + lsApplicationPath + "/Shop/Request?request_id=" + ldrTicket["id"].ToString() + "'><img src='" + lsApplicationPath + "/Content/images/icon_report_shop_16px.png' border='0' /></a>";
                try
                {
                    // Reset first so a failed lookup below leaves an empty target name.
                    ldrTicket["shelper_target"] = "";
                    switch (ldrTicket["targettype"].ToString())
                    {
                        case "library":
                            ldrTicket["shelper_imagetarget"] = lsApplicationPath + "/content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg";
                            try
                            {
                                // Looked-up names are HTML-encoded because shelper_target is later
                                // combined with markup.
                                ldrTicket["shelper_target"] = System.Net.WebUtility.HtmlEncode(ltbSoftwareLibrary.Select("deployid='" + ldrTicket["targetvalue"].ToString() + "'")[0]["shelper_software"].ToString());
                            }
                            catch
                            {

                            }
                            break;
                        // Computers and mobiles are both resolved by id in trc_Computer.
                        case "computer":
                            ldrTicket["shelper_imagetarget"] = lsApplicationPath + "/content/images/host_d.svg";
                            try
                            {
                                ldrTicket["shelper_target"] = System.Net.WebUtility.HtmlEncode(ltbTraces.Select("id='" + ldrTicket["targetvalue"].ToString() + "'")[0]["name"].ToString());
                            }
                            catch
                            {

                            }
                            break;
                        case "login":
                            ldrTicket["shelper_imagetarget"] = lsApplicationPath + "/content/images/person_green.svg";
                            try
                            {
                                ldrTicket["shelper_target"] = System.Net.WebUtility.HtmlEncode(ltbLogins.Select("login_id='" + ldrTicket["targetvalue"].ToString() + "'")[0]["sLogin"].ToString());
                            }
                            catch
                            {

                            }
                            break;
                        case "mobile":
                            ldrTicket["shelper_imagetarget"] = lsApplicationPath + "/content/images/host_iphone_16.png";
                            try
                            {
                                ldrTicket["shelper_target"] = System.Net.WebUtility.HtmlEncode(ltbTraces.Select("id='" + ldrTicket["targetvalue"].ToString() + "'")[0]["name"].ToString());
                            }
                            catch
                            {

                            }
                            break;
                        case "network":
                            try
                            {
                                ldrTicket["shelper_imagetarget"] = lsApplicationPath + "/content/images/network_16.png";
                                ldrTicket["shelper_target"] = "Network";
                            }
                            catch
                            {

                            }
                            break;

                        case "backup":
                            try
                            {
                                ldrTicket["shelper_imagetarget"] = lsApplicationPath + "/content/images/backup_16.png";
                                ldrTicket["shelper_target"] = "Network";
                            }
                            catch
                            {

                            }
                            break;
                        case "printer":
                            try
                            {
                                ldrTicket["shelper_imagetarget"] = lsApplicationPath + "/content/images/printer.png";
                                ldrTicket["shelper_target"] = "Printer";
                            }
                            catch
                            {

                            }
                            break;
                        // Any other target type is treated as a custom target id in tic_Target.
                        // When several rows match, the last one's name is used.
                        default:
                            ldrTicket["shelper_imagetarget"] = lsApplicationPath + "/content/images/transparent.png";
                            foreach (DataRow ldrTarget in ltbTargets.Select("targetid ='" + ldrTicket["targettype"].ToString() + "'"))
                            {
                                ldrTicket["shelper_target"] = System.Net.WebUtility.HtmlEncode(ldrTarget["TargetName"].ToString());
                            }
                            break;
                    }
                }
                catch
                {

                }

                try
                {
                    // Software categories show the package icon followed by the product name. If
                    // the product lookup fails, only the icon from the line above remains.
                    if (ldrTicket["categorytype"].ToString() == "software")
                    {
                        ldrTicket["shelper_category"] = "<img src=\"" + lsApplicationPath + "/content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg\"  style=\"width: 22px; height: 22px; margin-right: 4px;\" />";
                        try
                        {
                            ldrTicket["shelper_category"] = "<img src=\"" + lsApplicationPath + "/content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg\"  style=\"width: 22px; height: 22px; margin-right: 4px;\" />" + System.Net.WebUtility.HtmlEncode(ltbSoftwareProducts.Select("packageid='" + ldrTicket["categoryvalue"].ToString() + "'")[0]["Product"].ToString());
                        }
                        catch
                        {

                        }
                    }
                    else
                    {
                        // Other categories start with the encoded category type as text. A
                        // matching tic_TargetSub row replaces it with that row's targetsubname.
                        ldrTicket["shelper_category"] = "<img src=\"" + lsApplicationPath + "/content/images/transparent.png\"  style=\"margin-right: 4px;\" />" + System.Net.WebUtility.HtmlEncode(ldrTicket["categorytype"].ToString());
                        foreach (DataRow ldrTarget in ltbTargetsSub.Select("targetsubid='" + ldrTicket["categorytype"].ToString() + "'"))
                        {
                            ldrTicket["shelper_category"] = "<img src=\"" + lsApplicationPath + "/content/images/transparent.png\"  style=\"margin-right: 4px;\" />" + System.Net.WebUtility.HtmlEncode(ldrTarget["targetsubname"].ToString());
                        }
                    }
                }
                catch
                {

                }
                // Combined text is "target category: description"; for example a computer PC01
                // with category hardware and description Screen broken gives "PC01 hardware:
                // Screen broken".
                ldrTicket["shelper_target"] = ldrTicket["shelper_target"].ToString() + " " + ldrTicket["shelper_category"].ToString() + ": ";
                ldrTicket["shelper_target"] = ldrTicket["shelper_target"].ToString() + System.Net.WebUtility.HtmlEncode(ldrTicket["Description"].ToString());
                // Removes the transparent image markup so non-software categories show as text
                // only. The string must match the markup written above character for character,
                // including the double space.
                ldrTicket["shelper_target"] = ldrTicket["shelper_target"].ToString().Replace("<img src=\"" + lsApplicationPath + "/content/images/transparent.png\"  style=\"margin-right: 4px;\" />", "");

                //write out searchstring

                string sFilterStatus = "all";
                // Request (10), Working (20) and Interrupted (110) also count as active for the
                // status filter.
                if (ldrTicket["status"].ToString() == "10" || ldrTicket["status"].ToString() == "20" || ldrTicket["status"].ToString() == "110")
                {
                    sFilterStatus += " active";
                }
                // Each filter value is "all" plus the row's own value, so the row matches both the
                // "all" choice and its specific choice.
                string sFilterTarget = "all";
                sFilterTarget += " " + ldrTicket["targettype"].ToString();
                string sFilterOwner = "all";
                sFilterOwner += " " + ldrTicket["shelper_ownername"].ToString();
                string sFilterAssignee = "all";
                sFilterAssignee += " " + ldrTicket["AssigneeName"].ToString();
                sSearchTag = sSearchTag.Replace("\"", "");
                // Hidden div holding a JSON-like object whose keys name the page's search box and
                // drop-down filters. The object is wrapped in single quotes, and each value is
                // HTML-encoded.
                ldrTicket["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">'{ \"MainContent_txtSearch\":\"" + System.Net.WebUtility.HtmlEncode(clsString.RemoveUglyJsonCharacters(sSearchTag)) + "\",\"MainContent_ddlActive\":\"" + sFilterStatus + "\",\"MainContent_ddlFilterTarget\":\"" + System.Net.WebUtility.HtmlEncode(sFilterTarget) + "\",\"MainContent_ddlFilterOwner\":\"" + System.Net.WebUtility.HtmlEncode(sFilterOwner) + "\",\"MainContent_ddlFilterAssignee\":\"" + System.Net.WebUtility.HtmlEncode(sFilterAssignee) + "\"}'</div>";
                // Every backslash in the finished div, including any from names or descriptions,
                // becomes a space.
                ldrTicket["shelper_searchtag"] = ldrTicket["shelper_searchtag"].ToString().Replace("\\", " ");
            }

            // Restores the isolation level before the connection is closed.
            lsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            lsDB.Connected = false;
            lsDB = null;
            return ltbTickets;


        }



    }

}
