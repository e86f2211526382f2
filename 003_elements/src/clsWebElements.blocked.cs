/*
 * Builds the HTML for a list of blocked software deployments as a scrolling table 600px high, with
 * one row per DataTable row. Each row shows the computer's icons, its name and software, an
 * Unblock button, and buttons for the package store, power, info and properties views. The method
 * reads only the row columns and its string arguments, and returns the markup as a string.
 */
using System;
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
        public static string blockedGetHTMLIssues(DataTable loDataTable, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Starts empty so that a missing or unreadable menu.xml does not stop the method; the
            // catch swallows a failing ReadXml and also a file with fewer than two tables, where
            // Tables[1] throws.
            DataTable loTrans = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    System.Data.DataSet loTransDataSet = new System.Data.DataSet();
                    loTransDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loTrans = loTransDataSet.Tables[1].Copy();
                }
                catch { }
            }

            StringBuilder loOutput = new StringBuilder();

            loOutput.AppendLine("<div style='height: 600px; height: 600px; width: 100%; overflow-y: scroll;'>");
            loOutput.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");

            clsString loString = new clsString();

            foreach (DataRow row in loDataTable.Rows)
            {
                // Clicking the row calls patchcomputerclick with a JSON string built by hand: for
                // clientid c1, computerid p1 and language en, the browser receives
                // patchcomputerclick(event,"{\"clientid\":\"c1\",\"computerid\":\"p1\",\"language\":\"en\"}"),
                // so the script gets JSON text that it can parse.
                loOutput.AppendLine("<tr onclick='patchcomputerclick(event,\"{\\\"clientid\\\":\\\"" + row["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + row["computerid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' >");
                loOutput.AppendLine("<td style='width: 36px;'><img src='" + row["shelper_image"].ToString() + "' style='width: 22px; height: 22px; padding: 5px;' /></td>");
                loOutput.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + row["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + row["computerid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingPowerDialog\",false)' class='divButton'><img src='" + row["simage_online"].ToString() + "' style='width: 22px; height: 22px;'></div></td>");

                // The name is HTML-encoded before use, while shelper_searchtag is appended
                // directly after it as raw markup.
                string lsName = System.Net.WebUtility.HtmlEncode(row["name"].ToString());

                loOutput.AppendLine("<td style=''>" + lsName + row["shelper_searchtag"].ToString() + "</td>");
                loOutput.AppendLine("<td style=''>" + row["shelper_software"].ToString() + "</td>");

                // The button id drops the dashes from deployid, so deployid ab-12 gives the id
                // button0_ab12; deployid and computerid are passed to unblockSoftwareNEW as
                // single-quoted JavaScript strings.
                loOutput.AppendLine("<td style='width: 180px;'><div onclick=\"unblockSoftwareNEW(this,event,'" + row["deployid"].ToString() + "','" + row["computerid"].ToString() + "')\" class='divButtonLong' id='button0_" + row["deployid"].ToString().Replace("-","") + "' class='divButton'>Unblock</div></td>");
                // The store link passes the computer and client ids to the PackageStore page as
                // the cid and clientid query parameters.
                loOutput.AppendLine("<td style='width: 36px;'><a href='/fragments2/Deliveries/PackageStore?cid=" + row["computerid"].ToString() + "&clientid=" + row["clientid"].ToString() + "'><div class='divButton'><img src='" + lsApplicationPath + "/Content/images/store.svg' title='' style='width: 22px; height: 22px;'></div></a></td>");
                loOutput.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + row["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + row["computerid"].ToString() + "\\\",\\\"sourcetype\\\":\\\"deliveries\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingInfoDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div></td>");
                loOutput.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + row["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + row["computerid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingPropertiesDialog\",true)' class='divButton'><img src='" + lsApplicationPath + "/Content/images/edit.svg' title='' style='width: 22px; height: 22px;'></div></td>");

                loOutput.AppendLine("</tr>");
            }
            loOutput.AppendLine("</table>");
            loOutput.AppendLine("</div>");

            return loOutput.ToString();
        }
    }
}
