/*
 * Builds HTML table fragments for shop and grabber pages: package specification, parameter input
 * fields, package info, OS compatibility, a software header and a registry key list, plus date and
 * business-hours arithmetic. Most table builders first load a translation table from
 * content\menu.xml under the given map path. They fill a two-column name/value DataTable and then
 * render it as rows with alternating backgrounds. Values placed inside inline onclick JSON go
 * through JsonAttributeValue. The date helpers depend on isWorkDay to decide which days count.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;

using System.Xml.Serialization;
using System.IO;
using System.Security.Cryptography;

using System.IO.Compression;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Web;


using WelraNex;
using Newtonsoft.Json;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns a five-row name/value table: architecture, creation date, checksum, file size
        /// and whether the deploy XML package has a user part. Labels come from
        /// clsString.TranslateItem except the fixed "Checksum" and "UserPart".
        /// </summary>
        public static string shopGetHTMLSpecification( 
            string lsArchitecture, 
            string lsCreationTime,
            string lsChecksum,
            string lsSize,
            string lsDeployXML, string lsLanguage, string lsMapPath)
        {
            DataTable laTranslat=new DataTable();
            // If menu.xml is missing or ReadXml throws, laTranslat stays an empty table.
            // TranslateItem then receives that empty table by ref, so a page still renders without
            // translations.
            if(File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                DataSet laSetTranslat=new DataSet();
                try {
                    laSetTranslat.ReadXml( lsMapPath + @"\content\menu.xml" );
                    // Only the second table of the DataSet (index 1) is kept. A file with a single
                    // table throws here, and the empty catch leaves laTranslat empty.
                    laTranslat=laSetTranslat.Tables[1].Copy();
                } catch  {
                }
            }
            //get user part
            clsNextFastPackage loNextPacakge=new clsNextFastPackage();
            // The package must be loaded from the deploy XML before HasUserPart is queried further
            // down.
            loNextPacakge.LoadXML(lsDeployXML);
            DataTable loDataTable=new DataTable();
            loDataTable.Columns.Add("name", typeof(string));
            loDataTable.Columns.Add("value", typeof(string));
            DataRow loRowRow=loDataTable.NewRow();
            loRowRow["name"]=clsString.TranslateItem("lblTitleApplicationArchitecture","global",lsLanguage,ref laTranslat);
            string lsDisplayArchitecture=lsArchitecture;
            // Only the exact string "x64" is shown as is. Any other value, including empty or
            // "X64", is displayed as "x86/x64".
            if(lsArchitecture!="x64"){
                lsDisplayArchitecture="x86/x64";
            }


            loRowRow["value"]=lsDisplayArchitecture;
            loDataTable.Rows.Add(loRowRow);
            loRowRow=loDataTable.NewRow();
            loRowRow["name"]=clsString.TranslateItem("date","global",lsLanguage,ref laTranslat);
            string lsDisplayCreationtime=lsCreationTime;
            loRowRow["value"]=HttpUtility.HtmlEncode(lsDisplayCreationtime);
            loDataTable.Rows.Add(loRowRow);
            loRowRow=loDataTable.NewRow();
            loRowRow["name"]="Checksum";
            loRowRow["value"]=HttpUtility.HtmlEncode(lsChecksum);
            loDataTable.Rows.Add(loRowRow);
            loRowRow=loDataTable.NewRow();
            loRowRow["name"]=clsString.TranslateItem("filesize","global",lsLanguage,ref laTranslat);
            long lsLongSize = 0;
            
            try
            {
                // A size that is null, empty, non-numeric or out of Int64 range falls into the
                // empty catch, so the size is shown as GetSizeAsString(0).
                lsLongSize = Convert.ToInt64(lsSize);
            }
            catch
            {

            }
            loRowRow["value"]=clsString.GetSizeAsString(lsLongSize);
            loDataTable.Rows.Add(loRowRow);
            loRowRow=loDataTable.NewRow();
            loRowRow["name"]="UserPart";
            // The boolean is rendered with bool.ToString, so the cell reads "True" or "False".
            loRowRow["value"]=loNextPacakge.HasUserPart().ToString();
            loDataTable.Rows.Add(loRowRow);
            loNextPacakge=null;
            StringBuilder loStringBuilder = new StringBuilder();
            loStringBuilder.AppendLine("<table style='width: 100%' class='gridsearchtable'>");

            string lsBackGround="#fff";

            foreach (DataRow loInfoRow in loDataTable.Rows)
            {
                // The colour flips before each row is written, so the first row is #eee, the
                // second #fff, and so on.
                if (lsBackGround == "#fff")
                {
                    lsBackGround = "#eee";
                }
                else
                {
                    lsBackGround = "#fff";
                }
                loStringBuilder.AppendLine("<tr style='background: " + lsBackGround + "; height: 36px;'>");


                // Name and value are written exactly as stored. The values that needed it were
                // HTML-encoded when the rows were added.
                loStringBuilder.AppendLine("<td>" + loInfoRow["name"].ToString() + "</td><td>" + loInfoRow["value"].ToString() + "</td>");                 
                loStringBuilder.AppendLine("</tr>");
            }
            loStringBuilder.AppendLine("</table>");
            return loStringBuilder.ToString();
        }


        /// <summary>
        /// Renders one input row per parameter row in loDataTable by delegating to shopMakeFieldRow
        /// with the alternating background. The user, shop, software and upload values are passed
        /// through unchanged for binary upload fields.
        /// </summary>
        public static string shopGetHTMLParameters(
            DataTable loDataTable,
            string lsUserId, string lsShopWeb, string lsShopId, string lsSoftwareId, string uploadedFiles,
            string lsLangauge, string lsApplicationPath, string lsMapPath)
        {

            //return HTML with HTML

            DataTable laTranslat=new DataTable();
            if(File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                DataSet laSetTranslat=new DataSet();
                try {
                    laSetTranslat.ReadXml( lsMapPath + @"\content\menu.xml" );
                    laTranslat=laSetTranslat.Tables[1].Copy();
                } catch  {
                }
            }

            StringBuilder loStringBuilder = new StringBuilder();
            loStringBuilder.AppendLine("<table style='width: 100%' class='gridsearchtable'>");
            string lsBackGround="#fff";
            foreach(DataRow loFieldRow in loDataTable.Rows)
            {
                if (lsBackGround == "#fff")
                {
                    lsBackGround = "#eee";
                }
                else
                {
                    lsBackGround = "#fff";
                }
                //field
                string lsLines = shopMakeFieldRow(loFieldRow, lsBackGround, lsUserId, lsShopWeb, lsShopId, lsSoftwareId, uploadedFiles, lsLangauge);
                // Each field row is appended with Append, not AppendLine, because shopMakeFieldRow
                // returns a single string with no line break.
                loStringBuilder.Append(lsLines);
            }
            //document lines
            loStringBuilder.AppendLine("</table>");
            return loStringBuilder.ToString();
        }



        /// <summary>
        /// Builds one table row for a parameter. It reads the columns FieldName, Description,
        /// FieldType, ActualValue, ParameterId and Pattern, so the DataRow's table must contain all
        /// of them or the indexer throws. Cells are the encoded field name, an optional info
        /// button, and an input chosen by FieldType.
        /// </summary>
        public static string shopMakeFieldRow(DataRow fieldRow, string lsBackGround, string lsUserId, string lsShopWeb, string lsShopId, string lsSoftwareId, string uploadedFiles, string lsLanguage)
        {
            string lsLines="";
            lsLines = "<tr style='background: " + lsBackGround + "; height: 36px;'>";
            lsLines += "<td>" + HttpUtility.HtmlEncode(fieldRow["FieldName"]?.ToString()) + "</td>";

            string lsInfoButton="";
            // A DBNull description converts to an empty string through ToString, so no info button
            // is rendered for it.
            string lsTooltip=fieldRow["Description"].ToString();
            if (lsTooltip != "")
            {
                // The tooltip and language sit inside a JSON string, which sits inside a JS string
                // literal in a single-quoted onclick attribute. JsonAttributeValue escapes for all
                // three layers.
                lsInfoButton = "<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + JsonAttributeValue(lsTooltip) + "\\\",\\\"language\\\":\\\"" + JsonAttributeValue(lsLanguage) + "\\\"}\",\"tooltipDialog\",false)'><img src='/images/info.svg' style='width: 22px; height: 22px;'></div>";
            }
            lsLines += "<td>" + lsInfoButton + "</td>";
            string lsFieldType = fieldRow["FieldType"].ToString();
            string lsValue = fieldRow["ActualValue"].ToString();

            // "text" and "serial" render the same text input. The parameterid and parametername
            // attributes carry the identity the page script uses when collecting values.
            if (lsFieldType == "text" || lsFieldType == "serial")
            {
                lsLines += "<td><input type='text' style='width: 100%' class='choseninput' parameterid='" + HttpUtility.HtmlAttributeEncode(fieldRow["ParameterId"]?.ToString()) + "' value='" + HttpUtility.HtmlAttributeEncode(lsValue) + "' parametername='" + HttpUtility.HtmlAttributeEncode(fieldRow["FieldName"]?.ToString()) + "'></td>";
            }
            else if (lsFieldType == "password")
            {
                // The current value is prefilled into the password input's value attribute, just
                // like a text field.
                lsLines += "<td><input class='choseninput' style='width: 100%' type='password' parameterid='" + HttpUtility.HtmlAttributeEncode(fieldRow["ParameterId"]?.ToString()) + "' value='" + HttpUtility.HtmlAttributeEncode(lsValue) + "' parametername='" + HttpUtility.HtmlAttributeEncode(fieldRow["FieldName"]?.ToString()) + "'></td>";
            }
            else if (lsFieldType == "binary")
            {
                // The orderid query value is user id, software id and parameter id joined with no
                // separator. For example, "7", "12" and "3" give orderid=7123. The whole link is
                // attribute-encoded once when placed in src.
                string lsUploadLink = lsShopWeb + "/AspWebForms/Shared/Controls/UploadFile.aspx?orderid=" + lsUserId + lsSoftwareId + fieldRow["ParameterId"]?.ToString() + "&source=parameter&clientid=" + lsShopId + "&extensions=";
                // uploadedFiles is inserted as raw HTML ahead of the upload iframe.
                lsLines += "<td>" + uploadedFiles + "<iframe src='" + HttpUtility.HtmlAttributeEncode(lsUploadLink) + "'></iframe></td>";
            }
            else if (lsFieldType == "combobox")
            {
                lsLines += "<td><select parameterid='" + HttpUtility.HtmlAttributeEncode(fieldRow["ParameterId"]?.ToString()) + "' class='chosen' style='width: 100%;'>";
                lsLines += "<option value=''></option>";
                // Options come from Pattern split on '|'. For example, Pattern "a|b|c" with
                // ActualValue "b" yields an empty first option, then a, b (selected) and c. An
                // empty Pattern yields a single extra empty option.
                string lsCombobox = fieldRow["Pattern"].ToString();
                foreach (string list in lsCombobox.Split('|'))
                {
                    string lsSelected = "";
                    // Selection needs an exact, case-sensitive match between the option text and
                    // ActualValue.
                    if (list == lsValue)
                    {
                        lsSelected = "selected='selected'";
                    }
                    lsLines += "<option value='" + HttpUtility.HtmlAttributeEncode(list) + "' " + lsSelected + ">" + HttpUtility.HtmlEncode(list) + "</option>";

                }


                lsLines += "</select></td>";


            }
            // Any other FieldType adds no third cell, so that row has only the name and info
            // cells.
            lsLines += "</tr>";
            return lsLines;

        }




        /// <summary>
        /// Returns a package info table: category type, languages, standard, virtual, uninstall,
        /// repair, license and admin-rights flags. Flag values are the looked-up "ButtonYes" or
        /// "ButtonNo" texts.
        /// </summary>
        public static string shopGetHTMLInfo(
            string lsPackageComment, string lsSoftwareTypeTitle, string lsLanguages,
            string lsIsStandard, string lsIsVirtual, string lsNeedsLicense, string lsNeedsAdminRights,
            string lsLanguage, string lsMapPath)
        {

            DataTable laTranslat=new DataTable();
            if(File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                DataSet laSetTranslat=new DataSet();
                try {
                    laSetTranslat.ReadXml( lsMapPath + @"\content\menu.xml" );
                    laTranslat=laSetTranslat.Tables[1].Copy();
                } catch  {
                }
            }

            DataTable loDataTable=new DataTable { Columns = {
                { "name", typeof(string) },
                { "value", typeof(string) },
            }};

            DataRow loRowRow=loDataTable.NewRow();
            loRowRow["name"]=clsString.TranslateItem("categorytype","global",lsLanguage,ref laTranslat);
            loRowRow["value"]=HttpUtility.HtmlEncode(lsSoftwareTypeTitle);
            loDataTable.Rows.Add(loRowRow);

            loRowRow=loDataTable.NewRow();
            loRowRow["name"]=clsString.TranslateItem("lblTitleLanguage","global",lsLanguage,ref laTranslat);
            loRowRow["value"]=HttpUtility.HtmlEncode(lsLanguages);
            loDataTable.Rows.Add(loRowRow);

            loRowRow=loDataTable.NewRow();
            loRowRow["name"]="Standard";
            string lsStandard=clsString.TranslateItem("ButtonNo","global",lsLanguage,ref laTranslat);
            // A flag counts as yes whenever its string is non-empty, so "0" or "false" also show
            // yes. A null flag is also non-empty by this test.
            if(lsIsStandard!=""){
                lsStandard=clsString.TranslateItem("ButtonYes","global",lsLanguage,ref laTranslat);
            }
            loRowRow["value"]=lsStandard;
            loDataTable.Rows.Add(loRowRow);

            loRowRow=loDataTable.NewRow();
            loRowRow["name"]="Virtual";
            string lsVirtual=clsString.TranslateItem("ButtonNo","global",lsLanguage,ref laTranslat);
            if(lsIsVirtual!=""){
                lsVirtual=clsString.TranslateItem("ButtonYes","global",lsLanguage,ref laTranslat);
            }
            loRowRow["value"]=lsVirtual;
            loDataTable.Rows.Add(loRowRow);

            loRowRow=loDataTable.NewRow();
            // Uninstall and repair are shown as yes unconditionally. No parameter controls them.
            loRowRow["name"]=clsString.TranslateItem("uninstall","global",lsLanguage,ref laTranslat);
            loRowRow["value"]=clsString.TranslateItem("ButtonYes","global",lsLanguage,ref laTranslat);
            loDataTable.Rows.Add(loRowRow);

            loRowRow=loDataTable.NewRow();
            loRowRow["name"]=clsString.TranslateItem("repair","global",lsLanguage,ref laTranslat);
            loRowRow["value"]=clsString.TranslateItem("ButtonYes","global",lsLanguage,ref laTranslat);
            loDataTable.Rows.Add(loRowRow);

            loRowRow=loDataTable.NewRow();
            // These two labels, like "Standard" and "Virtual", are fixed literals rather than
            // TranslateItem lookups, so they do not change with lsLanguage.
            loRowRow["name"]="Lizenz nötig";
            string lsNeedsLicenseText=clsString.TranslateItem("ButtonNo","global",lsLanguage,ref laTranslat);
            if(lsNeedsLicense!=""){
                lsNeedsLicenseText=clsString.TranslateItem("ButtonYes","global",lsLanguage,ref laTranslat);
            }
            loRowRow["value"]=lsNeedsLicenseText;
            loDataTable.Rows.Add(loRowRow);

            loRowRow=loDataTable.NewRow();
            loRowRow["name"]="Administratorrechte nötig";
            string lsNeedsAdminRightsText=clsString.TranslateItem("ButtonNo","global",lsLanguage,ref laTranslat);
            if(lsNeedsAdminRights!=""){
                lsNeedsAdminRightsText=clsString.TranslateItem("ButtonYes","global",lsLanguage,ref laTranslat);
            }
            loRowRow["value"]=lsNeedsAdminRightsText;
            loDataTable.Rows.Add(loRowRow);

            StringBuilder loStringBuilder = new StringBuilder();
            loStringBuilder.AppendLine("<table style='width: 100%' class='gridsearchtable'>");

            string lsBackGround="#fff";

            foreach (DataRow loInfoRow in loDataTable.Rows)
            {
                if (lsBackGround == "#fff")
                {
                    lsBackGround = "#eee";
                }
                else
                {
                    lsBackGround = "#fff";
                }
                loStringBuilder.AppendLine("<tr style='background: " + lsBackGround + "; height: 36px;'>");


                loStringBuilder.AppendLine("<td>" + loInfoRow["name"].ToString() + "</td><td>" + loInfoRow["value"].ToString() + "</td>");                 
                loStringBuilder.AppendLine("</tr>");
            }
            loStringBuilder.AppendLine("</table>");
            return loStringBuilder.ToString();
        }


        /// <summary>
        /// Lists each operating system once for the given software id. Rows come from the
        /// deployxmlrelease table of the DataSet, each with an OS icon and the encoded family
        /// title.
        /// </summary>
        public static string shopGetHTMLCompatibility(string softwareid, DataRow software, DataSet xmlDataSet, string lsApplicationPath)
        {
            StringBuilder loStringBuilder = new StringBuilder();
            loStringBuilder.Append("<table class='gridsearchtable' style='width: 100%;'>");
            string lsOSItemFound="";
            string lsLines="";
            // Single quotes are doubled so the id can sit inside a DataTable.Select string
            // literal; a null id becomes an empty string. If the DataSet has no table named
            // deployxmlrelease, the indexer returns null and Select throws.
            DataRow[] laDataRowsRelease=xmlDataSet.Tables["deployxmlrelease"].Select("softwareid='" + (softwareid ?? "").Replace("'", "''") + "'");
            string lsBackGround="#fff";
            foreach(DataRow loReleaseRow in laDataRowsRelease)
            {
              string lsOSId=loReleaseRow["os_id"].ToString();
                // Seen OS ids are kept as a pipe-terminated string, for example "5|9|". A release
                // row whose id is already found there by a substring test is skipped, so only the
                // first row per OS adds a line.
                if(!lsOSItemFound.Contains(lsOSId)){

                    if (lsBackGround == "#fff")
                    {
                        lsBackGround = "#eee";
                    }
                    else
                    {
                        lsBackGround = "#fff";
                    }            

                    lsLines += "<tr style='background: " + lsBackGround + "; height: 36px;'>";
                    // The os_id is URL-path-encoded for the image file name and then
                    // attribute-encoded for the single-quoted src.
                    lsLines+="<td>"
                        +"<img src='https://shop.example/fragments2/content/images/os_" + HttpUtility.HtmlAttributeEncode(HttpUtility.UrlPathEncode(lsOSId)) + "_16.png' /> "
                        + HttpUtility.HtmlEncode(loReleaseRow["sFamilyTitle"].ToString()) + "</td>";
                    lsLines +="</tr>";
                    lsOSItemFound+= lsOSId + "|";
                }
            }
            //software lines
            loStringBuilder.Append(lsLines);
            loStringBuilder.Append("</table>");
            return loStringBuilder.ToString();
        }

        /// <summary>
        /// Returns a two-cell layout: a 95% wide table with manufacturer, product and version rows,
        /// and a fixed 108px cell holding the product image.
        /// </summary>
        public static string shopGetHTMLSoftwareHeader(string lsManufacturerTitle, string lsProduct, string lsVersion, string lsReleaseName,
            string lsImageURL, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {

            DataTable laTranslat=new DataTable();
            if(File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                DataSet laSetTranslat=new DataSet();
                try {
                    laSetTranslat.ReadXml( lsMapPath + @"\content\menu.xml" );
                    laTranslat=laSetTranslat.Tables[1].Copy();
                } catch  {
                }
            }

            DataTable loDataTable=new DataTable { Columns = {
                { "name", typeof(string) },
                { "value", typeof(string) },
            }};

            DataRow loRowRow=loDataTable.NewRow();
            loRowRow["name"]=clsString.TranslateItem("lblTitleManufacturer","global",lsLanguage,ref laTranslat);
            loRowRow["value"]=HttpUtility.HtmlEncode(lsManufacturerTitle);
            loDataTable.Rows.Add(loRowRow);

            loRowRow=loDataTable.NewRow();
            loRowRow["name"]=clsString.TranslateItem("lblTitleProduct","global",lsLanguage,ref laTranslat);
            loRowRow["value"]=HttpUtility.HtmlEncode(lsProduct);
            loDataTable.Rows.Add(loRowRow);

            loRowRow=loDataTable.NewRow();
            loRowRow["name"]=clsString.TranslateItem("lblTitleProductVersion","global",lsLanguage,ref laTranslat);
            // Version and release name are combined before encoding. For example, "2.1" and "SP1"
            // display as "2.1 (SP1)", and an empty release still shows "2.1 ()".
            loRowRow["value"]=HttpUtility.HtmlEncode(lsVersion + " (" + lsReleaseName + ")");
            loDataTable.Rows.Add(loRowRow);

            StringBuilder loStringBuilder = new StringBuilder();
            loStringBuilder.AppendLine("<table style='width: 100%'>");
            loStringBuilder.AppendLine("<tr><td style='width: 95%'>");
            //info table
            loStringBuilder.AppendLine("<table style='width: 100%' class='gridsearchtable'>");

            string lsBackGround="#fff";

            foreach (DataRow loInfoRow in loDataTable.Rows)
            {
                if (lsBackGround == "#fff")
                {
                    lsBackGround = "#eee";
                }
                else
                {
                    lsBackGround = "#fff";
                }
                loStringBuilder.AppendLine("<tr style='background: " + lsBackGround + "; height: 36px;'>");


                loStringBuilder.AppendLine("<td>" + loInfoRow["name"].ToString() + "</td><td>" + loInfoRow["value"].ToString() + "</td>");                 
                loStringBuilder.AppendLine("</tr>");
            }
            loStringBuilder.AppendLine("</table>");

            // Closes the info cell and opens the image cell, which must match the outer table
            // opened before the inner table.
            loStringBuilder.AppendLine("</td><td style='width: 108px;'>");

            loStringBuilder.AppendLine("<img src='" + HttpUtility.HtmlAttributeEncode(lsImageURL) + "' style='width: 108px; height: 108px;' />");
            loStringBuilder.AppendLine("</td></tr>");
            loStringBuilder.AppendLine("</table>");
            return loStringBuilder.ToString();
        }



        /// <summary>
        /// Renders registry key paths as rows, with delete and edit buttons for rows that carry a
        /// client id. The buttons pass the method's lsClientId together with the row's id.
        /// </summary>
        public static string grabberGetHTMLRegistry(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            //return HTML with HTML

            DataTable laTranslat=new DataTable();
            if(File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                DataSet laSetTranslat=new DataSet();
                try {
                    laSetTranslat.ReadXml( lsMapPath + @"\content\menu.xml" );
                    laTranslat=laSetTranslat.Tables[1].Copy();
                } catch  {
                }
            }

            StringBuilder loStringBuilder = new StringBuilder();
            loStringBuilder.AppendLine("<table style='width: 100%'>");

            string lsBackGround="#fff";

            foreach (DataRow loRow in loDataTable.Rows)
            {
                if (lsBackGround == "#fff")
                {
                    lsBackGround = "#eee";
                }
                else
                {
                    lsBackGround = "#fff";
                }
                loStringBuilder.AppendLine("<tr style='background: " + lsBackGround + "; height: 36px;'>");
                loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(loRow["keypath"].ToString()) + "</td>");
                // Rows with an empty clientid get two empty cells so every row keeps the same
                // three-column layout.
                if(loRow["clientid"].ToString()==""){
                    loStringBuilder.AppendLine("<td></td>");
                    loStringBuilder.AppendLine("<td></td>");
                }
                else{
                    // Both buttons build the same JSON payload and differ only in the dialog name.
                    // The final true argument is passed to jsoncommondialog for both.
                    loStringBuilder.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttributeValue(lsClientId) + "\\\",\\\"id\\\":\\\"" + JsonAttributeValue(loRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonAttributeValue(lsLanguage) + "\\\"}\",\"grabberDeleteRegistryDialog\",true)' class='divButton'><img src='/fragments2/content/images/trash.svg' title='Remove' style='width: 22px; height: 22px;'></div>");
                    loStringBuilder.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttributeValue(lsClientId) + "\\\",\\\"id\\\":\\\"" + JsonAttributeValue(loRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + JsonAttributeValue(lsLanguage) + "\\\"}\",\"grabberEditRegistryDialog\",true)' class='divButton'><img src='/fragments2/content/images/edit.svg' title='Properties' style='width: 22px; height: 22px;'></div>");
                }
                loStringBuilder.AppendLine("</tr>");
            }
            //documentlist lines
            loStringBuilder.AppendLine("</table>");
            return loStringBuilder.ToString();
        }
        //-----------------------------------------------------------------
        private static string JsonAttributeValue(string value)
        {
            // JavaScriptStringEncode is applied twice: once for the JSON string and once for the
            // JS literal that wraps the JSON. Attribute encoding then protects the single-quoted
            // onclick. For example, a double quote becomes \" and then \\\" before attribute
            // encoding; null is treated as "".
            return HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(value ?? "")));
        }

        /// <summary>
        /// Counts how many of the calendar days start+1 through start+adddays pass isWorkDay, then
        /// returns start advanced by that count, not by the calendar span. For example, with
        /// adddays 3 and two of those days passing, the result is start+2.
        /// </summary>
        public static DateTime getBusinessTargetDate(DateTime start, int adddays)
        {
            int calendardays = 0;
            int addeddays = 0;
            DateTime startdate = start;
            // The do-while body runs at least once, so an adddays of 0 or less still tests start+1
            // and can return start+1.
            do
            {
                calendardays = calendardays + 1;
                if(isWorkDay(start.AddDays(calendardays)))
                {
                    addeddays = addeddays + 1;
                }
            } while (calendardays< adddays);
            // The time of day of start is kept, because AddDays only moves the date.
            return startdate.AddDays(addeddays);
        }

        //-----------------------------------------------------------------
        public static TimeSpan getBusinessHours(DateTime start, DateTime end, int startTime = 8, int endTime = 17)
        {
            // validation checks for:
            // 1) working hours
            //     logic: if hours below startTime then it sets to startTime
            //     logic: if hours beyond endTime then it sets to endTime
            // 2) work days only

            TimeSpan bhStart = new TimeSpan(startTime, 0, 0);
            TimeSpan bhEnd = new TimeSpan(endTime, 0, 0);
            // With the defaults 8 and 17, each full work day contributes bhLength = 9 hours.
            TimeSpan bhLength = bhEnd - bhStart;

            // Equal or reversed inputs return zero before any clamping takes place.
            if (start == end || start > end) { return TimeSpan.Zero; }

            // Times before the window move to its start and times after move to its end. For
            // example, 07:00 becomes 08:00 and 18:30 becomes 17:00.
            if (start.TimeOfDay < bhStart)
            {
                start = start.Date + bhStart;
            }
            else if (start.TimeOfDay > bhEnd)
            {
                start = start.Date + bhEnd;
            }


            // The end is clamped the same way. Because clamping never reorders two times, start
            // stays at or before end, and no partial day below goes negative.
            if (end.TimeOfDay < bhStart)
            {
                end = end.Date + bhStart;
            }
            else if (end.TimeOfDay > bhEnd)
            {
                end = end.Date + bhEnd;
            }

            // Same-day case: the difference of the clamped times counts only if that day is a work
            // day. For example, 18:00 to 19:00 clamps to 17:00–17:00 and gives zero.
            if (start.Date == end.Date)
            {
                if(isWorkDay(start))
                {
                    return end - start;
                }
                else
                {
                    return TimeSpan.Zero;
                }
            }

            TimeSpan hours = TimeSpan.Zero;

            // First day of a multi-day span: it contributes from the clamped start to the window
            // end.
            if (isWorkDay(start))
            {
                hours += (start.Date + bhEnd - start);
            }

            // Moving one day ahead keeps start's time of day, but the loop below compares dates
            // only.
            start = start.AddDays(1);

            // Each whole day strictly between the first and last date adds a full window if it is
            // a work day.
            while (start.Date < end.Date)
            {
                if (isWorkDay(start))
                {
                    hours += bhLength;
                }
                start = start.AddDays(1);
            }

            // Last day: it contributes from the window start to the clamped end. For example,
            // start Monday 07:00 and end Tuesday 10:00 (both work days) give 9 + 2 = 11 hours.
            if (isWorkDay(end))
            {
                hours += (end - (end.Date + bhStart));
            }

            // By this point start has been advanced to the end date, so the log shows that
            // advanced value rather than the caller's start.
            writeToLogFile("getbusinesshours: " + start.ToString() + "-" + end.ToString() + "=" + hours.ToString(), ClueLogLevel._2_INFO);

            return hours;

        }


        //-----------------------------------------------------------------




    }
}
