/*
 * Renders a library's release list as one HTML table string. Each DataRow of the caller's table,
 * sorted by version in descending order, becomes one table row. That row holds icon cells and
 * action buttons, and each button's visibility depends on the row's packagetypeid, the caller's
 * role, the row's role and the deployment mode in lsShopDeployment ("intune", "sccm" or anything
 * else). Buttons call client-side functions such as jsoncommondialog, uploaddialogclick and
 * downloaddialogclick, passing a JSON string built from row values that libraryEncodeJsonValue
 * escapes. Tooltips come from clsString.TranslateItem, fed with a table read from
 * content\menu.xml. A closing spacer row must keep the same cell count as the data rows.
 */
using System;
using System.Data;
using System.Net.Http;
using System.IO;
using System.Web;
using System.Text;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Concurrent;
using elements;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Builds the markup row by row into one StringBuilder and returns it. lsMapPath is a disk
        /// root used for file checks. lsApplicationPath is prefixed to most image URLs and to the
        /// XML edit link. lsSyncIntuneDeployId is a text searched for each row's deployid.
        /// lsGuidelineId appears only in the sccm upload payload. The loop needs these columns in
        /// loTable (deployid, packagetypeid, role, shelper_* and others) or it stops early.
        /// </summary>
        public static string libraryGetHTMLRelease(DataTable loTable, string lsClientId, string lsGuidelineId, string lsSyncIntuneDeployId, string lsShopDeployment, int liRole, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            writeToLogFileX("librarygethtmlrelease", ClueLogLevel._2_INFO);
     
            // Starts as an empty table so TranslateItem always receives a non-null table, even
            // when menu.xml is missing or cannot be read.
            DataTable loTableMenu = new DataTable();
            // The XML is read into a DataSet and its second table (index 1) is copied out. Copy
            // gives a table that is detached from the DataSet. An unreadable file, or one with
            // fewer than two tables, throws; the empty catch then leaves loTableMenu as the empty
            // table created above.
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    loTableMenu = loDataSet.Tables[1].Copy();
                }
                catch
                {

                }
            }

            // Only writes this path to the log; no file at that path is read or checked here.
            writeToLogFileX("testsnapshot " + lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot", ClueLogLevel._2_INFO);

            clsString loClsString = new clsString();
            StringBuilder loBldHtml = new StringBuilder();
            // The wrapper div and table are opened before the try block, and their closing tags
            // are appended after it. The returned string therefore ends with </table></div> even
            // when the row loop fails.
            loBldHtml.Append("<div id='releaseListDiv'>");
            loBldHtml.Append("<table class='rgMasterTable' style='width: calc(100%-2px);'>");
            try
            {
                // An empty filter selects all rows; the second argument sorts them by
                // shelper_calculatedversionzeroed, descending. If that column holds text the order
                // is a string order, so "9" sorts above "10" unless the values have equal width
                // (for example "09" and "10"). An empty loTable yields no data rows, only the
                // spacer row below.
                foreach (DataRow loRow in loTable.Select("", "shelper_calculatedversionzeroed DESC"))
                {
                    loBldHtml.Append("<tr>");

                    // The first cell can hold up to two icons. The first icon appears when
                    // <releaseid>_256.png exists under the client's pesetup\packages folder on
                    // disk. The second comes from the row's shelper_image URL.
                    loBldHtml.Append("<td style='width: 36px;'>");
                    // The existence check uses a disk path under lsMapPath, but the img src is a
                    // fixed site-relative URL path. Both are built from the same client id and
                    // releaseid, and the id values are attribute-encoded in the URL.
                    if (File.Exists(lsMapPath + @"\cluebizdata\clients\" + lsClientId + @"\pesetup\packages\" + loRow["releaseid"].ToString() + @"_256.png"))
                    {
                        loBldHtml.Append(@"<img src='/fragments2/fentatiadata/clients/" + HttpUtility.HtmlAttributeEncode(lsClientId) + @"/pesetup/packages/" + HttpUtility.HtmlAttributeEncode(loRow["releaseid"].ToString()) + @"_256.png' style='width: 22px; height: 22px; padding: 7px;' />");
                    }
                    // The try shields this cell from a table without a shelper_image column.
                    // Reading a missing column throws, the empty catch skips the image, and the
                    // row continues instead of ending the whole loop.
                    try
                    {
                        if (loRow["shelper_image"].ToString() != "")
                        {
                            loBldHtml.Append(@"<img src='" + HttpUtility.HtmlAttributeEncode(loRow["shelper_image"].ToString()) + @"' style='width: 22px; height: 22px; padding: 7px;' />");
                        }
                    }
                    catch
                    {

                    }
                    loBldHtml.Append("</td>");

                    // These two cells read their columns without a guard. If either column is
                    // absent, the outer catch ends the loop at this row.
                    loBldHtml.Append("<td style='width: 36px;'><img src='" + HttpUtility.HtmlAttributeEncode(loRow["simage_packagetype"].ToString()) + @"' style='width: 22px; height: 22px; padding: 7px;' /></td>");
                    loBldHtml.Append("<td style='width: 36px;'><img src='" + HttpUtility.HtmlAttributeEncode(loRow["simage_architecture"].ToString()) + @"' style='width: 22px; height: 22px; padding: 7px;' /></td>");

                    // The min-width div and the 90px transparent image in the spacer row keep the
                    // version column from collapsing.
                    loBldHtml.Append("<td><div style='min-width: 90px;'>");
                    loBldHtml.Append(HttpUtility.HtmlEncode(loRow["shelper_calculatedversion"].ToString()));
                    // Only this one package type id gets a suffix after the version. The suffix
                    // comes from clsString.GetWindowsVersionFromBuild, called with "10" and the
                    // raw version text, and is HTML-encoded before it is appended.
                    if (loRow["packagetypeid"].ToString().ToUpper() == "9EC362A5-E60C-44B0-A9CC-BF70EA84BA30")
                    {
                        loBldHtml.Append(" " + HttpUtility.HtmlEncode(clsString.GetWindowsVersionFromBuild("10", loRow["shelper_calculatedversion"].ToString())));
                    }
                    loBldHtml.Append("</div></td>");

                    // The mobilehide class on this cell matches the mobilehide cell in the spacer
                    // row, so both hide under the same stylesheet rule.
                    loBldHtml.Append(@"<td class='mobilehide'><div style='min-width: 70px;'>" + HttpUtility.HtmlEncode(loRow["InternalId"].ToString()) + "</div></td>");

                    loBldHtml.Append(@"<td style='width: 36px;'>");
                    // This cell stays empty for the listed package type ids. Other rows show a
                    // static profile icon when softwaregroup_id is set. Otherwise they show a
                    // remove-assignments button when assignmentcount is not the text "0"; an empty
                    // assignmentcount also differs from "0" and so shows the button.
                    if (loRow["packagetypeid"].ToString().ToUpper() != "0AAAB7BB-D78A-4946-80D3-E96976738168" && loRow["packagetypeid"].ToString().ToLower() != "801a3add-beef-45bb-a281-250ab39c5d51" && loRow["packagetypeid"].ToString().ToLower() != "5b843ad4-f3ac-4ad0-b9f8-183819879ff6" && loRow["packagetypeid"].ToString().ToLower() != "6378d171-4b90-4f88-9f22-8e1585aede05" && loRow["packagetypeid"].ToString().ToLower() != "01b4f2b3-7b40-4b83-9b5c-7378557c4753" && loRow["packagetypeid"].ToString().ToLower() != "0621f957-be61-4ba3-b865-36d8163ab15a" && loRow["packagetypeid"].ToString().ToLower() != "75d411ae-face-4148-a789-a450621b8a57")
                    {
                        if (loRow["softwaregroup_id"].ToString() != "")
                        {
                            loBldHtml.Append(@"<img src='/fragments2/content/images/profile.svg' style='width: 22px; height: 22px; padding: 5px;'>");
                        }
                        else if (loRow["assignmentcount"].ToString() != "0")
                        {
                            // Inside the verbatim string, "" emits " and \"" emits \". The browser
                            // therefore sees
                            // onclick='jsoncommondialog(event,"{\"clientid\":\"…\",…}","libraryRemoveAssignmentsDialog",true)'.
                            // That is a JSON text inside a double-quoted JavaScript string inside
                            // a single-quoted attribute, which is why each value goes through
                            // libraryEncodeJsonValue.
                            loBldHtml.Append(@"<div class='divButton' onclick='jsoncommondialog(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"",""libraryRemoveAssignmentsDialog"",true)' ><img src='" + lsApplicationPath + @"/Content/images/uninstall.svg' title='" + clsString.TranslateItem("uninstall", "global", lsLanguage, ref loTableMenu) + @"' style='width: 22px; height: 22px;' /></div>");
                        }
                    }
                    loBldHtml.Append(@"</td>");

                    // The match ignores case by lowering both sides. A deployid found anywhere in
                    // lsSyncIntuneDeployId gets the intune info button with a display name;
                    // otherwise the row gets the generic soeInfoDialog button. An empty deployid
                    // is contained in every string, so it always takes this branch.
                    if (lsSyncIntuneDeployId.ToLower().Contains(loRow["deployid"].ToString().ToLower()))
                    {
                        string lsDisplayName = "";
                        try
                        {
                            // The name starts 37 characters after the position where the deployid
                            // begins. For a 36-character id followed by one separator, that is the
                            // first character after the separator. When the offset passes the end
                            // of the string, Substring throws, the catch swallows it, and
                            // lsDisplayName stays empty.
                            lsDisplayName = lsSyncIntuneDeployId.Substring((lsSyncIntuneDeployId.ToLower().IndexOf((loRow["deployid"].ToString().ToLower())) + 37));
                        }
                        catch
                        {
                        }
                        try
                        {
                            // The name is cut at the first '|'. For example, "<id>;App One|<next>"
                            // gives "App One" after the step above. With no '|', IndexOf returns
                            // -1, Substring throws, and the name keeps the whole remaining text.
                            lsDisplayName = lsDisplayName.Substring(0, lsDisplayName.IndexOf(Convert.ToChar("|")));
                        }
                        catch
                        {
                        }
                        loBldHtml.Append(@"<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""displayname\"":\""" + libraryEncodeJsonValue(lsDisplayName) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"",""intuneInfoDialog"",false)' ><img src='" + lsApplicationPath + @"/Content/images/intune.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref loTableMenu) + @"' style='width: 22px; height: 22px;' /></div></td>");
                    }
                    else
                    {
                        loBldHtml.Append(@"<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"",""soeInfoDialog"",false)' ><img src='" + lsApplicationPath + @"/Content/images/info.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref loTableMenu) + @"' style='width: 22px; height: 22px;' /></div></td>");
                    }

                    loBldHtml.Append(@"<td style='width: 36px;'>");
                    // The delete button appears for any caller with liRole above 6, or for rows
                    // whose role column is "3". For example, a caller with liRole 5 sees delete
                    // only on rows with role "3". The listed package type ids never get it. The
                    // shelper_msixfile value is passed along to the delete dialog.
                    if (liRole > 6 || loRow["role"].ToString() == "3")
                    {
                        if (loRow["packagetypeid"].ToString() != "5b843ad4-f3ac-4ad0-b9f8-183819879ff6" && loRow["packagetypeid"].ToString().ToLower() != "6378d171-4b90-4f88-9f22-8e1585aede05" && loRow["packagetypeid"].ToString() != "0621f957-be61-4ba3-b865-36d8163ab15a" && loRow["packagetypeid"].ToString() != "01b4f2b3-7b40-4b83-9b5c-7378557c4753" && loRow["packagetypeid"].ToString() != "75d411ae-face-4148-a789-a450621b8a57")
                        {
                            loBldHtml.Append(@"<div class='divButton' onclick='jsoncommondialog(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""msixfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_msixfile"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"",""libraryDeleteDialog"",true)' ><img src='" + lsApplicationPath + @"/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loTableMenu) + @"' style='width: 22px; height: 22px;' /></div>");
                        }
                    }
                    loBldHtml.Append(@"</td>");

                    // Only the "intune" and "sccm" modes add a column here. Any other
                    // lsShopDeployment value adds no cell, and the spacer row below follows the
                    // same rule.
                    if (lsShopDeployment == "intune")
                    {
                        loBldHtml.Append(@"<td style='width: 36px;'>");
                        if (lsSyncIntuneDeployId.ToLower().Contains(loRow["deployid"].ToString().ToLower()))
                        {
                            // The display name is extracted exactly as in the info-button step
                            // above: from 37 characters past the deployid's position, up to the
                            // first '|'.
                            string lsDisplayName = "";
                            try
                            {
                                lsDisplayName = lsSyncIntuneDeployId.Substring((lsSyncIntuneDeployId.ToLower().IndexOf((loRow["deployid"].ToString().ToLower())) + 37));
                            }
                            catch
                            {
                            }
                            try
                            {
                                lsDisplayName = lsDisplayName.Substring(0, lsDisplayName.IndexOf(Convert.ToChar("|")));
                            }
                            catch
                            {
                            }
                            bool lbEdition = false;
                            if (loRow["shelper_uploadprotected"].ToString() != "")
                            {
                                lbEdition = true;
                                if (lsDisplayName.StartsWith(loRow["shelper_uploadprotected"].ToString()))
                                {
                                    lbEdition = false;
                                }
                            }
                            if (lsShopDeployment == "intune")
                            {
                                // A row that matches the sync text gets a re-upload button
                                // (reuploadtocloud.svg); an unmatched row gets an upload button in
                                // the else branch below. A row with a store id and this package
                                // type id gets the fullest payload, which adds softwareid,
                                // familyid, packagetypeid and msstoreid to the file fields.
                                if (loRow["shelper_msstoreid"].ToString() != "" && loRow["packagetypeid"].ToString().ToLower() == "5b843ad4-f3ac-4ad0-b9f8-183819879ff6")
                                {
                                    loBldHtml.Append(@"<div class='divButton' onclick='uploaddialogclick(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""softwareid\"":\""" + libraryEncodeJsonValue(loRow["softwareid"].ToString()) + @"\"",\""familyid\"":\""" + libraryEncodeJsonValue(loRow["familyid"].ToString()) + @"\"",\""packagetypeid\"":\""" + libraryEncodeJsonValue(loRow["packagetypeid"].ToString()) + @"\"",\""architecture\"":\""" + libraryEncodeJsonValue(loRow["shelper_architecture"].ToString()) + @"\"",\""msixfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_msixfile"].ToString()) + @"\"",\""pkgfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_pkgfile"].ToString()) + @"\"",\""msstoreid\"":\""" + libraryEncodeJsonValue(loRow["shelper_msstoreid"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"")' ><img src='" + lsApplicationPath + @"/content/images/reuploadtocloud.svg' title='Upload' style='width: 22px; height: 22px;' /></div>");
                                }
                                else
                                {
                                    // Rows with a shelper_winget value send the winget id only
                                    // when their type is one of the four listed ids. Every other
                                    // row sends just deployid, architecture, msixfile, pkgfile and
                                    // language.
                                    if (loRow["shelper_winget"].ToString() != "")
                                    {
                                        if (loRow["packagetypeid"].ToString().ToLower() == "6378d171-4b90-4f88-9f22-8e1585aede05" || loRow["packagetypeid"].ToString().ToLower() == "0621f957-be61-4ba3-b865-36d8163ab15a" || loRow["packagetypeid"].ToString().ToLower() == "01b4f2b3-7b40-4b83-9b5c-7378557c4753" || loRow["packagetypeid"].ToString().ToLower() == "75d411ae-face-4148-a789-a450621b8a57")
                                        {
                                            loBldHtml.Append(@"<div class='divButton' onclick='uploaddialogclick(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""softwareid\"":\""" + libraryEncodeJsonValue(loRow["softwareid"].ToString()) + @"\"",\""familyid\"":\""" + libraryEncodeJsonValue(loRow["familyid"].ToString()) + @"\"",\""packagetypeid\"":\""" + libraryEncodeJsonValue(loRow["packagetypeid"].ToString()) + @"\"",\""architecture\"":\""" + libraryEncodeJsonValue(loRow["shelper_architecture"].ToString()) + @"\"",\""msixfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_msixfile"].ToString()) + @"\"",\""pkgfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_pkgfile"].ToString()) + @"\"",\""winget\"":\""" + libraryEncodeJsonValue(loRow["shelper_winget"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"")' ><img src='" + lsApplicationPath + @"/content/images/reuploadtocloud.svg' title='Upload' style='width: 22px; height: 22px;' /></div>");
                                        }
                                        else
                                        {
                                            loBldHtml.Append(@"<div class='divButton' onclick='uploaddialogclick(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""architecture\"":\""" + libraryEncodeJsonValue(loRow["shelper_architecture"].ToString()) + @"\"",\""msixfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_msixfile"].ToString()) + @"\"",\""pkgfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_pkgfile"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"")' ><img src='" + lsApplicationPath + @"/content/images/reuploadtocloud.svg' title='Upload' style='width: 22px; height: 22px;' /></div>");
                                        }
                                    }
                                    else
                                    {
                                        loBldHtml.Append(@"<div class='divButton' onclick='uploaddialogclick(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""architecture\"":\""" + libraryEncodeJsonValue(loRow["shelper_architecture"].ToString()) + @"\"",\""msixfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_msixfile"].ToString()) + @"\"",\""pkgfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_pkgfile"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"")' ><img src='" + lsApplicationPath + @"/content/images/reuploadtocloud.svg' title='Upload' style='width: 22px; height: 22px;' /></div>");
                                    }
                                }
                            }
                            else if (lbEdition == true)
                            {
                                loBldHtml.Append(@"<div><img src='" + lsApplicationPath + @"/content/images/removefromcloud.svg' title='Remove " + HttpUtility.HtmlAttributeEncode(lsDisplayName) + @"' style='width: 22px; height: 22px; padding: 6px;' /></div>");
                            }
                            else
                            {
                                loBldHtml.Append(@"<div class='divButton' onclick='jsoncommondialog(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""msixfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_msixfile"].ToString()) + @"\"",\""pkgfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_pkgfile"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"",""libraryRemoveFromCloudDialog"",true)' ><img src='" + lsApplicationPath + @"/content/images/removefromcloud.svg' title='Remove " + HttpUtility.HtmlAttributeEncode(lsDisplayName) + @"' style='width: 22px; height: 22px;' /></div>");
                            }
                        }
                        else
                        {
                            // The unmatched-row payloads mirror the matched ones but leave out the
                            // architecture field. The store-id and winget cases still add
                            // softwareid, familyid and packagetypeid.
                            if (loRow["shelper_msstoreid"].ToString() != "" && loRow["packagetypeid"].ToString().ToLower() == "5b843ad4-f3ac-4ad0-b9f8-183819879ff6")
                            {
                                loBldHtml.Append(@"<div class='divButton' onclick='uploaddialogclick(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""softwareid\"":\""" + libraryEncodeJsonValue(loRow["softwareid"].ToString()) + @"\"",\""familyid\"":\""" + libraryEncodeJsonValue(loRow["familyid"].ToString()) + @"\"",\""packagetypeid\"":\""" + libraryEncodeJsonValue(loRow["packagetypeid"].ToString()) + @"\"",\""msixfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_msixfile"].ToString()) + @"\"",\""pkgfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_pkgfile"].ToString()) + @"\"",\""msstoreid\"":\""" + libraryEncodeJsonValue(loRow["shelper_msstoreid"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"")' ><img src='" + lsApplicationPath + @"/content/images/uploadtocloud.svg' title='Upload' style='width: 22px; height: 22px;' /></div>");
                            }
                            else
                            {
                                if (loRow["shelper_winget"].ToString() != "")
                                {
                                    if (loRow["packagetypeid"].ToString().ToLower() == "6378d171-4b90-4f88-9f22-8e1585aede05" || loRow["packagetypeid"].ToString().ToLower() == "0621f957-be61-4ba3-b865-36d8163ab15a" || loRow["packagetypeid"].ToString().ToLower() == "01b4f2b3-7b40-4b83-9b5c-7378557c4753" || loRow["packagetypeid"].ToString().ToLower() == "75d411ae-face-4148-a789-a450621b8a57")
                                    {
                                        loBldHtml.Append(@"<div class='divButton' onclick='uploaddialogclick(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""softwareid\"":\""" + libraryEncodeJsonValue(loRow["softwareid"].ToString()) + @"\"",\""familyid\"":\""" + libraryEncodeJsonValue(loRow["familyid"].ToString()) + @"\"",\""packagetypeid\"":\""" + libraryEncodeJsonValue(loRow["packagetypeid"].ToString()) + @"\"",\""msixfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_msixfile"].ToString()) + @"\"",\""pkgfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_pkgfile"].ToString()) + @"\"",\""winget\"":\""" + libraryEncodeJsonValue(loRow["shelper_winget"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"")' ><img src='" + lsApplicationPath + @"/content/images/uploadtocloud.svg' title='Upload' style='width: 22px; height: 22px;' /></div>");
                                    }
                                    else
                                    {
                                        loBldHtml.Append(@"<div class='divButton' onclick='uploaddialogclick(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""msixfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_msixfile"].ToString()) + @"\"",\""pkgfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_pkgfile"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"")' ><img src='" + lsApplicationPath + @"/content/images/uploadtocloud.svg' title='Upload' style='width: 22px; height: 22px;' /></div>");
                                    }
                                }
                                else
                                {
                                    loBldHtml.Append(@"<div class='divButton' onclick='uploaddialogclick(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""msixfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_msixfile"].ToString()) + @"\"",\""pkgfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_pkgfile"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"")' ><img src='" + lsApplicationPath + @"/content/images/uploadtocloud.svg' title='Upload' style='width: 22px; height: 22px;' /></div>");
                                }
                            }
                        }
                        // This closes the cell opened for intune mode, whichever button branch
                        // ran.
                        loBldHtml.Append(@"</td>");
                    }
                    else if (lsShopDeployment == "sccm")
                    {
                        // In sccm mode every row gets the same upload button, with no condition on
                        // the package type. It is the only payload that carries lsGuidelineId.
                        // AppendLine also adds a newline after the cell.
                        loBldHtml.Append(@"<td style='width: 36px;'>");
                        loBldHtml.Append(@"<div class='divButton' onclick='uploaddialogclick(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""architecture\"":\""" + libraryEncodeJsonValue(loRow["shelper_architecture"].ToString()) + @"\"",\""guidelineid\"":\""" + libraryEncodeJsonValue(lsGuidelineId) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"")' ><img src='" + lsApplicationPath + @"/content/images/reuploadtocloud.svg' title='Upload' style='width: 22px; height: 22px;' /></div>");
                        loBldHtml.AppendLine(@"</td>");
                    }

                    // The download cell uses the same three-way split as upload: store id with
                    // this type, then winget with the four listed types, then the rest. The first
                    // two branches always draw a button. The rest draw one only when
                    // shelper_imagebtnguideline is non-empty and the type is not the excluded id;
                    // that column's URL is also the button icon.
                    loBldHtml.Append(@"<td style='width: 36px;'>");
                    if (loRow["shelper_msstoreid"].ToString() != "" && loRow["packagetypeid"].ToString().ToLower() == "5b843ad4-f3ac-4ad0-b9f8-183819879ff6")
                    {
                        loBldHtml.Append(@"<div class='divButton' onclick='downloaddialogclick(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""softwareid\"":\""" + libraryEncodeJsonValue(loRow["softwareid"].ToString()) + @"\"",\""familyid\"":\""" + libraryEncodeJsonValue(loRow["familyid"].ToString()) + @"\"",\""packagetypeid\"":\""" + libraryEncodeJsonValue(loRow["packagetypeid"].ToString()) + @"\"",\""architecture\"":\""" + libraryEncodeJsonValue(loRow["shelper_architecture"].ToString()) + @"\"",\""msixfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_msixfile"].ToString()) + @"\"",\""pkgfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_pkgfile"].ToString()) + @"\"",\""msstoreid\"":\""" + libraryEncodeJsonValue(loRow["shelper_msstoreid"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"")' ><img src='" + HttpUtility.HtmlAttributeEncode(loRow["shelper_imagebtnguideline"].ToString()) + @"' title='Download' style='width: 22px; height: 22px;' /></div>");
                    }
                    else
                    {
                        if (loRow["shelper_winget"].ToString() != "")
                        {
                            if (loRow["packagetypeid"].ToString().ToLower() == "6378d171-4b90-4f88-9f22-8e1585aede05" || loRow["packagetypeid"].ToString().ToLower() == "0621f957-be61-4ba3-b865-36d8163ab15a" || loRow["packagetypeid"].ToString().ToLower() == "01b4f2b3-7b40-4b83-9b5c-7378557c4753" || loRow["packagetypeid"].ToString().ToLower() == "75d411ae-face-4148-a789-a450621b8a57")
                            {
                                loBldHtml.Append(@"<div class='divButton' onclick='downloaddialogclick(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""softwareid\"":\""" + libraryEncodeJsonValue(loRow["softwareid"].ToString()) + @"\"",\""familyid\"":\""" + libraryEncodeJsonValue(loRow["familyid"].ToString()) + @"\"",\""packagetypeid\"":\""" + libraryEncodeJsonValue(loRow["packagetypeid"].ToString()) + @"\"",\""architecture\"":\""" + libraryEncodeJsonValue(loRow["shelper_architecture"].ToString()) + @"\"",\""msixfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_msixfile"].ToString()) + @"\"",\""pkgfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_pkgfile"].ToString()) + @"\"",\""winget\"":\""" + libraryEncodeJsonValue(loRow["shelper_winget"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"")' ><img src='" + HttpUtility.HtmlAttributeEncode(loRow["shelper_imagebtnguideline"].ToString()) + @"' title='Download' style='width: 22px; height: 22px;' /></div>");
                            }
                            else
                            {
                                if (loRow["shelper_imagebtnguideline"].ToString() != "" && loRow["packagetypeid"].ToString().ToLower() != "3dec7323-c71d-4c55-b167-dc8ab08d5dab")
                                {
                                    // In this fallback payload, familyid and winget are left out
                                    // even though the row has a winget value.
                                    loBldHtml.Append(@"<div class='divButton' onclick='downloaddialogclick(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""softwareid\"":\""" + libraryEncodeJsonValue(loRow["softwareid"].ToString()) + @"\"",\""packagetypeid\"":\""" + libraryEncodeJsonValue(loRow["packagetypeid"].ToString()) + @"\"",\""architecture\"":\""" + libraryEncodeJsonValue(loRow["shelper_architecture"].ToString()) + @"\"",\""msixfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_msixfile"].ToString()) + @"\"",\""pkgfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_pkgfile"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"")' ><img src='" + HttpUtility.HtmlAttributeEncode(loRow["shelper_imagebtnguideline"].ToString()) + @"' title='Download' style='width: 22px; height: 22px;' /></div>");
                                }
                            }
                        }
                        else
                        {
                            if (loRow["shelper_imagebtnguideline"].ToString() != "" && loRow["packagetypeid"].ToString().ToLower() != "3dec7323-c71d-4c55-b167-dc8ab08d5dab")
                            {
                                loBldHtml.Append(@"<div class='divButton' onclick='downloaddialogclick(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""softwareid\"":\""" + libraryEncodeJsonValue(loRow["softwareid"].ToString()) + @"\"",\""packagetypeid\"":\""" + libraryEncodeJsonValue(loRow["packagetypeid"].ToString()) + @"\"",\""architecture\"":\""" + libraryEncodeJsonValue(loRow["shelper_architecture"].ToString()) + @"\"",\""msixfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_msixfile"].ToString()) + @"\"",\""pkgfile\"":\""" + libraryEncodeJsonValue(loRow["shelper_pkgfile"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"")' ><img src='" + HttpUtility.HtmlAttributeEncode(loRow["shelper_imagebtnguideline"].ToString()) + @"' title='Download' style='width: 22px; height: 22px;' /></div>");
                            }
                        }
                    }
                    loBldHtml.Append(@"</td>");

                    loBldHtml.Append(@"<td style='width: 36px;'>");
                    // The XML edit link is shown only for types outside this list and under the
                    // same role rule as delete. The deployid is first escaped as a URL query value
                    // with Uri.EscapeDataString and then attribute-encoded, because it sits inside
                    // a single-quoted href.
                    if (loRow["packagetypeid"].ToString().ToLower() != "3dec7323-c71d-4c55-b167-dc8ab08d5dab" && loRow["packagetypeid"].ToString().ToLower() != "074f1e15-eb41-4994-8f78-70e7e0578a2b" && loRow["packagetypeid"].ToString().ToLower() != "6f3dc853-213a-4730-83ec-42267e234ae3" && loRow["packagetypeid"].ToString().ToUpper() != "0AAAB7BB-D78A-4946-80D3-E96976738168" && loRow["packagetypeid"].ToString().ToLower() != "801a3add-beef-45bb-a281-250ab39c5d51" && loRow["packagetypeid"].ToString() != "5b843ad4-f3ac-4ad0-b9f8-183819879ff6" && loRow["packagetypeid"].ToString() != "6378d171-4b90-4f88-9f22-8e1585aede05" && loRow["packagetypeid"].ToString() != "0621f957-be61-4ba3-b865-36d8163ab15a" && loRow["packagetypeid"].ToString() != "01b4f2b3-7b40-4b83-9b5c-7378557c4753" && loRow["packagetypeid"].ToString() != "75d411ae-face-4148-a789-a450621b8a57")
                    {
                        if (liRole > 6 || loRow["role"].ToString() == "3")
                        {
                            loBldHtml.Append(@"<a href='" + lsApplicationPath + @"/shop/xmledit2?deployid=" + HttpUtility.HtmlAttributeEncode(Uri.EscapeDataString(loRow["deployid"].ToString())) + @"'><div class='divButton'><img src='" + lsApplicationPath + @"/Content/images/xml.svg'  style='width: 22px; height: 22px;' title='XML' /></div></a>");
                        }
                    }
                    loBldHtml.Append(@"</td>");

                    loBldHtml.Append(@"<td style='width: 36px;'>");
                    if (loRow["packagetypeid"].ToString().ToLower() != "3dec7323-c71d-4c55-b167-dc8ab08d5dab" && loRow["packagetypeid"].ToString().ToUpper() != "9EC362A5-E60C-44B0-A9CC-BF70EA84BA30" && loRow["packagetypeid"].ToString().ToLower() != "728fb1a7-f02f-4d29-b8cd-91e417639548" && loRow["packagetypeid"].ToString().ToLower() != "01463bf3-2e83-4951-9048-7a6e0885394c" && loRow["packagetypeid"].ToString().ToLower() != "6bc9a4c6-11a7-4a76-8698-a0f5aa7d4401" && loRow["packagetypeid"].ToString().ToLower() != "074f1e15-eb41-4994-8f78-70e7e0578a2b" && loRow["packagetypeid"].ToString().ToLower() != "6f3dc853-213a-4730-83ec-42267e234ae3" && loRow["packagetypeid"].ToString().ToUpper() != "0AAAB7BB-D78A-4946-80D3-E96976738168" && loRow["packagetypeid"].ToString().ToLower() != "801a3add-beef-45bb-a281-250ab39c5d51" && loRow["packagetypeid"].ToString() != "5b843ad4-f3ac-4ad0-b9f8-183819879ff6" && loRow["packagetypeid"].ToString() != "6378d171-4b90-4f88-9f22-8e1585aede05" && loRow["packagetypeid"].ToString() != "0621f957-be61-4ba3-b865-36d8163ab15a" && loRow["packagetypeid"].ToString() != "01b4f2b3-7b40-4b83-9b5c-7378557c4753" && loRow["packagetypeid"].ToString() != "75d411ae-face-4148-a789-a450621b8a57")
                    {
                        // The icon is the "ghost" variant unless deploydependency_id or prereq
                        // holds a value. Either field alone is enough to switch to dependency.svg;
                        // the button itself appears for every type outside the list.
                        string lsImageDependency = "dependency_ghost.svg";
                        if (loRow["deploydependency_id"].ToString() != "")
                        {
                            lsImageDependency = "dependency.svg";
                        }
                        if (loRow["prereq"].ToString() != "")
                        {
                            lsImageDependency = "dependency.svg";
                        }
                        loBldHtml.Append(@"<div class='divButton' onclick='jsoncommondialog(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"",""libraryDependencyDialog"", true)' ><img src='" + lsApplicationPath + @"/content/images/" + lsImageDependency + @"' title='" + clsString.TranslateItem("dependencies", "library", lsLanguage, ref loTableMenu) + @"'  style='width: 22px; height: 22px;' /></div>");
                    }
                    loBldHtml.Append(@"</td>");

                    loBldHtml.Append(@"<td style='width: 36px;'>");
                    // The release-status button uses a per-row icon taken from
                    // shelper_imagebtnrelease rather than a fixed image, so an empty value gives
                    // an img with an empty src.
                    if (loRow["packagetypeid"].ToString().ToLower() != "3dec7323-c71d-4c55-b167-dc8ab08d5dab" && loRow["packagetypeid"].ToString().ToLower() != "074f1e15-eb41-4994-8f78-70e7e0578a2b" && loRow["packagetypeid"].ToString().ToLower() != "6f3dc853-213a-4730-83ec-42267e234ae3" && loRow["packagetypeid"].ToString().ToUpper() != "0AAAB7BB-D78A-4946-80D3-E96976738168" && loRow["packagetypeid"].ToString() != "5b843ad4-f3ac-4ad0-b9f8-183819879ff6" && loRow["packagetypeid"].ToString() != "6378d171-4b90-4f88-9f22-8e1585aede05" && loRow["packagetypeid"].ToString() != "0621f957-be61-4ba3-b865-36d8163ab15a" && loRow["packagetypeid"].ToString() != "01b4f2b3-7b40-4b83-9b5c-7378557c4753" && loRow["packagetypeid"].ToString() != "75d411ae-face-4148-a789-a450621b8a57")
                    {
                        loBldHtml.Append(@"<div class='divButton' onclick='jsoncommondialog(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"",""libraryStatusDialog"",true)' ><img src='" + HttpUtility.HtmlAttributeEncode(loRow["shelper_imagebtnrelease"].ToString()) + @"' title='" + clsString.TranslateItem("release", "library", lsLanguage, ref loTableMenu) + @"'  style='width: 22px; height: 22px;' /></div>");
                    }
                    loBldHtml.Append(@"</td>");

                    loBldHtml.Append(@"<td style='width: 36px;'>");
                    // Unlike the neighbouring cells, this one uses an inclusion list: only these
                    // seven package type ids show the detection-rule button.
                    if (loRow["packagetypeid"].ToString().ToUpper() == "551C4C56-805A-47DF-9D8F-50F7DFBCD513" || loRow["packagetypeid"].ToString().ToUpper() == "97054A19-A3B6-4213-9A30-AD50D7270344" || loRow["packagetypeid"].ToString() == "5b843ad4-f3ac-4ad0-b9f8-183819879ff6" || loRow["packagetypeid"].ToString() == "6378d171-4b90-4f88-9f22-8e1585aede05" || loRow["packagetypeid"].ToString() == "0621f957-be61-4ba3-b865-36d8163ab15a" || loRow["packagetypeid"].ToString() == "01b4f2b3-7b40-4b83-9b5c-7378557c4753" || loRow["packagetypeid"].ToString() == "75d411ae-face-4148-a789-a450621b8a57")
                    {
                        loBldHtml.Append(@"<div class='divButton' onclick='jsoncommondialog(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"",""libraryDetectionDialog"",false)' ><img src='" + lsApplicationPath + @"/content/images/detection.svg' title='" + clsString.TranslateItem("detectionrule", "library", lsLanguage, ref loTableMenu) + @"'  style='width: 22px; height: 22px;' /></div>");
                    }
                    loBldHtml.Append(@"</td>");

                    loBldHtml.Append(@"<td style='width: 36px;'>");
                    if (loRow["packagetypeid"].ToString().ToUpper() != "0AAAB7BB-D78A-4946-80D3-E96976738168" && loRow["packagetypeid"].ToString() != "6378d171-4b90-4f88-9f22-8e1585aede05" && loRow["packagetypeid"].ToString() != "0621f957-be61-4ba3-b865-36d8163ab15a" && loRow["packagetypeid"].ToString() != "01b4f2b3-7b40-4b83-9b5c-7378557c4753" && loRow["packagetypeid"].ToString() != "75d411ae-face-4148-a789-a450621b8a57")
                    {
                        // The role is inserted with liRole.ToString() and no encoder. An int
                        // renders only digits and a possible minus sign, so it cannot break the
                        // quoting layers.
                        loBldHtml.Append(@"<div class='divButton' onclick='propertybuttonclick(event,""{\""clientid\"":\""" + libraryEncodeJsonValue(lsClientId) + @"\"",\""deployid\"":\""" + libraryEncodeJsonValue(loRow["deployid"].ToString()) + @"\"",\""action\"":\""edit\"",\""role\"":\""" + liRole.ToString() + @"\"",\""language\"":\""" + libraryEncodeJsonValue(lsLanguage) + @"\""}"")' ><img src='" + HttpUtility.HtmlAttributeEncode(loRow["shelper_imagebtnedit"].ToString()) + @"' title='" + clsString.TranslateItem("properties", "library", lsLanguage, ref loTableMenu) + @"'  style='width: 22px; height: 22px;' /></div>");
                    }
                    loBldHtml.Append(@"</td>");

                    loBldHtml.Append("</tr>");
                }
            }
            catch (Exception ex2)
            {
                writeToLogFileX("errorlibrary2: " + ex2.Message, ClueLogLevel._2_INFO);
            }
            // The spacer row must have as many cells as a data row. There are three icon cells,
            // the version cell, the mobilehide cell and four fixed cells, then the optional mode
            // cell, then five more. Adding or removing a column in the loop needs the same change
            // here.
            loBldHtml.Append("<tr>");
            loBldHtml.Append("<td style='width: 36px;'></td>");
            loBldHtml.Append("<td style='width: 36px;'></td>");
            loBldHtml.Append("<td style='width: 36px;'></td>");
            loBldHtml.Append("<td><img src='/fragments2/content/images/transparent.png' style='width: 90px; height: 1px;' /></td>");
            loBldHtml.Append("<td class='mobilehide'></td>");
            loBldHtml.Append("<td style='width: 36px;'></td>");
            loBldHtml.Append("<td style='width: 36px;'></td>");
            loBldHtml.Append("<td style='width: 36px;'></td>");
            loBldHtml.Append("<td style='width: 36px;'></td>");
            // These two checks mirror the intune and sccm branches in the loop, so the spacer row
            // gains the extra cell only in those modes.
            if (lsShopDeployment == "intune")
            {
                loBldHtml.Append("<td style='width: 36px;'></td>");
            }
            if (lsShopDeployment == "sccm")
            {
                loBldHtml.Append("<td style='width: 36px;'></td>");
            }
            loBldHtml.Append("<td style='width: 36px;'></td>");
            loBldHtml.Append("<td style='width: 36px;'></td>");
            loBldHtml.Append("<td style='width: 36px;'></td>");
            loBldHtml.Append("<td style='width: 36px;'></td>");
            loBldHtml.Append("<td style='width: 36px;'></td>");
            loBldHtml.Append("</tr>");
            loBldHtml.Append("</table>");
            loBldHtml.Append("</div>");
            // The full generated markup is written to the log at INFO level before the same text
            // is returned.
            writeToLogFileX(loBldHtml.ToString(),ClueLogLevel._2_INFO);
            return loBldHtml.ToString();
        }

        /// <summary>
        /// Runs HttpUtility.JavaScriptStringEncode twice because the value passes through two
        /// string decodings in the browser. The JavaScript string literal in the onclick attribute
        /// is decoded first, and the JSON text it holds is parsed second. For a"b, the first pass
        /// gives a\"b and the second gives a\\\"b. The browser's JavaScript literal turns that back
        /// into a\"b, and JSON parsing then gives a"b. Quotes and backslashes in the value
        /// therefore cannot end either string early.
        /// </summary>
        private static string libraryEncodeJsonValue(string lsValue)
        {
            return HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(lsValue));
        }
    }
}
