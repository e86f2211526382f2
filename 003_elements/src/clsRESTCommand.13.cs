/*
 * Applies one field change to a stored order. OrderSetDetail first looks up the order's client in
 * obk_SyncOrders and the field's sType in cus_CustomField. It then routes the change by the
 * lowercased field id to one of these targets: an obk_SyncOrders column, OrderSetStatus, a text
 * file under the map path, or an insert-or-update of obk_CustomFieldContent. Every value placed in
 * a SQL literal goes through EscapeSqlLiteral first. Several branches record the change through
 * SysLog under SysLogCategory.orders, and writeToLogFile traces the steps to a temp log.
 */
using System;
using System.Data;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Web;
using WelraNex;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace elements
{
    public partial class clsRESTCommand
    {

        /// <summary>
        /// Categories passed to SysLog; this file only uses orders. As a plain enum, member order
        /// sets the underlying values, authentication = 0 through patching = 13.
        /// </summary>
        public enum SysLogCategory
        {
            authentication,
            backup,
            client,
            defender,
            deployment,
            deviceaction,
            kanban,
            library,
            orders,
            other,
            profile,
            softwarelist,
            solution,
            patching
        }    

        /// <summary>
        /// Doubles each single quote so the text can sit inside a '...' SQL literal, e.g. it's
        /// becomes it''s. Null comes back as null, and string concatenation then turns it into an
        /// empty literal ''.
        /// </summary>
        private static string EscapeSqlLiteral(string lsText)
        {
            return lsText == null ? null : lsText.Replace("'", "''");
        }

        /// <summary>
        /// Callers pass the database by ref and get lsOrderId back unchanged, whether or not a
        /// write happened. Nothing is written unless the order exists with a client_id and both ids
        /// are non-empty.
        /// </summary>
        public static string OrderSetDetail(ref clsDB lcDB, string lsOrderId, string lsCustomFieldId, string lsValue, string lsUserId, string lsIPAddress, string lsApplicationPath, string lsMapPath)
        {
            string lsClientId = "";
            // If several rows match, the last one's client_id wins. If no row matches, lsClientId
            // stays "" and the guard below skips every write.
            foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM obk_SyncOrders where order_id='" + EscapeSqlLiteral(lsOrderId) + "'").Rows)
            {
                lsClientId = dr["client_id"].ToString();
            }

            string lsFieldType = "";
            // Looked up with the id as given, not lowercased. An unknown id leaves lsFieldType "",
            // which later falls through to the generic custom-field insert-or-update.
            foreach (DataRow dr in lcDB.GetDataTable("select * from cus_CustomField where customfield_id='" + EscapeSqlLiteral(lsCustomFieldId) + "'").Rows)
            {
                lsFieldType = dr["sType"].ToString();
            }

            writeToLogFile("ordersetdetail orderid " + lsOrderId);
            writeToLogFile("ordersetdetail customfieldid " + lsCustomFieldId);

            // An empty lsClientId also means the order row was not found.
            if (lsClientId != "" && lsOrderId != "" && lsCustomFieldId != "")
            {
                // Lowercasing makes the keywords and fixed ids match regardless of case, e.g.
                // "AppOwner" or an upper-case id.
                string lsTmp1 = lsCustomFieldId.ToLower();

                // Writes the sAppOwnerName column directly on the order row.
                if (lsTmp1 == "appowner")
                {
                    lcDB.ExecuteCommand("UPDATE [obk_SyncOrders] set [sAppOwnerName]='" + EscapeSqlLiteral(lsValue) + "' where order_id='" + EscapeSqlLiteral(lsOrderId) + "'");
                }
                else if (lsTmp1 == "manufacturer" || lsTmp1 == "11111111-0000-0000-0000-000000000001")
                {
                    // Either the keyword "manufacturer" or the fixed id selects the sManufacturer
                    // column.
                    lcDB.ExecuteCommand("UPDATE [obk_SyncOrders] set [sManufacturer]='" + EscapeSqlLiteral(lsValue) + "' where order_id='" + EscapeSqlLiteral(lsOrderId) + "'");
                    // Logs the raw field id and value, not the lowercased form.
                    clsRESTCommand.SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.orders, "modify order", "", "Modifying Order " + lsOrderId + " " + lsCustomFieldId + "=" + lsValue, lsMapPath);
                }
                else if (lsTmp1 == "11111111-0000-0000-0000-000000000002")
                {
                    //productname
                    lcDB.ExecuteCommand("UPDATE [obk_SyncOrders] set [sProductName]='" + EscapeSqlLiteral(lsValue) + "' where order_id='" + EscapeSqlLiteral(lsOrderId) + "'");
                    clsRESTCommand.SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.orders, "modify order", "", "Modifying Order " + lsOrderId + " " + lsCustomFieldId + "=" + lsValue, lsMapPath);
                }
                else if (lsTmp1 == "11111111-0000-0000-0000-000000000003")
                {
                    //version
                    lcDB.ExecuteCommand("UPDATE [obk_SyncOrders] set [sVersion]='" + EscapeSqlLiteral(lsValue) + "' where order_id='" + EscapeSqlLiteral(lsOrderId) + "'");
                    clsRESTCommand.SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.orders, "modify order", "", "Modifying Order " + lsOrderId + " " + lsCustomFieldId + "=" + lsValue, lsMapPath);
                }
                else if (lsTmp1 == "11111111-0000-0000-0000-000000000004")
                {
                    //status
                    string lsOrderStatus = lsValue;

                    // Any failure in the lookup is swallowed, leaving lsOrderStatus as the
                    // caller's raw value.
                    try
                    {
                        // Loads the client's status table so that a status given by its
                        // shelper_status text can be turned into an orderstatus_id.
                        DataTable lcStatusTable = clsWebElements.documentationGetDataStatus(lsClientId, false, "english", lcDB.ConnectionString, "");
                        // Rows are visited by ascending iRealOrder, and every match overwrites
                        // lsOrderStatus, so the highest iRealOrder match wins. With no match, the
                        // raw value is passed on.
                        foreach (DataRow dr in lcStatusTable.Select("", "iRealOrder ASC"))
                        {
                            if (lsValue == dr["shelper_status"].ToString())
                            {
                                lsOrderStatus = dr["orderstatus_id"].ToString();
                            }
                        }
                    }
                    catch
                    {
                    }

                    // Status changes are delegated entirely to OrderSetStatus rather than written
                    // here.
                    clsRESTCommand.OrderSetStatus(ref lcDB, lsClientId, lsOrderStatus, lsOrderId, lsUserId, lsIPAddress, lsApplicationPath, lsMapPath);
                }
                else if (lsTmp1 == "11111111-0000-0000-0000-000000000030")
                {
                    //appowner
                    lcDB.ExecuteCommand("UPDATE [obk_SyncOrders] set [sAppOwnerMail]='" + EscapeSqlLiteral(lsValue) + "' where order_id='" + EscapeSqlLiteral(lsOrderId) + "'");
                    clsRESTCommand.SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.orders, "modify order", "", "Modifying Order " + lsOrderId + " " + lsCustomFieldId + "=" + lsValue, lsMapPath);
                }
                else
                {
                    // Fields not matched by id are handled by their sType.
                    writeToLogFile("ordersetdetail type " + lsFieldType);
                    //multiline uitzondering
                    if (lsFieldType == "multilinex" || lsFieldType == "descrde" || lsFieldType == "descren" || lsFieldType == "descrfr" || lsFieldType == "descrit" || lsFieldType == "descres")
                    {
                        // Builds a path such as
                        // <mapPath>\FentatiaData\clients\<clientId>\customfield\<orderId>-<fieldId>.txt,
                        // one file per order and field. Descriptions and multiline values are kept
                        // there instead of in the database.
                        string lsTmpFile = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\customfield\\" + lsOrderId + "-" + lsCustomFieldId + ".txt";
                        //verwijder de oude
                        try
                        {
                            // The old file is removed first. Errors, such as a missing directory
                            // or file, are ignored.
                            File.Delete(lsTmpFile);
                        }
                        catch
                        {
                        }

                        //maak de nieuwe aan
                        try
                        {
                            // Writes the trimmed value. Any exception is swallowed, so a failed
                            // write leaves no file and no error for the caller.
                            StreamWriter lcFile1 = File.CreateText(lsTmpFile);
                            string lsTmp2 = lsValue.Trim();
                            lcFile1.Write(lsTmp2);
                            lcFile1.Close();
                        }
                        catch
                        {
                        }
                    }
                    else if (lsFieldType == "internal")
                    {
                        //internal uitzondering
                        string lsTableId2 = "";
                        // Internal values are stored under a fixed customfield_id rather than the
                        // id passed in, so all internal fields of one order share a single row.
                        foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM obk_CustomFieldContent where order_id='" + EscapeSqlLiteral(lsOrderId) + "' and [customfield_id]='88888888-0000-0000-0000-000000009510'").Rows)
                        {
                            lsTableId2 = dr["table_id"].ToString();
                        }
                        // An existing row is updated in place; otherwise a new row with a fresh
                        // Guid table_id is inserted.
                        if (lsTableId2 != "")
                        {
                            //update
                            writeToLogFile("UPDATE [obk_CustomFieldContent] set [sValue]='" + EscapeSqlLiteral(lsValue) + "' where table_id='" + EscapeSqlLiteral(lsTableId2) + "'");
                            lcDB.ExecuteCommand("UPDATE [obk_CustomFieldContent] set [sValue]='" + EscapeSqlLiteral(lsValue) + "' where table_id='" + EscapeSqlLiteral(lsTableId2) + "'");
                        }
                        else
                        {
                            //insert
                            writeToLogFile("INSERT INTO [obk_CustomFieldContent] ([table_id], [order_id], [customfield_id], [sValue]) VALUES ('" + Guid.NewGuid().ToString() + "', '" + EscapeSqlLiteral(lsOrderId) + "', '88888888-0000-0000-0000-000000009510', '" + EscapeSqlLiteral(lsValue) + "')");
                            lcDB.ExecuteCommand("INSERT INTO [obk_CustomFieldContent] ([table_id], [order_id], [customfield_id], [sValue]) VALUES ('" + Guid.NewGuid().ToString() + "', '" + EscapeSqlLiteral(lsOrderId) + "', '88888888-0000-0000-0000-000000009510', '" + EscapeSqlLiteral(lsValue) + "')");
                        }
                    }
                    else
                    {
                        //customfields
                        //als bestaat, dan is het een update of is het een insert
                        string lsTableId = "";
                        // Finds the existing content row for this order and field. If several
                        // exist, the last table_id read is the one updated.
                        foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM obk_CustomFieldContent where order_id='" + EscapeSqlLiteral(lsOrderId) + "' and [customfield_id]='" + EscapeSqlLiteral(lsCustomFieldId) + "'").Rows)
                        {
                            lsTableId = dr["table_id"].ToString();
                        }
                        if (lsTableId != "")
                        {
                            //update
                            writeToLogFile("UPDATE [obk_CustomFieldContent] set [sValue]='" + EscapeSqlLiteral(lsValue) + "' where table_id='" + EscapeSqlLiteral(lsTableId) + "'");
                            lcDB.ExecuteCommand("UPDATE [obk_CustomFieldContent] set [sValue]='" + EscapeSqlLiteral(lsValue) + "' where table_id='" + EscapeSqlLiteral(lsTableId) + "'");
                        }
                        else
                        {
                            //insert
                            writeToLogFile("INSERT INTO [obk_CustomFieldContent] ([table_id], [order_id], [customfield_id], [sValue]) VALUES ('" + Guid.NewGuid().ToString() + "', '" + EscapeSqlLiteral(lsOrderId) + "', '" + EscapeSqlLiteral(lsCustomFieldId) + "', '" + EscapeSqlLiteral(lsValue) + "')");
                            lcDB.ExecuteCommand("INSERT INTO [obk_CustomFieldContent] ([table_id], [order_id], [customfield_id], [sValue]) VALUES ('" + Guid.NewGuid().ToString() + "', '" + EscapeSqlLiteral(lsOrderId) + "', '" + EscapeSqlLiteral(lsCustomFieldId) + "', '" + EscapeSqlLiteral(lsValue) + "')");
                        }
                        // Logged after either the update or the insert.
                        clsRESTCommand.SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.orders, "modify order", "", "Modifying Order " + lsOrderId + " " + lsCustomFieldId + "=" + lsValue, lsMapPath);
                    }
                }
            }

            // The id is returned as passed, whatever branch ran.
            return lsOrderId;
        }

        /// <summary>
        /// Appends an info-level line to %temp%\restcommand.log through ClueLog, passing notrim
        /// straight through.
        /// </summary>
        public static void writeToLogFile(string logMessage, bool notrim=false)
        {
            ClueLog.log(logMessage, ClueLogLevel._2_INFO, "%temp%\\restcommand.log",subname:"",notrim:notrim);
        }
    }
}
