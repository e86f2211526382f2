/*
 * Builds report tables for a client's software from one SQL Server database, and writes two kinds
 * of log lines. GetInstalledTableByLicense turns the contents of one license into rows of
 * computerid, object, softwareid and licensekey. For each package type it picks one source: LDAP
 * group members, license key relations, OS schedules or scanned uninstall registry entries. Host
 * lookups are limited to machines pinged within a day count set per client.
 * GetTracesProductiveSoftware builds one query over software, packages, releases and deployments
 * for one or more clients, filtered by a package-type keyword, then adds a display-name column and
 * can keep just one row per software. Each method opens its own clsDB connection, reads under READ
 * UNCOMMITTED, and sets READ COMMITTED again before disconnecting.
 */
using System;
using System.Linq;
using System.Data;
using System.IO;
using WelraNex;

namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// Returns the targets found for license lsLicenseId within client lsClientId; an unknown
        /// license id gives an empty table with the four columns. Every content row of the license
        /// is crossed with every non-deleted deployment of the same software. A software with two
        /// deployments can therefore add its group, key or OS targets twice; only the registry
        /// branch checks for computers already listed.
        /// </summary>
        public DataTable GetInstalledTableByLicense(string lsLicenseId, string lsConnectionString, string lsClientId)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            // The connection is opened once here and reused by every query below, including the
            // ones inside the nested loops.
            loDB.Connected = true;
            // Dirty reads let these long report queries run without waiting on writers' locks; the
            // level is set back to READ COMMITTED before the connection is closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Default age limit in days for a computer's last ping; the OS and registry branches
            // leave out hosts whose LastPingDate is older.
            int liHostDeadDayMax = 90;

            // A cus_General row named hostdeaddays overrides the default for this client. If
            // several match, the last one that parses wins; a value that is not an integer leaves
            // the previous value in place. For example, sValue 30 gives the filter LastPingDate >
            // dateadd(day,-30,getdate()).
            foreach (DataRow loRow in loDB.GetDataTable("SELECT * FROM [cus_General] WHERE [sName]='hostdeaddays' AND [client_id]='"+EscapeSqlValue(lsClientId)+"'", true).Rows)
            {
                try
                {
                    liHostDeadDayMax = Convert.ToInt32(loRow["sValue"].ToString());
                }
                catch { }
            }

            // computerid holds a computer guid, or a user guid for usergroup rows; object says
            // which kind of id the row carries (computer, computergroup or usergroup).
            DataTable loRetTable = new DataTable();

            loRetTable.Columns.Add("computerid", typeof(string));
            loRetTable.Columns.Add("object", typeof(string));
            loRetTable.Columns.Add("softwareid", typeof(string));
            loRetTable.Columns.Add("licensekey", typeof(string));

            // All non-deleted deployments of this client's software, joined down through package
            // and release, are read once here. They are then filtered in memory for each license
            // content row rather than queried again.
            DataTable loDTPackages = loDB.GetDataTable("SELECT * FROM [pe_package] JOIN [pe_Software] ON [pe_Software].[SoftwareId]=[pe_Package].[softwareid] JOIN [pe_release] ON [pe_release].[packageid]=[pe_package].[packageid] JOIN [pe_deployxml] on [pe_deployxml].[releaseid]=[pe_release].[releaseid] where pe_DeployXML.Deleted<>1 and pe_Release.Deleted<>1 and pe_Software.client_id='"+EscapeSqlValue(lsClientId)+"'", true);

            // Each content row names one software_id of the license. The sKey subquery picks a
            // single key of the license, which every branch except library uses as the licensekey
            // value.
            foreach (DataRow loRow in loDB.GetDataTable("SELECT *, (SELECT TOP(1) [sKey] FROM [pe_license_key] WHERE [pe_license_key].[license_id]=[pe_license].[license_id]) [sKey] FROM [pe_license_content] JOIN [pe_license] on [pe_license].[license_id]=[pe_license_content].[license_id] WHERE [pe_license_content].[license_id]='" + EscapeSqlValue(lsLicenseId) + "'", true).Rows)
            {
                {
                    // DataTable.Select keeps the deployment rows whose softwareid equals this
                    // content row's software_id.
                    foreach (DataRow loRowSoftware in loDTPackages.Select("softwareid='" + loRow["software_id"].ToString() + "'"))
                    {
                        // Any exception for one deployment row ends that row's handling without a
                        // trace, for example a PackageComment shorter than 72 characters in the
                        // group cases. Rows already added for it stay in the table, and the loop
                        // goes on with the next deployment.
                        try
                        {
                            string lsPackageTypeId = loRowSoftware["packagetypeid"].ToString(); 
                        
                            // The two group types read member lists. The third listed type and all
                            // other types each split on whether the content row's licensetype_id
                            // equals the id tested there.
                            switch (lsPackageTypeId)
                            {
                                case "509ebb3a-9e7e-4356-9d2d-1ccff2b1c785":
                                    //dynamic computer group
                                    {
                                        // The group guid is the 36 characters starting at offset
                                        // 36 of PackageComment, so the comment must hold at least
                                        // 72 characters. Every member computer of that LDAP group
                                        // becomes a row.
                                        foreach (DataRow loRow2 in loDB.GetDataTable("SELECT * FROM [trc_rawLDAPGroupComputerRelation] WHERE [GroupGuid]='" + EscapeSqlValue(loRowSoftware["PackageComment"].ToString().Substring(36, 36)) + "'", true).Rows)
                                        { 
                                            DataRow loRetRow=loRetTable.NewRow();
                                            loRetRow["computerid"] = loRow2["computerguid"].ToString();
                                            loRetRow["object"] = "computergroup";
                                            loRetRow["softwareid"] = loRow["software_id"].ToString();
                                            loRetRow["licensekey"] = loRow["sKey"].ToString();
                                            loRetTable.Rows.Add(loRetRow);
                                        }

                                        break;
                                    }
                                case "f8db92ee-948f-4c1e-9972-69c4d5a0e4b9":
                                    //dynamic user group
                                    {
                                        // Same offset rule as the computer group case; each user
                                        // guid of the group goes into the computerid column,
                                        // marked usergroup.
                                        foreach (DataRow loRow2 in loDB.GetDataTable("SELECT * FROM [trc_rawLDAPGroupUserRelation] WHERE [GroupGuid]='" + EscapeSqlValue(loRowSoftware["PackageComment"].ToString().Substring(36, 36)) + "'", true).Rows)
                                        {
                                            DataRow loRetRow = loRetTable.NewRow();
                                            loRetRow["computerid"] = loRow2["userguid"].ToString();
                                            loRetRow["object"] = "usergroup";
                                            loRetRow["softwareid"] = loRow["software_id"].ToString();
                                            loRetRow["licensekey"] = loRow["sKey"].ToString();
                                            loRetTable.Rows.Add(loRetRow);
                                        }
                                        break;
                                    }
                                case "9ec362a5-e60c-44b0-a9cc-bf70ea84ba30":
                                    // For this license type, targets come from explicit key
                                    // assignments; any other license type goes to the schedule
                                    // lookup in the else branch.
                                    if (loRow["licensetype_id"].ToString() == "d0bc63c8-7415-4eac-a110-a58a830c852e")
                                    {
                                        //library
                                        {
                                            // Joins each key of the license to its relation rows,
                                            // giving one row per key and computer. Unlike the
                                            // other branches, licensekey here is that row's own
                                            // key, not the single key picked for the license.
                                            foreach (DataRow loRow2 in loDB.GetDataTable("select * from pe_license_key join pe_license_key_relation on pe_license_key_relation.license_key=pe_license_key.table_id where pe_license_key.license_id='" + EscapeSqlValue(loRow["license_id"].ToString()) + "' ", true).Rows)
                                            {
                                                DataRow loRetRow = loRetTable.NewRow();
                                                loRetRow["computerid"] = loRow2["computerid"].ToString();
                                                loRetRow["object"] = "computer";
                                                loRetRow["softwareid"] = loRow["software_id"].ToString();
                                                loRetRow["licensekey"] = loRow2["sKey"].ToString();
                                                loRetTable.Rows.Add(loRetRow);
                                            }
                                        }
                                        break;
                                    }
                                    else
                                    {
                                        //os
                                        {
                                            // Reads every package of the software; each package's
                                            // PackageComment is then matched as an OS title
                                            // against pe_os.
                                            foreach (DataRow loRow2 in loDB.GetDataTable("select * from pe_Software join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID where pe_Software.SoftwareId='" + EscapeSqlValue(loRow["software_id"].ToString()) + "'", true).Rows)
                                            {
                                                // Collects the host of every schedule for that OS on
                                                // a non-deleted computer of this client that pinged
                                                // within liHostDeadDayMax days. A host with several
                                                // matching schedules yields several rows, since no
                                                // duplicate check runs here.
                                                foreach (DataRow loRow3 in loDB.GetDataTable("select * from pe_schedule join pe_os on pe_os.os_id=pe_schedule.os_id join trc_Computer on trc_Computer.id=pe_schedule.host_id WHERE pe_os.ostitle='" + EscapeSqlValue(loRow2["PackageComment"].ToString()) + "' AND trc_Computer.clientid='" + EscapeSqlValue(lsClientId) + "' AND (trc_Computer.deleted is null or trc_computer.deleted=0)  AND LastPingDate>dateadd(day,-"+liHostDeadDayMax.ToString()+",getdate())", true).Rows)
                                                {
                                                    DataRow loRetRow = loRetTable.NewRow();
                                                    loRetRow["computerid"] = loRow3["host_id"].ToString();
                                                    loRetRow["object"] = "computer";
                                                    loRetRow["softwareid"] = loRow["software_id"].ToString();
                                                    loRetRow["licensekey"] = loRow["sKey"].ToString();
                                                    loRetTable.Rows.Add(loRetRow);
                                                }
                                            }
                                        }
                                        break;
                                    }
                                default:
                                    // Same license-type test and key-assignment lookup as in the
                                    // case above, applied to all remaining package types.
                                    if (loRow["licensetype_id"].ToString() == "d0bc63c8-7415-4eac-a110-a58a830c852e")
                                    {
                                        //library
                                        {
                                            foreach (DataRow loRow2 in loDB.GetDataTable("select * from pe_license_key join pe_license_key_relation on pe_license_key_relation.license_key=pe_license_key.table_id where pe_license_key.license_id='" + EscapeSqlValue(loRow["license_id"].ToString()) + "' ", true).Rows)
                                            {
                                                DataRow loRetRow = loRetTable.NewRow();
                                                loRetRow["computerid"] = loRow2["computerid"].ToString();
                                                loRetRow["object"] = "computer";
                                                loRetRow["softwareid"] = loRow["software_id"].ToString();
                                                loRetRow["licensekey"] = loRow2["sKey"].ToString();
                                                loRetTable.Rows.Add(loRetRow);
                                            }
                                        }
                                        break;
                                    }
                                    else
                                    {
                                        //software
                                        {
                                            //assume all people have scanned their PC in the reporting period...

                                            foreach (DataRow loRow3 in loDB.GetDataTable("select [computerid] from trc_rawRegistry join trc_Computer on trc_rawRegistry.ComputerId=trc_Computer.Id where (KeyPath = 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + EscapeSqlValue(loRowSoftware["UninstallKey"].ToString()) + "' OR KeyPath = 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + EscapeSqlValue(loRowSoftware["UninstallKey"].ToString()) + "') and trc_rawregistry.[Name]='DisplayName' and ClientId='" + EscapeSqlValue(lsClientId) + "' and (trc_Computer.Deleted<>1 or trc_Computer.Deleted is null)  AND LastPingDate>dateadd(day,-" + liHostDeadDayMax.ToString() + ",getdate())", true).Rows)
                                            {
                                                // Matches come from a scanned DisplayName value
                                                // under the package's UninstallKey, in either the
                                                // native or the Wow6432Node Uninstall hive, on live
                                                // computers of this client. A computer is added only
                                                // if its id is not yet anywhere in the result table,
                                                // so one added earlier for another content row,
                                                // deployment or branch is skipped.
                                                if (loRetTable.Select("computerid='" + loRow3["computerid"].ToString() + "'").Length == 0)
                                                {
                                                    DataRow loRetRow = loRetTable.NewRow();
                                                    loRetRow["computerid"] = loRow3["computerid"].ToString();
                                                    loRetRow["object"] = "computer";
                                                    loRetRow["softwareid"] = loRow["software_id"].ToString();
                                                    loRetRow["licensekey"] = loRow["sKey"].ToString();
                                                    loRetTable.Rows.Add(loRetRow);
                                                }
                                            }

                                            //and ARPversions
                                            foreach (DataRow loRow4 in loDB.GetDataTable("select * from pe_arp WHERE packageid='"+EscapeSqlValue(loRowSoftware["packageid"].ToString())+"'", true).Rows)
                                            {
                                                // For each pe_arp entry of the package, ARPText is
                                                // compared with LIKE against DisplayName values
                                                // under any Uninstall subkey in either hive. This
                                                // finds computers whose entry sits under another key
                                                // but shows a matching name; the same check on
                                                // computers already listed follows.
                                                foreach (DataRow loRow3 in loDB.GetDataTable("select [computerid] from trc_rawRegistry join trc_Computer on trc_rawRegistry.ComputerId=trc_Computer.Id where (KeyPath LIKE 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%' OR KeyPath LIKE 'HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%') and trc_rawregistry.[Name]='DisplayName' and trc_rawregistry.[Value] LIKE '" + EscapeSqlValue(loRow4["ARPText"].ToString()) + "' and ClientId='" + EscapeSqlValue(lsClientId) + "' and (trc_Computer.Deleted<>1 or trc_Computer.Deleted is null)  AND LastPingDate>dateadd(day,-" + liHostDeadDayMax.ToString() + ",getdate())", true).Rows)
                                                {
                                                    if (loRetTable.Select("computerid='" + loRow3["computerid"].ToString() + "'").Length == 0)
                                                    {
                                                        DataRow loRetRow = loRetTable.NewRow();
                                                        loRetRow["computerid"] = loRow3["computerid"].ToString();
                                                        loRetRow["object"] = "computer";
                                                        loRetRow["softwareid"] = loRow["software_id"].ToString();
                                                        loRetRow["licensekey"] = loRow["sKey"].ToString();
                                                        loRetTable.Rows.Add(loRetRow);
                                                    }
                                                }
                                            }


                                        }
                                        break;
                                    }
                            }
                        }
                        catch { }
                    }
                }
            }

            // Restores the default isolation level on this connection before closing it.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            return loRetTable;
        }


        /// <summary>
        /// Lists deployments of software for one or more clients, sorted by manufacturer, product
        /// and version, with a display name in shelper_software. lsMultiClientId is a
        /// semicolon-separated list, lsPackageType picks the filter below, and lbIncludeInternalId
        /// is passed on to the name builder.
        /// </summary>
        public DataTable GetTracesProductiveSoftware(string lsConnectionString, string lsMultiClientId, string lsPackageType, bool lbIncludeInternalId)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsClientIdSQL = "";

            // Each non-empty id adds one OR-ed equality; empty pieces from doubled or trailing
            // semicolons are skipped. For example, "a;;b;" gives [pe_software].[client_id]='a' OR
            // [pe_software].[client_id]='b' OR .
            foreach (string lsClientId in lsMultiClientId.Split(Convert.ToChar(";")))
            {
                if (lsClientId!="")
                {
                    lsClientIdSQL = lsClientIdSQL + "[pe_software].[client_id]='" + EscapeSqlValue(lsClientId) + "' OR ";
                }
            }

            // Cutting three characters drops the final "OR " but keeps its leading space, which
            // does no harm inside the parentheses added later.
            if (lsClientIdSQL.EndsWith(" OR "))
            {
                lsClientIdSQL = lsClientIdSQL.Substring(0, lsClientIdSQL.Length - 3);
            }

            string lsSQL = "";
            
            lsSQL += "select [product], [version], [ManufacturerTitle], [pe_Package].[packageid], [pe_deployxml].[deployid], pe_Release.releaseid, pe_software.softwareid, pe_software.OriginalSoftwareID, [pe_Architecture].Title, [pe_Package].[packageTypeId], [ReleaseName], ";
            // Each subquery column takes TOP(1), so a row gets at most one language abbreviation
            // with a trailing space (trimmed later), one internalid value and one client name.
            lsSQL += "(select TOP(1) COALESCE(Abbreviation + ' ', '') from pe_PackageLanguages join pe_language on pe_language.language_id=pe_PackageLanguages.LanguageID where pe_PackageLanguages.PackageID = pe_Package.PackageID) [sLanguages], ";
            lsSQL += "(select top(1) [Value] from pe_ReleaseMeta where [name]='internalid' and pe_ReleaseMeta.ReleaseId=pe_Release.ReleaseId) [InternalId], ";
            lsSQL += "(select top(1) [sName] from cus_Clients where cus_Clients.[client_id]=[pe_Software].[client_id]) [sClientName], ";
            // published is not null when the deployment has a release entry with one of three
            // statuses in a collection of one specific type; the column only reports this and does
            // not filter.
            lsSQL += "(SELECT TOP(1) [tableid] from [pe_deployxmlrelease] JOIN pe_Collection ON pe_Collection.CollectionId=pe_deployxmlrelease.collectionid where [pe_deployxmlrelease].[deployid]=[pe_deployxml].[deployid] AND ([pe_deployxmlrelease].[statusid]='a236799e-30b4-4de8-81a3-d0dcb50ece24' OR [pe_deployxmlrelease].[statusid]='e87d986b-7c9b-4a2e-8bb9-ba7e5ea33845'  OR [pe_deployxmlrelease].[statusid]='cda38753-b974-4633-8881-9791a8d5c922') AND pe_collection.collectiontypeid='af62c891-f5b4-46a4-a6c7-b8d73458cbc0') [published] ";

            lsSQL += "from [pe_software] ";
            lsSQL += "join [pe_manufacturer] on [pe_manufacturer].[manufacturerid]=[pe_software].[Manufacturerid] ";
            lsSQL += "join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID ";
            lsSQL += "join pe_Release on pe_Release.PackageID=pe_Package.PackageID ";
            lsSQL += "join [pe_deployxml] on [pe_deployxml].[releaseid]=[pe_release].[releaseid] ";
            lsSQL += "join pe_Architecture on pe_Architecture.ArchitectureID=pe_Package.ArchitectureID ";
            lsSQL += "where ";
            // A deleted flag counts as not deleted when it is 0 or NULL.
            lsSQL += "([pe_release].[deleted]=0 or pe_release.deleted is null) AND ([pe_package].[deleted]=0 or pe_Package.deleted is null) AND ";
            // The client clause is wrapped in parentheses so its ORs stay apart from the ANDs
            // around it.
            lsSQL += "(" + lsClientIdSQL + ") AND ";


            // Every branch appends conditions ending in "AND ", which the trim after the switch
            // removes. The GroupType=0 subquery keeps packages whose type has GroupType 0 in
            // pe_PackageType.
            switch (lsPackageType)
            {
                case "manual":
                    lsSQL += "pe_Package.PackageTypeID='074f1e15-eb41-4994-8f78-70e7e0578a2b' AND ";
                    break;
                case "script":
                    lsSQL += "pe_Package.PackageTypeID='6bc9a4c6-11a7-4a76-8698-a0f5aa7d4401' AND ";
                    break;
                // Here the published test accepts a fourth status besides the three used by the
                // published column.
                case "installrobot":
                    lsSQL += "(select top(1) PackageTypeID from pe_PackageType where pe_PackageType.PackageTypeID=pe_Package.PackageTypeID and GroupType=0) IS NOT NULL AND ";
                    lsSQL += "(SELECT TOP(1) [tableid] from [pe_deployxmlrelease] JOIN pe_Collection ON pe_Collection.CollectionId=pe_deployxmlrelease.collectionid where [pe_deployxmlrelease].[deployid]=[pe_deployxml].[deployid] AND ([pe_deployxmlrelease].[statusid]='a236799e-30b4-4de8-81a3-d0dcb50ece24' OR [pe_deployxmlrelease].[statusid]='e87d986b-7c9b-4a2e-8bb9-ba7e5ea33845'  OR [pe_deployxmlrelease].[statusid]='cda38753-b974-4633-8881-9791a8d5c922' or [pe_deployxmlrelease].[statusid]='588fd280-9d54-4708-8354-30e4f7f9ecb5') AND pe_collection.collectiontypeid='af62c891-f5b4-46a4-a6c7-b8d73458cbc0') IS NOT NULL AND ";                    
                    break;
                case "library":
                // libraryslim shares this filter and differs only in the per-software reduction
                // after the query.
                case "libraryslim":
                    lsSQL += "((select top(1) PackageTypeID from pe_PackageType where pe_PackageType.PackageTypeID=pe_Package.PackageTypeID and GroupType=0) IS NOT NULL OR pe_Package.PackageTypeID='9ec362a5-e60c-44b0-a9cc-bf70ea84ba30') AND ";
                    break;
                // Keeps published packages that pass the GroupType test or have the extra type,
                // plus any package of the manual type, whether published or not.
                case "manualanddeployable":
                    lsSQL += "((((select top(1) PackageTypeID from pe_PackageType where pe_PackageType.PackageTypeID=pe_Package.PackageTypeID and GroupType=0) IS NOT NULL OR pe_Package.PackageTypeID='9ec362a5-e60c-44b0-a9cc-bf70ea84ba30') AND ";
                    lsSQL += "(SELECT TOP(1) [tableid] from [pe_deployxmlrelease] JOIN pe_Collection ON pe_Collection.CollectionId=pe_deployxmlrelease.collectionid where [pe_deployxmlrelease].[deployid]=[pe_deployxml].[deployid] AND ([pe_deployxmlrelease].[statusid]='a236799e-30b4-4de8-81a3-d0dcb50ece24' OR [pe_deployxmlrelease].[statusid]='e87d986b-7c9b-4a2e-8bb9-ba7e5ea33845'  OR [pe_deployxmlrelease].[statusid]='cda38753-b974-4633-8881-9791a8d5c922') AND pe_collection.collectiontypeid='af62c891-f5b4-46a4-a6c7-b8d73458cbc0') IS NOT NULL) OR pe_Package.PackageTypeID='074f1e15-eb41-4994-8f78-70e7e0578a2b') AND ";
                    break;
                // As in the case above, with one more package type accepted without the published
                // test.
                case "manualanddeployableandgarbage":
                    lsSQL += "((((select top(1) PackageTypeID from pe_PackageType where pe_PackageType.PackageTypeID=pe_Package.PackageTypeID and GroupType=0) IS NOT NULL OR pe_Package.PackageTypeID='9ec362a5-e60c-44b0-a9cc-bf70ea84ba30') AND ";
                    lsSQL += "(SELECT TOP(1) [tableid] from [pe_deployxmlrelease] JOIN pe_Collection ON pe_Collection.CollectionId=pe_deployxmlrelease.collectionid where [pe_deployxmlrelease].[deployid]=[pe_deployxml].[deployid] AND ([pe_deployxmlrelease].[statusid]='a236799e-30b4-4de8-81a3-d0dcb50ece24' OR [pe_deployxmlrelease].[statusid]='e87d986b-7c9b-4a2e-8bb9-ba7e5ea33845'  OR [pe_deployxmlrelease].[statusid]='cda38753-b974-4633-8881-9791a8d5c922') AND pe_collection.collectiontypeid='af62c891-f5b4-46a4-a6c7-b8d73458cbc0') IS NOT NULL) OR pe_Package.PackageTypeID='074f1e15-eb41-4994-8f78-70e7e0578a2b' or pe_Package.PackageTypeID='6F3DC853-213A-4730-83EC-42267E234AE3') AND ";
                    break;
                // GroupType 0 packages only, without the extra type, and they must be published.
                case "deployablenoos":
                    lsSQL += "((select top(1) PackageTypeID from pe_PackageType where pe_PackageType.PackageTypeID=pe_Package.PackageTypeID and GroupType=0) IS NOT NULL) AND ";
                    lsSQL += "(SELECT TOP(1) [tableid] from [pe_deployxmlrelease] JOIN pe_Collection ON pe_Collection.CollectionId=pe_deployxmlrelease.collectionid where [pe_deployxmlrelease].[deployid]=[pe_deployxml].[deployid] AND ([pe_deployxmlrelease].[statusid]='a236799e-30b4-4de8-81a3-d0dcb50ece24' OR [pe_deployxmlrelease].[statusid]='e87d986b-7c9b-4a2e-8bb9-ba7e5ea33845'  OR [pe_deployxmlrelease].[statusid]='cda38753-b974-4633-8881-9791a8d5c922') AND pe_collection.collectiontypeid='af62c891-f5b4-46a4-a6c7-b8d73458cbc0') IS NOT NULL AND ";                    
                    break;
                // GroupType 0 packages only, with no published test.
                case "all":
                    lsSQL += "((select top(1) PackageTypeID from pe_PackageType where pe_PackageType.PackageTypeID=pe_Package.PackageTypeID and GroupType=0) IS NOT NULL) AND ";
                    break;
                // Any other keyword, null included, gets the default filter: GroupType 0 or the
                // extra type, and published.
                default:
                    lsSQL += "((select top(1) PackageTypeID from pe_PackageType where pe_PackageType.PackageTypeID=pe_Package.PackageTypeID and GroupType=0) IS NOT NULL OR pe_Package.PackageTypeID='9ec362a5-e60c-44b0-a9cc-bf70ea84ba30') AND ";
                    lsSQL += "(SELECT TOP(1) [tableid] from [pe_deployxmlrelease] JOIN pe_Collection ON pe_Collection.CollectionId=pe_deployxmlrelease.collectionid where [pe_deployxmlrelease].[deployid]=[pe_deployxml].[deployid] AND ([pe_deployxmlrelease].[statusid]='a236799e-30b4-4de8-81a3-d0dcb50ece24' OR [pe_deployxmlrelease].[statusid]='e87d986b-7c9b-4a2e-8bb9-ba7e5ea33845'  OR [pe_deployxmlrelease].[statusid]='cda38753-b974-4633-8881-9791a8d5c922') AND pe_collection.collectiontypeid='af62c891-f5b4-46a4-a6c7-b8d73458cbc0') IS NOT NULL AND ";                    
                    break;
            }

            // Removes the trailing "AND " left by the last condition, so "... IS NOT NULL AND "
            // becomes "... IS NOT NULL " and GROUP BY follows after the space.
            lsSQL = lsSQL.Substring(0, lsSQL.Length-4);

            // The grouping lists every plain selected column plus client_id, so identical joined
            // rows collapse into one, and the subquery columns are worked out per group.
            lsSQL += "GROUP BY [product], [version], [ManufacturerTitle], [deployid], [pe_Package].[packageid], [pe_Release].[ReleaseId], [pe_software].[softwareid], [pe_Architecture].Title, [pe_Package].[packageTypeId], [ReleaseName], [pe_Software].[client_id], [pe_Software].[OriginalSoftwareid] ";                        
            lsSQL += "order by ManufacturerTitle asc, Product asc, Version asc";

            DataTable loDTReturn = loDB.GetDataTable(lsSQL, true);
            // The full statement is logged at info level after the query has run.
            ClueLog.log("gettracesproductivesoftware: "+lsSQL, ClueLogLevel._2_INFO, "", "", false);

            // Added after loading so each row can hold the name built from manufacturer, product,
            // version, release name, lower-cased architecture title, trimmed languages, package
            // type and, when asked for, the internal id.
            loDTReturn.Columns.Add("shelper_software", typeof(string));
            clsString loString = new clsString();

            foreach (DataRow loRow in loDTReturn.Rows)
            {
                loRow["shelper_software"] = loString.GetSoftwareName(loRow["ManufacturerTitle"].ToString(), loRow["Product"].ToString(), loRow["Version"].ToString(), loRow["ReleaseName"].ToString(), loRow["Title"].ToString().ToLower(), loRow["sLanguages"].ToString().Trim(), loRow["packagetypeid"].ToString(), lbIncludeInternalId, loRow["internalid"].ToString());
            }

            // Clone copies the columns, shelper_software included, but no rows; rows are then
            // copied value by value, matched by column name.
            DataTable loRetTable = loDTReturn.Clone();
            foreach (DataRow loRow in loDTReturn.Rows) {
                bool lbAdd = true;
                // For libraryslim, only the first row of each softwareid in the query's sort order
                // is kept; every other keyword keeps all rows.
                if (lsPackageType == "libraryslim") {
                    lbAdd = false;
                    if (loRetTable.Select("softwareid='" + loRow["softwareid"].ToString() + "'").Length==0) {
                        lbAdd = true;
                    }
                       
                }
                if (lbAdd == true) {
                    DataRow loAddRow = loRetTable.NewRow();
                    foreach (DataColumn ccol in loDTReturn.Columns)
                    {
                        loAddRow[ccol.ColumnName] = loRow[ccol.ColumnName];
                    }
                    loRetTable.Rows.Add(loAddRow);
                }

        }

            // Restores the default isolation level before the connection is closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            return loRetTable;
        }


        /// <summary>
        /// Hands the message and level (info by default) to ClueLog, together with a reportZ.log
        /// path under %temp%.
        /// </summary>
        internal static void writeToLogFile(string logMessage, ClueLogLevel logLevel = ClueLogLevel._2_INFO)
        {
            ClueLog.log(logMessage, logLevel, "%temp%\\reportZ.log", "", false);
        }

        /// <summary>
        /// Writes a timestamped line to reportX.log in the temp folder directly, without going
        /// through ClueLog.
        /// </summary>
        internal static void writeToLogFileX(string logMessage, ClueLogLevel logLevel = ClueLogLevel._2_INFO)
        {
            string sLogFormat = string.Empty;

            // %temp% is expanded from the process environment here, so the path points into the
            // folder named by that variable.
            string sPathName = System.Environment.ExpandEnvironmentVariables("%temp%\\reportX.log");

            // The line is the local time in the current culture's default format, a colon, a
            // space, then the message.
            sLogFormat = string.Format("{0}: {1}", DateTime.Now, logMessage);

            // Failures to open or write the file are ignored and do not reach the caller.
            try
            {
                StreamWriter oStreamWriter;

                // A missing file is created and an existing one is appended to; each call opens
                // and closes the file once.
                if (!File.Exists(sPathName))
                {
                    oStreamWriter = new StreamWriter(sPathName);
                }
                else
                {
                    oStreamWriter = File.AppendText(sPathName);
                }

                oStreamWriter.WriteLine(sLogFormat);
                oStreamWriter.Close();            
            }
            catch { }
        }

    }
}
