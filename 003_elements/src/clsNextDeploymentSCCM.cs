/*
 * Prepares an SCCM deployment folder for a package and writes a PowerShell script that registers
 * the package in Configuration Manager. AddDeploymentFiles reads settings from the name/value
 * parameter table and creates the deploy folder under NextFastPackage.DeployPath plus
 * InternalPath. It then copies template scripts and the files beside the 7-Zip executable into
 * that folder. It passes the settings and package metadata to CreateSCCMScripts, which returns the
 * script text; the text is saved as integrate_in_sccm.ps1. An optional rebootmessage.vbs is
 * written last.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using ZetaLongPaths;

namespace elements
{
    public partial class clsNextDeploymentSCCM : clsNextDeployment
    {
        #region Deployment File

        /// <summary>
        /// Fills the deploy subfolder for an SCCM package: it collects settings, copies supporting
        /// files, writes the integration script and, when requested, a reboot notice. Copy and
        /// script failures are logged or swallowed rather than thrown, so the method always runs to
        /// the end unless a reboot-message write fails.
        /// </summary>
        public override void AddDeploymentFiles(DataTable loParameterTable)
        {
            writeToLogFile("deploymentsccm: start", false);

            string lcShare = "";
            string lcDomain = "";
            string lcSccmSite = "";
            string lcSccmLimitCollection = "";
            string lcSccmApplicationRootPath = "";
            string lcSccmCollectionRootPath = "";
            string lcSccmCollectionUninstallRootPath = "";
            string lcSccmDefaultSiteserver = "";
            string lcSccmSecGroup = "";
            string lcSccmSecUserServer = "";
            string lcSccmSecUserName = "";
            string lcReleaseId = "";
            string lcSccmInternalPackageId = "";
            // Defaults to "sccm" unless a shopdeployment row overrides it; the value reaches
            // ResolveDownloadName and the script header.
            string lcShopArt = "sccm";
            string lcShopDownloadPath = "";
            string lcPackageTyp = "";
            string lcInternalId = "";
            string lcReleaseComment = "";
            string lcVersionDetectKey = "";
            string lcAppDescription = "german";
            string lcShop1 = "";
            string lcA;
            foreach (DataRow dr in loParameterTable.Rows)
            {
                // Parameter names are matched lowercased, while values keep their case. If a name
                // appears in several rows, the last row wins.
                lcA = dr["name"].ToString().ToLower();

                switch (lcA)
                {

                    case "shopsccmadd7z":
                        lcShop1 = dr["value"].ToString();
                        break;
                    case "clientid":
                        dr["value"].ToString();
                        break;
                    case "releaseid":
                        lcReleaseId = dr["value"].ToString();
                        break;
                    case "shopdeployment":
                        lcShopArt = dr["value"].ToString();
                        break;
                    case "shopsccmshare":
                        // Forward slashes become backslashes, so "//srv/pkg/" is stored as
                        // "\\srv\pkg\" before it is joined into the content path.
                        lcShare = dr["value"].ToString().Replace("/", "\\");
                        break;
                    case "shopsccmdomain":
                        lcDomain = dr["value"].ToString();
                        break;
                    case "shopsccmsite":
                        lcSccmSite = dr["value"].ToString();
                        break;
                    case "shopsccmlimitcollection":
                        lcSccmLimitCollection = dr["value"].ToString();
                        break;
                    case "shopsccmapplicationrootpath":
                        lcSccmApplicationRootPath = dr["value"].ToString();
                        break;
                    case "shopsccmcollectionrootpath":
                        lcSccmCollectionRootPath = dr["value"].ToString();
                        break;
                    case "shopsccmcollectionuninstallrootpath":
                        lcSccmCollectionUninstallRootPath = dr["value"].ToString();
                        break;
                    case "shopsccmcollectioninstallname":
                        dr["value"].ToString();
                        break;
                    case "shopsccmcollectionuninstallname":
                        dr["value"].ToString();
                        break;
                    case "shopsccmdefaultsiteserver":
                        lcSccmDefaultSiteserver = dr["value"].ToString();
                        break;
                    case "shopsccmsecuritygroupldap":
                        lcSccmSecGroup = dr["value"].ToString();
                        break;
                    case "shopsccmsecurityserver":
                        lcSccmSecUserServer = dr["value"].ToString();
                        break;
                    case "shopsccmsecurityname":
                        lcSccmSecUserName = dr["value"].ToString();
                        break;
                    case "shopsccmadmincomments":
                        dr["value"].ToString();
                        break;
                    case "shopsccminternalpackageid":
                        lcSccmInternalPackageId = dr["value"].ToString();
                        break;
                    case "shopdownloadname":
                        lcShopDownloadPath = dr["value"].ToString();
                        break;
                    case "packagetypeid":
                        lcPackageTyp = dr["value"].ToString();
                        break;
                    case "internalid":
                        lcInternalId = dr["value"].ToString();
                        break;
                    case "releasecomment":
                        lcReleaseComment = dr["value"].ToString();
                        break;
                    case "versiondetect":
                        lcVersionDetectKey = dr["value"].ToString();
                        break;
                    case "shopappdescription":
                        lcAppDescription = dr["value"].ToString();
                        break;
                }

            }
            // Catches an explicit empty shopappdescription row, which would otherwise replace the
            // "german" default.
            if (lcAppDescription == "")
            {
                lcAppDescription = "german";
            }

            string lcRuleType = "native";
            if (loParameterTable.Select("name='shopsccmdetectionruletype'").Length != 0)
            {
                lcRuleType = "native";
            }

            if (lcRuleType == "")
                lcRuleType = "native";

            try
            {
                // Creates the deploy root, then the internal subfolder. Errors are ignored here,
                // so a missing folder shows up later as a failed copy or write.
                ZlpIOHelper.CreateDirectory(NextFastPackage.DeployPath);
            }
            catch
            {
            }
            try
            {
                ZlpIOHelper.CreateDirectory(NextFastPackage.DeployPath + InternalPath);
            }
            catch
            {
            }


            // kanonische fastwrapp dateien und plugins
            if (ZlpIOHelper.DirectoryExists(NextFastPackage.deployTemplatePath))
            {

                // Copies only the .ps1 and .xml files from the template folder and overwrites any
                // files already in the target.
                ZlpDirectoryInfo di = new ZlpDirectoryInfo(NextFastPackage.deployTemplatePath);
                foreach (ZlpFileInfo fi in di.GetFiles())
                {

                    lcA = fi.Extension.ToLower();
                    if (lcA == ".ps1" || lcA == ".xml")
                    {
                        ZlpIOHelper.CopyFile(fi.FullName, NextFastPackage.DeployPath + InternalPath + "\\" + fi.Name, true);
                    }
                }
            }

            writeToLogFile("sccm deployment", false);


            // lcShop1 starts empty, so the copy runs unless shopsccmadd7z is exactly "disabled"
            // (case-sensitive).
            if (lcShop1 != "disabled")
            {
                try
                {
                    writeToLogFile("copying zip stuff: " + NextFastPackage.sevenzPath, false);
                    writeToLogFile("copying zip stuff: " + ZlpPathHelper.GetDirectoryPathNameFromFilePath(NextFastPackage.sevenzPath), false);
                    // Copies every file in the folder that holds sevenzPath. The try wraps the
                    // whole loop, so the first failed copy silently skips the rest.
                    foreach (ZlpFileInfo zfi in ZlpIOHelper.GetFiles(ZlpPathHelper.GetDirectoryPathNameFromFilePath(NextFastPackage.sevenzPath), "*.*"))
                    {

                        writeToLogFile("copying zip stuff: " + zfi.Name, false);

                        ZlpIOHelper.CopyFile(zfi.FullName,
                      NextFastPackage.DeployPath + InternalPath + "\\" + zfi.Name, true);
                    }
                }
                catch { }
            }

            string downloadName = "";
            // The resolved name is the fallback application name and the last segment of the
            // content location in the generated script.
            downloadName = NextFastPackage.ResolveDownloadName(lcShopDownloadPath, "", lcReleaseComment, true, lcShopArt, loParameterTable);

            try
            {
                // Empty strings are passed for the install and uninstall collection names, so
                // CreateSCCMScripts derives both from the application name. The target path only
                // feeds the script's header comment.
                string cs_sccm_script = CreateSCCMScripts("ps1", NextFastPackage.DeployAsString, NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.ReleaseName, NextFastPackage.ReleaseComment, NextFastPackage.UninstallKey, NextFastPackage.ArchitectureAsString, downloadName, lcShare,
            lcDomain, lcSccmSite, lcSccmLimitCollection, lcReleaseId, lcSccmApplicationRootPath, lcSccmCollectionRootPath, lcSccmCollectionUninstallRootPath, "", "", lcSccmDefaultSiteserver, lcSccmSecGroup, lcSccmSecUserServer, lcSccmSecUserName, lcSccmInternalPackageId, lcShopArt, NextFastPackage.RealLanguages, lcPackageTyp,
         lcInternalId, lcVersionDetectKey, loParameterTable, NextFastPackage.DeployPath + InternalPath + "\\integrate_in_sccm.ps1");

                // Encoding.UTF8.GetBytes emits no byte-order mark, so the saved script starts
                // directly with its first line.
                Byte[] file = Encoding.UTF8.GetBytes(cs_sccm_script);
                MemoryStream ms = new MemoryStream(file);
                writeToLogFile("installscript is: " + cs_sccm_script, false);
                ms.Seek(0, SeekOrigin.Begin);
                // speichern
                writeToLogFile("saving to " + NextFastPackage.DeployPath + InternalPath + "\\integrate_in_sccm.ps1", false);
                // Overwrites any previous integrate_in_sccm.ps1. An exception here is only logged,
                // and processing continues with the reboot check.
                File.WriteAllBytes(NextFastPackage.DeployPath + InternalPath + "\\integrate_in_sccm.ps1", file);


            }
            catch (Exception ex)
            {
                writeToLogFile("error: ex " + ex.Message, false);

            }

            foreach (DataRow dr in loParameterTable.Rows)
            {
                string s = dr["name"].ToString().ToLower();
                string sValue = dr["value"].ToString().ToLower();
                // Both name and value are compared lowercased, so "RebootMessage" = "Yes" also
                // matches. Several matching rows would rewrite the same file.
                if (s == "rebootmessage" && sValue == "yes")
                {
                    string lcRebootMessageDE = "DE: Die Neukonfiguration ist erst abgeschlossen, wenn Sie Ihren Computer neu starten.";
                    string lcRebootMessageEN = "EN: The installation is not complete until you restart your computer.";

                    string lcMessageIfRestartNecessary;
                    
                    // Builds one VBScript Msgbox line showing the German and English texts. Its
                    // title is manufacturer, product and version joined by spaces.
                    lcMessageIfRestartNecessary = "Msgbox \"" + lcRebootMessageDE + "\" & vbcrlf & vbcrlf & vbcrlf & + \"" + lcRebootMessageEN + "\", 64, \"" + NextFastPackage.Manufacturer + " " + NextFastPackage.Product + " " + NextFastPackage.Version + "\"";
                    
                    Byte[] file = Encoding.UTF8.GetBytes(lcMessageIfRestartNecessary);
                    MemoryStream ms = new MemoryStream(file);
                    writeToLogFile("installscript is: " + lcMessageIfRestartNecessary, false);
                    ms.Seek(0, SeekOrigin.Begin);
                    // Unlike the integration script, this write is not inside a try, so an I/O
                    // error here propagates out of AddDeploymentFiles.
                    File.WriteAllBytes(NextFastPackage.DeployPath + InternalPath + "\\" + "rebootmessage.vbs", file);
                }
            }

        }

        #endregion

        #region SCCM Script

        /// <summary>
        /// Builds integrate_in_sccm.ps1, the script the customer runs on the SCCM site server. It
        /// creates the application with one script deployment type that runs the package's
        /// deliveries_setup.exe from the share, distributes the content, and creates an install and
        /// an uninstall device collection (below the limiting collection, moved into the given
        /// root folders) with a required deployment each. When an LDAP path is given, one AD group
        /// per collection is created and the collection takes its members from that group.
        /// The detection follows the neighbours: MSI packages by product code, otherwise the
        /// uninstall key, compared on DisplayVersion when versiondetect is set.
        /// </summary>
        public static string CreateSCCMScripts(string lsType, string lsDeployXML, string lsManufacturer, string lsProduct, string lsVersion, string lsReleaseName, string lsReleaseComment, string lsUninstallKey, string lsArchitectures, string lsDownloadName, string lsShare,
            string lsDomain, string lsSite, string lsLimitCollection, string lsReleaseId, string lsApplicationRootPath, string lsCollectionRootPath, string lsCollectionUninstallRootPath, string lsCollectionInstallName, string lsCollectionUninstallName, string lsSiteServer, string lsSecurityGroupLdap, string lsSecurityServer, string lsSecurityName, string lsInternalPackageId, string lsShopArt, string lsLanguages, string lsPackageTypeId,
            string lsInternalId, string lsVersionDetect, DataTable loParameterTable, string lsTargetPath)
        {
            // Uses the last non-empty shopsccmapplicationname row if one exists, otherwise the
            // download name.
            string lsApplicationName = lsDownloadName;
            foreach (DataRow dr in loParameterTable.Select("name='shopsccmapplicationname'"))
            {
                if (dr["value"].ToString() != "")
                    lsApplicationName = dr["value"].ToString();
            }
            // Null or empty collection names are derived from the application name, so "Foo_1.0"
            // gives "Foo_1.0_install" and "Foo_1.0_uninstall".
            if ((lsCollectionInstallName ?? "") == "")
                lsCollectionInstallName = lsApplicationName + "_install";
            if ((lsCollectionUninstallName ?? "") == "")
                lsCollectionUninstallName = lsApplicationName + "_uninstall";
            // Matches any architecture list containing "x64" regardless of case, so "x86,X64" adds
            // " -Is64Bit" to the registry detection clauses.
            string lsIs64Bit = (lsArchitectures ?? "").ToLower().Contains("x64") ? " -Is64Bit" : "";
            string lsUninstallPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lsUninstallKey;

            StringBuilder loScript = new StringBuilder();
            loScript.AppendLine("# " + Path.GetFileName(lsTargetPath));
            loScript.AppendLine("# " + lsManufacturer + " " + lsProduct + " " + lsVersion + " " + lsReleaseName + " (" + lsArchitectures + ", " + lsLanguages + ")");
            loScript.AppendLine("# release " + lsReleaseId + ", internal id " + lsInternalId + ", internal package id " + lsInternalPackageId + ", deployment " + lsShopArt);
            // Each value goes into a single-quoted PowerShell literal, where a quote must be
            // doubled. "O'Neil" is therefore written as 'O''Neil'.
            loScript.AppendLine("$SiteCode = '" + (lsSite ?? "").Replace("'", "''") + "'");
            loScript.AppendLine("$SiteServer = '" + (lsSiteServer ?? "").Replace("'", "''") + "'");
            loScript.AppendLine("$Domain = '" + (lsDomain ?? "").Replace("'", "''") + "'");
            loScript.AppendLine("$ApplicationName = '" + (lsApplicationName ?? "").Replace("'", "''") + "'");
            // A trailing backslash on the share is trimmed before joining, so "\\srv\pkg\" plus
            // "app" gives "\\srv\pkg\app". The share is not null-guarded like the other values.
            loScript.AppendLine("$ContentLocation = '" + (lsShare.TrimEnd('\\') + "\\" + lsDownloadName).Replace("'", "''") + "'");
            loScript.AppendLine("$LimitingCollection = '" + (lsLimitCollection ?? "").Replace("'", "''") + "'");
            loScript.AppendLine("Try {");
            // Drops the last five characters of SMS_ADMIN_UI_PATH and loads
            // ConfigurationManager.psd1 from the resulting folder. A load failure is swallowed so
            // the script still proceeds.
            loScript.AppendLine("Import-Module ($Env:SMS_ADMIN_UI_PATH.Substring(0, $Env:SMS_ADMIN_UI_PATH.Length - 5) + '\\ConfigurationManager.psd1')");
            loScript.AppendLine("}");
            loScript.AppendLine("Catch { }");
            // The Configuration Manager cmdlets run against the site drive, so the location must
            // change to "<SiteCode>:" before any CM call.
            loScript.AppendLine("Set-Location ($SiteCode + ':')");
            loScript.AppendLine("");
            // The application is looked up first and only created when absent, so a rerun reuses
            // the existing application.
            loScript.AppendLine("$app = Get-CMApplication -Name $ApplicationName");
            loScript.AppendLine("if ($app -eq $null) {");
            loScript.AppendLine("$app = New-CMApplication -Name $ApplicationName -Publisher '" + (lsManufacturer ?? "").Replace("'", "''") + "' -SoftwareVersion '" + (lsVersion ?? "").Replace("'", "''") + "' -Description '" + (lsReleaseComment ?? "").Replace("'", "''") + "'");
            loScript.AppendLine("}");
            // The package-type test is case-insensitive because of ToUpper. This branch takes
            // precedence over versiondetect and treats the uninstall key as the product code.
            if ((lsPackageTypeId ?? "").ToUpper() == "97054A19-A3B6-4213-9A30-AD50D7270344") //msi
            {
                loScript.AppendLine("$Detection = New-CMDetectionClauseWindowsInstaller -ProductCode '" + (lsUninstallKey ?? "").Replace("'", "''") + "' -Existence");
            }
            else if ((lsVersionDetect ?? "") != "")
            {
                // Only the presence of versiondetect matters; its content is not used. The clause
                // expects DisplayVersion to equal the release name, not lsVersion.
                loScript.AppendLine("$Detection = New-CMDetectionClauseRegistryKeyValue -Hive LocalMachine -KeyName '" + lsUninstallPath.Replace("'", "''") + "' -ValueName 'DisplayVersion' -PropertyType String -ExpressionOperator IsEquals -ExpectedValue '" + (lsReleaseName ?? "").Replace("'", "''") + "' -Value" + lsIs64Bit);
            }
            else
            {
                loScript.AppendLine("$Detection = New-CMDetectionClauseRegistryKey -Hive LocalMachine -KeyName '" + lsUninstallPath.Replace("'", "''") + "' -Existence" + lsIs64Bit);
            }
            // One script deployment type, named like the application, runs deliveries_setup.exe
            // from the content location with "type=i" to install and "type=x" to uninstall.
            loScript.AppendLine("Add-CMScriptDeploymentType -ApplicationName $ApplicationName -DeploymentTypeName $ApplicationName -ContentLocation $ContentLocation -InstallCommand 'deliveries_setup.exe type=i' -UninstallCommand 'deliveries_setup.exe type=x' -AddDetectionClause $Detection -InstallationBehaviorType InstallForSystem -LogonRequirementType WhetherOrNotUserLoggedOn");
            // The folder is relative to "<SiteCode>:\Application\" and is only emitted when a root
            // path is configured.
            if ((lsApplicationRootPath ?? "") != "")
                loScript.AppendLine("Move-CMObject -FolderPath ($SiteCode + ':\\Application\\' + '" + lsApplicationRootPath.Replace("'", "''") + "') -InputObject $app");
            // This check is evaluated when the script runs, so an empty site server skips content
            // distribution.
            loScript.AppendLine("if ($SiteServer -ne '') {");
            loScript.AppendLine("Start-CMContentDistribution -ApplicationName $ApplicationName -DistributionPointName $SiteServer");
            loScript.AppendLine("}");
            // The ActiveDirectory module is only needed for New-ADGroup, so its import is emitted
            // only when an LDAP path is set.
            if ((lsSecurityGroupLdap ?? "") != "")
            {
                loScript.AppendLine("Try {");
                loScript.AppendLine("Import-Module ActiveDirectory");
                loScript.AppendLine("}");
                loScript.AppendLine("Catch { }");
            }

            // install collection
            loScript.AppendLine("");
            // $CollectionName and $coll are reused by the uninstall block below, so all
            // install-collection steps must stay before that reassignment.
            loScript.AppendLine("$CollectionName = '" + lsCollectionInstallName.Replace("'", "''") + "'");
            loScript.AppendLine("$coll = Get-CMDeviceCollection -Name $CollectionName");
            loScript.AppendLine("if ($coll -eq $null) {");
            loScript.AppendLine("$coll = New-CMDeviceCollection -Name $CollectionName -LimitingCollectionName $LimitingCollection -RefreshType Continuous");
            loScript.AppendLine("}");
            if ((lsCollectionRootPath ?? "") != "")
                loScript.AppendLine("Move-CMObject -FolderPath ($SiteCode + ':\\DeviceCollection\\' + '" + lsCollectionRootPath.Replace("'", "''") + "') -InputObject $coll");
            if ((lsSecurityGroupLdap ?? "") != "")
            {
                // The group name is the security-name prefix followed by the collection name, so
                // "SG_" and "Foo_install" give "SG_Foo_install".
                loScript.AppendLine("$GroupName = '" + (lsSecurityName + lsCollectionInstallName).Replace("'", "''") + "'");
                loScript.AppendLine("Try {");
                // Errors are swallowed, so a group that already exists is reused and the
                // membership rule is still added.
                loScript.AppendLine("New-ADGroup -Name $GroupName -Path '" + lsSecurityGroupLdap.Replace("'", "''") + "' -Server '" + (lsSecurityServer ?? "").Replace("'", "''") + "' -GroupScope Global -GroupCategory Security");
                loScript.AppendLine("}");
                loScript.AppendLine("Catch { }");
                // The C# '\\\\' becomes '\\' in PowerShell, producing "DOMAIN\\Group" in the WQL
                // literal, which WQL reads as one backslash. Members are the systems in that
                // domain group.
                loScript.AppendLine("Add-CMDeviceCollectionQueryMembershipRule -CollectionName $CollectionName -RuleName $GroupName -QueryExpression (\"select SMS_R_System.ResourceId from SMS_R_System where SMS_R_System.SystemGroupName = '\" + $Domain + '\\\\' + $GroupName + \"'\")");
            }
            // The required install deployment targets the install collection just created or
            // found.
            loScript.AppendLine("New-CMApplicationDeployment -Name $ApplicationName -CollectionName $CollectionName -DeployAction Install -DeployPurpose Required");

            // uninstall collection
            loScript.AppendLine("");
            // Same get-or-create and group steps as the install block, but for the uninstall
            // collection.
            loScript.AppendLine("$CollectionName = '" + lsCollectionUninstallName.Replace("'", "''") + "'");
            loScript.AppendLine("$coll = Get-CMDeviceCollection -Name $CollectionName");
            loScript.AppendLine("if ($coll -eq $null) {");
            loScript.AppendLine("$coll = New-CMDeviceCollection -Name $CollectionName -LimitingCollectionName $LimitingCollection -RefreshType Continuous");
            loScript.AppendLine("}");
            if ((lsCollectionUninstallRootPath ?? "") != "")
                loScript.AppendLine("Move-CMObject -FolderPath ($SiteCode + ':\\DeviceCollection\\' + '" + lsCollectionUninstallRootPath.Replace("'", "''") + "') -InputObject $coll");
            if ((lsSecurityGroupLdap ?? "") != "")
            {
                // Gives the uninstall collection its own group, so membership in each group
                // decides install or removal.
                loScript.AppendLine("$GroupName = '" + (lsSecurityName + lsCollectionUninstallName).Replace("'", "''") + "'");
                loScript.AppendLine("Try {");
                loScript.AppendLine("New-ADGroup -Name $GroupName -Path '" + lsSecurityGroupLdap.Replace("'", "''") + "' -Server '" + (lsSecurityServer ?? "").Replace("'", "''") + "' -GroupScope Global -GroupCategory Security");
                loScript.AppendLine("}");
                loScript.AppendLine("Catch { }");
                loScript.AppendLine("Add-CMDeviceCollectionQueryMembershipRule -CollectionName $CollectionName -RuleName $GroupName -QueryExpression (\"select SMS_R_System.ResourceId from SMS_R_System where SMS_R_System.SystemGroupName = '\" + $Domain + '\\\\' + $GroupName + \"'\")");
            }
            // The required uninstall deployment runs the deployment type's "type=x" command on
            // members of this collection.
            loScript.AppendLine("New-CMApplicationDeployment -Name $ApplicationName -CollectionName $CollectionName -DeployAction Uninstall -DeployPurpose Required");
            return loScript.ToString();
        }

        #endregion
    }
}
