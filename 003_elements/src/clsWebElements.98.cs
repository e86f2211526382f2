/*
 * Builds the table of header fields for one order's documentation form. Each row describes a
 * single input or read-only field: its id, label, current value, type, choice pattern, validation
 * regex, placeholder and display position. Label texts come from a global menu.xml and a
 * client-specific one. Client meta rows switch individual fields on or off, and the caller's role
 * sets how many fields appear. Values are read from the order row and its custom field content.
 * All queries run under READ UNCOMMITTED, and the level is set back to READ COMMITTED before the
 * connection is closed and the table is returned.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Data;
using System.Data.SqlClient;
using Ionic.Zip;
using System.Linq;


namespace elements
{
    public partial class clsWebElements
    {

        /// <summary>
        /// Returns one row per field, with iOrder numbered 1, 2, 3… in insertion order. liRole sets
        /// how many fields appear: complexity and priority need 0 or more, the internal id needs
        /// more than 0, and assignee, internal, status and software need 5 or more. A negative role
        /// gets only the base fields and whatever the client flags add.
        /// </summary>
        public static DataTable documentationGetDataHeader(string lsOrderId, 
                                                           string lsClientId, 
                                                           int liRole, 
                                                           string lsLanguage, 
                                                           string lsConnectionString, 
                                                           string lsApplicationPath, 
                                                           string lsMapPath)
        {

            // SLA dates are fetched with their own connection string before this method's
            // connection opens. They are only read later, in the SLA block.
            DataTable dtSLADates = documentationGetDataSLADates(lsOrderId, lsConnectionString);

            // A null id becomes an empty string, and each single quote is doubled so the value can
            // sit inside the quoted SQL literals below. The unquoted lsClientId and lsOrderId are
            // still used for file paths, log text and helper calls.
            string sClientIdSql = (lsClientId ?? "").Replace("'", "''");
            string sOrderIdSql = (lsOrderId ?? "").Replace("'", "''");

            clsDB db = new clsDB("");
            db.ConnectionString = lsConnectionString;
            db.TimeOut = 1800;
            db.Connected = true;

            //set transaction lock for reading uncommitted
            db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Global translation table. It stays an empty table when the file is missing or cannot
            // be read.
            DataTable dtT = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet dsT = new DataSet();
                    dsT.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Only the second table that ReadXml produces from the file is kept. Any read
                    // error is swallowed and leaves dtT empty.
                    dtT = dsT.Tables[1].Copy();
                }
                catch
                {
                }
            }

            DataTable dtTcust = new DataTable();
            // Client-specific translations are loaded the same way from a folder named after the
            // raw client id. They are passed to label lookups that take both tables.
            if (File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml"))
            {
                try
                {
                    DataSet dsT = new DataSet();
                    dsT.ReadXml(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml");
                    dtTcust = dsT.Tables[1].Copy();
                }
                catch
                {
                }
            }
            writeToLogFile("getdataheader: role is " + liRole.ToString(), WelraNex.ClueLogLevel._2_INFO);

            // General client settings. The SLA block only checks whether any sname starts with
            // slaorderstatus.
            DataTable dtGeneral = db.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + sClientIdSql + "'", true);
            
            // All meta rows of the client. They drive the label overrides below, the showsubowner
            // check and the status lookup.
            DataTable dtCustomerMetaData = db.GetDataTable("SELECT * FROM obk_Clients_Meta where [client_id]='" + sClientIdSql + "'", true);
            
            // Status list of the client, passed by ref to GetActualOrderStatusGuid in the status
            // field.
            DataTable dtStatusOrder = documentationGetDataStatus(lsClientId, false, lsLanguage, lsConnectionString, lsMapPath);


            // Tickets of the listed category types, each with the first order whose deploy_id, as
            // text, equals the ticket's TargetValue. The table is only used by the status lookup.
            DataTable dtT_tickets = db.GetDataTable("select *, (select top(1) order_id from obk_SyncOrders where Convert(nvarchar(36),deploy_id)=tic_ticket.TargetValue) [order_id] from tic_ticket where CategoryType='integration' or CategoryType='uat' or CategoryType='sat' or categorytype='other' or categorytype='deployment' ", true);





            // Default labels from the global table. Client meta rows may replace them next.
            string sTxt_Product = clsString.TranslateItem("lblTitleProduct", "global", lsLanguage, ref dtT);
            string sTxt_Manufacturer = clsString.TranslateItem("lblTitleManufacturer", "global", lsLanguage, ref dtT);
            string sTxt_ProductVersion = clsString.TranslateItem("lblTitleProductVersion", "global", lsLanguage, ref dtT);
            string sTxt_Architecture = clsString.TranslateItem("lblTitleApplicationArchitecture", "global", lsLanguage, ref dtT);
            string sTxt_Owner = clsString.TranslateItem("owner", "global", lsLanguage, ref dtT);
            string sTxt_subowner = clsString.TranslateItem("subowner", "global", lsLanguage, ref dtT);



            // Each meta override takes the sValue of the last matching row. With no matching row,
            // the translated label stays.
            foreach (DataRow drCustomerMeta in dtCustomerMetaData.Select("sname='ordermanufacturer'")) { sTxt_Manufacturer = drCustomerMeta["sValue"].ToString(); }
            foreach (DataRow drCustomerMeta in dtCustomerMetaData.Select("sname='orderproduct'")) { sTxt_Product = drCustomerMeta["sValue"].ToString(); }
            foreach (DataRow drCustomerMeta in dtCustomerMetaData.Select("sname='orderversion'")) { sTxt_ProductVersion = drCustomerMeta["sValue"].ToString(); }
            foreach (DataRow drCustomerMeta in dtCustomerMetaData.Select("sname='orderarchitecture'")) { sTxt_Architecture = drCustomerMeta["sValue"].ToString(); }
            foreach (DataRow drCustomerMeta in dtCustomerMetaData.Select("sname='orderowner'")) { sTxt_Owner = drCustomerMeta["sValue"].ToString(); }
            foreach (DataRow drCustomerMeta in dtCustomerMetaData.Select("sname='ordersubowner'")) { sTxt_subowner = drCustomerMeta["sValue"].ToString(); }


            
            //spezielle Configurationen
            string packageserverId = "e2ef5b9c-2757-4399-94b3-9042134c3284";
            // The package server id starts from a fixed default and is replaced by the last
            // PackageServerId row of cus_pe_General. It widens the manufacturer list to software
            // owned by that id as well as the client.
            foreach (DataRow drNapDispService in db.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + sClientIdSql + "'", true).Select("sname='PackageServerId'")) { packageserverId = drNapDispService["svalue"].ToString(); }

            // Default visibility: position, complexity, internal id, internal and the Charged row
            // (showtestdeviceid) are on; package library and test device are off. The loop below
            // can only turn the first group off with "disabled" and the second group on with
            // "enabled". Any other value leaves the default.
            bool showposition = true;
            bool showcomplexity = true;
            bool showinternalidfield = true;
            bool showinternalfield = true;
            bool showpackagelib = false;
            bool showtestdeviceid = true;
            bool showtestdevice = false;
            foreach (DataRow drNapDispService in db.GetDataTable("SELECT * FROM [obk_Clients_Meta] WHERE [client_id]='" + sClientIdSql + "'", true).Rows)
            {
                switch (drNapDispService["sName"].ToString())
                {
                    case "showtestdevice":
                        {
                            writeToLogFile("found show test device: " + drNapDispService["sValue"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            // Only the exact text "enabled" switches the test device field on; the
                            // value is logged either way.
                            if (drNapDispService["sValue"].ToString() == "enabled") { showtestdevice = true;
                                writeToLogFile("show test device is enabled", WelraNex.ClueLogLevel._2_INFO);
                            }
                        }
                        break;
                    case "showcomplexity":
                        {
                            if (drNapDispService["sValue"].ToString() == "disabled") { showcomplexity = false; }
                        }
                        break;
                    case "showinternalid":
                        {
                            if (drNapDispService["sValue"].ToString() == "disabled") { showinternalidfield = false; }
                        }
                        break;
                    case "showpriority":
                        {
                            if (drNapDispService["sValue"].ToString() == "disabled") { showposition = false; }
                        }
                        break;
                    case "showinternal":
                        {
                            if (drNapDispService["sValue"].ToString() == "disabled") { showinternalfield = false; }
                        }
                        break;
                    case "showlibrary":
                        {
                            if (drNapDispService["sValue"].ToString() == "enabled") { showpackagelib = true; }
                        }
                        break;
                    // The meta key showcharged controls showtestdeviceid, which gates the Charged
                    // row added after the order loop.
                    case "showcharged":
                        {
                            if (drNapDispService["sValue"].ToString() == "disabled") { showtestdeviceid = false; }
                        }
                        break;
                    default:
                        break;
                }
            }
            clsReport Rep = new clsReport("");

            //Definitions
            DataTable dtOrderDataFields = new DataTable();

            // Columns every field row carries. iVisibility and iRealVisibility are filled for all
            // rows at the end. Columns left unset stay DBNull.
            dtOrderDataFields.Columns.Add("customfield_id", typeof(System.String));
            dtOrderDataFields.Columns.Add("sname", typeof(System.String));
            dtOrderDataFields.Columns.Add("svalue", typeof(System.String));
            dtOrderDataFields.Columns.Add("sType", typeof(System.String));
            dtOrderDataFields.Columns.Add("sPattern", typeof(System.String));
            dtOrderDataFields.Columns.Add("sRegEx", typeof(System.String));
            dtOrderDataFields.Columns.Add("sPlaceholder", typeof(System.String));
            dtOrderDataFields.Columns.Add("sDefaultValue", typeof(System.String));
            dtOrderDataFields.Columns.Add("iVisibility", typeof(System.Int32));
            dtOrderDataFields.Columns.Add("iRequired", typeof(System.Int32));
            dtOrderDataFields.Columns.Add("width", typeof(System.Int32));
            dtOrderDataFields.Columns.Add("iRealVisibility", typeof(System.Int32));
            dtOrderDataFields.Columns.Add("sFieldDescription", typeof(System.String));
            dtOrderDataFields.Columns.Add("datalist", typeof(System.String));
            dtOrderDataFields.Columns.Add("iOrder", typeof(Int32));
            dtOrderDataFields.Columns.Add("notlibfield", typeof(System.Boolean));

            // Order header row. The order id is quoted with doubled single quotes.
            DataTable dtSOrders = db.GetDataTable("SELECT * FROM obk_syncorders where order_id='" + sOrderIdSql + "'", true);
            Int32 orderNr = 0;

            // When no order exists, a default row with blank product data, language 1031, fixed
            // status and architecture ids, and iDeleted 0 is added in memory only. Columns it does
            // not set, such as icomplexity, iPriority or sAppOwnerMail, stay DBNull and render as
            // empty strings below.
            if (dtSOrders.Rows.Count == 0)
            {
                //Default für LIVE-Systeme
                DataRow drDefault = dtSOrders.NewRow();
                drDefault["order_id"] = lsOrderId;
                drDefault["sManufacturer"] = "";
                drDefault["sProductName"] = "";
                drDefault["sversion"] = "";
                drDefault["language_id"] = 1031;
                drDefault["orderstatus_id"] = "c285ef2a-8872-4dc2-a906-a10ce2863e7a";
                drDefault["architecture_id"] = "00000000-0000-0000-0000-000000000000"; 
                drDefault["iDeleted"] = 0;
                dtSOrders.Rows.Add(drDefault);
            }
            // Only the first order row is processed, because the loop ends with a break. orderNr
            // keeps counting across all rows added before and after the loop.
            foreach (DataRow drSOrder in dtSOrders.Rows)
            {
                //Package
                string slibrarypackageid = "";
                try
                {
                    writeToLogFile("SELECT * FROM obk_CustomFieldContent WHERE customfield_id='88888888-0000-0000-0000-000000009610' AND [order_id]='" + drSOrder["order_id"].ToString() + "'", WelraNex.ClueLogLevel._2_INFO);
                    // The package library id is the svalue of the last content row for this custom
                    // field. Any query error leaves it empty.
                    foreach (DataRow drOrderDataFields in db.GetDataTable("SELECT * FROM obk_CustomFieldContent WHERE customfield_id='88888888-0000-0000-0000-000000009610' AND [order_id]='" + drSOrder["order_id"].ToString().Replace("'", "''") + "'", true).Rows)
                    {
                        slibrarypackageid = drOrderDataFields["svalue"].ToString();
                    }
                }
                catch
                {
                }

                DataRow drNew = dtOrderDataFields.NewRow();
                // This pre-created row is discarded. Each field creates its own row before it is
                // filled.
                if (showpackagelib)
                {
                    drNew = dtOrderDataFields.NewRow();
                    drNew["customfield_id"] = "packagelib";
                    drNew["sname"] = "Select";
                    drNew["svalue"] = slibrarypackageid;
                    drNew["stype"] = "packagelib";
                    drNew["width"] = 100;
                    orderNr++;
                    drNew["iOrder"] = orderNr;

                    dtOrderDataFields.Rows.Add(drNew);
                }



                //Get allowed code languages of the client
                string scodelangid = "";
                // Allowed code languages as one stored string. The last matching cus_General row
                // wins, and an empty value means all languages are allowed.
                foreach (DataRow drOrderLangToken in db.GetDataTable("SELECT * FROM cus_General WHERE sName = 'orderlanguages' and client_id='" + sClientIdSql + "'", true).Rows)
                {
                    scodelangid = drOrderLangToken["sValue"].ToString();
                }




                string manufacturers = "";
                // Distinct manufacturer titles of software owned by the package server id or the
                // client, sorted and joined with "|". For example, A and B give "A|", which is
                // trimmed to "A|B". The list feeds the field's datalist suggestions.
                foreach (DataRow drgetmanufacturers in db.GetDataTable("select ManufacturerTitle from pe_software join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID where client_id='" + packageserverId + "' or client_id='" + sClientIdSql + "' group by ManufacturerTitle order by ManufacturerTitle", true).Rows)
                {
                    manufacturers = manufacturers + drgetmanufacturers["manufacturertitle"].ToString() + "|";
                }
                if (manufacturers.Length > 0) { manufacturers = manufacturers.Substring(0, manufacturers.Length - 1); }

                // Manufacturer, product and version are free text fields marked notlibfield. Their
                // tooltips use the lookup that takes both translation tables.
                drNew = dtOrderDataFields.NewRow();
                drNew["customfield_id"] = "manufacturer";
                drNew["sname"] = sTxt_Manufacturer;
                drNew["svalue"] = drSOrder["sManufacturer"].ToString();
                drNew["stype"] = "text";
                drNew["notlibfield"] = true;
                drNew["width"] = 100;
                orderNr++;
                drNew["iOrder"] = orderNr;
                drNew["datalist"] = manufacturers;
                drNew["sFieldDescription"] = clsString.TranslateItem("tooltipmanufacturer", "fastwrapper", lsLanguage, ref dtT, ref dtTcust);
                dtOrderDataFields.Rows.Add(drNew);

                drNew = dtOrderDataFields.NewRow();
                drNew["customfield_id"] = "productname";
                drNew["sname"] = sTxt_Product;
                drNew["svalue"] = drSOrder["sProductName"].ToString();
                drNew["stype"] = "text";
                drNew["notlibfield"] = true;
                drNew["width"] = 100;
                orderNr++;
                drNew["iOrder"] = orderNr;
                drNew["sFieldDescription"] = clsString.TranslateItem("tooltipproduct", "fastwrapper", lsLanguage, ref dtT, ref dtTcust);
                dtOrderDataFields.Rows.Add(drNew);

                drNew = dtOrderDataFields.NewRow();
                drNew["customfield_id"] = "version";
                drNew["sname"] = sTxt_ProductVersion;
                drNew["svalue"] = drSOrder["sVersion"].ToString();
                drNew["stype"] = "text";
                drNew["notlibfield"] = true;
                drNew["width"] = 50;
                orderNr++;
                drNew["iOrder"] = orderNr;
                drNew["sFieldDescription"] = clsString.TranslateItem("tooltipreleasename", "fastwrapper", lsLanguage, ref dtT, ref dtTcust);

                dtOrderDataFields.Rows.Add(drNew);

                drNew = dtOrderDataFields.NewRow();
                drNew["customfield_id"] = "language";
                // The language field is a listview. Its pattern holds "id:label" pairs separated
                // by "|", and its value is the order's language_id.
                drNew["sname"] = clsString.TranslateItem("lblTitleLanguage", "global", lsLanguage, ref dtT);
                drNew["svalue"] = drSOrder["language_id"].ToString();
                drNew["stype"] = "listview";
                drNew["notlibfield"] = true;
                orderNr++;
                drNew["iOrder"] = orderNr;
                drNew["width"] = 50;

                // The blank first choice ":|" is offered only when no allowed-language list
                // exists. With a list, the pattern starts empty.
                string koncat = ":|";
                if (scodelangid != "")
                {
                    koncat = "";
                }
                foreach (DataRow drLang in db.GetDataTable("SELECT * from ele_CodeLanguage order by sLanguage ASC", true).Rows)
                {
                    bool bFlagLang = true;
                    if (scodelangid != "")
                    {
                        bFlagLang = false;
                        // Allowed languages are matched with a substring test on the stored
                        // string. For example, with "1031;1033", the row 1031 labelled A passes,
                        // 1036 labelled B is skipped, and the pattern ends up as "1031:A" once the
                        // trailing "|" is cut.
                        if (scodelangid.Contains(drLang["language_id"].ToString()))
                        {
                            bFlagLang = true;
                        }
                    }
                    if (bFlagLang)
                    {
                        koncat = koncat + drLang["language_id"].ToString() + ":" + drLang["sLanguage"].ToString() + "|";
                    }
                }
                if (koncat.EndsWith("|")) { koncat = koncat.Substring(0, koncat.Length - 1); }
                drNew["sPattern"] = koncat;
                drNew["sDefaultValue"] = "";
                drNew["notlibfield"] = true;

                dtOrderDataFields.Rows.Add(drNew);

                drNew = dtOrderDataFields.NewRow();
                drNew["customfield_id"] = "architecture";
                drNew["sname"] = sTxt_Architecture;
                // The architecture id is lowercased to match the lowercase ids in the pattern,
                // which offers a blank entry plus entries labelled x86 and x64. The field is
                // marked required.
                drNew["svalue"] = drSOrder["architecture_id"].ToString().ToLower();
                drNew["width"] = 50;
                drNew["notlibfield"] = true;
                orderNr++;
                drNew["iOrder"] = orderNr;
                drNew["stype"] = "listview";
                drNew["irequired"] = 1;
                drNew["spattern"] = ":|6a737b5b-fc2f-4fed-bb87-26be4084a557:x86|a5986a27-98ae-4be0-a1d2-329a6c193bd9:x64";
                drNew["sFieldDescription"] = clsString.TranslateItem("tooltiparchitecture", "fastwrapper", lsLanguage, ref dtT);



                dtOrderDataFields.Rows.Add(drNew);

                // Complexity and priority need a role of 0 or more plus their client flag. "-1:"
                // in their patterns is the blank choice.
                if (liRole >= 0)
                {
                    if (showcomplexity)
                    {
                        drNew = dtOrderDataFields.NewRow();
                        drNew["customfield_id"] = "complexity";
                        drNew["sname"] = clsString.TranslateItem("complexity", "global", lsLanguage, ref dtT);
                        drNew["svalue"] = drSOrder["icomplexity"].ToString();
                        drNew["width"] = 50;
                        drNew["stype"] = "listview";
                        drNew["spattern"] = "-1:|0:Easy|1:Medium|2:High";
                        orderNr++;
                        drNew["iOrder"] = orderNr;
                        drNew["notlibfield"] = true;

                        dtOrderDataFields.Rows.Add(drNew);
                    }
                }

                if (liRole >= 0)
                {
                    if (showposition)
                    {
                        drNew = dtOrderDataFields.NewRow();
                        drNew["customfield_id"] = "priority";
                        drNew["sname"] = clsString.TranslateItem("priority", "global", lsLanguage, ref dtT);
                        drNew["svalue"] = drSOrder["iPriority"].ToString();
                        drNew["width"] = 50;
                        drNew["stype"] = "listview";
                        drNew["spattern"] = "-1:|1:1|2:2|3:3|4:4|5:5|6:6";
                        orderNr++;
                        drNew["iOrder"] = orderNr;

                        dtOrderDataFields.Rows.Add(drNew);
                    }
                }

                // The internal id field needs three things: no meta row with showinternalid set to
                // disabled, a role above 0, and the showinternalidfield flag.
                if (db.GetDataTable("SELECT * FROM [obk_Clients_Meta] WHERE [client_id]='" + sClientIdSql + "' AND [sName]='showinternalid' AND [sValue]='disabled'", true).Rows.Count == 0)
                {
                    if (liRole > 0)
                    {
                        if (showinternalidfield)
                        {
                            drNew = dtOrderDataFields.NewRow();
                            drNew["customfield_id"] = "internalid";
                            drNew["sName"] = "Internal ID";
                            drNew["sValue"] = "";
                            drNew["width"] = 50;
                            drNew["sType"] = "string";
                            // The value is meant to be digits. The placeholder starts as a sample
                            // number and is replaced by the next free id when one is found.
                            drNew["sregex"] = "[0-9]*$";
                            drNew["splaceholder"] = "12345678";
                            orderNr++;
                            drNew["iOrder"] = orderNr;




                            // Next free id: the largest numeric internal id below 1000000 found in
                            // library release meta and in other orders of the client, plus one.
                            // For example, library values 120 and 2000000 give 120. Order values
                            // 130 and "abc" give 130, since unparsable order values count as -1.
                            // The larger value, 130, leads to the placeholder 131.
                            long largestid = -1;


                            //check internalid of this client

                            try
                            {
                                long largestidfromlib = 0;
                                writeToLogFile("select * from pe_ReleaseMeta join pe_Release on pe_Release.ReleaseID=pe_ReleaseMeta.ReleaseId join pe_Package on pe_Package.PackageID=pe_Release.PackageID join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID where client_id='" + lsClientId + "' and name='internalid'", WelraNex.ClueLogLevel._2_INFO);
                                // A library value that is not a number throws here. That skips the
                                // rest of this block, including the order scan, and keeps the
                                // library maximum reached so far.
                                foreach (DataRow drInternalIDsLibrary in db.GetDataTable("select * from pe_ReleaseMeta join pe_Release on pe_Release.ReleaseID=pe_ReleaseMeta.ReleaseId join pe_Package on pe_Package.PackageID=pe_Release.PackageID join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID where client_id='" + sClientIdSql + "' and name='internalid'", true).Rows)
                                {
                                    long lailargestID = -1;
                                    lailargestID = Convert.ToInt64(drInternalIDsLibrary["value"].ToString());
                                    if (lailargestID > largestid && lailargestID < 1000000)
                                    {
                                        largestid = lailargestID;
                                    }
                                }

                                largestidfromlib = largestid;





                                writeToLogFile("found number: " + largestid.ToString() + " from library", WelraNex.ClueLogLevel._2_INFO);

                                writeToLogFile("largest number: select * from obk_CustomFieldContent JOIN obk_SyncOrders on obk_SyncOrders.order_id = obk_CustomFieldContent.order_id WHERE customfield_id = '88888888-0000-0000-0000-000000009500' and client_id = '" + lsClientId + "'", WelraNex.ClueLogLevel._2_INFO);

                                // The order scan starts again from -1, so the library result is
                                // compared only afterwards. Each unparsable value is ignored on
                                // its own.
                                largestid = -1;
                                foreach (DataRow drGetInternalIDs in db.GetDataTable("select * from obk_CustomFieldContent JOIN obk_SyncOrders on obk_SyncOrders.order_id=obk_CustomFieldContent.order_id WHERE customfield_id='88888888-0000-0000-0000-000000009500' and client_id='" + sClientIdSql + "'", true).Rows)
                                {
                                    long lailargestID = -1;
                                    try
                                    {
                                        lailargestID = Convert.ToInt64(drGetInternalIDs["svalue"].ToString());
                                    }
                                    catch
                                    {
                                    }
                                    if (lailargestID > largestid && lailargestID < 1000000)
                                    {
                                        largestid = lailargestID;
                                    }
                                }

                                writeToLogFile("found number: " + largestid.ToString() + " from order", WelraNex.ClueLogLevel._2_INFO);


                                // Whichever of the two maxima is larger wins.
                                if (largestid < largestidfromlib)
                                {
                                    largestid = largestidfromlib;
                                }
                            }
                            catch
                            {
                            }

                            //check internalid of this order


                            try
                            {
                                writeToLogFile("SELECT * FROM obk_CustomFieldContent WHERE customfield_id='88888888-0000-0000-0000-000000009500' AND [order_id]='" + drSOrder["order_id"].ToString() + "'", WelraNex.ClueLogLevel._2_INFO);

                                // The field's own value is the stored internal id of this order,
                                // if any, with the last matching row winning.
                                foreach (DataRow drOrderDataFields in db.GetDataTable("SELECT * FROM obk_CustomFieldContent WHERE customfield_id='88888888-0000-0000-0000-000000009500' AND [order_id]='" + drSOrder["order_id"].ToString().Replace("'", "''") + "'", true).Rows)
                                {
                                    drNew["sValue"] = drOrderDataFields["svalue"].ToString(); ;
                                }
                            }
                            catch
                            {
                            }

                            // With no numeric id found anywhere, largestid stays -1 or 0 and the
                            // sample placeholder is kept.
                            if (largestid > 0)
                            {
                                drNew["splaceholder"] = (largestid + 1).ToString();
                            }
                            dtOrderDataFields.Rows.Add(drNew);
                        }
                    }
                }

                drNew = dtOrderDataFields.NewRow();
                drNew["customfield_id"] = "owner";
                drNew["sname"] = sTxt_Owner;
                // The owner field is required and takes the order's sAppOwnerMail. The regex
                // accepts an empty value, or mail addresses joined by ";" or ".".
                drNew["svalue"] = drSOrder["sAppOwnerMail"].ToString();
                drNew["stype"] = "text";
                drNew["width"] = 100;
                drNew["irequired"] = 1;
                drNew["sregex"] = "^(|([a-zA-Z0-9_\\-\\.]+)@([a-zA-Z0-9_\\-\\.]+)\\.([a-zA-Z]{2,5}){1,25})+([;.](([a-zA-Z0-9_\\-\\.]+)@([a-zA-Z0-9_\\-\\.]+)\\.([a-zA-Z]{2,5}){1,25})+)*$";
                drNew["splaceholder"] = "requester@company.com";
                orderNr++;
                drNew["iOrder"] = orderNr;
                dtOrderDataFields.Rows.Add(drNew);

                string showsubowner = "";
                // The subowner field appears only when the last showsubowner meta value is exactly
                // "enabled". Its value comes from this order's custom field content.
                foreach (DataRow drCustomerMeta in dtCustomerMetaData.Select("sname='showsubowner'")) { showsubowner = drCustomerMeta["sValue"].ToString(); }

                if (showsubowner == "enabled")
                {
                    drNew = dtOrderDataFields.NewRow();
                    drNew["customfield_id"] = "subowner";
                    drNew["sname"] = sTxt_subowner;
                    foreach (DataRow drOrderDataFields in db.GetDataTable("select * from obk_CustomFieldContent JOIN obk_SyncOrders on obk_SyncOrders.order_id=obk_CustomFieldContent.order_id WHERE customfield_id='88888888-0000-0000-0000-000000009810' and obk_CustomFieldContent.order_id='" + sOrderIdSql + "'", true).Rows)
                    {
                        drNew["svalue"] = drOrderDataFields["sValue"].ToString();
                    }
                    drNew["stype"] = "text";
                    drNew["width"] = 100;
                    drNew["irequired"] = 1;
                    drNew["sregex"] = "^(|([a-zA-Z0-9_\\-\\.]+)@([a-zA-Z0-9_\\-\\.]+)\\.([a-zA-Z]{2,5}){1,25})+([;.](([a-zA-Z0-9_\\-\\.]+)@([a-zA-Z0-9_\\-\\.]+)\\.([a-zA-Z]{2,5}){1,25})+)*$";
                    drNew["splaceholder"] = "requester@company.com";
                    orderNr++;
                    drNew["iOrder"] = orderNr;
                    dtOrderDataFields.Rows.Add(drNew);
                }

                //Assignee

                if (liRole >= 5)
                {
                    drNew = dtOrderDataFields.NewRow();
                    drNew["customfield_id"] = "assignee";
                    drNew["sname"] = clsString.TranslateItem("assignee", "global", lsLanguage, ref dtT);
                    drNew["svalue"] = drSOrder["responsible_id"].ToString();
                    drNew["stype"] = "listview";
                    drNew["width"] = 100;
                    orderNr++;
                    drNew["iOrder"] = orderNr;
                    string koncat1 = ":";
                    // Assignee choices begin with a blank ":" entry, then "|value:text" pairs. The
                    // first three characters of each value are dropped. A value shorter than three
                    // characters throws, and that entry is skipped.
                    foreach (DataRow drI in Rep.GetTicketAssignees(lsClientId, lsConnectionString).Rows)
                    {
                        try
                        {

                            koncat1 = koncat1 + "|" + drI["value"].ToString().Substring(3) + ":" + drI["text"].ToString();
                        }
                        catch
                        {
                        }
                    }
                    drNew["sPattern"] = koncat1;

                    dtOrderDataFields.Rows.Add(drNew);
                }

                if (liRole >= 5)
                {
                    if (showinternalfield)
                    {
                        drNew = dtOrderDataFields.NewRow();
                        drNew["customfield_id"] = "internal";
                        drNew["sname"] = clsString.TranslateItem("internalorder", "global", lsLanguage, ref dtT);
                        // The internal field, for role 5 or more, reads this order's stored
                        // choice. The pattern offers a blank entry, a fixed entry and a translated
                        // customer entry.
                        foreach (DataRow drOrderDataFields in db.GetDataTable("select * from obk_CustomFieldContent JOIN obk_SyncOrders on obk_SyncOrders.order_id=obk_CustomFieldContent.order_id WHERE customfield_id='88888888-0000-0000-0000-000000009510' and obk_CustomFieldContent.order_id='" + sOrderIdSql + "'", true).Rows)
                        {
                            drNew["svalue"] = drOrderDataFields["sValue"].ToString();
                        }
                        drNew["width"] = 50;
                        drNew["stype"] = "listview";
                        drNew["spattern"] = ":|fentatia:Fentatia|customer:" + clsString.TranslateItem("customer", "global", lsLanguage, ref dtT);
                        orderNr++;
                        drNew["iOrder"] = orderNr;

                        dtOrderDataFields.Rows.Add(drNew);
                    }
                }


                if (showtestdevice)
                {
                    drNew = dtOrderDataFields.NewRow();
                    drNew["customfield_id"] = "testdevice";
                    // The test device label carries the role number. The value is the last stored
                    // content row for this order, or empty.
                    drNew["sName"] = "Test Device" + liRole.ToString();
                    drNew["sValue"] = "";
                    foreach (DataRow drOrderDataFields in db.GetDataTable("select * from obk_CustomFieldContent JOIN obk_SyncOrders on obk_SyncOrders.order_id=obk_CustomFieldContent.order_id WHERE customfield_id='88888888-0000-0000-0000-000000009520' and obk_CustomFieldContent.order_id='" + sOrderIdSql + "'", true).Rows)
                    {
                        drNew["svalue"] = drOrderDataFields["sValue"].ToString();
                    }
                    drNew["width"] = 50;
                    drNew["sType"] = "string";
                    drNew["splaceholder"] = "";
                    orderNr++;
                    drNew["iOrder"] = orderNr;
                  

                    dtOrderDataFields.Rows.Add(drNew);
                }


                bool bShowSLAOrderStatus = false;
                // The three SLA rows are added when any general setting name starts with
                // slaorderstatus. They are read-only comment rows whose text is the formatted
                // dd.MM.yyyy date.
                foreach (DataRow drRes in dtGeneral.Select("[sname] like 'slaorderstatus%'"))
                {
                    bShowSLAOrderStatus = true;
                }
                if (bShowSLAOrderStatus)
                {
                    
                    string sSLARemainingTime = "";

                    DataRow drNewRemaining;
                    DateTime dEnd;
                    // sSLARemainingTime is never reset between the three rows. When no working
                    // date exists, SLA Working repeats the discovery planned date, and with no
                    // discovery row at all every date stays empty.
                    foreach (DataRow drSLADate in dtSLADates.Select("title='discovery'")) { dEnd = Convert.ToDateTime(drSLADate["start"]); sSLARemainingTime = dEnd.ToString("dd.MM.yyyy"); }
                    drNewRemaining = dtOrderDataFields.NewRow();
                    drNewRemaining["customfield_id"] = "slastart";
                    drNewRemaining["sname"] = "SLA Start";
                    drNewRemaining["svalue"] = sSLARemainingTime;
                    drNewRemaining["sPattern"] = sSLARemainingTime;
                    drNewRemaining["stype"] = "comment";
                    drNewRemaining["width"] = 100;
                    orderNr++;
                    drNewRemaining["iOrder"] = orderNr;
                    
                    dtOrderDataFields.Rows.Add(drNewRemaining);
                    foreach (DataRow drSLADate in dtSLADates.Select("title='discovery'")) { dEnd = Convert.ToDateTime(drSLADate["planned"]); sSLARemainingTime = dEnd.ToString("dd.MM.yyyy"); }

                    drNewRemaining = dtOrderDataFields.NewRow();
                    drNewRemaining["customfield_id"] = "sladiscovery";
                    drNewRemaining["sname"] = "SLA Discovery";
                    drNewRemaining["svalue"] = sSLARemainingTime;
                    drNewRemaining["sPattern"] = sSLARemainingTime;
                    drNewRemaining["stype"] = "comment";
                    drNewRemaining["width"] = 100;
                    orderNr++;
                    drNewRemaining["iOrder"] = orderNr;
                    
                    dtOrderDataFields.Rows.Add(drNewRemaining);
                    foreach (DataRow drSLADate in dtSLADates.Select("title='working'")) { dEnd = Convert.ToDateTime(drSLADate["planned"]); sSLARemainingTime = dEnd.ToString("dd.MM.yyyy"); }
                    drNewRemaining = dtOrderDataFields.NewRow();
                    drNewRemaining["customfield_id"] = "slaworking";
                    drNewRemaining["sname"] = "SLA Working";
                    drNewRemaining["svalue"] = sSLARemainingTime;
                    drNewRemaining["sPattern"] = sSLARemainingTime;
                    drNewRemaining["stype"] = "comment";
                    drNewRemaining["width"] = 100;
                    orderNr++;
                    drNewRemaining["iOrder"] = orderNr;
                    
                    dtOrderDataFields.Rows.Add(drNewRemaining);
                }
               

                if (liRole >= 5)
                {
                    string sStatus = drSOrder["orderstatus_id"].ToString();
                    // The stored orderstatus_id is replaced by GetActualOrderStatusGuid. That
                    // method receives the order, ticket, status and meta tables by ref.
                    sStatus = GetActualOrderStatusGuid(lsOrderId, ref dtSOrders, ref dtT_tickets, ref dtStatusOrder, ref dtCustomerMetaData);

                    drNew = dtOrderDataFields.NewRow();
                    drNew["customfield_id"] = "status";
                    drNew["sname"] = clsString.TranslateItem("status", "global", lsLanguage, ref dtT);
                    drNew["svalue"] = sStatus;
                    drNew["stype"] = "listview";
                    drNew["width"] = 50;
                    orderNr++;
                    drNew["iOrder"] = orderNr;

                    koncat = ":|";
                    try
                    {
                        // Status choices are rebuilt from a fresh status query as "id:label" pairs
                        // after a blank entry. A failure leaves only the entries built so far.
                        foreach (DataRow drStatus in documentationGetDataStatus(lsClientId, false, lsLanguage, lsConnectionString, lsMapPath).Rows)
                        {
                            koncat = koncat + drStatus["orderstatus_id"].ToString() + ":" + drStatus["shelper_status"].ToString() + "|";
                        }
                        if (koncat.EndsWith("|")) { koncat = koncat.Substring(0, koncat.Length - 1); }
                    }
                    catch
                    {
                    }
                    drNew["sPattern"] = koncat;

                    dtOrderDataFields.Rows.Add(drNew);

                    drNew = dtOrderDataFields.NewRow();
                    drNew["customfield_id"] = "software";
                    drNew["sname"] = "Software";
                    // The software field's value combines software_id and deploy_id as
                    // "software:deploy". The choices list deployments from the library traces.
                    drNew["svalue"] = drSOrder["software_id"].ToString() + ":" + drSOrder["deploy_id"].ToString();
                    drNew["stype"] = "listview";
                    drNew["width"] = 100;
                    orderNr++;
                    drNew["iOrder"] = orderNr;
                    string koncat1 = ":|";
                    DataTable dtTraces = Rep.GetTracesProductiveSoftware(lsConnectionString, lsClientId, "library", true);
                    // All orders of the client that already have a deploy_id. They are used to
                    // hide deployments taken by other orders.
                    DataTable dtTraces2 = db.GetDataTable("SELECT * FROM obk_syncorders where deploy_id IS NOT NULL and client_id='" + sClientIdSql + "'", true);
                    writeToLogFile("softwaretable has: " + dtTraces.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
                    int limaxdpl = 0;
                    
                        {
                        
                        limaxdpl = 0;
                        koncat1 = koncat1 + ":|";
                        foreach (DataRow a in dtTraces.Rows)
                        {
                            ++limaxdpl;
                            // Only the first 9999 trace rows are considered. The counter counts
                            // every row, including skipped ones.
                            if (limaxdpl < 10000)
                            {
                                // A deployment is offered only if no other order of the client
                                // uses it. The current order's own deployment stays selectable.
                                if (dtTraces2.Select("deploy_id='" + a["deployid"].ToString().Replace("'", "''") + "' and order_id<>'" + sOrderIdSql + "'").Length == 0)
                                {
                                    // ":", "|", "/" and "\" are stripped from the label so it
                                    // cannot break the "id:label|…" pattern format.
                                    koncat1 = koncat1 + a["deployid"].ToString() + ":" + a["shelper_software"].ToString().Replace(":", "").Replace("|", "").Replace("/", "").Replace("\\", "") + "|";
                                }
                            }
                        }
                        if (koncat1.EndsWith("|")) { koncat1 = koncat1.Substring(0, koncat1.Length - 1); }
                        drNew["spattern"] = koncat1;

                       
                        orderNr++;
                        drNew["iOrder"] = orderNr;
                        dtOrderDataFields.Rows.Add(drNew);
                    }

                }

                // Stops after the first order row.
                break;
            }


            //Posponed
            string psotponedinfo1 = "";
            string psotponedinfo2 = "";
            // The postponed row is added only when the second postponed value (custom field …4510)
            // is not empty. Its text combines that value with the first one (custom field …4500),
            // and each value is the last matching content row.
            foreach (DataRow drego in db.GetDataTable("select * from obk_CustomFieldContent JOIN obk_SyncOrders on obk_SyncOrders.order_id=obk_CustomFieldContent.order_id WHERE customfield_id='88888888-0000-0000-0000-000000004500' and obk_CustomFieldContent.order_id='" + sOrderIdSql + "'", true).Rows)
            {
                psotponedinfo1 = drego["sValue"].ToString();
            }
            foreach (DataRow drego in db.GetDataTable("select * from obk_CustomFieldContent JOIN obk_SyncOrders on obk_SyncOrders.order_id=obk_CustomFieldContent.order_id WHERE customfield_id='88888888-0000-0000-0000-000000004510' and obk_CustomFieldContent.order_id='" + sOrderIdSql + "'", true).Rows)
            {
                psotponedinfo2 = drego["sValue"].ToString();
            }
            if (psotponedinfo2 != "")
            {
                DataRow drPosponed = dtOrderDataFields.NewRow();
                drPosponed["customfield_id"] = "posponed";
                drPosponed["sname"] = "Posponed";
                drPosponed["svalue"] = "Posponed to " + psotponedinfo2 + " until " + psotponedinfo1;
                drPosponed["sPattern"] = "Posponed to " + psotponedinfo2 + " until " + psotponedinfo1;
                drPosponed["stype"] = "comment";
                drPosponed["width"] = 100;
                orderNr++;
                drPosponed["iOrder"] = orderNr;
                dtOrderDataFields.Rows.Add(drPosponed);
            }





            // The Charged row shows this order's charged content value, formatted by
            // GetOrderChargedString, as a read-only comment.
            if (showtestdeviceid)
            {
                string sCharged = "";
                foreach (DataRow drSLADate in db.GetDataTable("select * from obk_CustomFieldContent WHERE [customfield_id]='99999999-0000-0000-0000-000000001000' and [order_id]='" + sOrderIdSql + "'", true).Rows)
                {
                    sCharged = drSLADate["sValue"].ToString();
                }
                DataRow drCharged = dtOrderDataFields.NewRow();
                drCharged["customfield_id"] = "charged";
                drCharged["sname"] = "Charged";
                drCharged["sValue"] = clsString.GetOrderChargedString(sCharged, new DataTable(), lsLanguage, ref dtT);
                drCharged["sPattern"] = drCharged["sValue"].ToString();
                drCharged["stype"] = "comment";
                drCharged["width"] = 100;
                orderNr++;
                drCharged["iOrder"] = orderNr;
                dtOrderDataFields.Rows.Add(drCharged);
            }

            Rep = null;
            // Every field is finally marked visible, and iRealVisibility copies that value.
            foreach (DataRow drw in dtOrderDataFields.Rows)
            {
                drw["iVisibility"] = 1;
                drw["iRealVisibility"] = drw["iVisibility"];
            }


            // The isolation level is set back to READ COMMITTED on this connection before it is
            // closed.
            db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            db.Connected = false;
            db = null;
            return dtOrderDataFields;
        }
    }
}
