/*
 * Turns prepared package content into deployable output for two package kinds that share the
 * clsNextFastPackage base. For the PSFX kind, CreateDeployXML writes a deploy document whose
 * install and uninstall tasks run PowerShell scripts and manage a hidden Uninstall registry entry.
 * SaveToFile builds an MSIX staging folder under FinalPath, writes appxmanifest.xml and then runs
 * makepri twice, makeappx and signtool in that fixed order. GetAdditionalScripts writes the
 * matching install, uninstall and sign scripts. For the script kind, the deploy document executes
 * each script found in UploadedPath. Both kinds fill FinalZipPath from UploadedPath and from the
 * entries of the DeliveriesSetupPath archive.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Data;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using Ionic.Zip;
using File = System.IO.File;

namespace elements
{
    /// <summary>
    /// Package kind whose MSIX is installed and removed by generated PowerShell scripts, while a
    /// registry entry under the Uninstall key carries the product name, version and publisher.
    /// </summary>
    public class clsNextFastPackagePSFX : clsNextFastPackage
    {
        /// <summary>
        /// Each instance starts with its own key: a new GUID in upper case inside braces, 38
        /// characters in all (8-4-4-4-12 hex digits plus hyphens and braces).
        /// </summary>
        private string csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
        public override string UninstallKey
        {
            get
            {
                // Assigning an empty string makes the next read create a fresh key. Null is not
                // caught by this test and is returned unchanged.
                if (csUninstallKey == "")
                    csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                return csUninstallKey;
            }
            set
            {
                csUninstallKey = value;
            }
        }
        /// <summary>
        /// Builds the deploy document as plain text and parses it at the end. Product, Version,
        /// Manufacturer and the other values are inserted without XML escaping.
        /// </summary>
        public override void CreateDeployXML()
        {
            StringBuilder loDeployXML = new StringBuilder();

            // metadata
            loDeployXML.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            loDeployXML.AppendLine(@"<?xml-stylesheet type=""text/xsl"" href=""deploy.xsl""?>");
            loDeployXML.AppendLine(@"<deploy xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""deploy.xsd"">");
            loDeployXML.AppendLine(@"<metadata>");
            loDeployXML.AppendLine(@" <productname>" + Product + "</productname>");
            loDeployXML.AppendLine(@" <productversion>" + Version + "</productversion>");
            loDeployXML.AppendLine(@" <productcode>" + UninstallKey + "</productcode>");
            loDeployXML.AppendLine(@" <manufacturer>" + Manufacturer + "</manufacturer>");
            loDeployXML.AppendLine(@" <packager>fentatia</packager>");
            // The creation date is the local date at build time, in yyyy-MM-dd form.
            loDeployXML.AppendLine(@" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            loDeployXML.AppendLine(@" <type>psfx</type>");
            loDeployXML.AppendLine(@" <releaseversion>" + ReleaseName + "</releaseversion>");
            // The optional elements appear only when their value is not the empty string.
            if (Languages != "")
                loDeployXML.AppendLine(@"    <languages>" + Languages + "</languages>");
            loDeployXML.AppendLine(@" <architecture>" + ArchitectureAsString + "</architecture>");
            if (MainInstallFolderx86 != "")
                loDeployXML.AppendLine(@"    <maininstallfolderx86>" + MainInstallFolderx86 + "</maininstallfolderx86>");
            if (MainInstallFolderx64 != "")
                loDeployXML.AppendLine(@"    <maininstallfolderx64>" + MainInstallFolderx64 + "</maininstallfolderx64>");
            if (MainInstallExe != "")
                loDeployXML.AppendLine(@"    <maininstallexe>" + MainInstallExe + "</maininstallexe>");
            loDeployXML.AppendLine(@"</metadata>");

            //  install msix
            loDeployXML.AppendLine(@"  <install>");
            loDeployXML.AppendLine(@"    <tasks>");
            // // powershell
            loDeployXML.AppendLine(@"         <execute path=""powershell"">");
            loDeployXML.AppendLine(@"           <parameters>");
            loDeployXML.AppendLine(@"             <parameter>-ExecutionPolicy UnRestricted</parameter>");
            loDeployXML.AppendLine(@"             <parameter>-File "".\installmsix.ps1""</parameter>");
            loDeployXML.AppendLine(@"           </parameters>");
            loDeployXML.AppendLine(@"         </execute>");
            // // dispatch
            loDeployXML.AppendLine(@"         <addregkey path=""HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + UninstallKey + @""" name=""DisplayName"" value=""" + Product + " " + Version + @""" type=""REG_SZ"" />");
            loDeployXML.AppendLine(@"         <addregkey path=""HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + UninstallKey + @""" name=""DisplayVersion"" value=""" + ReleaseName + @""" type=""REG_SZ"" />");
            loDeployXML.AppendLine(@"         <addregkey path=""HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + UninstallKey + @""" name=""Publisher"" value=""" + Manufacturer + @""" type=""REG_SZ"" />");
            loDeployXML.AppendLine(@"         <addregkey path=""HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + UninstallKey + @""" name=""SystemComponent"" value=""1"" type=""REG_DWORD"" />");
            loDeployXML.AppendLine(@"    </tasks>");
            loDeployXML.AppendLine(@"  </install>");

            // // uninstall msix
            loDeployXML.AppendLine(@"  <uninstall>");
            loDeployXML.AppendLine(@"    <tasks>");
            // // powershell
            loDeployXML.AppendLine(@"         <execute path=""powershell"">");
            loDeployXML.AppendLine(@"           <parameters>");
            loDeployXML.AppendLine(@"             <parameter>-ExecutionPolicy UnRestricted</parameter>");
            loDeployXML.AppendLine(@"             <parameter>-File "".\uninstallmsix.ps1""</parameter>");
            loDeployXML.AppendLine(@"           </parameters>");
            loDeployXML.AppendLine(@"         </execute>");
            // // dispatch
            loDeployXML.AppendLine(@"         <removeregkey path=""HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + UninstallKey + @"\"" />");
            loDeployXML.AppendLine(@"    </tasks>");
            loDeployXML.AppendLine(@"  </uninstall>");
            // Repair does no work and ends with exit code 0.
            loDeployXML.AppendLine(@"<repair>");
            loDeployXML.AppendLine(@"<tasks>");
            loDeployXML.AppendLine(@"<abort exitcode=""0"" />");
            loDeployXML.AppendLine(@"</tasks>");
            loDeployXML.AppendLine(@"</repair>");
            loDeployXML.AppendLine(@"<repair>");
            loDeployXML.AppendLine(@"<tasks>");
            loDeployXML.AppendLine(@"<abort exitcode=""0"" />");
            loDeployXML.AppendLine(@"</tasks>");
            loDeployXML.AppendLine(@"</repair>");
            loDeployXML.AppendLine(@"</deploy>");

            // Deploy is replaced before parsing. If LoadXml throws, for example on an unescaped
            // '&' in Product, the empty catch leaves Deploy as a new, empty XmlDocument.
            try
            {
                Deploy = new XmlDocument();
                Deploy.LoadXml(loDeployXML.ToString());
            }
            catch
            {
            }
        }
        /// <summary>
        /// Stages FinalPath, writes the manifest, builds resources.pri, packs the folder into
        /// lsTargetFile and signs it. Most file steps swallow their own errors. The tools run
        /// hidden and their exit codes are not read, so the method returns true whenever no
        /// uncaught exception occurs.
        /// </summary>
        public override bool SaveToFile(string lsTargetFile, DataTable loParamterTable)
        {
            writeToLogFile("savetomsix xxx ", false);
            // A tool copy under UploadedPath\windowskits replaces the inherited tool path only
            // when that file exists. Otherwise the base class value stays in place.
            if (File.Exists(UploadedPath + @"\windowskits\makeappx.exe")) makeAppXPath = UploadedPath + @"\windowskits\makeappx.exe";
            if (File.Exists(UploadedPath + @"\windowskits\makepri.exe")) makePriPath = UploadedPath + @"\windowskits\makepri.exe";
            // signing
            if (File.Exists(UploadedPath + @"\windowskits\signtool.exe")) signToolPath = UploadedPath + @"\windowskits\signtool.exe";
            // The signing arguments are assembled here but used only in the last step, after
            // makeappx has written lsTargetFile. The target path is wrapped in quotes so spaces
            // survive.
            string lsParameters = @"sign -kvu " + this.certificateKVU + @" -kvt " + this.certificateKVT + @" -kvi " + this.certificateKVI + @" -kvs " + this.certificateKVS + @" -kvc " + this.certificateKVC + @" -tr http://timestamp.digicert.com -v """ + lsTargetFile + @"""";

            try
            {
                // A recursive delete clears any staging left from a previous run. A missing folder
                // throws, and the empty catch ignores it.
                Directory.Delete(FinalPath, true);
            }
            catch
            {
            }
            try
            {
                Directory.CreateDirectory(FinalPath);
            }
            catch
            {
            }
            try
            {
                Directory.CreateDirectory(FinalPath + "\\VFS");
            }
            catch
            {
            }
            // externalscripts receives a full copy of ExtractedPath, which is then reduced to
            // content files below.
            string lsMappingXMLFolder = FinalPath + @"\externalscripts";
            try
            {
                Directory.CreateDirectory(FinalPath + "\\assets");
            }
            catch { }
            try
            {
                Directory.CreateDirectory(FinalPath + "\\externalscripts");
            }
            catch { }
            try
            {
                // The logo becomes assets\store.png. If this copy fails, CreateNewImageSize finds
                // no source and writes neither square icon.
                File.Copy(ImageLogoPath, FinalPath + "\\assets\\store.png", true);
            }
            catch { }

            // The 44 and 150 pixel squares are the files that the manifest's Square44x44Logo and
            // Square150x150Logo point to.
            CreateNewImageSize(FinalPath + "\\assets\\store.png", FinalPath + "\\assets\\Store_44x44.png", 44);
            CreateNewImageSize(FinalPath + "\\assets\\store.png", FinalPath + "\\assets\\Store_150x150.png", 150);
            string lsSourcePath = ExtractedPath;
            // The mapping table is copied and only written to the log here. Each row shows its
            // lookfor and replace values.
            DataTable dtVirtualMappingTable = VirtualMappingTable.Copy();

            writeToLogFile("savetomsix virtualmappingtable " + dtVirtualMappingTable.Rows.Count.ToString(), false);
            foreach (DataRow rowVirtualMap in dtVirtualMappingTable.Rows)
            {
                writeToLogFile("savetomsix virtualmappingtable [" + rowVirtualMap["lookfor"].ToString() + "] [" + rowVirtualMap["replace"].ToString() + "]", false);
            }


            try
            {
                // After the copy, the package manifest, content types, block map and other
                // packaging metadata files that came from ExtractedPath are deleted one by one.
                // Each delete has its own catch, so one missing file does not stop the others.
                CopyFolderSimple(lsSourcePath, lsMappingXMLFolder);
            }
            catch { }
            try
            {
                File.Delete(lsMappingXMLFolder + @"\appxmanifest.xml");
            }
            catch { }
            try
            {
                File.Delete(lsMappingXMLFolder + @"\[Content_Types].xml");
            }
            catch { }
            try
            {
                File.Delete(lsMappingXMLFolder + @"\AppxBlockMap.xml");
            }
            catch { }
            try
            {
                File.Delete(lsMappingXMLFolder + @"\FilesystemMetadata.xml");
            }
            catch { }

            try
            {
                File.Delete(lsMappingXMLFolder + @"\PackageHistory.xml");
            }
            catch { }
            try
            {
                File.Delete(lsMappingXMLFolder + @"\SequencerTemplate.appvt");
            }
            catch { }
            try
            {
                File.Delete(lsMappingXMLFolder + @"\StreamMap.xml");
            }
            catch { }

            // Top-level .dat files move from externalscripts to the FinalPath root. Copy does not
            // overwrite, so if a file of that name already exists the copy throws, the delete is
            // skipped, and the file stays in externalscripts.
            string[] lsDatFiles = Directory.GetFiles(lsMappingXMLFolder, "*.dat", SearchOption.TopDirectoryOnly);
            foreach (string lsFile in lsDatFiles)
            {
                try
                {
                    File.Copy(lsFile, FinalPath + "\\" + Path.GetFileName(lsFile));
                    File.Delete(lsFile);
                }
                catch { }
            }

            StringBuilder loManifest = new StringBuilder();
            // The identity name is a fresh GUID unless OriginalSoftwareId is set. For example,
            // "abc" with Architecture x64 gives "abc-x64-MUI".
            string lsSoftwareId = Guid.NewGuid().ToString().ToUpper();
            if (OriginalSoftwareId != "") lsSoftwareId = OriginalSoftwareId + "-" + Architecture.ToString() + "-MUI";
            // Trim drops the leading space when Manufacturer is empty. For example, "" plus " "
            // plus "Tool" becomes "Tool".
            string lsDisplayName = Manufacturer + " " + Product;
            lsDisplayName = lsDisplayName.Trim();
            string lsPublisherDisplayName = Manufacturer;
            if (lsPublisherDisplayName == "") lsPublisherDisplayName = "Unknown";
            loManifest.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            loManifest.AppendLine(@"<Package xmlns=""http://schemas.microsoft.com/appx/manifest/foundation/windows10"" xmlns:uap=""http://schemas.microsoft.com/appx/manifest/uap/windows10"" xmlns:uap2=""http://schemas.microsoft.com/appx/manifest/uap/windows10/2"" xmlns:uap3=""http://schemas.microsoft.com/appx/manifest/uap/windows10/3"" xmlns:uap4=""http://schemas.microsoft.com/appx/manifest/uap/windows10/4"" xmlns:uap6=""http://schemas.microsoft.com/appx/manifest/uap/windows10/6"" xmlns:uap7=""http://schemas.microsoft.com/appx/manifest/uap/windows10/7"" xmlns:uap8=""http://schemas.microsoft.com/appx/manifest/uap/windows10/8"" xmlns:mobile=""http://schemas.microsoft.com/appx/manifest/mobile/windows10"" xmlns:iot=""http://schemas.microsoft.com/appx/manifest/iot/windows10"" xmlns:desktop=""http://schemas.microsoft.com/appx/manifest/desktop/windows10"" xmlns:desktop2=""http://schemas.microsoft.com/appx/manifest/desktop/windows10/2"" xmlns:desktop4=""http://schemas.microsoft.com/appx/manifest/desktop/windows10/4"" xmlns:desktop6=""http://schemas.microsoft.com/appx/manifest/desktop/windows10/6"" xmlns:rescap=""http://schemas.microsoft.com/appx/manifest/foundation/windows10/restrictedcapabilities"" xmlns:rescap3=""http://schemas.microsoft.com/appx/manifest/foundation/windows10/restrictedcapabilities/3"" xmlns:rescap6=""http://schemas.microsoft.com/appx/manifest/foundation/windows10/restrictedcapabilities/6"" xmlns:com=""http://schemas.microsoft.com/appx/manifest/com/windows10"" IgnorableNamespaces=""uap3 uap8 desktop2 desktop4 desktop6 rescap6"" xmlns:mp=""http://schemas.microsoft.com/appx/2014/phone/manifest"">");
            // MSIX requires Version to be a four-part numeric version, so ReleaseName must have
            // that form. For signtool to sign the package, Publisher must match the subject of the
            // signing certificate. Name is written first on the Identity element, which the
            // generated scripts rely on when they read it back.
            loManifest.AppendLine(@" <Identity Name=""" + lsSoftwareId + @""" Publisher=""" + certificatePublisher + @""" Version=""" + ReleaseName + @""" ProcessorArchitecture=""" + Architecture.ToString() + @""" />");
            loManifest.AppendLine(@"  <Properties>");
            loManifest.AppendLine(@"    <DisplayName>" + lsDisplayName + @"</DisplayName>");
            loManifest.AppendLine(@"    <PublisherDisplayName>" + lsPublisherDisplayName + @"</PublisherDisplayName>");
            loManifest.AppendLine(@"    <Description>Reserved</Description>");
            loManifest.AppendLine(@"    <Logo>Assets\Store.png</Logo>");
            loManifest.AppendLine(@"  </Properties>");

            loManifest.AppendLine(@"  <Resources>");
            loManifest.AppendLine(@"    <Resource Language=""en-us"" />");
            loManifest.AppendLine(@"  </Resources>");
            loManifest.AppendLine(@"  <Dependencies>");
            // Two device families are listed: MSIXCore.Desktop covers Windows versions before 10,
            // and Windows.Desktop covers Windows 10 from build 14393.
            loManifest.AppendLine(@"    <TargetDeviceFamily Name=""MSIXCore.Desktop"" MinVersion=""6.1.7601.0"" MaxVersionTested=""10.0.10240.0"" />");
            loManifest.AppendLine(@"    <TargetDeviceFamily Name=""Windows.Desktop"" MinVersion=""10.0.14393.0"" MaxVersionTested=""10.0.18335.0"" />");
            loManifest.AppendLine(@"  </Dependencies>");
            loManifest.AppendLine(@"  <Capabilities>");
            // runFullTrust is the restricted capability that the Windows.FullTrustApplication
            // entry point below requires.
            loManifest.AppendLine(@"  <rescap:Capability Name=""runFullTrust"" />");
            loManifest.AppendLine(@" </Capabilities> ");
            loManifest.AppendLine(@"  <Applications>");
            // The package declares one application entry that points to dummy.exe.
            // AppListEntry="none" keeps it out of the app list.
            loManifest.AppendLine(@"  <Application Id=""package0"" Executable=""dummy.exe"" EntryPoint=""Windows.FullTrustApplication"">");
            loManifest.AppendLine(@"      <uap:VisualElements BackgroundColor=""transparent"" DisplayName=""" + Product + @""" Square44x44Logo=""Assets\Store_44x44.png"" Square150x150Logo=""Assets\Store_150x150.png"" Description=""" + Product + @""" AppListEntry=""none"" />");
            loManifest.AppendLine(@"  </Application>");
            loManifest.AppendLine(@"  </Applications>");
            loManifest.AppendLine(@"</Package>");

            // The manifest lands at the FinalPath root. The makepri call below names it
            // AppXManifest.xml, which resolves to the same file because Windows paths are
            // case-insensitive.
            File.WriteAllText(FinalPath + "\\appxmanifest.xml", loManifest.ToString());


            // pri

            string lsWorkPath;
            string lsParameter;

            // The first makepri run (createconfig) writes priconfig.xml into ExtractedPath with
            // en-US as the default qualifier. The second run depends on that file.
            lsParameter = @"createconfig /cf """ + ExtractedPath + @"\priconfig.xml"" /dq en-US";
            writeToLogFile("executing: " + makeAppXPath, false);
            writeToLogFile("parameters: " + lsParameter, false);
            Process loZipLoadProcess = new Process
            {
                StartInfo = { FileName = makePriPath, Arguments = lsParameter, WindowStyle = ProcessWindowStyle.Hidden }
            };
            loZipLoadProcess.Start();
            loZipLoadProcess.WaitForExit();

            // The second makepri run indexes FinalPath using that config and the manifest. It
            // writes resources.pri into FinalPath, overwriting any existing file (/o), so the pack
            // step includes it.
            lsParameter = $"new /pr \"{FinalPath}\" /cf \"{ExtractedPath}\\priconfig.xml\" /mn \"{FinalPath}\\AppXManifest.xml\" /o /of \"{FinalPath}\\resources.pri\"";
            writeToLogFile("executing: " + makeAppXPath, false);
            writeToLogFile("parameters: " + lsParameter, false);
            Process loZipLoadProcess1 = new Process
            {
                StartInfo = { FileName = makePriPath, Arguments = lsParameter, WindowStyle = ProcessWindowStyle.Hidden }
            };
            loZipLoadProcess1.Start();
            loZipLoadProcess1.WaitForExit();

            // // preparing parameters
            // // makeappx

            lsWorkPath = FinalPath;
            // makeappx packs the whole staging folder into lsTargetFile, using SHA256 block hashes
            // (/h), verbose output (/v) and no semantic validation of the package (/nv).
            lsParameter = @"pack /v /h SHA256 /d """ + lsWorkPath + @""" /p """ + lsTargetFile + @""" /nv";

            writeToLogFile("executing: " + makeAppXPath, false);
            writeToLogFile("parameters: " + lsParameter, false);
            Process loZipLoadProcess2 = new Process
            {
                StartInfo = { FileName = makeAppXPath, Arguments = lsParameter, WindowStyle = ProcessWindowStyle.Hidden }
            };
            loZipLoadProcess2.Start();
            loZipLoadProcess2.WaitForExit();

            // signing

            Process loZipLoadProcess3 = new Process
            {
                StartInfo = { FileName = signToolPath, Arguments = lsParameters, WindowStyle = ProcessWindowStyle.Hidden }
            };
            loZipLoadProcess3.Start();
            loZipLoadProcess3.WaitForExit();

            return true;
        }
        /// <summary>
        /// Writes the three generated scripts into lsTargetFolder, then copies each top-level file
        /// of appVExternalPath into FinalZipPath. Nothing here catches exceptions, so an existing
        /// target file makes File.Copy throw out of the method.
        /// </summary>
        public override bool GetAdditionalScripts(string lsTargetFolder)
        {
            File.WriteAllText(lsTargetFolder + "\\installmsix.ps1", GetPowershellScript("install"));
            File.WriteAllText(lsTargetFolder + "\\uninstallmsix.ps1", GetPowershellScript("uninstall"));
            File.WriteAllText(lsTargetFolder + "\\sign.ps1", GetPowershellScript("sign"));
            foreach (string file in Directory.GetFiles(appVExternalPath, "*.*"))
            {

                File.Copy(file, FinalZipPath + "\\" + Path.GetFileName(file));
            }
            return true;
        }
        /// <summary>
        /// Returns PowerShell text. Every variant first picks the MSIX that sits next to the
        /// script. With exactly one file it uses that file. With more, it compares only the first
        /// two enumerated paths and takes the longer one: for "...\app.msix" and "...\app-x64.msix"
        /// it takes the second. With none, $mainpackage stays an empty string.
        /// </summary>
        private static string GetPowershellScript(string lsType)
        {
            StringBuilder loScript = new StringBuilder();
            loScript.AppendLine(@"$rootpath = $PSScriptRoot");
            loScript.AppendLine(@"$arr = [System.IO.Directory]::EnumerateFiles($rootpath,'*.msix','TopDirectoryOnly')");
            loScript.AppendLine(@"$mainpackage = ''");
            loScript.AppendLine(@"");
            loScript.AppendLine(@"if($arr.Count -eq 1)");
            loScript.AppendLine(@"{");
            loScript.AppendLine(@" $mainpackage = $arr[0]");
            loScript.AppendLine(@"}");
            loScript.AppendLine(@"if($arr.Count -gt 1)");
            loScript.AppendLine(@"{");
            loScript.AppendLine(@" if($arr[0].Length -gt $arr[1].Length)");
            loScript.AppendLine(@" {");
            loScript.AppendLine(@" $mainpackage = $arr[0]");
            loScript.AppendLine(@" }");
            loScript.AppendLine(@" else");
            loScript.AppendLine(@" {");
            loScript.AppendLine(@" $mainpackage = $arr[1]");
            loScript.AppendLine(@" }");
            loScript.AppendLine(@"}");
            if (lsType == "sign")
            {
                // The sign variant runs signtool from a fixed Windows Kits path. -a lets signtool
                // choose the certificate, and both file and timestamp digests use SHA256.
                loScript.AppendLine(@"$filepath='c:\Program Files (x86)\Windows Kits\10\bin\10.0.18362.0\x64\signtool.exe'");
                loScript.AppendLine(@"$arguments='sign -a -tr http://rfc3161timestamp.globalsign.com/advanced -fd SHA256 -td SHA256 -v ""' + $mainpackage + '""'");
                loScript.AppendLine(@"Start-Process -FilePath $filepath -ArgumentList $arguments");
            }
            else
            {
                // Install and uninstall read appxmanifest.xml from inside the MSIX as a zip
                // archive. They cut out the Identity Name value: from `<Identity
                // Name="abc-x64-MUI" Publisher=...` they take the text after `Identity Name="` up
                // to the next quote, giving abc-x64-MUI.
                loScript.AppendLine(@"$mainpackageid = ''");
                loScript.AppendLine(@"");
                loScript.AppendLine(@"if ([System.IO.File]::Exists($mainpackage))");
                loScript.AppendLine(@"{");
                loScript.AppendLine(@"try");
                loScript.AppendLine(@"{");
                loScript.AppendLine(@"	[Reflection.Assembly]::LoadWithPartialName('System.IO.Compression.FileSystem')");
                loScript.AppendLine(@"	$zipstream = [System.IO.Compression.ZipFile]::OpenRead($mainpackage)");
                loScript.AppendLine(@"");
                loScript.AppendLine(@"    foreach($zippedfile in $zipstream.Entries)");
                loScript.AppendLine(@"    {");
                loScript.AppendLine(@"        if($zippedfile.Name.ToLower() -eq 'appxmanifest.xml')");
                loScript.AppendLine(@"        {");
                loScript.AppendLine(@"            $memorystream = New-Object System.IO.MemoryStream");
                loScript.AppendLine(@"            $file = $zippedfile.Open()");
                loScript.AppendLine(@"            $file.CopyTo($memorystream)");
                loScript.AppendLine(@"            $file.Close");
                loScript.AppendLine(@"            $memorystream.Position=0;");
                loScript.AppendLine(@"            $streamread = New-Object System.IO.StreamReader($memorystream)");
                loScript.AppendLine(@"            $stringstream = $streamread.ReadToEnd()");
                loScript.AppendLine(@"            $mainpackageid = $stringstream.Substring($stringstream.IndexOf('Identity Name=""') + 'Identity Name=""'.Length)");
                loScript.AppendLine(@"            $mainpackageid = $mainpackageid.SubString(0,$mainpackageid.IndexOf('""'))");
                loScript.AppendLine(@"            break;");
                loScript.AppendLine(@"        }");
                loScript.AppendLine(@"    }");
                loScript.AppendLine(@"}");
                loScript.AppendLine(@"catch { }");
                loScript.AppendLine(@"");
                loScript.AppendLine(@"");
                if (lsType == "uninstall")
                {
                    // Uninstall finds every installed package with that name for all users and
                    // removes each by its full name. A failure on one package does not stop the
                    // loop.
                    loScript.AppendLine(@"    $packages = Get-AppPackage -Name $mainpackageid -AllUsers");
                    loScript.AppendLine(@"    foreach($package in $packages)");
                    loScript.AppendLine(@"    {");
                    loScript.AppendLine(@"        try {");
                    loScript.AppendLine(@"            Remove-AppPackage -AllUsers -Package $package.PackageFullName");
                    loScript.AppendLine(@"        }");
                    loScript.AppendLine(@"        catch { }");
                    loScript.AppendLine(@"    }");
                }
                else
                {
                    // Install provisions the MSIX for all users on the running system without a
                    // license file. Errors are ignored.
                    loScript.AppendLine(@"    try {");
                    loScript.AppendLine(@"        Add-AppProvisionedPackage -Online -PackagePath $mainpackage -SkipLicense");
                    loScript.AppendLine(@"    }");
                    loScript.AppendLine(@"    catch { }");
                }
                // This brace closes the existence check, so neither variant does anything when no
                // MSIX was found.
                loScript.AppendLine(@"}");
                loScript.AppendLine(@"");
            }
            return loScript.ToString();
        }
        /// <summary>
        /// Scans lsLine for the first lsStart and then for the next lsEnd after it, and returns the
        /// text between them, or "" if none is found. Trace for "a[bc]d" with "[" and "]": the
        /// start is found at 1, the scan resumes at 2, and the end is found at 4, giving
        /// Substring(2, 2) = "bc".
        /// </summary>
        private string FindBetween(string lsLine, string lsStart, string lsEnd)
        {
            int startAt = 0;
            int iStartPos = 0;
            string lsReturn = "";
            bool lbStartFound = false;
            if (lsLine.Length > 0)
                do
                {
                    // Once a start is found, lbStartFound blocks later matches of lsStart, so the
                    // first start is kept.
                    if (lsLine.Substring(startAt, lsStart.Length) == lsStart && !lbStartFound)
                    {
                        iStartPos = startAt;
                        lbStartFound = true;
                        // Skipping past lsStart means an lsEnd equal to lsStart is not matched
                        // against the same characters.
                        startAt = startAt + lsStart.Length;                    // move pairs
                    }

                    if (lsLine.Substring(startAt, lsEnd.Length) == lsEnd)
                    {
                        if (lbStartFound)
                        {
                            lsReturn = lsLine.Substring(iStartPos + lsStart.Length, (startAt - iStartPos) - lsStart.Length);
                            break;
                        }
                        else
                        {
                            lbStartFound = false;
                        }
                    }
                    startAt++;
                } while (startAt < lsLine.Length - lsStart.Length);

            return lsReturn;
        }
        /// <summary>
        /// Fills FinalZipPath with the uploaded .appx, .msix and .appxbundle files (matched
        /// case-insensitively), the external files listed in the parameter table, and the setup
        /// archive's entries. All of this sits in one try, so an early exception, such as a main
        /// package that already exists in the target, also skips the later steps.
        /// </summary>
        public override void CopyAllFilesFromUploadedToFinalZip()
        {
            // copy  MAIN installers
            try
            {
                foreach (string file in Directory.GetFiles(UploadedPath, "*.*", SearchOption.TopDirectoryOnly))
                {
                    bool lbCopy = false;
                    if (file.ToLower().EndsWith(".appx")) lbCopy = true;
                    if (file.ToLower().EndsWith(".msix")) lbCopy = true;
                    if (file.ToLower().EndsWith(".appxbundle")) lbCopy = true;
                    if (lbCopy)
                        File.Copy(file, FinalZipPath + "\\" + Path.GetFileName(file));
                }


                // copy additional files to the final zip folder
                foreach (DataRow rowAdditionalFile in FastWrapperParameterTable.Select("type='externalfile'"))
                {
                    try
                    {
                        // Each externalfile row copies the path in parameter1 to the file name in
                        // the name column, overwriting. A failing row is skipped on its own.
                        File.Copy(rowAdditionalFile["parameter1"].ToString(), FinalZipPath + "\\" + rowAdditionalFile["name"].ToString(), true);
                    }
                    catch
                    { }
                }

                using (ZipFile loDeliveriesSetupMsi = ZipFile.Read(DeliveriesSetupPath))
                {
                    foreach (ZipEntry ze in loDeliveriesSetupMsi)
                    {
                        // The test is a substring match, so an entry such as "old_deploy.xml" is
                        // also left out, while "deploy.xsl" is kept.
                        if (!ze.FileName.ToLower().Contains("deploy.xml"))
                        {
                            try
                            {
                                writeToLogFile("adding file " + Path.GetFileName(ze.FileName), false);
                                MemoryStream memory = new MemoryStream();
                                ze.Extract(memory);
                                memory.Seek(0, SeekOrigin.Begin);
                                // Entries are flattened to their file name, so archive subfolders
                                // are lost and same-named entries overwrite each other. A folder
                                // entry yields an empty name, opening a FileStream on the folder
                                // itself throws, and the catch skips it.
                                using (FileStream file = new FileStream(FinalZipPath + "\\" + Path.GetFileName(ze.FileName), FileMode.Create, System.IO.FileAccess.Write))
                                {
                                    memory.CopyTo(file);
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Draws the source stretched onto a liHeight-by-liHeight square, so a non-square logo is
        /// distorted. A missing source or any GDI+ error leaves no target file and raises nothing.
        /// </summary>
        private static void CreateNewImageSize(string lsSourceFile, string lsTargetFile, int liHeight)
        {
            try
            {
                if (File.Exists(lsSourceFile))
                {
                    Bitmap bm = new Bitmap(lsSourceFile);
                    Bitmap bmNew = new Bitmap(liHeight, liHeight);
                    Graphics g = Graphics.FromImage(bmNew);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.DrawImage(bm, 0, 0, liHeight, liHeight);
                    bmNew.Save(lsTargetFile);
                    bmNew.Dispose(); // removes bitmap from memory
                    g.Dispose();
                }
            }
            catch { }
        }
        /// <summary>
        /// Architecture is fixed to x64. It then flows into the manifest's ProcessorArchitecture
        /// and into the -x64-MUI identity suffix.
        /// </summary>
        public override void ReadAllMetaDataFromInstallerFile()
        {
            Architecture = clsNextFastPackage.ArchitectureType.x64;
        }
    }



    /// <summary>
    /// Package kind that deploys by running the script files supplied in UploadedPath, in place of
    /// a single installer.
    /// </summary>
    public class clsNextFastPackageScript : clsNextFastPackage
    {
        /// <summary>
        /// Same key handling as the PSFX kind: a braced upper-case GUID per instance, recreated
        /// when the key is set to an empty string.
        /// </summary>
        private string csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
        public override string UninstallKey
        {
            get
            {
                if (csUninstallKey == "")
                    csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                return csUninstallKey;
            }
            set
            {
                csUninstallKey = value;
            }
        }
        /// <summary>
        /// Builds the deploy document with one execute task per recognised script file in
        /// UploadedPath. Values are inserted unescaped, and a parse failure leaves Deploy empty, as
        /// in the PSFX kind.
        /// </summary>
        public override void CreateDeployXML()
        {
            StringBuilder loDeployXML = new StringBuilder();

            // metadata
            loDeployXML.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            loDeployXML.AppendLine(@"<?xml-stylesheet type=""text/xsl"" href=""deploy.xsl""?>");
            loDeployXML.AppendLine(@"<deploy xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""deploy.xsd"">");
            loDeployXML.AppendLine(@"<metadata>");
            loDeployXML.AppendLine(@" <productname>" + Product + "</productname>");
            loDeployXML.AppendLine(@" <productversion>" + Version + "</productversion>");
            loDeployXML.AppendLine(@" <productcode>" + UninstallKey + "</productcode>");
            loDeployXML.AppendLine(@" <manufacturer>" + Manufacturer + "</manufacturer>");
            loDeployXML.AppendLine(@" <packager>fentatia</packager>");
            loDeployXML.AppendLine(@" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            loDeployXML.AppendLine(@" <type>script</type>");
            loDeployXML.AppendLine(@" <releaseversion>" + ReleaseName + "</releaseversion>");
            if (Languages != "")
                loDeployXML.AppendLine(@"    <languages>" + Languages + "</languages>");
            loDeployXML.AppendLine(@" <architecture>" + ArchitectureAsString + "</architecture>");
            if (MainInstallFolderx86 != "")
                loDeployXML.AppendLine(@"    <maininstallfolderx86>" + MainInstallFolderx86 + "</maininstallfolderx86>");
            if (MainInstallFolderx64 != "")
                loDeployXML.AppendLine(@"    <maininstallfolderx64>" + MainInstallFolderx64 + "</maininstallfolderx64>");
            if (MainInstallExe != "")
                loDeployXML.AppendLine(@"    <maininstallexe>" + MainInstallExe + "</maininstallexe>");
            loDeployXML.AppendLine(@"</metadata>");

            //  install scripts
            loDeployXML.AppendLine(@"  <install>");
            loDeployXML.AppendLine(@"    <tasks>");
            // Tasks follow the order in which Directory.GetFiles returns the files, and .NET does
            // not guarantee that order. Extensions are compared in lower case, and files with
            // other extensions get no task.
            string[] loFiles = Directory.GetFiles(UploadedPath, "*.*", SearchOption.TopDirectoryOnly);
            foreach (string loFile in loFiles)
            {
                string lsFileName = Path.GetFileName(loFile);
                if (lsFileName.ToLower().EndsWith(".ps1"))
                {
                    // PowerShell files run with -ExecutionPolicy Bypass and never receive
                    // UploadParameter0.
                    loDeployXML.AppendLine(@"                 <execute path=""powershell.exe"">");
                    loDeployXML.AppendLine(@"                     <parameters>");
                    loDeployXML.AppendLine(@"                         <parameter>-ExecutionPolicy Bypass</parameter>");
                    loDeployXML.AppendLine(@"                         <parameter>-File "".\" + lsFileName + "\"</parameter>");
                    loDeployXML.AppendLine(@"                     </parameters>");
                    loDeployXML.AppendLine(@"                 </execute>");
                }
                if (lsFileName.ToLower().EndsWith(".vbs"))
                {
                    // .vbs, .cmd, .bat and .js files are executed directly by file name.
                    // UploadParameter0 is passed as their single parameter only when it is not
                    // empty.
                    loDeployXML.AppendLine(@"                 <execute path=""" + lsFileName + "\">");
                    if (UploadParameter0 != "")
                    {
                        loDeployXML.AppendLine(@"                   <parameters>");
                        loDeployXML.AppendLine(@"                      <parameter>" + UploadParameter0 + "</parameter>");
                        loDeployXML.AppendLine(@"                   </parameters>");
                    }
                    loDeployXML.AppendLine(@"                 </execute>");
                }
                if (lsFileName.ToLower().EndsWith(".cmd"))
                {
                    loDeployXML.AppendLine(@"                 <execute path=""" + lsFileName + "\">");
                    if (UploadParameter0 != "")
                    {
                        loDeployXML.AppendLine(@"                   <parameters>");
                        loDeployXML.AppendLine(@"                      <parameter>" + UploadParameter0 + "</parameter>");
                        loDeployXML.AppendLine(@"                   </parameters>");
                    }
                    loDeployXML.AppendLine(@"                 </execute>");
                }
                if (lsFileName.ToLower().EndsWith(".bat"))
                {
                    loDeployXML.AppendLine(@"                 <execute path=""" + lsFileName + "\">");
                    if (UploadParameter0 != "")
                    {
                        loDeployXML.AppendLine(@"                   <parameters>");
                        loDeployXML.AppendLine(@"                      <parameter>" + UploadParameter0 + "</parameter>");
                        loDeployXML.AppendLine(@"                   </parameters>");
                    }
                    loDeployXML.AppendLine(@"                 </execute>");
                }
                if (lsFileName.ToLower().EndsWith(".js"))
                {
                    loDeployXML.AppendLine(@"                 <execute path=""" + lsFileName + "\">");
                    if (UploadParameter0 != "")
                    {
                        loDeployXML.AppendLine(@"                   <parameters>");
                        loDeployXML.AppendLine(@"                      <parameter>" + UploadParameter0 + "</parameter>");
                        loDeployXML.AppendLine(@"                   </parameters>");
                    }
                    loDeployXML.AppendLine(@"                 </execute>");
                }
            }
            loDeployXML.AppendLine(@"    </tasks>");
            loDeployXML.AppendLine(@"  </install>");

            // no uninstall
            loDeployXML.AppendLine(@"  <uninstall>");
            loDeployXML.AppendLine(@"    <tasks>");
            loDeployXML.AppendLine(@"   <continue exitcode=""0"" />");
            loDeployXML.AppendLine(@"    </tasks>");
            loDeployXML.AppendLine(@"  </uninstall>");
            loDeployXML.AppendLine(@"<repair>");
            loDeployXML.AppendLine(@"<tasks>");
            loDeployXML.AppendLine(@"<abort exitcode=""0"" />");
            loDeployXML.AppendLine(@"</tasks>");
            loDeployXML.AppendLine(@"</repair>");
            loDeployXML.AppendLine(@"</deploy>");

            try
            {
                Deploy = new XmlDocument();
                Deploy.LoadXml(loDeployXML.ToString());
            }
            catch
            {
            }
        }
        /// <summary>
        /// Copies uploaded files to FinalZipPath, except .zip and .7z files, which are opened with
        /// Ionic's ZipFile and extracted instead. An archive that cannot be read is skipped and is
        /// not copied either. Then every entry of the setup archive except deploy.xml is written
        /// flattened into FinalZipPath.
        /// </summary>
        public override void CopyAllFilesFromUploadedToFinalZip()
        {

            // copy  MAIN installers
            try
            {
                foreach (string file in Directory.GetFiles(UploadedPath))
                {
                    if (file.ToLower().EndsWith(".zip") || file.ToLower().EndsWith(".7z"))
                    {
                        try
                        {
                            ZipFile unzip = new ZipFile(file);
                            // The base path gets exactly one trailing separator, so the prefix
                            // test below rejects a sibling folder such as "...\out2" against a
                            // base of "...\out".
                            string lsBaseFolder = Path.GetFullPath(FinalZipPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                            foreach (ZipEntry zeEntry in unzip)
                            {
                                // Each entry is resolved against the base folder. An entry named
                                // "..\x.txt" resolves outside it, fails the prefix test and is
                                // skipped.
                                string lsEntryTarget = Path.GetFullPath(Path.Combine(lsBaseFolder, zeEntry.FileName));
                                if (!lsEntryTarget.StartsWith(lsBaseFolder, StringComparison.OrdinalIgnoreCase))
                                    continue;
                                // Entries keep their relative folders inside FinalZipPath, and
                                // existing files are overwritten silently.
                                zeEntry.Extract(FinalZipPath, ExtractExistingFileAction.OverwriteSilently);
                            }
                            continue;
                        }
                        catch
                        {
                            continue;
                        }
                    }
                    // Plain files are copied without overwrite. An exception here leaves the loop
                    // through the outer catch, and the remaining uploaded files are not copied.
                    File.Copy(file, FinalZipPath + "\\" + Path.GetFileName(file));
                }
            }
            catch { }

            // Unlike the PSFX kind, this block sits outside any try, so a missing or unreadable
            // DeliveriesSetupPath raises an exception to the caller.
            using (ZipFile loDeliveriesSetupMsi = ZipFile.Read(DeliveriesSetupPath))
            {
                foreach (ZipEntry ze in loDeliveriesSetupMsi)
                {
                    if (!ze.FileName.ToLower().Contains("deploy.xml"))
                    {
                        try
                        {
                            writeToLogFile("adding file " + Path.GetFileName(ze.FileName), false);
                            MemoryStream memory = new MemoryStream();
                            ze.Extract(memory);
                            memory.Seek(0, SeekOrigin.Begin);
                            using (FileStream file = new FileStream(FinalZipPath + "\\" + Path.GetFileName(ze.FileName), FileMode.Create, System.IO.FileAccess.Write))
                            {
                                memory.CopyTo(file);
                            }
                        }
                        catch { }
                    }
                }
            }

        }
        /// <summary>
        /// The script kind reads no metadata, and its properties keep whatever values they already
        /// have.
        /// </summary>
        public override void ReadAllMetaDataFromInstallerFile()
        {
        }
    }
}
