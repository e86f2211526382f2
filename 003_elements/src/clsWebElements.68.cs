/*
 * Builds report data and HTML fragments for the partial clsWebElements class.
 * reportWOLGetDataHistory reads pe_TaskReboot rows for one client over its own clsDB connection,
 * decodes a MAC and a timestamp from each RebootId, and resolves a target computer name from two
 * MAC sources; reportWOLHTMLHistory then renders that enriched table as a striped HTML grid. The
 * two software methods take tables built elsewhere and emit HTML: one a per-computer grid with
 * dialog buttons, the other a five-section summary with overview, catalog, CVE and update lists.
 * The HTML methods read translation rows from the second table of content\menu.xml under lsMapPath
 * and fall back to an empty table when the file is missing or unreadable. Nothing is shared
 * between calls; each method works on local tables and a local StringBuilder.
 */
using System;
using System.Data;
using System.Web;

using System.IO;
using System.Text;

using System.Linq;
using System.Net.Http;

using System.Web.Script.Serialization;

using Newtonsoft.Json;

using OffregLib;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using System.Data.SqlClient;
using TracesAndDeliveries;
using SR = System.Reflection;

namespace elements
{
    public partial class clsWebElements
    {        
        /// <summary>
        /// Returns every pe_TaskReboot row joined to its trc_Computer row for the given client
        /// whose rebootid starts with 'a', newest CreatedDate first, with four helper columns
        /// added: shelper_mac, shelper_date, dhelper_date and shelper_targetcomputer.
        /// lsCollectionString is used as the connection string, and the method opens and closes its
        /// own connection.
        /// </summary>
        public static DataTable reportWOLGetDataHistory(string lsClientId, string lsCollectionString)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsCollectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // Dirty reads are allowed so the report queries do not wait on writers' locks; the
            // setting stays in force for the session, which is why it is set back to READ
            // COMMITTED before disconnecting.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Null becomes an empty string and each single quote is doubled so the id can sit
            // inside the quoted literals of both client queries; an empty id matches only rows
            // whose ClientId is the empty string.
            string lsSafeClientId = (lsClientId ?? "").Replace("'", "''");

            string lsSQL = "";
            lsSQL = "select * ";
            lsSQL += "from pe_TaskReboot ";
            // The like 'a%' filter keeps only RebootIds beginning with 'a'; the slicing in the
            // loop relies on that prefix sitting at index 0, which is never copied.
            lsSQL += "join trc_Computer on trc_Computer.Id=pe_TaskReboot.ComputerId where trc_Computer.ClientId='" + lsSafeClientId + "' and rebootid like 'a%' ";
            lsSQL += "ORDER BY pe_TaskReboot.[CreatedDate] DESC ";

            writeToLogFile(lsSQL, WelraNex.ClueLogLevel._2_INFO);

            // The select * over the join brings the columns of both tables, which is where the
            // Name, StartedDate and FinishedDate read by reportWOLHTMLHistory come from.
            DataTable loResultDataTable = loDB.GetDataTable(lsSQL, true);
            // Each of the client's computers gets one MacAddress taken from pe_nic by top(1) with
            // no ordering, so a computer with several NICs is matched through whichever row the
            // server returns first.
            DataTable loComputerTable = loDB.GetDataTable("select [id], [name], (select top(1) pe_nic.MacAddress from pe_nic where pe_nic.host_id=trc_Computer.Id) [MacAddress] from trc_Computer where ClientId='" + lsSafeClientId + "'", true);

            // Second MAC source, loaded unfiltered; it is only consulted when the pe_nic lookup
            // finds no name, and its hits are resolved through loComputerTable, so rows of other
            // clients still yield no name.
            DataTable loMacTable = loDB.GetDataTable("select * from pe_NetworkInterface", true);
            writeToLogFile("lomactable has " + loMacTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);

            // Columns are added after loading so each result row can be filled in place;
            // dhelper_date is typed DateTime for sorting and formatting, while shelper_date keeps
            // the text form.
            loResultDataTable.Columns.Add("shelper_mac");
            loResultDataTable.Columns.Add("shelper_date");
            loResultDataTable.Columns.Add("dhelper_date", typeof(DateTime));
            loResultDataTable.Columns.Add("shelper_targetcomputer");

            foreach (DataRow dr in loResultDataTable.Rows)
            {
                string lsMac = "";
                string lsShort = "";
                string lsFirstPart = "";
                string lsSecondPart = "";

                string lsMonth = "";
                string lsDay = "";
                string lsHour = "";
                string lsMinute = "";
                string lsSecond = "";
                
                string lsShortLong = "";
             
                // The MAC is stitched from three slices that skip the characters at index 8 and
                // 13. Traced layout: for aHHHHHHH-HHHH-HYYY-YMMD-Dhhmmss..., slices 1-7, 9-12 and
                // 14 give the twelve H characters, upper-cased. A shorter id throws inside the
                // try, and lsMac keeps whatever was appended before the failing slice.
                try {
                    lsMac = dr["RebootId"].ToString().Substring(1, 7).ToUpper();
                    lsMac += dr["RebootId"].ToString().Substring(9, 4).ToUpper();
                    lsMac += dr["RebootId"].ToString().Substring(14, 1).ToUpper();
                } catch { }

                // The date digits start right after the last MAC character and skip index 18 and
                // 23; in the layout above, slices 15-17, 19-22 and 24 to the end join into
                // YYYYMMDDhhmmss followed by any further characters.
                try {
                    lsShortLong = dr["RebootId"].ToString().Substring(15, 3).ToUpper();
                    lsShortLong += dr["RebootId"].ToString().Substring(19, 4).ToUpper();
                    lsShortLong += dr["RebootId"].ToString().Substring(24).ToUpper();
                } catch { }

                // These slices split the joined text into year, month, day, hour, minute and
                // second and need at least 14 characters; they sit outside any try, so a RebootId
                // too short to yield them ends the method with an exception.
                lsFirstPart = lsShortLong.Substring(0, 4);
                lsMonth = lsShortLong.Substring(4, 2);
                lsDay = lsShortLong.Substring(6, 2);
                lsHour = lsShortLong.Substring(8, 2);
                lsMinute = lsShortLong.Substring(10, 2);
                lsSecond = lsShortLong.Substring(12, 2);

                dr["shelper_mac"] = lsMac;
                // Yields text of the form YYYY-MM-DDThh:mm:ss; characters after the seconds are
                // dropped.
                dr["shelper_date"] = lsFirstPart + "-" + lsMonth + "-" + lsDay + "T" + lsHour + ":" + lsMinute + ":" + lsSecond;
                // The DateTime cell is cleared first so text that Convert.ToDateTime cannot parse
                // leaves DBNull, which the HTML grid shows as an empty cell.
                dr["dhelper_date"] = DBNull.Value;
                try
                {
                    dr["dhelper_date"] = Convert.ToDateTime(dr["shelper_date"]);
                } catch { }

                string lsTargetComputer = "";

                // The target name is looked up in up to three passes, each run only while the name
                // is still empty: the pe_nic MacAddress, then pe_NetworkInterface with the MAC
                // upper-cased, then lower-cased. In each pass the last matching row wins, and a
                // Select error such as an unknown column is logged and treated as no match.
                try
                {
                    // lsMac is compared as built, without separators, so only MacAddress values
                    // stored in that separator-free form match.
                    DataRow[] drarr = loComputerTable.Select("macaddress='" + lsMac + "'");
                    foreach (DataRow drcomputer in drarr)
                    {
                        lsTargetComputer = drcomputer["name"].ToString();
                    }
                }
                catch (Exception exc)
                {
                    writeToLogFile("error: " + exc.Message, WelraNex.ClueLogLevel._2_INFO);
                }

                if (lsTargetComputer == "")
                {
                    try
                    {
                        // pe_NetworkInterface rows are filtered on the column name macadress as
                        // spelled here, and each hit's computerid is resolved to a name through
                        // loComputerTable.
                        DataRow[] drarr = loMacTable.Select("macadress='" + lsMac.ToUpper() + "'");
                        foreach (DataRow drmac in drarr)
                        {
                            DataRow[] drcomputerarr = loComputerTable.Select("id='" + drmac["computerid"].ToString() + "'");
                            foreach (DataRow drcomputer in drcomputerarr)
                            {
                                lsTargetComputer = drcomputer["name"].ToString();
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        writeToLogFile("error: " + exc.Message, WelraNex.ClueLogLevel._2_INFO);
                    }
                }


                if (lsTargetComputer == "")
                {
                    try
                    {
                        DataRow[] drarr = loMacTable.Select("macadress='" + lsMac.ToLower() + "'");
                        foreach(DataRow drmac in drarr)
                        {
                            DataRow[] drcomputerarr = loComputerTable.Select("id='" + drmac["computerid"].ToString() + "'");
                            foreach (DataRow drcomputer in drcomputerarr)
                            {
                                lsTargetComputer = drcomputer["name"].ToString();
                            }
                        }
                    } catch(Exception exc)
                    {
                        writeToLogFile("error: " + exc.Message, WelraNex.ClueLogLevel._2_INFO);
                    }
                }

                // Left empty when no pass found a computer.
                dr["shelper_targetcomputer"] = lsTargetComputer;
            }

            // The DataTables built above stay usable after the connection is closed and the
            // reference dropped.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            return loResultDataTable;
        } // reportWOLGetDataHistory

        /// <summary>
        /// Renders the table returned by reportWOLGetDataHistory as an HTML grid with a header and
        /// one row per entry. A liHeight above zero wraps the grid in a vertically scrolling div of
        /// that pixel height; zero or less leaves it unbounded.
        /// </summary>
        public static string reportWOLHTMLHistory(DataTable loDataTable, int liHeight, string lsMapPath)
        {
            StringBuilder lsb = new StringBuilder();
            DataTable loFrags = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loFrags = ds.Tables[1].Copy();
                }
                catch { }
            }

            if (liHeight > 0)
            {
                lsb.AppendLine("<div style=\"height: " + liHeight.ToString() + "px; overflow-y: scroll;\">");
            }

            lsb.AppendLine("<table style=\"width: 100%;\" class=\"gridsearchtable\">");

            // The header uses #eeeeee, and each data row flips the colour before it is written, so
            // data rows go white, grey, white and so on.
            string lsLine = "#eeeeee";

            lsb.AppendLine("<tr style=\"background-color: " + lsLine + "; height: 36px;\">");
            lsb.AppendLine("<td style=\"width: 20%;\">Name</td>");
            lsb.AppendLine("<td style=\"width: 15%;\">MAC</td>");
            lsb.AppendLine("<td style=\"width: 20%;\">Target</td>");
            lsb.AppendLine("<td style=\"width: 15%;\">Initialization</td>");
            lsb.AppendLine("<td style=\"width: 15%;\">Started</td>");
            lsb.AppendLine("<td style=\"width: 15%;\">Finished</td>");
            lsb.AppendLine("</tr>");


            foreach (DataRow dr in loDataTable.Rows)
            {
                if (lsLine == "#eeeeee")
                {
                    lsLine = "#ffffff";
                }
                else
                {
                    lsLine = "#eeeeee";
                }
                                
                lsb.AppendLine("<tr style=\"background-color: " + lsLine + "; height: 36px;\">");


                // Text cells go through HtmlEncode; the three date cells use DataRow ToString, so
                // they follow the server's current culture, and a DBNull date shows as an empty
                // cell.
                lsb.AppendLine("<td style=\"width: 20%;\">" + HttpUtility.HtmlEncode(dr["Name"].ToString()) + "</td>");
                lsb.AppendLine("<td style=\"width: 15%;\">" + HttpUtility.HtmlEncode(dr["shelper_mac"].ToString()) + "</td>");
                lsb.AppendLine("<td style=\"width: 20%;\">" + HttpUtility.HtmlEncode(dr["shelper_targetcomputer"].ToString()) + "</td>");
                lsb.AppendLine("<td style=\"width: 15%;\">" + dr["dhelper_date"].ToString() + "</td>");
                lsb.AppendLine("<td style=\"width: 15%;\">" + dr["StartedDate"].ToString() + "</td>");                                
                lsb.AppendLine("<td style=\"width: 15%;\">" + dr["FinishedDate"].ToString() + "</td>");                
                lsb.AppendLine("</tr>");
            }



            lsb.AppendLine("</table>");

            if (liHeight > 0)
            {
                lsb.AppendLine("</div>");
            }


            return lsb.ToString();
        }

        

        /// <summary>
        /// Renders loDataTable as a 600-pixel scrolling grid, one row per computer, ordered by
        /// simage_softwarestate descending and then name; each row carries icons and buttons that
        /// call page functions with the row's clientid, computerid and deployid, and lsLanguage
        /// feeds both the dialog JSON and the translated repair tooltip.
        /// </summary>
        public static string reportSoftwareGetHTMLComputersForSoftware(DataTable loDataTable, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            StringBuilder lsb = new StringBuilder();
            clsReport loReport = new clsReport("");
            DataTable loFrags = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loFrags = ds.Tables[1].Copy();
                }
                catch { }
            }
                


            
            // Every input column name is written to the log at INFO level on each call.
            foreach (DataColumn dc in loDataTable.Columns)
            {
                writeToLogFile("column: " + dc.ColumnName, WelraNex.ClueLogLevel._2_INFO);
            }

            string lsLine;
                      

            // Starts at white so the first row flips to #eeeeee.
            lsLine = "#ffffff";

            lsb.AppendLine("<div style='height: 600px; height: 600px; width: 100%; overflow-y: scroll;'>");

            lsb.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");            

            // The outer try swallows a failure of the Select itself, such as a missing sort
            // column, and the grid is then returned without rows; the inner try logs a failure in
            // one row and moves to the next, keeping whatever HTML that row had already appended.
            try
            {                
                foreach (DataRow dr in loDataTable.Select("", "simage_softwarestate desc, name asc"))
                {
                    if (lsLine == "#eeeeee")
                    {
                        lsLine = "#ffffff";
                    }
                    else
                    {
                        lsLine = "#eeeeee";
                    }
                    try
                    {
                        lsb.AppendLine("<tr style='background-color: " + lsLine + "; height: 36px;'>");
                        lsb.AppendLine("<td style='width: 36px;'><img src='" + HttpUtility.HtmlEncode(dr["shelper_image"].ToString()) + "' style='width: 32px; height: 32px;' /></td>");

                        lsb.AppendLine("<td style='width: 36px; min-width: 36px;' class='mobilehide' >");
                        try
                        {
                            // The C# sequence \\\" writes \" to the page, so the browser gets
                            // {\"clientid\":\"...\"} inside a double-quoted JavaScript string that
                            // decodes to JSON. Row values and lsLanguage go in unencoded, so they
                            // must not hold quote characters; a ~ in simage_online is replaced by
                            // /fragments2/ to form the image path.
                            lsb.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + dr["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + dr["computerid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingPowerDialog\",false)' class='divButton'><img src='" + dr["simage_online"].ToString().Replace("~", "/fragments2/") + "' style='width: 22px; height: 22px;'></div>");
                        }
                        catch { }
                        lsb.AppendLine("</td>");
                        // simage_os, like shelper_searchtag, simage_softwarestate and
                        // shelper_report further down, is written as raw markup without encoding.
                        lsb.AppendLine("<td style='width: 36px;'>" + dr["simage_os"].ToString() + "</td>");

                        lsb.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["Name"].ToString()) + dr["shelper_searchtag"].ToString() + "</td>");
                        lsb.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["shelper_clientname"].ToString()) + "</td>");
                        lsb.AppendLine("<td>" + HttpUtility.HtmlEncode(clsString.RemoveUglyJsonCharacters(dr["shelper_login"].ToString())) + "</td>");

                        lsb.AppendLine("<td style='width: 36px;'>");
                        // Same JSON-in-attribute pattern as the power button, adding deployid and
                        // opening soeInfoDialog; the button label is the row's
                        // simage_softwarestate markup.
                        lsb.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + dr["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + dr["computerid"].ToString() + "\\\",\\\"deployid\\\":\\\"" + dr["deployid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"soeInfoDialog\",false)' class='divButton'>" + dr["simage_softwarestate"].ToString() + "</div>");
                        lsb.AppendLine("</td>");


                        lsb.AppendLine("<td style='width: 36px;'>");
                        // repairsoftware receives computerid and deployid as double-quoted
                        // arguments; the tooltip comes from the translation table, which is empty
                        // when menu.xml is missing or could not be read.
                        lsb.AppendLine("<div onclick='repairsoftware(event, \"" + dr["computerid"].ToString() + "\",\"" + dr["deployid"].ToString() + "\")' class='divButton' title='" + clsString.TranslateItem("repair", "global", lsLanguage, ref loFrags) + "'><img src='/fragments2/content/images/repair.svg' style='width: 22px; height: 22px;'></div>");
                        lsb.AppendLine("</td>");

                        lsb.AppendLine("<td style='width: 36px;'>");
                        // Opens stagingInfoDialog with sourcetype fixed to deliveries and no
                        // deployid.
                        lsb.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + dr["clientid"].ToString() + "\\\",\\\"computerid\\\":\\\"" + dr["computerid"].ToString() + "\\\",\\\"sourcetype\\\":\\\"deliveries\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingInfoDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                        lsb.AppendLine("</td>");


                        lsb.AppendLine("<td style='width: 36px;'><div class='divButton'>" + dr["shelper_report"].ToString() + "</div></td>");

                        lsb.AppendLine("</tr>");
                    }
                    catch (Exception exc)
                    {
                        writeToLogFile("exc:" + exc.Message, WelraNex.ClueLogLevel._2_INFO);
                    }
                    
                } // dr
            } catch {}

            

            

            lsb.AppendLine("</table>");

            lsb.AppendLine("</div>");
            

            return lsb.ToString();
        }
        /// <summary>
        /// Builds five titled sections of translated text: an intro, an overview of widely
        /// installed products, a catalog of products that have an originalsoftwareid, a list of
        /// rows with CVE text, and a list of rows whose installed release is below the public
        /// release. One helper table, loTopInstalledTable, is cleared and refilled for each list,
        /// and loComputerTable is read only for its row count.
        /// </summary>
        public static string reportSoftwareGetHTMLTopInstalledConclusion(DataTable loTopTable, DataTable loComputerTable, string lsClientId, string lsLanguage, bool lbPrinterFriendly, string lsApplicationPath, string lsMapPath)
        {
            // A missing or unreadable menu.xml leaves this table empty, and every TranslateItem
            // call below receives it by ref.
            DataTable loStringReferences = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loStringReferences = ds.Tables[1].Copy();
                }
                catch { }
            }
            // Shared shape for all four lists; count is typed int so the 'count desc' sorts are
            // numeric, and strings written into it are converted by the column.
            DataTable loTopInstalledTable = new DataTable();
            loTopInstalledTable.Columns.Add("id", typeof(string));

            loTopInstalledTable.Columns.Add("shelper_manufacturer", typeof(string));
            loTopInstalledTable.Columns.Add("shelper_product", typeof(string));
            loTopInstalledTable.Columns.Add("shelper_releasename", typeof(string));
            loTopInstalledTable.Columns.Add("shelper_comment", typeof(string));
            loTopInstalledTable.Columns.Add("imageurl", typeof(string));

            loTopInstalledTable.Columns.Add("count", typeof(int));

            string lsLastProduct = "";
            // Overview list: categories hidden, driver and prereq are excluded, and the sort puts
            // equal product names next to each other. Only the first row of each run of equal
            // product names is examined, because lsLastProduct is updated for every row, and it is
            // kept only when ihelper_realcounttotal is at least 5. Example: counts 3 then 7 for
            // one product give no entry, since only the 3 is checked.
            foreach (DataRow dr in loTopTable.Select("category<>'hidden' and category<>'driver' and category<>'prereq'", "shelper_manufacturer asc, shelper_product asc"))
            {
                if (lsLastProduct != dr["shelper_product"].ToString())
                {
                    DataRow loNewRow = loTopInstalledTable.NewRow();
                    loNewRow["shelper_manufacturer"] = dr["shelper_manufacturer"].ToString();
                    loNewRow["shelper_product"] = dr["shelper_product"].ToString();
                    loNewRow["shelper_releasename"] = dr["shelper_releasename"].ToString();
                    loNewRow["imageurl"] = dr["imageurl"].ToString();
                    int liInt32 = 0;
                    try
                    {
                        // A missing or non-numeric total leaves 0, which falls below the
                        // threshold.
                        liInt32 = Convert.ToInt32(dr["ihelper_realcounttotal"]);
                    }
                    catch { }
                    
                    loNewRow["count"] = liInt32.ToString();

                    if (liInt32 >= 5)
                    {
                        loTopInstalledTable.Rows.Add(loNewRow);
                    }                    
                }
                string lsManufacturer = dr["shelper_manufacturer"].ToString();
                lsLastProduct = dr["shelper_product"].ToString();
            }

            // liTotal starts as the computer count and is replaced by the highest kept count when
            // the list has any row; the loop reads only the first sorted row. Example: 120
            // computers and a top count of 95 give 95, while an empty list keeps 120.
            Int64 liTotal = 0;
            liTotal = loComputerTable.Rows.Count;

            DataRow[] loResults = loTopInstalledTable.Select("", "count desc");
            for(int i=0; i < loResults.Length; i++)
            {
                liTotal = Convert.ToInt64(loResults[i]["count"].ToString());
                break;
            }

            StringBuilder lsb = new StringBuilder();                                                            
            lsb.AppendLine("<h2>" + clsString.TranslateItem("appscreeningintrotitle", "global", lsLanguage, ref loStringReferences) + "</h2>");
            lsb.AppendLine("<p>&nbsp;</p>");
            // The translated content is written as raw HTML with every %replace% token set to
            // liTotal.
            lsb.AppendLine("" + clsString.TranslateItem("appscreeningintrocontent", "global", lsLanguage, ref loStringReferences).Replace("%replace%", liTotal.ToString()) + "");
            lsb.AppendLine("<p>&nbsp;</p>");

            

            lsb.AppendLine("<p>&nbsp;</p>");
            lsb.AppendLine("<h2>" + clsString.TranslateItem("appscreeningoverviewtitle", "global", lsLanguage, ref loStringReferences) + "</h2>");
            lsb.AppendLine("<p>&nbsp;</p>");
            lsb.AppendLine("" + clsString.TranslateItem("appscreeningoverviewcontent", "global", lsLanguage, ref loStringReferences).Replace("%replace%", liTotal.ToString()) + "");
            lsb.AppendLine("<p>&nbsp;</p>");
            lsb.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            string lsLine = "#ffffff";

            
            // Rows are listed by count descending; the colour flips before each row, so the first
            // row is grey.
            foreach (DataRow dr in loTopInstalledTable.Select("", "count desc"))
            {
                if (lsLine == "#eeeeee")
                {
                    lsLine = "#ffffff";
                }
                else
                {
                    lsLine = "#eeeeee";
                }
                lsb.AppendLine("<tr style='background-color: " + lsLine + "; height: 36px;'>");
                lsb.AppendLine("<td style='width: 36px;'><img src='" + HttpUtility.HtmlEncode(dr["imageurl"].ToString()) + "' style='width: 24px; height: 24px;' /></td>");
                lsb.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["shelper_manufacturer"].ToString() + " " + dr["shelper_product"].ToString()) + "</td>");
                lsb.AppendLine("<td style='text-align: right; padding-right: 4px; width: 50px;'>" + dr["count"].ToString() + "</td>");
                lsb.AppendLine("</tr>");
            } // dr

            lsb.AppendLine("</table>");

            lsb.AppendLine("<p>&nbsp;</p>");
            lsb.AppendLine("<p>&nbsp;</p>");
            lsb.AppendLine("<h2>" + clsString.TranslateItem("appscreeningcatalogtitle", "global", lsLanguage, ref loStringReferences) + "</h2>");
            lsb.AppendLine("<p>&nbsp;</p>");
            lsb.AppendLine(clsString.TranslateItem("appscreeningcatalogcontent", "global", lsLanguage, ref loStringReferences));
            lsb.AppendLine("<p>&nbsp;</p>");
            
            loTopInstalledTable.Rows.Clear();
            lsLastProduct = "";
            // Catalog list: every category is considered, but only rows with a non-empty
            // originalsoftwareid; the first row of each run of equal product names among them is
            // kept whatever its count, which is ihelper_realcounttotal or 0 when that does not
            // parse.
            foreach (DataRow dr in loTopTable.Select("", "shelper_manufacturer asc, shelper_product asc"))
            {
                if (dr["originalsoftwareid"].ToString() != "")
                {
                    if (lsLastProduct != dr["shelper_product"].ToString())
                    {
                        DataRow loNewRow = loTopInstalledTable.NewRow();
                        loNewRow["shelper_manufacturer"] = dr["shelper_manufacturer"].ToString();
                        loNewRow["shelper_product"] = dr["shelper_product"].ToString();
                        loNewRow["shelper_releasename"] = dr["shelper_releasename"].ToString();
                        loNewRow["imageurl"] = dr["imageurl"].ToString();
                        Int32 liInt32 = 0;
                        try { liInt32 = Convert.ToInt32(dr["ihelper_realcounttotal"].ToString()); } catch { }
                        loNewRow["count"] = liInt32;
                        loTopInstalledTable.Rows.Add(loNewRow);
                    }
                    string lsManufacturer = dr["shelper_manufacturer"].ToString();
                    lsLastProduct = dr["shelper_product"].ToString();
                }
            } // dr

            

            lsb.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            lsLine = "#ffffff";


            foreach (DataRow dr in loTopInstalledTable.Select("", "count desc"))
            {
                if (lsLine == "#eeeeee")
                {
                    lsLine = "#ffffff";
                }
                else
                {
                    lsLine = "#eeeeee";
                }
                lsb.AppendLine("<tr style='background-color: " + lsLine + "; height: 36px;'>");
                lsb.AppendLine("<td style='width: 36px;'><img src='" + HttpUtility.HtmlEncode(dr["imageurl"].ToString()) + "' style='width: 24px; height: 24px;' /></td>");
                lsb.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["shelper_manufacturer"].ToString() + " " + dr["shelper_product"].ToString()) + "</td>");
                lsb.AppendLine("<td style='text-align: right; padding-right: 4px; width: 100px;'>" + HttpUtility.HtmlEncode(dr["shelper_releasename"].ToString()) + "</td>");
                lsb.AppendLine("<td style='text-align: right; padding-right: 4px; width: 50px;'>" + dr["count"].ToString() + "</td>");
                lsb.AppendLine("</tr>");
            } // dr

            lsb.AppendLine("</table>");
            lsb.AppendLine("<p>&nbsp;</p>");
            lsb.AppendLine("<p>&nbsp;</p>");
            lsb.AppendLine("<h2>" + clsString.TranslateItem("appscreeningcvetitle", "global", lsLanguage, ref loStringReferences) + "</h2>");
            lsb.AppendLine("<p>&nbsp;</p>");
            lsb.AppendLine(clsString.TranslateItem("appscreeningcvecontent", "global", lsLanguage, ref loStringReferences));
            lsb.AppendLine("<p>&nbsp;</p>");

            loTopInstalledTable.Rows.Clear();
            lsLastProduct = "";
            // CVE list: every row with non-empty shelper_cve is added with no per-product merging,
            // so a product appears once per matching row, and its count is ihelper_realcount
            // rather than the total.
            foreach (DataRow dr in loTopTable.Select("", "shelper_manufacturer asc, shelper_product asc"))
            {
                if (dr["shelper_cve"].ToString() != "")
                {
                    DataRow loNewRow = loTopInstalledTable.NewRow();
                    loNewRow["shelper_manufacturer"] = dr["shelper_manufacturer"].ToString();
                    loNewRow["shelper_product"] = dr["shelper_product"].ToString();
                    loNewRow["shelper_releasename"] = dr["shelper_releasename"].ToString();
                    // The comment joins rating and CVE text with a colon through object
                    // concatenation: rating R and CVE text X give R:X, and a null rating gives :X.
                    loNewRow["shelper_comment"] = dr["shelper_cverating"];
                    loNewRow["shelper_comment"] += ":" + dr["shelper_cve"].ToString();
                    loNewRow["imageurl"] = dr["imageurl"].ToString();
                    Int32 liInt32 = 0;
                    try { liInt32 = Convert.ToInt32(dr["ihelper_realcount"].ToString()); } catch { }
                    loNewRow["count"] = liInt32;
                    loTopInstalledTable.Rows.Add(loNewRow);
                    string lsManufacturer = dr["shelper_manufacturer"].ToString();
                    lsLastProduct = dr["shelper_product"].ToString();
                }
            } // dr

            

            

        

            lsb.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            lsLine = "#ffffff";


            foreach (DataRow dr in loTopInstalledTable.Select("", "count desc"))
            {
                if (lsLine == "#eeeeee")
                {
                    lsLine = "#ffffff";
                }
                else
                {
                    lsLine = "#eeeeee";
                }
                lsb.AppendLine("<tr style='background-color: " + lsLine + "; height: 36px;'>");
                lsb.AppendLine("<td style='width: 36px;'><img src='" + HttpUtility.HtmlEncode(dr["imageurl"].ToString()) + "' style='width: 24px; height: 24px;' /></td>");
                lsb.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["shelper_manufacturer"].ToString() + " " + dr["shelper_product"].ToString()) + "</td>");
                lsb.AppendLine("<td style='text-align: right; padding-right: 4px; width: 100px;'>" + HttpUtility.HtmlEncode(dr["shelper_releasename"].ToString()) + "</td>");
                lsb.AppendLine("<td style='width: 200px;'>" + HttpUtility.HtmlEncode(dr["shelper_comment"].ToString()) + "</td>");
                lsb.AppendLine("<td style='text-align: right; padding-right: 4px; width: 50px;'>" + dr["count"].ToString() + "</td>");
                lsb.AppendLine("</tr>");
            } // dr

            lsb.AppendLine("</table>");

            lsb.AppendLine("<p>&nbsp;</p>");
            lsb.AppendLine("<p>&nbsp;</p>");
            lsb.AppendLine("<h2>" + clsString.TranslateItem("appscreeningupdatetitle", "global", lsLanguage, ref loStringReferences) + "</h2>");
            lsb.AppendLine("<p>&nbsp;</p>");

            lsb.AppendLine(clsString.TranslateItem("appscreeningupdatecontent", "global", lsLanguage, ref loStringReferences));
            lsb.AppendLine("<p>&nbsp;</p>");

            loTopInstalledTable.Rows.Clear();
            lsLastProduct = "";
            // Update list: rows with an originalsoftwareid are compared as System.Version values,
            // and text that does not parse, including a single number such as 5, counts as
            // 0.0.0.0. A row qualifies when the installed release is lower: 1.2 against 1.10
            // qualifies because parts compare as numbers, 1.2 against 1.2.0 qualifies because an
            // absent part ranks below 0, and an unparsable public release never qualifies.
            foreach (DataRow dr in loTopTable.Select("", "shelper_manufacturer asc, shelper_product asc"))
            {
                if (dr["originalsoftwareid"].ToString() != "")
                {
                    Version lsNormalReleaseName = new Version("0.0.0.0");
                    Version lsPublicReleaseName = new Version("0.0.0.0");
                    try { lsNormalReleaseName = new Version(dr["shelper_releasename"].ToString()); } catch { }
                    try { lsPublicReleaseName = new Version(dr["shelper_publicreleasename"].ToString()); } catch { }
                    if (lsNormalReleaseName < lsPublicReleaseName)
                    {
                        DataRow loNewRow = loTopInstalledTable.NewRow();
                        loNewRow["shelper_manufacturer"] = dr["shelper_manufacturer"].ToString();
                        loNewRow["shelper_product"] = dr["shelper_product"].ToString();
                        loNewRow["shelper_releasename"] = dr["shelper_releasename"].ToString();
                        // The comment column carries the public release shown beside the installed
                        // one.
                        loNewRow["shelper_comment"] = dr["shelper_publicreleasename"].ToString();
                        loNewRow["imageurl"] = dr["imageurl"].ToString();
                        loNewRow["count"] = "0";
                        // count starts as the text 0, converted by the int column, and is replaced
                        // by ihelper_realcount when that parses.
                        try { loNewRow["count"] = Convert.ToInt32(dr["ihelper_realcount"].ToString()); } catch { }
                        loTopInstalledTable.Rows.Add(loNewRow);
                    }                    
                    string lsManufacturer = dr["shelper_manufacturer"].ToString();
                    lsLastProduct = dr["shelper_product"].ToString();
                }
            } // dr

            lsb.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            lsLine = "#ffffff";


            foreach (DataRow dr in loTopInstalledTable.Select("", "count desc"))
            {
                if (lsLine == "#eeeeee")
                {
                    lsLine = "#ffffff";
                }
                else
                {
                    lsLine = "#eeeeee";
                }
                lsb.AppendLine("<tr style='background-color: " + lsLine + "; height: 36px;'>");
                lsb.AppendLine("<td style='width: 36px;'><img src='" + HttpUtility.HtmlEncode(dr["imageurl"].ToString()) + "' style='width: 24px; height: 24px;' /></td>");
                lsb.AppendLine("<td>" + HttpUtility.HtmlEncode(dr["shelper_manufacturer"].ToString() + " " + dr["shelper_product"].ToString()) + "</td>");
                lsb.AppendLine("<td style='text-align: right; padding-right: 4px;'>" + HttpUtility.HtmlEncode(dr["shelper_releasename"].ToString()) + "</td>");
                lsb.AppendLine("<td style='text-align: right; padding-right: 4px;'>" + HttpUtility.HtmlEncode(dr["shelper_comment"].ToString()) + "</td>");
                lsb.AppendLine("<td style='text-align: right; padding-right: 4px;'>" + dr["count"].ToString() + "</td>");
                lsb.AppendLine("</tr>");
            } // dr

            lsb.AppendLine("</table>");

            lsb.AppendLine("<p>&nbsp;</p>");
            lsb.AppendLine("<p>&nbsp;</p>");
            // The closing section is plain translated text with no %replace% substitution.
            lsb.AppendLine("<h2>" + clsString.TranslateItem("appscreeningconclusiontitle", "global", lsLanguage, ref loStringReferences) + "</h2>");
            lsb.AppendLine("<p>&nbsp;</p>");
            lsb.AppendLine(clsString.TranslateItem("appscreeningconclusioncontent", "global", lsLanguage, ref loStringReferences));
            lsb.AppendLine("<p>&nbsp;</p>");

            return lsb.ToString();
        } // reportSoftwareGetHTMLTopInstalledConclusion

    } // cs
}
