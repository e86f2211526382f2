/*
 * Renders syslog rows as one HTML table string, one row per DataRow. Each row's message column
 * holds JSON members without their outer braces, which are wrapped and parsed to fill the
 * category, account, IP address, action, computer name and message cells. A synonyms table read
 * from content/menu.xml under the map path supplies the translated tooltip of each row's info
 * button, which opens syslogInfoDialog for that row's id.
 */
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;
using Newtonsoft.Json;
using Deliveries;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using System.Diagnostics.Eventing.Reader;
using System.Net.Mail;

namespace elements
{
    public partial class clsWebElements
    {
        #region syslog
        /// <summary>
        /// Expects loDataTable to have dDateTime, message and id columns; lsMapPath is a
        /// file-system folder, while lsApplicationPath is the URL prefix for the info icon.
        /// </summary>
        public static string syslogGetHTMLItems(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            StringBuilder lsReturn = new StringBuilder();
            DataTable loSynonyms = new DataTable();

            // If the file is missing, unreadable or has fewer than two tables, the exception is
            // swallowed and loSynonyms stays an empty table, so the translation call below still
            // runs.
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + @"\content\menu.xml");
                    DataTable loMenus = loDataSet.Tables[0].Copy();
                    loSynonyms = loDataSet.Tables[1].Copy();
                }
                catch { }
            }

            string lsBackground = "#ffffff";
            lsReturn.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
            foreach (DataRow loRow in loDataTable.Rows)
            {
                // The colour toggles before each row is written, so the first row is grey, the
                // second white, and so on.
                if (lsBackground == "#eeeeee")
                {
                    lsBackground = "#ffffff";
                }
                else
                {
                    lsBackground = "#eeeeee";
                }

                lsReturn.AppendLine("<tr style='background-color: " + lsBackground + "; height: 36px;'>");

                JsonSerializerSettings poJsonSettings = new JsonSerializerSettings();
                poJsonSettings.Formatting = Newtonsoft.Json.Formatting.Indented;

                lsReturn.AppendLine("<td style='width: 160px;'>" + loRow["dDateTime"].ToString() + "</td>");
                try
                {
                    // For example, a message of "category":"auth","action":"login" is parsed as
                    // {"category":"auth","action":"login"}.
                    dynamic loLogRow = JsonConvert.DeserializeObject("{" + loRow["message"].ToString() + "}", poJsonSettings);

                    string lsAccount = "";
                    // account and ipaddress are optional; a missing member leaves its cell empty
                    // rather than failing the row.
                    try
                    {
                        lsAccount = loLogRow.account;
                    }
                    catch { }

                    string lsIpAddress = "";
                    try
                    {
                        lsIpAddress = loLogRow.ipaddress.ToString();
                    }
                    catch { }

                    // category, action, computername and message are required; if any is missing
                    // or the JSON does not parse, the catch block below takes over.
                    lsReturn.AppendLine("<td style='width: 100px;'>" + HttpUtility.HtmlEncode((string)loLogRow.category.ToString()) + "</td>");
                    lsReturn.AppendLine("<td>" + HttpUtility.HtmlEncode(lsAccount) + "</td>");
                    lsReturn.AppendLine("<td>" + HttpUtility.HtmlEncode(lsIpAddress) + "</td>");
                    lsReturn.AppendLine("<td>" + HttpUtility.HtmlEncode((string)loLogRow.action.ToString()) + "</td>");
                    lsReturn.AppendLine("<td>" + HttpUtility.HtmlEncode((string)loLogRow.computername.ToString()) + "</td>");
                    lsReturn.AppendLine("<td>" + HttpUtility.HtmlEncode((string)loLogRow.message.ToString()) + "</td>");
                }
                catch
                {
                    // Keeps the column count: five blank cells, then the raw message, encoded, in
                    // the last column.
                    lsReturn.AppendLine("<td></td>");
                    lsReturn.AppendLine("<td></td>");
                    lsReturn.AppendLine("<td></td>");
                    lsReturn.AppendLine("<td></td>");
                    lsReturn.AppendLine("<td></td>");
                    lsReturn.AppendLine("<td>" + HttpUtility.HtmlEncode(loRow["message"].ToString()) + "</td>");
                }

                // The dialog argument is a JSON string with escaped quotes, so it can sit as a
                // JavaScript string literal inside the single-quoted onclick attribute.
                lsReturn.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"syslogid\\\":\\\"" + loRow["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"syslogInfoDialog\",false)' ><img src='" + lsApplicationPath + @"/Content/images/info.svg' title='" + clsString.TranslateItem("dialoginformation", "global", lsLanguage, ref loSynonyms) + "' style='width: 22px; height: 22px;' /></div></td>");

                lsReturn.AppendLine("</tr>");
            }
            lsReturn.AppendLine("</table>");

            return lsReturn.ToString();
        }
        #endregion
    }
}
