/*
 * Builds a per-computer antivirus status list for one or more clients and renders it as HTML
 * tables. defenderGetDataComputers queries each client's computers, adds helper columns (image
 * paths, online state, engine name, a hidden search tag), and merges all clients into one
 * DataTable. defenderGetHTMLComputers reads those helper columns back to emit one clickable row
 * per computer, with action buttons that depend on agent version and pending tasks.
 * defenderGetHTMLOverview turns a separate table of color, value and name rows into a simple
 * striped table. The HTML methods rely on the column names the data method creates, so renaming a
 * helper column means changing both sides.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Data;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {

        /// <summary>
        /// Returns one merged table for every client id in the semicolon-separated list, optionally
        /// keeping only computers whose online image does not mark them as dead. Each client is
        /// handled in turn: read its settings, run the computer query, load lookup tables, fill
        /// helper columns row by row, then copy the rows into the merged table.
        /// </summary>
        public static DataTable defenderGetDataComputers(string lsMultiClientId, bool lbAliveOnly, string lsConnectionString, string lsApplicationPath) {

            writeToLogFile("start defenderGetDataComputers", ClueLogLevel._2_INFO);
            
            // One connection serves every client. The 1800-second timeout covers the large
            // correlated query below.
            clsDB loDB=new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // Dirty reads stay on for the whole run and are switched back to READ COMMITTED just
            // before the connection is closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            clsReport loReport = new clsReport("");
            clsString loString = new clsString();

            DataTable loBigDataTable=new DataTable();

            // An empty input string still yields one empty id, which is queried like any other and
            // usually matches nothing.
            foreach(string loClient in lsMultiClientId.Split(Convert.ToChar(";"))) {

                // Single quotes are doubled because the id is pasted into SQL string literals in
                // several queries.
                string lsClientSql = loClient.Replace("'", "''");

                string lsHostDeadDays="90";
                // If several hostdeaddays rows exist, the last one read wins. With none, the text
                // stays "90".
                foreach (DataRow loRow in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientSql + "' AND [sName]='hostdeaddays'", true).Rows)
                {
                    lsHostDeadDays = loRow["sValue"].ToString();
                }
                int liHostDeadDays=90;
                // A non-numeric setting makes the conversion throw, so the number falls back to
                // 90.
                try{
                    liHostDeadDays=Convert.ToInt32(lsHostDeadDays);
                }
                catch
                {

                }

                string lsSQL="";
                // The session's WorkstationName, UserName and Domain are later passed by name to
                // the online-image helper.
                lsSQL+="SELECT *, [trc_rawTerminalSession].[WorkstationName], [trc_rawTerminalSession].[UserName], [trc_rawTerminalSession].[Domain], ";
                lsSQL+="(SELECT Count([Id]) FROM [trc_wu_ComputerUpdates] WHERE [trc_Computer].[Id]=[trc_wu_ComputerUpdates].[ComputerID] ) TotalPatches, ";
                lsSQL+="(SELECT TOP(1) [Value] FROM [trc_rawRegistry] WHERE [Name]='PendingFileRenameOperations' AND trc_rawRegistry.[ComputerId]=[trc_Computer].[Id]) RebootPending, ";
                lsSQL+="(SELECT TOP(1) [value] from [trc_ComputerMeta] where trc_ComputerMeta.computerid=trc_Computer.id and [name]='wirelessstate') [wirelessstate], ";
                lsSQL+="(SELECT TOP(1) [value] from [trc_ComputerMeta] where trc_ComputerMeta.computerid=trc_Computer.id and [name]='compliancealias') [compliancealias], ";
                lsSQL+="(SELECT TOP(1) [name] from [pe_AgentVersion] where [pe_AgentVersion].[Id]=[trc_Computer].[DeliveriesAgentVersion]) [AgentVersion], ";
                // The read and scan subqueries pick tasks that have not started yet. The HTML
                // renderer shows a loading spinner when either one is present.
                lsSQL+="(SELECT TOP(1) [Id] FROM [pe_taskdefender] WHERE [ComputerId]=[trc_Computer].[Id] AND [Type]='read' AND [StartedDate] IS NULL) TaskDefenderRead, ";
                lsSQL+="(SELECT TOP(1) [Id] FROM [pe_taskdefender] WHERE [ComputerId]=[trc_Computer].[Id] AND [Type]='scan' AND [StartedDate] IS NULL) TaskDefenderAction, ";
                // The newest finished read task tells a computer that was read with no engine
                // found apart from one that was never read. Only the second gets "?" as its
                // engine.
                lsSQL+="(SELECT TOP(1) [Id] FROM [pe_taskdefender] WHERE [ComputerId]=[trc_Computer].[Id] AND [Type]='read' AND [FinishedDate] IS NOT NULL ORDER BY [FinishedDate] DESC) TaskDefenderLastRead, ";
                lsSQL+="(SELECT TOP(1) [profile_id] FROM [pe_schedule] WHERE [host_id]=[trc_computer].[Id]) profile_id, ";
                lsSQL+="(SELECT TOP(1) [value] FROM [mp_Preference] WHERE [ComputerId]=[trc_Computer].[Id] AND [preference]='AntivirusSignatureVersion') AVSignatureVersion, ";
                lsSQL+= "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
                lsSQL+= "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";
                lsSQL+= "FROM [trc_Computer] ";
                // The LEFT JOIN matches at most one connected, active or busy session with a
                // non-empty user name. Computers without such a session are still listed, with
                // empty session fields.
                lsSQL+="LEFT JOIN trc_rawTerminalSession ON [trc_rawTerminalSession].[Id]=(SELECT TOP(1) [id] from [trc_rawTerminalSession] WHERE ([State]='wtsconnected' or [State]='wtsactive' or [state]='WTSBusy') and UserName<>'' AND [ComputerId]=[trc_Computer].[Id]) ";
                // Deleted computers, iPhone/iPad models and Apple hardware are excluded. A NULL
                // model or manufacturer is kept.
                lsSQL+="WHERE " + " [clientid]='" + lsClientSql + "' AND ([Deleted] IS NULL OR [Deleted]='false') ";
                lsSQL+="AND (([PCModel] NOT LIKE 'iphone%' AND [PCModel] NOT LIKE 'ipad%') OR [PCModel] IS NULL) ";
                lsSQL+="AND (([PCManufacturer] NOT LIKE 'apple') OR [PCManufacturer] IS NULL) ";
                lsSQL+="ORDER BY [Name] ASC";

                writeToLogFile("end step1 defenderGetDataComputers", ClueLogLevel._2_INFO);
                writeToLogFile(lsSQL, ClueLogLevel._2_INFO);

                // Queried and processed separately for each client. Their rows are later appended
                // to loBigDataTable.
                DataTable loDataTable = loDB.GetDataTable(lsSQL, true);
                DataTable loDTOS = loDB.GetDataTable("SELECT * FROM [pe_os]", true);

                // Helper columns are added before parsing so every row can be filled in place. All
                // are strings except the bool remote-image flag.
                loDataTable.Columns.Add("shelper_image", typeof(string));
                loDataTable.Columns.Add("simage_online", typeof(string));
                loDataTable.Columns.Add("shelper_online", typeof(string));
                loDataTable.Columns.Add("shelper_statusimage", typeof(string));
                loDataTable.Columns.Add("scolor", typeof(string));
                loDataTable.Columns.Add("simage_os", typeof(string));
                loDataTable.Columns.Add("shelper_remotetext", typeof(string));
                loDataTable.Columns.Add("shelper_searchtag", typeof(string));
                loDataTable.Columns.Add("bhelper_remoteimgvisible", typeof(bool));
                loDataTable.Columns.Add("shelper_antivirusproduct", typeof(string));

                //2022-01-07; retrieve protectionstatus; this is for when the new info is not yet generic available
                DataTable loDTWMIBios = loDB.GetDataTable("select * from trc_rawWMI where WMIConfigId='3cc5269e-1b65-4c1b-9321-b6b310666cd7'", true);

                // These lookup tables are loaded once per client and filtered in memory for each
                // computer with DataTable.Select on computerid.
                DataTable loDTMPOS = loDB.GetDataTable("select * from pe_os join pe_osfamily on pe_osfamily.osfamily_id=pe_os.osfamily_id", true);
                DataTable loDTMPSecurityCenter = loDB.GetDataTable("select * from mp_SecurityCenter", true);
                DataTable loDTMPPrefs = loDB.GetDataTable("select * from mp_Preference where [preference]='antivirusenabled'", true);

                writeToLogFile("parsing", ClueLogLevel._2_INFO);
                foreach (DataRow loRow in loDataTable.Rows)
                {
                    // Reused near the end of the loop to hold the rating word (bad, unknown or
                    // good).
                    string id = "unknown";

                    try
                    {
                        // If building the device image throws, the column stays DBNull and the
                        // renderer emits an empty src.
                        loRow["shelper_image"] = lsApplicationPath + "/Content/images/" + loString.GetImageForPC(loRow["HasBattery"].ToString(), loRow["PCManufacturer"].ToString(), loRow["PCModel"].ToString(), loRow["OperatingSystem"].ToString(),loRow["hastouch"].ToString(), loRow["isworkstation"].ToString());
                    }
                    catch
                    {
                    }

                    bool lbIsWiFi=false;
                    try{
                        // Only the exact text "true" counts as wireless. A missing meta value
                        // gives "" and keeps the flag false.
                        if(loRow["wirelessstate"].ToString()=="true"){
                            lbIsWiFi = true;
                        }
                    }
                    catch{}
                    try
                    {
                        // A NULL lastpingdate makes Convert.ToDateTime throw, so no image is set.
                        // The check below then replaces it with the dead image.
                        loRow["simage_online"] = lsApplicationPath + "/Content/images/" + loString.GetImageForOnline(Convert.ToDateTime(loRow["lastpingdate"]), 10, liHostDeadDays, lbIsWiFi, "","",loRow["WorkstationName"].ToString(),loRow["UserName"].ToString(),loRow["Domain"].ToString());
                    }
                    catch
                    {
                    }
                    // An unset column reads as "". Every computer therefore ends up with some
                    // online image, and the later "dead"/"_on" substring tests always have text to
                    // work on.
                    if (loRow["simage_online"].ToString() == "")
                    {
                        loRow["simage_online"] = lsApplicationPath + "/Content/images/power_dead.svg";
                    }

                    string OSprotectionlevel = "";
                    string osversion = "";
                    // If several WMI rows match the computer, the values from the last one are
                    // used. With none, both strings stay empty.
                    foreach(DataRow dr in loDTWMIBios.Select("computerid='" + loRow["id"].ToString() + "'")){
                        OSprotectionlevel = dr["Value1"].ToString();
                        osversion = dr["name"].ToString();
                    }
                    loRow["simage_os"] = clsString.GetImageForOS(loRow["OperatingSystem"].ToString(), osversion, OSprotectionlevel, loRow["architecture"].ToString(), loRow["ExactOS"].ToString(), loDTMPOS, lsApplicationPath);

                    // An online computer (image contains "_on") whose PendingFileRenameOperations
                    // registry value mentions system32 gets the reboot animation instead. This
                    // replaces the image after the OS image is built.
                    if (loRow["sImage_online"].ToString().ToLower().Contains("_on") && loRow["RebootPending"] != DBNull.Value && loRow["RebootPending"].ToString().ToLower().Contains("system32"))
                    {
                        loRow["simage_online"] = lsApplicationPath + "/Content/images/rebootanim.gif";
                    }

                    try
                    {
                        // White by default. The row turns pink only when the patch count is
                        // positive and the online image is not a dead one.
                        loRow["sColor"] = "#ffffff";
                        int liPatches = 0;
                        try
                        {
                            // Any failure reading or converting the value leaves the count at 0,
                            // which keeps the row white.
                            liPatches = Convert.ToInt32(loRow["shelper_openpatches"]);
                        }
                        catch { }
                        if (liPatches > 0 && !loRow["simage_online"].ToString().Contains("dead"))
                        {
                            loRow["sColor"] = "#ffcccc";
                        }
                    }
                    catch { }

                    // Remote-text fields are reset to fixed defaults for every row.
                    loRow["bhelper_remoteimgvisible"] = false;
                    loRow["shelper_remotetext"] = "";

                    //get engine
                    string avproducts = "";
                    // Active security-center products are joined in display-name order with a
                    // trailing comma, for example "A,B,". The comma is trimmed below to give
                    // "A,B".
                    foreach(DataRow dr in loDTMPSecurityCenter.Select("computerid='" + loRow["id"].ToString() + "'","displayname asc"))
                    {
                        if(clsString.GetMPSecurityProductState(dr["productstate"].ToString(),"active")!="False"){
                            avproducts = avproducts + dr["displayname"].ToString() + ",";
                        }
                    }
                    if (avproducts == "")
                    {
                        // Used only when no active product was found: any antivirusenabled
                        // preference row for the computer sets the fixed built-in engine name.
                        // Several rows give the same result.
                        foreach(DataRow dr in loDTMPPrefs.Select("computerid='" + loRow["id"].ToString() + "'"))
                        {
                            avproducts = "Windows Defender";
                        }
                    }
                    if (avproducts.EndsWith(","))
                    {
                        avproducts = avproducts.Substring(0, avproducts.Length - 1);
                    }

                    // An empty engine list becomes "?" only when no finished read task exists. A
                    // computer read with no engine found keeps "".
                    if(avproducts=="" && loRow["TaskDefenderLastRead"].ToString()=="")
                    {
                        avproducts = "?";
                    }
                    loRow["shelper_antivirusproduct"] = avproducts;

                    string lsQuickSearch = "";
                    // Free-text search covers name, compliance alias, manufacturer, model and last
                    // logged-in user, separated by spaces. Missing values contribute empty
                    // strings.
                    lsQuickSearch = loRow["name"].ToString() + " " + loRow["compliancealias"].ToString() + " " + loRow["pcmanufacturer"].ToString() + " " + loRow["pcmodel"].ToString() + " " + loRow["LastLoggedInUser"].ToString();

                    string lsOnlineStatus = "";
                    // The "dead" test must run first, because a dead image name could also contain
                    // "_on". Results are "dead", "alive" or "alive online".
                    if (loRow["simage_online"].ToString().Contains("dead"))
                    {
                        lsOnlineStatus = "dead";
                    }
                    else
                    {
                        lsOnlineStatus = "alive";
                        if (loRow["simage_online"].ToString().Contains("_on"))
                        {
                            lsOnlineStatus = "alive online";
                        }
                    }
                    loRow["shelper_online"] = lsOnlineStatus;

                    string lsAVProduct = "all " + avproducts;

                    // Rating follows the engine text: "" gives bad, "?" (length 1) gives unknown,
                    // and any longer name gives good. Example: "?" sets unknown, then fails the
                    // length test, so it stays unknown.
                    id = "bad";
                    if (loRow["shelper_antivirusproduct"].ToString() == "?") { id = "unknown"; };
                    if (loRow["shelper_antivirusproduct"].ToString().Length> 1) { id = "good"; };
                    string lsRating = "";
                    lsRating = "all " + id;

                    // The hidden div holds a JSON-like object keyed by page control ids. Engine
                    // and rating values start with "all ", for example "all good". The free text
                    // and engine are HTML-encoded before insertion.
                    loRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">'{ " +
                        "\"MainContent_txtComputerSearch\":\"" + HttpUtility.HtmlEncode(lsQuickSearch) + "\"" +
                        ",\"MainContent_ddlAlive\":\"" + lsOnlineStatus + "\"" +
                        ",\"MainContent_ddlEngine\":\"" + HttpUtility.HtmlEncode(lsAVProduct) + "\"" +
                        ",\"MainContent_ddlRating\":\"" + lsRating + "\"" +
                        "}'" + "</div>";

                    // Every backslash in the tag becomes a space, so the JSON text inside the div
                    // carries no escape sequences.
                    loRow["shelper_searchtag"] = loRow["shelper_searchtag"].ToString().Replace("\\", " ");
                }

                // The merged table has no columns until the first client is processed. Its schema
                // is then cloned from that client's table, without rows.
                int liColCount = 0;
                try
                {
                    liColCount = loBigDataTable.Columns.Count;
                }
                catch
                {
                }

                // Only the first client's schema is used. Later clients' rows are copied into it
                // by column name.
                if (liColCount == 0)
                {
                    loBigDataTable = loDataTable.Clone();
                }

                //if alive only nog non-dead
                foreach(DataRow loRow in loDataTable.Rows)
                {
                    try
                    {
                        bool lbProcessComputer = true;
                        // With lbAliveOnly set, any computer whose online image name contains
                        // "dead" is left out of the merged result.
                        if (lbAliveOnly && loRow["simage_online"].ToString().Contains("dead"))
                        {
                            lbProcessComputer = false;
                        }

                        if (lbProcessComputer)
                        {
                            DataRow newDR = loBigDataTable.NewRow();
                            foreach (DataColumn dc in loDataTable.Columns)
                            {
                                // Values are copied column by column by name. If a later client's
                                // table has a column the merged schema lacks, this throws and that
                                // computer is skipped by the catch below.
                                newDR[dc.ColumnName] = loRow[dc.ColumnName];
                            }
                            loBigDataTable.Rows.Add(newDR);
                        }
                    }
                    catch
                    {

                    }
                }
            }

            //delete var
            loString = null;

            writeToLogFile("parsing done", ClueLogLevel._2_INFO);

            // Restores the default isolation level on this connection before disconnecting.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            loDB.Connected = false;

            loDB = null;

            writeToLogFile("end defenderGetDataComputers", ClueLogLevel._2_INFO);

            // With an empty client list that matches nothing, this is the first client's empty
            // schema. It is never null.
            return loBigDataTable;
        }

        /// <summary>
        /// Renders a striped HTML table from rows that must have color, value and shelper_name
        /// columns. The color fills a small swatch and the other two are inserted as they are.
        /// </summary>
        public static string defenderGetHTMLOverview(DataTable loDataTable, string lsApplicationPath, string lsMapPath)
        {
            StringBuilder loSB = new StringBuilder();
            string sColor = "#ffffff";

            loSB.AppendLine("<table style='width: 100%; border: 1px solid #eeeeee; table-layout: fixed;' class='gridsearchtable'>");
            foreach (DataRow loRow in loDataTable.Rows)
            {
                // Colors alternate starting from white, so the first row is grey (#eeeeee), the
                // second white, and so on.
                if (sColor == "#eeeeee") { sColor = "#ffffff"; } else { sColor = "#eeeeee"; };

                loSB.AppendLine("<tr style='background-color: " + sColor + "; height: 36px;'>");

                loSB.AppendLine("<td style='width: 36px;'><div style='margin: 8px; width: 16px; height: 16px; background-color: " + loRow["color"].ToString() + "' /></td>");
                loSB.AppendLine("<td style='width: 60px;'>" + loRow["value"].ToString() + "</td>");
                loSB.AppendLine("<td style='width: calc(100%-96px)'>" + loRow["shelper_name"].ToString() + "</td>");

                loSB.AppendLine("</tr>");
            }
            loSB.AppendLine("</table>");

            return loSB.ToString();
        }

        /// <summary>
        /// Renders the computer list built by defenderGetDataComputers into a scrollable HTML
        /// table. lbFullList adds info and remote-tool columns and hides rows whose online image
        /// contains "_dead".
        /// </summary>
        public static string defenderGetHTMLComputers(DataTable loDataTable, string lsRemoteTools, string lsSelectedComputer, string lsLanguage, string lsConnectionString, bool lbFullList, string lsApplicationPath, string lsRequestURLHost, string lsMapPath)
        {
            StringBuilder loSB = new StringBuilder();
            
            DataTable loDTMenu = new DataTable();
            // The menu file supplies translations for the remote-tool tooltip. Only its second
            // table is used. A missing or unreadable file leaves loDTMenu empty.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDS = new DataSet();
                    loDS.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loDTMenu = loDS.Tables[1].Copy();
                }
                catch
                {
                }
            }

            //serverside, lets track a color
            string sColor = "#ffffff";
            string sActiveColor = "#ffffff";

            loSB.AppendLine("<div style='height: 600px; height: 600px; width: 100%; overflow-y: scroll;'>");

            loSB.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            // Each row's onclick and button handlers receive a JSON string with escaped quotes:
            // the attribute is single-quoted, the JS string double-quoted, and the inner JSON
            // quotes appear as \" in the output.
            foreach (DataRow loRow in loDataTable.Rows)
            {
                //check if we need to show
                bool lbProcessComputer = true;
                // Filtering applies only to the full list, and it tests "_dead" rather than
                // "dead".
                if(lbFullList && loRow["simage_online"].ToString().Contains("_dead"))
                {
                    lbProcessComputer = false;
                }

                if (lbProcessComputer)
                {
                    // Stripes alternate only over rows that are actually shown, so hidden rows do
                    // not break the pattern. The selected computer gets grey #cccccc, but the
                    // stripe sequence carries on from its normal color.
                    if (sColor == "#eeeeee") { sColor = "#ffffff"; } else { sColor = "#eeeeee"; };
                    sActiveColor = sColor;
                    if (loRow["id"].ToString() == lsSelectedComputer)
                    {
                        sActiveColor = "#cccccc";
                    }

                    // Uses the same thresholds as the rating in defenderGetDataComputers: empty
                    // engine is red, "?" is grey, and any longer name is blue.
                    string avcolor = "#ff0000";
                    if (loRow["shelper_antivirusproduct"].ToString() == "?")
                    {
                        avcolor = "#cccccc";
                    }
                    if (loRow["shelper_antivirusproduct"].ToString().Length >1)
                    {
                        avcolor = "#5AA1DD";
                    }

                    loSB.AppendLine("<tr onclick='defendercomputerclick(event,\"{\\\"clientid\\\":\\\"" + loRow["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + loRow["id"].ToString() + "\\\",\\\"filterstatus\\\":\\\"" + "" + "\\\",\\\"filterreleased\\\":\\\"" + "" + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='patchcomputerrow' id='patchcomputerrow" + loRow["id"].ToString() + "' style='background-color: " + sActiveColor + "; height: 36px;'>");

                    loSB.AppendLine("<td style='width: 36px; cursor: pointer; '><img src='" + loRow["shelper_image"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
                    loSB.AppendLine("<td style='cursor: pointer; width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + loRow["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + loRow["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingPowerDialog\",false)' class='divButton'><img src='" + loRow["simage_online"].ToString() + "' style='width: 22px; height: 22px;'></div></td>");
                    // simage_os already contains markup from clsString.GetImageForOS, so it is
                    // inserted without encoding. The search tag is likewise raw markup.
                    loSB.AppendLine("<td style='width: 36px; cursor: pointer; '>" + loRow["simage_os"].ToString() + "</td>");
                    loSB.AppendLine("<td style='width: 36px;'><div style='margin: 8px; width: 16px; height: 16px; background-color: " + avcolor + "' /></td>");
                    string lsDescription = HttpUtility.HtmlEncode(loRow["name"].ToString());
                    // A non-empty compliance alias is shown first, with the computer name in
                    // brackets, for example "Alias (PC01)". Both parts are HTML-encoded.
                    if (loRow["compliancealias"].ToString() != "")
                    {
                        lsDescription = HttpUtility.HtmlEncode(loRow["compliancealias"].ToString()) + " (" + HttpUtility.HtmlEncode(loRow["name"].ToString()) + ")";
                    }
                    loSB.AppendLine("<td style='cursor: pointer; '>" + lsDescription + loRow["shelper_searchtag"].ToString() + "</td>");

                    loSB.AppendLine("<td style='cursor: pointer; '>" + HttpUtility.HtmlEncode(loRow["shelper_antivirusproduct"].ToString()) + " </td>");
                    
                    if (lbFullList)
                    {
                        loSB.AppendLine("<td style='width: 36px;'>");
                        loSB.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + loRow["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + loRow["id"].ToString() + "\\\",\\\"sourcetype\\\":\\\"deliveries\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingInfoDialog\",false)' class='divButton'><img src='" + lsApplicationPath + "/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                        loSB.AppendLine("</td>");
                    }

                    //2021-06-23; future support
                    int liAgentVersion = 0;
                    // agentversion holds the version name from pe_AgentVersion. Any non-numeric or
                    // missing name converts with an exception and leaves 0, which hides both task
                    // buttons.
                    try{
                        liAgentVersion = Convert.ToInt32(loRow["agentversion"]);
                    }
                    catch{}

                    string lsText = lsApplicationPath + "/Content/images/defenderread.svg";
                    // The spinner replaces the read icon while a read task is still unstarted,
                    // unless the online image reports power_off.
                    if (loRow["TaskDefenderRead"].ToString()!= "" && !loRow["simage_online"].ToString().ToLower().Contains("power_off"))
                    {
                        lsText = lsApplicationPath + "/Content/images/ajax-loader.gif";
                    }
                    loSB.AppendLine("<td style='width: 36px;'>");
                    // The cell is always emitted so the column count stays the same for every row.
                    // The button inside appears only from agent version 251 upward.
                    if (liAgentVersion >= 251)
                    {
                        loSB.AppendLine("<div onclick='defenderactiondirectread(event,\"{\\\"clientid\\\":\\\"" + loRow["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + loRow["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'><img src='" + lsText + "' style='width: 22px; height: 22px;'></div>");
                    }
                    loSB.AppendLine("</td>");

                    lsText = lsApplicationPath + "/Content/images/defenderscan.svg";
                    // Same rule as the read button, but driven by the pending scan task.
                    if (loRow["TaskDefenderAction"].ToString() != "" && !loRow["simage_online"].ToString().ToLower().Contains("power_off"))
                    {
                        lsText = lsApplicationPath + "/Content/images/ajax-loader.gif";
                    }
                    loSB.AppendLine("<td style='width: 36px;'>");
                    if (liAgentVersion >= 251)
                    {
                        loSB.AppendLine("<div onclick='defenderactiondirectpatch(event,\"{\\\"clientid\\\":\\\"" + loRow["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + loRow["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'><img src='" + lsText + "' style='width: 22px; height: 22px;'></div>");
                    }
                    loSB.AppendLine("</td>");

                    if (lbFullList)
                    {
                        string lsImage = "";
                        // The remote button appears only when remote tools are configured and the
                        // online image contains neither "dead" nor "off". The empty cell is still
                        // written so columns stay aligned.
                        if (!loRow["simage_online"].ToString().Contains("dead") && !loRow["simage_online"].ToString().Contains("off") && lsRemoteTools!="")
                        {
                            // TranslateItem takes the menu table by ref, keyed on lblTitleRemote
                            // in the deliveries.staging section for the requested language.
                            lsImage = "<div class='divButton' onclick='remoteconnect(event,\"{\\\"clientid\\\":\\\"" + loRow["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + loRow["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")'><img src='" + lsApplicationPath + "/Content/images/remotedesktop.svg' title='" + clsString.TranslateItem("lblTitleRemote", "deliveries.staging", lsLanguage, ref loDTMenu) + "' style='width: 22px; height: 22px;'></div>";
                        }
                        loSB.AppendLine("<td style='width: 36px;' class='mobilehide'>" + lsImage + "</td>");
                    }

                    loSB.AppendLine("</tr>");
                }
            }
            loSB.AppendLine("</table>");

            loSB.AppendLine("</div>");

            return loSB.ToString();
        }
    }
}
