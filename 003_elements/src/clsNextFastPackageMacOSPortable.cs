/*
 * Generates the deploy XML for a macOS portable package and parses it into the Deploy document.
 * CreateDeployXML first scans the wrapper parameter table for custom install, uninstall and repair
 * sections. It writes metadata from the package properties, then the three task sections. Each
 * section uses its custom text when one was given; otherwise install tasks are derived from
 * PublicExeTable and the uploaded file's extension, uninstall from zip files under ExtractedPath,
 * and repair is an abort. ReadAllMetaDataFromInstallerFile only fixes the architecture string.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;
using System.Data;
using Newtonsoft.Json;
using TracesAndDeliveries;
using System.IO.Compression;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace elements
{
    public class clsNextFastPackageMacOSPortable : clsNextFastPackage
    {
        #region "Wrapperparameter Reader"        
        /// <summary>
        /// Default value written as productcode in the metadata until a caller assigns
        /// UninstallKey.
        /// </summary>
        private string csUninstallKey = "org.unknown.unknown";
        public override string UninstallKey { get => csUninstallKey; set => csUninstallKey = value; }
        #endregion
       
        public override void CreateDeployXML()
        {

            string csSection = "";
            string csUninstallSection = "";
            string csRepairSection = "";


            // If several rows share a section type, the last one wins. Rows of any other type are
            // ignored, so a missing row leaves that section empty and the default tasks are used.
            foreach (DataRow rw in FastWrapperParameterTable.Rows)
            {
                switch (rw["type"].ToString())
                {
                    case "macosinstallsection":
                        // The resolved text is inserted verbatim in place of the generated install
                        // tasks, so it must already be valid task markup.
                        csSection = ResolveSolutionSection(rw["parameter0"].ToString());
                        break;
                    case "macosuninstallsection":
                        csUninstallSection = ResolveSolutionSection(rw["parameter0"].ToString());
                        break;
                    case "macosrepairsection":
                        csRepairSection = ResolveSolutionSection(rw["parameter0"].ToString());
                        break;
                    default:
                        break;
                }
            }

            // Values are concatenated without XML escaping, so a property containing markup
            // characters produces text that LoadXml rejects at the end.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            sb.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            sb.AppendLine("<metadata>");
            sb.AppendLine(" <productname>" + Product + "</productname>");
            sb.AppendLine(" <productversion>" + Version + "</productversion>");
            sb.AppendLine(" <productcode>" + UninstallKey + "</productcode>");
            sb.AppendLine(" <manufacturer>" + Manufacturer + "</manufacturer>");
            sb.AppendLine(" <packager>fentatia</packager>");
            // Uses the local date at generation time in yyyy-MM-dd form.
            sb.AppendLine(" <creationdate>" + System.DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            sb.AppendLine(" <type>macosportable</type>");
            sb.AppendLine(" <releaseversion>" + ReleaseName + "</releaseversion>");
            sb.AppendLine(" <architecture>" + Architecture.ToString() + "</architecture>");
            // Only an exact empty string triggers the /Applications fallback; a null value is
            // concatenated as an empty element instead.
            if (MainInstallFolderx86 != "")
            {
                sb.AppendLine("    <maininstallfolderx86>" + MainInstallFolderx86 + "</maininstallfolderx86>");
            }
            else
            {
                sb.AppendLine("    <maininstallfolderx86>/Applications</maininstallfolderx86>");
            }
            if (MainInstallFolderx64 != "")
            {
                sb.AppendLine("    <maininstallfolderx64>" + MainInstallFolderx64 + "</maininstallfolderx64>");
            }
            else
            {
                sb.AppendLine("    <maininstallfolderx64>/Applications</maininstallfolderx64>");
            }


            // MainInstallExe is also used as the copied folder name in the dmg branch below.
            if (MainInstallExe != "")
            {
                sb.AppendLine("    <maininstallexe>" + MainInstallExe + "</maininstallexe>");
            }

            if (Languages != "")
            {
                sb.AppendLine("    <languages>" + Languages + "</languages>");
            }


            sb.AppendLine("</metadata>");
            string currentpackagename = NextFastPackageTypeAsString;
            sb.AppendLine("<!-- " + currentpackagename + " -->");

            
            sb.AppendLine("  <install>");
            sb.AppendLine("    <tasks>");
            if (csSection != "")
            {
                sb.AppendLine(csSection);
            }
            else
            {
                // Each public exe gets a killprocess entry before installing, named by file name
                // with ".app" removed, e.g. "/Applications/Foo.app" gives "Foo". Replace strips
                // every occurrence, not just a suffix. A row that throws is skipped silently.
                foreach (DataRow rw in PublicExeTable.Rows)
                {
                    try
                    {
                        sb.AppendLine("          <killprocess name=\"" + System.IO.Path.GetFileName(rw["path"].ToString()).Replace(".app", "") + "\" />");
                    }
                    catch { }
                }
                // Extensions are tested independently, and only the file name is written, not its
                // full path. A file matching none of them gets kill tasks but no install command.
                if (UploadedMainFile.EndsWith(".bz2"))
                {
                    
                    sb.AppendLine("         <execute path=\"tar\">");
                      sb.AppendLine("                 <parameters>");
                    sb.AppendLine("                   <parameter>-xf \"" + Path.GetFileName(UploadedMainFile) + "\" -C \"/Applications\"</parameter>");
                      sb.AppendLine("                 </parameters>");
                      sb.AppendLine("               </execute>");
                }

                /// when we deliver '.app', it will be zipped first
                if (UploadedMainFile.EndsWith(".app.zip"))
                {
                    
                    // Uses the same tar extraction into /Applications as the bz2 case.
                    sb.AppendLine("         <execute path=\"tar\">");
                      sb.AppendLine("                 <parameters>");
                    sb.AppendLine("                   <parameter>-xf \"" + Path.GetFileName(UploadedMainFile) + "\" -C \"/Applications\"</parameter>");
                      sb.AppendLine("                 </parameters>");
                      sb.AppendLine("               </execute>");
                }

                if (UploadedMainFile.EndsWith(".pkg"))
                {
                    // Runs installer against the root volume with verbose output.
                    sb.AppendLine("         <execute path=\"installer\">");
                    sb.AppendLine("                 <parameters>");
                    sb.AppendLine("                   <parameter>-pkg \"" + Path.GetFileName(UploadedMainFile) + "\" -target / -verbose</parameter>");
                    sb.AppendLine("                 </parameters>");
                    sb.AppendLine("               </execute>");
                }

                if (UploadedMainFile.EndsWith(".dmg"))
                {
                    // Mounts the image without showing it in Finder, copies MainInstallExe from
                    // the volume named DMGLabel, then detaches it. For example, DMGLabel "Foo" and
                    // MainInstallExe "Foo.app" copy /Volumes/Foo/Foo.app to /Applications/Foo.app.
                    // The detach must come after the copy, since the source lives on the mounted
                    // volume.
                    sb.AppendLine("         <execute path=\"hdiutil\">");
    sb.AppendLine("               <parameters>");
    sb.AppendLine("                             <parameter>attach -nobrowse \"" + Path.GetFileName(UploadedMainFile) + "\"</parameter>");
    sb.AppendLine("                         </parameters>");
    sb.AppendLine("                     </execute>");
    sb.AppendLine("                     <copyfolder source=\"/Volumes/"+DMGLabel+"/"+MainInstallExe+"\" destination=\"/Applications/"+MainInstallExe+"\" overwrite=\"true\" />");
    sb.AppendLine("                     <execute path=\"hdiutil\">");
    sb.AppendLine("                         <parameters>");
    sb.AppendLine("                             <parameter>detach \"/Volumes/" +DMGLabel+"\"</parameter>");
    sb.AppendLine("                         </parameters>");
    sb.AppendLine("                     </execute>");
                }
            }
            sb.AppendLine("    </tasks>");
            sb.AppendLine("  </install>");
            
            sb.AppendLine("  <uninstall>");
            sb.AppendLine("    <tasks>");
            if (csUninstallSection != "")
            {
                sb.AppendLine(csUninstallSection);
            }
            else
            {
                bool blFound = false;

                // Searches ExtractedPath recursively. Each zip found is emitted only as an XML
                // comment, not as a task. A missing directory throws here, outside the try below.
                string[] files = Directory.GetFiles(ExtractedPath, "*.zip", System.IO.SearchOption.AllDirectories);
                foreach (string s in files)
                {
                    sb.AppendLine("<!-- expand "+s+" -->");
                    blFound = true;
                }


                if (!blFound)
                {
                    // Exit code 0 makes an uninstall with nothing to remove end without error.
                    sb.AppendLine("<abort exitcode=\"0\" />"); // no uninstallable content found
                }
            }
            sb.AppendLine("    </tasks>");
            sb.AppendLine("  </uninstall>");

            sb.AppendLine("<repair>");
            sb.AppendLine("<tasks>");
            if (csRepairSection != "")
            {
                sb.AppendLine(csRepairSection);
            }
            else
            {
                // Without a custom repair section, repair aborts with exit code 0.
                sb.AppendLine("<abort exitcode=\"0\" />");
            }
            sb.AppendLine("</tasks>");
            sb.AppendLine("</repair>");
            sb.AppendLine("</deploy>");
            try
            {
                // A new empty document is assigned before parsing. If LoadXml throws, the
                // exception is swallowed and Deploy stays that empty document.
                Deploy = new XmlDocument();
                Deploy.LoadXml(sb.ToString());
            }
            catch { }

        }

        public override void ReadAllMetaDataFromInstallerFile()
        {
            // Always reports arm64; no installer file is read.
            ArchitectureAsString = "arm64";           

        }

    }
}
