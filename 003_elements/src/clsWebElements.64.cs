/*
 * Builds data tables and HTML fragments for several views: a per-client computer list enriched
 * with icon, device type, online image and building coordinates for a map; a gateway overview;
 * license usage and contract lists; and the placeholders available to mail templates with their
 * legend. The data methods return DataTables, and each HTML method turns a table it is given into
 * an HTML table string by reading fixed column names from it. Row buttons call the page function
 * jsoncommondialog with a JSON payload naming a dialog. Both methods that query the database
 * themselves open one clsDB connection, switch the session to read uncommitted for their reads and
 * set it back to read committed before disconnecting. Several methods load menu.xml under the map
 * path and use its second table for translations through clsString.TranslateItem.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Web;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Merges the map data of every client in the semicolon-separated id list into one table.
        /// Each client is handled inside its own try block, so a failing client is logged and
        /// skipped while the others still contribute rows. The building table with coordinates is
        /// loaded once before the loop and shared by all clients. If no client gets as far as the
        /// copy step, the returned table has neither columns nor rows.
        /// </summary>
        public static DataTable WorldMapGetDataItems(string lsMultiClientId, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {

            clsDB lcDB = new clsDB("");
            lcDB.ConnectionString = lsConnectionString;
            lcDB.TimeOut = 1800;
            // The same clsDB instance serves every query of every client below and is disconnected
            // only after the loop; an exception thrown outside the per-client try block, such as
            // by the building query, leaves this method.
            lcDB.Connected = true;

            // Lets the many reads below proceed without waiting on row locks, at the cost of
            // possibly reading uncommitted data; the level stays in effect for this session until
            // it is reset near the end.
            lcDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            DataTable loReturnDataTable = new DataTable();
            clsString lcString = new clsString();

            writeToLogFile("worldmapgetdataitems: " + lsMultiClientId, WelraNex.ClueLogLevel._2_INFO);

            // Loaded once for all clients and used only to look up fbuildinglatitude and
            // fbuildinglongitude by building_id for each computer row.
            DataTable loDataTableBuildingGeo = lcDB.GetDataTable("select * from pe_building", true);

            // Each segment is used as it stands: an empty input or a trailing semicolon produces
            // an empty segment, which runs every query with client_id=''. A duplicated id is
            // processed twice.
            foreach (string lsClientId in lsMultiClientId.Split(Convert.ToChar(";")))
            {

                try
                {
                    // Doubles single quotes so the id can sit inside the quoted SQL literals built
                    // below; for example a'b becomes a''b.
                    string lsClientIdSql = lsClientId.Replace("'", "''");

                    writeToLogFile("worldmapgetdataitems clientid =" + lsClientId, WelraNex.ClueLogLevel._2_INFO);
                    // These two cus_General mappings (sname starting with profbui and with p2p),
                    // the building-to-computer relations and the gateway-per-computer list are
                    // loaded once per client and handed by reference to clsString.GetBuildingId
                    // for every computer row.
                    DataTable loProfBuildingMapping = lcDB.GetDataTable("select * from cus_General where sname like 'profbui%' and client_id='" + lsClientIdSql + "'", true);
                    DataTable loP2pBuildingMapping = lcDB.GetDataTable("select * from cus_General where sname like 'p2p%' and client_id='" + lsClientIdSql + "'", true);
                    DataTable loComputerDataTable = lcDB.GetDataTable("select * from pe_BuildingComputerRelation join pe_building on pe_building.building_id=pe_BuildingComputerRelation.building_id where pe_building.client_id='" + lsClientIdSql + "'", true);
                    DataTable loGatewayBuildingRelation = lcDB.GetDataTable("select gateway, trc_Computer.Id from pe_networkinterfaceipaddress join pe_networkinterface on pe_networkinterface.Id=pe_networkinterfaceipaddress.NetworkInterfaceId join trc_computer on trc_computer.Id=pe_NetworkInterface.ComputerId where trc_Computer.ClientId='" + lsClientIdSql + "' and GateWay is not null", true);

                    // Default used when the client has no hostdeaddays setting; it stays text here
                    // and is converted with Convert.ToInt32 only when passed to GetImageForOnline.
                    string lsHostDeadDays = "90";

                    // If several matching rows exist, the last one read wins, because each
                    // iteration overwrites the value.
                    foreach (DataRow lcRow in lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientIdSql + "' AND [sName]='hostdeaddays'", true).Rows)
                    {
                        lsHostDeadDays = lcRow["sValue"].ToString();
                    }

                    // Stays empty unless the client has a buildingid setting, with the last
                    // matching row winning as above; the value goes to GetBuildingId for every
                    // computer of this client.
                    string lsBuildingById = "";

                    foreach (DataRow lcMetaRow in lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientIdSql + "' AND [sName]='buildingid'", true).Rows)
                    {
                        lsBuildingById = lcMetaRow["sValue"].ToString();
                    }

                    // Selects every column of trc_computer and of the joined terminal session,
                    // plus four computed columns that the row loop reads: wirelessstate,
                    // profile_id, hasTouch and isWorkStation. Each of these subqueries uses TOP(1)
                    // or COUNT, so it adds one value per computer and does not multiply rows.
                    string lsSQL = "select *, ";
                    lsSQL += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[Id]=[trc_ComputerMeta].[Computerid] AND [Name]='wirelessstate') [wirelessstate], ";
                    lsSQL += "(select top(1) [profile_id] from pe_schedule where host_id=trc_Computer.id) [profile_id], ";
                    // hasTouch holds the id of the first raw driver of the listed class whose
                    // device id avoids the excluded prefixes, or NULL when none matches;
                    // GetImageForPC receives its text form, which is empty for NULL.
                    lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
                    // isWorkStation is a count, so it is 0 rather than NULL when no matching WMI
                    // row exists.
                    lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";
                    lsSQL += "from trc_computer ";
                    // The join key is a subquery that picks one session in a connected, active or
                    // busy state with a non-empty user name; computers without such a session are
                    // still returned, with NULL session columns that read as empty strings when
                    // UserName is used below.
                    lsSQL += "LEFT JOIN trc_rawTerminalSession ON [trc_rawTerminalSession].[Id]=(SELECT TOP(1) [id] from [trc_rawTerminalSession] WHERE ([State]='wtsconnected' or [State]='wtsactive' or [state]='WTSBusy') and UserName<>'' AND [ComputerId]=[trc_Computer].[Id]) ";
                    lsSQL += "where trc_Computer.ClientId='" + lsClientIdSql + "' ";
                    // NULL in Deleted counts like false, so computers that were never flagged are
                    // included.
                    lsSQL += "AND ([Deleted]='false' OR [Deleted] IS NULL) ";

                    // Logs the complete statement at info level once per client.
                    writeToLogFile(lsSQL, WelraNex.ClueLogLevel._2_INFO);

                    DataTable loComputerTable = lcDB.GetDataTable(lsSQL, true);

                    // Helper columns are added to the fetched table rather than selected, start as
                    // DBNull and are filled in the loop below; they become part of the returned
                    // schema through the clone further down.
                    loComputerTable.Columns.Add("shelper_buildingid", typeof(string));
                    loComputerTable.Columns.Add("mystatus", typeof(string));

                    loComputerTable.Columns.Add("fhelper_buildinglatitude", typeof(float));
                    loComputerTable.Columns.Add("fhelper_buildinglongitude", typeof(float));

                    loComputerTable.Columns.Add("simage_online", typeof(string));
                    loComputerTable.Columns.Add("shelper_image", typeof(string));
                    loComputerTable.Columns.Add("shelper_pctype", typeof(string));

                    // For each computer derives its icon, device type, online image and building
                    // coordinates; each lookup that can throw is wrapped, so one bad row keeps its
                    // defaults instead of stopping the whole client.
                    foreach (DataRow lcRow in loComputerTable.Rows)
                    {

                        try
                        {
                            // On any exception shelper_image stays DBNull, whose text is empty, so
                            // none of the type checks below match and the type remains desktop.
                            lcRow["shelper_image"] = lsApplicationPath + "/Content/images/" + lcString.GetImageForPC(lcRow["HasBattery"].ToString(), lcRow["PCManufacturer"].ToString(), lcRow["PCModel"].ToString(), lcRow["OperatingSystem"].ToString(), lcRow["hastouch"].ToString(), lcRow["isworkstation"].ToString());
                        }
                        catch
                        {
                        }
                        // Default type. The checks below run in sequence on the lowercase image
                        // path and each match overwrites the previous one, so the last matching
                        // check wins: a path containing both host_n. and apple ends as apple, and
                        // one containing host_d and host_s ends as server.
                        lcRow["shelper_pctype"] = "desktop";

                        // Sets the same value as the default above.
                        if (lcRow["shelper_image"].ToString().ToLower().Contains("host_d"))
                        {
                            lcRow["shelper_pctype"] = "desktop";
                        }

                        // Includes the dot, so host_n only counts when a dot follows it directly.
                        if (lcRow["shelper_image"].ToString().ToLower().Contains("host_n."))
                        {
                            lcRow["shelper_pctype"] = "notebook";
                        }

                        if (lcRow["shelper_image"].ToString().ToLower().Contains("host_v"))
                        {
                            lcRow["shelper_pctype"] = "virtual";
                        }

                        if (lcRow["shelper_image"].ToString().ToLower().Contains("host_w"))
                        {
                            lcRow["shelper_pctype"] = "workstation";
                        }

                        if (lcRow["shelper_image"].ToString().ToLower().Contains("host_s"))
                        {
                            lcRow["shelper_pctype"] = "server";
                        }

                        if (lcRow["shelper_image"].ToString().ToLower().Contains("host_t"))
                        {
                            lcRow["shelper_pctype"] = "tablet";
                        }

                        if (lcRow["shelper_image"].ToString().ToLower().Contains("apple"))
                        {
                            lcRow["shelper_pctype"] = "apple";
                        }

                        bool lbIsWireless = false;

                        // Case-insensitive comparison; NULL or any other text leaves the computer
                        // treated as not wireless.
                        if (lcRow["wirelessstate"].ToString().ToLower() == "true")
                        {
                            lbIsWireless = true;
                        }

                        try
                        {
                            // Throws when lastpingdate is NULL, because the cast to DateTime
                            // fails, or when the stored hostdeaddays text is not an integer; the
                            // exception is swallowed and simage_online stays DBNull. The 10 and
                            // the two empty strings are passed to GetImageForOnline unchanged.
                            lcRow["simage_online"] = lsApplicationPath + "/Content/images/" + lcString.GetImageForOnline((DateTime)lcRow["lastpingdate"], 10, Convert.ToInt32(lsHostDeadDays), lbIsWireless, "", "", lcRow["WorkstationName"].ToString(), lcRow["UserName"].ToString(), lcRow["Domain"].ToString());
                        }
                        catch
                        {
                        }

                        // Set to online for every row, whatever the ping date.
                        lcRow["mystatus"] = "online";

                        try
                        {
                            // The four lookup tables are the same instances for every row of this
                            // client; the profile_id from pe_schedule and the client's buildingid
                            // setting are passed along with the computer id.
                            lcRow["shelper_buildingid"] = clsString.GetBuildingId(lcRow["id"].ToString(), lsBuildingById, lcRow["profile_id"].ToString(), ref loGatewayBuildingRelation, ref loComputerDataTable, ref loP2pBuildingMapping, ref loProfBuildingMapping);
                        }
                        catch
                        {
                            // building id kann fehlen
                        }

                        // Zero is the fallback position whenever the building or its coordinates
                        // cannot be found.
                        lcRow["fhelper_buildinglatitude"] = 0;
                        lcRow["fhelper_buildinglongitude"] = 0;
                        try
                        {
                            // Select returns an empty array when no building matches, so [0]
                            // throws and the swallowed exception keeps the 0 set above; a
                            // shelper_buildingid left DBNull becomes building_id='' and takes the
                            // same path.
                            lcRow["fhelper_buildinglatitude"] = loDataTableBuildingGeo.Select("building_id='" + lcRow["shelper_buildingid"].ToString() + "'")[0]["fbuildinglatitude"];
                        }
                        catch
                        {

                        }

                        try
                        {
                            // Same lookup for the longitude; the building is searched a second
                            // time rather than reusing the first result.
                            lcRow["fhelper_buildinglongitude"] = loDataTableBuildingGeo.Select("building_id='" + lcRow["shelper_buildingid"].ToString() + "'")[0]["fbuildinglongitude"];
                        }
                        catch { }

                        // A matching building whose coordinate is NULL stores DBNull, whose text
                        // is empty; these lines set it back to 0, so each row ends with numeric
                        // coordinates.
                        if (lcRow["fhelper_buildinglatitude"].ToString() == "") { lcRow["fhelper_buildinglatitude"] = 0; }
                        if (lcRow["fhelper_buildinglongitude"].ToString() == "") { lcRow["fhelper_buildinglongitude"] = 0; }

                    }

                    // The schema of the first client table that reaches this point becomes the
                    // schema of the result; later clients run the same query against the same
                    // tables, so their columns match by name.
                    if (loReturnDataTable.Columns.Count == 0)
                    {
                        loReturnDataTable = loComputerTable.Clone();
                    }

                    // Copies values column by column by name instead of importing the row, so the
                    // new row belongs to the result table; a row whose copy or add throws is
                    // skipped without logging.
                    foreach (DataRow loRow in loComputerTable.Rows)
                    {
                        try
                        {
                            DataRow loNewDataItem = loReturnDataTable.NewRow();
                            foreach (DataColumn loColumn in loReturnDataTable.Columns)
                            {
                                loNewDataItem[loColumn.ColumnName] = loRow[loColumn.ColumnName];
                            }

                            try
                            {
                                loReturnDataTable.Rows.Add(loNewDataItem);
                            }
                            catch
                            {
                            }

                        }
                        catch
                        {
                        }

                    }
                }
                catch(Exception lcErr)
                {
                    // Logs only the message and continues with the next client id; rows already
                    // copied for earlier clients stay in the result.
                    writeToLogFile("error: " + lcErr.Message, WelraNex.ClueLogLevel._2_INFO);
                }

                
            }

            lcString = null;


            // Restores the read committed level on this session before the connection is closed.
            lcDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            lcDB.Connected = false;
            lcDB = null;

            return loReturnDataTable;
        }

        /// <summary>
        /// Renders the gateway overview as one HTML table: a header row, then one row per data row.
        /// The input must contain shelper_gateway, shelper_ipaddress, description, rule, icount and
        /// gateway, or reading a row throws. Each row ends with two buttons that open
        /// p2pInfoGatewayDialog and p2pPropertyGatewayDialog for the row's gateway value.
        /// </summary>
        public static string p2pGetHTMLOverviewItems(DataTable loDataTable, string lsClientId, string lsLanguage, string lsMapPath)
        {

            DataTable loTranslateTable = new DataTable();
            // Loads the second table of menu.xml when the file exists; a missing file or any read
            // error, including a file with fewer than two tables, leaves an empty translation
            // table.
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");

                    loTranslateTable = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            System.Text.StringBuilder lsSB = new System.Text.StringBuilder();
            lsSB.AppendLine("<table style=\"width: 100%;\" class='gridsearchtable'>");

            // The header uses white; the toggle at the start of each row makes the first data row
            // grey, and rows then alternate.
            string lsTableColor = "ffffff";

            lsSB.AppendLine("<tr style='background-color: #" + lsTableColor + "; height: 42px;'>");
            lsSB.AppendLine("<td style='width: 10%;'>Gateway</td>");
            lsSB.AppendLine("<td style='width: 10%;'>Public IP</td>");
            lsSB.AppendLine("<td style='width: 50%;'>Description</td>");
            lsSB.AppendLine("<td style='width: 25%;'>Rule</td>");
            lsSB.AppendLine("<td style='width: 5%;'>Devices</td>");
            lsSB.AppendLine("<td style='width: 42px;'></td>");
            lsSB.AppendLine("<td style='width: 42px;'></td>");
            lsSB.AppendLine("</tr>");

            foreach (DataRow lcRow in loDataTable.Rows)
            {
                if (lsTableColor == "ffffff")
                {
                    lsTableColor = "eeeeee";
                }
                else
                {
                    lsTableColor = "ffffff";
                }

                lsSB.AppendLine("<tr style='background-color: #" + lsTableColor + "; height: 42px;'>");
                // The displayed gateway and IP come from the shelper_ columns, while the dialog
                // buttons below send the value of the gateway column.
                lsSB.AppendLine("<td>" + lcRow["shelper_gateway"].ToString() + "</td>");
                lsSB.AppendLine("<td>" + lcRow["shelper_ipaddress"].ToString() + "</td>");
                lsSB.AppendLine("<td>" + HttpUtility.HtmlEncode(lcRow["description"].ToString()) + "</td>");
                lsSB.AppendLine("<td>" + HttpUtility.HtmlEncode(lcRow["rule"].ToString()) + "</td>");
                lsSB.AppendLine("<td>" + HttpUtility.HtmlEncode(lcRow["icount"].ToString()) + "</td>");
                // The onclick argument is a JSON string inside a single-quoted attribute; the
                // escaped quotes yield {"clientid":"…","gateway":"…","language":"…"} once the page
                // parses it, with each inserted value passed through JsonAttributeValue first. The
                // trailing true goes to jsoncommondialog as is.
                lsSB.AppendLine("<td style='width: 42px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttributeValue(lsClientId) + "\\\",\\\"gateway\\\":\\\"" + JsonAttributeValue(lcRow["gateway"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonAttributeValue(lsLanguage) + "\\\"}\",\"p2pInfoGatewayDialog\",true)' ><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;' /></div></td>");
                lsSB.AppendLine("<td style='width: 42px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttributeValue(lsClientId) + "\\\",\\\"gateway\\\":\\\"" + JsonAttributeValue(lcRow["gateway"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonAttributeValue(lsLanguage) + "\\\"}\",\"p2pPropertyGatewayDialog\",true)' ><img src='/fragments2/Content/images/edit.svg' style='width: 22px; height: 22px;' /></div></td>");
                lsSB.AppendLine("</tr>");
            }

            lsSB.AppendLine("</table>");

            return lsSB.ToString();

        }

        /// <summary>
        /// Returns the report's license table directly; the usage and contract variants call
        /// GetTracesLicenses with identical arguments except the fifth, which is true here.
        /// </summary>
        public static DataTable licenseGetDataLicenseUsage(string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loReturnDataTable = new DataTable();

            clsReport lcReport = new clsReport("");

            return lcReport.GetTracesLicenses(lsConnectionString, lsMapPath, lsApplicationPath, lsClientId, true, false);

        }
        /// <summary>
        /// Same call as the usage variant with the fifth argument false.
        /// </summary>
        public static DataTable licenseGetDataLicenseContract(string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loReturnDataTable = new DataTable();

            clsReport lcReport = new clsReport("");

            return lcReport.GetTracesLicenses(lsConnectionString, lsMapPath, lsApplicationPath, lsClientId, false, false);

        }
        /// <summary>
        /// Builds the list of placeholders offered in the mail template legend, each row carrying
        /// id, title, example, class and help, with help always empty. Rows come in a fixed order:
        /// reserved fields, two dynamic greetings, the client's custom order fields, one row per
        /// condition and the client's manual variables; the class value later becomes the CSS group
        /// of each legend row.
        /// </summary>
        public static DataTable mailTemplateGetDataLegend(string lsClientid, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loTranslateTable = new DataTable();
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");

                    loTranslateTable = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            // The connection opens after menu.xml is read and serves the meta and custom-field
            // queries below.
            clsDB lcDB = new clsDB("");
            lcDB.ConnectionString = lsConnectionString;
            lcDB.TimeOut = 1800;
            lcDB.Connected = true;

            lcDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // All meta rows of the client are fetched once and filtered in memory with Select for
            // each category override below.
            DataTable loDataTableMetaData = lcDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + lsClientid.Replace("'", "''") + "'", true);

            DataTable loDataTableItems = new DataTable();
            loDataTableItems.Columns.Add("id", typeof(string));
            loDataTableItems.Columns.Add("title", typeof(string));
            loDataTableItems.Columns.Add("example", typeof(string));
            loDataTableItems.Columns.Add("class", typeof(string));
            loDataTableItems.Columns.Add("help", typeof(string));

            DataRow loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "objecttitle";
            loNewRow["title"] = "Object Title";
            loNewRow["example"] = "Mojang Minecraft 3.7.4";
            loNewRow["class"] = "reserved";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);


            loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "serverurl";
            loNewRow["title"] = "Framework Server URL";
            loNewRow["example"] = "https://server.fentatia.example";
            loNewRow["class"] = "reserved";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);

            // The title becomes "Link " followed by the translation of request in the given
            // language.
            string lsObject = "request";
            lsObject = clsString.TranslateItem(lsObject, "global", lsLanguage, ref loTranslateTable);

            loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "orderdescription";
            loNewRow["title"] = "Link " + lsObject;
            loNewRow["example"] = "";
            loNewRow["class"] = "reserved";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);


            // Title source order: the translation of categorysat, replaced by the client's
            // ticketcategorysat meta value when one exists; with several such rows the last one
            // wins.
            lsObject = "categorysat";
            lsObject = clsString.TranslateItem(lsObject, "global", lsLanguage, ref loTranslateTable);
            foreach (DataRow lcHelper in loDataTableMetaData.Select("sName='ticketcategorysat'"))
            {
                lsObject = lcHelper["sValue"].ToString();
            }

            loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "sattest";
            loNewRow["title"] = "Link " + lsObject;
            loNewRow["example"] = "";
            loNewRow["class"] = "reserved";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);

            lsObject = "categoryuat";
            lsObject = clsString.TranslateItem(lsObject, "global", lsLanguage, ref loTranslateTable);
            foreach (DataRow lcHelper in loDataTableMetaData.Select("sName='ticketcategoryuat'"))
            {
                lsObject = lcHelper["sValue"].ToString();
            }

            loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "uattest";
            loNewRow["title"] = "Link "+lsObject;
            loNewRow["example"] = "";
            loNewRow["class"] = "reserved";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);

            lsObject = "categoryother";
            lsObject = clsString.TranslateItem(lsObject, "global", lsLanguage, ref loTranslateTable);
            foreach (DataRow lcHelper in loDataTableMetaData.Select("sName='ticketcategoryother'"))
            {
                lsObject = lcHelper["sValue"].ToString();
            }

            loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "othertest";
            loNewRow["title"] = "Link " + lsObject;
            loNewRow["example"] = "";
            loNewRow["class"] = "reserved";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);

            // The default title for deploytest is the translation of categoryother, and only a
            // categorydeployment meta value replaces it.
            lsObject = "categoryother";
            lsObject = clsString.TranslateItem(lsObject, "global", lsLanguage, ref loTranslateTable);
            foreach (DataRow lcHelper in loDataTableMetaData.Select("sName='categorydeployment'"))
            {
                lsObject = lcHelper["sValue"].ToString();
            }

            loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "deploytest";
            loNewRow["title"] = "Link " + lsObject;
            loNewRow["example"] = "";
            loNewRow["class"] = "reserved";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);

            loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "customer";
            loNewRow["title"] = "Customer";
            loNewRow["example"] = "Fentatia";
            loNewRow["class"] = "reserved";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);

            loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "targetmail";
            loNewRow["title"] = "Target Mail";
            loNewRow["example"] = "spongebob@bikinibottom.sea";
            loNewRow["class"] = "reserved";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);

            loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "newstatus";
            loNewRow["title"] = "New Status";
            loNewRow["example"] = "UAT Successful";
            loNewRow["class"] = "reserved";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);

            loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "verdictleadtester";
            loNewRow["title"] = "verdictleadtester";
            loNewRow["example"] = "Generated Feedback to Leadtester";
            loNewRow["class"] = "reserved";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);

            loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "verdictengineer";
            loNewRow["title"] = "verdictengineer";
            loNewRow["example"] = "Generated Feedback to Engineer";
            loNewRow["class"] = "reserved";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);

            loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "verdictapplicationowner";
            loNewRow["title"] = "verdictapplicationowner";
            loNewRow["example"] = "Generated Feedback to Application owner";
            loNewRow["class"] = "reserved";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);

            loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "verdictsecurityteam";
            loNewRow["title"] = "verdictsecurityteam";
            loNewRow["example"] = "Generated Feedback to Security Team";
            loNewRow["class"] = "reserved";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);

            loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "verdictdeployer";
            loNewRow["title"] = "verdictdeployer";
            loNewRow["example"] = "Generated Feedback to Deployer";
            loNewRow["class"] = "reserved";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);

            loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "satverdict";
            loNewRow["title"] = "satverdict";
            loNewRow["example"] = "User verdict for SAT";
            loNewRow["class"] = "reserved";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);

            loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "uatverdict";
            loNewRow["title"] = "uatverdict";
            loNewRow["example"] = "User verdict for UAT";
            loNewRow["class"] = "reserved";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);


            // Greetings carry class dynamic and are therefore rendered in the dynamiclegend group,
            // separate from the reserved rows.
            loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "dynamicgreetingformal";
            loNewRow["title"] = "Formal Greeting";
            loNewRow["example"] = "Sehr geehrter Herr Sponge";
            loNewRow["class"] = "dynamic";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);

            loNewRow = loDataTableItems.NewRow();
            loNewRow["id"] = "dynamicgreetingfriendly";
            loNewRow["title"] = "Friendly Greeting";
            loNewRow["example"] = "Hallo Bob";
            loNewRow["class"] = "dynamic";
            loNewRow["help"] = "";
            loDataTableItems.Rows.Add(loNewRow);

            // One row per custom field with source order for this client; the example is the first
            // content value found for that field, or empty when the field has no content.
            DataTable loManualFields = lcDB.GetDataTable("select *, (select top(1) obk_CustomFieldContent.sValue from obk_CustomFieldContent where obk_CustomFieldContent.customfield_id=cus_CustomField.customfield_id) [value] from cus_CustomField where sSource='order' and client_id='" + lsClientid.Replace("'", "''") + "'", true);
            foreach (DataRow lcRow in loManualFields.Rows)
            {
                loNewRow = loDataTableItems.NewRow();
                loNewRow["id"] = lcRow["customfield_id"].ToString();
                loNewRow["title"] = lcRow["sName"].ToString();
                loNewRow["example"] = lcRow["value"].ToString();
                loNewRow["class"] = "custom";
                loNewRow["help"] = "";
                loDataTableItems.Rows.Add(loNewRow);
            }


            // Conditions are fetched with an empty first argument and the same client, connection
            // and path values.
            DataTable loConditions = settingsConditionsGetData("", lsClientid, lsConnectionString, lsApplicationPath, lsMapPath);
            foreach (DataRow lcRow in loConditions.Rows)
            {
                loNewRow = loDataTableItems.NewRow();
                // Wraps the condition id as a conditional block: for conditionid 7 the id is
                // if7%.%endif, which the legend shows as %if7%.%endif%, while the example column
                // holds just 7.
                loNewRow["id"] = "if" + lcRow["conditionid"].ToString() + "%.%endif";
                loNewRow["title"] = lcRow["conditiontitle"].ToString();
                loNewRow["example"] = lcRow["conditionid"].ToString();
                loNewRow["class"] = "condition";
                loNewRow["help"] = "";
                loDataTableItems.Rows.Add(loNewRow);
            }

            // Manual variables use their name as both title and example; class manual gives them
            // the edit button in the legend.
            DataTable loDataTableManualVars = mailtemplateGetVars(lsClientid, lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
            
            foreach (DataRow lcRow in loDataTableManualVars.Rows)
            {
                loNewRow = loDataTableItems.NewRow();
                loNewRow["id"] = lcRow["id"].ToString();
                loNewRow["title"] = lcRow["name"].ToString();
                loNewRow["example"] = lcRow["name"].ToString();
                loNewRow["class"] = "manual";
                loNewRow["help"] = "";
                
                loDataTableItems.Rows.Add(loNewRow);
            }

            // Restores read committed on this session before disconnecting.
            lcDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            lcDB.Connected = false;

            return loDataTableItems;
        }

        /// <summary>
        /// Renders the legend rows inside a scrolling box 500px high. Every row starts hidden and
        /// carries the CSS class formed from its class value plus legend, such as reservedlegend or
        /// manuallegend, so rows are grouped by kind. Each id is wrapped in percent signs, so the
        /// customer row shows %customer%.
        /// </summary>
        public static string mailTemplateGetHTMLLegend(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            System.Text.StringBuilder lsSB = new System.Text.StringBuilder();

            lsSB.AppendLine("<div style=\"width: 100%; height: 500px; overflow-y: scroll;\">");
            lsSB.AppendLine("      <table style=\"width: 100%\" class=\"gridsearchtable\">");

            foreach (DataRow lcRow in loDataTable.Rows)
            {
                string lsColor = "#eee";

                if (lsColor == "#eee") { lsColor = "#fff"; } else { lsColor = "#eee"; }

                lsSB.AppendLine("        <tr style=\"height: 36px; background-color: " + lsColor + "; display: none;\" class=\"" + HttpUtility.HtmlAttributeEncode(lcRow["class"].ToString()) + "legend\">");
                lsSB.AppendLine("            <td style='min-width: 200px;'>%" + HttpUtility.HtmlEncode(lcRow["id"].ToString()) + "%</td>");
                lsSB.AppendLine("            <td>" + HttpUtility.HtmlEncode(lcRow["title"].ToString()) + "</td>");

                // Manual rows get an edit button that opens mailTemplateVarDialog with the
                // variable's id; all other rows get an info button that opens tooltipDialog with
                // the help text.
                if (lcRow["class"].ToString() == "manual")
                {
                    lsSB.AppendLine("            <td style='width: 36px;' ><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttributeValue(lsClientId) + "\\\",\\\"varid\\\":\\\"" + JsonAttributeValue(lcRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonAttributeValue(lsLanguage) + "\\\"}\",\"mailTemplateVarDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/edit.svg' style='width: 22px; height: 22px;'></div></td>");
                }
                else
                {
                    lsSB.AppendLine("            <td style='width: 36px;' ><div onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + JsonAttributeValue(lcRow["help"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonAttributeValue(lsLanguage) + "\\\"}\",\"tooltipDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div></td>");
                }
                lsSB.AppendLine("        </tr>");
            }
            // Extra row in the manuallegend group, labelled (new); it opens the same dialog as the
            // manual edit buttons but sends an empty varid.
            lsSB.AppendLine("        <tr style=\"height: 36px; background-color: #fff; display: none;\" class=\"manuallegend\">");
            lsSB.AppendLine("            <td style='min-width: 200px;'>(new)</td>");
            lsSB.AppendLine("            <td></td>");
            lsSB.AppendLine("            <td style='width: 36px;' ><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttributeValue(lsClientId) + "\\\",\\\"varid\\\":\\\"\\\",\\\"language\\\":\\\"" + JsonAttributeValue(lsLanguage) + "\\\"}\",\"mailTemplateVarDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/edit.svg' style='width: 22px; height: 22px;'></div></td>");
            lsSB.AppendLine("        </tr>");
            lsSB.AppendLine("</table>");
            lsSB.AppendLine("</div>");

            return lsSB.ToString();
        }
        /// <summary>
        /// Renders the license usage table: a header with translated product and license-type
        /// titles, then one alternating row per license with an edit button that opens
        /// assetLicenseEditDialog for the row's license_id.
        /// </summary>
        public static string licenseGetHTMLLicenseUsage(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Same menu.xml loading as in the gateway overview; here the table supplies the two
            // translated header titles.
            DataTable loTranslateTable = new DataTable();
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");

                    loTranslateTable = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            System.Text.StringBuilder lsSB = new System.Text.StringBuilder();

            string lsTableColor = "ffffff";

            lsSB.AppendLine("<table style=\"width: 100%;\" class='gridsearchtable'>");
            lsSB.AppendLine("<tr style='background-color: #" + lsTableColor + "; height: 36px;'>");
            lsSB.AppendLine("<td style='width: 36px;'></td>");
            // Each title is looked up by key in the global section for the given language.
            lsSB.AppendLine("<td>" + clsString.TranslateItem("softwareproduct", "global", lsLanguage, ref loTranslateTable) + "</td>");
            lsSB.AppendLine("<td>" + clsString.TranslateItem("licensetype", "global", lsLanguage, ref loTranslateTable) + "</td>");
            // Header labels do not follow the column names one to one: Available sits over
            // shelper_amount, Amount over iInstalled, and the two Unused headers over iResult and
            // iUnused.
            lsSB.AppendLine("<td>Packagetype</td>");
            lsSB.AppendLine("<td>Available</td>");
            lsSB.AppendLine("<td>Amount</td>");
            lsSB.AppendLine("<td>Unused</td>");
            lsSB.AppendLine("<td>Unused</td>");
            lsSB.AppendLine("<td>Diff Price</td>");
            lsSB.AppendLine("<td>Diff Price Y</td>");
            lsSB.AppendLine("<td style='width: 36px;'></td>");
            lsSB.AppendLine("</tr>");

            foreach (DataRow lcRow in loDataTable.Rows)
            {
                if (lsTableColor == "ffffff")
                {
                    lsTableColor = "eeeeee";
                }
                else
                {
                    lsTableColor = "ffffff";
                }

                lsSB.AppendLine("<tr style='background-color: #" + lsTableColor + "; height: 36px;'>");
                // shelper_image is written into the cell as it stands, so any markup it holds is
                // rendered; simage_license below is used as an image source and simage_packagetype
                // is also written as it stands.
                lsSB.AppendLine("<td style='width: 36px;'>" + lcRow["shelper_image"].ToString() +"</td>");
                lsSB.AppendLine("<td>" + HttpUtility.HtmlEncode(lcRow["SoftwareTitle"].ToString()) + "</td>");
                lsSB.AppendLine("<td><img src='" + lcRow["simage_license"].ToString() + "' style='width: 22px; height: 22px;' /> " + HttpUtility.HtmlEncode(lcRow["sLicenseTitle"].ToString()) + "</td>");
                lsSB.AppendLine("<td>" + lcRow["simage_packagetype"].ToString() + "</td>");
                lsSB.AppendLine("<td>" + lcRow["shelper_amount"].ToString() + "</td>");
                lsSB.AppendLine("<td>" + lcRow["iInstalled"].ToString() + "</td>");
                lsSB.AppendLine("<td>" + lcRow["iResult"].ToString() + "</td>");
                lsSB.AppendLine("<td>" + lcRow["iUnused"].ToString() + "</td>");
                lsSB.AppendLine("<td>" + lcRow["iDiffPrice"].ToString() + "</td>");
                lsSB.AppendLine("<td>" + lcRow["iDiffPriceYearly"].ToString() + "</td>");
                lsSB.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttributeValue(lsClientId) + "\\\",\\\"licenseid\\\":\\\"" + JsonAttributeValue(lcRow["license_id"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonAttributeValue(lsLanguage) + "\\\"}\",\"assetLicenseEditDialog\",true)' class='divButton'><img src='/fragments2/content/images/edit.svg' title='Properties' style='width: 22px; height: 22px;'></div>");
                lsSB.AppendLine("</tr>");
            }

            lsSB.AppendLine("</table>");

            return lsSB.ToString();
        }

        /// <summary>
        /// Contract variant: the same first five columns, then start and end dates marked
        /// mobilehide, the installed count, and buttons that open assetLicenseDeleteDialog and
        /// assetLicenseEditDialog for the row's license_id.
        /// </summary>
        public static string licenseGetHTMLLicenseContract(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Same menu.xml loading as above; the table supplies four translated header titles
            // here.
            DataTable loTranslateTable = new DataTable();
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");

                    loTranslateTable = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            System.Text.StringBuilder lsSB = new System.Text.StringBuilder();

            string lsTableColor = "ffffff";

            lsSB.AppendLine("<table style=\"width: 100%;\" class='gridsearchtable'>");
            lsSB.AppendLine("<tr style='background-color: #" + lsTableColor + "; height: 36px;'>");
            lsSB.AppendLine("<td style='width: 36px;'></td>");
            lsSB.AppendLine("<td>" + clsString.TranslateItem("softwareproduct", "global", lsLanguage, ref loTranslateTable) + "</td>");
            lsSB.AppendLine("<td>" + clsString.TranslateItem("licensetype", "global", lsLanguage, ref loTranslateTable) + "</td>");
            lsSB.AppendLine("<td>PackageType</td>");
            lsSB.AppendLine("<td>Available</td>");
            // The date headers come from the assetlicense section of the translations, unlike the
            // global section used for product and license type.
            lsSB.AppendLine("<td class='mobilehide'>" + clsString.TranslateItem("licensestart", "assetlicense", lsLanguage, ref loTranslateTable) + "</td>");
            lsSB.AppendLine("<td class='mobilehide'>" + clsString.TranslateItem("licenseend", "assetlicense", lsLanguage, ref loTranslateTable) + "</td>");
            lsSB.AppendLine("<td>iInstalled</td>");
            lsSB.AppendLine("<td style='width: 36px;'></td>");
            lsSB.AppendLine("<td style='width: 36px;'></td>");
            lsSB.AppendLine("</tr>");

            foreach (DataRow lcRow in loDataTable.Rows)
            {
                if (lsTableColor == "ffffff")
                {
                    lsTableColor = "eeeeee";
                }
                else
                {
                    lsTableColor = "ffffff";
                }

                lsSB.AppendLine("<tr style='background-color: #" + lsTableColor + "; height: 36px;'>");
                lsSB.AppendLine("<td style='width: 36px;'>" + lcRow["shelper_image"].ToString() + "</td>");
                lsSB.AppendLine("<td>" + HttpUtility.HtmlEncode(lcRow["SoftwareTitle"].ToString()) + "</td>");
                lsSB.AppendLine("<td><img src='" + lcRow["simage_license"].ToString() + "' style='width: 22px; height: 22px;' /> " + HttpUtility.HtmlEncode(lcRow["sLicenseTitle"].ToString()) + " </td>");
                lsSB.AppendLine("<td>" + lcRow["simage_packagetype"].ToString() + "</td>");
                lsSB.AppendLine("<td>" + lcRow["shelper_amount"].ToString() + "</td>");
                // The dates are rendered with ToString under the current culture; a NULL value
                // shows as an empty cell.
                lsSB.AppendLine("<td class='mobilehide'>" + lcRow["dLicenseStart"].ToString() + "</td>");
                lsSB.AppendLine("<td class='mobilehide'>" + lcRow["dLicenseEnd"].ToString() + "</td>");
                lsSB.AppendLine("<td>" + lcRow["iInstalled"].ToString() + "</td>");
                lsSB.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttributeValue(lsClientId) + "\\\",\\\"licenseid\\\":\\\"" + JsonAttributeValue(lcRow["license_id"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonAttributeValue(lsLanguage) + "\\\"}\",\"assetLicenseDeleteDialog\",true)' class='divButton'><img src='/fragments2/content/images/trash.svg' style='width: 22px; height: 22px;'></div>");
                lsSB.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttributeValue(lsClientId) + "\\\",\\\"licenseid\\\":\\\"" + JsonAttributeValue(lcRow["license_id"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonAttributeValue(lsLanguage) + "\\\"}\",\"assetLicenseEditDialog\",true)' class='divButton'><img src='/fragments2/content/images/edit.svg' title='Properties' style='width: 22px; height: 22px;'></div>");
                lsSB.AppendLine("</tr>");
            }

            lsSB.AppendLine("</table>");

            return lsSB.ToString();
        }
    }
}
