/*
 * Builds HTML fragments for admin pages from DataSets, DataTables and XML files under lsMapPath,
 * and loads the tables that the solution fragments render. The license view reads license names
 * from content\permission.xml. The permission grid crosses the permission table with the role and
 * license tables and emits e/h select boxes wired to modifyxml(event). Each solutionGetData method
 * opens a clsDB connection, reads one table for a family id under READ UNCOMMITTED, then restores
 * READ COMMITTED and disconnects. The matching solutionGetHTML method turns that DataTable into a
 * striped grid with delete and edit buttons, whose dialog arguments pass through
 * encodeDialogArgument while displayed text passes through HtmlEncode.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns a three-row table that names the shop, deliveries and robot licenses, looking
        /// each id up in content\permission.xml under lsMapPath; an id not found there gives an
        /// empty name cell.
        /// </summary>
        public static string licenseGetHTMLItems(DataSet loDataSet, string lsShopLicenseId, string lsDeliveriesLicenseId, string lsRobotLicenseId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Stays an empty table with no columns when permission.xml is missing or unreadable;
            // the lookups below then throw inside their try blocks, and every license name shows
            // empty.
            var dataLicensensXml = new DataTable();

            if (System.IO.File.Exists(lsMapPath + @"\content\permission.xml"))
            {
                try
                {
                    DataSet loDataSetXml = new DataSet();
                    loDataSetXml.ReadXml(lsMapPath + @"\content\permission.xml");
                    // Only the table named license is kept. If the XML has no such table,
                    // Tables["license"] returns null, Copy throws, and the catch leaves the empty
                    // table in place.
                    dataLicensensXml = loDataSetXml.Tables["license"].Copy();
                }
                catch
                {
                }
            }

            // The three ids are logged as received, before any lookup, so a blank name in the
            // output can be matched against the id that was passed.
            writeToLogFile("shoplicenseid is " + lsShopLicenseId, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("lsDeliveriesLicenseId is " + lsDeliveriesLicenseId, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("lsRobotLicenseId is " + lsRobotLicenseId, WelraNex.ClueLogLevel._2_INFO);

            var loStringBuilder = new StringBuilder();
            loStringBuilder.AppendLine("<div style='width: 100%'>");
                loStringBuilder.AppendLine("<table style='width: 100%'>");
                    loStringBuilder.AppendLine("<tr style='height: 36px; '>");
                        string lsLicenseText = "";
                        try
                        {
                            // Takes the first row whose licenseid equals the shop id. With no
                            // match, [0] throws IndexOutOfRangeException, which is swallowed, so
                            // the cell is empty rather than the page failing.
                            lsLicenseText = dataLicensensXml.Select("licenseid='" + lsShopLicenseId + "'")[0]["licensename"].ToString();
                        }
                        catch
                        {
                        }
                        // The name comes from the XML file, so it is HTML-encoded before it goes
                        // into the cell.
                        loStringBuilder.AppendLine("<td>Shop License</td><td>" + WebUtility.HtmlEncode(lsLicenseText) + "</td>");
                    loStringBuilder.AppendLine("</tr>");
                    loStringBuilder.AppendLine("<tr style='height: 36px; '>");
                        // Reset before each lookup; without it, a failed lookup would leave the
                        // previous row's license name in this row.
                        lsLicenseText = "";
                        try
                        {
                            lsLicenseText = dataLicensensXml.Select("licenseid='" + lsDeliveriesLicenseId + "'")[0]["licensename"].ToString();
                        }
                        catch
                        {
                        }
                        loStringBuilder.AppendLine("<td>Deliveries License</td><td>" + WebUtility.HtmlEncode(lsLicenseText) + "</td>");
                    loStringBuilder.AppendLine("</tr>");
                    loStringBuilder.AppendLine("<tr style='height: 36px; '>");
                        lsLicenseText = "";
                        try
                        {
                            lsLicenseText = dataLicensensXml.Select("licenseid='" + lsRobotLicenseId + "'")[0]["licensename"].ToString();
                        }
                        catch
                        {
                        }
                        loStringBuilder.AppendLine("<td>Robot License</td><td>" + WebUtility.HtmlEncode(lsLicenseText) + "</td>");
                    loStringBuilder.AppendLine("</tr>");
                loStringBuilder.AppendLine("</table>");
            loStringBuilder.AppendLine("</div>");

            return loStringBuilder.ToString();
        }

        /// <summary>
        /// Builds the permission matrix: a header row of role columns and then license columns,
        /// followed by one row per permission, where each cell is a select holding e, h or empty
        /// from the stored content tables. loDataSet must hold the role, license, permission,
        /// permissioncontent and licensecontent tables; a missing one makes the indexer return null
        /// and the Select call throw, which is not caught here.
        /// </summary>
        public static string permissionGetHTMLItems(DataSet loDataSet, string lsType, string lsLanguage)
        {
            var loStringBuilder = new StringBuilder();
            loStringBuilder.AppendLine("<div style='width: 100%'>");
                loStringBuilder.AppendLine("<table style='width: 100%'>");
                    loStringBuilder.AppendLine("<tr style='height: 120px; '><td style='width: 90%'></td>");

                        // One column per role of the requested type, ordered by roletype and then
                        // iorder; each body row rebuilds this same list so that its cells line up
                        // under these headings.
                        DataRow[] laroles = loDataSet.Tables["role"].Select("roletype='" + lsType + "'", "roletype asc, iorder asc");
                        if (lsType == "global")
                        {
                            // For global, the filtered result is replaced by all roles, still
                            // sorted so that role types stay grouped.
                            laroles = loDataSet.Tables["role"].Select("", "roletype asc, iorder asc");
                        }

                        foreach (DataRow loRow in laroles)
                        {
                            var lsRoleName = loRow["rolenameen"].ToString();
                            try
                            {
                                // The English name is the default. The German column is read only
                                // when lsLanguage is german, and if that column does not exist,
                                // the exception is caught and the English name stays.
                                if (lsLanguage == "german")
                                {
                                    lsRoleName = loRow["rolenamede"].ToString();
                                }
                            }
                            catch
                            {
                            }
                            // The 36px cell clips a 120px-tall box whose text is rotated 90
                            // degrees about its top-left corner, giving a vertical column heading.
                            loStringBuilder.AppendLine("<td style='border-bottom: 1px solid #ccc; width: 36px;'><div style='max-width: 36px; height: 120px; overflow: hidden;'><div style='transform: rotate(90deg); white-space: nowrap; margin-top: 10px; transform-origin: left 0px top 0px;'>" + WebUtility.HtmlEncode(lsRoleName) + "</div></div></td>");
                        }

                        // License columns follow the role columns, sorted by licensetype and
                        // labelled with the type plus the name; the license loop in each body row
                        // runs the same query, so the columns match.
                        foreach (DataRow loRow in loDataSet.Tables["license"].Select("", "licensetype asc"))
                        {
                            var lsRoleName = loRow["licensetype"].ToString() + " " + loRow["licensename"].ToString();
                            loStringBuilder.AppendLine("<td style='border-bottom: 1px solid #ccc; width: 36px;'><div style='max-width: 36px; height: 120px; overflow: hidden;'><div style='transform: rotate(90deg); white-space: nowrap; margin-top: 10px; transform-origin: left 0px top 0px;'>" + WebUtility.HtmlEncode(lsRoleName) + "</div></div></td>");
                        }
                    loStringBuilder.AppendLine("</tr>");

                    //the color is toggled at the start of each row, so the first row gets #eee
                    var lsColor = "#fff";
                    // Rows are the permissions whose roletype equals lsType. Unlike the role
                    // columns, global is not widened here, so that view lists only permissions
                    // stored with roletype global.
                    foreach (DataRow loRow in loDataSet.Tables["permission"].Select("roletype='" + lsType + "'"))
                    {
                        if (lsColor == "#fff")
                        {
                            lsColor = "#eee";
                        }
                        else
                        {
                            lsColor = "#fff";
                        }
                        var lsPermissionName = loRow["descriptionen"].ToString();
                        try
                        {
                            if (lsLanguage == "german")
                            {
                                lsPermissionName = loRow["descriptionde"].ToString();
                            }
                        }
                        catch
                        {
                        }

                        // The item key is appended in brackets after the description, so a
                        // description Edit with item x is shown as "Edit (x)".
                        lsPermissionName = lsPermissionName + " (" +  loRow["item"].ToString() + ")";

                        // The row background is the value just toggled at the start of this
                        // iteration.
                        loStringBuilder.AppendLine("<tr style='height: 36px; border-bottom: 1px solid #ccc; background-color: " + lsColor + ";'><td>" + WebUtility.HtmlEncode(lsPermissionName) + "</td>");

                        // Same query and sort as the header, so the cell for each role falls under
                        // that role's heading.
                        var larRols = loDataSet.Tables["role"].Select("roletype='" + lsType + "'", "roletype asc, iorder asc");
                        if (lsType == "global")
                        {
                            larRols = loDataSet.Tables["role"].Select("", "roletype asc, iorder asc");
                        }

                        foreach (DataRow loRowInner in larRols)
                        {
                            var lsValue = "";
                            // Finds the stored value for this role and permission. If several rows
                            // match, the last one wins; with none, the value stays empty.
                            foreach (DataRow loRowPermission in loDataSet.Tables["permissioncontent"].Select("roleid='" + loRowInner["roleid"].ToString() + "' and permissionid='" + loRow["permissionid"].ToString() + "'"))
                            {
                                lsValue = loRowPermission["value"].ToString();
                                try
                                {
                                    // Keeps only the first character so that it can be compared
                                    // with the e and h options. An empty value makes Substring
                                    // throw, which is caught and leaves the value empty.
                                    lsValue = lsValue.Substring(0, 1);
                                }
                                catch
                                {
                                }
                            }
                            if (lsValue == "")
                            {
                                lsValue = "";
                            }
                            // The cells reuse lsColor and alternate it between #fff and #ddd; from
                            // a row colour of #eee, the first cell gets #fff. Because the variable
                            // is shared, the colour left by the last cell feeds the toggle at the
                            // start of the next row, so the row shading depends on how many cells
                            // each row has.
                            if (lsColor == "#fff")
                            {
                                lsColor = "#ddd";
                            }
                            else
                            {
                                lsColor = "#fff";
                            }
                            loStringBuilder.AppendLine("<td style='border-bottom: 1px solid #ccc; background-color: " + lsColor + "; text-align: center;'>");
                                // The id is the role prefix followed by the role id and the
                                // permission id joined together, and modifyxml(event) receives
                                // every change. The leading empty option is selected by default
                                // when no stored value matches, and data-placeholder is set to
                                // (h).
                                loStringBuilder.AppendLine("<select id='role" + WebUtility.HtmlEncode(loRowInner["roleid"].ToString() + loRow["permissionid"].ToString())  + "' class='chosen' onchange='modifyxml(event)' style='width: 72px;' data-placeholder='(h)'>");
                                loStringBuilder.AppendLine("<option value=''></option>");

                                var synonym = "";
                                // Marks e as selected only when the stored first character is
                                // exactly e; any other character leaves e unmarked.
                                if (lsValue == "e")
                                {
                                    synonym = " selected ";
                                }
                                loStringBuilder.AppendLine("<option value='e' " + synonym + ">e</option>");

                                synonym = "";
                                if (lsValue == "h")
                                {
                                    synonym = " selected ";
                                }
                                loStringBuilder.AppendLine("<option value='h' " + synonym + ">h</option>");
                            loStringBuilder.AppendLine("</select>");
                            loStringBuilder.AppendLine("</td>");
                        }

                        // License cells repeat the role-cell logic against licensecontent, keyed
                        // by licenseid, in the same order as the license headers.
                        foreach (DataRow loRowInner in loDataSet.Tables["license"].Select("", "licensetype asc"))
                        {
                            var lsValue = "";
                            foreach (DataRow loRowPermission in loDataSet.Tables["licensecontent"].Select("licenseid='" + loRowInner["licenseid"].ToString() + "' and permissionid='" + loRow["permissionid"].ToString() + "'"))
                            {
                                lsValue = loRowPermission["value"].ToString();
                                try
                                {
                                    lsValue = lsValue.Substring(0, 1);
                                }
                                catch
                                {
                                }
                            }
                            if (lsValue == "")
                            {
                                lsValue = "";
                            }
                            if (lsColor == "#fff")
                            {
                                lsColor = "#ddd";
                            }
                            else
                            {
                                lsColor = "#fff";
                            }
                            loStringBuilder.AppendLine("<td style='border-bottom: 1px solid #ccc; background-color: " + lsColor + "; text-align: center;'>");
                                // The lice prefix keeps these ids apart from the role cells; the
                                // select is 62px wide, against 72px for the role selects.
                                loStringBuilder.AppendLine("<select id='lice" + WebUtility.HtmlEncode(loRowInner["licenseid"].ToString() + loRow["permissionid"].ToString()) + "'  class='chosen' style='width: 62px;' onchange='modifyxml(event)' data-placeholder='(h)'>");
                                    loStringBuilder.AppendLine("<option value=''></option>");
                                    var synonym = "";
                                    if (lsValue == "e")
                                    {
                                        synonym = " selected ";
                                    }
                                    loStringBuilder.AppendLine("<option value='e' " + synonym + ">e</option>");

                                    synonym = "";
                                    if (lsValue == "h")
                                    {
                                        synonym = " selected ";
                                    }
                                    loStringBuilder.AppendLine("<option value='h' " + synonym + ">h</option>");
                                loStringBuilder.AppendLine("</select>");
                            loStringBuilder.AppendLine("</td>");
                        }
                        loStringBuilder.AppendLine("</tr>");
                    }
                loStringBuilder.AppendLine("</table>");
            loStringBuilder.AppendLine("</div>");

            return loStringBuilder.ToString();
        }

        /// <summary>
        /// Returns the detection rows of one solution family, split by whether the field starts
        /// with macos.
        /// </summary>
        public static DataTable solutionGetDataDetection(string lsClientId, string lsSolutionId, string lsType, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Uses a 1800 timeout, and Connected is set true in the initializer, before any
            // command runs.
            var loDB = new clsDB("") { ConnectionString = lsConnectionString, TimeOut = 1800, Connected = true };
            // Allows dirty reads for this read-only query; the level is set back to READ COMMITTED
            // after the query.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Doubling single quotes keeps the id inside the SQL literal, so a'b becomes a''b; a
            // null id becomes an empty one.
            var lsSafeSolutionId = (lsSolutionId ?? "").Replace("'", "''");
            // Type macos returns only the fields that start with macos, and any other type returns
            // all the rest, so the two views never overlap.
            var lsSQLCommand = "SELECT * FROM sol_Detection WHERE [familyid]='" + lsSafeSolutionId + "' AND not [field] like 'macos%' ";
            if (lsType == "macos")
            {
                lsSQLCommand = "SELECT * FROM sol_Detection WHERE [familyid]='" + lsSafeSolutionId + "' AND [field] like 'macos%' ";
            }
            var dataDetections = loDB.GetDataTable(lsSQLCommand, true);

            // Restores the default level before disconnecting, so later work on this connection
            // does not inherit dirty reads.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;

            return dataDetections;
        }

        /// <summary>
        /// Renders detection rows as a fixed-layout grid with the field, the pattern, a delete
        /// button and an edit button.
        /// </summary>
        public static string solutionGetHTMLDetection(DataTable loDataTable, string lsClientId, string lsType, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            var mDataTableFieldLabels = new DataTable();
            var mDataTableFieldPlaceholders = new DataTable();
            // Labels for TranslateItem come from the second table of content\menu.xml. If the file
            // is missing or unreadable, the empty table is passed on instead.
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSetXml = new DataSet();
                    loDataSetXml.ReadXml(lsMapPath + @"\content\menu.xml");
                    DataTable dataTableForms = loDataSetXml.Tables[0].Copy();
                    mDataTableFieldLabels = loDataSetXml.Tables[1].Copy();
                }
                catch
                {
                }
            }
            StringBuilder loStringBuilder = new StringBuilder();

            // Toggled before each row, so the first row is #eeeeee and the rows alternate from
            // there.
            var lsColor = "#ffffff";
            loStringBuilder.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
            foreach (DataRow loRow in loDataTable.Rows)
            {
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }

                loStringBuilder.AppendLine("<tr style='background-color: " + lsColor + "; height: 36px;'>");
                loStringBuilder.AppendLine("<td>" + WebUtility.HtmlEncode(loRow["field"].ToString()) + " </td>");
                loStringBuilder.AppendLine("<td>" + WebUtility.HtmlEncode(loRow["pattern"].ToString()) + "</td>");
                // Delete button: the onclick passes a JSON text as a script string to
                // jsoncommondialog, together with the dialog name solutionDetectionDeleteDialog.
                // Each value goes through encodeDialogArgument because it sits inside JSON, inside
                // a script string and inside an HTML attribute at once.
                loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeDialogArgument(lsClientId) + "\\\",\\\"itemid\\\":\\\"" + encodeDialogArgument(loRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + encodeDialogArgument(lsLanguage) + "\\\"}\",\"solutionDetectionDeleteDialog\",true)' ><img src='" + WebUtility.HtmlEncode(lsApplicationPath) + "/Content/images/trash.svg' title='" + WebUtility.HtmlEncode(clsString.TranslateItem("delete", "library", lsLanguage, ref mDataTableFieldLabels)) + "' style='width: 22px; height: 22px;' /></div></td>");
                // The edit payload adds solutionid, taken from the row's familyid, and the type on
                // top of the delete payload, and opens solutionDetectionDialog.
                loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeDialogArgument(lsClientId) + "\\\",\\\"itemid\\\":\\\"" + encodeDialogArgument(loRow["id"].ToString()) + "\\\",\\\"solutionid\\\":\\\"" + encodeDialogArgument(loRow["familyid"].ToString()) + "\\\",\\\"type\\\":\\\"" + encodeDialogArgument(lsType) + "\\\",\\\"language\\\":\\\"" + encodeDialogArgument(lsLanguage) + "\\\"}\",\"solutionDetectionDialog\",true)' ><img src='" + WebUtility.HtmlEncode(lsApplicationPath) + "/Content/images/edit.svg' title='" + WebUtility.HtmlEncode(clsString.TranslateItem("edit", "global", lsLanguage, ref mDataTableFieldLabels)) + "' style='width: 22px; height: 22px;' /></div></td>");
                loStringBuilder.AppendLine("</tr>");
            }

            loStringBuilder.AppendLine("</table>");


            return loStringBuilder.ToString();
        }

        /// <summary>
        /// Returns every sol_Family_Meta entry of the family whose name starts with fslogix; the
        /// HTML method regroups these entries by name suffix.
        /// </summary>
        public static DataTable solutionGetDataFSLogix(string lsClientId, string lsSolutionId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            var loDB = new clsDB("") { ConnectionString = lsConnectionString, TimeOut = 1800, Connected = true };
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            var lsSQLCommand = "SELECT * FROM sol_Family_Meta where name like 'fslogix%' and [familyid]='" + (lsSolutionId ?? "").Replace("'", "''") + "'";
            var dataSolutionOptions = loDB.GetDataTable(lsSQLCommand, true);

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;

            return dataSolutionOptions;
        }

        /// <summary>
        /// Renders FSLogix entries, one grid row per type entry, with its path and value cells and
        /// then delete and edit buttons.
        /// </summary>
        public static string solutionGetHTMLFSLogix(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            var mDataTableFieldLabels = new DataTable();
            var mDataTableFieldPlaceholders = new DataTable();
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSetXml = new DataSet();
                    loDataSetXml.ReadXml(lsMapPath + @"\content\menu.xml");
                    DataTable dataTableForms = loDataSetXml.Tables[0].Copy();
                    mDataTableFieldLabels = loDataSetXml.Tables[1].Copy();
                }
                catch
                {
                }
            }
            StringBuilder loStringBuilder = new StringBuilder();

            var lsColor = "#ffffff";
            loStringBuilder.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
            // Each grid row starts from a fslogixtype entry, sorted by its value text. The suffix
            // after fslogixtype ties it to its path and value entries, so fslogixtype2 leads the
            // lookups below to search for fslogixpath2 and fslogixvalue2.
            foreach (DataRow loRow in loDataTable.Select("name like 'fslogixtype%'", "value asc"))
            {
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }

                loStringBuilder.AppendLine("<tr style='background-color: " + lsColor + "; height: 36px;'>");
                loStringBuilder.AppendLine("<td>" + WebUtility.HtmlEncode(loRow["value"].ToString()) + " </td>");
                // A missing path entry adds no cell and several matches add several cells, so the
                // cell count of a row follows the data.
                foreach (DataRow loRowType in loDataTable.Select("name='fslogixpath" + loRow["name"].ToString().Replace("fslogixtype", "") + "'"))
                {
                    loStringBuilder.AppendLine("<td>" + WebUtility.HtmlEncode(loRowType["value"].ToString()) + "</td>");
                }
                foreach (DataRow loRowType in loDataTable.Select("name='fslogixvalue" + loRow["name"].ToString().Replace("fslogixtype", "") + "'"))
                {
                    loStringBuilder.AppendLine("<td>" + WebUtility.HtmlEncode(loRowType["value"].ToString()) + "</td>");
                }
                // Both dialogs receive the suffix alone as the item id, for example 2 for
                // fslogixtype2; this delete button opens solutionDetectionDeleteDialog.
                loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeDialogArgument(lsClientId) + "\\\",\\\"itemid\\\":\\\"" + encodeDialogArgument(loRow["name"].ToString().Replace("fslogixtype", "")) + "\\\",\\\"language\\\":\\\"" + encodeDialogArgument(lsLanguage) + "\\\"}\",\"solutionDetectionDeleteDialog\",true)' ><img src='" + WebUtility.HtmlEncode(lsApplicationPath) + "/Content/images/trash.svg' title='" + WebUtility.HtmlEncode(clsString.TranslateItem("delete", "library", lsLanguage, ref mDataTableFieldLabels)) + "' style='width: 22px; height: 22px;' /></div></td>");
                // The edit button opens solutionFSLogixDialog with the suffix and the entry's
                // familyid as the solution id.
                loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeDialogArgument(lsClientId) + "\\\",\\\"itemid\\\":\\\"" + encodeDialogArgument(loRow["name"].ToString().Replace("fslogixtype", "")) + "\\\",\\\"solutionid\\\":\\\"" + encodeDialogArgument(loRow["familyid"].ToString()) + "\\\",\\\"language\\\":\\\"" + encodeDialogArgument(lsLanguage) + "\\\"}\",\"solutionFSLogixDialog\",true)' ><img src='" + WebUtility.HtmlEncode(lsApplicationPath) + "/Content/images/edit.svg' title='" + WebUtility.HtmlEncode(clsString.TranslateItem("edit", "global", lsLanguage, ref mDataTableFieldLabels)) + "' style='width: 22px; height: 22px;' /></div></td>");
                loStringBuilder.AppendLine("</tr>");
            }

            loStringBuilder.AppendLine("</table>");


            return loStringBuilder.ToString();
        }
        /// <summary>
        /// Returns the sol_RequiredFiles rows of one family, using the same isolation and
        /// connection steps as the other loaders.
        /// </summary>
        public static DataTable solutionGetDataRequiredFiles(string lsClientId, string lsSolutionId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            var loDB = new clsDB("") { ConnectionString = lsConnectionString, TimeOut = 1800, Connected = true };
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            var lsSQLCommand = "SELECT * FROM sol_RequiredFiles WHERE [familyid]='" + (lsSolutionId ?? "").Replace("'", "''") + "' ";
            var dataRequiredFiles = loDB.GetDataTable(lsSQLCommand, true);

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;

            return dataRequiredFiles;
        }

        /// <summary>
        /// Renders required files as a grid with the file name, a delete button and an edit button.
        /// </summary>
        public static string solutionGetHTMLRequiredFiles(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            var mDataTableFieldLabels = new DataTable();
            var mDataTableFieldPlaceholders = new DataTable();
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataSetXml = new DataSet();
                    loDataSetXml.ReadXml(lsMapPath + @"\content\menu.xml");
                    DataTable dataTableForms = loDataSetXml.Tables[0].Copy();
                    mDataTableFieldLabels = loDataSetXml.Tables[1].Copy();
                }
                catch
                {
                }
            }
            StringBuilder loStringBuilder = new StringBuilder();

            var lsColor = "#ffffff";
            loStringBuilder.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
            foreach (DataRow loRow in loDataTable.Rows)
            {
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }

                loStringBuilder.AppendLine("<tr style='background-color: " + lsColor + "; height: 36px;'>");
                // Only the file name is shown; the row id and familyid travel in the button
                // payloads.
                loStringBuilder.AppendLine("<td>" + WebUtility.HtmlEncode(loRow["filename"].ToString()) + "</td>");
                // Delete opens solutionRequiredFilesDeleteDialog with the client, the row id and
                // the language.
                loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeDialogArgument(lsClientId) + "\\\",\\\"itemid\\\":\\\"" + encodeDialogArgument(loRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + encodeDialogArgument(lsLanguage) + "\\\"}\",\"solutionRequiredFilesDeleteDialog\",true)' ><img src='" + WebUtility.HtmlEncode(lsApplicationPath) + "/Content/images/trash.svg' title='" + WebUtility.HtmlEncode(clsString.TranslateItem("delete", "library", lsLanguage, ref mDataTableFieldLabels)) + "' style='width: 22px; height: 22px;' /></div></td>");
                // Edit opens solutionRequiredFilesDialog and also passes the row's familyid as the
                // solutionid.
                loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeDialogArgument(lsClientId) + "\\\",\\\"itemid\\\":\\\"" + encodeDialogArgument(loRow["id"].ToString()) + "\\\",\\\"solutionid\\\":\\\"" + encodeDialogArgument(loRow["familyid"].ToString()) + "\\\",\\\"language\\\":\\\"" + encodeDialogArgument(lsLanguage) + "\\\"}\",\"solutionRequiredFilesDialog\",true)' ><img src='" + WebUtility.HtmlEncode(lsApplicationPath) + "/Content/images/edit.svg' title='" + WebUtility.HtmlEncode(clsString.TranslateItem("edit", "global", lsLanguage, ref mDataTableFieldLabels)) + "' style='width: 22px; height: 22px;' /></div></td>");
                loStringBuilder.AppendLine("</tr>");
            }

            loStringBuilder.AppendLine("</table>");


            return loStringBuilder.ToString();
        }

        // Escapes a value for a JSON string inside a double-quoted script string inside an HTML attribute.
        private static string encodeDialogArgument(string lsValue)
        {
            // JsonConvert.ToString returns the value as a quoted JSON string, with quotes,
            // backslashes and control characters escaped; a null value is treated as empty.
            var lsJson = JsonConvert.ToString(lsValue ?? "");
            // Drops the surrounding quotes. An empty value gives just the two quote characters, so
            // the result here is an empty string.
            lsJson = lsJson.Substring(1, lsJson.Length - 2);
            // Escapes that text a second time, because the JSON text is itself placed in a
            // double-quoted script string in the onclick call.
            var lsScript = JsonConvert.ToString(lsJson);
            // HtmlEncode is the last step because the attribute is the outermost layer. The
            // browser decodes it first, so a"b is finally written as a\\\&quot;b.
            return WebUtility.HtmlEncode(lsScript.Substring(1, lsScript.Length - 2));
        }
    }
}
