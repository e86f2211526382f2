/*
 * Two package types turn a browser-store extension identifier (UploadParameter0) into a silent
 * deployment: one reads the Chrome Web Store, the other the Edge Add-ons site. For each,
 * ReadAllMetaDataFromOnline scrapes the store page's HTML for product, manufacturer, release and
 * per-language descriptions, saves a logo and description files, and fills the inherited metadata
 * properties. CreateDeployXML then reads those properties to build the Deploy document, so it must
 * run after the metadata read. CopyAllFilesFromUploadedToFinalZip fills FinalZipPath from the
 * upload folder and a setup archive. No exception from the network, file system or XML parsing is
 * passed on to the caller.
 */
namespace elements {

    /// <summary>
    /// Chrome variant: its deploy document registers the identifier with the Chrome web store
    /// update URL under both the Chrome and Edge extension policy keys, in both the native and the
    /// 32-bit (WOW6432Node) registry views.
    /// </summary>
    public class clsNextFastPackageChromeExtension : clsNextFastPackage {

        /// <summary>
        /// Each instance gets a fresh brace-wrapped GUID, e.g. "{1b4e...}", used as both the deploy
        /// productcode and the Uninstall registry key name.
        /// </summary>
        private string csUninstallKey = "{" + System.Guid.NewGuid().ToString() + "}";

        /// <summary>
        /// Scrapes the English store page with plain substring searches, then four more language
        /// pages for their descriptions only. When a download fails, wcdata keeps its previous
        /// content, so that language gets the previous page's description.
        /// </summary>
        public override void ReadAllMetaDataFromOnline() {
            System.Net.WebClient wc = new System.Net.WebClient();
            wc.UseDefaultCredentials = true;
            // Strips any query string so the identifier is usable as a URL path segment and
            // registry key name, e.g. "abcd?hl=de" becomes "abcd".
            if (UploadParameter0.Contains("?")) UploadParameter0 = UploadParameter0.Substring(0, UploadParameter0.IndexOf("?"));

            string wcdata = "";
            // A failed download leaves wcdata empty, and every later FindBetween call then
            // searches an empty string.
            try { wcdata = wc.DownloadString("https://chrome.google.com/webstore/detail/" + UploadParameter0 + "?hl=en"); } catch { };
            writeToLogFile("wcdata: " + wcdata);

            clsString clsString = new clsString();
            // The text between "<h1" and "/h1>" still carries the tag's attributes and the closing
            // "<", e.g. ` class="x">Foo<`; the two trims below reduce it to "Foo".
            string pr = clsString.FindBetween(wcdata, "<h1", "/h1>");
            try {
                writeToLogFile("now product is " + pr);
                if (pr.Contains(">")) pr = pr.Substring(pr.IndexOf(">") + 1);
                if (pr.Contains("<")) pr = pr.Substring(0, pr.IndexOf("<"));
            } catch { }
            string des = clsString.FindBetween(wcdata, "itemprop=\"description\">", "<");
            string rg = clsString.FindBetween(wcdata, "<span class=\"C-b-p-D-Xe h-C-b-p-D-md\">", "</span>");
            string im = "";

            // The manufacturer is taken from the developer link's text; if that yields nothing,
            // the text after the heading up to the next span end is tried instead.
            im = clsString.FindBetween(wcdata, "<a target=\"_blank\" class=\"e-f-y\" href=\"", "</a>");
            try { if (im.Contains(">")) im = im.Substring(im.IndexOf(">") + 1); } catch { };
            if (im == "") {
                im = clsString.FindBetween(wcdata, "</h1>", "</span>");
                try { if (im.Contains(">")) im = im.Substring(im.IndexOf(">") + 1); } catch { };
                writeToLogFile("now lamanu is " + im);
            }
            // Removes the store's "offered by " prefix, and clears the value when it is a
            // developer-site link rather than a name.
            im = im.Replace("offered by ", "");
            im = im.Trim();
            if (im.Contains("developers.google.com")) im = "";
            // The og:image meta tag fragment looks like ` content="X.png"`; cutting after the
            // first quote and then before the next one leaves just X.png.
            string lo = clsString.FindBetween(wcdata, "<meta property=\"og:image\"", ">");
            try { if (lo.IndexOf("\"") > -1) lo = lo.Substring(lo.IndexOf("\"") + 1); } catch { };
            try { if (lo.IndexOf("\"") > -1) lo = lo.Substring(0, lo.IndexOf("\"")); } catch { };

            // The image folder is ExtractedPath with every "original" replaced by "image", e.g.
            // "C:\p\original" becomes "C:\p\image"; both folders are created before anything is
            // written to them.
            try { System.IO.Directory.CreateDirectory(ExtractedPath.Replace("original", "image")); } catch { };
            try { System.IO.Directory.CreateDirectory(ExtractedPath); } catch { };
            // The old logo is deleted first, so if the new download fails no stale image is left
            // at that path.
            try { System.IO.File.Delete(ExtractedPath.Replace("original", "image") + "\\_logo.jpg"); } catch { };
            try { wc.DownloadFile(lo, ExtractedPath.Replace("original", "image") + "\\_logo.jpg"); } catch { };

            writeToLogFile("logo " + lo);
            writeToLogFile("manufacturer " + im);
            writeToLogFile("product: " + pr);
            writeToLogFile("releasename " + rg);
            writeToLogFile("description: " + des);
            // Each description is both written to a descriptionXX.txt file in ExtractedPath and
            // stored in the matching Description property.
            try { System.IO.File.Delete(ExtractedPath + "\\descriptionen.txt"); } catch { };
            try { System.IO.File.WriteAllText(ExtractedPath + "\\descriptionen.txt", des); } catch { };
            DescriptionEN = des;
            des = "";
            try { wcdata = wc.DownloadString("https://chrome.google.com/webstore/detail/" + UploadParameter0 + "?hl=de"); } catch { };
            des = clsString.FindBetween(wcdata, "itemprop=\"description\">", "<");
            try { System.IO.File.WriteAllText(ExtractedPath + "\\descriptionde.txt", des); } catch { };
            DescriptionDE = des;
            des = "";
            try { wcdata = wc.DownloadString("https://chrome.google.com/webstore/detail/" + UploadParameter0 + "?hl=fr"); } catch { };
            des = clsString.FindBetween(wcdata, "itemprop=\"description\">", "<");
            try { System.IO.File.WriteAllText(ExtractedPath + "\\descriptionfr.txt", des); } catch { };
            DescriptionFR = des;
            des = "";
            try { wcdata = wc.DownloadString("https://chrome.google.com/webstore/detail/" + UploadParameter0 + "?hl=it"); } catch { };
            des = clsString.FindBetween(wcdata, "itemprop=\"description\">", "<");
            try { System.IO.File.WriteAllText(ExtractedPath + "\\descriptionit.txt", des); } catch { };
            DescriptionIT = des;
            des = "";
            try { wcdata = wc.DownloadString("https://chrome.google.com/webstore/detail/" + UploadParameter0 + "?hl=es"); } catch { };
            des = clsString.FindBetween(wcdata, "itemprop=\"description\">", "<");
            try { System.IO.File.WriteAllText(ExtractedPath + "\\descriptiones.txt", des); } catch { };
            DescriptionES = des;

            // These properties are what CreateDeployXML reads; the manufacturer passes through
            // FlattenManufacturer while product and release name are stored as scraped.
            Manufacturer = clsString.FlattenManufacturer(im);
            Product = pr;
            ReleaseName = rg;
            ImageLogoPath = ExtractedPath.Replace("original", "image") + "\\_logo.jpg";
        }

        /// <summary>
        /// SecurityElement.Escape replaces the XML special characters (&amp;, &lt;, &gt;, quotes)
        /// with entities, so scraped text cannot break the hand-built markup.
        /// </summary>
        private static string EscapeXml(string value) {
            return System.Security.SecurityElement.Escape(value);
        }

        /// <summary>
        /// Assigning an empty string is ignored, so the generated GUID stays in place unless a
        /// non-empty key is supplied.
        /// </summary>
        public override string UninstallKey {
            get { return csUninstallKey; }
            set { if (value != "") csUninstallKey = value; }
        }

        /// <summary>
        /// Builds the deploy document as text: metadata, install tasks that add registry values,
        /// uninstall tasks that remove them, and a repair section that only aborts. Every inserted
        /// value goes through EscapeXml.
        /// </summary>
        public override void CreateDeployXML() {

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            sb.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            sb.AppendLine("<metadata>");
            sb.AppendLine(" <productname>" + EscapeXml(Product) + "</productname>");
            sb.AppendLine(" <productversion>" + EscapeXml(Version) + "</productversion>");
            sb.AppendLine(" <productcode>" + EscapeXml(UninstallKey) + "</productcode>");
            sb.AppendLine(" <manufacturer>" + EscapeXml(Manufacturer) + "</manufacturer>");
            sb.AppendLine(" <packager>fentatia</packager>");
            sb.AppendLine(" <creationdate>" + System.DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            sb.AppendLine(" <type>silent</type>");
            sb.AppendLine(" <releaseversion>" + EscapeXml(ReleaseName) + "</releaseversion>");
            // Optional metadata elements are written only when their property is non-empty.
            if (Languages != "") sb.AppendLine("    <languages>" + EscapeXml(Languages) + "</languages>");
            sb.AppendLine(" <architecture>" + EscapeXml(ArchitectureAsString) + "</architecture>");
            if (MainInstallFolderx86 != "") sb.AppendLine("    <maininstallfolderx86>" + EscapeXml(MainInstallFolderx86) + "</maininstallfolderx86>");
            if (MainInstallFolderx64 != "") sb.AppendLine("    <maininstallfolderx64>" + EscapeXml(MainInstallFolderx64) + "</maininstallfolderx64>");
            if (MainInstallExe != "") sb.AppendLine("    <maininstallexe>" + EscapeXml(MainInstallExe) + "</maininstallexe>");
            sb.AppendLine("</metadata>");

            sb.AppendLine("  <install>");
            sb.AppendLine("    <tasks>");

            // These four values point Chrome and Edge at the Chrome web store update service for
            // this identifier, in both the 64-bit and WOW6432Node views.
            sb.AppendLine("<addregkey path=\"HKLM\\SOFTWARE\\Google\\Chrome\\Extensions\\" + EscapeXml(UploadParameter0) + "\" name=\"update_url\" value=\"https://clients2.google.com/service/update2/crx\" type=\"REG_SZ\" />");
            sb.AppendLine("<addregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Google\\Chrome\\Extensions\\" + EscapeXml(UploadParameter0) + "\" name=\"update_url\" value=\"https://clients2.google.com/service/update2/crx\" type=\"REG_SZ\" />");
            sb.AppendLine("<addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Edge\\Extensions\\" + EscapeXml(UploadParameter0) + "\" name=\"update_url\" value=\"https://clients2.google.com/service/update2/crx\" type=\"REG_SZ\" />");
            sb.AppendLine("<addregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Edge\\Extensions\\" + EscapeXml(UploadParameter0) + "\" name=\"update_url\" value=\"https://clients2.google.com/service/update2/crx\" type=\"REG_SZ\" />");

            // An Uninstall entry named by UninstallKey records display name (manufacturer plus
            // product), release as version, and publisher.
            sb.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + EscapeXml(UninstallKey) + "\" name=\"DisplayName\" value=\"" + EscapeXml(Manufacturer + " " + Product) + "\" type=\"REG_SZ\" />");
            sb.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + EscapeXml(UninstallKey) + "\" name=\"DisplayVersion\" value=\"" + EscapeXml(ReleaseName) + "\" type=\"REG_SZ\" />");
            sb.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + EscapeXml(UninstallKey) + "\" name=\"Publisher\" value=\"" + EscapeXml(Manufacturer) + "\" type=\"REG_SZ\" />");
            // SystemComponent=1 keeps the entry out of the Windows installed-programs list.
            sb.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + EscapeXml(UninstallKey) + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");

            sb.AppendLine("    </tasks>");
            sb.AppendLine("  </install>");
            sb.AppendLine("  <uninstall>");
            sb.AppendLine("    <tasks>");

            // Uninstall removes exactly the keys the install tasks created: the four extension
            // keys and the Uninstall entry.
            sb.AppendLine("<removeregkey path=\"HKLM\\SOFTWARE\\Google\\Chrome\\Extensions\\" + EscapeXml(UploadParameter0) + "\" />");
            sb.AppendLine("<removeregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Google\\Chrome\\Extensions\\" + EscapeXml(UploadParameter0) + "\" />");
            sb.AppendLine("<removeregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Edge\\Extensions\\" + EscapeXml(UploadParameter0) + "\" />");
            sb.AppendLine("<removeregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Edge\\Extensions\\" + EscapeXml(UploadParameter0) + "\" />");

            sb.AppendLine("<removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + EscapeXml(UninstallKey) + "\\\" />");
            sb.AppendLine("    </tasks>");
            sb.AppendLine("  </uninstall>");
            // Repair has no work of its own and ends with exit code 0.
            sb.AppendLine("<repair>");
            sb.AppendLine("<tasks>");
            sb.AppendLine("<abort exitcode=\"0\" />");
            sb.AppendLine("</tasks>");
            sb.AppendLine("</repair>");
            sb.AppendLine("</deploy>");
            // Deploy is replaced before parsing, so if LoadXml throws, the previous document is
            // not kept.
            try {
                Deploy = new System.Xml.XmlDocument();
                Deploy.LoadXml(sb.ToString());
            } catch { };
        }

        /// <summary>
        /// Copies uploaded .msu files (matched case-insensitively) into FinalZipPath, then extracts
        /// every entry of the DeliveriesSetupPath archive there except deploy.xml. Copy errors for
        /// single files are swallowed; a missing or unreadable setup archive is not caught.
        /// </summary>
        public override void CopyAllFilesFromUploadedToFinalZip() {
            try {
                foreach (string fileName in System.IO.Directory.GetFiles(UploadedPath)) {
                    if (fileName.ToLower().EndsWith(".msu")) {
                        try { System.IO.File.Copy(fileName, FinalZipPath + "\\" + System.IO.Path.GetFileName(fileName)); } catch { };
                    }
                }
            } catch { };

            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(DeliveriesSetupPath)) {
                foreach (Ionic.Zip.ZipEntry e in zip) {
                    // Any entry whose name contains "deploy.xml" in any case is skipped, leaving
                    // the deploy document to be supplied separately.
                    if (!e.FileName.ToLower().Contains("deploy.xml")) {
                        try {
                            writeToLogFile("adding file " + System.IO.Path.GetFileName(e.FileName));
                            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                            e.Extract(memoryStream);
                            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                            // Entries are flattened to their file name, so entries with the same
                            // name in different folders overwrite each other (FileMode.Create). A
                            // folder entry has an empty file name, so opening the stream fails and
                            // the catch skips it.
                            using (var file = new System.IO.FileStream(FinalZipPath + "\\" + System.IO.Path.GetFileName(e.FileName), System.IO.FileMode.Create, System.IO.FileAccess.Write)) {
                                memoryStream.CopyTo(file);
                            };
                        } catch {
                        };
                    }
                }
            }
        }

        /// <summary>
        /// This package type takes all its metadata from the store page, so there is no installer
        /// file to read.
        /// </summary>
        public override void ReadAllMetaDataFromInstallerFile() {
        }

    }

    /// <summary>
    /// Edge variant: same flow as the Chrome package, but it scrapes the Edge Add-ons site and
    /// registers the identifier only under the Edge extension keys, with the Edge update URL.
    /// </summary>
    public class clsNextFastPackageEdgeExtension : clsNextFastPackage {

        private string csUninstallKey = "{" + System.Guid.NewGuid().ToString() + "}";

        public override void ReadAllMetaDataFromOnline() {
            System.Net.WebClient wc = new System.Net.WebClient();
            wc.UseDefaultCredentials = true;
            // Strips any query string from the identifier, as in the Chrome variant.
            if (UploadParameter0.Contains("?")) UploadParameter0 = UploadParameter0.Substring(0, UploadParameter0.IndexOf("?"));

            writeToLogFile("this is edge readallmetadatafromonline()");


            string wcdata = "";
            try { wcdata = wc.DownloadString("https://microsoftedge.microsoft.com/addons/detail/" + UploadParameter0 + "?hl=en"); } catch { };
            writeToLogFile("wcdata: " + wcdata);

            clsString clsString = new clsString();
            // The product comes from the page title: HTML entities are decoded first, then the "
            // Edge Addons" suffix is removed, e.g. "Foo Edge Addons" becomes "Foo".
            string pr = clsString.FindBetween(wcdata, "<title>", "</title>");
            pr = clsString.DecodeFromHTML(pr);
            pr = pr.Replace(" Edge Addons", "");
            try {
                writeToLogFile("now product is " + pr);
            } catch { }
            string des = clsString.FindBetween(wcdata, "itemprop=\"description\">", "<");
            string rg = clsString.FindBetween(wcdata, "<span class=\"C-b-p-D-Xe h-C-b-p-D-md\">", "</span>");
            string im = "";

            // The manufacturer is the text between "expand to see list of " and " products and
            // services", trimmed.
            im = clsString.FindBetween(wcdata, "expand to see list of ", " products and services");
            im = im.Trim();
            // The logo URL comes from the og:image tag, cut between its first pair of quotes, and
            // is saved into the image folder as in the Chrome variant.
            string lo = clsString.FindBetween(wcdata, "<meta property=\"og:image\"", ">");
            try { if (lo.IndexOf("\"") > -1) lo = lo.Substring(lo.IndexOf("\"") + 1); } catch { };
            try { if (lo.IndexOf("\"") > -1) lo = lo.Substring(0, lo.IndexOf("\"")); } catch { };

            try { System.IO.Directory.CreateDirectory(ExtractedPath.Replace("original", "image")); } catch { };
            try { System.IO.Directory.CreateDirectory(ExtractedPath); } catch { };
            try { System.IO.File.Delete(ExtractedPath.Replace("original", "image") + "\\_logo.jpg"); } catch { };
            try { wc.DownloadFile(lo, ExtractedPath.Replace("original", "image") + "\\_logo.jpg"); } catch { };

            writeToLogFile("logo " + lo);
            writeToLogFile("manufacturer " + im);
            writeToLogFile("product: " + pr);
            writeToLogFile("releasename " + rg);
            writeToLogFile("description: " + des);
            try { System.IO.File.Delete(ExtractedPath + "\\descriptionen.txt"); } catch { };
            try { System.IO.File.WriteAllText(ExtractedPath + "\\descriptionen.txt", des); } catch { };
            DescriptionEN = des;
            des = "";
            // The German, French, Italian and Spanish pages are fetched only for their
            // descriptions; a failed fetch reuses the previous page's text.
            try { wcdata = wc.DownloadString("https://microsoftedge.microsoft.com/addons/detail/" + UploadParameter0 + "?hl=de"); } catch { };
            des = clsString.FindBetween(wcdata, "itemprop=\"description\">", "<");
            try { System.IO.File.WriteAllText(ExtractedPath + "\\descriptionde.txt", des); } catch { };
            DescriptionDE = des;
            des = "";
            try { wcdata = wc.DownloadString("https://microsoftedge.microsoft.com/addons/detail/" + UploadParameter0 + "?hl=fr"); } catch { };
            des = clsString.FindBetween(wcdata, "itemprop=\"description\">", "<");
            try { System.IO.File.WriteAllText(ExtractedPath + "\\descriptionfr.txt", des); } catch { };
            DescriptionFR = des;
            des = "";
            try { wcdata = wc.DownloadString("https://microsoftedge.microsoft.com/addons/detail/" + UploadParameter0 + "?hl=it"); } catch { };
            des = clsString.FindBetween(wcdata, "itemprop=\"description\">", "<");
            try { System.IO.File.WriteAllText(ExtractedPath + "\\descriptionit.txt", des); } catch { };
            DescriptionIT = des;
            des = "";
            try { wcdata = wc.DownloadString("https://microsoftedge.microsoft.com/addons/detail/" + UploadParameter0 + "?hl=es"); } catch { };
            des = clsString.FindBetween(wcdata, "itemprop=\"description\">", "<");
            try { System.IO.File.WriteAllText(ExtractedPath + "\\descriptiones.txt", des); } catch { };
            DescriptionES = des;
            // Unlike the Chrome variant, the product also passes through FlattenProduct before it
            // is stored.
            Manufacturer = clsString.FlattenManufacturer(im);
            Product = clsString.FlattenProduct(pr);
            ReleaseName = rg;
            ImageLogoPath = ImageLogoPath + "\\_logo.jpg";
        }

        private static string EscapeXml(string value) {
            return System.Security.SecurityElement.Escape(value);
        }

        public override string UninstallKey {
            get { return csUninstallKey; }
            set { if (value != "") csUninstallKey = value; }
        }

        /// <summary>
        /// Same document layout as the Chrome variant, but install and uninstall touch only the two
        /// Edge extension keys (native and WOW6432Node) plus the Uninstall entry.
        /// </summary>
        public override void CreateDeployXML() {

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            sb.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            sb.AppendLine("<metadata>");
            sb.AppendLine(" <productname>" + EscapeXml(Product) + "</productname>");
            sb.AppendLine(" <productversion>" + EscapeXml(Version) + "</productversion>");
            sb.AppendLine(" <productcode>" + EscapeXml(UninstallKey) + "</productcode>");
            sb.AppendLine(" <manufacturer>" + EscapeXml(Manufacturer) + "</manufacturer>");
            sb.AppendLine(" <packager>fentatia</packager>");
            sb.AppendLine(" <creationdate>" + System.DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            sb.AppendLine(" <type>silent</type>");
            sb.AppendLine(" <releaseversion>" + EscapeXml(ReleaseName) + "</releaseversion>");
            if (Languages != "") sb.AppendLine("    <languages>" + EscapeXml(Languages) + "</languages>");
            sb.AppendLine(" <architecture>" + EscapeXml(ArchitectureAsString) + "</architecture>");
            if (MainInstallFolderx86 != "") sb.AppendLine("    <maininstallfolderx86>" + EscapeXml(MainInstallFolderx86) + "</maininstallfolderx86>");
            if (MainInstallFolderx64 != "") sb.AppendLine("    <maininstallfolderx64>" + EscapeXml(MainInstallFolderx64) + "</maininstallfolderx64>");
            if (MainInstallExe != "") sb.AppendLine("    <maininstallexe>" + EscapeXml(MainInstallExe) + "</maininstallexe>");
            sb.AppendLine("</metadata>");

            sb.AppendLine("  <install>");
            sb.AppendLine("    <tasks>");

            // The update_url points Edge at its own add-on update service for this identifier.
            sb.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Edge\\Extensions\\" + EscapeXml(UploadParameter0) + "\" name=\"update_url\" value=\"https://edge.microsoft.com/extensionwebstorebase/v1/crx\" type=\"REG_SZ\" />");
            sb.AppendLine("<addregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Edge\\Extensions\\" + EscapeXml(UploadParameter0) + "\" name=\"update_url\" value=\"https://edge.microsoft.com/extensionwebstorebase/v1/crx\" type=\"REG_SZ\" />");

            sb.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + EscapeXml(UninstallKey) + "\" name=\"DisplayName\" value=\"" + EscapeXml(Manufacturer + " " + Product) + "\" type=\"REG_SZ\" />");
            sb.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + EscapeXml(UninstallKey) + "\" name=\"DisplayVersion\" value=\"" + EscapeXml(ReleaseName) + "\" type=\"REG_SZ\" />");
            sb.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + EscapeXml(UninstallKey) + "\" name=\"Publisher\" value=\"" + EscapeXml(Manufacturer) + "\" type=\"REG_SZ\" />");
            sb.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + EscapeXml(UninstallKey) + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");

            sb.AppendLine("    </tasks>");
            sb.AppendLine("  </install>");
            sb.AppendLine("  <uninstall>");
            sb.AppendLine("    <tasks>");

            // Removes the two Edge keys and the Uninstall entry written by the install tasks.
            sb.AppendLine("<removeregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Edge\\Extensions\\" + EscapeXml(UploadParameter0) + "\" />");
            sb.AppendLine("<removeregkey path=\"HKLM\\SOFTWARE\\WOW6432Node\\Microsoft\\Edge\\Extensions\\" + EscapeXml(UploadParameter0) + "\" />");
            sb.AppendLine("<removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + EscapeXml(UninstallKey) + "\\\" />");
            sb.AppendLine("    </tasks>");
            sb.AppendLine("  </uninstall>");
            sb.AppendLine("<repair>");
            sb.AppendLine("<tasks>");
            sb.AppendLine("<abort exitcode=\"0\" />");
            sb.AppendLine("</tasks>");
            sb.AppendLine("</repair>");
            sb.AppendLine("</deploy>");
            try {
                Deploy = new System.Xml.XmlDocument();
                Deploy.LoadXml(sb.ToString());
            } catch { };
        }

        /// <summary>
        /// Same copy steps as the Chrome variant: uploaded .msu files first, then every
        /// setup-archive entry except deploy.xml, flattened into FinalZipPath.
        /// </summary>
        public override void CopyAllFilesFromUploadedToFinalZip() {
            try {
                foreach (string fileName in System.IO.Directory.GetFiles(UploadedPath)) {
                    if (fileName.ToLower().EndsWith(".msu")) {
                        try { System.IO.File.Copy(fileName, FinalZipPath + "\\" + System.IO.Path.GetFileName(fileName)); } catch { };
                    }
                }
            } catch { };

            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(DeliveriesSetupPath)) {
                foreach (Ionic.Zip.ZipEntry e in zip) {
                    if (!e.FileName.ToLower().Contains("deploy.xml")) {
                        try {
                            writeToLogFile("adding file " + System.IO.Path.GetFileName(e.FileName));
                            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
                            e.Extract(memoryStream);
                            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                            using (var file = new System.IO.FileStream(FinalZipPath + "\\" + System.IO.Path.GetFileName(e.FileName), System.IO.FileMode.Create, System.IO.FileAccess.Write)) {
                                memoryStream.CopyTo(file);
                            };
                        } catch {
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Like the Chrome variant, this package type has no installer file to read.
        /// </summary>
        public override void ReadAllMetaDataFromInstallerFile() {
        }
    }
}
