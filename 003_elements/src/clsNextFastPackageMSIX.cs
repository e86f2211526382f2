/*
 * Produces MSIX packages and the files that deploy them. CreateDeployXML builds a deploy document
 * whose tasks install and remove the package and set Uninstall registry values, and
 * ReadAllMetaDataFromInstallerFile passes every AppxManifest.xml under ExtractedPath to
 * LoadFromManifestFile. SaveToFile takes one of two paths: an uploaded .msix is unpacked with
 * 7-Zip, its manifest identity is patched, and it is repacked and signed; anything else is
 * converted into a VFS layout with generated assets, AppxManifest.xml and resources.pri, then
 * packed and signed with one retry. Both paths end by running an optional buildvhd.ps1 from
 * FinalZipPath. SaveToFile rewrites rows of VirtualMappingTable and ShortcutTable and adds rows to
 * PublicExeTable, so anything that reads those tables afterwards sees the changed values.
 * GetAdditionalScripts, GetPowershellScript and GetMSIXScript emit PowerShell that finds the
 * package beside the script and installs, removes or signs it.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml;
using Ionic.Zip;

namespace elements
{
    /// <summary>
    /// MSIX variant of clsNextFastPackage. Paths such as FinalPath, ExtractedPath, UploadedPath and
    /// FinalZipPath, the tool paths, the logging helpers and the data tables are members that this
    /// class uses but does not declare, so their contents come from whatever ran before these
    /// overrides.
    /// </summary>
    public class clsNextFastPackageMSIX : clsNextFastPackage
    {
        /// <summary>
        /// Each instance starts with its own key: a new GUID, upper-cased and wrapped in braces, in
        /// the form {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}. This is the registry-style product code
        /// written into the deploy XML.
        /// </summary>
        private string csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";

        /// <summary>
        /// The setter stores any value unchanged. The getter replaces an empty string with a new
        /// braced GUID and keeps it, so every later read returns that same key. CreateDeployXML
        /// reads the property six times, and keeping the value is what makes the productcode
        /// element and every registry path name the same key.
        /// </summary>
        public override string UninstallKey
        {
            set => csUninstallKey = value;
            get
            {
                // Only the empty string triggers regeneration. A null assigned through the setter
                // is returned as null.
                if (csUninstallKey == "")
                {
                    csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                }

                return csUninstallKey;
            }
        }

        public override void CreateDeployXML()
        {
            if (UploadedMainFile == "")
            {
                try
                {
                    foreach (var fieldPath in Directory.GetFiles(DeployPath, "*.msix"))
                    {
                        var fieldFile = Path.GetFileName(fieldPath);
                    }
                }
                catch
                {
                }
            }

            // The deploy document is built as raw text. Product, version, manufacturer and the
            // other values are inserted exactly as they are, with no XML escaping, and the text is
            // parsed only at the end.
            var oStringBuilder = new StringBuilder();
            oStringBuilder.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            oStringBuilder.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            oStringBuilder.AppendLine(
                "<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            oStringBuilder.AppendLine("<metadata>");
            oStringBuilder.AppendLine(" <productname>" + Product + "</productname>");
            oStringBuilder.AppendLine(" <productversion>" + Version + "</productversion>");
            // The product code and the registry key paths in the install and uninstall tasks below
            // come from the same UninstallKey value, so the key that uninstall removes is the key
            // that install created.
            oStringBuilder.AppendLine(" <productcode>" + UninstallKey + "</productcode>");
            oStringBuilder.AppendLine(" <manufacturer>" + Manufacturer + "</manufacturer>");
            oStringBuilder.AppendLine(" <packager>fentatia</packager>");
            // Local date, formatted with a four-digit year and a two-digit month and day.
            oStringBuilder.AppendLine(" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            oStringBuilder.AppendLine(" <type>msix</type>");
            oStringBuilder.AppendLine(" <releaseversion>" + ReleaseName + "</releaseversion>");
            // Languages and the three main-install elements are optional: each one is written only
            // when its value is non-empty. Architecture is always written, using
            // ArchitectureAsString.
            if (Languages != "")
            {
                oStringBuilder.AppendLine(" <languages>" + Languages + "</languages>");
            }

            oStringBuilder.AppendLine(" <architecture>" + ArchitectureAsString + "</architecture>");
            if (MainInstallFolderx86 != "")
            {
                oStringBuilder.AppendLine("    <maininstallfolderx86>" + MainInstallFolderx86 + "</maininstallfolderx86>");
            }

            if (MainInstallFolderx64 != "")
            {
                oStringBuilder.AppendLine("    <maininstallfolderx64>" + MainInstallFolderx64 + "</maininstallfolderx64>");
            }

            if (MainInstallExe != "")
            {
                oStringBuilder.AppendLine("    <maininstallexe>" + MainInstallExe + "</maininstallexe>");
            }

            oStringBuilder.AppendLine("</metadata>");
            oStringBuilder.AppendLine("  <install>");
            oStringBuilder.AppendLine("    <tasks>");
            oStringBuilder.AppendLine("<!-- this is also appinstaller -->");
            oStringBuilder.AppendLine("         <appinstaller action=\"install\" filename=\"" + Path.GetFileName(UploadedMainFile) + "\" />");
            // Four values are written under the Uninstall\{key} registry path: DisplayName as
            // "Product Version", DisplayVersion as ReleaseName, Publisher as Manufacturer, and
            // SystemComponent as a DWORD set to 1. Windows uses SystemComponent=1 to hide an
            // Uninstall entry from the Programs list.
            oStringBuilder.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" +
                                      UninstallKey + "\" name=\"DisplayName\" value=\"" + Product + " " + Version +
                                      "\" type=\"REG_SZ\" />");
            oStringBuilder.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" +
                                      UninstallKey + "\" name=\"DisplayVersion\" value=\"" + ReleaseName +
                                      "\" type=\"REG_SZ\" />");
            oStringBuilder.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" +
                                      UninstallKey + "\" name=\"Publisher\" value=\"" + Manufacturer + "\" type=\"REG_SZ\" />");
            oStringBuilder.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" +
                                      UninstallKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");
            oStringBuilder.AppendLine("    </tasks>");
            oStringBuilder.AppendLine("  </install>");
            oStringBuilder.AppendLine("  <uninstall>");
            oStringBuilder.AppendLine("    <tasks>");
            // Uninstall runs the same appinstaller task with action "uninstall" on the same file
            // name as the install task.
            oStringBuilder.AppendLine("<appinstaller action=\"uninstall\" filename=\"" + Path.GetFileName(UploadedMainFile) + "\" />");

            // The C# literal "\\\" " produces a backslash followed by the closing quote, so the
            // path attribute ends with "{key}\".
            oStringBuilder.AppendLine("         <removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" +
                                      UninstallKey + "\\\" />");
            oStringBuilder.AppendLine("    </tasks>");
            oStringBuilder.AppendLine("  </uninstall>");
            // The repair section holds only an abort task with exit code 0.
            oStringBuilder.AppendLine("<repair>");
            oStringBuilder.AppendLine("<tasks>");
            oStringBuilder.AppendLine("<abort exitcode=\"0\" />");
            oStringBuilder.AppendLine("</tasks>");
            oStringBuilder.AppendLine("</repair>");
            oStringBuilder.AppendLine("</deploy>");
            // If the built text does not parse, the exception is swallowed and Deploy keeps the
            // empty XmlDocument created just before. Callers therefore get an empty document
            // rather than an exception.
            try
            {
                Deploy = new XmlDocument();
                Deploy.LoadXml(oStringBuilder.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Searches every subfolder of ExtractedPath for *.xml files and compares each file name to
        /// appxmanifest.xml without regard to case. Each match is passed to LoadFromManifestFile in
        /// the order GetFiles returns it. An ExtractedPath that does not exist makes GetFiles throw
        /// out of this method.
        /// </summary>
        public override void ReadAllMetaDataFromInstallerFile()
        {
            writeToLogFile("readallmetadatafrominstallerfile msix", false);
            writeToLogFile("looking for " + ExtractedPath, false);
            var xmlFiles = Directory.GetFiles(ExtractedPath, "*.xml", SearchOption.AllDirectories);
            foreach (var filepath in xmlFiles)
            {
                var filename = Path.GetFileName(filepath);
                if (filename.ToLower() == "appxmanifest.xml")
                {
                    writeToLogFile("found " + filepath, false);
                    LoadFromManifestFile(filepath, true);
                }
            }
        }

        /// <summary>
        /// Builds and signs the package at lsTargetFile. An uploaded .msix is repacked; any other
        /// input is converted from the extracted files into FinalPath. Both paths then run the
        /// optional App Attach script. Every path that completes returns true. Steps inside try
        /// blocks fail silently, while unguarded steps such as starting makeappx or makepri, or
        /// writing the manifest, throw out of the method.
        /// </summary>
        public override bool SaveToFile(string lsTargetFile, DataTable loParamterTable)
        {
            writeToLogFilePublic("Generating MSIX file");
            writeToLogFile("savetomsix xxx ", false);
            // Tool paths are replaced only when a copy exists under UploadedPath\windowskits.
            // Otherwise the values set elsewhere for makeappx, makepri and signtool stay in
            // effect.
            if (File.Exists(UploadedPath + "\\windowskits\\makeappx.exe"))
            {
                makeAppXPath = UploadedPath + "\\windowskits\\makeappx.exe";
            }

            if (File.Exists(UploadedPath + "\\windowskits\\makepri.exe"))
            {
                makePriPath = UploadedPath + "\\windowskits\\makepri.exe";
            }

            if (File.Exists(UploadedPath + "\\windowskits\\signtool.exe"))
            {
                signToolPath = UploadedPath + "\\windowskits\\signtool.exe";
            }

            // The signing tool path and its five settings are copied to locals. These locals are
            // the only source of the signing arguments built below.
            var lsAzureSign = azuresignPath;
            var lsVaultUrl = certificateKVU;
            var lsTenantId = certificateKVT;
            var lsIdentity = certificateKVI;
            var lsSecret = certificateKVS;
            var lsCert = certificateKVC;
            // The fallback depends only on the vault URL. When it is empty, all five settings are
            // replaced together, so a tenant, identity or certificate set without a URL is
            // discarded.
            if (lsVaultUrl == "")
            {
                lsVaultUrl = "https://signing-vault.example/";
                lsTenantId = "TENANT_ID_PLACEHOLDER";
                lsIdentity = "CLIENT_ID_PLACEHOLDER";
                lsSecret = "CLIENT_SECRET_PLACEHOLDER";
                lsCert = "GlobalSignCodeSigning";
            }

            // Two argument strings are built that differ only in the secret, which the second
            // replaces with "***" so the log copy never contains it. Only the target file is
            // quoted; the other values are inserted as they are.
            var lsAzureSignParameters = "sign -kvu " + lsVaultUrl + " -kvt " + lsTenantId + " -kvi " + lsIdentity + " -kvs " +
                                        lsSecret + " -kvc " + lsCert +
                                        " -tr http://timestamp.digicert.com -v \"" + lsTargetFile + "\"";
            // This masked copy is used only for the log line written before signing in the convert
            // path.
            var lsAzureSignParametersForLog = "sign -kvu " + lsVaultUrl + " -kvt " + lsTenantId + " -kvi " + lsIdentity +
                                              " -kvs *** -kvc " + lsCert +
                                              " -tr http://timestamp.digicert.com -v \"" + lsTargetFile + "\"";
            try
            {
                // Both directories are created up front, with errors ignored. CreateDirectory does
                // nothing when a folder already exists, so repeated runs reuse the same FinalPath.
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
            { }
            // These locals hold the "meta" overrides read from FastWrapperParameterTable. Empty
            // strings mean no override, and both flags start off.
            var boFullVFS = false;
            var boFixWorkingDirectory = false;
            var lsFilename = "";
            var lsCertificatePublisher = "";
            var lsCertificateCommonName = "";
            var lsVirtualExtractedMainFile = "";

            // Only rows whose type is exactly "meta" are read. The two flags are turned on only by
            // the lowercase text "true" in parameter0. When a name appears more than once, the
            // last row wins for the string values, and a later row can never clear a flag that an
            // earlier row set.
            foreach (DataRow oRow in FastWrapperParameterTable.Rows)
            {
                if (oRow["type"].ToString() == "meta")
                {
                    switch (oRow["name"].ToString())
                    {
                        case "virtualfullvfs":
                            if (oRow["parameter0"].ToString() == "true")
                            {
                                boFullVFS = true;
                            }

                            break;
                        case "virtualfixworkingdirectory":
                            if (oRow["parameter0"].ToString() == "true")
                            {
                                boFixWorkingDirectory = true;
                            }

                            break;
                        case "virtualextractedmainfile":
                            lsVirtualExtractedMainFile = oRow["parameter0"].ToString();
                            break;
                        case "virtualpackageidentityname":
                            lsFilename = oRow["parameter0"].ToString();
                            break;
                        case "virtualdisplayname":
                            lsCertificateCommonName = oRow["parameter0"].ToString();
                            break;
                        case "virtualpublishername":
                            lsCertificatePublisher = oRow["parameter0"].ToString();
                            break;
                    }
                }
            }

            // Package identity name, from lowest to highest priority: the target file name cut to
            // 44 characters, then OriginalSoftwareId-Architecture-MUI, then the
            // virtualpackageidentityname meta value. Each later rule overwrites the earlier one.
            var lsPackageName = Path.GetFileNameWithoutExtension(lsTargetFile);
            try
            {
                // Substring throws when the name is shorter than 44 characters, and the catch then
                // keeps it unchanged. "MyApp_1.0" stays as it is, while a 60-character name is cut
                // to its first 44 characters.
                lsPackageName = lsPackageName.Substring(0, 44);
            }
            catch
            {
            }

            if (OriginalSoftwareId != "")
            {
                // Architecture is used here through its default enum text and is not upper-cased.
                // For example, ID "ABC" with x64 gives "ABC-x64-MUI".
                lsPackageName = OriginalSoftwareId + "-" + Architecture + "-MUI";
            }

            if (lsFilename != "")
            {
                lsPackageName = lsFilename;
            }

            // Publisher order: the virtualpublishername meta value, then certificatePublisher,
            // then a fixed CN default. Only the last fallback guarantees a non-empty Publisher for
            // the generated manifest.
            var lsPublisher = certificatePublisher;
            if (lsCertificatePublisher != "")
            {
                lsPublisher = lsCertificatePublisher;
            }

            if (lsPublisher == "")
            {
                lsPublisher = "CN=Fentatia";
            }

            writeToLogFile("lsVirtualExtractedMainFile has " + lsVirtualExtractedMainFile, false);
            // The display name defaults to "Manufacturer Product", trimmed so that an empty
            // manufacturer leaves no leading space: "" and "Tool" give "Tool". The
            // virtualdisplayname meta value replaces it completely.
            var lsCertificateCommonNameFinal = Manufacturer + " " + Product;
            lsCertificateCommonNameFinal = lsCertificateCommonNameFinal.Trim();

            if (lsCertificateCommonName != "")
            {
                lsCertificateCommonNameFinal = lsCertificateCommonName;
            }

            // The repack path is chosen when the uploaded main file ends in .msix, with any
            // capitalisation. Every other input goes to the convert path in the else branch.
            if (UploadedMainFile.ToLower().EndsWith(".msix"))
            {
                writeToLogFilePublic("Unpacking existing msix");
                // Runs 7-Zip with "x" (extract keeping folders), the output folder given as -o
                // with no space before it, and -y to answer every prompt. Reading standard output
                // until EndOfStream also waits for the extractor to close its output. Any failure,
                // including a missing sevenzPath, is swallowed, and the method carries on with
                // whatever FinalPath already holds.
                var oInstallProcess = new Process();
                try
                {
                    oInstallProcess = new Process();
                    oInstallProcess.StartInfo.FileName = sevenzPath;
                    oInstallProcess.StartInfo.Arguments = "x \"" + UploadedMainFile + "\" -o\"" + FinalPath + "\" -y";
                    oInstallProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    oInstallProcess.StartInfo.RedirectStandardOutput = true;
                    oInstallProcess.StartInfo.UseShellExecute = false;
                    oInstallProcess.StartInfo.CreateNoWindow = true;
                    oInstallProcess.Start();
                    while (!oInstallProcess.StandardOutput.EndOfStream)
                    {
                        var lsLine = oInstallProcess.StandardOutput.ReadLine();
                        writeToLogFile(lsLine, false);
                    }
                }
                catch
                {
                }
                writeToLogFile("fixing vfs for " + FinalPath, false);
                // FixVFSAfterExtract runs on the extracted folder before the manifest is edited
                // and packed.
                FixVFSAfterExtract(FinalPath);

                try
                {
                    var manifestFile = File.ReadAllText(FinalPath + "\\AppxManifest.xml");
                    manifestFile = manifestFile.Replace("Publisher=\"" + FindBetween(manifestFile, "Publisher=\"", "\"") + "\" ", "Publisher=\"" + certificatePublisher + "\" ");
                    manifestFile = manifestFile.Replace("Version=\"" + FindBetween(manifestFile, "Version=\"", "\"") + "\" ", "Version=\"" + ReleaseName + "\" ");
                    manifestFile = manifestFile.Replace("Identity Name=\"" + FindBetween(manifestFile, "Identity Name=\"", "\"") + "\"", "Identity Name=\"" + lsPackageName + "\"");
                    manifestFile = manifestFile.Replace("<DisplayName>" + FindBetween(manifestFile, "<DisplayName>", "</DisplayName>") + "</DisplayName>", "<DisplayName>" + lsCertificateCommonNameFinal + "</DisplayName>");
                    File.WriteAllText(FinalPath + "\\AppxManifest.xml", manifestFile);
                }
                catch
                {
                }


                // makeappx pack options: /v for verbose output, /h SHA256 for the block-map hash,
                // /d for the content folder, /p for the output package, and /nv to skip semantic
                // validation. This start is outside any try, so a bad makeAppXPath throws out of
                // SaveToFile.
                var lsInstallParameters = "pack /v /h SHA256 /d \"" + FinalPath + "\" /p \"" + lsTargetFile + "\" /nv";
                writeToLogFile("executing: " + makeAppXPath, false);
                writeToLogFile("parameters: " + lsInstallParameters, false);
                oInstallProcess = new Process();
                oInstallProcess.StartInfo.FileName = makeAppXPath;
                oInstallProcess.StartInfo.Arguments = lsInstallParameters;
                oInstallProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                oInstallProcess.StartInfo.RedirectStandardOutput = true;
                oInstallProcess.StartInfo.UseShellExecute = false;
                oInstallProcess.StartInfo.CreateNoWindow = true;
                oInstallProcess.Start();
                while (!oInstallProcess.StandardOutput.EndOfStream)
                {
                    var lsLine = oInstallProcess.StandardOutput.ReadLine();
                    writeToLogFile(lsLine, false);
                }


                // Signing runs only when the signing executable exists, and its output is logged
                // line by line. This path has no error check or retry; those are only in the
                // convert path.
                var slSignResults = new StringBuilder();
                if (File.Exists(lsAzureSign))
                {
                    oInstallProcess = new Process();
                    oInstallProcess.StartInfo.FileName = lsAzureSign;
                    oInstallProcess.StartInfo.Arguments = lsAzureSignParameters;
                    oInstallProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    oInstallProcess.StartInfo.RedirectStandardOutput = true;
                    oInstallProcess.StartInfo.UseShellExecute = false;
                    oInstallProcess.StartInfo.CreateNoWindow = true;
                    oInstallProcess.Start();
                    while (!oInstallProcess.StandardOutput.EndOfStream)
                    {
                        var lsLine = oInstallProcess.StandardOutput.ReadLine();
                        writeToLogFile(lsLine, false);
                        slSignResults.AppendLine(lsLine);
                    }
                }
            }
            else
            {
                // Convert path. The files under ExtractedPath, or under TempPath\output if it
                // exists, are laid out under FinalPath for packaging.
                writeToLogFile("this is convert!", false);

                // The copy target defaults to FinalPath\VFS. A mapping row whose lookfor is
                // exactly "\" sends the whole tree into one folder. For example, replace
                // "ProgramFiles[architecture]\App\" with x64 gives
                // FinalPath\VFS\ProgramFilesX64\App, and the trailing backslash is dropped. Such a
                // row also switches to a simple copy.
                var lsLocalVirtualExtractedMain = FinalPath + "\\VFS";
                var simplecopy = false;
                foreach (DataRow oMapRow in VirtualMappingTable.Rows)
                {
                    if (oMapRow["lookfor"].ToString() == "\\")
                    {
                        lsLocalVirtualExtractedMain = FinalPath + "\\VFS\\" + oMapRow["replace"].ToString().Replace("[architecture]", Architecture.ToString().ToUpper());
                        if (lsLocalVirtualExtractedMain.EndsWith("\\"))
                        {
                            lsLocalVirtualExtractedMain = lsLocalVirtualExtractedMain.Substring(0, lsLocalVirtualExtractedMain.Length - 1);
                        }

                        Directory.CreateDirectory(lsLocalVirtualExtractedMain);
                        simplecopy = true;
                    }
                    else
                    {
                        // Other rows get [architecture] replaced in the shared VirtualMappingTable
                        // itself, so the upper-cased architecture, such as X86 or X64, stays in
                        // the table after this method.
                        oMapRow["replace"] = oMapRow["replace"].ToString().Replace("[architecture]", Architecture.ToString().ToUpper());
                    }
                }

                writeToLogFile("paramtertable has " + FastWrapperParameterTable.Rows.Count.ToString(), false);

                writeToLogFile("imagelogopath is " + ImageLogoPath, false);
                var oLocalParamterTable = new DataTable();
                // These counters are passed by reference to CopyFolder.
                var totalCount = 0;
                var currentCount = 0;
                // Asset generation: the logo is copied to store_256x256.png, three square sizes
                // are made from it (Store.png at 50, Store_44x44.png and Store_150x150.png), and
                // the 256 copy is then deleted. The manifest refers to these three names under
                // Assets.
                writeToLogFilePublic("Preparing assets");
                try
                {
                    Directory.CreateDirectory(FinalPath + "\\assets");
                }
                catch
                {
                }

                try
                {
                    // If the logo path is missing or the copy fails, the source does not exist,
                    // CreateNewImageSize writes nothing, and the manifest refers to images that
                    // are absent.
                    File.Copy(ImageLogoPath, FinalPath + "\\assets\\store_256x256.png", true);
                }
                catch
                {
                }

                CreateNewImageSize(FinalPath + "\\assets\\store_256x256.png", FinalPath + "\\assets\\Store.png", 50);
                CreateNewImageSize(FinalPath + "\\assets\\store_256x256.png", FinalPath + "\\assets\\Store_44x44.png", 44);
                CreateNewImageSize(FinalPath + "\\assets\\store_256x256.png", FinalPath + "\\assets\\Store_150x150.png", 150);
                try
                {
                    // The name differs from the copied file only in capital letters. On the usual
                    // case-insensitive Windows file system it removes that same file.
                    File.Delete(FinalPath + "\\assets\\Store_256x256.png");
                }
                catch
                {
                }
                totalCount = 0;
                currentCount = 0;
                // The copy source is ExtractedPath unless TempPath\output exists, in which case
                // that folder is used.
                var lsLocalVirtualExtractedOriginal = ExtractedPath;
                if (Directory.Exists(TempPath + "\\output"))
                {
                    lsLocalVirtualExtractedOriginal = TempPath + "\\output";
                }

                // The mapping is a copy of the table, so the five default rows added when the
                // table is empty never reach VirtualMappingTable. The defaults map Program Files
                // (x86), Program Files, ProgramData, System32 and SysWOW64 to the ProgramFilesX86,
                // ProgramFilesX64, CommonAppData, SystemX64 and SystemX86 VFS folders.
                var localVirtualMappingTable = VirtualMappingTable.Copy();
                writeToLogFile("savetomsix virtualmappingtable " + localVirtualMappingTable.Rows.Count.ToString(), false);
                if (localVirtualMappingTable.Rows.Count == 0)
                {
                    var oRow = localVirtualMappingTable.NewRow();
                    oRow["lookfor"] = "\\Program Files (x86)";
                    oRow["replace"] = "\\ProgramFilesX86";
                    localVirtualMappingTable.Rows.Add(oRow);
                    oRow = localVirtualMappingTable.NewRow();
                    oRow["lookfor"] = "\\Program Files";
                    oRow["replace"] = "\\ProgramFilesX64";
                    localVirtualMappingTable.Rows.Add(oRow);
                    oRow = localVirtualMappingTable.NewRow();
                    oRow["lookfor"] = "\\Programdata";
                    oRow["replace"] = "\\CommonAppData";
                    localVirtualMappingTable.Rows.Add(oRow);
                    oRow = localVirtualMappingTable.NewRow();
                    oRow["lookfor"] = "\\Windows\\System32";
                    oRow["replace"] = "\\SystemX64";
                    localVirtualMappingTable.Rows.Add(oRow);
                    oRow = localVirtualMappingTable.NewRow();
                    oRow["lookfor"] = "\\Windows\\SysWOW64";
                    oRow["replace"] = "\\SystemX86";
                    localVirtualMappingTable.Rows.Add(oRow);
                }
                foreach (DataRow oDR in localVirtualMappingTable.Rows)
                {
                    writeToLogFile("savetomsix y virtualmappingtable [" + oDR["lookfor"].ToString() + "] [" + oDR["replace"].ToString() + "]", false);
                }

                writeToLogFile("lsLocalVirtualExtractedOriginal: " + lsLocalVirtualExtractedOriginal, false);
                writeToLogFile("simplecopy is : " + simplecopy.ToString(), false);
                writeToLogFilePublic("Preparing files for msix container");
                // A "\" mapping row selects the simple whole-tree copy; otherwise CopyFolder
                // applies the local mapping table. An exception part-way through is swallowed, and
                // packaging continues with whatever was copied.
                try
                {
                    if (simplecopy == true)
                    {
                        CopyFolderSimple(lsLocalVirtualExtractedOriginal, lsLocalVirtualExtractedMain);
                    }
                    else
                    {
                        CopyFolder(lsLocalVirtualExtractedOriginal, lsLocalVirtualExtractedMain, ref localVirtualMappingTable, ref totalCount, ref currentCount, lsLocalVirtualExtractedOriginal, lsLocalVirtualExtractedMain, true);
                    }
                }
                catch
                {
                }

                // Shortcut (.lnk) and .xmlsnapshot files are removed from every level of the
                // copied tree. ZetaLongPaths is used so paths longer than the classic Windows
                // limit can still be enumerated and deleted.
                var lnkPath = new ZetaLongPaths.ZlpDirectoryInfo(lsLocalVirtualExtractedMain);
                var lnkFiles = lnkPath.GetFiles("*.lnk", SearchOption.AllDirectories);
                foreach (var prodFile in lnkFiles)
                {
                    try
                    {
                        ZetaLongPaths.ZlpIOHelper.DeleteFile(prodFile.FullName);
                    }
                    catch
                    {
                    }
                }

                var snapPath = new ZetaLongPaths.ZlpDirectoryInfo(lsLocalVirtualExtractedMain);
                var snapFiles = snapPath.GetFiles("*.xmlsnapshot", SearchOption.AllDirectories);
                foreach (var prodFile in snapFiles)
                {
                    try
                    {
                        ZetaLongPaths.ZlpIOHelper.DeleteFile(prodFile.FullName);
                    }
                    catch
                    {
                    }
                }

                // Every folder whose subtree holds no files at all is deleted. The folder list is
                // taken once before any deletion.
                var oDir = new ZetaLongPaths.ZlpDirectoryInfo(lsLocalVirtualExtractedMain);
                var dirs = oDir.GetDirectories("*", SearchOption.AllDirectories);
                foreach (var dir in dirs)
                {
                    var files = dir.GetFiles("*", SearchOption.AllDirectories);
                    if (files.Length == 0)
                    {
                        try
                        {
                            ZetaLongPaths.ZlpIOHelper.DeleteDirectory(dir.FullName, true);
                        }
                        catch
                        {
                        }
                    }
                }

                // Package bookkeeping files that may have come across with the source (manifest,
                // content types, block map, file-system metadata, history, template, stream map)
                // are deleted from the top of the target so they are not packed as ordinary
                // content. Each deletion is independent, and a missing file is ignored.
                try
                {
                    File.Delete(lsLocalVirtualExtractedMain + "\\appxmanifest.xml");
                }
                catch
                {
                }

                try
                {
                    File.Delete(lsLocalVirtualExtractedMain + "\\vfs\\output.xmlsnapshot");
                }
                catch
                {
                }

                try
                {
                    File.Delete(lsLocalVirtualExtractedMain + "\\[Content_Types].xml");
                }
                catch
                {
                }

                try
                {
                    File.Delete(lsLocalVirtualExtractedMain + "\\AppxBlockMap.xml");
                }
                catch
                {
                }

                try
                {
                    File.Delete(lsLocalVirtualExtractedMain + "\\FilesystemMetadata.xml");
                }
                catch
                {
                }

                try
                {
                    File.Delete(lsLocalVirtualExtractedMain + "\\PackageHistory.xml");
                }
                catch
                {
                }

                try
                {
                    File.Delete(lsLocalVirtualExtractedMain + "\\SequencerTemplate.appvt");
                }
                catch
                {
                }

                try
                {
                    File.Delete(lsLocalVirtualExtractedMain + "\\StreamMap.xml");
                }
                catch
                {
                }

                // Top-level .dat files are moved from the VFS target to the FinalPath root.
                // File.Copy does not overwrite, so when the destination already exists the copy
                // throws, the delete is skipped, and the source stays in place.
                var lstStreamFiles = Directory.GetFiles(lsLocalVirtualExtractedMain, "*.dat", SearchOption.TopDirectoryOnly);
                foreach (var lsStreamFile in lstStreamFiles)
                {
                    try
                    {
                        File.Copy(lsStreamFile, FinalPath + "\\" + Path.GetFileName(lsStreamFile));
                        File.Delete(lsStreamFile);
                    }
                    catch
                    {
                    }
                }

                writeToLogFilePublic("Getting additional files for package");
                // Additional files are listed in the shared VirtualMappingTable, not the local
                // copy, as rows whose lookfor starts with [additional]. That marker is replaced by
                // AdditionalFilesPath to form the source path.
                foreach (DataRow oMapRow in VirtualMappingTable.Rows)
                {
                    if (oMapRow["lookfor"].ToString().StartsWith("[additional]"))
                    {
                        writeToLogFile("savetofile found additional " + oMapRow["lookfor"].ToString(), false);
                        try
                        {
                            var tmptargetfolder = oMapRow["replace"].ToString();
                            var tmpfilename = "";
                            // A replace value ending in a backslash is treated as a folder, and
                            // the source file name is appended. For example, lookfor
                            // "[additional]\bin\a.dll" with replace "ProgramFilesX64\App\" copies
                            // to <VFS target>\ProgramFilesX64\App\a.dll, overwriting any existing
                            // file.
                            if (tmptargetfolder.EndsWith("\\"))
                            {
                                tmptargetfolder = tmptargetfolder.Substring(0, tmptargetfolder.Length - 1);
                                tmpfilename = Path.GetFileName(oMapRow["lookfor"].ToString());
                            }

                            try
                            {
                                Directory.CreateDirectory(lsLocalVirtualExtractedMain + "\\" + tmptargetfolder);
                            }
                            catch
                            {
                            }

                            writeToLogFile("tmptargetfolder is " + tmpfilename, false);
                            writeToLogFile("copy from " + oMapRow["lookfor"].ToString().Replace("[additional]", AdditionalFilesPath) + " to " + lsLocalVirtualExtractedMain + "\\" + tmptargetfolder + "\\" + tmpfilename, false);
                            File.Copy(oMapRow["lookfor"].ToString().Replace("[additional]", AdditionalFilesPath), lsLocalVirtualExtractedMain + "\\" + tmptargetfolder + "\\" + tmpfilename, true);
                        }
                        catch
                        {
                        }
                    }
                }
                var tmpPackageContent = new StringBuilder();
                // Each "externalvirtual" parameter row places one file at the FinalPath root. name
                // is the target file name and parameter1 is the source path. The old file is
                // deleted first and the copy overwrites, with failures ignored.
                writeToLogFile("copyallfilesfromuploadedtofinalzip msix " + FastWrapperParameterTable.Select("type='externalvirtual'").Length, false);
                foreach (
                    DataRow krow in
                        FastWrapperParameterTable.Select("type='externalvirtual'"))
                {
                    try
                    {
                        File.Delete(FinalPath + "\\" + krow["name"].ToString());
                    }
                    catch
                    {
                    }


                    writeToLogFile("copy " + krow["parameter1"].ToString() + " to " + FinalPath + "\\" + krow["name"].ToString(), false);
                    try
                    {
                        File.Copy(krow["parameter1"].ToString(),
                            FinalPath + "\\" + krow["name"].ToString(),
                            true);
                    }
                    catch
                    {
                    }
                }

                // PublisherDisplayName must have some text, so an empty Manufacturer becomes
                // "Unknown".
                var lsMetaManufacturer = Manufacturer;
                if (lsMetaManufacturer == "")
                {
                    lsMetaManufacturer = "Unknown";
                }

                // Nothing in this method changes this flag, so entry points below always take the
                // Windows.FullTrustApplication form.
                var boExeNotAlias = true;

                var lsMainExe = "";
                writeToLogFile("looking for main exe: " + lsMainExe, false);
                // Each shortcut destination is rewritten to the path, relative to FinalPath, of an
                // .exe with the same file name, ignoring case. For example, "C:\Program
                // Files\App\app.exe" becomes "VFS\ProgramFilesX64\App\app.exe". FinalPath is
                // scanned once per row, and if several files share the name, the last one found
                // wins.
                foreach (
                    DataRow sRow in
                    ShortcutTable.Rows)
                {
                    writeToLogFile("looking for main exe: " + Path.GetFileName(sRow["destination"].ToString()).ToLower(), false);
                    string[] dllFiles = Directory.GetFiles(FinalPath, "*.exe",
                            SearchOption.AllDirectories);
                    foreach (var acFile in dllFiles)
                    {
                        if (Path.GetFileName(acFile.ToLower()) == Path.GetFileName(sRow["destination"].ToString()).ToLower())
                        {
                            sRow["destination"] = acFile.Substring(FinalPath.Length + 1);
                        }
                    }
                }

                writeToLogFile("found main exe: " + lsMainExe, false);

                // With no shortcuts at all, a Start Menu shortcut named after Product is created
                // for each .exe whose name matches the virtualextractedmainfile meta value.
                // ExtractedMainFile is tried next only if that adds nothing.
                if (ShortcutTable.Rows.Count == 0 && lsVirtualExtractedMainFile != "")
                {
                    var fileName = Path.GetFileName(lsVirtualExtractedMainFile.ToLower());
                    string[] dllFiles = Directory.GetFiles(FinalPath, "*.exe",
                        SearchOption.AllDirectories);
                    foreach (var tfile in dllFiles)
                    {
                        if (Path.GetFileName(tfile.ToLower()) == fileName)
                        {
                            var nrow = ShortcutTable.NewRow();
                            nrow["path"] = "%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\\" + Product + ".lnk";
                            nrow["destination"] = tfile.Substring(FinalPath.Length + 1);
                            ShortcutTable.Rows.Add(nrow);
                        }
                    }
                }

                if (ShortcutTable.Rows.Count == 0 && ExtractedMainFile != "")
                {
                    var fileName = Path.GetFileName(ExtractedMainFile.ToLower());
                    string[] dllFiles = Directory.GetFiles(FinalPath, "*.exe",
                        SearchOption.AllDirectories);
                    foreach (var tfile in dllFiles)
                    {
                        if (Path.GetFileName(tfile.ToLower()) == fileName)
                        {
                            var nrow = ShortcutTable.NewRow();
                            nrow["path"] = "%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\\" + Product + ".lnk";
                            nrow["destination"] = tfile.Substring(FinalPath.Length + 1);
                            ShortcutTable.Rows.Add(nrow);
                        }
                    }
                }

                // As a last attempt, lsMainExe is set to the FinalPath-relative path of the .exe
                // matching ExtractedMainFile. The catch covers path errors from an unusual
                // ExtractedMainFile value.
                if (ShortcutTable.Rows.Count == 0)
                {
                    try
                    {
                        var fileName = Path.GetFileName(ExtractedMainFile).ToLower();
                        string[] dllFiles = Directory.GetFiles(FinalPath, "*.exe",
                            SearchOption.AllDirectories);
                        foreach (var tfile in dllFiles)
                        {
                            if (Path.GetFileName(tfile.ToLower()) == fileName)
                            {
                                lsMainExe = tfile.Substring(FinalPath.Length + 1);
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // Every .exe under FinalPath is added to PublicExeTable as a relative path. Rows
                // already in the table are kept, so a second call adds the same paths again.
                foreach (var acFile in Directory.GetFiles(FinalPath, "*.exe",
                    SearchOption.AllDirectories))
                {
                    var fieldRow = PublicExeTable.NewRow();
                    fieldRow["path"] = acFile.Substring(FinalPath.Length + 1);
                    PublicExeTable.Rows.Add(fieldRow);
                }

                // The AppxManifest is built as text. Identity uses the package name, publisher,
                // ReleaseName and Architecture chosen above, the display name comes from the
                // display-name chain, and package integrity enforcement is switched on.
                tmpPackageContent.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                tmpPackageContent.AppendLine(
                    "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\" xmlns:uap=\"http://schemas.microsoft.com/appx/manifest/uap/windows10\" xmlns:uap2=\"http://schemas.microsoft.com/appx/manifest/uap/windows10/2\" xmlns:uap3=\"http://schemas.microsoft.com/appx/manifest/uap/windows10/3\" xmlns:uap5=\"http://schemas.microsoft.com/appx/manifest/uap/windows10/5\" xmlns:uap10=\"http://schemas.microsoft.com/appx/manifest/uap/windows10/10\" xmlns:desktop7=\"http://schemas.microsoft.com/appx/manifest/desktop/windows10/7\" xmlns:rescap=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10/restrictedcapabilities\" xmlns:com=\"http://schemas.microsoft.com/appx/manifest/com/windows10\" IgnorableNamespaces=\"uap uap2 uap10 desktop7 rescap com\">");
                tmpPackageContent.AppendLine(" <Identity Name=\"" + lsPackageName + "\" Publisher=\"" + lsPublisher + "\" Version=\"" +
                                             ReleaseName +
                                             "\" ProcessorArchitecture=\"" + Architecture + "\" />");
                tmpPackageContent.AppendLine("  <Properties>");
                tmpPackageContent.AppendLine("    <DisplayName>" + lsCertificateCommonNameFinal + "</DisplayName>");
                tmpPackageContent.AppendLine("    <PublisherDisplayName>" + lsMetaManufacturer + "</PublisherDisplayName>");
                tmpPackageContent.AppendLine("    <Description>Reserved</Description>");
                tmpPackageContent.AppendLine("    <Logo>Assets\\Store.png</Logo>");
                tmpPackageContent.AppendLine("    <uap10:PackageIntegrity>");
                tmpPackageContent.AppendLine("      <uap10:Content Enforcement=\"on\" />");
                tmpPackageContent.AppendLine("    </uap10:PackageIntegrity>");
                tmpPackageContent.AppendLine("  </Properties>");
                tmpPackageContent.AppendLine("  <Resources>");
                tmpPackageContent.AppendLine("    <Resource Language=\"en-us\" />");
                tmpPackageContent.AppendLine("  </Resources>");
                tmpPackageContent.AppendLine("  <Dependencies>");
                // The package targets the Windows.Desktop device family, with fixed minimum and
                // tested build numbers.
                tmpPackageContent.AppendLine(
                    "    <TargetDeviceFamily Name=\"Windows.Desktop\" MinVersion=\"10.0.17763.0\" MaxVersionTested=\"10.0.22000.1\" />");
                tmpPackageContent.AppendLine("  </Dependencies>");
                tmpPackageContent.AppendLine("  <Capabilities>");
                // runFullTrust is always declared, and exactly once: it is written first, and any
                // table row naming it, in any letter case, is skipped. Every other row is written
                // as a restricted capability with its name taken as it is.
                if (CapabilitiesTable.Rows.Count > 0)
                {
                    writeToLogFile("found capabilities ", false);

                    // Column names are logged so it is visible which columns the capabilities
                    // table actually has.
                    foreach (System.Data.DataColumn col in CapabilitiesTable.Columns)
                    {
                        writeToLogFile("column: " + col, false);
                    }
                    tmpPackageContent.AppendLine("  <rescap:Capability Name=\"runFullTrust\" />");
                    foreach (DataRow row in CapabilitiesTable.Rows)
                    {
                        if (row["capability"].ToString().ToLower() != "runfulltrust")
                        {
                            try
                            {
                                tmpPackageContent.AppendLine("  <rescap:Capability Name=\"" + row["capability"].ToString() + "\" />");
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                else
                {
                    tmpPackageContent.AppendLine("  <rescap:Capability Name=\"runFullTrust\" />");
                }
                
                tmpPackageContent.AppendLine(" </Capabilities> ");
                tmpPackageContent.AppendLine("  <Applications>");

                // These flags put the file-type, protocol, font and context-menu blocks under one
                // application only. After the first application that writes a block, later
                // applications skip it.
                var boDoneExtension = false;
                var boDoneProtocol = false;
                var boDoneFont = false;
                var boDoneContext = false;
                if (ShortcutTable.Rows.Count == 0)
                {
                    foreach (var afile in Directory.GetFiles(FinalPath, "*.exe",
                        SearchOption.AllDirectories))
                    {
                        if (afile.ToLower() == lsMainExe.ToLower())
                        {
                            var fieldRow = ShortcutTable.NewRow();
                            fieldRow["path"] = lsCertificateCommonNameFinal + ".lnk";
                            fieldRow["destination"] = afile.Substring(FinalPath.Length + 1);
                            ShortcutTable.Rows.Add(fieldRow);
                        }
                    }
                }

                writeToLogFile("now shortcuttable has " + ShortcutTable.Rows.Count, false);
                var counter = 0;
                // Only shortcut rows that point to an .exe become Application elements, and
                // counter numbers only those rows. Rows [a.exe, b.url, c.exe] give Ids package1
                // and package2. The same number links an application to its PSF config.json entry.
                foreach (DataRow acRow in ShortcutTable.Rows)
                {
                    if (acRow["destination"].ToString().ToLower().EndsWith(".exe"))
                    {
                        counter++;
                        // In full-VFS mode the application starts the PSF launcher in the target
                        // exe's folder, chosen by architecture. "VFS\ProgramFilesX64\App\app.exe"
                        // on x64 gives "VFS\ProgramFilesX64\App\PSFLauncher64.exe". Every
                        // architecture other than x86 gets the 64-bit launcher.
                        if (boFullVFS)
                        {
                            if (Architecture == ArchitectureType.x86)
                            {
                                tmpPackageContent.AppendLine("    <Application Id=\"package" + counter + "\" Executable=\"" +
                                                             Path.GetDirectoryName(acRow["destination"].ToString()) +
                                                             "\\PSFLauncher32.exe\" EntryPoint=\"Windows.FullTrustApplication\"> ");
                            }
                            else
                            {
                                tmpPackageContent.AppendLine("    <Application Id=\"package" + counter + "\" Executable=\"" +
                                                             Path.GetDirectoryName(acRow["destination"].ToString()) +
                                                             "\\PSFLauncher64.exe\" EntryPoint=\"Windows.FullTrustApplication\"> ");
                            }
                        }
                        else if (boExeNotAlias)
                        {
                            // Only the exact upper-case ".EXE" is changed to ".exe"; mixed case
                            // such as ".Exe" is left as it is.
                            tmpPackageContent.AppendLine("    <Application Id=\"package" + counter + "\" Executable=\"" +
                                                         acRow["destination"].ToString().Replace(".EXE", ".exe") + "\" EntryPoint=\"Windows.FullTrustApplication\"> ");
                        }
                        else
                        {
                            tmpPackageContent.AppendLine("    <Application Id=\"package" + counter + "\" Executable=\"" +
                                                         acRow["destination"].ToString().Replace(".EXE", ".exe") + "\" EntryPoint=\"" + Path.GetFileNameWithoutExtension(acRow["destination"].ToString()) +
                                                         ".app\"> ");
                        }

                        // The tile name and description are the shortcut file name without its
                        // extension: "...\Programs\My Tool.lnk" gives "My Tool". The logo paths
                        // match the assets generated earlier.
                        tmpPackageContent.AppendLine("      <uap:VisualElements BackgroundColor=\"transparent\" DisplayName=\"" +
                                                     Path.GetFileNameWithoutExtension(acRow["path"].ToString()) +
                                                     "\" Square44x44Logo=\"Assets\\Store_44x44.png\" Square150x150Logo=\"Assets\\Store_150x150.png\" Description=\"" +
                                                     Path.GetFileNameWithoutExtension(acRow["path"].ToString()) + "\" />");
                        tmpPackageContent.AppendLine("      <Extensions>");

                        #region extensions
                        // File-type associations come from ExtensionTable sorted by extension, so
                        // duplicates sit next to each other. A row is written only if its ProgId
                        // exists in ProgIdTable (or that table is empty), it is not the same as
                        // the last one written, and it holds no "[". ".TXT" gives Name "txt" and
                        // FileType ".txt".
                        if (ExtensionTable.Rows.Count > 0 && boDoneExtension == false)
                        {
                            boDoneExtension = true;
                            var lastext = "";
                            foreach (DataRow eRow in ExtensionTable.Select("", "extension asc"))
                            {
                                var okSoFAr = false;
                                if (ProgIdTable.Rows.Count < 1)
                                {
                                    okSoFAr = true;
                                }
                                foreach (DataRow pRow in ProgIdTable.Select("progid='" + eRow["progid"].ToString() + "'"))
                                {
                                    okSoFAr = true;
                                }
                                if (eRow["extension"].ToString().ToLower() == lastext)
                                {
                                    okSoFAr = false;
                                }
                                if (eRow["extension"].ToString().ToLower().Contains("["))
                                {
                                    okSoFAr = false;
                                }
                                if (okSoFAr)
                                {
                                    tmpPackageContent.AppendLine("      <uap3:Extension Category=\"windows.fileTypeAssociation\">");
                                    tmpPackageContent.AppendLine("      <uap3:FileTypeAssociation Name=\"" + eRow["extension"].ToString().ToLower().Replace(".", "") + "\" Parameters=\"&quot;%1&quot;\">");
                                    tmpPackageContent.AppendLine("      <uap:SupportedFileTypes>");
                                    tmpPackageContent.AppendLine("      <uap:FileType>" + eRow["extension"].ToString().ToLower() + "</uap:FileType>");
                                    tmpPackageContent.AppendLine("      </uap:SupportedFileTypes>");
                                    tmpPackageContent.AppendLine("      </uap3:FileTypeAssociation>");
                                    tmpPackageContent.AppendLine("      </uap3:Extension>");
                                    lastext = eRow["extension"].ToString().ToLower();
                                }
                            }

                        }
                        #endregion
                        #region protocol

                        if (boDoneProtocol == false)
                        {
                            // Only ProgId rows with a non-empty command become protocols. Digits
                            // are removed from the name, and quotes in the command are escaped as
                            // &quot; for the XML attribute.
                            foreach (DataRow pRow in ProgIdTable.Select("command<>''"))
                            {
                                // The flag is set only when at least one ProgId row has a command.
                                // If none do, later applications check again, and get the same
                                // empty result.
                                boDoneProtocol = true;
                                var okSoFAr = true;
                                var tmpName = pRow["progid"].ToString().ToLower();
                                tmpName = clsString.RemoveNumbers(tmpName);
                                if (tmpName.Contains("["))
                                {
                                    okSoFAr = false;
                                }
                                if (okSoFAr)
                                {
                                    tmpPackageContent.AppendLine("      <uap3:Extension Category=\"windows.protocol\">");
                                    tmpPackageContent.AppendLine("      <uap3:Protocol Name=\"" + tmpName + "\" Parameters=\"" + pRow["command"].ToString().Replace("\"","&quot;") + "\">");
                                    tmpPackageContent.AppendLine("      <uap:DisplayName>" + pRow["progid"].ToString() + "</uap:DisplayName>");
                                    tmpPackageContent.AppendLine("      </uap3:Protocol>");
                                    tmpPackageContent.AppendLine("      </uap3:Extension>");
                                }
                            }
                        }
                        #endregion

                        #region font
                        // Shared fonts are declared once, for the top-level .ttf files in
                        // FinalPath\VFS\Fonts. Each font path is written relative to the package,
                        // such as VFS\Fonts\arial.ttf.
                        if (Directory.Exists(FinalPath + "\\VFS\\Fonts"))
                        {
                            if (boDoneFont == false)
                            {
                                if (Directory.GetFiles(FinalPath + "\\VFS\\Fonts", "*.ttf", SearchOption.TopDirectoryOnly)
                                        .Length > 0)
                                {
                                    boDoneFont = true;
                                    tmpPackageContent.AppendLine("      <uap4:Extension Category=\"windows.sharedFonts\">");
                                    tmpPackageContent.AppendLine("      <uap4:SharedFonts>");
                                    foreach (
                                        var fieldFile in
                                        Directory.GetFiles(FinalPath + "\\VFS\\Fonts", "*.ttf", SearchOption.TopDirectoryOnly))
                                    {
                                        tmpPackageContent.AppendLine("      <uap4:Font File=\"VFS\\Fonts\\" +
                                                                     Path.GetFileName(fieldFile) + "\"/>");
                                    }

                                    tmpPackageContent.AppendLine("      </uap4:SharedFonts>");
                                    tmpPackageContent.AppendLine("      </uap4:Extension>");
                                }
                            }
                        }
                        #endregion
                        #region execution
                        // An execution alias is named after the exe's file name. Before adding
                        // one, the manifest text built so far is searched for that exact alias
                        // element, so two shortcuts to executables with the same file name share
                        // one alias.
                        var shortfilename = Path.GetFileName(acRow["destination"].ToString());
                        if (!tmpPackageContent.ToString().Contains(
                            "<uap5:ExecutionAlias Alias=\"" + shortfilename + "\" />"))
                        {
                            if (boExeNotAlias)
                            {
                                tmpPackageContent.AppendLine("    <uap5:Extension Category=\"windows.appExecutionAlias\" Executable=\"" + acRow["destination"].ToString().Replace(".EXE", ".exe") +
                                                             "\" EntryPoint=\"Windows.FullTrustApplication\">");
                            }
                            else
                            {
                                tmpPackageContent.AppendLine("    <uap5:Extension Category=\"windows.appExecutionAlias\" Executable=\"" + acRow["destination"].ToString().Replace(".EXE", ".exe") +
                                                             "\" EntryPoint=\"" + Path.GetFileNameWithoutExtension(acRow["destination"].ToString()) +
                                                             ".app\">");
                            }
                            tmpPackageContent.AppendLine("      <uap5:AppExecutionAlias>");
                            tmpPackageContent.AppendLine("        <uap5:ExecutionAlias Alias=\"" + shortfilename +
                                                         "\" />");
                            tmpPackageContent.AppendLine("      </uap5:AppExecutionAlias>");
                            tmpPackageContent.AppendLine("    </uap5:Extension>");
                        }

                        #endregion

                        #region context

                        // Each ContextMenuTable row adds a surrogate COM server and a File
                        // Explorer context-menu verb that share the row's classid. All rows go
                        // under the first application.
                        if (boDoneContext == false)
                        {
                            foreach (DataRow oRow in ContextMenuTable.Rows)
                            {
                                boDoneContext = true;
                                tmpPackageContent.AppendLine(" <com:Extension Category=\"windows.comServer\">");
                                tmpPackageContent.AppendLine(" <com:ComServer>");
                                tmpPackageContent.AppendLine(" <com:SurrogateServer DisplayName=\"" + oRow["displayname"].ToString() + "\">");
                                tmpPackageContent.AppendLine(" <com:Class Id=\"" + oRow["classid"].ToString() + "\" Path=\"" + oRow["path"].ToString() + "\" ThreadingModel=\"STA\" />");
                                tmpPackageContent.AppendLine(" </com:SurrogateServer>");
                                tmpPackageContent.AppendLine(" </com:ComServer>");
                                tmpPackageContent.AppendLine(" </com:Extension>");
                                tmpPackageContent.AppendLine(" <desktop4:Extension Category=\"windows.fileExplorerContextMenus\">");
                                tmpPackageContent.AppendLine(" <desktop4:FileExplorerContextMenus>");
                                tmpPackageContent.AppendLine(" <desktop4:ItemType Type=\"" + oRow["itemtype"].ToString() + "\">");
                                tmpPackageContent.AppendLine(" <desktop4:Verb Id=\"ContextMenu\" Clsid=\"" + oRow["classid"].ToString() + "\" />");
                                tmpPackageContent.AppendLine(" </desktop4:ItemType>");
                                tmpPackageContent.AppendLine(" </desktop4:FileExplorerContextMenus>");
                                tmpPackageContent.AppendLine(" </desktop4:Extension>");                                
                            }
                        }

                        #endregion
                        
                        tmpPackageContent.AppendLine(" </Extensions>");
                        tmpPackageContent.AppendLine(" </Application>");

                        // Full-VFS mode writes a PSF config.json and the PSF binaries next to each
                        // application's executable. DLLs under FinalPath\VFS are collected and
                        // logged first.
                        if (boFullVFS)
                        {
                            writeToLogFile("looking into final path " + FinalPath + "\\VFS", false);
                            var files =
                                ZetaLongPaths.ZlpIOHelper.GetFiles(FinalPath + "\\VFS", SearchOption.AllDirectories);
                            writeToLogFile("looking into final path " + files.Length, false);
                            var tmpDlls = new DataTable();
                            tmpDlls.Columns.Add("path", typeof(string));
                            foreach (var file in files)
                            {
                                if (file.Extension.ToLower().EndsWith("dll"))
                                {
                                    writeToLogFile("adding " + file.FullName, false);
                                    var oRow = tmpDlls.NewRow();
                                    oRow["path"] = file.FullName;
                                    tmpDlls.Rows.Add(oRow);
                                }
                            }
                            try
                            {
                                // The JSON is built as text, so backslashes are doubled for JSON
                                // strings: "VFS\P\App\app.exe" is written as
                                // "VFS\\P\\App\\app.exe". Its id, package<counter>, matches the
                                // Application Id written above.
                                var sbJSON = new StringBuilder();
                                sbJSON.AppendLine("{");
                                sbJSON.AppendLine("    \"enableReportError\": true, ");
                                sbJSON.AppendLine("    \"applications\": [");
                                sbJSON.AppendLine("        {");
                                sbJSON.AppendLine("        \"id\": \"package" + counter + "\",");
                                sbJSON.AppendLine("        \"executable\": \"" + acRow["destination"].ToString().Replace("\\", "\\\\").Replace(".EXE", ".exe") + "\", ");
                                sbJSON.AppendLine("        \"arguments\": \"\", ");
                                sbJSON.AppendLine("        \"workingDirectory\": \"" + Path.GetDirectoryName(acRow["destination"].ToString()).Replace("\\", "\\\\") + "\"");
                                sbJSON.AppendLine("        }");
                                sbJSON.AppendLine("     ],");
                                // Processes matching PsfLauncher or PowerShell get no fixups.
                                // Every other process loads FileRedirectionFixup.dll from the
                                // exe's folder, with two packageRelative rules on that folder: the
                                // first, marked isExclusion, lists executable, library, font,
                                // archive and config extensions; the second matches every path.
                                sbJSON.AppendLine("    \"processes\": [");
                                sbJSON.AppendLine("      {");
                                sbJSON.AppendLine("       \"executable\": \"^PsfLauncher.*\",");
                                sbJSON.AppendLine("       \"fixups\": []");
                                sbJSON.AppendLine("      },");
                                sbJSON.AppendLine("      {");
                                sbJSON.AppendLine("        \"executable\": \"^[Pp]ower[Ss]hell.*\",");
                                sbJSON.AppendLine("        \"fixups\": []");
                                sbJSON.AppendLine("      },");
                                sbJSON.AppendLine("      {");
                                sbJSON.AppendLine("        \"executable\": \".*\",");
                                sbJSON.AppendLine("        \"fixups\": [");
                                sbJSON.AppendLine("         {");
                                sbJSON.AppendLine("         \"dll\":\"" + Path.GetDirectoryName(acRow["destination"].ToString()).Replace("\\", "\\\\") + "\\\\FileRedirectionFixup.dll\",");
                                sbJSON.AppendLine("         \"config\": {");
                                sbJSON.AppendLine("            \"redirectedPaths\": {");
                                sbJSON.AppendLine("               \"packageRelative\": [");
                                sbJSON.AppendLine("                  {");
                                sbJSON.AppendLine("                      \"base\": \"" + Path.GetDirectoryName(acRow["destination"].ToString()).Replace("\\", "\\\\") + "\",");
                                sbJSON.AppendLine("                      \"patterns\": [");
                                sbJSON.AppendLine("                      \".*\\\\.[eE][xX][eE]$\",");
                                sbJSON.AppendLine("                      \".*\\\\.[dD][lL][lL]$\",");
                                sbJSON.AppendLine("                      \".*\\\\.[tT][lL][bB]$\",");
                                sbJSON.AppendLine("                      \".*\\\\.[oO][cC][xX]$\",");
                                sbJSON.AppendLine("                      \".*\\\\.[cC][oO][mM]$\",");
                                sbJSON.AppendLine("                      \".*\\\\.[aA][uU][xX]$\",");
                                sbJSON.AppendLine("                      \".*\\\\.[fF][oO][nN]$\",");
                                sbJSON.AppendLine("                      \".*\\\\.[tT][tT][cC]$\",");
                                sbJSON.AppendLine("                      \".*\\\\.[tT][tT][fF]$\",");
                                sbJSON.AppendLine("                      \".*\\\\.[zZ][iI][pP]$\",");
                                sbJSON.AppendLine("                      \".*\\\\.[iI][nN][iI]$\",");
                                sbJSON.AppendLine("                      \".*\\\\.[xX][mM][lL]$\",");
                                sbJSON.AppendLine("                      \".*\\\\.[xX][sS][lL]$\"");
                                sbJSON.AppendLine("                      ], ");
                                sbJSON.AppendLine("                      \"isExclusion\": true");
                                sbJSON.AppendLine("                  },");
                                sbJSON.AppendLine("                  {");
                                sbJSON.AppendLine("                      \"base\": \"" + Path.GetDirectoryName(acRow["destination"].ToString()).Replace("\\", "\\\\") + "\",");
                                sbJSON.AppendLine("                      \"patterns\": [");
                                sbJSON.AppendLine("                      \".*\"");
                                sbJSON.AppendLine("                      ] ");
                                sbJSON.AppendLine("                  }");
                                sbJSON.AppendLine("               ],");
                                sbJSON.AppendLine("               \"packageDriveRelative\": [],");
                                sbJSON.AppendLine("               \"knownFolders\": [");
                                sbJSON.AppendLine("]");
                                sbJSON.AppendLine("}");
                                sbJSON.AppendLine("           }");
                                sbJSON.AppendLine("        }");
                                sbJSON.AppendLine("      ]");
                                sbJSON.AppendLine("        }");
                                sbJSON.AppendLine("     ]");
                                sbJSON.AppendLine("}");
                                // config.json goes into the exe's folder under FinalPath, and a
                                // write failure is ignored.
                                var jsonfile = FinalPath + "\\" + Path.GetDirectoryName(acRow["destination"].ToString()) + "\\config.json";
                                try
                                {
                                    File.WriteAllText(jsonfile, sbJSON.ToString());
                                }
                                catch
                                {
                                }

                                if (!ZetaLongPaths.ZlpIOHelper.DirectoryExists(FinalPath + "\\" + Path.GetDirectoryName(acRow["destination"].ToString())))
                                {

                                    ZetaLongPaths.ZlpIOHelper.CreateDirectory(FinalPath + "\\" + Path.GetDirectoryName(acRow["destination"].ToString()));
                                }
                                // Every file in psfPath is copied into the exe's folder,
                                // overwriting. For x86 packages, names containing "64." are
                                // skipped; for x64, names containing "32." are skipped.
                                // "PsfRuntime64.dll" is left out of an x86 package, and other
                                // architectures receive all files. Any error here is only logged.
                                var zpath = new ZetaLongPaths.ZlpDirectoryInfo(psfPath);
                                var zfiles = zpath.GetFiles();
                                foreach (var currentfile in zfiles)
                                {
                                    var oName = currentfile.Name;
                                    var okFile = true;
                                    if (Architecture == ArchitectureType.x86 && oName.Contains("64."))
                                    {
                                        okFile = false;
                                    }

                                    if (Architecture == ArchitectureType.x64 && oName.Contains("32."))
                                    {
                                        okFile = false;
                                    }

                                    if (okFile)
                                    {
                                        var copyFrom = FinalPath + "\\" + Path.GetDirectoryName(acRow["destination"].ToString()) + "\\" + oName;
                                        ZetaLongPaths.ZlpIOHelper.CopyFile(currentfile.FullName, copyFrom, true);
                                    }
                                }
                            }
                            catch (Exception eRRor)
                            {
                                writeToLogFile("psf error: " + eRRor.Message, false);
                            }
                        }
                    }
                }
                tmpPackageContent.AppendLine("  </Applications>");


                // Firewall rules for the public executables are emitted only when PublicExeTable
                // has more than 19999990 rows. Rows whose path contains "%" are skipped.
                if (boExeNotAlias)
                {
                    if (PublicExeTable.Rows.Count > 19999990)
                    {
                        tmpPackageContent.AppendLine("  <Extensions>");
                        foreach (DataRow pRow in PublicExeTable.Rows)
                        {
                            if (!pRow["path"].ToString().Contains("%"))
                            {
                                tmpPackageContent.AppendLine("    <desktop2:Extension Category=\"windows.firewallRules\" EntryPoint=\"Windows.FullTrustApplication\">");
                                tmpPackageContent.AppendLine("      <desktop2:FirewallRules Executable=\"" + pRow["path"].ToString().Replace(".EXE", ".exe") + "\">");
                                tmpPackageContent.AppendLine("        <desktop2:Rule Direction=\"in\" IPProtocol=\"TCP\" Profile=\"all\" />");
                                tmpPackageContent.AppendLine("        <desktop2:Rule Direction=\"in\" IPProtocol=\"UDP\" Profile=\"all\" />");
                                tmpPackageContent.AppendLine("        <desktop2:Rule Direction=\"out\" IPProtocol=\"TCP\" Profile=\"all\" />");
                                tmpPackageContent.AppendLine("        <desktop2:Rule Direction=\"out\" IPProtocol=\"UDP\" Profile=\"all\" />");
                                tmpPackageContent.AppendLine("      </desktop2:FirewallRules>");
                                tmpPackageContent.AppendLine("    </desktop2:Extension>");
                                tmpPackageContent.AppendLine("    <desktop2:Extension Category=\"windows.firewallRules\" EntryPoint=\"Windows.FullTrustApplication\" Executable=\"" + pRow["path"].ToString().Replace(".EXE", ".exe") + "\">");
                                tmpPackageContent.AppendLine("      <desktop2:FirewallRules Executable=\"" + pRow["path"].ToString().Replace(".EXE", ".exe") + "\">");
                                tmpPackageContent.AppendLine("        <desktop2:Rule Direction=\"in\" IPProtocol=\"TCP\" Profile=\"all\" />");
                                tmpPackageContent.AppendLine("        <desktop2:Rule Direction=\"in\" IPProtocol=\"UDP\" Profile=\"all\" />");
                                tmpPackageContent.AppendLine("        <desktop2:Rule Direction=\"out\" IPProtocol=\"TCP\" Profile=\"all\" />");
                                tmpPackageContent.AppendLine("        <desktop2:Rule Direction=\"out\" IPProtocol=\"UDP\" Profile=\"all\" />");
                                tmpPackageContent.AppendLine("      </desktop2:FirewallRules>");
                                tmpPackageContent.AppendLine("    </desktop2:Extension>");
                            }
                        }
                        tmpPackageContent.AppendLine("  </Extensions>");
                    }
                }

                // The finished manifest is logged in full and written to
                // FinalPath\appxmanifest.xml. This write is outside any try, so an I/O error
                // throws out of SaveToFile.
                tmpPackageContent.AppendLine("</Package>");
                writeToLogFile(tmpPackageContent.ToString(), false);
                File.WriteAllText(FinalPath + "\\appxmanifest.xml", tmpPackageContent.ToString());
                // The old priconfig.xml and resources.pri are removed so makepri produces new
                // ones.
                try
                {
                    ZetaLongPaths.ZlpIOHelper.DeleteFile(ExtractedPath + "\\priconfig.xml");
                }
                catch
                {
                }

                try
                {
                    ZetaLongPaths.ZlpIOHelper.DeleteFile(FinalPath + "\\resources.pri");
                }
                catch
                {
                }
                writeToLogFilePublic("Generating priconfig");

                // makepri createconfig writes priconfig.xml into ExtractedPath, with en-US as the
                // default qualifier.
                var lsPriParameters = "createconfig /cf \"" + ExtractedPath + "\\priconfig.xml\" /dq en-US";
                writeToLogFile("executing: " + makePriPath, false);
                writeToLogFile("parameters: " + lsPriParameters, false);
                var oInstallProcess = new Process();
                oInstallProcess.StartInfo.FileName = makePriPath;
                oInstallProcess.StartInfo.Arguments = lsPriParameters;
                oInstallProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                oInstallProcess.StartInfo.RedirectStandardOutput = true;
                oInstallProcess.StartInfo.UseShellExecute = false;
                oInstallProcess.StartInfo.CreateNoWindow = true;
                oInstallProcess.Start();
                while (!oInstallProcess.StandardOutput.EndOfStream)
                {
                    var lsLine = oInstallProcess.StandardOutput.ReadLine();
                    writeToLogFile(lsLine, false);
                }

                // makepri new reads FinalPath as the project root, together with that config and
                // the generated manifest, and overwrites FinalPath\resources.pri, which makeappx
                // then packs with the content.
                lsPriParameters = "new /pr \"" + FinalPath + "\" /cf \"" + ExtractedPath + "\\priconfig.xml\" /mn \"" + FinalPath + "\\AppXManifest.xml\" /o /of \"" + FinalPath + "\\resources.pri\"";
                writeToLogFile("executing: " + makePriPath, false);
                writeToLogFile("parameters: " + lsPriParameters, false);
                // The loop runs makepri, makeappx pack and signing, and makes at most two passes.
                // A pass repeats only when the signing output reports error 800700C1 for the first
                // time. Before each pass, the old target package is deleted.
                var hadToRemoveFiles = false;
                bool retrySigning;
                do
                {
                    retrySigning = false;
                    try
                    {
                        ZetaLongPaths.ZlpIOHelper.DeleteFile(lsTargetFile);
                    }
                    catch
                    {
                    }

                    writeToLogFilePublic("Compressing MSIX file");
                    oInstallProcess = new Process();
                    oInstallProcess.StartInfo.FileName = makePriPath;
                    oInstallProcess.StartInfo.Arguments = lsPriParameters;
                    oInstallProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    oInstallProcess.StartInfo.RedirectStandardOutput = true;
                    oInstallProcess.StartInfo.UseShellExecute = false;
                    oInstallProcess.StartInfo.CreateNoWindow = true;
                    oInstallProcess.Start();
                    while (!oInstallProcess.StandardOutput.EndOfStream)
                    {
                        var lsLine = oInstallProcess.StandardOutput.ReadLine();
                        writeToLogFile(lsLine, false);
                    }

                    // These are the same makeappx pack options as in the repack path, run on
                    // FinalPath to produce lsTargetFile.
                    lsPriParameters = "pack /v /h SHA256 /d \"" + FinalPath + "\" /p \"" + lsTargetFile + "\" /nv";
                    writeToLogFile("executing: " + makeAppXPath, false);
                    writeToLogFile("parameters: " + lsPriParameters, false);
                    oInstallProcess = new Process();
                    oInstallProcess.StartInfo.FileName = makeAppXPath;
                    oInstallProcess.StartInfo.Arguments = lsPriParameters;
                    oInstallProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    oInstallProcess.StartInfo.RedirectStandardOutput = true;
                    oInstallProcess.StartInfo.UseShellExecute = false;
                    oInstallProcess.StartInfo.CreateNoWindow = true;
                    oInstallProcess.Start();
                    while (!oInstallProcess.StandardOutput.EndOfStream)
                    {
                        var lsLine = oInstallProcess.StandardOutput.ReadLine();
                        writeToLogFile(lsLine, false);
                    }

                    writeToLogFilePublic("Signing MSIX file");
                    writeToLogFile("executing: " + lsAzureSign, false);
                    writeToLogFile("parameters: " + lsAzureSignParametersForLog, false);
                    var slSignResults = "";
                    var allLines = new StringBuilder();
                    // As in the repack path, signing runs only when the signing executable exists.
                    // Its output is kept both joined into one string and line by line for the
                    // error check below.
                    if (File.Exists(lsAzureSign))
                    {
                        oInstallProcess = new Process();
                        oInstallProcess.StartInfo.FileName = lsAzureSign;
                        oInstallProcess.StartInfo.Arguments = lsAzureSignParameters;
                        oInstallProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        oInstallProcess.StartInfo.RedirectStandardOutput = true;
                        oInstallProcess.StartInfo.UseShellExecute = false;
                        oInstallProcess.StartInfo.CreateNoWindow = true;
                        oInstallProcess.Start();
                        while (!oInstallProcess.StandardOutput.EndOfStream)
                        {
                            var lsLine = oInstallProcess.StandardOutput.ReadLine();
                            slSignResults += lsLine;
                            writeToLogFile(lsLine, false);
                            allLines.AppendLine(lsLine);
                        }
                    }

                    writeToLogFile(slSignResults, false);
                    // Trace: on the first pass with that error text, hadToRemoveFiles becomes
                    // true, signtool "remove -s" is started for every .exe under FinalPath\VFS,
                    // and the loop repeats. If the error appears again, the flag is reset and
                    // retrySigning stays false, so the loop ends. Without the error, there is a
                    // single pass.
                    if (allLines.ToString().Contains("error 800700C1"))
                    {
                        writeToLogFile("found error 800700C1", false);
                        if (!hadToRemoveFiles)
                        {
                            hadToRemoveFiles = true;
                            retrySigning = true;
                            string[] files = Directory.GetFiles(FinalPath + "\\VFS",
                                "*.exe", SearchOption.AllDirectories);
                            foreach (var dFile in files)
                            {
                                oInstallProcess = new Process();
                                oInstallProcess.StartInfo.FileName = signToolPath;
                                oInstallProcess.StartInfo.Arguments = "remove -s \"" + dFile + "\"";
                                oInstallProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                oInstallProcess.StartInfo.RedirectStandardOutput = true;
                                oInstallProcess.StartInfo.UseShellExecute = false;
                                oInstallProcess.StartInfo.CreateNoWindow = true;
                                oInstallProcess.Start();
                                writeToLogFile("executing " + signToolPath + oInstallProcess.StartInfo.Arguments, false);
                            }

                        }
                        else
                        {
                            hadToRemoveFiles = false;
                            writeToLogFile("now exit, already tried", false);
                        }
                    }
                } while (retrySigning);
            }

            // Both paths reach this step. If FinalZipPath holds buildvhd.ps1, it is run with
            // powershell.exe from FinalZipPath as the working directory, and its output is logged.
            writeToLogFilePublic("Creating App Attach file");

            writeToLogFile("looking for " + FinalZipPath + "\\buildvhd.ps1", false);
            var allVhdLines = "";
            var localAllLines = new StringBuilder();
            if (File.Exists(FinalZipPath + "\\buildvhd.ps1"))
            {
                var isxProcess = new Process();
                isxProcess.StartInfo.FileName = "powershell.exe";
                isxProcess.StartInfo.Arguments = "-file \"" + FinalZipPath + "\\buildvhd.ps1\"" + " -executionpolicy bypass";
                isxProcess.StartInfo.WorkingDirectory = FinalZipPath;
                writeToLogFile("running powershell with " + isxProcess.StartInfo.Arguments, false);
                isxProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                isxProcess.StartInfo.RedirectStandardOutput = true;
                isxProcess.StartInfo.UseShellExecute = false;
                isxProcess.StartInfo.CreateNoWindow = true;
                isxProcess.Start();
                while (!isxProcess.StandardOutput.EndOfStream)
                {
                    var lsLine = isxProcess.StandardOutput.ReadLine();
                    allVhdLines += lsLine;
                    writeToLogFile(lsLine, false);
                    localAllLines.AppendLine(lsLine);
                }
            }

            writeToLogFilePublic("");
            writeToLogFile("done signing", false);
            return true;
        }

        /// <summary>
        /// Writes the install, uninstall and sign scripts into lsTargetFolder as installmsix.ps1,
        /// uninstallmsix.ps1 and sign.ps1, replacing any existing copies, and always returns true.
        /// </summary>
        public override bool GetAdditionalScripts(string lsTargetFolder)
        {
            File.WriteAllText(lsTargetFolder + "\\installmsix.ps1", GetPowershellScript("install"));
            File.WriteAllText(lsTargetFolder + "\\uninstallmsix.ps1", GetPowershellScript("uninstall"));
            File.WriteAllText(lsTargetFolder + "\\sign.ps1", GetPowershellScript("sign"));

            return true;
        }

        /// <summary>
        /// Returns PowerShell that first picks the package in its own folder: it tries *.msix, then
        /// *.appx, *.appxbundle and *.msixbundle, and each later pattern is tried only while no
        /// package has been chosen. A pattern with exactly one match supplies the package. lsType
        /// "sign" adds a signtool call; "uninstall" removes the package; any other value installs
        /// it.
        /// </summary>
        public static string GetPowershellScript(string lsType)
        {
            var fullScript = new StringBuilder();
            fullScript.AppendLine("$rootpath = $PSScriptRoot");
            fullScript.AppendLine("$mainpackage = ''");
            fullScript.AppendLine("$arr = [System.IO.Directory]::EnumerateFiles($rootpath,'*.msix','TopDirectoryOnly')");
            fullScript.AppendLine("");
            fullScript.AppendLine("if($arr.Count -eq 1)");
            fullScript.AppendLine("{");
            fullScript.AppendLine(" $mainpackage = [string]$arr");
            fullScript.AppendLine("}");
            fullScript.AppendLine("if($arr.Count -lt 1)");
            fullScript.AppendLine("{");
            fullScript.AppendLine(" if($arr[0].Length > $arr[1].Length)");
            fullScript.AppendLine(" {");
            fullScript.AppendLine(" $mainpackage = [Convert]::ToString($arr[0])");
            fullScript.AppendLine(" }");
            fullScript.AppendLine(" else");
            fullScript.AppendLine(" {");
            fullScript.AppendLine(" $mainpackage = [Convert]::ToString($arr[1])");
            fullScript.AppendLine(" }");
            fullScript.AppendLine("}");

            fullScript.AppendLine("if ($mainpackage -eq '') {");
            fullScript.AppendLine("$arr = [System.IO.Directory]::EnumerateFiles($rootpath,'*.appx','TopDirectoryOnly')");
            fullScript.AppendLine("");
            fullScript.AppendLine("if($arr.Count -eq 1)");
            fullScript.AppendLine("{");
            fullScript.AppendLine(" $mainpackage = [string]$arr");
            fullScript.AppendLine("}");
            fullScript.AppendLine("if($arr.Count -lt 1)");
            fullScript.AppendLine("{");
            fullScript.AppendLine(" if($arr[0].Length > $arr[1].Length)");
            fullScript.AppendLine(" {");
            fullScript.AppendLine(" $mainpackage = [Convert]::ToString($arr[0])");
            fullScript.AppendLine(" }");
            fullScript.AppendLine(" else");
            fullScript.AppendLine(" {");
            fullScript.AppendLine(" $mainpackage = [Convert]::ToString($arr[1])");
            fullScript.AppendLine(" }");
            fullScript.AppendLine("}");
            fullScript.AppendLine("}");


            fullScript.AppendLine("if ($mainpackage -eq '') {");
            fullScript.AppendLine("$arr = [System.IO.Directory]::EnumerateFiles($rootpath,'*.appxbundle','TopDirectoryOnly')");
            fullScript.AppendLine("");
            fullScript.AppendLine("if($arr.Count -eq 1)");
            fullScript.AppendLine("{");
            fullScript.AppendLine(" $mainpackage = [string]$arr");
            fullScript.AppendLine("}");
            fullScript.AppendLine("if($arr.Count -lt 1)");
            fullScript.AppendLine("{");
            fullScript.AppendLine(" if($arr[0].Length > $arr[1].Length)");
            fullScript.AppendLine(" {");
            fullScript.AppendLine(" $mainpackage = [Convert]::ToString($arr[0])");
            fullScript.AppendLine(" }");
            fullScript.AppendLine(" else");
            fullScript.AppendLine(" {");
            fullScript.AppendLine(" $mainpackage = [Convert]::ToString($arr[1])");
            fullScript.AppendLine(" }");
            fullScript.AppendLine("}");
            fullScript.AppendLine("}");
            fullScript.AppendLine("if ($mainpackage -eq '') {");
            fullScript.AppendLine("$arr = [System.IO.Directory]::EnumerateFiles($rootpath,'*.msixbundle','TopDirectoryOnly')");
            fullScript.AppendLine("");
            fullScript.AppendLine("if($arr.Count -eq 1)");
            fullScript.AppendLine("{");
            fullScript.AppendLine(" $mainpackage = [string]$arr");
            fullScript.AppendLine("}");
            fullScript.AppendLine("if($arr.Count -lt 1)");
            fullScript.AppendLine("{");
            fullScript.AppendLine(" if($arr[0].Length > $arr[1].Length)");
            fullScript.AppendLine(" {");
            fullScript.AppendLine(" $mainpackage = [Convert]::ToString($arr[0])");
            fullScript.AppendLine(" }");
            fullScript.AppendLine(" else");
            fullScript.AppendLine(" {");
            fullScript.AppendLine(" $mainpackage = [Convert]::ToString($arr[1])");
            fullScript.AppendLine(" }");
            fullScript.AppendLine("}");
            fullScript.AppendLine("}");
            if (lsType == "sign")
            {
                fullScript.AppendLine("$filepath='c:\\Program Files (x86)\\Windows Kits\\10\\bin\\10.0.18362.0\\x64\\signtool.exe'");
                // -a lets signtool choose the signing certificate. The file digest and the
                // timestamp digest are both SHA256.
                fullScript.AppendLine("$arguments='sign -a -tr http://rfc3161timestamp.globalsign.com/advanced -fd SHA256 -td SHA256 -v \"' + $mainpackage + '\"'");
                fullScript.AppendLine("Start-Process -FilePath $filepath -ArgumentList $arguments");
            }
            else
            {
                // Install and uninstall read the package identity by opening the package as a zip,
                // finding appxmanifest.xml in any letter case, and taking the text between
                // 'Identity Name="' and the next quote. For example, <Identity Name="MyApp" ...>
                // gives "MyApp". Errors are swallowed and the id stays empty.
                fullScript.AppendLine("$mainpackageid = ''");
                fullScript.AppendLine("");
                fullScript.AppendLine("if ([System.IO.File]::Exists($mainpackage))");
                fullScript.AppendLine("{");
                fullScript.AppendLine("try");
                fullScript.AppendLine("{");
                fullScript.AppendLine("\t[Reflection.Assembly]::LoadWithPartialName('System.IO.Compression.FileSystem')");
                fullScript.AppendLine("\t$zipstream = [System.IO.Compression.ZipFile]::OpenRead($mainpackage)");
                fullScript.AppendLine("");
                fullScript.AppendLine("    foreach($zippedfile in $zipstream.Entries)");
                fullScript.AppendLine("    {");
                fullScript.AppendLine("        if($zippedfile.Name.ToLower() -eq 'appxmanifest.xml')");
                fullScript.AppendLine("        {");
                fullScript.AppendLine("            $memorystream = New-Object System.IO.MemoryStream");
                fullScript.AppendLine("            $file = $zippedfile.Open()");
                fullScript.AppendLine("            $file.CopyTo($memorystream)");
                fullScript.AppendLine("            $file.Close");
                fullScript.AppendLine("            $memorystream.Position=0;");
                fullScript.AppendLine("            $streamread = New-Object System.IO.StreamReader($memorystream)");
                fullScript.AppendLine("            $stringstream = $streamread.ReadToEnd()");
                fullScript.AppendLine(
                    "            $mainpackageid = $stringstream.Substring($stringstream.IndexOf('Identity Name=\"') + 'Identity Name=\"'.Length)");
                fullScript.AppendLine(
                    "            $mainpackageid = $mainpackageid.SubString(0,$mainpackageid.IndexOf('\"'))");
                fullScript.AppendLine("            break;");
                fullScript.AppendLine("        }");
                fullScript.AppendLine("    }");
                fullScript.AppendLine("}");
                fullScript.AppendLine("catch { }");
                fullScript.AppendLine("");

                fullScript.AppendLine("");
                if (lsType == "uninstall")
                {
                    // Uninstall finds every installed package with that identity for all users and
                    // removes each one, ignoring failures.
                    fullScript.AppendLine("    $packages = Get-AppPackage -Name $mainpackageid -AllUsers");
                    fullScript.AppendLine("    foreach($package in $packages)");
                    fullScript.AppendLine("    {");
                    fullScript.AppendLine("        try {");
                    fullScript.AppendLine("            Remove-AppPackage -AllUsers -Package $package.PackageFullName");
                    fullScript.AppendLine("        }");
                    fullScript.AppendLine("        catch { }");
                    fullScript.AppendLine("    }");
                }
                else
                {
                    fullScript.AppendLine("    try {");
                    // Install provisions the package for the machine with
                    // Add-AppProvisionedPackage -Online -SkipLicense, ignoring failures. The id
                    // read above is not used on this path.
                    fullScript.AppendLine("        Add-AppProvisionedPackage -Online -PackagePath $mainpackage -SkipLicense");
                    fullScript.AppendLine("    }");
                    fullScript.AppendLine("    catch { }");
                }

                fullScript.AppendLine("}");
                fullScript.AppendLine("");
            }
            return fullScript.ToString();
        }

        /// <summary>
        /// Returns the text between the first lsStart and the first lsEnd after it, or "" when
        /// nothing is found. Trace for 'x Version="1.2" yyyyyyyyyy': the start marker matches at 2,
        /// position jumps to 11, the end quote matches at 14, and the result is Substring(11, 3) =
        /// "1.2".
        /// </summary>
        private string FindBetween(string lsLine, string lsStart, string lsEnd)
        {
            var position = 0;
            var startPos = 0;
            var retval = "";
            var foundStart = false;
            if (lsLine.Length > 0)
            {
                do
                {
                    // Later occurrences of the start marker are ignored once one has been found.
                    // Right after a match, the end marker is checked at the first character
                    // following it, so an empty value such as Version="" gives "".
                    if (lsLine.Substring(position, lsStart.Length) == lsStart)
                    {
                        if (foundStart == false)
                        {
                            startPos = position;
                            foundStart = true;
                            position += lsStart.Length;
                        }
                    }
                    if (lsLine.Substring(position, lsEnd.Length) == lsEnd)
                    {
                        if (foundStart)
                        {
                            retval = lsLine.Substring(startPos + lsStart.Length, (position - startPos) - lsStart.Length);
                            break;
                        }
                        else
                        {
                            foundStart = false;
                        }
                    }
                    // The scan stops once fewer characters than the start marker's length remain,
                    // so a start marker sitting in that last stretch is never matched.
                    position += 1;
                } while (position < (lsLine.Length - lsStart.Length));
            }

            return retval;
        }

        /// <summary>
        /// Copies the top-level .appx and .appxbundle files from UploadedPath into FinalZipPath. It
        /// then extracts every entry of the DeliveriesSetupPath zip except those whose name
        /// contains deploy.xml. File.Copy does not overwrite, so an existing package makes it
        /// throw, the outer catch ends the method silently, and the zip is never read.
        /// </summary>
        public override void CopyAllFilesFromUploadedToFinalZip()
        {
            try
            {
                foreach (var fieldPath in Directory.GetFiles(UploadedPath, "*.*", SearchOption.TopDirectoryOnly))
                {
                    var okSoFar = false;
                    if (fieldPath.ToLower().EndsWith(".appx"))
                    {
                        okSoFar = true;
                    }

                    if (fieldPath.ToLower().EndsWith(".appxbundle"))
                    {
                        okSoFar = true;
                    }

                    if (okSoFar)
                    {
                        File.Copy(fieldPath, FinalZipPath + "\\" + Path.GetFileName(fieldPath));
                    }
                }
                using (var archive = ZipFile.Read(DeliveriesSetupPath))
                {
                    foreach (var firstEntry in archive)
                    {
                        // Entries are written flat, by file name only, into FinalZipPath,
                        // overwriting with FileMode.Create. Two entries with the same name in
                        // different folders leave the one read last.
                        if (firstEntry.FileName.ToLower().Contains("deploy.xml") == false)
                        {
                            try
                            {
                                writeToLogFile("adding file " + Path.GetFileName(firstEntry.FileName), false);
                                var outStream = new MemoryStream();
                                firstEntry.Extract(outStream);
                                outStream.Seek(0L, SeekOrigin.Begin);
                                using (var fileStream = new FileStream(FinalZipPath + "\\" + Path.GetFileName(firstEntry.FileName), FileMode.Create, FileAccess.Write))
                                {
                                    outStream.CopyTo(fileStream);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes a liHeight by liHeight copy of the source image, stretched to a square without
        /// keeping the aspect ratio, with bicubic interpolation. A 256x128 logo at 44 becomes
        /// 44x44. A missing source writes nothing, and any error is swallowed.
        /// </summary>
        private static void CreateNewImageSize(string lsSourceFile, string lsTargetFile, int liHeight)
        {
            try
            {
                if (File.Exists(lsSourceFile))
                {
                    var img = new Bitmap(lsSourceFile);
                    var afterImg = new Bitmap(liHeight, liHeight);
                    var g = Graphics.FromImage(afterImg);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.DrawImage(img, 0, 0, liHeight, liHeight);
                    afterImg.Save(lsTargetFile);
                    afterImg.Dispose();
                    g.Dispose();
                    img.Dispose();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A simpler script that looks only for *.msix beside the script. Uninstall reads the
        /// Identity Name from the zipped manifest, as in GetPowershellScript, and removes the
        /// provisioned package only when a name was found. Any other lsType provisions the package
        /// with -SkipLicense.
        /// </summary>
        public static string GetMSIXScript(string lsType)
        {
            var fullScript = new StringBuilder();
            fullScript.AppendLine("$rootpath = $PSScriptRoot");
            fullScript.AppendLine("$arr = [System.IO.Directory]::EnumerateFiles($rootpath,'*.msix','TopDirectoryOnly')");
            fullScript.AppendLine("$mainpackage = ''");
            fullScript.AppendLine("");
            fullScript.AppendLine("if($arr.Count -eq 1)");
            fullScript.AppendLine("{");
            fullScript.AppendLine(" $mainpackage = $arr[0]");
            fullScript.AppendLine("}");
            fullScript.AppendLine("if($arr.Count -lt 1)");
            fullScript.AppendLine("{");
            fullScript.AppendLine(" if($arr[0].Length > $arr[1].Length)");
            fullScript.AppendLine(" {");
            fullScript.AppendLine(" $mainpackage = $arr[0]");
            fullScript.AppendLine(" }");
            fullScript.AppendLine(" else");
            fullScript.AppendLine(" {");
            fullScript.AppendLine(" $mainpackage = $arr[1]");
            fullScript.AppendLine(" }");
            fullScript.AppendLine("}");
            // Only the exact value "uninstall" selects removal; any other lsType, including
            // "sign", produces the install command.
            if (lsType == "uninstall")
            {
                fullScript.AppendLine("$packagename = ''");
                fullScript.AppendLine("");
                fullScript.AppendLine("if ([System.IO.File]::Exists($mainpackage))");
                fullScript.AppendLine("{");
                fullScript.AppendLine("try");
                fullScript.AppendLine("{");
                fullScript.AppendLine("\t[Reflection.Assembly]::LoadWithPartialName('System.IO.Compression.FileSystem')");
                fullScript.AppendLine("\t$zipstream = [System.IO.Compression.ZipFile]::OpenRead($mainpackage)");
                fullScript.AppendLine("");
                fullScript.AppendLine("    foreach($zippedfile in $zipstream.Entries)");
                fullScript.AppendLine("    {");
                fullScript.AppendLine("        if($zippedfile.Name.ToLower() -eq 'appxmanifest.xml')");
                fullScript.AppendLine("        {");
                fullScript.AppendLine("            $memorystream = New-Object System.IO.MemoryStream");
                fullScript.AppendLine("            $file = $zippedfile.Open()");
                fullScript.AppendLine("            $file.CopyTo($memorystream)");
                fullScript.AppendLine("            $file.Close");
                fullScript.AppendLine("            $memorystream.Position=0;");
                fullScript.AppendLine("            $streamread = New-Object System.IO.StreamReader($memorystream)");
                fullScript.AppendLine("            $stringstream = $streamread.ReadToEnd()");
                fullScript.AppendLine("            $packagename=$stringstream.Substring($stringstream.IndexOf('Identity Name=\"') + 'Identity Name=\"'.Length)");
                fullScript.AppendLine("            $packagename=$packagename.Substring(0,$packagename.IndexOf('\"'))");
                fullScript.AppendLine("            break;");
                fullScript.AppendLine("        }");
                fullScript.AppendLine("    }");
                fullScript.AppendLine("}");
                fullScript.AppendLine("catch { }");
                fullScript.AppendLine("}");
                fullScript.AppendLine("if ($packagename.Length -gt 0) {");
                fullScript.AppendLine("        Remove-AppxProvisionedPackage -Online -PackageName $packagename -AllUsers");
                fullScript.AppendLine("}");
            }
            else
            {
                fullScript.AppendLine("        Add-AppxProvisionedPackage -Online -PackagePath $mainpackage -SkipLicense");
            }
            return fullScript.ToString();
        }
    }
}
