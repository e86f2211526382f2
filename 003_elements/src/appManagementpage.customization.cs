/*
 * Builds an HTML table of installed software from a DataTable, one row per release, sorted by
 * ihelper_realcount descending, and returns it as a string. Header labels come from
 * clsString.TranslateItem, which reads an optional menu.xml. Two flags are computed over all rows
 * before any markup is written, and they change which columns appear. Each row carries icons,
 * hidden ID cells and buttons whose onclick handlers get a JSON string. EncodeSoftwareDialogValue
 * escapes every value placed in that JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
namespace elements
{
    public partial class clsWebElements
    {
        // Escapes a value for a JSON string inside a JavaScript string inside a single-quoted HTML attribute.
        private static string EncodeSoftwareDialogValue(string lsValue)
        {
            // Null becomes an empty string. JsonConvert.ToString returns a quoted JSON literal, so
            // this pass escapes the value for the JSON text.
            string lsJson = JsonConvert.ToString(lsValue ?? "");
            // Drops the surrounding double quotes, leaving only the escaped body that will sit
            // between the \" delimiters built by the caller.
            lsJson = lsJson.Substring(1, lsJson.Length - 2);
            // The second pass escapes the backslashes and quotes from the first pass, because the
            // JSON text itself sits inside a double-quoted JavaScript string literal. For example,
            // a"b becomes a\"b after the first pass and a\\\"b after this one.
            string lsScript = JsonConvert.ToString(lsJson);
            // After the quotes are stripped again, HTML encoding stops a quote or ampersand from
            // ending the single-quoted onclick attribute. a\\\"b becomes a\\\&quot;b. The browser
            // turns &quot; back into a quote, and the JavaScript literal then yields the JSON text
            // a\"b.
            return WebUtility.HtmlEncode(lsScript.Substring(1, lsScript.Length - 2));
        }

        /// <summary>
        /// Returns the full table markup as one string. liHeight greater than zero wraps the table
        /// in a fixed-height scrolling div. lsClientId, lsGuidelineId and lsLanguage are copied
        /// into every dialog payload. lsMapPath is the folder searched for content\menu.xml.
        /// loDataTable must have every column read below, or indexing by name throws.
        /// </summary>
        public static string reportSoftwareGetHTMLTopInstalled(DataTable loDataTable, int liHeight, string lsClientId, string lsGuidelineId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Starts empty, so translation still gets a table when menu.xml is absent or
            // unreadable. It is passed by ref to every TranslateItem call.
            DataTable loMenuDataTable = new DataTable();
            // Any failure while reading the file or taking the second table (Tables[1]) is
            // swallowed, and loMenuDataTable stays empty.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loMenuXML = new DataSet();
                    loMenuXML.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuDataTable = loMenuXML.Tables[1].Copy();
                }
                catch { }
            }
            StringBuilder loStringBuilder = new StringBuilder();
            // The desaturate class defined here is applied to the product image when
            // lsFilterString is set further down.
            loStringBuilder.AppendLine("<style type='text/css'>");
            loStringBuilder.AppendLine("img.desaturate{");
            loStringBuilder.AppendLine("filter: gray; /* IE */");
            loStringBuilder.AppendLine("-webkit-filter: grayscale(1); /* Old WebKit */");
            loStringBuilder.AppendLine("-webkit-filter: grayscale(100%) brightness(200%); /* New WebKit */");
            loStringBuilder.AppendLine("filter: url(resources.svg#desaturate); /* older Firefox */");
            loStringBuilder.AppendLine("filter: grayscale(100%)  brightness(200%); /* Current draft standard */");
            loStringBuilder.AppendLine("}");
            loStringBuilder.AppendLine("</style>");

            // Set when at least one row has a non-empty managedid. The loop body never reads the
            // row. The flag only controls greying out product images.
            bool lbintune = false;
            foreach (DataRow dr in loDataTable.Select("managedid<>''"))
            {
                lbintune = true;
            }
            // Set as soon as any row's ihelper_count text differs from its ihelper_realcount text.
            // It adds one button column and one parenthesised count column, both in the header and
            // in every row, so the two stay aligned.
            bool lbMultipleVersions = false;
            foreach (DataRow dr in loDataTable.Rows)
            {
                if (dr["ihelper_count"].ToString() != dr["ihelper_realcount"].ToString())
                {
                    lbMultipleVersions = true;
                    break;
                }
            }
            // Toggled before each row is written, so the first data row gets #eeeeee and later
            // rows alternate with #ffffff.
            string lsBackgroundColor = "#ffffff";
            // The matching closing div is written only under the same condition at the end. Zero
            // or a negative height gives a bare table.
            if (liHeight > 0)
            {
                loStringBuilder.AppendLine("<div style='height: " + liHeight.ToString() + "px; width: 100%; overflow-y: scroll;'>");
            }
            // The header cells line up with the row cells below. The four leading blank cells sit
            // over the four icon cells, and the eight zero-width cells sit over the hidden ID
            // cells.
            loStringBuilder.AppendLine("<table style='width: 100%;' class='gridsearchtable lazyload'>");
            loStringBuilder.AppendLine("<tr>");
            loStringBuilder.AppendLine("<td></td>");
            loStringBuilder.AppendLine("<td></td>");
            loStringBuilder.AppendLine("<td></td>");
            loStringBuilder.AppendLine("<td></td>");
            loStringBuilder.AppendLine("<td style='vertical-align: top !important;' valign='top'>" + clsString.TranslateItem("lblTitleManufacturer", "global", lsLanguage, ref loMenuDataTable) + "</td>");
            loStringBuilder.AppendLine("<td style='vertical-align: top !important;' valign='top'>" + clsString.TranslateItem("lblTitleProduct", "global", lsLanguage, ref loMenuDataTable) + "</td>");
            loStringBuilder.AppendLine("<td style='vertical-align: top !important;' valign='top'>" + clsString.TranslateItem("lblTitleProductVersion", "global", lsLanguage, ref loMenuDataTable) + "</td>");
            loStringBuilder.AppendLine("<td style='vertical-align: top !important;' valign='top'>Verfügbare Version</td>");
            loStringBuilder.AppendLine("<td></td>");
            loStringBuilder.AppendLine("<td></td>");
            loStringBuilder.AppendLine("<td style='width: 0px;'></td>");
            loStringBuilder.AppendLine("<td style='width: 0px;'></td>");
            loStringBuilder.AppendLine("<td style='width: 0px;'></td>");
            loStringBuilder.AppendLine("<td style='width: 0px;'></td>");
            loStringBuilder.AppendLine("<td style='width: 0px;'></td>");
            loStringBuilder.AppendLine("<td style='width: 0px;'></td>");
            loStringBuilder.AppendLine("<td style='width: 0px;'></td>");
            loStringBuilder.AppendLine("<td style='width: 0px;'></td>");
            loStringBuilder.AppendLine("<td></td>");
            // Header placeholder for the upload button cell that rows write only in
            // multiple-versions mode.
            if (lbMultipleVersions)
            {
                loStringBuilder.AppendLine("<td></td>");
            }
            loStringBuilder.AppendLine("<td style='vertical-align; top;' valign='top'>CVE</td>");
            // Header for the parenthesised ihelper_count cell that rows also write only in this
            // mode.
            if (lbMultipleVersions)
            {
                loStringBuilder.AppendLine("<td style='text-align: right; padding-right: 4px; vertical-align; top;' valign='top'>Ungef.</td>");
            }
            loStringBuilder.AppendLine("<td style='text-align: right; padding-right: 4px; vertical-align: top !important;' valign='top'>Anzahl Inst.<br />dieser Version</td>");
            loStringBuilder.AppendLine("<td style='text-align: right; padding-right: 4px; vertical-align: top !important;' valign='top'>Anzahl Inst.<br />anderer Versionen</td>");
            loStringBuilder.AppendLine("<td style='text-align: right; padding-right: 4px; vertical-align: top !important;' valign='top'>Total Inst.<br />dieser Software</td>");
            loStringBuilder.AppendLine("</tr>");

            // The empty filter keeps every row. The sort order follows the data type of the
            // ihelper_realcount column.
            foreach (DataRow dr in loDataTable.Select("", "ihelper_realcount desc"))
            {
                if (lsBackgroundColor == "#eeeeee")
                {
                    lsBackgroundColor = "#ffffff";
                }
                else
                {
                    lsBackgroundColor = "#eeeeee";
                }
                // Collects "id#releasename|" for every other row with the same softwareid but a
                // different releaseid. Two such rows with ids 7 and 9 and releases 1.0 and 2.0
                // give "7#1.0|9#2.0|", with a trailing bar. No matches give an empty string. The
                // result is sent to the dialogs as otherappids.
                string lsHashedIds = "";
                // Single quotes in the values are doubled so they stay inside the quoted literals
                // of the DataTable filter expression.
                foreach (DataRow drId in loDataTable.Select("softwareid='" + dr["softwareid"].ToString().Replace("'", "''") + "' and [releaseid]<>'" + dr["releaseid"].ToString().Replace("'", "''") + "'"))
                {
                    lsHashedIds += drId["id"].ToString() + "#" + drId["shelper_releasename"].ToString() + "|";
                }
                loStringBuilder.AppendLine("<tr style='background-color: " + lsBackgroundColor + "; height: 36px;'>");
                string lsFilterString = "";
                // Greys out the product image only when some row in the table is managed and this
                // row has neither a releaseid nor a managedid.
                if (lbintune && dr["releaseid"].ToString() == "" && dr["managedid"].ToString() == "")
                {
                    lsFilterString = " class='desaturate' ";
                }
                // The default icon is kept for any category other than the four checked below.
                // Each check compares against a different literal, so at most one replaces it.
                string lsImageString = "/fragments2/content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg";
                if (dr["category"].ToString() == "prereq")
                {
                    lsImageString = "/fragments2/Content/images/prerequisite.svg";
                }
                if (dr["category"].ToString() == "driver")
                {
                    lsImageString = "/fragments2/Content/images/packagetype01463bf3-2e83-4951-9048-7a6e0885394c.svg";
                }
                if (dr["category"].ToString() == "base")
                {
                    lsImageString = "/fragments2/Content/images/coresoftware.svg";
                }
                if (dr["category"].ToString() == "hidden")
                {
                    lsImageString = "/fragments2/Content/images/packagetype6f3dc853-213a-4730-83ec-42267e234ae3.svg";
                }
                // The raw category value is also stored, HTML-encoded, in a category attribute on
                // the cell.
                loStringBuilder.AppendLine("<td style='width: 36px;' category='" + WebUtility.HtmlEncode(dr["category"].ToString()) + "'><img src='" + lsImageString + "' style='width: 24px; height: 24px;' /></td>");

                // Because managedid is checked after originalsoftwareid, a row with both shows the
                // managed icon.
                string lsAdditionalImageString = "/fragments2/content/images/packagetype074F1E15-EB41-4994-8F78-70E7E0578A2B.svg";
                if (dr["originalsoftwareid"].ToString() != "")
                {
                    lsAdditionalImageString = "/fragments2/Content/images/iconglobe.svg";
                }
                if (dr["managedid"].ToString() != "")
                {
                    lsAdditionalImageString = "/fragments2/content/images/intune.svg";
                }
                loStringBuilder.AppendLine("<td style='width: 36px;'><img src='" + lsAdditionalImageString + "' style='width: 24px; height: 24px;' /></td>");

                // updateimageurl is inserted as markup, while update goes into an encoded
                // attribute.
                loStringBuilder.AppendLine("<td style='width: 36px;' update='" + WebUtility.HtmlEncode(dr["update"].ToString()) + "'>" + dr["updateimageurl"].ToString() + "</td>");

                string lsImageURL = dr["imageurl"].ToString();
                // The comparison is case-insensitive through ToLower. An image URL naming this
                // package-type file is replaced by a transparent image, and the rest of the cell
                // is unchanged.
                if (lsImageURL.ToLower().Contains("packagetype074f1e15-eb41-4994-8f78-70e7e0578a2b.svg"))
                {
                    lsImageURL = "/fragments2/content/images/transparent.png";
                }
                // lsFilterString, when set, adds the desaturate class to this image only.
                loStringBuilder.AppendLine("<td style='width: 36px;'><img src='" + WebUtility.HtmlEncode(lsImageURL) + "' style='width: 32px; height: 32px;' " + lsFilterString + " /></td>");
                // The tooltip shows shelper_originalpublisher, and the visible text shows
                // shelper_manufacturer.
                loStringBuilder.AppendLine("<td title='" + WebUtility.HtmlEncode(dr["shelper_originalpublisher"].ToString()) + "'>" + WebUtility.HtmlEncode(dr["shelper_manufacturer"].ToString()) + "</td>");
                // The tooltip joins the original display name and version with a colon.
                // shelper_searchtag is appended after the div as markup.
                loStringBuilder.AppendLine("<td tag='x'><div title='" + WebUtility.HtmlEncode(dr["shelper_originaldisplayname"].ToString() + ":" + dr["shelper_originaldisplayversion"].ToString()) + "' >" + WebUtility.HtmlEncode(dr["shelper_product"].ToString()) + "</div>" + dr["shelper_searchtag"].ToString() + "</td>");
                loStringBuilder.AppendLine("<td style='text-align: right; padding-right: 4px;'>" + WebUtility.HtmlEncode(dr["shelper_releasename"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td style='text-align: right; padding-right: 4px;'>" + WebUtility.HtmlEncode(dr["shelper_publicreleasename"].ToString()) + "</td>");
                // The edit button exists only for rows with a releaseid. Its payload is
                // single-quoted attribute, then double-quoted JavaScript string, then JSON with \"
                // around keys and values, with role fixed at 90.
                if (dr["releaseid"].ToString() != "")
                {
                    loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='propertybuttonclick(event,\"{\\\"clientid\\\":\\\"" + EncodeSoftwareDialogValue(lsClientId) + "\\\",\\\"deployid\\\":\\\"" + EncodeSoftwareDialogValue(dr["deployid"].ToString()) + "\\\",\\\"action\\\":\\\"edit\\\",\\\"role\\\":\\\"" + 90 + "\\\",\\\"language\\\":\\\"" + EncodeSoftwareDialogValue(lsLanguage) + "\\\"}\")' ><img src='/fragments2/Content/images/edit.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref loMenuDataTable) + "' style='width: 22px; height: 22px;' /></div></td>");
                }
                else
                {
                    // An empty cell keeps the column count equal to rows that have the button.
                    loStringBuilder.AppendLine("<td style='width: 36px;'></td>");
                }
                // The picker button is shown when either detectedid or managedid is present. With
                // only managedid present it uses the grey icon.
                if (dr["detectedid"].ToString() == "" && dr["managedid"].ToString() == "")
                {
                    loStringBuilder.AppendLine("<td style='width: 36px;'>&nbsp;</td>");
                }
                else
                {
                    string lsPickerImage = "categorise.svg";
                    if (dr["detectedid"].ToString() == "")
                    {
                        lsPickerImage = "categorise_gray.svg";
                    }
                    loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + EncodeSoftwareDialogValue(lsClientId) + "\\\",\\\"detectedappid\\\":\\\"" + EncodeSoftwareDialogValue(dr["detectedid"].ToString()) + "\\\",\\\"managedappid\\\":\\\"" + EncodeSoftwareDialogValue(dr["managedid"].ToString()) + "\\\",\\\"otherappids\\\":\\\"" + EncodeSoftwareDialogValue(lsHashedIds) + "\\\",\\\"releaseid\\\":\\\"" + EncodeSoftwareDialogValue(dr["releaseid"].ToString()) + "\\\",\\\"releasename\\\":\\\"" + EncodeSoftwareDialogValue(dr["shelper_releasename"].ToString()) + "\\\",\\\"softwareid\\\":\\\"" + EncodeSoftwareDialogValue(dr["softwareid"].ToString()) + "\\\",\\\"product\\\":\\\"" + EncodeSoftwareDialogValue(dr["shelper_originaldisplayname"].ToString()) + "\\\",\\\"manufacturer\\\":\\\"" + EncodeSoftwareDialogValue(dr["shelper_originalpublisher"].ToString()) + "\\\",\\\"guidelineid\\\":\\\"" + EncodeSoftwareDialogValue(lsGuidelineId) + "\\\",\\\"originalid\\\":\\\"" + EncodeSoftwareDialogValue(dr["originalsoftwareid"].ToString()) + "\\\",\\\"hashedid\\\":\\\"" + EncodeSoftwareDialogValue(dr["hashedid"].ToString()) + "\\\",\\\"language\\\":\\\"" + EncodeSoftwareDialogValue(lsLanguage) + "\\\"}\",\"pickDetectedAppDialog\",false)' ><img src='/fragments2/Content/images/" + lsPickerImage + "' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref loMenuDataTable) + "' style='width: 22px; height: 22px;' /></div></td>");
                }

                // These eight zero-width, overflow-hidden cells keep the row's IDs in the markup.
                // The title attribute names each field. Two cells also carry computer id lists as
                // attributes.
                loStringBuilder.AppendLine("<td><div style='width: 0px; height: 48px; overflow: hidden;' title='type'>" + WebUtility.HtmlEncode(dr["type"].ToString()) + "</div></td>");
                loStringBuilder.AppendLine("<td><div style='width: 0px; height: 24px; overflow: hidden;' title='hashedid'>" + WebUtility.HtmlEncode(dr["hashedid"].ToString()) + "</div></td>");
                loStringBuilder.AppendLine("<td><div style='width: 0px; height: 24px; overflow: hidden;' detectedcomputerids='" + WebUtility.HtmlEncode(dr["shelper_detectedcomputerids"].ToString()) + "' title='detectedid'>" + WebUtility.HtmlEncode(dr["detectedid"].ToString()) + "</div></td>");
                loStringBuilder.AppendLine("<td><div style='width: 0px; height: 24px; overflow: hidden;' assignedcomputerids='" + WebUtility.HtmlEncode(dr["shelper_assignedcomputerids"].ToString()) + "'title='managedid'>" + WebUtility.HtmlEncode(dr["managedid"].ToString()) + "</div></td>");
                loStringBuilder.AppendLine("<td><div style='width: 0px; height: 24px; overflow: hidden;' title='updatetomanagedid'>" + WebUtility.HtmlEncode(dr["updatetomanagedid"].ToString()) + "</div></td>");
                loStringBuilder.AppendLine("<td><div style='width: 0px; height: 24px; overflow: hidden;' title='releaseid'>" + WebUtility.HtmlEncode(dr["releaseid"].ToString()) + "</div></td>");
                loStringBuilder.AppendLine("<td><div style='width: 0px; height: 24px; overflow: hidden;' title='softwareid'>" + WebUtility.HtmlEncode(dr["softwareid"].ToString()) + "</div></td>");
                loStringBuilder.AppendLine("<td><div style='width: 0px; height: 24px; overflow: hidden;' title='originalid'>" + WebUtility.HtmlEncode(dr["originalsoftwareid"].ToString()) + "</div></td>");
                // Same flag as the header, so this cell is written whenever that header
                // placeholder exists.
                if (lbMultipleVersions)
                {
                    string lsPickerImage = "upload.svg";
                    if (dr["managedid"].ToString() != "")
                    {
                        lsPickerImage = "host_n.svg";
                    }
                    loStringBuilder.AppendLine("<td style='width: 36px;'>");
                    // Inside the cell, the upload button needs update other than "autoupdate",
                    // hidden other than "hidden", and an updatetomanagedid or managedid. Otherwise
                    // the cell stays empty. The icon is host_n.svg when managedid is set.
                    if (dr["update"].ToString() != "autoupdate" && dr["hidden"].ToString() != "hidden")
                    {
                        if (dr["updatetomanagedid"].ToString() != "" || dr["managedid"].ToString() != "")
                        {
                            loStringBuilder.AppendLine("<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + EncodeSoftwareDialogValue(lsClientId) + "\\\",\\\"detectedappid\\\":\\\"" + EncodeSoftwareDialogValue(dr["detectedid"].ToString()) + "\\\",\\\"otherappids\\\":\\\"" + EncodeSoftwareDialogValue(lsHashedIds) + "\\\",\\\"releaseid\\\":\\\"" + EncodeSoftwareDialogValue(dr["releaseid"].ToString()) + "\\\",\\\"releasename\\\":\\\"" + EncodeSoftwareDialogValue(dr["shelper_releasename"].ToString()) + "\\\",\\\"softwareid\\\":\\\"" + EncodeSoftwareDialogValue(dr["softwareid"].ToString()) + "\\\",\\\"product\\\":\\\"" + EncodeSoftwareDialogValue(dr["shelper_originaldisplayname"].ToString()) + "\\\",\\\"manufacturer\\\":\\\"" + EncodeSoftwareDialogValue(dr["shelper_originalpublisher"].ToString()) + "\\\",\\\"guidelineid\\\":\\\"" + EncodeSoftwareDialogValue(lsGuidelineId) + "\\\",\\\"originalid\\\":\\\"" + EncodeSoftwareDialogValue(dr["originalsoftwareid"].ToString()) + "\\\",\\\"hashedid\\\":\\\"" + EncodeSoftwareDialogValue(dr["hashedid"].ToString()) + "\\\",\\\"language\\\":\\\"" + EncodeSoftwareDialogValue(lsLanguage) + "\\\"}\",\"intuneUploadDialog\",false)' ><img src='/fragments2/Content/images/" + lsPickerImage + "' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref loMenuDataTable) + "' style='width: 22px; height: 22px;' /></div>");
                        }
                    }
                    loStringBuilder.AppendLine("</td>");
                }

                // The info button for the managed item sends only the client id, managedid as
                // itemid, and the language. Rows without managedid get an empty cell instead.
                if (dr["managedid"].ToString() != "")
                {
                    loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + EncodeSoftwareDialogValue(lsClientId) + "\\\",\\\"itemid\\\":\\\"" + EncodeSoftwareDialogValue(dr["managedid"].ToString()) + "\\\",\\\"language\\\":\\\"" + EncodeSoftwareDialogValue(lsLanguage) + "\\\"}\",\"intuneInfoDialog\",false)' ><img src='/fragments2/Content/images/intune.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref loMenuDataTable) + "' style='width: 22px; height: 22px;' /></div></td>");
                }
                else
                {
                    loStringBuilder.AppendLine("<td style='width: 36px;'></td>");
                }
                // The CVE link is shown only when shelper_cve is non-empty. The URL, rating and
                // identifier are each HTML-encoded. target='_new' names a browser window, so later
                // clicks reuse that window.
                if (dr["shelper_cve"].ToString() == "")
                {
                    loStringBuilder.AppendLine("<td></td>");
                }
                else
                {
                    loStringBuilder.AppendLine("<td><a href='" + WebUtility.HtmlEncode(dr["shelper_cveurl"].ToString()) + "' target='_new'>" + WebUtility.HtmlEncode(dr["shelper_cverating"].ToString()) + ": " + WebUtility.HtmlEncode(dr["shelper_cve"].ToString()) + "</a></td>");
                }
                if (lbMultipleVersions)
                {
                    // Parenthesised ihelper_count, shown only in multiple-versions mode, under the
                    // header written under the same condition.
                    loStringBuilder.AppendLine("<td style='text-align: right; width: 100px;'>(" + dr["ihelper_count"].ToString() + ")</td>");
                }
                // The three counts are written as their ToString text, without encoding.
                loStringBuilder.AppendLine("<td style='text-align: right; width: 100px;'>" + dr["ihelper_realcount"].ToString() + "</td>");
                loStringBuilder.AppendLine("<td style='text-align: right; width: 100px;'>" + dr["ihelper_realcountother"].ToString() + "</td>");
                loStringBuilder.AppendLine("<td style='text-align: right; width: 100px;'>" + dr["ihelper_realcounttotal"].ToString() + "</td>");
                // Every row ends with this info button. Its payload adds shelper_computerids and
                // shelper_othercomputerids to the ids sent by the other dialogs.
                loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + EncodeSoftwareDialogValue(lsClientId) + "\\\",\\\"detectedappid\\\":\\\"" + EncodeSoftwareDialogValue(dr["detectedid"].ToString()) + "\\\",\\\"managedid\\\":\\\"" + EncodeSoftwareDialogValue(dr["managedid"].ToString()) + "\\\",\\\"otherappids\\\":\\\"" + EncodeSoftwareDialogValue(lsHashedIds) + "\\\",\\\"releaseid\\\":\\\"" + EncodeSoftwareDialogValue(dr["releaseid"].ToString()) + "\\\",\\\"releasename\\\":\\\"" + EncodeSoftwareDialogValue(dr["shelper_releasename"].ToString()) + "\\\",\\\"softwareid\\\":\\\"" + EncodeSoftwareDialogValue(dr["softwareid"].ToString()) + "\\\",\\\"product\\\":\\\"" + EncodeSoftwareDialogValue(dr["shelper_originaldisplayname"].ToString()) + "\\\",\\\"manufacturer\\\":\\\"" + EncodeSoftwareDialogValue(dr["shelper_originalpublisher"].ToString()) + "\\\",\\\"computerids\\\":\\\"" + EncodeSoftwareDialogValue(dr["shelper_computerids"].ToString()) + "\\\",\\\"othercomputerids\\\":\\\"" + EncodeSoftwareDialogValue(dr["shelper_othercomputerids"].ToString()) + "\\\",\\\"guidelineid\\\":\\\"" + EncodeSoftwareDialogValue(lsGuidelineId) + "\\\",\\\"language\\\":\\\"" + EncodeSoftwareDialogValue(lsLanguage) + "\\\"}\",\"intuneShowDetectedAppInfoDialog\",false)' ><img src='/fragments2/Content/images/info.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref loMenuDataTable) + "' style='width: 22px; height: 22px;' /></div></td>");
                loStringBuilder.AppendLine("</tr>");
            }

            loStringBuilder.AppendLine("</table>");
            // Closes the scrolling wrapper only when it was opened, keeping the markup balanced.
            if (liHeight > 0)
            {
                loStringBuilder.AppendLine("</div>");
            }
            return loStringBuilder.ToString();
        }
    }
}
