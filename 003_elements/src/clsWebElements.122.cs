/*
 * Builds the HTML table of computers for a staging page and returns it as a string. Labels are
 * looked up by clsString.TranslateItem against a table read from content\menu.xml under the map
 * path. Rows of the computer table are emitted sorted by name, and each row gets a selection
 * checkbox, status and image cells, and the display name. Each row also gets the matching profile
 * title, info and edit dialog buttons, and two badges. The badges count that computer's software
 * as up to date or behind, comparing registry rows for the computer with released versions in the
 * catalog table.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using TracesAndDeliveries;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {

        public static string dattostagingGetHTMLComputers(DataTable loDataTable, DataTable loCatalogTable, DataTable loRawRegistryTable, string lsClientId, string lsSelectedItems, DataTable loProfileTable, DataTable loTaskTable, DataTable loBackupTable, string lsRemoteTools, bool lbIsFeatureLicensedBackup, string lsEnableQRPrint, string lsEnableQRFast, string lsDeliveriesServer, bool lbNewGui, string lsLanguage, string lsApplicationPath, string lsRequestURLHost, string lsMapPath)
        {
            clsWebElements.writeToLogFile("start stagingGetHTMLComputers", ClueLogLevel._2_INFO);
            clsWebElements.writeToLogFile("start stagingGetHTMLComputers: remotetools " + lsRemoteTools, ClueLogLevel._2_INFO);

            // Writes every column name of the registry table to the log through writeToLogFileX
            // before any HTML is built.
            foreach (DataColumn loColumn in loRawRegistryTable.Columns)
            {
                clsWebElements.writeToLogFileX(" x " + loColumn.ColumnName, ClueLogLevel._2_INFO);
            }

            // The table starts empty, so the translation calls below still get a table when
            // menu.xml is absent. Any read failure is swallowed and also leaves it empty.
            DataTable loProfileXMLTable = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loProfileXMLDataSet = new DataSet();
                    loProfileXMLDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Only the second table of the XML data set (index 1) is used, copied out of
                    // the data set.
                    loProfileXMLTable = loProfileXMLDataSet.Tables[1].Copy();
                }
                catch
                {

                }
            }

            // These calls discard their return values. Of the labels requested here, only the
            // properties title below is kept, and it becomes the tooltip of the edit button.
            clsString.TranslateItem("unattend", "deliveries.staging", lsLanguage, ref loProfileXMLTable);
            clsString.TranslateItem("unattendandbackup", "deliveries.staging", lsLanguage, ref loProfileXMLTable);
            clsString.TranslateItem("backup", "deliveries.staging", lsLanguage, ref loProfileXMLTable);
            clsString.TranslateItem("restore", "deliveries.staging", lsLanguage, ref loProfileXMLTable);
            clsString.TranslateItem("ButtonYes", "global", lsLanguage, ref loProfileXMLTable);
            clsString.TranslateItem("ButtonNo", "global", lsLanguage, ref loProfileXMLTable);
            clsString.TranslateItem("ButtonYesAndReboot", "global", lsLanguage, ref loProfileXMLTable);

            string lsHTMLTitle = clsString.TranslateItem("lblTitleProperties", "deliveries.staging", lsLanguage, ref loProfileXMLTable);
            clsString.TranslateItem("lblTitleKiosk", "deliveries.staging", lsLanguage, ref loProfileXMLTable);
            clsString.TranslateItem("report", "global", lsLanguage, ref loProfileXMLTable);
            clsString.TranslateItem("lblTitleTask", "deliveries.staging", lsLanguage, ref loProfileXMLTable);
            int liCount = 0;

            StringBuilder loStringBuilder = new StringBuilder();
            loStringBuilder.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            // An empty filter with sort "name asc" selects every computer row in ascending name
            // order.
            foreach (DataRow loDataRow in loDataTable.Select("", "name asc"))
            {
                liCount = liCount + 1;
                if (liCount == 2)
                {
                    liCount = 0;
                }
                loStringBuilder.AppendLine("<tr style=\"height: 36px;\">");
                loStringBuilder.AppendLine("<td style=\"width: 26px;\">");
                loStringBuilder.AppendLine("<div style=\"min-width: 26px; width: 26px; overflow: hidden; float: left; padding-top: 4px;\">");
                // Selection is a substring test on the braced id, so with lsSelectedItems
                // "{12}{7}" the row with id 7 is checked but a row with id 1 is not. The checkbox
                // value uses the same braced form.
                if (lsSelectedItems.Contains("{" + loDataRow["id"].ToString() + "}") == true)
                {
                    clsWebElements.writeToLogFile("is checked...", ClueLogLevel._2_INFO);
                    loStringBuilder.AppendLine("<input type=\"checkbox\" value=\"{" + loDataRow["id"].ToString() + "}\" onclick=\"handleclick(this);\" class=\"checkboxcomputer\" checked=\"checked\" name=\"checkboxcomputer" + loDataRow["id"].ToString() + "\" style='margin: 4px; width: 22px; height: 22px;' />");
                }
                else
                {
                    loStringBuilder.AppendLine("<input type=\"checkbox\" value=\"{" + loDataRow["id"].ToString() + "}\" onclick=\"handleclick(this);\" class=\"checkboxcomputer\" name=\"checkboxcomputer" + loDataRow["id"].ToString() + "\" style='margin: 4px; width: 22px; height: 22px;' />");
                }
                loStringBuilder.AppendLine("</div>");
                loStringBuilder.AppendLine("</td>");
                loStringBuilder.AppendLine("<td style=\"width: 26px;\">");
                loStringBuilder.AppendLine("<div style=\"min-width: 26px; width: 26px; overflow: hidden; float: left; padding-top: 4px;\">");
                // The shelper_* columns are written into the cells as they are, unlike the name
                // further down, which is HTML-encoded.
                loStringBuilder.AppendLine(loDataRow["shelper_status"].ToString());
                loStringBuilder.AppendLine("</div>");
                loStringBuilder.AppendLine("</td>");
                loStringBuilder.AppendLine("<td style=\"width: 34px;\"  class=\"mobilehide\">");
                // Every "~" becomes "/fragments2/", so "~content/x.svg" turns into
                // "/fragments2/content/x.svg".
                loStringBuilder.AppendLine("<img src='" + loDataRow["simage_online"].ToString().Replace("~", "/fragments2/") + "' style='width: 22px; height: 22px;' class='invert'>");
                loStringBuilder.AppendLine("</td>");
                loStringBuilder.AppendLine("<td style=\"width: 34px;\"  class=\"mobilehide\">");
                loStringBuilder.AppendLine("<div style=\"min-width: 34px; width: 34px; overflow: hidden; float: left; padding-top: 4px;\">");
                loStringBuilder.AppendLine("<img src=\"" + loDataRow["shelper_image"].ToString().Replace("~", "/fragments2/") + "\" style=\"width: 32px; height: 32px;\" class=\"invert\" tag=\"" + loDataRow["hasbattery"].ToString() + "\" />");
                loStringBuilder.AppendLine("</div>");
                loStringBuilder.AppendLine("</td>");
                loStringBuilder.AppendLine("<td style=\"width: 34px;\">");
                loStringBuilder.AppendLine("<div style=\"min-width: 34px; width: 34px; overflow: hidden; float: left; padding-top: 4px;\">");
                loStringBuilder.AppendLine(loDataRow["shelper_groups"].ToString());
                loStringBuilder.AppendLine("</div>");
                loStringBuilder.AppendLine("</td>");
                loStringBuilder.AppendLine("<td style=\"width: 34px;\"  class=\"mobilehide\">");
                loStringBuilder.AppendLine("<div style=\"min-width: 34px; width: 34px; overflow: hidden; float: left; padding-top: 4px;\">");
                loStringBuilder.AppendLine(loDataRow["shelper_os"].ToString().Replace("~", "/fragments2/"));
                loStringBuilder.AppendLine("</div>");
                loStringBuilder.AppendLine("</td>");
                loStringBuilder.AppendLine("<td style=\"width: 30%\" >");
                loStringBuilder.AppendLine(loDataRow["shelper_searchtag"].ToString());
                // The name is HTML-encoded here and is then possibly extended by the alias and
                // real-name steps below.
                string lsName = WebUtility.HtmlEncode(loDataRow["name"].ToString());

                // Reading a column the table lacks throws, and the empty catch then keeps the
                // plain name. With alias "Front Desk" and name "PC01" the result is "Front Desk
                // (PC01)".
                try
                {
                    if (loDataRow["compliancealias"].ToString() != "")
                    {
                        lsName = WebUtility.HtmlEncode(loDataRow["compliancealias"].ToString()) + " (" + WebUtility.HtmlEncode(loDataRow["name"].ToString()) + ")";
                    }
                }
                catch
                {

                }
                
                try
                {
                    // The comparison ignores case, so "pc01" against "PC01" adds nothing. A
                    // differing, non-empty real name is appended as, for example, "PC01
                    // (!PC01-OLD)".
                    if (loDataRow["realcomputername"].ToString().ToUpper() != loDataRow["name"].ToString().ToUpper() && loDataRow["realcomputername"].ToString() != "")
                    {
                        lsName = lsName + " (!" + WebUtility.HtmlEncode(loDataRow["realcomputername"].ToString()) + ")";
                    }
                }
                catch
                {

                }
                loStringBuilder.AppendLine(lsName + "<br />");
                loStringBuilder.AppendLine("<div style=\"margin-top: -8px\">" + loDataRow["shelper_login"].ToString() + "</div>");
                loStringBuilder.AppendLine("</td>");
                loStringBuilder.AppendLine("<td style=\"width: 50%\" class=\"mobilehide\">");
                // A hidden input named by computer id carries the computer's profile id into the
                // page.
                loStringBuilder.AppendLine("<input id=\"hidprofile" + loDataRow["id"].ToString() + "\" type=\"hidden\" value=\"" + loDataRow["profile_id"].ToString() + "\" />");

                // Every profile row is scanned, and each one with the same profile_id appends its
                // title. No match leaves the cell empty, and two matches print two titles.
                foreach (DataRow loProfileDataRow in loProfileTable.Rows)
                {
                    if (loDataRow["profile_id"].ToString() == loProfileDataRow["profile_id"].ToString())
                    {
                        loStringBuilder.AppendLine("&nbsp;" + loProfileDataRow["profiletitle"].ToString());
                    }
                }
                loStringBuilder.AppendLine("</td>");

                string lsComputerid = loDataRow["id"].ToString();

                loStringBuilder.AppendLine("<td style=\"width: 36px;\">");
                // The JSON argument is written as a JavaScript string with escaped quotes, which
                // the C# literal escapes a second time. Client id, computer id, data source and
                // language are inserted without further escaping. This button opens
                // "stagingInfoDialog" with false as the third argument.
                loStringBuilder.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + loDataRow["id"].ToString() + "\\\",\\\"sourcetype\\\":\\\"" + loDataRow["datasource"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingInfoDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                loStringBuilder.AppendLine("</td>");

                // The edit button opens "stagingPropertiesDialog" with true as the third argument.
                // It takes its icon from the application path rather than /fragments2/.
                loStringBuilder.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + lsComputerid + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingPropertiesDialog\",true)' class='divButton'><img src='" + lsApplicationPath + "/Content/images/edit.svg' title='" + lsHTMLTitle + "' style='width: 22px; height: 22px;'></div></td>");

                // Both counters and the seen-value list are reset for each computer row.
                int liNumSoftwareOk = 0;
                int liNumSoftwareMissing = 0;
                string lsSACIDs = "";
                // The filter puts the computer id in quotes, so only registry rows whose
                // computerid equals this row's id are counted.
                foreach (DataRow loDataRowZ in loRawRegistryTable.Select("computerid='" + loDataRow["id"].ToString() + "'"))
                {
                    // lsSACIDs is a pipe-delimited list of "value" entries already handled, so
                    // only the first registry row for each value is counted.
                    if (lsSACIDs.IndexOf(loDataRowZ["value"].ToString() + "|") < 0)
                    {
                        lsSACIDs = lsSACIDs + loDataRowZ["value"].ToString() + "|";

                        Version loPCSoftwareVersion = new Version("0.0.0.0");
                        Version loCatalogSoftwareVersion = new Version("0.0.0.0");
                        try
                        {
                            loPCSoftwareVersion = new Version(loDataRowZ["displayversion"].ToString());
                        }
                        catch
                        {

                        }

                        try
                        {
                            // Only catalog rows for this softwareid with a non-empty released
                            // field are read, and the last row visited sets the version. A release
                            // name that fails to parse ends the loop, keeping the previous row's
                            // version or 0.0.0.0.
                            foreach (DataRow loCatalogRow in loCatalogTable.Select("softwareid='" + loDataRowZ["softwareid"].ToString() + "' and released<>''"))
                            {
                                loCatalogSoftwareVersion = new Version(loCatalogRow["releasename"].ToString());
                            }
                        }
                        catch
                        {

                        }

                        if (loPCSoftwareVersion < loCatalogSoftwareVersion)
                        {
                            liNumSoftwareMissing = liNumSoftwareMissing + 1;
                        }
                        else
                        {
                            liNumSoftwareOk = liNumSoftwareOk + 1;
                        }
                    }
                }
                // The green badge shows the ok count and opens dattoComputerInventoryDialog with
                // order "green". The red badge on the next line does the same with the missing
                // count and order "red".
                loStringBuilder.AppendLine("<td style='text-align: right'><div style='width: 64px;' class='divButton'  onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + loDataRow["id"].ToString() + "\\\",\\\"order\\\":\\\"green\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"dattoComputerInventoryDialog\",true)' ><div style='background-color: #14C266; border-radius: 20px; min-width: 32px; text-color: #000000; margin-right: 6px;'>" + liNumSoftwareOk.ToString() + "</div></div></td>");
                loStringBuilder.AppendLine("<td style='text-align: right'><div style='width: 64px;' class='divButton'  onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + loDataRow["id"].ToString() + "\\\",\\\"order\\\":\\\"red\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"dattoComputerInventoryDialog\",true)' ><div style='background-color: #D22F2D; border-radius: 20px; min-width: 32px; text-color: #000000; margin-right: 6px;'>" + liNumSoftwareMissing.ToString() + "</div></div></td>");

                loStringBuilder.AppendLine("</tr>");
            }
            loStringBuilder.AppendLine("</table>");

            // The end of the build is logged before the accumulated HTML is returned.
            clsWebElements.writeToLogFile("end stagingGetHTMLComputers", ClueLogLevel._2_INFO);
            return loStringBuilder.ToString();
        }

    }
}
