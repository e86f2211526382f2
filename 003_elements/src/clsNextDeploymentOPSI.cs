/*
 * Writes the three text files of an opsi localboot package under the package's deploy path: a
 * control file in opsi, and install.ins and uninstall.ins in CLIENT_DATA. AddDeploymentFiles
 * creates both folders, then calls CreateOPSI once per file type with the same package fields and
 * parameter table, and writes each result as UTF-8. CreateOPSI derives one product id that ties
 * the control file to both scripts, and reads the picture name from the parameter table. Each
 * folder and file step has its own try with an empty catch, so a failure skips only that step and
 * the method itself does not throw.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Imaging;

namespace elements
{
    public class clsNextDeploymentOPSI : clsNextDeployment
    {

        public override void AddDeploymentFiles(System.Data.DataTable loParameterTable)
        {
            try
            {
                // Folders are created first because File.WriteAllBytes does not create missing
                // directories; CreateDirectory does nothing when the folder already exists.
                System.IO.Directory.CreateDirectory(NextFastPackage.DeployPath + "\\opsi");
            }
            catch
            {

            }
            try
            {
                System.IO.Directory.CreateDirectory(NextFastPackage.DeployPath + "\\CLIENT_DATA");
            }
            catch
            {

            }

            try
            {
                // The control file's setupScript and uninstallScript entries name install.ins and
                // uninstall.ins, which are exactly the names the next two blocks write under
                // CLIENT_DATA.
                string lsResult = CreateOPSI("control", NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.ReleaseName, NextFastPackage.ReleaseComment, NextFastPackage.UninstallKey, NextFastPackage.MainInstallFolderx86, NextFastPackage.MainInstallFolderx64, NextFastPackage.MainInstallExe, loParameterTable);
                // Encoding.UTF8.GetBytes returns only the encoded text, so the file gets no byte
                // order mark; WriteAllBytes replaces any earlier file of the same name.
                byte[] text = System.Text.Encoding.UTF8.GetBytes(lsResult);
                System.IO.File.WriteAllBytes(NextFastPackage.DeployPath + "\\opsi\\control", text);
            }
            catch
            {

            }

            try
            {
                // Install and uninstall go through the same branch of CreateOPSI and differ only
                // in the message, the batch section called, the success check and the TYPE switch
                // passed to the setup program.
                string lsResult = CreateOPSI("install", NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.ReleaseName, NextFastPackage.ReleaseComment, NextFastPackage.UninstallKey, NextFastPackage.MainInstallFolderx86, NextFastPackage.MainInstallFolderx64, NextFastPackage.MainInstallExe, loParameterTable);
                byte[] text = System.Text.Encoding.UTF8.GetBytes(lsResult);
                System.IO.File.WriteAllBytes(NextFastPackage.DeployPath + "\\CLIENT_DATA\\install.ins", text);
            }
            catch
            {

            }

            try
            {
                string lsResult = CreateOPSI("uninstall", NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.ReleaseName, NextFastPackage.ReleaseComment, NextFastPackage.UninstallKey, NextFastPackage.MainInstallFolderx86, NextFastPackage.MainInstallFolderx64, NextFastPackage.MainInstallExe, loParameterTable);
                byte[] text = System.Text.Encoding.UTF8.GetBytes(lsResult);
                System.IO.File.WriteAllBytes(NextFastPackage.DeployPath + "\\CLIENT_DATA\\uninstall.ins", text);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns the text of one file chosen by lsType: "control", "install" or "uninstall". Any
        /// other value leaves the builder empty, and an empty string is returned.
        /// </summary>
        private string CreateOPSI(string lsType, string lsManufacturer, string lsProduct, string lsVersion, string lsReleaseName, string lsReleaseComment, string lsUninstallKey, string lsMainInstallFolderx64, string lsMainInstallFolderx86, string lsMainExe, System.Data.DataTable loParameterTable)
        {
            StringBuilder sb = new StringBuilder();

            string lsPackageID = "";
            string lsReleaseID = "";
            string lsDeletedSPIDKey = "";
            // Parameter names match case-insensitively, and when a name appears in several rows
            // the last row's value wins. Each row must have "name" and "value" columns, or the
            // indexer throws.
            foreach (System.Data.DataRow line in loParameterTable.Rows)
            {
                switch (line["name"].ToString().ToLower())
                {
                    case "packageid":
                        lsPackageID = line["value"].ToString();
                        break;
                    case "releaseid":
                        lsReleaseID = line["value"].ToString();
                        break;
                    case "deletedspidkey":
                        lsDeletedSPIDKey = line["value"].ToString();
                        break;
                }
            }

            // Spaces are removed from manufacturer and product but not from the release name.
            // Example: "My Vendor", "Big Tool" and "1.0" give "MyVendor-BigTool-1.0". The same id
            // becomes the control file's id and the scripts' $ProductId$.
            string lsSPID = lsManufacturer.Replace(" ", "") + "-" + lsProduct.Replace(" ", "") + "-" + lsReleaseName;

            switch (lsType)
            {
                case "control":
                    sb.AppendLine("[Package]");
                    sb.AppendLine("version: 1");
                    sb.AppendLine("depends: ");
                    sb.AppendLine("incremental: False");
                    sb.AppendLine("");
                    sb.AppendLine("[Product]");
                    sb.AppendLine("type: localboot");
                    sb.AppendLine("id: " + lsSPID);
                    // The display name joins product and version with a space, while the package
                    // version field below takes the release name.
                    sb.AppendLine("name: " + lsProduct + " " + lsVersion);
                    sb.AppendLine("description: ");
                    sb.AppendLine("advice: ");
                    sb.AppendLine("version: " + lsReleaseName);
                    sb.AppendLine("priority: 0");
                    sb.AppendLine("licenseRequired: False");
                    sb.AppendLine("productClasses: ");
                    sb.AppendLine("setupScript: install.ins");
                    sb.AppendLine("uninstallScript: uninstall.ins");
                    sb.AppendLine("updateScript: ");
                    sb.AppendLine("alwaysScript: ");
                    sb.AppendLine("onceScript: ");
                    sb.AppendLine("customScript: ");
                    sb.AppendLine("userLoginScript: ");
                    break;
                case "install":
                case "uninstall":
                    // Both script types share this header, the variable declarations and the
                    // free-space check; the lsType tests further down choose the action part.
                    sb.AppendLine("; " + lsSPID + " install.ins");
                    sb.AppendLine(";Example Package Shop <info@packageshop.example> " + DateTime.Now.ToString("yyyy MM dd"));
                    sb.AppendLine("");
                    sb.AppendLine("[Actions]");
                    sb.AppendLine("include_append \"%ScriptDrive%/lvm-ovm/lovm_append.ins\"");
                    sb.AppendLine("include_insert \"%ScriptDrive%/lvm-ovm/setup_insert.ins\"");
                    sb.AppendLine("");
                    sb.AppendLine("DefVar $CheckFile$");
                    sb.AppendLine("DefVar $InstallDir$");
                    sb.AppendLine("DefVar $LogDir$");
                    sb.AppendLine("DefVar $MinimumSpace$");
                    sb.AppendLine("DefVar $ProductId$");
                    sb.AppendLine("DefVar $ProductName$");
                    sb.AppendLine("");
                    string lsMainInstallFolder = "";
                    // $InstallDir$ comes from the lsMainInstallFolderx64 parameter, with the
                    // Windows variable swapped for the opsi one. Example:
                    // "%ProgramFiles(x86)%\Tool" contains "(x86)" and becomes
                    // "%ProgramFiles32Dir%\Tool", while "%ProgramFiles%\Tool" becomes
                    // "%ProgramFiles64Dir%\Tool". The "(x86)" test ignores case but Replace does
                    // not, so a differently cased variable passes through unchanged. An empty
                    // folder leaves $InstallDir$ empty.
                    if (lsMainInstallFolderx64 != "")
                    {
                        if (lsMainInstallFolderx64.ToLower().Contains("(x86)"))
                        {
                            lsMainInstallFolder = lsMainInstallFolderx64.Replace("%ProgramFiles(x86)%", "%ProgramFiles32Dir%");
                        }
                        else
                        {
                            lsMainInstallFolder = lsMainInstallFolderx64.Replace("%ProgramFiles%", "%ProgramFiles64Dir%");
                        }
                    }
                    sb.AppendLine("Set $InstallDir$ = \"" + lsMainInstallFolder + "\"");
                    sb.AppendLine("Set $LogDir$ = \"%SystemDrive%\\tmp\"");
                    sb.AppendLine("Set $MinimumSpace$ = \"350 MB\"");
                    sb.AppendLine("Set $ProductId$ = \"" + lsSPID + "\"");
                    sb.AppendLine("Set $ProductName$ = \"" + lsManufacturer + " " + lsProduct + " " + lsVersion + "\"");
                    // $CheckFile$ is the install folder plus the main executable. The install
                    // script treats a missing file at this path as a failed installation.
                    sb.AppendLine("Set $CheckFile$ = $InstallDir$ + \"\\" + lsMainExe + "\"");
                    sb.AppendLine("");
                    sb.AppendLine("If not(HasMinimumSpace (\"%SystemDrive%\", $MinimumSpace$))");
                    sb.AppendLine("	LogError \"Not enough space on %SystemDrive%, \" + $MinimumSpace$ + \" on drive %SystemDrive% needed for \" + $ProductId$");
                    sb.AppendLine("	isFatalError \"No Space\"");
                    sb.AppendLine("EndIf");
                    sb.AppendLine("");
                    sb.AppendLine("comment \"Show product picture\"");
                    // The picture name is built from the releaseid parameter; without that row it
                    // is just "_256.png".
                    sb.AppendLine("ShowBitmap \"%ScriptPath%\\" + lsReleaseID + "_256.png\" $ProductName$");
                    sb.AppendLine("");
                    sb.AppendLine("comment \"Start uninstall sub section\"");
                    sb.AppendLine("Sub \"%ScriptPath%\\delsub.ins\"");
                    sb.AppendLine("");
                    // Uninstall only runs the setup program. Install also checks afterwards that
                    // $CheckFile$ exists and raises a fatal error if it does not.
                    if (lsType == "uninstall")
                    {
                        sb.AppendLine("Message \"Uninstalling \" + $ProductId$ + \" ...\"");
                        sb.AppendLine("");
                        sb.AppendLine("comment \"Start uninstallation ...\"");
                        sb.AppendLine("WinBatch_uninstall /TimeOutSeconds 600");
                    }
                    else
                    {
                        sb.AppendLine("Message \"Installing \" + $ProductId$ + \" ...\"");
                        sb.AppendLine("");
                        sb.AppendLine("comment \"Start installation ...\"");
                        sb.AppendLine("WinBatch_install /TimeOutSeconds 600");
                        sb.AppendLine("");
                        sb.AppendLine("comment \"Check installation success ...\"");
                        sb.AppendLine("if not(FileExists($CheckFile$))");
                        sb.AppendLine("	isFatalError \"Installation of \" + $ProductName$ + \" failed.\"");
                        sb.AppendLine("endif");
                        sb.AppendLine("");
                    }
                    sb.AppendLine("");
                    if (lsType == "uninstall")
                    {
                        sb.AppendLine("[WinBatch_uninstall]");
                        sb.AppendLine("Deliveries_Setup.exe TYPE=X");
                    }
                    else
                    {
                        sb.AppendLine("[WinBatch_install]");
                        sb.AppendLine("Deliveries_Setup.exe TYPE=I");
                    }
                    sb.AppendLine("");
                    sb.AppendLine("");
                    break;
            }
            return sb.ToString();
        }
    }
}
