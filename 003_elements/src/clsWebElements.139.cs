/*
 * Builds an HTML price comparison from the rows of loDataTable and returns it as a string. It
 * first loads a translation table from content\menu.xml under lsMapPath, then reads the slot XML
 * file. The "meta" table in that file supplies name/value pairs that override the default unit
 * prices, the growth percentage and the yearly savings figure. When lbIncludePrices is true, one
 * outer table holds four column tables (ids inhouse, small, standard, premium). Each column sums
 * the modifyupdate values per modifyaction category and multiplies each sum by a unit price; total
 * and surcharge cells are written as fixed 0.00. Every step that can fail is wrapped in an empty
 * catch, so bad or missing input degrades to defaults or zero rather than throwing, and progress
 * is logged through writeToLogFile.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

using System.Text;
using elements;
using WelraNex;


namespace elements
{
    public partial class clsWebElements
    {


        /// <summary>
        /// Expects loDataTable rows to carry modifyaction, modifyupdate, shelper_remotesoftwarename
        /// and softwarename. Missing columns are tolerated almost everywhere by the surrounding try
        /// blocks. lsLanguage selects the translation for every label passed to
        /// clsString.TranslateItem. The result is the comparison markup followed by a spacer
        /// paragraph, or only the spacer paragraph when lbIncludePrices is false.
        /// </summary>
        public static string envScanCompactGetHTML(DataTable loDataTable,
           string lsClientId,
           string lsGuidelineId,
           Boolean lbIncludePrices,
           string lsSlotFile,
           string lsConnectionString,
           DataTable loCatalogTable,
           string lsLanguage,
           string lsMapPath)
        {

            
            // Starts empty so that every TranslateItem call below gets a valid table even when
            // menu.xml is absent or cannot be read. The same instance is passed by ref to each of
            // those calls.
            DataTable loTranslationTable = new DataTable();
            
            // The existence check avoids the exception ReadXml would raise for a missing file. The
            // path is built by plain concatenation with a backslash, so lsMapPath is used exactly
            // as given.
            if (System.IO.File.Exists(lsMapPath +@"\content\menu.xml"))
            {
                
                try
                {
                    DataSet lds = new DataSet();
                    lds.ReadXml(lsMapPath + @"\content\menu.xml");
                    // Takes the second table that ReadXml infers from menu.xml. If the file yields
                    // fewer than two tables, the index throws and the empty catch keeps the empty
                    // table from above. Copy gives a table that no longer belongs to the temporary
                    // DataSet.
                    loTranslationTable = lds.Tables[1].Copy();
                    
                }
                catch { }
            }

            StringBuilder lsbHTML = new StringBuilder();
            // Progress marker in the log; it has no effect on the output.
            writeToLogFile("still here3", ClueLogLevel._2_INFO);



            // All three tables start empty rather than null. If the slot file or one of its tables
            // is missing, later loops over them simply run zero times.
            DataTable lodtPackages = new DataTable();
            DataTable lodtModifications = new DataTable();
            DataTable lodtMetaTable = new DataTable();

            // Records which slot file path was passed in, whether or not it exists.
            writeToLogFile("defaultfile is " + lsSlotFile, ClueLogLevel._2_INFO);

            try
            {
                // Only an existing file is read. Malformed XML makes ReadXml throw, and the outer
                // catch then leaves all three tables empty.
                if (File.Exists(lsSlotFile))
                {
                    writeToLogFile("must load " + lsSlotFile, ClueLogLevel._2_INFO);
                    DataSet lds = new DataSet();

                    lds.ReadXml(lsSlotFile);
                    // Each named table is copied inside its own try. The DataSet indexer returns
                    // null for a name it does not hold, and Copy on that null throws. Only that
                    // one table stays empty while the others still load.
                    try
                    {
                        lodtMetaTable = lds.Tables["meta"].Copy();

                    }
                    catch { };
                    try
                    {
                        // The packages table is loaded in the same way; an absent "packages"
                        // element leaves it as the empty table created above.
                        lodtPackages = lds.Tables["packages"].Copy();
                    }
                    catch { }
                    try
                    {
                        // The "updates" table from the slot file is held in lodtModifications; the
                        // same empty fallback applies.
                        lodtModifications = lds.Tables["updates"].Copy();
                    }
                    catch { }

                    

                    // Logged only after a successful read, so its absence in the log points to a
                    // missing or unreadable slot file.
                    writeToLogFile("loaded modifytable " + lsSlotFile, ClueLogLevel._2_INFO);
                }
            }
            catch { }


    
            // load price estimation data
            string ssmall = "760";
            // Defaults apply whenever the meta table lacks the matching key. The values are kept
            // as strings because some are printed verbatim into the markup and others are parsed
            // to numbers later.
            string smedium = "860";
            string slarge = "960";
            string sgrowth = "5";
            string ssave = "1200";

            // Each meta row is a name/value pair. A recognised name overwrites its default, and if
            // a name appears twice the later row wins. Unknown names are ignored. The name and
            // value columns are read without a try here, so a meta table that has rows must carry
            // both columns.
            foreach (DataRow ldr in lodtMetaTable.Rows)
            {
                switch (ldr["name"].ToString())
                {
                    case "pkgeasytotal":
                        ssmall = ldr["value"].ToString();
                        break;
                    case "pkgmediumtotal":
                        smedium = ldr["value"].ToString();
                        break;
                    case "pkghightotal":
                        slarge = ldr["value"].ToString();
                        break;
                    case "yearlygrowth":
                        sgrowth = ldr["value"].ToString();
                        break;
                    case "yearlysaves":
                        ssave = ldr["value"].ToString();
                        break;

                }
            }

            // The savings figure is parsed once to an int and falls back to 1200 when parsing
            // fails. Both "1200.5" and an empty value fail Convert.ToInt32, so either keeps 1200.
            // The int type matters later because the per-column savings use integer division.
            int nPackageSaves = 1200;
            try
            {
                nPackageSaves = Convert.ToInt32(ssave);
            }
            catch { }

            // Marks in the log that the meta values have been applied.
            writeToLogFile("most used done", ClueLogLevel._2_INFO);

            lsbHTML = new StringBuilder();
            // With prices switched off, this whole block is skipped and the method returns only
            // the spacer paragraph appended at the end.
            if (lbIncludePrices == true)
            {

                // The outer table holds one row of four 25% cells, each containing a column table.
                // The row classes (rowsubscription, rowrobot, rowindividual, rowexternal,
                // rowtotal, rowaddit, rowremov, rowtotalfinal) and the cell classes (comptitle,
                // compamount, compitemprice, compprice) repeat in every column, so a cell can be
                // found by its column id plus these classes.
                lsbHTML.AppendLine("<div>");
                lsbHTML.AppendLine("<table style='width: 100%'>");

                lsbHTML.AppendLine("<tr>");
                lsbHTML.AppendLine("<td style='width: 25%;'>");
                lsbHTML.AppendLine("<table style='width: 95%; background-color: #eee;' class='subscriptiontype gridsearchtable' id='inhouse'>");
                lsbHTML.AppendLine("<tr><td colspan='5'><h2>Interne Paketierung</h2></td></tr>");

                // The in-house column has no subscription fee, so its compprice cell is written as
                // a literal 0.00 next to the translated label.
                lsbHTML.AppendLine("<tr class='rowsubscription'><td></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("Subscription", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'></td><td class='compamount' style='text-align: right; padding-right: 6px;'></td><td class='compprice' style='text-align: right;'>0.00</td></tr>");
                lsbHTML.AppendLine("<tr><td></td><td>&nbsp;</td><td>&nbsp;</td><td>&nbsp;</td><td style='text-align: right;'>&nbsp;</td></tr>");
                // The update row in this column carries a fixed amount of 0 and a fixed unit price
                // of 280; nothing from the input tables affects it.
                lsbHTML.AppendLine("<tr class='rowupdate'><td style='width: 26px;'><img src='/fragments2/content/images/person_woman.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>Updates</td><td class='compamount' style='text-align: right; padding-right: 6px;'>0</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>280</td><td  class='compprice' style='text-align: right;'>0.00</td></tr>");

                // Sums modifyupdate over rows whose modifyaction is 'robot'. Select throws if
                // loDataTable has no modifyaction column, and the outer catch then leaves the sum
                // at 0. The inner catch skips rows whose modifyupdate is DBNull or not numeric.
                // Example: robot rows with 2, 3 and null sum to 5.
                double ldTotalModAmount = 0;
                try
                {
                    foreach (DataRow ldr in loDataTable.Select("modifyaction='robot'"))
                    {
                        try
                        {
                            ldTotalModAmount += Convert.ToDouble(ldr["modifyupdate"]);
                        }
                        catch { }
                    }
                }
                catch { }
                double ldPrice = 0;
                // The unit price is parsed from the meta or default string; unparseable text
                // leaves 0, which zeroes this row's product.
                try { ldPrice = Convert.ToDouble(ssmall); } catch { };

                // Amount, unit price and product go into the row. With a sum of 5 and the default
                // 760, the product cell gets 3800 formatted by "0.00". That format uses the
                // current culture's decimal separator.
                lsbHTML.AppendLine("<tr class='rowrobot'><td style='width: 26px;'><img src='/fragments2/content/images/person_woman.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("easy", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'>" + ldTotalModAmount.ToString() + "</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + ldPrice.ToString() + "</td><td class='compprice'  style='text-align: right;'>" + (ldTotalModAmount * ldPrice).ToString("0.00") + "</td></tr>");



                // The same category sum is repeated for 'individual' rows, starting again from
                // zero.
                ldTotalModAmount = 0;
                try
                {
                    foreach (DataRow ldr in loDataTable.Select("modifyaction='individual'"))
                    {
                        try
                        {
                            ldTotalModAmount += Convert.ToDouble(ldr["modifyupdate"]);
                        }
                        catch { }
                    }
                }
                catch { }
                ldPrice = 0;
                // The medium price string is parsed for the multiplication only.
                try { ldPrice = Convert.ToDouble(smedium); } catch { };

                // The unit price cell prints the raw smedium string, not the parsed ldPrice. If
                // smedium cannot be parsed, the cell still shows the text while the product shows
                // 0.00.
                lsbHTML.AppendLine("<tr class='rowindividual'><td style='width: 26px;'><img src='/fragments2/content/images/person_woman.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("medium", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'>" + ldTotalModAmount.ToString() + "</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + smedium + "</td><td class='compprice'  style='text-align: right;'>" + (ldTotalModAmount * ldPrice).ToString("0.00") + "</td></tr>");


                // The same category sum is repeated for 'external' rows.
                ldTotalModAmount = 0;
                try
                {
                    foreach (DataRow ldr in loDataTable.Select("modifyaction='external'"))
                    {
                        try
                        {
                            ldTotalModAmount += Convert.ToDouble(ldr["modifyupdate"]);
                        }
                        catch { }
                    }
                }
                catch { }
                ldPrice = 0;
                // In this column the external unit price comes from slarge; the subscription
                // columns below use fixed external prices instead.
                try { ldPrice = Convert.ToDouble(slarge); } catch { };

                // As with the medium row, the slarge string is printed verbatim in the unit price
                // cell and the parsed value is used only for the product.
                lsbHTML.AppendLine("<tr class='rowexternal'><td style='width: 26px;'><img src='/fragments2/content/images/person_woman.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("high", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'>" + ldTotalModAmount.ToString() + "</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + slarge + "</td><td class='compprice'  style='text-align: right;'>" + (ldTotalModAmount * ldPrice).ToString("0.00") + "</td></tr>");


                // Separator rows are full-width bordered divs spanning all five cells.
                lsbHTML.AppendLine("<tr><td colspan='5'><div style='height: 4px; border-bottom: 1px solid #000; width: 100%;'></div></td></tr>");
                // The total row is written with amount 1 and price 0.00 as literals; this method
                // computes no column total.
                lsbHTML.AppendLine("<tr class='rowtotal'><td style='width: 26px;'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>Total</td><td class='compamount' style='text-align: right; padding-right: 6px;'>1</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'></td><td  class='compprice' style='text-align: right;'>0.00</td></tr>");
                lsbHTML.AppendLine("<tr><td colspan='5'><div style='height: 4px; border-bottom: 1px solid #000; width: 100%;'></div></td></tr>");

                // The surcharge row shows the growth value from meta with a percent sign appended,
                // and its price is a literal 0.00. The savings row below is also 0.00 for this
                // column.
                lsbHTML.AppendLine("<tr class='rowaddit'><td style='width: 26px;'><img src='/fragments2/content/images/money.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;' colspan='2'>Erwartete Mehrkosten</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + sgrowth + "%</td><td  class='compprice' style='text-align: right;'>0.00</td></tr>");
                lsbHTML.AppendLine("<tr class='rowremov'><td style='width: 26px;'><img src='/fragments2/content/images/money.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;' colspan='3'>Erwartete Einsparungen</td><td  class='compprice' style='text-align: right;'>0.00</td></tr>");
                lsbHTML.AppendLine("<tr><td colspan='5'><div style='height: 4px; border-bottom: 1px solid #000; width: 100%;'></div></td></tr>");
                // The final EUR total is likewise a fixed 0.00 placeholder in the rowtotalfinal
                // row.
                lsbHTML.AppendLine("<tr class='rowtotalfinal'><td style='width: 26px;'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;' colspan='2'>Total EUR</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'></td><td  class='compprice' style='text-align: right;'>0.00</td></tr>");
                lsbHTML.AppendLine("</table>");
                lsbHTML.AppendLine("</td>");

                // Second column, id small. It differs from the in-house column by a subscription
                // fee, cloud package rows and a savings share.
                lsbHTML.AppendLine("<td style='width: 25%;'>");
                lsbHTML.AppendLine("<table style='width: 95%; background-color: #eee;' class='subscriptiontype gridsearchtable' id='small'>");
                lsbHTML.AppendLine("<tr><td colspan='5'><h2>Evbetix Small</h2></td></tr>");
                // The subscription fee is a literal string with an apostrophe thousands separator,
                // so it is not affected by culture or by any input.
                lsbHTML.AppendLine("<tr class='rowsubscription'><td></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("Subscription", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'></td><td class='compitemprice' style='text-align: right; padding-right: 6px;'></td><td class='compprice'  style='text-align: right;'>1'500.00</td></tr>");

                // iw numbers rows in the log across all three full-table passes and is never
                // reset. With 10 rows, this pass logs 1 to 10, the standard pass 11 to 20 and the
                // premium pass 21 to 30.
                int iw = 0;
                string s = "table ";
                int num = loDataTable.Rows.Count;
                // Logs the input row count as "table N" before counting.
                writeToLogFile(s + num.ToString(), ClueLogLevel._2_INFO);
                double ldTotalAmount = 0;
                try
                {
                    // Counts cloud packages over every row, not by category. A row qualifies if
                    // its modifyaction is exactly 36 characters long or it has a non-empty
                    // shelper_remotesoftwarename. A qualifying row adds its modifyupdate to the
                    // count.
                    foreach (DataRow ldr in loDataTable.Rows)
                    {
                        iw++;

                        string lsModifyAction = "";
                        try
                        {
                            lsModifyAction = ldr["modifyaction"].ToString();
                        }
                        catch { }


                        // ldi defaults to 1. A missing column, a DBNull (whose ToString is empty)
                        // or non-numeric text all keep 1, unlike the category sums where such rows
                        // add nothing. Example: qualifying rows with 3, null and 2 give 6.
                        double ldi = 1;
                        try { ldi = Convert.ToDouble(ldr["modifyupdate"].ToString()); } catch { };

                        string lsSlotSoftwareId = "";
                        // A missing shelper_remotesoftwarename column leaves the empty string, so
                        // only the length test can qualify the row.
                        try { lsSlotSoftwareId = ldr["shelper_remotesoftwarename"].ToString(); } catch { };

                        try
                        {
                            // A plain 'robot', 'individual' or 'external' row with no remote
                            // software name fails both tests. It is skipped here even though it
                            // counts in its category sum.
                            if (lsModifyAction.Length == 36 || lsSlotSoftwareId != "")
                            {
                                // The log line reads softwarename before the add on the next line.
                                // If that column is absent, the read throws, the catch below logs
                                // the error, and the row adds nothing to the count.
                                writeToLogFile(iw.ToString() + ":" + ldTotalAmount.ToString() + "+" + ldi.ToString() + "=" + (ldTotalAmount + ldi).ToString() + "  (" + ldr["softwarename"].ToString() + ")", ClueLogLevel._2_INFO);
                                ldTotalAmount += ldi;
                            }
                            else
                            {
                                // The skip branch reads shelper_remotesoftwarename directly. If
                                // that column is absent, the read throws and is logged as an error
                                // instead.
                                writeToLogFile(iw.ToString() + ":skipping (" + ldr["softwarename"].ToString() + ") " + ldr["shelper_remotesoftwarename"].ToString(), ClueLogLevel._2_INFO);
                            }
                        }
                        catch (Exception exd)
                        {
                            writeToLogFile(iw.ToString() + ": error " + exd.Message, ClueLogLevel._2_INFO);

                        }



                    }
                }
                catch { }
                ldPrice = 0;
                // The unit price resolves to 0, so the flat cloud row always shows a product of 0,
                // whatever the count.
                try { ldPrice = Convert.ToDouble(0); } catch { };
                // The count is printed as is; the product is formatted by
                // clsString.FormatThousands rather than "0.00".
                lsbHTML.AppendLine("<tr class='rowshop'><td style='width: 26px;'><img src='/fragments2/content/images/library.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("PackageCloudFlat", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'>" + ldTotalAmount.ToString() + "</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + ldPrice.ToString() + "</td><td class='compprice'  style='text-align: right;'>" + clsString.FormatThousands(ldTotalAmount * ldPrice) + "</td></tr>");
                // The optional cloud row is fixed: amount 0, unit price 280, price 0.00.
                lsbHTML.AppendLine("<tr class='rowshopextra'><td style='width: 26px;'><img src='/fragments2/content/images/library.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("PackageCloudOptional", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'>0</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>280</td><td  class='compprice' style='text-align: right;'>0.00</td></tr>");

                // The robot sum is recomputed from scratch for this column with the same filter,
                // so it equals the in-house robot amount.
                ldTotalAmount = 0;
                try
                {
                    foreach (DataRow ldr in loDataTable.Select("modifyaction='robot'"))
                    {
                        try
                        {
                            ldTotalAmount += Convert.ToDouble(ldr["modifyupdate"]);
                        }
                        catch { }
                    }
                }
                catch { }
                ldPrice = 0;
                try { ldPrice = Convert.ToDouble(ssmall); } catch { };
                // Same robot figures as in the in-house column, but with the robot icon, the
                // PackageRobot label and FormatThousands for the product.
                lsbHTML.AppendLine("<tr class='rowrobot'><td style='width: 26px;'><img src='/fragments2/content/images/robot.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("PackageRobot", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'>" + ldTotalAmount.ToString() + "</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + ldPrice.ToString() + "</td><td class='compprice'  style='text-align: right;'>" + clsString.FormatThousands(ldTotalAmount * ldPrice) + "</td></tr>");

                ldTotalAmount = 0;
                // The individual sum is recomputed with the same filter and the same DBNull
                // skipping as before.
                try
                {
                    foreach (DataRow ldr in loDataTable.Select("modifyaction='individual'"))
                    {
                        try
                        {
                            ldTotalAmount += Convert.ToDouble(ldr["modifyupdate"]);
                        }
                        catch { }
                    }
                }
                catch { }
                ldPrice = 0;
                try { ldPrice = Convert.ToDouble(smedium); } catch { };
                // As in the in-house column, the raw smedium text fills the unit price cell while
                // the parsed value drives the product.
                lsbHTML.AppendLine("<tr class='rowindividual'><td style='width: 26px;'><img src='/fragments2/content/images/person_woman.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("InternalPackaging", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'>" + ldTotalAmount.ToString() + "</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + smedium + "</td><td class='compprice'  style='text-align: right;'>" + clsString.FormatThousands(ldTotalAmount * ldPrice) + "</td></tr>");

                ldTotalAmount = 0;
                try
                {
                    foreach (DataRow ldr in loDataTable.Select("modifyaction='external'"))
                    {
                        try
                        {
                            ldTotalAmount += Convert.ToDouble(ldr["modifyupdate"]);
                        }
                        catch { }
                    }
                }
                catch { }
                // The external unit price is fixed at 600 here; slarge is not consulted in this
                // column.
                ldPrice = 600;
                lsbHTML.AppendLine("<tr class='rowexternal'><td style='width: 26px;'><img src='/fragments2/content/images/basket.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("ExternalPackaging", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'>" + ldTotalAmount.ToString() + "</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + ldPrice.ToString() + "</td><td class='compprice'  style='text-align: right;'>" + clsString.FormatThousands(ldTotalAmount * ldPrice) + "</td></tr>");

                lsbHTML.AppendLine("<tr><td colspan='5'><div style='height: 4px; border-bottom: 1px solid #000; width: 100%;'></div></td></tr>");
                // The total, surcharge and final rows keep 0.00 placeholders, as in the in-house
                // column.
                lsbHTML.AppendLine("<tr class='rowtotal'><td style='width: 26px;'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>Total</td><td class='compamount' style='text-align: right; padding-right: 6px;'>1</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'></td><td class='compprice'  style='text-align: right;'>0.00</td></tr>");
                lsbHTML.AppendLine("<tr><td colspan='5'><div style='height: 4px; border-bottom: 1px solid #000; width: 100%;'></div></td></tr>");

                lsbHTML.AppendLine("<tr class='rowaddit'><td style='width: 26px;'><img src='/fragments2/content/images/money.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' colspan='2' style='letter-spacing: -0.5px;'>Erwartete Mehrkosten</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + sgrowth + "%</td><td  class='compprice' style='text-align: right;'>0.00</td></tr>");
                // This column's savings are one third of nPackageSaves using integer division,
                // with a minus sign prefixed as text. 1200 gives -400.00, while 1000 gives 333 and
                // so -333.00.
                lsbHTML.AppendLine("<tr class='rowremov'><td style='width: 26px;'><img src='/fragments2/content/images/money.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' colspan='3' style='letter-spacing: -0.5px;'>Erwartete Einsparungen</td><td  class='compprice' style='text-align: right;'>-" + (nPackageSaves / 3).ToString("0.00") + "</td></tr>");
                lsbHTML.AppendLine("<tr><td colspan='5'><div style='height: 4px; border-bottom: 1px solid #000; width: 100%;'></div></td></tr>");

                lsbHTML.AppendLine("<tr class='rowtotalfinal'><td style='width: 26px;'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' /></td><td class='comptitle'  style='letter-spacing: -0.5px;' colspan='2'>Total EUR</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'></td><td  class='compprice' style='text-align: right;'>0.00</td></tr>");
                lsbHTML.AppendLine("</table>");
                lsbHTML.AppendLine("</td>");


                // Third column, id standard, built with the same sequence of rows as the small
                // column.
                lsbHTML.AppendLine("<td style='width: 25%;'>");
                lsbHTML.AppendLine("<table style='width: 95%; background-color: #eee;'  class='subscriptiontype gridsearchtable' id='standard'>");
                lsbHTML.AppendLine("<tr><td colspan='5'><h2>Evbetix Standard</h2></td></tr>");
                // Fixed fee 3'150.00. Unlike the small column, the first cell here holds the
                // transparent spacer image rather than being empty.
                lsbHTML.AppendLine("<tr class='rowsubscription'><td style='width: 26px;'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("Subscription", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'></td><td class='compitemprice' style='text-align: right; padding-right: 6px;'></td><td  class='compprice' style='text-align: right;'>3'150.00</td></tr>");

                // The second full-table count repeats the small column's rules, so it yields the
                // same count. iw keeps increasing from where the first pass stopped.
                ldTotalAmount = 0;
                try
                {
                    foreach (DataRow ldr in loDataTable.Rows)
                    {
                        // iw continues from the first pass, so log entries from this loop are
                        // numbered after those of the small column.
                        iw++;

                        string lsModifyAction = "";
                        try
                        {
                            lsModifyAction = ldr["modifyaction"].ToString();
                        }
                        catch { }


                        double ldi = 1;
                        // Same fallback as the first pass: a DBNull or unparseable modifyupdate
                        // counts as 1.
                        try { ldi = Convert.ToDouble(ldr["modifyupdate"].ToString()); } catch { };

                        string lsSlotSoftwareId = "";
                        try { lsSlotSoftwareId = ldr["shelper_remotesoftwarename"].ToString(); } catch { };

                        try
                        {
                            // Same qualification rule as the first pass; changing one pass without
                            // the others makes the columns disagree on the count.
                            if (lsModifyAction.Length == 36 || lsSlotSoftwareId != "")
                            {
                                writeToLogFile(iw.ToString() + ":" + ldTotalAmount.ToString() + "+" + ldi.ToString() + "=" + (ldTotalAmount + ldi).ToString() + "  (" + ldr["softwarename"].ToString() + ")", ClueLogLevel._2_INFO);
                                ldTotalAmount += ldi;
                            }
                            else
                            {
                                writeToLogFile(iw.ToString() + ":skipping (" + ldr["softwarename"].ToString() + ") " + ldr["shelper_remotesoftwarename"].ToString(), ClueLogLevel._2_INFO);
                            }
                        }
                        catch (Exception exd)
                        {
                            writeToLogFile(iw.ToString() + ": error " + exd.Message, ClueLogLevel._2_INFO);

                        }
                    }
                }
                catch { }
                // The flat cloud price is again 0, so this row's product stays 0.
                ldPrice = 0;
                lsbHTML.AppendLine("<tr class='rowshop'><td style='width: 26px;'><img src='/fragments2/content/images/library.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("PackageCloudFlat", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'>" + ldTotalAmount.ToString() + "</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + ldPrice.ToString() + "</td><td class='compprice'  style='text-align: right;'>" + clsString.FormatThousands(ldTotalAmount * ldPrice) + "</td></tr>");
                // The optional cloud row again has a fixed unit price of 280.
                lsbHTML.AppendLine("<tr class='rowshopextra'><td style='width: 26px;'><img src='/fragments2/content/images/library.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("PackageCloudOptional", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'>0</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>280</td><td  class='compprice' style='text-align: right;'>0.00</td></tr>");

                ldTotalAmount = 0;
                // The robot category sum is recomputed for this column.
                try
                {
                    foreach (DataRow ldr in loDataTable.Select("modifyaction='robot'"))
                    {
                        try
                        {
                            ldTotalAmount += Convert.ToDouble(ldr["modifyupdate"]);
                        }
                        catch { }
                    }
                }
                catch { }
                ldPrice = 0;
                // The robot unit price is again parsed from ssmall.
                try { ldPrice = Convert.ToDouble(ssmall); } catch { };
                lsbHTML.AppendLine("<tr class='rowrobot'><td style='width: 26px;'><img src='/fragments2/content/images/robot.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("PackageRobot", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'>" + ldTotalAmount.ToString() + "</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + ldPrice.ToString() + "</td><td class='compprice'  style='text-align: right;'>" + clsString.FormatThousands(ldTotalAmount * ldPrice) + "</td></tr>");

                ldTotalAmount = 0;
                // The individual category sum is recomputed for this column.
                try
                {
                    foreach (DataRow ldr in loDataTable.Select("modifyaction='individual'"))
                    {
                        try
                        {
                            ldTotalAmount += Convert.ToDouble(ldr["modifyupdate"]);
                        }
                        catch { }
                    }
                }
                catch { }
                ldPrice = 0;
                try { ldPrice = Convert.ToDouble(smedium); } catch { };
                // The unit price cell again prints smedium verbatim.
                lsbHTML.AppendLine("<tr class='rowindividual'><td style='width: 26px;'><img src='/fragments2/content/images/person_woman.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("InternalPackaging", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'>" + ldTotalAmount.ToString() + "</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + smedium + "</td><td class='compprice'  style='text-align: right;'>" + clsString.FormatThousands(ldTotalAmount * ldPrice) + "</td></tr>");

                ldTotalAmount = 0;
                // The external category sum is recomputed for this column.
                try
                {
                    foreach (DataRow ldr in loDataTable.Select("modifyaction='external'"))
                    {
                        try
                        {
                            ldTotalAmount += Convert.ToDouble(ldr["modifyupdate"]);
                        }
                        catch { }
                    }
                }
                catch { }
                // External packaging is fixed at 600, as in the small column.
                ldPrice = 600;
                lsbHTML.AppendLine("<tr class='rowexternal'><td style='width: 26px;'><img src='/fragments2/content/images/basket.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("ExternalPackaging", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'>" + ldTotalAmount.ToString() + "</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + ldPrice.ToString() + "</td><td class='compprice'  style='text-align: right;'>" + clsString.FormatThousands(ldTotalAmount * ldPrice) + "</td></tr>");
                lsbHTML.AppendLine("<tr><td colspan='5'><div style='height: 4px; border-bottom: 1px solid #000; width: 100%;'></div></td></tr>");
                // The total row again carries the literal amount 1 and a 0.00 price.
                lsbHTML.AppendLine("<tr class='rowtotal'><td style='width: 26px;'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>Total</td><td class='compamount' style='text-align: right; padding-right: 6px;'>1</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'></td><td  class='compprice' style='text-align: right;'>0.00</td></tr>");
                lsbHTML.AppendLine("<tr><td colspan='5'><div style='height: 4px; border-bottom: 1px solid #000; width: 100%;'></div></td></tr>");
                lsbHTML.AppendLine("<tr class='rowaddit'><td style='width: 26px;'><img src='/fragments2/content/images/money.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;' colspan='2'>Erwartete Mehrkosten</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + sgrowth + "%</td><td  class='compprice' style='text-align: right;'>0.00</td></tr>");
                // Savings are two thirds, computed as (nPackageSaves / 3) * 2 with truncation
                // first. 1200 gives -800.00, but 1000 gives 333 * 2 = 666, not 667.
                lsbHTML.AppendLine("<tr class='rowremov'><td style='width: 26px;'><img src='/fragments2/content/images/money.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;' colspan='3'>Erwartete Einsparungen</td><td  class='compprice' style='text-align: right;'>-" + ((nPackageSaves / 3) * 2).ToString("0.00") + "</td></tr>");
                lsbHTML.AppendLine("<tr><td colspan='5'><div style='height: 4px; border-bottom: 1px solid #000; width: 100%;'></div></td></tr>");
                lsbHTML.AppendLine("<tr class='rowtotalfinal'><td style='width: 26px;'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;' colspan='2'>Total EUR</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'></td><td  class='compprice' style='text-align: right;'>0.00</td></tr>");
                lsbHTML.AppendLine("</table>");
                lsbHTML.AppendLine("</td>");

                // Fourth column, id premium, with the same row sequence and a different fee,
                // optional price and external price.
                lsbHTML.AppendLine("<td style='width: 25%;'>");
                lsbHTML.AppendLine("<table style='width: 95%; background-color: #eee;' class='subscriptiontype gridsearchtable' id='premium'>");
                lsbHTML.AppendLine("<tr><td colspan='5'><h2>Evbetix Premium</h2></td></tr>");
                // Fixed fee 9'600.00, written as a literal.
                lsbHTML.AppendLine("<tr class='rowsubscription'><td style='width: 26px;'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("Subscription", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'></td><td class='compitemprice' style='text-align: right; padding-right: 6px;'></td><td class='compprice' style='text-align: right;'>9'600.00</td></tr>");

                // The third full-table count uses the same rules again, and iw continues from the
                // standard pass.
                ldTotalAmount = 0;
                try
                {
                    foreach (DataRow ldr in loDataTable.Rows)
                    {
                        iw++;

                        string lsModifyAction = "";
                        try
                        {
                            lsModifyAction = ldr["modifyaction"].ToString();
                        }
                        catch { }


                        double ldi = 1;
                        // Same default of 1 for a missing or unparseable modifyupdate as in the
                        // earlier passes.
                        try { ldi = Convert.ToDouble(ldr["modifyupdate"].ToString()); } catch { };

                        string lsSlotSoftwareId = "";
                        try { lsSlotSoftwareId = ldr["shelper_remotesoftwarename"].ToString(); } catch { };

                        try
                        {
                            // Same 36-character or remote-name test as the earlier passes.
                            if (lsModifyAction.Length == 36 || lsSlotSoftwareId != "")
                            {
                                writeToLogFile(iw.ToString() + ":" + ldTotalAmount.ToString() + "+" + ldi.ToString() + "=" + (ldTotalAmount + ldi).ToString() + "  (" + ldr["softwarename"].ToString() + ")", ClueLogLevel._2_INFO);
                                ldTotalAmount += ldi;
                            }
                            else
                            {
                                writeToLogFile(iw.ToString() + ":skipping (" + ldr["softwarename"].ToString() + ") " + ldr["shelper_remotesoftwarename"].ToString(), ClueLogLevel._2_INFO);
                            }
                        }
                        catch (Exception exd)
                        {
                            writeToLogFile(iw.ToString() + ": error " + exd.Message, ClueLogLevel._2_INFO);

                        }
                    }
                }
                catch { }
                // The flat cloud price is 0 in this column too.
                ldPrice = 0;
                lsbHTML.AppendLine("<tr class='rowshop'><td style='width: 26px;'><img src='/fragments2/content/images/library.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("PackageCloudFlat", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'>" + ldTotalAmount.ToString() + "</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + ldPrice.ToString() + "</td><td class='compprice'  style='text-align: right;'>" + clsString.FormatThousands(ldTotalAmount * ldPrice) + "</td></tr>");
                // In this column the optional cloud row's unit price is 0, whereas the small and
                // standard columns print 280.
                lsbHTML.AppendLine("<tr class='rowshopextra'><td style='width: 26px;'><img src='/fragments2/content/images/library.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("PackageCloudOptional", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'>0</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>0</td><td  class='compprice' style='text-align: right;'>0.00</td></tr>");

                ldTotalAmount = 0;
                // The robot category sum is recomputed once more.
                try
                {
                    foreach (DataRow ldr in loDataTable.Select("modifyaction='robot'"))
                    {
                        try
                        {
                            ldTotalAmount += Convert.ToDouble(ldr["modifyupdate"]);
                        }
                        catch { }
                    }
                }
                catch { }
                ldPrice = 0;
                // The robot unit price still comes from ssmall in every column.
                try { ldPrice = Convert.ToDouble(ssmall); } catch { };
                lsbHTML.AppendLine("<tr class='rowrobot'><td style='width: 26px;'><img src='/fragments2/content/images/robot.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("PackageRobot", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'>" + ldTotalAmount.ToString() + "</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + ldPrice.ToString() + "</td><td class='compprice'  style='text-align: right;'>" + clsString.FormatThousands(ldTotalAmount * ldPrice) + "</td></tr>");

                ldTotalAmount = 0;
                // The individual category sum is recomputed once more.
                try
                {
                    foreach (DataRow ldr in loDataTable.Select("modifyaction='individual'"))
                    {
                        try
                        {
                            ldTotalAmount += Convert.ToDouble(ldr["modifyupdate"]);
                        }
                        catch { }
                    }
                }
                catch { }
                ldPrice = 0;
                try { ldPrice = Convert.ToDouble(smedium); } catch { };
                // The unit price cell prints smedium verbatim, consistent with the other columns.
                lsbHTML.AppendLine("<tr class='rowindividual'><td style='width: 26px;'><img src='/fragments2/content/images/person_woman.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("InternalPackaging", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'>" + ldTotalAmount.ToString() + "</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + smedium + "</td><td class='compprice'  style='text-align: right;'>" + clsString.FormatThousands(ldTotalAmount * ldPrice) + "</td></tr>");

                ldTotalAmount = 0;
                // The external category sum is recomputed once more.
                try
                {
                    foreach (DataRow ldr in loDataTable.Select("modifyaction='external'"))
                    {
                        try
                        {
                            ldTotalAmount += Convert.ToDouble(ldr["modifyupdate"]);
                        }
                        catch { }
                    }
                }
                catch { }
                // External packaging is fixed at 500 here, against 600 in the small and standard
                // columns.
                ldPrice = 500;
                lsbHTML.AppendLine("<tr class='rowexternal'><td style='width: 26px;'><img src='/fragments2/content/images/basket.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>" + clsString.TranslateItem("ExternalPackaging", "global", lsLanguage, ref loTranslationTable) + "</td><td class='compamount' style='text-align: right; padding-right: 6px;'>" + ldTotalAmount.ToString() + "</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + ldPrice.ToString() + "</td><td class='compprice'  style='text-align: right;'>" + clsString.FormatThousands(ldTotalAmount * ldPrice) + "</td></tr>");
                lsbHTML.AppendLine("<tr><td colspan='5'><div style='height: 4px; border-bottom: 1px solid #000; width: 100%;'></div></td></tr>");
                // The total row again carries the literal amount 1 and a 0.00 price.
                lsbHTML.AppendLine("<tr class='rowtotal'><td style='width: 26px;'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;'>Total</td><td class='compamount' style='text-align: right; padding-right: 6px;'>1</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'></td><td  class='compprice' style='text-align: right;'>0.00</td></tr>");
                lsbHTML.AppendLine("<tr><td colspan='5'><div style='height: 4px; border-bottom: 1px solid #000; width: 100%;'></div></td></tr>");
                lsbHTML.AppendLine("<tr class='rowaddit'><td style='width: 26px;'><img src='/fragments2/content/images/money.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;' colspan='2'>Erwartete Mehrkosten</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'>" + sgrowth + "%</td><td  class='compprice' style='text-align: right;'>0.00</td></tr>");
                // This column takes the full savings figure: 1200 gives -1200.00, formatted from
                // the int with "0.00".
                lsbHTML.AppendLine("<tr class='rowremov'><td style='width: 26px;'><img src='/fragments2/content/images/money.svg' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;' colspan='3'>Erwartete Einsparungen</td><td  class='compprice' style='text-align: right;'>-" + nPackageSaves.ToString("0.00") + "</td></tr>");
                lsbHTML.AppendLine("<tr><td colspan='5'><div style='height: 4px; border-bottom: 1px solid #000; width: 100%;'></div></td></tr>");
                // The final EUR total stays a 0.00 placeholder, like in every other column.
                lsbHTML.AppendLine("<tr class='rowtotalfinal'><td style='width: 26px;'><img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' /></td><td class='comptitle' style='letter-spacing: -0.5px;' colspan='2'>Total EUR</td><td class='compitemprice' style='text-align: right; padding-right: 6px;'></td><td  class='compprice' style='text-align: right;'>0.00</td></tr>");
                lsbHTML.AppendLine("</table>");
                lsbHTML.AppendLine("</td>");

                // Closes the single outer row, the outer table and the wrapping div opened at the
                // start of the block.
                lsbHTML.AppendLine("</tr>");
                lsbHTML.AppendLine("</table>");

                lsbHTML.AppendLine("</div>");
            }

            // The spacer paragraph is appended whether or not prices were included, so the result
            // is never empty.
            lsbHTML.AppendLine("<p>&nbsp;</p>");



            // The builder holds either the full comparison plus the spacer, or only the spacer.
            return lsbHTML.ToString();

        }
    }
}
