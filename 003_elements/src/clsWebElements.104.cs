/*
 * Builds data for two web views: a fixed list of deployment-dialog templates with its HTML table,
 * and documentation data for one deployment, namely prerequisite software from release metadata
 * and a timeline of order stages. Each of the three data methods opens its own clsDB connection,
 * switches the session to READ UNCOMMITTED, runs its reads, then restores READ COMMITTED and
 * disconnects before returning. The id and title columns from deployGuiGetDataTemplates are the
 * columns deployGuiGetHTMLTemplates reads by name. The timeline method merges order log entries,
 * ticket log events and timeline exceptions into one table, collapses consecutive repeats, and
 * derives per-stage durations, percentages, SLA flags and lead.
 */
using WelraNex;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OffregLib;
using System;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Web.Security;
using System.Windows.Forms;

namespace elements
{
    public partial class clsWebElements
    {

        #region deploygui

        /// <summary>
        /// Returns a table of exactly six template rows (reboot, process, pospone, successinfo,
        /// pdftemplate, emptytemplate) with string columns id and title; the client and language
        /// arguments do not affect the rows.
        /// </summary>
        public static DataTable deployGuiGetDataTemplates(string lsClientId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            DataTable loReturnTable = new DataTable();

            clsDB loDb = new clsDB("");
            loDb.ConnectionString = lsConnectionString;
            loDb.TimeOut = 1800;
            // Connected is switched on only after the connection string and timeout are set, and
            // it is switched off again just before the method returns.
            loDb.Connected = true;

            // Dirty reads let the session read without waiting on other transactions' locks; the
            // matching READ COMMITTED at the end puts the session back to SQL Server's default
            // level before disconnecting.
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // The menu file's second table (index 1) is copied when present; a missing second
            // table or unreadable XML throws inside the try and is swallowed, leaving the empty
            // table.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loMenu = new DataSet();
                    loMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loReturnTable = loMenu.Tables[1].Copy();
                }
                catch { }
            }

            // The returned table always has these two string columns, which
            // deployGuiGetHTMLTemplates looks up by name.
            loReturnTable = new DataTable();
            loReturnTable.Columns.Add("id", typeof(string));
            loReturnTable.Columns.Add("title", typeof(string));
            writeToLogFile("deployGuiGetDataTemplates: ", ClueLogLevel._2_INFO);

            // Each id is handed back to the page through the row's onclick handler, so changing an
            // id changes what the client-side dialogtemplateclick receives.
            DataRow loRow = loReturnTable.NewRow();
            loRow["id"] = "reboot";
            loRow["title"] = "Reboot Pending";
            loReturnTable.Rows.Add(loRow);

            loRow = loReturnTable.NewRow();
            loRow["id"] = "process";
            loRow["title"] = "Close Processes";
            loReturnTable.Rows.Add(loRow);

            loRow = loReturnTable.NewRow();
            loRow["id"] = "pospone";
            loRow["title"] = "Pospone Installation";
            loReturnTable.Rows.Add(loRow);

            loRow = loReturnTable.NewRow();
            loRow["id"] = "successinfo";
            loRow["title"] = "Success Information";
            loReturnTable.Rows.Add(loRow);

            loRow = loReturnTable.NewRow();
            loRow["id"] = "pdftemplate";
            loRow["title"] = "PDF Template";
            loReturnTable.Rows.Add(loRow);

            loRow = loReturnTable.NewRow();
            loRow["id"] = "emptytemplate";
            loRow["title"] = "Empty Template";
            loReturnTable.Rows.Add(loRow);

            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDb.Connected = false;
            loDb = null;
            return loReturnTable;
        }

        /// <summary>
        /// Renders one clickable table row per data row, reading the id and title columns, so a
        /// table without either column throws; an empty table yields just the opening and closing
        /// table tags.
        /// </summary>
        public static string deployGuiGetHTMLTemplates(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            StringBuilder loSB = new StringBuilder();

            // The colour flips before each row is written, so rows alternate starting with
            // #eeeeee: rows one, two and three get #eeeeee, #ffffff and #eeeeee.
            string lsBackColorRow = "#ffffff";
            string lsBackColorRowHover = "#ffffff";

            loSB.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
            foreach (DataRow row in loDataTable.Rows)
            {
                if (lsBackColorRow == "#eeeeee")
                {
                    lsBackColorRow = "#ffffff";
                }
                else
                {
                    lsBackColorRow = "#eeeeee";
                }
                // The hover colour is simply the row's own colour, so rows show no separate hover
                // shade.
                lsBackColorRowHover = lsBackColorRow;
                // The tr id is the data id prefixed with "tr" (for example "trreboot"), and the id
                // is passed to dialogtemplateclick inside backticks, making it a JavaScript
                // template literal.
                loSB.AppendLine("<tr id='tr" + row["id"].ToString() + "' style='background-color: " + lsBackColorRowHover + "; height: 36px; cursor: pointer;' onclick='dialogtemplateclick(event,`" + row["id"].ToString() + "`)' >");
                // Every row shows the same deploygui icon in a fixed 36-pixel cell.
                loSB.AppendLine("<td style='width: 36px;'><img src='/fragments2/content/images/deploygui.svg' style='width: 22px; height: 22px; padding: 4px;' /></td>");
                loSB.AppendLine("<td>" + row["title"].ToString() + "</td>");
                loSB.AppendLine("</tr>");

            }
            // The closing tag is appended after the loop, so the markup stays balanced even for an
            // empty table.
            loSB.AppendLine("</table>");

            return loSB.ToString();
        }

        #endregion deploygui

        #region documentation
        /// <summary>
        /// Doubles each single quote so the value can sit inside a single-quoted SQL literal, for
        /// example O'Neil becomes O''Neil; null is passed through as null.
        /// </summary>
        private static string escapeSqlValue(string lsValue)
        {
            if (lsValue == null)
            {
                return null;
            }
            return lsValue.Replace("'", "''");
        }

        /// <summary>
        /// Resolves a deployment's release and pairs each prereqidN metadata entry with its
        /// prereqtitleN entry, returning one row per prerequisite with columns softwareid and
        /// title.
        /// </summary>
        public static DataTable documentationGetDataPrereqs(string lsDeployId, string lsClientId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            DataTable loReturnTable = new DataTable();

            clsDB loDb = new clsDB("");
            loDb.ConnectionString = lsConnectionString;
            loDb.TimeOut = 1800;
            loDb.Connected = true;

            // Same dirty-read session setting as the other data methods, undone before
            // disconnecting.
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loMenu = new DataSet();
                    loMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loReturnTable = loMenu.Tables[1].Copy();
                }
                catch { }
            }

            // Any menu table copied above is replaced here, so the result always has only the
            // softwareid and title columns.
            loReturnTable = new DataTable();
            loReturnTable.Columns.Add("softwareid", typeof(string));
            loReturnTable.Columns.Add("title", typeof(string));
            writeToLogFile("documentationGetDataPrereqs: ", ClueLogLevel._2_INFO);

            string lsReleaseId = "";
            writeToLogFile("documentationGetDataPrereqs: deployid " + lsDeployId, ClueLogLevel._2_INFO);
            // With an empty deploy id no query runs, the release id stays empty and an empty table
            // with its two columns is returned.
            if (lsDeployId != "")
            {
                // If several pe_deployxml rows match, the loop leaves the release id of the last
                // row returned.
                DataTable loTable = loDb.GetDataTable("select * from pe_deployxml where deployid='" + escapeSqlValue(lsDeployId) + "'", true);
                foreach (DataRow row in loTable.Rows)
                {
                    lsReleaseId = row["releaseid"].ToString();
                }
            }

            writeToLogFile("documentationGetDataPrereqs: releaseid " + lsReleaseId, ClueLogLevel._2_INFO);
            if (lsReleaseId != "")
            {
                writeToLogFile("select * from pe_ReleaseMeta where releaseid='" + lsReleaseId + "' and name like 'prereq%'", ClueLogLevel._2_INFO);

                // One query fetches every prereq* entry of the release; the id and title pairing
                // is then done in memory on this table.
                DataTable loTable = loDb.GetDataTable("select * from pe_ReleaseMeta where releaseid='" + escapeSqlValue(lsReleaseId) + "' and name like 'prereq%'", true);

                // DataTable.Select filters in memory, so only entries whose name starts with
                // prereqid become result rows.
                foreach (DataRow row in loTable.Select("name like 'prereqid%'"))
                {
                    try
                    {
                        DataRow loRow = loReturnTable.NewRow();
                        loRow["softwareid"] = row["value"].ToString();

                        // The title entry name is built by text substitution, for example
                        // prereqid2 becomes prereqtitle2; with no wildcard, LIKE acts as an
                        // equality match, several matches leave the last value, and no match
                        // leaves title as DBNull.
                        foreach (DataRow rowtitle in loTable.Select("name like '" + row["name"].ToString().Replace("prereqid", "prereqtitle") + "'"))
                        {
                            loRow["title"] = rowtitle["value"].ToString();
                        }

                        loReturnTable.Rows.Add(loRow);
                    }
                    catch (Exception e1) { writeToLogFile(e1.Message, ClueLogLevel._2_INFO); }
                }

            }

            writeToLogFile("documentationGetDataPrereqs: loReturnTable " + loReturnTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDb.Connected = false;
            loDb = null;

            return loReturnTable;
        }

        /// <summary>
        /// Builds the stage timeline of one order: each row is a stage start with its duration
        /// until the next stage (or until ldTo for the last one), working-hour minutes, share of
        /// total time, SLA check and responsible lead; lsHardSLACut names the orderstatus from
        /// which working minutes stop counting toward realworkingminutes.
        /// </summary>
        public static DataTable documentationGetDataTimeline(string lsOrderId, string lsClientId, string lsHardSLACut, DateTime ldTo, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            DataTable loReturnTable = new DataTable();

            clsDB loDb = new clsDB("");
            loDb.ConnectionString = lsConnectionString;
            loDb.TimeOut = 1800;
            loDb.Connected = true;

            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loMenu = new DataSet();
                    loMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loReturnTable = loMenu.Tables[1].Copy();
                }
                catch { }
            }

            // A clsString instance is created here, while the helper calls further down go through
            // clsString's static members.
            clsString cls = new clsString();

            writeToLogFile("documentationGetDataTimeline: ", ClueLogLevel._2_INFO);
            // Log entries are joined to their order and sorted oldest first, so the last row read
            // in the loop below is the latest entry.
            string lsSql = "select [dDate], [sText], aspnet_Users.UserName, obk_SyncOrders.sManufacturer, sProductName, sVersion, [deploy_id], [iPriority], [orderstatus_id] ";
            lsSql += "from obk_Log ";
            lsSql += "left outer join aspnet_Users on user_id=aspnet_Users.UserId ";
            lsSql += "join obk_SyncOrders on obk_SyncOrders.order_id=obk_Log.order_id ";
            lsSql += "WHERE obk_SyncOrders.order_id='" + escapeSqlValue(lsOrderId) + "' ";
            lsSql += "order by dDate ASC";
            DataTable loSyncOrderLogTable = loDb.GetDataTable(lsSql, true);
            writeToLogFile(lsSql, ClueLogLevel._2_INFO);

            // Status lookup used later to map an orderstatus number (iorder) back to its
            // orderstatus_id.
            DataTable loStatusTable = loDb.GetDataTable("select * from obk_CodeOrderStatus", true);
            // Client-level name/value settings; they supply the provider name and the per-status
            // SLA hours below.
            DataTable loRubyTable = loDb.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + escapeSqlValue(lsClientId) + "'", true);

            DataTable loTicketTable = loDb.GetDataTable("select *, (select top(1) order_id from obk_SyncOrders where convert(nvarchar(36),deploy_id)=Convert(nvarchar(36),tic_ticket.TargetValue)) [order_id] from tic_ticket where (CategoryType='integration' or CategoryType='uat' or CategoryType='sat' or categorytype='other' or categorytype='deployment') and clientid='" + escapeSqlValue(lsClientId) + "' ", true);
            // Client meta rows, passed to GetLeadFromStatus to decide each stage's lead.
            DataTable loMetaTable = loDb.GetDataTable("select * from obk_Clients_Meta where client_id='" + escapeSqlValue(lsClientId) + "'", true);

            // A fixed default provider name is replaced by any non-empty providername setting, the
            // last such setting winning.
            string lsProvidername = "Fentatia";
            foreach (DataRow loRow in loRubyTable.Rows)
            {
                if (loRow["sname"].ToString() == "providername" && loRow["sValue"].ToString() != "")
                {
                    lsProvidername = loRow["sValue"].ToString();
                }
            }

            // The working table of stages; orderstatus is the stage number, minutes and
            // workingminutes hold the duration until the next stage, and sla/slaresult hold the
            // SLA check.
            DataTable loStages = new DataTable();
            loStages.Columns.Add("id", typeof(Guid));
            loStages.Columns.Add("datestart", typeof(DateTime));
            loStages.Columns.Add("orderstatus", typeof(int));
            loStages.Columns.Add("minutes", typeof(long));      //difference from last
            loStages.Columns.Add("workingminutes", typeof(long));    //working hours difference from last
            loStages.Columns.Add("realworkingminutes", typeof(long));    //working hours difference from last
            loStages.Columns.Add("percent", typeof(Double));
            loStages.Columns.Add("color", typeof(string));
            loStages.Columns.Add("statusid", typeof(string));
            loStages.Columns.Add("lead", typeof(string));
            loStages.Columns.Add("sla", typeof(int));
            loStages.Columns.Add("slaresult", typeof(int));                //results it the Hard Cut SLA exceeded

            string lsOldStatusId = "";
            string lsDeployId = "";

            writeToLogFile("syncorderstable has: " + loSyncOrderLogTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            // After this loop lsDeployId and lsOldStatusId hold the values of the latest log
            // entry, because the query sorts by date ascending.
            foreach (DataRow loSyncOrderRow in loSyncOrderLogTable.Rows)
            {
                try
                {
                    lsDeployId = loSyncOrderRow["deploy_id"].ToString();
                }
                catch (Exception e1)
                {
                }
                try
                {
                    Convert.ToInt32(loSyncOrderRow["iPriority"]);
                }
                catch (Exception e1)
                {
                }
                try
                {
                    lsOldStatusId = loSyncOrderRow["orderstatus_id"].ToString();
                }
                catch (Exception e1)
                {
                }

                DataRow loRow = loStages.NewRow();
                loRow["id"] = Guid.NewGuid().ToString();
                // The date is written as an ISO-style string and the DateTime column converts it
                // back on assignment.
                loRow["datestart"] = Convert.ToDateTime(loSyncOrderRow["dDate"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                // GetFromStatusId maps the log text to a stage number; the result 0 marks text
                // that is not a stage, and such rows are not added.
                loRow["orderstatus"] = GetFromStatusId(loSyncOrderRow["sText"].ToString(), false);
                writeToLogFile(loRow["orderstatus"].ToString() + " text: " + loSyncOrderRow["stext"].ToString(), ClueLogLevel._2_INFO);

                if ((int)loRow["orderstatus"] != 0)
                {
                    loStages.Rows.Add(loRow);
                }
            }
            writeToLogFile("now table has: " + loStages.Rows.Count.ToString(), ClueLogLevel._2_INFO);


            //auto statuses
            DateTime ldOldDate = Convert.ToDateTime("2000-01-01");
            // The first loop only seeds ldOldDate with the earliest start minus one hour, so the
            // earliest stage gets 60 minutes in the next loop.
            foreach (DataRow loRow in loStages.Select("", "datestart asc"))
            {
                ldOldDate = Convert.ToDateTime(loRow["datestart"]).AddHours(-1);
                break;
            }
            // Each row's minutes here are measured from the previous row's start; for starts at
            // 08:00 and 09:30 the second row gets 90.
            foreach (DataRow loRow in loStages.Select("", "datestart asc"))
            {
                loRow["minutes"] = Convert.ToInt64(((DateTime)loRow["datestart"] - ldOldDate).TotalMinutes);
                ldOldDate = ((DateTime)loRow["datestart"]);
            }

            if (loStages.Rows.Count > 0)
            {
                writeToLogFile("checking if prepare: " + loStages.Select("orderstatus=5").Length.ToString(), ClueLogLevel._2_INFO);
                // When no stage 5 exists, one is added ten minutes before the earliest stage so
                // the timeline always begins with it; an empty table gets no such row.
                if (loStages.Select("orderstatus=5").Length == 0)
                {
                    DataRow loNewRow = loStages.NewRow();
                    loNewRow["id"] = Guid.NewGuid().ToString();
                    loNewRow["minutes"] = 0;
                    loNewRow["datestart"] = ((DateTime)loStages.Select("", "datestart ASC")[0]["datestart"]).AddMinutes(-10);
                    loNewRow["orderstatus"] = 5;
                    loNewRow["statusid"] = "c285ef2a-8872-4dc2-a906-a10ce2863e7a";
                    loStages.Rows.Add(loNewRow);
                }
            }


            DateTime ldInstallationOn = Convert.ToDateTime("2000-01-01");
            // ldInstallationOn becomes the earliest start, including the row added above, and
            // bounds the ticket log queries below; with no stages it stays at 2000-01-01.
            foreach (DataRow loRow in loStages.Select("", "datestart asc"))
            {
                ldInstallationOn = ((DateTime)loRow["datestart"]);
                break;
            }

            //auto get stages from kanban
            writeToLogFile("timeline: select * from tic_ticket join tic_log on tic_log.TicketId=tic_ticket.id where TargetValue='" + lsDeployId + "' and tic_log.dDateTime>'" + ldInstallationOn.ToString("yyyy-MM-ddTHH:mm:ss") + "'", ClueLogLevel._2_INFO);
            // Ticket log events are turned into extra stages only when a deploy id was found in
            // the order log; each matching event adds one row with a fixed stage number and a
            // placeholder duration of 100 that is recomputed later.
            if (lsDeployId != "")
            {
                // Integration ticket events whose value ends in |40 become stage 64.
                DataTable loInstList = loDb.GetDataTable("select * from tic_ticket join tic_log on tic_log.TicketId=tic_ticket.id where categorytype='integration' and TargetValue='" + lsDeployId + "' and tic_log.dDateTime>'" + ldInstallationOn.ToString("yyyy-MM-ddTHH:mm:ss") + "' order by dDateTime desc", true);
                foreach (DataRow loKanbanRow in loInstList.Rows)
                {
                    writeToLogFile("kanban: found " + loKanbanRow["categorytype"].ToString() + ":" + loKanbanRow["sValue"].ToString(), ClueLogLevel._2_INFO);
                    if (loKanbanRow["sValue"].ToString().EndsWith("|40"))//installation completed
                    {
                        writeToLogFile("adding integration row", ClueLogLevel._2_INFO);
                        writeToLogFile("adding integration row " + loKanbanRow["dDateTime"].ToString(), ClueLogLevel._2_INFO);
                        DataRow loNewRow = loStages.NewRow();
                        loNewRow["id"] = Guid.NewGuid().ToString();
                        loNewRow["minutes"] = 100;
                        loNewRow["datestart"] = (DateTime)loKanbanRow["dDateTime"];
                        loNewRow["orderstatus"] = 64;
                        loNewRow["statusid"] = "a3b79d50-0aa5-4c23-8f8d-b879d569c8a7";
                        loStages.Rows.Add(loNewRow);
                        writeToLogFile("integration row added", ClueLogLevel._2_INFO);
                    }
                }

                // SAT ticket events whose value ends in |20 become stage 56.
                DataTable loSATList = loDb.GetDataTable("select * from tic_ticket join tic_log on tic_log.TicketId=tic_ticket.id where tic_ticket.categorytype='sat' and TargetValue='" + lsDeployId + "' and tic_log.dDateTime>'" + ldInstallationOn.ToString("yyyy-MM-ddTHH:mm:ss") + "' order by dDateTime desc", true);
                foreach (DataRow loKanbanRow in loSATList.Rows)
                {

                    if (loKanbanRow["sValue"].ToString().EndsWith("|20"))//Sat testing requested
                    {
                        writeToLogFile("20", ClueLogLevel._2_INFO);
                        DataRow loNewRow = loStages.NewRow();
                        loNewRow["id"] = Guid.NewGuid().ToString();
                        loNewRow["minutes"] = 100;
                        loNewRow["datestart"] = (DateTime)loKanbanRow["dDateTime"];
                        loNewRow["orderstatus"] = 56;
                        loNewRow["statusid"] = "a3b79d50-0aa5-4c23-8f8d-b879d569c8a7";
                        loStages.Rows.Add(loNewRow);
                    }
                }
                // A compatible SAT or UAT verdict on a SAT ticket becomes stage 58, one row per
                // matching log entry.
                DataTable loSatVerdatList = loDb.GetDataTable("select * from tic_ticket join tic_log on tic_log.TicketId=tic_ticket.id where (stype='satverdict' or stype='uatverdict') and svalue='compatible' and tic_ticket.categorytype='sat' and TargetValue='" + lsDeployId + "' and tic_log.dDateTime>'" + ldInstallationOn.ToString("yyyy-MM-ddTHH:mm:ss") + "' order by dDateTime desc", true);
                foreach (DataRow loKanbanRow in loSatVerdatList.Rows)
                {
                    writeToLogFile("58", ClueLogLevel._2_INFO);
                    DataRow loNewRow = loStages.NewRow();
                    loNewRow["id"] = Guid.NewGuid().ToString();
                    loNewRow["minutes"] = 100;
                    loNewRow["datestart"] = (DateTime)loKanbanRow["dDateTime"];
                    loNewRow["orderstatus"] = 58;
                    loNewRow["statusid"] = "a3b79d50-0aa5-4c23-8f8d-b879d569c8a7";
                    loStages.Rows.Add(loNewRow);
                }
                // A not compatible verdict on a SAT ticket becomes stage 57.
                DataTable loSatVerdatNotList = loDb.GetDataTable("select * from tic_ticket join tic_log on tic_log.TicketId=tic_ticket.id where (stype='satverdict' or stype='uatverdict') and svalue='not compatible' and tic_ticket.categorytype='sat' and TargetValue='" + lsDeployId + "' and tic_log.dDateTime>'" + ldInstallationOn.ToString("yyyy-MM-ddTHH:mm:ss") + "' order by dDateTime desc", true);
                foreach (DataRow loKanbanRow in loSatVerdatNotList.Rows)
                {
                    writeToLogFile("57", ClueLogLevel._2_INFO);
                    DataRow loNewRow = loStages.NewRow();
                    loNewRow["id"] = Guid.NewGuid().ToString();
                    loNewRow["minutes"] = 100;
                    loNewRow["datestart"] = (DateTime)loKanbanRow["dDateTime"];
                    loNewRow["orderstatus"] = 57;
                    loNewRow["statusid"] = "a3b79d50-0aa5-4c23-8f8d-b879d569c8a7";
                    loStages.Rows.Add(loNewRow);
                }


                writeToLogFile("select * from tic_ticket join tic_log on tic_log.TicketId=tic_ticket.id where tic_ticket.categorytype='uat' and TargetValue='" + lsDeployId + "' and tic_log.dDateTime>'" + ldInstallationOn.ToString("yyyy-MM-ddTHH:mm:ss") + "' order by dDateTime desc", ClueLogLevel._2_INFO);
                // The UAT list is read once and scanned twice: values ending in |20 become stage
                // 66 here, values ending in |10 become stage 50 in the next loop.
                DataTable loUATList = loDb.GetDataTable("select * from tic_ticket join tic_log on tic_log.TicketId=tic_ticket.id where tic_ticket.categorytype='uat' and TargetValue='" + lsDeployId + "' and tic_log.dDateTime>'" + ldInstallationOn.ToString("yyyy-MM-ddTHH:mm:ss") + "' order by dDateTime desc", true);
                foreach (DataRow loKanbanRow in loUATList.Rows)
                {

                    if (loKanbanRow["sValue"].ToString().EndsWith("|20"))//Acceptannce testing requested
                    {
                        writeToLogFile("20", ClueLogLevel._2_INFO);
                        DataRow loNewRow = loStages.NewRow();
                        loNewRow["id"] = Guid.NewGuid().ToString();
                        loNewRow["minutes"] = 100;
                        loNewRow["datestart"] = (DateTime)loKanbanRow["dDateTime"];
                        loNewRow["orderstatus"] = 66;
                        loNewRow["statusid"] = "a3b79d50-0aa5-4c23-8f8d-b879d569c8a7";
                        loStages.Rows.Add(loNewRow);
                    }
                }
                writeToLogFile("select * from tic_ticket join tic_log on tic_log.TicketId=tic_ticket.id where tic_ticket.categorytype='uat' and TargetValue='" + lsDeployId + "' and tic_log.dDateTime>'" + ldInstallationOn.ToString("yyyy-MM-ddTHH:mm:ss") + "' order by dDateTime desc", ClueLogLevel._2_INFO);
                foreach (DataRow loKanbanRow in loUATList.Rows)
                {

                    // A value such as 20|10 matches, while 10|10 is excluded by the second test.
                    if (loKanbanRow["sValue"].ToString().EndsWith("|10") && !loKanbanRow["sValue"].ToString().EndsWith("10|10"))//uat inprogress
                    {
                        writeToLogFile("20", ClueLogLevel._2_INFO);
                        DataRow loNewRow = loStages.NewRow();
                        loNewRow["id"] = Guid.NewGuid().ToString();
                        loNewRow["minutes"] = 100;
                        loNewRow["datestart"] = (DateTime)loKanbanRow["dDateTime"];
                        loNewRow["orderstatus"] = 50;
                        // The status id is lower-cased like the other literal ids in this method.
                        loNewRow["statusid"] = "BD31EDF7-6421-4C13-A390-8195CE3479AA".ToLower();
                        loStages.Rows.Add(loNewRow);
                    }
                }
                // A compatible UAT verdict on a UAT ticket becomes stage 68.
                DataTable loUATVerdatList = loDb.GetDataTable("select * from tic_ticket join tic_log on tic_log.TicketId=tic_ticket.id where stype='uatverdict' and svalue='compatible' and tic_ticket.categorytype='uat' and TargetValue='" + lsDeployId + "' and tic_log.dDateTime>'" + ldInstallationOn.ToString("yyyy-MM-ddTHH:mm:ss") + "' order by dDateTime desc", true);
                foreach (DataRow loKanbanRow in loUATVerdatList.Rows)
                {
                    writeToLogFile("68", ClueLogLevel._2_INFO);
                    DataRow loNewRow = loStages.NewRow();
                    loNewRow["id"] = Guid.NewGuid().ToString();
                    loNewRow["minutes"] = 100;
                    loNewRow["datestart"] = (DateTime)loKanbanRow["dDateTime"];
                    loNewRow["orderstatus"] = 68;
                    loNewRow["statusid"] = "a3b79d50-0aa5-4c23-8f8d-b879d569c8a7";
                    loStages.Rows.Add(loNewRow);
                }
                // A not compatible UAT verdict on a UAT ticket becomes stage 67.
                DataTable loUATVerdatNotList = loDb.GetDataTable("select * from tic_ticket join tic_log on tic_log.TicketId=tic_ticket.id where stype='uatverdict' and svalue='not compatible' and tic_ticket.categorytype='uat' and TargetValue='" + lsDeployId + "' and tic_log.dDateTime>'" + ldInstallationOn.ToString("yyyy-MM-ddTHH:mm:ss") + "' order by dDateTime desc", true);
                foreach (DataRow loKanbanRow in loUATVerdatNotList.Rows)
                {
                    writeToLogFile("67", ClueLogLevel._2_INFO);
                    DataRow loNewRow = loStages.NewRow();
                    loNewRow["id"] = Guid.NewGuid().ToString();
                    loNewRow["minutes"] = 100;
                    loNewRow["datestart"] = (DateTime)loKanbanRow["dDateTime"];
                    loNewRow["orderstatus"] = 67;
                    loNewRow["statusid"] = "a3b79d50-0aa5-4c23-8f8d-b879d569c8a7";
                    loStages.Rows.Add(loNewRow);
                }




            }

            //fix
            writeToLogFile("fix order", ClueLogLevel._2_INFO);
            // Each loop keeps the start of the last row Select returns for stage 64 and stage 66;
            // a stage that is absent keeps 2000-01-01.
            DateTime ldStatus64 = Convert.ToDateTime("2000-01-01");
            DateTime ldStatus66 = Convert.ToDateTime("2000-01-01");
            foreach (DataRow loRow in loStages.Select("orderstatus='64'"))
            {
                ldStatus64 = Convert.ToDateTime(loRow["datestart"]);
            }
            foreach (DataRow loRow in loStages.Select("orderstatus='66'"))
            {
                ldStatus66 = Convert.ToDateTime(loRow["datestart"]);
            }

            // A stage 66 earlier than stage 64 is moved to one minute after it; for 64 at 10:00
            // and 66 at 09:30, 66 becomes 10:01. With no stage 66, Select returns nothing,
            // indexing throws and the catch leaves the table unchanged.
            if (ldStatus66 < ldStatus64)
            {
                try
                {
                    loStages.Select("orderstatus='66'")[0]["datestart"] = ldStatus64.AddMinutes(1);
                }
                catch { }
            }


            // Rows are copied in start order so that row positions follow time, which the
            // index-based duration loop below relies on.
            DataTable loStagesOrdered = loStages.Clone();
            foreach (DataRow row in loStages.Select("", "datestart ASC"))
            {
                DataRow newrow = loStagesOrdered.NewRow();
                foreach (DataColumn dc in loStages.Columns)
                {
                    newrow[dc.ColumnName] = row[dc.ColumnName];
                }
                loStagesOrdered.Rows.Add(newrow);
            }

            //timeline exceptions
            foreach (DataRow loSyncOrderRow in loDb.GetDataTable("select * from obk_Log where stext like 'timelineexception:%' and order_id='" + escapeSqlValue(lsOrderId) + "'", true).Rows)
            {
                // Exception text is read as something[start]…[end]: splitting on '[' gives the
                // start in part 1 and the end in part 2, each cut at its ']'; a part that is
                // missing or unparsable leaves its date at 2000-01-01.
                writeToLogFile("kanban: found timelineexception", ClueLogLevel._2_INFO);
                DateTime ldDateStart = Convert.ToDateTime("2000-01-01");
                DateTime ldDateEnd = Convert.ToDateTime("2000-01-01");
                string lsDateStart = "";
                string lsDateEnd = "";
                try
                {
                    lsDateStart = loSyncOrderRow["sText"].ToString().Split(Convert.ToChar("["))[1];
                }
                catch (Exception e1) { }
                try
                {
                    lsDateStart = lsDateStart.Substring(0, lsDateStart.IndexOf("]"));
                }
                catch (Exception e1) { }
                try
                {
                    ldDateStart = Convert.ToDateTime(lsDateStart);
                }
                catch (Exception e1) { }
                try
                {
                    lsDateEnd = loSyncOrderRow["sText"].ToString().Split(Convert.ToChar("["))[2];
                }
                catch (Exception e1) { }
                try
                {
                    lsDateEnd = lsDateEnd.Substring(0, lsDateEnd.IndexOf("]"));
                }
                catch (Exception e1) { }
                try
                {
                    ldDateEnd = Convert.ToDateTime(lsDateEnd);
                }
                catch (Exception e1) { }
                writeToLogFile(lsDateStart, ClueLogLevel._2_INFO);
                writeToLogFile(lsDateEnd, ClueLogLevel._2_INFO);
                // Only exceptions with a start after 2000-01-01 become stage 90 rows; they are
                // appended unsorted and take their place when the table is sorted again below.
                if (ldDateStart > Convert.ToDateTime("2000-01-01"))
                {
                    TimeSpan loHours1 = (ldDateEnd) - (ldDateStart);

                    writeToLogFile("adding exception row", ClueLogLevel._2_INFO);
                    writeToLogFile("adding exception row " + ldDateStart.ToString(), ClueLogLevel._2_INFO);
                    DataRow loNewRow = loStagesOrdered.NewRow();
                    loNewRow["id"] = Guid.NewGuid().ToString();
                    loNewRow["minutes"] = 0;
                    // workingminutes starts as the negated span in hours, and the reset below sets
                    // it to 0 before durations are calculated.
                    loNewRow["workingminutes"] = -loHours1.TotalHours;
                    loNewRow["datestart"] = lsDateStart;
                    loNewRow["orderstatus"] = 90;
                    // This statusid marks the row as a timeline exception; later steps keep it,
                    // skip the status lookup and force the lead to the provider name.
                    loNewRow["statusid"] = "00000000-0000-0000-0000-000000000000";

                    loNewRow["lead"] = lsProvidername;

                    loStagesOrdered.Rows.Add(loNewRow);
                    writeToLogFile("integration row added", ClueLogLevel._2_INFO);
                }

            }
            //filter same status
            string lsOldStatus = "";
            // Consecutive rows with the same stage number are collapsed to the first of the run,
            // so the sequence 5, 5, 20, 20, 5 becomes 5, 20, 5.
            DataTable loStages2 = loStagesOrdered.Clone();
            foreach (DataRow row in loStagesOrdered.Select("", "datestart ASC"))
            {
                if (lsOldStatus != row["orderstatus"].ToString())
                {
                    DataRow newrow = loStages2.NewRow();
                    foreach (DataColumn dc in loStages.Columns)
                    {
                        newrow[dc.ColumnName] = row[dc.ColumnName];
                    }
                    loStages2.Rows.Add(newrow);
                }
                lsOldStatus = row["orderstatus"].ToString();
            }
            // Durations are recomputed from scratch: each row gets the time until the next row's
            // start, in minutes and in the working-hour minutes getBusinessHours returns for the
            // hours 8 to 17.
            foreach (DataRow loRow in loStages2.Rows)
            {
                loRow["minutes"] = 0;
                loRow["workingminutes"] = 0;
            }
            if (loStages2.Rows.Count > 0)
            {
                try
                {
                    // For starts at 08:00, 09:30 and 11:00 the first two rows get 90 minutes each;
                    // an exception partway through stops the loop and leaves the remaining rows at
                    // 0.
                    for (int ii = 1; ii < loStages2.Rows.Count; ii++)
                    {
                        loStages2.Rows[ii - 1]["minutes"] = Convert.ToInt64((Convert.ToDateTime(loStages2.Rows[ii]["datestart"]) - Convert.ToDateTime(loStages2.Rows[ii - 1]["datestart"])).TotalMinutes);
                        loStages2.Rows[ii - 1]["workingminutes"] = getBusinessHours(Convert.ToDateTime(loStages2.Rows[ii - 1]["datestart"]), Convert.ToDateTime(loStages2.Rows[ii]["datestart"]), 8, 17).TotalMinutes;
                    }
                }
                catch { }
            }
            // The last stage is 0 long when the latest order status id is one of these three
            // values; otherwise it runs until ldTo. An empty table makes the index -1, and the
            // catch skips the step.
            try
            {
                if (lsOldStatusId.ToLower() == "13b851f8-10dd-4d5b-83ab-ea8f62f1d188" || lsOldStatusId.ToLower() == "96a5b757-674a-4c37-b95c-d2cfa3ad256a" || lsOldStatusId.ToLower() == "25a971bf-09ba-4c8b-95f9-a6022041cc9e")
                {
                    loStages2.Rows[loStages2.Rows.Count - 1]["minutes"] = 0;
                    loStages2.Rows[loStages2.Rows.Count - 1]["workingminutes"] = 0;
                }
                else
                {
                    loStages2.Rows[loStages2.Rows.Count - 1]["minutes"] = Convert.ToInt64((ldTo - Convert.ToDateTime(loStages2.Rows[loStages2.Rows.Count - 1]["datestart"])).TotalMinutes);
                    loStages2.Rows[loStages2.Rows.Count - 1]["workingminutes"] = getBusinessHours(Convert.ToDateTime(loStages2.Rows[loStages2.Rows.Count - 1]["datestart"]), ldTo, 8, 17).TotalMinutes;
                }
            }
            catch (Exception e1)
            {
            }

            // Sums all durations for the percentage step and replaces each non-exception row's
            // statusid with the lookup by stage number, leaving it empty when the number is not in
            // the status table.
            long lngTotalTime = 0;
            foreach (DataRow loRow in loStages2.Rows)
            {
                lngTotalTime += (long)loRow["minutes"];
                if (loRow["statusid"].ToString() != "00000000-0000-0000-0000-000000000000")
                {
                    loRow["statusid"] = "";
                    try
                    {
                        loRow["statusid"] = loStatusTable.Select("iorder='" + loRow["orderstatus"].ToString() + "'")[0]["orderstatus_id"].ToString();
                    }
                    catch (Exception e1) { }
                }
                // The colour comes from the resolved statusid, so a row whose lookup failed gets
                // the colour GetColorForOrderStatus returns for an empty string.
                loRow["color"] = clsString.GetColorForOrderStatus(loRow["statusid"].ToString());
                lsOldStatus = loRow["orderstatus"].ToString();
            }

            // percent is minutes times 100 over the total, for example 30 of 120 gives 25; when
            // every duration is 0 the floating-point division yields NaN instead of throwing.
            foreach (DataRow loRow in loStages2.Rows)
            {
                loRow["percent"] = 0;
                try
                {
                    loRow["percent"] = Convert.ToDouble(loRow["minutes"]) * Convert.ToDouble((double)100) / Convert.ToDouble(lngTotalTime);
                }
                catch (Exception e1) { }
                // -1 means no SLA; a setting named slaorderstatus1_ followed by the stage number
                // gives the allowed hours, and a non-numeric value is caught and leaves -1.
                loRow["sla"] = -1;
                loRow["slaresult"] = -1;
                try
                {
                    foreach (DataRow rowSLA in loRubyTable.Select("[sname]='slaorderstatus1_" + loRow["orderstatus"].ToString() + "'"))
                    {
                        loRow["sla"] = Convert.ToInt32(rowSLA["svalue"].ToString());
                    }
                }
                catch (Exception rex) { }
                // Minutes are converted to whole hours by integer division, so with an SLA of 4,
                // 300 minutes (5 hours) sets slaresult to 1 and 299 minutes (4 hours) does not.
                if (Convert.ToInt32(loRow["sla"]) > 0 && ((long)loRow["minutes"] / 60) > (int)loRow["sla"])
                {
                    loRow["slaresult"] = 1;
                }

                // The lead is taken from GetLeadFromStatus for the stage number, except that
                // exception rows always get the provider name.
                loRow["lead"] = clsString.GetLeadFromStatus(Convert.ToInt32(loRow["orderstatus"]), lsProvidername, loMetaTable);
                if (loRow["statusid"].ToString() == "00000000-0000-0000-0000-000000000000")
                {
                    loRow["lead"] = lsProvidername;
                }
                writeToLogFile("lead: " + loRow["orderstatus"].ToString() + ": " + loRow["lead"].ToString(), ClueLogLevel._2_INFO);
            }

            // Once a row's stage number equals lsHardSLACut, that row and every later row get
            // realworkingminutes 0; for stages 5, 50, 64 with a cut of 50 only stage 5 keeps its
            // working minutes, and an empty cut keeps them all.
            bool lbContributeToTotalSLA = true;
            foreach (DataRow loRow in loStages2.Rows)
            {
                if (lsHardSLACut != "" && loRow["orderstatus"].ToString() == lsHardSLACut)
                {
                    lbContributeToTotalSLA = false;
                }
                loRow["realworkingminutes"] = 0;
                if (lbContributeToTotalSLA)
                {
                    loRow["realworkingminutes"] = loRow["workingminutes"];
                }
            }

            // The session's isolation level is restored before disconnecting; the collapsed stage
            // table is returned.
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDb.Connected = false;
            loDb = null;

            return loStages2;
        }

        #endregion documentation
    }
}
