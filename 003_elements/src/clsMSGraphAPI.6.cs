/*
 * Both methods read Intune data from Graph beta endpoints through msgraph_request and return it as
 * DataTables, logging each step through writeToLogFile. The first builds a per-device install
 * status table for one app: it may serve a cached XML file under csCacheFolder, otherwise posts a
 * report request, pages through the remaining rows, adds each device's last sync time from the
 * caller's managed devices table and rewrites the cache. The second gathers an app's relationships
 * and follows nextLink pages, appending rows into the first page's columns. Most failures are
 * swallowed, so callers get whatever rows were collected, possibly none.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace elements
{
    public partial class clsMSGraphAPI
    {
        /// <summary>
        /// Returns a table named "installation" for the given app id; lbCacheOnly reads only the
        /// cache, lbForce deletes the cache first, and loManagedDevicesTable must have "id" and
        /// "lastSyncDateTime" columns for the sync enrichment.
        /// </summary>
        public DataTable getMobileAppsInstallStatusZ(string mobileApp, ref DataTable loManagedDevicesTable, bool lbCacheOnly, bool lbForce)
        {
            DataTable dt = new DataTable();
            dt.TableName = "installation";
            bool getFromCache = false;
            // One cache file per app id, so different apps never share cached results.
            string lsCacheFile = csCacheFolder + "\\appinstallstatus_" + mobileApp;
            if (lbCacheOnly == true)
            {
                // Cache-only mode overrides a forced refresh, so the cache file is never deleted
                // in that mode.
                lbForce = false;
                getFromCache = true;
            }

            writeToLogFile("look if file " + lsCacheFile + " exists");
            if (lbForce == true)
            {
                try
                {
                    System.IO.File.Delete(lsCacheFile);
                }
                catch { }
            }
            if (System.IO.File.Exists(lsCacheFile) == true)
            {
                writeToLogFile("file exists");
                var fi1 = new System.IO.FileInfo(lsCacheFile);
                DateTime t = fi1.LastWriteTime;
                // A file written less than an hour ago counts as fresh: for example, one last
                // written at 09:10 is read from cache until 10:10 when lbCacheOnly is false.
                if (t.AddHours(1) > System.DateTime.Now)
                {
                    getFromCache = false;
                    if (lbCacheOnly == false)
                    {
                        getFromCache = true;
                    }
                }
            }

            writeToLogFile("must get from cache is " + getFromCache.ToString());
            writeToLogFile("cacheonly = " + lbCacheOnly.ToString());
            if (getFromCache == true)
            {
                try
                {
                    DataSet myDataSet = new DataSet();
                    myDataSet.ReadXml(lsCacheFile);
                    // The first table of the XML is copied out, so the returned table is detached
                    // from the temporary DataSet.
                    dt = myDataSet.Tables[0].Copy();
                    writeToLogFile("read from cache " + (dt.Rows.Count).ToString() + " ");
                }
                catch { }
                // A missing, unreadable or column-less cache file is treated as a miss, so a fetch
                // follows unless in cache-only mode.
                if (dt.Columns.Count == 0)
                {
                    getFromCache = false;
                }
            }

            writeToLogFile("now must get from cache is " + getFromCache.ToString());
            if (lbCacheOnly == false && getFromCache == false)
            {
                string lsFilter = "";
                try
                {
                    if (mobileApp != "")
                    {
                        // For app "abc" this builds "ApplicationId eq 'abc' or " and the next line
                        // trims the trailing " or " to leave "ApplicationId eq 'abc'".
                        lsFilter = lsFilter + "ApplicationId eq '" + mobileApp + "' or ";
                    }
                    // With an empty app id the string is still empty, Substring gets length -4 and
                    // throws, the catch leaves the filter empty and no request is made.
                    lsFilter = lsFilter.Substring(0, lsFilter.Length - 4);
                }
                catch { }
                writeToLogFile("filter is " + lsFilter);
                string lsBody = "{\"select\":[\"DeviceName\",\"UserPrincipalName\",\"Platform\",\"AppVersion\",\"InstallState\",\"InstallStateDetail\",\"AssignmentFilterIdsExist\",\"LastModifiedDateTime\",\"DeviceId\",\"ErrorCode\",\"UserName\",\"UserId\",\"ApplicationId\",\"AssignmentFilterIdsList\",\"AppInstallState\",\"AppInstallStateDetails\",\"HexErrorCode\"],\"skip\":0,\"top\":50000,\"filter\":\"(" + lsFilter + ")\",\"orderBy\":[]}";
                if (lsFilter != "")
                {
                    try
                    {
                        writeToLogFile("requesting with filter " + lsBody);
                        var result = msgraph_request("https://graph.microsoft.com/beta/deviceManagement/reports//retrieveDeviceAppInstallationStatusReport", "POST", lsBody, FetchDataType.direct);
                        string MyString = string.Join(System.Environment.NewLine, result);
                        MyString = MyString.Replace("\n", "");
                        MyString = MyString.Replace("\r", "");
                        MyString = MyString.Replace("\t", "");
                        writeToLogFile("asstring " + MyString.ToString(), true);
                        int rows = 0;
                        int skip = 0;
                        string tmp = "";
                        try
                        {
                            // The total row count is cut from the flattened reply text between
                            // "[TotalRowCount," and the next "]"; if it is absent or not a number,
                            // rows stays 0 and no paging happens.
                            tmp = MyString.ToString().Substring(MyString.ToString().IndexOf("[TotalRowCount,") + "[TotalRowCount,".Length);
                            tmp = tmp.Substring(0, tmp.IndexOf("]"));
                            rows = Convert.ToInt32(tmp);
                        }
                        catch { }

                        List<string> al = new List<string>();

                        // Column order from the reply's Schema is kept in al, because each row in
                        // Values is a positional array matched to these names by index.
                        foreach (var col in result["Schema"])
                        {
                            string col1 = col["Column"].ToString();
                            al.Add(col1);
                            if (!dt.Columns.Contains(col1))
                            {
                                dt.Columns.Add(col1, typeof(string));
                            }
                        }
                        foreach (var value in result["Values"])
                        {
                            DataRow newRow = dt.NewRow();
                            for (int i = 0; i < al.Count; i++)
                            {
                                newRow[al[i]] = value[i].ToString();
                            }
                            dt.Rows.Add(newRow);
                        }

                        // check how many rows fetched and compair with retrieved
                        if (dt.Rows.Count < rows)
                        {
                            int lastcount = dt.Rows.Count;
                            do
                            {
                                lastcount = dt.Rows.Count;
                                // Each round advances the offset by 1000: skip goes 1000, 2000,
                                // 3000 and so on.
                                skip = skip + 1000;
                                lsBody = "{\"select\":[\"ApplicationId\",\"DeviceName\",\"DeviceId\",\"UserPrincipalName\",\"Platform\",\"AppVersion\",\"LastModifiedDateTime\",\"AppInstallState\"],\"skip\":" + skip.ToString() + ",\"top\":50000,\"filter\":\"" + lsFilter + "\",\"orderBy\":[]}";
                                result = msgraph_request("https://graph.microsoft.com/beta/deviceManagement/reports/getDeviceInstallStatusReport", "POST", lsBody, FetchDataType.direct);
                                // Page rows are still mapped by the first reply's schema order in
                                // al.
                                foreach (var value in result["Values"])
                                {
                                    DataRow newRow = dt.NewRow();
                                    for (int i = 0; i < al.Count; i++)
                                    {
                                        newRow[al[i]] = value[i].ToString();
                                    }
                                    dt.Rows.Add(newRow);
                                }
                                writeToLogFile("now table has " + dt.Rows.Count);
                            }
                            while (dt.Rows.Count < rows && lastcount != dt.Rows.Count);
                        }

                    }
                    catch
                    {
                    }

                    // Added after the report rows are loaded, so it is empty until matched below.
                    dt.Columns.Add("shelper_lastSyncDateTime", typeof(string));
                    foreach (DataRow lrDevic in dt.Rows)
                    {
                        try
                        {
                            // "deviceid" finds the report's DeviceId column because DataTable
                            // column lookup falls back to a case-insensitive match; if that column
                            // is missing, the exception is caught and logged per row.
                            foreach (var lrColl in loManagedDevicesTable.Select("id='" + lrDevic["deviceid"].ToString() + "'"))
                            {
                                try
                                {
                                    // Normalizes the managed device's sync time to a sortable text
                                    // form such as 2024-03-05T14:07:09; values that cannot be
                                    // parsed leave the cell empty.
                                    lrDevic["shelper_lastSyncDateTime"] = Convert.ToDateTime(lrColl["lastSyncDateTime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                                }
                                catch { }
                            }
                        }
                        catch (Exception ex)
                        {
                            writeToLogFile("error: " + ex.Message);
                        }
                    }

                }
                dt.TableName = "installation";
                try
                {
                    try
                    {
                        // The old file is removed before writing, so a write that fails leaves no
                        // stale cache behind.
                        System.IO.File.Delete(lsCacheFile);
                    }
                    catch { }
                    // Whatever table was built is cached, even an empty one; a cache without
                    // columns is ignored on the next read.
                    DataSet myTmpDataSet = new DataSet()
                    {
                        Tables = { dt }
                    };
                    myTmpDataSet.WriteXml(lsCacheFile);
                }
                catch { }
                writeToLogFile("returning rows " + (dt.Rows.Count).ToString());
            }
            // A single hard-coded app id gets an extra log line with its row count; the returned
            // table is unchanged.
            if (mobileApp == "13d41707-2add-4e3e-884c-f03a7f56513b")
            {
                writeToLogFile("this is admin by request " + (dt.Rows.Count).ToString());
            }
            return dt;
        }

        /// <summary>
        /// Returns every relationship row for the app across all pages, with columns taken from the
        /// first page only.
        /// </summary>
        public DataTable getMobileAppRelationsships(string lsMobileAppId)
        {
            DataTable rval = new DataTable();
            try
            {
                writeToLogFile("request AppList from Intune");
                var result = msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileApps/" + lsMobileAppId + "/relationships", "GET", "{}", FetchDataType.direct);
                // The first page fixes rval's schema; later pages are fitted into it.
                rval = ConvertJsonToDataTable(result);
                writeToLogFile("this is value");
                writeToLogFile(result["value"].ToString());
                string lsNextLink = "";
                do
                {
                    try
                    {
                        // When a page has no nextLink the previous value is kept: an empty one
                        // gives an empty result and ends the loop, a real one is requested again.
                        lsNextLink = result["@odata.nextLink"].ToString();
                    }
                    catch { }
                    writeToLogFile("nextlink is: " + lsNextLink);
                    // Follow-up pages are requested with the cached fetch type, unlike the direct
                    // first request.
                    result = msgraph_request(lsNextLink, "GET", "{}", FetchDataType.cached);
                    try
                    {
                        foreach (DataRow lrRow in ConvertJsonToDataTable(result).Rows)
                        {
                            DataRow lrNew = rval.NewRow();
                            // Only columns known from the first page are copied; a column missing
                            // in a later page raises an error that is caught, leaving that cell
                            // empty.
                            foreach (DataColumn lcCol in rval.Columns)
                            {
                                try
                                {
                                    lrNew[lcCol.ColumnName] = lrRow[lcCol.ColumnName];
                                }
                                catch { }
                            }
                            rval.Rows.Add(lrNew);
                        }
                    }
                    catch { }
                }
                while (lsNextLink != "");
            }
            catch
            {
            }
            // Every cell of every relationship is logged as name=value, one log line each.
            foreach (DataRow lrRel in rval.Rows)
            {
                foreach (DataColumn lcCol in rval.Columns)
                {
                    writeToLogFile("getmobileapprelationships " + lcCol.ColumnName + "=" + lrRel[lcCol.ColumnName].ToString());
                }
            }
            return rval;
        }

    }
}
