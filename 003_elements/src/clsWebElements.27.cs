/*
 * Builds DataTables for web views from SQL Server data: deployment tickets, kanban cards and
 * ticket grid rows. Each public method opens its own clsDB connection with a 1800 second timeout
 * and switches the session to READ UNCOMMITTED. It then runs SELECT statements built by string
 * concatenation and reshapes the results in memory with DataTable.Select lookups, added helper
 * columns and filtered copies. Before disconnecting, each method sets the isolation level back to
 * READ COMMITTED. Where client, deploy or filter values enter the SQL text, they pass through
 * sqlEscapeLiteral and sit inside quoted literals. The ticket grid also translates labels from the
 * second table of content\menu.xml and adds HTML snippets for delete, mail and report icons.
 */
using System;
using System.Data;
using System.IO;

using System.Net.Sockets;


using System.Windows.Forms;
using Newtonsoft.Json;
using System.Text;
using System.Net.Http;
using System.Net.Security;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Linq;
using System.Security.Policy;
using System.Security.Authentication;



using System.Web;
using System.Diagnostics.Eventing.Reader;
using Microsoft.Win32;
using System.Drawing.Printing;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Web.Security;
using System.Net.Http.Headers;



using System.Web.Script.Serialization;
using WelraNex;




namespace elements
{
    public partial class clsWebElements
    {



        /// <summary>
        /// Returns every tic_Ticket row with TargetType 'library' that has a matching pe_DeployXML
        /// row. Each row gets its first profileid and uattestid metadata values, plus a computed
        /// testuat column.
        /// </summary>
        public static DataTable kanbanGetDataTickets(string lsClientId, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            DataTable loResult = new DataTable();
            DataTable loGroupTable;
            // When the file exists, the second table of content\menu.xml is copied. A read failure
            // or a missing second table is swallowed, and the method goes on without it.
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loValuesDS = new DataSet();
                    loValuesDS.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loGroupTable = loValuesDS.Tables[1].Copy();
                }
                catch
                {
                }
            }
            clsDB dbc = new clsDB("");
            dbc.ConnectionString = lsConnectionString;
            dbc.TimeOut = 1800;
            dbc.Connected = true;
            // READ UNCOMMITTED applies to every later statement on this connection, including both
            // queries below, until the reset before the return.
            dbc.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            string message = "";
            message += "SELECT *, ";
            // Each correlated subquery takes the first matching metadata row. A ticket with no
            // 'profileid' or 'uattestid' row gets NULL here, which reads as an empty string
            // through ToString later.
            message += "(SELECT TOP(1) [svalue] FROM [tic_ticketmeta] WHERE [ticketid]=tic_Ticket.id AND [sName]='profileid') [profileid], ";
            message += "(SELECT TOP(1) [svalue] FROM [tic_ticketmeta] WHERE [ticketid]=tic_Ticket.id AND [sName]='uattestid') [testuatx] ";
            message += "FROM tic_Ticket ";
            // deployid is converted to nvarchar so it can be compared with the text column
            // TargetValue. Because this is an inner join, tickets whose TargetValue matches no
            // deployment are left out.
            message += "join pe_DeployXML on Convert(nvarchar(400),pe_DeployXML.deployid)=tic_ticket.TargetValue ";
            message += "where targettype='library'";
            // Logs the full SQL text at info level before it runs.
            writeToLogFile("ticket: " + message, ClueLogLevel._2_INFO);
            loResult = dbc.GetDataTable(message);
            // Robot tests are loaded once and probed per ticket with Select instead of being
            // joined in SQL.
            DataTable loTestGridTable = dbc.GetDataTable("SELECT * FROM [pe_robottest]");
            loResult.Columns.Add("testuat", Type.GetType("System.String"));
            foreach (DataRow row in loResult.Rows)
            {
                // By default testuat mirrors testuatx, whatever the category.
                row["testuat"] = row["testuatx"].ToString();
                // Only for category 'sat' (exact lowercase match), testuat is kept just when
                // pe_robottest has a row whose test_id equals testuatx. For example, testuatx 'T1'
                // with a matching test row keeps 'T1'; without one it becomes empty.
                if (row["categorytype"].ToString() == "sat")
                {
                    row["testuat"] = "";
                    foreach (DataRow dr in loTestGridTable.Select("test_id='" + row["testuatx"].ToString() + "'"))
                    {
                        row["testuat"] = row["testuatx"].ToString();
                    }
                }
            }
            writeToLogFile("found tickets: " + loResult.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            // Restores READ COMMITTED before the connection is closed.
            dbc.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            dbc.Connected = false;
            return loResult;
        }
        /// <summary>
        /// Builds kanban cards of two kinds for one client. 'package' cards come from deployments
        /// that have a ticket or an order and pass the order-stage filter. 'order' cards come from
        /// up to 500 sync orders. lsDeployId narrows both kinds to one deployment. lsStatus may be
        /// empty, 'all', 'onlytickets', 'onlyticketsactive', 'active' or a 36-character order
        /// status id.
        /// </summary>
        public static DataTable kanbanGetDataItems(string lsDeployId, string lsClientId, string lsStatus, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
      

          

      

            clsDB dbc = new clsDB("");
            dbc.ConnectionString = lsConnectionString;
            dbc.TimeOut = 1800;
            dbc.Connected = true;
            dbc.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            string message = "";
            message = "select *, ";
            // internalid is the first release metadata value named 'internalid'. iOrder and
            // orderid come from a first sync order of the deployment. ticketstatus is the lowest
            // status among the client's tickets for that deployment.
            message += "(SELECT TOP(1) [Value] FROM [pe_ReleaseMeta] WHERE pe_ReleaseMeta.[ReleaseId]=[pe_Release].[ReleaseId] AND pe_ReleaseMeta.[Name]='internalid') [internalid] ";
            message += ", (select top(1) obk_CodeOrderStatus.[iOrder] from obk_syncorders join obk_CodeOrderStatus on obk_CodeOrderStatus.orderstatus_id=obk_SyncOrders.orderstatus_id where obk_syncorders.deploy_id=pe_deployxml.deployid ) [iOrder] ";
            message += ", (select top(1) order_id from obk_syncorders where obk_syncorders.deploy_id=pe_deployxml.deployid ) [orderid] ";
            message += ", (select top(1) tic_ticket.Status from tic_ticket where (Convert(nvarchar(400),pe_DeployXML.deployid)=tic_ticket.TargetValue) AND tic_ticket.clientid='" + sqlEscapeLiteral(lsClientId) + "' order by status asc ) [ticketstatus] ";
            message += "from pe_DeployXML ";
            message += "JOIN pe_Release ON pe_Release.ReleaseId=pe_DeployXML.ReleaseId ";
            message += "JOIN pe_Package ON pe_Package.PackageId=pe_Release.PackageId ";
            message += "JOIN pe_Software on pe_Software.SoftwareId=pe_Package.SoftwareId ";
            message += "join pe_Manufacturer on pe_Manufacturer.ManufacturerId=pe_Software.ManufacturerId ";
            message += "where pe_Software.client_id='" + sqlEscapeLiteral(lsClientId) + "' ";
            // Keeps deployments of the client's software that have at least one client ticket, or
            // at least one sync order whose status exists in obk_CodeOrderStatus.
            message += "AND (((select top(1) tic_ticket.id from tic_ticket where (Convert(nvarchar(400),pe_DeployXML.deployid)=tic_ticket.TargetValue) AND tic_ticket.clientid='" + sqlEscapeLiteral(lsClientId) + "' ";
            message += " ) IS NOT NULL )";
            message += " OR ";
            message += "(select top(1) order_id from obk_syncorders join obk_CodeOrderStatus on obk_CodeOrderStatus.orderstatus_id=obk_SyncOrders.orderstatus_id where obk_syncorders.deploy_id=pe_deployxml.deployid ";
            message += ") IS NOT NULL ";
            message += ") ";
            // An empty lsDeployId keeps all matching deployments; otherwise only that deployid is
            // selected.
            if (lsDeployId != "")
            {
                message += " AND [deployid]='" + sqlEscapeLiteral(lsDeployId) + "' ";
            }
            writeToLogFile("kanbanGetDataItems: deployid " + lsDeployId, ClueLogLevel._2_INFO);
            DataTable loLayers = dbc.GetDataTable(message);
            writeToLogFile("kanbanGetDataItems: loPreOrderTable " + loLayers.Rows.Count.ToString(), ClueLogLevel._2_INFO);


            // Clone copies only the schema; rows that pass the stage rules below are copied in
            // column by column.
            DataTable loPackageWithTicketsTable = loLayers.Clone();
            foreach (DataRow datarow in loLayers.Rows)
            {
                // The rules apply in order. An empty iOrder keeps the row. A numeric iOrder below
                // 72 keeps it. A non-numeric iOrder throws inside the try and leaves the row
                // dropped. For example, iOrder 50 is kept and iOrder 72 is dropped.
                bool bfilter = true;
                bfilter = false;
                if (datarow["iOrder"].ToString() == "") // Bereitstellung ist noch nicht gestartet
                {
                    bfilter = true;
                }
                if (bfilter == false)
                {
                    try
                    {
                        if (Convert.ToInt32(datarow["iorder"]) < 72)
                        {
                            bfilter = true;
                        }
                    }
                    catch
                    {
                    }
                }
                // A kept row with no iOrder whose lowest client ticket status is 40 is dropped
                // again.
                if (bfilter == true && datarow["iOrder"].ToString() == "" && datarow["ticketstatus"].ToString() == "40")
                {
                    bfilter = false;
                }
                // Any kept row without an orderid is dropped here, so every package card that
                // follows has a sync order.
                if (bfilter == true && datarow["orderid"].ToString() == "")
                {
                    bfilter = false;
                }
                if (bfilter == true)
                {
                    DataRow mainrow = loPackageWithTicketsTable.NewRow();
                    foreach (DataColumn datacolumn in loPackageWithTicketsTable.Columns)
                    {
                        mainrow[datacolumn.ColumnName] = datarow[datacolumn.ColumnName];
                    }
                    loPackageWithTicketsTable.Rows.Add(mainrow);
                }
            }



            writeToLogFile("kanbanGetDataItems: loPackageWithTicketsTable " + loPackageWithTicketsTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);


            writeToLogFile("kanbanGetDataItems: " + message, ClueLogLevel._2_INFO);
            // One schema serves both package and order cards. The final copy keeps only rows whose
            // bhelper_valid is true.
            DataTable loMainTable = new DataTable();
            loMainTable.Columns.Add("mainid", Type.GetType("System.String"));
            loMainTable.Columns.Add("maintype", Type.GetType("System.String"));
            loMainTable.Columns.Add("orderstatus_id", Type.GetType("System.String"));
            loMainTable.Columns.Add("responsible_id", Type.GetType("System.String"));
            loMainTable.Columns.Add("spriority", Type.GetType("System.String"));
            loMainTable.Columns.Add("order_id", Type.GetType("System.String"));
            loMainTable.Columns.Add("iOrder", Type.GetType("System.String"));
            loMainTable.Columns.Add("shelper_packagetitle", Type.GetType("System.String"));
            loMainTable.Columns.Add("shelper_packagecomment", Type.GetType("System.String"));
            loMainTable.Columns.Add("shelper_internalid", Type.GetType("System.String"));
            loMainTable.Columns.Add("bhelper_valid", Type.GetType("System.Boolean"));
            loMainTable.Columns.Add("bhelper_active", Type.GetType("System.Boolean"));
            writeToLogFile("loPackageWithTicketsTable: " + loPackageWithTicketsTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
           
            
            message = "";
            message += "SELECT *, ";
            // Adds two custom field values per order. The package loop below reads only order_id,
            // orderstatus_id, responsible_id and iPriority from this table.
            message += "(SELECT TOP(1) [sValue] FROM obk_CustomFieldContent WHERE [customfield_id] = '88888888-0000-0000-0000-000000009500' AND obk_CustomFieldContent.[order_id]=[obk_SyncOrders].[order_id]) [InternalId], ";
            message += "(SELECT TOP(1) [sValue] FROM obk_CustomFieldContent WHERE [customfield_id] = '88888888-0000-0000-0000-000000009510' AND obk_CustomFieldContent.[order_id]=[obk_SyncOrders].[order_id]) [Internal] ";
            message += "FROM [obk_SyncOrders] ";
            message += "WHERE [client_id]='" + sqlEscapeLiteral(lsClientId) + "' ";
            if (lsDeployId != "")
            {
                message += "AND [deploy_id] = '" + sqlEscapeLiteral(lsDeployId) + "' ";
            }
            writeToLogFile("contenttable: status " + lsStatus, ClueLogLevel._2_INFO);
            writeToLogFile("contenttable: " + message, ClueLogLevel._2_INFO);
            DataTable loContentTable = dbc.GetDataTable(message);
            writeToLogFile("contenttable: " + loContentTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            // Each surviving deployment gets one package card. With an empty lsStatus, 'all',
            // 'onlytickets' or 'onlyticketsactive', the card is always shown. Otherwise bfilter
            // starts false and must be set by a status rule below.
            foreach (DataRow row in loPackageWithTicketsTable.Rows)
            {
                bool bfilter = true;
                if (lsStatus != "")
                {
                    bfilter = false;
                    if (lsStatus == "all" || lsStatus == "onlytickets" || lsStatus == "onlyticketsactive")
                    {
                        bfilter = true;
                    }
                }
                DataRow mainrow = loMainTable.NewRow();
                mainrow["mainid"] = row["deployid"];
                mainrow["maintype"] = "package";
                mainrow["orderstatus_id"] = "";
                mainrow["responsible_id"] = "";
                // 'sPriority' resolves to the 'spriority' column because DataTable column lookup
                // falls back to a case-insensitive match.
                mainrow["sPriority"] = "";
                mainrow["order_id"] = "";


                // When several orders share the deployment, each row returned by Select overwrites
                // the previous one, so the last one wins. With no order, the order fields stay
                // empty.
                foreach (DataRow orderrow in loContentTable.Select("deploy_id='" + row["deployid"].ToString() + "'"))
                {
                    mainrow["order_id"] = orderrow["order_id"].ToString();
                    mainrow["orderstatus_id"] = orderrow["orderstatus_id"].ToString();
                    mainrow["responsible_id"] = orderrow["responsible_id"].ToString();
                    mainrow["sPriority"] = orderrow["iPriority"].ToString();
                }
                // A status id given in lsStatus matches case-insensitively, so an id passed in
                // lowercase still selects a card whose order status is stored in uppercase.
                if (mainrow["orderstatus_id"].ToString().ToLower() == lsStatus.ToLower())
                {
                    bfilter = true;
                }
                // 'active' shows every card whose order status is neither of the two listed ids. A
                // card with an empty status also passes this test.
                if (lsStatus == "active" || lsStatus == "onlyticketsactive")
                {
                    if (mainrow["orderstatus_id"].ToString().ToUpper() != "639A9BBC-5E83-416F-886A-FB4BAF174AF2" && mainrow["orderstatus_id"].ToString().ToUpper() != "96A5B757-674A-4C37-B95C-D2CFA3AD256A")
                    {
                        bfilter = true;
                    }
                }
                if (bfilter == true)
                {
                    // A Version of '0' is left out of the title. Manufacturer 'M', Product 'P',
                    // Version '0' and Release 'R' give 'M P (R)', while Version '2' gives 'M P 2
                    // (R)'.
                    string version = " " + row["Version"].ToString();
                    if (row["Version"].ToString() == "0")
                    {
                        version = "";
                    }
                    mainrow["shelper_packagetitle"] = row["ManufacturerTitle"].ToString() + " " + row["Product"].ToString() + version + " (" + row["ReleaseName"].ToString() + ")";
                    mainrow["shelper_packagecomment"] = row["ReleaseComment"].ToString();
                    // If reading internalid throws, the catch leaves shelper_internalid unset and
                    // the card is still added.
                    try
                    {
                        mainrow["shelper_internalid"] = row["internalid"].ToString();
                    }
                    catch { }
                    mainrow["bhelper_valid"] = true;
                    loMainTable.Rows.Add(mainrow);
                }
            }
            writeToLogFile("kanbangetdataitems maintable has " + loMainTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            // The second card source: the client's sync orders joined to their status code, at
            // most 500 of them, sorted by manufacturer and then product name.
            message = "SELECT TOP (500) *, ";
            message += "(SELECT TOP(1) [sValue] FROM [obk_CustomFieldContent] WHERE obk_CustomFieldContent.[customfield_id]='88888888-0000-0000-0000-0000000009500' AND obk_CustomFieldContent.[order_id]=obk_SyncOrders.[order_id]) [internalid], ";
            message += "(SELECT TOP(1) [sValue] FROM [obk_CustomFieldContent] WHERE obk_CustomFieldContent.[customfield_id]='88888888-0000-0000-0000-0000000009510' AND obk_CustomFieldContent.[order_id]=obk_SyncOrders.[order_id]) [internal] ";
            message += "FROM [obk_SyncOrders] JOIN [obk_CodeOrderStatus] ON [obk_CodeOrderStatus].[orderstatus_id]=[obk_SyncOrders].[orderstatus_id] WHERE [client_id]='" + sqlEscapeLiteral(lsClientId) + "' ";
            // Without a deploy id, only orders whose deploy_id is NULL are listed. With one, only
            // the orders of that deployment are listed.
            if (lsDeployId == "")
            {
                message += "AND ([deploy_id] IS NULL) ";
            }
            else
            {
                message += "AND ([deploy_id] = '" + sqlEscapeLiteral(lsDeployId) + "') ";
            }
            // A 36-character lsStatus is used as an order status id, which is the length of a
            // hyphenated GUID string.
            if (lsStatus.Length == 36)
            {
                message += "AND ([obk_SyncOrders].[orderstatus_id]='" + sqlEscapeLiteral(lsStatus) + "')";
            }
            // 'active' applies the same two-id exclusion as the package cards and also requires a
            // status stage below 72.
            if (lsStatus == "active" || lsStatus == "onlyticketsactive")
            {
                message += "AND ([obk_SyncOrders].[orderstatus_id]<>'639A9BBC-5E83-416F-886A-FB4BAF174AF2' AND [obk_SyncOrders].[orderstatus_id]<>'96A5B757-674A-4C37-B95C-D2CFA3AD256A' AND [obk_CodeOrderStatus].[iOrder]<72) ";
            }
            message += "ORDER BY [sManufacturer] ASC, [sProductName] ASC";
            DataTable loActiveOrderTable = dbc.GetDataTable(message);
            writeToLogFile("loActiveOrderTable: " + message, ClueLogLevel._2_INFO);
            writeToLogFile("loActiveOrderTable: " + loActiveOrderTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            foreach (DataRow row in loActiveOrderTable.Rows)
            {
                try
                {
                    // 'onlytickets' and 'onlyticketsactive' still run the order query but add no
                    // order cards.
                    if (lsStatus != "onlytickets" && lsStatus != "onlyticketsactive")
                    {
                        DataRow mainrow = loMainTable.NewRow();
                        mainrow["mainid"] = row["order_id"];
                        mainrow["maintype"] = "order";
                        mainrow["order_id"] = row["order_id"].ToString();
                        mainrow["orderstatus_id"] = row["orderstatus_id"].ToString();
                        try
                        {
                            // The order title has no release part. If a column read throws, the
                            // title is left unset, and the log line below then shows it as empty.
                            mainrow["shelper_packagetitle"] = row["sManufacturer"].ToString() + " " + row["sProductName"].ToString() + " " + row["sVersion"].ToString();
                        }
                        catch { }
                        try
                        {
                            mainrow["responsible_id"] = row["responsible_id"].ToString();
                        }
                        catch { }
                        try
                        {
                            mainrow["shelper_internalid"] = row["internalid"].ToString();
                        }
                        catch { }
                        mainrow["bhelper_valid"] = true;
                        // Logs each order card as it is added.
                        writeToLogFile("adding order " + row["order_id"] + ":" + mainrow["shelper_packagetitle"].ToString(), ClueLogLevel._2_INFO);
                        loMainTable.Rows.Add(mainrow);
                    }
                }
                catch (Exception ex)
                {
                    // A row that throws is logged and skipped, and the loop continues with the
                    // next order.
                    writeToLogFile("adding order error: " + ex.Message, ClueLogLevel._2_INFO);
                }
            }

            // Every row added above sets bhelper_valid to true, so this copy holds every package
            // and order card.
            DataTable loValidMainTable = loMainTable.Clone();
            foreach (DataRow row in loMainTable.Select("bhelper_valid='true'"))
            {
                DataRow mainrow = loValidMainTable.NewRow();
                foreach (DataColumn datacolumn in loValidMainTable.Columns)
                {
                    mainrow[datacolumn.ColumnName] = row[datacolumn.ColumnName];
                }
                loValidMainTable.Rows.Add(mainrow);
            }

            // Resets the session isolation level before the connection is closed.
            dbc.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            dbc.Connected = false;
            writeToLogFile("clonetable kanban has " + loValidMainTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            return loValidMainTable;
        }
      
        /// <summary>
        /// Returns the ticket grid rows for one client. These are library tickets joined through
        /// their deployment to release, package, software and manufacturer, narrowed by the filter
        /// arguments and enriched with display and HTML helper columns. A row is finally kept only
        /// when lsSearch is empty or occurs in its folder text. For each filter argument, '(all)'
        /// means no condition.
        /// </summary>
        public static DataTable ticketGetDataItems(string lsClientId, string lsFilterTask, string lsFilterWorker, string lsFilterOwner, string lsFilterStatus, string lsTargetProfile, string lsFilterProject, string lsSearch, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
          
            writeToLogFile("start grdstatus_needdatasource", ClueLogLevel._2_INFO);
            // Holds the translation table passed to clsString.TranslateItem. If menu.xml is
            // missing or cannot be read, it stays an empty table.
            DataTable loGroupTable = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loValuesDS = new DataSet();
                    loValuesDS.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loGroupTable = loValuesDS.Tables[1].Copy();
                }
                catch
                {
                }
            }

            // The metadata subqueries pull the scheduled date and time, computer, profile and UAT
            // test id for each ticket. tic_Ticket.id is also exposed as TicketId for the delete
            // button arguments.
            string message = "select *, tic_Ticket.id [TicketId], ";
            message += "(select top(1) value FROM [pe_ReleaseMeta] WHERE pe_ReleaseMeta.[Name]='internalid' AND pe_ReleaseMeta.Releaseid=pe_Release.ReleaseId) [InternalId], ";
            message += "(select top(1) sValue FROM [tic_Ticketmeta] WHERE [sName]='scheduleddate' AND tic_ticket.id=tic_ticketmeta.ticketid) [DateFrom], ";
            message += "(select top(1) sValue FROM [tic_Ticketmeta] WHERE [sName]='scheduledtime' AND tic_ticket.id=tic_ticketmeta.ticketid) [TimeFrom], ";
            message += "(select top(1) sValue FROM [tic_Ticketmeta] WHERE [sName]='computerid' AND tic_ticket.id=tic_ticketmeta.ticketid) [ComputerId], ";
            message += "(select top(1) sValue FROM [tic_Ticketmeta] WHERE [sName]='profileid' AND tic_ticket.id=tic_ticketmeta.ticketid) [ProfileId], ";
            message += "(select top(1) sValue FROM [tic_Ticketmeta] WHERE [sName]='uattestid' AND tic_ticket.id=tic_ticketmeta.ticketid) [uattestid] ";
            message += "from tic_ticket ";
            // This join compares the deploy id as nvarchar(36) text with TargetValue, while the
            // kanban queries use nvarchar(400).
            message += "join pe_DeployXML on Convert(nvarchar(36),pe_DeployXML.DeployID)=tic_ticket.TargetValue ";
            message += "join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID ";
            message += "join pe_Package on pe_Package.PackageID=pe_Release.PackageID ";
            message += "join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID ";
            message += "join pe_Manufacturer on pe_manufacturer.manufacturerid=pe_software.manufacturerid ";
            message += "where TargetType='library' and clientid='" + sqlEscapeLiteral(lsClientId) + "' ";
            if (lsFilterTask != "(all)")
            {
                message += "AND [CategoryType]='" + sqlEscapeLiteral(lsFilterTask) + "' ";
            }
            if (lsFilterWorker != "(all)")
            {
                // The first three characters of the worker filter are removed before the
                // comparison with AssigneeId, so the value must be at least three characters long
                // or Substring throws.
                message += "AND [AssigneeId]='" + sqlEscapeLiteral(lsFilterWorker.Substring(3)) + "' ";
            }
            if (lsFilterOwner != "(all)")
            {
                message += "AND [OwnerLogin]='" + sqlEscapeLiteral(lsFilterOwner) + "' ";
            }
            if (lsFilterStatus != "(all)")
            {

                // 'active' excludes statuses 40 and 120. Any other value is parsed as an integer,
                // and text that does not parse becomes 0. For example, '20' gives [status]=20 and
                // 'x' gives [status]=0.
                if (lsFilterStatus == "active")
                {
                    message += "AND ([status]<>40 AND [status]<>120) ";
                }
                else
                {
                    int liFilterStatus;
                    int.TryParse(lsFilterStatus, out liFilterStatus);
                    message += "AND ([status]=" + liFilterStatus.ToString() + ") ";
                }
            }
            if (lsTargetProfile != "(all)")
            {
                // The profile filter requires a profileid metadata row with exactly this value.
                message += " AND (select top(1) sValue FROM [tic_Ticketmeta] WHERE [sName]='profileid' AND [sValue]='" + sqlEscapeLiteral(lsTargetProfile) + "' AND tic_ticket.id=tic_ticketmeta.ticketid) IS NOT NULL ";
            }
            // '(all)', '(unclassified)' and the empty string add no project condition; any other
            // value selects that ProjectId.
            switch (lsFilterProject)
            {
                case "(all)":
                    break;
                case "(unclassified)":
                    break;
                case "":
                    break;
                default:
                    {
                        message += " AND ([ProjectId]='" + sqlEscapeLiteral(lsFilterProject) + "') ";
                        break;
                    }
            }
            writeToLogFile(message, ClueLogLevel._2_INFO);
            clsDB dbc = new clsDB("");
            dbc.ConnectionString = lsConnectionString;
            dbc.TimeOut = 1800;
            dbc.Connected = true;
            dbc.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            string lsElementsInstancePath = "";
            // The client's DeliveriesServer value from cus_pe_general becomes the base of the UAT
            // link in the owner mail. If it is absent, the link starts with the bare path.
            if (lsClientId != "")
            {
                DataTable loCusPeGeneralTableStorage = dbc.GetDataTable("SELECT * FROM [cus_pe_general] WHERE [client_id]='" + sqlEscapeLiteral(lsClientId) + "' and sname='DeliveriesServer'");
                if (loCusPeGeneralTableStorage.Rows.Count > 0)
                {
                    lsElementsInstancePath = loCusPeGeneralTableStorage.Rows[0]["sValue"].ToString();
                }
            }
            // Computers and profiles of the client are loaded once and then looked up per ticket
            // by id.
            DataTable loComputerTable = dbc.GetDataTable("SELECT * FROM [trc_Computer] WHERE [ClientId]='" + sqlEscapeLiteral(lsClientId) + "'");
            DataTable loProfileTable = dbc.GetDataTable("SELECT * FROM [pe_Profile] where [client_id]='" + sqlEscapeLiteral(lsClientId) + "'");
            DataTable loCrmGridTable = dbc.GetDataTable(message);
            writeToLogFile("end mysql", ClueLogLevel._2_INFO);
            // Helper columns are added to the query result so the loop can fill them for each
            // ticket.
            loCrmGridTable.Columns.Add("incoming_id", Type.GetType("System.Guid"));
            loCrmGridTable.Columns.Add("shelper_image", Type.GetType("System.String"));
            loCrmGridTable.Columns.Add("Folder", Type.GetType("System.String"));
            loCrmGridTable.Columns.Add("Machine", Type.GetType("System.String"));
            loCrmGridTable.Columns.Add("shelper_profile", Type.GetType("System.String"));
            loCrmGridTable.Columns.Add("shelper_datefrom", Type.GetType("System.String"));
            loCrmGridTable.Columns.Add("shelper_timefrom", Type.GetType("System.String"));
            loCrmGridTable.Columns.Add("shelper_fulltime", Type.GetType("System.String"));
            loCrmGridTable.Columns.Add("shelper_email", Type.GetType("System.String"));
            loCrmGridTable.Columns.Add("shelper_emailbutton", Type.GetType("System.String"));
            loCrmGridTable.Columns.Add("shelper_status", Type.GetType("System.String"));
            loCrmGridTable.Columns.Add("assigneename", Type.GetType("System.String"));
            loCrmGridTable.Columns.Add("ownername", Type.GetType("System.String"));
            loCrmGridTable.Columns.Add("shelper_deletebutton", Type.GetType("System.String"));
            loCrmGridTable.Columns.Add("shelper_reporturl", Type.GetType("System.String"));
            // Supplies the status names used for the shelper_status lookup below.
            DataTable loTicketStatusTable = documentationGetDataTicketStatus2(lsClientId, lsLanguage, lsConnectionString, lsMapPath);
            DataTable loEmailTable = dbc.GetDataTable("SELECT * FROM [pe_ReleaseMeta] WHERE [Name]='installrobotpersonemail'");
            clsReport loReportAPI = new clsReport("");
            // Assignee value/text pairs; each ticket's AssigneeId is matched against the end of
            // every value.
            DataTable loAssigneeTable = loReportAPI.GetTicketAssignees(lsClientId, dbc.ConnectionString);
            foreach (DataRow datarow in loCrmGridTable.Rows)
            {
                // The outer try catches anything the inner ones let through and logs it. The row
                // keeps the columns set so far and stays in the result.
                try
                {
                    try
                    {
                        writeToLogFile("datefrom: " + datarow["datefrom"].ToString(), ClueLogLevel._2_INFO);
                    }
                    catch { }
                    datarow["shelper_datefrom"] = "";
                    try
                    {
                        // datefrom is parsed by Convert.ToDateTime under the current culture and
                        // written as day.month.year. A NULL or unparseable value leaves the empty
                        // string.
                        datarow["shelper_datefrom"] = Convert.ToDateTime(datarow["datefrom"]).ToString("dd.MM.yyyy");
                    }
                    catch { }
                    writeToLogFile("shelper_datefrom: " + datarow["shelper_datefrom"].ToString(), ClueLogLevel._2_INFO);
                    try
                    {
                        // Select(...)[0] throws when no computer matches, and the catch leaves
                        // Machine as DBNull. The profile title lookup below behaves the same way.
                        datarow["Machine"] = loComputerTable.Select("id='" + datarow["computerid"].ToString() + "'")[0]["name"].ToString();
                    }
                    catch { }
                    try
                    {
                        datarow["shelper_profile"] = loProfileTable.Select("profile_id='" + datarow["profileid"].ToString() + "'")[0]["profiletitle"].ToString();
                    }
                    catch { }

                    datarow["shelper_timefrom"] = "";
                    // A scheduled time of '0' or '1' becomes the translated morning or afternoon
                    // label; any other value leaves the field empty.
                    switch (datarow["timefrom"].ToString())
                    {
                        case "0":
                            datarow["shelper_timefrom"] = clsString.TranslateItem("morning", "global", lsLanguage, ref loGroupTable);
                            break;
                        case "1":
                            datarow["shelper_timefrom"] = clsString.TranslateItem("afternoon", "global", lsLanguage, ref loGroupTable);
                            break;
                    }
                    try
                    {
                        datarow["shelper_fulltime"] = datarow["shelper_datefrom"].ToString() + " " + datarow["shelper_timefrom"].ToString();
                    }
                    catch { }
                    datarow["incoming_id"] = datarow["deployid"].ToString();
                    // The category label is looked up under 'category' plus the lowercased
                    // category type, and falls back to the raw type when the translation is empty.
                    // For example, type 'SAT' with no translation, manufacturer 'M', product 'P',
                    // version '2', release 'R' and internal id '7' gives 'SAT: M P 2 R (7)'.
                    string folder = clsString.TranslateItem("category" + datarow["categorytype"].ToString().ToLower(), "global", lsLanguage, ref loGroupTable);
                    if (folder == "")
                    {
                        folder = datarow["categorytype"].ToString();
                    }
                    datarow["folder"] = folder + ": " + datarow["ManufacturerTitle"].ToString() + " " + datarow["Product"].ToString() + " " + datarow["Version"].ToString() + " " + datarow["releasename"].ToString();
                    if (datarow["InternalId"].ToString() != "")
                    {
                        datarow["folder"] = datarow["folder"].ToString() + " (" + datarow["internalid"].ToString() + ")";
                    }
                    writeToLogFile(datarow["folder"].ToString() + " shelper_fulltime: " + datarow["shelper_fulltime"].ToString(), ClueLogLevel._2_INFO);
                    // ownername holds the owner login itself, which the mail link below uses as
                    // the recipient.
                    datarow["ownername"] = datarow["ownerlogin"].ToString();
                    try
                    {
                        // assigneename starts as the raw AssigneeId and is replaced by the text of
                        // every assignee whose value ends with it, so the last matching row wins.
                        datarow["assigneename"] = datarow["AssigneeId"].ToString();
                        if (datarow["assigneename"].ToString() != "")
                        {
                            foreach (DataRow datarowassignee in loAssigneeTable.Rows)
                            {
                                if (datarowassignee["value"].ToString().EndsWith(datarow["assigneename"].ToString()))
                                {
                                    datarow["assigneename"] = datarowassignee["text"].ToString();
                                }
                            }
                        }
                    }
                    catch { }
                    // Unlike the lookups above, this one has no inner try. A status missing from
                    // loTicketStatusTable throws, and the outer catch then skips the delete, mail
                    // and report columns for that ticket.
                    datarow["shelper_status"] = loTicketStatusTable.Select("orderstatus_id='" + datarow["status"].ToString() + "'")[0]["sName"].ToString();


                    StringBuilder sb9 = new StringBuilder();
                    try
                    {


                       
                        // Each value is JavaScript-encoded into a JSON object. The whole JSON is
                        // then encoded again as a quoted JavaScript string argument, and the
                        // handler is HTML-attribute-encoded for the single-quoted onclick.
                        string lsDeleteArgs = "{\"clientid\":\"" + HttpUtility.JavaScriptStringEncode(lsClientId) + "\",\"ticketid\":\"" + HttpUtility.JavaScriptStringEncode(datarow["ticketid"].ToString()) + "\",\"language\":\"" + HttpUtility.JavaScriptStringEncode(lsLanguage) + "\"}";
                        string lsDeleteClick = "robotreservationdeleteclick(event," + HttpUtility.JavaScriptStringEncode(lsDeleteArgs, true) + ")";
                        sb9.AppendLine("   <div style='cursor: pointer;' onmouseover='' onclick='" + HttpUtility.HtmlAttributeEncode(lsDeleteClick) + "' > ");
                        sb9.AppendLine("      <img src=\"/fragments2/content/images/trash.svg\" />");
                        sb9.AppendLine("   </div>");

                    } catch { }
                    datarow["shelper_deletebutton"] = sb9.ToString();
                    if (datarow["ownername"].ToString() != "")
                    {
                        try
                        {
                            // The mail link puts the folder text into both subject and body and
                            // points at the UAT page for this ticket id on the DeliveriesServer
                            // base. The whole href is HTML-attribute-encoded when it is placed in
                            // the anchor.
                            string lsMailHref = "mailto:" + datarow["ownername"].ToString() + "?subject=Testing%20fuer%20" + datarow["folder"].ToString() + "&body=Sehr geehrte Testverantwortliche, sehr geehrter Testverantwortlicher. Wir bedanken uns für Ihre Testbemühungen für die nachfolgende Software: " + datarow["folder"].ToString() + ". Bitte besuchen Sie den nachfolgenden Link, um mit dem Testen zu beginnen: " + lsElementsInstancePath + "/Fragments/InstallRobot/UAT?ticket_id=" + datarow["id"].ToString();
                            datarow["shelper_emailbutton"] = "<a href=\"" + HttpUtility.HtmlAttributeEncode(lsMailHref) + "\"><img src=\"" + HttpUtility.HtmlAttributeEncode(lsApplicationPath + "/Content/images/mail.svg") + "\" /></a>";
                        }
                        catch { }
                    }
                    try
                    {
                        // For category SAT in any case, the report link goes to the ticket when no
                        // UAT test id is stored and to the test otherwise, both with the warning
                        // icon. Other categories link to the ticket with the success icon.
                        // shelper_email holds this report link, not the mail link.
                        if (datarow["categorytype"].ToString().ToUpper() == "SAT")
                        {
                            if (datarow["uattestid"].ToString() == "")
                            {
                                string lsReportUrl = lsApplicationPath + "/Fragments/InstallRobot/UAT?ticket_id=" + Uri.EscapeDataString(datarow["id"].ToString());
                                datarow["shelper_email"] = "<a href=\"" + HttpUtility.HtmlAttributeEncode(lsReportUrl) + "\"><img src=\"" + HttpUtility.HtmlAttributeEncode(lsApplicationPath + "/Content/images/report_yellow_warning.svg") + "\" /></a>";
                                datarow["shelper_reporturl"] = lsReportUrl;
                            }
                            else
                            {
                                string lsReportUrl = lsApplicationPath + "/Fragments/InstallRobot/UAT?test_id=" + Uri.EscapeDataString(datarow["uattestid"].ToString());
                                datarow["shelper_email"] = "<a href=\"" + HttpUtility.HtmlAttributeEncode(lsReportUrl) + "\"><img src=\"" + HttpUtility.HtmlAttributeEncode(lsApplicationPath + "/Content/images/report_yellow_warning.svg") + "\" /></a>";
                                datarow["shelper_reporturl"] = lsReportUrl;
                            }
                        }
                        else
                        {
                            string lsReportUrl = lsApplicationPath + "/Fragments/InstallRobot/UAT?ticket_id=" + Uri.EscapeDataString(datarow["id"].ToString());
                            datarow["shelper_email"] = "<a href=\"" + HttpUtility.HtmlAttributeEncode(lsReportUrl) + "\"><img src=\"" + HttpUtility.HtmlAttributeEncode(lsApplicationPath + "/Content/images/report_yellow_success.svg") + "\" /></a>";
                            datarow["shelper_reporturl"] = lsReportUrl;
                        }
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    writeToLogFile("error: " + ex.Message, ClueLogLevel._2_INFO);
                }
            }
            // Clone gives an identical schema, so every column exists in both tables, and the
            // per-column catch only guards the value copy.
            DataTable loTableCrmGridWithCombo = loCrmGridTable.Clone();
            try
            {
                writeToLogFile("try?", ClueLogLevel._2_INFO);
                writeToLogFile("datatable: " + loCrmGridTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                foreach (DataRow datarow in loCrmGridTable.Rows)
                {
                    bool bfilter = true;
                    // lsSearch matches case-insensitively anywhere in the folder text. For
                    // example, 'pro' matches 'SAT: M Pro 2 R'.
                    if (lsSearch != "")
                    {
                        bfilter = false;
                        if (datarow["folder"].ToString().ToLower().Contains(lsSearch.ToLower()))
                        {
                            bfilter = true;
                        }
                    }
                    if (bfilter == true)
                    {
                        try
                        {

                            DataRow drNew = loTableCrmGridWithCombo.NewRow();

                            foreach (DataColumn column in loTableCrmGridWithCombo.Columns)
                            {
                                try
                                {
                                    drNew[column.ColumnName] = datarow[column.ColumnName];
                                }
                                catch
                                {
                                }

                            }
                            loTableCrmGridWithCombo.Rows.Add(drNew);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                writeToLogFile("ex2: " + ex.Message, ClueLogLevel._2_INFO);
            }
            // Restores READ COMMITTED before disconnecting, as the kanban methods do.
            dbc.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            dbc.Connected = false;
            dbc = null;
            writeToLogFile("end grdstatus_needdatasource", ClueLogLevel._2_INFO);
            return loTableCrmGridWithCombo;
        }
       
    }
}
