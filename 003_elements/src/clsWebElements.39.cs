/*
 * Builds the HTML fragments and two-column name/value tables behind a profile's software-list
 * editor, a robot test report header and a robot check settings grid. The HTML methods return
 * markup whose onclick and onchange attributes call client-side functions, passing an escaped JSON
 * object as a string. The database methods open a clsDB connection, switch it to READ UNCOMMITTED,
 * run string-built queries, restore READ COMMITTED and disconnect. Each method that shows labels
 * first loads the second table of content\menu.xml under lsMapPath and hands it by ref to
 * clsString.TranslateItem. If that file is missing or unreadable, an empty table is used instead.
 */
#region Using Directives

using System;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using System.Web;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.UI.WebControls;
using System.IO;

using System.Net.Http;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Web.SessionState;

using System.Drawing.Imaging;
using System.Security.Cryptography.X509Certificates;

using Newtonsoft.Json;
using System.Web.Security;
using WelraNex;
#endregion

namespace elements
{
    public partial class clsWebElements
    {                        
        /// <summary>
        /// Emits one block for each software group row in loGroupTable whose profile_id matches
        /// lsProfileId. A block has a header row with the group's title, its linked profile titles
        /// and the group buttons. Then comes one row per item in loContentTable, in igrouporder
        /// order, and a footer row with a select for adding an item. After all blocks, one final
        /// row offers the unlinked groups and a create button. Columns read without a try must
        /// exist in the tables, or DataRow indexing throws out of the method.
        /// </summary>
        public static string profileGetHTMLSoftwareListForProfile(DataTable loGroupTable, DataTable loContentTable, DataTable loPackageTable, DataTable loSoftwareGroupTable, DataTable loSoftwareGroupRelationtable, string lsProfileId, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Stays an empty table if menu.xml is absent or fails to parse, and every
            // TranslateItem call below receives whichever table results.
            DataTable loMenuTable = new DataTable();


            // The translation table is index 1 of the DataSet read from the XML, so the file must
            // yield at least two tables. Any exception, including a missing second table, is
            // swallowed and leaves loMenuTable empty.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {

                try
                {
                    DataSet loTables2 = new DataSet();
                    loTables2.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Copy gives a table detached from the temporary DataSet, so it can be passed
                    // on by ref independently.
                    loMenuTable = loTables2.Tables[1].Copy();
                }
                catch
                {

                }
            }

            // This instance serves GetSoftwareName and GetConditionsImage. TranslateItem and
            // GetCalculatedVersion are static calls on clsString.
            clsString loStringObject = new clsString();

            StringBuilder sb = new StringBuilder();

            // lsColor flips on every content row, so the first item row gets #eeeeee. It is
            // declared outside the group loop, so the striping carries on across groups instead of
            // restarting per block.
            string lsColor = "#ffffff";
            string lsRowColor = "#ffffff";



            sb.AppendLine("<div style='width: 100%;'>");

            sb.AppendLine("<table style='width: 100%; table-layout: auto;' class='gridsearchtable'>");

            
            // The group filter is a DataTable.Select expression built by concatenating lsProfileId
            // into quotes.
            foreach(DataRow dr in loGroupTable.Select("profile_id='" + lsProfileId + "'"))
            {

                // Collects the titles of every profile linked to this group, sorted ascending,
                // each appended as ", title".
                string olLinkedProfiles = "";

                foreach (DataRow drlink in loSoftwareGroupRelationtable.Select("softwaregroup_id='" + dr["softwaregroup_id"].ToString() + "'", "profiletitle asc"))
                {
                    // Duplicate titles are skipped by a substring test on " " + title. So a title
                    // is also skipped when that text already occurs at a word start inside an
                    // earlier title; for example " Base" is found in ", Test Base".
                    if(olLinkedProfiles.Contains(" " + drlink["profiletitle"].ToString()) == false)
                    {
                        olLinkedProfiles = olLinkedProfiles + ", " + drlink["profiletitle"].ToString();
                    }
                }
                // Drops only the leading comma and keeps the space. For example ", A, B" becomes "
                // A, B", which then sits right after the bold group title.
                if (olLinkedProfiles.Length > 0) olLinkedProfiles = olLinkedProfiles.Substring(1);

                //start
                sb.AppendLine("<tr class='softwaretablestart' value='" + dr["softwaregroup_id"].ToString() + "' style='background-color: #cccccc;'>");
                // Every row in the table opens and closes with a 4px #aaaaaa cell, which frames
                // each block at its sides.
                sb.AppendLine("<td style='width: 4px; background-color: #aaaaaa;'></td>");
                
                // Both the group title and the linked-profile list are HTML-encoded. The list's
                // leading space separates it from the bold title.
                sb.AppendLine("<td colspan='3' style='padding-left: 8px;'>" + "<strong>" + HttpUtility.HtmlEncode(dr["sTitle"].ToString()) + "</strong>" + HttpUtility.HtmlEncode(olLinkedProfiles) + "</td>");

                sb.AppendLine("<td style='width: 36px;'></td>");
                sb.AppendLine("<td style='width: 36px;'></td>");
                // The C# escapes produce \" inside a JavaScript double-quoted string inside a
                // single-quoted attribute. jsoncommondialog thus gets a JSON text with clientid,
                // softwaregroupid and language, plus the dialog name and a boolean flag.
                sb.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"softwaregroupid\\\":\\\"" + dr["softwaregroup_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"soeSoftwareGroupInfoDialog\",false)' class='divButton'><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div></td>");
                // The group move buttons carry no id. softwareRowMove receives only the click
                // event, and the direction is told apart by the moveDownButton or moveUpButton
                // class.
                sb.AppendLine("<td style='width: 36px;'><div onclick='softwareRowMove(event)' class='divButton moveDownButton'><img src='/fragments2/Content/images/arrow_down.svg' style='width: 22px; height: 22px;'></div></td>");
                sb.AppendLine("<td style='width: 36px;'><div onclick='softwareRowMove(event)' class='divButton moveUpButton'><img src='/fragments2/Content/images/arrow_up.svg' style='width: 22px; height: 22px;'></div></td>");
                // The tooltip comes from the "global" section of the translation table. It is
                // inserted into a single-quoted title attribute without encoding.
                sb.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"softwaregroupid\\\":\\\"" + dr["softwaregroup_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"soeDeleteSoftwareListDirectDialog\",true)' class='divButton'  title='" + clsString.TranslateItem("dialogdeletesoftwaregroup", "global", lsLanguage,  ref loMenuTable) + "'><img src='/fragments2/Content/images/trash.svg' style='width: 22px; height: 22px;'></div></td>");
                // Unlinking and editing call their own client functions with the same JSON payload
                // shape as the dialog buttons above, but with no dialog name.
                sb.AppendLine("<td style='width: 36px;'><div onclick='soeeditsoftwarelistremove(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"softwaregroupid\\\":\\\"" + dr["softwaregroup_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'  title='" + clsString.TranslateItem("dialogunlinksoftwaregroup", "global", lsLanguage,  ref loMenuTable) + "'><img src='/fragments2/Content/images/remove.svg' style='width: 22px; height: 22px;'></div></td>");
                sb.AppendLine("<td style='width: 36px;'><div onclick='soeeditsoftwarelistclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"softwaregroupid\\\":\\\"" + dr["softwaregroup_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButton'><img src='/fragments2/Content/images/edit.svg' style='width: 22px; height: 22px;'></div></td>");

                sb.AppendLine("<td style='width: 4px; background-color: #aaaaaa;'></td>");
                sb.AppendLine("</tr>");
                //end


                foreach (DataRow dr2 in loContentTable.Select("softwaregroup_id='" + dr["softwaregroup_id"].ToString() + "'", "igrouporder ASC"))
                {
                    // One try covers the whole item row. If any step throws, the message is logged
                    // and the loop moves to the next item, but any cells already appended for this
                    // row stay in sb.
                    try
                    {
                            // The architecture defaults to "x86" and is replaced by the row's
                            // title column when that column exists. A missing column throws inside
                            // the inner try and keeps the default.
                            string lsOperatingSystemImageArch = "x86";
                            try
                            {
                                lsOperatingSystemImageArch = dr2["title"].ToString();
                            }
                            catch
                            {
                            }
                            // Builds the display name from manufacturer, product, version, release
                            // name, architecture and package type id.
                            string lsSoftwareTitle = loStringObject.GetSoftwareName(dr2["ManufacturerTitle"].ToString(), dr2["Product"].ToString(), dr2["Version"].ToString(), dr2["ReleaseName"].ToString(), lsOperatingSystemImageArch, "", dr2["packagetypeid"].ToString(),  true, "").ToString();
                            // The icon URL is web-relative, under lsApplicationPath. The existence
                            // check below tests the same file through the physical lsMapPath with
                            // backslashes.
                            string lsTypeImage = lsApplicationPath + "/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + dr2["ReleaseId"].ToString() + "_256.png";

                            // A release without a ReleaseId_256.png on disk falls back to the
                            // transparent placeholder image.
                            if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + dr2["ReleaseId"].ToString() + "_256.png") == false)
                            {
                                lsTypeImage = lsApplicationPath + "/content/images/transparent.png";
                            }





                            // The switch lowercases the type, but the default branch tests
                            // StartsWith("scheduled") on the original casing. So "Scheduled..."
                            // with a capital S loses its package icon and name, while
                            // "scheduled..." keeps them.
                            switch (dr2["sObjectType"].ToString().ToLower())
                            {
                                // The three built-in action types get a fixed icon and an English
                                // title. Their values match the option values offered in the
                                // footer select further down.
                                case "reboot":
                                    lsTypeImage = lsApplicationPath + "/content/images/reboot.svg";
                                    lsSoftwareTitle = "Reboot";
                                    break;
                                case "patchread":
                                    lsTypeImage = lsApplicationPath + "/content/images/patchscan.svg";
                                    lsSoftwareTitle = "Read Patches";
                                    break;
                                case "patchinstall":
                                    lsTypeImage = lsApplicationPath + "/content/images/install.svg";
                                    lsSoftwareTitle = "Install Patches";
                                    break;
                                // "package" keeps the package icon and the name built above.
                                case "package":
                                    break;
                                default:
                                    // Any other type gets the transparent icon and shows its
                                    // lowercased type name as the title. Types starting with
                                    // "scheduled" keep the package icon and name instead.
                                    if(dr2["sObjectType"].ToString().StartsWith("scheduled") == false)
                                    {
                                        lsTypeImage = lsApplicationPath + "/content/images/transparent.png";
                                        lsSoftwareTitle = dr2["sObjectType"].ToString().ToLower();
                                    }
                                    
                                    break;
                            }
                            lsSoftwareTitle = lsSoftwareTitle.ToString();





                            // Toggles the stripe color for this item row.
                            if (lsColor == "#eeeeee")
                            {
                                lsColor = "#ffffff";
                            } else
                            {
                                lsColor = "#eeeeee";
                            }
                            lsRowColor = lsColor;

                            // The row id is the deploy id, or, for built-in actions without one,
                            // the object type such as "reboot". Its length later decides which
                            // per-item buttons appear.
                            string lsID = dr2["deployid"].ToString();
                            if(lsID == "")
                            {
                                lsID = dr2["sObjectType"].ToString();
                            }


                            string lsConditionTitle = "";

                            
                            // The condition text reads "OS Architecture Platform", joined by
                            // single spaces. It serves as the tooltip on the condition and
                            // schedule buttons.
                            lsConditionTitle = dr2["sOS"].ToString();
                            
                            lsConditionTitle = lsConditionTitle + " " + dr2["sArchitecture"].ToString();
                            lsConditionTitle = lsConditionTitle + " " + dr2["sPlatform"].ToString();


                            string imgName = "";
                            // If GetConditionsImage throws, imgName stays "", and the condition
                            // button's image src then ends at the images folder.
                            try
                            {
                                imgName = loStringObject.GetConditionsImage(dr2["sArchitecture"].ToString(), dr2["sOS"].ToString(), dr2["sPlatform"].ToString());

                            }
                            catch
                            {

                            }




                            // The row carries lsID and originalsoftwareid as attributes for the
                            // client code that reorders or deletes rows.
                            sb.AppendLine("<tr class='softwareRow' value='" + HttpUtility.HtmlEncode(lsID) + "' originalsoftwareid='" + HttpUtility.HtmlEncode(dr2["originalsoftwareid"].ToString()) + "' style='background-color: " + lsRowColor + ";'>");
                            sb.AppendLine("<td style='width: 4px; background-color: #aaaaaa;'></td>");

                            sb.AppendLine("<td style='width: 36px;'><img src='" + HttpUtility.HtmlEncode(lsTypeImage) + "' style='width: 32px; height: 32px;' /> </td>");

                        // This cell holds at most one helper button. An update arrow appears when
                        // shelper_imageurl contains "update.svg"; otherwise a hidden import button
                        // appears when originalsoftwareid is set. If any column is missing, the
                        // exception is swallowed and the cell stays empty.
                        sb.AppendLine("<td style='width: 36px;'>");

                        try
                        {
                            if (dr2["shelper_imageurl"].ToString().Contains("update.svg") == true)
                            {
                                // The update click passes the target deploy id and a new title in
                                // which the local version text is replaced by the target version.
                                // For example, "App 1.2 x64" with local 1.2 and target 1.3 becomes
                                // "App 1.3 x64". JavaScriptStringEncode keeps both arguments valid
                                // inside the JS string literals.
                                sb.AppendLine("<div class='divButton'><img src='" + HttpUtility.HtmlEncode(dr2["shelper_imageurl"].ToString()) + "'  title='" + HttpUtility.HtmlEncode(dr2["shelper_localversion"].ToString() + " -> " + dr2["shelper_targetversion"].ToString()) + "' style='width: 22px; height: 22px;' onclick='updateSoftwareInList(event, \"" + HttpUtility.JavaScriptStringEncode(dr2["shelper_targetdeployid"].ToString()) + "\", \"" + HttpUtility.JavaScriptStringEncode(lsSoftwareTitle.ToString().Replace(dr2["shelper_localversion"].ToString(), dr2["shelper_targetversion"].ToString())) + "\")'  /></div>");

                            } else if (dr2["originalsoftwareid"].ToString() != "")
                            {
                                // The tooltip is the calculated version followed by " -> " with
                                // nothing after it.
                                string lsVersion = clsString.GetCalculatedVersion(dr2["ReleaseName"].ToString());

                                // The import button is rendered with display:none. Its id is
                                // "importsoftware" plus the original software id, so it can be
                                // looked up by that id.
                                sb.AppendLine("<div id='importsoftware" + dr2["originalsoftwareid"].ToString() + "' class='divButton' title='" + lsVersion + " -> ' onclick='libraryimportclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"softwareid\\\":\\\"" + dr2["originalsoftwareid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' style='display: none;' ><img src='/fragments2/content/images/downloadfromcloud.png' style='width: 22px; height: 22px;'/></div>");
                            }
                        } catch
                        {

                        }
                        
                            sb.AppendLine("</td>");

                            try
                            {
                                // The title cell carries the softwareRowGrab class.
                                sb.AppendLine("<td class='softwareRowGrab'>" + HttpUtility.HtmlEncode(lsSoftwareTitle.ToString()) + "</td>");
                            }
                            catch
                            {
                            }
                        
                            





                            // A canonical GUID string is 36 characters long. So real deploy ids
                            // get the condition, schedule and info buttons, while built-in actions
                            // whose id is a short type name like "reboot" get empty cells in the
                            // same positions.
                            if (lsID.ToString().Length == 36) //requires a deployid
                            {
                                // Hidden divs named platform, os and architecture carry the
                                // current condition values next to the button. The dialog is keyed
                                // by softwaregroupcontent_id, not by the deploy id.
                                sb.AppendLine("<td style='width: 36px;'><div name='platform' value='" + HttpUtility.HtmlEncode(dr2["sPlatform"].ToString()) + "'></div><div name='os' value='" + HttpUtility.HtmlEncode(dr2["sOS"].ToString()) + "' ></div><div name='architecture' value='" + HttpUtility.HtmlEncode(dr2["sArchitecture"].ToString()) + "' ></div><div onclick='conditiondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"itemid\\\":\\\"" + dr2["softwaregroupcontent_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"soeConditionsDialog\",false)' class='divButton'><img src='/fragments2/Content/images/" + HttpUtility.HtmlEncode(imgName) + "' style='width: 22px; height: 22px;' title='" + HttpUtility.HtmlEncode(lsConditionTitle) + "'></div></td>");
                            } else
                            {
                                sb.AppendLine("<td style='width: 36px;'></td>");
                            }
                            

                            if(lsID.ToString().Length == 36)
                            { //requires a deployid
                                // Both branches open the same schedule dialog. Scheduled types
                                // show date.svg, and all others show date_ghost.svg.
                                if(dr2["sObjectType"].ToString().StartsWith("scheduled") == true)
                                {
                                    sb.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"itemid\\\":\\\"" + dr2["softwaregroupcontent_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"soeScheduleDateDialog\",false)' class='divButton'><img src='/fragments2/Content/images/date.svg' style='width: 22px; height: 22px;' title='" + HttpUtility.HtmlEncode(lsConditionTitle) + "'></div></td>");
                                } else
                                {
                                    sb.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"itemid\\\":\\\"" + dr2["softwaregroupcontent_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"soeScheduleDateDialog\",false)' class='divButton'><img src='/fragments2/Content/images/date_ghost.svg' style='width: 22px; height: 22px;' title='" + HttpUtility.HtmlEncode(lsConditionTitle) + "'></div></td>");
                                }
                            } else
                            {
                                sb.AppendLine("<td style='width: 36px;'></td>");
                            }


                            
                            if (lsID.ToString().Length == 36)
                            { //requires a deploy id
                                // The info dialog reads the deploy_id column, which is a different
                                // column from the deployid used for lsID.
                                sb.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"deployid\\\":\\\"" + dr2["deploy_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"soeInfoDialog\",false)' class='divButton'><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div></td>");
                            } else
                            {
                                sb.AppendLine("<td style='width: 36px;'></td>");
                            }


                            // Item move and delete buttons pass only the click event, so the
                            // client works on the row that contains the clicked button.
                            sb.AppendLine("<td style='width: 36px;'><div onclick='softwareRowMove(event)' class='divButton moveDownButton'><img src='/fragments2/Content/images/arrow_down.svg' style='width: 22px; height: 22px;'></div></td>");
                            sb.AppendLine("<td style='width: 36px;'><div onclick='softwareRowMove(event)' class='divButton moveUpButton'><img src='/fragments2/Content/images/arrow_up.svg' style='width: 22px; height: 22px;'></div></td>");
                            sb.AppendLine("<td style='width: 36px;'></div></td>");
                            sb.AppendLine("<td style='width: 36px;'><div onclick='softwareRowDelete(event)' class='divButton'><img src='/fragments2/Content/images/remove.svg' style='width: 22px; height: 22px;'></div></td>");
                            sb.AppendLine("<td style='width: 36px;'></div></td>");
                            sb.AppendLine("<td style='width: 4px; background-color: #aaaaaa;'></td>");
                            sb.AppendLine("</tr>");

                    }
                    catch(Exception ex)
                    {
                        // Only the exception message is logged, at level _2_INFO.
                        writeToLogFile("error: " + ex.Message, ClueLogLevel._2_INFO);
                    }
                }


                //start
                sb.AppendLine("<tr class='softwaretableend' style='background-color: #cccccc;'>");
                // The footer row of each block holds the select for adding an item to that group.
                sb.AppendLine("<td style='width: 4px; background-color: #aaaaaa;'></td>");

                sb.AppendLine("<td style='width: 36px;'> </td>");
                sb.AppendLine("<td style='width: 36px;'> </td>");
                // The placeholder comes from the "deliveries.settings.profile" section. It is
                // inserted unencoded into the data-placeholder attribute.
                var lsSelectTitle = clsString.TranslateItem("addsoftware", "deliveries.settings.profile", lsLanguage,  ref loMenuTable);
                sb.AppendLine("<td>");
                sb.AppendLine("<select style='width: 100%' class='chosen' data-placeholder='" + lsSelectTitle + "'>");

                // The first option is empty, so the select starts on its placeholder. Each
                // option's img attribute carries an icon URL for that entry.
                sb.AppendLine("<option img='" + lsApplicationPath + "/content/images/transparent.png' value=''></option>");
                sb.AppendLine("<option img='" + lsApplicationPath + "/content/images/reboot.svg' value='reboot'>Reboot</option>");
                sb.AppendLine("<option img='" + lsApplicationPath + "/content/images/patchscan.svg' value='patchread'>Read Patches</option>");
                sb.AppendLine("<option img='" + lsApplicationPath + "/content/images/install.svg' value='patchinstall'>Install Patches</option>");
                // loPackageTable is not filtered per group, so every block's footer lists the same
                // packages. Each package option's value is its deployid.
                foreach(DataRow drPackage in loPackageTable.Rows)
                {
                    string olImageURL = "";
                    // Packages of this one fixed packagetypeid get windows.svg. All others point
                    // at the per-client release image, without the on-disk fallback used for item
                    // rows.
                    if(drPackage["packagetypeid"].ToString() == "9ec362a5-e60c-44b0-a9cc-bf70ea84ba30")
                    {
                        olImageURL = lsApplicationPath + "/Content/images/windows.svg";
                    } else
                    {
                        olImageURL = lsApplicationPath + "/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + drPackage["ReleaseId"].ToString() + "_256.png";
                    }
                    // The visible label joins the software name, the title and the languages with
                    // single spaces, and the whole label is HTML-encoded.
                    sb.AppendLine("<option img='" + HttpUtility.HtmlEncode(olImageURL) + "' value='" + HttpUtility.HtmlEncode(drPackage["deployid"].ToString()) + "'>" + HttpUtility.HtmlEncode(drPackage["shelper_software"].ToString() + " " + drPackage["Title"].ToString() + " " + drPackage["sLanguages"].ToString()) + "</option>");
                }

                sb.AppendLine("</select>");
                sb.AppendLine("</td>");
                sb.AppendLine("<td style='width: 36px;'></td>");




                sb.AppendLine("<td style='width: 36px;'></div></td>");
                sb.AppendLine("<td style='width: 36px;'></div></td>");
                sb.AppendLine("<td style='width: 36px;'></div></td>");
                sb.AppendLine("<td style='width: 36px;'></div></td>");
                sb.AppendLine("<td style='width: 36px;'></div></td>");
                sb.AppendLine("<td style='width: 36px;'></div></td>");
                sb.AppendLine("<td style='width: 36px;'></div></td>");

                sb.AppendLine("<td style='width: 4px; background-color: #aaaaaa;'></td>");
                sb.AppendLine("</tr>");
                //end
            }
            



            // Once all blocks are written, a final row lets the user link another group to the
            // profile or create a new one.
            sb.AppendLine("<tr class='softwaretablestart' style='background-color: #cccccc;'>");
            sb.AppendLine("<td style='width: 4px; background-color: #aaaaaa;'></td>");
            sb.AppendLine("<td colspan='3'>");
            // In this onchange attribute, &quot; delimits the JS string, because the HTML parser
            // decodes it to a double quote before the script runs.
            sb.AppendLine("<select style='width: 100%' data-placeholder='" + clsString.TranslateItem("addsoftwaregroup", "deliveries.settings.profile", lsLanguage,  ref loMenuTable) + "' id='ddlSoftware' class='chosen' onchange='soelinksoftwarelistclick2(event,&quot;{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}&quot;)' >");
            sb.AppendLine("<option img='" + lsApplicationPath + "/content/images/transparent.png' value=''></option>");
            foreach (DataRow dr in loSoftwareGroupTable.Rows)
            {
                // A group is offered only if no relation row pairs it with this profile. Groups
                // that are already linked are left out.
                if (loSoftwareGroupRelationtable.Select("profile_id='" + lsProfileId + "' AND softwaregroup_id='" + dr["softwaregroup_id"].ToString() + "'").Length == 0)
                {

                    // osbase_id is optional. A missing column leaves lsBaseId empty, so the group
                    // gets the default icon.
                    string lsBaseId = "";
                    try
                    {
                        lsBaseId = dr["osbase_id"].ToString();
                    }
                    catch
                    {
                    }
                    string lsImageURL = "";

                    string lsSoftwareTitle = dr["stitle"].ToString();
                    lsImageURL = lsApplicationPath + "/Content/images/packagetype9ec362a5-e60c-44b0-a9cc-bf70ea84ba30.svg";
                    // The comparison uppercases lsBaseId, so the match ignores case.
                    if (lsBaseId.ToUpper() == "4AC4C323-D376-4DE9-A395-5E9831ECB56E")//apple
                    {
                        lsImageURL = lsApplicationPath + "/Content/images/apple.svg";
                    }


                    sb.AppendLine("<option img='" + HttpUtility.HtmlEncode(lsImageURL) + "' value='" + HttpUtility.HtmlEncode(dr["softwaregroup_id"].ToString()) + "'>" + HttpUtility.HtmlEncode(lsSoftwareTitle) + "</option>");
                }
            }
                
            sb.AppendLine("</select>");


            sb.AppendLine("</td>");
            sb.AppendLine("<td style='width: 36px;'></td>");


            // The create button's label is translated and inserted without HTML encoding.
            sb.AppendLine("<td colspan='6'><div style='width: 160px;' onclick='soecreatesoftwarelistclick2(event,&quot;{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}&quot;)' class='divButton'>" + clsString.TranslateItem("btnCreateSoftwareList", "deliveries.settings.profile", lsLanguage,  ref loMenuTable) + "</div></td>");
            sb.AppendLine("<td style='width: 4px; background-color: #aaaaaa;'></td>");
            sb.AppendLine("</tr>");

            // The closing strip row spans the table, finishing the grey frame at the bottom.
            sb.AppendLine("<tr class='softwaretableend' style='background-color: #aaaaaa; height: 4px;'>");
            sb.AppendLine("<td colspan='12'> </td>");
            sb.AppendLine("</tr>");
            sb.AppendLine("</table>");
            sb.AppendLine("</div>");
                

            return sb.ToString();
        }




        /// <summary>
        /// Returns name/value rows for a robot test report header. Four rows come straight from the
        /// passed metadata with translated labels. Then, for each pe_robottest row with this test
        /// id, the method adds one profile-title row per matching pe_profile and a "Template" row.
        /// </summary>
        public static DataTable robotreportGetDataTestHeader(string lsTestId, string lsDeployId, string lsMetaDate, string lsMetaOS, string lsMetaArchitecture, string lsMetaComputerName, string lsMetaAppVString, string lsConnectionString, string lsLanguage, string lsMapPath)
        {
            DataTable loMenuTable = new DataTable();


            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {

                try
                {
                    DataSet loTables2 = new DataSet();
                    loTables2.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuTable = loTables2.Tables[1].Copy();
                }
                catch
                {

                }
            }

            // The result always has the string columns name and value. Callers get at least the
            // four metadata rows even when the test id matches nothing.
            DataTable dtResult = new DataTable();
            dtResult.Columns.Add("name", typeof(string));
            dtResult.Columns.Add("value", typeof(string));

            DataRow drNew = dtResult.NewRow();
            drNew["name"] = clsString.TranslateItem("date", "global", lsLanguage, ref loMenuTable);
            drNew["value"] = lsMetaDate;
            dtResult.Rows.Add(drNew);

            drNew = dtResult.NewRow();
            drNew["name"] = clsString.TranslateItem("os", "global", lsLanguage, ref loMenuTable);
            drNew["value"] = lsMetaOS;
            dtResult.Rows.Add(drNew);

            drNew = dtResult.NewRow();
            drNew["name"] = clsString.TranslateItem("lblTitleApplicationArchitecture", "global", lsLanguage, ref loMenuTable);
            drNew["value"] = lsMetaArchitecture;
            dtResult.Rows.Add(drNew);

            drNew = dtResult.NewRow();
            drNew["name"] = clsString.TranslateItem("devicename", "global", lsLanguage, ref loMenuTable);
            drNew["value"] = lsMetaComputerName;
            dtResult.Rows.Add(drNew);


            


            // clsDB is given the connection string before Connected is set to true, so the
            // connection opens with it. The isolation level is set on that connection for every
            // query that follows.
            clsDB loDBModule = new clsDB("");
            loDBModule.ConnectionString = lsConnectionString;
            loDBModule.TimeOut = 1800;
            loDBModule.Connected = true;
            loDBModule.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // The test id is quote-doubled before being placed in the SQL literal, and null
            // becomes "".
            foreach (DataRow dr in loDBModule.GetDataTable("SELECT * FROM pe_robottest where test_id='" + (lsTestId ?? "").Replace("'", "''") + "'", true).Rows)
            {
                // Runs one nested pe_profile query per test row. A profile id with no match adds
                // no profile row, but the Template row is still added.
                foreach (DataRow dr2 in loDBModule.GetDataTable("SELECT * FROM pe_profile where profile_id='" + dr["profile_id"].ToString().Replace("'", "''") + "'", true).Rows)
                {
                    drNew = dtResult.NewRow();
                    drNew["name"] = clsString.TranslateItem("profile", "global", lsLanguage, ref loMenuTable);
                    drNew["value"] = dr2["profiletitle"].ToString();
                    dtResult.Rows.Add(drNew);
                }

                drNew = dtResult.NewRow();
                // The "Template" label is a literal and is not translated, unlike the other
                // labels.
                drNew["name"] = "Template";
                drNew["value"] = dr["sTemplate"].ToString();
                dtResult.Rows.Add(drNew);
            }






            // Restores READ COMMITTED before disconnecting, so the connection is not left at the
            // looser level.
            loDBModule.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDBModule.Connected = false;
            loDBModule = null;

            return dtResult;
        }

        /// <summary>
        /// Resolves the package behind a deploy id and returns name/value rows describing it. The
        /// rows are manufacturer, product and version, release name, architecture, an optional
        /// internal id, package type and unpacked size.
        /// </summary>
        public static DataTable robotreportGetDataPackageHeader(string lsTestId, string lsDeployId, string lsConnectionString, string lsLanguage, string lsMapPath)
        {
            DataTable dtResult = new DataTable();
            dtResult.Columns.Add("name", typeof(string));
            dtResult.Columns.Add("value", typeof(string));

            DataTable loMenuTable = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {

                try
                {
                    DataSet loTables2 = new DataSet();
                    loTables2.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuTable = loTables2.Tables[1].Copy();
                }
                catch
                {

                }
            }

            clsDB loDBModule = new clsDB("");
            loDBModule.ConnectionString = lsConnectionString;
            loDBModule.TimeOut = 1800;
            loDBModule.Connected = true;
            loDBModule.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsPackageId = "";
            string lsReleaseId = "";
            string lsSoftwareId = "";
            // When no deploy id is passed, it is taken from the test's pe_RobotTest row; with
            // several rows, the last one read wins. A null lsDeployId is not equal to "" and skips
            // this lookup.
            if(lsDeployId == "") //its deploy_id is not know, fetch it from DB
            {
                foreach (DataRow dr3 in loDBModule.GetDataTable("SELECT * FROM pe_RobotTest where [test_id]='" + (lsTestId ?? "").Replace("'", "''") + "'", true).Rows)
                {
                    lsDeployId = dr3["deploy_id"].ToString();
                }
            }


            // This join maps the deploy id to package, release and software ids. If several rows
            // match, the last row's values are kept.
            foreach (DataRow dr2 in loDBModule.GetDataTable("SELECT * FROM pe_Package JOIN pe_Release on pe_Release.PackageId=pe_Package.PackageId join pe_DeployXML on pe_DeployXML.ReleaseId=pe_Release.ReleaseId where [deployid]='" + (lsDeployId ?? "").Replace("'", "''") + "'", true).Rows)
            {
                lsPackageId = dr2["packageid"].ToString();
                lsReleaseId = dr2["releaseid"].ToString();
                lsSoftwareId = dr2["softwareid"].ToString();
            }
            writeToLogFile("packagei2d is " + lsPackageId, ClueLogLevel._2_INFO);
            writeToLogFile("deployid2 is " + lsDeployId, ClueLogLevel._2_INFO);



            DataRow drNew = dtResult.NewRow();
            // This query runs even if nothing matched and lsPackageId is still "". It then returns
            // no rows, leaving a table with only its two columns. Each release of the package
            // yields its own row here, so the block of rows below repeats once per release.
            foreach (DataRow dr in loDBModule.GetDataTable("SELECT *, (select top(1) [Value] FROM pe_ReleaseMeta WHERE [Name]='internalid' AND [pe_ReleaseMeta].[ReleaseId]=[pe_Release].[ReleaseId]) [InternalId] " +
                "FROM [pe_Software] " +
                "JOIN [pe_Package] on [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId] " +
                "join pe_Manufacturer on pe_Manufacturer.manufacturerid=pe_Software.manufacturerid " +
                "join pe_Release on pe_Release.PackageId=pe_Package.PackageId " +
                "JOIN pe_PackageType on pe_PackageType.PackageTypeID=pe_Package.PackageTypeID " +
                "JOIN pe_Architecture on pe_Architecture.architectureid=pe_Package.architectureid " +
                "where [pe_Package].[PackageId]='" + lsPackageId.Replace("'", "''") + "'", true).Rows)
            {
                // Each label is translated, and the values are copied as text from the joined row.
                drNew = dtResult.NewRow();
                drNew["name"] = clsString.TranslateItem("lblTitleManufacturer", "global", lsLanguage, ref loMenuTable);
                drNew["value"] = dr["ManufacturerTitle"].ToString();
                dtResult.Rows.Add(drNew);


                drNew = dtResult.NewRow();
                drNew["name"] = clsString.TranslateItem("lblTitleProduct", "global", lsLanguage, ref loMenuTable);
                // Product and version are combined into one value separated by a space, for
                // example "Reader 11".
                drNew["value"] = dr["Product"].ToString()  + " " + dr["version"].ToString();
                dtResult.Rows.Add(drNew);


                

                drNew = dtResult.NewRow();
                drNew["name"] = clsString.TranslateItem("lblTitleProductVersion", "global", lsLanguage, ref loMenuTable);
                drNew["value"] = dr["ReleaseName"].ToString();
                dtResult.Rows.Add(drNew);



                drNew = dtResult.NewRow();
                drNew["name"] = clsString.TranslateItem("lblTitleApplicationArchitecture", "global", lsLanguage, ref loMenuTable);
                drNew["value"] = dr["Title"].ToString();
                dtResult.Rows.Add(drNew);

                // The internal id comes from the TOP(1) subquery on pe_ReleaseMeta. Its row is
                // added only when that value is non-empty, and its label is a fixed English
                // string.
                if (dr["internalid"].ToString() != "")
                {
                    drNew = dtResult.NewRow();
                    drNew["name"] = "Internal Id";
                    drNew["value"] = dr["internalid"].ToString();
                    dtResult.Rows.Add(drNew);
                }

                drNew = dtResult.NewRow();
                drNew["name"] = clsString.TranslateItem("packagetype", "global", lsLanguage, ref loMenuTable);
                drNew["value"] = dr["Description"].ToString();
                dtResult.Rows.Add(drNew);

                // The size lookup uses lsReleaseId from the deploy lookup, not the release of the
                // current row.
                foreach (DataRow dr2 in loDBModule.GetDataTable("SELECT * FROM [pe_ProductivePackage] WHERE [id]='" + lsReleaseId.Replace("'", "''") + "'", true).Rows)
                {
                    long llSize = 0;
                    try
                    {
                        // A null or non-numeric unzippedsize makes Convert throw inside the try,
                        // so the size stays 0 before it is formatted by GetSizeAsString.
                        llSize = Convert.ToInt64(dr2["unzippedsize"].ToString());
                    } catch
                    {
                    }

                    drNew = dtResult.NewRow();
                    drNew["name"] = clsString.TranslateItem("filesize", "global", lsLanguage, ref loMenuTable);
                    drNew["value"] = clsString.GetSizeAsString(llSize);
                    dtResult.Rows.Add(drNew);
                }
            }
            writeToLogFile("table has " + dtResult, ClueLogLevel._2_INFO);
            loDBModule.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDBModule.Connected = false;
            loDBModule = null;

            return dtResult;
        }

        /// <summary>
        /// Renders the robot checks as a striped table: a fixed header row, then one row per check
        /// with seven encoded text cells and four button cells. The rows are shown in the order of
        /// loDataTable, and that order decides which move buttons appear.
        /// </summary>
        public static string robotsettingsGetHTMLChecks(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loMenuTable = new DataTable();


            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {

                try
                {
                    DataSet loTables2 = new DataSet();
                    loTables2.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuTable = loTables2.Tables[1].Copy();
                }
                catch
                {

                }
            }


            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<table style=\"width: 100%;\" class=\"gridsearchtable\">");

            // The header row uses #eeeeee, so the toggle makes the first data row #ffffff.
            string lsColor = "#eeeeee";

            sb.AppendLine("<tr style=\"background-color: " + lsColor + "; height: 36px;\">");
            sb.AppendLine("<td >Title</td>");
            sb.AppendLine("<td >Target</td>");
            sb.AppendLine("<td >Item</td>");
            sb.AppendLine("<td >Path</td>");
            sb.AppendLine("<td >Name</td>");
            sb.AppendLine("<td >Parameter0</td>");
            sb.AppendLine("<td >Parameter1</td>");
            sb.AppendLine("<td></td>");
            sb.AppendLine("<td></td>");
            sb.AppendLine("<td></td>");
            sb.AppendLine("<td></td>");
            sb.AppendLine("</tr>");

            int liRowcounter = 0;
            foreach (DataRow dr in loDataTable.Rows)
            {
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }

                string lsBg = lsColor;

                sb.AppendLine("<tr style=\"background-color: " + lsBg + "; height: 36px;\">");
                sb.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["ItemTitle"].ToString()) + "</td>");
                sb.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["ItemTarget"].ToString()) + "</td>");
                sb.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["LookForItem"].ToString()) + "</td>");
                sb.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["ItemPath"].ToString()) + "</td>");
                sb.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["ItemName"].ToString()) + "</td>");
                sb.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["ItemParameter0"].ToString()) + "</td>");
                sb.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["ItemParameter1"].ToString()) + "</td>");

                string lsMoveUp = "";
                string lsMoveDownOrRun = "";

                // The last row gets no move-down button and the first row gets no move-up button.
                // With three rows, row 0 shows only down, row 1 shows both and row 2 shows only
                // up. An empty table writes only the header.
                if ((liRowcounter)+1 != loDataTable.Rows.Count)
                {
                    // checkmove receives the check id and a direction of "down" or "up" in its
                    // JSON payload.
                    lsMoveDownOrRun = "<div onclick='checkmove(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"checkid\\\":\\\"" + dr["id"].ToString() + "\\\",\\\"direction\\\":\\\"down\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")'  class='divButton moveDownButton'><img src='/fragments2/Content/images/arrow_down.svg' style='width: 22px; height: 22px;'></div>";
                }
                if ((liRowcounter) > 0)
                {
                    lsMoveUp = "<div onclick='checkmove(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"checkid\\\":\\\"" + dr["id"].ToString() + "\\\",\\\"direction\\\":\\\"up\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")'  class='divButton moveUpButton'><img src='/fragments2/Content/images/arrow_up.svg' style='width: 22px; height: 22px;'></div>";
                }

                sb.AppendLine("<td style='width: 36px;'>" + lsMoveDownOrRun + "</td>");
                sb.AppendLine("<td style='width: 36px;'>" + lsMoveUp + "</td>");
                // The delete and edit buttons open named dialogs with the check id. Their icons
                // use lsApplicationPath, while the arrow icons use the fixed /fragments2 path.
                sb.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"checkid\\\":\\\"" + dr["id"].ToString()  +"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"robotCheckDeleteDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loMenuTable) + "' style='width: 22px; height: 22px;' /></div></td>");
                sb.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"checkid\\\":\\\"" + dr["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"robotCheckDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/edit.svg' title='" + clsString.TranslateItem("dialogcheckproperties", "global", lsLanguage, ref loMenuTable) + "' style='width: 22px; height: 22px;' /></div></td>");
                sb.AppendLine("</tr>");

                liRowcounter++;
            }

            sb.AppendLine("</table>");

            return sb.ToString();
        }

        

        /// <summary>
        /// Returns every pe_RobotCheck row for the client whose softwareid is NULL, sorted by
        /// iOrder. This is the order robotsettingsGetHTMLChecks uses to place its move buttons.
        /// </summary>
        public static DataTable robotsettingsGetDataChecks(string lsClientId, string lsLanguage, string lsConnectionString)
        {
            // Object initializer assignments run in the order written, so ConnectionString and
            // TimeOut are set before Connected = true opens the connection.
            clsDB loDBModule = new clsDB("")
            {
                ConnectionString = lsConnectionString,
                TimeOut = 1800,
                Connected = true
            };

            loDBModule.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // The client id is quote-doubled inside the SQL literal, and a null id becomes "".
            DataTable dtResult = loDBModule.GetDataTable("SELECT * FROM [pe_RobotCheck] WHERE [clientid]='" + (lsClientId ?? "").Replace("'", "''") + "' AND [softwareid] IS NULL ORDER BY [iOrder] ASC", true);
            loDBModule.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            loDBModule.Connected = false;

            return dtResult;
        }
    }
}
