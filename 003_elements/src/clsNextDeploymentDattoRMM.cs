/*
 * Builds the deployment package in the package's deploy folder from the fields of NextFastPackage;
 * the parameter table is not read. It writes an XML component description and a one-line
 * PowerShell start command into DeployPath. It then scans that folder and removes the sized PNG
 * variants, keeping the 128 variant as icon.png. DeployPath must already exist and hold the
 * package files, because every write and scan goes straight to that folder.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Web;
using Newtonsoft.Json;
using System.IO;
using System.Text;

namespace elements
{
    public class clsNextDeploymentDattoRMM : clsNextDeployment
    {
        public override void AddDeploymentFiles(DataTable loParameterTable)
        {
            StringBuilder loStringBuilder = new StringBuilder();
            string sManufacturer = this.NextFastPackage.Manufacturer;
            string sProduct = this.NextFastPackage.Product;
            string sArchitecture = this.NextFastPackage.ArchitectureAsString;
            string sReleaseName = this.NextFastPackage.ReleaseName;
            string sVersion = this.NextFastPackage.Version;
            string sDescription = this.NextFastPackage.DescriptionDE;
            loStringBuilder.AppendLine("<component info='CentraStage Component'>");
            loStringBuilder.AppendLine("  <general>");
            // The name joins four fields with single spaces, e.g. Manufacturer "Acme", Product
            // "Tool", Version "2.1", ReleaseName "R1" gives "Acme Tool 2.1 R1". Values are
            // inserted as-is, with no XML escaping.
            loStringBuilder.AppendLine("    <name>" + sManufacturer + " " + sProduct + " " + sVersion + " " + sReleaseName + "</name>");
            loStringBuilder.AppendLine("    <category>applications</category>");
            loStringBuilder.AppendLine("    <description>" + sDescription + "</description>");
            // A fresh GUID is made on every call, so each rebuild gets a different uid. The
            // default ToString format has no braces, so the Replace calls leave it as is.
            loStringBuilder.AppendLine("    <uid>" + System.Guid.NewGuid().ToString().Replace("{", "").Replace("}", "") + "</uid>");
            loStringBuilder.AppendLine("    <version>5</version>");
            loStringBuilder.AppendLine("    <timeout>3600</timeout>");
            loStringBuilder.AppendLine("    <securityLevel>5</securityLevel>");
            loStringBuilder.AppendLine("    <installType>powershell</installType>");
            loStringBuilder.AppendLine("    <uninstallType />");
            loStringBuilder.AppendLine("  </general>");
            loStringBuilder.AppendLine("</component>");
            string sPath = this.NextFastPackage.DeployPath + "\\";
            // UTF8Encoding(false) emits no byte order mark, so both files begin directly with
            // their text.
            var utf8encoded = new UTF8Encoding(false);
            byte[] tagData = utf8encoded.GetBytes(loStringBuilder.ToString());
            File.WriteAllBytes(sPath + "\\resource.xml", tagData);

            loStringBuilder = new StringBuilder();
            // The executable path is relative, so it resolves against the working directory the
            // script runs in.
            loStringBuilder.AppendLine("Start-Process \".\\Deliveries_Setup.exe\" -ArgumentList \"TYPE=I\"");
            byte[] bytes = utf8encoded.GetBytes(loStringBuilder.ToString());
            File.WriteAllBytes(sPath + "\\command.bat", bytes);

            // GetFiles returns full paths and takes its snapshot after the two files above are
            // written; their names match none of the suffixes below.
            string[] saFiles = Directory.GetFiles(sPath);
            foreach (string sFilename in saFiles)
            {
                // Each size variant is deleted on its own. The empty catch means a file that
                // cannot be deleted is left in place without error.
                if (sFilename.EndsWith("_main.png"))
                {
                    try
                    {
                        File.Delete(sFilename);
                    }
                    catch { }
                }
                if (sFilename.EndsWith("_256.png"))
                {
                    try
                    {
                        File.Delete(sFilename);
                    }
                    catch { }
                }
                if (sFilename.EndsWith("_64.png"))
                {
                    try
                    {
                        File.Delete(sFilename);
                    }
                    catch { }
                }
                if (sFilename.EndsWith("_48.png"))
                {
                    try
                    {
                        File.Delete(sFilename);
                    }
                    catch { }
                }
                if (sFilename.EndsWith("_32.png"))
                {
                    try
                    {
                        File.Delete(sFilename);
                    }
                    catch { }
                }
                if (sFilename.EndsWith("_16.png"))
                {
                    try
                    {
                        File.Delete(sFilename);
                    }
                    catch { }
                }
                // The 128 variant is copied over any existing icon.png before it is deleted; if
                // several files match, the last one processed wins. A failed copy is not caught
                // and ends the method.
                if (sFilename.EndsWith("_128.png"))
                {
                    File.Copy(sFilename, sPath + "\\icon.png", true);
                    try
                    {
                        File.Delete(sFilename);
                    }
                    catch { }
                }
            }
        }
    }
}
