/*
 * Renders the computer list of the patching view as a scrolling HTML table 600px high, with one
 * row per DataTable row. A click on a row calls patchcomputerclick, and the row whose id equals
 * lsSelectedComputer is highlighted. Each row shows status icons, a display name, and buttons for
 * properties, a patch read and a patch run, plus remote and info buttons when lbFullList is set. A
 * verdict cell and counts of open patches, software and drivers end each row. Tooltip labels come
 * from clsString.TranslateItem against the second table of menu.xml, and verdict colours and icons
 * come from other clsString helpers.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        public static string patchingGetHTMLComputers(DataTable loDataTable, string lsRemoteTools, string lsSelectedComputer, string lsMultiClientId, bool lbFullList, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsRequestURLHost, string lsMapPath)
        {
            // Stays empty when menu.xml is missing or loading it throws, including when the file
            // has fewer than two tables.
            DataTable loTrans = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loTransDataSet = new DataSet();
                    loTransDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loTrans = loTransDataSet.Tables[1].Copy();
                }
                catch { }
            }

            StringBuilder loOutput = new StringBuilder();
            string lsColor = "#ffffff";
            string lsColor2 = "#ffffff";

            // The four button titles depend only on the language, so they are translated once
            // before the loop rather than once per row.
            string lsTitlePlaceholderProperies = clsString.TranslateItem("lblTitleProperties", "deliveries.staging", lsLanguage, ref loTrans);
            string lsTitlePlaceholderRead = clsString.TranslateItem("btnRead", "deliveries.patching", lsLanguage, ref loTrans);
            string lsTitlePlaceholderPatch = clsString.TranslateItem("btnPatch", "deliveries.patching", lsLanguage, ref loTrans);
            string lsTitlePlaceholderRemote = clsString.TranslateItem("lblTitleRemote", "deliveries.staging", lsLanguage, ref loTrans);

            loOutput.AppendLine("<div style='height: 600px; height: 600px; width: 100%; overflow-y: scroll;'>");
            loOutput.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");

            clsString loString = new clsString();

            foreach (DataRow row in loDataTable.Rows)
            {
                // lsColor starts white, so the first row gets eeeeee and rows then alternate.
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }

                // The highlight goes into lsColor2 only, so lsColor keeps the alternation and the
                // row after the selected one still gets the opposite shade.
                lsColor2 = lsColor;
                if (row["id"].ToString() == lsSelectedComputer)
                {
                    lsColor2 = "#5aa1dd";
                }

                // The row id, patchcomputerrow followed by the computer id, lets client script
                // find a row again; the onclick JSON carries empty filterstatus and filterreleased
                // values.
                loOutput.AppendLine("<tr onclick='patchcomputerclick(event,\"{\\\"clientid\\\":\\\"" + row["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + row["id"].ToString() + "\\\",\\\"filterstatus\\\":\\\"\\\",\\\"filterreleased\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")'  class='patchcomputerrow' id='patchcomputerrow" + row["id"].ToString() + "' style='background-color: " + lsColor2 + ";'>");
                loOutput.AppendLine("<td style='cursor: pointer; width: 36px;'><img src='" + row["shelper_image"].ToString() + "' style='width: 22px; height: 22px; padding: 5px;' /></td>");
                // The online icon doubles as a button that opens stagingPowerDialog through
                // jsoncommondialog, with false as the last argument, where the properties button
                // below passes true.
                loOutput.AppendLine("<td style='cursor: pointer; width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + row["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + row["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingPowerDialog\",false)' class='divButton'><img src='" + row["simage_online"].ToString() + "' style='width: 22px; height: 22px;'></div></td>");
                loOutput.AppendLine("<td style='cursor: pointer; width: 36px;'>" + row["simage_os"].ToString() + "</td>");

                // replace " with ' because it otherwise breaks everything.
                loOutput.AppendLine("<td style='cursor: pointer; width: 36px;'>" + row["simage_patchgroup"].ToString().Replace("\"","'") + " </td>");

                // The display name is built from HTML-encoded parts: the name on its own, or alias
                // (name) when an alias is set, followed by (!realcomputername) when that differs
                // from the name ignoring case. For example, name PC1, alias Desk and real name
                // pc-02 give Desk (PC1) (!pc-02).
                string lsName = System.Net.WebUtility.HtmlEncode(row["name"].ToString());
                if (row["compliancealias"].ToString() != "")
                {
                    lsName = System.Net.WebUtility.HtmlEncode(row["compliancealias"].ToString()) + " (" + System.Net.WebUtility.HtmlEncode(row["name"].ToString()) + ")";
                }
                // The try makes the real-name suffix optional, so a table without a
                // realcomputername column still renders the row.
                try
                {
                    if (row["realcomputername"].ToString().ToUpper() != row["name"].ToString().ToUpper() && row["realcomputername"].ToString() != "")
                    {
                        lsName = lsName + " (!" + System.Net.WebUtility.HtmlEncode(row["realcomputername"].ToString()) + ")";
                    }
                }
                catch { }

                loOutput.AppendLine("<td style='cursor: pointer;'>" + lsName + row["shelper_searchtag"].ToString() + "</td>");
                loOutput.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + row["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + row["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingPropertiesDialog\",true)' class='divButton'><img src='" + lsApplicationPath + "/Content/images/edit.svg' title='" + lsTitlePlaceholderProperies + "' style='width: 22px; height: 22px;'></div></td>");
                
                
                // The read button shows a spinner when a refresh task is pending and no patch task
                // is, and the patch button shows one when a patch task is pending; in both cases a
                // simage_online path containing dead or off keeps the static icon.
                string lsImage = "patchscan.svg";
                if (row["TaskRefresh"].ToString() != "" && row["TaskPatch"].ToString() == "")
                {
                    lsImage = "ajax-loader.gif";
                }
                if (lsImage == "ajax-loader.gif")
                {
                    if (row["simage_online"].ToString().Contains("dead") || row["simage_online"].ToString().Contains("off"))
                    {
                        lsImage = "patchscan.svg";
                    }
                }
                // The read and patch clicks call patchactiondirectread and patchactiondirectpatch
                // with the same clientid, computerid and language JSON as the row.
                loOutput.AppendLine("<td style='width: 36px;'><div onclick='patchactiondirectread(event,\"{\\\"clientid\\\":\\\"" + row["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + row["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton' title='" + lsTitlePlaceholderRead + "'><img src='/fragments2/Content/images/" + lsImage + "' style='width: 22px; height: 22px;'></div></td>");
                lsImage = "patching.svg";
                if (row["TaskPatch"].ToString() != "")
                {
                    lsImage = "ajax-loader.gif";
                }
                if (lsImage == "ajax-loader.gif")
                {
                    if (row["simage_online"].ToString().Contains("dead") || row["simage_online"].ToString().Contains("off"))
                    {
                        lsImage = "patching.svg";
                    }
                }
                loOutput.AppendLine("<td style='width: 36px;'><div onclick='patchactiondirectpatch(event,\"{\\\"clientid\\\":\\\"" + row["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + row["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton' title='" + lsTitlePlaceholderPatch + "'><img src='/fragments2/Content/images/" + lsImage + "' style='width: 22px; height: 22px;'></div></td>");

                // The full list adds two cells to each row, remote and info; the remote cell is
                // written even when it is empty, so the rows stay aligned.
                if (lbFullList)
                {
                    string lsRemote1 = "";
                    // The remote button needs both an online computer and a non-empty
                    // lsRemoteTools.
                    if (!row["simage_online"].ToString().Contains("dead") && !row["simage_online"].ToString().Contains("off"))
                    {
                        if (lsRemoteTools != "")
                        {
                            lsRemote1 = "<div class='divButton' onclick='remoteconnect(event,\"{\\\"clientid\\\":\\\"" + row["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + row["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")'><img src='/fragments2/Content/images/remotedesktop.svg' title='" + lsTitlePlaceholderRemote + "' style='width: 22px; height: 22px;'></div>";
                        }
                    }

                    loOutput.AppendLine("<td style='width: 36px;' class='mobilehide'>" + lsRemote1 + "</td>");

                    loOutput.AppendLine("<td style='width: 36px;'>");
                    loOutput.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + row["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + row["id"].ToString() + "\\\",\\\"sourcetype\\\":\\\"deliveries\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingInfoDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                    loOutput.AppendLine("</td>");
                }




                string lsVerdictColor = clsString.getPatchVerdictColor(row["shelper_verdict"].ToString());

                string lsPatchlist = row["shelper_OpenPatches"].ToString();
                if (lsPatchlist.Contains("accept"))
                {
                    lsVerdictColor = "transparent";
                }


                lsVerdictColor = clsString.getPatchVerdictColor(row["shelper_verdict"].ToString());


                // The tooltip key is patchingstatus followed by the lower-cased verdict, so a
                // verdict of Outdated looks up patchingstatusoutdated in the patching section.
                string lsVerdictTitle = clsString.TranslateItem("patchingstatus" + row["shelper_verdict"].ToString().ToLower(), "patching", lsLanguage, ref loTrans);

                // For the verdicts outdated, reboot, eol and full, the cell shows the verdict's
                // icon instead of the open-patch text and takes its colour from GetChartColor(1);
                // any other verdict shows shelper_OpenPatches unchanged on the colour from
                // getPatchVerdictColor.
                if (row["shelper_verdict"].ToString().ToLower() == "outdated")
                {
                    lsPatchlist = "<img src='/fragments2/content/images/" + clsString.GetImageForPatchVerdict(row["shelper_verdict"].ToString().ToLower()) + "' style='width: 22px; height: 22px; margin: 6px;' />";
                    lsVerdictColor = clsString.GetChartColor(1);
                }
                if (row["shelper_verdict"].ToString().ToLower() == "reboot")
                {
                    lsPatchlist = "<img src='/fragments2/content/images/" + clsString.GetImageForPatchVerdict(row["shelper_verdict"].ToString().ToLower()) + "' style='width: 22px; height: 22px; margin: 6px;' />";
                    lsVerdictColor = clsString.GetChartColor(1);
                }
                if (row["shelper_verdict"].ToString().ToLower() == "eol")
                {
                    lsPatchlist = "<img src='/fragments2/content/images/" + clsString.GetImageForPatchVerdict(row["shelper_verdict"].ToString().ToLower()) + "' style='width: 22px; height: 22px; margin: 6px;' />";
                    lsVerdictColor = clsString.GetChartColor(1);
                }
                if (row["shelper_verdict"].ToString().ToLower() == "full")
                {
                    lsPatchlist = "<img src='/fragments2/content/images/" + clsString.GetImageForPatchVerdict(row["shelper_verdict"].ToString().ToLower()) + "' style='width: 22px; height: 22px; margin: 6px;' />";
                    lsVerdictColor = clsString.GetChartColor(1);
                }

                // The three count cells read shelper_opennative, shelper_opensoftware and
                // shelper_opendrivers, and show them in that order under the titles Patches,
                // Software and Drivers.
                string lsOpenDrivers = row["shelper_opendrivers"].ToString();
                string lsOpenSoftware = row["shelper_opensoftware"].ToString();
                string lsOpenPatches = row["shelper_opennative"].ToString();



                // Every row ends with these four cells, which makes 12 cells per row, or 14 when
                // lbFullList is set.
                loOutput.AppendLine("<td style='width: 36px; text-align: center;'><div style='background-color: " + lsVerdictColor + "; height: 36px; box-sizing: border-box;' title='" + lsVerdictTitle + "'>" + lsPatchlist + "</div></td>");
                loOutput.AppendLine("<td style='width: 36px; text-align: center;'><div style='height: 36px; box-sizing: border-box; padding-top: 6px;' title='Patches'>" + lsOpenPatches + "</div></td>");
                loOutput.AppendLine("<td style='width: 36px; text-align: center;'><div style='height: 36px; box-sizing: border-box; padding-top: 6px;' title='Software'>" + lsOpenSoftware + "</div></td>");
                loOutput.AppendLine("<td style='width: 36px; text-align: center;'><div style='height: 36px; box-sizing: border-box; padding-top: 6px;' title='Drivers'>" + lsOpenDrivers + "</div></td>");
                loOutput.AppendLine("</tr>");
            }
            loOutput.AppendLine("</table>");
            loOutput.AppendLine("</div>");

            return loOutput.ToString();
        }
    }
}
