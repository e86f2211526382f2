/*
 * Generates a Chocolatey package definition in the final package folder: a .nuspec manifest plus
 * install and uninstall PowerShell scripts under a tools subfolder. AddDeploymentFiles picks the
 * installer from that folder and hashes it. It then calls CreateChocolateyScripts three times with
 * the same arguments, changing only the script type, and writes each returned text as UTF-8. The
 * hash must be computed before the scripts are generated because the install script embeds it.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.IO.Compression;
using System.Security.Cryptography;

namespace elements
{
    /// <summary>
    /// Creates the Chocolatey package files (nuspec, install and uninstall scripts) for the final package.
    /// </summary>
    public class clsNextDeploymentChocolatey : clsNextDeployment
    {


        public override void AddDeploymentFiles(DataTable loParameterTable)
        {

            foreach (System.Data.DataRow bRow in loParameterTable.Rows)
            {
                // Parameter names are matched case-insensitively by lowering the cell text before
                // comparing.
                if (bRow["name"].ToString().ToLower() == "deliveriesplus")
                {
                    string random = bRow["value"].ToString();
                    
                }
            }

            string lsInstallExe = ""; // this file should be deployed
            string chocolateyName = "unknown";

            // we should find the install file
            string lsExeInstaller = "";
            string lsMsiInstaller = "";
            // Only the top level of the final package folder is scanned. If several files share an
            // extension, the last one returned by the enumeration wins.
            foreach (string wFileName in Directory.GetFiles(NextFastPackage.FinalZipPath, "*.*", SearchOption.TopDirectoryOnly))
            {
                if (wFileName.ToLower().EndsWith(".msi")) { lsMsiInstaller = Path.GetFileName(wFileName); }
                // Executables whose name contains "deliveries" in any casing are skipped, so only
                // another .exe can be chosen as the installer.
                if (wFileName.ToLower().EndsWith(".exe") && !Path.GetFileName(wFileName).ToLower().Contains("deliveries")) { lsExeInstaller = Path.GetFileName(wFileName); }
            }
            if (lsExeInstaller != "") { lsInstallExe = lsExeInstaller; }
            // Applied after the .exe assignment so an .msi overrides it. For example, setup.exe,
            // deliveries.exe and app.msi yield app.msi. With only setup.exe and deliveries.exe the
            // result is setup.exe, and with neither an .msi nor a qualifying .exe it stays empty.
            if (lsMsiInstaller != "") { lsInstallExe = lsMsiInstaller; } // msi is preferred

            string lsDirectDownloadURL = "";
            string lsDirectDownloadURLx86 = "";
            string lsDirectDownloadURLx64 = "";
            
            string lsChecksum = "";
            
            // With no installer found, the checksum stays empty and the scripts are still
            // generated with an empty checksum.
            if (lsInstallExe != "")
            {
                // get the checksum
                using (var stream = new System.IO.BufferedStream(File.OpenRead(NextFastPackage.FinalZipPath + "\\" + lsInstallExe), 32768))
                {
                    SHA256Managed sha = new SHA256Managed();
                    // SHA-256 gives 32 bytes. BitConverter renders them as "0A-FF-..." and
                    // removing the dashes gives 64 uppercase hex characters, so bytes 0x0A,0xFF
                    // become "0AFF".
                    lsChecksum = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToUpper();
                }
                clsNextDeployment.writeToLogFile("checksum is: " + lsChecksum, false);
            }

            
            // Arguments are positional: lsDirectDownloadURL lands in lsReleaseId, both empty
            // strings fill the web and license URL slots, and the one checksum serves as both the
            // x86 and x64 checksum because only one installer file is hashed.
            string lsScript = CreateChocolateyScripts(NextFastPackage.DeployAsString, "nuspec", chocolateyName, lsInstallExe, NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.ReleaseName, NextFastPackage.ArchitectureAsString, NextFastPackage.UninstallKey, lsDirectDownloadURL, NextFastPackage.DescriptionEN, "", "", lsDirectDownloadURLx86, lsDirectDownloadURLx64, NextFastPackage.MainInstallFolderx86, NextFastPackage.MainInstallFolderx64, NextFastPackage.MainInstallExe, lsChecksum, lsChecksum);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(lsScript);
            MemoryStream stream1 = new MemoryStream(bytes);
            stream1.Seek(0, SeekOrigin.Begin);
            try
            {
                // The manifest goes in the package root, named after chocolateyName. Any write
                // failure is swallowed and the method carries on with the scripts.
                File.WriteAllBytes(NextFastPackage.FinalZipPath + "\\" + chocolateyName + ".nuspec", bytes);
            } catch { }

            lsScript = CreateChocolateyScripts(NextFastPackage.DeployAsString, "install", chocolateyName, lsInstallExe, NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.ReleaseName, NextFastPackage.ArchitectureAsString, NextFastPackage.UninstallKey, lsDirectDownloadURL, NextFastPackage.DescriptionEN, "", "", lsDirectDownloadURLx86, lsDirectDownloadURLx64, NextFastPackage.MainInstallFolderx86, NextFastPackage.MainInstallFolderx64, NextFastPackage.MainInstallExe, lsChecksum, lsChecksum);
            bytes = System.Text.Encoding.UTF8.GetBytes(lsScript);
            stream1 = new MemoryStream(bytes);
            stream1.Seek(0, SeekOrigin.Begin);

            try
            {
                // The tools folder must exist before the two script files are written into it.
                // CreateDirectory does nothing if it is already there.
                Directory.CreateDirectory(NextFastPackage.FinalZipPath + "\\tools");
            } catch { }

            try
            {
                // Chocolatey looks for chocolateyinstall.ps1 and chocolateyuninstall.ps1 under
                // tools, which the nuspec's files element packs.
                File.WriteAllBytes(NextFastPackage.FinalZipPath + "\\tools\\chocolateyinstall.ps1", bytes);
            }
            catch { }


            lsScript = CreateChocolateyScripts(NextFastPackage.DeployAsString, "uninstall", chocolateyName, lsInstallExe, NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.ReleaseName, NextFastPackage.ArchitectureAsString, NextFastPackage.UninstallKey, lsDirectDownloadURL, NextFastPackage.DescriptionEN, "", "", lsDirectDownloadURLx86, lsDirectDownloadURLx64, NextFastPackage.MainInstallFolderx86, NextFastPackage.MainInstallFolderx64, NextFastPackage.MainInstallExe, lsChecksum, lsChecksum);
            bytes = System.Text.Encoding.UTF8.GetBytes(lsScript);
            stream1 = new MemoryStream(bytes);
            stream1.Seek(0, SeekOrigin.Begin);

            try
            {
                File.WriteAllBytes(NextFastPackage.FinalZipPath + "\\tools\\chocolateyuninstall.ps1", bytes);
            }
            catch { }

        }


        /// <summary>
        /// Returns the text of one package file chosen by lsScriptType: "install" gives the install
        /// script, "uninstall" gives the uninstall script, and any other value, including "nuspec",
        /// gives the XML manifest. The comparison is case-sensitive. For the two script types
        /// lsInstallExe must not be null, since its extension is read with ToLower.
        /// </summary>
        public static string CreateChocolateyScripts(string lsDeployXML, string lsScriptType, string lsChocolateyName, string lsInstallExe, string lsManufacturer, string lsProduct, string lsVersion, string lsReleaseName, string lsArchitectures, string lsUninstallKey, string lsReleaseId, string lsDescription, string lsWebURL, string lsLicenseURL, string lsDirectDownloadURLx86, string lsDirectDownloadURLx64, string lsMainInstallFolderx86, string lsMainInstallFolderx64, string lsMainExeFile, string lsChecksumx86, string lsChecksumx64)
        {
            System.Text.StringBuilder lsScriptToDo = new System.Text.StringBuilder();
            // PowerShell single-quoted strings escape a quote by doubling it, so "It's App"
            // becomes "It''s App". A null product becomes an empty string, making the search
            // pattern "**".
            string lsProductQuoted = (lsProduct ?? "").Replace("'", "''");

            if (lsDirectDownloadURLx64 == "")
            {
                // With no separate 64-bit URL, the 64-bit download falls back to the x86 URL.
                lsDirectDownloadURLx64 = lsDirectDownloadURLx86;
            }

            clsNextDeployment.writeToLogFile("chocolateyexe is: " + lsInstallExe, false);
            if (lsScriptType == "install")
            {
                // Makes any error in the generated script terminating, so a failed download or
                // install stops the package installation.
                lsScriptToDo.AppendLine("$ErrorActionPreference = 'Stop';");
                lsScriptToDo.AppendLine("");
                lsScriptToDo.AppendLine("$packageName= $env:ChocolateyPackageName");
                // Resolves to the folder holding the running script, which is the package's tools
                // folder.
                lsScriptToDo.AppendLine("$toolsDir   = \"$(Split-Path -parent $MyInvocation.MyCommand.Definition)\"");
                lsScriptToDo.AppendLine("$url        = '" + lsDirectDownloadURLx86 + "'");
                lsScriptToDo.AppendLine("$url64      = '" + lsDirectDownloadURLx64 + "'");
                lsScriptToDo.AppendLine("");
                lsScriptToDo.AppendLine("$packageArgs = @{");
                lsScriptToDo.AppendLine("  packageName   = $packageName");
                lsScriptToDo.AppendLine("  unzipLocation = $toolsDir");
                // The installer type follows the file extension only, so an empty installer name
                // is treated as EXE.
                if (lsInstallExe.ToLower().EndsWith(".msi"))
                {
                    lsScriptToDo.AppendLine("  fileType      = 'MSI'");
                } else
                {
                    lsScriptToDo.AppendLine("  fileType      = 'EXE'");
                }
                lsScriptToDo.AppendLine("  url           = $url");
                lsScriptToDo.AppendLine("  url64bit      = $url64");
                lsScriptToDo.AppendLine("");
                // The leading and trailing asterisks make this a wildcard match against installed
                // program names.
                lsScriptToDo.AppendLine("  softwareName  = '*" + lsProductQuoted + "*'");
                lsScriptToDo.AppendLine("");
                lsScriptToDo.AppendLine("  checksum      = '" + lsChecksumx86 + "'");
                lsScriptToDo.AppendLine("  checksumType  = 'sha256'");
                lsScriptToDo.AppendLine("  checksum64    = '" + lsChecksumx64 + "'");
                lsScriptToDo.AppendLine("  checksumType64= 'sha256'");
                lsScriptToDo.AppendLine("");
                if (lsInstallExe.ToLower().EndsWith(".msi"))
                {
                    // MSI packages get msiexec quiet switches. Any other installer gets the
                    // /VERYSILENT /NOREBOOT pair instead.
                    lsScriptToDo.AppendLine("  silentArgs    = '/quiet /norestart'");
                }
                else
                {
                    lsScriptToDo.AppendLine("  silentArgs    = '/VERYSILENT /NOREBOOT'");
                }
                // Besides 0, the well-known Windows Installer codes 3010 (restart required) and
                // 1641 (restart started) are accepted as success.
                lsScriptToDo.AppendLine("  validExitCodes= @(0, 3010, 1641)");
                lsScriptToDo.AppendLine("");
                lsScriptToDo.AppendLine("}");
                lsScriptToDo.AppendLine("");
                // The hashtable is splatted, so each key becomes a named parameter of
                // Install-ChocolateyPackage.
                lsScriptToDo.AppendLine("Install-ChocolateyPackage @packageArgs");
                
            }
            else if (lsScriptType == "uninstall")
            {
                // For an MSI, uninstall entries are found by display name in the registry, and
                // each match is removed by its product key.
                if (lsInstallExe.ToLower().EndsWith(".msi"))
                {
                    lsScriptToDo.AppendLine("$packagename   = $env:ChocolateyPackageName");
                    lsScriptToDo.AppendLine("$packageSearch = '*" + lsProductQuoted + "*'");
                    lsScriptToDo.AppendLine("$installerType = 'msi'");
                    // /qn adds no-UI mode to the quiet, no-restart switches used at install time.
                    lsScriptToDo.AppendLine("$silentArgs    = '/quiet /qn /norestart'");
                    // 1605 and 1614 are also accepted, so a product that is already absent does
                    // not fail the uninstall.
                    lsScriptToDo.AppendLine("$validExitCodes= @(0, 3010, 1605, 1614, 1641) ");
                    lsScriptToDo.AppendLine("");
                    // C# doubles the backslashes, so the script receives normal single-backslash
                    // registry paths. The 32-bit, 64-bit and per-user uninstall hives are all
                    // searched.
                    lsScriptToDo.AppendLine("Get-ItemProperty -Path @('HKLM:\\Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*',");
                    lsScriptToDo.AppendLine(" 'HKLM:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*',");
                    lsScriptToDo.AppendLine(" 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\*') `");
                    lsScriptToDo.AppendLine(" -ErrorAction:SilentlyContinue `");
                    lsScriptToDo.AppendLine("| Where-Object   {$_.DisplayName -like $packageSearch} `");
                    lsScriptToDo.AppendLine("| ForEach-Object {Uninstall-ChocolateyPackage -PackageName \"$packageName\" `");
                    lsScriptToDo.AppendLine("                                             -FileType \"$fileType\" `");
                    // PSChildName is the registry key name of the matched entry, and it is placed
                    // in front of the silent switches.
                    lsScriptToDo.AppendLine("                                             -SilentArgs \"$($_.PSChildName) $silentArgs\" `");
                    lsScriptToDo.AppendLine("                                             -ValidExitCodes $validExitCodes}");

                }
                else
                {
                    // For EXE installers the script removes a program only when exactly one
                    // registry entry matches the product pattern.
                    lsScriptToDo.AppendLine("$ErrorActionPreference = 'Stop'; ");
                    lsScriptToDo.AppendLine("$packageArgs = @{");
                    lsScriptToDo.AppendLine("  packageName   = $env:ChocolateyPackageName");
                    lsScriptToDo.AppendLine("  softwareName  = '*" + lsProductQuoted + "*'");
                    lsScriptToDo.AppendLine("  fileType      = 'EXE'");
                    lsScriptToDo.AppendLine("  silentArgs    = '/SILENT'");
                    lsScriptToDo.AppendLine("  validExitCodes= @(0, 3010, 1605, 1614, 1641) ");
                    lsScriptToDo.AppendLine("}");
                    lsScriptToDo.AppendLine("");
                    lsScriptToDo.AppendLine("$uninstalled = $false");
                    // The [array] cast keeps Count meaningful when the lookup returns a single
                    // object or nothing.
                    lsScriptToDo.AppendLine("[array]$key = Get-UninstallRegistryKey -SoftwareName $packageArgs['softwareName']");
                    lsScriptToDo.AppendLine("");
                    lsScriptToDo.AppendLine("if ($key.Count -eq 1) {");
                    lsScriptToDo.AppendLine("  $key | % { ");
                    // The entry's UninstallString becomes the file that
                    // Uninstall-ChocolateyPackage runs with the /SILENT switch.
                    lsScriptToDo.AppendLine("    $packageArgs['file'] = \"$($_.UninstallString)\"");
                    lsScriptToDo.AppendLine("    if ($packageArgs['fileType'] -eq 'MSI') {");
                    lsScriptToDo.AppendLine("      $packageArgs['silentArgs'] = \"$($_.PSChildName) $($packageArgs['silentArgs'])\"");
                    lsScriptToDo.AppendLine("      $packageArgs['file'] = ''");
                    lsScriptToDo.AppendLine("    }");
                    lsScriptToDo.AppendLine("");
                    lsScriptToDo.AppendLine("    Uninstall-ChocolateyPackage @packageArgs");
                    lsScriptToDo.AppendLine("  }");
                    // Zero matches is reported as a warning rather than an error, so the uninstall
                    // still succeeds.
                    lsScriptToDo.AppendLine("} elseif ($key.Count -eq 0) {");
                    lsScriptToDo.AppendLine("  Write-Warning \"$packageName has already been uninstalled by other means.\"");
                    // With two or more matches nothing is uninstalled, and every matched display
                    // name is listed as a warning.
                    lsScriptToDo.AppendLine("} elseif ($key.Count -gt 1) {");
                    lsScriptToDo.AppendLine("  Write-Warning \"$($key.Count) matches found!\"");
                    lsScriptToDo.AppendLine("  Write-Warning \"To prevent accidental data loss, no programs will be uninstalled.\"");
                    lsScriptToDo.AppendLine("  Write-Warning \"Please alert package maintainer the following keys were matched:\"");
                    lsScriptToDo.AppendLine("  $key | % {Write-Warning \"- $($_.DisplayName)\"}");
                    lsScriptToDo.AppendLine("}");

                }
            }
            else
            {
                // Default branch: the NuGet/Chocolatey manifest. Values are inserted into the XML
                // text exactly as passed.
                lsScriptToDo.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                lsScriptToDo.AppendLine("");
                lsScriptToDo.AppendLine("<package xmlns=\"http://schemas.microsoft.com/packaging/2015/06/nuspec.xsd\">");
                lsScriptToDo.AppendLine("  <metadata>");
                lsScriptToDo.AppendLine("    <id>" + lsChocolateyName + "</id>");
                // The package version comes from lsReleaseName, not lsVersion.
                lsScriptToDo.AppendLine("    <version>" + lsReleaseName + "</version>");
                lsScriptToDo.AppendLine("    <title>" + lsChocolateyName + " (Install)</title>");
                lsScriptToDo.AppendLine("    <authors>" + lsManufacturer + "</authors>");
                lsScriptToDo.AppendLine("\t <owners>Fentatia</owners>");
                lsScriptToDo.AppendLine("\t <projectUrl>" + lsWebURL + "</projectUrl>");
                lsScriptToDo.AppendLine("\t <iconUrl>http://productive.fentatia.example/fragments2/FentatiaData/clients/00000000-0000-0000-0000-000000000000/pesetup/packages/" + lsReleaseId + "_256.png</iconUrl>");
                lsScriptToDo.AppendLine("    <licenseUrl>" + lsLicenseURL + "</licenseUrl>");
                lsScriptToDo.AppendLine("    <requireLicenseAcceptance>false</requireLicenseAcceptance>");
                // Tags are the package name followed by "admin", separated by a space.
                lsScriptToDo.AppendLine("    <tags>" + lsChocolateyName + " admin</tags>");
                lsScriptToDo.AppendLine("    <summary>" + lsDescription + "</summary>");
                lsScriptToDo.AppendLine("    <description>" + lsDescription + "</description>");
                lsScriptToDo.AppendLine("  </metadata>");
                lsScriptToDo.AppendLine("  <files>");
                // Packs everything under tools into the package's tools folder, which is where
                // AddDeploymentFiles writes both scripts.
                lsScriptToDo.AppendLine("    <file src=\"tools\\**\" target=\"tools\" />");
                lsScriptToDo.AppendLine("  </files>");
                lsScriptToDo.AppendLine("</package>");
            }
            // Each AppendLine adds Environment.NewLine, so the text ends with a line break.
            return lsScriptToDo.ToString();
        }

    }
}
