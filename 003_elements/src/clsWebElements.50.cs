/*
 * Builds data tables and HTML fragments for several admin pages: a robot test's ticket header and
 * snapshot file list, broker computers, agent versions and buildings. Each data method opens a
 * clsDB connection, switches to READ UNCOMMITTED, and runs queries built as strings with literals
 * passed through sqlEscapeLiteral. It adds derived rows or helper columns, then sets READ
 * COMMITTED again and disconnects. The matching HTML method takes that table and writes table
 * markup with row colors alternating between #eeeeee and #ffffff; some rows carry onclick handlers
 * whose argument is a JSON object written as a string. Several methods load the second table of
 * content\menu.xml under the map path as the translation table for clsString.TranslateItem, and
 * use an empty table when the file is missing or unreadable.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.IO;
using System.Xml.Serialization;
using System.Text;
using System.Security.Cryptography;
using System.Web.SessionState;
using Microsoft.VisualBasic;
using System.Linq;
using OfficeOpenXml;

using System.IO.Compression;


using System.IdentityModel.Tokens.Jwt;

using DataTable = System.Data.DataTable;



namespace elements 
{
	public partial class clsWebElements 
	{

        /// <summary>
        /// Returns a two-column name/value table for a robot test's ticket header. tic_TicketMeta
        /// rows named uattestid map the test id to a ticket id, and that ticket's status becomes a
        /// row named Status.
        /// </summary>
        public static System.Data.DataTable robotreportGetDataTicketHeader(string lsTestId, string lsConnectionString, string lsLanguage, string lsMapPath)
        {
            // The name and value columns are what robotreportGetHTMLTicketHeader reads from each
            // row of its loTable argument.
            System.Data.DataTable loReturn = new System.Data.DataTable();
            loReturn.Columns.Add("name", typeof(string));
            loReturn.Columns.Add("value", typeof(string));

            System.Data.DataTable loMenu = new System.Data.DataTable();

            // The menu file is optional: when it is absent, or ReadXml or the table lookup throws,
            // the empty catch leaves loMenu as an empty DataTable.
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml") == true)
            { 
                try
                {
                    System.Data.DataSet loDataSet = new System.Data.DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    // Only the DataSet's second table (index 1) is kept; a file that yields a
                    // single table throws here and lands in the empty catch.
                    loMenu = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }


            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            // Dirty reads are enabled for the SELECTs that follow on this connection; READ
            // COMMITTED is set again before disconnecting.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // A row matches only when sName is uattestid and sValue equals the escaped test id.
            System.Data.DataTable loStatus = loDB.GetDataTable("SELECT * FROM tic_TicketMeta where [sName]='uattestid' AND [sValue]='" + sqlEscapeLiteral(lsTestId) + "'", true);
          
            string lsTicketId = "";
            // With several matching meta rows the last one wins, because each pass overwrites
            // lsTicketId; with none it stays empty and the next query looks for an empty id.
            foreach (System.Data.DataRow drTable in loStatus.Rows)
            {
                lsTicketId = drTable["ticketid"].ToString();
            }

            System.Data.DataRow loRow = loReturn.NewRow();

            // Each returned ticket row adds one Status row, so an id that matches no ticket gives
            // an empty result table.
            System.Data.DataTable loTable = loDB.GetDataTable("SELECT * FROM tic_Ticket where [id]='" + sqlEscapeLiteral(lsTicketId) + "'", true);
            foreach (System.Data.DataRow drTable in loTable.Rows)
            {
                loRow = loReturn.NewRow();
                loRow["name"] = "Status";
                loRow["value"] = drTable["status"].ToString();
                loReturn.Rows.Add(loRow);
            }

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            
            return loReturn;
        }

        /// <summary>
        /// Renders the ticket header as one table. A first row holds a ticket drop-down filled from
        /// loPossibleTicketTable, with id as the value and ticketnumber as the text, plus an edit
        /// button. Then comes one row per name/value pair of loTable, and last a row with the
        /// assignee's text.
        /// </summary>
        public static string robotreportGetHTMLTicketHeader(
            string lsClientId,
            string lsSelectedTicket,
            string lsAssigneeId, 
            string lsOwnerLogin,
            System.Data.DataTable loTable, 
            System.Data.DataTable loPossibleTicketTable, 
            System.Data.DataTable loAssigneeTable, 
            System.Data.DataTable loOwnerTable, 
            string lsLanguage, 
            string lsApplicationPath, 
            string lsMapPath)
        {

            System.Text.StringBuilder loStringBuilder = new System.Text.StringBuilder();

            System.Data.DataTable loMenu = new System.Data.DataTable();

            // Translations are loaded the same way as in robotreportGetDataTicketHeader; the
            // TranslateItem calls below receive the empty table when the file is absent.
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml") == true)
            {           
                try
                {
                    System.Data.DataSet loDataSet = new System.Data.DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loMenu = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }


            string lsBGcolor = "#ffffff";
            // lsBGcolor starts white and is flipped at once, so the ticket row is #eeeeee and each
            // later row flips again. With two loTable rows the colors run #eeeeee for the ticket
            // row, then #ffffff and #eeeeee, then #ffffff for the assignee row.
            if (lsBGcolor == "#eeeeee") { lsBGcolor = "#ffffff"; } else { lsBGcolor = "#eeeeee"; }
            loStringBuilder.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");


            loStringBuilder.AppendLine("<tr style='background-color: " + lsBGcolor + "; height: 36px;'>");
            loStringBuilder.AppendLine("<td style='width: 35%;'>Ticket</td>");
            loStringBuilder.AppendLine("<td style='width: 65%;'>");

                loStringBuilder.AppendLine("<select style='width: 100%' class='chosen'>");
                // The empty first option is what stays shown when lsSelectedTicket matches no id
                // in the list.
                loStringBuilder.AppendLine("<option value=''></option>");

                foreach (System.Data.DataRow drTable in loPossibleTicketTable.Rows)
                {
                    string lsSelected = " ";
                    // Selection is an exact string comparison of the row id with lsSelectedTicket.
                    if (drTable["id"].ToString() == lsSelectedTicket)
                    {
                        lsSelected = " selected ";
                    }

                    loStringBuilder.AppendLine("<option value='" + drTable["id"].ToString() + "' " + lsSelected + " >" + drTable["ticketnumber"].ToString() + "</option>");

                }

                loStringBuilder.AppendLine("</select>");
           

            loStringBuilder.AppendLine("</td>");
            loStringBuilder.AppendLine("<td style='width: 36px;'>");
            // The C# escapes yield \" inside a double-quoted JavaScript string, so
            // ticketpropertyclick receives the text
            // {"clientid":"…","ticketid":"…","language":"…"}. The tooltip is the library
            // translation of edit.
            loStringBuilder.AppendLine("<div class='divButton' onclick='ticketpropertyclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + lsSelectedTicket + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' ><img src='" + lsApplicationPath + "/Content/images/tickets.svg' title='" + clsString.TranslateItem("edit", "library", lsLanguage, ref loMenu) + "' style='width: 22px; height: 22px;' /></div>");
            loStringBuilder.AppendLine("</td>");
            loStringBuilder.AppendLine("</tr>");

            // Each name/value row spans the drop-down and button columns with colspan 2.
            foreach (System.Data.DataRow drTable in loTable.Rows)
            {
                if (lsBGcolor == "#eeeeee") { lsBGcolor = "#ffffff"; } else { lsBGcolor = "#eeeeee"; }

                loStringBuilder.AppendLine("<tr style='background-color: " + lsBGcolor + "; height: 36px;'>");
                loStringBuilder.AppendLine("<td style='width: 35%;'>" + drTable["name"].ToString() + " </td>");
                loStringBuilder.AppendLine("<td style='width: 65%;' colspan='2'>" + drTable["value"].ToString() + " </td>");
                loStringBuilder.AppendLine("</tr>");
            }

            if (lsBGcolor == "#eeeeee") { lsBGcolor = "#ffffff"; } else { lsBGcolor = "#eeeeee"; }

            loStringBuilder.AppendLine("<tr style='background-color: " + lsBGcolor + "; height: 36px;'>");
            loStringBuilder.AppendLine("<td style='width: 35%;'>" + clsString.TranslateItem("assignee", "global", lsLanguage, ref loMenu) + "</td>");

            loStringBuilder.AppendLine("<td style='width: 65%;' colspan='2'>");

            // An assignee row matches when its value equals lsAssigneeId prefixed with asp, ext or
            // ads; for lsAssigneeId 42 a row valued ext42 matches. An empty lsAssigneeId never
            // matches and leaves the cell empty. Several matching rows each append their text.
            foreach (System.Data.DataRow drTable in loAssigneeTable.Rows)
            {
                string loValue = drTable["value"].ToString();
                string loText = drTable["text"].ToString();
                string loImage = drTable["image"].ToString();

                string lsSelected = " ";
                if ((lsAssigneeId != "") && ("asp" + lsAssigneeId == drTable["value"].ToString()))
                {
                    lsSelected = " selected ";
                }
                if ((lsAssigneeId != "") && ("ext" + lsAssigneeId == drTable["value"].ToString()))
                {
                    lsSelected = " selected ";
                }
                if ((lsAssigneeId != "") && ("ads" + lsAssigneeId == drTable["value"].ToString()))
                {
                    lsSelected = " selected ";
                }

                if (lsSelected == " selected ")
                {
                    loStringBuilder.AppendLine(loText);
                }
            }

            loStringBuilder.AppendLine("</td>");
            loStringBuilder.AppendLine("</tr>");


            if (lsBGcolor == "#eeeeee") { lsBGcolor = "#ffffff"; } else { lsBGcolor = "#eeeeee"; }
            loStringBuilder.AppendLine("</table>");


            return loStringBuilder.ToString();
        }


        /// <summary>
        /// Lists the downloadable result files of a robot test from pe_robotsnapshot. For each row
        /// of object type snapshot it adds an Application Snapshot entry. Then, still inside that
        /// loop, it queries the test's prefdff, updatedff, uninstalldff and log rows and adds one
        /// entry for each. With one snapshot row the order is snapshot, previous, update,
        /// uninstall, logs. With no snapshot row the table stays empty even if the other kinds
        /// exist.
        /// </summary>
        public static System.Data.DataTable robotreportGetDataSnapshot(string lsTestId, string lsDeployId, string lsClientId, string lsConnectionString, string lsApplicationPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;

            // TimeOut is not set on this connection, unlike the other data methods.
            loDB.Connected = true;

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            System.Data.DataTable loSnapshots = loDB.GetDataTable("SELECT * FROM [pe_robotsnapshot] WHERE [test_id]='" + sqlEscapeLiteral(lsTestId) + "' and sobjecttype='snapshot'", true);


            // InstallSize, FileCount and RegistryCount are Int64. Only snapshot entries get
            // InstallSize and RegistryCount, both 0; every other cell of these columns stays
            // DBNull, which robotreportGetHTMLSnapshot prints as empty text.
            System.Data.DataTable loTableReturn = new System.Data.DataTable();
            loTableReturn.Columns.Add("snapshot_id", typeof(string));
            loTableReturn.Columns.Add("shelper_title", typeof(string));
            loTableReturn.Columns.Add("shelper_image", typeof(string));
            loTableReturn.Columns.Add("shelper_url", typeof(string));
            loTableReturn.Columns.Add("InstallSize", typeof(Int64));
            loTableReturn.Columns.Add("FileCount", typeof(Int64));
            loTableReturn.Columns.Add("RegistryCount", typeof(Int64));

            foreach (System.Data.DataRow drSnapshot in loSnapshots.Rows)
            {
                Int64 lsRegIn = 0;
                Int64 lsDotNetIn = 0;

                System.Data.DataRow loRow = loTableReturn.NewRow();
                // Every output row gets a new GUID in snapshot_id; the stored snapshot_id of the
                // database row is used only to build the file name in shelper_url.
                loRow["snapshot_id"] = System.Guid.NewGuid().ToString();
                // The URL is the application path, the client's installrobotsnapshot folder, the
                // stored id, and an extension for the kind of file: .dff here, and .prevdff,
                // .updatedff, .uninstalldff or .log below.
                loRow["shelper_url"] = lsApplicationPath + "/FentatiaData/Clients/" + lsClientId + "/installrobotsnapshot/" + drSnapshot["snapshot_id"].ToString() + ".dff";
                loRow["shelper_image"] = "file_dff.svg";
                loRow["shelper_title"] = "Application Snapshot";
                loRow["InstallSize"] = lsDotNetIn;
                loRow["RegistryCount"] = lsRegIn;

                loTableReturn.Rows.Add(loRow);



                // This query and the three after it run again on every pass of the outer loop, so
                // with two snapshot rows each of their entries appears twice.
                System.Data.DataTable loSnapshotsPref = loDB.GetDataTable("SELECT * FROM [pe_robotsnapshot] WHERE [test_id]='" + sqlEscapeLiteral(lsTestId) + "' and sobjecttype='prefdff'", true);
                foreach (System.Data.DataRow drSnapshot2 in loSnapshotsPref.Rows)
                {
                    System.Data.DataRow loRow2 = loTableReturn.NewRow();
                    loRow2["snapshot_id"] = System.Guid.NewGuid().ToString();
                    loRow2["shelper_url"] = lsApplicationPath + "/FentatiaData/Clients/" + lsClientId + "/installrobotsnapshot/" + drSnapshot2["snapshot_id"].ToString() + ".prevdff";
                    loRow2["shelper_image"] = "file_dff.svg";
                    loRow2["shelper_title"] = "After Previous";

                    loTableReturn.Rows.Add(loRow2);
                }


                System.Data.DataTable loSnapshotsUpdate = loDB.GetDataTable("SELECT * FROM [pe_robotsnapshot] WHERE [test_id]='" + sqlEscapeLiteral(lsTestId) + "' and sobjecttype='updatedff'", true);
                foreach (System.Data.DataRow drSnapshot2 in loSnapshotsUpdate.Rows)
                {
                    System.Data.DataRow loRow2 = loTableReturn.NewRow();
                    loRow2["snapshot_id"] = System.Guid.NewGuid().ToString();
                    loRow2["shelper_url"] = lsApplicationPath + "/FentatiaData/Clients/" + lsClientId + "/installrobotsnapshot/" + drSnapshot2["snapshot_id"].ToString() + ".updatedff";
                    loRow2["shelper_image"] = "file_dff.svg";
                    loRow2["shelper_title"] = "After Update";

                    loTableReturn.Rows.Add(loRow2);
                }


                System.Data.DataTable loSnapshotsUninstall = loDB.GetDataTable("SELECT * FROM [pe_robotsnapshot] WHERE [test_id]='" + sqlEscapeLiteral(lsTestId) + "' and sobjecttype='uninstalldff'", true);
                foreach (System.Data.DataRow drSnapshot2 in loSnapshotsUninstall.Rows)
                {
                    System.Data.DataRow loRow2 = loTableReturn.NewRow();
                    loRow2["snapshot_id"] = System.Guid.NewGuid().ToString();
                    loRow2["shelper_url"] = lsApplicationPath + "/FentatiaData/Clients/" + lsClientId + "/installrobotsnapshot/" + drSnapshot2["snapshot_id"].ToString() + ".uninstalldff";
                    loRow2["shelper_image"] = "file_dff.svg";
                    loRow2["shelper_title"] = "Application Uninstall";

                    loTableReturn.Rows.Add(loRow2);
                }


                System.Data.DataTable loSnapshotsLog = loDB.GetDataTable("SELECT * FROM [pe_robotsnapshot] WHERE [test_id]='" + sqlEscapeLiteral(lsTestId) + "' and sobjecttype='log'", true);
                foreach (System.Data.DataRow drSnapshot2 in loSnapshotsLog.Rows)
                {
                    System.Data.DataRow loRow2 = loTableReturn.NewRow();
                    loRow2["snapshot_id"] = System.Guid.NewGuid().ToString();
                    loRow2["shelper_url"] = lsApplicationPath + "/FentatiaData/Clients/" + lsClientId + "/installrobotsnapshot/" + drSnapshot2["snapshot_id"].ToString() + ".log";
                    loRow2["shelper_image"] = "file_dff.svg";
                    // Log entries take their title from the sParameter column rather than a fixed
                    // label.
                    loRow2["shelper_title"] = drSnapshot2["sParameter"].ToString();

                    loTableReturn.Rows.Add(loRow2);
                }


            }



            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            return loTableReturn;
        }




        /// <summary>
        /// Renders the rows of robotreportGetDataSnapshot. Each row holds a linked file icon, the
        /// title, InstallSize and a delete button. The heading is written only when rows exist; an
        /// empty input still yields an empty table element.
        /// </summary>
        public static string robotreportGetHTMLSnapshot(System.Data.DataTable loTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            System.Text.StringBuilder loStringBuilder = new System.Text.StringBuilder();

            System.Data.DataTable loMenu = new System.Data.DataTable();

            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml") == true)
            {           
                try
                {
                    System.Data.DataSet loDataSet = new System.Data.DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loMenu = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            
            if (loTable.Rows.Count > 0)
            {
                loStringBuilder.AppendLine("<h2>Testcenter: Installation</h2><br />");
            }



            // Starting white and flipping before each row makes the first row #eeeeee.
            string lsBGcolor = "#ffffff";

            loStringBuilder.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            foreach (System.Data.DataRow drTable in loTable.Rows)
            {
                if (lsBGcolor == "#eeeeee") { lsBGcolor = "#ffffff"; } else { lsBGcolor = "#eeeeee"; }


                loStringBuilder.AppendLine("<tr style='background-color: " + lsBGcolor + "; height: 36px;'>");
                // The file icon is loaded from a fixed /fragments2 image path, while the delete
                // icon below uses lsApplicationPath.
                loStringBuilder.AppendLine("<td style='width: 36px;'><a href='" + drTable["shelper_url"].ToString() + "'><img src='/fragments2/content/images/" + drTable["shelper_image"].ToString() + "' style='width: 22px; height: 22px;' /></a></td>");
                loStringBuilder.AppendLine("<td>" + drTable["shelper_title"].ToString()  + " </td>");
                loStringBuilder.AppendLine("<td>" + drTable["InstallSize"].ToString()  + " </td>");
                // The delete button passes the row's snapshot_id, which is the GUID generated for
                // that output row, as testid in the JSON argument of robottestdeleteitemclick.
                loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='robottestdeleteitemclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"testid\\\":\\\"" + drTable["snapshot_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loMenu) + "' style='width: 22px; height: 22px;' /></div></td>");
                loStringBuilder.AppendLine("</tr>");
            }
            loStringBuilder.AppendLine("</table>");

            return loStringBuilder.ToString();
        }



        /// <summary>
        /// Reads every broker computer of a client and adds two columns. shelper_online holds an
        /// icon path chosen from the last ping time; shelper_searchtag is the column that
        /// agentsGetHTMLBrokerService appends after the computer name.
        /// </summary>
        public static System.Data.DataTable agentsGetDataBrokerService(string lsClientId, string lsConnectionString)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Sorting by sComputerName here sets the row order that agentsGetHTMLBrokerService
            // renders.
            System.Data.DataTable loReturn = loDB.GetDataTable("SELECT * FROM pe_BrokerComputer WHERE [client_id]='" + sqlEscapeLiteral(lsClientId) + "' ORDER BY [sComputerName] ASC", true);
            loReturn.Columns.Add("shelper_online", typeof(string));
            loReturn.Columns.Add("shelper_searchtag", typeof(string));

            foreach (System.Data.DataRow drReturn in loReturn.Rows)
            {
                // This 500-days-ago default remains when dLastPing is DBNull or not a DateTime,
                // because the cast then throws; such a computer always shows as offline.
                DateTime loDate = DateTime.Now.AddDays(-500);

                try
                {
                    loDate = (DateTime) drReturn["dLastPing"];

                    
                }
                catch
                { }

                // Online means pinged within the last 15 minutes: with a ping at 10:00 the
                // power_on icon shows until just before 10:15, and from 10:15 on power_off shows.
                if (loDate.AddMinutes(15) > DateTime.Now)
                {
                    // The ~ prefix is replaced by /fragments2 when agentsGetHTMLBrokerService
                    // renders the icon.
                    drReturn["shelper_online"] = "~/Content/images/power_on.svg";
                }
                else
                {
                    drReturn["shelper_online"] = "~/Content/images/power_off.svg";
                }
            }

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            return loReturn;
        }

        /// <summary>
        /// Renders broker computers in a 300px scrolling box: a grey header row, then one row per
        /// computer with its online icon, its encoded name followed by the searchtag markup, and
        /// its encoded version.
        /// </summary>
        public static string agentsGetHTMLBrokerService(System.Data.DataTable loDataTable, string lsClientId, string lsLanguage)
        {
            System.Text.StringBuilder loStringBuilder = new System.Text.StringBuilder();

            string lsBGcolor = "#ffffff";

            loStringBuilder.AppendLine("<div style='height: 300px; width: 100%; overflow-y: scroll;'>");
            loStringBuilder.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            loStringBuilder.AppendLine("<tr style='background-color: #cccccc; height: 36px;'>");
            loStringBuilder.AppendLine("<td style='width: 36px;'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;'></td>");
            loStringBuilder.AppendLine("<td>Name</td>");
            loStringBuilder.AppendLine("<td>Version</td>");
            loStringBuilder.AppendLine("</tr>");

            foreach (System.Data.DataRow drTable in loDataTable.Rows)
            {
                // The flip comes before each row, so data rows start at #eeeeee below the #cccccc
                // header.
                if (lsBGcolor == "#eeeeee") { lsBGcolor = "#ffffff"; } else { lsBGcolor = "#eeeeee"; }

                loStringBuilder.AppendLine("<tr style='background-color: " + lsBGcolor + "; height: 36px;'>");
                // Double quotes in the icon path become single quotes and ~ becomes /fragments2,
                // so ~/Content/images/power_on.svg is rendered as
                // /fragments2/Content/images/power_on.svg.
                loStringBuilder.AppendLine("<td style='width: 36px;'><img src='" + drTable["shelper_online"].ToString().Replace("\"", "'").Replace("~", "/fragments2") + "' style='width: 22px; height: 22px;'></td>");
                // shelper_searchtag is appended as raw markup after the encoded name; a DBNull
                // value adds an empty string.
                loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(drTable["sComputerName"].ToString()) + drTable["shelper_searchtag"].ToString() + "</td>");
                loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(drTable["sVersion"].ToString()) + "</td>");
                loStringBuilder.AppendLine("</tr>");
            }

            loStringBuilder.AppendLine("</table>");
            loStringBuilder.AppendLine("</div>");

            return loStringBuilder.ToString();
        }


        /// <summary>
        /// Builds a client's agent version list. Rows from pe_AgentVersion and trc_AgentVersion,
        /// each joined to ud_ReleaseClient, are merged into one table, and an updater row is added
        /// when the client's updater zip exists. Each row then gets helper columns: status,
        /// computer counts and names for deliveries and traces agents, a download link, and a
        /// default marker.
        /// </summary>
        public static System.Data.DataTable agentsGetDataAgents(string lsClientId, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;


            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            System.Data.DataTable loDifferentTable1 = loDB.GetDataTable("SELECT * FROM [pe_AgentVersion] JOIN [ud_ReleaseClient] ON [pe_AgentVersion].[Id]=[ud_ReleaseClient].[agent_id] WHERE [client_id]='" + sqlEscapeLiteral(lsClientId) + "' ORDER BY [Name] DESC", true);
            System.Data.DataTable loDifferentTable2 = loDB.GetDataTable("SELECT * FROM [trc_AgentVersion] JOIN [ud_ReleaseClient] ON [trc_AgentVersion].[Id]=[ud_ReleaseClient].[agent_id] WHERE [client_id]='" + sqlEscapeLiteral(lsClientId) + "' ORDER BY [Name] DESC", true);

            // Clone copies only the schema of the first result, so both result sets are stored in
            // the column layout of the pe_AgentVersion join.
            System.Data.DataTable loTable = loDifferentTable1.Clone();

            foreach (System.Data.DataRow drSigningP in loDifferentTable1.Rows)
            {
                System.Data.DataRow loNewRow = loTable.NewRow();

                foreach (System.Data.DataColumn dcSigningP in loNewRow.Table.Columns)
                {
                    loNewRow[dcSigningP.ColumnName] = drSigningP[dcSigningP.ColumnName];
                }

                loTable.Rows.Add(loNewRow);
            }

            // Values are copied by column name, so a column of the first result that is missing
            // from the second makes the DataRow indexer throw.
            foreach (System.Data.DataRow drSigningP in loDifferentTable2.Rows)
            {
                System.Data.DataRow loNewRow = loTable.NewRow();

                foreach (System.Data.DataColumn dcSigningP in loNewRow.Table.Columns)
                {
                    loNewRow[dcSigningP.ColumnName] = drSigningP[dcSigningP.ColumnName];
                }

                loTable.Rows.Add(loNewRow);
            }


            // The updater row gets random GUIDs for table_id, id and agent_id, increment 0,
            // isDefault 1 and agenttype updater; every column not set here stays DBNull.
            if (System.IO.File.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\cluebizupdater\cluebizupdater.zip") == true)
            {
                System.Data.DataRow loNewRow = loTable.NewRow();
                loNewRow["table_id"] = System.Guid.NewGuid().ToString();
                loNewRow["id"] = System.Guid.NewGuid().ToString();
                loNewRow["agent_id"] = System.Guid.NewGuid().ToString();
                loNewRow["client_id"] = lsClientId;
                loNewRow["increment"] = 0;
                loNewRow["isDefault"] = 1;
                loNewRow["agenttype"] = "updater";

                loTable.Rows.Add(loNewRow);
            }




            // These columns are added after all rows exist, so every row starts with DBNull in
            // them. DBNull.ToString() is empty, which lets the name lists below be built by plain
            // concatenation.
            loTable.Columns.Add("shelper_status", typeof(string));
            loTable.Columns.Add("ihelper_count", typeof(string));
            loTable.Columns.Add("ihelper_countoff", typeof(string));
            loTable.Columns.Add("shelper_count", typeof(string));
            loTable.Columns.Add("shelper_countoff", typeof(string));
            loTable.Columns.Add("shelper_default", typeof(string));
            loTable.Columns.Add("agentdownload", typeof(string));
            loTable.Columns.Add("shelper_searchtag", typeof(string));
            
            // Select with an empty filter returns all rows, ordered by name descending, as an
            // array; writes go to the rows of loTable, whose own order does not change.
            foreach (System.Data.DataRow drReturn in loTable.Select("", "name desc"))
            {
                drReturn["shelper_count"] = "";

                // lsScriptFile stays empty for any agenttype other than deliveries and traces, and
                // File.Exists on an empty path returns false.
                string lsScriptFile = "";
                drReturn["ihelper_count"] = 0;

                drReturn["agentdownload"] = "";

                // For deliveries agents, the query counts the client's non-deleted computers whose
                // DeliveriesAgentVersion equals this row's id.
                if (drReturn["agenttype"].ToString() == "deliveries")
                {
                    lsScriptFile = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\deliveries\deliveries_" + drReturn["Id"].ToString() + ".zip";


                    int liCount = 0;
                    int liCountOff = 0;
                    System.Data.DataTable loDifferentTable3 = loDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [clientid]='" + sqlEscapeLiteral(lsClientId) + "' AND [DeliveriesAgentVersion]='" + sqlEscapeLiteral(drReturn["id"].ToString()) + "' AND ([Deleted] IS NULL OR [Deleted]=0)", true);

                    foreach (System.Data.DataRow drSigningP in loDifferentTable3.Rows)
                    {
                        liCount = liCount + 1;
                        DateTime loDate = DateTime.Now.AddDays(-200);

                        try
                        {
                            // A null value converts to DateTime.MinValue, and a DBNull or
                            // unparsable value throws and keeps the 200-days-ago default; either
                            // way the computer counts as offline.
                            loDate = Convert.ToDateTime(drSigningP["DeliveriesLastPingDate"]);
                        }
                        catch
                        { }

                        // Offline means no ping in the last 7 days. For example, computers A, B
                        // and C, with B last pinged 10 days ago, give ihelper_count 3,
                        // ihelper_countoff 1, shelper_count A;B;C; and shelper_countoff B;.
                        if (DateTime.Now.AddDays(-7) > loDate)
                        {
                            drReturn["shelper_countoff"] = drReturn["shelper_countoff"].ToString() + drSigningP["Name"].ToString() + ";";

                            liCountOff++;
                        }

                        drReturn["shelper_count"] = drReturn["shelper_count"].ToString() + drSigningP["Name"].ToString() + ";";
                    }


                    drReturn["ihelper_count"] = liCount.ToString();
                    drReturn["ihelper_countoff"] = liCountOff.ToString();
                }



                // Traces agents are counted in the same way, using TracesAgentVersion,
                // TracesLastPingDate and the traces folder.
                if (drReturn["agenttype"].ToString() == "traces")
                {
                    lsScriptFile = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\traces\traces_" + drReturn["Id"].ToString() + ".zip";

                    int liCount = 0;
                    int liCountOff = 0;
                    System.Data.DataTable loDifferentTable3 = loDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [clientid]='" + sqlEscapeLiteral(lsClientId) + "' AND [TracesAgentVersion]='" + sqlEscapeLiteral(drReturn["id"].ToString()) + "' AND ([Deleted] IS NULL OR [Deleted]=0)", true);

                    foreach (System.Data.DataRow drSigningP in loDifferentTable3.Rows)
                    {
                        liCount = liCount + 1;
                        DateTime loDate = DateTime.Now.AddDays(-200);

                        try
                        {
                            loDate = Convert.ToDateTime(drSigningP["TracesLastPingDate"]);
                        }
                        catch
                        { }

                        if (DateTime.Now.AddDays(-7) > loDate)
                        {
                            drReturn["shelper_countoff"] = drReturn["shelper_countoff"].ToString() + drSigningP["Name"].ToString() + ";";

                            liCountOff++;
                        }

                        drReturn["shelper_count"] = drReturn["shelper_count"].ToString() + drSigningP["Name"].ToString() + ";";
                    }


                    drReturn["ihelper_count"] = liCount.ToString();
                    drReturn["ihelper_countoff"] = liCountOff.ToString();
                }

                // Updater rows get a fixed updater zip link; it is never replaced below, because
                // their empty lsScriptFile always takes the not-found branch.
                if (drReturn["agenttype"].ToString() == "updater")
                {
                    drReturn["agentdownload"] = "<a href=\"" + lsApplicationPath + "/FentatiaData/clients/" + lsClientId + @"/fentatiaupdater/fentatiaupdater.zip" + "\" border=\"0\"><img src=\"" + lsApplicationPath + "/Content/images/file_zip.svg\" style='width: 22px; height: 22px;' /></a>";
                }


                // When the agent zip exists under the map path the row is ok. Traces rows link to
                // the zip directly; deliveries rows link through agentdownload.aspx with
                // agenttype=script and their version id.
                if (System.IO.File.Exists(lsScriptFile) == true)
                {
                    drReturn["shelper_status"] = "ok";

                    if (drReturn["agenttype"].ToString() == "traces")
                    {
                        drReturn["agentdownload"] = "<a href=\"" + lsApplicationPath + "/FentatiaData/clients/" + lsClientId + @"/traces/traces_" + drReturn["Id"].ToString() + ".zip" + "\" border=\"0\"><img src=\"" + lsApplicationPath + "/Content/images/file_zip.svg\" style='width: 22px; height: 22px;' /></a>";
                    }
                    else
                    {
                        drReturn["agentdownload"] = "<a href=\"" + lsApplicationPath + "/aspwebforms/shared/interface/agentdownload.aspx?agenttype=script&agentversion=" + drReturn["id"].ToString() + "&clientid=" + lsClientId + "\" ><img src=\"" + lsApplicationPath + "/Content/images/file_zip.svg\" style='width: 22px; height: 22px;' /></a>";
                    }

                }
                else
                {
                    // Without the zip, updater rows still count as ok and every other row is
                    // marked missing, including rows of any other agenttype, whose script path is
                    // empty.
                    if (drReturn["agenttype"].ToString() != "updater")
                    {
                        drReturn["shelper_status"] = "missing";
                    }
                    else
                    {
                        drReturn["shelper_status"] = "ok";
                    }
                }

                // isDefault is compared as text, so only a value whose ToString() is 1 gets the
                // green tick; any other value, DBNull included, gets a transparent placeholder.
                if (drReturn["isDefault"].ToString() == "1")
                {
                    drReturn["shelper_default"] = "<img src=\"" + lsApplicationPath + "/Content/images/tick-button-green.svg\" style=\"width: 22px; height: 22px;\" />";
                }
                else
                {
                    drReturn["shelper_default"] = "<img src=\"" + lsApplicationPath + "/Content/images/transparent.png\" style=\"width: 22px; height: 22px;\" />";
                }
            }


            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            return loTable;

        }



        /// <summary>
        /// Renders the buildings from assetsGetDataBuilding in a 600px scrolling table. A
        /// translated header row comes first. Each building row holds the encoded name with its
        /// hidden searchtag, then abbreviation, street and number, city and country. Four buttons
        /// follow, for QR printing, location, edit and delete, each given the building id.
        /// </summary>
        public static string assetsGetHTMLBuilding(System.Data.DataTable loDataTable, string lsClientId, string lsLanguage, string lsDeliveriesServer, string lsEnableQRFast, string lsApplicationPath, string lsMapPath)
        {
            System.Text.StringBuilder loStringBuilder = new System.Text.StringBuilder();


            System.Data.DataTable loMenu = new System.Data.DataTable();

            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml") == true)
            {           
                try
                {
                    System.Data.DataSet loDataSet = new System.Data.DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loMenu = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            loStringBuilder.AppendLine("<div style=\"height: 600px; height: 600px; overflow-y: scroll;\"><table style=\"width: 100%;\">");

            // The header row is #eeeeee and the flip before each data row makes the first building
            // row #ffffff.
            string lsBGcolor = "#eeeeee";

            loStringBuilder.AppendLine("<tr style=\"background-color: " + lsBGcolor + "; height: 36px;\">");
            loStringBuilder.AppendLine("<td>" + clsString.TranslateItem("buildingname", "global", lsLanguage, ref loMenu) + "</td>");
            loStringBuilder.AppendLine("<td class='mobilehide'>" + clsString.TranslateItem("abbreviation", "global", lsLanguage, ref loMenu) + "</td>");
            loStringBuilder.AppendLine("<td>" + clsString.TranslateItem("street", "global", lsLanguage, ref loMenu) + "</td>");
            loStringBuilder.AppendLine("<td>" + clsString.TranslateItem("city", "global", lsLanguage, ref loMenu) + "</td>");
            // The country header uses the nationtitle entry of the deliveries.settings.profile
            // section, unlike the global entries beside it.
            loStringBuilder.AppendLine("<td>" + clsString.TranslateItem("nationtitle", "deliveries.settings.profile", lsLanguage, ref loMenu) + "</td>");
            loStringBuilder.AppendLine("<td></td>");
            loStringBuilder.AppendLine("<td></td>");
            loStringBuilder.AppendLine("<td></td>");
            loStringBuilder.AppendLine("<td></td>");
            loStringBuilder.AppendLine("</tr>");
                        
            foreach (System.Data.DataRow drTable in loDataTable.Rows)
            {
                if (lsBGcolor == "#eeeeee") { lsBGcolor = "#ffffff"; } else { lsBGcolor = "#eeeeee"; }

                loStringBuilder.AppendLine("<tr style=\"background-color: " + lsBGcolor + ";\">");
                loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(drTable["Description"].ToString()) + drTable["shelper_searchtag"].ToString() + "</td>");
                loStringBuilder.AppendLine("<td class='mobilehide'>" + HttpUtility.HtmlEncode(drTable["Abbreviation"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td class='mobilehide'>" + HttpUtility.HtmlEncode(drTable["street"].ToString()) + " " + HttpUtility.HtmlEncode(drTable["streetnumber"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td class='mobilehide'>" + HttpUtility.HtmlEncode(drTable["city"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td class='mobilehide'>" + HttpUtility.HtmlEncode(drTable["country"].ToString()) + "</td>");
                // lsDeliveriesServer and lsEnableQRFast pass through unchanged as the
                // deliveriesserver and fastprint fields of the printingclick JSON.
                loStringBuilder.AppendLine("<td class='mobilehide' style=\"width: 36px;\"><div onclick='printingclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"buildingid\\\":\\\"" + drTable["id"].ToString() + "\\\",\\\"deliveriesserver\\\":\\\"" + lsDeliveriesServer + "\\\",\\\"fastprint\\\":\\\"" + lsEnableQRFast + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton mobilehide\"><img src='/fragments2/Content/images/qrcode.svg' title='Properties' style='width: 22px; height: 22px;'></div></td>");
                loStringBuilder.AppendLine("<td style=\"width: 36px;\"><div onclick='assetbuildinglocationclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"buildingid\\\":\\\"" + drTable["id"].ToString() + "\\\",\\\"type\\\":\\\"building\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/Content/images/location.svg' style='width: 22px; height: 22px;'></div></td>");
                // The edit and delete buttons pass the same JSON and true to jsoncommondialog and
                // differ only in the dialog name, assetBuildingEditDialog or
                // assetBuildingDeleteDialog.
                loStringBuilder.AppendLine("<td style=\"width: 36px;\"><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"buildingid\\\":\\\"" + drTable["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"assetBuildingEditDialog\",true)' class=\"divButton\"><img src='/fragments2/Content/images/edit.svg' style='width: 22px; height: 22px;'></div></td>");
                loStringBuilder.AppendLine("<td style=\"width: 36px;\"><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"buildingid\\\":\\\"" + drTable["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"assetBuildingDeleteDialog\",true)' class=\"divButton\"><img src='/fragments2/Content/images/trash.svg' style='width: 22px; height: 22px;'></div></td>");
                loStringBuilder.AppendLine("</tr>");

            }

            loStringBuilder.AppendLine("</table>");
            loStringBuilder.AppendLine("</div>");

            return loStringBuilder.ToString();
        }

        /// <summary>
        /// Loads all buildings of a client ordered by Description, with building_id exposed as id,
        /// the number of linked computers in iCount, and address parts read from pe_buildingmeta,
        /// then adds a hidden searchtag to each row.
        /// </summary>
        public static System.Data.DataTable assetsGetDataBuilding(string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;

            loDB.Connected = true;

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsSQL = "";

            // building_id [id] plus * keeps every pe_building column and adds the id column that
            // assetsGetHTMLBuilding puts into its buttons.
            lsSQL = lsSQL + "select building_id [id], *, (SELECT COUNT(*) FROM [pe_BuildingComputerRelation] WHERE pe_BuildingComputerRelation.[building_id]=[pe_building].[building_id]) [iCount], ";

            // Each address part is a correlated subquery: top(1) returns a single value when a
            // name is stored more than once, and a building without that entry gets NULL, which
            // later renders as empty text.
            lsSQL = lsSQL + "(select top(1) [value] from pe_buildingmeta where buildingid=pe_Building.building_id and [name]='street') [street], ";
            lsSQL = lsSQL + "(select top(1) [value] from pe_buildingmeta where buildingid=pe_Building.building_id and [name]='streetnumber') [streetnumber], ";
            lsSQL = lsSQL + "(select top(1) [value] from pe_buildingmeta where buildingid=pe_Building.building_id and [name]='city') [city], ";
            lsSQL = lsSQL + "(select top(1) [value] from pe_buildingmeta where buildingid=pe_Building.building_id and [name]='country') [country], ";

            // This constant empty column ends the select list, so each line above can end with a
            // comma.
            lsSQL = lsSQL + "'' [nothing] ";

            lsSQL = lsSQL + "from pe_building ";
            lsSQL = lsSQL + "where pe_building.client_id='" + sqlEscapeLiteral(lsClientId) + "' ";

            lsSQL = lsSQL + "order by Description ASC ";

            System.Data.DataTable loTable = loDB.GetDataTable(lsSQL, true);
            // The full SQL text and the row count are written to the log at info level.
            writeToLogFile(lsSQL, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("device table has " + loTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            
            loTable.Columns.Add("shelper_searchtag", typeof(string));

            foreach (System.Data.DataRow drTable in loTable.Rows)
            {
                // The searchtag is a hidden div holding a JSON-like object keyed by
                // MainContent_txtSearch, whose value is the HTML-encoded, space-joined
                // description, abbreviation, street, city and country; for North Hall, NH, Elm
                // Road, Springfield and US the text is North Hall NH Elm Road Springfield US.
                drTable["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">{ \"MainContent_txtSearch\":\"" + HttpUtility.HtmlEncode(drTable["description"].ToString() + " " + drTable["abbreviation"].ToString() + " " + drTable["street"].ToString() + " " + drTable["city"].ToString() + " " + drTable["country"].ToString()) + "\"}</div>";
            }

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            return loTable;
        }



    }
}
