/*
 * Builds HTML fragments for an agent settings page and for dashboard reports, and runs the query
 * that feeds the detection issues report. agentsGetHTMLNewVersion queries the database itself and
 * returns either a download banner or an empty string. agentsGetHTMLAgents and
 * reportIPScanGetHTMLList only render tables the caller has already filled.
 * reportDetectionGetDataIssues returns a table with added directassignment and profileassignment
 * columns, and reportDetectionGetHTMLIssues turns that table into rows. The renderers share one
 * pattern: a StringBuilder, a gridsearchtable table, row shading that alternates row by row, and
 * buttons that pass a JSON string to client-side script functions.
 */
using OffregLib;
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace elements
{
    public partial class clsWebElements
    {
        /*______________________________________________________________________________
        'SETTINGS MENU
        '##############################################################################
        'Handler string agentsGetHTMLNewVersion(string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        '------------------------------------------------------------------------------
        */
        public static string agentsGetHTMLNewVersion(string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // The newest agent version as text. It is compared by string equality with the name
            // column of the client's default agent, and it also appears in the banner text and the
            // link caption.
            string lsAgentLatestVersion = "260";
            // Target of the banner's download link, inserted into the href unchanged.
            string lsAgentDownloadUrl = "https://downloads.example/fragments2/Data/clients/00000000-0000-0000-0000-000000000000/deliveries/deliveries_00000000-0000-0000-0000-000000000000.zip";

            clsDB loDatabase = new clsDB("");
            loDatabase.ConnectionString = lsConnectionString;
            loDatabase.TimeOut = 1800;
            loDatabase.Connected = true;
            // Sent on the open connection before the query. The matching READ COMMITED command is
            // sent after the reads and before the connection is closed, so both commands go
            // through the same session.
            loDatabase.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITED");
            // Starts as the banner text, so a client with no default agent row still gets the
            // banner; the loop below only clears or rewrites it.
            string lsVersion = "Agent version " + lsAgentLatestVersion + " is available.";
            // Joins agent versions to the client's release rows and keeps those marked as default.
            // The client id has each single quote doubled before it goes inside the quoted SQL
            // literal.
            foreach (DataRow loAgentRow in loDatabase.GetDataTable("select * from pe_AgentVersion join ud_ReleaseClient on ud_ReleaseClient.agent_id=pe_AgentVersion.Id where isDefault='1' and client_id='" + (lsClientId ?? "").Replace("'", "''") + "'", true).Rows)
            {
                // Each row first clears the text and restores it only when its name differs, so
                // with several rows the last one decides. Example: a default row named "260"
                // leaves an empty string and no banner; a row named "255" restores the text.
                lsVersion = "";
                if (loAgentRow["name"].ToString() != lsAgentLatestVersion)
                {
                    lsVersion = "Agent version " + lsAgentLatestVersion + " is available.";
                }
            }
            loDatabase.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITED");
            loDatabase.Connected = false;
            loDatabase = null;

            System.Text.StringBuilder loStringBuilder = new System.Text.StringBuilder();
            // A non-empty lsVersion produces a one-row banner; otherwise the method returns an
            // empty string instead of markup.
            if (lsVersion != "")
            {
                loStringBuilder.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
                // A warning icon cell next to a shaded cell whose link carries the download URL
                // and the version number.
                loStringBuilder.AppendLine("<tr style='height: 36px;'><td style='width: 36px;'><img src='/fragments2/content/images/warningsign.svg' style='width: 22px; height: 22px;' /></td><td style='background-color: #eeeeee;'><a href='" + lsAgentDownloadUrl + "'>Download the latest version " + lsAgentLatestVersion + " from here, and then upload it below.</a></td></tr>");
                loStringBuilder.AppendLine("</table>");
            }

            return loStringBuilder.ToString();
        }

        /*______________________________________________________________________________
        'SETTINGS MENU
        '##############################################################################
        'Handler string agentsGetHTMLAgents(System.Data.DataTable loDataTable, string lsClientId, string lsLanguage)
        '------------------------------------------------------------------------------
        */
        public static string agentsGetHTMLAgents(System.Data.DataTable loDataTable, string lsClientId, string lsLanguage)
        {
            System.Text.StringBuilder loStringBuilder = new System.Text.StringBuilder();
            // lsBackgroundColor holds the shade of the previous row. Starting at white means the
            // first data row is shaded #eeeeee, the second is white, and so on.
            string lsBackgroundColor = "#ffffff";
            // A scrolling container with a fixed height of 300px. The header row below has eleven
            // cells, which matches the eleven cells written for each agent row.
            loStringBuilder.AppendLine("<div style='height: 300px; width: 100%; overflow-y: scroll;'>");
            loStringBuilder.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            loStringBuilder.AppendLine("<tr style='background-color: #cccccc; height: 36px;'>");
            loStringBuilder.AppendLine("<td style='width: 36px;'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;'></td>");
            loStringBuilder.AppendLine("<td>Name</td>");
            loStringBuilder.AppendLine("<td>Checksum</td>");
            loStringBuilder.AppendLine("<td>Size</td>");
            loStringBuilder.AppendLine("<td>Status</td>");
            loStringBuilder.AppendLine("<td>Count</td>");
            loStringBuilder.AppendLine("<td>Count (offl)</td>");
            loStringBuilder.AppendLine("<td></td>");
            loStringBuilder.AppendLine("<td style='width: 36px;'></td>");
            loStringBuilder.AppendLine("<td style='width: 36px;'></td>");
            loStringBuilder.AppendLine("<td style='width: 36px;'></td>");
            loStringBuilder.AppendLine("</tr>");
            foreach (System.Data.DataRow loAgentRow in loDataTable.Rows)
            {
                if (lsBackgroundColor == "#eeeeee")
                {
                    lsBackgroundColor = "#ffffff";
                }
                else
                {
                    lsBackgroundColor = "#eeeeee";
                }
                loStringBuilder.AppendLine("<tr style='background-color: " + lsBackgroundColor + "; height: 36px;'>");
                // agentdownload, shelper_searchtag, shelper_status and shelper_default are written
                // without HTML encoding, so any markup they hold renders as markup. Name, checksum
                // and size are encoded.
                loStringBuilder.AppendLine("<td style='width: 36px;'>" + loAgentRow["agentdownload"].ToString() + "</td>");
                loStringBuilder.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loAgentRow["Name"].ToString()) + loAgentRow["shelper_searchtag"].ToString() + "</td>");
                loStringBuilder.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loAgentRow["checksum"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loAgentRow["size"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + loAgentRow["shelper_status"].ToString() + "</td>");
                // The cell shows ihelper_count and puts shelper_count in the tooltip; the next
                // cell does the same for the offline counts.
                loStringBuilder.AppendLine("<td><div title='" + loAgentRow["shelper_count"].ToString() + "'>" + loAgentRow["ihelper_count"].ToString() + "</div></td>");
                loStringBuilder.AppendLine("<td><div title='" + loAgentRow["shelper_countoff"].ToString() + "'>" + loAgentRow["ihelper_countoff"].ToString() + "</div></td>");
                loStringBuilder.AppendLine("<td>" + loAgentRow["shelper_default"].ToString() + "</td>");
                // The C# escapes produce a JavaScript string literal holding JSON, inside a
                // single-quoted onclick attribute. Example: client id c1, agent id 5 and language
                // en give
                // settingsagentsetdefault(event,"{\"clientid\":\"c1\",\"agentid\":\"5\",\"language\":\"en\"}").
                loStringBuilder.AppendLine("<td style='width: 36px;'><div onclick='settingsagentsetdefault(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"agentid\\\":\\\"" + loAgentRow["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/content/images/setdefault.svg' style='width: 22px; height: 22px;'></div></td>");
                // Carries the same payload as the set-default button; only the called function and
                // the icon differ for the members and delete buttons.
                loStringBuilder.AppendLine("<td style='width: 36px;'><div onclick='settingsagentmembersclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"agentid\\\":\\\"" + loAgentRow["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/content/images/target.svg' style='width: 22px; height: 22px;'></div></td>");
                loStringBuilder.AppendLine("<td style='width: 36px;'><div onclick='settingsagentdeleteclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"agentid\\\":\\\"" + loAgentRow["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/content/images/trash.svg' style='width: 22px; height: 22px;'></div></td>");
                loStringBuilder.AppendLine("</tr>");
            }
            loStringBuilder.AppendLine("</table>");
            loStringBuilder.AppendLine("</div>");

            return loStringBuilder.ToString();
        }

        /*______________________________________________________________________________
        'DASHBOARD
        '##############################################################################
        'Handler string reportIPScanGetHTMLList(System.Data.DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        '------------------------------------------------------------------------------
        */
        public static string reportIPScanGetHTMLList(System.Data.DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Renders the IP scan list with no header row. Each row holds an icon, IP, MAC, name,
            // manufacturer and product, then an info button and an edit button.
            System.Text.StringBuilder loStringBuilder = new System.Text.StringBuilder();
            string lsBackgroundColor = "#ffffff";
            // A scrolling container with a height of 600px. Shading alternates as in
            // agentsGetHTMLAgents, so the first row is #eeeeee.
            loStringBuilder.AppendLine("<div style='height: 600px; width: 100%; overflow-y: scroll;'>");
            loStringBuilder.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            foreach (System.Data.DataRow loComputerRow in loDataTable.Rows)
            {
                if (lsBackgroundColor == "#eeeeee")
                {
                    lsBackgroundColor = "#ffffff";
                }
                else
                {
                    lsBackgroundColor = "#eeeeee";
                }
                loStringBuilder.AppendLine("<tr style='background-color: " + lsBackgroundColor + "; height: 36px;'>");
                // shelper_image is used directly as the image source, and the encoded shelper_type
                // becomes its tooltip.
                loStringBuilder.AppendLine("<td style='width: 36px;'><img src='" + loComputerRow["shelper_image"].ToString() + "' style='width: 22px; height: 22px;' title='" + System.Net.WebUtility.HtmlEncode(loComputerRow["shelper_type"].ToString()) + "'/></td>");
                loStringBuilder.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loComputerRow["shelper_ip"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loComputerRow["MAC"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loComputerRow["shelper_name"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loComputerRow["shelper_manufacturer"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loComputerRow["shelper_product"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td style='width: 36px;'>");
                // A non-empty shelper_id marks a scanned address linked to a known record. A
                // DBNull id also converts to an empty string and is treated as unlinked.
                if ((loComputerRow["shelper_id"].ToString() != ""))
                {
                    // The type comparison lowercases first, so "Computer" and "VIRTUAL" both open
                    // the staging info dialog keyed by computer id with sourcetype deliveries.
                    if ((loComputerRow["shelper_type"].ToString().ToLower() == "computer") || (loComputerRow["shelper_type"].ToString().ToLower() == "virtual"))
                    {
                        loStringBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + loComputerRow["shelper_id"].ToString() + "\\\",\\\"sourcetype\\\":\\\"deliveries\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingInfoDialog\")' class=\"divButton\"><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                    }
                    else
                    {
                        // A linked record that is neither a computer nor a virtual machine opens
                        // the same MAC-keyed ipScanInfoDialog as an unlinked address.
                        loStringBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"mac\\\":\\\"" + loComputerRow["MAC"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"ipScanInfoDialog\")' class=\"divButton\"><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                    }
                }
                else
                {
                    loStringBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"mac\\\":\\\"" + loComputerRow["MAC"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"ipScanInfoDialog\")' class=\"divButton\"><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                }
                loStringBuilder.AppendLine("</td>");
                // Computers and virtual machines open stagingPropertiesDialog by computer id.
                // Devices open assetDeviceEditDialog by asset id. Unlinked addresses open
                // assetDeviceEditDialog without an asset id.
                loStringBuilder.AppendLine("<td style='width: 36px;'>");
                if ((loComputerRow["shelper_id"].ToString() != ""))
                {
                    if ((loComputerRow["shelper_type"].ToString().ToLower() == "computer") || (loComputerRow["shelper_type"].ToString().ToLower() == "virtual"))
                    {
                        loStringBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + loComputerRow["shelper_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingPropertiesDialog\")' class=\"divButton\"><img src='/fragments2/content/images/edit.svg' style='width: 22px; height: 22px;'></div>");
                    }
                    else if ((loComputerRow["shelper_type"].ToString().ToLower() == "device"))
                    {
                        // A linked record of any other type matches neither branch, so its edit
                        // cell stays empty.
                        loStringBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"assetid\\\":\\\"" + loComputerRow["shelper_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"assetDeviceEditDialog\")' class=\"divButton\"><img src='/fragments2/content/images/edit.svg' style='width: 22px; height: 22px;'></div>");
                    }
                }
                else
                {
                    // Passes an empty assetid plus the MAC, with the raw shelper_type as
                    // devicetype, and uses the gray edit icon. The lowercase "mac" reads the MAC
                    // column because DataTable column lookup falls back to a case-insensitive
                    // match.
                    loStringBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"assetid\\\":\\\"\\\",\\\"mac\\\":\\\"" + loComputerRow["mac"].ToString() + "\\\",\\\"devicetype\\\":\\\"" + loComputerRow["shelper_type"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"assetDeviceEditDialog\")' class=\"divButton\"><img src='/fragments2/content/images/edit_gray.svg' style='width: 22px; height: 22px;'></div>");
                }
                loStringBuilder.AppendLine("</td>");
                loStringBuilder.AppendLine("</tr>");
            }
            loStringBuilder.AppendLine("</table>");
            loStringBuilder.AppendLine("</div>");

            return loStringBuilder.ToString();
        }

        /*______________________________________________________________________________
        'DASHBOARD - ISSUES
        '##############################################################################
        'DataTable reportDetectionGetDataIssues()
        '------------------------------------------------------------------------------
        */
        public static System.Data.DataTable reportDetectionGetDataIssues(string lsClientId, string lsComputerId, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            // Returns detection rows for a client, or for one computer. A row qualifies when a
            // meta entry starting with "detect" has the value false, its release has an uninstall
            // key, and the computer gets that deployment directly or through a profile.
            clsDB loDatabase = new clsDB("");
            loDatabase.ConnectionString = lsConnectionString;
            loDatabase.TimeOut = 1800;
            loDatabase.Connected = true;
            loDatabase.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITED");
            foreach (System.Data.DataRow loPreferenceRow in loDatabase.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + (lsClientId ?? "").Replace("'", "''") + "' AND [sName]='hostdeaddays'", true).Rows)
            {
                string lsValue = loPreferenceRow["sValue"].ToString();
            }

            // The statement is built by concatenation. Each piece ends with a space so the pieces
            // join into one valid query.
            string lsSql = "";
            lsSql = lsSql + ("select trc_Computer.* ");
            lsSql = lsSql + (", pe_DeployXML.*, pe_Release.*, pe_Package.*, pe_Software.*, pe_Manufacturer.* ");
            // directassignment is the id of the first pe_Assignment row linking this computer to
            // the deployment, or NULL when there is none.
            lsSql = lsSql + (", (select top(1) [id] from pe_Assignment where ComputerId=trc_Computer.id and pe_DeployXML.DeployId=pe_Assignment.DeployId) [directassignment] ");
            // profileassignment is the title of a profile that reaches the deployment through
            // software group content, a software group relation and a schedule whose host is this
            // computer. It is NULL when no such chain exists.
            lsSql = lsSql + (", (select top(1) pe_profile.profiletitle from pe_SoftwareGroupContent join pe_SoftwareGroupRelation on pe_SoftwareGroupRelation.softwaregroup_id=pe_softwaregroupcontent.softwaregroup_id join pe_schedule on pe_schedule.profile_id=pe_SoftwareGroupRelation.profile_id join pe_profile on pe_profile.profile_id=pe_schedule.profile_id where pe_schedule.host_id=trc_Computer.Id and DeployId=pe_SoftwareGroupContent.Deploy_Id) [profileassignment] ");
            lsSql = lsSql + ("from trc_ComputerMeta ");
            lsSql = lsSql + ("join trc_Computer on trc_Computer.id = trc_ComputerMeta.ComputerId ");
            // The where clause requires meta names to begin with "detect", which is six characters
            // long. SUBSTRING therefore starts at position 7 and takes 36 characters, and that
            // text is compared with DeployID converted to nvarchar(36).
            lsSql = lsSql + ("join pe_DeployXML on Convert(nvarchar(36), DeployID) = SUBSTRING(trc_ComputerMeta.name, 7, 36) ");
            lsSql = lsSql + ("join pe_Release on pe_Release.ReleaseID = pe_DeployXML.ReleaseID ");
            lsSql = lsSql + ("join pe_Package on pe_Package.PackageID = pe_Release.PackageID ");
            lsSql = lsSql + ("join pe_Software on pe_Software.SoftwareID = pe_Package.SoftwareID ");
            lsSql = lsSql + ("join pe_Manufacturer on pe_Manufacturer.ManufacturerID = pe_Software.ManufacturerID ");
            // Keeps only meta rows whose value is the text false and whose release has a non-empty
            // UninstallKey.
            lsSql = lsSql + ("where trc_ComputerMeta.[Name] like 'detect%' and value = 'false' and LEN(pe_Release.UninstallKey)> 0 ");
            lsSql = lsSql + ("and trc_Computer.clientid='" + (lsClientId ?? "").Replace("'", "''") + "' ");
            // An empty computer id keeps every computer of the client. Otherwise the quoted id,
            // with its single quotes doubled, limits the result to one computer.
            if (lsComputerId != "")
            {
                lsSql = lsSql + ("and trc_Computer.id='" + (lsComputerId ?? "").Replace("'", "''") + "' ");
            }
            lsSql = lsSql + ("order by trc_Computer.name asc ");
            // The finished statement is written to the log at info level before it runs.
            writeToLogFile(lsSql, WelraNex.ClueLogLevel._2_INFO);
            System.Data.DataTable loTable = loDatabase.GetDataTable(lsSql, true);
            // Clone copies the column layout without any rows. The filtered table therefore has
            // the same columns, including directassignment and profileassignment, that
            // reportDetectionGetHTMLIssues reads.
            DataTable loNewTable = loTable.Clone();
            foreach (System.Data.DataRow loAssignmentRow in loTable.Rows)
            {
                // A NULL subquery value converts to an empty string, so a row survives only when
                // at least one assignment path exists. Example: directassignment NULL with
                // profileassignment "Office" keeps the row; both NULL drops it.
                if (loAssignmentRow["directassignment"].ToString() != "" || loAssignmentRow["profileassignment"].ToString() != "")
                {
                    DataRow loRowToAdd = loNewTable.NewRow();
                    foreach (System.Data.DataColumn loDataColumn in loNewTable.Columns)
                    {
                        // Values are copied by column name because a DataRow belongs to one table
                        // and cannot be added to the clone directly.
                        loRowToAdd[loDataColumn.ColumnName] = loAssignmentRow[loDataColumn.ColumnName];
                    }
                    loNewTable.Rows.Add(loRowToAdd);
                }
            }
            // The connection is reset and closed only after filtering. The returned DataTable
            // stays usable once it is closed.
            loDatabase.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITED");
            loDatabase.Connected = false;
            loDatabase = null;

            return loNewTable;
        }

        /*______________________________________________________________________________
        'DASHBOARD
        '##############################################################################
        'reportDetectionGetHTMLIssues(System.Data.DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        '------------------------------------------------------------------------------
        */
        public static string reportDetectionGetHTMLIssues(System.Data.DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Starts as an empty table, so the translation calls still receive a table when
            // menu.xml is missing or fails to load.
            DataTable loMenuTable = new DataTable();
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml") == true)
            {
                try
                {
                    System.Data.DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    // Copies the second table of the menu data set as the translation table. A
                    // read error, or a file with fewer than two tables, is swallowed and leaves
                    // the empty table in place.
                    loMenuTable = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }
            string lsBackgroundColor = "#ffffff";
            System.Text.StringBuilder loStringBuilder = new System.Text.StringBuilder();
            loStringBuilder.AppendLine("<div style='height: 600px; width: 100%; overflow-y: scroll;'>");
            loStringBuilder.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            loStringBuilder.AppendLine("<tr style='background-color: #cccccc; height: 36px;'>");
            // Only the product and owner headings go through TranslateItem, using the "global"
            // section and the menu table. The other four headings are fixed English text.
            loStringBuilder.AppendLine("<td>" + clsString.TranslateItem("lblTitleProduct", "global", lsLanguage, ref loMenuTable) + "</td>");
            loStringBuilder.AppendLine("<td>" + clsString.TranslateItem("owner", "global", lsLanguage, ref loMenuTable) + "</td>");
            loStringBuilder.AppendLine("<td>" + "License" + "</td>");
            loStringBuilder.AppendLine("<td>" + "deployid" + "</td>");
            loStringBuilder.AppendLine("<td>" + "direct" + "</td>");
            loStringBuilder.AppendLine("<td>" + "profile" + "</td>");
            loStringBuilder.AppendLine("</tr>");
            // Shading alternates per row as in the other lists; the header row stays #cccccc.
            foreach (System.Data.DataRow loComputerRow in loDataTable.Rows)
            {
                if (lsBackgroundColor == "#eeeeee")
                {
                    lsBackgroundColor = "#ffffff";
                }
                else
                {
                    lsBackgroundColor = "#eeeeee";
                }
                loStringBuilder.AppendLine("<tr style='background-color: " + lsBackgroundColor + "; height: 36px;'>");
                loStringBuilder.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loComputerRow["Name"].ToString()) + "</td>");
                // Manufacturer title, product and version are joined with single spaces and
                // encoded as one string. An empty part still leaves its separating space.
                loStringBuilder.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loComputerRow["manufacturertitle"].ToString() + " " + loComputerRow["product"].ToString() + " " + loComputerRow["version"].ToString()) + "</td>");
                // The uninstall key appears under the License heading.
                loStringBuilder.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loComputerRow["uninstallkey"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loComputerRow["deployid"].ToString()) + "</td>");
                // The assignment columns show the raw id or profile title from the query, or are
                // empty when that path is absent.
                loStringBuilder.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loComputerRow["directassignment"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loComputerRow["profileassignment"].ToString()) + "</td>");
                loStringBuilder.AppendLine("</tr>");
            }
            loStringBuilder.AppendLine("</table>");
            loStringBuilder.AppendLine("</div>");

            return loStringBuilder.ToString();
        }


    }


}
