/*
 * Builds a netECM package folder. It holds a launcherConfig.xml that describes install and
 * uninstall through deliveries_setup.exe, the RunLauncher files copied from the template folder,
 * and a logo.png taken from an image whose name ends in _128.png. The package fields are read
 * first, and non-empty parameter rows override them. The same manufacturer, product, release,
 * language and architecture values then fill both the XML metadata and the folder names. Folder
 * creation, template copies and image deletes ignore their errors, while the XML write and the
 * logo copy let exceptions out.
 */
using System;
using System.IO;
using System.Text;

namespace elements
{
    public class clsNextDeploymentnetECM : clsNextDeployment
    {

        public override void AddDeploymentFiles(System.Data.DataTable loParameterTable)
        {
            StringBuilder sb = new StringBuilder();

            //Auspacken der Parameter
            string lsManufacturer = NextFastPackage.Manufacturer;
            string lsProduct = NextFastPackage.Product;
            string lsArchitecture = NextFastPackage.ArchitectureAsString;
            string lsReleaseName = NextFastPackage.ReleaseName;
            // Language defaults to "ML" and, like the other values, is replaced only by a
            // non-empty "Sprache" row. Names match exactly, and the last matching row wins.
            string lsLanguage = "ML";
            foreach (System.Data.DataRow line in loParameterTable.Rows)
            {
                switch (line["name"].ToString())
                {
                    case "Hersteller":
                        if (line["value"].ToString() != "")
                        {
                            lsManufacturer = line["value"].ToString();
                        }
                        break;
                    case "Produkt-Name":
                        if (line["value"].ToString() != "")
                        {
                            lsProduct = line["value"].ToString();
                        }
                        break;
                    case "Architektur":
                        if (line["value"].ToString() != "")
                        {
                            lsArchitecture = line["value"].ToString();
                        }
                        break;
                    case "Sprache":
                        if (line["value"].ToString() != "")
                        {
                            lsLanguage = line["value"].ToString();
                        }
                        break;
                    case "Version":
                        if (line["value"].ToString() != "")
                        {
                            lsReleaseName = line["value"].ToString();
                        }
                        break;
                }
            }

            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine("<launcherConfig>");
            sb.AppendLine("  <metadata>");
            // Spaces become hyphens in manufacturer and product, here and in the folder names
            // below, so the metadata and the path agree.
            sb.AppendLine("    <manufacturer value=\"" + lsManufacturer.Replace(" ", "-") + "\" />");
            sb.AppendLine("    <productName value=\"" + lsProduct.Replace(" ", "-") + "\" />");
            sb.AppendLine("    <version value=\"" + lsReleaseName + "\" />");
            // The fixed package version 001 matches the _001 suffix of the destination folder.
            sb.AppendLine("    <packageVersion value=\"001\" />");
            sb.AppendLine("    <configurationName value=\"\" />");
            sb.AppendLine("    <installationType value=\"P\" />");
            sb.AppendLine("    <!--[physical,virtual,p,v]-->");
            sb.AppendLine("    <language value=\"" + lsLanguage + "\" />");
            sb.AppendLine("    <architecture value=\"" + lsArchitecture + "\" />");
            sb.AppendLine("  </metadata>");
            sb.AppendLine("  <installTask type=\"Script\" fileName=\"deliveries_setup.exe\" createLocalCopy=\"false\">");
            sb.AppendLine("    <arguments value=\"TYPE=I\" />");
            sb.AppendLine("  </installTask>");
            sb.AppendLine("  <uninstallTask type=\"Script\" fileName=\"deliveries_setup.exe\">");
            sb.AppendLine("    <arguments value=\"TYPE=X\" />");
            sb.AppendLine("  </uninstallTask>");
            sb.AppendLine("</launcherConfig>");

            // Example: "My Vendor", "Big Tool" and "1.0" give
            // DeployPath\My-Vendor\My-Vendor_Big-Tool_1.0_001\ as the base for the subfolders
            // below.
            string lsDestinationPath = NextFastPackage.DeployPath + "\\" + lsManufacturer.Replace(" ", "-") + "\\" + lsManufacturer.Replace(" ", "-") + "_" + lsProduct.Replace(" ", "-") + "_" + lsReleaseName + "_001\\";
            try
            {
                System.IO.Directory.CreateDirectory(lsDestinationPath + "\\Deploy");
            }
            catch
            {

            }
            try
            {
                System.IO.Directory.CreateDirectory(lsDestinationPath + "\\Documentation");
            }
            catch
            {

            }
            try
            {
                System.IO.Directory.CreateDirectory(lsDestinationPath + "\\Source");
            }
            catch
            {

            }
            try
            {
                // The P in the folder name matches installationType P. The XML, the launcher files
                // and the logo all go into this folder.
                System.IO.Directory.CreateDirectory(lsDestinationPath + "\\Deploy\\P_" + lsLanguage + "_" + lsArchitecture);
            }
            catch
            {

            }
            byte[] lsText = new UTF8Encoding(false).GetBytes(sb.ToString());
            // Written as UTF-8 without a byte order mark, to match the XML declaration. This write
            // sits outside a try, so a failure here ends the method.
            System.IO.File.WriteAllBytes(lsDestinationPath + "\\Deploy\\P_" + lsLanguage + "_" + lsArchitecture + "\\launcherConfig.xml", lsText);

            try
            {

                // File.Copy without overwrite throws when the target already exists, and the empty
                // catch then keeps the earlier copy.
                System.IO.File.Copy(DeploymentTemplatePath + "\\netecm\\RunLauncher.exe", lsDestinationPath + "\\Deploy\\P_" + lsLanguage + "_" + lsArchitecture + "\\RunLauncher.exe");
            }
            catch
            {

            }
            try
            {

                System.IO.File.Copy(DeploymentTemplatePath + "\\netecm\\RunLauncher.exe.config", lsDestinationPath + "\\Deploy\\P_" + lsLanguage + "_" + lsArchitecture + "\\RunLauncher.exe.config");
            }
            catch
            {

            }

            sb = new StringBuilder();
            // Only this folder's top level is scanned. The list is fixed here, so the logo.png
            // created inside the loop is not visited.
            string[] fileEntries = System.IO.Directory.GetFiles(lsDestinationPath + "\\Deploy\\P_" + lsLanguage + "_" + lsArchitecture);

            foreach (string fileEntry in fileEntries)
            {
                if (fileEntry.EndsWith("_main.png"))
                {
                    try
                    {
                        System.IO.File.Delete(fileEntry);
                    }
                    catch { }
                }
                if (fileEntry.EndsWith("_256.png"))
                {
                    try
                    {
                        System.IO.File.Delete(fileEntry);
                    }
                    catch { }
                }
                if (fileEntry.EndsWith("_64.png"))
                {
                    try
                    {
                        System.IO.File.Delete(fileEntry);
                    }
                    catch { }
                }
                if (fileEntry.EndsWith("_48.png"))
                {
                    try
                    {
                        System.IO.File.Delete(fileEntry);
                    }
                    catch { }
                }
                if (fileEntry.EndsWith("_32.png"))
                {
                    try
                    {
                        System.IO.File.Delete(fileEntry);
                    }
                    catch { }
                }
                if (fileEntry.EndsWith("_16.png"))
                {
                    try
                    {
                        System.IO.File.Delete(fileEntry);
                    }
                    catch { }
                }
                if (fileEntry.EndsWith("_128.png"))
                {
                    // The _128 image is copied to logo.png, replacing any earlier one, and is
                    // deleted only after the copy succeeds; a failed copy throws out of the
                    // method. If there are several such images, the last one processed becomes the
                    // logo.
                    System.IO.File.Copy(fileEntry, lsDestinationPath + "\\Deploy\\P_" + lsLanguage + "_" + lsArchitecture + "\\logo.png", true);

                    try
                    {
                        System.IO.File.Delete(fileEntry);
                    }
                    catch { }
                }
            }
        }
    }
}
