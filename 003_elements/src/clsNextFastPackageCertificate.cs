/*
 * Builds a deploy XML that imports a certificate with certutil.exe on install and removes it again
 * on uninstall. ReadAllMetaDataFromInstallerFile loads UploadedMainFile as an X509 certificate. It
 * fills Product and Manufacturer from the issuer and DMGLabel from the serial number, and sets a
 * new UninstallKey and fixed version values. CreateDeployXML reads those properties plus
 * UploadParameter0 (target store) and UploadParameter1 (password) to write metadata, install and
 * uninstall tasks and a repair section that aborts with code 0, then loads the text into Deploy.
 * Metadata must be read first, because the uninstall command and the registry entries depend on
 * it.
 */
using System;
using System.Text;

namespace elements
{
    public class clsNextFastPackageCertificate : clsNextFastPackage
    {
        /// <summary>
        /// Braced, upper-case GUID per instance, used both as productcode and as the Uninstall
        /// registry subkey. ReadDataFromCertificate replaces it with another new one.
        /// </summary>
        private string csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
        public override string UninstallKey
        {
            get
            {
                if (this.csUninstallKey == "")
                {
                    this.csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                }

                return this.csUninstallKey;
            }
            set
            {
                this.csUninstallKey = value;
            }
        }

        public override void CreateDeployXML()
        {
            System.Text.StringBuilder zsbOutput = new System.Text.StringBuilder();
            zsbOutput.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            zsbOutput.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            zsbOutput.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            zsbOutput.AppendLine("<metadata>");
            // Free-text values go through SecurityElement.Escape so that characters like & or < do
            // not break the XML. The key, architecture, languages and folder values are written as
            // they are.
            zsbOutput.AppendLine(" <productname>" + System.Security.SecurityElement.Escape(this.Product) + "</productname>");
            zsbOutput.AppendLine(" <productversion>" + System.Security.SecurityElement.Escape(this.Version) + "</productversion>");
            zsbOutput.AppendLine(" <productcode>" + this.UninstallKey + "</productcode>");
            zsbOutput.AppendLine(" <manufacturer>" + System.Security.SecurityElement.Escape(this.Manufacturer) + "</manufacturer>");
            zsbOutput.AppendLine(" <packager>" + "fentatia" + "</packager>");
            zsbOutput.AppendLine(" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            zsbOutput.AppendLine(" <type>certificate</type>");
            zsbOutput.AppendLine(" <releaseversion>" + System.Security.SecurityElement.Escape(this.ReleaseName) + "</releaseversion>");
            // Optional elements are written only when their property is non-empty.
            if (this.Languages != "") zsbOutput.AppendLine("    <languages>" + this.Languages + "</languages>");
            zsbOutput.AppendLine(" <architecture>" + this.ArchitectureAsString + "</architecture>");
            if (this.MainInstallFolderx86 != "") zsbOutput.AppendLine("    <maininstallfolderx86>" + this.MainInstallFolderx86 + "</maininstallfolderx86>");
            if (this.MainInstallFolderx64 != "") zsbOutput.AppendLine("    <maininstallfolderx64>" + this.MainInstallFolderx64 + "</maininstallfolderx64>");
            if (this.MainInstallExe != "") zsbOutput.AppendLine("    <maininstallexe>" + this.MainInstallExe + "</maininstallexe>");
            zsbOutput.AppendLine("</metadata>");
            zsbOutput.AppendLine("  <install>");
            zsbOutput.AppendLine("    <tasks>");
            string zsCommandLine = "";
            // The extension, compared case-insensitively, picks the certutil verb: .p12 and .pfx
            // use -importPFX, anything else uses -addstore. For a PFX a command is built only when
            // UploadParameter1 holds a password; without one the command line stays empty.
            if (this.UploadedMainFile.ToLower().EndsWith(".p12") || this.UploadedMainFile.ToLower().EndsWith(".pfx"))
            {
                if (UploadParameter1 != "")
                {
                    zsCommandLine = "-importPFX \"TrustedPublisher\" \"" + System.IO.Path.GetFileName(this.UploadedMainFile) + "\"";

                    switch (UploadParameter0)
                    {
                        case "Root":
                            zsCommandLine = "-importPFX \"Root\" \"" + System.IO.Path.GetFileName(this.UploadedMainFile) + "\"";
                            break;
                        case "CA":
                            zsCommandLine = "-importPFX \"CA\" \"" + System.IO.Path.GetFileName(this.UploadedMainFile) + "\"";
                            break;
                    }
                }
            }
            else
            {
                zsCommandLine = "-addstore \"TrustedPublisher\" \"" + System.IO.Path.GetFileName(this.UploadedMainFile) + "\"";

                switch (UploadParameter0)
                {
                    case "Root":
                        zsCommandLine = "-addstore \"Root\" \"" + System.IO.Path.GetFileName(this.UploadedMainFile) + "\"";
                        break;
                    case "CA":
                        zsCommandLine = "-addstore \"CA\" \"" + System.IO.Path.GetFileName(this.UploadedMainFile) + "\"";
                        break;

                }
            }

            // With a password, -p "%password%" is put in front, giving for example -p "%password%"
            // -importPFX "CA" "corp.pfx". The placeholder name matches the var of the
            // setsecretvariable task written next.
            if (UploadParameter1 != "") zsCommandLine = "-p \"%password%\" " + zsCommandLine;
            if (UploadParameter1 != "")
            {

                // The password is written only as the result of clsString.StringEncode, called
                // with UninstallKey as its second argument and wrapped in square brackets.
                zsbOutput.AppendLine("       <setsecretvariable var=\"password\" value=\"[" + clsString.StringEncode(this.UploadParameter1, this.UninstallKey) + "]\" />");
            }
            zsbOutput.AppendLine("        <execute path=\"certutil.exe\">");
            zsbOutput.AppendLine("         <parameters>");
            // Escape turns the quotes into &quot;, and the XML parser turns them back into plain
            // quotes in the parameter value.
            zsbOutput.AppendLine("           <parameter>" + System.Security.SecurityElement.Escape(zsCommandLine) + "</parameter>");
            zsbOutput.AppendLine("         </parameters>");
            zsbOutput.AppendLine("        </execute>");

            // These four entries create an Uninstall key under HKLM named by UninstallKey.
            // SystemComponent=1 keeps the entry out of the installed programs list that Windows
            // shows.
            zsbOutput.AppendLine("         <addregkey path=\"HKLM\\" + "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"DisplayName\" value=\"" + System.Security.SecurityElement.Escape(this.Manufacturer + " " + this.Product) + "\" type=\"REG_SZ\" />");
            zsbOutput.AppendLine("         <addregkey path=\"HKLM\\" + "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"DisplayVersion\" value=\"" + System.Security.SecurityElement.Escape(this.ReleaseName) + "\" type=\"REG_SZ\" />");
            zsbOutput.AppendLine("         <addregkey path=\"HKLM\\" + "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"Publisher\" value=\"" + System.Security.SecurityElement.Escape(this.Manufacturer) + "\" type=\"REG_SZ\" />");
            zsbOutput.AppendLine("         <addregkey path=\"HKLM\\" + "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");
            zsbOutput.AppendLine("    </tasks>");
            zsbOutput.AppendLine("  </install>");
            zsbOutput.AppendLine("  <uninstall>");
            zsbOutput.AppendLine("    <tasks>");
            zsbOutput.AppendLine("        <execute path=\"certutil.exe\">");
            zsbOutput.AppendLine("         <parameters>");
            // Uninstall deletes from the TrustedPublisher store by DMGLabel, which
            // ReadDataFromCertificate sets to the certificate's serial number. The quotes are
            // written already escaped as &quot; because this fixed text is not passed through
            // Escape.
            zsbOutput.AppendLine("           <parameter>-delstore &quot;TrustedPublisher&quot; &quot;" + System.Security.SecurityElement.Escape(this.DMGLabel) + "&quot;</parameter>");
            zsbOutput.AppendLine("         </parameters>");
            zsbOutput.AppendLine("        </execute>");
            // Removes the whole Uninstall subkey written during install, found by the same
            // UninstallKey.
            zsbOutput.AppendLine("         <removeregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + this.UninstallKey + "\\\" />");


            zsbOutput.AppendLine("    </tasks>");
            zsbOutput.AppendLine("  </uninstall>");
            zsbOutput.AppendLine("<repair>");
            zsbOutput.AppendLine("<tasks>");
            zsbOutput.AppendLine("<abort exitcode=\"0\" />");
            zsbOutput.AppendLine("</tasks>");
            zsbOutput.AppendLine("</repair>");
            zsbOutput.AppendLine("</deploy>");
            // The generated text is logged before parsing, so it can be inspected when LoadXml
            // fails.
            writeToLogFile("certificate is " + zsbOutput.ToString(), false);
            try
            {
                // Deploy is replaced with a new document first. If LoadXml throws, the exception
                // is swallowed and Deploy stays empty.
                this.Deploy = new System.Xml.XmlDocument();


                this.Deploy.LoadXml(zsbOutput.ToString());
            }
            catch { }
        }



        public override void ReadAllMetaDataFromInstallerFile()
        {
            // Metadata comes only from the uploaded certificate file.
            ReadDataFromCertificate(UploadedMainFile);
        }


        private void ReadDataFromCertificate(string lsExeFile)
        {
            // The X509Certificate2 constructor parses the file and throws if it cannot read it as
            // a certificate; nothing here catches that.
            var plainTextCertificate =
           new System.Security.Cryptography.X509Certificates.X509Certificate2(lsExeFile);

            // The issuer loses every '=', space and comma; for example "CN=Example Root CA,
            // O=Example" becomes "CNExampleRootCAOExample".
            Product = plainTextCertificate.Issuer.ToString().Replace("=", "").Replace(" ", "").Replace(",", "");

            // Everything from the first "http" onward is cut, so an issuer that contains a URL
            // keeps only the text before it.
            if (Product.Contains("http"))
            {
                try {  Product = Product.Substring(0, Product.IndexOf("http")); } catch { }
            }
            DMGLabel = plainTextCertificate.SerialNumber;
            // A new key per read gives every package built from a fresh read its own productcode
            // and registry subkey.
            UninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
            // Manufacturer gets the same flattened issuer text as Product.
            Manufacturer = plainTextCertificate.Issuer.ToString().Replace("=", "").Replace(" ", "").Replace(",", "");
            if (Manufacturer.Contains("http"))
            {
                try { Manufacturer = Manufacturer.Substring(0, Manufacturer.IndexOf("http")); } catch { }
            }
            // The certificate supplies no product version here, so fixed values are used.
            Version = "1";
            ReleaseName = "1.0.0";
            Architecture = ArchitectureType.x86;
        }

    }
}
