/*
 * Builds the Intune device tables used by a top-installed software report, and only does so when
 * the deployment is "intune". The first method scans the client's graphcache folder for
 * per-detected-software device files created in the last five days. It converts each one from XML
 * to a '§'-separated csv copy when needed, then appends every csv row to the caller's table,
 * tagged with the detected id taken from the file name. The second method replaces the caller's
 * table with the managed-device list from Graph and adds a reformatted last-sync column. Both
 * request Graph access tokens for the tenant against the same graphcache folder before doing their
 * work.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Web;
using Newtonsoft.Json;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {

        /// <summary>
        /// Fills loAllDetectedDevices in place and never clears it. Its columns come from the first
        /// non-empty csv that is loaded, all typed as string, plus a "detectedid" column.
        /// </summary>
        public static void reportSoftwareGetDataTopInstalledInitIntuneDetectedDevices(string lsDeployment, string lsIntuneTenant,
                                string lsMapPath, string lsClientId, DataTable loAllDetectedDevices)
        {
            // Any other deployment value leaves the caller's table untouched.
            if (lsDeployment == "intune")
            {

                var ldStartTime = DateTime.Now;
                writeToLogFileX("rpoertSoftwareGetDataTopInstalledInitIntuneDetectedDevices start",ClueLogLevel._2_INFO );

                clsMSGraphAPI loGraph = new clsMSGraphAPI();
                loGraph.getAccessTokens(lsIntuneTenant, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", false);


                //getting detected devices dataset---------------------
                DataTable loDetectedDevicesTable = new DataTable();
                // Holds only the paths that pass the name and age filters below; the second loop
                // merges exactly these files.
                loDetectedDevicesTable.Columns.Add("filename", typeof(string));

                //first add every existing detectedid to the detecteddevices dataset
                string[] files = Directory.GetFiles(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache");
                writeToLogFileX("rpoertSoftwareGetDataTopInstalledInitIntuneDetectedDevices files has " + files.Length.ToString(), ClueLogLevel._2_INFO);

                // Progress is logged only at multiples of ten percent. With 300 files, file 1
                // rounds to 0, which ends in "0" but equals the last value 0, so nothing is
                // logged. File 30 gives 10% and is logged. Files 29 and 31 also round to 10 but
                // are suppressed because lldLastPercentage is already 10.
                int llFileNum = 0;
                double lldLastPercentage=0;
                foreach (var lsFile in files)
                {
                    llFileNum++;
                    double lldIndex = llFileNum;
                    double lldMax = files.Length;
                    double ldHundred = 100;
                    double ldValBeforeWholeNumber = (lldIndex / lldMax) * ldHundred;
                    int llWholeNumber = Convert.ToInt32(ldValBeforeWholeNumber);
                    if (llWholeNumber.ToString().EndsWith("0"))
                    {
                        if (lldLastPercentage != Convert.ToInt32(ldValBeforeWholeNumber))
                        {
                            writeToLogFileX("rpoertSoftwareGetDataTopInstalledInitIntuneDetectedDevices " + lldIndex.ToString() + "/"
                                            + lldMax.ToString() + " " + Convert.ToInt32(ldValBeforeWholeNumber).ToString() + "%" + " (" + lldLastPercentage.ToString() + ")", ClueLogLevel._2_INFO);

                        }
                        llWholeNumber = Convert.ToInt32(ldValBeforeWholeNumber);
                        lldLastPercentage = Convert.ToInt32(llWholeNumber.ToString());
                    }

                    // The csv copies also contain this prefix, so the EndsWith(".csv") check below
                    // keeps the loop from treating them as sources.
                    if (lsFile.Contains("\\devicesfordetectedsoftware_"))
                    {
                        if (!lsFile.EndsWith(".csv"))
                        {
                            // If the creation time cannot be read, this fallback value makes the
                            // file fail the five-day check, so it is skipped.
                            DateTime ldtFileCreationTime = Convert.ToDateTime("2000-01-01");
                            try
                            {
                                ldtFileCreationTime = new FileInfo(lsFile).CreationTime;
                            }
                            catch { }
                            // Files created more than five days ago are neither converted nor
                            // merged.
                            if (ldtFileCreationTime.AddDays(5) > DateTime.Now)
                            {
                                DataRow loDeviceFromDetectedRow = loDetectedDevicesTable.NewRow();
                                loDeviceFromDetectedRow["filename"] = lsFile;
                                loDetectedDevicesTable.Rows.Add(loDeviceFromDetectedRow);

                                //create csv first and delete csv if file older
                                bool lbCreateNew = false;
                                // A csv is rebuilt when none exists, or when the XML source was
                                // created after the existing csv.
                                if (File.Exists(lsFile + ".csv") == false)
                                {
                                    lbCreateNew = true;
                                }
                                if (lbCreateNew == false)
                                {
                                    DateTime ldtCsvFileCreationTime = Convert.ToDateTime("2000-01-01");
                                    try
                                    {
                                        ldtCsvFileCreationTime = new FileInfo(lsFile + ".csv").CreationTime;
                                    }
                                    catch { }
                                    if (ldtFileCreationTime > ldtCsvFileCreationTime)
                                    {
                                        try
                                        {
                                            System.IO.File.Delete(lsFile + ".csv");
                                        }
                                        catch { }
                                        lbCreateNew = true;
                                    }
                                }



                                // Whether to convert is decided here by checking that the csv is
                                // absent, not by the lbCreateNew flag.
                                if (File.Exists(lsFile + ".csv") == false)
                                {

                                    writeToLogFileX("reading " + lsFile, ClueLogLevel._2_INFO);

                                    try
                                    {
                                        DataSet ds = new DataSet();
                                        // Only the first table of the XML dataset is written. Read
                                        // or write errors are swallowed, so the file stays listed,
                                        // and its missing csv later fails to load inside the merge
                                        // loop's catch.
                                        ds.ReadXml(lsFile);
                                        saveDataTable(ds.Tables[0], lsFile + ".csv",false, '§');
                                    }
                                    catch { }

                                }

                            }

                        }

                    }
                }

                // The counter is reused to count files with a non-empty detected id.
                llFileNum = 0;

                var lstrFiles = new List<string>();
                foreach (DataRow lo in loDetectedDevicesTable.Rows)
                {
                    lstrFiles.Add(lo["filename"].ToString());
                }

                var lsFileArr = lstrFiles.ToArray();

                var loParallelOptions = new ParallelOptions();
                loParallelOptions.MaxDegreeOfParallelism = 1;
                foreach (var lsFile in lsFileArr)
                {

                    // The id is everything after the prefix. For example,
                    // "...\devicesfordetectedsoftware_abc" gives "abc". An empty suffix causes the
                    // file to be skipped.
                    string lsDetectedId = lsFile.Substring(lsFile.IndexOf("\\devicesfordetectedsoftware_") + "\\devicesfordetectedsoftware_".Length);
                    if (lsDetectedId != "")
                    {
                        llFileNum++;

                        //insert detected software info into every device row
                        try
                        {
                            DataTable loAllDevicesForDetectedTable = loadDataTable(lsFile + ".csv");
                            // Columns are created only while the target table has none. A later
                            // csv with a column the target lacks makes the row assignment throw,
                            // and the catch then skips the rest of that file.
                            if (loAllDetectedDevices.Columns.Count == 0 && loAllDevicesForDetectedTable.Columns.Count > 0)
                            {
                                foreach (DataColumn column in loAllDevicesForDetectedTable.Columns)
                                {
                                    loAllDetectedDevices.Columns.Add(column.ColumnName, typeof(string));
                                }
                                loAllDetectedDevices.Columns.Add("detectedid", typeof(string));
                            }

                            foreach (DataRow loDataRow in loAllDevicesForDetectedTable.Rows)
                            {
                                DataRow loDevicesFromManagedRow = loAllDetectedDevices.NewRow();
                                foreach (DataColumn column in loAllDevicesForDetectedTable.Columns)
                                {
                                    loDevicesFromManagedRow[column.ColumnName] = loDataRow[column.ColumnName];
                                }
                                // Every row copied from this file gets the same id, so one device
                                // appears once per detected software it was listed under.
                                loDevicesFromManagedRow["detectedid"] = lsDetectedId;
                                loAllDetectedDevices.Rows.Add(loDevicesFromManagedRow);
                            }
                        }
                        catch { }

                    }
                }

                // Logs total elapsed seconds, measured from the start of the scan, and the number
                // of merged rows.
                writeToLogFileX("rpoertSoftwareGetDataTopInstalledInitIntuneDetectedDevices getting detecteddevices table took "
                            + (DateTime.Now - ldStartTime).TotalSeconds.ToString() + " secs"
                            + " (" + loAllDetectedDevices.Rows.Count + ")"
                            , ClueLogLevel._2_INFO);

            }

        }


        /// <summary>
        /// The ref parameter is reassigned to the table returned by getManagedDevices rather than
        /// filled in place.
        /// </summary>
        public static void reportSoftwareGetDataTopInstalledInitIntuneDevices(string lsDeployment, string lsIntuneTenant,
                                                    string lsMapPath, string lsClientId, ref DataTable loManagedDevicesTable)
        {
            if (lsDeployment == "intune")
            {

                var ldStartTime = DateTime.Now;

                clsMSGraphAPI loGraph = new clsMSGraphAPI();
                loGraph.getAccessTokens(lsIntuneTenant, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", false);

                writeToLogFileX("reportSoftwareGetDataTopInstalledInitIntune getting manageddevices table", ClueLogLevel._2_INFO);
                
                loManagedDevicesTable = loGraph.getManagedDevices(false, true);
                // Adds a helper column alongside the Graph column "lastSyncDateTime".
                loManagedDevicesTable.Columns.Add("shelper_lastsyncdatetime",typeof(string));
                foreach (DataRow lo in loManagedDevicesTable.Rows)
                {
                    // Defaults to an empty string, so rows whose sync time cannot be parsed keep
                    // "" instead of null.
                    lo["shelper_lastsyncdatetime"] = "";
                    try
                    {
                        // Parses the value with current-culture rules and rewrites it as
                        // year-month-day 'T' hour:minute:second. This format sorts correctly as
                        // plain text.
                        lo["shelper_lastsyncdatetime"] = Convert.ToDateTime(lo["lastSyncDateTime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                    }
                    catch { }

                }

                // Elapsed time here covers the token request, the Graph fetch and the column
                // rewrite.
                writeToLogFileX("reportSoftwareGetDataTopInstalledInitIntune getting manageddevices table took "
                                + (DateTime.Now - ldStartTime).TotalSeconds.ToString() + " secs"
                                , ClueLogLevel._2_INFO);

            }

        }



    }
}
