/*
 * Turns package metadata and a name/value parameter table into a deployment script and writes it
 * as script.inc in the deploy folder. AddDeploymentFiles reads the shared NextFastPackage
 * properties, looks for an MSI in the package folder and passes everything to one of two static
 * generators. Each generator builds the script text line by line in a StringBuilder. It combines
 * fixed template text, parameter values and action rows that ConvertXMLToDataTable extracts from
 * the deploy XML by section name. GetMyDSMScript turns such action rows into script commands for
 * the plain template. Each generator writes the install part first, then the ':
 * $BeginUninstallScript' label that opens the uninstall part.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;

namespace elements
{
    /// <summary>
    /// Deployment step for one output format. Only AddDeploymentFiles is an instance method,
    /// because it needs InternalPath from the base class. The generators are static and work from
    /// their arguments, the current date and the base-class helpers for logging and XML conversion.
    /// </summary>
    public class clsNextDeploymentDSM:clsNextDeployment
    {
        /// <summary>
        /// Entry point of the step. It reads the options it needs from loParameterTable, makes sure
        /// the package folder exists, records an MSI file name found there, then generates the
        /// script and writes DeployPath\script.inc. Folder creation and the MSI search swallow
        /// their own exceptions. Errors from script generation or from the final write are not
        /// caught here.
        /// </summary>
        public override void AddDeploymentFiles( DataTable loParameterTable)
        {
            clsNextDeployment.writeToLogFile("adddeploymentfiles from dsm", false);
            string lsDeliveriesPlus = "disabled";
            // Name matching is case-insensitive and the value is taken as is. If several rows are
            // named deliveriesplus, the last one wins. Each row must have 'name' and 'value'
            // columns, because the DataRow indexer throws for a missing column.
            foreach (DataRow dr in loParameterTable.Rows)
            {
                if (dr["name"].ToString().ToLower() == "deliveriesplus")
                {
                    lsDeliveriesPlus = dr["value"].ToString();
                }

            }
            try
            {
                // Directory.CreateDirectory does nothing when the folder already exists, so this
                // call only matters for a new package. The empty catch also hides failures such as
                // a bad path or missing rights. In that case the GetFiles call below throws as
                // well, its catch absorbs it, and lsFoundMSI stays empty.
                System.IO.Directory.CreateDirectory(NextFastPackage.DeployPath + "\\" + this.InternalPath); //maybe it exists from previous iterations of this code
            }
            catch { }
            lsDeliveriesPlus = "enabled";
            // Holds only a file name, not a folder. It stays empty when the folder has no .msi
            // file or cannot be read. With several matches, each one overwrites the previous, so
            // whichever file GetFiles returns last is kept.
            string lsFoundMSI = "";
            try
            {
                //probably only one file there anyway
                foreach (string sFile in Directory.GetFiles(NextFastPackage.DeployPath + "\\" + this.InternalPath, "*.msi", SearchOption.TopDirectoryOnly))
                {
                    // Path.GetFileName drops the folder, so a match such as
                    // <DeployPath>\<InternalPath>\setup.msi is stored as setup.msi.
                    // CreateDSMScripts, which receives this value, puts .\Extern$\ in front of it
                    // when it writes the SetupFile variable.
                    lsFoundMSI = Path.GetFileName(sFile);
                }
            }
            catch
            { }

            if (lsDeliveriesPlus == "enabled")
            {
                writeToLogFile("creating script", false);
                // Passes an empty customer template, so neither the "zenronix" header nor the
                // zenronix install block is produced. A shop download name starting with "edw"
                // still selects the source-package layout.
                string lsCurrentEScript = CreateDSMScriptsPlus(NextFastPackage.DeployAsString, NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.UninstallKey, loParameterTable,"");
                // Encoding.Default is the runtime's default text encoding. Any non-ASCII
                // characters in the script, such as the German umlauts of the source-package
                // layout, are written in that encoding. No byte-order mark is added, because
                // GetBytes returns only the encoded characters and WriteAllBytes writes exactly
                // those bytes.
                byte[] ByteArrayCreated = System.Text.Encoding.Default.GetBytes(lsCurrentEScript);
                // The complete generated script goes into the log. This makes the log a record of
                // exactly what was written to script.inc on this run.
                writeToLogFile("installscript is: " + lsCurrentEScript, false);
                // The script goes directly into DeployPath, one level above the InternalPath
                // folder that was created and searched above. File.WriteAllBytes replaces any
                // script.inc left from an earlier run without warning.
                File.WriteAllBytes(NextFastPackage.DeployPath + "\\script.inc", ByteArrayCreated);
            }
            else
            {
                writeToLogFile("creating script", false);
                string lsCurrentEScript = CreateDSMScripts("install",
                    NextFastPackage.DeployAsString,
                    NextFastPackage.Manufacturer,
                    NextFastPackage.Product,
                    NextFastPackage.Version,
                    NextFastPackage.UninstallKey,
                    NextFastPackage.ArchitectureAsString,
                    NextFastPackage.Languages,
                    NextFastPackage.MainInstallFolderx86,
                    NextFastPackage.MainInstallFolderx64,
                    NextFastPackage.MainInstallExe,
                    NextFastPackage.DescriptionEN,
                    loParameterTable,
                    NextFastPackage.UninstallKey,
                    lsFoundMSI,
                    "");
                byte[] ByteArrayCreated = System.Text.Encoding.Default.GetBytes(lsCurrentEScript);
                writeToLogFile("installscript is: " + lsCurrentEScript, false);
                File.WriteAllBytes(NextFastPackage.DeployPath + "\\script.inc", ByteArrayCreated);
            }

        }
        /// <summary>
        /// Builds a complete eScript with an installation part and an uninstallation part from
        /// package metadata and the parameter table. Only the "telsavex" template gets the
        /// generated MSI and browser-handling logic. Every other template falls through to a plain
        /// script built by GetMyDSMScript from the deploy XML's install and uninstall actions.
        /// </summary>
        public static string CreateDSMScripts(string lsType,
            string lsDeployXML,
            string lsManufacturer,
            string lsProduct,
            string lsVersion,
            string lsReleaseName,
            string lsArchitectures,
            string lsLanguages,
            string lsMainInstallFolderx86,
            string lsMainInstallFolderx64,
            string lsMainExeFile,
            string lsDescription,
            DataTable loParameterTable,
            string lsUninstallKey,
            string lsFoundMSI,
            string lsCustomerTemplate
            )
        {
            // Both action tables are built up front. Only the generic, non-telsavex branch at the
            // end actually uses them.
            DataTable ldtTable = clsNextDeployment.ConvertXMLToDataTable("install", lsDeployXML, false);
            DataTable ldtTableRemove = clsNextDeployment.ConvertXMLToDataTable("uninstall", lsDeployXML, false);
            //get language for pkgname
            string lsPKGLanguage = lsLanguages;
            // Any language list that contains a semicolon collapses to 'ML'. For example, 'de;en'
            // becomes 'ML', while a single 'de' is kept unchanged. The result feeds both the
            // default package name and the AppLang variable.
            if (lsPKGLanguage.Contains(";"))
            {
                lsPKGLanguage = "ML";
            };
            // Built-in defaults that the parameter rows below may override. The release starts at
            // '01', and the old product code and old software ID start empty. This way the Set
            // lines that use them are still written with a defined value when no parameter
            // supplies one.
            string lsSoftwareID = "101464";
            string lsPKGRelease = "01";
            string lsPKGProductCodeOld = "";
            string lsPKGSoftwareIDOld = "";
            // Default package name; spaces are removed from vendor and product only. Example:
            // vendor 'Some Vendor', product 'Tool Kit', release '2.0', languages 'de;en' and
            // architecture 'x64' give 'SomeVendor_ToolKit_2.0_ML_x64'. A non-empty pkgname
            // parameter replaces this whole value.
            string lsPKGName = lsManufacturer.Replace(" ", "") + "_" + lsProduct.Replace(" ", "") + "_" + lsReleaseName + "_" + lsPKGLanguage + "_" + lsArchitectures;
            // Names are compared in lower case, and the last matching row wins. softwareid is
            // taken even when its value is empty, which replaces the default with an empty
            // SoftwareID. pkgname, pkgrelease, productcodeold and softwareidold only override
            // their defaults when the value is non-empty.
            foreach (DataRow dr in loParameterTable.Rows)
            {
                if (dr["name"].ToString().ToLower() == "softwareid")
                {
                    lsSoftwareID = dr["value"].ToString();
                }
                if (dr["name"].ToString().ToLower() == "pkgname")
                {
                    if (dr["value"].ToString() != "")
                    {
                        lsPKGName = dr["value"].ToString();
                    }
                }
                if (dr["name"].ToString().ToLower() == "pkgrelease")
                {
                    if (dr["value"].ToString() != "")
                    {
                        lsPKGRelease = dr["value"].ToString();
                    }
                }
                if (dr["name"].ToString().ToLower() == "productcodeold")
                {
                    if (dr["value"].ToString() != "")
                    {
                        lsPKGProductCodeOld = dr["value"].ToString();
                    }
                }
                if (dr["name"].ToString().ToLower() == "softwareidold")
                {
                    if (dr["value"].ToString() != "")
                    {
                        lsPKGSoftwareIDOld = dr["value"].ToString();
                    }
                }
            }
            // All template text goes into this one builder in output order. Each AppendLine adds
            // Environment.NewLine, and the finished string is returned at the end without further
            // processing.
            StringBuilder loStringBuilder = new StringBuilder();
            //prepend the package header first
            if (lsCustomerTemplate == "zenronix")
            {
                //insert variables
                string lsZenronixCallNo = "";
                // Any parameter whose lower-cased name contains 'callno' counts, so names such as
                // 'CallNo' and 'zcallno' both match, and the last one wins. If nothing matches,
                // this header still prints a 'Call no.:' line with nothing after it.
                foreach (DataRow dr in loParameterTable.Rows)
                {
                    if (dr["name"].ToString().ToLower().Contains("callno"))
                    {
                        lsZenronixCallNo = dr["value"].ToString();
                    }
                }
                // The header shows the current date twice in dd.MM.yyyy form, taken from
                // DateTime.Now at generation time. Two runs on different days therefore produce
                // different script text even with identical input.
                loStringBuilder.AppendLine("!#####*** Package header ***#######################################################################################");
                loStringBuilder.AppendLine("!#");
                loStringBuilder.AppendLine("!#");
                loStringBuilder.AppendLine("!#          based on DSM eScript Template, version 1.06");
                loStringBuilder.AppendLine("!#          Built by: fentatia");
                loStringBuilder.AppendLine("!#          Date: " + DateTime.Now.ToString("dd.MM.yyyy"));
                loStringBuilder.AppendLine("!#          Call no.: " + lsZenronixCallNo);
                loStringBuilder.AppendLine("!#");
                loStringBuilder.AppendLine("!#          Change History: ");
                loStringBuilder.AppendLine("!#          " + DateTime.Now.ToString("dd.MM.yyyy") + " - fentatia: Package created");
                loStringBuilder.AppendLine("!#          YYYY-MM-DD: NAME_PACKAGE_MODIFIER@customer.example: DESCRIPTION WHAT WAS ADDED OR CHANGED");
                loStringBuilder.AppendLine("!#");
                loStringBuilder.AppendLine("!#");
                loStringBuilder.AppendLine("!###############################################################################################################");
                loStringBuilder.AppendLine("!");

            }
            // Lines that start with '!' are the comment lines of the generated script. This first
            // plain line names the package and is written for every template, after the optional
            // header.
            loStringBuilder.AppendLine("!" + lsPKGName);
            loStringBuilder.AppendLine("!");
            loStringBuilder.AppendLine("!");
            loStringBuilder.AppendLine("!=============================================================================================");
            loStringBuilder.AppendLine("!");

            //variables
            if (lsCustomerTemplate == "zenronix")
            {
                // The zenronix template only pre-sets the two return variables. It does not emit
                // the branding variables that the telsavex code below references, such as
                // %PkgName% and %SoftwareID%.
                loStringBuilder.AppendLine("Set('_L_ReturnInst','Empty')");
                loStringBuilder.AppendLine("Set('_L_returnUser','Empty')");
            }
            else
            {
                // Every template except zenronix gets this block, including the plain template
                // that is built from deploy-XML actions further down.
                loStringBuilder.AppendLine("!--------------------------------------------");
                loStringBuilder.AppendLine("! Variables ");
                loStringBuilder.AppendLine("!--------------------------------------------");
                loStringBuilder.AppendLine("!");
                loStringBuilder.AppendLine("!Fill in the variables according to the application portfolio database. This informations will be used for the package branding (via VB-Script)");
                // These Set lines define the script variables that later lines read back as
                // %PkgName%, %SoftwareID% and so on, including the arguments of the
                // PackageBranding.vbs calls. Values are placed between single quotes exactly as
                // given.
                loStringBuilder.AppendLine("Set('PkgName','" + lsPKGName + "')");
                loStringBuilder.AppendLine("Set('SoftwareID','" + lsSoftwareID + "')");
                loStringBuilder.AppendLine("Set('PkgRelease','" + lsPKGRelease + "')");
                loStringBuilder.AppendLine("Set('AppVendor','" + lsManufacturer + "')");
                loStringBuilder.AppendLine("Set('AppName','" + lsProduct + " " + lsVersion + "')");
                loStringBuilder.AppendLine("Set('AppVer','" + lsReleaseName + "')");
                loStringBuilder.AppendLine("Set('AppLang','" + lsPKGLanguage + "')");
                loStringBuilder.AppendLine("Set('AppArchit','" + lsArchitectures + "')");
                loStringBuilder.AppendLine("!");
            }
            //customer specific parameters
            if (lsCustomerTemplate == "telsavex")
            {
                //in case of question FLASH
                if (lsProduct.ToLower().Contains("flash"))
                {

                    // Product names are matched by lower-cased substrings, so one name can match
                    // several keywords. A product called 'Flash Player Plugin ActiveX' gets both
                    // the plugin line and the ActiveX line here.
                    loStringBuilder.AppendLine("!Fill in additional variables which can be used during the setup");
                    if (lsProduct.ToLower().Contains("plugin"))
                    {
                        loStringBuilder.AppendLine("Set('ProductCode_Plugin','" + lsUninstallKey + "')");
                    }
                    if (lsProduct.ToLower().Contains("activex"))
                    {
                        loStringBuilder.AppendLine("Set('ProductCode_ActiveX','" + lsUninstallKey + "')");
                    }
                    // LogDir is fixed to %windir%\temp. Every msiexec log path below is built from
                    // %LogDir%, which is expanded on the target machine when the script runs.
                    loStringBuilder.AppendLine("Set('LogDir','%windir%\\temp')");
                    // Inside the flash branch, a name that also contains 'java' gets a single
                    // SetupFile and Transform pair built from the MSI found in the package folder.
                    // Otherwise the flash-specific file variables follow.
                    if (lsProduct.ToLower().Contains("java"))
                    {
                        loStringBuilder.AppendLine("Set('SetupFile','.\\Extern$\\" + lsFoundMSI + "')");
                        loStringBuilder.AppendLine("Set('Transform','.\\Extern$\\setup.mst')");
                    }
                    else
                    {
                        loStringBuilder.AppendLine("Set('RemoveScript', '.\\Extern$\\RemoveFlash.vbs')");
                        // The folder layout depends on the keywords. With both 'plugin' and
                        // 'activex' in the name, each MSI and its setup.mst come from its own
                        // subfolder of Extern$. With only one keyword, they sit directly in
                        // Extern$. The MSI name is built from lsVersion; for version '32.0' the
                        // plugin file is install_flash_player_32.0_plugin.msi.
                        if (lsProduct.ToLower().Contains("plugin"))
                        {
                            if (lsProduct.ToLower().Contains("activex"))
                            {
                                loStringBuilder.AppendLine("Set('SetupFile_Plugin', '.\\Extern$\\plugin\\install_flash_player_" + lsVersion + "_plugin.msi')");
                                loStringBuilder.AppendLine("Set('Transform_Plugin', '.\\Extern$\\plugin\\setup.mst')");
                            }
                            else
                            {
                                loStringBuilder.AppendLine("Set('SetupFile_Plugin', '.\\Extern$\\install_flash_player_" + lsVersion + "_plugin.msi')");
                                loStringBuilder.AppendLine("Set('Transform_Plugin', '.\\Extern$\\setup.mst')");
                            }
                        }
                        if (lsProduct.ToLower().Contains("activex"))
                        {
                            if (lsProduct.ToLower().Contains("plugin"))
                            {
                                loStringBuilder.AppendLine("Set('SetupFile_ActiveX', '.\\Extern$\\activex\\install_flash_player_" + lsVersion + "_active_x.msi')");
                                loStringBuilder.AppendLine("Set('Transform_ActiveX', '.\\Extern$\\activex\\setup.mst')");
                            }
                            else
                            {
                                loStringBuilder.AppendLine("Set('SetupFile_ActiveX', '.\\Extern$\\install_flash_player_" + lsVersion + "_active_x.msi')");
                                loStringBuilder.AppendLine("Set('Transform_ActiveX', '.\\Extern$\\setup.mst')");
                            }
                        }
                        if (lsProduct.ToLower().Contains("flash"))
                        {
                            if (lsProduct.ToLower().Contains("plugin"))
                            {
                                loStringBuilder.AppendLine("Set('ErrorCode_Plugin', '0')");
                            }
                            if (lsProduct.ToLower().Contains("activex"))
                            {
                                loStringBuilder.AppendLine("Set('ErrorCode_ActiveX', '0')");
                            }
                        }
                        // In this branch ErrorCodeX starts at '0'. Non-flash products further down
                        // start their result variables at '1603' instead.
                        loStringBuilder.AppendLine("Set('ErrorCodeX', '0')");
                        // Unlike the lookups at the top of the method, these two loops stop at the
                        // first matching row, so with duplicate names the first value wins.
                        // Without a matching row no Set line is written at all, and this script
                        // never sets %ProductCode_Plugin_Old% or %PackageName_Old%.
                        foreach (DataRow dr in loParameterTable.Rows)
                        {
                            if (dr["name"].ToString().ToLower() == "productcodepluginold")
                            {
                                loStringBuilder.AppendLine("Set('ProductCode_Plugin_Old', '" + dr["value"].ToString() + "')");
                                break;
                            }
                        }
                        foreach (DataRow dr in loParameterTable.Rows)
                        {
                            if (dr["name"].ToString().ToLower() == "packagenameold")
                            {
                                loStringBuilder.AppendLine("Set('PackageName_Old', '" + dr["value"].ToString() + "')");
                                break;
                            }
                        }
                        // The old ActiveX product code comes from the productcodeold parameter
                        // read at the top of the method. It is written even when it is empty.
                        loStringBuilder.AppendLine("Set('ProductCode_ActiveX_Old', '" + lsPKGProductCodeOld + "')");
                        // This is a fixed uninstall key name, not a product code. The install part
                        // for names containing both 'plugin' and 'activex' checks it to decide
                        // whether to run the bundled uninstall_flash_player.exe.
                        loStringBuilder.AppendLine("Set('Uninstkey_Installer_ActiveX', 'Adobe Flash Player ActiveX')");
                    }
                }
                else
                {
                    // Non-flash products get one product-code pair: ProductCode from
                    // lsUninstallKey and ProductCodeOld from the productcodeold parameter. The
                    // generic uninstall-then-install routine reads both.
                    loStringBuilder.AppendLine("!Fill in additional variables which can be used during the setup");
                    loStringBuilder.AppendLine("Set('ProductCodeOld','" + lsPKGProductCodeOld + "')");
                    loStringBuilder.AppendLine("Set('ProductCode','" + lsUninstallKey + "')");
                    loStringBuilder.AppendLine("Set('LogDir','%windir%\\temp')");
                    // Both the 'java' case and every other non-flash case point SetupFile at the
                    // MSI found in the package folder under .\Extern$\, and Transform at setup.mst
                    // there. If no MSI was found, the SetupFile path ends in Extern$\ with no file
                    // name.
                    if (lsProduct.ToLower().Contains("java"))
                    {
                        loStringBuilder.AppendLine("Set('SetupFile','.\\Extern$\\" + lsFoundMSI + "')");
                        loStringBuilder.AppendLine("Set('Transform','.\\Extern$\\setup.mst')");
                    }
                    else if (!lsProduct.ToLower().Contains("flash"))
                    {
                        loStringBuilder.AppendLine("Set('SetupFile','.\\Extern$\\" + lsFoundMSI + "')");
                        loStringBuilder.AppendLine("Set('Transform','.\\Extern$\\setup.mst')");
                    }
                    // Both result variables start at '1603', not '0'. ExecuteEx overwrites them
                    // when it runs, and until then any test for '0' or '3010' on them fails.
                    loStringBuilder.AppendLine("Set('ErrorCode','1603')");
                    loStringBuilder.AppendLine("Set('ErrorCodeX','1603')");
                }
                // Written for every product of this template. The install part reads it when it
                // deletes the branding key left by the previous version.
                loStringBuilder.AppendLine("Set('SoftwareID_OLD','" + lsPKGSoftwareIDOld + "')");
                loStringBuilder.AppendLine("!");


                //now we got the variables, set preparation
                //--------------------------------------------
                // INSTALLATION
                //--------------------------------------------
                loStringBuilder.AppendLine("!--------------------------------------------");
                loStringBuilder.AppendLine("! INSTALLATION");
                loStringBuilder.AppendLine("!--------------------------------------------");
                // In uninstall mode the whole install part is skipped by jumping to the EOS label,
                // which sits directly before $BeginUninstallScript. The Else line opens the
                // install-mode block that the following lines fill.
                loStringBuilder.AppendLine("If CheckInstallMode(imUninstall)");
                loStringBuilder.AppendLine(" goto EOS");
                loStringBuilder.AppendLine("Else");
                loStringBuilder.AppendLine("!");
                //https://helpx.adobe.com/flash-player/kb/missing-products-flash-player-installation.html
                //https://helpx.adobe.com/flash-player/kb/system-level-flash-player-admins.html
                if (lsProduct.ToLower().Contains("activex") || lsProduct.ToLower().Contains("java"))
                {
                    // Wait loop for iexplore.exe, written for names containing 'activex' or
                    // 'java'. LoopCounter starts at 0, and each pass that finds the process shows
                    // the message, sleeps and increments the counter. The pass that starts with
                    // LoopCounter '2' kills the process before the increment. So the user sees
                    // three prompts, the kill happens on the third pass, and the loop ends once
                    // the query no longer finds the process.
                    loStringBuilder.AppendLine("!Check if applications are running. If yes present a Message Box for the user that he has to close them before the installation can start. Replace ApplicationName, ProcessName and XXX.");
                    loStringBuilder.AppendLine("Set('LoopCounter','0')");
                    loStringBuilder.AppendLine(": LoopIE");
                    loStringBuilder.AppendLine("Set('InternetExplorer','0')");
                    loStringBuilder.AppendLine("Set('WMI_Name','0')");
                    // WMISimpleQuery reads the Name of a matching Win32_Process into WMI_Name,
                    // formed from the 'WMI_' prefix and the indented property line. WMI_Name is
                    // reset to '0' before each query, so a pass without a match leaves the counter
                    // variable at '0' and ends the loop.
                    loStringBuilder.AppendLine("WMISimpleQuery('\\\\.\\root\\cimv2','Win32_Process','Name=iexplore.exe','WMI_')");
                    loStringBuilder.AppendLine(" Name");
                    loStringBuilder.AppendLine("EndProc/TS");
                    loStringBuilder.AppendLine("If %WMI_Name%='iexplore.exe'");
                    loStringBuilder.AppendLine(" IncrementVar('InternetExplorer','1')");
                    loStringBuilder.AppendLine("If not %InternetExplorer%='0'");
                    loStringBuilder.AppendLine(" MsgBox");
                    loStringBuilder.AppendLine("  Please close all Internet Explorer Windows to be able to install " + lsManufacturer + " " + lsProduct + ". The Process will be terminated otherwise.");
                    loStringBuilder.AppendLine(" EndProc/TU");
                    loStringBuilder.AppendLine(" Sleep('30')");
                    loStringBuilder.AppendLine(" If %LoopCounter%='2'");
                    loStringBuilder.AppendLine("  KillProcess('iexplore.exe',kpByFileName+kpKillAll)/TS");
                    loStringBuilder.AppendLine(" IncrementVar('LoopCounter','1')");
                    loStringBuilder.AppendLine(" goto LoopIE");
                    loStringBuilder.AppendLine("! ");

                }
                //https://helpx.adobe.com/flash-player/kb/system-level-flash-player-admins.html#Error%20installing%20Flash%20Player%20-%20Files%20in%20use
                if (lsProduct.ToLower().Contains("plugin") || lsProduct.ToLower().Contains("java"))
                {
                    // Two further browser-process loops follow the same three-prompt pattern,
                    // written for names containing 'plugin' or 'java'. LoopCounter is reset before
                    // each loop, and each loop has its own label so that the gotos do not collide.
                    loStringBuilder.AppendLine("!Check if the Firefox.exe process is running and if yes show user a message box which he has to accept.");
                    loStringBuilder.AppendLine("Set('LoopCounter','0')");
                    loStringBuilder.AppendLine(": Inst_Loop_Firefox");
                    loStringBuilder.AppendLine("Set('Firefox','0')");
                    loStringBuilder.AppendLine("Set('WMI_Name','0')");
                    loStringBuilder.AppendLine("WMISimpleQuery('\\\\.\\root\\cimv2','Win32_Process','Name=firefox.exe','WMI_')");
                    loStringBuilder.AppendLine(" Name");
                    loStringBuilder.AppendLine("EndProc/TS");
                    loStringBuilder.AppendLine("If %WMI_Name%='firefox.exe'");
                    loStringBuilder.AppendLine(" IncrementVar('Firefox','1')");
                    loStringBuilder.AppendLine("If not %Firefox%='0'");
                    loStringBuilder.AppendLine(" MsgBox");
                    loStringBuilder.AppendLine("  Please close all Firefox to be able to install " + lsManufacturer + " " + lsProduct + ". The Process will be terminated otherwise.");
                    loStringBuilder.AppendLine(" EndProc/TU");
                    loStringBuilder.AppendLine(" Sleep('30')");
                    loStringBuilder.AppendLine(" If %LoopCounter%='2'");
                    loStringBuilder.AppendLine("  KillProcess('firefox.exe',kpByFileName+kpKillAll)/TS");
                    loStringBuilder.AppendLine(" IncrementVar('LoopCounter','1')");
                    loStringBuilder.AppendLine(" goto Inst_Loop_Firefox");
                    loStringBuilder.AppendLine("! ");

                    loStringBuilder.AppendLine("!Check if the Opera.exe process is running and if yes show user a message box which he has to accept.");
                    loStringBuilder.AppendLine("Set('LoopCounter','0')");
                    loStringBuilder.AppendLine(": Inst_Loop_Opera");
                    loStringBuilder.AppendLine("Set('Opera','0')");
                    loStringBuilder.AppendLine("Set('WMI_Name','0')");
                    loStringBuilder.AppendLine("WMISimpleQuery('\\\\.\\root\\cimv2','Win32_Process','Name=opera.exe','WMI_')");
                    loStringBuilder.AppendLine(" Name");
                    loStringBuilder.AppendLine("EndProc/TS");
                    loStringBuilder.AppendLine("If %WMI_Name%='opera.exe'");
                    loStringBuilder.AppendLine(" IncrementVar('Opera','1')");
                    loStringBuilder.AppendLine("If not %Opera%='0'");
                    loStringBuilder.AppendLine(" MsgBox");
                    loStringBuilder.AppendLine("  Please close all Opera to be able to install " + lsManufacturer + " " + lsProduct + ". The Process will be terminated otherwise.");
                    loStringBuilder.AppendLine(" EndProc/TU");
                    loStringBuilder.AppendLine(" Sleep('30')");
                    loStringBuilder.AppendLine(" If %LoopCounter%='2'");
                    loStringBuilder.AppendLine("  KillProcess('opera.exe',kpByFileName+kpKillAll)/TS");
                    loStringBuilder.AppendLine(" IncrementVar('LoopCounter','1')");
                    loStringBuilder.AppendLine(" goto Inst_Loop_Opera");
                }
                
                loStringBuilder.AppendLine("! ");

                //proceed special product type -------------------------------------------

                bool lbDone = false;
                // lbDone records whether a product-specific install routine was written. While it
                // stays false, the generic uninstall-then-install routine below is appended
                // instead. The same flag is reset and reused for the uninstall part.
                if (lsCustomerTemplate == "telsavex")
                {
                    if (lsProduct.ToLower().Contains("flash"))
                    {
                        lbDone = true;
                        //--------------------------------------------
                        //Flash Control Panel
                        //--------------------------------------------

                        loStringBuilder.AppendLine("!Check if applications are running. If yes present a Message Box for the user that he has to close them before the installation can start. Replace ApplicationName, ProcessName and XXX.");
                        // The same three-prompt loop, here for the FlashPlayerApp.exe process. Its
                        // kill call adds kpKillChildrenToo to the flags used by the browser loops.
                        loStringBuilder.AppendLine("Set('LoopCounter','0')");
                        loStringBuilder.AppendLine(": LoopFlashPanel");
                        loStringBuilder.AppendLine("Set('FlashPanelRunning','0')");
                        loStringBuilder.AppendLine("Set('WMI_Name','0')");
                        loStringBuilder.AppendLine("WMISimpleQuery('\\\\.\\root\\cimv2','Win32_Process','Name=FlashPlayerApp.exe','WMI_')");
                        loStringBuilder.AppendLine(" Name");
                        loStringBuilder.AppendLine("EndProc/TS");
                        loStringBuilder.AppendLine("If %WMI_Name%='FlashPlayerApp.exe'");
                        loStringBuilder.AppendLine(" IncrementVar('FlashPanelRunning','1')");
                        loStringBuilder.AppendLine("If not %FlashPanelRunning%='0'");
                        loStringBuilder.AppendLine(" MsgBox");
                        loStringBuilder.AppendLine("  Please close Flash Control Panel windows to be able to install a new version of FlashThe Process(es) will be terminated otherwise.");
                        loStringBuilder.AppendLine(" EndProc/TU");
                        loStringBuilder.AppendLine(" Sleep('30')");
                        loStringBuilder.AppendLine(" If %LoopCounter%='2'");
                        loStringBuilder.AppendLine("  KillProcess('FlashPlayerApp.exe',kpKillChildrenToo+kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine(" IncrementVar('LoopCounter','1')");
                        loStringBuilder.AppendLine(" goto LoopFlashPanel");
                        loStringBuilder.AppendLine("! ");
                        //https://helpx.adobe.com/flash-player/kb/missing-products-flash-player-installation.html
                        loStringBuilder.AppendLine("!Check if the application is already installed and if a reinstall of the application is desired.");
                        // With both keywords, the install starts with a repair. If the plugin
                        // product key exists under Wow6432Node, it is repaired with msiexec
                        // /fvomus, then the ActiveX product if present, and the script ends with
                        // branding and Done. A plugin repair result other than '0' or '3010' ends
                        // it as Failed. Only when the plugin key is absent does the flow go on to
                        // remove old versions and install.
                        if (lsProduct.ToLower().Contains("plugin") && lsProduct.ToLower().Contains("activex"))
                        {
                            loStringBuilder.AppendLine("If RegKeyExists('HKLM\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%ProductCode_Plugin%')");
                            loStringBuilder.AppendLine(" ExecuteEx('msiexec.exe /fvomus \"%ProductCode_Plugin%\" REBOOT=ReallySuppress ALLUSERS=1 ARPNOMODIFY=1 ARPNOREMOVE=1 ARPNOREPAIR=1 /qb-! /l*v \"%LogDir%\\%PkgName%_Plugin_Repair.log\"','ErrorCode_Plugin','')/?/TS");
                            loStringBuilder.AppendLine(" If %ErrorCode_Plugin%='3010' or %ErrorCode_Plugin%='0'");
                            loStringBuilder.AppendLine("  If RegKeyExists('HKLM\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%ProductCode_ActiveX%')");
                            loStringBuilder.AppendLine("   ExecuteEx('msiexec.exe /fvomus \"%ProductCode_ActiveX%\" REBOOT=ReallySuppress ALLUSERS=1 ARPNOMODIFY=1 ARPNOREMOVE=1 ARPNOREPAIR=1 /qb-! /l*v \"%LogDir%\\%PkgName%_ActiveX_Repair.log\"','ErrorCode_ActiveX','')/?/TS");
                            loStringBuilder.AppendLine("   If not %ErrorCode_ActiveX%='0'");
                            loStringBuilder.AppendLine("    If not %ErrorCode_ActiveX%='3010'");
                            loStringBuilder.AppendLine("     ExitProcEx(Failed,'%PkgName%_Activex Repair of installation failed. Return code %ErrorCode_ActiveX%')");
                            loStringBuilder.AppendLine("  Execute('wscript \".\\Extern$\\PackageBranding.vbs\" install %SoftwareID% %PkgName% %PkgRelease% \"%AppVendor%\" \"%AppName%\" %AppVer% %AppLang% %AppArchit%')/?/x64/TS");
                            loStringBuilder.AppendLine("  ExitProc(Done)");
                            loStringBuilder.AppendLine(" Else");
                            loStringBuilder.AppendLine("  ExitProcEx(Failed,'%PkgName%_Plugin Repair of installation failed. Return code %ErrorCode_Plugin%')");
                            loStringBuilder.AppendLine("! ");
                            // RemOldVersion becomes '1' when any of the three old-version checks
                            // finds its key: the old plugin, the old ActiveX product, or the
                            // installer-based ActiveX entry. Any msiexec /x result other than '0'
                            // or '3010' stops the script as Failed.
                            loStringBuilder.AppendLine("!Uninstall old Version of FlashPlayer");
                            loStringBuilder.AppendLine("Set('RemOldVersion','0')");
                            loStringBuilder.AppendLine("If RegKeyExistsEx('HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%ProductCode_Plugin_Old%',)");
                            loStringBuilder.AppendLine(" Set('RemOldVersion','1')");
                            loStringBuilder.AppendLine(" ExecuteEx('msiexec.exe /x \"%ProductCode_Plugin_Old%\" REBOOT=ReallySuppress /qb-! /l*v \"%LogDir%\\%PackageName_Old%_Plugin_Uninstall.log\"','ErrorCode_Plugin','')/?/TS");
                            loStringBuilder.AppendLine(" If not %ErrorCode_Plugin%='0'");
                            loStringBuilder.AppendLine("  If not %ErrorCode_Plugin%='3010'");
                            loStringBuilder.AppendLine("   ExitProcEx(Failed,'%PackageName_Old% uninstallation of Plugin failed. Return code %ErrorCode_Plugin%')");
                            loStringBuilder.AppendLine("If RegKeyExistsEx('HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%ProductCode_ActiveX_Old%',)");
                            loStringBuilder.AppendLine(" Set('RemOldVersion','1')");
                            loStringBuilder.AppendLine(" ExecuteEx('msiexec.exe /x \"%ProductCode_ActiveX_Old%\" REBOOT=ReallySuppress /qb-! /l*v \"%LogDir%\\%PackageName_Old%_ActiveX_Uninstall.log\"','ErrorCode_ActiveX','')/?/TS");
                            loStringBuilder.AppendLine(" If not %ErrorCode_ActiveX%='0'");
                            loStringBuilder.AppendLine("  If not %ErrorCode_ActiveX%='3010'");
                            loStringBuilder.AppendLine("   ExitProcEx(Failed,'%PackageName_Old% uninstallation of ActiveX failed. Return code %ErrorCode_ActiveX%')");
                            loStringBuilder.AppendLine("If RegKeyExistsEx('HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%Uninstkey_Installer_ActiveX%',)");
                            loStringBuilder.AppendLine(" Set('RemOldVersion','1')");
                            loStringBuilder.AppendLine(" Execute('\".\\Extern$\\uninstall_flash_player.exe\" -uninstall')/?/TS");
                            // The branding key for the old software ID is deleted only when
                            // something old was actually removed. The cleanup call after it is
                            // also indented one level, and it passes RemoveScript to wscript.
                            loStringBuilder.AppendLine("If %RemOldVersion%='1'");
                            loStringBuilder.AppendLine(" RegDeleteKey('HKEY_LOCAL_MACHINE\\SOFTWARE\\Telsavex\\SW\\%SoftwareID_Old%','',reUseX64Hive)/TS");

                            loStringBuilder.AppendLine("! Run Script to clean Flash directory");
                            loStringBuilder.AppendLine(" Execute('wscript \"%RemoveScript%\"')/?/x64/TS");
                            loStringBuilder.AppendLine("!   ");
                        }
                        else
                        {
                            // ActiveX-only case. If the ActiveX product key is found in the native
                            // Uninstall path, a repair runs and the script ends there, either as
                            // Done after branding or as Failed. The old-version removal and fresh
                            // install below only run when that key is absent.
                            loStringBuilder.AppendLine("!");
                            loStringBuilder.AppendLine("If RegKeyExistsEx('HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%ProductCode_ActiveX%',)");
                            loStringBuilder.AppendLine(" ExecuteEx('msiexec.exe /fvomus \"%ProductCode_ActiveX%\" REBOOT=ReallySuppress ALLUSERS=1 ARPNOMODIFY=1 ARPNOREMOVE=1 ARPNOREPAIR=1 /qb-! /l*v \"%LogDir%\\%PkgName%_ActiveX_Repair.log\"','ErrorCode_ActiveX','')/?/TS");
                            loStringBuilder.AppendLine(" If %ErrorCode%='3010' or %ErrorCode%='0'");
                            loStringBuilder.AppendLine("  Execute('wscript \".\\Extern$\\PackageBranding.vbs\" install %SoftwareID% %PkgName% %PkgRelease% \"%AppVendor%\" \"%AppName%\" %AppVer% %AppLang% %AppArchit%')/x64/TS");
                            loStringBuilder.AppendLine("  ExitProc(Done)");
                            loStringBuilder.AppendLine(" Else");
                            loStringBuilder.AppendLine("  ExitProcEx(Failed,'%PkgName% Repair of installation failed. Return code %ErrorCode%')");
                            loStringBuilder.AppendLine("!      ");
                            loStringBuilder.AppendLine("!Uninstall old Version of FlashPlayer");
                            // The old ActiveX product is removed only if its key exists. A result
                            // of '0' or '3010' deletes the old branding key; any other result
                            // fails the script.
                            loStringBuilder.AppendLine("Set('RemOldVersion','0')");
                            loStringBuilder.AppendLine("If RegKeyExistsEx('HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%ProductCode_ActiveX_Old%',)");
                            loStringBuilder.AppendLine(" ExecuteEx('msiexec.exe /x \"%ProductCode_ActiveX_Old%\" REBOOT=ReallySuppress /qb-! /l*v \"%LogDir%\\%PackageName_Old%_ActiveX_Uninstall.log\"','ErrorCode_ActiveX','')/?/TS");
                            loStringBuilder.AppendLine(" If %ErrorCode_ActiveX%='0' or %ErrorCode_ActiveX%='3010'");
                            loStringBuilder.AppendLine("  RegDeleteKey('HKEY_LOCAL_MACHINE\\SOFTWARE\\Telsavex\\SW\\%SoftwareID_OLD%','',reUseX64Hive)/TS");
                            loStringBuilder.AppendLine(" Else");
                            loStringBuilder.AppendLine("  ExitProcEx(Failed,'Old Package uninstallation failed. Return code %ErrorCode%')");
                            loStringBuilder.AppendLine("!   ");
                            loStringBuilder.AppendLine("!Install FlashPlayer");
                            // The fresh ActiveX install runs only when the registry CurrentVersion
                            // string compares lower than '6.3'. Otherwise no MSI runs here, and
                            // the flow continues to the branding call written further down.
                            loStringBuilder.AppendLine("If RegValue('HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion','CurrentVersion',reUseX64Hive)<'6.3'");
                            loStringBuilder.AppendLine(" ExecuteEx('msiexec.exe /i \"%SetupFile_ActiveX%\" TRANSFORMS=\"%Transform_ActiveX%\" REBOOT=ReallySuppress ALLUSERS=1 ARPNOMODIFY=1 ARPNOREMOVE=1 ARPNOREPAIR=1 /qb-! /l*v \"%LogDir%\\%PkgName%_ActiveX_Install.log\"','ErrorCode_ActiveX','')/?/TS");
                            loStringBuilder.AppendLine(" If not %ErrorCode_ActiveX%='0' or If not %ErrorCode_ActiveX%='3010'");
                            loStringBuilder.AppendLine("  ExitProcEx(Failed,'%PkgName% installation of ActiveX failed. Return code %ErrorCode_ActiveX%')");
                            loStringBuilder.AppendLine("!");
                        }

                        //https://helpx.adobe.com/flash-player/kb/missing-products-flash-player-installation.html
                        if (lsProduct.ToLower().Contains("plugin") && lsProduct.ToLower().Contains("activex"))
                        {
                            // Fresh installs for the two-keyword case. The plugin MSI always runs,
                            // and the ActiveX MSI runs only under the same '6.3' version test. The
                            // inner keyword checks always hold here, because the outer condition
                            // already requires both words.
                            loStringBuilder.AppendLine("!Install FlashPlayer");
                            loStringBuilder.AppendLine("Set('ErrorCode_ActiveX','0')");
                            if (lsProduct.ToLower().Contains("plugin"))
                            {
                                loStringBuilder.AppendLine("Set('ErrorCode_Plugin','0')");
                                loStringBuilder.AppendLine("!Install FlashPlayerPlugin ");
                                loStringBuilder.AppendLine("ExecuteEx('msiexec.exe /i \"%SetupFile_Plugin%\" TRANSFORMS=\"%Transform_Plugin%\" /qb-! /l*v \"%LogDir%\\%PkgName%_Plugin_Install.log\"','ErrorCode_Plugin','')/?/TS");
                                loStringBuilder.AppendLine("If not %ErrorCode_Plugin%='0'");
                                loStringBuilder.AppendLine(" If not %ErrorCode_Plugin%='3010'");
                                loStringBuilder.AppendLine("  ExitProcEx(Failed,'%PkgName% installation of Plugin failed. Return code %ErrorCode_Plugin%')");
                            }
                            if (lsProduct.ToLower().Contains("activex"))
                            {
                                loStringBuilder.AppendLine("!Install FlashPlayerActiveX  nur auf Windows 7");
                                loStringBuilder.AppendLine("If RegValue('HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion','CurrentVersion',reUseX64Hive)<'6.3'");
                                loStringBuilder.AppendLine(" ExecuteEx('msiexec.exe /i \"%SetupFile_ActiveX%\" TRANSFORMS=\"%Transform_ActiveX%\" /qb-! /l*v \"%LogDir%\\%PkgName%_ActiveX_Install.log\"','ErrorCode_ActiveX','')/?/TS");
                                loStringBuilder.AppendLine(" If not %ErrorCode_ActiveX%='0'");
                                loStringBuilder.AppendLine("  If not %ErrorCode_ActiveX%='3010'");
                                loStringBuilder.AppendLine("  ExitProcEx(Failed,'%PkgName% installation of ActiveX failed. Return code %ErrorCode_ActiveX%')");
                                loStringBuilder.AppendLine("!");
                            }
                        }
                    }
                    // Names containing 'java' get two process loops, one checking for javaw.exe
                    // and one for jp2launcher.exe. In both loops the kill step ends the same five
                    // Java-related processes. lbDone is then set, so the generic routine below is
                    // not appended for such names.
                    if (lsProduct.ToLower().Contains("java"))
                    {
                        lbDone = true;
                        loStringBuilder.AppendLine("!Check if applications are running. If yes present a Message Box for the user that he has to close them before the installation can start. Replace ApplicationName, ProcessName and XXX.");
                        loStringBuilder.AppendLine("Set('LoopCounter','0')");
                        loStringBuilder.AppendLine(": LoopJREJAVAW");
                        loStringBuilder.AppendLine("Set('JRE','0')");
                        loStringBuilder.AppendLine("Set('WMI_Name','0')");
                        loStringBuilder.AppendLine("WMISimpleQuery('\\\\.\\root\\cimv2','Win32_Process','Name=javaw.exe','WMI_')");
                        loStringBuilder.AppendLine(" Name");
                        loStringBuilder.AppendLine("EndProc/TS");
                        loStringBuilder.AppendLine("If %WMI_Name%='javaw.exe'");
                        loStringBuilder.AppendLine(" IncrementVar('JRE','1')");
                        loStringBuilder.AppendLine("If not %JRE%='0'");
                        loStringBuilder.AppendLine(" MsgBox");
                        loStringBuilder.AppendLine("  Please close all Java related windows and consoles to be able to install a new version of Java Runtime. The Process(es) will be terminated otherwise.");
                        loStringBuilder.AppendLine(" EndProc/TU");
                        loStringBuilder.AppendLine(" Sleep('30')");
                        loStringBuilder.AppendLine(" If %LoopCounter%='2'");
                        loStringBuilder.AppendLine("  KillProcess('jp2launcher.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine("  KillProcess('javacpl.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine("  KillProcess('javaw.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine("  KillProcess('javaws.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine("  KillProcess('java.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine(" IncrementVar('LoopCounter','1')");
                        loStringBuilder.AppendLine(" goto LoopJREJAVAW");
                        loStringBuilder.AppendLine("! ");
                        loStringBuilder.AppendLine("!Check if applications are running. If yes present a Message Box for the user that he has to close them before the installation can start. Replace ApplicationName, ProcessName and XXX.");
                        loStringBuilder.AppendLine("Set('LoopCounter','0')");
                        loStringBuilder.AppendLine(": LoopJRELauncher");
                        loStringBuilder.AppendLine("Set('JRE','0')");
                        loStringBuilder.AppendLine("Set('WMI_Name','0')");
                        loStringBuilder.AppendLine("WMISimpleQuery('\\\\.\\root\\cimv2','Win32_Process','Name=jp2launcher.exe','WMI_')");
                        loStringBuilder.AppendLine(" Name");
                        loStringBuilder.AppendLine("EndProc/TS");
                        loStringBuilder.AppendLine("If %WMI_Name%='jp2launcher.exe'");
                        loStringBuilder.AppendLine(" IncrementVar('JRE','1')");
                        loStringBuilder.AppendLine("If not %JRE%='0'");
                        loStringBuilder.AppendLine(" MsgBox");
                        loStringBuilder.AppendLine("  Please close all Java related windows and consoles to be able to install a new version of Java Runtime. The Process(es) will be terminated otherwise.");
                        loStringBuilder.AppendLine(" EndProc/TU");
                        loStringBuilder.AppendLine(" Sleep('30')");
                        loStringBuilder.AppendLine(" If %LoopCounter%='2'");
                        loStringBuilder.AppendLine("  KillProcess('jp2launcher.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine("  KillProcess('javacpl.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine("  KillProcess('javaw.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine("  KillProcess('javaws.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine("  KillProcess('java.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine(" IncrementVar('LoopCounter','1')");
                        loStringBuilder.AppendLine(" goto LoopJRELauncher");
                    }
                    //https://helpx.adobe.com/flash-player/kb/missing-products-flash-player-installation.html
                    if (lsProduct.ToLower().Contains("flash"))
                    {
                        // Final step of every flash install path: the branding script runs and the
                        // script ends as Done. It is written after the java block, so a name
                        // containing both keywords gets the java loops before it.
                        lbDone = true;
                        loStringBuilder.AppendLine("   Execute('wscript \".\\Extern$\\PackageBranding.vbs\" install %SoftwareID% %PkgName% %PkgRelease% \"%AppVendor%\" \"%AppName%\" %AppVer% %AppLang% %AppArchit%')/x64/TS");
                        loStringBuilder.AppendLine("   ExitProc(Done)");
                    }
                }
                // This is the generic MSI path, used for non-flash, non-java telsavex products. It
                // uninstalls any existing copy of ProductCode and then reinstalls it. 3010 from
                // that uninstall is treated as a failure rather than a success.
                if (lbDone == false)
                {
                    loStringBuilder.AppendLine("! ");
                    loStringBuilder.AppendLine("!Check if the application is already installed. Launch uninstall/install if so. REPAIR NOT SUPPORTED BY THIS ROUTINE");
                    loStringBuilder.AppendLine("If RegKeyExists('HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%ProductCode%')");
                    loStringBuilder.AppendLine(" ExecuteEx('msiexec.exe /x \"%ProductCode%\" REBOOT=ReallySuppress /qb-! /l*v \"%LogDir%\\%PkgName%_Uninstall.log\"','ErrorCodeX','')/?/TS");
                    // Only a clean '0' from the removal leads to the reinstall. The reinstall then
                    // accepts '0' or '3010', runs the branding script and ends as Done.
                    loStringBuilder.AppendLine(" If %ErrorCodeX%='0'");
                    loStringBuilder.AppendLine("  ExecuteEx('msiexec.exe /i \"%SetupFile%\" TRANSFORMS=\"%Transform%\" ARPNOREMOVE=1 ARPNOMODIFY=1 ARPNOREPAIR=1 /qb-! /l*v \"%LogDir%\\%PkgName%_Install.log\"','ErrorCode','')/?/TS");
                    loStringBuilder.AppendLine("  If %ErrorCode%='0' or %ErrorCode%='3010'");
                    loStringBuilder.AppendLine("   Execute('wscript \".\\Extern$\\PackageBranding.vbs\" install %SoftwareID% %PkgName% %PkgRelease% \"%AppVendor%\" \"%AppName%\" %AppVer% %AppLang% %AppArchit%')/x64/TS");
                    loStringBuilder.AppendLine("   ExitProc(Done)");
                    loStringBuilder.AppendLine("  Else");
                    loStringBuilder.AppendLine("   ExitProcEx(Failed,'%PkgName% Reinstall of installation failed. Return code %ErrorCode%')");
                    loStringBuilder.AppendLine(" Else");
                    loStringBuilder.AppendLine("  If %ErrorCodeX%='3010'");
                    if (lsCustomerTemplate == "telsavex")
                    {
                        loStringBuilder.AppendLine("!   Run the VB-Script which removes the Telsavex Brandingkeys");
                    }
                    loStringBuilder.AppendLine("  ExitProcEx(Failed,'%PkgName% uninstall process of the repair process failed. Return code %ErrorCodeX%')");
                    loStringBuilder.AppendLine("!  ");
                    // Removal of the old version uses the ProductCodeOld key under Wow6432Node. On
                    // '0' the old branding key is deleted, SPF_cleanup.vbs runs, and the flow
                    // continues to the install. On '3010' the same cleanup runs and the script
                    // stops as Failed with a reboot request.
                    loStringBuilder.AppendLine("!Check if older Version is installed and remove if so");
                    loStringBuilder.AppendLine("If RegKeyExists('HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%ProductCodeOld%')");
                    // This log path holds the package name computed in C# rather than %PkgName%.
                    // Both give the same text, because PkgName was set from lsPKGName above.
                    loStringBuilder.AppendLine(" ExecuteEx('msiexec /X \"%ProductCodeOld%\" REBOOT=ReallySuppress /qb-! /l*v \"%LogDir%\\" + lsPKGName + "_Uninstall.log\"','ErrorCodeX','')/?/TS");
                    loStringBuilder.AppendLine(" If %ErrorCodeX%='0'");
                    if (lsCustomerTemplate == "telsavex")
                    {
                        loStringBuilder.AppendLine("!  Remove branding keys from previous version");
                        loStringBuilder.AppendLine("  RegDeleteKey('HKEY_LOCAL_MACHINE\\SOFTWARE\\Telsavex\\SW\\%SoftwareID_OLD%','',reUseX64Hive)/TS");
                        loStringBuilder.AppendLine("!  Run cleanup script");
                        loStringBuilder.AppendLine("  Execute('cscript \".\\Extern$\\SPF_cleanup.vbs\"')/?/x64/TS");
                    }
                    loStringBuilder.AppendLine(" Else");
                    loStringBuilder.AppendLine("  If %ErrorCodeX%='3010'");
                    if (lsCustomerTemplate == "telsavex")
                    {
                        loStringBuilder.AppendLine("!   Remove branding keys from previous version");
                        loStringBuilder.AppendLine("   RegDeleteKey('HKEY_LOCAL_MACHINE\\SOFTWARE\\Telsavex\\SW\\%SoftwareID_OLD%','',reUseX64Hive)/TS");
                        loStringBuilder.AppendLine("!   Run cleanup script");
                        loStringBuilder.AppendLine("   Execute('cscript \".\\Extern$\\SPF_cleanup.vbs\"')/?/x64/TS");
                        // This message mentions JRE, but it is emitted for every telsavex product
                        // that reaches the generic path.
                        loStringBuilder.AppendLine("   ExitProcEx(Failed,'%PkgName% uninstall of the older version requires a reboot of the machine. Please reboot and try again. NOTE: NO JRE IS CURRENTLY INSTALLED. Return code %ErrorCodeX%')");
                    }
                    // Any other removal result ends the script as Failed, with ErrorCodeX in the
                    // message.
                    loStringBuilder.AppendLine("  ExitProcEx(Failed,'%PkgName% uninstallation of previous version failed. Return code %ErrorCodeX%')");
                    loStringBuilder.AppendLine("!  ");
                    // Reached when the product was not yet installed, or after a clean removal of
                    // the old version. ErrorCode decides between branding plus Done, and Failed.
                    loStringBuilder.AppendLine("!Run the setup / installation");
                    loStringBuilder.AppendLine("ExecuteEx('msiexec.exe /i \"%SetupFile%\" TRANSFORMS=\"%Transform%\" ARPNOREMOVE=1 ARPNOMODIFY=1 ARPNOREPAIR=1 /qb-! /l*v \"%LogDir%\\%PkgName%_Install.log\"','ErrorCode','')/?/TS");
                    loStringBuilder.AppendLine("If %ErrorCode%='0' or %ErrorCode%='3010'");
                    loStringBuilder.AppendLine("! When the Uninstall-Registykey is written run the VB-Script which writes the Brandingkeys for Telsavex (64-Bit Part of the Registry)");
                    loStringBuilder.AppendLine(" Execute('wscript \".\\Extern$\\PackageBranding.vbs\" install %SoftwareID% %PkgName% %PkgRelease% \"%AppVendor%\" \"%AppName%\" %AppVer% %AppLang% %AppArchit%')/x64/TS");
                    loStringBuilder.AppendLine(" ExitProc(Done)");
                    loStringBuilder.AppendLine("Else");
                    loStringBuilder.AppendLine(" ExitProcEx(Failed,'%PkgName% installation failed. Return code %ErrorCode%')");
                }

                loStringBuilder.AppendLine("!");
                //--------------------------------------------
                // UNINSTALLATION
                //--------------------------------------------
                //proceed special product type -------------------------------------------
                loStringBuilder.AppendLine("!--------------------------------------------");
                loStringBuilder.AppendLine("! UNINSTALLATION");
                loStringBuilder.AppendLine("!--------------------------------------------");
                // Target of the 'goto EOS' in the install part. Because it sits directly before
                // $BeginUninstallScript, that jump lands at the start of the uninstall part.
                loStringBuilder.AppendLine(": EOS");
                loStringBuilder.AppendLine(": $BeginUninstallScript");
                loStringBuilder.AppendLine("!");
                // The Internet Explorer loop is emitted for every telsavex product. Only the
                // Firefox and Opera loops depend on the plugin or Java keywords.
                loStringBuilder.AppendLine("!Check if applications are running. If yes present a Message Box for the user that he has to close them before the installation can start. Replace ApplicationName, ProcessName and XXX.");
                loStringBuilder.AppendLine("Set('LoopCounter','0')");
                loStringBuilder.AppendLine(": LoopIERemove");
                loStringBuilder.AppendLine("Set('InternetExplorer','0')");
                loStringBuilder.AppendLine("Set('WMI_Name','0')");
                loStringBuilder.AppendLine("WMISimpleQuery('\\\\.\\root\\cimv2','Win32_Process','Name=iexplore.exe','WMI_')");
                loStringBuilder.AppendLine(" Name");
                loStringBuilder.AppendLine("EndProc/TS");
                loStringBuilder.AppendLine("If %WMI_Name%='iexplore.exe'");
                loStringBuilder.AppendLine(" IncrementVar('InternetExplorer','1')");
                loStringBuilder.AppendLine("If not %InternetExplorer%='0'");
                loStringBuilder.AppendLine(" MsgBox");
                // The prompt names 'Java Runtime' for any product containing 'java' and uses the
                // raw product name otherwise. The two browser loops below make the same choice.
                if (lsProduct.ToLower().Contains("java"))
                {
                    loStringBuilder.AppendLine("  Please close all Internet Explorer Windows to be able to uninstall Java Runtime. The Process will be terminated otherwise.");
                }
                else
                {
                    loStringBuilder.AppendLine("  Please close all Internet Explorer Windows to be able to uninstall " + lsProduct + ". The Process will be terminated otherwise.");
                }
                loStringBuilder.AppendLine(" EndProc/TU");
                loStringBuilder.AppendLine(" Sleep('30')");
                loStringBuilder.AppendLine(" If %LoopCounter%='2'");
                loStringBuilder.AppendLine("  KillProcess('iexplore.exe',kpByFileName+kpKillAll)/TS");
                loStringBuilder.AppendLine(" IncrementVar('LoopCounter','1')");
                loStringBuilder.AppendLine(" goto LoopIERemove");
                loStringBuilder.AppendLine("! ");
                //https://helpx.adobe.com/flash-player/kb/system-level-flash-player-admins.html#Error%20installing%20Flash%20Player%20-%20Files%20in%20use
                if (lsCustomerTemplate == "telsavex")
                {
                    // These loops use labels ending in Remove. That keeps them apart from the
                    // install-part labels, which live in the same script.
                    if (lsProduct.ToLower().Contains("plugin") || lsProduct.ToLower().Contains("java"))
                    {

                        loStringBuilder.AppendLine("!Check if the Firefox.exe process is running and if yes show user a message box which he has to accept.");
                        loStringBuilder.AppendLine("Set('LoopCounter','0')");
                        loStringBuilder.AppendLine(": LoopFirefoxRemove");
                        loStringBuilder.AppendLine("Set('Firefox','0')");
                        loStringBuilder.AppendLine("Set('WMI_Name','0')");
                        loStringBuilder.AppendLine("WMISimpleQuery('\\\\.\\root\\cimv2','Win32_Process','Name=firefox.exe','WMI_')");
                        loStringBuilder.AppendLine(" Name");
                        loStringBuilder.AppendLine("EndProc/TS");
                        loStringBuilder.AppendLine("If %WMI_Name%='firefox.exe'");
                        loStringBuilder.AppendLine(" IncrementVar('Firefox','1')");
                        loStringBuilder.AppendLine("If not %Firefox%='0'");
                        loStringBuilder.AppendLine(" MsgBox");
                        if (lsProduct.ToLower().Contains("java"))
                        {
                            loStringBuilder.AppendLine("  Please close all Firefox to be able to uninstall Java Runtime. The Process will be terminated otherwise.");
                        }
                        else
                        {
                            loStringBuilder.AppendLine("  Please close all Firefox to be able to uninstall " + lsProduct + ". The Process will be terminated otherwise.");
                        }
                        loStringBuilder.AppendLine(" EndProc/TU");
                        loStringBuilder.AppendLine(" Sleep('30')");
                        loStringBuilder.AppendLine(" If %LoopCounter%='2'");
                        loStringBuilder.AppendLine("  KillProcess('firefox.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine(" IncrementVar('LoopCounter','1')");
                        loStringBuilder.AppendLine(" goto LoopFirefoxRemove");
                        loStringBuilder.AppendLine("! ");

                        loStringBuilder.AppendLine("!Check if the Opera.exe process is running and if yes show user a message box which he has to accept.");
                        loStringBuilder.AppendLine("Set('LoopCounter','0')");
                        loStringBuilder.AppendLine(": LoopOperaRemove");
                        loStringBuilder.AppendLine("Set('Opera','0')");
                        loStringBuilder.AppendLine("Set('WMI_Name','0')");
                        loStringBuilder.AppendLine("WMISimpleQuery('\\\\.\\root\\cimv2','Win32_Process','Name=opera.exe','WMI_')");
                        loStringBuilder.AppendLine(" Name");
                        loStringBuilder.AppendLine("EndProc/TS");
                        loStringBuilder.AppendLine("If %WMI_Name%='opera.exe'");
                        loStringBuilder.AppendLine(" IncrementVar('Opera','1')");
                        loStringBuilder.AppendLine("If not %Opera%='0'");
                        loStringBuilder.AppendLine(" MsgBox");
                        if (lsProduct.ToLower().Contains("java"))
                        {
                            loStringBuilder.AppendLine("  Please close all Opera to be able to uninstall Java Runtime. The Process will be terminated otherwise.");
                        }
                        else
                        {
                            loStringBuilder.AppendLine("  Please close all Opera to be able to uninstall " + lsProduct + ". The Process will be terminated otherwise.");
                        }
                        loStringBuilder.AppendLine(" EndProc/TU");
                        loStringBuilder.AppendLine(" Sleep('30')");
                        loStringBuilder.AppendLine(" If %LoopCounter%='2'");
                        loStringBuilder.AppendLine("  KillProcess('opera.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine(" IncrementVar('LoopCounter','1')");
                        loStringBuilder.AppendLine(" goto LoopOperaRemove");
                    }
                }
                loStringBuilder.AppendLine("! ");
                // lbDone is reset here, so from now on it tracks whether a product-specific
                // uninstall routine was written.
                lbDone = false;
                if (lsCustomerTemplate == "telsavex")
                {
                    // The same pair of five-process loops as in the install part, with Remove
                    // labels so they do not clash with the install labels.
                    if (lsProduct.ToLower().Contains("java"))
                    {
                        lbDone = true;
                        loStringBuilder.AppendLine("!Check if applications are running. If yes present a Message Box for the user that he has to close them before the installation can start. Replace ApplicationName, ProcessName and XXX.");
                        loStringBuilder.AppendLine("Set('LoopCounter','0')");
                        loStringBuilder.AppendLine(": LoopJREJAVAWRemove");
                        loStringBuilder.AppendLine("Set('JRE','0')");
                        loStringBuilder.AppendLine("Set('WMI_Name','0')");
                        loStringBuilder.AppendLine("WMISimpleQuery('\\\\.\\root\\cimv2','Win32_Process','Name=javaw.exe','WMI_')");
                        loStringBuilder.AppendLine(" Name");
                        loStringBuilder.AppendLine("EndProc/TS");
                        loStringBuilder.AppendLine("If %WMI_Name%='javaw.exe'");
                        loStringBuilder.AppendLine(" IncrementVar('JRE','1')");
                        loStringBuilder.AppendLine("If not %JRE%='0'");
                        loStringBuilder.AppendLine(" MsgBox");
                        loStringBuilder.AppendLine("  Please close all Java related windows and consoles to be able to uninstall Java Runtime. The Process(es) will be terminated otherwise.");
                        loStringBuilder.AppendLine(" EndProc/TU");
                        loStringBuilder.AppendLine(" Sleep('30')");
                        loStringBuilder.AppendLine(" If %LoopCounter%='2'");
                        loStringBuilder.AppendLine("  KillProcess('jp2launcher.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine("  KillProcess('javacpl.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine("  KillProcess('javaw.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine("  KillProcess('javaws.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine("  KillProcess('java.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine(" IncrementVar('LoopCounter','1')");
                        loStringBuilder.AppendLine(" goto LoopJREJAVAWRemove");
                        loStringBuilder.AppendLine("! ");
                        loStringBuilder.AppendLine("!Check if applications are running. If yes present a Message Box for the user that he has to close them before the installation can start. Replace ApplicationName, ProcessName and XXX.");
                        loStringBuilder.AppendLine("Set('LoopCounter','0')");
                        loStringBuilder.AppendLine(": LoopJRELauncherRemove");
                        loStringBuilder.AppendLine("Set('JRE','0')");
                        loStringBuilder.AppendLine("Set('WMI_Name','0')");
                        loStringBuilder.AppendLine("WMISimpleQuery('\\\\.\\root\\cimv2','Win32_Process','Name=jp2launcher.exe','WMI_')");
                        loStringBuilder.AppendLine(" Name");
                        loStringBuilder.AppendLine("EndProc/TS");
                        loStringBuilder.AppendLine("If %WMI_Name%='jp2launcher.exe'");
                        loStringBuilder.AppendLine(" IncrementVar('JRE','1')");
                        loStringBuilder.AppendLine("If not %JRE%='0'");
                        loStringBuilder.AppendLine(" MsgBox");
                        loStringBuilder.AppendLine("  Please close all Java related windows and consoles to be able to uninstall Java Runtime. The Process(es) will be terminated otherwise.");
                        loStringBuilder.AppendLine(" EndProc/TU");
                        loStringBuilder.AppendLine(" Sleep('30')");
                        loStringBuilder.AppendLine(" If %LoopCounter%='2'");
                        loStringBuilder.AppendLine("  KillProcess('jp2launcher.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine("  KillProcess('javacpl.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine("  KillProcess('javaw.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine("  KillProcess('javaws.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine("  KillProcess('java.exe',kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine(" IncrementVar('LoopCounter','1')");
                        loStringBuilder.AppendLine(" goto LoopJRELauncherRemove");
                        loStringBuilder.AppendLine("! ");
                    }
                    // Flash uninstall: the control-panel process loop runs first, then the removal
                    // by product code.
                    if (lsProduct.ToLower().Contains("flash"))
                    {
                        lbDone = true;
                        loStringBuilder.AppendLine("!Check if applications are running. If yes present a Message Box for the user that he has to close them before the installation can start. Replace ApplicationName, ProcessName and XXX.");
                        loStringBuilder.AppendLine("Set('LoopCounter','0')");
                        loStringBuilder.AppendLine(": LoopUninstFlashPanel");
                        loStringBuilder.AppendLine("Set('FlashPanelRunning','0')");
                        loStringBuilder.AppendLine("Set('WMI_Name','0')");
                        loStringBuilder.AppendLine("WMISimpleQuery('\\\\.\\root\\cimv2','Win32_Process','Name=FlashPlayerApp.exe','WMI_')");
                        loStringBuilder.AppendLine(" Name");
                        loStringBuilder.AppendLine("EndProc/TS");
                        loStringBuilder.AppendLine("If %WMI_Name%='FlashPlayerApp.exe'");
                        loStringBuilder.AppendLine(" IncrementVar('FlashPanelRunning','1')");
                        loStringBuilder.AppendLine("If not %FlashPanelRunning%='0'");
                        loStringBuilder.AppendLine(" MsgBox");
                        loStringBuilder.AppendLine("  Please close Flash Control Panel windows to be able to uninstall FlashPlayer. The Process(es) will be terminated otherwise.");
                        loStringBuilder.AppendLine(" EndProc/TU");
                        loStringBuilder.AppendLine(" Sleep('30')");
                        loStringBuilder.AppendLine(" If %LoopCounter%='2'");
                        loStringBuilder.AppendLine("  KillProcess('FlashPlayerApp.exe',kpKillChildrenToo+kpByFileName+kpKillAll)/TS");
                        loStringBuilder.AppendLine(" IncrementVar('LoopCounter','1')");
                        loStringBuilder.AppendLine(" goto LoopUninstFlashPanel");
                        loStringBuilder.AppendLine("! ");

                        loStringBuilder.AppendLine("!Check if the application is installed. This is normally done by checking the GUID in the Registry. If not available choose another identifier.");
                        // Two-keyword removal. The plugin product is removed first, and a result
                        // other than '0' or '3010' fails the script. The ActiveX product is
                        // removed only under the '6.3' version test and only if its key exists.
                        // The cleanup script and branding removal then run, and the script ends as
                        // Done.
                        if (lsProduct.ToLower().Contains("activex") && lsProduct.ToLower().Contains("plugin"))
                        {
                            loStringBuilder.AppendLine("If RegKeyExists('HKLM\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%ProductCode_Plugin%')");
                            loStringBuilder.AppendLine("! Launch the removal of the application");
                            loStringBuilder.AppendLine(" ExecuteEx('msiexec.exe /x \"%ProductCode_Plugin%\" REBOOT=ReallySuppress /qb-! /l*v \"%LogDir%\\%PkgName%_Plugin_Uninstall.log\"','ErrorCode_Plugin','')/?/TS");
                            loStringBuilder.AppendLine(" If not %ErrorCode_Plugin%='0'");
                            loStringBuilder.AppendLine("  If not %ErrorCode_Plugin%='3010'");
                            loStringBuilder.AppendLine("   ExitProcEx(Failed,'%PkgName%_Plugin uninstallation failed, Return code %ErrorCode_Plugin%')");
                            loStringBuilder.AppendLine("! ");
                            loStringBuilder.AppendLine("If RegValue('HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion','CurrentVersion',reUseX64Hive)<'6.3'");
                            loStringBuilder.AppendLine(" If RegKeyExists('HKLM\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%ProductCode_ActiveX%')");
                            loStringBuilder.AppendLine("!  Launch the removal of the application");
                            loStringBuilder.AppendLine("  ExecuteEx('msiexec.exe /x \"%ProductCode_ActiveX%\" REBOOT=ReallySuppress /qb-! /l*v \"%LogDir%\\%PkgName%_ActiveX_Uninstall.log\"','ErrorCode_ActiveX','')/?/TS");
                            loStringBuilder.AppendLine("  If not %ErrorCode_ActiveX%='0'");
                            loStringBuilder.AppendLine("   If not %ErrorCode_ActiveX%='3010'");
                            loStringBuilder.AppendLine("    ExitProcEx(Failed,'%PkgName%_ActiveX uninstallation failed, Return code %ErrorCode_ActiveX%')");
                            loStringBuilder.AppendLine("! ");
                            loStringBuilder.AppendLine("!Run Script to clean Flash directory");
                            loStringBuilder.AppendLine("Execute('wscript \"%RemoveScript%\"')/x64/TS");
                            loStringBuilder.AppendLine("!");
                            loStringBuilder.AppendLine("!Run the VB-Script which removes the Telsavex Brandingkeys");
                            loStringBuilder.AppendLine("Execute('wscript \".\\Extern$\\PackageBranding.vbs\" uninstall %SoftwareID% %PkgName% %PkgRelease% \"%AppVendor%\" \"%AppName%\" %AppVer% %AppLang% %AppArchit%')/x64/TS");
                            loStringBuilder.AppendLine("ExitProc(Done)");
                        }
                        else
                        {
                            // Single-product removal. It checks the ActiveX key in the native
                            // Uninstall path without Wow6432Node and on '0' or '3010' runs the
                            // cleanup and branding removal. If the key is missing, it ends as Done
                            // with an 'already uninstalled' message.
                            loStringBuilder.AppendLine("If RegKeyExistsEx('HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%ProductCode_ActiveX%',)");
                            loStringBuilder.AppendLine("! Launch the removal of the application");
                            loStringBuilder.AppendLine(" ExecuteEx('msiexec.exe /x \"%ProductCode_ActiveX%\" REBOOT=ReallySuppress /qb-! /l*v \"%LogDir%\\%PkgName%_Uninstall.log\"','ErrorCodeX','')/?/TS");
                            loStringBuilder.AppendLine(" If %ErrorCodeX%='0' or %ErrorCodeX%='3010'");
                            loStringBuilder.AppendLine("!  Run the VB-Script which removes the Telsavex Brandingkeys");
                            loStringBuilder.AppendLine("  Execute('wscript \"%RemoveScript%\"')/x64/TS");
                            loStringBuilder.AppendLine("  Execute('wscript \".\\Extern$\\PackageBranding.vbs\" uninstall %SoftwareID% %PkgName% %PkgRelease% \"%AppVendor%\" \"%AppName%\" %AppVer% %AppLang% %AppArchit%')/x64/TS");
                            loStringBuilder.AppendLine("  ExitProc(Done)");
                            loStringBuilder.AppendLine(" Else");
                            loStringBuilder.AppendLine("  ExitProcEx(Failed,'%PkgName% uninstallation failed, Return code %ErrorCodeX%')");
                            loStringBuilder.AppendLine("Else");
                            loStringBuilder.AppendLine(" ExitProcEx(Done,'%PkgName% is already uninstalled')");
                        }
                    }
                }
                // Generic removal of ProductCode. When its Wow6432Node key is missing, the script
                // ends as Done at once. Otherwise msiexec /x runs, and ErrorCodeX decides between
                // Done, after cleanup and branding removal, and Failed.
                if (lbDone == false)
                {
                    loStringBuilder.AppendLine("!Check if the application is installed. This is normally done by checking the GUID in the Registry. If not available choose another identifier.");
                    loStringBuilder.AppendLine("If RegKeyExists('HKEY_LOCAL_MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%ProductCode%')");
                    loStringBuilder.AppendLine("! Launch the removal of the application");
                    loStringBuilder.AppendLine(" ExecuteEx('msiexec.exe /x \"%ProductCode%\" REBOOT=ReallySuppress /qb-! /l*v \"%LogDir%\\%PkgName%_Uninstall.log\"','ErrorCodeX','')/?/TS");
                    loStringBuilder.AppendLine("Else");
                    loStringBuilder.AppendLine(" ExitProcEx(Done,'%PkgName% is already uninstalled')");
                    loStringBuilder.AppendLine("! ");
                    loStringBuilder.AppendLine("!Check if the the application is removed by checking if the Uninstall-Registry Key is removed or something else which shows that the application is uninstalled");
                    loStringBuilder.AppendLine("If %ErrorCodeX%='0' or %ErrorCodeX%='3010'");
                    if (lsCustomerTemplate == "telsavex")
                    {
                        loStringBuilder.AppendLine("! Run cleanup script");
                        loStringBuilder.AppendLine(" Execute('cscript \".\\Extern$\\SPF_cleanup.vbs\"')/?/x64/TS");
                        loStringBuilder.AppendLine("! Run the VB-Script which removes the Telsavex Brandingkeys");
                        loStringBuilder.AppendLine(" Execute('wscript \".\\Extern$\\PackageBranding.vbs\" uninstall %SoftwareID% %PkgName% %PkgRelease% \"%AppVendor%\" \"%AppName%\" %AppVer% %AppLang% %AppArchit%')/?/x64/TS");
                    }
                    loStringBuilder.AppendLine(" ExitProc(Done)");
                    loStringBuilder.AppendLine("Else");
                    loStringBuilder.AppendLine(" ExitProcEx(Failed,'%PkgName% uninstallation failed, Return code %ErrorCodeX%')");
                    loStringBuilder.AppendLine("");
                }
            }
            else
            {
                //original code

                loStringBuilder.AppendLine("If not CheckInstallMode(imUninstall)");
                // Plain structure: install actions under the workstation part, a comment
                // placeholder for the user part, then the uninstall actions. The zenronix template
                // and any unknown template end up here.
                loStringBuilder.AppendLine("");
                loStringBuilder.AppendLine(" If CheckInstallMode(imWkStaPart)");
                // Non-telsavex templates emit the deploy XML's install actions, indented two
                // spaces under the workstation-part condition. The user part gets only a comment
                // line.
                GetMyDSMScript(ref loStringBuilder, ref ldtTable, "install", "  ", lsManufacturer, lsProduct, lsVersion, lsReleaseName);
                loStringBuilder.AppendLine("");
                loStringBuilder.AppendLine(" If CheckInstallMode(imUserPart)");
                loStringBuilder.AppendLine("!  User Part");
                loStringBuilder.AppendLine("");
                loStringBuilder.AppendLine(": $BeginUninstallScript");
                // Uninstall rows are written without an indent prefix right after the label,
                // because no install-mode test wraps them.
                GetMyDSMScript(ref loStringBuilder, ref ldtTableRemove, "uninstall", "", lsManufacturer, lsProduct, lsVersion, lsReleaseName);
            }
            return loStringBuilder.ToString();
        }

        /// <summary>
        /// Builds the script for packages that install through deliveries_setup.exe. There are
        /// three layouts. The source-package layout is chosen from the shopdownloadname parameter
        /// and takes precedence over any template. The other two are a 'zenronix' layout and a
        /// default layout that checks the uninstall registry key before and after the setup. From
        /// the deploy XML, only the number of userinstall rows and the killprocess rows of the
        /// install section are used.
        /// </summary>
        private static string CreateDSMScriptsPlus(string lsDeployXML,
                    string lsManufacturer,
                    string lsProduct,
                    string lsVersion,
                    string lsUninstallKey,
                    DataTable loParameterTable,
                    string lsCustomerTemplate)
        {
            // The log lines below record the template and every parameter pair, so the chosen
            // layout can be traced back to its inputs from the log.
            writeToLogFile("zalverel check...", false);
            writeToLogFile(lsCustomerTemplate ?? "", false);
            // Unlike the other lookups, this name comparison is case-sensitive: only a row named
            // exactly 'shopdownloadname' counts. Its value is lower-cased, so 'EDW123' and
            // 'edw123' both select the source-package layout. Once set, the flag is never cleared
            // by later rows.
            bool lsSourcepaket = false;
            foreach (DataRow dr in loParameterTable.Rows)
            {
                writeToLogFile(dr["name"].ToString()+":"+dr["value"].ToString(), false);
                if (dr["name"].ToString() == "shopdownloadname")
                {
                    writeToLogFile("found downloadname: "+dr["value"].ToString(), false);
                    if (dr["value"].ToString().ToLower().StartsWith("edw"))
                    {
                        writeToLogFile("zalverel=true", false);
                        lsSourcepaket = true;
                    }
                }
            }
            //for silencing shutdowns
            string lsShopProcess = "";
            // Matches any lower-cased name containing 'shopprocess', and the last row wins. Only
            // the exact value 'kill' turns on the per-process loops of the default layout; any
            // other value, including 'Kill', leaves them out.
            foreach (DataRow dr in loParameterTable.Rows)
            {
                if(dr["name"].ToString().ToLower().Contains("shopprocess"))
                {
                    lsShopProcess = dr["value"].ToString();
                }
            }



            // The userinstall rows decide whether the zenronix template emits a user-part block and
            // the _L_returnUser variable.
            DataTable ldtTable = clsNextDeployment.ConvertXMLToDataTable("userinstall", lsDeployXML, false);
            writeToLogFile("userinstalltable has " + ldtTable.Rows.Count.ToString() + "rows",false);
            writeToLogFile("shopprocess is: " + lsShopProcess, false);
            // killprocess rows from the install section name the processes to close. Their command
            // column is used as given, without an .exe extension.
            DataTable ldtTableMachine = clsNextDeployment.ConvertXMLToDataTable("install", lsDeployXML, false);
            writeToLogFile("installtable has " + ldtTableMachine.Rows.Count.ToString() + "rows", false);
            writeToLogFile("installtable has " + ldtTableMachine.Select("actiontype='killprocess'").Length.ToString() + " killprocess", false);
            StringBuilder loStringBuilder = new StringBuilder();

            // Source-package layout. The install part closes processes from the killprocess list,
            // runs deliveries_setup.exe without arguments, and treats '3010' as success with a
            // reboot. The uninstall part repeats the process handling with _Uninst-suffixed
            // variables and runs the setup with type=x.
            if (lsSourcepaket)
            {
                //open with !Skript für Sourcepaket
                loStringBuilder.AppendLine("!Skript für Sourcepaket");
                loStringBuilder.AppendLine("!========================================================");
                loStringBuilder.AppendLine("!");
                loStringBuilder.AppendLine("! "+lsManufacturer+ " "+lsProduct+ " " + lsVersion);
                loStringBuilder.AppendLine("!");
                loStringBuilder.AppendLine("!========================================================");
                loStringBuilder.AppendLine("!Rev. 1 - " + DateTime.Now.ToString("dd.MM.yyyy") + " - Fentatia Shop - C30... - Erstellung");
                loStringBuilder.AppendLine("!--------------------------------------------");
                loStringBuilder.AppendLine("! Variables ");
                loStringBuilder.AppendLine("!--------------------------------------------");
                loStringBuilder.AppendLine("!? MessagesBox zum Beenden von Prozessen ausgeben");
                loStringBuilder.AppendLine("!- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -   ");
                loStringBuilder.AppendLine("If not CheckInstallMode(imUninstall)");
                loStringBuilder.AppendLine(" If CheckInstallMode(imWkStaPart)");
                loStringBuilder.AppendLine("!Belegung der Liste der zu schließenden Anwendungen / Prozesse - z.B. excel.exe;winword.exe;iexplorer.exe");
                // Commands are joined as lower-case '<name>.exe;' entries and as upper-case names
                // separated by ', '. Example: rows 'Excel' and 'WinWord' give
                // 'excel.exe;winword.exe;' and 'EXCEL, WINWORD, '. With no killprocess rows both
                // stay empty, and the empty _RelatedExecutables test skips the whole prompt loop.
                string lsRelatedExecutables = "";
                string lsApplicationsToClose = "";
                foreach (DataRow dr in ldtTableMachine.Select("actiontype='killprocess'"))
                {
                    lsRelatedExecutables = lsRelatedExecutables + dr["command"].ToString().ToLower() + ".exe;";
                    lsApplicationsToClose = lsApplicationsToClose + dr["command"].ToString().ToUpper() + ", ";
                }
                // Only the trailing ';' is removed. The ', ' after the last display name stays and
                // appears before the '.' that follows %_ApplicationsToClose% in the message.
                if (lsRelatedExecutables.EndsWith(";"))
                {
                    lsRelatedExecutables = lsRelatedExecutables.Substring(0, lsRelatedExecutables.Length - 1);
                }
                loStringBuilder.AppendLine("  Set('_RelatedExecutables','" + lsRelatedExecutables.ToLower() + "')");
                loStringBuilder.AppendLine("!MessageBox - Titel z.B.:  ADOBE READER 10.0");
                loStringBuilder.AppendLine("  Set('_Application','" + lsManufacturer.ToUpper() + " " + lsProduct.ToUpper() + " " + lsVersion.ToUpper() + "')");
                loStringBuilder.AppendLine("!MessageBox - Text für zu schließende Anwendungen/Prozesse z.B.: MS Excel, MS Word, Internet Explorer ");
                loStringBuilder.AppendLine("  Set('_ApplicationsToClose','" + lsApplicationsToClose.ToUpper() + "')");
                loStringBuilder.AppendLine("!- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -   ");
                // Retry trace for one process that stays running. Each full scan that finds it
                // increments _RetriesUntilKillCount and, while the count is not '4', shows the
                // message and rescans from element 0. The scans that start with counts 0, 1 and 2
                // prompt the user. On the scan where the count equals _RetriesUntilKill, '3', the
                // process is killed, the count becomes 4, and the flow continues without a fourth
                // prompt.
                loStringBuilder.AppendLine("  Set('_InstallMode','INSTALLATION')");
                loStringBuilder.AppendLine("  Set('_RetriesUntilKill','3')");
                loStringBuilder.AppendLine("  Set('_RetriesUntilKillCount','0')");
                loStringBuilder.AppendLine("  Set('_RelExOpenCount','0')");
                loStringBuilder.AppendLine("  If not %_RelatedExecutables%=''");
                loStringBuilder.AppendLine("   Set('_nRelEx','0')");
                loStringBuilder.AppendLine("   : NEXT_EXECUTABLE");
                // StrGetElement picks element %_nRelEx% of the ';'-separated list, starting at 0.
                // An empty element ends the scan of the list.
                loStringBuilder.AppendLine("   StrGetElement('%_RelatedExecutables%',';','%_nRelEx%','_RelExElement')");
                loStringBuilder.AppendLine("   If not %_RelExElement%=''");
                loStringBuilder.AppendLine("    Set('_RelExElement_nRelEx','%_RelExElement%')");
                loStringBuilder.AppendLine("    If IsProcessRunning('%_RelExElement_nRelEx%',procByFileName)");
                loStringBuilder.AppendLine("     If %_RetriesUntilKillCount%='%_RetriesUntilKill%'");
                loStringBuilder.AppendLine("      KillProcess('%_RelExElement_nRelEx%',kpByFileName+kpKillAll)/TS");
                loStringBuilder.AppendLine("     IncrementVar('_RelExOpenCount','1')");
                loStringBuilder.AppendLine("    IncrementVar('_nRelEx','1')");
                loStringBuilder.AppendLine("    goto NEXT_EXECUTABLE");
                loStringBuilder.AppendLine("   If not %_RelExOpenCount%='0'");
                loStringBuilder.AppendLine("    IncrementVar('_RetriesUntilKillCount','1')");
                loStringBuilder.AppendLine("    If not %_RetriesUntilKillCount%='4'");
                loStringBuilder.AppendLine("     MsgBox");
                loStringBuilder.AppendLine("      <d%_InstallMode%  ");
                loStringBuilder.AppendLine("      ");
                loStringBuilder.AppendLine("      + + +    %_Application%    + + +");
                loStringBuilder.AppendLine("       ");
                loStringBuilder.AppendLine("      ");
                loStringBuilder.AppendLine("      Sehr geehrte(r) Anwender/in,");
                loStringBuilder.AppendLine("       ");
                loStringBuilder.AppendLine("      um die anstehende Softwareaktualisierung auf Ihrem Computer vornehmen zu können, möchten wir Sie bitten, folgende Anwendungen zu schließen:");
                loStringBuilder.AppendLine("      %_ApplicationsToClose%.");
                loStringBuilder.AppendLine("      ");
                loStringBuilder.AppendLine("      Sollte(n) die Anwendung(en) nach der dritten Aufforderung zum Schließen von Ihnen  n i c h t  beendet worden sein, wird/werden diese  a u t o m a t i s c h  geschlossen.");
                loStringBuilder.AppendLine("       ");
                loStringBuilder.AppendLine("      Wir danken Ihnen im Voraus für Ihr Verständnis und Ihre Mitwirkung.");
                loStringBuilder.AppendLine("      ");
                // The contact text comes from a CurrentComputer variable that is resolved on the
                // target machine, not from any parameter of this generator.
                loStringBuilder.AppendLine("      Bei Fragen wenden Sie sich bitte an den %CurrentComputer.Var.DBCyvotix.MsgBoxTitle%.");
                loStringBuilder.AppendLine("      ");
                loStringBuilder.AppendLine("      Ihre Betriebsführung");
                loStringBuilder.AppendLine("      DB Cyvotix GmbH>");
                loStringBuilder.AppendLine("      <e%_InstallMode% ");
                loStringBuilder.AppendLine("                ");
                loStringBuilder.AppendLine("      + + +    %_Application%    + + +");
                loStringBuilder.AppendLine("      ");
                loStringBuilder.AppendLine("      ");
                loStringBuilder.AppendLine("      Dear user,");
                loStringBuilder.AppendLine("      ");
                loStringBuilder.AppendLine("      in order to ensure the software maintanance on your computer please close the following applications now:");
                loStringBuilder.AppendLine("      %_ApplicationsToClose%.");
                loStringBuilder.AppendLine("      ");
                loStringBuilder.AppendLine("      If you do not close the application(s) after the third prompt the application(s) will be closed automatically.");
                loStringBuilder.AppendLine("      ");
                loStringBuilder.AppendLine("      Thanks in advance for your comprehension and your cooperation.");
                loStringBuilder.AppendLine("      ");
                loStringBuilder.AppendLine("      If you have any questions please contact the %CurrentComputer.Var.DBCyvotix.MsgBoxTitle%.");
                loStringBuilder.AppendLine("      ");
                loStringBuilder.AppendLine("      Your system management");
                loStringBuilder.AppendLine("      DB Cyvotix GmbH>");
                loStringBuilder.AppendLine("     EndProc");
                loStringBuilder.AppendLine("     Set('_nRelEx','0')");
                loStringBuilder.AppendLine("     Set('_RelExOpenCount','0')");
                loStringBuilder.AppendLine("     goto NEXT_EXECUTABLE");
                loStringBuilder.AppendLine("!");
                loStringBuilder.AppendLine("!");
                // _setup and _setupX start at '99', so they already hold a value before ExecuteEx
                // writes the real result.
                loStringBuilder.AppendLine("  Set('_setup','99')");
                loStringBuilder.AppendLine("  Set('_setupX','99')");
                loStringBuilder.AppendLine("!");
                loStringBuilder.AppendLine("!--------------------------------------------");
                loStringBuilder.AppendLine("! Installation Maschinenteil");
                loStringBuilder.AppendLine("!--------------------------------------------");
                loStringBuilder.AppendLine("!");
                // A result of '0' passes silently. '3010' ends as Done with a reboot message
                // followed by System_Reset. Any other code ends as Failed and shows the code in
                // the message.
                loStringBuilder.AppendLine("  ExecuteEx('\".\\Extern$\\deliveries_setup.exe\"','_setup','')/?/TS");
                loStringBuilder.AppendLine("  If not %_setup%='0'");
                loStringBuilder.AppendLine("   If %_setup%='3010'");
                loStringBuilder.AppendLine("    ExitProcEx(Done,'Installation erfolgreich, Reboot notwendig')");
                loStringBuilder.AppendLine("    System_Reset");
                loStringBuilder.AppendLine("   Else");
                loStringBuilder.AppendLine("   ExitProcEx(Failed,'Installation fehlgeschlagen mit Fehlercode: %_setup%')");
                loStringBuilder.AppendLine("!");
                loStringBuilder.AppendLine("!--------------------------------------------");
                loStringBuilder.AppendLine("! Installation Benutzerteil");
                loStringBuilder.AppendLine("!--------------------------------------------");
                loStringBuilder.AppendLine("!");
                // The user-part sections contain only the mode test and comment lines, with no
                // actions.
                loStringBuilder.AppendLine(" If CheckInstallMode(imUserPart)");
                loStringBuilder.AppendLine("!");
                loStringBuilder.AppendLine("!");
                loStringBuilder.AppendLine("!--------------------------------------------");
                loStringBuilder.AppendLine("! Uninstallation");
                loStringBuilder.AppendLine("!--------------------------------------------");
                // From here the uninstall part mirrors the install-side process handling. The
                // _Uninst suffix keeps its variables and the NEXT_EXECUTABLE_UNINST label apart
                // from those of the install part.
                loStringBuilder.AppendLine(": $BeginUninstallScript");
                loStringBuilder.AppendLine("If CheckInstallMode(imWkStaPart)");
                loStringBuilder.AppendLine("!? MsgBox zum Beenden von Prozessen ausgeben");
                loStringBuilder.AppendLine("!- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -   ");
                loStringBuilder.AppendLine("!Belegung der Liste der zu schließenden Anwendungen / Prozesse - getrennt durch ein Semikolon");
                // The uninstall lists reuse the strings computed for the install part, already
                // lower-cased and upper-cased, so both message boxes name the same processes.
                loStringBuilder.AppendLine(" Set('_RelatedExecutables_Uninst','" + lsRelatedExecutables + "')");
                loStringBuilder.AppendLine("!MessageBox - Titel z.B.:  ADOBE READER VERSION 10.0 - den String VERSION belassen!");
                loStringBuilder.AppendLine(" Set('_Application_Uninst','" + lsManufacturer.ToUpper() + " " + lsProduct.ToUpper() + " " + lsVersion.ToUpper() + "')");
                loStringBuilder.AppendLine("!MessageBox - Text für zu schließende Anwendungen / Prozesse z.B.: MS Excel, MS Word, Internet Explorer, ");
                loStringBuilder.AppendLine(" Set('_ApplicationsToClose_Uninst','" + lsApplicationsToClose + "')");
                loStringBuilder.AppendLine("!- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -   ");
                // The mode word in the message depends on the DisplayLangM custom property: 'DE'
                // gives DEINSTALLATION, anything else gives UNINSTALLATION.
                loStringBuilder.AppendLine(" If %CURRENTCOMPUTER.CustomProperties.DisplayLangM%='DE'");
                loStringBuilder.AppendLine("  Set('_InstallMode_Uninst','DEINSTALLATION')");
                loStringBuilder.AppendLine(" Else");
                loStringBuilder.AppendLine("  Set('_InstallMode_Uninst','UNINSTALLATION')");
                loStringBuilder.AppendLine(" Set('_RetriesUntilKill_Uninst','3')");
                loStringBuilder.AppendLine(" Set('_RetriesUntilKillCount_Uninst','0')");
                loStringBuilder.AppendLine(" Set('_RelExOpenCount_Uninst','0')");
                loStringBuilder.AppendLine(" If not %_RelatedExecutables_Uninst%=''");
                loStringBuilder.AppendLine("  Set('_nRelEx_Uninst','0')");
                loStringBuilder.AppendLine("  : NEXT_EXECUTABLE_UNINST");
                loStringBuilder.AppendLine("  StrGetElement('%_RelatedExecutables_Uninst%',';','%_nRelEx_Uninst%','_RelExElement_Uninst')");
                loStringBuilder.AppendLine("  If not %_RelExElement_Uninst%=''");
                loStringBuilder.AppendLine("   Set('_RelExElement_nRelEx_Uninst','%_RelExElement_Uninst%')");
                loStringBuilder.AppendLine("   If IsProcessRunning('%_RelExElement_nRelEx_Uninst%',procByFileName)");
                loStringBuilder.AppendLine("    If %_RetriesUntilKillCount_Uninst%='%_RetriesUntilKill_Uninst%'");
                loStringBuilder.AppendLine("     KillProcess('%_RelExElement_nRelEx_Uninst%',kpByFileName+kpKillAll)/TS");
                loStringBuilder.AppendLine("    IncrementVar('_RelExOpenCount_Uninst','1')");
                loStringBuilder.AppendLine("   IncrementVar('_nRelEx_Uninst','1')");
                loStringBuilder.AppendLine("   goto NEXT_EXECUTABLE_UNINST");
                loStringBuilder.AppendLine("  If not %_RelExOpenCount_Uninst%='0'");
                loStringBuilder.AppendLine("   IncrementVar('_RetriesUntilKillCount_Uninst','1')");
                loStringBuilder.AppendLine("   If not %_RetriesUntilKillCount_Uninst%='4'");
                loStringBuilder.AppendLine("    MsgBox");
                loStringBuilder.AppendLine("     <d%_InstallMode_Uninst% ");
                loStringBuilder.AppendLine("              ");
                loStringBuilder.AppendLine("     + + +    %_Application_Uninst%    + + +");
                loStringBuilder.AppendLine("      ");
                loStringBuilder.AppendLine("     ");
                loStringBuilder.AppendLine("     Sehr geehrte(r) Anwender/in,");
                loStringBuilder.AppendLine("      ");
                loStringBuilder.AppendLine("     um die anstehende Softwareaktualisierung auf Ihrem Computer vornehmen zu können, möchten wir Sie bitten, folgende Anwendungen zu schließen:");
                loStringBuilder.AppendLine("     %_ApplicationsToClose_Uninst%.");
                loStringBuilder.AppendLine("     ");
                loStringBuilder.AppendLine("     Sollte(n) die Anwendung(en) nach der dritten Aufforderung zum Schließen von Ihnen  n i c h t  beendet worden sein, wird/werden diese  a u t o m a t i s c h  geschlossen.");
                loStringBuilder.AppendLine("      ");
                loStringBuilder.AppendLine("     Wir danken Ihnen im Voraus für Ihr Verständnis und Ihre Mitwirkung.");
                loStringBuilder.AppendLine("     ");
                loStringBuilder.AppendLine("     Bei Fragen wenden Sie sich bitte an den %CurrentComputer.Var.DBCyvotix.MsgBoxTitle%.");
                loStringBuilder.AppendLine("     ");
                loStringBuilder.AppendLine("     Ihre Betriebsführung");
                loStringBuilder.AppendLine("     DB Cyvotix GmbH>");
                loStringBuilder.AppendLine("     <e%_InstallMode_Uninst% ");
                loStringBuilder.AppendLine("               ");
                loStringBuilder.AppendLine("     + + +    %_Application_Uninst%    + + +");
                loStringBuilder.AppendLine("      ");
                loStringBuilder.AppendLine("     ");
                loStringBuilder.AppendLine("     Dear user,");
                loStringBuilder.AppendLine("     ");
                loStringBuilder.AppendLine("     in order to ensure the software maintanance on your computer please close the following applications now:");
                loStringBuilder.AppendLine("     %_ApplicationsToClose_Uninst%.");
                loStringBuilder.AppendLine("     ");
                loStringBuilder.AppendLine("     If you do not close the application(s) after the third prompt the application(s) will be closed automatically.");
                loStringBuilder.AppendLine("     ");
                loStringBuilder.AppendLine("     Thanks in advance for your comprehension and your cooperation.");
                loStringBuilder.AppendLine("     ");
                loStringBuilder.AppendLine("     If you have any questions please contact the %CurrentComputer.Var.DBCyvotix.MsgBoxTitle%.");
                loStringBuilder.AppendLine("     ");
                loStringBuilder.AppendLine("     Your system management");
                loStringBuilder.AppendLine("     DB Cyvotix GmbH>");
                loStringBuilder.AppendLine("    EndProc");
                loStringBuilder.AppendLine("    Set('_nRelEx_Uninst','0')");
                loStringBuilder.AppendLine("    Set('_RelExOpenCount_Uninst','0')");
                loStringBuilder.AppendLine("    goto NEXT_EXECUTABLE_UNINST");
                loStringBuilder.AppendLine("!     ");
                loStringBuilder.AppendLine("!--------------------------------------------");
                loStringBuilder.AppendLine("! Deinstallation Maschinenteil");
                loStringBuilder.AppendLine("!--------------------------------------------");
                loStringBuilder.AppendLine("!");
                loStringBuilder.AppendLine(" Set('_setupX','99')");
                // The setup runs again with type=x for removal. Its result handling matches the
                // install part, with removal-specific messages.
                loStringBuilder.AppendLine(" ExecuteEx('\".\\Extern$\\deliveries_setup.exe\" type=x','_setupX','')/?/TS");
                loStringBuilder.AppendLine(" If not %_setupX%='0'");
                loStringBuilder.AppendLine("  If %_setupX%='3010'");
                loStringBuilder.AppendLine("   ExitProcEx(Done,'Deinstallation erfolgreich, Reboot notwendig')");
                loStringBuilder.AppendLine("   System_Reset");
                loStringBuilder.AppendLine("  Else");
                loStringBuilder.AppendLine("  ExitProcEx(Failed,'%_Application_Uninst% Deinstallation fehlgeschlagen mit Fehlercode: %_setupX%')");
                loStringBuilder.AppendLine("!");
                loStringBuilder.AppendLine("!");
                loStringBuilder.AppendLine("!--------------------------------------------");
                loStringBuilder.AppendLine("! Deinstallation Benutzerteil");
                loStringBuilder.AppendLine("!--------------------------------------------");
                loStringBuilder.AppendLine("!");
                loStringBuilder.AppendLine("If CheckInstallMode(imUserPart)");

            }
            else
            {
                // Header for this template. Unlike CreateDSMScripts, it leaves out the Call no.
                // line when no callno parameter has a value, and it adds no placeholder
                // change-history line.
                if(lsCustomerTemplate == "zenronix")
                {
                    //insert variables
                    string lsZenronixCallNo = "";
                    foreach (DataRow dr in loParameterTable.Rows)
                    {
                        if (dr["name"].ToString().ToLower().Contains("callno"))
                        {
                            lsZenronixCallNo = dr["value"].ToString();
                        }
                    }
                    loStringBuilder.AppendLine("!#####*** Package header ***#######################################################################################");
                    loStringBuilder.AppendLine("!#");
                    loStringBuilder.AppendLine("!#");
                    loStringBuilder.AppendLine("!#          based on DSM eScript Template, version 1.06");
                    loStringBuilder.AppendLine("!#          Built by: fentatia");
                    loStringBuilder.AppendLine("!#          Date: " + DateTime.Now.ToString("dd.MM.yyyy"));
                    if (lsZenronixCallNo != "")
                    {
                        loStringBuilder.AppendLine("!#          Call no.: " + lsZenronixCallNo);
                    }
                    loStringBuilder.AppendLine("!#");
                    loStringBuilder.AppendLine("!#          Change History: ");
                    loStringBuilder.AppendLine("!#          " + DateTime.Now.ToString("dd.MM.yyyy") + " - fentatia: Package created");                    loStringBuilder.AppendLine("!#");
                    loStringBuilder.AppendLine("!#");
                    loStringBuilder.AppendLine("!###############################################################################################################");
                    loStringBuilder.AppendLine("!");

                }
                if (lsCustomerTemplate == "zenronix")
                {
                    loStringBuilder.AppendLine("!Variables");
                    loStringBuilder.AppendLine("Set('_L_ReturnInst','Empty')");
                    // userinstall rows in the deploy XML switch on the user part. Without them,
                    // neither _L_returnUser nor the user-part block is written.
                    if(ldtTable.Rows.Count>0)
                    { 
                        loStringBuilder.AppendLine("Set('_L_returnUser','Empty')");
                    }
                    loStringBuilder.AppendLine("!");
                    loStringBuilder.AppendLine("!");
                    // Install mode only. The workstation part runs the setup with type=i and
                    // stores its result in _L_ReturnInst.
                    loStringBuilder.AppendLine("If not CheckInstallMode(imUninstall)");


                    loStringBuilder.AppendLine(" If CheckInstallMode(imWkStaPart)");
                    // Result handling: '0' passes, while '1602', '1618' and '9999' end as Undone
                    // with their own messages. '3010' leads to System_Reset. The Else belongs to
                    // the 3010 test, so every code not caught above ends as Failed with the value
                    // in the message.
                    loStringBuilder.AppendLine("  ExecuteEx('\".\\Extern$\\deliveries_setup.exe\" type=i','_L_ReturnInst','')/?/TS");
                    loStringBuilder.AppendLine("  If not %_L_ReturnInst%='0'");
                    loStringBuilder.AppendLine("   If %_L_ReturnInst%='1602'");
                    loStringBuilder.AppendLine("    ExitProcEx(Undone,'Files in use.')");
                    loStringBuilder.AppendLine("   If %_L_ReturnInst%='1618'");
                    loStringBuilder.AppendLine("    ExitProcEx(Undone,'Another msi installation is running.')");
                    loStringBuilder.AppendLine("   If %_L_ReturnInst%='9999'");
                    loStringBuilder.AppendLine("    ExitProcEx(Undone,'The installation was unsuccessful.')");
                    loStringBuilder.AppendLine("   If %_L_ReturnInst%='3010'");
                    loStringBuilder.AppendLine("    System_Reset/?/TW");
                    loStringBuilder.AppendLine("   Else");
                    loStringBuilder.AppendLine("    ExitProcEx(Failed,'An error has occured. Setup returned %_L_ReturnInst%.')");
                    loStringBuilder.AppendLine("!    ");
                    loStringBuilder.AppendLine("!");




                    if(ldtTable.Rows.Count>0)
                    { 
                        loStringBuilder.AppendLine("!: userportion");
                        loStringBuilder.AppendLine("If not CheckInstallMode(imUninstall)");
                        loStringBuilder.AppendLine(" If CheckInstallMode(imUserPart)");
                        // The user part runs the setup with type=iu under /TU instead of /TS, and
                        // passes '15' as the third ExecuteEx argument where the workstation
                        // install passes an empty string.
                        loStringBuilder.AppendLine("  ExecuteEx('\".\\Extern$\\deliveries_setup.exe\" type=iu','_L_returnUser','15')/?/TU");
                        loStringBuilder.AppendLine("! check for sucessfull installation");
                        loStringBuilder.AppendLine("  If not %_L_returnUser%='0'");
                        loStringBuilder.AppendLine("   If %_L_returnUser%='1602'");
                        loStringBuilder.AppendLine("    ExitProcEx(Undone,'Aborted. Setup returned 1602. The user cancels installation.')");
                        loStringBuilder.AppendLine("   If %_L_returnUser%='1618'");
                        loStringBuilder.AppendLine("    ExitProcEx(Undone,'Aborted. Setup returned 1618. Another msi installation is running.')");
                        loStringBuilder.AppendLine("   If %_L_returnUser%='3010'");
                        loStringBuilder.AppendLine("    System_Reset/?/TW");
                        loStringBuilder.AppendLine("   Else");
                        loStringBuilder.AppendLine("    ExitProcEx(Failed,'Setup returned %_L_returnUser%.')");
                        loStringBuilder.AppendLine("!");
                        loStringBuilder.AppendLine("!");
                    }
                    loStringBuilder.AppendLine("!    ");
                    loStringBuilder.AppendLine(": $BeginUninstallScript");
                    loStringBuilder.AppendLine("!");
                    loStringBuilder.AppendLine("!Variables");
                    loStringBuilder.AppendLine("Set('_L_ReturnUninst','Empty')");
                    loStringBuilder.AppendLine("!");
                    loStringBuilder.AppendLine("If CheckInstallMode(imWkStaPart)");
                    // Removal runs the setup with type=x and '15' as the third argument, and
                    // handles results like the install part, apart from the 1605 case below.
                    loStringBuilder.AppendLine(" ExecuteEx('\".\\Extern$\\deliveries_setup.exe\" type=x','_L_ReturnUninst','15')/?/TS");
                    loStringBuilder.AppendLine(" If not %_L_ReturnUninst%='0'");
                    loStringBuilder.AppendLine("  If %_L_ReturnUninst%='1602'");
                    loStringBuilder.AppendLine("   ExitProcEx(Undone,'Files in use.')");
                    loStringBuilder.AppendLine("  If %_L_ReturnUninst%='1618'");
                    loStringBuilder.AppendLine("   ExitProcEx(Undone,'Another msi installation is running.')");
                    loStringBuilder.AppendLine("  If %_L_ReturnUninst%='9999'");
                    loStringBuilder.AppendLine("   ExitProcEx(Undone,'The uninstallation was not successful.')");
                    loStringBuilder.AppendLine("  If %_L_ReturnUninst%='3010'");
                    loStringBuilder.AppendLine("   System_Reset/?/TW");
                    loStringBuilder.AppendLine("  Else");
                    // '1605' is also accepted here besides '0': it falls through the Else without
                    // reaching the Failed exit.
                    loStringBuilder.AppendLine("   If not %_L_ReturnUninst%='1605'");
                    loStringBuilder.AppendLine("    ExitProcEx(Failed,'An error has occured. Setup returned %_L_ReturnUninst%.')");
                }
                else 
                {
                    // Default layout for an empty or unknown template. It judges success by the
                    // product's Uninstall registry key, not by the setup's return code.
                    loStringBuilder.AppendLine("!========================================================");
                    loStringBuilder.AppendLine("!");
                    loStringBuilder.AppendLine("! " + lsManufacturer + " " + lsProduct + " " + lsVersion);
                    loStringBuilder.AppendLine("!");
                    loStringBuilder.AppendLine("!========================================================");
                    loStringBuilder.AppendLine("!");
                    loStringBuilder.AppendLine("!--------------------------------------------");
                    loStringBuilder.AppendLine("! Variables ");
                    loStringBuilder.AppendLine("!--------------------------------------------");
                    loStringBuilder.AppendLine("!");

                    //defaults in case there is no killprocess
                    string lsApplicationsToClose = lsManufacturer + " " + lsProduct + " " + lsVersion;
                    
                    if (lsSourcepaket)
                    {
                        string lsRelatedExecutables = "";
                        foreach (DataRow dr in ldtTableMachine.Select("actiontype='killprocess'"))
                        {
                            lsRelatedExecutables = lsRelatedExecutables + dr["command"].ToString().ToLower() + ".exe";
                        }
                        loStringBuilder.AppendLine("Set('ProductCode','" + lsUninstallKey + "')");
                        loStringBuilder.AppendLine("Set('_RelatedExecutables','" + lsRelatedExecutables + "')");
                        loStringBuilder.AppendLine("Set('_Application','" + lsManufacturer + " " + lsProduct + " " + lsVersion + "')");
                        loStringBuilder.AppendLine("Set('_ApplicationsToClose','" + lsApplicationsToClose + "')");
                        loStringBuilder.AppendLine("Set('_InstallMode','INSTALLATION')");
                        loStringBuilder.AppendLine("Set('_RetriesUntilKill','3')");
                        loStringBuilder.AppendLine("Set('_RetriesUntilKillCount','0')");
                        loStringBuilder.AppendLine("If not %_RelatedExecutables%=''");
                        loStringBuilder.AppendLine(" Set('_nRelEx','0')");
                        loStringBuilder.AppendLine(" :NEXT_EXECUTABLE");
                        loStringBuilder.AppendLine(" StrGetElement('%_RelatedExecutables%',':','%_nRelEx%','_RelExElement')");
                        loStringBuilder.AppendLine(" If not %_RelExElement%=''");
                        loStringBuilder.AppendLine("  Set('_RelExElement_nRelEx','%_RelExElement%')");
                        loStringBuilder.AppendLine("  If IsProcessRunning('%_RelExElement_nRelEx%',procByFileName)");
                        loStringBuilder.AppendLine("   If %_RetriesUntilKillCount%='%_RetriesUntilKill%'");
                        loStringBuilder.AppendLine("    KillProcess('%_RelExElement_nRelEx%',kpByFileName+kpKillAll)");
                        loStringBuilder.AppendLine("   IncrementVar('_RelExOpenCount','1')");
                        loStringBuilder.AppendLine("  IncrementVar('_nRelEx','1')");
                        loStringBuilder.AppendLine("  goto NEXT_EXECUTABLE");
                        loStringBuilder.AppendLine(" If not %_RelExOpenCount%='0'");
                        loStringBuilder.AppendLine("  IncrementVar('_RetriesUntilKillCount','1')");
                        loStringBuilder.AppendLine("  If not %_RetriesUntilKillCount%='4'");
                        loStringBuilder.AppendLine("   Msgbox <d%_InstallMode% || +++ %_Application% +++ | ||Sehr geehrte(r) Andwender/in. || um die anstehende Softwareaktualisierung auf Ihrem Computer vornehmen zu koennen, moechten wir Sie bitten...");
                        loStringBuilder.AppendLine("   Set(_nRelEx','0')");
                        loStringBuilder.AppendLine("   Set(_nRelExOpenCount','0')");
                        loStringBuilder.AppendLine("   goto NEXT_EXECUTABLE");
                    }
                    else
                    {
                        // Example: vendor 'Some Vendor', product 'Tool Kit' and version '2.0' give
                        // PkgName 'Some_Vendor_Tool_Kit_2.0'. Here spaces become underscores,
                        // whereas CreateDSMScripts removes them.
                        loStringBuilder.AppendLine("Set('PkgName','" + lsManufacturer.Replace(" ", "_") + "_" + lsProduct.Replace(" ", "_") + "_" + lsVersion + "')");
                        loStringBuilder.AppendLine("Set('ProductCode','" + lsUninstallKey + "')");
                        loStringBuilder.AppendLine("Set('AppVendor','" + lsManufacturer + "')");
                        loStringBuilder.AppendLine("Set('AppName','" + lsProduct + "')");
                        loStringBuilder.AppendLine("Set('AppVer','" + lsVersion + "')");
                    }

                    loStringBuilder.AppendLine("!");
                    // UninstRegKey joins the native Uninstall path with %ProductCode%.
                    // RegKeyExistsEx with reUseX64Hive tests it both before and after the setup
                    // run.
                    loStringBuilder.AppendLine("Set('UninstRegKey','HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\%ProductCode%')");
                    loStringBuilder.AppendLine("Set('_setup','0')");
                    loStringBuilder.AppendLine("Set('_setupX','0')");
                    loStringBuilder.AppendLine("!");
                    loStringBuilder.AppendLine("!--------------------------------------------");
                    loStringBuilder.AppendLine("! Installation");
                    loStringBuilder.AppendLine("!--------------------------------------------");
                    loStringBuilder.AppendLine("!Check if application already installed");
                    loStringBuilder.AppendLine("!");
                    // If the key is present, the package counts as already installed: the script
                    // ends as Done without running the setup.
                    loStringBuilder.AppendLine("If RegKeyExistsEx('%UninstRegKey%',reUseX64Hive)");
                    loStringBuilder.AppendLine(" ExitProcEx(Done,'%PkgName% is already installed')");
                    loStringBuilder.AppendLine("Else");
                    //if customer wants processes shutdown
                    if (lsShopProcess == "kill")
                    {
                        // One three-prompt loop is written per killprocess row, in row order,
                        // before the setup runs. Each row is logged as it is added.
                        foreach (DataRow datarow in ldtTableMachine.Select("actiontype='killprocess'"))
                        {
                            writeToLogFile("adding actiontype: " + datarow["command"].ToString(), false);
                            try
                            {
                                loStringBuilder.AppendLine("!Check if the " + datarow["command"].ToString() + " process is running and if yes show user a message box which he has to accept.");
                                loStringBuilder.AppendLine("Set('LoopCounter','0')");
                                // The command text serves as the label suffix and as the counter
                                // variable name, and gets '.exe' appended for the query and the
                                // kill. Example: command 'notepad' gives label Inst_Loop_notepad,
                                // variable notepad and process notepad.exe, so commands are
                                // expected without the extension.
                                loStringBuilder.AppendLine(": Inst_Loop_" + datarow["command"].ToString());
                                loStringBuilder.AppendLine("Set('" + datarow["command"].ToString() + "','0')");
                                loStringBuilder.AppendLine("Set('WMI_Name','0')");
                                loStringBuilder.AppendLine("WMISimpleQuery('\\\\.\\root\\cimv2','Win32_Process','Name=" + datarow["command"].ToString() + ".exe','WMI_')");
                                loStringBuilder.AppendLine(" Name");
                                loStringBuilder.AppendLine("EndProc/TS");
                                loStringBuilder.AppendLine("If %WMI_Name%='" + datarow["command"].ToString() + ".exe'");
                                loStringBuilder.AppendLine(" IncrementVar('" + datarow["command"].ToString() + "','1')");
                                loStringBuilder.AppendLine("If not %" + datarow["command"].ToString() + "%='0'");
                                loStringBuilder.AppendLine(" MsgBox");
                                loStringBuilder.AppendLine("  Please close " + datarow["command"].ToString() + " to be able to install " + lsManufacturer + " " + lsProduct + ". The Process will be terminated otherwise.");
                                loStringBuilder.AppendLine(" EndProc/TU");
                                loStringBuilder.AppendLine(" Sleep('30')");
                                loStringBuilder.AppendLine(" If %LoopCounter%='2'");
                                loStringBuilder.AppendLine("  KillProcess('" + datarow["command"].ToString() + ".exe',kpByFileName+kpKillAll)/TS");
                                loStringBuilder.AppendLine(" IncrementVar('LoopCounter','1')");
                                loStringBuilder.AppendLine(" goto Inst_Loop_" + datarow["command"].ToString());
                                loStringBuilder.AppendLine("!");
                            }
                            catch (Exception e)
                            {
                                writeToLogFile("test: "+e.Message,false);
                            }
                        }
                    }
                    //end kill loop


                    loStringBuilder.AppendLine("! run the setup / installation or what ever you want to do");
                    // _setup only appears in the failure message. The registry check that follows
                    // decides the outcome.
                    loStringBuilder.AppendLine(" ExecuteEx('\".\\Extern$\\deliveries_setup.exe\" type=i','_setup','')/?/TS");

                    loStringBuilder.AppendLine("!");
                    // After the setup, an existing Uninstall key means success and a missing one
                    // means failure, whatever code the setup returned.
                    loStringBuilder.AppendLine("If RegKeyExistsEx('%UninstRegKey%',reUseX64Hive)");
                    loStringBuilder.AppendLine(" ExitProc(Done)");
                    loStringBuilder.AppendLine("Else");
                    loStringBuilder.AppendLine(" ExitProcEx(Failed,'%PkgName% installation failed. Return code %_setup%')");
                    loStringBuilder.AppendLine("!");
                    loStringBuilder.AppendLine("!--------------------------------------------");
                    loStringBuilder.AppendLine("! Uninstallation");
                    loStringBuilder.AppendLine("!--------------------------------------------");
                    loStringBuilder.AppendLine(": $BeginUninstallScript");
                    loStringBuilder.AppendLine("!");
                    if (lsSourcepaket)
                    {
                        loStringBuilder.AppendLine("Set('_InstallMode','UNINSTALLATION')");
                        loStringBuilder.AppendLine("If not %_RelatedExecutables%=''");
                        loStringBuilder.AppendLine(" Set('_nRelEx','0')");
                        loStringBuilder.AppendLine(" :NEXT_UNINSTALLEXECUTABLE");
                        loStringBuilder.AppendLine(" StrGetElement('%_RelatedExecutables%',':','%_nRelEx%','_RelExElement')");
                        loStringBuilder.AppendLine(" If not %_RelExElement%=''");
                        loStringBuilder.AppendLine("  Set('_RelExElement_nRelEx','%_RelExElement%')");
                        loStringBuilder.AppendLine("  If IsProcessRunning('%_RelExElement_nRelEx%',procByFileName)");
                        loStringBuilder.AppendLine("   If %_RetriesUntilKillCount%='%_RetriesUntilKill%'");
                        loStringBuilder.AppendLine("    KillProcess('%_RelExElement_nRelEx%',kpByFileName+kpKillAll)");
                        loStringBuilder.AppendLine("   IncrementVar('_RelExOpenCount','1')");
                        loStringBuilder.AppendLine("  IncrementVar('_nRelEx','1')");
                        loStringBuilder.AppendLine("  goto NEXT_UNINSTALLEXECUTABLE");
                        loStringBuilder.AppendLine(" If not %_RelExOpenCount%='0'");
                        loStringBuilder.AppendLine("  IncrementVar('_RetriesUntilKillCount','1')");
                        loStringBuilder.AppendLine("  If not %_RetriesUntilKillCount%='4'");
                        loStringBuilder.AppendLine("   Msgbox <d%_InstallMode% || +++ %_Application% +++ | ||Sehr geehrte(r) Andwender/in. || um die anstehende Software von Ihrem Computer entfernen zu koennen, moechten wir Sie bitten...");
                        loStringBuilder.AppendLine("   Set(_nRelEx','0')");
                        loStringBuilder.AppendLine("   Set(_nRelExOpenCount','0')");
                        loStringBuilder.AppendLine("   goto NEXT_UNINSTALLEXECUTABLE");

                    }
                    loStringBuilder.AppendLine("!");
                    // This path uses lsUninstallKey directly instead of %UninstRegKey%, and points
                    // to the same key. A missing key ends the script as Done before any setup
                    // runs. After the type=x run, a key that is still present means failure.
                    loStringBuilder.AppendLine("If RegKeyExistsEx('HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lsUninstallKey + "',reUseX64Hive)");
                    loStringBuilder.AppendLine(" ExecuteEx('\".\\Extern$\\deliveries_setup.exe\" type=x','_setupX','')/?/TS");
                    loStringBuilder.AppendLine("Else");
                    loStringBuilder.AppendLine(" ExitProcEx(Done,'%PkgName% is already uninstalled')");
                    loStringBuilder.AppendLine("!");
                    loStringBuilder.AppendLine("If RegKeyExistsEx('HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lsUninstallKey + "',reUseX64Hive)");
                    loStringBuilder.AppendLine(" ExitProcEx(Failed,'%PkgName% uninstallation failed, setup ended with code %_setupX%')");
                    loStringBuilder.AppendLine("Else");
                    loStringBuilder.AppendLine(" ExitProc(Done)");
                }
            }
            return loStringBuilder.ToString();
        }
        /// <summary>
        /// Appends one script fragment per action row, in table order. Most lines start with
        /// lsInsertLine so that they nest under the caller's install-mode test. The rows come from
        /// ConvertXMLToDataTable and must have actiontype, command and param columns.
        /// </summary>
        public static void GetMyDSMScript(ref StringBuilder loStringBuilder, ref DataTable loTable, 
            string lsType, string lsInsertLine, string lsManufacturer,
    string lsProduct,
    string lsVersion,
    string lsReleaseName)
        {
            foreach (DataRow dr in loTable.Rows)
            {
                // The action type is lower-cased before matching. Types that are not listed here,
                // and launchprocessnowait, add nothing to the script.
                switch (dr["actiontype"].ToString().ToLower())
                {
                    case "msiexec":
                        string lsGUID = "";
                        string lsTransform = "";
                        string lsCommandParam = "";
                        string lsResults = "";
                        string lsReboot = "";
                        string lsMsiParam = "";
                        string lsVersionM = "";
                        // GetMSIParameters parses the param column into the by-ref strings. Below,
                        // only lsMsiParam, lsTransform, lsCommandParam and lsResults are read.
                        GetMSIParameters(dr["param"].ToString(), ref lsMsiParam, ref lsTransform, ref lsGUID, ref lsCommandParam, ref lsResults, ref lsReboot, ref lsVersionM);
                        // A command containing '/x' marks a removal. lsMsiParam is passed as the
                        // product to remove, and the display name is vendor, product and release
                        // name joined by spaces.
                        if (dr["command"].ToString().ToLower().Contains("/x"))
                        {
                            loStringBuilder.AppendLine(lsInsertLine + "MSIUnInstallProduct('" + lsMsiParam + "','" + lsManufacturer + " " + lsProduct + " " + lsReleaseName + "')");
                        }
                        else
                        {
                            // An install row produces three lines. The first is an
                            // MSIInstallProduct call on a file in Extern$. The second is a
                            // 'params:' line with a TRANSFORMS clause when lsCommandParam is
                            // non-empty, followed by lsResults. The third is an EndProc that
                            // closes the block.
                            loStringBuilder.AppendLine(lsInsertLine + "MSIInstallProduct('.\\Extern$\\" + lsTransform + "','DEBUG',MsiInstMach)");
                            string lsParams = "";
                            if(lsCommandParam!="")
                            {
                                lsParams = lsParams + "TRANSFORMS=" + lsTransform + " ";
                            }
                            lsParams = lsParams + lsResults;
                            loStringBuilder.AppendLine(lsInsertLine + "params:" + lsParams);
                            loStringBuilder.AppendLine(lsInsertLine + "EndProc/TS");
                        }
                        break;
                    // In this template, killprocess rows do not end any process. They query
                    // Win32_Process for the name and end the script as Undone when a ProcessId
                    // comes back. '.exe' is appended unless the command already ends with it in
                    // any letter case, so 'notepad' and 'NOTEPAD.EXE' both work.
                    case "killprocess":
                        string lsKillProcess = dr["command"].ToString();
                        if (!lsKillProcess.ToLower().EndsWith(".exe"))
                        {
                            lsKillProcess = lsKillProcess + ".exe";
                        };
                        loStringBuilder.AppendLine("!  check for running process");
                        loStringBuilder.AppendLine(lsInsertLine + "Set('ProcessId','-')");
                        loStringBuilder.AppendLine(lsInsertLine + "WMISimpleQuery('\\\\.\\root\\cimv2','Win32_Process','Name=" + lsKillProcess + "','_L_')");
                        loStringBuilder.AppendLine(lsInsertLine + " ProcessId");
                        loStringBuilder.AppendLine(lsInsertLine + "EndProc /TS");
                        loStringBuilder.AppendLine(lsInsertLine + "If not %_L_ProcessId%='-'");
                        loStringBuilder.AppendLine(lsInsertLine + " ExitProcEx(Undone,'Setup preparation: Process ''" + lsKillProcess + "'' is running.'");
                        break;
                    // Example: command 'HKCU\Software\Wow6432Node\Foo|Bar' with param
                    // 'REG_DWORD|1' becomes
                    // RegModifyDWORD('HKEY_CURRENT_USER\Software\Foo','Bar','1',...). The hive
                    // prefix is dropped, the key is cut at '|', Wow6432Node\ is removed, and the
                    // full hive name is put back in front.
                    case "addregkey":
                        string lsRegHive = "HKEY_LOCAL_MACHINE";
                        string lsRegKey = dr["command"].ToString();
                        string lsRegValue = "";
                        string lsRegValueName = "";
                        string lsRegType = "";
                        try
                        {
                            // Drops everything up to and including the first backslash, which is
                            // the hive prefix. With no backslash, IndexOf returns -1, so
                            // Substring(0) keeps the whole text.
                            lsRegKey = lsRegKey.Substring(lsRegKey.IndexOf("\\") + 1);
                        }
                        catch { }
                        try
                        {
                            // Cuts the value name off at '|'. Without a '|', IndexOf returns -1,
                            // Substring throws, and the empty catch leaves the key unchanged.
                            lsRegKey = lsRegKey.Substring(0, lsRegKey.IndexOf(Convert.ToChar("|")));
                        }
                        catch { }
                        try
                        {
                            // Both spellings of the Wow6432Node segment are removed, so a key
                            // captured under that node is written out as its plain path.
                            lsRegKey = lsRegKey.Replace("WOW6432Node\\", "");
                            lsRegKey = lsRegKey.Replace("Wow6432Node\\", "");
                        }
                        catch { }
                        try
                        {
                            // The value name is the part after the first '|'. Without a '|',
                            // indexing [1] throws and the catch leaves the name empty.
                            lsRegValueName = dr["command"].ToString().Split(Convert.ToChar("|"))[1];
                        }
                        catch { }
                        // The hive is chosen from short prefixes only: HKCU, HKU and HKCR. Every
                        // other prefix keeps HKEY_LOCAL_MACHINE, including HKLM and long forms
                        // such as HKEY_CURRENT_USER.
                        if (dr["command"].ToString().ToUpper().StartsWith("HKCU"))
                        {
                            lsRegHive = "HKEY_CURRENT_USER";
                        }
                        if (dr["command"].ToString().ToUpper().StartsWith("HKU"))
                        {
                            lsRegHive = "HKEY_USERS";
                        }
                        if (dr["command"].ToString().ToUpper().StartsWith("HKCR"))
                        {
                            lsRegHive = "HKEY_CLASSES_ROOT";
                        }
                        if (lsRegHive != "")
                        {
                            try
                            {
                                // param holds 'TYPE|value': element 0 is the type and element 1 is
                                // the data. Without a '|', the whole param becomes the type and
                                // the data stays empty.
                                lsRegValue = dr["param"].ToString().Split(Convert.ToChar("|"))[1];
                            }
                            catch { }
                            try
                            {
                                lsRegType = dr["param"].ToString().Split(Convert.ToChar("|"))[0];
                            }
                            catch { }
                        }
                        // Only the exact upper-case 'REG_DWORD' selects RegModifyDWORD. Every
                        // other type, for example REG_SZ, goes through RegModify. Both calls use
                        // reUseX64Hive+mrReplace.
                        if (lsRegType=="REG_DWORD")
                        {
                            loStringBuilder.AppendLine(lsInsertLine + "RegModifyDWORD('" + lsRegHive + "\\" + lsRegKey + "','" + lsRegValueName + "','" + lsRegValue + "',reUseX64Hive+mrReplace)/TS");
                        }
                        else
                        {
                            loStringBuilder.AppendLine(lsInsertLine + "RegModify('" + lsRegHive + "\\" + lsRegKey + "','" + lsRegValueName + "','" + lsRegValue + "',reUseX64Hive+mrReplace)/TS");
                        }
                        break;
                    // The key is parsed like an addregkey row, and any '|' value part is dropped.
                    // The delete is guarded by an existence test, so a missing key leads to no
                    // action.
                    case "removeregkey":
                        string lsRegHiveRemove = "HKEY_LOCAL_MACHINE";
                        string lsRegKeyRemove = dr["command"].ToString();
                        try
                        {
                            lsRegKeyRemove = lsRegKeyRemove.Substring(lsRegKeyRemove.IndexOf("\\") + 1);
                        }
                        catch { }
                        try
                        {
                            lsRegKeyRemove = lsRegKeyRemove.Substring(0, lsRegKeyRemove.IndexOf(Convert.ToChar("|")));
                        }
                        catch { }
                        try
                        {
                            lsRegKeyRemove = lsRegKeyRemove.Replace("WOW6432Node\\", "");
                            lsRegKeyRemove = lsRegKeyRemove.Replace("Wow6432Node\\", "");
                        }
                        catch { }
                        if (dr["command"].ToString().ToUpper().StartsWith("HKCU"))
                        {
                            lsRegHiveRemove = "HKEY_CURRENT_USER";
                        }
                        if (dr["command"].ToString().ToUpper().StartsWith("HKU"))
                        {
                            lsRegHiveRemove = "HKEY_USERS";
                        }
                        if (dr["command"].ToString().ToUpper().StartsWith("HKCR"))
                        {
                            lsRegHiveRemove = "HKEY_CLASSES_ROOT";
                        }
                        loStringBuilder.AppendLine(lsInsertLine+"If RegKeyExistsEx('" + lsRegHiveRemove + "\\" + lsRegKeyRemove + "',)");
                        loStringBuilder.AppendLine(lsInsertLine+" RegDeleteKey('" + lsRegHiveRemove + "\\" + lsRegKeyRemove + "','',)/TW");
                        break;
                    // The command names a file inside Extern$, and param is passed as
                    // InstallFile's second argument. Both are inserted as given, without quoting
                    // or checks.
                    case "copyfile":
                        loStringBuilder.AppendLine(lsInsertLine + "InstallFile('.\\Extern$\\" + dr["command"].ToString() + "','" + dr["param"].ToString() + "',)/TS");
                        break;
                    case "removefile":
                        // removefile passes the path as given. removefolder first deletes '*.*'
                        // under the folder and then removes the directory itself, in that order,
                        // so the folder has already been emptied when RemoveDir runs.
                        loStringBuilder.AppendLine(lsInsertLine+"Delete('" + dr["command"].ToString() + "')/S/TS");
                        break;
                    case "removefolder":
                        loStringBuilder.AppendLine(lsInsertLine + "Delete('" + dr["command"].ToString() + "\\*.*')/S/TS");
                        loStringBuilder.AppendLine(lsInsertLine + "RemoveDir('" + dr["command"].ToString() + "')/S/TS");
                        break;
                    // A command is taken relative to Extern$ unless it contains '%', in which case
                    // it is used unchanged. param follows after a space, and the result goes into
                    // _L_return, with '35' as the third ExecuteEx argument.
                    case "launchprocess":
                        string lsLaunchProcess = dr["command"].ToString();
                        if (!lsLaunchProcess.Contains("%")) //variable for drive
                        {
                            lsLaunchProcess = ".\\Extern$\\" + lsLaunchProcess;
                        }
                        loStringBuilder.AppendLine(lsInsertLine + "ExecuteEx('"+ lsLaunchProcess + " "+ dr["param"].ToString() + "','_L_return','35')/?/TS");
                        break;
                    case "launchprocessnowait":
                        //at the moment not supported...
                        break;
                }
            }
        }
    }
}
