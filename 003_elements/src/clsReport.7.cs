/*
 * Builds an HTML information panel for one package and returns it as a string. The method opens
 * the database connection, loads the package row and its package-type row, and gathers MSI
 * properties, summary values, crawler data, custom fields and meta rows, folding in a wrapper's
 * child packages where that applies. It writes a heading and a status image straight into the
 * output buffer. It then fills a two-column label/value table and renders that table into the same
 * buffer after the connection is closed. lbIsLight switches the status image between a complexity
 * picture and a medal-based traffic light, and it also hides the code rows. IsLinkTarget decides
 * whether a stored help or contact value becomes a clickable anchor or stays plain text.
 */
using System;
using System.Text;
using System.Data;
namespace elements
{
    public partial class clsReport
    {
        /// \brief GetInformation
        /// this function returns the information as html text in a string
        /// \param lsPackageId   the identifier for the package you want the information about
        /// \param lcDB          the database object used for information retrieval
        /// \param lsWebImageRoot the web path to the system images
        public string GetInformation(string lsPackageId, clsDB lcDB, string lsFSUsersFolder, string lsWebRoot, string lsWebImageRoot, string lsWebUsersRoot, DataTable loUserTable, bool lbIsLight)
        {
            // lcString is the helper that HTML-encodes the manufacturer and product name cells
            // further down.
            elements.clsString lcString = new clsString();
            // The writers are chained as StringBuilder ← StringWriter ← HtmlTextWriter. Everything
            // written through lcHTMLWriter, including the table rendered at the end, collects in
            // lcText, which is what the method returns.
            System.Text.StringBuilder lcText = new System.Text.StringBuilder();
            System.IO.StringWriter lcStringWriter = new System.IO.StringWriter(lcText);
            System.Web.UI.HtmlTextWriter lcHTMLWriter = new System.Web.UI.HtmlTextWriter(lcStringWriter);
            // lcTable is a server-side table built entirely in memory. It only turns into markup
            // when RenderControl runs after all rows are added, so it always appears after the
            // heading and status image.
            System.Web.UI.WebControls.Table lcTable = new System.Web.UI.WebControls.Table();
            System.Web.UI.WebControls.TableRow lcRow;
            // lcTableProperties is reused for several things. It starts empty, may hold the
            // wrapper-children rows, and is replaced by the meta rows when ele_SyncElements_Meta
            // exists. All later sName lookups read whatever it holds last.
            System.Data.DataTable lcTableProperties = new DataTable();
            System.Data.DataTable lcTableData = new DataTable();
            // This is called with a one-element identifier array and the single type "msi" before
            // the connection is switched on below. Its result is not kept.
            GetDependencies(new string[] { lsPackageId }, lcDB, new string[] { "msi" }, lsWebImageRoot, lsWebRoot);
            // The connection stays open for every query in the method and is switched off again
            // only just before rendering.
            lcDB.Connected = true;
            // The package identifier goes through EscapeSqlLiteral before it is concatenated into
            // the literal. The same pattern is used for every value placed in a query in this
            // method.
            lcTableData = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + EscapeSqlLiteral(lsPackageId) + "'",true);
            // When no package row matches, everything below is skipped. The result is then only
            // the rendering of the empty table, with no heading.
            if ( lcTableData.Rows.Count > 0)
            {
                DataRow[] lcRows;
                // The package's sType selects its type row. That row supplies iPackage, which
                // decides whether a status image is drawn, and sTypeDescription, which is shown as
                // the format.
                DataTable lcCodePackageType = lcDB.GetDataTable("SELECT * FROM [ele_CodePackageType] WHERE [sType]='" + EscapeSqlLiteral(lcTableData.Rows[0]["sType"].ToString()) + "'",true);
                if (lcCodePackageType.Rows.Count > 0)
                {
                    // lcProperties and lcSummary stay null when their tables do not exist in this
                    // database. Only lcSummary is checked for null before use.
                    DataTable lcProperties = null;
                    if (lcDB.TableExists("ele_MSIProperty"))
                    {
                        // The MSI properties are sorted by property name. Where a property occurs
                        // more than once, the Select calls below take the first row in this order.
                        lcProperties = lcDB.GetDataTable("SELECT * FROM [ele_MSIProperty] WHERE [sIdentifier]='" + EscapeSqlLiteral(lsPackageId) + "' ORDER BY [Property] ASC",true);
                    }
                    DataTable lcSummary = null;
                    if (lcDB.TableExists("ele_MSISummary"))
                    {
                        lcSummary = lcDB.GetDataTable("SELECT * FROM [ele_MSISummary] WHERE [sIdentifier]='" + EscapeSqlLiteral(lsPackageId) + "'",true);
                    }
                    DataTable lcCrawler = null;
                    // Crawler rows are fetched without a table-existence check. Only the first row
                    // is used later, for the Path and Filename lines.
                    lcCrawler = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements_CrawlerHelper] WHERE [package_id]='" + EscapeSqlLiteral(lsPackageId) + "'",true);
                    DataTable lcCustomFields = null;
                    // The Rows.Count test repeats the outer check. This block therefore depends
                    // only on whether the custom-field table exists.
                    if (lcTableData.Rows.Count > 0 && lcDB.TableExists("cus_CustomField"))
                    {
                        // lsWrapperQuery becomes a parenthesised OR-list of package ids: the
                        // package itself plus, for a wrapper, each of its child_id values. The
                        // same list is reused in the property lookup below.
                        string lsWrapperQuery = "";
                        lsWrapperQuery = lsWrapperQuery + "([package_id]='" + EscapeSqlLiteral(lsPackageId) + "' OR ";
                        if ( lcTableData.Rows[0]["sType"].ToString() == "wrapper" )
                        {
                            // For a wrapper, the ele_SyncElements_Wrapper rows are loaded into
                            // lcTableProperties. Their child_id values extend the OR-list.
                            lcTableProperties = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements_Wrapper] WHERE [package_id]='" + EscapeSqlLiteral(lcTableData.Rows[0]["sIdentifier"].ToString()) + "'",true);
                            foreach(DataRow lcRowProp in lcTableProperties.Rows)
                            {
                                lsWrapperQuery = lsWrapperQuery + "[package_id]='" + EscapeSqlLiteral(lcRowProp["child_id"].ToString()) + "' OR ";
                            }
                        }
                        // This cuts the trailing "OR " (three characters) left by the loop. For
                        // package X with one child C1, the text "([package_id]='X' OR
                        // [package_id]='C1' OR " becomes "([package_id]='X' OR [package_id]='C1' )
                        // " once the closing parenthesis is added. With no children it becomes
                        // "([package_id]='X' ) ".
                        lsWrapperQuery = lsWrapperQuery.Substring(0, lsWrapperQuery.Length - 3);
                        lsWrapperQuery += ") ";
                        // The correlated subquery picks MIN([sValue]) over all content rows of the
                        // field for the package set. If a wrapper and its children hold different
                        // values, the smallest one by the column's ordering is shown. The closing
                        // "))" closes the AND group and then the subquery.
                        string lsCustomFields = "SELECT *, (SELECT MIN([sValue]) FROM [cus_CustomFieldContent] WHERE [cus_CustomFieldContent].[customfield_id]=[cus_CustomField].[customfield_id] AND (";
                        lsCustomFields += lsWrapperQuery;
                        // Only fields of the package's client_id are listed, excluding those whose
                        // sType is 'constant'. They are sorted by sName, which is also their
                        // display order.
                        lsCustomFields += ")) [sValue] FROM [cus_CustomField] WHERE [client_id]='" + EscapeSqlLiteral(lcTableData.Rows[0]["client_id"].ToString()) + "' AND [sType]<>'constant' ORDER BY [sName]";
                        lcCustomFields = lcDB.GetDataTable(lsCustomFields,true);
                        // shelper_value is a column added only in memory. It carries the value
                        // that is actually displayed, so the stored sValue is not overwritten.
                        lcCustomFields.Columns.Add("shelper_value", typeof(string));

                        foreach(DataRow lcRowField in lcCustomFields.Rows)
                        {
                            // The stored value is the default. A DBNull sValue turns into an empty
                            // string through ToString.
                            lcRowField["shelper_value"] = lcRowField["sValue"].ToString();
                            // Fields whose sSourceType is "property" (compared case-insensitively)
                            // take their value from the MSI property named in sSource instead. The
                            // stored value is kept only if no such property exists.
                            if ( lcRowField["sSourceType"].ToString().ToLower() == "property" )
                            {
                                // The same package OR-list is reused by renaming [package_id] to
                                // [sIdentifier], because ele_MSIProperty keys packages by
                                // sIdentifier. The first matching row supplies the value.
                                DataTable lcTempTable = lcDB.GetDataTable("SELECT * FROM [ele_MSIProperty] WHERE [Property]='" + EscapeSqlLiteral(lcRowField["sSource"].ToString()) + "' AND (" + lsWrapperQuery.Replace("[package_id]", "[sIdentifier]") + ")",true);
                                if ( lcTempTable.Rows.Count > 0)
                                {
                                    lcRowField["shelper_value"] = lcTempTable.Rows[0]["Value"].ToString();
                                }
                            }
                        }
                    }
                    if (lcTableData.Rows.Count > 0 && lcDB.TableExists("ele_SyncElements_Meta"))
                    {
                        // The meta query follows the same OR-list construction as the custom-field
                        // query, so a wrapper also shows meta rows of its children. The result
                        // replaces whatever lcTableProperties held before.
                        string lsMeta = "SELECT * FROM [ele_SyncElements_Meta] WHERE (package_id='" + EscapeSqlLiteral(lcTableData.Rows[0]["sIdentifier"].ToString()) + "' OR ";
                        if (lcTableData.Rows[0]["sType"].ToString() == "wrapper")
                        {
                            lcTableProperties = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements_Wrapper] WHERE [package_id]='" + EscapeSqlLiteral(lcTableData.Rows[0]["sIdentifier"].ToString()) + "'",true);
                            foreach (DataRow lcRowProp in lcTableProperties.Rows)
                            {
                                lsMeta = lsMeta + "[package_id]='" + EscapeSqlLiteral(lcRowProp["child_id"].ToString()) + "' OR ";
                            }
                        }
                        // The same three-character trim as above removes the final "OR " before
                        // the closing parenthesis is appended.
                        lsMeta = lsMeta.Substring(0, lsMeta.Length - 3);
                        lsMeta += ") ";
                        lcTableProperties = lcDB.GetDataTable(lsMeta,true);
                    }
                    // The heading is written directly, before any table rows exist. The status
                    // image that follows floats right beside the table rendered later.
                    lcHTMLWriter.Write("<h2>Information</h2>");

                    //Tabellenkopf - Ampel

                    if ((int)lcCodePackageType.Rows[0]["iPackage"] == 1)
                    {
                        // In light mode the picture comes from iComplexity. "0", "1" and "2" map
                        // to Easy, Medium and High, and any other value writes nothing.
                        if ( lbIsLight == true )
                        {
                            switch (lcTableData.Rows[0]["iComplexity"].ToString())
                            {
                                case "0":
                                    lcHTMLWriter.Write("<div style=\"text-align: center; float: right; width: 200px; height: 256px;\"><img src=\"" + lsWebImageRoot + "symbol_packcomplexity_0_128.png\" width=\"53\" height=\"128\" /><br />Easy</div>");
                                    break;
                                case "1":
                                    lcHTMLWriter.Write("<div style=\"text-align: center; float: right; width: 200px; height: 256px;\"><img src=\"" + lsWebImageRoot + "symbol_packcomplexity_1_128.png\" width=\"53\" height=\"128\" /><br />Medium</div>");
                                    break;
                                case "2":
                                    lcHTMLWriter.Write("<div style=\"text-align: center; float: right; width: 200px; height: 256px;\"><img src=\"" + lsWebImageRoot + "symbol_packcomplexity_2_128.png\" width=\"53\" height=\"128\" /><br />High</div>");
                                    break;
                                default:
                                    break;
                            }

                        }
                        else
                        {
                            // -1 marks "no medal count known". It stays -1 when no meta row named
                            // medal exists for this package or its value does not parse, because
                            // the exception is swallowed.
                            int liWarnings = -1;
                            try
                            {
                                // Only the medal row of the package itself counts, even when the
                                // meta rows include wrapper children. Select returns an empty
                                // array when nothing matches, so the [0] index throws and lands in
                                // the empty catch.
                                liWarnings = Convert.ToInt32(lcTableProperties.Select("package_id='" + EscapeSqlLiteral(lsPackageId) + "' AND sName='medal'")[0]["sValue"].ToString());
                            }
                            catch
                            {
                            }
                            // Zero shows the green "All errors solved" picture. Every other value
                            // takes the else branch.
                            if (liWarnings == 0)
                            {
                                lcHTMLWriter.Write("<div style=\"text-align: center; float: right; width: 200px; height: 256px;\"><img src=\"" + lsWebImageRoot + "traffic0_128.png\" width=\"53\" height=\"128\" /><br />All errors solved.</div>");
                            }
                            else
                            {
                                // Counts up to 10, including the unknown -1, get traffic1, and
                                // larger counts get traffic2. For example, a medal value of "12"
                                // gives traffic2 with "12 errors unsolved", while a missing medal
                                // gives traffic1 with no caption.
                                if (liWarnings <= 10)
                                {
                                    lcHTMLWriter.Write("<div style=\"text-align: center; float: right; width: 200px; height: 256px;\"><img src=\"" + lsWebImageRoot + "traffic1_128.png\" width=\"53\" height=\"128\" /><br />");
                                }
                                else
                                {
                                    lcHTMLWriter.Write("<div style=\"text-align: center; float: right; width: 200px; height: 256px;\"><img src=\"" + lsWebImageRoot + "traffic2_128.png\" width=\"53\" height=\"128\" /><br />");
                                }
                                // The unsolved-count caption is left out only for the unknown
                                // value -1. The opening div written above is closed in both cases.
                                if (liWarnings != -1)
                                {
                                    lcHTMLWriter.Write("<span style=\"background-color: #FFCF7C;\">" + liWarnings.ToString() + " errors unsolved</span>");
                                }
                                lcHTMLWriter.Write("</div>");
                            }
                        }
                    }
                    else
                    {
                        // Types whose iPackage is not 1 get a transparent image of the same box
                        // size, so the layout to its left stays the same.
                        lcHTMLWriter.Write("<div style=\"text-align: center; float: right; width: 200px; height: 256px;\"><img src=\"" + lsWebImageRoot + "transparent.png\" width=\"53\" height=\"128\" /><br /></div>");
                    }

                    //Laufender Text pro Datensatz. :)
                    lcRow = new System.Web.UI.WebControls.TableRow();
                    // The first row is a spacer whose 150px first cell fixes the width of the
                    // label column for the whole table.
                    lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                    lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                    lcRow.Cells[0].Style.Add("width", "150px");
                    lcRow.Cells[0].Text = "&nbsp;";
                    lcRow.Cells[1].Text = "";
                    lcTable.Rows.Add(lcRow);

                    if (lcTableData.Rows.Count != 0)
                    {
                        // The raw sProductName is the fallback. If GetPackageTitle throws, the
                        // swallowed exception leaves that fallback in place.
                        string ProductName = lcTableData.Rows[0]["sProductName"].ToString();
                        try
                        {
                            ProductName = GetPackageTitle(lcTableData.Rows[0]["sIdentifier"].ToString(), ref lcDB);
                        }
                        catch
                        {
                        }
                        lcRow = new System.Web.UI.WebControls.TableRow();
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells[0].Text = "Manufacturer";
                        // The ?? "" guards against the HTML-conversion helper returning null, so
                        // the cell text is never null.
                        lcRow.Cells[1].Text = lcString.ConvertIntoHTMLCharacters(lcTableData.Rows[0]["sManufacturer"].ToString()) ?? "";
                        lcTable.Rows.Add(lcRow);

                        lcRow = new System.Web.UI.WebControls.TableRow();
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells[0].Text = "ProductName";
                        lcRow.Cells[1].Text = lcString.ConvertIntoHTMLCharacters(ProductName) ?? "";
                        lcTable.Rows.Add(lcRow);

                        lcRow = new System.Web.UI.WebControls.TableRow();
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        // The 20px-high divs with hidden overflow clip long values to a single
                        // visual line. Many rows below use the same wrapper.
                        lcRow.Cells[0].Text = "<div style=\"height:20px; overflow:hidden;\">ProductVersion</div>";
                        lcRow.Cells[1].Text = "<div style=\"height:20px; overflow:hidden;\">" + lcString.ConvertIntoHTMLCharacters(lcTableData.Rows[0]["sProductVersion"].ToString()) + "</div>";
                        lcTable.Rows.Add(lcRow);

                        lcRow = new System.Web.UI.WebControls.TableRow();
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells[0].Text = "<div style=\"height:20px; overflow:hidden;\">ProductLanguage</div>";
                        // Languages come from a join with the language code table. Only the first
                        // returned row is shown, as a flag image named "lng" plus its language_id
                        // (for example language_id 3 gives lng3.png) followed by the language
                        // name.
                        DataTable lcTableLanguages = lcDB.GetDataTable("SELECT [ele_SyncElements_Language].*, [ele_CodeLanguage].[sLanguage] FROM [ele_SyncElements_Language] JOIN [ele_CodeLanguage] ON [ele_SyncElements_Language].[language_id]=[ele_CodeLanguage].[language_id] WHERE [package_id]='" + EscapeSqlLiteral(lsPackageId) + "'",true);
                        if (lcTableLanguages.Rows.Count > 0)
                        {
                            lcRow.Cells[1].Text += "<div style=\"height:20px; overflow:hidden; position: relative; float:left; \"><img src=\"" + lsWebImageRoot + "lng" + lcTableLanguages.Rows[0]["language_id"].ToString() + ".png\" /></div><div style=\"height:20px; overflow:hidden; position: relative; float:left; \">&nbsp;" + lcTableLanguages.Rows[0]["sLanguage"].ToString() + "</div>";
                        }
                        // The ProductLanguage row is added even when no language is found, with an
                        // empty value cell.
                        lcTable.Rows.Add(lcRow);

                        // Description is shown only when a description meta row exists and its
                        // value is not empty. Each check runs the same Select again.
                        if (lcTableProperties.Select("sName='description'").Length != 0)
                        {
                            if ( lcTableProperties.Select("sName='description'")[0]["sValue"].ToString() != "" )
                            {
                                lcRow = new System.Web.UI.WebControls.TableRow();
                                lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                lcRow.Cells[0].Text = "<div style=\"height:20px; overflow:hidden;\">Description</div>";
                                lcRow.Cells[1].Text = "<div style=\"height:20px; overflow:hidden;\">" + System.Web.HttpUtility.HtmlEncode(lcTableProperties.Select("sName='description'")[0]["sValue"].ToString()) + "</div>";
                                lcTable.Rows.Add(lcRow);
                            }
                        }

                        lcRow = new System.Web.UI.WebControls.TableRow();
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells[0].Text = "&nbsp;";
                        lcRow.Cells[1].Text = "";
                        lcTable.Rows.Add(lcRow);

                        string lsPropType = "";
                        string lsPropTypeVersion = "";

                        // The format label always comes from the package type's sTypeDescription.
                        // The version comes from a FormatVersion meta row and is empty when none
                        // exists.
                        lsPropType = lcCodePackageType.Rows[0]["sTypeDescription"].ToString();
                        if (lcTableProperties.Rows.Count > 0)
                        {
                            if (lcTableProperties.Select("sName='FormatVersion'").Length != 0)
                            {
                                lsPropTypeVersion = lcTableProperties.Select("sName='FormatVersion'")[0]["sValue"].ToString();
                            }
                        }
                            // The Format and Format-Version rows are added unconditionally, even
                            // when both values are empty.
                            lcRow = new System.Web.UI.WebControls.TableRow();
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells[0].Text = "Format";
                            lcRow.Cells[1].Text = lsPropType;
                            lcTable.Rows.Add(lcRow);
                            lcRow = new System.Web.UI.WebControls.TableRow();
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells[0].Text = "Format-Version";
                            lcRow.Cells[1].Text = lsPropTypeVersion;
                            lcTable.Rows.Add(lcRow);
                        string lsTemp = "";
                        // This checks the type description, not sType, for "wrapper"
                        // (case-insensitively), unlike the queries above which compare sType.
                        if ( lsPropType.ToLower() == "wrapper")
                        {
                            // At most 10 child packages are listed (TOP(10)), joined to
                            // ele_SyncElements to get their file names.
                            foreach (DataRow lcRowWrapperParts in lcDB.GetDataTable("SELECT TOP(10) * FROM [ele_SyncElements_Wrapper] JOIN [ele_SyncElements] ON [ele_SyncElements].[sIdentifier]=[child_id] WHERE [package_id]='" + EscapeSqlLiteral(lsPackageId) + "'", true).Rows)
                            {
                                // Each encoded name is followed by ", ", so the list keeps a
                                // trailing separator. Two children give "a.msi, b.msi, ".
                                lsTemp = lsTemp + System.Web.HttpUtility.HtmlEncode(lcRowWrapperParts["sFileName"].ToString()) + ", ";
                            }
                        }
                            // The child list row, with an empty label, appears only when at least
                            // one child file name was collected.
                            if ( lsTemp != "")
                            {
                                lcRow = new System.Web.UI.WebControls.TableRow();
                                lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                lcRow.Cells[0].Text = "";
                                lcRow.Cells[1].Text = lsTemp;
                                lcTable.Rows.Add(lcRow);

                            }
                           
                        lcRow = new System.Web.UI.WebControls.TableRow();
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells[0].Text = "&nbsp;";
                        lcRow.Cells[1].Text = "";
                        lcTable.Rows.Add(lcRow);

                        // The code rows are shown only in full mode. They require lcProperties to
                        // hold rows.
                        if (lbIsLight == false)
                        {
                            if (lcProperties.Rows.Count > 0)
                            {
                                // ProductCode and UpgradeCode rows are added only when the
                                // property exists. The SummaryRevision row below is always added
                                // in this branch, even if its value is empty.
                                lcRows = lcProperties.Select("Property='ProductCode'");
                                if (lcRows.Length != 0)
                                {
                                    lcRow = new System.Web.UI.WebControls.TableRow();
                                    lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                    lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                    lcRow.Cells[0].Text = "<div style=\"height:20px; overflow:hidden;\">ProductCode</div>";
                                    lcRow.Cells[1].Text = "<div style=\"height:20px; overflow:hidden;\">" + System.Web.HttpUtility.HtmlEncode(lcRows[0]["Value"].ToString()) + "</div>";
                                    lcTable.Rows.Add(lcRow);
                                }
                                lcRows = lcProperties.Select("Property='UpgradeCode'");
                                if (lcRows.Length != 0)
                                {
                                    lcRow = new System.Web.UI.WebControls.TableRow();
                                    lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                    lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                    lcRow.Cells[0].Text = "<div style=\"height:20px; overflow:hidden;\">UpgradeCode</div>";
                                    lcRow.Cells[1].Text = "<div style=\"height:20px; overflow:hidden;\">" + System.Web.HttpUtility.HtmlEncode(lcRows[0]["Value"].ToString()) + "</div>";
                                    lcTable.Rows.Add(lcRow);
                                }

                                string lsSummaryRevision = "";
                                if (lcSummary != null)
                                {
                                    // RevisionNumber comes from the MSI summary table, which may
                                    // be absent. In that case the value stays empty.
                                    lcRows = lcSummary.Select("Summary='RevisionNumber'");
                                    if (lcRows.Length != 0)
                                    {
                                        lsSummaryRevision = lcRows[0]["Value"].ToString();
                                    }
                                }

                                lcRow = new System.Web.UI.WebControls.TableRow();
                                lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                lcRow.Cells[0].Text = "<div style=\"height:20px; overflow:hidden;\">SummaryRevision</div>";
                                lcRow.Cells[1].Text = "<div style=\"height:20px; overflow:hidden;\">" + System.Web.HttpUtility.HtmlEncode(lsSummaryRevision) + "</div>";
                                lcTable.Rows.Add(lcRow);
                            }
                            lcRow = new System.Web.UI.WebControls.TableRow();
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells[0].Text = "FragmentsCode";
                            // FragmentsCode shows the package identifier upper-cased in braces.
                            // For example, "abc" becomes "{ABC}".
                            lcRow.Cells[1].Text = "{" + lsPackageId.ToUpper() + "}";
                            lcTable.Rows.Add(lcRow);

                            lcRow = new System.Web.UI.WebControls.TableRow();
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells[0].Text = "&nbsp;";
                            lcRow.Cells[1].Text = "";
                            lcTable.Rows.Add(lcRow);
                        }

                        if (lcProperties.Rows.Count > 0)
                        {
                            lcRow = new System.Web.UI.WebControls.TableRow();
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells[0].Text = "&nbsp;";
                            lcRow.Cells[1].Text = "";
                            lcTable.Rows.Add(lcRow);

                            string lsLink = "";
                            lcRows = lcProperties.Select("Property='ARPHELPLINK'");
                            if (lcRows.Length != 0)
                            {
                                lsLink = lcRows[0]["Value"].ToString();
                            }
                            lcRows = lcProperties.Select("Property='ARPCONTACT'");
                            if (lcRows.Length != 0)
                            {
                                if (lcRows[0]["Value"].ToString().Trim() != "")
                                {
                                    if ( lcRows[0]["Value"].ToString().StartsWith("http://") )
                                    {
                                        lsLink = lcRows[0]["Value"].ToString();
                                    }
                                }
                            }
                            if (lsLink != "")
                            {
                                lcRow = new System.Web.UI.WebControls.TableRow();
                                lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                lcRow.Cells[0].Text = "<div style=\"height:20px; overflow:hidden;\">Link</div>";
                                string lsLinkText = System.Web.HttpUtility.HtmlEncode(lsLink);
                                // The text is always HTML-encoded. It becomes an anchor, with the
                                // href attribute-encoded and opening in a new window, only when
                                // IsLinkTarget accepts it; otherwise it is shown as plain text.
                                lcRow.Cells[1].Text = "<div style=\"height:20px; overflow:hidden;\">" + (IsLinkTarget(lsLink) ? "<a href=\"" + System.Web.HttpUtility.HtmlAttributeEncode(lsLink) + "\" target=\"_new\">" + lsLinkText + "</a>" : lsLinkText) + "</div>";
                                lcTable.Rows.Add(lcRow);
                            }
                            lcRow = new System.Web.UI.WebControls.TableRow();
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            // This closing spacer has a single cell spanning both columns, unlike
                            // the two-cell spacers elsewhere.
                            lcRow.Cells[0].ColumnSpan = 2;
                            lcRow.Cells[0].Text = "&nbsp;";
                            lcTable.Rows.Add(lcRow);

                        }
                        {
                            //Gruppenzuordnungen
                            int i = 0;
                            // Each group relation of the package produces one row. Only the first
                            // row carries the "Groups" label; the counter i leaves the label cell
                            // blank for the rest.
                            foreach (DataRow lcRowGroup in lcDB.GetDataTable("SELECT [cus_GroupsRelation].*, [cus_Groups].[sGroupTitle], [cus_Groups].[sColor] FROM [cus_GroupsRelation] JOIN [cus_Groups] ON [cus_GroupsRelation].[group_id]=[cus_Groups].[group_id] WHERE [package_id]='" + EscapeSqlLiteral(lsPackageId) + "'",true).Rows)
                            {
                                lcRow = new System.Web.UI.WebControls.TableRow();
                                lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                if (i == 0)
                                {
                                    lcRow.Cells[0].Text = "Groups";
                                }
                                else
                                {
                                    lcRow.Cells[0].Text = "&nbsp;";
                                }
                                // The group colour is placed as stored into a CSS
                                // background-color, drawing a 10px swatch before the title. The
                                // title is also inserted without encoding.
                                lcRow.Cells[1].Text = "<div style=\"float:left; width:10px; background-color:" + lcRowGroup["sColor"].ToString() + ";\">&nbsp;</div>&nbsp;" + lcRowGroup["sGroupTitle"].ToString();
                                lcTable.Rows.Add(lcRow);
                                i++;
                            }

                            // A DBNull architecture_id turns into an empty string through
                            // ToString, so packages without an architecture skip the lookup.
                            if (lcTableData.Rows[0]["architecture_id"].ToString() != "")
                            {
                                DataTable lcTable2 = lcDB.GetDataTable("SELECT * FROM [ele_CodeArchitecture] WHERE [architecture_id]='" + EscapeSqlLiteral(lcTableData.Rows[0]["architecture_id"].ToString()) + "'",true);
                                if (lcTable2.Rows.Count > 0)
                                {
                                    lcRow = new System.Web.UI.WebControls.TableRow();
                                    lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                    lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                    lcRow.Cells[0].Text = "<div style=\"height:20px; overflow:hidden;\">Architecture</div>";
                                    // The architecture image name is built from the title, as
                                    // "arch" + sArchitectureTitle + "_16.png".
                                    lcRow.Cells[1].Text = "<div style=\"height:20px; overflow:hidden; position:relative; float:left;\"><img src=\"" + lsWebImageRoot + "arch" + lcTable2.Rows[0]["sArchitectureTitle"].ToString() + "_16.png\" /></div><div style=\"height:20px; overflow:hidden; position:relative; float:left;\">&nbsp;" + lcTable2.Rows[0]["sArchitectureTitle"].ToString() + "</div>";
                                    lcTable.Rows.Add(lcRow);
                                }
                            }
                            if (lcTableData.Rows[0]["origin_id"].ToString() != "")
                            {
                                DataTable lcTable2 = lcDB.GetDataTable("SELECT * FROM [cus_Origin] WHERE [origin_id]='" + EscapeSqlLiteral(lcTableData.Rows[0]["origin_id"].ToString()) + "'",true);
                                if (lcTable2.Rows.Count > 0)
                                {
                                    lcRow = new System.Web.UI.WebControls.TableRow();
                                    lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                    lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                    // A found origin gives two rows: the image and title under
                                    // "Guideline", then the description in parentheses. The second
                                    // row has a transparent image so its text lines up with the
                                    // title above.
                                    lcRow.Cells[0].Text = "<div style=\"height:20px; overflow:hidden;\">Guideline</div>";
                                    lcRow.Cells[1].Text = "<div style=\"height:20px; overflow:hidden; position:relative; float:left;\"><img src=\"" + lsWebImageRoot + lcTable2.Rows[0]["sImage"].ToString() + "\" /></div><div style=\"height:20px; overflow:hidden; position:relative; float:left;\">&nbsp;" + lcTable2.Rows[0]["sOriginTitle"].ToString() + "</div>";
                                    lcTable.Rows.Add(lcRow);
                                    lcRow = new System.Web.UI.WebControls.TableRow();
                                    lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                    lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                    lcRow.Cells[0].Text = "";
                                    lcRow.Cells[1].Text = "<div style=\"height:20px; overflow:hidden; position:relative; float:left;\"><img src=\"" + lsWebImageRoot + "transparent.png\" /></div><div style=\"height:20px; overflow:hidden; position:relative; float:left;\">&nbsp;(" + lcTable2.Rows[0]["sDescription"].ToString() + ")</div>";
                                    lcTable.Rows.Add(lcRow);
                                }
                            }
                            lcRow = new System.Web.UI.WebControls.TableRow();
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells[0].Text = "&nbsp;";
                            lcRow.Cells[1].Text = "";
                            lcTable.Rows.Add(lcRow);

                            // The same workflow_id is looked up in two tables, the built-in
                            // ele_CodeWorkflow and the custom cus_CodeWorkflow. If both match, two
                            // Status rows appear.
                            if (lcTableData.Rows[0]["workflow_id"].ToString() != "")
                            {
                                DataTable lcTable2 = lcDB.GetDataTable("SELECT * FROM [ele_CodeWorkflow] WHERE [workflow_id]='" + EscapeSqlLiteral(lcTableData.Rows[0]["workflow_id"].ToString()) + "'",true);
                                if (lcTable2.Rows.Count > 0)
                                {
                                    lcRow = new System.Web.UI.WebControls.TableRow();
                                    lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                    lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                    lcRow.Cells[0].Text = "<div style=\"height:20px; overflow:hidden;\">Status</div>";
                                    // The icon index is iOrder divided by 100 with integer
                                    // division, so an iOrder of 250 gives workflow2_16.png. The
                                    // cast requires iOrder to be stored as an int.
                                    lcRow.Cells[1].Text = "<div style=\"height:20px; overflow:hidden; position:relative; float:left;\"><img src=\"" + lsWebImageRoot + "workflow" + (((int)lcTable2.Rows[0]["iOrder"]) / 100).ToString() + "_16.png\" /></div><div style=\"height:20px; overflow:hidden; position:relative; float:left;\">&nbsp;" + lcTable2.Rows[0]["sStatusTitle"].ToString() + "</div>";
                                    lcTable.Rows.Add(lcRow);
                                }
                                lcTable2 = lcDB.GetDataTable("SELECT * FROM [cus_CodeWorkflow] WHERE [customworkflow_id]='" + EscapeSqlLiteral(lcTableData.Rows[0]["workflow_id"].ToString()) + "'",true);
                                if (lcTable2.Rows.Count > 0)
                                {
                                    lcRow = new System.Web.UI.WebControls.TableRow();
                                    lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                    lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                                    lcRow.Cells[0].Text = "<div style=\"height:20px; overflow:hidden;\">Status</div>";
                                    lcRow.Cells[1].Text = "<div style=\"height:20px; overflow:hidden; position:relative; float:left;\"><img src=\"" + lsWebImageRoot + lcTable2.Rows[0]["sImage"].ToString() + "\" /></div><div style=\"height:20px; overflow:hidden; position:relative; float:left;\">&nbsp;" + lcTable2.Rows[0]["sStatusTitle"].ToString() + "</div>";
                                    lcTable.Rows.Add(lcRow);
                                }


                            }
                            lcRow = new System.Web.UI.WebControls.TableRow();
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells[0].Text = "&nbsp;";
                            lcRow.Cells[1].Text = "";
                            lcTable.Rows.Add(lcRow);
                        }
                    }
                    // Owner rows come from the meta rows, so a wrapper can list owners of its
                    // children too. Each one adds an Owner row and a spacer row.
                    foreach (DataRow lcRowProperties in lcTableProperties.Select("sName='owner'"))
                    {
                        try
                        {
                            string lsOwner = "";
                            string lsOwnerImage = lsWebImageRoot + "transparent.png";
                            // The picture is checked on the file system under lsFSUsersFolder but
                            // linked through the web path lsWebUsersRoot. The transparent image is
                            // used when the file is missing.
                            if (System.IO.File.Exists(lsFSUsersFolder + lcRowProperties["sValue"].ToString() + ".png"))
                            {
                                lsOwnerImage = lsWebUsersRoot + lcRowProperties["sValue"].ToString() + ".png";
                            }
                            // The display name comes from the caller's user table and stays empty
                            // when no UserId matches.
                            DataRow[] lcUserRows = loUserTable.Select("UserId='" + EscapeSqlLiteral(lcRowProperties["sValue"].ToString()) + "'");
                            if (lcUserRows.Length != 0)
                            {
                                lsOwner = lcUserRows[0]["DisplayName"].ToString();
                            }

                            lcRow = new System.Web.UI.WebControls.TableRow();
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells[0].Text = "<div style=\"height:20px; overflow:hidden;\">Owner</div>";
                            lcRow.Cells[1].Text = "<div style=\"height:20px; overflow:hidden; position:relative; float:left;\"><img src=\"" + lsOwnerImage + "\" width=\"16\" height=\"20\" /></div><div style=\"height:20px; overflow:hidden; position:relative; float:left;\">&nbsp;" + lsOwner + "</div>";
                            lcTable.Rows.Add(lcRow);
                            lcRow = new System.Web.UI.WebControls.TableRow();
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells[0].Text = "&nbsp;";
                            lcRow.Cells[1].Text = "";
                            lcTable.Rows.Add(lcRow);
                        }
                        catch
                        {
                        }
                    }
                    // Each custom field adds one row. The name goes in as stored and the resolved
                    // shelper_value is HTML-encoded, followed by one spacer after the whole block.
                    if (lcCustomFields.Rows.Count > 0)
                    {
                        foreach (DataRow lcRowProperties in lcCustomFields.Rows)
                        {
                            lcRow = new System.Web.UI.WebControls.TableRow();
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells[0].Text = lcRowProperties["sName"].ToString();
                            lcRow.Cells[1].Text = System.Web.HttpUtility.HtmlEncode(lcRowProperties["shelper_value"].ToString());
                            lcTable.Rows.Add(lcRow);
                        }
                        lcRow = new System.Web.UI.WebControls.TableRow();
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells[0].Text = "&nbsp;";
                        lcRow.Cells[1].Text = "";
                        lcTable.Rows.Add(lcRow);
                    }

                    if (lcCrawler.Rows.Count > 0)
                    {

                        lcRow = new System.Web.UI.WebControls.TableRow();
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells[0].Text = "Path";
                        // The first crawler row's full file name is split in two. For example,
                        // "C:\pkgs\app\setup.msi" shows "C:\pkgs\app" under Path and "setup.msi"
                        // under Filename.
                        lcRow.Cells[1].Text = System.Web.HttpUtility.HtmlEncode(System.IO.Path.GetDirectoryName(lcCrawler.Rows[0]["sFullFileName"].ToString())); 
                        lcTable.Rows.Add(lcRow);
                        lcRow = new System.Web.UI.WebControls.TableRow();
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells[0].Text = "Filename";
                        lcRow.Cells[1].Text = System.Web.HttpUtility.HtmlEncode(System.IO.Path.GetFileName(lcCrawler.Rows[0]["sFullFileName"].ToString()));
                        lcTable.Rows.Add(lcRow);

                        lcRow = new System.Web.UI.WebControls.TableRow();
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                        lcRow.Cells[0].Text = "&nbsp;";
                        lcRow.Cells[1].Text = "";
                        lcTable.Rows.Add(lcRow);
                    }

                    // Each datelastmodify meta row adds a Modify Date row and a spacer. This loop
                    // reads the column "Value", while the other meta lookups read "sValue".
                    foreach (DataRow lcRowProperties in lcTableProperties.Select("sName='datelastmodify'"))
                    {
                        try
                        {
                            lcRow = new System.Web.UI.WebControls.TableRow();
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells[0].Text = "<div style=\"height:20px; overflow:hidden;\">Modify Date</div>";
                            lcRow.Cells[1].Text = "<div style=\"height:20px; overflow:hidden; position:relative; float:left;\">&nbsp;" + System.Web.HttpUtility.HtmlEncode(lcRowProperties["Value"].ToString()) + "</div>";
                            lcTable.Rows.Add(lcRow);
                            lcRow = new System.Web.UI.WebControls.TableRow();
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                            lcRow.Cells[0].Text = "&nbsp;";
                            lcRow.Cells[1].Text = "";
                            lcTable.Rows.Add(lcRow);
                        }
                        catch
                        {
                        }
                    }
                    // The local references are cleared once all rows are built, before the
                    // connection is switched off.
                    lcProperties = null;
                    lcSummary = null;
                }
            }
            lcDB.Connected = false;
            // The table is rendered last, into the same writer as the heading and status image, so
            // it follows them in the returned text.
            lcTable.RenderControl(lcHTMLWriter);
            lcString = null;
            return lcText.ToString();
        }


        /// <summary>
        /// IsLinkTarget decides whether a link value may be rendered as an anchor. Values that
        /// cannot be parsed as a URI return false.
        /// </summary>
        private static bool IsLinkTarget(string lsLink)
        {
            Uri loUri;
            // The value is trimmed before parsing. RelativeOrAbsolute means a value without a
            // scheme can still parse as a relative reference.
            if (!Uri.TryCreate(lsLink.Trim(), UriKind.RelativeOrAbsolute, out loUri))
            {
                return false;
            }
            if (!loUri.IsAbsoluteUri)
            {
                // A relative reference is accepted only when the untrimmed text contains no colon
                // at all. "help/index.html" passes, while any text with a colon that still parsed
                // as relative is rejected.
                return lsLink.IndexOf(':') < 0;
            }
            // Absolute URIs are accepted only for the http, https, ftp and mailto schemes.
            // Anything else, such as a file: URI, is shown as plain text.
            return loUri.Scheme == Uri.UriSchemeHttp || loUri.Scheme == Uri.UriSchemeHttps || loUri.Scheme == Uri.UriSchemeFtp || loUri.Scheme == Uri.UriSchemeMailto;
        }
    }
}
