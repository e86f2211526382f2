/*
 * Builds a deployment-analysis report for one client's managed apps and renders it, together with
 * a device list, as HTML fragments. reportSoftwareDependencyGetData reads tenant and deployment
 * settings from the database and app lists and app relationships through clsMSGraphAPI. It walks
 * the relationship graph and writes one finding row per problem, each with translated texts and a
 * hidden search tag. reportSoftwareDependencyGetHTML turns that table into a filter bar and grid,
 * so it expects the columns the data method creates. reportHardwareGetHTMLDevicesPerMonth renders
 * a device table from a table whose helper columns are already prepared.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Data;
using System.Net;
using System.Net.Http;
using Microsoft.Win32;
using OffregLib;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Security.Cryptography;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Collects the findings for one client into a table with one row per problem, typed
        /// deployment, supersedence, date, dependency or notassignedandold. Most failures are
        /// caught and logged, so an empty or partial table is returned rather than an exception.
        /// The table's columns are the ones reportSoftwareDependencyGetHTML reads.
        /// </summary>
        public static DataTable reportSoftwareDependencyGetData(string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loReturnTable = new DataTable();
            clsDB loDB = new clsDB("");

            //verbindung setzen
            loDB.ConnectionString = lsConnectionString;
            // The connection is set up before the first query and closed at the end of the method.
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // Dirty reads are enabled for every query on this connection and reset to READ
            // COMMITTED before the connection closes.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            //tabellenspalten hinzufÃ¼gen
            loReturnTable.Columns.Add("id", typeof(string));
            loReturnTable.Columns.Add("appid", typeof(string));
            loReturnTable.Columns.Add("appname", typeof(string));
            loReturnTable.Columns.Add("parameter0", typeof(string));
            loReturnTable.Columns.Add("parameter1", typeof(string));
            loReturnTable.Columns.Add("errortype", typeof(string));
            loReturnTable.Columns.Add("errortitle", typeof(string));
            loReturnTable.Columns.Add("errordescription", typeof(string));
            loReturnTable.Columns.Add("errortooltip", typeof(string));
            loReturnTable.Columns.Add("shelper_searchtag", typeof(string));

            // Holds the translation rows that clsString.TranslateItem reads by reference; it stays
            // an empty table when menu.xml is absent or cannot be read.
            DataTable mlmUserModulTexts = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet lods = new DataSet();
                    lods.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // The second table of the menu.xml DataSet is the one holding the module
                    // texts.
                    mlmUserModulTexts = lods.Tables[1].Copy();
                }
                catch
                {
                }
            }

            // Doubles single quotes so the id fits inside a quoted SQL literal, for example O'Neil
            // becomes O''Neil; a null id becomes an empty string.
            string lsSafeClientId = (lsClientId ?? "").Replace("'", "''");

            //get tenant
            string tenant = "";
            // The settings table is read as name/value rows, and only the IntuneTenant row is
            // used.
            DataTable lodtTenants = loDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + lsSafeClientId + "'", true);
            // If several IntuneTenant rows exist the last one wins; with none, tenant stays empty
            // and token retrieval runs with an empty tenant.
            foreach (DataRow lodrWebUserData2 in lodtTenants.Select("sname='IntuneTenant'"))
            {
                tenant = lodrWebUserData2["svalue"].ToString();
            }
            clsMSGraphAPI MSGraph = new clsMSGraphAPI();
            DataTable dtDependencies = new DataTable();
            DataTable mobileAppDT = new DataTable();
            // Any exception from token retrieval or from the steps below lands in the outer catch,
            // which leaves the table with the rows added so far.
            try
            {
                MSGraph = new clsMSGraphAPI();
                writeToLogFile("getting access token for " + tenant, ClueLogLevel._2_INFO);
                // Tokens are cached in the client's graphcache folder, the same folder checked for
                // dependencies.json below.
                MSGraph.getAccessTokens(tenant, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", true);
                writeToLogFile("token is " + tenant, ClueLogLevel._2_INFO);

                // A failed fetch leaves an empty table, so each list is optional here; an empty
                // app list makes the node loop below fail on its first node.
                try
                {
                    dtDependencies = MSGraph.getDependencies(false);
                }
                catch
                {
                }

                try
                {
                    mobileAppDT = MSGraph.getMobileAppList(false);
                }
                catch
                {
                }


                //get shop deployment id
                string lsShopDeployment = "";
                // Picks guidelines that have a shopdeployment meta value of intune for this
                // client; with several matches the last id wins, and with none it stays empty.
                foreach (DataRow rw in loDB.GetDataTable("select * from obk_Guideline where (select top(1) [value] from obk_GuidelineMeta where obk_GuidelineMeta.Name='shopdeployment' and obk_GuidelineMeta.value='intune' and obk_GuidelineMeta.GuidelineId=obk_Guideline.Id) is not null and ClientId='" + lsSafeClientId + "'", true).Rows)
                {
                    lsShopDeployment = rw["id"].ToString();
                }


                //get depstats
                DataTable dtDepstats = new DataTable();
                // The returned table is read below through its managedid and ihelper_realcount
                // columns to get per-app install counts.
                dtDepstats = reportSoftwareGetDataTopInstalled(lsClientId, lsShopDeployment, false, loDB.ConnectionString, lsApplicationPath, lsMapPath);

                string graphString = "";

                // A cached dependencies.json takes precedence; the live relationship request runs
                // only when no cache file exists.
                if (File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache\\dependencies.json"))
                {

                    writeToLogFile("found " + lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache\\dependencies.json", ClueLogLevel._2_INFO);
                    try
                    {
                        // If reading the file fails, graphString stays empty and the length check
                        // below skips the whole analysis.
                        graphString = File.ReadAllText(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache\\dependencies.json").ToString();
                    }
                    catch (Exception eoEr)
                    {
                        writeToLogFile("error " + eoEr.Message, ClueLogLevel._2_INFO);
                    }
                }
                else
                {
                    // The live response is serialized back to JSON text so both sources reach
                    // packagesGraph as a string.
                    graphString = JsonConvert.SerializeObject(clsMSGraphAPI.msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileAppRelationships", "GET", "{}", FetchDataType.direct));
                }
                writeToLogFile("json is " + graphString, ClueLogLevel._2_INFO);
                try
                {

                    // Texts of 100 characters or fewer are treated as having no relationships, and
                    // no finding rows are produced.
                    if (graphString.Length > 100)
                    {
                        // The graph is built from the JSON text; each node carries an id, a name
                        // and a parents collection whose entries pair a key with an edge type and
                        // maxDepth.
                        packagesGraph graph = new packagesGraph(graphString);
                        writeToLogFile("graph nodes " + graph.nodes.Count.ToString(), ClueLogLevel._2_INFO);


                        try
                        {
                            //process nodes for tasks
                            writeToLogFile("mobileAppDT has " + mobileAppDT.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                            // Each graph node is matched to its app row by id; if no row matches,
                            // indexing [0] throws, the catch below ends this loop, and the rows
                            // already added remain.
                            foreach (packagesGraph.Node nod in graph.nodes)
                            {

                                //get application from app bag
                                DataRow rwMobileApp = mobileAppDT.Select("id = '" + nod.id + "'")[0];

                                // Created and modified dates come from the app list, not the
                                // graph; lastModified drives the 60-day check below.
                                nod.createdDate = Convert.ToDateTime(rwMobileApp["createdDateTime"].ToString());
                                nod.lastModified = Convert.ToDateTime(rwMobileApp["lastModifiedDateTime"].ToString());
                                // Reset to zero so a node without a matching install-statistics
                                // row is reported as having no deployments.
                                nod.deployments = 0;

                                try
                                {
                                    // With several matching rows the last one sets the count; a
                                    // count that does not convert to an integer leaves deployments
                                    // at its earlier value.
                                    foreach (DataRow rwSelDep in dtDepstats.Select("managedid='" + nod.id + "'"))
                                    {
                                        nod.detectedcount = rwSelDep["ihelper_realcount"].ToString();
                                        try
                                        {
                                            nod.deployments = Convert.ToInt32(rwSelDep["ihelper_realcount"].ToString());
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                catch
                                {
                                }

                                //get highest superseding value
                                var superDepth = nod.parents.Where(v => "replace|update".Contains(v.Value.type)).OrderByDescending(v => v.Value.maxDepth).FirstOrDefault();

                                //get highest dependency value
                                var dependDepth = nod.parents.Where(v => "autoInstall|detect".Contains(v.Value.type)).OrderByDescending(v => v.Value.maxDepth).FirstOrDefault();


                                //no deployments
                                if (nod.deployments == 0)
                                {
                                    DataRow addrow = loReturnTable.NewRow();
                                    addrow["id"] = Guid.NewGuid().ToString();
                                    addrow["appid"] = nod.id.ToString();
                                    addrow["appname"] = nod.name.ToString();
                                    addrow["errortype"] = "deployment";
                                    // Each text is looked up by key in the global section for the
                                    // requested language.
                                    addrow["errortitle"] = clsString.TranslateItem("deploymentanalyzenodeploymenttitle", "global", lsLanguage, ref mlmUserModulTexts);
                                    addrow["errordescription"] = clsString.TranslateItem("deploymentanalyzenodeploymentdescription", "global", lsLanguage, ref mlmUserModulTexts);
                                    addrow["errortooltip"] = clsString.TranslateItem("deploymentanalyzenodeploymenttooltip", "global", lsLanguage, ref mlmUserModulTexts);
                                    loReturnTable.Rows.Add(addrow);
                                }



                                //too much supersedence
                                if (superDepth.Value != null)
                                {
                                    // A depth above 1 means a chain of more than one superseding
                                    // step, for example maxDepth 3 stores "3" in parameter0 and
                                    // the superseding parent's key in parameter1.
                                    if (superDepth.Value.maxDepth > 1)
                                    {
                                        DataRow addrow = loReturnTable.NewRow();
                                        addrow["id"] = Guid.NewGuid().ToString();
                                        addrow["appid"] = nod.id.ToString();
                                        addrow["appname"] = nod.name.ToString();
                                        addrow["errortype"] = "supersedence";
                                        addrow["parameter0"] = superDepth.Value.maxDepth.ToString();
                                        addrow["parameter1"] = superDepth.Key.ToString();
                                        addrow["errortitle"] = clsString.TranslateItem("deploymentanalyzetoomuchsupertitle", "global", lsLanguage, ref mlmUserModulTexts);
                                        // The %replace0% placeholder in the description receives
                                        // parameter0, here the supersedence depth.
                                        addrow["errordescription"] = clsString.TranslateItem("deploymentanalyzetoomuchsuperdescription", "global", lsLanguage, ref mlmUserModulTexts).Replace("%replace0%",addrow["parameter0"].ToString());
                                        addrow["errortooltip"] = clsString.TranslateItem("deploymentanalyzetoomuchsupertooltip", "global", lsLanguage, ref mlmUserModulTexts);
                                        loReturnTable.Rows.Add(addrow);
                                    }

                                    //newer versions but old dependencie version
                                    var lastModDays = Math.Round((DateTime.Now-nod.lastModified).TotalDays);
                                    // Flags a superseded app whose modification is more than 60
                                    // days old; 76 days with depth 1 yields a date row with
                                    // parameter0 "76".
                                    if(superDepth.Value.maxDepth>0 && lastModDays > 60)
                                    {
                                        DataRow addrow = loReturnTable.NewRow();
                                        addrow["id"] = Guid.NewGuid().ToString();
                                        addrow["appid"] = nod.id.ToString();
                                        addrow["appname"] = nod.name.ToString();
                                        addrow["errortype"] = "date";
                                        addrow["parameter0"] = lastModDays.ToString();
                                        addrow["parameter1"] = superDepth.Key.ToString();
                                        addrow["errortitle"] = clsString.TranslateItem("deploymentanalyzenewerversionandoldtitle", "global", lsLanguage, ref mlmUserModulTexts);
                                        addrow["errordescription"] = clsString.TranslateItem("deploymentanalyzenewerversionandolddescription", "global", lsLanguage, ref mlmUserModulTexts).Replace("%replace0%", addrow["parameter0"].ToString());
                                        addrow["errortooltip"] = clsString.TranslateItem("deploymentanalyzenewerversionandoldtooltip", "global", lsLanguage, ref mlmUserModulTexts);
                                        loReturnTable.Rows.Add(addrow);
                                    }

                                    //dependencie issues
                                    if (dependDepth.Value != null)
                                    {
                                        // Raised only when the app both has a dependency edge and
                                        // is superseded.
                                        if (dependDepth.Value.maxDepth > 0 && superDepth.Value.maxDepth > 0)
                                        {
                                            DataRow addrow = loReturnTable.NewRow();
                                            addrow["id"] = Guid.NewGuid().ToString();
                                            addrow["appid"] = nod.id.ToString();
                                            addrow["appname"] = nod.name.ToString();
                                            addrow["errortype"] = "dependency";
                                            // The key of the deepest dependency edge is resolved
                                            // back to a node so its display name can be shown.
                                            addrow["parameter0"] = graph.getNode(dependDepth.Key).name;
                                            addrow["parameter1"] = nod.name.ToString();
                                            addrow["errortitle"] = clsString.TranslateItem("deploymentanalyzedependencytooldtitle", "global", lsLanguage, ref mlmUserModulTexts);
                                            // The dependency name is HTML-encoded before it
                                            // replaces the placeholder, as the description is
                                            // written into the grid unencoded.
                                            addrow["errordescription"] = clsString.TranslateItem("deploymentanalyzedependencytoolddescription", "global", lsLanguage, ref mlmUserModulTexts).Replace("%replace0%", WebUtility.HtmlEncode(addrow["parameter0"].ToString()));
                                            addrow["errortooltip"] = clsString.TranslateItem("deploymentanalyzedependencytooldtooltip", "global", lsLanguage, ref mlmUserModulTexts);
                                            loReturnTable.Rows.Add(addrow);
                                        }

                                        writeToLogFile("returntable has " + loReturnTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                                    }
                                }

                            }
                        }
                        catch (Exception er)
                        {
                            // Only the message is logged; rows added before the failure stay in
                            // the table.
                            writeToLogFile("error ex " + er.Message, ClueLogLevel._2_INFO);
                        }

                        //check deleted or incorrect uploaded tasks that are not part of the graph
                        foreach (DataRow rw in mobileAppDT.Rows)
                        {
                            // Compares the text form case-insensitively, so only values whose text
                            // is false, such as False, count as unassigned.
                            if (rw["isAssigned"].ToString().ToLower() == "false")
                            {
                                writeToLogFile("returntable has " + loReturnTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                                bool hasEdge = false;
                                // An unassigned app is excused only when its graph node has an
                                // autoInstall or replace parent; update and detect edges do not
                                // excuse it.
                                foreach (packagesGraph.Node nod in graph.nodes)
                                {
                                    if (nod.id.ToString() == rw["id"].ToString())
                                    {
                                        foreach (var parent in nod.parents) 
                                        {
                                            //autoinstallable as parent
                                            if (parent.Value.type == "autoInstall")
                                            {
                                                hasEdge = true;
                                            }

                                            //replace as parent
                                            if (parent.Value.type == "replace")
                                            {
                                                hasEdge = true;
                                            }

                                        }
                                    }
                                }

                                

                                //task not in the graph
                                if (!hasEdge)
                                {
                                    try
                                    {
                                        // The fallback date applies when lastModifiedDateTime is
                                        // missing or unparseable, so such apps always count as far
                                        // older than 90 days.
                                        DateTime createdDate = Convert.ToDateTime("2000-01-01");
                                        try
                                        {
                                            createdDate = Convert.ToDateTime(rw["lastModifiedDateTime"].ToString());
                                        }
                                        catch
                                        {
                                        }
                                        // Convert.ToInt64 rounds the fractional day count to the
                                        // nearest whole number, for example 90.4 gives 90, which
                                        // is not flagged, and 90.6 gives 91, which is.
                                        Int64 minusDays = Convert.ToInt64((DateTime.Now - createdDate).TotalDays);

                                        //too old anyway
                                        if (minusDays > 90)
                                        {
                                            DataRow addrow = loReturnTable.NewRow();
                                            addrow["id"] = Guid.NewGuid().ToString();
                                            addrow["appid"] = rw["id"].ToString();
                                            // Columns here come from the app list row rather than
                                            // a graph node, since the app may not be in the graph.
                                            addrow["appname"] = rw["displayname"].ToString();
                                            addrow["errortype"] = "notassignedandold";
                                            addrow["parameter0"] = minusDays.ToString();
                                            addrow["errortitle"] = clsString.TranslateItem("deploymentanalyzenotassignedandoldtitle", "global", lsLanguage, ref mlmUserModulTexts);
                                            addrow["errordescription"] = clsString.TranslateItem("deploymentanalyzenotassignedandolddescription", "global", lsLanguage, ref mlmUserModulTexts).Replace("%replace0%", addrow["parameter0"].ToString());
                                            addrow["errortooltip"] = clsString.TranslateItem("deploymentanalyzenotassignedandoldtooltip", "global", lsLanguage, ref mlmUserModulTexts);
                                            loReturnTable.Rows.Add(addrow);
                                        }
                                    }
                                    catch(Exception er)
                                    {
                                        writeToLogFile("error " + er.Message, ClueLogLevel._2_INFO);
                                    }

                                    writeToLogFile("returntable has now " + loReturnTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                                }
                            }
                        }
                    }

                }
                catch (Exception er)
                {
                    writeToLogFile("error " + er.Message, ClueLogLevel._2_INFO);
                }



            }
            catch (Exception eoEr)
            {
                writeToLogFile("error " + eoEr.Message, ClueLogLevel._2_INFO);
            }

            // Every finding row, whatever its type, gets a hidden search tag that the grid's
            // gridSearch calls read through the searchlisttag class.
            foreach(DataRow rw in loReturnTable.Rows)
            {
                // The JSON names match the filter inputs' ids; ddlErrorType holds "all " followed
                // by the type, so the tag contains both the all option value and the row's own
                // type value.
                string jsonString = "{ \"txtSearchList\":\"" + rw["appname"].ToString() + "\", \"ddlErrorType\":\"all " + rw["errortype"].ToString() + "\"}";
                // Backslashes, for example from a path in an app name, are turned into spaces so
                // they cannot form escape sequences in the JSON text.
                jsonString = jsonString.Replace("\\", " ");
                // The JSON is HTML-encoded so its quotes survive inside the hidden div's text.
                rw["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchlisttag\">" + WebUtility.HtmlEncode(jsonString) +"</div>";
            }

            //verbindung schlieÃŸen
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;

            return loReturnTable;
        }



        /// <summary>
        /// Renders the table from reportSoftwareDependencyGetData as a filter bar and a grid. It
        /// reads the errortype, errortitle, errordescription, errortooltip, appid, appname and
        /// shelper_searchtag columns, which must all exist.
        /// </summary>
        public static string reportSoftwareDependencyGetHTML(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Translations are loaded the same way as in the data method, and the table stays
            // empty when menu.xml cannot be read.
            DataTable mlmUserModulTexts = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet lods = new DataSet();
                    lods.ReadXml(lsMapPath + "\\content\\menu.xml");
                    mlmUserModulTexts = lods.Tables[1].Copy();
                }
                catch
                {
                }
            }

            StringBuilder lsb = new StringBuilder();

            lsb.AppendLine("<table style='width: 100%;'>");
            lsb.AppendLine("<tr>");
            // Changing the type selection calls gridSearch with the searchlisttag class, matching
            // the hidden tags written into each row.
            lsb.AppendLine("<td><select class='cluesel' id='ddlErrorType' onchange='gridSearch(`searchlisttag`)'  style='width: 350px;'>");
            // The all option shows the total finding count, for example (all) (12).
            lsb.AppendLine("<option value='all' selected>(all) (" + loDataTable.Rows.Count.ToString() + ")</option>");
            string lastGroup = "";
            // Rows are sorted by type, so an option is emitted only when the type changes, using
            // the first row's title and a per-type count from a second Select. Types dep and date
            // with 2 and 3 rows yield two options with counts (2) and (3).
            foreach (DataRow rw in loDataTable.Select("","errortype asc"))
            {
                if (lastGroup != rw["errortype"].ToString())
                {
                    lsb.AppendLine("<option value='" + rw["errortype"].ToString() + "'>" + rw["errortitle"].ToString() + " (" + loDataTable.Select("errortype='" + rw["errortype"].ToString() + "'", "").Length.ToString() + ")</option>");
                }
                lastGroup = rw["errortype"].ToString();
            }
            lsb.AppendLine("</select></td>");
            // The text box fires the same search on every key press as the type selector.
            lsb.AppendLine("<td style='padding-left: 8px;'><input id='txtSearchList' class='chosensearch' onkeyup='gridSearch(`searchlisttag`)' style='width: 250px'></td>");
            lsb.AppendLine("<td style='width: 80%;'>&nbsp;</td>");
            lsb.AppendLine("</tr>");
            lsb.AppendLine("</table>");

            lsb.AppendLine("<p>&nbsp;</p>");

            lsb.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            // The colour flips before each row, so the first row is #eeeeee and rows then
            // alternate with #ffffff.
            string color = "#ffffff";
            // Rows are written in table order, not sorted by type like the options above.
            foreach (DataRow rw in loDataTable.Rows)
            {
                 //rowcount    
                if (color == "#eeeeee") { color = "#ffffff"; }
                else { color = "#eeeeee"; }
                lsb.AppendLine("<tr style='background-color: " + color + "; height: 36px;'>");
                // The hidden search tag sits inside the title cell so each grid row carries its
                // own filter data.
                lsb.AppendLine("<td>" + rw["errortitle"].ToString() + rw["shelper_searchtag"].ToString() + "</td>");
                lsb.AppendLine("<td style='width: 36px; padding-right: 6px;'>");
                // Builds a JSON object with escaped quotes holding the tooltip text and language,
                // passed as text to jsoncommondialog together with the tooltipDialog name.
                lsb.AppendLine("<div onclick='jsoncommondialog(event,\"{\\\"tooltip\\\":\\\"" + rw["errortooltip"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"tooltipDialog\",false)' class='divButton'><img src='/fragments2/Content/images/info.svg' style='width: 22px; height: 22px;'></div>");
                lsb.AppendLine("</td>");
                // The link passes the app id to visnet_GoTo, and the displayed name is
                // HTML-encoded.
                lsb.AppendLine("<td><a href=\"#\" onclick=\"visnet_GoTo('" + rw["appid"].ToString() + "')\">" + WebUtility.HtmlEncode(rw["appname"].ToString()) + "</a></td>");
                lsb.AppendLine("<td>" + rw["errordescription"].ToString() + "</td>");
                // The info button passes client id, app id and language to the intuneInfoDialog
                // dialog, and its icon is served under the application path.
                lsb.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"itemid\\\":\\\"" + rw["appid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"intuneInfoDialog\",false)' ><img src='" + lsApplicationPath + "/Content/images/intune.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref mlmUserModulTexts) + "' style='width: 22px; height: 22px;' /></div></td>");
                lsb.AppendLine("</tr>");
            }
            lsb.AppendLine("</table>");
            
            return lsb.ToString();
        }


        /// <summary>
        /// Renders a device table, one row per device, sorted by the online-image column in
        /// descending text order. Cells come from the row's name, login, hardware and helper
        /// columns, and some of them hold ready-made HTML.
        /// </summary>
        public static string reportHardwareGetHTMLDevicesPerMonth(DataTable loDataTable, string lsClientId, bool lbDeadOnly, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            writeToLogFile("start reportHardwareGetDataDevicesPerMonth", ClueLogLevel._2_INFO);
            // Translations load here as in the other renderers; only the day and days texts end up
            // in the output.
            DataTable mlmUserModulTexts = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet lods = new DataSet();
                    lods.ReadXml(lsMapPath + "\\content\\menu.xml");
                    mlmUserModulTexts = lods.Tables[1].Copy();
                }
                catch
                {
                }
            }

            //translate standard install actions
            string lsTranslateUnattend = clsString.TranslateItem("unattend", "deliveries.staging", lsLanguage, ref mlmUserModulTexts);
            string lsTranslateUnattendBackup = clsString.TranslateItem("unattendandbackup", "deliveries.staging", lsLanguage, ref mlmUserModulTexts);
            string lsTranslateBackup = clsString.TranslateItem("backup", "deliveries.staging", lsLanguage, ref mlmUserModulTexts);
            string lsTranslateRestore = clsString.TranslateItem("restore", "deliveries.staging", lsLanguage, ref mlmUserModulTexts);

            //common text
            string lsTranslateYes = clsString.TranslateItem("ButtonYes", "global", lsLanguage, ref mlmUserModulTexts);
            string lsTranslateNo = clsString.TranslateItem("ButtonNo", "global", lsLanguage, ref mlmUserModulTexts);
            string lsTranslateYesAndReboot = clsString.TranslateItem("ButtonYesAndReboot", "global", lsLanguage, ref mlmUserModulTexts);

            //tooltips
            string lsTranslateTitleProperties = clsString.TranslateItem("lblTitleProperties", "deliveries.staging", lsLanguage, ref mlmUserModulTexts);
            string lsTranslateTitleKiosk = clsString.TranslateItem("lblTitleKiosk", "deliveries.staging", lsLanguage, ref mlmUserModulTexts);
            string lsTranslateTitleReport = clsString.TranslateItem("report", "global", lsLanguage, ref mlmUserModulTexts);
            string lsTranslateTitleTask = clsString.TranslateItem("lblTitleTask", "deliveries.staging", lsLanguage, ref mlmUserModulTexts);

            int lastRun = 0;

            StringBuilder lsb = new StringBuilder();

            // The header row has eleven cells to match the data rows: six blank, three icons above
            // the patch, software and driver count columns, then the two date columns.
            lsb.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            lsb.AppendLine("<tr><td>&nbsp;</td>");
            lsb.AppendLine("<td></td>");
            lsb.AppendLine("<td></td>");
            lsb.AppendLine("<td></td>");
            lsb.AppendLine("<td></td>");
            lsb.AppendLine("<td></td>");
            lsb.AppendLine("<td><img src='/fragments2/Content/images/packagetype9ec362a5-e60c-44b0-a9cc-bf70ea84ba30.svg' style='width: 22px; height: 22px; padding: 4px;' /></td>");
            lsb.AppendLine("<td><img src='/fragments2/Content/images/dotnet.svg' style='width: 22px; height: 22px; padding: 4px;' /></td>");
            lsb.AppendLine("<td><img src='/fragments2/Content/images/packagetype01463bf3-2e83-4951-9048-7a6e0885394c.svg' style='width: 22px; height: 22px; padding: 4px;' /></td>");
            lsb.AppendLine("<td>Last Online</td>");
            lsb.AppendLine("<td>Last Reboot</td>");
            lsb.AppendLine("</tr>");

            // The sort compares the image paths as text, so devices sharing an online image end up
            // grouped together.
            foreach (DataRow rw in loDataTable.Select("", "simage_online desc"))
            {


                lastRun++;
                if (lastRun == 2) { lastRun = 0; };
                {
                    lsb.AppendLine("<tr style=\"height: 36px;\">");
                    lsb.AppendLine("<td style=\"width: 26px;\">");
                    lsb.AppendLine("<div style=\"min-width: 26px; width: 26px; overflow: hidden; float: left; padding-top: 4px;\">");
                    lsb.AppendLine("<img src=\"" + rw["simage_online"].ToString() + "\" style=\"width: 22px; height: 22px;\" />");
                    lsb.AppendLine("</div>");
                    lsb.AppendLine("</td>");
                    lsb.AppendLine("<td style=\"width: 34px;\"  class=\"mobilehide\">");
                    lsb.AppendLine("<div style=\"min-width: 34px; width: 34px; overflow: hidden; float: left; padding-top: 4px;\">");
                    // A leading tilde in the image path is replaced by the /fragments2/ prefix,
                    // and the battery flag is kept in the image's tag attribute.
                    lsb.AppendLine("<img src=\"" + rw["shelper_image"].ToString().Replace("~", "/fragments2/") + "\" style=\"width: 22px; height: 22px;\" tag=\"" + rw["hasbattery"].ToString() + "\" />");
                    lsb.AppendLine("</div>");
                    lsb.AppendLine("</td>");
                    lsb.AppendLine("<td style=\"width: 34px;\"  class=\"mobilehide\">");
                    lsb.AppendLine("<div style=\"min-width: 34px; width: 34px; overflow: hidden; float: left; padding-top: 4px;\">");
                    // The OS cell is already HTML; only its tilde prefixes are rewritten.
                    lsb.AppendLine(rw["shelper_os"].ToString().Replace("~", "/fragments2/"));
                    lsb.AppendLine("</div>");
                    lsb.AppendLine("</td>");
                    lsb.AppendLine("<td style=\"width: 30%\" >");
                    // Writes the row's search tag, prepared elsewhere, into the name cell.
                    lsb.AppendLine(rw["shelper_searchtag"].ToString());

                    string computername = rw["name"].ToString();

                    // A missing column throws when read, and the catch keeps the plain name, so
                    // compliancealias and realcomputername are optional columns.
                    try
                    {
                        if (rw["compliancealias"].ToString() != "")
                        {
                            // The alias leads and the inventory name follows in brackets, for
                            // example Front desk (PC01).
                            computername = rw["compliancealias"].ToString() + " (" + rw["name"].ToString() + ")";
                        }
                    }
                    catch
                    {
                    }

                    try
                    {
                        // A differing real computer name, compared case-insensitively, is added
                        // with an exclamation mark, for example Front desk (PC01) (!PC02).
                        if (rw["realcomputername"].ToString().ToUpper() != rw["name"].ToString().ToUpper() && rw["realcomputername"].ToString() != "")
                        {
                            computername = computername + " (!" + rw["realcomputername"].ToString() + ")";
                        }
                    }
                    catch
                    {
                    }

                    // The combined name is HTML-encoded because it comes straight from device
                    // data.
                    lsb.AppendLine(WebUtility.HtmlEncode(computername));
                    lsb.AppendLine("</td>");
                    lsb.AppendLine("<td>" + rw["shelper_login"].ToString() + "</td>");

                    string online = "";
                    try
                    {
                        string lsDate = Convert.ToDateTime(rw["lastpingdate"].ToString()).ToString("dd.MM.yyyy");
                        // Whole days since the last ping, rounded to the nearest day, so 0.6 days
                        // gives 1.
                        online = Convert.ToInt64((DateTime.Now - Convert.ToDateTime(rw["lastpingdate"].ToString())).TotalDays).ToString();
                        // Only a count of exactly 1 gets the singular text; 0 and every other
                        // count use the plural.
                        if (online == "1") { online = online + " " + clsString.TranslateItem("day", "global", lsLanguage, ref mlmUserModulTexts); }
                        else { online = online + " " + clsString.TranslateItem("days", "global", lsLanguage, ref mlmUserModulTexts); }
                    }
                    catch
                    {
                    }

                    string reboot = "";
                    try
                    {
                        string lsDate = Convert.ToDateTime(rw["dhelper_lastreboot"].ToString()).ToString("dd.MM.yyyy");
                        // Computed like the online age, and the cell stays empty when
                        // dhelper_lastreboot is missing or unparseable.
                        reboot = Convert.ToInt64((DateTime.Now - Convert.ToDateTime(rw["dhelper_lastreboot"].ToString())).TotalDays).ToString();
                        if (reboot == "1") { reboot = reboot + " " + clsString.TranslateItem("day", "global", lsLanguage, ref mlmUserModulTexts); }
                        else { reboot = reboot + " " + clsString.TranslateItem("days", "global", lsLanguage, ref mlmUserModulTexts); }
                    }
                    catch
                    {
                    }


                    string hardware = "";
                    try
                    {
                        // The manufacturer is passed through clsString.FlattenManufacturer before
                        // the model is appended, and a failure leaves the cell empty.
                        hardware = clsString.FlattenManufacturer(rw["PCManufacturer"].ToString()) + " " + rw["PCModel"].ToString();
                    }
                    catch
                    {
                    }
                    lsb.AppendLine("<td>" + WebUtility.HtmlEncode(hardware) + "</td>");

                    // The patch, software and driver cells insert helper-column HTML unchanged,
                    // titled Patches, Software and Drivers.
                    lsb.AppendLine("<td style='width: 36px; text-align: center;'><div style='height: 36px; box-sizing: border-box; padding-top: 6px;' title='Patches'>" + rw["shelper_opennative"].ToString() + "</div></td>");
                    lsb.AppendLine("<td style='width: 36px; text-align: center;'><div style='height: 36px; box-sizing: border-box; padding-top: 6px;' title='Software'>" + rw["shelper_opensoftware"].ToString() + "</div></td>");
                    lsb.AppendLine("<td style='width: 36px; text-align: center;'><div style='height: 36px; box-sizing: border-box; padding-top: 6px;' title='Drivers'>" + rw["shelper_opendrivers"].ToString() + "</div></td>");
                    // Online and reboot ages are right-aligned and may be empty strings when their
                    // dates could not be read.
                    lsb.AppendLine("<td style='text-align: right;'>" + online + "</td>");
                    lsb.AppendLine("<td style='text-align: right;'>" + reboot + "</td>");
                    lsb.AppendLine("</tr>");
                }
            }

            lsb.AppendLine("</table>");

            writeToLogFile("end reportHardwareGetDataDevicesPerMonth", ClueLogLevel._2_INFO);
            return lsb.ToString();
        }
    }
}
