/*
 * Renders the patching computer list as an HTML table and supplies the data tables used for
 * software profiles. The HTML builder walks a computer DataTable row by row. It takes its labels
 * from the menu XML under the map path and puts client, computer and language ids into onclick
 * JSON payloads through EncodeJsonAttributeValue. The database readers open a clsDB connection and
 * set the session to READ UNCOMMITTED for their queries, then set it back to READ COMMITTED before
 * disconnecting. profileGetDataTableFromJson turns a group-to-ids JSON text into a two-column
 * table by splitting strings, with no JSON library.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using WelraNex;
using System.Web;

namespace elements
{
    /// <summary>
    /// Summary description for webelements
    /// </summary>
    public partial class clsWebElements
    {
        public static string patchingGetHTMLComputersForPatch(DataTable loDataTable, DataTable loMeshTable, string lsClientId, string lsLanguage, string lsMapPath)
        {
            StringBuilder lsascii = new StringBuilder();

            // Stays an empty table when menu.xml is missing or cannot be read, because the catch
            // below swallows the error; every TranslateItem call then receives this empty table.
            DataTable dtmenu = new DataTable();

            if (File.Exists(lsMapPath + "\\content\\menu.xml")==true)
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Takes the second table of the loaded XML; Copy gives a table detached from
                    // the local DataSet.
                    dtmenu = loDataSet.Tables[1].Copy();
                }
                catch { }
            }

            lsascii.AppendLine("<div style='height: 780px; height: 780px; width: 100%; overflow-y: scroll;'>");
            lsascii.AppendLine("<table style='width: 100%;' class='gridsearchtable' style='table-layout: fixed;' >");

            // Starts white so that the first row flips to grey; rows then alternate #eeeeee,
            // #ffffff, #eeeeee and so on.
            string lstablecolor = "#ffffff";
            
            string lsbtnRead = clsString.TranslateItem("btnRead", "deliveries.patching", lsLanguage, ref dtmenu);
            string lsbtnPatch = clsString.TranslateItem("btnPatch", "deliveries.patching", lsLanguage, ref dtmenu);

            // Client id and language are encoded once here and reused in the onclick payloads of
            // every row.
            string lsClientIdAttr = EncodeJsonAttributeValue(lsClientId);
            string lsLanguageAttr = EncodeJsonAttributeValue(lsLanguage);

            try
            {
                foreach (DataRow lorow in loDataTable.Rows)
                {
                    if (lstablecolor == "#eeeeee")
                    {
                        lstablecolor = "#ffffff";
                    }
                    else
                    {
                        lstablecolor = "#eeeeee";
                    }

                    lsascii.AppendLine("<tr style='background-color: " + lstablecolor + ";'>");

                    string lsComputerIdAttr = EncodeJsonAttributeValue(lorow["id"].ToString());

                    lsascii.AppendLine("<td style='width: 36px;'><img src='" + lorow["shelper_image"].ToString() + "' style='width: 22px; height: 22px; padding: 5px;' /></td>");

                    lsascii.AppendLine("<td style='cursor: pointer; width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientIdAttr + "\\\",\\\"computerid\\\":\\\"" + lsComputerIdAttr + "\\\",\\\"language\\\":\\\"" + lsLanguageAttr + "\\\"}\",\"stagingPowerDialog\",false)' class='divButton'><img src='" + lorow["simage_online"].ToString() + "' style='width: 22px; height: 22px;'></div></td>");

                    lsascii.AppendLine("<td style='width: 36px;'><img src='" + lorow["simage_os"].ToString() + "' style='width: 22px; height: 22px; padding: 5px;' /></td>");

                    lsascii.AppendLine("<td style='width: 36px;'>" + lorow["simage_patchgroup"].ToString()+ " </td>");

                    // Visible name is HTML-encoded; with alias "Web" and name "PC01" the cell
                    // shows "Web (PC01)".
                    string lscompliance = HttpUtility.HtmlEncode(lorow["name"].ToString());

                    if (lorow["compliancealias"].ToString() != "")
                    {
                        lscompliance = HttpUtility.HtmlEncode(lorow["compliancealias"].ToString()) + " (" + HttpUtility.HtmlEncode(lorow["name"].ToString()) + ")";
                    }

                    lsascii.AppendLine("<td>" + lscompliance + lorow["shelper_searchtag"].ToString() + "</td>");
                    

                    // Lowercasing lets "True", as produced by a boolean column's ToString, match
                    // "true".
                    if (lorow["isinstalled"].ToString().ToLower() == "true")
                    {
                        lsascii.AppendLine("<td>" + clsString.TranslateItem("installed", "deliveries.patching", lsLanguage, ref dtmenu) + "</td>");
                    }
                    else
                    {
                        lsascii.AppendLine("<td>" + clsString.TranslateItem("notinstalled", "deliveries.patching", lsLanguage, ref dtmenu) + "</td>");
                    }

                    lsascii.AppendLine("<td style='width: 36px;'>");
                    
                    lsascii.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientIdAttr + "\\\",\\\"computerid\\\":\\\"" + lsComputerIdAttr + "\\\",\\\"sourcetype\\\":\\\"deliveries\\\",\\\"language\\\":\\\"" + lsLanguageAttr + "\\\"}\",\"stagingInfoDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                    lsascii.AppendLine("</td>");

                    // The read button shows a spinner only while a refresh task exists and no
                    // patch task does.
                    string imgsource = "patchscan.svg";

                    if (lorow["TaskRefresh"].ToString() != "" && lorow["TaskPatch"].ToString() == "")
                    {
                        imgsource = "ajax-loader.gif";                        
                    }
                    if (imgsource == "ajax-loader.gif")
                    {
                        // A status image whose path contains "dead" or "off" cancels the spinner,
                        // so an offline machine always shows the plain scan icon.
                        if ((lorow["simage_online"].ToString().Contains("dead") == true) || (lorow["simage_online"].ToString().Contains("off") == true))
                        {
                            imgsource = "patchscan.svg";
                        }
                    }

                    lsascii.AppendLine("<td style='width: 36px;'><div onclick='patchactiondirectread(event,\"{\\\"clientid\\\":\\\"" + lsClientIdAttr + "\\\",\\\"computerid\\\":\\\"" + lsComputerIdAttr + "\\\",\\\"language\\\":\\\"" + lsLanguageAttr + "\\\"}\")' class='divButton' title='" + lsbtnRead + "'><img src='/fragments2/Content/images/" + imgsource + "' style='width: 22px; height: 22px;'></div></td>");
                    

                    // The patch button's spinner depends only on TaskPatch, and the same offline
                    // check applies to it.
                    imgsource = "patching.svg";

                    if (lorow["TaskPatch"].ToString() != "")
                    {
                        imgsource = "ajax-loader.gif";
                    }
                    if (imgsource == "ajax-loader.gif")
                    {
                        if ((lorow["simage_online"].ToString().Contains("dead") == true) || (lorow["simage_online"].ToString().Contains("off") == true))
                        {
                            imgsource = "patching.svg";
                        }
                    }

                    lsascii.AppendLine("<td style='width: 36px;'><div onclick='patchactiondirectpatch(event,\"{\\\"clientid\\\":\\\"" + lsClientIdAttr + "\\\",\\\"computerid\\\":\\\"" + lsComputerIdAttr + "\\\",\\\"language\\\":\\\"" + lsLanguageAttr + "\\\"}\")' class='divButton' title='" + lsbtnPatch + "'><img src='/fragments2/Content/images/" + imgsource + "' style='width: 22px; height: 22px;'></div></td>");

                    lsascii.AppendLine("</tr>");

                }

                lsascii.AppendLine("</table>");

                lsascii.AppendLine("</div>");
            }
            catch (Exception ex)
            {
                // On an exception the error is logged and the HTML built so far is returned, so
                // the closing table and div tags can be absent.
                writeToLogFile("error " + ex.Message, ClueLogLevel.INFO);
            }

            return lsascii.ToString();
        }

        // Encodes a value for a JSON string that sits inside a JavaScript string literal within an HTML attribute.
        private static string EncodeJsonAttributeValue(string lsValue)
        {
            // Encodes three times because there are three layers. Take a"b: the first
            // JavaScriptStringEncode gives a\"b, which is right for the JSON value. The second
            // gives a\\\"b, because the JSON text itself sits inside a JavaScript string literal.
            // HtmlAttributeEncode then turns the quote into &quot;, because the onclick is an HTML
            // attribute. The browser undoes these steps in reverse order and recovers a"b. Null is
            // treated as an empty string.
            return HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(lsValue ?? "")));
        }

        public static DataTable profileGetDataSoftwareListForPackages(string lsClientId, string lsConnectionString)
        {
            writeToLogFile("clientid: " + lsClientId, ClueLogLevel.INFO);

            clsReport loclsReport = new clsReport("");
            // Passes the fixed "deployablenoos" option and false to the report query; this method
            // only adds the client id log line.
            return loclsReport.GetTracesProductiveSoftware(lsConnectionString, lsClientId, "deployablenoos", false);
        }

        public static DataTable profileGetAllAffectedPCsForSoftwareGroups(string lsSoftwareGroupIds, string lsConnectionString)
        {
            clsDB db = new clsDB("");
            db.ConnectionString = lsConnectionString;
            db.Connected = true;
            // Dirty reads are allowed for both queries below and are reset to READ COMMITTED
            // before the connection closes.
            db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");


            writeToLogFile(lsSoftwareGroupIds, ClueLogLevel.INFO);
            
            string lswhere = "";

            // Ids are pipe-separated; "a|b" builds "OR softwaregroup_id='a'OR
            // softwaregroup_id='b'". Substring(3) removes the leading "OR ". Split always yields
            // at least one item, so an empty input still gives softwaregroup_id=''.
            foreach (string lsSoftwareGroupId in lsSoftwareGroupIds.Split(Convert.ToChar("|")))
            {
                lswhere = lswhere + "OR softwaregroup_id='" + lsSoftwareGroupId.Replace("'", "''") + "'";
            }
            if (lswhere.Length > 0)
            {
                lswhere = lswhere.Substring(3);
            }

            writeToLogFile("lswhere is " + lswhere, ClueLogLevel.INFO);

            writeToLogFile("SELECT * FROM pe_softwaregrouprelation where " + lswhere, ClueLogLevel.INFO);

            string lsWhere = "";
            DataTable foundrows = db.GetDataTable("SELECT * FROM pe_softwaregrouprelation where " + lswhere, true);
            foreach (DataRow lorow in foundrows.Rows)
            {
                // Adds one OR term for each relation row, so a profile linked to several of the
                // groups appears more than once, which does not change the result.
                lsWhere = lsWhere + "OR [profile_id]='" + lorow["profile_id"].ToString().Replace("'", "''") + "' ";
            }
            if (lsWhere.Length>0)
            {
                lsWhere = lsWhere.Substring(3);
            }

            writeToLogFile("SELECT * FROM [trc_Computer] join pe_schedule on pe_schedule.host_id=trc_computer.id where (" + lsWhere + ")", ClueLogLevel.INFO);
            // Computers are joined to their schedules by host id, so a computer with several
            // matching schedules gives several rows.
            DataTable loDTmachines = db.GetDataTable("SELECT * FROM [trc_Computer] join pe_schedule on pe_schedule.host_id=trc_computer.id where (" + lsWhere + ")", true);

            db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            db.Connected = false;
            db = null;

            return loDTmachines;
        }


        public static DataTable profileGetDataAllSoftware(string lsClientId, string lsConnectionString)
        {
            clsDB db = new clsDB("");
            db.ConnectionString = lsConnectionString;
            db.Connected = true;
            db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // Follows software through package, release and deploy XML for one client. A null
            // client id becomes an empty string and single quotes are doubled.
            DataTable datasoftware = db.GetDataTable("SELECT * FROM [pe_Software] JOIN [pe_Package] ON [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId] JOIN [pe_Release] ON [pe_Release].[PackageId]=[pe_Package].[PackageId] JOIN [pe_DeployXML] ON [pe_DeployXML].[ReleaseId]=[pe_Release].[ReleaseId] WHERE [client_id]='" + (lsClientId ?? "").Replace("'", "''") + "'", true);
            db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            db.Connected = false;
            return datasoftware;
        }

        /// <summary>
        /// Splits the JSON text on colons, because each key ends right before a colon and its array
        /// follows it. For {"g1":["d1","d2"],"g2":["d3"]} the segments are {"g1", ["d1","d2"],"g2"
        /// and ["d3"]}. These yield the rows (g1, d1,d2) and (g2, d3). A colon inside a key or
        /// value breaks this split, and a null input throws.
        /// </summary>
        public static DataTable profileGetDataTableFromJson(string jsonSaveData)
        {
            DataTable lo_datatable = new DataTable();
            lo_datatable.Columns.Add("softwaregroupid", typeof(string));
            lo_datatable.Columns.Add("deployids", typeof(string));

            string prevsoftwaregroup = "";
            string currsoftwaregroup = "";
            string tmpdeployids = "";

            foreach (string lineval in jsonSaveData.Split(Convert.ToChar(":")))
            {
                // A segment with '[' holds the previous key's id array, followed by the next key
                // after ']'.
                if (lineval.Contains("["))
                {
                    tmpdeployids = lineval.Substring(lineval.IndexOf("["));
                    try
                    {
                        // If ']' is missing, IndexOf returns -1 and Substring throws. The catch
                        // keeps everything from '[' onward.
                        tmpdeployids = tmpdeployids.Substring(0, tmpdeployids.IndexOf("]"));
                    }
                    catch
                    {
                        //nothing
                    }
                    try
                    {
                        // The text from ']' onward, such as ],"g2", becomes the key for the next
                        // row. Without ']' the current key keeps its earlier value.
                        currsoftwaregroup = lineval.Substring(lineval.IndexOf("]"));
                    }
                    catch
                    {
                        //nothing
                    }
                }
                else
                {
                    currsoftwaregroup = lineval;
                }

                // The row is written under the previous segment's key, because a key precedes the
                // colon that starts its array. tmpdeployids is never cleared, so after the first
                // array every later segment adds a row and reuses the last ids if it has none of
                // its own.
                if (tmpdeployids != "")
                {
                    // Removes JSON punctuation, commas and line breaks, so ],"g2" becomes g2.
                    prevsoftwaregroup = prevsoftwaregroup.Replace("[", "").Replace("]", "").Replace("{", "").Replace("}", "").Replace("\"", "");
                    prevsoftwaregroup = prevsoftwaregroup.Trim();
                    prevsoftwaregroup = prevsoftwaregroup.Replace(",", "");
                    prevsoftwaregroup = prevsoftwaregroup.Replace("\n", "");
                    prevsoftwaregroup = prevsoftwaregroup.Replace("\r", "");
                    prevsoftwaregroup = prevsoftwaregroup.Trim();

                    // Commas are kept and spaces removed, so ["d1", "d2" becomes d1,d2.
                    tmpdeployids = tmpdeployids.Replace("[", "").Replace("]", "").Replace("{", "").Replace("}", "").Replace("\"", "").Replace(" ", "");
                    tmpdeployids = tmpdeployids.Replace("\n", "");
                    tmpdeployids = tmpdeployids.Replace("\r", "");
                    tmpdeployids = tmpdeployids.Trim();

                    DataRow lorow = lo_datatable.NewRow();
                    lorow["softwaregroupid"] = prevsoftwaregroup;
                    lorow["deployids"] = tmpdeployids;
                    lo_datatable.Rows.Add(lorow);

                    writeToLogFile("deployid: " + tmpdeployids, ClueLogLevel.INFO);
                }

                // This segment's key waits until the next segment supplies its ids.
                prevsoftwaregroup = currsoftwaregroup;

            }

            return lo_datatable;
        }

    }
}
