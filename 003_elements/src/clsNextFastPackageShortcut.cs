/*
 * Builds a deployment package that places a Windows shortcut: a .lnk to a program, a .url internet
 * shortcut, or a machine-wide favorite that is copied into each user's Favorites folder.
 * CreateDeployXML decodes and XML-escapes the upload parameters and picks a shortcut kind and a
 * target folder from them. It then emits install, uninstall, repair, optional per-user and
 * configuration sections into Deploy. CopyAllFilesFromUploadedToFinalZip fills FinalZipPath with
 * the uploaded files plus the favicon.ico and, for favorites, the AS_uninstall.vbs that the
 * generated XML refers to by name. Both methods embed UninstallKey, so one instance's key ties
 * together the uninstall registry entry, the Active Setup keys and the removal script.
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
    public class clsNextFastPackageShortcut : clsNextFastPackage
    {
        /// <summary>
        /// Per-instance key of the form {XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX} with uppercase hex,
        /// generated once when the object is built, so repeated reads return the same value until
        /// the setter replaces it.
        /// </summary>
        private string csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";

        public override string UninstallKey
        {
            get
            {
                // Only an empty string triggers a fresh GUID; a null assigned through the setter
                // is returned as null, because null does not equal "".
                if (csUninstallKey == "")
                {
                    csUninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                }

                return this.csUninstallKey;
            }
            set
            {
                this.csUninstallKey = value;
            }
        }







        /// <summary>
        /// Assembles the deploy document as text in a StringBuilder and parses it into Deploy at
        /// the end; every section below reads the Type and Path worked out in the first steps.
        /// </summary>
        public override void CreateDeployXML()
        {
            // Each parameter is decoded with clsString.DecodeFromHTML and then passed through
            // SecurityElement.Escape, so &, <, > and quotes become entities that can sit inside
            // the XML attributes below. From their later uses: 1 is the shortcut name, 3 the URL
            // or arguments, 0 the shortcut target, 4 an optional subfolder, 5 can disable the
            // icon, and 9 is only echoed.
            string UploadParameter0D = SecurityElement.Escape(clsString.DecodeFromHTML(this.UploadParameter0));
            string UploadParameter1D = SecurityElement.Escape(clsString.DecodeFromHTML(this.UploadParameter1));
            string UploadParameter2D = SecurityElement.Escape(clsString.DecodeFromHTML(this.UploadParameter2)); //Verzeichnis
            string UploadParameter3D = SecurityElement.Escape(clsString.DecodeFromHTML(this.UploadParameter3));
            string UploadParameter4D = SecurityElement.Escape(clsString.DecodeFromHTML(this.UploadParameter4)); //SubFolder
            string UploadParameter5D = SecurityElement.Escape(clsString.DecodeFromHTML(this.UploadParameter5));
            string UploadParameter9D = SecurityElement.Escape(clsString.DecodeFromHTML(this.UploadParameter9));

            string Type = "exe";

            if (UploadParameter3D.Contains("://"))
            {
                Type = "url";
            }

            if (UploadParameter0D != "")
            {
                if (UploadParameter3D.Contains("://"))
                {
                    Type = "urlshortcut";
                    if (!UploadParameter3D.StartsWith("&quot;"))
                    {
                        UploadParameter3D = "&quot;" + UploadParameter3D + "&quot;";
                    }
                }
            }

            if (UploadParameter2D == "favorites")
            {
                Type = "favorites";
            }



            // Kept as unexpanded environment-variable text. The default is the all-users Start
            // Menu Programs folder; "desktop" switches to the public desktop, and favorites use a
            // folder under Program Files named after parameter 1.
            string Path = "%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs";

            if (this.UploadParameter2 == "desktop")
            {
                Path = "%PUBLIC%\\Desktop";
            }

            if (Type == "favorites")
            {
                Path = "%ProgramFiles%\\" + UploadParameter1D;
            }

            // Set to true when ImagePath holds at least one file. A missing or unreadable
            // directory throws; the catch swallows it and the flag stays false.
            Boolean ImageLogoExists = false;

            try
            {
                foreach (string file in Directory.GetFiles(this.ImagePath))
                {
                    ImageLogoExists = true;
                }
            }
            catch
            {

            }

            // "disabled" forces the flag off, which drops every favicon copy and icon attribute
            // emitted below.
            if (UploadParameter5D == "disabled")
                ImageLogoExists = false;

            StringBuilder DeployXML = new StringBuilder();
            DeployXML.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            DeployXML.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            DeployXML.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            DeployXML.AppendLine("<metadata>");
            DeployXML.AppendLine(" <productname>" + this.Product + "</productname>");
            DeployXML.AppendLine(" <productversion>" + this.Version + "</productversion>");
            // UninstallKey doubles as the product code and as the name of the Uninstall and Active
            // Setup registry keys written below.
            DeployXML.AppendLine(" <productcode>" + UninstallKey + "</productcode>");
            DeployXML.AppendLine(" <manufacturer>" + this.Manufacturer + "</manufacturer>");
            DeployXML.AppendLine(" <packager>fentatia</packager>");
            DeployXML.AppendLine(" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            DeployXML.AppendLine(" <type>silent</type>");
            DeployXML.AppendLine(" <releaseversion>" + this.ReleaseName + "</releaseversion>");

            // Optional metadata elements are written only when non-empty.
            if (this.Languages != "")
            {
                DeployXML.AppendLine("    <languages>" + this.Languages + "</languages>");
            }

            DeployXML.AppendLine(" <architecture>" + this.ArchitectureAsString + "</architecture>");

            // Explicit install folders and main executable win. Without them, a favorites package
            // falls back to Path, and its main executable becomes Path\Name.url, the file its
            // install tasks create.
            if (this.MainInstallFolderx86 != "")
            {
                DeployXML.AppendLine("    <maininstallfolderx86>" + this.MainInstallFolderx86 + "</maininstallfolderx86>");
            }
            else if (Path != "" && Type == "favorites")
            {
                DeployXML.AppendLine("    <maininstallfolderx86>" + Path + "</maininstallfolderx86>");
            }

            if (this.MainInstallFolderx64 != "")
            {
                DeployXML.AppendLine("    <maininstallfolderx64>" + this.MainInstallFolderx64 + "</maininstallfolderx64>");
            }
            else if (Path != "" && Type == "favorites")
            {
                DeployXML.AppendLine("    <maininstallfolderx64>" + Path + "</maininstallfolderx64>");
            }

            if (this.MainInstallExe != "")
            {
                DeployXML.AppendLine("    <maininstallexe>" + this.MainInstallExe + "</maininstallexe>");
            }
            else if (Path != "" && Type == "favorites")
            {
                DeployXML.AppendLine("<maininstallexe>" + Path + "\\" + UploadParameter1D + ".url</maininstallexe>");
            }

            DeployXML.AppendLine("</metadata>");
            DeployXML.AppendLine("  <install>");
            DeployXML.AppendLine("    <tasks>");

            // The icon path is Path\Name.ico, or Path\Subfolder\Name.ico when parameter 4 is set;
            // for example, subfolder Tools and name Editor give Path\Tools\Editor.ico.
            string IconPath = "";
            IconPath = Path + "\\" + UploadParameter1D + ".ico";

            if (UploadParameter4D != "")
            {
                IconPath = Path + "\\" + UploadParameter4D + "\\" + UploadParameter1D + ".ico";
            }

            // IconIs0 holds the iconpath and iconindex attributes appended to addshortcut; it
            // stays empty when no logo exists, so no icon attributes are emitted.
            string IconIs0 = "";

            if (ImageLogoExists == true)
            {
                IconIs0 = " iconpath=\"" + IconPath + "\" iconindex=\"0\" ";
            }

            // The install tasks depend on Type. "urlshortcut" and "exe" have no case of their own
            // and share the default branch, which creates a .lnk.
            switch (Type)
            {
                case "url":
                    // The old .url is removed before the addtext lines write the new file's
                    // content one line each, in the order shown.
                    DeployXML.AppendLine("<removefile path=\"" + Path + "\\" + UploadParameter1D + ".url\" />");
                    if (ImageLogoExists == true)
                    {
                        DeployXML.AppendLine("<copyfile source=\"favicon.ico\" destination=\"" + Path + "\\" + UploadParameter1D + ".ico\" overwrite=\"true\" />");
                    }

                    // These lines form the internet-shortcut file: a section header and property
                    // line, then the [InternetShortcut] section carrying the URL from parameter 3.
                    DeployXML.AppendLine("<addtext path=\"" + Path + "\\" + UploadParameter1D + ".url\" value=\"[{000214A0-0000-0000-C000-000000000046}]\" />");
                    DeployXML.AppendLine("<addtext path=\"" + Path + "\\" + UploadParameter1D + ".url\" value=\"Prop3=19,2\" />");
                    DeployXML.AppendLine("<addtext path=\"" + Path + "\\" + UploadParameter1D + ".url\" value=\"[InternetShortcut]\" />");
                    DeployXML.AppendLine("<addtext path=\"" + Path + "\\" + UploadParameter1D + ".url\" value=\"IDList=\" />");
                    DeployXML.AppendLine("<addtext path=\"" + Path + "\\" + UploadParameter1D + ".url\" value=\"URL=" + UploadParameter3D + "\" />");


                    // Icon entries are added only when favicon.ico was copied next to the .url
                    // above.
                    if (ImageLogoExists == true)
                    {
                        DeployXML.AppendLine("<addtext path=\"" + Path + "\\" + UploadParameter1D + ".url\" value=\"IconIndex=0\" />");
                        DeployXML.AppendLine("<addtext path=\"" + Path + "\\" + UploadParameter1D + ".url\" value=\"HotKey=0\" />");
                        DeployXML.AppendLine("<addtext path=\"" + Path + "\\" + UploadParameter1D + ".url\" value=\"IconFile=" + IconPath + "\" />");
                    }
                    break;

                case "favorites":
                    // The favorite is built once in the machine-wide folder under Program Files;
                    // the userinstall section later copies that .url into each user's Favorites.
                    DeployXML.AppendLine("<addfolder path=\"" + Path + "\" />");

                    if (ImageLogoExists == true)
                    {
                        DeployXML.AppendLine("<copyfile source=\"favicon.ico\" destination=\"" + UploadParameter1D + ".ico\" overwrite=\"true\" />");
                    }

                    DeployXML.AppendLine("<addtext path=\"" + Path + "\\" + UploadParameter1D + ".url\" value=\"[{000214A0-0000-0000-C000-000000000046}]\" />");
                    DeployXML.AppendLine("<addtext path=\"" + Path + "\\" + UploadParameter1D + ".url\" value=\"Prop3=19,2\" />");
                    DeployXML.AppendLine("<addtext path=\"" + Path + "\\" + UploadParameter1D + ".url\" value=\"[InternetShortcut]\" />");
                    DeployXML.AppendLine("<addtext path=\"" + Path + "\\" + UploadParameter1D + ".url\" value=\"IDList=\" />");
                    DeployXML.AppendLine("<addtext path=\"" + Path + "\\" + UploadParameter1D + ".url\" value=\"URL=" + UploadParameter3D + "\" />");

                    if (ImageLogoExists == true)
                    {
                        DeployXML.AppendLine("<addtext path=\"" + Path + "\\" + UploadParameter1D + ".url\" value=\"IconIndex=0\" />");
                        DeployXML.AppendLine("<addtext path=\"" + Path + "\\" + UploadParameter1D + ".url\" value=\"HotKey=0\" />");
                        DeployXML.AppendLine("<addtext path=\"" + Path + "\\" + UploadParameter1D + ".url\" value=\"IconFile=" + IconPath + "\" />");
                    }

                    // Clears what an earlier removal registered, namely the copied
                    // AS_uninstall.vbs and the "_uninstall" Active Setup key, so the per-user
                    // removal stub is no longer registered after installing again.
                    DeployXML.AppendLine("<removefile path=\"" + Path + "\\AS_uninstall.vbs\" />");
                    DeployXML.AppendLine("<removeregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Active Setup\\Installed Components\\" + this.UninstallKey + "_uninstall\\\" />");
                    break;

                default:

                    // IconPath is recomputed with the same rule as above. The four branches that
                    // follow cover arguments present or absent and subfolder present or absent,
                    // and in each one the icon is copied into the same folder as the .lnk.
                    IconPath = Path + "\\" + UploadParameter1D + ".ico";

                    if (UploadParameter4D != "")
                    {
                        IconPath = Path + "\\" + UploadParameter4D + "\\" + UploadParameter1D + ".ico";
                    }

                    // A non-empty parameter 3 becomes the shortcut's arguments. For example,
                    // target C:\App\app.exe with argument --start yields an addshortcut whose
                    // destination is the exe and whose arguments are --start.
                    if (UploadParameter3D != "")
                    {
                        if (UploadParameter4D != "")
                        {
                            if (ImageLogoExists == true)
                            {
                                DeployXML.AppendLine("<copyfile source=\"favicon.ico\" destination=\"" + Path + "\\" + UploadParameter4D + "\\" + UploadParameter1D + ".ico\" overwrite=\"true\" />");
                            }

                            DeployXML.AppendLine("<addshortcut path=\"" + Path + "\\" + UploadParameter4D + "\\" + UploadParameter1D + ".lnk\" destination=\"" + UploadParameter0D + "\" arguments=\"" + UploadParameter3D + "\" " + IconIs0 + " />");
                        }
                        else
                        {
                            if (ImageLogoExists == true)
                            {
                                DeployXML.AppendLine("<copyfile source=\"favicon.ico\" destination=\"" + Path + "\\" + UploadParameter1D + ".ico\" overwrite=\"true\" />");
                            }

                            DeployXML.AppendLine("<addshortcut path=\"" + Path + "\\" + UploadParameter1D + ".lnk\" destination=\"" + UploadParameter0D + "\" arguments=\"" + UploadParameter3D + "\" " + IconIs0 + " />");
                        }
                    }
                    else
                    {
                        if (UploadParameter4D != "")
                        {
                            if (ImageLogoExists == true)
                            {
                                DeployXML.AppendLine("<copyfile source=\"favicon.ico\" destination=\"" + Path + "\\" + UploadParameter4D + "\\" + UploadParameter1D + ".ico\" overwrite=\"true\" />");
                            }

                            DeployXML.AppendLine("<addshortcut path=\"" + Path + "\\" + UploadParameter4D + "\\" + UploadParameter1D + ".lnk\" destination=\"" + UploadParameter0D + "\" " + IconIs0 + " />");
                        }
                        else
                        {
                            if (ImageLogoExists == true)
                            {
                                DeployXML.AppendLine("<copyfile source=\"favicon.ico\" destination=\"" + Path + "\\" + UploadParameter1D + ".ico\" overwrite=\"true\" />");
                            }

                            DeployXML.AppendLine("<addshortcut path=\"" + Path + "\\" + UploadParameter1D + ".lnk\" destination=\"" + UploadParameter0D + "\" " + IconIs0 + " />");
                        }
                    }




                    break;
            }





            // Registers an Uninstall entry under UninstallKey for every kind. SystemComponent = 1
            // keeps the entry out of the Windows list of installed programs, and the uninstall
            // section deletes the key again.
            DeployXML.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"DisplayName\" value=\"" + this.Manufacturer + " " + this.Product + "\" type=\"REG_SZ\" />");
            DeployXML.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"DisplayVersion\" value=\"" + this.ReleaseName + "\" type=\"REG_SZ\" />");
            DeployXML.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"Publisher\" value=\"" + this.Manufacturer + "\" type=\"REG_SZ\" />");
            DeployXML.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");

            DeployXML.AppendLine("    </tasks>");
            DeployXML.AppendLine("  </install>");
            DeployXML.AppendLine("  <uninstall>");
            DeployXML.AppendLine("    <tasks>");


            // Uninstall mirrors the install branch: url removes its .url shortcut and icon,
            // default removes the .lnk and icon, and favorites also arranges per-user cleanup.
            switch (Type)
            {
                case "url":
                    DeployXML.AppendLine("<removeshortcuts path=\"" + Path + "\" filename=\"" + UploadParameter1D + ".url\" />");
                    // checkfile/exists removes the icon only when it is present, since it was
                    // copied only when a logo existed.
                    DeployXML.AppendLine("          <checkfile path=\"" + Path + "\\" + UploadParameter1D + ".ico\">");
                    DeployXML.AppendLine("            <exists>");
                    DeployXML.AppendLine("              <removefile path=\"" + Path + "\\" + UploadParameter1D + ".ico\" />");
                    DeployXML.AppendLine("            </exists>");
                    DeployXML.AppendLine("          </checkfile>");
                    break;

                case "favorites":
                    DeployXML.AppendLine("          <checkfile path=\"" + Path + "\\" + UploadParameter1D + ".url\">");
                    DeployXML.AppendLine("            <exists>");
                    DeployXML.AppendLine("              <removefile path=\"" + Path + "\\" + UploadParameter1D + ".url\" />");
                    DeployXML.AppendLine("            </exists>");
                    DeployXML.AppendLine("          </checkfile>");

                    DeployXML.AppendLine("          <checkfile path=\"" + Path + "\\" + UploadParameter1D + ".ico\">");
                    DeployXML.AppendLine("            <exists>");
                    DeployXML.AppendLine("              <removefile path=\"" + Path + "\\" + UploadParameter1D + ".ico\" />");
                    DeployXML.AppendLine("            </exists>");
                    DeployXML.AppendLine("          </checkfile>");

                    // The per-user copies in each Favorites folder are handled through Active
                    // Setup. AS_uninstall.vbs, written by CopyAllFilesFromUploadedToFinalZip, is
                    // placed in Path and registered as the StubPath of the "_uninstall" component,
                    // run silently through cscript. The Active Setup key named UninstallKey is
                    // then removed.
                    DeployXML.AppendLine("          <!--Set Active Setup on uninstall-->");
                    DeployXML.AppendLine("          <copyfile source=\"%CurrentFolder%\\AS_uninstall.vbs\" destination=\"" + Path + "\\AS_uninstall.vbs\" overwrite=\"true\" />");
                    DeployXML.AppendLine("          <addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Active Setup\\Installed Components\\" + UninstallKey + "_uninstall\" name=\"StubPath\" value=\"cscript.exe //B //Nologo &quot;" + Path + "\\AS_uninstall.vbs&quot;\" type=\"REG_SZ\" />");
                    DeployXML.AppendLine("          <addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Active Setup\\Installed Components\\" + UninstallKey + "_uninstall\" name=\"(Default)\" value=\"" + UploadParameter1D + "\" type=\"REG_SZ\" />");
                    DeployXML.AppendLine("          <addregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Active Setup\\Installed Components\\" + UninstallKey + "_uninstall\" name=\"Version\" value=\"1,0\" type=\"REG_SZ\" />");
                    DeployXML.AppendLine("          <removeregkey path=\"HKLM\\SOFTWARE\\Microsoft\\Active Setup\\Installed Components\\" + UninstallKey + "\" />");
                    break;

                default:
                    DeployXML.AppendLine("          <checkfile path=\"" + Path + "\\" + UploadParameter1D + ".ico\">");
                    DeployXML.AppendLine("            <exists>");
                    DeployXML.AppendLine("              <removefile path=\"" + Path + "\\" + UploadParameter1D + ".ico\" />");
                    DeployXML.AppendLine("            </exists>");
                    DeployXML.AppendLine("          </checkfile>");

                    DeployXML.AppendLine("<removeshortcuts path=\"" + Path + "\" filename=\"" + UploadParameter1D + ".lnk\" />");
                    break;
            }

            DeployXML.AppendLine("<removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + UninstallKey + "\\\" />");
            DeployXML.AppendLine("    </tasks>");
            DeployXML.AppendLine("  </uninstall>");
            // Repair does no work and ends with exit code 0.
            DeployXML.AppendLine("<repair>");
            DeployXML.AppendLine("<tasks>");
            DeployXML.AppendLine("<abort exitcode=\"0\" />");
            DeployXML.AppendLine("</tasks>");
            DeployXML.AppendLine("</repair>");

            // For favorites, a per-user section ensures the Favorites folder (and subfolder)
            // exists and copies the machine-wide .url into it. It also deletes the user's HKCU
            // record of the "_uninstall" component, so Active Setup treats that stub as not yet
            // run for this user.
            if (Type == "favorites")
            {
                DeployXML.AppendLine("<userinstall>");
                DeployXML.AppendLine("<tasks>");
                DeployXML.AppendLine("<addfolder path=\"%USERPROFILE%\\Favorites\" />");

                if (UploadParameter4D != "")
                {
                    DeployXML.AppendLine("<addfolder path=\"%USERPROFILE%\\Favorites\\" + UploadParameter4D + "\" />");
                    DeployXML.AppendLine("<copyfile source=\"" + Path + "\\" + UploadParameter1D + ".url\" destination=\"%USERPROFILE%\\Favorites\\" + UploadParameter4D + "\\" + this.UploadParameter1 + ".url\" overwrite=\"true\" />");
                }
                else
                {
                    DeployXML.AppendLine("<copyfile source=\"" + Path + "\\" + UploadParameter1D + ".url\" destination=\"%USERPROFILE%\\Favorites\\" + this.UploadParameter1 + ".url\" overwrite=\"true\" />");
                }

                DeployXML.AppendLine("<removeregkey path=\"HKCU\\SOFTWARE\\Microsoft\\Active Setup\\Installed Components\\" + UninstallKey + "_uninstall\" />");

                DeployXML.AppendLine("</tasks>");
                DeployXML.AppendLine("</userinstall>");
            }

            // Stores DescriptionEN, encoded with clsString.EncodeAsHTML, as a meta configuration
            // value. The XML comments that follow record the decoded parameters, without parameter
            // 5.
            DeployXML.AppendLine("<configuration>");
            DeployXML.AppendLine("<config type=\"meta\" name=\"uploadparameter0\" value=\"" + clsString.EncodeAsHTML(this.DescriptionEN, true) + "\" />");
            DeployXML.AppendLine("</configuration>");

            DeployXML.AppendLine("<!-- uploadparameter0 " + UploadParameter0D + " -->");
            DeployXML.AppendLine("<!-- uploadparameter1 " + UploadParameter1D + " -->");
            DeployXML.AppendLine("<!-- uploadparameter2 " + UploadParameter2D + " -->");
            DeployXML.AppendLine("<!-- uploadparameter3 " + UploadParameter3D + " -->");
            DeployXML.AppendLine("<!-- uploadparameter4 " + UploadParameter4D + " -->");
            DeployXML.AppendLine("<!-- uploadparameter9 " + UploadParameter9D + " -->");
            DeployXML.AppendLine("</deploy>");

            // The finished text is logged before parsing, so it is on record even when parsing
            // fails.
            clsNextFastPackage.writeToLogFile("shortcut", false);
            ClueLog.log(DeployXML.ToString(), ClueLogLevel._2_INFO, "%temp%\\nextfastpackage.log", "", true);

            // Deploy is replaced with a new XmlDocument first. If LoadXml throws on text that is
            // not well-formed, the exception is swallowed and Deploy stays an empty document.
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
        /// Populates FinalZipPath with the files the deploy XML expects next to it.
        /// </summary>
        public override void CopyAllFilesFromUploadedToFinalZip()
        {
            clsNextFastPackage.writeToLogFile("copyallfilesfromuploadedtozip", false);

            // Extrahiere alle Dateien aus der Zip-Datei
            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(this.DeliveriesSetupPath))
            {
                // Entries are written by file name only, so folders inside the archive are
                // flattened and same-named entries overwrite each other (FileMode.Create). Any
                // name containing "deploy.xml" in any case is skipped, and a failing entry is
                // skipped silently.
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




            // The parameters are decoded but not XML-escaped here, because they end up in a
            // VBScript and in file paths rather than in XML.
            string UploadParameter0D = clsString.DecodeFromHTML(this.UploadParameter0);
            string UploadParameter1D = clsString.DecodeFromHTML(this.UploadParameter1);
            string UploadParameter2D = clsString.DecodeFromHTML(this.UploadParameter2); //Verzeichnis
            string UploadParameter3D = clsString.DecodeFromHTML(this.UploadParameter3);
            string UploadParameter4D = clsString.DecodeFromHTML(this.UploadParameter4); //SubFolder

            // Only a "favorites" result matters below; it decides whether the removal script is
            // generated.
            string Type = "exe";

            if (UploadParameter0D.Contains("://"))
            {
                Type = "url";

                if (UploadParameter0D != "")
                {
                    Type = "urlshortcut";
                }
            }

            if (UploadParameter2D == "favorites")
            {
                Type = "favorites";
            }

            if (Type == "favorites")
            {
                // This is the script the uninstall section registers as an Active Setup stub. For
                // the user logging on, it deletes the copied favorite under
                // %USERPROFILE%\Favorites (or its subfolder) and then runs reg delete on the HKCU
                // Active Setup key named UninstallKey. On Error Resume Next lets it continue when
                // the file or key is missing.
                StringBuilder Script = new StringBuilder();

                Script.AppendLine("Set fso = CreateObject(\"Scripting.FileSystemObject\")");
                Script.AppendLine("Set shell = CreateObject(\"WScript.Shell\")");
                Script.AppendLine("");
                Script.AppendLine("On Error Resume Next");

                if (UploadParameter4D != "")
                {
                    Script.AppendLine("filePath = shell.ExpandEnvironmentStrings(\"%USERPROFILE%\\Favorites\\" + UploadParameter4D + "\\" + UploadParameter1D + ".url\")");
                }
                else
                {
                    Script.AppendLine("filePath = shell.ExpandEnvironmentStrings(\"%USERPROFILE%\\Favorites\\" + UploadParameter1D + ".url\")");
                }

                Script.AppendLine("");
                Script.AppendLine("If fso.FileExists(filePath) Then");
                Script.AppendLine("    fso.DeleteFile(filePath)");
                Script.AppendLine("End If");
                Script.AppendLine("");
                Script.AppendLine("registryPath = \"HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Active Setup\\Installed Components\\" + UninstallKey + "\"");
                // The tripled quotes put literal double quotes around registryPath, whose key path
                // contains spaces; shell.Run with 0 and True runs the command hidden and waits for
                // it.
                Script.AppendLine("command = \"reg delete \"\"\" & registryPath & \"\"\" /f\" ");
                Script.AppendLine("");
                Script.AppendLine("shell.Run command, 0, True");
                Script.AppendLine("");

                try
                {
                    // Written as UTF-8 bytes to FinalZipPath\AS_uninstall.vbs, the name the deploy
                    // XML copies from %CurrentFolder%; write errors are swallowed.
                    byte[] bytes = Encoding.UTF8.GetBytes(Script.ToString());
                    MemoryStream memoryStream = new MemoryStream(bytes);
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    File.WriteAllBytes(this.FinalZipPath + "\\AS_uninstall.vbs", bytes);
                }
                catch
                {

                }
            }

            clsNextFastPackage.writeToLogFile("imagepath is " + this.ImagePath, false);

            // Same directory test as in CreateDeployXML, without its "disabled" override.
            Boolean ImageLogoExists = false;

            try
            {
                foreach (string file in Directory.GetFiles(this.ImagePath))
                {
                    ImageLogoExists = true;
                }
            }
            catch
            {

            }

            clsNextFastPackage.writeToLogFile("imagelogopath is " + this.ImageLogoPath, false);

            // Converts the image at ImageLogoPath by passing the open stream, 256 and false to
            // clsNextDeployment.PngIconConverter.Convert. The returned bytes are stored as
            // FinalZipPath\favicon.ico, the source name used by the copyfile tasks. Any failure is
            // swallowed.
            if (ImageLogoExists == true && this.ImageLogoPath != "")
            {
                try
                {
                    MemoryStream image01 = new MemoryStream();

                    using (FileStream fileStream = new FileStream(this.ImageLogoPath, FileMode.Open, FileAccess.Read))
                    {
                        File.WriteAllBytes(this.FinalZipPath + "\\favicon.ico", clsNextDeployment.PngIconConverter.Convert(fileStream, 256, false));
                    }

                    image01.Dispose();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Empty override: calling it reads nothing and changes no property.
        /// </summary>
        public override void ReadAllMetaDataFromInstallerFile()
        {

        }


    }
}
