/*
 * Fetches Intune mobile app data from Microsoft Graph and caches each result as an XML DataSet
 * file under csCacheFolder, reusing the file while it is less than an hour old.
 * getMobileAppAssignments reads one app's assignments, follows the @odata.nextLink pages into one
 * table, and adds shelper_ columns derived from each row's target JSON and from a caller-supplied
 * group table. getMobileAppList fetches all apps with categories expanded, pages the same way, and
 * falls back to an older cache file when nothing could be fetched. Nearly every step swallows its
 * exceptions, so failures show up as empty or partly filled tables rather than thrown errors.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Data.SqlClient;
using System.Data.Common;

namespace elements
    {
    public partial class clsMSGraphAPI
        {
        /// <summary>
        /// lbCacheOnly returns only what the cache file holds, whatever its age, and never calls
        /// Graph; lbForce deletes the cache so Graph is queried. If the file is missing in
        /// cache-only mode, a table with no columns is returned.
        /// </summary>
        public DataTable getMobileAppAssignments(string lsMobileAppId, DataTable loGroupTable, bool lbCacheOnly, bool lbForce)
            {


            writeToLogFile("getmobileappassignments start", false);
            DataTable output = new DataTable();
            output.TableName = "assignments";

            bool lbMustGetFromCache = false;
            // One cache file per app with no extension; for example, id abc maps to
            // csCacheFolder\appassignments_abc.
            string file = clsMSGraphAPI.csCacheFolder + "\\appassignments_" + lsMobileAppId;

            // Cache-only wins over lbForce, so the cached file is never deleted in this mode.
            if (lbCacheOnly)
                {
                // we force that we can read from cache only and usually do not refresh the information
                lbForce = false;
                lbMustGetFromCache = true;
                }

            // if cache file exists and valid then get from cache

            writeToLogFile("look if file " + file + " exists", false);
            // The deletion runs before the existence check, so File.Exists is then false and the
            // request below runs; if the delete fails, the one-hour age test still decides.
            if (lbForce) // force means we always refresh the cache
                {
                // delete the file
                try { System.IO.File.Delete(file); }
                catch (Exception ex)
                    {; }
                }

            if (System.IO.File.Exists(file))
                {
                writeToLogFile("file exists", false);
                System.IO.FileInfo loFileInfo = new System.IO.FileInfo(file);
                DateTime lsChangeDate = loFileInfo.LastWriteTime;
                // A file written at 10:00 counts as fresh until 11:00 local time; in cache-only
                // mode the flag is already true, so age is ignored.
                if (lsChangeDate.AddHours(1) > DateTime.Now && !lbCacheOnly)
                    lbMustGetFromCache = true;
                }
            
            writeToLogFile("must get from cache is " + lbMustGetFromCache.ToString(), false);
            writeToLogFile("cacheonly = " + lbCacheOnly.ToString(), false);

            if (lbMustGetFromCache)
                {
                try
                    {
                    // try to fetch the apps from the cache file
                    

                    DataSet dsResult = new DataSet();
                    // ReadXml throws on a missing or malformed file; the catch leaves output with
                    // no columns, which the check below detects.
                    dsResult.ReadXml(file);
                    output = dsResult.Tables[0].Copy();
                    writeToLogFile("read from cache " + output.Rows.Count + " ", false);
                    
                    }
                catch (Exception e)
                    {; }

                // With no columns the cache is treated as unusable; outside cache-only mode this
                // lets the Graph request run, otherwise the empty table is returned.
                if (output.Columns.Count == 0) // something wrong with the cache. Get new data
                    lbMustGetFromCache = false;

                }

            writeToLogFile("now must get from cache is " + lbMustGetFromCache.ToString(), false);

            // must refresh the cache
            if (!lbCacheOnly && !lbMustGetFromCache)
                {
                try
                    {
                    writeToLogFile("request AppList from Intune", false);
                    // The first page uses FetchDataType.direct, while the follow-up pages in the
                    // loop use FetchDataType.cached.
                    Dictionary<string, dynamic> loAppList = msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + lsMobileAppId + "/assignments", "GET", "{}", FetchDataType.direct);
                    output = ConvertJsonToDataTable(loAppList);
                    writeToLogFile("this is value", false);
                    // If the response has no "value" key this throws into the outer catch, which
                    // skips paging, the extra columns and the cache write.
                    writeToLogFile(loAppList["value"].ToString(), false);

                    string sNextLink = "";
                    do
                        {
                        sNextLink = "";
                        // A page without a nextLink makes the indexer throw; sNextLink stays empty
                        // and the loop ends after this pass.
                        try { sNextLink = loAppList["@odata.nextLink"].ToString(); }
                        catch { }
                        writeToLogFile("nextlink is: " + sNextLink, false);
                        if (sNextLink != "")
                            {
                            loAppList = msgraph_request(sNextLink, "GET", "{}", FetchDataType.cached);

                            // get the data from the batch and add it to the table
                            try
                                {
                                // Later pages are copied into the first page's schema by column
                                // name: columns only found on later pages are dropped, and cells
                                // missing from a page stay DBNull because each cell's failure is
                                // caught alone.
                                foreach (DataRow row in ConvertJsonToDataTable(loAppList).Rows)
                                    {
                                    DataRow tr = output.NewRow();
                                    foreach (DataColumn dc in output.Columns)
                                        try
                                            {
                                            tr[dc.ColumnName] = row[dc.ColumnName];
                                            }
                                        catch { }
                                    output.Rows.Add(tr);
                                    }
                                }
                            catch { }


                            }

                        }
                    while (sNextLink != "");

                    writeToLogFile("adding additional fields", false);

                    // additional columns
                    output.Columns.Add("shelper_groupid", typeof(string));
                    output.Columns.Add("shelper_groupname", typeof(string));
                    output.Columns.Add("shelper_grouptype", typeof(string));
                    output.Columns.Add("shelper_assignmenttype", typeof(string));
                    output.Columns.Add("shelper_intent", typeof(string));
                    writeToLogFile("done adding additional fields", false);

                    // additional info from Json
                    foreach (DataRow row in output.Rows)
                        {
                        // get additional fields from target information
                        try
                            {
                            // The target column holds the assignment target as JSON text; if the
                            // column or groupId is missing, the rest of this block is skipped and
                            // that row's shelper fields stay DBNull.
                            string sTarget = row["target"].ToString();
                            dynamic target_obj = JsonConvert.DeserializeObject(sTarget);

                            row["shelper_groupid"] = target_obj.groupId.ToString();
                            // The name starts as the group id, so it still shows the id when the
                            // group table has no match.
                            row["shelper_groupname"] = target_obj.groupId.ToString();

                            row["shelper_intent"] = row["intent"].ToString();

                            row["shelper_assignmenttype"] = "inclusion";
                            // These are case-sensitive substring tests on the raw JSON; for
                            // example, a target of type #microsoft.graph.groupAssignmentTarget
                            // gives grouptype "group" and assignment type "inclusion".
                            if (sTarget.Contains("#microsoft.graph.exclusionGroupAssignmentTarget"))
                                row["shelper_assignmenttype"] = "exclusion";


                            string lsGrouptype = "";
                            if (sTarget.Contains("groupAssignmentTarget"))
                                lsGrouptype = "group";
                            // When both substrings occur, this later test wins.
                            if (sTarget.Contains("allLicensedUsersAssignmentTarget"))
                                lsGrouptype = "allusers";


                            row["shelper_grouptype"] = lsGrouptype;
                            }
                        catch { }

                        // groupname 
                        if (row["shelper_groupid"].ToString() != "")
                            {
                            try
                                {
                                // Single quotes are doubled for the Select filter, so id O'x
                                // becomes 'O''x'; if several rows match, the last one sets the
                                // name, and a null or differently shaped group table is caught,
                                // leaving the id as the name.
                                foreach (DataRow loThisGroup in loGroupTable.Select("id='" + row["shelper_groupid"].ToString().Replace("'", "''") + "'"))
                                    row["shelper_groupname"] = loThisGroup["displayname"].ToString();
                                }
                            catch { }
                            }

                        }

                    writeToLogFile("writing assignments", false);


                    // finally store it to a file
                    output.TableName = "assignments";

                    // Writing is attempted only after a successful fetch; a failed write is
                    // ignored and the caller still gets the table.
                    try
                        {
                        try
                            {
                            System.IO.File.Delete(file);

                            }
                        catch { }

                        // Adding output to this DataSet ties the table to it, and WriteXml stores
                        // it under the name "assignments".
                        DataSet ds = new DataSet();
                        ds.Tables.Add(output);
                        ds.WriteXml(file);
                        }
                    catch { }
                    }

                catch (Exception ex)
                    { 
                    
                        // Any failure from the request onward ends here; output keeps whatever was
                        // built so far and no cache file is written.
                        writeToLogFile("errrrr ex " + ex.Message, false);
                    
                    
                    }
                }




            writeToLogFile("getmobileappassignments end " + output.Rows.Count, false);

            return output;
            }

        /// <summary>
        /// Returns all mobile apps, preferring a cache file under an hour old; lbForceRefresh
        /// bypasses a fresh cache. A table with no columns is returned if both fetching and the
        /// cache fail.
        /// </summary>
        public DataTable getMobileAppList(bool lbForceRefresh = false)
            {

            DataTable output = new DataTable();

            bool lbMustGetFromCache = false;
            
            writeToLogFile("look if file " + csCacheFolder + "\\mobileapps exists",false);
            // first try to fetch data from the cache if not expired
            if (System.IO.File.Exists(csCacheFolder + "\\mobileapps" ))
                {
                writeToLogFile("file exists", false);
                System.IO.FileInfo loFileInfo = new System.IO.FileInfo(csCacheFolder + "\\mobileapps");
 
                // Same one-hour freshness window as for the assignments cache.
                if  (loFileInfo.LastWriteTime.AddHours(1) > DateTime.Now)
                    lbMustGetFromCache = true;
                }

            // from cache
            if (lbMustGetFromCache && !lbForceRefresh)
                {
                try
                    {
                    // try to fetch the apps from the cache file


                    DataSet dsResult = new DataSet();
                    dsResult.ReadXml(csCacheFolder + "\\mobileapps");
                    output = dsResult.Tables[0].Copy();


                    
                    }
                catch (Exception e)
                    {; }

                // A read that yields no columns counts as no cache, so the request below runs.
                if (output.Columns.Count == 0) // something wrong with the cache. Get new data
                    lbMustGetFromCache = false;

                }

            // The non-short-circuit | evaluates both operands; the block runs when the cache is
            // missing, stale, unreadable, or refresh is forced.
            if (!lbMustGetFromCache | lbForceRefresh )
                {
                try
                    {
                    writeToLogFile("request AppList from Intune", false);
                    Dictionary<string, dynamic> loAppList = msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps?expand=categories", "GET", "{}", FetchDataType.direct);
                    output = ConvertJsonToDataTable(loAppList);
                    writeToLogFile("this is value", false);
                    writeToLogFile(loAppList["value"].ToString(), false);

                    // The old file is deleted early only on a forced refresh with a non-empty
                    // first page; the write below deletes it again anyway.
                    if (output.Rows.Count > 0)
                        {
                        // delete old file
                        if (lbForceRefresh)
                            try
                                { System.IO.File.Delete(csCacheFolder + "\\mobileapps"); }
                            catch { }





                        }

                    string sNextLink = "";
                    do
                        {
                        sNextLink = "";
                        try { sNextLink = loAppList["@odata.nextLink"].ToString(); }
                        catch { }
                        writeToLogFile("nextlink is: " + sNextLink,false);
                        if (sNextLink != "")
                            {
                            loAppList = msgraph_request(sNextLink,"GET","{}",FetchDataType.cached);

                            // get the data from the batch and add it to the table
                            try
                                {
                                // Page rows are merged by column name into the first page's
                                // schema, as in the assignments paging.
                                foreach (DataRow row in ConvertJsonToDataTable(loAppList).Rows)
                                    {
                                    DataRow tr = output.NewRow();
                                    foreach (DataColumn dc in output.Columns)
                                        try
                                            {
                                            tr[dc.ColumnName] = row[dc.ColumnName];
                                            }
                                        catch { }
                                    output.Rows.Add(tr);
                                    }
                                }
                            catch { }
                            }

                        }
                    while (sNextLink != "");

                    }

                catch (Exception ex)
                    { writeToLogFile("error: ex " + ex.Message.ToString() , false); }

                // The cache is rewritten only when rows exist, so an empty or failed fetch never
                // replaces the previous file.
                if (output.Rows.Count > 0)
                    {
                    // finally store it to a file
                    output.TableName = "devices";

                    try
                        {
                        try
                            {
                            System.IO.File.Delete(csCacheFolder + "\\mobileapps");

                            }
                        catch { }

                        DataSet ds = new DataSet();
                        ds.Tables.Add(output);
                        ds.WriteXml(csCacheFolder + "\\mobileapps");
                        }
                    catch { }
                    }
                }

            // Fallback: when the fresh cache was not used and the fetch produced no rows, the file
            // is read even if older than an hour; a forced refresh with a fresh cache skips this.
            if (!lbMustGetFromCache)
                {
                writeToLogFile("must get from cache anyway", false);

                if (output.Rows.Count == 0)
                    {
                    try
                        {
                        // try to fetch the apps from the cache file
                        

                        DataSet dsResult = new DataSet();
                        dsResult.ReadXml(csCacheFolder + "\\mobileapps");
                        output = dsResult.Tables[0].Copy();
                        }
                    catch (Exception e)
                        {; }

                    }
                    writeToLogFile("must get from cache anyway datatable has " + output.Rows.Count,false);
                }

            // On the fallback path, output is whatever the old file held, or the empty fetch
            // result if that read also failed.
            return output;
            }
        private static void msgraph_updateApp()
            {

            }
    }
}
