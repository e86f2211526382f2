/*
 * Builds the DataTables and HTML fragments for package information and configuration pages. Header
 * rows come either from an in-memory package object or from one joined database query, and the
 * ticket status list is a fixed set of five statuses whose labels a client's metadata can
 * override. Shortcut and property rows are prepared by the data methods and then rendered into
 * select and input controls by the HTML methods. The form field names written there (shortcut…,
 * propertymodified…, config…) are the same names the data methods look up in the submitted JSON
 * tables, so the prefixes must stay in step on both sides. Most methods load their labels from the
 * second table of content\menu.xml under the map path.
 */
using WelraNex;
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Security.Cryptography;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns four header rows (manufacturer, product with version, release name,
        /// architecture) for a package held in memory, with no database access. Each label is
        /// passed through TranslateItem with the "global" section and the requested language. The
        /// client, wrapper and application path arguments are not read here.
        /// </summary>
        public static DataTable packageinfoGetDataHeaderFromFastPackage(clsNextFastPackage loNextFastPackage, string lsClientId, string lsFastWrapperId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Starts empty so TranslateItem always receives a table, even when menu.xml is missing
            // or cannot be read.
            DataTable loTranslateTable = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    // Only the second table of menu.xml, index 1, is used as the translation
                    // source. Any read error, or a file with fewer than two tables, is swallowed
                    // and leaves the empty table in place.
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loTranslateTable = loDataSet.Tables[1].Copy();
                }
                catch { }
            }

            DataTable returntable = new DataTable
            {
                Columns =
                            {
                                {"section", typeof(string)},
                                {"name", typeof(string)},
                                {"value", typeof(string)}
                            }
            };

            DataRow newrow = returntable.NewRow();
            newrow["section"] = "header";
            newrow["name"] = clsString.TranslateItem("lblTitleManufacturer", "global", lsLanguage, ref loTranslateTable);
            newrow["value"] = loNextFastPackage.Manufacturer;
            returntable.Rows.Add(newrow);

            newrow = returntable.NewRow();
            newrow["section"] = "header";
            newrow["name"] = clsString.TranslateItem("lblTitleProduct", "global", lsLanguage, ref loTranslateTable);
            // The product and version are joined with one space, for example Product "Viewer" and
            // Version "5.1" give "Viewer 5.1".
            newrow["value"] = loNextFastPackage.Product + " " + loNextFastPackage.Version;
            returntable.Rows.Add(newrow);

            newrow = returntable.NewRow();
            newrow["section"] = "header";
            newrow["name"] = clsString.TranslateItem("lblTitleProductVersion", "global", lsLanguage, ref loTranslateTable);
            newrow["value"] = loNextFastPackage.ReleaseName;
            returntable.Rows.Add(newrow);

            newrow = returntable.NewRow();
            newrow["section"] = "header";
            newrow["name"] = clsString.TranslateItem("lblTitleApplicationArchitecture", "global", lsLanguage, ref loTranslateTable);
            newrow["value"] = loNextFastPackage.ArchitectureAsString;
            returntable.Rows.Add(newrow);

            return returntable;
        }

        /// <summary>
        /// Builds a section/name/value table for one deploy id in four blocks, always in the order
        /// header, sources, installation, advanced. The same query runs once for the header block,
        /// once for sources and once for advanced, and each block has its own try, so an error in
        /// one block keeps the rows it already added and the next block still runs. With no
        /// matching deploy id the result is only the fixed rows: one sources row and three
        /// installation rows.
        /// </summary>
        public static DataTable packageinfoGetDataHeaderFromDB(string lsDeployId, string lsClientId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            // The connection is given a TimeOut of 1800 before it is opened.
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // Dirty reads are enabled for this connection, and the isolation level is set back to
            // READ COMMITTED just before disconnecting at the end.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            DataTable loTranslateTable = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loTranslateTable = loDataSet.Tables[1].Copy();
                }
                catch { }
            }

            // The query joins software, package, release, deploy xml, manufacturer and
            // architecture with inner joins, so a deploy id missing any of those links returns no
            // rows. The productive package and family tables are outer-joined and do not filter
            // rows.
            string lsSQL = "select * ";
            lsSQL += "from pe_software ";
            lsSQL += "join pe_package on pe_package.softwareid=pe_software.softwareid ";
            lsSQL += "join pe_release on pe_release.packageid =pe_package.packageid ";
            lsSQL += "join pe_deployxml on pe_deployxml.releaseid =pe_Release.releaseid ";
            lsSQL += "join pe_Manufacturer on pe_Manufacturer.manufacturerid=pe_Software.manufacturerid ";
            lsSQL += "join pe_Architecture on pe_Architecture.architectureid=pe_Package.architectureid ";
            lsSQL += "left outer join pe_ProductivePackage on pe_ProductivePackage.id=pe_Release.releaseid ";
            lsSQL += "left outer join sol_family on sol_family.localsoftwareid=pe_software.softwareid ";
            // Single quotes in the deploy id are doubled so the value stays inside the SQL string
            // literal. A null id becomes an empty string.
            lsSQL += "where pe_deployxml.deployid='" + (lsDeployId ?? "").Replace("'", "''") + "' ";

            writeToLogFile("pacakgeinfogetdataheader " + lsSQL, ClueLogLevel._2_INFO);

            DataTable returntable = new DataTable();
            returntable.Columns.Add("section", typeof(string));
            returntable.Columns.Add("name", typeof(string));
            returntable.Columns.Add("value", typeof(string));


            try
            {
                // Each matching row adds four header rows. Several rows, for example from several
                // family matches in the outer join, repeat the whole group.
                foreach (DataRow loRow in loDB.GetDataTable(lsSQL,true).Rows)
                {
                    DataRow newrow = returntable.NewRow();
                    newrow["section"] = "header";
                    newrow["name"] = clsString.TranslateItem("lblTitleManufacturer", "global", lsLanguage, ref loTranslateTable);
                    newrow["value"] = loRow["manufacturertitle"].ToString();
                    returntable.Rows.Add(newrow);

                    newrow = returntable.NewRow();
                    newrow["section"] = "header";
                    newrow["name"] = clsString.TranslateItem("lblTitleProduct", "global", lsLanguage, ref loTranslateTable);
                    newrow["value"] = loRow["product"].ToString() + " " + loRow["version"].ToString();
                    returntable.Rows.Add(newrow);

                    newrow = returntable.NewRow();
                    newrow["section"] = "header";
                    newrow["name"] = clsString.TranslateItem("lblTitleProductVersion", "global", lsLanguage, ref loTranslateTable);
                    newrow["value"] = loRow["releasename"].ToString();
                    returntable.Rows.Add(newrow);

                    newrow = returntable.NewRow();
                    newrow["section"] = "header";
                    newrow["name"] = clsString.TranslateItem("lblTitleApplicationArchitecture", "global", lsLanguage, ref loTranslateTable);
                    // The architecture column is read by the plain name "title".
                    newrow["value"] = loRow["title"].ToString();
                    returntable.Rows.Add(newrow);
                }
            } catch { }


            // This sources row is added even when the query finds nothing.
            DataRow rw = returntable.NewRow();
            rw["section"] = "sources";
            rw["name"] = "Installation Sources";
            rw["value"] = "Included";
            returntable.Rows.Add(rw);

            try
            {
                foreach (DataRow r in loDB.GetDataTable(lsSQL,true).Rows)
                {
                    DataRow newrow = returntable.NewRow();
                    newrow["section"] = "sources";
                    newrow["name"] = "Format";
                    // A packagetypeid equal to the fixed id in the comparison, compared in lower
                    // case, shows "Legacy". Every other value, including an empty one, shows
                    // "MSI".
                    if (r["packagetypeid"].ToString().ToLower() == "551c4c56-805a-47df-9d8f-50f7dfbcd513") { newrow["value"] = "Legacy"; } else { newrow["value"] = "MSI"; }
                    returntable.Rows.Add(newrow);

                    newrow = returntable.NewRow();
                    newrow["section"] = "sources";
                    newrow["name"] = "Creation date";
                    // Convert.ToDateTime throws on a DBNull creation time. The outer try then ends
                    // the sources block, leaving only the rows added before it.
                    newrow["value"] = Convert.ToDateTime(r["creationtime"]).ToString("dd.MM.yyyy");
                    returntable.Rows.Add(newrow);

                    newrow = returntable.NewRow();
                    newrow["section"] = "sources";
                    newrow["name"] = "Download Size";
                    // The raw Size is converted to Int64 and formatted by GetSizeAsString.
                    // Unzipped Size below is handled the same way.
                    newrow["value"] = clsString.GetSizeAsString(Convert.ToInt64(r["Size"]));
                    returntable.Rows.Add(newrow);

                    newrow = returntable.NewRow();
                    newrow["section"] = "sources";
                    newrow["name"] = "Unzipped Size";
                    newrow["value"] = clsString.GetSizeAsString(Convert.ToInt64(r["UnzippedSize"]));
                    returntable.Rows.Add(newrow);

                    if (r["weburl"].ToString() != "") { newrow = returntable.NewRow(); newrow["section"] = "sources"; newrow["name"] = "Website"; newrow["value"] = r["weburl"].ToString(); returntable.Rows.Add(newrow); }
                    // The license and description checks each have their own try, so a missing
                    // column skips only that row and the loop goes on.
                    try { if (r["licenseurl"].ToString() != "") { newrow = returntable.NewRow(); newrow["section"] = "sources"; newrow["name"] = "License"; newrow["value"] = r["licenseurl"].ToString(); returntable.Rows.Add(newrow); } } catch { }
                    try { if (r["description"].ToString() != "") { newrow = returntable.NewRow(); newrow["section"] = "sources"; newrow["name"] = clsString.TranslateItem("description", "global", lsLanguage, ref loTranslateTable); newrow["value"] = r["description"].ToString(); returntable.Rows.Add(newrow); } } catch { }
                }
            } catch { }

            // The three installation rows are constants and do not depend on the query.
            DataRow r1 = returntable.NewRow();
            r1["section"] = "installation";
            r1["name"] = "Installation";
            r1["value"] = "Yes";
            returntable.Rows.Add(r1);

            r1 = returntable.NewRow();
            r1["section"] = "installation";
            r1["name"] = "Uninstallation";
            r1["value"] = "Yes";
            returntable.Rows.Add(r1);

            r1 = returntable.NewRow();
            r1["section"] = "installation";
            r1["name"] = "Reinstallation";
            r1["value"] = "Yes";
            returntable.Rows.Add(r1);

            try
            {
                foreach (DataRow r in loDB.GetDataTable(lsSQL, true).Rows)
                {
                    DataRow newrow = returntable.NewRow(); newrow["section"] = "advanced"; newrow["name"] = "Uninstallkey"; newrow["value"] = r["uninstallkey"].ToString(); returntable.Rows.Add(newrow);
                    // Only the x64 install folder column is read, and its label comes from the
                    // "fastwrapper" section rather than "global".
                    if (r["maininstallfolderx64"].ToString() != "") { newrow = returntable.NewRow(); newrow["section"] = "advanced"; newrow["name"] = clsString.TranslateItem("maininstallfolder", "fastwrapper", lsLanguage, ref loTranslateTable); newrow["value"] = r["maininstallfolderx64"].ToString(); returntable.Rows.Add(newrow); }
                    if (r["maininstallexe"].ToString() != "") { newrow = returntable.NewRow(); newrow["section"] = "advanced"; newrow["name"] = clsString.TranslateItem("maininstallexe", "global", lsLanguage, ref loTranslateTable); newrow["value"] = r["maininstallexe"].ToString(); returntable.Rows.Add(newrow); }

                }
            } catch { }

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            // The log gives the final row count. With no match this is 4: one sources row plus
            // three installation rows.
            writeToLogFile("returntable has " + returntable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            return returntable;
        }

        /// <summary>
        /// Returns five ticket status rows with a display name, value, order and colour.
        /// Client-specific labels from obk_Clients_Meta replace the default translations. Each row
        /// is written to the log before and after the labels and colours are applied.
        /// </summary>
        public static DataTable documentationGetDataTicketStatus2(string lsClientId, string lsLanguage, string lsConnectionString, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            DataTable loTranslateTable = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loTranslateTable = loDataSet.Tables[1].Copy();
                }
                catch { }
            }

            // The whole metadata set for the client is loaded once and then filtered in memory for
            // each status. Quotes in the client id are doubled for the SQL literal.
            DataTable loDataTableMeta = loDB.GetDataTable("SELECT * FROM obk_Clients_Meta where [client_id]='" + (lsClientId ?? "").Replace("'", "''") + "'", true);

            // status
            DataTable returntable = new DataTable();
            // Every column is typed as string, so the integer iOrder values are stored as text
            // such as "10".
            returntable.Columns.Add("orderstatus_id", typeof(string));
            returntable.Columns.Add("sName", typeof(string));
            returntable.Columns.Add("sValue", typeof(string));
            returntable.Columns.Add("iOrder", typeof(string));
            returntable.Columns.Add("sColor", typeof(string));

            // The orderstatus_id and iOrder are the same number in every row (10, 20, 40, 110,
            // 120). The translation key differs from that number; for example status 10 uses
            // "ticketstatus20".
            DataRow newrow = returntable.NewRow();
            newrow["orderstatus_id"] = "10";
            newrow["sName"] = clsString.TranslateItem("ticketstatus20", "global", lsLanguage, ref loTranslateTable);
            newrow["sValue"] = clsString.TranslateItem("ticketstatus20", "global", lsLanguage, ref loTranslateTable);
            newrow["iOrder"] = 10;
            returntable.Rows.Add(newrow);

            newrow = returntable.NewRow();
            newrow["orderstatus_id"] = "20";
            newrow["sName"] = clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref loTranslateTable);
            newrow["sValue"] = clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref loTranslateTable);
            newrow["iOrder"] = 20;
            returntable.Rows.Add(newrow);

            newrow = returntable.NewRow();
            newrow["orderstatus_id"] = "40";
            newrow["sName"] = clsString.TranslateItem("orderstatus70", "global", lsLanguage, ref loTranslateTable);
            newrow["sValue"] = clsString.TranslateItem("orderstatus70", "global", lsLanguage, ref loTranslateTable);
            newrow["iOrder"] = 40;
            returntable.Rows.Add(newrow);

            newrow = returntable.NewRow();
            newrow["orderstatus_id"] = "110";
            newrow["sName"] = clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref loTranslateTable);
            newrow["sValue"] = clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref loTranslateTable);
            newrow["iOrder"] = 110;
            returntable.Rows.Add(newrow);

            newrow = returntable.NewRow();
            newrow["orderstatus_id"] = "120";
            newrow["sName"] = clsString.TranslateItem("orderstatus74", "global", lsLanguage, ref loTranslateTable);
            newrow["sValue"] = clsString.TranslateItem("orderstatus74", "global", lsLanguage, ref loTranslateTable);
            newrow["iOrder"] = 120;
            returntable.Rows.Add(newrow);

            foreach (DataRow r in returntable.Rows)
            {
                foreach (DataColumn dc in returntable.Columns)
                {
                    writeToLogFile(dc.ColumnName + ":" + r[dc.ColumnName].ToString(), ClueLogLevel._2_INFO);
                }
            }

            writeToLogFile("documentationgetdataticketstatus: statustable has " + returntable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            foreach (DataRow r in returntable.Rows)
            {
                // The override key is "ticketstatus" plus iOrder, for example "ticketstatus40" for
                // status 40. Only a non-empty sValue replaces both sName and sValue, and if
                // several rows match, the last non-empty one wins.
                foreach (DataRow rmeta in loDataTableMeta.Select("sname='ticketstatus" + r["iOrder"].ToString() + "'"))
                {
                    writeToLogFile("documentationgetdataticketstatus: " + rmeta["sValue"].ToString() + " shoprow is [" + rmeta["svalue"].ToString() + "]", ClueLogLevel._2_INFO);
                    if (rmeta["svalue"].ToString() != "")
                    {
                        r["sName"] = rmeta["sValue"].ToString();
                        r["sValue"] = rmeta["sValue"].ToString();
                    }
                }

                Color loStatusColor = Color.Transparent;

                string lsId = r["orderstatus_id"].ToString();
                // The colour comes from the numeric orderstatus_id. Convert.ToInt32 would throw on
                // a non-numeric id, but all five ids here are numeric.
                r["scolor"] = clsString.GetColorForTicketStatus(Convert.ToInt32(lsId));
            }

            writeToLogFile("**********************", ClueLogLevel._2_INFO);

            foreach (DataRow r in returntable.Rows)
            {
                foreach (DataColumn dc in returntable.Columns)
                {
                    writeToLogFile(dc.ColumnName + ":" + r[dc.ColumnName].ToString(), ClueLogLevel._2_INFO);
                }
            }

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;

            return returntable;
        }

        /// <summary>
        /// Returns a copy of the shortcut table with a display title and an enabled flag added to
        /// each row, so the input table is not changed. The flag starts as "true", is set to
        /// "false" for desktop shortcuts and for titles containing "uninstall" or "readme", and is
        /// then overridden by any submitted argument named "shortcut" plus the shortcut id.
        /// </summary>
        public static DataTable msiGetDataShortcutTable(DataTable loShortcutTable, DataTable loJsonArgumentTable, string lsLanguage,string lsMapPath)
        {
            
            DataTable returntable = loShortcutTable.Copy();
            returntable.Columns.Add("shelper_title", typeof(string));
            returntable.Columns.Add("shelper_enabled", typeof(string));

            

            clsString helper = new clsString();
            foreach (DataRow r in returntable.Rows)
            {
                r["shelper_title"] = helper.GetFileNameFromMSIFormatted(r["Name"].ToString(),true);
                // The " (Desktop)" suffix is added before the word checks below, so those checks
                // see the suffixed title.
                if (r["Directory_"].ToString() == "DesktopFolder") { r["shelper_title"] = r["shelper_title"].ToString() + " (Desktop)"; }

                r["shelper_enabled"] = "true";
                if (r["Directory_"].ToString() == "DesktopFolder") { r["shelper_enabled"] = "false"; }
                // The check is case-insensitive, so "Uninstall Viewer" and "viewer UNINSTALL" both
                // start as disabled.
                if (r["shelper_title"].ToString().ToLower().Contains("uninstall")) { r["shelper_enabled"] = "false"; }
                if (r["shelper_title"].ToString().ToLower().Contains("readme")) { r["shelper_enabled"] = "false"; }

                foreach (DataRow ldrArg in loJsonArgumentTable.Rows)
                {
                    writeToLogFile("comparing jsonargument " + ldrArg["name"].ToString() + " to " + r["shortcut"].ToString(),ClueLogLevel._2_INFO);
                    // The names match the select names written by msiGetHTMLShortcutTable. For
                    // shortcut id "App", an argument "shortcutApp" with value "true" re-enables it
                    // even if it is a desktop or readme shortcut. Any value is copied as it is.
                    if (ldrArg["name"].ToString() == "shortcut" + r["shortcut"].ToString()) { r["shelper_enabled"] = ldrArg["value"].ToString(); }
                }

            }

            return returntable; 
        }

        /// <summary>
        /// Turns the MSI property table into editable rows holding the name, the original value,
        /// the current value, an input type and a dropdown pattern, sorted by property name. Only
        /// properties whose names are all uppercase and that IsKnownProperty does not accept are
        /// kept. The current value is taken from the submitted JSON table when a matching
        /// "propertymodified" entry exists.
        /// </summary>
        public static DataTable msiGetDataPropertyTable(DataTable loPropertyTable, DataTable loJsonTable, string lsLanguage, string lsMapPath)
        {
            DataTable lt = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataset = new DataSet();
                    loDataset.ReadXml(lsMapPath + "\\content\\menu.xml");
                    lt = loDataset.Tables[1].Copy();
                }
                catch { }
            }


            DataTable returntable = new DataTable();
            returntable.Columns.Add("name", typeof(string));
            returntable.Columns.Add("type", typeof(string));
            returntable.Columns.Add("originalvalue", typeof(string));
            returntable.Columns.Add("value", typeof(string));
            returntable.Columns.Add("pattern", typeof(string));

            foreach (DataRow r in loPropertyTable.Select("", "property asc"))
            {


                // Compares the name with its uppercase form, so "INSTALLDIR" passes and
                // "ProductName" is skipped.
                if (r["property"].ToString() == r["property"].ToString().ToUpper())
                {

                    if (!clsString.IsKnownProperty(r["property"].ToString(), r["value"].ToString()))
                    {
                        string lsValue = r["value"].ToString();
                        string lsModified = r["value"].ToString();
                        string lsProperty = r["property"].ToString();
                        string lsType = "text";
                        string lsPattern = "";

                        foreach (DataRow rModified in loJsonTable.Rows)
                        {
                            // The match is by prefix on "propertymodified" plus the property name,
                            // and the last matching row decides the value.
                            if (rModified["name"].ToString().StartsWith("propertymodified" + r["property"].ToString()))
                            {
                                lsModified = rModified["value"].ToString();
                            }
                        }


                        // The type is chosen from the current value, not the original. Each case
                        // pair keeps its own casing, so "Yes" gives the pattern
                        // "Yes:<Enabled>:#ccffcc|No:<Disabled>:#ffcccc". A value such as "2" or
                        // "on" falls to the default and becomes a plain text field.
                        switch (lsModified)
                        {
                            case "0":
                            case "1":
                                lsType = "dropdown";
                                // The pattern format is value:label:colour, with entries separated
                                // by "|". msiGetHTMLPropertyTable splits on exactly these
                                // characters.
                                lsPattern = "1:" + clsString.TranslateItem("Enabled", "global", lsLanguage, ref lt) + ":#ccffcc" + "|" + "0:" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref lt) + ":#ffcccc";
                                break;
                            case "Yes":
                            case "No":
                                lsType = "dropdown";
                                lsPattern = "Yes:" + clsString.TranslateItem("Enabled", "global", lsLanguage, ref lt) + ":#ccffcc" + "|" + "No:" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref lt) + ":#ffcccc";
                                break;
                            case "yes":
                            case "no":
                                lsType = "dropdown";
                                lsPattern = "yes:" + clsString.TranslateItem("Enabled", "global", lsLanguage, ref lt) + ":#ccffcc" + "|" + "no:" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref lt) + ":#ffcccc";
                                break;
                            case "YES":
                            case "NO":
                                lsType = "dropdown";
                                lsPattern = "YES:" + clsString.TranslateItem("Enabled", "global", lsLanguage, ref lt) + ":#ccffcc" + "|" + "NO:" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref lt) + ":#ffcccc";
                                break;
                            case "true":
                            case "false":
                                lsType = "dropdown";
                                lsPattern = "true:" + clsString.TranslateItem("Enabled", "global", lsLanguage, ref lt) + ":#ccffcc" + "|" + "false:" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref lt) + ":#ffcccc";
                                break;
                            case "True":
                            case "False":
                                lsType = "dropdown";
                                lsPattern = "True:" + clsString.TranslateItem("Enabled", "global", lsLanguage, ref lt) + ":#ccffcc" + "|" + "False:" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref lt) + ":#ffcccc";
                                break;
                            case "TRUE":
                            case "FALSE":
                                lsType = "dropdown";
                                lsPattern = "TRUE:" + clsString.TranslateItem("Enabled", "global", lsLanguage, ref lt) + ":#ccffcc" + "|" + "FALSE:" + clsString.TranslateItem("Disabled", "global", lsLanguage, ref lt) + ":#ffcccc";
                                break;
                            default:
                                lsType = "text";
                                lsPattern = "";
                                clsString.EncodeAsHTML(lsModified, false);
                                break;
                        }


                        DataRow drnew = returntable.NewRow();
                        drnew["name"] =lsProperty;
                        drnew["originalvalue"] =lsValue;
                        // The value column holds the submitted value when there is one, and the
                        // original stays in its own column so both can be shown.
                        drnew["value"] =lsModified;
                        drnew["type"] =lsType;
                        drnew["pattern"] =lsPattern;
                        returntable.Rows.Add(drnew);
                    }
                }

            }
            return returntable;
        }


        /// <summary>
        /// Renders one enable/disable select per shortcut, plus one launch condition select when
        /// the launch table has rows, each with an info button that opens a tooltip dialog. The
        /// shortcut table must already have the shelper_title, shelper_enabled and shortcut columns
        /// that msiGetDataShortcutTable adds. When both tables are empty, a single centred message
        /// is returned instead of a table.
        /// </summary>
        public static string msiGetHTMLShortcutTable(DataTable loShortTable, DataTable loLaunchTable, string lsLanguage, string lsMapPath)
        {
            DataTable lt = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataset = new DataSet();
                    loDataset.ReadXml(lsMapPath + "\\content\\menu.xml");
                    lt = loDataset.Tables[1].Copy();
                }
                catch { }
            }

            string lsReturn = "";
            
                if ((loShortTable.Rows.Count == 0) && (loLaunchTable.Rows.Count == 0)) { lsReturn += "<p>&nbsp;</p><center>The package has no shortcuts</center>"; } else
                {
                lsReturn += "<table style='width: 100%;'>";
                foreach (DataRow loRow in loShortTable.Rows) {
                    lsReturn += "<tr style='height: 36px;'><td style='width: 60%;'><div style='max-width: 100%; overflow: hidden;'>" + HttpUtility.HtmlEncode(loRow["shelper_title"].ToString()) + "</div></td><td style='width: 40%;'>";
                    // The select name "shortcut" plus the id is the key that
                    // msiGetDataShortcutTable looks for in the submitted arguments.
                    lsReturn += "<select noremove name='shortcut" + HttpUtility.HtmlEncode(loRow["shortcut"].ToString()) + "' id='shortcut" + HttpUtility.HtmlEncode(loRow["shortcut"].ToString()) + "' class='cluesel msiconfig' style='width: 100%' >";
                    string preselect = " selected ";
                    // Only the exact text "false" unselects "true". Any other flag value,
                    // including "0", leaves "true" selected.
                    if (loRow["shelper_enabled"].ToString() == "false") { preselect = ""; }
                    lsReturn += "<option value='true' color='#ccffcc' " + preselect + ">" + clsString.TranslateItem("enabled", "global", lsLanguage, ref lt) + "</option>";
                    preselect = "";
                    if (loRow["shelper_enabled"].ToString() == "false") { preselect = " selected"; }
                    lsReturn += "<option value='false' color='#ffcccc' " + preselect + ">" + clsString.TranslateItem("disabled", "global", lsLanguage, ref lt) + "</option>";
                    lsReturn += "</select>";
                    lsReturn += "</td>";
                    lsReturn += "<td style='width: 36px;' >";
                    lsReturn += "<div onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + clsString.TranslateItem("tooltipshortcut", "fastwrapper", lsLanguage, ref lt) + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"tooltipDialog\",false)' class=\"divButton\"><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div>";
                    lsReturn += "</td>";
                    lsReturn += "</tr>";
                }

                if (loLaunchTable.Rows.Count > 0)
                {
                    lsReturn += "<tr style='height: 36px;'><td style='width: 60%;'><div style='max-width: 100%; overflow: hidden;'>Launch Conditions</div></td><td style='width: 40%;'>";
                    // The launch condition select has no stored state and always opens with
                    // "disabled" selected.
                    lsReturn += "<select noremove name='launchcondition' id='launchcondition' class='cluesel msiconfig' style='width: 100%' >";
                    lsReturn += "<option value='true' color='#ccffcc' >" + clsString.TranslateItem("enabled", "global", lsLanguage, ref lt) + "</option>";
                    lsReturn += "<option value='false' color='#ffcccc' selected>" + clsString.TranslateItem("disabled", "global", lsLanguage, ref lt) + "</option>";
                    lsReturn += "</select>";
                    lsReturn += "</td>";
                    lsReturn += "<td style='width: 36px;' ><div onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + clsString.TranslateItem("tooltiplaunchcondition", "fastwrapper", lsLanguage, ref lt) + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"tooltipDialog\",false)'  class='divButton'><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div></td>";
                    lsReturn += "</tr>";

                }

                lsReturn += "</table>";
                }

            return lsReturn;
            

        }


        /// <summary>
        /// Renders one row per property: a dropdown built from the pattern, or a text input. A
        /// hidden input keeps the value, and an info button passes the property name, the
        /// manufacturer and product, and the language to a dialog. Any exception is logged and the
        /// table is still closed, so the caller gets valid markup that may hold fewer rows.
        /// </summary>
        public static string msiGetHTMLPropertyTable(DataTable loPropTable, string lsManufacturer, string lsProduct, string lsLanguage, string lsMapPath)
        {
            string lsReturn = "";
            writeToLogFile("start msiGetHTMLPropertyTable", ClueLogLevel._2_INFO);
            // The column names are logged before rendering.
            foreach (DataColumn c in loPropTable.Columns) { writeToLogFile(c.ColumnName, ClueLogLevel._2_INFO); }
            lsReturn += "<table style='width: 100%;'>";
            try
            {
                foreach (DataRow lrPropertyRows in loPropTable.Rows)
                {
                    string lsValue = lrPropertyRows["value"].ToString();

                    // The name is HTML-encoded once and used both as the visible label and inside
                    // the field names, so the "propertymodified" name read back by
                    // msiGetDataPropertyTable holds the encoded form.
                    string lsName = HttpUtility.HtmlEncode(lrPropertyRows["name"].ToString());

                    lsReturn += "<tr style='height: 36px;'><td style='width: 60%;'><div style='max-width: 100%; overflow: hidden;'>" + lsName + "</div></td><td style='width: 40%;'>";
                    if (lrPropertyRows["type"].ToString() == "dropdown")
                    {
                        lsReturn += "<select noremove name='propertymodified" + lsName + "' id='propertymodified" + lsName + "' class='cluesel msiconfig' style='width: 100%' >";
                        // For the entry "Yes:Enabled:#ccffcc", index 0 "Yes" becomes the option
                        // value, index 2 becomes the colour attribute, and the option text is
                        // "Enabled (Yes)". The option is selected when the row's value equals
                        // index 0 exactly.
                        foreach (string x in lrPropertyRows["pattern"].ToString().Split(Convert.ToChar("|")))
                        {
                            string preselect = "";
                            if (lrPropertyRows["value"].ToString() == x.Split(Convert.ToChar(":"))[0]) { preselect = " selected "; }
                            lsReturn += "<option value='" + x.Split(Convert.ToChar(":"))[0] + "' color='" + x.Split(Convert.ToChar(":"))[2] + "' " + preselect + ">" + x.Split(Convert.ToChar(":"))[1] + " (" + x.Split(Convert.ToChar(":"))[0] + ")</option>";
                        }
                        lsReturn += "</select>";
                    }
                    else
                    {
                        lsReturn += "<input name='propertymodified" + lsName + "' id='propertymodified" + lsName + "' class='choseninput msiconfig' style='width: 100%' value='" + HttpUtility.HtmlEncode(lrPropertyRows["value"].ToString()) + "' />";
                    }
                    // The hidden field keeps the value shown in the visible control under the
                    // "propertyoriginal" prefix.
                    lsReturn += "<input name='propertyoriginal" + lsName + "' id='propertyoriginal" + lsName + "' type=hidden class='msiconfig' value='" + clsString.EncodeAsHTML(lrPropertyRows["value"].ToString(), false) + "' />";

                    lsReturn += "</td>";
                    lsReturn += "<td style='width: 36px;' >";
                    // Each dynamic part goes through EncodeJsonInScriptAttribute because it sits
                    // inside a JSON string, inside a JavaScript string literal, inside a
                    // single-quoted onclick attribute.
                    lsReturn += "<div onclick='jsoncommondialog(event,\"{\\\"aitype\\\":\\\"Property\\\",\\\"parameter0\\\":\\\"" + EncodeJsonInScriptAttribute(lrPropertyRows["name"].ToString()) + "\\\",\\\"parameter1\\\":\\\"" + EncodeJsonInScriptAttribute(lsManufacturer + " " + lsProduct) + "\\\",\\\"language\\\":\\\"" + EncodeJsonInScriptAttribute(lsLanguage) + "\\\"}\",\"aitipDialog\",false)' class='divButton'><img src='/fragments2/content/images/info.svg' style='width: 22px; height: 22px;' /></div>";
                    lsReturn += "</td>";
                    lsReturn += "</tr>";
                }
            }
            catch (Exception e) { writeToLogFile("error " + e.Message, ClueLogLevel._2_INFO); }
            lsReturn += "</table>";
            writeToLogFile("emd msiGetHTMLPropertyTable", ClueLogLevel._2_INFO);
            return lsReturn;
        }

        /// <summary>
        /// Encodes text for those three nested layers, from the inside out. A double quote in a"b
        /// becomes a\"b for the JSON string, then a\\\"b for the outer JavaScript literal, and is
        /// finally HTML-encoded for the attribute. A null value becomes an empty string.
        /// </summary>
        private static string EncodeJsonInScriptAttribute(string lsText)
        {
            return HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(lsText ?? "")));
        }



        /// <summary>
        /// Reads a saved XML snapshot and lists each valid file and registry entry as type,
        /// internal path and remote path. A missing file gives an empty table with the three
        /// columns. A file that exists but cannot be parsed throws, because there is no try here.
        /// </summary>
        public static DataTable fastWrapperGetDataConfigs(string lsEnhancedConfigSnapshot)
        {
            DataTable returntable = new DataTable();
            returntable.Columns.Add("type", typeof(string));
            returntable.Columns.Add("internalpath", typeof(string));
            returntable.Columns.Add("remotepath", typeof(string));

            if (File.Exists(lsEnhancedConfigSnapshot))
            {
                DataSet ds = new DataSet();
                ds.ReadXml(lsEnhancedConfigSnapshot);

                foreach (DataTable dt in ds.Tables)
                {
                    // Only the tables named "files_and_folders" and "registry" are read, and all
                    // others are ignored. A row counts only when shelper_valid is exactly "true".
                    if (dt.TableName == "files_and_folders")
                    {
                        foreach (DataRow r in dt.Rows)
                        {
                            if (r["shelper_valid"].ToString() == "true")
                            {
                                DataRow newrow = returntable.NewRow();
                                newrow["type"] = "file";
                                newrow["internalpath"] = r["name"].ToString();
                                newrow["remotepath"] = r["shelper_path"].ToString();
                                returntable.Rows.Add(newrow);
                            }
                        }
                    }

                    if (dt.TableName == "registry")
                    {
                        foreach (DataRow r in dt.Rows)
                        {
                            if (r["shelper_valid"].ToString() == "true")
                            {
                                DataRow newrow = returntable.NewRow();
                                newrow["type"] = "registry";
                                newrow["internalpath"] = r["name"].ToString();
                                // Registry entries have no separate remote path, so the name fills
                                // both path columns.
                                newrow["remotepath"] = r["name"].ToString();
                                returntable.Rows.Add(newrow);
                            }
                        }
                    }




                }

                

            }
            return returntable;
        }

        /// <summary>
        /// Renders a table of config targets from fastWrapperGetDataConfigs, each with an
        /// enabled/disabled select. The selection comes from the submitted config table. After the
        /// table, every submitted config entry is also listed as plain text.
        /// </summary>
        public static string fastWrapperGetHTMLConfigs(DataTable loDataTable, DataTable loConfigFileTable, string lsLanguage, string lsMapPath)
        {
            string lsReturn = "";

            DataTable lt = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataset = new DataSet();
                    loDataset.ReadXml(lsMapPath + "\\content\\menu.xml");
                    lt = loDataset.Tables[1].Copy();
                }
                catch { }
            }

            StringBuilder lsHTML = new StringBuilder();

            lsHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            lsHTML.AppendLine("<thead>");
            lsHTML.AppendLine("<tr style='height: 36px;'><th style='width: 80%;' resize>Target</th><th style='width: 120px;'></th></tr>");
            lsHTML.AppendLine("</thead>");
            lsHTML.AppendLine("<tbody>");
            foreach (DataRow r in loDataTable.Rows)
            {
                lsHTML.AppendLine("<tr style='height: 36px;'><td><div class='middlefit' style='word-break: break-all; max-width: 400px;'>" + HttpUtility.HtmlEncode(r["remotepath"].ToString()) + "</div></td>");
                // The id is "config" plus the type, an underscore and PathToId of the internal
                // path, for example "configfile_" followed by the converted path. The lookup below
                // builds the same key.
                lsHTML.AppendLine("<td><select noremove class='cluesel' style='width: 100%;' id='config" + HttpUtility.HtmlEncode(r["type"].ToString()+"_" + clsString.PathToId(r["internalpath"].ToString()))  + "'>");
                string preselect = "";
                // The "true" option is selected if any matching entry has the exact value "true".
                // With no matching entry at all, "false" is selected.
                foreach (DataRow r1 in loConfigFileTable.Select("name='config" + r["type"].ToString() + "_" + clsString.PathToId(r["internalpath"].ToString()) + "'"))
                {
                    if (r1["value"].ToString() == "true") { preselect = " selected "; }
                }
                lsHTML.AppendLine("<option value='true' " + preselect + " color='#ccffcc'>" + clsString.TranslateItem("enabled", "global", lsLanguage, ref lt) + "</option>");
                // This flips the flag so that exactly one of the two options carries " selected ".
                if (preselect == " selected ") { preselect = ""; } else { preselect = " selected "; }
                lsHTML.AppendLine("<option value='false' " + preselect + " color='#ffcccc'>" + clsString.TranslateItem("disabled", "global", lsLanguage, ref lt) + "</option>");
                lsHTML.AppendLine("</select></td>");
                lsHTML.AppendLine("</tr>");
            }
            lsHTML.AppendLine("</tbody>");
            lsHTML.AppendLine("</table>");

            // Each submitted entry is written as "configfile name:value" with a line break, both
            // HTML-encoded, after the closing table tag.
            foreach (DataRow r in loConfigFileTable.Rows)
            {
                lsHTML.AppendLine("configfile " + HttpUtility.HtmlEncode(r["name"].ToString()) + ":" + HttpUtility.HtmlEncode(r["value"].ToString()) + "<br />");
            }


            lsReturn = lsHTML.ToString();
            return lsReturn;


        }
    }
}
