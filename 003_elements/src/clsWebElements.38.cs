/*
 * Builds HTML fragments for a web UI from DataTables, and loads one of those tables from SQL. The
 * robot-task and profile-issue renderers turn each data row into a table row with a checkbox and
 * action buttons. Their onclick or onchange handlers receive a JSON text naming client, item and
 * language. The software-list renderer emits a header row, one row per content entry and a footer
 * row with an add-item select, but no enclosing table. profileGetHTMLIssuesForProfile expects the
 * columns produced by profileGetDataIssuesForProfile, including the shelper_software column that
 * method adds after its query. Every HTML method reloads its translation table from menu.xml on
 * each call and keeps no state between calls.
 */
using OffregLib;
using System;
using System.Data;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Security.Principal;
using System.Text;
using Deliveries;
using Microsoft.Win32;
using TracesAndDeliveries;
using Newtonsoft.Json;
using WelraNex;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Web;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Renders one table row per computer in loDataTable with status images, names, an optional
        /// remote-desktop button and an action select; restore entries in that select come from
        /// loBackupTable rows matching the computer id. lsApplicationPath is not read here, and
        /// image paths use the fixed /fragments2/ prefix.
        /// </summary>
        public static string robottaskGetHTMLComputers(DataTable loDataTable, DataTable loBackupTable, string lsClientId, string lsLanguage, string lsRemoteTools, string lsApplicationPath, string lsMapPath)
        {
            // The translation table starts empty and stays empty when menu.xml is missing,
            // unreadable or yields fewer than two tables, because the catch swallows every
            // exception; TranslateItem then receives that empty table.
            DataTable loConfirmTable = new DataTable();
            //Load confirmation table
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    // Tables[1] is the second table the XML yields; Copy gives a separate table
                    // with the same structure and rows.
                    loConfirmTable = loDataSet.Tables[1].Copy();
                }
                catch
                {

                }
            }

            string lsProcedure = "gethtmlcomputers: ";


            StringBuilder lsResult;
            int liCount;
            
            int liComputers = loDataTable.Rows.Count;
            
            // Logs the row count at info level, e.g. 12 computers gives "gethtmlcomputers: 12".
            writeToLogFile(lsProcedure + liComputers.ToString(), ClueLogLevel._2_INFO);

            lsResult = new StringBuilder();


            lsResult.AppendLine("<table style='width: 100%'>");

            liCount = 0;
            // liCount alternates 1, 0, 1, 0: the first row sets it to 1 and takes the grey
            // 36px-high style, the second reaches 2, is reset to 0 and gets a plain tr, so
            // odd-numbered rows are shaded.
            foreach (DataRow loRow in loDataTable.Rows)
            {
                liCount++;
                if (liCount == 2)
                {
                    liCount = 0;
                }

                if (liCount == 0)
                {
                    lsResult.AppendLine("<tr>");
                }
                else
                {
                    lsResult.AppendLine("<tr style='background-color: #eee; height: 36px;'>");
                }

                
                // The checkbox name is chkcomputer followed by the row id, e.g. id 42 gives
                // chkcomputer42.
                lsResult.AppendLine("<td style='width: 36px;'><input type='checkbox' name='chkcomputer" + loRow["id"].ToString() +  "' class='checkboxcomputer'  style='margin: 4px; width: 22px; height: 22px;' /></td>");
                // simage_online is emitted as raw markup with its double quotes turned into single
                // quotes; the unmodified text is still checked below for "dead", "off" and "_off".
                lsResult.AppendLine("<td style='width: 36px;'>" + loRow["simage_online"].ToString().Replace("\"", "'") + "</td>");
                lsResult.AppendLine("<td style='width: 36px;'>" + loRow["shelper_image"].ToString() + "</td>");
                // Every ~/ in the path is rebased, e.g. ~/Content/images/pc.svg becomes
                // /fragments2/Content/images/pc.svg.
                lsResult.AppendLine("<td style='width: 36px;'><img src='" + loRow["shelper_hardware"].ToString().Replace("~/", "/fragments2/") + "' style='width: 36px; height: 36px;' /></td>");
                lsResult.AppendLine("<td>" + loRow["shelper_name"].ToString() + "</td>");
                lsResult.AppendLine("<td style='width: 36px;'><img src='" + loRow["simage_status"].ToString().Replace("~/", "/fragments2/") + "' style='width: 16px; height: 16px;' /></td>");
                lsResult.AppendLine("<td style='width: 36x;'><img src='" + loRow["simage_software"].ToString().Replace("~/", "/fragments2/") + "' style='width: 36px; height: 36px;' /></td>");
                lsResult.AppendLine("<td>" + loRow["status"].ToString() + "</td>");
                
                string lsRemoteButton = "";
                // The remote button appears only when the online image text contains neither
                // "dead" nor "off" and lsRemoteTools is non-empty; since "_off" contains "off", a
                // row that gets the Wake Up option below never gets this button, and its cell
                // stays empty.
                if (!loRow["simage_online"].ToString().Contains("dead") && 
                    !loRow["simage_online"].ToString().Contains("off") && 
                    lsRemoteTools != "")
                {
                    // The C# escapes produce
                    // remoteconnect(event,"{\"clientid\":\"C\",\"computerid\":\"42\",\"language\":\"en\"}")
                    // inside the single-quoted attribute, so the JavaScript argument is the JSON
                    // text {"clientid":"C","computerid":"42","language":"en"}. The tooltip is the
                    // lblTitleRemote item from the deliveries.staging section.
                    lsRemoteButton = "<div class='divButton' onclick='remoteconnect(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + loRow["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")'><img src='/fragments2/Content/images/remotedesktop.svg' title='" + clsString.TranslateItem("lblTitleRemote", "deliveries.staging", lsLanguage, ref loConfirmTable) + "' style='width: 22px; height: 22px;'></div>";
                }

                lsResult.AppendLine("<td style='width: 36px;' class='mobilehide'>" + lsRemoteButton + "</td>");

                lsResult.AppendLine("<td style='width: 80px;'>" + loRow["shelper_remoteimage"].ToString().Replace("\"", "'") + "</td>");
                
                // Here the outer JavaScript string is delimited by &quot;, which the HTML parser
                // turns into double quotes, and the string is split around + this.value +. On
                // change, the JSON carries the chosen option value as action, e.g.
                // "action":"reboot", with force fixed to "false".
                lsResult.AppendLine("<td style='width: 15%'><select id='computeraction" + loRow["id"].ToString() + "' onchange='taskcomputeraction_onchange(event,&quot;{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + loRow["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\",\\\"action\\\":\\\"\" + this.value + \"\\\",\\\"force\\\":\\\"false\\\"}&quot;)'  style='width: 100%' class='chosen'>");

                string lsKeywordText;
                string lsKeywordValue;
                string lsKeywordImage;

                // The first option has an empty value and the translated moreactions caption, so
                // the select starts on an entry with no action.
                lsKeywordText = clsString.TranslateItem("moreactions", "global", lsLanguage, ref loConfirmTable);
                lsKeywordValue = "";
                lsKeywordImage = "/fragments2/content/images/transparent.png"; 
                lsResult.AppendLine("<option value='" + lsKeywordValue + "' img='" + lsKeywordImage + "'>" + lsKeywordText + "</option>");


                lsKeywordText = "Clean";
                lsKeywordValue = "clean";
                lsKeywordImage = "/fragments2/content/images/transparent.png";
                lsResult.AppendLine("<option value='" + lsKeywordValue + "' img='" + lsKeywordImage + "'>" + lsKeywordText + "</option>");

                lsKeywordText = "Reboot";
                lsKeywordValue = "reboot";
                lsKeywordImage = "/fragments2/content/images/reboot.svg";
                lsResult.AppendLine("<option value='" + lsKeywordValue + "' img='" + lsKeywordImage + "'>" + lsKeywordText + "</option>");

                // The filter matches backup rows by computerid as a string literal, and each match
                // adds one Restore option, so a computer with two backups gets two. The value is
                // restore plus taskrestoreid, e.g. restore17. dLastModified must hold a DateTime,
                // because casting a null cell throws.
                foreach (DataRow loBackupRow in loBackupTable.Select("computerid='" + loRow["id"].ToString() + "'"))
                {
                    lsKeywordText = "Restore " + ((DateTime)loBackupRow["dLastModified"]).ToString("yyyy-MM-dd");
                    lsKeywordValue = "restore" + loBackupRow["taskrestoreid"].ToString();
                    lsKeywordImage = "/fragments2/content/images/restore.svg";
                    lsResult.AppendLine("<option value='" + lsKeywordValue + "' img='" + lsKeywordImage + "'>" + lsKeywordText + "</option>");
                }

                // Rebuild is submitted with the action value reset, not rebuild.
                lsKeywordText = "Rebuild";
                lsKeywordValue = "reset";
                lsKeywordImage = "/fragments2/content/images/unattend.svg";
                lsResult.AppendLine("<option value='" + lsKeywordValue + "' img='" + lsKeywordImage + "'>" + lsKeywordText + "</option>");

                lsKeywordText = "Backup";
                lsKeywordValue = "backup";
                lsKeywordImage = "/fragments2/content/images/backup.svg";
                lsResult.AppendLine("<option value='" + lsKeywordValue + "' img='" + lsKeywordImage + "'>" + lsKeywordText + "</option>");

                // Wake Up is offered only when the online image text contains "_off".
                if (loRow["simage_online"].ToString().Contains("_off"))
                {
                    lsKeywordText = "Wake Up";
                    lsKeywordValue = "wakeup";
                    lsKeywordImage = "/fragments2/content/images/power_on.svg";
                    lsResult.AppendLine("<option value='" + lsKeywordValue + "' img='" + lsKeywordImage + "'>" + lsKeywordText + "</option>");
                }

                lsResult.AppendLine("</select></td>");
                
                lsResult.AppendLine("</tr>");

            }

            // With an empty loDataTable the result is only the opening and closing table tags.
            lsResult.AppendLine("</table>");
            return lsResult.ToString();
        }



        /// <summary>
        /// Produces a block of rows without an enclosing table: a grey header row for the software
        /// group, one row per content entry in igrouporder order, and a footer row whose select
        /// lists fixed actions plus every package in loPackageTable. The header carries class
        /// softwaretablestart and the group id as its value attribute, while the footer carries
        /// class softwaretableend.
        /// </summary>
        public static string profileGetHTMLNewSoftwareList(DataTable loPackageTable, DataTable loContentTable, string lsClientId, string lsSoftwareGroupId, string lsSoftwareGroupTitle, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            StringBuilder loResult = new StringBuilder();
            // An instance is needed because GetSoftwareName is called on an object, unlike the
            // static TranslateItem.
            clsString loString = new clsString();

            DataTable loConfirmTable = new DataTable();
            //Load confirmation table
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loConfirmTable = loDataSet.Tables[1].Copy();
                }
                catch
                {

                }
            }


            loResult.AppendLine("<tr class='softwaretablestart' value='" + lsSoftwareGroupId + "' style='background-color: #cccccc;'>");
            loResult.AppendLine("<td style='width: 4px; background-color: #aaaaaa;'></td>");
            loResult.AppendLine("<td colspan='2' style='padding-left: 8px;'><strong>" + HttpUtility.HtmlEncode(lsSoftwareGroupTitle) + "</strong></td>");
            loResult.AppendLine("<td style='width: 36px;'></div>");
            loResult.AppendLine("<td style='width: 36px;'></div>");
            // The header's info button calls patchactiondirectread with an empty computerid, the
            // same payload the content rows use.
            loResult.AppendLine("<td style='width: 36px;'><div onclick='patchactiondirectread(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div></td>");
            loResult.AppendLine("<td style='width: 36px;'><div onclick='softwareRowMove(event)' class='divButton moveDownButton'><img src='/fragments2/Content/images/arrow_down.svg' style='width: 22px; height: 22px;'></div></td>");
            loResult.AppendLine("<td style='width: 36px;'><div onclick='softwareRowMove(event)' class='divButton moveUpButton'><img src='/fragments2/Content/images/arrow_up.svg' style='width: 22px; height: 22px;'></div></td>");
            // The trash button opens the soeDeleteSoftwareListDirectDialog common dialog with a
            // JSON text holding client, group id and language. Its tooltip is the translated
            // dialogdeletesoftwaregroup item, and the trailing true is passed through to
            // jsoncommondialog.
            loResult.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"softwaregroupid\\\":\\\"" + lsSoftwareGroupId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"soeDeleteSoftwareListDirectDialog\",true)' class='divButton' title='" + clsString.TranslateItem("dialogdeletesoftwaregroup", "global", lsLanguage, ref loConfirmTable) + "'><img src=' /fragments2/Content/images/trash.svg' style='width: 22px; height: 22px;'></div></td>");
            loResult.AppendLine("<td style='width: 36px;'><div onclick='soeeditsoftwarelistremove(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"softwaregroupid\\\":\\\"" + lsSoftwareGroupId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'  title='" + clsString.TranslateItem("dialogunlinksoftwaregroup", "global", lsLanguage, ref loConfirmTable) + "'><img src='/fragments2/Content/images/remove.svg' style='width: 22px; height: 22px;'></div></td>");
            loResult.AppendLine("<td style='width: 36px;'><div onclick='soeeditsoftwarelistclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"softwaregroupid\\\":\\\"" + lsSoftwareGroupId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/edit.svg' style='width: 22px; height: 22px;'></div></td>");
            loResult.AppendLine("<td style='width: 4px; background-color: #aaaaaa;'></td>");
            loResult.AppendLine("</tr>");

            string lsBack = "#ffffff";

            // An empty filter with sort "igrouporder asc" returns all content rows ordered by
            // igrouporder, so the emitted order follows that column rather than the table's row
            // order.
            foreach (DataRow loRow in loContentTable.Select("", "igrouporder asc"))
            {
                string lsSoftwareName = "";

                // The display name is built from manufacturer, product, version, release name and
                // package type, with the architecture argument fixed to "x86".
                lsSoftwareName = loString.GetSoftwareName(loRow["ManufacturerTitle"].ToString(), loRow["Product"].ToString(), loRow["Version"].ToString(), loRow["ReleaseName"].ToString(), "x86", "", loRow["packagetypeid"].ToString(), true, "");


                // The default image is the client's per-release PNG, e.g. client C and release R
                // give /fragments2/FentatiaData/clients/C/pesetup/packages/R_256.png.
                string lsImage = "/fragments2/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + loRow["ReleaseId"].ToString() + "_256.png";

                // The type is lowercased for the switch: "package" keeps the name and image set
                // above, and "reboot" replaces both. Any other type is shown by its lowercased
                // text with a transparent image, unless its unlowered text starts with
                // "scheduled". That check is case-sensitive, so "scheduledX" keeps the package
                // name and image while "ScheduledX" takes the transparent branch.
                switch (loRow["sObjectType"].ToString().ToLower())
                {
                    case "package":
                        break;
                    case "reboot":
                        lsImage = "/fragments2/content/images/reboot.svg";
                        lsSoftwareName = "Reboot";
                        break;
                    default:
                        if (!loRow["sObjectType"].ToString().StartsWith("scheduled"))
                        {
                            lsImage = "/fragments2/content/images/transparent.png";
                            lsSoftwareName = loRow["sObjectType"].ToString().ToLower();
                        }
                        break;
                }

                // lsBack starts white, so the first content row flips to #eeeeee and rows then
                // alternate grey, white, grey.
                switch (lsBack)
                {
                    case "#eeeeee":
                        lsBack = "#ffffff";
                        break;
                    default:
                        lsBack = "#eeeeee";
                        break;
                }

                
                // The row value is the deployid, or the object type when deployid is empty or null
                // (a DBNull cell converts to ""), e.g. a reboot entry with no deploy gets
                // value='reboot'; originalsoftwareid is copied alongside.
                string lsSoftware = loRow["deployid"].ToString();
                if (lsSoftware == "")
                {
                    lsSoftware = loRow["sObjectType"].ToString();
                }

                loResult.AppendLine("<tr class='softwareRow' value='" + lsSoftware + "' originalsoftwareid='" + loRow["originalsoftwareid"].ToString() + "' style='background-color: " + lsBack + ";'>");
                loResult.AppendLine("<td style='width: 4px; background-color: #aaaaaa;'></td>");
                loResult.AppendLine("<td style='width: 36px;'><img src='" + lsImage + "' style='width: 32px; height: 32px;' /> </td>");

                loResult.AppendLine("<td style='width: 36px;'></td>");

                loResult.AppendLine("<td class='softwareRowGrab'>" + HttpUtility.HtmlEncode(lsSoftwareName) + "</td>");
                loResult.AppendLine("<td style='width: 36px;'>");
                // The conditions button, and the schedule button below, are emitted only when the
                // display name is exactly 36 characters long; any other length leaves both cells
                // empty.
                if (lsSoftwareName.Length == 36)
                {
                    loResult.AppendLine("<div onclick='patchactiondirectread(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/conditions_ghost.svg' style='width: 22px; height: 22px;'></div>");
                }
                loResult.AppendLine("</td>");

                loResult.AppendLine("<td style='width: 36px;'>");
                if (lsSoftwareName.Length == 36)
                {
                    // Within that case, entries whose type starts with "scheduled" get date.svg
                    // and the others date_ghost.svg; both call the same handler with the same
                    // payload.
                    if (loRow["sObjectType"].ToString().StartsWith("scheduled"))
                    {
                        loResult.AppendLine("<div onclick='patchactiondirectread(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/date.svg' style='width: 22px; height: 22px;'></div>");
                    }
                    else
                    {
                        loResult.AppendLine("<div onclick='patchactiondirectread(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/date_ghost.svg' style='width: 22px; height: 22px;'></div>");
                    }
                }
                loResult.AppendLine("</td>");

                loResult.AppendLine("<td style='width: 36px;'><div onclick='patchactiondirectread(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div></td>");
                // The move and remove handlers on each content row receive only the event, with no
                // JSON payload.
                loResult.AppendLine("<td style='width: 36px;'><div onclick='softwareRowMove(event)' class='divButton moveDownButton'><img src='/fragments2/Content/images/arrow_down.svg' style='width: 22px; height: 22px;'></div></td>");
                loResult.AppendLine("<td style='width: 36px;'><div onclick='softwareRowMove(event)' class='divButton moveUpButton'><img src='/fragments2/Content/images/arrow_up.svg' style='width: 22px; height: 22px;'></div></td>");
                loResult.AppendLine("<td style='width: 36px;'></div></td>");
                loResult.AppendLine("<td style='width: 36px;'><div onclick='softwareRowDelete(event)' class='divButton'><img src='/fragments2/Content/images/remove.svg' style='width: 22px; height: 22px;'></div></td>");
                loResult.AppendLine("<td style='width: 36px;'></div></td>");
                loResult.AppendLine("<td style='width: 4px; background-color: #aaaaaa;'></td>");
                loResult.AppendLine("</tr>");
            }

            loResult.AppendLine("<tr class='softwaretableend' style='background-color: #cccccc;'>");
            loResult.AppendLine("<td style='width: 4px; background-color: #aaaaaa;'></td>");
            loResult.AppendLine("<td style='width: 36px;'> </td>");
            loResult.AppendLine("<td style='width: 36px;'></td>");
            loResult.AppendLine("<td>");

            // The footer select starts with an empty placeholder, then fixed entries whose values
            // are reboot, patchread and patchinstall.
            loResult.AppendLine("<select style='width: 100%' class='chosen'>");
            loResult.AppendLine("<option img='/fragments2/content/images/transparent.png' value=''></option>");
            loResult.AppendLine("<option img='/fragments2/content/images/reboot.svg' value='reboot'>Reboot</option>");
            loResult.AppendLine("<option img='/fragments2/content/images/patchscan.svg' value='patchread'>Read Patches</option>");
            loResult.AppendLine("<option img='/fragments2/content/images/install.svg' value='patchinstall'>Install Patches</option>");

            foreach (DataRow loRow2 in loPackageTable.Rows)
            {
                string lsImage = "";
                // Packages whose packagetypeid equals this fixed id use windows.svg, and all
                // others use the per-release PNG. Unlike the rows above, these paths are built
                // from lsApplicationPath rather than the fixed /fragments2 prefix.
                if (loRow2["packagetypeid"].ToString() == "9ec362a5-e60c-44b0-a9cc-bf70ea84ba30")
                    lsImage = lsApplicationPath + "/Content/images/windows.svg";
                else
                    lsImage = lsApplicationPath + "/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + loRow2["ReleaseId"].ToString() + "_256.png";

                // The option value is the deployid. The caption joins shelper_software with its
                // apostrophes removed, Title and sLanguages with single spaces, then HTML-encodes
                // the whole text, e.g. "App 1.0", "Setup", "en" gives "App 1.0 Setup en".
                loResult.AppendLine("<option img='" + lsImage + "' value='" + loRow2["deployid"].ToString() + "'>" + HttpUtility.HtmlEncode(loRow2["shelper_software"].ToString().Replace("'", "") + " " + loRow2["Title"].ToString() + " " + loRow2["sLanguages"].ToString()) + "</option>");
            }

            loResult.AppendLine("</select>");


            loResult.AppendLine("</td>");
            loResult.AppendLine("<td style='width: 36px;'></td>");
            loResult.AppendLine("<td style='width: 36px;'></div></td>");
            loResult.AppendLine("<td style='width: 36px;'></div></td>");
            loResult.AppendLine("<td style='width: 36px;'></div></td>");
            loResult.AppendLine("<td style='width: 36px;'></div></td>");
            loResult.AppendLine("<td style='width: 36px;'></div></td>");
            loResult.AppendLine("<td style='width: 36px;'></div></td>");
            loResult.AppendLine("<td style='width: 4px; background-color: #aaaaaa;'></td>");
            loResult.AppendLine("</tr>");

            return loResult.ToString();
        }



        /// <summary>
        /// Runs one SQL query for the profile's assignment rows and returns them with an added
        /// shelper_software display column; the connection is opened here and switched off before
        /// returning.
        /// </summary>
        public static DataTable profileGetDataIssuesForProfile(string lsProfileId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            // The connection string and timeout are set before Connected is switched on.
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            clsString loString = new clsString();
            
            // READ UNCOMMITTED lets the select read without taking shared locks, so it may see
            // uncommitted changes; the level is set back to READ COMMITTED after the rows are
            // read. If the query throws, neither that reset nor the disconnect runs.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsCommand = "";

            lsCommand += "select pe_assignment.* , pe_schedule.profile_id, trc_computer.name, trc_computer.clientid, ";
            lsCommand += "pe_Software.* , ";
            lsCommand += "pe_Release.ReleaseName, pe_package.packagetypeid, ";
            lsCommand += "pe_Manufacturer.ManufacturerTitle, ";
            // founddeployid is the assignment's own deployid when that deploy belongs to a
            // software group related to the schedule's profile, and null otherwise.
            lsCommand += "(select top(1) pe_assignment.deployid from pe_softwaregroupcontent join pe_SoftwareGroupRelation on pe_SoftwareGroupRelation.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id where pe_softwaregroupcontent.deploy_id=pe_assignment.deployid and pe_SoftwareGroupRelation.profile_id=pe_schedule.profile_id) [founddeployid],  ";
            // foundsoftwareid follows the same group link further, through deploy, release and
            // package, to the package's SoftwareID; it is null when any link is missing.
            lsCommand += "(select top(1) pe_package.SoftwareID from pe_softwaregroupcontent join pe_SoftwareGroupRelation on pe_SoftwareGroupRelation.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id join pe_DeployXML on pe_DeployXML.DeployID=pe_SoftwareGroupContent.deploy_id join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID join pe_Package on pe_Package.PackageID=pe_Release.PackageID where pe_softwaregroupcontent.deploy_id=pe_assignment.deployid and pe_SoftwareGroupRelation.profile_id=pe_schedule.profile_id) [foundsoftwareid] ";


            lsCommand += "from pe_assignment ";
            lsCommand += "join trc_computer on trc_Computer.id=pe_Assignment.ComputerId ";
            // Joining pe_schedule on host_id ties each assignment to its computer's schedule
            // profile; a computer with several schedule rows yields one result row per schedule.
            lsCommand += "join pe_schedule on pe_schedule.host_id=trc_Computer.Id ";
            lsCommand += "join pe_DeployXML on pe_DeployXML.DeployId=pe_Assignment.DeployId ";
            lsCommand += "join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID ";
            lsCommand += "join pe_Package on pe_Package.PackageID=pe_Release.PackageID ";
            lsCommand += "join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID ";
            lsCommand += "join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";

            lsCommand += "where  ";

            // Keeps only assignments whose deploy is reached through a software group related to
            // that schedule profile, by requiring the foundsoftwareid subquery to be non-null.
            lsCommand += "(select top(1) pe_package.SoftwareID from pe_softwaregroupcontent join pe_SoftwareGroupRelation on pe_SoftwareGroupRelation.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id join pe_DeployXML on pe_DeployXML.DeployID=pe_SoftwareGroupContent.deploy_id join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID join pe_Package on pe_Package.PackageID=pe_Release.PackageID where pe_softwaregroupcontent.deploy_id=pe_assignment.deployid and pe_SoftwareGroupRelation.profile_id=pe_schedule.profile_id) is not null ";
            // A null profile id becomes an empty string, and single quotes are doubled for the SQL
            // literal, e.g. a'b becomes 'a''b'.
            lsCommand += "and profile_id='" + (lsProfileId ?? "").Replace("'", "''") + "' ";

            // Rows come back sorted by computer name, which is the order
            // profileGetHTMLIssuesForProfile renders them in.
            lsCommand += "order by trc_Computer.name ASC ";

            DataTable loResultTable = loDB.GetDataTable(lsCommand,true);

            // The column is added after the query because the name is computed in C#, and the loop
            // fills it on every row before the table is returned.
            loResultTable.Columns.Add("shelper_software", typeof(string));

            foreach (DataRow loResultRow in loResultTable.Rows)
            {
                
                loResultRow["shelper_software"] = loString.GetSoftwareName(loResultRow["ManufacturerTitle"].ToString(), loResultRow["Product"].ToString(), loResultRow["Version"].ToString(), loResultRow["ReleaseName"].ToString(), "x86", "", loResultRow["packagetypeid"].ToString(), true, "");
            
            }


            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");



            loString = null;
            loDB.Connected = false;
            loDB = null;
            return loResultTable;
        }


        /// <summary>
        /// Renders one shaded row per issue with a checkbox, the computer name, the software name
        /// and, where founddeployid equals deployid, a delete button. It reads the id, name,
        /// shelper_software, founddeployid, deployid and clientid columns; lsMapPath only locates
        /// menu.xml.
        /// </summary>
        public static string profileGetHTMLIssuesForProfile(DataTable loDataTable, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loConfirmTable = new DataTable();
            //Load confirmation table
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loConfirmTable = loDataSet.Tables[1].Copy();
                }
                catch
                {

                }
            }

            StringBuilder loResult = new StringBuilder();

            loResult.AppendLine("<table style=\"width: 100%;\" class=\"gridsearchtable\">");

            // lsBack starts grey, so the first row flips to white and rows alternate white, grey,
            // white.
            string lsBack = "#eeeeee";

            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                switch(lsBack)
                {
                    case "#eeeeee":
                        lsBack = "#ffffff";
                        break;
                    default:
                        lsBack = "#eeeeee";
                        break;
                }
                loResult.AppendLine("<tr style=\"background-color: " + lsBack + "; height: 36px;\">");

                // The checkbox value is the row id, unlike the computer list, which puts the id in
                // the checkbox name.
                loResult.AppendLine("<td style='width: 36px;'><input type='checkbox' value='" + loDataRow["id"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
                loResult.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["name"].ToString()) + "</td>");
                loResult.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["shelper_software"].ToString()) + "</td>");


                // Both ids are compared as strings; a null founddeployid converts to "" and so
                // matches only an empty deployid, leaving the cell blank otherwise.
                if (loDataRow["founddeployid"].ToString() == loDataRow["deployid"].ToString())
                {
                    // The delete button opens profileIssueDeleteDialog with a JSON text holding
                    // the row's client id, the row id as itemid and the language. The icon path
                    // uses lsApplicationPath, and the tooltip is the translated delete item from
                    // the library section.
                    loResult.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + loDataRow["clientid"].ToString() + "\\\",\\\"itemid\\\":\\\"" + loDataRow["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"profileIssueDeleteDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loConfirmTable) + "' style='width: 22px; height: 22px;' /></div></td>");
                }
                else
                {
                    loResult.AppendLine("<td style='width: 36px;'></td>");
                }

                loResult.AppendLine("</tr>");
            }

            loResult.AppendLine("</table>");

            return loResult.ToString();
        }




    }
}
