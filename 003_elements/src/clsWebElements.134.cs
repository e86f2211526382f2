/*
 * Builds the HTML for a scrollable product grid, one table row per row of the given DataTable,
 * sorted so that rows needing attention come first. Each row shows the product, its dates and
 * public version, then one nested cell per package format and architecture. Each of those cells
 * shows the built version, a highlighted mismatch, or a clickable div that calls a page-side
 * JavaScript function with a JSON payload. Three private helpers do the encoding: htmlText for
 * element text, jsonAttr for values placed inside those JSON payloads, and linkAttr for href
 * values. All state is local to each call, and the markup is built in a single StringBuilder and
 * returned as one string.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms.VisualStyles;
using System.Data.SqlTypes;
using System.Net.NetworkInformation;
using OfficeOpenXml.FormulaParsing.Excel.Functions.DateTime;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using System.Dynamic;
using System.Data.SqlClient;
using System.Net;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns the complete grid markup, including the closing table and scroll div. Every
        /// column this method reads must exist in loDataTable, except the two read inside the
        /// guarded block near the Public cell. A missing column makes the DataRow indexer throw,
        /// and that exception is not caught. lsClientId and lsLanguage are written into every
        /// button payload for every row. An empty loDataTable still yields the outer div, the table
        /// and its header row.
        /// </summary>
        public static string solutionGetHTMLItems(DataTable loDataTable, DataTable loFamilyDownload, DataTable loLanguageTable, string lsClientId, string lsLanguage)
        {
            // The start value differs from "#eeeeee", so the toggle in the loop gives the first
            // row #eeeeee, the second #ffffff, the third #eeeeee again, and so on.
            string lsColor = "@eeeeee";
            StringBuilder lsBuilder = new StringBuilder();

            // The grid scrolls inside a fixed 600px box, so a long product list does not stretch
            // the page.
            lsBuilder.AppendLine("<div style='height: 600px; max-height: 600px; width: 100%; min-width: 100%; overflow-y: scroll;'>");

            lsBuilder.AppendLine("<table style='width: 100%'  class='gridsearchtable' >");

            // The header row has fifteen cells, and every data row below emits its fifteen cells
            // in the same order. A new column has to be added both here and in the loop, or the
            // headers shift against the data.
            lsBuilder.AppendLine("<tr style='height: 36px;'>");
            lsBuilder.AppendLine("<td style='width: 36px;'></td>");
            lsBuilder.AppendLine("<td style='width: 48px;'></td>");
            lsBuilder.AppendLine("<td style='width: 48px;'></td>");
            lsBuilder.AppendLine("<td style='width: 48px;'></td>");
            lsBuilder.AppendLine("<td style='width: 48px;'></td>");
            lsBuilder.AppendLine("<td sytle='width: 46%'>Product</td>");
            lsBuilder.AppendLine("<td style='width: 6%;' class='mobilehide'>Date</td>");
            lsBuilder.AppendLine("<td style='width: 6%;' class='mobilehide'>Public</td>");
            // Each of the four format columns holds a nested one-row table with one cell per
            // architecture. Legacy and MSIX have three (x86, x64, arm64); App-V has x86 and x64;
            // macOS has x64 and arm64.
            lsBuilder.AppendLine("<td style='width: 140px; text-align: center; border-left: 1px solid #777;'>Legacy</td>");
            lsBuilder.AppendLine("<td style='width: 140px; text-align: center; border-left: 1px solid #777;' class='mobilehide'>App-V</td>");
            lsBuilder.AppendLine("<td style='width: 140px; text-align: center; border-left: 1px solid #777;' class='mobilehide'>MSIX</td>");
            lsBuilder.AppendLine("<td style='width: 140px; text-align: center; border-left: 1px solid #777;' class='mobilehide'>macOS</td>");
            // These three trailing header cells sit above the wrapper-settings link, the delete
            // button and the report link of each data row.
            lsBuilder.AppendLine("<td style='width: 36px;'></div></td>");
            lsBuilder.AppendLine("<td style='width: 36px;'></div></td>");
            lsBuilder.AppendLine("<td style='width: 36px;'></div></td>");
            lsBuilder.AppendLine("</tr>");

            // An empty filter string selects every row, so no row is dropped, only reordered. With
            // desc order, "true" sorts before "false" whether the column holds booleans or
            // strings, so flagged rows come first. Within each group rows go by priority
            // ascending, then by newest shelper_date.
            DataRow[] lltemp = loDataTable.Select("", "bhelper_mustshowbuttonany desc, shelper_priority asc, shelper_date desc");

            // These two values are the same for every row, so they are encoded once here rather
            // than per row.
            string lsClientIdJs = jsonAttr(lsClientId);
            string lsLanguageJs = jsonAttr(lsLanguage);

            foreach (DataRow loRow in lltemp)
            {
                // Flips between the two colours on each row to give zebra striping. The value
                // chosen here is used by the row's opening tag a few lines below.
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }

                // Every button in this row sends the row id as familyid and publicversion as
                // version. That holds for every format cell, even though each cell displays its
                // own format-specific version.
                string lsIdJs = jsonAttr(loRow["id"].ToString());
                string lsVersionJs = jsonAttr(loRow["publicversion"].ToString());

                // A null column value turns into an empty string through ToString, so the icon
                // appears only when the column holds text.
                string lswinget = "";
                if (loRow["wingeturl"].ToString() != "")
                {
                    lswinget = "<img src='/fragments2/Content/images/winget.svg' style='width: 22px; height: 22px; margin: 4px;' />";
                }

                // Same rule as the winget icon: the cve icon appears only when cvesoftware is
                // non-empty.
                string lscve = "";
                if (loRow["cvesoftware"].ToString() != "")
                {
                    lscve = "<img src='/fragments2/Content/images/cve.svg' style='width: 22px; height: 22px; margin: 4px;' />";
                }


                lsBuilder.AppendLine("<tr style='background-color: " + lsColor + "'>");

                // The first cell is a 32px square that is white by default and turns the highlight
                // colour when bhelper_mustshowbuttonany reads "true". Because the sort puts these
                // rows first, the coloured squares collect at the top of the grid.
                string lsAttention = "#ffffff";
                if (loRow["bhelper_mustshowbuttonany"].ToString().ToLower() == "true")
                {
                    lsAttention = "#ffcccc";
                }

                lsBuilder.AppendLine("<td style='width: 36px;'><div style='width: 32px; height: 32px; background-color: " + lsAttention + ";'>&nbsp;</div></td>");

                lsBuilder.AppendLine("<td style='width: 48px;'>" + loRow["shelper_image"].ToString() + "</td>");
                lsBuilder.AppendLine("<td style='width: 48px;'>" + loRow["priority"].ToString() + "</td>");
                lsBuilder.AppendLine("<td style='width: 48px;'>" + lswinget + "</td>");
                lsBuilder.AppendLine("<td style='width: 48px;'>" + lscve + "</td>");
                // The product name is HTML-encoded twice, once for the tooltip and once for the
                // visible text. The fixed 36px height with hidden overflow clips long names, so
                // the tooltip is the only place the full name can be read. The search tag is
                // appended inside the same div, right after the name.
                lsBuilder.AppendLine("<td><div style='height: 36px; max-height: 36px; line-height: 120%; overflow: hidden;' title='" + htmlText(loRow["shelper_product"].ToString()) + "'>" + htmlText(loRow["shelper_product"].ToString()) + loRow["shelper_searchtag"].ToString() + "</div></td>");

                // The default of 2000-01-01 stays in place whenever the column cannot be parsed.
                DateTime loDate = Convert.ToDateTime("2000-01-01");
                try
                {
                    // A null column gives an empty string, which Convert.ToDateTime rejects with
                    // an exception. The empty catch below then keeps the default, so one bad date
                    // never aborts the whole grid. Parsing follows the current culture's date
                    // formats.
                    loDate = Convert.ToDateTime(loRow["shelper_date"].ToString());
                }
                catch
                {

                }

                // The package date gets the same fallback. If it cannot be parsed, any product
                // date more than 32 days after 2000-01-01 will mark the row as stale.
                DateTime loPackageDate = Convert.ToDateTime("2000-01-01");
                try
                {
                    loPackageDate = Convert.ToDateTime(loRow["shelper_packagedate"].ToString());
                }
                catch
                {

                }

                // The date span is highlighted when the package date is more than 32 days older
                // than the product date. For a product date D, a package date of D minus 40 days
                // is highlighted, while D minus 20 days or D minus 32 days is not.
                string lsColorDate = "";
                if (loPackageDate < loDate.AddDays(-32))
                {
                    lsColorDate = "background-color: #ffcccc;";
                }

                // The product date is shown as dd.MM.yy, and the package date appears only in the
                // tooltip, in the same format.
                lsBuilder.AppendLine("<td class='mobilehide' style='text-align: right;' ><span style='" + lsColorDate + "' title='" + loPackageDate.ToString("dd.MM.yy") + "'>" + loDate.ToString("dd.MM.yy") + "</span></td>");

                lsBuilder.AppendLine("<td class='mobilehide' style='text-align: right; padding-right: 4px;'>");
                // The visible Public value is whatever clsString.GetCalculatedVersion returns for
                // publicversion. The raw publicversion is still what the buttons send.
                lsBuilder.AppendLine(clsString.GetCalculatedVersion(loRow["publicversion"].ToString()));
                // If either column is missing from the table, the indexer throws and the catch
                // drops this hidden div, so the cell shows only the public version. When the
                // columns do exist, their encoded text sits in the markup but display:none keeps
                // it out of view.
                try
                {
                    lsBuilder.AppendLine("<div style='display:none'>" + htmlText(loRow["bhelper_mustshowbuttonlegacy"].ToString()) + htmlText(loRow["bhelper_mustshowbuttoncomment"].ToString()) + " </div>");
                }
                catch
                {

                }

                lsBuilder.AppendLine("</td>");

                lsBuilder.AppendLine("<td class='mobilehide' style='text-align: center; border-left: 1px solid #777;'>");

                // Each architecture cell below decides between four outcomes. If not required, it
                // shows "-". If required and the version matches, it shows the version. If
                // required, mismatched and without recorded issues, it shows a button. A "store"
                // override applies to legacy cells only.
                lsBuilder.AppendLine("<table style='width: 100%;'><tr>");

                lsBuilder.AppendLine("<td>");
                // Flags are compared as lowercased text, so a boolean column ("True") and a string
                // column ("true") both work. A null value reads as an empty string and counts as
                // not required.
                if (loRow["bhelper_requiredlegacyx86"].ToString().ToLower() == "true")
                {

                    string lsBackground = "background-color: transparent;";
                    // The background turns the highlight colour only on an explicit "false". A
                    // null match flag is neither true nor false, so it gives no highlight and, by
                    // the check below, no button.
                    if (loRow["bhelper_matchversionlegacyx86"].ToString().ToLower() == "false")
                    {
                        lsBackground = "background-color: #ffcccc;";
                    }

                    // The default cell shows the encoded version, with the version and issues text
                    // joined in the tooltip. Its width is 54px plus 5px padding on each side,
                    // which makes 64px. That matches the 64px "-" placeholder and keeps the column
                    // steady from row to row.
                    string lsDiv = "<div style='max-width: 54px; width: 54px; min-width: 54px; padding: 5px; overflow: hidden; " + lsBackground + "' title='" + htmlText(loRow["shelper_versionlegacyx86"].ToString()) + " " + htmlText(loRow["shelper_issueslegacyx86"].ToString()) + "'>" + htmlText(loRow["shelper_versionlegacyx86"].ToString()) + "&nbsp;</div>";

                    // A button replaces the version only when the version mismatches and no issues
                    // text is recorded. Non-empty issues text suppresses the button, though the
                    // highlight and the tooltip remain.
                    if (loRow["bhelper_matchversionlegacyx86"].ToString().ToLower() == "false" && loRow["shelper_issueslegacyx86"].ToString() == "")
                    {

                        // Only the legacy x86 and x64 cells check bhelper_multibuild. When it is
                        // set, the "..." div opens jsoncommondialog with
                        // "solutionShowMultilanguage" instead of calling create directly.
                        if (loRow["bhelper_multibuild"].ToString().ToLower() == "true")
                        {
                            // The payload is JSON written inside a double-quoted JavaScript
                            // string, inside a single-quoted onclick attribute. That is why each
                            // JSON quote appears as \\\" in C#, which becomes \" in the emitted
                            // JavaScript. The interpolated values come from jsonAttr, which
                            // escapes for all three layers.
                            lsDiv = "<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"x86\\\",\\\"format\\\":\\\"legacy\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\",\"solutionShowMultilanguage\",true)' class='divButton' style='width: 62px;'>...</div>";
                        }
                        else if (loRow["bhelper_busylegacyx86"].ToString().ToLower() == "true")
                        {
                            // While the busy flag is set, the button shows a loading gif in place
                            // of its label, but it keeps the same onclick and payload. It stays
                            // clickable.
                            lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"x86\\\",\\\"format\\\":\\\"legacy\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionlegacyx86"].ToString()) + "\" style=\"width: 62px;\"><img src='/fragments2/content/images/ajax-loader.gif' style='width: 22px; height: 22px;' /></div>";
                        }
                        else
                        {
                            // This is the idle form of the same create call, labelled with the
                            // architecture. Its tooltip carries the current version.
                            lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"x86\\\",\\\"format\\\":\\\"legacy\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionlegacyx86"].ToString()) + "\" style=\"width: 62px;\">x86</div>";
                        }
                    }
                    // The store check runs after the version and button logic, so for store media
                    // it replaces whatever was chosen, even a button. It runs only when the cell
                    // is required, since the "-" branch is separate.
                    if (loRow["selectmedia"].ToString() == "store")
                    {
                        lsDiv = "<div style='width: 62px; text-align: center;'>store</div>";
                    }


                    lsBuilder.AppendLine(lsDiv);
                }
                else
                {
                    // This placeholder is 64px wide to line up with the version div (54px plus
                    // 10px padding) in rows that do have this architecture.
                    lsBuilder.AppendLine("<div style='max-width: 64px; width: 64px; min-width: 64px; overflow: hidden; text-align: center;'>-</div>");
                }
                lsBuilder.AppendLine("</td>");




                lsBuilder.AppendLine("<td>");
                // The legacy x64 cell follows the x86 rules, with "x64" in the payload and the
                // label. Its multibuild and busy choices are nested rather than chained, but the
                // outcome order is the same.
                if (loRow["bhelper_requiredlegacyx64"].ToString().ToLower() == "true")
                {

                    string lsBackground = "background-color: transparent;";
                    if (loRow["bhelper_matchversionlegacyx64"].ToString().ToLower() == "false")
                    {
                        lsBackground = "background-color: #ffcccc;";
                    }

                    string lsDiv = "<div style='max-width: 54px; width: 54px; min-width: 54px; padding: 5px; overflow: hidden; " + lsBackground + "' title='" + htmlText(loRow["shelper_versionlegacyx64"].ToString()) + " " + htmlText(loRow["shelper_issueslegacyx64"].ToString()) + "'>" + htmlText(loRow["shelper_versionlegacyx64"].ToString()) + "&nbsp;</div>";

                    if (loRow["bhelper_matchversionlegacyx64"].ToString().ToLower() == "false" && loRow["shelper_issueslegacyx64"].ToString() == "")
                    {

                        if (loRow["bhelper_multibuild"].ToString().ToLower() == "true")
                        {
                            // The multibuild dialog for x64 receives the same payload as x86,
                            // apart from the architecture value.
                            lsDiv = "<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"x64\\\",\\\"format\\\":\\\"legacy\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\",\"solutionShowMultilanguage\",true)' class='divButton' style='width: 62px;'>...</div>";
                        }
                        else
                        {
                            if (loRow["bhelper_busylegacyx64"].ToString().ToLower() == "true")
                            {
                                lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"x64\\\",\\\"format\\\":\\\"legacy\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionlegacyx64"].ToString()) + "\" style=\"width: 62px\"><img src='/fragments2/content/images/ajax-loader.gif' style='width: 22px; height: 22px;' /></div>";
                            }
                            else
                            {
                                lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"x64\\\",\\\"format\\\":\\\"legacy\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionlegacyx64"].ToString()) + "\" style=\"width: 62px\">x64</div>";
                            }
                        }
                    }

                    if (loRow["selectmedia"].ToString() == "store")
                    {
                        lsDiv = "<div style='width: 62px; text-align: center;'>store</div>";
                    }

                    lsBuilder.AppendLine(lsDiv);
                }
                else
                {
                    lsBuilder.AppendLine("<div style='max-width: 64px; width: 64px; min-width: 64px; overflow: hidden; text-align: center;'>-</div>");
                }
                lsBuilder.AppendLine("</td>");



                lsBuilder.AppendLine("<td>");
                // The legacy arm64 cell has no multibuild branch. A mismatch without issues text
                // always gives a create button or its spinner form.
                if (loRow["bhelper_requiredlegacyarm64"].ToString().ToLower() == "true")
                {

                    string lsBackground = "background-color: transparent;";
                    if (loRow["bhelper_matchversionlegacyarm64"].ToString().ToLower() == "false")
                    {
                        lsBackground = "background-color: #ffcccc;";
                    }

                    string lsDiv = "<div style='max-width: 54px; width: 54px; min-width: 54px; padding: 5px; overflow: hidden; " + lsBackground + "' title='" + htmlText(loRow["shelper_versionlegacyarm64"].ToString()) + " " + htmlText(loRow["shelper_issueslegacyarm64"].ToString()) + "'>" + htmlText(loRow["shelper_versionlegacyarm64"].ToString()) + "&nbsp;</div>";

                    if (loRow["bhelper_matchversionlegacyarm64"].ToString().ToLower() == "false" && loRow["shelper_issueslegacyarm64"].ToString() == "")
                    {
                        if (loRow["bhelper_busylegacyx64"].ToString().ToLower() == "true")
                        {
                            lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"arm64\\\",\\\"format\\\":\\\"legacy\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionlegacyarm64"].ToString()) + "\" style=\"width: 62px\"><img src='/fragments2/content/images/ajax-loader.gif' style='width: 22px; height: 22px;' /></div>";
                        }
                        else
                        {
                            lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"arm64\\\",\\\"format\\\":\\\"legacy\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionlegacyarm64"].ToString()) + "\" style=\"width: 62px\">arm64</div>";
                        }
                    }

                    // The store override applies to arm64 as well, so all three legacy cells read
                    // "store" for store media.
                    if (loRow["selectmedia"].ToString() == "store")
                    {
                        lsDiv = "<div style='width: 62px; text-align: center;'>store</div>";
                    }

                    lsBuilder.AppendLine(lsDiv);
                }
                else
                {
                    lsBuilder.AppendLine("<div style='max-width: 64px; width: 64px; min-width: 64px; overflow: hidden; text-align: center;'>-</div>");
                }

                lsBuilder.AppendLine("</td>");

                lsBuilder.AppendLine("</tr>");
                lsBuilder.AppendLine("</table>");

                lsBuilder.AppendLine("</td>");

                // The App-V column has two cells, x86 and x64, with "appv" as the format. Its
                // cells have no multibuild branch and no store override, so store media still
                // shows versions or buttons here.
                lsBuilder.AppendLine("<td class='mobilehide' style='text-align: center; border-left: 1px solid #777;'>");

                lsBuilder.AppendLine("<table style='width: 100%;'><tr>");

                lsBuilder.AppendLine("<td>");
                // The App-V x86 cell follows the same required, match, issues and busy rules as
                // the legacy cells.
                if (loRow["bhelper_requiredappvx86"].ToString().ToLower() == "true")
                {

                    string lsBackground = "background-color: transparent;";
                    if (loRow["bhelper_matchversionappvx86"].ToString().ToLower() == "false")
                    {
                        lsBackground = "background-color: #ffcccc;";
                    }

                    string lsDiv = "<div style='max-width: 54px; width: 54px; padding: 5px; min-width: 54px; overflow: hidden; " + lsBackground + "' title='" + htmlText(loRow["shelper_versionappvx86"].ToString()) + " " + htmlText(loRow["shelper_issuesappvx86"].ToString()) + "'>" + htmlText(loRow["shelper_versionappvx86"].ToString()) + "&nbsp;</div>";

                    if (loRow["bhelper_matchversionappvx86"].ToString().ToLower() == "false" && loRow["shelper_issuesappvx86"].ToString() == "")
                    {

                        if (loRow["bhelper_busyappvx86"].ToString().ToLower() == "true")
                        {
                            lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"x86\\\",\\\"format\\\":\\\"appv\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionappvx86"].ToString()) + "\" style=\"width: 62px\"><img src='/fragments2/content/images/ajax-loader.gif' style='width: 22px; height: 22px;' /></div>";
                        }
                        else
                        {
                            lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"x86\\\",\\\"format\\\":\\\"appv\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionappvx86"].ToString()) + "\" style=\"width: 62px\">x86</div>";
                        }
                    }

                    lsBuilder.AppendLine(lsDiv);

                }
                else
                {
                    lsBuilder.AppendLine("<div style='max-width: 64px; width: 64px; min-width: 64px; overflow: hidden; text-align: center;'>-</div>");
                }
                lsBuilder.AppendLine("</td>");

                lsBuilder.AppendLine("<td>");
                // The App-V x64 cell mirrors App-V x86 with "x64" in the payload and the label.
                if (loRow["bhelper_requiredappvx64"].ToString().ToLower() == "true")
                {

                    string lsBackground = "background-color: transparent;";
                    if (loRow["bhelper_matchversionappvx64"].ToString().ToLower() == "false")
                    {
                        lsBackground = "background-color: #ffcccc;";
                    }

                    string lsDiv = "<div style='max-width: 54px; width: 54px; min-width: 54px; padding: 5px; overflow: hidden; " + lsBackground + "' title='" + htmlText(loRow["shelper_versionappvx64"].ToString()) + " " + htmlText(loRow["shelper_issuesappvx64"].ToString()) + "'>" + htmlText(loRow["shelper_versionappvx64"].ToString()) + "&nbsp;</div>";

                    if (loRow["bhelper_matchversionappvx64"].ToString().ToLower() == "false" && loRow["shelper_issuesappvx64"].ToString() == "")
                    {

                        if (loRow["bhelper_busyappvx64"].ToString().ToLower() == "true")
                        {
                            lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"x64\\\",\\\"format\\\":\\\"appv\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionappvx64"].ToString()) + "\" style=\"width: 62px\"><img src='/fragments2/content/images/ajax-loader.gif' style='width: 22px; height: 22px;' /></div>";
                        }
                        else
                        {
                            lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"x64\\\",\\\"format\\\":\\\"appv\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionappvx64"].ToString()) + "\" style=\"width: 62px\">x64</div>";
                        }
                    }

                    lsBuilder.AppendLine(lsDiv);

                }
                else
                {
                    lsBuilder.AppendLine("<div style='max-width: 64px; width: 64px; min-width: 64px; overflow: hidden; text-align: center;'>-</div>");
                }
                lsBuilder.AppendLine("</td>");

                lsBuilder.AppendLine("</tr>");
                lsBuilder.AppendLine("</table>");

                lsBuilder.AppendLine("</td>");

                // The MSIX column has three cells (x86, x64, arm64) with "msix" as the format.
                // Like App-V, it has neither a multibuild branch nor a store override.
                lsBuilder.AppendLine("<td class='mobilehide' style='text-align: center; border-left: 1px solid #777;'>");

                lsBuilder.AppendLine("<table style='width: 100%;'><tr>");

                lsBuilder.AppendLine("<td>");
                // The MSIX x86 cell reads only msix-suffixed flags, so its state is independent of
                // the legacy and App-V cells in the same row.
                if (loRow["bhelper_requiredmsixx86"].ToString().ToLower() == "true")
                {

                    string lsBackground = "background-color: transparent;";
                    if (loRow["bhelper_matchversionmsixx86"].ToString().ToLower() == "false")
                    {
                        lsBackground = "background-color: #ffcccc;";
                    }

                    string lsDiv = "<div style='max-width: 54px; width: 54px; min-width: 54px; padding: 5px; overflow: hidden; " + lsBackground + "' title='" + htmlText(loRow["shelper_versionmsixx86"].ToString()) + " " + htmlText(loRow["shelper_issuesmsixx86"].ToString()) + "'>" + htmlText(loRow["shelper_versionmsixx86"].ToString()) + "&nbsp;</div>";

                    if (loRow["bhelper_matchversionmsixx86"].ToString().ToLower() == "false" && loRow["shelper_issuesmsixx86"].ToString() == "")
                    {
                        if (loRow["bhelper_busymsixx86"].ToString().ToLower() == "true")
                        {
                            lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"x86\\\",\\\"format\\\":\\\"msix\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionmsixx86"].ToString()) + "\" style=\"width: 62px\"><img src='/fragments2/content/images/ajax-loader.gif' style='width: 22px; height: 22px;' /></div>";
                        }
                        else
                        {
                            lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"x86\\\",\\\"format\\\":\\\"msix\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionmsixx86"].ToString()) + "\" style=\"width: 62px\">x86</div>";
                        }
                    }

                    lsBuilder.AppendLine(lsDiv);

                }
                else
                {
                    lsBuilder.AppendLine("<div style='max-width: 64px; width: 64px; min-width: 64px; overflow: hidden; text-align: center;'>-</div>");
                }
                lsBuilder.AppendLine("</td>");

                lsBuilder.AppendLine("<td>");
                // The MSIX x64 cell uses the same pattern, with "x64" in the payload.
                if (loRow["bhelper_requiredmsixx64"].ToString().ToLower() == "true")
                {

                    string lsBackground = "background-color: transparent;";
                    if (loRow["bhelper_matchversionmsixx64"].ToString().ToLower() == "false")
                    {
                        lsBackground = "background-color: #ffcccc;";
                    }

                    string lsDiv = "<div style='max-width: 54px; width: 54px; min-width: 54px; padding: 5px; overflow: hidden; " + lsBackground + "' title='" + htmlText(loRow["shelper_versionmsixx64"].ToString()) + " " + htmlText(loRow["shelper_issuesmsixx64"].ToString()) + "'>" + htmlText(loRow["shelper_versionmsixx64"].ToString()) + "&nbsp;</div>";

                    if (loRow["bhelper_matchversionmsixx64"].ToString().ToLower() == "false" && loRow["shelper_issuesmsixx64"].ToString() == "")
                    {

                        if (loRow["bhelper_busymsixx64"].ToString().ToLower() == "true")
                        {
                            lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"x64\\\",\\\"format\\\":\\\"msix\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionmsixx64"].ToString()) + "\" style=\"width: 62px\"><img src='/fragments2/content/images/ajax-loader.gif' style='width: 22px; height: 22px;' /></div>";
                        }
                        else
                        {
                            lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"x64\\\",\\\"format\\\":\\\"msix\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionmsixx64"].ToString()) + "\" style=\"width: 62px\">x64</div>";
                        }
                    }

                    lsBuilder.AppendLine(lsDiv);

                }
                else
                {
                    lsBuilder.AppendLine("<div style='max-width: 64px; width: 64px; min-width: 64px; overflow: hidden; text-align: center;'>-</div>");
                }
                lsBuilder.AppendLine("</td>");




                lsBuilder.AppendLine("<td>");
                // The MSIX arm64 cell reads its own busy flag, bhelper_busymsixarm64, to choose
                // between the spinner and the labelled button.
                if (loRow["bhelper_requiredmsixarm64"].ToString().ToLower() == "true")
                {

                    string lsBackground = "background-color: transparent;";
                    if (loRow["bhelper_matchversionmsixarm64"].ToString().ToLower() == "false")
                    {
                        lsBackground = "background-color: #ffcccc;";
                    }

                    string lsDiv = "<div style='max-width: 54px; width: 54px; min-width: 54px; padding: 5px; overflow: hidden; " + lsBackground + "' title='" + htmlText(loRow["shelper_versionmsixarm64"].ToString()) + " " + htmlText(loRow["shelper_issuesmsixarm64"].ToString()) + "'>" + htmlText(loRow["shelper_versionmsixarm64"].ToString()) + "&nbsp;</div>";

                    if (loRow["bhelper_matchversionmsixarm64"].ToString().ToLower() == "false" && loRow["shelper_issuesmsixarm64"].ToString() == "")
                    {
                        if (loRow["bhelper_busymsixarm64"].ToString().ToLower() == "true")
                        {
                            lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"arm64\\\",\\\"format\\\":\\\"msix\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionmsixarm64"].ToString()) + "\" style=\"width: 62px\"><img src='/fragments2/content/images/ajax-loader.gif' style='width: 22px; height: 22px;' /></div>";
                        }
                        else
                        {
                            lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"arm64\\\",\\\"format\\\":\\\"msix\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionmsixarm64"].ToString()) + "\" style=\"width: 62px\">arm64</div>";
                        }
                    }

                    lsBuilder.AppendLine(lsDiv);

                }
                else
                {
                    lsBuilder.AppendLine("<div style='max-width: 64px; width: 64px; min-width: 64px; overflow: hidden; text-align: center;'>-</div>");
                }
                lsBuilder.AppendLine("</td>");

                lsBuilder.AppendLine("</tr>");
                lsBuilder.AppendLine("</table>");

                lsBuilder.AppendLine("</td>");


                // The macOS column has x64 and arm64 cells with "macos" as the format, following
                // the same rules as MSIX.
                lsBuilder.AppendLine("<td class='mobilehide' style='text-align: center; border-left: 1px solid #777;'>");

                lsBuilder.AppendLine("<table style='width: 100%;'><tr>");

                lsBuilder.AppendLine("<td>");
                if (loRow["bhelper_requiredmacosx64"].ToString().ToLower() == "true")
                {

                    string lsBackground = "background-color: transparent;";
                    if (loRow["bhelper_matchversionmacosx64"].ToString().ToLower() == "false")
                    {
                        lsBackground = "background-color: #ffcccc;";
                    }

                    string lsDiv = "<div style='max-width: 54px; width: 54px; min-width: 54px; padding: 5px; overflow: hidden; " + lsBackground + "' title='" + htmlText(loRow["shelper_versionmacosx64"].ToString()) + " " + htmlText(loRow["shelper_issuesmacosx64"].ToString()) + "'>" + htmlText(loRow["shelper_versionmacosx64"].ToString()) + "&nbsp;</div>";

                    if (loRow["bhelper_matchversionmacosx64"].ToString().ToLower() == "false" && loRow["shelper_issuesmacosx64"].ToString() == "")
                    {

                        if (loRow["bhelper_busymacosx64"].ToString().ToLower() == "true")
                        {
                            lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"x64\\\",\\\"format\\\":\\\"macos\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionmacosx64"].ToString()) + "\" style=\"width: 62px\"><img src='/fragments2/content/images/ajax-loader.gif' style='width: 22px; height: 22px;' /></div>";
                        }
                        else
                        {
                            lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"x64\\\",\\\"format\\\":\\\"macos\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionmacosx64"].ToString()) + "\" style=\"width: 62px\">x64</div>";
                        }
                    }

                    lsBuilder.AppendLine(lsDiv);

                }
                else
                {
                    lsBuilder.AppendLine("<div style='max-width: 64px; width: 64px; min-width: 64px; overflow: hidden; text-align: center;'>-</div>");
                }
                lsBuilder.AppendLine("</td>");

                lsBuilder.AppendLine("<td>");
                // In the macOS arm64 cell, a mismatch without issues text gives a create button
                // labelled "arm64", or the spinner while busymacosarm64 is set.
                if (loRow["bhelper_requiredmacosarm64"].ToString().ToLower() == "true")
                {

                    string lsBackground = "background-color: transparent;";
                    if (loRow["bhelper_matchversionmacosarm64"].ToString().ToLower() == "false")
                    {
                        lsBackground = "background-color: #ffcccc;";
                    }

                    string lsDiv = "<div style='max-width: 54px; width: 54px; min-width: 54px; padding: 5px; overflow: hidden; " + lsBackground + "' title='" + htmlText(loRow["shelper_versionmacosarm64"].ToString()) + " " + htmlText(loRow["shelper_issuesmacosarm64"].ToString()) + "'>" + htmlText(loRow["shelper_versionmacosarm64"].ToString()) + "&nbsp;</div>";

                    if (loRow["bhelper_matchversionmacosarm64"].ToString().ToLower() == "false" && loRow["shelper_issuesmacosarm64"].ToString() == "")
                    {
                        if (loRow["bhelper_busymacosarm64"].ToString().ToLower() == "true")
                        {
                            lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"arm64\\\",\\\"format\\\":\\\"macos\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionmacosarm64"].ToString()) + "\" style=\"width: 62px\"><img src='/fragments2/content/images/ajax-loader.gif' style='width: 22px; height: 22px;' /></div>";
                        }
                        else
                        {
                            lsDiv = "<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"version\\\":\\\"" + lsVersionJs + "\\\",\\\"architecture\\\":\\\"arm64\\\",\\\"format\\\":\\\"macos\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class=\"divButton\" title=\"" + htmlText(loRow["shelper_versionmacosarm64"].ToString()) + "\" style=\"width: 62px\">arm64</div>";
                        }
                    }

                    lsBuilder.AppendLine(lsDiv);

                }
                else
                {
                    lsBuilder.AppendLine("<div style='max-width: 64px; width: 64px; min-width: 64px; overflow: hidden; text-align: center;'>-</div>");
                }
                lsBuilder.AppendLine("</td>");

                lsBuilder.AppendLine("</tr>");
                lsBuilder.AppendLine("</table>");

                lsBuilder.AppendLine("</td>");



                // The id is URL-escaped first, so it cannot break the query string, and then
                // HTML-encoded for the attribute. For example, id "a&b" becomes "a%26b", which
                // HtmlEncode leaves unchanged.
                lsBuilder.AppendLine("<td class='mobilehide'><div class='divButton'><a href='/fragments2/deliveries/settings/fastwrapper?familyid=" + WebUtility.HtmlEncode(Uri.EscapeDataString(loRow["id"].ToString())) + "' ><img src='/fragments2/Content/images/robot.svg' style='width: 22px; height: 22px;'></a></div>");

                // The delete button sends only clientid, familyid and language, each already
                // encoded by jsonAttr for the JSON-in-JavaScript-in-attribute nesting.
                lsBuilder.AppendLine("<td style='width: 36px;'><div onclick='solutiondeleteclick(event,\"{\\\"clientid\\\":\\\"" + lsClientIdJs + "\\\",\\\"familyid\\\":\\\"" + lsIdJs + "\\\",\\\"language\\\":\\\"" + lsLanguageJs + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/trash.svg' style='width: 22px; height: 22px;'></div></td>");
                // The report link goes through linkAttr. A link whose scheme is not http or https
                // comes back empty, which leaves an empty href.
                lsBuilder.AppendLine("<td style='width: 36px;'><a href='" + linkAttr(loRow["shelper_linkraw"].ToString()) + "'><div class='divButton'><img src='/fragments2/Content/images/report_yellow_success.svg' style='width: 22px; height: 22px;'></div></td>");

                lsBuilder.AppendLine("</tr>");
            }


            // These close the table and the scroll div opened before the header row. They run
            // once, after the loop, and also when there are no rows.
            lsBuilder.AppendLine("</table>");
            lsBuilder.AppendLine("</div>");

            return lsBuilder.ToString();
        }

        /// <summary>
        /// WebUtility.HtmlEncode encodes &lt;, &gt;, &amp; and both quote characters. The result
        /// can therefore sit in element text or inside a single- or double-quoted attribute without
        /// ending it.
        /// </summary>
        private static string htmlText(string lsValue)
        {
            return WebUtility.HtmlEncode(lsValue);
        }

        /// <summary>
        /// Prepares a value for the JSON text inside a JavaScript string inside an HTML attribute.
        /// Each layer needs its own escaping, applied innermost first. For example, a"b becomes
        /// a\"b after the first pass, a\\\"b after the second, and a\\&amp;quot;b after HtmlEncode.
        /// The browser then decodes the attribute back to a\\\"b, JavaScript yields a\"b, and JSON
        /// parsing yields a"b.
        /// </summary>
        private static string jsonAttr(string lsValue)
        {
            // JsonConvert.ToString returns a quoted JSON string literal. Removing the first and
            // last characters strips those quotes and leaves only the escaped content. An empty
            // input gives "" of length 2, so Substring(1, 0) returns an empty string.
            string lsJson = JsonConvert.ToString(lsValue);
            lsJson = lsJson.Substring(1, lsJson.Length - 2);
            // The JSON text is escaped once more, so its backslashes and quotes survive inside the
            // double-quoted JavaScript string in the onclick. The same quote-stripping then
            // follows.
            string lsJs = JsonConvert.ToString(lsJson);
            lsJs = lsJs.Substring(1, lsJs.Length - 2);
            // The HTML pass keeps single quotes and ampersands from ending or altering the
            // single-quoted onclick attribute.
            return WebUtility.HtmlEncode(lsJs);
        }

        /// <summary>
        /// Returns the URL HTML-encoded for an href, or an empty string if it names a scheme other
        /// than http or https. Relative links pass through.
        /// </summary>
        private static string linkAttr(string lsUrl)
        {
            string lsCheck = new string(lsUrl.Where(c => c > ' ').ToArray());
            int liColon = lsCheck.IndexOf(':');
            int liPath = lsCheck.IndexOfAny(new char[] { '/', '?', '#' });
            if (liColon >= 0 && (liPath < 0 || liColon < liPath))
            {
                string lsScheme = lsCheck.Substring(0, liColon).ToLower();
                if (lsScheme != "http" && lsScheme != "https")
                {
                    // A refused scheme yields an empty href rather than the original text.
                    return "";
                }
            }
            // The original string is encoded, not the whitespace-stripped copy, so an accepted
            // link keeps its exact characters. An empty input returns an empty string.
            return WebUtility.HtmlEncode(lsUrl);
        }
    }
}
