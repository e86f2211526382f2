/*
 * Turns a DataTable into one scrollable HTML grid and returns the markup as a single string, with
 * one table row per data row. Two header rows come first. The upper row names the columns; the
 * lower row splits the date and version columns and the Legacy, App-V, MSIX and macOS groups into
 * architecture sub-columns, so every data row must emit the same sixteen cells in the same order.
 * Data rows are sorted, shaded alternately and given winget, store and CVE icons. Each row ends
 * with a delete button, whose JSON argument is escaped through solutionOverviewJsonArgValue, and a
 * report link. Any failure inside one row is caught and logged, and the loop moves on.
 */
using System;
using System.Data;
using System.Text;
using System.Web;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Escapes a value for three nested contexts: a JSON string, inside a JavaScript string
        /// literal, inside a single-quoted HTML attribute. The first JavaScriptStringEncode makes
        /// it safe inside the JSON text, the second escapes that text again for the outer JS
        /// literal, and HtmlAttributeEncode protects the attribute. Worked example: a double quote
        /// becomes \" after the first pass, \\\" after the second, and the attribute pass then
        /// replaces the quote character with &amp;quot;.
        /// </summary>
        private static string solutionOverviewJsonArgValue(string lsValue)
        {
            return HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(lsValue)));
        }

        /// <summary>
        /// Builds the grid from loDataTable. lsClientId and lsLanguage are the same for every row
        /// and only go into each row's delete argument, next to that row's id.
        /// </summary>
        public static string solutionGetHTMLItemsNext (DataTable loDataTable, DataTable loFamilyDownload, DataTable loLanguageTable, string lsClientId, string lsLanguage)
        {
            // The starting value matches neither shade, so the toggle below gives the first data
            // row #eeeeee, the second #ffffff, and so on.
            string lsColor = "@eeeeee";

            StringBuilder lsResult = new StringBuilder();
            // The fixed 600px height with overflow-y scroll keeps long lists scrolling inside this
            // box instead of stretching the page.
            lsResult.AppendLine("<div style='height: 600px; max-height: 600px; width: 100%; min-width: 100%; overflow-y: scroll;'>");
            lsResult.AppendLine("<table style='width: 100%'  class='gridsearchtable' >");
            lsResult.AppendLine("<tr style='height: 36px;'>");
            lsResult.AppendLine("<td style='width: 36px;'></td>");
            lsResult.AppendLine("<td style='width: 36px;'></td>");
            lsResult.AppendLine("<td style='width: 36px;'></td>");
            lsResult.AppendLine("<td style='width: 36px;'></td>");
            lsResult.AppendLine("<td style='width: 36px;'></td>");
            lsResult.AppendLine("<td style='width: 36px;'></td>");
            lsResult.AppendLine("<td style='width: 20%'>Product</td>");
            lsResult.AppendLine("<td style='width: 6%;' class='mobilehide'>Package</td>");
            lsResult.AppendLine("<td style='width: 6%;' class='mobilehide'>Public</td>");
            lsResult.AppendLine("<td style='width: 6%;' class='mobilehide'>Public</td>");
            lsResult.AppendLine("<td style='width: 140px; text-align: center; border-left: 1px solid #777;'>Legacy</td>");
            lsResult.AppendLine("<td style='width: 140px; text-align: center; border-left: 1px solid #777;' class='mobilehide'>App-V</td>");
            lsResult.AppendLine("<td style='width: 140px; text-align: center; border-left: 1px solid #777;' class='mobilehide'>MSIX</td>");
            lsResult.AppendLine("<td style='width: 140px; text-align: center; border-left: 1px solid #777;' class='mobilehide'>macOS</td>");
            lsResult.AppendLine("<td style='width: 36px;'></div></td>");
            lsResult.AppendLine("<td style='width: 36px;'></div></td>");
            lsResult.AppendLine("</tr>");

            // Second header row: it labels the date and version sub-columns and splits each
            // package-format group into per-architecture cells, matching the nested tables each
            // data row emits.
            lsResult.AppendLine("<tr style='height: 36px;'>");
            lsResult.AppendLine("<td style='width: 36px;'></td>");
            lsResult.AppendLine("<td style='width: 36px;'></td>");
            lsResult.AppendLine("<td style='width: 36px;'></td>");
            lsResult.AppendLine("<td style='width: 36px;'></td>");
            lsResult.AppendLine("<td style='width: 36px;'></td>");
            lsResult.AppendLine("<td style='width: 36px;'></td>");
            lsResult.AppendLine("<td style='width: 20%'></td>");
            lsResult.AppendLine("<td style='width: 6%;' class='mobilehide'>Date</td>");
            lsResult.AppendLine("<td style='width: 6%;' class='mobilehide'>Date</td>");
            lsResult.AppendLine("<td style='width: 6%;' class='mobilehide'>Version</td>");
            lsResult.AppendLine("<td style='width: 140px; text-align: center; border-left: 1px solid #777;'><table style='width: 100%;'><tr><td style='width: 33%;'>x86</td><td style='width: 33%;'>x64</td><td style='width: 33%;'>arm64</td></tr></table></td>");
            lsResult.AppendLine("<td style='width: 140px; text-align: center; border-left: 1px solid #777;' class='mobilehide'><table style='width: 100%;'><tr><td style='width: 50%;'>x86</td><td style='width: 50%;'>x64</td></tr></table></td>");
            lsResult.AppendLine("<td style='width: 140px; text-align: center; border-left: 1px solid #777;' class='mobilehide'><table style='width: 100%;'><tr><td style='width: 50%;'>x86</td><td style='width: 50%;'>x64</td></tr></table></td>");
            lsResult.AppendLine("<td style='width: 140px; text-align: center; border-left: 1px solid #777;' class='mobilehide'><table style='width: 100%;'><tr><td style='width: 50%;'>x64</td><td style='width: 50%;'>arm64</td></tr></table></td>");
            lsResult.AppendLine("<td style='width: 36px;'></div></td>");
            lsResult.AppendLine("<td style='width: 36px;'></div></td>");
            lsResult.AppendLine("</tr>");




            // An empty filter selects every row. The sort string orders rows by
            // shelper_lastversionchecksuccess ascending, then shelper_haserrors descending, then
            // shelper_priority ascending; how the first two compare depends on the column types in
            // the table.
            foreach (DataRow ldrRow in loDataTable.Select("", "shelper_lastversionchecksuccess asc, shelper_haserrors desc, shelper_priority asc"))
            {
                // Each row's id is logged before rendering, so the log shows which row was being
                // built when a later error is logged.
                writeToLogFileX("html " + ldrRow["id"].ToString(), ClueLogLevel._2_INFO);
                // The per-row try means one bad row is skipped and logged without stopping the
                // grid. Lines already appended for that row before the exception stay in the
                // output.
                try
                {
                    if (lsColor == "#eeeeee")
                    {
                        lsColor = "#ffffff";
                    }
                    else
                    {
                        lsColor = "#eeeeee";
                    }

                    string lsIsWinget = "";

                    // ToString on a DBNull gives an empty string, so both null and empty wingeturl
                    // values leave the icon cell blank.
                    if (ldrRow["wingeturl"].ToString() != "")
                    {
                        lsIsWinget = "<img src='/fragments2/Content/images/winget.svg' style='width: 22px; height: 22px; margin: 4px;' />";
                    }
                    string lsIsCve = "";
                    if (ldrRow["cvesoftware"].ToString() != "")
                    {
                        // An empty impact or exactly "0.0" shows the plain CVE icon. Any other
                        // value, such as "7.5", shows the warning icon with a tooltip of the
                        // impact, a colon and the shelper_cve text.
                        if (ldrRow["shelper_cveimpact"].ToString() == "" || ldrRow["shelper_cveimpact"].ToString() == "0.0")
                        {
                            lsIsCve = "<img src='/fragments2/Content/images/cve.svg' style='width: 22px; height: 22px; margin: 4px;' />";
                        }
                        else
                        {
                            lsIsCve = "<img title='" + HttpUtility.HtmlAttributeEncode(ldrRow["shelper_cveimpact"].ToString() + ": " + ldrRow["shelper_cve"].ToString()) + "' src='/fragments2/Content/images/warningsign.svg' style='width: 22px; height: 22px; margin: 4px;' />";
                        }
                    }

                    string lsIsMsix = "";
                    // Indexing a DataRow by a column name the table lacks throws, so this catch
                    // lets tables without msstoreid still render, with an empty store cell.
                    try
                    {
                        if (ldrRow["msstoreid"].ToString() != "")
                        {
                            lsIsMsix = "<img src='/fragments2/Content/images/packagetype9ec362a5-e60c-44b0-a9cc-bf70ea84ba30.svg' style='width: 22px; height: 22px; margin: 4px;' />";
                        }
                    }
                    catch
                    {

                    }

                    lsResult.AppendLine("<tr style='height: 36px; background-color: " + lsColor + ";'>");
                    lsResult.AppendLine("<td style='width: 36px;'></td>");

                    // shelper_image is written without encoding, so whatever markup it holds is
                    // rendered as HTML. Priority, by contrast, is HTML-encoded.
                    lsResult.AppendLine("<td style='width: 36px;'>" + ldrRow["shelper_image"].ToString() + "</td>");
                    lsResult.AppendLine("<td style='width: 36px;'>" + HttpUtility.HtmlEncode(ldrRow["priority"].ToString()) + "</td>");
                    lsResult.AppendLine("<td style='width: 36px;'>" + lsIsWinget + "</td>");
                    lsResult.AppendLine("<td style='width: 36px;'>" + lsIsMsix + "</td>");
                    lsResult.AppendLine("<td style='width: 36px;'>" + lsIsCve + "</td>");
                    // The product name is encoded for both the tooltip and the visible text, but
                    // shelper_searchtag is appended raw, so it is rendered as markup after the
                    // name.
                    lsResult.AppendLine("<td><div style='height: 36px; max-height: 36px; line-height: 120%; overflow: hidden;' title='" + HttpUtility.HtmlAttributeEncode(ldrRow["shelper_product"].ToString()) + "'>" + HttpUtility.HtmlEncode(ldrRow["shelper_product"].ToString()) + ldrRow["shelper_searchtag"].ToString() + "</div></td>");

                    // When the stored value is empty or cannot be parsed, the date stays at
                    // 2000-01-01 and displays as 01.01.00 in the dd.MM.yy format used below.
                    DateTime ldDatePublic = Convert.ToDateTime("2000-01-01");
                    try
                    {
                        ldDatePublic = Convert.ToDateTime(ldrRow["shelper_publicdate"].ToString());
                    }
                    catch
                    {

                    }
                    DateTime ldDatePackage = Convert.ToDateTime("2000-01-01");

                    try
                    {
                        ldDatePackage = Convert.ToDateTime(ldrRow["shelper_packagedate"].ToString());
                    }
                    catch
                    {

                    }

                    // lsColorDate is left empty, so both date spans get an empty style attribute.
                    string lsColorDate = "";
                    lsResult.AppendLine("<td class='mobilehide' style='text-align: right;' ><span style='" + lsColorDate + "' title='" + ldDatePackage.ToString("dd.MM.yy") + "'>" + ldDatePackage.ToString("dd.MM.yy") + "</span></td>");
                    lsResult.AppendLine("<td class='mobilehide' style='text-align: right;' ><span style='" + lsColorDate + "' title='" + ldDatePublic.ToString("dd.MM.yy") + "'>");

                    // Only the exact string "false" puts a warning icon beside the public date.
                    // Any other value prints the date alone.
                    if (ldrRow["shelper_lastversionchecksuccess"].ToString() == "false")
                    {
                        lsResult.AppendLine("<table><tr><td><img src='/fragments2/content/images/warningsign.svg' style='width: 22px; height: 22px;' /></td><td>" + ldDatePublic.ToString("dd.MM.yy") + "</td></tr></table>");
                    }
                    else
                    {
                        lsResult.AppendLine(ldDatePublic.ToString("dd.MM.yy"));
                    }
                    lsResult.AppendLine("</span></td>");
                    // versionrepeat and lastVersionCheck are carried as encoded custom attributes
                    // on the version cell, while the cell text is the encoded result of
                    // clsString.GetCalculatedVersion.
                    lsResult.AppendLine("<td class='mobilehide' style='text-align: right; padding-right: 4px;' versionrepeat='" + HttpUtility.HtmlAttributeEncode(ldrRow["versionrepeat"].ToString()) + "' lastVersionCheck='" + HttpUtility.HtmlAttributeEncode(ldrRow["lastVersionCheck"].ToString()) + "'>");

                    lsResult.AppendLine(HttpUtility.HtmlEncode(clsString.GetCalculatedVersion(ldrRow["shelper_publicbuild"].ToString())));

                    lsResult.AppendLine("</td>");

                    // Three equal sub-cells line up with the x86, x64 and arm64 labels of the
                    // second header row. The column values are inserted raw, so they can be icons
                    // or other markup.
                    string lsDataLegacyX86 = "<table style='width: 100%;'><tr>";
                    lsDataLegacyX86 += "<td style='width: 33%; text-align: center;'>" + ldrRow["shelper_legacyx86"].ToString() + "</td>";
                    lsDataLegacyX86 += "<td style='width: 33%; text-align: center;'>" + ldrRow["shelper_legacyx64"].ToString() + "</td>";
                    lsDataLegacyX86 += "<td style='width: 33%; text-align: center;'>" + ldrRow["shelper_legacyarm64"].ToString() + "</td>";
                    lsDataLegacyX86 += "</tr></table>";

                    lsResult.AppendLine("<td style='text-align: center; border-left: 1px solid #777;'>" + lsDataLegacyX86 + "</td>");

                    // App-V has only x86 and x64 sub-cells, matching its two header labels.
                    string lsDataLegacyX86Appv = "<table style='width: 100%;'><tr>";
                    lsDataLegacyX86Appv += "<td style='width: 50%; text-align: center;'>" + ldrRow["shelper_appvx86"].ToString() + "</td>";
                    lsDataLegacyX86Appv += "<td style='width: 50%; text-align: center;'>" + ldrRow["shelper_appvx64"].ToString() + "</td>";
                    lsDataLegacyX86Appv += "</tr></table>";

                    lsResult.AppendLine("<td style='text-align: center; border-left: 1px solid #777;'>" + lsDataLegacyX86Appv + "</td>");

                    // MSIX likewise has two sub-cells, x86 and x64.
                    string lsDataLegacyX86Msix = "<table style='width: 100%;'><tr>";
                    lsDataLegacyX86Msix += "<td style='width: 50%; text-align: center;'>" + ldrRow["shelper_msixx86"].ToString() + "</td>";
                    lsDataLegacyX86Msix += "<td style='width: 50%; text-align: center;'>" + ldrRow["shelper_msixx64"].ToString() + "</td>";
                    lsDataLegacyX86Msix += "</tr></table>";

                    lsResult.AppendLine("<td style='text-align: center; border-left: 1px solid #777;'>" + lsDataLegacyX86Msix + "</td>");

                    // The macOS group never reads row data; both sub-cells always show a dash.
                    string lsDataLegacyX86Macos = "<table style='width: 100%;'><tr>";
                    lsDataLegacyX86Macos += "<td style='width: 50%; text-align: center;'>-</td>";
                    lsDataLegacyX86Macos += "<td style='width: 50%; text-align: center;'>-</td>";
                    lsDataLegacyX86Macos += "</tr></table>";

                    lsResult.AppendLine("<td style='text-align: center; border-left: 1px solid #777;'>" + lsDataLegacyX86Macos + "</td>");



                    // The C# escapes produce
                    // onclick='solutiondeleteclick(event,"{\"clientid\":\"…\",…}")', so the
                    // handler receives a JS string whose content is JSON with clientid, familyid
                    // (the row id) and language. Each value goes through
                    // solutionOverviewJsonArgValue to survive all three quoting levels.
                    lsResult.AppendLine("<td style='width: 36px;'><div onclick='solutiondeleteclick(event,\"{\\\"clientid\\\":\\\"" + solutionOverviewJsonArgValue(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + solutionOverviewJsonArgValue(ldrRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + solutionOverviewJsonArgValue(lsLanguage) + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/trash.svg' style='width: 22px; height: 22px;'></div></td>");
                    // The report button links to shelper_linkraw, attribute-encoded so quotes in
                    // the URL cannot end the href.
                    lsResult.AppendLine("<td style='width: 36px;'><a href='" + HttpUtility.HtmlAttributeEncode(ldrRow["shelper_linkraw"].ToString()) + "'><div class='divButton'><img src='/fragments2/Content/images/report_yellow_success.svg' style='width: 22px; height: 22px;'></div></td>");
                    lsResult.AppendLine("</tr>");
                }
                catch (Exception loEx)
                {
                    // Only the row id and the exception message are logged, at info level. The row
                    // is not retried.
                    writeToLogFileX("html " + ldrRow["id"].ToString() + " error " + loEx.Message.ToString(), ClueLogLevel._2_INFO);
                }
            }
            // Closes the table and the scrolling div opened at the start.
            lsResult.AppendLine("</table>");
            lsResult.AppendLine("</div>");
            writeToLogFileX("html done", ClueLogLevel._2_INFO);
            return lsResult.ToString();
        }
    }
}
