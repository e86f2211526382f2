/*
 * Builds DataTables of software that Intune detects on managed devices by paging through Microsoft
 * Graph results, with file caches in csCacheFolder to avoid repeated requests. getDetectedSoftware
 * loads the detected-app list from a cache younger than one hour or from Graph, tags each app with
 * a package type, and queries the devices of each app. It links each device to a deploy id taken
 * from getMobileAppList, then returns either all apps or only those seen on one computer.
 * getDevicesForDetectedSoftware returns the devices of one detected app, cached for a day, and the
 * AddLastSyncDateTime helper adds each device's formatted sync time from a managed-device table.
 * ConvertJsonToDataTable turns each Graph "value" array into a string-typed table for all of them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;
using static System.Windows.Forms.VisualStyles.VisualStyleElement;
using System.Security.Cryptography;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Web.UI;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.Win32;


//usefull links:
//https://docs.microsoft.com/en-us/graph/api/resources/intune-devices-manageddevice
//https://docs.microsoft.com/en-us/graph/api/intune-remotetasks-viewwindowsremotetask-get?view=graph-rest-beta&tabs=cs

namespace elements
{
    /*--------------------------------class for msgraph communication---------*/
    public partial class clsMSGraphAPI
    {
        /// <summary>
        /// Returns detected apps; with a non-empty lsComputerId only apps related to that device
        /// id, each with the deploy id found for it. An empty lsComputerId returns every app, with
        /// an empty deployid column.
        /// </summary>
        public DataTable getDetectedSoftware(string lsComputerId, bool lbForceRefresh = false)
        {
            DataTable loReturnTable = new DataTable();
            bool lbCachedFileStillValid = false;
            writeToLogFile("look if file " + csCacheFolder + "\\detectedapps" + " exists");
            // Deleting the cache file first makes the existence check below fail, so a forced
            // refresh always goes to Graph.
            if (lbForceRefresh) {
                try
                {
                    File.Delete(csCacheFolder + "\\detectedapps");
                }
                catch { }
            }
            if (System.IO.File.Exists(csCacheFolder + "\\detectedapps"))
            {
                writeToLogFile("file exists");
                FileInfo lofileinfo = new FileInfo(csCacheFolder + "\\detectedapps");
                DateTime lschanged = lofileinfo.LastWriteTime;
                // The cache is fresh for one hour after its last write: a file written at 10:00 is
                // used until 11:00 and refetched after that.
                if (lschanged.AddHours(1) > DateTime.Now) {
                    lbCachedFileStillValid = true;
                }
            }
            if (lbCachedFileStillValid ){ 
                try
                {
                    DataSet loDs = new DataSet();
                    loDs.ReadXml(csCacheFolder + "\\detectedapps");
                    loReturnTable = loDs.Tables[0].Copy();
                }
                catch {
                }
                // A file that exists but could not be parsed leaves the table without columns,
                // which is treated as a stale cache so Graph is queried instead.
                if (loReturnTable.Columns.Count == 0)
                {
                    lbCachedFileStillValid = false;
                }
            }
            if (!lbCachedFileStillValid)
            {
                try
                {

                    //get the list of all detected pkgs without their deployment status
                    writeToLogFile("request detectedApps from Intune");
                    Dictionary<string, dynamic> responses = null; ;
                    // The first page defines the columns of loReturnTable; any failure in the
                    // request or in paging is swallowed, leaving whatever rows were gathered so
                    // far.
                    responses = msgraph_request("https://graph.microsoft.com/beta/deviceManagement/detectedApps", "GET", "{}", FetchDataType.cached);
                    loReturnTable = ConvertJsonToDataTable(responses);
                    writeToLogFile("request detectedApps from Intune found " + loReturnTable.Rows.Count);
                    string ls = "";
                    do
                    {
                        ls = "";
                        try { 
                            // A missing nextLink key throws and is caught, leaving ls empty, which
                            // ends the paging loop after the current page.
                            ls = responses["@odata.nextLink"].ToString();
                        }
                        catch { }
                        writeToLogFile("nextlink is: " + ls);
                        if (ls!="")
                        {
                         responses = msgraph_request(ls, "GET", "{}", FetchDataType.cached);
                         DataTable loTempTable = ConvertJsonToDataTable(responses);
                         foreach ( DataRow loRow in loTempTable.Rows)
                            {
                                try
                                {
                                    DataRow loCopyRow=loReturnTable.NewRow();
                                    // Values are copied by column name because later pages may
                                    // order or omit fields differently; a field absent from the
                                    // first page has no column and its assignment throws and is
                                    // skipped.
                                    foreach (DataColumn loColumn in loTempTable.Columns)
                                    {
                                        try
                                        {
                                            loCopyRow[loColumn.ColumnName] = loRow[loColumn.ColumnName];
                                        }
                                        catch { }
                                    }
                                    loReturnTable.Rows.Add(loCopyRow);
                                }
                                catch { }
                            }
                        }

                    } while (ls != "") ;
                }
                catch {
                }
            }
            writeToLogFile("detectedapps has " + loReturnTable.Rows.Count);
            try
            {
                DataSet loDs = new DataSet();
                loReturnTable.TableName = "detectedapps";
                loDs.Tables.Add(loReturnTable);
                // The merged table is written as XML under the TEMP folder; a write failure does
                // not stop the method.
                loDs.WriteXml(Environment.ExpandEnvironmentVariables("%TEMP%\\detectedapps.xml"));
            }
            catch { }
            writeToLogFile("request AppList from Intune");
            DataTable loApplist = new DataTable();

            // The mobile app list supplies the detectionRules and notes columns used further down
            // to match detected apps to a deploy id.
            loApplist = getMobileAppList(false);

            writeToLogFile("applisttable has " + loApplist.Rows.Count);

            //second get mobileapps with id, name, version, context


            DataTable loRelationTable = new DataTable();
            // Holds one row per app/device pair; the deployid for a pair comes from the app list,
            // not from the device.
            loRelationTable.Columns.Add("AppId", typeof(string));
            loRelationTable.Columns.Add("DeviceId", typeof(string));
            loRelationTable.Columns.Add("DeployId", typeof(string));
            loRelationTable.Columns.Add("uninstallkey", typeof(string));
            // Added after loading, so the column exists whether the table came from the cache or
            // from Graph.
            loReturnTable.Columns.Add("packagetype", typeof(string));
            try
            {
                foreach (DataRow loAppRow in loReturnTable.Rows)
                {
                    // Ids shorter than 60 characters are classed only by their last eight
                    // characters; a short id with none of the listed endings keeps a null
                    // packagetype.
                    if (loAppRow["id"].ToString().Length < 60)
                    {
                        if (loAppRow["id"].ToString().EndsWith("0000ffff"))
                        {
                            loAppRow["packagetype"] = "silent";
                        }

                        if (loAppRow["id"].ToString().EndsWith("00000000"))
                        {
                            loAppRow["packagetype"] = "silent";
                        }

                        if (loAppRow["id"].ToString().EndsWith("00000904"))
                        {
                            loAppRow["packagetype"] = "silent";
                        }
                        if (loAppRow["id"].ToString().EndsWith("00000704"))
                        {
                            loAppRow["packagetype"] = "silent";
                        }
                        if (loAppRow["id"].ToString().EndsWith("00000008"))
                        {
                            loAppRow["packagetype"] = "silent";
                        }
                    }
                    else
                    {
                        // Ids of 60 or more characters are classed by platform: exactly "ios",
                        // anything containing "android", and every other value becomes "msix".
                        if (loAppRow["platform"].ToString() == "ios") { loAppRow["packagetype"] = "ios"; }
                        else if (loAppRow["platform"].ToString().Contains("android")) { loAppRow["packagetype"] = "android"; }
                        else {
                            loAppRow["packagetype"] = "msix";
                        }

                    }
                }
                //third for all apps with appid and deviceid, find id, displayname and version and uninstallkey
                foreach (DataRow loAppRow in loReturnTable.Rows)
                {
                    writeToLogFile("parse apps");
                    foreach (DataColumn o2 in loReturnTable.Columns)
                    {
                        writeToLogFile(o2.ColumnName + ":" + loAppRow[o2.ColumnName]);
                    }
                    writeToLogFile("********************");
                    {
                        Dictionary<string, dynamic> responses = null;
                        try
                        {
                            // One Graph call per detected app lists the devices it was found on;
                            // only the first page of devices is read here.
                            responses = msgraph_request("https://graph.microsoft.com/beta/deviceManagement/detectedApps/" + loAppRow["id"].ToString() + "/managedDevices/", "GET", "{}", FetchDataType.cached);
                            foreach (var k2 in responses["value"])
                            {
                                try
                                {
                                    // Each device is a JSON object; only its "id" property
                                    // matters, and it becomes the deviceId of a new relation row.
                                    foreach (var k3 in k2)
                                    {
                                        string ls = "";
                                        string ls2 = "";
                                        try
                                        {
                                            ls = ((JProperty)k3).Name.ToString();
                                        }
                                        catch { }
                                        try
                                        {
                                            ls2 = ((JProperty)k3).Value.ToString();
                                        }
                                        catch { }
                                        if (ls.ToLower() == "id")
                                        {
                                            // The relation table declares these columns as
                                            // "AppId", "DeviceId" and "DeployId"; DataTable column
                                            // lookup falls back to a case-insensitive match, so
                                            // these lower-case names reach the same columns.
                                            DataRow loRelationRow = loRelationTable.NewRow();
                                            loRelationRow["deviceId"] = ls2;
                                            loRelationRow["appId"] = loAppRow["id"].ToString();
                                            loRelationRow["deployid"] = "";
                                            try
                                            {


                                                foreach (DataRow loDataRow in loApplist.Rows)
                                                {
                                                    // An app-list row matches when its detectionRules
                                                    // text contains the detected app id; if several
                                                    // match, the notes of the last one win.
                                                    if (loDataRow["detectionRules"].ToString().ToString().Contains(loAppRow["id"].ToString()))
                                                    {
                                                        loRelationRow["deployid"] = loDataRow["notes"].ToString();
                                                    }
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                writeToLogFile("error: " + e.Message);
                                            }
                                            loRelationTable.Rows.Add(loRelationRow);
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                        catch { }
                        // With no computer id, the loop stops after the first detected app, so
                        // only that app's devices are queried before the full list is returned.
                        if (lsComputerId == "") { break; }
                    }
                }
            }
            catch { }

            writeToLogFile("detectedapps all read...");
            writeToLogFile("relation has " + loRelationTable.Rows.Count);
            // Clone copies the columns without rows; for an empty computer id the full copy
            // replaces it, so every app is returned.
            DataTable loReturnTable2 = loReturnTable.Clone();
            if (lsComputerId == "") {
                loReturnTable2 = loReturnTable.Copy();
            }
                // Added after the copy so the no-computer path also gets the column, left empty on
                // every row.
                loReturnTable2.Columns.Add("deployid", typeof(string));

            if (lsComputerId != "") {
                try
                {

                    

                    foreach (DataRow loDataRow in loReturnTable.Rows)
                    {
                        // Single quotes are doubled so ids containing quotes stay valid inside the
                        // DataTable filter expression.
                        string filter = "appid='" + loDataRow["id"].ToString().Replace("'", "''") + "' and deviceid='" + lsComputerId.Replace("'", "''") + "'";

                        DataRow[] result = loRelationTable.Select(filter);
                        // Apps with no relation row for this device are left out; when several
                        // relation rows match, the first one's deployid is used.
                        if (result.Length > 0)
                        {
                            DataRow loReturnRow = loReturnTable2.NewRow();
                            foreach (DataColumn loColumn in loReturnTable.Columns)
                            {
                                loReturnRow[loColumn.ColumnName] = loDataRow[loColumn.ColumnName];
                            }
                            loReturnRow["deployid"] = result[0]["deployid"].ToString();
                            loReturnTable2.Rows.Add(loReturnRow);
                        }
                    }
                }
                catch{}
            }
            writeToLogFile("returntable has: "+ loReturnTable2.Rows.Count);
            return loReturnTable2;
        }
        /// <summary>
        /// Adds a shelper_lastSyncDateTime column to loDataTable and fills it from
        /// loManagedDevicesTable rows whose id equals the row's id; the same table instance is
        /// changed and returned.
        /// </summary>
        public DataTable getDevicesForDetectedSoftwareAddLastSyncDateTime(DataTable loDataTable, DataTable loManagedDevicesTable)
        {
            try
            {
                // Adding a column that already exists throws, which is swallowed, so the method
                // can run again on the same table.
                loDataTable.Columns.Add("shelper_lastSyncDateTime", typeof(string));
            }
            catch { }
            foreach (DataRow loRow in loDataTable.Rows)
            {
                try
                {
                    // If several managed devices share the id, each match overwrites the value and
                    // the last one remains.
                    foreach (DataRow loManagedDeviceRow in loManagedDevicesTable.Select("id='" + loRow["id"].ToString().Replace("'", "''") + "'"))
                    {
                        try
                        {
                            // The value is reformatted to a sortable year-month-day, 'T',
                            // hour:minute:second form; a value that cannot be parsed leaves the
                            // cell unchanged.
                            loRow["shelper_lastSyncDateTime"] = Convert.ToDateTime(loManagedDeviceRow["lastSyncDateTime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                        }
                        catch { }
                    }
                }
                catch (Exception e)
                {
                    writeToLogFile("error: " + e.Message);
                }
            }
            return loDataTable;
        }

        /// <summary>
        /// Returns the managed devices on which a detected app was found, reading a per-app cache
        /// file when allowed and otherwise paging through Graph and rewriting that file.
        /// </summary>
        public DataTable getDevicesForDetectedSoftware(string lsDetectedSoftwareId, bool lbCacheOnly, bool lbForce) 
        {
            //get list of all managed devices checking if detecteapp exists
            writeToLogFile("getdevicesfordetectedsoftware " + lsDetectedSoftwareId + " mustreadfromcache is " + lbCacheOnly.ToString());
            DataTable loReturnTable = new DataTable();
            bool lbCachedFileStillValid = false;
            writeToLogFile("look if file " + csCacheFolder + "\\" + "devicesfordetectedsoftware_" + lsDetectedSoftwareId.ToLower() + "exists");
            // The cache name uses the lower-cased id here for the existence and age check.
            if (System.IO.File.Exists(csCacheFolder + "\\" + "devicesfordetectedsoftware_" + lsDetectedSoftwareId.ToLower()))
            {
                writeToLogFile("file exists " + csCacheFolder + "\\" + "devicesfordetectedsoftware_" + lsDetectedSoftwareId.ToLower());
                FileInfo lofileinfo = new FileInfo(csCacheFolder + "\\" + "devicesfordetectedsoftware_" + lsDetectedSoftwareId.ToLower());
                DateTime lschanged = lofileinfo.LastWriteTime;
                // Device lists stay fresh for one day after the file's last write.
                if (lschanged.AddDays(1) > DateTime.Now)
                {
                    lbCachedFileStillValid = true;
                }
            }
            // Cache-only mode trusts the file regardless of age, but lbForce is checked
            // afterwards, so force wins when both are true.
            if (lbCacheOnly) { lbCachedFileStillValid = true; }
            if (lbForce) { lbCachedFileStillValid = false; }
            if (lbCachedFileStillValid)
            {
                try
                {
                    DataSet loDs = new DataSet();
                    loDs.ReadXml(csCacheFolder + "\\" + "devicesfordetectedsoftware_" + lsDetectedSoftwareId);
                    loReturnTable = loDs.Tables[0].Copy();
                }
                catch { }
                // In cache-only mode an unreadable or missing file is not replaced by a request;
                // an empty table without columns is returned.
                if (loReturnTable.Columns.Count == 0 && !lbCacheOnly) {
                    lbCachedFileStillValid = false;
                }
            }
            if (!lbCachedFileStillValid)
            {
                Dictionary<string, dynamic> responses = null;
                try
                {
                    writeToLogFile("now requesting " + "https://graph.microsoft.com/beta/deviceManagement/detectedApps/" + lsDetectedSoftwareId + "/managedDevices/");
                    responses = msgraph_request("https://graph.microsoft.com/beta/deviceManagement/detectedApps/" + lsDetectedSoftwareId + "/managedDevices/", "GET", "{}", FetchDataType.cached);
                    // As in getDetectedSoftware, the first page defines the columns and later
                    // pages are merged by column name.
                    loReturnTable = ConvertJsonToDataTable(responses);
                    string ls = "";
                    do
                    {
                        ls = "";
                        try { ls = responses["@odata.nextLink"].ToString(); } catch { }
                        writeToLogFile("nextlink is: " + ls);
                        if (ls != "")
                        {
                            responses = msgraph_request(ls, "GET", "{}", FetchDataType.cached);
                            DataTable loTempTable = ConvertJsonToDataTable(responses);
                            foreach (DataRow loRow in loTempTable.Rows)
                            {
                                try
                                {
                                    DataRow loCopyRow = loReturnTable.NewRow();
                                    foreach (DataColumn loColumn in loTempTable.Columns)
                                    {
                                        try
                                        {
                                            loCopyRow[loColumn.ColumnName] = loRow[loColumn.ColumnName];
                                        }
                                        catch { }
                                    }
                                    loReturnTable.Rows.Add(loCopyRow);
                                }
                                catch { }
                            }
                        }

                    } while (ls != "");
                }
                catch {
                }
                writeToLogFile("returntable has: " + loReturnTable.Rows.Count.ToString());
                // A table name is needed for WriteXml to write element names for the rows and for
                // ReadXml to rebuild the table later.
                loReturnTable.TableName = "devices";
                try {
                    try {
                        // The old file is removed before writing; a failed delete is ignored and
                        // WriteXml then overwrites the file.
                        File.Delete(csCacheFolder + "\\" + "devicesfordetectedsoftware_" + lsDetectedSoftwareId);
                    }
                    catch { }
                    DataSet loDs = new DataSet();
                    loDs.Tables.Add(loReturnTable);
                    writeToLogFile("getdevicesfordetectedsoftware writing to " + csCacheFolder + "\\" + "devicesfordetectedsoftware_" + lsDetectedSoftwareId);
                    // Written even when the request failed, so an empty result is cached and can
                    // be used from the cache on later calls.
                    loDs.WriteXml(csCacheFolder + "\\" + "devicesfordetectedsoftware_" + lsDetectedSoftwareId);
                }
                catch { }
            }
            return loReturnTable;
        }

        /// <summary>
        /// Builds one row per element of the "value" array and one string column per distinct
        /// property name, created on first sight; the dictionary lookup throws if "value" is
        /// absent, and callers catch that.
        /// </summary>
        private DataTable ConvertJsonToDataTable(Dictionary<string, dynamic> jsonObj)
        {
            writeToLogFile("ConvertJsonToDataTable: start");
            DataTable loReturnTable = new DataTable();
            foreach (var k2 in jsonObj["value"])
            {
                DataRow loReturnRow = loReturnTable.NewRow();
                foreach (var k3 in k2)
                {
                    string ls = "";
                    string ls2 = "";
                    try
                    {
                        // A child that is not a JProperty fails the cast and keeps an empty name,
                        // so its value goes under a column with an empty name.
                        ls = ((JProperty)k3).Name.ToString();
                    }
                    catch { }
                    try
                    {
                        // Nested objects and arrays become their JSON text rather than separate
                        // columns.
                        ls2 = ((JProperty)k3).Value.ToString();
                    }catch(Exception e)
                    {
                        writeToLogFile("ConvertJsonToDataTable error: "+e.Message);
                    }
                    try
                    {
                        
                        // Any "@" is stripped from property names, so "@odata.type" becomes column
                        // "odata.type"; adding a column that already exists throws and is skipped.
                        loReturnTable.Columns.Add(ls.Replace("@",""), typeof(string));
                    }
                    catch { }
                    try
                    {
                        // Rows lacking a property keep DBNull in that column, since only present
                        // properties are assigned.
                        loReturnRow[ls.Replace("@", "")] = ls2;
                    }
                    catch { }
                }
                loReturnTable.Rows.Add(loReturnRow);
            }
            writeToLogFile("ConvertJsonToDataTable: end " + loReturnTable.Rows.Count.ToString());
            return loReturnTable;

        }


    }
}
