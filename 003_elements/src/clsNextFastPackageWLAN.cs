/*
 * Packages a wireless network profile for deployment. ReadAllMetaDataFromInstallerFile takes the
 * profile name from the uploaded XML files and sets Product, UploadParameter0 and fixed values for
 * manufacturer, release and architecture. CreateDeployXML reads those properties into the deploy
 * document held in Deploy, so the metadata must be read first. The document adds the profile with
 * netsh and writes an Uninstall registry entry under UninstallKey. On uninstall it deletes both,
 * and its repair section aborts with exit code 0.
 */
using System;
using System.Security;
using System.Text;
using System.Xml;

using WelraNex;


namespace elements
{
    public class clsNextFastPackageWLAN : clsNextFastPackage
    {
        /// <summary>
        /// The getter makes a new braced upper-case GUID whenever the stored key is the empty
        /// string, so assigning "" gives a fresh key on the next read. CreateDeployXML reads it
        /// several times, and install and uninstall must name the same key, so it must not change
        /// in between.
        /// </summary>
        public override string UninstallKey
        {
            get
            { 
                if (csUninstallKey=="")
                {
                    csUninstallKey= "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                }
                return csUninstallKey;
            }
            set
            {
                csUninstallKey = value;
            }
        }

        /// <summary>
        /// Starting from its own GUID gives each package instance a distinct key without any setter
        /// call.
        /// </summary>
        private string csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";

        /// <summary>
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, quote and apostrophe, so the value
        /// can sit in element text or in a double-quoted attribute; null becomes an empty string.
        /// </summary>
        private static string XmlText(string lsValue)
        {
            return SecurityElement.Escape(lsValue ?? "");
        }

        /// <summary>
        /// XML comments may not contain a double hyphen, and one Replace is not enough. On "---"
        /// the first pass yields "- --", which still holds a pair, and the second pass gives "- -
        /// -".
        /// </summary>
        private static string XmlComment(string lsValue)
        {
            string lsText = XmlText(lsValue);
            while (lsText.Contains("--"))
            {
                lsText = lsText.Replace("--", "- -");
            }
            return lsText;
        }

        public override void CreateDeployXML()
        {
            StringBuilder sbXML = new StringBuilder();

            sbXML.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sbXML.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            sbXML.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            sbXML.AppendLine("<metadata>");
            sbXML.AppendLine(" <productname>" + XmlText(this.Product) + "</productname>");
            sbXML.AppendLine(" <productversion>" + XmlText(this.Version) + "</productversion>");
            sbXML.AppendLine(" <productcode>" + XmlText(this.UninstallKey) + "</productcode>");
            sbXML.AppendLine(" <manufacturer>" + XmlText(this.Manufacturer) + "</manufacturer>");
            sbXML.AppendLine(" <packager>fentatia</packager>");
            sbXML.AppendLine(" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            sbXML.AppendLine(" <type>wlan</type>");
            sbXML.AppendLine(" <releaseversion>" + XmlText(this.ReleaseName) + "</releaseversion>");
            sbXML.AppendLine(" <architecture>" + XmlText(this.ArchitectureAsString) + "</architecture>");
             sbXML.AppendLine("</metadata>");

            sbXML.AppendLine("  <install>");
            sbXML.AppendLine("    <tasks>");
            // The profile name appears here only inside a comment. The install command below
            // refers to the profile by its uploaded file name instead.
            sbXML.AppendLine("<!-- " + XmlComment(this.UploadParameter0) + " -->");

            // The install step reads the uploaded profile, which the package carries under its
            // uploaded file name.
            string lsInsertCommand =  "wlan add profile \"" + XmlText(System.IO.Path.GetFileName(this.UploadedMainFile)) + "\" user=all";
            sbXML.AppendLine("        <execute path=\"netsh.exe\">");
            sbXML.AppendLine("         <parameters>");
            sbXML.AppendLine("           <parameter>" + lsInsertCommand + "</parameter>");
            sbXML.AppendLine("         </parameters>");
            sbXML.AppendLine("        </execute>");

            // DisplayName joins manufacturer and product with a space, for example "WLan Profile"
            // followed by the profile name read from the upload.
            sbXML.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + XmlText(UninstallKey) + "\" name=\"DisplayName\" value=\"" + XmlText(Manufacturer + " " + Product) + "\" type=\"REG_SZ\" />");
            sbXML.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + XmlText(UninstallKey) + "\" name=\"DisplayVersion\" value=\"" + XmlText(ReleaseName) + "\" type=\"REG_SZ\" />");
            sbXML.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + XmlText(UninstallKey) + "\" name=\"Publisher\" value=\"" + XmlText(Manufacturer) + "\" type=\"REG_SZ\" />");
            sbXML.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + XmlText(UninstallKey) + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");

            sbXML.AppendLine("    </tasks>");
            sbXML.AppendLine("  </install>");
            sbXML.AppendLine("  <uninstall>");
            sbXML.AppendLine("    <tasks>");

            sbXML.AppendLine("        <execute path=\"netsh.exe\">");
            sbXML.AppendLine("         <parameters>");
            // The profile is deleted by the name in UploadParameter0, so that value has to match
            // the name inside the profile file that install added.
            sbXML.AppendLine("           <parameter>wlan delete profile name=\"" + XmlText(UploadParameter0) + "\"</parameter>");
            sbXML.AppendLine("         </parameters>");
            sbXML.AppendLine("        </execute>");
            sbXML.AppendLine("         <removeregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + XmlText(UninstallKey) + "\\\" />");
            
            sbXML.AppendLine("    </tasks>");
            sbXML.AppendLine("  </uninstall>");
            sbXML.AppendLine("<repair>");
            sbXML.AppendLine("<tasks>");
            sbXML.AppendLine("<abort exitcode=\"0\" />");
            sbXML.AppendLine("</tasks>");
            sbXML.AppendLine("</repair>");
            sbXML.AppendLine("</deploy>");
            // Deploy is replaced by an empty document before parsing. If LoadXml throws, the
            // exception is dropped and Deploy stays empty rather than keeping an earlier document.
            try
            {
                Deploy = new XmlDocument();
                Deploy.LoadXml(sbXML.ToString());
            }
            catch
            {
            }
        }

        public override void ReadAllMetaDataFromInstallerFile()
        {
            clsString localstringX = new clsString();
            string lsWLanProfileName = "Unknown WLan";

            // Each XML file in the upload folder overwrites the name. With several files the last
            // one enumerated decides, and with none the default name stays.
            foreach (string strFile in System.IO.Directory.GetFiles(this.UploadedPath, "*.xml"))
            {
                string lsXml = System.IO.File.ReadAllText(strFile);
                lsWLanProfileName = localstringX.FindBetween(lsXml, "<name>", "</name>");
            }

            this.Manufacturer = "WLan Profile";
            this.Product = lsWLanProfileName;
            this.ReleaseName = "1.0.0.0";
            this.ArchitectureAsString = "x86";
            // The same name feeds Product and UploadParameter0, which the uninstall step uses to
            // delete the profile.
            this.UploadParameter0 = lsWLanProfileName;
        }
    }
}
