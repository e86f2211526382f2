/*
 * Builds an .appinstaller file for the single .msix in the deployment folder, so the package can
 * be installed and updated from a web location. The method pulls AppxManifest.xml out of the .msix
 * as a ZIP and reads the name, architecture, version and publisher from it. It then writes the XML
 * with the package and appinstaller URIs. Fixed defaults are used when no manifest is found, and
 * an optional web server parameter replaces the default URLs.
 */
using System;
using System.Text;
using System.IO;
using Ionic.Zip;
using System.Security.Cryptography.X509Certificates;
using System.Data;

namespace elements
{
    /// <summary>
    /// msix deployment
    /// </summary>
    public class clsNextDeploymentMSIXWeb : clsNextDeployment
    {
        /// <summary>
        /// AddDeploymentFiles can be provided by subclasses to add further files to the package like a cab or cert file etc
        /// </summary>
        /// <param name="loParameterTable">the deployment parameters table</param>
        public override void AddDeploymentFiles(DataTable loParameterTable)
        {

            // Order matters: the manifest must be extracted before it is checked and parsed, and
            // it is deleted before the .appinstaller is written, so only the .appinstaller stays
            // behind.
            try
            {
                System.IO.Directory.CreateDirectory(NextFastPackage.DeployPath + @"\" + this.InternalPath);
            }
            catch { }

           
            string lsWebServer = "";
            foreach (DataRow loDataRow in loParameterTable.Rows)
            {
                // Unlike the app-attach deployment, the parameter name here is matched exactly and
                // is case-sensitive.
                switch (loDataRow["name"].ToString())
                {
                    case "shopmsixwebserver":
                        lsWebServer = loDataRow["value"].ToString();
                        break;

                }
            }

            try
            {
                if (lsWebServer.EndsWith("/"))
                {
                    lsWebServer = lsWebServer.Substring(0, lsWebServer.Length - 1);
                }
            }
            catch { }

            var sourceFileName = "";
            StringBuilder loResult = new StringBuilder();

            // When several .msix files exist, the last one returned by GetFiles is used. When none
            // exists, sourceFileName stays empty, the names derived from it are empty too, and the
            // output is named just ".appinstaller".
            foreach (var fileEntry in System.IO.Directory.GetFiles(NextFastPackage.DeployPath + @"\" + this.InternalPath))
            {
                if (fileEntry.ToLower().EndsWith(".msix"))
                {
                    sourceFileName = fileEntry;
                }
            }

            if (sourceFileName != "")
            {
                // An .msix is a ZIP archive, so DotNetZip can read its entries directly.
                using (ZipFile zip = ZipFile.Read(sourceFileName))
                {
                    foreach (ZipEntry entry in zip)
                    {
                        // Entries whose path contains deploy.xml are skipped. Of the rest, only
                        // files ending in appxmanifest.xml are extracted, and errors on a single
                        // entry are ignored.
                        if (entry.FileName.ToLower().Contains("deploy.xml") == false)
                        {
                            try
                            {
                                if (entry.FileName.ToLower().EndsWith("appxmanifest.xml"))
                                {
                                    var ms = new MemoryStream();
                                    entry.Extract(ms);
                                    ms.Seek(0, SeekOrigin.Begin);

                                    // The entry's folder path is dropped, so a manifest in a
                                    // subfolder lands at the same path and overwrites an earlier
                                    // one.
                                    using (var fileStream = new FileStream(NextFastPackage.DeployPath + this.InternalPath + "\\" + System.IO.Path.GetFileName(entry.FileName), FileMode.Create, FileAccess.Write))
                                    {
                                        ms.CopyTo(fileStream);
                                    }
                                }
                            }
                            catch { }
                        }

                    }
                }
            }


            // These are the defaults used when no manifest can be read. myPublisher is written as
            // the Version attribute, not as the publisher.
            var deployedFileName = Path.GetFileNameWithoutExtension(sourceFileName);
            string source = "https://storage.vendor.example/fragments2/msixdownload/11111111-1111-1111-1111-111111111111/11111111-1111-1111-1111-111111111111/"+ deployedFileName.ToUpper() + ".appinstaller";
            string myUri = "https://storage.vendor.example/fragments2/VendorData/clients/00000000-0000-0000-0000-000000000000/msix/" + Path.GetFileName(sourceFileName).ToUpper();
            string myPublisher = "5.1.0.0";
            string myName = @"f55b1a18-2386-46b1-a695-70700bb0685f-x64-MUI";
            string myArchitecture = @"x64";
            string myPublisherName = @"E=info@vendor.example, CN=Example Vendor Ltd, O=Example Vendor Ltd, STREET=Example Street 1, L=Exampletown, S=Example State, C=CH, OID.1.3.6.1.4.1.311.60.2.1.2=Example State, OID.1.3.6.1.4.1.311.60.2.1.3=CH, SERIALNUMBER=CHE-000.000.000, OID.2.5.4.15=Private Organization";


            // A configured web server replaces both default URLs. The file names are upper-cased,
            // matching the defaults.
            if (lsWebServer != "")
            {
                source = lsWebServer + "/" + deployedFileName.ToUpper() + ".appinstaller";
                myUri = lsWebServer + "/" + Path.GetFileName(sourceFileName).ToUpper();
            }
            loResult.AppendLine("looking for : " + NextFastPackage.DeployPath + this.InternalPath + "\\AppxManifest.xml");
            // With a manifest, the manifest values replace the defaults. All URLs are rebuilt with
            // the version removed from the .appinstaller name.
            if (System.IO.File.Exists(NextFastPackage.DeployPath + this.InternalPath + "\\AppxManifest.xml") == true)
            {
                clsNextFastPackageMSIX manifest = new clsNextFastPackageMSIX();
                manifest.LoadFromManifestFile(NextFastPackage.DeployPath + this.InternalPath + "\\AppxManifest.xml",false);
                myName = manifest.ManifestAppName;
                myArchitecture = manifest.ArchitectureAsString;
                loResult.AppendLine("name: "+myName);
                loResult.AppendLine("ReleaseName: " + manifest.ReleaseName);
                myPublisher = manifest.ReleaseName;
                myPublisherName = manifest.ManifestPublisher;
                deployedFileName = Path.GetFileNameWithoutExtension(sourceFileName).Replace(manifest.ReleaseName, "");
                if (deployedFileName.EndsWith("-"))
                {
                    deployedFileName = deployedFileName.Substring(0, deployedFileName.Length - 1);
                }
                loResult.AppendLine("appinstaller "+deployedFileName);
                myUri = "https://storage.vendor.example/fragments2/VendorData/clients/00000000-0000-0000-0000-000000000000/msix/" + Path.GetFileName(sourceFileName).ToUpper();
                source = "https://storage.vendor.example/fragments2/msixdownload/11111111-1111-1111-1111-111111111111/11111111-1111-1111-1111-111111111111/" + deployedFileName.ToUpper() + ".appinstaller";
                // In this branch the web server URLs keep the file names' original case, whereas
                // the default URLs are upper-cased.
                if (lsWebServer != "")
                {
                    source = lsWebServer + "/" + deployedFileName + ".appinstaller";
                    myUri = lsWebServer + "/" + Path.GetFileName(sourceFileName);
                }
            }
            try
            {
                // Removes the extracted manifest so it is not shipped in the deployment folder.
                System.IO.File.Delete(NextFastPackage.DeployPath + this.InternalPath + "\\AppxManifest.xml");
            }
            catch { }

            // The .appinstaller XML is assembled in a fresh builder. Uri is where the
            // .appinstaller itself is published, and MainPackage Uri is where the .msix is
            // downloaded from.
            loResult = new StringBuilder();
            loResult.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            loResult.AppendLine("<AppInstaller");
            loResult.AppendLine("    Uri=\"" + source + "\"");
            loResult.AppendLine("\tVersion=\"" + myPublisher + "\"");
            loResult.AppendLine("\txmlns=\"http://schemas.microsoft.com/appx/appinstaller/2018\" >");
            loResult.AppendLine("");
            loResult.AppendLine("\t<MainPackage");
            loResult.AppendLine("\t\tUri=\"" + myUri + "\"");
            loResult.AppendLine("\t\tName=\"" + myName + "\" Publisher=\"" + myPublisherName + "\" Version=\"" + myPublisher + "\" ProcessorArchitecture=\"" + myArchitecture + "\" />");
            loResult.AppendLine("\t\t");
            loResult.AppendLine("\t<UpdateSettings>");
            // The app checks for updates on every launch and in a background task. It accepts any
            // published version, including a lower one.
            loResult.AppendLine("\t\t<OnLaunch HoursBetweenUpdateChecks=\"0\"/>");
            loResult.AppendLine("\t\t<AutomaticBackgroundTask/>");
            loResult.AppendLine("\t\t<ForceUpdateFromAnyVersion>true</ForceUpdateFromAnyVersion>");
            loResult.AppendLine("\t</UpdateSettings>");
            loResult.AppendLine("</AppInstaller>");

            try
            {
                // The file name is the version-free name computed above, and the file is written
                // as UTF-8 to match the encoding the XML declares.
                File.WriteAllText(NextFastPackage.DeployPath + @"\" + this.InternalPath + @"\" + deployedFileName  + ".appinstaller", loResult.ToString(), Encoding.UTF8);
            }
            catch { }

            // The closing log line is written even when the write above failed, since its
            // exception is swallowed.
            clsNextDeployment.writeToLogFile("adddeploymentfiles: ending", false);
        }
    }
}
