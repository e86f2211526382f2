/*
 * Loads Microsoft Graph groups into DataTables, and offers lookups of one group by id or by name
 * and of a user's id, all built on msgraph_request. getGroup first tries an XML cache file under
 * csCacheFolder. It calls Graph only when that file is missing, unreadable or empty, or when a
 * refresh is forced. It then merges paged results by matching column names, keeps only group rows
 * when an admin unit is requested, and rewrites the cache with what it returns. The lookup methods
 * each send one cached request and return an empty table or empty string when anything fails.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace elements
{
 
    public partial class clsMSGraphAPI
    {
        // -------------------------------- GROUP --------------------------------
        // returns groups as a datatable
        // if lsGroupId is empty, returns all groups
        // if lbAllItems is false, stops after the first page of results
        // if lsAdminUnit is entered, it returns groups of the administrative units

        /// <summary>
        /// Return group datatable, read from cache unless forced or cache is empty
        /// </summary>
        /// <param name="lsGroupId"></param>
        /// <param name="lbAllItems">false returns only the first page of groups</param>
        /// <param name="lsAdminUnit"></param>
        /// <param name="lbForceRefresh"></param>
        /// <returns></returns>
        public DataTable getGroup(string lsGroupId, bool lbAllItems, string lsAdminUnit, bool lbForceRefresh = false)
        {
            // loRest holds the latest Graph response; each nextLink fetch replaces it, so paging
            // always reads the link from the page just loaded.
            Dictionary<string, object> loRest = null;
            DataTable loReturn = new DataTable();

            // read from cache file
            if (!lbForceRefresh)
            {
                try
                {
                    // Any failure reading the cache, such as no file, bad XML or no tables, is
                    // swallowed and leaves loReturn empty, which then triggers the refresh below.
                    DataSet loDS = new DataSet();
                    loDS.ReadXml(csCacheFolder + @"\group");
                    loReturn = loDS.Tables[0].Copy();
                }
                catch { }
                // A cache holding rows skips every Graph call whatever lsGroupId asks for; only an
                // empty cache, or a forced refresh, leads to a fetch.
                if (loReturn.Rows.Count == 0)
                {
                    lbForceRefresh = true;
                }
            }


            if (lbForceRefresh)
            {
                string lsGroupData;

                // get all directorygroups or one groupid
                if (lsAdminUnit == "")
                {
                    try
                    {


                        // cached if no refresh, direct if refresh
                        if (lsGroupId == "")
                        {
                            if (lbForceRefresh)
                            {
                                writeToLogFile("getgroup appid (force) " + gl_clientIdLibrary, false);
                                // With no group id, the whole /groups collection is requested with
                                // the direct fetch type rather than the cached one.
                                loRest = msgraph_request("https://graph.microsoft.com/v1.0/groups/", "GET", "{}", FetchDataType.direct);
                            }
                            else
                            {
                                writeToLogFile("getgroup appid (not force) " + gl_clientIdLibrary, false);
                                loRest = msgraph_request("https://graph.microsoft.com/v1.0/groups/", "GET", "{}", FetchDataType.cached);
                            }
                        }
                        else
                        {
                            loRest = msgraph_request("https://graph.microsoft.com/v1.0/groups/" + lsGroupId, "GET", "{}", FetchDataType.cached);
                        }
                    }


                    catch { }
                }

                writeToLogFile("get group adminunit is " + lsAdminUnit, false);
                if (lsAdminUnit == "")
                {
                    try
                    {
                        writeToLogFile("get group now deserializing ", false);
                        // Round-tripping loRest["value"] through JSON lets Newtonsoft build the
                        // DataTable columns from the first page's objects; if the key is missing
                        // or loRest is null, the outer catch leaves loReturn empty.
                        string lsJsonString = Newtonsoft.Json.JsonConvert.SerializeObject(loRest["value"]);

                        loReturn = Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(lsJsonString);

                        // Graph pages large collections with @odata.nextLink, so the loop keeps
                        // fetching until a page lacks that key.
                        while (loRest.ContainsKey("@odata.nextLink"))
                        {
                            loRest = msgraph_request((string)loRest["@odata.nextLink"], "GET", "{}");

                            lsJsonString = Newtonsoft.Json.JsonConvert.SerializeObject(loRest["value"]);
                            try
                            {
                                // If a page cannot be turned into a DataTable, the page's JSON is
                                // logged, its rows are skipped, and paging still continues.
                                foreach (DataRow loOneRow in Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(lsJsonString).Rows)
                                {
                                    // Later pages are copied by name into the first page's
                                    // columns: a column the new page lacks throws and is skipped,
                                    // leaving DBNull, and properties absent from the first page
                                    // are dropped.
                                    DataRow loNewRowI = loReturn.NewRow();
                                    foreach (DataColumn loWantedColumn in loReturn.Columns)
                                    {
                                        try
                                        {
                                            loNewRowI[loWantedColumn.ColumnName] = loOneRow[loWantedColumn.ColumnName];
                                        }
                                        catch { }
                                    }
                                    loReturn.Rows.Add(loNewRowI);
                                }

                            }
                            catch
                            {
                                writeToLogFile("error converting jsonString to DataTable: " + lsJsonString, false);
                            }

                            // When lbAllItems is false, the loop ends right after merging this one
                            // nextLink page, so the result holds the first page plus the next.
                            if (!lbAllItems)
                            {
                                break;
                            }
                            writeToLogFile("chunk done, " + loReturn.Rows.Count.ToString(), false);
                        }
                    }
                    catch { }
                }

                // search adminunit as well
                if (loReturn.Rows.Count == 0 & lsAdminUnit != "")
                {
                    // find administrativeunits to process
                    writeToLogFile("https://graph.microsoft.com/v1.0/directory/administrativeUnits", false);
                    loRest = msgraph_request("https://graph.microsoft.com/v1.0/directory/administrativeUnits", "GET", "{}", FetchDataType.cached);
                    writeToLogFile(loRest.ToString(), false);
                    // If parsing the unit list fails, loTemp stays empty and the unit loop below
                    // does nothing.
                    DataTable loTemp = new DataTable();
                    try
                    {
                        lsGroupData = Newtonsoft.Json.JsonConvert.SerializeObject(loRest["value"]);
                        loTemp = Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(lsGroupData);


                        foreach (DataRow loTeamsRow in loTemp.Rows)

                        {
                            foreach (DataColumn myDataColumn in loTemp.Columns)
                            {
                                // Logs every property of every administrative unit, to help
                                // diagnose what Graph returned.
                                writeToLogFile(myDataColumn.ColumnName + ":" + loTeamsRow[myDataColumn.ColumnName].ToString(), false);
                            }
                        }
                    }
                    catch { }

                    foreach (DataRow adminUnitRow in loTemp.Rows)
                    {
                        writeToLogFile("x https://graph.microsoft.com/v1.0/directory/administrativeUnits/" + adminUnitRow["id"].ToString() + "/members", false);
                        try
                        {
                            // get adminunit id and fetch all groups
                            writeToLogFile("force refresh for " + adminUnitRow["id"].ToString(), false);

                            if (lbForceRefresh)
                            {
                                // Members of any type come back from a unit's /members endpoint;
                                // the final filter later keeps only the rows typed as groups.
                                loRest = msgraph_request("https://graph.microsoft.com/v1.0/directory/administrativeUnits/" + adminUnitRow["id"].ToString() + "/members", "GET", "{}", FetchDataType.direct);
                            }
                            else
                            {
                                loRest = msgraph_request("https://graph.microsoft.com/v1.0/directory/administrativeUnits/" + adminUnitRow["id"].ToString() + "/members", "GET", "{}", FetchDataType.cached);
                            }
                            lsGroupData = Newtonsoft.Json.JsonConvert.SerializeObject(loRest["value"]);

                            DataTable loFgDataTable = new DataTable();
                            if (loFgDataTable.Rows.Count == 0)
                            {
                                writeToLogFile("switching to alternate", false);
                                // ConvertJsonToDataTable receives the whole response object rather
                                // than the serialized "value" array.
                                loFgDataTable = ConvertJsonToDataTable(loRest);
                                writeToLogFile("lotempdatatable has " + loFgDataTable.Rows.Count.ToString(), false);
                            }
                            writeToLogFile("temptable has rows " + loFgDataTable.Rows.Count.ToString(), false);
                            writeToLogFile("temptable has cols " + loFgDataTable.Columns.Count.ToString(), false);

                            // create new table the first time
                            if (loReturn.Columns.Count == 0)
                            {
                                // The first unit's member table supplies the schema. Later units'
                                // rows are copied by their own column names, and a column loReturn
                                // lacks throws inside the inner try and is dropped.
                                loReturn = loFgDataTable.Clone();
                            }
                            foreach (DataRow oneRow in loFgDataTable.Rows)
                            {
                                try
                                {
                                    DataRow dr = loReturn.NewRow();
                                    foreach (DataColumn oneCol in loFgDataTable.Columns)
                                    {
                                        try
                                        {
                                            dr[oneCol.ColumnName] = oneRow[oneCol.ColumnName];
                                        }
                                        catch { }
                                    }
                                    loReturn.Rows.Add(dr);
                                }
                                catch { }
                            }

                            writeToLogFile("force refresh datatable has rows " + loReturn.Rows.Count.ToString(), false);
                            writeToLogFile("force refresh datatable has cols " + loReturn.Columns.Count.ToString(), false);




                            // get more groups under this adminunit



                            // loop all nextlinks
                            string lsLastUrl = "";
                            // lsNextLink keeps its old value when a page has no nextLink, because
                            // the failed lookup is swallowed, and the loop stops once the link
                            // read equals the one already followed. For example, page one links to
                            // A, so A is fetched; A links to B, so B is fetched; B has no link, so
                            // lsNextLink stays B, equals lsLastUrl, and the loop breaks. If page
                            // one has no link, both values are "" and nothing more is fetched.
                            string lsNextLink = "";

                            while (true)
                            {
                                try
                                {
                                    lsNextLink = loRest["@odata.nextLink"].ToString();
                                }
                                catch { }
                                if (lsLastUrl == lsNextLink)
                                {
                                    break;
                                }
                                else
                                {
                                    lsLastUrl = lsNextLink;
                                    writeToLogFile("nextlink is: " + lsNextLink, false);

                                    // get next bunch
                                    if (lbForceRefresh)
                                    {
                                        loRest = msgraph_request(lsNextLink, "GET", "{}", FetchDataType.direct);
                                    }
                                    else
                                    {
                                        loRest = msgraph_request(lsNextLink, "GET", "{}", FetchDataType.cached);
                                    }

                                    // add to loreturn
                                    loFgDataTable = ConvertJsonToDataTable(loRest);

                                    foreach (DataRow oneRow in loFgDataTable.Rows)
                                    {
                                        try
                                        {
                                            DataRow dr = loReturn.NewRow();
                                            // Here the columns come from loReturn, so properties
                                            // outside the first unit's schema are dropped and
                                            // missing ones stay DBNull.
                                            foreach (DataColumn oneCol in loReturn.Columns)
                                            {
                                                try
                                                {
                                                    dr[oneCol.ColumnName] = oneRow[oneCol.ColumnName];
                                                }
                                                catch { }
                                            }
                                            loReturn.Rows.Add(dr);
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }

                        catch (Exception e)
                        {
                            // A failure in one unit is logged and the loop moves on to the next
                            // unit, keeping the rows already added.
                            writeToLogFile("error au " + e.Message, false);
                        }



                    }
                }
            }


            writeToLogFile("all done, rows " + loReturn.Rows.Count.ToString(), false);
            writeToLogFile("all done, cols " + loReturn.Columns.Count.ToString(), false);

            writeToLogFile("remove wrong datatables", false);
            // Clone copies only the columns, giving an empty table with the same schema to receive
            // the rows that are kept.
            DataTable loFinal = loReturn.Clone();
            foreach (DataRow loRow in loReturn.Rows)
            {

                // check that the row is a group!
                bool lbCorrectTable = true;
                try
                {
                    // Column 0 is expected to hold the OData type, and rows whose first value
                    // isn't "#microsoft.graph.group" are treated as non-group members. A row whose
                    // first column can't be read stays kept, because the catch leaves the flag
                    // true.
                    if (loRow[0].ToString() != "#microsoft.graph.group")
                    {
                        lbCorrectTable = false;
                    }
                }
                catch { }

                // if no adminunit entered, keep all rows
                if (lsAdminUnit == "")
                {
                    // Without an admin unit every row is kept, so the type check only matters for
                    // admin-unit results, including rows that came from the cache.
                    lbCorrectTable = true;
                }

                if (lbCorrectTable)
                {
                    DataRow loNewRow = loFinal.NewRow();
                    foreach (DataColumn oneCol in loFinal.Columns)
                    {
                        try
                        {
                            loNewRow[oneCol.ColumnName] = loRow[oneCol.ColumnName];
                        }
                        catch { }
                    }
                    loFinal.Rows.Add(loNewRow);
                }
            }

            // The table name becomes the XML element name that the cache read at the top of
            // getGroup parses back.
            loFinal.TableName = "group";
            try
            {
                // The old file is deleted first. An empty result is written too, so the next call
                // finds zero rows and fetches again.
                try { System.IO.File.Delete(csCacheFolder + "\\group"); } catch { }
                // add loReturn to cache
                DataSet loNewDS = new DataSet { Tables = { loFinal } };
                // Write failures are swallowed, so the caller still gets loFinal even when the
                // cache was not updated.
                loNewDS.WriteXml(csCacheFolder + @"\group");
            }
            catch { }

            return loFinal;
        }

        /// <summary>
        /// Return group datatable for one group
        /// </summary>
        /// <param name="groupId"></param>
        /// <returns></returns>
        public DataTable groupGetById(string groupId)
        {
            // Single quotes are doubled to escape them inside the OData string literal, so a'b
            // becomes 'a''b', and a null id becomes an empty literal.
            string lsRESTString = $"https://graph.microsoft.com/v1.0/groups?$filter = id eq '{(groupId ?? "").Replace("'", "''")}'";
            DataTable loReturn = new DataTable();
            try
            {
                Dictionary<string, object> loRest = msgraph_request(lsRESTString, "GET", "{}", FetchDataType.cached);
                string lsJsonString = Newtonsoft.Json.JsonConvert.SerializeObject(loRest["value"]);
                // Any failure, including a missing "value" key, is logged and an empty table with
                // no columns is returned; a filter matching nothing yields a table with no rows.
                loReturn = Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(lsJsonString);
            }
            catch
            {
                writeToLogFile("ERROR: groupGetById groupId not found: " + groupId, false);
            }
            return loReturn;
        }

        /// <summary>
        /// return group datatable
        /// </summary>
        /// <param name="groupName"></param>
        /// <returns></returns>
        public DataTable groupGetByName(string groupName)
        {
            // Uses the same escaping as groupGetById; display names need not be unique, so several
            // rows can come back.
            string lsRESTString = $"https://graph.microsoft.com/v1.0/groups?$filter = displayName eq '{(groupName ?? "").Replace("'", "''")}'";
            DataTable loReturn = new DataTable();
            try
            {
                Dictionary<string, object> loRest = msgraph_request(lsRESTString, "GET", "{}", FetchDataType.cached);
                string lsJsonString = Newtonsoft.Json.JsonConvert.SerializeObject(loRest["value"]);
                loReturn = Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(lsJsonString);
            }
            catch
            {
                writeToLogFile("ERROR: groupGetByName groupName not found: " + groupName, false);
            }
            return loReturn;
        }

        // -------------------------------- USER --------------------------------

        /// <summary>
        /// Get guid from username
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public string userGetId(string username)
        {            
            // The value is placed directly into the /users/{key} path, which Graph resolves as an
            // object id or user principal name.
            string lsRESTString = $"https://graph.microsoft.com/v1.0/users/{username}";
            // get user id
            string lsReturn = "";
            try
            {
                Dictionary<string, object> loRest = msgraph_request(lsRESTString, "GET","{}", FetchDataType.cached);

                // A missing user, a failed request or a response without "id" all end in the
                // catch, so callers get an empty string rather than an exception.
                lsReturn = loRest["id"].ToString();                
            }
            catch
            {
                writeToLogFile("ERROR: getUserId username not found: " + username, false);
            }
            return lsReturn;

        }

    }
}
