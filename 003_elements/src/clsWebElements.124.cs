/*
 * Turns a client's semicolon-separated "remotetools" setting from cus_General into remote-access
 * options, grid HTML and per-computer connection links. remoteGetDataRemote builds a fixed option
 * table ranked by the setting, and remoteGetHTMLRemote renders it as a checkbox list.
 * stagingGetDataGetMeshTable and stagingGetDataGetRemoteComputerTable load per-computer data that
 * GetRemoteLink uses to choose one link for a computer; stagingGetHTMLGetRemoteButton2 makes the
 * same kind of choice from preloaded tables and emits a button. Every database method opens its
 * own clsDB, runs its reads under READ UNCOMMITTED and sets READ COMMITTED again before
 * disconnecting. The header method reads labels from content\menu.xml, and the last method returns
 * test templates.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using WelraNex;
namespace elements
{
	public partial class clsWebElements
	{

        /// <summary>
        /// Returns a computerid/value table with one row per "nodeidhex" registry row, preferring
        /// the computer's "meshcomputerid" meta value when there is one. When lsRemoteTools lacks
        /// "meshcentral", the registry query is skipped and an empty table with the same two
        /// columns is returned, so callers can always read these columns.
        /// </summary>
        public static DataTable stagingGetDataGetMeshTable(string lsClientId, string lsRemoteTools, string lsConnectionString)
        {
            clsDB clsDB = new elements.clsDB("");
            clsDB.ConnectionString = lsConnectionString;
            clsDB.Connected = true;
            clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            DataTable dataTable = new DataTable();
            // This is a substring test on the raw setting, so "meshcentral" matches anywhere in
            // the semicolon list.
            if (lsRemoteTools.Contains("meshcentral"))
            {
                dataTable = clsDB.GetDataTable("SELECT [value], [computerid] FROM [trc_rawregistry] WHERE [name]='nodeidhex'", true);
            }
            DataTable dataTable2 = new DataTable();
            dataTable2.Columns.Add("computerid", typeof(Guid));
            dataTable2.Columns.Add("value", typeof(string));
            // Loaded once for all computers and searched in memory for each registry row, instead
            // of querying once per row.
            DataTable dataTable3 = clsDB.GetDataTable("SELECT * FROM [trc_ComputerMeta] WHERE [name]='meshcomputerid'", true);
            foreach (DataRow dataRow in dataTable.Rows)
            {
                DataRow dataRow2 = dataTable2.NewRow();
                dataRow2["computerid"] = dataRow["computerid"];
                // The raw registry value is the default, kept when no meta override is found.
                dataRow2["value"] = dataRow["value"].ToString();
                try
                {
                    // Select returns an empty array when no meta row matches, so [0] throws and
                    // the empty catch keeps the registry value. Example: computer A with registry
                    // "r1" and meta "m1" yields "m1"; computer B with only "r2" yields "r2".
                    dataRow2["value"] = dataTable3.Select("computerid='" + dataRow2["computerid"].ToString() + "'")[0]["value"].ToString();
                }
                catch { }
                // A row is added even when the lookup failed, so the output has exactly as many
                // rows as the registry query returned.
                dataTable2.Rows.Add(dataRow2);
            }
            clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            clsDB.Connected = false;
            clsDB = null;                                       
            return dataTable2;
        }

        /// <summary>
        /// Renders option rows, such as those from remoteGetDataRemote, as an HTML table with one
        /// checkbox, icon and title per row. Clicking a checkbox calls the page's enableremoteclick
        /// with the row's value.
        /// </summary>
        public static string remoteGetHTMLRemote(DataTable loDataTable, string lsLanguage, string lsMapPath)
        {            
            DataTable dataTable = new DataTable();
            if(System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    var ds = new DataSet();
                    ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    var dt = ds.Tables[1].Copy();
                }
                catch { }
            }

            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("<table style=\"width: 100%;\" class='gridsearchtable'>");
            string lsColor = "#ffffff";
            // An empty filter selects every row, and the sort argument orders them by title. The
            // "order" column and the table's DefaultView sort play no part here.
            foreach (DataRow dataRow in loDataTable.Select("", "shelper_title ASC"))
            {
                // lsColor starts white, so rows alternate beginning with grey. Example: three rows
                // get #eeeeee, #ffffff, #eeeeee.
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }                               
                stringBuilder.AppendLine("<tr style='background-color: " + lsColor + "; height: 36px;'>");
                string lsChecked = " ";
                // A true boolean prints as "True" and is lowercased before the compare. DBNull
                // prints as "", which leaves the box unchecked.
                if (dataRow["bhelper_check"].ToString().ToLower() == "true") { lsChecked = " checked "; }
                stringBuilder.AppendLine("<td style='width: 36px;'><input type='checkbox' " + lsChecked + " style='margin: 4px; height: 22px; width: 22px;' onclick='enableremoteclick(event, \"" + dataRow["value"].ToString() + "\")' ></td>");
                stringBuilder.AppendLine("<td style='width: 36px;'><img src='" + dataRow["shelper_image"].ToString() + "' style='margin: 4px; width: 22px; height: 22px;' /></td>");
                stringBuilder.AppendLine("<td>" + dataRow["shelper_title"].ToString() + "</td>");
                stringBuilder.AppendLine("</tr>");
            }
            stringBuilder.AppendLine("</table>");
            return stringBuilder.ToString();
        }

		/// <summary>
		/// Builds nine fixed rows (msra, rdp, teamviewer, tightvnc, meshcentral, remotely, putty,
		/// anydesk, gotoassist), each with icon, title and arrow image paths under
		/// lsApplicationPath. bhelper_check marks a tool named in the client's "remotetools"
		/// setting, and "order" ranks it by its position there. The table goes to
		/// remoteGetHTMLRemote for display.
		/// </summary>
		public static DataTable remoteGetDataRemote(string lsClientId, string lsConnectionString, string lsApplicationPath, string lsMapPath)
		{
			DataTable loDataTable = new DataTable();
			loDataTable.Columns.Add("value", typeof(string));
			loDataTable.Columns.Add("order", typeof(int));
			loDataTable.Columns.Add("bhelper_check", typeof(bool));
			loDataTable.Columns.Add("shelper_image", typeof(string));
			loDataTable.Columns.Add("shelper_title", typeof(string));
			loDataTable.Columns.Add("shelper_up", typeof(string));
			loDataTable.Columns.Add("shelper_down", typeof(string));

            clsDB clsDB = new elements.clsDB("");
			clsDB.ConnectionString = lsConnectionString;
			clsDB.TimeOut = 1800;
			clsDB.Connected = true;
			clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
			string lssValue = "";
			// When several rows match, the last one wins. When none match, lssValue stays "", so
			// every check is false and every order stays 9000.
			foreach (DataRow dataRow in clsDB.GetDataTable("SELECT * FROM [cus_General] WHERE  [client_id]='" + escapeSqlValue(lsClientId) + "' AND [sName]='remotetools'", true).Rows)
			{
				lssValue = dataRow["sValue"].ToString();
			}
			clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
			clsDB.Connected = false;
			clsDB = null;

			DataRow dataRow2 = loDataTable.NewRow();                        
			dataRow2["value"] = "msra";
			dataRow2["bhelper_check"] = false;
			// Each check is a substring test on the whole setting string, not a compare against
			// its individual tokens.
			if (lssValue.Contains(dataRow2["value"].ToString())) { dataRow2["bhelper_check"] = true; }
			dataRow2["shelper_image"] = lsApplicationPath + "/Content/images/msra_16.png";
			dataRow2["shelper_title"] = "Microsoft Remote Assistance";
			dataRow2["shelper_up"] = lsApplicationPath + "/Content/images/arrow_up.svg";
			dataRow2["shelper_down"] = lsApplicationPath + "/Content/images/arrow_down.svg";
			loDataTable.Rows.Add(dataRow2);

			DataRow dataRow25 = loDataTable.NewRow();			
			dataRow25["value"] = "rdp";
			dataRow25["bhelper_check"] = false;
			if (lssValue.Contains(dataRow25["value"].ToString())) { dataRow25["bhelper_check"] = true; }
			dataRow25["shelper_image"] = lsApplicationPath + "/Content/images/mstsc_16.png";
			dataRow25["shelper_title"] = "Microsoft Remote Desktop";
			dataRow25["shelper_up"] = lsApplicationPath + "/Content/images/arrow_up.svg";
			dataRow25["shelper_down"] = lsApplicationPath + "/Content/images/arrow_down.svg";
			loDataTable.Rows.Add(dataRow25);

			DataRow dataRow3 = loDataTable.NewRow();            
			dataRow3["value"] = "teamviewer";
			dataRow3["bhelper_check"] = false;
			if (lssValue.Contains(dataRow3["value"].ToString())) { dataRow3["bhelper_check"] = true; }
			dataRow3["shelper_image"] = lsApplicationPath + "/Content/images/teamviewer_16.png";
			dataRow3["shelper_title"] = "TeamViewer";
			dataRow3["shelper_up"] = lsApplicationPath + "/Content/images/arrow_up.svg";
			dataRow3["shelper_down"] = lsApplicationPath + "/Content/images/arrow_down.svg";
			loDataTable.Rows.Add(dataRow3);

            DataRow dataRow4 = loDataTable.NewRow();            
            dataRow4["value"] = "tightvnc";
			dataRow4["bhelper_check"] = false;
			if (lssValue.Contains(dataRow4["value"].ToString())) { dataRow4["bhelper_check"] = true; }
			dataRow4["shelper_image"] = lsApplicationPath + "/Content/images/tightvnc_16.png";
			dataRow4["shelper_title"] = "TightVNC";
			dataRow4["shelper_up"] = lsApplicationPath + "/Content/images/arrow_up.svg";
			dataRow4["shelper_down"] = lsApplicationPath + "/Content/images/arrow_down.svg";
			loDataTable.Rows.Add(dataRow4);

			DataRow dataRow5 = loDataTable.NewRow();			
			dataRow5["value"] = "meshcentral";
			dataRow5["bhelper_check"] = false;
			if (lssValue.Contains(dataRow5["value"].ToString())) { dataRow5["bhelper_check"] = true; }
			dataRow5["shelper_image"] = lsApplicationPath + "/Content/images/mesh.png";
			dataRow5["shelper_title"] = "Mesh Central";
			dataRow5["shelper_up"] = lsApplicationPath + "/Content/images/arrow_up.svg";
			dataRow5["shelper_down"] = lsApplicationPath + "/Content/images/arrow_down.svg";
			loDataTable.Rows.Add(dataRow5);

			DataRow dataRow6 = loDataTable.NewRow();
			dataRow6["value"] = "remotely";
			dataRow6["bhelper_check"] = false;
			if (lssValue.Contains(dataRow6["value"].ToString())) { dataRow6["bhelper_check"] = true; }
			dataRow6["shelper_image"] = lsApplicationPath + "/Content/images/remotely.svg";
			dataRow6["shelper_title"] = "Remotely";
			dataRow6["shelper_up"] = lsApplicationPath + "/Content/images/arrow_up.svg";
			dataRow6["shelper_down"] = lsApplicationPath + "/Content/images/arrow_down.svg";
			loDataTable.Rows.Add(dataRow6);

            DataRow dataRow7 = loDataTable.NewRow();            
            dataRow7["value"] = "putty";
			dataRow7["bhelper_check"] = false;
			if (lssValue.Contains(dataRow7["value"].ToString())) { dataRow7["bhelper_check"] = true; }
			dataRow7["shelper_image"] = lsApplicationPath + "/Content/images/putty_16.png";
			dataRow7["shelper_title"] = "PuTTY";
			dataRow7["shelper_up"] = lsApplicationPath + "/Content/images/arrow_up.svg";
			dataRow7["shelper_down"] = lsApplicationPath + "/Content/images/arrow_down.svg";
			loDataTable.Rows.Add(dataRow7);
            
			DataRow dataRow8 = loDataTable.NewRow();			
			dataRow8["value"] = "anydesk";
			dataRow8["bhelper_check"] = false;
			if (lssValue.Contains(dataRow8["value"].ToString())) { dataRow8["bhelper_check"] = true; }
			dataRow8["shelper_image"] = lsApplicationPath + "/Content/images/anydesk_16.png";
			dataRow8["shelper_title"] = "AnyDesk";
			dataRow8["shelper_up"] = lsApplicationPath + "/Content/images/arrow_up.svg";
			dataRow8["shelper_down"] = lsApplicationPath + "/Content/images/arrow_down.svg";
			loDataTable.Rows.Add(dataRow8);

			DataRow dataRow9 = loDataTable.NewRow();			
			dataRow9["value"] = "gotoassist";
			dataRow9["bhelper_check"] = false;
			if (lssValue.Contains(dataRow9["value"].ToString())) { dataRow9["bhelper_check"] = true; }
			dataRow9["shelper_image"] = lsApplicationPath + "/Content/images/gotoassist_16.png";
			dataRow9["shelper_title"] = "GoToAssist";
			dataRow9["shelper_up"] = lsApplicationPath + "/Content/images/arrow_up.svg";
			dataRow9["shelper_down"] = lsApplicationPath + "/Content/images/arrow_down.svg";
			loDataTable.Rows.Add(dataRow9);

            // Every row starts at 9000 so that tools the setting does not list sort after the ones
            // it does.
            foreach (DataRow dataRow10 in loDataTable.Rows)
			{
				dataRow10["order"] = 9000;
			}
			int lnOrder = 0;
			// lnOrder rises by 10 for every token, including empty or unmatched ones, so gaps show
			// up in the ranks. Example: "rdp;msra" gives rdp 10 and msra 20; "msra;;rdp" gives
			// msra 10 and rdp 30; all other rows keep 9000.
			foreach (string text4 in lssValue.Split(new char[] { Convert.ToChar(";") }))
			{
				lnOrder += 10;
				// Tokens are matched exactly and case-sensitively against the case labels. A token
				// matching no label only uses up a rank, and a repeated token takes the rank of
				// its last occurrence.
				switch (text4)
				{
				case "msra":
					loDataTable.Select("value='msra'")[0]["order"] = lnOrder;
					break;
				case "rdp":
					loDataTable.Select("value='rdp'")[0]["order"] = lnOrder;
					break;
				case "teamviewer":
					loDataTable.Select("value='teamviewer'")[0]["order"] = lnOrder;
					break;
				case "tightvnc":
					loDataTable.Select("value='tightvnc'")[0]["order"] = lnOrder;
					break;
				case "meshcentral":
					loDataTable.Select("value='meshcentral'")[0]["order"] = lnOrder;
					break;
				case "putty":
					loDataTable.Select("value='putty'")[0]["order"] = lnOrder;
					break;
				case "anydesk":
					loDataTable.Select("value='anydesk'")[0]["order"] = lnOrder;
					break;
				case "gotoassist":
					loDataTable.Select("value='gotoassist'")[0]["order"] = lnOrder;
					break;
				}
			}
			// Only DefaultView is sorted; the Rows collection stays in insertion order. Callers
			// must read the view to see the ranked order.
			loDataTable.AcceptChanges();
			loDataTable.DefaultView.Sort = "order";
			return loDataTable;
		}

		/// <summary>
		/// clsWebElements.stagingGetDataGetRemoteComputerTable
		/// </summary>
		private static DataTable stagingGetDataGetRemoteComputerTable(string lsClientId, string lsConnectionString)
		{
			// Loads the client's trc_Computer rows with extra columns from correlated TOP(1)
			// subqueries, then keeps only rows whose "id" column has a value. The connection
			// string is set in the initializer before Connected, the same order the other methods
			// use.
			clsDB clsDB = new elements.clsDB("")
			{
				ConnectionString = lsConnectionString,
				Connected = true
			};
			clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
			string sSQLCommand = "";
			sSQLCommand += "SELECT *, ";
			sSQLCommand += "(select top(1) [value] from [trc_ComputerMeta] where trc_ComputerMeta.computerid=trc_Computer.id and [name]='wirelessstate') [wirelessstate], ";
			// Status meta rows with the value '100' are excluded, so a computer whose only status
			// is '100' gets NULL here.
			sSQLCommand += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='status' AND [Value]<>'100') [status], ";
			sSQLCommand += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[id]=[trc_ComputerMeta].[Computerid] AND [Name]='vmwarevcloud') [vmwarevcloud], ";
			// Picks an id from a terminal session that has a non-empty user name and one of the
			// three listed states.
			sSQLCommand += "(SELECT TOP(1) [id] from [trc_rawTerminalSession] WHERE ([State]='wtsconnected' or [State]='wtsactive' or [state]='WTSBusy') and UserName<>'' AND [ComputerId]=[trc_Computer].[Id]) [id] ";
			sSQLCommand += "FROM [trc_Computer] ";
			sSQLCommand = sSQLCommand + "WHERE [trc_Computer].[clientid]='" + escapeSqlValue(lsClientId) + "' ";
			// Logs the complete SQL text, including the client id, at info level.
			writeToLogFile(sSQLCommand, ClueLogLevel._2_INFO);
			DataTable dataTable = clsDB.GetDataTable(sSQLCommand, true);
			clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
			clsDB.Connected = false;
			// Clone copies only the schema, so the loop below decides which rows are carried over.
			DataTable dataTable2 = dataTable.Clone();
			foreach (DataRow dataRow in dataTable.Rows)
			{
				// DBNull prints as "", so this skips rows whose "id" is NULL. Surviving rows are
				// copied column by column into the cloned schema.
				if (dataRow["id"].ToString() != "")
				{
					DataRow dataRow2 = dataTable2.NewRow();
					foreach (DataColumn column in dataTable.Columns)
					{
						dataRow2[column.ColumnName] = dataRow[column.ColumnName];
					}
					dataTable2.Rows.Add(dataRow2);
				}
			}
			return dataTable2;
		}

		/// <summary>
		/// Returns the markup for the grid's two header rows. The second table of content\menu.xml
		/// feeds clsString.TranslateItem for the task and active labels. If the file is missing or
		/// unreadable, dataTable stays empty and is passed to TranslateItem as it is.
		/// </summary>
		public static string stagingGetHTMLStagingHeader(bool lbNewGui, string lsLanguage, string lsApplicationPath, string lsMapPath)
		{
			DataTable dataTable = new DataTable();
			if(System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
			{
				try
				{
                    var ds = new DataSet();
                    ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    dataTable = ds.Tables[1].Copy();
                }
                catch { }
			}

			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendLine("<table id='gridTableHeaders' style='width: 100%'>");

            #region add printout
            // The first row holds the "Marked Objects" label. The asp:Literal tags and the
            // litAddHost, litAlive and litddlgroup3 tokens below go out as plain text; nothing in
            // this method replaces them.
            stringBuilder.AppendLine("        <tr>");
            stringBuilder.AppendLine("            <td class='mobilehide' colspan='3' style='text-align:right;'>");
            stringBuilder.AppendLine("                            Marked Objects&nbsp;");
            stringBuilder.AppendLine("            </td>");
            stringBuilder.AppendLine("            <td style='padding -right: 4px;'>");
            stringBuilder.AppendLine("                <asp:Literal runat='server' ID='litMoreActions' ViewStateMode='Disabled' />");
            stringBuilder.AppendLine("                <br />");            
            stringBuilder.AppendLine("</td>");
            stringBuilder.AppendLine("<td style='width: 180px;' colspan='2'>");
            stringBuilder.AppendLine("                litAddHost");
            stringBuilder.AppendLine("</td>");
            stringBuilder.AppendLine("<td></td>");
            stringBuilder.AppendLine("<td></td>");
            stringBuilder.AppendLine("<td></td>");
            stringBuilder.AppendLine("<td></td>");
            stringBuilder.AppendLine("<td></td>");
            stringBuilder.AppendLine("</tr>");
            #endregion                                          

            stringBuilder.AppendLine("<tr>");

            //<!-- 1 -->
            stringBuilder.AppendLine("<td>");
            // The header checkbox calls the page's handlemaincheckbox with itself.
            stringBuilder.AppendLine("                <input type='checkbox' onclick='handlemaincheckbox(this)'  style='margin: 4px; width: 32px; height: 22px;' />");
            stringBuilder.AppendLine("</td>");

            //<!-- 2 -->
            stringBuilder.AppendLine("<td class='mobilehide' style='width: 68px; min-width: 68px; max-width: 68px;'>");
            stringBuilder.AppendLine("    litAlive");
            stringBuilder.AppendLine("</td>");

            //<!-- 3 -->
            stringBuilder.AppendLine("<td style='width: 102px; min-width: 102px; max-width: 102px;' class='mobilehide'>");
            stringBuilder.AppendLine("                  litddlgroup3");
            stringBuilder.AppendLine("</td>");
            stringBuilder.AppendLine("");

            //<!-- 4 -->
            stringBuilder.AppendLine("<td style='width: 30%'>");
            stringBuilder.AppendLine("    <input id='txtSearch' onfocus='txtSearchFocus()' onkeyup='txtSearchEvt('searchtag')' style='width: 98%;' class='chosensearch' autocomplete='off' placeholder='(Search for PC-Name, User or MAC)' />                ");
            stringBuilder.AppendLine("</td>");

            //<!-- 5 -->
            stringBuilder.AppendLine("<td class='mobilehide' style='width: 30%'>");            
            stringBuilder.AppendLine("    <asp:Literal runat='server' ID='litProfile' />");
            stringBuilder.AppendLine("</td>");

            //<!-- 6 -->
            stringBuilder.AppendLine("<td class='mobilehide'>");
            stringBuilder.AppendLine("    <asp:Literal runat='server' ID='litOS' /> ");
            stringBuilder.AppendLine("</td>");

            //<!-- 7 -->
            if (lbNewGui == false)
            {
                // The classic layout adds two columns, task and active, both hidden on mobile. The
                // new layout adds only a task column that stays visible, so the two layouts differ
                // by one column.
                stringBuilder.AppendLine("<td style='width: 20%' class='mobilehide'>");
                stringBuilder.AppendLine("    <asp:Label runat='server' ID='lblTitleTask' Text='" + clsString.TranslateItem("lblTitleTask", "deliveries.staging", lsLanguage, ref dataTable) + "' /></td>");
                stringBuilder.AppendLine("<td style='min -width: 62px' class='mobilehide'>");
                stringBuilder.AppendLine("<asp:Label runat='server' ID='lblTitleActive' Text='" + clsString.TranslateItem("active", "global", lsLanguage, ref dataTable) + "' /></td>");
            }
            else
            {
                stringBuilder.AppendLine("<td style='width: 20%'>");
                stringBuilder.AppendLine("    <asp:Label runat='server' ID='lblTitleTask' Text='" + clsString.TranslateItem("lblTitleTask", "deliveries.staging", lsLanguage, ref dataTable) + "' /></td>");
            }
            // The Kiosk, Prop., blank, Remote and Report headers are emitted for both layouts.
            stringBuilder.AppendLine("<td style='min-width: 40px'>");
            stringBuilder.AppendLine("Kiosk</td>");
            stringBuilder.AppendLine("<td style='min-width: 40px'>");
            stringBuilder.AppendLine("Prop.</td>");

            stringBuilder.AppendLine("<td></td>");
            stringBuilder.AppendLine("<td style='min-width: 40px' class='mobilehide'>");
            stringBuilder.AppendLine("Remote</td>");
            stringBuilder.AppendLine("<td style='min -width: 40px'>");
            stringBuilder.AppendLine("Report</td>");
            stringBuilder.AppendLine("</tr>");

            stringBuilder.AppendLine("</table>");
			return stringBuilder.ToString();
		}
		/// <summary>
		/// Looks up the computer's client and name, reads that client's remote and mesh settings
		/// from cus_General, and returns one connection target. Returns "" when the client has no
		/// "remotetools" setting or the online icon name contains "dead" or "off". Otherwise it
		/// returns a key*value|... string for mesh links, or the link itself.
		/// </summary>
		public static string GetRemoteLink(string lsComputerId, string lsConnectionString, string lsRequestURLHost, string lsLanguage)
		{
			clsString clsString = new clsString();
			string lsResult = "";
            clsDB clsDB = new clsDB("");
			clsDB.ConnectionString = lsConnectionString;
            clsDB.Connected = true;
			clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
			string lsClientId = "";
			string lsComputerName = "";
            // When the id is not found, lsClientId stays "", and the settings queries below run
            // for client_id ''.
            foreach (DataRow dataRow in clsDB.GetDataTable("SELECT * from trc_Computer where id='" + escapeSqlValue(lsComputerId) + "'", true).Rows)
            {
                lsClientId = dataRow["clientid"].ToString();
                lsComputerName = dataRow["name"].ToString();
            }
			string lsValue = "";
			foreach (DataRow dataRow in clsDB.GetDataTable("SELECT * FROM [cus_General] WHERE  [client_id]='" + escapeSqlValue(lsClientId) + "' AND [sName]='remotetools'", true).Rows)
			{
				lsValue = dataRow["sValue"].ToString();
			}
			string text4 = "";
			string text5 = "";
			string text6 = "";
			string lsMeshID = "";
			string lsMeshServerID = "";
			// Holds the settings that feed the mesh URL: text4 gets meshpassword, text5 meshlogin
			// and text6 meshurl. The last matching row wins for each.
			foreach (DataRow dataRow in clsDB.GetDataTable("SELECT * FROM [cus_General] WHERE  [client_id]='" + escapeSqlValue(lsClientId) + "' AND [sName]='meshpassword'", true).Rows)
			{
				text4 = dataRow["sValue"].ToString();
			}
			foreach (DataRow dataRow in clsDB.GetDataTable("SELECT * FROM [cus_General] WHERE  [client_id]='" + escapeSqlValue(lsClientId) + "' AND [sName]='meshlogin'", true).Rows)
			{
				text5 = dataRow["sValue"].ToString();
			}
			foreach (DataRow dataRow in clsDB.GetDataTable("SELECT * FROM [cus_General] WHERE  [client_id]='" + escapeSqlValue(lsClientId) + "' AND [sName]='meshurl'", true).Rows)
			{
				text6 = dataRow["sValue"].ToString();
			}
			foreach (DataRow dataRow in clsDB.GetDataTable("SELECT * FROM [cus_General] WHERE  [client_id]='" + escapeSqlValue(lsClientId) + "' AND [sName]='meshid'", true).Rows)
			{
				lsMeshID = dataRow["sValue"].ToString();
			}
			foreach (DataRow dataRow in clsDB.GetDataTable("SELECT * FROM [cus_General] WHERE  [client_id]='" + escapeSqlValue(lsClientId) + "' AND [sName]='meshserverid'", true).Rows)
			{
				lsMeshServerID = dataRow["sValue"].ToString();
			}
			// Passing lsValue means this table is empty unless the setting names "meshcentral".
			DataTable loMeshTable = elements.clsWebElements.stagingGetDataGetMeshTable(lsClientId, lsValue, lsConnectionString);
			string text7 = "#";
			// Holds all of the client's computers; the rows for this computer are picked out in
			// memory below.
			DataTable loRemoteComputerTable = elements.clsWebElements.stagingGetDataGetRemoteComputerTable(lsClientId, lsConnectionString);
			if (lsValue != "")
            {                
				// "90" and the 10 below are passed to GetImageForOnline as they are, matching
				// stagingGetHTMLGetRemoteButton2.
				string text8 = "90";
                string lssVmwarevCloud = "";
				string lsWorkstationName = "";
				string lsUserName = "";
				string lsDomain = "";
				string text9 = "";
				// If no row has this id, text9 stays "". That contains neither "dead" nor "off",
				// so a link is still built.
				foreach (DataRow dataRow in loRemoteComputerTable.Select("id='" + lsComputerId + "'"))
				{
					lsClientId = dataRow["clientid"].ToString();
					lssVmwarevCloud = dataRow["vmwarevcloud"].ToString();
					// Each read is wrapped on its own because the DataRow indexer throws for an
					// unknown column, which leaves that value "".
					try{ lsWorkstationName = dataRow["workstationname"].ToString(); } catch { }
					try{ lsUserName = dataRow["username"].ToString(); } catch { }
					try{ lsDomain = dataRow["domain"].ToString(); } catch { }					
					bool lbWirelessState = false;
					try
					{
						if (dataRow["wirelessstate"].ToString() == "true") { lbWirelessState = true; }
					}
					catch { }
					try
					{
                        // The DateTime cast throws on a DBNull ping date, and the catch then
                        // leaves text9 unchanged.
                        text9 = clsString.GetImageForOnline((DateTime)dataRow["lastpingdate"], 10, Convert.ToInt32(text8), lbWirelessState, "", "", lsWorkstationName, lsUserName, lsDomain);                        
					}
					catch {}
				}
				// text9 is an icon name from GetImageForOnline. One containing "dead" or "off"
				// skips link selection and leaves lsResult "".
				if (!text9.Contains("dead") && !text9.Contains("off"))
				{
					string text10 = "";
                    bool lbValid = false;                    
                    // Targets are tried in priority order: mesh, then the vCloud console when the
                    // computer has a vmwarevcloud meta value, then "remotely", then the
                    // custom-scheme fallback. Each later step runs only while lbValid is still
                    // false.
                    if (lsValue.Contains("meshcentral"))
					{
						string lsValuee = text7;
						try
						{
							foreach (DataRow dataRow in loMeshTable.Select("computerid='" + lsComputerId + "'"))
							{
								lsValuee = dataRow["value"].ToString();
							}
						}
						catch {}
						// The mesh URL carries the client's mesh host, login, password and mesh id
						// together with the computer name.
						text10 = string.Concat(new string[]
						{
						    "https://",
						    text6,
						    "/?user=",
						    text5,
						    "&pass=",
						    text4,
						    "&viewmode=11&hide=31&computername=",
						    lsComputerName,
						    "&meshid=",
						    lsMeshID
						});
						lbValid = true;
                    }
                    if (lbValid.Equals(false))
                    {
                        if (lsValue.Contains("vmwarevcloud") && lssVmwarevCloud.ToString() != "")
                        {                            
                            // Appends the computer's vmwarevcloud meta value as vmId to a fixed
                            // console address.
                            text10 = "https://cloud.hosting-provider.example/tenant/tenant0001/wmks-console/index.html?vmId=" + lssVmwarevCloud;
                            lbValid = true;
                        }
                    }
                    if (lbValid.Equals(false))
                    {
                        if (lsValue.Contains("remotely"))
                        {
                            // The result here is the bare word "remotely", not a URL.
                            text10 = "remotely";
                            lbValid = true;
                        }
                    }					
					if (lbValid.Equals(false))
					{
                        // The fallback link uses a custom scheme and carries the request host, the
                        // full remote-tools setting and the computer id.
                        string text11 = "alias=|||" + lsRequestURLHost + "|ffffffff-ffff-ffff-ffff-ffffffffffff|" + lsValue + "&softwarename=xxx&computerid=" + lsComputerId;                        
						text10 = "fentatiardp://" + text11;
                        lbValid = true;
                    }
					// lbValid prints as "True", which lowercases to "true", so this branch runs
					// whenever a target was chosen above.
					if (lbValid.ToString().ToLower() == "true")
					{
						if (text10.ToString().ToLower().Contains("viewmode=11"))
						{
							lsResult = "clientid*" + lsClientId + "|computerid*" + lsComputerId + "|url*" + text10 + "|language*" + lsLanguage;
						}
						else
						{
							lsResult = text10;
						}
					}
					else
					{
						lsResult = "offline";
					}
				}
				clsString = null;
			}
			// Sets READ COMMITTED again on every path, including when no link was built.
			clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            clsDB.Connected = false;
            clsDB = null;
			return lsResult;
		}

		/// <summary>
		/// Chooses a remote target the same way as GetRemoteLink, but works from tables and
		/// settings loaded once by the caller, so a grid can render many rows without querying. It
		/// has no "remotely" branch; any tool other than mesh or an eligible vCloud goes to the
		/// custom scheme. Returns a button's HTML, or "" when the setting is empty or the computer
		/// is not online.
		/// </summary>
		public static string stagingGetHTMLGetRemoteButton2(string lsComputerId, string lsComputerName, string lsLanguage, DataTable loRemoteComputerTable, DataTable loMeshTable, string lsMeshPassword, string lsMeshLogin, string lsMeshURL, string lsMeshID, string lsMeshServerID, string lsRemoteTools, string lsApplicationPath, string lsRequestURLHost, string lsMapPath)
		{
			clsString clsString = new clsString();
			StringBuilder stringBuilder = new StringBuilder();
			if (lsRemoteTools != "")
			{
				string text = "90";
				string lsClientId = "";
				string lsVmwarevCloud = "";
				// The default icon name contains "off". A computer with no matching row, or a
				// failed ping-date read, therefore gets no button, unlike GetRemoteLink.
				string lssPng = lsApplicationPath + "/Content/images/power_off_16.png";
                string lsWorkstationName = "";
				string lsUserName = "";
				string lsDomain = "";
				DataTable dataTable = new DataTable();
				// The second table of menu.xml supplies the translated tooltip for the button.
				if(System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
				{
					try
					{
                        var ds = new DataSet();
                        ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                        dataTable = ds.Tables[1].Copy();
                    }
                    catch { }
				}
				foreach (DataRow dataRow in loRemoteComputerTable.Select("id='" + lsComputerId + "'"))
				{
					lsClientId = dataRow["clientid"].ToString();
                    lsVmwarevCloud = dataRow["vmwarevcloud"].ToString();
                    try{ lsWorkstationName = dataRow["workstationname"].ToString(); } catch { }
					try{ lsUserName = dataRow["username"].ToString(); } catch { }
					try{ lsDomain = dataRow["domain"].ToString(); } catch { }
					bool lbWirelessState = false;
					try
					{
						if (dataRow["wirelessstate"].ToString() == "true")
						{
							lbWirelessState = true;
						}
					}
					catch { }
					try
					{
						// The icon name from GetImageForOnline is prefixed with the image folder.
						// Only the name part decides the dead/off test below.
						lssPng = lsApplicationPath + "/Content/images/" + clsString.GetImageForOnline((DateTime)dataRow["lastpingdate"], 10, Convert.ToInt32(text), lbWirelessState, "", "", lsWorkstationName, lsUserName, lsDomain);
					}
					catch {}
				}
				if (!lssPng.Contains("dead") && !lssPng.Contains("off"))
				{
					string url = "";
					bool lbValid = false;					
                    // Unlike GetRemoteLink, this is one if/else-if chain, so exactly one target is
                    // chosen.
                    if (lsRemoteTools.Contains("meshcentral"))
					{
						string value = "#";
						try
						{
							foreach (DataRow dataRow in loMeshTable.Select("computerid='" + lsComputerId + "'"))
							{
								value = dataRow["value"].ToString();
							}
						}
						catch {}
						url = string.Concat(new string[]
						{
						    "https://",
						    lsMeshURL,
						    "/?user=",
						    lsMeshLogin,
						    "&pass=",
						    lsMeshPassword,
						    "&viewmode=11&hide=31&computername=",
						    lsComputerName,
						    "&meshid=",
						    lsMeshID
						});
						lbValid = true;
					}
                    else if ((lsRemoteTools.Contains("vmwarevcloud")) && lsVmwarevCloud.ToString() != "")
                    {
                        url = "https://cloud.hosting-provider.example/tenant/tenant0001/wmks-console/index.html?vmId=" + lsVmwarevCloud;
                        lbValid = true;
                    }
                    else
                    {
                        string url2 = "alias=|||" + lsRequestURLHost + "|ffffffff-ffff-ffff-ffff-ffffffffffff|" + lsRemoteTools + "&softwarename=xxx&computerid=" + lsComputerId;
                        url = "fentatiardp://" + url2;
                        lbValid = true;
                    }
					if (lbValid.ToString().ToLower() == "true")
					{
						if (url.ToString().ToLower().Contains("viewmode=11"))
						{
							// Mesh targets render as a div whose onclick passes a JSON object
							// (clientid, computerid, url, language) to the page's remoteclick. Its
							// quotes are backslash-escaped to fit inside the JavaScript string
							// within the single-quoted attribute.
							stringBuilder.AppendLine("<div class='divButton' onclick='remoteclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + lsComputerId + "\\\",\\\"url\\\":\\\"" + url + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")'><img src='/fragments2/Content/images/remotedesktop.svg' title='" + clsString.TranslateItem("lblTitleRemote", "deliveries.staging", lsLanguage, ref dataTable) + "' style='width: 22px; height: 22px;'></div>");
						}
						else
						{
							// Other targets render as a link. "_new" is not a reserved target
							// keyword, so the browser treats it as a named window, and repeated
							// clicks reuse that same window.
							stringBuilder.AppendLine("<a href=\"" + url + "\" target=\"_new\"><div class='divButton'><img src='/fragments2/Content/images/remotedesktop.svg' title='" + clsString.TranslateItem("lblTitleRemote", "deliveries.staging", lsLanguage, ref dataTable) + "' style='width: 22px; height: 22px;'></div></a>");
						}
					}
				}
				clsString = null;
			}
			return stringBuilder.ToString();
		}

        /// <summary>
        /// Returns every pe_RobotTestTemplate row with testtype 'apptest', ordered by iOrder, as a
        /// raw DataTable rather than markup.
        /// </summary>
        public static DataTable robottaskGetHTMLTestTemplate(string lsClientId, string lsConnectionString)
        {
            clsDB clsDB = new clsDB("");
            clsDB.ConnectionString = lsConnectionString;
            clsDB.TimeOut = 1800;
            clsDB.Connected = true;
            clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            DataTable dataTable = clsDB.GetDataTable("SELECT * FROM [pe_RobotTestTemplate] WHERE [testtype]='apptest' ORDER BY [iOrder] ASC", true);
            clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            clsDB.Connected = false; 
            return dataTable;
        }
    }
}
