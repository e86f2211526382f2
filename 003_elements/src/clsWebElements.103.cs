/*
 * Builds an order's documentation views for a web front end, mostly as HTML strings.
 * documentationGetDataHistory gathers history from several database tables and from text files
 * under the client's data folder into one DataTable, sorted newest first.
 * documentationGetHTMLHistory then turns a table like that into HTML rows. The data methods each
 * open their own clsDB connection, switch it to READ UNCOMMITTED for their reads and set it back
 * to READ COMMITTED before disconnecting. File paths built from client, order or release ids are
 * first checked with isPathWithinFolder. Several methods load the second table of content\menu.xml
 * as the label lookup passed to the clsString helpers.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Windows.Forms;



using System.Security.Cryptography.X509Certificates;
using System.Web;
using WelraNex;
using Newtonsoft.Json;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns rows with dDate, sText, UserName, sManufacturer, sProductName, sVersion, logid
        /// and logtype, newest first. Sources are added in a fixed order: order log, robot
        /// compatibility messages, the release's -sat.txt and -uat.txt texts, ticket log, then
        /// timestamped verdict files. The order matters because logtype is set to "database" on
        /// every row present before the file scan. The last ticket row's product fields also carry
        /// over into the file rows. Most read failures are swallowed, so a failing source adds no
        /// rows.
        /// </summary>
        public static System.Data.DataTable documentationGetDataHistory(string lsOrderId, string lsClientId, bool lbIncludeEngineeringComments, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            // Dirty reads are allowed for every query below on this connection; the level is set
            // back near the end of the method.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Doubling single quotes keeps an id that contains ' inside its SQL string literal,
            // e.g. a'b becomes a''b.
            string lsOrderIdSql = (lsOrderId ?? "").Replace("'", "''");
            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");

            System.Data.DataTable loDataTable = new System.Data.DataTable();
            // The second table of menu.xml becomes the label lookup passed by ref to
            // clsString.TranslateItem. If the file is missing or unreadable, the table stays empty
            // and no exception escapes.
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    System.Data.DataSet loDataSet = new System.Data.DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loDataTable = loDataSet.Tables[1].Copy();


                }
                catch
                {

                }
            }


            string lsDeployId = "";
            string sManufacturer = "";
            string sProductName = "";
            string sVersion = "";
            // If several sync-order rows match, the values from the last one win. With no match,
            // the deploy id and the product fields stay empty.
            foreach (System.Data.DataRow ldr in loDB.GetDataTable("select * from obk_SyncOrders where order_id='" + lsOrderIdSql + "'",
                                true).Rows)
            {
                lsDeployId = ldr["deploy_id"].ToString();
                sManufacturer = ldr["sManufacturer"].ToString();
                sProductName = ldr["sProductName"].ToString();
                sVersion = ldr["sVersion"].ToString();
            }

            writeToLogFile("deployid: " + lsDeployId, ClueLogLevel._1_VERBOSE);

            string lsReleaseId = "";
            // The release id comes from the deploy record, last match winning. An empty release id
            // later turns off the timestamped file scan.
            foreach (System.Data.DataRow ldr in loDB.GetDataTable("select * from pe_DeployXML where deployid='" + lsDeployId + "'",
                                true).Rows)
            {
                lsReleaseId = ldr["releaseid"].ToString();
            }


            // The whole client-relation table is loaded once and searched in memory. It maps a
            // user_id to an sLogin when a log row has no aspnet user name.
            System.Data.DataTable loUsers = loDB.GetDataTable("select * from cus_clientsrelationad", true);

            writeToLogFile("releaseid: " + lsReleaseId, ClueLogLevel._1_VERBOSE);

            // The left join keeps log entries whose user_id has no aspnet_Users row. Those rows
            // get an empty UserName, which the loop below fills in.
            string lsQuery = "select [log_id], [user_id], [dDate], [sText], aspnet_Users.UserName, obk_SyncOrders.sManufacturer, sProductName, sVersion ";
            lsQuery += "from obk_Log ";
            lsQuery += "left outer join aspnet_Users on user_id=aspnet_Users.UserId ";
            lsQuery += "join obk_SyncOrders on obk_SyncOrders.order_id=obk_Log.order_id ";
            lsQuery = lsQuery + "WHERE obk_SyncOrders.order_id='" + lsOrderIdSql + "' ";
            lsQuery += "order by dDate DESC";
            System.Data.DataTable loDataTable2 = loDB.GetDataTable(lsQuery, true);
            writeToLogFile("xxxz" + lsQuery, ClueLogLevel._2_INFO);
            writeToLogFile(loDataTable2.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            // Status table used to turn the from and to status ids of statuschange ticket entries
            // into display text.
            System.Data.DataTable loDataTableTicketStatus = documentationGetDataTicketStatus2(lsClientId, lsLanguage, lsConnectionString, lsMapPath);
            // Client meta rows. An sName of ticketcategory followed by a category type supplies
            // the display name for that category.
            System.Data.DataTable loTableClientsMeta = loDB.GetDataTable("SELECT * FROM [obk_Clients_Meta] WHERE [client_id]='" + lsClientIdSql + "'", true);



            // dDate is typed DateTime, so the formatted strings assigned below are parsed back
            // into DateTime values without fractions of a second.
            System.Data.DataTable loDataTable1 = new System.Data.DataTable();

            loDataTable1.Columns.Add("dDate", typeof(DateTime));
            loDataTable1.Columns.Add("sText", typeof(string));
            loDataTable1.Columns.Add("UserName", typeof(string));
            loDataTable1.Columns.Add("sManufacturer", typeof(string));
            loDataTable1.Columns.Add("sProductName", typeof(string));
            loDataTable1.Columns.Add("sVersion", typeof(string));
            loDataTable1.Columns.Add("logid", typeof(string));
            loDataTable1.Columns.Add("logtype", typeof(string));

            foreach (System.Data.DataRow ldr in loDataTable2.Rows)
            {
                System.Data.DataRow ldr2 = loDataTable1.NewRow();
                // The value goes through a string with second precision. This loop has no try, so
                // an unconvertible date propagates out of the method.
                ldr2["dDate"] = Convert.ToDateTime(ldr["dDate"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                ldr2["sText"] = ldr["sText"].ToString();
                ldr2["UserName"] = ldr["UserName"].ToString();
                // Status-change mail entries are credited to framework, whatever user the join
                // found.
                if (ldr["sText"].ToString().StartsWith("sendmail:[statuschange]"))
                {
                    ldr2["UserName"] = "framework";
                }
                if (ldr["sText"].ToString().StartsWith("sendmail:[statuschange]"))
                {
                    ldr2["UserName"] = "framework";
                }
                // Fallback for a missing name: first the raw user_id, then the sLogin of the last
                // matching client-relation row. If the user_id breaks the Select filter
                // expression, the raw id stays.
                if (ldr2["UserName"].ToString() == "")
                {
                    ldr2["username"] = ldr["user_id"].ToString();
                    try
                    {
                        foreach (System.Data.DataRow ldr3 in loUsers.Select("user_id='" + ldr["user_id"].ToString() + "'"))
                        {
                            ldr2["username"] = ldr3["sLogin"].ToString();
                        }
                    }
                    catch
                    {

                    }
                }
                ldr2["sManufacturer"] = ldr["sManufacturer"].ToString();
                ldr2["sProductName"] = ldr["sProductName"].ToString();
                ldr2["sVersion"] = ldr["sVersion"].ToString();
                ldr2["logid"] = ldr["log_id"].ToString();
                loDataTable1.Rows.Add(ldr2);
            }

            // Robot history for the release, with the first matching aspnet user name as username.
            // Only rows with a non-empty sCompatibleMessage become entries, and they take the
            // product fields read from the sync order.
            System.Data.DataTable loDataTable1a = loDB.GetDataTable("SELECT * , (select top(1) [username] from [aspnet_users] where [aspnet_users].[userid]=pe_RobotHistory.[user_id]) [username] FROM [pe_RobotHistory] WHERE [Releaseid]='" + lsReleaseId + "' ", true);

            writeToLogFile("SELECT * FROM [pe_RobotHistory] WHERE [Releaseid]='" + lsReleaseId + "' ", ClueLogLevel._2_INFO);
            writeToLogFile(loDataTable1a.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            foreach (System.Data.DataRow ldr in loDataTable1a.Rows)
            {
                if (ldr["sCompatibleMessage"].ToString() != "")
                {
                    System.Data.DataRow ldr2 = loDataTable1.NewRow();
                    ldr2["dDate"] = Convert.ToDateTime(ldr["dDateTime"]).ToString("yyyy-MM-ddTHH:mm:ss");
                    // The text is the translated comment label, then the compatibility title in
                    // parentheses, then the message, as in label (title): message.
                    ldr2["sText"] = clsString.TranslateItem("comment", "global", lsLanguage, ref loDataTable) + " (" + ldr["sCompatibleTitle"].ToString() + "): " + ldr["sCompatibleMessage"].ToString();

                    ldr2["UserName"] = ldr["username"].ToString();
                    ldr2["sManufacturer"] = sManufacturer;
                    ldr2["sProductName"] = sProductName;
                    ldr2["sVersion"] = sVersion;
                    ldr2["logid"] = ldr["id"].ToString();
                    loDataTable1.Rows.Add(ldr2);
                }
            }

            // The client id is part of this path, so the folder counts only if it normalizes to a
            // place below the clients root. Otherwise every custom-field read and the directory
            // scan further down are skipped.
            string lsCustomFieldFolder = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\customfield";
            bool lbCustomFieldInside = isPathWithinFolder(lsMapPath + @"\CluebizData\clients", lsCustomFieldFolder);

            try
            {
                string lsText = "";
                // The release-specific file name is also checked, so a release id that normalizes
                // outside the customfield folder yields no text.
                if (lbCustomFieldInside && isPathWithinFolder(lsCustomFieldFolder, lsCustomFieldFolder + @"\" + lsReleaseId + "-sat.txt"))
                {
                    lsText = System.IO.File.ReadAllText(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\customfield\" + lsReleaseId + "-sat.txt");
                }
                // A missing file throws inside the try and adds nothing, and so does an empty
                // file.
                if (lsText != "")
                {
                    // This fallback date stays only if the file's last write time cannot be read;
                    // otherwise that time dates the entry.
                    System.DateTime ldDate = Convert.ToDateTime("2000-01-01T00:00:00");

                    try
                    {
                        ldDate = System.IO.File.GetLastWriteTime(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\customfield\" + lsReleaseId + "-sat.txt");
                    }
                    catch
                    {

                    }

                    System.Data.DataRow ldr2 = loDataTable1.NewRow();
                    ldr2["dDate"] = ldDate.ToString("yyyy-MM-ddTHH:mm:ss");
                    ldr2["sText"] = clsString.TranslateItem("comment", "global", lsLanguage, ref loDataTable) + " (sat): " + lsText;
                    // With an empty UserName, the final filter drops this row unless it directly
                    // follows a file entry and is more than five minutes older.
                    ldr2["UserName"] = "";
                    ldr2["sManufacturer"] = sManufacturer;
                    ldr2["sProductName"] = sProductName;
                    ldr2["sVersion"] = sVersion;
                    // A new GUID serves as logid because these entries have no database id.
                    ldr2["logid"] = Guid.NewGuid().ToString();
                    loDataTable1.Rows.Add(ldr2);

                }
            }
            catch
            {

            }
            // Same handling as the sat block, for the -uat.txt file and with (uat) in the text.
            try
            {
                string lsText = "";
                if (lbCustomFieldInside && isPathWithinFolder(lsCustomFieldFolder, lsCustomFieldFolder + @"\" + lsReleaseId + "-uat.txt"))
                {
                    lsText = System.IO.File.ReadAllText(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\customfield\" + lsReleaseId + "-uat.txt");
                }
                if (lsText != "")
                {
                    System.DateTime ldDate = Convert.ToDateTime("2000-01-01T00:00:00");

                    try
                    {
                        ldDate = System.IO.File.GetLastWriteTime(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\customfield\" + lsReleaseId + "-uat.txt");
                    }
                    catch
                    {

                    }

                    System.Data.DataRow ldr2 = loDataTable1.NewRow();
                    ldr2["dDate"] = ldDate.ToString("yyyy-MM-ddTHH:mm:ss");
                    ldr2["sText"] = clsString.TranslateItem("comment", "global", lsLanguage, ref loDataTable) + " (uat): " + lsText;
                    ldr2["UserName"] = "";
                    ldr2["sManufacturer"] = sManufacturer;
                    ldr2["sProductName"] = sProductName;
                    ldr2["sVersion"] = sVersion;
                    ldr2["logid"] = Guid.NewGuid().ToString();
                    loDataTable1.Rows.Add(ldr2);

                }
            }
            catch
            {

            }

            // Ticket log entries for tickets whose TargetValue equals the order's deploy id
            // converted to a 36-character string. The username subquery gives the first matching
            // aspnet user.
            lsQuery = "SELECT * , ";
            lsQuery += "(select top(1) [username] from [aspnet_users] where [aspnet_users].[userid]=tic_log.[userid]) [username] ";
            lsQuery += "FROM tic_Log ";
            lsQuery += "join tic_ticket on tic_ticket.id=tic_Log.TicketId ";
            lsQuery += "join obk_SyncOrders on convert(nvarchar(36),obk_SyncOrders.deploy_id)=tic_ticket.TargetValue ";
            lsQuery = lsQuery + "where obk_SyncOrders.order_id='" + lsOrderIdSql + "'";
            writeToLogFile(lsQuery, ClueLogLevel._2_INFO);
            loDataTable2 = loDB.GetDataTable(lsQuery, true);
            writeToLogFile(loDataTable2.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            // One try covers the whole loop. An exception on any row stops the remaining ticket
            // rows, while rows already added stay.
            try
            {
                foreach (System.Data.DataRow ldr in loDataTable2.Rows)
                {
                    System.Data.DataRow ldr2 = loDataTable1.NewRow();
                    // Ticket log dates come from dDateTime and are cut to whole seconds like the
                    // others.
                    ldr2["dDate"] = Convert.ToDateTime(ldr["dDateTime"]).ToString("yyyy-MM-ddTHH:mm:ss");
                    ldr2["UserName"] = ldr["username"].ToString();
                    // Ticket entries without a resolvable aspnet user are shown as framework.
                    if (ldr2["username"].ToString() == "")
                    {
                        ldr2["username"] = "framework";
                    }
                    // sType picks the text. statuschange builds a sentence from the category and
                    // status names. satverdict and uatverdict show a translated label with the
                    // translated verdict. Any other type shows sValue as it is.
                    switch (ldr["sType"].ToString())
                    {
                        case "statuschange":
                            string sFrom = "";
                            string sTo = "";
                            try
                            {
                                // sValue holds from|to. A value without | leaves sTo empty,
                                // because the index error is caught.
                                sFrom = ldr["sValue"].ToString().Split(Convert.ToChar("|"))[0];
                            }
                            catch
                            {

                            }
                            try
                            {
                                sTo = ldr["sValue"].ToString().Split(Convert.ToChar("|"))[1];
                            }
                            catch
                            {

                            }

                            try
                            {
                                // Each id is replaced by the sValue of the first status row with
                                // that orderstatus_id. With no match, the raw id stays.
                                sFrom = loDataTableTicketStatus.Select("orderstatus_id='" + sFrom + "'")[0]["sValue"].ToString();
                            }
                            catch
                            {

                            }
                            try
                            {
                                sTo = loDataTableTicketStatus.Select("orderstatus_id='" + sTo + "'")[0]["sValue"].ToString();
                            }
                            catch
                            {

                            }

                            string lsCategory = ldr["categorytype"].ToString();
                            // A meta entry named ticketcategory plus the category type overrides
                            // the category text, the last match winning. An empty override falls
                            // back to the raw type.
                            foreach (System.Data.DataRow ldr3 in loTableClientsMeta.Select("sName='ticketcategory" + ldr["categorytype"].ToString() + "'"))
                            {
                                lsCategory = ldr3["sValue"].ToString();
                            }

                            if (lsCategory == "")
                            {
                                lsCategory = ldr["categorytype"].ToString();
                            }

                            // This sentence is fixed text and does not go through TranslateItem,
                            // unlike the verdict labels.
                            ldr2["sText"] = "Statuswechsel Ticket für " + lsCategory + " von " + sFrom + " nach " + sTo + ".";
                            break;
                        case "satverdict":
                            // Spaces are removed from the verdict before the lookup, so a value a
                            // b is looked up as ab.
                            ldr2["sText"] = clsString.TranslateItem("satverdict", "global", lsLanguage, ref loDataTable) + ": " + clsString.TranslateItem(ldr["sValue"].ToString().Replace(" ", ""), "global", lsLanguage, ref loDataTable);
                            break;
                        case "uatverdict":
                            // A uatverdict entry on a ticket with category type sat is labelled as
                            // a sat verdict.
                            if (ldr["categorytype"].ToString() == "sat")
                            {
                                ldr2["sText"] = clsString.TranslateItem("satverdict", "global", lsLanguage, ref loDataTable) + ": " + clsString.TranslateItem(ldr["sValue"].ToString().Replace(" ", ""), "global", lsLanguage, ref loDataTable);
                            }
                            else
                            {
                                ldr2["sText"] = clsString.TranslateItem("uatverdict", "global", lsLanguage, ref loDataTable) + ": " + clsString.TranslateItem(ldr["sValue"].ToString().Replace(" ", ""), "global", lsLanguage, ref loDataTable);
                            }
                            break;
                        default:
                            ldr2["sText"] = ldr["sValue"].ToString();
                            break;
                    }

                    ldr2["sManufacturer"] = ldr["sManufacturer"].ToString();
                    ldr2["sProductName"] = ldr["sProductName"].ToString();
                    ldr2["sVersion"] = ldr["sVersion"].ToString();
                    ldr2["logid"] = ldr["id"].ToString();
                    // Each ticket row overwrites the product fields. The last one is used for the
                    // file entries added afterwards.
                    sManufacturer = ldr["sManufacturer"].ToString();
                    sProductName = ldr["sProductName"].ToString();
                    sVersion = ldr["sVersion"].ToString();
                    loDataTable1.Rows.Add(ldr2);
                }
            }
            catch
            {

            }

            // Everything collected so far is marked database. Rows from the directory scan below
            // are marked file, and that marking drives the filter at the end.
            foreach (System.Data.DataRow ldr in loDataTable1.Rows)
            {
                ldr["logtype"] = "database";
            }

            // custom fields

            writeToLogFile("documentationgetdatahistory check for customfield, releaseid is " + lsReleaseId, ClueLogLevel._2_INFO);

            try
            {
                if (lbCustomFieldInside)
                {
                    // The customfield folder is created when absent, so the listing below finds an
                    // existing folder for a new client. Creation errors are ignored.
                    System.IO.Directory.CreateDirectory(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\customfield");
                }
            }
            catch
            {

            }

            // Only .txt files in the folder's top level are listed. When the folder is not inside
            // the clients root, the list is empty.
            string[] lsFiles = lbCustomFieldInside ? System.IO.Directory.GetFiles(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\customfield", "*.txt") : new string[0];
            foreach (string lsFile in lsFiles)
            {

                // Any file whose full path contains the release id qualifies. An empty release id
                // is excluded, since every path contains the empty string.
                if (lsReleaseId != "" && lsFile.Contains(lsReleaseId))
                {
                    writeToLogFile("documentationgetdatahistory found " + lsFile, ClueLogLevel._2_INFO);

                    // Only names containing -uat- or -sat- become entries. -sat- makes a sat
                    // verdict, and every other match here makes a uat verdict.
                    if (lsFile.Contains("-uat-") || lsFile.Contains("-sat-"))
                    {
                        System.Data.DataRow ldr2 = loDataTable1.NewRow();

                        ldr2["dDate"] = Convert.ToDateTime("2000-01-01T00:00:00");
                        try
                        {
                            // The last 19 characters of the file name without extension are read
                            // as the timestamp, with dots turned into colons. For example, a name
                            // ending in 2000-01-01T00.00.00 gives 2000-01-01T00:00:00. A shorter
                            // or unparseable name keeps the fallback date.
                            ldr2["dDate"] = Convert.ToDateTime(Path.GetFileNameWithoutExtension(lsFile).Substring(Path.GetFileNameWithoutExtension(lsFile).Length - 19).Replace(".", ":"));
                        }
                        catch
                        {

                        }
                        // UserName is cleared and then immediately set to framework, so file
                        // entries always pass the empty-name check.
                        ldr2["UserName"] = "";

                        if (ldr2["username"].ToString() == "")
                        {
                            ldr2["username"] = "framework";
                        }
                        ldr2["sManufacturer"] = sManufacturer;
                        ldr2["sProductName"] = sProductName;
                        ldr2["sVersion"] = sVersion;

                        string lsText = "";
                        try
                        {
                            lsText = System.IO.File.ReadAllText(lsFile);
                        }
                        catch
                        {

                        }

                        if (lsFile.Contains("-sat-"))
                        {
                            // The text is the translated verdict label followed by the whole file
                            // content; an unreadable file leaves only the label.
                            ldr2["sText"] = clsString.TranslateItem("satverdict", "global", lsLanguage, ref loDataTable) + ": " + lsText;
                        }
                        else
                        {
                            ldr2["sText"] = clsString.TranslateItem("uatverdict", "global", lsLanguage, ref loDataTable) + ": " + lsText;
                        }


                        ldr2["logid"] = Guid.NewGuid().ToString();
                        ldr2["logtype"] = "file";

                        loDataTable1.Rows.Add(ldr2);
                    }

                }
            }


            // Clone copies only the schema. The loop below copies each accepted row's columns
            // across in descending date order.
            System.Data.DataTable loDataTable3 = loDataTable1.Clone();
            string lsLastLogType = "";
            DateTime ldPrevious = System.DateTime.Now;
            DateTime ldCurrent = Convert.ToDateTime(System.DateTime.Now.AddDays(1));

            // Filter pass over rows sorted newest first. A row without a user name is dropped. A
            // row that directly follows a file entry is kept only if it is more than five minutes
            // older than that entry, and this decision replaces the name check. Example: with a
            // file entry at 10:00, a row at 09:57 is dropped, because 09:55 is not later than
            // 09:57, and a row at 09:50 is kept.
            foreach (System.Data.DataRow ldr in loDataTable1.Select("", "dDate DESC"))
            {
                bool lbAllow = true;
                if (ldr["username"].ToString() == "")
                {
                    lbAllow = false;
                }

                if (lsLastLogType == "file")
                {
                    lbAllow = false;
                    if (ldCurrent.AddMinutes(-5) > Convert.ToDateTime(ldr["ddate"]))
                    {
                        lbAllow = true;
                    }
                }

                // ldCurrent becomes this row's date for the next iteration. If the date cannot be
                // converted, it stays one day ahead of now, which lets the row after a file entry
                // through.
                ldPrevious = System.DateTime.Now;
                ldCurrent = Convert.ToDateTime(System.DateTime.Now.AddDays(1));
                try
                {
                    ldCurrent = Convert.ToDateTime(ldr["ddate"]);
                }
                catch
                {

                }

                // The row's type is recorded whether or not the row was kept, so even a dropped
                // file row affects the row after it.
                lsLastLogType = ldr["logtype"].ToString();
                if (lbAllow)
                {
                    System.Data.DataRow ldr1 = loDataTable3.NewRow();
                    foreach (System.Data.DataColumn ldc in loDataTable3.Columns)
                    {
                        ldr1[ldc.ColumnName] = ldr[ldc.ColumnName];
                    }
                    loDataTable3.Rows.Add(ldr1);
                }
            }

            writeToLogFile(lsQuery, ClueLogLevel._2_INFO);
            writeToLogFile(loDataTable2.Rows.Count.ToString(), ClueLogLevel._2_INFO);


            // Restores the default isolation level on this connection before it is closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            loDB.Connected = false;
            loDB = null;


            return loDataTable3;
        }

        /// <summary>
        /// Renders a history table, such as the one from documentationGetDataHistory, as HTML. Each
        /// shown row gets date, user, text and an action cell, plus deadline and role cells for
        /// [pauseuntil:...] entries. An error in one row is logged and the loop goes on, but markup
        /// already appended for that row stays in the output.
        /// </summary>
        public static String documentationGetHTMLHistory(System.Data.DataTable loDataTable,
           System.Data.DataTable loClientsMetaTable,
            string lsClientId,
                string lsOrderId,
                string lsUserId,
                   string lsLanguage,
                  bool lbAppendButton,
                  int liHeight,
                  bool lbPrinterFriendly,
                  string lsApplicationPath,
                  string lsMapPath)
        {
            System.Text.StringBuilder lsResult = new System.Text.StringBuilder();
            System.Data.DataTable loDataTable1 = new System.Data.DataTable();

            // Label lookup for the button caption and for clsString.ReplaceLogVariables. It stays
            // empty if menu.xml is missing or unreadable.
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    System.Data.DataSet loDataSet = new System.Data.DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loDataTable1 = loDataSet.Tables[1].Copy();


                }
                catch
                {

                }
            }

            string lsBackgroundColorInner = "#ffffff";
            clsString loString = new clsString();


            if (lbAppendButton)
            {
                // The onclick passes a JSON object with clientid, orderid, userid and language as
                // an escaped string argument. The values are inserted as given.
                lsResult.AppendLine("<div class='divButtonLong' onclick='orderlogdialogclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' >" + clsString.TranslateItem("addlogentry", "orders", lsLanguage, ref loDataTable1) + " </div><br />");
            }

            // A positive height wraps the table in a fixed-height scrolling div. Zero or a
            // negative value renders the table at full length.
            if (liHeight > 0)
            {
                lsResult.AppendLine("<div style='height: " + liHeight.ToString() + "px; width: 100%; overflow-y: scroll;'>");
            }

            lsResult.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            foreach (System.Data.DataRow ldr in loDataTable.Rows)
            {
                // Rows whose sText starts with ticketstatuschange: are left out, and they do not
                // toggle the row colour.
                if (!ldr["stext"].ToString().StartsWith("ticketstatuschange:"))
                {
                    try
                    {
                        // The colour is toggled before writing, so the first shown row is #eeeeee
                        // and the rows after it alternate.
                        if (lsBackgroundColorInner == "#eeeeee")
                        {
                            lsBackgroundColorInner = "#ffffff";
                        }
                        else
                        {
                            lsBackgroundColorInner = "#eeeeee";
                        }

                        lsResult.AppendLine("<tr style='background-color: " + lsBackgroundColorInner + "; height: 36px;'>");
                        // dDate must convert to DateTime. Otherwise the catch logs the error and
                        // the row is left with only its opening tr.
                        string lsNow = Convert.ToDateTime(ldr["dDate"]).ToString("dd.MM.yyyy HH:mm");

                        lsResult.AppendLine("<td style='width: 140px; max-width: 140px; vertical-align: top;'><div style='width: 100%; white-space: nowrap; text-align: right;'>" + lsNow + "&nbsp;</div></td>");

                        lsResult.AppendLine("<td style='width: 160px; vertical-align: top; overflow: hidden; '>" + ldr["UserName"].ToString() + "&nbsp;</td>");

                        string lsPostText = ldr["sText"].ToString();

                        string lsPostddeadline = "";
                        string lsPostRole = "";

                        // The expected form is [pauseuntil:, a 19-character timestamp, one
                        // separator, the role, ], then text. For example,
                        // [pauseuntil:2000-01-01T00:00:00 customer]Waiting gives that deadline,
                        // role customer and shown text Waiting.
                        if (lsPostText.StartsWith("[pauseuntil:"))
                        {
                            lsPostddeadline = lsPostText.Substring("[pauseuntil:".Length);
                            // With a ] after the prefix, exactly 19 characters are taken, and a
                            // shorter remainder throws into the row's catch. Without ], the whole
                            // remainder is kept, fails to parse later and shows as 01.01.2000.
                            if (lsPostddeadline.IndexOf("]") > 0)
                            {
                                lsPostddeadline = lsPostddeadline.Substring(0, 19);
                            }


                            lsPostRole = lsPostText.Substring("[pauseuntil:".Length);
                            try
                            {
                                // Skips the 19 timestamp characters and one separator. If the
                                // remainder is too short, the catch leaves the whole remainder as
                                // the role, which then shows the application icon.
                                lsPostRole = lsPostRole.Substring(20);
                                if (lsPostRole.IndexOf("]") > 0)
                                {
                                    lsPostRole = lsPostRole.Substring(0, lsPostRole.IndexOf("]"));
                                }
                            }
                            catch
                            {

                            }
                        }


                        // Variables are replaced before the marker is cut off, so the cut below
                        // uses the first ] of the replaced text.
                        lsPostText = clsString.ReplaceLogVariables(lsPostText, ref loDataTable1, loClientsMetaTable, lsLanguage);


                        // Rows without a deadline span three columns. That lines them up with
                        // deadline rows, which use one text cell plus the deadline and role cells.
                        if (lsPostddeadline == "")
                        {
                            lsResult.AppendLine("<td colspan='3' style='vertical-align: top; word-break: break-word;'>");
                        }
                        else
                        {
                            lsResult.AppendLine("<td style='vertical-align: top; word-break: break-word;'>");
                        }

                        String lsOutput = lsPostText;
                        if (lsPostddeadline != "")
                        {
                            try
                            {
                                // Drops everything up to and including the first ], which is the
                                // pauseuntil marker. If there is no ], the whole text stays.
                                lsOutput = lsOutput.Substring(lsOutput.IndexOf("]") + 1);
                            }
                            catch
                            {

                            }
                        }


                        // The text goes through clsString.RemoveUglyJsonCharacters before output.
                        // The date and user cells above are written directly.
                        lsResult.AppendLine(clsString.RemoveUglyJsonCharacters(lsOutput));

                        lsResult.AppendLine("</td>");

                        if (lsPostddeadline != "")
                        {
                            DateTime ldDeadline = Convert.ToDateTime("2000-01-01T00:00:00");
                            try
                            {
                                // An unparseable deadline shows as 01.01.2000.
                                ldDeadline = Convert.ToDateTime(lsPostddeadline);
                            }
                            catch
                            {

                            }
                            lsResult.AppendLine("<td style='text-align: right; width: 120px;'>" + ldDeadline.ToString("dd.MM.yyyy") + "</td>");
                            string lsImage = "/fragments2/content/images/role_application.svg";
                            // Only role customer gets the customer icon. Any other or missing role
                            // shows the application icon.
                            if (lsPostRole == "customer")
                            {
                                lsImage = "/fragments2/content/images/role_customer.svg";
                            }

                            lsResult.AppendLine("<td style='text-align: right; width: 36px;'><img src='" + lsImage + "' style='width: 22px; height: 22px;' /></td>");
                        }

                        lsResult.AppendLine("<td style='width: 36px; vertical-align: top;'>");
                        // Only timelineexception: entries get a delete button. It passes the row's
                        // logid to deleteTimelineDialog, with refreshpage as the follow-up.
                        if (ldr["sText"].ToString().StartsWith("timelineexception:"))
                        {
                            lsResult.AppendLine("<div class='divButton' onclick='jsoncommondialog(event,&quot;{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"logid\\\":\\\"" + ldr["logid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"deleteTimelineDialog\",\"refreshpage\")' ><img src='/fragments2/content/images/trash.svg' style='width: 22px; height: 22px;' /></div>");
                        }
                        lsResult.AppendLine("</td>");

                        lsResult.AppendLine("</tr>");
                    }
                    catch (Exception ex)
                    {
                        writeToLogFile("error: " + ex.Message, ClueLogLevel._2_INFO);
                    }
                }
            }
            lsResult.AppendLine("</table>");

            if (liHeight > 0)
            {
                lsResult.AppendLine("</div>");
            }


            return lsResult.ToString();
        }

        /// <summary>
        /// Derives SLA phases from the order's earliest log entry. With base = that dDate minus 10
        /// minutes, discovery runs from base to clsString.AddWeekDays(base, 1). Working runs from
        /// AddWeekDays(base, 1) to AddWeekDays(base, 4). With no log entries the table is empty.
        /// The end column is never filled and stays DBNull.
        /// </summary>
        public static System.Data.DataTable documentationGetDataSLADates(string lsOrderId, string lsConnectionString)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsOrderIdSql = (lsOrderId ?? "").Replace("'", "''");

            string lsQuery = "select [dDate], [sText], aspnet_Users.UserName, obk_SyncOrders.sManufacturer, sProductName, sVersion, [deploy_id], [iPriority], [orderstatus_id] ";
            lsQuery += "from obk_Log ";
            lsQuery += "left outer join aspnet_Users on user_id=aspnet_Users.UserId ";
            lsQuery += "join obk_SyncOrders on obk_SyncOrders.order_id=obk_Log.order_id ";
            lsQuery = lsQuery + "WHERE obk_SyncOrders.order_id='" + lsOrderIdSql + "' ";
            lsQuery += "order by dDate ASC";
            System.Data.DataTable loDataTable = loDB.GetDataTable(lsQuery, true);
            writeToLogFile(lsQuery, ClueLogLevel._2_INFO);


            System.Data.DataTable loDataTable1 = new System.Data.DataTable();

            loDataTable1.Columns.Add("title", typeof(string));
            loDataTable1.Columns.Add("start", typeof(DateTime));
            loDataTable1.Columns.Add("planned", typeof(DateTime));
            loDataTable1.Columns.Add("end", typeof(DateTime));


            // Each loop takes only the first row and breaks, so at most one discovery row and one
            // working row are added.
            System.Data.DataRow[] ldrs = loDataTable.Select("", "dDate asc");
            // first row is start
            for (int i = 0; i < ldrs.Length; i++)
            {
                System.Data.DataRow ldr = ldrs[i];
                System.Data.DataRow ldr1 = loDataTable1.NewRow();
                ldr1["title"] = "discovery";
                ldr1["start"] = Convert.ToDateTime(ldr["dDate"].ToString()).AddMinutes(-10);
                ldr1["planned"] = clsString.AddWeekDays(Convert.ToDateTime(ldr["dDate"].ToString()).AddMinutes(-10), 1);
                loDataTable1.Rows.Add(ldr1);
                break;
            }



            ldrs = loDataTable.Select("", "dDate asc");
            // first row is start
            for (int i = 0; i < ldrs.Length; i++)
            {
                System.Data.DataRow ldr = ldrs[i];

                System.Data.DataRow ldr1 = loDataTable1.NewRow();
                ldr1["title"] = "working";
                ldr1["start"] = clsString.AddWeekDays(Convert.ToDateTime(ldr["dDate"].ToString()).AddMinutes(-10), 1);
                ldr1["planned"] = clsString.AddWeekDays(Convert.ToDateTime(ldr["dDate"].ToString()).AddMinutes(-10), 4);
                loDataTable1.Rows.Add(ldr1);
                break;
            }




            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            loDB.Connected = false;
            loDB = null;

            return loDataTable1;

        }

        /// <summary>
        /// Builds HTML that embeds the documents of an order's instruction and install subfolders.
        /// PDF files become object elements under lsApplicationPath. Files with doc in the
        /// extension become an iframe of the Office Online embed viewer pointed at the client's
        /// DeliveriesServer. Returns an empty string when the order folder fails the containment
        /// checks or neither subfolder exists.
        /// </summary>
        public static string documentationGetHTMLPDFViewer(string lsClientId,
           string lsOrderId,
           string lsConnectionString,
                   string lsLanguage,
                  string lsApplicationPath,
                  string lsMapPath)
        {
            string lsHTML = "";
            System.Data.DataTable loDataTable1 = new System.Data.DataTable();
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    System.Data.DataSet loDataSet = new System.Data.DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loDataTable1 = loDataSet.Tables[1].Copy();
                }
                catch
                {

                }
            }

            clsDB loDB = new clsDB("");
            {
                loDB.ConnectionString = lsConnectionString;
                loDB.TimeOut = 1800;
                loDB.Connected = true;
            }

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");

            string lsDeliveriesServer = "";
            // The client's DeliveriesServer setting from cus_pe_general, taking the first row.
            // Without one, the viewer URLs begin with the bare path.
            System.Data.DataTable loClientInfoTable = loDB.GetDataTable(@"SELECT * FROM [cus_pe_general] WHERE [client_id]='" + lsClientIdSql + "' and sname='DeliveriesServer'", true);
            if (loClientInfoTable.Rows.Count > 0)
            {
                lsDeliveriesServer = loClientInfoTable.Rows[0]["sValue"].ToString();
            }

            // This setting is the only database read, so the isolation level is reset and the
            // connection closed before the file work starts.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            loDB.Connected = false;
            writeToLogFile("documentationGetHTMLPDFViewer: ", ClueLogLevel._2_INFO);

            string lsClientFolder = lsMapPath + @"\CluebizData\clients\" + lsClientId;
            // Two checks: the client folder must lie below the clients root, and the order folder
            // below the client's source folder. Ids that normalize elsewhere turn off both folder
            // scans.
            bool lbOrderFolderInside = isPathWithinFolder(lsMapPath + @"\CluebizData\clients", lsClientFolder)
                && isPathWithinFolder(lsClientFolder + @"\source", lsClientFolder + @"\source\" + lsOrderId);

            try
            {
                writeToLogFile(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\source\" + lsOrderId + @"\instruction",
                    ClueLogLevel._2_INFO);

                if (lbOrderFolderInside && System.IO.Directory.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\source\" + lsOrderId + @"\instruction"))
                {
                    writeToLogFile("ok",
                        ClueLogLevel._2_INFO);

                    System.IO.DirectoryInfo di =
                         new DirectoryInfo(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\source\" + lsOrderId + @"\instruction");
                    // GetFiles lists only the folder's top level; subfolders are not searched.
                    foreach (FileInfo file in di.GetFiles())
                    {
                        writeToLogFile("documentationGetHTMLPDFViewer: " + file.FullName, ClueLogLevel._2_INFO);
                        // The extension test is a case-insensitive substring match. Any file whose
                        // path string contains .documentation is skipped.
                        if (file.Extension.ToLower().Contains("pdf") && !file.ToString().Contains(".documentation"))
                        {
                            // The PDF URL is built from lsApplicationPath and the client, order
                            // and file names, not from the local path. Each embed is 500px high
                            // and followed by a spacer paragraph.
                            lsHTML = lsHTML + @"<object data='" + lsApplicationPath + @"/FentatiaData/clients/" + lsClientId + @"/source/" + lsOrderId + @"/instruction/" + file.Name + @"' style='width: 100%; height: 500px'></object><br />";
                            lsHTML += "<p>&nbsp;</p>";
                        }

                        // doc matches .doc, .docx and similar extensions. Such files are shown
                        // through the external viewer, which fetches them from the
                        // DeliveriesServer URL.
                        if (file.Extension.ToLower().Contains("doc") && !file.ToString().Contains(".documentation"))
                        {
                            string lsUrl = lsDeliveriesServer + @"/FentatiaData/clients/" + lsClientId + @"/source/" + lsOrderId + @"/instruction/" + file.Name;
                            lsUrl = lsUrl.Replace(":", "%3A");
                            lsUrl = lsUrl.Replace("/", "%2F");
                            lsUrl = lsUrl.Replace(".", "%2E");

                            lsHTML = lsHTML + @"<iframe src='https://view.officeapps.live.com/op/embed.aspx?src=" + lsUrl + @"' width='100%' height='500px' frameborder='0'>This is an embedded <a target='_blank' href='http://office.com'>Microsoft Office</a> document, powered by <a target='_blank' href='http://office.com/webapps'>Office Online</a>.</iframe>";
                        }

                    }
                }
            }
            catch
            {

            }

            // Same handling for the install subfolder. Its embeds follow the instruction ones in
            // the returned HTML.
            try
            {
                writeToLogFile(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\source\" + lsOrderId + @"\install", ClueLogLevel._2_INFO);

                if (lbOrderFolderInside && System.IO.Directory.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\source\" + lsOrderId + @"\install"))
                {
                    writeToLogFile("found..", ClueLogLevel._2_INFO);

                    System.IO.DirectoryInfo di =
                         new DirectoryInfo(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\source\" + lsOrderId + @"\install");
                    foreach (FileInfo file in di.GetFiles())
                    {
                        writeToLogFile("documentationGetHTMLPDFViewer: " + file.FullName, ClueLogLevel._2_INFO);
                        if (file.Extension.ToLower().Contains("pdf") && !file.ToString().Contains(".documentation"))
                        {
                            lsHTML = lsHTML + @"<object data='" + lsApplicationPath + @"/FentatiaData/clients/" + lsClientId + @"/source/" + lsOrderId + @"/install/" + file.Name + @"' style='width: 100%; height: 500px'></object><br />";
                            lsHTML += "<p>&nbsp;</p>";
                        }
                        if (file.Extension.ToLower().Contains("doc") && !file.ToString().Contains(".documentation"))
                        {
                            string lsUrl = lsDeliveriesServer + @"/FentatiaData/clients/" + lsClientId + @"/source/" + lsOrderId + @"/install/" + file.Name;
                            lsUrl = lsUrl.Replace(":", "%3A");
                            lsUrl = lsUrl.Replace("/", "%2F");
                            lsUrl = lsUrl.Replace(".", "%2E");

                            lsHTML = lsHTML + @"<iframe src='https://view.officeapps.live.com/op/embed.aspx?src=" + lsUrl + @"' width='100%' height='500px' frameborder='0'>This is an embedded <a target='_blank' href='http://office.com'>Microsoft Office</a> document, powered by <a target='_blank' href='http://office.com/webapps'>Office Online</a>.</iframe>";
                        }
                    }
                }
            }
            catch
            {

            }

            writeToLogFile("returning", ClueLogLevel._2_INFO);

            writeToLogFile(lsHTML, ClueLogLevel._2_INFO);
            return lsHTML;

        }

        /// <summary>
        /// Both paths are normalized with Path.GetFullPath, which resolves .. segments, and each
        /// gets one trailing separator before a case-insensitive prefix test. The added separator
        /// stops C:\data\clients2 from counting as inside C:\data\clients, and equal paths count as
        /// inside. A null or invalid path makes GetFullPath throw, which returns false.
        /// </summary>
        private static bool isPathWithinFolder(string lsFolder, string lsPath)
        {
            try
            {
                string lsFullFolder = Path.GetFullPath(lsFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string lsFullPath = Path.GetFullPath(lsPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return lsFullPath.StartsWith(lsFullFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Renders one table row per input row, showing only the title column, with backgrounds
        /// alternating from #eeeeee. An empty input gives an empty table element.
        /// </summary>
        public static String documentationGetHTMLPrereqs(System.Data.DataTable loDataTable,
            string lsLanguage,
                  string lsApplicationPath,
                  string lsMapPath)
        {
            System.Text.StringBuilder lsResult = new System.Text.StringBuilder();

            string lsBackgroundColorInner1 = "#ffffff";
            string lsBackgroundColorInner2 = "#ffffff";


            lsResult.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
            foreach (System.Data.DataRow ldr in loDataTable.Rows)
            {
                if (lsBackgroundColorInner1 == "#eeeeee")
                {
                    lsBackgroundColorInner1 = "#ffffff";
                }
                else
                {
                    lsBackgroundColorInner1 = "#eeeeee";
                }
                lsBackgroundColorInner2 = lsBackgroundColorInner1;


                lsResult.AppendLine("<tr style='background-color: " + lsBackgroundColorInner2 + "; height: 36px;'>");
                lsResult.AppendLine("<td>" + ldr["title"].ToString() + "</td>");
                lsResult.AppendLine("</tr>");

            }
            lsResult.AppendLine("</table>");

            return lsResult.ToString();
        }



    }
}
