/*
 * Builds a script-type package whose only install work is to remove software already on the
 * machine, matched by display name, upgrade code or product code taken from the upload parameters.
 * CreateDeployXML fills Deploy with that task list, while uninstall and repair just abort with
 * exit code 0. CopyAllFilesFromUploadedToFinalZip copies the uploaded archive's other files flat
 * into FinalZipPath, and ReadAllMetaDataFromInstallerFile does nothing.
 */
using WelraNex;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;

namespace elements
{
    public class clsNextFastPackageUninstallSoftware : clsNextFastPackage
    {
        public override void CreateDeployXML()
        {
            StringBuilder DeployXML = new StringBuilder();
            DeployXML.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            DeployXML.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            DeployXML.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            DeployXML.AppendLine("<metadata>");
            DeployXML.AppendLine(" <productname>" + this.Product + "</productname>");
            DeployXML.AppendLine(" <productversion>" + "1.0.0.0" + "</productversion>");
            DeployXML.AppendLine(" <productcode>" + this.UninstallKey + "</productcode>");
            DeployXML.AppendLine(" <manufacturer>" + this.Manufacturer + "</manufacturer>");
            DeployXML.AppendLine(" <packager>fentatia</packager>");
            DeployXML.AppendLine(" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            DeployXML.AppendLine(" <type>script</type>");
            DeployXML.AppendLine(" <releaseversion>" + this.ReleaseName + "</releaseversion>");
            DeployXML.AppendLine("</metadata>");
            DeployXML.AppendLine("  <install>");
            DeployXML.AppendLine("    <tasks>");
            // One removal task is written per non-empty parameter, in this order: 0 by display
            // name, 1 by upgrade code, 2 by product code, 3 by display name. Values are decoded
            // and then escaped with SecurityElement.Escape, which also turns ' into &apos;, so a
            // name like It's Editor stays inside the single-quoted attribute.
            if (this.UploadParameter0 != "")
                DeployXML.AppendLine("    <removeexistingsoftware value='" + SecurityElement.Escape(clsString.DecodeFromHTML(this.UploadParameter0)) + "' uninstalltype='displayname' />");
            if (this.UploadParameter1 != "")
                DeployXML.AppendLine("    <removeexistingsoftware value='" + SecurityElement.Escape(clsString.DecodeFromHTML(this.UploadParameter1)) + "' uninstalltype='upgradecode' />");
            if (this.UploadParameter2 != "")
                DeployXML.AppendLine("    <removeexistingsoftware value='" + SecurityElement.Escape(clsString.DecodeFromHTML(this.UploadParameter2)) + "' uninstalltype='productcode' />");
            if (this.UploadParameter3 != "")
                DeployXML.AppendLine("    <removeexistingsoftware value='" + SecurityElement.Escape(clsString.DecodeFromHTML(this.UploadParameter3)) + "' uninstalltype='displayname' />");
            DeployXML.AppendLine("    </tasks>");
            DeployXML.AppendLine("  </install>");
            DeployXML.AppendLine("  <uninstall>");
            DeployXML.AppendLine("    <tasks>");
            // Uninstall and repair only abort with exit code 0, so removing this package does not
            // bring back the software it removed.
            DeployXML.AppendLine("<abort exitcode=\"0\" />");
            DeployXML.AppendLine("    </tasks>");
            DeployXML.AppendLine("  </uninstall>");
            DeployXML.AppendLine("<repair>");
            DeployXML.AppendLine("<tasks>");
            DeployXML.AppendLine("<abort exitcode=\"0\" />");
            DeployXML.AppendLine("</tasks>");
            DeployXML.AppendLine("</repair>");
            DeployXML.AppendLine("</deploy>");

            // If the text fails to parse, the exception is swallowed and Deploy stays a new, empty
            // XmlDocument.
            try
            {
                this.Deploy = new System.Xml.XmlDocument();
                this.Deploy.LoadXml(DeployXML.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Empty override: nothing is read and no property changes.
        /// </summary>
        public override void ReadAllMetaDataFromInstallerFile()
        {
            
        }

        /// <summary>
        /// Every archive entry whose name does not contain "deploy.xml" (in any case) is written to
        /// FinalZipPath by file name only. Folders are flattened, duplicates overwrite each other,
        /// and a failing entry is skipped silently.
        /// </summary>
        public override void CopyAllFilesFromUploadedToFinalZip()
        {
            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(this.DeliveriesSetupPath))
            {
                foreach (var entry in zip)
                {
                    if (!entry.FileName.ToLower().Contains("deploy.xml"))
                    {
                        try
                        {
                            clsNextFastPackage.writeToLogFile("adding file " + Path.GetFileName(entry.FileName), false);
                            using (MemoryStream memoryStream = new MemoryStream())
                            {
                                entry.Extract(memoryStream);
                                memoryStream.Seek(0, SeekOrigin.Begin);

                                using (FileStream fileStream = new FileStream(this.FinalZipPath + "\\" + Path.GetFileName(entry.FileName), FileMode.Create, FileAccess.Write))
                                {
                                    memoryStream.CopyTo(fileStream);
                                }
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
}
