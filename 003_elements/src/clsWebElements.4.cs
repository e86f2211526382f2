/*
 * Builds the HTML release lists for SCCM packages, Intune apps and Intune groups from a DataTable,
 * writing one table row per data row. Each of the three public methods follows the same path. It
 * loads the menu translation table from content\menu.xml under the map path and logs the row
 * count. It then appends a row of icon, version and dialog-button cells for each record, adds a
 * filler row that sets column widths, and finally logs and returns the markup. Every button calls
 * the client-side jsoncommondialog with a JSON argument made from the client id, row id and
 * language, each passed through DialogArgument. An exception not caught inside a row ends the loop
 * and is logged, but the closing markup is still written.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Serialization;
using System.Web.Caching;
using Microsoft.Win32;
using System.Web.UI;

using OfficeOpenXml;
using System.Security.Principal;
using Ionic.Zip;
using System.Security.AccessControl;
using System.Net.Http;


using System.IdentityModel.Tokens.Jwt;
using Newtonsoft.Json;

using System.Security;
using System.Resources;
using System.Web.UI.WebControls;
using Microsoft.SqlServer.Server;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using System.Net.Http.Headers;

using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {

        #region libraryGetHTMLSCCMRelease
        /// <summary>
        /// Renders SCCM rows. The type icon comes from packagetype, the architecture icon from
        /// architecture and the version text from releasename. The row id feeds the sccmInfoDialog
        /// button and the remove button. lsMapPath locates menu.xml, which is used to translate the
        /// info button title, and lsApplicationPath prefixes the button image URLs. An empty
        /// loTable yields only the filler row inside the wrapper div.
        /// </summary>
        public static string libraryGetHTMLSCCMRelease(DataTable loTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {

            // Starts as an empty table, so TranslateItem still receives a table when menu.xml is
            // missing or cannot be parsed.
            DataTable luMenuElements = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet lsMenu = new DataSet();
                    lsMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Only the second table of the parsed menu file is kept, copied out of the
                    // DataSet. If the file has fewer than two tables, the index throws and the
                    // catch leaves luMenuElements empty.
                    luMenuElements = lsMenu.Tables[1].Copy();
                }
                catch { }
            }
            clsString lcCls = new clsString();
            string lsLog = "libraryGetHTMLSCCMRelease: ";
            // Never assigned afterwards, so the 48px upload cell of every row is written with an
            // empty div.
            string lsDirectUpload = "";
            int row_count = loTable.Rows.Count;
            // The row count is logged before any markup is built, so the log shows how many rows
            // were requested even if rendering stops early.
            writeToLogFile(lsLog + row_count.ToString(), ClueLogLevel._2_INFO);
            StringBuilder lsb = new StringBuilder();
            lsb.Append("<div id='releaseListDiv'>");
            lsb.Append("<table class='rgMasterTable' style='width: calc(100%-2px);'>");
            // A single try wraps the whole loop. An exception not caught inside a row stops all
            // later rows and is logged as errorlibrary3. The filler row and closing tags below are
            // still appended.
            try
            {
                // Select with an empty filter and an empty sort expression returns every row of
                // loTable.
                foreach (DataRow dr in loTable.Select("", ""))
                {
                    lsb.Append("<tr>");

                    lsb.Append("<td style='width: 36px;'>");
                    // Reading a column that does not exist throws. This read has no local try, so
                    // a missing shelper_image column ends the loop through the outer catch.
                    lsb.Append(dr["shelper_image"].ToString());
                    lsb.Append("</td>");

                    
                    // The packagetype value is mapped to an icon path by
                    // clsString.GetImageFromODataType.
                    string lsImg = clsString.   GetImageFromODataType(dr["packagetype"].ToString());
                    // Defaults to a transparent placeholder so the cell keeps its size when there
                    // is no 64-bit marker.
                    string lsImgArchitecture = "/fragments2/Content/images/transparent.png";

                    try
                    {
                        // A value containing x64, for example "x86,x64", switches to the 64-bit
                        // icon. If the architecture column is absent, the read throws inside the
                        // try and the placeholder stays.
                        if (dr["architecture"].ToString().Contains("x64")) { lsImgArchitecture = "/fragments2/Content/images/archx64.svg"; }

                    }
                    catch { }

                    lsb.Append("<td style='width: 36px;'><img src='" + lsImg + "' style='width: 22px; height: 22px; padding: 7px;' /></td>");

                    lsb.Append("<td style='width: 36px;'><img src='" + lsImgArchitecture + "' style='width: 22px; height: 22px; padding: 7px;' /></td>");

                    lsb.Append("<td>");
                    lsb.Append("<div style='min-width: 90px;'>");

                    string tempXXXVersion = "1.0.0.0";
                    try
                    {
                        tempXXXVersion = dr["releasename"].ToString();
                    }
                    catch { }
                    if (tempXXXVersion == "")
                    {
                        try
                        {
                            tempXXXVersion = dr["releasename"].ToString();
                        }
                        catch { }
                    }
                    if (tempXXXVersion == "")
                    {
                        try
                        {
                            tempXXXVersion = dr["releasename"].ToString();
                        }
                        catch { }
                    }
                    // The version is HTML-encoded because it comes from the data, unlike the fixed
                    // markup around it.
                    lsb.Append(HttpUtility.HtmlEncode(tempXXXVersion));
                    lsb.Append("</div>");
                    lsb.Append("</td>");
                    lsb.Append("<td class='mobilehide'>");
                    lsb.Append("<div style='min-width: 70px;'>");

                    lsb.Append("</div>");
                    lsb.Append("</td>");

                    lsb.Append("<td class='mobilehide' style='width: 48px;'>");
                    lsb.Append("<div style='width: 48px; min-width: 48px;'>");

                    lsb.Append(lsDirectUpload);
                    lsb.Append("</div>");
                    lsb.Append("</td>");
                    lsb.Append("<td style='width: 36px;'>");
                    lsb.Append("</td>");

  

                    lsb.Append("<td style='width: 36px;'>");

                    // SCCM Information
                    try
                    {
                        // The onclick argument is a JSON object with clientid, itemid and
                        // language, held inside a JavaScript string literal, which is why the
                        // quotes are written as \". The whole string is built before Append runs,
                        // so a failure, such as a missing id column, appends nothing and leaves
                        // the cell empty. The title is TranslateItem's result for information and
                        // scheduled in lsLanguage.
                        lsb.Append("<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + DialogArgument(lsClientId) + "\\\",\\\"itemid\\\":\\\"" + DialogArgument(dr["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + DialogArgument(lsLanguage) + "\\\"}\",\"sccmInfoDialog\",false)' ><img src='" + lsApplicationPath + "/Content/images/sccm.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref luMenuElements) + "' style='width: 22px; height: 22px;' /></div>");
                    }
                    catch
                    {
                    }
                    lsb.AppendLine("</td>");

                    lsb.Append("<td style='width: 36px;'>");
                    bool canRemove = false;
                    if (canRemove)
                    {
                        lsb.Append("<div><img src='" + lsApplicationPath + "/content/images/removefromcloud.svg' title='Remove " + HttpUtility.HtmlAttributeEncode(dr["id"].ToString()) + "' style='width: 22px; height: 22px; padding: 6px;' /></div>");
                    }
                    else
                    {                        
                        // removeCloug
                        try
                        {
                            // Because canRemove is false, every row gets this clickable button. It
                            // opens libraryRemoveFromCloudDirectDialog with the id under the key
                            // appid and true as the last argument. The id in the title is
                            // HTML-attribute-encoded. Any exception here is swallowed and the cell
                            // stays empty.
                            lsb.Append("<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + DialogArgument(lsClientId) + "\\\",\\\"appid\\\":\\\"" + DialogArgument(dr["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + DialogArgument(lsLanguage) + "\\\"}\",\"libraryRemoveFromCloudDirectDialog\",true)' ><img src='" + lsApplicationPath + "/content/images/removefromcloud.svg' title='Remove " + HttpUtility.HtmlAttributeEncode(dr["id"].ToString()) + "' style='width: 22px; height: 22px;' /></div>");
                        }
                        catch
                        {
                        }

                    }
                    lsb.Append("</td>");

                    // These five empty cells make each SCCM row the same width in cells as the
                    // rows of the two Intune renderers below.
                    lsb.Append("<td style='width: 36px;'>");

                    lsb.Append("</td>");
                    lsb.Append("<td style='width: 36px;'>");

                    lsb.Append("</td>");
                    lsb.Append("<td style='width: 36px;'>");

                    lsb.Append("</td>");
                    lsb.Append("<td style='width: 36px;'>");

                    lsb.Append("</td>");
                    lsb.Append("<td style='width: 36px;'>");

                    lsb.Append("</td>");

                    lsb.Append("</tr>");
                }
            }
            catch (Exception ex)
            {
                // Logged at info level. Rows completed before the failure stay in the output.
                writeToLogFile("errorlibrary3: " + ex.Message, ClueLogLevel._2_INFO);
            }

            // The filler row is appended even when there are no data rows. Its 90px-wide, 1px-high
            // transparent image holds the version column at a minimum width of 90px.
            lsb.Append("<tr>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td><img src='/fragments2/content/images/transparent.png' style='width: 90px; height: 1px;' /></td>");
            lsb.Append("<td class='mobilehide'></td>");
            lsb.Append("<td style='width: 48px;' class='mobilehide'><td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("</tr>");

            lsb.Append("</table>");
            lsb.Append("</div>");


            // The complete markup is written to the log and is also returned to the caller.
            writeToLogFile(lsb.ToString(), ClueLogLevel._2_INFO);
            return lsb.ToString();


        }
        #endregion libraryGetHTMLSCCMRelease

        #region libraryGetHTMLIntuneRelease
        /// <summary>
        /// Renders Intune app rows in the same layout as the SCCM list, with these differences. The
        /// type comes from odata.type and the architecture from applicableArchitectures. The
        /// version is taken from a chain of three columns, and a tenth cell shows uploadstate. The
        /// info button opens intuneInfoDialog with the intune.svg icon.
        /// </summary>
        public static string libraryGetHTMLIntuneRelease(DataTable loTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {

            // Same menu loading as the SCCM renderer. It stays an empty table when
            // content\menu.xml is absent or unreadable.
            DataTable luMenuElements = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet lsMenu = new DataSet();
                    lsMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    luMenuElements = lsMenu.Tables[1].Copy();
                }
                catch { }
            }
            clsString lcCls = new clsString();
            string lsLog = "libraryGetHTMLIntuneRelease: ";
            string lsDirectUpload = "";
            int row_count = loTable.Rows.Count;
            writeToLogFile(lsLog + row_count.ToString(), ClueLogLevel._2_INFO);
            StringBuilder lsb = new StringBuilder();
            // The wrapper id, table class and cell widths match the other two renderers.
            lsb.Append("<div id='releaseListDiv'>");
            lsb.Append("<table class='rgMasterTable' style='width: calc(100%-2px);'>");
            try
            {
                foreach (DataRow dr in loTable.Select("", ""))
                {
                    lsb.Append("<tr>");

                    lsb.Append("<td style='width: 36px;'>");
                    lsb.Append(dr["shelper_image"].ToString());
                    lsb.Append("</td>");

                    // The odata.type column value is mapped to an icon path by
                    // GetImageFromODataType.
                    string lsImg = clsString.GetImageFromODataType(dr["odata.type"].ToString());
                    string lsImgArchitecture = "/fragments2/Content/images/transparent.png";

                    try
                    {
                        // For example, an applicableArchitectures value of "x86,x64" selects
                        // archx64.svg. A missing column leaves the transparent placeholder.
                        if (dr["applicableArchitectures"].ToString().Contains("x64")) { lsImgArchitecture = "/fragments2/Content/images/archx64.svg"; }

                    }
                    catch { }

                    lsb.Append("<td style='width: 36px;'><img src='" + lsImg + "' style='width: 22px; height: 22px; padding: 7px;' /></td>");

                    lsb.Append("<td style='width: 36px;'><img src='" + lsImgArchitecture + "' style='width: 22px; height: 22px; padding: 7px;' /></td>");

                    lsb.Append("<td>");
                    lsb.Append("<div style='min-width: 90px;'>");

                    string tempXXXVersion = "1.0.0.0";
                    try
                    {
                        tempXXXVersion = dr["displayVersion"].ToString();
                    }
                    catch { }
                    if (tempXXXVersion == "")
                    {
                        try
                        {
                            tempXXXVersion = dr["versionName"].ToString();
                        }
                        catch { }
                    }
                    if (tempXXXVersion == "")
                    {
                        try
                        {
                            tempXXXVersion = dr["identityVersion"].ToString();
                        }
                        catch { }
                    }
                    lsb.Append(HttpUtility.HtmlEncode(tempXXXVersion));
                    lsb.Append("</div>");
                    lsb.Append("</td>");
                    lsb.Append("<td class='mobilehide'>");
                    lsb.Append("<div style='min-width: 70px;'>");

                    lsb.Append("</div>");
                    lsb.Append("</td>");

                    lsb.Append("<td class='mobilehide' style='width: 48px;'>");
                    lsb.Append("<div style='width: 48px; min-width: 48px;'>");

                    lsb.Append(lsDirectUpload);
                    lsb.Append("</div>");
                    lsb.Append("</td>");
                    lsb.Append("<td style='width: 36px;'>");
                    lsb.Append("</td>");

                    lsb.Append("<td style='width: 36px;'>");

                    // Intune Information
                    try
                    {
                        // Uses the same argument layout as the SCCM info button, but opens
                        // intuneInfoDialog. A failure while building the string appends nothing
                        // and leaves the cell empty.
                        lsb.Append("<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + DialogArgument(lsClientId) + "\\\",\\\"itemid\\\":\\\"" + DialogArgument(dr["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + DialogArgument(lsLanguage) + "\\\"}\",\"intuneInfoDialog\",false)' ><img src='" + lsApplicationPath + "/Content/images/intune.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref luMenuElements) + "' style='width: 22px; height: 22px;' /></div>");
                    }
                    catch
                    {
                    }
                    lsb.Append("</td>");

                    lsb.Append("<td style='width: 36px;'>");
                    // Because canRemove is false, every row gets the clickable remove button from
                    // the else branch. Unlike the SCCM list, that button has no local try, so a
                    // missing id column there ends the loop through the outer catch.
                    bool canRemove = false;
                    if (canRemove)
                    {
                        lsb.Append("<div><img src='" + lsApplicationPath + "/content/images/removefromcloud.svg' title='Remove " + HttpUtility.HtmlAttributeEncode(dr["id"].ToString()) + "' style='width: 22px; height: 22px; padding: 6px;' /></div>");
                    }
                    else
                    {
                        // removeCloug
                        lsb.Append("<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + DialogArgument(lsClientId) + "\\\",\\\"appid\\\":\\\"" + DialogArgument(dr["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + DialogArgument(lsLanguage) + "\\\"}\",\"libraryRemoveFromCloudDirectDialog\",true)' ><img src='" + lsApplicationPath + "/content/images/removefromcloud.svg' title='Remove " + HttpUtility.HtmlAttributeEncode(dr["id"].ToString()) + "' style='width: 22px; height: 22px;' /></div>");
                    }
                    lsb.Append("</td>");
                    lsb.Append("<td style='width: 36px;'>");
                    try
                    {
                        // The uploadstate value fills the tenth cell. If the column is missing,
                        // the read throws inside the try and the cell stays empty.
                        lsb.Append(dr["uploadstate"].ToString());

                    }
                    catch { }
                    lsb.Append("</td>");

                    lsb.Append("<td style='width: 36px;'>");

                    lsb.Append("</td>");
                    lsb.Append("<td style='width: 36px;'>");

                    lsb.Append("</td>");
                    lsb.Append("<td style='width: 36px;'>");

                    lsb.Append("</td>");
                    lsb.Append("<td style='width: 36px;'>");

                    lsb.Append("</td>");

                    lsb.Append("</tr>");
                }
            }
            catch (Exception ex)
            {
                // Rows completed before the exception stay in the output, and the filler row is
                // still appended.
                writeToLogFile("errorlibrary2: " + ex.Message, ClueLogLevel._2_INFO);
            }

            // Same filler row as the SCCM list. The 90px transparent image sets the minimum width
            // of the version column.
            lsb.Append("<tr>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td><img src='/fragments2/content/images/transparent.png' style='width: 90px; height: 1px;' /></td>");
            lsb.Append("<td class='mobilehide'></td>");
            lsb.Append("<td style='width: 48px;' class='mobilehide'><td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("</tr>");

            lsb.Append("</table>");
            lsb.Append("</div>");


            // The full markup is logged as well as returned.
            writeToLogFile(lsb.ToString(), ClueLogLevel._2_INFO);
            return lsb.ToString();


        }
        #endregion libraryGetHTMLIntuneRelease

        #region libraryGetHTMLIntuneGroupRelease
        public static string libraryGetHTMLIntuneGroupRelease(DataTable loTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {

            // Same menu loading as the other renderers, used only for the info button title.
            DataTable luMenuElements = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet lsMenu = new DataSet();
                    lsMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    luMenuElements = lsMenu.Tables[1].Copy();
                }
                catch { }
            }
            clsString lcCls = new clsString();
            string lsLog = "libraryGetHTMLIntuneRelease: ";
            string lsDirectUpload = "";
            int row_count = loTable.Rows.Count;
            writeToLogFile(lsLog + row_count.ToString(), ClueLogLevel._2_INFO);
            StringBuilder lsb = new StringBuilder();
            lsb.Append("<div id='releaseListDiv'>");
            lsb.Append("<table class='rgMasterTable' style='width: calc(100%-2px);'>");
            try
            {
                // Every row of loTable is rendered. Columns other than shelper_image and id are
                // ignored.
                foreach (DataRow dr in loTable.Select("", ""))
                {
                    lsb.Append("<tr>");

                    lsb.Append("<td style='width: 36px;'>");
                    lsb.Append(dr["shelper_image"].ToString());
                    lsb.Append("</td>");

                    // Group icons are fixed, so no type lookup or architecture test is done.
                    string lsImg = "/fragments2/content/images/group.svg";
                    string lsImgArchitecture = "/fragments2/Content/images/transparent.png";

                    lsb.Append("<td style='width: 36px;'><img src='" + lsImg + "' style='width: 22px; height: 22px; padding: 7px;' /></td>");

                    lsb.Append("<td style='width: 36px;'><img src='" + lsImgArchitecture + "' style='width: 22px; height: 22px; padding: 7px;' /></td>");

                    lsb.Append("<td>");
                    lsb.Append("<div style='min-width: 90px;'>");

                    string tempXXXVersion = "1.0.0.0";
                   
                    // The constant version text is written unencoded; it does not come from the
                    // row.
                    lsb.Append(tempXXXVersion);
                    lsb.Append("</div>");
                    lsb.Append("</td>");
                    lsb.Append("<td class='mobilehide'>");
                    lsb.Append("<div style='min-width: 70px;'>");

                    lsb.Append("</div>");
                    lsb.Append("</td>");

                    lsb.Append("<td class='mobilehide' style='width: 48px;'>");
                    lsb.Append("<div style='width: 48px; min-width: 48px;'>");

                    lsb.Append(lsDirectUpload);
                    lsb.Append("</div>");
                    lsb.Append("</td>");
                    lsb.Append("<td style='width: 36px;'>");
                    lsb.Append("</td>");

                  

                    lsb.Append("<td style='width: 36px;'>");
                    // Not wrapped in a try, so a missing id column here ends the loop through the
                    // outer catch. It opens intuneInfoGroupDialog with info.svg and the translated
                    // information title.
                    lsb.Append("<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + DialogArgument(lsClientId) + "\\\",\\\"itemid\\\":\\\"" + DialogArgument(dr["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + DialogArgument(lsLanguage) + "\\\"}\",\"intuneInfoGroupDialog\",false)' ><img src='" + lsApplicationPath + "/Content/images/info.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref luMenuElements) + "' style='width: 22px; height: 22px;' /></div>");
                    lsb.Append("</td>");

                    lsb.Append("<td style='width: 36px;'>");
                    // Because canRemove is false, every row gets the clickable remove button. It
                    // passes the id under the key groupid to libraryRemoveGroupFromCloudDialog,
                    // rather than as appid.
                    bool canRemove = false;
                    if (canRemove)
                    {
                        lsb.Append("<div><img src='" + lsApplicationPath + "/content/images/removefromcloud.svg' title='Remove " + HttpUtility.HtmlAttributeEncode(dr["id"].ToString()) + "' style='width: 22px; height: 22px; padding: 6px;' /></div>");
                    }
                    else
                    {                        
                        // removeCloug
                        lsb.Append("<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + DialogArgument(lsClientId) + "\\\",\\\"groupid\\\":\\\"" + DialogArgument(dr["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + DialogArgument(lsLanguage) + "\\\"}\",\"libraryRemoveGroupFromCloudDialog\",true)' ><img src='" + lsApplicationPath + "/content/images/removefromcloud.svg' title='Remove " + HttpUtility.HtmlAttributeEncode(dr["id"].ToString()) + "' style='width: 22px; height: 22px;' /></div>");

                    }
                    lsb.Append("</td>");

                    // These four empty cells keep the edit button in the same final column
                    // position used by the other renderers.
                    lsb.Append("<td style='width: 36px;'>");
                    lsb.Append("</td>");

                    lsb.Append("<td style='width: 36px;'>");
                    
                    lsb.Append("</td>");

                    lsb.Append("<td style='width: 36px;'>");

                    lsb.Append("</td>");
                    lsb.Append("<td style='width: 36px;'>");

                    lsb.Append("</td>");

                    lsb.Append("<td style='width: 36px;'>");
                    // The last cell holds the edit button, which opens intuneGroupEditDialog with
                    // the clientid, itemid and language argument and true as the final argument.
                    // It has no title attribute.
                    lsb.Append("<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + DialogArgument(lsClientId) + "\\\",\\\"itemid\\\":\\\"" + DialogArgument(dr["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + DialogArgument(lsLanguage) + "\\\"}\",\"intuneGroupEditDialog\",true)' ><img src='" + lsApplicationPath + "/content/images/edit.svg' style='width: 22px; height: 22px;' /></div>");
                    lsb.Append("</td>");

                    lsb.Append("</tr>");
                }
            }
            catch (Exception ex)
            {
                // Rows completed before the exception are kept, and the filler row and closing
                // tags follow.
                writeToLogFile("errorlibrary2: " + ex.Message, ClueLogLevel._2_INFO);
            }

            // Same width-setting filler row as the other two lists.
            lsb.Append("<tr>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td><img src='/fragments2/content/images/transparent.png' style='width: 90px; height: 1px;' /></td>");
            lsb.Append("<td class='mobilehide'></td>");
            lsb.Append("<td style='width: 48px;' class='mobilehide'><td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("<td style='width: 36px;'></td>");
            lsb.Append("</tr>");

            lsb.Append("</table>");
            lsb.Append("</div>");


            // The generated markup is logged before it is returned.
            writeToLogFile(lsb.ToString(), ClueLogLevel._2_INFO);
            return lsb.ToString();


        }

        #endregion libraryGetHTMLIntuneGroupRelease

        // Encodes a value for a JSON string inside a JavaScript string literal inside a single-quoted HTML attribute.
        private static string DialogArgument(string value)
        {
            // The inner encoding escapes the value for the JSON string. The outer encoding escapes
            // that result again for the JavaScript literal that holds the JSON. The attribute
            // encoding protects the single-quoted onclick attribute. Example: the input a"b
            // becomes a\"b, then a\\\"b, then a\\\&quot;b. The browser decodes the attribute back
            // to a\\\"b, JavaScript reads it as a\"b, and JSON parsing yields a"b.
            return HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(value)));
        }

    }
        

}
