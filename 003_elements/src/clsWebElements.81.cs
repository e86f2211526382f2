/*
 * Builds the order-status data behind a reporting website, always for one client id: a per-status
 * count table for an overview chart, a filtered and decorated order list, and a raw order list.
 * The chart and the filtered list both load the client's orders, tickets, client metadata and
 * documentation-status rows, then call GetActualOrderStatusGuid for each order, so both views
 * resolve an order to the same status GUID. Each chart row carries a link whose objectvalue is the
 * bare status label, and the filtered list compares that value against each order's resolved
 * label. Each report method opens its own clsDB connection and closes it once its queries are
 * done.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using WelraNex;



namespace elements
{
    public partial class clsWebElements
    {
        #region Website Helpers

        /// <summary>
        /// Counts a client's orders per resolved status for a pie chart. Rows appear only for
        /// objecttype "orders" with objectname "status" or "allstatus", compared case-sensitively.
        /// Any other combination returns an empty table that still has the full column set. Each
        /// row holds the status label with its count appended, the count, the status GUID in
        /// realid, a sort rank, a color and a drill-down link.
        /// </summary>
        public static DataTable reportOrdersGetDataOverviewChart(string lsClientId,
            string lsObjectType,
            string lsObjectName,
            string lsObjectValue,
            string lsCustom,
            bool lbIncludeDead,
            string lsHostDeadDays,
            string lsConnectionString,
            string lsLanguage,
            string lsApplicationPath,
            string lsMapPath
            )
        {
            // Doubles every single quote so the id can sit inside the single-quoted SQL literals
            // below. A null id stays null, and concatenating null yields an empty string, so the
            // queries then compare against client_id=''.
            string lsSqlClientId = lsClientId == null ? null : lsClientId.Replace("'", "''");

            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            // Dirty reads apply to every query on this connection until the matching READ
            // COMMITTED statement after the counting. Order, ticket and metadata rows read here
            // may therefore include uncommitted changes.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            DataTable loMenuTable = new DataTable();

                // The global menu.xml is read first and only its second table is kept. A missing
                // file leaves the table empty. A parse error or a file with fewer than two tables
                // throws inside the try and also leaves it empty.
                if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
                {
                    try
                    {
                        DataSet ds = new DataSet();
                        ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                        loMenuTable = ds.Tables[1].Copy();
                    }
                    catch
                    { }
                }


                // A client-specific menu.xml replaces the global table only when GetClientMenuPath
                // returns a path and that file exists. If it fails to parse, the global table
                // already loaded is kept, because loMenuTable is assigned only after a successful
                // read.
                string lsClientMenuPath = GetClientMenuPath(lsMapPath, lsClientId);
                if (lsClientMenuPath != null && System.IO.File.Exists(lsClientMenuPath))
                {
                    try
                    {
                        DataSet ds = new DataSet();
                        ds.ReadXml(lsClientMenuPath);
                        loMenuTable = ds.Tables[1].Copy();
                    }
                    catch
                    { }
                }
            clsString loString = new clsString();


            // Result schema: value holds the number of orders per status and realid holds the
            // status GUID used to group them. ihelper_order is the status rank used for sorting.
            // shelper_name keeps the bare label, without the count suffix that is added to name
            // later.
            DataTable loReturn = new DataTable();

            loReturn.Columns.Add("name", typeof(System.String));
            loReturn.Columns.Add("value", typeof(System.Int32));
            loReturn.Columns.Add("realid", typeof(System.String));

            loReturn.Columns.Add("ihelper_order", typeof(System.Int32));

            loReturn.Columns.Add("shelper_bigimage", typeof(System.String));
            loReturn.Columns.Add("shelper_name", typeof(System.String));
            loReturn.Columns.Add("ihelper_count", typeof(System.Int32));
            loReturn.Columns.Add("shelper_color", typeof(System.String));


            // The documentation-status rows supply the label (shelper_status) and rank
            // (iRealOrder) per orderstatus_id. They also supply the categorystatusorder values per
            // iOrder that GetActualOrderStatusGuid compares.
            DataTable loDocumentationStatusTable =
                     documentationGetDataStatus(lsClientId,
                               false,
                               lsLanguage,
                               lsConnectionString,
                               lsMapPath);


            DataTable loOrderStatusTable = loDB.GetDataTable("select * from obk_CodeOrderStatus");

            // The subquery attaches to each integration, uat or sat ticket the order whose
            // deploy_id equals the ticket's TargetValue, both compared as 36-character text. This
            // lets tickets be filtered by order_id later. A ticket with no matching order gets a
            // null order_id.
            DataTable loTicketTable =
                     loDB.GetDataTable("select *, (select top(1) order_id from obk_SyncOrders where convert(nvarchar(36),deploy_id)=Convert(nvarchar(36),tic_ticket.TargetValue)) [order_id] from tic_ticket where (CategoryType='integration' or CategoryType='uat' or CategoryType='sat') and clientid='" + lsSqlClientId + "' ");

            DataTable loClientsMetaTable =
                     loDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + lsSqlClientId + "'");


            writeToLogFile("reportOrdersGetDataOverviewChart loducmentationstatustable has " + loDocumentationStatusTable.Rows.Count, ClueLogLevel._2_INFO);

            writeToLogFile("reportOrdersGetDataOverviewChart", ClueLogLevel._2_INFO);

            writeToLogFile("reportOrdersGetDataOverviewChart objecttype " + lsObjectType, ClueLogLevel._2_INFO);
            writeToLogFile("reportOrdersGetDataOverviewChart objectname " + lsObjectName, ClueLogLevel._2_INFO);





            clsReport loReport = new clsReport("");

            if (lsObjectType == "orders")
            {
                if (lsObjectName == "status" || (lsObjectName == "allstatus"))
                {
                    // The NOT LIKE '% Driver' pattern drops products whose names end in a space
                    // followed by "Driver". The two aliases expose manufacturer and product under
                    // helper names.
                    DataTable loSyncOrdersTable =
                    loDB.GetDataTable("SELECT *, [sManufacturer] [shelper_manufacturer], [sProductName] [shelper_product] FROM obk_SyncOrders where obk_SyncOrders.sProductName NOT LIKE '% Driver' AND client_id='" + lsSqlClientId + "'");




                    foreach (DataRow drOrder in loSyncOrdersTable.Rows)
                    {
                        // Resolves the order's current status from its stored status and its
                        // tickets. An empty string comes back when the order row is not found or
                        // resolution throws, and those orders are all grouped under an empty
                        // realid.
                        string lsStatus = GetActualOrderStatusGuid(drOrder["order_id"].ToString(), ref loSyncOrdersTable, ref loTicketTable, ref loDocumentationStatusTable, ref loClientsMetaTable);


                        string lsorderstatus = "";
                        int liOrder = -1;
                        // Label and rank come from the documentation-status row with that GUID; if
                        // several match, the last one wins. With no match the label stays empty
                        // and the rank stays -1. The unboxing cast requires iRealOrder to hold an
                        // Int32, so DBNull there throws out of the method.
                        foreach (DataRow loRow in loDocumentationStatusTable.Select("orderstatus_id='" + lsStatus + "'"))
                        {
                            lsorderstatus = loRow["shelper_status"].ToString();
                            liOrder = (int)loRow["iRealOrder"];
                        }
                        string lsOrderStatusColor = clsString.GetColorForOrderStatus(lsStatus);




                        // Groups by status GUID: the first order with a GUID adds a row with value
                        // 1, and each later order with it increments that row. Example: orders
                        // resolving to A, B, A give rows A=2 and B=1.
                        DataRow[] drFound = loReturn.Select("realid='" + lsStatus + "'");

                        if (drFound.Length == 0)
                        {
                            DataRow loAdd = loReturn.NewRow();
                            loAdd["name"] = lsorderstatus;
                            loAdd["realid"] = lsStatus;
                            loAdd["ihelper_order"] = liOrder;

                            loAdd["shelper_color"] = lsOrderStatusColor;

                            // shelper_name is copied before the count suffix is appended below, so
                            // it stays the bare label that the drill-down link passes on.
                            loAdd["shelper_name"] = loAdd["name"].ToString();

                            loAdd["value"] = 1;
                            loReturn.Rows.Add(loAdd);
                        }
                        else
                        {
                            drFound[0]["value"] = Convert.ToInt32(drFound[0]["value"]) + 1;
                        }

                    }

                    // Runs only after all orders are counted, so each label gets its final count.
                    // Example: a label with two orders becomes "Label (2)".
                    foreach (DataRow drRow in loReturn.Rows)
                    {
                        drRow["name"] = drRow["name"].ToString() + " (" + drRow["value"].ToString() + ")";
                    }
                }
            }

            // Restores the default isolation level once all reads are done and before the
            // connection is closed. The remaining steps only reshape in-memory tables.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            loDB.Connected = false;
            loDB = null;


            // The second pass copies rows in ascending ihelper_order and adds the link column.
            // Clone copies the schema but no rows, so every value is copied column by column.
            DataTable loReturn2 = loReturn.Clone();
            loReturn2.Columns.Add("shelper_link", typeof(System.String));
            foreach (DataRow loRowOriginal in loReturn.Select("", "ihelper_order asc"))
            {
                DataRow loRow = loReturn2.NewRow();

                // ihelper_count is never assigned when rows are created above, so every row gets
                // -1 here. The write goes to the source row, which is copied right after.
                if (loRowOriginal["ihelper_count"] == DBNull.Value)
                    loRowOriginal["ihelper_count"] = -1;


                foreach (DataColumn loColumn in loReturn.Columns)
                {
                    loRow[loColumn.ColumnName] = loRowOriginal[loColumn.ColumnName];
                }


                // shelper_bigimage is likewise never filled above, so each row falls back to the
                // transparent placeholder image under the application path.
                if (loRow["shelper_bigimage"].ToString() == "")
                {
                    loRow["shelper_bigimage"] = lsApplicationPath + "/content/images/transparent.png";
                }



                // The link reopens the overview for one status, with objectvalue set to the
                // trimmed bare label. reportOrdersGetDataOverviewList compares that value,
                // ignoring case, against each order's resolved label. Example: objecttype orders,
                // objectname status and label "UAT Started" give
                // ordersoverview?objecttype=orders&objectname=status&objectvalue=UAT
                // Started&char=pie, then the client id.
                string lsLink = lsApplicationPath + "/shop/reports/ordersoverview";

                string lsSearchValue = loRow["shelper_name"].ToString();

                lsSearchValue = lsSearchValue.Trim();

                string lsWishedChart = "pie";
                loRow["shelper_link"] = lsLink + "?objecttype=" + lsObjectType +
                        "&objectname=" + lsObjectName +
                        "&objectvalue=" + lsSearchValue +
                        "&char=" + lsWishedChart +
                        "&clientid=" + lsClientId;


                loReturn2.Rows.Add(loRow);
            }



            // The third pass reorders rows by ihelper_count descending and recomputes colors.
            // Clone already carries shelper_color, so the Add below throws a duplicate-name
            // exception that the empty catch absorbs, and the existing column is used.
            DataTable loReturn3 = loReturn2.Clone();

            try
            {
                loReturn3.Columns.Add("shelper_color", typeof(System.String));
            }
            catch
            { }

            foreach (DataRow drOriginal in loReturn2.Select("", "ihelper_count DESC"))
            {
                DataRow loAdd = loReturn3.NewRow();
                foreach (DataColumn loColumn in loReturn2.Columns)
                {
                    loAdd[loColumn.ColumnName] = drOriginal[loColumn.ColumnName];
                }


                // Color is recomputed from the status GUID, then two name-based overrides apply.
                // They match the lowercased label, which still works with the "(n)" suffix. The
                // failed check runs last, so a name containing both phrases ends up red.
                loAdd["shelper_color"] = clsString.GetColorForOrderStatus(loAdd["realid"].ToString());

                if (loAdd["name"].ToString().ToLower().Contains("uat started"))
                    loAdd["shelper_color"] = "#00ffaa";

                if (loAdd["name"].ToString().ToLower().Contains("uat failed"))
                    loAdd["shelper_color"] = "#ff0000";


                loReturn3.Rows.Add(loAdd);
            }


            return loReturn3;
        }

        /// <summary>
        /// Returns every ele_SyncOrders row for the client unchanged, read under READ UNCOMMITTED.
        /// lsCollectionString serves as the connection string. The isolation level is reset before
        /// disconnecting, matching the chart method.
        /// </summary>
        public static DataTable reportRequiredGetDataOverviewList(string lsClientId,
             string lsObjectType,
             string lsObjectName,
             string lsObjectValue,
             string lsCollectionString,
             string lsLanguage,
             string lsApplicationPath,
             string lsMapPath
          )
        {
            string lsSqlClientId = lsClientId == null ? null : lsClientId.Replace("'", "''");

            DataTable loMenuTable = new DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
                {
                    try
                    {
                        DataSet ds = new DataSet();
                        ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                        loMenuTable = ds.Tables[1].Copy();
                    }
                    catch
                    { }
                }


            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsCollectionString;
            loDB.TimeOut = 1800;

            loDB.Connected = true;

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // The id is embedded after its quotes are doubled. A null id yields client_id='',
            // which matches only rows whose id is an empty string.
            DataTable loReturn = loDB.GetDataTable("SELECT * FROM ele_SyncOrders where client_id='" + lsSqlClientId + "'");

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            loDB.Connected = false;

            return loReturn;
        }

        /// <summary>
        /// Lists one client's orders whose resolved status matches objectvalue, adding owner,
        /// custom-field value, report links and a hidden search tag. Rows are ordered by rank,
        /// manufacturer and product. Rows appear only for objecttype orders, objectname status or
        /// allstatus (both ignoring case) and a non-empty objectvalue. lsObjectType and lsCustom
        /// must not be null, because they are lowercased. A non-empty lsCustom also filters by
        /// custom-field value.
        /// </summary>
        public static DataTable reportOrdersGetDataOverviewList(string lsClientId,
      string lsObjectType,
      string lsObjectName,
      string lsObjectValue,
      string lsCustom,
      string lsCollectionString,
      string lsLanguage,
      string lsApplicationPath,
      string lsMapPath
      )
        {
            string lsSqlClientId = lsClientId == null ? null : lsClientId.Replace("'", "''");

            // Only the global menu is read here. Its second table feeds TranslateItem when
            // objectvalue has to be matched against translated status names.
            DataTable loMenuTable = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuTable = ds.Tables[1].Copy();
                }
                catch
                { }
            }

            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsCollectionString;
            loDB.TimeOut = 1800;

            loDB.Connected = true;

            foreach (DataRow loRow in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsSqlClientId + "' AND [sName]='hostdeaddays'").Rows)
            {
                string lsHostDeadDays = loRow["sValue"].ToString();
            }

            writeToLogFile("reportOrdersGetDataOverviewList: objecttype  " + lsObjectType, ClueLogLevel._2_INFO);
            writeToLogFile("reportOrdersGetDataOverviewList: objectname  " + lsObjectName, ClueLogLevel._2_INFO);
            writeToLogFile("reportOrdersGetDataOverviewList: objectvalue " + lsObjectValue, ClueLogLevel._2_INFO);

            clsReport loReport = new clsReport("");

            DataTable loReturn = new DataTable();

            DataTable loDocumentationStatusTable =
                                        documentationGetDataStatus(lsClientId,
                                                  false,
                                                  lsLanguage,
                                                  lsCollectionString,
                                                  lsMapPath);


            // obk_CodeOrderStatus maps status titles (sTitle) and ranks (iOrder) to
            // orderstatus_id. Here it is used only to interpret objectvalue.
            DataTable loOrderStatusTable = loDB.GetDataTable("select * from obk_CodeOrderStatus");

            // Uses the same order_id subquery as the chart, but the ticket set also covers the
            // other and deployment categories. That gives GetActualOrderStatusGuid tickets for its
            // other-category checks on these rows.
            DataTable loTicketTable =
                     loDB.GetDataTable("select *, (select top(1) order_id from obk_SyncOrders where convert(nvarchar(36),deploy_id)=Convert(nvarchar(36),tic_ticket.TargetValue)) [order_id] from tic_ticket where (CategoryType='integration' or CategoryType='uat' or CategoryType='sat' or categorytype='other' or categorytype='deployment') and clientid='" + lsSqlClientId + "' ");


            // The client's customfilter metadata names the custom field that feeds shelper_custom,
            // and the last matching row wins. With no such row the id stays empty and the content
            // query targets customfield_id ''.
            string lsCustomFieldId = "";
            foreach (DataRow loRow in loDB.GetDataTable("SELECT * FROM [obk_Clients_Meta] WHERE [client_id]='" + lsSqlClientId + "' and [sname]='customfilter'").Rows)
            {
                lsCustomFieldId = loRow["sValue"].ToString();
            }


            DataTable loCustomFieldContentTable =
                loDB.GetDataTable("select * from obk_CustomFieldContent where customfield_id='" + lsCustomFieldId.Replace("'", "''") + "'");

            // Reads at the connection's default isolation level, since this method issues no SET
            // TRANSACTION statement.
            DataTable loClientsMetaTable =
                loDB.GetDataTable("SELECT * FROM obk_Clients_Meta where [client_id]='" + lsSqlClientId + "'");


            if (lsObjectType.ToLower() == "orders")
            {
                if (lsObjectName.ToLower() == "status" || (lsObjectName.ToLower() == "allstatus"))
                {
                    writeToLogFile("now status", ClueLogLevel._2_INFO);
                    DataTable loTemp =
                       loDB.GetDataTable("SELECT *, [sManufacturer] [shelper_manufacturer], [sProductName] [shelper_product] FROM obk_SyncOrders where obk_SyncOrders.sProductName NOT LIKE '% Driver' AND client_id='" + lsSqlClientId + "'");
                    writeToLogFile("SELECT * FROM obk_SyncOrders where client_id='" + lsClientId + "'", ClueLogLevel._2_INFO);



                    writeToLogFile("found " + loTemp.Rows.Count, ClueLogLevel._2_INFO);
                    // Helper columns are added to the source table before it is cloned. loReturn
                    // then shares its schema, so the column-by-column copy below finds every name
                    // in both tables.
                    loTemp.Columns.Add("shelper_owner", typeof(System.String));
                    loTemp.Columns.Add("shelper_custom", typeof(System.String));
                    loTemp.Columns.Add("shelper_comment", typeof(System.String));
                    loTemp.Columns.Add("shelper_search", typeof(System.String));
                    loTemp.Columns.Add("ihelper_order", typeof(System.Int32));



                    loReturn = loTemp.Clone();
                    // An empty objectvalue skips the loop entirely, leaving loReturn as an empty
                    // table with the order schema.
                    if (lsObjectValue != "")
                    {
                        foreach (DataRow drOrder in loTemp.Select(""))
                        {
                            string lsObjectRealValue = "";

                            try
                            {
                                // First tries an exact status title. When nothing matches, Select
                                // returns no rows, [0] throws, and the catch leaves the value
                                // empty.
                                lsObjectRealValue = loOrderStatusTable.Select("sTitle='" + lsObjectValue + "'")[0]["orderstatus_id"].ToString();
                            }
                            catch
                            { }


                            writeToLogFile("objectrealvalue " + lsObjectName, ClueLogLevel._2_INFO);

                            // Fallback: a value that begins with a translated status name maps to
                            // that status, which also covers a label followed by more text, such
                            // as "Name (3)". If several names match, the last row of
                            // obk_CodeOrderStatus wins.
                            if (lsObjectRealValue == "")
                            {
                                foreach (DataRow loRow in loOrderStatusTable.Rows)
                                {
                                    writeToLogFile(" " + lsObjectName + " starts with " + clsString.TranslateItem("orderstatus" + loRow["iOrder"].ToString(), "global", lsLanguage, ref loMenuTable) + " ?", ClueLogLevel._2_INFO);
                                    if (lsObjectValue.StartsWith(clsString.TranslateItem("orderstatus" + loRow["iOrder"].ToString(), "global", lsLanguage, ref loMenuTable)))
                                    {
                                        lsObjectRealValue = loRow["orderstatus_id"].ToString();
                                    }
                                }
                            }

                            // The order rows being listed are passed as the lookup table, so the
                            // stored status comes from the same query result.
                            string lsStatus = GetActualOrderStatusGuid(drOrder["order_id"].ToString(), ref loTemp, ref loTicketTable, ref loDocumentationStatusTable, ref loClientsMetaTable);




                            string lsorderstatus = "";
                            // The resolved GUID is turned back into its display label. With no
                            // matching documentation row the label stays empty and can only equal
                            // an empty objectvalue, which never reaches this loop.
                            foreach (DataRow loRow in loDocumentationStatusTable.Select("orderstatus_id='" + lsStatus + "'"))
                            {
                                lsorderstatus = loRow["shelper_status"].ToString();
                            }

                            writeToLogFile("detailledorderstatus [" + drOrder["order_id"].ToString() + "] = " + lsorderstatus, ClueLogLevel._2_INFO);


                            // An order is listed when its resolved label equals objectvalue
                            // ignoring case, or when objectvalue matched no status title or
                            // translated name at all; in that case every order passes. Example: an
                            // unknown value "xyz" lists all orders, while a recognised title lists
                            // only orders whose label equals it.
                            bool bOk = false;
                            writeToLogFile("comparing [" + lsorderstatus.ToLower() + "]=[" + lsObjectValue.ToLower() + "]", ClueLogLevel._2_INFO);
                            if (lsorderstatus.ToLower() == lsObjectValue.ToLower())
                            {
                                bOk = true;
                            }

                            if (lsObjectRealValue == "")
                            {
                                bOk = true;
                            }

                            if (bOk)
                            {
                                DataRow loAdd = loReturn.NewRow();
                                // Copies every column, including the helper columns, which are
                                // still null on the source row and are filled in below.
                                foreach (DataColumn loColumn in loReturn.Columns)
                                {
                                    loAdd[loColumn.ColumnName] = drOrder[loColumn.ColumnName];
                                }

                                loAdd["shelper_owner"] = drOrder["sAppOwnerMail"].ToString();

                                // The lookup is skipped when the custom-content table came back
                                // without columns. Otherwise the first content row for the order
                                // is used. A missing row throws inside the try and leaves
                                // shelper_custom null.
                                if (loCustomFieldContentTable.Columns.Count > 0)
                                {
                                    try
                                    {
                                        loAdd["shelper_custom"] = loCustomFieldContentTable.Select("order_id='" + drOrder["order_id"].ToString() + "'")[0]["sValue"].ToString();
                                    }
                                    catch
                                    { }
                                }


                                // Ranks orders that have an integration ticket at status 40: 2
                                // when a uat ticket at status 20 also exists, otherwise 1. Orders
                                // without such a ticket keep a null ihelper_order. This rank is
                                // the first sort key at the end.
                                if (loTicketTable.Select("order_id='" + drOrder["order_id"].ToString() + "' and categorytype='integration' and status='40'").Length > 0)
                                {
                                    loAdd["ihelper_order"] = 0;
                                    if (loTicketTable.Select("order_id='" + drOrder["order_id"].ToString() + "' and categorytype='uat' and status='20'").Length > 0)
                                    {
                                        loAdd["shelper_comment"] = "UAT Started";
                                        loAdd["ihelper_order"] = 2;
                                    }
                                    else
                                    {
                                        loAdd["shelper_comment"] = "Integrated";
                                        loAdd["ihelper_order"] = 1;
                                    }
                                }

                                loAdd["shelper_search"] = drOrder["sProductName"].ToString();

                                // shelper_comment ends up holding the resolved status label, the
                                // same text objectvalue was compared against.
                                loAdd["shelper_comment"] = lsorderstatus;


                                loReturn.Rows.Add(loAdd);
                            }
                        }
                    }
                }
            }



            // The display columns are added after filtering, so they exist even when no order was
            // listed.
            loReturn.Columns.Add("shelper_image", typeof(System.String));
            loReturn.Columns.Add("shelper_kanbanreport", typeof(System.String));
            loReturn.Columns.Add("shelper_linkreport", typeof(System.String));
            loReturn.Columns.Add("shelper_searchtag", typeof(System.String));


            // The order query's SELECT * may already have returned shelper_online. In that case
            // Add throws and the existing column is reused.
            try
            {
                loReturn.Columns.Add("shelper_online", typeof(System.String));
            }
            catch
            { }


            clsString loString = new clsString();

            // Any exception while decorating stops this loop but keeps the rows already in
            // loReturn. Rows not yet reached then lack their links and tag.
            try
            {

                foreach (DataRow loRow in loReturn.Select("", ""))
                {
                    // Both values are raw HTML anchors wrapping an icon. One opens the kanban
                    // board searched by product name, the other opens the order description by
                    // order_id.
                    loRow["shelper_kanbanreport"] = "<a href=\"" + lsApplicationPath + "/Shop/Kanban?search=" + loRow["shelper_search"].ToString() + "\"><img src=\"" + lsApplicationPath + "/Content/images/report_yellow_success.svg\" border=\"0\" /></a>";
                    loRow["shelper_linkreport"] = "<a href=\"" + lsApplicationPath + "/Shop/OrderDescription?order_id=" + loRow["order_id"].ToString() + "\"><img src=\"" + lsApplicationPath + "/Content/images/report_blue_success.svg\" border=\"0\" /></a>";


                    try
                    {
                        // Every row gets the same placeholder path, so the dead and _on checks
                        // below find neither marker and the tags always become "all alive ".
                        loRow["shelper_online"] = "~/Content/images/transparent.png";
                    }
                    catch
                    {
                    }




                    string lsTags = "all ";
                    if (loRow["shelper_online"].ToString().Contains("dead"))
                    {
                        lsTags = lsTags + "dead ";
                    }
                    else
                    {
                        lsTags = lsTags + "alive ";
                        if (loRow["shelper_online"].ToString().Contains("_on"))
                        {
                            lsTags = lsTags + "online ";
                        }
                    }

                    // The hidden searchlisttag div holds a JSON-like object keyed by
                    // MainContent_txtSearchList. Its value is the HTML-encoded manufacturer and
                    // product joined by a space, followed by a trailing space.
                    loRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchlisttag\">{ \"MainContent_txtSearchList\":\"" + HttpUtility.HtmlEncode(loRow["shelper_manufacturer"].ToString() + " " + loRow["shelper_product"].ToString()) + " \" }</div>";
                }
            }
            catch
            { };




            // The connection closes only after every query, including those made for the links
            // above. What remains is in-memory sorting and filtering.
            loDB.Connected = false;
            loDB = null;




            writeToLogFile("custom is: " + lsCustom, ClueLogLevel._2_INFO);

            DataTable loReturn2 = new DataTable();

            loReturn2 = loReturn.Clone();

            // Final order is rank, then manufacturer, then product, all ascending. A non-empty
            // lsCustom keeps only rows whose shelper_custom equals it, ignoring case. Rows with no
            // custom value read as "" and are dropped.
            foreach (DataRow drOriginal in loReturn.Select("", "ihelper_order ASC, shelper_manufacturer ASC, shelper_product ASC"))
            {
                bool bAdd = true;


                if (lsCustom != "")
                {
                    bAdd = false;
                    if (drOriginal["shelper_custom"].ToString().ToLower() == lsCustom.ToLower())
                        bAdd = true;

                }

                if (bAdd)
                {
                    DataRow loAdd = loReturn2.NewRow();
                    foreach (DataColumn loColumn in loReturn.Columns)
                    {
                        loAdd[loColumn.ColumnName] = drOriginal[loColumn.ColumnName];
                    }

                    loReturn2.Rows.Add(loAdd);
                }
            }


            return loReturn2;
        }

        /// <summary>
        /// Resolves an order's current status GUID. It starts from the stored orderstatus_id and
        /// inspects tickets only when that equals one specific status GUID. In that case it picks
        /// among candidate codes by their categorystatusorder in the documentation-status table.
        /// The result is the stored GUID, a GUID ending in the winning code, or an empty string
        /// when the order is missing.
        /// </summary>
        public static string GetActualOrderStatusGuid(string lsOrderId,
        ref DataTable loOrderTable,
        ref DataTable loTicketTable,
        ref DataTable lodocumentationStatusTable,
        ref DataTable loShopTable)
        {
            string lsReturn = "";

            writeToLogFile("GetActualOrderStatus: init orderid " + lsOrderId, ClueLogLevel._2_INFO);

            // Diagnostic logging of the order table's column names and the number of rows matching
            // the id. Failures here are ignored and do not affect the result.
            try
            {
                writeToLogFile("GetActualOrderStatus: init orderidx " + loOrderTable.Columns.Count, ClueLogLevel._2_INFO);
                foreach (DataColumn loColmn in loOrderTable.Columns)
                {
                    writeToLogFile("xx " + loColmn.ColumnName, ClueLogLevel._1_VERBOSE);
                }

                writeToLogFile("x " + loOrderTable.Select("[order_id]='" + lsOrderId + "'").Length, ClueLogLevel._2_INFO);


            }
            catch
            { }




            // liMaxCategoryStatus is the highest categorystatusorder accepted so far, and
            // liMaxActiveOrder is the code that reached it; 0 means no ticket-based candidate yet.
            // Both live outside the row loop, so duplicate rows for one order share them.
            int liMaxActiveOrder = 0;
            int liMaxCategoryStatus = 0;


            try
            {
                // With several rows for the id, the last row's stored status is the starting
                // value. A quote inside the id breaks the filter expression, and the outer catch
                // then returns an empty string.
                foreach (DataRow order in loOrderTable.Select("[order_id]='" + lsOrderId + "'"))
                {
                    lsReturn = order["orderstatus_id"].ToString();
                    writeToLogFile("GetActualOrderStatus: orderstatusid " + order["orderstatus_id"].ToString(), ClueLogLevel._2_INFO);

                    // Ticket checks run only for this one stored status GUID; any other stored
                    // status is returned unchanged.
                    if (order["orderstatus_id"].ToString() == "a3b79d50-0aa5-4c23-8f8d-b879d569c8a7")
                    {

                        writeToLogFile("GetActualOrderStatus: going for kanban", ClueLogLevel._2_INFO);

                        writeToLogFile("tickettable has " + loTicketTable.Rows.Count, ClueLogLevel._2_INFO);
                        writeToLogFile("order_id='" + order["order_id"].ToString() + "' and categorytype='integration' and status='20'", ClueLogLevel._2_INFO);
                        try
                        {
                            writeToLogFile(loTicketTable.Select("order_id='" + order["order_id"].ToString() + "' and categorytype='integration'").Length.ToString(), ClueLogLevel._2_INFO);
                        }
                        catch (Exception e)
                        {
                            writeToLogFile("error: ex" + e.Message, ClueLogLevel._2_INFO);
                        }
                        try
                        {
                            writeToLogFile(loTicketTable.Select("order_id='" + order["order_id"].ToString() + "' and categorytype='integration' and status='20'").Length.ToString(), ClueLogLevel._2_INFO);
                        }
                        catch (Exception e)
                        {
                            writeToLogFile("error: ex" + e.Message, ClueLogLevel._2_INFO);
                        }

                        // Every block below follows one pattern. If the order has a ticket of the
                        // given category and status, each documentation row with the given iOrder
                        // offers its categorystatusorder, or 0 when it cannot be converted. The
                        // block's code becomes the candidate when that value beats the current
                        // maximum.
                        if (loTicketTable.Select("order_id='" + order["order_id"].ToString() + "' and categorytype='integration' and status='20'").Length > 0)
                        {
                            writeToLogFile("inside integration started", ClueLogLevel._2_INFO);
                            foreach (DataRow kanbanstatus in lodocumentationStatusTable.Select("iOrder='162'"))
                            {
                                int liTempcategoryOrder = 0;


                                try
                                {
                                    liTempcategoryOrder = Convert.ToInt32(kanbanstatus["categorystatusorder"]);
                                }
                                catch
                                { }

                                writeToLogFile("litempcategoryorder " + liTempcategoryOrder, ClueLogLevel._2_INFO);

                                // This first check uses >=, so code 162 wins even when its
                                // categorystatusorder is 0 and nothing has been accepted yet.
                                if (liTempcategoryOrder >= liMaxCategoryStatus)
                                {
                                    liMaxCategoryStatus = liTempcategoryOrder;
                                    liMaxActiveOrder = 162;
                                    writeToLogFile("liMaxCategoryStatus is now " + liMaxActiveOrder, ClueLogLevel._2_INFO);
                                }
                            }
                        }



                        //integration statuswork
                        if (loTicketTable.Select("order_id='" + order["order_id"].ToString() + "' and categorytype='integration' and status='40'").Length > 0)
                        {
                            foreach (DataRow kanbanstatus in lodocumentationStatusTable.Select("iOrder='64'"))
                            {
                                int liTempcategoryOrder = 0;


                                try
                                {
                                    liTempcategoryOrder = Convert.ToInt32(kanbanstatus["categorystatusorder"]);
                                }
                                catch
                                { }


                                // Code 64 also displaces 162 unconditionally, even at a lower
                                // categorystatusorder. Example: 162 accepted at 5, then 64 offered
                                // at 3, leaves code 64 with maximum 3.
                                if (liTempcategoryOrder >= liMaxCategoryStatus || (liMaxActiveOrder == 162))
                                {
                                    liMaxCategoryStatus = liTempcategoryOrder;
                                    liMaxActiveOrder = 64;
                                }
                            }
                        }





                        //sat statuswork
                        if (loTicketTable.Select("order_id='" + order["order_id"].ToString() + "' and categorytype='sat' and status='20'").Length > 0)
                        {
                            foreach (DataRow kanbanstatus in lodocumentationStatusTable.Select("iOrder='56'"))
                            {
                                int liTempcategoryOrder = 0;


                                try
                                {
                                    liTempcategoryOrder = Convert.ToInt32(kanbanstatus["categorystatusorder"]);
                                }
                                catch
                                { }

                                // From here on the comparisons are strict, so on a tie the
                                // earlier-checked code keeps the win. The check order (sat, then
                                // uat, then other) therefore decides ties. A categorystatusorder
                                // of 0 never wins in these blocks.
                                if (liTempcategoryOrder > liMaxCategoryStatus)
                                {
                                    liMaxCategoryStatus = liTempcategoryOrder;
                                    liMaxActiveOrder = 56;
                                }
                            }
                        }

                        if (loTicketTable.Select("order_id='" + order["order_id"].ToString() + "' and categorytype='sat' and status='40'").Length > 0)
                        {
                            foreach (DataRow kanbanstatus in lodocumentationStatusTable.Select("iOrder='58'"))
                            {
                                int liTempcategoryOrder = 0;


                                try
                                {
                                    liTempcategoryOrder = Convert.ToInt32(kanbanstatus["categorystatusorder"]);
                                }
                                catch
                                { }


                                if (liTempcategoryOrder > liMaxCategoryStatus)
                                {
                                    liMaxCategoryStatus = liTempcategoryOrder;
                                    liMaxActiveOrder = 58;
                                }
                            }
                        }


                        if (loTicketTable.Select("order_id='" + order["order_id"].ToString() + "' and categorytype='sat' and status='110'").Length > 0)
                        {
                            foreach (DataRow kanbanstatus in lodocumentationStatusTable.Select("iOrder='59'"))
                            {
                                int liTempcategoryOrder = 0;


                                try
                                {
                                    liTempcategoryOrder = Convert.ToInt32(kanbanstatus["categorystatusorder"]);
                                }
                                catch
                                { }


                                if (liTempcategoryOrder > liMaxCategoryStatus)
                                {
                                    liMaxCategoryStatus = liTempcategoryOrder;
                                    liMaxActiveOrder = 59;
                                }
                            }
                        }


                        if (loTicketTable.Select("order_id='" + order["order_id"].ToString() + "' and categorytype='sat' and status='120'").Length > 0)
                        {
                            foreach (DataRow kanbanstatus in lodocumentationStatusTable.Select("iOrder='57'"))
                            {
                                int liTempcategoryOrder = 0;


                                try
                                {
                                    liTempcategoryOrder = Convert.ToInt32(kanbanstatus["categorystatusorder"]);
                                }
                                catch
                                { }

                                if (liTempcategoryOrder > liMaxCategoryStatus)
                                {
                                    liMaxCategoryStatus = liTempcategoryOrder;
                                    liMaxActiveOrder = 57;
                                }
                            }
                        }

                        writeToLogFile("GetActualOrderStatus ok, it is integrated...", ClueLogLevel._2_INFO);

                        //uat statuswork
                        writeToLogFile("order_id='" + order["order_id"].ToString() + "' and categorytype='uat' and status='20'", ClueLogLevel._2_INFO);
                        // Example: tickets integration 40 and uat 20, with categorystatusorder 3
                        // for code 64 and 5 for code 66. Code 64 first sets the maximum to 3, then
                        // 66 beats it, and the result ends in 066. If uat 40 also offered 5 for
                        // code 68, the tie would keep 66.
                        if (loTicketTable.Select("order_id='" + order["order_id"].ToString() + "' and categorytype='uat' and status='20'").Length > 0)
                        {
                            foreach (DataRow kanbanstatus in lodocumentationStatusTable.Select("iOrder='66'"))
                            {
                                int liTempcategoryOrder = 0;


                                try
                                {
                                    liTempcategoryOrder = Convert.ToInt32(kanbanstatus["categorystatusorder"]);
                                }
                                catch
                                { }

                                if (liTempcategoryOrder > liMaxCategoryStatus)
                                {
                                    liMaxCategoryStatus = liTempcategoryOrder;
                                    liMaxActiveOrder = 66;
                                }
                            }
                        }
                        if (loTicketTable.Select("order_id='" + order["order_id"].ToString() + "' and categorytype='uat' and status='40'").Length > 0)
                        {
                            foreach (DataRow kanbanstatus in lodocumentationStatusTable.Select("iOrder='68'"))
                            {
                                int liTempcategoryOrder = 0;


                                try
                                {
                                    liTempcategoryOrder = Convert.ToInt32(kanbanstatus["categorystatusorder"]);
                                }
                                catch
                                { }


                                if (liTempcategoryOrder > liMaxCategoryStatus)
                                {
                                    liMaxCategoryStatus = liTempcategoryOrder;
                                    liMaxActiveOrder = 68;
                                }
                            }
                        }



                        if (loTicketTable.Select("order_id='" + order["order_id"].ToString() + "' and categorytype='uat' and status='110'").Length > 0)
                        {
                            foreach (DataRow kanbanstatus in lodocumentationStatusTable.Select("iOrder='69'"))
                            {
                                int liTempcategoryOrder = 0;


                                try
                                {
                                    liTempcategoryOrder = Convert.ToInt32(kanbanstatus["categorystatusorder"]);
                                }
                                catch
                                { }

                                if (liTempcategoryOrder > liMaxCategoryStatus)
                                {
                                    liMaxCategoryStatus = liTempcategoryOrder;
                                    liMaxActiveOrder = 69;
                                }
                            }
                        }


                        if (loTicketTable.Select("order_id='" + order["order_id"].ToString() + "' and categorytype='uat' and status='120'").Length > 0)
                        {
                            foreach (DataRow kanbanstatus in lodocumentationStatusTable.Select("iOrder='67'"))
                            {
                                int liTempcategoryOrder = 0;


                                try
                                {
                                    liTempcategoryOrder = Convert.ToInt32(kanbanstatus["categorystatusorder"]);
                                }
                                catch
                                { }


                                if (liTempcategoryOrder > liMaxCategoryStatus)
                                {
                                    liMaxCategoryStatus = liTempcategoryOrder;
                                    liMaxActiveOrder = 67;
                                }
                            }
                        }






                        //other statuswork

                        writeToLogFile("GetActualOrderStatus now other", ClueLogLevel._2_INFO);
                        writeToLogFile("GetActualOrderStatus ok, it is other...", ClueLogLevel._2_INFO);
                        writeToLogFile("order_id='" + order["order_id"].ToString() + "' and categorytype='other' and status='20'", ClueLogLevel._2_INFO);
                        // These checks find tickets only when the caller's ticket table includes
                        // the other category, as reportOrdersGetDataOverviewList's query does.
                        if (loTicketTable.Select("order_id='" + order["order_id"].ToString() + "' and categorytype='other' and status='20'").Length > 0)
                        {
                            foreach (DataRow kanbanstatus in lodocumentationStatusTable.Select("iOrder='121'"))
                            {
                                int liTempcategoryOrder = 0;


                                try
                                {
                                    liTempcategoryOrder = Convert.ToInt32(kanbanstatus["categorystatusorder"]);
                                }
                                catch
                                { }

                                if (liTempcategoryOrder > liMaxCategoryStatus)
                                {
                                    liMaxCategoryStatus = liTempcategoryOrder;
                                    liMaxActiveOrder = 121;
                                }
                            }
                            writeToLogFile("found other20", ClueLogLevel._2_INFO);
                        }

                        if (loTicketTable.Select("order_id='" + order["order_id"].ToString() + "' and categorytype='other' and status='40'").Length > 0)
                        {
                            foreach (DataRow kanbanstatus in lodocumentationStatusTable.Select("iOrder='123'"))
                            {
                                int liTempcategoryOrder = 0;


                                try
                                {
                                    liTempcategoryOrder = Convert.ToInt32(kanbanstatus["categorystatusorder"]);
                                }
                                catch
                                { }

                                writeToLogFile("status is 123, tempcategoryorder is " + liTempcategoryOrder + ", current max is " + liMaxCategoryStatus + " (" + liMaxActiveOrder + ")", ClueLogLevel._2_INFO);

                                if (liTempcategoryOrder > liMaxCategoryStatus)
                                {
                                    liMaxCategoryStatus = liTempcategoryOrder;
                                    liMaxActiveOrder = 123;
                                }
                            }
                        }

                        if (loTicketTable.Select("order_id='" + order["order_id"].ToString() + "' and categorytype='other' and status='110'").Length > 0)
                        {
                            foreach (DataRow kanbanstatus in lodocumentationStatusTable.Select("iOrder='124'"))
                            {
                                int liTempcategoryOrder = 0;


                                try
                                {
                                    liTempcategoryOrder = Convert.ToInt32(kanbanstatus["categorystatusorder"]);
                                }
                                catch
                                { }


                                if (liTempcategoryOrder > liMaxCategoryStatus)
                                {
                                    liMaxCategoryStatus = liTempcategoryOrder;
                                    liMaxActiveOrder = 124;
                                }
                            }
                        }

                        if (loTicketTable.Select("order_id='" + order["order_id"].ToString() + "' and categorytype='other' and status='120'").Length > 0)
                        {
                            foreach (DataRow kanbanstatus in lodocumentationStatusTable.Select("iOrder='122'"))
                            {
                                int liTempcategoryOrder = 0;


                                try
                                {
                                    liTempcategoryOrder = Convert.ToInt32(kanbanstatus["categorystatusorder"]);
                                }
                                catch
                                { }


                                if (liTempcategoryOrder > liMaxCategoryStatus)
                                {
                                    liMaxCategoryStatus = liTempcategoryOrder;
                                    liMaxActiveOrder = 122;
                                }
                            }
                        }


                        // Maps the winning code to a GUID whose final digits repeat it; for
                        // example 66 gives a GUID ending in 000000000066. When no code was
                        // accepted, the stored status from the row stays.
                        if (liMaxActiveOrder != 0)
                        {
                            if (liMaxActiveOrder == 56) lsReturn = "00000000-0000-0000-0000-000000000056";
                            if (liMaxActiveOrder == 58) lsReturn = "00000000-0000-0000-0000-000000000058";
                            if (liMaxActiveOrder == 57) lsReturn = "00000000-0000-0000-0000-000000000057";

                            if (liMaxActiveOrder == 66) lsReturn = "00000000-0000-0000-0000-000000000066";
                            if (liMaxActiveOrder == 68) lsReturn = "00000000-0000-0000-0000-000000000068";
                            if (liMaxActiveOrder == 67) lsReturn = "00000000-0000-0000-0000-000000000067";

                            if (liMaxActiveOrder == 121) lsReturn = "00000000-0000-0000-0000-000000000121";
                            if (liMaxActiveOrder == 122) lsReturn = "00000000-0000-0000-0000-000000000122";
                            if (liMaxActiveOrder == 123) lsReturn = "00000000-0000-0000-0000-000000000123";

                            if (liMaxActiveOrder == 162) lsReturn = "00000000-0000-0000-0000-000000000162";

                            if (liMaxActiveOrder == 64) lsReturn = "00000000-0000-0000-0000-000000000064";
                        }

                    }


                }


            }
            catch (Exception ex)
            { writeToLogFile("GetActualOrderStatus ex.message " + ex.Message, ClueLogLevel._2_INFO); }


            // Whatever lsReturn held is logged and returned. After an exception caught above, that
            // is the stored status or an empty string, depending on how far the loop got.
            writeToLogFile("GetActualOrderStatus: return " + lsReturn, ClueLogLevel._2_INFO);

            return lsReturn;
        }

        /// <summary>
        /// Builds the path of the client's own menu.xml under FentatiaData\clients below the map
        /// path. It returns the path only when the normalised result still lies inside that clients
        /// folder. An id that climbs out with .. segments, or a path that GetFullPath rejects,
        /// gives null.
        /// </summary>
        private static string GetClientMenuPath(string lsMapPath, string lsClientId)
        {
            try
            {
                string lsBase = Path.GetFullPath(lsMapPath + "\\FentatiaData\\clients\\");
                string lsPath = Path.GetFullPath(lsBase + lsClientId + "\\menu.xml");
                // GetFullPath keeps lsBase's trailing separator, so this prefix test also rejects
                // sibling folders whose names merely start with "clients". Case is ignored to
                // match Windows path comparison.
                if (lsPath.StartsWith(lsBase, StringComparison.OrdinalIgnoreCase))
                    return lsPath;
            }
            catch
            { }
            return null;
        }


        #endregion
    }

}
