/*
 * Packages a Windows driver set. CopyAllFilesFromUploadedToFinalZip unpacks uploaded archives into
 * a pnp folder inside FinalZipPath and adds the delivery setup files. CreateDeployXML writes a
 * deploy document whose install tasks copy that pnp folder to a fixed local drivers folder and
 * register an uninstall entry. The uninstall key is a braced, upper-case GUID made once per
 * instance and reused for productcode and every registry task. ReadAllMetaDataFromInstallerFile
 * reads nothing from the files and only sets the architecture to x64.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using Ionic.Zip;
using System.Runtime.InteropServices;
using System.Text;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Xml;
using System.Xml.Serialization;

namespace elements
{
    public class clsNextFastPackageWindowsDriver: clsNextFastPackage
    {

        /// <summary>
        /// The default key is generated per instance: a GUID's 32 hex digits in 8-4-4-4-12 groups,
        /// upper-cased and wrapped in braces, 38 characters in all.
        /// </summary>
        private string csUninstallKey = "{"+Guid.NewGuid().ToString().ToUpper()+"}";

        /// <summary>
        /// The getter makes a new key only when the stored value is the empty string; a null passed
        /// to the setter is returned as null. Once made, the key stays fixed, so every read in
        /// CreateDeployXML names the same registry path.
        /// </summary>
        public override string UninstallKey
        {
            get
            {
                if (csUninstallKey == "")
                {
                    csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                }

                return csUninstallKey;

            }
            set
            {
                csUninstallKey = value;
            }
        }


        /// <summary>
        /// Builds a document shaped like the VSIX one, with type driver and no user install or
        /// uninstall sections, and parses the text into Deploy at the end.
        /// </summary>
        public override void CreateDeployXML()
        {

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
            sbTemp.AppendLine(" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            sbTemp.AppendLine(" <type>driver</type>");
            sbTemp.AppendLine(" <releaseversion>" + ReleaseName + "</releaseversion>");

            if (Languages != "")
            {
                sbTemp.AppendLine("    <languages>" + Languages + "</languages>");
            }

            sbTemp.AppendLine(" <architecture>" + ArchitectureAsString + "</architecture>");


            // Each main install entry is written only when its value is not the empty string; a
            // null value still passes the check and gives an empty element.
            if (MainInstallFolderx86!="")
            {
                sbTemp.AppendLine("    <maininstallfolderx86>" + MainInstallFolderx86 + "</maininstallfolderx86>");
            }

            if (MainInstallFolderx64 != "")
            {
                sbTemp.AppendLine("    <maininstallfolderx64>" + MainInstallFolderx64 + "</maininstallfolderx64>");
            }

            if (MainInstallExe != "")
            {
                sbTemp.AppendLine("    <maininstallexe>" + MainInstallExe + "</maininstallexe>");
            }

            sbTemp.AppendLine("</metadata>");

            sbTemp.AppendLine("  <install>");
            sbTemp.AppendLine("    <tasks>");
            // The setup.exe execute and setresolution samples are emitted inside XML comments, so
            // they reach the document as comments and run nothing unless uncommented there.
            sbTemp.AppendLine("<!-- Place any additional setup.exe to the root of this folder, i.E. chipset\\setup.exe -->");
            sbTemp.AppendLine("<!--");
            sbTemp.AppendLine("<execute path=\"chipset\\setup.exe\">");
            sbTemp.AppendLine("<parameters><parameter>-s</parameter></parameters>");
            sbTemp.AppendLine("</execute>");
            sbTemp.AppendLine("-->");
            sbTemp.AppendLine("<!-- <setresolution resolution=\"1280x1080\" /> -->");


            // The drivers folder is removed before the copy so that files from an earlier package
            // do not stay beside the new ones. The pnp source is the folder that
            // CopyAllFilesFromUploadedToFinalZip fills.
            sbTemp.AppendLine("<removefolder path=\"c:\\ASDCache\\drivers\" />");
            sbTemp.AppendLine("<copyfolder source=\"pnp\" destination=\"c:\\ASDCache\\drivers\" overwrite=\"true\" />");
            // DisplayName here joins manufacturer and product, whereas the VSIX package joins
            // product and version. SystemComponent set to 1 keeps the entry out of the installed
            // programs list.
            sbTemp.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"DisplayName\" value=\"" + Manufacturer + " " + Product + "\" type=\"REG_SZ\" />");
            sbTemp.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"DisplayVersion\" value=\"" + ReleaseName + "\" type=\"REG_SZ\" />");
            sbTemp.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"Publisher\" value=\"" + Manufacturer + "\" type=\"REG_SZ\" />");
            sbTemp.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");


            sbTemp.AppendLine("    </tasks>");
            sbTemp.AppendLine("  </install>");

            sbTemp.AppendLine("  <uninstall>");
            sbTemp.AppendLine("    <tasks>");
            // No uninstall task here removes anything besides this folder and the uninstall key.
            sbTemp.AppendLine("<removefolder path=\"c:\\ASDCache\\drivers\" />");
            sbTemp.AppendLine("<removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\\\" />");
            sbTemp.AppendLine("    </tasks>");
            sbTemp.AppendLine("  </uninstall>");


            sbTemp.AppendLine("<repair>");
            sbTemp.AppendLine("<tasks>");
            sbTemp.AppendLine("<abort exitcode=\"0\" />");
            sbTemp.AppendLine("</tasks>");
            sbTemp.AppendLine("</repair>");

            sbTemp.AppendLine("</deploy>");

            try
            {

                // Deploy is replaced before parsing, so a parse failure leaves it as an empty
                // document.
                Deploy = new XmlDocument();
                Deploy.LoadXml(sbTemp.ToString());

            }
            catch { }


        }


        /// <summary>
        /// Creates FinalZipPath\pnp, expands the uploaded archives into it, then copies the
        /// delivery setup files. Errors in the first two steps are caught so later steps still run,
        /// but reading the delivery zip is outside any try.
        /// </summary>
        public override void CopyAllFilesFromUploadedToFinalZip()
        {

            try
            {
                Directory.CreateDirectory(this.FinalZipPath + "\\pnp");
            }
            catch { }


            try
            {
                // Only files directly in UploadedPath are scanned, and of those only the ones
                // ending in .zip or .7z in any case; each is opened with the Ionic zip reader.
                foreach (string csItem in Directory.GetFiles(this.UploadedPath))
                {
                    if (csItem.ToLower().EndsWith(".zip") || csItem.ToLower().EndsWith(".7z"))
                    {


                        try
                        {
                            string csPnpFolder = System.IO.Path.GetFullPath(this.FinalZipPath + "\\pnp");
                            // A separator is appended so that a sibling folder such as pnp2 cannot
                            // match the prefix.
                            string csPnpPrefix = csPnpFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;

                            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile(csItem))
                            {
                                foreach (Ionic.Zip.ZipEntry entry in zip)
                                {
                                    // Each entry's target is resolved to a full path and skipped
                                    // unless it lies under the pnp folder. For example, with the
                                    // folder C:\out\pnp, entry a\b.inf resolves to
                                    // C:\out\pnp\a\b.inf and is extracted, while ..\b.inf resolves
                                    // to C:\out\b.inf and is skipped.
                                    string csEntryTarget = System.IO.Path.GetFullPath(System.IO.Path.Combine(csPnpFolder, entry.FileName));

                                    if (!csEntryTarget.StartsWith(csPnpPrefix, StringComparison.OrdinalIgnoreCase))
                                    {
                                        continue;
                                    }

                                    // Entries keep their folder paths below pnp and overwrite
                                    // existing files without prompting.
                                    entry.Extract(csPnpFolder, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                                }
                            }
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
            



            // Same delivery copy as the VSIX package. Entries containing deploy.xml are skipped,
            // the rest are flattened to bare file names in the root of FinalZipPath, and a failure
            // on one entry does not stop the others.
            using (ZipFile zip = ZipFile.Read(this.DeliveriesSetupPath))
            {
                foreach (ZipEntry e in zip)
                {
                    if (!e.FileName.ToLower().Contains("deploy.xml"))
                    {

                        try
                        {

                            writeToLogFile(@"adding file " + System.IO.Path.GetFileName(e.FileName), false);
                            MemoryStream ms = new MemoryStream();
                            e.Extract(ms);
                            ms.Seek(0, SeekOrigin.Begin);
                            using (FileStream outStream = new FileStream(this.FinalZipPath + "\\" + System.IO.Path.GetFileName(e.FileName), FileMode.Create, FileAccess.Write))
                            {
                                ms.CopyTo(outStream);
                            }
                        }
                        catch { }
                    }
                }
            }


        }


        /// <summary>
        /// No installer file is read. The architecture is set to x64 and the other metadata fields
        /// keep whatever values they already hold.
        /// </summary>
        public override void ReadAllMetaDataFromInstallerFile()
        {
            this.Architecture = clsNextFastPackage.ArchitectureType.x64;
        }


    }
}
