/*
 * Turns a package's deployment parameters and deployment XML into workspace building-block XML
 * files, one file per shortcut. AddDeploymentFiles reads the parameter table and creates the
 * output folder. It turns the optional logo into icon files and resolves the download name. It
 * then walks the initialize actions of the deployment XML and hands each addshortcut row, and at
 * the end any .url shortcut found, to CreateRESScripts, writing the returned text under
 * DeployPath. CreateRESScripts is static and builds the whole document in one StringBuilder:
 * either a block of environment variables, or an application block with a menu entry, launch
 * settings, an optional user-preference profile, launch scripts and a workspace. Both methods read
 * the same name/value parameter table, and paths and package data come from NextFastPackage.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using System.IO;
using System.Windows.Forms;

namespace elements
{
    /// <summary>
    /// Deployment type that emits one building-block XML per start-menu or internet shortcut of a
    /// package. Of its two overrides, only AddDeploymentFiles produces output.
    /// </summary>
    public class clsNextDeploymentRES : clsNextDeployment
    {
        /// <summary>
        /// Copies nothing for this deployment type; every file it produces is written by
        /// AddDeploymentFiles.
        /// </summary>
        public override void CopyDeploymentFiles(DataTable loParameterTable)
        {

        }

        /// <summary>
        /// Produces the building-block files for the package. Parameters are read first. Folders
        /// and icons are prepared before any XML is built, because CreateRESScripts refers to the
        /// icon files only by their fixed names and decides from the icon strings whether to list
        /// them. Failures in folder creation, icon conversion and file writing are all caught and
        /// ignored, so a run can end with some or none of the files present and no error reported.
        /// </summary>
        public override void AddDeploymentFiles(DataTable loParameterTable)
        {
            writeToLogFile("deploymentres: start");

            string lsShortcutTargetName = "";
            string lsPackageTypeId = "";
            string lsReleaseComment = "";

            string lsShopTarget = "";

            string lsReleaseId = "";
            // Each known name is matched case-insensitively through ToLower. Unknown names are
            // ignored, and a name that appears twice keeps its last value. A name that is missing
            // leaves its variable as an empty string.
            foreach (DataRow loParameterRow in loParameterTable.Rows)
            {
                switch (loParameterRow["name"].ToString().ToLower())
                {
                    case "clientid":
                        string lsClientId = loParameterRow["value"].ToString();
                        break;
                    case "releaseid":
                        lsReleaseId = loParameterRow["value"].ToString();
                        break;
                    // The shopdeployment value reaches ResolveDownloadName as its shop-target
                    // argument.
                    case "shopdeployment":
                        lsShopTarget = loParameterRow["value"].ToString();
                        break;
                    // Raw name that ResolveDownloadName turns into the final download name used
                    // for file names and prefixes.
                    case "shopdownloadname":
                        lsShortcutTargetName = loParameterRow["value"].ToString();
                        break;
                    // Compared in CreateRESScripts against one fixed type id, which switches the
                    // command line to the virtual-package path and changes how the menu folder is
                    // built.
                    case "packagetypeid":
                        lsPackageTypeId = loParameterRow["value"].ToString();
                        break;
                    case "releasecomment":
                        lsReleaseComment = loParameterRow["value"].ToString();
                        break;
                }
            }

            //first create necessary folders

            try
            {
                // Directory.CreateDirectory succeeds when the folder already exists, so repeated
                // runs over the same DeployPath pass here; any other failure is ignored and only
                // shows up as skipped writes later.
                Directory.CreateDirectory(NextFastPackage.DeployPath + @"\Project_Files");
            }
            catch
            {
            }
            try
            {
                // Target folder for the four icon files and for every building-block XML written
                // below.
                Directory.CreateDirectory(NextFastPackage.DeployPath + @"\Project_Files\Ivanti");
            }
            catch
            {
            }

            //copy files for icon
            writeToLogFile("res nextfastdeploytype " + NextFastPackage.NextFastPackageTypeAsString);
                        
            // Both tables get no rows anywhere in this method, so every file written here goes
            // through CreateRESScripts without a user-preference profile.
            DataTable loUEVFile = new DataTable();
            DataTable loUEVRegistry = new DataTable();
            
            // CreateRESScripts only tests these strings for emptiness; a non-empty value makes it
            // list the matching icon files written below.
            string lsImageLogoBase64256 = "";
            string lsImageLogoBase64 = "";

            // An empty ImageLogoPath means no logo: both strings stay empty and the generated XML
            // has no icon elements.
            if (NextFastPackage.ImageLogoPath != "")
            {
                try
                {
                    MemoryStream ms256 = new MemoryStream();
                    // One stream is opened here and handed to every PngIconConverter.Convert call
                    // in this block, each time with size 256 or 16 and false as the last argument.
                    FileStream fs256 = new FileStream(NextFastPackage.ImageLogoPath, FileMode.Open, FileAccess.Read);
                    // The four file names are fixed, and CreateRESScripts writes exactly these
                    // names into its icon elements. The two 256 files are produced with identical
                    // arguments, as are the two 16 files.
                    File.WriteAllBytes(NextFastPackage.DeployPath + "\\Project_Files\\Ivanti\\icon32x256.ico", PngIconConverter.Convert(fs256, 256, false));
                    File.WriteAllBytes(NextFastPackage.DeployPath + "\\Project_Files\\Ivanti\\icon32x16.ico", PngIconConverter.Convert(fs256, 16, false));
                    File.WriteAllBytes(NextFastPackage.DeployPath + "\\Project_Files\\Ivanti\\icon16x256.ico", PngIconConverter.Convert(fs256, 256, false));
                    File.WriteAllBytes(NextFastPackage.DeployPath + "\\Project_Files\\Ivanti\\icon16x16.ico", PngIconConverter.Convert(fs256, 16, false));
                    
                    // An exception anywhere in this block, including in the file writes above,
                    // skips these assignments. The base64 strings therefore stay empty, and the
                    // icon elements are left out of the XML even if some icon files already exist.
                    lsImageLogoBase64256 = Convert.ToBase64String(PngIconConverter.Convert(fs256, 256, false));

                    lsImageLogoBase64 = Convert.ToBase64String(PngIconConverter.Convert(fs256, 16, false));

                    ms256.Dispose();
                }
                catch
                {
                }
            }
            string lsShortcutTarget = "";

            // The resolved download name becomes the prefix of every output file name. Inside the
            // XML it is also the administrative note, the profile name and the prefix of each
            // environment variable name.
            lsShortcutTarget = NextFastPackage.ResolveDownloadName(lsShortcutTargetName, "", lsReleaseComment, true, lsShopTarget, loParameterTable);

            //shortcut filename and target
            string lsShortcutFilename = "";
            // Filled from a writeini action that writes the url entry of an internetshortcut
            // section. At the end it becomes the argument passed to the browser for the
            // internet-shortcut block.
            string lsInternetShortcutLink = "";


            // Each row of the initialize actions is one deployment action with actiontype, command
            // and param columns; param holds pipe-separated fields.
            foreach (DataRow loResultRow in ConvertXMLToDataTable("initialize", NextFastPackage.DeployAsString, true).Rows)
            {
                writeToLogFile("initilaizetable: " + loResultRow["actiontype"].ToString());
                // A writeini action whose command ends in .url marks an internet shortcut file. If
                // several such rows exist, the last file name wins, and so does the last matching
                // URL.
                if (loResultRow["actiontype"].ToString() == "writeini" && loResultRow["command"].ToString().ToLower().EndsWith(".url"))
                {
                    lsShortcutFilename = loResultRow["command"].ToString();

                    string lsIniFile = "";
                    string lsIniSection = "";
                    string lsIniValue = "";
                    // lsIniFile, lsIniSection and lsIniValue take fields 0, 1 and 2 of param. A
                    // missing field throws IndexOutOfRangeException, which is caught and leaves
                    // that field empty. Example: "InternetShortcut|URL|value" yields all three.
                    try { lsIniFile = loResultRow["param"].ToString().Split('|')[0]; } catch { }
                    try { lsIniSection = loResultRow["param"].ToString().Split('|')[1]; } catch { }
                    try { lsIniValue = loResultRow["param"].ToString().Split('|')[2]; } catch { }

                    // Both comparisons ignore case, so "InternetShortcut|URL|..." matches; only
                    // then is field 2 kept as the link.
                    if (lsIniFile.ToString().ToLower() == "internetshortcut" && lsIniSection.ToLower() == "url")
                    {
                        //this is the url itself (target)
                        lsInternetShortcutLink = lsIniValue;

                    }
                }

                    // Checked on every row independently of the writeini test above. Each
                    // addshortcut action yields its own building-block file.
                    if (loResultRow["actiontype"].ToString() == "addshortcut")
                    {
                        // The command is the shortcut file path, from which CreateRESScripts
                        // derives the menu folder, the title and the description.
                        string lsShortcutFilenameCommand = loResultRow["command"].ToString();
                        // Field 0 of param is the shortcut target. String.Split always returns at
                        // least one element, so this index needs no guard. The working folder is
                        // the target's directory, e.g. "%ProgramFiles(x86)%\Foo\foo.exe" gives
                        // "%ProgramFiles(x86)%\Foo".
                        string lsShortcutParam = loResultRow["param"].ToString().Split('|')[0];
                        string lsShortcutWorkdir = Path.GetDirectoryName(lsShortcutParam);
                        string lsShortcutArguments = "";
                        // Field 5 holds the command-line arguments; a param with fewer than six
                        // fields leaves them empty.
                        try { lsShortcutArguments = loResultRow["param"].ToString().Split('|')[5]; } catch { }

                        //application manifest
                        string lsAppVManifest = "";
                        // The manifest text chooses the branch in CreateRESScripts. A missing file
                        // leaves the string empty, which selects the plain-application script
                        // section; a present file selects the virtual-package section with file
                        // associations. The file is read again for every shortcut row.
                        try
                        {
                            lsAppVManifest = File.ReadAllText(NextFastPackage.DeployPath + "\\Package\\appxmanifest.xml");
                        }
                        catch { }

                        writeToLogFile("reeees manifest is " + lsAppVManifest);
                 
                        // The download name goes in as lsDownloadName. The row's command, target,
                        // working folder and arguments fill the last four parameters, in that
                        // order.
                        string lsResFileContent = CreateRESScripts("application", NextFastPackage.DeployAsString, NextFastPackage.DeployAsString, lsAppVManifest,  NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.ReleaseName, lsPackageTypeId, NextFastPackage.ArchitectureAsString, NextFastPackage.UninstallKey, lsShortcutTarget, loParameterTable, lsReleaseId, "", NextFastPackage.MainInstallFolderx64, NextFastPackage.MainInstallFolderx86, NextFastPackage.MainInstallExe, loUEVFile, loUEVRegistry, lsImageLogoBase64, lsImageLogoBase64256, lsShortcutFilenameCommand, lsShortcutParam,lsShortcutWorkdir, lsShortcutArguments);
                        // Encoding.UTF8.GetBytes writes no byte-order mark. The XML declaration
                        // names no encoding, so readers assume UTF-8, which matches these bytes.
                        byte[] lsShortcutFileContent = Encoding.UTF8.GetBytes(lsResFileContent);
                        try
                        {
                            // The file name is <download name>_<shortcut name without extension,
                            // spaces turned into underscores>.xml. Example: download name "Foo_1"
                            // and command "[{Common Programs}]\Foo App.lnk" give
                            // "Foo_1_Foo_App.xml". Shortcuts with the same base name write to the
                            // same file, so the later one remains. Write errors are ignored.
                            File.WriteAllBytes(NextFastPackage.DeployPath + "\\Project_Files\\Ivanti\\" + lsShortcutTarget + "_" + Path.GetFileNameWithoutExtension(lsShortcutFilenameCommand).Replace(" ","_") + ".xml", lsShortcutFileContent);
                        }
                        catch
                        {
                        }

                    }
            }
            // Runs once after the loop when a .url file was found, and produces one more block
            // that launches the browser with the URL as its argument.
            if (lsShortcutFilename != "")
            {
                writeToLogFile("url shortcut is: " + lsShortcutFilename);
                writeToLogFile("url target is: " + lsInternetShortcutLink);
                foreach (DataRow xloParam in loParameterTable.Rows)

                {
                    writeToLogFile("url shortcut parameters: " + xloParam["name"].ToString() + "=" + xloParam["value"].ToString());
                }
                // An empty manifest is passed, so this block always takes the plain-application
                // script section. The browser path contains "%" and "(x86)", so it passes the
                // shortcut validity test in CreateRESScripts even when the user-initialize actions
                // hold several shortcuts. The .url file name sets the menu folder and title, and
                // the URL becomes the parameters.
                string lsResFileContent = CreateRESScripts("application", NextFastPackage.DeployAsString, NextFastPackage.DeployAsString,"", NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.ReleaseName, lsPackageTypeId, NextFastPackage.ArchitectureAsString, NextFastPackage.UninstallKey, lsShortcutTarget, loParameterTable, lsReleaseId, "", NextFastPackage.MainInstallFolderx64, NextFastPackage.MainInstallFolderx86, NextFastPackage.MainInstallExe, loUEVFile, loUEVRegistry, lsImageLogoBase64, lsImageLogoBase64256, lsShortcutFilename, "%ProgramFiles(x86)%\\Internet Explorer\\iexplore.exe", "%ProgramFiles(x86)%\\Internet Explorer", lsInternetShortcutLink);
                        byte[] lsShortcutFileContent = Encoding.UTF8.GetBytes(lsResFileContent);
                        try
                        {
                            // Named like the per-shortcut files but from the .url file name.
                            // Because this write comes after the loop, it replaces a per-shortcut
                            // file with the same base name.
                            File.WriteAllBytes(NextFastPackage.DeployPath + "\\Project_Files\\Ivanti\\" + lsShortcutTarget + "_" + Path.GetFileNameWithoutExtension(lsShortcutFilename).Replace(" ", "_") + ".xml", lsShortcutFileContent);
                        }
                        catch
                        {
                        }
                                            
                
            }
        }

        #region esd specific parameters in packageprocessing
        /// <summary>
        /// Builds one building-block document as text. lsScriptType "environment" produces only the
        /// variable block; any other value produces an application block. lsDeployXML feeds the
        /// action tables, while lsDeployXMLUnaltered is the text given to the VBScript generator.
        /// Values are concatenated into the markup unchanged; only the generated script text is
        /// entity-escaped.
        /// </summary>
        public static string CreateRESScripts(string lsScriptType, string lsDeployXML,string lsDeployXMLUnaltered, string lsAppVManifest, string lsManufacturer, string lsProduct, string lsVersion, string lsReleaseName, string lsPackageTypeId, string lsArchitectures, string lsUninstallKey, string lsDownloadName, DataTable loParameterTable, string lsReleaseId, string lsDescription, string lsMainInstallFolderx64, string lsMainInstallFolderx86, string lsMainExe, DataTable loUEVFile, DataTable loUEVRegistry, string lsIcon16String, string lsIcon256String, string lsShortcutFilename, string lsShortcutTarget, string lsShortcutWorkdir, string lsShortcutArguments)
        {
            // Used only for FindBetween on the manifest text when building the virtual-package
            // command line.
            clsString loString = new clsString();

            string lsInternalRelease = "No";

            foreach (DataRow xloParam in loParameterTable.Select("name='InternalRelease'"))
            {
                lsInternalRelease = xloParam["value"].ToString();
            }

         

            // Fallback group when the parameter table has no ADGroup row; with several such rows,
            // the last one wins. The group, prefixed with the fixed domain below, is the single
            // access entry for the variables, the application and the workspace.
            string lsADGroup = "L-000-XApp-Basis000"; //standard per package
            foreach (DataRow xloParam in loParameterTable.Select("name='ADGroup'"))
            {
                lsADGroup = xloParam["value"].ToString();
            }
            // Fixed domain written before the group in every access entry, as domain\group.
            string lsADDomain = "RENTENOR";

            writeToLogFile("create res script for " + lsScriptType + " " + lsManufacturer + " " + lsProduct);

            StringBuilder lsRESScriptTask = new StringBuilder();

            // Rows whose custompackage column equals 'true'; the environment branch turns them
            // into variables.
            DataRow[] xloParametersWithCustomPackageTag = loParameterTable.Select("custompackage='true'");

            // The user-initialize actions are used twice later. Their addshortcut count decides
            // which shortcut targets are valid, and their presence decides whether a plain
            // application gets a launch script.
            DataTable loUserInitializeTable = ConvertXMLToDataTable("userinitialize", lsDeployXML, true);

            DataTable loInitializeTable = ConvertXMLToDataTable("initialize", lsDeployXML, true);

            // clean up addshortcut actions from userinitialize table
            DataTable loInitializeTableTemp = loInitializeTable.Clone();

            foreach (DataRow xloRow in loInitializeTable.Rows)
            {
                if (xloRow["actiontype"].ToString() != "addshortcut")
                {
                    DataRow xloNewRow = loInitializeTableTemp.NewRow();
                    foreach (DataColumn xloColumn in loInitializeTable.Columns)
                    {
                        xloNewRow[xloColumn.ColumnName] = xloRow[xloColumn.ColumnName];
                    }
                    loInitializeTableTemp.Rows.Add(xloNewRow);
                }
            }


            string lsAppVVersionguid = "";
            string lsManifestPackageId = "";
            if (lsAppVManifest != "")
            {
                writeToLogFile(lsAppVManifest);
                // Only runs when a manifest was passed; otherwise both ids stay empty. Each id is
                // the 36 characters after the attribute's opening quote, which is the length of a
                // GUID in its hyphenated form. Both ids are later handed to the VBScript
                // generator.
                lsManifestPackageId = lsAppVManifest.Substring(lsAppVManifest.IndexOf("appv:PackageId=\"") + "appv:PackageId=\"".Length, 36);
                lsAppVVersionguid = lsAppVManifest.Substring(lsAppVManifest.IndexOf("appv:VersionId=\"") + "appv:VersionId=\"".Length, 36);

                writeToLogFile("appvpackageid: " + lsManifestPackageId);

            }


            // Environment branch: a block that holds only variables, and an empty string is
            // returned when no variable qualifies.
            if (lsScriptType == "environment")
            {
                int lnVariableCount = 0;
                lsRESScriptTask.AppendLine("<?xml version=\"1.0\"?>");
                lsRESScriptTask.AppendLine("<!-- RES ONE Workspace Building Block -->");
                // The header timestamp uses the current local time, and new GUIDs are drawn below,
                // so two runs never produce identical text.
                lsRESScriptTask.AppendLine("<!-- Created by fentatia package shop on " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " -->");
                lsRESScriptTask.AppendLine("<respowerfuse>");
                lsRESScriptTask.AppendLine("	<version>10.1.100.0</version>");
                lsRESScriptTask.AppendLine("	<buildingblock>");
                lsRESScriptTask.AppendLine("		<powerlaunch>");


                // InternalRelease and ADGroup are skipped even when tagged custompackage. Every
                // other tagged row becomes one variable and raises the count checked after the
                // loop.
                foreach (DataRow xloParam in xloParametersWithCustomPackageTag)
                {
                    bool lbAddParam = true;
                    if (xloParam["name"].ToString() == "InternalRelease")
                    {
                        lbAddParam = false;
                    }
                    if (xloParam["name"].ToString() == "ADGroup")
                    {
                        lbAddParam = false;
                    }
                    if (lbAddParam)
                    {
                        lnVariableCount = lnVariableCount + 1;
                        lsRESScriptTask.AppendLine("			<variable>");
                        lsRESScriptTask.AppendLine("				<description>" + lsDownloadName + "_" + xloParam["name"].ToString() + "</description>");
                        lsRESScriptTask.AppendLine("				<name>" + lsDownloadName + "_" + xloParam["name"].ToString() + "</name>");
                        lsRESScriptTask.AppendLine("				<value>" + xloParam["value"].ToString() + "</value>");
                        lsRESScriptTask.AppendLine("				<state>both</state>");
                        lsRESScriptTask.AppendLine("				<accesscontrol access_mode=\"or\" zone_mode=\"or\">");
                        lsRESScriptTask.AppendLine("					<access>");
                        lsRESScriptTask.AppendLine("						<type>group</type>");
                        lsRESScriptTask.AppendLine("						<object>" + lsADDomain + "\\" + lsADGroup + "</object>");
                        lsRESScriptTask.AppendLine("					</access>");
                        lsRESScriptTask.AppendLine("				</accesscontrol>");
                        // A fresh GUID for each variable and on each call, so regenerating the
                        // block never reuses ids.
                        lsRESScriptTask.AppendLine("				<guid>{" + Guid.NewGuid().ToString().ToUpper() + "}</guid>");
                        lsRESScriptTask.AppendLine("				<enabled>yes</enabled>");
                        lsRESScriptTask.AppendLine("			</variable>");
                    }
                }


                lsRESScriptTask.AppendLine("		</powerlaunch>");
                lsRESScriptTask.AppendLine("	</buildingblock>");
                lsRESScriptTask.AppendLine("</respowerfuse>");

                // With no variable, the header and footer are dropped and the method returns an
                // empty string.
                if (lnVariableCount==0)
                {
                    lsRESScriptTask.Clear();
                }

            }
            else
            {
                // Application branch: every path through it ends with the application element
                // closed and the workspace block appended.
                lsRESScriptTask.AppendLine("<?xml version=\"1.0\"?>");
                lsRESScriptTask.AppendLine("<!-- RES ONE Workspace Building Block -->");
                lsRESScriptTask.AppendLine("<!-- Created by fentatia package shop on " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " -->");
                lsRESScriptTask.AppendLine("<respowerfuse>");
                lsRESScriptTask.AppendLine("	<version>10.1.400.0</version>");
                lsRESScriptTask.AppendLine("	<buildingblock>");

                // The menu entry is titled with product plus version and uses the release id as
                // its GUID, so it stays the same for one release, unlike the random application
                // GUID below.
                lsRESScriptTask.AppendLine("		<applicationmenu required=\"yes\">");
                lsRESScriptTask.AppendLine("			<title>" + lsProduct + " " + lsVersion + "</title>");
                lsRESScriptTask.AppendLine("			<enabled>True</enabled>");
                lsRESScriptTask.AppendLine("			<guid>{" + lsReleaseId.ToUpper() + "}</guid>");
                lsRESScriptTask.AppendLine("			<parentguid>{00000000-0000-0000-0000-000000000000}</parentguid>");
                lsRESScriptTask.AppendLine("		</applicationmenu>");

                lsRESScriptTask.AppendLine("		<application>");

                lsRESScriptTask.AppendLine("			<guid>{" + Guid.NewGuid().ToString().ToUpper() + "}</guid>");

                if (lsAppVManifest == "xxx")
                {

                    string lsMenuFolder = "";

                    try
                    {
                        lsMenuFolder = lsShortcutFilename.Replace("\\" + Path.GetFileName(lsShortcutFilename), "");

                        lsMenuFolder = lsMenuFolder.Replace(@"[{Common Start Menu}]\Fachanwendungen", "");
                        lsMenuFolder = lsMenuFolder.Replace(@"[{Common Programs}]\", "");
                        lsMenuFolder = lsMenuFolder.Replace(@"\[{Common Programs}]", "");
                        lsMenuFolder = lsMenuFolder.Replace(@"[{Common Programs}]", "");
                        lsMenuFolder = lsMenuFolder.Replace(@"[{Common Start Menu}]\", "");
                        lsMenuFolder = lsMenuFolder.Replace(@"\[{Common Start Menu}]", "");
                        lsMenuFolder = lsMenuFolder.Replace(@"[{Common Start Menu}]", "");
                        lsMenuFolder = lsMenuFolder.Replace(@"[{Programs}]\", "");
                        lsMenuFolder = lsMenuFolder.Replace(@"\[{Programs}]", "");
                        lsMenuFolder = lsMenuFolder.Replace(@"[{Programs}]", "");

                        lsMenuFolder = lsMenuFolder.Replace(@"\%CB_PROGRAM_MENU%", "");
                        lsMenuFolder = lsMenuFolder.Replace(@"%CB_PROGRAM_MENU%\", "");
                        lsMenuFolder = lsMenuFolder.Replace(@"%CB_PROGRAM_MENU%", "");
                    }
                    catch
                    {
                    }

                    writeToLogFile("now startmenufolder is " + lsMenuFolder);

                    lsRESScriptTask.AppendLine("			<configuration>");

                    if (lsMenuFolder=="")
                    {
                        lsRESScriptTask.AppendLine("				<menu>Start</menu>");                        
                    }
                    else
                    {
                        lsRESScriptTask.AppendLine("				<menu>Start\\" + lsMenuFolder + "</menu>");
                    }
                    lsRESScriptTask.AppendLine("				<title>" + Path.GetFileNameWithoutExtension(lsShortcutFilename.Replace("[{ ","").Replace("}]","")) + "</title>");
                    lsRESScriptTask.AppendLine("				<description>" + lsDescription.Replace("<","").Replace(">","") + "</description>");

                    lsRESScriptTask.AppendLine("				<commandline>%APPVPACKAGEINSTALLATIONROOT%\\" + loString.FindBetween(lsAppVManifest, "appv:PackageId=\"", "\"") + "\\%APPVPACKAGECURRENTVERSION%\\Root\\VFS\\" + clsNextFastPackage.ReplaceAppVPathToReal(lsShortcutTarget) + "</commandline>");
                    lsRESScriptTask.AppendLine("				<workingdir>%APPVPACKAGEINSTALLATIONROOT%\\" + loString.FindBetween(lsAppVManifest, "appv:PackageId=\"", "\"") + "\\%APPVPACKAGECURRENTVERSION%\\Root\\VFS\\" + clsNextFastPackage.ReplaceAppVPathToReal(lsShortcutWorkdir) + "</workingdir>");
                    lsRESScriptTask.AppendLine("				<parameters>" + lsShortcutArguments + "</parameters>");
                    
                    
                    lsRESScriptTask.AppendLine("				<subscribed>no</subscribed>");
                    lsRESScriptTask.AppendLine("				<runwithsccm>no</runwithsccm>");
                    lsRESScriptTask.AppendLine("				<administrativenote>" + lsDownloadName + "</administrativenote>");
                    lsRESScriptTask.AppendLine("				<unmanagedshortcuts>keep</unmanagedshortcuts>");
                    lsRESScriptTask.AppendLine("				<createmenushortcut>yes</createmenushortcut>");
                    lsRESScriptTask.AppendLine("				<intercept_launch>ignore</intercept_launch>");
                    lsRESScriptTask.AppendLine("				<startmenu>none</startmenu>");
                    lsRESScriptTask.AppendLine("				<desktop>none</desktop>");
                    lsRESScriptTask.AppendLine("				<quicklaunch>none</quicklaunch>");
                    lsRESScriptTask.AppendLine("				<pintostartmenu>none</pintostartmenu>");
                    lsRESScriptTask.AppendLine("				<tile/>");
                    lsRESScriptTask.AppendLine("				<tilegroup/>");
                    lsRESScriptTask.AppendLine("				<tilesize>medium</tilesize>");
                    lsRESScriptTask.AppendLine("				<defaulticon>yes</defaulticon>");

                    if (lsIcon256String!="")
                    {
                        lsRESScriptTask.AppendLine("				<icon32x256 filename=\"icon32x256.ico\"></icon32x256>");
                    }

                    if (lsIcon16String != "")
                    {
                        lsRESScriptTask.AppendLine("				<icon32x16 filename=\"icon32x16.ico\"></icon32x16>");
                    }

                    if (lsIcon256String != "")
                    {
                        lsRESScriptTask.AppendLine("				<icon16x256 filename=\"icon16x256.ico\"></icon16x256>");
                    }
                    if (lsIcon16String != "")
                    {
                        lsRESScriptTask.AppendLine("				<icon16x16 filename=\"icon16x16.ico\"></icon16x16>");
                    }
                    lsRESScriptTask.AppendLine("			</configuration>");
                    lsRESScriptTask.AppendLine("			<settings>");
                    lsRESScriptTask.AppendLine("				<enabled>yes</enabled>");
                    lsRESScriptTask.AppendLine("				<instances>0</instances>");
                    lsRESScriptTask.AppendLine("				<startstyle>normal</startstyle>");
                    lsRESScriptTask.AppendLine("				<priority>normal</priority>");
                    lsRESScriptTask.AppendLine("				<requiredconnectionstate>both</requiredconnectionstate>");
                    lsRESScriptTask.AppendLine("				<nopowerhelp>no</nopowerhelp>");
                    lsRESScriptTask.AppendLine("				<noinstancemsg>no</noinstancemsg>");
                    lsRESScriptTask.AppendLine("				<nonewappmsg>no</nonewappmsg>");
                    lsRESScriptTask.AppendLine("				<onlyresshell>no</onlyresshell>");
                    lsRESScriptTask.AppendLine("				<onlywindowsshell>no</onlywindowsshell>");
                    lsRESScriptTask.AppendLine("				<systemtray>yes</systemtray>");
                    lsRESScriptTask.AppendLine("				<autoall>no</autoall>");
                    lsRESScriptTask.AppendLine("				<noauto>no</noauto>");
                    lsRESScriptTask.AppendLine("				<password>no</password>");
                    lsRESScriptTask.AppendLine("				<nocpushield>no</nocpushield>");
                    lsRESScriptTask.AppendLine("				<nopowerload>no</nopowerload>");
                    lsRESScriptTask.AppendLine("				<nomemoryshield>no</nomemoryshield>");
                    lsRESScriptTask.AppendLine("				<separatememory>no</separatememory>");
                    lsRESScriptTask.AppendLine("				<hidefrommenu>no</hidefrommenu>");
                    //set checkappexists according to appv
                    if (lsAppVManifest != "")
                    {
                        lsRESScriptTask.AppendLine("				<checkappexists>no</checkappexists>");
                    }
                    else
                    {
                        lsRESScriptTask.AppendLine("				<checkappexists>yes</checkappexists>");
                    }
                    lsRESScriptTask.AppendLine("				<checkfileexists/>");
                    lsRESScriptTask.AppendLine("				<genericisolation>no</genericisolation>");
                    lsRESScriptTask.AppendLine("				<nofolderredir>no</nofolderredir>");
                    lsRESScriptTask.AppendLine("			</settings>");
                    lsRESScriptTask.AppendLine("			<powerzones/>");
                    lsRESScriptTask.AppendLine("			<accesscontrol access_mode=\"or\">");
                    lsRESScriptTask.AppendLine("				<accesstype>group</accesstype>");
                    lsRESScriptTask.AppendLine("				<grouplist>");
                    lsRESScriptTask.AppendLine("					<group type=\"group\">" + lsADDomain + "\\" + lsADGroup + "</group>");
                    lsRESScriptTask.AppendLine("				</grouplist>");
                    lsRESScriptTask.AppendLine("				<notgrouplist/>");
                    lsRESScriptTask.AppendLine("			</accesscontrol>");
                    lsRESScriptTask.AppendLine("			<licensing>");
                    lsRESScriptTask.AppendLine("				<type>named</type>");
                    lsRESScriptTask.AppendLine("				<cost>0</cost>");
                    lsRESScriptTask.AppendLine("				<count>0</count>");
                    lsRESScriptTask.AppendLine("				<user>0</user>");
                    lsRESScriptTask.AppendLine("				<users>0</users>");
                    lsRESScriptTask.AppendLine("			</licensing>");
                    lsRESScriptTask.AppendLine("			<zone_mode>or</zone_mode>");
                    lsRESScriptTask.AppendLine("			<appguard>");
                    lsRESScriptTask.AppendLine("				<learning>no</learning>");
                    lsRESScriptTask.AppendLine("				<onlypm>no</onlypm>");
                    lsRESScriptTask.AppendLine("				<unauthorizedappaction>default</unauthorizedappaction>");
                    lsRESScriptTask.AppendLine("			</appguard>");
                    lsRESScriptTask.AppendLine("			<netguard>");
                    lsRESScriptTask.AppendLine("				<learning>no</learning>");
                    lsRESScriptTask.AppendLine("			</netguard>");
                    lsRESScriptTask.AppendLine("			<security_privileges>");
                    lsRESScriptTask.AppendLine("				<access_token>do_nothing</access_token>");
                    lsRESScriptTask.AppendLine("			</security_privileges>");
                    lsRESScriptTask.AppendLine("			<notifications>");
                    lsRESScriptTask.AppendLine("				<disabled>");
                    lsRESScriptTask.AppendLine("					<rtftext/>");
                    lsRESScriptTask.AppendLine("					<backcolor>-2147483643</backcolor>");
                    lsRESScriptTask.AppendLine("					<size>");
                    lsRESScriptTask.AppendLine("						<height>0</height>");
                    lsRESScriptTask.AppendLine("						<width>0</width>");
                    lsRESScriptTask.AppendLine("					</size>");
                    lsRESScriptTask.AppendLine("				</disabled>");
                    lsRESScriptTask.AppendLine("				<notification>");
                    lsRESScriptTask.AppendLine("					<show>no</show>");
                    lsRESScriptTask.AppendLine("					<once>no</once>");
                    lsRESScriptTask.AppendLine("					<runoncefile/>");
                    lsRESScriptTask.AppendLine("					<rtftext/>");
                    lsRESScriptTask.AppendLine("					<backcolor>-2147483643</backcolor>");
                    lsRESScriptTask.AppendLine("					<size>");
                    lsRESScriptTask.AppendLine("						<height>0</height>");
                    lsRESScriptTask.AppendLine("						<width>0</width>");
                    lsRESScriptTask.AppendLine("					</size>");
                    lsRESScriptTask.AppendLine("				</notification>");
                    lsRESScriptTask.AppendLine("			</notifications>");
                    lsRESScriptTask.AppendLine("			<powerhours>");
                    lsRESScriptTask.AppendLine("				<enabled>no</enabled>");
                    lsRESScriptTask.AppendLine("			</powerhours>");
                    lsRESScriptTask.AppendLine("			<citrix>");
                    lsRESScriptTask.AppendLine("				<enabled>no</enabled>");
                    lsRESScriptTask.AppendLine("			</citrix>");
                    lsRESScriptTask.AppendLine("			<tsremoteapp>");
                    lsRESScriptTask.AppendLine("				<enabled>no</enabled>");
                    lsRESScriptTask.AppendLine("			</tsremoteapp>");
                    lsRESScriptTask.AppendLine("			<instantdatasources/>");
                    lsRESScriptTask.AppendLine("			<instantmapi/>");
                    lsRESScriptTask.AppendLine("			<userpreference_settings>");
                    lsRESScriptTask.AppendLine("				<configview>basic</configview>");
                    lsRESScriptTask.AppendLine("				<autozptmode>no</autozptmode>");
                    lsRESScriptTask.AppendLine("				<enabled>no</enabled>");
                    lsRESScriptTask.AppendLine("				<apply>yes</apply>");
                    lsRESScriptTask.AppendLine("				<userpref_load_policy>default</userpref_load_policy>");
                    lsRESScriptTask.AppendLine("				<preserve>yes</preserve>");
                    lsRESScriptTask.AppendLine("				<userpref_store_policy>roam</userpref_store_policy>");
                    lsRESScriptTask.AppendLine("				<overridelocalcaching>no</overridelocalcaching>");
                    lsRESScriptTask.AppendLine("				<rollback>no</rollback>");
                    lsRESScriptTask.AppendLine("				<rollback_sessions>5</rollback_sessions>");
                    lsRESScriptTask.AppendLine("				<rollback_console>no</rollback_console>");
                    lsRESScriptTask.AppendLine("				<rollback_default>no</rollback_default>");
                    lsRESScriptTask.AppendLine("				<rollback_console_default>no</rollback_console_default>");
                    lsRESScriptTask.AppendLine("				<starttracking>afterappstart</starttracking>");
                    lsRESScriptTask.AppendLine("				<foldertotrack>%APPDATA%</foldertotrack>");
                    lsRESScriptTask.AppendLine("				<registrytotrack>HKEY_CURRENT_USER</registrytotrack>");
                    lsRESScriptTask.AppendLine("				<extraprocesstotrack/>");
                    lsRESScriptTask.AppendLine("				<exclude_filesize unit=\"\" enabled=\"no\"/>");
                    lsRESScriptTask.AppendLine("				<preservesettings>application_end</preservesettings>");
                    lsRESScriptTask.AppendLine("				<samplingmode>no</samplingmode>");
                    lsRESScriptTask.AppendLine("				<samplingratio>");
                    lsRESScriptTask.AppendLine("					<numerator>1</numerator>");
                    lsRESScriptTask.AppendLine("					<denominator>10</denominator>");
                    lsRESScriptTask.AppendLine("				</samplingratio>");
                    lsRESScriptTask.AppendLine("			</userpreference_settings>");
                    lsRESScriptTask.AppendLine("			<selectworkspacebyuser>no</selectworkspacebyuser>");
                }
                else
                {

                    // Starts true, so with fewer than two addshortcut actions in the
                    // user-initialize table, every shortcut gets its configuration and settings.
                    bool lbValidShortcut = true;

                    string lsInfoVar = "checking initializetable: ";

                    var sInitCount = loUserInitializeTable.Rows.Count;
                    writeToLogFile(lsInfoVar + sInitCount.ToString());



                    // With two or more such actions, a target stays valid only if it contains
                    // "(x86)" or "%", or starts with a UNC double backslash. Example: "C:\Program
                    // Files\Foo\foo.exe" is rejected, while "%ProgramFiles%\Foo\foo.exe" is kept.
                    // A rejected shortcut still yields an application element, but without
                    // configuration and settings.
                    if (loUserInitializeTable.Select("actiontype='addshortcut'").Length >= 2)
                    {
                        lbValidShortcut = false;

                        if (lsShortcutTarget.Contains("(x86)"))
                        {
                            lbValidShortcut = true;
                        }
                        if (lsShortcutTarget.Contains("%"))
                        {
                            lbValidShortcut = true;
                        }
                        if (lsShortcutTarget.StartsWith(@"\\"))
                        {
                            lbValidShortcut = true;
                        }

                        writeToLogFile("valid shortcut for " + lsShortcutTarget +  " is: " + lbValidShortcut.ToString());

                    }

                    if (lbValidShortcut)
                    {
                        writeToLogFile("now adding shortcut, it is valid");


                        string lsMenuFolder = "";

                        // The default menu folder is cut from the shortcut path at its start-menu
                        // or programs folder. An empty result puts the entry directly under Start.
                        // For the package type tested next, this value is replaced.
                        try
                        {
                            lsMenuFolder=lsShortcutFilename;
                            if (lsMenuFolder.ToLower().IndexOf(@"start menu\") > 0)
                            {
                                lsMenuFolder = lsMenuFolder.Substring(lsMenuFolder.ToLower().IndexOf(@"start menu\"), "start menu\\".Length);
                            }
                            if (lsMenuFolder.ToLower().IndexOf(@"programs\") > 0)
                            {
                                lsMenuFolder = lsMenuFolder.Substring(lsMenuFolder.ToLower().IndexOf(@"programs\"), "programs\\".Length);
                            }
                            if (lsMenuFolder.ToLower() == @"start menu\")
                            {
                                lsMenuFolder = "";
                            }
                        }
                        catch
                        {
                        }


                        //!!!!custom
                        if (lsPackageTypeId.ToLower() == "f20b2729-dd60-43c5-bf37-3e91e50c89c8")
                        {
                            // For this one package type, the menu folder is rebuilt: the file name
                            // is removed from the shortcut path, then the known start-menu tokens
                            // are stripped. Example: "[{Common Programs}]\Foo Suite\Foo.lnk"
                            // becomes "[{Common Programs}]\Foo Suite", then "Foo Suite", giving
                            // the menu Start\Foo Suite.
                            lsMenuFolder = "";

                            try
                            {
                                lsMenuFolder = lsShortcutFilename.Replace("\\" + Path.GetFileName(lsShortcutFilename), "");

                                // Each token is removed first with a trailing backslash, then with
                                // a leading one, then bare, so no stray separator is left.
                                // Example: "[{Common Programs}]\Foo.lnk" leaves only the bare
                                // token, which the third replacement removes; the folder becomes
                                // empty and the menu is Start.
                                lsMenuFolder = lsMenuFolder.Replace(@"[{Common Start Menu}]\Fachanwendungen", "");
                                lsMenuFolder = lsMenuFolder.Replace(@"[{Common Programs}]\", "");
                                lsMenuFolder = lsMenuFolder.Replace(@"\[{Common Programs}]", "");
                                lsMenuFolder = lsMenuFolder.Replace(@"[{Common Programs}]", "");
                                lsMenuFolder = lsMenuFolder.Replace(@"[{Common Start Menu}]\", "");
                                lsMenuFolder = lsMenuFolder.Replace(@"\[{Common Start Menu}]", "");
                                lsMenuFolder = lsMenuFolder.Replace(@"[{Common Start Menu}]", "");
                                lsMenuFolder = lsMenuFolder.Replace(@"[{Programs}]\", "");
                                lsMenuFolder = lsMenuFolder.Replace(@"\[{Programs}]", "");
                                lsMenuFolder = lsMenuFolder.Replace(@"[{Programs}]", "");

                                lsMenuFolder = lsMenuFolder.Replace(@"\%CB_PROGRAM_MENU%", "");
                                lsMenuFolder = lsMenuFolder.Replace(@"%CB_PROGRAM_MENU%\", "");
                                lsMenuFolder = lsMenuFolder.Replace(@"%CB_PROGRAM_MENU%", "");
                            }
                            catch
                            {
                            }

                            writeToLogFile("now startmenufolder is " + lsMenuFolder);
                        }


                        lsRESScriptTask.AppendLine("			<configuration>");

                        // An empty folder maps to the Start menu itself; otherwise the folder is
                        // appended after Start\.
                        if (lsMenuFolder == "")
                        {
                            lsRESScriptTask.AppendLine("				<menu>Start</menu>");
                        }
                        else
                        {
                            lsRESScriptTask.AppendLine("				<menu>Start\\" + lsMenuFolder + "</menu>");
                        }
                        // Title and description both come from the shortcut file name without
                        // extension, e.g. "Foo App.lnk" gives "Foo App".
                        lsRESScriptTask.AppendLine("				<title>" + Path.GetFileNameWithoutExtension(lsShortcutFilename) + "</title>");
                        lsRESScriptTask.AppendLine("				<description>" + Path.GetFileNameWithoutExtension(lsShortcutFilename) + "</description>");

                        // For this package type, the launch path points into the virtual package.
                        // It is built from the install-root variable, the package id taken from
                        // the manifest with FindBetween, the current-version variable, Root\VFS,
                        // and the target passed through ConvertRealPathToInternalVirtualPath with
                        // the architecture string. All other types use the target and working
                        // folder unchanged.
                        if (lsPackageTypeId.ToLower() == "f20b2729-dd60-43c5-bf37-3e91e50c89c8")
                        {
                            lsRESScriptTask.AppendLine("				<commandline>%APPVPACKAGEINSTALLATIONROOT%\\" + loString.FindBetween(lsAppVManifest, "appv:PackageId=\"", "\"") + "\\%APPVPACKAGECURRENTVERSION%\\Root\\VFS\\" + clsNextFastPackage.ConvertRealPathToInternalVirtualPath(lsShortcutTarget, lsArchitectures) + "</commandline>");
                            lsRESScriptTask.AppendLine("				<workingdir>%APPVPACKAGEINSTALLATIONROOT%\\" + loString.FindBetween(lsAppVManifest, "appv:PackageId=\"", "\"") + "\\%APPVPACKAGECURRENTVERSION%\\Root\\VFS\\" + clsNextFastPackage.ConvertRealPathToInternalVirtualPath(lsShortcutWorkdir, lsArchitectures) + "</workingdir>");
                        }
                        else
                        {
                            lsRESScriptTask.AppendLine("				<commandline>" + lsShortcutTarget + "</commandline>");
                            lsRESScriptTask.AppendLine("				<workingdir>" + lsShortcutWorkdir + "</workingdir>"); 
                        }

                        // Arguments are param field 5 of the shortcut action or, for the
                        // internet-shortcut block, the URL.
                        lsRESScriptTask.AppendLine("				<parameters>" + lsShortcutArguments + "</parameters>");

                        lsRESScriptTask.AppendLine("				<subscribed>no</subscribed>");
                        lsRESScriptTask.AppendLine("				<runwithsccm>no</runwithsccm>");
                        // The administrative note carries the download name, the same prefix used
                        // for the output file name.
                        lsRESScriptTask.AppendLine("				<administrativenote>" + lsDownloadName + "</administrativenote>");
                        lsRESScriptTask.AppendLine("				<unmanagedshortcuts>keep</unmanagedshortcuts>");
                        lsRESScriptTask.AppendLine("				<createmenushortcut>yes</createmenushortcut>");
                        lsRESScriptTask.AppendLine("				<intercept_launch>ignore</intercept_launch>");
                        lsRESScriptTask.AppendLine("				<startmenu>none</startmenu>");
                        lsRESScriptTask.AppendLine("				<desktop>none</desktop>");
                        lsRESScriptTask.AppendLine("				<quicklaunch>none</quicklaunch>");
                        lsRESScriptTask.AppendLine("				<pintostartmenu>none</pintostartmenu>");
                        lsRESScriptTask.AppendLine("				<tile/>");
                        lsRESScriptTask.AppendLine("				<tilegroup/>");
                        lsRESScriptTask.AppendLine("				<tilesize>medium</tilesize>");
                        lsRESScriptTask.AppendLine("				<defaulticon>yes</defaulticon>");

                        // Icons are listed only when the matching base64 string is non-empty. The
                        // 256 string controls both *x256 entries and the 16 string both *x16
                        // entries; the file names match those AddDeploymentFiles writes.
                        if (lsIcon256String != "")
                        {
                            lsRESScriptTask.AppendLine("				<icon32x256 filename=\"icon32x256.ico\"></icon32x256>");
                        }

                        if (lsIcon16String != "")
                        {
                            lsRESScriptTask.AppendLine("				<icon32x16 filename=\"icon32x16.ico\"></icon32x16>");
                        }

                        if (lsIcon256String != "")
                        {
                            lsRESScriptTask.AppendLine("				<icon16x256 filename=\"icon16x256.ico\"></icon16x256>");
                        }
                        if (lsIcon16String != "")
                        {
                            lsRESScriptTask.AppendLine("				<icon16x16 filename=\"icon16x16.ico\"></icon16x16>");
                        }
                        lsRESScriptTask.AppendLine("			</configuration>");
                        lsRESScriptTask.AppendLine("			<settings>");
                        lsRESScriptTask.AppendLine("				<enabled>yes</enabled>");
                        lsRESScriptTask.AppendLine("				<instances>0</instances>");
                        lsRESScriptTask.AppendLine("				<startstyle>normal</startstyle>");
                        lsRESScriptTask.AppendLine("				<priority>normal</priority>");
                        lsRESScriptTask.AppendLine("				<requiredconnectionstate>both</requiredconnectionstate>");
                        lsRESScriptTask.AppendLine("				<nopowerhelp>no</nopowerhelp>");
                        lsRESScriptTask.AppendLine("				<noinstancemsg>no</noinstancemsg>");
                        lsRESScriptTask.AppendLine("				<nonewappmsg>no</nonewappmsg>");
                        lsRESScriptTask.AppendLine("				<onlyresshell>no</onlyresshell>");
                        lsRESScriptTask.AppendLine("				<onlywindowsshell>no</onlywindowsshell>");
                        lsRESScriptTask.AppendLine("				<systemtray>yes</systemtray>");
                        lsRESScriptTask.AppendLine("				<autoall>no</autoall>");
                        lsRESScriptTask.AppendLine("				<noauto>no</noauto>");
                        lsRESScriptTask.AppendLine("				<password>no</password>");
                        lsRESScriptTask.AppendLine("				<nocpushield>no</nocpushield>");
                        lsRESScriptTask.AppendLine("				<nopowerload>no</nopowerload>");
                        lsRESScriptTask.AppendLine("				<nomemoryshield>no</nomemoryshield>");
                        lsRESScriptTask.AppendLine("				<separatememory>no</separatememory>");
                        lsRESScriptTask.AppendLine("				<hidefrommenu>no</hidefrommenu>");

                        // checkappexists follows the same package-type test as the command line:
                        // no for the virtual-package path, yes for plain targets.
                        if (lsPackageTypeId.ToLower() == "f20b2729-dd60-43c5-bf37-3e91e50c89c8")
                        {
                            lsRESScriptTask.AppendLine("				<checkappexists>no</checkappexists>");
                        }
                        else
                        {
                            lsRESScriptTask.AppendLine("				<checkappexists>yes</checkappexists>");
                        }
                        lsRESScriptTask.AppendLine("				<checkfileexists/>");
                        lsRESScriptTask.AppendLine("				<genericisolation>no</genericisolation>");
                        lsRESScriptTask.AppendLine("				<nofolderredir>no</nofolderredir>");
                        lsRESScriptTask.AppendLine("			</settings>");
                        lsRESScriptTask.AppendLine("			<powerzones/>");
                        lsRESScriptTask.AppendLine("			<accesscontrol access_mode=\"or\">");
                        lsRESScriptTask.AppendLine("				<accesstype>group</accesstype>");
                        lsRESScriptTask.AppendLine("				<grouplist>");
                        // Only members of domain\group get the application; the group comes from
                        // the ADGroup parameter or its fallback.
                        lsRESScriptTask.AppendLine("					<group type=\"group\">" + lsADDomain + "\\" + lsADGroup + "</group>");
                        lsRESScriptTask.AppendLine("				</grouplist>");
                        lsRESScriptTask.AppendLine("				<notgrouplist/>");
                        lsRESScriptTask.AppendLine("			</accesscontrol>");
                        lsRESScriptTask.AppendLine("			<licensing>");
                        lsRESScriptTask.AppendLine("				<type>named</type>");
                        lsRESScriptTask.AppendLine("				<cost>0</cost>");
                        lsRESScriptTask.AppendLine("				<count>0</count>");
                        lsRESScriptTask.AppendLine("				<user>0</user>");
                        lsRESScriptTask.AppendLine("				<users>0</users>");
                        lsRESScriptTask.AppendLine("			</licensing>");
                        lsRESScriptTask.AppendLine("			<zone_mode>or</zone_mode>");
                        lsRESScriptTask.AppendLine("			<appguard>");
                        lsRESScriptTask.AppendLine("				<learning>no</learning>");
                        lsRESScriptTask.AppendLine("				<onlypm>no</onlypm>");
                        lsRESScriptTask.AppendLine("				<unauthorizedappaction>default</unauthorizedappaction>");
                        lsRESScriptTask.AppendLine("			</appguard>");
                        lsRESScriptTask.AppendLine("			<netguard>");
                        lsRESScriptTask.AppendLine("				<learning>no</learning>");
                        lsRESScriptTask.AppendLine("			</netguard>");
                        lsRESScriptTask.AppendLine("			<security_privileges>");
                        lsRESScriptTask.AppendLine("				<access_token>do_nothing</access_token>");
                        lsRESScriptTask.AppendLine("			</security_privileges>");
                        lsRESScriptTask.AppendLine("			<notifications>");
                        lsRESScriptTask.AppendLine("				<disabled>");
                        lsRESScriptTask.AppendLine("					<rtftext/>");
                        lsRESScriptTask.AppendLine("					<backcolor>-2147483643</backcolor>");
                        lsRESScriptTask.AppendLine("					<size>");
                        lsRESScriptTask.AppendLine("						<height>0</height>");
                        lsRESScriptTask.AppendLine("						<width>0</width>");
                        lsRESScriptTask.AppendLine("					</size>");
                        lsRESScriptTask.AppendLine("				</disabled>");
                        lsRESScriptTask.AppendLine("				<notification>");
                        lsRESScriptTask.AppendLine("					<show>no</show>");
                        lsRESScriptTask.AppendLine("					<once>no</once>");
                        lsRESScriptTask.AppendLine("					<runoncefile/>");
                        lsRESScriptTask.AppendLine("					<rtftext/>");
                        lsRESScriptTask.AppendLine("					<backcolor>-2147483643</backcolor>");
                        lsRESScriptTask.AppendLine("					<size>");
                        lsRESScriptTask.AppendLine("						<height>0</height>");
                        lsRESScriptTask.AppendLine("						<width>0</width>");
                        lsRESScriptTask.AppendLine("					</size>");
                        lsRESScriptTask.AppendLine("				</notification>");
                        lsRESScriptTask.AppendLine("			</notifications>");
                        lsRESScriptTask.AppendLine("			<powerhours>");
                        lsRESScriptTask.AppendLine("				<enabled>no</enabled>");
                        lsRESScriptTask.AppendLine("			</powerhours>");
                        lsRESScriptTask.AppendLine("			<citrix>");
                        lsRESScriptTask.AppendLine("				<enabled>no</enabled>");
                        lsRESScriptTask.AppendLine("			</citrix>");
                        lsRESScriptTask.AppendLine("			<tsremoteapp>");
                        lsRESScriptTask.AppendLine("				<enabled>no</enabled>");
                        lsRESScriptTask.AppendLine("			</tsremoteapp>");
                        lsRESScriptTask.AppendLine("			<instantdatasources/>");
                        lsRESScriptTask.AppendLine("			<instantmapi/>");
                        lsRESScriptTask.AppendLine("			<userpreference_settings>");
                        lsRESScriptTask.AppendLine("				<configview>basic</configview>");
                        lsRESScriptTask.AppendLine("				<autozptmode>no</autozptmode>");
                        lsRESScriptTask.AppendLine("				<enabled>no</enabled>");
                        lsRESScriptTask.AppendLine("				<apply>yes</apply>");
                        lsRESScriptTask.AppendLine("				<userpref_load_policy>default</userpref_load_policy>");
                        lsRESScriptTask.AppendLine("				<preserve>yes</preserve>");
                        lsRESScriptTask.AppendLine("				<userpref_store_policy>roam</userpref_store_policy>");
                        lsRESScriptTask.AppendLine("				<overridelocalcaching>no</overridelocalcaching>");
                        lsRESScriptTask.AppendLine("				<rollback>no</rollback>");
                        lsRESScriptTask.AppendLine("				<rollback_sessions>5</rollback_sessions>");
                        lsRESScriptTask.AppendLine("				<rollback_console>no</rollback_console>");
                        lsRESScriptTask.AppendLine("				<rollback_default>no</rollback_default>");
                        lsRESScriptTask.AppendLine("				<rollback_console_default>no</rollback_console_default>");
                        lsRESScriptTask.AppendLine("				<starttracking>afterappstart</starttracking>");
                        lsRESScriptTask.AppendLine("				<foldertotrack>%APPDATA%</foldertotrack>");
                        lsRESScriptTask.AppendLine("				<registrytotrack>HKEY_CURRENT_USER</registrytotrack>");
                        lsRESScriptTask.AppendLine("				<extraprocesstotrack/>");
                        lsRESScriptTask.AppendLine("				<exclude_filesize unit=\"\" enabled=\"no\"/>");
                        lsRESScriptTask.AppendLine("				<preservesettings>application_end</preservesettings>");
                        lsRESScriptTask.AppendLine("				<samplingmode>no</samplingmode>");
                        lsRESScriptTask.AppendLine("				<samplingratio>");
                        lsRESScriptTask.AppendLine("					<numerator>1</numerator>");
                        lsRESScriptTask.AppendLine("					<denominator>10</denominator>");
                        lsRESScriptTask.AppendLine("				</samplingratio>");
                        lsRESScriptTask.AppendLine("			</userpreference_settings>");
                        lsRESScriptTask.AppendLine("			<selectworkspacebyuser>no</selectworkspacebyuser>");
                        writeToLogFile("shortcut added");
                    }
                }


                //add user preferences here, if there are any
                //get UEV Path and Registry information from Elements and write into uncompiled file 
               
                try
                {
                    // A profile is written only when one of the UEV tables has rows, and
                    // AddDeploymentFiles always passes empty ones. An exception inside this block
                    // leaves the lines already appended in the builder, and the method continues
                    // with the script section.
                    if (loUEVFile.Rows.Count > 0 || loUEVRegistry.Rows.Count>0)
                    {
                        lsRESScriptTask.AppendLine("<userpreferences>");
                        lsRESScriptTask.AppendLine("	<profile>");
                        lsRESScriptTask.AppendLine("		<configview>basic</configview>");
                        lsRESScriptTask.AppendLine("		<name>" + lsDownloadName + "</name>");
                        lsRESScriptTask.AppendLine("		<description></description>");
                        lsRESScriptTask.AppendLine("		<accesscontrol access_mode=\"or\" zone_mode=\"or\">");
                        lsRESScriptTask.AppendLine("			<access>");
                        lsRESScriptTask.AppendLine("				<type>global</type>");
                        lsRESScriptTask.AppendLine("			</access>");
                        lsRESScriptTask.AppendLine("		</accesscontrol>");
                        lsRESScriptTask.AppendLine("		<settings>");



                        //UEV Files
                        foreach (DataRow xloUEVFileRow in loUEVFile.Rows)
                        {
                            //the <options> are optional
                            string lsOptions = "";
                            // If the row has no options column, the indexer throws; the catch
                            // leaves options empty, and the row is treated as a single file.
                            try
                            {
                                lsOptions = xloUEVFileRow["options"].ToString();
                            }catch
                            {
                            }
                            
                            //one setting per uevfile row
                            lsRESScriptTask.AppendLine("		    <setting>");
                            // "recursive" yields a folder setting, and anything else a file
                            // setting. Data is %RootEnvironmentVariable%\path, e.g. APPDATA and
                            // "Foo\settings.ini" give %APPDATA%\Foo\settings.ini.
                            if (lsOptions=="recursive")
                            {
                                lsRESScriptTask.AppendLine("		    <type>folder</type>");
                                lsRESScriptTask.AppendLine("		    <data>%" + xloUEVFileRow["RootEnvironmentVariable"].ToString() + "%\\" + xloUEVFileRow["path"].ToString() + "</data>");
                                lsRESScriptTask.AppendLine("		    <exclude_filesize unit=\"\" enabled=\"no\"/>");
                                lsRESScriptTask.AppendLine("		    <exclude_fileunchanged unit=\"\" enabled=\"no\"/>"); 
                                lsRESScriptTask.AppendLine("		    <enabled>yes</enabled>");
                                lsRESScriptTask.AppendLine("		    <cleanup>no</cleanup>");
                                lsRESScriptTask.AppendLine("		    <exclusions/>");
                            }
                            else
                            {
                                lsRESScriptTask.AppendLine("		    <type>file</type>");
                                lsRESScriptTask.AppendLine("		    <data>%" + xloUEVFileRow["RootEnvironmentVariable"].ToString() + "%\\" + xloUEVFileRow["path"].ToString() + "</data>");
                                lsRESScriptTask.AppendLine("		    <exclude_filesize unit=\"\" enabled=\"no\"/>");
                                lsRESScriptTask.AppendLine("		    <exclude_fileunchanged unit=\"\" enabled=\"no\"/>");
                                lsRESScriptTask.AppendLine("		    <enabled>yes</enabled>");
                                lsRESScriptTask.AppendLine("		    <cleanup>no</cleanup>");
                                lsRESScriptTask.AppendLine("		    <exclusions/>");
                            }
                            
                            lsRESScriptTask.AppendLine("		    </setting>");
                        }

                        //UEV Registry
                        foreach (DataRow xloUEVRegistryRow in loUEVRegistry.Rows)
                        {
                            //the <options> are optional
                            string lsOptions = "";
                            try
                            {
                                lsOptions = xloUEVRegistryRow["options"].ToString();
                            }
                            catch
                            {
                            }

                            //one setting per uevregistry row
                            lsRESScriptTask.AppendLine("		    <setting>");
                            // Each registry row becomes a regtree setting rooted at
                            // HKEY_CURRENT_USER followed by the row's path.
                            lsRESScriptTask.AppendLine("		    <type>regtree</type>");
                            lsRESScriptTask.AppendLine("		    <data>HKEY_CURRENT_USER\\" + xloUEVRegistryRow["path"].ToString() + "</data>");
                            lsRESScriptTask.AppendLine("		    <enabled>yes</enabled>");
                            lsRESScriptTask.AppendLine("		    <cleanup>no</cleanup>");
                            lsRESScriptTask.AppendLine("		    <exclusions/>");
                            lsRESScriptTask.AppendLine("		    </setting>");
                        }


                        lsRESScriptTask.AppendLine("		</settings>");
                        // A new profile GUID on each call.
                        lsRESScriptTask.AppendLine("       <guid>{" + Guid.NewGuid().ToString().ToUpper() + "}</guid>");
                        lsRESScriptTask.AppendLine("		<enabled>yes</enabled>");
                        lsRESScriptTask.AppendLine("		</profile>");
                        lsRESScriptTask.AppendLine("		</userpreferences>");
                    }
                }
                catch
                {

                }


                // An empty manifest means a plain application. It gets at most one launch task,
                // and only when the user-initialize table has rows.
                if (lsAppVManifest == "")
                {
                    string lsInfoVar = "userinitializetable: ";

                    var sInitCount = loUserInitializeTable.Rows.Count;
                    writeToLogFile(lsInfoVar + sInitCount.ToString());

                    //userinitialize task for normal apps
                    if (loUserInitializeTable.Rows.Count > 0)
                    {

                        lsRESScriptTask.AppendLine("		<powerlaunch>");
                        lsRESScriptTask.AppendLine("         <exttask>");
                        lsRESScriptTask.AppendLine("           <description>Run inside App-V</description>");
                        lsRESScriptTask.AppendLine("           <command>wscript.exe //b //nologo %script%</command>");
                        lsRESScriptTask.AppendLine("           <waitforapplication>yes</waitforapplication>");
                        lsRESScriptTask.AppendLine("           <runonce>disabled</runonce>");
                        lsRESScriptTask.AppendLine("<script>");


                        // Starts from the unaltered deployment XML, not lsDeployXML, so the
                        // renaming below works on the text the script generator expects.
                        string lsUserInitialize = lsDeployXMLUnaltered;

                        // now reset variablenames for elements-shop (encrypted variable binding)
                        foreach (DataRow xloParam in loParameterTable.Rows)
                        {
                            // Renames every parameter token %name% to %<download name>_name%,
                            // matching the variable names of the environment branch. Example: with
                            // download name "Foo_1", "%Server%" becomes "%Foo_1_Server%".
                            // String.Replace matches case-sensitively, so a token whose spelling
                            // differs from the parameter name is left unchanged.
                            lsUserInitialize = lsUserInitialize.Replace("%" + xloParam["name"].ToString() + "%", "%" + lsDownloadName + "_" + xloParam["name"].ToString() + "%");
                        }

                        // The manifest ids passed here are always empty, because this branch runs
                        // only when no manifest was given.
                        string lsUserInitializeResult = clsNextDeploymentVBScript.CreateVBScripts("userinitialize", lsUserInitialize, lsManufacturer, lsProduct, lsVersion, lsManifestPackageId, lsAppVVersionguid);
                        // The ampersand must be escaped first. If it were escaped after the angle
                        // brackets, the "&" in "&lt;" and "&gt;" would be escaped a second time.
                        lsUserInitializeResult = lsUserInitializeResult.Replace("&", "&amp;");
                        lsUserInitializeResult = lsUserInitializeResult.Replace("<", "&lt;");
                        lsUserInitializeResult = lsUserInitializeResult.Replace(">", "&gt;");
                        // The escaped script becomes the body of the script element, which the
                        // task runs with wscript.exe as VBScript.
                        lsRESScriptTask.AppendLine(lsUserInitializeResult);
                        lsRESScriptTask.AppendLine("</script>");
                        lsRESScriptTask.AppendLine("           <scriptext>vbs</scriptext>");
                        lsRESScriptTask.AppendLine("           <timeoutperiod>n.a.</timeoutperiod>");
                        lsRESScriptTask.AppendLine("           <hideapplication>no</hideapplication>");
                        lsRESScriptTask.AppendLine("           <runusingdynamicprivileges>no</runusingdynamicprivileges>");
                        lsRESScriptTask.AppendLine("           <nofolderredir>no</nofolderredir>");
                        lsRESScriptTask.AppendLine("           <outside_appv>no</outside_appv>");
                        lsRESScriptTask.AppendLine("           <state>both</state>");
                        lsRESScriptTask.AppendLine("           <accesscontrol access_mode=\"or\" zone_mode=\"or\">");
                        lsRESScriptTask.AppendLine("           <access>");
                        lsRESScriptTask.AppendLine("		        <type>global</type>");
                        lsRESScriptTask.AppendLine("           </access>");
                        lsRESScriptTask.AppendLine("           </accesscontrol>");
                        lsRESScriptTask.AppendLine("           <enabled>yes</enabled>");
                        lsRESScriptTask.AppendLine("         </exttask>");
                        lsRESScriptTask.AppendLine("		</powerlaunch>");
                    }
                }
                else
                {
                    // With a manifest, both scripts are built from the unaltered XML without the
                    // parameter renaming used in the plain branch. The initialize actions go to
                    // the task outside the package, and the userinitialize actions to the one
                    // inside.
                    writeToLogFile("this is app-v");

                    string lsInitializeResultOutsideAppV = clsNextDeploymentVBScript.CreateVBScripts("initialize", lsDeployXMLUnaltered, lsManufacturer, lsProduct, lsVersion, lsManifestPackageId, lsAppVVersionguid);
                    // Same escaping as in the plain branch, with the ampersand replaced first.
                    lsInitializeResultOutsideAppV = lsInitializeResultOutsideAppV.Replace("&", "&amp;");
                    lsInitializeResultOutsideAppV = lsInitializeResultOutsideAppV.Replace("<", "&lt;");
                    lsInitializeResultOutsideAppV = lsInitializeResultOutsideAppV.Replace(">", "&gt;");

                    string lsInitializeResultInsideAppV = clsNextDeploymentVBScript.CreateVBScripts("userinitialize", lsDeployXMLUnaltered, lsManufacturer, lsProduct, lsVersion, lsManifestPackageId, lsAppVVersionguid);
                    lsInitializeResultInsideAppV = lsInitializeResultInsideAppV.Replace("&", "&amp;");
                    lsInitializeResultInsideAppV = lsInitializeResultInsideAppV.Replace("<", "&lt;");
                    lsInitializeResultInsideAppV = lsInitializeResultInsideAppV.Replace(">", "&gt;");

                    writeToLogFile("userinitializetable for app-v: " + lsInitializeResultInsideAppV);
                    writeToLogFile("initializetable for app-v: " + lsInitializeResultOutsideAppV);

                    writeToLogFile("this is still app-v");

                    //add instant file association online task for App-V Applications for each required extension

                    DataTable loExtensionsForThisRelease = clsNextFastPackage.GetExtensionsFromManifest(lsAppVManifest);               
                    if (loExtensionsForThisRelease.Rows.Count>0)
                    {
                        lsRESScriptTask.AppendLine("		<instantfileassociations>");
                        //one for each extension
                        foreach (DataRow loRowForOneExtension in loExtensionsForThisRelease.Rows)
                        {
                            writeToLogFile("commandline: " + loRowForOneExtension["commandline"].ToString());


                            // Each extension is mapped to its ProgID as the command, with "%1" as
                            // the argument, at priority 1 and not registered as default.
                            lsRESScriptTask.AppendLine("		    <association priority=\"1\">");
                            lsRESScriptTask.AppendLine("               <extension>" + loRowForOneExtension["extension"].ToString() + "</extension>");
                            lsRESScriptTask.AppendLine("               <command>" + loRowForOneExtension["progidname"].ToString() + "</command>");
                            lsRESScriptTask.AppendLine("               <description>" + loRowForOneExtension["description"].ToString() + "</description>");
                            lsRESScriptTask.AppendLine("               <registerasdefault>no</registerasdefault>");
                            lsRESScriptTask.AppendLine("               <parameters>\"%1\"</parameters>");
                            lsRESScriptTask.AppendLine("               <registeronsubscriber>no</registeronsubscriber>");
                            lsRESScriptTask.AppendLine("               <dde_enabled>no</dde_enabled>");
                            lsRESScriptTask.AppendLine("               <dde_message />");
                            lsRESScriptTask.AppendLine("               <dde_application />");
                            lsRESScriptTask.AppendLine("               <dde_topic />");
                            lsRESScriptTask.AppendLine("               <dde_ifexec />");
                            lsRESScriptTask.AppendLine("               <enabled>yes</enabled>");
                            lsRESScriptTask.AppendLine("		    </association>");

                        }
                        lsRESScriptTask.AppendLine("		</instantfileassociations>");
                    }

                    //add exttask incl script oop wrapper for each script (outside or inside appv - in exactly this order)
                    if (lsInitializeResultOutsideAppV.Length > 0 || lsInitializeResultInsideAppV.Length > 0)
                    {
                        // The powerlaunch element is written only when at least one script is
                        // non-empty, and each task is written only for its own non-empty script.
                        lsRESScriptTask.AppendLine("		<powerlaunch>");

                        //with normal user privileges (current dynamic user in Ivanti terminology), to be put at the beginning according to https://stackoverflow.com/questions/7163381/install-an-application-without-admin-rights-through-a-script


                        if (lsInitializeResultInsideAppV.Length > 0)
                        {
                            // Task inside the package: runusingdynamicprivileges and outside_appv
                            // are both no.
                            lsRESScriptTask.AppendLine("         <exttask>");
                            lsRESScriptTask.AppendLine("           <description>Run inside App-V</description>");
                            lsRESScriptTask.AppendLine("           <command>wscript.exe //b //nologo %script%</command>");
                            lsRESScriptTask.AppendLine("           <waitforapplication>yes</waitforapplication>");
                            lsRESScriptTask.AppendLine("           <runonce>disabled</runonce>");
                            lsRESScriptTask.AppendLine("<script>");
                            lsRESScriptTask.AppendLine(lsInitializeResultInsideAppV);
                            lsRESScriptTask.AppendLine("</script>");
                            lsRESScriptTask.AppendLine("           <scriptext>vbs</scriptext>");
                            lsRESScriptTask.AppendLine("           <timeoutperiod>n.a.</timeoutperiod>");
                            lsRESScriptTask.AppendLine("           <hideapplication>no</hideapplication>");
                            lsRESScriptTask.AppendLine("           <runusingdynamicprivileges>no</runusingdynamicprivileges>");
                            lsRESScriptTask.AppendLine("           <nofolderredir>no</nofolderredir>");
                            lsRESScriptTask.AppendLine("           <outside_appv>no</outside_appv>");
                            lsRESScriptTask.AppendLine("           <state>both</state>");
                            lsRESScriptTask.AppendLine("           <accesscontrol access_mode=\"or\" zone_mode=\"or\">");
                            lsRESScriptTask.AppendLine("           <access>");
                            lsRESScriptTask.AppendLine("		        <type>global</type>");
                            lsRESScriptTask.AppendLine("           </access>");
                            lsRESScriptTask.AppendLine("           </accesscontrol>");
                            lsRESScriptTask.AppendLine("           <enabled>yes</enabled>");
                            lsRESScriptTask.AppendLine("         </exttask>");


                        }

                        //with administator privileges (like SCCM/Citrix at the end)
                        if (lsInitializeResultOutsideAppV.Length > 0)
                        {

                            // Task outside the package, with both flags set to yes; when both
                            // tasks exist, it follows the inside one.
                            lsRESScriptTask.AppendLine("         <exttask>");
                            lsRESScriptTask.AppendLine("           <description>Run outside App-V</description>");
                            lsRESScriptTask.AppendLine("           <command>wscript.exe //b //nologo %script%</command>");
                            lsRESScriptTask.AppendLine("           <waitforapplication>yes</waitforapplication>");
                            lsRESScriptTask.AppendLine("           <runonce>disabled</runonce>");
                            lsRESScriptTask.AppendLine("<script>");
                            lsRESScriptTask.AppendLine(lsInitializeResultOutsideAppV);
                            lsRESScriptTask.AppendLine("</script>");
                            lsRESScriptTask.AppendLine("           <scriptext>vbs</scriptext>");
                            lsRESScriptTask.AppendLine("           <timeoutperiod>n.a.</timeoutperiod>");
                            lsRESScriptTask.AppendLine("           <hideapplication>no</hideapplication>");
                            lsRESScriptTask.AppendLine("           <runusingdynamicprivileges>yes</runusingdynamicprivileges>");
                            lsRESScriptTask.AppendLine("           <nofolderredir>no</nofolderredir>");
                            lsRESScriptTask.AppendLine("           <outside_appv>yes</outside_appv>");
                            lsRESScriptTask.AppendLine("           <state>both</state>");
                            lsRESScriptTask.AppendLine("           <accesscontrol access_mode=\"or\" zone_mode=\"or\">");
                            lsRESScriptTask.AppendLine("           <access>");
                            lsRESScriptTask.AppendLine("		        <type>global</type>");
                            lsRESScriptTask.AppendLine("           </access>");
                            lsRESScriptTask.AppendLine("           </accesscontrol>");
                            lsRESScriptTask.AppendLine("           <enabled>yes</enabled>");
                            lsRESScriptTask.AppendLine("         </exttask>");
                        }

                        //lib3260 comes with 10.1.500 note: with 10.1.400, exttask supports more features for application workspaces
                        lsRESScriptTask.AppendLine("		</powerlaunch>");
                    }

                }



                // Closes the application element on every application path, including when the
                // shortcut was rejected and no configuration was written.
                lsRESScriptTask.AppendLine("		</application>");

                // Every application block ends with the same workspace entry, limited to
                // domain\group and given a new GUID on each call.
                lsRESScriptTask.AppendLine("		<workspaces>");
                lsRESScriptTask.AppendLine("		<workspace required=\"yes\">");
                lsRESScriptTask.AppendLine("			<name>000 Users</name>");
                lsRESScriptTask.AppendLine("			<description/>");
                lsRESScriptTask.AppendLine("			<selectablebyuser>Yes</selectablebyuser>");
                lsRESScriptTask.AppendLine("			<includeallcomputers>yes</includeallcomputers>");
                lsRESScriptTask.AppendLine("			<accesscontrol access_mode=\"or\" zone_mode=\"or\">");
                lsRESScriptTask.AppendLine("				<access>");
                lsRESScriptTask.AppendLine("					<type>group</type>");
                lsRESScriptTask.AppendLine("					<object>" + lsADDomain + "\\" + lsADGroup + "</object>");
                lsRESScriptTask.AppendLine("				</access>");
                lsRESScriptTask.AppendLine("			</accesscontrol>");
                lsRESScriptTask.AppendLine("			<guid>{" + Guid.NewGuid().ToString().ToUpper() + "}</guid>");
                lsRESScriptTask.AppendLine("			<enabled>yes</enabled>");
                lsRESScriptTask.AppendLine("		</workspace>");
                lsRESScriptTask.AppendLine("		</workspaces>");

                lsRESScriptTask.AppendLine(" </buildingblock>");
                lsRESScriptTask.AppendLine("</respowerfuse>");
            }

            // Returns the built text, which is empty only for an environment block without
            // variables.
            return lsRESScriptTask.ToString();
        }
        #endregion
    }
}
