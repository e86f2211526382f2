/*
 * Builds report tables of installed software and device drivers from SQL Server data for the web
 * layer. Each public method opens its own clsDB connection from the given connection string, runs
 * SQL built by string concatenation (client and computer ids go through SqlText, table names
 * through SqlName) and closes the connection before returning. The two software methods fill a
 * manufacturer table and a software table through ref parameters. They read under READ
 * UNCOMMITTED, restore READ COMMITTED at the end, and add an image URL column, plus a count column
 * in the managed variant, computed row by row. The driver method returns a class/device tree table
 * that carries HTML text ready for display.
 */
using System;
using System.Data;
using System.Web;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace elements
{
    using WelraNex;

    public partial class clsReport
    {
        /// <summary>
        /// Fills the two ref tables with installed software that has a null softwareid on computers
        /// of the given clients, and with the manufacturers of that software. lsMultiClientId is a
        /// semicolon-separated list of client ids.
        /// </summary>
        public void GetTracesNGUnmanagedTableDetailled(string lsConnectionString, string lsServerMapPath, string lsMultiClientId, ref System.Data.DataTable loManufacturerTable, ref System.Data.DataTable loSoftwareTable)
        {
            // Each call creates its own connection object. Setting Connected to true opens it, and
            // it is set back to false at the end.
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            // READ UNCOMMITTED lets the report queries read without waiting on writers' locks, at
            // the cost of possibly seeing uncommitted rows. The level stays in effect for the
            // session until it is set back to READ COMMITTED before disconnecting.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string sqlSignSoftware;

            sqlSignSoftware = "";
            // Builds an OR chain of clientid conditions and skips empty entries, such as those
            // from a doubled or trailing semicolon. For "a;;b;" the loop yields "[clientid]='a' OR
            // [clientid]='b' OR ".
            foreach (string lsThisClientId in lsMultiClientId.Split(Convert.ToChar(";")))
            {
                if(lsThisClientId != "")
                {
                    sqlSignSoftware += "[clientid]='" + SqlText(lsThisClientId) + "' OR ";    
                }
            }
            // Cutting the last three characters removes the final "OR" but keeps its leading
            // space, so the example becomes "[clientid]='a' OR [clientid]='b' ", which is then
            // wrapped in parentheses.
            if (sqlSignSoftware.EndsWith(" OR ")) {
                sqlSignSoftware = sqlSignSoftware.Substring(0, sqlSignSoftware.Length-3);
            }

            string strSQL;
            strSQL = "";

            // PackageType is selected as an empty literal. Rows flagged as system components or as
            // drivers or updates are excluded. LastLoggedInUser comes from one matching
            // trc_Computer row per software row.
            strSQL += "select [computerid], manufacturer, product, [Value] [DisplayName], DisplayVersion, '' PackageType, ";
            strSQL += "(SELECT TOP(1) [LastLoggedInUser] FROM [trc_Computer] WHERE [trc_Computer].[Id]=[trc_cached_installedsoftware].[ComputerId]) [LastLoggedInUser] ";
            strSQL += "from trc_cached_InstalledSoftware ";
            strSQL += "where trc_cached_installedsoftware.Product<>'' and SystemComponent='0' and driverorupdate='0' and softwareid is null and (" + sqlSignSoftware + ") order by Product ASC, DisplayVersion ASC";

            // The full SQL text is logged at info level before it runs, and the resulting row
            // count is logged afterwards.
            ClueLog.log(strSQL, ClueLogLevel._2_INFO, "", "", false);
            loSoftwareTable = loDB.GetDataTable(strSQL, true);

            {
                int lnRows = loSoftwareTable.Rows.Count;
                ClueLog.log(lnRows.ToString(), ClueLogLevel._2_INFO, "", "", false);

                strSQL = "";
                // The second query reuses the same client filter and flag conditions, but requires
                // a non-empty manufacturer and groups and sorts by it for the manufacturer table.
                strSQL += "select [computerid], manufacturer, ";
                strSQL += "(SELECT TOP(1) [LastLoggedInUser] FROM [trc_Computer] WHERE [trc_Computer].[Id]=[trc_cached_installedsoftware].[ComputerId]) [LastLoggedInUser] ";
                strSQL += "from trc_cached_InstalledSoftware ";
                strSQL += "where trc_cached_installedsoftware.manufacturer<>'' and SystemComponent='0' and driverorupdate='0' and softwareid is null and (" + sqlSignSoftware + ") group by manufacturer order by Manufacturer ASC";
                loManufacturerTable = loDB.GetDataTable(strSQL, true);

                // The image column is added after loading because the query does not return it.
                // DataRow column lookups fall back to a case-insensitive match, so "ImageURL" and
                // "packagetype" find the columns named "imageurl" and "PackageType".
                loSoftwareTable.Columns.Add("imageurl");
                foreach (System.Data.DataRow loRow in loSoftwareTable.Rows)
                {

                    // Because the query returns PackageType as '', every row reaches the default
                    // branch and gets the transparent placeholder. The msi and silent cases apply
                    // only when that column holds those exact values.
                    switch (loRow["packagetype"].ToString())
                    {
                        case "msi":
                            loRow["ImageURL"] = "~/content/images/packagetype97054A19-A3B6-4213-9A30-AD50D7270344_16.png";
                            break;
                        case "silent":
                            loRow["ImageURL"] = "~/content/images/packagetype551C4C56-805A-47DF-9D8F-50F7DFBCD513_16.png";
                            break;
                        default:
                            loRow["ImageURL"] = "~/content/images/transparent.png";
                            break;
                    }
                }
                // AcceptChanges marks the filled image values as unchanged, so the table is
                // returned with no pending row modifications.
                loSoftwareTable.AcceptChanges();

                // Restores the default isolation level before the connection is closed, so the
                // session does not keep READ UNCOMMITTED.
                loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

                loDB.Connected = false;
                loDB = null;

            }
        }

        /// <summary>
        /// Fills the ref tables with the client's managed software and its manufacturers, then adds
        /// an icon URL and an install count or group-member count for each software.
        /// lsTempProductTable and lsTempProductTableFull name existing tables whose rows are loaded
        /// into memory. lsServerMapPath is the physical web root used to check for per-release icon
        /// files.
        /// </summary>
        public void GetTracesManagedTable(string lsConnectionString, string lsServerMapPath, string lsClientId, string lsTempProductTable, string lsTempProductTableFull, ref System.Data.DataTable loManufacturerTable, ref System.Data.DataTable loSoftwareTable)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Returns one row per manufacturer title that has at least one software of this client
            // with a package whose package type has GroupType 0. ManufacturerID is a fresh NEWID
            // on every call, not the stored id.
            loManufacturerTable = loDB.GetDataTable("select NEWID() [ManufacturerID], [ManufacturerTitle] from pe_Manufacturer WHERE (SELECT TOP(1) pe_software.softwareid FROM [pe_software] Join [pe_package] on [pe_package].[softwareid]=[pe_software].[softwareid] JOIN [pe_packagetype] ON [pe_packagetype].[packagetypeid]=[pe_package].[packagetypeid] WHERE [pe_software].[manufacturerid]=[pe_manufacturer].[manufacturerid] AND [pe_software].[client_id]='" + SqlText(lsClientId) + "' AND [pe_packagetype].[GroupType]=0) IS NOT NULL GROUP BY [ManufacturerTitle] ORDER BY [ManufacturerTitle] ASC", true);

            string sqlSignSoftware;

            sqlSignSoftware = "";
            // Grouping by SoftwareID gives one row per software. The other columns are MIN
            // aggregates, and the GUID columns are returned as nvarchar(36) text.
            sqlSignSoftware += "SELECT pe_Software.SoftwareID, Min(Convert(nvarchar(36),[pe_Software].[ManufacturerID])) [ManufacturerID], Min([pe_Manufacturer].[ManufacturerTitle]) [Manufacturer], Min([Product]) [Product], MIN([Version]) [Version], Min(Convert(nvarchar(36),[pe_packagetype].[PackageTypeID])) [PackageTypeID] ";
            // uninstallkey is the first non-empty key found among the software's releases. The
            // default branch below only works on rows where it is non-empty.
            sqlSignSoftware += ", (select top(1) [uninstallkey] from pe_Release join pe_Package on pe_Package.PackageID=pe_Release.PackageID where pe_Package.SoftwareID=pe_Software.SoftwareID and [uninstallkey]<>'' and [uninstallkey] IS NOT NULL) [uninstallkey] ";
            sqlSignSoftware += ", MIN(pe_Architecture.[Title]) [Title] ";
            sqlSignSoftware += "FROM [pe_software] ";
            sqlSignSoftware += "JOIN [pe_package] ON [pe_package].[softwareid]=[pe_software].[softwareid] ";
            sqlSignSoftware += "JOIN [pe_packagetype] ON [pe_packagetype].[packagetypeid]=[pe_package].[packagetypeid] ";
            sqlSignSoftware += "JOIN [pe_Manufacturer] ON [pe_Manufacturer].[ManufacturerID]=[pe_Software].[ManufacturerID] ";
            sqlSignSoftware += "JOIN [pe_Architecture] ON [pe_Architecture].[ArchitectureID]=[pe_package].[ArchitectureID] ";
            // Besides GroupType 0, two fixed package type ids are admitted, and the per-row switch
            // below gives exactly these two ids their own branches.
            sqlSignSoftware += "WHERE ([GroupType]=0 OR [pe_packagetype].[packagetypeid]='f8db92ee-948f-4c1e-9972-69c4d5a0e4b9' OR [pe_packagetype].[packagetypeid]='509ebb3a-9e7e-4356-9d2d-1ccff2b1c785') AND [client_id]='" + SqlText(lsClientId) + "' ";
            // Keeps only packages that have at least one deployment status row for one of their
            // releases.
            sqlSignSoftware += "AND (select top(1) [statusid] from pe_DeployXMLRelease join pe_DeployXML on pe_DeployXML.DeployID=pe_DeployXMLRelease.DeployID join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID and pe_Release.PackageID=pe_Package.PackageID) IS NOT NULL ";
            sqlSignSoftware += "GROUP BY [pe_Software].[SoftwareID] ";
            sqlSignSoftware += "ORDER BY [Product] ASC, [Version] ASC";

            loSoftwareTable = loDB.GetDataTable(sqlSignSoftware, true);

            // iCount is Int64 and imageurl is a string. Both start as DBNull and stay that way for
            // rows that no branch below fills.
            loSoftwareTable.Columns.Add("iCount", typeof(System.Int64));
            loSoftwareTable.Columns.Add("imageurl", typeof(string));

            string strTempGUID = "tmp_";
            string strTemp;
            string strSQL;

            System.Data.DataTable loCodeTmpProduct;
            System.Data.DataTable loCodeTmpProductFull;

            strTempGUID = "tmp_";
            // The name is "tmp_" plus the 32 hex digits of a new GUID, an underscore and the
            // current date as yyyyMMdd, so concurrent calls get distinct tables.
            strTemp = strTempGUID + Guid.NewGuid().ToString().Replace("-", "") + "_" + DateTime.Now.ToString("yyyyMMdd");

            strSQL = "";
            strSQL = strSQL + "CREATE TABLE [" + strTemp + "] ";
            strSQL += "([Id] [uniqueidentifier] NOT NULL PRIMARY KEY, ";
            strSQL += "[ComputerId] [uniqueidentifier], ";
            strSQL += "[KeyPath] NVARCHAR(255), ";
            strSQL += "[Name] NVARCHAR(50) NULL, ";
            strSQL += "[Value] NVARCHAR(255), ";
            strSQL += "[DeployId] [uniqueidentifier]) ";

            loDB.ExecuteCommand(strSQL);

            // Copies every raw registry value named Type with the value Installation into the
            // table and leaves DeployId null for now.
            loDB.ExecuteCommand("INSERT INTO [" + strTemp + "] ([Id], [ComputerId], [KeyPath], [Name], [Value]) select [Id], [ComputerId], [KeyPath], [Name], [Value] from trc_rawRegistry where Name='Type' AND Value='Installation'");

            strSQL = "";
            strSQL = strSQL + "CREATE NONCLUSTERED INDEX IX_KeyPath ON [" + strTemp + "] ";
            strSQL += "( ";
            strSQL += "KeyPath ";
            strSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";

            loDB.ExecuteCommand(strSQL);

            //remove all registry values outside the installed software key
            loDB.ExecuteCommand("DELETE FROM [" + strTemp + "] where keypath not like 'HKEY_LOCAL_MACHINE\\SOFTWARE\\fentatia\\deliveries\\InstalledSoftware\\%'");
            // Fills DeployId with the 36 characters that start at character 66 of KeyPath.
            // SUBSTRING is 1-based, and only keys under the InstalledSoftware prefix remain after
            // the delete.
            loDB.ExecuteCommand("UPDATE [" + strTemp + "] SET [DeployId]=SUBSTRING([KeyPath], 66, 36)");

            strSQL = "";
            strSQL = strSQL + "CREATE NONCLUSTERED INDEX IX_DeployId ON [" + strTemp + "] ";
            strSQL += "( ";
            strSQL += "DeployId ";
            strSQL += ") WITH ( STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ";

            loDB.ExecuteCommand(strSQL);

            loDB.GetDataTable("SELECT * FROM [" + strTemp + "]", true);

            // The table is dropped inside this call. An exception thrown between its creation and
            // this point leaves the table in the database.
            loDB.ExecuteCommand("DROP TABLE [" + strTemp + "]");

            // SqlName doubles any ']' so the given table names stay inside their brackets. The
            // product rows loaded here are searched in memory by UninstallKey in the default
            // branch.
            loCodeTmpProductFull = loDB.GetDataTable("SELECT * FROM [" + SqlName(lsTempProductTableFull) + "]", true);
            loCodeTmpProduct = loDB.GetDataTable("SELECT * FROM [" + SqlName(lsTempProductTable) + "]", true);

            foreach (System.Data.DataRow loRow in loSoftwareTable.Rows)
            {
                // The package type id is lower-cased so it matches the lower-case GUID literals in
                // the cases and in the counting step after the switch.
                string sPackageType = ((System.Data.DataRow)loRow)["packagetypeid"].ToString().ToLower();
                string sComment = "";
                string sPackagNote = "";
                switch (sPackageType)
                {
                    // Base image rows get the package type icon and a count of 0. Each release of
                    // the software is then checked for a custom icon file, and the last release
                    // whose file exists wins. sComment ends up holding the PackageComment of the
                    // last release row and feeds the group count after the switch.
                    case "509ebb3a-9e7e-4356-9d2d-1ccff2b1c785": //BASE IMAGE
                        loRow["imageurl"] = "~/Content/images/packagetype" + "509ebb3a-9e7e-4356-9d2d-1ccff2b1c785" + "_16.png";
                        //set iCount to 0
                        loRow["iCount"] = 0;

                        string sQueryAvatarID = "";
                        DataTable loTableHDIPackages = loDB.GetDataTable("SELECT * FROM [pe_package] JOIN [pe_release] on [pe_release].[packageid]=[pe_package].[packageid] WHERE [softwareid]='" + loRow["SoftwareID"].ToString() + "'", true);

                        sComment = "";

                        foreach (DataRow loRowTemp in loTableHDIPackages.Rows)
                        {
                            // An error on a single release row, such as a missing column, is
                            // swallowed so the remaining releases are still checked.
                            try
                            {
                                sQueryAvatarID = loRowTemp["ReleaseID"].ToString();
                                // For release id R the file checked is
                                // lsServerMapPath\FentatiaData\clients\<client>\pesetup\packages\R_16.png.
                                // The URL written is the same path, app-relative with forward
                                // slashes.
                                if (System.IO.File.Exists(lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + sQueryAvatarID + "_16.png"))
                                {
                                    loRow["imageurl"] = "~/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + sQueryAvatarID + "_16.png";
                                }
                                sComment = loRowTemp["PackageComment"].ToString();
                            }
                            catch
                            {
                            }
                        }
                        break;
                    // Follows the same steps as the base image branch, but the last PackageComment
                    // goes to sPackagNote, which feeds the user-group count after the switch.
                    case "f8db92ee-948f-4c1e-9972-69c4d5a0e4b9":
                        loRow["imageurl"] = "~/Content/images/packagetype" + "f8db92ee-948f-4c1e-9972-69c4d5a0e4b9" + "_16.png";
                        //set iCount to 0
                        loRow["iCount"] = 0;

                        string sQueryReleaseID = "";
                        DataTable loTableExcludedPackages = loDB.GetDataTable("SELECT * FROM [pe_package] JOIN [pe_release] on [pe_release].[packageid]=[pe_package].[packageid] WHERE [softwareid]='" + loRow["SoftwareID"].ToString() + "'", true);

                        sPackagNote = "";

                        foreach (DataRow loRowTemp in loTableExcludedPackages.Rows)
                        {
                            try
                            {
                                sQueryReleaseID = loRowTemp["ReleaseID"].ToString();
                                if (System.IO.File.Exists(lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + sQueryReleaseID + "_16.png"))
                                {
                                    loRow["imageurl"] = "~/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + sQueryReleaseID + "_16.png";
                                }
                                sPackagNote = loRowTemp["PackageComment"].ToString();
                            }
                            catch
                            {
                            }
                        }
                        break;
                    default:
                        // Rows without an uninstall key skip this branch, so their imageurl and
                        // iCount stay DBNull.
                        if (((System.Data.DataRow)loRow)["uninstallkey"].ToString() != "")
                        {
                            loRow["imageurl"] = "~/Content/images/packagetype" + ((System.Data.DataRow)loRow)["packagetypeid"].ToString() + "_16.png";
                            //set iCount to 0
                            loRow["iCount"] = 0;

                            // iLargestInstallCount is declared outside the release loop, so iCount
                            // ends as the maximum over all releases of the software. For example,
                            // releases matching counts 3 and 7 give 7 in either order.
                            long iLargestInstallCount = 0;

                            DataTable loTablePackages = loDB.GetDataTable("SELECT * FROM [pe_software] JOIN [pe_package] ON [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId] JOIN [pe_release] on [pe_release].[packageid]=[pe_package].[packageid] WHERE [pe_Software].[softwareid]='" + loRow["SoftwareID"].ToString() + "'", true);

                            string sQueryR;

                            foreach (DataRow loRowTemp in loTablePackages.Rows)
                            {
                                try
                                {
                                    sQueryR = loRowTemp["ReleaseID"].ToString();
                                    if (System.IO.File.Exists(lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + sQueryR + "_16.png"))
                                    {
                                        loRow["imageurl"] = "~/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + sQueryR + "_16.png";
                                    }

                                    //find and count the possible code version counts of this package 
                                    DataRow[] loFoundCodeValues = loCodeTmpProduct.Select("UninstallKey='" + SqlText(loRowTemp["UninstallKey"].ToString()) + "'");

                                    foreach (DataRow loFoundCodeRow in loFoundCodeValues)
                                    {

                                        // The value is unboxed as int, so the product table's
                                        // iCount column must hold Int32 values. Any other type
                                        // throws, the exception is logged below, and the running
                                        // maximum is left as it was.
                                        int w = (int)loFoundCodeRow["iCount"];

                                        if (w > iLargestInstallCount)
                                        {
                                            iLargestInstallCount = w;
                                        }
                                    }
                                    // Writing after every release keeps iCount up to date even if
                                    // a later release throws before its own write.
                                    loRow["iCount"] = iLargestInstallCount;

                                }
                                catch (Exception ex)
                                {
                                    // Errors here are logged at info level, and the loop continues
                                    // with the next release.
                                    ClueLog.log(ex.Message, ClueLogLevel._2_INFO, "", "", false);
                                }
                            }
                        }
                        break;

                }
                // For the base image type, the count is replaced by the number of computer
                // relations of one LDAP group. The group GUID is read as the 36 characters
                // starting at index 36 of sComment. A comment shorter than 72 characters,
                // including the empty one left when the software has no releases, makes Substring
                // throw. The catch swallows it, and iCount keeps the 0 set in the switch.
                if (sPackageType == "509ebb3a-9e7e-4356-9d2d-1ccff2b1c785")
                {
                    //Base Image Count
                    try
                    {
                        DataTable dt = loDB.GetDataTable("SELECT COUNT([trc_rawLDAPGroupComputerRelation].[Id]) FROM [trc_rawLDAPGroupComputerRelation] JOIN [trc_rawLDAPGroup] ON [trc_rawLDAPGroup].[ObjectGuid]=[trc_rawLDAPGroupComputerRelation].[GroupGuid] WHERE [groupguid]='" + SqlText(sComment.Substring(36, 36)) + "'", true);
                        loRow["iCount"] = Convert.ToInt32(dt.Rows[0][0]);
                    }
                    catch
                    {
                    }



                }
                else if (sPackageType == "f8db92ee-948f-4c1e-9972-69c4d5a0e4b9")
                {
                    //Blacklist count

                    try
                    {
                        // Uses the same scheme for the other fixed type, but counts the user
                        // relations of the group whose GUID sits at characters 36 to 71 of
                        // sPackagNote.
                        DataTable dt = loDB.GetDataTable("SELECT COUNT([trc_rawLDAPGroupUserRelation].[Id]) FROM [trc_rawLDAPGroupUserRelation] JOIN [trc_rawLDAPGroup] ON [trc_rawLDAPGroup].[ObjectGuid]=[trc_rawLDAPGroupUserRelation].[GroupGuid] WHERE [groupguid]='" + SqlText(sPackagNote.Substring(36, 36)) + "'", true);
                        loRow["iCount"] = Convert.ToInt32(dt.Rows[0][0]);
                    }
                    catch
                    {
                    }


                }


            }

            // Only the in-memory copies are disposed; the named product tables in the database are
            // left as they are.
            loCodeTmpProduct.Dispose();
            loCodeTmpProductFull.Dispose();

            // The isolation level is restored before disconnecting, as in the unmanaged method.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
        }

        /// <summary>
        /// Returns a flat table that describes a two-level tree for one computer: class rows have
        /// no ParentId, and device rows point to a class Id. iOS computers get a fixed tree derived
        /// from the MDM product name, and all others get one built from the recorded drivers. The
        /// result is then filtered, sorted by Text and given HTML display columns.
        /// </summary>
        public System.Data.DataTable GetTracesDriverTableForPC(string lsComputerId, string lsConnectionString, string lsApplicationPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.Connected = true;

            DataTable loTableOS;
            loTableOS = loDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [Id]='" + SqlText(lsComputerId) + "'", true);

            string sOS;
            sOS = "";
            // If several rows match, the last one's OperatingSystem wins. If none match, sOS stays
            // "" and the non-iOS branch is taken.
            foreach(DataRow loTemp in loTableOS.Rows)
            {
                sOS = loTemp["OperatingSystem"].ToString();
            }

            System.Data.DataTable loCodeTmpDriver =new System.Data.DataTable();
            loCodeTmpDriver.Columns.Add("Id", typeof(string));
            loCodeTmpDriver.Columns.Add("ParentId", typeof(string));
            loCodeTmpDriver.Columns.Add("Type", typeof(string));
            loCodeTmpDriver.Columns.Add("Text", typeof(string));
            loCodeTmpDriver.Columns.Add("sImage", typeof(string));

            //
            // ios devive driver list
            //
            if (sOS.ToString().ToLower() == "ios") {
                // The MAC of the first NIC joined to the computer is reformatted into
                // colon-separated pairs before it is compared with WiFiMac, so 0011AABBCCDD
                // becomes 00:11:AA:BB:CC:DD. A value shorter than 12 characters makes Substring
                // throw, and the raw value is kept.
                string macAddress ="";
                try {
                    foreach (DataRow loRow in loDB.GetDataTable("SELECT TOP(1) * FROM [trc_Computer] JOIN [pe_nic] ON [pe_nic].[host_id]=[trc_Computer].[Id] WHERE [trc_Computer].[Id]='" + SqlText(lsComputerId) + "'", true).Rows) {
                        macAddress = loRow["MacAddress"].ToString();
                        try {
                            macAddress = macAddress.Substring(0, 2) + ":" + macAddress.Substring(2, 2) + ":" + macAddress.Substring(4, 2) + ":" + macAddress.Substring(6, 2) + ":" + macAddress.Substring(8, 2) + ":" + macAddress.Substring(10, 2);
                        } catch {
                        }
                    }
                } catch {
                }
                


                string strLongPhoneID;
                //query Host/System

                strLongPhoneID = "";
                // ProductName is cut at its first comma, so "iPhone5,2" gives "iPhone5". Without a
                // comma, IndexOf returns -1, Substring throws, and the full name stays. A
                // ProductName ending in "5" gets " Mini" appended, so "iPad2,5" gives "iPad2
                // Mini". With no matching device, strLongPhoneID stays "".
                foreach (DataRow loDataRow in loDB.GetDataTable("SELECT TOP(1) * FROM [trc_rawMDMDevices] WHERE [WiFiMac]='" + SqlText(macAddress) + "'", true).Rows) {
                    strLongPhoneID = loDataRow["ProductName"].ToString();
                    try {
                        strLongPhoneID = strLongPhoneID.Substring(0, strLongPhoneID.IndexOf(","));
                    } catch {
                    }
                    try
                    {
                        if (loDataRow["ProductName"].ToString().EndsWith("5"))
                        {
                            strLongPhoneID += " Mini";
                        }
                    }
                    catch
                    {
                    }



                }
                //System guid foe system entry
                System.Guid loGUID;
                // Each class row gets a new GUID string as its Id, and its device rows carry that
                // same string as ParentId; this is what links the two levels.
                loGUID = Guid.NewGuid();
                string strGUID1;
                strGUID1 = loGUID.ToString();

                //System
                DataRow loRowCodeTmp = loCodeTmpDriver.NewRow();
                loRowCodeTmp["id"] = strGUID1;
                loRowCodeTmp["ParentId"] = System.DBNull.Value;
                loRowCodeTmp["Type"] = "class";
                loRowCodeTmp["Text"] = "System";
                loRowCodeTmp["sImage"] = "driver_system_256.png";
                loCodeTmpDriver.Rows.Add(loRowCodeTmp);

                // code driver
                loRowCodeTmp = loCodeTmpDriver.NewRow();
                loRowCodeTmp["id"] = Guid.NewGuid();
                loRowCodeTmp["ParentId"] = strGUID1;
                loRowCodeTmp["Type"] = "device";
                loRowCodeTmp["Text"] = strLongPhoneID;
                loRowCodeTmp["sImage"] = "driver_system_256.png";
                loCodeTmpDriver.Rows.Add(loRowCodeTmp);

                // CPU
                loGUID = Guid.NewGuid();
                strGUID1 = loGUID.ToString();

                //System
                loRowCodeTmp = loCodeTmpDriver.NewRow();
                loRowCodeTmp["id"] = strGUID1;
                loRowCodeTmp["ParentId"] = System.DBNull.Value;
                loRowCodeTmp["Type"] = "class";
                loRowCodeTmp["Text"] = "CPU";
                loRowCodeTmp["sImage"] = "driver_processor_256.png";
                loCodeTmpDriver.Rows.Add(loRowCodeTmp);

                // code driver
                loRowCodeTmp = loCodeTmpDriver.NewRow();
                loRowCodeTmp["id"] = Guid.NewGuid();
                loRowCodeTmp["ParentId"] = strGUID1;
                loRowCodeTmp["Type"] = "device";

                // The CPU text is chosen from the lower-cased product id. Anything not listed,
                // including names with " Mini" appended and an empty id, falls through to "A5".
                switch (strLongPhoneID.ToLower())
                {
                    case "iphone":
                    case "iphone3":
                    case "iphone3g":
                        loRowCodeTmp["Text"] = "Samsung 32-bit RISC ARM";
                        break;
                    case "iphone4":
                        loRowCodeTmp["Text"] = "A4";
                        break;
                    case "iphone4s":
                        loRowCodeTmp["Text"] = "A5";
                        break;
                    case "iphone5":
                        loRowCodeTmp["Text"] = "A6";
                        break;
                    case "iphone5s":
                        loRowCodeTmp["Text"] = "A7";
                        break;
                    case "iphone6":
                        loRowCodeTmp["Text"] = "A8";
                        break;
                    case "ipad1":
                        loRowCodeTmp["Text"] = "A4";
                        break;
                    case "ipad2":
                    case "ipad3":
                        loRowCodeTmp["Text"] = "A5";
                        break;
                    case "ipad4":
                        loRowCodeTmp["Text"] = "A6";
                        break;
                    case "ipad5":
                        loRowCodeTmp["Text"] = "A7";
                        break;
                    case "ipad6":
                        loRowCodeTmp["Text"] = "A8";
                        break;
                    default:
                        loRowCodeTmp["Text"] = "A5";
                        break;
                }

                loRowCodeTmp["sImage"] = "driver_processor_256.png";
                loCodeTmpDriver.Rows.Add(loRowCodeTmp);

                // Every product id except "ipad1" also gets an Imaging Devices class with one
                // Camera device under it.
                if (strLongPhoneID.ToLower() != "ipad1")
                {
                    loGUID = Guid.NewGuid();
                    strGUID1 = loGUID.ToString();

                    //System
                    loRowCodeTmp = loCodeTmpDriver.NewRow();
                    loRowCodeTmp["id"] = strGUID1;
                    loRowCodeTmp["ParentId"] = System.DBNull.Value;
                    loRowCodeTmp["Type"] = "class";
                    loRowCodeTmp["Text"] = "Imaging Devices";
                    loRowCodeTmp["sImage"] = "driver_image_256.png";
                    loCodeTmpDriver.Rows.Add(loRowCodeTmp);

                    // code driver
                    loRowCodeTmp = loCodeTmpDriver.NewRow();
                    loRowCodeTmp["id"] = Guid.NewGuid();
                    loRowCodeTmp["ParentId"] = strGUID1;
                    loRowCodeTmp["Type"] = "device";
                    loRowCodeTmp["Text"] = "Camera";
                    loRowCodeTmp["sImage"] = "driver_image_256.png";
                    loCodeTmpDriver.Rows.Add(loRowCodeTmp);
                }
            }
            //
            // windows devive driver list
            //
            else
            {
                // Only this branch switches the session to READ UNCOMMITTED.
                loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

                System.Data.DataTable loTable;


                // Class Ids are built as '{' + class_id + '}'. Only classes with at least one
                // trc_rawDriver row for the braced computer id are returned.
                loTable = loDB.GetDataTable("select '{' + CONVERT(nvarchar(36),  [class_id])  + '}' [Id], CONVERT(nvarchar(36),NULL) [ParentId], 'class' [Type], [sClassTitle] [Text], [sClassImage] [sImage] from trc_CodeDriverClass WHERE (SELECT TOP(1) [computerid] FROM trc_rawDriver WHERE [computerid]='{" + SqlText(lsComputerId) + "}' AND [ClassGuid]=[class_id]) IS NOT NULL", true);

                // The trace lines, the SQL text and the row count logged here are diagnostics
                // only; the logged SQL text is not executed.
                ClueLog.log("tracepoint 123", ClueLogLevel._2_INFO, "", "", false);

                ClueLog.log("select '{' + CONVERT(nvarchar(36),  [class_id])  + '}' [Id], CONVERT(nvarchar(36),NULL) [ParentId], 'class' [Type], [sClassTitle] [Text], [sClassImage] [sImage] from trc_CodeDriverClass WHERE (SELECT TOP(1) [computerid] FROM trc_rawDriver WHERE [computerid]='" + lsComputerId + "' AND [ClassGuid]=[class_id]) IS NOT NULL", ClueLogLevel._2_INFO, "", "", false);
                
                int lnRows = loCodeTmpDriver.Rows.Count;
                ClueLog.log(lnRows.ToString(), ClueLogLevel._2_INFO, "", "", false);

                    // Class rows are copied with the icon name switched from the _16 variant to
                    // the _256 variant, so "x_16.png" becomes "x_256.png".
                    foreach (DataRow loRow in loTable.Rows)
                    {
                    DataRow loRowCodeTmp = loCodeTmpDriver.NewRow();
                    loRowCodeTmp["Id"] = loRow["Id"].ToString();
                    loRowCodeTmp["ParentId"] = System.DBNull.Value;
                    loRowCodeTmp["Type"] = "class";
                    loRowCodeTmp["Text"] = loRow["Text"].ToString();
                    loRowCodeTmp["sImage"] = loRow["sImage"].ToString().Replace("_16", "_256");
                    loCodeTmpDriver.Rows.Add(loRowCodeTmp);
                }

                ClueLog.log("tracepoint 456", ClueLogLevel._2_INFO, "", "", false);

                ClueLog.log("select '{' + CONVERT(nvarchar(36),  [class_id])  + '}' [Id], CONVERT(nvarchar(36),NULL) [ParentId], 'class' [Type], [sClassTitle] [Text], [sClassImage] [sImage] from trc_CodeDriverClass WHERE (SELECT TOP(1) [computerid] FROM trc_rawDriver WHERE [computerid]='" + lsComputerId + "' AND [ClassGuid]=[class_id]) IS NOT NULL", ClueLogLevel._2_INFO, "", "", false);

                lnRows = loCodeTmpDriver.Rows.Count;
                ClueLog.log(lnRows.ToString(), ClueLogLevel._2_INFO, "", "", false);


                // Working devices take their classguid, upper-cased, as ParentId, and their icon
                // comes from the class whose braced class_id equals that value. The Id generated
                // in SQL is replaced below by a new GUID created in C#.
                loTable = loDB.GetDataTable("select '{' + CONVERT(nvarchar(36),NEWID()) + '}' [Id], UPPER(CONVERT(nvarchar(38),[classguid])) [ParentId], 'device' [Type], [Name] [Text], (SELECT TOP(1) [sClassImage] FROM [trc_CodeDriverClass] WHERE '{' + CONVERT(nvarchar(36),[class_id]) + '}'=UPPER(CONVERT(nvarchar(38),[ClassGuid]))) [sImage]  from trc_rawDriver WHERE [computerid]='" + SqlText(lsComputerId) + "' AND Status<>'Error'", true);

                foreach (DataRow loRow in loTable.Rows)
                {
                    DataRow loRowCodeTmp = loCodeTmpDriver.NewRow();
                    loRowCodeTmp["Id"] = Guid.NewGuid().ToString();
                    loRowCodeTmp["ParentId"] = loRow["ParentId"].ToString();
                    loRowCodeTmp["Type"] = "device";
                    loRowCodeTmp["Text"] = loRow["Text"].ToString();
                    loRowCodeTmp["sImage"] = loRow["sImage"].ToString().Replace("_16", "_256");
                    loCodeTmpDriver.Rows.Add(loRowCodeTmp);
                }

                // Error devices are read separately, together with deviceid, so a device without a
                // name can still be shown by its deviceid.
                loTable = loDB.GetDataTable("select '{' + CONVERT(nvarchar(36),NEWID()) + '}' [Id], UPPER(CONVERT(nvarchar(38),[classguid])) [ParentId], 'device' [Type], [Name] [Text], (SELECT TOP(1) [sClassImage] FROM [trc_CodeDriverClass] WHERE '{' + CONVERT(nvarchar(36),[class_id]) + '}'=UPPER(CONVERT(nvarchar(38),[ClassGuid]))) [sImage], [deviceid]  from trc_rawDriver WHERE [computerid]='" + SqlText(lsComputerId) + "' AND Status='Error'", true);
                // The Failed Device class row is added once, on the first error device, so it
                // appears only when at least one device has Status 'Error'. All error devices hang
                // under its fixed Id.
                bool bolCreatedFailedEntry = false;
                foreach (DataRow loRow in loTable.Rows)
                {
                    if (!bolCreatedFailedEntry)
                    {
                        DataRow loRowCodeTmp = loCodeTmpDriver.NewRow();
                        loRowCodeTmp["Id"] = "{b2206dff-7d49-4ecf-8a96-686c452ef135}";
                        loRowCodeTmp["ParentId"] = System.DBNull.Value;
                        loRowCodeTmp["Type"] = "class";
                        loRowCodeTmp["Text"] = "Failed Device";
                        loRowCodeTmp["sImage"] = "";
                        loCodeTmpDriver.Rows.Add(loRowCodeTmp);
                        bolCreatedFailedEntry = true;
                    }
                    DataRow loRowCodeTmp2;
                    loRowCodeTmp2 = loCodeTmpDriver.NewRow();
                    loRowCodeTmp2["Id"] = Guid.NewGuid().ToString();
                    loRowCodeTmp2["ParentId"] = "{b2206dff-7d49-4ecf-8a96-686c452ef135}";
                    loRowCodeTmp2["Type"] = "device";
                    if (loRow["Text"].ToString() != "")
                    {
                        loRowCodeTmp2["Text"] = loRow["Text"].ToString();
                    }
                    else
                    {
                        loRowCodeTmp2["Text"] = loRow["deviceid"].ToString();            
                    }
                    loRowCodeTmp2["sImage"] = loRow["sImage"].ToString().Replace("_16", "_256");
                    loCodeTmpDriver.Rows.Add(loRowCodeTmp2);
                }

            }

            // initial fill driver tree table with class entries        
            System.Data.DataTable loCodeTmpDriver2;

            // Clone copies only the columns, so the filtered rows are added to an empty table with
            // the same schema.
            loCodeTmpDriver2 = loCodeTmpDriver.Clone();

            // Rows are taken sorted by Text. Class rows are always kept, but a device is kept only
            // if its ParentId is non-empty and some row of the unfiltered table has that Id, so
            // devices whose class is missing are dropped.
            foreach (DataRow loRow in loCodeTmpDriver.Select("", "Text ASC"))
            {
                bool bolNode = false;
                if(loRow["Type"].ToString() == "device") {
                    if(loCodeTmpDriver.Select("Id='" + loRow["ParentId"].ToString() + "'").Length!=0 && loRow["ParentId"].ToString()!="") {
                        bolNode = true;
                    }
                } else {
                    bolNode = true;
                }

                if(bolNode) {
                    System.Data.DataRow DataRowTemp = loCodeTmpDriver2.NewRow();
                    foreach(System.Data.DataColumn loCodeCol in loCodeTmpDriver.Columns) {            
                        DataRowTemp[loCodeCol.ColumnName] = loRow[loCodeCol.ColumnName];
                    }
                    loCodeTmpDriver2.Rows.Add(DataRowTemp);
                }
            }

            // The helper columns are added after copying, so every copied row starts with them
            // empty and the loop below fills each one.
            loCodeTmpDriver2.Columns.Add("shelper_image", typeof(string));
            loCodeTmpDriver2.Columns.Add("shelper_text", typeof(string));
            loCodeTmpDriver2.Columns.Add("shelper_parentid", typeof(string));
            foreach (DataRow loRow in loCodeTmpDriver2.Rows) {
                loRow["shelper_parentid"] = loRow["parentid"].ToString();

                // A device with an empty parent gets a fixed class id as its helper parent, while
                // the original ParentId column is left unchanged.
                if (loRow["Type"].ToString() == "device" && loRow["shelper_parentid"].ToString()=="") {
                    loRow["shelper_parentid"] = "{8ECC055D-047F-11D1-A537-0000F8753ED1}";
                }

                loRow["shelper_image"] = loRow["sImage"].ToString().Replace("_16", "_256");

                // Rows with no icon, such as the Failed Device class, fall back to the system
                // icon.
                if(loRow["shelper_image"].ToString()=="") {
                    loRow["shelper_image"]="driver_system_256.png";
                }

                // Builds the display HTML: an img tag pointing to
                // lsApplicationPath/Content/images/<icon>, a non-breaking space, then the text.
                // The icon name is attribute-encoded and the text HTML-encoded, so quotes and
                // angle brackets in them are escaped.
                loRow["shelper_text"] = "<img src=\"" + lsApplicationPath + "/Content/images/" + HttpUtility.HtmlAttributeEncode(loRow["shelper_image"].ToString()) + "\" />&nbsp;" + HttpUtility.HtmlEncode(loRow["Text"].ToString());
            }


            loDB.Connected = false;
            loDB = null;

            // The returned table holds the filtered rows plus the three helper columns; the
            // unfiltered loCodeTmpDriver is not returned.
            return loCodeTmpDriver2;
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' SQL literal; for example, it's
        /// becomes it''s. A null value yields "".
        /// </summary>
        private static string SqlText(string lsValue)
        {
            return lsValue == null ? "" : lsValue.Replace("'", "''");
        }

        /// <summary>
        /// Doubles closing brackets so the value can sit inside [...] as an identifier; for
        /// example, a]b becomes a]]b. A null value yields "".
        /// </summary>
        private static string SqlName(string lsValue)
        {
            return lsValue == null ? "" : lsValue.Replace("]", "]]");
        }

    }
}
