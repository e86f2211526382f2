/*
 * Turns installer feature, property and registry tables, plus per-client settings from the
 * database, into enriched DataTables and HTML fragments for a web page. The data methods return
 * copies of their input tables with extra helper columns (ihelper_ and shelper_ prefixes), and the
 * matching HTML methods read those columns back. msiGetHTMLFeatureTable therefore expects the
 * output of msiGetDataFeatureTable, and msiGetHTMLRegistryTable expects the output of
 * msiGetDataRegistryTable. Each method loads its own translation table from content\menu.xml under
 * lsMapPath. scheduledTasksGetTaskTypes queries the database to decide which task types a client
 * is offered.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns a copy of the feature table with three added columns: ihelper_tab (nesting
        /// depth, 1 for top level), ihelper_order (a numeric sort key that places children after
        /// their parent) and shelper_installlevel (the package install level, the same on every
        /// row).
        /// </summary>
        public static DataTable msiGetDataFeatureTable(DataTable loFeatureTable, DataTable loPropertyTable, DataTable loJsonArgumentTable,
            string lsLanguage, string lsMapPath)
        {
            // The translation table is the second table of the DataSet read from menu.xml, copied
            // out. A missing file or any read error leaves an empty table.
            DataTable loMenu = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenu = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }
            // "3" is used when the property table has no INSTALLLEVEL row. If several rows match,
            // the last one wins. The value stays a string here and is compared numerically in
            // msiGetHTMLFeatureTable.
            string lsInstallLevel = "3";
            foreach (DataRow loRow in loPropertyTable.Rows)
            {
                if (loRow["Property"].ToString() == "INSTALLLEVEL")
                {
                    lsInstallLevel = loRow["value"].ToString();
                }
            }
            // The copy leaves the caller's table untouched. Adding a column whose name already
            // exists in the input would throw a DuplicateNameException.
            DataTable loModFeatureTable = loFeatureTable.Copy();
            loModFeatureTable.Columns.Add("ihelper_tab", typeof(int));
            loModFeatureTable.Columns.Add("ihelper_order", typeof(int));
            loModFeatureTable.Columns.Add("shelper_installlevel", typeof(string));
            foreach (DataRow loRow in loModFeatureTable.Rows)
            {
                loRow["shelper_installlevel"] = lsInstallLevel;
                loRow["ihelper_tab"] = 1;
                // Top-level sort key is display times 1000000, so display "2" gives 2000000. An
                // empty or non-numeric display is swallowed and leaves ihelper_order as DBNull.
                try { loRow["ihelper_order"] = Convert.ToInt32(loRow["display"].ToString()) * 1000000; } catch { }
            }
            // Each pass recomputes every child row from its parent's current values. A grandchild
            // therefore only picks up its parent's updated depth and order on the pass after the
            // parent itself changed. Passes repeat while llDone is true and stop after the tenth.
            try
            {
                int liLoop = 0;
                bool llDone = false;
                do
                {
                    liLoop += 1;
                    foreach (DataRow loRow in loModFeatureTable.Rows)
                    {
                        if (loRow["feature_parent"].ToString() != "")
                        {
                            // The parent name is quoted straight into the filter expression.
                            // Normally one row matches; if several rows share that feature name,
                            // the last one processed sets the values.
                            foreach (DataRow loParentRow in loModFeatureTable.Select("feature='" + loRow["feature_parent"].ToString() + "'"))
                            {
                                llDone = true;
                                // Depth is the parent's depth plus one: top level 1, children 2,
                                // grandchildren 3 once propagated.
                                loRow["ihelper_tab"] = Convert.ToInt32(loParentRow["ihelper_tab"].ToString()) + 1;
                                // The multiplier depends on the pass number: 10000 on pass 1, 100
                                // on pass 2, and 1 from pass 3 on. Example on pass 1: parent order
                                // 2000000 and child display 3 give 2000000 + 3 * 10000 = 2030000.
                                long liOrderMultiplier = 1;
                                if (liLoop == 1)
                                {
                                    liOrderMultiplier = 10000;
                                }
                                if (liLoop == 2)
                                {
                                    liOrderMultiplier = 100;
                                }
                                // If the parent's ihelper_order is DBNull, Convert.ToInt32 throws.
                                // The outer catch then ends all remaining passes.
                                loRow["ihelper_order"] = Convert.ToInt32(loParentRow["ihelper_order"]) + Convert.ToInt32(loRow["display"].ToString()) * liOrderMultiplier;
                            }
                        }
                    }
                } while (llDone && liLoop < 10);
            }
            catch
            {
            }
            // The table is returned even after an exception in the passes, so rows may be only
            // partly updated.
            return loModFeatureTable;
        }

        /// <summary>
        /// Renders one HTML table row per feature: an indented title, an enabled/disabled select, a
        /// hidden input and an info button. It needs the ihelper_order, ihelper_tab and
        /// shelper_installlevel columns added by msiGetDataFeatureTable; sorting on a missing
        /// column makes Select throw.
        /// </summary>
        public static string msiGetHTMLFeatureTable(DataTable loFeatTable, string lsLanguage, string lsMapPath)
        {
            // Same menu.xml load as the other methods. Here loMenu supplies the option labels and
            // the tooltip text.
            DataTable loMenu = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenu = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }
            string lsHTML = "";
            lsHTML += "<table style='width: 100%;'>";
            // An empty filter selects every row, sorted ascending by ihelper_order, so each child
            // follows its parent when the keys come from msiGetDataFeatureTable.
            foreach (DataRow loRow in loFeatTable.Select("", "ihelper_order asc"))
            {
                // The feature name is used when the title is empty.
                string lsTitle = loRow["title"].ToString();
                if (lsTitle == "")
                {
                    lsTitle = loRow["feature"].ToString();
                }
                // Example: title "Core", level 1 and install level 3 give "Core (1/3)". The same
                // string becomes the value of the hidden featureoriginal input.
                lsTitle = lsTitle + " (" + loRow["level"].ToString() + "/" + loRow["shelper_installlevel"].ToString() + ")";
                // Indentation is built from 35px floated images. Depth 2 gets a connector before
                // the icon, and depth 3 gets a blank spacer and then the connector. Every other
                // depth, including 1 and anything deeper than 3, gets the single icon.
                string lsPrefixImage = "<img src='/fragments2/content/images/featurewhite_enabled.png' style='width: 35px; height: 16px; float: left;' />";
                if (loRow["ihelper_tab"].ToString() == "2")
                {
                    lsPrefixImage = "<img src='/fragments2/content/images/featuregrid_bottom.png' style='width: 35px; height: 16px; float: left;' />";
                    lsPrefixImage += "<img src='/fragments2/content/images/featurewhite_enabled.png' style='width: 35px; height: 16px; float: left;' />";
                }
                if (loRow["ihelper_tab"].ToString() == "3")
                {
                    lsPrefixImage = "<img src='/fragments2/content/images/transparent.png' style='width: 35px; height: 16px; float: left;' />";
                    lsPrefixImage += "<img src='/fragments2/content/images/featuregrid_bottom.png' style='width: 35px; height: 16px; float: left;' />";
                    lsPrefixImage += "<img src='/fragments2/content/images/featurewhite_enabled.png' style='width: 35px; height: 16px; float: left;' />";
                }
                lsHTML = lsHTML + "<tr style='height: 36px;'><td style='width: 70%;'>" + lsPrefixImage + "<div style='max-width: 100%; overflow: hidden; padding-left: 4px'>" + clsString.EncodeAsHTML(lsTitle, false) + "</div></td><td style='width: 30%;'>";
                // A feature is enabled when install level >= feature level, so level 4 under
                // install level 3 is disabled. The flag is the string "true" or "false". If either
                // number fails to parse, the feature stays enabled.
                string llEnabled = "true";
                try
                {
                    if (Convert.ToInt32(loRow["shelper_installlevel"].ToString()) < Convert.ToInt32(loRow["level"].ToString()))
                    {
                        llEnabled = "false";
                    }
                }
                catch
                {
                }
                // Both name and id are "featuremodified" plus the HTML-encoded feature name,
                // matching the "featureoriginal" input added below, so the two fields share the
                // same feature suffix. The level attribute carries the feature level, and both
                // fields carry the class msiconfig.
                lsHTML = lsHTML + "<select noremove level='" + clsString.EncodeAsHTML(loRow["level"].ToString(), false) + "' name='featuremodified" + clsString.EncodeAsHTML(loRow["feature"].ToString(), false) + "' id='featuremodified" + clsString.EncodeAsHTML(loRow["feature"].ToString(), false) + "' class='cluesel msiconfig' style='width: 100%' >";
                string lsChecked = "";
                if (llEnabled == "true")
                {
                    lsChecked = " selected";
                }
                // Exactly one of the two options gets " selected", chosen by llEnabled. The labels
                // come from TranslateItem with "global" as the second argument.
                lsHTML = lsHTML + "<option value='enabled' color='#ccffcc' " + lsChecked + ">" + clsString.TranslateItem("enabled", "global", lsLanguage, ref loMenu) + "</option>";
                lsChecked = "";
                if (llEnabled == "false")
                {
                    lsChecked = " selected";
                }
                lsHTML = lsHTML + "<option value='disabled' color='#ffcccc' " + lsChecked + ">" + clsString.TranslateItem("disabled", "global", lsLanguage, ref loMenu) + "</option>";
                lsHTML += "</select>";
                // The hidden input keeps the title with its level suffix, not the enabled state.
                lsHTML = lsHTML + "<input name='featureoriginal" + clsString.EncodeAsHTML(loRow["feature"].ToString(), false) + "' id='featureoriginal" + clsString.EncodeAsHTML(loRow["feature"].ToString(), false) + "' type=hidden value='" + clsString.EncodeAsHTML(lsTitle, false) + "' class='msiconfig' />";
                lsHTML += "</td>";
                lsHTML += "<td style='width: 36px;' >";
                // The onclick passes a JSON string, escaped for nesting inside a JavaScript string
                // inside an HTML attribute, with "tooltip" and "language" keys, to
                // jsoncommondialog using the dialog name "tooltipDialog".
                lsHTML = lsHTML + "<div onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + clsString.TranslateItem("existingpackagetooltip", "global", lsLanguage, ref loMenu) + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"tooltipDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div>";
                lsHTML += "</td>";
                lsHTML += "</tr>";
            }
            lsHTML += "</table>";
            return lsHTML;
        }
        /// <summary>
        /// Returns a copy of the registry table with shelper_ columns. Key, name and value are
        /// copied as strings, the type is fixed to "REG_SZ" for every row, and a hidden search-tag
        /// div is built that msiGetHTMLRegistryTable places in the key cell.
        /// </summary>
        public static DataTable msiGetDataRegistryTable(DataTable loRegistryTable, DataTable loPropertyTable, DataTable loJsonArgumentTable,
            string lsLanguage, string lsMapPath)
        {
            DataTable loMenu = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenu = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }
            DataTable loModRegTable = loRegistryTable.Copy();
            loModRegTable.Columns.Add("shelper_key", typeof(string));
            loModRegTable.Columns.Add("shelper_name", typeof(string));
            loModRegTable.Columns.Add("shelper_value", typeof(string));
            loModRegTable.Columns.Add("shelper_type", typeof(string));
            loModRegTable.Columns.Add("shelper_searchtag", typeof(string));
            // An exception on any row ends the loop. Earlier rows keep their helper values, and
            // later rows keep DBNull in the added columns.
            try
            {
                foreach (DataRow loRow in loModRegTable.Rows)
                {
                    loRow["shelper_key"] = loRow["key"].ToString();
                    loRow["shelper_name"] = loRow["name"].ToString();
                    loRow["shelper_value"] = loRow["value"].ToString();
                    loRow["shelper_type"] = "REG_SZ";
                    // The search text is key, name and value, each passed through
                    // RemoveUglyJsonCharacters and then HTML-encoded, joined by spaces.
                    // registry_ddlvalid is fixed at "all true", the words matching the "all" and
                    // "true" option values of the dropdown rendered by msiGetHTMLRegistryTable.
                    loRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag_registry\">'{ \"registry_txtSearch\":\"" + clsString.EncodeAsHTML(clsString.RemoveUglyJsonCharacters(loRow["shelper_key"].ToString()), false) + " " + clsString.EncodeAsHTML(clsString.RemoveUglyJsonCharacters(loRow["shelper_name"].ToString()), false) + " " + clsString.EncodeAsHTML(clsString.RemoveUglyJsonCharacters(loRow["shelper_value"].ToString()), false) + "\",\"registry_ddlvalid\":\"all true\"}'</div>";
                    // Every backslash in the finished tag becomes a space, so a key "a\b" becomes
                    // the search text "a b".
                    loRow["shelper_searchtag"] = loRow["shelper_searchtag"].ToString().Replace("\\", " ");
                }
            }
            catch
            {
            }
            return loModRegTable;
        }

        /// <summary>
        /// Renders a filter bar and a sortable table of registry entries from the output of
        /// msiGetDataRegistryTable. It needs the shelper_key, shelper_name, shelper_value and
        /// shelper_searchtag columns.
        /// </summary>
        public static string msiGetHTMLRegistryTable(DataTable loRegTable, string lsLanguage, string lsMapPath)
        {
            DataTable loMenu = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenu = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }
            string lsHTML = "";
            StringBuilder loHTML = new StringBuilder();
            // The text box and the dropdown both call gridSearch('searchtag_registry') on every
            // change, which is the class of the hidden search-tag divs. The dropdown starts on
            // "true".
            loHTML.AppendLine("<table style='width: 100%;'>");
            loHTML.AppendLine("<tr><td style='width: 25%;'>");
            loHTML.AppendLine("<input id='registry_txtSearch' onkeyup=\"gridSearch('searchtag_registry')\" class=\"chosensearch\" style=\"width: 100%;\" />");
            loHTML.AppendLine("</td><td style='width: 60%;'></td>");
            loHTML.AppendLine("</td><td style='width: 15%;'>");
            loHTML.AppendLine("<select id='registry_ddlValid' onchange=\"gridSearch('searchtag_registry')\" class=\"chosen\" style=\"width: 100%;\">");
            loHTML.AppendLine("<option value='all'>(all)</option>");
            loHTML.AppendLine("<option value='true' selected>true</option>");
            loHTML.AppendLine("<option value='false'>false</option>");
            loHTML.AppendLine("</select>");
            loHTML.AppendLine("</td></tr>");
            loHTML.AppendLine("</table>");
            loHTML.AppendLine("<br />");
            lsHTML = lsHTML + loHTML.ToString();
            // Both style parts are empty, so every header gets an empty style attribute.
            // lsLazyLoad only adds the lazyload class to the table.
            string lsWrapContent = "";
            string lsMinWidth = "";
            string lsLazyLoad = " lazyload";
            lsHTML = lsHTML + "<table style=\"width: 100%;\" id=\"reg\" class=\"gridsearchtable layoutfixed " + lsLazyLoad + "\">";
            lsHTML += "<thead>";
            lsHTML += "<tr style='height: 36px;'>";
            lsHTML = lsHTML + "<th resize sort style='" + lsWrapContent + lsMinWidth + "'>" + "Key" + "</th>";
            lsHTML = lsHTML + "<th resize sort style='" + lsWrapContent + lsMinWidth + "'>" + "Name" + "</th>";
            lsHTML = lsHTML + "<th resize sort style='" + lsWrapContent + lsMinWidth + "'>" + "Value" + "</th>";
            lsHTML += "</tr>";
            lsHTML += "</thead>";
            lsHTML += "<tbody>";
            // Rows are sorted by key, then name.
            foreach (DataRow loRow in loRegTable.Select("", "shelper_key asc, shelper_name asc"))
            {
                lsHTML += "<tr>";
                // The search tag is appended without further encoding because its text parts were
                // HTML-encoded when the tag was built.
                lsHTML = lsHTML + "<td>" + clsString.EncodeAsHTML(loRow["shelper_key"].ToString(), false) + loRow["shelper_searchtag"].ToString() + "</td>";
                lsHTML = lsHTML + "<td>" + clsString.EncodeAsHTML(loRow["shelper_name"].ToString(), false) + "</td>";
                lsHTML = lsHTML + "<td>" + clsString.EncodeAsHTML(loRow["shelper_value"].ToString(), false) + "</td>";
                lsHTML += "</tr>";
            }
            lsHTML += "</tbody>";
            lsHTML += "</table>";
            return lsHTML;
        }

        /// <summary>
        /// Builds the list of task types a client can schedule. Each row has value (the internal
        /// task id), name (display text) and image (a path under lsApplicationPath). Which rows
        /// appear depends on lsFixedTaskTypes and on this client's cus_General settings.
        /// </summary>
        public static DataTable scheduledTasksGetTaskTypes(string lsClientId, string lsFixedTaskTypes,
            string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            DataTable loMenu = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenu = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }
            // Doubling single quotes lets the client id sit inside the SQL string literals below;
            // a null id becomes empty.
            string lsSafeClientId = (lsClientId ?? "").Replace("'", "''");
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // Dirty reads apply to the queries that follow. READ COMMITTED is set again just
            // before disconnecting at the end.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            DataTable loTaskInstallUninstallRepairType = loDB.GetDataTable("SELECT * FROM [pe_TaskInstallUninstallRepairType] ORDER BY [Name] ASC", true);
            DataTable loTaskTable = new DataTable();
            loTaskTable.Columns.Add("name", typeof(string));
            loTaskTable.Columns.Add("value", typeof(string));
            loTaskTable.Columns.Add("image", typeof(string));
            // With "message", this whole block is skipped and the result holds only message,
            // releaselist and releaserollout. Any other value, including null, produces the full
            // list.
            if (lsFixedTaskTypes != "message")
            {
                foreach (DataRow loTaskInstallUninstallRepairRow in loTaskInstallUninstallRepairType.Rows)
                {
                    // Only rows named install, uninstall or repair, compared case-insensitively,
                    // are used, in the order of the Name sort from the query. All other rows in
                    // the table are ignored.
                    if (loTaskInstallUninstallRepairRow["Name"].ToString().ToLower() == "install" ||
                        loTaskInstallUninstallRepairRow["Name"].ToString().ToLower() == "uninstall" ||
                        loTaskInstallUninstallRepairRow["Name"].ToString().ToLower() == "repair")
                    {
                        string lsTaskInstallUninstallRepairName = "";
                        // The translated text is used, falling back to the database name when
                        // TranslateItem returns an empty string.
                        lsTaskInstallUninstallRepairName = clsString.TranslateItem(loTaskInstallUninstallRepairRow["Name"].ToString(), "global", lsLanguage, ref loMenu);
                        if (lsTaskInstallUninstallRepairName == "")
                        {
                            lsTaskInstallUninstallRepairName = loTaskInstallUninstallRepairRow["name"].ToString();
                        }
                        string lsTaskInstallUninstallRepairImage = "";
                        switch (loTaskInstallUninstallRepairRow["Name"].ToString().ToLower())
                        {
                            case "install": lsTaskInstallUninstallRepairImage = lsApplicationPath + "/Content/images/install.svg"; break;
                            case "uninstall": lsTaskInstallUninstallRepairImage = lsApplicationPath + "/Content/images/uninstall.svg"; break;
                            case "repair": lsTaskInstallUninstallRepairImage = lsApplicationPath + "/Content/images/repair.svg"; break;
                        }
                        DataRow loTaskTableNewRow = loTaskTable.NewRow();
                        // value keeps the database name with its original casing, while name holds
                        // the display text.
                        loTaskTableNewRow["value"] = loTaskInstallUninstallRepairRow["name"].ToString();
                        loTaskTableNewRow["name"] = lsTaskInstallUninstallRepairName;
                        loTaskTableNewRow["image"] = lsTaskInstallUninstallRepairImage;
                        loTaskTable.Rows.Add(loTaskTableNewRow);
                    }
                }
                {
                    // The four power actions are always added in full mode.
                    DataRow loTaskTableNewRow = loTaskTable.NewRow();
                    loTaskTableNewRow["value"] = "wakeup";
                    loTaskTableNewRow["name"] = clsString.TranslateItem("dialogpoweron", "global", lsLanguage, ref loMenu);
                    loTaskTableNewRow["image"] = lsApplicationPath + "/Content/images/power_on.svg";
                    loTaskTable.Rows.Add(loTaskTableNewRow);
                }
                {
                    DataRow loTaskTableNewRow = loTaskTable.NewRow();
                    loTaskTableNewRow["value"] = "reboot";
                    loTaskTableNewRow["name"] = clsString.TranslateItem("btnReboot", "global", lsLanguage, ref loMenu);
                    loTaskTableNewRow["image"] = lsApplicationPath + "/Content/images/reboot.svg";
                    loTaskTable.Rows.Add(loTaskTableNewRow);
                }
                {
                    DataRow loTaskTableNewRow = loTaskTable.NewRow();
                    loTaskTableNewRow["value"] = "hibernate";
                    loTaskTableNewRow["name"] = clsString.TranslateItem("hibernate", "global", lsLanguage, ref loMenu);
                    loTaskTableNewRow["image"] = lsApplicationPath + "/Content/images/hibernate.svg";
                    loTaskTable.Rows.Add(loTaskTableNewRow);
                }
                {
                    DataRow loTaskTableNewRow = loTaskTable.NewRow();
                    loTaskTableNewRow["value"] = "shutdown";
                    loTaskTableNewRow["name"] = clsString.TranslateItem("dialogpoweroff", "global", lsLanguage, ref loMenu);
                    loTaskTableNewRow["image"] = lsApplicationPath + "/Content/images/power_off.svg";
                    loTaskTable.Rows.Add(loTaskTableNewRow);
                }
                // Backup and restore are shown by default. Any cus_General row for this client
                // with backupenabled set to disabled hides both.
                string lsClientEnabled = "enabled";
                DataTable loCusGeneralTable = loDB.GetDataTable("select * from cus_General where sname='backupenabled' and client_id='" + lsSafeClientId + "' and svalue='disabled'", true);
                foreach (DataRow loCusGeneralRow in loCusGeneralTable.Rows)
                {
                    lsClientEnabled = "disabled";
                }
                if (lsClientEnabled == "enabled")
                {
                    {
                        DataRow loTaskTableNewRow = loTaskTable.NewRow();
                        loTaskTableNewRow["value"] = "backup";
                        loTaskTableNewRow["name"] = clsString.TranslateItem("backup", "deliveries.staging", lsLanguage, ref loMenu);
                        loTaskTableNewRow["image"] = lsApplicationPath + "/Content/images/backup.svg";
                        loTaskTable.Rows.Add(loTaskTableNewRow);
                    }
                    {
                        DataRow loTaskTableNewRow = loTaskTable.NewRow();
                        loTaskTableNewRow["value"] = "restore";
                        loTaskTableNewRow["name"] = clsString.TranslateItem("restore", "deliveries.staging", lsLanguage, ref loMenu);
                        loTaskTableNewRow["image"] = lsApplicationPath + "/Content/images/restore.svg";
                        loTaskTable.Rows.Add(loTaskTableNewRow);
                    }
                }
                // Patching defaults to enabled, and when several rows match, the last sValue
                // returned wins. Any value other than exactly "disabled", such as "Disabled" or an
                // empty string, keeps both patch entries.
                string lsPatchingEnabled = "enabled";
                DataTable loCusGeneralPatchingTable = loDB.GetDataTable("select * from cus_General where sname='patchingenabled' and client_id='" + lsSafeClientId + "'", true);
                foreach (DataRow loCusGeneralRow in loCusGeneralPatchingTable.Rows)
                {
                    lsPatchingEnabled = loCusGeneralRow["sValue"].ToString();
                }
                writeToLogFile("patching enabled: " + lsPatchingEnabled, ClueLogLevel._2_INFO);
                if (lsPatchingEnabled != "disabled")
                {
                    {
                        DataRow loTaskTableNewRow = loTaskTable.NewRow();
                        loTaskTableNewRow["value"] = "patchread";
                        loTaskTableNewRow["name"] = clsString.TranslateItem("btnRead", "deliveries.patching", lsLanguage, ref loMenu);
                        loTaskTableNewRow["image"] = lsApplicationPath + "/Content/images/refresh.svg";
                        loTaskTable.Rows.Add(loTaskTableNewRow);
                    }
                    {
                        DataRow loTaskTableNewRow = loTaskTable.NewRow();
                        loTaskTableNewRow["value"] = "patchinstall";
                        loTaskTableNewRow["name"] = clsString.TranslateItem("btnPatch", "deliveries.patching", lsLanguage, ref loMenu);
                        loTaskTableNewRow["image"] = lsApplicationPath + "/Content/images/patching.svg";
                        loTaskTable.Rows.Add(loTaskTableNewRow);
                    }
                }
                // Defender works the opposite way: it is hidden unless the last matching sValue is
                // exactly "enabled". Its two display names are fixed English text, not translated.
                string lsDefenderEnabled = "disabled";
                DataTable loCusGeneralDefenderTable = loDB.GetDataTable("select * from cus_General where sname='defenderenabled' and client_id='" + lsSafeClientId + "'", true);
                foreach (DataRow loCusGeneralDefenderRow in loCusGeneralDefenderTable.Rows)
                {
                    lsDefenderEnabled = loCusGeneralDefenderRow["sValue"].ToString();
                }
                writeToLogFile("defenderenabled: " + lsDefenderEnabled, ClueLogLevel._2_INFO);
                if (lsDefenderEnabled == "enabled")
                {
                    {
                        DataRow loTaskTableNewRow = loTaskTable.NewRow();
                        loTaskTableNewRow["value"] = "defenderread";
                        loTaskTableNewRow["name"] = "Refresh Defender";
                        loTaskTableNewRow["image"] = lsApplicationPath + "/Content/images/defenderread.svg";
                        loTaskTable.Rows.Add(loTaskTableNewRow);
                    }
                    {
                        DataRow loTaskTableNewRow = loTaskTable.NewRow();
                        loTaskTableNewRow["value"] = "defenderaction";
                        loTaskTableNewRow["name"] = "Execute Scan";
                        loTaskTableNewRow["image"] = lsApplicationPath + "/Content/images/defenderscan.svg";
                        loTaskTable.Rows.Add(loTaskTableNewRow);
                    }
                }
                {
                    // Script and both do-not-disturb entries are always added in full mode.
                    DataRow loTaskTableNewRow = loTaskTable.NewRow();
                    loTaskTableNewRow["value"] = "script";
                    loTaskTableNewRow["name"] = "Script";
                    loTaskTableNewRow["image"] = lsApplicationPath + "/Content/images/packagetype6bc9a4c6-11a7-4a76-8698-a0f5aa7d4401.svg";
                    loTaskTable.Rows.Add(loTaskTableNewRow);
                }
                {
                    DataRow loTaskTableNewRow = loTaskTable.NewRow();
                    loTaskTableNewRow["value"] = "donotdisturb";
                    loTaskTableNewRow["name"] = clsString.TranslateItem("donotdisturb", "global", lsLanguage, ref loMenu);
                    loTaskTableNewRow["image"] = lsApplicationPath + "/Content/images/donotdisturb.svg";
                    loTaskTable.Rows.Add(loTaskTableNewRow);
                }
                {
                    DataRow loTaskTableNewRow = loTaskTable.NewRow();
                    loTaskTableNewRow["value"] = "undonotdisturb";
                    loTaskTableNewRow["name"] = clsString.TranslateItem("undonotdisturb", "global", lsLanguage, ref loMenu);
                    loTaskTableNewRow["image"] = lsApplicationPath + "/Content/images/undonotdisturb.svg";
                    loTaskTable.Rows.Add(loTaskTableNewRow);
                }
            }
            {
                // These three entries are appended in every mode, always at the end of the list.
                DataRow loTaskTableNewRow = loTaskTable.NewRow();
                loTaskTableNewRow["value"] = "message";
                loTaskTableNewRow["name"] = clsString.TranslateItem("dialogpinboardmessage", "global", lsLanguage, ref loMenu);
                loTaskTableNewRow["image"] = lsApplicationPath + "/Content/images/mail.svg";
                loTaskTable.Rows.Add(loTaskTableNewRow);
            }
            {
                DataRow loTaskTableNewRow = loTaskTable.NewRow();
                loTaskTableNewRow["value"] = "releaselist";
                loTaskTableNewRow["name"] = "releaselist";
                loTaskTableNewRow["image"] = lsApplicationPath + "/Content/images/profile.svg";
                loTaskTable.Rows.Add(loTaskTableNewRow);
            }
            {
                DataRow loTaskTableNewRow = loTaskTable.NewRow();
                loTaskTableNewRow["value"] = "releaserollout";
                loTaskTableNewRow["name"] = "releaserollout";
                loTaskTableNewRow["image"] = lsApplicationPath + "/Content/images/intune.svg";
                loTaskTable.Rows.Add(loTaskTableNewRow);
            }
            // The row order of loTaskTable is simply the order of the additions above. The
            // isolation level is reset before the connection is closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            return loTaskTable;
        }
    }
}
