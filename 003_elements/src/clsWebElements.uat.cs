/*
 * Produces the header of a UAT ticket as a name/title/value table and renders it as an HTML grid.
 * uatGetDataHeader loads the ticket only if it belongs to the given client, resolves its deploy
 * target to a software name and adds the header rows with translated titles. uatGetHTMLHeader
 * turns each row into a two-cell table row, HTML-encoding the title and value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Web;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Header of a UAT ticket for the %uathead% placeholder: one name/value row each for the
        /// ticket number, the software of the deploy the ticket targets, status, priority, deadline
        /// and description.
        /// </summary>
        public static DataTable uatGetDataHeader(string lsClientId, string lsTicketId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            DataTable loTranslate = new DataTable();
            // A missing or unreadable menu.xml leaves the translation table empty for
            // TranslateItem.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loTranslate = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            DataTable loHeader = new DataTable();
            loHeader.Columns.Add("name", typeof(string));
            loHeader.Columns.Add("title", typeof(string));
            loHeader.Columns.Add("value", typeof(string));

            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            clsString loString = new clsString();
            // Filtering on clientid as well means another client's ticket id yields no rows, and
            // the header table then stays empty.
            foreach (DataRow loTicket in loDB.GetSecureDataTable("select * from tic_ticket where id=@ticketid and clientid=@clientid", new Dictionary<string, string> { { "@ticketid", lsTicketId ?? "" }, { "@clientid", lsClientId ?? "" } }, true).Rows)
            {
                string lsSoftware = "";
                // The software name stays empty when the deploy id matches nothing; with several
                // matches the last row wins.
                foreach (DataRow loRow in loDB.GetSecureDataTable("select * from pe_Software join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID join pe_Release on pe_Release.PackageID=pe_Package.PackageID join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID where pe_DeployXML.DeployID=@deployid", new Dictionary<string, string> { { "@deployid", loTicket["targetvalue"].ToString() } }, true).Rows)
                {
                    lsSoftware = loString.GetSoftwareName(loRow["manufacturertitle"].ToString(), loRow["product"].ToString(), loRow["version"].ToString(), loRow["releasename"].ToString(), "", "", loRow["packagetypeid"].ToString(), false, "");
                }
                string lsDeadLine = "";
                try
                {
                    // A null or unparsable deadline leaves the value empty; valid dates are shown
                    // as "dd.MM.yyyy".
                    lsDeadLine = Convert.ToDateTime(loTicket["deadline"]).ToString("dd.MM.yyyy");
                }
                catch
                {
                }
                // "name" holds a fixed key per row, while "title" is the translated label that the
                // HTML shows.
                loHeader.Rows.Add("ticketnumber", clsString.TranslateItem("ticketnumber", "global", lsLanguage, ref loTranslate), loTicket["ticketnumber"].ToString());
                loHeader.Rows.Add("software", clsString.TranslateItem("software", "global", lsLanguage, ref loTranslate), lsSoftware);
                loHeader.Rows.Add("status", clsString.TranslateItem("status", "global", lsLanguage, ref loTranslate), loTicket["status"].ToString());
                loHeader.Rows.Add("priority", clsString.TranslateItem("priority", "global", lsLanguage, ref loTranslate), loTicket["priority"].ToString());
                loHeader.Rows.Add("deadline", clsString.TranslateItem("deadline", "global", lsLanguage, ref loTranslate), lsDeadLine);
                loHeader.Rows.Add("description", clsString.TranslateItem("description", "global", lsLanguage, ref loTranslate), loTicket["description"].ToString());
            }

            // Restores the default isolation level before the connection is closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            return loHeader;
        }

        public static string uatGetHTMLHeader(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            StringBuilder lsb = new StringBuilder();
            lsb.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            foreach (DataRow loRow in loDataTable.Rows)
            {
                lsb.AppendLine("<tr style='height: 36px;'>");
                // Title and value are HTML-encoded, so ticket text containing markup characters is
                // shown as text.
                lsb.AppendLine("<td style='width: 200px;'>" + HttpUtility.HtmlEncode(loRow["title"].ToString()) + "</td>");
                lsb.AppendLine("<td>" + HttpUtility.HtmlEncode(loRow["value"].ToString()) + "</td>");
                lsb.AppendLine("</tr>");
            }
            lsb.AppendLine("</table>");
            return lsb.ToString();
        }
    }
}
