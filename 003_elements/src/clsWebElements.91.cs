/*
 * Builds the list of workflow steps shown on an order's hub page. It takes the caller's step
 * table, adds columns, and decides for each row its visibility, dates, button action and title,
 * status comment and pause information. It returns a new table holding only the visible rows,
 * sorted by their order column. Translations use the second table of menu.xml, passed by ref to
 * every clsString.TranslateItem call; all SQL lookups share one clsDB connection held at
 * read-uncommitted isolation until the end. The order row yields client, deploy and status ids,
 * and the client's tickets targeting the deploy id yield a status, ticket id, URL and start date
 * for each category. Those values drive the passes over the hub rows, which must run in the shown
 * order because later passes read the comment and button values that earlier ones write.
 */
using Newtonsoft.Json;
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Expects loHubTable to already hold the columns conditionid, to, from, action, noform,
        /// success, fail, category, ticketid, deployid, visible, buttonaction, buttontitle, url,
        /// comment and order. It must not yet hold orderstatusid, startdate, enddate, finalvisible
        /// or the three interrupted columns, because Columns.Add throws DuplicateNameException for
        /// an existing name. The caller's table is changed in place (new columns, values on visible
        /// rows) besides the copy that is returned. lsOrderId may be null and is then treated as an
        /// empty string.
        /// </summary>
        public static DataTable documentationGetDataFormHub(string lsOrderId, DataTable loHubTable, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {

            // loMenuData stays an empty table when menu.xml is missing or unreadable, and every
            // TranslateItem call below receives it by ref.
            DataTable loMenuData = new DataTable();
            // Checking for the file first keeps the case with no menu file out of the exception
            // path.
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    // ReadXml infers one DataTable per repeated element, and index 1 takes the
                    // second of them. A file with fewer than two tables throws here, and the empty
                    // catch leaves loMenuData empty instead of failing the whole method.
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loMenuData = loDataSet.Tables[1].Copy();
                }
                catch
                {

                }
            }

            // One connection serves every query in the method; it is released only at the end,
            // after the isolation level has been set back.
            clsDB loDB = new clsDB("");

            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // The setting applies to the session, so all later reads may see uncommitted rows; the
            // matching reset to READ COMMITTED runs just before disconnecting.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");


            writeToLogFileX("getdataformhub start", ClueLogLevel._2_INFO);
            DataTable loOrderStatus = loDB.GetDataTable("select * from obk_CodeOrderStatus", true);

            string lsClientId = "";
            string lsDeployId = "";
            string lsOrderStatusId = "";

            // Doubling single quotes lets the id sit inside the quoted SQL literals below. A null
            // id becomes an empty string, which then matches no order row.
            string lsOrderIdSql = (lsOrderId ?? "").Replace("'", "''");
            DataTable loOrder = loDB.GetDataTable("select * from obk_SyncOrders where order_id='" + lsOrderIdSql + "'", true);
            // If several rows match, the last one's values win. With none, the three ids stay
            // empty, so the ticket pass below is skipped and no step row matches the order status
            // by id.
            foreach (DataRow loOrderRow in loOrder.Rows)
            {
                string lsApplicationOwner = loOrderRow["sAppOwnerMail"].ToString();
                lsClientId = loOrderRow["client_id"].ToString();
                lsDeployId = loOrderRow["deploy_id"].ToString();
                lsOrderStatusId = loOrderRow["orderstatus_id"].ToString();
            }
            // The escaped client id is used in every client-filtered query from here on.
            string lsClientIdSql = lsClientId.Replace("'", "''");

            DataTable loDocumentationData = documentationGetDataStatus(lsClientId, true, lsLanguage, loDB.ConnectionString, lsMapPath);
            DataTable loClient = loDB.GetDataTable("SELECT * FROM obk_Clients_Meta where [client_id]='" + lsClientIdSql + "'", true);

            // Links each ticket of the listed categories to an order by comparing the order's
            // deploy_id, converted to a 36-character string, with the ticket's TargetValue text.
            DataTable loTicketsData = loDB.GetDataTable("select *, (select top(1) order_id from obk_SyncOrders where Convert(nvarchar(36),deploy_id)=tic_ticket.TargetValue) [order_id] from tic_ticket where CategoryType='integration' or CategoryType='uat' or CategoryType='sat' or CategoryType='other' or categorytype='deployment' ", true);
            DataTable loDocumentationFinalData = documentationGetDataStatus(lsClientId, false, lsLanguage, loDB.ConnectionString, lsMapPath);
            // All four tables are passed by ref, so loOrder, iterated again in the status check
            // further down, holds whatever this call leaves in the variable; the three ids were
            // read from it before the call.
            GetActualOrderStatusGuid(lsOrderId, ref loOrder, ref loTicketsData, ref loDocumentationData, ref loClient);


            settingsGetDataWorkflowEvent(lsClientId, lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);


            // tickettable holds every ticket of the client, not only the categories listed above,
            // plus three computed columns: uattestid from ticket meta, deployid from the robot
            // test that meta points to, and startdate from one tic_log row of the ticket. The
            // ticket pass reads targetvalue, categorytype, status, ownerlogin, id and startdate
            // from it.
            string lsTicketsTable = "select * ";

            lsTicketsTable += ", (select top(1) tic_TicketMeta.sValue from tic_ticketMeta where ticketId=tic_ticket.id and sName = 'uattestid') [uattestid] ";
            lsTicketsTable += ", (select top(1) deploy_id from pe_robottest join tic_TicketMeta on tic_TicketMeta.sValue=Convert(nvarchar(36), test_id) and sname = 'uattestid' and tic_TicketMeta.ticketId=tic_ticket.id) [deployid] ";
            lsTicketsTable += ", (select top(1) tic_Log.dDateTime from tic_log where tic_log.ticketid=tic_ticket.id) [startdate] ";
            lsTicketsTable += "from tic_ticket where clientid='" + lsClientIdSql + "'";

            // Sorted newest first, because the end-date lookups in phase 3 take only the first row
            // that DataTable.Select returns for a ticket.
            DataTable loTicketsLogDataTable = loDB.GetDataTable("select * from tic_Log join tic_ticket on tic_ticket.id=tic_Log.TicketId where tic_ticket.ClientId='" + lsClientIdSql + "' order by dDateTime DESC", true);
            writeToLogFileX("tickettable is " + lsTicketsTable, ClueLogLevel._2_INFO);
            DataTable tickettable = loDB.GetDataTable(lsTicketsTable, true);
            DataTable clientmetatable = loDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + lsClientIdSql + "'", true);
            // Only the newest pause entry is used, because the parsing loop breaks after its first
            // row.
            DataTable interruptedinfo = loDB.GetDataTable("select * from obk_Log where order_id='" + lsOrderIdSql + "' and sText like '%pauseuntil:%' order by dDate desc", true);
            DataTable clientmeta = loDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + lsClientIdSql + "' ", true);
            // Loaded in ascending date order.
            DataTable orderlog = loDB.GetDataTable("select * from obk_log where order_id='" + lsOrderIdSql + "' order by ddate asc", true);
            // This result replaces the one stored in loDocumentationData by the first
            // documentationGetDataStatus call.
            loDocumentationData = documentationGetDataStatus(lsClientId, false, lsLanguage, lsConnectionString, lsMapPath);
            // Custom field definitions of the client, used only by the condition checks in phase
            // 3.
            DataTable customfieldtable = loDB.GetDataTable("select * from cus_CustomField where client_id='" + lsClientIdSql + "'", true);
            // Stored custom field values of the order; read by the id switch below and by the
            // condition checks.
            DataTable customfieldcontenttable = loDB.GetDataTable("SELECT * FROM [obk_CustomFieldContent] WHERE [order_id]='" + lsOrderIdSql + "'", true);
            // Filtered by the order id in the test_id column; this table and the two custom field
            // tables feed getConditionResult in phase 3.
            DataTable loCustomFieldContentTable = loDB.GetDataTable("SELECT * FROM pe_RobotTestCustomFieldContent WHERE [test_id]='" + lsOrderIdSql + "'", true);


            // These three values stay empty when the order has no pause log entry; at the end they
            // are copied into every visible row.
            string applicationInterruptedUntil = "";
            string customerInterruptedUntil = "";
            string interruptedinfocomment = "";

            writeToLogFileX("getdataformhub phase1", ClueLogLevel._2_INFO);
            clsString loString = new clsString();
            foreach (DataRow dr in interruptedinfo.Rows)	
            {
                writeToLogFile("interruptedrow: " + dr["stext"].ToString(), ClueLogLevel._2_INFO);
                string lsRow = dr["stext"].ToString();
                writeToLogFile("x" + lsRow, ClueLogLevel._2_INFO);
                try
                {
                    // Drops everything up to and including the bracket: for text like
                    // "[pauseuntil:X:customer]note" this leaves "pauseuntil:X:customer]note". If
                    // the bracketed marker is absent, IndexOf returns -1, Substring(0) keeps the
                    // whole text, and no exception occurs.
                    lsRow = lsRow.Substring(lsRow.IndexOf("[pauseuntil:") + 1);
                }
                catch
                {

                }
                try
                {
                    // Cuts at the first "]", turning the example into "pauseuntil:X:customer".
                    // Without a "]", IndexOf returns -1, Substring throws, and the catch keeps
                    // lsRow unchanged.
                    lsRow = lsRow.Substring(0, lsRow.IndexOf("]"));
                }
                catch
                {

                }
                // Reads the raw log text, not lsRow, and keeps everything after its first "]",
                // which is "note" in the example. With no "]" the index becomes 0 and the whole
                // text is taken.
                interruptedinfocomment = dr["stext"].ToString().Substring(dr["stext"].ToString().IndexOf("]") + 1);
                try
                {
                    // Takes what follows the first colon, "X:customer" in the example, then strips
                    // either role suffix to leave "X".
                    applicationInterruptedUntil = lsRow.Substring(lsRow.IndexOf(":") + 1);
                    applicationInterruptedUntil = applicationInterruptedUntil.Replace(":application", "");
                    applicationInterruptedUntil = applicationInterruptedUntil.Replace(":customer", "");
                }
                catch
                {

                }
                // The role comes from the suffix. If both suffixes appear, the customer check runs
                // second and wins; with neither, the role stays empty.
                if (lsRow.Contains(":application"))
                {
                    customerInterruptedUntil = "application";
                }
                if (lsRow.Contains(":customer"))
                {
                    customerInterruptedUntil = "customer";
                }
                writeToLogFile("interrupteddate: " + applicationInterruptedUntil, ClueLogLevel._2_INFO);
                writeToLogFile("interruptedrole: " + customerInterruptedUntil, ClueLogLevel._2_INFO);
                writeToLogFile("interruptedcomment: " + interruptedinfocomment, ClueLogLevel._2_INFO);
                // Only the first row, the newest by dDate, is parsed.
                break;
            }

            writeToLogFileX("orderid is " + lsOrderId, ClueLogLevel._2_INFO);
            writeToLogFileX("deployid is " + lsDeployId, ClueLogLevel._2_INFO);
            writeToLogFileX("tickettable is " + lsTicketsTable, ClueLogLevel._2_INFO);
            writeToLogFileX("tickettable has " + loMenuData.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            // Matches each content row of the order against six fixed custom field ids; rows with
            // any other id fall to the default branch.
            foreach (DataRow dr in customfieldcontenttable.Rows)
            {
                switch (dr["customfield_id"].ToString())
                {
                    case "44444466-0000-0000-0000-000000000010":
                        string lsCustomAppLiveStartDate = dr["sValue"].ToString();
                        break;
                    case "44444466-0000-0000-0000-000000000020":
                        string lsCustomAppLiveEndDate = dr["sValue"].ToString();
                        break;
                    case "44444466-0000-0000-0000-000000000030":
                        string lsCustomCustomerLiveStartDate = dr["sValue"].ToString();
                        break;
                    case "44444466-0000-0000-0000-000000000040":
                        string lsCustomCustomerLiveEndDate = dr["sValue"].ToString();
                        break;
                    case "44444466-0000-0000-0000-000000000050":
                        string lsCustomReferenceCaseLink = dr["sValue"].ToString();
                        break;
                    case "44444466-0000-0000-0000-000000000060":
                        string lsCustomDocumentationLink = dr["sValue"].ToString();
                        break;
                    default:
                        break;
                }

            }

            // Per-category results of the ticket pass. Each stays empty when no ticket of that
            // category is linked to the order's deploy id, and an empty status disables that
            // category's ticket-driven button rules in phase 3.
            string lsUrlInstallIntegration = "";
            string lsUrlInstallPilot = "";
            string lsUrlInstallSAT = "";
            string lsUrlInstallUAT = "";
            string lsIntegrationTicketId = "";
            string lsSatTicketId = "";
            string lsUatTicketId = "";
            string lsPilotTicketId = "";
            string lsOtherTicketId = "";
            string lsDeployTicketId = "";
            string lsUrlOther = "";
            string lsUrlDeployment = "";

            foreach (DataRow loOrderRow in loOrder.Rows)
            {
                // Upper-casing makes the comparison with the fixed id independent of how the
                // stored id is cased.
                if (loOrderRow["orderstatus_id"].ToString().ToUpper() != "C285EF2A-8872-4DC2-A906-A10CE2863E7A")
                {
                    clsString.TranslateItem("compatible", "global", lsLanguage, ref loMenuData);
                }
            }

            string lsIntegrationComment = "";
            string lsSatComment = "";
            string lsUatComment = "";
            string lsPilotComment = "";
            string lsOtherComment = "";
            string lsDeploymentComment = "";

            // Phase 3 formats these fixed initial dates into startdate when no ticket of a
            // category matched or its start date could not be converted.
            DateTime ldUatTicketDate = Convert.ToDateTime("2000-01-01");
            DateTime ldSatTicketDate = Convert.ToDateTime("2000-01-01");
            DateTime ldIntegrationTicketDate = Convert.ToDateTime("2000-01-01");
            DateTime ldPilotTicketDate = Convert.ToDateTime("2000-01-01");
            DateTime ldOtherTicketDate = Convert.ToDateTime("2000-01-01");
            DateTime ldDeploymentTicketDate = Convert.ToDateTime("2000-01-01");

            writeToLogFileX("getdataformhub phase 2", ClueLogLevel._2_INFO);
            writeToLogFileX("ydeployid " + lsDeployId, ClueLogLevel._2_INFO);
            // Without a deploy id no ticket can be linked to the order, so all six sets of status,
            // ticket id, URL and date keep their initial values.
            if (lsDeployId != "")
            {
                foreach (DataRow dr in tickettable.Rows)
                {
                    // Tickets are matched by exact, case-sensitive text of targetvalue against the
                    // deploy id from the order row. When several tickets of one category match,
                    // each overwrites the previous one, so the last in table order wins.
                    if ((dr["targetvalue"].ToString()) == lsDeployId)
                    {
                        writeToLogFileX("xdeployid " + lsDeployId, ClueLogLevel._2_INFO);
                        // Lower-casing lets categorytype match regardless of stored case; unknown
                        // categories reach default and are ignored.
                        switch (dr["categorytype"].ToString().ToLower()) {

                            case "sat":
                                switch (dr["status"].ToString()) {
                                    case "20":
                                        clsString.TranslateItem("started", "global", lsLanguage, ref loMenuData);
                                        break;

                                    case "40":
                                        clsString.TranslateItem("compatible", "global", lsLanguage, ref loMenuData);
                                        break;

                                    case "120":
                                        clsString.TranslateItem("notcompatible", "global", lsLanguage, ref loMenuData);
                                        break;

                                }


                                // The variables named ...Comment hold the ticket's raw status
                                // code, not text. The hub passes compare them with codes such as
                                // "20" and "110" and build "from" prefixes from them.
                                lsSatComment = dr["status"].ToString();

                                string lsOwner = dr["ownerlogin"].ToString();
                                // Every category builds its URL from the same install page path,
                                // with the ticket id as the query value.
                                lsUrlInstallSAT = "/fragments2/Fragments/InstallRobot/UAT?ticket_id=" + dr["id"].ToString();
                                lsSatTicketId = dr["id"].ToString();
                                try
                                {
                                    // A DBNull or unconvertible startdate throws here, and the
                                    // empty catch keeps the fixed initial date.
                                    ldSatTicketDate = Convert.ToDateTime(dr["startdate"]);
                                }
                                catch
                                {

                                }
                                break;

                            case "uat":
                                switch (dr["status"].ToString())
                                {
                                    case "20":
                                        clsString.TranslateItem("started", "global", lsLanguage, ref loMenuData);
                                        break;

                                    case "40":
                                        clsString.TranslateItem("compatible", "global", lsLanguage, ref loMenuData);
                                        break;

                                    case "120":
                                        clsString.TranslateItem("notcompatible", "global", lsLanguage, ref loMenuData);
                                        break;

                                }

                                lsUatComment = dr["status"].ToString();

                                string lsOwner1 = dr["ownerlogin"].ToString();
                                lsUrlInstallUAT = "/fragments2/Fragments/InstallRobot/UAT?ticket_id=" + dr["id"].ToString();
                                lsUatTicketId = dr["id"].ToString();
                                try
                                {
                                    ldUatTicketDate = Convert.ToDateTime(dr["startdate"]);
                                }
                                catch
                                {

                                }
                                break;


                            case "other":
                                switch (dr["status"].ToString())
                                {
                                    case "20":
                                        clsString.TranslateItem("started", "global", lsLanguage, ref loMenuData);
                                        break;

                                    case "40":
                                        clsString.TranslateItem("compatible", "global", lsLanguage, ref loMenuData);
                                        break;

                                    case "120":
                                        clsString.TranslateItem("notcompatible", "global", lsLanguage, ref loMenuData);
                                        break;

                                }

                                lsOtherComment = dr["status"].ToString();

                                string lsOwner3 = dr["ownerlogin"].ToString();
                                lsUrlOther = "/fragments2/Fragments/InstallRobot/UAT?ticket_id=" + dr["id"].ToString();
                                lsOtherTicketId = dr["id"].ToString();
                                try
                                {

                                    ldOtherTicketDate = Convert.ToDateTime(dr["startdate"]);
                                }
                                catch
                                {

                                }
                                break;

                            case "integration":
                                writeToLogFile("this is integration vvv", ClueLogLevel._2_INFO);
                                switch (dr["status"].ToString())
                                {
                                    case "20":
                                        clsString.TranslateItem("started", "global", lsLanguage, ref loMenuData);
                                        break;

                                    case "40":
                                        clsString.TranslateItem("compatible", "global", lsLanguage, ref loMenuData);
                                        break;

                                    case "120":
                                        clsString.TranslateItem("notcompatible", "global", lsLanguage, ref loMenuData);
                                        break;

                                }

                                lsIntegrationComment = dr["status"].ToString();


                                string lsOwner4 = dr["ownerlogin"].ToString();
                                lsUrlInstallIntegration = "/fragments2/Fragments/InstallRobot/UAT?ticket_id=" + dr["id"].ToString();
                                lsIntegrationTicketId = dr["id"].ToString();
                                try
                                {

                                    ldIntegrationTicketDate = Convert.ToDateTime(dr["startdate"]);
                                }
                                catch
                                {

                                }
                                break;

                            // Pilot tickets come from tickettable, which is not limited by
                            // category, so they are matched here even though the query for
                            // loTicketsData leaves pilot out.
                            case "pilot":
                                switch (dr["status"].ToString())
                                {
                                    case "20":
                                        clsString.TranslateItem("started", "global", lsLanguage, ref loMenuData);
                                        break;

                                    case "40":
                                        clsString.TranslateItem("compatible", "global", lsLanguage, ref loMenuData);
                                        break;

                                    case "120":
                                        clsString.TranslateItem("notcompatible", "global", lsLanguage, ref loMenuData);
                                        break;

                                }

                                lsPilotComment = dr["status"].ToString();

                                string lsOwner5 = dr["ownerlogin"].ToString();
                                lsUrlInstallPilot = "/fragments2/Fragments/InstallRobot/UAT?ticket_id=" + dr["id"].ToString();
                                lsPilotTicketId = dr["id"].ToString();
                                try
                                {

                                    ldPilotTicketDate = Convert.ToDateTime(dr["startdate"]);
                                }
                                catch
                                {

                                }
                                break;

                            case "deployment":
                                switch (dr["status"].ToString())
                                {
                                    case "20":
                                        clsString.TranslateItem("started", "global", lsLanguage, ref loMenuData);
                                        break;

                                    case "40":
                                        clsString.TranslateItem("compatible", "global", lsLanguage, ref loMenuData);
                                        break;

                                    case "120":
                                        clsString.TranslateItem("notcompatible", "global", lsLanguage, ref loMenuData);
                                        break;

                                }

                                lsDeploymentComment = dr["status"].ToString();

                                string lsOwner6 = dr["ownerlogin"].ToString();
                                lsUrlDeployment = "/fragments2/Fragments/InstallRobot/UAT?ticket_id=" + dr["id"].ToString();
                                lsDeployTicketId = dr["id"].ToString();
                                try
                                {

                                    ldDeploymentTicketDate = Convert.ToDateTime(dr["startdate"]);
                                }
                                catch
                                {

                                }
                                break;

                            default:
                                break;
                        }
                        
                    }
                }
            }



            // The four new columns are DBNull on every existing row until a later step sets them.
            writeToLogFileX("getdataformhub phase3", ClueLogLevel._2_INFO);

            // add new columns
            loHubTable.Columns.Add("orderstatusid", typeof(string));
            loHubTable.Columns.Add("startdate", typeof(string));
            loHubTable.Columns.Add("enddate", typeof(string));
            loHubTable.Columns.Add("finalvisible", typeof(string));

            // Every row starts visible; only a row with a non-empty conditionid whose condition
            // evaluates to false is hidden.
            foreach (DataRow dr in loHubTable.Rows)
            {
                dr["finalvisible"] = "true";
                if (dr["conditionid"].ToString() != "")
                {
                    // get condition by conditiond id
                    DataTable loActualCondition = settingsConditionsGetData(dr["conditionid"].ToString(), lsClientId, loDB.ConnectionString, lsApplicationPath, lsMapPath);
                    writeToLogFileX("conditionid is " + dr["conditionid"].ToString(), ClueLogLevel._2_INFO);
                    // The condition is evaluated against the client's custom field definitions,
                    // the order's custom field content and the robot test content loaded above.
                    bool lbResult = getConditionResult(loActualCondition, customfieldtable, customfieldcontenttable, loCustomFieldContentTable);
                    writeToLogFileX("checking condition " + dr["conditionid"].ToString() + " result is " + lbResult.ToString(), ClueLogLevel._2_INFO);
                    if (!lbResult)
                    {
                        dr["finalvisible"] = "false";
                    }
                }
            }

            // Select returns a snapshot of the visible rows sorted by the order column; values
            // written to these rows go straight into loHubTable.
            foreach (DataRow dr in loHubTable.Select("finalvisible='true'", "order asc"))
            {

                // Every visible row gets the order's deploy id, which is empty if no order row
                // matched.
                dr["deployid"] = lsDeployId;
                writeToLogFileX("to " + dr["to"].ToString(), ClueLogLevel._2_INFO);
                // The "to" column decides the row's category by substring. The blocks run in the
                // order integration, sat, uat, other, deployment, pilot, and a later match
                // overwrites the category, ticket id and dates written by an earlier one.
                if (dr["to"].ToString().Contains("ticintegration"))
                {
                    dr["category"] = "integration";
                    dr["ticketid"] = lsIntegrationTicketId;

                    // Dates are written as a two-digit day, two-digit month and four-digit year
                    // separated by dots; enddate starts equal to startdate.
                    dr["startdate"] = ldIntegrationTicketDate.ToString("dd.MM.yyyy");
                    dr["enddate"] = dr["startdate"].ToString();

                    // Collects the ticket's log rows; the loop takes the first one and stops. If
                    // its dDateTime cannot be converted, enddate keeps the start date, and with no
                    // log rows or an empty ticket id nothing matches.
                    DataRow[] tickettable2 = loTicketsLogDataTable.Select("ticketid='" + lsIntegrationTicketId + "'");
                    foreach(DataRow dr2 in tickettable2)
                    {
                        try
                        {
                            dr["enddate"] = Convert.ToDateTime(dr2["dDateTime"].ToString()).ToString("dd.MM.yyyy");
                        }
                        catch
                        {

                        }
                        break;
                    }
                }

                // Any "to" containing "ticintegration" also contains "ticint", so such rows pass
                // through this block as well and receive the same values again.
                if (dr["to"].ToString().Contains("ticint"))
                {
                    dr["category"] = "integration";
                    dr["ticketid"] = lsIntegrationTicketId;

                    dr["startdate"] = ldIntegrationTicketDate.ToString("dd.MM.yyyy");
                    dr["enddate"] = dr["startdate"].ToString();

                    DataRow[] tickettable2 = loTicketsLogDataTable.Select("ticketid='" + lsIntegrationTicketId + "'");
                    foreach (DataRow dr2 in tickettable2)
                    {
                        try
                        {
                            dr["enddate"] = Convert.ToDateTime(dr2["dDateTime"].ToString()).ToString("dd.MM.yyyy");
                        }
                        catch
                        {

                        }
                        break;
                    }
                }



                // Same start and end date handling as for integration, using the SAT ticket.
                if (dr["to"].ToString().Contains("ticsat"))
                {
                    dr["category"] = "sat";
                    dr["ticketid"] = lsSatTicketId;

                    dr["startdate"] = ldSatTicketDate.ToString("dd.MM.yyyy");
                    dr["enddate"] = dr["startdate"].ToString();

                    DataRow[] tickettable2 = loTicketsLogDataTable.Select("ticketid='" + lsSatTicketId + "'");
                    foreach (DataRow dr2 in tickettable2)
                    {
                        try
                        {
                            dr["enddate"] = Convert.ToDateTime(dr2["dDateTime"].ToString()).ToString("dd.MM.yyyy");
                        }
                        catch
                        {

                        }
                        break;
                    }
                }

                if (dr["to"].ToString().Contains("ticuat"))
                {
                    dr["category"] = "uat";
                    dr["ticketid"] = lsUatTicketId;

                    dr["startdate"] = ldUatTicketDate.ToString("dd.MM.yyyy");
                    dr["enddate"] = dr["startdate"].ToString();

                    DataRow[] tickettable2 = loTicketsLogDataTable.Select("ticketid='" + lsUatTicketId + "'");
                    foreach (DataRow dr2 in tickettable2)
                    {
                        try
                        {
                            dr["enddate"] = Convert.ToDateTime(dr2["dDateTime"].ToString()).ToString("dd.MM.yyyy");
                        }
                        catch
                        {

                        }
                        break;
                    }
                }

                if (dr["to"].ToString().Contains("ticother"))
                {
                    dr["category"] = "other";
                    dr["ticketid"] = lsOtherTicketId;

                    dr["startdate"] = ldOtherTicketDate.ToString("dd.MM.yyyy");
                    dr["enddate"] = dr["startdate"].ToString();

                    DataRow[] tickettable2 = loTicketsLogDataTable.Select("ticketid='" + lsOtherTicketId + "'");
                    foreach (DataRow dr2 in tickettable2)
                    {
                        try
                        {
                            dr["enddate"] = Convert.ToDateTime(dr2["dDateTime"].ToString()).ToString("dd.MM.yyyy");
                        }
                        catch
                        {

                        }
                        break;
                    }
                }

                if (dr["to"].ToString().Contains("ticdeployment"))
                {
                    dr["category"] = "deployment";
                    dr["ticketid"] = lsDeployTicketId;

                    dr["startdate"] = ldDeploymentTicketDate.ToString("dd.MM.yyyy");
                    dr["enddate"] = dr["startdate"].ToString();

                    DataRow[] tickettable2 = loTicketsLogDataTable.Select("ticketid='" + lsDeployTicketId + "'");
                    foreach (DataRow dr2 in tickettable2)
                    {
                        try
                        {
                            dr["enddate"] = Convert.ToDateTime(dr2["dDateTime"].ToString()).ToString("dd.MM.yyyy");
                        }
                        catch
                        {

                        }
                        break;
                    }
                }

                if (dr["to"].ToString().Contains("ticpilot"))
                {
                    dr["category"] = "pilot";
                    dr["ticketid"] = lsPilotTicketId;

                    dr["startdate"] = ldPilotTicketDate.ToString("dd.MM.yyyy");
                    dr["enddate"] = dr["startdate"].ToString();

                    DataRow[] tickettable2 = loTicketsLogDataTable.Select("ticketid='" + lsPilotTicketId + "'");
                    foreach (DataRow dr2 in tickettable2)
                    {
                        try
                        {
                            dr["enddate"] = Convert.ToDateTime(dr2["dDateTime"].ToString()).ToString("dd.MM.yyyy");
                        }
                        catch
                        {

                        }
                        break;
                    }
                }


                // visible is set true on every row that passed the condition check; hidden rows
                // are skipped here and left out of the returned table.
                dr["orderstatusid"] = lsOrderStatusId;
                dr["visible"] = true;

                // A row whose "from" is empty or equals the order's current status id is an
                // available step. It gets its own action and the "start" title, or "confirm" when
                // noform is exactly "true".
                if (dr["from"].ToString() == lsOrderStatusId || dr["from"].ToString() == "")
                {
                    dr["buttonaction"] = dr["action"].ToString();
                    dr["buttontitle"] = clsString.TranslateItem("start", "global", lsLanguage, ref loMenuData);
                    if (dr["noform"].ToString() == "true")
                    {
                        dr["buttontitle"] = clsString.TranslateItem("confirm", "global", lsLanguage, ref loMenuData);
                    }
                }

                // For ticket-driven steps, "from" holds the prefix "ticintegration" followed by a
                // status code. The step is enabled only if an integration ticket was found and
                // "from" starts with the prefix plus that ticket's status: status "40" enables
                // "ticintegration40". Because this is a prefix test, status "4" would enable that
                // row too.
                if (dr["from"].ToString().StartsWith("ticintegration"))
                {
                    if (lsIntegrationComment != "")
                    {

                        if (dr["from"].ToString().StartsWith("ticintegration" + lsIntegrationComment))
                        {
                            dr["buttonaction"] = dr["action"].ToString();

                            // An empty result from documentationGetDataFormHubStatusId gives the
                            // "start" title and anything else gives "buttonedit". The call
                            // receives the step's success expression, the order status and all six
                            // ticket statuses.
                            if (documentationGetDataFormHubStatusId(dr["success"].ToString(), lsOrderStatusId, lsIntegrationComment, lsSatComment, lsUatComment, lsOtherComment, lsDeploymentComment, lsPilotComment) == "")
                            {
                                dr["buttontitle"] = clsString.TranslateItem("start", "global", lsLanguage, ref loMenuData);
                            }
                            else
                            {
                                dr["buttontitle"] = clsString.TranslateItem("buttonedit", "global", lsLanguage, ref loMenuData);


                            }
                        }
                    }
                }

                // Same prefix rule as the integration block, using the SAT ticket's status.
                if (dr["from"].ToString().StartsWith("ticsat"))
                {
                    if (lsSatComment != "")
                    {

                        if (dr["from"].ToString().StartsWith("ticsat" + lsSatComment))
                        {
                            dr["buttonaction"] = dr["action"].ToString();

                            if (documentationGetDataFormHubStatusId(dr["success"].ToString(), lsOrderStatusId, lsIntegrationComment, lsSatComment, lsUatComment, lsOtherComment, lsDeploymentComment, lsPilotComment) == "")
                            {
                                dr["buttontitle"] = clsString.TranslateItem("start", "global", lsLanguage, ref loMenuData);
                            }
                            else
                            {
                                dr["buttontitle"] = clsString.TranslateItem("buttonedit", "global", lsLanguage, ref loMenuData);


                            }
                        }
                    }
                }

                // Same prefix rule, using the UAT ticket's status.
                if (dr["from"].ToString().StartsWith("ticuat"))
                {
                    if (lsUatComment != "")
                    {


                        if (dr["from"].ToString().StartsWith("ticuat" + lsUatComment))
                        {
                            dr["buttonaction"] = dr["action"].ToString();

                            if (documentationGetDataFormHubStatusId(dr["success"].ToString(), lsOrderStatusId, lsIntegrationComment, lsSatComment, lsUatComment, lsOtherComment, lsDeploymentComment, lsPilotComment) == "")
                            {
                                dr["buttontitle"] = clsString.TranslateItem("start", "global", lsLanguage, ref loMenuData);
                            }
                            else
                            {
                                dr["buttontitle"] = clsString.TranslateItem("buttonedit", "global", lsLanguage, ref loMenuData);


                            }
                        }
                    }
                }

                // Same prefix rule, using the status of the ticket in category other.
                if (dr["from"].ToString().StartsWith("ticother"))
                {
                    if (lsOtherComment != "")
                    {


                        if (dr["from"].ToString().StartsWith("ticother" + lsOtherComment))
                        {
                            dr["buttonaction"] = dr["action"].ToString();

                            if (documentationGetDataFormHubStatusId(dr["success"].ToString(), lsOrderStatusId, lsIntegrationComment, lsSatComment, lsUatComment, lsOtherComment, lsDeploymentComment, lsPilotComment) == "")
                            {
                                dr["buttontitle"] = clsString.TranslateItem("start", "global", lsLanguage, ref loMenuData);
                            }
                            else
                            {
                                dr["buttontitle"] = clsString.TranslateItem("buttonedit", "global", lsLanguage, ref loMenuData);


                            }
                        }
                    }
                }

                // Same prefix rule, using the deployment ticket's status.
                if (dr["from"].ToString().StartsWith("ticdeployment"))
                {
                    if (lsDeploymentComment != "")
                    {
                        if (dr["from"].ToString().StartsWith("ticdeployment" + lsDeploymentComment))
                        {
                            dr["buttonaction"] = dr["action"].ToString();

                            if (documentationGetDataFormHubStatusId(dr["success"].ToString(), lsOrderStatusId, lsIntegrationComment, lsSatComment, lsUatComment, lsOtherComment, lsDeploymentComment, lsPilotComment) == "")
                            {
                                dr["buttontitle"] = clsString.TranslateItem("start", "global", lsLanguage, ref loMenuData);
                            }
                            else
                            {
                                dr["buttontitle"] = clsString.TranslateItem("buttonedit", "global", lsLanguage, ref loMenuData);


                            }
                        }
                    }
                }

                // Same prefix rule, using the pilot ticket's status.
                if (dr["from"].ToString().StartsWith("ticpilot"))
                {
                    if (lsPilotComment != "")
                    {
                        if (dr["from"].ToString().StartsWith("ticpilot" + lsPilotComment))
                        {
                            dr["buttonaction"] = dr["action"].ToString();

                            if (documentationGetDataFormHubStatusId(dr["success"].ToString(), lsOrderStatusId, lsIntegrationComment, lsSatComment, lsUatComment, lsOtherComment, lsDeploymentComment, lsPilotComment) == "")
                            {
                                dr["buttontitle"] = clsString.TranslateItem("start", "global", lsLanguage, ref loMenuData);
                            }
                            else
                            {
                                dr["buttontitle"] = clsString.TranslateItem("buttonedit", "global", lsLanguage, ref loMenuData);


                            }
                        }
                    }
                }

                // The category was set from "to" above; rows with no recognised category keep
                // their comment and URL unchanged in this switch.
                switch (dr["category"].ToString())
                {
                    case "integration":

                        // Only steps that received an action above are touched. The URL is set
                        // only when noform is exactly "false", so an empty noform leaves url as it
                        // was.
                        if (dr["buttonaction"].ToString() != "")
                        {
                            if (dr["noform"].ToString() == "false")
                            {
                                dr["url"] = lsUrlInstallIntegration;
                            }
                            // With a ticket status present, the comment starts as the raw code and
                            // is replaced by translated text for "20", "40" and "110"; any other
                            // code stays raw. The button then always becomes a ticket reset.
                            if (lsIntegrationComment != "")
                            {
                                dr["comment"] = lsIntegrationComment;
                                switch (lsIntegrationComment)
                                {
                                    case "20":
                                        dr["comment"] = clsString.TranslateItem("scheduledstart", "scheduled", lsLanguage, ref loMenuData);
                                        break;
                                    case "40":
                                        dr["comment"] = clsString.TranslateItem("compatible", "global", lsLanguage, ref loMenuData);
                                        break;
                                    case "110":
                                        dr["comment"] = clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref loMenuData);
                                        break;
                                }
                                dr["buttonaction"] = "ticketreset";
                                dr["buttontitle"] = clsString.TranslateItem("Reset", "global", lsLanguage, ref loMenuData);

                            }
                        }
                        break;

                    case "sat":
                        // Unlike the other categories, the SAT comment is written from the status
                        // even when the row has no action, and status "20" forces the reset action
                        // first. That makes buttonaction non-empty, so the block below also runs:
                        // for "20" the comment becomes the scheduled-start text and the URL is set
                        // when noform is "false".
                        dr["comment"] = lsSatComment;
                        if (lsSatComment == "20")
                        {
                            dr["buttonaction"] = "ticketreset";
                            dr["buttontitle"] = clsString.TranslateItem("Reset", "global", lsLanguage, ref loMenuData);
                        }
                        if (dr["buttonaction"].ToString() != "")
                        {
                            if (dr["noform"].ToString() == "false")
                            {
                                dr["url"] = lsUrlInstallSAT;
                            }
                            if (lsSatComment != "")
                            {
                                switch (lsSatComment)
                                {
                                    case "20":
                                        dr["comment"] = clsString.TranslateItem("scheduledstart", "scheduled", lsLanguage, ref loMenuData);
                                        break;
                                    case "110":
                                        dr["comment"] = clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref loMenuData);
                                        break;
                                }

                                dr["buttonaction"] = "ticketreset";
                                dr["buttontitle"] = clsString.TranslateItem("Reset", "global", lsLanguage, ref loMenuData);
                            }
                        }
                        break;
                    case "uat":
                        // For UAT, other, deployment and pilot, only "20" and "110" get a
                        // translated comment. For any other code the comment keeps whatever the
                        // row already held, while the button still becomes a ticket reset.
                        if (dr["buttonaction"].ToString() != "")
                        {
                            if (dr["noform"].ToString() == "false")
                            {
                                dr["url"] = lsUrlInstallUAT;
                            }
                            if (lsUatComment != "")
                            {
                                switch (lsUatComment)
                                {
                                    case "20":
                                        dr["comment"] = clsString.TranslateItem("scheduledstart", "scheduled", lsLanguage, ref loMenuData);
                                        break;
                                    case "110":
                                        dr["comment"] = clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref loMenuData);
                                        break;
                                }

                                dr["buttonaction"] = "ticketreset";
                                dr["buttontitle"] = clsString.TranslateItem("Reset", "global", lsLanguage, ref loMenuData);
                            }
                        }
                        break;

                    case "other":
                        if (dr["buttonaction"].ToString() != "")
                        {
                            if (dr["noform"].ToString() == "false")
                            {
                                dr["url"] = lsUrlOther;
                            }
                            if (lsOtherComment != "")
                            {
                                switch (lsOtherComment)
                                {
                                    case "20":
                                        dr["comment"] = clsString.TranslateItem("scheduledstart", "scheduled", lsLanguage, ref loMenuData);
                                        break;
                                    case "110":
                                        dr["comment"] = clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref loMenuData);
                                        break;
                                }

                                dr["buttonaction"] = "ticketreset";
                                dr["buttontitle"] = clsString.TranslateItem("Reset", "global", lsLanguage, ref loMenuData);

                            }
                        }
                        break;

                    case "deployment":
                        if (dr["buttonaction"].ToString() != "")
                        {
                            if (dr["noform"].ToString() == "false")
                            {
                                dr["url"] = lsUrlDeployment;
                            }
                            if (lsDeploymentComment != "")
                            {
                                switch (lsDeploymentComment)
                                {
                                    case "20":
                                        dr["comment"] = clsString.TranslateItem("scheduledstart", "scheduled", lsLanguage, ref loMenuData);
                                        break;
                                    case "110":
                                        dr["comment"] = clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref loMenuData);
                                        break;

                                }
                                dr["buttonaction"] = "ticketreset";
                                dr["buttontitle"] = clsString.TranslateItem("Reset", "global", lsLanguage, ref loMenuData);

                            }
                        }
                        break;

                    case "pilot":

                        if (dr["buttonaction"].ToString() != "")
                        {
                            if (dr["noform"].ToString() == "false")
                            {
                                dr["url"] = lsUrlInstallPilot;
                            }
                            if (lsPilotComment != "")
                            {
                                switch (lsPilotComment)
                                {
                                    case "20":
                                        dr["comment"] = clsString.TranslateItem("scheduledstart", "scheduled", lsLanguage, ref loMenuData);
                                        break;
                                    case "110":
                                        dr["comment"] = clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref loMenuData);
                                        break;
                                }
                                dr["buttonaction"] = "ticketreset";
                                dr["buttontitle"] = clsString.TranslateItem("Reset", "global", lsLanguage, ref loMenuData);
                            }
                        }
                        break;




                }

                writeToLogFileX("getdataformhub phase 5", ClueLogLevel._2_INFO);
                // Phase 5 overrides the comment using the row's success and fail expressions,
                // evaluated against the order status and every ticket status. An exception is
                // logged and leaves the row with whatever was written up to that point.
                try
                {
                    // success condition
                    if (documentationGetDataFormHubIsIt(dr["success"].ToString(), lsOrderStatusId, lsIntegrationComment, lsSatComment, lsUatComment, lsOtherComment, lsDeploymentComment, lsPilotComment))
                    {
                        dr["comment"] = clsString.TranslateItem("compatible", "global", lsLanguage, ref loMenuData);
                        dr["buttontitle"] = clsString.TranslateItem("buttonedit", "global", lsLanguage, ref loMenuData);

                        // Only success expressions that start with "tic" turn the button into a
                        // ticket reset.
                        if (dr["success"].ToString().StartsWith("tic"))
                        {
                            dr["buttonaction"] = "ticketreset";
                            dr["buttontitle"] = clsString.TranslateItem("Reset", "global", lsLanguage, ref loMenuData);
                        }
                    }
                    // This check runs after the success check, so a row matching both ends with
                    // the not-compatible comment.
                    if (documentationGetDataFormHubIsIt(dr["fail"].ToString(), lsOrderStatusId, lsIntegrationComment, lsSatComment, lsUatComment, lsOtherComment, lsDeploymentComment, lsPilotComment))
                    {
                        dr["comment"] = clsString.TranslateItem("notcompatible", "global", lsLanguage, ref loMenuData);
                        dr["buttontitle"] = clsString.TranslateItem("buttonedit", "global", lsLanguage, ref loMenuData);

                        if (dr["success"].ToString().StartsWith("tic"))
                        {
                            dr["buttonaction"] = "ticketreset";
                            dr["buttontitle"] = clsString.TranslateItem("Reset", "global", lsLanguage, ref loMenuData);
                        }

                    }

                    // When success contains the order status id as a substring, the comment
                    // becomes "Compatible" and overrides both checks above; the button is left as
                    // it is.
                    if (lsOrderStatusId != "")
                    {
                        if (dr["success"].ToString().Contains(lsOrderStatusId))
                        {
                            dr["comment"] = clsString.TranslateItem("Compatible", "global", lsLanguage, ref loMenuData);
                        }
                    }
                }
                catch (Exception ex)
                {
                    writeToLogFileX("error ex " + ex.Message, ClueLogLevel._2_INFO);
                }
            }


            // Gates the steps in order: each row after the first loses its action when the row
            // before it has an empty comment, so a step opens only after the previous visible step
            // shows a status. With comments "x", "" and "y", the first two keep their actions and
            // the third is cleared. The first row is never cleared.
            string lsStatusId = "";
            int liCounter = 0;
            foreach (DataRow dr in loHubTable.Select("finalvisible='true'", "order asc"))
            {
                if ((lsStatusId.ToString() == "") && (liCounter > 0))
                {
                    // DataRow column lookup is case-insensitive when only one column matches, so
                    // this writes the buttonaction column.
                    dr["buttonAction"] = "";
                }
                liCounter++;
                // A DBNull comment gives an empty string, which counts as no status for the next
                // row.
                lsStatusId = dr["comment"].ToString();
            }


            // These columns are added after the main passes and must not already exist in
            // loHubTable.
            loHubTable.Columns.Add("interruptedrole", typeof(string));
            loHubTable.Columns.Add("interrupteddate", typeof(string));
            loHubTable.Columns.Add("interruptedcomment", typeof(string));

            // All visible rows get the same pause role, date and comment, parsed from the newest
            // pause log entry.
            foreach (DataRow dr in loHubTable.Select("finalvisible='true'", "order asc"))
            {
                dr["interruptedrole"] = customerInterruptedUntil;
                dr["interrupteddate"] = applicationInterruptedUntil;
                dr["interruptedcomment"] = interruptedinfocomment;
            }

            // Resets the isolation level set at the start before the connection is released; no
            // query runs after this point.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            writeToLogFileX("getdataformhub end", ClueLogLevel._2_INFO);
            // Clone copies the schema, including every column added above, but none of the rows.
            DataTable returntable = loHubTable.Clone();
            // Copies each visible row column by column in order, so the caller gets only visible
            // steps sorted by order, while loHubTable still contains the hidden rows as well.
            foreach (DataRow dr in loHubTable.Select("finalvisible='true'", "order asc"))
            {
                DataRow newrow = returntable.NewRow();

                foreach (DataColumn dc in loHubTable.Columns)
                {
                    newrow[dc.ColumnName] = dr[dc.ColumnName];
                }

                returntable.Rows.Add(newrow);



            }
            return returntable;



        }

    }
}
