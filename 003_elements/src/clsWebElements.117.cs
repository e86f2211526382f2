/*
 * Builds the HTML and data tables behind a patching view. patchingGetDataComputers runs one set of
 * SQL queries per client id and adds computed helper columns to each computer row, such as status
 * images, open patch counts, a verdict and a hidden search tag. It then merges the valid rows into
 * one table. patchingGetDataEmptyChartTable counts such rows by their shelper_verdict value to
 * build chart slices. patchingGetHTMLRelease renders a list of patch rows for the left or right
 * column of a two-sided list, and patchingJsonArgument escapes each value placed in its click
 * handlers. Both rendering methods read labels from the second table of content\menu.xml on every
 * call.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Web.UI.WebControls;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.UI;
using Newtonsoft.Json.Linq;
using WelraNex;
using System.Data.SqlClient;
using System.Security;
using System.Linq;
using System.Web;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Escapes a value for use inside a JSON string that is itself inside a JavaScript string
        /// literal in an HTML attribute. The first JavaScriptStringEncode makes the value valid
        /// inside the JSON string. The second makes that escaped JSON text valid inside the outer
        /// JS literal. HtmlAttributeEncode then protects the attribute. Worked example: a"b becomes
        /// a\"b, then a\\\"b, and finally has its quote attribute-encoded as &amp;quot;.
        /// </summary>
        private static string patchingJsonArgument(string lsValue)
        {
            return HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(lsValue)));
        }

        /// <summary>
        /// Returns a scrollable table with one row per patch in loDataTable. Element ids and
        /// classes carry lsSide, so the left and right lists can sit on one page without clashing.
        /// Each row needs the columns Title, id, type, msrcseverity, category, Action,
        /// shelper_searchtag and LastDeploymentChangeTime.
        /// </summary>
        public static string patchingGetHTMLRelease(System.Data.DataTable loDataTable, string lsSide, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Counts every input row, including rows past the render limit below.
            int iRecords = 0;

            //search data
            System.Data.DataTable ldtDataMenu = new System.Data.DataTable();
            // The menu table is passed by ref to clsString.TranslateItem. If menu.xml is missing,
            // unreadable or has fewer than two tables, the empty table created above is used and
            // the exception is swallowed.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {

                    System.Data.DataSet ldtsXML = new System.Data.DataSet();
                    ldtsXML.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Copy detaches the menu table from the DataSet that was read.
                    ldtDataMenu = ldtsXML.Tables[1].Copy();
                }
                catch { }

            }

            System.Text.StringBuilder lsSB = new System.Text.StringBuilder();
            lsSB.AppendLine("<div style='height: 708px; overflow-y: scroll; overflow-x: hidden; width: 100%'>");
            // The table id includes the side, so side "left" gives "tableleftside".
            lsSB.AppendLine("<table style='width: 100%;' id='table" + lsSide + "side'>");
         

            // Starts at white so that the toggle below gives the first row the grey shade. The
            // rows then alternate grey and white.
            string sColor = "#ffffff";

            foreach (DataRow ldr in loDataTable.Rows)
            {
                int iEnabled = 1;

                if (sColor == "#eeeeee")
                {
                    sColor = "#ffffff";
                }
                else
                {
                    sColor = "#eeeeee";
                }

                // The ListItem only carries the title and id into the markup below. Its Text is
                // HTML-encoded when it is written out.
                ListItem loLi = new ListItem();
                loLi.Text = ldr["Title"].ToString();
                loLi.Value = ldr["id"].ToString();

                string sLinkColor = "#000000";
                // clsString picks the icon file name from the patch type, severity, category and
                // title. The path is built from lsApplicationPath.
                string imgpath = lsApplicationPath + "/Content/images/" + clsString.GetImageForPatch(ldr["type"].ToString(), ldr["msrcseverity"].ToString(), ldr["category"].ToString(), ldr["title"].ToString());
              

                if (iEnabled == 0)
                {
                    sLinkColor = "#cccccc";
                }
                if (ldr["Action"].ToString() == "2")
                {
                    sLinkColor = "#ff0000";
                }

                loLi.Selected = false;
                // Only the first 5000 rows produce markup. Later rows are still counted but are
                // not shown.
                if (iRecords < 5000)
                {
                    // Ids combine side and patch id, so side "left" and id "42" give row id
                    // "patchrowleftside42". The script handlers depend on these ids to find the
                    // row.
                    lsSB.AppendLine("<tr class='item" + lsSide + "side' id='patchrow" + lsSide + "side" + ldr["id"].ToString() + "' style='background-color: " + sColor + "' >");
                    // The checkbox class holds only the side, e.g. "checkboxleft", so all
                    // checkboxes of one list can be selected together. The name holds the patch
                    // id.
                    lsSB.AppendLine("<td style='width: 36px;'><input class='checkbox" + lsSide + "' name='checkbox" + ldr["id"].ToString() + "' type='checkbox' style='width: 22px; height: 22px; margin: 5px;' /></td>");
                    lsSB.AppendLine("<td style='width: 36px;'><img src='" + imgpath + "' style='width: 22px; height: 22px; margin: 5px;' /></td>");
                    // The title is HTML-encoded, but shelper_searchtag is appended as markup as it
                    // stands, so a hidden search-tag element from the data becomes part of the
                    // cell.
                    lsSB.AppendLine("<td><div id='text" + lsSide + "side" + ldr["id"].ToString() + "' style='color: " + sLinkColor + ";text-decoration: none; max-height: 36px; overflow: hidden; line-height: 14px;'>" + HttpUtility.HtmlEncode(loLi.Text) + ldr["shelper_searchtag"].ToString() + "</div></td>");
                    string ldDeploytime = "";
                    try
                    {
                        // Null or unparseable dates leave the cell empty. Valid dates show as a
                        // two-digit year, month and day joined with hyphens.
                        ldDeploytime = Convert.ToDateTime(ldr["LastDeploymentChangeTime"]).ToString("yy-MM-dd");
                    }
                    catch { }
                    
                    lsSB.AppendLine("<td><div id='date" + lsSide + "side" + ldr["id"].ToString() + "' style='color: " + sLinkColor + ";text-decoration: none; max-height: 36px; overflow: hidden; line-height: 14px; white-space: nowrap;'>" + ldDeploytime + "</div></td>");
                    // The info button passes a JSON object with clientid, hotfixid and language as
                    // a JS string to jsoncommondialog, naming the dialog "patchTooltipDialog". In
                    // the C# source, \\\" produces \" in the output, which is an escaped quote
                    // inside the JS literal.
                    lsSB.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + patchingJsonArgument(lsClientId) + "\\\",\\\"hotfixid\\\":\\\"" + patchingJsonArgument(ldr["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + patchingJsonArgument(lsLanguage) + "\\\"}\",\"patchTooltipDialog\",false)' ><img src='" + lsApplicationPath + "/Content/images/info.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref ldtDataMenu) + "' style='width: 22px; height: 22px;' /></div></td>");
                    string arrowimg = "arrowright.svg";
                    // Rows on the right list point left and rows on any other side point right,
                    // showing the direction patchmove sends them.
                    if (lsSide == "right")
                    {
                        arrowimg = "arrowleft.svg";
                    }
                    // The side value sent to patchmove gets a "side" suffix, so "left" is sent as
                    // "leftside". This matches the id fragments used in the row markup.
                    lsSB.AppendLine("<td style='width: 36px;'><div id='patchmove" + ldr["id"].ToString() + "' onclick='patchmove(event,\"{\\\"clientid\\\":\\\"" + patchingJsonArgument(lsClientId) + "\\\",\\\"hotfixid\\\":\\\"" + patchingJsonArgument(ldr["id"].ToString()) + "\\\",\\\"side\\\":\\\"" + patchingJsonArgument(lsSide) + "side\\\",\\\"language\\\":\\\"" + patchingJsonArgument(lsLanguage) + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/" + arrowimg + "' style='width: 22px; height: 22px;'></div></td>");
                    string lsDisplay = " display: none;";
                    string imglock = "unlock.svg";
                    // The lock column is visible only on the right list. On any other side the
                    // cell is rendered but hidden, keeping the column count equal on both sides.
                    if (lsSide == "right")
                    {
                        lsDisplay = "";
                    }
                    if (ldr["action"].ToString() == "2")
                    {
                        imglock = "lock_red.svg";
                    }

                    // The lock image id, e.g. "imgrightsidelock42", and its name attribute carry
                    // the patch id, so patchlock can find and swap the icon.
                    lsSB.AppendLine("<td id='lock" + lsSide + "side" + ldr["id"].ToString() + "' style='width: 36px;" + lsDisplay + "'><div onclick='patchlock(event,\"{\\\"clientid\\\":\\\"" + patchingJsonArgument(lsClientId) + "\\\",\\\"hotfixid\\\":\\\"" + patchingJsonArgument(ldr["id"].ToString()) + "\\\",\\\"side\\\":\\\"" + patchingJsonArgument(lsSide) + "side\\\",\\\"language\\\":\\\"" + patchingJsonArgument(lsLanguage) + "\\\"}\")' class=\"divButton\"><img id='img" + lsSide + "sidelock" + ldr["id"].ToString() + "' src='/fragments2/content/images/" + imglock + "' name='" + ldr["id"].ToString() + "' style='width: 22px; height: 22px;' /></div></td>");

                    lsSB.AppendLine("</tr>");
                }
                iRecords += 1;
            }

            lsSB.AppendLine("</table>");
            lsSB.AppendLine("</div>");
            return lsSB.ToString();
        }



        /// <summary>
        /// Returns one row per patch verdict, with a translated label, a count, a color, a status
        /// key and a sort order. loComputerTable must have a shelper_verdict column, as filled in
        /// by patchingGetDataComputers.
        /// </summary>
        public static DataTable patchingGetDataEmptyChartTable(System.Data.DataTable loComputerTable, bool lbShowEmptyValues, string lsLanguage, string lsMapPath)
        {
            // The menu table is loaded here the same way as in patchingGetHTMLRelease. Failures
            // leave it empty.
            System.Data.DataTable ldtDataMenu = new System.Data.DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {

                    System.Data.DataSet ldtsXML = new System.Data.DataSet();
                    ldtsXML.ReadXml(lsMapPath + "\\content\\menu.xml");
                    ldtDataMenu = ldtsXML.Tables[1].Copy();
                }
                catch { }

            }

            // The column names are the schema a caller reads for chart slices. value is a count of
            // computers and iOrder comes from clsString.getPatchVerdictOrder.
            System.Data.DataTable ldtData = new System.Data.DataTable();
            ldtData.Columns.Add("shelper_name", typeof(string));
            ldtData.Columns.Add("value", typeof(int));
            ldtData.Columns.Add("color", typeof(string));
            ldtData.Columns.Add("statusvalue", typeof(string));
            ldtData.Columns.Add("iOrder", typeof(int));
            System.Data.DataRow ldr = ldtData.NewRow();
            

            // When lbShowEmptyValues is true, the unknown, good, warning and bad rows are left
            // out. Only outdated, eol, full and reboot remain, four rows instead of eight.
            if (!lbShowEmptyValues)
            {
                ldr = ldtData.NewRow();
                ldr["shelper_name"] = clsString.TranslateItem("patchingstatusunknown", "patching", lsLanguage, ref ldtDataMenu);
                // DataTable.Select compares strings according to the source table's CaseSensitive
                // setting. The count is the number of matching rows, and 0 when none match.
                ldr["value"] = loComputerTable.Select("shelper_verdict='Unknown'").Length;
                ldr["color"] = "#aaaaaa";
                ldr["statusvalue"] = "unknown";
                ldr["iOrder"] = clsString.getPatchVerdictOrder("unknown");
                ldtData.Rows.Add(ldr);
            }

            ldr = ldtData.NewRow();
            ldr["shelper_name"] = clsString.TranslateItem("patchingstatusoutdated", "patching", lsLanguage, ref ldtDataMenu);
            ldr["value"] = loComputerTable.Select("shelper_verdict='Outdated'").Length;
            // Index 1 of clsString.GetChartColor is shared by outdated, eol, full, reboot and bad.
            // Good uses index 0 and warning uses index 2.
            ldr["color"] = clsString.GetChartColor(1);
            ldr["statusvalue"] = "outdated";
            ldr["iOrder"] = clsString.getPatchVerdictOrder("outdated");
            ldtData.Rows.Add(ldr);

            ldr = ldtData.NewRow();
            ldr["shelper_name"] = clsString.TranslateItem("patchingstatuseol", "patching", lsLanguage, ref ldtDataMenu);
            ldr["value"] = loComputerTable.Select("shelper_verdict='EOL'").Length;
            ldr["color"] = clsString.GetChartColor(1);
            ldr["statusvalue"] = "eol";
            ldr["iOrder"] = clsString.getPatchVerdictOrder("eol");
            ldtData.Rows.Add(ldr);

            ldr = ldtData.NewRow();
            ldr["shelper_name"] = clsString.TranslateItem("patchingstatusfull", "patching", lsLanguage, ref ldtDataMenu);
            // This filter uses lowercase 'full', while the other verdicts are capitalised.
            ldr["value"] = loComputerTable.Select("shelper_verdict='full'").Length;
            ldr["color"] = clsString.GetChartColor(1);
            ldr["statusvalue"] = "full";
            ldr["iOrder"] = clsString.getPatchVerdictOrder("full");
            ldtData.Rows.Add(ldr);

            ldr = ldtData.NewRow();
            ldr["shelper_name"] = clsString.TranslateItem("patchingstatusreboot", "patching", lsLanguage, ref ldtDataMenu);
            ldr["value"] = loComputerTable.Select("shelper_verdict='Reboot'").Length;
            ldr["color"] = clsString.GetChartColor(1);
            ldr["statusvalue"] = "reboot";
            ldr["iOrder"] = clsString.getPatchVerdictOrder("reboot");
            ldtData.Rows.Add(ldr);
            
            if (!lbShowEmptyValues)
            {
                ldr = ldtData.NewRow();
                ldr["shelper_name"] = clsString.TranslateItem("patchingstatusgood", "patching", lsLanguage, ref ldtDataMenu);
                ldr["value"] = loComputerTable.Select("shelper_verdict='Good'").Length;
                ldr["color"] = clsString.GetChartColor(0);
                ldr["statusvalue"] = "good";
                ldr["iOrder"] = clsString.getPatchVerdictOrder("good");
                ldtData.Rows.Add(ldr);

                ldr = ldtData.NewRow();
                ldr["shelper_name"] = clsString.TranslateItem("patchingstatuswarning", "patching", lsLanguage, ref ldtDataMenu);
                ldr["value"] = loComputerTable.Select("shelper_verdict='Warning'").Length;
                ldr["color"] = clsString.GetChartColor(2);
                ldr["statusvalue"] = "warning";
                ldr["iOrder"] = clsString.getPatchVerdictOrder("warning");
                ldtData.Rows.Add(ldr);

                ldr = ldtData.NewRow();
                ldr["shelper_name"] = clsString.TranslateItem("patchingstatusbad", "patching", lsLanguage, ref ldtDataMenu);
                ldr["value"] = loComputerTable.Select("shelper_verdict='Bad'").Length;
                ldr["color"] = clsString.GetChartColor(1);
                ldr["statusvalue"] = "bad";
                ldr["iOrder"] = clsString.getPatchVerdictOrder("bad");
                ldtData.Rows.Add(ldr);
            }

            return ldtData;
        }

        /// <summary>
        /// lsMultiClientId holds client ids separated by ';'. Each one is processed in turn and its
        /// rows are appended to one result. A failure in one client is logged and skipped, so the
        /// other clients still contribute rows. With lbAliveOnly set, computers whose online image
        /// is a dead one are left out.
        /// </summary>
        public static DataTable patchingGetDataComputers(string lsMultiClientId, bool lbAliveOnly, string lsConnectionString, string lsApplicationPath)
        {
            writeToLogFile("start grd2Computer_NeedDataSource " + lsMultiClientId, WelraNex.ClueLogLevel._2_INFO);
            // One clsDB connection is shared by all clients in the loop. It is opened here and
            // closed after the loop.
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // Switches the shared connection to dirty reads for all the queries below. It is
            // switched back to READ COMMITTED after the loop.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");


            System.Data.DataTable ldtFinal = new System.Data.DataTable();
            // An empty input still yields one empty client id, so one pass always runs.
            foreach (string lsClientId in lsMultiClientId.Split(Convert.ToChar(";")))
            {
                writeToLogFile("start patchingGetDataComputers [" + lsClientId + "]", WelraNex.ClueLogLevel._2_INFO);
                try
                {
                    // Doubles single quotes so that the id stays inside the quoted SQL literals it
                    // is put into.
                    string lsSqlClientId = lsClientId.Replace("'", "''");

                    //default
                    string lsHostDeadDays = "90";

                    //loop clients and get deaddays
                    foreach (DataRow ldr in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsSqlClientId + "' AND [sName]='hostdeaddays'", true).Rows)
                    {
                        // The default is 90. If several hostdeaddays rows exist, the last one read
                        // wins.
                        lsHostDeadDays = ldr["sValue"].ToString();
                    }

                    int iHostDeadDays = 90;
                    try
                    {
                        // A non-numeric setting leaves iHostDeadDays at 90.
                        iHostDeadDays = Convert.ToInt32(lsHostDeadDays);
                    }
                    catch { }

                    writeToLogFile("deaddays: " + iHostDeadDays.ToString(), WelraNex.ClueLogLevel._2_INFO);

                    //max bad days
                    int imaxbaddays = 5;
                    //max very bad days
                    int imaxverybaddays = 10;
                    //max reboot days
                    int imaxrebootdays = 30;
                    //retrieve the values from db
                    foreach (DataRow ldr in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsSqlClientId + "' AND [sName]='patchingbad'", true).Rows)
                    {
                        // Maps a setting name to its threshold. A value that will not convert
                        // leaves the default in place (5, 10 or 30).
                        switch (ldr["sName"].ToString())
                        {
                            case "patchingbad":
                                
                                    try
                                    {
                                        imaxbaddays = Convert.ToInt32(ldr["sValue"].ToString());
                                    }
                                    catch { }
                                
                                break;
                            case "patchingverybad":
                                
                                    try
                                    {
                                        imaxverybaddays = Convert.ToInt32(ldr["sValue"].ToString());
                                    }
                                    catch { }
                                
                                break;
                            case "patchingrebootdays":
                                
                                    try
                                    {
                                        imaxrebootdays = Convert.ToInt32(ldr["sValue"].ToString());
                                    }
                                    catch { }
                                
                                break;
                        }
                    }
                    //build query
                    string lsSQL = "";
                    // The SELECT adds derived columns through correlated subqueries. The helper
                    // code below reads them by name: LastChangeTime, TotalPatches, OpenPatches,
                    // RebootPending, profileid, wirelessstate, compliancealias,
                    // lastrebootfrommeta, LastRefresh, TaskRefresh, TaskPatch, hasTouch,
                    // isWorkStation, LastReboot and FreeBytes.
                    lsSQL += "SELECT *, [trc_rawTerminalSession].[WorkstationName], [trc_rawTerminalSession].[UserName], [trc_rawTerminalSession].[Domain], ";
                    // LastChangeTime is set only when an update linked to the computer changed
                    // within the dead-days window. With the default of 90 the cutoff is now minus
                    // 90 days, and older changes leave the column null.
                    lsSQL += "(select top(1) trc_wu_Update.LastDeploymentChangeTime from trc_wu_ComputerUpdates join trc_wu_Update on trc_wu_Update.ID = trc_wu_ComputerUpdates.UpdateID where trc_wu_ComputerUpdates.ComputerID = trc_Computer.Id and LastDeploymentChangeTime> '" + DateTime.Now.AddDays(-1 * (iHostDeadDays)).ToString("yyyy-MM-ddTHH:mm:ss") + "') [LastChangeTime], ";
                    lsSQL += "(SELECT Count([Id]) FROM [trc_wu_ComputerUpdates] WHERE [trc_Computer].[Id]=[trc_wu_ComputerUpdates].[ComputerID] ) TotalPatches, ";
                    // Counts not-installed updates that cannot ask for user input.
                    lsSQL += "(SELECT Count(trc_wu_ComputerUpdates.[Id]) FROM [trc_wu_ComputerUpdates] JOIN [trc_wu_Update] ON [trc_wu_ComputerUpdates].[UpdateId]=[trc_wu_Update].[Id] WHERE [trc_Computer].[Id]=[trc_wu_ComputerUpdates].[ComputerID] AND [IsInstalled]='false' and installationbehaviorcanrequestuserinput='false' ) OpenPatches, ";
                    lsSQL += "(SELECT TOP(1) [Value] FROM [trc_rawRegistry] WHERE [Name]='PendingFileRenameOperations' AND trc_rawRegistry.[ComputerId]=[trc_Computer].[Id]) RebootPending, ";
                    lsSQL += "(select top(1) [profile_id] from [pe_schedule] where pe_schedule.host_id=trc_Computer.id) [profileid], ";
                    lsSQL += "(select top(1) [value] from [trc_ComputerMeta] where trc_ComputerMeta.computerid=trc_Computer.id and [name]='wirelessstate') [wirelessstate], ";
                    lsSQL += "(select top(1) [value] from [trc_ComputerMeta] where trc_ComputerMeta.computerid=trc_Computer.id and [name]='compliancealias') [compliancealias], ";
                    lsSQL += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='lastreboot') [lastrebootfrommeta], ";
                    // LastRefresh is the latest finished task of the fixed type shown. TaskRefresh
                    // is an unstarted task of that type. TaskPatch is an unstarted task of any
                    // other type.
                    lsSQL += "(SELECT TOP(1) [FinishedDate] FROM [pe_taskpatch] WHERE [ComputerId]=trc_Computer.id AND [Type]='C79EB122-E617-4D1C-9B88-9E45F7EE2206' AND [FinishedDate] IS NOT NULL ORDER BY [FinishedDate] DESC) [LastRefresh], ";
                    lsSQL += "(SELECT TOP(1) [Id] FROM [pe_taskpatch] WHERE [ComputerId]=[trc_Computer].[Id] AND [Type]='C79EB122-E617-4D1C-9B88-9E45F7EE2206' AND [StartedDate] IS NULL) TaskRefresh, ";
                    lsSQL += "(SELECT TOP(1) [Id] FROM [pe_taskpatch] WHERE [ComputerId]=[trc_Computer].[Id] AND [Type]<>'C79EB122-E617-4D1C-9B88-9E45F7EE2206' AND [StartedDate] IS NULL) TaskPatch, ";
                    lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
                    lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation], ";
                    lsSQL += "(select TOP(1) [value0] from trc_rawWMI where WMIConfigId='50397eb3-292d-425b-9c56-fbed1c355da8' and trc_rawWMI.ComputerId=trc_Computer.id) [LastReboot], ";
                    lsSQL += "(select TOP(1) [FreeBytes] from trc_rawHarddisk where IsSystemDrive='1' and trc_rawHarddisk.computerid=trc_Computer.id) [FreeBytes] ";
                    lsSQL += "FROM [trc_Computer] ";
                    // The left join keeps computers with no session. When several sessions
                    // qualify, it picks one connected, active or busy session with a non-empty
                    // user name.
                    lsSQL += "LEFT JOIN trc_rawTerminalSession ON [trc_rawTerminalSession].[Id]=(SELECT TOP(1) [id] from [trc_rawTerminalSession] WHERE ([State]='wtsconnected' or [State]='wtsactive' or [state]='WTSBusy') and UserName<>'' AND [ComputerId]=[trc_Computer].[Id]) ";
                    lsSQL += "LEFT OUTER JOIN pe_schedule ON [pe_schedule].[host_id]=[trc_Computer].[Id] ";
                    // Excludes deleted computers and iPhone or iPad models. A null PCModel is
                    // kept.
                    lsSQL += "WHERE  [clientid]='" + lsSqlClientId + "' AND ([Deleted] IS NULL OR [Deleted]='false') ";
                    lsSQL += "AND (([PCModel] NOT LIKE 'iphone%' AND [PCModel] NOT LIKE 'ipad%') OR [PCModel] IS NULL) ";
                    lsSQL += "ORDER BY [Name] ASC";
                    writeToLogFile(lsSQL, WelraNex.ClueLogLevel._2_INFO);

                    writeToLogFile("end step1 grd2Computer_NeedDataSource", WelraNex.ClueLogLevel._2_INFO);
                    //Data from database
                    System.Data.DataTable ldtTable = loDB.GetDataTable(lsSQL, true);

                    // The lookup tables below are loaded once per client and then filtered in
                    // memory for each computer row.
                    System.Data.DataTable ldtPatchGroupMembers = loDB.GetDataTable("SELECT * FROM trc_wu_UpdatePatchGroupMembers JOIN [trc_wu_updatepatchgroup] on [trc_wu_updatepatchgroup].[id]=[trc_wu_UpdatePatchGroupMembers].PatchGroupId WHERE [clientid]='" + lsSqlClientId + "'", true);
                    System.Data.DataTable ldtOSVersions = loDB.GetDataTable("SELECT * FROM [pe_os]", true);

                    writeToLogFile("end step1 grd2Computer_NeedDataSource adding rows ", WelraNex.ClueLogLevel._2_INFO);
                    // Helper columns are added after the query, so each row starts with them null
                    // until the loop fills them.
                    ldtTable.Columns.Add("shelper_image", typeof(string));
                    ldtTable.Columns.Add("simage_online", typeof(string));
                    ldtTable.Columns.Add("simage_patchgroup", typeof(string));
                    ldtTable.Columns.Add("shelper_patchgroup", typeof(string));
                    ldtTable.Columns.Add("shelper_statusimage", typeof(string));
                    ldtTable.Columns.Add("scolor", typeof(string));
                    ldtTable.Columns.Add("shelper_openpatches", typeof(string));
                    ldtTable.Columns.Add("shelper_opennative", typeof(string));
                    ldtTable.Columns.Add("shelper_opendrivers", typeof(string));
                    ldtTable.Columns.Add("shelper_opensoftware", typeof(string));
                    ldtTable.Columns.Add("simage_os", typeof(string));
                    ldtTable.Columns.Add("shelper_remotetext", typeof(string));
                    ldtTable.Columns.Add("shelper_searchtag", typeof(string));
                    ldtTable.Columns.Add("bhelper_remoteimgvisible", typeof(bool));
                    ldtTable.Columns.Add("shelper_verdict", typeof(string));
                    ldtTable.Columns.Add("iOrder", typeof(int));
                    ldtTable.Columns.Add("shelper_online", typeof(string));
                    ldtTable.Columns.Add("bhelper_valid", typeof(bool));
                    ldtTable.Columns.Add("dhelper_lastreboot", typeof(DateTime));
                    ldtTable.Columns.Add("ihelper_lastrebootdays", typeof(int));
                    
                    clsReport loReport = new clsReport("");              
                    clsString loString = new clsString();

                    writeToLogFile("end step1 grd2Computer_NeedDataSource GetDeliveriesPatchesAll ", WelraNex.ClueLogLevel._2_INFO);

                    //collect all relevant deliveries in a table
                    System.Data.DataTable ldtDeliveriesPatchesAll = loReport.GetDeliveriesPatchesAll(ref loDB, lsClientId);

                    writeToLogFile("end step1 grd2Computer_NeedDataSource GetDeliveriesPatchesAll done", WelraNex.ClueLogLevel._2_INFO);

                    System.Data.DataTable ldtDataOSVersion = loDB.GetDataTable("select * from trc_rawWMI where WMIConfigId='3cc5269e-1b65-4c1b-9321-b6b310666cd7'", true);
                    // These WMI rows are not filtered by client. clsReport.GetLastRebootForDevice
                    // picks the device's own row by id.
                    System.Data.DataTable ldtRawWMI = loDB.GetDataTable("select * from trc_rawWMI where wmiconfigid='50397eb3-292d-425b-9c56-fbed1c355da8'", true);
                    // All of the client's settings are loaded here for the per-row minimum free
                    // space lookup.
                    System.Data.DataTable ldtcusGeneral = loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsSqlClientId + "'", true);
                    
                    
                    writeToLogFile("found getdeliveriespatchesall: " + ldtDeliveriesPatchesAll.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
                    writeToLogFile("parsing", WelraNex.ClueLogLevel._2_INFO);

                    foreach (DataRow ldr in ldtTable.Rows)
                    {
                        string operatingsystem = ldr["operatingsystem"].ToString();
                        bool bWireless = false;
                        try
                        {
                            // Only the exact text "true" counts as wireless.
                            if (ldr["wirelessstate"].ToString() == "true")
                            {
                                bWireless = true;

                            }
                        }
                        catch { }


                        //online
                        string lsImg_online = "";
                        try
                        {
                            // Casting a DBNull lastpingdate to DateTime? throws. The catch then
                            // leaves the image empty, and the fallback below applies.
                            lsImg_online = loString.GetImageForOnline((DateTime?)ldr["lastpingdate"], 10, Convert.ToInt32(lsHostDeadDays), bWireless, "", "", ldr["WorkstationName"].ToString(), ldr["UserName"].ToString(), ldr["Domain"].ToString());
                        }
                        catch { }

                        if (lsImg_online == "")
                        {
                            // A computer without an online image is treated as dead.
                            lsImg_online = "power_dead.svg";
                        }

                        //valid
                        bool bValid = true;
                        // Rows marked invalid skip all helper columns below and are dropped when
                        // the final table is built.
                        if (lbAliveOnly && lsImg_online.ToLower().Contains("dead")) //don't show computers that are dead
                        {
                            bValid = false;
                        }

                        ldr["bhelper_valid"] = bValid;

                        //set patchgroup
                        if (bValid)
                        {
                            

                            //patch group
                            try
                            {
                                // Defaults are set first, so a computer with no patch group gets
                                // an empty id and a plain transparent image.
                                ldr["shelper_patchgroup"] = "";
                                ldr["simage_patchgroup"] = "<img src=\"" + lsApplicationPath + "/Content/images/transparent.png\" />";
                                System.Data.DataRow[] ldrPGM = ldtPatchGroupMembers.Select("MemberId='" + ldr["id"].ToString() + "'");
                                if (ldrPGM.Length > 0)
                                {
                                    ldr["shelper_patchgroup"] = ldrPGM[0]["patchgroupid"].ToString();
                                    // The first matching membership wins. The group's title and
                                    // color are attribute-encoded into the image's tooltip and
                                    // background.
                                    ldr["simage_patchgroup"] = "<img src='" + lsApplicationPath + "/Content/images/transparent.png' title='" + HttpUtility.HtmlAttributeEncode(ldrPGM[0]["Title"].ToString()) + "' style='background-color: " + HttpUtility.HtmlAttributeEncode(ldrPGM[0]["Color"].ToString()) + ";' />";
                                }
                            }
                            catch { }

                            //reboot stuff
                            ldr["ihelper_lastrebootdays"] = 0;
                            // The reboot age stays 0 when the last reboot cannot be found.
                            try
                            {
                                DateTime ldtLastReboot = clsReport.GetLastRebootForDevice(ldr["id"].ToString(), ldr["lastrebootfrommeta"].ToString(), ldtRawWMI);
                                ldr["dhelper_lastreboot"] = ldtLastReboot;
                                try
                                {
                                    // Convert.ToInt32 rounds the day count to the nearest whole
                                    // number, so 2.6 days gives 3.
                                    ldr["ihelper_lastrebootdays"] = Convert.ToInt32((DateTime.Now - ldtLastReboot).TotalDays);
                                }
                                catch { }
                            }
                            catch { }

                            //Get missing patches
                            int iTotalOpenPatches = -1;
                            // Each count stays -1 if its Select throws. Patches here are
                            // deliveries whose type is neither driver nor software.
                            try
                            {
                                iTotalOpenPatches = ldtDeliveriesPatchesAll.Select("computerid='" + ldr["id"].ToString() + "' and bhelper_valid='true' and (type<>'driver' and type<>'software')").Length;
                            }
                            catch { }

                            //Get missing software
                            int iTotalOpenSoftware = -1;
                            try
                            {
                                iTotalOpenSoftware = ldtDeliveriesPatchesAll.Select("computerid='" + ldr["id"].ToString() + "' and bhelper_valid='true' and (type='software')").Length;
                            }
                            catch { }

                            //Get missing drivers
                            int iTotalOpenDrivers = -1;
                            try
                            {
                                iTotalOpenDrivers = ldtDeliveriesPatchesAll.Select("computerid='" + ldr["id"].ToString() + "' and bhelper_valid='true' and (type='driver')").Length;
                            }
                            catch { }

                            //Set to helper fields
                            ldr["shelper_opennative"] = iTotalOpenPatches.ToString();
                            // shelper_opennative keeps the raw count. shelper_openpatches is
                            // replaced for display below: a green check image when the count is 0,
                            // and "?" when the computer reports no updates at all. The "?" check
                            // runs last, so it wins when both apply.
                            ldr["shelper_openpatches"] = iTotalOpenPatches.ToString();
                            ldr["shelper_opensoftware"] = iTotalOpenSoftware.ToString();
                            ldr["shelper_opendrivers"] = iTotalOpenDrivers.ToString();
                            if (iTotalOpenPatches == 0)
                            {
                                ldr["shelper_openpatches"] = "<img src='" + lsApplicationPath + "/Content/images/accept.svg' style='width: 22px; height: 22px; padding: 7px;' />";
                            }
                            if (ldr["TotalPatches"].ToString() == "0")
                            {
                                ldr["shelper_openpatches"] = "?";
                            }

                            //Set image for computor
                            try
                            {
                                // clsString picks the device icon from battery, maker, model, OS,
                                // touch and workstation fields.
                                ldr["shelper_image"] = lsApplicationPath + "/Content/images/" + loString.GetImageForPC(ldr["HasBattery"].ToString(), ldr["PCManufacturer"].ToString(), ldr["PCModel"].ToString(), ldr["OperatingSystem"].ToString(), ldr["HasTouch"].ToString(), ldr["isworkstation"].ToString());
                            }
                            catch { }

                            try
                            {

                                ldr["simage_online"] = lsApplicationPath + "/Content/images/" + lsImg_online;
                            }
                            catch { }

                            //Set image for OS
                            string operatingsystemversion = "";
                            // When a computer has several OS-version WMI rows, the last one read
                            // supplies both the version and the name.
                            string lsSqlParser = "";
                            foreach (DataRow ldr2 in ldtDataOSVersion.Select("computerid='" + ldr["id"].ToString() + "'"))
                            {
                                operatingsystemversion = ldr2["Value1"].ToString();
                                lsSqlParser = ldr2["name"].ToString();
                            }


                            if (operatingsystem == "")
                            {
                                // With no operatingsystem value, the WMI name is used, cut at the
                                // first '|'. So "A|B" gives "A".
                                operatingsystem = lsSqlParser;
                                if (lsSqlParser.Contains("|"))
                                {
                                    try
                                    {
                                        operatingsystem = lsSqlParser.Split(Convert.ToChar("|"))[0];
                                    }
                                    catch { }
                                }

                            }
                            ldr["simage_os"] = clsString.GetImageForOS(operatingsystem, lsSqlParser, operatingsystemversion, ldr["Architecture"].ToString(), ldr["ExactOS"].ToString(), ldtOSVersions, lsApplicationPath);

                            // An online computer with a pending file rename under system32 gets
                            // the animated reboot image in place of its online image. The verdict
                            // and mode below then read this new image.
                            if (ldr["sImage_online"].ToString().ToLower().Contains("_on") && ldr["RebootPending"] != DBNull.Value && ldr["RebootPending"].ToString().ToLower().Contains("system32"))
                            {
                                ldr["simage_online"] = lsApplicationPath + "/Content/images/rebootanim.gif";
                            }

                            //background color
                            try
                            {
                                ldr["sColor"] = "#ffffff";
                                int iOpenPatches = 0;
                                try
                                {
                                    // Only a numeric count converts. The check image, "?" and -1
                                    // end as 0 or below, so only a positive count on a computer
                                    // that is not dead turns the row background light red.
                                    iOpenPatches = Convert.ToInt32(ldr["shelper_openpatches"]);
                                }
                                catch { }

                                if (iOpenPatches > 0 && !ldr["simage_online"].ToString().Contains("dead"))
                                {
                                    ldr["sColor"] = "#ffcccc";
                                }
                            }
                            catch { }

                            //shutdown actions
                            ldr["bhelper_remoteimgvisible"] = false;
                            ldr["shelper_remotetext"] = "";

                            //set the needed informations for verdict

                            int iminfreespaceinmb = 20;
                            // Defaults to 20 MB. The last patchingminfreespace setting row that
                            // converts wins.
                            foreach (System.Data.DataRow ldrMinFreespace in ldtcusGeneral.Select("sname='patchingminfreespace'"))
                            {
                                try
                                {
                                    iminfreespaceinmb = Convert.ToInt32(ldrMinFreespace["sValue"].ToString());
                                }
                                catch { }
                            }

                            int ilasthostreporteddays = 0;
                            try
                            {
                                // ilasthostreporteddays receives the TotalPatches count. It stays
                                // 0 when that column is null.
                                ilasthostreporteddays = Convert.ToInt32(ldr["TotalPatches"]);
                            }
                            catch { }

                            //Get Verdict
                            string lsVerdict = clsString.getPatchVerdict(ldr["simage_online"].ToString(), ilasthostreporteddays, iTotalOpenPatches, ldr["freebytes"].ToString(), iminfreespaceinmb, imaxbaddays, imaxverybaddays, Convert.ToInt32(ldr["ihelper_lastrebootdays"]), imaxrebootdays, ldr["LastChangeTime"].ToString(), operatingsystem, operatingsystemversion);
                            ldr["iorder"] = clsString.getPatchVerdictOrder(lsVerdict);
                            ldr["shelper_verdict"] = lsVerdict;

                            string lsSearchComputertag = "";
                            // Free text for the computer search box: name, compliance alias,
                            // maker, model and last logged-in user, separated by spaces.
                            lsSearchComputertag = ldr["name"].ToString() + " " + ldr["compliancealias"].ToString() + " " + ldr["pcmanufacturer"].ToString() + " " + ldr["pcmodel"].ToString() + " " + ldr["LastLoggedInUser"].ToString();

                            //Mode dead yes no
                            string lsMode = "all";
                            // The mode strings nest, so "all alive online" contains "all alive",
                            // and every value contains "all".
                            if (ldr["simage_online"].ToString().Contains("dead"))
                            {
                                lsMode = "all dead";
                            }
                            else
                            {
                                lsMode = "all alive";
                                if (ldr["simage_online"].ToString().Contains("_on"))
                                {
                                    lsMode = "all alive online";
                                }
                            }


                            // The group value is the client id, followed by the patch group id
                            // when there is one.
                            string lsGroup = lsClientId;
                            ldr["shelper_online"] = lsMode;

                            if (ldr["shelper_patchgroup"].ToString() != "")
                            {
                                lsGroup = lsGroup + " " + ldr["shelper_patchgroup"].ToString();
                            }

                            string lsProfile = " all " + ldr["profileid"].ToString();


                            // Writes a hidden div with a quoted JSON-like object keyed by filter
                            // control ids. Its values are the search text, the verdict prefixed
                            // with "(all) ", the mode, the group and the profile.
                            ldr["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">'{ \"MainContent_txtComputerSearch\":\"" +
                              lsSearchComputertag + "\",\"MainContent_ddlFilterVerdict\":\"(all) " +
                              ldr["shelper_verdict"].ToString() + "\",\"MainContent_ddlAlive\":\"" +
                              lsMode + "\",\"MainContent_ddlPatchGroup\":\"" +
                              lsGroup + "\",\"MainContent_ddlProfile\":\"" +
                              lsProfile + "\"}'</div>";
                            // Every backslash in the tag becomes a space, so no backslash is left
                            // to form escape sequences in the quoted values.
                            ldr["shelper_searchtag"] = ldr["shelper_searchtag"].ToString().Replace("\\", " ");
                            ldr["shelper_verdict"] = lsVerdict;
                            writeToLogFile("helperverdict: " + ldr["shelper_verdict"]?.ToString(), WelraNex.ClueLogLevel._2_INFO);
                        }
                    }
                    loString = null;
                    writeToLogFile("parsing done", WelraNex.ClueLogLevel._2_INFO);
                    
                    // Makes later string comparisons in Select expressions on this table ignore
                    // case.
                    ldtTable.CaseSensitive = false;
                    
                    //new columns
                    int iColumns = 0;
                    try
                    {
                        iColumns = ldtFinal.Columns.Count;
                    }
                    catch { }
                    writeToLogFile("columns: " + iColumns.ToString(), WelraNex.ClueLogLevel._2_INFO);
                    // Only the first client whose processing reaches this point defines the result
                    // schema. Later clients' rows are copied into it by column name.
                    if (iColumns == 0)
                    {
                        ldtFinal = ldtTable.Clone();
                    }
                    
                    // Only valid rows are copied, sorted by verdict order within each client.
                    // Clients are appended in the order they appear in lsMultiClientId.
                    foreach (DataRow ldrTable in ldtTable.Select("bhelper_valid=true", "iOrder ASC"))
                    {
                        try
                        {
                            if (1 == 1)

                            {
                                DataRow ldrNew = ldtFinal.NewRow();
                                foreach (DataColumn ldc in ldtTable.Columns)
                                {
                                    // Values are copied column by column because rows cannot be
                                    // added to another table directly. A row that fails to copy is
                                    // skipped by the catch.
                                    ldrNew[ldc.ColumnName] = ldrTable[ldc.ColumnName];
                                }

                                ldtFinal.Rows.Add(ldrNew);
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    // A failure anywhere in one client's processing is logged here, and the loop
                    // moves on. None of that client's rows are added unless the failure happened
                    // during the final copy.
                    writeToLogFile("ccccc " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
                }                
                writeToLogFile("end patchingGetDataComputers [" + lsClientId + "]", WelraNex.ClueLogLevel._2_INFO);
            }

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            writeToLogFile("end grd2Computer_NeedDataSource", WelraNex.ClueLogLevel._2_INFO);

            return ldtFinal;
        }

    }

}
