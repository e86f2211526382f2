/*
 * Loads data for peer-to-peer gateway groups and a filtered computer list, and renders those and
 * hardware rows as HTML table fragments. Each data method opens one clsDB connection, switches it
 * to READ UNCOMMITTED, loads its tables, fills derived columns in memory, then restores READ
 * COMMITTED and disconnects. p2pGetHTMLGroupItems reads the columns p2pGetDataGroupItems builds.
 * GetComputerTypes returns the six type keys and images whose letters match the markers
 * rolloutGetDataPC looks for in image paths. The HTML methods alternate row backgrounds and attach
 * jsoncommondialog onclick handlers that carry JSON payloads as escaped string literals.
 */
using WelraNex;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web;
using static elements.clsWebElements;

namespace elements
{
    public partial class clsWebElements
    {
        /* ==========================================================================================================================
        // p2p group related 
        // ==========================================================================================================================
        */

        public static DataTable p2pGetDataGroupItems(string lsClientId, string lsConnectionString)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsQuery = "";

            lsQuery = $"";
            lsQuery += $"select * ";
            lsQuery += $"from cus_general ";
            // Loads every setting whose name starts with "p2p". The loops below split these into
            // gateway rows, which define the groups, and attribute rows keyed by the same group id
            // suffix.
            lsQuery += $"where client_id='{SqlEscape(lsClientId)}' ";
            lsQuery += $"and sname like 'p2p%' ";
            DataTable ldtCus= loDB.GetDataTable(lsQuery, true);

            lsQuery = "";
            lsQuery += $"select gateway, count(*) [icount] ";
            lsQuery += $"from pe_networkinterfaceipaddress ";
            lsQuery += $"join pe_networkinterface on pe_networkinterface.Id=pe_networkinterfaceipaddress.NetworkInterfaceId ";
            lsQuery += $"join trc_computer on trc_computer.Id=pe_NetworkInterface.ComputerId ";
            lsQuery += $"where trc_Computer.ClientId='{SqlEscape(lsClientId)}' ";
            lsQuery += $"group by gateway ";
            DataTable ldtNetworkInterface= loDB.GetDataTable(lsQuery, true);

            lsQuery = $"select * from pe_building where client_id='{SqlEscape(lsClientId)}'";
            DataTable ldtBuilding = loDB.GetDataTable(lsQuery, true);

            // Result schema. Every column is text except count, which is an int and is filled only
            // in the gateway summing block.
            DataTable ldtGroup = new DataTable();
            ldtGroup.Columns.Add("p2pgroupid", typeof(string));
            ldtGroup.Columns.Add("gateway", typeof(string));
            ldtGroup.Columns.Add("rule", typeof(string));
            ldtGroup.Columns.Add("max", typeof(string));
            ldtGroup.Columns.Add("description", typeof(string));
            ldtGroup.Columns.Add("buildingid", typeof(string));
            ldtGroup.Columns.Add("building", typeof(string));
            ldtGroup.Columns.Add("count", typeof(int));
            foreach (DataRow ldrCus in ldtCus.Rows)
            {
                // Only "p2pgateway<id>" rows create groups. The id is the name with that prefix
                // removed, so "p2pgateway3" gives group "3" with its sValue as the gateway list.
                if (ldrCus["sname"].ToString().StartsWith("p2pgateway"))
                {
                    DataRow ldrPlusGroup = ldtGroup.NewRow();
                    ldrPlusGroup["p2pgroupid"] = ldrCus["sname"].ToString().Replace("p2pgateway", "");
                    ldrPlusGroup["gateway"] = ldrCus["sValue"].ToString();
                    ldtGroup.Rows.Add(ldrPlusGroup);
                }
            }
            //fill missing field from cus_general
            foreach (DataRow ldrGroup in ldtGroup.Rows)
            {
                try
                {
                    // Finds "p2prule3" for group "3". If the key is absent, Select returns an
                    // empty array and [0] throws. The empty catch then leaves the column DBNull.
                    // Each attribute has its own try, so one missing key does not block the
                    // others.
                    ldrGroup["rule"] = ldtCus.Select("sname='p2prule" + ldrGroup["p2pgroupid"].ToString() + "'")[0]["sValue"];
                }
                catch
                {

                }
                try
                {
                    // Same lookup pattern as above, for the "p2pdesc<id>" setting.
                    ldrGroup["description"] = ldtCus.Select("sname='p2pdesc" + ldrGroup["p2pgroupid"].ToString() + "'")[0]["sValue"];
                }
                catch
                {

                }
                try
                {
                    // Same lookup pattern, for "p2pmax<id>". This value appears under the Download
                    // header in the HTML table.
                    ldrGroup["max"] = ldtCus.Select("sname='p2pmax" + ldrGroup["p2pgroupid"].ToString() + "'")[0]["sValue"];
                }
                catch
                {

                }
                try
                {
                    // Must run before the building lookup below, which reads buildingid.
                    ldrGroup["buildingid"] = ldtCus.Select("sname='p2pbuilding" + ldrGroup["p2pgroupid"].ToString() + "'")[0]["sValue"];
                }
                catch
                {

                }
                try
                {
                    // If buildingid stayed DBNull, the filter becomes building_id='' and normally
                    // matches nothing, so building also stays empty.
                    ldrGroup["building"] = ldtBuilding.Select("building_id='" + ldrGroup["buildingid"] + "'")[0]["description"].ToString();
                }
                catch
                {

                }
                try
                {
                    Int32 liCount = 0;
                    foreach (string element in ldrGroup["gateway"].ToString().Split(Convert.ToChar("|")))
                    {
                        try
                        {
                            liCount=liCount+Convert.ToInt32(ldtNetworkInterface.Select("gateway='" +element + "'")[0]["icount"]);
                        }
                        catch
                        {

                        }
                    }
                    ldrGroup["count"]=liCount;
                }
                catch
                {

                }
            }

            // Restores the connection's default isolation level before closing, so the
            // uncommitted-read setting does not outlive this call.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;

            return ldtGroup;
        }

        public static string p2pGetHTMLGroupItems(DataTable loDataTable, string lsClientId, string lsLanguage, string lsMapPath)
        {
            DataTable ldtLeftMenu = new DataTable();
            // Reads the second table (index 1) of menu.xml under the map path. If the file is
            // missing or unreadable, ldtLeftMenu stays an empty table and rendering continues.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet lds = new DataSet();
                    lds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    ldtLeftMenu = lds.Tables[1].Copy();
                }
                catch
                {
                    //ignored
                }
            }
            

            // The header row uses ffffff. Each data row flips the color first, so data rows go
            // eeeeee, ffffff, eeeeee, and so on.
            string lsColorRowA = "ffffff";
            string lsReturn;

            System.Text.StringBuilder loSBResult = new System.Text.StringBuilder();
            string backgroundcolor = lsColorRowA;
            loSBResult.AppendLine("<table style=\"width: 100%;\" class='gridsearchtable'>");
            loSBResult.AppendLine("<tr style='background-color: #" + backgroundcolor + "; height: 42px;'>");
            loSBResult.AppendLine("<td>Gateway Rule</td>");
            loSBResult.AppendLine("<td>Description</td>");
            loSBResult.AppendLine("<td>P2P-Sharing</td>");
            loSBResult.AppendLine("<td>Download</td>");
            loSBResult.AppendLine("<td>Building</td>");
            loSBResult.AppendLine("<td>Devices</td>");
            loSBResult.AppendLine("<td></td>");
            loSBResult.AppendLine("</tr>");

            foreach (DataRow dr in loDataTable.Rows)
            {
                //alternate row color
                if (backgroundcolor == "ffffff")
                {
                    backgroundcolor = "eeeeee";
                }
                else
                {
                    backgroundcolor = "ffffff";
                }

                loSBResult.AppendLine("<tr style='background-color: #" + backgroundcolor + "; height: 42px;'>");
                // Text cells are HTML-encoded. Count is an int and is written as is. Column order
                // differs from the field names: P2P-Sharing shows rule and Download shows max.
                loSBResult.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["gateway"].ToString()) + "</td>");
                loSBResult.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["description"].ToString()) + "</td>");
                loSBResult.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["rule"].ToString()) + "</td>");
                loSBResult.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["max"].ToString()) + "</td>");
                loSBResult.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["building"].ToString()) + "</td>");
                loSBResult.AppendLine("<td>" + dr["count"].ToString() + "</td>");
                // In the emitted HTML, the quotes are backslash-escaped inside a double-quoted JS
                // string. For example:
                // jsoncommondialog(event,"{\"clientid\":\"C\",\"p2pgroupid\":\"3\",\"language\":\"de\"}","p2pPropertyGroupDialog",true).
                loSBResult.AppendLine("<td style='width: 42px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"p2pgroupid\\\":\\\"" + dr["p2pgroupid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"p2pPropertyGroupDialog\",true)' ><img src='/fragments2/Content/images/edit.svg' style='width: 22px; height: 22px;' /></div></td>");
                loSBResult.AppendLine("</tr>");
            }
            loSBResult.AppendLine("</table>");

            lsReturn = loSBResult.ToString();
            return lsReturn;
        }

        

        

        /* ==========================================================================================================================
        // PC's equip
        // ==========================================================================================================================
        */

        public static DataTable rolloutGetDataPC(string lsClientId, string lsSoftware0, string lsAction0, string lsSoftware1Value, string lsSoftware1Text, string lsAction1, string lsConnectionString, string lsApplicationPath)
        {
            


            // Returns the client's computers with extra shelper_* columns for display and
            // client-side filtering. The SQL filters are assembled from the optional software and
            // registry criteria. The per-row work happens in memory against lookup tables loaded
            // once here.
            clsDB loDB = new clsDB(""); 
            loDB.ConnectionString=lsConnectionString;
            loDB.TimeOut=1800;
            loDB.Connected = true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            //for groups
            string lsQuery = "SELECT * FROM [cus_trc_groupsRelation] JOIN [cus_trc_groups] ON [cus_trc_groups].[group_id]=[cus_trc_groupsRelation].[group_id]";
            DataTable ldtCusTrcGroups = loDB.GetDataTable(lsQuery, true);

            lsQuery = "";
            lsQuery += "SELECT * ";
            // Each scalar subquery takes the first value of a named meta row per computer.
            // hasTouch is the first matching driver id under one device class, with three device
            // id patterns excluded. isWorkStation is a count of matching WMI rows. Both feed
            // GetImageForPC as text.
            lsQuery += ", (SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[Id]=[trc_ComputerMeta].[Computerid] AND [Name]='wirelessstate') [wirelessstate], ";
            lsQuery += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[Id]=[trc_ComputerMeta].[Computerid] AND [Name]='donotdisturb') [donotdisturb], ";
            lsQuery += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[Id]=[trc_ComputerMeta].[Computerid] AND [Name]='tokenerror') [tokenerror], ";
            lsQuery += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
            lsQuery += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";
            lsQuery += "FROM trc_Computer ";
            // Left joins keep computers without a schedule or profile. A computer with several
            // pe_schedule rows appears once per row.
            lsQuery += "LEFT OUTER JOIN [pe_schedule] on pe_schedule.host_id=trc_Computer.id ";
            lsQuery += "LEFT OUTER JOIN [pe_profile] on pe_profile.profile_id=pe_schedule.profile_id ";
            // Computers flagged Deleted are excluded. A NULL Deleted counts as not deleted.
            lsQuery += "WHERE ([Deleted]='false' OR [Deleted] IS NULL) AND trc_Computer.ClientId='" + SqlEscape(lsClientId) + "'  ";


            // An empty lsSoftware0 skips this filter. If lsAction0 is "installed", an assignment
            // for that deploy id is required. Any other action value requires that no such
            // assignment exists.
            if (lsSoftware0 != "")
            {
                if (lsAction0 == "installed")
                {
                    lsQuery += "AND (SELECT TOP(1) [Id] FROM [pe_Assignment] WHERE [ComputerId]=[trc_Computer].[Id] AND [DeployId]='" + SqlEscape(lsSoftware0) + "') IS NOT NULL ";
                }
                else
                {
                    lsQuery += "AND (SELECT TOP(1) [Id] FROM [pe_Assignment] WHERE [ComputerId]=[trc_Computer].[Id] AND [DeployId]='" + SqlEscape(lsSoftware0) + "') IS NULL ";
                }
            }
            // Same rule as above, but keyed on a raw registry row whose keypath equals
            // lsSoftware1Value and whose value equals lsSoftware1Text.
            if (lsSoftware1Value != "")
            {
                if (lsAction1 == "installed")
                {
                    lsQuery += "AND (SELECT TOP(1) [Id] FROM [trc_rawregistry] WHERE [ComputerId]=[trc_Computer].[Id] AND [keypath]='" + SqlEscape(lsSoftware1Value) + "' and [value]='" + SqlEscape(lsSoftware1Text) + "') IS NOT NULL ";
                }
                else
                {
                    lsQuery += "AND (SELECT TOP(1) [Id] FROM [trc_rawregistry] WHERE [ComputerId]=[trc_Computer].[Id] AND [keypath]='" + SqlEscape(lsSoftware1Value) + "' and [value]='" + SqlEscape(lsSoftware1Text) + "') IS NULL ";
                }
            }

            // The explicit IS NULL keeps computers without a model. NOT LIKE on NULL is not true
            // in SQL, so those rows would otherwise drop out.
            lsQuery += "AND (([PCModel] NOT LIKE 'iphone%' AND [PCModel] NOT LIKE 'ipad%') OR [PCModel] IS NULL) ";
            lsQuery += "ORDER BY trc_Computer.[Name] ASC ";
            DataTable ldtPC = loDB.GetDataTable(lsQuery, true);
            // Logs the full assembled query at info level.
            writeToLogFile("rolloutgetdatapc: " + lsQuery, ClueLogLevel._2_INFO);

            clsString loClsString = new clsString();
            string lsHostDeadDays = "90";
            foreach (DataRow dr in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + SqlEscape(lsClientId) + "' AND [sName]='hostdeaddays'", true).Rows)
            {
                lsHostDeadDays = dr["sValue"].ToString();
            }
            
            DataTable ldtWMIHardware = loDB.GetDataTable("select * from trc_rawWMI where WMIConfigId='3cc5269e-1b65-4c1b-9321-b6b310666cd7'", true);
            DataTable ldtOSFamily = loDB.GetDataTable("select * from pe_os join pe_osfamily on pe_osfamily.osfamily_id=pe_os.osfamily_id", true);
           
            // Helper columns are added after loading and filled per row. A row that fails part way
            // keeps DBNull in the columns not yet set.
            ldtPC.Columns.Add("shelper_image", typeof(string));
            ldtPC.Columns.Add("shelper_online", typeof(string));
            ldtPC.Columns.Add("shelper_group", typeof(string));
            ldtPC.Columns.Add("shelper_language", typeof(string));
            ldtPC.Columns.Add("shelper_searchtag", typeof(string));
            ldtPC.Columns.Add("shelper_os", typeof(string));
            
            foreach (DataRow dr in ldtPC.Rows)
            {
                // Any exception for a row is logged with its message and the loop moves on to the
                // next computer. The returned table still contains that row.
                try
                {
                    Boolean lbWirelessOn = false;
                    // Wireless counts as on only for the text "true", compared case-insensitively.
                    // Any other value, including DBNull, means off.
                    if (dr["wirelessstate"].ToString().ToLower() == "true")
                    {
                        lbWirelessOn = true;
                    }
                    dr["shelper_image"] = lsApplicationPath + "/Content/images/" + loClsString.GetImageForPC(dr["HasBattery"].ToString(), dr["PCManufacturer"].ToString(), dr["PCModel"].ToString(), dr["OperatingSystem"].ToString(), dr["hastouch"].ToString(), dr["isworkstation"].ToString());
                    dr["shelper_online"] = lsApplicationPath + "/Content/images/" + loClsString.GetImageForOnline((DateTime?)dr["LastPingDate"], 10, Convert.ToInt32(lsHostDeadDays), lbWirelessOn, dr["donotdisturb"].ToString(), dr["tokenerror"].ToString(), null, null, null);
                    
                    string lsBaseLocation = lsApplicationPath + "/Content/images/lng1033.svg";
                    // Only an OS language of exactly "de" selects the lng1031 image. Every other
                    // value, including empty, gets lng1033.
                    if (dr["oslanguage"].ToString() == "de")
                    {
                        lsBaseLocation = lsApplicationPath + "/Content/images/lng1031.svg";
                    }
                    dr["shelper_language"] = lsBaseLocation;
                    
                    string lsEdition = "";
                    string lsSku = "";
                    // If several hardware rows match the computer, the last one's name and Value1
                    // are kept as SKU and edition. If none match, both stay empty.
                    foreach (DataRow drHardware in ldtWMIHardware.Select("computerid='" + dr["id"].ToString() + "'"))
                    {
                        lsSku = drHardware["name"].ToString();
                        lsEdition = drHardware["Value1"].ToString();
                        string lsOSBuild = clsString.GetWindowsVersionFromBuild("10", drHardware["Value1"].ToString());
                    }

                    dr["shelper_os"] = clsString.GetImageForOS(dr["OperatingSystem"].ToString(), lsSku, lsEdition, dr["architecture"].ToString(), dr["ExactOS"].ToString(), ldtOSFamily, lsApplicationPath);

                    string sresult = "";
                    // Memberships are sorted by title. Each one becomes a 10px floated strip in
                    // the group's color, with the title as tooltip. Two groups give two adjacent
                    // strips. No groups gives an empty string.
                    foreach (DataRow loRowT50 in ldtCusTrcGroups.Select("computer_id='" + dr["Id"].ToString() + "'", "[sGroupTitle] ASC"))
                    {

                        sresult = sresult + "<div title=\"" + HttpUtility.HtmlAttributeEncode(loRowT50["sGroupTitle"].ToString()) + "\" style=\"float:left; width:10px; background-color:" + HttpUtility.HtmlAttributeEncode(loRowT50["sColor"].ToString()) + ";\">&nbsp;</div>";



                    }
                    //create colored line
                    dr["shelper_group"] = sresult;


                    string lsSearchTagOnline = "";
                    // The alive tag is derived from the online image path. If it contains "dead"
                    // the tag is "dead". Otherwise it is "alive", extended to "alive online" when
                    // the path contains "_on".
                    if (dr["shelper_online"].ToString().Contains("dead"))
                    {
                        lsSearchTagOnline = "dead";
                    }
                    else
                    {
                        lsSearchTagOnline = "alive";
                        if (dr["shelper_online"].ToString().Contains("_on"))
                        {
                            lsSearchTagOnline = "alive online";
                        }
                    }


                    // Each marker found in the image path appends its type. For example, a path
                    // containing "_n" gives "(all)  notebook". These markers match the
                    // host_<letter>.svg names in GetComputerTypes.
                    string lsSearchTagType = "(all) ";
                    if (dr["shelper_image"].ToString().Contains("_d"))
                    {
                        lsSearchTagType = lsSearchTagType + " desktop";
                    }
                    if (dr["shelper_image"].ToString().Contains("_n"))
                    {
                        lsSearchTagType = lsSearchTagType + " notebook";
                    }
                    if (dr["shelper_image"].ToString().Contains("_v"))
                    {
                        lsSearchTagType = lsSearchTagType + " virtual";
                    }
                    if (dr["shelper_image"].ToString().Contains("_w"))
                    {
                        lsSearchTagType = lsSearchTagType + " workstation";
                    }
                    if (dr["shelper_image"].ToString().Contains("_t"))
                    {
                        lsSearchTagType = lsSearchTagType + " tablet";
                    }
                    if (dr["shelper_image"].ToString().Contains("_s"))
                    {
                        lsSearchTagType = lsSearchTagType + " server";
                    }
                    // When the flattened manufacturer or model is empty, the tag uses "Unknown",
                    // so the row still matches an explicit Unknown choice.
                    string lsSearchTagManufacturer = clsString.FlattenManufacturer(dr["pcmanufacturer"].ToString());
                    if (lsSearchTagManufacturer == "")
                    {
                        lsSearchTagManufacturer = "Unknown";
                    }
                    string lsSearchTagModel = clsString.FlattenProduct(dr["pcmodel"].ToString());
                    if (lsSearchTagModel == "")
                    {
                        lsSearchTagModel = "Unknown";
                    }


                    // Builds a hidden div holding a JSON-style object that maps search control ids
                    // to this row's tag strings. The dropdown values are prefixed with "(all)" or
                    // "all" so every row also matches the catch-all option.
                    dr["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtagleft\">" +
                        //free format search
                        "{ \"MainContent_txtSearchLeft\":\"" + HttpUtility.HtmlEncode(dr["name"].ToString()) + " " + HttpUtility.HtmlEncode(dr["pcmanufacturer"].ToString()) + " " + HttpUtility.HtmlEncode(dr["pcmodel"].ToString()) + HttpUtility.HtmlEncode(dr["LastLoggedInUser"].ToString()) + "\", " +
                        //raster
                        "\"MainContent_ddlAlive\":\"" + lsSearchTagOnline + "\", " +
                        //is workstation/notebook/desktop
                        "\"MainContent_ddlType\":\"" + lsSearchTagType + "\", " +
                        //profile
                        "\"MainContent_ddlProfile\":\"all " + HttpUtility.HtmlEncode(dr["profile_id"].ToString()) + "\", " +
                        //manufacturer, model
                        "\"MainContent_ddlManufacturer\":\"(all) " + HttpUtility.HtmlEncode(lsSearchTagManufacturer) + "\", " +
                        "\"MainContent_ddlModel\":\"(all) " + HttpUtility.HtmlEncode(lsSearchTagModel) + "\"" +
                        "}" +
                        "</div>";

                    // Every backslash in the finished tag, markup included, becomes a space. A
                    // backslash in a name therefore cannot act as an escape inside the JSON text.
                    dr["shelper_searchtag"] = dr["shelper_searchtag"].ToString().Replace("\\", " ");


                }
                catch (Exception ct50)
                {
                    writeToLogFile("error: " + ct50.Message, ClueLogLevel._2_INFO);
                }

            }
            
            // Restores the isolation level and closes the connection before returning the enriched
            // table.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            

            return ldtPC;
        }

        /// <summary>
        /// Renders a scrollable list of chart rows with an image, value, name and report link.
        /// DataTable column lookup falls back to a case-insensitive match, so "Value" and "value"
        /// read the same column.
        /// </summary>
        public static string reportHardwareGetHTMLOverviewChart(System.Data.DataTable loDataTable, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            System.Data.DataTable ldtLeftMenu = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet lds = new DataSet();
                    lds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    ldtLeftMenu = lds.Tables[1].Copy();
                }
                catch
                {
                    //ignored
                }
            }

            System.Text.StringBuilder loSBResult = new System.Text.StringBuilder();
            loSBResult.AppendLine("<div style=\"height: 600px; height: 600px; width: 100%; overflow-y: scroll;\">");
            loSBResult.AppendLine("<table style=\"width: 100%;\" class='gridsearchtable'>");
            string backgroundcolor = "ffffff";
            foreach (DataRow dr in loDataTable.Rows)
            {
                // Rows whose value is "0" are skipped before the color flips, so visible rows
                // still alternate evenly.
                if (dr["Value"].ToString() != "0")
                {
                    //alternate row color
                    if (backgroundcolor == "ffffff")
                    {
                        backgroundcolor = "eeeeee";
                    }
                    else
                    {
                        backgroundcolor = "ffffff";
                    }

                    loSBResult.AppendLine("<tr style='background-color: #" + backgroundcolor + "'>");
                    // The image column is appended to the application path. Values that already
                    // hold a full path would be prefixed twice.
                    loSBResult.AppendLine("<td style='width: 72px;'><img src='" + lsApplicationPath + "/content/images/" + dr["image"].ToString() + "' style='width: 64px; height: 64px;' /></td>");
                    loSBResult.AppendLine("<td>" + dr["value"].ToString() + "</td>");
                    loSBResult.AppendLine("<td>" + dr["name"].ToString() + "</td>");
                    // The link target comes unchanged from shelper_link. The button image path is
                    // fixed.
                    loSBResult.AppendLine("<td style='width: 36px;'><a href='" + dr["shelper_link"].ToString() + "'><div class=\"divButton\"><img src='/fragments2/content/images/report_orange_success.svg' style='width: 22px; height: 22px;' /></div></a></td>");
                    loSBResult.AppendLine("</tr>");
                }
            }
            loSBResult.AppendLine("</table>");
            loSBResult.AppendLine("</div>");
            return loSBResult.ToString();
        }

        /// <summary>
        /// Returns six type rows: desktop, notebook, workstation, tablet, server and virtual. Each
        /// has a translated name, its key as value, and a host_&lt;letter&gt;.svg image whose
        /// letter matches the markers checked in rolloutGetDataPC.
        /// </summary>
        public static System.Data.DataTable GetComputerTypes(string lsLanguage, string lsMapPath, string lsApplicationPath)
        {
            System.Data.DataTable ldtLeftMenu = new DataTable();
            // The menu table is passed by ref to every TranslateItem call. If menu.xml is missing
            // or unreadable, an empty table is passed instead.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet lds = new DataSet();
                    lds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    ldtLeftMenu = lds.Tables[1].Copy();
                }
                catch
                {
                    //ignored
                }
            }


            //return datatable with 6 rows
            DataTable result = new DataTable(){Columns = { { "name", typeof(string) }, { "value", typeof(string) }, { "image", typeof(string) } } };


            DataRow dr = result.NewRow();
            // Looks up "desktop" in the "hardware" section for the requested language. The value
            // column keeps the untranslated key for matching.
            dr["name"] = clsString.TranslateItem("desktop", "hardware", lsLanguage, ref ldtLeftMenu);
            dr["value"] = "desktop";
            dr["image"] = lsApplicationPath+ "/content/images/host_d.svg";
            result.Rows.Add(dr);

            dr = result.NewRow();
            dr["name"] = clsString.TranslateItem("notebook", "hardware", lsLanguage, ref ldtLeftMenu);
            dr["value"] = "notebook";
            dr["image"] = lsApplicationPath + "/content/images/host_n.svg";
            result.Rows.Add(dr);

            dr = result.NewRow();
            dr["name"] = clsString.TranslateItem("workstation", "hardware", lsLanguage, ref ldtLeftMenu);
            dr["value"] = "workstation";
            dr["image"] = lsApplicationPath + "/content/images/host_w.svg";
            result.Rows.Add(dr);

            dr = result.NewRow();
            dr["name"] = clsString.TranslateItem("tablet", "hardware", lsLanguage, ref ldtLeftMenu);
            dr["value"] = "tablet";
            dr["image"] = lsApplicationPath + "/content/images/host_t.svg";
            result.Rows.Add(dr);

            dr = result.NewRow();
            dr["name"] = clsString.TranslateItem("server", "hardware", lsLanguage, ref ldtLeftMenu);
            dr["value"] = "server";
            dr["image"] = lsApplicationPath + "/content/images/host_s.svg";
            result.Rows.Add(dr);

            dr = result.NewRow();
            dr["name"] = clsString.TranslateItem("virtual", "hardware", lsLanguage, ref ldtLeftMenu);
            dr["value"] = "virtual";
            dr["image"] = lsApplicationPath + "/content/images/host_v.svg";
            result.Rows.Add(dr);


            return result;
        }

        /// <summary>
        /// Renders hardware rows with image, power button, OS image, manufacturer with hidden
        /// search tag, product, name, login, an info button and a quality-check link. Logging
        /// records the map path and row count first.
        /// </summary>
        public static string reportHardwareGetHTMLTreeData(DataTable loDataTable, string lsObjectType, string lsClientId, string lsLanguage, string lsMapPath)
        {

            writeToLogFile("reportHardwareGetHTMLTreeData", ClueLogLevel._2_INFO);
            writeToLogFile("mappath is: " + lsMapPath, ClueLogLevel._2_INFO);


            DataTable ldtLeftMenu = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet lds = new DataSet();
                    lds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    ldtLeftMenu = lds.Tables[1].Copy();
                }
                catch
                {
                    //ignored
                }
            }

            writeToLogFile("records: " + loDataTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            writeToLogFile("objcttype: " + lsObjectType, ClueLogLevel._2_INFO);
            writeToLogFile("datatable has: " + loDataTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);


            System.Text.StringBuilder sbResult = new System.Text.StringBuilder();
            sbResult.AppendLine("<div style='height: 790px; width: 100%; overflow-y: scroll;'>");
            sbResult.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");


            try
            {
                // The first data row gets #eeeeee because the color flips before each row is
                // written.
                string backgroundcolor = "#ffffff";
                foreach (DataRow loRowH in loDataTable.Rows)
                {
                    //alternate row color
                    if (backgroundcolor == "#eeeeee")
                    {
                        backgroundcolor = "#ffffff";
                    }
                    else
                    {
                        backgroundcolor = "#eeeeee";
                    }

                    string loType = "";
                    try
                    {
                        // If the table has no shelper_hardwaretype column, the indexer throws and
                        // the type stays "". The row is then handled like a computer in the info
                        // switch.
                        loType = loRowH["shelper_hardwaretype"].ToString();
                    }
                    catch
                    {
                        //ignored
                    }

                    sbResult.AppendLine("<tr style='background-color: " + backgroundcolor + ";'>");

                    sbResult.AppendLine("<td style='width: 36px;'><img src='" + loRowH["shelper_image"].ToString() + "' style='width: 32px; height: 32px;' /></td>");
                    sbResult.AppendLine("<td style='width: 36px; min-width: 36px;'  class='mobilehide'>");
                    // Rows with an empty online image get an empty cell instead of the power
                    // button. In the image path, "~" is rewritten to /fragments2/.
                    if (loRowH["shelper_online"].ToString() != "") //not for printer
                    {
                        sbResult.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingPowerDialog\",false)' class='divButton'><img src='" + loRowH["shelper_online"].ToString().Replace("~", "/fragments2/") + "' style='width: 22px; height: 22px;'></div>");
                    }
                    sbResult.AppendLine("</td>");
                    // simage_os is inserted as raw markup, not encoded. The hidden search tag is
                    // appended inside the manufacturer cell.
                    sbResult.AppendLine("<td style='width: 36px;'>" + loRowH["simage_os"].ToString() + "</td>");
                    sbResult.AppendLine("<td>" + HttpUtility.HtmlEncode(loRowH["shelper_manufacturer"].ToString()) + loRowH["shelper_searchtag"].ToString() + "</td>");
                    sbResult.AppendLine("<td>" + HttpUtility.HtmlEncode(loRowH["shelper_product"].ToString()) + "</td>");
                    sbResult.AppendLine("<td>" + HttpUtility.HtmlEncode(loRowH["shelper_name"].ToString()) + "</td>");
                    sbResult.AppendLine("<td>" + HttpUtility.HtmlEncode(loRowH["shelper_login"].ToString()) + "</td>");

                    sbResult.AppendLine("<td style='width: 36px;'>");
                    // An empty type and the computer types open stagingInfoDialog by computer id.
                    // Printers open printerInfoDialog by name and product. Any other type opens
                    // hardwareComputerInfoDialog with the type and device id. The empty catches
                    // let the row continue without a button if a column is missing.
                    switch (loType)
                    {
                        case "":
                        case "server":
                        case "virtual":
                        case "notebook":
                        case "desktop":
                        case "workstation":
                        case "tablet":
                            try
                            {
                                sbResult.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + loRowH["computerid"].ToString() + "\\\",\\\"sourcetype\\\":\\\"deliveries\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingInfoDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                            }

                            catch
                            {
                            }

                            break;
                        case "printer":
                            try
                            {
                                sbResult.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"printername\\\":\\\"" + JsonAttributeValue(loRowH["shelper_name"].ToString()) + "\\\",\\\"printerproduct\\\":\\\"" + JsonAttributeValue(loRowH["product"].ToString()) + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"printerInfoDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                            }

                            catch
                            {
                            }

                            break;
                        default:
                            try
                            {
                                sbResult.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + loRowH["computerid"].ToString() + "\\\",\\\"hardwaretype\\\":\\\"" + JsonAttributeValue(loType) + "\\\",\\\"identifier\\\":\\\"" + JsonAttributeValue(loRowH["deviceid"].ToString()) + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"hardwareComputerInfoDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                            }

                            catch
                            {
                            }

                            break;
                    }
                    sbResult.AppendLine("</td>");
                    sbResult.AppendLine("<td style='width: 36px;'>");
                    // The quality-check link is added for every object type except "printer". The
                    // computer case and the default case emit the same markup.
                    switch (lsObjectType)
                    {
                        case "computer":
                            sbResult.AppendLine("<div class='divButton'><a href='/fragments2/Deliveries/Reports/QualityCheck?id=" + loRowH["computerid"].ToString() + "&clientid=" + lsClientId + "'><img src='/fragments2/Content/images/report_orange_success.svg' border='0' /></a></div>");
                            break;
                        case "printer":
                            break;
                        default: //for all other devices except printers
                            sbResult.AppendLine("<div class='divButton'><a href='/fragments2/Deliveries/Reports/QualityCheck?id=" + loRowH["computerid"].ToString() + "&clientid=" + lsClientId + "'><img src='/fragments2/Content/images/report_orange_success.svg' border='0' /></a></div>");
                            break;
                    }
                    sbResult.AppendLine("</td>");
                    sbResult.AppendLine("</tr>");

                }
            }
            catch (Exception ex)
            {
                // An exception anywhere in the loop is logged and stops further rows. The table
                // and div are still closed below, so the returned markup stays balanced.
                writeToLogFile("ex." + ex.Message, ClueLogLevel._2_INFO);
            }
            
           
            sbResult.AppendLine("</table>");
            sbResult.AppendLine("</div>");

            return sbResult.ToString();
        }


    }
}
