/*
 * Renders a list of software rows as an HTML fragment: a scrollable table with a localized header,
 * one row per data row, and buttons that open client-side dialogs through jsoncommondialog. Header
 * labels and button titles come from a translation table loaded from menu.xml under the map path,
 * which is passed by ref to clsString.TranslateItem for every lookup. Rows are ordered by device
 * count or by managed date. They are written with alternating backgrounds, icons chosen from the
 * package type, row type and deployment values, and HTML-encoded text cells. The whole result is
 * built in one StringBuilder and returned as a string.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Expects loDataTable to hold every column read below (knownsoftwareid, imgurl,
        /// packagetype, type, manufacturer, shelper_searchtag, product, releasename,
        /// originallatestreleasename, cveid, productcode, managedrawid, deployment, count,
        /// totaldevicesavailable, manageddatetime); a missing one makes the indexer throw on the
        /// first row. lsSort equal to "date" switches the ordering, and any other value, including
        /// null, keeps the device-count order.
        /// </summary>
        public static string reportSoftwareGetHTMLTopInstalledX(DataTable loDataTable, string lsClientId, string lsGuidelineId, string lsSort, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Starts empty so that translation lookups still run when menu.xml is absent or
            // unreadable.
            DataTable loTranslate = new DataTable();
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    // ReadXml infers tables from the file, and the second inferred table holds the
                    // translations. Any failure, such as a file with only one table, is swallowed
                    // and the empty table stays in place.
                    loTranslate = loDataSet.Tables[1].Copy();
                }
                catch { }
            }

            StringBuilder lsResult = new StringBuilder();
            // Defines an img.desaturate class with vendor variants that gray out and brighten an
            // image; later filter lines override earlier ones in browsers that understand them.
            lsResult.AppendLine("<style type='text/css'>");
            lsResult.AppendLine("img.desaturate{");
            lsResult.AppendLine("filter: gray; /* IE */");
            lsResult.AppendLine("-webkit-filter: grayscale(1); /* Old WebKit */");
            lsResult.AppendLine("-webkit-filter: grayscale(100%) brightness(200%); /* New WebKit */");
            lsResult.AppendLine("filter: url(resources.svg#desaturate); /* older Firefox */");
            lsResult.AppendLine("filter: grayscale(100%)  brightness(200%); /* Current draft standard */");
            lsResult.AppendLine("}");
            lsResult.AppendLine("</style>");

            String lsBackground = "#ffffff";
            // Caps the visible height at 600 pixels and scrolls vertically beyond that.
            lsResult.AppendLine("<div style='width: 100%; max-height: 600px; overflow-y: auto;'>");
            lsResult.AppendLine("<table style='width: 100%;' class='gridsearchtable layoutfixed lazyload'>");
            lsResult.AppendLine("<thead>");
            lsResult.AppendLine("<tr style='height: 36px;'>");
            // The header has 15 cells, and every data row below writes exactly 15 cells too, so an
            // added column needs a matching th here.
            lsResult.AppendLine("<th style='width: 40px;'></th>");
            lsResult.AppendLine("<th style='width: 40px;'></th>");
            lsResult.AppendLine("<th style='width: 40px;'></th>");
            lsResult.AppendLine("<th style='width: 40px;'></th>");
            lsResult.AppendLine("<th style='width: 20%;' resize>" + clsString.TranslateItem("lblTitleManufacturer", "global", lsLanguage, ref loTranslate) + "</th>");
            lsResult.AppendLine("<th style='width: 40%;' resize>" + clsString.TranslateItem("lblTitleProduct", "global", lsLanguage, ref loTranslate) + "</th>");
            lsResult.AppendLine("<th style='width: 120px;'>" + clsString.TranslateItem("lblTitleProductVersion", "global", lsLanguage, ref loTranslate) + "</th>");
            lsResult.AppendLine("<th style='width: 120px;'>Latest</th>");
            lsResult.AppendLine("<th style='width: 80px;'>CVE</th>");
            // These three unlabeled headers sit above the product code, categorise button and
            // managed-info button cells.
            lsResult.AppendLine("<th style='width: 40px;'></th>");
            lsResult.AppendLine("<th style='width: 40px;'></th>");
            lsResult.AppendLine("<th style='width: 40px;'></th>");
            lsResult.AppendLine("<th style='width: 70px;' resize>Anzahl</th>");
            lsResult.AppendLine("<th style='width: 100px;' >Datum</th>");
            lsResult.AppendLine("<th style='width: 40px;'></th>");
            lsResult.AppendLine("</tr>");
            lsResult.AppendLine("</thead>");
            lsResult.AppendLine("<tbody>");

            // The default order puts the largest device count first. With "date", the newest
            // managed timestamp leads and device count breaks ties.
            String lsSortString = "totaldevicesavailable desc";
            if (lsSort == "date")
            {
                lsSortString = "ManagedDateTime desc, totaldevicesavailable desc";
            }

            // An empty filter selects every row; the sort string uses DataTable expression syntax.
            DataRow[] loDR = loDataTable.Select("", lsSortString);
            foreach (DataRow loDataRow in loDR)
            {
                // The background starts at #ffffff, so the first row gets #eeeeee and rows
                // alternate from there.
                if (lsBackground == "#eeeeee")
                {
                    lsBackground = "#ffffff";
                }
                else
                {
                    lsBackground = "#eeeeee";
                }
                lsResult.AppendLine("<tr style='background-color: " + lsBackground + "; height: 36px;'>");
                lsResult.AppendLine("<td style='width: 40px;'>");
                // Gives each row's checkbox an id of "chk" followed by its encoded
                // knownsoftwareid.
                lsResult.AppendLine("<input type='checkbox' id='chk" + WebUtility.HtmlEncode(loDataRow["knownsoftwareid"].ToString()) + "' />");
                lsResult.AppendLine("</td>");
                lsResult.AppendLine("<td style='width: 40px;'>");
                lsResult.AppendLine("<img src='" + WebUtility.HtmlEncode(loDataRow["imgurl"].ToString()) + "' loading='lazy' style='width: 22px; height: 22px; padding: 6px;'>");
                lsResult.AppendLine("</td>");

                // The raw value is encoded first and then compared in lower case, so "Silent" and
                // "SILENT" both match. Once a branch replaces it with an img tag, none of the
                // later comparisons can match, so at most one icon applies. An unrecognized value
                // is shown as encoded text.
                String lsPackageType = WebUtility.HtmlEncode(loDataRow["packagetype"].ToString());
                if (lsPackageType.ToLower() == "silent")
                {
                    lsPackageType = "<img src='/fragments2/content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg' style='width: 22px; height: 22px; padding: 6px;' title='" + loDataRow["packagetype"].ToString() + "' />";
                }
                if (lsPackageType.ToLower() == "ios")
                {
                    lsPackageType = "<img src='/fragments2/content/images/apple.svg' style='width: 22px; height: 22px; padding: 6px;' title='" + loDataRow["packagetype"].ToString() + "' />";
                }
                // macos uses the same apple icon as ios.
                if(lsPackageType.ToLower()=="macos")
                {
                    lsPackageType = "<img src='/fragments2/content/images/apple.svg' style='width: 22px; height: 22px; padding: 6px;' title='" + loDataRow["packagetype"].ToString() + "' />";
                }
                if (lsPackageType.ToLower() == "android")
                {
                    lsPackageType = "<img src='/fragments2/content/images/android.svg' style='width: 22px; height: 22px; padding: 6px;' title='" + loDataRow["packagetype"].ToString() + "' />";
                }
                if (lsPackageType.ToLower() == "msstore")
                {
                    lsPackageType = "<img src='/fragments2/content/images/msstore.svg' style='width: 22px; height: 22px; padding: 6px;' title='" + loDataRow["packagetype"].ToString() + "' />";
                }
                lsResult.AppendLine("<td style='width: 40px; overflow: hidden;'>"+lsPackageType+"</td>");

                lsResult.AppendLine("<td style='width: 40px;'>");
                // Uses an exact, case-sensitive comparison: "detected" shows the registry icon,
                // "merged" the gray accept icon, and any other value, including an empty one, the
                // intune icon.
                if (loDataRow["type"].ToString() == "detected")
                {
                    lsResult.AppendLine("<img src='/fragments2/content/images/registry.svg' style='width: 22px; height: 22px; padding: 6px;'>");
                }
                else
                {
                    if (loDataRow["type"].ToString() == "merged")
                    {
                        lsResult.AppendLine("<img src='/fragments2/content/images/accept_gray.svg' style='width: 22px; height: 22px; padding: 6px;'>");
                    }
                    else
                    {
                        lsResult.AppendLine("<img src='/fragments2/content/images/intune.svg' style='width: 22px; height: 22px; padding: 6px;'>");
                    }
                }
                lsResult.AppendLine("</td>");

                // Manufacturer and search tag are joined with no separator before being encoded
                // into one cell.
                lsResult.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["manufacturer"].ToString()+loDataRow["shelper_searchtag"].ToString()) + "</td>");
                lsResult.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["product"].ToString()) + "</td>");
                lsResult.AppendLine("<td style='text-align: right;'>" + WebUtility.HtmlEncode(loDataRow["releasename"].ToString()) + "</td>");
                //Latest
                lsResult.AppendLine("<td style='text-align: right;'>" + WebUtility.HtmlEncode(loDataRow["originallatestreleasename"].ToString()) + "</td>");
                //cveid
                lsResult.AppendLine("<td style='text-align: right;'>" + WebUtility.HtmlEncode(loDataRow["cveid"].ToString()) + "</td>");
                //productcode
                lsResult.AppendLine("<td style='text-align: right;'>" + WebUtility.HtmlEncode(loDataRow["productcode"].ToString()) + "</td>");
                // Merged rows get the colored categorise icon, and all others the gray variant.
                String lsCategoriseImage = "categorise_gray.svg";
                if (loDataRow["type"].ToString() == "merged")
                {
                    lsCategoriseImage = "categorise.svg";
                }
                // The C# escapes produce \" sequences, so the onclick attribute holds a JavaScript
                // string literal containing a JSON object with clientid, knownsoftwareid,
                // guidelineid and language. jsoncommondialog receives it together with the dialog
                // name categorizeKnownSoftwareDialog.
                lsResult.AppendLine("<td style='width: 40px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"knownsoftwareid\\\":\\\"" + loDataRow["knownsoftwareid"].ToString() + "\\\",\\\"guidelineid\\\":\\\"" + lsGuidelineId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"categorizeKnownSoftwareDialog\",false)' ><img src='/fragments2/Content/images/" + lsCategoriseImage + "' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref loTranslate) + "' style='width: 22px; height: 22px;' /></div></td>");

                // Rows with a managedrawid get an info button whose dialog depends on deployment:
                // exactly "sccm" opens sccmInfoDialog, and any other value opens intuneInfoDialog.
                // Both pass managedrawid as itemid.
                if (loDataRow["managedrawid"].ToString() != "")
                {
                    if (loDataRow["deployment"].ToString() == "sccm")
                    {
                        lsResult.AppendLine("<td style='width: 40px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"itemid\\\":\\\"" + loDataRow["managedrawid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"sccmInfoDialog\",false)' ><img src='/fragments2/Content/images/sccm.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref loTranslate) + "' style='width: 22px; height: 22px;' /></div></td>");
                    }
                    else
                    {
                        lsResult.AppendLine("<td style='width: 40px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"itemid\\\":\\\"" + loDataRow["managedrawid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"intuneInfoDialog\",false)' ><img src='/fragments2/Content/images/intune.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref loTranslate) + "' style='width: 22px; height: 22px;' /></div></td>");
                    }
                }
                else
                {
                    // The empty cell keeps the row at 15 cells when no managed id exists.
                    lsResult.AppendLine("<td style='width: 40px;'></td>");
                }

                // A DBNull value turns into an empty string with ToString, so a null
                // totaldevicesavailable falls back to the parenthesized count. For count 5 and no
                // device total the cell shows "(5)", while a device total of 12 shows "12".
                String lsCount = "("+loDataRow["count"].ToString()+")";
                if(loDataRow["totaldevicesavailable"].ToString()!="")
                {
                    lsCount = loDataRow["totaldevicesavailable"].ToString();
                }
                lsResult.AppendLine("<td style='text-align: right;'>" + WebUtility.HtmlEncode(lsCount) + "</td>");
                String lsDateTime = "";
                try
                {
                    // The value is parsed with the current culture and written as two-digit day,
                    // month and year plus 24-hour time. An empty or unparsable value throws, the
                    // exception is swallowed, and the cell stays empty.
                    lsDateTime = Convert.ToDateTime(loDataRow["manageddatetime"].ToString()).ToString("dd.MM.yy HH:mm");
                }
                catch
                {
                }
                lsResult.AppendLine("<td style='text-align: right;'>"+lsDateTime+"</td>");
                // Sends the same payload as the categorise button but opens
                // showKnownSoftwareInfoDialog.
                lsResult.AppendLine("<td style='width: 40px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"knownsoftwareid\\\":\\\"" + loDataRow["knownsoftwareid"].ToString() + "\\\",\\\"guidelineid\\\":\\\"" + lsGuidelineId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"showKnownSoftwareInfoDialog\",false)' ><img src='/fragments2/Content/images/info.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref loTranslate) + "' style='width: 22px; height: 22px;' /></div></td>");
                lsResult.AppendLine("</tr>");
            }
            // Closes the body, table and scroll container opened before the loop, so an empty data
            // table still yields a complete table with only the header.
            lsResult.AppendLine("</tbody>");
            lsResult.AppendLine("</table>");
            lsResult.AppendLine("</div>");
            return lsResult.ToString();
        }
    }
}
