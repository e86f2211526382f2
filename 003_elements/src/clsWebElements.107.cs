/*
 * Turns prepared rows of software updates into German-language HTML report tables. It also lists
 * the files stored under an order's folders as a DataTable and returns the web path of an existing
 * PDF preview. The report reads only the DataTable it is given, and the 'source' column of each
 * row chooses its section. The two file methods build Windows paths below the map path's client
 * data folder and pass them through isInsideFolder before touching the disk. They then turn the
 * same relative parts into URLs under the application path. The attachment lookup also reads an
 * order status value from the database that decides read-only flags, and it sets the session
 * isolation level back before closing.
 */
using System;
using System.Linq;
using System.Text;
using WelraNex;
using System.Data;
using System.IO;
using System.Data.OleDb;
using Microsoft.Win32;
using System.Net.Mail;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web.UI.WebControls;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns HTML built in a StringBuilder from rows whose 'source' column selects a section.
        /// If any 'roottemplate' row exists, only the root template table is produced. Otherwise it
        /// writes the 'newthisweek' table, followed by the 'localpackage' and 'freshpackage' tables
        /// unless lbCriticalOnly is set. Every table uses one cell order: status image, product
        /// image, manufacturer and product, local release, new release, date, worst CVE rating,
        /// worst CVE id. Every column named in the filters and cells must exist in the table,
        /// because DataTable.Select and the row indexer throw on unknown names.
        /// </summary>
        public static string updateHubGetHTML(DataTable loDataTable, DateTime ldFrom, DateTime ldTo, string lsClientId, bool lbCriticalOnly, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // lbCriticalOnly2 decides whether the non-root-template report is written at all. It
            // stays true when lbCriticalOnly is false. In critical-only mode it becomes true only
            // when at least one 'newthisweek' row has a non-empty shelper_localsoftwareid.
            // Example: critical-only mode with no such row leaves it false, and if there are also
            // no root template rows the method returns an empty string.
            bool lbCriticalOnly2 = true;
            if (lbCriticalOnly)
            {
                lbCriticalOnly2 = false;
                // Only whether this filtered array has any element matters here; the loop sets the
                // same value for every row, so the sort expression has no effect on the outcome.
                DataRow[] searchLavRows = loDataTable.Select("source='newthisweek' and shelper_localsoftwareid<>''", "shelper_localsoftwareid desc, date desc");
                foreach (DataRow loDataRow in searchLavRows)
                {
                    lbCriticalOnly2 = true;
                }
            }
            StringBuilder lsbMessage = new StringBuilder();
            // Root template rows take priority: when at least one exists, the other three sections
            // are skipped entirely, whatever lbCriticalOnly says.
            if (loDataTable.Select("source='roottemplate'").Length > 0)
            {
                lsbMessage.AppendLine("<h2>Updates für Ihre Root Templates</h2>");
                lsbMessage.AppendLine("<p>Diese Produkte sind in einer neuen Version verfügbar.</p>");
                // The two leading header cells carry a fixed 22-pixel image in 36-pixel cells, the
                // same sizes as the status and product image cells in each data row below.
                lsbMessage.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
                lsbMessage.AppendLine("<tr>");
                lsbMessage.AppendLine("<td style='width: 36px;'><img width='22' height='22' src='https://productive.vendor.example/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;'></td>");
                lsbMessage.AppendLine("<td style='width: 36px;'><img width='22' height='22' src='https://productive.vendor.example/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' /></td>");
                lsbMessage.AppendLine("<td><strong>Applikation</strong></td>");
                lsbMessage.AppendLine("<td style='text-align: left;'><strong>Ihre Version</strong></td>");
                lsbMessage.AppendLine("<td style='text-align: left;'><strong>Update auf</strong></td>");
                lsbMessage.AppendLine("<td style='text-align: left;'><strong>Datum</strong></td>");
                lsbMessage.AppendLine("<td style='width: 72px; text-align: left;'><strong>Rating</strong></td>");
                lsbMessage.AppendLine("<td style='text-align: left;'><strong>CVE</strong></td>");

                lsbMessage.AppendLine("</tr>");
                // Without the critical filter, every root template row with a local software id is
                // listed; with it, a row also needs a non-empty worst CVE id.
                string lsSearchString = "source='roottemplate' and shelper_localsoftwareid<>''";
                if (lbCriticalOnly)
                {
                    lsSearchString = "source='roottemplate' and shelper_localsoftwareid<>'' and cveworstid<>''";
                }
                // DataTable.Select applies the sort expression to the filtered rows: worst CVE id
                // descending first, then local software id descending, then newest date first.
                DataRow[] searchRows = loDataTable.Select(lsSearchString, "cveworstid desc, shelper_localsoftwareid desc, date desc");
                foreach (DataRow loDataRow in searchRows)
                {
                    lsbMessage.AppendLine("<tr>");
                    // The status image column is used as the img source, so it must hold an image
                    // URL.
                    lsbMessage.AppendLine("<td style='width: 36px;'><img width='22' height='22' src='" + loDataRow["shelper_statusimage"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
                    // Unlike the other three tables, the product image value is written into the
                    // cell as it is instead of as an img source, so the cell shows whatever markup
                    // or text the column holds.
                    lsbMessage.AppendLine("<td style='width: 36px;'>" + loDataRow["shelper_image"].ToString() + "</td>");
                    // Manufacturer and product are joined with one space; an empty manufacturer
                    // leaves a leading space in the cell.
                    lsbMessage.AppendLine("<td>" + loDataRow["manufacturer"].ToString() + " " + loDataRow["product"].ToString() + "</td>");
                    lsbMessage.AppendLine("<td style='text-align: right;'>" + loDataRow["shelper_localreleasename"].ToString() + "</td>");
                    lsbMessage.AppendLine("<td style='text-align: right;'>" + loDataRow["releasename"].ToString() + "</td>");
                    // The date is turned into a string and parsed again by Convert.ToDateTime
                    // using the current culture. It is then printed as two-digit day, two-digit
                    // month and four-digit year separated by dots. A value that does not parse,
                    // including an empty or DBNull date, throws and ends the whole method without
                    // a result.
                    lsbMessage.AppendLine("<td style='text-align: right;'>" + Convert.ToDateTime(loDataRow["date"].ToString()).ToString("dd.MM.yyyy") + "</td>");

                    // The rating is compared as text: only exactly "0.0" becomes an empty cell, so
                    // a value formatted as "0" or "0.00" would still be printed.
                    if (loDataRow["cveworstrating"].ToString() == "0.0")
                    {
                        lsbMessage.AppendLine("<td style='text-align: right;'></td>");
                    }
                    else
                    {
                        lsbMessage.AppendLine("<td style='text-align: right;'>" + loDataRow["cveworstrating"].ToString() + "</td>");
                    }

                    // An empty worst CVE id gives an empty cell. Otherwise the id becomes a link
                    // to shelper_cveurl, opened in a window named _new. Only in this table the
                    // link also carries an inline size and overflow style.
                    if (loDataRow["cveworstid"].ToString() == "")
                    {
                        lsbMessage.AppendLine("<td style='text-align: right;'></td>");
                    }
                    else
                    {
                        lsbMessage.AppendLine("<td style='text-align: right;'><a href='" + loDataRow["shelper_cveurl"].ToString() + "' target='_new' style='width: 100px; max-height: 20px; overflow: hidden;'>" + loDataRow["cveworstid"].ToString() + "</a></td>");
                    }

                    lsbMessage.AppendLine("</tr>");
                }
                // Each table is closed and followed by a paragraph holding a non-breaking space,
                // which separates it from the next section.
                lsbMessage.AppendLine("</table>");
                lsbMessage.AppendLine("<p>&nbsp;</p>");
            }
            else
            {
                // Reached only when no root template row exists; when lbCriticalOnly2 is false
                // nothing is appended here and the method returns an empty string.
                if (lbCriticalOnly2)
                {
                    lsbMessage.AppendLine("<h2>Updates für Ihre Pakete</h2>");
                    // ldFrom and ldTo are printed with DateTime.ToString(), so their format,
                    // including the time part, follows the current culture.
                    lsbMessage.AppendLine("<p>Diese Updates sind diese Woche (" + ldFrom.ToString() + "-" + ldTo.ToString() + ") für Ihre Bibliothek erschienen.</p>");
                    lsbMessage.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
                    lsbMessage.AppendLine("<tr>");
                    lsbMessage.AppendLine("<td style='width: 36px;'><img width='22' height='22' src='https://productive.vendor.example/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;'></td>");
                    lsbMessage.AppendLine("<td style='width: 36px;'><img width='22' height='22' src='https://productive.vendor.example/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' /></td>");
                    lsbMessage.AppendLine("<td><strong>Applikation</strong></td>");
                    lsbMessage.AppendLine("<td style='text-align: left;'><strong>Ihre Version</strong></td>");
                    lsbMessage.AppendLine("<td style='text-align: left;'><strong>Update auf</strong></td>");
                    lsbMessage.AppendLine("<td style='text-align: left;'><strong>Datum</strong></td>");
                    lsbMessage.AppendLine("<td style='width: 72px; text-align: left;'><strong>Rating</strong></td>");
                    lsbMessage.AppendLine("<td style='text-align: left;'><strong>CVE</strong></td>");
                    lsbMessage.AppendLine("</tr>");
                    // This is the same filter and sort used to compute lbCriticalOnly2. In
                    // critical-only mode this table is therefore written only when it has at least
                    // one row. In the full report it may be written with just its header row.
                    DataRow[] searchRows = loDataTable.Select("source='newthisweek' and shelper_localsoftwareid<>''", "shelper_localsoftwareid desc, date desc");
                    foreach (DataRow loDataRow in searchRows)
                    {
                        lsbMessage.AppendLine("<tr>");
                        lsbMessage.AppendLine("<td style='width: 36px;'><img width='22' height='22' src='" + loDataRow["shelper_statusimage"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
                        // Here both image columns are used as img sources, unlike the root
                        // template table.
                        lsbMessage.AppendLine("<td style='width: 36px;'><img width='22' height='22' src='" + loDataRow["shelper_image"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
                        lsbMessage.AppendLine("<td>" + loDataRow["manufacturer"].ToString() + " " + loDataRow["product"].ToString() + "</td>");
                        lsbMessage.AppendLine("<td style='text-align: right;'>" + loDataRow["shelper_localreleasename"].ToString() + "</td>");
                        lsbMessage.AppendLine("<td style='text-align: right;'>" + loDataRow["releasename"].ToString() + "</td>");
                        lsbMessage.AppendLine("<td style='text-align: right;'>" + Convert.ToDateTime(loDataRow["date"].ToString()).ToString("dd.MM.yyyy") + "</td>");
                        if (loDataRow["cveworstrating"].ToString() == "0.0")
                        {
                            lsbMessage.AppendLine("<td style='text-align: right;'></td>");
                        }
                        else
                        {
                            lsbMessage.AppendLine("<td style='text-align: right;'>" + loDataRow["cveworstrating"].ToString() + "</td>");
                        }
                        if (loDataRow["cveworstid"].ToString() == "")
                        {
                            lsbMessage.AppendLine("<td style='text-align: right;'></td>");
                        }
                        else
                        {
                            // This link omits the inline size style that the root template table
                            // adds.
                            lsbMessage.AppendLine("<td style='text-align: right;'><a href='" + loDataRow["shelper_cveurl"].ToString() + "' target='_new'>" + loDataRow["cveworstid"].ToString() + "</a></td>");
                        }
                        lsbMessage.AppendLine("</tr>");
                    }
                    lsbMessage.AppendLine("</table>");
                    lsbMessage.AppendLine("<p>&nbsp;</p>");
                    // The two following sections belong only to the full report; critical-only
                    // output ends after the new-this-week table.
                    if (!lbCriticalOnly)
                    {
                        lsbMessage.AppendLine("<h2>Pakete aus Ihrer Bibliothek, welche immer noch ungepatched sind</h2>");
                        lsbMessage.AppendLine("<p>Diese Updates sind schon früher für Ihre Bibliothek erschienen und immer noch ungepatched.</p>");
                        lsbMessage.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
                        lsbMessage.AppendLine("<tr>");
                        lsbMessage.AppendLine("<td style='width: 36px;'><img width='22' height='22' src='https://productive.vendor.example/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' /></td>");
                        lsbMessage.AppendLine("<td style='width: 36px;'><img width='22' height='22' src='https://productive.vendor.example/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' /></td>");
                        lsbMessage.AppendLine("<td><strong>Applikation</strong></td>");
                        lsbMessage.AppendLine("<td style='text-align: left;'><strong>Ihre Version</strong></td>");
                        lsbMessage.AppendLine("<td style='text-align: left;'><strong>Update auf</strong></td>");
                        lsbMessage.AppendLine("<td style='text-align: left;'><strong>Datum</strong></td>");
                        lsbMessage.AppendLine("<td style='width: 72px; text-align: left;'><strong>Rating</strong></td>");
                        lsbMessage.AppendLine("<td style='text-align: left;'><strong>CVE</strong></td>");
                        lsbMessage.AppendLine("</tr>");
                        // Local packages are ordered by ihelper_order ascending, then newest date
                        // first. Rows without a local software id are dropped inside the loop
                        // rather than in the Select filter.
                        searchRows = loDataTable.Select("source='localpackage'", "ihelper_order asc, date desc");
                        foreach (DataRow loDataRow in searchRows)
                        {

                            // Only rows tied to a local software id are listed, the opposite of
                            // the test in the fresh package section below.
                            if (loDataRow["shelper_localsoftwareid"].ToString() != "")
                            {
                                lsbMessage.AppendLine("<tr>");
                                lsbMessage.AppendLine("<td style='width: 36px;'><img width='22' height='22' src='" + loDataRow["shelper_statusimage"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
                                lsbMessage.AppendLine("<td style='width: 36px;'><img width='22' height='22' src='" + loDataRow["shelper_image"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
                                lsbMessage.AppendLine("<td>" + loDataRow["manufacturer"].ToString() + " " + loDataRow["product"].ToString() + "</td>");
                                lsbMessage.AppendLine("<td style='text-align: right;'>" + loDataRow["shelper_localreleasename"].ToString() + "</td>");
                                lsbMessage.AppendLine("<td style='text-align: right;'>" + loDataRow["releasename"].ToString() + "</td>");
                                lsbMessage.AppendLine("<td style='text-align: right;'>" + Convert.ToDateTime(loDataRow["date"].ToString()).ToString("dd.MM.yyyy") + "</td>");
                                if (loDataRow["cveworstrating"].ToString() == "0.0")
                                {
                                    lsbMessage.AppendLine("<td style='text-align: right;'></td>");
                                }
                                else
                                {
                                    lsbMessage.AppendLine("<td style='text-align: right;'>" + loDataRow["cveworstrating"].ToString() + "</td>");
                                }
                                if (loDataRow["cveworstid"].ToString() == "")
                                {
                                    lsbMessage.AppendLine("<td style='text-align: right;'></td>");
                                }
                                else
                                {
                                    lsbMessage.AppendLine("<td style='text-align: right;'><a href='" + loDataRow["shelper_cveurl"].ToString() + "' target='_new'>" + loDataRow["cveworstid"].ToString() + "</a></td>");
                                }
                                lsbMessage.AppendLine("</tr>");
                            }
                        }
                        lsbMessage.AppendLine("</table>");
                        lsbMessage.AppendLine("<p>&nbsp;</p>");
                    }
                    if (!lbCriticalOnly)
                    {
                        lsbMessage.AppendLine("<h2>Aktualisierte Pakete, welche Sie auch interessieren könnten</h2>");
                        lsbMessage.AppendLine("<p>Hier finden Sie neue Pakete, welche wir in den letzten Tagen veröffentlicht haben.</p>");
                        lsbMessage.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
                        lsbMessage.AppendLine("<tr>");
                        lsbMessage.AppendLine("<td style='width: 36px;'><img width='22' height='22' src='https://productive.vendor.example/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' /></td>");
                        lsbMessage.AppendLine("<td style='width: 36px;'><img width='22' height='22' src='https://productive.vendor.example/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' /></td>");
                        lsbMessage.AppendLine("<td><strong>Applikation</strong></td>");
                        lsbMessage.AppendLine("<td style='text-align: left;'><strong>Ihre Version</strong></td>");
                        lsbMessage.AppendLine("<td style='text-align: left;'><strong>Update auf</strong></td>");
                        lsbMessage.AppendLine("<td style='text-align: left;'><strong>Datum</strong></td>");
                        lsbMessage.AppendLine("<td style='width: 72px; text-align: left;'><strong>Rating</strong></td>");
                        lsbMessage.AppendLine("<td style='text-align: left;'><strong>CVE</strong></td>");
                        lsbMessage.AppendLine("</tr>");
                        // Fresh packages are listed only when they have no local software id, the
                        // reverse of the local package section. liCount counts only the rows
                        // actually printed, not the rows skipped.
                        searchRows = loDataTable.Select("source='freshpackage'", "shelper_localsoftwareid desc, date desc");
                        int liCount = 0;
                        foreach (DataRow loDataRow in searchRows)
                        {

                            if (loDataRow["shelper_localsoftwareid"].ToString() == "")
                            {
                                lsbMessage.AppendLine("<tr>");
                                lsbMessage.AppendLine("<td style='width: 36px;'><img width='22' height='22' src='" + loDataRow["shelper_statusimage"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
                                lsbMessage.AppendLine("<td style='width: 36px;'><img width='22' height='22' src='" + loDataRow["shelper_image"].ToString() + "' style='width: 22px; height: 22px;' /></td>");
                                lsbMessage.AppendLine("<td>" + loDataRow["manufacturer"].ToString() + " " + loDataRow["product"].ToString() + "</td>");
                                lsbMessage.AppendLine("<td style='text-align: right;'>" + loDataRow["shelper_localreleasename"].ToString() + "</td>");
                                lsbMessage.AppendLine("<td style='text-align: right;'>" + loDataRow["releasename"].ToString() + "</td>");
                                lsbMessage.AppendLine("<td style='text-align: right;'>" + Convert.ToDateTime(loDataRow["date"].ToString()).ToString("dd.MM.yyyy") + "</td>");
                                if (loDataRow["cveworstrating"].ToString() == "0.0")
                                {
                                    lsbMessage.AppendLine("<td style='text-align: right;'></td>");
                                }
                                else
                                {
                                    lsbMessage.AppendLine("<td style='text-align: right;'>" + loDataRow["cveworstrating"].ToString() + "</td>");
                                }
                                if (loDataRow["cveworstid"].ToString() == "")
                                {
                                    lsbMessage.AppendLine("<td style='text-align: right;'></td>");
                                }
                                else
                                {
                                    lsbMessage.AppendLine("<td style='text-align: right;'><a href='" + loDataRow["shelper_cveurl"].ToString() + "' target='_new'>" + loDataRow["cveworstid"].ToString() + "</a></td>");
                                }
                                lsbMessage.AppendLine("</tr>");
                                liCount++;
                                // The check runs after the increment, so the loop stops once 21
                                // rows have been written: after the 21st printed row liCount is
                                // 21, which exceeds 20.
                                if (liCount > 20)
                                {
                                    break;
                                }
                            }
                        }
                        lsbMessage.AppendLine("</table>");
                        lsbMessage.AppendLine("<p>&nbsp;</p>");
                    }
                }
            }
            // The result is an empty string when no section was written.
            return lsbMessage.ToString();
        }

        /// <summary>
        /// Returns a table with one row per file found directly in the order's instruction, install
        /// and final folders under the client's source folder, added in that folder order;
        /// subfolders are not searched. The database is used only to read the order's iorder value,
        /// which together with the shop role decides the readonly flag. shelper_image holds HTML,
        /// ssource names the folder, sfilename the file name, url a web path under
        /// lsApplicationPath and file the full local path.
        /// </summary>
        public static DataTable documentationGetDataAttachements(string lsOrderId, string lsClientId, string lsLanguage, string lsConnectionString, string lsGlobalRoleId, string lsShopRoleId, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // The connection reads without waiting on uncommitted changes until the READ COMMITTED
            // statement near the end sets the level back on this connection.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            DataTable loMenuTable = new DataTable();
            // The menu file is read only when it exists, and the second table of its data set is
            // copied. Any read error, including a file with fewer than two tables, is swallowed
            // and leaves the empty table in place.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuTable = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }
            clsString loString = new clsString();
            DataTable loTable = new DataTable();
            // Columns are added without a type, so each holds string values.
            loTable.Columns.Add("shelper_image");
            loTable.Columns.Add("ssource");
            loTable.Columns.Add("sfilename");
            loTable.Columns.Add("url");
            loTable.Columns.Add("file");
            loTable.Columns.Add("readonly");
            // -1 stands for no matching order row; it stays -1 unless the query returns at least
            // one row.
            int liOrder = -1;
            // Single quotes are doubled so the id stays inside the SQL string literal; a null id
            // becomes an empty string.
            string lsSafeOrderId = (lsOrderId ?? "").Replace("'", "''");
            writeToLogFile("getattachements iorder is " + "select * from obk_SyncOrders join obk_CodeOrderStatus on obk_CodeOrderStatus.orderstatus_id=obk_SyncOrders.orderstatus_id where obk_syncorders.order_id='" + lsSafeOrderId + "'", ClueLogLevel._2_INFO);
            // If several rows match, the iorder of the last one read is kept. A DBNull iorder
            // makes Convert.ToInt32 throw.
            foreach (DataRow dr in loDB.GetDataTable("select * from obk_SyncOrders join obk_CodeOrderStatus on obk_CodeOrderStatus.orderstatus_id=obk_SyncOrders.orderstatus_id where obk_syncorders.order_id='" + lsSafeOrderId + "'", true).Rows)
            {
                liOrder = Convert.ToInt32(dr["iorder"]);
            }
            writeToLogFile("getattachements iorder is " + liOrder.ToString(), ClueLogLevel._2_INFO);
            string lsClientsFolder = lsMapPath + "\\FentatiaData\\clients\\";
            string lsSourceFolder = lsClientsFolder + lsClientId + "\\source\\";
            // Both checks must pass before any folder is read. The first keeps lsClientId from
            // resolving outside the clients folder, for example through a .. segment. The second
            // keeps lsOrderId inside that client's source folder. When either check fails, all
            // three folder scans are skipped and the table is returned with no rows.
            bool lbPathValid = isInsideFolder(lsClientsFolder, lsClientsFolder + lsClientId + "\\source") && isInsideFolder(lsSourceFolder, lsSourceFolder + lsOrderId);
            // The directory path is rebuilt from the same parts that were validated, plus a fixed
            // subfolder name, so it stays under the checked order folder.
            if (lbPathValid && System.IO.Directory.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\source\\" + lsOrderId + "\\instruction") == true)
            {
                System.IO.DirectoryInfo loDirectoryInfo = new System.IO.DirectoryInfo(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\source\\" + lsOrderId + "\\instruction");

                // GetFiles lists only files directly inside the folder; their order is whatever
                // the file system returns.
                foreach (System.IO.FileInfo loFileInfo in loDirectoryInfo.GetFiles())
                {
                    DataRow loDataRow = loTable.NewRow();
                    loDataRow["readonly"] = false;
                    // A file is marked read-only when the order's iorder is 8 or higher and the
                    // shop role is one of five fixed role ids. Examples: iorder 9 with a listed
                    // role gives true, while iorder 7 or an unlisted role gives false. With no
                    // order row, iorder is -1 and the flag stays false.
                    if (liOrder >= 8)
                    {
                        if (liOrder != -1)
                        {
                            writeToLogFile("liorder is " + liOrder.ToString() + ", shoproleid is " + lsShopRoleId, ClueLogLevel._2_INFO);
                            if (lsShopRoleId == "4cf8508e-118d-44f1-9c46-a8eb05cc3559" || lsShopRoleId == "3ee1e8b6-4ae4-4c69-8fd8-99edefb701e8" || lsShopRoleId == "9dd62cf0-d7c8-4c31-9182-5db8431710cd" || lsShopRoleId == "9f9c689d-453a-402c-8dc3-319a91825e35" || lsShopRoleId == "ce2d62fa-87bf-4f4f-b8df-2bcf98dfa151")
                            {
                                loDataRow["readonly"] = true;
                            }
                        }
                    }
                    writeToLogFile("readonly is " + loDataRow["readonly"].ToString(), ClueLogLevel._2_INFO);
                    // The icon cell links to the file's web URL and shows the image whose name
                    // GetImageForFileType returns for this file name, taken from Content/images.
                    loDataRow["shelper_image"] = "<a href='" + lsApplicationPath + "/FentatiaData/clients/" + lsClientId + "/source/" + lsOrderId + "/instruction/" + loFileInfo.Name + "'><img src='" + lsApplicationPath + "/Content/images/" + loString.GetImageForFileType(loFileInfo.Name) + "' style='width: 22px; height: 22px;' /></a>";
                    // ssource records which of the three folders the file came from, so callers
                    // can tell the sources apart in one table.
                    loDataRow["ssource"] = "Instruction";
                    loDataRow["sfilename"] = loFileInfo.Name;
                    loDataRow["url"] = lsApplicationPath + "/FentatiaData/clients/" + lsClientId + "/source/" + lsOrderId + "/instruction/" + loFileInfo.Name;
                    // file keeps the absolute local path, while url is the web path under
                    // lsApplicationPath built with forward slashes.
                    loDataRow["file"] = loFileInfo.FullName;
                    loTable.Rows.Add(loDataRow);
                }
            }
            // Install files follow the same rules as instruction files, including the read-only
            // test, and are added after all instruction files.
            if (lbPathValid && System.IO.Directory.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\source\\" + lsOrderId + "\\install") == true)
            {
                System.IO.DirectoryInfo loDirectoryInfo = new System.IO.DirectoryInfo(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\source\\" + lsOrderId + "\\install");

                foreach (System.IO.FileInfo loFileInfo in loDirectoryInfo.GetFiles())
                {
                    DataRow loDataRow = loTable.NewRow();
                    loDataRow["readonly"] = false;
                    if (liOrder >= 8)
                    {
                        if (liOrder != -1)
                        {
                            writeToLogFile("liorder is " + liOrder.ToString() + ", shoproleid is " + lsShopRoleId, ClueLogLevel._2_INFO);
                            if (lsShopRoleId == "4cf8508e-118d-44f1-9c46-a8eb05cc3559" || lsShopRoleId == "3ee1e8b6-4ae4-4c69-8fd8-99edefb701e8" || lsShopRoleId == "9dd62cf0-d7c8-4c31-9182-5db8431710cd" || lsShopRoleId == "9f9c689d-453a-402c-8dc3-319a91825e35" || lsShopRoleId == "ce2d62fa-87bf-4f4f-b8df-2bcf98dfa151")
                            {
                                loDataRow["readonly"] = true;
                            }
                        }
                    }
                    loDataRow["shelper_image"] = "<a href='" + lsApplicationPath + "/FentatiaData/clients/" + lsClientId + "/source/" + lsOrderId + "/install/" + loFileInfo.Name + "'><img src='" + lsApplicationPath + "/Content/images/" + loString.GetImageForFileType(loFileInfo.Name) + "' style='width: 22px; height: 22px;' /></a>";
                    loDataRow["ssource"] = "Install";
                    loDataRow["sfilename"] = loFileInfo.Name;
                    loDataRow["url"] = lsApplicationPath + "/FentatiaData/clients/" + lsClientId + "/source/" + lsOrderId + "/install/" + loFileInfo.Name;
                    loDataRow["file"] = loFileInfo.FullName;
                    loTable.Rows.Add(loDataRow);
                }
            }
            // Final files are never marked read-only. Their icon is a plain image without a link,
            // but url still holds the file's web path.
            if (lbPathValid && System.IO.Directory.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\source\\" + lsOrderId + "\\final") == true)
            {
                System.IO.DirectoryInfo loDirectoryInfo = new System.IO.DirectoryInfo(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\source\\" + lsOrderId + "\\final");

                foreach (System.IO.FileInfo loFileInfo in loDirectoryInfo.GetFiles())
                {
                    DataRow loDataRow = loTable.NewRow();
                    loDataRow["readonly"] = false;
                    loDataRow["shelper_image"] = "<img src='" + lsApplicationPath + "/Content/images/" + loString.GetImageForFileType(loFileInfo.Name) + "' style='width: 22px; height: 22px;' />";
                    loDataRow["ssource"] = "Final";
                    loDataRow["sfilename"] = loFileInfo.Name;
                    loDataRow["url"] = lsApplicationPath + "/FentatiaData/clients/" + lsClientId + "/source/" + lsOrderId + "/final/" + loFileInfo.Name;
                    loDataRow["file"] = loFileInfo.FullName;
                    loTable.Rows.Add(loDataRow);
                }
            }
            // Sets the isolation level back on this connection before disconnecting and dropping
            // the clsDB reference.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            return loTable;
        }



        /// <summary>
        /// Computes where the PDF preview for a source file and object id is stored. For example,
        /// file name "report.docx" or "X:\in\report.docx" with object id "42" maps to
        /// preview\42_report.pdf under the client's folder. When that PDF is missing and the path
        /// is valid, the client and preview folders are created. The preview's web path is returned
        /// only if the PDF exists; otherwise the result is an empty string.
        /// </summary>
        public static string GeneratePreview2(string lsFileName, string lsObjectId, string lsClientId, string lsMapPath, string lsApplicationPath)
        {
            // The inputs are logged inside brackets, which makes leading or trailing spaces
            // visible in the log.
            writeToLogFile("filename: [" + lsFileName + "]", ClueLogLevel._2_INFO);
            writeToLogFile("objectid: [" + lsObjectId + "]", ClueLogLevel._2_INFO);
            writeToLogFile("clientid: [" + lsClientId + "]", ClueLogLevel._2_INFO);
            // GetFileNameWithoutExtension drops both the directory and the last extension, so
            // "a.b.docx" yields "a.b" and the preview name becomes the object id, an underscore,
            // "a.b.pdf".
            string lsPreviewfile = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\preview\\" + lsObjectId + "_" + System.IO.Path.GetFileNameWithoutExtension(lsFileName) + ".pdf";
            writeToLogFile("previewfile: [" + lsPreviewfile + "]", ClueLogLevel._2_INFO);
            string lsClientsFolder = lsMapPath + "\\FentatiaData\\clients\\";
            string lsPreviewFolder = lsClientsFolder + lsClientId + "\\preview\\";
            // The first check keeps lsClientId inside the clients folder. The second keeps the
            // full PDF path, which also contains lsObjectId and the file name part, inside that
            // client's preview folder. If either check fails, no folder is created and an empty
            // string is returned.
            bool lbPathValid = isInsideFolder(lsClientsFolder, lsClientsFolder + lsClientId + "\\preview") && isInsideFolder(lsPreviewFolder, lsPreviewfile);
            try
            {
                // Each CreateDirectory call has its own empty catch, so a failure on the client
                // folder still lets the preview folder attempt run, and no error leaves the
                // method.
                if (lbPathValid && System.IO.File.Exists(lsPreviewfile) != true)
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "");
                    }
                    catch { }
                    try
                    {
                        System.IO.Directory.CreateDirectory(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\preview");
                    }
                    catch { }
                }
            }
            catch { }
            string lsIsFilename = "";
            // The existence check runs again after the folder step. Creating folders does not
            // create the PDF, so a path is returned only for a PDF already on disk.
            if (lbPathValid && System.IO.File.Exists(lsPreviewfile) == true)
            {
                // The web path mirrors the disk path with forward slashes under lsApplicationPath.
                lsIsFilename = lsApplicationPath + "/FentatiaData/clients/" + lsClientId + "/preview/" + lsObjectId + "_" + System.IO.Path.GetFileNameWithoutExtension(lsFileName) + ".pdf";
            }
            return lsIsFilename;
        }

        /// <summary>
        /// Returns true only when lsPath, after GetFullPath resolves relative parts such as .. and
        /// the current directory, starts with the resolved base folder plus one separator. The
        /// added separator blocks prefix matches between sibling folders: with base X:\clients\a,
        /// the path X:\clients\ab\x does not start with X:\clients\a\ and is rejected. The
        /// comparison ignores case. Any exception from GetFullPath, such as for a null or malformed
        /// path, yields false.
        /// </summary>
        private static bool isInsideFolder(string lsBaseFolder, string lsPath)
        {
            try
            {
                // Trailing slashes are trimmed first so that exactly one separator ends the base,
                // whether or not the caller passed one.
                string lsFullBase = System.IO.Path.GetFullPath(lsBaseFolder).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
                string lsFullPath = System.IO.Path.GetFullPath(lsPath);
                return lsFullPath.StartsWith(lsFullBase, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

    }
}
