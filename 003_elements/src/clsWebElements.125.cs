/*
 * Lists a client's MSIX packages and incoming share items as HTML tables for a web page.
 * robotMSIXGetDataItems scans the client's msix folder and joins each file with software, trace
 * and publish data from the database into a DataTable of string columns. robotMSIXGetHTMLItems
 * reads that table by column name and renders one row per package, with links, a download dialog
 * trigger and a publish selector. robotshareGetHTMLItems renders a separately supplied share table
 * with checkboxes and a per-row action dropdown whose options depend on the share type and the
 * item status. Both HTML methods pass values into inline JavaScript handlers through
 * EncodeJsonHtmlValue.
 */
#region Classes/namespaces...

using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;

using WelraNex;
using elements;

#endregion

namespace elements
{
    public partial class clsWebElements
	{


        /// <summary>
        /// Returns one row per *.msix file found in the client's msix folder under lsMapPath; if
        /// that folder is missing, the table has its columns but no rows. Database lookups are
        /// loaded once up front and then filtered in memory for each file.
        /// </summary>
        public static DataTable robotMSIXGetDataItems(string lsClientId, string lsConnectionString, string lsMapPath)
        {
            #region code
            clsDB clsDB = new clsDB("");
            clsDB.ConnectionString = lsConnectionString;
            // The 1800-second timeout applies to every query below, including the trace report
            // tables loaded for the client.
            clsDB.TimeOut = 1800;
            clsDB.Connected = true;
            // Dirty reads stay on for all queries on this connection until they are switched back
            // to READ COMMITTED just before disconnecting.
            clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Used only to build a readable "manufacturer product version" name for files whose
            // leading id matches a softwareid.
            DataTable loSoftwareTable = clsDB.GetDataTable("SELECT * FROM [pe_Software] JOIN pe_Manufacturer ON pe_Software.ManufacturerID=pe_Manufacturer.ManufacturerID", true);

            clsReport clsReport = new clsReport("");
            // Supplies releaseid, deployid and packagetypeid for each file, matched later by
            // softwareid and two fixed package type ids.
            DataTable loMSIXTable = clsReport.GetTracesProductiveSoftware(lsConnectionString, lsClientId, "deployable", false);

            string lsCollectionId = "";

            // If several collections match, the last row wins; if none match, lsCollectionId stays
            // empty and the publish lookup below filters on the empty string.
            foreach (DataRow dr in clsDB.GetDataTable("select * from cus_trc_Groups join pe_Collection on pe_Collection.CollectionTitle=Convert(nvarchar(36),cus_trc_Groups.group_id) where sGroupTitle='msix' and ClientId='" + (lsClientId ?? "").Replace("'", "''") + "'", true).Rows)
            {
                // Collection id whose release rows supply the publish status of each deployid.
                lsCollectionId = dr["collectionid"].ToString();
            }

            DataTable loPublishTable = clsDB.GetDataTable("SELECT * FROM pe_DeployXMLRelease WHERE [collectionid]='" + lsCollectionId.Replace("'", "''") + "'", true);
            // All columns are strings; robotMSIXGetHTMLItems reads them by these exact names, so
            // renaming one means changing both methods.
            DataTable loDataTable = new DataTable();
            loDataTable.Columns.Add("name", typeof(String));
            loDataTable.Columns.Add("url", typeof(String));
            loDataTable.Columns.Add("download", typeof(String));
            loDataTable.Columns.Add("downloadappinstaller", typeof(String));
            loDataTable.Columns.Add("datetime", typeof(String));
            loDataTable.Columns.Add("size", typeof(String));
            loDataTable.Columns.Add("architecture", typeof(String));
            loDataTable.Columns.Add("softwareid", typeof(String));
            loDataTable.Columns.Add("releaseid", typeof(String));
            loDataTable.Columns.Add("deployid", typeof(String));
            loDataTable.Columns.Add("packagetypeid", typeof(String));
            loDataTable.Columns.Add("version", typeof(String));
            loDataTable.Columns.Add("published", typeof(String));
            loDataTable.Columns.Add("shelper_searchtag", typeof(String));


            string lsFile = "";
            if (Directory.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\msix"))
            {
                foreach (string lsFileName in Directory.GetFiles(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\msix", "*.msix"))
                {
                    FileInfo FileInfo = new FileInfo(lsFileName);
                    // The yyyy-MM-dd text sorts the same lexically as by date, which the "datetime
                    // desc" sort in robotMSIXGetHTMLItems depends on.
                    string lsState = FileInfo.LastWriteTime.ToString("yyyy-MM-dd");
                    string lsSize = clsString.GetSizeAsString(FileInfo.Length);

                    lsFile = Path.GetFileName(lsFileName);

                    // Assumes the file name starts with a 36-character software id; a shorter name
                    // makes Substring throw, which is not caught and ends the whole call.
                    string lsSoftwrareId = lsFile.Substring(0, 36);

                    string lsVersion = "";

                    try
                    {
                        // Example: "<id>-a-b-2.1.0.msix" leaves "-a-b-2.1.0.msix", which splits
                        // into "", "a", "b", "2.1.0.msix"; element 3 gives "2.1.0" once the
                        // extension is removed.
                        lsVersion = lsFile.Substring(36);
                        lsVersion = lsVersion.Split(Convert.ToChar("-"))[3];
                        lsVersion = lsVersion.Replace(".msix", "");

                    }catch {

                    }

                    string lsName = lsFile;
                    // Falls back to the file name when no software row matches; with several
                    // matches the last one sets the name.
                    foreach (DataRow dr in loSoftwareTable.Select("softwareid='"+lsFile.Substring(0,36)+"'"))
                    {
                        lsName = dr["manufacturertitle"].ToString()+" "+dr["product"].ToString() +" "+ dr["version"].ToString();
                    }

                    string lsTempFile = lsFile;
                    // Drops everything from the last dash on, so "<id>-a-b-2.1.0.msix" becomes
                    // "<id>-a-b"; this base names the .appinstaller links.
                    lsTempFile = lsTempFile.Substring(0,lsTempFile.LastIndexOf("-"));


                    DataRow loDatarow = loDataTable.NewRow();
                    loDatarow["name"] = lsName;

                    // Both checks run independently: a base containing both tags ends with
                    // architecture "arm64" and only " (arm64)" appended, because each branch
                    // appends to lsName rather than to the current name.
                    if(lsTempFile.ToLower().Contains("x64"))
                    {
                        loDatarow["architecture"] = "x64";
                        loDatarow["name"] = lsName + " (x64)";
                    }

                    if (lsTempFile.ToLower().Contains("arm64"))
                    {
                        loDatarow["architecture"] = "arm64";
                        loDatarow["name"] = lsName + " (arm64)";
                    }

                    // Both links are identical and carry a fixed id segment that
                    // robotMSIXGetHTMLItems replaces with the current user's id when rendering.
                    loDatarow["url"] = "https://portal.example/fragments2/msixdownload/" + lsClientId + "/1da7faef-2c5c-49da-9a4f-c5efcfa672e2/" + lsTempFile + ".appinstaller";
                    loDatarow["downloadappinstaller"] = "https://portal.example/fragments2/msixdownload/" + lsClientId + "/1da7faef-2c5c-49da-9a4f-c5efcfa672e2/" + lsTempFile + ".appinstaller";
                    loDatarow["download"] = "https://portal.example/fragments2/FentatiaData/clients/" + lsClientId + "/msix/" + lsFile;
                    loDatarow["datetime"] = lsState;
                    loDatarow["size"] = lsSize;
                    loDatarow["version"] = lsVersion;
                    loDatarow["softwareid"] = lsSoftwrareId;
                    // Empty defaults matter: the publish lookup below runs only when deployid is
                    // not empty.
                    loDatarow["releaseid"] = "";
                    loDatarow["deployid"] = "";
                    try
                    {
                        // Only the two listed package types count; when several rows match, the
                        // last one sets all three fields, and any Select error leaves the
                        // defaults.
                        foreach (DataRow dr in loMSIXTable.Select("softwareid='" + lsSoftwrareId + "' and (packagetypeid='551c4c56-805a-47df-9d8f-50f7dfbcd513' or packagetypeid='97054a19-a3b6-4213-9a30-ad50d7270344')"))
                        {
                            loDatarow["releaseid"] = dr["releaseid"].ToString();
                            loDatarow["deployid"] = dr["deployid"].ToString();
                            loDatarow["packagetypeid"] = dr["packagetypeid"].ToString();
                        }
                    }
                    catch
                    {

                    }

                    // "false" stays unless a publish row for the same deployid supplies a
                    // statusid; the last matching row wins.
                    loDatarow["published"] = "false";
                    if (loDatarow["deployid"].ToString() != "")
                    {
                        try {
                            foreach (DataRow dr in loPublishTable.Select("deployid='" + loDatarow["deployid"].ToString() + "'"))
                            {
                                loDatarow["published"] = dr["statusid"].ToString();
                            }

                        }
                        catch
                        {

                        }
                    }

                    // The name is HTML-encoded here because robotMSIXGetHTMLItems inserts this
                    // markup into its cell without further encoding.
                    loDatarow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">{ \"MainContent_txtSearch\":\"" + HttpUtility.HtmlEncode(loDatarow["name"].ToString()) + "\"}</div>";
                    loDataTable.Rows.Add(loDatarow);
                }
            }

            // Restores the default isolation level on the connection before it is closed.
            clsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            clsDB.Connected = false;
            clsDB = null;


            return loDataTable;
            #endregion
        }

        /// <summary>
        /// Expects the column layout built by robotMSIXGetDataItems; rows are sorted newest first
        /// by the datetime text, and lsUserId replaces the fixed id segment in the appinstaller
        /// links.
        /// </summary>
        public static string robotMSIXGetHTMLItems(DataTable loDataTable, string lsClientId, string lsUserId, string lsLanguage) {
            #region code...
            string lsBackgroundColor = "#ffffff";
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            foreach(DataRow loDataRow in loDataTable.Select("","datetime desc"))
            {
                // The toggle runs before the row is written, so the first row gets #eeeeee and
                // rows then alternate.
                if (lsBackgroundColor == "#eeeeee"){
                    lsBackgroundColor = "#ffffff";
                }else{
                    lsBackgroundColor = "#eeeeee";
                }

                sb.AppendLine("<tr style='background-color: "+ lsBackgroundColor + "; height: 32px;'>");
                // The icon file is named after releaseid; a row without a release points to
                // "_256.png".
                sb.AppendLine("<td style='width: 36px;'><img src='/fragments2/FentatiaData/clients/"+ HttpUtility.HtmlEncode(lsClientId) + "/pesetup/packages/"+ HttpUtility.HtmlEncode(loDataRow["releaseid"].ToString()) + "_256.png' style='width: 32px; height: 32px;' /></td>");
                // shelper_searchtag is appended as is, since it is already markup with its name
                // encoded.
                sb.AppendLine("<td>"+ HttpUtility.HtmlEncode(loDataRow["name"].ToString())+ " "+ HttpUtility.HtmlEncode(loDataRow["version"].ToString()) + "</td><td>" + HttpUtility.HtmlEncode(loDataRow["size"].ToString()) + loDataRow["shelper_searchtag"].ToString() + "</td>");
                sb.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["datetime"].ToString()) + "</td>");
                sb.AppendLine("<td style='width: 130px;'><a href='"+ HttpUtility.HtmlEncode(loDataRow["url"].ToString().Replace("1da7faef-2c5c-49da-9a4f-c5efcfa672e2", lsUserId)) + "'><div class='divButton' style='width: 120px;'>Run</div></a></td>");
                sb.AppendLine("<td style='width: 130px;'><a href='" + HttpUtility.HtmlEncode(loDataRow["downloadappinstaller"].ToString().Replace("1da7faef-2c5c-49da-9a4f-c5efcfa672e2", lsUserId)) + "'><div class='divButton' style='width: 120px;'>Download Inst.</div></a></td>");
                sb.AppendLine("<td style='width: 130px;'><a href='" + HttpUtility.HtmlEncode(loDataRow["download"].ToString()) + "'><div class='divButton' style='width: 120px;'>Download MSIX</div></a></td>");
                sb.AppendLine("<td style='width: 130px;'>");
                // The JSON travels as a JavaScript string inside a single-quoted attribute, hence
                // the escaped quotes and EncodeJsonHtmlValue on every value; packagetypeid is a
                // fixed constant, and msixfile is the download file name without ".msix".
                sb.AppendLine("<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\""+ EncodeJsonHtmlValue(lsClientId) + "\\\",\\\"deployid\\\":\\\"" + EncodeJsonHtmlValue(loDataRow["deployid"].ToString()) + "\\\",\\\"softwareid\\\":\\\"" + EncodeJsonHtmlValue(loDataRow["softwareid"].ToString()) + "\\\",\\\"packagetypeid\\\":\\\"" + "0aaab7bb-d78a-4946-80d3-e96976738168" + "\\\",\\\"msixfile\\\":\\\"" + EncodeJsonHtmlValue(Path.GetFileNameWithoutExtension(loDataRow["download"].ToString())) + "\\\",\\\"language\\\":\\\"" + EncodeJsonHtmlValue(lsLanguage) + "\\\"}\",\"libraryDownloadDialog\",true)' style='width: 120px;'>Download</div>");
                sb.AppendLine("</td>");

                string lsPublishValue = loDataRow["published"].ToString();

                sb.AppendLine("<td style='width: 60px;'>");
                // The action value is concatenated into the JSON text in the browser from the
                // selected option's value when the selection changes.
                sb.AppendLine("<select style='width: 100%;' class='chosen' onchange='robotmsixpublish_onchange(event,\"{\\\"clientid\\\":\\\"" + EncodeJsonHtmlValue(lsClientId) + "\\\",\\\"deployid\\\":\\\"" + EncodeJsonHtmlValue(loDataRow["deployid"].ToString()) + "\\\",\\\"language\\\":\\\"" + EncodeJsonHtmlValue(lsLanguage) + "\\\",\\\"action\\\":\\\"\" + this.value + \"\\\"}\")'>");
                // Comparison is upper-cased, so a lower-case statusid still selects its option;
                // "false" or any other value selects the blank option.
                if (lsPublishValue.ToUpper() == "A236799E-30B4-4DE8-81A3-D0DCB50ECE24")
                {
                    sb.AppendLine("<option color='#ffffff' value=''></option>");
                    sb.AppendLine("<option color='#ccffcc' value='A236799E-30B4-4DE8-81A3-D0DCB50ECE24' selected>True</option>");
                    sb.AppendLine("<option color='#ffcccc' value='77AC4868-F70B-40F8-A90F-DD244A777E8A'>False</option>");
                }else if (lsPublishValue.ToUpper() == "77AC4868-F70B-40F8-A90F-DD244A777E8A")
                {
                    sb.AppendLine("<option color='#ffffff' value=''></option>");
                    sb.AppendLine("<option color='#ccffcc' value='A236799E-30B4-4DE8-81A3-D0DCB50ECE24'>True</option>");
                    sb.AppendLine("<option color='#ffcccc' value='77AC4868-F70B-40F8-A90F-DD244A777E8A' selected>False</option>");
                }
                else
                {
                    sb.AppendLine("<option color='#ffffff' value='' selected></option>");
                    sb.AppendLine("<option color='#ccffcc' value='A236799E-30B4-4DE8-81A3-D0DCB50ECE24'>True</option>");
                    sb.AppendLine("<option color='#ffcccc' value='77AC4868-F70B-40F8-A90F-DD244A777E8A'>False</option>");
                }

                sb.AppendLine("</select>");
                sb.AppendLine("</td>");

                sb.AppendLine("</tr>");

            }
            sb.AppendLine("</table>");

            return sb.ToString();
            #endregion
        }

        /// <summary>
        /// Renders at most liMaxReturn + 1 data rows: the counter is checked after each row is
        /// written, so liMaxReturn 10 gives 11 rows. lsSelectedValue holds ids wrapped in braces,
        /// e.g. "{id1}{id2}", and must not be null.
        /// </summary>
        public static string robotshareGetHTMLItems(DataTable loDataTable, string lsClientId, int liMaxReturn, string lsSharesValue, string lsSelectedValue, string lsLanguage, string lsMapPath)
        {
            #region code



            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<div style='width: 100%; height: 400px; max-height: 400px; overflow-y: scroll;'>");
            sb.AppendLine("<table style='width: 100%' class='gridsearchtable'>");


            sb.AppendLine("<tr>");
            // Header checkbox for the client-side select-all handler, in a row with a single cell.
            sb.AppendLine("<td style='width: 32px;'><input type='checkbox' onclick='allcheckclickitem(this)'  style='margin: 4px; width: 22px; height: 22px;' ></td>");
            sb.AppendLine("</tr>");

            string lsBackgroundColor = "#ffffff";
            int tiCount = 0;

            foreach (DataRow dr in loDataTable.Rows)
            {

                // The first data row gets #eeeeee and rows alternate after that.
                if (lsBackgroundColor == "#ffffff"){
                    lsBackgroundColor = "#eeeeee";
                }else{
                    lsBackgroundColor = "#ffffff";
                }
                sb.AppendLine("<tr style='height: 36px; background-color: "+ lsBackgroundColor + ";'>");
                sb.AppendLine("<td style=\"width: 32px;\">");
                sb.AppendLine("<div style=\"min-width: 26px; width: 26px; overflow: hidden; float: left; padding-top: 4px;\">");
                
                // Braces around the id keep one id from matching inside a longer one.
                if (lsSelectedValue.Contains("{" + dr["incoming_id"].ToString() + "}")){
                    writeToLogFile("is checked...", ClueLogLevel._2_INFO);
                    sb.AppendLine("<input type=\"checkbox\" value=\"" + HttpUtility.HtmlEncode(dr["incoming_id"].ToString()) + "\" class=\"checkboxitem\" checked=\"checked\" id=\"checkboxitem" + HttpUtility.HtmlEncode(dr["incoming_id"].ToString()) + "\" name='" + HttpUtility.HtmlEncode(dr["incoming_id"].ToString()) + "'  onclick='checkclickitem(this)'  style='margin: 4px; width: 22px; height: 22px;'  />");
                }
                else{
                    sb.AppendLine("<input type=\"checkbox\" value=\"" + HttpUtility.HtmlEncode(dr["incoming_id"].ToString()) + "\"  class=\"checkboxitem\" id=\"checkboxitem" + HttpUtility.HtmlEncode(dr["incoming_id"].ToString()) + "\" id=\"" + HttpUtility.HtmlEncode(dr["incoming_id"].ToString()) + "\"  name='" + HttpUtility.HtmlEncode(dr["incoming_id"].ToString()) + "'  onclick='checkclickitem(this)'  style='margin: 4px; width: 22px; height: 22px;' />");
                }

                sb.AppendLine("</div>");
                sb.AppendLine("</td>");

                // A leading "~" in the stored image path is mapped to the site's fragments2 root.
                sb.AppendLine("<td style='width: 36px;'><img src='"+ HttpUtility.HtmlEncode(dr["shelper_image"].ToString().Replace("~","/fragments2")) + "' title='"+ HttpUtility.HtmlEncode(dr["status"].ToString()) + "'  style='width: 22px; height: 22px; padding: 4px;' /></td>");

                bool lbCheckShortcutIcon = false;
                // Status strings are matched exactly and case-sensitively; the four statuses that
                // show the library icon also set lbCheckShortcutIcon, which later hides the
                // unsigned MSIX option.
                switch (dr["status"].ToString())
                {
                    case "Ready for library import":
                        sb.AppendLine("<td style='width: 36px;'></td>");
                        break;
                    case "Ready for automated testing":
                    case "Ready for install":
                    case "Incoming report available, ready for production":
                    case "Ready for testing or integration":
                        lbCheckShortcutIcon = true;
                        sb.AppendLine("<td style='width: 36px;'><img src='/fragments2/content/images/booksstack_16.png' style='width: 22px; height: 22px; padding: 4px;' ></td>");
                        break;
                    default:
                        sb.AppendLine("<td style='width: 36px;'></td>");
                        break;
                }


                sb.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["folder"].ToString())+"</td>");


                string lsDate = "";
                try
                {
                    // The cast fails for DBNull or non-DateTime values, leaving the date cell
                    // empty instead of stopping the table.
                    lsDate = ((DateTime)dr["dhelper_date"]).ToString("yyyy-MM-dd HH:mm");
                }catch { }
                    sb.AppendLine("<td>" + lsDate + "</td>");

                sb.AppendLine("<td>");

                bool lShowCheckIcon = false;


                // The dropdown id is unique per incoming_id; shares is sent lowercased, while the
                // branches below compare lsSharesValue case-sensitively.
                sb.AppendLine("<select id='ddlmyaction"+ HttpUtility.HtmlEncode(dr["incoming_id"].ToString())+"' style='width: 95%; height: 32px;' onchange='sharedownload_onchange(event,\"{\\\"clientid\\\":\\\""+ EncodeJsonHtmlValue(lsClientId) + "\\\",\\\"incomingid\\\":\\\"" + EncodeJsonHtmlValue(dr["incoming_id"].ToString()) + "\\\",\\\"type\\\":\\\"" + EncodeJsonHtmlValue(dr["type"].ToString()) + "\\\",\\\"shares\\\":\\\"" + EncodeJsonHtmlValue(lsSharesValue.ToLower()) + "\\\",\\\"language\\\":\\\"" + EncodeJsonHtmlValue(lsLanguage) + "\\\",\\\"action\\\":\\\"\" + this.value + \"\\\"}\")' >");
                sb.AppendLine("<option value=''></option>");


                // Library rows get no status-based options, only the download options enabled by
                // lShowCheckIcon.
                if (lsSharesValue == "library")
                {
                    lShowCheckIcon = true;
                }
                else
                {
                    // Snapshot rows always get the download options; a delete option is added
                    // unless the status starts with "new" (case-insensitive).
                    if (lsSharesValue == "snapshots")
                    {
                        lShowCheckIcon = true;
                        if (!dr["status"].ToString().ToLower().StartsWith("new"))
                        {
                           sb.AppendLine("<option value='deletesnapshot' img='/fragments2/content/images/clean_16.png'>Delete Snasphot</option>");
                        }
                    }
                    else
                    {
                        
                        // Status prefix "new" splits items: new ones can be identified, the others
                        // cleaned.
                        if (!dr["status"].ToString().ToLower().StartsWith("new"))
                        {
                           sb.AppendLine("<option value='cleanrobotpackage' img='/fragments2/content/images/clean_16.png'>Clean Package</option>");
                        }

                        if (dr["status"].ToString().ToLower().StartsWith("new"))
                        {
                            sb.AppendLine("<option value='robotrefresh' img='/fragments2/content/images/arrow_refresh_16.png'>Identify source</option>");
                        }
                    }

                    // Package creation is offered only for new items with no target release yet.
                    if (dr["status"].ToString().ToLower().StartsWith("new") && dr["targetreleaseid"].ToString() == "")
                    {
                        sb.AppendLine("<option value='fastwrapper' img='/fragments2/content/images/robot_16.png'>Create package</option>");
                    }

                    // Any non-new item can be added to the library and also gets the download
                    // options.
                    if (!dr["status"].ToString().ToLower().StartsWith("new"))
                    {
                        sb.AppendLine("<option value='addtolibrary' img='/fragments2/content/images/booksstack_16.png'>Add package to library</option>");
                        lShowCheckIcon = true;
                    }


                    // Added for every row that is neither library nor snapshot, whatever its
                    // status.
                    sb.AppendLine("<option value='cleanrobotpackage' img='/fragments2/content/images/clean_16.png'>Clean package</option>");
                }

                // Download formats appear for library and snapshot rows, and for other rows only
                // when their status does not start with "new".
                if (lShowCheckIcon)
                {
                    sb.AppendLine("<option value='downloaddeliveries'>Download as Deliveries</option>");
                    sb.AppendLine("<option value='downloadsccm'>Download as SCCM</option>");
                    sb.AppendLine("<option value='downloadsccmadvanced'>Download as SCCM Advanced</option>");

                    sb.AppendLine("<option value='downloadappdeploy'>Download as AppDeploy</option>");

                    // Rows whose image path contains this fixed id get the unsigned MSIX option
                    // instead of the embedded MSI download.
                    if (dr["shelper_image"].ToString().ToLower().Contains("f20b2729-dd60-43c5-bf37-3e91e50c89c8")){
                        if (!lbCheckShortcutIcon){
                            bool lbExist = false;

                            //check file
                            if(File.Exists( lsMapPath + "\\FentatiaData\\clients\\msixunsigned\\"+dr["softwareid"].ToString())) {
                                lbExist = true;
                            }


                            // Offered only when no file named by softwareid exists in the shared
                            // msixunsigned folder, and only for statuses outside the four listed
                            // above.
                            if (!lbExist)
                            {
                                sb.AppendLine("<option value='createsignedmsix'>Create unsigned MSIX</option>");
                            }
                        }
                    }else
                    {
                        sb.AppendLine("<option value='downloadembeddedmsi'>Download as embedded MSI</option>");
                    }
                }

                sb.AppendLine("</select>");

                sb.AppendLine("</td>");

                sb.AppendLine("</tr>");

                tiCount++;
                // Counting after the row is written lets the limit check stop the loop once the
                // count exceeds liMaxReturn.
                if (tiCount > liMaxReturn) { break; }
            }

            sb.AppendLine("</table>");
            sb.AppendLine("</div>");

            return sb.ToString();
            #endregion
        }

        // Encodes a value for a JSON string held in a JavaScript string inside an HTML attribute.
        private static string EncodeJsonHtmlValue(string lsValue)
        {
            // Encodes inner to outer: JSON string, JavaScript string literal, HTML attribute. A
            // double quote becomes \" then \\\" then \\\&quot;; null is treated as an empty
            // string.
            return HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(lsValue ?? "")));
        }


    }

}
