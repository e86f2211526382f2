/*
 * Builds the package for a .vsix extension file. ReadAllMetaDataFromInstallerFile reads the name,
 * description, version and publisher from the extracted extension.vsixmanifest. CreateDeployXML
 * turns those values and the decoded target folder into the deploy document held in Deploy.
 * CopyAllFilesFromUploadedToFinalZip fills the final folder with the delivery setup files plus the
 * uploaded file under the fixed name extension.vsix. The methods share that file name and the
 * %ProgramData%\vsix\<target folder> location, so a change to either in one method has to be made
 * in the others. The metadata method has to run before the XML method for the manifest values to
 * appear in the document.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using ZetaLongPaths;
using Ionic.Zip;
using System.Text;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Linq;

namespace elements
{
    public class clsNextFastPackageVSIX: clsNextFastPackage
    {

        /// <summary>
        /// Builds the deploy document as one string and parses it at the end. Field values are
        /// concatenated as they are, so a value containing characters such as &amp; or &lt;
        /// produces text that LoadXml rejects, and that ends in the catch below.
        /// </summary>
        public override void CreateDeployXML()
        {

            // Each upload parameter is HTML-decoded before use. csTargetFolder names the subfolder
            // under %ProgramData%\vsix that the copy, the uninstall and both user tasks point to.
            string csTargetFolder          = clsString.DecodeFromHTML(UploadParameter0);
            string csDecodedTargetFileName = clsString.DecodeFromHTML(UploadParameter1);
            string csFriendlyAppName       = clsString.DecodeFromHTML(UploadParameter2);
            string csRegistryKeyName       = clsString.DecodeFromHTML(UploadParameter3);
            string csRelativeFolder        = clsString.DecodeFromHTML(UploadParameter4);
            string csArchitecture          = clsString.DecodeFromHTML(UploadParameter5);
            string csLicenseAgreement      = clsString.DecodeFromHTML(UploadParameter9);

            StringBuilder sbTemp = new StringBuilder();

            sbTemp.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sbTemp.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            sbTemp.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");

            sbTemp.AppendLine("<metadata>");
            sbTemp.AppendLine(" <productname>" + Product + "</productname>");
            sbTemp.AppendLine(" <productversion>" + Version + "</productversion>");
            sbTemp.AppendLine(" <productcode>" + UninstallKey + "</productcode>");            
            sbTemp.AppendLine(" <manufacturer>" + Manufacturer + "</manufacturer>");
            sbTemp.AppendLine(" <packager>fentatia</packager>");
            // Stamped with the local date at build time in year-month-day form, so builds from
            // identical inputs on different days differ here.
            sbTemp.AppendLine(" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            sbTemp.AppendLine(" <type>silent</type>");
            sbTemp.AppendLine(" <releaseversion>" + ReleaseName + "</releaseversion>");
            sbTemp.AppendLine(" <architecture>" + ArchitectureAsString + "</architecture>");
            // The x86 and x64 entries get the same folder. maininstallexe names the file that
            // CopyAllFilesFromUploadedToFinalZip writes into the package.
            sbTemp.AppendLine("    <maininstallfolderx86>%ProgramData%\\vsix\\" + csTargetFolder + "</maininstallfolderx86>");
            sbTemp.AppendLine("    <maininstallfolderx64>%ProgramData%\\vsix\\" + csTargetFolder + "</maininstallfolderx64>");
            sbTemp.AppendLine("    <maininstallexe>extension.vsix</maininstallexe>");

            // Languages is only emitted when it is not the empty string; a null value passes this
            // check and yields an empty languages element.
            if (Languages != "")
            {
                sbTemp.AppendLine("    <languages>" + Languages + "</languages>");
            }

            sbTemp.AppendLine("</metadata>");

            sbTemp.AppendLine("  <install>");
            sbTemp.AppendLine("    <tasks>");

            // Copies the packaged extension.vsix into the per-target folder and overwrites any
            // earlier copy. The userinstall task below installs from this path.
            sbTemp.AppendLine("<copyfile source=\"extension.vsix\" destination=\"%ProgramData%\\vsix\\" + csTargetFolder + "\\extension.vsix\" overwrite=\"true\" />");

            // All four values go under the uninstall key named by UninstallKey, which also fills
            // productcode. DisplayName joins product and version with a space, and SystemComponent
            // set to 1 keeps the entry out of the installed programs list.
            sbTemp.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"DisplayName\" value=\"" + Product + " " + Version + "\" type=\"REG_SZ\" />");
            sbTemp.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"DisplayVersion\" value=\"" + ReleaseName + "\" type=\"REG_SZ\" />");
            sbTemp.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"Publisher\" value=\"" + Manufacturer + "\" type=\"REG_SZ\" />");
            sbTemp.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");


            sbTemp.AppendLine("    </tasks>");
            sbTemp.AppendLine("  </install>");

            sbTemp.AppendLine("  <uninstall>");
            sbTemp.AppendLine("    <tasks>");
            // The machine-wide uninstall removes the folder and the whole uninstall key; the call
            // that removes the extension itself sits only in useruninstall.
            sbTemp.AppendLine("         <removefolder path=\"%ProgramData%\\vsix\\" + csTargetFolder + "\" />");
            sbTemp.AppendLine("         <removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\\\" />");
            sbTemp.AppendLine("    </tasks>");
            sbTemp.AppendLine("  </uninstall>");

            // Repair holds only an abort task with exit code 0.
            sbTemp.AppendLine("<repair>");
            sbTemp.AppendLine("<tasks>");
            sbTemp.AppendLine("<abort exitcode=\"0\" />");
            sbTemp.AppendLine("</tasks>");
            sbTemp.AppendLine("</repair>");

            sbTemp.AppendLine("<userinstall>");
            sbTemp.AppendLine("<tasks>");
            // Runs code.cmd under %ProgramFiles% with --install-extension and the full path of the
            // file copied by the install tasks.
            sbTemp.AppendLine("<execute path=\"%ProgramFiles%\\Microsoft VS Code\\bin\\code.cmd\">");
            sbTemp.AppendLine("<parameters>");
            sbTemp.AppendLine("<parameter>--install-extension</parameter>");
            sbTemp.AppendLine("<parameter>%ProgramData%\\vsix\\" + csTargetFolder + "\\extension.vsix</parameter>");
            sbTemp.AppendLine("</parameters>");
            sbTemp.AppendLine("</execute>");
            sbTemp.AppendLine("</tasks>");
            sbTemp.AppendLine("</userinstall>");

            sbTemp.AppendLine("<useruninstall>");
            sbTemp.AppendLine("<tasks>");
            sbTemp.AppendLine("<execute path=\"%ProgramFiles%\\Microsoft VS Code\\bin\\code.cmd\">");
            sbTemp.AppendLine("<parameters>");
            sbTemp.AppendLine("<parameter>--uninstall-extension</parameter>");
            // The same decoded target folder value that names the folder is passed as the argument
            // to --uninstall-extension.
            sbTemp.AppendLine("<parameter>" + csTargetFolder + "</parameter>");
            sbTemp.AppendLine("</parameters>");
            sbTemp.AppendLine("</execute>");
            sbTemp.AppendLine("</tasks>");
            sbTemp.AppendLine("</useruninstall>");

            sbTemp.AppendLine("</deploy>");

            try
            {

                // A new XmlDocument is assigned before parsing, so if LoadXml throws, the empty
                // catch leaves Deploy as an empty document rather than the previous one.
                Deploy = new XmlDocument();
                Deploy.LoadXml(sbTemp.ToString());

            }
            catch { }

        }

        /// <summary>
        /// Scans every file under ExtractedPath, in all subfolders, for extension.vsixmanifest
        /// (name compared case-insensitively) and reads its Metadata element in the 2011 vsx schema
        /// namespace. A manifest without Metadata throws before any field is set. One without
        /// Identity sets OriginalProduct and DescriptionEN, then throws at the version. When
        /// several manifests are found, each later one overwrites the earlier values.
        /// </summary>
        public override void ReadAllMetaDataFromInstallerFile()
        {

            // The architecture is not read from the manifest. It is always reported as x64 at the
            // end, even when the scan fails.
            string csArchitecture = "x64";
            clsString loString = new clsString();

            try
            {
                ZlpDirectoryInfo di = new ZlpDirectoryInfo(ExtractedPath);

                foreach (ZlpFileInfo fi in di.GetFiles("*",SearchOption.AllDirectories))
                {

                    if (fi.Name.ToLower() == "extension.vsixmanifest")
                    {

                        try
                        {
                            XNamespace ns = "http://schemas.microsoft.com/developer/vsx-schema/2011";
                            XElement extension = XDocument.Load(fi.FullName).Root.Element(ns + "Metadata");
                            XElement identifier = extension.Element(ns + "Identity");


                            // A missing DisplayName or Description gives an empty string. These
                            // values are trimmed, while the Identity attributes below are taken
                            // untrimmed.
                            OriginalProduct = extension.Element(ns + "DisplayName") != null ? extension.Element(ns + "DisplayName").Value.Trim() : "";
                            DescriptionEN = extension.Element(ns + "Description") != null ? extension.Element(ns + "Description").Value.Trim() : "";

                            ReleaseName = identifier.Attribute("Version")!=null?identifier.Attribute("Version").Value:"";

                            OriginalManufacturer = identifier.Attribute("Publisher") != null ? identifier.Attribute("Publisher").Value : "";

                            
                            // The manifest forms stay in the Original fields. Manufacturer and
                            // Product get the results of the clsString flatten helpers, and
                            // CreateDeployXML writes those results into the deploy document.
                            Manufacturer = clsString.FlattenManufacturer(OriginalManufacturer);
                            Product = clsString.FlattenProduct(OriginalProduct);

                        }
                        catch
                        {

                        }


                    }



                }



            }
            catch { }


            this.ArchitectureAsString = csArchitecture;

        }


        /// <summary>
        /// Fills FinalZipPath in two passes: first the files from the delivery setup zip, then the
        /// uploaded extension under the fixed name extension.vsix.
        /// </summary>
        public override void CopyAllFilesFromUploadedToFinalZip()
        {

            writeToLogFile("copyallfilesfromuploadedtozip", false);

            using (ZipFile zip = ZipFile.Read(this.DeliveriesSetupPath))
            {

                foreach (ZipEntry e in zip)
                {

                    // Entries whose name contains deploy.xml, in any case, are skipped. Every
                    // other entry is written under its bare file name into the root of
                    // FinalZipPath, so subfolders are flattened and same-named entries overwrite
                    // one another in zip order.
                    if (!e.FileName.ToLower().Contains("deploy.xml"))
                    {

                        try
                        {

                            writeToLogFile(@"adding file " + System.IO.Path.GetFileName(e.FileName), false);

                            // Extracts to memory and rewinds to the start before copying. A
                            // failure on one entry is caught, so the remaining entries are still
                            // written.
                            MemoryStream ms = new MemoryStream();
                            e.Extract(ms);
                            ms.Seek(0, SeekOrigin.Begin);
                            using (FileStream outStream = new FileStream(FinalZipPath + "\\" + System.IO.Path.GetFileName(e.FileName), FileMode.Create, FileAccess.Write))
                            {
                                ms.CopyTo(outStream);
                            }

                        }
                        catch { }

                    }


                }

            }



            // Every file under UploadedPath, in all subfolders, is copied to the same target with
            // overwrite on, so when several are present only the one copied last is kept. The
            // target name matches maininstallexe and the copyfile source in CreateDeployXML.
            ZlpDirectoryInfo di = new ZlpDirectoryInfo(this.UploadedPath);

            foreach (ZlpFileInfo fi in di.GetFiles("*", SearchOption.AllDirectories))
            {
                try
                {
                    ZetaLongPaths.ZlpIOHelper.CopyFile(fi.FullName, this.FinalZipPath + "\\extension.vsix", true);
                }
                catch { }
            }


        }



    }
}
