/*
 * Turns order data into report output, either HTML table markup or DataTables that a second method
 * renders. The reports are a deadline list, a compact breakdown of SLA durations, an order query
 * for billing and a per-order complexity score. requestGetDataDeadLineCompact builds the
 * title/amount/percent/color table that requestGetHTMLDeadLineCompact turns into rows.
 * requestGetDataComplexity returns custom-field rows with a stored value and a computed value, and
 * requestGetHTMLComplexity renders rows of that shape and adds up the score. Every method is
 * static and shares no state. Each one reads the second table of menu.xml into a local variable
 * and goes on with an empty table if that read fails.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Renders one HTML table row per input row. lbPrinterFriendly drops the scroll wrapper and
        /// the icon, owner, dialog and link columns. lsFilter "sla" drops the last-change and
        /// deadline columns. Header cells are emitted under the same conditions as data cells, so
        /// every combination keeps header and body aligned column by column.
        /// </summary>
        public static string requestGetHTMLDeadLine(System.Data.DataTable loDataTable, string lsFilter, string lsClientId, bool lbPrinterFriendly, string lsLanguage, string lsMapPath)
        {
            StringBuilder loAnswer = new StringBuilder();
            System.Data.DataTable loMenuTable = new System.Data.DataTable();

            // A missing or unreadable menu.xml leaves loMenuTable empty rather than failing the
            // render. Copy() detaches the second table from its DataSet so the DataSet can be
            // discarded.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    System.Data.DataSet loTablesDataSet = new System.Data.DataSet();
                    loTablesDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuTable = loTablesDataSet.Tables[1].Copy();
                }
                catch { }
            }

            // A fixed literal used as header text for the column that lines up with the
            // arbeitstage cell.
            string lsOwner = "Brirenia";

            if(!lbPrinterFriendly) loAnswer.AppendLine("<div style='height: 560px; height: 560px; overflow-y: scroll;'>");
            loAnswer.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            loAnswer.AppendLine("<tr style='background-color: #ffffff; height: 36px;'>");
            // This blank header cell sits above the package-type icon, and the one at 36 sits
            // above the owner-dialog button.
            if (!lbPrinterFriendly) loAnswer.AppendLine("<td style='width: 36px; '>" + "".ToString() + "</td>");
            loAnswer.AppendLine("<td style='vertical-align: top; '>Paketname</td>");
            if (!lbPrinterFriendly) loAnswer.AppendLine("<td style='vertical-align: top; '>" + clsString.TranslateItem("owner", "global", lsLanguage, ref loMenuTable) + "</td>");
            if (!lbPrinterFriendly) loAnswer.AppendLine("<td style='width: 36px; '>" + "".ToString() + "</td>");
            loAnswer.AppendLine("<td style='vertical-align: top; '>" + "Stand".ToString() + "</td>");
            loAnswer.AppendLine("<td style='vertical-align: top; '>StartDatum</td>");

            // Must stay in step with the checks at 97 and 126, which skip the matching data cells
            // for "sla".
            if (lsFilter != "sla")
            {
                loAnswer.AppendLine("<td style='vertical-align: top; '>" + "Letzte Änderung".ToString() + "</td>");
                loAnswer.AppendLine("<td style='vertical-align: top; '>" + "Fälligkeit".ToString() + "</td>");
            }

            loAnswer.AppendLine("<td style='vertical-align: top; '>" + clsString.TranslateItem("orderstatus66", "global", lsLanguage, ref loMenuTable).ToString() + "</td>");
            loAnswer.AppendLine("<td style='vertical-align: top; '>" + lsOwner + "</td>");
            loAnswer.AppendLine("<td style='vertical-align: top; '>" + "Kunde".ToString() + "</td>");
            if (!lbPrinterFriendly) loAnswer.AppendLine("<td style='width: 36px; '>" + "".ToString() + "</td>");

            loAnswer.AppendLine("</tr>");

            // Starts at #eeeeee so the toggle at the top of the loop makes the first data row
            // #ffffff, and rows alternate from there.
            string lsBackgroundColor = "#eeeeee";
            // An empty filter and sort return every row of loDataTable.
            foreach (DataRow dr in loDataTable.Select("", ""))
            {
                if (lsBackgroundColor == "#eeeeee") lsBackgroundColor = "#ffffff"; else lsBackgroundColor = "#eeeeee";

                loAnswer.AppendLine("<tr style='background-color: " + lsBackgroundColor + "; height: 36px;'>");

                string lsPacketTypeImage = "/fragments2/content/images/transparent.png";
                // An empty packagetypeid keeps the transparent placeholder, so the icon cell keeps
                // its width. Otherwise "3" gives packagetype3.svg.
                if (dr["packagetypeid"].ToString() != "") lsPacketTypeImage = "/fragments2/content/images/packagetype" + dr["packagetypeid"].ToString() + ".svg";
                if (!lbPrinterFriendly) loAnswer.AppendLine("<td style='width: 36px; '><img src='" + lsPacketTypeImage + "' style='width: 22px; height: 22px;' /></td>");
                // The search tag is appended directly after the package name in the same cell,
                // with no separator. Both are HTML-encoded.
                loAnswer.AppendLine("<td style='vertical-align: top; '>" + WebUtility.HtmlEncode(dr["Paketname"].ToString()) + WebUtility.HtmlEncode(dr["shelper_searchtag"].ToString()) + "</td>");
                if (!lbPrinterFriendly) loAnswer.AppendLine("<td style='vertical-align: top; '>" + WebUtility.HtmlEncode(dr["sAppOwnerMail"].ToString()) + "</td>");

                // The C# escapes \\\" emit \" into the HTML. This way the JSON object
                // {"clientid":…,"orderid":…,"language":…} survives as one double-quoted JavaScript
                // string argument inside the single-quoted onclick attribute.
                if (!lbPrinterFriendly) loAnswer.AppendLine("<td><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + dr["order_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"orderOwnerDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div></td>");

                loAnswer.AppendLine("<td style='vertical-align: top; '>" + WebUtility.HtmlEncode(dr["Stand"].ToString()) + "</td>");

                // A start date that is missing or can't be converted leaves the cell empty,
                // because the exception is swallowed. Its highlight stays transparent in every
                // case.
                string lsStartdate = "";
                string lbStartdateShow = "transparent";
                try
                {
                    lsStartdate = System.Convert.ToDateTime(dr["Start-Datum"]).ToString("dd.MM.yyyy");
                }
                catch { }

                if (dr["Stand"].ToString() == "Unterbrochen") lbStartdateShow = "transparent";

                loAnswer.AppendLine("<td style='vertical-align: top;'><span style='background-color: " + lbStartdateShow + "'>" + lsStartdate + "</span></td>");

                string lsLetzteAenderung = "";
                string lbLetzteAenderungShow = "transparent";
                try
                {
                    // A last change more than 7 days before now is highlighted #ffcc00. For
                    // example, a change 8 days ago is flagged and one 6 days ago is not. A value
                    // that isn't a date leaves the cell unhighlighted.
                    if (System.Convert.ToDateTime(dr["Letzte Änderung"]).AddDays(7) < DateTime.Now) lbLetzteAenderungShow = "#ffcc00";
                }
                catch { }

                // An "Unterbrochen" status removes the highlight whatever the date, and the same
                // rule is applied to the deadline at 110.
                if (dr["Stand"].ToString() == "Unterbrochen") lbLetzteAenderungShow  = "transparent";
               try
                {
                    // Last change uses a two-digit year (dd.MM.yy), while the other dates use
                    // dd.MM.yyyy.
                    lsLetzteAenderung = System.Convert.ToDateTime(dr["Letzte Änderung"]).ToString("dd.MM.yy");
                }
                catch { }

                if (lsFilter != "sla")
                {
                    loAnswer.AppendLine("<td style='vertical-align: top; '><span style='background-color: " + lbLetzteAenderungShow + "'>" + lsLetzteAenderung + "</span></td>");
                }

                string lsFallfaelligkeit = ""; string lbDeadLineShow = "transparent";

                try
                {
                    // Any deadline already past now is highlighted, and an unparseable value
                    // leaves it transparent.
                    if (System.Convert.ToDateTime(dr["Fälligkeit"]) < DateTime.Now) lbDeadLineShow = "#ffcc00";
                }
                catch { }

                if (dr["Stand"].ToString() == "Unterbrochen") lbDeadLineShow = "transparent";

                try
                {
                    lsFallfaelligkeit = System.Convert.ToDateTime(dr["Fälligkeit"]).ToString("dd.MM.yyyy");
                }
                catch { }


                // The Erledigt date is emitted for every filter. It fills the cell under the
                // orderstatus66 header.
                string lsFallfaelligkeitErledigt = "";
                try
                {
                    lsFallfaelligkeitErledigt = System.Convert.ToDateTime(dr["Erledigt"]).ToString("dd.MM.yyyy");
                }
                catch { }

                if (lsFilter != "sla")
                {
                    loAnswer.AppendLine("<td style='vertical-align: top; '><span style='background-color: " + lbDeadLineShow + "'>" + lsFallfaelligkeit + "</span></td>");
                }

                loAnswer.AppendLine("<td style='vertical-align: top; '><span style='background-color: transparent'>" + lsFallfaelligkeitErledigt + "</span></td>");

                // Unlike the dates, these conversions aren't wrapped. An empty or non-numeric
                // arbeitstage value throws and aborts the whole render. The format gives one
                // decimal, so "3" becomes 3.0 (the decimal separator follows the current culture).
                loAnswer.AppendLine("<td style='vertical-align: top; text-align: right;'><span style='background-color: transparent'>" + string.Format("{0:0.0}", Convert.ToDouble(dr["arbeitstage"].ToString())) + "</span></td>");

                loAnswer.AppendLine("<td style='vertical-align: top; text-align: right;'><span style='background-color: transparent'>" + string.Format("{0:0.0}", Convert.ToDouble(dr["arbeitstage kunde"].ToString())) + "</span></td>");


                // Links to the order description page by order_id. It is the last column, under
                // the trailing blank header cell.
                if (!lbPrinterFriendly) loAnswer.AppendLine("<td style='vertical-align: top; width: 36px;'><a href='/fragments2/shop/orderdescription?order_id=" + dr["order_id"].ToString() + "'><div class='divButton'><img src='/fragments2/Content/images/report_blue_success.svg' style='width: 22px; height: 22px;'></div></a></td>");

                loAnswer.AppendLine("</tr>");
            }

            loAnswer.AppendLine("</table>");

            if (!lbPrinterFriendly) loAnswer.AppendLine("</div>");
            return loAnswer.ToString();
        }

        /// <summary>
        /// Sorts finished SLA rows into four duration buckets and returns a four-row table. Each
        /// row holds its bucket count, that count as a percent of all counted rows, and a running
        /// total with its percent. Each bucket gets a chart color from clsString.GetChartColor with
        /// indexes 6 to 9.
        /// </summary>
        public static DataTable requestGetDataDeadLineCompact(DataTable loDataTable)
        {
            DataTable loAnswer = new DataTable();
            loAnswer.Columns.Add("title", typeof(string));
            loAnswer.Columns.Add("amount", typeof(int));
            loAnswer.Columns.Add("amountpercent", typeof(int));
            loAnswer.Columns.Add("total", typeof(int));
            loAnswer.Columns.Add("totalpercent", typeof(int));
            loAnswer.Columns.Add("color", typeof(string));

            // Hours per working day. Both the bucket day counts and the hour figures in the titles
            // are derived from it.
            double lnOneDay = 9;
            int liLessThan5Days = 0;
            int liLessThan7Days = 0;
            int liLessThen14Days = 0;
            int liMoreThenAnotherDays = 0;

            // Only rows whose search tag contains "sla" and whose erledigt is set are counted.
            foreach (DataRow dr in loDataTable.Select("shelper_searchtag like '%sla%' and erledigt is not null"))
            {
                int lnTotalHours = 0;
                try
                {
                    // Despite its name, lnTotalHours holds whole days. Convert.ToInt32 rounds half
                    // to even, so 40 h becomes 4.44, then 4, and 40.5 h becomes 4.5, then 4. A
                    // missing or non-numeric hour value gives 0, which lands in the first bucket.
                    lnTotalHours = Convert.ToInt32((Convert.ToDouble(dr["Anzahl Stunden"].ToString()) / Convert.ToDouble(lnOneDay)));
                }
                catch { }

                // The flag makes the bucket checks exclusive, so each row is counted once, in the
                // first range it fits. 50 h rounds to 6 (second bucket), 100 h rounds to 11
                // (third) and 200 h rounds to 22 (fourth).
                bool lbOutputted = false;

                if (!lbOutputted && lnTotalHours <= 5)
                {
                    liLessThan5Days += 1; lbOutputted = true;
                }

                if (!lbOutputted && lnTotalHours <= 7)
                {
                    liLessThan7Days += 1; lbOutputted = true;
                }

                if (!lbOutputted && lnTotalHours <= 21)
                {
                    liLessThen14Days += 1; lbOutputted = true;
                }

                if (!lbOutputted && lnTotalHours > 21)
                {
                    liMoreThenAnotherDays += 1; lbOutputted = true;
                }
            }

            // The titles show hours as lnOneDay times the day limit, cast to int: 45, 63 and 189.
            // Both of the last two titles use 21 days, so both show 189.
            DataRow loRow = loAnswer.NewRow();
            loRow["title"] = "Less than 5 days (" + ((int)(lnOneDay * 5)).ToString() + " hours)";
            loRow["amount"] = liLessThan5Days;
            loRow["color"] = clsString.GetChartColor(6);
            loAnswer.Rows.Add(loRow);

            loRow = loAnswer.NewRow();
            loRow["title"] = "Less than 7 days (" + ((int)(lnOneDay * 7)).ToString() + " hours)";
            loRow["amount"] = liLessThan7Days;
            loRow["color"] = clsString.GetChartColor(7);
            loAnswer.Rows.Add(loRow);

            loRow = loAnswer.NewRow();
            loRow["title"] = "Less than 21 days (" + ((int)(lnOneDay * 21)).ToString() + " hours)";
            loRow["amount"] = liLessThen14Days;
            loRow["color"] = clsString.GetChartColor(8);
            loAnswer.Rows.Add(loRow);
            
            loRow = loAnswer.NewRow();
            loRow["title"] = "More than 21 days (" + ((int)(lnOneDay * 21)).ToString() + " hours)";
            loRow["amount"] = liMoreThenAnotherDays;
            loRow["color"] = clsString.GetChartColor(9);
            loAnswer.Rows.Add(loRow);

            int i = 0;
            // A double, so the percent divisions below are floating point.
            double lnTotalAmount = liLessThan5Days + liLessThan7Days + liLessThen14Days + liMoreThenAnotherDays;
            int liTotal = 0;
            // total accumulates across rows in order. Counts 2, 1, 1, 0 give totals 2, 3, 4 and
            // percents 50/50, 25/75, 25/100 for the first three rows.
            foreach (DataRow dr in loAnswer.Rows)
            {
                try
                {
                    liTotal += Convert.ToInt32(dr["amount"]);
                }
                catch { }

                dr["total"] = liTotal;

                double lnAmountpercent = 0;
                try
                {
                    // With no counted rows, 0 divided by 0.0 is NaN. Convert.ToInt32 then throws,
                    // the catch swallows it, and amountpercent stays DBNull, so it renders as an
                    // empty cell.
                    lnAmountpercent = Convert.ToDouble(Convert.ToDouble(dr["amount"]) / lnTotalAmount * Convert.ToDouble(100));
                }
                catch { }

                try
                {
                    dr["amountpercent"] = Convert.ToInt32(lnAmountpercent);
                }
                catch { }

                double lnTotalpercent = 0;
                try
                {
                    lnTotalpercent = Convert.ToDouble(Convert.ToDouble(dr["total"]) / lnTotalAmount * Convert.ToDouble(100));
                }
                catch { }

                try
                {
                    dr["totalpercent"] = Convert.ToInt32(lnTotalpercent);
                }
                catch { }

                // The fourth row reports its own amount as total, and its amount percent as total
                // percent, instead of the running sum. With the counts above that is total 0 and
                // 0%. If the conversion fails, the 0 set just before remains.
                if (i == 3)
                {
                    dr["total"] = dr["amount"];
                    dr["totalpercent"] = 0;
                    try
                    {
                        dr["totalpercent"] = Convert.ToInt32(lnAmountpercent);
                    }
                    catch { }
                }

                i += 1;
            }

            return loAnswer;
        }

        /// <summary>
        /// Renders the table from requestGetDataDeadLineCompact. Each row has a color swatch, its
        /// title, and amount and total, each with its percent. The Amount and Total headers span
        /// two columns each to cover the number and percent cells.
        /// </summary>
        public static string requestGetHTMLDeadLineCompact(DataTable loDataTable, string lsClientId, string lsLanguage, string lsMapPath)
        {
            StringBuilder loAnswer = new StringBuilder();
            System.Data.DataTable loMenuTable = new System.Data.DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    System.Data.DataSet loTablesDataSet = new System.Data.DataSet();
                    loTablesDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuTable = loTablesDataSet.Tables[1].Copy();
                }
                catch { }
            }

            loAnswer.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            string lsBackgroundColor = "#eeeeee";
            int i = 0;

            // The header row keeps #eeeeee, and the first data row flips to #ffffff.
            loAnswer.AppendLine("<tr style='background-color: " + lsBackgroundColor + "; height: 36px;'>");
            loAnswer.AppendLine("<td style='width: 36px;'>&nbsp;</td>");
            loAnswer.AppendLine("<td>Description</td>");
            loAnswer.AppendLine("<td colspan='2' style='width: 144px; text-align: center;'>Amount</td>");
            loAnswer.AppendLine("<td colspan='2' style='width: 144px; text-align: center;'>Total</td>");
            loAnswer.AppendLine("</tr>");

            // Reads the color, title, amount, amountpercent, total and totalpercent columns.
            // DBNull values render as empty text followed by "%".
            foreach (DataRow dr in loDataTable.Select("", ""))
            {
                try
                {
                    i += Convert.ToInt32(dr["amount"]);
                }
                catch { }

                if (lsBackgroundColor == "#eeeeee") lsBackgroundColor = "#ffffff"; else lsBackgroundColor = "#eeeeee";

                loAnswer.AppendLine("<tr style='background-color: " + lsBackgroundColor + "; height: 36px;'>");
                // The swatch's background is the row's color value, which matches the chart color
                // assigned for that bucket.
                loAnswer.AppendLine("<td style='width: 36px;'><div style='margin: 5px; width: 22px; height: 22px; background-color: " + dr["color"].ToString() + ";'>&nbsp;</div></td>");
                loAnswer.AppendLine("<td>" + dr["title"].ToString() + "</td>");
                loAnswer.AppendLine("<td style='width: 72px; text-align: right;'>" + dr["amount"].ToString() + "</td>");
                loAnswer.AppendLine("<td style='width: 72px; text-align: right;'>" + dr["amountpercent"].ToString() + "%&nbsp;</td>");
                loAnswer.AppendLine("<td style='width: 72px; text-align: right;'>" + dr["total"].ToString() + "</td>");
                loAnswer.AppendLine("<td style='width: 72px; text-align: right;'>" + dr["totalpercent"].ToString() + "%&nbsp;</td>");
                loAnswer.AppendLine("</tr>");
            }

            loAnswer.AppendLine("</table>");

            return loAnswer.ToString();
        }

        /// <summary>
        /// Returns every order of the client with one fixed orderstatus_id. Each order gets its
        /// earliest and latest obk_Log date as dOrderStartDate and dOrderEndDate.
        /// </summary>
        public static DataTable requestGetDataBill(string lsClientId, DateTime ldFrom, DateTime ldTo, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            System.Data.DataTable loMenuTable = new System.Data.DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    System.Data.DataSet loTablesDataSet = new System.Data.DataSet();
                    loTablesDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuTable = loTablesDataSet.Tables[1].Copy();
                }
                catch { }
            }

            // The 1800 timeout is passed to clsDB, and setting Connected opens the connection used
            // by the commands below.
            clsDB loDb = new clsDB("") { ConnectionString = lsConnectionString, TimeOut = 1800, Connected = true };
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // Each order gets two correlated subqueries, one ascending and one descending on
            // obk_Log.dDate, which give its first and last log timestamps. Single quotes in the
            // client id are doubled, and null becomes an empty id.
            string lsSQL = "select *, (select top(1) obk_Log.dDate from obk_Log where obk_Log.order_id=obk_SyncOrders.order_id order by obk_Log.dDate ASC) [dOrderStartDate], (select top(1) obk_Log.dDate from obk_Log where obk_Log.order_id=obk_SyncOrders.order_id order by obk_Log.dDate DESC) [dOrderEndDate] from obk_SyncOrders where client_id='" + (lsClientId ?? "").Replace("'", "''") + "' AND (orderstatus_id='639a9bbc-5e83-416f-886a-fb4baf174af2') ";
            System.Data.DataTable loArguments = loDb.GetDataTable(lsSQL, true);
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDb.Connected = false;
            return loArguments;
        }

        /// <summary>
        /// Loads the client's custom fields whose ssource is "complexity", ordered by iOrder. It
        /// attaches each field's stored value for this order, then fills a computed value for
        /// fields whose sDefaultValue names a supported calculation.
        /// </summary>
        public static DataTable requestGetDataComplexity(string lsOrderId, string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            System.Data.DataTable loMenuTable = new System.Data.DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    System.Data.DataSet loTablesDataSet = new System.Data.DataSet();
                    loTablesDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuTable = loTablesDataSet.Tables[1].Copy();
                }
                catch { }
            }

            clsDB loDb = new clsDB("");
            loDb.ConnectionString = lsConnectionString;
            loDb.TimeOut = 1800;
            loDb.Connected = true;
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // The top(1) subquery yields at most one sValue per field for the order, and NULL
            // where none is stored. Both ids have their single quotes doubled.
            string lsSQL = "select *, (select top(1) [sValue] from [obk_CustomFieldContent] WHERE [obk_CustomFieldContent].[customfield_id]=cus_CustomField.[customfield_id] AND  [obk_CustomFieldContent].[order_id]='" + (lsOrderId ?? "").Replace("'", "''") + "') [sValue] from cus_CustomField where client_id='" + (lsClientId ?? "").Replace("'", "''") + "' and [ssource]='complexity' order by iOrder ASC ";
            DataTable loArguments = loDb.GetDataTable(lsSQL, true);

            // Column lookup in a DataTable is case-insensitive when no other column differs only
            // by case. That lets the later dr["sCalculatedValue"] write into this
            // "scalculatedvalue" column.
            loArguments.Columns.Add("scalculatedvalue", typeof(string));

            foreach (DataRow dr in loArguments.Rows)
            {
                // Lower-casing makes the match case-insensitive. Any other value leaves the
                // computed cell DBNull.
                string lsSource = dr["sDefaultValue"].ToString().ToLower();
                switch (lsSource)
                {
                    case "filesize":
                        try
                        {
                            long tot = 0;
                            // Sums the byte sizes of the files directly in the order's install
                            // folder (no subfolders). clsString.GetSizeAsString formats the sum. A
                            // missing folder throws, which is swallowed, and the cell stays empty.
                            foreach (string filename in Directory.GetFiles(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\source\\" + lsOrderId + "\\install"))
                            {
                                FileInfo fi = new FileInfo(filename);
                                tot = tot + fi.Length;
                            }
                            dr["sCalculatedValue"] = clsString.GetSizeAsString(tot);
                        }
                        catch { }
                        break;

                    case "manufacturersource":
                        try
                        {
                            string lsExtensions = "";
                            foreach (string filename in Directory.GetFiles(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\source\\" + lsOrderId + "\\install"))
                            {
                                // Builds a list of lower-case extensions in first-seen order.
                                // Files a.MSI, b.msi and c.cab give ",.msi,.cab", and step 403
                                // trims that to ".msi,.cab".
                                if (!lsExtensions.Contains(Path.GetExtension(filename).ToLower())) lsExtensions = lsExtensions + "," + Path.GetExtension(filename).ToLower();
                            }
                            // Removes the leading comma that every appended extension brings with
                            // it. An empty folder leaves "".
                            if (lsExtensions.Length > 0) lsExtensions = lsExtensions.Substring(1);
                            dr["sCalculatedValue"] = lsExtensions;
                        }
                        catch { }
                        break;

                    default:
                        break;
                }
            }

            // Restores the default isolation level before disconnecting, as in requestGetDataBill.
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDb.Connected = false;
            loDb = null;
            return loArguments;
        }

        /// <summary>
        /// Renders one row per complexity field, adds a final Result row, and sums the fields'
        /// values into a score.
        /// </summary>
        public static string requestGetHTMLComplexity(DataTable loDataTable, string lsOrderId, string lsClientId, string lsUserId, string lsShopRoleId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            System.Data.DataTable loMenuTable = new System.Data.DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    System.Data.DataSet loTablesDataSet = new System.Data.DataSet();
                    loTablesDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuTable = loTablesDataSet.Tables[1].Copy();
                }
                catch { }
            }

            StringBuilder loAnswer = new StringBuilder();
            loAnswer.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            int liTotal = 0;

            string lsBackgroundColor = "#eeeeee";
            foreach (DataRow dr in loDataTable.Rows)
            {
                if (lsBackgroundColor == "#eeeeee") lsBackgroundColor = "#ffffff"; else lsBackgroundColor = "#eeeeee";

                loAnswer.AppendLine("<tr style='background-color: " + lsBackgroundColor + "; height: 36px;'>");
                loAnswer.AppendLine("<td style='width: 40%;'>" + WebUtility.HtmlEncode(dr["sName"].ToString()) + "</td>");
                loAnswer.AppendLine("<td style='width: 10%;'>" + WebUtility.HtmlEncode(dr["sCalculatedValue"].ToString()) + "</td>");
                // The stored value is placed in a hidden div, whatever the branch below shows.
                loAnswer.AppendLine("<td style='width: 40%;'><div style='display: none;'>" + WebUtility.HtmlEncode(dr["sValue"].ToString()) + "</div>");

                // For one fixed shop role the value becomes an editable select. Any other role
                // sees the encoded value as text.
                if (lsShopRoleId != "a753c113-4eef-4f7e-bd55-1922f8ab91a9")
                {
                    loAnswer.AppendLine(WebUtility.HtmlEncode(dr["sValue"].ToString()));
                }
                else
                {
                    // The onchange handler sends a JSON string with client, field, order, user and
                    // language ids plus an empty value slot, and passes the chosen option's value
                    // as a separate argument.
                    loAnswer.AppendLine("<select class='chosen' style='width: 100%' id='selcomplexity" + dr["customfield_id"].ToString() + "'  onchange='complexityfieldvaluechange(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"customfieldid\\\":\\\"" + dr["customfield_id"].ToString() + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"userid\\\":\\\"" + lsUserId + "\\\",\\\"value\\\":\\\"\\\", \\\"language\\\":\\\"" + lsLanguage + "\\\"}\",this.value)'>");
                    loAnswer.AppendLine("<option value=''></option>");
                    string lsSelected = "";
                    // sPattern is a |-separated option list. "1:Low|5:High" gives options with
                    // value 1 shown as Low and value 5 shown as High. An item without a colon is
                    // used as both value and label.
                    foreach (string lsItem in dr["sPattern"].ToString().Split(Convert.ToChar("|")))
                    {
                        lsSelected = "";
                        string lsOptionValue = lsItem;
                        string lsName = lsItem;
                        if (lsItem.Split(Convert.ToChar(":")).Length>1)
                        {
                            lsOptionValue = lsItem.Split(Convert.ToChar(":"))[0];
                            lsName = lsItem.Split(Convert.ToChar(":"))[1];
                        }
                        // Marks as selected the option whose value equals the stored sValue. A
                        // DBNull sValue matches only an empty option value.
                        if (dr["sValue"].ToString() == lsOptionValue) lsSelected = " selected ";

                        loAnswer.AppendLine("<option value='" + WebUtility.HtmlEncode(lsOptionValue) + "' " + lsSelected + ">" + WebUtility.HtmlEncode(lsName) + "</option>");

                    }
                    loAnswer.AppendLine("</select>");
                }

                loAnswer.AppendLine("</td>");
                // A NULL or empty sValue counts and displays as 0.
                String lsValue = "0";

                try
                {
                    lsValue = dr["sValue"].ToString();
                }
                catch { }

                if (lsValue == "") lsValue = "0";

                try
                {
                    // Non-integer values are skipped in the sum by the swallowed exception, but
                    // still display as entered.
                    liTotal += Convert.ToInt32(lsValue);
                }
                catch { }


                // The value cell's id embeds customfield_id, so each field row gets a distinct id.
                loAnswer.AppendLine("<td style='width: 80px;'><div style='width: 90%; text-align: right;' class='complexityvalue' id='divcomplexity" + dr["customfield_id"].ToString() + "'>" + WebUtility.HtmlEncode(lsValue) + "</div></td>");
                // The tooltip JSON carries the field description as its text.
                loAnswer.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + dr["sFieldDescription"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"tooltipDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div></td>");
                loAnswer.AppendLine("</tr>");
            }


            string lsBackgroundColorSum = "#ccffcc";
            string lsComplexityText = "Simple";

            // The checks run in order, so the last one met wins. Values 20, 30, empty and 45 sum
            // to 95, which gives Complex on #ffcccc. 60 gives Medium, and anything below 50 stays
            // Simple.
            if (liTotal >= 50) { lsBackgroundColorSum = "#ccffff"; lsComplexityText = "Medium"; }
            if (liTotal >= 90) { lsBackgroundColorSum = "#ffcccc"; lsComplexityText = "Complex"; }

            // The total shows the integer sum, and its cell and text elements carry fixed ids.
            loAnswer.AppendLine("<tr style='height: 36px;'><td>Result</td><td></td><td style='background-color: " + lsBackgroundColorSum + ";' id='tdcomplexitytotal'><div id='divcomplexitytotaltext'>" + lsComplexityText + "</div></td><td><div style='width: 90%; text-align: right;' id='divcomplexitytotal'>" + liTotal.ToString() + "</div></td><td></td></tr>");

            loAnswer.AppendLine("</table>");


            return loAnswer.ToString();
        }
    }
}
