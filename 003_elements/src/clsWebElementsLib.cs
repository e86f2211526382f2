/*
 * Builds a per-section summary of captured registry and file data and renders such summaries as
 * HTML tables. Each method first tries to load the second table of content\menu.xml under the map
 * path and uses it for translation lookups. robotreportGetDataOverview2 asks
 * robotreportGetDataOverview2Row for one row per registry, file and special section and keeps only
 * the rows that hold data. robotreportGetHTMLOverview2 renders that result table.
 * robotreportGetHTMLOverviewX instead takes a detail table with one row per item and aggregates it
 * by its sectiontype column.
 */
using WelraNex;
using System;
using System.Data;
using System.Runtime.Versioning;
using System.Text;
using System.Linq;
using System.IO.Compression;

namespace elements
{
    public partial class clsWebElements
    {    
        /// <summary>
        /// Returns one row per section that has content, with the columns defined below. Rows are
        /// added in the order of the section arrays, and the HTML renderer walks Rows in that
        /// order, so the arrays set the display order.
        /// </summary>
        public static DataTable robotreportGetDataOverview2(string lsClientId, string lsDeployId, string lsConnectionString, DataTable loFileTable, DataTable loRegistryTable, bool lbPrinterFriendly, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loMenuTable = new DataTable();
            // The menu table stays empty when the file is missing or cannot be read. A read error,
            // or a file with fewer than two tables making Tables[1] throw, is swallowed by the
            // empty catch. Copy gives a table that does not belong to the temporary DataSet.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    System.Data.DataSet loDataSet = new System.Data.DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuTable = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            // These are the result columns. count is an int and size is a long, while value is
            // display text that the filters below compare as a string.
            DataTable loDataTable = new DataTable();
            loDataTable.Columns.Add("name", typeof(string));
            loDataTable.Columns.Add("value", typeof(string));
            loDataTable.Columns.Add("count", typeof(int));
            loDataTable.Columns.Add("size", typeof(long));
            loDataTable.Columns.Add("items", typeof(string));
            loDataTable.Columns.Add("itemsraw", typeof(string));
            loDataTable.Columns.Add("verdict", typeof(string));
            loDataTable.Columns.Add("tooltip", typeof(string));
            loDataTable.Columns.Add("color", typeof(string));
            loDataTable.Columns.Add("section", typeof(string));
            writeToLogFile("start robotgetdataoverview", ClueLogLevel._2_INFO);
            
                                            

            try
            {
                var ss = loRegistryTable.Select("shelper_section='HKLMSoftware' and shelper_valid='true'").Length;
            }
            catch (Exception ex)
            {
                writeToLogFile("robotgetdataoverview error " + ex.Message, ClueLogLevel._2_INFO);
            }

            writeToLogFile("end robotgetdataoverview init", ClueLogLevel._2_INFO);

            DataRow loNewRow;

            //registry

            loNewRow = loDataTable.NewRow();
            // Registry sections are built from loRegistryTable. A row is kept only when its value
            // text is not exactly "0", so a section reporting "0" is left out.
            foreach (string s in new string[] { 
                SectionType.HKCUMain.ToString(),
                SectionType.HKCRMain.ToString(),
                SectionType.HKCRAppId.ToString(),
                SectionType.HKCRApplications.ToString(),
                SectionType.HKCRCLSID.ToString(),
                SectionType.HKCRExtension.ToString(),
                SectionType.HKCRInstaller.ToString(),
                SectionType.HKCRInterface.ToString(),
                SectionType.HKCRMIME.ToString(),
                SectionType.HKCRProgId.ToString(),
                SectionType.HKCRProtocols.ToString(),
                SectionType.HKCRRecord.ToString(),
                SectionType.HKCRTypeLib.ToString(),
                SectionType.HKLMSoftware.ToString(),
                SectionType.HKLMWindows.ToString(),
                SectionType.HKLMODBC.ToString(),
                SectionType.HKLMActiveSetup.ToString(),
                SectionType.HKLMAppPaths.ToString(),
                SectionType.HKLMUninstall.ToString(),
                SectionType.HKLMMicrosoftNET.ToString(),
                SectionType.HKLMInternetSettings.ToString(),
                SectionType.SYSTEMMain.ToString(),
                SectionType.SYSTEMDrivers.ToString(),
                SectionType.SYSTEMServices.ToString(),
                SectionType.SYSTEMPath.ToString()
                })
            {               
               
                loNewRow = robotreportGetDataOverview2Row(loRegistryTable, loDataTable, "registry", s, lsLanguage, loMenuTable);
                if (loNewRow["value"].ToString() != "0")
                {
                    loDataTable.Rows.Add(loNewRow);
                }
            }

            //files
            foreach (string s in new string[] { 
                SectionType.UsersMain.ToString(),
                SectionType.UsersAppData.ToString(),
                SectionType.UsersLocalAppData.ToString(),
                SectionType.ProgramFiles.ToString(),
                SectionType.Other.ToString(),
                SectionType.CommonFiles.ToString(),
                SectionType.ProgramData.ToString(),
                SectionType.WindowsMain.ToString(),
                SectionType.WindowsSystem32.ToString(),
                SectionType.WindowsSysWow64.ToString(),
                SectionType.WindowsWinSxS.ToString(),
                SectionType.WindowsMicrosoftNET.ToString(),
                SectionType.WindowsPrefetch.ToString(),
                SectionType.WindowsAppPatch.ToString(),
                SectionType.WindowsInstallerCache.ToString(),
                SectionType.WindowsSoftwareDistribution.ToString(),
                SectionType.DownloadedInstallations.ToString(),
                SectionType.PackageCache.ToString(),
                SectionType.Drivers.ToString(),
                SectionType.DriversETC.ToString(),
                SectionType.Fonts.ToString(),
                SectionType.UserShortcut.ToString(),
                SectionType.SystemShortcut.ToString(),

                })
            {
               
                // File sections are built from loFileTable with the same helper and the same menu
                // table for translation.
                loNewRow = robotreportGetDataOverview2Row(loFileTable, loDataTable, "files_and_folders", s, lsLanguage, loMenuTable);
                // File rows are filtered on the value text, not a number: any value whose text
                // contains the substring "0 Bytes" is dropped.
                if (!loNewRow["value"].ToString().Contains("0 Bytes"))
                {
                    loDataTable.Rows.Add(loNewRow);
                }
            }


            //special
            foreach (string s in new string[] { "setuptype", "prereqs" })
            {
                
                // The two special entries are read from the registry table. They are kept only
                // when their items text is non-empty, whatever their value.
                loNewRow = robotreportGetDataOverview2Row(loRegistryTable, loDataTable, "special", s, lsLanguage, loMenuTable);
                if (loNewRow["items"].ToString() != "")
                {
                    loDataTable.Rows.Add(loNewRow);
                }

            }
            

            //standard colors
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                // Every kept row gets white, replacing any color the helper set. Row striping is
                // done later by the HTML renderer.
                loDataRow["color"] = "#ffffff";                
             }

            return loDataTable;
        }

      

        /// <summary>
        /// Renders a table with the columns produced by robotreportGetDataOverview2: name, value,
        /// count, items, tooltip and section. The menu table is needed only for the optional
        /// translated heading.
        /// </summary>
        public static string robotreportGetHTMLOverview2(DataTable loDataTable, string lsClientId, string lsDeployId, bool lbCompact, bool lbPrinterFriendly, bool lbIncludeTitle, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loMenuTable = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    System.Data.DataSet loDataSet = new System.Data.DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuTable = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            StringBuilder returnValue = new StringBuilder();
            if (lbIncludeTitle)
            {
                // The heading text is looked up under key "modulepackageinfo" in group "global"
                // for the given language, using the menu table loaded above.
                returnValue.AppendLine("<h2 class='sidebarmenu'>" + clsString.TranslateItem("modulepackageinfo", "global", lsLanguage, ref loMenuTable) + "</h2><br />");
            }

            // lsColor is toggled before each emitted row, so starting at white makes the first row
            // grey. Three visible rows get #eeeeee, #ffffff, #eeeeee.
            string lsColor = "#ffffff";
            // The deploy and client ids are written into the table element's attributes exactly as
            // passed.
            returnValue.AppendLine("<table style='width: 100%;' class='gridsearchtable layoutfixed' deployid='" + lsDeployId + "' clientid='" + lsClientId + "' >");
            returnValue.AppendLine("<thead>");
            returnValue.AppendLine("<tr style='height: 36px;'>");
            returnValue.AppendLine("<th style='width: 36px;'></th>");
            returnValue.AppendLine("<th resize sort style='width: 30%;'>Title</th>");
            returnValue.AppendLine("<th resize sort style='width: 18%;'>Size</th>");
            returnValue.AppendLine("<th resize sort style='width: 50%;'>Items</th>");
            returnValue.AppendLine("<th resize sort style='width: 38px;'></th>");
            returnValue.AppendLine("</tr>");
            returnValue.AppendLine("</thead>");
            returnValue.AppendLine("<tbody>");

            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                // Rows whose value text is "0" are skipped here as well. They do not toggle the
                // stripe color either, so skipped rows leave no gap in the alternation.
                if (loDataRow["value"].ToString() != "0")
                {
                    if (lsColor == "#eeeeee")
                    {
                        lsColor = "#ffffff";
                    }
                    else
                    {
                        lsColor = "#eeeeee";
                    }

                    returnValue.AppendLine("<tr style='background-color: " + lsColor + "; height: 36px;'>");
                    // The colored swatch comes from GetSectionColor, keyed by the row's section
                    // column.
                    returnValue.AppendLine("<td><div style='background-color: " + clsString.GetSectionColor(loDataRow["section"].ToString()) + "; width: 22px; height: 22px; margin: 6px;' /></div></td>");
                    returnValue.AppendLine("<td>" + loDataRow["name"].ToString() + " </td>");
                    // rawcount carries the numeric count alongside the formatted value text shown
                    // in the cell.
                    returnValue.AppendLine("<td style='text-align: right;' rawcount='" + loDataRow["count"].ToString() + "'>" + loDataRow["value"].ToString() + " </td>");
                    // items is written without encoding, so it is inserted into the page as
                    // markup.
                    returnValue.AppendLine("<td><div style='max-height: 200px; overflow-y: auto;'>" + loDataRow["items"].ToString() + "</div></td>");

                    if (loDataRow["tooltip"].ToString()=="")
                    {
                        returnValue.AppendLine("<td style='width: 36px;' ></td>");
                    }
                    else
                    {
                        // The tooltip is embedded as a JSON string inside a double-quoted
                        // JavaScript argument inside a single-quoted onclick attribute. The output
                        // reads
                        // jsoncommondialog(event,"{\"tooltip\":\"...\",\"language\":\"...\"}","tooltipDialog",false).
                        // Backslashes in the tooltip become the text &bsol; before embedding.
                        returnValue.AppendLine("<td style='width: 36px;' ><div onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + loDataRow["tooltip"].ToString().Replace(@"\", "&bsol;") + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"tooltipDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div></td>");
                    }
                    returnValue.AppendLine("</tr>");         
                }
            }

            returnValue.AppendLine("</tbody>");
            returnValue.AppendLine("</table>");
            return returnValue.ToString();
        }

        /// <summary>
        /// Renders a detail table with sectiontype, name, label and size columns as one summary row
        /// per run of equal sectiontype values. Each summary row gets a translated title, the item
        /// count with total size, the item list and an optional tooltip.
        /// </summary>
        public static string robotreportGetHTMLOverviewX(DataTable loDataTable, string lsClientId, string lsDeployId, bool lbCompact, bool lbPrinterFriendly, bool lbIncludeTitle, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loMenuTable = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    System.Data.DataSet loDataSet = new System.Data.DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuTable = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            
            StringBuilder returnValue = new StringBuilder();
            if (lbIncludeTitle)
            {
                returnValue.AppendLine("<h2 class='sidebarmenu'>" + clsString.TranslateItem("modulepackageinfo", "global", lsLanguage, ref loMenuTable) + "</h2><br />");
            }

            // The whole table build is inside a try with an empty catch. On an exception, the
            // method returns whatever HTML was appended before the failure, which may lack the
            // closing tags.
            try
            {
                string lsColor = "#ffffff";
                returnValue.AppendLine("<table style='width: 100%;' class='gridsearchtable layoutfixed' deployid='" + lsDeployId + "' clientid='" + lsClientId + "' >");
                returnValue.AppendLine("<thead>");
                returnValue.AppendLine("<tr style='height: 36px;'>");
                returnValue.AppendLine("<th style='width: 36px;'></th>");
                returnValue.AppendLine("<th resize sort style='width: 210px;'>Title</th>");
                returnValue.AppendLine("<th resize sort style='width: 80px;'>Size</th>");
                returnValue.AppendLine("<th resize sort>Items</th>");
                returnValue.AppendLine("<th resize sort style='width: 38px;'></th>");
                returnValue.AppendLine("</tr>");
                returnValue.AppendLine("</thead>");
                returnValue.AppendLine("<tbody>");

                // lsLastItem holds the previous row's sectiontype. A summary row is emitted only
                // when the current row starts a new run, so adjacent rows of the same section
                // produce one summary. Non-adjacent runs each produce their own: sectiontypes A,
                // A, B, A give summaries for A, B, then A again, and each A summary aggregates
                // every A row.
                string lsLastItem = "";
               
                // An empty filter and an empty sort return all rows in the table's current order.
                // That order decides where the runs break.
                foreach (DataRow loSectionRow in loDataTable.Select("", ""))
                {
                    string lsItem = "";

                    if (lsLastItem != loSectionRow["sectiontype"].ToString())
                    {
                        Int64 llSize = 0;
                        // Single quotes in the sectiontype are doubled so the value stays a valid
                        // literal in the filter expression. Matching rows are sorted by name
                        // ascending.
                        DataRow[] laDataRows = loDataTable.Select("sectiontype='" + loSectionRow["sectiontype"].ToString().Replace("'", "''") + "'", "name asc");
                        foreach (DataRow loDataRow in laDataRows)
                        {                          
                            string lsItemName = loDataRow["name"].ToString();
                            // A non-empty label is appended in parentheses. The combined text is
                            // then HTML-encoded and followed by a line break, giving one line per
                            // item.
                            if (loDataRow["label"].ToString() != "") lsItemName += " (" + loDataRow["label"].ToString() + ")";
                            lsItem += System.Net.WebUtility.HtmlEncode(lsItemName) + "<br />";

                            Int64 llTempSize = 0;
                            try
                            {
                                // A size that is empty or not numeric throws and leaves 0. Only
                                // positive sizes are summed, so zero and negative values add
                                // nothing.
                                llTempSize = Convert.ToInt64(loDataRow["size"].ToString());
                            }
                            catch { }
                            if (llTempSize > 0)
                            {
                                llSize = llSize + llTempSize;
                            }
                        }

                        string lsSize = "";
                        // The size cell starts as the item count, and the formatted total is
                        // appended only when the sum is positive. For sizes 100, empty and 200,
                        // the cell reads 3 followed by GetSizeAsString(300) in parentheses. Rows
                        // with no positive size show just the count.
                        int liItem = laDataRows.Length;
                        lsSize = liItem.ToString();
                        if (llSize > 0)
                        {
                            lsSize = lsSize + " (" + clsString.GetSizeAsString(llSize) + ")";
                        }

                        // Title and tooltip keys are built from the section type in group
                        // "fastwrapper". Section type Fonts looks up sectionFontstitle and
                        // sectionFontsshort.
                        string lsName = clsString.TranslateItem("section" + loSectionRow["sectiontype"].ToString() + "title", "fastwrapper", lsLanguage, ref loMenuTable);
                        string lsTooltip = clsString.TranslateItem("section" + loSectionRow["sectiontype"].ToString() + "short", "fastwrapper", lsLanguage, ref loMenuTable);

                        if (lsColor == "#eeeeee")
                        {
                            lsColor = "#ffffff";
                        }
                        else
                        {
                            lsColor = "#eeeeee";
                        }

                        returnValue.AppendLine("<tr style='background-color: " + lsColor + "; height: 36px;'>");
                        returnValue.AppendLine("<td><div style='background-color: " + clsString.GetSectionColor(loSectionRow["sectiontype"].ToString()) + "; width: 22px; height: 22px; margin: 6px;' /></div></td>");
                        returnValue.AppendLine("<td>" + lsName + " </td>");
                        // rawcount holds the number of detail rows in the section, the same count
                        // shown at the start of the cell text.
                        returnValue.AppendLine("<td style='text-align: right;' rawcount='" + laDataRows.Length.ToString() + "'>" + lsSize + " </td>");
                        returnValue.AppendLine("<td><div style='max-height: 200px; overflow-y: auto;'>" + lsItem + "</div></td>");

                        // An empty translated tooltip gives an empty cell instead of the info
                        // button.
                        if (lsTooltip == "")
                        {
                            returnValue.AppendLine("<td style='width: 36px;' ></td>");
                        }
                        else
                        {
                            // This builds the same nested JSON and JavaScript onclick markup as in
                            // the other renderer, with backslashes replaced by &bsol; first.
                            returnValue.AppendLine("<td style='width: 36px;' ><div onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + lsTooltip.Replace(@"\", "&bsol;") + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"tooltipDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div></td>");
                        }


                        returnValue.AppendLine("</tr>");
                    }


                    // lsLastItem is updated after every row, including rows that did not emit a
                    // summary, so the next row is compared with its direct predecessor.
                    lsLastItem = loSectionRow["sectiontype"].ToString();
                }

                returnValue.AppendLine("</tbody>");
                returnValue.AppendLine("</table>");
            }
            catch
            {
            }
            return returnValue.ToString();

          
        }

      
    }
}
