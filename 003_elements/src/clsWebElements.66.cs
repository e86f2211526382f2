/*
 * Builds HTML table fragments for hardware reports and unknown-software pages, and loads the data
 * tables behind the unknown-software views. The two data methods open a clsDB connection, switch
 * it to uncommitted reads, query, add helper columns such as shelper_searchtag, then restore
 * read-committed before disconnecting. The HTML methods read those helper columns back when they
 * emit rows, so a table passed to them must already carry the columns they index. Clickable cells
 * call jsoncommondialog with a JSON payload written inside a quoted JavaScript string, which is
 * why identifiers go through jsonDialogValue before being concatenated.
 */
using WelraNex;
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Security.AccessControl;
using System.Web;

namespace elements
{
    public partial class clsWebElements
    {
		/// <summary>
		/// Renders every row of loDataTable as a scrolling grid with image, online status, OS,
		/// manufacturer, product, comment, name and login cells, then an info button and a
		/// quality-check link chosen by lsObjectType. The row loop sits inside one try, so an
		/// exception such as a missing column is logged, the closing table and div are still
		/// appended, and the rows written before the failure stay in the returned markup.
		/// </summary>
		public static string reportHardwareGetHTMLAlternateData(DataTable loDataTable, string lsObjectType, string lsClientId, string lsLanguage, string lsMapPath)
		{
			clsWebElements.writeToLogFile("reportHardwareGetHTMLAlternateData", ClueLogLevel._2_INFO);
			clsWebElements.writeToLogFile("clientid: " + lsClientId, ClueLogLevel._2_INFO);
			clsWebElements.writeToLogFile("mappath is: " + lsMapPath, ClueLogLevel._2_INFO);
			DataTable dataTable = new DataTable();
			if (File.Exists(lsMapPath + "\\content\\menu.xml"))
			{
				try
				{
					DataSet dataSet = new DataSet();
					dataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
					DataTable menuTable = dataSet.Tables[1].Copy();
				}
				catch
				{
				}
			}
			clsWebElements.writeToLogFile("records: " + loDataTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendLine("<div style='height: 790px; width: 100%; overflow-y: scroll;'>");
			stringBuilder.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
			try
			{
				// The colour flips before each row is written, so starting from white makes the
				// first row #eeeeee, the second #ffffff, and so on.
				string rowColor = "#ffffff";
				foreach (DataRow dataRow in loDataTable.Rows)
				{
					if (rowColor == "#eeeeee")
					{
						rowColor = "#ffffff";
					}
					else
					{
						rowColor = "#eeeeee";
					}
					stringBuilder.AppendLine("<tr style='background-color: " + rowColor + ";'>");
					stringBuilder.AppendLine("<td style='width: 36px;'><img src='" + dataRow["shelper_image"].ToString() + "' style='width: 32px; height: 32px;' /></td>");
					stringBuilder.AppendLine("<td style='width: 36px; min-width: 36px;'  class='mobilehide'>");
					// If shelper_online or computerid is missing, this catch leaves the status
					// cell empty instead of ending the whole row loop.
					try
					{
						// The power button appears only for a non-empty shelper_online value. Here
						// a bare "~" is replaced with "/fragments2/", whereas the overview list
						// replaces "~/".
						if (dataRow["shelper_online"].ToString() != "")
						{
							// Each \\\" in the C# source becomes \" in the page, which the
							// JavaScript literal turns into a plain quote inside the JSON text.
							// The computerid goes through jsonDialogValue so that quotes and
							// backslashes in it survive both of those layers.
							stringBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + jsonDialogValue(dataRow["computerid"].ToString()) + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingPowerDialog\",false)' class='divButton'><img src='" + dataRow["shelper_online"].ToString().Replace("~", "/fragments2/") + "' style='width: 22px; height: 22px;'></div>");
						}
					}
					catch
					{
					}
					stringBuilder.AppendLine("</td>");
					stringBuilder.AppendLine("<td style='width: 36px;'>" + dataRow["simage_os"].ToString() + "</td>");
					// The manufacturer text is HTML-encoded, but shelper_searchtag is appended as
					// is because it already holds the hidden searchtag div.
					stringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(dataRow["shelper_manufacturer"].ToString()) + dataRow["shelper_searchtag"].ToString() + "</td>");
					stringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(dataRow["shelper_product"].ToString()) + "</td>");
					stringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(dataRow["shelper_comment"].ToString()) + "</td>");
					stringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(dataRow["shelper_name"].ToString()) + "</td>");
					stringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(dataRow["shelper_login"].ToString()) + "</td>");
					stringBuilder.AppendLine("<td style='width: 36px;'>");
					// "computer" opens stagingInfoDialog keyed by computerid with sourcetype
					// deliveries. "printer" opens printerInfoDialog keyed by the shelper_name and
					// product columns. Any other value opens hardwareComputerInfoDialog with
					// computerid, type and deviceid.
					switch (lsObjectType)
					{
						case "computer":
							try
							{
								stringBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + jsonDialogValue(dataRow["computerid"].ToString()) + "\\\",\\\"sourcetype\\\":\\\"deliveries\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingInfoDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
							}
							catch
							{
							}
							break;
						case "printer":
							try
							{
								stringBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"printername\\\":\\\"" + jsonDialogValue(dataRow["shelper_name"].ToString()) + "\\\",\\\"printerproduct\\\":\\\"" + jsonDialogValue(dataRow["product"].ToString()) + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"printerInfoDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
							}
							catch
							{
							}
							break;
						default:
							try
							{
								// The type column is optional. Without it, hardwaretype is sent as
								// an empty string while the rest of the payload is still built.
								string hardwareType = "";
								try
								{
									hardwareType = dataRow["type"].ToString();
								}
								catch
								{
								}
								stringBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + jsonDialogValue(dataRow["computerid"].ToString()) + "\\\",\\\"hardwaretype\\\":\\\"" + jsonDialogValue(hardwareType) + "\\\",\\\"deviceid\\\":\\\"" + jsonDialogValue(dataRow["deviceid"].ToString()) + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"hardwareComputerInfoDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
							}
							catch
							{
							}
							break;
					}
					stringBuilder.AppendLine("</td>");
					stringBuilder.AppendLine("<td style='width: 36px;'>");
					// The second action cell gets a quality-check link for every object type
					// except "printer", whose cell stays empty.
					switch (lsObjectType)
					{
						case "computer":
							// The computerid is URL-encoded for the query string and then
							// attribute-encoded because it sits inside a single-quoted href. For
							// example, "a&b" becomes "a%26b".
							stringBuilder.AppendLine("<div class='divButton'><a href='/fragments2/Deliveries/Reports/QualityCheck?id=" + HttpUtility.HtmlAttributeEncode(HttpUtility.UrlEncode(dataRow["computerid"].ToString())) + "&clientid=" + lsClientId + "'><img src='/fragments2/Content/images/report_orange_success.svg' border='0' /></a></div>");
							break;
						case "printer":
							break;
						default:
							stringBuilder.AppendLine("<div class='divButton'><a href='/fragments2/Deliveries/Reports/QualityCheck?id=" + HttpUtility.HtmlAttributeEncode(HttpUtility.UrlEncode(dataRow["computerid"].ToString())) + "&clientid=" + lsClientId + "'><img src='/fragments2/Content/images/report_orange_success.svg' border='0' /></a></div>");
							break;
					}
					stringBuilder.AppendLine("</td>");
					stringBuilder.AppendLine("</tr>");
				}
			}
			catch (Exception ex)
			{
				// Only the message is logged, at info level. The partial markup built so far is
				// still closed and returned.
				clsWebElements.writeToLogFile("ex." + ex.Message, ClueLogLevel._2_INFO);
			}
			stringBuilder.AppendLine("</table>");
			stringBuilder.AppendLine("</div>");
			// Logs the complete generated markup at info level before returning it.
			clsWebElements.writeToLogFile("returning " + stringBuilder.ToString(), ClueLogLevel._2_INFO);
			return stringBuilder.ToString();
		}
		/// <summary>
		/// Renders a scrolling overview grid with the same cell layout as the alternate view, minus
		/// the comment cell, and with no alternating colours. There is no try around the loop, so a
		/// missing column such as shelper_linkreport or type throws to the caller.
		/// </summary>
		public static string reportHardwareGetHTMLOverviewList(DataTable loDataTable, string lsMultiClientId, string lsObjectType, string lsLanguage, string lsApplicationPath, string lsMapPath)
		{
			DataTable dataTable = new DataTable();
			if (File.Exists(lsMapPath + "\\content\\menu.xml"))
			{
				try
				{
					DataSet dataSet = new DataSet();
					dataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
					DataTable menuTable = dataSet.Tables[1].Copy();
				}
				catch
				{
				}
			}
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.AppendLine("<div style=\"height: 600px; height: 600px; width: 100%; overflow-y: scroll;\">");
			stringBuilder.AppendLine("<table style=\"width: 100%;\" class='gridsearchtable'>");
			// An empty filter in Select returns all rows, here ordered by manufacturer and then
			// product.
			foreach (DataRow dataRow in loDataTable.Select("", "shelper_manufacturer ASC, shelper_product ASC"))
			{
				// Each row opens its dialog for its own clientid, so a list spanning several
				// clients targets the right one. A table without that column leaves the value
				// empty.
				string rowClientId = "";
				try
				{
					rowClientId = dataRow["clientid"].ToString();
				}
				catch
				{
				}
				stringBuilder.AppendLine("<tr>");
				stringBuilder.AppendLine("<td style='width: 36px;'><img src='" + dataRow["shelper_image"].ToString() + "' style='width: 32px; height: 32px;' /></td>");
				stringBuilder.AppendLine("<td style='width: 36px;'>");
				// Only the "~/" prefix is rewritten here. For example, "~/content/on.svg" becomes
				// "/fragments2/content/on.svg".
				if (dataRow["shelper_online"].ToString() != "")
				{
					stringBuilder.AppendLine("<img src='" + dataRow["shelper_online"].ToString().Replace("~/", "/fragments2/") + "' style='width: 22px; height: 22px;' />");
				}
				stringBuilder.AppendLine("</td>");
				stringBuilder.AppendLine("<td style='width: 36px;'>" + dataRow["simage_os"].ToString() + "</td>");
				stringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(dataRow["shelper_manufacturer"].ToString()) + dataRow["shelper_searchtag"].ToString() + "</td>");
				stringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(dataRow["shelper_product"].ToString()) + "</td>");
				stringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(dataRow["shelper_name"].ToString()) + "</td>");
				stringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(dataRow["shelper_login"].ToString()) + "</td>");
				// The client name cell is added only when lsMultiClientId contains a semicolon, as
				// in "a;b", so single-client lists have one cell fewer per row.
				if (lsMultiClientId.Contains(";"))
				{
					stringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(dataRow["clientname"].ToString()) + "</td>");
				}
				stringBuilder.AppendLine("<td style=\"width: 36px;\">");
				if (lsObjectType == "computer")
				{
					// The info icon path is built from lsApplicationPath rather than the fixed
					// /fragments2 prefix used elsewhere in this class.
					stringBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + rowClientId + "\\\",\\\"computerid\\\":\\\"" + jsonDialogValue(dataRow["computerid"].ToString()) + "\\\",\\\"sourcetype\\\":\\\"deliveries\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingInfoDialog\",false)' class='divButton'><img src='" + lsApplicationPath + "/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
				}
				else
				{
					stringBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + rowClientId + "\\\",\\\"computerid\\\":\\\"" + jsonDialogValue(dataRow["computerid"].ToString()) + "\\\",\\\"hardwaretype\\\":\\\"" + jsonDialogValue(dataRow["type"].ToString()) + "\\\",\\\"deviceid\\\":\\\"" + jsonDialogValue(dataRow["deviceid"].ToString()) + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"hardwareComputerInfoDialog\",false)' class='divButton'><img src='" + lsApplicationPath + "/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
				}
				stringBuilder.AppendLine("</td>");
				// shelper_linkreport already holds link markup. The Replace looks for the exact
				// text icon_report_traces_16px.png followed by a double quote and swaps in the svg
				// name plus a 22px size style; markup without that exact text passes through
				// unchanged.
				stringBuilder.AppendLine("<td style='width: 36px;'><div class=\"divButton\">" + dataRow["shelper_linkreport"].ToString().Replace("icon_report_traces_16px.png\"", "report_orange_success.svg\" style=\"width: 22px; height: 22px;\" ") + "</div></td>");
				stringBuilder.AppendLine("</tr>");
			}
			stringBuilder.AppendLine("</table>");
			stringBuilder.AppendLine("</div>");
			return stringBuilder.ToString();
		}
		/// <summary>
		/// Returns all pe_ARP rules for one client sorted by ARPText, each given a hidden searchtag
		/// that the rules grid appends to its first cell.
		/// </summary>
		public static DataTable unknownSoftwareGetDataRules(string lsClientId, string lsConnectionString)
		{
			clsDB db = new clsDB("");
			db.ConnectionString = lsConnectionString;
			db.Connected = true;
			// The isolation level applies to this connection's session. It is set back to
			// read-committed before disconnecting.
			db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
			// Doubling single quotes keeps the id inside the SQL literal; for example, O'Neil
			// becomes O''Neil. A null id becomes an empty string.
			string lsSafeClientId = (lsClientId ?? "").Replace("'", "''");
			DataTable dataTable = new DataTable();
			string loSQLString = "";
			loSQLString = "SELECT * ";
			loSQLString += "FROM [pe_ARP] WHERE [client_id]='" + lsSafeClientId + "' ";
			loSQLString += "ORDER BY [ARPText] ASC";
			dataTable = db.GetDataTable(loSQLString, true);
			dataTable.Columns.Add("shelper_searchtag", typeof(string));
			foreach (DataRow dataRow in dataTable.Rows)
			{
				string arpText = dataRow["ARPText"].ToString();
				// Apostrophes are removed from the text before JavaScript encoding.
				// JavaScriptStringEncode then escapes quotes and backslashes, so the JSON object
				// in the hidden div stays parsable.
				arpText = arpText.Replace("'", "");
				string packageId = dataRow["packageid"].ToString();
				// The searchtag maps the search textbox id to the rule text and the software
				// dropdown id to the package id.
				dataRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">{ \"MainContent_txtSearch\":\"" + HttpUtility.JavaScriptStringEncode(arpText) + "\", \"MainContent_ddlSoftware\":\"" + HttpUtility.JavaScriptStringEncode(packageId) + "\"}</div>";
			}
			db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
			db.Connected = false;
			db = null;
			return dataTable;
		}
		/// <summary>
		/// Renders rule rows, each with info, delete and edit buttons. A positive liHeight wraps
		/// the table in a fixed-height scrolling div, and the matching closing div is added under
		/// the same test. With 0 or a negative value there is no wrapper; for example, 400 gives
		/// max-height and height of 400px.
		/// </summary>
		public static string unknownSoftwareGetHTMLRules(DataTable loDataTable, string lsClientId, int liHeight, string lsLanguage, string lsApplicationPath, string lsMapPath)
		{
			DataTable dataTable = new DataTable();
			if (File.Exists(lsMapPath + "\\content\\menu.xml"))
			{
				try
				{
					DataSet dataSet = new DataSet();
					dataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
					DataTable menuTable = dataSet.Tables[1].Copy();
				}
				catch
				{
				}
			}
			StringBuilder stringBuilder = new StringBuilder();
			if (liHeight > 0)
			{
				stringBuilder.AppendLine("<div style='max-height: " + liHeight.ToString() + "px; height: " + liHeight.ToString() + "px; overflow-y: scroll;'>");
			}
			stringBuilder.AppendLine("<table style='width: 100%' class='gridsearchtable'>");
			// Starting from white makes the first rule row grey, the opposite of
			// unknownSoftwareGetHTMLSoftware.
			string rowColor = "#ffffff";
			foreach (DataRow dataRow in loDataTable.Rows)
			{
				if (rowColor == "#eeeeee")
				{
					rowColor = "#ffffff";
				}
				else
				{
					rowColor = "#eeeeee";
				}
				stringBuilder.AppendLine("<tr style='height: 36px; background-color: " + rowColor + ";'>");
				stringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(dataRow["ARPText"].ToString()) + " " + dataRow["shelper_searchtag"].ToString() + "</td>");
				// The info button also calls controlWorking(this) after opening its dialog. The
				// info button passes false as the last jsoncommondialog argument, while delete and
				// edit pass true.
				stringBuilder.AppendLine("<td style='width: 36px;' ><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"arpid\\\":\\\"" + dataRow["arpid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"unknownSoftwareRuleInfoDialog\", false);controlWorking(this);' class=\"divButton\"><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div></td>");
				stringBuilder.AppendLine("<td style='width: 36px;' ><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"arpid\\\":\\\"" + dataRow["arpid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"unknownSoftwareRuleDeleteDialog\", true)' class=\"divButton\"><img src='/fragments2/Content/images/trash.svg' style='width: 22px; height: 22px;'></div></td>");
				stringBuilder.AppendLine("<td style='width: 36px;' ><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"arpid\\\":\\\"" + dataRow["arpid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"unknownSoftwareRulePropertyDialog\",true)' class=\"divButton\"><img src='/fragments2/Content/images/edit.svg' style='width: 22px; height: 22px;'></div></td>");
				stringBuilder.AppendLine("</tr>");
			}
			stringBuilder.AppendLine("</table>");
			if (liHeight > 0)
			{
				stringBuilder.AppendLine("</div>");
			}
			return stringBuilder.ToString();
		}
		/// <summary>
		/// Expects a table shaped like the one unknownSoftwareGetDataSoftware returns, with
		/// shelper_id, Manufacturer, shelper_searchtag, ARPText and Count columns. Each row gets
		/// one edit button that opens unknownSoftwareNewRuleDialog for that publisher and product.
		/// </summary>
		public static string unknownSoftwareGetHTMLSoftware(DataTable loDataTable, string lsClientId, int liHeight, string lsLanguage, string lsApplicationPath, string lsMapPath)
		{
			DataTable dataTable = new DataTable();
			if (File.Exists(lsMapPath + "\\content\\menu.xml"))
			{
				try
				{
					DataSet dataSet = new DataSet();
					dataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
					DataTable menuTable = dataSet.Tables[1].Copy();
				}
				catch
				{
				}
			}
			StringBuilder stringBuilder = new StringBuilder();
			if (liHeight > 0)
			{
				stringBuilder.AppendLine("<div style='max-height: " + liHeight.ToString() + "px; height: " + liHeight.ToString() + "px; overflow-y: scroll;'>");
			}
			stringBuilder.AppendLine("<table style='width: 100%' class='gridsearchtable'>");
			// Starting from grey means the first software row is white.
			string rowColor = "#eeeeee";
			foreach (DataRow dataRow in loDataTable.Rows)
			{
				if (rowColor == "#eeeeee")
				{
					rowColor = "#ffffff";
				}
				else
				{
					rowColor = "#eeeeee";
				}
				// The per-row GUID in shelper_id gives the row the id "item<guid>" and its button
				// the id "btn<guid>", so page script can find both.
				stringBuilder.AppendLine("<tr id='item" + dataRow["shelper_id"].ToString() + "' style='height: 36px; background-color: " + rowColor + ";'>");
				stringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(dataRow["Manufacturer"].ToString()) + " " + dataRow["shelper_searchtag"].ToString() + "</td>");
				stringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(dataRow["ARPText"].ToString()) + "</td>");
				stringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(dataRow["Count"].ToString()) + "</td>");
				string publisher = dataRow["Manufacturer"].ToString();
				string arpText = dataRow["ARPText"].ToString();
				// Apostrophes are stripped before the dialog values are built, so "O'Neil Tools"
				// reaches the dialog as "ONeil Tools".
				publisher = publisher.Replace("'", "");
				arpText = arpText.Replace("'", "");
				stringBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"publisher\\\":\\\"" + jsonDialogValue(publisher) + "\\\",\\\"arptext\\\":\\\"" + jsonDialogValue(arpText) + "\\\",\\\"action\\\":\\\"edit\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"unknownSoftwareNewRuleDialog\",true)' class=\"divButton\" id='btn" + dataRow["shelper_id"].ToString() + "'><img src='/fragments2/Content/images/edit.svg' style='width: 22px; height: 22px;'></div></td>");
				stringBuilder.AppendLine("</tr>");
			}
			stringBuilder.AppendLine("</table>");
			if (liHeight > 0)
			{
				stringBuilder.AppendLine("</div>");
			}
			return stringBuilder.ToString();
		}
		/// <summary>
		/// Gathers up to 500 product groups from trc_cached_installedsoftware that have no package
		/// and are neither drivers, updates nor system components, counting installs per product.
		/// It then tries to attach a release id, keeps only products left without one, and applies
		/// the search filter. Finally it adds display and search helper columns for
		/// unknownSoftwareGetHTMLSoftware.
		/// </summary>
		public static DataTable unknownSoftwareGetDataSoftware(string lsClientId, string lsSearch, string lsConnectionString)
		{
			clsDB db = new clsDB("");
			db.ConnectionString = lsConnectionString;
			db.Connected = true;
			db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
			string lsSafeClientId = (lsClientId ?? "").Replace("'", "''");
			// Release rows joined to their ARP entries for this client serve as the name list for
			// release matching.
			DataTable releaseTable = db.GetDataTable("SELECT * FROM [pe_ARP] JOIN [pe_Release] ON [pe_Release].[PackageID]=[pe_ARP].[PackageID] WHERE [client_id]='" + lsSafeClientId + "'", true);
			clsString stringHelper = new clsString();
			clsWebElements.writeToLogFile("select top(500) min([publisher]) [publisher], min([installsource]) [installsource], [product] [ARPText], min([releaseid]) [releaseid], count([clientid]) [count] from trc_cached_installedsoftware where clientid = '" + lsSafeClientId + "' and PackageId is null and DriverOrUpdate='0' and SystemComponent='0' group by [product]  order by [count] desc", ClueLogLevel._2_INFO);
			DataTable softwareTable = db.GetDataTable("select top(500) min([publisher]) [publisher], min([installsource]) [installsource], [product] [ARPText], min([releaseid]) [releaseid], count([clientid]) [count] from trc_cached_installedsoftware where clientid = '" + lsSafeClientId + "' and PackageId is null and DriverOrUpdate='0' and SystemComponent='0' group by [product]  order by [count] desc", true);
			softwareTable.Columns.Add("shelper_releaseid", typeof(string));
			foreach (DataRow softwareRow in softwareTable.Rows)
			{
				// The release id reported by the query is tried first.
				softwareRow["shelper_releaseid"] = softwareRow["releaseid"].ToString();
				// Fallback: a lower-cased install source under c:\asdcache\ yields the 36
				// characters after that 12-character prefix. A path shorter than 48 characters
				// makes Substring throw, and the catch leaves the value empty.
				if (softwareRow["shelper_releaseid"].ToString() == "" && softwareRow["InstallSource"].ToString().ToLower().StartsWith("c:\\asdcache\\"))
				{
					try
					{
						softwareRow["shelper_releaseid"] = softwareRow["InstallSource"].ToString().Substring(12, 36);
					}
					catch
					{
					}
				}
				if (softwareRow["shelper_releaseid"].ToString() == "")
				{
					foreach (DataRow releaseRow in releaseTable.Rows)
					{
						DataRow[] matchingRows = softwareTable.Select("ARPText LIKE '" + stringHelper.RemoveHighComma(releaseRow["ARPText"].ToString(), true) + "'");
						if (matchingRows.Length > 0)
						{
							matchingRows[0]["shelper_releaseid"] = releaseRow["ReleaseID"].ToString();
						}
					}
				}
				if (softwareRow["shelper_releaseid"].ToString() == "")
				{
					softwareRow["shelper_releaseid"] = "";
				}
			}
			clsWebElements.writeToLogFile("preparing done.", ClueLogLevel._2_INFO);
			DataTable resultTable = softwareTable.Clone();
			int matchCount = 0;
			// Only rows whose release id is still empty remain, with the most-installed first and
			// ties ordered by publisher and then product.
			foreach (DataRow candidateRow in softwareTable.Select("shelper_releaseid=''", "shelper_releaseid ASC, [count] DESC, [Publisher] ASC, [ARPText] ASC"))
			{
                bool isMatch = true;
				// An empty search keeps every row. Otherwise a row matches when its product or
				// publisher contains the search text, ignoring case; for example, "adobe" matches
				// "Adobe Reader".
				if (lsSearch != "")
				{
					isMatch = false;
					if (candidateRow["arptext"].ToString().ToLower().Contains(lsSearch.ToLower()))
					{
						isMatch = true;
					}
					if (!isMatch && candidateRow["publisher"].ToString().ToLower().Contains(lsSearch.ToLower()))
					{
						isMatch = true;
					}
				}
				if (isMatch)
				{
					matchCount++;
					// matchCount counts every match, but rows are copied only while it is below
					// 5000, so at most 4999 rows are returned.
					if (matchCount < 5000)
					{
						DataRow newRow = resultTable.NewRow();
						// resultTable is a schema-only Clone, so values are copied column by
						// column. The helper columns are added after this loop and are not part of
						// the copy.
						foreach (DataColumn dataColumn in resultTable.Columns)
						{
							newRow[dataColumn.ColumnName] = candidateRow[dataColumn.ColumnName];
						}
						resultTable.Rows.Add(newRow);
					}
				}
			}
			resultTable.Columns.Add("shelper_searchtag", typeof(string));
			resultTable.Columns.Add("shelper_id", typeof(string));
			resultTable.Columns.Add("Manufacturer", typeof(string));
			clsReport report = new clsReport("");
			foreach (DataRow resultRow in resultTable.Rows)
			{
				// A new GUID is generated on every call, so row and button ids differ between
				// loads.
				resultRow["shelper_id"] = System.Guid.NewGuid().ToString();
				resultRow["Manufacturer"] = clsString.FlattenManufacturer(resultRow["publisher"].ToString());
				string searchText = resultRow["Manufacturer"].ToString() + " " + resultRow["arptext"].ToString();
				searchText = searchText.Replace("'", "");
				// Unlike the rules searchtag, this one sets only the search textbox key.
				resultRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">{ \"MainContent_txtSearch\":\"" + HttpUtility.JavaScriptStringEncode(searchText) + "\"}</div>";
			}
			db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
			db.Connected = false;
			db = null;
			return resultTable;
		}
		/// <summary>
		/// Encodes twice so that one layer is undone by the JavaScript literal and one by JSON
		/// parsing. For example, a"b becomes a\\\"b in the page, a\"b after the literal is read,
		/// and a"b after JSON parsing. Null becomes an empty string.
		/// </summary>
		private static string jsonDialogValue(string value)
		{
			// value sits in a JSON string that is itself inside a JavaScript string literal in an HTML attribute
			return HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(value ?? ""));
		}
	}
}
