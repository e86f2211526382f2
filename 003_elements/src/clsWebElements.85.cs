/*
 * Builds HTML for a software package store and for a custom-field question list, and loads the
 * question rows from the database. packagestoreGetHTMLPackages reads the translation table from
 * menu.xml once, then renders each data row through packagestoreGetHTMLPackageItem. The item
 * builder chooses install, uninstall, repair or unblock buttons from the package type, Intune
 * flag, state text, release id and core flag. testGetDataQuestionList2 queries a client's custom
 * fields and fills derived columns, which testGetHTMLQuestionListX later filters on and renders
 * row by row through customFieldGetLine after resolving roles and licences. clientMenuPath
 * resolves the client-specific menu.xml that supplies a second translation table.
 */
using System;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Xml.Serialization;
using elements;
using WelraNex;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace elements
{
  public partial class clsWebElements
  {
        /// <summary>
        /// Returns one package tile as an HTML fragment. Most arguments are pre-rendered HTML
        /// snippets appended verbatim in a fixed order; only the ids, state text and flags drive
        /// the button logic. Flags arrive as strings: lbHelperIntune and lsHelperDetection are
        /// lowercased and compared to "true", lsHideRepairButtons must equal "true" exactly, and
        /// lbIsCore counts as set when it is non-empty.
        /// </summary>
        private static string packagestoreGetHTMLPackageItem(string lsComputerId, string lsClientId, string lsDeployId, string lsReleaseId, string lsLanguage, string lsPackageTypeId, string lsGreyBackground, string lsHelperData, string lsSearchTag, string lsUpdate, string lsLicense, string lsImage, string lsPackageType, string lsHelperStatus, string lsHelperLanguage, string lsHelperSoftware, string lsHelperSoftwareState, string lbIsCore, string lsHelperDetection, string lsReleaseComment, string lbHelperIntune, string lsHideRepairButtons, DataTable loItemTable, string lsApplicationPath)
        {
            StringBuilder lsHTML = new StringBuilder();
            // The outer div carries the grey-background class and the extra attributes from
            // lsHelperData. It is closed by the last of the three closing divs at the end of the
            // method.
            lsHTML.AppendLine("<div class='background softwareDiv " + lsGreyBackground + "' id='thediv' " + lsHelperData + " >");
            lsHTML.AppendLine("<div class='softwareDivInner'>");
            lsHTML.AppendLine(lsSearchTag);
            lsHTML.AppendLine(lsUpdate);
            lsHTML.AppendLine(lsLicense);
            // The image, package type and status snippets are grouped in one status div, in that
            // order.
            lsHTML.AppendLine("<div class='softwareStatusDiv'>");
            lsHTML.AppendLine(lsImage);
            lsHTML.AppendLine(lsPackageType);
            lsHTML.AppendLine(lsHelperStatus);
            lsHTML.AppendLine("</div>");
            lsHTML.AppendLine("<div class='softwareLangDiv'>");
            lsHTML.AppendLine("<div style='width: 178px;'>");
            lsHTML.AppendLine(lsHelperLanguage);
            lsHTML.AppendLine("</div>");
            lsHTML.AppendLine("</div>");
            lsHTML.AppendLine("<div class='softwareTitleDiv'>");
            lsHTML.AppendLine(lsHelperSoftware);
            lsHTML.AppendLine("</div>");
            // The buttons div stays open until the end, so the info, action and detection elements
            // appended below all land inside it.
            lsHTML.AppendLine("<div class='softwareBtnsDiv'>");

            // All three buttons start empty, so any branch below that does not assign one leaves
            // it out of the output. For example, with no computer id and no special release or
            // core flag, only the info button is rendered.
            string lsinstallbutton = "";string lsuninstallbutton = "";string lsrepairbutton = "";



            // The deploy id feeds every onclick call and element id. Element ids use it with
            // hyphens stripped, so a deploy id "a1-b2" yields button0_a1b2, button1_a1b2 and
            // button2_a1b2 for install, uninstall and repair.
            string lsdefaultDeployId = lsDeployId;


            // With an empty computer id this whole block is skipped and no install, uninstall or
            // repair button is prepared here.
            if (lsComputerId != "")
            {
                // One fixed package type id is handled by the else branch as a download link
                // instead of script buttons. Comparing after ToUpper makes the match independent
                // of the letter case of the incoming id.
                if (lsPackageTypeId.ToUpper() != "97CAAA76-76FA-43C6-AB50-94655E4F0219")
                {
                    // Intune packages get the *Intune script handlers and all other packages get
                    // the *NEW ones. Both branches follow the same pattern: first the
                    // not-installed layout, then an override for installed states.
                    if (lbHelperIntune.ToLower() == "true")
                    {
                        // In the default layout install is visible, while uninstall and repair are
                        // rendered with display: none, so they exist in the markup but stay
                        // hidden.
                        lsinstallbutton = "<div onclick=\"installSoftwareIntune(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px' id='button0_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;;padding-right: 3px;'><img src='/fragments2/content/images/uninstall.svg' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("install", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div>" ;
                        lsuninstallbutton = "<div onclick=\"removeSoftwareIntune(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px; display: none' id='button1_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;padding-right: 3px;'><img src='/fragments2/content/images/uninstall.svg' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("uninstall", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div>";
                        // When repair buttons are hidden, lsrepairbutton stays empty and no repair
                        // element is emitted at all.
                        if (lsHideRepairButtons != "true")
                        {
                            lsrepairbutton = "<div onclick=\"repairSoftwareIntune(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px; display: none' id='button2_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;padding-right: 3px;'><img src='/fragments2/content/images/repair.svg' id='divimagerepair" + lsdefaultDeployId + "' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("repair", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div>";
                        }

                        // States starting with "installed" or "notinstallfailed" flip visibility:
                        // install becomes hidden and uninstall and repair become visible. Because
                        // StartsWith is used, any state text with further characters after these
                        // prefixes matches too.
                        if (lsHelperSoftwareState.StartsWith("installed") || lsHelperSoftwareState.StartsWith("notinstallfailed"))
                        {
                            lsinstallbutton = "<div onclick=\"installSoftwareIntune(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px; display: none' id='button0_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;padding-right: 3px;'><img src='/fragments2/content/images/uninstall.svg' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("install", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div>";
                            lsuninstallbutton = "<div onclick=\"removeSoftwareIntune(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px' id='button1_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;padding-right: 3px;'><img src='/fragments2/content/images/uninstall.svg' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("uninstall", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div>";
                            if (lsHideRepairButtons != "true")
                            {
                                lsrepairbutton = "<div onclick=\"repairSoftwareIntune(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px' id='button2_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;padding-right: 3px;'><img src='/fragments2/content/images/repair.svg' id='divimagerepair" + lsdefaultDeployId + "' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("repair", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div>";
                            }
                        }



                    }
                    else
                    {
                        // This branch uses the same layout rules as the Intune branch, but calls
                        // installSoftwareNEW, removeSoftwareNEW and repairSoftwareNEW, and the
                        // install button shows install.svg.
                        lsinstallbutton = "<div onclick=\"installSoftwareNEW(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px' id='button0_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;padding-right: 3px;'><img src='/fragments2/content/images/install.svg' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("install", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div>";
                        lsuninstallbutton = "<div onclick=\"removeSoftwareNEW(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px; display: none' id='button1_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;padding-right: 3px;'><img src='/fragments2/content/images/uninstall.svg' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("uninstall", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div>";
                        if (lsHideRepairButtons != "true")
                        {
                            lsrepairbutton = "<div onclick=\"repairSoftwareNEW(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px; display: none' id='button2_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;padding-right: 3px;'><img src='/fragments2/content/images/repair.svg' id='divimagerepair" + lsdefaultDeployId + "' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("repair", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div>";
                        }

                        // The same installed-state override as in the Intune branch: install
                        // hidden, uninstall and repair visible.
                        if (lsHelperSoftwareState.StartsWith("installed") || lsHelperSoftwareState.StartsWith("notinstallfailed"))
                        {
                            lsinstallbutton = "<div onclick=\"installSoftwareNEW(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px; display: none' id='button0_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;padding-right: 3px;'><img src='/fragments2/content/images/install.svg' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("install", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div>";
                            lsuninstallbutton = "<div onclick=\"removeSoftwareNEW(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px' id='button1_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;padding-right: 3px;'><img src='/fragments2/content/images/uninstall.svg' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("uninstall", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div>";
                            if (lsHideRepairButtons != "true")
                            {
                                lsrepairbutton = "<div onclick=\"repairSoftwareNEW(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px' id='button2_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;padding-right: 3px;'><img src='/fragments2/content/images/repair.svg' id='divimagerepair" + lsdefaultDeployId + "' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("repair", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div>";
                            }
                        }
                    }



                }
                else
                {
                    // For this package type the release comment is used as the file name of the
                    // .appinstaller link, with client id and computer id as the path segments
                    // before it. Only an install link is produced; uninstall and repair stay empty
                    // unless a check below sets them.
                    string lsappread = lsReleaseComment;
                    lsinstallbutton = "<a href='https://store.example/fragments2/msixdownload/" + lsClientId + "/" + lsComputerId + "/" + lsappread + ".appinstaller'><div style='float: left; width: 92px;' id='button0_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;'><img src='/fragments2/content/images/live.svg' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("install", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div></a>";

                }
            }

            // This check runs after the computer id block and does not depend on it, so for this
            // fixed release id it replaces whatever was chosen above. Install is hidden and
            // uninstall and repair are visible, always with the *NEW handlers, even for Intune
            // packages or an empty computer id.
            if (lsReleaseId == "11111111-1111-1111-1111-111111111111")
            {
                lsinstallbutton = "<div onclick=\"installSoftwareNEW(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px; display: none' id='button0_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;padding-right: 3px;'><img src='/fragments2/content/images/install.svg' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("install", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div>";
                lsuninstallbutton = "<div onclick=\"removeSoftwareNEW(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px' id='button1_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;padding-right: 3px;'><img src='/fragments2/content/images/uninstall.svg' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("uninstall", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div>";
                if (lsHideRepairButtons != "true")
                {
                    lsrepairbutton = "<div onclick=\"repairSoftwareNEW(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px' id='button2_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;padding-right: 3px;'><img src='/fragments2/content/images/repair.svg' id='divimagerepair" + lsdefaultDeployId + "' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("repair", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div>";
                }
            }
            else if (lbIsCore != "")
            {
                // Any non-empty lbIsCore hides both install and uninstall and leaves only repair
                // visible. If repair buttons are hidden as well, the tile shows no action button.
                // This branch is skipped when the release id check above matched.
                lsinstallbutton = "<div onclick=\"installSoftwareNEW(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px; display: none' id='button0_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;padding-right: 3px;'><img src='/fragments2/content/images/install.svg' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("install", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div>";
                lsuninstallbutton = "<div onclick=\"removeSoftwareNEW(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px; display: none' id='button1_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;padding-right: 3px;'><img src='/fragments2/content/images/uninstall.svg' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("uninstall", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div>";
                if (lsHideRepairButtons != "true")
                {
                    lsrepairbutton = "<div onclick=\"repairSoftwareNEW(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px' id='button2_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><table><tr><td><div style='float: left; width: 22px; height: 22px;padding-right: 3px;'><img src='/fragments2/content/images/repair.svg' id='divimagerepair" + lsdefaultDeployId + "' style='width: 22px; height: 22px;padding-right: 3px;' /></div></td><td><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>" + clsString.TranslateItem("repair", "global", lsLanguage, ref loItemTable) + "</div></td></tr></table></div>";
                }
            }

       

            // The info button is always emitted, before the action buttons. Its onclick passes a
            // JSON object string holding client, deploy and computer id and language. The C#
            // escapes \\\" produce \" inside the attribute, which the JavaScript string literal
            // turns into plain JSON quotes. Its icon path is prefixed with lsApplicationPath,
            // unlike the other icons.
            lsHTML.AppendLine("<div style='float: left; width: 34px; height: 34px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"deployid\\\":\\\"" + lsDeployId + "\\\",\\\"computerid\\\":\\\"" + lsComputerId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"soeInfoDialog\",false)' ><img src='" + lsApplicationPath + "/Content/images/info.svg' title='" + (clsString.TranslateItem("information", "scheduled", lsLanguage, ref loItemTable)) + "' style='width: 22px; height: 22px;' /></div></div>");

            // A state containing "blocked" anywhere replaces all prepared buttons with a single
            // Unblock button, and the install, uninstall and repair strings built above are not
            // emitted.
            if (!lsHelperSoftwareState.Contains("blocked"))
            {
                lsHTML.AppendLine(lsinstallbutton);
                lsHTML.AppendLine(lsuninstallbutton);
                lsHTML.AppendLine(lsrepairbutton);
            }
            else
            {
                // This button reuses the button0_ id of the install button, so a tile holds only
                // one of the two. Its label is fixed text rather than a translated item.
                lsHTML.AppendLine("<div onclick=\"unblockSoftwareNEW(this,event,'" + lsdefaultDeployId + "')\" style='float: left; width: 92px; border: 1px #ff0000 solid;' id='button0_" + lsdefaultDeployId.Replace("-", "") + "' class='divButton'><div style='float: left; width: 22px; height: 22px;padding-right: 3px;'><img src='/fragments2/content/images/uninstall.svg' style='width: 22px; height: 22px;padding-right: 3px;' /></div><div style='float; left; width: 62px; white-space: nowrap; overflow: hidden; text-overflow: ellipsis; font-stretch: condensed; letter-spacing: -0.05em;'>Unblock</div></div>");
            }

            // When detection is flagged, a 2px-wide div holding a dot is appended after the
            // buttons.
            if (lsHelperDetection.ToString().ToLower() == "true")
            {
                          lsHTML.AppendLine("<div style='float: left; width: 2px;'>.</div>");
            }

           
            // Closes the buttons div, the inner div and the outer tile div, in that order.
            lsHTML.AppendLine("</div>");
            lsHTML.AppendLine("</div>");
            lsHTML.AppendLine("</div>");

            return lsHTML.ToString();
        }

        /// <summary>
        /// Renders the whole store as a container div holding one tile per row of loDataTable, in
        /// row order. Every column read in the loop below must exist in the table, otherwise the
        /// column indexer throws. lsMapPath is the site root under which content\menu.xml holds the
        /// translation table.
        /// </summary>
        public static string packagestoreGetHTMLPackages(DataTable loDataTable, string lsClientId, string lsComputerId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable lomenu = new DataTable();
            // A missing or unreadable menu.xml leaves lomenu as an empty table. The empty catch
            // also swallows a file with fewer than two tables, so the page still renders and
            // TranslateItem runs against the empty table.
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet(); loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    // Tables[1] is the second table of the XML data set, and Copy detaches it from
                    // the local DataSet.
                    lomenu = loDataSet.Tables[1].Copy();
                }
                catch { }
            }

            // The hide-repair setting is read from the first row only and applied to every tile.
            // With zero rows it stays "false", but then no tiles are rendered either.
            string lsHideRepairButtons = "false";
            foreach (DataRow dr in loDataTable.Rows)
            {
                lsHideRepairButtons = dr["shelper_hiderepairbuttons"].ToString();
                break;
            }

            StringBuilder lsHTML = new StringBuilder();

            lsHTML.AppendLine("<div id='softwareContainer' class='rlvFloated rlvAutoScroll'>");

            foreach (DataRow dr in loDataTable.Rows)
            {
                // Every tile receives the same lomenu instance, which the item builder passes by
                // ref to TranslateItem.
                lsHTML.AppendLine(packagestoreGetHTMLPackageItem(lsComputerId, lsClientId, dr["deployid"].ToString(), dr["releaseid"].ToString(), lsLanguage, dr["packagetypeid"].ToString(), dr["shelper_greybackground"].ToString(), dr["shelper_data"].ToString(), dr["shelper_searchtag"].ToString(), dr["shelper_update"].ToString(), dr["shelper_license"].ToString(), dr["shelper_image"].ToString(), dr["shelper_packagetype"].ToString(), dr["shelper_status"].ToString(), dr["shelper_language"].ToString(), dr["shelper_software"].ToString(), dr["shelper_softwarestate"].ToString(), dr["biscore"].ToString(), dr["shelper_detection"].ToString(), dr["ReleaseComment"].ToString(), dr["bhelper_intune"].ToString(), lsHideRepairButtons, lomenu, lsApplicationPath).ToString());

            }
            lsHTML.AppendLine("</div>");


            return lsHTML.ToString();

        }

        /// <summary>
        /// Builds the full path of a client's menu.xml in the clients folder under lsMapPath, or
        /// returns "" if the path cannot be built or resolves outside that folder. GetFullPath
        /// normalises segments, so a client id such as ..\x resolves above the base and fails the
        /// StartsWith check. Callers pass the result to File.Exists, which returns false for "".
        /// </summary>
        private static string clientMenuPath(string lsMapPath, string lsClientId)
        {
            try
            {
                string lsBase = Path.GetFullPath(lsMapPath + @"\CluebizData\clients\");
                string lsPath = Path.GetFullPath(lsBase + lsClientId + @"\menu.xml");
                if (!lsPath.StartsWith(lsBase, StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }
                return lsPath;
            }
            catch
            {
                return "";
            }
        }


        /// <summary>
        /// Loads a client's custom fields together with each field's stored answer for one test,
        /// and returns them with the derived columns width, sValue and iRealVisibility added. With
        /// an empty group id the fields are selected by source equal to lsCategory, otherwise by
        /// group id. The connection is opened here and closed before returning.
        /// </summary>
        public static DataTable testGetDataQuestionList2(string lsTestId, string lsClientId, string lsCategory, string lsCustomFieldGroupId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {

            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // Dirty reads are allowed for all queries that follow. The level is set back to READ
            // COMMITTED on the same connection before it is closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");


            // The translation table is needed only for the manufacturer tooltip below, and it
            // stays empty if menu.xml is missing or unreadable.
            DataTable lomenu = new DataTable();
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet(); loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    lomenu = loDataSet.Tables[1].Copy();
                }
                catch { }
            }

            writeToLogFile("testGetDataQuestionList", ClueLogLevel._2_INFO);


            string lsSQL = "";
            lsSQL += "SELECT *, ";
            // The correlated subquery returns at most one stored value for this test and field as
            // sMyValue. With no stored row it is NULL, which ToString turns into "" below, and the
            // default value is then used.
            lsSQL += "(SELECT TOP(1) [sValue] FROM [pe_RobotTestCustomFieldContent] WHERE [test_id]='" + sqlEscape(lsTestId) + "' AND pe_RobotTestCustomFieldContent.[customfield_id]=cus_CustomField.[customfield_id]) [sMyValue] ";
            lsSQL += "FROM [cus_CustomField] ";
            lsSQL += "WHERE [client_id]='" + sqlEscape(lsClientId) + "' ";
            // The source filter and the group filter are alternatives: exactly one of them is
            // added to the query.
            if (lsCustomFieldGroupId == "")
            {
                lsSQL += "AND (([sSource]='" + sqlEscape(lsCategory) + "')) ";
            }
            else
            {
                lsSQL += "AND [customfieldgroup_id]='" + sqlEscape(lsCustomFieldGroupId) + "' ";
            }
            
            // Fields with visibility 0 are excluded, while NULL visibility counts as visible.
            lsSQL += "AND ([iVisibility] <> 0 OR [iVisibility] IS NULL) ";
            // Rows come back ordered by iOrder, then source, then name.
            lsSQL += "ORDER BY [iOrder] ASC, [sSource] ASC, [sName] ASC";



            writeToLogFile("testGetDataQuestionList: " + lsSQL, ClueLogLevel._2_INFO);

            // The SQL result must not already contain columns with the three names added below,
            // because Columns.Add throws on a duplicate name.
            DataTable loDataTable = loDB.GetDataTable(lsSQL, true);

            loDataTable.Columns.Add("width", typeof(int));
            loDataTable.Columns.Add("sValue", typeof(string));
            loDataTable.Columns.Add("iRealVisibility", typeof(int));

            // Each row gets width 100 and the stored answer as sValue, falling back to
            // sDefaultValue when no answer exists. iVisibility is also copied into
            // iRealVisibility, which testGetHTMLQuestionListX filters on.
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                loDataRow["width"] = 100;
                loDataRow["sValue"] = loDataRow["sMyValue"].ToString();
                loDataRow["iRealVisibility"] = loDataRow["iVisibility"];
                if (loDataRow["sMyValue"].ToString() == "")
                {
                    loDataRow["sValue"]=loDataRow["sDefaultValue"].ToString();
                }
            }

 

                string lsManufacturer = "123";
                writeToLogFile("manufacturer is " + lsManufacturer, ClueLogLevel._2_INFO);

                // This pass sets width and value the same way as the loop above. Fields of type
                // "manufact" then have their value replaced with lsManufacturer and their
                // description set to the translated manufacturer tooltip.
                foreach (DataRow loDataRow in loDataTable.Rows)
                {
                    loDataRow["width"] = 100;
                    loDataRow["sValue"] = loDataRow["sMyValue"].ToString();
                    if (loDataRow["sMyValue"].ToString() == "")
                    {
                        loDataRow["sValue"] = loDataRow["sDefaultValue"].ToString();
                    }

                    // The type comparison is exact and case-sensitive, so "Manufact" does not
                    // match.
                    if (loDataRow["stype"].ToString() == "manufact")
                    {
                        loDataRow["svalue"] = lsManufacturer;
                        loDataRow["sFieldDescription"] = clsString.TranslateItem("tooltipmanufacturer", "fastwrapper", lsLanguage, ref lomenu);
                    }
                }



            // Restores READ COMMITTED on this connection before closing it, undoing the level set
            // at the start.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            return loDataTable;

        }
        

        /// <summary>
        /// Renders the visible rows of a question table as an HTML table with a heading. It returns
        /// "" when the table has no rows or when no field yields HTML. It first loads the global
        /// and client translation tables and permission.xml, reads customer names and the user's
        /// roles and licences from the database, then calls customFieldGetLine once per row.
        /// loOrderMeta and the open connection are passed to customFieldGetLine by ref.
        /// </summary>
        public static string testGetHTMLQuestionListX(DataTable loDataTable, string lsClientId, string lsTestId, string lsGroupTitle, string lsGroupDescription, string lsUserId, int liRole, string lsConnectionString, string lsLanguage, int liHeight, bool lbPrinterFriendly, ref DataTable loOrderMeta, string lsApplicationPath, string lsMapPath)
        {
            StringBuilder lsHTML = new StringBuilder();

            if (loDataTable.Rows.Count > 0)
            {

                // As in the other methods, a missing or unreadable menu.xml leaves the translation
                // table empty instead of failing.
                DataTable lomenu = new DataTable();
                if (File.Exists(lsMapPath + @"\content\menu.xml"))
                {
                    try
                    {
                        DataSet loDataSet = new DataSet(); loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                        lomenu = loDataSet.Tables[1].Copy();
                    }
                    catch { }
                }

                // The client menu path comes from clientMenuPath. An empty result or a missing
                // file leaves lomenuClient empty.
                DataTable lomenuClient = new DataTable();
                string lsClientMenuPath = clientMenuPath(lsMapPath, lsClientId);
                if (File.Exists(lsClientMenuPath))
                {
                    try
                    {
                        DataSet loDataSet = new DataSet(); loDataSet.ReadXml(lsClientMenuPath);
                        lomenuClient = loDataSet.Tables[1].Copy();
                    }
                    catch { }
                }

                // permission.xml is kept as a whole DataSet rather than one table, and it stays
                // empty when the file is missing or unreadable.
                DataSet loPermission = new DataSet();
                if (File.Exists(lsMapPath + @"\content\permission.xml"))
                {
                    try
                    {
                        loPermission.ReadXml(lsMapPath + @"\content\permission.xml");
                    }
                    catch { }
                }

                clsDB loDB = new clsDB("");
                loDB.ConnectionString = lsConnectionString;
                loDB.TimeOut = 1800;
                loDB.Connected = true;
                loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

                // These are all general settings rows of the client. The three loops below each
                // scan them for one setting name.
                DataTable loCustomerData = loDB.GetDataTable("SELECT * FROM [cus_general] WHERE [client_id]='" + sqlEscape(lsClientId) + "'", true);

                // The provider name starts from a fixed default and is replaced by the value of
                // any non-empty providername row. If several rows match, the last one wins.
                string lsItemcustomer = "Fentatia";
                foreach (DataRow loDataRow in loCustomerData.Rows)
                {
                    if (loDataRow["sname"].ToString() == "providername" && loDataRow["sValue"].ToString() != "")
                    {
                        lsItemcustomer = loDataRow["sValue"].ToString();
                    }
                }

                // The alternative provider name stays "" unless a non-empty providernamealt row
                // exists.
                string lsItemcustomeralt = "";
                foreach (DataRow loDataRow in loCustomerData.Rows)
                {
                    if (loDataRow["sname"].ToString() == "providernamealt" && loDataRow["sValue"].ToString() != "")
                    {
                        lsItemcustomeralt = loDataRow["sValue"].ToString();
                    }
                }

                // This label defaults to the translated "customer" item and is replaced by a
                // non-empty customername setting.
                string lsItemcomputer = clsString.TranslateItem("customer", "global", lsLanguage, ref lomenu);

                foreach (DataRow loDataRow in loCustomerData.Rows)
                {
                    if (loDataRow["sname"].ToString() == "customername" && loDataRow["sValue"].ToString() != "")
                    {
                        lsItemcomputer = loDataRow["sValue"].ToString();
                    }
                }

                // The user's direct and AD client relations, together with the full ele_CodeDB
                // table, are the inputs from which getRolesAndLicensesFromDB fills the ref strings
                // below.
                DataTable lodata = loDB.GetDataTable("select * from cus_ClientsRelation where user_id='" + sqlEscape(lsUserId) + "'", true);
                DataTable lodataAD = loDB.GetDataTable("select * from cus_ClientsRelationAD where user_id='" + sqlEscape(lsUserId) + "'", true);
                DataTable lodata2 = loDB.GetDataTable("select * from ele_CodeDB", true);

                string lsAllowedRoles = "";
                string lsAllowedRolesExclude = "";
                string lsAllowedLicensesDirect = "";
                string lsAllowedLicensesIndirect = "";
                string lsAllowedLicensesADDirect = "";
                string lsAllowedLicensesADIndirect = "";
                string lsDepartment = "";

                // The call fills all seven strings by ref. Each starts empty, so any value it does
                // not set stays "".
                getRolesAndLicensesFromDB(lsClientId, lsUserId, lodata, lodataAD, lodata2, loPermission, ref lsAllowedRoles, ref lsAllowedRolesExclude, ref lsAllowedLicensesDirect, ref lsAllowedLicensesIndirect, ref lsAllowedLicensesADDirect, ref lsAllowedLicensesADIndirect, ref lsDepartment);

                string lsBgColor = "#ffffff";
                StringBuilder loCustomField = new StringBuilder();

                // Only rows whose iRealVisibility is not 0 are rendered, sorted by iOrder. This
                // filter expression relies on the column that testGetDataQuestionList2 adds.
                foreach (DataRow loDataRow in loDataTable.Select("iRealVisibility<>0", "iOrder ASC"))
                {
                    string lsCondition = "";
                    // If the table has no sCondition column, the indexer throws and the condition
                    // stays "".
                    try
                    {
                        lsCondition = loDataRow["sCondition"].ToString();
                    }
                    catch { }

                    // customFieldGetLine returns the HTML row for this field, or "" when the field
                    // produces nothing.
                    string lsNewNote = customFieldGetLine(loDataRow, "uat", lsBgColor, lbPrinterFriendly, lsClientId, lsUserId, lsTestId, lsTestId, lsItemcustomer, lsItemcustomeralt, lsItemcomputer, lsAllowedRoles, lsAllowedRolesExclude, lsAllowedLicensesDirect, lsAllowedLicensesIndirect, false, false, lsCondition, "", lsLanguage, ref lomenu, ref lomenuClient, ref loOrderMeta, ref loDB, lsApplicationPath, lsMapPath);
                    // The stripe colour flips only after a non-empty row, so skipped fields do not
                    // break the alternation. The first rendered row uses #ffffff, the next
                    // #eeeeee, and so on.
                    if (lsNewNote != "")
                    {
                        if (lsBgColor == "#eeeeee")
                        {
                            lsBgColor = "#ffffff";
                        }
                        else
                        {
                            lsBgColor = "#eeeeee";
                        }
                    }

                    loCustomField.Append(lsNewNote);
                }

                // The heading, description and table are emitted only if at least one row produced
                // HTML.
                if (loCustomField.ToString() != "")
                {
                    lsHTML.AppendLine("<h2>" + lsGroupTitle + "</h2>");
                    lsHTML.AppendLine("<p>" + lsGroupDescription + "</p>");

                    // A positive height wraps the table in a fixed-height div with vertical
                    // scrolling. Zero or a negative height lets the table grow with its content.
                    if (liHeight > 0)
                    {
                        lsHTML.AppendLine("<div style='height: " + liHeight + "px; width: 100%; overflow-y: scroll;'>");
                    }

                    lsHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
                    lsHTML.Append(loCustomField.ToString());
                    lsHTML.AppendLine("</table>");

                    if (liHeight > 0)
                    {
                        lsHTML.AppendLine("</div>");
                    }

                    // A non-breaking-space paragraph adds spacing after the group.
                    lsHTML.AppendLine("<p>&nbsp;</p>");
                }



                // The connection is closed only after all rows are rendered, because
                // customFieldGetLine received it by ref and may use it.
                loDB.Connected = false;
                loDB = null;


            }

            return lsHTML.ToString();
        }



  }
}
