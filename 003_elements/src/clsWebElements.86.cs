/*
 * Builds the list of custom-field questions shown for an order or a robot test, returned as a
 * DataTable with one row per visible field of the client. The given id is resolved to an order id
 * through tic_ticket, pe_RobotTest and obk_SyncOrders. The order's own columns and selected
 * custom-field values are read into locals, then a query over cus_CustomField picks each field's
 * stored answer from either the test or the order. Each row then gets a value from the order data
 * or its default, a translated tooltip for some types, a visibility from the template relation,
 * its group's visibility and, where a condition is linked, the condition result. All reads share
 * one connection that is switched to READ UNCOMMITTED at the start and back to READ COMMITTED just
 * before it is closed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using elements;
using WelraNex;
using System.Windows.Forms;
using System.Data.OleDb;
using System.IO.Compression;
using System.Drawing.Imaging;
using System.Web.UI.WebControls;
using System.Net.NetworkInformation;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Doubles each single quote so a value can sit inside a quoted SQL literal. For example,
        /// O'Neil becomes O''Neil. A null value yields an empty string, so a null id is compared
        /// against ''.
        /// </summary>
        private static string SqlQuote(string lsValue)
        {
            return lsValue == null ? "" : lsValue.Replace("'", "''");
        }

        /// <summary>
        /// Returns the field rows for lsOrderOrTestId. lsTestId is overwritten when that id matches
        /// a robot test. An empty lsCustomFieldGroupId lists ungrouped order fields; any other
        /// value lists only that group's fields.
        /// </summary>
        public static DataTable documentationGetDataQuestionList(string lsQuestionType, string lsOrderOrTestId, string lsTestId, string lsClientId, string lsCustomFieldGroupId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDBConnect = new clsDB("");
            loDBConnect.ConnectionString = lsConnectionString;
            loDBConnect.TimeOut = 1800;
            loDBConnect.Connected = true;
            // Lets every following read on this connection see uncommitted rows until the level is
            // reset near the end of the method.
            loDBConnect.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");


            // Stays an empty table when menu.xml is missing or cannot be read, which is why every
            // TranslateItem call below sits in its own try block.
            DataTable lotransl = new DataTable();

            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(lsMapPath+ "\\content\\menu.xml");
                    // The second table of the XML data set is the one passed to TranslateItem, and
                    // Copy detaches it from the DataSet. A file with fewer than two tables throws,
                    // the error is swallowed, and lotransl stays empty.
                    lotransl = ds.Tables[1].Copy();
                }
                catch
                {

                }
            }

            
            // Order details, each filled from the last matching obk_syncorders row. Each one stays
            // empty when no row matches or its column is missing.
            string lsProduct = "";
            string lsManuf = "";
            string lsLanguages = "";
            string lsVersion = "";
            string lsArchitecture = "";
            string lsTemplate = "";
            string lsOwnerEmail = "";
            string lsOwnerPhone = "";
            string lsAssignee = "";
            string lsOrderStatus = "";
            string lsDeployGuid = "";
            string lsInternalId = "";

            writeToLogFile("documentationGetDataQuestionList", ClueLogLevel._2_INFO);
            // Starts as the given id, treated as an order id unless a robot test match clears it
            // or a deploy id leads to a different order.
            string lsTempOrderId = lsOrderOrTestId;
            string ToIDasString = "";
            // When the id is a ticket, its targetvalue is taken as a deploy id. If several rows
            // match, the last one wins.
            foreach (DataRow lrModul2 in loDBConnect.GetDataTable("select * from tic_ticket where id='" + SqlQuote(lsOrderOrTestId) + "'", true).Rows) 
            {
                ToIDasString = lrModul2["targetvalue"].ToString();
            }

            writeToLogFile("documentationGetDataQuestionList now pe_Robottest", ClueLogLevel._2_INFO);

            // A matching robot test makes the given id the test id, clears the order id and takes
            // the test's deploy_id, replacing any ticket target.
            foreach (DataRow dr in loDBConnect.GetDataTable("select * from pe_RobotTest where test_id='" + SqlQuote(lsOrderOrTestId) + "'", true).Rows)
            {
                if (lsOrderOrTestId != "")
                {
                    lsTestId = lsOrderOrTestId;
                }
                lsTempOrderId = "";
                ToIDasString = dr["deploy_id"].ToString();

            }

            writeToLogFile("documentationGetDataQuestionList now obk_SyncOrders", ClueLogLevel._2_INFO);

            // Maps the deploy id to its order. With no match, lsTempOrderId keeps its earlier
            // value, which is empty after a robot-test match.
            foreach (DataRow drOrder in loDBConnect.GetDataTable("select * from obk_SyncOrders where deploy_id='" + SqlQuote(ToIDasString) + "'", true).Rows)
            {
                lsTempOrderId = drOrder["order_id"].ToString();
            }

            if (ToIDasString != "")
            {
                foreach (DataRow drOrder4 in loDBConnect.GetDataTable("select * from obk_syncorders where deploy_id='" + SqlQuote(ToIDasString) + "'", true).Rows)
                {
                    lsTempOrderId = drOrder4["order_id"].ToString();
                }

            }

            writeToLogFile("lsTempOrderId is " + lsTempOrderId, ClueLogLevel._2_INFO);
            writeToLogFile("lsTestId is " + lsTestId, ClueLogLevel._2_INFO);


            try
            {

                // Each column read has its own try, so a missing column leaves only that one value
                // empty. The outer try covers a failing query, after which every value stays
                // empty.
                foreach (DataRow drSyncOrder in loDBConnect.GetDataTable("select * from obk_syncorders where order_id='" + SqlQuote(lsTempOrderId) + "'", true).Rows)
                {

                    try
                    {
                        lsTemplate = drSyncOrder["template_id"].ToString();
                    }

                    catch
                    {

                    }
                    try
                    {
                        lsProduct = drSyncOrder["sProductName"].ToString();
                    }

                    catch
                    {

                    }

                    try
                    {
                        lsManuf = drSyncOrder["sManufacturer"].ToString();
                    }

                    catch
                    {

                    }

                    try
                    {
                        lsVersion = drSyncOrder["sVersion"].ToString();
                    }

                    catch
                    {

                    }

                    try
                    {
                        lsArchitecture = drSyncOrder["architecture_id"].ToString();
                    }

                    catch
                    {

                    }

                    try
                    {
                        lsLanguages = drSyncOrder["language_id"].ToString();
                    }

                    catch
                    {

                    }

                    try
                    {
                        lsOwnerEmail = drSyncOrder["sAppOwnerMail"].ToString();
                    }

                    catch
                    {

                    }

                    try
                    {
                        lsOwnerPhone = drSyncOrder["sAppOwnerPhone"].ToString();
                    }

                    catch
                    {

                    }

                    try
                    {
                        lsAssignee = drSyncOrder["responsible_id"].ToString();
                    }

                    catch
                    {

                    }

                    try
                    {
                        lsOrderStatus = drSyncOrder["orderstatus_id"].ToString();
                    }

                    catch
                    {

                    }

                    try
                    {
                        lsDeployGuid = drSyncOrder["deploy_id"].ToString();
                    }

                    catch
                    {

                    }

                }
            }
            catch
            {

            }

            try
            {

                // --- 9500 ----
                foreach (DataRow drCustomField in loDBConnect.GetDataTable("SELECT * FROM obk_CustomFieldContent WHERE customfield_id='88888888-0000-0000-0000-000000009500' AND [order_id]='" + SqlQuote(lsTempOrderId) + "'", true).Rows)
                {
                    // Keeps the last svalue stored for this custom field on the order. Any error
                    // in this lookup is swallowed and the value stays empty.
                    lsInternalId = drCustomField["svalue"].ToString();
                }
            }
            catch
            {

            }

            string lsTargetDate = "";

            // The last value wins. This query has no try around it, so a database error here
            // propagates to the caller.
            foreach (DataRow drTargetdate in loDBConnect.GetDataTable("select * from obk_CustomFieldContent WHERE [customfield_id]='99999999-0000-0000-0000-000000001000' and [order_id]='" + SqlQuote(lsTempOrderId) + "'", true).Rows)
            {
                lsTargetDate = drTargetdate["sValue"].ToString();
            }

            // Client metadata and the client's orders, excluding products whose name ends in "
            // Driver". Both are handed by ref to GetActualOrderStatusGuid below.
            DataTable dtSyncOrdersWhere = loDBConnect.GetDataTable("SELECT * FROM obk_Clients_Meta where [client_id]='" + SqlQuote(lsClientId) + "'", true);
            DataTable orderapp = loDBConnect.GetDataTable("SELECT *, [sManufacturer] [shelper_manufacturer], [sProductName] [shelper_product] FROM obk_SyncOrders where obk_SyncOrders.sProductName NOT LIKE '% Driver' AND client_id='" + SqlQuote(lsClientId) + "'", true);

            // Every ticket of the five listed categories, each paired with the order whose
            // deploy_id, converted to text, equals its TargetValue. TOP(1) picks a single order
            // when several match.
            DataTable tickettable = loDBConnect.GetDataTable("select *, (select top(1) order_id from obk_SyncOrders where Convert(nvarchar(36),deploy_id)=tic_ticket.TargetValue) [order_id] from tic_ticket where CategoryType='integration' or CategoryType='uat' or CategoryType='sat' or categorytype='other' or categorytype='deployment' ", true);
            writeToLogFile("tickettable is " + tickettable.Rows.Count + " select *, (select top(1) order_id from obk_SyncOrders where Convert(nvarchar(36),deploy_id)=tic_ticket.TargetValue) [order_id] from tic_ticket where CategoryType='integration' or CategoryType='uat' or CategoryType='sat' or categorytype='other' or categorytype='deployment' ", ClueLogLevel._2_INFO);

            documentationGetDataStatus(lsClientId, false, lsLanguage, loDBConnect.ConnectionString, lsMapPath);
            // Status list for the client. It is passed with the other tables to
            // GetActualOrderStatusGuid, which receives all four by ref and so may replace any of
            // them.
            DataTable dtStatus = documentationGetDataStatus(lsClientId, false, lsLanguage, loDBConnect.ConnectionString, lsMapPath);
            DataTable dtCustomFieldGroup = loDBConnect.GetDataTable("select * from cus_CustomFieldGroup", true);
            GetActualOrderStatusGuid(lsTempOrderId, ref orderapp, ref tickettable, ref dtStatus, ref dtSyncOrdersWhere);
            //Order Type / ETA
            string lsBoss = "";
            string lsPackageType = "";
            string lsOrderType = "";
            string lsETA = "";
            string lsTargetDateID = "";

            // Reads every custom-field value of the order in one pass and routes five known field
            // ids into locals. Ids are lower-cased before the switch so the lower-case labels
            // match however the database formats them. Unknown ids are ignored, and a repeated id
            // keeps its last value.
            foreach (DataRow drCustomField2 in loDBConnect.GetDataTable("select * from obk_CustomFieldContent JOIN obk_SyncOrders on obk_SyncOrders.order_id=obk_CustomFieldContent.order_id WHERE obk_CustomFieldContent.order_id='" + SqlQuote(lsTempOrderId) + "'", true).Rows)
            {
                switch (drCustomField2["customfield_id"].ToString().ToLower())
                {
                    case "88888888-0000-0000-0000-000000009510":
                        {
                            lsBoss = drCustomField2["sValue"].ToString();
                            break;
                        }

                    case "44444444-0000-0000-0000-000000000010":
                        {
                            lsPackageType = drCustomField2["sValue"].ToString();
                            break;
                        }

                    case "44444444-0000-0000-0000-000000000020":
                        {
                            lsOrderType = drCustomField2["sValue"].ToString();
                            break;
                        }

                    case "44444444-0000-0000-0000-000000000030":
                        {
                            lsETA = drCustomField2["sValue"].ToString();
                            break;
                        }

                    case "88888888-0000-0000-0000-000000004410":
                        {
                            lsTargetDateID = drCustomField2["sValue"].ToString();
                            break;
                        }
                }
            }

            // Nothing in this method assigns lsLead again, so rows of type "lead" receive an empty
            // string.
            string lsLead = "";
            clsString.GetLeadFromOrderStatus(lsOrderStatus, "", "", "", "", false, "Fentatia", "");
            // One query over cus_CustomField, with a correlated subquery that returns each field's
            // stored answer as sMyValue.
            string lsSql = "";
            lsSql = lsSql + "SELECT *, ";
            // A non-empty test id takes answers from the robot test's stored values; otherwise
            // they come from the order's. For example, lsTestId "T1" reads
            // pe_RobotTestCustomFieldContent rows for test "T1".
            if (lsTestId != "")
            {
                lsSql = lsSql + "(SELECT TOP(1) [sValue] FROM [pe_RobotTestCustomFieldContent] WHERE [test_id]='" + SqlQuote(lsTestId) + "' AND pe_RobotTestCustomFieldContent.[customfield_id]=cus_CustomField.[customfield_id]) [sMyValue] ";
            }
            else
            {
                lsSql = lsSql + "(SELECT TOP(1) [sValue] FROM [obk_CustomFieldContent] WHERE [order_id]='" + SqlQuote(lsTempOrderId) + "' AND obk_CustomFieldContent.[customfield_id]=cus_CustomField.[customfield_id]) [sMyValue] ";
            }
             
            lsSql = lsSql + "FROM [cus_CustomField] ";
            lsSql = lsSql + "WHERE [client_id]='" + SqlQuote(lsClientId) + "' ";
            // Without a group id, only ungrouped fields whose sSource is null, empty or "order"
            // are listed. With a group id, every field of that group is listed whatever its
            // source.
            if (lsCustomFieldGroupId == "")
            {
                lsSql = lsSql + "AND (([sSource] IS NULL OR [sSource]='' OR [sSource]='order') AND ([customfieldgroup_id] IS NULL)) ";
            }
            else
            {
                lsSql = lsSql + "AND [customfieldgroup_id]='" + SqlQuote(lsCustomFieldGroupId) + "' ";
            }

                // Fields with iVisibility 0 are excluded here, so a template relation further down
                // can never bring them back.
                lsSql = lsSql + "AND ([iVisibility] <> 0) ";

            lsSql = lsSql + "ORDER BY [iOrder] ASC, [sSource] ASC, [sName] ASC";
            writeToLogFile("documentationGetDataQuestionList2: " + lsSql, ClueLogLevel._2_INFO);
            DataTable dttable = loDBConnect.GetDataTable(lsSql, true);
            // returntable is the result. dttable holds a second copy of the same rows and serves
            // as the source for sFieldDescription.
            DataTable returntable = loDBConnect.GetDataTable(lsSql, true);

            try
            {
                // Removing and re-adding the column turns sFieldDescription into a plain string
                // column, then each row's text is copied back from dttable by customfield_id. If
                // the column is absent, Remove throws and the whole block is skipped, leaving
                // returntable without that column.
                returntable.Columns.Remove("sFieldDescription");
                returntable.Columns.Add("sFieldDescription", typeof(string));
                foreach (DataRow drA in returntable.Rows)
                {
                    foreach (DataRow drOrder in dttable.Select("customfield_id='" + drA["customfield_id"].ToString() + "'").ToList())
                    {
                        drA["sFieldDescription"] = drOrder["sFieldDescription"].ToString();
                    }                    
                }
            }
            catch
            {

            }
            // Columns filled per row below. width is always 100, and sCondition stays null for
            // fields without a condition.
            returntable.Columns.Add("width", typeof(int));
            returntable.Columns.Add("sValue", typeof(string));
            returntable.Columns.Add("iRealVisibility", typeof(int));
            returntable.Columns.Add("sCondition", typeof(string));
            returntable.Columns.Add("sGroupVisibility", typeof(string));

            // Inputs for getConditionResult: all of the client's fields, the content stored with
            // lsOrderOrTestId as order_id, and the stored values of the test.
            DataTable dtfield = loDBConnect.GetDataTable("select * from cus_CustomField where client_id='" + SqlQuote(lsClientId) + "'", true);
            DataTable dtcontent = loDBConnect.GetDataTable("SELECT * FROM [obk_CustomFieldContent] WHERE [order_id]='" + SqlQuote(lsOrderOrTestId) + "'", true);
            DataTable dtTestResult = loDBConnect.GetDataTable("SELECT * FROM pe_RobotTestCustomFieldContent WHERE [test_id]='" + SqlQuote(lsTestId) + "'", true);

            string lsRelationSql = "SELECT * FROM obk_TemplateRelation where template_id='" + SqlQuote(lsTemplate) + "'";
            writeToLogFile(lsRelationSql, ClueLogLevel._2_INFO);
            // Per-field visibility settings for the order's template. An empty lsTemplate matches
            // template_id '' only.
            DataTable dtTemplateRelation = loDBConnect.GetDataTable(lsRelationSql, true);

            writeToLogFile("templateTable has " + dtTemplateRelation.Rows.Count, ClueLogLevel._2_INFO);
            writeToLogFile("returntable has " + returntable.Rows.Count, ClueLogLevel._2_INFO);
            foreach (DataRow Row in returntable.Rows)
            {
                var lsstravis = "";

                // The group's sVisibility becomes sGroupVisibility. A row whose group matches no
                // group gets an empty string.
                foreach (DataRow drResult in dtCustomFieldGroup.Select("customfieldgroup_id='" + Row["customfieldgroup_id"].ToString() + "'").ToList())
                {
                    try
                    {
                        lsstravis = drResult["sVisibility"].ToString();
                    }
                    catch
                    {

                    }
                }
                Row["sGroupVisibility"] = lsstravis;


                writeToLogFile("inside row " + Row["stype"].ToString(), ClueLogLevel._2_INFO);
                Row["width"] = 100;
                // The stored answer comes first and the default is used when it is empty. For
                // example, a null sMyValue with sDefaultValue "Yes" gives "Yes".
                Row["sValue"] = Row["sMyValue"].ToString();
                if (Row["sMyValue"].ToString() == "")
                {
                    Row["sValue"] = Row["sDefaultValue"].ToString();
                }

                // Built-in field types take their value from the order data read above, replacing
                // any stored or default value. DataRow lookup by column name falls back to a
                // case-insensitive match, so "svalue" and "sValue" refer to the same column. All
                // other types keep the stored or default value.
                switch (Row["stype"].ToString())
                {
                    case "product":
                        {
                            Row["svalue"] = lsProduct;
                            try
                            {
                                // Replaces the database description with translated tooltip text
                                // from menu.xml. If TranslateItem throws, the description read
                                // from the database stays.
                                Row["sFieldDescription"] = clsString.TranslateItem("tooltipproduct", "fastwrapper", lsLanguage, ref lotransl);
                            }
                            catch
                            {
                            }
                            break;
                        }

                    case "manufact":
                        {
                            Row["svalue"] = lsManuf;
                            try
                            {
                                Row["sFieldDescription"] = clsString.TranslateItem("tooltipmanufacturer", "fastwrapper", lsLanguage, ref lotransl);
                            }
                            catch
                            {
                            }
                            break;
                        }

                    case "language":
                        {
                            Row["svalue"] = lsLanguages;
                            try
                            {
                                Row["sFieldDescription"] = clsString.TranslateItem("tooltiplanguages", "fastwrapper", lsLanguage, ref lotransl);
                            }
                            catch
                            {
                            }
                            break;
                        }

                    case "version":
                        {
                            Row["svalue"] = lsVersion;
                            try
                            {
                                Row["sFieldDescription"] = clsString.TranslateItem("tooltipreleasename", "fastwrapper", lsLanguage, ref lotransl);
                            }
                            catch
                            {
                            }
                            break;
                        }

                    case "architec":
                        {
                            Row["svalue"] = lsArchitecture;
                            try
                            {
                                Row["sFieldDescription"] = clsString.TranslateItem("tooltiparchitecture", "fastwrapper", lsLanguage, ref lotransl);
                            }
                            catch
                            {
                            }
                            break;
                        }
                    case "owner":
                        {
                            Row["svalue"] = lsOwnerEmail;
                            break;
                        }

                    case "ownerpho":
                        {
                            Row["svalue"] = lsOwnerPhone;
                            break;
                        }

                    case "assignee":
                        {
                            Row["sValue"] = lsAssignee;
                            break;
                        }

                    case "status":
                        {
                            Row["sValue"] = lsOrderStatus;
                            break;
                        }

                    case "lead":
                        {
                            Row["sValue"] = lsLead;
                            break;
                        }

                    case "packagetyp":
                        {
                            Row["sValue"] = lsPackageType;
                            break;
                        }

                    case "ordertype":
                        {
                            Row["sValue"] = lsOrderType;
                            break;
                        }

                    case "charged":
                        {
                            // Computed from the value read into lsTargetDate, with an empty table
                            // passed as the second argument.
                            Row["sValue"] = clsString.GetOrderChargedString(lsTargetDate, new DataTable(), lsLanguage, ref lotransl);
                            break;
                        }

	                case "internid":
	                {
		                Row["svalue"] = lsInternalId;
		                break;
	                }

	                case "targetda":
	                {
		                Row["sValue"] = lsTargetDateID;
		                break;
	                }

	                case "software":
	                {
		                Row["sValue"] = lsDeployGuid;
		                break;
	                }

                    case "internal":
                        {
                            Row["sValue"] = lsBoss;
                            break;
                        }

                    case "orderdur":
                        {
                            Row["sValue"] = lsETA;
                            break;
                        }
                }

                // Starts from the field's own visibility, which a template relation row for the
                // field then replaces. When no relation row exists, indexing [0] throws, the
                // message is logged and the field's own value is kept.
                Row["iRealVisibility"] = Row["iVisibility"];
                try
                {

                    Row["iRealVisibility"] = dtTemplateRelation.Select("customfield_id='" + Row["customfield_id"].ToString() + "'")[0]["iVisibility"];
                }
                catch (Exception exx)
                {
                    writeToLogFile("iRealVisibility: " + exx.Message.ToString(), ClueLogLevel._2_INFO);
                }

                string lsConditionId = "";
                try
                {
                    // Wrapped so that a result without a condition_id column counts as having no
                    // condition.
                    lsConditionId = Row["condition_id"].ToString();
                }
                catch
                {
                }

                if (lsConditionId != "")
                {
                    // Loads the condition's definition and evaluates it against the field, content
                    // and test-result tables. The result is stored as text in sCondition.
                    DataTable dtCondition = settingsConditionsGetData(lsConditionId, lsClientId, loDBConnect.ConnectionString, lsApplicationPath, lsMapPath);                    
                    string lsCondition = getConditionResult(dtCondition, dtfield, dtcontent, dtTestResult).ToString();
                    Row["sCondition"] = lsCondition;
                }
            }
            // Restores the default isolation level before disconnecting. The returned DataTable
            // holds its rows in memory, so it stays usable after the connection is closed.
            loDBConnect.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDBConnect.Connected = false;
            loDBConnect = null;
            return returntable;
        }
    }
}
