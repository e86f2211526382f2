/*
 * Builds the editable lists on a solution's settings page, pairing each GetData method with a
 * GetHTML method that renders its table. Each data method opens a clsDB connection, sets the
 * session to READ UNCOMMITTED, reads rows for one familyid from sol_family_meta, sol_MSISteps or
 * sol_Files, then sets READ COMMITTED back and disconnects. The meta-based readers join entries
 * whose names share a prefix and a three-character suffix into one row per item. The HTML methods
 * load translations from content\menu.xml, draw a striped table with delete and edit buttons per
 * row, and pass every value through HtmlText or JsonAttr before it goes into markup or into the
 * JSON handed to jsoncommondialog. Each HTML method reads columns by name, so it must get the
 * table built by its matching data method.
 */
using System.Data;
using System;
using System.Text;
using System.Linq;
using System.IO;
using System.Net;

namespace elements
{
    public partial class clsWebElements
    {


        /// <summary>
        /// Returns one row per sol_family_meta entry whose name starts with publicexepath, with the
        /// entry's value as path and the last three characters of its name as number. The number is
        /// the key the delete and edit dialogs in solutionGetHTMLPublicExe send back.
        /// </summary>
        public static DataTable solutionGetDataPublicExe(string lsClientId, string lsSolutionId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            //Get DataSet
            DataTable loDataTable = new DataTable();
            // familyid is typed as Guid, so the solution id stored in it must be in Guid form.
            loDataTable.Columns.Add("familyid", typeof(System.Guid));
            loDataTable.Columns.Add("number", typeof(string));
            loDataTable.Columns.Add("path", typeof(string));

            // READ UNCOMMITTED lets the following SELECT read without waiting on locks held by
            // other transactions; the level is set back to READ COMMITTED before the connection is
            // closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // Single quotes in the id are doubled so the value stays inside the SQL string
            // literal, and a null id becomes an empty string. All meta rows of the solution are
            // fetched once and filtered in memory below.
            DataTable loSolutionDataMeta = loDB.GetDataTable("SELECT * FROM sol_family_meta WHERE [familyid]='" + (lsSolutionId ?? "").Replace("'", "''") + "' order by [name] asc ");
            // DataTable.Select runs a DataColumn expression over the fetched rows;
            // 'publicexepath%' is a prefix match on the name column.
            foreach (DataRow lo in loSolutionDataMeta.Select("name like 'publicexepath%'"))
            {
                DataRow loRow = loDataTable.NewRow();
                loRow["familyid"] = lsSolutionId;
                loRow["path"] = lo["value"].ToString();
                try
                {
                    // The last three characters of the name become the number, e.g.
                    // "publicexepath007" gives "007". A name shorter than three characters makes
                    // Substring throw; the catch leaves number as DBNull and the row is still
                    // added.
                    loRow["number"] = lo["name"].ToString().Substring(lo["name"].ToString().Length - 3);
                }
                catch
                {

                }

                loDataTable.Rows.Add(loRow);
            }
            // Restores the default isolation level on this connection before it is marked
            // disconnected.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            return loDataTable;
        }

        /// <summary>
        /// Renders the table from solutionGetDataPublicExe as an HTML fragment: one striped row per
        /// entry showing its path, with delete and edit buttons, followed by an add button.
        /// lsSolutionId and lsClientId go into every button's JSON so the dialogs know which
        /// solution they act on.
        /// </summary>
        public static string solutionGetHTMLPublicExe(DataTable loDataTable, string lsClientId, string lsSolutionId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            //Translate
            DataTable loContentTranslations = new DataTable();
            DataTable loRelationTranslations = new DataTable();
            // If menu.xml is missing, or reading it fails, or it has fewer than two tables, the
            // catch leaves both translation tables empty and rendering goes on with them.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loTranslations = new DataSet();
                    loTranslations.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loContentTranslations = loTranslations.Tables[0].Copy();
                    // The second table of menu.xml is the one passed by ref to
                    // clsString.TranslateItem for the button titles and the add label.
                    loRelationTranslations = loTranslations.Tables[1].Copy();
                }
                catch
                {

                }
            }

            StringBuilder loHTML = new StringBuilder();

            string lsBackGroundColor = "#ffffff";

            // With more than 12 rows the table is wrapped in a 200px-high scrolling div; the
            // closing tag below uses the same test, so 13 rows get both tags and 12 get neither.
            if (loDataTable.Rows.Count > 12)
            {
                loHTML.AppendLine("<div style='width: 100%; height: 200px; overflow-y: scroll;'>");
            }
            loHTML.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");

            foreach (DataRow lo in loDataTable.Rows)
            {
                // The color flips before each row, so starting from #ffffff the first row is
                // #eeeeee, the second #ffffff, and so on.
                if (lsBackGroundColor == "#eeeeee")
                {
                    lsBackGroundColor = "#ffffff";
                }
                else
                {
                    lsBackGroundColor = "#eeeeee";
                }

                loHTML.AppendLine("<tr style='background-color: " + lsBackGroundColor + "; height: 36px;'>");
                //name
                loHTML.AppendLine("<td>" + HtmlText(lo["path"]) + "</td>");
                // The delete button passes jsoncommondialog a JSON string holding clientid,
                // familyid, the row's number, type "publicexe" and language, plus the dialog name
                // solutionPublicExeDeleteDialog. Each value goes through JsonAttr so it can't end
                // the JSON string, the JavaScript literal or the single-quoted onclick attribute.
                loHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + JsonAttr(lsSolutionId) + "\\\",\\\"number\\\":\\\"" + JsonAttr(lo["number"]) + "\\\",\\\"type\\\":\\\"publicexe\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionPublicExeDeleteDialog\",true)' ><img src='" + HtmlText(lsApplicationPath) + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loRelationTranslations) + "' style='width: 22px; height: 22px;' /></div></td>");
                // The edit button sends the same keys without type and opens
                // solutionPublicExeDialog for the row's number.
                loHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + JsonAttr(lsSolutionId) + "\\\",\\\"number\\\":\\\"" + JsonAttr(lo["number"]) + "\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionPublicExeDialog\",true)' ><img src='" + HtmlText(lsApplicationPath) + "/Content/images/edit.svg' title='" + clsString.TranslateItem("edit", "global", lsLanguage, ref loRelationTranslations) + "' style='width: 22px; height: 22px;' /></div></td>");
                loHTML.AppendLine("</tr>");

            }


            loHTML.AppendLine("</table>");
            if (loDataTable.Rows.Count > 12)
            {
                loHTML.AppendLine("</div>");
            }
            loHTML.AppendLine("<br />");
            // The add button opens the same dialog as edit but with number set to an empty string,
            // which is how it differs from an edit of an existing row.
            loHTML.AppendLine("<div class='divButtonLong' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + JsonAttr(lsSolutionId) + "\\\",\\\"number\\\":\\\"\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionPublicExeDialog\",true)' >" + clsString.TranslateItem("ButtonAdd", "global", lsLanguage, ref loRelationTranslations) + "</div>");

            return loHTML.ToString();
        }

        /// <summary>
        /// Returns one row per shortcutpath entry, with its value as path, the value of the
        /// matching shortcutdest entry as destination, and the three-character name suffix as
        /// number.
        /// </summary>
        public static DataTable solutionGetDataShortcut(string lsClientId, string lsSolutionId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            //Get DataSet
            DataTable loDataTable = new DataTable();
            loDataTable.Columns.Add("familyid", typeof(System.Guid));
            loDataTable.Columns.Add("number", typeof(string));
            loDataTable.Columns.Add("path", typeof(string));
            // destination stays DBNull when no matching shortcutdest entry exists or its lookup
            // fails.
            loDataTable.Columns.Add("destination", typeof(string));

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            DataTable loSolutionDataMeta = loDB.GetDataTable("SELECT * FROM sol_family_meta WHERE [familyid]='" + (lsSolutionId ?? "").Replace("'", "''") + "' order by [name] asc ");
            foreach (DataRow lo in loSolutionDataMeta.Select("name like 'shortcutpath%'"))
            {
                DataRow loRow = loDataTable.NewRow();
                loRow["familyid"] = lsSolutionId;
                loRow["path"] = lo["value"].ToString();
                try
                {
                    // The partner entry is found by swapping the prefix in the name, e.g.
                    // "shortcutpath002" becomes "shortcutdest002"; with no wildcard, LIKE only
                    // matches that name. If several rows match, the last one's value wins. A name
                    // whose text breaks the filter expression makes Select throw, and the catch
                    // leaves destination empty.
                    foreach (DataRow loDest in loSolutionDataMeta.Select("name like '" + lo["name"].ToString().Replace("shortcutpath", "shortcutdest") + "'"))
                    {
                        loRow["destination"] = loDest["value"].ToString();
                    }
                }
                catch
                {

                }



                try
                {
                    // Same suffix rule as the other readers: "shortcutpath002" gives number "002";
                    // names shorter than three characters leave number as DBNull.
                    loRow["number"] = lo["name"].ToString().Substring(lo["name"].ToString().Length - 3);
                }
                catch
                {

                }

                loDataTable.Rows.Add(loRow);
            }
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            return loDataTable;
        }

        /// <summary>
        /// Renders the shortcut table with file name and destination columns, delete and edit
        /// buttons, and an add button; unlike the public-exe list it never wraps the table in a
        /// scrolling div.
        /// </summary>
        public static string solutionGetHTMLShortcut(DataTable loDataTable, string lsClientId, string lsSolutionId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            //Translate
            DataTable loContentTranslations = new DataTable();
            DataTable loRelationTranslations = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loTranslations = new DataSet();
                    loTranslations.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loContentTranslations = loTranslations.Tables[0].Copy();
                    loRelationTranslations = loTranslations.Tables[1].Copy();
                }
                catch
                {

                }
            }

            StringBuilder loHTML = new StringBuilder();

            string lsBackGroundColor = "#ffffff";

            // The table uses fixed layout at full width, so the two 36px button cells keep their
            // size and the text cells share the rest.
            loHTML.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");

            foreach (DataRow lo in loDataTable.Rows)
            {
                if (lsBackGroundColor == "#eeeeee")
                {
                    lsBackGroundColor = "#ffffff";
                }
                else
                {
                    lsBackGroundColor = "#eeeeee";
                }

                // The first cell shows only the file name of the stored path via Path.GetFileName,
                // e.g. "C:\\Tools\\app.lnk" is shown as "app.lnk"; the full path is not written to
                // the page.
                loHTML.AppendLine("<tr style='background-color: " + lsBackGroundColor + "; height: 36px;'>");
                //name
                loHTML.AppendLine("<td>" + HtmlText(Path.GetFileName(lo["path"].ToString())) + "</td>");
                loHTML.AppendLine("<td>" + HtmlText(lo["destination"]) + "</td>");
                // type "shortcut" goes with the row's number so solutionShortcutDeleteDialog can
                // tell which kind of entry to remove.
                loHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + JsonAttr(lsSolutionId) + "\\\",\\\"number\\\":\\\"" + JsonAttr(lo["number"]) + "\\\",\\\"type\\\":\\\"shortcut\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionShortcutDeleteDialog\",true)' ><img src='" + HtmlText(lsApplicationPath) + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loRelationTranslations) + "' style='width: 22px; height: 22px;' /></div></td>");
                loHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + JsonAttr(lsSolutionId) + "\\\",\\\"number\\\":\\\"" + JsonAttr(lo["number"]) + "\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionShortcutDialog\",true)' ><img src='" + HtmlText(lsApplicationPath) + "/Content/images/edit.svg' title='" + clsString.TranslateItem("edit", "global", lsLanguage, ref loRelationTranslations) + "' style='width: 22px; height: 22px;' /></div></td>");
                loHTML.AppendLine("</tr>");

            }


            loHTML.AppendLine("</table>");
            loHTML.AppendLine("<br />");
            // Add opens solutionShortcutDialog with an empty number, while the edit button above
            // passes the row's number to the same dialog.
            loHTML.AppendLine("<div class='divButtonLong' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + JsonAttr(lsSolutionId) + "\\\",\\\"number\\\":\\\"\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionShortcutDialog\",true)' >" + clsString.TranslateItem("ButtonAdd", "global", lsLanguage, ref loRelationTranslations) + "</div>");

            return loHTML.ToString();
        }

        /// <summary>
        /// Returns one row per extensionname entry, with its value as extension, the matching
        /// extensionprogid value as progid, and the name suffix as number.
        /// </summary>
        public static DataTable solutionGetDataExtension(string lsClientId, string lsSolutionId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            //Get DataSet
            DataTable loDataTable = new DataTable();
            loDataTable.Columns.Add("familyid", typeof(System.Guid));
            loDataTable.Columns.Add("number", typeof(string));
            loDataTable.Columns.Add("extension", typeof(string));
            loDataTable.Columns.Add("progid", typeof(string));

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            DataTable loSolutionDataMeta = loDB.GetDataTable("SELECT * FROM sol_family_meta WHERE [familyid]='" + (lsSolutionId ?? "").Replace("'", "''") + "' order by [name] asc ");
            // The second argument to Select sorts the matched rows by value, so this list is
            // ordered by extension text, e.g. ".doc" before ".txt", rather than by entry name.
            foreach (DataRow lo in loSolutionDataMeta.Select("name like 'extensionname%'", "value asc"))
            {
                DataRow loRow = loDataTable.NewRow();
                loRow["familyid"] = lsSolutionId;
                loRow["extension"] = lo["value"].ToString();
                try
                {
                    // "extensionname004" is turned into "extensionprogid004" to find the progid
                    // entry with the same suffix; if none matches, progid stays DBNull.
                    foreach (DataRow loExt in loSolutionDataMeta.Select("name like '" + lo["name"].ToString().Replace("extensionname", "extensionprogid") + "'"))
                    {
                        loRow["progid"] = loExt["value"].ToString();
                    }
                }
                catch
                {

                }

                try
                {
                    // The suffix of the extensionname entry, e.g. "004", becomes the number used
                    // by both buttons.
                    loRow["number"] = lo["name"].ToString().Substring(lo["name"].ToString().Length - 3);
                }
                catch
                {

                }

                loDataTable.Rows.Add(loRow);
            }
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            return loDataTable;
        }

        /// <summary>
        /// Renders the extension table with extension and progid columns, the same
        /// more-than-12-rows scroll wrapper as the public-exe list, per-row delete and edit
        /// buttons, and an add button.
        /// </summary>
        public static string solutionGetHTMLExtension(DataTable loDataTable, string lsClientId, string lsSolutionId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            //Translate
            DataTable loContentTranslations = new DataTable();
            DataTable loRelationTranslations = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loTranslations = new DataSet();
                    loTranslations.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loContentTranslations = loTranslations.Tables[0].Copy();
                    loRelationTranslations = loTranslations.Tables[1].Copy();
                }
                catch
                {

                }
            }

            StringBuilder loHTML = new StringBuilder();

            string lsBackGroundColor = "#ffffff";

            // The wrapper div is opened here and closed after the table under the same condition,
            // so the markup stays balanced for any row count.
            if (loDataTable.Rows.Count > 12)
            {
                loHTML.AppendLine("<div style='width: 100%; height: 200px; overflow-y: scroll;'>");
            }
            loHTML.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");

            foreach (DataRow lo in loDataTable.Rows)
            {
                if (lsBackGroundColor == "#eeeeee")
                {
                    lsBackGroundColor = "#ffffff";
                }
                else
                {
                    lsBackGroundColor = "#eeeeee";
                }

                loHTML.AppendLine("<tr style='background-color: " + lsBackGroundColor + "; height: 36px;'>");
                //name
                loHTML.AppendLine("<td>" + HtmlText(lo["extension"]) + "</td>");
                loHTML.AppendLine("<td>" + HtmlText(lo["progid"]) + "</td>");
                // Delete opens solutionProgIdDeleteDialog, which the verb list also uses; type
                // "extension" tells it which kind of entry the number refers to.
                loHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + JsonAttr(lsSolutionId) + "\\\",\\\"number\\\":\\\"" + JsonAttr(lo["number"]) + "\\\",\\\"type\\\":\\\"extension\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionProgIdDeleteDialog\",true)' ><img src='" + HtmlText(lsApplicationPath) + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loRelationTranslations) + "' style='width: 22px; height: 22px;' /></div></td>");
                // Edit opens solutionExtensionDialog for this row's number.
                loHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + JsonAttr(lsSolutionId) + "\\\",\\\"number\\\":\\\"" + JsonAttr(lo["number"]) + "\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionExtensionDialog\",true)' ><img src='" + HtmlText(lsApplicationPath) + "/Content/images/edit.svg' title='" + clsString.TranslateItem("edit", "global", lsLanguage, ref loRelationTranslations) + "' style='width: 22px; height: 22px;' /></div></td>");
                loHTML.AppendLine("</tr>");

            }


            loHTML.AppendLine("</table>");
            if (loDataTable.Rows.Count > 12)
            {
                loHTML.AppendLine("</div>");
            }
            loHTML.AppendLine("<br />");
            // The add button passes an empty number to solutionExtensionDialog.
            loHTML.AppendLine("<div class='divButtonLong' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + JsonAttr(lsSolutionId) + "\\\",\\\"number\\\":\\\"\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionExtensionDialog\",true)' >" + clsString.TranslateItem("ButtonAdd", "global", lsLanguage, ref loRelationTranslations) + "</div>");

            return loHTML.ToString();
        }

        /// <summary>
        /// Returns one row per verbname entry, with the verb text, its verbcommand and verbprogid
        /// values found through the shared suffix, and the suffix as number.
        /// </summary>
        public static DataTable solutionGetDataVerb(string lsClientId, string lsSolutionId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            //Get DataSet
            DataTable loDataTable = new DataTable();
            loDataTable.Columns.Add("familyid", typeof(System.Guid));
            loDataTable.Columns.Add("number", typeof(string));
            loDataTable.Columns.Add("verb", typeof(string));
            loDataTable.Columns.Add("command", typeof(string));
            loDataTable.Columns.Add("progid", typeof(string));

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            DataTable loSolutionDataMeta = loDB.GetDataTable("SELECT * FROM sol_family_meta WHERE [familyid]='" + (lsSolutionId ?? "").Replace("'", "''") + "' order by [name] asc ");
            foreach (DataRow lo in loSolutionDataMeta.Select("name like 'verbname%'"))
            {
                DataRow loRow = loDataTable.NewRow();
                loRow["familyid"] = lsSolutionId;
                loRow["verb"] = lo["value"].ToString();
                try
                {
                    // "verbname001" becomes "verbcommand001" for the command lookup; this lookup
                    // has its own try, so a failure here still lets the progid lookup below run.
                    foreach (DataRow loExt in loSolutionDataMeta.Select("name like '" + lo["name"].ToString().Replace("verbname", "verbcommand") + "'"))
                    {
                        loRow["command"] = loExt["value"].ToString();
                    }
                }
                catch
                {

                }

                try
                {
                    // The progid lookup uses the same suffix, e.g. "verbname001" becomes
                    // "verbprogid001"; if no entry matches, progid stays DBNull.
                    foreach (DataRow loExt in loSolutionDataMeta.Select("name like '" + lo["name"].ToString().Replace("verbname", "verbprogid") + "'"))
                    {
                        loRow["progid"] = loExt["value"].ToString();
                    }
                }
                catch
                {

                }

                try
                {
                    // The suffix, e.g. "001", becomes the row's number; a name shorter than three
                    // characters leaves it DBNull.
                    loRow["number"] = lo["name"].ToString().Substring(lo["name"].ToString().Length - 3);
                }
                catch
                {

                }

                loDataTable.Rows.Add(loRow);
            }
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            return loDataTable;
        }

        /// <summary>
        /// Renders the verb table with verb, command and progid columns, the scroll wrapper for
        /// more than 12 rows, per-row delete and edit buttons, and an add button.
        /// </summary>
        public static string solutionGetHTMLVerb(DataTable loDataTable, string lsClientId, string lsSolutionId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            //Translate
            DataTable loContentTranslations = new DataTable();
            DataTable loRelationTranslations = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loTranslations = new DataSet();
                    loTranslations.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loContentTranslations = loTranslations.Tables[0].Copy();
                    loRelationTranslations = loTranslations.Tables[1].Copy();
                }
                catch
                {

                }
            }

            StringBuilder loHTML = new StringBuilder();

            string lsBackGroundColor = "#ffffff";

            if (loDataTable.Rows.Count > 12)
            {
                loHTML.AppendLine("<div style='width: 100%; height: 200px; overflow-y: scroll;'>");
            }
            loHTML.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");

            foreach (DataRow lo in loDataTable.Rows)
            {
                if (lsBackGroundColor == "#eeeeee")
                {
                    lsBackGroundColor = "#ffffff";
                }
                else
                {
                    lsBackGroundColor = "#eeeeee";
                }

                loHTML.AppendLine("<tr style='background-color: " + lsBackGroundColor + "; height: 36px;'>");
                // Empty lookups leave DBNull in the row; HtmlText turns it into an empty string,
                // so the cell renders blank.
                loHTML.AppendLine("<td>" + HtmlText(lo["verb"]) + "</td>");
                loHTML.AppendLine("<td>" + HtmlText(lo["command"]) + "</td>");
                loHTML.AppendLine("<td>" + HtmlText(lo["progid"]) + "</td>");
                // Shares solutionProgIdDeleteDialog with the extension list; type "verb" tells the
                // two apart.
                loHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + JsonAttr(lsSolutionId) + "\\\",\\\"number\\\":\\\"" + JsonAttr(lo["number"]) + "\\\",\\\"type\\\":\\\"verb\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionProgIdDeleteDialog\",true)' ><img src='" + HtmlText(lsApplicationPath) + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loRelationTranslations) + "' style='width: 22px; height: 22px;' /></div></td>");
                // Edit opens solutionVerbDialog for this row's number.
                loHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + JsonAttr(lsSolutionId) + "\\\",\\\"number\\\":\\\"" + JsonAttr(lo["number"]) + "\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionVerbDialog\",true)' ><img src='" + HtmlText(lsApplicationPath) + "/Content/images/edit.svg' title='" + clsString.TranslateItem("edit", "global", lsLanguage, ref loRelationTranslations) + "' style='width: 22px; height: 22px;' /></div></td>");
                loHTML.AppendLine("</tr>");

            }


            loHTML.AppendLine("</table>");
            if (loDataTable.Rows.Count > 12)
            {
                loHTML.AppendLine("</div>");
            }
            loHTML.AppendLine("<br />");
            // Add opens solutionVerbDialog with an empty number.
            loHTML.AppendLine("<div class='divButtonLong' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + JsonAttr(lsSolutionId) + "\\\",\\\"number\\\":\\\"\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionVerbDialog\",true)' >" + clsString.TranslateItem("ButtonAdd", "global", lsLanguage, ref loRelationTranslations) + "</div>");

            return loHTML.ToString();
        }



        /// <summary>
        /// Returns one row per extractedlook entry, with its value as look, the matching
        /// extractedreplace value as replace, and the name suffix as number, for the look/replace
        /// mapping list.
        /// </summary>
        public static DataTable solutionGetDataConvertVirtualPath(string lsClientId, string lsSolutionId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            //Get DataSet
            DataTable loDataTable = new DataTable();
            loDataTable.Columns.Add("familyid", typeof(System.Guid));
            loDataTable.Columns.Add("look", typeof(string));
            loDataTable.Columns.Add("replace", typeof(string));
            loDataTable.Columns.Add("number", typeof(string));

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            DataTable loSolutionDataMeta = loDB.GetDataTable("SELECT * FROM sol_family_meta WHERE [familyid]='" + (lsSolutionId ?? "").Replace("'", "''") + "' order by [name] asc ");
            // Every meta name starting with extractedlook yields a row, even when no
            // extractedreplace partner exists; replace then stays DBNull.
            foreach (DataRow lo in loSolutionDataMeta.Select("name like 'extractedlook%'"))
            {
                DataRow loRow = loDataTable.NewRow();
                loRow["familyid"] = lsSolutionId;
                loRow["look"] = lo["value"].ToString();
                try
                {
                    // "extractedlook003" becomes "extractedreplace003" to find the paired
                    // replacement value; the last match wins if several exist.
                    foreach (DataRow loExt in loSolutionDataMeta.Select("name like '" + lo["name"].ToString().Replace("extractedlook", "extractedreplace") + "'"))
                    {
                        loRow["replace"] = loExt["value"].ToString();
                    }
                }
                catch
                {

                }

                try
                {
                    // The suffix, e.g. "003", becomes the number the mapping dialogs use to find
                    // the pair.
                    loRow["number"] = lo["name"].ToString().Substring(lo["name"].ToString().Length - 3);
                }
                catch
                {

                }

                loDataTable.Rows.Add(loRow);
            }
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            return loDataTable;
        }

        /// <summary>
        /// Renders the look/replace mapping table with delete and edit buttons and an add button;
        /// there is no scroll wrapper here.
        /// </summary>
        public static string solutionGetHTMLConvertVirtualPath(DataTable loDataTable, string lsClientId, string lsSolutionId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            //Translate
            DataTable loContentTranslations = new DataTable();
            DataTable loRelationTranslations = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loTranslations = new DataSet();
                    loTranslations.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loContentTranslations = loTranslations.Tables[0].Copy();
                    loRelationTranslations = loTranslations.Tables[1].Copy();
                }
                catch
                {

                }
            }

            StringBuilder loHTML = new StringBuilder();

            string lsBackGroundColor = "#ffffff";

            loHTML.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");

            foreach (DataRow lo in loDataTable.Rows)
            {
                if (lsBackGroundColor == "#eeeeee")
                {
                    lsBackGroundColor = "#ffffff";
                }
                else
                {
                    lsBackGroundColor = "#eeeeee";
                }

                loHTML.AppendLine("<tr style='background-color: " + lsBackGroundColor + "; height: 36px;'>");
                //name
                loHTML.AppendLine("<td>" + HtmlText(lo["look"]) + "</td>");
                loHTML.AppendLine("<td>" + HtmlText(lo["replace"]) + "</td>");
                // The delete JSON carries no type key, unlike the public-exe, shortcut, extension
                // and verb lists, and opens solutionMappingDeleteDialog.
                loHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + JsonAttr(lsSolutionId) + "\\\",\\\"number\\\":\\\"" + JsonAttr(lo["number"]) + "\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionMappingDeleteDialog\",true)' ><img src='" + HtmlText(lsApplicationPath) + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loRelationTranslations) + "' style='width: 22px; height: 22px;' /></div></td>");
                // Edit opens solutionEditMappingDialog for this row's number.
                loHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + JsonAttr(lsSolutionId) + "\\\",\\\"number\\\":\\\"" + JsonAttr(lo["number"]) + "\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionEditMappingDialog\",true)' ><img src='" + HtmlText(lsApplicationPath) + "/Content/images/edit.svg' title='" + clsString.TranslateItem("edit", "global", lsLanguage, ref loRelationTranslations) + "' style='width: 22px; height: 22px;' /></div></td>");
                loHTML.AppendLine("</tr>");

            }


            loHTML.AppendLine("</table>");
            loHTML.AppendLine("<br />");
            // Add opens solutionEditMappingDialog with an empty number.
            loHTML.AppendLine("<div class='divButtonLong' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + JsonAttr(lsSolutionId) + "\\\",\\\"number\\\":\\\"\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionEditMappingDialog\",true)' >" + clsString.TranslateItem("ButtonAdd", "global", lsLanguage, ref loRelationTranslations) + "</div>");

            return loHTML.ToString();
        }

        /// <summary>
        /// Returns the sol_MSISteps rows of one solution as the database gives them, ordered by the
        /// order column, with no reshaping. The columns are whatever the table holds;
        /// solutionGetHTMLMSI reads commandline, order, id and familyid from them.
        /// </summary>
        public static DataTable solutionGetDataMSI(string lsClientId, string lsSolutionId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // The solution id has its quotes doubled so it stays inside the SQL string literal;
            // [order] is bracketed because ORDER is a reserved word in SQL.
            DataTable loDataTable = loDB.GetDataTable("SELECT * FROM sol_MSISteps WHERE [familyid]='" + (lsSolutionId ?? "").Replace("'", "''") + "' order by [order] asc ");

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            return loDataTable;
        }

        /// <summary>
        /// Renders the MSI steps table with command line and order columns and delete and edit
        /// buttons; it has no add button, takes no solution id, and reads the solution from each
        /// row's familyid instead.
        /// </summary>
        public static string solutionGetHTMLMSI(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            //Translate
            DataTable loContentTranslations = new DataTable();
            DataTable loRelationTranslations = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loTranslations = new DataSet();
                    loTranslations.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loContentTranslations = loTranslations.Tables[0].Copy();
                    loRelationTranslations = loTranslations.Tables[1].Copy();
                }
                catch
                {

                }
            }

            StringBuilder loHTML = new StringBuilder();

            string lsBackGroundColor = "#ffffff";

            loHTML.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");

            foreach (DataRow lo in loDataTable.Rows)
            {
                if (lsBackGroundColor == "#eeeeee")
                {
                    lsBackGroundColor = "#ffffff";
                }
                else
                {
                    lsBackGroundColor = "#eeeeee";
                }

                // The command line cell is 90% wide and the order cell 10%, with the two fixed
                // 36px button cells after them.
                loHTML.AppendLine("<tr style='background-color: " + lsBackGroundColor + "; height: 36px;'>");
                //name
                loHTML.AppendLine("<td style='width: 90%;'>" + HtmlText(lo["commandline"]) + "</td>");
                loHTML.AppendLine("<td style='width: 10%;'>" + HtmlText(lo["order"]) + "</td>");
                // Buttons here key on the row's id, sent as itemid, rather than a three-character
                // number.
                loHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"itemid\\\":\\\"" + JsonAttr(lo["id"]) + "\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionMSIDeleteDialog\",true)' ><img src='" + HtmlText(lsApplicationPath) + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loRelationTranslations) + "' style='width: 22px; height: 22px;' /></div></td>");
                // Edit also sends the row's familyid as solutionid, since this method has no
                // solution id parameter.
                loHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"itemid\\\":\\\"" + JsonAttr(lo["id"]) + "\\\",\\\"solutionid\\\":\\\"" + JsonAttr(lo["familyid"]) + "\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionMSIDialog\",true)' ><img src='" + HtmlText(lsApplicationPath) + "/Content/images/edit.svg' title='" + clsString.TranslateItem("edit", "global", lsLanguage, ref loRelationTranslations) + "' style='width: 22px; height: 22px;' /></div></td>");
                loHTML.AppendLine("</tr>");

            }


            loHTML.AppendLine("</table>");

            return loHTML.ToString();
        }

        /// <summary>
        /// Returns the sol_Files rows of one solution, split by lsFileType: "virtual" selects only
        /// virtual files, and any other value, null included, selects all the others.
        /// </summary>
        public static DataTable solutionGetDataAdditionalFiles(string lsClientId, string lsSolutionId, string lsFileType, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // The "or filetype is null" part is needed because in SQL NULL <> 'virtual' is not
            // true, so rows with no filetype would otherwise be left out of the non-virtual list.
            string lsSQL = "SELECT * FROM sol_Files WHERE [familyid]='" + (lsSolutionId ?? "").Replace("'", "''") + "' and (filetype<>'virtual' or filetype is null) ";

            // This is an exact, case-sensitive C# string comparison, so "Virtual" falls back to
            // the non-virtual query.
            if (lsFileType == "virtual")
            {
                lsSQL = "SELECT * FROM sol_Files WHERE [familyid]='" + (lsSolutionId ?? "").Replace("'", "''") + "' and filetype='virtual' ";
            }

            DataTable loDataTable = loDB.GetDataTable(lsSQL);

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            return loDataTable;
        }

        /// <summary>
        /// Renders the additional-files table with a name column and delete and edit buttons; there
        /// is no add button.
        /// </summary>
        public static string solutionGetHTMLAdditionalFiles(DataTable loDataTable, string lsClientId, string lsFileType, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            //Translate
            DataTable loContentTranslations = new DataTable();
            DataTable loRelationTranslations = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loTranslations = new DataSet();
                    loTranslations.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loContentTranslations = loTranslations.Tables[0].Copy();
                    loRelationTranslations = loTranslations.Tables[1].Copy();
                }
                catch
                {

                }
            }

            StringBuilder loHTML = new StringBuilder();

            string lsBackGroundColor = "#ffffff";

            loHTML.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");

            foreach (DataRow lo in loDataTable.Rows)
            {
                if (lsBackGroundColor == "#eeeeee")
                {
                    lsBackGroundColor = "#ffffff";
                }
                else
                {
                    lsBackGroundColor = "#eeeeee";
                }

                loHTML.AppendLine("<tr style='background-color: " + lsBackGroundColor + "; height: 36px;'>");
                //name
                loHTML.AppendLine("<td>" + HtmlText(lo["name"]) + "</td>");
                // Delete identifies the file only by its row id, sent as itemid.
                loHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"itemid\\\":\\\"" + JsonAttr(lo["id"]) + "\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionAdditionalFilesDeleteDialog\",true)' ><img src='" + HtmlText(lsApplicationPath) + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loRelationTranslations) + "' style='width: 22px; height: 22px;' /></div></td>");
                // Edit also sends the row's familyid and the lsFileType the list was built with,
                // so solutionAdditionalFilesDialog gets back the same virtual or non-virtual
                // filter.
                loHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + JsonAttr(lsClientId) + "\\\",\\\"itemid\\\":\\\"" + JsonAttr(lo["id"]) + "\\\",\\\"solutionid\\\":\\\"" + JsonAttr(lo["familyid"]) + "\\\",\\\"filetype\\\":\\\"" + JsonAttr(lsFileType) + "\\\",\\\"language\\\":\\\"" + JsonAttr(lsLanguage) + "\\\"}\",\"solutionAdditionalFilesDialog\",true)' ><img src='" + HtmlText(lsApplicationPath) + "/Content/images/edit.svg' title='" + clsString.TranslateItem("edit", "global", lsLanguage, ref loRelationTranslations) + "' style='width: 22px; height: 22px;' /></div></td>");
                loHTML.AppendLine("</tr>");

            }


            loHTML.AppendLine("</table>");

            return loHTML.ToString();
        }

        /// <summary>
        /// Turns any cell value into HTML-encoded text: null becomes "", DBNull becomes "" through
        /// its ToString, and characters such as &lt;, &amp;, " and ' are encoded, e.g. "a&lt;b"
        /// becomes "a&amp;lt;b".
        /// </summary>
        private static string HtmlText(object loValue)
        {
            return WebUtility.HtmlEncode(loValue == null ? "" : loValue.ToString());
        }

        /// <summary>
        /// Encodes a value for the JSON string that sits inside a JavaScript string inside an HTML
        /// attribute. The first layer, built in the loop, makes valid JSON string content; the
        /// return line adds the other two layers.
        /// </summary>
        private static string JsonAttr(object loValue)
        {
            StringBuilder loJson = new StringBuilder();
            // null becomes an empty string; DBNull also gives an empty string through ToString.
            foreach (char lc in (loValue == null ? "" : loValue.ToString()))
            {
                if (lc == '\\' || lc == '"')
                {
                    // A backslash or double quote gets a backslash in front, so a"b becomes a\"b
                    // and stays inside the JSON string.
                    loJson.Append('\\').Append(lc);
                }
                else if (lc < ' ' || lc == '\u2028' || lc == '\u2029')
                {
                    loJson.Append("\\u").Append(((int)lc).ToString("x4"));
                }
                else
                {
                    loJson.Append(lc);
                }
            }
            // JavaScript layer: every backslash and quote from the JSON text is escaped again, so
            // a\"b becomes a\\\"b. HtmlEncode then turns the quote into &quot; and a single quote
            // into &#39;, so neither can end the attribute. The browser undoes these in reverse:
            // the attribute gives a\\\"b, the JS literal gives a\"b, and JSON parsing gives a"b.
            return WebUtility.HtmlEncode(loJson.ToString().Replace("\\", "\\\\").Replace("\"", "\\\""));
        }


    }
}
