/*
 * Lays out a shortcut tree on a grid, builds an HTML dependency graph for a package, and gathers
 * compatibility findings and shim candidates from the database. GetShortcuts_Order assigns row
 * positions to the rows of a caller-supplied matrix table in place and recurses through
 * GetShortcuts_Order_SubDirectory one column level at a time. GetGraphDependencies fills a fixed
 * 18 by 38 web table and places boxes through GetGraphDependencies_DrawBox before rendering it to
 * a string. The two GetCompatibilityCalculated methods run the same wrapper expansion and log
 * query, returning a DataTable or an HTML fragment, and report a final severity through a ref
 * parameter. The database methods switch lcDB.Connected on before querying, and most switch it off
 * before returning.
 */
using System;
using OfficeOpenXml;
using OfficeOpenXml.DataValidation;
using OfficeOpenXml.DataValidation.Contracts;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Net.Http.Headers;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web.Script.Serialization;
using System.Web.Routing;
using System.Data.Common;

namespace elements
{
    public partial class clsReport
    {


        /// <summary>
        /// Assigns an iY row to every matrix row with iX greater than 0; iX is the tree depth and
        /// iY the output row. Level 1 entries get consecutive rows starting at liMinY, and each
        /// directory hands the numbering to the recursive helper so its contents fill the rows
        /// below it.
        /// </summary>
        private void GetShortcuts_Order(System.Data.DataTable loMatrixTable)
        {
            clsString lcString = new clsString();
            int liX = 1;
            int liMaxX = 0;
            int liMinY = 0;
            try
            {
                // liMaxX is the deepest column in use and liMinY is the smallest iY found at that
                // depth. On an empty table, or a value that cannot be cast to int, the exception
                // is swallowed and both stay 0.
                liMaxX = (int)loMatrixTable.Select("", "iX DESC")[0]["iX"];
                liMinY = (int)loMatrixTable.Select("iX=" + liMaxX.ToString(), "iY ASC")[0]["iY"];
            }
            catch
            {

            }


            // Clears every placed row to -1 first, so a row that the walk below never reaches
            // keeps -1 rather than a stale position.
            foreach (System.Data.DataRow loDataRow in loMatrixTable.Select("iX>0"))
            {
                loDataRow["iY"] = -1;
            }

            int liY = liMinY;
            // Directories sort before files, then names sort alphabetically. The same order is
            // used at every level.
            foreach (System.Data.DataRow loDataRow in loMatrixTable.Select("iX=" + liX.ToString(), "iIsDirectory DESC, sText ASC"))
            {
                loDataRow["iY"] = liY;
                if (loDataRow["iIsDirectory"].ToString() == "1")
                {
                    // Directories get a top border so each group is visually separated in the
                    // grid.
                    loDataRow["iTopBorder"] = 1;
                    string lsActualParent = "";
                    lsActualParent = loDataRow["sText"].ToString();
                    // The helper returns the next free row after the directory's subtree, and that
                    // becomes the row for the next level 1 entry. A directory with children
                    // therefore does not advance liY by itself. Example: a directory at row 0 with
                    // two files returns 2, so the next sibling lands on row 2.
                    liY = GetShortcuts_Order_SubDirectory(lsActualParent, loMatrixTable, 2, liY, liMaxX);
                }
                else
                {
                    liY++;
                }
            }
        }

        /// <summary>
        /// Places the children of lsActualParent found at column liStartX and returns the highest
        /// row reached. Each directory child recurses one column deeper. With an empty parent name,
        /// or no children, it returns liY unchanged.
        /// </summary>
        private int GetShortcuts_Order_SubDirectory(string lsActualParent, System.Data.DataTable loMatrixTable, int liStartX, int liY, int liMaxX)
        {
            clsString lcString = new clsString();
            int liCurrentY = liY;
            int liMaxY = liY;
            int liNumSubs = 0;
            if (lsActualParent != "")
            {
                System.Data.DataRow[] loDataRows;

                // Children are matched on both column and parent name. The name passes through
                // RemoveHighComma before it is quoted into the Select filter.
                loDataRows = loMatrixTable.Select("iX=" + liStartX.ToString() + " AND [sParent]='" + lcString.RemoveHighComma(lsActualParent, true) + "'", "iIsDirectory DESC, sText ASC");
                liY = liCurrentY;
                if (loDataRows.Length > 0)
                {
                    liNumSubs = 0;
                    foreach (System.Data.DataRow loDataRow in loDataRows)
                    {
                        if (loDataRows[0]["iIsDirectory"].ToString() == "1")
                        {
                            // Directory branch: the row goes on liMaxY, the lowest row not yet
                            // taken by earlier siblings' subtrees. Setting liY to the returned
                            // value minus one makes the increment below land just under the
                            // subtree.
                            loDataRow["iY"] = liMaxY;
                            liMaxY = GetShortcuts_Order_SubDirectory(loDataRow["sText"].ToString(), loMatrixTable, liStartX + 1, liMaxY, liMaxX);
                            liY = liMaxY - 1;
                        }
                        else
                        {
                            // File branch: the row takes the running liY, so the first child
                            // shares the parent's row, one column to the right.
                            loDataRow["iY"] = liY;
                        }
                        // The first child of each group and every directory get a top border.
                        // Plain files after the first stay borderless so they read as one block.
                        if (loDataRow["iIsDirectory"].ToString() == "1" || liNumSubs == 0)
                        {
                            loDataRow["iTopBorder"] = 1;
                        }
                        liY++;
                        // liMaxY tracks the lowest row used so far. Example: starting at 5 with
                        // two files, the rows are 5 and 6 and the method returns 7.
                        if (liY > liMaxY)
                        {
                            liMaxY = liY;
                        }
                        liNumSubs++;
                    }
                    liY--;
                }
            }
            lcString = null;
            return liMaxY;
        }

        /// <summary>
        /// Merges severities: the largest of the first three wins, floored at 0 so negative inputs
        /// are ignored. Any liSeverityUser other than -1 replaces that result even when it is
        /// lower. Example: (2, 3, 1, -1) returns 3, while (2, 3, 1, 0) returns 0.
        /// </summary>
        public int GetCompatibilityFinal(int liSeverityMicrosoft, int liSeverityFragments, int liSeverityCalculated, int liSeverityUser)
        {
            int liReturn = 0;
            if (liSeverityMicrosoft > liReturn) liReturn = liSeverityMicrosoft;
            if (liSeverityFragments > liReturn) liReturn = liSeverityFragments;
            if (liSeverityCalculated > liReturn) liReturn = liSeverityCalculated;
            if (liSeverityUser != -1) liReturn = liSeverityUser;
            return liReturn;
        }

        /// <summary>
        /// Draws the package lsPackageIds[0] and its related packages as boxes on an 18 row by 38
        /// column HTML table and returns the rendered markup. Only the first id in the array is
        /// used. Each query on ele_Dependency selects a fixed dependencytype_id, and each kind of
        /// relation has its own slots on the grid.
        /// </summary>
        public string GetGraphDependencies(string[] lsPackageIds, elements.clsDB lcDB, string lsWebImageRoot)
        {
            lcDB.Connected = true;
            System.Text.StringBuilder loStringBuilder = new System.Text.StringBuilder();
            System.Web.UI.HtmlTextWriter loHtmlTextWriter = new System.Web.UI.HtmlTextWriter(new System.IO.StringWriter(loStringBuilder));

            System.Web.UI.WebControls.Table loTable = new System.Web.UI.WebControls.Table();

            loTable.Style.Add("margin", "0px");
            loTable.Style.Add("padding", "0px");
            loTable.Style.Add("border-collapse", "collapse");
            loTable.Style.Add("border-spacing", "0px");

            System.Web.UI.WebControls.TableCell loCell;
            System.Web.UI.WebControls.TableRow loRow;
            string lsHeadline = "";
            // Every cell starts as a 16 by 14 pixel non-breaking space, so unused grid positions
            // still keep their size when rendered.
            for (int liRow = 0; liRow < 18; liRow++)
            {
                loRow = new System.Web.UI.WebControls.TableRow();
                for (int liColumn = 0; liColumn < 38; liColumn++)
                {
                    loRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
                }
                for (int liColumn = 0; liColumn < 38; liColumn++)
                {
                    loRow.Cells[liColumn].Text = "&nbsp;";
                    loRow.Cells[liColumn].Height = 14;
                    loRow.Cells[liColumn].Width = 16;
                    loRow.Cells[liColumn].HorizontalAlign = System.Web.UI.WebControls.HorizontalAlign.Center;
                    loRow.Cells[liColumn].VerticalAlign = System.Web.UI.WebControls.VerticalAlign.Middle;
                    if ((liRow / (double)2) == System.Convert.ToInt32(liRow / (double)2))
                    {
                        if ((liColumn / (double)2) == System.Convert.ToInt32(liColumn / (double)2))
                        {
                        }
                    }
                    else
                    {
                        if ((liColumn / (double)2) == System.Convert.ToInt32(liColumn / (double)2))
                        {
                        }
                    }

                }

                loTable.Rows.Add(loRow);
            }

            System.Data.DataTable loPackageTable = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + EscapeSqlValue(lsPackageIds[0]) + "'", true);
            if (loPackageTable.Rows.Count > 0)
            {
                // The box label is manufacturer, product name and version joined by spaces. When a
                // lookup returns no row, lsHeadline keeps whatever value it held before.
                lsHeadline = loPackageTable.Rows[0]["sManufacturer"].ToString() + " " + loPackageTable.Rows[0]["sProductName"].ToString() + " " + loPackageTable.Rows[0]["sProductVersion"].ToString();
            }
            // The main package box is six columns wide, spanning columns 16 to 21 and rows 9 to 10
            // in the centre of the grid.
            GetGraphDependencies_DrawBox(ref loTable, 6, 16, 9, lsHeadline, System.Drawing.Color.White);

            bool lbHasParent = false;
            System.Data.DataTable loParentPackageTable;
            loPackageTable = lcDB.GetDataTable("SELECT * FROM [ele_Dependency] WHERE [packagechild_id]='" + EscapeSqlValue(lsPackageIds[0]) + "' AND ([dependencytype_id]='66afedb4-51f2-4c7a-8606-530f3e95d4b5')", true);
            if (loPackageTable.Rows.Count > 0)
            {
                // lbHasParent later pushes the boxes of the last query down, from row 12 to row
                // 15, so they do not collide with this box.
                lbHasParent = true;
                loParentPackageTable = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + EscapeSqlValue(loPackageTable.Rows[0]["package_id"].ToString()) + "'", true);
                if (loParentPackageTable.Rows.Count > 0)
                {
                    lsHeadline = loParentPackageTable.Rows[0]["sManufacturer"].ToString() + " " + loParentPackageTable.Rows[0]["sProductName"].ToString() + " " + loParentPackageTable.Rows[0]["sProductVersion"].ToString();
                }
                // This box sits directly below the main one, at rows 12 to 13. The image in row 11
                // joins the two boxes.
                GetGraphDependencies_DrawBox(ref loTable, 6, 16, 12, lsHeadline, System.Drawing.Color.WhiteSmoke);

                loCell = loTable.Rows[11].Cells[18];
                loCell.ColumnSpan = 2;
                loCell.Text = "<img src=\"" + lsWebImageRoot + "dependency_up.png\" />";
                // The image cell spans columns 18 and 19, so cell 19 is hidden to keep the row at
                // 38 rendered columns.
                loTable.Rows[11].Cells[18 + 1].Visible = false;
            }

            bool lbHasAppend = false;
            int liDependencyCounter = 0;
            // This type matches the package on either side of the relation. For each row, the
            // package on the other side is looked up below.
            loPackageTable = lcDB.GetDataTable("SELECT * FROM [ele_Dependency] WHERE ([package_id]='" + EscapeSqlValue(lsPackageIds[0]) + "' OR [packagechild_id]='" + EscapeSqlValue(lsPackageIds[0]) + "') AND [dependencytype_id]='70ddbb12-eda5-46e8-8948-ca168857cbd5'", true);

            foreach (System.Data.DataRow loPackageRow in loPackageTable.Rows)
            {
                System.Data.DataTable loPackageHead = new System.Data.DataTable();
                // If neither id equals the main package, the packagechild_id lookup runs second
                // and its result is the one that is used.
                if (loPackageRow["package_id"].ToString() != lsPackageIds[0])
                    loPackageHead = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + EscapeSqlValue(loPackageRow["package_id"].ToString()) + "'", true);
                if (loPackageRow["packagechild_id"].ToString() != lsPackageIds[0])
                    loPackageHead = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + EscapeSqlValue(loPackageRow["packagechild_id"].ToString()) + "'", true);

                if (loPackageHead.Rows.Count > 0)
                {
                    lsHeadline = loPackageHead.Rows[0]["sManufacturer"].ToString() + " " + loPackageHead.Rows[0]["sProductName"].ToString() + " " + loPackageHead.Rows[0]["sProductVersion"].ToString();
                }
                // Up to six slots alternate between the left edge (column 1) and the right edge
                // (column 31), at rows 9, 11 and 7. Any further relations are counted but not
                // drawn.
                switch (liDependencyCounter)
                {
                    case 0:
                        GetGraphDependencies_DrawBox(ref loTable, 6, 1, 9, lsHeadline, System.Drawing.Color.FromArgb(255, 207, 124));
                        break;
                    case 1:
                        GetGraphDependencies_DrawBox(ref loTable, 6, 31, 9, lsHeadline, System.Drawing.Color.FromArgb(255, 207, 124));
                        break;
                    case 2:
                        GetGraphDependencies_DrawBox(ref loTable, 6, 1, 11, lsHeadline, System.Drawing.Color.FromArgb(255, 207, 124));
                        break;
                    case 3:
                        GetGraphDependencies_DrawBox(ref loTable, 6, 31, 11, lsHeadline, System.Drawing.Color.FromArgb(255, 207, 124));
                        break;
                    case 4:
                        GetGraphDependencies_DrawBox(ref loTable, 6, 1, 7, lsHeadline, System.Drawing.Color.FromArgb(255, 207, 124));
                        break;
                    case 5:
                        GetGraphDependencies_DrawBox(ref loTable, 6, 31, 7, lsHeadline, System.Drawing.Color.FromArgb(255, 207, 124));
                        break;

                }
                liDependencyCounter++;//number of elements next to this package

            }
            // Rows where the main package is package_id for this type are drawn above the main
            // box.
            loPackageTable = lcDB.GetDataTable("SELECT * FROM [ele_Dependency] WHERE ([package_id]='" + EscapeSqlValue(lsPackageIds[0]) + "' AND [dependencytype_id]='1c0fd4ec-9b55-4119-92c8-9c9f6a34a72d')", true);
            liDependencyCounter = 0;
            foreach (System.Data.DataRow loPackageRow in loPackageTable.Rows)
            {
                System.Data.DataTable loPackageHead = new System.Data.DataTable();
                if (loPackageRow["package_id"].ToString() != lsPackageIds[0])
                    loPackageHead = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + EscapeSqlValue(loPackageRow["package_id"].ToString()) + "'", true);
                if (loPackageRow["packagechild_id"].ToString() != lsPackageIds[0])
                    loPackageHead = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + EscapeSqlValue(loPackageRow["packagechild_id"].ToString()) + "'", true);
                if (loPackageHead.Rows.Count > 0)
                {
                    lsHeadline = loPackageHead.Rows[0]["sManufacturer"].ToString() + " " + loPackageHead.Rows[0]["sProductName"].ToString() + " " + loPackageHead.Rows[0]["sProductVersion"].ToString();
                }
                int liYAdd = 6;
                // lbHasAppend stays false in this method, so these boxes use row 6.
                if (lbHasAppend)
                    liYAdd = 3;
                // The first box is centred at column 16 and gets a connector image two rows below
                // its top, at row 8. Later boxes spread outwards: columns 9 and 23, then 2 and 30.
                // A sixth or later relation is not drawn.
                switch (liDependencyCounter)
                {
                    case 0:
                        GetGraphDependencies_DrawBox(ref loTable, 6, 16, liYAdd, lsHeadline, System.Drawing.Color.WhiteSmoke);
                        loCell = loTable.Rows[liYAdd + 2].Cells[18];
                        loCell.ColumnSpan = 2;
                        loCell.Text = "<img src=\"" + lsWebImageRoot + "dependency_up.png\" />";
                        loTable.Rows[liYAdd + 2].Cells[18 + 1].Visible = false;
                        break;
                    case 1:
                        GetGraphDependencies_DrawBox(ref loTable, 6, 9, liYAdd, lsHeadline, System.Drawing.Color.WhiteSmoke);
                        break;
                    case 2:
                        GetGraphDependencies_DrawBox(ref loTable, 6, 23, liYAdd, lsHeadline, System.Drawing.Color.WhiteSmoke);
                        break;
                    case 3:
                        GetGraphDependencies_DrawBox(ref loTable, 6, 2, liYAdd, lsHeadline, System.Drawing.Color.WhiteSmoke);
                        break;
                    case 4:
                        GetGraphDependencies_DrawBox(ref loTable, 6, 30, liYAdd, lsHeadline, System.Drawing.Color.WhiteSmoke);
                        break;
                }
                liDependencyCounter++;//number of elements next to this package

            }

            liDependencyCounter = 0;
            // The same type with the main package as packagechild_id is drawn below the main box.
            loPackageTable = lcDB.GetDataTable("SELECT * FROM [ele_Dependency] WHERE ([packagechild_id]='" + EscapeSqlValue(lsPackageIds[0]) + "' AND [dependencytype_id]='1c0fd4ec-9b55-4119-92c8-9c9f6a34a72d')", true);
            foreach (System.Data.DataRow loPackageRow in loPackageTable.Rows)
            {
                System.Data.DataTable loPackageHead = new System.Data.DataTable();
                if (loPackageRow["package_id"].ToString() != lsPackageIds[0])
                    loPackageHead = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + EscapeSqlValue(loPackageRow["package_id"].ToString()) + "'", true);
                if (loPackageRow["packagechild_id"].ToString() != lsPackageIds[0])
                    loPackageHead = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + EscapeSqlValue(loPackageRow["packagechild_id"].ToString()) + "'", true);
                if (loPackageHead.Rows.Count > 0)
                {
                    lsHeadline = loPackageHead.Rows[0]["sManufacturer"].ToString() + " " + loPackageHead.Rows[0]["sProductName"].ToString() + " " + loPackageHead.Rows[0]["sProductVersion"].ToString();
                }
                // Row 12 sits just under the main box. When the box from the first query already
                // occupies rows 12 to 13, row 15 is used instead.
                int liYAdd = 12;
                if (lbHasParent)
                    liYAdd = 15;
                switch (liDependencyCounter)
                {
                    case 0:
                        GetGraphDependencies_DrawBox(ref loTable, 6, 16, liYAdd, lsHeadline, System.Drawing.Color.WhiteSmoke);
                        // The connector goes in the row just above the box: row 11, or row 14 when
                        // it sits under the box from the first query.
                        loCell = loTable.Rows[liYAdd - 1].Cells[18];
                        loCell.ColumnSpan = 2;
                        loCell.Text = "<img src=\"" + lsWebImageRoot + "dependency_up.png\" />";
                        loTable.Rows[liYAdd - 1].Cells[18 + 1].Visible = false;
                        break;
                    case 1:
                        GetGraphDependencies_DrawBox(ref loTable, 6, 9, liYAdd, lsHeadline, System.Drawing.Color.WhiteSmoke);
                        break;
                    case 2:
                        GetGraphDependencies_DrawBox(ref loTable, 6, 23, liYAdd, lsHeadline, System.Drawing.Color.WhiteSmoke);
                        break;
                    case 3:
                        GetGraphDependencies_DrawBox(ref loTable, 6, 2, liYAdd, lsHeadline, System.Drawing.Color.WhiteSmoke);
                        break;
                    case 4:
                        GetGraphDependencies_DrawBox(ref loTable, 6, 30, liYAdd, lsHeadline, System.Drawing.Color.WhiteSmoke);
                        break;
                }
                liDependencyCounter++;//number of elements next to this package

            }
            // Adds a 39th cell to row 0 that spans all 18 rows and holds a legend image. The other
            // rows keep 38 cells, and this spanning cell fills the extra column for them.
            loRow = loTable.Rows[0];
            loRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
            loRow.Cells[38].Width = 16;
            loRow.Cells[38].RowSpan = 18;
            loRow.Cells[38].BackColor = System.Drawing.Color.White;
            loRow.Cells[38].Text = "<img src=\"" + lsWebImageRoot + "dependency_order.png\" />";

            loTable.RenderControl(loHtmlTextWriter);
            return loStringBuilder.ToString();
        }
        /// <summary>
        /// Turns the cell at (liRowNumber, liCellNumber) into a box liWidth columns wide and 2 rows
        /// high. It then hides the cells the box covers so the HTML table stays rectangular. The
        /// box must fit the grid: liCellNumber + liWidth can be at most 38 and liRowNumber at most
        /// 16, or the indexing throws.
        /// </summary>
        private void GetGraphDependencies_DrawBox(ref System.Web.UI.WebControls.Table loWebTable, int liWidth, int liCellNumber, int liRowNumber, string lsName, System.Drawing.Color loColor)
        {
            loWebTable.Rows[liRowNumber].Cells[liCellNumber].ColumnSpan = liWidth;
            loWebTable.Rows[liRowNumber].Cells[liCellNumber].RowSpan = 2;
            loWebTable.Rows[liRowNumber].Cells[liCellNumber].BackColor = loColor;
            // The name is HTML-encoded for both the tooltip attribute and the visible text. A
            // fixed height of 32 pixels with hidden overflow keeps long names from growing the
            // row.
            loWebTable.Rows[liRowNumber].Cells[liCellNumber].Text = "<div style=\"height: 32px; max-height: 32px; width: " + (liWidth * 16) + "; overflow: hidden; font-size:10px;\" title=\"" + HttpUtility.HtmlAttributeEncode(lsName) + "\">" + HttpUtility.HtmlEncode(lsName) + "</div>";
            loWebTable.Rows[liRowNumber].Cells[liCellNumber].BorderColor = System.Drawing.Color.DarkGray;
            loWebTable.Rows[liRowNumber].Cells[liCellNumber].BorderWidth = 1;
            loWebTable.Rows[liRowNumber].Cells[liCellNumber].BorderStyle = System.Web.UI.WebControls.BorderStyle.Solid;
            // Example: with width 6 at column 16 and row 9, cells 17 to 21 are hidden on rows 9
            // and 10. Then cell 16 on row 10 is hidden, because the row span covers it.
            for (int liActualCell = 0; liActualCell < (liWidth - 1); liActualCell++)
            {
                loWebTable.Rows[liRowNumber].Cells[liActualCell + liCellNumber + 1].Visible = false;
                loWebTable.Rows[liRowNumber + 1].Cells[liActualCell + liCellNumber + 1].Visible = false;
            }
            loWebTable.Rows[liRowNumber + 1].Cells[liCellNumber].Visible = false;

        }

        /// <summary>
        /// Returns one row per distinct compatibility title for the package, holding the first
        /// severity seen and the old values joined with semicolons. Through liCompatibility it
        /// reports the larger of two values: the highest of those first severities, and either a
        /// stored override or the severity of the last row read.
        /// </summary>
        public System.Data.DataTable GetCompatibilityCalculatedTable(string lsPackageId, elements.clsDB lcDB, string lsWebRoot, string lsClientID, string lsOSID, ref int liCompatibility)
        {
            System.Data.DataTable loReturn = new System.Data.DataTable();
            loReturn.Columns.Add("sTitle", typeof(System.String));
            loReturn.Columns.Add("sOldValue", typeof(System.String));
            loReturn.Columns.Add("iSeverity", typeof(int));

            // Stays -1 when there are no log rows and no usable override.
            liCompatibility = -1;
            lcDB.Connected = true;

            string[] lsPackageIds = new string[] { lsPackageId };

            System.Data.DataTable loMainPackageTable = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + EscapeSqlValue(lsPackageId) + "'", true);
            // A package of type wrapper is measured by its children: their ids come from
            // ele_SyncElements_Wrapper.
            if (loMainPackageTable.Rows.Count > 0 && loMainPackageTable.Rows[0]["sType"].ToString() == "wrapper")
            {
                string lsIdList = "";
                System.Data.DataTable loWrapperTable = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements_Wrapper] WHERE [package_id]='" + EscapeSqlValue(lsPackageId) + "'", true);
                foreach (System.Data.DataRow loWrapperRow in loWrapperTable.Rows)
                {
                    lsIdList += loWrapperRow["child_id"].ToString() + ";";
                }
                if (lsIdList.Length > 0) lsIdList = lsIdList.Substring(0, lsIdList.Length - 1);

                // With no children, lsIdList is empty and Split yields one empty id, so the query
                // also matches package_id ''.
                lsPackageIds = lsIdList.Split(System.Convert.ToChar(";"));
            }

            // The main package id is always in the filter, in front of any child ids. For a
            // non-wrapper package it appears twice.
            string lsSql = "select * from ele_CompatibilityLog join ele_CodeCompatibility ON ele_CodeCompatibility.compatibilitytype_id=ele_CompatibilityLog.compatibilitytype_id where ([package_id]='" + EscapeSqlValue(lsPackageId) + "' OR ";
            foreach (string lsId in lsPackageIds)
            {
                lsSql += "[package_id]='" + EscapeSqlValue(lsId) + "' OR ";
            }
            // Strips the trailing "OR " left by the loop. The trailing space remains, and the
            // closing parenthesis follows it.
            lsSql = lsSql.Substring(0, lsSql.Length - 3);
            // Sorting by title lets the loop below group rows by watching for a change of title.
            lsSql += ") AND [os_id]='" + EscapeSqlValue(lsOSID) + "' ORDER BY [sTitle] ASC, [sOldValue] ASC";
            System.Data.DataTable loCompatibilityTable = lcDB.GetDataTable(lsSql, true);
            int liMaxSeverity = -1;

            string lsOldTitle = "";

            // The first row is a placeholder. The first log row always has a title different from
            // the empty lsOldTitle, so that row replaces it.
            System.Data.DataRow loNewRow = loReturn.NewRow();
            foreach (System.Data.DataRow loCompatibilityRow in loCompatibilityTable.Rows)
            {
                if (lsOldTitle != loCompatibilityRow["sTitle"].ToString())
                {
                    loNewRow = loReturn.NewRow();
                    loNewRow["sTitle"] = loCompatibilityRow["sTitle"].ToString();
                    // Only the first row of each title sets the stored severity and counts towards
                    // liMaxSeverity. The (int) cast requires iSeverity to be a non-null integer.
                    loNewRow["iSeverity"] = (int)loCompatibilityRow["iSeverity"];

                    if (liMaxSeverity < (int)loCompatibilityRow["iSeverity"])
                    {
                        liMaxSeverity = (int)loCompatibilityRow["iSeverity"];
                    }
                }
                try
                {
                    if (loCompatibilityRow["sOldValue"].ToString() != "")
                    {
                        // A new row's sOldValue is DBNull, and DBNull.ToString() gives "", so the
                        // first value starts the list. Example: values x and y under one title
                        // give "x;y;". A title whose values are all empty keeps DBNull.
                        loNewRow["sOldValue"] = loNewRow["sOldValue"]?.ToString() + loCompatibilityRow["sOldValue"].ToString() + ";";
                    }
                }
                catch { }

                if (lsOldTitle != loCompatibilityRow["sTitle"].ToString())
                {
                    // The row is added after its first value has been appended. Later rows with
                    // the same title keep editing the same DataRow object, which is already in the
                    // table.
                    loReturn.Rows.Add(loNewRow);
                }
                lsOldTitle = loCompatibilityRow["sTitle"].ToString();
                // Overwritten on every row, so it ends as the severity of the last row in sort
                // order.
                liCompatibility = (int)loCompatibilityRow["iSeverity"];
            }

            // A meta entry named "sevcal" followed by the OS id replaces that value if its sValue
            // parses as an integer. A value that does not parse is ignored.
            loCompatibilityTable = lcDB.GetDataTable("select * from ele_SyncElements_Meta where [sName]='sevcal" + EscapeSqlValue(lsOSID) + "' AND [package_id]='" + EscapeSqlValue(lsPackageId) + "'", true);
            if (loCompatibilityTable.Rows.Count > 0)
            {
                try
                {
                    liCompatibility = System.Convert.ToInt32(loCompatibilityTable.Rows[0]["sValue"].ToString());
                }
                catch { }
            }

            // Neither the last-row value nor the override can pull the result below the highest
            // severity found.
            if (liMaxSeverity > liCompatibility)
            {
                liCompatibility = liMaxSeverity;
            }

            lcDB.Connected = false;
            return loReturn;
        }


        /// <summary>
        /// Builds the same findings as HTML text: each title in bold, followed by up to four old
        /// values in parentheses. It reports the severity the same way, except that the maximum
        /// here is taken over every row, not only the first row of each title.
        /// </summary>
        public string GetCompatibilityCalculated(string lsPackageId, elements.clsDB lcDB, string lsWebRoot, string lsClientID, string lsOSID, ref int liCompatibility)
        {
            liCompatibility = -1;
            string lsOutput = "";
            lcDB.Connected = true;

            string[] lsPackageIds = new string[] { lsPackageId };
            System.Data.DataTable loMainPackageTable = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + EscapeSqlValue(lsPackageId) + "'", true);
            if (loMainPackageTable.Rows.Count > 0 && loMainPackageTable.Rows[0]["sType"].ToString() == "wrapper")
            {
                string lsIdList = "";
                System.Data.DataTable loWrapperTable = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements_Wrapper] WHERE [package_id]='" + EscapeSqlValue(lsPackageId) + "'", true);
                foreach (System.Data.DataRow loWrapperRow in loWrapperTable.Rows)
                {
                    lsIdList += loWrapperRow["child_id"].ToString() + ";";
                }
                if (lsIdList.Length > 0) lsIdList = lsIdList.Substring(0, lsIdList.Length - 1);

                lsPackageIds = lsIdList.Split(System.Convert.ToChar(";"));
            }

            // Unlike the table variant, the main package id is not added on its own. For a
            // wrapper, only its children's ids are queried.
            string lsSql = "select * from ele_CompatibilityLog join ele_CodeCompatibility ON ele_CodeCompatibility.compatibilitytype_id=ele_CompatibilityLog.compatibilitytype_id where (";
            foreach (string lsId in lsPackageIds)
            {
                lsSql += "[package_id]='" + EscapeSqlValue(lsId) + "' OR ";
            }
            lsSql = lsSql.Substring(0, lsSql.Length - 3);
            lsSql += ") AND [os_id]='" + EscapeSqlValue(lsOSID) + "' ORDER BY [sTitle] ASC, [sOldValue] ASC";
            System.Data.DataTable loCompatibilityTable = lcDB.GetDataTable(lsSql, true);
            int liMaxSeverity = -1;

            int liVaultCounter = 0;
            string lsOldTitle = "";
            foreach (System.Data.DataRow loCompatibilityRow in loCompatibilityTable.Rows)
            {
                if (lsOldTitle != loCompatibilityRow["sTitle"].ToString())
                {
                    lsOutput += "<br /><strong>" + HttpUtility.HtmlEncode(loCompatibilityRow["sTitle"].ToString()) + "</strong><br />";
                    // The value counter restarts for each title, so the limit applies per title.
                    liVaultCounter = 0;
                }

                try
                {
                    if (loCompatibilityRow["sOldValue"].ToString() != "")
                    {
                        liVaultCounter++;
                        // The fifth non-empty value writes "... " and any values after it are
                        // dropped. Example: seven values show four in parentheses, followed by
                        // "... ".
                        if (liVaultCounter == 5)
                        {
                            lsOutput += "... ";
                        }
                        if (liVaultCounter < 5)
                        {
                            lsOutput += " (" + HttpUtility.HtmlEncode(loCompatibilityRow["sOldValue"].ToString()) + ")";
                        }
                    }
                }
                catch { }
                lsOldTitle = loCompatibilityRow["sTitle"].ToString();
                liCompatibility = (int)loCompatibilityRow["iSeverity"];
                if (liCompatibility > liMaxSeverity)
                {
                    liMaxSeverity = liCompatibility;
                }
            }

            loCompatibilityTable = lcDB.GetDataTable("select * from ele_SyncElements_Meta where [sName]='sevcal" + EscapeSqlValue(lsOSID) + "' AND [package_id]='" + EscapeSqlValue(lsPackageId) + "'", true);
            if (loCompatibilityTable.Rows.Count > 0)
            {
                try
                {
                    liCompatibility = System.Convert.ToInt32(loCompatibilityTable.Rows[0]["sValue"].ToString());
                }
                catch { }
            }

            if (liMaxSeverity > liCompatibility)
            {
                liCompatibility = liMaxSeverity;
            }

            // Every title block begins with "<br />", so the first one, six characters, is removed
            // to avoid a leading blank line.
            if (lsOutput.StartsWith("<br />"))
            {
                lsOutput = lsOutput.Substring(6);
            }
            lcDB.Connected = false;
            return lsOutput;
        }

        /// <summary>
        /// Returns shim candidates whose vendor contains a word from lsManufacturer, or whose app
        /// name contains a word from lsProductName. Matches come from both the exe and the MSI
        /// package tables, limited to entries linked to the given OS and client through
        /// ele_SyncShimRelation.
        /// </summary>
        public System.Data.DataTable GetCompatibilityShimTable(elements.clsDB lcDB, string lsManufacturer, string lsProductName, string lsOSId, string lsClientId, string lsSelectedShim)
        {
            lcDB.Connected = true;
            clsString lcString = new clsString();


            string lsSql = "";
            lsSql = "";
            // Rows are grouped per vendor, app name and package. MIN over the exe_id converted to
            // text picks one representative id per group, and MIN picks the lowest problem
            // severity. sSourceTable records which table each row came from.
            lsSql += "SELECT TOP(500) MIN(CONVERT(VARCHAR(36),[exe_id])) [exe_id], [package_id], LTRIM([sVendor] + ' ' + [sAppName]) [sValue], MIN([iProblemSeverity]) [iProblemSeverity], 'shimexe' [sSourceTable] ";
            lsSql += "FROM [ele_ShimExe] ";
            lsSql += "JOIN [ele_SyncShimRelation] ON [ele_SyncShimRelation].[os_id]='" + EscapeSqlValue(lsOSId) + "' AND [ele_SyncShimRelation].[client_id]='" + EscapeSqlValue(lsClientId) + "' AND [ele_SyncShimRelation].[sIdentifier]=[ele_ShimExe].[package_id] ";
            // Vendors containing a question mark are excluded before any word matching.
            lsSql += "WHERE (NOT [sVendor] LIKE '%?%' AND (";
            foreach (string lsManufacturerWord in lsManufacturer.Split(System.Convert.ToChar(" ")))
            {
                string lsMan = lsManufacturerWord.Replace(",", "");
                lsMan = lsMan.Replace(".", "");
                lsMan = lsMan.Replace(" ", "");
                // Commas, periods and spaces are removed from each manufacturer word, and only
                // words accepted by IsValidManufacturerPattern add a condition. The expression
                // "'%' + [sVendor] + '%' LIKE '%word%'" is true when the word occurs inside the
                // vendor name.
                if (lcString.IsValidManufacturerPattern(lsMan))
                {
                    lsSql += "'%' + [sVendor] + '%' LIKE '%" + EscapeSqlValue(lsMan) + "%' OR ";
                }
            }
            foreach (string lsProductNameWord in lsProductName.ToString().Split(System.Convert.ToChar(" ")))
            {
                string lsProduct = lsProductNameWord.Replace(",", "");
                // Underscores in product words become spaces, so a word like "Some_App" is matched
                // as the phrase "Some App".
                lsProduct = lsProduct.Replace("_", " ");
                if (lcString.IsValidAppNamePattern(lsProduct))
                {
                    lsSql += "'%' + [sAppName] + '%' LIKE '%" + EscapeSqlValue(lsProduct) + "%' OR ";
                }
            }
            // Removes the trailing "OR " from the last added condition before the word group is
            // closed.
            lsSql = lsSql.Substring(0, lsSql.Length - 3);
            lsSql += ")) ";
            if (lsSelectedShim != "")
            {
                // The selected shim is OR-ed outside the vendor and word filter, so it stays in
                // the list even when no word matches it. It still needs the relation join to
                // match.
                lsSql += "OR ([exe_id]='" + EscapeSqlValue(lsSelectedShim) + "') ";
            }
            lsSql += "GROUP BY [sVendor], [sAppName], [package_id] ";

            lsSql += "UNION ";
            // The MSI half repeats the exe half against ele_ShimMSIPackage. Its one difference is
            // that manufacturer underscores also become spaces.
            lsSql += "SELECT TOP(500) MIN(CONVERT(VARCHAR(36),[exe_id])) [exe_id], [package_id], LTRIM([sVendor] + ' ' + [sAppName]) [sValue], MIN([iProblemSeverity]) [iProblemSeverity], 'shimmsipackage' [sSourceTable] ";
            lsSql += "FROM [ele_ShimMSIPackage] ";
            lsSql += "JOIN [ele_SyncShimRelation] ON [ele_SyncShimRelation].[os_id]='" + EscapeSqlValue(lsOSId) + "' AND [ele_SyncShimRelation].[client_id]='" + EscapeSqlValue(lsClientId) + "' AND [ele_SyncShimRelation].[sIdentifier]=[ele_ShimMSIPackage].[package_id] ";
            lsSql += "WHERE (NOT [sVendor] LIKE '%?%' AND (";
            foreach (string lsManufacturerWord in lsManufacturer.Split(System.Convert.ToChar(" ")))
            {
                string lsMan = lsManufacturerWord.Replace(",", "");
                lsMan = lsMan.Replace(".", "");
                lsMan = lsMan.Replace(" ", "");
                lsMan = lsMan.Replace("_", " ");
                if(lcString.IsValidManufacturerPattern(lsMan))
                {
                    lsSql += "'%' + [sVendor] + '%' LIKE '%" + EscapeSqlValue(lsMan) + "%' OR ";
                }
            }
            foreach (string lsProductNameWord in lsProductName.Split(System.Convert.ToChar(" ")))
            {
                string lsProduct = lsProductNameWord.Replace(",", "");
                lsProduct = lsProduct.Replace("_", " ");
                if (lcString.IsValidAppNamePattern(lsProduct))
                {
                    lsSql += "'%' + [sAppName] + '%' LIKE '%" + EscapeSqlValue(lsProduct) + "%' OR ";
                }
            }
            lsSql = lsSql.Substring(0, lsSql.Length - 3);
            lsSql += ")) ";
            if (lsSelectedShim != "")
            {
                lsSql += "OR ([exe_id]='" + EscapeSqlValue(lsSelectedShim) + "') ";
            }
            lsSql += "GROUP BY [sVendor], [sAppName], [package_id] ";

            // UNION removes duplicate rows across the two halves. The final ORDER BY sorts the
            // combined result. Each TOP(500) applies within its own half before the union, with no
            // ordering inside that half.
            lsSql += "ORDER BY [sValue] ASC ";

            System.Data.DataTable loTable = lcDB.GetDataTable(lsSql, true);
            lcDB.Connected = false;
            return loTable;
        }

    }
}
