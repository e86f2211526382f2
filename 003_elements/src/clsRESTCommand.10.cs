using System;
using System.Web.Caching;
using System.Web;
using System.Drawing.Imaging;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Data;
using System.IO.Compression;
using System.Net.Http;

namespace elements
{
    public partial class clsRESTCommand
    {
        /// <summary>
        /// Works in one of two modes. A non-empty lsMSIXFile deletes only that client's .msix file
        /// and touches no database rows. An empty one removes the deployment's database records and
        /// its package files, then writes a SysLog entry. Either way the result is an empty string.
        /// </summary>
        public static string SoftwareDelete(ref clsDB lcDB, string lsClientId, string lsDeployId, string lsMSIXFile, string lsUserId, string lsIPAddress, string lsMapPath)
        {
            writeToLogFile("softwaredelete " + lsDeployId, false);
            Boolean Ret = true;
            // In the MSIX branch the database is left untouched, so deployment rows for lsDeployId
            // survive.
            if (lsMSIXFile != "")
            {
                try
                {
                    writeToLogFile("trying to delete " + lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\msix\\" + lsMSIXFile + ".msix", false);
                    string lsClientsRoot = lsMapPath + "\\FentatiaData\\clients\\";
                    string lsMSIXFolder = lsClientsRoot + lsClientId + "\\msix\\";
                    string lsMSIXPath = lsMSIXFolder + lsMSIXFile + ".msix";
                    // The file is removed only when both IsInsideFolder checks pass. If either
                    // check fails, the method does nothing more and still returns normally.
                    if (IsInsideFolder(lsClientsRoot, lsMSIXFolder) && IsInsideFolder(lsMSIXFolder, lsMSIXPath))
                    {
                        System.IO.File.Delete(lsMSIXPath);
                    }
                }
                catch
                {
                }
            }
            else if (Ret) // removing from database
            {
                // Doubling single quotes keeps each id inside its quoted SQL literal, so "a'b"
                // becomes "a''b". A null deploy id becomes "" and matches rows with an empty id.
                string lsDeployIdSql = (lsDeployId ?? "").Replace("'", "''");
                lcDB.ExecuteCommand("delete from pe_assignment where deployid='" + lsDeployIdSql + "'");
                lcDB.ExecuteCommand("delete from pe_softwaregroupcontent where deploy_id='" + lsDeployIdSql + "'");
                string lsRelease = "";
                string lsPackageId = "";
                string lsSoftwareId = "";
                // The release and package ids are read before any pe_Release or pe_DeployXML rows
                // are deleted, because the deletes below would remove the rows this lookup needs.
                // When nothing matches, both ids stay "".
                DataTable lcDs = lcDB.GetDataTable("SELECT * FROM [pe_Release] JOIN pe_DeployXML on pe_DeployXML.ReleaseId=pe_Release.ReleaseId WHERE [DeployId]='" + lsDeployIdSql + "'", true);
                if (lcDs.Rows.Count > 0)
                {
                    lsRelease = lcDs.Rows[0]["releaseid"].ToString();
                    lsPackageId = lcDs.Rows[0]["packageid"].ToString();
                }
                string lsReleaseSql = lsRelease.Replace("'", "''");
                string lsPackageIdSql = lsPackageId.Replace("'", "''");
                // The software id is looked up while the package row still exists. It is only used
                // in the log text.
                lcDs = lcDB.GetDataTable("SELECT * FROM [pe_package] WHERE [PackageID]='" + lsPackageIdSql + "'", true);
                if (lcDs.Rows.Count > 0)
                {
                    lsSoftwareId = lcDs.Rows[0]["softwareid"].ToString();
                }

                lcDB.ExecuteCommand("DELETE FROM [pe_deployxmlrelease] WHERE [deployid]='" + lsDeployIdSql + "'");
                lcDB.ExecuteCommand("DELETE FROM [pe_deployxml] WHERE [deployxml]='" + lsDeployIdSql + "'");
                lcDB.ExecuteCommand("DELETE FROM [pe_release] WHERE [releaseid]='" + lsReleaseSql + "'");
                lcDB.ExecuteCommand("DELETE FROM [pe_ARP] WHERE [PackageId]='" + lsPackageIdSql + "'");
                // These three statements run in order, each clearing rows orphaned by the one
                // before it. First pe_DeployXML rows whose release is gone are removed. Then
                // packages with no remaining release go, and finally software with no remaining
                // package, so a release delete can cascade up to its software row.
                lcDB.ExecuteCommand("DELETE FROM pe_DeployXML where (select top(1) [ReleaseID] from pe_Release where pe_Release.ReleaseID=pe_DeployXML.ReleaseID) IS NULL ");
                lcDB.ExecuteCommand("DELETE FROM pe_Package where (select top(1) [ReleaseID] FROM pe_Release where pe_Release.PackageID=pe_Package.PackageID) IS NULL ");
                lcDB.ExecuteCommand("DELETE FROM pe_Software where (select top(1) [packageid] from pe_Package where pe_Package.SoftwareID=pe_Software.SoftwareID) IS NULL ");

                try
                {
                    writeToLogFile("trying to delete " + lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + lsRelease + ".zip", false);
                    string lsClientsRoot = lsMapPath + "\\FentatiaData\\clients\\";
                    string lsPackagesFolder = lsClientsRoot + lsClientId + "\\pesetup\\packages\\";
                    // The thrown IOException lands in the empty catch below. That skips every file
                    // delete but not the SysLog call after the try block.
                    if (!IsInsideFolder(lsClientsRoot, lsPackagesFolder) || !IsInsideFolder(lsPackagesFolder, lsPackagesFolder + lsRelease + ".zip"))
                    {
                        throw new IOException("invalid package path");
                    }
                    // Each delete runs in order, so an exception from one skips all the files
                    // after it. With an empty lsRelease the names become ".zip", "_main.png" and
                    // so on.
                    System.IO.File.Delete(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + lsRelease + ".zip");
                    System.IO.File.Delete(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + lsRelease + "_main.png");
                    System.IO.File.Delete(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + lsRelease + "_256.png");
                    System.IO.File.Delete(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + lsRelease + "_128.png");
                    System.IO.File.Delete(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + lsRelease + "_64.png");
                    System.IO.File.Delete(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + lsRelease + "_48.png");
                    System.IO.File.Delete(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + lsRelease + "_32.png");
                    System.IO.File.Delete(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + lsRelease + "_16.png");
                    System.IO.File.Delete(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + lsRelease + ".svg");
                }
                catch
                {
                }
                // Logged after the deletes whether or not the file removal succeeded. The detail
                // is the release id and software id joined by a space, so it is just " " when
                // neither was found.
                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, clsRESTCommand.SysLogCategory.library, "deletesoftware", "", lsRelease + " " + lsSoftwareId, lsMapPath);
            }
            return "";
        }

    }
}
