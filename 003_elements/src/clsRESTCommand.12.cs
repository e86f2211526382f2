/*
 * Changes an order's status, carries out the side effects tied to that change, and finally writes
 * the new status id to the order row. OrderSetStatus gathers several things first: client
 * settings, translation tables from menu XML files, the order row with its deploy id, and the
 * order's integration and UAT tickets. Some incoming status ids are remapped to one fixed id and
 * cause tickets to be created or moved to fixed columns. It then writes status-change log rows and
 * may send a general mail and an order confirmation mail. Last, it walks matching workflow events
 * to send mails at once or schedule them as message tasks. ResolveMailReceipients expands
 * placeholders in a recipient list from the order's owner, assignee and custom field values.
 */
using System;
using System.Data;

using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;

namespace elements
{
public partial class clsRESTCommand
{

    /// <summary>
    /// The status id may be empty, which selects a fixed default below, and so may the user id. The
    /// client id may also be empty; it is then read from the order. The order row is read before
    /// the final UPDATE, so steps that read orderstatus_id from it see the previous status. Before
    /// returning, the method sets Connected to false on the caller's database object.
    /// </summary>
    public static void OrderSetStatus(ref clsDB lcDB, string lsClientId, string lsStatusId, string lsOrderId, string lsUserId, string lsIPAddress, string lsApplicationPath, string lsMapPath)
    {
        // Doubling single quotes lets these values sit inside the quoted literals of the SQL
        // strings built by concatenation below; null values are left null.
        if (lsClientId != null) { lsClientId = lsClientId.Replace("'", "''"); }
        if (lsStatusId != null) { lsStatusId = lsStatusId.Replace("'", "''"); }
        if (lsOrderId != null) { lsOrderId = lsOrderId.Replace("'", "''"); }
        // Only an empty string triggers the lookup; a null client id stays null. If several order
        // rows match, the last one's client id wins, and if none match it stays empty.
        if (lsClientId == "")
        {
            foreach (System.Data.DataRow loRow in lcDB.GetDataTable("select * from obk_SyncOrders where order_id='" + lsOrderId + "'").Rows)
            {
                // Values read back from the database are escaped the same way, because the client
                // id goes into later SQL strings.
                lsClientId = loRow["client_id"].ToString().Replace("'", "''");
            }

        }
        clsRESTCommand.writeToLogFile("changeorderstatus [" + lsStatusId + "]");
        clsRESTCommand.writeToLogFile("OrderSetStatus clientid [" + lsClientId + "]");
        clsRESTCommand.writeToLogFile("OrderSetStatus orderid [" + lsOrderId + "]");
        // An empty user id is replaced by the all-zero GUID so the log rows and ticket calls below
        // always get a value.
        if (lsUserId == "") { lsUserId = "00000000-0000-0000-0000-000000000000"; }
        // An empty status id falls back to this fixed id, and every later comparison and the final
        // UPDATE use it.
        if (lsStatusId == "") { lsStatusId = "C285EF2A-8872-4DC2-A906-A10CE2863E7A"; }
        DataTable tblGlobalTranslation = new DataTable();
        DataTable tblClientTranslation = new DataTable();
        // The global translation table is the second table (index 1) of the DataSet read from
        // content\menu.xml. A read error or a missing second table is swallowed and leaves the
        // empty table in place.
        if (File.Exists(lsMapPath + "\\content\\menu.xml"))
        {
            try
            {
                DataSet tmpDS = new DataSet();
                tmpDS.ReadXml(lsMapPath + "\\content\\menu.xml");
                tblGlobalTranslation = tmpDS.Tables[1].Copy();
            }
            catch { }
        }

        // Same for the client's own menu.xml in its folder below the map path; with an empty
        // client id the path still ends in clients\\menu.xml.
        if (File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml"))
        {
            try
            {
                DataSet tmpDS = new DataSet();
                tmpDS.ReadXml(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml");
                tblClientTranslation = tmpDS.Tables[1].Copy();
            }
            catch { }
        }
        // Language defaults to "english"; if cus_General holds several "language" rows, the last
        // one wins.
        string lsLanguage = "english";
        System.Data.DataTable ltDTVar = lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientId + "'");

        foreach (DataRow dr in ltDTVar.Select("sname='language'"))
        {
            lsLanguage = dr["sValue"].ToString();
        }
        clsString lcString = new clsString();

        // STARTMÜLL
        // GENERALMAIL
        System.Data.DataTable tblConfigVars = lcDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + lsClientId + "'");
        // These settings come from obk_Clients_Meta rows, matched on the lower-cased sname;
        // DataRow column lookups are not case-sensitive here, so "svalue" and "sValue" reach the
        // same column.
        string lsProviderMail = "";
        string lsExcludeStatus = "";
        string lsAutomaticAOMail = "";
        string lsGeneralMail = "";
        bool lbNoStatusMail = false;
        foreach (DataRow dr in tblConfigVars.Rows)
        {
            switch (dr["sname"].ToString().ToLower())
            {
                case "provider": lsProviderMail = dr["svalue"].ToString(); break;
                case "excludestatus": lsExcludeStatus = dr["svalue"].ToString(); break;
                case "smtpautomaticao": lsAutomaticAOMail = dr["sValue"].ToString(); break;
                case "smtpgeneralemail": lsGeneralMail = dr["sValue"].ToString(); break;
                case "nostatusmails":
                    // Only the text "true", in any case, sets the flag; it is written to the log
                    // further down.
                    if (dr["svalue"].ToString().ToLower() == "true") { lbNoStatusMail = true; }
                    break;
            }
        }

        // The client title is the sName of the first cus_Clients row, or empty; it heads the
        // general mail and feeds template variables.
        string lsClientTitel = "";
        DataTable ltDTClients = lcDB.GetDataTable("SELECT * FROM [cus_Clients] WHERE [client_id]='" + lsClientId + "'");
        if (ltDTClients.Rows.Count > 0)
        {
            lsClientTitel = ltDTClients.Rows[0]["sName"].ToString();
        }
        ltDTClients.Dispose();
        // Becomes true if any value of this custom field on the order equals "customer" exactly
        // (case-sensitive). When true, workflow event mails are neither sent nor scheduled, but
        // pending message tasks are still deleted.
        bool lbForCustomerToo = false;
        System.Data.DataTable ltDTOrderOptions = lcDB.GetDataTable("select * from obk_CustomFieldContent where order_id='" + lsOrderId + "' and  customfield_id='88888888-0000-0000-0000-000000009510'");
        foreach (DataRow dr in ltDTOrderOptions.Rows)
        {
            if (dr["svalue"].ToString() == "customer")
            {
                lbForCustomerToo = true;
            }
        }
        // The status table for this client and language supplies the orderstatus_id, iOrder,
        // sTitle and shelper_status columns used below.
        System.Data.DataTable tblStatusResult = clsWebElements.documentationGetDataStatus(lsClientId, false, lsLanguage, lcDB.ConnectionString, lsMapPath);
        // Read before the status is changed, so orderstatus_id here still holds the order's
        // previous status when the log text is built.
        System.Data.DataTable ltDTOrder = lcDB.GetDataTable("SELECT * FROM [obk_SyncOrders] WHERE [order_id]='" + lsOrderId + "'");
        string lsDeliveriesServer = "";
        // The last "deliveriesserver" row wins; the value is handed to the template variable
        // replacement of event mails.
        foreach (DataRow dr in lcDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + lsClientId + "'").Select("sname='deliveriesserver'"))
        {
            lsDeliveriesServer = dr["sValue"].ToString();
        }

        // get the deploy_id from the order
        string lsDeployID = "";
        // An order with no row leaves the deploy id empty, which skips ticket creation in the
        // remapping blocks below.
        foreach (DataRow dr in ltDTOrder.Rows)
        {
            lsDeployID = dr["deploy_id"].ToString();
        }
        // The escaped copy goes into SQL text; the raw deploy id is passed to TicketAddOrModify.
        string lsDeployIDSql = lsDeployID.Replace("'", "''");

        int lnUATStatus = 0;
        string lsUATTicket = "";


        foreach (System.Data.DataRow loRow in lcDB.GetDataTable("select * from tic_ticket where TargetValue='" + lsDeployIDSql + "' and CategoryType='sat'").Rows)
        {
            loRow["id"].ToString();
            try
            {
                System.Convert.ToInt32(loRow["status"]);
            }
            catch { }

        }

        // get the uat and integration ticket
        foreach (System.Data.DataRow loRow in lcDB.GetDataTable("select * from tic_ticket where TargetValue='" + lsDeployIDSql + "' and CategoryType='uat'").Rows)
        {
            lsUATTicket = loRow["id"].ToString();
            try
            {
                // A status that Convert.ToInt32 rejects leaves lnUATStatus at its previous value,
                // starting from 0; with several UAT tickets the last row wins.
                lnUATStatus = System.Convert.ToInt32(loRow["status"]);
            }
            catch { }

        }

        // The integration ticket is found the same way: the last matching row's id, with the
        // status left at 0 if none is found or it cannot be converted.
        string lsIntegrationTicket = "";
        int lnIntegrationStatus = 0;
        foreach (System.Data.DataRow loRow in lcDB.GetDataTable("select * from tic_ticket where TargetValue='" + lsDeployIDSql + "' and CategoryType='integration'").Rows)
        {
            lsIntegrationTicket = loRow["id"].ToString();
            try
            {
                lnIntegrationStatus = System.Convert.ToInt32(loRow["status"]);
            }
            catch { }

        }

        // lsStatus receives the iOrder of the new status, not its id. It becomes the number in the
        // "orderstatusN" keys used for log text and translations; for example, iOrder 30 gives
        // "orderstatus30".
        string lsStatus = "";

        try
        {
            // If no status row matches, or TranslateItem throws, lsStatus stays empty. The
            // remapping blocks below can then overwrite it with "60".
            foreach (System.Data.DataRow loRow in tblStatusResult.Select("orderstatus_id='" + lsStatusId + "'"))
            {
                string lsTemp = loRow["sTitle"].ToString();
                try
                {
                    clsString.TranslateItem("orderstatus" + loRow["iOrder"].ToString(), "global", lsLanguage, ref tblGlobalTranslation);
                    lsStatus = loRow["iOrder"].ToString();
                }
                catch { }
            }
        }
        catch { }
        // END MÜLL;


        clsRESTCommand.writeToLogFile("statusid is " + lsStatusId);

        // check if we have to move something kanban
        if (lsStatusId.ToLower() == "a3b79d50-0aa5-4c23-8f8d-b879d569c8a7")
        {
            // This check runs before the remapping blocks below. For the id compared above
            // (case-insensitively), each existing ticket not already in column 10 is moved there;
            // an empty ticket id means no ticket was found and nothing moves.
            if (lsIntegrationTicket != "" && lnIntegrationStatus != 10)
            {
                clsRESTCommand.TicketMove(ref lcDB, lsClientId, lsUserId, lsIntegrationTicket, lnIntegrationStatus, 10, lsLanguage, lsIPAddress, lsApplicationPath, lsMapPath);
            }
            if (lsUATTicket != "" && lnUATStatus != 10)
            {
                clsRESTCommand.TicketMove(ref lcDB, lsClientId, lsUserId, lsUATTicket, lnUATStatus, 10, lsLanguage, lsIPAddress, lsApplicationPath, lsMapPath);
            }
        }
        // Each of the three ids checked here is replaced by the same fixed status id, with
        // lsStatus forced to "60", so the order is stored and logged under that status. Because
        // the replacement comes after the column 10 check above, that move does not run for them.
        if (lsStatusId == "00000000-0000-0000-0000-000000000066")
        {
            lsStatus = "60";
            lsStatusId = "A3B79D50-0AA5-4C23-8F8D-B879D569C8A7";
            // Without a deploy id, only the status is remapped and no ticket is created or moved.
            if (lsDeployID != "")
            {
                // Missing tickets are created through TicketAddOrModify with 10 as the last
                // numeric argument, and the returned id is kept. The status variable stays at 0
                // for such a new ticket.
                if (lsIntegrationTicket == "")
                {
                    lsIntegrationTicket = clsRESTCommand.TicketAddOrModify(ref lcDB, lsClientId, "", lsUserId, lsIPAddress, "integration", "library", lsDeployID, "", "", "", "", "", "", "", "", "", "", "", 0, 10, lsMapPath);
                }
                if (lsUATTicket == "")
                {
                    lsUATTicket = clsRESTCommand.TicketAddOrModify(ref lcDB, lsClientId, "", lsUserId, lsIPAddress, "uat", "library", lsDeployID, "", "", "", "", "", "", "", "", "", "", "", 0, 10, lsMapPath);
                }

                // This branch moves the integration ticket to column 40 and the UAT ticket to
                // column 20, each only if it is not already there; the from-column passed is the
                // status read earlier.
                if (lsIntegrationTicket != "" && lnIntegrationStatus != 40)
                {
                    clsRESTCommand.TicketMove(ref lcDB, lsClientId, lsUserId, lsIntegrationTicket, lnIntegrationStatus, 40, lsLanguage, lsIPAddress, lsApplicationPath, lsMapPath);
                }
                if (lsUATTicket != "" && lnUATStatus != 20)
                {
                    clsRESTCommand.TicketMove(ref lcDB, lsClientId, lsUserId, lsUATTicket, lnUATStatus, 20, lsLanguage, lsIPAddress, lsApplicationPath, lsMapPath);
                }
            }
        }
        // Same remapping as above, except that the UAT ticket goes to column 40 instead of 20.
        if (lsStatusId == "00000000-0000-0000-0000-000000000068")
        {
            lsStatus = "60";
            lsStatusId = "A3B79D50-0AA5-4C23-8F8D-B879D569C8A7";
            if (lsDeployID != "")
            {
                if (lsIntegrationTicket == "")
                {
                    lsIntegrationTicket = clsRESTCommand.TicketAddOrModify(ref lcDB, lsClientId, "", lsUserId, lsIPAddress, "integration", "library", lsDeployID, "", "", "", "", "", "", "", "", "", "", "", 0, 10, lsMapPath);
                }
                if (lsUATTicket == "")
                {
                    lsUATTicket = clsRESTCommand.TicketAddOrModify(ref lcDB, lsClientId, "", lsUserId, lsIPAddress, "uat", "library", lsDeployID, "", "", "", "", "", "", "", "", "", "", "", 0, 10, lsMapPath);
                }

                if (lsIntegrationTicket != "" && lnIntegrationStatus != 40)
                {
                    clsRESTCommand.TicketMove(ref lcDB, lsClientId, lsUserId, lsIntegrationTicket, lnIntegrationStatus, 40, lsLanguage, lsIPAddress, lsApplicationPath, lsMapPath);
                }
                if (lsUATTicket != "" && lnUATStatus != 40)
                {
                    clsRESTCommand.TicketMove(ref lcDB, lsClientId, lsUserId, lsUATTicket, lnUATStatus, 40, lsLanguage, lsIPAddress, lsApplicationPath, lsMapPath);
                }
            }
        }
        // Same remapping again, with the UAT ticket moved to column 120.
        if (lsStatusId == "00000000-0000-0000-0000-000000000067")
        {
            // ready for integration
            lsStatus = "60";
            lsStatusId = "A3B79D50-0AA5-4C23-8F8D-B879D569C8A7";
            if (lsDeployID != "")
            {
                if (lsIntegrationTicket == "")
                {
                    lsIntegrationTicket = clsRESTCommand.TicketAddOrModify(ref lcDB, lsClientId, "", lsUserId, lsIPAddress, "integration", "library", lsDeployID, "", "", "", "", "", "", "", "", "", "", "", 0, 10, lsMapPath);
                }
                if (lsUATTicket == "")
                {
                    lsUATTicket = clsRESTCommand.TicketAddOrModify(ref lcDB, lsClientId, "", lsUserId, lsIPAddress, "uat", "library", lsDeployID, "", "", "", "", "", "", "", "", "", "", "", 0, 10, lsMapPath);
                }

                if (lsIntegrationTicket != "" && lnIntegrationStatus != 40)
                {
                    clsRESTCommand.TicketMove(ref lcDB, lsClientId, lsUserId, lsIntegrationTicket, lnIntegrationStatus, 40, lsLanguage, lsIPAddress, lsApplicationPath, lsMapPath);
                }
                if (lsUATTicket != "" && lnUATStatus != 120)
                {
                    clsRESTCommand.TicketMove(ref lcDB, lsClientId, lsUserId, lsUATTicket, lnUATStatus, 120, lsLanguage, lsIPAddress, lsApplicationPath, lsMapPath);
                }
            }
        }
        clsRESTCommand.writeToLogFile("now ne status id is " + lsStatus);
        clsRESTCommand.writeToLogFile("nostatusmails is " + lbNoStatusMail.ToString());
        // Any failure in the logging block is swallowed, so the mail steps and the status UPDATE
        // after it still run.
        try
        {


            // log it
            string lsLog = "";
            clsRESTCommand.writeToLogFile("orderid found");
            try
            {


                // When the order has no log row yet and lsStatus differs from the string compared
                // here, a first entry is written. It is dated at the order's creation and reads
                // "statuschange:[orderstatus5]:[orderstatus5]".
                DataTable ltDataTable = lcDB.GetDataTable("SELECT TOP(1) * FROM [obk_Log] WHERE [order_id]='" + lsOrderId + "'");
                if (ltDataTable.Rows.Count == 0 && lsStatus.ToLower() != "c285ef2a-8872-4dc2-a906-a10ce2863e7a")
                {
                    DateTime ldCreated = DateTime.Now.AddMinutes(-10);
                    // If the creation date cannot be read or converted, the entry keeps the
                    // fallback of ten minutes before now.
                    try { ldCreated = System.Convert.ToDateTime(ltDTOrder.Rows[0]["dDateCreated"]); } catch { }
                    DataRow ltDataRow = ltDataTable.NewRow();
                    ltDataRow["log_id"] = Guid.NewGuid().ToString();
                    ltDataRow["order_id"] = lsOrderId;
                    ltDataRow["user_id"] = lsUserId;
                    ltDataRow["dDate"] = ldCreated;
                    lsLog = "statuschange:[orderstatus5]:[orderstatus5]";
                    ltDataRow["sText"] = lsLog;
                    lcDB.ModifyRow(ltDataRow, "obk_Log");

                }
                // The empty result of the TOP(1) query only serves as the schema for the new
                // obk_Log row.
                DataRow ltDataRowx = ltDataTable.NewRow();
                ltDataRowx["log_id"] = Guid.NewGuid().ToString();
                ltDataRowx["order_id"] = lsOrderId;
                ltDataRowx["user_id"] = lsUserId;

                ltDataRowx["dDate"] = DateTime.Now;
                // Builds "statuschange:[orderstatusOLD]:[orderstatusNEW]", where OLD is the iOrder
                // of the order's previous status. For example, old iOrder 30 with lsStatus "60"
                // gives "statuschange:[orderstatus30]:[orderstatus60]". If the order or the status
                // row is missing, the indexing throws and the rest of this block is skipped.
                lsLog = "statuschange:[orderstatus" + tblStatusResult.Select("orderstatus_id='" + ltDTOrder.Rows[0]["orderstatus_id"].ToString() + "'")[0]["iOrder"].ToString() + "]:[orderstatus" + lsStatus + "]";

                ltDataRowx["sText"] = lsLog;
                lcDB.ModifyRow(ltDataRowx, "obk_Log");

                // The raw form has already been stored in obk_Log; the translated form is what
                // SysLog receives.
                lsLog = clsString.ReplaceLogVariables(lsLog, ref tblGlobalTranslation, tblConfigVars, lsLanguage);
                
                // Tickets are created only when the client's autokanban value is exactly
                // "enabled"; the last matching row wins.
                string lsDoAutoKanban = "disabled";
                foreach (DataRow dr in ltDTVar.Select("sname='autokanban'"))
                {
                    lsDoAutoKanban = dr["sValue"].ToString();
                }

                if (lsDoAutoKanban == "enabled")
                {

                    // Creates a UAT and then an integration ticket under new GUIDs, with 0 as the
                    // last numeric argument. It uses the client and deploy id from the order row,
                    // not lsClientId.
                    TicketAddOrModify(ref lcDB, ltDTOrder.Rows[0]["client_id"].ToString(), Guid.NewGuid().ToString(), lsUserId, lsIPAddress, "uat", "library", ltDTOrder.Rows[0]["deploy_id"].ToString(), "", "", "", "", "", "", "", "", "", "", "", 0, 0, lsMapPath);
                    TicketAddOrModify(ref lcDB, ltDTOrder.Rows[0]["client_id"].ToString(), Guid.NewGuid().ToString(), lsUserId, lsIPAddress, "integration", "library", ltDTOrder.Rows[0]["deploy_id"].ToString(), "", "", "", "", "", "", "", "", "", "", "", 0, 0, lsMapPath);

                }

                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, clsRESTCommand.SysLogCategory.orders, "statuschange", "", lsLog, lsMapPath);
            }
            catch { }
        }
        catch { }

        // Custom field definitions of the client and this order's field values; they feed
        // PrepareMailContent, condition evaluation and template variable replacement.
        System.Data.DataTable ltDTCustomFields = lcDB.GetDataTable("select * from cus_CustomField where client_id='" + lsClientId + "'");
        System.Data.DataTable ltDTCF = lcDB.GetDataTable("SELECT * FROM [obk_CustomFieldContent] WHERE [order_id]='" + lsOrderId + "'");
        clsRESTCommand.writeToLogFile("send general email");
        // The general mail goes out only when smtpgeneralemail is set. It is sent for every status
        // change, independent of the workflow events below.
        if (lsGeneralMail != "")
        {

            string lsMailContent = "";
            // Each release row joined to the deploy id rebuilds lsMailContent as "manufacturer
            // product version release: <category> <movedto> <status helper text>". With several
            // rows only the last survives; with none the content stays empty.
            foreach (DataRow dr in lcDB.GetDataTable("select * from pe_Software join pe_Package on pe_Package.Softwareid=pe_Software.softwareid join pe_Release on pe_Release.packageid=pe_package.packageid join pe_Deployxml on pe_Deployxml.releaseid=pe_Release.releaseid join pe_Manufacturer on pe_manufacturer.manufacturerid=pe_software.manufacturerid where pe_deployxml.deployid='" + lsDeployIDSql + "'").Rows)
            {
                try
                {
                    lsMailContent = tblStatusResult.Select("orderstatus_id='" + lsStatusId + "'")[0]["shelper_status"].ToString();

                }
                catch { }
                lsMailContent = dr["ManufacturerTitle"].ToString() +
                    " " + dr["Product"].ToString() +
                    " " + dr["Version"].ToString() +
                    " " + dr["releasename"].ToString() +
                    ": " + clsString.TranslateItem("category", "global", lsLanguage, ref tblGlobalTranslation) + " " +
                    clsString.TranslateItem("movedto", "global", lsLanguage, ref tblGlobalTranslation) + " " +
                    lsMailContent;
            }
            // The client title, an HTML line break and the content line form the mail body.
            string lsMailContentx = lsClientTitel + "<br />&nbsp;<br />" + lsMailContent;
            string lsMailTemplate = "";
            // A client-specific mail_template.html, when present, replaces the global one. With
            // neither present, the template content stays empty.
            if (File.Exists(lsMapPath + "\\content\\mail_template.html")) { lsMailTemplate = lsMapPath + "\\content\\mail_template.html"; }
            if (File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\mail_template.html")) { lsMailTemplate = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\mail_template.html"; }
            string lsTemplateContent = "";
            if (lsMailTemplate != "")
            {
                try
                {
                    // The template's %CONTENT% placeholder receives the body; a read error leaves
                    // the template content empty.
                    lsTemplateContent = System.IO.File.ReadAllText(lsMailTemplate).Replace("%CONTENT%", lsMailContentx);
                }
                catch { }
            }
            // The content line goes in the same position where the workflow branch below passes
            // its subject.
            SendMail(lsClientId, lsUserId, lsIPAddress, lsMailContent, lsMailContentx, lsTemplateContent, lsGeneralMail, "", true, "", "", lcDB.ConnectionString, lsMapPath);
        }

        // Besides the per-status loop below, the number of workflow events decides the
        // confirmation mail: it is sent only when the client has no workflow events at all.
        System.Data.DataTable tblMailEvents = clsWebElements.settingsGetDataWorkflowEvent(lsClientId, lcDB.ConnectionString, lsLanguage, "", lsMapPath);
        clsRESTCommand.writeToLogFile("send order confirmation mail");
        // SEND ORDER CONFIRMATION MAIL
        if (lsStatusId.ToUpper() == "2732FFF8-7BF0-4E2F-879D-1BF3901B2099" && tblMailEvents.Rows.Count == 0)
        {

            // The content line is built exactly as for the general mail and then passed by ref to
            // PrepareMailContent.
            string lsMailContent = "";
            foreach (DataRow dr in lcDB.GetDataTable("select * from pe_Software join pe_Package on pe_Package.Softwareid=pe_Software.softwareid join pe_Release on pe_Release.packageid=pe_package.packageid join pe_Deployxml on pe_Deployxml.releaseid=pe_Release.releaseid join pe_Manufacturer on pe_manufacturer.manufacturerid=pe_software.manufacturerid where pe_deployxml.deployid='" + lsDeployIDSql + "'").Rows)
            {
                try
                {
                    lsMailContent = tblStatusResult.Select("orderstatus_id='" + lsStatusId + "'")[0]["shelper_status"].ToString();

                }
                catch { }
                lsMailContent = dr["ManufacturerTitle"].ToString() +
                    " " + dr["Product"].ToString() +
                    " " + dr["Version"].ToString() +
                    " " + dr["releasename"].ToString() +
                    ": " + clsString.TranslateItem("category", "global", lsLanguage, ref tblGlobalTranslation) + " " +
                    clsString.TranslateItem("movedto", "global", lsLanguage, ref tblGlobalTranslation) + " " +
                    lsMailContent;
            }


            // SEND CONTENT MAIL
            string lsBody = "";
            string lsSubject = "";
            string lsFiles = "";
            string lsMailTo = "";
            string lsMailCc = "";
            string lsMailBcc = "";

            // The "orderconfirmation" template fills the subject, files, content, body and
            // recipient fields through the ref parameters.
            PrepareMailContent(lsClientId, "orderconfirmation", lsOrderId, lcDB.ConnectionString, ref lsSubject, ref lsFiles, ref lsMailContent, ref lsBody, ref lsMailTo, ref lsMailCc, ref lsMailBcc, ltDTCustomFields, ltDTCF, lsLanguage, lsApplicationPath, lsMapPath);

            string lsMailTemplatex = "";
            if (File.Exists(lsMapPath + "\\content\\mail_template.html")) { lsMailTemplatex = lsMapPath + "\\content\\mail_template.html"; }
            if (File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\mail_template.html")) { lsMailTemplatex = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\mail_template.html"; }
            string lsTemplateContentx = "";
            if (lsMailTemplatex != "")
            {
                try
                {
                    // Unlike the general mail, the template is wrapped around the prepared body
                    // rather than the client title block.
                    lsTemplateContentx = System.IO.File.ReadAllText(lsMailTemplatex).Replace("%CONTENT%", lsBody);
                }
                catch { }
            }
            SendMail(lsClientId, lsUserId, lsIPAddress, lsMailContent, lsBody, lsTemplateContentx, lsGeneralMail, "", true, "", "", lcDB.ConnectionString, lsMapPath);


        }

        clsRESTCommand.writeToLogFile("now check workflow event");
        // The events matched are those for the status id as it stands after remapping, so remapped
        // ids trigger events set on the fixed id.
        foreach (DataRow dr in tblMailEvents.Select("event='" + lsStatusId + "'"))
        {
            clsRESTCommand.writeToLogFile("inside maileventrow");
            // Before anything new is sent, scheduled message tasks whose arguments contain
            // "|orderid|" for this client are deleted. This matches the "template|orderid|target"
            // format built below, so delayed mails from earlier status changes are dropped.
            foreach (DataRow dr2 in lcDB.GetDataTable("select * from pe_schedule where tasktype='message' and [taskarguments] like '%|" + lsOrderId + "|%' and clientid='" + lsClientId + "'").Rows)
            {
                TaskDelete(ref lcDB, lsClientId, dr2["id"].ToString(), lsUserId, lsIPAddress, lsMapPath);
            }
            if (!lbForCustomerToo)
            {
                clsRESTCommand.writeToLogFile("posponed is " + dr["pospone"].ToString());

                try
                {
                    clsRESTCommand.writeToLogFile("xxx conditiontable");
                    // Conditions and template variables are loaded per event inside the try; a
                    // failure is logged and skips only this event.
                    System.Data.DataTable tblCondition = clsWebElements.settingsConditionsGetData("", lsClientId, lcDB.ConnectionString, "", lsMapPath);
                    clsRESTCommand.writeToLogFile("xxx templatevars");
                    System.Data.DataTable tblTemplateVar = clsWebElements.mailtemplateGetVars(lsClientId, lcDB.ConnectionString, "", lsApplicationPath, lsMapPath);
                    clsRESTCommand.writeToLogFile("ok");
                    string lsCondition = "";
                    try
                    {
                        lsCondition = dr["condition"].ToString();
                    }
                    catch { }
                    bool lbConditionResult = true;
                    // An event without a condition counts as true.
                    if (lsCondition != "")
                    {
                        // The matching condition rows are copied into a clone of the condition
                        // table. If that table has no columns, the result stays empty.
                        DataTable tblConditionResult = tblCondition.Clone();
                        if (tblCondition.Columns.Count > 0)
                        {
                            clsRESTCommand.writeToLogFile("looking for condititionid: [" + lsCondition + "]");
                            foreach (System.Data.DataRow loRow in tblCondition.Select("conditionid='" + lsCondition + "'"))
                            {
                                DataRow dr4 = tblConditionResult.NewRow();
                                foreach (DataColumn dc in tblConditionResult.Columns)
                                {
                                    dr4[dc.ColumnName] = loRow[dc.ColumnName];
                                }
                                tblConditionResult.Rows.Add(dr4);
                            }
                        }
                        clsRESTCommand.writeToLogFile("getting result....: [" + lsCondition + "]");
                        try
                        {
                            // If getConditionResult throws, lbConditionResult keeps true and the
                            // event proceeds.
                            lbConditionResult = clsWebElements.getConditionResult(tblConditionResult, ltDTCustomFields, ltDTCF, new System.Data.DataTable());
                        }
                        catch { }
                    }
                    if (lbConditionResult)
                    {


                        // An empty or "0" pospone sends the mail now; any other value schedules a
                        // task that many hours ahead. A value Convert.ToInt32 cannot parse throws
                        // and is logged by the outer catch.
                        if (dr["pospone"].ToString() == "" || dr["pospone"].ToString()=="0")
                        {
                            string lsTarget = "";
                            try
                            {
                                lsTarget = dr["target"].ToString();
                            }
                            catch { }
                            // The order's app owner mail is appended with ";" unless
                            // smtpautomaticao is exactly "no" or the target already contains it
                            // (case-insensitive substring check). An empty target gives
                            // ";<owner>", whose leading semicolon ResolveMailReceipients removes.
                            foreach (DataRow loRow in lcDB.GetDataTable("SELECT * FROM [obk_SyncOrders] WHERE [order_id]='" + lsOrderId + "'").Rows)
                            {
                                if (loRow["sAppOwnerMail"].ToString() != "")
                                {
                                    clsRESTCommand.writeToLogFile("now sappownermail is " + loRow["sAppOwnerMail"].ToString());
                                    if (lsAutomaticAOMail != "no")
                                    {
                                        //prüfen ob der appowner schon in der mailadressierung auftaucht
                                        if (!lsTarget.ToLower().Contains(loRow["sAppOwnerMail"].ToString().ToLower()))
                                        {
                                            lsTarget = lsTarget + ";" + loRow["sAppOwnerMail"].ToString();
                                        }

                                    }
                                    loRow["orderstatus_id"].ToString();
                                }
                            }
                            // Placeholders in the target are expanded here; the bcc list is
                            // expanded the same way but gets no app owner added.
                            lsTarget = ResolveMailReceipients(lsTarget, lsOrderId, lcDB.ConnectionString);
                            clsRESTCommand.writeToLogFile(lsTarget + " + first appownermail");
                            string lsTargetBcc = ResolveMailReceipients(dr["targetbcc"].ToString(), lsOrderId, lcDB.ConnectionString);

                            string lsMailTemplate = "";
                            if (File.Exists(lsMapPath + "\\content\\mail_template.html")) { lsMailTemplate = lsMapPath + "\\content\\mail_template.html"; }
                            if (File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\mail_template.html")) { lsMailTemplate = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\mail_template.html"; }



                            string lsTemplateid = dr["template"].ToString();
                            clsRESTCommand.writeToLogFile("must send second mail for " + lsTemplateid);
                            // Events without a template id send nothing in this branch.
                            if (lsTemplateid != "")
                            {
                                clsRESTCommand.writeToLogFile("mustx send second mail for " + lsTemplateid);
                                System.Data.DataTable tblOrder = lcDB.GetDataTable("SELECT * FROM [obk_SyncOrders] WHERE [order_id]='" + lsOrderId + "'");
                                string lsMailsubject = "";
                                string lsMailbodyOld = "";
                                string lsMailbodyOld2 = "";
                                // The subject built from the release rows is only a default; a
                                // readable _subject.txt replaces it.
                                foreach (DataRow loRow in lcDB.GetDataTable("select * from pe_Software join pe_Package on pe_Package.Softwareid=pe_Software.softwareid join pe_Release on pe_Release.packageid=pe_package.packageid join pe_Deployxml on pe_Deployxml.releaseid=pe_Release.releaseid join pe_Manufacturer on pe_manufacturer.manufacturerid=pe_software.manufacturerid where pe_deployxml.deployid='" + lsDeployIDSql + "'").Rows)
                                {
                                    lsMailsubject = loRow["ManufacturerTitle"].ToString() +
                                    " " + loRow["Product"].ToString() +
                                    " " + loRow["Version"].ToString() +
                                    " " + loRow["releasename"].ToString() +
                                    ": " + clsString.TranslateItem("category", "global", lsLanguage, ref tblGlobalTranslation) + " " +
                                    clsString.TranslateItem("movedto", "global", lsLanguage, ref tblGlobalTranslation) + " ";
                                }
                                try
                                {
                                    // Template texts live in the client folder under mailtemplate
                                    // as <id>_content.txt and <id>_subject.txt. A missing content
                                    // file throws, is logged, and no mail is sent; a missing
                                    // subject file keeps the default subject.
                                    StreamReader swMailTemplateContent = System.IO.File.OpenText(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\mailtemplate\\" + lsTemplateid + "_content.txt");
                                    lsMailbodyOld2= lsMailbodyOld = swMailTemplateContent.ReadToEnd();
                                    swMailTemplateContent.Close();
                                    try
                                    {
                                        swMailTemplateContent = System.IO.File.OpenText(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\mailtemplate\\" + lsTemplateid + "_subject.txt");
                                        lsMailsubject = swMailTemplateContent.ReadToEnd();
                                        swMailTemplateContent.Close();
                                    }
                                    catch { }

                                    // The product text is "manufacturer product version" from the
                                    // order row. tblOrder.Rows[0] throws when the order is
                                    // missing, which ends this mail in the catch.
                                    lsMailsubject = PrepareMailContentWithVars(lsMailsubject, lsMapPath, lsClientId, tblOrder.Rows[0]["sManufacturer"].ToString() + " " + tblOrder.Rows[0]["sProductName"].ToString() + " " + tblOrder.Rows[0]["sVersion"].ToString(), lsClientTitel, lsDeliveriesServer, lsOrderId, "", lsUATTicket, "", "", lsTarget, new System.Data.DataTable(), tblCondition, ltDTCustomFields, ltDTCF, tblTemplateVar);
                                    clsRESTCommand.writeToLogFile("text second is " + lsMailbodyOld2);
                                    // STATUS ERGÄNZEN
                                    string lsStatusName = "";
                                    // The status name comes from the translations, with the client
                                    // table passed as well. A client setting named "orderstatusN"
                                    // then overrides it.
                                    lsStatusName = clsString.TranslateItem("orderstatus" + lsStatus, "global", lsLanguage, ref tblGlobalTranslation, ref tblClientTranslation);
                                    foreach (DataRow drStatus in tblConfigVars.Select("[sname]='orderstatus" + lsStatus + "'"))
                                    {
                                        lsStatusName = drStatus["svalue"].ToString();
                                    }
                                    string lsResponsible = "";
                                    // The assignee is the user name of the order's responsible_id,
                                    // found by the subquery; it stays empty if none matches.
                                    foreach (DataRow drx in lcDB.GetDataTable("select *, (select top(1) aspnet_Users.UserName from aspnet_Users where UserId=responsible_id) [resp] from obk_SyncOrders where order_id='" + lsOrderId + "'").Rows)
                                    {
                                        lsResponsible = drx["resp"].ToString();
                                    }
                                    // %status% and %newstatus% both receive the new status name.
                                    // Custom field placeholders use the lower-cased field id
                                    // between percent signs. In the subject they are replaced
                                    // after PrepareMailContentWithVars; in the body, before it.
                                    lsMailsubject = lsMailsubject.Replace("%status%", lsStatusName);
                                    lsMailsubject = lsMailsubject.Replace("%newstatus%", lsStatusName);
                                    lsMailsubject = lsMailsubject.Replace("%assignee%", lsResponsible);
                                    foreach (DataRow loRow in lcDB.GetDataTable("select * from obk_CustomFieldContent where order_id='" + lsOrderId + "'").Rows)
                                    {
                                        lsMailsubject = lsMailsubject.Replace("%" + loRow["customfield_id"].ToString().ToLower() + "%", loRow["sValue"].ToString());

                                    }

                                    lsMailbodyOld = lsMailbodyOld.Replace("%status%", lsStatusName);
                                    lsMailbodyOld = lsMailbodyOld.Replace("%newstatus%", lsStatusName);
                                    lsMailbodyOld = lsMailbodyOld.Replace("%assignee%", lsResponsible);
                                    foreach (DataRow loRow in lcDB.GetDataTable("select * from obk_CustomFieldContent where order_id='" + lsOrderId + "'").Rows)
                                    {
                                        lsMailbodyOld = lsMailbodyOld.Replace("%" + loRow["customfield_id"].ToString().ToLower() + "%", loRow["sValue"].ToString());

                                    }

                                    lsMailbodyOld = PrepareMailContentWithVars(lsMailbodyOld, lsMapPath, lsClientId, tblOrder.Rows[0]["sManufacturer"].ToString() + " " + tblOrder.Rows[0]["sProductName"].ToString() + " " + tblOrder.Rows[0]["sVersion"].ToString(), lsClientTitel, lsDeliveriesServer, lsOrderId, "", lsUATTicket, "", "", lsTarget, new System.Data.DataTable(), tblCondition, ltDTCustomFields, ltDTCF, tblTemplateVar);
                                    // Line breaks in three forms become <br />: the encoded CR LF
                                    // entities, real newlines and the literal two-character text
                                    // backslash n.
                                    lsMailbodyOld = lsMailbodyOld.Replace("&#13;&#10;", "<br />");
                                    lsMailbodyOld = lsMailbodyOld.Replace("\n", "<br />");
                                    lsMailbodyOld = lsMailbodyOld.Replace("\\n", "<br />");

                                    string lsTemplateContent = "";
                                    if (lsMailTemplate != "")
                                    {
                                        try
                                        {
                                            lsTemplateContent = System.IO.File.ReadAllText(lsMailTemplate).Replace("%CONTENT%", lsMailbodyOld);
                                        }
                                        catch { }
                                    }
                                    // The mail goes to the resolved target with the resolved bcc
                                    // list.
                                    SendMail(lsClientId, lsUserId, lsIPAddress, lsMailsubject, lsMailbodyOld, lsTemplateContent, lsTarget, lsTargetBcc, true, "", "", lcDB.ConnectionString, lsMapPath);


                                }
                                catch (Exception ex) { clsRESTCommand.writeToLogFile("error: " + ex.Message); }

                            }


                        }
                        else
                        {
                            // send mail with delay



                            string lsOrderReference = lsOrderId;

                            // The reference falls back to the order id when no order row exists.
                            // It is "manufacturer product name" from the order, and a matching
                            // release row replaces it with "product version release".
                            foreach (DataRow drm in lcDB.GetDataTable("select * from obk_syncorders where order_id='" + lsOrderId + "'").Rows)
                            {
                                lsOrderReference = drm["sManufacturer"].ToString() + " " + drm["sProductName"].ToString();
                                foreach (DataRow drm2 in lcDB.GetDataTable("select * from pe_deployxml join pe_Release on pe_Release.ReleaseId=pe_Deployxml.releaseid join pe_Package on pe_Package.packageid=pe_Release.packageid join pe_Software on pe_Software.softwareid=pe_Package.softwareid where pe_deployxml.deployid='" + drm["deploy_id"].ToString().Replace("'", "''") + "'").Rows)
                                {
                                    lsOrderReference = drm2["Product"].ToString() + " " + drm2["version"].ToString() + " " + drm2["releasename"].ToString();
                                }
                            }



                            // The task title is "template event reference" and its arguments are
                            // "template|orderid|target", with the target not yet resolved. It is
                            // due now plus pospone hours (e.g. "24" gives 24 hours from now). The
                            // two fixed 2000-01-01 dates fill the other date parameters.
                            clsRESTCommand.TaskAdd(ref lcDB,
                                lsClientId,
                                "",
                                "message",
                                dr["template"] + " " + dr["event"].ToString() + " " + lsOrderReference, dr["template"].ToString() + "|" + lsOrderId + "|" + dr["target"].ToString(),
                                System.Convert.ToDateTime("2000-01-01T00:00:00"),
                                DateTime.Now.AddHours(Convert.ToInt32(dr["pospone"].ToString())),
                                System.Convert.ToDateTime("2000-01-01T00:00:00"),
                                lsUserId,
                                lsIPAddress,
                                lsMapPath
                                );
                            clsRESTCommand.writeToLogFile("found posponed mail");
                        }
                    }
                    else
                    {
                        clsRESTCommand.writeToLogFile("condition " + lsCondition + " is not valid");
                        // DO NOTHING
                    }
                }
                catch (Exception ex) { clsRESTCommand.writeToLogFile("error: ex " + ex.Message); }
            }

        }
        // Runs after all mail steps, which is why ltDTOrder and the log text saw the previous
        // status. The stored id is the remapped one where a remapping applied.
        clsRESTCommand.writeToLogFile("UPDATE obk_SyncOrders SET [orderstatus_id]='" + lsStatusId + "' WHERE [order_id]='" + lsOrderId + "'");
        lcDB.ExecuteCommand("UPDATE obk_SyncOrders SET [orderstatus_id]='" + lsStatusId + "' WHERE [order_id]='" + lsOrderId + "'");
        // The caller's clsDB is left with Connected set to false.
        lcDB.Connected = false;


    }
    /// <summary>
    /// Returns the recipient list with placeholders expanded and semicolons tidied, using a
    /// connection of its own built from lsConnectionString. [owner] becomes sAppOwnerMail and
    /// [assignee] the responsible user's name, and each [fieldid] becomes that custom field's value
    /// on the order.
    /// </summary>
    public static string ResolveMailReceipients(string lsTarget, string lsOrderId, string lsConnectionString)
    {
        if (lsOrderId != null) { lsOrderId = lsOrderId.Replace("'", "''"); }
        // A separate clsDB is connected here and set to disconnected before returning; the
        // caller's connection is not touched.
        clsDB cTmp = new clsDB("");
        cTmp.ConnectionString = lsConnectionString;
        cTmp.Connected = true;
        clsRESTCommand.writeToLogFile("resolvemailreceipients: " + lsTarget);
        string lsApOwner = "";
        string lsAssignee = "";
        clsRESTCommand.writeToLogFile("finding owner... select *, (select top(1) aspnet_Users.UserName from aspnet_Users where UserId=responsible_id) [resp] from obk_SyncOrders where order_id='" + lsOrderId + "'");
        // With several order rows the last one wins; with none, owner and assignee stay empty, so
        // their placeholders become empty text.
        foreach (DataRow drTmp in cTmp.GetDataTable("select *, (select top(1) aspnet_Users.UserName from aspnet_Users where UserId=responsible_id) [resp] from obk_SyncOrders where order_id='" + lsOrderId + "'").Rows)
        {
            lsApOwner = drTmp["sAppOwnerMail"].ToString();
            lsAssignee = drTmp["resp"].ToString();

        }
        clsRESTCommand.writeToLogFile("owner is " + lsApOwner);
        lsTarget = lsTarget.Replace("[owner]", lsApOwner);
        lsTarget = lsTarget.Replace("[assignee]", lsAssignee);

        clsRESTCommand.writeToLogFile("select * from obk_CustomFieldContent where order_id='" + lsOrderId + "'");
        foreach (DataRow drTmp in cTmp.GetDataTable("select * from obk_CustomFieldContent where order_id='" + lsOrderId + "'").Rows)
        {

            // The field id is lower-cased, so only lower-case placeholders in the target are
            // matched; brackets are used here, unlike the percent signs in mail texts.
            lsTarget = lsTarget.Replace("[" + drTmp["customfield_id"].ToString().ToLower() + "]", drTmp["sValue"].ToString());
        }
        // A single non-overlapping pass: "a;;b" becomes "a;b", but ";;;" becomes ";;".
        lsTarget = lsTarget.Replace(";;", ";");
        // An empty placeholder at the start, such as an empty [owner] in "[owner];x", leaves ";x".
        // Only one leading semicolon is removed.
        if (lsTarget.StartsWith(";"))
        {
            try
            {
                lsTarget = lsTarget.Substring(1);
            }
            catch { }
        }
        // Likewise only one trailing semicolon is removed; a lone ";" was already reduced to an
        // empty string above.
        if (lsTarget.EndsWith(";"))
        {
            try
            {
                lsTarget = lsTarget.Substring(0, lsTarget.Length - 1);
            }
            catch { }

        }
        clsRESTCommand.writeToLogFile("now target is " + lsTarget);
        cTmp.Connected = false;
        cTmp = null;
        clsRESTCommand.writeToLogFile("returning " + lsTarget);
        return lsTarget;

    }

}
}
