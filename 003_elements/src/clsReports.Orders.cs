/*
 * Renders report DataTables as HTML fragments: a colour-keyed chart legend and two list layouts of
 * product rows. Each public method walks the rows of the given table in order and appends one tr
 * per row to a StringBuilder, inside a fixed-height scrolling div and table, then returns the
 * markup as a string. No state is shared between calls. Every method expects the table to carry
 * the shelper_ columns it reads, and a missing column makes the DataRow indexer throw
 * ArgumentException.
 */
using System;
using System.Data;
using System.Net;
using System.Text;


namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Builds the chart legend. Each row gives a swatch coloured by shelper_color, the Value,
        /// the shelper_name text and a link icon pointing at shelper_link, so the table must have
        /// those four columns.
        /// </summary>
        public static string reportOrdersGetHTMLOverviewChart(DataTable loDataTable, string lsLanguage, string lsMapPath)
        {
            DataTable ldaTable = new DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet dataSet_xmlfile = new DataSet();
                    dataSet_xmlfile.ReadXml(lsMapPath + "\\content\\menu.xml");
                    dataSet_xmlfile.Tables[1].Copy();
                }
                catch
                {

                }
            }



            // The outer div is fixed at 600px high with vertical scrolling, so a long result
            // scrolls inside its box instead of stretching the page.
            StringBuilder sbtemp = new StringBuilder();
            sbtemp.AppendLine("<div style=\"height: 600px; height: 600px; width: 100%; overflow-y: scroll;\">");
            sbtemp.AppendLine("<table style=\"width: 100%;\" class='gridsearchtable'>");


            // The colour is flipped before each row is written, so the first row gets eeeeee, the
            // second ffffff and the third eeeeee again. An empty table writes no rows, and the
            // colour is never used.
            string lscolor = "ffffff";
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                if (lscolor == "ffffff")
                {
                    lscolor = "eeeeee";
                }
                else
                {
                    lscolor = "ffffff";
                }

                // Only the two fixed hex strings above reach this style attribute. The row data
                // written below goes through WebUtility.HtmlEncode, and a DBNull cell becomes an
                // empty string through ToString.
                sbtemp.AppendLine("<tr style='background-color: #" + lscolor + "'>");

                //Color
                sbtemp.AppendLine("<td style='width: 36px;'><div style='position: relative; width: 16px; height: 16px; margin: 8px; background-color: " +
                    WebUtility.HtmlEncode(loDataRow["shelper_color"].ToString()) + "; float: left; white-space: nowrap;border: 1px solid #aaa;' /></td>");

                //Value
                sbtemp.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["Value"].ToString()) + "</td>");

                //Text
                sbtemp.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["shelper_name"].ToString()) + "</td>");

                //Link
                sbtemp.AppendLine("<td style='width: 36px;'><a href='" + WebUtility.HtmlEncode(loDataRow["shelper_link"].ToString()) + "'><div class=\"divButton\"><img src='/fragments2/content/images/report_orange_success.svg' style='width: 22px; height: 22px;' /></div></a></td>");
                //Close row
                sbtemp.AppendLine("</tr>");

            }

            sbtemp.AppendLine("</table>");
            sbtemp.AppendLine("</div>");


            // With no rows, the result is just the opening and closing div and table tags.
            return sbtemp.ToString();
        }


        /// <summary>
        /// Lists required products in the same seven-cell layout as
        /// reportOrdersGetHTMLOverviewList, without row striping. It reads shelper_online,
        /// shelper_manufacturer, shelper_product, shelper_searchtag, shelper_owner, shelper_custom,
        /// shelper_comment, shelper_kanbanreport and shelper_linkreport.
        /// </summary>
        public static string reportOrdersGetHTMLRequiredList(DataTable loDataTable, string lsLanguage, string lsMapPath)
        {
            DataTable ldaTable = new DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet dataSet_xmlfile = new DataSet();
                    dataSet_xmlfile.ReadXml(lsMapPath + "\\content\\menu.xml");
                    dataSet_xmlfile.Tables[1].Copy();
                }
                catch
                {

                }
            }



            StringBuilder sbtemp = new StringBuilder();
            sbtemp.AppendLine("<div style=\"height: 600px; height: 600px; width: 100%; overflow-y: scroll;\">");
            sbtemp.AppendLine("<table style=\"width: 100%;\" class='gridsearchtable'>");

            // For the image cell, every "~/" in shelper_online is replaced before encoding, so
            // "~/images/on.png" becomes "/fragments2/images/on.png". The link cell swaps the file
            // name icon_report_traces_16px.png" for report_blue_success.svg" plus a 22px size
            // style, and leaves markup without that name unchanged.
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                sbtemp.AppendLine("<tr>");


                //Image
                sbtemp.AppendLine("<td style='width: 36px;'><img src='" + WebUtility.HtmlEncode(loDataRow["shelper_online"].ToString().Replace("~/", "/fragments2/")) + "' /></td>");


                //Reference Product
                sbtemp.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["shelper_manufacturer"].ToString()) + " " + WebUtility.HtmlEncode(loDataRow["shelper_product"].ToString()) + WebUtility.HtmlEncode(loDataRow["shelper_searchtag"].ToString()) + "</td>");


                //Owner
                sbtemp.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["shelper_owner"].ToString()) + "</td>");


                //Client
                sbtemp.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["shelper_custom"].ToString()) + "</td>");


                //Kanban Report
                sbtemp.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["shelper_comment"].ToString()) + "</td>");
                sbtemp.AppendLine("<td style='width: 36px;'><div class=\"divButton\">" + loDataRow["shelper_kanbanreport"].ToString() + "</div></td>");
                
                //Link
                sbtemp.AppendLine("<td style='width: 36px;'><div class=\"divButton\">" + loDataRow["shelper_linkreport"].ToString().Replace("icon_report_traces_16px.png\"", "report_blue_success.svg\" style=\"width: 22px; height: 22px;\" ") + "</div></td>");

                //Close row
                sbtemp.AppendLine("</tr>");

            }

            // Each row is closed inside the loop, so only the table and the scrolling div remain
            // to close here.
            sbtemp.AppendLine("</table>");
            sbtemp.AppendLine("</div>");


            return sbtemp.ToString();
        }


        /// <summary>
        /// Produces the overview list from the same columns and in the same cell order as
        /// reportOrdersGetHTMLRequiredList, so either method accepts the same table.
        /// </summary>
        public static string reportOrdersGetHTMLOverviewList(DataTable loDataTable, string lsLanguage, string lsMapPath)
        {
            DataTable ldaTable = new DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet dataSet_xmlfile = new DataSet();
                    dataSet_xmlfile.ReadXml(lsMapPath + "\\content\\menu.xml");
                    dataSet_xmlfile.Tables[1].Copy();
                }
                catch
                {

                }
            }



            StringBuilder sbtemp = new StringBuilder();
            sbtemp.AppendLine("<div style=\"height: 600px; height: 600px; width: 100%; overflow-y: scroll;\">");
            sbtemp.AppendLine("<table style=\"width: 100%;\" class='gridsearchtable'>");

            // Each row yields seven cells: status image, product reference, owner, client,
            // comment, kanban report button and link button. The product cell joins manufacturer
            // and product with a space and appends the search tag with no separator.
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                sbtemp.AppendLine("<tr>");

                //Image
                sbtemp.AppendLine("<td style='width: 36px;'><img src='" + WebUtility.HtmlEncode(loDataRow["shelper_online"].ToString().Replace("~/", "/fragments2/")) + "' /></td>");

                //Reference Product
                sbtemp.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["shelper_manufacturer"].ToString()) + " " + WebUtility.HtmlEncode(loDataRow["shelper_product"].ToString()) + loDataRow["shelper_searchtag"].ToString() + "</td>");


                //Owner
                sbtemp.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["shelper_owner"].ToString()) + "</td>");


                //Client
                sbtemp.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["shelper_custom"].ToString()) + "</td>");


                //Kanban Report
                sbtemp.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["shelper_comment"].ToString()) + "</td>");
                sbtemp.AppendLine("<td style='width: 36px;'><div class=\"divButton\">" + loDataRow["shelper_kanbanreport"].ToString() + "</div></td>");

                //Link
                sbtemp.AppendLine("<td style='width: 36px;'><div class=\"divButton\">" + loDataRow["shelper_linkreport"].ToString().Replace("icon_report_traces_16px.png\"", "report_blue_success.svg\" style=\"width: 22px; height: 22px;\" ") + "</div></td>");

                //Close row
                sbtemp.AppendLine("</tr>");

            }

            sbtemp.AppendLine("</table>");
            sbtemp.AppendLine("</div>");


            // The returned string holds only the div and its table, with no page or head markup
            // around it.
            return sbtemp.ToString();
        }
    }
}
