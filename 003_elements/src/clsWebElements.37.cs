/*
 * Renders a scrollable HTML table of package and snapshot rows as one string. Each row gets a
 * selection checkbox, a type icon, a title, a date, an action drop-down, a target drop-down, a set
 * of icon buttons and one result cell per profile. Before any markup is written it loads
 * translation strings from a menu.xml file under lsMapPath and posts a getUserAlias JSON request
 * for the user, keeping the parsed reply as a dynamic object. Both of these steps fall back to
 * empty data when they fail. The header and the body rows emit their columns in the same order,
 * including the optional creation columns and the profile columns. Most decisions in a row come
 * from its own columns, with further lookups in the profile, template, computer, schedule, ticket
 * and ticket-status tables.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.XPath;
using Ionic.Zip;
using Ionic.Zlib;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using OffregLib;

using System.Xml.Schema;
using System.Windows.Forms;


namespace elements
{
    public partial class clsWebElements
    {

        // Robot Task Get HTML Items
        public static string robottaskGetHTMLItems(
                        DataTable loDataTable,
                        DataTable loProfileTable,
                        DataTable loTemplateTable,
                        DataTable loComputerTable,
                        DataTable loScheduleTable,
                        DataTable loTicketTable,
                        DataTable loTicketStatusTable,
                        string lsSelectedItems,
                        string lsFilterProfile,
                        string lsFilterShares,
                        string lsTicketType,
                        bool lbShowCreation,
                        string lsClientId,
                        string lsUserId,
                        string lsLanguage,
                        bool lbRunDeploymentTest,
                        string lsMapPath)
        {
            // Starts as an empty table so every later TranslateItem call still receives a table
            // when menu.xml is absent or cannot be read. The same instance is passed by ref to
            // every translation call in the method.
            DataTable lodttranslation = new DataTable();
            // The path is lsMapPath followed directly by \content\menu.xml, so lsMapPath is joined
            // by plain string concatenation with no separator handling.
            if(File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                // Any read or parse error is swallowed, and the translation table stays empty.
                try
                {
                    // ReadXml infers a set of tables from the XML structure. Only the second
                    // inferred table is used as the translation table.
                    DataSet lodslanguage = new DataSet();
                    lodslanguage.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // If the file yields fewer than two tables, Tables[1] throws. The catch then
                    // leaves the empty table from above in place.
                    lodttranslation = lodslanguage.Tables[1].Copy();
                }
                catch
                {

                }
            }


            // Logs entry into the renderer at info level.
            writeToLogFile("robottaskGetHTMLItems", WelraNex.ClueLogLevel._2_INFO);

          
            // Starts as an empty anonymous object. Later reads of lojson.data.list on this object
            // throw a binder exception, and the try blocks around those reads catch it. As a
            // result, a failed alias request leads to the fixed list of download options.
            dynamic lojson = new { };
            
            // The request, the response read and the parse all share one outer try with an empty
            // catch. A network error or an HTTP error status therefore leaves lojson as the empty
            // object, and rendering continues.
            try
            {
                // Sends a synchronous POST to a fixed endpoint. The page is not rendered until the
                // reply arrives or the request fails.
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create("https://www.fentatia.ch/shared/interface/jsonbusiness.aspx");
                httpWebRequest.ContentType = "text/json";
                httpWebRequest.Method = "POST";
                string lsJson = "";
                // The body has the shape {"cmd":"getUserAlias","data":{"userid":...}}, built by
                // concatenation. For example, a user id of u1 gives { "cmd": "getUserAlias",
                // "data": { "userid": "u1" } }.
                lsJson = "{ \"cmd\": \"getUserAlias\", \"data\": { \"userid\": \"" + lsUserId + "\" } }";
                writeToLogFile("jsonRequest:" + lsJson, WelraNex.ClueLogLevel._2_INFO);
                // Disposing the writer closes the request stream. This closing has to happen
                // before GetResponse is called below, so the body is complete when the request is
                // sent.
                using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(lsJson);
                }


                string strResult = "";
                // GetResponse throws a WebException for error status codes. That exception lands
                // in the outer empty catch.
                var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    strResult = streamReader.ReadToEnd().ToString();
                }

                // The raw response text is written to the log before parsing, so the alias reply
                // can be inspected there.
                writeToLogFile(strResult, WelraNex.ClueLogLevel._2_INFO);

                var jsonSettings = new JsonSerializerSettings();
                jsonSettings.Formatting = Newtonsoft.Json.Formatting.Indented;
                try
                {
                    // Without a target type, Newtonsoft returns a JToken tree. Members such as
                    // data.list are therefore resolved dynamically where the drop-downs are built.
                    lojson = JsonConvert.DeserializeObject(strResult, jsonSettings);
                }
                catch(Exception ex)
                {
                    // A parse failure is only logged. lojson keeps its empty default, and the
                    // fixed download list is used later.
                    writeToLogFile("getJsonObj error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
                }

                
            }
            catch { }

            // create table tasks
            StringBuilder taskHTMLBuilder = new StringBuilder();

            // The whole table sits in a 500px-high container that scrolls vertically.
            taskHTMLBuilder.AppendLine("<div style='height: 500px; overflow-y: scroll;'>");
            taskHTMLBuilder.AppendLine("<table class=\"tableBodyScroll\">");

            taskHTMLBuilder.AppendLine("<thead>");
            // A profile filter of exactly "(multiple)" gives the header row a height of 160px. Any
            // other filter value gives it 36px.
            if (lsFilterProfile == "(multiple)")
            {
                taskHTMLBuilder.AppendLine("<tr style='background-color: #eeeeee; height: 160px;'>");
            }
            else
            {
                taskHTMLBuilder.AppendLine("<tr style='background-color: #eeeeee; height: 36px;'>");
            }
            // The header checkbox calls the client function allcheckclickitem with itself as the
            // argument. The body checkboxes share the class checkboxitem.
            taskHTMLBuilder.AppendLine("<td style='width: 36px;'><input type='checkbox' onclick='allcheckclickitem(this)' style='margin: 4px; width: 22px; height: 22px;' ></td>");
            taskHTMLBuilder.AppendLine("<td style='width: 36px;'></td>");
            // Header titles come from TranslateItem using a key, a section name and lsLanguage.
            // The title, date, task and device columns get 40%, 10%, 20% and 20% of the width.
            taskHTMLBuilder.AppendLine("<td style='width: 40%'>" + clsString.TranslateItem("lblTitleProduct", "global", lsLanguage, ref lodttranslation) + "</td>");
            taskHTMLBuilder.AppendLine("<td style='width: 10%' class='mobilehide'>" + clsString.TranslateItem("date", "global", lsLanguage, ref lodttranslation) + "</td>");
            taskHTMLBuilder.AppendLine("<td style='width: 20%'>" + clsString.TranslateItem("lblTitleTask", "staging", lsLanguage, ref lodttranslation) + "</td>");
            taskHTMLBuilder.AppendLine("<td style='width: 20%'>" + clsString.TranslateItem("deviceassets", "deliveries.assets.devices", lsLanguage, ref lodttranslation) + "</td>");
            // These three header cells match the three creation cells each body row writes under
            // the same lbShowCreation flag. Both places must change together or the columns shift.
            if (lbShowCreation == true)
            {
                taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px; padding: 4px;' title='1' /></td>");
                taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px; padding: 4px;' title='2' /></td>");
                taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px; padding: 4px;' title='3' /></td>");
            }
            // These six fixed icon columns line up with the six cells every body row writes after
            // the optional creation cells: schedule, ticket, info, edit, dependency and release
            // status.
            taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px; padding: 4px;' title='4' /></td>");
            taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px; padding: 4px;' title='5' /></td>");
            taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px; padding: 4px;' title='6' /></td>");
            taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px; padding: 4px;' title='7' /></td>");
            taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px; padding: 4px;' title='8' /></td>");
            taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px; padding: 4px;' title='9' /></td>");


            // Adds one header column per profile, in loProfileTable row order. The body loop walks
            // the same table in the same order, so each result cell lands under its profile name.
            foreach (DataRow odrProfileTest in loProfileTable.Rows)
            {
                // The profile title is HTML-encoded for both the tooltip and the visible text. The
                // text is rotated 90 degrees so a long name fits in a 36px column.
                taskHTMLBuilder.AppendLine("<td style=\"width: 36px; max-width: 36px; background-color: #fff; border-right: #aaa solid 1px; border-bottom: #aaa solid 1px;\"><div style=\"transform: rotate(90deg); transform-origin: left 20 top 0; margin-top: -70px; white-space: nowrap;\" title=\"" + HttpUtility.HtmlEncode(odrProfileTest["profiletitle"].ToString()) + "\">" + HttpUtility.HtmlEncode(odrProfileTest["profiletitle"].ToString()) + "</div></td>");
            }

            taskHTMLBuilder.AppendLine("</tr>");
            taskHTMLBuilder.AppendLine("</thead>");

            taskHTMLBuilder.AppendLine("<tbody>");
            // The colour starts grey and is flipped before each row is written. The first row is
            // therefore white, the second grey, and so on.
            string lsBackgroundColor = "#eeeeee";
            int liPosition = 0;

            // Logs how many rows will be rendered.
            writeToLogFile("lodatatable " + loDataTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                // Each row has its own try block. An exception anywhere in a row is logged below,
                // and the loop moves on to the next row.
                try
                {
                    liPosition += 1;

                        if (lsBackgroundColor == "#eeeeee")
                        {
                            lsBackgroundColor = "#ffffff";
                        }
                        else
                        {
                            lsBackgroundColor = "#eeeeee";
                        }

                    // Body rows have a fixed height of 36px, using the alternating colour chosen
                    // just above.
                    taskHTMLBuilder.AppendLine("<tr style=\"background-color: " + lsBackgroundColor + "; height: 36px; max-height: 36px;\">");


                    taskHTMLBuilder.AppendLine("<td style=\"width: 36px;\">");
                    taskHTMLBuilder.AppendLine("<div style=\"min-width: 36px; width: 36px; overflow: hidden; float: left; padding-top: 4px;\">");
                    // A row counts as selected when lsSelectedItems contains its incoming_id
                    // wrapped in braces. For example, "{7}{42}" checks rows 7 and 42, and the
                    // braces stop id 4 from matching inside 42.
                    if (lsSelectedItems.Contains("{" + loDataRow["incoming_id"].ToString() + "}") == true)
                    {
                        writeToLogFile("is checked...", WelraNex.ClueLogLevel._2_INFO);
                        // The checked checkbox carries value and name from incoming_id.
                        taskHTMLBuilder.AppendLine("<input type=\"checkbox\" value=\"" + loDataRow["incoming_id"].ToString() + "\" class=\"checkboxitem\" checked=\"checked\" name=\"checkboxitem" + loDataRow["incoming_id"].ToString() + "\"  style='margin: 4px; width: 22px; height: 22px;' />");
                    }
                    else
                    {
                        // The unchecked checkbox additionally sets its id attribute from the
                        // DeployId column.
                        taskHTMLBuilder.AppendLine("<input type=\"checkbox\" value=\"" + loDataRow["incoming_id"].ToString() + "\" class=\"checkboxitem\" name=\"checkboxitem" + loDataRow["incoming_id"].ToString() + "\" id=\"" + loDataRow["DeployId"].ToString() + "\"  style='margin: 4px; width: 22px; height: 22px;' />");
                    }
                    taskHTMLBuilder.AppendLine("</div>");
                    taskHTMLBuilder.AppendLine("</td>");

                    taskHTMLBuilder.AppendLine("<td style='width: 36px;'>");
                    // Non-snapshot rows take their icon path from shelper_image, with every "~"
                    // replaced by "/fragments2". For example, "~/Content/a.svg" becomes
                    // "/fragments2/Content/a.svg". Snapshot rows use a fixed package icon instead.
                    if(loDataRow["type"].ToString() != "snapshot")
                    {
                        taskHTMLBuilder.AppendLine("<img src='" + loDataRow["shelper_image"].ToString().Replace("~", "/fragments2") + "' style='width: 22px; height: 22px; padding: 4px;' />");
                    }
                    else
                    {
                        taskHTMLBuilder.AppendLine("<img src='/fragments2/Content/images/packagetypef20b2729-dd60-43c5-bf37-3e91e50c89c8.svg' style='width: 22px; height: 22px; padding: 4px;' />");
                    }
                    taskHTMLBuilder.AppendLine("</td>");
                    string lsscheduled = "";
                    try
                    {
                        lsscheduled = loDataRow["scheduledtarget"].ToString();
                    }
                    catch { }
                    // The folder column is shown as the product title. It is HTML-encoded and
                    // clipped to a 36px box, with the full text kept as the tooltip.
                    taskHTMLBuilder.AppendLine("<td style='width: 40%;'><div style=\"line-height: 16px; max-height: 36px; height: 36px; overflow: hidden;\" title=\"" + HttpUtility.HtmlEncode(loDataRow["folder"].ToString()) + "\">" + HttpUtility.HtmlEncode(loDataRow["folder"].ToString()) + "</div></td>");

                    string lsDate = "";
                    string lsLongDate = "";
                    try
                    {
                        // Convert.ToDateTime parses the text using the current culture. If parsing
                        // fails or the column is missing, lsDate stays empty.
                        DateTime ldtTime = Convert.ToDateTime(loDataRow["dhelper_date"].ToString());
                        lsDate = ldtTime.ToString("dd.MM.yyyy");
                    }
                    catch { }
                    try
                    {
                        // Parses the same value a second time for the long form, which includes
                        // hours, minutes and seconds. A failure leaves only lsLongDate empty.
                        DateTime ldtTime = Convert.ToDateTime(loDataRow["dhelper_date"].ToString());
                        lsLongDate = ldtTime.ToString("dd.MM.yyyy HH:mm:ss");
                    }
                    catch { }
                    // Only the day is visible in the cell. The full timestamp appears as the
                    // tooltip.
                    taskHTMLBuilder.AppendLine("<td style='width: 10%' class='mobilehide'><div title='" + lsLongDate + "'>" + lsDate + "</div></td>");

                    taskHTMLBuilder.AppendLine("<td style='width: 20%'>");

                    // With the "ticket" share filter, the action and target drop-downs are shown
                    // only for rows whose categorytype is "sat". With any other filter they are
                    // always shown.
                    bool lbshowtest = true;
                    if(lsFilterShares == "ticket")
                    {
                        lbshowtest = false;
                        if(loDataRow["categorytype"].ToString() == "sat")
                        {
                            lbshowtest = true;
                        }
                    }

                    if (lbshowtest == true)
                    {
                        // The onchange handler passes taskitempreaction_onchange a JSON text. Each
                        // \\\" in the C# literal becomes \" inside the JavaScript string, which is
                        // a plain quote at runtime. The action value is spliced in on the client
                        // by closing the string, adding this.value and reopening it. The ids are
                        // taken from testid, snapshotid, deployid and finaldeployid.
                        taskHTMLBuilder.AppendLine("<select class='choseninit' style='width: 98%;' name='selaction" + loDataRow["incoming_id"].ToString() + "' onchange='taskitempreaction_onchange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\",\\\"action\\\":\\\"\" + this.value + \"\\\",\\\"testid\\\":\\\"" + loDataRow["testid"].ToString() + "\\\",\\\"snapshotid\\\":\\\"" + loDataRow["snapshotid"].ToString() + "\\\",\\\"deployid\\\":\\\"" + loDataRow["deployid"].ToString() + "\\\",\\\"finaldeployid\\\":\\\"" + loDataRow["finaldeployid"].ToString() + "\\\"}\")' data-placeholder='" + clsString.TranslateItem("drpAction", "deliveries.patching", lsLanguage, ref lodttranslation) + "' >");
                        // An empty first option means no action is preselected when the page
                        // loads.
                        taskHTMLBuilder.AppendLine("<option value=''></option>");
                        // Snapshot rows get package-building and download actions. The else branch
                        // gives other rows creation, test-template, clean and download actions.
                        if (loDataRow["type"].ToString() == "snapshot")
                        {
                            // For a snapshot with no finaldeployid, the filesize column decides
                            // the offer. If filesize is empty, Create Package is offered; if it is
                            // set, Add package to library is offered instead. Once finaldeployid
                            // is set, neither option appears.
                            if(loDataRow["finaldeployid"].ToString() == "" && loDataRow["filesize"].ToString() == "")
                            {
                                taskHTMLBuilder.AppendLine("<option value='createpackage' img='/fragments2/content/images/packagetypef20b2729-dd60-43c5-bf37-3e91e50c89c8.svg'>Create Package</option>");
                            }
                            if(loDataRow["finaldeployid"].ToString() == "" && loDataRow["filesize"].ToString() != "")
                            {
                                taskHTMLBuilder.AppendLine("<option value='addtolibrary' img='/fragments2/content/images/library.svg'>Add package to library</option>");
                            }
                            if(lbShowCreation == true)
                            {
                                // The MSIX option for snapshots appears only when creation is
                                // enabled, no msixsize is recorded yet and a final deploy id
                                // exists.
                                if(loDataRow["msixsize"].ToString() == "" && loDataRow["finaldeployid"].ToString() != "")
                                {
                                    taskHTMLBuilder.AppendLine("<option value='createsignedmsix' img='/fragments2/content/images/transparent.png'>Create unsigned MSIX</option>");
                                }
                            }

                            // Clean package is offered for every snapshot row, whatever its state.
                            taskHTMLBuilder.AppendLine("<option value='cleanrobotpackage' img='/fragments2/content/images/trash.svg'>Clean package</option>");

                            taskHTMLBuilder.AppendLine("<option value='' img=''>--------------------</option>");
                            // liCount records whether the alias reply produced any entries. Any
                            // failure reading it leaves the value at 0.
                            int liCount = 0;
                            try
                            {
                                liCount = lojson.data.list.Count;
                            }
                            catch { }

                            try
                            {
                                // Each alias in data.list becomes an option whose value is
                                // "download" followed by its aliasid, labelled with its title. For
                                // example, aliasid 5 with title X gives value download5 and the
                                // label "Download as X". Any exception ends the loop and is
                                // swallowed.
                                for(int lint = 0; lint <= lojson.data.list.Count; lint++)
                                {
                                    taskHTMLBuilder.AppendLine("<option value='download" + lojson.data.list[lint].aliasid.ToString()
                                        + "' img='/fragments2/content/images/transparent.png'>Download as " + lojson.data.list[lint].title.ToString() + "</option>");
                                }
                            }
                            catch { }


                            // The fixed list of download formats is written only when no aliases
                            // were counted. When aliases exist, they replace this list rather than
                            // add to it.
                            if(liCount == 0)
                            {
                                taskHTMLBuilder.AppendLine("<option value='downloaddeliveries' img='/fragments2/content/images/transparent.png'>Download as Deliveries</option>");
                                taskHTMLBuilder.AppendLine("<option value='downloadsccm' img='/fragments2/content/images/transparent.png'>Download as SCCM</option>");
                                taskHTMLBuilder.AppendLine("<option value='downloadsccmadvanced' img='/fragments2/content/images/transparent.png'>Download as SCCM Advanced</option>");
                                taskHTMLBuilder.AppendLine("<option value='downloadappdeploy' img='/fragments2/content/images/transparent.png'>Download as AppDeploy</option>");
                                taskHTMLBuilder.AppendLine("<option value='downloaddsm' img='/fragments2/content/images/transparent.png'>Download as DSM</option>");
                                taskHTMLBuilder.AppendLine("<option value='downloadcolumbus' img='/fragments2/content/images/transparent.png'>Download as Columbus</option>");
                                taskHTMLBuilder.AppendLine("<option value='downloadvbscript' img='/fragments2/content/images/transparent.png'>Download as VBScript</option>");
                                taskHTMLBuilder.AppendLine("<option value='downloadpowershell' img='/fragments2/content/images/transparent.png'>Download as Powershell</option>");
                                // The embedded MSI download is left out when shelper_image
                                // contains either of the two image identifiers. The check is
                                // case-insensitive because the path is lower-cased first.
                                if (!(loDataRow["shelper_image"].ToString().ToLower().Contains("packagetypef20b2729-dd60-43c5-bf37-3e91e50c89c8_16")
                                    || loDataRow["shelper_image"].ToString().ToLower().Contains("0aaab7bb-d78a-4946-80d3-e96976738168")))
                                {
                                    taskHTMLBuilder.AppendLine("<option value='downloadembeddedmsi' img='/fragments2/content/images/transparent.png'>Download as embedded MSI</option>");
                                }
                            }

                        }
                        else
                        {
                            //windows packages
                            if(!(loDataRow["shelper_image"].ToString().ToLower().Contains("packagetypef20b2729-dd60-43c5-bf37-3e91e50c89c8_16")
                                    || loDataRow["shelper_image"].ToString().ToLower().Contains("0aaab7bb-d78a-4946-80d3-e96976738168")))
                            {
                                if(lbShowCreation == true)
                                {
                                    // A native package can be created only outside the "library"
                                    // and "ticket" share filters.
                                    if(lsFilterShares != "library" && lsFilterShares != "ticket")
                                    {
                                        taskHTMLBuilder.AppendLine("<option value='createnative' img='/fragments2/content/images/packagetype551c4c56-805a-47df-9d8f-50f7dfbcd513.svg'>Create Native package</option>");
                                    }
                                    // The MSI snapshot option is hidden when the image path
                                    // contains the listed identifier with the _16 suffix.
                                    if(!loDataRow["shelper_image"].ToString().ToLower().Contains("packagetype97054a19-a3b6-4213-9a30-ad50d7270344_16"))
                                    {
                                        taskHTMLBuilder.AppendLine("<option value='createmsi' img='/fragments2/content/images/file_dff.svg'>Create MSI snapshot</option>");
                                    }
                                    taskHTMLBuilder.AppendLine("<option value='createvirtual' img='/fragments2/content/images/packagetypef20b2729-dd60-43c5-bf37-3e91e50c89c8.svg'>Create APP-V package</option>");
                                }
                            }

                            // This test uses the identifier without the "packagetype" prefix and
                            // "_16" suffix. It therefore matches more image paths than the
                            // exclusion test above, including ones that test excluded.
                            if(loDataRow["shelper_image"].ToString().ToLower().Contains("f20b2729-dd60-43c5-bf37-3e91e50c89c8"))
                            {
                                if(lbShowCreation == true)
                                {
                                    // With no msixsize the option reads "Create unsigned MSIX".
                                    // Otherwise the stored msixsize text itself becomes the label,
                                    // while the value stays createsignedmsix.
                                    if(loDataRow["msixsize"].ToString() == "")
                                    {
                                        taskHTMLBuilder.AppendLine("<option value='createsignedmsix' img='/fragments2/content/images/packagetype0aaab7bb-d78a-4946-80d3-e96976738168_256.png'>Create unsigned MSIX</option>");
                                    }
                                    else
                                    {
                                        taskHTMLBuilder.AppendLine("<option value='createsignedmsix' img='/fragments2/content/images/packagetype0aaab7bb-d78a-4946-80d3-e96976738168_256.png'>" + loDataRow["msixsize"].ToString() + "</option>");
                                    }
                                }
                            }





                            taskHTMLBuilder.AppendLine("<option value='/fragments2/content/images/transparent.png' img=''>--------------------</option>");


                            // Each row of loTemplateTable becomes a test option. Its value is
                            // testvalue, its icon is sImage under the images folder, and its text
                            // is testname.
                            foreach (DataRow odrtestrobottasks in loTemplateTable.Rows)
                            {
                                bool lbadd = true;
                                // Tests whose name contains "deployment" (case-insensitive) are
                                // dropped when either the client id equals the listed fixed id or
                                // lbRunDeploymentTest is false. For example, for another client
                                // with the flag true, a test named "Deployment check" is kept.
                                if (lsClientId == "7f39c047-7dd3-4c91-a109-70930c90f25e" || lbRunDeploymentTest == false)
                                {
                                    if (odrtestrobottasks["testname"].ToString().ToLower().Contains("deployment"))
                                    {
                                        lbadd = false;
                                    }
                                }

                                if (lbadd == true)
                                {
                                    taskHTMLBuilder.AppendLine("<option value='" + odrtestrobottasks["testvalue"].ToString()
                                    + "' img='/fragments2/content/images/" + odrtestrobottasks["sImage"].ToString()
                                    + "'>" + odrtestrobottasks["testname"].ToString() + "</option>");
                                }
                            }
                            taskHTMLBuilder.AppendLine("<option value='' img=''>--------------------</option>");
                            // Clean Job sits between two separators, between the test templates
                            // and the download options.
                            taskHTMLBuilder.AppendLine("<option value='clean' img='/fragments2/content/images/clean_16.png'>Clean Job</option>");
                            taskHTMLBuilder.AppendLine("<option value='' img=''>--------------------</option>");
                            int liCount = 0;
                            try
                            {
                                // Counts the alias entries again for this row. Without a parsed
                                // alias list, the access throws and the count stays 0.
                                liCount = lojson.data.list.Count;
                            }
                            catch { }

                            try
                            {
                                // Writes the per-user alias download options for non-snapshot rows
                                // the same way as for snapshots. Any exception stops the loop
                                // silently.
                                for (int lint = 0; lint <= lojson.data.list.Count; lint++)
                                {
                                    taskHTMLBuilder.AppendLine("<option value='download" + lojson.data.list[lint].aliasid.ToString()
                                        + "' img='/fragments2/content/images/transparent.png'>Download as " + lojson.data.list[lint].title.ToString() + "</option>");
                                }
                            }
                            catch { }

                            // The fixed download formats appear only when no alias entries were
                            // counted.
                            if (liCount == 0)
                            {
                                taskHTMLBuilder.AppendLine("<option value='downloaddeliveries' img='/fragments2/content/images/transparent.png'>Download as Deliveries</option>");
                                taskHTMLBuilder.AppendLine("<option value='downloadsccm' img='/fragments2/content/images/transparent.png'>Download as SCCM</option>");
                                taskHTMLBuilder.AppendLine("<option value='downloadsccmadvanced' img='/fragments2/content/images/transparent.png'>Download as SCCM Advanced</option>");
                                taskHTMLBuilder.AppendLine("<option value='downloadappdeploy' img='/fragments2/content/images/transparent.png'>Download as AppDeploy</option>");
                                taskHTMLBuilder.AppendLine("<option value='downloaddsm' img='/fragments2/content/images/transparent.png'>Download as DSM</option>");
                                taskHTMLBuilder.AppendLine("<option value='downloadcolumbus' img='/fragments2/content/images/transparent.png'>Download as Columbus</option>");
                                taskHTMLBuilder.AppendLine("<option value='downloadvbscript' img='/fragments2/content/images/transparent.png'>Download as VBScript</option>");
                                taskHTMLBuilder.AppendLine("<option value='downloadpowershell' img='/fragments2/content/images/transparent.png'>Download as Powershell</option>");
                                // The embedded MSI download is excluded for rows whose image
                                // contains either identifier, matching the rule used for
                                // snapshots.
                                if (!(loDataRow["shelper_image"].ToString().ToLower().Contains("packagetypef20b2729-dd60-43c5-bf37-3e91e50c89c8_16")
                                    || loDataRow["shelper_image"].ToString().ToLower().Contains("0aaab7bb-d78a-4946-80d3-e96976738168")))
                                {
                                    taskHTMLBuilder.AppendLine("<option value='downloadembeddedmsi' img='/fragments2/content/images/transparent.png'>Download as embedded MSI</option>");
                                }
                            }
                        }


                        // Closes the action drop-down. It is written only when lbshowtest is true,
                        // so the cell is empty otherwise.
                        taskHTMLBuilder.AppendLine("</select>");
                    }


                    taskHTMLBuilder.AppendLine("</td>");

                    taskHTMLBuilder.AppendLine("<td style='width: 20%'>");
                    // The target drop-down exists only for non-snapshot rows that also pass the
                    // lbshowtest rule. All other rows get an empty cell.
                    if (loDataRow["type"].ToString() != "snapshot")
                    {
                        if (lbshowtest == true)
                        {
                            // The onchange handler sends taskitemaction_onchange the incoming,
                            // deploy and ticket ids of the row. computerid and templateid are sent
                            // empty, and target is taken from this.value on the client.
                            taskHTMLBuilder.AppendLine("<select style='width: 98%;' class='choseninit' name='seltarget" + loDataRow["incoming_id"].ToString() + "' onchange='taskitemaction_onchange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\",\\\"target\\\":\\\"\" + this.value + \"\\\",\\\"templateid\\\":\\\"\\\",\\\"incomingid\\\":\\\"" + loDataRow["incoming_id"].ToString() + "\\\",\\\"deployid\\\":\\\"" + loDataRow["deployid"].ToString() + "\\\",\\\"ticketid\\\":\\\"" + loDataRow["ticketid"].ToString() + "\\\"}\")'  name='seltarget" + loDataRow["incoming_id"].ToString() + "'  data-placeholder='" + clsString.TranslateItem("searchdevice", "deliveries.packageshop", lsLanguage, ref lodttranslation) + "'>");
                            taskHTMLBuilder.AppendLine("<option></option>");
                            // For a single-profile filter, only that profile is offered as a
                            // target. For "(multiple)" or an empty filter, every profile is
                            // offered. Profile option values carry the prefix "profile_", while
                            // computer options use their bare Id.
                            if (lsFilterProfile != "(multiple)" && lsFilterProfile != "")
                            {
                                try
                                {
                                    // The filter expression embeds lsFilterProfile in quotes. If
                                    // the expression is invalid, Select throws and the catch
                                    // leaves no profile options.
                                    DataRow[] lodrProfile = loProfileTable.Select("profile_id='" + lsFilterProfile + "'");
                                    foreach (DataRow odrProfile in lodrProfile)
                                    {
                                        taskHTMLBuilder.AppendLine("<option value='profile_" + odrProfile["profile_id"].ToString() + "' img='/fragments2/Content/images/robot_16.png'>" + HttpUtility.HtmlEncode(odrProfile["profiletitle"].ToString()) + "</option>");
                                    }
                                }
                                catch { }
                            }
                            else
                            {

                                try
                                {
                                    foreach (DataRow odrProfile in loProfileTable.Rows)
                                    {
                                        // Profile titles are HTML-encoded before being written as
                                        // option text.
                                        taskHTMLBuilder.AppendLine("<option value='profile_" + odrProfile["profile_id"].ToString() + "' img='/fragments2/Content/images/robot_16.png'>" + HttpUtility.HtmlEncode(odrProfile["profiletitle"].ToString()) + "</option>");
                                    }
                                }
                                catch { }
                            }

                            try
                            {
                                // An empty filter selects all computers. They are sorted by
                                // profiletitle and then by name, and each is labelled as name
                                // (profile title).
                                DataRow[] lodrComputer = loComputerTable.Select("", "profiletitle asc, name asc");
                                foreach (DataRow odrComputer in lodrComputer)
                                {
                                    taskHTMLBuilder.AppendLine("<option value='" + odrComputer["Id"].ToString() + "' img='/fragments2/Content/images/host_d.svg'>" + HttpUtility.HtmlEncode(odrComputer["name"].ToString()) + " (" + HttpUtility.HtmlEncode(odrComputer["profiletitle"].ToString()) + ")</option>");
                                }
                            }
                            catch { }
                            taskHTMLBuilder.AppendLine("</select>");
                        }
                    }
                    taskHTMLBuilder.AppendLine("</td>");

                    // In the "ticket" share filter, the three creation cells are written
                    // differently from the other filters. In both cases they appear only when
                    // lbShowCreation is set, matching the header.
                    if (lsFilterShares == "ticket")
                    {
                        if (lbShowCreation == true)
                        {
                            taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px; padding: 4px;' />");
                            taskHTMLBuilder.AppendLine("</td>");

                            taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'>");
                            // If ticketscheduledtime is empty, a blank icon is shown. Otherwise a
                            // scheduled icon shows a tooltip made of ticketcomputerid and
                            // ticketscheduleddate, separated by ": ".
                            if (loDataRow["ticketscheduledtime"].ToString() == "")
                            {
                                taskHTMLBuilder.AppendLine("<img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px; padding: 4px;' />");
                            }
                            else
                            {
                                taskHTMLBuilder.AppendLine("<img src='/fragments2/content/images/scheduled.svg' title='" + loDataRow["ticketcomputerid"].ToString() + ": " + loDataRow["ticketscheduleddate"].ToString() + "' style='width: 22px; height: 22px; padding: 4px;' />");
                            }
                            taskHTMLBuilder.AppendLine("</td>");

                            taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'>");
                            // Looks up the row's ticketstatus in loTicketStatusTable. If no
                            // orderstatus_id matches, indexing [0] throws. The row's catch then
                            // logs the error, and the rest of that row is not written.
                            string lsStatusname = loTicketStatusTable.Select("orderstatus_id='" + loDataRow["ticketstatus"].ToString() + "'")[0]["sName"].ToString();

                            int liStatus = 0;
                            try
                            {
                                liStatus = Convert.ToInt32(loDataRow["ticketstatus"].ToString());
                            }
                            catch { }                   
                            // The third creation cell in ticket mode always holds a blank icon.
                            taskHTMLBuilder.AppendLine("<img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px; padding: 4px;' />");
                            taskHTMLBuilder.AppendLine("</td>");
                        }
                    }
                    else
                    {
                        // Outside ticket mode, the first creation cell always shows the native
                        // package icon.
                        if (lbShowCreation == true)
                        {
                            taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'>");

                            taskHTMLBuilder.AppendLine("<img src='/fragments2/content/images/packagetype551c4c56-805a-47df-9d8f-50f7dfbcd513.svg' style='width: 22px; height: 22px; padding: 4px;' />");
                            taskHTMLBuilder.AppendLine("</td>");

                            taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'>");
                            // The second cell shows the package icon for snapshots. For other rows
                            // it shows the icon when finaldeployid or appvdeployid is set, or when
                            // the image path contains the identifier. Otherwise the cell is blank.
                            if(loDataRow["type"].ToString() == "snapshot")
                            {
                                taskHTMLBuilder.AppendLine("<img src='/fragments2/content/images/packagetypef20b2729-dd60-43c5-bf37-3e91e50c89c8.svg' style='width: 22px; height: 22px; padding: 4px;' />");
                            }
                            else if(loDataRow["finaldeployid"].ToString() != ""
                                || loDataRow["shelper_image"].ToString().ToLower().Contains("f20b2729-dd60-43c5-bf37-3e91e50c89c8")
                                || loDataRow["appvdeployid"].ToString() != "")
                            {
                                taskHTMLBuilder.AppendLine("<img src='/fragments2/content/images/packagetypef20b2729-dd60-43c5-bf37-3e91e50c89c8.svg' style='width: 22px; height: 22px; padding: 4px;' />");
                            }
                            else
                            {
                                taskHTMLBuilder.AppendLine("<img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px; padding: 4px;' />");
                            }
                            taskHTMLBuilder.AppendLine("</td>");
                            taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'>");
                            // The third cell shows the MSIX icon whenever msixsize is non-empty.
                            if(loDataRow["msixsize"].ToString() != "")
                            {
                                taskHTMLBuilder.AppendLine("<img src='/fragments2/content/images/packagetype0aaab7bb-d78a-4946-80d3-e96976738168_256.png' style='width: 22px; height: 22px; padding: 4px;' />");
                            }
                            else
                            {
                                taskHTMLBuilder.AppendLine("<img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px; padding: 4px;' />");
                            }
                            taskHTMLBuilder.AppendLine("</td>");
                        }
                    }

                    taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'>");
                    // This schedule cell is written for every row in every mode. It uses the same
                    // ticketscheduledtime test as the ticket-mode creation cell above.
                    if (loDataRow["ticketscheduledtime"].ToString() == "")
                    {
                        taskHTMLBuilder.AppendLine("<img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px; padding: 4px;' />");
                    }
                    else
                    {
                        taskHTMLBuilder.AppendLine("<img src='/fragments2/content/images/scheduled.svg' title='" + loDataRow["ticketcomputerid"].ToString() + ": " + loDataRow["ticketscheduleddate"].ToString() + "' style='width: 22px; height: 22px; padding: 4px;' />");
                    }
                    taskHTMLBuilder.AppendLine("</td>");

                    taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'>");
                    // The ticket button appears only in the "ticket" share filter. It passes
                    // ticketchooseclick the row's deployid and lsTicketType. Other filters get a
                    // blank placeholder.
                    if (lsFilterShares == "ticket")
                    {
                        taskHTMLBuilder.AppendLine("<div onclick='ticketchooseclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"deployid\\\":\\\"" + loDataRow["deployid"].ToString() + "\\\",\\\"tickettype\\\":\\\"" + lsTicketType + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/Content/images/tickets.svg' style='width: 22px; height: 22px;'></div>");

                    }
                    else
                    {
                        taskHTMLBuilder.AppendLine("<div><img src='/fragments2/Content/images/transparent.png' style='width: 22px; height: 22px; padding: 4px;'></div>");
                    }


                    taskHTMLBuilder.AppendLine("</td>");

                    taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'>");
                    // For snapshots, the info dialog uses finaldeployid, and the cell stays empty
                    // until one exists. Other rows use their own deployid.
                    if (loDataRow["type"].ToString() == "snapshot")
                    {
                        if (loDataRow["finaldeployid"].ToString() != "")
                        {
                            taskHTMLBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"deployid\\\":\\\"" + loDataRow["finaldeployid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"soeInfoDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                        }
                    }
                    else
                    {
                        taskHTMLBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"deployid\\\":\\\"" + loDataRow["deployid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"soeInfoDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                    }
                    taskHTMLBuilder.AppendLine("</td>");

                    taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'>");
                    // The edit button follows the same rule: finaldeployid for snapshots, or
                    // deployid plus releaseid for other rows. Both send finalsoftwareid as
                    // softwareid.
                    if(loDataRow["type"].ToString() == "snapshot")
                    {
                        if (loDataRow["finaldeployid"].ToString() != "")
                        {
                            taskHTMLBuilder.AppendLine("<div onclick='propertybuttonclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"deployid\\\":\\\"" + loDataRow["finaldeployid"].ToString() + "\\\",\\\"softwareid\\\":\\\"" + loDataRow["finalsoftwareid"].ToString() + "\\\",\\\"action\\\":\\\"edit\\\",\\\"packagetype\\\":\\\"software\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/Content/images/edit.svg' style='width: 22px; height: 22px;'></div>");
                        }
                    }
                    else
                    {
                        taskHTMLBuilder.AppendLine("<div onclick='propertybuttonclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"deployid\\\":\\\"" + loDataRow["deployid"].ToString() + "\\\",\\\"releaseid\\\":\\\"" + loDataRow["releaseid"].ToString() + "\\\",\\\"softwareid\\\":\\\"" + loDataRow["finalsoftwareid"].ToString() + "\\\",\\\"action\\\":\\\"edit\\\",\\\"packagetype\\\":\\\"software\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/Content/images/edit.svg' style='width: 22px; height: 22px;'></div>");
                    }
                    
                    taskHTMLBuilder.AppendLine("</td>");
                    taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'>");
                    // The dependency dialog button is written only for non-snapshot rows. Its
                    // tooltip reuses the "release" translation.
                    if (loDataRow["type"].ToString() != "snapshot")
                    {
                        taskHTMLBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"deployid\\\":\\\"" + loDataRow["deployid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"libraryDependencyDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/dependency_ghost.svg' title='" + clsString.TranslateItem("release", "library", lsLanguage, ref lodttranslation) + "' /></div>");
                    }
                    taskHTMLBuilder.AppendLine("</td>");
                    taskHTMLBuilder.AppendLine("<td style='width: 36px;' class='mobilehide'>");
                    // The release status dialog opens with deployid for normal rows. For snapshots
                    // it opens with finaldeployid, and only once that id is set.
                    if (loDataRow["type"].ToString() != "snapshot")
                    {
                        taskHTMLBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"deployid\\\":\\\"" + loDataRow["deployid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"libraryStatusDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/release_full_blue.svg' title='" + clsString.TranslateItem("release", "library", lsLanguage, ref lodttranslation) + "' /></div>");
                    }
                    else
                    {
                        if(loDataRow["finaldeployid"].ToString() != "")
                        {
                            taskHTMLBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"deployid\\\":\\\"" + loDataRow["finaldeployid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"libraryStatusDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/release_full_blue.svg' title='" + clsString.TranslateItem("release", "library", lsLanguage, ref lodttranslation) + "' /></div>");
                        }
                    }
                    taskHTMLBuilder.AppendLine("</td>");
                    // Writes one cell per profile, in the same order as the header columns, so
                    // each result sits under its profile name.
                    foreach (DataRow odrProfileTest in loProfileTable.Rows)
                    {

                        taskHTMLBuilder.AppendLine("<td style=\"width: 36px; border-right: #aaa solid 1px;\">");
                        
                        string lsCategory = "";
                        
                        // lsCategory is set only in the "ticket" share filter, and only for
                        // categorytype "uat" or "sat". Every other case falls through to the
                        // default branch below.
                        if(lsFilterShares == "ticket")
                        {
                            if(loDataRow["categorytype"].ToString() == "uat")
                            {
                                lsCategory = "uat";
                            }
                            if (loDataRow["categorytype"].ToString() == "sat")
                            {
                                lsCategory = "sat";
                            }
                        }

                        switch (lsCategory)
                        {
                            case "uat":
                                // Finds tickets for this profile, this deploy id and the category.
                                // Only the first match is used, and no match leaves the cell
                                // empty.
                                DataRow[] lodrticketcontinue = loTicketTable.Select("profileid='" + odrProfileTest["profile_id"].ToString() + "' and deployid='" + loDataRow["deployid"].ToString() + "' and categorytype='" + lsCategory + "'");
                                if(lodrticketcontinue.Length > 0)
                                {
                                    // All UAT cases link to the UAT page with the ticket id, and
                                    // the status becomes the tooltip. Status "10" or "20" shows a
                                    // blue warning icon, "120" an orange warning icon, and any
                                    // other status a success icon.
                                    switch (lodrticketcontinue[0]["status"].ToString())
                                    {
                                        case "10":
                                        case "20":
                                            taskHTMLBuilder.AppendLine("<a href='/fragments2/fragments/InstallRobot/UAT?ticket_id=" + lodrticketcontinue[0]["ticketid"].ToString() 
                                            + "' title='" + lodrticketcontinue[0]["status"].ToString() + "'><div class=\"divButton\"><img src='/fragments2/Content/images/report_blue_warning.svg' style='width: 22px; height: 22px;'></div>");
                                            break;
                                        case "120":
                                            taskHTMLBuilder.AppendLine("<a href='/fragments2/fragments/InstallRobot/UAT?ticket_id=" + lodrticketcontinue[0]["ticketid"].ToString() 
                                            + "' title='" + lodrticketcontinue[0]["status"].ToString() + "'><div class=\"divButton\"><img src='/fragments2/Content/images/report_orange_warning.svg' style='width: 22px; height: 22px;'></div>");
                                            break;
                                        default:
                                            taskHTMLBuilder.AppendLine("<a href='/fragments2/fragments/InstallRobot/UAT?ticket_id=" + lodrticketcontinue[0]["ticketid"].ToString()
                                            + "' title='" + lodrticketcontinue[0]["status"].ToString() + "'><div class=\"divButton\"><img src='/fragments2/Content/images/report_blue_success.svg' style='width: 22px; height: 22px;'></div>");
                                            break;
                                    }
                                    
                                }
                                break;
                            case "sat":
                                // SAT cells need a matching ticket for this profile and deploy id.
                                // Without one, the cell stays empty.
                                DataRow[] lodrticketcontinue2 = loTicketTable.Select("profileid='" + odrProfileTest["profile_id"].ToString() + "' and deployid='" + loDataRow["deployid"].ToString() + "' and categorytype='" + lsCategory + "'");
                                if (lodrticketcontinue2.Length > 0)
                                {
                                    // The report column name is formed per profile. For example,
                                    // profile id abc reads the column "profilerawabc". When that
                                    // column holds a value, it becomes the link target.
                                    if (loDataRow["profileraw" + odrProfileTest["profile_id"].ToString()].ToString() != "")
                                    {
                                        // The link target gets the suffix &x=1 for status "10" or
                                        // "20", &x=2 for "120", and &x=3 otherwise. The icon
                                        // changes to match the status.
                                        switch (lodrticketcontinue2[0]["status"].ToString())
                                        {
                                            case "10":
                                            case "20":
                                                taskHTMLBuilder.AppendLine("<a href='" + loDataRow["profileraw" + odrProfileTest["profile_id"].ToString()]?.ToString()
                                            + "&x=1'><div class=\"divButton\"><img src='/fragments2/Content/images/report_blue_warning.svg' style='width: 22px; height: 22px;'></div>");
                                                break;
                                            case "120":
                                                taskHTMLBuilder.AppendLine("<a href='" + loDataRow["profileraw" + odrProfileTest["profile_id"].ToString()]?.ToString()
                                            + "&x=2'><div class=\"divButton\"><img src='/fragments2/Content/images/report_orange_warning.svg' style='width: 22px; height: 22px;'></div>");
                                                break;
                                            default:
                                                taskHTMLBuilder.AppendLine("<a href='" + loDataRow["profileraw" + odrProfileTest["profile_id"].ToString()]?.ToString()
                                            + "&x=3'><div class=\"divButton\"><img src='/fragments2/Content/images/report_blue_success.svg' style='width: 22px; height: 22px;'></div>");
                                                break;
                                        }

                                    }
                                    else
                                    {

                                        bool lbtestcontinue = false;
                                        // Without a report, a row with a template whose
                                        // actualprofileid equals this profile shows a loading
                                        // spinner. A missing actualprofileid column is caught and
                                        // read as empty.
                                        if (loDataRow["template"].ToString() != "")
                                        {
                                            string lsactual = "";
                                            try
                                            {
                                                lsactual = loDataRow["actualprofileid"].ToString();
                                            }
                                            catch { }

                                            if (lsactual == odrProfileTest["profile_id"].ToString())
                                            {
                                                //execute
                                                taskHTMLBuilder.AppendLine("<div style=\"width: 36px; min-width: 36px;\"><img src='/fragments2/content/images/ajax-loader.gif' style='width: 22px; height: 22px; padding: 6px;' /></div>");
                                                lbtestcontinue = true;
                                            }

                                        }

                                        if (lbtestcontinue == false)
                                        {

                                            // If the spinner was not shown, any schedule row with
                                            // this deploy_id shows a scheduled icon.
                                            DataRow[] lodrschedule = loScheduleTable.Select("deploy_id='" + loDataRow["deployid"].ToString() + "'");
                                            if (lodrschedule.Length > 0)
                                            {
                                                taskHTMLBuilder.AppendLine("<div style=\"width: 36px; min-width: 36px;\"><img src='/fragments2/content/images/scheduled.svg' style='width: 22px; height: 22px; padding: 6px;' /></div>");
                                            }
                                            else
                                            {



                                                // With no schedule, a ticket button opens
                                                // ticketpropertyclick with the ticket's id. The
                                                // ticket icon changes with the status: "10" or "20"
                                                // plain, "120" orange, and any other status blue.
                                                switch (lodrticketcontinue2[0]["status"].ToString())
                                                {
                                                    case "10":
                                                    case "20":
                                                        taskHTMLBuilder.AppendLine("<div onclick='ticketpropertyclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + lodrticketcontinue2[0]["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/Content/images/tickets.svg' style='width: 22px; height: 22px;'></div>");
                                                        break;
                                                    case "120":
                                                        taskHTMLBuilder.AppendLine("<div onclick='ticketpropertyclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + lodrticketcontinue2[0]["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/Content/images/tickets_orange.svg' style='width: 22px; height: 22px;'></div>");
                                                        break;
                                                    default:
                                                        taskHTMLBuilder.AppendLine("<div onclick='ticketpropertyclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"ticketid\\\":\\\"" + lodrticketcontinue2[0]["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/Content/images/tickets_blue.svg' style='width: 22px; height: 22px;'></div>");
                                                        break;
                                                }



                                            }
                                        }

                                    }

                                }
                                break;
                            // Handles every row outside the ticket filter, plus ticket-mode rows
                            // whose category is neither uat nor sat.
                            default:
                                //all tests
                                if (loDataRow["profileraw" + odrProfileTest["profile_id"].ToString()].ToString() != "")
                                {
                                    // A stored report becomes a link. Its icon is picked by
                                    // profileverdictsat for the same profile: "10", "20" and any
                                    // unlisted value show the success icon, while "120" shows the
                                    // orange warning. The link suffix is &y=1, &y=2 or &y=3, and
                                    // the verdict text is the tooltip.
                                    switch (loDataRow["profileverdictsat" + odrProfileTest["profile_id"].ToString()].ToString())
                                    {
                                        case "10":
                                        case "20":
                                            taskHTMLBuilder.AppendLine("<a  href='" + loDataRow["profileraw" + odrProfileTest["profile_id"].ToString()]?.ToString()
                                            + "&y=1'><div class=\"divButton\"><img src='/fragments2/Content/images/report_blue_success.svg' style='width: 22px; height: 22px;' title='" + loDataRow["profileverdictsat" + odrProfileTest["profile_id"].ToString()].ToString() + "'></div>");
                                            break;
                                        case "120":
                                            taskHTMLBuilder.AppendLine("<a  href='" + loDataRow["profileraw" + odrProfileTest["profile_id"].ToString()]?.ToString()
                                            + "&y=2'><div class=\"divButton\"><img src='/fragments2/Content/images/report_orange_warning.svg' style='width: 22px; height: 22px;' title='" + loDataRow["profileverdictsat" + odrProfileTest["profile_id"].ToString()].ToString() + "'></div>");
                                            break;
                                        default:
                                            taskHTMLBuilder.AppendLine("<a  href='" + loDataRow["profileraw" + odrProfileTest["profile_id"].ToString()]?.ToString()
                                            + "&y=3'><div class=\"divButton\"><img src='/fragments2/Content/images/report_blue_success.svg' style='width: 22px; height: 22px;' title='" + loDataRow["profileverdictsat" + odrProfileTest["profile_id"].ToString()].ToString() + "'></div>");
                                            break;
                                    }
                                }
                                else
                                {
                                    bool lbtestcontinue = false;
                                    // When a template is set, this profile shows the spinner if
                                    // profileid matches it and a blank icon otherwise. In both
                                    // cases lbtestcontinue stays false, so an upload button
                                    // follows below.
                                    if (loDataRow["template"].ToString() != "")
                                    {
                                        if (loDataRow["profileid"].ToString() == odrProfileTest["profile_id"].ToString())
                                        {
                                            //execute
                                            taskHTMLBuilder.AppendLine("<div style=\"width: 36px; min-width: 36px;\"><img src='/fragments2/content/images/ajax-loader.gif' style='width: 22px; height: 22px; padding: 6px;' /></div>");
                                        }
                                        else
                                        {
                                            taskHTMLBuilder.AppendLine("<div style=\"width: 36px; min-width: 36px;\"><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px; padding: 6px;' /></div>");
                                        }
                                    }
                                    else
                                    {
                                        // With no template, a schedule for this deploy id shows
                                        // the scheduled icon, and the upload button is then added
                                        // below. With no schedule, the upload button is written
                                        // here and lbtestcontinue marks it as done.
                                        DataRow[] lodrschedule = loScheduleTable.Select("deploy_id='" + loDataRow["deployid"].ToString() + "'");
                                        if (lodrschedule.Length > 0)
                                        {
                                            taskHTMLBuilder.AppendLine("<div style=\"width: 36px; min-width: 36px;\"><img src='/fragments2/content/images/scheduled.svg' style='width: 22px; height: 22px; padding: 6px;' /></div>");
                                        }
                                        else
                                        {
                                            lbtestcontinue = true;
                                            string lsdeploy = "";
                                            try
                                            {
                                                lsdeploy = loDataRow["deployid"].ToString();
                                            }
                                            catch { }
                                            try
                                            {
                                                // The upload button passes the deploy id to the
                                                // client function uploadtest. It is quoted with
                                                // single quotes inside a double-quoted onclick
                                                // attribute.
                                                taskHTMLBuilder.AppendLine("<div class=\"divButton\" onclick=\"uploadtest(event,'" + lsdeploy + "')\"><img src='/fragments2/Content/images/upload.svg' style='width: 22px; height: 22px;'></div>");
                                            }
                                            catch { }
                                        }
                                    }

                                    // Across all three no-report cases, this check makes each cell
                                    // end with exactly one upload button.
                                    if (lbtestcontinue == false)
                                    {
                                        string lsdeploy2 = "";
                                        try
                                        {
                                            lsdeploy2 = loDataRow["deployid"].ToString();
                                        }
                                        catch { }
                                        try
                                        {
                                            taskHTMLBuilder.AppendLine("<div class=\"divButton\" onclick=\"uploadtest(event,'" + lsdeploy2 + "')\"><img src='/fragments2/Content/images/upload.svg' style='width: 22px; height: 22px;'></div>");
                                        }
                                        catch { }
                                    }
                                }
                                break;
                        }

                        // Every profile cell is closed here, whichever branch filled it or left it
                        // empty.
                        taskHTMLBuilder.AppendLine("</td>");

                    }


                    taskHTMLBuilder.AppendLine("</tr>");
                }
                catch(Exception ex)
                {
                    // Only the exception message is logged. Rows after the failing one are still
                    // rendered.
                    writeToLogFile("error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
                }

            }
            // Closes the body, table and scroll container, which were opened before the header and
            // rows.
            taskHTMLBuilder.AppendLine("</tbody>");

            taskHTMLBuilder.AppendLine("</table>");
            taskHTMLBuilder.AppendLine("</div>");

            // The caller receives the whole table markup as a single string.
            return taskHTMLBuilder.ToString();
        }
    }
}
