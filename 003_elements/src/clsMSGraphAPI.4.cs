/*
 * Reads Intune and directory data from Microsoft Graph and returns it as DataTables, logging each
 * step through writeToLogFile. The membership checks send one memberOf request, narrowed by an
 * OData $filter, and hasResultValues decides whether anything matched. getAssignedListAsTable
 * chains three lookups into one row per assignment: mobile apps whose notes mention a deployment
 * id, each app's assignments, and group names from getGroup. The last four methods each keep an
 * XML file in csCacheFolder. When they fetch, they page through their endpoint via
 * @odata.nextLink, merge the pages and rewrite that file. Nearly every failure is swallowed, so
 * callers get an empty or partial table rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Net.Http;
using System.IO.Compression;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace elements
{
    public partial class clsMSGraphAPI
    {
        #region Parsen Analytics API
        //https://docs.microsoft.com/en-us/graph/api/resources/intune-reports-localized-names?view=graph-rest-beta
        public DataTable userGetGroups(string user)
        {
            //https://docs.microsoft.com/en-us/graph/api/user-list-memberof?view=graph-rest-beta&tabs=http#request-headers
            string graph_request_url = "https://graph.microsoft.com/v1.0/users/" + user + "/memberOf";


            // Returns the directory objects from the user's memberOf list as a DataTable. It
            // re-serializes the response's "value" array so Json.NET can build the columns from
            // its properties. The empty table created next is what the caller gets when the
            // request throws or the response lacks a "value" key, because both cases land in the
            // catch.
            writeToLogFile("usergetgroups: " + user);

            DataTable dTable = new DataTable();

            try {
                Dictionary<string, object> dicData;

                dicData = msgraph_request(graph_request_url, "GET", "{}", FetchDataType.cached);
                dTable = JsonConvert.DeserializeObject<DataTable>(JsonConvert.SerializeObject(dicData["value"]));

            } catch (Exception e) {
                // Every exception, not only an unknown user, is logged with this same message.
                writeToLogFile("ERROR: userGetGroups user not found: " + user);
            }

            return dTable;
        }


        /// <summary>
        /// Asks Graph whether the user's memberOf list holds an object with this id; the $filter is
        /// applied by the server, so any non-empty result array means membership. A null groupId
        /// becomes an empty string, and single quotes are doubled as OData string literals require,
        /// so O'Neil is sent as 'O''Neil'. A failed request yields false.
        /// </summary>
        public bool userIsInGroupId(string user, string groupId)
        {
            //https://docs.microsoft.com/en-us/graph/api/user-list-memberof?view=graph-rest-beta&tabs=http#request-headers
            string graph_request_url = "https://graph.microsoft.com/v1.0/users/" + user + "/memberOf?$filter=id eq '" + (groupId ?? "").Replace("'", "''") + "'";

            bool lbResult;
            lbResult = false;

            try
            {
                Dictionary<string, object> dicData;

                dicData = msgraph_request(graph_request_url, "GET", "{}", FetchDataType.cached);
                lbResult = hasResultValues(dicData);
            }
            catch (Exception e)
            {
                writeToLogFile("ERROR: userIsInGroupId user not found: " + user);
            }

            return lbResult;
        }

        /// <summary>
        /// Same check as userIsInGroupId, but it matches the group's displayName exactly instead of
        /// its id. It returns false when nothing matches or the request throws.
        /// </summary>
        public bool userIsInGroupName(string user, string groupName)
        {
            //https://docs.microsoft.com/en-us/graph/api/user-list-memberof?view=graph-rest-beta&tabs=http#request-headers
            string graph_request_url = "https://graph.microsoft.com/v1.0/users/" + user + "/memberOf?$filter=displayName eq '" + (groupName ?? "").Replace("'", "''") + "'";

            bool lbResult;
            lbResult = false;

            try
            {
                Dictionary<string, object> dicData;

                dicData = msgraph_request(graph_request_url, "GET", "{}", FetchDataType.cached);
                lbResult = hasResultValues(dicData);
            }
            catch (Exception e)
            {
                writeToLogFile("ERROR: userIsInGroupName user not found: " + user);
            }

            return lbResult;
        }

        /// <summary>
        /// Counts a response as a hit only when its "value" entry exists and converts to a JSON
        /// array with at least one element. For example, {"value": []} gives false and {"value":
        /// [{"id": "x"}]} gives true. A null response, a missing key, a null value or a non-array
        /// value also give false.
        /// </summary>
        private bool hasResultValues(Dictionary<string, object> dicData)
        {
            if (dicData == null || !dicData.ContainsKey("value") || dicData["value"] == null)
                return false;

            // Converting to a JToken lets the JSON type be checked without knowing which CLR type
            // msgraph_request stored under "value".
            JToken tValue = JToken.FromObject(dicData["value"]);
            return tValue.Type == JTokenType.Array && tValue.HasValues;
        }

        /// <summary>
        /// Builds one row per assignment of every Intune mobile app whose notes mention lsDeployId,
        /// holding the app id, target group id, target type, intent and group name. It works in
        /// three passes. First it filters the app list, then it collects the raw assignment
        /// properties into a loosely built work table, and finally it maps those into a fixed
        /// five-column result, resolving names from the table getGroup returns for lsAdminUnit.
        /// </summary>
        public DataTable getAssignedListAsTable(string lsDeployId, string lsAdminUnit)
        {

            //Search for app according to deploy table;
            DataTable dtApplications = new DataTable();

            //get Apps from aad, filter notes on deployment id
            try
            {

                writeToLogFile("getAssignedListAsTable request mobileapps from Intune");
                Dictionary<string, object> dicData = null;

                dicData = msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps", "GET", "{}", FetchDataType.cached);

                // Each entry of the mobileApps response becomes a row whose columns follow the
                // JSON properties.
                DataTable dtApplicationsDesc = ConvertJsonToDataTable(dicData);

                // Clone copies only the column schema, so dtApplications starts empty and matching
                // rows are copied in below column by column.
                dtApplications = dtApplicationsDesc.Clone();

                foreach (DataRow dr in dtApplicationsDesc.Rows)
                {
                    try
                    {
                        // The match is a case-insensitive substring test: with lsDeployId "Dep42",
                        // notes "deploy: dep42;" match. An empty lsDeployId matches every app with
                        // non-empty notes. A null lsDeployId or a missing notes column throws
                        // here, and the per-row catch skips that app.
                        if (dr["notes"].ToString() != "" && dr["notes"].ToString().ToLower().Contains(lsDeployId.ToLower()))
                        {
                            DataRow dr2 = dtApplications.NewRow();
                            foreach (DataColumn col in dtApplications.Columns)
                            {
                                dr2[col.ColumnName] = dr[col.ColumnName];
                            }
                            dtApplications.Rows.Add(dr2);
                        }


                    }
                    catch {}
                }               
            }
            catch {};

            // Logged before assignments are fetched, so a zero here explains an empty result.
            writeToLogFile("getAssignedListAsTable apptable has: " + dtApplications.Rows.Count.ToString());


            //get assignments and fill assignmenttable
            DataTable dtWork = new DataTable();

            //foreach app, get assignments
            try
            {
                // Each app gets its own assignments request. A failure for one app abandons only
                // that app's remaining assignments, and the loop moves on to the next app.
                foreach (DataRow drWork in dtApplications.Rows)
                {
                    try
                    {
                        writeToLogFile("getAssignedListAsTable request assignmentlist from Intune");
                        Dictionary<string, dynamic> dicData = null;

                        //stackoverflow.com/questions/53241106/mobileapp-assignment-graph-powershell-dotnet-no-content-found
                        dicData = msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + drWork["id"].ToString() + "/Assignments", "GET", "{}", FetchDataType.cached);

                        // dicData is dynamic here, so iterating "value" and then each entry v
                        // depends on the runtime JSON objects. Each item is cast to JProperty to
                        // read its name and value as text.
                        foreach (var v in dicData["value"])
                        {

                            DataRow dr = dtWork.NewRow();
                            foreach (var item in v)
                            {
                                string key = "";
                                string value = "";
                                try { key = ((JProperty)item).Name.ToString(); } catch { }
                                try { value = ((JProperty)item).Value.ToString(); } catch { }

                                // A column is created, typed as string, the first time its key is
                                // seen. Adding an existing key throws and the catch ignores it, so
                                // dtWork ends up with the union of keys across all apps. The @ is
                                // stripped, so @odata.type becomes column odata.type, and nested
                                // objects such as target are stored as their JSON text.
                                try { dtWork.Columns.Add(key.Replace("@", ""), typeof(System.String)); } catch { }
                                try { dr[key.Replace("@", "")] = value; } catch { }
                                try { writeToLogFile("d: " + key.Replace("@", "") + " = " + value); } catch { }
                            }
                            // shelper_appid carries the app id into the mapping pass below. It is
                            // added once and then ignored on repeats, in the same way as the
                            // columns above.
                            try { dtWork.Columns.Add("shelper_appid", typeof(System.String)); } catch { }
                            dr["shelper_appid"] = drWork["id"].ToString();
                            try { dtWork.Rows.Add(dr); } catch { }
                        }

                    }
                    catch {}
                }
            }
            catch {}
                    

            // The result schema is fixed no matter which keys the assignment responses carried.
            DataTable dtAssignments = new DataTable();
            dtAssignments.Columns.Add("appId", typeof(System.String));
            dtAssignments.Columns.Add("groupId", typeof(System.String));
            dtAssignments.Columns.Add("type", typeof(System.String));
            dtAssignments.Columns.Add("intent", typeof(System.String));
            // DataTable column lookup falls back to a case-insensitive match, so the later write
            // to "displayName" fills this "displayname" column.
            dtAssignments.Columns.Add("displayname", typeof(System.String));

            // Loaded once and scanned for every assignment below; its rows need id and displayName
            // columns.
            DataTable dtGetGroups = getGroup("", false, lsAdminUnit, false);

            try
            {
                // Any exception in this loop ends the whole loop, and only the rows added so far
                // are returned. One example is dtWork having rows but no target or intent column.
                foreach (DataRow drWork in dtWork.Rows)
                {
                    DataRow dr = dtAssignments.NewRow();

                    // appId is the app whose assignments gave this row.
                    dr["appId"] = drWork["shelper_appid"].ToString();

                    // target holds the serialized target object. When it is empty (DBNull from an
                    // assignment without it), groupId, type and intent stay null in the result
                    // row.
                    if (drWork["target"].ToString() != "")
                    {
                        var dicResult = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(drWork["target"].ToString());

                        // prettyPrintJson receives the whole parsed target before its keys are
                        // examined.
                        prettyPrintJson(dicResult);

                        foreach (KeyValuePair<string, dynamic> kvp in dicResult)
                        {

                            string lsKey = "";
                            string lsValue = "";
                            try { lsKey = kvp.Key.ToString(); }
                            catch { }
                            try { lsValue = kvp.Value.ToString(); }
                            catch { }

                            if (lsKey == "groupId")
                            {
                                dr["groupId"] = lsValue;
                            }

                            // The type is derived from the target's @odata.type by substring.
                            // "#microsoft.graph.groupAssignmentTarget" gives "group",
                            // "#microsoft.graph.allLicensedUsersAssignmentTarget" gives
                            // "allusers", and any other value gives an empty string. Contains is
                            // case-sensitive, so these exact casings matter.
                            if (lsKey == "@odata.type")
                            {

                                string lsWorkType = "";

                                if (lsValue.Contains("groupAssignmentTarget"))
                                    lsWorkType = "group";

                                if (lsValue.Contains("allLicensedUsersAssignmentTarget"))
                                    lsWorkType = "allusers";

                                dr["type"] = lsWorkType;

                            }

                            // intent comes from the assignment row, not from the target, so the
                            // same value is written again for each target key.
                            dr["intent"] = drWork["intent"].ToString();


                        }

                    }

                    //Lookup groupname and add it to the data
                    foreach (DataRow dtWorkRow in dtGetGroups.Rows)
                    {
                        // This is a linear scan over all groups for every assignment, and when
                        // several rows share an id the last one wins. An assignment without a
                        // groupId compares as an empty string and normally finds no name.
                        if (dr["groupId"].ToString() == dtWorkRow["id"].ToString())
                        {
                            dr["displayName"] = dtWorkRow["displayName"].ToString();
                        }
                    }

                    dtAssignments.Rows.Add(dr);

                }
            }
            catch { }

            // Counts assignment rows, so one app with three assignments adds three.
            writeToLogFile("returntable has: " + dtAssignments.Rows.Count.ToString());

            return dtAssignments;


        }

        /// <summary>
        /// Returns Intune's user experience analytics device performance records with all pages
        /// merged. It serves them from an XML cache file when that file is under an hour old.
        /// lbForceRefresh deletes the file first, which makes the freshness check fail and forces a
        /// new request.
        /// </summary>
        public DataTable getUserExperienceAnalyticsDevicePerformance(bool lbForceRefresh = false)
        {

            DataTable dTable = new DataTable();

            bool lbUseCachedFile = false;

            writeToLogFile("look if file " + csCacheFolder + @"\userexperienceanalyticsdeviceperformance exists");
            if (lbForceRefresh)
            {
                try
                {
                    File.Delete(csCacheFolder + @"\userexperienceanalyticsdeviceperformance");
                }
                catch
                { }
            }

            if (File.Exists(csCacheFolder + @"\userexperienceanalyticsdeviceperformance"))
            {
                writeToLogFile("file exists");
                FileInfo fi = new FileInfo(csCacheFolder + @"\userexperienceanalyticsdeviceperformance");
                // Fresh means written within the last hour. A file written at 10:15 is reused
                // until 11:15, and after that the data is requested again.
                if (fi.LastWriteTime.AddHours(1) > DateTime.Now)
                {
                    lbUseCachedFile = true;
                }
            }

            if (lbUseCachedFile)
            {

                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(csCacheFolder + @"\userexperienceanalyticsdeviceperformance");
                    // Copy detaches the first loaded table from the temporary DataSet before it is
                    // returned.
                    dTable = ds.Tables[0].Copy();
                }
                catch { }

                // An unreadable file, or one that loads with no columns, falls through to a live
                // request instead of returning an empty table.
                if (dTable.Columns.Count == 0)
                    lbUseCachedFile = false;
            }

            if (!lbUseCachedFile)
            {

                try
                {

                    writeToLogFile("request userexperienceanalyticsdeviceperformance from Intune");
                    Dictionary<string, object> dicData = null;

                    dicData = msgraph_request("https://graph.microsoft.com/beta/deviceManagement/userExperienceAnalyticsDevicePerformance", "GET", "{}", FetchDataType.cached);

                    // The first page sets the columns of dTable, and later pages are fitted into
                    // that schema.
                    dTable = ConvertJsonToDataTable(dicData);

                    string lsPreviousNextLink = "";
                    string lsNextLink = "";

                    do
                    {
                        try
                        {
                            // When a page has no @odata.nextLink, the lookup throws and lsNextLink
                            // keeps its old value.
                            lsNextLink = dicData["@odata.nextLink"].ToString();
                        }
                        catch { }


                        // Paging stops once the link stops changing. With a single page, both
                        // values are empty and the loop ends at once. With two pages, page 1 links
                        // to page 2, which is fetched. Page 2 has no link, so lsNextLink stays
                        // unchanged, equals lsPreviousNextLink, and the loop breaks.
                        if (lsPreviousNextLink == lsNextLink)
                            break;
                        lsPreviousNextLink = lsNextLink;

                        writeToLogFile("nextlink is: " + lsNextLink);

                        // Later pages are requested by the full URL that Graph returned in
                        // @odata.nextLink.
                        dicData = msgraph_request(lsNextLink, "GET", "{}", FetchDataType.cached);

                        DataTable dtAdd = ConvertJsonToDataTable(dicData);

                        foreach (DataRow dr in dtAdd.Rows)
                        {
                            DataRow newRowDeployments = dTable.NewRow();

                            // Values are copied by the first page's column names. Columns that
                            // appear only on later pages are dropped, and columns missing from a
                            // page stay DBNull because the per-cell catch ignores the failed
                            // lookup.
                            foreach (DataColumn col in dTable.Columns)
                            {
                                try
                                {
                                    newRowDeployments[col.ColumnName] = dr[col.ColumnName];
                                }
                                catch { }
                            }

                            dTable.Rows.Add(newRowDeployments);
                        }

                    } while (lsNextLink != "");

                }
                catch {}


                // The table name becomes the element name in the written XML and identifies the
                // data when it is read back.
                dTable.TableName = "userexperienceanalyticsdeviceperformance";

                //create file with info
                try
                {
                    try
                    {
                        // The file is deleted and then rewritten from dTable, so its new write
                        // time restarts the one-hour window.
                        File.Delete(csCacheFolder + @"\userexperienceanalyticsdeviceperformance");
                    }
                    catch { }

                    DataSet ds = new DataSet();
                    ds.Tables.Add(dTable);
                    ds.WriteXml(csCacheFolder + @"\userexperienceanalyticsdeviceperformance");

                }
                catch { }

            }

            writeToLogFile("returntable has: " + dTable.Rows.Count.ToString());

            return dTable;
        }


        /// <summary>
        /// Same caching and paging as getUserExperienceAnalyticsDevicePerformance, applied to the
        /// device startup history endpoint and cached in the file
        /// userexperienceanalyticsdevicestartup.
        /// </summary>
        public DataTable getUserExperienceAnalyticsDeviceStartup(bool lbForceRefresh = false)
        {

            DataTable dTable = new DataTable();

            bool lbUseCachedFile = false;

            writeToLogFile("look if file " + csCacheFolder + @"\userexperienceanalyticsdevicestartup exists");
            if (lbForceRefresh)
            {
                try
                {
                    File.Delete(csCacheFolder + @"\userexperienceanalyticsdevicestartup");
                }
                catch
                { }
            }

            if (File.Exists(csCacheFolder + @"\userexperienceanalyticsdevicestartup"))
            {
                writeToLogFile("file exists");
                FileInfo fi = new FileInfo(csCacheFolder + @"\userexperienceanalyticsdevicestartup");
                // Same one-hour freshness window as the performance report.
                if (fi.LastWriteTime.AddHours(1) > DateTime.Now)
                {
                    lbUseCachedFile = true;
                }
            }

            if (lbUseCachedFile)
            {

                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(csCacheFolder + @"\userexperienceanalyticsdevicestartup");
                    dTable = ds.Tables[0].Copy();
                }
                catch { }

                // A failed or empty read falls back to fetching, as in the performance report.
                if (dTable.Columns.Count == 0)
                    lbUseCachedFile = false;
            }

            if (!lbUseCachedFile)
            {

                try
                {

                    writeToLogFile("request userexperienceanalyticsdevicestartup from Intune");
                    Dictionary<string, object> dicData = null;

                    dicData = msgraph_request("https://graph.microsoft.com/beta/deviceManagement/userExperienceAnalyticsDeviceStartupHistory", "GET", "{}", FetchDataType.cached);

                    dTable = ConvertJsonToDataTable(dicData);

                    string lsPreviousNextLink = "";
                    string lsNextLink = "";

                    do
                    {
                        try
                        {
                            lsNextLink = dicData["@odata.nextLink"].ToString();
                        }
                        catch { }


                        // Ends paging once the link stops changing, which includes a page that
                        // omits it.
                        if (lsPreviousNextLink == lsNextLink)
                            break;
                        lsPreviousNextLink = lsNextLink;

                        writeToLogFile("nextlink is: " + lsNextLink);

                        dicData = msgraph_request(lsNextLink, "GET", "{}", FetchDataType.cached);

                        DataTable dtAdd = ConvertJsonToDataTable(dicData);

                        foreach (DataRow dr in dtAdd.Rows)
                        {
                            DataRow newRowDeployments = dTable.NewRow();

                            foreach (DataColumn col in dTable.Columns)
                            {
                                try
                                {
                                    // Later-page cells whose column is missing are skipped instead
                                    // of aborting the merge.
                                    newRowDeployments[col.ColumnName] = dr[col.ColumnName];
                                }
                                catch { }
                            }

                            dTable.Rows.Add(newRowDeployments);
                        }

                    } while (lsNextLink != "");

                }
                catch
                { }


                dTable.TableName = "userexperienceanalyticsdevicestartup";

                //create file with info
                try
                {
                    try
                    {
                        File.Delete(csCacheFolder + @"\userexperienceanalyticsdevicestartup");
                    }
                    catch { }

                    DataSet ds = new DataSet();
                    ds.Tables.Add(dTable);
                    // Writes the merged pages so a call within the next hour reads them back
                    // instead of paging again.
                    ds.WriteXml(csCacheFolder + @"\userexperienceanalyticsdevicestartup");

                }
                catch { }

            }

            writeToLogFile("returntable has: " + dTable.Rows.Count.ToString());

            return dTable;
        }

        /// <summary>
        /// Returns all Intune managed devices, using the same one-hour XML cache and paging as the
        /// analytics reports, with the file manageddevices.
        /// </summary>
        public DataTable getManagedDevices(bool lbForceRefresh = false, bool lbCacheOnly = false)
        {

            DataTable dTable = new DataTable();

            bool lbUseCachedFile = false;

            writeToLogFile("look if file " + csCacheFolder + @"\manageddevices exists");
            if (lbForceRefresh)
            {
                try
                {
                    File.Delete(csCacheFolder + @"\manageddevices");
                }
                catch
                { }
            }

            if (File.Exists(csCacheFolder + @"\manageddevices"))
            {
                writeToLogFile("file exists");
                FileInfo fi = new FileInfo(csCacheFolder + @"\manageddevices");
                if (fi.LastWriteTime.AddHours(1) > DateTime.Now)
                {
                    lbUseCachedFile = true;
                }
                // When lbCacheOnly is true and the file exists, the cached copy is set aside and
                // the device list is requested again. Without a file the flag changes nothing,
                // because a request happens anyway.
                if (lbCacheOnly)
                {
                    lbUseCachedFile = false;
                }
            }

            if (lbUseCachedFile)
            {

                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(csCacheFolder + @"\manageddevices");
                    dTable = ds.Tables[0].Copy();
                }
                catch { }

                // A cache file that yields no columns triggers a live request.
                if (dTable.Columns.Count == 0)
                    lbUseCachedFile = false;
            }

            if (!lbUseCachedFile)
            {

                try
                {

                    writeToLogFile("request DeviceList from Intune");
                    Dictionary<string, object> dicData = null;

                    dicData = msgraph_request("https://graph.microsoft.com/beta/deviceManagement/managedDevices", "GET", "{}", FetchDataType.cached);

                    dTable = ConvertJsonToDataTable(dicData);

                    string lsPreviousNextLink = "";
                    string lsNextLink = "";

                    do
                    {
                        try
                        {
                            lsNextLink = dicData["@odata.nextLink"].ToString();
                        }
                        catch { }


                        // An unchanged link means the last page was reached.
                        if (lsPreviousNextLink == lsNextLink)
                            break;
                        lsPreviousNextLink = lsNextLink;

                        writeToLogFile("nextlink is: " + lsNextLink);

                        dicData = msgraph_request(lsNextLink, "GET", "{}", FetchDataType.cached);

                        DataTable dtAdd = ConvertJsonToDataTable(dicData);

                        foreach (DataRow dr in dtAdd.Rows)
                        {
                            DataRow newRowDeployments = dTable.NewRow();

                            foreach (DataColumn col in dTable.Columns)
                            {
                                try
                                {
                                    newRowDeployments[col.ColumnName] = dr[col.ColumnName];
                                }
                                catch { }
                            }

                            dTable.Rows.Add(newRowDeployments);
                        }

                    } while (lsNextLink != "");

                }
                catch
                { }


                // Names the XML element under which the devices are stored.
                dTable.TableName = "manageddevices";

                //create file with info
                try
                {
                    try
                    {
                        File.Delete(csCacheFolder + @"\manageddevices");
                    }
                    catch { }

                    DataSet ds = new DataSet();
                    ds.Tables.Add(dTable);
                    // The rewritten file serves later calls for the next hour unless
                    // lbForceRefresh is passed.
                    ds.WriteXml(csCacheFolder + @"\manageddevices");

                }
                catch { }

            }

            writeToLogFile("returntable has: " + dTable.Rows.Count.ToString());

            return dTable;
        }

        /// <summary>
        /// Collects Intune mobile app relationships, paged like the other reports, and writes them
        /// to the file dependencies. A request is made only when that file is missing, older than
        /// an hour, or removed by lbForceRefresh.
        /// </summary>
        public DataTable getDependencies(bool lbForceRefresh = false)
        {

            DataTable dTable = new DataTable();

            bool lbUseCachedFile = false;

            writeToLogFile("look if file " + csCacheFolder + @"\dependencies exists");
            if (lbForceRefresh)
            {
                try
                {
                    File.Delete(csCacheFolder + @"\dependencies");
                }
                catch { }
            }

            if (File.Exists(csCacheFolder + @"\dependencies"))
            {
                writeToLogFile("file exists");
                FileInfo fi = new FileInfo(csCacheFolder + @"\dependencies");
                if (fi.LastWriteTime.AddHours(1) > DateTime.Now)
                {
                    lbUseCachedFile = true;
                }
            }

            if (!lbUseCachedFile)
            {

                try
                {

                    writeToLogFile("request dependencies from Intune");
                    Dictionary<string, object> dicData = null;

                    // The first page is requested with FetchDataType.direct, while the following
                    // pages use FetchDataType.cached like the other reports.
                    dicData = msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileAppRelationships", "GET", "{}", FetchDataType.direct);
                    try
                    {
                        // Logs the entire first response as JSON; a serialization failure is
                        // ignored so it cannot stop the fetch.
                        writeToLogFile(JsonConvert.SerializeObject(dicData));
                    } catch { }

                    dTable = ConvertJsonToDataTable(dicData);

                    string lsPreviousNextLink = "";
                    string lsNextLink = "";

                    do
                    {
                        try
                        {
                            lsNextLink = dicData["@odata.nextLink"].ToString();
                        }
                        catch { }


                        // Same stop rule as the other reports: an unchanged or absent link ends
                        // paging.
                        if (lsPreviousNextLink == lsNextLink)
                            break;
                        lsPreviousNextLink = lsNextLink;

                        writeToLogFile("nextlink is: " + lsNextLink);

                        dicData = msgraph_request(lsNextLink, "GET", "{}", FetchDataType.cached);

                        DataTable dtAdd = ConvertJsonToDataTable(dicData);

                        foreach (DataRow dr in dtAdd.Rows)
                        {
                            DataRow newRowDeployments = dTable.NewRow();

                            foreach (DataColumn col in dTable.Columns)
                            {
                                try
                                {
                                    // Only the first page's columns are kept when later pages are
                                    // merged.
                                    newRowDeployments[col.ColumnName] = dr[col.ColumnName];
                                }
                                catch { }
                            }

                            dTable.Rows.Add(newRowDeployments);
                        }

                    } while (lsNextLink != "");

                }
                catch
                { }


                dTable.TableName = "dependencies";

                //create file with info
                try
                {
                    try
                    {
                        File.Delete(csCacheFolder + @"\dependencies");
                    }
                    catch { }

                    DataSet ds = new DataSet();
                    ds.Tables.Add(dTable);
                    // Writes the merged relationships, and the new write time starts the next
                    // one-hour window.
                    ds.WriteXml(csCacheFolder + @"\dependencies");

                }
                catch { }

            }

            writeToLogFile("returntable has: " + dTable.Rows.Count.ToString());

            return dTable;
        }
    #endregion
    }


}
