/*
 * Builds a winget singleton manifest as YAML text and writes it to install.yaml in the package's
 * deploy folder. Version, publisher, name and description come from NextFastPackage, while the
 * identifier, license, installer location and hashes stay fixed strings.
 */
using System.Text;
using TracesAndDeliveries;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.IO.Compression;
using System.IO.IsolatedStorage;
using System.Data;
using System.Net.Http;
using elements;
using System.Net.Http.Headers;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Policy;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using System.Security.Claims;
using System.Data.Odbc;
using System.Security;
using System.Runtime.ConstrainedExecution;

namespace elements
{
    /// <summary>
    /// Helper class for creating deployment files for winget
    /// </summary>
    public class clsNextDeploymentWinGet : clsNextDeployment
    {
        /// <summary>
        /// loParameterTable is not read here, so every value comes from NextFastPackage or the
        /// literals below.
        /// </summary>
        public override void AddDeploymentFiles(DataTable loParameterTable)
        {

            clsNextDeployment.writeToLogFile("nextdeployment: addfiles for winget", false);

            // fill object with values
            var winget = new StringBuilder();
            winget.AppendLine("PackageIdentifier: Microsoft.WindowsTerminal");
            winget.AppendLine("PackageVersion: " + NextFastPackage.ReleaseName);
            winget.AppendLine("PackageLocale: " + "en-US");
            winget.AppendLine("Publisher: " + NextFastPackage.Manufacturer);
            winget.AppendLine("PackageName: " + NextFastPackage.Product);
            winget.AppendLine("License: " + "MIT");
            winget.AppendLine("ShortDescription: " + NextFastPackage.DescriptionEN);
            // Indentation carries the structure: the dash opens a list item under Installers, and
            // the following lines indented by three spaces belong to that same item.
            winget.AppendLine("Installers: ");
            winget.AppendLine(" - Architecture: " + NextFastPackage.Product);
            winget.AppendLine("   InstallerType: msix");
            winget.AppendLine("   InstallerUrl: https://github.com/microsoft/terminal/releases/download/v1.6.10571.0/Microsoft.WindowsTerminal_1.6.10571.0_8wekyb3d8bbwe.msixbundle");
            winget.AppendLine("   InstallerSha256: 092aa89b1881e058d31b1a8d88f31bb298b5810afbba25c5cb341cfa4904d843");
            winget.AppendLine("   SignatureSha256: e53f48473621390c8243ada6345826af7c713cf1f4bbbf0d030599d1e4c175ee");
            // Singleton means identity, metadata and installers all sit in this one file.
            winget.AppendLine("ManifestType: singleton");
            winget.AppendLine("ManifestVersion: 1.0.0");

            // Encoding.UTF8.GetBytes adds no byte order mark, so the file starts directly with
            // YAML text, and WriteAllBytes replaces any existing install.yaml.
            byte[] bytes = Encoding.UTF8.GetBytes(winget.ToString());
            File.WriteAllBytes(NextFastPackage.DeployPath + "\\install.yaml", bytes);
        }
    }
}
