/*
 * Sends or schedules the notification mails configured for a ticket's category when the ticket
 * moves to a new status. One ticket row supplies the client, the deployment, the category and the
 * order, and sibling tickets on the same deployment fill the other per-category ticket ids. Each
 * mail event row is matched against the category and the zero-padded new status. A matching event
 * is checked against its optional condition and then either sent at once, with its text filled
 * from the template files, placeholders and custom fields, or stored as a delayed "message" task.
 * Earlier delayed message tasks for the same order are deleted first, so only the newest schedule
 * stays pending.
 */
using System.Data;
using System;
using System.Linq;
using System.IO;
using System.IO.Compression;

namespace elements
{
    public partial class clsRESTCommand
    {
    /// <summary>
    /// Makes a value usable inside a single-quoted SQL literal by doubling each apostrophe, so
    /// "a'b" becomes "a''b"; null becomes an empty string rather than throwing.
    /// </summary>
    private static string SqlEscapeValue(string lsValue)
    {
        return (lsValue ?? "").Replace("'", "''");
    }

    /// <summary>
    /// Reads loMailEventTable as a list of events, each with event, name, target, pospone,
    /// condition, targetbcc and template columns. A missing column leaves that field empty. The
    /// method renames the caller's table through the ref parameter, and it can delete and add
    /// schedule tasks in lcDB.
    /// </summary>
    private static void writemailwhileticketstatus(int liNewStatus, string lsTicketId, string lsUserId, string lsLanguage, string lsSystemLanguage, string lsIPAddress, string lsApplicationPath, string lsMapPath, ref DataTable loMailEventTable, ref clsDB lcDB, ref DataTable loItemTable)
    {
        // These ids start empty and stay empty when no ticket row is found; the later lookups then
        // run with an empty client or order id.
        string lsClientId = "";
        string lsCategory = "";
        string lsOrderId = "";
        string lsDeployId = "";
        string lsSubIntegrationId = "";
        string lsSubDeliveriesId = "";
        string lsSubUatId = "";
        string lsSubOtherId = "";
        string lsSubDeploymentId = "";

        // When the ticket id matches more than one row, the values from the last row win.
        foreach (DataRow loTicketRow in lcDB.GetDataTable("select * from tic_ticket where id="+$"'{SqlEscapeValue(lsTicketId)}'", true).Rows)
        {
            lsClientId = loTicketRow["clientid"].ToString();
            lsDeployId = loTicketRow["targetvalue"].ToString();
            lsCategory = loTicketRow["categorytype"].ToString();
            int liStatus = Convert.ToInt32(loTicketRow["status"]);

            // Only the last sync order for the deployment is kept, so a deployment with several
            // orders yields just one order id.
            foreach (DataRow loOrderRow in lcDB.GetDataTable("select * from obk_SyncOrders where deploy_id="+$"'{SqlEscapeValue(lsDeployId)}'", true).Rows)
            {
                lsOrderId = loOrderRow["order_id"].ToString();
            }
            // The ticket being changed fills its own category slot first, which gives it priority
            // over its siblings below. An unknown category fills no slot.
            switch (lsCategory)
            {
                case "integration":
                    lsSubIntegrationId = lsTicketId;
                    break;
                case "sat":
                    lsSubDeliveriesId = lsTicketId;
                    break;
                case "uat":
                    lsSubUatId = lsTicketId;
                    break;
                case "other":
                    lsSubOtherId = lsTicketId;
                    break;
                case "deployment":
                    lsSubDeploymentId = lsTicketId;
                    break;
            }
        }

        // Fills each still-empty category slot with the first ticket sharing the same deployment
        // target. For example, changing a "uat" ticket keeps its own id as the uat id but picks up
        // the first "sat" sibling as the deliveries id.
        if (lsDeployId != "")
        {
            foreach (DataRow loTicketRow in lcDB.GetDataTable("select * from tic_ticket where targetvalue="+$"'{SqlEscapeValue(lsDeployId)}'", true).Rows)
            {
                switch (loTicketRow["categorytype"].ToString())
                {
                    case "integration":
                        if (lsSubIntegrationId == "")
                            lsSubIntegrationId = loTicketRow["id"].ToString();
                        break;
                    case "sat":
                        if (lsSubDeliveriesId == "")
                            lsSubDeliveriesId = loTicketRow["id"].ToString();
                        break;
                    case "uat":
                        if (lsSubUatId == "")
                            lsSubUatId = loTicketRow["id"].ToString();
                        break;
                    case "deployment":
                        if (lsSubDeploymentId == "")
                            lsSubDeploymentId = loTicketRow["id"].ToString();
                        break;
                    case "other":
                        if (lsSubOtherId == "")
                            lsSubOtherId = loTicketRow["id"].ToString();
                        break;
                }
            }
        }

        // The previous snapshot is deleted first, and any failure is ignored, so a locked or
        // missing file does not stop mail processing.
        string lsTemp = System.Environment.ExpandEnvironmentVariables("%TEMP%\\workflow.xml");
        try
        {
            File.Delete(lsTemp);
        }
        catch
        {

        }
        try
        {
            // A copy is added because the caller's table may already belong to another DataSet,
            // which a table can join only once. Write errors are swallowed on purpose, so the XML
            // snapshot is diagnostic only.
            DataSet loDataSet = new DataSet();
            loMailEventTable.TableName = "maileventtable";
            loDataSet.Tables.Add(loMailEventTable.Copy());
            loDataSet.WriteXml(lsTemp);
        }
        catch
        {

        }

        writeToLogFile("writemailwhileticketstatus start", false);


        // Every event row is evaluated independently, so several events can fire for one status
        // change.
        foreach (DataRow loEMRow in loMailEventTable.Rows)
        {
            // Three-digit status codes are matched by padding two-digit ones: status 20 becomes
            // "020", while 110 stays "110".
            string lsStatus = liNewStatus.ToString();
            if (lsStatus.Length == 2)
                lsStatus = "0" + lsStatus;

            string lsEvent = "";
            string lsName = "";
            string lsTarget = "";
            string lsPospone = "";
            string lsCondition = "";

            // Each column read is guarded separately, so a table without, say, a condition or
            // pospone column still processes the other fields.
            try
            {
                lsEvent = loEMRow["event"].ToString();
            }
            catch
            {
            }
            try
            {
                lsName = loEMRow["name"].ToString();
            }
            catch
            {
            }
            try
            {
                lsTarget = loEMRow["target"].ToString();
            }
            catch
            {
            }
            try
            {
                lsPospone = loEMRow["pospone"].ToString();
            }
            catch
            {
            }
            try
            {
                lsCondition = loEMRow["condition"].ToString();
            }
            catch
            {
            }
            string lsMailbcc = "";
            try
            {
                string lsTempMailbcc = loEMRow["targetbcc"].ToString();
                // Bcc recipients are resolved against the order, so the targetbcc column holds a
                // recipient expression rather than a final address list.
                lsMailbcc = ResolveMailReceipients(lsTempMailbcc, lsOrderId, lcDB.ConnectionString);
            }
            catch
            {
            }
            string lsTemplate = "";
            try
            {
                lsTemplate = loEMRow["template"].ToString();
            }
            catch
            {
            }

            writeToLogFile("mailbcc is " + lsMailbcc, false);

            writeToLogFile("inside " + lsEvent, false);
            writeToLogFile("looking for event startswith " + lsCategory + " and endswith " + lsStatus, false);
            // An event fires when its name starts with the category and ends with the padded
            // status, e.g. category "uat" and status 20 match "uat_020". An empty category matches
            // any event ending with the status.
            if (lsEvent.StartsWith(lsCategory) && (lsEvent.EndsWith(lsStatus)))
            {
                writeToLogFile("found event " + lsEvent.ToString(), false);

                string lsClientName = "";
                // When no client row exists, the client name stays empty but processing continues.
                DataTable loTable = lcDB.GetDataTable("SELECT * FROM [cus_Clients] WHERE [client_id]="+$"'{SqlEscapeValue(lsClientId)}'", true);
                if (loTable.Rows.Count > 0)
                {
                    lsClientName = loTable.Rows[0]["sName"].ToString();
                }
                loTable.Dispose();


                // remove posponed
                foreach (DataRow loScheduleDataRow in lcDB.GetDataTable("select * from pe_schedule where tasktype='message' and [taskarguments] like '%|" + SqlEscapeValue(lsOrderId) + "|%' and clientid="+$"'{SqlEscapeValue(lsClientId)}'", true).Rows)
                {
                    // Deletes every pending message task whose arguments contain "|orderId|", the
                    // same shape that TaskAdd writes further down. This runs before the condition
                    // check, so it happens even when the condition later fails.
                    TaskDelete(ref lcDB, lsClientId, loScheduleDataRow["id"].ToString(), lsUserId, lsIPAddress, lsMapPath);
                }

                writeToLogFile("posponed is " + lsPospone, false);
                // These lookups feed both the condition evaluation and PrepareMailContentWithVars,
                // so they are loaded once per matching event.
                DataTable cftable = lcDB.GetDataTable("select * from cus_CustomField where client_id="+$"'{SqlEscapeValue(lsClientId)}'", true);
                DataTable contenttable = lcDB.GetDataTable("SELECT * FROM [obk_CustomFieldContent] WHERE [order_id]="+$"'{SqlEscapeValue(lsOrderId)}'", true);

                writeToLogFile("conditiontable x ", false);

                DataTable conditiontable = clsWebElements.settingsConditionsGetData("", lsClientId, lcDB.ConnectionString, "", lsMapPath);

                writeToLogFile("loMailtemplateVars x ", false);

                DataTable loMailtemplateVars = clsWebElements.mailtemplateGetVars(lsClientId, lcDB.ConnectionString, lsLanguage, lsApplicationPath, lsMapPath);

                writeToLogFile("posponed is still here", false);


                // An event without a condition always counts as satisfied.
                bool llConditionResult = true;
                if (lsCondition != "")
                {

                    // Clone copies only the schema, so loConditionTable holds just the rows of the
                    // selected condition id, copied column by column.
                    DataTable loConditionTable = conditiontable.Clone();
                    // An empty settings table with no columns skips the row filter, and the
                    // condition is then evaluated on an empty table.
                    if (conditiontable.Columns.Count > 0)
                    {
                        foreach (DataRow loConditionRow in conditiontable.Select("conditionid="+$"'{SqlEscapeValue(lsCondition)}'"))
                        {
                            DataRow loNewConditionRow = loConditionTable.NewRow();
                            foreach (DataColumn loConditionCol in loConditionTable.Columns)
                            {
                                loNewConditionRow[loConditionCol.ColumnName] = loConditionRow[loConditionCol.ColumnName];
                            }
                            loConditionTable.Rows.Add(loNewConditionRow);
                        }
                    }
                    llConditionResult = clsWebElements.getConditionResult(loConditionTable, cftable, contenttable, new DataTable());
                }
                if (llConditionResult)
                {
                    // An empty or "0" delay sends now; any other value is treated as a number of
                    // hours and scheduled instead.
                    if (lsPospone == "" || lsPospone == "0")
                    {
                        writeToLogFile("condition is valid X", false);
                        string SendMailAcOwner = "";
                        try
                        {
                            // The value "no" for SMTPAutomaticAO stops the app owner mail from
                            // being used as a recipient. With several meta rows, the last one
                            // wins.
                            foreach (DataRow loServerDataRow in lcDB.GetDataTable("SELECT * FROM obk_Clients_Meta where [client_id]="+$"'{SqlEscapeValue(lsClientId)}'", true).Select("sname='SMTPAutomaticAO'"))
                            {
                                SendMailAcOwner = loServerDataRow["sValue"].ToString();
                            }
                        }
                        catch (Exception exc)
                        {
                            writeToLogFile("errorx: " + exc.Message, false);

                        }
                        string deliveriesserver = "";
                        try
                        {
                            // deliveriesserver is only passed on to PrepareMailContentWithVars; it
                            // stays empty when the client has no such setting.
                            foreach (DataRow loServerDataRow in lcDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]="+$"'{SqlEscapeValue(lsClientId)}'", true).Select("sname='deliveriesserver'"))
                            {
                                deliveriesserver = loServerDataRow["sValue"].ToString();
                            }
                        }
                        catch (Exception exc)
                        {
                            writeToLogFile("errory: " + exc.Message, false);
                        }
                        writeToLogFile("additionalmailx: ", false);

                        writeToLogFile("additionalmailx: title " + lsName, false);
                        writeToLogFile("additionalmailx: target " + lsTarget, false);

                        string lsAdditionalMail = "";

                        {
                            string lsTempTarget = "";
                            try
                            {
                                lsTempTarget = lsTarget;
                            }
                            catch { }
                            string orderStatusId = "";
                            try
                            {
                                // orderStatusId is read only when the order has an app owner mail,
                                // and it is used only for logging.
                                foreach (DataRow loServerDataRow in lcDB.GetDataTable("SELECT * FROM [obk_SyncOrders] WHERE [order_id]="+$"'{SqlEscapeValue(lsOrderId)}'", true).Rows)
                                {
                                    if (loServerDataRow["sAppOwnerMail"].ToString() != "")
                                    {
                                        if (SendMailAcOwner != "no")
                                            lsAdditionalMail = loServerDataRow["sAppOwnerMail"].ToString();
                                        orderStatusId = loServerDataRow["orderstatus_id"].ToString();
                                    }
                                }
                            }
                            catch { }
                            writeToLogFile("orderstatusid " + orderStatusId, false);
                            // The recipients come from resolving the event's target expression for
                            // the order, and this result replaces the value set in the loop above.
                            lsAdditionalMail = ResolveMailReceipients(lsTempTarget, lsOrderId, lcDB.ConnectionString);

                            writeToLogFile(lsAdditionalMail + " + first appownermail", false);
                            string lsStyleTemplateFile = "";

                            // The client-specific style template is checked second, so it takes
                            // precedence over the shared one in content.
                            if (File.Exists(lsMapPath + "\\content\\mail_template.html"))
                                lsStyleTemplateFile = lsMapPath + "\\content\\mail_template.html";
                            if (File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\mail_template.html"))
                                lsStyleTemplateFile = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\mail_template.html";
                            writeToLogFile("must send second mail for " + lsTemplate, false);
                            // Without a template name, no mail is built or sent for this event,
                            // even when the condition holds.
                            if (lsTemplate != "")
                            {

                                writeToLogFile("mustx send second mail for " + lsTemplate, false);

                                DataTable orderTable = lcDB.GetDataTable("SELECT * FROM [obk_SyncOrders] WHERE [order_id]="+$"'{SqlEscapeValue(lsOrderId)}'", true);

                                string loVarsHeaderText = "";
                                // Despite its name, loVarsBodyText ends up holding the subject
                                // text. Its initial value is replaced by the software description
                                // below, or by the _subject.txt file.
                                string loVarsBodyText = "1234";
                                string lsNewStatus = "";
                                // Maps the new status to a translation key for %newstatus%, e.g.
                                // 110 uses "orderstatus90". Any status not listed leaves the
                                // placeholder replaced by an empty string.
                                switch (liNewStatus)
                                {
                                    case 10:
                                        lsNewStatus = clsString.TranslateItem("orderstatus20", "global", lsLanguage, ref loItemTable);
                                        break;
                                    case 20:
                                        lsNewStatus = clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref loItemTable);
                                        break;
                                    case 110:
                                        lsNewStatus = clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref loItemTable);
                                        break;
                                    case 120:
                                        lsNewStatus = clsString.TranslateItem("orderstatus74", "global", lsLanguage, ref loItemTable);
                                        break;
                                    case 40:
                                        lsNewStatus = clsString.TranslateItem("compatible", "global", lsLanguage, ref loItemTable);
                                        break;
                                }
                                // The last joined release row wins. Its text is overwritten
                                // whenever the _subject.txt file exists.
                                foreach (DataRow loSoftwareDataRow in lcDB.GetDataTable("select * from pe_Software join pe_Package on pe_Package.Softwareid=pe_Software.softwareid join pe_Release on pe_Release.packageid=pe_package.packageid join pe_Deployxml on pe_Deployxml.releaseid=pe_Release.releaseid join pe_Manufacturer on pe_manufacturer.manufacturerid=pe_software.manufacturerid where pe_deployxml.deployid="+$"'{SqlEscapeValue(lsDeployId)}'", true).Rows)
                                {
                                    loVarsBodyText = loSoftwareDataRow["ManufacturerTitle"].ToString() + " " + loSoftwareDataRow["Product"].ToString() + " " + loSoftwareDataRow["Version"].ToString() + " " + loSoftwareDataRow["releasename"].ToString() + ": " + clsString.TranslateItem("category", "global", lsSystemLanguage, ref loItemTable) + " " + clsString.TranslateItem("movedto", "global", lsSystemLanguage, ref loItemTable) + " ";
                                }

                                try
                                {
                                    // The _content.txt file is required: if it cannot be opened,
                                    // the outer catch logs the error and no mail is sent for this
                                    // event.
                                    System.IO.StreamReader objReader = System.IO.File.OpenText(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\mailtemplate\\" + lsTemplate + "_content.txt");
                                    loVarsHeaderText = objReader.ReadToEnd();
                                    objReader.Close();
                                    try
                                    {
                                        // The subject file is optional, and a missing file keeps
                                        // the software-based text built above.
                                        System.IO.StreamReader objReader2 = System.IO.File.OpenText(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\mailtemplate\\" + lsTemplate + "_subject.txt");
                                        loVarsBodyText = objReader2.ReadToEnd();
                                        objReader2.Close();
                                    }
                                    catch
                                    {

                                    }
                                    string lsUser = "";
                                    // The responsible user's name fills %assignee%; it stays empty
                                    // when the order has no responsible user.
                                    foreach (DataRow loOrderRow in lcDB.GetDataTable("select *, (select top(1) aspnet_Users.UserName from aspnet_Users where UserId=responsible_id) [resp] from obk_SyncOrders where order_id="+$"'{SqlEscapeValue(lsOrderId)}'", true).Rows)
                                    {
                                        lsUser = loOrderRow["resp"].ToString();
                                    }
                                    string newStatusValString = liNewStatus.ToString();


                                    // orderTable.Rows[0] assumes the order exists. With no order
                                    // row, this throws, and the outer catch skips the mail.
                                    loVarsBodyText = PrepareMailContentWithVars(loVarsBodyText, lsMapPath, lsClientId, orderTable.Rows[0]["sManufacturer"].ToString() + " " + orderTable.Rows[0]["sProductName"].ToString() + " " + orderTable.Rows[0]["sVersion"].ToString(), lsClientName, deliveriesserver, lsOrderId, lsSubDeliveriesId, lsSubUatId, lsSubOtherId, lsSubDeploymentId, lsAdditionalMail, new DataTable(), conditiontable, cftable, contenttable, loMailtemplateVars);

                                    // For the subject, fixed placeholders are replaced after
                                    // PrepareMailContentWithVars; for the content, they are
                                    // replaced before it. Values inserted at one stage are still
                                    // scanned at the later one.
                                    loVarsBodyText = loVarsBodyText.Replace("%status%", newStatusValString);
                                    loVarsBodyText = loVarsBodyText.Replace("%assignee%", lsUser);
                                    loVarsBodyText = loVarsBodyText.Replace("%newstatus%", lsNewStatus);

                                    foreach (DataRow loCFContentRow in lcDB.GetDataTable("select * from obk_CustomFieldContent where order_id="+$"'{SqlEscapeValue(lsOrderId)}'", true).Rows)
                                    {
                                        // Custom field ids are lowercased and String.Replace is
                                        // case-sensitive, so only lowercase %fieldid% placeholders
                                        // in the template are filled.
                                        loVarsBodyText = loVarsBodyText.Replace("%" + loCFContentRow["customfield_id"].ToString().ToLower() + "%", loCFContentRow["sValue"].ToString());
                                    }

                                    writeToLogFile("text second is " + loVarsHeaderText, false);


                                    loVarsHeaderText = loVarsHeaderText.Replace("%status%", newStatusValString);
                                    loVarsHeaderText = loVarsHeaderText.Replace("%assignee%", lsUser);
                                    loVarsHeaderText = loVarsHeaderText.Replace("%newstatus%", lsNewStatus);

                                    foreach (DataRow loCFContentRow in lcDB.GetDataTable("select * from obk_CustomFieldContent where order_id="+$"'{SqlEscapeValue(lsOrderId)}'", true).Rows)
                                    {
                                        loVarsHeaderText = loVarsHeaderText.Replace("%" + loCFContentRow["customfield_id"].ToString().ToLower() + "%", loCFContentRow["sValue"].ToString());
                                    }

                                    loVarsHeaderText = PrepareMailContentWithVars(loVarsHeaderText, lsMapPath, lsClientId, orderTable.Rows[0]["sManufacturer"].ToString() + " " + orderTable.Rows[0]["sProductName"].ToString() + " " + orderTable.Rows[0]["sVersion"].ToString(), lsClientName, deliveriesserver, lsOrderId, lsSubDeliveriesId, lsSubUatId, lsSubOtherId, lsSubDeploymentId, lsAdditionalMail, new DataTable(), conditiontable, cftable, contenttable, loMailtemplateVars);


                                    // Line breaks become HTML breaks after all substitution, so
                                    // breaks inside inserted values are converted too. Encoded
                                    // CR/LF, real newlines and literal backslash-n sequences are
                                    // each handled.
                                    loVarsHeaderText = loVarsHeaderText.Replace("&#13;&#10;", "<br />");
                                    loVarsHeaderText = loVarsHeaderText.Replace("\n", "<br />");
                                    loVarsHeaderText = loVarsHeaderText.Replace("\\n", "<br />");

                                    string lsMailTemplateBody = "";
                                    // The styled body is built only when a style template was
                                    // found; otherwise, or if reading fails, an empty body is
                                    // passed alongside the raw content.
                                    if (lsStyleTemplateFile != "")
                                    {
                                        try
                                        {
                                            lsMailTemplateBody = System.IO.File.ReadAllText(lsStyleTemplateFile).Replace("%CONTENT%", loVarsHeaderText);
                                        }
                                        catch
                                        {

                                        }
                                    }

                                    // SendMail receives the resolved recipients and bcc list plus
                                    // both the plain content and the styled body.
                                    SendMail(lsClientId, lsUserId, lsIPAddress, loVarsBodyText, loVarsHeaderText, lsMailTemplateBody, lsAdditionalMail, lsMailbcc, true, "", "", lcDB.ConnectionString, lsMapPath);

                                }
                                catch (Exception exc)
                                {
                                    writeToLogFile("error: " + exc.Message, false);
                                }
                            }
                        }
                    }
                    else
                    {
                        // The task title falls back to the order id, then to manufacturer and
                        // product, and finally to product, version and release from the
                        // deployment.
                        string name = lsOrderId;
                        foreach (DataRow loOrderRow in lcDB.GetDataTable("select * from obk_syncorders where order_id="+$"'{SqlEscapeValue(lsOrderId)}'", true).Rows)
                        {
                            name = loOrderRow["sManufacturer"].ToString() + " " + loOrderRow["sProductName"].ToString();

                            foreach (DataRow loSoftwareDataRow in lcDB.GetDataTable("select * from pe_deployxml join pe_Release on pe_Release.ReleaseId=pe_Deployxml.releaseid join pe_Package on pe_Package.packageid=pe_Release.packageid join pe_Software on pe_Software.softwareid=pe_Package.softwareid where pe_deployxml.deployid="+$"'{SqlEscapeValue(loOrderRow["deploy_id"].ToString())}'", true).Rows)
                            {
                                name = loSoftwareDataRow["Product"].ToString() + " " + loSoftwareDataRow["version"].ToString() + " " + loSoftwareDataRow["releasename"].ToString();
                            }
                        }

                        // The task runs at the current time plus lsPospone hours, e.g. "24"
                        // schedules it one day later. Its arguments "template|orderId|template"
                        // are what the deletion query above matches. A non-numeric delay makes
                        // Convert.ToInt32 throw, which nothing in this method catches.
                        TaskAdd(ref lcDB, lsClientId, "", "message", lsTemplate + " " + lsEvent + " " + name, lsTemplate + "|" + lsOrderId + "|" + lsTemplate, Convert.ToDateTime("2000-01-01T00:00:00"), System.DateTime.Now.AddHours(Convert.ToInt32(lsPospone)), Convert.ToDateTime("2000-01-01T00:00:00"), lsUserId, lsIPAddress, lsMapPath, false);

                        writeToLogFile("found posponed mail", false);


                    }
                }


            }
        }

    }
    }
}
