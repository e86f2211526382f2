/*
 * Builds a finished package on disk for each test and exports it through one clsNextDeployment
 * subclass. The assertions then check the text of the files that land in the deploy folder, or in
 * finalzip for some targets. The nested Package class owns a temp root with finalzip, templates
 * and deploy folders, a clsNextFastPackage with fixed metadata and deploy XML, and the guideline
 * table. Export hands these to a new deployment and runs the three export steps. Tests that need
 * more state add template zips, extra files in finalzip, replacement deploy XML or tables before
 * they call Export.
 */
using System;
using System.Data;
using System.IO;
using elements;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Deployment exports as the front end drove them: a finished package (finalzip with
    /// deploy.xml and the installer, the runner zip) handed to a clsNextDeployment subclass
    /// through NextFastPackage, then PrepareInternalPath, CopyDeploymentFiles and
    /// AddDeploymentFiles with the guideline rows (name, value, custom). The files written into
    /// the deploy folder are read back.
    /// </summary>
    public class DeploymentTests
    {
        /// <summary>
        /// This key is used as the msiexec /x argument in the deploy XML. The assertions expect it
        /// back as the product code, in uninstall registry paths and in script text.
        /// </summary>
        private const string UninstallKey = "{11111111-2222-3333-4444-555555555555}";

        /// <summary>
        /// Holds one package on disk and its settings; each test makes its own, and nothing is
        /// shared between tests.
        /// </summary>
        private class Package
        {
            /// <summary>
            /// A new root under the temp path for each instance, named with a GUID.
            /// </summary>
            public string Root = Path.Combine(Path.GetTempPath(), "deployment_" + Guid.NewGuid().ToString("N"));
            public clsNextFastPackage NextFastPackage = new clsNextFastPackage();
            public DataTable Parameters = new DataTable();

            public Package(params string[] laNameValues)
            {
                // finalzip holds the installer, templates holds per-target template zips that some
                // tests add, and deploy receives the export.
                Directory.CreateDirectory(Root + "/finalzip");
                Directory.CreateDirectory(Root + "/templates");
                Directory.CreateDirectory(Root + "/deploy");
                // The installer's content is the three ASCII bytes "msi"; the Chocolatey test
                // hashes exactly this text.
                File.WriteAllText(Root + "/finalzip/setup.msi", "msi");
                // The runner zip has deliveries_setup.exe with the content "setup" and a
                // deploy.xml of only "<deploy />". The Powershell test expects the exported
                // deploy.xml to contain <msiexec>, so that file does not come unchanged from this
                // zip.
                using (Ionic.Zip.ZipFile loZip = new Ionic.Zip.ZipFile())
                {
                    loZip.AddEntry("deliveries_setup.exe", "setup");
                    loZip.AddEntry("deploy.xml", "<deploy />");
                    loZip.Save(Root + "/deliveries_setup.zip");
                }
                NextFastPackage.Manufacturer = "Acme";
                NextFastPackage.Product = "Tool";
                NextFastPackage.Version = "2.1";
                NextFastPackage.ReleaseName = "2.1.0.0";
                NextFastPackage.ArchitectureAsString = "x64";
                NextFastPackage.Languages = "EN";
                NextFastPackage.UninstallKey = UninstallKey;
                // The install task runs msiexec /i setup.msi /qn, and the uninstall task runs
                // msiexec /x with the uninstall key and /qn.
                NextFastPackage.LoadXML("<deploy><install><tasks><msiexec><parameters><parameter>/i</parameter><parameter>setup.msi</parameter><parameter>/qn</parameter></parameters></msiexec></tasks></install>"
                    + "<uninstall><tasks><msiexec><parameters><parameter>/x</parameter><parameter>" + UninstallKey + "</parameter><parameter>/qn</parameter></parameters></msiexec></tasks></uninstall></deploy>");
                // These paths are joined with backslashes, while the folders above were made with
                // forward slashes; on Windows both name the same folders.
                NextFastPackage.FinalZipPath = Root + @"\finalzip";
                NextFastPackage.DeployPath = Root + @"\deploy";
                NextFastPackage.deliveriesSetupPath = Root + @"\deliveries_setup.zip";
                // All four columns are strings, and every row gets "false" for custom and
                // custompackage.
                Parameters.Columns.Add("name", typeof(string));
                Parameters.Columns.Add("value", typeof(string));
                Parameters.Columns.Add("custom", typeof(string));
                Parameters.Columns.Add("custompackage", typeof(string));
                // The arguments are read in pairs, a name and then its value. An odd count makes
                // laNameValues[i + 1] throw IndexOutOfRangeException.
                for (int i = 0; i < laNameValues.Length; i += 2)
                {
                    Parameters.Rows.Add(laNameValues[i], laNameValues[i + 1], "false", "false");
                }
            }

            /// <summary>
            /// The new() constraint lets each test name the deployment class as a type argument.
            /// loSetUp lets a test set extra members of that subclass.
            /// </summary>
            public T Export<T>(string lsInternalPath = "", Action<T> loSetUp = null) where T : clsNextDeployment, new()
            {
                T loDeployment = new T();
                loDeployment.NextFastPackage = NextFastPackage;
                loDeployment.InternalPath = lsInternalPath;
                // The set-up call runs after the package and internal path are set, but before the
                // template path, MapPath and the three export steps.
                loSetUp?.Invoke(loDeployment);
                loDeployment.DeploymentTemplatePath = Root + @"\templates";
                loDeployment.MapPath = Root;
                // The three steps run in this order with the same guideline table; the tests then
                // read only what the export wrote to disk.
                loDeployment.PrepareInternalPath(Parameters);
                loDeployment.CopyDeploymentFiles(Parameters);
                loDeployment.AddDeploymentFiles(Parameters);
                return loDeployment;
            }

            /// <summary>
            /// The name is taken relative to the deploy folder and may contain subfolders. A
            /// missing file throws, which fails the test.
            /// </summary>
            public string Deployed(string lsName) => File.ReadAllText(Root + "/deploy/" + lsName);
        }

        [Fact]
        public void PowershellWritesScriptsBesideTheRunnerItsConfigAndTheTemplateFiles()
        {
            // The shopdeployment row names the target; all other pairs passed to Package are that
            // target's settings.
            Package loPackage = new Package("shopdeployment", "powershell");
            // The Powershell template zip has one file, template.txt, which the test expects to
            // find unpacked in the deploy folder.
            using (Ionic.Zip.ZipFile loZip = new Ionic.Zip.ZipFile())
            {
                loZip.AddEntry("template.txt", "from template");
                loZip.Save(loPackage.Root + "/templates/powershell.zip");
            }
            // This is the only test that also calls ApplyGuidelineParametersToDeliveries on the
            // returned export, before the Deliveries_Setup.exe.config check.
            loPackage.Export<clsNextDeploymentPowershell>().ApplyGuidelineParametersToDeliveries(loPackage.Parameters);

            Assert.Contains("/i setup.msi /qn", loPackage.Deployed("softwareinstall.ps1"));
            Assert.Contains("/x " + UninstallKey, loPackage.Deployed("softwareremove.ps1"));
            // The runner and the installer are expected in the deploy folder with their contents
            // unchanged.
            Assert.Equal("setup", loPackage.Deployed("deliveries_setup.exe"));
            Assert.Equal("msi", loPackage.Deployed("setup.msi"));
            Assert.Contains("<msiexec>", loPackage.Deployed("deploy.xml"));
            Assert.Equal("from template", loPackage.Deployed("template.txt"));
            Assert.Contains("ClientSettingsSection, System, Version=4.0.0.0,", loPackage.Deployed("Deliveries_Setup.exe.config"));
        }

        [Fact]
        public void VBScriptWritesInstallAndRemoveScripts()
        {
            Package loPackage = new Package("shopdeployment", "vbscript");
            loPackage.Export<clsNextDeploymentVBScript>();

            Assert.Contains("setup.msi", loPackage.Deployed("softwareinstall.vbs"));
            Assert.Contains(UninstallKey, loPackage.Deployed("softwareremove.vbs"));
        }

        [Fact]
        public void SccmWritesTheIntegrationScriptForTheSite()
        {
            // SCCM settings: site code, content share, limiting collection, collection folder,
            // download naming, reboot message and version detection.
            Package loPackage = new Package("shopdeployment", "sccm", "shopsccmsite", "PS1", "shopsccmshare", "srv/packages",
                "shopsccmlimitcollection", "All Systems", "shopsccmcollectionrootpath", "Installs", "shopdownloadname", "manufacturerproductversion", "rebootmessage", "yes", "versiondetect", "1");
            loPackage.Export<clsNextDeploymentSCCM>();

            string lsScript = loPackage.Deployed("integrate_in_sccm.ps1");
            Assert.Contains("$SiteCode = 'PS1'", lsScript);
            // The share "srv/packages" is expected with backslashes, followed by a folder named
            // from manufacturer, product and version.
            Assert.Contains("$ContentLocation = 'srv\\packages\\Acme_Tool_2.1'", lsScript);
            Assert.Contains("New-CMDetectionClauseRegistryKeyValue -Hive LocalMachine -KeyName 'SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "' -ValueName 'DisplayVersion' -PropertyType String -ExpressionOperator IsEquals -ExpectedValue '2.1.0.0' -Value -Is64Bit", lsScript);
            Assert.Contains("Move-CMObject -FolderPath ($SiteCode + ':\\DeviceCollection\\' + 'Installs') -InputObject $coll", lsScript);
            Assert.Contains("-DeployAction Uninstall", lsScript);
            // Setting rebootmessage to "yes" is expected to also write rebootmessage.vbs.
            Assert.Contains("vbcrlf", loPackage.Deployed("rebootmessage.vbs"));
        }

        [Fact]
        public void DsmWritesTheEScript()
        {
            Package loPackage = new Package("shopdeployment", "dsm");
            loPackage.Export<clsNextDeploymentDSM>();

            string lsScript = loPackage.Deployed("script.inc");
            // The DSM script is expected to set the uninstall key as ProductCode and to call the
            // runner from Extern$ with type=i.
            Assert.Contains("Set('ProductCode','" + UninstallKey + "')", lsScript);
            Assert.Contains("ExecuteEx('\".\\Extern$\\deliveries_setup.exe\" type=i'", lsScript);
        }

        [Fact]
        public void OpsiWritesControlAndScripts()
        {
            Package loPackage = new Package("shopdeployment", "opsi");
            // Only the x86 install folder is set, so the OPSI script's InstallDir comes from it.
            loPackage.NextFastPackage.MainInstallFolderx86 = @"%ProgramFiles(x86)%\Acme Tool";
            loPackage.Export<clsNextDeploymentOPSI>();

            // The OPSI product id joins manufacturer, product and release with hyphens.
            Assert.Contains("id: Acme-Tool-2.1.0.0", loPackage.Deployed("opsi/control"));
            Assert.Contains("Set $ProductId$ = \"Acme-Tool-2.1.0.0\"", loPackage.Deployed("CLIENT_DATA/install.ins"));
            // %ProgramFiles(x86)% is expected to be written as %ProgramFiles32Dir% in the install
            // script.
            Assert.Contains("Set $InstallDir$ = \"%ProgramFiles32Dir%\\Acme Tool\"", loPackage.Deployed("CLIENT_DATA/install.ins"));
            Assert.True(File.Exists(loPackage.Root + "/deploy/CLIENT_DATA/uninstall.ins"));
        }

        [Fact]
        public void DattoRmmWritesComponentAndCommand()
        {
            Package loPackage = new Package("shopdeployment", "dattormm");
            loPackage.Export<clsNextDeploymentDattoRMM>();

            // The component name is expected to join manufacturer, product, version and release
            // with spaces.
            Assert.Contains("<name>Acme Tool 2.1 2.1.0.0</name>", loPackage.Deployed("resource.xml"));
            Assert.Contains("Deliveries_Setup.exe\" -ArgumentList \"TYPE=I\"", loPackage.Deployed("command.bat"));
        }

        [Fact]
        public void WinGetWritesTheManifest()
        {
            Package loPackage = new Package("shopdeployment", "winget");
            loPackage.Export<clsNextDeploymentWinGet>();

            string lsManifest = loPackage.Deployed("install.yaml");
            // The WinGet manifest is expected to carry the release as PackageVersion and the
            // manufacturer as Publisher.
            Assert.Contains("PackageVersion: 2.1.0.0", lsManifest);
            Assert.Contains("Publisher: Acme", lsManifest);
        }

        [Fact]
        public void ChocolateyWritesNuspecAndScriptsWithTheInstallerChecksum()
        {
            Package loPackage = new Package("shopdeployment", "chocolatey");
            loPackage.Export<clsNextDeploymentChocolatey>();

            // The expected checksum is the SHA-256 of "msi", the installer's content, written as
            // uppercase hex without the dashes that BitConverter puts between bytes.
            string lsChecksum;
            using (System.Security.Cryptography.SHA256 loSha = System.Security.Cryptography.SHA256.Create())
            {
                lsChecksum = BitConverter.ToString(loSha.ComputeHash(System.Text.Encoding.ASCII.GetBytes("msi"))).Replace("-", "");
            }
            // Chocolatey writes its nuspec and tools scripts into finalzip rather than into
            // deploy.
            Assert.Contains("<version>2.1.0.0</version>", File.ReadAllText(loPackage.Root + "/finalzip/unknown.nuspec"));
            string lsInstall = File.ReadAllText(loPackage.Root + "/finalzip/tools/chocolateyinstall.ps1");
            Assert.Contains("fileType      = 'MSI'", lsInstall);
            Assert.Contains("checksum      = '" + lsChecksum + "'", lsInstall);
            Assert.True(File.Exists(loPackage.Root + "/finalzip/tools/chocolateyuninstall.ps1"));
        }

        [Fact]
        public void NetEcmWritesTheLauncherConfig()
        {
            // The Sprache setting DE shows up in the expected deploy path, P_DE_x64, together with
            // the architecture.
            Package loPackage = new Package("shopdeployment", "netecm", "Sprache", "DE");
            loPackage.Export<clsNextDeploymentnetECM>();

            string lsConfig = loPackage.Deployed("Acme/Acme_Tool_2.1.0.0_001/Deploy/P_DE_x64/launcherConfig.xml");
            Assert.Contains("<version value=\"2.1.0.0\" />", lsConfig);
            Assert.Contains("<arguments value=\"TYPE=I\" />", lsConfig);
        }

        [Fact]
        public void VIClientWritesProfileScriptsAndFileList()
        {
            // The PRGID value 4711 is expected as the section name at the start of profile.vii.
            Package loPackage = new Package("shopdeployment", "viclient", "PRGID", "4711");
            // The rel_256.png in finalzip is expected to be left out of the copied files.
            File.WriteAllText(loPackage.Root + "/finalzip/rel_256.png", "png");
            // With the internal path \Files, the runner and the package files are expected in
            // deploy/Files, and the launch command includes the Files folder.
            loPackage.Export<clsNextDeploymentVIClient>(@"\Files");

            Assert.StartsWith("[4711]", loPackage.Deployed("profile.vii"));
            Assert.Contains("Files\\Deliveries_Setup.exe\" TYPE=I", loPackage.Deployed("macpost.cmd"));
            Assert.Contains("setup.msi|3|", loPackage.Deployed("allfiles.vip"));
            Assert.True(File.Exists(loPackage.Root + "/deploy/Files/deliveries_setup.exe"));
            Assert.False(File.Exists(loPackage.Root + "/deploy/Files/rel_256.png"));
        }

        [Fact]
        public void MsixAppAttachWritesTheVhdScriptsBesideThePackage()
        {
            Package loPackage = new Package("shopdeployment", "msixappattach");
            // An .msix file in finalzip is what the App Attach export copies to the deploy folder.
            File.WriteAllText(loPackage.Root + "/finalzip/Acme.Tool-2.1.0.0.msix", "msix");
            loPackage.Export<clsNextDeploymentMSIXAppAttach>();

            Assert.Contains("EnumerateFiles($rootpath,'*.msix','TopDirectoryOnly')", loPackage.Deployed("buildvhd.ps1"));
            Assert.True(File.Exists(loPackage.Root + "/deploy/mountvhd.ps1"));
            Assert.True(File.Exists(loPackage.Root + "/deploy/unmountvhd.ps1"));
            Assert.True(File.Exists(loPackage.Root + "/deploy/Acme.Tool-2.1.0.0.msix"));
            // App Attach is expected to leave the runner out of the deploy folder.
            Assert.False(File.Exists(loPackage.Root + "/deploy/deliveries_setup.exe"));
        }

        [Fact]
        public void MsixWebWritesTheAppInstallerFromTheManifest()
        {
            // The web server setting is the base URL for both the .appinstaller file and the
            // package.
            Package loPackage = new Package("shopdeployment", "msixweb", "shopmsixwebserver", "https://apps.example/msix/");
            using (Ionic.Zip.ZipFile loZip = new Ionic.Zip.ZipFile())
            {
                // The .msix is a real zip with an AppxManifest, and the Identity values in it are
                // expected unchanged in the .appinstaller, which is named after the Identity Name.
                loZip.AddEntry("AppxManifest.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?><Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\">"
                    + "<Identity Name=\"Acme.Tool\" Publisher=\"CN=Acme\" Version=\"2.1.0.0\" ProcessorArchitecture=\"x64\" /><Properties><DisplayName>Tool</DisplayName><PublisherDisplayName>Acme</PublisherDisplayName></Properties></Package>");
                loZip.Save(loPackage.Root + "/finalzip/Acme.Tool-2.1.0.0.msix");
            }
            loPackage.Export<clsNextDeploymentMSIXWeb>();

            string lsInstaller = loPackage.Deployed("Acme.Tool.appinstaller");
            Assert.Contains("Uri=\"https://apps.example/msix/Acme.Tool.appinstaller\"", lsInstaller);
            Assert.Contains("Uri=\"https://apps.example/msix/Acme.Tool-2.1.0.0.msix\"", lsInstaller);
            Assert.Contains("Name=\"Acme.Tool\" Publisher=\"CN=Acme\" Version=\"2.1.0.0\" ProcessorArchitecture=\"x64\"", lsInstaller);
        }

        [Fact]
        public void FSLogixMaskHidesTheUninstallKeyAndRewritesTheDeployXml()
        {
            Package loPackage = new Package("shopdeployment", "fslogixmask", "shopdownloadname", "manufacturerproductversion");
            loPackage.NextFastPackage.MainInstallFolderx64 = @"%ProgramFiles%\Acme Tool";
            loPackage.Export<clsNextDeploymentFSLogixMask>();

            // The FSLogix rule and assignment files are read as UTF-16. The rules are expected to
            // hide the uninstall key under both the 64-bit and the Wow6432Node paths.
            string lsRules = File.ReadAllText(loPackage.Root + "/deploy/Acme_Tool_2.1.fxr", System.Text.Encoding.Unicode);
            Assert.Contains(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + UninstallKey, lsRules);
            Assert.Contains(@"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + UninstallKey, lsRules);
            // S-1-1-0 is the well-known Everyone SID; the assignment file is expected to contain
            // it.
            Assert.Contains("S-1-1-0", File.ReadAllText(loPackage.Root + "/deploy/Acme_Tool_2.1.fxa", System.Text.Encoding.Unicode));
            // The exported deploy.xml is expected to get a removefile task for the rule file in
            // the FSLogix Rules folder.
            Assert.Contains(@"<removefile path=""%ProgramFiles%\FSLogix\Apps\Rules\Acme_Tool_2.1.fxr"" />", loPackage.Deployed("deploy.xml"));
            Assert.Equal("setup", loPackage.Deployed("deliveries_setup.exe"));
        }

        [Fact]
        public void SecuniaWritesThePackageContent()
        {
            Package loPackage = new Package("shopdeployment", "secunia");
            loPackage.Export<clsNextDeploymentSecunia>();

            // Secunia writes package_content.xml into finalzip, and the package name there is
            // expected to use product, release and architecture.
            Assert.Contains("<packageName><![CDATA[Flexera Package - Tool 2.1.0.0 x64]]></packageName>", File.ReadAllText(loPackage.Root + "/finalzip/package_content.xml"));
        }

        [Fact]
        public void UevWritesTheSettingsLocationTemplate()
        {
            Package loPackage = new Package("shopdeployment", "uev", "shopdownloadname", "manufacturerproductversion");
            // UEV needs its software and settings tables before the export steps run, so they are
            // given through the set-up callback.
            loPackage.Export<clsNextDeploymentUEV>("", loUev =>
            {
                loUev.SoftwareTable = Table("ManufacturerTitle,Product,Version", "Acme", "Tool", "2.1");
                loUev.UEVApplicationTable = Table("id,process,productversionmajormin,productversionmajormax,fileversionmajormin,fileversionmajormax", "app1", "tool.exe", "2", "2", "2", "2");
                loUev.UEVRegistryTable = Table("id,ApplicationId,path,options", "reg1", "app1", @"Software\Acme\Tool", "recursive");
                // The registry-names table has only columns and no rows.
                loUev.UEVRegistryNamesTable = Table("RegistryId,name");
                loUev.UEVFileTable = Table("ApplicationId,RootEnvironmentVariable,Path,options", "app1", "APPDATA", @"Acme\Tool", "");
            });

            System.Xml.XmlDocument loTemplate = new System.Xml.XmlDocument();
            loTemplate.LoadXml(loPackage.Deployed("Acme_Tool_2.1.xml"));
            // The template uses a default namespace, so XPath needs it mapped to a prefix, here u,
            // before any node can match.
            System.Xml.XmlNamespaceManager loNs = new System.Xml.XmlNamespaceManager(loTemplate.NameTable);
            loNs.AddNamespace("u", "http://schemas.microsoft.com/UserExperienceVirtualization/2013A/SettingsLocationTemplate");
            Assert.Equal("Acme-Tool-2.1", loTemplate.SelectSingleNode("/u:SettingsLocationTemplate/u:ID", loNs).InnerText);
            Assert.Equal("tool.exe", loTemplate.SelectSingleNode("//u:Process/u:Filename", loNs).InnerText);
            // The registry option "recursive" is expected to become Recursive='true' on the Path
            // element.
            Assert.Equal(@"Software\Acme\Tool", loTemplate.SelectSingleNode("//u:Registry/u:Path[@Recursive='true']", loNs).InnerText);
            Assert.Equal("APPDATA", loTemplate.SelectSingleNode("//u:File/u:Root/u:EnvironmentVariable", loNs).InnerText);
        }

        [Fact]
        public void ResWritesOneBuildingBlockPerShortcut()
        {
            Package loPackage = new Package("shopdeployment", "res", "shopdownloadname", "manufacturerproductversion");
            // The deploy XML gets one addshortcut task; the file name of the building block ends
            // with the shortcut name, with spaces replaced by underscores.
            loPackage.NextFastPackage.LoadXML("<deploy><initialize><tasks><addshortcut path=\"%CommonPrograms%\\Acme Tool.lnk\" destination=\"%ProgramFiles%\\Acme\\tool.exe\" /></tasks></initialize></deploy>");
            loPackage.Export<clsNextDeploymentRES>();

            Assert.Contains("tool.exe", loPackage.Deployed("Project_Files/Ivanti/Acme_Tool_2.1_Acme_Tool.xml"));
        }

        [Fact]
        public void ColumbusWritesPackageScriptsIntoTheVersionFolder()
        {
            // pkgversion 02 is expected to give the version folder 02.0. package.ini is read as
            // UTF-16.
            Package loPackage = new Package("shopdeployment", "columbus", "pkgversion", "02");
            loPackage.NextFastPackage.LoadXML("<deploy><install><tasks><execute path=\"setup.exe\"><parameters><parameter>/S</parameter></parameters></execute></tasks></install></deploy>");
            loPackage.Export<clsNextDeploymentColumbus>();

            Assert.Contains("Description=999999 Acme Tool 2.1", File.ReadAllText(loPackage.Root + "/deploy/02.0/package.ini", System.Text.Encoding.Unicode));
            Assert.True(File.Exists(loPackage.Root + "/deploy/02.0/package.wms"));
            Assert.True(File.Exists(loPackage.Root + "/deploy/02.0/Cache/package.wms"));
            Assert.True(File.Exists(loPackage.Root + "/deploy/02.0/snapshot.ini"));
            // The info file is expected to start with the RTF header.
            Assert.StartsWith(@"{\rtf1", loPackage.Deployed("02.0/info.rtf"));
            Assert.Equal("msi", loPackage.Deployed("02.0/setup.msi"));
        }

        [Fact]
        public void AppDeployFillsTheToolkitTemplate()
        {
            Package loPackage = new Package("shopdeployment", "appdeploy");
            loPackage.NextFastPackage.LoadXML("<deploy><install><tasks><execute path=\"setup.exe\"><parameters><parameter>/S</parameter></parameters></execute></tasks></install></deploy>");
            using (Ionic.Zip.ZipFile loZip = new Ionic.Zip.ZipFile())
            {
                // The template script has empty vendor, name and version lines and an install
                // section with a placeholder. The export is expected to fill the values, put the
                // deploy XML's tasks after a marker line and drop the placeholder.
                loZip.AddEntry("Toolkit/Deploy-Application.ps1", "\t[string]$appVendor = ''\r\n\t[string]$appName = ''\r\n\t[string]$appVersion = ''\r\n\t\t## <Perform Installation tasks here>\r\n\t\t## placeholder\r\n\t\t##*===\r\n");
                loZip.AddEntry("Toolkit/AppDeployToolkit/AppDeployToolkitConfig.xml", "<AppDeployToolkit_Config>\r\n</AppDeployToolkit_Config>\r\n");
                loZip.Save(loPackage.Root + "/templates/PSAppDeployToolkit_v3.8.4.zip");
            }
            loPackage.Export<clsNextDeploymentAppDeploy>();

            string lsScript = loPackage.Deployed("Deploy-Application.ps1");
            Assert.Contains("[string]$appVendor = 'Acme'", lsScript);
            Assert.Contains("[string]$appVersion = '2.1.0.0'", lsScript);
            // If the marker is missing, IndexOf returns -1 and Substring throws, which fails the
            // test.
            Assert.Contains("setup.exe", lsScript.Substring(lsScript.IndexOf("## DeployXML: installation start")));
            Assert.DoesNotContain("## placeholder", lsScript);
            Assert.Contains("</AppDeployToolkit_Config>", loPackage.Deployed("AppDeployToolkit/AppDeployToolkitConfig.xml"));
            // AppDeploy is expected to put the package files in a Files subfolder.
            Assert.Equal("msi", loPackage.Deployed("Files/setup.msi"));
        }

        [Fact]
        public void AppvServerMovesThePackageAndWritesThePublishScript()
        {
            // adgroup and the domain setting are expected as the security group and domain in the
            // publish script.
            Package loPackage = new Package("shopdeployment", "appvserver", "shopdownloadname", "manufacturerproductversion", "adgroup", "AppUsers", "shopappvserverdomain", "CORP");
            // The .appv in finalzip is expected to be copied to deploy under the name built from
            // manufacturer, product and version.
            File.WriteAllText(loPackage.Root + "/finalzip/tool.appv", "appv");
            loPackage.Export<clsNextDeploymentAppvServer>();

            string lsScript = loPackage.Deployed("integrate_into_appv.ps1");
            Assert.Contains("$SecurityGroupName = 'AppUsers'", lsScript);
            Assert.Contains("$SecurityDomainName = 'CORP'", lsScript);
            Assert.Contains("$mainpackage = $appvshare + '\\Acme_Tool_2.1.appv'", lsScript);
            Assert.Equal("appv", loPackage.Deployed("Acme_Tool_2.1.appv"));
        }

        /// <summary>
        /// Builds a string-only table from comma-separated column names. The values make up a
        /// single row, and passing none leaves the table empty. More values than columns makes
        /// Rows.Add throw, and fewer leave the remaining columns as DBNull.
        /// </summary>
        private static DataTable Table(string lsColumns, params string[] laValues)
        {
            DataTable loTable = new DataTable();
            foreach (string lsColumn in lsColumns.Split(','))
            {
                loTable.Columns.Add(lsColumn, typeof(string));
            }
            if (laValues.Length > 0)
            {
                loTable.Rows.Add(laValues);
            }
            return loTable;
        }
    }
}
