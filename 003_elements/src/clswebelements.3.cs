/*
 * Builds a client's software library: libraryGetDataSoftware reads software rows with per-row flag
 * subqueries, adds helper columns (display title, highest local version, hidden search-tag
 * markup), appends store-family rows and managed-raw rows tagged 'sccm' or 'intune', and returns a
 * copy sorted by title. libraryGetHTMLSoftware turns such a table into an HTML table whose cells
 * call client-side script functions, then adds two "please wait" placeholder rows. It reads the
 * shelper_*, licenseid, parameterid and packagetype* columns, so its input is expected to come
 * from libraryGetDataSoftware. libraryGetDataSCCMRelease returns release-shaped data for one
 * managed-raw id. Each data method opens its own clsDB connection, sets READ UNCOMMITTED on it and
 * disconnects before returning.
 */
using WelraNex;
using Ionic.Zlib;
using Ionic.Zip;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace elements {
    public partial class clsWebElements {
        #region library
        /// <summary>
        /// Loads every software row for one client and enriches it for display. The connection is
        /// opened first, then the main query runs, then helper columns are filled row by row. Extra
        /// rows are appended from families and managed-raw inventory, and the result is re-sorted
        /// by title into a fresh table. The HTML method and the client-side filter depend on the
        /// helper columns and on the search-tag format built here.
        /// </summary>
        public static System.Data.DataTable libraryGetDataSoftware(string lsClientId, string lsConnectionString, string lsAppliationPath, string lsMapPath) {
            elements.clsDB loDB = new elements.clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            // Setting Connected opens the connection. Every query below runs on it, and it is
            // closed again at the end of the method.
            loDB.Connected = true;

            // Single quotes are doubled so the id can sit inside a T-SQL string literal; for
            // example a'b becomes a''b. This escaped form is used in the three client-filtered
            // queries.
            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");

            clsWebElements.writeToLogFile("libraryGetDataSoftware start", WelraNex.ClueLogLevel._2_INFO);

            // Allows dirty reads for the rest of this session on this connection. The level is set
            // back to READ COMMITTED before disconnecting.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            clsWebElements.writeToLogFile("refreshing software", WelraNex.ClueLogLevel._2_INFO);

            loDB.GetDataTable("SELECT * FROM pe_ReleaseMeta JOIN pe_Release ON pe_Release.ReleaseId=pe_ReleaseMeta.ReleaseId JOIN pe_Package ON pe_Package.PackageId=pe_Release.PackageId WHERE [name]='internalid'", true);

            // Each added column is a correlated TOP(1) subquery, so it yields one value per
            // software row, or NULL when nothing matches. Later code tests these columns with
            // ToString() != "". DBNull.ToString() returns "", so a NULL means "flag not set".
            string lscommand = "SELECT * ";
            lscommand += ", (select top(1) [license_id] FROM pe_license_content where pe_Software.softwareid=pe_license_content.software_id) [LicenseId] ";
            // ReleaseName holds the name of one release of any package of this software whose
            // deploy entry is linked to a collection with one of the three listed status ids.
            lscommand += ", (select top(1) [ReleaseName] FROM pe_Release join pe_Package on pe_Package.PackageID=pe_Release.PackageID join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID join pe_DeployXMLRelease on pe_DeployXMLRelease.DeployID=pe_DeployXML.DeployID join pe_Collection on pe_Collection.CollectionID=pe_DeployXMLRelease.CollectionID where pe_Package.SoftwareID=pe_Software.SoftwareID and (pe_DeployXMLRelease.StatusID='A236799E-30B4-4DE8-81A3-D0DCB50ECE24' or pe_DeployXMLRelease.StatusID='E87D986B-7C9B-4A2E-8BB9-BA7E5EA33845' or pe_DeployXMLRelease.StatusID='CDA38753-B974-4633-8881-9791A8D5C922')) [ReleaseName] ";
            // packagetypesoftware is non-null when any package of the software has one of the
            // listed type ids. One of these ids is also tested alone for packagetypelive, so such
            // a package sets both flags.
            lscommand += ", (SELECT TOP(1) [packagetypeid] FROM [pe_Package] WHERE ([packagetypeid]='190F2F55-B1F9-434B-818E-65AB4F02A131' OR [packagetypeid]='551C4C56-805A-47DF-9D8F-50F7DFBCD513' OR [packagetypeid]='97054A19-A3B6-4213-9A30-AD50D7270344' OR [packagetypeid]='F20B2729-DD60-43C5-BF37-3E91E50C89C8' OR [packagetypeid]='0AAAB7BB-D78A-4946-80D3-E96976738168' OR [packagetypeid]='8125e251-8dac-4256-88e2-88500d42cf28' OR [packagetypeid]='97caaa76-76fa-43c6-ab50-94655e4f0219' or [packagetypeid]='3dec7323-c71d-4c55-b167-dc8ab08d5dac' ) AND [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId]) [packagetypesoftware] ";
            lscommand += ", (SELECT TOP(1) [packagetypeid] FROM [pe_Package] WHERE ([packagetypeid]='775f1abb-bcac-4756-a81a-ea29d4ad4653' OR [packagetypeid]='01463bf3-2e83-4951-9048-7a6e0885394c' OR [packagetypeid]='1c626268-baec-4478-a877-116a907ff253' OR [packagetypeid]='3e5321ec-916c-4587-8d31-f25e7924b7b7' OR [packagetypeid]='d98a6fa4-3e46-4e7a-8f5a-6359e0872f6a') AND [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId]) [packagetypehardware] ";
            lscommand += ", (SELECT TOP(1) [packagetypeid] FROM [pe_Package] WHERE ([packagetypeid]='728fb1a7-f02f-4d29-b8cd-91e417639548') AND [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId]) [packagetypehardwarepe] ";
            lscommand += ", (SELECT TOP(1) [packagetypeid] FROM [pe_Package] WHERE ([packagetypeid]='9ec362a5-e60c-44b0-a9cc-bf70ea84ba30') AND [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId]) [packagetypeos] ";
            lscommand += ", (SELECT TOP(1) [packagetypeid] FROM [pe_Package] WHERE ([packagetypeid]='6bc9a4c6-11a7-4a76-8698-a0f5aa7d4401') AND [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId]) [packagetypescripts] ";
            lscommand += ", (SELECT TOP(1) [packagetypeid] FROM [pe_Package] WHERE ([packagetypeid]='074F1E15-EB41-4994-8F78-70E7E0578A2B') AND [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId]) [packagetypemanual] ";
            lscommand += ", (SELECT TOP(1) [packagetypeid] FROM [pe_Package] WHERE ([packagetypeid]='6F3DC853-213A-4730-83EC-42267E234AE3') AND [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId]) [packagetypegarbage] ";
            lscommand += ", (SELECT TOP(1) [packagetypeid] FROM [pe_Package] WHERE ([packagetypeid]='97caaa76-76fa-43c6-ab50-94655e4f0219') AND [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId]) [packagetypelive] ";
            lscommand += ", (SELECT TOP(1) [packagetypeid] FROM [pe_Package] WHERE ([packagetypeid]='3dec7323-c71d-4c55-b167-dc8ab08d5dab') AND [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId]) [packagetypereference] ";
            // packagetype holds the type id of any package of the software, with no filter. It
            // becomes the "all <id>" sub-type value in the search tag.
            lscommand += ", (SELECT TOP(1) [packagetypeid] FROM [pe_Package] WHERE [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId]) [packagetype] ";
            // msstoreid is the family's microsoftstoreid meta value. Store-family rows appended
            // later are skipped when a software row already carries the same msstoreid.
            lscommand += ", (select top(1) [value] from sol_Family_Meta join sol_Family on sol_Family.id=sol_Family_Meta.FamilyId where sol_family_meta.Name='microsoftstoreid' and localsoftwareid=pe_software.softwareid) [msstoreid] ";
            lscommand += ", (SELECT TOP(1) [parameterid] FROM [pe_SoftwareParameter] WHERE [pe_SoftwareParameter].[SoftwareId]=[pe_Software].[SoftwareId]) [parameterid] ";
            lscommand += "FROM [pe_Software] ";
            lscommand += "JOIN [pe_Manufacturer] ON [pe_Manufacturer].[ManufacturerId]=[pe_Software].[ManufacturerId] ";
            lscommand += "WHERE [client_id]='" + lsClientIdSql + "' ";
            // This ordering only sets the order in which rows are processed. The returned table is
            // re-sorted by shelper_softwaretitle at the end.
            lscommand += "ORDER BY [ManufacturerTitle] ASC, [Product] ASC, [Version] ASC";

            clsWebElements.writeToLogFile(lscommand, WelraNex.ClueLogLevel._2_INFO);
            // The query text is also written through ClueLog to the webelements.log path, in
            // addition to the writeToLogFile call above.
            ClueLog.log(lscommand, ClueLogLevel._2_INFO, "%temp%\\webelements.log", "", true);

            // All packages joined with their releases, for every client, are loaded once. Each
            // software row then filters this table in memory with DataTable.Select on softwareid.
            System.Data.DataTable ldtReleases = loDB.GetDataTable("SELECT * FROM [pe_Package] JOIN [pe_Release] ON [pe_Release].[PackageId]=[pe_Package].[PackageId]", true);
            System.Data.DataTable ldtDataSoftware = loDB.GetDataTable(lscommand, true);
            // The helper columns are added after the load, so they start as DBNull in every row.
            // Rows appended later fill in only some of them.
            ldtDataSoftware.Columns.Add("shelper_softwaretitle", typeof(string));
            ldtDataSoftware.Columns.Add("shelper_searchtag", typeof(string));
            ldtDataSoftware.Columns.Add("shelper_imageurl", typeof(string));
            ldtDataSoftware.Columns.Add("shelper_originalsoftwareid", typeof(string));
            ldtDataSoftware.Columns.Add("shelper_localversion", typeof(string));
            ldtDataSoftware.Columns.Add("shelper_targetversion", typeof(string));
            ldtDataSoftware.Columns.Add("bhelper_visible", typeof(bool));

            clsString loString = new clsString();

            foreach (System.Data.DataRow r in ldtDataSoftware.Rows) {
                r["shelper_localversion"] = "";
                string releasename = "";
                // Keeps the highest calculated version among this software's releases.
                // System.Version compares the parts as numbers: if the calculated strings are 1.2
                // and 1.10, then 1.10 wins, unlike string order. Any name that System.Version
                // cannot parse throws, and the empty catch skips that release. releasename stays
                // "" when no release succeeds.
                foreach (System.Data.DataRow lrn in ldtReleases.Select("softwareid='" + r["softwareid"].ToString() + "'")) {
                    try {
                        System.Version lVersion = new System.Version(clsString.GetCalculatedVersion(lrn["ReleaseName"].ToString()));
                        System.Version lVersionOld = new System.Version(clsString.GetCalculatedVersion(releasename));
                        if (lVersion.CompareTo(lVersionOld) > 0) {
                            releasename = clsString.GetCalculatedVersion(lrn["ReleaseName"].ToString());
                            string ldid = lrn["deployid"].ToString();
                        }
                    } catch {

                    }
                }
                r["shelper_localversion"] = releasename;
                // Every library row gets the same transparent placeholder image under the
                // application path, and starts out not visible.
                r["shelper_imageurl"] = lsAppliationPath + "/Content/images/transparent.png";
                r["bhelper_visible"] = false;

                if (lsClientId.ToLower() != "e2ef5b9c-2757-4399-94b3-9042134c3284") {
                    try {
                        string loservessoft = r["originalsoftwareid"].ToString();
                    } catch { }
                }

                // The display title is "manufacturer product version". It is passed through
                // RemoveUglyJsonCharacters because it ends up inside markup and pseudo-JSON text.
                r["shelper_softwaretitle"] = r["manufacturertitle"].ToString() + " " + r["product"].ToString() + " " + r["version"].ToString();
                r["shelper_softwaretitle"] = clsString.RemoveUglyJsonCharacters(r["shelper_softwaretitle"].ToString());


                string lstag = r["manufacturertitle"].ToString() + " " + r["product"].ToString() + " " + r["version"].ToString();
                try {
                    foreach (System.Data.DataRow rr in ldtReleases.Select("softwareid='" + r["softwareid"].ToString() + "'")) {
                        lstag += rr["Releaseid"].ToString() + " ";
                        lstag += rr["ReleaseComment"].ToString().Replace("\\", " ") + " ";
                    }

                    foreach (System.Data.DataRow lrr in ldtReleases.Select("softwareid='" + r["softwareid"].ToString() + "'")) {
                        lstag += " " + lrr["value"].ToString();
                    }

                    lstag = clsString.RemoveUglyJsonCharacters(lstag);
                    // Every '|' in the search text is replaced by a space.
                    lstag = lstag.Replace("|", " ");
                } catch { }

                // The software type is a space-separated token list that always starts with "all",
                // with one token per flag column that is set. For example, a row with
                // packagetypesoftware and packagetypelive set gives "all software liveapp".
                // packagetypereference adds the same "manual" token as packagetypemanual.
                string lssoftwaretype = "all";
                if (r["packagetypesoftware"].ToString() != "") { lssoftwaretype += " software"; }
                if (r["packagetypehardware"].ToString() != "") { lssoftwaretype += " hardware"; }
                if (r["packagetypehardwarepe"].ToString() != "") { lssoftwaretype += " hardwarepe"; }
                if (r["packagetypeos"].ToString() != "") { lssoftwaretype += " os"; }
                if (r["packagetypescripts"].ToString() != "") { lssoftwaretype += " scripts"; }
                if (r["packagetypemanual"].ToString() != "") { lssoftwaretype += " manual"; }
                if (r["packagetypereference"].ToString() != "") { lssoftwaretype += " manual"; }
                if (r["packagetypegarbage"].ToString() != "") { lssoftwaretype += " garbage"; }
                if (r["packagetypelive"].ToString() != "") { lssoftwaretype += " liveapp"; }

                lstag = clsString.RemoveUglyJsonCharacters(lstag);
                string lssubhardwaretype = "all " + r["packagetype"].ToString();

                // A hidden div carries pseudo-JSON in single quotes, keyed by
                // MainContent_txtSearch, ddlSoftwareType and ddlSubHardwareType. The free text and
                // the sub-type are HTML-encoded; the type list is built only from fixed tokens.
                // libraryGetHTMLSoftware searches this exact string for 'ddlSoftwareType':'sccm'
                // or 'intune', so the format must not change.
                lstag = "<div style='display: none;' class='searchtag'>{ 'MainContent_txtSearch':'" + System.Net.WebUtility.HtmlEncode(lstag.Trim()) + "', 'ddlSoftwareType':'" + lssoftwaretype + "', 'ddlSubHardwareType':'" + System.Net.WebUtility.HtmlEncode(lssubhardwaretype) + "' }</div>";
                r["shelper_searchtag"] = lstag;
            }

            // add microsoft store applications
            clsWebElements.writeToLogFile("adding root", WelraNex.ClueLogLevel._2_INFO);
            // Reads this client's families that have a microsoftstoreid meta entry, with that
            // value exposed as msstoreid.
            System.Data.DataTable ldtMS = loDB.GetDataTable("select *, (select top(1) [value] from sol_Family_Meta where FamilyId=sol_Family.id and sol_Family_Meta.Name='microsoftstoreid') [msstoreid] from sol_family where clientid='" + lsClientIdSql + "' and (select top(1) [value] from sol_Family_Meta where FamilyId=sol_Family.id and sol_Family_Meta.Name='microsoftstoreid') is not null", true);
            clsWebElements.writeToLogFile("found " + ldtMS.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);

            clsWebElements.writeToLogFile("table has now " + ldtDataSoftware.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            foreach (System.Data.DataRow r in ldtMS.Rows) {
                // A family is appended only if no row already in the table has the same msstoreid.
                // This stops a store app that is already present as a software row from showing up
                // twice.
                if (ldtDataSoftware.Select("msstoreid='" + r["msstoreid"].ToString() + "'").Length == 0) {
                    try {
                        // The family id fills every id-like column (manufacturer, product,
                        // softwareid, originalsoftwareid). Any failure while setting a column is
                        // caught and logged. Because Rows.Add is the last statement in the try, a
                        // failed row is never added half-filled.
                        System.Data.DataRow lr = ldtDataSoftware.NewRow();
                        lr["manufacturerid"] = r["id"].ToString();
                        lr["ManufacturerID1"] = r["id"].ToString();
                        lr["product"] = r["id"].ToString();
                        lr["version"] = "";
                        lr["ManufacturerTitle"] = r["manufacturer"].ToString();
                        lr["Deleted"] = 0;
                        lr["shelper_softwaretitle"] = r["manufacturer"].ToString() + " " + r["product"].ToString();
                        lr["softwareid"] = r["id"].ToString();
                        lr["originalsoftwareid"] = r["id"].ToString();
                        // Store-family rows are tagged with the fixed type "all software", so they
                        // appear under the software filter. Their flag columns stay DBNull, which
                        // the renderer reads as "not set".
                        lr["shelper_searchtag"] = "<div style='display: none;' class='searchtag'>{ 'MainContent_txtSearch':'" + System.Net.WebUtility.HtmlEncode(lr["shelper_softwaretitle"].ToString()) + "', 'ddlSoftwareType':'all software', 'ddlSubHardwareType':'all' }</div>";
                        ldtDataSoftware.Rows.Add(lr);
                        clsWebElements.writeToLogFile("added row..., new " + ldtDataSoftware.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
                    } catch (Exception exc1) {
                        clsWebElements.writeToLogFile("error " + exc1.Message, WelraNex.ClueLogLevel._2_INFO);
                    }
                }
            }

            // sccm managedraw applications
            string lssql = "select * from inv_ManagedRaw join obk_guideline on obk_guideline.id=inv_ManagedRaw.guidelineid where (select top(1) [id] from obk_GuidelineMeta where obk_GuidelineMeta.GuidelineId=obk_Guideline.Id and obk_GuidelineMeta.Name='shopdeployment' and obk_GuidelineMeta.Value='sccm') is not null and obk_guideline.clientid='" + lsClientIdSql + "' order by publisher, displayname ";
            System.Data.DataTable ldtManagedRaw = loDB.GetDataTable(lssql, true);
            clsWebElements.writeToLogFile(lssql, WelraNex.ClueLogLevel._2_INFO);

            clsWebElements.writeToLogFile(ldtManagedRaw.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            foreach (System.Data.DataRow r in ldtManagedRaw.Rows) {
                try {
                    System.Data.DataRow lr = ldtDataSoftware.NewRow();
                    lr["manufacturerid"] = r["id"].ToString();
                    lr["ManufacturerID1"] = r["id"].ToString();
                    lr["product"] = r["id"].ToString();
                    lr["version"] = "";
                    lr["ManufacturerTitle"] = r["publisher"].ToString();
                    lr["Deleted"] = 0;
                    lr["shelper_softwaretitle"] = r["publisher"].ToString() + " " + r["displayname"].ToString();
                    lr["softwareid"] = r["id"].ToString();
                    lr["originalsoftwareid"] = r["id"].ToString();
                    // The type token 'sccm' is what makes libraryGetHTMLSoftware attach
                    // sccmsoftwareselected to this row's name cell.
                    lr["shelper_searchtag"] = "<div style='display: none;' class='searchtag'>{ 'MainContent_txtSearch':'" + System.Net.WebUtility.HtmlEncode(lr["shelper_softwaretitle"].ToString()) + "', 'ddlSoftwareType':'sccm', 'ddlSubHardwareType':'all' }</div>";
                    ldtDataSoftware.Rows.Add(lr);
                } catch (Exception exc1) {
                    clsWebElements.writeToLogFile("error " + exc1.Message, WelraNex.ClueLogLevel._2_INFO);
                }
            }

            // intune managedraw applications
            lssql = "select * from inv_ManagedRaw join obk_guideline on obk_guideline.id=inv_ManagedRaw.guidelineid where (select top(1) [id] from obk_GuidelineMeta where obk_GuidelineMeta.GuidelineId=obk_Guideline.Id and obk_GuidelineMeta.Name='shopdeployment' and obk_GuidelineMeta.Value='intune') is not null and obk_guideline.clientid='" + lsClientIdSql + "' order by publisher, displayname ";
            ldtManagedRaw = loDB.GetDataTable(lssql, true);
            clsWebElements.writeToLogFile("intune " + lssql, WelraNex.ClueLogLevel._2_INFO);

            clsWebElements.writeToLogFile("intune " + ldtManagedRaw.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            foreach (System.Data.DataRow r in ldtManagedRaw.Rows) {
                try {
                    System.Data.DataRow lr = ldtDataSoftware.NewRow();
                    lr["manufacturerid"] = r["id"].ToString();
                    lr["ManufacturerID1"] = r["id"].ToString();
                    lr["product"] = r["id"].ToString();
                    lr["version"] = "";
                    lr["ManufacturerTitle"] = r["publisher"].ToString();
                    lr["Deleted"] = 0;
                    lr["shelper_softwaretitle"] = r["publisher"].ToString() + " " + r["displayname"].ToString();
                    lr["softwareid"] = r["rawid"].ToString();
                    lr["originalsoftwareid"] = r["id"].ToString();
                    lr["shelper_searchtag"] = "<div style='display: none;' class='searchtag'>{ 'MainContent_txtSearch':'" + System.Net.WebUtility.HtmlEncode(lr["shelper_softwaretitle"].ToString()) + "', 'ddlSoftwareType':'intune', 'ddlSubHardwareType':'all' }</div>";
                    ldtDataSoftware.Rows.Add(lr);
                } catch (Exception exc1) {
                    clsWebElements.writeToLogFile("error " + exc1.Message, WelraNex.ClueLogLevel._2_INFO);
                }
            }

            clsWebElements.writeToLogFile("table has new " + ldtDataSoftware.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            // The isolation level is set back to READ COMMITTED before the connection is closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            clsWebElements.writeToLogFile("end refreshing software", WelraNex.ClueLogLevel._2_INFO);
            clsWebElements.writeToLogFile("libraryGetDataSoftware end", WelraNex.ClueLogLevel._2_INFO);
            // The tables are already held in memory, so the connection can be closed before the
            // sort and copy below.
            loDB.Connected = false;
            loDB = null;

            // Clone copies only the schema. Rows are then copied in title order, so iterating Rows
            // on the returned table gives sorted output; for example "Apache 2" comes before "Zip
            // 1". Values are copied column by column by name.
            System.Data.DataTable ldtDataSoftwareOut = ldtDataSoftware.Clone();
            System.Data.DataRow[] sortedRows = ldtDataSoftware.Select("", "shelper_softwaretitle asc");
            foreach (System.Data.DataRow row in sortedRows) {
                System.Data.DataRow newRow = ldtDataSoftwareOut.NewRow();
                foreach (System.Data.DataColumn col in ldtDataSoftware.Columns) {
                    newRow[col.ColumnName] = row[col.ColumnName];
                }
                ldtDataSoftwareOut.Rows.Add(newRow);
            }


            return ldtDataSoftwareOut;
        }

        /// <summary>
        /// Renders the software table as HTML rows with six cells each. The cells hold the search
        /// tag with a hidden import button, the clickable name, then cloud-status, merge, license
        /// and parameter cells. The row matching lsSelectedSoftwareId gets class selectedSoftware.
        /// The status, merge and license cells get content only when liRole is above 6.
        /// Translations come from menu.xml under lsMapPath.
        /// </summary>
        public static string libraryGetHTMLSoftware(System.Data.DataTable loDataTable, string lsSelectedSoftwareId, string lsClientId, bool lbEnableRobot, int liRole, string lsLanguage, string lsApplicationPath, string lsMapPath) {

            System.Data.DataTable ldtMainTranslations = new System.Data.DataTable();

            // The second table of content\menu.xml is used as the translation table for
            // TranslateItem. If the file is missing or any read error occurs, the table stays
            // empty.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml")) {
                try {
                    System.Data.DataSet ldsMainMenu = new System.Data.DataSet();
                    ldsMainMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    ldtMainTranslations = ldsMainMenu.Tables[1].Copy();
                } catch {
                }
            }

            clsWebElements.writeToLogFile("hidsoftwareid.Value:" + lsSelectedSoftwareId, WelraNex.ClueLogLevel._2_INFO);
            clsWebElements.writeToLogFile("datatable has " + loDataTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);

            System.Text.StringBuilder lsb = new StringBuilder();
            lsb.AppendLine("<div id='softwareListDiv'>");
            lsb.AppendLine("<table class='rgMasterTable'><thead><tr><th width='42px'></th><th></th><th width='42px'></th>");
            lsb.AppendLine("<th width='42px'></th>");
            lsb.AppendLine("<th width='42px'></th>");
            lsb.AppendLine("<th width='42px'></th>");
            lsb.AppendLine("</tr></thead>");

            // liCount is written as the row's count attribute. It starts at 0 and carries on into
            // the two placeholder rows.
            int liCount = 0;
            foreach (System.Data.DataRow r in loDataTable.Rows) {
                // The selected row is found by exact, case-sensitive string comparison with
                // softwareid.
                if (lsSelectedSoftwareId == r["softwareid"].ToString()) {
                    lsb.AppendLine("<tr count='" + liCount.ToString() + "' originalsoftwareid='" + r["originalsoftwareid"].ToString() + "' id='software" + r["softwareid"].ToString() + "' class='selectedSoftware' style='height: 40px;'>");
                } else {
                    lsb.AppendLine("<tr count='" + liCount.ToString() + "' originalsoftwareid='" + r["originalsoftwareid"].ToString() + "' id='software" + r["softwareid"].ToString() + "' style='height: 40px;'>");
                }

                lsb.AppendLine("<td style='width: 42px;'>");
                // The hidden search tag is placed in the first cell of each row so the client-side
                // filter can read it from the row.
                lsb.AppendLine(r["shelper_searchtag"].ToString());
                // A fresh GUID is used when originalsoftwareid is empty, so the importsoftware
                // element ids are never blank.
                string lsOrigId = System.Guid.NewGuid().ToString();
                if (r["originalsoftwareid"].ToString() != "") {
                    lsOrigId = r["originalsoftwareid"].ToString();
                }
                // The import button starts hidden. Its tooltip is "local -> target";
                // shelper_targetversion is never filled by libraryGetDataSoftware, so it reads
                // like "2.1 -> ". In the onclick text, the C# "\\\"" produces \" in the HTML.
                // Inside the JavaScript double-quoted string this becomes a plain quote, so the
                // handler receives {"clientid":"…","softwareid":"…","language":"…"}.
                lsb.AppendLine("<div id='importsoftware" + lsOrigId + "' class='divButton' title='" + System.Net.WebUtility.HtmlEncode(r["shelper_localversion"].ToString() + " -> " + r["shelper_targetversion"].ToString()) + "' onclick='libraryimportclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"softwareid\\\":\\\"" + lsOrigId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' style='display: none;' ><img src='/fragments2/content/images/downloadfromcloud.svg' id='imgimportsoftware" + lsOrigId + "' style='width: 22px; height: 22px;'/></div>");
                lsb.AppendLine("</td>");

                string lssoftwarename = r["shelper_softwaretitle"].ToString();
                // A title ending in " 0" loses that text; for example, version 0 turns "Vendor App
                // 0" into "Vendor App". Replace removes every " 0" in the title, not only the
                // trailing one.
                if (lssoftwarename.EndsWith(" 0")) {
                    lssoftwarename = lssoftwarename.Replace(" 0", "");
                }
                // The click handler is chosen by the type token in the search tag: 'sccm' calls
                // sccmsoftwareselected, 'intune' calls intunesoftwareselected, and anything else
                // calls softwareselected.
                if (r["shelper_searchtag"].ToString().Contains("'ddlSoftwareType':'sccm'")) {
                    lsb.AppendLine("<td style='cursor: pointer;' onclick='sccmsoftwareselected(this,event,\"" + r["softwareid"].ToString() + "\")'><span>" + System.Net.WebUtility.HtmlEncode(lssoftwarename) + "</span></td>");
                } else if (r["shelper_searchtag"].ToString().Contains("'ddlSoftwareType':'intune'")) {
                    lsb.AppendLine("<td style='cursor: pointer;' onclick='intunesoftwareselected(this,event,\"" + r["softwareid"].ToString() + "\")'><span>" + System.Net.WebUtility.HtmlEncode(lssoftwarename) + "</span></td>");
                } else {
                    lsb.AppendLine("<td style='cursor: pointer;' onclick='softwareselected(this,event,\"" + r["softwareid"].ToString() + "\")'><span>" + System.Net.WebUtility.HtmlEncode(lssoftwarename) + "</span></td>");
                }

                lsb.AppendLine("<td style='width: 42px;' >");
                // The td is always written and only its content depends on the role. This keeps
                // every row at six cells, matching the header.
                if (liRole > 6) {
                    lsb.AppendLine("<div id='cloudstatus" + r["softwareid"].ToString() + "' style='width: 22px; height: 22px; padding: 6px;'  /></div>");
                }
                lsb.AppendLine("</td>");

                lsb.AppendLine("<td style='width: 42px;' >");
                if (liRole > 6) {
                    // The first handler argument opens with &quot;, which the browser decodes to a
                    // double quote inside the single-quoted attribute. This is equivalent to the
                    // literal quote used in the license cell.
                    lsb.AppendLine("<div class='divButton' onclick='jsoncommondialog(event,&quot;{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"softwareid\\\":\\\"" + r["softwareid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"libraryMergeDialog\",true)' ><img src='" + lsApplicationPath + "/Content/images/merge.svg' title='" + clsString.TranslateItem("mergesoftware", "library", lsLanguage, ref ldtMainTranslations) + "' style='width: 22px; height: 22px;'  /></div>");
                }
                lsb.AppendLine("</td>");

                // The gray license icon is shown when licenseid is empty, which includes NULL,
                // because DBNull prints as "".
                string lslicenseimg = "license_gray.svg";
                if (r["licenseid"].ToString() != "") {
                    lslicenseimg = "license.svg";
                }
                lsb.AppendLine("<td style='width: 42px;'>");
                if (liRole > 6) {
                    lsb.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"licenseid\\\":\\\"" + r["licenseid"].ToString() + "\\\",\\\"software\\\":\\\"" + r["softwareid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"assetLicenseEditDialog\",true)' class='divButton'><img src='/fragments2/content/images/" + lslicenseimg + "' title='License' style='width: 22px; height: 22px;'></div>");
                }
                lsb.AppendLine("</td>");

                lsb.AppendLine("<td style='width: 42px;' >");
                // The parameter button appears only when none of these six flag columns is set;
                // the software and live flags do not hide it. Appended store and managed-raw rows
                // have all flags DBNull, so they get the button too. The ghost icon is used when
                // parameterid is empty.
                if (r["packagetypehardwarepe"].ToString() == "" && r["packagetypehardware"].ToString() == "" && r["packagetypeos"].ToString() == "" && r["packagetypescripts"].ToString() == "" && r["packagetypemanual"].ToString() == "" && r["packagetypegarbage"].ToString() == "") {
                    if (r["parameterid"].ToString() == "") {
                        lsb.AppendLine("<div class='divButton' onclick='jsoncommondialog(event,&quot;{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"softwareid\\\":\\\"" + r["softwareid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"libraryParameterDialog\",false)'><img src='" + lsApplicationPath + "/Content/images/parameters_ghost.svg' title='" + clsString.TranslateItem("parameters", "library", lsLanguage, ref ldtMainTranslations) + "' style='width: 22px; height: 22px;' /></div>");
                    } else {
                        lsb.AppendLine("<div class='divButton' onclick='jsoncommondialog(event,&quot;{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"softwareid\\\":\\\"" + r["softwareid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"libraryParameterDialog\",false)'><img src='" + lsApplicationPath + "/Content/images/parameters.svg' title='" + clsString.TranslateItem("parameters", "library", lsLanguage, ref ldtMainTranslations) + "' style='width: 22px; height: 22px;' /></div>");
                    }
                }

                lsb.AppendLine("</td>");

                lsb.AppendLine("</tr>");
                liCount += 1;
            }

            // This extra increment skips one count value. For example, with 3 data rows the counts
            // are 0, 1, 2, then 4 and 5 for the placeholders.
            liCount += 1;

            {
                string lsadd = "";
                // This placeholder row shows a loading image and the translated "pleasewait" text.
                // Its search tag uses type 'intune' plus an extra ddlSubIntune key, so it appears
                // under that filter. It gets a random row id and an empty originalsoftwareid.
                lsadd += "<tr count='" + liCount.ToString() + "' originalsoftwareid='' id='software" + System.Guid.NewGuid().ToString() + "' style='height: 40px;' class='gridSearchOddRow'>";
                lsadd += "<td style = 'width: 42px;'>";
                lsadd += "<div style='display: none;' class='searchtag'>{ 'MainContent_txtSearch':' 12c446c944-65da-43f1-91ca-ce501dfc190d', 'ddlSoftwareType':'intune', 'ddlSubHardwareType':'all 9ec362a5-e60c-44b0-a9cc-bf70ea84ba30', 'ddlSubIntune':'all #microsoft.graph.win32LobApp' }</div>";
                lsadd += "<img src='/fragments2/content/images/ajax-loader.gif' style='width: 22px; height: 22px;' />";
                lsadd += "</td>";
                lsadd += "<td style = 'cursor: pointer;' ><span>" + clsString.TranslateItem("pleasewait", "global", lsLanguage, ref ldtMainTranslations) + "</span></td>";
                lsadd += "<td style = 'width: 42px;'>";
                lsadd += "</td>";
                lsadd += "<td style = 'width: 42px;'>";
                lsadd += "</td>";
                lsadd += "<td style = 'width: 42px;'>";
                lsadd += "</td>";
                lsadd += "<td style = 'width: 42px;'>";
                lsadd += "</td>";
                lsadd += "</tr>";
                lsb.AppendLine(lsadd);

                liCount += 1;
            }

            {
                string lsadd = "";
                lsadd += "<tr count='" + liCount.ToString() + "' originalsoftwareid='' id='software" + System.Guid.NewGuid().ToString() + "' style='height: 40px;' class='gridSearchOddRow'>";
                lsadd += "<td style = 'width: 42px;'>";
                // This second placeholder is the same as the first except that its type token is
                // 'group'.
                lsadd += "<div style='display: none;' class='searchtag'>{ 'MainContent_txtSearch':' 12c446c944-65da-43f1-91ca-ce501dfc190d', 'ddlSoftwareType':'group', 'ddlSubHardwareType':'all 9ec362a5-e60c-44b0-a9cc-bf70ea84ba30', 'ddlSubIntune':'all #microsoft.graph.win32LobApp' }</div>";
                lsadd += "<img src='/fragments2/content/images/ajax-loader.gif' style='width: 22px; height: 22px;' />";
                lsadd += "</td>";
                lsadd += "<td style = 'cursor: pointer;' ><span>" + clsString.TranslateItem("pleasewait", "global", lsLanguage, ref ldtMainTranslations) + "</span></td>";
                lsadd += "<td style = 'width: 42px;'>";
                lsadd += "</td>";
                lsadd += "<td style = 'width: 42px;'>";
                lsadd += "</td>";
                lsadd += "<td style = 'width: 42px;'>";
                lsadd += "</td>";
                lsadd += "<td style = 'width: 42px;'>";
                lsadd += "</td>";
                lsadd += "</tr>";
                lsb.AppendLine(lsadd);
            }

            lsb.AppendLine("</table>");
            lsb.AppendLine("</div>");

            clsString loString = new clsString();
            return lsb.ToString();
        }

        /// <summary>
        /// Returns release-shaped data for one managed-raw row. displayversion is exposed as
        /// releasename, and architecture is always an empty string. The result has zero rows when
        /// the id does not match, and a null id is treated as "". shelper_image is added but left
        /// DBNull, while shelper_source is set to "sccm" on every row.
        /// </summary>
        public static System.Data.DataTable libraryGetDataSCCMRelease(string lsSoftwareId, string lsConnnectionString, string lsApplicationPath, string lsMapPath) {
            elements.clsDB loDB = new elements.clsDB("");
            loDB.ConnectionString = lsConnnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            clsWebElements.writeToLogFileX("libraryGetDataSCCMRelease", ClueLogLevel._2_INFO);

            // The id is quote-escaped the same way as the client id in libraryGetDataSoftware,
            // then embedded in the literal.
            string lssql = "select [id], [displayversion] [releasename], [packagetype], '' [architecture] from inv_ManagedRaw where [id]='" + (lsSoftwareId ?? "").Replace("'", "''") + "'";
            clsWebElements.writeToLogFile(lssql, ClueLogLevel._2_INFO);
            System.Data.DataTable ldtRelease = loDB.GetDataTable(lssql, true);

            ldtRelease.Columns.Add("shelper_image", typeof(string));
            ldtRelease.Columns.Add("shelper_source", typeof(string));

            // Iterating DataRowCollection with var yields object, hence the cast to DataRow.
            foreach (var row in ldtRelease.Rows) {
                ((System.Data.DataRow)row)["shelper_source"] = "sccm";
            }


            // The connection is closed, but the returned table is already loaded and stays usable
            // in memory.
            loDB.Connected = false;
            loDB = null;

            return ldtRelease;
        }

        #endregion
    }
}
