/*
 * Wraps Windows provisioning packages (.ppkg) as a silent deployment package, using properties and
 * paths that are shared with the base class. ReadAllMetaDataFromInstallerFile fills Manufacturer,
 * ArchitectureAsString and Product from the uploaded .ppkg file names. CreateDeployXML reads these
 * values at call time, so they must be set before it runs. The deploy XML it builds runs two
 * PowerShell scripts, which GetAdditionalScripts writes using GetPowershellScript, and it manages
 * an Uninstall registry entry named by UninstallKey. CopyAllFilesFromUploadedToFinalZip gathers
 * the .ppkg files and the setup archive contents into FinalZipPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Security.Principal;
using Microsoft.Win32;
using Newtonsoft.Json;

using Ionic.BZip2;
using Ionic.Zip;
using OffregLib;
using System.Text;

namespace elements
{
    public class clsNextFastPackagePPKG : clsNextFastPackage
    {

        /// <summary>
        /// Each instance starts with a fresh GUID, uppercased and wrapped in braces, so two
        /// packages built by separate instances get different product codes.
        /// </summary>
        string csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
        public override string UninstallKey
        {
            // If the key is set to an empty string, the next read generates a new GUID, so this
            // getter never returns "".
            get { if (csUninstallKey == "") { csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}"; } return csUninstallKey; }
            set { csUninstallKey = value;  }
        }
        /// <summary>
        /// Builds deploy.xml as plain string concatenation, so product, version and manufacturer
        /// text are inserted unescaped.
        /// </summary>
        public override void CreateDeployXML()
        {
            StringBuilder lsBuilder = new StringBuilder();

            lsBuilder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            lsBuilder.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            lsBuilder.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            lsBuilder.AppendLine("<metadata>");
            lsBuilder.AppendLine(" <productname>" + Product + "</productname>");
            lsBuilder.AppendLine(" <productversion>" + Version + "</productversion>");
            lsBuilder.AppendLine(" <productcode>" + UninstallKey + "</productcode>");
            lsBuilder.AppendLine(" <manufacturer>" + Manufacturer + "</manufacturer>");
            lsBuilder.AppendLine(" <packager>fentatia</packager>");
            lsBuilder.AppendLine(" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            lsBuilder.AppendLine(" <type>silent</type>");
            lsBuilder.AppendLine(" <releaseversion>" + ReleaseName + "</releaseversion>");
            lsBuilder.AppendLine(" <architecture>" + ArchitectureAsString + "</architecture>");
            // These four elements are written only when their values are non-empty, so empty
            // metadata leaves no empty tags.
            if (MainInstallFolderx86 != "") { lsBuilder.AppendLine("    <maininstallfolderx86>" + MainInstallFolderx86 + "</maininstallfolderx86>"); }
            if (MainInstallFolderx64 != "") { lsBuilder.AppendLine("    <maininstallfolderx64>" + MainInstallFolderx64 + "</maininstallfolderx64>"); }
            if (MainInstallExe != "") { lsBuilder.AppendLine("    <maininstallexe>" + MainInstallExe + "</maininstallexe>"); }
            if (Languages != "") { lsBuilder.AppendLine("    <languages>" + Languages + "</languages>"); }
            lsBuilder.AppendLine("</metadata>");
            lsBuilder.AppendLine("  <install>");
            lsBuilder.AppendLine("    <tasks>");

            // The script path is relative to the working directory, and its file name must match
            // the one GetAdditionalScripts writes.
            lsBuilder.AppendLine("         <execute path=\"powershell\">");
            lsBuilder.AppendLine("           <parameters>");
            lsBuilder.AppendLine("             <parameter>-ExecutionPolicy UnRestricted</parameter>");
            lsBuilder.AppendLine("             <parameter>-File \".\\installppkg.ps1\"</parameter>");
            lsBuilder.AppendLine("           </parameters>");
            lsBuilder.AppendLine("         </execute>");

            // The same UninstallKey is used here, in productcode and in removeregkey, so uninstall
            // deletes exactly the entry that install creates. Setting SystemComponent to 1 hides
            // the entry from the Windows installed-programs list.
            lsBuilder.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"DisplayName\" value=\"" + Product + " " + Version + "\" type=\"REG_SZ\" />");
            lsBuilder.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"DisplayVersion\" value=\"" + ReleaseName + "\" type=\"REG_SZ\" />");
            lsBuilder.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"Publisher\" value=\"" + Manufacturer + "\" type=\"REG_SZ\" />");
            lsBuilder.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");
            lsBuilder.AppendLine("    </tasks>");
            lsBuilder.AppendLine("  </install>");

            lsBuilder.AppendLine("  <uninstall>");
            lsBuilder.AppendLine("    <tasks>");

            lsBuilder.AppendLine("         <execute path=\"powershell\">");
            lsBuilder.AppendLine("           <parameters>");
            lsBuilder.AppendLine("             <parameter>-ExecutionPolicy UnRestricted</parameter>");
            lsBuilder.AppendLine("             <parameter>-File \".\\uninstallppkg.ps1\"</parameter>");
            lsBuilder.AppendLine("           </parameters>");
            lsBuilder.AppendLine("         </execute>");

            // The path ends in a backslash, which marks the whole Uninstall subkey for removal
            // rather than a single value.
            lsBuilder.AppendLine("         <removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\\\" />");
            lsBuilder.AppendLine("    </tasks>");
            lsBuilder.AppendLine("  </uninstall>");
            lsBuilder.AppendLine("<repair>");
            lsBuilder.AppendLine("<tasks>");
            // Repair does no work and ends with exit code 0.
            lsBuilder.AppendLine("<abort exitcode=\"0\" />");
            lsBuilder.AppendLine("</tasks>");
            lsBuilder.AppendLine("</repair>");

            lsBuilder.AppendLine("</deploy>");
            try
            {
                // Deploy is replaced before parsing, so if the text is not well-formed, such as a
                // product name containing "&", the catch leaves Deploy as an empty document.
                Deploy = new System.Xml.XmlDocument();
                Deploy.LoadXml(lsBuilder.ToString());
            }
            catch
            {

            }
        }
        /// <summary>
        /// Both files are overwritten if present. Any write exception propagates to the caller, so
        /// true is returned only when both scripts were written.
        /// </summary>
        public override bool GetAdditionalScripts(string lsTargetFolder)
        {
            File.WriteAllText(lsTargetFolder + "\\installppkg.ps1", GetPowershellScript("install"));
            File.WriteAllText(lsTargetFolder + "\\uninstallppkg.ps1", GetPowershellScript("uninstall"));            
            return true;
        }
        /// <summary>
        /// The generated script looks for .ppkg files in its own folder. With one file it uses that
        /// file, and with none $mainpackage stays ''. With two or more it compares only the first
        /// two paths returned and takes the longer one: for "a.ppkg" and "a-x64.ppkg" it picks the
        /// latter.
        /// </summary>
        public static string GetPowershellScript(string lsType)
        {
            StringBuilder lsbuilder = new StringBuilder();

            lsbuilder.AppendLine("$rootpath = $PSScriptRoot");
            lsbuilder.AppendLine("$mainpackage = ''");
            lsbuilder.AppendLine("$arr = [System.IO.Directory]::EnumerateFiles($rootpath,'*.ppkg','TopDirectoryOnly')");
            lsbuilder.AppendLine("");
            lsbuilder.AppendLine("if($arr.Count -eq 1)");
            lsbuilder.AppendLine("{");
            lsbuilder.AppendLine(" $mainpackage = [string]$arr");
            lsbuilder.AppendLine("}");
            lsbuilder.AppendLine("if($arr.Count -gt 1)");
            lsbuilder.AppendLine("{");
            lsbuilder.AppendLine(" if($arr[0].Length -gt $arr[1].Length)");
            lsbuilder.AppendLine(" {");
            lsbuilder.AppendLine(" $mainpackage = [Convert]::ToString($arr[0])");
            lsbuilder.AppendLine(" }");
            lsbuilder.AppendLine(" else");
            lsbuilder.AppendLine(" {");
            lsbuilder.AppendLine(" $mainpackage = [Convert]::ToString($arr[1])");
            lsbuilder.AppendLine(" }");
            lsbuilder.AppendLine("}");

            // Any lsType other than "install" produces the removal command.
            if (lsType == "install") { lsbuilder.AppendLine("Add-ProvisioningPackage -Path $mainpackage -ForceInstall -QuietInstall"); } else { lsbuilder.AppendLine("Remove-ProvisioningPackage -Path $mainpackage -ForceInstall -QuietInstall"); } 
            return lsbuilder.ToString();
        }
        /// <summary>
        /// Copies the uploaded .ppkg files first, then unpacks the setup archive into the same flat
        /// folder.
        /// </summary>
        public override void CopyAllFilesFromUploadedToFinalZip()
        {
            try
            {
                foreach (string file in Directory.GetFiles(UploadedPath))
                {
                    if (file.ToLower().EndsWith(".ppkg"))
                    {
                        try
                        {
                            // File.Copy does not overwrite, so an existing file of the same name
                            // makes the copy throw, and the catch keeps the existing file.
                            File.Copy(file, FinalZipPath + "\\" + Path.GetFileName(file));
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }
            // ZipFile.Read is outside any try, so a missing or unreadable setup archive throws to
            // the caller.
            using (ZipFile zip = ZipFile.Read(DeliveriesSetupPath))
            {
                foreach (ZipEntry e in zip)
                {
                    // Every entry whose name contains "deploy.xml" is skipped, so the archive's
                    // own deploy file does not replace the one built by CreateDeployXML.
                    if (e.FileName.ToLower().Contains("deploy.xml") == false)
                    {
                        try
                        {
                            writeToLogFile("adding file " + Path.GetFileName(e.FileName), false);
                            // The entry is extracted into memory first, and the stream is rewound
                            // so that CopyTo starts at byte zero instead of copying nothing.
                            MemoryStream ms = new MemoryStream();
                            e.Extract(ms);
                            ms.Seek(0, SeekOrigin.Begin);
                            // Folder structure in the archive is dropped, and FileMode.Create
                            // means that same-named entries from different folders overwrite each
                            // other, with the last one kept.
                            using (FileStream fs = new FileStream(FinalZipPath + "\\" + Path.GetFileName(e.FileName), FileMode.Create, FileAccess.Write))
                            {
                                ms.CopyTo(fs);
                            }
                        }
                        catch
                        {
                        } 
                    }
                }
            }
        }
        /// <summary>
        /// Every .ppkg file overwrites the architecture and KB values, so the last file in the
        /// GetFiles order decides them.
        /// </summary>
        public override void ReadAllMetaDataFromInstallerFile()
        {
            string lsArchitecture = "x64";
            string lsKB = "";
            clsString lsstr = new clsString();
            try
            {
                foreach (string file in Directory.GetFiles(UploadedPath))
                {
                    if (file.ToLower().EndsWith(".ppkg"))
                    {
                        // The x86 test runs after the arm64 test, so a name that contains both
                        // ends up as x86. A name that contains neither keeps the x64 default.
                        if (Path.GetFileNameWithoutExtension(file).ToLower().Contains("arm64")) { lsArchitecture = "arm64"; }
                        if (Path.GetFileNameWithoutExtension(file).ToLower().Contains("x86")) { lsArchitecture = "x86"; }
                        // The text that FindBetween returns between "-kb" and "-" in the
                        // lowercased name gets a "KB" prefix when it is non-empty. Otherwise lsKB
                        // stays "", and Product becomes empty as well.
                        lsKB = lsstr.FindBetween(Path.GetFileNameWithoutExtension(file).ToLower(), "-kb", "-");
                        if (lsKB != "") { lsKB = "KB" + lsKB; }
                    }
                }
            }
            catch
            {

            }
            // Manufacturer is always set to "Microsoft", whatever the files contain.
            Manufacturer = "Microsoft";
            ArchitectureAsString = lsArchitecture;
            Product = lsKB.ToUpper();
        }
    }
}
