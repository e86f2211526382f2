/*
 * Looks up deploy ids for staging: a driver deploy chosen by client, model list, architecture and
 * OS, and an OS deploy chosen by client, OS text and language, which a per-computer setting can
 * override. Each public method opens its own connection from the caller's connection string,
 * switches it to READ UNCOMMITTED, runs SQL built by string concatenation, then sets READ
 * COMMITTED and disconnects. Caller-supplied values pass through EscapeStagingSqlValue before
 * being placed in quoted literals. If nothing matches, the result is an empty string.
 */
using System;
using System.Data;
using WelraNex;

namespace elements {
    public partial class clsReport {
        /// <summary>
        /// Returns the Id of the last matching deploy row, or "". lsOS and lsModel must be
        /// non-null, because Replace, ToLower and Split are called on them directly.
        /// </summary>
        public string GetDriverDeployIdForStaging(string lsClientId, string lsModel, string lsArchitectureId, clsDB lcDB, string lsOS)
        {

            // Sends the log lines below to reportx.log under the TEMP folder.
            ClueLog.config("%TEMP%\\reportx.log", 0);
            ClueLog.log("getdriverdeployidforstaging : ", ClueLogLevel._2_INFO);

            // Works on a separate clsDB that copies only the connection string, so the
            // isolation-level commands are issued on this connection rather than on lcDB.
            clsDB lcDB2 = new clsDB("");
            lcDB2.ConnectionString = lcDB.ConnectionString;
            lcDB2.Connected = true;

            // Lets the lookups read uncommitted rows. The level is set back at the end of the
            // method, before the connection is closed.
            lcDB2.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            ClueLog.log("getdriverdeployidforstaging lsClientId: " + lsClientId, ClueLogLevel._2_INFO);
            ClueLog.log("getdriverdeployidforstaging lsModel: " + lsModel, ClueLogLevel._2_INFO);
            ClueLog.log("getdriverdeployidforstaging lsArchitectureId: " + lsArchitectureId, ClueLogLevel._2_INFO);
            ClueLog.log("getdriverdeployidforstaging lsOS: " + lsOS, ClueLogLevel._2_INFO);

            string lsOSFamily = "";

            string lsSQL = "";

            // Compares OS titles with all spaces removed, so "Windows 10" and "Windows10" match.
            // Because LIKE is used, any % or _ in lsOS acts as a wildcard.
            lsSQL = lsSQL + "SELECT * FROM [pe_os] " +
                "WHERE REPLACE([ostitle],' ','') LIKE '" + EscapeStagingSqlValue(lsOS.Replace(" ", "")) + "'";

            // When several rows match, the last row's family id is kept.
            foreach (DataRow laDR in lcDB2.GetDataTable(lsSQL, true).Rows) {
                lsOSFamily = laDR["osfamily_id"].ToString();
            }

            ClueLog.log("getdriverdeployidforstaging osfamily: " + lsOSFamily, ClueLogLevel._2_INFO);

            // Maps lsOS to a short token that the deploy queries use in an OSTitle LIKE filter. W7
            // is the default. The checks run in order and a later match overwrites an earlier one,
            // so longer tokens must come after their prefixes. For example, "w81" first matches
            // "w8" and then "w81", giving W81; "centos7" ends as CENTOS7, not CENTOS.
            string lsOSName = "W7";

            if (lsOS.ToLower().Contains("2k")) {
                lsOSName = "2K";
            }
            if (lsOS.ToLower().Contains("xp")) {
                lsOSName = "XP";
            }
            if (lsOS.ToLower().Contains("vi")) {
                lsOSName = "VI";
            }
            if (lsOS.ToLower().Contains("w7")) {
                lsOSName = "W7";
            }
            if (lsOS.ToLower().Contains("w8")) {
                lsOSName = "W8";
            }
            if (lsOS.ToLower().Contains("w81")) {
                lsOSName = "W81";
            }
            if (lsOS.ToLower().Contains("w10")) {
                lsOSName = "W10";
            }
            if (lsOS.ToLower().Contains("w11")) {
                lsOSName = "W11";
            }
            if (lsOS.ToLower().Contains("2k8")) {
                lsOSName = "2K8";
            }
            if (lsOS.ToLower().Contains("2k12")) {
                lsOSName = "2K12";
            }
            if (lsOS.ToLower().Contains("centos")) {
                lsOSName = "CENTOS";
            }
            if (lsOS.ToLower().Contains("centos5")) {
                lsOSName = "CENTOS5";
            }
            if (lsOS.ToLower().Contains("centos6")) {
                lsOSName = "CENTOS6";
            }
            if (lsOS.ToLower().Contains("centos7")) {
                lsOSName = "CENTOS7";
            }
            if (lsOS.ToLower().Contains("redhat")) {
                lsOSName = "REDHAT";
            }
            if (lsOS.ToLower().Contains("redhat5")) {
                lsOSName = "REDHAT5";
            }
            if (lsOS.ToLower().Contains("redhat6")) {
                lsOSName = "REDHAT6";
            }
            if (lsOS.ToLower().Contains("redhat7")) {
                lsOSName = "REDHAT7";
            }

            string lsDeployId = "";

            lsSQL = "";

            // Tries each '|'-separated model and skips empty segments. A later model with a hit
            // overwrites an earlier one, so the last model in the list that matches wins.
            foreach (string lsModelS in lsModel.Split(Convert.ToChar("|"))) {
                if (lsModelS != "") {
                    lsSQL = "";
                    // Wraps PackageComment in pipes so the model matches any one entry of a '|'
                    // list. For example, comment "A|B" becomes "|A|B|", which LIKE '%|B|%'
                    // matches. The subquery requires a deploy XML release whose collection title
                    // equals an OS family id of an OS whose title contains lsOSName. lsOSName
                    // comes only from the fixed tokens above.
                    lsSQL += "SELECT * FROM [pe_package] "
                            + "JOIN [pe_release] ON [pe_release].[packageid]=[pe_package].[packageid] "
                            + "JOIN [pe_deploy] ON [pe_deploy].[PackageId]=[pe_release].[releaseid] "
                            + "JOIN [pe_software] ON [pe_software].[softwareid]=[pe_package].[softwareid] "
                            + "WHERE [pe_package].[packagetypeid] = '01463bf3-2e83-4951-9048-7a6e0885394c' "
                            + "AND [pe_software].[client_id]='" + EscapeStagingSqlValue(lsClientId) + "' AND  '|' + [pe_Package].[PackageComment] + '|' like '%|" + EscapeStagingSqlValue(lsModelS) + "|%' "
                            + "AND (select top(1) [deployid] from pe_DeployXMLRelease join pe_Collection on pe_Collection.CollectionID=pe_DeployXMLRelease.CollectionID join pe_os on CONVERT(NVARCHAR(36),pe_os.osfamily_id)=CONVERT(nvarchar(36),pe_Collection.CollectionTitle) where DeployID=pe_Deploy.ID and OSTitle like '%" + lsOSName + "%') IS NOT NULL "
                            + "AND [ArchitectureId]='" + EscapeStagingSqlValue(lsArchitectureId) + "' ";

                    DataTable checkVersions = lcDB2.GetDataTable(lsSQL, true);
                    ClueLog.log(lsSQL, ClueLogLevel._2_INFO);
                    if (checkVersions.Rows.Count > 0) {
                        // Takes the Id of the first returned row only.
                        lsDeployId = checkVersions.Rows[0]["Id"].ToString();
                    }
                }
            }

            ClueLog.log("first round: " + lsDeployId, ClueLogLevel._2_INFO);

            // Runs only if the first round found nothing. This round requires the whole
            // PackageComment to equal the model segment, and keeps the same OS and architecture
            // filters.
            if (lsDeployId == "") {
                foreach (string lsModelS in lsModel.Split(Convert.ToChar("|"))) {
                    if (lsModelS != "") {
                        lsSQL = "";
                        lsSQL += "SELECT * FROM [pe_package] "
                                + "JOIN [pe_release] ON [pe_release].[packageid]=[pe_package].[packageid] "
                                + "JOIN [pe_deploy] ON [pe_deploy].[PackageId]=[pe_release].[releaseid] "
                                + "JOIN [pe_software] ON [pe_software].[softwareid]=[pe_package].[softwareid] "
                                + "WHERE [pe_package].[packagetypeid] = '01463bf3-2e83-4951-9048-7a6e0885394c' "
                                + "AND [pe_software].[client_id]='" + EscapeStagingSqlValue(lsClientId) + "' AND  [pe_Package].[PackageComment]='" + EscapeStagingSqlValue(lsModelS) + "' "
                                + "AND (select top(1) [deployid] from pe_DeployXMLRelease join pe_Collection on pe_Collection.CollectionID=pe_DeployXMLRelease.CollectionID join pe_os on CONVERT(NVARCHAR(36),pe_os.osfamily_id)=CONVERT(nvarchar(36),pe_Collection.CollectionTitle) where DeployID=pe_Deploy.ID and OSTitle like '%" + lsOSName + "%') IS NOT NULL "
                                + "AND [ArchitectureId]='" + EscapeStagingSqlValue(lsArchitectureId) + "' ";

                        DataTable checkVersions = lcDB2.GetDataTable(lsSQL, true);
                        ClueLog.log("2" + lsSQL, ClueLogLevel._2_INFO);
                        if (checkVersions.Rows.Count > 0) {
                            lsDeployId = checkVersions.Rows[0]["Id"].ToString();
                        }
                    }
                }
            }

            ClueLog.log("second round: " + lsDeployId, ClueLogLevel._2_INFO);

            // Restores the default isolation level before disconnecting, in case the connection is
            // reused.
            lcDB2.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            lcDB2.Connected = false;

            return lsDeployId;
        }

        /// <summary>
        /// Returns the Id of the first OS package deploy whose comment equals lsOS with spaces
        /// removed. The match is exact, not LIKE. The package must have the given language and at
        /// least one deploy XML release entry. A 'stagingos' meta value for the computer replaces
        /// that result.
        /// </summary>
        public string GetOSDeployIdForStaging(string lsClientId, string lsComputerId, clsDB lcDB, string lsOS, string lsLanguageId) {
            
            clsDB lcDB2 = new clsDB("");
            lcDB2.ConnectionString = lcDB.ConnectionString;
            lcDB2.Connected = true;

            lcDB2.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsOSDeployId = "";
            string lsOSSQL = "";


            lsOSSQL = "";

            // The join through pe_DeployXML can repeat a deploy row. Only row 0 is read, so
            // duplicates do not change the result.
            lsOSSQL += "SELECT * "
                      + "FROM [pe_package]  "
                      + "JOIN [pe_release] ON [pe_release].[packageid]=[pe_package].[packageid]  "
                      + "JOIN [pe_deploy] ON [pe_deploy].[PackageId]=[pe_release].[releaseid]  "
                      + "JOIN [pe_software] ON [pe_software].[softwareid]=[pe_package].[softwareid]  "
                      + "JOIN [pe_DeployXML] ON [pe_DeployXML].ReleaseID=pe_Release.ReleaseID  "
                      + "WHERE [pe_software].[client_id]='" + EscapeStagingSqlValue(lsClientId) + "' AND REPLACE([pe_Package].[PackageComment],' ','')='" + EscapeStagingSqlValue(lsOS.Replace(" ", "")) + "' "
                      + "AND packagetypeid = '9EC362A5-E60C-44B0-A9CC-BF70EA84BA30' "
                      + "AND (SELECT TOP(1) [TableID] FROM [pe_PackageLanguages] JOIN [pe_language] ON [pe_language].[language_id]=[pe_PackageLanguages].[LanguageID] WHERE [PackageID]=[pe_package].[PackageID] AND [pe_language].[language_id]='" + EscapeStagingSqlValue(lsLanguageId) + "') IS NOT NULL "
                      + "AND (select top(1) pe_DeployXMLRelease.StatusID from pe_DeployXMLRelease where pe_DeployXMLRelease.DeployID=pe_DeployXML.DeployID) IS NOT NULL ";

            ClueLog.log(lsOSSQL, ClueLogLevel._2_INFO);

             DataTable lcOSDeployId = lcDB2.GetDataTable(lsOSSQL, true);

            if (lcOSDeployId.Rows.Count > 0) {
                lsOSDeployId = lcOSDeployId.Rows[0]["Id"].ToString();
            }

           
                // Any 'stagingos' row for the computer overrides the query result, even when its
                // value is empty. If there are several rows, the last one wins.
                foreach (DataRow laDR in lcDB2.GetDataTable("select * from trc_ComputerMeta where name='stagingos' and computerid='" + EscapeStagingSqlValue(lsComputerId) + "'", true).Rows) {
                    lsOSDeployId = laDR["value"].ToString();
                }
            



            lcDB2.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            lcDB2.Connected = false;

            return lsOSDeployId;
        }

        /// <summary>
        /// Doubles single quotes so the value stays inside a quoted SQL literal, for example it's
        /// becomes it''s. A null input returns null, which string concatenation turns into an empty
        /// literal ''.
        /// </summary>
        private static string EscapeStagingSqlValue(string lsValue) {
            return lsValue == null ? null : lsValue.Replace("'", "''");
        }
    }
}
