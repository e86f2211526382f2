/*
 * Builds an offline Intune deployment folder for one package. It reads shop settings from a
 * name/value parameter table, copies IntuneWinAppUtil and an upload tool into DeployPath, and
 * writes package metadata to intuneoffline.xml. It then renders HTML description pages into
 * intuneoffline.pdf with wkhtmltopdf, runs IntuneWinAppUtil over the package folder, and turns a
 * zipped script template into integrate_in_intune.ps1. The settings read at the start (detection
 * mode, branding root key, naming pattern) decide both the metadata rows and which detection rule
 * the generated script declares. Every output path is built from NextFastPackage's paths and the
 * inherited tool and template directories.
 */
using System;
using Ionic.Zip;
using System.Data;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using File = System.IO.File;

namespace elements
{
    /// <summary>
    /// Deployment variant whose only member is the AddDeploymentFiles override, which does all of
    /// the work.
    /// </summary>
    public class clsNextDeploymentIntuneWinOffline : clsNextDeployment
    {
        /// <summary>
        /// The steps run in a fixed order: metadata and tool copies, then HTML pages followed by
        /// the PDF built from them, then packaging, then the script. Failures in directory
        /// creation, stale-file deletes, the stylesheet copy and per-entry script generation are
        /// swallowed. Failures in the tool copies, the XML write, the HTML writes, starting
        /// wkhtmltopdf or reading the template zip propagate to the caller.
        /// </summary>
        public override void AddDeploymentFiles(DataTable loParameterTable)
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists; any other error is
                // ignored here and would only show at the first copy into DeployPath.
                Directory.CreateDirectory(NextFastPackage.DeployPath);
            }
            catch { }

            string ReleaseID = "";
            string PackageTypeID = "";
            string srVersionDetect = "";
            // Names are lowered before matching, so they match in any case, while values keep
            // their case; when a name repeats, the last row wins.
            foreach (DataRow loRow in loParameterTable.Rows)
            {
                switch (loRow["name"].ToString().ToLower())
                {
                    case "packagetypeid":
                        PackageTypeID = loRow["value"].ToString();
                        break;
                    case "deployid":
                        string DeployID = loRow["value"].ToString();
                        break;
                    case "releaseid":
                        ReleaseID = loRow["value"].ToString();
                        break;
                    case "versiondetect":
                        srVersionDetect = loRow["value"].ToString();
                        break;
                }
            }
            string shopdetection = "";
            // When several rows match, the last value wins; with no match shopdetection stays
            // empty, which keeps the default detection path below.
            foreach (DataRow shopdetectionrow in loParameterTable.Select("name='shopintunedetection'"))
            {
                shopdetection = shopdetectionrow["value"].ToString();
            }
            foreach (DataRow shopalwayswritebrandingrow in loParameterTable.Select("name='shopalwayswritebranding'"))
            {
                string shopalwayswritebranding = shopalwayswritebrandingrow["value"].ToString();
            }
            string shopbrandingrootkey = "";
            // Each matching value goes through ReplaceAllNamingVariables and then ResolveLogName,
            // in that order. The result feeds both the metadata row and the registry detection
            // rule in the script.
            foreach (DataRow shopintunedetectionrow in loParameterTable.Select("name='shopbrandingrootkey'"))
            {
                shopbrandingrootkey = shopintunedetectionrow["value"].ToString();
                shopbrandingrootkey = NextFastPackage.ReplaceAllNamingVariables(shopbrandingrootkey, true, loParameterTable);
                shopbrandingrootkey = NextFastPackage.ResolveLogName(shopbrandingrootkey, loParameterTable);
            }

            string shopintunedetectionnaming = "";
            foreach (DataRow shopintunedetectionrow in loParameterTable.Select("name='shopintunenaming'"))
            {
                shopintunedetectionnaming = shopintunedetectionrow["value"].ToString();
            }
            // A missing or empty naming pattern falls back to a fixed token string, which
            // ResolveDownloadName receives below.
            if (shopintunedetectionnaming == "")
            {
                shopintunedetectionnaming = "manufacturerproductversionreleaselanguagearchitecture";
            }

            File.Copy(NextFastPackage.inTuneWinAppUtilPath, NextFastPackage.DeployPath + @"\IntuneWinAppUtil.exe", true);
            File.Copy(NextFastPackage.inTuneWinAppUtilPath.Replace(@"\intune\IntuneWinAppUtil.exe", @"\uploadtocloud\uploadtocloud.exe"), NextFastPackage.DeployPath + @"\UploadToCloud.exe", true);

            // Uses the same name/value string shape as the incoming parameter table and is written
            // below as intuneoffline.xml.
            DataTable loNewTable = new DataTable();
            loNewTable.Columns.Add("name", typeof(string));
            loNewTable.Columns.Add("value", typeof(string));

            DataRow loNewRow = loNewTable.NewRow();
            loNewRow["name"] = "displayname";
            // Display name and description use the same naming call and differ only in one
            // argument (release comment here, manufacturer below). Underscores become spaces, e.g.
            // Vendor_App_1.0 gives Vendor App 1.0.
            loNewRow["value"] = NextFastPackage.ResolveDownloadName(shopintunedetectionnaming, "", NextFastPackage.ReleaseComment, true, "", loParameterTable).Replace("_", " ");
            loNewTable.Rows.Add(loNewRow);

            loNewRow = loNewTable.NewRow();
            loNewRow["name"] = "publisher";
            loNewRow["value"] = NextFastPackage.Manufacturer;
            loNewTable.Rows.Add(loNewRow);

            loNewRow = loNewTable.NewRow();
            loNewRow["name"] = "description";
            loNewRow["value"] = NextFastPackage.ResolveDownloadName(shopintunedetectionnaming, "", NextFastPackage.Manufacturer, true, "", loParameterTable).Replace("_", " ");
            loNewTable.Rows.Add(loNewRow);

            loNewRow = loNewTable.NewRow();
            loNewRow["name"] = "brandingrootkey";
            loNewRow["value"] = shopbrandingrootkey;
            loNewTable.Rows.Add(loNewRow);

            loNewRow = loNewTable.NewRow();
            loNewRow["name"] = "brandingrootkey";
            loNewRow["value"] = shopbrandingrootkey;
            loNewTable.Rows.Add(loNewRow);

            // Two rows share the name intunedetection, first the naming pattern and then the shop
            // detection mode, and both reach the XML in that order.
            loNewRow = loNewTable.NewRow();
            loNewRow["name"] = "intunedetection";
            loNewRow["value"] = (shopintunedetectionnaming);
            loNewTable.Rows.Add(loNewRow);

            loNewRow = loNewTable.NewRow();
            loNewRow["name"] = "intunedetection";
            loNewRow["value"] = (shopdetection);
            loNewTable.Rows.Add(loNewRow);

            loNewRow = loNewTable.NewRow();
            loNewRow["name"] = "architecture";
            loNewRow["value"] = NextFastPackage.ArchitectureAsString.ToLower();
            loNewTable.Rows.Add(loNewRow);

            loNewRow = loNewTable.NewRow();
            loNewRow["name"] = "maininstallexe";
            loNewRow["value"] = NextFastPackage.MainInstallExe;
            loNewTable.Rows.Add(loNewRow);
            
            loNewRow = loNewTable.NewRow();
            loNewRow["name"] = "maininstallfolderx86";
            loNewRow["value"] = NextFastPackage.MainInstallFolderx86;
            loNewTable.Rows.Add(loNewRow);
            
            loNewRow = loNewTable.NewRow();
            loNewRow["name"] = "maininstallfolderx64";
            loNewRow["value"] = NextFastPackage.MainInstallFolderx64;
            loNewTable.Rows.Add(loNewRow);

            // Uninstall-key detection is the default. It is switched off only when no shop
            // detection mode is set and a branding root key is, and that flag picks the script's
            // detection rule further down.
            var useUninstallKeyDetection = true;
            if (shopdetection == "" && shopbrandingrootkey != "")
            {
                useUninstallKeyDetection = false;
            }

            if(!useUninstallKeyDetection)
            {
                loNewRow = loNewTable.NewRow();
                loNewRow["name"] = "uninstallkey";
                loNewRow["value"] = NextFastPackage.UninstallKey;
                loNewTable.Rows.Add(loNewRow);

                loNewRow = loNewTable.NewRow();
                loNewRow["name"] = "uninstallpath";
                loNewRow["value"] = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey;
                loNewTable.Rows.Add(loNewRow);
            }
            else
            {
                loNewRow = loNewTable.NewRow();
                loNewRow["name"] = "uninstallkey";
                loNewRow["value"] = NextFastPackage.UninstallKey;
                loNewTable.Rows.Add(loNewRow);

                loNewRow = loNewTable.NewRow();
                loNewRow["name"] = "uninstallpath";
                loNewRow["value"] = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey;
                loNewTable.Rows.Add(loNewRow);
            }

            // WriteXml names each row element after the table, so every metadata row appears as a
            // meta element inside the DataSet's root element.
            loNewTable.TableName = "meta";
            
            DataSet loDataSet = new DataSet();
            loDataSet.Tables.Add(loNewTable);
            loDataSet.WriteXml(NextFastPackage.DeployPath + @"\intuneoffline.xml");

            try
            {
                // Holds the HTML sources for the PDF; as with DeployPath, creation errors are
                // ignored.
                Directory.CreateDirectory(NextFastPackage.ExtractedPath);
            }
            catch { }

            // A fresh GUID per run gives the content, header and footer pages unique names, so
            // wkhtmltopdf reads the pages written by this run.
            string rndHeaderPath = Guid.NewGuid().ToString();
            string title = NextFastPackage.Manufacturer + " " + NextFastPackage.Product + " " + NextFastPackage.ReleaseName;
            string logo = "fentatiavector.svg";
            try
            {
                // Removing a stale default.html lets the existence check below regenerate the
                // pages; failed deletes are ignored.
                System.IO.File.Delete(NextFastPackage.ExtractedPath + @"\default.html");
            }
            catch { }
            try
            {
                System.IO.File.Delete(NextFastPackage.ExtractedPath + @"\default" + rndHeaderPath + ".html");
            }
            catch { }
            try
            {
                System.IO.File.Delete(NextFastPackage.ExtractedPath + @"\header" + rndHeaderPath + ".html");
            }
            catch { }
            try
            {
                System.IO.File.Delete(NextFastPackage.ExtractedPath + @"\footer" + rndHeaderPath + ".html");
            }
            catch { }


            if (!File.Exists(NextFastPackage.ExtractedPath + @"\default.html"))
            {
                writeToLogFile("inside default.html " + NextFastPackage.ExtractedPath, false);

                // The content page starts with a blank line before the generated description, and
                // pdfGetContent wraps it with the title. Header and footer are separate files
                // because wkhtmltopdf takes them through --header-html and --footer-html.
                string my_html = "&nbsp;<br />";
                my_html += clsWebElements.intuneofflinedescription(NextFastPackage, "english", ApplicationPath, MapPath);

                writeToLogFile("now writing " + NextFastPackage.ExtractedPath + @"\default" + rndHeaderPath + ".html", false);

                File.WriteAllText(NextFastPackage.ExtractedPath + @"\default" + rndHeaderPath + ".html", clsWebElements.pdfGetContent(my_html, title, ""));
                writeToLogFile("now writing " + NextFastPackage.ExtractedPath + @"\header" + rndHeaderPath + ".html", false);
                File.WriteAllText(NextFastPackage.ExtractedPath + @"\header" + rndHeaderPath + ".html", clsWebElements.pdfGetHeader(DeliveriesServer, logo));
                writeToLogFile("now writing " + NextFastPackage.ExtractedPath + @"\footer" + rndHeaderPath + ".html", false);
                File.WriteAllText(NextFastPackage.ExtractedPath + @"\footer" + rndHeaderPath + ".html", clsWebElements.pdfGetFooter());
            }
            try
            {
                // The stylesheet is optional: if the copy fails, the PDF is still rendered.
                File.Copy(ToolsDir + @"\screenRecorder.css", NextFastPackage.ExtractedPath + @"\screenRecorder.css", true);
            }
            catch
            {

            }
            // Double quotes are backslash-escaped because the title sits inside quotes on the
            // command line, e.g. a product named My "Pro" App becomes My \"Pro\" App.
            string pdfTitle = (NextFastPackage.Manufacturer + " " + NextFastPackage.Product + " " + NextFastPackage.Version + " " + NextFastPackage.ReleaseName).Replace("\"", "\\\"");
            Process p = new Process();
            p.StartInfo.FileName = ToolsDir + @"\wkhtmltopdf.exe";
            // -B 20mm and -T 30mm set the bottom and top margins for the footer and header. The
            // last two quoted paths are the input content page and the output intuneoffline.pdf in
            // DeployPath.
            p.StartInfo.Arguments = "--title \"" + pdfTitle + "\"" + " -B 20mm" + " --footer-html \"" + NextFastPackage.ExtractedPath + @"\footer" + rndHeaderPath + ".html" + "\"  -T 30mm" + " --header-html \"" + NextFastPackage.ExtractedPath + @"\header" + rndHeaderPath + ".html" + "\" \"" + NextFastPackage.ExtractedPath + @"\default" + rndHeaderPath + ".html" + "\" \"" + NextFastPackage.DeployPath + @"\intuneoffline.pdf" + "\"";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            p.Start();
            // Blocks until wkhtmltopdf exits so the steps stay sequential; the exit code is not
            // read.
            p.WaitForExit();


            // now run the IntuneWinAppUtil.exe

            writeToLogFile("looking for " + NextFastPackage.inTuneWinAppUtilPath, false);
            // When the tool is absent, packaging is skipped with only the log entry; the generated
            // script runs the same command again from its own folder.
            if (File.Exists(NextFastPackage.inTuneWinAppUtilPath))
            {
                writeToLogFile("running " + NextFastPackage.inTuneWinAppUtilPath, false);
                ProcessStartInfo procStartInfo = new ProcessStartInfo(NextFastPackage.inTuneWinAppUtilPath);
                procStartInfo.WorkingDirectory = NextFastPackage.DeployPath + @"\package";
                // -c is the source folder, -s the setup file inside it and -o the output folder.
                // With DeployPath C:\d this packs C:\d\package and writes the result into C:\d.
                procStartInfo.Arguments = "-c \"" + NextFastPackage.DeployPath + "\\package\" -s \"" + NextFastPackage.DeployPath + "\\package" + "\\deliveries_setup.exe\" -o \"" + NextFastPackage.DeployPath + "\"";
                writeToLogFile("running " + NextFastPackage.inTuneWinAppUtilPath, false);
                writeToLogFile("running " + procStartInfo.Arguments, false);
                System.Diagnostics.Process.Start(procStartInfo).WaitForExit();
            }

            writeToLogFile("done", false);

            // Each template entry is read as a text script and rewritten. Every entry writes the
            // same integrate_in_intune.ps1, so with several entries the last one processed decides
            // the file.
            using (ZipFile zip = ZipFile.Read(DeploymentTemplatePath + @"\intunewrapper.zip"))
            {
                foreach (ZipEntry e in zip)
                {
                    writeToLogFile("parsing file " + e.FileName, false);
                    try
                    {
                        MemoryStream loMemStream = new MemoryStream();
                        // The entry is extracted into memory instead of a temporary file and
                        // decoded as UTF-8.
                        e.Extract(loMemStream);

                        loMemStream.Seek(0, SeekOrigin.Begin);
                        string after = Encoding.UTF8.GetString(loMemStream.ToArray());
                        loMemStream.Dispose();

                        StringBuilder loNewContent = new StringBuilder();
                        var begin = true;
                        var curcounter = 0;
                        // Splitting on '\r' and '\n' separately turns a CRLF pair into two breaks,
                        // e.g. "a\r\nb" yields "a", "" and "b", and each piece is appended as its
                        // own line.
                        foreach (var l in after.Split('\r', '\n'))
                        {
                            curcounter++;
                            writeToLogFile(curcounter + ":" + l, false);

                            // Template lines are copied up to and including the line that holds
                            // the Sample Win32 Application marker. begin flips only after that
                            // line is appended, so everything after it is dropped and replaced by
                            // the generated section.
                            if (begin)
                            {
                                var set = l;
                                if (set.Contains("logo_256.png"))
                                {
                                    // The logo reference is renamed per release, e.g. with
                                    // ReleaseID 42, logo_256.png becomes 42_256.png.
                                    set = set.Replace("logo_256.png", ReleaseID + "_256.png");
                                }

                                // For any architecture other than x64, the whole
                                // applicableArchitectures line is blanked, leaving an empty line.
                                if (set.Contains("applicableArchitectures") && NextFastPackage.ArchitectureAsString.ToLower() != "x64")
                                {
                                    set = "";
                                }
                                
                                // On lines holding _1607, the first shopintuneminwindows row
                                // replaces every 1607; later rows find none left unless that value
                                // contains 1607. With no such row the line stays unchanged.
                                if(set.Contains("_1607"))
                                {
                                    foreach (DataRow shopintunedetectionrow in loParameterTable.Select("name='shopintuneminwindows'"))
                                    {
                                        set = set.Replace("1607", shopintunedetectionrow["value"].ToString());
                                    }
                                }
                                
                                loNewContent.AppendLine(set);
                            }

                            if (l.Contains("Sample Win32 Application"))
                            {
                                begin = false;
                            }
                        }

                        // The generated section tries to install the AzureAD module and reruns
                        // IntuneWinAppUtil with paths relative to $PSScriptRoot, so it works
                        // wherever the deploy folder is copied. It then reads detection.xml out of
                        // the .intunewin file.
                        loNewContent.AppendLine("####################################################");
                        loNewContent.AppendLine("");
                        loNewContent.AppendLine("try");
                        loNewContent.AppendLine("{");
                        loNewContent.AppendLine("    Install-Module AzureAD");
                        loNewContent.AppendLine("}");
                        loNewContent.AppendLine("catch { }");
                        loNewContent.AppendLine("$rootpath = $PSScriptRoot");
                        loNewContent.AppendLine("$filepath = $PSScriptRoot + \"\\IntuneWinAppUtil.exe\"");
                        loNewContent.AppendLine("$argumentlist = '-c \"' + $PSScriptRoot + '\\package\"  -s \"' + $PSScriptRoot + '\\package\\deliveries_setup.exe\" -o \"' + $PSScriptRoot + '\"'");
                        loNewContent.AppendLine("Start-Process -FilePath $filepath -ArgumentList $argumentlist -Wait");
                        loNewContent.AppendLine("");
                        loNewContent.AppendLine("$SourceFile = $PSScriptRoot + \"\\deliveries_setup.intunewin\"");
                        loNewContent.AppendLine("");
                        loNewContent.AppendLine("# Defining Intunewin32 detectionRules");

                        loNewContent.AppendLine("$DetectionXML = Get-IntuneWinXML \"$SourceFile\" -fileName \"detection.xml\"");
                        loNewContent.AppendLine("");
                        loNewContent.AppendLine("# Defining Intunewin32 detectionRules");

                        // Exactly one detection rule set is emitted, checked in this order:
                        // branding registry value, file detection when the shop mode is "file",
                        // MSI product code for the MSI package type, otherwise an uninstall-key
                        // registry rule.
                        if(!useUninstallKeyDetection)
                        {
                            // A short-form key is expanded, e.g. HKLM\SOFTWARE\X becomes
                            // HKEY_LOCAL_MACHINE\SOFTWARE\X; the rule checks the InstallExit value
                            // under that key.
                            loNewContent.AppendLine("$RegistryRule0 = New-DetectionRule -Registry -RegistryKeyPath \"" + shopbrandingrootkey.Replace("HKLM\\", "HKEY_LOCAL_MACHINE\\") + "\" -RegistryValue \"InstallExit\" -RegistryDetectionType string -check32BitRegOn64System False");
                            loNewContent.AppendLine("");
                            loNewContent.AppendLine("$DetectionRule = @($RegistryRule0)");
                        }
                        else if (shopdetection.ToLower() == "file")
                        {
                            loNewContent.AppendLine("# Must use file detection");
                        
                            // The check uses Contains, so any architecture string that includes
                            // x64 counts. Only the check32BitOn64System flag differs: False for
                            // x64, True otherwise.
                            if (NextFastPackage.ArchitectureAsString.ToLower().Contains("x64"))
                            {
                                loNewContent.AppendLine("$FileRule0 = New-DetectionRule -File -Path \"" + NextFastPackage.MainInstallFolderx64 +  "\" -FileOrFolderName \"" + NextFastPackage.MainInstallExe + "\" -FileDetectionType exists -check32BitOn64System False");
                            }
                            else
                            {
                                loNewContent.AppendLine("$FileRule0 = New-DetectionRule -File -Path \"" + NextFastPackage.MainInstallFolderx64 +  "\" -FileOrFolderName \"" + NextFastPackage.MainInstallExe + "\" -FileDetectionType exists -check32BitOn64System True");
                            }

                            loNewContent.AppendLine("");
                            loNewContent.AppendLine("$DetectionRule = @($FileRule0)");
                        }
                        else if (PackageTypeID.ToString().ToUpper() == "97054A19-A3B6-4213-9A30-AD50D7270344") //msi
                        {
                            loNewContent.AppendLine("# This is msi");
                            // The uninstall key is passed as the MSI product code.
                            loNewContent.AppendLine("$MSIRule0 = New-DetectionRule -MSI -MSIproductCode \"" + NextFastPackage.UninstallKey + "\"");
                            loNewContent.AppendLine("$DetectionRule = @($MSIRule0)");
                        }
                        else
                        {
                            loNewContent.AppendLine("# This is legacy");
                            // With a version-detect setting, the rule compares the uninstall key's
                            // DisplayVersion as a string; without it, the rule only checks that
                            // the key exists. In both cases check32BitRegOn64System is False for
                            // x64 builds and True otherwise.
                            if (srVersionDetect != "")
                            {
                                if (NextFastPackage.ArchitectureAsString.ToLower().Contains("x64"))
                                {
                                    if (srVersionDetect != "")
                                    {
                                        loNewContent.AppendLine("$RegistryRule0 = New-DetectionRule -Registry -RegistryKeyPath \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\" -RegistryValue \"DisplayVersion\" -RegistryDetectionType string -RegistryOperator equal -check32BitRegOn64System False");
                                    }
                                    else
                                    {
                                        loNewContent.AppendLine("$RegistryRule0 = New-DetectionRule -Registry -RegistryKeyPath \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\" -RegistryValue \"DisplayVersion\" -RegistryDetectionType string -RegistryOperator equal -check32BitRegOn64System False");
                                    }
                                }
                                else
                                {
                                    if (srVersionDetect != "")
                                    {
                                        loNewContent.AppendLine("$RegistryRule0 = New-DetectionRule -Registry -RegistryKeyPath \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\" -RegistryValue \"DisplayVersion\" -RegistryDetectionType string -RegistryOperator equal -check32BitRegOn64System True");
                                    }
                                    else
                                    {
                                        loNewContent.AppendLine("$RegistryRule0 = New-DetectionRule -Registry -RegistryKeyPath \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\" -RegistryValue \"DisplayVersion\" -RegistryDetectionType string -RegistryOperator equal -check32BitRegOn64System True");
                                    }
                                }
                            }
                            else
                            {
                                if (NextFastPackage.ArchitectureAsString.ToLower().Contains("x64"))
                                {
                                    loNewContent.AppendLine("$RegistryRule0 = New-DetectionRule -Registry -RegistryKeyPath \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\" -RegistryDetectionType exists -check32BitRegOn64System False  ");
                                }
                                else
                                {
                                    loNewContent.AppendLine("$RegistryRule0 = New-DetectionRule -Registry -RegistryKeyPath \"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + NextFastPackage.UninstallKey + "\" -RegistryDetectionType exists -check32BitRegOn64System True ");
                                }
                            }
                            loNewContent.AppendLine("");
                            loNewContent.AppendLine("$DetectionRule = @($RegistryRule0)");
                        }
                        loNewContent.AppendLine("");
                        // Return codes come from Get-DefaultReturnCodes, not from package
                        // settings.
                        loNewContent.AppendLine("$ReturnCodes = Get-DefaultReturnCodes");
                        loNewContent.AppendLine("");
                        loNewContent.AppendLine("");
                        loNewContent.AppendLine("# Win32 Application Upload");
                        // The naming pattern is written as a comment, so the script shows which
                        // pattern produced the names.
                        loNewContent.AppendLine("# " + shopintunedetectionnaming);
                        {
                            // Computed with the same arguments as the displayname metadata row, so
                            // the XML and the upload call show the same name; here the same value
                            // serves as the description too.
                            var n = NextFastPackage.ResolveDownloadName(shopintunedetectionnaming, "", NextFastPackage.ReleaseComment, true, "", loParameterTable).Replace("_", " ");
                            // The install and uninstall commands run the setup file with type=i
                            // and type=x.
                            loNewContent.AppendLine("Upload-Win32Lob -SourceFile \"$SourceFile\" -displayName \"" + n + "\" -publisher \"" + NextFastPackage.Manufacturer + "\" -description \"" + n + "\" -detectionRules $DetectionRule -returnCodes $ReturnCodes -installCmdLine \"deliveries_setup.exe type=i\" -uninstallCmdLine \"deliveries_setup.exe type=x\"");
                            // This runs inside the per-entry try, so a failure for one entry is
                            // swallowed and the loop goes on to the next.
                            File.WriteAllText(NextFastPackage.DeployPath + @"\integrate_in_intune.ps1", loNewContent.ToString());
                        }
                    }
                    catch
                    {

                    }
                }
            }
        }
    }
}
