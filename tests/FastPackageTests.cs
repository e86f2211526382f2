/*
 * Runs package generation end to end against throwaway folders and checks the deploy.xml and files
 * it produces. Each test builds a WorkFolder, which lays out the folders, a small
 * deliveries_setup.zip and an in-memory name/value cache table. The test then calls Upload for any
 * files and finally Generate, which writes the cache to restcache.xml, calls
 * clsRESTCommand.GeneratePackage and loads finalzip/deploy.xml. Rows must be added, and files
 * under MapPath or Root created, before Generate, because the cache is written to disk only at
 * that moment. Text and Attr read single nodes by XPath for the assertions, and the last test
 * calls ResolveDownloadName directly without a work folder.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;
using elements;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Package builds as the front end starts them: clsRESTCommand.GeneratePackage over a
    /// fastwrapper work folder (temp\restcache.xml with the wizard values, upload\ with the
    /// uploaded files, content\files\deliveries_setup.zip), then the finalzip\deploy.xml it
    /// writes. GeneratePackage picks the package class from the cached SelectedSubType. No
    /// database row is read while the package has no solution family.
    /// </summary>
    public class FastPackageTests
    {
        /// <summary>
        /// Each instance draws a new GUID for MapPath, ClientId and FastWrapperId, so no two tests
        /// write into the same folders.
        /// </summary>
        private class WorkFolder
        {
            /// <summary>
            /// The "N" format gives 32 hex digits with no hyphens, so the folder name has no
            /// separators besides the underscore.
            /// </summary>
            public string MapPath = Path.Combine(Path.GetTempPath(), "fastpackage_" + Guid.NewGuid().ToString("N"));
            public string ClientId = Guid.NewGuid().ToString();
            public string FastWrapperId = Guid.NewGuid().ToString();
            /// <summary>
            /// Built with forward slashes, for example
            /// MapPath/CluebizData/clients/{ClientId}/fastwrapper/{FastWrapperId}, while Upload
            /// records the main file with backslashes.
            /// </summary>
            public string Root => MapPath + "/CluebizData/clients/" + ClientId + "/fastwrapper/" + FastWrapperId;
            /// <summary>
            /// Named "restcache" so that DataSet.WriteXml emits one restcache element per row, each
            /// with name and value children.
            /// </summary>
            private readonly DataTable coCache = new DataTable("restcache");

            /// <summary>
            /// laNameValues alternates name and value; an odd count throws IndexOutOfRangeException
            /// on the last pair. Names that repeat the four defaults, such as Manufacturer or
            /// Product, add a second row rather than replacing the first.
            /// </summary>
            public WorkFolder(string lsSubType, params string[] laNameValues)
            {
                // Directory.CreateDirectory also creates every missing parent, so these calls
                // alone build the whole tree under MapPath.
                Directory.CreateDirectory(Root + "/temp");
                Directory.CreateDirectory(Root + "/upload");
                Directory.CreateDirectory(MapPath + "/content/files");
                // The zip holds a deliveries_setup.exe and a deploy.xml entry; the empty-legacy
                // test later expects deliveries_setup.exe to appear in finalzip.
                using (Ionic.Zip.ZipFile loZip = new Ionic.Zip.ZipFile())
                {
                    loZip.AddEntry("deliveries_setup.exe", "setup");
                    loZip.AddEntry("deploy.xml", "<deploy />");
                    loZip.Save(MapPath + "/content/files/deliveries_setup.zip");
                }
                coCache.Columns.Add("name", typeof(string));
                coCache.Columns.Add("value", typeof(string));
                // The SelectedSubType row is what GeneratePackage uses to choose the package
                // class, so every test passes a subtype.
                coCache.Rows.Add("SelectedSubType", lsSubType);
                coCache.Rows.Add("Manufacturer", "Acme");
                coCache.Rows.Add("Product", "Tool");
                coCache.Rows.Add("ReleaseName", "2.1.0.0");
                // Steps by two: ("Architecture","x64","Languages","EN") adds Architecture=x64 at
                // i=0 and Languages=EN at i=2.
                for (int i = 0; i < laNameValues.Length; i += 2)
                {
                    coCache.Rows.Add(laNameValues[i], laNameValues[i + 1]);
                }
            }

            /// <summary>An uploaded file; the first one is the main file, as the wizard records it.</summary>
            public void Upload(string lsName, byte[] loContent)
            {
                // Writes the file under upload before the cache records it, so the recorded path
                // names a file that exists.
                File.WriteAllBytes(Root + "/upload/" + lsName, loContent);
                // Only the first upload sets UploadedMainFile; later uploads are written to disk
                // but leave the main file unchanged.
                if (coCache.Select("name='UploadedMainFile'").Length == 0)
                {
                    // Backslash-separated absolute path rooted at MapPath, unlike Root, which uses
                    // forward slashes.
                    coCache.Rows.Add("UploadedMainFile", MapPath + @"\CluebizData\clients\" + ClientId + @"\fastwrapper\" + FastWrapperId + @"\upload\" + lsName);
                }
            }

            /// <summary>
            /// Text content is stored as UTF-8 bytes without a byte-order mark.
            /// </summary>
            public void Upload(string lsName, string lsContent) => Upload(lsName, System.Text.Encoding.UTF8.GetBytes(lsContent));

            /// <summary>
            /// Adds coCache to a new DataSet. A DataTable can belong to only one DataSet, so a
            /// second Generate on the same instance throws ArgumentException; call it once per
            /// WorkFolder.
            /// </summary>
            public XmlDocument Generate(clsDB loDB = null)
            {
                DataSet loSet = new DataSet();
                loSet.Tables.Add(coCache);
                // The cache file is written here and not earlier, so Upload and any extra rows
                // must come before this call.
                loSet.WriteXml(Root + "/temp/restcache.xml");
                // Tests that need database rows pass RestDb.Open(); otherwise a new clsDB is used.
                // It is passed by ref into GeneratePackage.
                loDB = loDB ?? new clsDB();
                clsRESTCommand.GeneratePackage(ref loDB, ClientId, FastWrapperId, false, MapPath);
                XmlDocument loDeploy = new XmlDocument();
                // XmlDocument.Load throws when deploy.xml is missing, so a package that was not
                // written fails the test here, not at an assertion.
                loDeploy.Load(Root + "/finalzip/deploy.xml");
                return loDeploy;
            }

            /// <summary>
            /// Joins a relative name onto finalzip; names with forward slashes, such as
            /// pnp/net/e1000.inf, reach into subfolders.
            /// </summary>
            public string FinalZip(string lsName) => Root + "/finalzip/" + lsName;
        }

        /// <summary>
        /// Returns null when the XPath matches nothing, so Assert.Equal reports a null mismatch
        /// instead of a NullReferenceException.
        /// </summary>
        private static string Text(XmlDocument loDoc, string lsXPath) => loDoc.SelectSingleNode(lsXPath)?.InnerText;
        /// <summary>
        /// Null when no node matches or the node is not an element; XmlElement.GetAttribute returns
        /// an empty string when the attribute is absent.
        /// </summary>
        private static string Attr(XmlDocument loDoc, string lsXPath, string lsName) => (loDoc.SelectSingleNode(lsXPath) as XmlElement)?.GetAttribute(lsName);

        [Fact]
        public void EmptyLegacyPackageCarriesTheWizardMetadata()
        {
            // Only Architecture and Languages are added; productname, manufacturer and
            // releaseversion come from the constructor defaults Tool, Acme and 2.1.0.0.
            WorkFolder loWork = new WorkFolder("emptylegacy", "Architecture", "x64", "Languages", "EN");
            XmlDocument loDeploy = loWork.Generate();

            Assert.Equal("Tool", Text(loDeploy, "/deploy/metadata/productname"));
            Assert.Equal("Acme", Text(loDeploy, "/deploy/metadata/manufacturer"));
            Assert.Equal("2.1.0.0", Text(loDeploy, "/deploy/metadata/releaseversion"));
            Assert.Equal("x64", Text(loDeploy, "/deploy/metadata/architecture"));
            Assert.Equal("EN", Text(loDeploy, "/deploy/metadata/languages"));
            // The expected name matches the entry the constructor put into
            // content/files/deliveries_setup.zip.
            Assert.True(File.Exists(loWork.FinalZip("deliveries_setup.exe")));
        }

        [Fact]
        public void SolutionFamilyInstallSectionComesFromTheDatabase()
        {
            // A fresh family id keeps the inserted sol_Family row from colliding with rows left by
            // other runs.
            string lsFamilyId = Guid.NewGuid().ToString();
            WorkFolder loWork = new WorkFolder("emptylegacy", "FamilyId", lsFamilyId);
            // The installsection column holds a raw XML fragment, and the assertion expects that
            // execute element under install/tasks. The row must exist before Generate reads it.
            RestDb.Exec("INSERT INTO [sol_Family] ([id], [clientid], [Manufacturer], [Product], [type], [installsection]) VALUES (@p0, @p1, 'Acme', 'Tool', 'exe', '<execute path=\"acme.exe\" />')", lsFamilyId, loWork.ClientId);
            XmlDocument loDeploy = loWork.Generate(RestDb.Open());

            Assert.NotNull(loDeploy.SelectSingleNode("/deploy/install/tasks/execute[@path='acme.exe']"));
        }

        [Fact]
        public void WingetSetupRunsWithItsSilentSwitches()
        {
            // The silent switch in OriginalSilent is expected verbatim as the parameter of the
            // execute task for the uploaded setup.exe.
            WorkFolder loWork = new WorkFolder("winget", "OriginalSilent", "/S");
            loWork.Upload("setup.exe", "MZ");
            XmlDocument loDeploy = loWork.Generate();

            Assert.Equal("/S", Text(loDeploy, "/deploy/install/tasks/execute[@path='setup.exe']/parameters/parameter"));
            Assert.True(File.Exists(loWork.FinalZip("setup.exe")));
        }

        [Fact]
        public void ProvisioningPackageIsAddedByScript()
        {
            // No extra cache rows: the install and uninstall PowerShell scripts are expected from
            // the subtype and the uploaded .ppkg alone.
            WorkFolder loWork = new WorkFolder("ppkg");
            loWork.Upload("settings.ppkg", "ppkg");
            XmlDocument loDeploy = loWork.Generate();

            Assert.NotNull(loDeploy.SelectSingleNode("/deploy/install/tasks/execute[@path='powershell']/parameters/parameter[.='-File \".\\installppkg.ps1\"']"));
            Assert.True(File.Exists(loWork.FinalZip("settings.ppkg")));
            Assert.Contains("Add-ProvisioningPackage", File.ReadAllText(loWork.FinalZip("installppkg.ps1")));
            Assert.Contains("Remove-ProvisioningPackage", File.ReadAllText(loWork.FinalZip("uninstallppkg.ps1")));
        }

        [Fact]
        public void PortableZipIsExpandedIntoTheInstallFolder()
        {
            // The folder is given without a trailing backslash, while the expected expandfolder
            // destination ends with one.
            WorkFolder loWork = new WorkFolder("portable", "MainInstallFolderx64", @"%ProgramFiles%\Acme Tool");
            using (MemoryStream loStream = new MemoryStream())
            {
                // The inner using disposes the zip after Save, so the stream holds a complete
                // archive before ToArray copies it.
                using (Ionic.Zip.ZipFile loZip = new Ionic.Zip.ZipFile())
                {
                    loZip.AddEntry("tool.exe", "MZ");
                    loZip.Save(loStream);
                }
                loWork.Upload("tool.zip", loStream.ToArray());
            }
            XmlDocument loDeploy = loWork.Generate();

            Assert.Equal(@"%ProgramFiles%\Acme Tool\", Attr(loDeploy, "/deploy/install/tasks/expandfolder", "destination"));
            Assert.True(File.Exists(loWork.FinalZip("tool.zip")));
        }

        [Fact]
        public void UpdatePackageIsInstalledAndRemovedWithWusa()
        {
            WorkFolder loWork = new WorkFolder("patching");
            // The .msu name is expected as the first wusa.exe install parameter, and /uninstall as
            // one of the uninstall parameters.
            loWork.Upload("windows10.0-kb5000001-x64.msu", "msu");
            XmlDocument loDeploy = loWork.Generate();

            Assert.Equal("windows10.0-kb5000001-x64.msu", Text(loDeploy, "/deploy/install/tasks/execute[@path='wusa.exe']/parameters/parameter[1]"));
            Assert.NotNull(loDeploy.SelectSingleNode("/deploy/uninstall/tasks/execute[@path='wusa.exe']/parameters/parameter[.='/uninstall']"));
        }

        [Fact]
        public void CertificateGoesIntoTheChosenStore()
        {
            // UploadParameter0 holds the store name, expected quoted in the certutil arguments
            // before the quoted file name.
            WorkFolder loWork = new WorkFolder("certificate", "UploadParameter0", "Root");
            loWork.Upload("company.cer", "cert");
            XmlDocument loDeploy = loWork.Generate();

            Assert.Equal("-addstore \"Root\" \"company.cer\"", Text(loDeploy, "/deploy/install/tasks/execute[@path='certutil.exe']/parameters/parameter"));
        }

        [Fact]
        public void DriverArchiveIsUnpackedIntoPnp()
        {
            WorkFolder loWork = new WorkFolder("windowsdriver");
            using (MemoryStream loStream = new MemoryStream())
            {
                using (Ionic.Zip.ZipFile loZip = new Ionic.Zip.ZipFile())
                {
                    // The .inf sits in a net subfolder; the assertion expects it at
                    // pnp/net/e1000.inf, so the folder structure inside the archive is kept under
                    // pnp.
                    loZip.AddEntry("net/e1000.inf", "[Version]");
                    loZip.Save(loStream);
                }
                loWork.Upload("drivers.zip", loStream.ToArray());
            }
            XmlDocument loDeploy = loWork.Generate();

            Assert.True(File.Exists(loWork.FinalZip("pnp/net/e1000.inf")));
            Assert.Equal("pnp", Attr(loDeploy, "/deploy/install/tasks/copyfolder", "source"));
        }

        [Fact]
        public void MsixWithPsfIsInstalledByScript()
        {
            WorkFolder loWork = new WorkFolder("psfx");
            loWork.Upload("app.msix", "msix");
            XmlDocument loDeploy = loWork.Generate();

            Assert.NotNull(loDeploy.SelectSingleNode("/deploy/install/tasks/execute[@path='powershell']/parameters/parameter[.='-File \".\\installmsix.ps1\"']"));
            Assert.True(File.Exists(loWork.FinalZip("app.msix")));
            Assert.Contains("Add-AppProvisionedPackage", File.ReadAllText(loWork.FinalZip("installmsix.ps1")));
        }

        [Fact]
        public void ShortcutIsPlacedOnTheDesktop()
        {
            // Three parameters: the shortcut target, the display name and the location. With
            // "desktop" and "Notepad" the expected path is %PUBLIC%\Desktop\Notepad.lnk.
            WorkFolder loWork = new WorkFolder("shortcut", "UploadParameter0", @"C:\Windows\notepad.exe", "UploadParameter1", "Notepad", "UploadParameter2", "desktop");
            XmlDocument loDeploy = loWork.Generate();

            Assert.Equal(@"C:\Windows\notepad.exe", Attr(loDeploy, "/deploy/install/tasks/addshortcut", "destination"));
            Assert.Equal(@"%PUBLIC%\Desktop\Notepad.lnk", Attr(loDeploy, "/deploy/install/tasks/addshortcut", "path"));
        }

        [Fact]
        public void ChromeExtensionIsForcedThroughPolicyKeys()
        {
            // A 32-character id; the expected registry path ends with this id and its value is the
            // Chrome update URL.
            WorkFolder loWork = new WorkFolder("chromeextension", "UploadParameter0", "abcdefghijklmnopabcdefghijklmnop");
            XmlDocument loDeploy = loWork.Generate();

            Assert.Equal("https://clients2.google.com/service/update2/crx", Attr(loDeploy, @"/deploy/install/tasks/addregkey[@path='HKLM\SOFTWARE\Google\Chrome\Extensions\abcdefghijklmnopabcdefghijklmnop']", "value"));
        }

        [Fact]
        public void EdgeExtensionIsForcedThroughPolicyKeys()
        {
            // Same pattern as the Chrome test, but the expected key lives under the Edge policy
            // path with the Edge update URL.
            WorkFolder loWork = new WorkFolder("edgeextension", "UploadParameter0", "abcdefghijklmnopabcdefghijklmnop");
            XmlDocument loDeploy = loWork.Generate();

            Assert.Equal("https://edge.microsoft.com/extensionwebstorebase/v1/crx", Attr(loDeploy, @"/deploy/install/tasks/addregkey[@path='HKLM\Software\Microsoft\Edge\Extensions\abcdefghijklmnopabcdefghijklmnop']", "value"));
        }

        [Fact]
        public void StoreAppIsInstalledAndRemovedByItsPackageName()
        {
            // UninstallKey names the Uninstall registry key. The expected uninstall name,
            // Contoso.Notes, is the uploaded file name up to its first underscore.
            WorkFolder loWork = new WorkFolder("msstore", "UninstallKey", "9NBLGGH4NNS1", "Architecture", "x64");
            loWork.Upload("Contoso.Notes_1.2.0.0_x64__8wekyb3d8bbwe.msixbundle", "bundle");
            XmlDocument loDeploy = loWork.Generate();

            Assert.Equal("Contoso.Notes_1.2.0.0_x64__8wekyb3d8bbwe.msixbundle", Attr(loDeploy, "/deploy/install/tasks/appinstaller[@action='install']", "filename"));
            Assert.Equal("Contoso.Notes", Attr(loDeploy, "/deploy/uninstall/tasks/appinstaller[@action='uninstall']", "name"));
            Assert.NotNull(loDeploy.SelectSingleNode(@"/deploy/install/tasks/addregkey[@path='HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\9NBLGGH4NNS1']"));
        }

        [Fact]
        public void PatchUninstallRemovesTheNamedHotfix()
        {
            // Overrides Product with a lowercase id, which adds a second Product row; the script
            // is expected to carry the id uppercased as KB5000001.
            WorkFolder loWork = new WorkFolder("patchuninstall", "Product", "kb5000001");
            XmlDocument loDeploy = loWork.Generate();

            Assert.Equal(@"-File .\removekb.ps1 -ExecutionPolicy ByPass", Text(loDeploy, "/deploy/install/tasks/execute[@path='powershell.exe']/parameters/parameter"));
            Assert.Contains("$hotfix = 'KB5000001'", File.ReadAllText(loWork.FinalZip("removekb.ps1")));
        }

        [Fact]
        public void OfficePackageTakesTheConfigurationAndTheOfficeTools()
        {
            WorkFolder loWork = new WorkFolder("office");
            // The Office setup.exe is taken from content/bin/office under MapPath, so it must be
            // created before Generate.
            Directory.CreateDirectory(loWork.MapPath + "/content/bin/office");
            File.WriteAllText(loWork.MapPath + "/content/bin/office/setup.exe", "MZ");
            // The uploaded XML is expected in finalzip under the name configuration.xml, with its
            // OfficeClientEdition attribute intact.
            loWork.Upload("office365.xml", "<Configuration><Add OfficeClientEdition=\"64\" /></Configuration>");
            XmlDocument loDeploy = loWork.Generate();

            Assert.Equal("Tool", Text(loDeploy, "/deploy/metadata/productname"));
            Assert.Contains("OfficeClientEdition", File.ReadAllText(loWork.FinalZip("configuration.xml")));
            Assert.True(File.Exists(loWork.FinalZip("setup.exe")));
        }

        [Fact]
        public void WlanProfileIsAddedFromTheUploadedFile()
        {
            // UploadParameter0 is the profile name used by the uninstall netsh call; the install
            // call names the uploaded file instead.
            WorkFolder loWork = new WorkFolder("wlan", "UploadParameter0", "Office");
            loWork.Upload("office-wifi.xml", "<WLANProfile><name>Office</name></WLANProfile>");
            XmlDocument loDeploy = loWork.Generate();

            Assert.Equal("wlan add profile \"office-wifi.xml\" user=all", Text(loDeploy, "/deploy/install/tasks/execute[@path='netsh.exe']/parameters/parameter"));
            Assert.Equal("wlan delete profile name=\"Office\"", Text(loDeploy, "/deploy/uninstall/tasks/execute[@path='netsh.exe']/parameters/parameter"));
            Assert.True(File.Exists(loWork.FinalZip("office-wifi.xml")));
        }

        [Fact]
        public void VsixIsStagedAndInstalledPerUser()
        {
            // The upload is expected in finalzip as extension.vsix; checking for its content
            // "vsix" shows it is the uploaded file, copied under a new name.
            WorkFolder loWork = new WorkFolder("vsix", "UploadParameter0", "acme.tool");
            loWork.Upload("acme-tool-2.1.0.vsix", "vsix");
            XmlDocument loDeploy = loWork.Generate();

            Assert.Equal(@"%ProgramData%\vsix\acme.tool\extension.vsix", Attr(loDeploy, "/deploy/install/tasks/copyfile[@source='extension.vsix']", "destination"));
            // The install-extension step is expected in the userinstall section, not in install.
            Assert.Equal("--install-extension", Text(loDeploy, "/deploy/userinstall/tasks/execute/parameters/parameter[1]"));
            Assert.Equal("vsix", File.ReadAllText(loWork.FinalZip("extension.vsix")));
        }

        [Fact]
        public void UninstallSoftwareRemovesTheGivenProducts()
        {
            // UploadParameter0 gives a display name and UploadParameter2 a product code; each is
            // expected as its own removeexistingsoftware task, and UploadParameter1 is left unset.
            WorkFolder loWork = new WorkFolder("uninstallsoftware", "UploadParameter0", "Acme Tool", "UploadParameter2", "{11111111-2222-3333-4444-555555555555}");
            XmlDocument loDeploy = loWork.Generate();

            Assert.Equal("Acme Tool", Attr(loDeploy, "/deploy/install/tasks/removeexistingsoftware[@uninstalltype='displayname']", "value"));
            Assert.Equal("{11111111-2222-3333-4444-555555555555}", Attr(loDeploy, "/deploy/install/tasks/removeexistingsoftware[@uninstalltype='productcode']", "value"));
        }

        [Fact]
        public void AiPromptPackageTakesTheTasksTheServiceWrites()
        {
            // The parameter text embeds a deploy fragment; its copyfile and removefolder tasks are
            // expected in the generated deploy.xml, and the productname still comes from the
            // default Product.
            WorkFolder loWork = new WorkFolder("aiprompt", "UploadParameter0", @"copy the manual: <deploy><install><tasks><copyfile source=""manual.pdf"" destination=""%ProgramFiles%\Acme\manual.pdf"" /></tasks></install><uninstall><tasks><removefolder path=""%ProgramFiles%\Acme"" /></tasks></uninstall></deploy>");
            loWork.Upload("manual.pdf", "pdf");
            XmlDocument loDeploy = loWork.Generate();

            Assert.Equal("Tool", Text(loDeploy, "/deploy/metadata/productname"));
            Assert.Equal(@"%ProgramFiles%\Acme\manual.pdf", Attr(loDeploy, "/deploy/install/tasks/copyfile", "destination"));
            Assert.NotNull(loDeploy.SelectSingleNode("/deploy/uninstall/tasks/removefolder"));
            Assert.True(File.Exists(loWork.FinalZip("manual.pdf")));
        }

        [Fact]
        public void MacPackageComesWithItsBuildKit()
        {
            WorkFolder loWork = new WorkFolder("macos", "UninstallKey", "com.acme.tool");
            // Created next to deliveries_setup.zip before Generate; the Mac package is expected to
            // ship a create script and a dist.xml in finalzip.
            File.WriteAllText(loWork.MapPath + "/content/files/deliveries_setup_core.zip", "core");
            loWork.Upload("Tool.pkg", "pkg");
            XmlDocument loDeploy = loWork.Generate();

            Assert.Equal("-pkg \"Tool.pkg\" -target / -verbose", Text(loDeploy, "/deploy/install/tasks/execute[@path='installer']/parameters/parameter"));
            Assert.Contains("pkgbuild --install-location", File.ReadAllText(loWork.FinalZip("create")));
            // The UninstallKey value is expected inside dist.xml, and the uploaded .pkg under a
            // package subfolder of finalzip.
            Assert.Contains("com.acme.tool", File.ReadAllText(loWork.FinalZip("dist.xml")));
            Assert.True(File.Exists(loWork.FinalZip("package/Tool.pkg")));
        }

        [Fact]
        public void MacPortableAppIsUnpackedIntoApplications()
        {
            WorkFolder loWork = new WorkFolder("macosportable");
            loWork.Upload("Tool.app.zip", "zip");
            XmlDocument loDeploy = loWork.Generate();

            // The expected tar arguments extract the uploaded archive into /Applications.
            Assert.Equal("-xf \"Tool.app.zip\" -C \"/Applications\"", Text(loDeploy, "/deploy/install/tasks/execute[@path='tar']/parameters/parameter"));
            Assert.True(File.Exists(loWork.FinalZip("Tool.app.zip")));
        }

        [Fact]
        public void StoreCatalogPortableIsCopiedWithAShortcut()
        {
            // Manufacturer is added again as Acme, giving a duplicate row with the same value as
            // the default.
            WorkFolder loWork = new WorkFolder("msstorexp", "Manufacturer", "Acme", "UploadParameter1", "Acme.Tool");
            // winget.xml under content lists the same packageidentifier as UploadParameter1 and a
            // portable x64 installer type.
            File.WriteAllText(loWork.MapPath + "/content/winget.xml", "<winget><manifest><packageidentifier>Acme.Tool</packageidentifier><installertypex64>portable</installertypex64></manifest></winget>");
            loWork.Upload("tool.exe", "MZ");
            XmlDocument loDeploy = loWork.Generate();

            // The expected path is %ProgramFiles% followed by the Manufacturer, the Product and
            // the uploaded file name, and the shortcut is expected to point at the same path.
            Assert.Equal(@"%ProgramFiles%\Acme\Tool\tool.exe", Attr(loDeploy, "/deploy/install/tasks/copyfile[@source='tool.exe']", "destination"));
            Assert.Equal(@"%ProgramFiles%\Acme\Tool\tool.exe", Attr(loDeploy, "/deploy/install/tasks/addshortcut", "destination"));
            Assert.True(File.Exists(loWork.FinalZip("tool.exe")));
        }

        [Fact]
        public void AppLockerPackageIsDetectedByItsUninstallKey()
        {
            WorkFolder loWork = new WorkFolder("applocker", "UninstallKey", "{11111111-2222-3333-4444-555555555555}");
            XmlDocument loDeploy = loWork.Generate();

            // The expected DisplayName, Acme Tool, is Manufacturer and Product joined by a space,
            // under the Uninstall key named by UninstallKey.
            Assert.Equal("applocker", Text(loDeploy, "/deploy/metadata/type"));
            Assert.Equal("Acme Tool", Attr(loDeploy, @"/deploy/install/tasks/addregkey[@path='HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\{11111111-2222-3333-4444-555555555555}'][@name='DisplayName']", "value"));
        }

        [Fact]
        public void PublicSolutionGivesTheSectionsAndFiles()
        {
            // PublicFamilyId names the .rootsolution file read from the publicsolution folder
            // under Root.
            WorkFolder loWork = new WorkFolder("appmasking", "PublicFamilyId", "acme-tool");
            Directory.CreateDirectory(loWork.Root + "/publicsolution");
            // Every section element except installsection is present but empty.
            string lsEmpty = "<uninstallsection /><repairsection /><initializesection /><userinstallsection /><useruninstallsection /><userrepairsection /><userinitializesection /><maininstallfolderx86 /><maininstallfolderx64 /><maininstallexe />";
            // installsection carries escaped XML, expected as an addfolder task after unescaping.
            // The files entry, with filesource text and data hello, is expected as readme.txt
            // containing hello.
            File.WriteAllText(loWork.Root + "/publicsolution/acme-tool.rootsolution", "<solution><family><installsection>&lt;addfolder path=\"%ProgramFiles%\\Acme\" /&gt;</installsection>" + lsEmpty
                + "</family><familymeta><name>a</name></familymeta><msisteps><order>1</order></msisteps><files><name>readme.txt</name><id>1</id><filesource>text</filesource><data>hello</data></files></solution>");
            XmlDocument loDeploy = loWork.Generate();

            Assert.Equal(@"%ProgramFiles%\Acme", Attr(loDeploy, "/deploy/install/tasks/addfolder", "path"));
            Assert.Equal("hello", File.ReadAllText(loWork.FinalZip("readme.txt")));
        }

        [Fact]
        public void CustomDownloadNameResolvesTheNamingVariables()
        {
            // Calls ResolveDownloadName directly, with no work folder and no GeneratePackage.
            clsNextFastPackage loPackage = new clsNextFastPackage();
            loPackage.Manufacturer = "Acme Corp";
            loPackage.Product = "Tool";
            loPackage.ReleaseName = "2.1.0.0";
            loPackage.ArchitectureAsString = "x64";
            loPackage.Languages = "DE";
            DataTable loParameters = new DataTable();
            loParameters.Columns.Add("name", typeof(string));
            loParameters.Columns.Add("value", typeof(string));
            // The parameter table has a third column, custom, which the cache table in WorkFolder
            // lacks.
            loParameters.Columns.Add("custom", typeof(string));
            // The pattern uses bracketed variables, each expected to be replaced by the matching
            // package property.
            loParameters.Rows.Add("shopdownloadnamecustom", "[Manufacturer]-[Product]-[ReleaseName]-[Architecture]-[Language]", "false");

            Assert.Equal("Acme_Corp-Tool-2.1.0.0-x64-DEU", loPackage.ResolveDownloadName("custom", "", "", true, "", loParameters));
        }
    }
}
