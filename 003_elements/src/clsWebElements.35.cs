/*
 * Builds an HTML fragment for one snapshot view from a DataTable of snapshot rows. The fragment
 * has a filter bar followed by a results table. Rows are first grouped by their shelper_section
 * value into a small sections table that holds a color, a visible-row count and a translated title
 * for each section. That table drives the priority and section dropdowns and the default priority
 * choice. The header and body markup are then chosen per lsType, and the control ids are derived
 * from lsType. Exceptions are swallowed, so the caller gets whatever markup had been appended when
 * the failure happened.
 */
using System;
using System.IO;
using System.Net;
using System.Data;
using System.Text;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns the filter bar and table as one string. lsClientId, lsDeployId and lsLanguage
        /// are written into every dialog button's JSON, and only the file-name part of lsDirectFile
        /// is passed on. An lsTag of "showsignatures" adds a signature column in the generic
        /// layout. liHeight above zero wraps the table in a scrolling div. lsMapPath is the folder
        /// whose content\menu.xml supplies translations.
        /// </summary>
        public static string robottaskGetHTMLSnapshotsContent(DataTable loDataTable, string lsClientId, string lsDeployId, string lsDirectFile, string lsType, string lsTag, int liHeight, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // The log line uses lsType exactly as passed, because it is lowercased only further
            // down.
            writeToLogFile("robottaskGetHTMLSnapshotContent " + lsDeployId + " " + lsType, WelraNex.ClueLogLevel._2_INFO);

            // First see if the Datatable has auto learn columns present
            bool lbAutoLearn = false;
            // A single builder collects every piece of markup. Even after an exception it is
            // returned as it stands, so partial output is possible.
            StringBuilder sb = new System.Text.StringBuilder();
            foreach (DataColumn c in loDataTable.Columns)
            {
                // The match is case-insensitive, so "AL_x" counts too. The only effect of
                // lbAutoLearn is to widen name and path header columns from 40% to 60% in the
                // generic layout.
                if (c.ColumnName.ToLower().StartsWith("al_"))
                {
                    lbAutoLearn = true;
                }
            }

            // Check if menu.xml is translated
            DataTable dtMenuTranslate = new System.Data.DataTable();
            // Translations load only when the file exists. Otherwise dtMenuTranslate stays an
            // empty table with no columns, and every TranslateItem call below receives that empty
            // table.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    // Two backslashes are joined onto lsMapPath, so a map path of C:\site reads
                    // C:\site\content\menu.xml.
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Only the DataSet's second table is used, and it is copied out of loDataSet.
                    // If the XML has fewer than two tables or fails to parse, the catch leaves
                    // dtMenuTranslate as the empty table.
                    dtMenuTranslate = loDataSet.Tables[1].Copy();
                }
                catch
                {

                }
            }

            // create tables for section headers
            lsType = lsType.ToLower();
            // Holds one row per distinct shelper_section value. Later code reads its count and
            // color columns for the dropdown totals, so the column names here must match the
            // Select filters used further down.
            DataTable loDataTableSections = new DataTable();
            loDataTableSections.Columns.Add("section", typeof(string));
            loDataTableSections.Columns.Add("title", typeof(string));
            loDataTableSections.Columns.Add("color", typeof(string));
            // Count is typed long, but later code reads it back as a string and converts it with
            // Convert.ToInt32.
            loDataTableSections.Columns.Add("count", typeof(long));

            // do some initializing

            string lsOldSection = "";
            // Both flags hold "" until a section with the matching color and a non-zero count is
            // found, and then hold "true". They decide the default priority.
            string lsCaution = "";
            string lsWarning = "";

            // Stays empty unless a column is named exactly "shelper_section" (the match is
            // case-sensitive). When it stays empty, the sections table gets no rows, every
            // priority count shows 0 and the section dropdown offers only "(all)".
            string lsOrderClause = "";

            foreach (DataColumn c in loDataTable.Columns)
            {
                if (c.ColumnName == "shelper_section")
                {
                    lsOrderClause = "shelper_section asc";
                }
            }

            // Any exception from here on stops further output. The caller gets the partial markup,
            // possibly with unclosed elements.
            try
            {
                // fill section headers with count
                if (lsOrderClause != "")
                {
                    // Sorting by section puts equal sections next to each other, so comparing each
                    // row with the previous one creates one header per distinct value. For
                    // example, B, A, B sorts to A, B, B and yields headers A and B. Rows with an
                    // empty section sort first and match the initial "" in lsOldSection, so they
                    // get no section row.
                    foreach (DataRow loRow in loDataTable.Select("", "shelper_section asc"))
                    {
                        if (lsOldSection != loRow["shelper_section"].ToString())
                        {
                            // add section header
                            DataRow loRow2 = loDataTableSections.NewRow();
                            // The raw section value is kept in "section" for option values.
                            // "title" starts as the same text and may be replaced by a
                            // translation.
                            loRow2["section"] = loRow["shelper_section"].ToString();
                            loRow2["title"] = loRow["shelper_section"].ToString();

                            // The lookup key is "section" + lowercased section + "title" in the
                            // "fastwrapper" group. For example, section "Startup" looks up
                            // "sectionstartuptitle". An empty result keeps the raw section name as
                            // the title.
                            string lsTranslated = clsString.TranslateItem("section" + loRow["shelper_section"].ToString().ToLower() + "title", "fastwrapper", lsLanguage, ref dtMenuTranslate);
                            if (lsTranslated != "")
                            {
                                loRow2["title"] = lsTranslated;
                            }

                            // The color comes from clsString.GetSectionColor using the section
                            // name alone. The literal colors compared later define which priority
                            // bucket a section falls into.
                            loRow2["color"] = clsString.GetSectionColor(loRow["shelper_section"].ToString());
                            // Counts only rows in this section whose shelper_valid equals the
                            // string 'true'. A section of three rows with two valid gives 2.
                            // Single quotes are doubled for the DataTable filter syntax, so it's
                            // becomes 'it''s'.
                            loRow2["count"] = loDataTable.Select("shelper_section='" + loRow["shelper_section"].ToString().Replace("'", "''") + "' and shelper_valid='true'").Length;
                            // A section with no visible rows is recolored to #ffffff. That moves
                            // it into the ignore bucket and stops it from raising the caution or
                            // warning flags below.
                            if (loRow2["count"].ToString() == "0")
                            {
                                loRow2["color"] = "#ffffff";
                            }

                            // A flag is raised only by a section that both has the bucket's color
                            // and has at least one visible row. Because of the recolor just above,
                            // the count test is already implied, but both conditions are checked.
                            if (loRow2["color"].ToString() == "#ffcc00" && loRow2["count"].ToString() != "0") { lsCaution = "true"; }
                            if (loRow2["color"].ToString() == "#f17b00" && loRow2["count"].ToString() != "0") { lsWarning = "true"; }

                            loDataTableSections.Rows.Add(loRow2);
                        }

                        // Updated on every row, not just on header rows, so the comparison always
                        // uses the immediately preceding row.
                        lsOldSection = loRow["shelper_section"].ToString();
                    }
                }

                // write basic snapshot header code
                string lsPart2HideHeaderStyle = "display: none;";
                // For meta the filter bar is still written in full, just hidden with display:none,
                // so its controls and ids remain in the page.
                if (lsType != "meta")
                {
                    lsPart2HideHeaderStyle = "";
                }

                sb.AppendLine("<table style='width: 100%; padding-bottom: 6px;" + lsPart2HideHeaderStyle + "'>");
                sb.AppendLine("<tr><td>");
                // Every control id and the gridSearch argument share the same suffix: lsType with
                // spaces turned into underscores. For example, "event log" gives
                // event_log_txtSearch and 'searchtag_event_log', and the priority, section and
                // valid controls reuse that suffix.
                sb.AppendLine("<input id='" + lsType.Replace(" ", "_") + "_txtSearch' onkeyup=\"gridSearch('searchtag_" + lsType.Replace(" ", "_") + "')\" class=\"chosensearch\" style=\"width: 98%;\" />");
                sb.AppendLine("</td>");

                string lsPriority = "all";

                if (lsCaution != "")
                {
                    lsPriority = "caution";
                }

                // Warning is checked after caution, so it overrides it. With both flags set, the
                // default is "warning". With neither set, it stays "all".
                if (lsWarning != "")
                {
                    lsPriority = "warning";
                }

                // for logs view, don't do the priority, because it causes confusion. But we want to default to the sections with the highest priority
                if (lsType.ToLower() == "logs")
                {
                    // Logs always default to "all", whatever sections were found.
                    lsPriority = "all";
                }

                // normal priority dropdown
                sb.AppendLine("<td style='width: 15%; padding-right: 4px;'>");
                sb.AppendLine("<select id='" + lsType.Replace(" ", "_") + "_ddlPrio' onchange=\"gridSearch('searchtag_" + lsType.Replace(" ", "_") + "')\" class=\"cluesel\" style=\"width: 100%;\">");
                // lsSelected is reset before each option, so only the option that matches
                // lsPriority gets the selected attribute.
                string lsSelected = "";
                if (lsPriority == "all") { lsSelected = " selected "; }
                sb.AppendLine("<option value='all' " + lsSelected + ">(all)</option>");
                lsSelected = "";
                if (lsPriority == "warning") { lsSelected = " selected "; }

                int liCount = 0;
                // The warning total sums the visible-row counts of all sections colored #f17b00.
                // For example, two such sections with counts 3 and 2 show "(5)".
                foreach (DataRow loRow2 in loDataTableSections.Select("color='#f17b00'"))
                {
                    liCount += Convert.ToInt32(loRow2["count"].ToString());
                }
                // This option is always written, even when its total is 0, and it carries its
                // color in a color attribute.
                sb.AppendLine("<option color='#f17b00' " + lsSelected + " value='warning'>" + clsString.TranslateItem("priowarning", "fastwrapper", lsLanguage, ref dtMenuTranslate) + " (" + liCount.ToString() + ")</option>");
                lsSelected = "";
                if (lsPriority == "caution") { lsSelected = " selected "; }
                liCount = 0;
                // The caution total is computed even for signatures, although that view does not
                // write the caution option.
                foreach (DataRow loRow2 in loDataTableSections.Select("color='#ffcc00'"))
                {
                    liCount += Convert.ToInt32(loRow2["count"].ToString());
                }

                // the signatures screen we don't need priorities, as we just show the one signature because that's the only one
                if (lsType != "signatures")
                {
                    sb.AppendLine("<option color='#ffcc00' " + lsSelected + " value='caution'>" + clsString.TranslateItem("priocaution", "fastwrapper", lsLanguage, ref dtMenuTranslate)  + " (" + liCount.ToString() + ")</option>");
                }
                liCount = 0;
                // Zero-count sections were recolored to #ffffff, so they add 0 here. The ignore
                // total therefore only grows from sections whose own color is #ffffff and have
                // visible rows.
                foreach (DataRow loRow2 in loDataTableSections.Select("color='#ffffff'"))
                {
                    liCount += Convert.ToInt32(loRow2["count"].ToString());
                }
                // The ignore option never gets the selected attribute, because lsPriority is never
                // set to it.
                sb.AppendLine("<option color='#ffffff' value='ignore'>" + clsString.TranslateItem("prioignore", "fastwrapper", lsLanguage, ref dtMenuTranslate) + " (" + liCount.ToString() + ")</option>");
                sb.AppendLine("</select>");

                
                // sections dropdown (don't show for logs, because of too many sections and logs overlap the sections too much)
                if (lsType.ToLower() == "logs")
                {
                    // Logs get a hidden input instead of a dropdown. It keeps an element with the
                    // _ddlSection id and the value 'all' in the page, and it also closes the
                    // priority cell.
                    sb.AppendLine("<input type='hidden' id='" + lsType.Replace(" ", "_") + "_ddlSection' value='all' />");
                    sb.AppendLine("</td>");
                } else
                {
                    sb.AppendLine("</td>");
                    sb.AppendLine("<td style='width: 35%; padding-right: 4px;'>");
                    // A change of section calls snapshotcontentsectionchange first and gridSearch
                    // second, with the same searchtag suffix as the other controls.
                    sb.AppendLine("<select id='" + lsType.Replace(" ", "_") + "_ddlSection' onchange=\"snapshotcontentsectionchange(event);gridSearch('searchtag_" + lsType.Replace(" ", "_") + "')\" class=\"cluesel\" style=\"width: 100%;\">");
                    
                    sb.AppendLine("<option value='all' selected>(all)</option>");
                    // Options are sorted by the possibly translated title. The value is the raw
                    // section, HTML-encoded, so filtering uses the section rather than its
                    // translation.
                    foreach (DataRow loRow2 in loDataTableSections.Select("", "title asc"))
                    {
                        sb.AppendLine("<option color='" + loRow2["color"].ToString() + "' value='" + WebUtility.HtmlEncode(loRow2["section"].ToString()) + "'>" + WebUtility.HtmlEncode(loRow2["title"].ToString()) + " (" + loRow2["count"].ToString() + ")</option>");
                    }

                    sb.AppendLine("</select>");
                    sb.AppendLine("</td>");
                }

                // visible/hidden dropdown
                sb.AppendLine("<td style='width: 15%;'>");
                // The visibility filter defaults to "true", the visible rows. Its labels come from
                // the "global" translation group rather than "fastwrapper".
                sb.AppendLine("<select id='" + lsType.Replace(" ", "_") + "_ddlValid' onchange=\"gridSearch('searchtag_" + lsType.Replace(" ", "_") + "')\" class=\"cluesel\" style=\"width: 100%;\">");
                sb.AppendLine("<option value='all'>(all)</option>");
                sb.AppendLine("<option value='true' selected>" + clsString.TranslateItem("visible", "global", lsLanguage, ref dtMenuTranslate) + "</option>");
                sb.AppendLine("<option value='false'>" + clsString.TranslateItem("hidden", "global", lsLanguage, ref dtMenuTranslate) + "</option>");
                sb.AppendLine("</select>");
                sb.AppendLine("</td></tr>");
                sb.AppendLine("</table>");

                // create a scroll div if needed
                if (liHeight > 0)
                {
                    // Opens the scroll wrapper only for a positive height. For example, 400 gives
                    // max-height: 400px, while zero or a negative value gives no wrapper. The
                    // start and end comments bracket the wrapped region, and the closing div below
                    // is written under the same test.
                    sb.Append("<!-- start -->");
                    sb.AppendLine("<div style='width: 100%; max-height: " + liHeight.ToString() + "px; overflow-y: scroll'>");
                }


                // Write table
                if (loDataTable.Rows.Count > 0)
                {
                    // With no data rows, no table element is written at all, only the filter bar
                    // and any scroll wrapper. This inner try means that a failure while writing
                    // the table still lets the scroll wrapper close.
                    try
                    {
                        string lsLazyLoad = " lazyload";
                        // Every type except meta gets the lazyload class on the table.
                        if (lsType == "meta") { lsLazyLoad = ""; }

                        // The table id is "snapshot" plus the lowercased type with underscores, so
                        // "event log" becomes snapshotevent_log.
                        sb.AppendLine("<table style=\"width: 100%;\" id=\"snapshot" + lsType.Replace(" ", "_").ToLower() + "\" class=\"gridsearchtable layoutfixed " + lsLazyLoad + "\">");
                        DataTable dt = new DataTable();
                        // Write header row
                        if (lsType == "meta")
                        {
                            // Meta gets a fixed two-column header for name and value, matching the
                            // two cells each meta row writes.
                            sb.AppendLine("<thead>");
                            sb.AppendLine("<tr style='height: 36px;'>");
                            sb.AppendLine("<th resize>Name</td>");
                            sb.AppendLine("<th resize>Value</td>");
                            sb.AppendLine("</tr>");
                            sb.AppendLine("</thead>");
                            dt.Columns.Add("Name", typeof(System.String));
                            dt.Columns.Add("Value", typeof(System.String));
                        } else if (lsType == "files_and_folders")
                        {
                            // Files and folders use five header cells: the color bar, the
                            // translated file path (sortable), the size, and two 36px button
                            // columns. These match the five cells written per row below.
                            sb.AppendLine("<thead>");
                            sb.AppendLine("<tr style='height: 36px;'>");
                            sb.AppendLine("<th style='width: 36px;'></th>");
                            sb.AppendLine("<th resize sort>" + clsString.TranslateItem("filepath", "global", lsLanguage, ref dtMenuTranslate) + "</th>");
                            sb.AppendLine("<th style='width: 100px;' resize>" + clsString.TranslateItem("filesize", "global", lsLanguage, ref dtMenuTranslate) + "</th>");
                            sb.AppendLine("<th style='width: 36px;'></th>");
                            sb.AppendLine("<th style='width: 36px;'></th>");
                            sb.AppendLine("</tr>");
                            sb.AppendLine("</thead>");
                        } else if (lsType == "applications")
                        {
                            // Applications use five header cells: the color bar, the path, the
                            // command line, the time and a 36px details column. These line up with
                            // the five cells per application row.
                            sb.AppendLine("<thead>");
                            sb.AppendLine("<tr style='height: 36px;'>");
                            sb.AppendLine("<th style='width: 36px;'></th>");
                            sb.AppendLine("<th resize sort>" + clsString.TranslateItem("filepath", "global", lsLanguage, ref dtMenuTranslate) + "</th>");
                            sb.AppendLine("<th resize>commandline</th>");
                            sb.AppendLine("<th style='width: 100px;' resize>time</th>");
                            sb.AppendLine("<th style='width: 36px;'></th>");
                            sb.AppendLine("</tr>");
                            sb.AppendLine("</thead>");
                        } else if (lsType == "logs")
                        {
                            // Logs use six header cells: the color bar, the log type, the path at
                            // 80% width, the date, and two button columns. These match the six
                            // cells per log row.
                            sb.AppendLine("<thead>");
                            sb.AppendLine("<tr style='height: 36px;'>");
                            sb.AppendLine("<th style='width: 36px;'></th>");
                            sb.AppendLine("<th style='width: 90px;'>Type</th>");
                            sb.AppendLine("<th style='width: 80%;' resize sort>" + clsString.TranslateItem("filepath", "global", lsLanguage, ref dtMenuTranslate) + "</th>");
                            sb.AppendLine("<th style='width: 80px; text-align: right;'>" + clsString.TranslateItem("date", "global", lsLanguage, ref dtMenuTranslate) + "</th>");
                            sb.AppendLine("<th style='width: 36px;'></th>");
                            sb.AppendLine("<th style='width: 36px;'></th>");
                            sb.AppendLine("</tr>");
                            sb.AppendLine("</thead>");
                        } else if (lsType == "registry")
                        {
                            // Registry uses five header cells for the color bar, key, name, value
                            // and details. Each row fills them from the shelper_key, shelper_name
                            // and shelper_value columns.
                            sb.AppendLine("<thead>");
                            sb.AppendLine("<tr style='height: 36px;'>");
                            sb.AppendLine("<th style='width: 36px;'></th>");
                            sb.AppendLine("<th resize sort>Key</th>");
                            sb.AppendLine("<th resize sort>Name</th>");
                            sb.AppendLine("<th resize sort>Value</th>");
                            sb.AppendLine("<th style='width: 36px;'></th>");
                            sb.AppendLine("</tr>");
                            sb.AppendLine("</thead>");
                        } else if (lsType == "signatures")
                        {
                            // Signatures use three header cells: the color bar, the path and a
                            // details column.
                            sb.AppendLine("<thead>");
                            sb.AppendLine("<tr style='height: 36px;'>");
                            sb.AppendLine("<th style='width: 36px;'></th>");
                            sb.AppendLine("<th resize sort>" + clsString.TranslateItem("filepath", "global", lsLanguage, ref dtMenuTranslate) + "</th>");
                            sb.AppendLine("<th style='width: 36px;'></th>");
                            sb.AppendLine("</thead>");
                        } else
                        {
                            // Any other type gets a header built from the table's own columns: a
                            // color-bar cell, then one cell per column that passes the visibility
                            // rules below.
                            sb.AppendLine("<thead>");
                            sb.AppendLine("<tr style='height: 36px;'>");
                            if (lsType != "meta")
                            {
                                sb.AppendLine("<th style='width: 36px;'></th>");
                            }

                            foreach (DataColumn c in loDataTable.Columns)
                            {
                                // skip some columns
                                bool lbShowColumn = true;

                                // for registry, see if Path is present, if so skip name
                                if (lsType.ToLower() == "registry" && c.ColumnName == "Name")
                                {
                                    bool lbPathFound = false;
                                    foreach (DataColumn c2 in loDataTable.Columns)
                                    {
                                        if (c2.ColumnName.ToString().ToLower() == "path")
                                        {
                                            lbPathFound = true;
                                        }
                                    }
                                    if (lbPathFound)
                                    {
                                        lbShowColumn = false;
                                    }
                                }

                                // Columns with the shelper_, al_ or sc_ prefix are hidden, along
                                // with a fixed list of names. The checks mix exact and lowercase
                                // comparisons, so "Size" is hidden but "size" is shown, while
                                // modified, attrib and version are hidden in any case. The row
                                // loop repeats the same rules, so a change here must be mirrored
                                // there or header cells and data cells stop lining up.
                                if (c.ColumnName.StartsWith("shelper_"))
                                {
                                    lbShowColumn = false;
                                }
                                if (c.ColumnName.StartsWith("al_"))
                                {
                                    lbShowColumn = false;
                                }
                                if (c.ColumnName.StartsWith("sc_"))
                                {
                                    lbShowColumn = false;
                                }
                                if (c.ColumnName == "machine")
                                {
                                    lbShowColumn = false;
                                }
                                if (c.ColumnName == "ipversion")
                                {
                                    lbShowColumn = false;
                                }
                                if (c.ColumnName == "localip")
                                {
                                    lbShowColumn = false;
                                }
                                if (c.ColumnName == "url")
                                {
                                    lbShowColumn = false;
                                }
                                if (c.ColumnName == "content")
                                {
                                    lbShowColumn = false;
                                }
                                if (c.ColumnName == "oldContent")
                                {
                                    lbShowColumn = false;
                                }
                                if (c.ColumnName == "remoteipinfo")
                                {
                                    lbShowColumn = false;
                                }
                                if (c.ColumnName == "localport")
                                {
                                    lbShowColumn = false;
                                }
                                if (c.ColumnName.ToLower() == "modified")
                                {
                                    lbShowColumn = false;
                                }
                                if (c.ColumnName.ToLower() == "attrib")
                                {
                                    lbShowColumn = false;
                                }
                                if (c.ColumnName.ToLower() == "version")
                                {
                                    lbShowColumn = false;
                                }
                                if (c.ColumnName == "id")
                                {
                                    lbShowColumn = false;
                                }
                                if (c.ColumnName == "sent")
                                {
                                    lbShowColumn = false;
                                }
                                if (c.ColumnName == "received")
                                {
                                    lbShowColumn = false;
                                }
                                if (c.ColumnName == "Size")
                                {
                                    lbShowColumn = false;
                                }
                                if (c.ColumnName == "Info")
                                {
                                    lbShowColumn = false;
                                }
                                // For logs, the Version and FileSize columns are also hidden.
                                if (lsType.ToLower() == "logs")
                                {
                                    if (c.ColumnName == "Version")
                                    {
                                        lbShowColumn = false;
                                    }
                                    if (c.ColumnName == "FileSize")
                                    {
                                        lbShowColumn = false;
                                    }
                                }
                                // we want to show one column
                                if (c.ColumnName.ToLower() == "shelper_logtype")
                                {
                                    lbShowColumn = true;
                                }

                                string lsItemStyle = "";
                                string lsHMove = "";

                                // The width comes from the lowercased column name. Name and path
                                // get 60% when the table has al_ columns and 40% otherwise.
                                // Unlisted columns get no width style.
                                switch (c.ColumnName.ToLower())
                                {
                                    case "name":
                                    case "path":
                                        if (lbAutoLearn && lsType != "applications")
                                        {
                                            lsItemStyle = "width: 60%;";
                                            break;
                                        }
                                        lsItemStyle = "width: 40%;";
                                        break;
                                    case "value":
                                    case "exe":
                                    case "oldvalue":
                                    case "url":
                                    case "key":
                                        lsItemStyle = "width: 20%;";
                                        break;
                                    case "attrib":
                                    case "sent":
                                    case "received":
                                    case "info":
                                        lsItemStyle = "width: 50px;";
                                        break;
                                    case "executablepath":
                                        lsItemStyle = "width: 30%;";
                                        break;
                                    case "remoteport":
                                        lsItemStyle = "width: 60px;";
                                        break;
                                    case "size":
                                        lsItemStyle = "width: 80px;";
                                        break;
                                    case "remoteip":
                                        lsItemStyle = "width: 180px;";
                                        break;
                                    case "protocol":
                                        lsItemStyle = "width: 30px;";
                                        break;
                                    case "company":
                                        lsItemStyle = "width: 240px;";
                                        break;
                                    case "country":
                                        lsItemStyle = "width: 30px;";
                                        break;
                                }

                                // Any al_ column gets a 32px width, overriding the switch. Those
                                // columns are hidden anyway by the prefix rule, so the width only
                                // matters if that rule changes.
                                if (c.ColumnName.ToLower().StartsWith("al_"))
                                {
                                    lsItemStyle = "width: 32px;";
                                }

                                string lsItemHeader = c.ColumnName;
                                // Only the shelper_logtype header is renamed. Every other header
                                // shows its raw column name, HTML-encoded.
                                if (lsItemHeader == "shelper_logtype") { lsItemHeader = "LogType"; }

                                // for meta columns we do fixed widths because they differ (name/value)
                                if (lsType == "meta")
                                {
                                    lsItemStyle = "";
                                }

                                if (lbShowColumn)
                                {
                                    // Header cells carry resize and sort attributes. lsHMove is
                                    // still empty at this point, so only the width style is
                                    // applied.
                                    sb.AppendLine("<th resize sort style='" + lsItemStyle + lsHMove + "'>" + WebUtility.HtmlEncode(lsItemHeader) + "</th>");
                                }
                            }

                            // For logs, signatures, files_and_folders and network, an empty 36px
                            // header is added for the per-row button cell that those types write
                            // after their data cells.
                            if (lsType.ToLower() == "logs" || lsType.ToLower() == "signatures" || lsType.ToLower() == "files_and_folders" || lsType.ToLower() == "network")
                            {
                                sb.AppendLine("<th style='width: 36px'></th>");
                            }

                            // A second empty header covers the signature status icon, added when
                            // lsTag is "showsignatures" or the type is signatures.
                            if (lsTag == "showsignatures" || lsType.ToLower() == "signatures")
                            {
                                sb.AppendLine("<th style='width: 36px'></th>");
                            }
 
                            sb.AppendLine("</tr>");
                            sb.AppendLine("</thead>");
                        }
                        // Everything from here to the closing tbody is one body row per kept data
                        // row.
                        sb.AppendLine("<tbody>");

                        // Write rows
                        string lsOldBackground = "#eeeeee";
                        DataRow[] loRows = loDataTable.Select("", "");
                        // Meta, network and eventlog rows keep the DataTable's own order, and
                        // every other type is sorted by the name column. Select with "name asc"
                        // needs a column called name: without one it throws, the inner catch takes
                        // over and no rows are written.
                        if (lsType == "meta" || lsType.ToLower() == "network" || lsType.ToLower() == "eventlog")
                        {
                            loRows = loDataTable.Select("", "");
                        } else
                        {
                            loRows = loDataTable.Select("", "name asc");
                        }
                        // sort them
                        writeToLogFile("selected has " + loRows.Length, WelraNex.ClueLogLevel._2_INFO);
                        foreach (DataRow loRow in loRows)
                        {
                            // do some filtering
                            bool lbShowRow = true;

                            // for signatures, only show exes and dlls
                            string lsHMove = "";
                            // Signatures keep only rows whose name ends in .exe or .dll, ignoring
                            // case. For example, tool.EXE is kept and readme.txt is skipped.
                            if (lsType.ToLower() == "signatures")
                            {
                                lbShowRow = false;

                                if (loRow["name"].ToString().ToLower().EndsWith(".exe"))
                                {
                                    lbShowRow = true;
                                }
                                if (loRow["name"].ToString().ToLower().EndsWith(".dll"))
                                {
                                    lbShowRow = true;
                                }
                            }

                            if (lbShowRow)
                            {
                                if (lsOldBackground == "#eeeeee")
                                {
                                    lsOldBackground = "#ffffff";
                                }
                                else
                                {
                                    lsOldBackground = "#eeeeee";
                                }

                                // write body
                                if (lsType == "meta")
                                {
                                    // Meta rows need name and value columns. Both cells are
                                    // HTML-encoded and get no color bar or buttons.
                                    sb.AppendLine("<tr>");
                                    sb.AppendLine("<td>" + WebUtility.HtmlEncode(loRow["name"].ToString()) + "</td>");
                                    sb.AppendLine("<td>" + WebUtility.HtmlEncode(loRow["value"].ToString()) + "</td>");

                                    sb.AppendLine("</tr>");
                                } else if (lsType == "files_and_folders")
                                {
                                    sb.AppendLine("<tr>");

                                    // add colored bar on the left
                                    sb.AppendLine("<td style='width: 36px;'><div style='width: 20px; height: 20px; background-color: " + loRow["shelper_sectioncolor"].ToString() + ";'></div></td>");

                                    // The display text and the title tooltip both come from
                                    // shelper_path, HTML-encoded. The row's shelper_searchtag is
                                    // appended as-is after the div. lsHMove is empty here.
                                    sb.AppendLine("<td><div class=\"middlefit\" middlefitwidth=\"31%\" title=\"" + WebUtility.HtmlEncode(loRow["shelper_path"].ToString()) + "\" " + lsHMove + ">" + WebUtility.HtmlEncode(loRow["shelper_path"].ToString()) + "</div>" + loRow["shelper_searchtag"].ToString() + "</td>");
                                    sb.AppendLine("<td style='text-align: right;'>" + WebUtility.HtmlEncode(loRow["filesize"].ToString()) + "</td>");

                                    // base64
                                    string lsItem = "<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\", \\\"deployid\\\":\\\"" + lsDeployId + "\\\", \\\"clientid\\\":\\\"" + lsClientId + "\\\", \\\"type\\\":\\\"" + lsType + "\\\", \\\"directfile\\\":\\\"" + Path.GetFileName(lsDirectFile) + "\\\",\\\"name\\\":\\\"" + loRow["name"].ToString().Replace("\\", "/") + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"showBase64ContentDialog\",false)'><img src = '/fragments2/content/images/file_txt.svg' style='width: 22px; height: 22px;' /></div>";
                                    try
                                    {
                                        // The content button is dropped when the row's content is
                                        // empty. If the table has no content column, the exception
                                        // is caught and the button stays.
                                        if (loRow["content"].ToString() == "") { lsItem = ""; }
                                    }
                                    catch
                                    {

                                    }
                                    sb.AppendLine("<td style='width: 36px'>" + lsItem + "</td>");

                                    // details
                                    lsItem = "";
                                    // The details button opens snapshotcontentdialog with the
                                    // section, name (backslashes turned into slashes), type,
                                    // deploy id, client id and language. For files, name comes
                                    // from the name column.
                                    lsItem = "<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"section\\\":\\\"" + loRow["shelper_section"].ToString() + "\\\",\\\"name\\\":\\\"" + loRow["name"].ToString().Replace("\\", "/") + "\\\",\\\"type\\\":\\\"" + lsType + "\\\",\\\"deployid\\\":\\\"" + lsDeployId + "\\\",\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"snapshotcontentdialog\",false)'><img src = '/fragments2/content/images/info.svg' style='width: 22px; height: 22px;' /></div>";
                                    sb.AppendLine("<td style='width: 36px'>" + lsItem + "</td>");

                                    sb.AppendLine("</tr>");
                                } else if (lsType == "applications")
                                {
                                    string lsDeltaName = "";
                                    try
                                    {
                                        // The display name starts from the name column. Because
                                        // shelper_path is read second, it overwrites name when
                                        // that column exists. If neither column exists, the cell
                                        // is blank. Both values are already HTML-encoded here.
                                        lsDeltaName = WebUtility.HtmlEncode(loRow["name"].ToString());
                                    }
                                    catch { }
                                    try
                                    {
                                        lsDeltaName = WebUtility.HtmlEncode(loRow["shelper_path"].ToString());
                                    }
                                    catch { }

                                    string lsTime = "";
                                    try
                                    {
                                        // The creation date is parsed with the current culture and
                                        // shown as a 24-hour time only. A value whose time part is
                                        // 14:05:09 shows 14:05:09, and anything unparseable or
                                        // missing leaves the cell blank.
                                        lsTime = Convert.ToDateTime(loRow["creationdate"].ToString()).ToString("HH:mm:ss");
                                    }
                                    catch { }

                                    sb.AppendLine("<tr>");

                                    // add colored bar on the left
                                    sb.AppendLine("<td style='width: 36px;'><div style='width: 20px; height: 20px; background-color: " + loRow["shelper_sectioncolor"].ToString() + ";'></div></td>");

                                    sb.AppendLine("<td><div class=\"middlefit\" middlefitwidth=\"31%\" title=\"" + lsDeltaName + "\" " + lsHMove + ">" + lsDeltaName + "</div>" + loRow["shelper_searchtag"].ToString() + "</td>");
                                    // The command line is HTML-encoded. A missing commandline
                                    // column throws into the inner catch and stops the row output.
                                    sb.AppendLine("<td>" + WebUtility.HtmlEncode(loRow["commandline"].ToString()) + "</td>");
                                    sb.AppendLine("<td style='text-align: right;'>" + lsTime + "</td>");

                                    // base64
                                    string lsItem = "<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\", \\\"deployid\\\":\\\"" + lsDeployId + "\\\", \\\"clientid\\\":\\\"" + lsClientId + "\\\", \\\"type\\\":\\\"" + lsType + "\\\", \\\"directfile\\\":\\\"" + Path.GetFileName(lsDirectFile) + "\\\",\\\"name\\\":\\\"" + loRow["name"].ToString().Replace("\\", "/") + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"showBase64ContentDialog\",false)'><img src = '/fragments2/content/images/file_txt.svg' style='width: 22px; height: 22px;' /></div>";
                                    lsItem = "";
                                    // details
                                    lsItem = "";
                                    // For applications, the details dialog receives shelper_path
                                    // as its name, not the name column.
                                    lsItem = "<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"section\\\":\\\"" + loRow["shelper_section"].ToString() + "\\\",\\\"name\\\":\\\"" + loRow["shelper_path"].ToString().Replace("\\", "/") + "\\\",\\\"type\\\":\\\"" + lsType + "\\\",\\\"deployid\\\":\\\"" + lsDeployId + "\\\",\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"snapshotcontentdialog\",false)'><img src = '/fragments2/content/images/info.svg' style='width: 22px; height: 22px;' /></div>";
                                    sb.AppendLine("<td style='width: 36px'>" + lsItem + "</td>");

                                    sb.AppendLine("</tr>");
                                } else if (lsType == "registry")
                                {
                                    sb.AppendLine("<tr>");

                                    // add colored bar on the left
                                    sb.AppendLine("<td style='width: 36px;'><div style='width: 20px; height: 20px; background-color: " + loRow["shelper_sectioncolor"].ToString() + ";'></div></td>");

                                    // Registry rows read the shelper_key, shelper_name and
                                    // shelper_value columns. Key and value are shown in the
                                    // truncating middlefit div with full-text tooltips, and the
                                    // search tag goes after the key.
                                    sb.AppendLine("<td><div class=\"middlefit\" middlefitwidth=\"31%\" title=\"" + WebUtility.HtmlEncode(loRow["shelper_key"].ToString()) + "\" >" + WebUtility.HtmlEncode(loRow["shelper_key"].ToString()) + "</div>" + loRow["shelper_searchtag"].ToString() + "</td>");
                                    sb.AppendLine("<td>" + WebUtility.HtmlEncode(loRow["shelper_name"].ToString()) + "</td>");
                                    sb.AppendLine("<td><div class=\"middlefit\" middlefitwidth=\"31%\" title=\"" + WebUtility.HtmlEncode(loRow["shelper_value"].ToString()) + "\" >" + WebUtility.HtmlEncode(loRow["shelper_value"].ToString()) + "</div></td>");

                                    // details
                                    string lsItem = "";
                                    // The registry details button sends the row's name column,
                                    // with backslashes turned into slashes, as its name.
                                    lsItem = "<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"section\\\":\\\"" + loRow["shelper_section"].ToString() + "\\\",\\\"name\\\":\\\"" + loRow["name"].ToString().Replace("\\", "/") + "\\\",\\\"type\\\":\\\"" + lsType + "\\\",\\\"deployid\\\":\\\"" + lsDeployId + "\\\",\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"snapshotcontentdialog\",false)'><img src = '/fragments2/content/images/info.svg' style='width: 22px; height: 22px;' /></div>";
                                    sb.AppendLine("<td style='width: 36px'>" + lsItem + "</td>");

                                    sb.AppendLine("</tr>");
                                } else if (lsType == "logs")
                                {
                                    sb.AppendLine("<tr>");

                                    // add colored bar on the left
                                    sb.AppendLine("<td style='width: 36px;'><div style='width: 20px; height: 20px; background-color: " + loRow["shelper_sectioncolor"].ToString() + ";'></div></td>");

                                    // add type
                                    sb.AppendLine("<td>" + WebUtility.HtmlEncode(loRow["shelper_logtype"].ToString()) + "</td>");

                                    // get path
                                    string lsLogPath = loRow["name"].ToString();
                                    // The path starts from the name column and is replaced by
                                    // shelper_path when that column exists. A missing shelper_path
                                    // keeps the name.
                                    try
                                    {
                                        lsLogPath = loRow["shelper_path"].ToString();
                                    }
                                    catch
                                    {

                                    }

                                    sb.AppendLine("<td><div class=\"middlefit\" middlefitwidth=\"31%\" title=\"" + WebUtility.HtmlEncode(lsLogPath.ToString()) + "\" " + lsHMove + ">" + WebUtility.HtmlEncode(lsLogPath) + "</div>" + loRow["shelper_searchtag"].ToString() + "</td>");

                                    // try to format date
                                    string lsModified = "";
                                    try
                                    {
                                        // The modified value is reduced to HH:mm:ss. A value that
                                        // cannot be parsed leaves the date cell empty.
                                        lsModified = Convert.ToDateTime(loRow["modified"].ToString()).ToString("HH:mm:ss");
                                    }
                                    catch
                                    {

                                    }
                                    sb.AppendLine("<td style='text-align: right;'>" + lsModified + "</td>");

                                    // base64
                                    string lsItem = "<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\", \\\"deployid\\\":\\\"" + lsDeployId + "\\\", \\\"clientid\\\":\\\"" + lsClientId + "\\\", \\\"type\\\":\\\"" + lsType + "\\\", \\\"directfile\\\":\\\"" + Path.GetFileName(lsDirectFile) + "\\\",\\\"name\\\":\\\"" + loRow["name"].ToString().Replace("\\", "/") + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"showBase64ContentDialog\",false)'><img src = '/fragments2/content/images/file_txt.svg' style='width: 22px; height: 22px;' /></div>";
                                    // As with files, the content button disappears when content is
                                    // empty and stays when the content column is missing.
                                    try
                                    {
                                        if (loRow["content"].ToString() == "") { lsItem = ""; }
                                    }
                                    catch
                                    {

                                    }
                                    sb.AppendLine("<td style='width: 36px'>" + lsItem + "</td>");

                                    // details
                                    lsItem = "";
                                    // The log details dialog gets shelper_path as its name, so
                                    // that column is required here even though the path cell
                                    // tolerates its absence.
                                    lsItem = "<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"section\\\":\\\"" + loRow["shelper_section"].ToString() + "\\\",\\\"name\\\":\\\"" + loRow["shelper_path"].ToString().Replace("\\", "/") + "\\\",\\\"type\\\":\\\"" + lsType + "\\\",\\\"deployid\\\":\\\"" + lsDeployId + "\\\",\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"snapshotcontentdialog\",false)'><img src = '/fragments2/content/images/info.svg' style='width: 22px; height: 22px;' /></div>";
                                    sb.AppendLine("<td style='width: 36px'>" + lsItem + "</td>");

                                    sb.AppendLine("</tr>");
                                }else if (lsType == "signatures")
                                {
                                    sb.AppendLine("<tr>");

                                    // add colored bar on the left
                                    sb.AppendLine("<td style='width: 36px;'><div style='width: 20px; height: 20px; background-color: " + loRow["shelper_sectioncolor"].ToString() + ";'></div></td>");

                                    // The signature path comes from shelper_path, HTML-encoded,
                                    // with the search tag after the div.
                                    sb.AppendLine("<td><div class=\"middlefit\" middlefitwidth=\"31%\" title=\"" + WebUtility.HtmlEncode(loRow["shelper_path"].ToString()) + "\" " + lsHMove + ">" + WebUtility.HtmlEncode(loRow["shelper_path"].ToString()) + "</div>" + loRow["shelper_searchtag"].ToString() + "</td>");
 
                                    // details
                                    string lsItem = "";
                                    // The details button sends the name column, not shelper_path,
                                    // as the name.
                                    lsItem = "<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"section\\\":\\\"" + loRow["shelper_section"].ToString() + "\\\",\\\"name\\\":\\\"" + loRow["name"].ToString().Replace("\\", "/") + "\\\",\\\"type\\\":\\\"" + lsType + "\\\",\\\"deployid\\\":\\\"" + lsDeployId + "\\\",\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"snapshotcontentdialog\",false)'><img src = '/fragments2/content/images/info.svg' style='width: 22px; height: 22px;' /></div>";
                                    sb.AppendLine("<td style='width: 36px'>" + lsItem + "</td>");

                                    sb.AppendLine("</tr>");
                                } else
                                {
                                    // Any other type writes cells column by column, applying the
                                    // same visibility rules as its generic header so the cells
                                    // line up with the headers.
                                    sb.AppendLine("<tr>");

                                    // add colored bar on the left
                                    if (lsType != "meta")
                                    {
                                        sb.AppendLine("<td style='width: 36px;'><div style='width: 20px; height: 20px; background-color: " + loRow["shelper_sectioncolor"].ToString() + ";'></div></td>");
                                    }

                                    // normal rows
                                    bool lbFirst = true;
                                    foreach (DataColumn c in loDataTable.Columns)
                                    {
                                        // skip some columns
                                        bool lbShowColumn = true;
                                        lsHMove = "";

                                        // for registry, see if Path is present, if so skip name
                                        if (lsType.ToLower() == "registry" && c.ColumnName == "Name")
                                        {
                                            bool lbPathFound = false;
                                            foreach (DataColumn c2 in loDataTable.Columns)
                                            {
                                                if (c2.ColumnName.ToString().ToLower() == "path")
                                                {
                                                    lbPathFound = true;
                                                }
                                            }
                                            if (lbPathFound)
                                            {
                                                lbShowColumn = false;
                                            }
                                        }

                                        // These rules restate the generic header's rules,
                                        // including the shelper_logtype exception. If the two
                                        // copies diverge, header and data cells no longer line up.
                                        if (c.ColumnName.StartsWith("shelper_"))
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (c.ColumnName.StartsWith("al_"))
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (c.ColumnName.StartsWith("sc_"))
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (c.ColumnName == "id")
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (c.ColumnName == "machine")
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (lsType.ToLower() == "logs" && c.ColumnName == "Version")
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (c.ColumnName == "localip")
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (c.ColumnName == "url")
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (c.ColumnName == "content")
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (c.ColumnName == "oldContent")
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (c.ColumnName == "remoteipinfo")
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (c.ColumnName == "localport")
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (c.ColumnName.ToLower() == "modified")
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (c.ColumnName.ToLower() == "version")
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (c.ColumnName.ToLower() == "attrib")
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (c.ColumnName == "ipversion")
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (c.ColumnName == "sent")
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (c.ColumnName == "received")
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (c.ColumnName == "Size")
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (c.ColumnName == "Info")
                                        {
                                            lbShowColumn = false;
                                        }
                                        if (lsType.ToLower() == "logs")
                                        {
                                            if (c.ColumnName == "Version")
                                            {
                                                lbShowColumn = false;
                                            }
                                            if (c.ColumnName == "FileSize")
                                            {
                                                lbShowColumn = false;
                                            }
                                        }
                                        // we want to show one column
                                        if (c.ColumnName == "shelper_logtype")
                                        {
                                            lbShowColumn = true;
                                        }

                                        // The raw value is taken through ToString, so a DBNull
                                        // cell becomes "".
                                        string lsValue = loRow[c.ColumnName].ToString();

                                        // change HKEY_CURRENT_USER->HKCU and HKEY_LOCAL_MACHINE->HKLM
                                        if (c.ColumnName.ToLower() == "path")
                                        {
                                            // Only path columns (matched in any case) are
                                            // rewritten. The abbreviation runs first, so the
                                            // SOFTWARE uppercasing can only match after HKCU or
                                            // HKLM. For example, HKEY_LOCAL_MACHINE\software\X
                                            // becomes HKLM\SOFTWARE\X, while "Software" with a
                                            // capital S is left unchanged.
                                            lsValue = lsValue.Replace("HKEY_CURRENT_USER\\", "HKCU\\");
                                            lsValue = lsValue.Replace("HKEY_LOCAL_MACHINE\\", "HKLM\\");

                                            // change software to SOFTWARE
                                            lsValue = lsValue.Replace("HKCU\\software\\", "HKCU\\SOFTWARE\\");
                                            lsValue = lsValue.Replace("HKLM\\software\\", "HKLM\\SOFTWARE\\");

                                        }

                                        // lsHMove is built as raw attribute text that opens a
                                        // style attribute. For the listed types, Name and remoteip
                                        // get right-to-left direction with hidden overflow, so
                                        // clipping removes the start of the text and keeps its end
                                        // visible. The sentdata, receiveddata and FileSize columns
                                        // are right-aligned.
                                        lsHMove = "";
                                        if (lsType.ToLower() == "logs" || lsType.ToLower() == "files_and_folders" || lsType.ToLower() == "signatures" || lsType.ToLower() == "network")
                                        {
                                            if (c.ColumnName == "Name" || c.ColumnName.ToLower() == "remoteip")
                                            {
                                                lsHMove = " style='direction: rtl; width: 100%; overflow: hidden; ";
                                            }
                                            if (c.ColumnName == "sentdata" || c.ColumnName == "receiveddata" || c.ColumnName == "FileSize")
                                            {
                                                lsHMove = " style='text-align: right; ";
                                            }
                                        }
                                        // The nowrap rule and the closing quote are always
                                        // appended. For network remoteip, the result is "
                                        // style='direction: rtl; width: 100%; overflow: hidden;
                                        // white-space: nowrap;'".
                                        lsHMove += "white-space: nowrap;'";

                                        if (lbShowColumn)
                                        {
                                            if (lbFirst)
                                            {
                                                // Both the tooltip and the shown text are
                                                // HTML-encoded. The search tag follows the div only
                                                // in this first visible cell.
                                                sb.AppendLine("<td><div class=\"middlefit\" middlefitwidth=\"31%\" title=\"" + WebUtility.HtmlEncode(lsValue) + "\" " + lsHMove + ">" + WebUtility.HtmlEncode(lsValue) + "</div>" + loRow["shelper_searchtag"].ToString() + "</td>");
                                            }
                                            else {
                                                sb.AppendLine("<td><div class=\"middlefit\" middlefitwidth=\"31%\" title=\"" + WebUtility.HtmlEncode(lsValue) + "\" " + lsHMove + ">" + WebUtility.HtmlEncode(lsValue) + "</div></td>");
                                            }
                                            lbFirst = false;
                                        }
                                    }


                                    // The button cell is written for the same four types that got
                                    // an extra empty header cell, keeping the column counts equal.
                                    if (lsType.ToLower() == "logs" || lsType.ToLower() == "files_and_folders" || lsType.ToLower() == "signatures" || lsType.ToLower() == "network")
                                    {
                                        // base64
                                        string lsItem = "";

                                        // Network rows open resolveIPDialog with the client id,
                                        // the row's remoteip and the language, so a remoteip
                                        // column is required.
                                        if (lsType.ToLower() == "network")
                                        {
                                            lsItem = "<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"remoteip\\\":\\\"" + loRow["remoteip"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"resolveIPDialog\",false)'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;' /></div>";
                                        } else
                                        {
                                            // Other types open showBase64ContentDialog with the
                                            // same JSON as the file rows. The button is dropped
                                            // when content is empty and kept when there is no
                                            // content column.
                                            lsItem = "<div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\", \\\"deployid\\\":\\\"" + lsDeployId + "\\\", \\\"clientid\\\":\\\"" + lsClientId + "\\\", \\\"type\\\":\\\"" + lsType + "\\\", \\\"directfile\\\":\\\"" + Path.GetFileName(lsDirectFile) + "\\\",\\\"name\\\":\\\"" + loRow["name"].ToString().Replace("\\", "/") + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"showBase64ContentDialog\",false)'><img src = '/fragments2/content/images/info.svg' style='width: 22px; height: 22px;' /></div>";
                                            try
                                            {
                                                if (loRow["content"].ToString() == "") { lsItem = ""; }
                                            }
                                            catch
                                            {

                                            }
                                        }
                                        sb.AppendLine("<td style='width: 36px'>" + lsItem + "</td>");

                                        if (lsTag == "showsignatures" || lsType == "signatures")
                                        {
                                            // The icon defaults to the warning sign. It switches
                                            // to the secure icon when al_publisher is non-empty,
                                            // and a missing al_publisher column keeps the warning
                                            // sign.
                                            string lsImage = "/fragments2/content/images/warningsign.svg";
                                            try
                                            {
                                                if (loRow["al_publisher"].ToString() != "")
                                                {
                                                    lsImage = "/fragments2/content/images/secure.svg";
                                                }
                                            } catch
                                            {

                                            }
                                            // This icon cell matches the extra header cell added
                                            // for showsignatures or the signatures type.
                                            sb.AppendLine("<td style='width: 36px;'><img src='" + lsImage + "' style='width: 22px; height: 22px; padding: 4px;' /></td>");
                                        }
                                    }
                                    sb.AppendLine("</tr>");
                                }
                            }
                        }

                        // Complete table
                        sb.AppendLine("</tbody>");
                        // The table closes only when every row was written. An exception skips
                        // these tags, but the scroll wrapper below still closes because it sits
                        // outside the inner try.
                        sb.AppendLine("</table>");
                    } catch
                    {

                    }
                }

                // Create a scroll div if needed
                if (liHeight > 0)
                {
                    // Closes the scroll wrapper under the same positive-height test that opened
                    // it.
                    sb.AppendLine("</div>");
                    sb.AppendLine("<!-- end -->");
                }
            } catch
            {

            }

            // The whole generated fragment is written to the log at info level, so the log grows
            // with the size of the table.
            writeToLogFile("returning " + sb.ToString(), WelraNex.ClueLogLevel._2_INFO);

            // The result can be empty only when an exception occurs before the filter bar is
            // written, for example while the sections are being built.
            return sb.ToString();
        }
    }
}
