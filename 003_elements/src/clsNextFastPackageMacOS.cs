/*
 * Prepares a macOS installer package from an uploaded file, using state inherited from
 * clsNextFastPackage. ExtractFilesFromUploadedFiles unpacks the upload into ExtractedPath with the
 * 7z command line, including nested .pkg files. The ReadAllMetaData methods then pick a .plist
 * there and fill the product, version, manufacturer and bundle-identifier properties, falling back
 * to a PackageInfo or Distribution file when no usable identifier turns up; they also fill
 * PublicExeTable with the .app bundles found. CreateDeployXML turns those properties into the
 * deploy document held in Deploy. UpdateDeliveriesSetupFiles, CopyAllFilesFromUploadedToFinalZip
 * and GetAdditionalScripts write the files under FinalZipPath that a shell script later turns into
 * a signed .pkg on a Mac.
 */
using System;
using System.Data;
using System.IO;
using ZetaLongPaths;


namespace elements
{
    public class clsNextFastPackageMacOS : clsNextFastPackage
    {

        /// <summary>
        /// Backing store for UninstallKey. The metadata readers treat this exact default value, an
        /// empty string or a value starting with "{" as "no bundle identifier found" and then look
        /// for a PackageInfo or Distribution file.
        /// </summary>
        private string csUninstallKey = "org.unknown.unknown";

        /// <summary>
        /// Stores the value as given, with no checks. CreateDeployXML writes it as productcode, and
        /// GetAdditionalScripts uses it as the pkgbuild identifier and the pkg-ref id in dist.xml.
        /// </summary>
        public override string UninstallKey
        {
            get
            {
                return this.csUninstallKey;
            }
            set
            {
                this.csUninstallKey = value;
            }
        }

        /// <summary>
        /// Reads the whole file as text and takes the bundle identifier as whatever
        /// clsString.FindBetween returns for the `bundle id="` marker and the next quote. It sets
        /// both the uninstall key and OriginalProductCode. Any read or parse error is swallowed, so
        /// both keep their earlier values.
        /// </summary>
        public void LoadFromPackageInfo(string lsPackageInfo)
        {
            clsNextFastPackage.writeToLogFile("LoadFromPackageInfo nextfastpackagemacos: " + lsPackageInfo);

            try
            {
                string str1 = File.ReadAllText(lsPackageInfo);
                clsNextFastPackage.writeToLogFile("content is " + str1);
                clsString clsstring1 = new clsString();

                this.csUninstallKey = clsstring1.FindBetween(str1, "bundle id=\"", "\"");
                this.OriginalProductCode = this.csUninstallKey;
                clsNextFastPackage.writeToLogFile("uninstallkey is " + this.UninstallKey);
            }
            catch { }
        }

        /// <summary>
        /// Fills only the product name, from the &lt;title&gt; element text. The uninstall key is
        /// left untouched, so after this fallback the key stays whatever it was before.
        /// </summary>
        public void LoadFromDistribution(string lsDistribution)
        {
            clsNextFastPackage.writeToLogFile("LoadFromDistribution nextfastpackagemacos: " + lsDistribution);

            try
            {
                string str1 = File.ReadAllText(lsDistribution);
                clsNextFastPackage.writeToLogFile("content is " + str1);
                clsString clsstring1 = new clsString();
                // Product and OriginalProduct get the same value here. Unlike LoadFromFile, no
                // comma, space or flattening clean-up is applied.
                this.Product = clsstring1.FindBetween(str1, "<title>", "</title>");
                this.OriginalProduct = this.Product;

                string[] stringSeparators = new string[] { "version=\"" };
                var result = str1.Split(stringSeparators, StringSplitOptions.RemoveEmptyEntries);

                foreach (string s in result)
                {
                    clsNextFastPackage.writeToLogFile("LoadFromDistribution is " + s);
                }

                clsNextFastPackage.writeToLogFile("OriginalProduct is " + this.OriginalProduct);
            }
            catch { }
        }

        /// <summary>
        /// Two-stage read. plutil first rewrites the plist in place as XML, because XmlTextReader
        /// cannot parse the binary plist format. The key/string pairs are then parsed and the
        /// results normalised into Product, Manufacturer, Version, DMGLabel and
        /// OriginalDescription. The properties are changed even when this plist yields no bundle
        /// identifier, so a caller that tries several plists keeps some values from earlier
        /// attempts.
        /// </summary>
        public void LoadFromFile(string lsPListFile)
        {
            clsNextFastPackage.writeToLogFile("loadfromfile nextfastpackagemacos: " + lsPListFile);

            // sets xml1 property (convert 'binary1' plist-file to 'xml1' format)
            try
            {
                // If plutil is missing or cannot start, the exception is swallowed and parsing
                // goes on. An already-XML plist still parses, but a binary one makes the reader
                // throw, which the catch below logs.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    WorkingDirectory = Path.GetDirectoryName(this.plutilPath),
                    FileName = this.plutilPath, // cancels, if file not found
                    Arguments = "-convert xml1 \"" + lsPListFile + "\"",
                    CreateNoWindow = true,
                    WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                };
                var process = new System.Diagnostics.Process { StartInfo = psi };
                process.Start();
                // Waits for the conversion so the reader below opens the rewritten file rather
                // than the original bytes.
                process.WaitForExit();
            }
            catch { };

            // Holds CFBundleName so it can stand in for the product when no CFBundleDisplayName
            // string is found.
            string lsDefaultProdukt = "";

            try
            {
                System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(lsPListFile);
                // Stops the reader from resolving external resources such as the DTD named in a
                // plist DOCTYPE. Without this the reader may try to fetch them while parsing.
                reader.XmlResolver = null;
                reader.MoveToContent();

                string lsKey = "";

                // Pairs each <string> with the most recent non-empty <key>. lsKey is never reset,
                // so strings nested under a key, for example inside an <array> after it, are
                // matched against that same key. Later matches overwrite earlier ones.
                while (reader.Read())
                {
                    // The name test also matches the closing </key> tag. For that tag, the Read
                    // below lands on whitespace or an element whose Value is empty, so lsKey stays
                    // as it was.
                    if (reader.Name.ToString().ToLower() == "key")
                    {
                        // Both checks inspect the current node. When this Read skips past an end
                        // tag straight onto a <string> element, the string branch below can still
                        // fire in the same pass.
                        reader.Read();
                        if (reader.Value.Trim() != "")
                        {
                            lsKey = reader.Value.Trim();
                        }
                    }
                    if (reader.Name.ToString().ToLower() == "string")
                    {
                        reader.Read();
                        if (reader.Value.Trim() != "")
                        {
                            clsNextFastPackage.writeToLogFile("loadfromfile nextfastpackagemacos key is " + lsKey + "=" + reader.Value.Trim());
                            // Only these five keys are used; any other key's string is just
                            // logged. Example: key CFBundleShortVersionString with string "2.4.1"
                            // sets ReleaseName and OriginalVersion to "2.4.1".
                            switch (lsKey) //               <key>CFBundleExecutable</key>
                            {
                                case "CFBundleIdentifier": // <string>com.microsoft.VSCode</string>
                                    this.UninstallKey = reader.Value.Trim();
                                    this.OriginalProductCode = reader.Value.Trim();
                                    break;
                                case "CFBundleName": // <string>Code</string>
                                    lsDefaultProdukt = reader.Value.Trim();
                                    break;
                                case "CFBundleDisplayName": // <string>Visual Studio Code</string>
                                    this.Product = reader.Value.Trim();
                                    this.OriginalProduct = reader.Value.Trim();
                                    break;
                                case "CFBundleShortVersionString": // <string>1.68.1</string>
                                    this.ReleaseName = reader.Value.Trim();
                                    this.OriginalVersion = reader.Value.Trim();
                                    break;
                                case "BreakpadVendor": // <string>visualstudio</string>
                                    this.OriginalManufacturer = reader.Value.Trim();
                                    this.Manufacturer = reader.Value.Trim();
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex2)
            {
                // Values assigned before the failing node stay in place; the method carries on
                // with the normalisation below.
                clsNextFastPackage.writeToLogFile("loadfromfile nextfastpackagemacos error " + ex2.Message);
            };

            clsNextFastPackage.writeToLogFile("loadfromfile nextfastpackagemacos found: " + this.OriginalProductCode);

            // The display name takes priority; the bundle name is used only when Product is still
            // empty at this point.
            if (this.Product == "")
            {
                this.Product = lsDefaultProdukt;
            }

            // Example: "My App, Pro" first becomes "My App. Pro", then "MyApp.Pro", before
            // FlattenProduct is applied.
            this.Product = this.Product.Replace(",", ".");
            this.Product = this.Product.Replace(" ", "");

            // Fallback chain for the manufacturer: BreakpadVendor value, then the cleaned product
            // name (before FlattenProduct), then "Unknown". The result is passed through
            // FlattenManufacturer.
            if (this.Manufacturer == "") { this.Manufacturer = this.Product; }
            if (this.Manufacturer == "") { this.Manufacturer = "Unknown"; }
            this.Manufacturer = clsString.FlattenManufacturer(this.Manufacturer);
            this.Product = clsString.FlattenProduct(this.Product);

            // Version is replaced only when GetMajorFromVersion succeeds and gives non-empty text.
            // A failure on an empty or odd ReleaseName leaves Version as it was.
            clsString cls1 = new clsString();
            var lsMajor = "";
            try
            {
                lsMajor = cls1.GetMajorFromVersion(this.ReleaseName).ToString();
            }
            catch { }

            if (lsMajor != "")
            {
                this.Version = lsMajor;
            }

            // Set to arm64 no matter what the plist says. GetAdditionalScripts builds this value
            // into the generated package name.
            this.ArchitectureAsString = "arm64";

            this.DMGLabel = "";

            // ab-download-manager_1.6.4_MacOS-11.x-intel_portable
            // "ab-download-manager_1.6.4_MacOS-11.x-intel_portable\ab download manager.app"
            try
            {
                // DMGLabel ends up as the name of the last top-level folder of ExtractedPath, in
                // the order GetDirectories returns them. It stays empty if there are none or the
                // listing fails. CreateDeployXML uses it as the volume name under /Volumes for
                // .dmg uploads.
                foreach (string subdir in Directory.GetDirectories(this.ExtractedPath, "*.*", SearchOption.TopDirectoryOnly))
                {
                    this.DMGLabel = Path.GetFileName(subdir);
                }
            }
            catch
            { }

            // The folder name also serves as the original description, so it is empty whenever
            // DMGLabel is.
            this.OriginalDescription = this.DMGLabel;

            clsNextFastPackage.writeToLogFile("now OriginalProductCode " + this.OriginalProductCode);
            clsNextFastPackage.writeToLogFile("now OriginalVersion " + this.OriginalVersion);
            clsNextFastPackage.writeToLogFile("now OriginalProduct " + this.OriginalProduct);
            clsNextFastPackage.writeToLogFile("now OriginalDMB " + this.DMGLabel);
        }

        /// <summary>
        /// Lists every folder under ExtractedPath, at any depth, whose name ends in ".app"
        /// (case-sensitive) as a path relative to ExtractedPath. Example: ExtractedPath C:\x with
        /// folders C:\x\Foo.app and C:\x\Foo.app\Contents\Helpers\Bar.app gives "Foo.app" and
        /// "Foo.app\Contents\Helpers\Bar.app". Errors from a missing folder are not caught.
        /// </summary>
        public System.Data.DataTable GetPublicExe()
        {
            System.Data.DataTable loRet = new System.Data.DataTable();

            loRet = new System.Data.DataTable();
            loRet.Columns.Add("path", typeof(string));
            foreach (string subdir in Directory.GetDirectories(this.ExtractedPath, "*.*", SearchOption.AllDirectories))
            {
                if (subdir.EndsWith(".app"))
                {
                    System.Data.DataRow ldr = loRet.NewRow();
                    // Drops the ExtractedPath prefix plus one separator character, so rows never
                    // start with a separator.
                    ldr["path"] = subdir.Substring(this.ExtractedPath.Length + 1);
                    loRet.Rows.Add(ldr);
                }
            }

            return loRet;
        }

        /// <summary>
        /// Builds the deploy XML in memory and stores it in Deploy. Each of the install, uninstall
        /// and repair phases takes a resolved solution section from FastWrapperParameterTable when
        /// one exists; otherwise its tasks are generated from PublicExeTable, UploadedMainFile,
        /// DMGLabel and MainInstallExe, which the metadata readers and the caller must have set
        /// first.
        /// </summary>
        public override void CreateDeployXML()
        {
            string lsInstallCode = "";// InstallCode
            string lsUninstallCode = "";// UninstallCode
            string lsRepairCode = "";// RepairCode
            // When several rows share a type, the last one wins, because each match overwrites the
            // local variable.
            foreach (System.Data.DataRow dr in this.FastWrapperParameterTable.Rows)
            {
                switch (dr["type"].ToString())
                {
                    case "macosinstallsection":
                        lsInstallCode = this.ResolveSolutionSection(dr["parameter0"].ToString());
                        break;

                    case "macosuninstallsection":
                        lsUninstallCode = this.ResolveSolutionSection(dr["parameter0"].ToString());
                        break;

                    case "macosrepairsection":
                        lsRepairCode = this.ResolveSolutionSection(dr["parameter0"].ToString());
                        break;
                }
            }

            // Values are concatenated without XML escaping. A product or path containing '&' or
            // '<' makes LoadXml fail at the end, and Deploy is then left as an empty document.
            System.Text.StringBuilder lsSource = new System.Text.StringBuilder();

            lsSource.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            lsSource.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            lsSource.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            lsSource.AppendLine("<metadata>");
            lsSource.AppendLine(" <productname>" + this.Product + "</productname>");
            lsSource.AppendLine(" <productversion>" + this.Version + "</productversion>");
            lsSource.AppendLine(" <productcode>" + this.UninstallKey + "</productcode>");
            lsSource.AppendLine(" <manufacturer>" + this.Manufacturer + "</manufacturer>");
            lsSource.AppendLine(" <packager>fentatia</packager>");
            // The creation date is the local date at the time of the call, in yyyy-MM-dd form,
            // e.g. 2024-03-07.
            lsSource.AppendLine(" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            lsSource.AppendLine(" <type>macos</type>");
            lsSource.AppendLine(" <releaseversion>" + this.ReleaseName + "</releaseversion>");
            lsSource.AppendLine(" <architecture>" + this.Architecture.ToString() + "</architecture>");

            // Both install-folder elements are always written and fall back to /Applications when
            // the property is empty. The exe and languages elements below are written only when
            // non-empty.
            if (this.MainInstallFolderx86 != "")
            {
                lsSource.AppendLine("    <maininstallfolderx86>" + this.MainInstallFolderx86 + "</maininstallfolderx86>");
            }
            else
            {
                lsSource.AppendLine("    <maininstallfolderx86>/Applications</maininstallfolderx86>");
            }

            if (this.MainInstallFolderx64 != "")
            {
                lsSource.AppendLine("    <maininstallfolderx64>" + this.MainInstallFolderx64 + "</maininstallfolderx64>");
            }
            else
            {
                lsSource.AppendLine("    <maininstallfolderx64>/Applications</maininstallfolderx64>");
            }

            if (this.MainInstallExe != "")
            {
                lsSource.AppendLine("    <maininstallexe>" + this.MainInstallExe + "</maininstallexe>");
            }

            if (this.Languages != "")
            {
                lsSource.AppendLine("    <languages>" + this.Languages + "</languages>");
            }

            lsSource.AppendLine("</metadata>");

            // The package type and DMGLabel go in as XML comments only, so they do not affect how
            // the document is processed.
            string lsType = this.NextFastPackageTypeAsString;
            lsSource.AppendLine("<!-- " + lsType + " -->");
            lsSource.AppendLine("<!-- dmglabel " + this.DMGLabel + " -->");
            lsSource.AppendLine("  <install>");
            lsSource.AppendLine("    <tasks>");
            if (lsInstallCode != "")
            {
                lsSource.AppendLine(lsInstallCode);
            }
            else
            {
                // Default install starts by stopping every bundle in PublicExeTable. The process
                // name is the last path segment with ".app" removed, e.g.
                // "Foo.app\Contents\Helpers\Bar.app" gives "Bar".
                foreach (System.Data.DataRow dr in this.PublicExeTable.Rows)
                {
                    try
                    {
                        lsSource.AppendLine("          <killprocess name=\"" + Path.GetFileName(dr["path"].ToString()).Replace(".app", "") + "\" />");
                    }
                    catch
                    { }
                }

                // Picks the install step from the case-sensitive suffix of UploadedMainFile. .bz2
                // and .app.zip are unpacked with tar into /Applications, .pkg goes through
                // installer to the root volume, and .dmg is mounted, copied and detached. The flag
                // records whether an archive or dmg step was written.
                bool lbCheckForMainExe = false;
                if (this.UploadedMainFile.EndsWith(".bz2"))
                {
                    lsSource.AppendLine("         <execute path=\"tar\">");
                    lsSource.AppendLine("                 <parameters>");
                    //Visual_Studio_Code_1_73_1_macOS_x64.tar.bz2 -C /Applications/ 
                    lsSource.AppendLine("                   <parameter>-xf \"" + Path.GetFileName(this.UploadedMainFile) + "\" -C \"/Applications\"</parameter>");
                    lsSource.AppendLine("                 </parameters>");
                    lsSource.AppendLine("               </execute>");
                    lbCheckForMainExe = true;
                }
                // A name such as "Foo.app.zip" matches only this branch, because the .bz2 test
                // above fails for it.
                if (this.UploadedMainFile.EndsWith(".app.zip"))
                {
                    lsSource.AppendLine("         <execute path=\"tar\">");
                    lsSource.AppendLine("                 <parameters>");
                    //Cyberduck-Cli-8.6.dmg...zip -C /Applications/ 
                    lsSource.AppendLine("                   <parameter>-xf \"" + Path.GetFileName(this.UploadedMainFile) + "\" -C \"/Applications\"</parameter>");
                    lsSource.AppendLine("                 </parameters>");
                    lsSource.AppendLine("               </execute>");
                    lbCheckForMainExe = true;
                }
                // This branch leaves the flag false, so for a .pkg upload the zip scan below still
                // runs and may add tar steps as well.
                if (this.UploadedMainFile.EndsWith(".pkg"))
                {
                    lsSource.AppendLine("         <execute path=\"installer\">");
                    lsSource.AppendLine("                 <parameters>");
                    //installer -pkg "Remote Desktop Manager arm64.pkg" -target / -verbose
                    lsSource.AppendLine("                   <parameter>-pkg \""+Path.GetFileName(this.UploadedMainFile)+"\" -target / -verbose</parameter>");
                    lsSource.AppendLine("                 </parameters>");
                    lsSource.AppendLine("               </execute>");
                }
                // Example: DMGLabel "Foo" and MainInstallExe "Foo.app" give a copy from
                // /Volumes/Foo/Foo.app to /Applications/Foo.app. The detach then targets
                // /Volumes/Foo, so the label must match the mounted volume name.
                if (this.UploadedMainFile.EndsWith(".dmg"))
                {
                    lsSource.AppendLine("         <execute path=\"hdiutil\">");
                    lsSource.AppendLine("               <parameters>");
                    lsSource.AppendLine("                             <parameter>attach -nobrowse \"" + Path.GetFileName(this.UploadedMainFile) + "\"</parameter>");
                    lsSource.AppendLine("                         </parameters>");
                    lsSource.AppendLine("                     </execute>");
                    lsSource.AppendLine("                     <copyfolder source=\"/Volumes/" + this.DMGLabel + "/" + this.MainInstallExe + "\" destination=\"/Applications/" + this.MainInstallExe + "\" overwrite=\"true\" />");
                    lsSource.AppendLine("                     <execute path=\"hdiutil\">");
                    lsSource.AppendLine("                         <parameters>");
                    lsSource.AppendLine("                             <parameter>detach \"/Volumes/" + this.DMGLabel + "\"</parameter>");
                    lsSource.AppendLine("                         </parameters>");
                    lsSource.AppendLine("                     </execute>");
                    lbCheckForMainExe = true;
                }
                // Fallback for any other upload: each top-level file in UploadedPath ending in
                // .zip (case-insensitive) gets its own tar step. The file is referenced by name
                // only.
                if (!lbCheckForMainExe)
                {
                    string[] files = Directory.GetFiles(this.UploadedPath, "*", SearchOption.TopDirectoryOnly);
                    foreach (string s in files)
                    {
                        if (s.ToLower().EndsWith(".zip"))
                        {
                            lsSource.AppendLine("         <execute path=\"tar\">");
                            lsSource.AppendLine("                 <parameters>");
                            //Cyberduck-Cli-8.6.dmg...zip -C /Applications/ 
                            lsSource.AppendLine("                   <parameter>-xf \"" + Path.GetFileName(s) + "\" -C \"/Applications\"</parameter>");
                            lsSource.AppendLine("                 </parameters>");
                            lsSource.AppendLine("               </execute>");
                        }
                    }
                }

            }
            lsSource.AppendLine("    </tasks>");
            lsSource.AppendLine("  </install>");

            // Default uninstall stops each listed bundle, removes the top-level bundles from
            // /Applications, and also removes MainInstallExe when it ends in .app. The abort task
            // is written only when none of these produced a line.
            lsSource.AppendLine("  <uninstall>");
            lsSource.AppendLine("    <tasks>");
            if (lsUninstallCode != "")
            {
                lsSource.AppendLine(lsUninstallCode);
            }
            else
            {
                // Set by the kill lines too, so in practice the abort below appears only when
                // PublicExeTable has no rows and MainInstallExe is not an .app.
                bool lbCheckForMainExe = false;
                foreach (System.Data.DataRow dr in this.PublicExeTable.Rows)
                {
                    try
                    {
                        lsSource.AppendLine("          <killprocess name=\"" + Path.GetFileName(dr["path"].ToString()).Replace(".app", "") + "\" />");
                        lbCheckForMainExe = true;
                    }
                    catch
                    { }
                }

                foreach (System.Data.DataRow dr in this.PublicExeTable.Rows)
                {
                    try
                    {
                        // Rows without a backslash are bundles directly under ExtractedPath, e.g.
                        // "Foo.app". Nested helpers like "Foo.app\Contents\...\Bar.app" are
                        // skipped, since removing the outer folder covers them.
                        if (dr["path"].ToString().Contains("\\") == false)
                        {
                            lsSource.AppendLine("          <removefolder path=\"/Applications/" + dr["path"].ToString() + "\" />");
                            lbCheckForMainExe = true;
                        }
                    }
                    catch
                    { }
                }

                // This can repeat a removefolder already written from PublicExeTable when
                // MainInstallExe names the same bundle.
                if (this.MainInstallExe.ToLower().EndsWith(".app"))
                {
                    lsSource.AppendLine("          <removefolder path=\"/Applications/" + this.MainInstallExe + "\" />");
                    lbCheckForMainExe = true;
                }

                if (!lbCheckForMainExe)
                {
                    lsSource.AppendLine("<abort exitcode=\"0\" />");
                }

            }
            lsSource.AppendLine("    </tasks>");
            lsSource.AppendLine("  </uninstall>");

            // Repair has no generated tasks: either the resolved section or an abort with exit
            // code 0.
            lsSource.AppendLine("<repair>");
            lsSource.AppendLine("<tasks>");
            if (lsRepairCode != "")
            {
                lsSource.AppendLine(lsRepairCode);
            }
            else
            {
                lsSource.AppendLine("<abort exitcode=\"0\" />");
            }
            lsSource.AppendLine("</tasks>");
            lsSource.AppendLine("</repair>");

            lsSource.AppendLine("</deploy>");

            // Deploy is replaced before parsing, so a parse failure leaves an empty XmlDocument
            // rather than the previous one.
            try
            {
                this.Deploy = new System.Xml.XmlDocument();
                this.Deploy.LoadXml(lsSource.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Chooses the plist to read. Every .plist under ExtractedPath is listed with its size and
        /// path length, and the candidates are tried shortest path first until one yields a bundle
        /// identifier. PublicExeTable is then refreshed. If the resulting key is empty, the default
        /// or starts with "{", the first PackageInfo or Distribution file found supplies the data
        /// instead.
        /// </summary>
        public override void ReadAllMetaDataFromInstallerFile()
        {
            clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromInstallerFile macos");

            System.Data.DataTable loProductInfo = new System.Data.DataTable();
            loProductInfo.Columns.Add("path", typeof(string));
            loProductInfo.Columns.Add("len", typeof(int));
            loProductInfo.Columns.Add("pathlen", typeof(int));

            clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromInstallerFile macos looking " + this.ExtractedPath);

            //macos    
            //Contents/Info.plist
            var loDC = new ZetaLongPaths.ZlpDirectoryInfo(this.ExtractedPath);
            try
            {
                // An enumeration error ends the listing silently, so only the plists found up to
                // that point are tried.
                foreach (ZlpFileInfo loFI in loDC.GetFiles("*", System.IO.SearchOption.AllDirectories))
                {
                    clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromInstallerFile macos file " + loFI.FullName);
                    if (loFI.FullName.ToLower().EndsWith(".plist"))
                    {
                        System.Data.DataRow ldr = loProductInfo.NewRow();
                        ldr["path"] = loFI.FullName;
                        ldr["len"] = loFI.Length;
                        ldr["pathlen"] = loFI.FullName.Length;
                        loProductInfo.Rows.Add(ldr);
                    }
                }
            }
            catch { }

            // Ties in path length are broken by file size, smallest first. Example:
            // C:\x\A.app\Contents\Info.plist is tried before
            // C:\x\A.app\Contents\Frameworks\B.framework\Resources\Info.plist.
            clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromInstallerFile found " + loProductInfo.Rows.Count.ToString());

            // take the shortest path as this is more likely the plist we are looking for (nested etc)
            foreach (System.Data.DataRow loDR in loProductInfo.Select("", "pathlen asc, len asc"))
            {
                clsNextFastPackage.writeToLogFile("read from " + loDR["path"].ToString());
                this.LoadFromFile(loDR["path"].ToString());
                // The loop stops at the first plist that leaves OriginalProductCode non-empty.
                // GetPublicExe runs only in that case, so PublicExeTable keeps its previous rows
                // when no plist succeeds.
                if (this.OriginalProductCode != "")
                {
                    this.PublicExeTable = this.GetPublicExe();
                    break;
                }
                else
                {
                    clsNextFastPackage.writeToLogFile("nor result for " + loDR["path"].ToString());
                }
            }

            clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromInstallerFile: public exe");
            foreach (System.Data.DataRow loDR in this.PublicExeTable.Rows)
            {
                clsNextFastPackage.writeToLogFile(loDR["path"].ToString());
            }

            clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromInstallerFile: UninstallKey " + this.UninstallKey);

            // The file names are compared case-insensitively, and the loop stops at whichever of
            // the two names comes first in enumeration order. Only PackageInfo can supply a new
            // uninstall key; Distribution sets the product name only.
            if (this.UninstallKey == "" || this.UninstallKey == "org.unknown.unknown" || this.UninstallKey.StartsWith("{"))
            {
                clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromInstallerFile: try to find packageinfo");
                // This second enumeration is not inside a try block, so a listing error here
                // reaches the caller.
                foreach (ZlpFileInfo loFI in loDC.GetFiles("*", System.IO.SearchOption.AllDirectories))
                {
                    if (loFI.Name.ToLower() == "packageinfo")
                    {
                        clsNextFastPackage.writeToLogFile("found " + loFI.FullName);
                        this.LoadFromPackageInfo(loFI.FullName);
                        break;
                    }
                    if (loFI.Name.ToLower() == "distribution")
                    {
                        clsNextFastPackage.writeToLogFile("found " + loFI.FullName);
                        this.LoadFromDistribution(loFI.FullName);
                        break;
                    }
                }
            }
        }


        /// <summary>
        /// Runs the same steps as ReadAllMetaDataFromInstallerFile: plist listing,
        /// shortest-path-first trial and the PackageInfo/Distribution fallback, with different log
        /// text. A change to either method's search rules needs the same change in the other.
        /// </summary>
        public override void ReadAllMetaDataFromExtracted()
        {
            clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromExtracted macos");

            System.Data.DataTable loProductInfo = new System.Data.DataTable();
            loProductInfo.Columns.Add("path", typeof(string));
            loProductInfo.Columns.Add("len", typeof(int));
            loProductInfo.Columns.Add("pathlen", typeof(int));

            clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromExtracted macos looking " + this.ExtractedPath);

            //macos    
            //Contents/Info.plist
            var loDC = new ZetaLongPaths.ZlpDirectoryInfo(this.ExtractedPath);
            try
            {
                foreach (ZlpFileInfo loFI in loDC.GetFiles("*", System.IO.SearchOption.AllDirectories))
                {
                    clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromExtracted macos file " + loFI.FullName);
                    if (loFI.FullName.ToLower().EndsWith(".plist"))
                    {
                        System.Data.DataRow ldr = loProductInfo.NewRow();
                        ldr["path"] = loFI.FullName;
                        ldr["len"] = loFI.Length;
                        ldr["pathlen"] = loFI.FullName.Length;
                        loProductInfo.Rows.Add(ldr);
                    }
                }
            }
            catch { }

            clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromExtracted found " + loProductInfo.Rows.Count.ToString());

            // take the shortest path as this is more likely the plist we are looking for (nested etc)
            foreach (System.Data.DataRow loDR in loProductInfo.Select("", "pathlen asc, len asc"))
            {
                // No per-candidate "read from" line is logged here; otherwise each attempt behaves
                // as in the installer-file variant.
                this.LoadFromFile(loDR["path"].ToString());
                if (this.OriginalProductCode != "")
                {
                    this.PublicExeTable = this.GetPublicExe();
                    break;
                }
                else
                {
                    clsNextFastPackage.writeToLogFile("nor result for " + loDR["path"].ToString());
                }
            }
            clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromExtracted: public exe");
            foreach (System.Data.DataRow loDR in this.PublicExeTable.Rows)
            {
                clsNextFastPackage.writeToLogFile(loDR["path"].ToString());
            }

            clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromExtracted. " + this.UninstallKey);

            // Uses the same three conditions as the installer-file variant for deciding that no
            // usable bundle identifier was found.
            if (this.UninstallKey == "" || this.UninstallKey == "org.unknown.unknown" || this.UninstallKey.StartsWith("{"))
            {
                clsNextFastPackage.writeToLogFile("ReadAllMetaDataFromExtracted: try to find packageinfo");
                foreach (ZlpFileInfo loFI in loDC.GetFiles("*", System.IO.SearchOption.AllDirectories))
                {
                    if (loFI.Name.ToLower() == "packageinfo")
                    {
                        clsNextFastPackage.writeToLogFile("found " + loFI.FullName);
                        this.LoadFromPackageInfo(loFI.FullName);
                        break;
                    }
                    if (loFI.Name.ToLower() == "distribution")
                    {
                        clsNextFastPackage.writeToLogFile("found " + loFI.FullName);
                        this.LoadFromDistribution(loFI.FullName);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Places the setup parts that the create script expects into FinalZipPath. The core file
        /// goes to the root, and deploy.xsd and deploy.xsl from the DeliveriesSetupPath zip go into
        /// the package folder that pkgbuild later uses as its root.
        /// </summary>
        public override void UpdateDeliveriesSetupFiles()
        {
            string lsDeliveriesSetupMacPath = this.deliveriesSetupMacPath;

            try
            {
                System.IO.Directory.CreateDirectory(this.FinalZipPath + "\\package");
            }
            catch { }
            // Not overwriting and not caught: if the file is already present, the IOException
            // leaves the method before the zip is read. The create script unpacks and removes
            // "deliveries_setup_core.zip", so that is the name this copy must produce.
            File.Copy(this.deliveriesSetupCorePath, this.FinalZipPath + "\\" + Path.GetFileName(this.deliveriesSetupCorePath));
            //DeliveriesSetup.zip

            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(this.DeliveriesSetupPath))
            {
                // Matches by substring of the entry path, case-insensitively, and writes by file
                // name only, so any folder structure inside the zip is flattened.
                foreach (Ionic.Zip.ZipEntry e in zip)
                {
                    if (e.FileName.ToLower().Contains("deploy.xsd") || e.FileName.ToLower().Contains("deploy.xsl"))
                    {
                        try
                        {
                            clsNextFastPackage.writeToLogFile("macos adding file " + Path.GetFileName(e.FileName));
                            // The entry is extracted to memory first. The rewind is needed because
                            // CopyTo reads from the current position, which is at the end after
                            // Extract.
                            System.IO.MemoryStream loMS1 = new System.IO.MemoryStream();
                            e.Extract(loMS1);
                            loMS1.Seek(0, System.IO.SeekOrigin.Begin);
                            try
                            {
                                File.Delete(this.FinalZipPath + "\\" + Path.GetFileName(e.FileName));
                            }
                            catch { }
                            // FileMode.Create truncates an existing file, so rerunning replaces
                            // the schema files.
                            using (System.IO.FileStream loFile1 = new System.IO.FileStream(this.FinalZipPath + "\\package\\" + Path.GetFileName(e.FileName)
                                , System.IO.FileMode.Create, System.IO.FileAccess.Write))
                            {
                                loMS1.CopyTo(loFile1);
                            }
                        }
                        catch
                        { }
                    }
                }
            }
        }

        /// <summary>
        /// Writes the Mac-side build kit into FinalZipPath: readme, dist.xml, release\deploy.xml,
        /// the create script and script\postinstall, plus a copy of the utility at
        /// inTuneMacAppUtilPath. It returns true whenever it gets to the end; write errors throw
        /// instead of returning false.
        /// </summary>
        public override bool GetAdditionalScripts(string lsTargetFolder)
        {
            // Base name shared by every pkg the scripts make, e.g. "<random
            // guid>-arm64-MUI-1.2.3". A new value is drawn on every call, so files written by
            // different calls do not refer to each other.
            string lsGUID = Guid.NewGuid().ToString() + "-" + this.ArchitectureAsString + "-MUI-" + this.ReleaseName; //combine example
            string lsLabel = "";
            // A second random value names the /tmp install folder. The pkgbuild line and the
            // postinstall script both build their paths from it, so they must come from the same
            // call.
            lsLabel = Guid.NewGuid().ToString();

            try
            {
                System.IO.Directory.CreateDirectory(this.FinalZipPath + "\\script");
            }
            catch { }


            try
            {
                // Overwrites any earlier copy; a failed copy is ignored and the text files are
                // still written.
                File.Copy(this.inTuneMacAppUtilPath, this.FinalZipPath + "\\" + Path.GetFileName(this.inTuneMacAppUtilPath), true);
            }
            catch
            { }

            // write some strangely missing instructions
            System.Text.UTF8Encoding oUTF8Encoding = new System.Text.UTF8Encoding(false);
            // UTF-8 without a byte-order mark and "\n" line endings. This keeps "#!/bin/sh" as the
            // first bytes of the scripts and stops the shell from seeing stray carriage returns.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(
                new System.IO.FileStream(this.FinalZipPath + "\\_readme.txt", System.IO.FileMode.OpenOrCreate)
                , oUTF8Encoding)) // unix file   
            {
                sw.NewLine = "\n";
                sw.WriteLine("Open a Terminal on your MacOS machine");
                sw.WriteLine("1. cd to your folder");
                sw.WriteLine("2. chmod 755 create");
                sw.WriteLine("3. bash create");
                sw.WriteLine("");
                sw.WriteLine("CFBundleIdentifier " + this.UninstallKey);
                sw.WriteLine("Version " + this.ReleaseName);
                sw.WriteLine("Description ");
                sw.WriteLine(this.DescriptionEN);
                sw.WriteLine("");
                sw.WriteLine("Upload the file " + lsGUID + ".pkg as LOB MacOS App");
            }

            // The productbuild distribution. The pkg-ref ids and the choice id must equal the
            // pkgbuild --identifier (UninstallKey), and the file name must equal the pkgbuild
            // output "<base>_install.pkg" written by the create script. Values are inserted
            // unescaped.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(
                new System.IO.FileStream(this.FinalZipPath + "\\dist.xml", System.IO.FileMode.OpenOrCreate)
                , oUTF8Encoding)) // unix file
            {
                sw.NewLine = "\n";
                sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                sw.WriteLine("<installer-gui-script minSpecVersion=\"1\">");
                sw.WriteLine("    <pkg-ref id=\"" + this.UninstallKey + "\"/>");
                sw.WriteLine("    <options customize=\"never\" require-scripts=\"false\" hostArchitectures=\"x86_64,arm64\"/>");
                sw.WriteLine("    <choices-outline>");
                sw.WriteLine("        <line choice=\"default\">");
                sw.WriteLine("            <line choice=\"" + this.UninstallKey + "\"/>");
                sw.WriteLine("        </line>");
                sw.WriteLine("    </choices-outline>");
                sw.WriteLine("    <choice id=\"default\"/>");
                sw.WriteLine("    <choice id=\"" + this.UninstallKey + "\" visible=\"false\">");
                sw.WriteLine("        <pkg-ref id=\"" + this.UninstallKey + "\"/>");
                sw.WriteLine("    </choice>");
                sw.WriteLine("    <pkg-ref id=\"" + this.UninstallKey + "\" version=\"" + this.OriginalVersion + "\" onConclusion=\"none\">" + lsGUID + "_install.pkg</pkg-ref>");
                sw.WriteLine("</installer-gui-script>");
            }

            try
            {
                System.IO.Directory.CreateDirectory(this.FinalZipPath + "\\release");
            }
            catch { }

            // Repeats the metadata block of CreateDeployXML, but every phase is a plain abort with
            // exit code 0. The create script zips this file together with the final pkg.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(
                new System.IO.FileStream(this.FinalZipPath + "\\release\\deploy.xml", System.IO.FileMode.OpenOrCreate)
                , oUTF8Encoding)) // unix file
            {
                // NewLine is left at its default here, unlike the shell scripts, since an XML
                // parser accepts either line ending.
                sw.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                sw.WriteLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
                sw.WriteLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
                sw.WriteLine("<metadata>");
                sw.WriteLine(" <productname>" + this.Product + "</productname>");
                sw.WriteLine(" <productversion>" + this.Version + "</productversion>");
                sw.WriteLine(" <productcode>" + this.UninstallKey + "</productcode>");
                sw.WriteLine(" <manufacturer>" + this.Manufacturer + "</manufacturer>");
                sw.WriteLine(" <packager>fentatia</packager>");
                sw.WriteLine(" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
                sw.WriteLine(" <type>macos</type>");
                sw.WriteLine(" <releaseversion>" + this.ReleaseName + "</releaseversion>");
                sw.WriteLine(" <architecture>" + this.Architecture.ToString() + "</architecture>");

                if (this.MainInstallFolderx86 != "")
                {
                    sw.WriteLine("    <maininstallfolderx86>" + this.MainInstallFolderx86 + "</maininstallfolderx86>");
                }
                else
                {
                    sw.WriteLine("    <maininstallfolderx86>/Applications</maininstallfolderx86>");
                }

                if (this.MainInstallFolderx64 != "")
                {
                    sw.WriteLine("    <maininstallfolderx64>" + this.MainInstallFolderx64 + "</maininstallfolderx64>");
                }
                else
                {
                    sw.WriteLine("    <maininstallfolderx64>/Applications</maininstallfolderx64>");
                }

                if (this.MainInstallExe != "")
                {
                    sw.WriteLine("    <maininstallexe>" + this.MainInstallExe + "</maininstallexe>");
                }
                if (this.Languages != "")
                {
                    sw.WriteLine("    <languages>" + this.Languages + "</languages>");
                }


                string lsType = this.NextFastPackageTypeAsString;

                sw.WriteLine("</metadata>");


                sw.WriteLine("<!-- " + lsType + " -->");
                sw.WriteLine("  <install>");
                sw.WriteLine("    <tasks>");
                sw.WriteLine("       <abort exitcode=\"0\" />");
                sw.WriteLine("    </tasks>");
                sw.WriteLine("  </install>");

                sw.WriteLine("  <uninstall>");
                sw.WriteLine("    <tasks>");
                sw.WriteLine("       <abort exitcode=\"0\" />");
                sw.WriteLine("    </tasks>");
                sw.WriteLine("  </uninstall>");

                sw.WriteLine("  <repair>");
                sw.WriteLine("    <tasks>");
                sw.WriteLine("       <abort exitcode=\"0\" />");
                sw.WriteLine("    </tasks>");
                sw.WriteLine("  </repair>");

                sw.WriteLine("</deploy>");

                sw.Flush();
                sw.Close();
            }

            // Prefix for the package install location; together with lsLabel it gives paths such
            // as /tmp/<label>.
            var lsDel = "/tmp/";
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(
                new System.IO.FileStream(this.FinalZipPath + "\\create", System.IO.FileMode.OpenOrCreate)
                , oUTF8Encoding)) // unix file
            {
                sw.NewLine = "\n";
                sw.WriteLine("#!/bin/sh");
                // Changes to the script's own folder so that every relative name below resolves no
                // matter where it was started from.
                sw.WriteLine("cd \"$(dirname \"$0\")\"");
                // 2022-09-27 required because of a changed functionality of pkgbuild for macos
                sw.WriteLine("sudo xattr -d -r com.apple.quarantine .");

                // copy the part from the signed deliveriesetup.zip (with postinstall) to this location
                sw.WriteLine("tar -xf \"deliveries_setup_core.zip\" -C .");
                // Unpacks the core zip, mounts the dmg it contains and merges that volume's
                // package folder into ./package. ./package already holds the schema files and
                // uploaded files placed there by the other methods.
                sw.WriteLine("rm \"deliveries_setup_core.zip\"");
                sw.WriteLine("hdiutil attach \"deliveries_setup_core.dmg\" -nobrowse");
                sw.WriteLine("ditto \"/Volumes/DeliveriesSetupExe/package\" \"./package\"");
                sw.WriteLine("hdiutil detach \"/Volumes/DeliveriesSetupExe\"");
                // Expects a deploy.xml next to the script, and chmod gives postinstall execute
                // permission so pkgbuild can run it.
                sw.WriteLine("cp deploy.xml ./package/deploy.xml");
                sw.WriteLine("chmod a+x ./script/postinstall");

                // Builds the component package from ./package with ./script as its scripts folder.
                // It is installed to /tmp/<label>, signed with the Developer ID Installer identity
                // built from AppleDeveloperID, and written as "<base>_install.pkg". ShellQuote
                // keeps spaces or quotes in the identifier, version or identity from splitting
                // shell arguments.
                sw.WriteLine("pkgbuild --install-location " + lsDel + lsLabel + " --identifier " + ShellQuote(this.UninstallKey) + " --scripts \"./script\" --root \"./package\" --sign " + ShellQuote("Developer ID Installer: " + this.AppleDeveloperID) + " --version " + ShellQuote(this.ReleaseName) + " " + ShellQuote(lsGUID + "_install.pkg"));
                // Wraps the component pkg using dist.xml into "<base>_install-final.pkg". The next
                // line signs that file into "<base>.pkg", and both intermediate files are then
                // deleted.
                sw.WriteLine("productbuild  --distribution dist.xml --version " + ShellQuote(this.ReleaseName) + " --package-path " + ShellQuote("./" + lsGUID + "_install.pkg") + " " + ShellQuote("./" + lsGUID + "_install-final.pkg"));
                sw.WriteLine("productsign   --sign " + ShellQuote("Developer ID Installer: " + this.AppleDeveloperID) + " " + ShellQuote("./" + lsGUID + "_install-final.pkg") + " " + ShellQuote("./" + lsGUID + ".pkg"));
                sw.WriteLine("rm " + ShellQuote("./" + lsGUID + "_install.pkg"));
                sw.WriteLine("rm " + ShellQuote("./" + lsGUID + "_install-final.pkg"));

                // Copies the signed pkg into release, which already holds deploy.xml. The zip uses
                // -j, so both sit at the top of "<base>.zip" without the release folder; .DS_Store
                // files are left out.
                sw.WriteLine("ditto " + ShellQuote("./" + lsGUID + ".pkg") + " " + ShellQuote("./release/" + lsGUID + ".pkg"));
                // zip the release folder
                sw.WriteLine("zip -vr " + ShellQuote(lsGUID + ".zip") + " release/ -x \"*.DS_Store\" -j");
                sw.WriteLine("rm -R release");

                sw.WriteLine("exit 0"); // 0 success -999 fail
                sw.Flush();
                sw.Close();
            }

            // Runs after the payload lands in /tmp/<label>. It logs to postinstall.log in that
            // folder, clears the quarantine attribute there, and starts Deliveries.SetupExe.dll
            // with the dotnet host under /usr/local/share/dotnet and TYPE=I.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(
                new System.IO.FileStream(this.FinalZipPath + "\\script\\postinstall", System.IO.FileMode.OpenOrCreate)
                , oUTF8Encoding)) // unix file
            {
                sw.NewLine = "\n";
                sw.WriteLine("#!/bin/sh");
                // The first write uses ">" so each run starts a fresh log; the later lines append
                // with ">>".
                sw.WriteLine("echo \"Running postinstall\" > " + lsDel + lsLabel + "/postinstall.log");
                sw.WriteLine("cd " + lsDel + lsLabel);
                sw.WriteLine("echo \"cd " + lsDel + lsLabel + "\" >> " + lsDel + lsLabel + "/postinstall.log");
                sw.WriteLine("sudo xattr -d -r com.apple.quarantine .");
                sw.WriteLine("sudo $SUDO_COMMAN >> " + lsDel + lsLabel + "/postinstall.log");
                sw.WriteLine("sudo HOME >> " + lsDel + lsLabel + "/postinstall.log");
                sw.WriteLine("cd /usr/local/share/dotnet");
                sw.WriteLine("echo \"cd /usr/local/share/dotnet\" >> " + lsDel + lsLabel + "/postinstall.log");
                sw.WriteLine("echo \"sudo /usr/local/share/dotnet/dotnet " + lsDel + lsLabel + "/Deliveries.SetupExe.dll --args TYPE=I\"");
                sw.WriteLine("sudo /usr/local/share/dotnet/dotnet " + lsDel + lsLabel + "/Deliveries.SetupExe.dll --args TYPE=I");
                sw.WriteLine("echo \"all done.\" >> " + lsDel + lsLabel + "/postinstall.log");
                sw.WriteLine("exit 0"); // 0 success -999 fail
                sw.Flush();
                sw.Close();
            }

            return true;
        }

        /// <summary>
        /// Makes a value a single shell word by wrapping it in single quotes and turning each
        /// embedded quote into '\'' (close, escaped quote, reopen). Example: it's becomes
        /// 'it'\''s'; null becomes ''.
        /// </summary>
        private static string ShellQuote(string lsValue)
        {
            return "'" + (lsValue ?? "").Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Copies the uploaded files into FinalZipPath\package, which becomes part of the pkgbuild
        /// root. Every error, including a failed copy, is swallowed.
        /// </summary>
        public override void CopyAllFilesFromUploadedToFinalZip()
        {
            try
            {
                try
                {
                    System.IO.Directory.CreateDirectory(this.FinalZipPath + "\\package");
                }
                catch { }
                try
                {
                    clsNextFastPackage.CopyFolderSimple(this.UploadedPath, this.FinalZipPath + "\\package");
                }
                catch { }
            }
            catch { };
        }

        /// <summary>
        /// Fills ExtractedPath from the upload in stages. The main extraction and the zip/tar pass
        /// run only when ExtractedPath is still empty. After that, every .pkg found is unpacked
        /// into a folder of its own name. Finally, a tree that holds exactly one file is unpacked
        /// once more and that file deleted.
        /// </summary>
        public override void ExtractFilesFromUploadedFiles(bool lbPreviewOnly, string lsWorklowType)
        {
            string lsFileName = this.UploadedMainFile;

            clsNextFastPackage.writeToLogFile("macos extracting files " + this.sevenzPath);
            clsNextFastPackage.writeToLogFile("macos extracting files x \"" + lsFileName + "\" -o\"" + this.ExtractedPath + "\" -y");
            clsNextFastPackage.writeToLogFile("macos extracting files Reading file " + Path.GetFileName(lsFileName));

            // The loops below act only as a non-empty test: any top-level file or folder counts as
            // already extracted, so a rerun does not extract again.
            bool lbExtracted = false;

            try
            {
                foreach (ZlpFileInfo f1 in ZlpIOHelper.GetFiles(this.ExtractedPath, System.IO.SearchOption.TopDirectoryOnly))
                {
                    lbExtracted = true;
                }
                foreach (ZlpDirectoryInfo d1 in ZlpIOHelper.GetDirectories(this.ExtractedPath, System.IO.SearchOption.TopDirectoryOnly))
                {
                    lbExtracted = true;
                }
            }
            catch { }

            if (!lbExtracted)
            {
                clsNextFastPackage.writeToLogFile("macos extracting files not extracted yet");
                // always use my 7z version
                try
                {
                    System.Diagnostics.Process Proc = new System.Diagnostics.Process();
                    Proc.StartInfo.FileName = this.sevenzPath;
                    // 7z "x" keeps folder paths, -o sets the output folder and -y answers yes to
                    // prompts. WaitForExit makes the later scans see the finished output.
                    Proc.StartInfo.Arguments = "x \"" + lsFileName + "\" -o\"" + this.ExtractedPath + "\" -y";
                    Proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    clsNextFastPackage.writeToLogFile("macos extracting files args " + Proc.StartInfo.Arguments);
                    Proc.Start();
                    Proc.WaitForExit();
                }
                catch (Exception ex1)
                {
                    clsNextFastPackage.writeToLogFile("macos extracting files ex " + ex1.Message);
                }



                //unzip zip, tar
                var loDC = new ZetaLongPaths.ZlpDirectoryInfo(this.UploadedPath);
                // Every .zip or .tar anywhere under UploadedPath is unpacked into
                // ExtractedPath\<name without extension>, e.g. a.zip goes to ExtractedPath\a.
                foreach (ZlpFileInfo loFI in loDC.GetFiles("*", System.IO.SearchOption.AllDirectories))
                {
                    if (loFI.FullName.ToLower().EndsWith(".zip") || loFI.FullName.ToLower().EndsWith(".tar"))
                    {
                        clsNextFastPackage.writeToLogFile("macos extracting zip/tar file " + loFI.FullName);
                        // create folder for this zip
                        try
                        {
                            System.IO.Directory.CreateDirectory(this.UploadedPath + "\\" + Path.GetFileNameWithoutExtension(loFI.FullName));

                        }
                        catch
                        { }
                        System.Diagnostics.Process Proc = new System.Diagnostics.Process();
                        Proc.StartInfo.FileName = this.sevenzPath;
                        Proc.StartInfo.Arguments = "x \"" + loFI.FullName + "\" -o\"" + this.ExtractedPath + "\\" + Path.GetFileNameWithoutExtension(loFI.FullName) + "\" -y";
                        Proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                        Proc.Start();
                        Proc.WaitForExit();
                    }
                }
            }

            clsNextFastPackage.writeToLogFile("macos extracting files done");

            if (true)
            {
                //unzip pkg's
                var loDC = new ZetaLongPaths.ZlpDirectoryInfo(this.ExtractedPath);
                // Each .pkg under ExtractedPath is unpacked into a sibling folder named after it.
                // The .pkg files stay in place, and the plist and .app scans later search these
                // folders too.
                foreach (ZlpFileInfo loFI in loDC.GetFiles("*", System.IO.SearchOption.AllDirectories))
                {
                    if (loFI.FullName.ToLower().EndsWith(".pkg"))
                    {
                        clsNextFastPackage.writeToLogFile("macos extracting pkg file " + loFI.FullName);
                        // create folder for this pkg
                        try
                        {
                            System.IO.Directory.CreateDirectory(this.ExtractedPath + "\\" + Path.GetFileNameWithoutExtension(loFI.FullName));

                        }
                        catch
                        { }
                        System.Diagnostics.Process Proc = new System.Diagnostics.Process();
                        Proc.StartInfo.FileName = this.sevenzPath;
                        Proc.StartInfo.Arguments = "x \"" + loFI.FullName + "\" -o\"" + this.ExtractedPath + "\\" + Path.GetFileNameWithoutExtension(loFI.FullName) + "\" -y";
                        Proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                        Proc.Start();
                        Proc.WaitForExit();
                    }
                }
            }

            try
            {
                var loDC = new ZetaLongPaths.ZlpDirectoryInfo(this.ExtractedPath);
                // Counts every file in the tree but keeps only the last path, which matters only
                // when the count is exactly one.
                int i1 = 0;
                string lsOnlyFile = "";
                foreach (ZlpFileInfo loFI in loDC.GetFiles("*", System.IO.SearchOption.AllDirectories))
                {
                    lsOnlyFile = loFI.FullName;
                    i1++;

                }

                // Handles wrappers that unpack to a single inner file. Example: app.tar.bz2 yields
                // only app.tar, which is then unpacked into ExtractedPath and removed.
                if (i1 == 1)
                {
                    clsNextFastPackage.writeToLogFile("macos extracting only 1 file");
                    //extract subfiles in this directory and then remove this file
                    try
                    {
                        System.Diagnostics.Process Proc = new System.Diagnostics.Process();
                        Proc.StartInfo.FileName = this.sevenzPath;
                        Proc.StartInfo.Arguments = "x \"" + lsOnlyFile + "\" -o\"" + this.ExtractedPath + "\" -y";
                        Proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                        Proc.Start();
                        Proc.WaitForExit();
                    }
                    catch { }
                    try
                    {
                        // Deleting the inner archive keeps it out of later scans of ExtractedPath,
                        // which then see only its contents.
                        File.Delete(lsOnlyFile);
                    }
                    catch { }
                }
            }
            catch
            { }
        }
    }
}
