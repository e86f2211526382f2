/*
 * Assembles a package's deploy manifest as XML text in a StringBuilder and finally parses it into
 * the coDeploy field. The rows of coFastWrapperParameterTable are first folded into local
 * settings: custom sections, silent switches, config item ids, install-fix values, uninstall files
 * and a key. A product code is then resolved from those settings and the class's key properties.
 * Metadata, install, uninstall and repair tasks, optional initialize and per-user blocks and a
 * configuration block are written in that fixed order, each branch chosen by the install-fix
 * value, the main file's extension and which settings are non-empty. Some branches also copy
 * captured files into the final zip folder and may repoint csUploadedMainFile, so the method
 * changes files on disk and object state as well as building the manifest.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using ZetaLongPaths;

namespace elements
{
    public partial class clsNextFastPackage
    {

        #region deploy - manifest file
        /// <summary>
        /// Takes no arguments and returns nothing; the result is left in coDeploy. It reads the
        /// parameter table, the class's fields and properties, and snapshot files on disk.
        /// csUploadedMainFile must not be null, since its ToLower calls would throw, and any string
        /// field compared with "" is treated as unset when empty. Most values are concatenated into
        /// the XML as they are, so a value holding &lt;, &amp; or a double quote makes the final
        /// LoadXml fail and leaves coDeploy empty.
        /// </summary>
        public virtual void CreateDeployXML()
        {

            writeToLogFile("Creating common package language deploy file", true);

            int lnCounter;
            // Holds the parameter row count only for the log lines below; the same variable is
            // reused later as a plain loop index.
            lnCounter = coFastWrapperParameterTable.Rows.Count;


            writeToLogFile("loadfromlegacy: fastwarpperparametertable: " + lnCounter);
            writeToLogFile("uploadedmainfile: " + csUploadedMainFile);

            writeToLogFile("inside createdeployxml languages: " + Languages);
            writeToLogFile("originalsilent " + OriginalSilent);
            writeToLogFile("uninstallkey " + UninstallKey);
            writeToLogFile("type " + SelectedType);
            writeToLogFile("subtype " + SelectedSubType);

            // Every setting starts as an empty string, and the rest of the method reads an empty
            // value as "no row of that type was present", so each one falls back to its generated
            // branch.
            string lcSectionInstall = "", lcSectionUninstall = "";
            string lcSectionRepair = "";
            string lcSectionUserInstall = "";
            string lcSectionUserUnInstall = "";
            string lcSectionUserRepair = "";
            string lcSectionUserInitialize = "";

            string lcUninstallKey = "";

            string lcSilentInstallParameters = "";
            string lcSilentUninstallFilex86 = "", lcSilentUninstallFilex64 = "", lcSilentUninstallParameters = "";
            string lcConfigItemFiles = "", lcConfigItemReg = "", lcConfigItemShortcuts = "";
            string lcInitializeSection = "";
            string lcInstallFix = "",
                   lcInstallFixParameter = "", lcInstallFixParameter0 = "", 
                   lcInstallFixParameter1 = "", lcInstallFixParameter2 = "", 
                   lcInstallFixParameter3 = "", lcInstallFixParameter4 = "",
                   lcInstallFixParameter5 = "";

            // These start as empty tables so the config item loops further down run zero times
            // when the matching configitem row is absent and no snapshot is loaded.
            var dtconfigitemreg = new DataTable();
            var dtconfigitemfiles = new DataTable();
            var dtconfigitemshortcuts = new DataTable();

            // Each row's type picks which setting its parameter0 fills. A type that occurs twice
            // overwrites the earlier value, so the last such row wins, and unknown types are only
            // logged. A DBNull or non-string type becomes "" through the as-cast and matches no
            // case, and concatenating parameter0 with "" turns DBNull into an empty string.
            foreach (DataRow drrow in coFastWrapperParameterTable.Rows)
            {

                writeToLogFile("type " + drrow["type"]);

                switch ((drrow["type"] as string) ?? "")
                {
                    case "installsection":
                        // Section rows go through ResolveSolutionSection, and the result is later
                        // pasted verbatim inside a tasks element, so it has to be a well-formed
                        // XML fragment or the final parse fails.
                        lcSectionInstall = ResolveSolutionSection(drrow["parameter0"] + "");
                        break;
                    case "uninstallsection":
                        lcSectionUninstall = ResolveSolutionSection(drrow["parameter0"] + "");
                        break;
                    case "repairsection":
                        lcSectionRepair = ResolveSolutionSection(drrow["parameter0"] + "");
                        break;
                    case "initializesection":
                        lcInitializeSection = ResolveSolutionSection(drrow["parameter0"] + "");
                        break;
                    case "userinstallsection":
                        lcSectionUserInstall = ResolveSolutionSection(drrow["parameter0"] + "");
                        break;
                    case "useruninstallsection":
                        lcSectionUserUnInstall = ResolveSolutionSection(drrow["parameter0"] + "");
                        break;
                    case "userrepairsection":
                        lcSectionUserRepair = ResolveSolutionSection(drrow["parameter0"] + "");
                        break;
                    case "userinitializesection":
                        lcSectionUserInitialize = ResolveSolutionSection(drrow["parameter0"] + "");
                        break;
                    // Plain value rows keep parameter0 as text; the silent parameters are later
                    // written as one single parameter element each, not split into several.
                    case "silentinstallparameters":
                        lcSilentInstallParameters = drrow["parameter0"] + "";
                        break;
                    case "silentuninstallparameters":
                        lcSilentUninstallParameters = drrow["parameter0"] + "";
                        break;
                    // The configitem values are lists of snapshot row ids; rows are later chosen
                    // by a substring test against these strings.
                    case "configitemfiles":
                        lcConfigItemFiles = drrow["parameter0"] + "";
                        break;
                    case "configitemshortcuts":
                        lcConfigItemShortcuts = drrow["parameter0"] + "";
                        break;
                    case "configitemreg":
                        lcConfigItemReg = drrow["parameter0"] + "";
                        break;

                    // installfix itself is only echoed as comments and configuration metadata,
                    // while installfixparameter selects the programfileswithsecurity or
                    // programfileswithactivesetup branches and its numbered siblings feed those
                    // branches.
                    case "installfix":
                        lcInstallFix = drrow["parameter0"] + "";
                        break;
                    case "installfixparameter":
                        lcInstallFixParameter = drrow["parameter0"] + "";
                        break;
                    case "installfixparameter0":
                        lcInstallFixParameter0 = drrow["parameter0"] + "";
                        break;
                    case "installfixparameter1":
                        lcInstallFixParameter1 = drrow["parameter0"] + "";
                        break;
                    case "installfixparameter2":
                        lcInstallFixParameter2 = drrow["parameter0"] + "";
                        break;
                    case "installfixparameter3":
                        lcInstallFixParameter3 = drrow["parameter0"] + "";
                        break;
                    case "installfixparameter4":
                        lcInstallFixParameter4 = drrow["parameter0"] + "";
                        break;
                    case "installfixparameter5":
                        lcInstallFixParameter5 = drrow["parameter0"] + "";
                        break;
                    case "silentuninstallfilex86":
                        lcSilentUninstallFilex86 = (drrow["parameter0"] + "").Replace("/", "\\");
                        break;
                    case "silentuninstallfilex64":
                        lcSilentUninstallFilex64 = (drrow["parameter0"] + "").Replace("/", "\\");
                        break;

                    case "uninstallkey":
                        lcUninstallKey = (drrow["parameter0"] + "");
                        break;

                }

                writeToLogFile("createdeployxml type " + drrow["parameter0"]);
            }

            // Resolves the product code by precedence: a non-empty ForceUninstallKey beats an
            // uninstallkey row, which beats the UninstallKey property. Example: row "{A}",
            // property "{B}" and an empty ForceUninstallKey give "{A}"; setting ForceUninstallKey
            // to "{C}" gives "{C}". When all three are empty a fresh brace-wrapped upper-case GUID
            // is made, so each call then yields a different code.
            var lcUninstallKeyForceToUse = "";
            if (lcUninstallKey != "")
            {
                lcUninstallKeyForceToUse = lcUninstallKey;
            }
            else
            {
                lcUninstallKeyForceToUse = UninstallKey;
            }

            if (ForceUninstallKey != "")
            {
                lcUninstallKeyForceToUse = ForceUninstallKey;
            }

            if (lcUninstallKeyForceToUse == "")
            {
                lcUninstallKeyForceToUse = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
            }

            writeToLogFile("createdeployxml " + lcSectionInstall);


            var sbxmldeploycontent = new System.Text.StringBuilder();

            sbxmldeploycontent.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sbxmldeploycontent.AppendLine("<?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?>");
            // The root element opened here is closed only at the very end; the sections follow in
            // the order metadata, install, uninstall, repair, then the optional initialize, user
            // and configuration blocks.
            sbxmldeploycontent.AppendLine("<deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\">");
            sbxmldeploycontent.AppendLine("<metadata>");
            // Metadata values go in unescaped. productcode carries the resolved key, not
            // csUninstallkey, which the msi install and repair tasks use instead.
            sbxmldeploycontent.AppendLine(" <productname>" + csProduct + "</productname>");
            sbxmldeploycontent.AppendLine(" <productversion>" + csVersion  + "</productversion>");
            sbxmldeploycontent.AppendLine(" <productcode>" + lcUninstallKeyForceToUse  + "</productcode>");

            sbxmldeploycontent.AppendLine(" <manufacturer>" + csManufacturer + "</manufacturer>");
            sbxmldeploycontent.AppendLine(" <packager>fentatia</packager>");
            // The creation date uses the local clock in year-month-day form, so runs on different
            // days produce different manifests.
            sbxmldeploycontent.AppendLine(" <creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate>");
            // Derives the package type from the uploaded file's extension, case-insensitively,
            // with later checks overriding earlier ones. Starting from "silent", "setup.msi"
            // yields "msi" and "a.appv" yields "appv". A ".msix" name is set to "msix" here but is
            // turned into "msstore" by the check after the folder scan, unless that scan finds an
            // .appv file.
            var lcType = "silent";
            if (csUploadedMainFile.ToLower().EndsWith(".msi"))
            {
                lcType = "msi";
            }
            if (csUploadedMainFile.ToLower().EndsWith(".appv"))
            {
                lcType = "appv";
            }
            if (csUploadedMainFile.ToLower().EndsWith(".msix"))
            {
                lcType = "msix";
            }

            // lcFiles is reused later for the .mst search in the msi branch.
            string[] lcFiles;
            try
            {
                // Scans the top level of FinalZipPath. When an .appv file is found,
                // csUploadedMainFile itself is reassigned to that full path and the type becomes
                // appv; with several .appv files the last in GetFiles order wins. Because the
                // field changes, every later extension test in this method, and any later reader
                // of the field, sees the .appv file. Any exception, such as a missing folder, is
                // swallowed and the type stays as derived above.
                lcFiles = Directory.GetFiles(FinalZipPath);
                lnCounter = 0;
                for (lnCounter = 0; lnCounter < lcFiles.Length; lnCounter++)
                {
                    string lcCurrentItem = lcFiles[lnCounter];
                    if (lcCurrentItem.ToLower().EndsWith(".appv"))
                    {
                        csUploadedMainFile = lcCurrentItem;
                        lcType = "appv";
                    }
                }

            }
            catch
            {
            }

            // Any store-style package extension, including .appx and both bundle forms, overrides
            // the type with msstore. This runs after the scan, so it tests the possibly reassigned
            // file name.
            if (csUploadedMainFile.ToLower().EndsWith(".msix") || 
                csUploadedMainFile.ToLower().EndsWith(".appx") ||
                csUploadedMainFile.ToLower().EndsWith(".msixbundle") ||
                csUploadedMainFile.ToLower().EndsWith(".appxbundle"))
            {

                lcType = "msstore";
            }

            sbxmldeploycontent.AppendLine(" <type>" + lcType + "</type>");

            sbxmldeploycontent.AppendLine(" <releaseversion>" + csReleaseName + "</releaseversion>");
            // The languages element is omitted entirely when Languages is empty.
            if (Languages != "")
            {
                sbxmldeploycontent.AppendLine("    <languages>" + Languages + "</languages>");
            }

            // Architecture is written as it is; later branches compare it against "x86" exactly to
            // pick the registry view.
            sbxmldeploycontent.AppendLine(" <architecture>" + ArchitectureAsString + "</architecture>");

            // Chooses the main folder and exe metadata. programfileswithsecurity writes parameter1
            // as both the x86 and x64 folder, and the file name of parameter4 as the exe.
            // programfileswithactivesetup builds %ProgramFiles%\manufacturer\product\release, so
            // M, P and 1.0 give %ProgramFiles%\M\P\1.0, with the uploaded file name as the exe.
            // Any other fix value, or none, falls back to the stored folder and exe fields, each
            // written only when non-empty.
            if (lcInstallFixParameter !=  "")
            {
                switch (lcInstallFixParameter)
                {
                    case "programfileswithsecurity":
                        sbxmldeploycontent.AppendLine("<maininstallfolderx86>" + lcInstallFixParameter1 + "</maininstallfolderx86>");
                        sbxmldeploycontent.AppendLine("<maininstallfolderx64>" + lcInstallFixParameter1 + "</maininstallfolderx64>");
                        sbxmldeploycontent.AppendLine("<maininstallexe>" + Path.GetFileName(lcInstallFixParameter4) + "</maininstallexe>");
                        break;
                    case "programfileswithactivesetup":
                        sbxmldeploycontent.AppendLine("<maininstallfolderx86>%ProgramFiles%\\" + csManufacturer + "\\" + csProduct + "\\" + csReleaseName + "</maininstallfolderx86>");
                        sbxmldeploycontent.AppendLine("<maininstallfolderx64>%ProgramFiles%\\" + csManufacturer + "\\" + csProduct + "\\" + csReleaseName + "</maininstallfolderx64>");
                        sbxmldeploycontent.AppendLine("<maininstallexe>" + Path.GetFileName(csUploadedMainFile) + "</maininstallexe>");
                        break;
                    default:
                        if (csMainInstallFolderx86 != "")
                        {
                            sbxmldeploycontent.AppendLine("    <maininstallfolderx86>" + csMainInstallFolderx86 + "</maininstallfolderx86>");
                        }

                        if (csMainInstallFolderx64 != "")
                        {
                            sbxmldeploycontent.AppendLine("    <maininstallfolderx64>" + csMainInstallFolderx64 + "</maininstallfolderx64>");
                        }

                        if (csMainInstallExe != "")
                        {
                            sbxmldeploycontent.AppendLine("    <maininstallexe>" + csMainInstallExe + "</maininstallexe>");
                        }
                        break;
                }
            }
            else
            {
                if (csMainInstallFolderx86 != "")
                {
                    sbxmldeploycontent.AppendLine("    <maininstallfolderx86>" + csMainInstallFolderx86 + "</maininstallfolderx86>");
                }

                if (csMainInstallFolderx64 != "")
                {
                    sbxmldeploycontent.AppendLine("    <maininstallfolderx64>" + csMainInstallFolderx64 + "</maininstallfolderx64>");
                }

                if (csMainInstallExe != "")
                {
                    sbxmldeploycontent.AppendLine("    <maininstallexe>" + csMainInstallExe + "</maininstallexe>");
                }
            }

            sbxmldeploycontent.AppendLine("</metadata>");

            // Informational comments only; they carry the x64 uninstall file and PublicFamilyId
            // for inspection and drive no task.
            sbxmldeploycontent.AppendLine("<!-- native -->");
            sbxmldeploycontent.AppendLine("<!-- " + lcSilentUninstallFilex64 + " -->");
            sbxmldeploycontent.AppendLine("<!-- " + PublicFamilyId + " -->");


            // The fix values are echoed as comments only when an installfix row was present.
            if (lcInstallFix != "")
            {
                sbxmldeploycontent.AppendLine("<!-- fix " + lcInstallFix + " -->");
                sbxmldeploycontent.AppendLine("<!-- fixparam " + lcInstallFixParameter + " -->");

                // XML forbids a double hyphen inside a comment, so a value such as "a--b" would
                // make LoadXml reject the whole manifest. Every hyphen is therefore replaced with
                // &#45;. Entities are not expanded inside comments, so the comment shows the
                // literal text &#45; rather than a hyphen.
                sbxmldeploycontent.AppendLine("<!-- fixparam0 " + lcInstallFixParameter0.Replace("-","&#45;") + " -->");
                sbxmldeploycontent.AppendLine("<!-- fixparam1 " + lcInstallFixParameter1.Replace("-", "&#45;") + " -->");
                sbxmldeploycontent.AppendLine("<!-- fixparam2 " + lcInstallFixParameter2.Replace("-", "&#45;") + " -->");
                sbxmldeploycontent.AppendLine("<!-- fixparam3 " + lcInstallFixParameter3.Replace("-", "&#45;") + " -->");
                sbxmldeploycontent.AppendLine("<!-- fixparam4 " + lcInstallFixParameter4.Replace("-", "&#45;") + " -->");
                sbxmldeploycontent.AppendLine("<!-- fixparam5 " + lcInstallFixParameter5.Replace("-", "&#45;") + " -->");

                // The architecture string gets the same hyphen replacement as the numbered values
                // above.
                sbxmldeploycontent.AppendLine("<!-- architecture " + ArchitectureAsString.Replace("-","&#45;") + " -->");
            }
            // Config item tables are read from legacywizconfig.xmlsnapshot in TempPath, each only
            // when its matching row was present. Files and shortcuts are both read from the
            // Files_and_folders category, so the shortcut loop sees the same rows as the file loop
            // and picks its own by id. Registry items come from the Registry category.
            if (lcConfigItemFiles != "")
            {
                dtconfigitemfiles = clsWebElements.robottaskGetDataSnapshotsContent("", TempPath + @"\legacywizconfig.xmlsnapshot", "Files_and_folders", "", "", "", "");
            }
            if (lcConfigItemReg != "")
            {
                dtconfigitemreg = clsWebElements.robottaskGetDataSnapshotsContent("", TempPath + @"\legacywizconfig.xmlsnapshot", "Registry", "", "", "", "");
                // The row count and snapshot path are echoed as comments to trace which registry
                // items were available.
                sbxmldeploycontent.AppendLine("<!-- configitemreg x " + dtconfigitemreg.Rows.Count + " -->");
                sbxmldeploycontent.AppendLine("<!-- configitemreg x " + TempPath + @"\legacywizconfig.xmlsnapshot -->");
            }
            if (lcConfigItemShortcuts != "")
            {
                dtconfigitemshortcuts = clsWebElements.robottaskGetDataSnapshotsContent("", TempPath + @"\legacywizconfig.xmlsnapshot", "Files_and_folders", "", "", "", "");
                sbxmldeploycontent.AppendLine("<!-- configitemshortcuts x " + dtconfigitemshortcuts.Rows.Count + " -->");
            }

            // install section -START
            sbxmldeploycontent.AppendLine("  <install>");
            // Install tasks follow one of two routes. With an installfixparameter value, only the
            // switch below writes tasks, and a value other than the two handled names leaves the
            // tasks element empty. Without one, config items are applied first and then the main
            // file's type decides the rest.
            sbxmldeploycontent.AppendLine("    <tasks>");

            if (lcInstallFixParameter != "")
            {
                switch (lcInstallFixParameter)
                {
                    case "programfileswithactivesetup":
                        // programfileswithactivesetup copies the uploaded file from the package
                        // root into %ProgramFiles%\manufacturer\product\release under its own
                        // name, overwriting, and then registers an uninstall entry keyed by the
                        // resolved product code.
                        sbxmldeploycontent.AppendLine("<copyfile source=\"" + Path.GetFileName(csUploadedMainFile) + "\" destination=\"%ProgramFiles%\\" + csManufacturer + "\\" + csProduct + "\\" + csReleaseName + "\\" + Path.GetFileName(csUploadedMainFile) + "\" overwrite=\"true\" />");
                        sbxmldeploycontent.AppendLine("<!-- architecture " + ArchitectureAsString + " -->");
                        // Only the exact string "x86" selects the WOW6432Node view; any other
                        // architecture value, including an empty one, writes to the native
                        // Uninstall key. The entry gets a display name of manufacturer, product
                        // and version, the release as version, "ping localhost" as uninstall
                        // string, and SystemComponent 1, which keeps it out of the Windows
                        // programs list.
                        if (ArchitectureAsString == "x86")
                        {
                            sbxmldeploycontent.AppendLine("<addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"DisplayName\" value=\"" + Manufacturer + " " + Product + " " + Version + "\" type=\"REG_SZ\" />");
                            sbxmldeploycontent.AppendLine("<addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"DisplayVersion\" value=\"" + ReleaseName + "\" type=\"REG_SZ\" />");
                            sbxmldeploycontent.AppendLine("<addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"UninstallString\" value=\"ping localhost\" type=\"REG_SZ\" />");
                            sbxmldeploycontent.AppendLine("<addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");
                        }
                        else
                        {
                            sbxmldeploycontent.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"DisplayName\" value=\"" + Manufacturer + " " + Product + " " + Version + "\" type=\"REG_SZ\" />");
                            sbxmldeploycontent.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"DisplayVersion\" value=\"" + ReleaseName + "\" type=\"REG_SZ\" />");
                            sbxmldeploycontent.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"UninstallString\" value=\"ping localhost\" type=\"REG_SZ\" />");
                            sbxmldeploycontent.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");
                        }
                        break;
                    case "programfileswithsecurity":
                        // programfileswithsecurity relocates captured files. parameter1 is the
                        // target folder and parameter0 the captured path prefix it replaces.
                        // parameter3 and parameter5 name the Start Menu shortcut and the file it
                        // points at, and parameter2 set to "disabled" skips the permission grant.
                        // Processes running from the target folder are killed before anything else
                        // in this branch.
                        string lcProgramfilesfolderX64 = lcInstallFixParameter1;
                        string lcFileFullpath = "";
                        string lcFileFullpathDestination = "";
                        sbxmldeploycontent.AppendLine("<killprocessbypath path=\"" + lcProgramfilesfolderX64 + "\" />");
                        writeToLogFile("reading " + TempPath + @"\output\output.xmlsnapshot");
                        // The captured files come from output.xmlsnapshot in the output folder
                        // under TempPath, and only rows whose shelper_valid is 'true' are used.
                        DataTable dtconfigitems = clsWebElements.robottaskGetDataSnapshotsContent("", TempPath + @"\output\output.xmlsnapshot", "Files_and_folders", "", "", "", "");
                        writeToLogFile("found x " + dtconfigitems.Rows.Count);


                        var drConfigItems = dtconfigitems.Select("shelper_valid='true'");

                        lnCounter = 0;
                        foreach (DataRow drrow in drConfigItems)
                        {

                            // A row qualifies when its shelper_path starts with parameter0,
                            // ignoring case; the rewrite itself is applied to
                            // shelper_internalpath. Example: parameter0 C:\App, parameter1
                            // C:\Program Files\App and internal path C:\App\bin\a.exe give
                            // C:\Program Files\App\bin\a.exe. That path is then converted to the
                            // package-internal x64 form used as both copy target and manifest
                            // source.
                            if (drrow["shelper_path"].ToString().ToLower().StartsWith(lcInstallFixParameter0.ToLower()))
                            {
                                try
                                {
                                    lcFileFullpath = drrow["shelper_internalpath"].ToString();
                                    lcFileFullpath = lcFileFullpath.Replace(lcInstallFixParameter0, lcProgramfilesfolderX64);

                                    // Keeps the real, unconverted path so the shortcut test below
                                    // matches on the installed file name rather than the internal
                                    // form.
                                    var lcFileFullpathNew = lcFileFullpath;
                                    lcFileFullpath = ConvertRealPathToInternalVirtualPath(lcFileFullpath, "x64");
                                    // The target directory is the parent of the converted path
                                    // placed under csFinalZipPath.
                                    string lcFoldertocreate = Path.GetDirectoryName(csFinalZipPath + "\\" + lcFileFullpath);

                                    string lcCurrentfolder = "";
                                    // Creates the directory level by level. Split on backslashes,
                                    // each prefix is created only once it contains "\fastwrapper",
                                    // so for D:\w\fastwrapper\pkg\x the levels D:\w\fastwrapper,
                                    // D:\w\fastwrapper\pkg and D:\w\fastwrapper\pkg\x are created
                                    // and nothing above the fastwrapper folder is. The trailing
                                    // backslash is cut before each call, and each level's failure
                                    // is swallowed.
                                    foreach (string lcItem in lcFoldertocreate.Split( Convert.ToChar( "\\")))
                                    {
                                        try
                                        {
                                            lcCurrentfolder = lcCurrentfolder + lcItem + "\\";
                                            if (lcCurrentfolder.Contains("\\fastwrapper")){
                                                try
                                                {
                                                    ZlpIOHelper.CreateDirectory(lcCurrentfolder.Substring(0, lcCurrentfolder.Length-1));
                                                }
                                                catch
                                                {
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    try
                                    {
                                        writeToLogFile("original " + drrow["name"].ToString() + " to " + csFinalZipPath + "\\" + lcFileFullpath);
                                        // The source is the captured file under csTempPath\output,
                                        // named by the row's name with a leading "C:\" or "c:\"
                                        // removed, so C:\App\bin\a.exe is read from
                                        // csTempPath\output\App\bin\a.exe. The copy overwrites,
                                        // and a failed copy is swallowed while the copyfile task
                                        // below is still written.
                                        var lcConfigItemName = drrow["name"].ToString();
                                        lcConfigItemName = lcConfigItemName.Replace("c:\\","");
                                        lcConfigItemName = lcConfigItemName.Replace("C:\\", "");
                                        writeToLogFile("copy file " + csTempPath + @"\output\" + lcConfigItemName + " to " + csFinalZipPath + "\\" + lcFileFullpath);

                                        ZlpIOHelper.CopyFile(csTempPath + @"\output\" + lcConfigItemName, csFinalZipPath + "\\" + lcFileFullpath, true);
                                    }
                                    catch
                                    {
                                    }

                                    // The manifest destination is the converted path with its
                                    // ProgramFilesX64\ segment swapped for %ProgramFiles%\. If the
                                    // converted path has no such segment, it stays unchanged.
                                    lcFileFullpathDestination = lcFileFullpath;
                                    lcFileFullpathDestination = lcFileFullpathDestination.Replace("ProgramFilesX64\\", "%ProgramFiles%\\");

                                    // Source and destination differ only by that root swap, and
                                    // the task overwrites any existing file.
                                    sbxmldeploycontent.AppendLine("<copyfile source=\"" + lcFileFullpath + "\" destination=\"" + lcFileFullpathDestination + "\" overwrite=\"true\" />");

                                    // Only the file whose real path ends in a backslash plus
                                    // parameter5's file name, compared case-insensitively, gets a
                                    // shortcut. The shortcut is named parameter3.lnk in the
                                    // all-users Start Menu Programs folder, with its working
                                    // folder set to the destination's directory.
                                    if (lcFileFullpathNew.ToLower().EndsWith("\\" + Path.GetFileName(lcInstallFixParameter5).ToLower()))
                                    {
                                        sbxmldeploycontent.AppendLine("<addshortcut path=\"%Programdata%\\Microsoft\\Windows\\Start Menu\\Programs\\" + lcInstallFixParameter3 + ".lnk\" destination=\"" + lcFileFullpathDestination + "\" workdir=\"" + Path.GetDirectoryName(lcFileFullpathDestination) + "\" />");
                                    }

                                }
                                catch
                                {
                                }
                            }

                            lnCounter = lnCounter + 1;
                        }

                        // The grant is skipped only for the exact value "disabled"; otherwise it
                        // gives Everyone modify rights on the whole target folder. Append without
                        // a line break just puts the next element on the same line, which XML does
                        // not mind.
                        if (lcInstallFixParameter2 != "disabled")
                        {
                            sbxmldeploycontent.Append("<addfilepermission path=\"" + lcProgramfilesfolderX64 + "\" permission=\"modify\" account=\"Everyone\" />");
                        }

                        // The same uninstall entry as in the activesetup case is written here, so
                        // both fix routes register the resolved product code.
                        if (ArchitectureAsString == "x86")
                        {
                            sbxmldeploycontent.AppendLine("<addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"DisplayName\" value=\"" + Manufacturer + " " + Product + " " + Version + "\" type=\"REG_SZ\" />");
                            sbxmldeploycontent.AppendLine("<addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"DisplayVersion\" value=\"" + ReleaseName + "\" type=\"REG_SZ\" />");
                            sbxmldeploycontent.AppendLine("<addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"UninstallString\" value=\"ping localhost\" type=\"REG_SZ\" />");
                            sbxmldeploycontent.AppendLine("<addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");
                        }
                        else
                        {
                            sbxmldeploycontent.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"DisplayName\" value=\"" + Manufacturer + " " + Product + " " + Version + "\" type=\"REG_SZ\" />");
                            sbxmldeploycontent.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"DisplayVersion\" value=\"" + ReleaseName + "\" type=\"REG_SZ\" />");
                            sbxmldeploycontent.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"UninstallString\" value=\"ping localhost\" type=\"REG_SZ\" />");
                            sbxmldeploycontent.AppendLine("<addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");
                        }


                        break;
                }

            }
            else
            {
                // Without an install fix, registry config items are chosen by id and only HKLM
                // keys are written here; HKCU keys from the same table go to the user install
                // block later. The id test is a substring search in the configitemreg text, so
                // with row ids "3" and "13", a list "13" also selects row 3.
                foreach (DataRow dr in dtconfigitemreg.Rows)
                {


                    if (lcConfigItemReg.Contains(dr["id"].ToString()))
                    {
                        if (dr["shelper_key"].ToString().StartsWith("HKLM\\"))
                        {
                            // The row's own type column becomes the value type attribute, and key,
                            // name and value are copied verbatim.
                            sbxmldeploycontent.AppendLine("<addregkey path=\"" + dr["shelper_key"].ToString() + "\" name=\"" + dr["shelper_name"].ToString() + "\" value=\"" + dr["shelper_value"].ToString() + "\" type=\"" + dr["type"].ToString() + "\" />");
                        }
                    }
                }

                // Selected file items are copied into the package and then deployed to their
                // shelper_path. Rows whose path starts with HKLM\ are skipped here, and the same
                // substring id matching as for registry items applies.
                foreach (DataRow dr in dtconfigitemfiles.Rows)
                {

                    if (lcConfigItemFiles.Contains(dr["id"].ToString()))
                    {
                        if (!dr["shelper_path"].ToString().StartsWith("HKLM\\"))
                        {
                            // apply config to extracted folder

                            try
                            {

                                // Same level-by-level creation as in the security branch, limited
                                // to levels whose path contains "\fastwrapper".
                                string lcFoldertocreate = Path.GetDirectoryName(csFinalZipPath + "\\" + dr["shelper_internalpath"].ToString());
                                string lcCurrentfolder = "";
                                foreach (string lcItem in lcFoldertocreate.Split( Convert.ToChar( "\\")))
                                {
                                    try
                                    {
                                        lcCurrentfolder = lcCurrentfolder + lcItem + "\\";
                                        if (lcCurrentfolder.Contains("\\fastwrapper")){
                                            try
                                            {
                                                ZlpIOHelper.CreateDirectory(lcCurrentfolder.Substring(0, lcCurrentfolder.Length-1));
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                try
                                {
                                    // Here the captured copy is read from csTempPath\outputconfig
                                    // and only a lower-case "c:\" prefix is removed from the name.
                                    // Errors are swallowed, and the copyfile task is still
                                    // written.
                                    ZlpIOHelper.CopyFile(csTempPath + @"\outputconfig\" + dr["name"].ToString().Replace("c:\\",""), csFinalZipPath + "\\" + dr["shelper_internalpath"].ToString(), true);
                                }
                                catch
                                {
                                }
                            }
                            catch
                            {
                            }


                            sbxmldeploycontent.AppendLine("<copyfile source=\"" + dr["shelper_internalpath"].ToString() + "\" destination=\"" + dr["shelper_path"].ToString() + "\" overwrite=\"true\" />");
                        }
                    }
                }

                // Shortcut items are picked from the Files_and_folders rows by their own id list
                // and copied into the package the same way before their addshortcut task is
                // written.
                foreach (DataRow dr in dtconfigitemshortcuts.Rows)
                {

                    if (lcConfigItemShortcuts.Contains(dr["id"].ToString()))
                    {
                        if (!dr["shelper_path"].ToString().StartsWith("HKLM\\"))
                        {
                            // apply config to extracted folder

                            try
                            {

                                string lcFoldertocreate = Path.GetDirectoryName(csFinalZipPath + "\\" + dr["shelper_internalpath"].ToString());
                                string lcCurrentfolder = "";
                                foreach (string lcItem in lcFoldertocreate.Split( Convert.ToChar( "\\")))
                                {
                                    try
                                    {
                                        lcCurrentfolder = lcCurrentfolder + lcItem + "\\";
                                        if (lcCurrentfolder.Contains("\\fastwrapper"))
                                        {
                                            try
                                            {
                                                ZlpIOHelper.CreateDirectory(lcCurrentfolder.Substring(0, lcCurrentfolder.Length-1));
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                try
                                {
                                    ZlpIOHelper.CopyFile(csTempPath + @"\outputconfig\" + dr["name"].ToString().Replace("c:\\",""), csFinalZipPath + "\\" + dr["shelper_internalpath"].ToString(), true);
                                }
                                catch
                                {
                                }
                            }
                            catch
                            {
                            }

                            // The shortcut itself is placed at shelper_path and points to
                            // sc_targetpath; the arguments attribute is written only when
                            // sc_arguments is non-empty.
                            if (dr["sc_arguments"].ToString() != "")
                            {

                                sbxmldeploycontent.AppendLine("<addshortcut path=\"" + dr["shelper_path"].ToString() + "\" destination=\"" + dr["sc_targetpath"].ToString() + "\" arguments=\"" + dr["sc_arguments"].ToString() + "\" />");
                            }
                            else
                            {

                                sbxmldeploycontent.AppendLine("<addshortcut path=\"" + dr["shelper_path"].ToString() + "\" destination=\"" + dr["sc_targetpath"].ToString() + "\" />");
                            }
                        }
                    }
                }

                // The main install step depends on the uploaded file, which may already have been
                // switched to an .appv by the folder scan. An .appv runs installappv.ps1 through
                // PowerShell with an unrestricted execution policy. Store-style packages go
                // through an appinstaller task, and anything else uses the custom install section
                // or an msi or exe route.
                if (csUploadedMainFile.ToLower().EndsWith(".appv"))
                {
                    sbxmldeploycontent.AppendLine("         <execute path=\"powershell\">");
                    sbxmldeploycontent.AppendLine("           <parameters>");
                    sbxmldeploycontent.AppendLine("             <parameter>-ExecutionPolicy UnRestricted</parameter>");
                    sbxmldeploycontent.AppendLine("             <parameter>-File \".\\installappv.ps1\"</parameter>");
                    sbxmldeploycontent.AppendLine("           </parameters>");
                    sbxmldeploycontent.AppendLine("         </execute>");
                    // App-V and store packages also write an Uninstall key under the resolved
                    // product code, with product and version as display name, the manufacturer as
                    // Publisher and SystemComponent 1.
                    if (ArchitectureAsString == "x86")
                    {
                        sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"DisplayName\" value=\"" +  Product + " " + Version + "\" type=\"REG_SZ\" />");
                        sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"DisplayVersion\" value=\"" + ReleaseName + "\" type=\"REG_SZ\" />");
                        sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"Publisher\" value=\"" + Manufacturer + "\" type=\"REG_SZ\" />");
                        sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");
                    }
                    else
                    {
                        sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"DisplayName\" value=\"" + Product + " " + Version + "\" type=\"REG_SZ\" />");
                        sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"DisplayVersion\" value=\"" + ReleaseName + "\" type=\"REG_SZ\" />");
                        sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"Publisher\" value=\"" + Manufacturer + "\" type=\"REG_SZ\" />");
                        sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");
                    }
                }
                else 
                if (csUploadedMainFile.ToLower().EndsWith(".msix") || 
                    csUploadedMainFile.ToLower().EndsWith(".appx") ||
                    csUploadedMainFile.ToLower().EndsWith(".msixbundle") ||
                    csUploadedMainFile.ToLower().EndsWith(".appxbundle"))
                {

                    sbxmldeploycontent.AppendLine("<!-- this is appinstaller -->");
                    sbxmldeploycontent.AppendLine("<appinstaller action=\"install\" filename=\"" + Path.GetFileName(csUploadedMainFile) + "\" />");
                    if (ArchitectureAsString == "x86")
                    {
                        sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"DisplayName\" value=\"" +  Product + " " + Version + "\" type=\"REG_SZ\" />");
                        sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"DisplayVersion\" value=\"" + ReleaseName + "\" type=\"REG_SZ\" />");
                        sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"Publisher\" value=\"" + Manufacturer + "\" type=\"REG_SZ\" />");
                        sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");
                    }
                    else
                    {
                        sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"DisplayName\" value=\"" + Product + " " + Version + "\" type=\"REG_SZ\" />");
                        sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"DisplayVersion\" value=\"" + ReleaseName + "\" type=\"REG_SZ\" />");
                        sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"Publisher\" value=\"" + Manufacturer + "\" type=\"REG_SZ\" />");
                        sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");

                    }
                }
                else
                {
                    // A custom installsection replaces the whole generated msi or exe route and is
                    // pasted as it is.
                    if (lcSectionInstall != "")
                    {
                        sbxmldeploycontent.AppendLine(lcSectionInstall);
                    }
                    else
                    {
                        if (csUploadedMainFile.ToLower().EndsWith(".msi"))
                        {

                            // The msi route runs only when the package is not installed yet,
                            // checked against csUninstallkey rather than the resolved product
                            // code. Each listed process is killed first by its name without
                            // extension, so C:\x\app.exe becomes app.
                            sbxmldeploycontent.AppendLine("        <checkmsiinstallation package=\"" + csUninstallkey + "\">");
                            sbxmldeploycontent.AppendLine("        <notexists>");
                            foreach (var drProcessRow in coPublicExeTable.Rows)
                            {
                                var lcCurrentExeName = Path.GetFileNameWithoutExtension(((DataRow)drProcessRow)["path"]+"");
                                sbxmldeploycontent.AppendLine("        <checkprocess name=\"" + lcCurrentExeName + "\" loop=\"false\">");
                                sbxmldeploycontent.AppendLine("           <killprocess name=\"" + lcCurrentExeName + "\" />");
                                sbxmldeploycontent.AppendLine("        </checkprocess>");

                            }

                            sbxmldeploycontent.AppendLine("        <msiexec>");
                            sbxmldeploycontent.AppendLine("         <parameters>");
                            sbxmldeploycontent.AppendLine("           <parameter>/i</parameter>");
                            // The msi is passed by file name only, in quotes, so a name with
                            // spaces stays one argument.
                            sbxmldeploycontent.AppendLine("           <parameter>\"" + Path.GetFileName(csUploadedMainFile) + "\"</parameter>");

                            var lcTransformFile = "";
                            // The transform is the last .mst in the top level of csFinalZipPath,
                            // in GetFiles order, and any msistep row forces setup.mst regardless.
                            // This call sits outside any try, so a missing csFinalZipPath throws
                            // out of the method.
                            lcFiles = Directory.GetFiles(csFinalZipPath, "*.mst", SearchOption.TopDirectoryOnly);
                            lnCounter = 0;
                            for (lnCounter = 0; lnCounter < lcFiles.Length; lnCounter++)
                            {
                                var lcCurrentItem = lcFiles[lnCounter];
                                lcTransformFile = Path.GetFileName(lcCurrentItem);
                            }

                            if (FastWrapperParameterTable.Select("type='msistep'").Length > 0)
                            {
                                lcTransformFile =   "setup.mst";
                            }
                            
                            if (lcTransformFile!="")
                            {
                                        sbxmldeploycontent.AppendLine("           <parameter>TRANSFORMS=\"" + lcTransformFile + "\"</parameter>");

                            }

                            // Standard msiexec switches: basic UI without cancel button or final
                            // dialog, and a verbose log named after csUninstallkey under
                            // %systemroot%\debug\msipackages. They also suppress reboots, force a
                            // per-machine install, set C: as root drive, and keep Restart Manager
                            // from closing or restarting applications.
                            sbxmldeploycontent.AppendLine("           <parameter>/qb!-</parameter>");
                            sbxmldeploycontent.AppendLine("           <parameter>/l*v \"%systemroot%\\debug\\msipackages\\" + csUninstallkey + ".log\"</parameter>");
                            sbxmldeploycontent.AppendLine("           <parameter>REBOOT=ReallySuppress</parameter>");
                            sbxmldeploycontent.AppendLine("           <parameter>ALLUSERS=1</parameter>");
                            sbxmldeploycontent.AppendLine("           <parameter>ROOTDRIVE=C:</parameter>");
                            sbxmldeploycontent.AppendLine("           <parameter>MSIRMSHUTDOWN=2</parameter>");
                            sbxmldeploycontent.AppendLine("           <parameter>MSIDISABLERMRESTART=1</parameter>");
                            sbxmldeploycontent.AppendLine("           <parameter>MSIRESTARTMANAGERCONTROL=DisableShutdown</parameter>");
                            sbxmldeploycontent.AppendLine("         </parameters>");
                            sbxmldeploycontent.AppendLine("        </msiexec>");
                            sbxmldeploycontent.AppendLine("        </notexists>");

                            sbxmldeploycontent.AppendLine("        </checkmsiinstallation>");

                        }
                        else
                        {
                            // The exe route needs an uploaded file; without one the install tasks
                            // hold just an abort with exit code 0. Otherwise, processes under
                            // MainInstallFolderx64 are killed first when that folder is set. After
                            // the file runs, desktop shortcuts created during the install are
                            // removed.
                            if (UploadedMainFile != "")
                            {
                                if (MainInstallFolderx64 != "")
                                {
                                    sbxmldeploycontent.AppendLine("<killprocessbypath path=\"" + MainInstallFolderx64 + "\" />");
                                }
                                // Only the file name of UploadedMainFile is used as the execute
                                // path, and all silent switches go into one parameter element.
                                sbxmldeploycontent.AppendLine("                 <execute path=\"" + Path.GetFileName(UploadedMainFile) + "\">");

                                if (lcSilentInstallParameters != "")
                                {
                                    sbxmldeploycontent.AppendLine("                   <parameters>");
                                    sbxmldeploycontent.AppendLine("                      <parameter>" + lcSilentInstallParameters + "</parameter>");
                                    sbxmldeploycontent.AppendLine("                   </parameters>");
                                }

                                sbxmldeploycontent.AppendLine("                 </execute>");

                                sbxmldeploycontent.AppendLine("<removeshortcuts path=\"%Public%\\Desktop\" mode=\"createdduringinstall\" />");


                                // Only legacywiz uploads turn each removeshortcut row into a
                                // removefile task for the path in parameter0.
                                if (UploadType == UploadTypeEnum.legacywiz)
                                {
                                foreach (DataRow drImportedProcessRow in FastWrapperParameterTable.Rows)
                                {
                                    if ( (drImportedProcessRow["type"]+"")=="removeshortcut")
                                    {
                                        var lcCurrentTargetPath = drImportedProcessRow["parameter0"]+"";
                                        try
                                        {
                                            sbxmldeploycontent.AppendLine("<removefile path=\"" + lcCurrentTargetPath + "\" />");
                                        }
                                        catch
                                        {
                                        }
                                    }

                                }
                                }

                                    // When set, ForceUninstallKey is also the resolved product
                                    // code by the precedence above, so this entry uses the same
                                    // key the uninstall side removes.
                                    if (ForceUninstallKey != "")
                                    {
                                        if (ArchitectureAsString == "x86")
                                        {
                                            sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + ForceUninstallKey + "\" name=\"DisplayName\" value=\"" + Product + " " + Version + "\" type=\"REG_SZ\" />");
                                            sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + ForceUninstallKey + "\" name=\"DisplayVersion\" value=\"" + ReleaseName + "\" type=\"REG_SZ\" />");
                                            sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + ForceUninstallKey + "\" name=\"Publisher\" value=\"" + Manufacturer + "\" type=\"REG_SZ\" />");
                                            sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + ForceUninstallKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");
                                        }
                                        else
                                        {
                                            sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + ForceUninstallKey + "\" name=\"DisplayName\" value=\"" + Product + " " + Version + "\" type=\"REG_SZ\" />");
                                            sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + ForceUninstallKey + "\" name=\"DisplayVersion\" value=\"" + ReleaseName + "\" type=\"REG_SZ\" />");
                                            sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + ForceUninstallKey + "\" name=\"Publisher\" value=\"" + Manufacturer + "\" type=\"REG_SZ\" />");
                                            sbxmldeploycontent.AppendLine("         <addregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + ForceUninstallKey + "\" name=\"SystemComponent\" value=\"1\" type=\"REG_DWORD\" />");
                                        }
                                    }
                            }
                            else
                            {
                                sbxmldeploycontent.Append("<abort exitcode=\"0\" />");
                            }
                        }
                    }
                }
            }

            sbxmldeploycontent.AppendLine("    </tasks>");
            sbxmldeploycontent.AppendLine("  </install>");
            // install section -END

            // uninstall section -START
            sbxmldeploycontent.AppendLine("  <uninstall>");
            // Uninstall mirrors the install routes: a fix value takes the switch, otherwise config
            // items are removed first and then the main file's type chooses the removal step.
            sbxmldeploycontent.AppendLine("    <tasks>");

            if (lcInstallFixParameter != "")
            {

                switch (lcInstallFixParameter)
                {
                    case "programfileswithactivesetup":
                        // activesetup removes the whole release folder and the uninstall entry;
                        // fix values other than the two named ones leave the uninstall tasks
                        // empty.
                        sbxmldeploycontent.AppendLine("<removefolder path=\"%ProgramFiles%\\" + csManufacturer + "\\" + csProduct + "\\" + csReleaseName + "\" />");
                        if (ArchitectureAsString == "x86")
                        {
                            sbxmldeploycontent.AppendLine("<removeregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" />");
                        }
                        else
                        {
                            sbxmldeploycontent.AppendLine("<removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" />");
                        }
                        break;
                    case "programfileswithsecurity":
                        // programfileswithsecurity kills processes running from the target folder
                        // before removing its shortcut and the folder itself, then deletes the
                        // uninstall entry.
                        sbxmldeploycontent.AppendLine("<killprocessbypath path=\"" + lcInstallFixParameter1 + "\" />");
                        sbxmldeploycontent.AppendLine("<removeshortcuts path=\"%ProgramData%\\Microsoft\\Windows\\Start Menu\" filename=\"" + lcInstallFixParameter3 + ".lnk\" />");
                        sbxmldeploycontent.AppendLine("<removefolder path=\"" + lcInstallFixParameter1 + "\" />");
                        if (ArchitectureAsString == "x86")
                        {
                            sbxmldeploycontent.AppendLine("<removeregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" />");
                        }
                        else
                        {
                            sbxmldeploycontent.AppendLine("<removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\" />");
                        }
                        break;
                }
            }
            else
            {
                // Deployed file items and HKLM registry values are removed with the same substring
                // id selection used at install.
                foreach (DataRow dr in dtconfigitemfiles.Rows)
                {

                    if (lcConfigItemFiles.Contains(dr["id"].ToString()))
                    {
                        if (!dr["shelper_path"].ToString().StartsWith("HKLM\\"))
                        {
                            sbxmldeploycontent.AppendLine("<removefile path=\"" + dr["shelper_path"].ToString() + "\" />");
                        }
                    }
                }

                foreach (DataRow dr in dtconfigitemreg.Rows)
                {

                    if (lcConfigItemReg.Contains(dr["id"].ToString()))
                    {
                        if (dr["shelper_key"].ToString().StartsWith("HKLM\\"))
                        {
                            sbxmldeploycontent.AppendLine("<removeregkey path=\"" + dr["shelper_key"].ToString() + "\" name=\"" + dr["shelper_name"].ToString() + "\" />");
                        }
                    }
                }

                // App-V uninstall runs uninstallappv.ps1 through PowerShell, then removes the
                // Uninstall key; the path written here ends in a backslash after the product code.
                if (csUploadedMainFile.ToLower().EndsWith(".appv"))
                {
                    sbxmldeploycontent.AppendLine("         <execute path=\"powershell\">");
                    sbxmldeploycontent.AppendLine("           <parameters>");
                    sbxmldeploycontent.AppendLine("             <parameter>-ExecutionPolicy UnRestricted</parameter>");
                    sbxmldeploycontent.AppendLine("             <parameter>-File \".\\uninstallappv.ps1\"</parameter>");
                    sbxmldeploycontent.AppendLine("           </parameters>");
                    sbxmldeploycontent.AppendLine("         </execute>");
                    if (ArchitectureAsString == "x86")
                    {
                        sbxmldeploycontent.AppendLine("         <removeregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\\\" />");
                    }
                    else
                    {
                        sbxmldeploycontent.AppendLine("         <removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\\\" />");
                    }
                }
                else 
                if (csUploadedMainFile.ToLower().EndsWith(".msix") || 
                    csUploadedMainFile.ToLower().EndsWith(".appx") ||
                    csUploadedMainFile.ToLower().EndsWith(".msixbundle") ||
                    csUploadedMainFile.ToLower().EndsWith(".appxbundle"))
                {
                    // Store packages are removed by app name. The bundle manifest and the package
                    // manifest under ExtractedPath are each loaded when present, bundle first, to
                    // fill ManifestAppName.
                    writeToLogFile("ReadAllMetaDataFromExtractedMainFile");
                    writeToLogFile("ReadAllMetaDataFromExtractedMainFile "+ ExtractedPath + "\\AppxMetadata\\AppxBundleManifest.xml");
                    if (System.IO.File.Exists(ExtractedPath + "\\AppxMetadata\\AppxBundleManifest.xml"))
                    {
                        writeToLogFile("ReadAllMetaDataFromExtractedMainFile reading from "+ExtractedPath + "\\AppxMetadata\\AppxBundleManifest.xml");
                        LoadFromManifestFile(ExtractedPath + "\\AppxMetadata\\AppxBundleManifest.xml",false);
                    }
                    writeToLogFile("ReadAllMetaDataFromExtractedMainFile " +  ExtractedPath + "\\AppxManifest.xml");
                    if (System.IO.File.Exists(ExtractedPath + "\\AppxManifest.xml"))
                    {
                        writeToLogFile("ReadAllMetaDataFromExtractedMainFile reading from " +  ExtractedPath + "\\AppxManifest.xml");
                        LoadFromManifestFile(ExtractedPath + "\\AppxManifest.xml",false);
                    }
                    
                    var lcMsixAppName = ManifestAppName;
                    if (lcMsixAppName == "")
                    {
                        lcMsixAppName = Path.GetFileNameWithoutExtension(csUploadedMainFile);
                        if (lcMsixAppName.IndexOf("_")>0)
                        {
                            try
                            {
                                lcMsixAppName = lcMsixAppName.Substring(0,lcMsixAppName.IndexOf("_"));
                            }
                            catch
                            {
                            }
                        }

                    }
                    
                    // The uninstall task names the app rather than the package file, and the
                    // Uninstall key path again ends in a backslash.
                    sbxmldeploycontent.AppendLine("<appinstaller action=\"uninstall\" name=\"" + lcMsixAppName + "\" />");
                    if (ArchitectureAsString == "x86")
                    {
                        sbxmldeploycontent.AppendLine("         <removeregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\\\" />");
                    }
                    else
                    {
                        sbxmldeploycontent.AppendLine("         <removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + lcUninstallKeyForceToUse + "\\\" />");
                    }

                }
                else
                {
                    // A custom uninstallsection replaces the generated msi or exe removal.
                    if (lcSectionUninstall != "")
                    {
                        sbxmldeploycontent.AppendLine(lcSectionUninstall);
                    }
                    else
                    {
                        // The msi removal also applies when the x64 uninstall file is msiexec.exe,
                        // in any letter case. It runs only if the product is installed, checked
                        // against the resolved product code, and calls /x with that same code,
                        // whereas install and repair use csUninstallkey.
                        if (csUploadedMainFile.ToLower().EndsWith(".msi") || (lcSilentUninstallFilex64.ToLower()=="msiexec.exe"))
                        {
                            sbxmldeploycontent.AppendLine("        <checkmsiinstallation package=\"" + lcUninstallKeyForceToUse + "\">");
                            sbxmldeploycontent.AppendLine("        <exists>");
                            foreach (var drProcessRow in coPublicExeTable.Rows)
                            {
                                var lcCurrentExeName = Path.GetFileNameWithoutExtension(((DataRow)drProcessRow)["path"]+"");
                                sbxmldeploycontent.AppendLine("        <checkprocess name=\"" + lcCurrentExeName + "\" loop=\"false\">");
                                sbxmldeploycontent.AppendLine("           <killprocess name=\"" + lcCurrentExeName + "\" />");
                                sbxmldeploycontent.AppendLine("        </checkprocess>");

                            }


                            sbxmldeploycontent.AppendLine("        <msiexec>");
                            sbxmldeploycontent.AppendLine("         <parameters>");

                            sbxmldeploycontent.AppendLine("           <parameter>/x</parameter>");
                            sbxmldeploycontent.AppendLine("           <parameter>" + lcUninstallKeyForceToUse + "</parameter>");
                            sbxmldeploycontent.AppendLine("           <parameter>/qb!-</parameter>");
                            sbxmldeploycontent.AppendLine("           <parameter>/l*v \"%systemroot%\\debug\\msipackages\\" + lcUninstallKeyForceToUse + ".log\"</parameter>");
                            sbxmldeploycontent.AppendLine("           <parameter>REBOOT=ReallySuppress</parameter>");
                            sbxmldeploycontent.AppendLine("           <parameter>ROOTDRIVE=C:</parameter>");
                            sbxmldeploycontent.AppendLine("           <parameter>MSIRMSHUTDOWN=2</parameter>");
                            sbxmldeploycontent.AppendLine("           <parameter>MSIDISABLERMRESTART=1</parameter>");
                            sbxmldeploycontent.AppendLine("           <parameter>MSIRESTARTMANAGERCONTROL=DisableShutdown</parameter>");
                            sbxmldeploycontent.AppendLine("         </parameters>");

                            sbxmldeploycontent.AppendLine("        </msiexec>");
                            sbxmldeploycontent.AppendLine("        </exists>");
                            sbxmldeploycontent.AppendLine("        </checkmsiinstallation>");

                        }
                        else
                        {
                            // The flag records whether any removal step was written; if neither
                            // uninstall file nor ForceUninstallKey is set, the block ends with an
                            // abort with exit code 0 instead.
                            bool llForceUninstallIsThere = false;
                            if (MainInstallFolderx64 != "")
                            {
                                sbxmldeploycontent.AppendLine("<killprocessbypath path=\"" + MainInstallFolderx64 + "\" />");
                            }

                            if (lcSilentUninstallFilex86 != "")
                            {
                                var lcSilentUninstallFilex86Name = lcSilentUninstallFilex86;
                                if ((!lcSilentUninstallFilex86.Contains(":")) && (!lcSilentUninstallFilex86.Contains("%")))
                                {
                                    lcSilentUninstallFilex86Name = Path.GetFileName(lcSilentUninstallFilex86);
                                }

                                sbxmldeploycontent.AppendLine("                 <checkfile path=\"" + lcSilentUninstallFilex86Name + "\">");
                                sbxmldeploycontent.AppendLine("                 <exists>");

                                sbxmldeploycontent.AppendLine("                 <execute path=\"" + lcSilentUninstallFilex86Name + "\">");

                                if (lcSilentUninstallParameters != "")
                                {
                                    sbxmldeploycontent.AppendLine("                   <parameters>");
                                    sbxmldeploycontent.AppendLine("                      <parameter>" + lcSilentUninstallParameters + "</parameter>");
                                    sbxmldeploycontent.AppendLine("                   </parameters>");
                                }

                                sbxmldeploycontent.AppendLine("                 </execute>");

                                sbxmldeploycontent.AppendLine("                 </exists>");
                                sbxmldeploycontent.AppendLine("                 </checkfile>");
                                llForceUninstallIsThere = true;
                            }

                            if (lcSilentUninstallFilex64 != "")
                            {
                                // The x64 file is handled the same way and gets the same shared
                                // silent uninstall parameters; with both files set, both guarded
                                // runs are written, x86 first.
                                var lcSilentUninstallFilex64Name = lcSilentUninstallFilex64;
                                if ((!lcSilentUninstallFilex64.Contains(":")) && (!lcSilentUninstallFilex64.Contains("%")))
                                {
                                    lcSilentUninstallFilex64Name = Path.GetFileName(lcSilentUninstallFilex64);
                                }


                                sbxmldeploycontent.AppendLine("                 <checkfile path=\"" + lcSilentUninstallFilex64Name + "\">");
                                sbxmldeploycontent.AppendLine("                 <exists>");

                                sbxmldeploycontent.AppendLine("                 <execute path=\"" + lcSilentUninstallFilex64Name + "\">");

                                if (lcSilentUninstallParameters != "")
                                {
                                    sbxmldeploycontent.AppendLine("                   <parameters>");
                                    sbxmldeploycontent.AppendLine("                      <parameter>" + lcSilentUninstallParameters + "</parameter>");
                                    sbxmldeploycontent.AppendLine("                   </parameters>");
                                }

                                sbxmldeploycontent.AppendLine("                 </execute>");

                                sbxmldeploycontent.AppendLine("                 </exists>");
                                sbxmldeploycontent.AppendLine("                 </checkfile>");
                                llForceUninstallIsThere = true;
                            }

                            // Removing the ForceUninstallKey entry alone also counts as an
                            // uninstall step, which prevents the abort.
                            if (ForceUninstallKey != "")
                            {
                                if (ArchitectureAsString == "x86")
                                {
                                    sbxmldeploycontent.AppendLine("         <removeregkey path=\"HKLM\\Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + ForceUninstallKey + "\\\" />");
                                }
                                else
                                {
                                    sbxmldeploycontent.AppendLine("         <removeregkey path=\"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + ForceUninstallKey + "\\\" />");
                                }
                                llForceUninstallIsThere = true;
                            }

                            if (!llForceUninstallIsThere)
                            {
                                sbxmldeploycontent.Append("<abort exitcode=\"0\" />");
                            }
                        }
                    }
                }

            }
            sbxmldeploycontent.AppendLine("    </tasks>");
            sbxmldeploycontent.AppendLine("  </uninstall>");
            // uninstall section -END

            // repair section -START
            sbxmldeploycontent.AppendLine("<repair>");
            // Repair uses the custom repairsection when present; otherwise only msi uploads get a
            // repair task.
            sbxmldeploycontent.AppendLine("<tasks>");

            if (lcSectionRepair != "")
            {
                sbxmldeploycontent.AppendLine(lcSectionRepair);
            }
            else
            {
                if (csUploadedMainFile.ToLower().EndsWith(".msi"))
                {
                    // The msi repair checks and repairs by csUninstallkey after killing the listed
                    // processes. Its /fvomus switch re-caches the package and reinstalls missing
                    // or older files, machine and user registry entries and shortcuts.
                    sbxmldeploycontent.AppendLine("        <checkmsiinstallation package=\"" + csUninstallkey + "\">");
                    sbxmldeploycontent.AppendLine("        <exists>");
                    foreach (var drProcessRow in coPublicExeTable.Rows)
                    {
                        var lcCurrentExeName = Path.GetFileNameWithoutExtension(((DataRow)drProcessRow)["path"] + "");
                        sbxmldeploycontent.AppendLine("        <checkprocess name=\"" + lcCurrentExeName + "\" loop=\"false\">");
                        sbxmldeploycontent.AppendLine("           <killprocess name=\"" + lcCurrentExeName + "\" />");
                        sbxmldeploycontent.AppendLine("        </checkprocess>");

                    }

                    sbxmldeploycontent.AppendLine("        <msiexec>");
                    sbxmldeploycontent.AppendLine("         <parameters>");
                    sbxmldeploycontent.AppendLine("           <parameter>/fvomus</parameter>");
                    sbxmldeploycontent.AppendLine("           <parameter>" + csUninstallkey + "</parameter>");
                    sbxmldeploycontent.AppendLine("           <parameter>/qb!-</parameter>");
                    sbxmldeploycontent.AppendLine("           <parameter>/l*v \"%systemroot%\\debug\\msipackages\\" + csUninstallkey + ".log\"</parameter>");
                    sbxmldeploycontent.AppendLine("           <parameter>REBOOT=ReallySuppress</parameter>");
                    sbxmldeploycontent.AppendLine("           <parameter>ROOTDRIVE=C:</parameter>");
                    sbxmldeploycontent.AppendLine("           <parameter>MSIRMSHUTDOWN=2</parameter>");
                    sbxmldeploycontent.AppendLine("           <parameter>MSIDISABLERMRESTART=1</parameter>");
                    sbxmldeploycontent.AppendLine("           <parameter>MSIRESTARTMANAGERCONTROL=DisableShutdown</parameter>");
                    sbxmldeploycontent.AppendLine("         </parameters>");

                    sbxmldeploycontent.AppendLine("        </msiexec>");
                    sbxmldeploycontent.AppendLine("        </exists>");
                    sbxmldeploycontent.AppendLine("        </checkmsiinstallation>");

                }
                else
                {
                    // Any other type without a repairsection aborts with exit code 0.
                    sbxmldeploycontent.Append("<abort exitcode=\"0\" />");
                }
            }


            sbxmldeploycontent.AppendLine("</tasks>");
            sbxmldeploycontent.AppendLine("</repair>");
            // repair section -END

            // initialize section -START			
            if (lcInitializeSection != "")
            {
                // The machine initialize block appears only when an initializesection row supplied
                // its content.
                sbxmldeploycontent.AppendLine("<initialize>");
                sbxmldeploycontent.AppendLine("<tasks>");
                sbxmldeploycontent.AppendLine(lcInitializeSection);
                sbxmldeploycontent.AppendLine("</tasks>");
                sbxmldeploycontent.AppendLine("</initialize>");
            }
            // initialize section -END

            // user install section -START
            var sbuserinstrega = new System.Text.StringBuilder();
            // Collects per-user install tasks: each selected HKCU registry item plus the
            // userinstallsection text. AppendLine always adds a line break, so with no items and
            // no section the builder holds only that newline, which the length test below treats
            // as empty.
            foreach (DataRow dr in dtconfigitemreg.Rows)
            {
                if (lcConfigItemReg.Contains(dr["id"].ToString()))
                {
                    if (dr["shelper_key"].ToString().StartsWith("HKCU\\"))
                    {
                        sbuserinstrega.AppendLine("<addregkey path=\"" + dr["shelper_key"].ToString() + "\" name=\"" + dr["shelper_name"].ToString() + "\" value=\"" + dr["shelper_value"].ToString() + "\" type=\"" + dr["type"].ToString() + "\" />");
                    }
                }
            }

            sbuserinstrega.AppendLine(lcSectionUserInstall);

            // With an install fix, only programfileswithactivesetup writes a user install block,
            // and it ignores the collected HKCU items and custom section; any other fix value
            // writes none.
            if (lcInstallFixParameter != "")
            {
                if (lcInstallFixParameter == "programfileswithactivesetup")
                {
                    sbxmldeploycontent.AppendLine("<userinstall>");
                    sbxmldeploycontent.AppendLine("<tasks>");
                    // The per-user step runs the installed main file without waiting, passing
                    // parameter2 as one argument when set, then sleeps 120 seconds. In this branch
                    // parameter2 is an argument, whereas the security branch reads it as the
                    // "disabled" switch.
                    if (lcInstallFixParameter2 == "")
                    {
                        sbxmldeploycontent.AppendLine("<executenowait path=\"%ProgramFiles%\\" + csManufacturer + "\\" + csProduct + "\\" + csReleaseName + "\\" + Path.GetFileName(csUploadedMainFile) + "\" />");
                    }
                    else
                    {

                        sbxmldeploycontent.AppendLine("<executenowait path=\"%ProgramFiles%\\" + csManufacturer + "\\" + csProduct + "\\" + csReleaseName + "\\" + Path.GetFileName(csUploadedMainFile) + "\">");
                        sbxmldeploycontent.AppendLine("<parameters><parameter>" + lcInstallFixParameter2 + "</parameter></parameters>");
                        sbxmldeploycontent.AppendLine("</executenowait>");
                    }

                    sbxmldeploycontent.AppendLine("<sleep seconds=\"120\" />");
                    sbxmldeploycontent.AppendLine("</tasks>");
                    sbxmldeploycontent.AppendLine("</userinstall>");
                }
            }
            else
            {
                // More than 10 characters means at least one real line was collected: an otherwise
                // empty builder holds only a line break, while a single addregkey line is far
                // longer.
                if (sbuserinstrega.ToString().Length > 10)
                {

                    sbxmldeploycontent.AppendLine("<userinstall>");
                    sbxmldeploycontent.AppendLine("<tasks>");
                    sbxmldeploycontent.Append(sbuserinstrega.ToString());
                    sbxmldeploycontent.AppendLine("</tasks>");
                    sbxmldeploycontent.AppendLine("</userinstall>");
                }
            }

            // user install section -END

            // user uninstall section -START
            var sbuseruninstrega = new System.Text.StringBuilder();
            // Per-user uninstall mirrors the user install collection, removing each selected HKCU
            // value, followed by the useruninstallsection text.
            foreach (DataRow dr in dtconfigitemreg.Rows)
            {

                if (lcConfigItemReg.Contains(dr["id"].ToString()))
                {
                    if (dr["shelper_key"].ToString().StartsWith("HKCU\\"))
                    {
                        sbuseruninstrega.AppendLine("<removeregkey path=\"" + dr["shelper_key"].ToString() + "\" name=\"" + dr["shelper_name"].ToString() + "\" />");
                    }
                }
            }

            sbuseruninstrega.AppendLine(lcSectionUserUnInstall);

            if (lcInstallFixParameter != "")
            {
                if (lcInstallFixParameter == "programfileswithactivesetup")
                {
                    sbxmldeploycontent.AppendLine("<useruninstall>");
                    sbxmldeploycontent.AppendLine("<tasks>");
                    // activesetup's per-user uninstall removes the folder given in parameter0.
                    sbxmldeploycontent.AppendLine("<removefolder path=\"" + lcInstallFixParameter0 + "\" />");
                    sbxmldeploycontent.AppendLine("</tasks>");
                    sbxmldeploycontent.AppendLine("</useruninstall>");
                }
            }
            else
            {
                // Same emptiness threshold as the user install block.
                if (sbuseruninstrega.ToString().Length > 10)
                {

                    sbxmldeploycontent.AppendLine("<useruninstall>");
                    sbxmldeploycontent.AppendLine("<tasks>");
                    sbxmldeploycontent.Append(sbuseruninstrega);
                    sbxmldeploycontent.AppendLine("</tasks>");
                    sbxmldeploycontent.AppendLine("</useruninstall>");
                }
            }

            // user uninstall section -END

            // user repair section -START
            if (lcSectionUserRepair != "")
            {
                // User repair and user initialize blocks exist only when their section rows
                // supplied content.
                sbxmldeploycontent.AppendLine("<userrepair>");
                sbxmldeploycontent.AppendLine("<tasks>");
                sbxmldeploycontent.AppendLine(lcSectionUserRepair);
                sbxmldeploycontent.AppendLine("</tasks>");
                sbxmldeploycontent.AppendLine("</userrepair>");
            }
            // user repair section -END

            // user initialize section -START
            if (lcSectionUserInitialize != "")
            {
                sbxmldeploycontent.AppendLine("<userinitialize>");
                sbxmldeploycontent.AppendLine("<tasks>");
                sbxmldeploycontent.AppendLine(lcSectionUserInitialize);
                sbxmldeploycontent.AppendLine("</tasks>");
                sbxmldeploycontent.AppendLine("</userinitialize>");
            }
            // user initialize section -END


            // configuration -Start
            writeToLogFile("createdeployxml configurationtable has " + coConfigurationTable.Rows.Count);
            // The configuration block is written only if any of the five descriptions is non-empty
            // or the configuration table has rows; without either, the install fix values below
            // are not recorded in it.
            var llConfigurationTableContentIsThere = false;

            if (DescriptionDE != "")
            {
                llConfigurationTableContentIsThere = true;

            }

            if (DescriptionEN != "")
            {
                llConfigurationTableContentIsThere = true;

            }

            if (DescriptionFR != "")
            {
                llConfigurationTableContentIsThere = true;

            }

            if (DescriptionIT != "")
            {
                llConfigurationTableContentIsThere = true;

            }

            if (DescriptionES != "")
            {
                llConfigurationTableContentIsThere = true;

            }

            if (coConfigurationTable.Rows.Count > 0)
            {
                llConfigurationTableContentIsThere = true;
            }

            if (llConfigurationTableContentIsThere)
            {
                sbxmldeploycontent.AppendLine("<configuration>");
                if (DescriptionEN != "")
                {
                    // Descriptions pass through clsString.EncodeAsHTML before being placed in the
                    // value attribute.
                    sbxmldeploycontent.AppendLine("<config type=\"meta\" name=\"descriptionen\" value=\"" + clsString.EncodeAsHTML(DescriptionEN, true) + "\" />");
                }

                if (DescriptionDE != "")
                {
                    sbxmldeploycontent.AppendLine("<config type=\"meta\" name=\"descriptionde\" value=\"" + clsString.EncodeAsHTML(DescriptionDE, true) + "\" />");
                }

                if (DescriptionFR != "")
                {
                    sbxmldeploycontent.AppendLine("<config type=\"meta\" name=\"descriptionfr\" value=\"" + clsString.EncodeAsHTML(DescriptionFR, true) + "\" />");
                }

                if (DescriptionIT != "")
                {
                    sbxmldeploycontent.AppendLine("<config type=\"meta\" name=\"descriptionit\" value=\"" + clsString.EncodeAsHTML(DescriptionIT, true) + "\" />");
                }

                if (DescriptionES != "")
                {
                    sbxmldeploycontent.AppendLine("<config type=\"meta\" name=\"descriptiones\" value=\"" + clsString.EncodeAsHTML(DescriptionES, true) + "\" />");
                }

                foreach (DataRow dr1 in coConfigurationTable.Rows)
                {
                    // Each configuration row becomes one config element; its type and name are
                    // inserted as they are, and only the value goes through EncodeAsHTML.
                    sbxmldeploycontent.AppendLine("<config type=\"" + dr1["type"] + "\" name=\"" + dr1["name"] + "\" value=\"" + clsString.EncodeAsHTML(dr1["value"] + "", true) + "\" />");
                }
                // The install fix name, its base parameter and numbered parameters 0 through 4 are
                // stored as meta entries, each only when non-empty.
                if (lcInstallFix != "")
                {
                    sbxmldeploycontent.AppendLine("<config type=\"meta\" name=\"installfix\" value=\"" + lcInstallFix + "\" />");
                }

                if (lcInstallFixParameter != "")
                {
                    sbxmldeploycontent.AppendLine("<config type=\"meta\" name=\"installfixparameter\" value=\"" + lcInstallFixParameter + "\" />");
                }

                if (lcInstallFixParameter0 != "")
                {
                    sbxmldeploycontent.AppendLine("<config type=\"meta\" name=\"installfixparameter0\" value=\"" + lcInstallFixParameter0 + "\" />");
                }

                if (lcInstallFixParameter1 != "")
                {
                    sbxmldeploycontent.AppendLine("<config type=\"meta\" name=\"installfixparameter1\" value=\"" + lcInstallFixParameter1 + "\" />");
                }

                if (lcInstallFixParameter2 != "")
                {
                    sbxmldeploycontent.AppendLine("<config type=\"meta\" name=\"installfixparameter2\" value=\"" + lcInstallFixParameter2 + "\" />");
                }

                if (lcInstallFixParameter3 != "")
                {
                    sbxmldeploycontent.AppendLine("<config type=\"meta\" name=\"installfixparameter3\" value=\"" + lcInstallFixParameter3 + "\" />");
                }

                if (lcInstallFixParameter4 != "")
                {
                    sbxmldeploycontent.AppendLine("<config type=\"meta\" name=\"installfixparameter4\" value=\"" + lcInstallFixParameter4 + "\" />");
                }
                sbxmldeploycontent.AppendLine("</configuration>");
            }
            // configuration -END


            sbxmldeploycontent.AppendLine("</deploy>");

            // The full manifest text is logged before parsing, so a parse failure can be traced to
            // the logged text.
            writeToLogFile(sbxmldeploycontent.ToString());

            try
            {
                // coDeploy is replaced with a fresh document before loading, so on a parse error
                // it holds an empty document rather than the previous manifest; the error is only
                // logged and the method returns normally.
                coDeploy = new XmlDocument();
                coDeploy.LoadXml(sbxmldeploycontent.ToString());
            }
            catch (Exception lo_err)
            {
                writeToLogFile("error writing: " + lo_err.Message);
            }

        }

        #endregion

    }
}
