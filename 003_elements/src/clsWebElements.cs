/*
 * Builds software catalogue tables and a dependency graph for the portal screens. The three file
 * loaders each read an XML export from the content folder under the map path. They drop unwanted
 * rows by category, format, identifier text or identifiers already recorded in a family meta
 * table, add a "softwaretitle" display key and a "searchtag" text, and return the rows in title
 * order. dependencyGetJsonData reads the guideline's shop deployment setting from the database and
 * builds relationship JSON, either from Microsoft Graph ("intune") or from inventory tables
 * ("sccm"). It passes that JSON to packagesGraph, attaches translated HTML tooltips, counts and
 * errors to each node, and serializes the node list. Most failures are caught and only logged, so
 * callers see empty tables or an empty string instead of exceptions.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.IO;
using System.Web;
using System.Data;
using System.Xml;
using WelraNex;
using System.Diagnostics;
using Debug = System.Diagnostics.Debug;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace elements
{
    public partial class clsWebElements
    {
        // The portal screens log through the report classes' pair (clsReport.23.cs).
        internal static void writeToLogFile(string logMessage, ClueLogLevel logLevel = ClueLogLevel._2_INFO) { clsReport.writeToLogFile(logMessage, logLevel); }
        /// <summary>
        /// Forwards to clsReport's X variant; in this file it is used only to dump the full
        /// dependency JSON in the Intune branch.
        /// </summary>
        internal static void writeToLogFileX(string logMessage, ClueLogLevel logLevel = ClueLogLevel._2_INFO) { clsReport.writeToLogFileX(logMessage, logLevel); }


        /// <summary>
        /// Returns the Microsoft Store catalogue from content\msstore.xml, sorted by softwaretitle.
        /// loFamilyMetaTable is only read here. Any row whose packageidentifier appears as the
        /// value of a "microsoftstoreid" meta row is left out, as are rows in the Education, Kids
        /// or Books categories and rows without a package format.
        /// </summary>
        public static DataTable solutionGetDataMSStoreFile(string lsMapPath, ref DataTable loFamilyMetaTable)
        {
            DataTable loTable = new DataTable();
            DataTable loTable2;
            DataTable loReturnTable;
            try
            {
                writeToLogFile("reading2 from " + lsMapPath + "\\content\\msstore.xml", ClueLogLevel._2_INFO);
                DataSet loDataSet = new DataSet();
                if (File.Exists(lsMapPath + "\\content\\msstore.xml"))
                {
                    loDataSet.ReadXml(lsMapPath + "\\content\\msstore.xml");
                }
                // When the file is missing, the data set has no tables and Tables[0] throws. The
                // empty catch then leaves loTable as a new empty table, so the method returns a
                // table with only the two added columns and no rows.
                loTable = loDataSet.Tables[0].Copy();
            }
            catch { }
            // Clone copies only the schema. The two derived columns are added so that the copy
            // loop below can fill them while keeping every source column.
            loTable2 = loTable.Clone();
            loTable2.Columns.Add("searchtag", typeof(string));
            loTable2.Columns.Add("softwaretitle", typeof(string));
            writeToLogFile("raw table has " + loTable.Rows.Count, ClueLogLevel._2_INFO);
            foreach (DataRow r in loTable.Rows)
            {
                string categories = "";
                // A table without a "categories" column throws here, which leaves categories empty
                // so the row passes the category checks.
                try
                {
                    categories = r["categories"].ToString();
                }
                catch { }
                bool addProgram = true;
                // The checks are case-sensitive prefix matches. "Kids & family" is dropped, while
                // a value such as "Games, Kids" is kept because it does not start with a listed
                // word.
                if (categories.StartsWith("Education"))
                {
                    addProgram = false;
                }
                if (categories.StartsWith("Kids"))
                {
                    addProgram = false;
                }
                if (categories.StartsWith("Books"))
                {
                    addProgram = false;
                }
                // The Select is skipped when the meta table is empty. Otherwise a single matching
                // meta row is enough to exclude the store entry.
                if (loFamilyMetaTable.Rows.Count > 0)
                {
                    if (loFamilyMetaTable.Select("name='" + "microsoftstoreid" + "' and [value]='" + r["packageidentifier"].ToString() + "'").Length > 0)
                    {
                        addProgram = false;
                    }
                }
                string packageformat = "";
                try
                {
                    packageformat = r["packageformat"].ToString();
                }
                catch { }

                // An empty string covers both a missing packageformat column (caught above) and an
                // empty value, so either case drops the row.
                if(packageformat == "")
                {
                    addProgram = false;
                }
                if(addProgram)
                {
                    DataRow newRow = loTable2.NewRow();
                    foreach (DataColumn dc in loTable.Columns)
                    {
                        newRow[dc.ColumnName] = r[dc.ColumnName];
                    }
                    // softwaretitle joins the flattened publisher and product names with a space
                    // and serves as the sort key below. searchtag keeps the raw publisher, name
                    // and identifier so a text search can match any of them.
                    newRow["softwaretitle"] = clsString.FlattenManufacturer(newRow["publisher"].ToString()) + " " + clsString.FlattenProduct(newRow["packagename"].ToString());
                    newRow["searchtag"] = newRow["publisher"].ToString() + " " + newRow["packagename"].ToString() + " " + newRow["packageidentifier"].ToString();
                    loTable2.Rows.Add(newRow);
                }

            }

            // Select("", "softwaretitle asc") returns every row in title order. Copying those rows
            // into a fresh clone makes the returned table's own row order sorted, so callers need
            // no DataView.
            loReturnTable = loTable2.Clone();



            foreach (DataRow q in loTable2.Select("", "softwaretitle asc"))
            {
                DataRow newRow = loReturnTable.NewRow();
                foreach (DataColumn dc in loReturnTable.Columns)
                {
                    newRow[dc.ColumnName] = q[dc.ColumnName];
                }
                newRow["softwaretitle"] = newRow["softwaretitle"].ToString();
                newRow["softwaretitle"] = newRow["softwaretitle"].ToString();
                loReturnTable.Rows.Add(newRow);
            }
            writeToLogFile("returning " + loReturnTable.Rows.Count, ClueLogLevel._2_INFO);

            return loReturnTable;
        }

        /// <summary>
        /// Returns the dependency graph for one guideline as a JSON array of packagesGraph nodes.
        /// It returns "" when the guideline's shopdeployment is neither "intune" nor "sccm", when
        /// the relationship JSON is too short, or when building it fails. In the Intune branch,
        /// loTable supplies per-app error rows matched on "appid", with "errortitle" and
        /// "errordescription" columns.
        /// </summary>
        public static string dependencyGetJsonData(string lsClientId, string lsGuidelineId, DataTable loTable
            ,string lsConnectionString,string lsLanguage, string lsApplicationPath, string lsMapPath
            )
        {
            string lsJson = "";
            var loDb = new clsDB("");
            loDb.ConnectionString = lsConnectionString;
            // The timeout is 1800 seconds. Read-uncommitted isolation is set for the session so
            // the reports below do not wait on locks held by writers.
            loDb.TimeOut = 1800;
            loDb.Connected = true;
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Single quotes are doubled so the ids can be placed inside SQL string literals in the
            // queries below.
            string lsSqlClientId = (lsClientId ?? "").Replace("'", "''");
            string lsSqlGuidelineId = (lsGuidelineId ?? "").Replace("'", "''");

            DataTable loTable3 = new DataTable();
            // The second table of menu.xml is the translation table passed by ref to TranslateItem
            // for the tooltip labels. A missing file, or one with fewer tables, leaves it empty.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml")) {
                try {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loTable3 = loDataSet.Tables[1].Copy();
                    } catch { }
                }
            string lsGuidelineShopDeployment = "";
            // Loads every guideline of the client along with its first "shopdeployment" meta
            // value, then keeps the value of the row whose id equals lsGuidelineId. If no row
            // matches, the setting stays empty and neither branch runs.
            foreach(DataRow r in loDb.GetDataTable("select *, (select top(1) [value] from obk_GuidelineMeta where name='shopdeployment' and GuidelineId=obk_Guideline.Id) [shopdeployment]  from obk_guideline where clientid='"+lsSqlClientId+"' order by title asc",true).Rows)
            {
                if(lsGuidelineId == r["id"].ToString())
                {
                    lsGuidelineShopDeployment = r["shopdeployment"].ToString();

                }
            }

            if (lsGuidelineShopDeployment == "intune")                //intune
            {
                clsMSGraphAPI loAPI = new clsMSGraphAPI();
                DataTable loTablex = new DataTable();
                try
                {
                    string lsmyTenant = "";
                    
                    // The tenant is the svalue of the client's "IntuneTenant" setting row. If
                    // several rows exist the last one wins, and if none exist the tenant stays
                    // empty.
                    foreach (DataRow r3 in loDb.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + lsSqlClientId + "'",true).Select("sname='IntuneTenant'"))
                    {
                        lsmyTenant = r3["svalue"].ToString();
                    }



                    loAPI = new clsMSGraphAPI();
                    writeToLogFile("getting access token for " + lsmyTenant, ClueLogLevel._2_INFO);
                    // Tokens are obtained with a cache folder at
                    // FentatiaData\clients\<clientId>\graphcache under the map path. The same
                    // folder is checked below for dependencies.json.
                    loAPI.getAccessTokens(lsmyTenant, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache",true);
                    writeToLogFile("token is " + lsmyTenant, ClueLogLevel._2_INFO);
                    try {
                        // Failures of the dependency fetch and of the app list are ignored. An
                        // empty loApps only means that node dates and sizes are not filled in
                        // below.
                        loAPI.getDependencies(false);
                        } catch { }
                    DataTable loApps = new DataTable();
                    try {
                        loApps = loAPI.getMobileAppList(false);
                        } catch { }
                    DataTable loManaged = new DataTable();
                    // The installed-software report supplies the "managedid" and
                    // "ihelper_realcount" columns used for each node's detected count.
                    loManaged = reportSoftwareGetDataTopInstalled(lsClientId, lsGuidelineId, false, lsConnectionString, lsApplicationPath, lsMapPath);
                    string lsmyjson = "";
                    try {
                        // The live Graph relationships response, serialized back to text, is the
                        // first candidate for the graph input.
                        var loOutput = clsMSGraphAPI.msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileAppRelationships", "GET", "{}", FetchDataType.direct);
                        try {
                            writeToLogFile(JsonConvert.SerializeObject(loOutput), ClueLogLevel._2_INFO);

                            lsmyjson = JsonConvert.SerializeObject(loOutput);
                            } catch { }
                        } catch { }

                    writeToLogFile("looking for " + lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache\\dependencies.json", ClueLogLevel._2_INFO);
                    // When the cached dependencies.json exists and can be read, its text replaces
                    // the live response. Because it is read second, the file wins over the Graph
                    // call.
                    if (File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache\\dependencies.json")) {
                        writeToLogFile("found " + lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache\\dependencies.json", ClueLogLevel._2_INFO);

                        try {
                            lsmyjson = System.IO.File.ReadAllText(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache\\dependencies.json").ToString();
                            } catch (Exception ex) { writeToLogFile("error " + ex.Message, ClueLogLevel._2_INFO); }
                        }

                    writeToLogFileX("lsmyjson is " + lsmyjson, ClueLogLevel._2_INFO);
                    // JSON of 100 characters or fewer is treated as having no relationships, and
                    // lsJson stays empty.
                    if (lsmyjson.Length > 100) {
                        packagesGraph loNodes = new packagesGraph(lsmyjson);
                        Random rnd = new Random();
                        foreach (packagesGraph.Node r2 in loNodes.nodes) {
                            try {
                                // Select(...)[0] throws when the node's id is not in the app list.
                                // The catch then leaves the dates and size as packagesGraph set
                                // them. The inner try lets the dates stand when only the "size"
                                // column is missing.
                                var loF = loApps.Select("id='" + r2.id + "'")[0];
                                r2.createdDate = Convert.ToDateTime(loF["createdDateTime"]);
                                r2.lastModified = Convert.ToDateTime(loF["lastModifiedDateTime"]);
                                try {
                                    r2.size = loF["size"].ToString();
                                    } catch { }
                                } catch { }


                            //default value
                            r2.deployments = 0;

                            //detected
                            try {
                                // If several managed rows match one node, the last one sets the
                                // count. A count that is not a whole number keeps deployments at 0
                                // while detectedcount still shows the text.
                                foreach (DataRow r3 in loManaged.Select("managedid='" + r2.id + "'")) {
                                    r2.detectedcount = r3["ihelper_realcount"].ToString();
                                    try {
                                        r2.deployments = Convert.ToInt32(r3["ihelper_realcount"].ToString());

                                        } catch { }
                                    }
                            } catch { }


                            // Tooltip labels are translated through loTable3 in lsLanguage. The
                            // values are the node's own name, publisher, version, detected count,
                            // last-modified date and formatted size.
                            string lsTooltip = "<table>";
                            lsTooltip += "<tr><td colspan='2'>" + r2.name + "</td></tr>";
                            lsTooltip += "<tr><td>" + clsString.TranslateItem("lblTitleManufacturer", "global", lsLanguage, ref loTable3) + ":&nbsp;</td><td>" + r2.publisher + "</td></tr>";
                            lsTooltip += "<tr><td>" + clsString.TranslateItem("lblTitleProductVersion", "global", lsLanguage, ref loTable3) + ":&nbsp;</td><td>" + r2.version + "</td></tr>";

                            // "&quest;" is the HTML entity for "?". It is shown when no detection
                            // count is known.
                            string lsDetected = "&quest;";
                            try {
                                lsDetected = r2.detectedcount.ToString();
                                if (lsDetected == "") {
                                    lsDetected = "&quest;";
                                    }
                                } catch { }
                            lsTooltip += "<tr><td>" + clsString.TranslateItem("amount", "global", lsLanguage, ref loTable3) + ":&nbsp;</td><td>" + lsDetected + "</td></tr>";
                            lsTooltip += "<tr><td>" + clsString.TranslateItem("date", "global", lsLanguage, ref loTable3) + ":&nbsp;</td><td>" + r2.lastModified.ToString() + "</td></tr>";
                            // A size that is empty or not a whole number leaves llSize at 0, so
                            // the tooltip shows the formatted size of zero.
                            long llSize = 0;
                            try {
                                llSize = Convert.ToInt64(r2.size);
                                } catch { }
                            lsTooltip += "<tr><td>" + clsString.TranslateItem("filesize", "global", lsLanguage, ref loTable3) + ":&nbsp;</td><td>" + clsString.GetSizeAsString(llSize) + "</td></tr>";


                            lsTooltip += "</table>";
                            r2.tooltip = lsTooltip;

                            try {
                                // Each error row whose appid equals the node id adds one
                                // GraphError, so an app with two error rows carries two errors.
                                foreach (DataRow r3 in loTable.Rows)
                                    if (r3["appid"].ToString() == r2.id) {
                                        r2.graphError.Add(new packagesGraph.GraphError(r3["errortitle"].ToString(), r3["errordescription"].ToString(), ""));
                                        }
                                } catch { }




                            }

                        // Only the node list is serialized, compactly and without a wrapper
                        // object, and that becomes the method's result.
                        lsJson = JsonConvert.SerializeObject(loNodes.nodes, Newtonsoft.Json.Formatting.None);
                        }
                    } catch (Exception ex) { writeToLogFile("errorx " + ex.Message, ClueLogLevel._2_INFO); }
                loAPI = null;
                }
            else if (lsGuidelineShopDeployment == "sccm")               //sccm
            {
                
                string lsmyjsonx = "";

                lsmyjsonx +=    "{ ";
                lsmyjsonx +=    "    \"@odata.context\": \"https://graph.microsoft.com/beta/$metadata#deviceAppManagement/mobileAppRelationships\", ";
                lsmyjsonx +=    "  \"@odata.count\": 1, ";
                lsmyjsonx +=    "  \"value\": [ ";
                lsmyjsonx +=    "    { ";
                lsmyjsonx +=    "                            \"@odata.type\": \"#microsoft.graph.mobileAppSupersedence\", ";
                lsmyjsonx +=    "      \"id\": \"d7963c4b-b73c-4c49-8549-c6ceb820c372_6f03e69f-b860-48cb-a836-93ad45b02be2\", ";
                lsmyjsonx +=    "      \"targetId\": \"6f03e69f-b860-48cb-a836-93ad45b02be2\", ";
                lsmyjsonx +=    "      \"targetDisplayName\": \"Foxit PDF Reader 2023 2023.2.0.21408 MUI x86\", ";
                lsmyjsonx +=    "      \"targetDisplayVersion\": \"2023.2.0.21408\", ";
                lsmyjsonx +=    "      \"targetPublisher\": \"Foxit\", ";
                lsmyjsonx +=    "      \"targetPublisherDisplayName\": \"Foxit\", ";
                lsmyjsonx +=    "      \"sourceId\": \"d7963c4b-b73c-4c49-8549-c6ceb820c372\", ";
                lsmyjsonx +=    "      \"sourceDisplayName\": \"Citrix ShareFile 23 23.7.12.0 MUI x64\", ";
                lsmyjsonx +=    "      \"sourceDisplayVersion\": \"23.7.12.0\", ";
                lsmyjsonx +=    "      \"sourcePublisherDisplayName\": \"Citrix\", ";
                lsmyjsonx +=    "      \"targetType\": \"child\", ";
                lsmyjsonx +=    "      \"supersedenceType\": \"update\", ";
                lsmyjsonx +=    "      \"supersededAppCount\": 0, ";
                lsmyjsonx +=    "      \"supersedingAppCount\": 0 ";
                lsmyjsonx +=    "    } ";
                lsmyjsonx +=    "  ] ";
                lsmyjsonx +=    "} ";

                // Selects, per managed raw app in the guideline, each meta value whose name starts
                // with "dependencychild". Each such value is the raw id of a child package.
                // Grouping on the id columns and the value collapses repeated meta rows, and min()
                // picks one publisher, name and version per group.
                string lsx = "";
                lsx += "select inv_ManagedRaw.Id, inv_ManagedRawMeta.ManagedRawId, inv_ManagedRaw.RawId, ";
                lsx += "min(inv_managedraw.publisher)[publisher], "; 
                lsx += "min(inv_managedraw.displayname)[displayname], ";
                lsx += "min(inv_managedraw.displayversion)[displayversion], ";
                lsx += "[value] [childrawid] ";
                lsx += "from inv_managedrawmeta ";
                lsx += "join inv_ManagedRaw on inv_ManagedRaw.Id=inv_ManagedRawMeta.ManagedRawId ";
                lsx += "where ";
                lsx += "name like 'dependencychild%' ";
                lsx += "and GuidelineId = '" + lsSqlGuidelineId + "' ";
                lsx += "group by inv_ManagedRaw.Id, inv_ManagedRawMeta.ManagedRawId, inv_ManagedRaw.RawId, [value] ";
                DataTable loTablex = loDb.GetDataTable(lsx, true);
                lsx = "";
                // Loads every managed raw app of the guideline together with its first
                // "sourcesize" meta value. These rows are used to look up names and sizes by raw
                // id.
                lsx += "select *, ";
                lsx += "(select top(1) [value] from inv_ManagedRawMeta where inv_managedrawmeta.name='sourcesize' and inv_ManagedRawMeta.managedrawid=inv_managedraw.id) [sourcesize] ";
                lsx += "from inv_ManagedRaw where GuidelineId='" + lsSqlGuidelineId + "'";
                DataTable loApps = loDb.GetDataTable(lsx, true);
                writeToLogFile("apptablex is " + lsx, ClueLogLevel._2_INFO);
                writeToLogFile("apptablex has " + loApps.Rows.Count, ClueLogLevel._2_INFO);
                // Holds one row per parent-to-child edge, keyed by "<parent rawid>_<child rawid>".
                // For example, parent "A" with child "B" gives the id "A_B".
                DataTable loOutTable = new DataTable();

                loOutTable.Columns.Add("id", typeof(string));
                loOutTable.Columns.Add("childid", typeof(string));
                loOutTable.Columns.Add("childpublisher", typeof(string));
                loOutTable.Columns.Add("childdisplayname", typeof(string));
                loOutTable.Columns.Add("childversion", typeof(string));
                loOutTable.Columns.Add("childsourcesize", typeof(string));
                loOutTable.Columns.Add("parentid", typeof(string));
                loOutTable.Columns.Add("parentpublisher", typeof(string));
                loOutTable.Columns.Add("parentdisplayname", typeof(string));
                loOutTable.Columns.Add("parentversion", typeof(string));
                loOutTable.Columns.Add("parentsourcesize", typeof(string));
                foreach (DataRow r in loTablex.Rows)
                {
                    DataRow ndr = loOutTable.NewRow();
                    ndr["id"] = r["rawid"].ToString() + "_" + r["childrawid"].ToString();
                    ndr["childid"] = r["childrawid"].ToString();
                    // The child fields start as the raw id and fixed literal texts. They are
                    // replaced by the first inventory app whose rawid equals the child id, so only
                    // children absent from inventory keep these values.
                    ndr["childdisplayname"] = r["childrawid"].ToString();
                    ndr["childpublisher"] = "Asana";
                    ndr["childversion"] = "1.12.0.0";
                    foreach (DataRow r2 in loApps.Select("rawid='" + r["childrawid"].ToString() + "'"))
                    {
                        ndr["childdisplayname"] = r2["displayname"].ToString();
                        ndr["childpublisher"] = r2["publisher"].ToString();
                        ndr["childversion"] = r2["displayversion"].ToString();
                        ndr["childsourcesize"] = r2["sourcesize"].ToString();
                        break;
                    }
                    ndr["parentid"] = r["rawid"].ToString();
                    ndr["parentdisplayname"] = r["displayname"].ToString();
                    ndr["parentpublisher"] = r["publisher"].ToString();
                    ndr["parentversion"] = r["displayversion"].ToString();
                    // The parent size starts as the literal "22" and is replaced by the first
                    // matching app's sourcesize when such an app exists.
                    ndr["parentsourcesize"] = "22";
                    try
                    {
                        foreach (DataRow r2 in loApps.Select("rawid='" + r["rawid"].ToString() + "'"))
                        {
                            writeToLogFile("found parentsize " + r2["sourcesize"].ToString(), ClueLogLevel._2_INFO);
                            ndr["parentsourcesize"] = r2["sourcesize"].ToString();
                            break;
                        }
                    }
                    catch { }
                    // Two groups can produce the same parent and child raw ids. The id check keeps
                    // only the first such edge.
                    if (loOutTable.Select("id='" + ndr["id"].ToString() + "'").Length == 0)
                    {
                        loOutTable.Rows.Add(ndr);
                    }
                    
                }
                writeToLogFile("lsmyjsonx start ", ClueLogLevel._2_INFO);
                // Rebuilds the relationship JSON in the same shape packagesGraph reads in the
                // Intune branch. Each edge becomes a supersedence entry with the child as target
                // and the parent as source, plus a "size" field carrying the parent's source size.
                lsmyjsonx = "";
                int lnCount = 0;
                lsmyjsonx += "{ ";
                lsmyjsonx += "  \"@odata.context\": \"https://graph.microsoft.com/beta/$metadata#deviceAppManagement/mobileAppRelationships\", ";
                lsmyjsonx += "  \"@odata.count\": " + loOutTable.Rows.Count + ", ";
                lsmyjsonx += "  \"value\": [ ";
                foreach (DataRow r2 in loOutTable.Rows)
                {
                    try
                    {
                        lsmyjsonx += "    { ";
                        lsmyjsonx += "      \"@odata.type\": \"#microsoft.graph.mobileAppSupersedence\", ";
                        lsmyjsonx += "      \"id\": \"" + r2["id"].ToString() + "\", ";
                        lsmyjsonx += "      \"targetId\": \"" + r2["childid"].ToString() + "\", ";
                        lsmyjsonx += "      \"targetDisplayName\": \"" + r2["childdisplayname"].ToString() + "\", ";
                        lsmyjsonx += "      \"targetDisplayVersion\": \"" + r2["childversion"].ToString() + "\", ";
                        lsmyjsonx += "      \"targetPublisher\": \"" + r2["childpublisher"].ToString() + "\", ";
                        lsmyjsonx += "      \"targetPublisherDisplayName\": \"" + r2["childpublisher"].ToString() + "\", ";
                        lsmyjsonx += "      \"sourceId\": \"" + r2["parentid"].ToString() + "\", ";
                        lsmyjsonx += "      \"sourceDisplayName\": \"" + r2["parentdisplayname"].ToString() + "\", ";
                        lsmyjsonx += "      \"sourceDisplayVersion\": \"" + r2["parentversion"].ToString() + "\", ";
                        lsmyjsonx += "      \"sourcePublisherDisplayName\": \"" + r2["parentpublisher"].ToString() + "\", ";
                        lsmyjsonx += "      \"targetType\": \"child\", ";
                        lsmyjsonx += "      \"supersedenceType\": \"update\", ";
                        lsmyjsonx += "      \"supersededAppCount\": 0, ";
                        lsmyjsonx += "      \"size\": \"" + r2["parentsourcesize"].ToString() + "\", ";
                        lsmyjsonx += "      \"supersedingAppCount\": 0 ";
                        lsmyjsonx += "    },";
                        lnCount++;

                    } catch (Exception ex) { writeToLogFile("error ex " + ex.Message, ClueLogLevel._2_INFO); }
                }
                // Removes the last character, which is the comma after the final entry. With no
                // edges it removes the space after "[ ", giving "[  ]", which is still a valid
                // empty array.
                lsmyjsonx = lsmyjsonx.Substring(0, lsmyjsonx.Length - 1);
                lsmyjsonx += "  ] ";
                lsmyjsonx += "} ";
                writeToLogFile("lsmyjsonx is " + lsmyjsonx, ClueLogLevel._2_INFO);
                writeToLogFile("myjson length " + lsmyjsonx.Length, ClueLogLevel._2_INFO);
                try
                {
                    if (lsmyjsonx.Length > 100)
                    {
                        packagesGraph loNodes = new packagesGraph(lsmyjsonx);
                        Random rnd = new Random();
                        foreach (packagesGraph.Node r2 in loNodes.nodes)
                        {
                            try
                            {
                                writeToLogFile(r2.id.ToString(), ClueLogLevel._2_INFO);
                            }
                            catch { }
                            try
                            {
                                writeToLogFile(r2.size.ToString(), ClueLogLevel._2_INFO);
                            }
                            catch { }

                            try
                            {
                                // Every node in this branch gets the same fixed dates before the
                                // size lookup.
                                r2.createdDate = Convert.ToDateTime("2000-01-01");
                                r2.lastModified = Convert.ToDateTime("2000-01-01");
                                writeToLogFile("looking for id " + r2.id, ClueLogLevel._2_INFO);
                                // Nodes are matched to edges on parentid, and the size is the
                                // source size times 1024. For example, "500" becomes "512000". A
                                // parent with several edges gets the same value from each one.
                                foreach (DataRow loF in loOutTable.Select("parentid='" + r2.id + "'"))
                                {

                                    writeToLogFile("found row parentsourcesize is ", ClueLogLevel._2_INFO);
                                    try
                                    {
                                        r2.size = (Convert.ToInt64(loF["parentsourcesize"].ToString()) * (1024 * 1)).ToString();
                                        writeToLogFile("found row parentsourcesize is " + r2.size, ClueLogLevel._2_INFO);
                                    }
                                    catch { }
                                }
                            }
                            catch { }


                            //default value
                            r2.deployments = 0;

                            string lsTooltip = "<table>";
                            lsTooltip += "<tr><td colspan='2'>" + r2.name + "</td></tr>";
                            lsTooltip += "<tr><td>" + clsString.TranslateItem("lblTitleManufacturer", "global", lsLanguage, ref loTable3) + ":&nbsp;</td><td>" + r2.publisher + "</td></tr>";
                            lsTooltip += "<tr><td>" + clsString.TranslateItem("lblTitleProductVersion", "global", lsLanguage, ref loTable3) + ":&nbsp;</td><td>" + r2.version + "</td></tr>";

                            string lsDetected = "&quest;";
                            try
                            {
                                lsDetected = r2.detectedcount.ToString();
                                if (lsDetected == "")
                                {
                                    lsDetected = "&quest;";
                                }
                            }
                            catch { }
                            lsTooltip += "<tr><td>" + clsString.TranslateItem("amount", "global", lsLanguage, ref loTable3) + ":&nbsp;</td><td>" + lsDetected + "</td></tr>";
                            lsTooltip += "<tr><td>" + clsString.TranslateItem("date", "global", lsLanguage, ref loTable3) + ":&nbsp;</td><td>" + r2.lastModified.ToString() + "</td></tr>";
                            // Here the fallback is 1 rather than 0, so a node whose size does not
                            // parse shows the formatted size of one.
                            long llSize = 1;
                            try
                            {
                                llSize = Convert.ToInt64(r2.size);
                            }
                            catch { }
                            lsTooltip += "<tr><td>" + clsString.TranslateItem("filesize", "global", lsLanguage, ref loTable3) + ":&nbsp;</td><td>" + clsString.GetSizeAsString(llSize) + "</td></tr>";


                            lsTooltip += "</table>";
                            r2.tooltip = lsTooltip;


                        }

                        lsJson = JsonConvert.SerializeObject(loNodes.nodes, Newtonsoft.Json.Formatting.None);



                    }
                }
                catch (Exception ex) { writeToLogFile("error ex " + ex.Message, ClueLogLevel._2_INFO); }
                // Returns from inside the branch, so the closing steps after the if/else run only
                // for the Intune path and the no-deployment path.
                return lsJson;
            }

            //dispose all
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // Setting Connected to false closes the database connection opened at the top of the
            // method.
            loDb.Connected = false;
            loDb = null;

            return lsJson;
        }

        /// <summary>
        /// Same flow as solutionGetDataMSStoreFile, but for content\msstorexp.xml. No category or
        /// package-format filter is applied, and rows are excluded only when their
        /// packageidentifier matches a "microsoftstorexpid" meta value.
        /// </summary>
        public static DataTable solutionGetDataMSStoreXPFile(string lsMapPath, ref DataTable loFamilyMetaTable)
        {
            DataTable loTable = new DataTable();
            DataTable loTable2;
            DataTable loReturnTable;
            try
            {
                writeToLogFile("reading3 from " + lsMapPath + "\\content\\msstorexp.xml", ClueLogLevel._2_INFO);
                DataSet loDataSet = new DataSet();
                if (File.Exists(lsMapPath + "\\content\\msstorexp.xml"))
                {
                    loDataSet.ReadXml(lsMapPath + "\\content\\msstorexp.xml");
                }
                loTable = loDataSet.Tables[0].Copy();
            }
            catch { }
            loTable2 = loTable.Clone();
            loTable2.Columns.Add("searchtag", typeof(string));
            loTable2.Columns.Add("softwaretitle", typeof(string));
            writeToLogFile("raw table has " + loTable.Rows.Count, ClueLogLevel._2_INFO);
            foreach (DataRow r in loTable.Rows)
            {
                
                bool addProgram = true;

                if (loFamilyMetaTable.Rows.Count > 0)
                {
                    if (loFamilyMetaTable.Select("name='" + "microsoftstorexpid" + "' and [value]='" + r["packageidentifier"].ToString() + "'").Length > 0)
                    {
                        addProgram = false;
                    }
                }
                if (addProgram)
                {
                    DataRow newRow = loTable2.NewRow();
                    foreach (DataColumn dc in loTable.Columns)
                    {
                        newRow[dc.ColumnName] = r[dc.ColumnName];
                    }
                    newRow["softwaretitle"] = clsString.FlattenManufacturer(newRow["publisher"].ToString()) + " " + clsString.FlattenProduct(newRow["packagename"].ToString());
                    newRow["searchtag"] = newRow["publisher"].ToString() + " " + newRow["packagename"].ToString() + " " + newRow["packageidentifier"].ToString();
                    loTable2.Rows.Add(newRow);
                }

            }

            loReturnTable = loTable2.Clone();



            // Copying the rows in softwaretitle order makes the returned table itself sorted, as
            // in the Store loader.
            foreach (DataRow q in loTable2.Select("", "softwaretitle asc"))
            {
                DataRow newRow = loReturnTable.NewRow();
                foreach (DataColumn dc in loReturnTable.Columns)
                {
                    newRow[dc.ColumnName] = q[dc.ColumnName];
                }
                loReturnTable.Rows.Add(newRow);
            }
            writeToLogFile("returning " + loReturnTable.Rows.Count, ClueLogLevel._2_INFO);

            return loReturnTable;
        }

        /// <summary>
        /// Returns the winget catalogue from the "manifest" table of content\winget.xml. Only rows
        /// marked latest are used, with one row per packageidentifier. Identifiers containing
        /// "nightly" or "beta" are dropped. When lbExcludeRootTemplates is true, identifiers
        /// already stored in loFullFamilyMetaTable under "wingeturl", "microsoftstoreid" or
        /// "microsoftstorexpid" are dropped as well. Any failure inside the outer try leaves the
        /// result with no rows.
        /// </summary>
        public static DataTable solutionGetDataWingetFile(string lsMapPath, ref DataTable loFullFamilyMetaTable, bool lbExcludeRootTemplates = false)
        {
            DataTable loTable = new DataTable();
            DataTable loTable2;
            try
            {
                writeToLogFile("readingx from " + lsMapPath + "\\content\\winget.xml", ClueLogLevel._2_INFO);
                DataSet loDataSet = new DataSet();
                if (File.Exists(lsMapPath + "\\content\\winget.xml"))
                {
                    loDataSet.ReadXml(lsMapPath + "\\content\\winget.xml");
                }
                // A missing file or manifest table makes this line throw. The outer catch then
                // skips all processing and leaves loTable as a new empty table.
                writeToLogFile(loDataSet.Tables["manifest"].Rows.Count.ToString(), ClueLogLevel._2_INFO);

                DataTable loTable3 = loDataSet.Tables["manifest"].Clone();
                try
                {
                    // The sort below orders calculatedversion as text, so which row counts as
                    // newest depends on the form GetCalculatedVersionZeroed produces.
                    loTable3.Columns.Add("calculatedversion", typeof(string));
                    loTable3.Columns.Add("searchtag", typeof(string));
                    loTable3.Columns.Add("softwaretitle", typeof(string));
                    try
                    {
                        // The manifest may already have a "version" column. Adding it again throws
                        // a duplicate-name error, which is caught so the existing column is
                        // reused.
                        loTable3.Columns.Add("version", typeof(string));
                    } catch { }
                    // The filter compares the text of the "latest" column with 'true', so only
                    // rows carrying exactly that value are copied.
                    foreach (DataRow r in loDataSet.Tables["manifest"].Select("latest='true'"))
                    {
                        DataRow newRow = loTable3.NewRow();
                        foreach (DataColumn dc in loDataSet.Tables["manifest"].Columns)
                        {
                            newRow[dc.ColumnName] = r[dc.ColumnName];
                        }
                        try
                        {
                            newRow["calculatedversion"] = clsString.GetCalculatedVersionZeroed(r["packageversion"].ToString());
                        } catch { }
                        try
                        {
                            newRow["version"] = r["packageversion"].ToString();
                            } catch { }
                        loTable3.Rows.Add(newRow);
                    }

                    
                } catch (Exception ex) { writeToLogFile("errorxxxxxx: " + ex.Message, ClueLogLevel._2_INFO); }

                writeToLogFile("clonetable has " + loTable3.Rows.Count, ClueLogLevel._2_INFO);

                for (int x = 0; x < 10 && x < loTable3.Rows.Count; x++)
                {
                    writeToLogFile("searchtag: " + loTable3.Rows[x]["searchtag"].ToString(), ClueLogLevel._2_INFO);
                }

                loTable = loTable3.Clone();



                string lsCurrent = "";
                // Sorting by identifier ascending and calculatedversion descending puts the
                // highest version of each package first. lsCurrent holds the previous row's
                // identifier, so only the first row of each run is considered. For example, X/2.0,
                // X/1.5, Y/3.0 yields X/2.0 and Y/3.0.
                foreach (DataRow r in loTable3.Select("", "packageidentifier asc, calculatedversion desc"))
                {

                    
                    if (r["packageidentifier"].ToString() != lsCurrent)
                    {

                        bool addProgram = true;
                        // The test is case-insensitive and matches anywhere in the identifier, so
                        // "Vendor.App.Beta" and "Vendor.Nightly.Tool" are both excluded.
                        if (r["packageidentifier"].ToString().ToLower().Contains("nightly"))
                        {
                            addProgram = false;
                        }

                        if (r["packageidentifier"].ToString().ToLower().Contains("beta"))
                        {
                            addProgram = false;
                        }
                    // The family meta exclusions apply only when the caller sets
                    // lbExcludeRootTemplates, which defaults to false.
                    if (lbExcludeRootTemplates)
                    {
                        if (loFullFamilyMetaTable.Rows.Count > 0)
                        {
                            if (loFullFamilyMetaTable.Select("name='" + "wingeturl" + "' and [value]='" + r["packageidentifier"].ToString() + "'").Length > 0)
                            {
                                addProgram = false;
                            }
                            if (loFullFamilyMetaTable.Select("name='" + "microsoftstoreid" + "' and [value]='" + r["packageidentifier"].ToString() + "'").Length > 0)
                            {
                                addProgram = false;
                            }
                            if (loFullFamilyMetaTable.Select("name='" + "microsoftstorexpid" + "' and [value]='" + r["packageidentifier"].ToString() + "'").Length > 0)
                            {
                                addProgram = false;
                            }
                        }


                     }
                        if(addProgram)
                        {
                            DataRow newRow = loTable.NewRow();
                            foreach (DataColumn dc in loDataSet.Tables[0].Columns)
                            {
                                newRow[dc.ColumnName] = r[dc.ColumnName];
                            }
                            // The title and search text are built as in the Store loaders. The
                            // title drives the final sort, and the search text joins publisher,
                            // name and identifier.
                            newRow["softwaretitle"] = clsString.FlattenManufacturer(newRow["publisher"].ToString()) + " " + clsString.FlattenProduct(newRow["packagename"].ToString());
                            newRow["searchtag"] = r["publisher"].ToString() + " " + r["packagename"].ToString() + " " + r["packageidentifier"].ToString();
                            loTable.Rows.Add(newRow);
                        }
                        

                    }
                    
                    // lsCurrent is updated for every row, including excluded ones. This way a
                    // dropped newest version does not let an older version of the same identifier
                    // through.
                    lsCurrent = r["packageidentifier"].ToString();
                }

                }
            catch { }

            writeToLogFile("final wingettable has " + loTable.Rows.Count, ClueLogLevel._2_INFO);

            loTable2 = loTable.Clone();



            // The deduplicated rows are copied in softwaretitle order into a fresh clone, so the
            // returned table's row order is alphabetical by title.
            foreach(DataRow r in loTable.Select("", "softwaretitle asc"))
            {
                DataRow newRow = loTable2.NewRow();
                foreach (DataColumn dc in loTable2.Columns)
                {
                    newRow[dc.ColumnName] = r[dc.ColumnName];
                }
                loTable2.Rows.Add(newRow);
            }


            writeToLogFile("returning " + loTable2.Rows.Count, ClueLogLevel._2_INFO);

            return loTable2;
        }
    }

}
