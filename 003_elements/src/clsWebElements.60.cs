/*
 * Builds an HTML order grid as one string, and reads recent mail rows from a database.
 * requestGetHTMLOrders loads translation and permission tables from XML files under the map path
 * and turns the caller's role ids into one numeric role. It then writes a header row and one row
 * per order, where each cell depends on the order's columns, that numeric role, the status table
 * and the ticket table. Display flags (priority, complexity, deadline, custom column) are settled
 * before the loop and gate both the header cell and the matching row cell, so every row has the
 * same cells. commonGetMailTable opens its own database connection, reads under a relaxed
 * isolation level, then restores the level before it disconnects.
 */
using System;
using System.Data;
using System.Net.NetworkInformation;
using System.Net.Mail;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Net.Sockets;

using OffregLib;

using Microsoft.IdentityModel.Tokens;
using System.Security.Policy;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Xml.Serialization;
using Ionic.Zip;
using System.Linq;
using System.IO.Compression;
using System.Data.Sql;
using System.Windows.Forms;
using System.Diagnostics.Eventing.Reader;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Expects each loDataTable row to carry the order columns read below (order_id,
        /// orderstatus_id, lead, deploy_id, softwareid, packagetypeid and the shelper_/ihelper_
        /// fields). A missing column makes the indexer throw unless that read sits inside one of
        /// the try blocks. liOrderStatusTable must hold iOrder and iUserVisible as int columns,
        /// because they are cast directly rather than converted.
        /// </summary>
        public static string requestGetHTMLOrders(DataTable loDataTable, DataTable liOrderStatusTable, DataTable lodocumentationStatusTable, string lsClientId, string lsUserId, 
            bool lbShowPriority, bool lbShowComplexity, bool lbShowInternalId, bool lbShowStatusDrop, string lsProviderName, string lsCustomerName, string lsLanguage, 
            string lsApplicationPath, string lsMapPath, string lsRoleGeneralId, string lsRoleShopId, string lsRoleDeliveriesId, string lsRoleRobotId, ref DataTable loOrderMeta, DataTable loTicketTable)
        {

            // Collects the whole table markup, which becomes the return value at the end.
            StringBuilder lsHTML = new StringBuilder();
            // Stays an empty table when the file is missing or unreadable. Every TranslateItem
            // call below receives this table by ref.
            DataTable loTranslationTable = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Copies the second table of the dataset (index 1) so that it outlives the
                    // local DataSet. A file holding fewer than two tables throws here, the empty
                    // catch swallows it, and the table stays empty.
                    loTranslationTable = loDataSet.Tables[1].Copy();
                }
                catch
                { }
            }
            
            DataTable loPermissionGeneralTable = new DataTable();
            // Loaded the same way as the translation file, but from the client's own folder, whose
            // path is built from lsClientId.
            if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml");
                    loPermissionGeneralTable = loDataSet.Tables[1].Copy();
                }
                catch
                { }
            }

            DataTable loRole = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\permission.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\permission.xml");
                    // The table named "role" is looked up by name. If it is absent the indexer
                    // yields null, Copy throws, the exception is swallowed, and loRole stays empty
                    // for the GetNumericRole call.
                    loRole = loDataSet.Tables["role"].Copy();
                }
                catch
                { }
            }

            int liRole = -1;
            // Reduces the four role ids to one integer for the "shop" context. Below, a value of 7
            // or more unlocks the full status list and the delete button, and any value above -1
            // unlocks the upload button and delete for one fixed status.
            liRole = clsNextPermission.GetNumericRole(lsRoleGeneralId, lsRoleShopId, lsRoleDeliveriesId, lsRoleRobotId, "shop", ref loRole);
            writeToLogFile("role: " + liRole.ToString(), ClueLogLevel._2_INFO);

            bool lbTargetDate = false;
            // A single order with a non-empty target date is enough to switch on the deadline
            // column for the whole grid. The header and every row then both emit that cell.
            foreach (DataRow loRow in loDataTable.Select("shelper_targetdate<>''"))
            {
                lbTargetDate = true;
            }

            bool lbCustomColumn0 = false;
            try
            {
                // The try is needed because DataTable.Select throws when the table has no
                // customcolumn0 column. In that case the flag stays false and the column is left
                // out of every row.
                foreach (DataRow loRow in loDataTable.Select("customcolumn0<>''"))
                {
                    lbCustomColumn0 = true;
                }
            }
            catch
            { }

            // helpers
            clsString loFixString = new clsString();

            // content
            lsHTML.AppendLine("<div style=\"height: 600px; height: 600px; overflow-y: scroll; table-layout: auto;\"><table style=\"width: 100%;\" class=\"gridsearchtable\">");

            // Toggled at the start of each row, so the first order row gets #eeeeee, the second
            // #ffffff, the third #eeeeee again, and so on.
            string lsBackColor = "#ffffff";

            lsHTML.AppendLine("<tr style='height: 36px;'>");
            // The header checkbox calls allcheckclickitem in the browser. The per-row checkboxes
            // below carry the class checkboxitem and use the order id as their value.
            lsHTML.AppendLine("<td style='width: 36px;'><input type='checkbox' onclick='allcheckclickitem(this)'  style='margin: 4px; width: 22px; height: 22px;' ></td>");
            if (lbShowPriority) { lsHTML.AppendLine("<td style='width: 36px;'></td>"); }
            if (lbShowComplexity) { lsHTML.AppendLine("<td style='width: 36px;'></td>"); }
            lsHTML.AppendLine("<td style='width: 36px;'></td>");
            lsHTML.AppendLine("<td style='width: 36px;'></td>");
            lsHTML.AppendLine("<td style='width: 280px;'>Status</td>");
            // Header labels come from TranslateItem, keyed by item name, section and language, and
            // looked up in the translation table loaded above.
            lsHTML.AppendLine("<td>" + clsString.TranslateItem("lblTitleProduct", "global", lsLanguage, ref loTranslationTable) + "</td>");
            if (lbCustomColumn0)
            {
                lsHTML.AppendLine("<td class='mobilehide'></td>");
            }
            lsHTML.AppendLine("<td class='mobilehide' style='width: 280px;'>" + clsString.TranslateItem("source", "orders", lsLanguage, ref loTranslationTable) + "</td>");
            lsHTML.AppendLine("<td class='mobilehide'><div style='width: 100%; white-space: nowrap; text-align: right;'>" + clsString.TranslateItem("lastchange", "orders", lsLanguage, ref loTranslationTable) + "</div></td>");
            if (lbTargetDate)
            {
                lsHTML.AppendLine("<td class='mobilehide'><div style='width: 100%; white-space: nowrap; text-align: right;'>" + clsString.TranslateItem("deadline", "scheduled", lsLanguage, ref loTranslationTable) + "</div></td>");
            }
            lsHTML.AppendLine("<td class='mobilehide' style='width: 36px;'></td>");
            if (liRole >= 7)
            {
                lsHTML.AppendLine("<td style='width: 36px;'></td>");
            }
            lsHTML.AppendLine("<td style='width: 36px;' class='mobilehide'></td>");
            lsHTML.AppendLine("<td style='width: 36px;' class='mobilehide'></td>");
            lsHTML.AppendLine("<td style='width: 36px;' class='mobilehide'></td>"); // uat
            lsHTML.AppendLine("<td style='width: 36px;' class='mobilehide'></td>");
            lsHTML.AppendLine("<td style='width: 36px;'></td>"); // details

            lsHTML.AppendLine("</tr>");

            string liNotChecked = "";
            foreach (DataRow loRow in loDataTable.Rows)
            {

                int liStatus = 0;
                int liUserVisible = 0;
                // Finds the order's current status to read its iOrder and iUserVisible values. If
                // the status id is not in the table, both values stay 0.
                DataRow[] liStatusRow = liOrderStatusTable.Select("orderstatus_id='" + loRow["orderstatus_id"].ToString() + "'", "");
                if (liStatusRow.Length > 0)
                {
                    liStatus = (int)liStatusRow[0]["iOrder"];
                    liUserVisible = (int)liStatusRow[0]["iUserVisible"];
                }
                if (liRole >= 7)
                {
                    // Roles of 7 or more get every status, sorted by iOrder, with no filtering.
                    liStatusRow = liOrderStatusTable.Select("", "iOrder ASC");
                }
                else
                {

                    writeToLogFile("liUserAUserState: " + liUserVisible.ToString(), ClueLogLevel._2_INFO);

                    if (liUserVisible==1)
                    {                        
                        // When the current status is user-visible, the list holds the current
                        // status plus every status with iOrder at most 10 or at least 60. For
                        // example, from statuses with iOrder 10, 20, 30, 60 and 80 and a current
                        // value of 30, the result is 10, 30, 60, 80.
                        liStatusRow = liOrderStatusTable.Select("(orderstatus_id='" + loRow["orderstatus_id"].ToString() + "') OR [iOrder]<=10 OR [iOrder]>=60", "iOrder ASC");                        
                    }
                    else
                    {
                        // Otherwise only forward steps are offered: statuses that are user-visible
                        // or current, with iOrder at least the current value. With a current value
                        // of 30, a visible 60 and 80 are kept, but a visible 20 is dropped.
                        liStatusRow = liOrderStatusTable.Select("(iUserVisible=1 OR orderstatus_id='" + loRow["orderstatus_id"].ToString() + "') AND  [iOrder]>=" + liStatus.ToString(), "iOrder ASC");
                    }

                    // For this one hard-coded status id, the list shrinks to the status itself.
                    // The check runs after the general filters, so it overrides them.
                    if (loRow["orderstatus_id"].ToString() == "96a5b757-674a-4c37-b95c-d2cfa3ad256a")
                    {
                        liStatusRow = liOrderStatusTable.Select("orderstatus_id='" + loRow["orderstatus_id"].ToString() + "'", "iOrder ASC");                        
                    }

                    if (loRow["orderstatus_id"].ToString() == "99cf0855-361d-40b7-81ad-87ab3af35b7d")
                    {
                        // For this other hard-coded status id, the list holds the status itself,
                        // one other fixed status id, and every status whose iOrder is 10 or at
                        // least 80.
                        liStatusRow = liOrderStatusTable.Select("orderstatus_id='3cc45c55-0741-422c-a761-bf44b329a181' OR orderstatus_id='" + loRow["orderstatus_id"].ToString() + "' OR ([iOrder]>=80 OR [iOrder]=10)", "iOrder ASC");                        
                    }
                }


                // background color
                if (lsBackColor == "#eeeeee")
                {
                    lsBackColor = "#ffffff";
                }
                else
                {
                    lsBackColor = "#eeeeee";
                }
               
                // check Pause Role
                bool lbIsPaused = false;
                // An order counts as paused only when it has a pause-until value and that value
                // lies after the current time. An empty value skips the check entirely.
                if (loRow["shelper_pauseuntil"].ToString() != "")
                {
                    DateTime ldDate = DateTime.Now.AddDays(1);
                    try
                    {
                        ldDate = Convert.ToDateTime(loRow["shelper_pauseuntil"].ToString());
                    }
                    catch
                    { }

                    if (ldDate>DateTime.Now)
                    {
                        lbIsPaused = true;
                    }
                }
                
                // start row
                lsHTML.AppendLine("<tr style=\"background-color: " + lsBackColor + ";\">");

                // checkdbox
                lsHTML.AppendLine("<td style=\"width: 36px;\">");
                    lsHTML.AppendLine("<div style=\"min-width: 36px; width: 36px; overflow: hidden; float: left; padding-top: 4px;\">");
                        if (liNotChecked.Contains("{" + loRow["order_id"].ToString() + "}"))
                    {
                        writeToLogFile("is checked...", ClueLogLevel._2_INFO);
                        lsHTML.AppendLine("<input type=\"checkbox\" value=\"" + loRow["order_id"].ToString() + "\" class=\"checkboxitem\" checked=\"checked\" name=\"checkboxitem" + loRow["order_id"].ToString() + "\"  style='margin: 4px; width: 22px; height: 22px;' />");
                    }
                    else
                    {
                        lsHTML.AppendLine("<input type=\"checkbox\" value=\"" + loRow["order_id"].ToString() + "\" class=\"checkboxitem\" name=\"checkboxitem" + loRow["order_id"].ToString() + "\" id=\"" + loRow["order_id"].ToString() + "\"  style='margin: 4px; width: 22px; height: 22px;' />");
                    }
                    lsHTML.AppendLine("</div>");
                lsHTML.AppendLine("</td>");

                // priority
                if (lbShowPriority)
                {
                    lsHTML.AppendLine("<td>" + loRow["iPriority"].ToString() + "</td>");
                }

                // complexity
                if (lbShowComplexity)
                {
                    // The complexity image URL is HTML-encoded before it is placed in the src
                    // attribute.
                    lsHTML.AppendLine("<td><img src='" + System.Net.WebUtility.HtmlEncode(loRow["shelper_imagecomplexity"].ToString()) + "' /></td>");
                }

                // role
                lsHTML.AppendLine("<td>");
                // The icon normally shows the lead role. While the order is paused, the pause role
                // replaces it and an orange background is added.
                string liPause = loRow["lead"].ToString();
                string liPauseStyle = "";
                if (lbIsPaused)
                {
                    liPause = loRow["shelper_pauserole"].ToString();
                    liPauseStyle = " background-color: #f17b00;";
                }

                // The icon is drawn only when lead is non-empty, even if a pause role exists. The
                // tooltip always translates the lead value, not the pause role.
                if (loRow["lead"].ToString() != "")
                {
                    string loFile= "role_" + liPause + ".svg";
                    // Example: a lead of "shop appprovider" first builds "role_shop
                    // appprovider.svg", which this replacement turns into "role_shop.svg".
                    loFile = loFile.Replace(" appprovider", "");
                    lsHTML.AppendLine("<img src='" + lsApplicationPath + "/content/images/" + loFile + "' style='margin: 5px; width: 22px; height: 22px;" + liPauseStyle + "' title='" + clsString.TranslateItem("lead" + loRow["lead"].ToString(), "global", lsLanguage, ref loTranslationTable) + "' />");
                }


                lsHTML.AppendLine("</td>");

                // pause and info
                lsHTML.AppendLine("<td style='width: 36px;'>");
                // Both branches open orderInfoDialog with the same JSON. Only the icon differs,
                // and the paused branch also adds a tooltip with the pause-until date (dd.MM.yyyy)
                // and the pause role.
                if (lbIsPaused)
                {
                    DateTime ldDate = Convert.ToDateTime(loRow["shelper_pauseuntil"]);
                    string lsDate = ldDate.ToString("dd.MM.yyyy");
                    // The C# sequence \\\" becomes \" in the markup, so the browser sees a JSON
                    // text with escaped quotes inside a double-quoted JavaScript string, all
                    // within the single-quoted onclick attribute.
                    lsHTML.AppendLine("<div title='Paused until " + lsDate + " by " + System.Net.WebUtility.HtmlEncode(loRow["shelper_pauserole"].ToString()) + "' pause='" + loRow["shelper_pauseuntil"].ToString() + "' class='divButton'  onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + loRow["order_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"orderInfoDialog\",false)'  ><img src='" + lsApplicationPath + "/content/images/pause.svg' style='width: 22px; height: 22px;' /></div>");
                }
                else
                {
                    lsHTML.AppendLine("<div pause='" + loRow["shelper_pauseuntil"].ToString() + "' class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + loRow["order_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"orderInfoDialog\",false)'  ><img src='" + lsApplicationPath + "/content/images/info.svg' style='width: 22px; height: 22px;' /></div>");                  
                }
                lsHTML.AppendLine("</td>");


                // status
                lsHTML.AppendLine("<td>");

                foreach (DataRow loHelpRow in liStatusRow)
                {
                    if (loHelpRow["orderstatus_id"].ToString() == loRow["orderstatus_id"].ToString())
                    {
                        string loStatus = "";
                        try
                        {
                            loStatus = loHelpRow["orderstatus_id"].ToString();
                        }
                        catch { }

                        try
                        {
                            if (loStatus == loRow["orderstatus_id"].ToString())
                            {

                                foreach (DataRow loCheckRow in lodocumentationStatusTable.Select("iOrder='" + Convert.ToInt32(loHelpRow["iOrder"].ToString() + "'")))
                                {
                                    loCheckRow["shelper_status"].ToString();
                                }

                            }
                        }
                        catch
                        { }
                    }
                }

                               
                // The status text is HTML-encoded once and used both as the tooltip and as the
                // visible label. The coloured square comes from GetColorForOrderStatus and carries
                // the status id and the numeric real status as attributes.
                string lsStatus = System.Net.WebUtility.HtmlEncode(loRow["shelper_realstatus"].ToString());
                lsHTML.AppendLine("<div title='" + lsStatus + "' style='width: 100%; overflow: hidden; height: 38px;'><div style='position: relative; width: 16px; height: 16px; margin: 8px; background-color: " + clsString.GetColorForOrderStatus(loRow["orderstatus_id"].ToString()) + "; float: left; white-space: nowrap;border: 1px solid #aaa;' statusid='" + loRow["orderstatus_id"].ToString() + "'  realstatus='" + loRow["ihelper_realstatus"].ToString() + "'></div><div style='position: relative; float: left;white-space: nowrap; width: 80%; margin-top: 4px;'>" + lsStatus + "</div></div>");
                lsHTML.AppendLine("</td>");

                // content
                lsHTML.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(loRow["shelper_product"].ToString()) + " " + loRow["shelper_searchtag"].ToString() + loRow["shelper_sorttag"].ToString() +  "</td>");
                if (lbCustomColumn0)
                {
                    try
                    {
                        // The try keeps a read failure on customcolumn0 from stopping the row. In
                        // that case the cell is simply missing.
                        lsHTML.AppendLine("<td class='mobilehide'>" + System.Net.WebUtility.HtmlEncode(loRow["customcolumn0"].ToString()) + "</td>");
                    }
                    catch
                    { }
    }

                // upload file install
                lsHTML.AppendLine("<td class='mobilehide'>");

                bool lbFoundFile = false;
                
                // Install files arrive as one '|'-separated string of paths. Each path gets a
                // button, except PNG names exactly 40 characters long (for example, 36 characters
                // plus ".png"). An empty field splits into one empty entry.
                foreach (string lsFile in loRow["shelper_rawfileinstall"].ToString().Split('|'))
                {
                    bool lbShowFile = true;
                    if ((Path.GetFileName(lsFile).ToLower().EndsWith(".png") && Path.GetFileName(lsFile).Length == 40))
                    {
                        lbShowFile = false;
                        lbFoundFile = true;
                    }

                    if (lbShowFile == true)
                    {
                        try
                        {
                            // The URL keeps the path from the data-folder segment onward, matched
                            // case-insensitively, with backslashes turned into slashes. A path
                            // without that segment, including the empty entry, makes IndexOf
                            // return -1, so Substring throws and the catch drops that file's
                            // button.
                            string lsFoundFile = lsApplicationPath + "/" + lsFile.Substring(lsFile.ToLower().IndexOf(@"\cluebizdata\")).Replace(@"\", "/");
                            // Inside the JSON, backslashes become '|' and single quotes are
                            // removed, so the value does not end the single-quoted onclick
                            // attribute. The icon file name comes from GetImageForFileType.
                            lsHTML.AppendLine("<div class='divButton' style='float: left;' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"file\\\":\\\"" + lsFile.ToString().Replace("\\", "|").Replace("'", "") + "\\\",\\\"url\\\":\\\"" + lsFoundFile.Replace("\\", "|").Replace("'", "") + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"commonFileInfoDialog\",false)' ><img src='" + lsApplicationPath + "/Content/images/" + loFixString.GetImageForFileType(lsFile) + "' title='" + Path.GetFileName(lsFile) + "' style='width: 22px; height: 22px;' /></div>");
                        }
                        catch
                        { 
                        }
                    }


                }

                // The upload button appears for any resolved role above -1. It opens
                // uploadFileDialog with source "install" and an empty extensions value.
                if (liRole > -1)
                {
                    lsHTML.AppendLine("<div style=\"float: left;\" onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + loRow["order_id"].ToString() + "\\\",\\\"source\\\":\\\"install\\\",\\\"extensions\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"uploadFileDialog\",true)' class=\"divButton\"><img style='width: 22px; height: 22px;' src='/fragments2/Content/images/upload.svg' title='" + clsString.TranslateItem("upload", "global", lsLanguage, ref loTranslationTable) + "' /></div>");
                }


                // upload file instruction

                foreach (string lsFile in loRow["shelper_rawfileinstruction"].ToString().Split('|'))
                {
                    bool lbShowFile = true;

                    // Instruction files named "recording." are hidden unless the path ends in
                    // ".mp4". So recording.webm is hidden while recording.mp4 keeps its button.
                    if ((Path.GetFileName(lsFile).ToLower().StartsWith("recording.")) && !lsFile.ToLower().EndsWith(".mp4"))
                    {
                        lbShowFile = false;
                        lbFoundFile = true;
                    }

                    // The two log files checked here and in the next block are always hidden from
                    // the instruction list.
                    if ((Path.GetFileName(lsFile).ToLower().StartsWith("documentationwizard.log")))
                    {
                        lbShowFile = false;
                        lbFoundFile = true;
                    }

                    if ((Path.GetFileName(lsFile).ToLower().StartsWith("screenrecorder.log")))
                    {
                        lbShowFile = false;
                        lbFoundFile = true;
                    }
                    
                    if (lbShowFile == true)
                    {
                        try
                        {
                            // Uses the same URL mapping and failure handling as the install files
                            // above.
                            string lsFoundFile = lsApplicationPath + "/" + lsFile.Substring(lsFile.ToLower().IndexOf(@"\cluebizdata\")).Replace(@"\", "/");
                            lsHTML.AppendLine("<div class='divButton' style='float: left;' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"file\\\":\\\"" + lsFile.ToString().Replace("\\", "|").Replace("'", "") + "\\\",\\\"url\\\":\\\"" + lsFoundFile.Replace("\\", "|").Replace("'", "") + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"commonFileInfoDialog\",false)' ><img src='" + lsApplicationPath + "/Content/images/" + loFixString.GetImageForFileType(lsFile) + "' title='" + Path.GetFileName(lsFile) + "' style='width: 22px; height: 22px;' /></div>");
                        }
                        catch
                        { }
                    }

                }

                lsHTML.AppendLine("</td>");

                // lastchange
                DateTime ldDateOrderLog = Convert.ToDateTime("2000-01-01");
                try
                {
                    // A missing or unparsable LastLogDate keeps the early fallback date. The
                    // ticket log date below is handled the same way.
                    ldDateOrderLog = Convert.ToDateTime(loRow["LastLogDate"]);
                }
                catch
                { }

                DateTime ldDateTicketLog = Convert.ToDateTime("2000-01-01");
                try
                {
                    ldDateTicketLog = Convert.ToDateTime(loRow["TicketLastLogDate"]);
                }
                catch
                { }

                DateTime ldDateChange = ldDateOrderLog;
                // Only calendar dates are compared, so the ticket date wins only on a strictly
                // later day. For example, an order log at 09:00 and a ticket log at 17:00 on the
                // same day keep the order log value.
                if (ldDateOrderLog.Date < ldDateTicketLog.Date)
                {
                    ldDateChange = ldDateTicketLog;
                }
                else
                {
                    ldDateChange = ldDateOrderLog;
                }

                writeToLogFile("lastlogdate " + ldDateOrderLog.ToString() +  " comp " + ldDateTicketLog.ToString() + " -> " + ldDateChange.ToString(), ClueLogLevel._2_INFO);

                // Only the day is shown, so the time parts compared above never appear in the
                // cell.
                string lsChangeDate = ldDateChange.ToString("dd.MM.yyyy");
                lsHTML.AppendLine("<td><div style='width: 100%; white-space: nowrap; text-align: right; padding-right: 4px;'>" + lsChangeDate + "</div></td>");

                if (lbTargetDate)
                {
                    string lsTargetDate = "";

                    // The far-future fallback keeps an unparsable or empty deadline from being
                    // highlighted. Its text also stays empty, because the first try failed the
                    // same way.
                    DateTime loTargetdate = Convert.ToDateTime("3000-01-01");
                    try
                    {
                        DateTime ldDate = Convert.ToDateTime(loRow["shelper_targetdate"]);
                        lsTargetDate = ldDate.ToString("dd.MM.yyyy");
                    }
                    catch
                    { }

                    try
                    {
                        loTargetdate = Convert.ToDateTime(loRow["shelper_targetdate"]);
                    }
                    catch
                    { }

                    // Any deadline before the current moment, including an earlier time today, is
                    // wrapped in an orange block.
                    if (loTargetdate<DateTime.Now)
                    {
                        lsTargetDate = "<div style='width: 100%; background-color: #f17b00;'>" + lsTargetDate + "</div>";
                    }

                    lsHTML.AppendLine("<td><div style='width: 100%; white-space: nowrap; text-align: right; padding-right: 4px;'>" + lsTargetDate + "</div></td>");
                }

                // files
                lsHTML.AppendLine("<td style=\"width: 36px;\" class='mobilehide'>");
                    // The shelper_filefinal value is written as markup unchanged. A download
                    // button follows when the order has a deploy id, and that button passes the
                    // software, package type and msix file to libraryDownloadDialog.
                    lsHTML.AppendLine(loRow["shelper_filefinal"].ToString());
                    if (loRow["deploy_id"].ToString() != "")
                    {
                        lsHTML.Append("<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"deployid\\\":\\\"" + loRow["deploy_id"].ToString() + "\\\",\\\"softwareid\\\":\\\"" + loRow["softwareid"].ToString() + "\\\",\\\"packagetypeid\\\":\\\"" + loRow["packagetypeid"].ToString() + "\\\",\\\"msixfile\\\":\\\"" + loRow["shelper_msixfile"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"libraryDownloadDialog\",true)' style='float: left;' ><img src='/fragments2/content/images/download.svg' title='Download' style='float: left; width: 22px; height: 22px;' /></div>");
                    }

                lsHTML.AppendLine("</td>");

                // Delete Forever

                if (liRole >= 7 || (liRole>-1 && loRow["orderstatus_id"].ToString().ToLower() == "c285ef2a-8872-4dc2-a906-a10ce2863e7a"))
                {
                    // This cell is always emitted, empty when delete is not allowed, so every row
                    // keeps the same cell count. Delete is allowed for roles of 7 or more, or for
                    // any role above -1 when the order has one fixed status id, compared in lower
                    // case.
                    lsHTML.AppendLine("<td style=\"width: 36px;\" class='mobilehide'>");
                    lsHTML.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + loRow["order_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"orderDeleteDialog\",true)' class=\"divButton\" style=\"float: left;\"><img src='/fragments2/Content/images/trash.svg' style='width: 22px; height: 22px;'></div>");
                    lsHTML.AppendLine("</td>");
                }
                else
                {
                    lsHTML.AppendLine("<td style=\"width: 36px;\" class='mobilehide'>");
                    lsHTML.AppendLine("</td>");
                }

                // RED link to comment & rating
                string lsImg = "";
                lsHTML.AppendLine("<td style=\"width: 36px;\">");
                try
                {
                    // Takes the first ticket of category 'deployment' whose targetvalue equals the
                    // order's deploy id, and links to it. Errors such as a missing column are
                    // logged, and the cell stays empty.
                    DataRow[] liR = loTicketTable.Select("categorytype='deployment' and [targetvalue]='" + loRow["deploy_id"].ToString() + "'");
                    if (liR.Length > 0)
                    {
                        if (liR[0]["id"].ToString() == "d0f001e4-a45b-45c4-9c66-d57d8a1f41ee")
                        {
                            // Matching this specific ticket id only writes a log line; the link is
                            // built the same way.
                            writeToLogFile("found d0f001e4-a45b-45c4-9c66-d57d8a1f41ee", ClueLogLevel._2_INFO);
                        }

                        // get rating
                        lsImg = "report_pink_success.svg";
                        try
                        {
                            writeToLogFile("adding pink", ClueLogLevel._2_INFO);
                            lsHTML.AppendLine("<a href='/fragments2/Fragments/InstallRobot/UAT?ticket_id=" + liR[0]["id"].ToString() + "' title='" + clsString.TranslateItem("categorydeployment", "global", lsLanguage, ref loTranslationTable) + "'><div class=\"divButton\" style=\"float: left;\"><img src='/fragments2/Content/images/" + lsImg + "' style='width: 22px; height: 22px;'></div></a>");
                        }
                     catch (Exception ex)
                        {
                            writeToLogFile("error ex " + ex.Message, ClueLogLevel._2_INFO);
                        }
                    }
                }
                catch (Exception ex)
                {
                    writeToLogFile("pink done error " + ex.Message, ClueLogLevel._2_INFO);
                }
                lsHTML.AppendLine("</td>");

                // GREY link to comment & rating
                lsImg = "";
                lsHTML.AppendLine("<td style=\"width: 36px;\">");
                try
                {
                    // Unlike the pink link, this match uses the deployid column instead of
                    // targetvalue. Any error here is swallowed silently.
                    DataRow[] liR = loTicketTable.Select("categorytype='other' and [deployid]='" + loRow["deploy_id"].ToString() + "'");
                    if (liR.Length > 0)
                    {
                        // get rating
                        lsImg = "report_gray_success.svg";
                        {
                            lsHTML.AppendLine("<a href='/fragments2/Fragments/InstallRobot/UAT?ticket_id=" + liR[0]["id"].ToString() + "' title='" + clsString.TranslateItem("categoryother", "global", lsLanguage, ref loTranslationTable) + "'><div class=\"divButton\" style=\"float: left;\"><img src='/fragments2/Content/images/" + lsImg + "' style='width: 22px; height: 22px;'></div></a>");
                        }
                    }
                }
                catch
                { }

                lsHTML.AppendLine("</td>");

                // uat
                lsHTML.AppendLine("<td style=\"width: 36px;\" class='mobilehide'>");
                // This default is kept for any UAT status value that the switch does not list.
                lsImg = "report_orange_success.svg";
                if (loRow["shelper_downloaduat"].ToString() != "")
                {

                    // A status of 40 keeps the success icon, while 90, 110 and 120 switch to the
                    // warning icon. The link itself is built from the shelper_downloaduat value as
                    // the ticket id.
                    switch (loRow["ihelper_statusuat"].ToString())
                    {
                        case "40":
                            lsImg = "report_orange_success.svg"; break;
                        case "90":
                        case "110":
                            lsImg = "report_orange_warning.svg"; break;
                        case "120":
                            lsImg = "report_orange_warning.svg"; break;
                    }

                    lsHTML.AppendLine("<a href='/fragments2/Fragments/InstallRobot/UAT?ticket_id=" + loRow["shelper_downloaduat"].ToString() + "' title='" + clsString.TranslateItem("categoryuat", "global", lsLanguage, ref loTranslationTable) + "'><div class=\"divButton\" style=\"float: left;\"><img src='/fragments2/Content/images/" + lsImg + "' style='width: 22px; height: 22px;'></div></a>");
                }
                lsHTML.AppendLine("</td>");

                // sat
                lsHTML.AppendLine("<td style=\"width: 36px;\" class='mobilehide'>");
                if (loRow["shelper_downloadsat"].ToString() != "")
                {
                    // A leading "T" marks a ticket id, so "T42" links with ticket_id=42. Any other
                    // value is passed whole as test_id.
                    if (loRow["shelper_downloadsat"].ToString().StartsWith("T"))
                    {
                        try
                        {
                            lsHTML.AppendLine("<a href='/fragments2/Fragments/InstallRobot/uat?ticket_id=" + loRow["shelper_downloadsat"].ToString().Substring(1) + "' title='" + clsString.TranslateItem("categorysat", "global", lsLanguage, ref loTranslationTable) + "'><div class=\"divButton\" style=\"float: left;\"><img src='/fragments2/Content/images/" + "report_yellow_success.svg" + "' style='width: 22px; height: 22px;'></div></a>");

                        }
                        catch
                        { }
                    }
                    else
                    {
                        lsHTML.AppendLine("<a href='/fragments2/Fragments/InstallRobot/uat?test_id=" + loRow["shelper_downloadsat"].ToString() + "' title='" + clsString.TranslateItem("categorysat", "global", lsLanguage, ref loTranslationTable) + "'><div class=\"divButton\" style=\"float: left;\"><img src='/fragments2/Content/images/" + "report_yellow_success.svg" + "' style='width: 22px; height: 22px;'></div></a>");
                    }
                }
                else
                {
                    // With no SAT value, only orders of this fixed package type id get a link,
                    // keyed by deploy_id. For every other order the cell stays empty.
                    if (loRow["packagetypeid"].ToString().ToLower() == "f20b2729-dd60-43c5-bf37-3e91e50c89c8")
                    {
                        lsHTML.AppendLine("<a href='/fragments2/Fragments/InstallRobot/uat?deploy_id=" + loRow["deploy_id"].ToString() + "' title='" + clsString.TranslateItem("categorysat", "global", lsLanguage, ref loTranslationTable) + "'><div class=\"divButton\" style=\"float: left;\"><img src='/fragments2/Content/images/" + "report_yellow_success.svg" + "' style='width: 22px; height: 22px;'></div></a>");
                    }
                }
                lsHTML.AppendLine("</td>");

                // request
                lsHTML.AppendLine("<td style=\"width: 36px;\"><a href='" + System.Net.WebUtility.HtmlEncode(loRow["shelper_orderdetailraw"].ToString()) + "'  title='" + clsString.TranslateItem("request", "global", lsLanguage, ref loTranslationTable) + "'><div class=\"divButton\" style=\"float: left;\"><img src='/fragments2/Content/images/report_blue_success.svg' style='width: 22px; height: 22px;'></div></a></td>");

                


                lsHTML.AppendLine("</tr>");

            }

            lsHTML.AppendLine("</table>");
     
            lsHTML.AppendLine("</div>");

            loFixString = null;
              return lsHTML.ToString();
        }




        /// <summary>
        /// Returns up to 50 mail rows for one client that have no TaggedId, newest dDateTime first.
        /// </summary>
        public static DataTable commonGetMailTable(string lsClientId, string lsConnectionString)
        {
            clsDB loDBWorker = new clsDB("");
            loDBWorker.ConnectionString = lsConnectionString;
            // The timeout value is passed as is to clsDB, which decides its unit.
            loDBWorker.TimeOut = 1800;
            loDBWorker.Connected = true;
            // READ UNCOMMITTED lets the SQL Server read proceed without waiting on other
            // transactions' locks, at the cost of possibly returning uncommitted rows. The level
            // is set back to READ COMMITTED after the query.
            loDBWorker.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // A null client id becomes an empty string, and single quotes are doubled, so O'Neil
            // becomes O''Neil inside the SQL literal.
            string lsSQL = "select top(50) * from obk_Mail WHERE clientid='" + (lsClientId ?? "").Replace("'", "''") + "' AND [TaggedId] IS NULL ";

            lsSQL += "order by dDateTime DESC";
            DataTable loMailTable = loDBWorker.GetDataTable(lsSQL, true);
            loDBWorker.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            // The connection is closed only after the isolation level is restored, so both
            // commands run while it is still open.
            loDBWorker.Connected = false;

            return loMailTable;
        }
    }

    
}
