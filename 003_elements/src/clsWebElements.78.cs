/*
 * Builds the data behind a Datto software view: an HTML table of sites, and a per-client catalog
 * table that merges an external shop catalog with the client's own deploy library, its
 * installed-software inventory, its schedules and its rollout settings.
 * dattoSoftwareGetDataCatalog reads local XML files and several SQL tables, calls the shop server,
 * and then fills helper columns on each catalog row in passes whose order matters. Later passes
 * read what earlier passes wrote. The path helper decides whether a per-client scan file may be
 * used. If it may not, the inventory comes from the database instead.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Newtonsoft.Json;
using System.Dynamic;
using System.Linq.Expressions;
using System.Net.Http;
using WelraNex;


namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns one HTML table with a row per entry of loDataTable, ordered by sname ascending.
        /// Each row shows the name, a Select link to the client's page, the icount value and an
        /// edit button. The input table must carry sname, client_id, icount and profile_id columns.
        /// </summary>
        public static string dattoGetHTMLSites(DataTable loDataTable, string lsUserId, string lsLanguage, string lsMapPath)
        {

            DataTable loMenuTable = new DataTable();

            // Reads the second table of content\menu.xml when the file exists. A read error or a
            // missing second table is swallowed and leaves loMenuTable empty.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    System.Data.DataSet dataSet = new System.Data.DataSet();

                    dataSet.ReadXml(lsMapPath + "\\content\\menu.xml");

                    loMenuTable = dataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            StringBuilder lsStringBuilder = new StringBuilder();
            lsStringBuilder.AppendLine("<table style='width: 100%' class='gridsearchtable'>");

            string lsCurrentColor = "transparent";

            // The empty filter selects every row, and the sort string needs an sname column. A row
            // that throws while being written is skipped by the catch, after whatever it had
            // already appended.
            foreach (DataRow rowFiltered in loDataTable.Select("", "sname asc"))
            {
                try
                {
                    lsStringBuilder.AppendLine("<tr style='background-color: " + lsCurrentColor + "; height: 36px;'>");
                    lsStringBuilder.AppendLine("<td>" + rowFiltered["sname"].ToString() + "</td>");
                    lsStringBuilder.AppendLine("<td><a href='/fragments2/dattogui?clientid=" + rowFiltered["client_id"].ToString() + "'><div class='divButtonLong'>Select</div></a></td>");
                    lsStringBuilder.AppendLine("<td>" + rowFiltered["icount"].ToString() + "</td>");
                    lsStringBuilder.AppendLine("<td style='width: 36px;'>");
                    // The nested escapes emit
                    // onclick='jsoncommondialog(event,"{\"clientid\":\"…\",\"profileid\":\"…\",\"language\":\"…\"}","soeEditProfileDialog",false)',
                    // so the dialog receives a JSON text as a quoted JavaScript string.
                    lsStringBuilder.AppendLine("<div class='divButton'  onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + rowFiltered["client_id"].ToString() + "\\\",\\\"profileid\\\":\\\"" + rowFiltered["profile_id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"soeEditProfileDialog\",false)' ><img src='/fragments2/content/images/edit.svg' style='width: 22px; height: 22px;'  /></div>");
                    lsStringBuilder.AppendLine("</td>");
                    lsStringBuilder.AppendLine("</tr>");
                }
                catch
                {
                }
            }

            lsStringBuilder.AppendLine("</table>");

            return lsStringBuilder.ToString();
        }

        // Base address of the shop server whose catalog the Datto list reads. The appSettings key
        // ShopServerUrl (or this field) points it elsewhere, e.g. at a stand-in.
        public static string csShopServerUrl = System.Configuration.ConfigurationManager.AppSettings["ShopServerUrl"] ?? "https://productive.shopserver.example/fragments2";

        /// <summary>
        /// Returns the shop catalog for one client with helper columns for local version, rollout
        /// status, device counts, download link, search tag, schedule and sort order. Inventory
        /// counts come from a guideline scan XML when a valid one exists for the client and
        /// guideline id, and otherwise from the raw registry tables. All SQL reads happen between
        /// the two isolation-level commands. The shop call follows after the connection is closed.
        /// </summary>
        public static DataTable dattoSoftwareGetDataCatalog(string lsClientId, string lsGuidelineId, string lsConnectionString, string lsMapPath, string lsApplicationPath)
        {
            DataTable loMenuTable = new DataTable();

            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    System.Data.DataSet dataSet = new System.Data.DataSet();

                    dataSet.ReadXml(lsMapPath + "\\content\\menu.xml");

                    loMenuTable = dataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            writeToLogFile("softwareGetDataCatalog *" + lsGuidelineId + "*", ClueLogLevel._2_INFO);

            // Doubles single quotes so the client id can sit inside the SQL string literals below.
            // A null client id becomes an empty string.
            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");

            clsDB loDb = new clsDB("");
            loDb.ConnectionString = lsConnectionString;
            // Every query below runs on this one connection. Reads stay at READ UNCOMMITTED until
            // the command before disconnect sets READ COMMITTED again.
            loDb.TimeOut = 1800;
            loDb.Connected = true;
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            writeToLogFile("lookingxfor " + lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\envscan\\" + lsGuidelineId + ".xml", ClueLogLevel._2_INFO);

            string lsGuidelineXmlFileName = "";
            string lsClientsFolder = lsMapPath + "\\cluebizdata\\clients\\";
            string lsEnvScanFolder = lsClientsFolder + lsClientId + "\\envscan\\";
            string lsEnvScanFile = lsEnvScanFolder + lsGuidelineId + ".xml";
            // Both checks resolve the paths before comparing them. A client id or guideline id
            // whose segments lead out of the clients folder, or out of that client's envscan
            // folder, leaves the file name empty. A file that does not exist does the same, and an
            // empty name selects the database inventory path instead.
            if (dattoIsPathInsideFolder(lsEnvScanFolder, lsClientsFolder) && dattoIsPathInsideFolder(lsEnvScanFile, lsEnvScanFolder) && File.Exists(lsEnvScanFile))
            {
                lsGuidelineXmlFileName = lsEnvScanFile;
            }

            writeToLogFile("localfile " + lsGuidelineXmlFileName, ClueLogLevel._2_INFO);

            //get local inventory

            DataTable loLocalTable = new DataTable();
            if (lsGuidelineXmlFileName == "")
            {
                // Yields one row per registry value named softwareid on the client's computers.
                // Its value column holds the software id matched later in the catalog pass. The
                // two subqueries fetch displayversion and architecture from the same registry
                // keypath.
                loLocalTable = loDb.GetDataTable("select *, (select top(1) [value] from trc_rawRegistry sub where sub.keypath=trc_rawRegistry.keypath and name='displayversion') [displayversion], (select top(1) [value] from trc_rawRegistry sub where sub.keypath=trc_rawRegistry.keypath and name='architecture') [architecture]  from trc_rawRegistry join trc_computer on trc_rawregistry.computerid=trc_computer.id "

            + " where trc_rawregistry.name='softwareid' and trc_computer.clientid='" + lsClientIdSql + "'", true);
                loLocalTable.Columns.Add("shelper_localversion", typeof(string));
                loLocalTable.Columns.Add("shelper_localarchitecture", typeof(string));
                // The architecture column is new, so it reads as an empty string here. A row with
                // architecture "x64" therefore becomes "x64|", while a row with an empty
                // architecture is left empty.
                foreach (DataRow row in loLocalTable.Rows)
                {
                    row["shelper_localversion"] = clsString.GetCalculatedVersionZeroed(row["displayversion"].ToString());

                    if (row["shelper_localarchitecture"].ToString().Contains(row["architecture"].ToString()) == false)
                    {
                        row["shelper_localarchitecture"] = row["shelper_localarchitecture"]?.ToString() + row["architecture"].ToString() + "|";
                    }
                }
            }

            // Strips the trailing pipe and defaults an empty architecture to x86, so "x64|" ends
            // as "x64" and "" ends as "x86". When the scan file is used, loLocalTable has no rows
            // and this loop does nothing.
            foreach (DataRow row in loLocalTable.Rows)
            {
                if (row["shelper_localarchitecture"].ToString().EndsWith("|") == true)
                {
                    row["shelper_localarchitecture"] = row["shelper_localarchitecture"].ToString().Substring(0, row["shelper_localarchitecture"].ToString().Length - 1);
                }

                if (row["shelper_localarchitecture"].ToString() == "")
                {
                    row["shelper_localarchitecture"] = "x86";
                }
            }

            //get local computer scan
            DataTable loLocalFileTable = new DataTable();
            if (lsGuidelineXmlFileName != "")
            {
                writeToLogFile("loading from " + lsGuidelineXmlFileName, ClueLogLevel._2_INFO);

                System.Data.DataSet dataSet = new System.Data.DataSet();

                // This read has no catch, so an unreadable scan file ends the method with an
                // exception. Only the first table of the file is used.
                dataSet.ReadXml(lsGuidelineXmlFileName);

                loLocalFileTable = dataSet.Tables[0].Copy();
            }

            // A missing or unreadable detectsoftware.xml leaves an empty detection table for the
            // lookups below.
            DataTable loSoftwareDetectTable = new DataTable();
            try
            {
                System.Data.DataSet loDataSet = new System.Data.DataSet();

                loDataSet.ReadXml(lsMapPath + "\\content\\detectsoftware.xml");

                loSoftwareDetectTable = loDataSet.Tables[0].Copy();

                loDataSet.Dispose();
            }
            catch
            {
            }

            //get id from file

            try
            {
                // The softwareid column is added only when the scan has rows. The later Select on
                // softwareid relies on its surrounding catch when the column is absent.
                if (loLocalFileTable.Rows.Count > 0)
                {
                    loLocalFileTable.Columns.Add("softwareid", typeof(string));
                }
            }
            catch
            {
            }

            writeToLogFile("loLocalFileTable " + loLocalFileTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            int i = 0;
            foreach (DataRow row in loLocalFileTable.Rows)
            {
                writeToLogFileX("dattosoftwaregetdatacatalog " + i.ToString(), ClueLogLevel._2_INFO);

                // Maps each scanned product and localversion through the detection table to a
                // software id. That id is the key the catalog pass later uses to sum assignments.
                row["softwareid"] = reportSoftwareGetOriginalSoftwareIdFromDetection(loSoftwareDetectTable, "", row["product"].ToString(), row["localversion"].ToString(), "", "");

                i = i + 1;
            }

            writeToLogFile("loLocalFileTableX " + loLocalFileTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            string lsDataBaseQuery = "";
            lsDataBaseQuery = lsDataBaseQuery + "select * ";
            // Each subquery is non-null only when the deploy belongs to a software group that is
            // related to a profile with the given osbase_id. The catalog pass reads dattopilot and
            // dattoprod as pilot and prod markers.
            lsDataBaseQuery = lsDataBaseQuery + ", (select top(1) pe_profile.osbase_id from pe_SoftwareGroupContent "
            + "join pe_SoftwareGroup on pe_SoftwareGroup.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id "
            + "join pe_SoftwareGroupRelation on pe_SoftwareGroupRelation.softwaregroup_id=pe_SoftwareGroup.softwaregroup_id "
            + "join pe_profile on pe_profile.profile_id=pe_SoftwareGroupRelation.profile_id "
            + "where pe_SoftwareGroupContent.deploy_id=pe_DeployXML.DeployID and "
            + "pe_profile.osbase_id='DA770000-1111-0000-0000-00DA770DA770') "
            + "[dattopilot] ";
            lsDataBaseQuery = lsDataBaseQuery + ", (select top(1) pe_profile.osbase_id from pe_SoftwareGroupContent "
            + "join pe_SoftwareGroup on pe_SoftwareGroup.softwaregroup_id=pe_SoftwareGroupContent.softwaregroup_id "
            + "join pe_SoftwareGroupRelation on pe_SoftwareGroupRelation.softwaregroup_id=pe_SoftwareGroup.softwaregroup_id "
            + "join pe_profile on pe_profile.profile_id=pe_SoftwareGroupRelation.profile_id "
            + "where pe_SoftwareGroupContent.deploy_id=pe_DeployXML.DeployID and "
            + "pe_profile.osbase_id='DA770000-0000-0000-0000-00DA770DA770') "
            + "[dattoprod] ";
            lsDataBaseQuery = lsDataBaseQuery + "from pe_software ";
            lsDataBaseQuery = lsDataBaseQuery + "join pe_package on pe_package.softwareid=pe_software.softwareid ";
            lsDataBaseQuery = lsDataBaseQuery + "join pe_release on pe_release.packageid=pe_package.packageid ";
            lsDataBaseQuery = lsDataBaseQuery + "join pe_deployxml on pe_deployxml.releaseid=pe_release.releaseid ";
            lsDataBaseQuery = lsDataBaseQuery + "where client_id='" + lsClientIdSql + "'";

            writeToLogFile(lsDataBaseQuery, ClueLogLevel._2_INFO);

            DataTable loDataTable = loDb.GetDataTable(lsDataBaseQuery, true);
            // A zeroed form of the release name is stored as the sort key for picking a catalog
            // row's library release.
            loDataTable.Columns.Add("shelper_releasenamecalculated", typeof(string));

            foreach (DataRow row in loDataTable.Rows)
            {
                row["shelper_releasenamecalculated"] = clsString.GetCalculatedVersionZeroed(row["releasename"].ToString());
            }

            //deploy dates
            DataTable loScheduleTable = loDb.GetDataTable("select * from pe_scheduledtask where tasktype='releaselist' and clientid='" + lsClientIdSql + "'", true);

            //rollout metadata
            DataTable loClientsMetaTable = loDb.GetDataTable("select * from obk_clients_meta where client_id='" + lsClientIdSql + "'", true);

            //servers actions
            DataTable loServerActionTable = loDb.GetDataTable("select * from pe_serveraction where client_id='" + lsClientIdSql + "'", true);

            // Restores the default isolation level before closing, since every later step works on
            // the tables already loaded.
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDb.Connected = false;

            //get dbx data

            string tcsShopServerUrl = csShopServerUrl;

            string lsVictimShopClientId = "";
            string lsTransferClientId = "";
            string lsTransferDetailLevel = "full";

            // lsTransferClientId is still empty at this point, so the fixed shop client id is
            // always sent as shopclientid.
            if (lsTransferClientId == "")
            {
                lsTransferClientId = "YOUR_SHOP_CLIENT_ID";
            }

            string lsTransferAuth = "";

            dynamic loJsonCatalog;
            // The request body is built by string concatenation and carries userid, clientid,
            // shopclientid, full=false and the detail level.
            loJsonCatalog = _jsonExternal(tcsShopServerUrl, "publicShopGetSoftwareCatalog", "{\"userid\":\"" + lsVictimShopClientId + "\", \"clientid\":\"" + lsClientId + "\", \"shopclientid\":\"" + lsTransferClientId + "\", \"full\":\"false\", \"detaillevel\":\"" + lsTransferDetailLevel + "\"}");
            DataTable dtCatalog = new DataTable();

            try
            {
                // If the conversion throws, dtCatalog stays an empty table. The passes below then
                // only add columns, and the method returns a catalog with no rows.
                dtCatalog = clsWebElements.appLibraryImportGetDataFromExternal(loJsonCatalog, tcsShopServerUrl, lsVictimShopClientId, lsClientId, lsTransferClientId, lsTransferAuth, lsMapPath);

            }
            catch (Exception loEx)
            {
                writeToLogFile("error " + loEx.Message, ClueLogLevel._2_INFO);
            }

            //rebuild catalog
            dtCatalog.Columns.Add("guidelineid", typeof(string));
            // Counts hold green, red and total computers for the software. shelper_order later
            // turns these and the status into a sort key.
            dtCatalog.Columns.Add("ihelper_count", typeof(Int32));
            dtCatalog.Columns.Add("ihelper_foreigncount", typeof(Int32));
            dtCatalog.Columns.Add("ihelper_totalcount", typeof(Int32));
            //inv version
            dtCatalog.Columns.Add("shelper_devices", typeof(string));
            dtCatalog.Columns.Add("shelper_foreigndevices", typeof(string));
            dtCatalog.Columns.Add("shelper_download", typeof(string));
            dtCatalog.Columns.Add("shelper_status", typeof(string));
            dtCatalog.Columns.Add("shelper_order", typeof(string));
            dtCatalog.Columns.Add("shelper_searchtag", typeof(string));
            dtCatalog.Columns.Add("shelper_invversion", typeof(string));
            dtCatalog.Columns.Add("shelper_invarch", typeof(string));
            dtCatalog.Columns.Add("shelper_localversion", typeof(string));
            dtCatalog.Columns.Add("shelper_localdeployid", typeof(string));
            dtCatalog.Columns.Add("shelper_libversion", typeof(string));

            // The first pass over the catalog sets the library release, the status, the inventory
            // counts, the download link and the search tag. Each part has its own catch, so a
            // failure in one part leaves that part's columns DBNull and does not stop the row.
            foreach (DataRow row in dtCatalog.Rows)
            {
                try
                {
                    //loclient based on catalog
                    var loDataRowSelect = loDataTable.Select("originalsoftwareid='" + row["softwareid"].ToString() + "'", "shelper_releasenamecalculated desc");
                    // Rows are sorted descending by the zeroed release name and the loop breaks
                    // after the first, so only the top release sets the local version, deploy id
                    // and library version. prod is checked after pilot, so a release in both
                    // profiles ends as prod.
                    for (int j = 0; j < loDataRowSelect.Length; j++)
                    {
                        DataRow dataRow = loDataRowSelect[j];
                        row["shelper_localversion"] = clsString.GetCalculatedVersion(dataRow["releasename"].ToString());
                        row["shelper_localdeployid"] = dataRow["deployid"].ToString();

                        if (dataRow["dattopilot"].ToString() != "")
                        {
                            row["shelper_status"] = "pilot";
                        }

                        if (dataRow["dattoprod"].ToString() != "")
                        {
                            row["shelper_status"] = "prod";
                        }

                        row["shelper_libversion"] = dataRow["releasename"].ToString();
                        break;
                    }

                }
                catch
                {
                }

                try
                {
                    foreach (DataRow row1 in loServerActionTable.Rows)
                    {
                        // An addcatatosoftlist action whose parameter starts with this row's
                        // deployid sets the status to pilot, even over prod. An empty deployid
                        // prefixes every parameter.
                        if (row1["sParameter"].ToString().StartsWith(row["deployid"].ToString()) == true && row1["sAction"].ToString() == "addcatatosoftlist")
                        {
                            row["shelper_status"] = "pilot";
                        }
                    }
                }
                catch
                {
                }

                {
                    {
                        {
                            {
                                {
                                    // An empty scan file name means the database inventory path.
                                    // Otherwise the counts come from assignment totals in the scan
                                    // file.
                                    if (lsGuidelineXmlFileName == "")
                                    {
                                        try
                                        {
                                            // Sorting ascending by the zeroed local version puts
                                            // the lowest installed version first, so row [0]
                                            // supplies the shown inventory version and
                                            // architecture.
                                            DataRow[] loLocalInventory = loLocalTable.Select("value='" + row["softwareid"].ToString() + "'", "shelper_localversion asc");

                                            // This first count covers every matching registry row.
                                            // The computer-based counts further down replace it
                                            // unless something in between throws.
                                            row["ihelper_count"] = loLocalInventory.Length;
                                            row["ihelper_totalcount"] = row["ihelper_count"];

                                            {
                                                Version lwVersion = new System.Version("0.0.0.0");
                                                Version invVersion = new System.Version("0.0.0.0");

                                                try { lwVersion = new System.Version(clsString.GetCalculatedVersion(row["shelper_localversion"].ToString())); } catch { }
                                                try { invVersion = new System.Version(clsString.GetCalculatedVersion(row["releasename"].ToString())); } catch { }

                                                // With no matching inventory rows the index throws
                                                // and the catch leaves these columns DBNull, which
                                                // reads as "" in the lowercasing below.
                                                try { row["shelper_invversion"] = loLocalInventory[0]["displayversion"].ToString(); } catch { }
                                                try { row["shelper_invarch"] = loLocalInventory[0]["shelper_localarchitecture"].ToString(); } catch { }
                                                try
                                                {
                                                    if (row["shelper_invarch"].ToString().EndsWith("|") == true)
                                                    {
                                                        row["shelper_invarch"] = row["shelper_invarch"].ToString().Substring(0, row["shelper_invarch"].ToString().Length - 1);
                                                    }
                                                }
                                                catch
                                                {
                                                }

                                                row["shelper_invarch"] = row["shelper_invarch"].ToString().ToLower();

                                                int iGREEN = 0;
                                                int iRED = 0;

                                                string computerId = "";

                                                // The pipe-delimited id list lets each computer be
                                                // judged once, by its first row in the sorted order.
                                                // For example, rows for computers 7, 7 and 9 build
                                                // "7|9|" and produce two verdicts.
                                                foreach (DataRow row2 in loLocalInventory)
                                                {
                                                    if (computerId.IndexOf(row2["computerid"].ToString() + "|") < 0)
                                                    {
                                                        computerId = computerId + row2["computerid"].ToString() + "|";

                                                        if (dattoGetVerdictIsLocalVersionGood(clsString.GetCalculatedVersion(row2["displayversion"].ToString()), clsString.GetCalculatedVersion(row["releasename"].ToString()), null) == true)
                                                        {
                                                            iGREEN = iGREEN + 1;
                                                        }
                                                        else
                                                        {
                                                            iRED = iRED + 1;
                                                        }
                                                    }
                                                }

                                                // For example, three computers of which two pass the
                                                // version verdict give count 2, foreign 1 and total
                                                // 3.
                                                row["ihelper_count"] = iGREEN;
                                                row["ihelper_foreigncount"] = iRED;
                                                row["ihelper_totalcount"] = iGREEN + iRED;
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    else
                                    {
                                        // Sums the assignments column over every scan row mapped
                                        // to this software id, skipping values that are not
                                        // integers. Scan counts have no red side, so foreign is
                                        // always 0.
                                        int localassignmentscount = 0;

                                        try
                                        {
                                            foreach (DataRow rowLocalFile in loLocalFileTable.Select("softwareid='" + row["softwareid"].ToString() + "'"))
                                            {
                                                try
                                                {
                                                    localassignmentscount += Convert.ToInt32(rowLocalFile["assignments"].ToString());
                                                }
                                                catch
                                                {
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }

                                        row["ihelper_count"] = localassignmentscount;
                                        row["ihelper_foreigncount"] = 0;
                                        row["ihelper_totalcount"] = localassignmentscount;
                                    }
                                }
                            }

                            {
                                // The link is built from the row's deployid and the asking client
                                // id on a fixed server address.
                                try
                                {
                                    //try download
                                    row["shelper_download"] = "https://productive.shopserver.example/fragments2/AspWebForms/Shared/Interface/packagedownload.aspx?deployid=" + row["deployid"].ToString() + "&shopdeployment=dattormm&clientid=YOUR_DOWNLOAD_CLIENT_ID&clientidasking=" + lsClientId;
                                }
                                catch
                                {
                                }

                                try
                                {
                                    {
                                        // The word becomes "all found" whenever the total is not
                                        // "0", which includes a DBNull total that reads as "".
                                        string resultWord = "all";

                                        if (row["ihelper_totalcount"].ToString() != "0")
                                        {
                                            resultWord += " found";
                                        }

                                        // Emits a hidden div whose text holds the software name
                                        // and the found word in JSON-like form.
                                        row["shelper_searchtag"] = "<div style=\"display: none\" class=\"softwarelisttag\">{ \"txtSearchSoftware\":\"" + row["softwarename"].ToString() + "\", \"ddlFoundSoftware\":\"" + resultWord + "\"}</div>";
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }

            // These columns are added after the first pass and filled only from the schedule and
            // metadata tables loaded earlier.
            dtCatalog.Columns.Add("dhelper_productiverelease", typeof(DateTime));
            dtCatalog.Columns.Add("shelper_scheduledtaskid", typeof(string));
            dtCatalog.Columns.Add("shelper_rolloutaction", typeof(string));

            foreach (DataRow row in dtCatalog.Rows)
            {
                if (row["shelper_localdeployid"].ToString() != "")
                {
                    // Scheduled tasks are matched by the deploy id of the chosen library release.
                    // When several match, the last one wins, and a schedulestart that does not
                    // convert throws out of the method.
                    foreach (DataRow row1 in loScheduleTable.Select("taskarguments='" + row["shelper_localdeployid"].ToString() + "'"))
                    {
                        row["dhelper_productiverelease"] = Convert.ToDateTime(row1["schedulestart"].ToString());
                        row["shelper_scheduledtaskid"] = row1["id"].ToString();
                    }
                }

                // A client metadata row named "roll" plus the software id sets the rollout action,
                // and the value "ignored" also forces the status to ignored.
                foreach (DataRow row1 in loClientsMetaTable.Select("sname='roll" + row["softwareid"].ToString() + "'"))
                {
                    row["shelper_rolloutaction"] = row1["sValue"].ToString();

                    if (row["shelper_rolloutaction"].ToString() == "ignored")
                    {
                        row["shelper_status"] = "ignored";
                    }
                }

                row["guidelineid"] = lsGuidelineId;
            }

            // Computes shelper_order by letting each later rule overwrite the earlier ones. The
            // final precedence is: a total of "0" gives a, then an inventory version at or above
            // the release gives d, then ignored gives c, then any other status gives z, else g.
            foreach (DataRow row in dtCatalog.Rows)
            {
                row["shelper_order"] = "g";

                if (row["shelper_status"].ToString() == "pilot")
                {
                    row["shelper_order"] = "h";
                }
                else if (row["shelper_status"].ToString() == "productive" || row["shelper_status"].ToString() == "ignored")
                {
                    row["shelper_order"] = "i";
                }

                {
                    Version invVersion = new System.Version("0.0.0.0");
                    Version releaseVersion = new System.Version("0.0.0.0");

                    try { invVersion = new System.Version(clsString.GetCalculatedVersion(row["shelper_invversion"].ToString())); } catch { }
                    try { releaseVersion = new System.Version(clsString.GetCalculatedVersion(row["releasename"].ToString())); } catch { }

                    if (row["shelper_status"].ToString() != "")
                    {
                        row["shelper_order"] = "z";
                    }

                    if (row["shelper_status"].ToString() == "ignored")
                    {
                        row["shelper_order"] = "c";
                    }

                    if (invVersion >= releaseVersion)
                    {
                        row["shelper_order"] = "d (" + invVersion.ToString() + " >= " + releaseVersion.ToString() + ")";
                    }

                    if (row["ihelper_totalcount"].ToString() == "0")
                    {
                        row["shelper_order"] = "a";
                    }

                    foreach (DataRow row1 in loDataTable.Rows)
                    {
                        row1["shelper_releasenamecalculated"] = clsString.GetCalculatedVersionZeroed(row1["releasename"].ToString());
                    }
                }
            }

            return dtCatalog;
        }

        /// <summary>
        /// Resolves both paths and appends a separator to the folder, so a sibling such as
        /// "clients2" does not pass as inside "clients". The comparison ignores case. For example,
        /// "C:\a\clients\..\x" resolves to "C:\a\x" and fails the check. Any exception from path
        /// resolution, such as on null or invalid characters, returns false.
        /// </summary>
        private static bool dattoIsPathInsideFolder(string lsPath, string lsFolder)
        {
            try
            {
                string lsFullFolder = Path.GetFullPath(lsFolder);
                if (!lsFullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    lsFullFolder += Path.DirectorySeparatorChar;
                }
                return Path.GetFullPath(lsPath).StartsWith(lsFullFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
