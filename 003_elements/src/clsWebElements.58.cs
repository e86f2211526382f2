/*
 * Builds the order list for one client as a DataTable with extra display, filter and sort columns.
 * requestGetDataOrders reads menu and permission XML under the map path and derives the user's
 * role through getRolesAndLicensesFromDB and clsPermission.GetItemState. It then runs one large
 * order query on obk_SyncOrders and several lookup queries, all over the same clsDB connection.
 * Next it walks each order row and fills the helper columns from the lookup tables, from files
 * under the client's data folders, and from GetActualOrderStatusGuid and
 * documentationGetDataStatus. Every query runs under READ UNCOMMITTED, which is set back to READ
 * COMMITTED just before the connection closes and the table is returned.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {

        /// <summary>
        /// Returns the obk_SyncOrders rows of lsClientId, limited to the owner's orders when the
        /// derived role stays low. The rows gain columns prefixed shelper_, bhelper_ and ihelper_,
        /// plus lead, softwareid and packagetypeid. lsMapPath is the file-system root for XML,
        /// upload and image lookups, and lsApplicationPath prefixes every generated URL.
        /// lsReportType only chooses between the integration description page and the package
        /// description page.
        /// </summary>
        public static DataTable requestGetDataOrders(string lsClientId, string lsUserId, string lsReportType, string lsOwner, string lsConnectionString, string lsProviderName, string lsCustomerName, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // lobjString is used only to choose an icon image for each uploaded file name.
            clsString lobjString = new clsString();
            // The connection opens here and stays open for every query below; it is closed only at
            // the end of the method.
            clsDB lobjDB = new clsDB("");
            lobjDB.ConnectionString = lsConnectionString;
            lobjDB.TimeOut = 1800;
            lobjDB.Connected = true;

            // Single quotes are doubled so these three values can sit inside quoted SQL literals,
            // and null becomes an empty string. The raw lsClientId and lsUserId are still used as
            // they are in the file paths below.
            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");
            string lsUserIdSql = (lsUserId ?? "").Replace("'", "''");
            string lsOwnerSql = (lsOwner ?? "").Replace("'", "''");

            // This is a session setting, so every later query on this connection may read
            // uncommitted rows until the setting is switched back near the return.
            lobjDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            writeToLogFile("needdatasource", ClueLogLevel._2_INFO);
            writeToLogFile("lead is " + lsProviderName, ClueLogLevel._2_INFO);
            writeToLogFile("language is " + lsLanguage, ClueLogLevel._2_INFO);

            // Stays an empty table when the file is missing or cannot be read, because the catch
            // swallows parse errors and the case where the XML yields no second table.
            DataTable tMenuMappingC = new DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Index 1 is the second table that ReadXml infers from the file; Copy detaches
                    // it from the temporary DataSet.
                    tMenuMappingC = ds.Tables[1].Copy();


                }
                catch { }
            }

            DataTable tMenuMappingCM = new DataTable();

            // Same reading as above, but from a per-client menu file inside the client's data
            // folder, whose path is built from the unescaped client id.
            if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml"))
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml");
                    tMenuMappingCM = ds.Tables[1].Copy();


                }
                catch { }
            }



            // Passed by reference to the role helper and to GetItemState; a missing or unreadable
            // file leaves it an empty DataSet.
            DataSet permissionx = new DataSet();

            if (System.IO.File.Exists(lsMapPath + "\\content\\permission.xml"))
            {
                try
                {
                    permissionx.ReadXml(lsMapPath + "\\content\\permission.xml");
                }
                catch { }
            }

            // The two relation tables for the user and the whole ele_CodeDB table are only inputs
            // to getRolesAndLicensesFromDB.
            DataTable dCRXX = lobjDB.GetDataTable("select * from cus_ClientsRelation where user_id='" + lsUserIdSql + "'", true);
            DataTable dCRXA = lobjDB.GetDataTable("select * from cus_ClientsRelationAD where user_id='" + lsUserIdSql + "'", true);


            DataTable dporX = lobjDB.GetDataTable("select * from " +
                     "ele_CodeDB", true);

            string lsRoleX = "";
            string lsRoleVisual = "";
            string lsRoleVisualX = "";
            string lsRoleApp = "";
            string lsJobRoleX = "";
            string lsLicenseIdsX = "";
            string lsLicenseIdsXXnames = "";

            // Fills the role, visual role, app role, job role and license strings. All start
            // empty, so any value the helper leaves unset stays empty for the role checks below.
            getRolesAndLicensesFromDB(lsClientId, lsUserId, dCRXX, dCRXA, dporX, permissionx,
                            ref lsRoleX,
                            ref lsRoleVisual,
                            ref lsRoleVisualX,
                            ref lsRoleApp,
                            ref lsJobRoleX,
                            ref lsLicenseIdsX,
                            ref lsLicenseIdsXXnames);



            // Holds all custom field definitions of the client. Saved-filter matching, custom
            // column 0, the four custom filters and the searchtag values all read from it.
            DataTable dAdditionalFields = lobjDB.GetDataTable("select * from cus_customfield where client_id='" + lsClientIdSql + "'", true);
            DataTable dAffectedFields = new DataTable();
            dAffectedFields.Columns.Add("customfield_id", typeof(string));
            dAffectedFields.Columns.Add("stype", typeof(string));

            // The outer catch covers a missing filters folder: GetFiles then throws and
            // dAffectedFields stays empty. The inner catch skips any single file that fails to
            // parse and keeps going with the next.
            try
            {
                foreach (string file in System.IO.Directory.GetFiles(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\users\\" + lsUserId + "\\filters"))
                {
                    try
                    {
                        DataSet dfl = new DataSet();
                        dfl.ReadXml(file);
                        foreach (DataTable table in dfl.Tables)
                        {
                            if (table.TableName == "meta")
                            {
                                foreach (DataRow tr in table.Rows)
                                {
                                    // A meta row named "additionalfilterX" refers to custom field
                                    // id "X". The id is added only when X is one of the client's
                                    // custom fields and is not already listed, so each id appears
                                    // at most once. Only customfield_id is filled.
                                    if (tr["name"].ToString().StartsWith("additionalfilter"))
                                    {
                                        foreach (DataRow rrr in dAdditionalFields.Select("customfield_id='" + tr["name"].ToString().Replace("additionalfilter", "") + "'"))
                                        {
                                            if (dAffectedFields.Select("customfield_id='" + tr["name"].ToString().Replace("additionalfilter", "") + "'").Length == 0)
                                            {
                                                DataRow nnr = dAffectedFields.NewRow();
                                                nnr["customfield_id"] = tr["name"].ToString().Replace("additionalfilter", "");
                                                dAffectedFields.Rows.Add(nnr);
                                            }
                                        }
                                    }
                                }

                            }
                        }


                    }
                    catch { }
                }
            }
            catch { }

            // Logs how many distinct saved-filter fields will add additionalfilter keys to each
            // row's searchtag.
            writeToLogFile("affectedfields: " + dAffectedFields.Rows.Count.ToString(), ClueLogLevel._2_INFO);


            //set role
            int lnRole = -1;

            // lnRole starts at -1. It becomes 9 when the modifyorder permission is enabled for the
            // user's roles and licenses, when the role equals one specific id, or when no role was
            // found. Only -1 and 9 are ever assigned, so the later checks lnRole <= 1 and lnRole
            // >= 7 split users into these two groups.
            if (clsPermission.GetItemState("modifyorder",
                                                    lsRoleX,
                                                    lsRoleVisual,
                                                    lsRoleVisualX,
                                                    lsRoleApp,
                                                     lsJobRoleX,
                                                     lsLicenseIdsX,
                                                     lsLicenseIdsXXnames,
                                                     ref permissionx) == "enabled")
            {
                lnRole = 9;
            }





            if (lsRoleX == "4918A016-D369-4375-AB13-1C5D0E4A8BC4")
            {
                lnRole = 9;
            }

            // An empty role string also gives 9, so a user for whom the helper found no role is
            // not limited to owned orders.
            if (lsRoleX == "")
            {
                lnRole = 9;
            }

            // Client meta settings: read here for custom column 0 and passed by reference to
            // GetActualOrderStatusGuid for each row.
            DataTable dClientsMeta = lobjDB.GetDataTable("SELECT * " +
                                     "FROM obk_Clients_Meta " +
                                     "where [client_id]='" + lsClientIdSql + "'", true);

            // Every custom field value of every order of the client, joined to its field
            // definition. The searchtag loop reads values from it per order and field.
            DataTable dCustomFields = lobjDB.GetDataTable("select * " +
                "from obk_CustomFieldContent join cus_CustomField on "+
                "cus_CustomField.customfield_id=obk_CustomFieldContent.customfield_id "+
                "join obk_SyncOrders on "+
                "obk_SyncOrders.order_id=obk_CustomFieldContent.order_id where "+
                "obk_SyncOrders.client_id='" + lsClientIdSql + "'", true);


            writeToLogFile("owner: " + lsOwner, ClueLogLevel._2_INFO);
            writeToLogFile("role: " + lnRole.ToString(), ClueLogLevel._2_INFO);
            DataTable dOrders = new DataTable();
            DataTable dOrdersAffected = new DataTable();
           
            DataTable dPackageDescr;


            string lsCustomColumn0 = "";
            string lsCustomColumn0Type = "";
            // Custom column 0 comes from the meta setting customcolumn0, whose value is a custom
            // field id. If customFieldGetFieldIdBasedOnFieldType maps that field's type to another
            // id, the mapped id replaces it, while the type is kept for the assignee check below.
            // With several meta rows, the last one wins.
            foreach (DataRow rctc in dClientsMeta.Select("sname='customcolumn0'"))
            {
                lsCustomColumn0 = rctc["svalue"].ToString();
                lsCustomColumn0Type = "";
                writeToLogFileX("found customcolumn0 " + lsCustomColumn0, ClueLogLevel._2_INFO);
                foreach (DataRow rctcareal in dAdditionalFields.Select("customfield_id='" + lsCustomColumn0 + "'"))
                {
                    writeToLogFileX("found customcolumn0 type is " + rctcareal["stype"].ToString(), ClueLogLevel._2_INFO);
                    lsCustomColumn0Type = rctcareal["stype"].ToString();
                    if (customFieldGetFieldIdBasedOnFieldType(rctcareal["stype"].ToString()) != "")
                    {
                        lsCustomColumn0 = customFieldGetFieldIdBasedOnFieldType(rctcareal["stype"].ToString());
                        writeToLogFileX("customcolumn0 " + lsCustomColumn0, ClueLogLevel._2_INFO);
                    }

                    
                }
            }
     
            // Each scalar sub-select adds one value per order row. Five values come from fixed
            // custom field ids, exposed as InternalId, Internal, PosponeDate, TargetLead and
            // TargetDate, and customcolumn0 is added when set. TOP(1) without an ordering keeps a
            // sub-select from failing when a field holds more than one value.
            string lsSQL = "SELECT * ";
            lsSQL += ", (SELECT TOP(1) sValue from [obk_CustomFieldContent] WHERE customfield_id = '88888888-0000-0000-0000-000000009500' and obk_CustomFieldContent.order_id=obk_SyncOrders.[order_id]) [InternalId] ";
            lsSQL += ", (SELECT TOP(1) sValue from [obk_CustomFieldContent] WHERE customfield_id = '88888888-0000-0000-0000-000000009510' and obk_CustomFieldContent.order_id=obk_SyncOrders.[order_id]) [Internal] ";
            lsSQL += ", (SELECT TOP(1) sValue from [obk_CustomFieldContent] WHERE customfield_id = '88888888-0000-0000-0000-000000004500' and obk_CustomFieldContent.order_id=obk_SyncOrders.[order_id]) [PosponeDate] ";
            lsSQL += ", (SELECT TOP(1) sValue from [obk_CustomFieldContent] WHERE customfield_id = '88888888-0000-0000-0000-000000004510' and obk_CustomFieldContent.order_id=obk_SyncOrders.[order_id]) [TargetLead] ";
            lsSQL += ", (SELECT TOP(1) sValue from [obk_CustomFieldContent] WHERE customfield_id = '88888888-0000-0000-0000-000000004410' and obk_CustomFieldContent.order_id=obk_SyncOrders.[order_id]) [TargetDate] ";
            // For the assignee type, the column is the order's responsible_id instead of a custom
            // field value.
            if (lsCustomColumn0 != "")
            {
                if (lsCustomColumn0Type == "assignee")
                {
                    lsSQL += ", [responsible_id] [customcolumn0] ";
                }
                else
                {
                    lsSQL += ", (SELECT TOP(1) sValue from [obk_CustomFieldContent] WHERE customfield_id = '" + lsCustomColumn0 + "' and obk_CustomFieldContent.order_id=obk_SyncOrders.[order_id]) [customcolumn0] ";
                }
            }
            // Newest order log date, used later as one input to the lastchange sort keys.
            lsSQL += ", (SELECT TOP(1) ddate from [obk_Log] WHERE obk_Log.order_id=obk_SyncOrders.[order_id] order by ddate desc) [LastLogDate] ";
            // Newest ticket log time across tickets whose TargetValue equals the order's deploy_id
            // converted to a 36-character string.
            lsSQL += ", (SELECT TOP(1) ddatetime from tic_log join tic_ticket on tic_ticket.id=tic_Log.TicketId where convert(nvarchar(36),obk_SyncOrders.deploy_id)=tic_ticket.TargetValue  order by ddatetime desc) [TicketLastLogDate] ";
            // Newest log text that contains pauseuntil; each row's loop parses it into
            // shelper_pauseuntil and shelper_pauserole.
            lsSQL += ", (SELECT TOP(1) sText from [obk_Log] WHERE obk_Log.order_id=obk_SyncOrders.[order_id] and [sText] LIKE '%pauseuntil%' order by ddate desc) [PauseUntil] ";
            lsSQL += "FROM [obk_SyncOrders] ";
            lsSQL += "WHERE [client_id]='" + lsClientIdSql + "' ";

            // Only users left at role -1 reach this branch. With no owner, the always-false 1=2
            // term returns no orders. Otherwise an order matches when its owner mail contains
            // lsOwner, or when any of its custom field values contains lsOwner.
            if (lnRole <= 1)
            {
                if (lsOwner == "")
                {
                    lsSQL += "AND ([sAppOwnerMail]<>'' AND 1=2) ";
                }
                else
                {
                    lsSQL += "AND (([sAppOwnerMail] like '%" + lsOwnerSql + "%' and [sAppOwnerMail] <> '')  or (select top(1) [svalue] from obk_CustomFieldContent where obk_CustomFieldContent.order_id=obk_SyncOrders.order_id and obk_CustomFieldContent.sValue like '%" + lsOwnerSql + "%') is not null) ";
                }

            }


            // The alphabetical sort keys rely on this order, because lnCounter numbers the rows in
            // this sequence.
            lsSQL += "ORDER BY [sManufacturer], [sProductName], [sVersion]";

            // Tickets of five category types for the client, each with the first order whose
            // deploy_id matches the ticket's TargetValue. These rows feed the SAT and UAT links
            // and are passed to GetActualOrderStatusGuid.
            DataTable dTickets = lobjDB.GetDataTable("select *, " +
                "(select top(1) order_id from obk_SyncOrders where " +
                "convert(nvarchar(36),deploy_id)=Convert(nvarchar(36),tic_ticket.TargetValue)) [order_id] " +
                "from tic_ticket where (CategoryType='integration' or CategoryType='uat' or CategoryType='sat' or categorytype='other' or categorytype='deployment') " +
                "and clientid='" + lsClientIdSql + "' ", true);
            // The full query text goes to both log writers.
            writeToLogFile("lsSQLx is " + lsSQL, ClueLogLevel._2_INFO);

            writeToLogFileX("lsSQLx is " + lsSQL, ClueLogLevel._2_INFO);

            dOrders = lobjDB.GetDataTable(lsSQL, true);

            writeToLogFile("end sql", ClueLogLevel._2_INFO);

            writeToLogFile("start multilinex", ClueLogLevel._2_INFO);

            // Only logs the content of per-order text files for multilinex fields; it does not
            // change dOrders. Each file is named with the order id followed by the field id and a
            // .txt suffix.
            foreach (DataRow rrc in dAdditionalFields.Select("stype='multilinex'"))
            {
                writeToLogFile("found multilinex " + rrc["customfield_id"].ToString(), ClueLogLevel._2_INFO);

                foreach (DataRow orderrow in dOrders.Rows)
                {
                    string filename = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\customfield\\" + orderrow["order_id"].ToString() + rrc["customfield_id"].ToString() + ".txt";

                    writeToLogFile("looking for " + filename, ClueLogLevel._2_INFO);

                    if (File.Exists(filename))
                    {
                        try
                        {

                            writeToLogFile("multilinex is " + File.ReadAllText(filename), ClueLogLevel._2_INFO);
                        }
                        catch { }

                    }
                }
            }

            writeToLogFile("end multilinex", ClueLogLevel._2_INFO);

            // Package descriptions named public. An order gets the full description icon when one
            // of its rows has sValue 'true'.
            dPackageDescr = lobjDB.GetDataTable("SELECT * FROM " +
                                    "[obk_PackageDescription] " +
                                     "WHERE [sname]='public'", true);


      
            // Four custom filter slots. Slot 0 reads the meta setting customfilter and slots 1 to
            // 3 read customfilter1 to customfilter3. A slot ends up holding a built-in type name,
            // a custom field id, or an empty string when its setting is absent; with several meta
            // rows, the last one wins.
            string[] lsfiltercustom = new string[4];
            lsfiltercustom[0] = "";
            lsfiltercustom[1] = "";
            lsfiltercustom[2] = "";
            lsfiltercustom[3] = "";

            DataTable[] dFilterCustom = new DataTable[4];

            for (int ndx = 0; ndx < 4; ndx++)
            {
                writeToLogFile("starting with " + ndx.ToString(), ClueLogLevel._2_INFO);

                lsfiltercustom[ndx] = "";
                string lsToSearch = "customfilter";

                if (ndx > 0)
                {
                    lsToSearch = "customfilter" + ndx.ToString();
                }

                foreach (DataRow rr in lobjDB.GetDataTable("SELECT * FROM " +
                    "[obk_Clients_Meta] " +
                    "WHERE [client_id]='" + lsClientIdSql + "' and [sname]='" + lsToSearch + "'", true).Rows)
                {
                    lsfiltercustom[ndx] = rr["sValue"].ToString();

                    // When the configured field has type manufact, product, architec, language or
                    // internal, the slot holds that type name, so the switch below reads the
                    // property straight from the orders. Other types may be mapped to another
                    // field id by customFieldGetFieldIdBasedOnFieldType; otherwise the configured
                    // id stays.
                    foreach (DataRow rrr in dAdditionalFields.Select("customfield_id='" + lsfiltercustom[ndx] + "'"))
                    {
                        string stx = rrr["sType"].ToString();
                        if (stx == "manufact" || stx == "product" ||stx == "architec" || stx == "language" || stx=="internal")
                        {
                            lsfiltercustom[ndx] = rrr["sType"].ToString();
                            continue;
                        }
                        else
                        {
                            if (customFieldGetFieldIdBasedOnFieldType(rrr["stype"].ToString()) != "")
                            {
                                writeToLogFile("getting customfileter for " + rrr["stype"].ToString(), ClueLogLevel._2_INFO);
                                lsfiltercustom[ndx] = customFieldGetFieldIdBasedOnFieldType(rrr["stype"].ToString());
                                writeToLogFile("getting customfileter result " + lsfiltercustom[ndx], ClueLogLevel._2_INFO);
                            }
                        }
                    }

                }
            }

            // Builds one table per slot with order_id and sValue columns, which the searchtag code
            // later filters by order_id. An empty slot and the multilinex case leave an empty
            // table, and a slot with no rows gets no filter key in any searchtag.
            for (int lnfilter = 0; lnfilter <= 3; lnfilter++)
            {
                dFilterCustom[lnfilter] = new DataTable();

                if (lsfiltercustom[lnfilter] != "")
                {
          
                    switch (lsfiltercustom[lnfilter])
                    {
                        case "manufact":
                            dFilterCustom[lnfilter] = lobjDB.GetDataTable("select [order_id], [sManufacturer] [sValue] from obk_SyncOrders where obk_SyncOrders.client_id='" + lsClientIdSql + "'", true);

                            break;
                        case "product":
                            dFilterCustom[lnfilter] = lobjDB.GetDataTable("select [order_id], [sProductName] [sValue] from obk_SyncOrders where obk_SyncOrders.client_id='" + lsClientIdSql + "'", true);

                            break;
                        // Every order reads as x86 unless its architecture id equals the one id
                        // treated as x64, compared in upper case.
                        case "architec":
                            dFilterCustom[lnfilter] = lobjDB.GetDataTable("select [order_id], [architecture_id] from obk_SyncOrders where obk_SyncOrders.client_id='" + lsClientIdSql + "'", true);
                            dFilterCustom[lnfilter].Columns.Add("sValue", typeof(string));
                            foreach (DataRow rx in dFilterCustom[lnfilter].Rows)
                            {
                                rx["sValue"] = "x86";
                                if (rx["architecture_id"].ToString().ToUpper() == "A5986A27-98AE-4BE0-A1D2-329A6C193BD9")
                                {
                                    rx["sValue"] = "x64";
                                }
                            }

                            break;
                        case "language":
                            dFilterCustom[lnfilter] = lobjDB.GetDataTable("select [order_id], [language_id] from obk_SyncOrders where obk_SyncOrders.client_id='" + lsClientIdSql + "'", true);
                            dFilterCustom[lnfilter].Columns.Add("sValue", typeof(string));
                            foreach (DataRow rx in dFilterCustom[lnfilter].Rows)
                            {
                                try
                                {

                                    rx["sValue"] = rx["language_id"].ToString();
                                }
                                catch { }
                            }

                            break;

                        // Reads the same Internal custom field as the main query for every order
                        // of the client.
                        case "internal":
                            dFilterCustom[lnfilter] = lobjDB.GetDataTable("select obk_SyncOrders.order_id, (select top(1) [svalue] from obk_CustomFieldContent where customfield_id='88888888-0000-0000-0000-000000009510' and obk_CustomFieldContent.order_id=obk_SyncOrders.order_id) [internal] from obk_SyncOrders where client_id='" + lsClientIdSql + "'", true);
                            dFilterCustom[lnfilter].Columns.Add("sValue", typeof(string));
                            foreach (DataRow rx in dFilterCustom[lnfilter].Rows)
                            {
                                try
                                {

                                    rx["sValue"] = rx["internal"].ToString();
                                }
                                catch { }

                                // Orders without a value in that field are labelled customer, so
                                // every order gets some filter token.
                                if (rx["sValue"].ToString() == "")
                                {
                                    rx["sValue"] = "customer";
                                }

                            }

                            break;

                        case "multilinex":

                            break;

                        // Any other slot value is treated as a custom field id, so the filter
                        // values are that field's stored values, one row per order and value.
                        default:
                           dFilterCustom[lnfilter] = lobjDB.GetDataTable("select * from obk_CustomFieldContent where customfield_id='" + lsfiltercustom[lnfilter] + "'", true);

                            break;


                    }

                    // The logged query text matches only the default case; for the built-in cases
                    // it just labels the slot with its row count.
                    writeToLogFile("customtable " + lnfilter.ToString() + " has " + "select * from obk_CustomFieldContent where customfield_id='" + lsfiltercustom[lnfilter] + "' " + dFilterCustom[lnfilter].Rows.Count, ClueLogLevel._2_INFO);
                }
            }


            writeToLogFile("adding stuff", ClueLogLevel._2_INFO);
            // Helper columns are added after the query so the row loop can fill them. Lookups such
            // as rr["targetdate"] and rr["internalid"] find the aliased query columns because
            // DataRow column names match without regard to case.
            dOrders.Columns.Add("shelper_image", typeof(System.String));
            dOrders.Columns.Add("shelper_imagedelete", typeof(System.String));
            dOrders.Columns.Add("shelper_imagecomplexity", typeof(System.String));
            dOrders.Columns.Add("shelper_tooltipcomplexity", typeof(System.String));
            dOrders.Columns.Add("shelper_imagearchitecture", typeof(System.String));
            dOrders.Columns.Add("shelper_imagelanguage", typeof(System.String));
            dOrders.Columns.Add("shelper_rawfileinstall", typeof(System.String));
            dOrders.Columns.Add("shelper_fileinstall", typeof(System.String));
            dOrders.Columns.Add("shelper_uploadsource", typeof(System.String));
            dOrders.Columns.Add("shelper_uploadinstruction", typeof(System.String));
            dOrders.Columns.Add("shelper_uploadfinal", typeof(System.String));
            dOrders.Columns.Add("shelper_rawfileinstruction", typeof(System.String));
            dOrders.Columns.Add("shelper_fileinstruction", typeof(System.String));
            dOrders.Columns.Add("shelper_filefinal", typeof(System.String));
            dOrders.Columns.Add("shelper_rawfilefinal", typeof(System.String));
            dOrders.Columns.Add("shelper_report", typeof(System.String));
            dOrders.Columns.Add("bhelper_delinstallvisible", typeof(System.Boolean));
            dOrders.Columns.Add("bhelper_delinstructionvisible", typeof(System.Boolean));
            dOrders.Columns.Add("shelper_downloaddocwiz", typeof(System.String));
            
            dOrders.Columns.Add("bhelper_delfinalvisible", typeof(System.Boolean));
            dOrders.Columns.Add("shelper_ftpsource", typeof(System.String));
            dOrders.Columns.Add("shelper_ftpinstruction", typeof(System.String));
            
            dOrders.Columns.Add("shelper_packagedescription", typeof(System.String));
            dOrders.Columns.Add("bhelper_packagedescription", typeof(System.Boolean));
            dOrders.Columns.Add("shelper_product", typeof(System.String));
            dOrders.Columns.Add("shelper_orderdetail", typeof(System.String));
            dOrders.Columns.Add("dlastrelevantdate", typeof(DateTime));
            dOrders.Columns.Add("shelper_lastrelevantdate", typeof(System.String));
            dOrders.Columns.Add("dinitialdate", typeof(DateTime));
            dOrders.Columns.Add("shelper_initialdate", typeof(System.String));
            dOrders.Columns.Add("dnextrelevantdate", typeof(DateTime));
            dOrders.Columns.Add("shelper_orderdetailraw", typeof(System.String));
            dOrders.Columns.Add("shelper_searchtag", typeof(System.String));
            dOrders.Columns.Add("shelper_sorttag", typeof(System.String));
            dOrders.Columns.Add("shelper_downloadsat", typeof(System.String));
            dOrders.Columns.Add("shelper_downloaduat", typeof(System.String));
            dOrders.Columns.Add("ihelper_statusuat", typeof(int));
            
            dOrders.Columns.Add("ihelper_realstatus", typeof(int));
            dOrders.Columns.Add("shelper_realstatus", typeof(System.String));
            dOrders.Columns.Add("shelper_orderstatus", typeof(System.String));
            dOrders.Columns.Add("lead", typeof(System.String));
            dOrders.Columns.Add("softwareid", typeof(System.String));
            dOrders.Columns.Add("packagetypeid", typeof(System.String));
            dOrders.Columns.Add("shelper_msixfile", typeof(System.String));
            dOrders.Columns.Add("shelper_pauseuntil", typeof(System.String));
            dOrders.Columns.Add("shelper_pauserole", typeof(System.String));
            dOrders.Columns.Add("shelper_targetdate", typeof(System.String));
            // All logs of all clients, newest first. A Select without a sort returns rows in this
            // order, so the first match for an order is its newest log.
            DataTable dLogs = lobjDB.GetDataTable("select * from obk_Log order by ddate desc", true);

            // Software catalogue joined down to deploy XML. One software can appear once per
            // package, release and deploy id, and the row loop takes only the first match.
            DataTable dSoftwares = lobjDB.GetDataTable("SELECT pe_Software.SoftwareId, " +
                                                       "pe_Manufacturer.ManufacturerTitle, " +
                                                       "pe_Software.Product, " +
                                                       "pe_Software.Version, " +
                                                       "pe_Release.ReleaseName, " +
                                                       "pe_DeployXML.DeployId, " +
                                                       "pe_Package.PackageTypeId " +
                                                       "FROM [pe_Software] " +
                                                       "join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID " +
                                                       "join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID " +
                                                       "join pe_Release on pe_Release.PackageID=pe_Package.PackageID " +
                                                       "join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID", true);

            DataTable dClientsMetaX = lobjDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + lsClientIdSql + "'", true);


            // Robot tests other than the sat, createvirtual and uat templates, newest start date
            // first, so the first match for a deploy id is its latest test.
            DataTable dTests2 = lobjDB.GetDataTable("select * from pe_robottest where " +
                                                  "(stemplate<>'sat' and sTemplate<>'createvirtual' and sTemplate<>'uat') " +
                                                  "order by dStartDate desc", true);

            // Status table whose orderstatus_id, shelper_status and lead columns are used below;
            // every cell is written to the log.
            DataTable dstatusx = documentationGetDataStatus(lsClientId, true, lsLanguage, lsConnectionString, lsMapPath);

            foreach (DataRow rrrx in dstatusx.Rows)
            {
                foreach (DataColumn ccx in dstatusx.Columns)
                {
                    writeToLogFile("loducurow " + ccx.ColumnName + "=" + rrrx[ccx.ColumnName]?.ToString(), ClueLogLevel._2_INFO);
                }
            }


            // lnCounter numbers the rows from 1 in query order. lsDeployIdX holds the deploy id
            // resolved for the current row and is reset at the start of each row.
            int lnCounter = 0;
            string lsDeployIdX = "";
            foreach (DataRow rr in dOrders.Rows)
            {
                lnCounter += 1;

                lsDeployIdX = "";
                try
                {
                    // When the status id has no entry, indexing [0] throws and the column stays
                    // null.
                    rr["shelper_orderstatus"] = dstatusx.Select("orderstatus_id='" + rr["orderstatus_id"].ToString() + "'")[0]["shelper_status"].ToString();
                }
                catch { }

                // Starts from the TargetDate sub-select value, then is cleared for three status
                // ids compared in lower case.
                rr["shelper_targetdate"] = "";

                try
                {
                    rr["shelper_targetdate"] = rr["targetdate"].ToString();
                }
                catch { }

                try
                {
                    string lorderstatus = rr["orderstatus_id"].ToString().ToLower();
                    if (lorderstatus == "96a5b757-674a-4c37-b95c-d2cfa3ad256a" ||
                        lorderstatus == "13b851f8-10dd-4d5b-83ab-ea8f62f1d188" ||
                        lorderstatus == "3b5ed017-e50f-4148-b74a-ca2ec034d50b")
                    {
                        rr["shelper_targetdate"] = "";
                    }
                }
                catch { }

                try
                {
                    // The log text has the form "[pauseuntil:" followed by a 19-character
                    // timestamp, one separator character, the role and "]". The date is the first
                    // 19 characters of the remainder when a "]" follows. With no "]" the whole
                    // remainder is kept, and a remainder shorter than 19 characters makes
                    // Substring throw, so the untrimmed remainder is stored.
                    if (rr["pauseuntil"].ToString().Contains("[pauseuntil:"))
                    {
                        rr["shelper_pauseuntil"] = "X";

                        string lsUntilDate = rr["pauseuntil"].ToString().Substring("[pauseuntil:".Length);
                        try
                        {
                            if (lsUntilDate.IndexOf("]") > 0)
                            {
                                lsUntilDate = lsUntilDate.Substring(0, 19);
                            }
                        }
                        catch { }

                        rr["shelper_pauseuntil"] = lsUntilDate;

                        string lsPauseRole = rr["pauseuntil"].ToString().Substring("[pauseuntil:".Length);
                        try
                        {
                            // The role starts 20 characters into the remainder: the 19-character
                            // template's length plus the separator. For a remainder of 19
                            // timestamp characters, a separator and "qa]", the role is "qa". A
                            // remainder shorter than 20 characters throws, and the full remainder
                            // is kept.
                            lsPauseRole = lsPauseRole.Substring("2021-01-28T07:05:00".Length + 1);
                            if (lsPauseRole.IndexOf("]") > 0)
                            {
                                lsPauseRole = lsPauseRole.Substring(0, lsPauseRole.IndexOf("]"));
                            }
                        }
                        catch { }

                        rr["shelper_pauserole"] = lsPauseRole;






                    }
                }
                catch { }

               
                try
                {
                    // For three status ids compared in upper case, the order's newest log date is
                    // shown as dd.MM. It is followed, in brackets, by the getBusinessHours span
                    // from that date to now, rounded to whole minutes. An order without logs
                    // throws on [0] and keeps both columns empty.
                    string lsOrderStatusId = rr["orderstatus_id"].ToString().ToUpper();
                    if (lsOrderStatusId == "FB90E8EF-BCCD-4F81-BD55-9B652C3AA9B9" ||
                        lsOrderStatusId == "BD31EDF7-6421-4C13-A390-8195CE3479AA" ||
                        lsOrderStatusId == "FA7B4CEC-53C3-488A-B211-CD56C168996A")
                    {
                        try
                        {
                            rr["dlastrelevantdate"] = dLogs.Select("order_id='" + rr["order_id"].ToString() + "'")[0]["dDate"];

                            TimeSpan jj = getBusinessHours((DateTime)rr["dlastrelevantdate"], System.DateTime.Now, 8, 17);
                            int lnMinutes = Convert.ToInt32(jj.TotalMinutes);


                            string lsMinutes = lnMinutes.ToString();

                            rr["shelper_lastrelevantdate"] = ((DateTime)dLogs.Select("order_id='" + rr["order_id"].ToString() + "'")[0]["dDate"]).ToString("dd.MM") + " (" + lsMinutes + ")";
                        }
                        catch { }
                    }
                }
                catch { }

                try
                {
                    // Sorting by dDate ascending makes the first match the order's earliest log,
                    // which is shown as dd.MM.yy; an order without logs leaves both columns empty.
                    rr["dinitialdate"] = dLogs.Select("order_id='" + rr["order_id"].ToString() + "'", "dDate ASC")[0]["dDate"];


                    TimeSpan jj = getBusinessHours((DateTime)rr["dinitialdate"], System.DateTime.Now, 8, 17);
                    int lnMinutes = Convert.ToInt32(jj.TotalMinutes);


                    string lsMinutes = lnMinutes.ToString();


                    rr["shelper_initialdate"] = ((DateTime)rr["dinitialdate"]).ToString("dd.MM.yy");
                }
                catch { }



                // Double spaces are collapsed once and the ends trimmed: manufacturer "M", empty
                // product and version "V" give "M  V", which becomes "M V".
                rr["shelper_product"] = (rr["sManufacturer"].ToString() + " " + rr["sProductName"].ToString() + " " + rr["sVersion"].ToString()).Replace("  ", " ").Trim();

                // The recording link appears only when the documentation wizard package exists and
                // the order has no recording.mp4 in its instruction folder. The download file name
                // uses the first six characters of the order id.
                if (System.IO.File.Exists(lsMapPath + "\\content\\files\\Deliveries_DocumentationWizard.zip"))
                {
                    string ss = "";
                    if (!File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\source\\" + rr["order_id"].ToString() + "\\instruction\\recording.mp4"))
                    {
                        ss +=
                            "<a href=\"" + lsApplicationPath +
                            "/shared/interface/agentdownload.aspx?agenttype=deliveriesdocumentationwizard&downloadas=documentationwizard_" + rr["order_id"].ToString().Substring(0, 6) + "_de.exe\"><img src=\"" + lsApplicationPath + "/content/images/recordvideo.svg\" style=\"width: 16px; height: 16px\" alt=\"\" /></a>";
                        rr["shelper_downloaddocwiz"] = ss;
                    }
                }

                //architecture
                try
                {
                    // Same x64 id as in the architecture filter, compared in lower case here;
                    // every other id, including an empty one, gets the x86 icon.
                    if (rr["architecture_id"].ToString().ToLower() == "a5986a27-98ae-4be0-a1d2-329a6c193bd9")
                    {
                        rr["shelper_imagearchitecture"] = lsApplicationPath + "/Content/images/archx64.svg";
                    }
                    else
                    {
                        rr["shelper_imagearchitecture"] = lsApplicationPath + "/Content/images/archx86.svg";
                    }
                }
                catch { }

                //complexity
                try
                {
                    // iComplexity 0, 1 and 2 map to the easy, medium and high icons; any other
                    // value, including null, gets the unknown icon.
                    switch (rr["iComplexity"].ToString())
                    {
                        case "0":
                            rr["shelper_imagecomplexity"] = lsApplicationPath + "/Content/images/symbol_packcomplexity_0_16.png";
                            rr["shelper_tooltipcomplexity"] = "easy";
                            break;
                        case "1":
                            rr["shelper_imagecomplexity"] = lsApplicationPath + "/Content/images/symbol_packcomplexity_1_16.png";
                            rr["shelper_tooltipcomplexity"] = "medium";
                            break;
                        case "2":
                            rr["shelper_imagecomplexity"] = lsApplicationPath + "/Content/images/symbol_packcomplexity_2_16.png";
                            rr["shelper_tooltipcomplexity"] = "high";
                            break;
                        default:
                            rr["shelper_imagecomplexity"] = lsApplicationPath + "/Content/images/symbol_packcomplexity_-1_16.png";
                            rr["shelper_tooltipcomplexity"] = "unknown";
                            break;
                    }
                }
                catch { }

                //language
                try
                {
                    // The flag icon is set only when an SVG named lng plus the language id exists
                    // under the map path; otherwise the column stays null.
                    if (System.IO.File.Exists(lsMapPath + "\\Content\\images\\lng" + rr["language_id"].ToString() + ".svg"))
                    {
                        rr["shelper_imagelanguage"] = lsApplicationPath + "/Content/images/lng" + rr["language_id"].ToString() + ".svg";
                    }
                }
                catch { }


                //User-files
                rr["shelper_fileinstruction"] = "";
              
                // Each top-level file in the instruction upload folder adds one linked icon tile
                // and appends its full path and "|" to the raw list. The name is URL-escaped in
                // the link and HTML-encoded in the title. For files a.pdf and b.txt the raw list
                // ends "...a.pdf|...b.txt|". These paths use the row's own client_id.
                if (Directory.Exists(lsMapPath + "\\FentatiaData\\clients\\" + rr["client_id"].ToString() + "\\source\\" + rr["order_id"].ToString() + "\\instruction"))
                {
                    DirectoryInfo info = new DirectoryInfo(lsMapPath + "\\FentatiaData\\clients\\" + rr["client_id"].ToString() + "\\source\\" + rr["order_id"].ToString() + "\\instruction");

                    foreach (FileInfo infox in info.GetFiles("*.*", SearchOption.TopDirectoryOnly))
                    {
                        rr["shelper_fileinstruction"] = rr["shelper_fileinstruction"]?.ToString() +
                            "<div style='float: left; width: 36px; height: 36px;'><a href=\"" + lsApplicationPath + "/FentatiaData/clients/" + rr["client_id"].ToString() + "/source/" + rr["order_id"].ToString() + "/instruction/" + Uri.EscapeDataString(infox.Name) + "\"><img src=\"" + lsApplicationPath + "/Content/images/" + lobjString.GetImageForFileType(infox.Name) + "\" title=\"" + WebUtility.HtmlEncode(infox.Name) + "\" border=\"0\" style=\"width: 22px; height: 22px; padding: 5px;\"  /></a></div>";
                        rr["shelper_rawfileinstruction"] = rr["shelper_rawfileinstruction"]?.ToString() +
                            infox.FullName + "|";

                    }
                }
                rr["shelper_fileinstall"] = "";
                rr["shelper_rawfileinstall"] = "";
                // Works like the instruction folder but for install uploads. Both install columns
                // are reset first, so a row without the folder ends with empty strings.
                if (Directory.Exists(lsMapPath + "\\FentatiaData\\clients\\" + rr["client_id"].ToString() + "\\source\\" + rr["order_id"].ToString() + "\\install"))
                {
                    DirectoryInfo info = new DirectoryInfo(lsMapPath + "\\FentatiaData\\clients\\" + rr["client_id"].ToString() + "\\source\\" + rr["order_id"].ToString() + "\\install");

                    foreach (FileInfo infox in info.GetFiles("*.*", SearchOption.TopDirectoryOnly))
                    {
                        rr["shelper_fileinstall"] = rr["shelper_fileinstall"]?.ToString() +
                            "<div style='float: left; width: 36px; height: 36px;'><a href=\"" + lsApplicationPath + "/FentatiaData/clients/" + rr["client_id"].ToString() + "/source/" + rr["order_id"].ToString() + "/install/" + Uri.EscapeDataString(infox.Name) + "\"><img src=\"" + lsApplicationPath + "/Content/images/" + lobjString.GetImageForFileType(infox.Name) + "\" title=\"" + WebUtility.HtmlEncode(infox.Name) + "\" border=\"0\" style=\"width: 22px; height: 22px; padding: 5px;\"  /></a></div>";
                        rr["shelper_rawfileinstall"] = rr["shelper_rawfileinstall"]?.ToString() +
                            infox.FullName + "|";
                    }
                }
                rr["shelper_filefinal"] = "";
                try
                {
                    // With a deploy_id, the row keeps that id and copies softwareid and
                    // packagetypeid from the first catalogue row for it. llFound is set even when
                    // no catalogue row matches, so software_id is then not consulted. Without a
                    // deploy_id, the first catalogue row for software_id supplies the deploy id.
                    bool llFound = false;
                    if (rr["deploy_id"].ToString() != "")
                    {
                        lsDeployIdX = rr["deploy_id"].ToString();
                        writeToLogFile("deploy_id is " + rr["deploy_id"].ToString(), ClueLogLevel._2_INFO);

                        foreach (DataRow rrree in dSoftwares.Select("deployid='" + rr["deploy_id"].ToString() + "'"))
                        {
                            lsDeployIdX = rrree["deployid"].ToString();
                            rr["softwareid"] = rrree["softwareid"].ToString();
                            rr["packagetypeid"] = rrree["packagetypeid"].ToString();
                           
                            break;
                        }
                        llFound = true;
                    }
                    if (!llFound)
                    {
                        if (rr["software_id"].ToString() != "")
                        {
                            writeToLogFile("software_id is " + rr["software_id"].ToString(), ClueLogLevel._2_INFO);

                            foreach (DataRow rrree in dSoftwares.Select("softwareid='" + rr["software_id"].ToString() + "'"))
                            {
                                lsDeployIdX = rrree["deployid"].ToString();
                                rr["softwareid"] = rrree["softwareid"].ToString();
                                rr["packagetypeid"] = rrree["packagetypeid"].ToString();

                                break;
                            }
                        }
                    }
                }
                catch (Exception eg)
                {
                    writeToLogFile("error: " + eg.Message, ClueLogLevel._2_INFO);
                }

                try
                {
                    rr["shelper_downloadsat"] = "";

                    // The first, and so newest, robot test for the deploy id gives the SAT
                    // download id.
                    if (lsDeployIdX != "")
                    {
                        foreach (DataRow rrr in dTests2.Select("deploy_id='" + lsDeployIdX + "'"))
                        {
                            rr["shelper_downloadsat"] = rrr["test_id"].ToString();
                            writeToLogFile("found shelper_downloadsat: " + rrr["test_id"].ToString(), ClueLogLevel._2_INFO);
                            break;
                        }
                    }
                }
                catch { }


            
                // A SAT ticket with status above 10 replaces the robot test id with the ticket id
                // prefixed by T; only the first matching ticket is used.
                if (lsDeployIdX != "")
                {
                    foreach (DataRow rrr in dTickets.Select("targetvalue='" + lsDeployIdX + "' and categorytype='sat' and status>10"))
                    {
                        rr["shelper_downloadsat"] = "T" + rrr["id"].ToString();
                        try
                        {
                            rr["ihelper_statussat"] = Convert.ToInt32(rrr["status"]);
                        }
                        catch { }

                       break;
                    }
                }

                // UAT uses the first uat ticket with status above 10 for the deploy id. The status
                // defaults to 0 and the id to an empty string when no ticket is found.
                try
                {
                    rr["shelper_downloaduat"] = "";
                    rr["ihelper_statusuat"] = 0;
                    if (lsDeployIdX != "")
                    {
                        foreach (DataRow rrr in dTickets.Select("targetvalue='" + lsDeployIdX + "' and categorytype='uat' and status>10"))
                        {
                            rr["shelper_downloaduat"] = rrr["id"].ToString();
                            try
                            {
                                rr["ihelper_statusuat"] = Convert.ToInt32(rrr["status"]);
                            }
                            catch { }

                            
                            break;
                        }
                    }
                }
                catch { }


                // Users with lnRole of 7 or more get the trash icon; all others get a transparent
                // placeholder image.
                if (lnRole >= 7)
                {
                    rr["shelper_imagedelete"] = lsApplicationPath + "/Content/images/trash.svg";
                }
                else
                {
                    rr["shelper_imagedelete"] = lsApplicationPath + "/Content/images/transparent.png";
                }

                // The install delete flag follows whether any install file was listed. The
                // instruction flag is true when instruction files or the recording link exist. The
                // final flag needs a non-empty final file list and lnRole of 7 or more.
                rr["bhelper_delfinalvisible"] = false;
                if (rr["shelper_fileinstall"].ToString() == "")
                {
                    rr["bhelper_delinstallvisible"] = false;
                }
                else
                {
                    rr["bhelper_delinstallvisible"] = true;
                }

                if (rr["shelper_fileinstruction"].ToString() == "" && rr["shelper_downloaddocwiz"].ToString() == "")
                {
                    rr["bhelper_delinstructionvisible"] = false;
                }
                else
                {
                    rr["bhelper_delinstructionvisible"] = true;
                }

                
                



                if (rr["shelper_filefinal"].ToString() != "")
                {
                    if (lnRole >= 7)
                    {
                        rr["bhelper_delfinalvisible"] = true;
                    }

                }

                // Users with lnRole of 7 or more get a faded description link; all others get a
                // transparent image. The block below may replace either one.
                if (lnRole >= 7)
                {
                    if (lsReportType == "integration")
                    {
                        rr["shelper_packagedescription"] =
                        "<a href=\"" + lsApplicationPath + "/Shop/IntegrationDescription?order_id=" + rr["order_id"].ToString() + "\"><img src=\"" + lsApplicationPath + "/Content/images/file_htm_ghost_16.png\" border=\"0\" /></a>";
                    }
                    else
                    {
                        rr["shelper_packagedescription"] =
                        "<a href=\"" + lsApplicationPath + "/Shop/PackageDescription?order_id=" + rr["order_id"].ToString() + "\"><img src=\"" + lsApplicationPath + "/Content/images/file_htm_ghost_16.png\" border=\"0\" /></a>";
                    }
                }
                else
                {
                    rr["shelper_packagedescription"] =
                                 "<img src=\"" + lsApplicationPath + "/Content/images/transparent.png\" border=\"0\">";
                }





                // A public description marked 'true' upgrades the cell to the full icon link for
                // any role and sets the flag.
                rr["bhelper_packagedescription"] = false;
                try
                {
                    if (dPackageDescr.Select("order_id='" + rr["order_id"].ToString() + "' AND [sValue]='true'").Length > 0)
                    {
                        if (lsReportType == "integration")
                        {
                            rr["shelper_packagedescription"] =

                                "<a href=\"" + lsApplicationPath + "/Shop/IntegrationDescription?order_id=" + rr["order_id"].ToString() + "\"><img src=\"" + lsApplicationPath + "/Content/images/file_htm_16.gif\" border=\"0\" /></a>";
                        }
                        else
                        {
                            rr["shelper_packagedescription"] =

                                "<a href=\"" + lsApplicationPath + "/Shop/PackageDescription?order_id=" + rr["order_id"].ToString() + "\"><img src=\"" + lsApplicationPath + "/Content/images/file_htm_16.gif\" border=\"0\" /></a>";
                        }

                        rr["bhelper_packagedescription"] = true;
                    }
                }
                catch { }
            
                rr["shelper_orderdetail"] =
                                   "<a href=\"" + lsApplicationPath + "/Shop/OrderDescription?order_id=" + rr["order_id"].ToString() + "\"><img src=\"" + lsApplicationPath + "/Content/images/icon_report_shop_16px.png\" border=\"0\" /></a>";
                rr["shelper_orderdetailraw"] = lsApplicationPath + "/Shop/OrderDescription?order_id=" + rr["order_id"].ToString();

                //generate searchtags...
                //priorities
                string lsPrioritySearch = "";
                // The priority, status, responsible and owner values each carry an "(all)" marker
                // next to the row's own value.
                lsPrioritySearch = "(all) " + rr["iPriority"].ToString();

                string lsStatusSearch = "";
                string lsStatusSearch2 = "(all)";
                // Orders with this one status id lack the "(all)" marker in their status value.
                if (rr["orderstatus_id"].ToString().ToUpper() == "3B5ED017-E50F-4148-B74A-CA2EC034D50B")
                {
                    lsStatusSearch2 = "";
                }
     
                // Resolves the order's actual status id from the orders, tickets, status and meta
                // tables. lsOrderStatusX keeps that id for the status search value, while
                // lsdetOrderstatus becomes the status text of the matching dstatusx row and stays
                // the id when none matches.
                string lsdetOrderstatus = GetActualOrderStatusGuid(rr["order_id"].ToString(),
                                                                   ref dOrders,
                                                                   ref dTickets,
                                                                   ref dstatusx,
                                                                   ref dClientsMeta);
                rr["ihelper_realstatus"] = 0;
                writeToLogFile("lsdetailledorderstatus for " + rr["shelper_product"].ToString() + " " + lsStatusSearch + " is " + lsdetOrderstatus, ClueLogLevel._2_INFO);

                string lsOrderStatusX = lsdetOrderstatus;

                foreach (DataRow ss in dstatusx.Select("orderstatus_id='" + lsdetOrderstatus.ToString() + "'"))
                {
                    lsdetOrderstatus = ss["shelper_status"].ToString();
                }

                lsStatusSearch = lsStatusSearch2 + "  " + lsOrderStatusX;

                string lsRepsonsibleSearch = "";

                // The responsible value is "(all) asp" followed by responsible_id.
                lsRepsonsibleSearch = "(all) asp" + rr["responsible_id"].ToString();

                string lsOwnerSearch = "";

                // Owner values are wrapped as "[_" ... "_]" tokens, the same form the custom
                // filters use.
                lsOwnerSearch = "[_(all)_] [_" + rr["sAppOwnerMail"].ToString() + "_] ";


                // Each filter string starts with the "[_(all)_] " token and gains one token group
                // per value the order has in the matching dFilterCustom table. A value with pipes
                // is split into several tokens, so "a|b" becomes "[_a_] [_b_] ".
                string lslfilteradd1 = "[_(all)_] ";
                string lslfilteradd2 = "[_(all)_] ";
                string lslfilteradd3 = "[_(all)_] ";
                string lslfilteradd4 = "[_(all)_] ";


                if (dFilterCustom[0].Rows.Count > 0)
                {
                    foreach (DataRow rfc in dFilterCustom[0].Select("order_id='" + rr["order_id"].ToString() + "'"))
                    {
                        string add1 = "[_" + rfc["sValue"].ToString().Replace("|", "_] [_") + "_] ";
                        // The (all) token sits at index 0, so an earlier copy of add1 is found at
                        // a positive index and not added twice.
                        if (lslfilteradd1.IndexOf(add1) <= 0)
                        {

                            lslfilteradd1 += "[_" + rfc["sValue"].ToString().Replace("|", "_] [_") + "_] ";
                        }
                    }
                }
                if (dFilterCustom[1].Rows.Count > 0)
                {
                    foreach (DataRow rfc in dFilterCustom[1].Select("order_id='" + rr["order_id"].ToString() + "'"))
                    {
                        string add1 = "[_" + rfc["sValue"].ToString().Replace("|", "_] [_") + "_] ";
                        if (lslfilteradd2.IndexOf(add1) <= 0)
                        {

                            lslfilteradd2 += "[_" + rfc["sValue"].ToString().Replace("|", "_] [_") + "_] ";
                        }
                    }
                }
                if (dFilterCustom[2].Rows.Count > 0)
                {
                    foreach (DataRow rfc in dFilterCustom[2].Select("order_id='" + rr["order_id"].ToString() + "'"))
                    {
                        string add1 = "[_" + rfc["sValue"].ToString().Replace("|", "_] [_") + "_] ";
                        if (lslfilteradd3.IndexOf(add1) <= 0)
                        {

                            lslfilteradd3 += "[_" + rfc["sValue"].ToString().Replace("|", "_] [_") + "_] ";
                        }
                    }
                }
                if (dFilterCustom[3].Rows.Count > 0)
                {
                    foreach (DataRow rfc in dFilterCustom[3].Select("order_id='" + rr["order_id"].ToString() + "'"))
                    {
                        string add1 = "[_" + rfc["sValue"].ToString().Replace("|", "_] [_") + "_] ";
                        if (lslfilteradd4.IndexOf(add1) <= 0)
                        {

                            lslfilteradd4 += "[_" + rfc["sValue"].ToString().Replace("|", "_] [_") + "_] ";
                        }
                    }
                }

                // The status text, or the raw id when no text was found, becomes the visible real
                // status.
                rr["shelper_realstatus"] = lsdetOrderstatus;

                // The lead comes from the status of the stored orderstatus_id, not the resolved
                // one; with several matching rows, the last one wins.
                foreach (DataRow rrrr in dstatusx.Select("orderstatus_id='" + rr["orderstatus_id"].ToString() + "'"))
                {
                    rr["lead"] = rrrr["lead"].ToString();
                }

                // A fixed lead literal is replaced by lsProviderName. A lead that contains
                // "application", or the provider name in any case, gets " appprovider" appended,
                // so with lsProviderName "p" a lead "p" becomes "p appprovider".
                if (rr["lead"].ToString() == "fentatia")
                {
                    rr["lead"] = lsProviderName;
                }

                if (rr["lead"].ToString().Contains("application") ||
                             rr["lead"].ToString().ToLower().Contains(lsProviderName.ToLower()))
                {
                    rr["lead"] = rr["lead"].ToString() + " appprovider";
                }

                // The searchtag is a hidden div with a brace-wrapped list of 'key':'value' pairs
                // keyed by the page controls' ids, each value HTML-encoded. The free-text value
                // joins manufacturer, product, version and the InternalId column.
                rr["shelper_searchtag"] =
                    "<div style=\"display: none\" class=\"searchtag\">{" +
                                                         "'MainContent_txtSearch':'" + WebUtility.HtmlEncode(rr["sManufacturer"].ToString() + " " + rr["sProductName"].ToString() + " " + rr["sVersion"].ToString() + " " + rr["internalid"].ToString()) + "'," +
                                                         "'MainContent_ddlStatus':'" + WebUtility.HtmlEncode(lsStatusSearch) + "'," +
                                                         "'MainContent_ddlResponsible':'" + WebUtility.HtmlEncode(lsRepsonsibleSearch) + "'," +
                                                         "'MainContent_ddlOwner':'" + WebUtility.HtmlEncode(lsOwnerSearch) + "'," +
                                                        
                                                   "'MainContent_ddlLead':'"+WebUtility.HtmlEncode(rr["lead"].ToString())+"'," +
                                                        "'MainContent_ddlPrio':'" + WebUtility.HtmlEncode(lsPrioritySearch) + "'";
                // A custom filter key is written only when its client-wide table has rows, the
                // same condition the token building above uses.
                if (dFilterCustom[0].Rows.Count > 0)
                {
                    rr["shelper_searchtag"] = rr["shelper_searchtag"].ToString() +
                                              ",'MainContent_ddlFilterCustom':'" + WebUtility.HtmlEncode(lslfilteradd1) + "'";
                }
                if (dFilterCustom[1].Rows.Count > 0)
                {
                    rr["shelper_searchtag"] = rr["shelper_searchtag"].ToString() +
                                              ",'MainContent_ddlFilterCustom1':'" + WebUtility.HtmlEncode(lslfilteradd2) + "'";
                }
                if (dFilterCustom[2].Rows.Count > 0)
                {
                    rr["shelper_searchtag"] = rr["shelper_searchtag"].ToString() +
                                              ",'MainContent_ddlFilterCustom2':'" + WebUtility.HtmlEncode(lslfilteradd3) + "'";
                }
                if (dFilterCustom[3].Rows.Count > 0)
                {
                    rr["shelper_searchtag"] = rr["shelper_searchtag"].ToString() +
                                              ",'MainContent_ddlFilterCustom3':'" + WebUtility.HtmlEncode(lslfilteradd4) + "'";
                }

                // Adds an additionalfilter key with the order's value for every field the user's
                // saved filters refer to. The last stored value of that field for the order is
                // used, but built-in types replace it. architec gives x86 or x64, manufact and
                // product give the order columns, and language gives English for id 1033 and
                // German for any other id.
                foreach (DataRow rrr in dAffectedFields.Rows)
                {
                    string lsteval = "";
                    try
                    {
                        foreach (DataRow rdx in dCustomFields.Select("order_id='" + rr["order_id"].ToString() + "' and customfield_id='" + rrr["customfield_id"].ToString() + "'"))
                        {
                            lsteval = rdx["svalue"].ToString();
                        }
                    }
                    catch { }

                    try
                    {
                        foreach (DataRow rdx in dAdditionalFields.Select("customfield_id='" + rrr["customfield_id"].ToString() + "'"))
                        {
                            switch (rdx["stype"].ToString())
                            {

                                case "architec":
                                    lsteval = "x86";
                                    if (rr["architecture_id"].ToString().ToUpper() == "A5986A27-98AE-4BE0-A1D2-329A6C193BD9")
                                    {
                                        lsteval = "x64";
                                    }
                                    break;
                                case "manufact":
                                    lsteval = rr["sManufacturer"].ToString();
                                    break;
                                case "product":
                                    lsteval = rr["sProductName"].ToString();
                                    break;
                                case "language":
                                    lsteval = "German";
                                    if (rr["language_id"].ToString() == "1033")
                                    {
                                        lsteval = "English";
                                    }
                                    break;

                            }
                        }
                    }
                    catch { }
                    rr["shelper_searchtag"] = rr["shelper_searchtag"].ToString() +
                                              ",'additionalfilter" + WebUtility.HtmlEncode(rrr["customfield_id"].ToString()) + "':'" + WebUtility.HtmlEncode(lsteval) + "'";


                }


                // After the closing brace and div, every backslash in the finished tag becomes a
                // space.
                rr["shelper_searchtag"] = rr["shelper_searchtag"].ToString() + "}</div>";

                rr["shelper_searchtag"] = rr["shelper_searchtag"].ToString().Replace("\\", " ");


                //sortableTag

                DateTime ddtLast = Convert.ToDateTime("2000-01-01");

                // Missing or unparsable dates keep the fixed fallback, so an order with neither
                // log nor ticket activity sorts as the oldest.
                try
                {
                    ddtLast = Convert.ToDateTime(rr["LastLogDate"]);
                }
                catch { }

                DateTime ddtLastTicket = Convert.ToDateTime("2000-01-01");


                try
                {
                    ddtLastTicket = Convert.ToDateTime(rr["TicketLastLogDate"]);
                }
                catch { }


                // Only the date parts are compared. The ticket time wins only when it falls on a
                // later day, so a later ticket time on the same day still leaves the log date.
                DateTime dcomp = ddtLast;
                if (ddtLast.Date < ddtLastTicket.Date)
                {
                    dcomp = ddtLastTicket;
                }
                else
                {
                    dcomp = ddtLast;
                }

                //calcdelta
                writeToLogFile("lastlogdate " + ddtLast.ToString() + " comp " + ddtLastTicket.ToString() + " -> " + dcomp.ToString(), ClueLogLevel._2_INFO);


                // lastchange is compared as text, and the fixed yyyy-MM-ddTHH:mm:ss layout keeps
                // that comparison in time order.
                string lsLast = dcomp.ToString("yyyy-MM-ddTHH:mm:ss");

                string lsPriority = rr["iPriority"].ToString();

                string lslasthourssort = "";
                try
                {
                    // The reverse key counts minutes from dcomp up to a fixed far-future instant,
                    // zero-padded to 29 digits. A newer change gives a smaller number, so a text
                    // sort runs newest first, and a change one day earlier adds 1440 to the value.
                    TimeSpan jj = Convert.ToDateTime("3200-01-01T00:00:00") - dcomp;

                    lslasthourssort = jj.TotalMinutes.ToString("00000000000000000000000000000");
                }
                catch { }



                // alphabetical is lnCounter padded to 8 digits, and alphabeticalrevert is
                // 100000000 minus it. Row 3 gives "00000003" and "99999997", so sorting the second
                // ascending reverses the query order.
                rr["shelper_sorttag"] = "<div style=\"display: none\" class=\"sorttagscan\">{" +
                          "'alphabetical':'" + lnCounter.ToString("00000000") + "'" +
                          ",'lastchange':'" + lsLast.ToString() + "'" +
                          ", 'alphabeticalrevert':'" + (100000000 - lnCounter).ToString("00000000") + "'" +
                          ",'lastchangerevert':'" + lslasthourssort.ToString() + "'" +

                          "}</div>";

                rr["shelper_sorttag"] = rr["shelper_sorttag"].ToString().Replace("\\", " ");


            }

            writeToLogFile("end adding stuff", ClueLogLevel._2_INFO);

            // Puts the default isolation level back on the connection before closing it.
            lobjDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            lobjDB.Connected = false;
            lobjDB = null;
            // Every added column and value lives on dOrders itself, which is returned directly.
            return dOrders;

        }
    }
}
