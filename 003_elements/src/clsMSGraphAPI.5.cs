/*
 * Loads app categories and per-app install status from Graph into DataTables, and caches the
 * categories and the per-app status as DataSet XML files under csCacheFolder. getCategories and
 * getMobileAppsInstallStatus follow one pattern: optionally delete the cache file, reuse it if it
 * was written within the last hour, otherwise request Graph through msgraph_request, page through
 * the results and rewrite the file. getMobileAppInstallStatusX instead flattens the report
 * response to text, splits it into positional columns and maps chosen positions onto named
 * columns, with no caching. Most failures fall into empty catch blocks, so callers get whatever
 * rows were gathered, possibly none, rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Linq;
using System.Text;using System.Data;

namespace elements {
    public partial class clsMSGraphAPI
    {
        /// <summary>
        /// Returns the category table from the cache file if it is under an hour old, otherwise
        /// from Graph; a forced refresh deletes the file first so the age check cannot pick it up.
        /// </summary>
        public System.Data.DataTable getCategories (bool lbForceRefresh=false)
        {
            DataTable dtr = new DataTable();
            bool lbreadfromcache = false;
            writeToLogFile("look if file "+ csCacheFolder + "\\categories exists");

            if (lbForceRefresh)
            {
                try
                {
                    // A missing or locked file is ignored here; the existence check below decides
                    // what happens next.
                    System.IO.File.Delete(csCacheFolder + "\\categories");
                }
                catch { }
            }

            if (System.IO.File.Exists(csCacheFolder + "\\categories"))
            {
                writeToLogFile("file exists");
                System.IO.FileInfo file = new System.IO.FileInfo(csCacheFolder + "\\categories");
                // The cache counts as fresh when its last write time plus one hour is still later
                // than now, in local time.
                if (file.LastWriteTime.AddHours(1) > DateTime.Now)
                {
                    lbreadfromcache = true;
                }
            }

            if (lbreadfromcache)
            {
                try
                {
                    var ds = new DataSet();
                    ds.ReadXml(csCacheFolder + "\\categories");
                    dtr = ds.Tables[0].Copy();
                } catch { }
                // A read that threw, or a file with no table, leaves a table with no columns,
                // which sends the method on to Graph.
                if (dtr.Columns.Count==0)
                {
                    lbreadfromcache = false;
                }
            }

            if (!lbreadfromcache)
            {
                try
                {
                    writeToLogFile("request mobileAppCategories from Intune");
                    Dictionary<string, object> myobj = null;
                    // The first page sets the table's columns; later pages are copied into those
                    // columns only.
                    myobj = msgraph_request("https://graph.microsoft.com/beta/deviceAppManagement/mobileAppCategories", "GET", "{}", FetchDataType.cached);
                    dtr = ConvertJsonToDataTable(myobj);

                    string lastnextval = "";
                    string nextval = "";
                    // The loop ends when the next link is empty or equals the one already
                    // followed. If a response has no next link, nextval keeps its old value and
                    // the repeat check stops the loop; on the first pass both strings are "", so a
                    // single-page result breaks at once with no extra request.
                    do
                    {
                        try
                        {
                            nextval = myobj["@odata.nextLink"].ToString();
                        } catch { }
                        if (lastnextval==nextval)
                        {
                            break;
                        }
                        lastnextval = nextval;
                        writeToLogFile("nextlink is: "+ nextval);
                        myobj = msgraph_request(nextval, "GET", "{}", FetchDataType.cached);

                        DataTable dt2 = ConvertJsonToDataTable(myobj);
                        foreach (DataRow mdr in dt2.Rows)
                        {
                            DataRow insertrow = dtr.NewRow ();
                            // Copying by name drops fields a later page has that the first page
                            // lacked; a column missing from a later page is skipped by the empty
                            // catch and left unset.
                            foreach (DataColumn colname in dtr.Columns)
                            {
                                try {
                                    insertrow[colname.ColumnName] = mdr[colname.ColumnName];
                                } catch { }
                            }
                            dtr.Rows.Add (insertrow);
                        }

                    } while (nextval != "");
                }
                catch { }

                dtr.TableName = "categories";
                try
                {
                    // Only a non-empty result replaces the cache file, so an empty or failed fetch
                    // keeps the previous file for the fallback below.
                    if (dtr.Rows.Count > 0)
                    {
                        try
                        {
                            System.IO.File.Delete(csCacheFolder + "\\categories");
                        } catch { }
                        DataSet dsResponse = new DataSet {
                            Tables = { dtr }
                        };
                        // Written as DataSet XML so ReadXml can rebuild the table as Tables[0] on
                        // the next call.
                        dsResponse.WriteXml(csCacheFolder + "\\categories");
                    }
                } catch { }

            }
            // Fallback: if nothing was fetched, the cache file is read regardless of its age, so
            // stale categories beat an empty result.
            if (dtr.Rows.Count==0)
            {
                writeToLogFile("fallback read from cache "+ csCacheFolder + "\\categories");
                try
                {
                    var ds = new DataSet();
                    ds.ReadXml(csCacheFolder + "\\categories");
                    dtr = ds.Tables[0].Copy();
                } catch { }
            }
            writeToLogFile("returntable has: "+dtr.Rows.Count.ToString());
            return dtr;

        }

        public System.Data.DataTable getMobileAppInstallStatusX (string lsMobileAppId)
        {
            DataTable dtr= new DataTable();
            try
            {
                writeToLogFile("request getMobileAppInstallStatus from Intune");
                // Single quotes in the id are doubled so the value stays inside the quoted filter
                // literal. The response is not cached.
                Dictionary<string, object> myobj = msgraph_request("https://graph.microsoft.com/beta/deviceManagement/reports/getDeviceInstallStatusReport ", "POST", "{\"filter\":\"(ApplicationId eq '"+(lsMobileAppId ?? "").Replace("'", "''")+"')\"}", FetchDataType.direct);
                // The response dictionary is joined into one string of its key/value entries with
                // line breaks and tabs removed, and the rows are parsed from that text rather than
                // from the objects.
                string stringvalues = string.Join(Environment.NewLine, myobj);
                stringvalues=stringvalues.Replace("\n", "");
                stringvalues=stringvalues.Replace("\r", "");
                stringvalues=stringvalues.Replace("\t", "");
                writeToLogFile("asstring "+stringvalues.ToString());

                try
                {
                    // Everything after the first "[Values," is treated as the row data.
                    string value = stringvalues.ToString().Substring(stringvalues.ToString().IndexOf("[Values," )  + "[Values,".Length);


                    int lastcolumncount = 0;
                    int columncount=0;

                    // First pass: the text is split at each '[' into row segments, and each
                    // segment into tokens at quotes and commas. Tokens that are blank, or that
                    // contain two spaces followed by ']', are not counted, and the largest count
                    // in any segment becomes columncount.
                    foreach (string lsvalues in value.Split(Convert.ToChar("[")))
                    {
                        int columncount2=0;
                        foreach (string colvalue in lsvalues.Split(new char[] { '"', ','}, StringSplitOptions.None))
                        {
                            if ((colvalue.Replace(" ","").ToString()!="") && (colvalue.Contains("  ]")==false)) {
                                columncount2++;
                                if (columncount2>columncount)
                                {
                                    columncount=columncount2;
                                }
                            }
                        }
                        if (columncount2> lastcolumncount)
                        {
                            lastcolumncount =columncount2;
                        }
                    }

                    writeToLogFile("columncount is "+columncount.ToString());

                    // create columns
                    for (int i = 0; i <= columncount; i++)
                    {
                    // The loop runs to columncount inclusive, so the table gets one column more
                    // than the widest segment.
                    dtr.Columns.Add("column" + i.ToString(), typeof(string));
                    }
                    int ct=0;
                    // Second pass: the same splitting and filtering fill each row's cells from
                    // left to right. Every segment becomes a row, including the text before the
                    // first '[', and any blank rows this makes are dropped later by the DeviceId
                    // check.
                    foreach (string lsvalues in value.Split(Convert.ToChar("[")))
                    {
                        int newcolumncount=0;
                        System.Data.DataRow devicerow = dtr.NewRow();
                        foreach (string colvalue in lsvalues.Split(new char[] { '"', ','}, StringSplitOptions.None))
                        {
                            try
                            {
                                if ((colvalue.Replace(" ","").ToString()!="") && (colvalue.Contains("  ]")==false))
                                {
                                    try
                                    {
                                        // A cell past the last column throws and is skipped by the
                                        // catch, so an overlong segment is cut short instead of
                                        // failing the row.
                                        devicerow[newcolumncount] = colvalue.Trim();
                                        newcolumncount++;
                                    }
                                    catch { }
                                }
                            } catch {}
                        }
                        dtr.Rows.Add(devicerow);
                        ct++;
                    }

                }
                catch (Exception ex)
                {
                    writeToLogFile("error " + ex.Message);
                }

                writeToLogFile("this is value");
                writeToLogFile(dtr.Rows.Count.ToString());

            }
            catch { }


            // Fixed output schema. Positions 0, 1, 2, 3, 10 and 13 of each parsed row are taken as
            // the device, application, user, device name, modified time and install state.
            var dt = new DataTable();
            dt.Columns.Add("DeviceId", typeof(string));
            dt.Columns.Add("ApplicationId", typeof(string));
            dt.Columns.Add("UserId", typeof(string));
            dt.Columns.Add("DeviceName", typeof(string));
            dt.Columns.Add("LastModifiedDateTime", typeof(string));
            dt.Columns.Add("AppInstallState", typeof(string));

            foreach (System.Data.DataRow mdr in dtr.Rows)
            {
                DataRow newrow = dt.NewRow();

                newrow["DeviceId"] = mdr[0].ToString();
                newrow["ApplicationId"] = mdr[1].ToString();
                newrow["UserId"] = mdr[2].ToString();
                newrow["DeviceName"] = mdr[3].ToString();
                try
                {
                     // The time is re-emitted as "yyyy-MM-ddTHH:mm:ss" with no zone; a value
                     // Convert.ToDateTime cannot parse leaves the cell unset.
                     newrow["LastModifiedDateTime"] = Convert.ToDateTime(mdr[10].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                } catch { }
                newrow["AppInstallState"] = mdr[13].ToString();
                // Rows with an empty first cell, such as the leading segment's row, are left out.
                if (newrow["DeviceId"].ToString()!="") { dt.Rows.Add(newrow); }

            }

            foreach (System.Data.DataRow mdr in dt.Rows)
            {
                foreach (System.Data.DataColumn mdc in dt.Columns)
                {
                    // Every cell of the result is written to the log as column:value.
                    writeToLogFile(mdc.ColumnName+":"+mdr[mdc.ColumnName].ToString());
                }
            }
            return dt;

        }
        /// <summary>
        /// Returns install rows for one app and adds each device's last sync time from
        /// loManagedDevicesTable, which is only read here and must have "id" and "lastSyncDateTime"
        /// columns. lbCacheOnly never triggers a Graph request; lbForce deletes the per-app cache
        /// file first.
        /// </summary>
        public System.Data.DataTable getMobileAppsInstallStatus (string mobileApp, ref DataTable loManagedDevicesTable, bool lbCacheOnly, bool lbForce)
        {
            DataTable lodtReturn = new DataTable();
            lodtReturn.TableName = "installation";

            bool lbreadfromcache = false;
            // One cache file per app id, so different apps never share cached rows.
            string lofilename = csCacheFolder + "\\appinstallstatus_" + mobileApp;

            // Cache-only turns forcing off, so the file is never deleted on this path.
            if (lbCacheOnly)
            {
                lbForce = false;
                lbreadfromcache = true;
            }

            writeToLogFile("look if file "+ lofilename + " exists");

            if (lbForce)
            {
                try
                {
                    System.IO.File.Delete(lofilename);
                }
                catch { }
            }

            if (System.IO.File.Exists(lofilename))
            {
                writeToLogFile("file exists");
                System.IO.FileInfo file = new System.IO.FileInfo(lofilename);
                if (file.LastWriteTime.AddHours(1) > DateTime.Now)
                {
                    lbreadfromcache = false;
                    if (lbCacheOnly == false)
                    {
                        lbreadfromcache = true;
                    }
                }
            }
            writeToLogFile("must get from cache is "+lbreadfromcache.ToString());
            writeToLogFile("cacheonly = "+lbCacheOnly.ToString());
            if (lbreadfromcache == true)
            {
                try
                {
                    var ds = new DataSet();
                    ds.ReadXml(lofilename);
                    lodtReturn = ds.Tables[0].Copy();
                    writeToLogFile("read from cache "+lodtReturn.Rows.Count.ToString()+" ");
                } catch { }
                // As in getCategories, a failed or empty read leaves no columns and clears the
                // cache flag.
                if (lodtReturn.Columns.Count==0)
                {
                    lbreadfromcache = false;
                }
            }
            writeToLogFile("now must get from cache is "+lbreadfromcache.ToString());
            // Graph is queried only when cache-only is off and no usable cache was loaded.
            if ((lbCacheOnly == false) && (lbreadfromcache == false))
            {
                string filter="";

                try {
                    if (mobileApp!="")
                    {
                        // The clause is built with a trailing " or " and the Substring below cuts
                        // those four characters, so "abc" gives ApplicationId eq 'abc'. For an
                        // empty id the Substring length is -4 and throws, filter stays "" and no
                        // request is sent.
                        filter=filter+"ApplicationId eq '"+(mobileApp ?? "").Replace("'", "''")+"' or ";
                    }
                    filter = filter.Substring(0, filter.Length - 4); // remove last 4 chars
                } catch { }

                writeToLogFile("filter is "+lofilename);

                // The select list fixes the report columns requested; skip starts at 0 and top at
                // 50000.
                string myjson = @"{""select"":[""ApplicationId"",""DeviceName"",""DeviceId"",""UserPrincipalName"",""Platform"",""AppVersion"",""LastModifiedDateTime"",""AppInstallState""],""skip"":0,""top"":50000,""filter"":"""+filter+@""",""orderBy"":[]}";

                if (filter != "")
                {
                    try
                    {
                        writeToLogFile("requesting with filter "+ myjson);
                        Dictionary<string, dynamic> myobj = msgraph_request("https://graph.microsoft.com/beta/deviceManagement/reports/getDeviceInstallStatusReport", "POST", myjson, FetchDataType.direct);
                        string stringvalues = string.Join(Environment.NewLine, myobj);
                        stringvalues=stringvalues.Replace("\n", "");
                        stringvalues=stringvalues.Replace("\r", "");
                        stringvalues=stringvalues.Replace("\t", "");
                        writeToLogFile("asstring "+stringvalues.ToString(),true);
                        int totalrowcount = 0;
                        int skipvalues = 0;
                        string lsTotalRowCount = "";
                        try
                        {
                            // The total row count is cut from the flattened text between
                            // "[TotalRowCount," and the next ']'. If this fails, totalrowcount
                            // stays 0 and no further pages are requested.
                            lsTotalRowCount = stringvalues.ToString().Substring(stringvalues.ToString().IndexOf("[TotalRowCount,")  + "[TotalRowCount,".Length);
                            lsTotalRowCount = lsTotalRowCount.Substring(0, lsTotalRowCount.IndexOf("]"));
                            totalrowcount = Convert.ToInt32 (lsTotalRowCount);
                        } catch { }

                        List<string> columnnames = new List<string>();

                        // Column names come from the Schema entries in response order, and each
                        // Values entry is a positional array read in that same order, each cell
                        // stored as a string.
                        foreach (dynamic column in myobj["Schema"])
                        {
                            string lscolumnname = column["Column"].ToString();
                            columnnames.Add(lscolumnname);
                            if (!lodtReturn.Columns.Contains(lscolumnname))
                            {
                                lodtReturn.Columns.Add(lscolumnname, typeof(string));
                            }
                        }
                        writeToLogFile("start reading values");

                        foreach (dynamic lsvalues in myobj["Values"])
                        {
                            DataRow lodr = lodtReturn.NewRow();
                            for (int i=0; i<columnnames.Count; i++)
                            {
                                lodr[columnnames[i]]=lsvalues[i].ToString();
                            }
                            lodtReturn.Rows.Add(lodr);
                        }

                        // More pages are requested while fewer rows than the reported total are
                        // held.
                        if (lodtReturn.Rows.Count<totalrowcount)
                        {
                            int lastcount = lodtReturn.Rows.Count;
                            do {
                                lastcount = lodtReturn.Rows.Count;
                                skipvalues=skipvalues+1000;
                                myjson = @"{""select"":[""ApplicationId"",""DeviceName"",""DeviceId"",""UserPrincipalName"",""Platform"",""AppVersion"",""LastModifiedDateTime"",""AppInstallState""],""skip"":"+skipvalues.ToString()+@",""top"":50000,""filter"":"""+filter+@""",""orderBy"":[]}";
                                myobj = msgraph_request("https://graph.microsoft.com/beta/deviceManagement/reports/getDeviceInstallStatusReport", "POST", myjson, FetchDataType.direct);
                                foreach (dynamic lsvalues in myobj["Values"])
                                {
                                    DataRow lodr = lodtReturn.NewRow();
                                    for (int i=0; i<columnnames.Count; i++)
                                    {
                                        lodr[columnnames[i]]=lsvalues[i].ToString();
                                    }
                                    lodtReturn.Rows.Add(lodr);
                                }
                                writeToLogFile("now table has "+lodtReturn.Rows.Count.ToString());

                            } while ((lodtReturn.Rows.Count<totalrowcount) && (lastcount!=lodtReturn.Rows.Count));

                        }
                    }
                    catch { }

                    // The extra column is added after all Graph columns, so it never collides with
                    // a schema name.
                    lodtReturn.Columns.Add("shelper_lastSyncDateTime", typeof(string));

                    foreach (System.Data.DataRow lodr in lodtReturn.Rows)
                    {
                        try{
                            // The deviceid lookup works against a schema column spelled DeviceId
                            // because DataRow name lookup falls back to a case-insensitive match.
                            // Quotes are doubled for the Select expression, and a failing lookup
                            // is logged per row without stopping the loop.
                            foreach (System.Data.DataRow manageddevicerow in loManagedDevicesTable.Select("id='"+lodr["deviceid"].ToString().Replace("'", "''")+"'"))
                            {
                                try {
                                // The sync time is formatted like LastModifiedDateTime in
                                // getMobileAppInstallStatusX; an unparsable value leaves the cell
                                // blank.
                                lodr["shelper_lastSyncDateTime"]=Convert.ToDateTime (manageddevicerow["lastSyncDateTime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                            } catch {}
                            }
                        } catch (System.Exception ex)
                        {
                            writeToLogFile("error: "+ex.Message);
                        }
                    }
                }
                lodtReturn.TableName = "installation";
                try
                {
                    try
                    {
                        // Unlike getCategories, the file is rewritten even when the table is
                        // empty, so an empty result is cached for the next hour.
                        System.IO.File.Delete(lofilename);
                    } catch { }
                    DataSet dsResponse = new DataSet {
                        Tables = { lodtReturn }
                    };
                    dsResponse.WriteXml(lofilename);
                } catch { }
                writeToLogFile("returning rows "+lodtReturn.Rows.Count.ToString());
            }

            // For this one fixed id only an extra log line is written; the returned table is
            // unchanged.
            if (mobileApp=="00000000-0000-0000-0000-000000000000")
            {
                writeToLogFile("this is admin by request "+lodtReturn.Rows.Count.ToString());
            }

            return lodtReturn;

        }
    }
}
