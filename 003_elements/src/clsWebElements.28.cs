/*
 * Builds and caches a per-client table of install-robot snapshots, then renders that table as a
 * filterable HTML grid. robottaskGetDataSnapshots merges four sources into one table of string
 * columns: snapshot files in the client's installrobotsnapshot folder, deployment rows from the
 * database, matching fastwrapper folders, and productive packages that still lack a snapshot. It
 * reuses rows from the cached index.xml for files whose timestamps have not changed and rebuilds
 * rows only for new or changed files. It then sets a verdict from per-deployment .xmlresult files
 * and rewrites index.xml. robottaskGetHTMLSnapshots takes that table, relying on its deployid,
 * datetime, shelper_content and shelper_searchtag columns, and emits the filter controls and the
 * grid rows.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Authentication;


namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns one row per snapshot, deployment or missing target, with every column typed as
        /// string. A single clsDB connection serves all three queries and is closed before the
        /// index is written, so any new query has to run before the isolation level is reset near
        /// the end.
        /// </summary>
        public static DataTable robottaskGetDataSnapshots(string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Single quotes are doubled so the id can sit inside a quoted SQL literal, so o'x
            // becomes o''x, and null becomes an empty id. File paths further down use the raw
            // lsClientId, not this escaped copy.
            string lsSqlClientId = (lsClientId ?? "").Replace("'", "''");
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            // A long command timeout is set because the joined queries below read whole client
            // catalogs.
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // Dirty reads are allowed for the lookups that follow. The level is set back to READ
            // COMMITTED just before disconnecting, so a new query added after that point would run
            // at the stricter level.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            DataTable loResult = new DataTable();
            // Every deployment of this client, joined up to its manufacturer. This table is
            // searched later by deployid to label each snapshot file with its release, package,
            // software and display name.
            DataTable loCloudDT = loDB.GetDataTable("select * from pe_Software join pe_Package on pe_Package.softwareid=pe_Software.softwareid join pe_release on pe_Release.packageid=pe_Package.packageid join pe_deployxml on pe_deployxml.releaseid=pe_release.releaseid join pe_Manufacturer on pe_Manufacturer.manufacturerid=pe_Software.ManufacturerId where client_id='" + lsSqlClientId + "'", true);
            //fill resultable
            loResult.Columns.Add("deployid", typeof(string));
            // Column names must match the cached index.xml, because unchanged rows are copied from
            // the cache column by column using these names.
            loResult.Columns.Add("releaseid", typeof(string));
            loResult.Columns.Add("packageid", typeof(string));
            loResult.Columns.Add("softwareid", typeof(string));
            loResult.Columns.Add("softwarename", typeof(string));
            loResult.Columns.Add("snapshotfile", typeof(string));
            loResult.Columns.Add("datetime", typeof(string));
            loResult.Columns.Add("datetimecompact", typeof(string));
            loResult.Columns.Add("type", typeof(string));
            loResult.Columns.Add("source", typeof(string));
            loResult.Columns.Add("verdict", typeof(string));
            loResult.Columns.Add("shelper_datetime", typeof(string));
            loResult.Columns.Add("shelper_searchtag", typeof(string));
            loResult.Columns.Add("shelper_content", typeof(string));
            // This fallback time applies only when reading the index file's timestamp throws, and
            // the catch below leaves it in place.
            DateTime ldIndexModDate = Convert.ToDateTime("2000-01-01");
            try
            {
                FileInfo loInfo = new FileInfo(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\index.xml");
                ldIndexModDate = loInfo.LastWriteTime;
            }
            catch
            {
                //nothing
            }
            // When any file in the folder is newer than index.xml, the index is deleted and every
            // snapshot gets rebuilt. index.xml itself never triggers this, because its own time
            // equals ldIndexModDate and is not greater. If the folder does not exist, GetFiles
            // throws and nothing here catches it.
            string[] lsFiles = System.IO.Directory.GetFiles(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot", "*.*", System.IO.SearchOption.TopDirectoryOnly);
            foreach (string lsFile in lsFiles)
            {
                FileInfo loInfo = new FileInfo(lsFile);                
                if (loInfo.LastWriteTime > ldIndexModDate)
                {
                    try
                    {
                        File.Delete(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\index.xml");
                    }
                    catch
                    {
                        //nothing
                    }
                    // A single newer file is enough to drop the index, so the scan stops at the
                    // first one.
                    break;
                }
            }

            // Stays empty when index.xml is missing or unreadable, and then every snapshot file
            // counts as new.
            DataTable loExistingDT = new DataTable();
            try
            {
                DataSet loExDataSet = new DataSet();
                loExDataSet.ReadXml(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\index.xml");
                // Only the first table of the cached DataSet is used. Its element name comes from
                // the TableName "index" that is set when the file is saved.
                loExistingDT = loExDataSet.Tables[0].Copy();
            }
            catch
            {
                //nothing
            }
            // The folder is listed again because index.xml may have been deleted above.
            lsFiles = System.IO.Directory.GetFiles(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot", "*.*", System.IO.SearchOption.TopDirectoryOnly);
            foreach (string lsFile in lsFiles)
            {
                // Only .htm and .xmlsnapshot files produce rows. The extension check ignores case,
                // but the Replace on the next line is case-sensitive.
                if (lsFile.ToLower().EndsWith(".htm") || lsFile.ToLower().EndsWith(".xmlsnapshot"))
                {
                    string lsSnapshotFileCompact = lsFile.Replace(".xmlsnapshot",".xmlsnapshotcompact");
                    DateTime ldSnapshotFileDateTime = new FileInfo(lsFile).LastWriteTime;
                    // The sortable second-precision string is the cache key compared with the
                    // cached "datetime" column, and it is also the value the grid later sorts on.
                    string lsSnapshotFileDateTime = ldSnapshotFileDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
                    string lsSnapshotFileDateTimeCompact = "";
                    // The string stays empty only if reading the compact file's time throws. An
                    // empty value switches off the compact comparison below.
                    try
                    {
                       ldSnapshotFileDateTime = new FileInfo(lsSnapshotFileCompact).LastWriteTime;
                       lsSnapshotFileDateTimeCompact = ldSnapshotFileDateTime.ToString("yyyy-MM-ddTHH:mm:ss");
                    }
                    catch
                    {
                        //nothing
                    }
                    // A file counts as unchanged when a cached row has the same file name and an
                    // identical datetime string, or the same compact name and an identical
                    // datetimecompact string. Once lbNew becomes false, it stays false for the
                    // rest of the loop.
                    bool lbNew = true;
                    foreach(DataRow loCheck in loExistingDT.Rows)
                    {
                        // The match uses the bare file name with case-sensitive equality.
                        if (loCheck["snapshotfile"].ToString() == System.IO.Path.GetFileName(lsFile))
                        {
                            writeToLogFile("robottaskgetdatasnapshots comparing " + lsSnapshotFileDateTime + " to " + loCheck["datetime"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            if (lsSnapshotFileDateTime == loCheck["datetime"].ToString())
                            {
                                lbNew = false;
                            }
                        }
                        if (lbNew && lsSnapshotFileDateTimeCompact!="")
                        {
                            // The try covers the case where the cached table has no
                            // datetimecompact or snapshotfile column.
                            try
                            {
                                if (loCheck["snapshotfile"].ToString().Replace(".xmlsnapshot", ".xmlsnapshotcompact") == System.IO.Path.GetFileName(lsSnapshotFileCompact))
                                {
                                    writeToLogFile("robottaskgetdatasnapshots comparing " + lsSnapshotFileDateTimeCompact + " to " + loCheck["datetimecompact"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                                    if (lsSnapshotFileDateTimeCompact == loCheck["datetimecompact"].ToString())
                                    {
                                        lbNew = false;
                                    }
                                }
                            }
                            catch
                            {
                                //nothing
                            }
                        }
                    }
                    // An unchanged file brings back every cached row carrying its file name. One
                    // file can have several rows, one per matching deployment plus a fastwrapper
                    // row, and all of them are kept.
                    if (!lbNew)
                    {
                        writeToLogFile("robottaskgetdatasnapshots skipping for " + System.IO.Path.GetFileName(lsFile), WelraNex.ClueLogLevel._2_INFO);
                        //use existing table
                        foreach (DataRow loEx in loExistingDT.Rows)
                        {
                            if (loEx["snapshotfile"].ToString() == System.IO.Path.GetFileName(lsFile))
                            {
                                DataRow loRow = loResult.NewRow();
                                foreach (DataColumn loCol in loResult.Columns)
                                {
                                    // Columns that are absent from the cached table throw on
                                    // lookup and are left unset in the new row.
                                    try
                                    {
                                        loRow[loCol.ColumnName] = loEx[loCol.ColumnName];
                                    }
                                    catch
                                    {
                                        //nothing
                                    }
                                }
                                loResult.Rows.Add(loRow);
                            }
                        }
                    }
                    else
                    { 
                        // New or changed file: the snapshot XML is read for its own metadata, then
                        // rows are built from the database, from the snapshot itself, and from
                        // fastwrapper folders.
                        writeToLogFile("robottaskgetdatasnapshots realoading  " + System.IO.Path.GetFileName(lsFile), WelraNex.ClueLogLevel._2_INFO);
                        string lsType = "";
                        string lsManufacturer = "";
                        string lsProduct = "";
                        string lsVersion = "";
                        string lsReleasename = "";
                        // The snapshot's fields are name/value rows in a table named "snapshot",
                        // whose name is matched without regard to case. Unknown names are ignored,
                        // missing ones stay empty, and a repeated name keeps its last value. If
                        // the XML cannot be read, all five fields stay empty.
                        try
                        {
                            DataSet loDataSet = new DataSet();
                            loDataSet.ReadXml(lsFile);
                            foreach (DataTable loDTSnap in loDataSet.Tables)
                            {
                                if (loDTSnap.TableName.ToLower() == "snapshot")
                                {
                                    foreach (DataRow loSnap in loDTSnap.Rows)
                                    {
                                        switch (loSnap["name"].ToString())
                                        {
                                            case "type":
                                                lsType = loSnap["value"].ToString();
                                                break;
                                            case "manufacturer":
                                                lsManufacturer = loSnap["value"].ToString();
                                                break;
                                            case "product":
                                                lsProduct = loSnap["value"].ToString();
                                                break;
                                            case "version":
                                                lsVersion = loSnap["value"].ToString();
                                                break;
                                            case "releasename":
                                                lsReleasename = loSnap["value"].ToString();
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                            //nothing
                        }

                        try
                        {
                            string lsSnapshotDeployId = System.IO.Path.GetFileName(lsFile);
                            // The deployid is the first 36 characters of the file name. A shorter
                            // name such as abc.xmlsnapshot makes Substring throw, and the outer
                            // catch logs it, so that file adds no rows.
                            lsSnapshotDeployId = lsSnapshotDeployId.Substring(0, 36);
                            bool lbFound = false;
                            // Every database deployment with this deployid adds one row labelled
                            // from the database, so a deployid listed twice yields two rows.
                            foreach (DataRow loRowsnap in loCloudDT.Select("deployid='" + lsSnapshotDeployId + "'"))
                            {
                                lbFound = true;
                                DataRow loRow = loResult.NewRow();
                                loRow["deployid"] = lsSnapshotDeployId;
                                loRow["releaseid"] = loRowsnap["releaseid"].ToString();
                                loRow["packageid"] = loRowsnap["packageid"].ToString();
                                loRow["softwareid"] = loRowsnap["softwareid"].ToString();
                                // Display name is manufacturer title, product, version and release
                                // name joined by single spaces.
                                loRow["softwarename"] = loRowsnap["manufacturertitle"].ToString() + " " + loRowsnap["product"].ToString() + " " + loRowsnap["version"].ToString() + " " + loRowsnap["releasename"].ToString();
                                loRow["snapshotfile"] = System.IO.Path.GetFileName(lsFile);
                                // "created" marks rows that come from a snapshot file. This value
                                // also goes into the searchtag's ddlSource text as "all created".
                                loRow["source"] = "created";
                                loRow["type"] = lsType;
                                try
                                {
                                    // datetime holds the sortable form used for ordering and for
                                    // the next call's cache comparison. shelper_datetime holds the
                                    // display form shown in the grid.
                                    loRow["datetime"] = new FileInfo(lsFile).LastWriteTime.ToString("yyyy-MM-ddTHH:mm:ss");
                                }
                                catch
                                {
                                    //nothing
                                }
                                try
                                {
                                    loRow["shelper_datetime"] = new FileInfo(lsFile).LastWriteTime.ToString("dd.MM.yyyy HH:mm:ss");
                                }
                                catch
                                {
                                    //nothing
                                }
                                // The search text starts with the display name, and the section
                                // list starts with "all" so that the "(all)" option of
                                // ddlContentName still matches.
                                string lsSearch = loRow["softwarename"].ToString();
                                string lsSection = "all";
                                string lsContent = "";
                                try
                                {
                                    writeToLogFile("robottaskgetdatasnapshots looking for  " + System.IO.Path.GetFileName(lsSnapshotFileCompact), WelraNex.ClueLogLevel._2_INFO);
                                    if (File.Exists(lsSnapshotFileCompact))
                                    {
                                        writeToLogFile("robottaskgetdatasnapshots found " + System.IO.Path.GetFileName(lsSnapshotFileCompact), WelraNex.ClueLogLevel._2_INFO);
                                        DataSet loCompactSnapshot = new DataSet();
                                        loCompactSnapshot.ReadXml(lsSnapshotFileCompact);
                                        foreach (DataRow loCompactRow in loCompactSnapshot.Tables[0].Rows)
                                        {
                                            // Quotes and braces are removed from each entry name
                                            // so they cannot break the JSON-like searchtag text.
                                            lsSearch = lsSearch + " " + loCompactRow["name"].ToString().Replace("\"", "").Replace("{", "").Replace("}", "");
                                            lsSection = lsSection + " " + loCompactRow["name"].ToString().Replace("\"", "").Replace("{", "").Replace("}", "");
                                            // Builds the pipe-separated "sectiontype:name" list
                                            // that robottaskGetHTMLSnapshots parses. Entries
                                            // (file, C:\a) and (reg, HKLM\x) give
                                            // "|file:C:\a|reg:HKLM\x".
                                            lsContent = lsContent + "|" + loCompactRow["sectiontype"].ToString() + ":" + loCompactRow["name"].ToString().Replace("\"", "").Replace("{", "").Replace("}", "");
                                        }
                                    }
                                }
                                catch
                                {
                                    //nothing
                                }                                 
                                // A hidden div carries JSON-like text in single quotes. Its keys
                                // txtSearch, ddlContentName and ddlSource are the ids of filter
                                // controls emitted by robottaskGetHTMLSnapshots.
                                loRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">'{ \"txtSearch\":\"" + lsSearch + "\",\"ddlContentName\":\"" + lsSection + "\",\"ddlSource\":\"all " + loRow["source"].ToString() + "\"}'</div>";
                                // Backslashes become forward slashes, matching the option values
                                // of ddlContentName, which get the same replacement. For example,
                                // C:\a becomes C:/a.
                                loRow["shelper_searchtag"] = loRow["shelper_searchtag"].ToString().Replace("\\", "/");
                                loRow["shelper_content"] = lsContent;
                                loResult.Rows.Add(loRow);
                            }
                            // When no database deployment matches, the row is built from the
                            // snapshot's own fields, and all four id columns are filled with the
                            // deployid taken from the file name.
                            if (!lbFound)
                            {
                                //clien_id wsn't correct
                                DataRow loRow = loResult.NewRow();

                                loRow["deployid"] = lsSnapshotDeployId;
                                loRow["releaseid"] = lsSnapshotDeployId;
                                loRow["packageid"] = lsSnapshotDeployId;
                                loRow["softwareid"] = lsSnapshotDeployId;
                                // If the snapshot XML was unreadable, this is just three spaces.
                                loRow["softwarename"] = lsManufacturer + " " + lsProduct + " " + lsVersion + " " + lsReleasename;
                                loRow["snapshotfile"] = System.IO.Path.GetFileName(lsFile);
                                loRow["source"] = "created";
                                loRow["type"] = lsType;
                                try
                                {
                                    loRow["datetime"] = new FileInfo(lsFile).LastWriteTime.ToString("yyyy-MM-ddTHH:mm:ss");
                                }
                                catch
                                {
                                    //nothing
                                }
                                try
                                {
                                    loRow["shelper_datetime"] = new FileInfo(lsFile).LastWriteTime.ToString("dd.MM.yyyy HH:mm:ss");
                                }
                                catch
                                {
                                    //nothing
                                }
                                string lsSearch = loRow["softwarename"].ToString();
                                string lsSection = "all";
                                string lsContent = "";
                                try
                                {
                                    if (File.Exists(lsSnapshotFileCompact))
                                    {
                                        DataSet loCompactSnapshot = new DataSet();
                                        loCompactSnapshot.ReadXml(lsSnapshotFileCompact);
                                        foreach (DataRow loCompactRow in loCompactSnapshot.Tables[0].Rows)
                                        {
                                            lsSearch = lsSearch + " " + loCompactRow["name"].ToString().Replace("\"", "").Replace("{", "").Replace("}", "");
                                            lsSection = lsSection + " " + loCompactRow["name"].ToString().Replace("\"", "").Replace("{", "").Replace("}", "");
                                            lsContent = lsContent + "|" + loCompactRow["sectiontype"].ToString() + ":" + loCompactRow["name"].ToString().Replace("\"", "").Replace("{", "").Replace("}", "");
                                        }
                                    }
                                }
                                catch
                                {
                                    //nothing
                                }
                                loRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">'{ \"txtSearch\":\"" + lsSearch + "\",\"ddlContentName\":\"" + lsSection + "\",\"ddlSource\":\"all " + loRow["source"].ToString() + "\"}'</div>";
                                loRow["shelper_searchtag"] = loRow["shelper_searchtag"].ToString().Replace("\\", "/");
                                loRow["shelper_content"] = lsContent;
                                loResult.Rows.Add(loRow);
                            }
                            //check fastwrapper folder
                            try
                            {
                                // A fastwrapper subfolder whose name equals the deployid, ignoring
                                // case, adds one more row for the same file, on top of the rows
                                // above. A missing fastwrapper folder makes GetDirectories throw,
                                // and the inner catch skips this step.
                                string[] lsDirs = System.IO.Directory.GetDirectories(lsMapPath + @"\cluebizdata\clients\" + lsClientId + @"\fastwrapper", "*", System.IO.SearchOption.TopDirectoryOnly);
                                foreach (string lsDir in lsDirs)
                                {
                                    if (System.IO.Path.GetFileName(lsDir).ToLower() == lsSnapshotDeployId.ToLower())
                                    {
                                        //exists                                    
                                        DataRow loRow = loResult.NewRow();
                                        loRow["deployid"] = lsSnapshotDeployId;
                                        loRow["releaseid"] = lsSnapshotDeployId;
                                        loRow["packageid"] = lsSnapshotDeployId;
                                        loRow["softwareid"] = lsSnapshotDeployId;
                                        loRow["softwarename"] = lsManufacturer + " " + lsProduct + " " + lsVersion + " " + lsReleasename;
                                        loRow["snapshotfile"] = System.IO.Path.GetFileName(lsFile);
                                        loRow["source"] = "created";
                                        loRow["type"] = lsType;
                                        try
                                        {
                                            loRow["datetime"] = new FileInfo(lsFile).LastWriteTime.ToString("yyyy-MM-ddTHH:mm:ss");
                                        }
                                        catch
                                        {
                                            //nothing
                                        }
                                        try
                                        {
                                            loRow["shelper_datetime"] = new FileInfo(lsFile).LastWriteTime.ToString("dd.MM.yyyy HH:mm:ss");
                                        }
                                        catch
                                        {
                                            //nothing
                                        }
                                        string lsSearch = loRow["softwarename"].ToString();
                                        string lsSection = "all";
                                        string lsContent = "";
                                        try
                                        {
                                            if (File.Exists(lsSnapshotFileCompact))
                                            {
                                                DataSet loCompactSnapshot = new DataSet();
                                                loCompactSnapshot.ReadXml(lsSnapshotFileCompact);
                                                foreach (DataRow loCompactRow in loCompactSnapshot.Tables[0].Rows)
                                                {
                                                    lsSearch = lsSearch + " " + loCompactRow["name"].ToString().Replace("\"", "").Replace("{", "").Replace("}", "");
                                                    lsSection = lsSection + " " + loCompactRow["name"].ToString().Replace("\"", "").Replace("{", "").Replace("}", "");
                                                    lsContent = lsContent + "|" + loCompactRow["sectiontype"].ToString() + ":" + loCompactRow["name"].ToString().Replace("\"", "").Replace("{", "").Replace("}", "");
                                                }
                                            }
                                        }
                                        catch
                                        {
                                            //nothing
                                        }
                                        loRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">'{ \"txtSearch\":\"" + lsSearch + "\",\"ddlContentName\":\"" + lsSection + "\",\"ddlSource\":\"all " + loRow["source"].ToString() + "\"}'</div>";
                                        loRow["shelper_searchtag"] = loRow["shelper_searchtag"].ToString().Replace("\\", "/");
                                        loRow["shelper_content"] = lsContent;
                                        loResult.Rows.Add(loRow);
                                    }
                                }
                            }
                            catch
                            {
                                //nothing
                            }
                        }
                        catch(Exception ex)
                        {
                            // Rows already added for this file before the exception are kept, and
                            // the loop moves on to the next file.
                            writeToLogFile("error ex " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
                        }
                    }
                }
            }
            // Productive packages of one package type, newest first, each become a row with no
            // snapshot file. These rows are added even when a row with the same deployid already
            // exists.
            DataTable loAppvDT = loDB.GetDataTable("select * from pe_Software join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID join pe_Release on pe_Release.PackageID=pe_Package.PackageID join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID join pe_ProductivePackage on pe_ProductivePackage.Id=pe_Release.ReleaseID join pe_manufacturer on pe_manufacturer.manufacturerid=pe_software.manufacturerid where client_id='" + lsSqlClientId + "' and PackageTypeID='F20B2729-DD60-43C5-BF37-3E91E50C89C8' order by pe_productivepackage.CreationTime desc", true);
            string lsLog = "appvtable has ";
            int liCounter = loAppvDT.Rows.Count;
            // Logs the row count of the package query, e.g. "appvtable has 3  rows".
            writeToLogFile(lsLog + liCounter.ToString() + "  rows", WelraNex.ClueLogLevel._2_INFO);
            foreach (DataRow loAppv in loAppvDT.Rows)
            {
                DataRow loRow = loResult.NewRow();
                loRow["deployid"] = loAppv["deployid"].ToString();
                loRow["releaseid"] = loAppv["releaseid"].ToString();
                loRow["packageid"] = loAppv["packageid"].ToString();
                loRow["softwareid"] = loAppv["softwareid"].ToString();
                loRow["softwarename"] = loAppv["manufacturertitle"].ToString() + " " + loAppv["product"].ToString() + " " + loAppv["version"].ToString() + " " + loAppv["releasename"].ToString();
                loRow["snapshotfile"] = "";
                loRow["source"] = "created";
                // If CreationTime does not parse as a date, datetime and shelper_datetime stay
                // unset for that row.
                try
                {
                    loRow["datetime"] = Convert.ToDateTime(loAppv["CreationTime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                }
                catch
                {
                    //nothing
                }
                try
                {
                    loRow["shelper_datetime"] = Convert.ToDateTime(loAppv["CreationTime"].ToString()).ToString("dd.MM.yyyy HH:mm:ss");
                }
                catch
                {
                    //nothing
                }
                // The type column is never set on these rows, so its ToString gives an empty
                // string and the ddlType text ends up as "all ".
                loRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">'{ \"txtSearch\":\"" + loRow["softwarename"].ToString() + "\",\"ddlType\":\"all " + loRow["type"].ToString() + "\"}'</div>";
                // Backslashes become spaces here, whereas the snapshot rows above turn them into
                // forward slashes.
                loRow["shelper_searchtag"] = loRow["shelper_searchtag"].ToString().Replace("\\", " ");
                loResult.Rows.Add(loRow);
            }
            //targets without snapshot
            string lsSQL = "";
            // Lists all productive packages of the client, newest first, in order to find targets
            // that have no row yet.
            lsSQL += "select * ";
            lsSQL += "from pe_ProductivePackage ";
            lsSQL += "join pe_release on pe_release.ReleaseID=pe_ProductivePackage.Id ";
            lsSQL += "join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID ";
            lsSQL += "join pe_Package on pe_Package.PackageID=pe_release.PackageID ";
            lsSQL += "join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID ";
            lsSQL += "join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
            lsSQL += "where pe_Software.client_id='" + lsSqlClientId + "' ";
            lsSQL += "order by pe_ProductivePackage.CreationTime desc ";
            DataTable loTargetDT = loDB.GetDataTable(lsSQL, true);
            foreach (DataRow loTarget in loTargetDT.Rows)
            {
                if (loResult.Select("deployid='" + loTarget["deployid"].ToString() + "'").Length == 0)
                {
                    DataRow loRow = loResult.NewRow();
                    loRow["deployid"] = loTarget["deployid"].ToString();
                    loRow["releaseid"] = loTarget["releaseid"].ToString();
                    loRow["packageid"] = loTarget["packageid"].ToString();
                    loRow["softwareid"] = loTarget["softwareid"].ToString();
                    loRow["softwarename"] = loTarget["manufacturertitle"].ToString() + " " + loTarget["product"].ToString() + " " + loTarget["version"].ToString() + " " + loTarget["releasename"].ToString();
                    loRow["snapshotfile"] = "";
                    loRow["source"] = "todo";
                    loRow["type"] = "";
                    try
                    {
                        loRow["datetime"] = Convert.ToDateTime(loTarget["CreationTime"].ToString()).ToString("yyyy-MM-ddTHH:mm:ss");
                    }
                    catch
                    {
                        //nothing
                    }
                    try
                    {
                        loRow["shelper_datetime"] = Convert.ToDateTime(loTarget["CreationTime"].ToString()).ToString("dd.MM.yyyy HH:mm:ss");
                    }
                    catch
                    {
                        //nothing
                    }
                    loRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">'{ \"txtSearch\":\"" + loRow["softwarename"].ToString() + "\",\"ddlType\":\"all " + loRow["type"].ToString() + "\"}'</div>";
                    loRow["shelper_searchtag"] = loRow["shelper_searchtag"].ToString().Replace("\\", " ");
                    loResult.Rows.Add(loRow);
                }
            }
            //verify installtes to be correct or failed
            foreach (DataRow loRow1 in loResult.Rows)
            {
                loRow1["verdict"] = "?";
                if (File.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + loRow1["deployid"].ToString() + ".xmlresult"))
                {
                    try
                    {
                        DataSet loSnapshotDataSet = new DataSet();
                        loSnapshotDataSet.ReadXml(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + loRow1["deployid"].ToString() + ".xmlresult");
                        foreach (DataRow loComRow in loSnapshotDataSet.Tables[0].Rows)
                        {
                            if (loComRow["Result"].ToString() == "ok")
                            {
                                if (loRow1["verdict"].ToString() == "?")
                                {
                                    loRow1["verdict"] = "ok";
                                }
                            }
                            else if (loComRow["result"].ToString() == "failed")
                            {
                                loRow1["verdict"] = "failed";
                            }
                        }
                    }
                    catch
                    {
                        //nothing
                    }
                }
            }
            // The connection's isolation level is restored before disconnecting. The database is
            // not used after this point.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            //save new index
            loResult.TableName = "index";
            try
            {
                // The old index is deleted and then rewritten. Failures are swallowed, so a
                // missing index only makes the next call rebuild every row.
                File.Delete(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\index.xml");
            }
            catch
            {
                //nothing
            }
            try
            {
                DataSet loExDataSet = new DataSet();
                // Adding loResult ties it to this DataSet. A DataTable can belong to only one
                // DataSet, so a caller that adds the returned table to another DataSet gets an
                // exception.
                loExDataSet.Tables.Add(loResult);
                loExDataSet.WriteXml(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\index.xml");
            }
            catch
            {
                //nothing
            }
            return loResult;
        }

        

        /// <summary>
        /// Renders the table from robottaskGetDataSnapshots as HTML: a row of filter controls
        /// followed by one grid row per entry, newest first. lsApplicationPath prefixes the trash
        /// icon URL, and lsClientId and lsLanguage go into each delete button's dialog arguments.
        /// </summary>
        public static String robottaskGetHTMLSnapshots(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loCaptionText = new DataTable();
            // The second table of menu.xml supplies caption texts for TranslateItem. If the file
            // is missing or has fewer tables, an empty table is passed instead.
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet loDataset = new DataSet();
                    loDataset.ReadXml(lsMapPath + @"\content\menu.xml");
                    loCaptionText = loDataset.Tables[1].Copy();
                }
                catch
                {
                    //nothing
                }
            }

            var loSB = new System.Text.StringBuilder();            
            DataTable loSearchAssets = new DataTable();
            loSearchAssets.Columns.Add("id", typeof(string));
            loSearchAssets.Columns.Add("type", typeof(string));
            loSearchAssets.Columns.Add("name", typeof(string));
            loSearchAssets.Columns.Add("color", typeof(string));
            // Flattens every row's shelper_content into one asset per entry, tagged with the row's
            // deployid, so the filter dropdowns can list every section type and name.
            foreach (DataRow loRow in loDataTable.Rows)
            {
                foreach (string lsValue in loRow["shelper_content"].ToString().Split('|'))
                {
                    // Pieces without a colon, such as the empty piece before the first pipe, are
                    // skipped.
                    if (lsValue.Contains(":"))
                    {
                        string lsType = lsValue.Split(':')[0];
                        // Only the text before the first colon is taken as the type. For
                        // "file:C:\a", the type is "file" and the name stays "C:\a".
                        string lsValueName = lsValue.Substring(lsType.Length + 1);
                        string lsSectionColor = clsString.GetSectionColor(lsType);
                        DataRow loNewRow = loSearchAssets.NewRow();
                        loNewRow["id"] = loRow["deployid"].ToString();
                        loNewRow["type"] = lsType;
                        loNewRow["name"] = lsValueName;
                        loNewRow["color"] = lsSectionColor;
                        loSearchAssets.Rows.Add(loNewRow);
                    }
                }
            }
            
            loSB.AppendLine("<table style=\"width: 100%;\" class=\"gridsearchtable\">");
            loSB.AppendLine("<tr>");
            loSB.AppendLine("<td style='width: 30%'>");
            loSB.AppendLine("<input id='txtSearch' onkeyup=\"gridSearch('searchtag')\" style='width: 100%;' class='choseninput'>");
            loSB.AppendLine("</td>");
            loSB.AppendLine("<td style=\"width: 20%;\">");
            loSB.AppendLine("<select onchange=\"ddlContentType_changed()\" id='ddlContentType' style='width: 100%;' class='cluesel'>");
            loSB.AppendLine("<option value='all'>(all)</option>");

            string lsLastValue = "";
            // Sorting by type lets adjacent duplicates be skipped, giving one option per distinct
            // type. Types reg, file, reg sort to file, reg, reg and produce two options.
            foreach (DataRow loRow in loSearchAssets.Select("", "type asc"))
            {
                if (lsLastValue != loRow["type"].ToString())
                {
                    // The caption key is built as "section" + type + "title", so type file looks
                    // up sectionfiletitle.
                    loSB.AppendLine("<option color='" + loRow["color"].ToString() + "' value='" + loRow["type"].ToString() + "'>" + clsString.TranslateItem("section" + loRow["type"].ToString() + "title", "fastwrapper", lsLanguage, ref loCaptionText) + "</option>");
                }
                lsLastValue = loRow["type"].ToString();
            }
            loSB.AppendLine("</select>");
            loSB.AppendLine("</td>");
            loSB.AppendLine("<td style=\"width: 40%;\">");
            loSB.AppendLine("<select onchange=\"gridSearch('searchtag')\" id='ddlContentName' style='width: 100%;' class='cluesel'>");
            loSB.AppendLine("<option value='all'>(all)</option>");

            lsLastValue = "";
            // The same sort-and-skip pattern gives one option per distinct entry name.
            foreach (DataRow loRow in loSearchAssets.Select("", "name asc"))
            {
                if (lsLastValue != loRow["name"].ToString())
                {
                    // The value replaces backslashes with slashes, so it matches the
                    // slash-converted searchtag text of snapshot rows. The visible label keeps the
                    // original name.
                    loSB.AppendLine("<option color='" + loRow["color"].ToString() + "' type='" + loRow["type"].ToString() + "' value='" + loRow["name"].ToString().Replace("\\", "/") + "'>" + loRow["name"].ToString() + "</option>");
                }
                lsLastValue = loRow["name"].ToString();
            }
            loSB.AppendLine("</select>");
            loSB.AppendLine("</td>");
            loSB.AppendLine("<td style=\"width: 20%;\">");
            // Fixed options. "localinstall" and "created" are marked selected, so those filters
            // start active.
            loSB.AppendLine("<select onchange=\"gridSearch('searchtag')\" id='ddlType' style='width: 100%;' class='cluesel'>");
            loSB.AppendLine("<option value='all'>All Snapshots</option>");            
            loSB.AppendLine("<option value='localinstall' selected>Local Install</option>");            
            loSB.AppendLine("</select>");
            loSB.AppendLine("</td>");
            loSB.AppendLine("<td style=\"width: 20%;\">");
            loSB.AppendLine("<select onchange=\"gridSearch('searchtag')\" id='ddlSource' style='width: 100%;' class='cluesel'>");
            loSB.AppendLine("<option value='all'>All Snapshots</option>");
            loSB.AppendLine("<option value='created' selected>Created Snapshots</option>");
            loSB.AppendLine("<option value='todo'>Missing Snapshots</option>");
            loSB.AppendLine("</select>");
            loSB.AppendLine("</td>");            
            loSB.AppendLine("</tr>");
            loSB.AppendLine("</table>");

            //show grid
            loSB.AppendLine("<p>&nbsp;</p>");

            // A second table holds the grid. Rows are sorted by the sortable datetime string, so
            // newest comes first.
            loSB.AppendLine("<table style=\"width: 100%;\" class=\"gridsearchtable\">");
            string lsColor = "#eeeeee";
            foreach (DataRow loRow in loDataTable.Select("","datetime desc"))
            {
                // Alternates background colors between rows, starting with white for the first
                // row.
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }
                loSB.AppendLine("<tr style=\"background-color: " + lsColor + "; height: 36px;\">");
                // The hidden searchtag div sits inside the first cell, ahead of the name, so it
                // stays attached to its row.
                loSB.AppendLine("<td>" + loRow["shelper_searchtag"].ToString() + loRow["softwarename"].ToString() + "</td>");
                loSB.AppendLine("<td>" + loRow["type"].ToString() + "</td>");
                loSB.AppendLine("<td>" + loRow["source"].ToString() + "</td>");
                loSB.AppendLine("<td>" + loRow["shelper_datetime"].ToString() + "</td>");
                loSB.AppendLine("<td>" + loRow["verdict"].ToString() + "</td>");
                // The delete button passes a JSON string with escaped quotes. For deployid D,
                // client C and language L, the browser receives
                // {\"snapshotid\":\"D\",\"clientid\":\"C\",\"language\":\"L\"} inside a
                // double-quoted script string.
                loSB.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"snapshotid\\\":\\\"" + loRow["deployid"].ToString() + "\\\",\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"robotSnapshotDeleteDialog\",true)' class='divButton'><img src='" + lsApplicationPath + "/content/images/trash.svg' style='width: 22px; height: 22px;'></div></td>");
                if (loRow["type"].ToString() == "todo")
                {
                    loSB.AppendLine("<td style='width: 36px;'></td>");
                }
                else
                {
                    loSB.AppendLine("<td style='width: 36px;'><a href='/fragments2/fragments/installrobot/snapshot?deployid=" + loRow["deployid"].ToString() + "'><div class='divButton'><img src='/fragments2/Content/images/report_yellow_success.svg' style='width: 22px; height: 22px;' /></div></a></td>");
                }
                loSB.AppendLine("</tr>");
            }
            loSB.AppendLine("</table>");
            
            // Returns the filter table and grid as one HTML string, ready to be inserted into a
            // page.
            return loSB.ToString();
        }
    }
}
