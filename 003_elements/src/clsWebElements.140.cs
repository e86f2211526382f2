/*
 * Builds one HTML table, as a string, listing scanned software packages from a DataTable: a header
 * row of bulk controls, then one body row per data row. Labels are translated with
 * clsString.TranslateItem against theme labels read from the second table of content\menu.xml
 * under the map path. Each body row carries hidden JSON-style divs for the client-side search and
 * sort scripts. Each row also carries element ids built from a checksum of the row's helper path,
 * so scripts can reach that row's controls. The price flag adds a robot option and currency and
 * price columns.
 */
using System;
using System.Data;
using System.IO;
using System.Text;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Reads columns such as shelper_path, softwarename, modifyaction, modifyupdate and
        /// assignments from each row; lsClientId is only used in the intune dialog call and
        /// lsMapPath only to locate menu.xml.
        /// </summary>
        public static string envScanListGetHTML(DataTable loDataTable, string lsClientId, bool lbIncludePrices, string lsLanguage, string lsMapPath)
        {
            // Starts as an empty table so TranslateItem always gets a table by reference, even
            // when menu.xml is missing or unreadable.
            DataTable loThemeLabels = new DataTable();

            // The path is joined with a backslash, so lsMapPath is expected without a trailing
            // separator.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                // Any read failure, including a file with fewer than two tables so that Tables[1]
                // throws, is swallowed and the labels stay empty.
                try
                {
                    DataSet loParamXML = new DataSet();
                    loParamXML.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Copy gives a table not owned by the DataSet, so the label table outlives it.
                    loThemeLabels = loParamXML.Tables[1].Copy();
                }
                catch
                {
                }
            }
            
            StringBuilder sb = new StringBuilder();
            
            // Header cells line up with body cells: selectedCount sits over the update cell, the
            // colspan 2 search box over the local and remote version cells, and Devices over the
            // assignments count.
            sb.AppendLine("<table class='gridsearchtable' style='width: 100%'>");
            sb.AppendLine("<tr class='gridsearchheader'>");
            sb.AppendLine("<th><input type='checkbox' onclick='multiAll(this)'></th>");
            sb.AppendLine("<th></th>");
            sb.AppendLine("<th></th>");
            sb.AppendLine("<th id='selectedCount'></th>");
            sb.AppendLine("<th>Selektierte Pakete</th>");
            sb.AppendLine("<th></th>");
            // The argument 'searchtagscan' names the class of the hidden per-row search divs
            // written further down.
            sb.AppendLine("<th colspan='2'><input class='choseninput' id='txtSearch' style='width: 98%;' onkeyup=\"gridSearch('searchtagscan')\" ></input></th>");
            sb.AppendLine("<th>");
            sb.AppendLine("<select id='multiType' class='chosen' style='width: 98%;' onchange='multiTypeSel()'>");
            sb.AppendLine("<option></option>");
            sb.AppendLine("<option value='reset'>reset</option>");
            // The robot bulk option appears under the same flag as the robot option in each row's
            // type select.
            if (lbIncludePrices == true)
            {
                sb.AppendLine("<option value='robot'>" + clsString.TranslateItem("packagerobot", "global", lsLanguage, ref loThemeLabels) + "</option>");
            }
            sb.AppendLine("<option value='individual'>" + clsString.TranslateItem("InternalPackaging", "global", lsLanguage, ref loThemeLabels) + "</option>");
            sb.AppendLine("<option value='external'>" + clsString.TranslateItem("ExternalPackaging", "global", lsLanguage, ref loThemeLabels) + "</option>");
            sb.AppendLine("<option value='remove'>" + clsString.TranslateItem("delete", "library", lsLanguage, ref loThemeLabels) + "</option>");
            sb.AppendLine("</select>");
            sb.AppendLine("</th>");
            sb.AppendLine("<th>");
            sb.AppendLine("<select id='multiUpdates' class='chosen' style='width: 60px;' onchange='multiUpdatesSel()'>");
            // Offers 0 to 9, the same range as each row's own update select.
            for (int liPos = 0; liPos < 10; liPos++)
            {
                sb.AppendLine("<option value='" + liPos.ToString() + "'>" + liPos.ToString() + "</option>");
            }
            sb.AppendLine("</select>");
            sb.AppendLine("</th>");
            sb.AppendLine("<th>Updat.</th>");
            if (lbIncludePrices == true)
            {
                sb.AppendLine("<th></th>");
                sb.AppendLine("<th>Price</th>");
            }
            sb.AppendLine("<th>Devices</th>");
            sb.AppendLine("</tr>");

            // With an empty filter Select returns every row; the empty sort string requests no
            // explicit ordering.
            string lsSQL = "";
            // Starts grey so the toggle below paints the first row white, and rows then alternate.
            string lsRowColor = "#eeeeee";
            int liRowNumber = 0;
            int liAssignments = 0;
            int liPreferCloud = 0;

            // An empty DataTable produces a table holding only the header row.
            if (loDataTable.Rows.Count > 0)
            {
                foreach (var row in loDataTable.Select("", lsSQL))
                {
                    liRowNumber++;
                    liAssignments = 0;
                    // Cloud sort key defaults to 1 and drops to 0 when shelper_update has text, so
                    // ascending sort puts those rows first ("0000000000" before "0000000001").
                    liPreferCloud = 1;

                    if (row["shelper_update"].ToString().Length > 0)
                    {
                        liPreferCloud = 0;
                    }

                    try
                    {
                        // Empty or non-numeric assignments leave the count at 0, which only feeds
                        // the mostused sort key.
                        liAssignments = Convert.ToInt32(row["assignments"].ToString());
                    }
                    catch
                    {
                    }

                    if (lsRowColor == "#eeeeee")
                    {
                        lsRowColor = "#ffffff";
                    }
                    else
                    {
                        lsRowColor = "#eeeeee";
                    }

                    string lsTag = "";
                    // The "labtagon" marker is stripped, and all tags are cleared for rows without
                    // a remote version.
                    lsTag = row["tags"].ToString();
                    lsTag = lsTag.Replace("labtagon", "");
                    if (row["remoteversion"].ToString() == "")
                    {
                        lsTag = "";
                    }

                    sb.AppendLine("<tr style='height: 36px; background-color: " + lsRowColor + ";' tags='" + lsTag + "' >");
                    sb.AppendLine("<td style='min-width: 36px; width: 36px;'><input type='checkbox' /></td>");
                    sb.AppendLine("<td style='width: 36px;'>" + row["shelper_status"].ToString() + " </td>");

                    sb.AppendLine("<td style='width: 36px;'><img src='" + row["shelper_packageimage"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
                    sb.AppendLine("<td style='min-width: 36px; width: 36px;'>" + row["shelper_update"].ToString() + "</td>");
                    sb.AppendLine("<td style='width: 20%;'><div style='overflow: hidden; max-height: 28px; max-width: 300px;' title='" + row["shelper_path"].ToString() + "'>" + row["softwarename"].ToString());
                   
                    sb.AppendLine("</div>");

                    // Builds a space-separated category list that always contains "all". For
                    // example, modifyaction "robot" with softwareid "42" gives "all default shop
                    // robot", and modifyaction "remove" with no softwareid gives just "all".
                    string lsSearch = "all";
                    if (row["modifyaction"].ToString() != "remove")
                    {
                        lsSearch += " default";
                    }
                    if (row["softwareid"].ToString() != "")
                    {
                        lsSearch += " shop";
                    }
                    if (row["modifyaction"].ToString() == "robot")
                    {
                        lsSearch += " robot";
                    }
                    if (row["modifyaction"].ToString() == "external")
                    {
                        lsSearch += " external";
                    }
                    if (row["modifyaction"].ToString() == "individual")
                    {
                        lsSearch += " individual";
                    }

                    // Read by gridSearch: txtSearch holds the name to match against the search box
                    // and ddlActive the category list built above.
                    sb.AppendLine("<div style='display: none' class='searchtagscan'>{ \"txtSearch\":\"" + row["softwarename"].ToString() + "\", \"ddlActive\":\"" + lsSearch + "\"}</div>");
                    // Keys are zero-padded to ten digits so plain string order matches numeric
                    // order. mostused subtracts from 1000000000, so 20 assignments gives
                    // 0999999980 and 5 gives 0999999995, putting the more used row first.
                    // alphabetical is just the row position from Select.
                    sb.AppendLine("<div style='display: none' class='sorttagscan'>{ \"alphabetical\":\"" + liRowNumber.ToString("0000000000") + "\", \"mostused\":\"" + (1000000000 - liAssignments).ToString("0000000000") + "\", \"cloud\":\"" + liPreferCloud.ToString("0000000000") + "\"}</div>");

                    sb.AppendLine("</td>");

                    // Intune rows open intuneInfoDialog with the client id and the helper path as
                    // item id.
                    if (row["shelper_deployment"].ToString() == "intune")
                    {
                        sb.Append("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"itemid\\\":\\\"" + row["shelper_path"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"intuneInfoDialog\",false)' ><img src='/fragments2/Content/images/intune.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref loThemeLabels) + "' style='width: 22px; height: 22px;' /></div></td>");
                    }
                    else
                    {
                        // Other rows open envScanSoftwareInfoDialog with empty client and software
                        // ids and the helper path with backslashes turned into forward slashes.
                        sb.AppendLine("<td style='min-width: 36px; width: 36px;'><div class='divButton'  onclick='jsoncommondialog(event,&quot;{\\\"clientid\\\":\\\"\\\",\\\"softwareid\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\",\\\"helperpath\\\":\\\"" + row["shelper_path"].ToString().Replace("\\", "/") + "\\\"}\",\"envScanSoftwareInfoDialog\",true)'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;' /></div></td>");
                    }

                    sb.AppendLine("<td style='width: 5%; text-align: right;'>" + row["localversion"].ToString() + "&nbsp;</div></td>");
                    sb.AppendLine("<td style='width: 5%; text-align: right;'>" + row["remoteversion"].ToString() + "&nbsp;</div></td>");
                    sb.AppendLine("<td style='width: 15%;' title='" + row["softwareid"].ToString() + "'>");
                    // The checksum of shelper_path keys this select's id, shared in form with the
                    // selupdates, currency and price ids. The raw path and name also go in
                    // attributes for changepackagetype.
                    sb.AppendLine("<select class='chosen' id='seltype" + clsChecksum.CreateChecksumFromString(row["shelper_path"].ToString()) + "' onchange='changepackagetype(event)' style='width: 98%;' helperpath='" + row["shelper_path"].ToString() + "' softwarename='" + row["softwarename"].ToString() + "' /> ");

                    string lsSelect = "";
                    sb.AppendLine("<option value=''></option>");
                    if (row["modifyaction"].ToString() == row["softwareid"].ToString())
                    {
                        lsSelect = " selected ";
                    }

                    // The matched shop package option is written only when a remote software name
                    // exists, and it is then always marked selected.
                    if (row["shelper_remotesoftwarename"].ToString() != "")
                    {
                        lsSelect = " selected ";
                        sb.AppendLine("<option img='" + row["image"].ToString() + "' " + lsSelect + " value='" + row["softwareid"].ToString() + "'>" + row["shelper_remotesoftwarename"].ToString() + "</option>");
                    }

                    // lsSelect is cleared before each following option so only that option's own
                    // condition decides its selected mark.
                    lsSelect = "";
                    if (row["modifyaction"].ToString() == "catalog")
                    {
                        lsSelect = " selected ";
                    }

                    // Only the label changes with the price flag; the value stays 'catalog' either
                    // way.
                    if (lbIncludePrices == true)
                    {
                        sb.AppendLine("<option img='/fragments2/content/images/library.svg' " + lsSelect + " value='catalog'>Package Cloud...</option>");
                    }
                    else
                    {
                        sb.AppendLine("<option img='/fragments2/content/images/library.svg' " + lsSelect + " value='catalog'>Package Shop...</option>");
                    }

                    if (lbIncludePrices == true)
                    {
                        lsSelect = "";
                        if (row["modifyaction"].ToString() == "robot")
                        {
                            lsSelect = " selected ";
                        }
                        sb.AppendLine("<option img='/fragments2/content/images/robot.svg' " + lsSelect + " value='robot'>" + clsString.TranslateItem("packagerobot", "global", lsLanguage, ref loThemeLabels) + " (" + clsString.TranslateItem("easy", "global", lsLanguage, ref loThemeLabels) + ")</option>");
                    }

                    lsSelect = "";
                    if (row["modifyaction"].ToString() == "individual")
                    {
                        lsSelect = " selected ";
                    }
                    sb.AppendLine("<option img='/fragments2/content/images/person_woman.svg'  " + lsSelect + " value='individual'>" + clsString.TranslateItem("InternalPackaging", "global", lsLanguage, ref loThemeLabels) + " (" + clsString.TranslateItem("medium", "global", lsLanguage, ref loThemeLabels) + ")</option>");

                    lsSelect = "";
                    // External is also preselected when the row's source is "order", whatever
                    // modifyaction holds.
                    if (row["modifyaction"].ToString() == "external" || row["shelper_source"].ToString() == "order")
                    {
                        lsSelect = " selected ";
                    }
                    sb.AppendLine("<option img='/fragments2/content/images/basket.svg' " + lsSelect + " value='external'>" + clsString.TranslateItem("ExternalPackaging", "global", lsLanguage, ref loThemeLabels) + " (" + clsString.TranslateItem("high", "global", lsLanguage, ref loThemeLabels) + ")</option>");

                    lsSelect = "";
                    if (row["modifyaction"].ToString() == "remove")
                    {
                        lsSelect = " selected ";
                    }
                    sb.AppendLine("<option img='/fragments2/content/images/trash.svg' " + lsSelect + " value='remove'>" + clsString.TranslateItem("delete", "library", lsLanguage, ref loThemeLabels) + "</option>");

                    sb.AppendLine("</select>");
                    sb.AppendLine("</div></td>");

                    sb.AppendLine("<td style='width: 5%;'>");
                    // Default update count is "1" for rows with a matched remote name, else "0"; a
                    // non-empty modifyupdate overrides both. For example, modifyupdate "3" selects
                    // option 3. A value outside 0 to 9 matches no option, so none is marked.
                    string lsDefaultUpdate = "0";
                    if (row["shelper_remotesoftwarename"].ToString() != "")
                    {
                        lsDefaultUpdate = "1";
                    }

                    if (row["modifyupdate"].ToString() != "")
                    {
                        lsDefaultUpdate = row["modifyupdate"].ToString();
                    }

                    sb.AppendLine("<select class='chosen' id='selupdates" + clsChecksum.CreateChecksumFromString(row["shelper_path"].ToString()) + "' onchange='changepackageupdates(event)'  style='width: 60px;' helperpath='" + row["shelper_path"].ToString() + "' /> ");
                    for (int liPos = 0; liPos < 10; liPos++)
                    {
                        lsSelect = "";
                        if (lsDefaultUpdate == liPos.ToString())
                        {
                            lsSelect = " selected ";
                        }
                        sb.AppendLine("<option " + lsSelect + " value='" + liPos.ToString() + "'>" + liPos.ToString() + "</option>");
                    }
                    sb.AppendLine("</select>");
                    sb.AppendLine("</div></td>");

                    sb.AppendLine("<td style='width: 5%; text-align: right; padding-right: 6px;'>");
                    // A releases value such as "12" is shown as "(12)"; an empty value stays
                    // empty.
                    string liIncomingReleases = row["releasesperyear"].ToString();
                    if (liIncomingReleases.Length > 0)
                    {
                        liIncomingReleases = "(" + liIncomingReleases + ")";
                    }
                    sb.AppendLine(liIncomingReleases);
                    sb.AppendLine("</td>");

                    if (lbIncludePrices == true)
                    {
                        sb.AppendLine("<td style='width: 3%; text-align: left;'>");
                        // Currency and price start as fixed EUR and 0.00 text, with checksum-based
                        // ids so each row's cells can be addressed by id.
                        sb.AppendLine("<div id='currency" + clsChecksum.CreateChecksumFromString(row["shelper_path"].ToString()) + "'>EUR</div></td>");
                        sb.AppendLine("</td>");
                        sb.AppendLine("<td style='width: 5%; text-align: right;'>");
                        sb.AppendLine("<div id='price" + clsChecksum.CreateChecksumFromString(row["shelper_path"].ToString()) + "'>0.00</div></td>");
                        sb.AppendLine("</td>");
                    }

                    // Shows the assignments column as stored, not the parsed integer, so
                    // non-numeric text appears here as is.
                    sb.AppendLine("<td style='width: 72px; min-width: 72px; text-align: right; padding-right: 6px;'>" + row["assignments"].ToString() + "</div></td>");

                    sb.AppendLine("</tr>");
                    
                }
            }

            // Closes the table whether or not any body rows were written, and returns the whole
            // markup as one string.
            sb.AppendLine("</table>");
            return sb.ToString();
        }

    }
}
