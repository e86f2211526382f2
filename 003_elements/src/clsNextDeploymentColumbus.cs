/*
 * Generates the deployment files for one package: a package definition (package.ini), one or two
 * install scripts (package.wms), a snapshot options file and an RTF info sheet. All of them go
 * under NextFastPackage.DeployPath plus the version folder held in InternalPath.
 * AddDeploymentFiles drives the work: it calls CreateColumbusScripts once per file type with the
 * same package data, parameter table and prerequisite table, and the simple types are passed on to
 * CreateColumbusScriptsAdditional. Script sections come from rows that ConvertXMLToDataTable
 * extracts from the deployment XML; GetMyColumbusScript turns each row into script lines and uses
 * per-level labels to skip conditional blocks. The finished text goes through
 * ConvertWindowsVariablesToColumbus, which rewrites Windows environment variables into the
 * underscore tokens the scripts use, and many steps log through writeToLogFile and discard
 * exceptions.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Net.Http;
using Newtonsoft.Json.Serialization;
using System.Threading.Tasks;
using System.Net;

namespace elements
{
    /// <summary>
    /// Overrides two steps of clsNextDeployment. PrepareInternalPath chooses the version folder and
    /// AddDeploymentFiles fills it. Every other member is static and takes all package data as
    /// arguments instead of reading instance state, so these members can be called without an
    /// instance, but they still log through the shared writeToLogFile.
    /// </summary>
    public class clsNextDeploymentColumbus : clsNextDeployment
    {
        /// <summary>
        /// Derives the version folder from the pkgversion parameter. When several rows match, the
        /// last one wins, and ".0" is appended, so a value of 02 gives InternalPath \02.0. A table
        /// without such a row gives \01.0. Every path that AddDeploymentFiles builds is DeployPath
        /// plus this value, so the folder name is fixed here before any file is written.
        /// </summary>
        public override void PrepareInternalPath(System.Data.DataTable loParameterTable)
        {
            string lsVersion = "01.0";
            foreach (DataRow r in loParameterTable.Select("name='pkgversion'"))
            {
                // The value is taken as text without checks, so an empty value gives the folder
                // name .0.
                lsVersion = r["value"].ToString() + ".0";
            }
            InternalPath = "\\" + lsVersion;
        }

        /// <summary>
        /// Writes the package folder. package.ini, snapshot.ini and info.rtf are always written.
        /// The two package.wms scripts depend on lsColumbusLogic. In cache mode, Cache\package.wms
        /// holds the install script and the root package.wms holds the maininstall wrapper. In
        /// server mode, Cache\package.wms holds the simpleuserinstall script and the root
        /// package.wms holds the installserver script, and the Server, Doku and Cache folders are
        /// created first. The text files are written with Encoding.Unicode, and the info sheet is
        /// written as UTF-8 bytes.
        /// </summary>
        public override void AddDeploymentFiles(System.Data.DataTable loParameterTable)
        {
            clsNextDeployment.writeToLogFile("adddeploymentfiles: start columbus", false);
            // Passed in the lsWebURL position of every call below, so the info sheet never gets a
            // web address line under the manufacturer.
            string lsPreReqs = "";
            // The call arguments list this flag before lbIsShop, while CreateColumbusScripts
            // declares lbIsShop first. This local false therefore arrives as lbIsShop and the
            // local true arrives as lbDeliveriesPlus. As a result CreateColumbusScripts takes its
            // deliveries_setup.exe branches, and the info sheet prints the portal remark.
            bool lbDeliveriesPlus = false;
            string lsApplicationOwner = "";
            // The order date in the history table of the info sheet is simply the moment this
            // method runs, formatted later as dd.MM.yyyy.
            DateTime ldOrderDate = DateTime.Now;
            string lsColumbusLogic = "cache"; //"server" or "cache"
            // Server mode is chosen only when a row named columbuslogic carries the value server;
            // any other value, or a missing row, keeps cache mode.
            foreach (DataRow ro in loParameterTable.Select("name='columbuslogic' and value='server'"))
            {
                lsColumbusLogic = "server";
            }
            bool lbIsShop = true; // = Fasttrack

            writeToLogFile("adddeploymentfiles: start", false);

            writeToLogFile("creating columbus script", false);

            // Creates the version folder before the first write. CreateDirectory also creates
            // missing parent folders and does nothing when the folder already exists.
            System.IO.Directory.CreateDirectory(NextFastPackage.DeployPath + "\\" + this.InternalPath);

            //create package.ini
            writeToLogFile("creating package.ini", false);

            string lsContent = "";

            // The package type is handed on to CreateColumbusScriptsAdditional, which returns the
            // text of package.ini. Before that, CreateColumbusScripts re-reads the whole parameter
            // table on each of these calls and logs what it finds.
            lsContent = CreateColumbusScripts("", "package", NextFastPackage.DeployAsString, NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.ReleaseName, NextFastPackage.ArchitectureAsString, NextFastPackage.Languages, NextFastPackage.MainInstallFolderx86, NextFastPackage.MainInstallFolderx64, NextFastPackage.MainInstallExe, NextFastPackage.DescriptionEN, lsPreReqs, loParameterTable, PrereqTable, lbDeliveriesPlus, lbIsShop, lsApplicationOwner, ldOrderDate);

            StringBuilder sbContentPackageIni = new StringBuilder();
            sbContentPackageIni.Append(lsContent);
            // Encoding.Unicode writes UTF-16 with a byte-order mark. The package.wms and
            // snapshot.ini files below use the same encoding. This write is outside any try block,
            // so an I/O error here ends the method before any script is produced.
            System.IO.File.WriteAllText(NextFastPackage.DeployPath + "\\" + this.InternalPath + "\\package.ini", sbContentPackageIni.ToString(), Encoding.Unicode);

            //cache decision
            try
            {
                // Any exception in the cache block, from generation or from a write, is discarded
                // by the surrounding catch. A partial result is therefore possible:
                // Cache\package.wms can exist while the root package.wms is missing.
                if (lsColumbusLogic == "cache")
                {
                    // The install type is not installserver, so the default branch of
                    // CreateColumbusScripts builds [UserAdd]/[ClientAdd] and
                    // [UserRemove]/[ClientRemove] sections for it, with the rows translated in
                    // cache mode.
                    lsContent = CreateColumbusScripts("", "install", NextFastPackage.DeployAsString, NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.ReleaseName, NextFastPackage.ArchitectureAsString, NextFastPackage.Languages, NextFastPackage.MainInstallFolderx86, NextFastPackage.MainInstallFolderx64, NextFastPackage.MainInstallExe, NextFastPackage.DescriptionEN, lsPreReqs, loParameterTable, PrereqTable, lbDeliveriesPlus, lbIsShop, lsApplicationOwner, ldOrderDate);

                    StringBuilder sbContent = new StringBuilder();
                    sbContent.Append(lsContent);

                    try
                    {
                        // Errors from CreateDirectory are ignored here. If the folder still does
                        // not exist, the write below throws and the outer catch skips the rest of
                        // the cache block.
                        System.IO.Directory.CreateDirectory(NextFastPackage.DeployPath + "\\" + this.InternalPath + "\\Cache");
                    }
                    catch { }
                    System.IO.File.WriteAllText(NextFastPackage.DeployPath + "\\" + this.InternalPath + "\\Cache\\package.wms", sbContent.ToString(), Encoding.Unicode);


                    // maininstall reaches the fixed wrapper in CreateColumbusScriptsAdditional.
                    // Its [ServerAdd] copies the cache content and package files into the package
                    // cache, and its [ServerRemove] clears them again.
                    lsContent = CreateColumbusScripts("", "maininstall", NextFastPackage.DeployAsString, NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.ReleaseName, NextFastPackage.ArchitectureAsString, NextFastPackage.Languages, NextFastPackage.MainInstallFolderx86, NextFastPackage.MainInstallFolderx64, NextFastPackage.MainInstallExe, NextFastPackage.DescriptionEN, lsPreReqs, loParameterTable, PrereqTable, lbDeliveriesPlus, lbIsShop, lsApplicationOwner, ldOrderDate);

                    sbContent = new StringBuilder();
                    sbContent.Append(lsContent);

                    System.IO.File.WriteAllText(NextFastPackage.DeployPath + "\\" + this.InternalPath + "\\package.wms", sbContent.ToString(), Encoding.Unicode);
                }
            }
            catch { }

            //create columbus script
            try
            {
                // Each folder is created inside its own try, so one failing folder does not stop
                // the others from being created. Errors are then only visible when a later write
                // fails.
                if (lsColumbusLogic == "server")
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(NextFastPackage.DeployPath + "\\" + this.InternalPath);
                    }
                    catch
                    {
                    }

                    try
                    {
                        System.IO.Directory.CreateDirectory(NextFastPackage.DeployPath + "\\" + this.InternalPath + "\\Server");
                    }
                    catch
                    {
                    }
                    try
                    {
                        System.IO.Directory.CreateDirectory(NextFastPackage.DeployPath + "\\" + this.InternalPath + "\\Doku");
                    }
                    catch
                    {
                    }
                    try
                    {
                        System.IO.Directory.CreateDirectory(NextFastPackage.DeployPath + "\\" + this.InternalPath + "\\Cache");
                    }
                    catch
                    {
                    }

                    writeToLogFile("creating simpleuserinstall", false);

                    // The user-level script for server mode. It is stored as Cache\package.wms,
                    // and the installserver script copies the whole Cache folder into the package
                    // cache when it runs.
                    lsContent = CreateColumbusScripts("", "simpleuserinstall", NextFastPackage.DeployAsString, NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.ReleaseName, NextFastPackage.ArchitectureAsString, NextFastPackage.Languages, NextFastPackage.MainInstallFolderx86, NextFastPackage.MainInstallFolderx64, NextFastPackage.MainInstallExe, NextFastPackage.DescriptionEN, lsPreReqs, loParameterTable, PrereqTable, lbDeliveriesPlus, lbIsShop, lsApplicationOwner, ldOrderDate);

                    StringBuilder sbContent = new StringBuilder();
                    sbContent.Append(lsContent);

                    try
                    {
                        System.IO.Directory.CreateDirectory(NextFastPackage.DeployPath + "\\" + this.InternalPath + "\\Cache");
                    }
                    catch
                    {
                    }
                    System.IO.File.WriteAllText(NextFastPackage.DeployPath + "\\" + this.InternalPath + "\\Cache\\package.wms", sbContent.ToString(), Encoding.Unicode);


                    writeToLogFile("creating installserver", false);

                    // The machine-level script becomes the root package.wms. It carries the
                    // [ServerAdd] section with prerequisite checks and install actions, and the
                    // [ServerRemove] section with the matching cleanup.
                    lsContent = CreateColumbusScripts("", "installserver", NextFastPackage.DeployAsString, NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.ReleaseName, NextFastPackage.ArchitectureAsString, NextFastPackage.Languages, NextFastPackage.MainInstallFolderx86, NextFastPackage.MainInstallFolderx64, NextFastPackage.MainInstallExe, NextFastPackage.DescriptionEN, lsPreReqs, loParameterTable, PrereqTable, lbDeliveriesPlus, lbIsShop, lsApplicationOwner, ldOrderDate);


                    sbContent = new StringBuilder();
                    sbContent.Append(lsContent);

                    System.IO.File.WriteAllText(NextFastPackage.DeployPath + "\\" + this.InternalPath + "\\package.wms", sbContent.ToString(), Encoding.Unicode);
                }
            }
            catch { }

            //Snapshot script erstellen
            lsContent = CreateColumbusScripts("", "snapshot", NextFastPackage.DeployAsString, NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.ReleaseName, NextFastPackage.ArchitectureAsString, NextFastPackage.Languages, NextFastPackage.MainInstallFolderx86, NextFastPackage.MainInstallFolderx64, NextFastPackage.MainInstallExe, NextFastPackage.DescriptionEN, lsPreReqs, loParameterTable, PrereqTable, lbDeliveriesPlus, lbIsShop, lsApplicationOwner, ldOrderDate);
            StringBuilder sbContentSnapshot = new StringBuilder();
            sbContentSnapshot.Append(lsContent);
            // snapshot.ini is written in both modes and outside any try, so an exception from its
            // generation or write propagates to the caller.
            System.IO.File.WriteAllText(NextFastPackage.DeployPath + "\\" + this.InternalPath + "\\snapshot.ini", sbContentSnapshot.ToString(), Encoding.Unicode);



            // The info type returns RTF text. Encoding.UTF8.GetBytes emits no preamble, so unlike
            // the other files info.rtf has no byte-order mark and is not UTF-16.
            lsContent = CreateColumbusScripts("", "info", NextFastPackage.DeployAsString, NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.ReleaseName, NextFastPackage.ArchitectureAsString, NextFastPackage.Languages, NextFastPackage.MainInstallFolderx86, NextFastPackage.MainInstallFolderx64, NextFastPackage.MainInstallExe, NextFastPackage.DescriptionEN, lsPreReqs, loParameterTable, PrereqTable, lbDeliveriesPlus, lbIsShop, lsApplicationOwner, ldOrderDate);

            byte[] result = Encoding.UTF8.GetBytes(lsContent); // Text encoded as UTF-8 byte[]
            var stream1 = new MemoryStream(result);
            stream1.Seek(0, SeekOrigin.Begin);
            System.IO.File.WriteAllBytes(NextFastPackage.DeployPath + "\\" + this.InternalPath + "\\info.rtf", result);

            writeToLogFile("adddeploymentfiles: ending", false);
        }

        /// <summary>
        /// Builds the text of one file for lsType. It first resolves package variables from the
        /// parameter table, falling back to defaults derived from product and version. It then
        /// either delegates (info, package, snapshot, maininstall) or assembles a script section by
        /// section. Both the simpleuserinstall branch and the default branch (installserver and any
        /// other type) end by rewriting Windows variables. Only the default branch also renames
        /// custom parameters to prefixed variables and resolves %PkgVariablePrefixWithVersion
        /// placeholders. lsContent seeds the builders of the scripted branches.
        /// </summary>
        public static string CreateColumbusScripts(string lsContent, string lsType, string lsDeployXML, string lsManufacturer, string lsProduct, string lsVersion, string lsReleaseName, string lsArchitectures, string lsLanguages, string lsMainInstallFolderx86, string lsMainInstallFolderx64, string lsMainExeFile, string lsDescription, string lsWebURL, DataTable loParameterTable, DataTable loPreReqTable, bool lbIsShop, bool lbDeliveriesPlus, string lsApplicationOwner, DateTime ldOrderDate)
        {
            //read parameters
            writeToLogFile("createcolumbusscripts: " + lsManufacturer + " - " + lsProduct, false);
            // These defaults hold when no row matches. The loop below tests the lowercased name
            // with Contains, so a row matches when its name merely includes the key, and a later
            // matching row overwrites an earlier one.
            string lsPkgIdentifier = "99999";
            string lsPkgVersion = "01";
            string lsPkgVariablePrefix = "";
            // This method treats any value other than disabled as the extended layout, except for
            // the identifier test below, which needs exactly enabled.
            // CreateColumbusScriptsAdditional always needs exactly enabled. A value such as
            // Enabled therefore gives extended scripts here but the plain package.ini and wrapper.
            string lsShopColumbusCaldarex = "enabled";
            string lsStartMenuStructure = "";
            // Starts from the prereqs parameter; entries from the prerequisite table are appended
            // to it further down.
            string lsPreReqs = "";
            string lsPgmVariable = "";
            string lsPgmVariableInklVersion = "";
            // Each row is checked against every key, so one row can set several values when its
            // name contains more than one key.
            foreach (DataRow r in loParameterTable.Rows)
            {
                if (r["name"].ToString().ToLower().Contains("pkgidentifier"))
                {
                    lsPkgIdentifier = r["value"].ToString();
                }
                if (r["name"].ToString().ToLower().Contains("pkgversion"))
                {
                    lsPkgVersion = r["value"].ToString();
                }
                if (r["name"].ToString().ToLower().Contains("shopcolumbuscaldarex"))
                {
                    lsShopColumbusCaldarex = r["value"].ToString();
                }
                if (r["name"].ToString().ToLower().Contains("startmenustructure"))
                {
                    lsStartMenuStructure = r["value"].ToString();
                }
                if (r["name"].ToString().ToLower().Contains("prereqs"))
                {
                    lsPreReqs = r["value"].ToString();
                }
                if (r["name"].ToString().ToLower().Contains("pkgvariableprefix"))
                {
                    lsPkgVariablePrefix = r["value"].ToString();
                }
                // The second test keeps a pgmvariableinklver row from also overwriting
                // lsPgmVariable, because that name contains pgmvariable as well.
                if (r["name"].ToString().ToLower().Contains("pgmvariable") && !r["name"].ToString().ToLower().Contains("pgmvariableinklver"))
                {
                    lsPgmVariable = r["value"].ToString();
                }
                if (r["name"].ToString().ToLower().Contains("pgmvariableinklver"))
                {
                    lsPgmVariableInklVersion = r["value"].ToString();
                }
                if (r["name"].ToString().ToLower().Contains("versionsvergleich"))
                {
                    r["value"].ToString();
                }

            }

            // With the default identifier and the caldarex mode enabled, the six-digit default is
            // used.
            if (lsShopColumbusCaldarex == "enabled" & lsPkgIdentifier == "99999")
            {
                lsPkgIdentifier = "999999";
            }

            // These are the derived defaults when no rows supply the values. For product My App,
            // version 2.0 and package version 01, lsPgmVariable becomes PgmMyApp,
            // lsPgmVariableInklVersion becomes PgmMyApp20 and lsPkgVariablePrefix becomes
            // MyApp2001. Spaces and dots are removed in each case. Only the first test trims, so a
            // Pgm variable given as blanks is also replaced.
            if (lsPgmVariable.Trim() == "")
            {
                lsPgmVariable = "Pgm" + lsProduct.Replace(" ", "").Replace(".", "");
            }

            if (lsPgmVariableInklVersion == "")
            {
                lsPgmVariableInklVersion = lsPgmVariable + lsVersion.Replace(" ", "").Replace(".", "");
            }

            if (lsPkgVariablePrefix == "")
            {
                lsPkgVariablePrefix = (lsProduct + lsVersion).Replace(" ", "").Replace(".", "") + lsPkgVersion;
            }

            // The friendly name, for example 999999 Vendor My App 2.0, is passed to
            // GetMyColumbusScript, which places it in the messages of the generated Exit lines.
            string lsFriendlyName = lsPkgIdentifier + " " + lsManufacturer + " " + lsProduct + " " + lsVersion;

            writeToLogFile("lsPgmVariable is [" + lsPgmVariable + "]", false);

            try
            {
                // Appends each prereq_columbus entry with a pipe, then drops a leading pipe.
                // Parameter PgmA plus rows PgmB and PgmC gives PgmA|PgmB|PgmC; an empty parameter
                // gives PgmB|PgmC. Any exception, such as a missing column or a null table, is
                // discarded and keeps whatever was collected before it.
                foreach (DataRow r in loPreReqTable.Rows)
                {
                    lsPreReqs = lsPreReqs + "|" + r["prereq_columbus"].ToString();
                }
                if (lsPreReqs.StartsWith("|"))
                {
                    lsPreReqs = lsPreReqs.Substring(1);
                }
            }
            catch
            {

            }
            writeToLogFile("lsPrereqs: " + lsPreReqs, false);
            writeToLogFile("lsStartMenuShortcuts: " + lsStartMenuStructure, false);

            //replace x86 and x64 install folder
            if (lsMainInstallFolderx86.ToLower() == "icons")
            {
                lsMainInstallFolderx86 = "%_PkgCache%\\Client\\Icons";
            }
            if (lsMainInstallFolderx64.ToLower() == "icons")
            {
                lsMainInstallFolderx64 = "%_PkgCache%\\Client\\Icons";
            }
            writeToLogFile("maininstallfolderx64" + lsMainInstallFolderx64, false);
            // Set when the installserver script writes customvar checks. In [ServerRemove] it then
            // suppresses the deletion of direct parameter variables.
            bool lbMSIException = false;

            // The four delegated types use none of the values resolved above except the icons
            // mapping of the install folders, because CreateColumbusScriptsAdditional reads the
            // parameter table again on its own.
            switch (lsType)
            {
                case "info":
                case "package":
                case "snapshot":
                case "maininstall":
                    return CreateColumbusScriptsAdditional(lsType, lsDeployXML, lsManufacturer, lsProduct, lsVersion, lsReleaseName, lsArchitectures, lsLanguages, lsMainInstallFolderx86, lsMainInstallFolderx64, lsMainExeFile, lsDescription, lsWebURL, loParameterTable, loPreReqTable, lbIsShop, lsApplicationOwner, ldOrderDate);
                case "simpleuserinstall":
                    {
                        // simpleuserinstall builds a configuration script in which only [UserAdd]
                        // and [UserRemove] are populated; [ClientAdd] and [ClientRemove] stay
                        // empty.
                        StringBuilder sbUserColumbus = new StringBuilder(lsContent);

                        //Header
                        sbUserColumbus.AppendLine("[Header]");
                        sbUserColumbus.AppendLine("; ---------- PackageInfos ----------");
                        sbUserColumbus.AppendLine("; Engineered by Fentatia");
                        sbUserColumbus.AppendLine("; PackageTemplate: copyright by Alex Sample / Caldarex St.Gallen AG");
                        sbUserColumbus.AppendLine("Description = Configuration script");
                        // The Creation value is the generation time in the 14-digit yyyyMMddHHmmss
                        // form.
                        sbUserColumbus.AppendLine("Creation=" + System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                        sbUserColumbus.AppendLine("PM_Version = GUI: 7.4.1.0, DLL: 1.1.0.6");
                        sbUserColumbus.AppendLine("Author = Fentatia");
                        sbUserColumbus.AppendLine("");

                        sbUserColumbus.AppendLine("");

                        sbUserColumbus.AppendLine("[ClientAdd]");
                        sbUserColumbus.AppendLine("");
                        sbUserColumbus.AppendLine("");
                        //UserInstall
                        sbUserColumbus.AppendLine("[UserAdd]");
                        sbUserColumbus.AppendLine("");
                        // Only the userinstall actions of the deployment XML feed [UserAdd];
                        // ConvertXMLToDataTable supplies them as rows.
                        DataTable loScript = ConvertXMLToDataTable("userinstall", lsDeployXML, true);

                        // With lbDeliveriesPlus the actions are not translated. If any userinstall
                        // rows exist, one deliveries_setup.exe TYPE=UI run is written instead, and
                        // it receives each variable as NAME="%prefix_NAME%". With no rows the
                        // section stays empty.
                        if (lbDeliveriesPlus)
                        {
                            if (loScript.Rows.Count > 0)
                            {
                                // The Load Variables line is written only when the XML references
                                // %PkgVariablePrefixWithVersion variables, even though direct
                                // parameter variables are also passed on the run line below.
                                if (GetColumbusCustomVariablesFromXML(lsDeployXML).Length > 0)
                                {
                                    sbUserColumbus.AppendLine("; ---------- Load Variables ----------");
                                    sbUserColumbus.AppendLine(" Load Variables '" + lsPkgVariablePrefix + "' '%BaseSettingsFile%' /Machine /Immediate");
                                    sbUserColumbus.AppendLine("");
                                }
                                string lsCustomVariables = "";

                                if (GetColumbusCustomVariablesFromXML(lsDeployXML).Length > 0)
                                {
                                    foreach (string lsVar in GetColumbusCustomVariablesFromXML(lsDeployXML))
                                    {
                                        // Example: prefix MyApp2001 and XML variable Server append
                                        // Server="%MyApp2001_Server%". Each entry starts with a
                                        // space, so the list joins directly after
                                        // ACTIVESETUPLANGUAGE=none.
                                        lsCustomVariables = lsCustomVariables + " " + lsVar + "=\"%" + lsPkgVariablePrefix + "_" + lsVar + "%\"";
                                    }
                                }

                                // Direct parameter variables are added unless the XML already
                                // supplied the same name. The empty-string test skips the single
                                // empty entry that comes back when no parameter qualifies.
                                foreach (string lsParamVar in GetColumbusDirectVariablesFromParameterTable(loParameterTable))
                                {
                                    if (lsParamVar != "")
                                    {
                                        if (!GetColumbusCustomVariablesFromXML(lsDeployXML).Contains(lsParamVar))
                                        {
                                            lsCustomVariables = lsCustomVariables + " " + lsParamVar + "=\"%" + lsPkgVariablePrefix + "_" + lsParamVar + "%\"";
                                        }
                                    }
                                }
                                sbUserColumbus.AppendLine(" Run '%_PkgSource%\\Server\\deliveries_setup.exe TYPE=UI ACTIVESETUPLANGUAGE=none" + lsCustomVariables.ToString() + "' Hide Waitdown Task:1");
                            }
                        }
                        else
                        {
                            // Without lbDeliveriesPlus each row is translated in cache mode. The
                            // enhanced flag is true unless lsShopColumbusCaldarex is disabled,
                            // which changes how nowait processes, killed processes and MSI user
                            // repairs are written.
                            if (lsShopColumbusCaldarex != "disabled")
                            {

                                GetMyColumbusScript(ref sbUserColumbus, ref loScript, "cache", "true", lsFriendlyName, lsArchitectures, "userinstall");
                            }
                            else
                            {
                                GetMyColumbusScript(ref sbUserColumbus, ref loScript, "cache", "false", lsFriendlyName, lsArchitectures, "userinstall");
                            }
                        }
                        sbUserColumbus.AppendLine("");
                        sbUserColumbus.AppendLine("[ClientRemove]");
                        sbUserColumbus.AppendLine("");
                        sbUserColumbus.AppendLine("");
                        sbUserColumbus.AppendLine("[UserRemove]");
                        sbUserColumbus.AppendLine("");
                        // [UserRemove] repeats the [UserAdd] logic for the useruninstall rows,
                        // with TYPE=UX for the deliveries run and without a Load Variables line.
                        loScript = ConvertXMLToDataTable("useruninstall", lsDeployXML, true);
                        writeToLogFile("useruninstall: " + loScript.Rows.Count.ToString(), false);

                        if (lbDeliveriesPlus)
                        {
                            if (loScript.Rows.Count > 0)
                            {
                                string lsCustomVariables = "";

                                if (GetColumbusCustomVariablesFromXML(lsDeployXML).Length > 0)
                                {
                                    foreach (string lsVar in GetColumbusCustomVariablesFromXML(lsDeployXML))
                                    {
                                        lsCustomVariables = lsCustomVariables + " " + lsVar + "=\"%" + lsPkgVariablePrefix + "_" + lsVar + "%\"";
                                    }
                                }

                                foreach (string lsParamVar in GetColumbusDirectVariablesFromParameterTable(loParameterTable))
                                {
                                    if (lsParamVar != "")
                                    {
                                        if (!GetColumbusCustomVariablesFromXML(lsDeployXML).Contains(lsParamVar))
                                        {
                                            lsCustomVariables = lsCustomVariables + " " + lsParamVar + "=\"%" + lsPkgVariablePrefix + "_" + lsParamVar + "%\"";
                                        }
                                    }
                                }

                                sbUserColumbus.AppendLine(" Run '%_PkgSource%\\Server\\deliveries_setup.exe TYPE=UX ACTIVESETUPLANGUAGE=none" + lsCustomVariables.ToString() + "' Hide Waitdown Task:1");
                            }
                        }
                        else
                        {
                            if (lsShopColumbusCaldarex != "disabled")
                            {

                                GetMyColumbusScript(ref sbUserColumbus, ref loScript, "cache", "true", lsFriendlyName, lsArchitectures, "useruninstall");
                            }
                            else
                            {
                                GetMyColumbusScript(ref sbUserColumbus, ref loScript, "cache", "false", lsFriendlyName, lsArchitectures, "useruninstall");
                            }
                        }
                        sbUserColumbus.AppendLine("");

                        writeToLogFile("before ConvertWindowsVariablesToColumbus", false);
                        writeToLogFile(sbUserColumbus.ToString(), false);
                        // The conversion runs on the whole script. If it throws, the error is
                        // logged and lsReturn stays empty, so this branch then returns an empty
                        // string.
                        string lsReturn = "";
                        try
                        {
                            lsReturn = ConvertWindowsVariablesToColumbus(sbUserColumbus.ToString());
                        }
                        catch (Exception ex)
                        {
                            writeToLogFile(ex.Message, false);
                        }

                        writeToLogFile("attempting to replace currentfolder", false);
                        // In the extended layout %CurrentFolder%, matched in any case, points to
                        // the Server folder of the package source.
                        if (lsShopColumbusCaldarex != "disabled")
                        {
                            try
                            {
                                lsReturn = System.Text.RegularExpressions.Regex.Replace(
                                            lsReturn,
                                            "%CurrentFolder%",
                                            "%_PkgSource%\\Server",
                                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                lsReturn = lsReturn.Replace("%CurrentFolder%", "%_PkgSource%\\Server");
                                writeToLogFile("lsReturn is no: " + lsReturn, false);
                            }
                            catch { }
                        }


                        writeToLogFile("returning", false);
                        writeToLogFile("after ConvertWindowsVariablesToColumbus", false);
                        writeToLogFile(lsReturn, false);

                        // Unlike the default branch, this result has no custom-parameter renaming
                        // and no resolution of %PkgVariablePrefixWithVersion placeholders.
                        return lsReturn;
                    }
                default:
                    {
                        writeToLogFile("starting columbus convert", false);

                        // The default branch builds the installserver script or, for any other
                        // type such as install, a user/client script. Both share the header, the
                        // variable resolution and the final cleanup passes.
                        StringBuilder sbColumbus = new StringBuilder(lsContent);

                        //Header
                        sbColumbus.AppendLine("[Header]");

                        // When lsShopColumbusCaldarex is not disabled the header has key=value
                        // lines. Otherwise it is a comment-only banner that includes the language
                        // code from GetColumbusLanguage.
                        if (lsShopColumbusCaldarex != "disabled")
                        {
                            sbColumbus.AppendLine("; ---------- PackageInfos ----------");
                            sbColumbus.AppendLine("; Engineered by Fentatia");
                            sbColumbus.AppendLine("; PackageTemplate: copyright by Alex Sample / Caldarex St.Gallen AG");
                            sbColumbus.AppendLine("Description=Delivery script");
                            sbColumbus.AppendLine("Creation=" + System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                            sbColumbus.AppendLine("PM_Version = GUI: 7.4.1.0, DLL: 1.1.0.6");
                            sbColumbus.AppendLine("Author=Fentatia");
                            sbColumbus.AppendLine("");
                        }
                        else
                        {
                            sbColumbus.AppendLine(";======================================================================");
                            sbColumbus.AppendLine("; (c) Copyright by Fentatia GmbH");
                            sbColumbus.AppendLine(";======================================================================");
                            sbColumbus.AppendLine("; Description           : Configuration Script for Columbus Package: " + lsManufacturer + " " + lsProduct + " " + lsVersion + " " + lsReleaseName + " (" + GetColumbusLanguage(lsLanguages) + ")");
                            sbColumbus.AppendLine("; Filename              : Package.wms");
                            sbColumbus.AppendLine("; Creation              : " + System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                            sbColumbus.AppendLine("; Version               : 1.0");
                            sbColumbus.AppendLine("; Release               : " + lsReleaseName);
                            sbColumbus.AppendLine("; PM_Version            : GUI: 7.4.1.4, DLL: 1.1.0.11");
                            sbColumbus.AppendLine("; Manually created at   : " + System.DateTime.Now.ToString("dd.MM.yyyy") + " by : Fentatia");
                            sbColumbus.AppendLine("; Snapshot created at   : " + System.DateTime.Now.ToString("dd.MM.yyyy") + " by : Fentatia");
                            sbColumbus.AppendLine("; Package created at    : " + System.DateTime.Now.ToString("dd.MM.yyyy") + " by : Fentatia");
                            sbColumbus.AppendLine("; Package changed at    : " + System.DateTime.Now.ToString("dd.MM.yyyy") + " by : Fentatia");
                            sbColumbus.AppendLine(";======================================================================");
                            sbColumbus.AppendLine("");
                        }
                        // installserver gives [ServerAdd] its prerequisite checks, caching and the
                        // install actions translated in server mode, followed by the Pgm variable
                        // assignments. Its [ServerRemove] is built further down under the same
                        // type test.
                        if (lsType == "installserver")
                        {
                            //PackageInstall
                            sbColumbus.AppendLine("[ServerAdd]");

                            // The machine install actions come from the install rows of the
                            // deployment XML.
                            DataTable loScript = ConvertXMLToDataTable("install", lsDeployXML, true);

                            if (lsShopColumbusCaldarex != "disabled")
                            {
                                sbColumbus.AppendLine("; ---------- Tested on OS ----------");
                                // Tested-OS gate: a matching OS string jumps past the Exit line.
                                // With architectures set, x64 is always allowed and x86 only when
                                // the text contains x86. With no architectures, both lines are
                                // written.
                                if (lsArchitectures != "")
                                {
                                    writeToLogFile("architectures: " + lsArchitectures, false);
                                    sbColumbus.AppendLine(" If '%_OSType% %_OSMajorVersion%.%_OSMinorVersion% %OSBit%' = 'NT_WORKSTATION 6.1 x64' Then Goto EndTestedOS");
                                    if (lsArchitectures.ToLower().Contains("x86"))
                                    {
                                        sbColumbus.AppendLine(" If '%_OSType% %_OSMajorVersion%.%_OSMinorVersion% %OSBit%' = 'NT_WORKSTATION 6.1 x86' Then Goto EndTestedOS");
                                    }
                                }
                                else
                                {
                                    sbColumbus.AppendLine(" If '%_OSType% %_OSMajorVersion%.%_OSMinorVersion% %OSBit%'='NT_WORKSTATION 6.1 x64' Then Goto EndTestedOS");
                                    sbColumbus.AppendLine(" If '%_OSType% %_OSMajorVersion%.%_OSMinorVersion% %OSBit%'='NT_WORKSTATION 6.1 x86' Then Goto EndTestedOS");
                                }
                                // Any OS not matched above reaches this Exit and stops the script.
                                sbColumbus.AppendLine(" Exit 'Das Paket ist auf diesem Betriebssystem nicht getestet (%_OSType% %_OSMajorVersion%.%_OSMinorVersion% %OSBit%)!'");
                                sbColumbus.AppendLine(":EndTestedOS");
                                sbColumbus.AppendLine("");
                                sbColumbus.AppendLine("; ----------Tools caching----------");
                                sbColumbus.AppendLine(" Copy '%_PkgSource%\\Cache\\Tools\\*.*' to '%_PkgCache%\\Tools\\*.*' /sub /changed");
                                sbColumbus.AppendLine("");
                                sbColumbus.AppendLine("; ---------- Check Basis Config ----------");

                                // The generated line exits when PgmBasis is empty, so a package
                                // installed before its base configuration stops here.
                                sbColumbus.AppendLine(" If '%PgmBasis%'='' Then Exit 'Basis Config muss zuerst installiert werden!'");
                                sbColumbus.AppendLine("");

                                // Each entry of the pipe-separated lsPreReqs becomes a check on
                                // its own variable. Names containing x64 are checked only on a
                                // 64-bit OS. In the message the Pgm prefix is removed, so
                                // PgmDotNetx64 yields If %_64BitOS% Then If '%PgmDotNetx64%'=''
                                // Then Exit 'DotNetx64 ...'.
                                if (lsPreReqs != "")
                                {
                                    sbColumbus.AppendLine("; ---------- Check prerequisites ----------");

                                    string[] lsPreReqsArray = lsPreReqs.Split(Convert.ToChar("|"));
                                    foreach (string s in lsPreReqsArray)
                                    {
                                        if (s.ToLower().Contains("x64"))
                                        {
                                            sbColumbus.AppendLine(" If %_64BitOS% Then If '%" + s + "%'='' Then Exit '" + s.Replace("Pgm", "") + " muss zuerst installiert werden!'");

                                        }
                                        else
                                        {
                                            sbColumbus.AppendLine(" If '%" + s + "%'='' Then Exit '" + s.Replace("Pgm", "") + " muss zuerst installiert werden!'");

                                        }
                                    }

                                    sbColumbus.AppendLine("");
                                }
                                // GetColumbusDirectVariablesFromParameterTable never returns an
                                // empty array, so this Load Variables line is written in every
                                // extended installserver script.
                                if (GetColumbusCustomVariablesFromXML(lsDeployXML).Length > 0 || GetColumbusDirectVariablesFromParameterTable(loParameterTable).Length > 0)
                                {
                                    sbColumbus.AppendLine("; ---------- Load Variables ----------");
                                    sbColumbus.AppendLine(" Load Variables '" + lsPkgVariablePrefix + "' '%BaseSettingsFile%' /Machine /Immediate");
                                    sbColumbus.AppendLine("");

                                }
                                // Every XML variable must be defined under the package prefix, for
                                // example MyApp2001_Server, or the script exits. Writing any of
                                // these checks sets lbMSIException.
                                if (GetColumbusCustomVariablesFromXML(lsDeployXML).Length > 0)
                                {
                                    sbColumbus.AppendLine("; ---------- Check Variables (customvar) ----------");


                                    foreach (string lsVar in GetColumbusCustomVariablesFromXML(lsDeployXML))
                                    {
                                        sbColumbus.AppendLine(" If '%" + lsPkgVariablePrefix + "_" + lsVar + "%'='' Then Exit 'Variable <" + lsPkgVariablePrefix + "_" + lsVar + "> muss zuerst definiert werden!'");
                                        lbMSIException = true;
                                    }


                                    sbColumbus.AppendLine("");
                                }

                                // Direct parameter variables get their own check block only when
                                // the XML defines none. The heading is written once, before the
                                // first non-empty name.
                                if (GetColumbusCustomVariablesFromXML(lsDeployXML).Length == 0 & GetColumbusDirectVariablesFromParameterTable(loParameterTable).Length > 0)
                                {
                                    bool lbHasParameterVariables = false;
                                    foreach (string lsParamVar in GetColumbusDirectVariablesFromParameterTable(loParameterTable))
                                    {
                                        if (lsParamVar != "")
                                        {
                                            if (!GetColumbusCustomVariablesFromXML(lsDeployXML).Contains(lsParamVar))
                                            {
                                                if (!lbHasParameterVariables)
                                                {
                                                    sbColumbus.AppendLine("; ---------- Check Variables (shop) ----------");
                                                    lbHasParameterVariables = true;
                                                }
                                                sbColumbus.AppendLine(" If '%" + lsPkgVariablePrefix + "_" + lsParamVar + "%'='' Then Exit 'Variable <" + lsPkgVariablePrefix + "_" + lsParamVar + "> muss zuerst definiert werden!'");
                                            }
                                        }
                                    }

                                    sbColumbus.AppendLine("");
                                }

                                // If the variable named lsPgmVariable plus Ver, for example
                                // PgmMyAppVer, is empty, the product counts as not installed.
                                // Otherwise CompareVersions.vbs compares it with lsReleaseName,
                                // and the script exits when the error variable is set or the major
                                // result is not eq.
                                sbColumbus.AppendLine("; ---------- Version Check " + lsProduct.Replace(" ", "").Replace(".", "") + " ----------");
                                sbColumbus.AppendLine(" If '%" + lsPgmVariable + "Ver%'='' Then Goto notInstalled");
                                sbColumbus.AppendLine(" Run 'cscript.exe \"%_PkgCache%\\Tools\\CompareVersions.vbs\" hklm %" + lsPgmVariable + "Ver% " + lsReleaseName + "' Hide Waitdown Task:1");
                                sbColumbus.AppendLine(" If Not '%RCCompareVersionsError%' = '' Then Exit '%RCCompareVersionsError%'");
                                sbColumbus.AppendLine(" If Not '%RCCompareVersionsMajor%' = 'eq' Then Exit '" + lsProduct + " Ver %" + lsPgmVariable + "Ver% muss zuerst deinstalliert werden!'");

                                sbColumbus.AppendLine(":notInstalled");
                                sbColumbus.AppendLine("");
                                // Caching is written before the Installation heading, so it
                                // precedes every translated install action in the script.
                                sbColumbus.AppendLine("; ----------Package caching ----------");
                                sbColumbus.AppendLine(" Copy '%_PkgSource%\\Cache\\*.*' to '%_PkgCache%\\*.*' /sub /changed");
                                sbColumbus.AppendLine(" Copy '%_PkgSource%\\package.ini' to '%_PkgCache%\\*.*'");
                                sbColumbus.AppendLine("");
                                // Shortcut capture is written only when a start-menu structure is
                                // configured. The moveshortcuts call after the actions uses the
                                // same lsStartMenuStructure as its target.
                                if (lsStartMenuStructure != "")
                                {
                                    sbColumbus.AppendLine("; ----------Capture Shortcuts ----------");
                                    sbColumbus.AppendLine(" Run '\"%_PkgCache%\\Tools\\MoveShortcuts.exe\" action=capture' Hide Waitdown Task:2 /System /NoErrors");
                                    sbColumbus.AppendLine("");
                                }
                                sbColumbus.AppendLine("");
                                sbColumbus.AppendLine("; ----------Installation ----------");



                            }
                            else
                            {
                                // With lsShopColumbusCaldarex disabled, [ServerAdd] gets only the
                                // two caching lines, with no OS, prerequisite, variable or version
                                // checks.
                                sbColumbus.AppendLine("; ----------Package caching----------");
                                sbColumbus.AppendLine(" Copy '%_PkgSource%\\Cache\\*.*' to '%_PkgCache%\\*.*' /sub /changed");
                                sbColumbus.AppendLine(" Copy '%_PkgSource%\\package.ini' to '%_PkgCache%\\*.*'");
                                sbColumbus.AppendLine("");
                            }

                            //columbus functionality plus
                            if (lbDeliveriesPlus)
                            {
                                string lsCustomVariables = "";
                                if (GetColumbusCustomVariablesFromXML(lsDeployXML).Length > 0)
                                {
                                    foreach (string lsVar in GetColumbusCustomVariablesFromXML(lsDeployXML))
                                    {
                                        lsCustomVariables = lsCustomVariables + " " + lsVar + "=\"%" + lsPkgVariablePrefix + "_" + lsVar + "%\"";
                                    }
                                }

                                foreach (string lsParamVar in GetColumbusDirectVariablesFromParameterTable(loParameterTable))
                                {
                                    if (lsParamVar != "")
                                    {
                                        if (!GetColumbusCustomVariablesFromXML(lsDeployXML).Contains(lsParamVar))
                                        {
                                            lsCustomVariables = lsCustomVariables + " " + lsParamVar + "=\"%" + lsPkgVariablePrefix + "_" + lsParamVar + "%\"";
                                        }
                                    }
                                }


                                sbColumbus.AppendLine(" Run '%_PkgSource%\\Server\\deliveries_setup.exe TYPE=I ACTIVESETUPLANGUAGE=none" + lsCustomVariables.ToString() + "' Hide Waitdown Task:1");
                            }
                            else
                            {
                                // Otherwise the install rows are translated in server mode, so
                                // relative sources resolve under the Server folder of the package
                                // source or package cache.
                                if (lsShopColumbusCaldarex != "disabled")
                                {
                                    GetMyColumbusScript(ref sbColumbus, ref loScript, "server", "true", lsFriendlyName, lsArchitectures, "installserver");
                                }
                                else
                                {

                                    GetMyColumbusScript(ref sbColumbus, ref loScript, "server", "false", lsFriendlyName, lsArchitectures, "installserver");
                                }
                            }


                            // The extended layout adds shortcut moving and the program variables;
                            // the disabled layout writes neither.
                            if (lsShopColumbusCaldarex != "disabled")
                            {
                                if (lsStartMenuStructure != "")
                                {
                                    sbColumbus.AppendLine("");
                                    sbColumbus.AppendLine("; ----------Move Shortcuts ----------");
                                    sbColumbus.AppendLine(" Run '\"%_PkgCache%\\Tools\\MoveShortcuts.exe\" action=moveshortcuts target=\"%_CommonStartMenu%\\" + lsStartMenuStructure + "\"' Hide Waitdown Task:2 /System /NoErrors");
                                    sbColumbus.AppendLine("");
                                }
                                sbColumbus.AppendLine("");
                                sbColumbus.AppendLine("; ---------- Set Program variables ----------");

                                // The program path uses the x64 install folder only, converted to
                                // target tokens. A folder that starts with icons\ is placed under
                                // %_PkgCache%\Client. For example, %ProgramFiles%\MyApp and
                                // app.exe give PgmMyApp='%_ProgramFiles32%\MyApp\app.exe'.
                                string lsInstallFolder = ConvertWindowsVariablesToColumbus(lsMainInstallFolderx64);
                                if (lsInstallFolder.ToLower().StartsWith("icons\\"))
                                {
                                    lsInstallFolder = "%_PkgCache%\\Client\\" + lsInstallFolder;
                                }

                                // Three machine variables are set: the program path under two
                                // names (without and with the version) and the release name.
                                // [ServerRemove] deletes the same three, and the version check in
                                // later runs reads the Ver variable.
                                sbColumbus.AppendLine("Set " + lsPgmVariable + "='" + lsInstallFolder + "\\" + lsMainExeFile + "' /Machine /Immediate");
                                sbColumbus.AppendLine("Set " + lsPgmVariableInklVersion + "='" + lsInstallFolder + "\\" + lsMainExeFile + "' /Machine /Immediate");
                                sbColumbus.AppendLine("Set " + lsPgmVariable + "Ver='" + lsReleaseName + "' /Machine /Immediate");
                                sbColumbus.AppendLine("");
                            }


                        }
                        else
                        {
                            //UserInstall
                            sbColumbus.AppendLine("[UserAdd]");
                            // Types other than installserver, such as the install script written
                            // in cache mode, get [UserAdd] from the userinstall rows and
                            // [ClientAdd] from the install rows, both in cache mode.
                            DataTable loScript = ConvertXMLToDataTable("userinstall", lsDeployXML, true);


                            if (lbDeliveriesPlus)
                            {
                                if (loScript.Rows.Count > 0)
                                {
                                    string lsCustomVariables = "";

                                    if (GetColumbusCustomVariablesFromXML(lsDeployXML).Length > 0)
                                    {
                                        foreach (string lsVar in GetColumbusCustomVariablesFromXML(lsDeployXML))
                                        {
                                            lsCustomVariables = lsCustomVariables + " " + lsVar + "=\"%" + lsPkgVariablePrefix + "_" + lsVar + "%\"";
                                        }
                                    }

                                    foreach (string lsParamVar in GetColumbusDirectVariablesFromParameterTable(loParameterTable))
                                    {
                                        if (lsParamVar != "")
                                        {
                                            if (!GetColumbusCustomVariablesFromXML(lsDeployXML).Contains(lsParamVar))
                                            {
                                                lsCustomVariables = lsCustomVariables + " " + lsParamVar + "=\"%" + lsPkgVariablePrefix + "_" + lsParamVar + "%\"";
                                            }
                                        }
                                    }


                                    sbColumbus.AppendLine(" Run '%_PkgSource%\\Server\\deliveries_setup.exe TYPE=UI ACTIVESETUPLANGUAGE=none" + lsCustomVariables.ToString() + "' Hide Waitdown Task:1");
                                }
                            }
                            else
                            {
                                if (lsShopColumbusCaldarex != "disabled")
                                {

                                    GetMyColumbusScript(ref sbColumbus, ref loScript, "cache", "true", lsFriendlyName, lsArchitectures, "userinstall");
                                }
                                else
                                {

                                    GetMyColumbusScript(ref sbColumbus, ref loScript, "cache", "false", lsFriendlyName, lsArchitectures, "userinstall");
                                }
                            }
                            sbColumbus.AppendLine("");
                            //ClientInstall
                            sbColumbus.AppendLine("[ClientAdd]");
                            // The client install actions are always translated row by row, even
                            // when lbDeliveriesPlus has replaced the user actions with a
                            // deliveries run.
                            loScript = ConvertXMLToDataTable("install", lsDeployXML, true);
                            if (lsShopColumbusCaldarex != "disabled")
                            {
                                GetMyColumbusScript(ref sbColumbus, ref loScript, "cache", "true", lsFriendlyName, lsArchitectures, "install");
                            }
                            else
                            {
                                GetMyColumbusScript(ref sbColumbus, ref loScript, "cache", "false", lsFriendlyName, lsArchitectures, "install");
                            }



                        }
                        // The second half of the script: [ServerRemove] for installserver,
                        // otherwise [UserRemove] and [ClientRemove].
                        if (lsType == "installserver")
                        {
                            sbColumbus.AppendLine("");
                            sbColumbus.AppendLine("");
                            sbColumbus.AppendLine("[ServerRemove]");
                            sbColumbus.AppendLine("");
                            sbColumbus.AppendLine("; ---------- Removal ----------");
                            // The removal actions come from the uninstall rows of the deployment
                            // XML.
                            DataTable loScript = ConvertXMLToDataTable("uninstall", lsDeployXML, true);
                            // Deliveries mode runs deliveries_setup.exe TYPE=X with the same
                            // variable arguments as the install run.
                            if (lbDeliveriesPlus)
                            {
                                string lsCustomVariables = "";

                                if (GetColumbusCustomVariablesFromXML(lsDeployXML).Length > 0)
                                {
                                    foreach (string lsVar in GetColumbusCustomVariablesFromXML(lsDeployXML))
                                    {
                                        lsCustomVariables = lsCustomVariables + " " + lsVar + "=\"%" + lsPkgVariablePrefix + "_" + lsVar + "%\"";
                                    }
                                }

                                foreach (string lsParamVar in GetColumbusDirectVariablesFromParameterTable(loParameterTable))
                                {
                                    if (lsParamVar != "")
                                    {
                                        if (!GetColumbusCustomVariablesFromXML(lsDeployXML).Contains(lsParamVar))
                                        {
                                            lsCustomVariables = lsCustomVariables + " " + lsParamVar + "=\"%" + lsPkgVariablePrefix + "_" + lsParamVar + "%\"";
                                        }
                                    }
                                }
                                sbColumbus.AppendLine(" Run '%_PkgSource%\\Server\\deliveries_setup.exe TYPE=X ACTIVESETUPLANGUAGE=none" + lsCustomVariables.ToString() + "' Hide Waitdown Task:1");
                            }
                            else
                            {
                                // The uninstall lines are first built in a separate builder, so
                                // %ProgramFiles%\ can be rewritten to %ProgramFiles(x64)%\ before
                                // they are appended. The later conversion turns that into
                                // %_ProgramFiles64%, whereas install paths with %ProgramFiles%
                                // become %_ProgramFiles32%. The rewrite is case-sensitive.
                                StringBuilder sbTest = new StringBuilder(lsContent);
                                if (lsShopColumbusCaldarex != "disabled")
                                {
                                    GetMyColumbusScript(ref sbTest, ref loScript, "server", "true", lsFriendlyName, lsArchitectures, "uninstall");
                                }
                                else
                                {
                                    GetMyColumbusScript(ref sbTest, ref loScript, "server", "false", lsFriendlyName, lsArchitectures, "uninstall");
                                }
                                string lsTest = sbTest.ToString();
                                writeToLogFile("stringbuilder2 is " + lsTest, false);
                                if (lsTest.Contains("%ProgramFiles%\\"))
                                {
                                    writeToLogFile("found %ProgramFiles%", false);
                                    lsTest = lsTest.Replace("%ProgramFiles%\\", "%ProgramFiles(x64)%\\");
                                }
                                sbColumbus.Append(lsTest);
                            }


                            // Extended cleanup: the shortcuts in the configured start-menu folder
                            // are removed, then the Client and Tools folders are removed from the
                            // package cache.
                            if (lsShopColumbusCaldarex != "disabled")
                            {
                                if (lsStartMenuStructure != "")
                                {
                                    sbColumbus.AppendLine("");
                                    sbColumbus.AppendLine("; ----------Cleanup Shortcuts ----------");
                                    sbColumbus.AppendLine(" Run '\"%_PkgCache%\\Tools\\MoveShortcuts.exe\" action=cleanup target=\"%_CommonStartMenu%\\" + lsStartMenuStructure + "\"' Hide Waitdown Task:2 /System /NoErrors");
                                    sbColumbus.AppendLine("");
                                }
                                sbColumbus.AppendLine("");
                                sbColumbus.AppendLine("; ----------Remove Package Cache ----------");
                                sbColumbus.AppendLine(" RD '%_PkgCache%\\Client' /NoErrors");
                                sbColumbus.AppendLine(" RD '%_PkgCache%\\Tools' /NoErrors");


                            }
                            sbColumbus.AppendLine("");
                            sbColumbus.AppendLine("; ----------Package caching----------");
                            // After the cleanup, Cache\package.wms is copied back into the package
                            // cache.
                            sbColumbus.AppendLine(" Copy '%_PkgSource%\\Cache\\package.wms' to '%_PkgCache%\\*.*' /changed");

                            sbColumbus.AppendLine("");
                            sbColumbus.AppendLine("; ----------Remove Variables----------");

                            // Each XML variable is deleted under its prefixed name, for example
                            // Set MyApp2001_Server /Delete /Immediate.
                            if (GetColumbusCustomVariablesFromXML(lsDeployXML).Length > 0)
                            {
                                foreach (string lsVar in GetColumbusCustomVariablesFromXML(lsDeployXML))
                                {
                                    sbColumbus.AppendLine(" Set " + lsPkgVariablePrefix + "_" + lsVar + " /Delete /Immediate");
                                }
                                sbColumbus.AppendLine("");
                            }

                            // Direct parameter variables are deleted only when lbMSIException is
                            // false, that is, when no customvar checks were written in
                            // [ServerAdd]. The length test passes for any table because the helper
                            // returns at least one element.
                            if (!lbMSIException & GetColumbusDirectVariablesFromParameterTable(loParameterTable).Length > 0)
                            {
                                foreach (string lsParamVar in GetColumbusDirectVariablesFromParameterTable(loParameterTable))
                                {
                                    if (lsParamVar != "")
                                    {
                                        if (!GetColumbusCustomVariablesFromXML(lsDeployXML).Contains(lsParamVar))
                                        {
                                            sbColumbus.AppendLine(" Set " + lsPkgVariablePrefix + "_" + lsParamVar + " /Delete /Immediate");
                                        }
                                    }
                                }

                                sbColumbus.AppendLine("");
                            }
                            if (lsShopColumbusCaldarex != "disabled")
                            {
                                // These delete the three variables that are set at the end of
                                // [ServerAdd].
                                sbColumbus.AppendLine(" Set " + lsPgmVariable + " /Delete /Immediate");
                                sbColumbus.AppendLine(" Set " + lsPgmVariableInklVersion + " /Delete /Immediate");
                                sbColumbus.AppendLine(" Set " + lsPgmVariable + "Ver /Delete /Immediate");
                                sbColumbus.AppendLine("");
                            }
                        }
                        else
                        {
                            //UserInstall
                            sbColumbus.AppendLine("");
                            // For other types [UserRemove] stays empty, and the uninstall rows are
                            // translated into [ClientRemove] in cache mode.
                            sbColumbus.AppendLine("[UserRemove]");
                            DataTable loScript = ConvertXMLToDataTable("uninstall", lsDeployXML, true);
                            sbColumbus.AppendLine("");
                            //ClientInstall
                            sbColumbus.AppendLine("[ClientRemove]");
                            if (lsShopColumbusCaldarex != "disabled")
                            {
                                GetMyColumbusScript(ref sbColumbus, ref loScript, "cache", "true", lsFriendlyName, lsArchitectures, "uninstall");
                            }
                            else
                            {
                                GetMyColumbusScript(ref sbColumbus, ref loScript, "cache", "false", lsFriendlyName, lsArchitectures, "uninstall");
                            }
                        }
                        sbColumbus.AppendLine("");
                        //replace enters
                        sbColumbus = sbColumbus.Replace(Environment.NewLine + Environment.NewLine + Environment.NewLine, Environment.NewLine + Environment.NewLine);
                        // Drops the blank line directly after a section header such as
                        // [ServerAdd].
                        sbColumbus = sbColumbus.Replace("]" + Environment.NewLine + Environment.NewLine, "]" + Environment.NewLine);

                        string lsReturn = sbColumbus.ToString();

                        foreach (DataRow loParameter in loParameterTable.Rows)
                        {
                            // Every parameter flagged custom=true is renamed throughout the
                            // script: %Name%, in any case, becomes %prefix_Name%. For example
                            // %Server% becomes %MyApp2001_Server%.
                            if (loParameter["custom"].ToString().ToLower() == "true")
                            {
                                writeToLogFile("lspgmvariable: " + lsPgmVariable, false);
                                writeToLogFile("lspgmvariableinklversion: " + lsPgmVariableInklVersion, false);
                                writeToLogFile("lspgmvariableprefix: " + lsPkgVariablePrefix, false);



                                writeToLogFile("replacing for columbus %" + loParameter["name"].ToString() + "% with %" + lsPkgVariablePrefix + "_" + loParameter["name"].ToString() + "%", false);

                                lsReturn = System.Text.RegularExpressions.Regex.Replace(
                                                lsReturn,
                                                "%" + loParameter["name"].ToString() + "%",
                                                "%" + lsPkgVariablePrefix + "_" + loParameter["name"].ToString() + "%",
                                                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                writeToLogFile("now lsreturn is " + lsReturn, false);
                            }
                        }
                        writeToLogFile("now regex", false);
                        try
                        {
                            // The Windows variables are converted only after the custom renaming.
                            // If the conversion throws, the error is logged and the unconverted
                            // text continues through the remaining steps.
                            lsReturn = ConvertWindowsVariablesToColumbus(lsReturn);
                        }
                        catch (Exception ex)
                        {
                            writeToLogFile(ex.Message, false);
                        }
                        // Resolves placeholders written in the deployment XML:
                        // %PkgVariablePrefixWithVersion_Server% becomes %MyApp2001_Server%.
                        // GetColumbusCustomVariablesFromXML detects the same placeholders to build
                        // the variable lists used above.
                        lsReturn = lsReturn.Replace("%PkgVariablePrefixWithVersion", "%" + lsPkgVariablePrefix);

                        writeToLogFile("now lsreturn is " + lsReturn, false);

                        writeToLogFile("columbus convert finished", false);

                        writeToLogFile("attempting to replace currentfolder", false);
                        // As in the user branch, %CurrentFolder% points to the Server folder of
                        // the package source unless lsShopColumbusCaldarex is disabled.
                        if (lsShopColumbusCaldarex != "disabled")
                        {
                            try
                            {
                                lsReturn = System.Text.RegularExpressions.Regex.Replace(
                                            lsReturn,
                                            "%CurrentFolder%",
                                            "%_PkgSource%\\Server",
                                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                lsReturn = lsReturn.Replace("%CurrentFolder%", "%_PkgSource%\\Server");
                                writeToLogFile("lsReturn is no: " + lsReturn, false);
                            }
                            catch { }
                        }

                        writeToLogFile("returning", false);
                        return lsReturn;
                    }
            }
        }

        /// <summary>
        /// Returns the names of parameters whose custom and custompackage columns both read true,
        /// in any case. The names are joined with pipes, a trailing pipe is removed, and the result
        /// is split again. With no match the joined string is empty and Split returns one empty
        /// element, so callers skip empty names rather than test the length.
        /// </summary>
        static string[] GetColumbusDirectVariablesFromParameterTable(DataTable loParameterTable)
        {
            writeToLogFile("starting getcolumbusdirectvariables: " + loParameterTable.Rows.Count.ToString(), false);
            string lsCustomVariable = "";
            foreach (DataRow r in loParameterTable.Rows)
            {
                writeToLogFile("getcolumbusdirectvariables: " + r["name"].ToString() + " - " + r["custom"].ToString() + ":" + r["custompackage"].ToString(), false);
                if (r["custom"].ToString().ToLower() == "true" && r["custompackage"].ToString().ToLower() == "true")
                {
                    lsCustomVariable = lsCustomVariable + r["name"].ToString() + "|";
                }
            }
            if (lsCustomVariable.EndsWith("|"))
            {
                lsCustomVariable = lsCustomVariable.Substring(0, lsCustomVariable.Length - 1);
            }
            return lsCustomVariable.Split(Convert.ToChar("|"));
        }

        /// <summary>
        /// Scans the text one position at a time for %PkgVariablePrefixWithVersion, takes what
        /// follows up to the next %, and strips the PkgVariablePrefixWithVersion_ prefix. For
        /// example, %PkgVariablePrefixWithVersion_Server% yields Server. Each name is kept once, in
        /// first-seen order. Near the end of the text Substring throws, and the catch simply moves
        /// on. Callers call this repeatedly, so each call rescans the whole XML.
        /// </summary>
        static string[] GetColumbusCustomVariablesFromXML(string lsDeploymentContent)
        {
            writeToLogFile("Start GetColumbusCustomVariables: " + lsDeploymentContent, false);
            int i = 0;
            List<string> list = new List<string>();
            while (i < lsDeploymentContent.Length)
            {

                try
                {
                    if ((lsDeploymentContent.Substring(i, "%PkgVariablePrefixWithVersion".Length) == "%PkgVariablePrefixWithVersion"))
                    {
                        writeToLogFile(":=" + lsDeploymentContent.Substring(i, "%PkgVariablePrefixWithVersion".Length), false);

                        // The copy starts after the leading %. When no later % exists, the whole
                        // remainder of the text is kept as the name.
                        string s = lsDeploymentContent.Substring(i + 1);
                        if (s.IndexOf("%") > 0)
                        {
                            s = s.Substring(0, s.IndexOf("%"));
                        }
                        s = s.Replace("PkgVariablePrefixWithVersion_", "");
                        if (!list.Contains(s))
                        {
                            list.Add(s);
                        }
                    }
                }
                catch { }
                i += 1;
            }
            writeToLogFile("End GetColumbusCustomVariables: " + lsDeploymentContent, false);

            return list.ToArray();
        }
        /// <summary>
        /// Builds the non-script files and the fixed maininstall wrapper. info gives the RTF sheet,
        /// package gives package.ini, snapshot gives snapshot.ini, and any other type gives a
        /// [ServerAdd]/[ServerRemove] cache script. It reads the parameter table on its own and
        /// derives the same default names as CreateColumbusScripts, but it joins prerequisites with
        /// semicolons instead of pipes.
        /// </summary>
        public static string CreateColumbusScriptsAdditional(string lsType, string lsDeployXML, string lsManufacturer, string lsProduct, string lsVersion, string lsReleaseName, string lsArchitectures, string lsLanguages, string lsMainInstallFolderx86, string lsMainInstallFolderx64, string lsMainExeFile, string lsDescription, string lsWebURL, DataTable loParameterTable, DataTable loPreReqTable, bool lbIsShop, string lsApplicationOwner, DateTime ldOrderDate)
        {
            //read parameters
            string lsPkgIdentifier = "99999";
            string lsPkgVersion = "01";
            string lsShopColumbusFriendly = "enabled";
            string lsShopColumbusConditional = "enabled";
            string lsShopColumbusCaldarex = "enabled";
            string lsShopColumbusFriendlyInstall = "disabled";
            string lsShopColumbusReleaseDate = "none";
            string lsShopColumbusStatus = "";
            string lsShopColumbusPlatform = "";
            string lsShopColumbusUserCondition = "";
            string lsPgmVariable = "";
            string lsPgmVariableInklVersion = "";
            string lsPkgVariablePrefix = "";
            string lsPreReqs = "";
            writeToLogFile("parametertable has: " + loParameterTable.Rows.Count.ToString(), false);
            // The deployment type comes from the first <type>...</type> pair in the deployment
            // XML, found by FindBetween; an empty or missing value means msi.
            string lsDeploymentType = FindBetween(lsDeployXML, "<type>", "</type>");

            if (lsDeploymentType == "")
            {
                lsDeploymentType = "msi";
            }
            // Any type containing msi counts as MSI. Every type other than appv, appx or an msi
            // variant shows as Legacy. The raw type, not this label, decides the reinstall warning
            // in the info sheet.
            string lsInstallativType = "Legacy";
            switch (lsDeploymentType.ToLower())
            {
                case "appv":
                    lsInstallativType = "App-V";
                    break;
                case "appx":
                    lsInstallativType = "App-X";
                    break;
                case "msi":
                    lsInstallativType = "MSI";
                    break;
            }

            if (lsDeploymentType.ToLower().Contains("msi"))
            {
                lsInstallativType = "MSI";
            }
            foreach (DataRow r in loParameterTable.Rows)
            {

                string lsParam = "";
                lsParam = r["value"].ToString();
                // Values are HTML-decoded, and then only %25 and %27 are turned back into % and '.
                // The Pgm variable, prefix and prereqs rows below take the raw value instead.
                lsParam = System.Net.WebUtility.HtmlDecode(lsParam);
                lsParam = lsParam.Replace("%25", "%");
                lsParam = lsParam.Replace("%27", "'");
                writeToLogFile("parameter: " + r["name"].ToString(), false);
                if (r["name"].ToString().ToLower().Contains("pkgidentifier"))
                {
                    lsPkgIdentifier = lsParam;
                }
                if (r["name"].ToString().ToLower().Contains("pkgversion"))
                {
                    lsPkgVersion = lsParam;
                }
                // Because matching uses Contains, a row named shopcolumbusfriendlyinstall also
                // sets lsShopColumbusFriendly, since its name includes shopcolumbusfriendly.
                if (r["name"].ToString().ToLower().Contains("shopcolumbusfriendly"))
                {
                    lsShopColumbusFriendly = lsParam;
                }
                if (r["name"].ToString().ToLower().Contains("shopcolumbusconditional"))
                {
                    lsShopColumbusConditional = lsParam;
                }
                if (r["name"].ToString().ToLower().Contains("shopcolumbuscaldarex"))
                {
                    lsShopColumbusCaldarex = lsParam;
                }
                if (r["name"].ToString().ToLower().Contains("shopcolumbusfriendlyinstall"))
                {
                    lsShopColumbusFriendlyInstall = lsParam;
                }
                if (r["name"].ToString().ToLower().Contains("shopcolumbusreleasedate"))
                {
                    lsShopColumbusReleaseDate = lsParam;
                }
                if (r["name"].ToString().ToLower().Contains("shopcolumbusstatus"))
                {
                    lsShopColumbusStatus = lsParam;
                }
                if (r["name"].ToString().ToLower().Contains("shopcolumbusplatform"))
                {
                    lsShopColumbusPlatform = lsParam;
                }
                if (r["name"].ToString().ToLower().Contains("shopcolumbususercondition"))
                {
                    lsShopColumbusUserCondition = lsParam;
                }
                if (r["name"].ToString().ToLower().Contains("pgmvariable") && !r["name"].ToString().ToLower().Contains("pgmvariableinklver"))
                {
                    lsPgmVariable = r["value"].ToString();
                }
                if (r["name"].ToString().ToLower().Contains("pgmvariableinklver"))
                {
                    lsPgmVariableInklVersion = r["value"].ToString();
                }
                if (r["name"].ToString().ToLower().Contains("pkgvariableprefix"))
                {
                    lsPkgVariablePrefix = r["value"].ToString();
                }
                if (r["name"].ToString().ToLower().Contains("prereqs"))
                {
                    lsPreReqs = r["value"].ToString();
                }
                if (r["name"].ToString().ToLower().Contains("versionsvergleich"))
                {

                    r["value"].ToString();


                }

            }

            // These defaults match those in CreateColumbusScripts, so package.ini, the info sheet
            // and the scripts all refer to the same variable names.
            if (lsPkgVariablePrefix == "")
            {
                lsPkgVariablePrefix = (lsProduct + lsVersion).Replace(" ", "").Replace(".", "") + lsPkgVersion;
            }

            if (lsShopColumbusCaldarex == "enabled" && lsPkgIdentifier == "99999")
            {
                lsPkgIdentifier = "999999";
            }

            if (lsPgmVariable == "")
            {
                lsPgmVariable = "Pgm" + lsProduct.Replace(" ", "").Replace(".", "");
            }

            if (lsPgmVariableInklVersion == "")
            {
                lsPgmVariableInklVersion = lsPgmVariable + lsVersion.Replace(" ", "").Replace(".", "");
            }

            try
            {
                // Prerequisites are joined with semicolons here, to match the split in the info
                // sheet: PgmA plus row PgmB gives PgmA;PgmB. Exceptions are discarded, as in
                // CreateColumbusScripts.
                foreach (DataRow r in loPreReqTable.Rows)
                {
                    lsPreReqs = lsPreReqs + ";" + r["prereq_columbus"].ToString();
                }
                if (lsPreReqs.StartsWith(";"))
                {
                    lsPreReqs = lsPreReqs.Substring(1);
                }
            }
            catch
            {

            }

            switch (lsType)
            {

                case "info":
                    // The info sheet is built as RTF source text. The color table below defines
                    // \cf1 to \cf5, and \cf5 is the red entry used for warnings and negative
                    // answers.
                    writeToLogFile("preparing packageinfo", false);
                    writeToLogFile("manufacturer is: " + lsManufacturer, false);

                    StringBuilder sbInfo = new StringBuilder();

                    // Backticks and typographic right quotes in the description become plain
                    // apostrophes before the description is inserted into the RTF.
                    lsDescription = lsDescription.Replace("`", "'");
                    lsDescription = lsDescription.Replace("’", "'");
                    writeToLogFile(lsDescription, false);
                    sbInfo.AppendLine(@"{\rtf1\ansi\ansicpg1252\deff0\deflang2055\deflangfe2055{\fonttbl{\f0\fswiss\fprq2\fcharset0 Arial;}}");
                    sbInfo.AppendLine(@"{\colortbl ;\red0\green112\blue192;\red255\green255\blue255;\red0\green0\blue0;\red0\green0\blue255;\red255\green0\blue0;}");
                    sbInfo.AppendLine(@"{\*\generator Msftedit 5.41.21.2510;}\viewkind4\uc1\pard\nowidctlpar\cf1\lang4108\b\f0\fs22 Paket Info\cf2\b0\fs18  (Template:160118XaJiCB4SSC)\cf3\par");
                    sbInfo.AppendLine("Description\\cf0 :\\tab\\tab " + lsPkgIdentifier + " " + lsManufacturer + " " + lsProduct + " " + lsVersion + @"\par");
                    sbInfo.AppendLine("Identifier\\cf3 :\\cf0\\tab\\tab\\cf3 " + lsPkgIdentifier + " " + lsManufacturer + " " + lsProduct + " " + lsVersion + @"\par");
                    // The package version is shown with .0 appended, for example 01 as 01.0, which
                    // matches the folder name set by PrepareInternalPath.
                    sbInfo.AppendLine(@"\lang2055 Paketversion:\tab\tab " + lsPkgVersion + @".0\par");
                    sbInfo.AppendLine(@"Produktversion:\tab\tab " + lsReleaseName + @"\par");
                    sbInfo.AppendLine("\\cf0\\lang1031 Beschreibung:\\tab\\tab " + lsDescription + @"\par");


                    sbInfo.AppendLine(@"\par");
                    sbInfo.AppendLine(@"\b Spitalregionen\b0 :\tab\tab Alle Regionen\par");
                    sbInfo.AppendLine(@"\par");
                    sbInfo.AppendLine(@"\cf1\b\fs22 Voraussetzungen\cf4\par");
                    // An empty prerequisite list prints Keine. Otherwise each semicolon-separated
                    // entry is listed in red with its Pgm prefix removed, so PgmJava appears as
                    // Java.
                    if (lsPreReqs == "")
                    {
                        sbInfo.AppendLine(@"\cf0\lang1031\b0\fs18 Keine\par");
                    }
                    else
                    {
                        foreach (string lsPreReq in lsPreReqs.Split(Convert.ToChar(";")))
                        {
                            sbInfo.AppendLine(@"\cf0\lang1031\b0\fs18 \cf5 " + lsPreReq.Replace("Pgm", "") + @"\par");
                        }
                    }
                    sbInfo.AppendLine(@"\kerning0\par");
                    sbInfo.AppendLine(@"\cf1\b\fs22 Neustart/Logout\cf4\par");
                    sbInfo.AppendLine(@"\cf0\lang1031\ul\b0\fs18 Section\tab\tab Computer Neustart\tab User Logout\par");
                    string lsNo = @"\cf5 Ja";
                    lsNo = @"\cf0  Nein";
                    // Every cell of the restart/logout table uses the final value of lsNo, the
                    // non-red Nein entry.
                    sbInfo.AppendLine(@"\ulnone Install\tab\tab" + lsNo + @"\tab\tab\tab" + lsNo + @"\par");
                    sbInfo.AppendLine(@"\cf0 Reinstall\tab" + lsNo + @"\tab\tab\tab" + lsNo + @"\par");
                    sbInfo.AppendLine(@"\cf0 Remove\tab\tab" + lsNo + @"\tab\tab\tab" + lsNo + @"\par");
                    sbInfo.AppendLine(@"\cf0\par");
                    sbInfo.AppendLine(@"\cf1\b\fs22 Lizenzkosten\cf4\par");
                    sbInfo.AppendLine(@"\cf0\b0\fs18 Keine\par");
                    sbInfo.AppendLine(@"\kerning0\par");
                    sbInfo.AppendLine(@"\cf1\b\fs22 Getestet auf OS\cf4\par");


                    sbInfo.AppendLine(@"\cf0\ul\b0\fs18 OS\tab\tab getestet\par");

                    // Only an architecture of exactly x64, in any case, marks Win 7 x86 as not
                    // tested. Win 7 x64 is always yes and Win 8.1 x64 is always no.
                    if (lsArchitectures.ToLower() != "x64")
                    {
                        sbInfo.AppendLine(@"\ulnone Win 7 x86\cf5\tab\cf0 Ja\par");
                    }
                    else
                    {
                        sbInfo.AppendLine(@"\ulnone Win 7 x86\tab\cf5 Nein\cf0\par");
                    }
                    sbInfo.AppendLine(@"Win 7 x64\tab Ja\par");
                    sbInfo.AppendLine(@"Win 8.1 x64\tab\cf5 Nein\par");
                    sbInfo.AppendLine(@"\par");
                    sbInfo.AppendLine(@"\cf1\b\fs22 Bemerkungen\cf4\par");
                    // lbIsShop picks the shop or the portal remark, followed by the install type
                    // and the architectures, for example MSI (x64).
                    if (lbIsShop)
                    { sbInfo.AppendLine(@"\cf0\b0\fs18 Fentatia Shop Package: " + lsInstallativType + " (" + lsArchitectures + @")\par"); }
                    else
                    { sbInfo.AppendLine(@"\cf0\b0\fs18 Fentatia Portal Package: " + lsInstallativType + " (" + lsArchitectures + @")\par"); }
                    // The test uses the raw deployment type, so a type such as msix shows as MSI
                    // above but still adds the red no-reinstall warning. An empty type was already
                    // turned into msi and adds no warning.
                    if (lsDeploymentType.ToUpper() != "MSI")
                    {
                        sbInfo.AppendLine(@"\cf0\b0\fs18 \cf5 Achtung, es ist kein Reinstall moeglich." + @"\par");
                    }

                    //Loop Parameter Variables
                    sbInfo.AppendLine(@"\kerning0\par");
                    sbInfo.AppendLine(@"\cf1\b\fs22 KonfigurationsVariablen (base.cfg)" + @"\par");

                    // When the XML defines no variables the section prints Keine even if direct
                    // parameter variables exist, because those are listed only inside the else
                    // branch.
                    string[] lsCustomVariables = GetColumbusCustomVariablesFromXML(lsDeployXML);
                    string[] lsColumbusDirectVariables = GetColumbusDirectVariablesFromParameterTable(loParameterTable);
                    writeToLogFile("columbusdirect: " + lsColumbusDirectVariables.Length.ToString(), false);
                    try
                    {
                        foreach (string s in lsColumbusDirectVariables)
                        {
                            writeToLogFile("getcustomdirectvariables: " + s, false);
                        }
                    }
                    catch { }

                    if (lsCustomVariables.Length == 0)
                    {
                        sbInfo.AppendLine(@"\cf0\b0\fs18 Keine" + @"\par");
                    }
                    else
                    {
                        sbInfo.AppendLine(@"\cf0\b0\fs18 [" + lsPkgVariablePrefix + @"]\par");

                        foreach (string lsVar in lsCustomVariables)
                        {
                            string lsParamVal = "";
                            // Values are found by case-insensitive name equality, and the last
                            // match wins. Backslashes are doubled because a single backslash
                            // starts an RTF control word, so C:\Data is written as C:\\Data and
                            // displays as C:\Data.
                            foreach (DataRow loCustomVariable in loParameterTable.Rows)
                            {
                                if (loCustomVariable["name"].ToString().ToLower() == lsVar.ToLower())
                                {
                                    lsParamVal = loCustomVariable["value"].ToString();
                                }
                            }
                            try
                            {
                                lsParamVal = lsParamVal.Replace("\\", "\\\\");
                            }
                            catch { }
                            sbInfo.AppendLine(@"\cf0\b0\fs18 " + lsPkgVariablePrefix + "_" + lsVar + "=" + lsParamVal + @"\par");

                        }

                        // Direct parameter variables follow the XML ones under the same prefix.
                        // Names already listed from the XML are not filtered here, so such a name
                        // can appear twice.
                        foreach (string lsColumbusVariable in lsColumbusDirectVariables)
                        {
                            if (lsColumbusVariable != "")
                            {
                                string lsParamVal = "";
                                foreach (DataRow loCustomVariable in loParameterTable.Rows)
                                {
                                    if (loCustomVariable["name"].ToString().ToLower() == lsColumbusVariable.ToLower())
                                    {
                                        lsParamVal = loCustomVariable["value"].ToString();
                                    }
                                }
                                try
                                {
                                    lsParamVal = lsParamVal.Replace("\\", "\\\\");
                                }
                                catch { }
                                sbInfo.AppendLine(@"\cf0\b0\fs18 " + lsPkgVariablePrefix + "_" + lsColumbusVariable + "=" + lsParamVal + @"\par");
                            }
                        }
                    }

                    sbInfo.AppendLine(@"\kerning0\par");
                    sbInfo.AppendLine(@"\cf1\b\fs22 Lizenzierungsart\cf4\par");
                    string lsLicenseType = "";
                    // The license line appears only when some parameter name contains
                    // lizenzierungsart; the heading is written either way.
                    foreach (DataRow r in loParameterTable.Rows)
                    {
                        if (r["name"].ToString().ToLower().Contains("lizenzierungsart"))
                        {
                            lsLicenseType = r["value"].ToString();
                        }
                    }

                    if (lsLicenseType != "")
                    {
                        sbInfo.AppendLine(@"\cf0\b0\fs18 " + lsLicenseType + @"\par");
                    }

                    sbInfo.AppendLine(@"\kerning0\par");
                    sbInfo.AppendLine(@"\cf1\b\fs22 Hersteller\par");
                    sbInfo.AppendLine(@"\cf0\b0\fs18 " + lsManufacturer + @"\par");
                    // lsWebURL is printed under the manufacturer only when it is not empty.
                    if (lsWebURL != "")
                    {
                        sbInfo.AppendLine(@"\cf0\b0\fs18 " + lsWebURL + @"\par");
                    }
                    sbInfo.AppendLine(@"\par");
                    sbInfo.AppendLine("\\cf1\\b\\fs22 Verlauf\\par");
                    sbInfo.AppendLine(@"\cf0\ul\b0\fs18 Task\tab\tab\tab Datum\tab\tab\tab Person\par");
                    // History rows: the order row uses ldOrderDate and lsApplicationOwner, the
                    // next two rows use today's date, and the acceptance row keeps its literal
                    // placeholder text.
                    sbInfo.AppendLine(@"\ulnone bestellt\tab\tab\tab " + ldOrderDate.ToString("dd.MM.yyyy") + @"\tab\tab\cf3 " + lsApplicationOwner + @"\par");
                    sbInfo.AppendLine(@"erstellt & gepr\'fcft\tab\tab " + System.DateTime.Now.ToString("dd.MM.yyyy") + @"\tab\tab Fentatia\par");
                    sbInfo.AppendLine(@"\'fcberpr\'fcft\cf5\tab\tab\cf3 " + System.DateTime.Now.ToString("dd.MM.yyyy") + @"\cf5\tab\tab\cf3 Fachbereich / Vorname Nachname\par");
                    sbInfo.AppendLine(@"abgenommen\cf5\lang1031\tab\tab\cf3 TT.MM.JJJJ\cf5\tab\tab\cf3 Fachbereich / Vorname Nachname\cf0\par");
                    sbInfo.AppendLine(@"\tab\tab\tab\tab\tab\par");
                    sbInfo.AppendLine(@"\tab\tab\tab\tab\tab\par");
                    sbInfo.AppendLine(@"\tab\tab\tab\tab\tab\par");
                    sbInfo.AppendLine(@"\tab\tab\tab\tab\tab\par");
                    sbInfo.AppendLine(@"\tab\tab\tab\tab\tab\par");
                    sbInfo.AppendLine(@"}");
                    sbInfo.AppendLine(@"}");

                    return sbInfo.ToString();
                case "package":
                    // package.ini consists of [Header], [Package], [Groups], [Status], an optional
                    // [PlaceHolders] and [PackageStudio]. Any exception is logged, and whatever
                    // was appended up to that point is returned.
                    writeToLogFile("prepare package.ini", false);

                    writeToLogFile("lsColumbusFriendlyInstall: " + lsShopColumbusFriendlyInstall, false);

                    StringBuilder sbPackage = new StringBuilder();

                    try
                    {


                        sbPackage.AppendLine("[Header]");
                        // This test needs exactly enabled. Only that value selects the extended
                        // header, the space-separated identifier, the placeholder table and
                        // AutomatedActions=1.
                        if (lsShopColumbusCaldarex == "enabled")
                        {
                            sbPackage.AppendLine("; ---------- PackageInfos ----------");
                            sbPackage.AppendLine("; Engineered by Fentatia");
                            sbPackage.AppendLine("; PackageTemplate: copyright by Alex Sample / Caldarex St.Gallen AG");
                            sbPackage.AppendLine("Description=Package identification file");
                            sbPackage.AppendLine("Creation=" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                            sbPackage.AppendLine("PM_Version=GUI: 7.4.1.0, DLL: 1.1.0.6");
                            sbPackage.AppendLine("Author=Fentatia");
                            sbPackage.AppendLine("");
                            sbPackage.AppendLine("; This section describes the package. The below parameters");
                            sbPackage.AppendLine("; will be interpreted by the packaging system.");
                        }
                        else
                        {
                            sbPackage.AppendLine(";======================================================================");
                            sbPackage.AppendLine("; (c) Copyright by Fentatia GmbH");
                            sbPackage.AppendLine(";======================================================================");
                            sbPackage.AppendLine("; Description           : Package Definition / Configuration File: " + lsManufacturer + " " + lsProduct + " " + lsVersion + " " + lsReleaseName + " (" + GetColumbusLanguage(lsLanguages) + ")");
                            sbPackage.AppendLine("; Filename              : Package.ini");
                            sbPackage.AppendLine("; Creation              : " + System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                            sbPackage.AppendLine("; Version               : 1.0");

                            sbPackage.AppendLine("; Release               : " + lsReleaseName);
                            sbPackage.AppendLine("; PM_Version            : GUI: 7.4.1.4, DLL: 1.1.0.11");
                            sbPackage.AppendLine("; Manually created at   : " + System.DateTime.Now.ToString("dd.MM.yyyy") + " by : Fentatia");
                            sbPackage.AppendLine("; Snapshot created at   : " + System.DateTime.Now.ToString("dd.MM.yyyy") + " by : Fentatia");
                            sbPackage.AppendLine("; Package created at    : " + System.DateTime.Now.ToString("dd.MM.yyyy") + " by : Fentatia");
                            sbPackage.AppendLine("; Package changed at    : " + System.DateTime.Now.ToString("dd.MM.yyyy") + " by : Fentatia");
                            sbPackage.AppendLine(";======================================================================");
                            sbPackage.AppendLine("");
                        }
                        sbPackage.AppendLine("");
                        sbPackage.AppendLine("[Package]");
                        // The extended identifier reads like 999999 Vendor My App 2.0. The plain
                        // form uses underscores and replaces spaces, for example
                        // 123_Vendor_My_App_2.0_2.0.1 for release 2.0.1.
                        if (lsShopColumbusCaldarex == "enabled")
                        {
                            sbPackage.AppendLine("Description=" + lsPkgIdentifier + " " + lsManufacturer + " " + lsProduct + " " + lsVersion);
                            sbPackage.AppendLine("Identifier=" + lsPkgIdentifier + " " + lsManufacturer + " " + lsProduct + " " + lsVersion);
                        }
                        else
                        {
                            sbPackage.AppendLine("Description=" + lsManufacturer + " " + lsProduct + " " + lsVersion + " " + lsReleaseName + " (" + GetColumbusLanguage(lsLanguages) + ")");
                            sbPackage.AppendLine("Identifier=" + lsPkgIdentifier + "_" + lsManufacturer.Replace(" ", "_") + "_" + lsProduct.Replace(" ", "_") + "_" + lsVersion.Replace(" ", "_") + "_" + lsReleaseName.Replace(" ", "_"));
                        }

                        // The language is DEU, FRA, ENU or ITA for a single matching code, and UNI
                        // otherwise.
                        sbPackage.AppendLine("Language=" + GetColumbusLanguage(lsLanguages));
                        sbPackage.AppendLine("Version=" + lsPkgVersion);
                        sbPackage.AppendLine("Patch=0");

                        sbPackage.AppendLine("Platform=" + lsShopColumbusPlatform);

                        sbPackage.AppendLine("");
                        sbPackage.AppendLine("; Conditional usage can be activated in a package to make administration easier,");
                        sbPackage.AppendLine("; but unfortunately only limited variable usage is available for this,");
                        sbPackage.AppendLine("; so the portability of a package may suffer when using this.");

                        // Conditional usage defaults to enabled. Usercondition then takes the
                        // configured value, or File '*.*' when that value is empty.
                        if (lsShopColumbusConditional.ToLower() != "enabled")
                        {
                            sbPackage.AppendLine("AllowConditionalUsage=0");

                        }
                        else
                        {
                            sbPackage.AppendLine("AllowConditionalUsage=1");
                            if (lsShopColumbusUserCondition != "")
                            {
                                sbPackage.AppendLine("Usercondition=" + lsShopColumbusUserCondition);
                            }
                            else
                            {
                                sbPackage.AppendLine("Usercondition=File '*.*'");
                            }
                        }
                        sbPackage.AppendLine("Clientcondition=(reserved for future use only)");
                        sbPackage.AppendLine("Servercondition=(reserved for future use only)");
                        sbPackage.AppendLine("");
                        sbPackage.AppendLine("; When should the package be released ?");
                        sbPackage.AppendLine("; e.g. ServerReleaseDate=19970930193000");
                        // The release date defaults to none, which writes fourteen zeros: 0 is not
                        // a DateTime format specifier, so ToString copies it literally. Any other
                        // value writes the current time as yyyyMMddHHmmss on all three lines.
                        if (lsShopColumbusReleaseDate.ToLower() != "none")
                        {
                            sbPackage.AppendLine("ServerReleaseDate=" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                            sbPackage.AppendLine("ClientReleaseDate=" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                            sbPackage.AppendLine("UserReleaseDate=" + DateTime.Now.ToString("yyyyMMddHHmmss"));
                        }
                        else
                        {
                            sbPackage.AppendLine("ServerReleaseDate=" + DateTime.Now.ToString("00000000000000"));
                            sbPackage.AppendLine("ClientReleaseDate=" + DateTime.Now.ToString("00000000000000"));
                            sbPackage.AppendLine("UserReleaseDate=" + DateTime.Now.ToString("00000000000000"));
                        }

                        // The friendly-install setting defaults to disabled, which gives an empty
                        // FriendlyInstallText line.
                        if (lsShopColumbusFriendlyInstall.ToLower() == "enabled")
                        {
                            sbPackage.AppendLine("FriendlyInstallText=Erwartete Dauer: weniger als 5 min | Neustart: Nein | Logoff: Nein");
                        }
                        else
                        {
                            sbPackage.AppendLine("FriendlyInstallText=");
                        }
                        sbPackage.AppendLine("OrderType=");
                        if (lsShopColumbusFriendly.ToLower() != "enabled")
                        {
                            sbPackage.AppendLine("Friendly=NO");
                        }
                        else
                        {
                            sbPackage.AppendLine("Friendly=YES");
                        }
                        sbPackage.AppendLine("Category=");
                        sbPackage.AppendLine("");
                        sbPackage.AppendLine("; Repetitive Jobs");
                        sbPackage.AppendLine("; Repeat=EachTime");
                        sbPackage.AppendLine("");
                        sbPackage.AppendLine("; This section allows you to define, in which CCC groups the package");
                        sbPackage.AppendLine("; automatically should be inserted");
                        sbPackage.AppendLine("[Groups]");
                        sbPackage.AppendLine("");
                        sbPackage.AppendLine("[Status]");
                        // The status is written as given, except readyforqa in any case, which
                        // becomes Ready for QA.
                        if (lsShopColumbusStatus.ToLower() == "readyforqa")
                        {
                            lsShopColumbusStatus = "Ready for QA";
                        }
                        sbPackage.AppendLine("Status=" + lsShopColumbusStatus);
                        sbPackage.AppendLine("");
                        sbPackage.AppendLine("");

                        // In the placeholder table each value is padded with spaces to 32
                        // characters, so the ¦ columns line up; MyApp2001 (9 characters) gets 23
                        // spaces. A value longer than 32 characters makes Substring throw, and the
                        // catch keeps it unpadded, so that row's columns shift.
                        if (lsShopColumbusCaldarex == "enabled")
                        {
                            sbPackage.AppendLine("[PlaceHolders]");
                            sbPackage.AppendLine(";- PlaceHolders (replace in listed order) -----------------------------------------------------------------------------");
                            sbPackage.AppendLine(";  Description                 ¦ PlaceHolder                     ¦ Example");
                            sbPackage.AppendLine(";----------------------------------------------------------------------------------------------------------------------");

                            string lsMyPkgVariable = (lsProduct + lsVersion).Replace(" ", "").Replace(".", "") + lsPkgVersion;
                            // The prefix column shows lsPkgVariablePrefix, which replaces the
                            // derived value computed on the line above.
                            lsMyPkgVariable = lsPkgVariablePrefix;

                            try { lsMyPkgVariable = lsMyPkgVariable + "                                                                    ".Substring(0, 32 - lsMyPkgVariable.Length); } catch { }
                            sbPackage.AppendLine(";  Package Variable Präfix     ¦ " + lsMyPkgVariable + "¦ MSVisio2003Pro01, MSDirectAccess2012R2TEST01, EasyWare1Config01" + "\t" + "([Hersteller] SoftwareName MajorVersion [Config] [Edition] Paketversion)");

                            lsMyPkgVariable = lsProduct;
                            try { lsMyPkgVariable = lsMyPkgVariable + "                                                                    ".Substring(0, 32 - lsMyPkgVariable.Length); } catch { }
                            sbPackage.AppendLine(";  SoftwareName                ¦ " + lsMyPkgVariable + "¦ MS Visio, MS DirectAccess, EasyWare Config" + "\t\t\t\t\t\t\t\t" + "([Hersteller] SoftwareName [Config]) -> ohne MajorVersion ohne Paketversion, ohne Edition, mit Config.");

                            lsMyPkgVariable = lsPgmVariableInklVersion;


                            try { lsMyPkgVariable = lsMyPkgVariable + "                                                                    ".Substring(0, 32 - lsMyPkgVariable.Length); } catch { }
                            sbPackage.AppendLine(";  PGM Variable inkl. Version  ¦ " + lsMyPkgVariable + "¦ PgmMSVisio2003, PgmMSDirectAccess2012R2, PgmEasyWare1Config" + "\t" + "(Pgm[Hersteller]SoftwareName MajorVersion [Config])");

                            lsMyPkgVariable = lsPgmVariable;

                            try { lsMyPkgVariable = lsMyPkgVariable + "                                                                    ".Substring(0, 32 - lsMyPkgVariable.Length); } catch { }
                            sbPackage.AppendLine(";  PGM Variable                ¦ " + lsMyPkgVariable + "¦ PgmMSVisio, PgmMSDirectAccess, PgmEasyWareConfig" + "\t\t\t\t" + "(Pgm[Hersteller]SoftwareName [Config])");

                            // PGM Path shows the x64 install folder converted to target tokens, or
                            // the literal %_ProgramFiles32%\XXX when no folder is set.
                            lsMyPkgVariable = "%_ProgramFiles32%\\XXX";
                            if (lsMainInstallFolderx64 != "")
                            {
                                lsMyPkgVariable = ConvertWindowsVariablesToColumbus(lsMainInstallFolderx64);
                            }


                            try { lsMyPkgVariable = lsMyPkgVariable + "                                                                    ".Substring(0, 32 - lsMyPkgVariable.Length); } catch { }
                            sbPackage.AppendLine(";  PGM Path                    ¦ " + lsMyPkgVariable + "¦ %_ProgramFiles32%\\Microsoft Office\\Visio11");

                            lsMyPkgVariable = lsMainExeFile;

                            try { lsMyPkgVariable = lsMyPkgVariable + "                                                                    ".Substring(0, 32 - lsMyPkgVariable.Length); } catch { }
                            sbPackage.AppendLine(";  PGM Exe                     ¦ " + lsMyPkgVariable + "¦ VISIO.exe");

                            lsMyPkgVariable = lsReleaseName;

                            try { lsMyPkgVariable = lsMyPkgVariable + "                                                                    ".Substring(0, 32 - lsMyPkgVariable.Length); } catch { }
                            sbPackage.AppendLine(";  PGM Version                 ¦ " + lsMyPkgVariable + "¦ 11.0.8173.0, 2.0" + "\t\t\t\t\t\t\t\t\t\t\t\t" + "(immer numerische Version verwenden)");

                            lsMyPkgVariable = lsVersion;

                            try { lsMyPkgVariable = lsMyPkgVariable + "                                                                    ".Substring(0, 32 - lsMyPkgVariable.Length); } catch { }
                            sbPackage.AppendLine(";  PGM Major-Version           ¦ " + lsMyPkgVariable + "¦ 11, 2" + "\t\t\t\t\t\t\t\t\t\t\t\t\t\t" + "(immer numerische Version verwenden)");
                            sbPackage.AppendLine(";");
                            sbPackage.AppendLine(";----------------------------------------------------------------------------------------------------------------------");
                            sbPackage.AppendLine(";  Description                 ¦ PlaceHolder                     ¦ Replace with");
                            sbPackage.AppendLine(";----------------------------------------------------------------------------------------------------------------------");

                            // The description and identifier rows use the upper-cased friendly
                            // name, padded for the middle column and trimmed for the replacement
                            // column.
                            lsMyPkgVariable = lsPkgIdentifier + " " + lsManufacturer + " " + lsProduct + " " + lsVersion;
                            lsMyPkgVariable = lsMyPkgVariable.ToUpper();

                            try { lsMyPkgVariable = lsMyPkgVariable + "                                                                    ".Substring(0, 32 - lsMyPkgVariable.Length); } catch { }
                            sbPackage.AppendLine(";  Package Description         ¦ " + lsMyPkgVariable + "¦ " + lsMyPkgVariable.Trim());
                            sbPackage.AppendLine(";  Package Identifier          ¦ " + lsMyPkgVariable + "¦ " + lsMyPkgVariable.Trim());

                            lsMyPkgVariable = GetColumbusLanguage(lsLanguages);

                            try { lsMyPkgVariable = lsMyPkgVariable + "                                                                    ".Substring(0, 32 - lsMyPkgVariable.Length); } catch { }
                            sbPackage.AppendLine(";  Package Language            ¦ " + lsMyPkgVariable + "¦ " + lsMyPkgVariable.Trim());

                            lsMyPkgVariable = lsPkgVersion;

                            try { lsMyPkgVariable = lsMyPkgVariable + "                                                                    ".Substring(0, 32 - lsMyPkgVariable.Length); } catch { }
                            sbPackage.AppendLine(";  Package Version             ¦ " + lsMyPkgVariable + "¦ " + lsMyPkgVariable.Trim());

                            lsMyPkgVariable = "0";

                            try { lsMyPkgVariable = lsMyPkgVariable + "                                                                    ".Substring(0, 32 - lsMyPkgVariable.Length); } catch { }
                            sbPackage.AppendLine(";  Package Patch               ¦ " + lsMyPkgVariable + "¦ " + lsMyPkgVariable.Trim());

                            sbPackage.AppendLine(";");

                            sbPackage.AppendLine(";- QA PlaceHolders ----------------------------------------------------------------------------------------------------");
                            sbPackage.AppendLine(";  Description                 ¦ PlaceHolder                     ¦ Example");
                            sbPackage.AppendLine(";----------------------------------------------------------------------------------------------------------------------");
                            // The QA date is today's date in dd.MM.yyyy; the fixed spacing after
                            // it assumes that 10-character width.
                            sbPackage.AppendLine(";  QA Date                     ¦ " + System.DateTime.Now.ToString("dd.MM.yyyy") + "                      ¦ 24.09.2015");
                            sbPackage.AppendLine(";  QA Autor                    ¦ Fentatia                         ¦ Fentatia");
                            sbPackage.AppendLine(";  QA Firma                    ¦ Fentatia                         ¦ Fentatia");



                            sbPackage.AppendLine("");


                        }
                        sbPackage.AppendLine("");
                        sbPackage.AppendLine("");
                        sbPackage.AppendLine("[PackageStudio]");
                        sbPackage.AppendLine("Version=7.4.1.0");
                        // AutomatedActions follows the same exact enabled test as the header.
                        if (lsShopColumbusCaldarex == "enabled")
                        {
                            sbPackage.AppendLine("AutomatedActions=1");
                        }
                        else
                        {
                            sbPackage.AppendLine("AutomatedActions=0");
                        }

                        sbPackage.AppendLine("");
                    }
                    catch (Exception ex)
                    {
                        writeToLogFile("packageini" + ex.Message, false);
                    }
                    return sbPackage.ToString();
                case "snapshot":
                    // snapshot.ini carries fixed machine, user and domain values; none of the
                    // arguments affect it.
                    StringBuilder sbSnapshot = new StringBuilder();

                    sbSnapshot.AppendLine("[Options]");
                    sbSnapshot.AppendLine("Machine=WKSWINGDA1234");
                    sbSnapshot.AppendLine("User=Dummy");
                    sbSnapshot.AppendLine("LogonDomain=INTERNAL");
                    return sbSnapshot.ToString();
                default:
                    // CreateColumbusScripts sends maininstall to this branch. [ServerAdd] copies
                    // the Cache folder, package.ini and Cache\package.wms into the package cache
                    // and deletes machvars.wms. [ServerRemove] clears the Client and User cache
                    // folders.
                    StringBuilder sbColumbus = new StringBuilder();

                    //Package.WMS Header
                    sbColumbus.AppendLine("[Header]");
                    sbColumbus.AppendLine(";======================================================================");
                    sbColumbus.AppendLine("; (c) Copyright by fentatia");
                    sbColumbus.AppendLine(";======================================================================");
                    sbColumbus.AppendLine("; Description           : Delivery Script for Columbus Package: " + lsManufacturer + " " + lsProduct + " " + lsVersion + " " + lsReleaseName + " (" + GetColumbusLanguage(lsLanguages) + ")");
                    sbColumbus.AppendLine("; Filename              : Package.wms");
                    sbColumbus.AppendLine("; Creation              : " + System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                    sbColumbus.AppendLine("; Version               : 1.0");
                    sbColumbus.AppendLine("; Release               : " + lsReleaseName);
                    sbColumbus.AppendLine("; PM_Version            : GUI: 7.4.1.0, DLL: 1.1.0.6");
                    sbColumbus.AppendLine(";======================================================================");
                    sbColumbus.AppendLine("");
                    sbColumbus.AppendLine("");
                    sbColumbus.AppendLine("[ServerAdd]");
                    sbColumbus.AppendLine("");
                    sbColumbus.AppendLine(" Copy '%_PkgSource%\\Cache\\*.*' to '%_PkgCache%\\*.*' /Sub /Changed /-r");
                    sbColumbus.AppendLine(" Copy '%_PkgSource%\\package.ini' to '%_PkgCache%\\*.*'");
                    sbColumbus.AppendLine(" Copy '%_PkgSource%\\Cache\\package.wms' to '%_PkgCache%\\*.*'");
                    sbColumbus.AppendLine(" Delete '%_PkgCache%\\machvars.wms'");
                    sbColumbus.AppendLine(" ");
                    sbColumbus.AppendLine("; === System Reboot ===================================================");
                    sbColumbus.AppendLine("; System Reboot ONREBOOTOPERATIONS");
                    sbColumbus.AppendLine("");
                    sbColumbus.AppendLine("[ServerRemove]");
                    sbColumbus.AppendLine("");
                    sbColumbus.AppendLine("; ==== Clean the Cache ================================================");
                    sbColumbus.AppendLine("Rd '%_PkgCache%\\Client' /NoErrors");
                    sbColumbus.AppendLine("Rd '%_PkgCache%\\User' /NoErrors");
                    sbColumbus.AppendLine("Delete '%_PkgCache%\\machvars.wms'");
                    // Only an exact enabled value adds the deletion of the settings file, written
                    // with the literal #IDENTIFIER# text.
                    if (lsShopColumbusCaldarex == "enabled")
                    {
                        sbColumbus.AppendLine("Delete '%b_SettingsLoc%\\#IDENTIFIER#.cfg'");
                    }
                    sbColumbus.AppendLine("");

                    return sbColumbus.ToString();

            }
        }

        public static string CreateColumbusScriptsPlus2(string lsType, string lsDeployXML, string lsManufacturer, string lsProduct, string lsVersion, string lsReleaseName, string lsArchitectures, string lsLanguages, string lsMainInstallFolderx86, string lsMainInstallFolderx64, string lsMainExeFile, string lsDescription, string lsWebURL, DataTable loParameterTable, DataTable loPreReqTable, bool lbIsShop, string lsApplicationOwner, DateTime ldOrderDate)
        {
            if (lsType == "info" || lsType == "package" || lsType == "snapshot" || lsType == "maininstall")
            {
                return CreateColumbusScriptsAdditional(lsType, lsDeployXML, lsManufacturer, lsProduct, lsVersion, lsReleaseName, lsArchitectures, lsLanguages, lsMainInstallFolderx86, lsMainInstallFolderx64, lsMainExeFile, lsDescription, lsWebURL, loParameterTable, loPreReqTable, lbIsShop, lsApplicationOwner, ldOrderDate);
            }
            else
            {
                StringBuilder sbColumbus = new StringBuilder();

                //Package.WMS Header
                sbColumbus.AppendLine("[Header]");
                sbColumbus.AppendLine(";======================================================================");
                sbColumbus.AppendLine("; (c) Copyright by fentatia");
                sbColumbus.AppendLine(";======================================================================");
                sbColumbus.AppendLine("; Description           : Configuration Script for Columbus Package: " + lsManufacturer + " " + lsProduct + " " + lsVersion + " " + lsReleaseName + " (" + GetColumbusLanguage(lsLanguages) + ")");
                sbColumbus.AppendLine("; Filename              : Package.wms");
                sbColumbus.AppendLine("; Creation              : " + System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                sbColumbus.AppendLine("; Version               : 1.0");
                sbColumbus.AppendLine("; PM_Version            : GUI: 7.4.1.0, DLL: 1.1.0.6");
                sbColumbus.AppendLine(";======================================================================");
                sbColumbus.AppendLine("");

                //UserInstall
                sbColumbus.AppendLine("[UserAdd]");
                sbColumbus.AppendLine("");
                //ClientInstall
                sbColumbus.AppendLine("[ClientAdd]");
                sbColumbus.AppendLine(" Run 'Client\\Deliveries_Setup.exe TYPE=I' SHOW WAITDOWN Task:5 /NoErrors");
                sbColumbus.AppendLine("");
                //UserInstall
                sbColumbus.AppendLine("[UserRemove]");
                sbColumbus.AppendLine("");
                //ClientInstall
                sbColumbus.AppendLine("[ClientRemove]");
                sbColumbus.AppendLine(" Run 'Client\\Deliveries_Setup.exe TYPE=X' SHOW WAITDOWN Task:5 /NoErrors");
                sbColumbus.AppendLine("");

                return sbColumbus.ToString();
            }
        }
        /// <summary>
        /// Doubles every single quote, so App's Data becomes App''s Data. The script lines wrap
        /// their arguments in single quotes.
        /// </summary>
        private static string GetColumbusTextWithoutSpecialCharacters(string lsValue)
        {
            return lsValue.Replace("'", "''");
        }

        /// <summary>
        /// Maps a single two-letter code, compared case-insensitively, to DEU, FRA, ENU or ITA.
        /// Anything else, including a list such as DE,FR or an empty string, gives UNI.
        /// </summary>
        public static string GetColumbusLanguage(string lsLangauges)
        {
            //Columbus Language Possibilities
            //Values DEU, FRA, ENU, ITA, UNI
            string lsLanguage = "UNI";
            if (lsLangauges.ToUpper() == "DE") { lsLanguage = "DEU"; }
            if (lsLangauges.ToUpper() == "FR") { lsLanguage = "FRA"; }
            if (lsLangauges.ToUpper() == "EN") { lsLanguage = "ENU"; }
            if (lsLangauges.ToUpper() == "IT") { lsLanguage = "ITA"; }

            return lsLanguage;
        }

        /// <summary>
        /// Translates the action rows of loTable into script lines appended to loStringBuilder. For
        /// x86 packages it first disables 64-bit-only checks. It then removes check/endcheck pairs
        /// that only guard a file removal, and finally emits the remaining rows in ascending order.
        /// Check rows write a Goto to a label named from their conditionid, and the endcheck at the
        /// same level writes that label, so the lines in between are skipped when the check fails.
        /// Rows are disabled by setting conditionid to deleted, which changes the caller's table.
        /// </summary>
        public static void GetMyColumbusScript(ref StringBuilder loStringBuilder, ref System.Data.DataTable loTable, string lsColumbusLogic, string lsEnhancedFunctions, string lsFriendlyName, string lsArchitectures, string lsType)
        {
            // These counters number the MSI labels within one call: the first remove label is
            // EndMSIRemove, the second EndMSIRemove1, and so on, so several MSI steps in one
            // section never share a label.
            int iMSIEndRepair = 0;
            int iMSIEndRemove = 0;

            // A semicolon-separated list of conditionids to disable. A leading ! marks a condition
            // whose whole block, body included, is removed.
            string lsDeactivateElements = "";

            writeToLogFile("before x86 cleanup", false);
            // Dumps every row before any changes, so the log shows the table as received.
            foreach (DataRow r in loTable.Rows)
            {
                writeToLogFile(r["actiontype"].ToString() + "  :  " + r["order"].ToString() + "  :  " + r["level"].ToString() + "  :  " + r["command"].ToString() + "  :  " + r["path"].ToString() + "  :  " + r["param"].ToString() + "  :  " + r["condition"].ToString() + "  :  " + r["conditionid"].ToString(), false);
            }

            // This pruning runs only when the architecture string is exactly x86.
            if (lsArchitectures == "x86")
            {
                foreach (DataRow r in loTable.Rows)
                {
                    //search for 64-bit registry entries ->affect 64-bit OS
                    if (r["actiontype"].ToString().ToLower() == "checkregistry" && r["path"].ToString().ToLower().Contains("\\wow6432node\\"))
                    {
                        // A registry check under \wow6432node\ only applies to a 64-bit OS, so its
                        // check rows are disabled and the body rows stay, now unconditional.
                        lsDeactivateElements = lsDeactivateElements + r["conditionid"].ToString() + ";";
                    }

                    // search for 64-bit program files entries ->affect 64-bit OS
                    if (r["actiontype"].ToString().ToLower() == "checkfile" && r["path"].ToString().ToLower().Contains("%programfiles%\\"))
                    {
                        // A check on %programfiles%\ is dropped together with its block when
                        // another checkfile row tests the same path under %programfiles(x86)%. The
                        // path is lowercased before the lookup, and quotes are doubled for the
                        // Select filter. For example, %programfiles%\app\a.exe is dropped if
                        // %programfiles(x86)%\app\a.exe is also checked.
                        if (loTable.Select("actiontype='checkfile' and path='" + r["path"].ToString().ToLower().Replace("%programfiles%", "%programfiles(x86)%").Replace("'", "''") + "'").Length > 0)
                        {
                            lsDeactivateElements = lsDeactivateElements + "!" + r["conditionid"].ToString() + ";";
                        }
                    }
                }
                writeToLogFile("conditions to disable: " + lsDeactivateElements, false);

                //cleanup script
                try
                {
                    foreach (string lsCondition in lsDeactivateElements.Split(Convert.ToChar(";")))
                    {
                        if (lsCondition != "")
                        {
                            foreach (DataRow r in loTable.Rows)
                            {


                                // For ids without !, only the check and endcheck rows are
                                // disabled. An endcheck is kept while a checkregistry row with the
                                // same id is still live, which happens when the endcheck comes
                                // first in table order.
                                if (r["conditionid"].ToString() == lsCondition)
                                {
                                    if (r["actiontype"].ToString().ToLower() == "checkregistry")
                                    {
                                        r["conditionid"] = "deleted";
                                    }
                                    if (r["actiontype"].ToString().ToLower() == "checkfile")
                                    {
                                        r["conditionid"] = "deleted";
                                    }
                                    if (r["actiontype"].ToString().ToLower() == "checkarchitecture")
                                    {
                                        r["conditionid"] = "deleted";
                                    }
                                    if (r["actiontype"].ToString().ToLower() == "checkvariable")
                                    {
                                        r["conditionid"] = "deleted";
                                    }
                                    if (r["actiontype"].ToString().ToLower() == "endcheck")
                                    {
                                        writeToLogFile("getmycolumbusscript: looking if conditionid exists: actiontype = 'checkregistry' and conditionid = '" + r["conditionid"].ToString() + "'", false);
                                        if (loTable.Select("actiontype='checkregistry' and conditionid='" + r["conditionid"].ToString().Replace("'", "''") + "'").Length > 0)
                                        {
                                            writeToLogFile("skipping delete...", false);
                                        }
                                        else
                                        {
                                            writeToLogFile("result: 0", false);

                                            r["conditionid"] = "deleted";
                                        }
                                    }
                                }
                                // An id with ! disables every row of that condition, including the
                                // actions inside the block.
                                if ("!" + r["conditionid"].ToString() == lsCondition)
                                {
                                    r["conditionid"] = "deleted";
                                }
                            }
                        }
                    }
                }
                catch { }

            }
            //remove triangle checks (checkfile -> removefile -> endcheck) with 3 references
            string lsDeleteTriangles = "";
            // Triangle rule: when a live checkfile's conditionid has exactly three rows and one of
            // them is removefile, the checkfile and endcheck are disabled. The removefile is then
            // written unconditionally, and its Delete line carries /NoErrors anyway.
            foreach (DataRow r in loTable.Select("conditionid<>'deleted'", "[order] asc"))
            {
                if (r["actiontype"].ToString().ToLower() == "checkfile")
                {
                    if (loTable.Select("conditionid='" + r["conditionid"].ToString().Replace("'", "''") + "'").Length == 3)
                    {
                        //3 condition statements - checkfile -> removefile / addfolder -> endcheck

                        if (loTable.Select("conditionid='" + r["conditionid"].ToString().Replace("'", "''") + "' and [actiontype]='removefile'").Length > 0)
                        {
                            //triangle detected
                            foreach (DataRow r2 in loTable.Select("conditionid='" + r["conditionid"].ToString().Replace("'", "''") + "'"))
                            {
                                if (r2["actiontype"].ToString().ToLower() == "checkfile" || r2["actiontype"].ToString().ToLower() == "endcheck")
                                {
                                    lsDeleteTriangles = lsDeleteTriangles + r2["id"].ToString() + ";";
                                }
                            }
                        }
                    }
                }

            }
            // Disables the collected rows by matching their id column.
            foreach (string lsId in lsDeleteTriangles.Split(Convert.ToChar(";")))
            {
                foreach (DataRow r in loTable.Rows)
                {
                    if (r["id"].ToString() == lsId)
                    {
                        r["conditionid"] = "deleted";
                    }
                }
            }
            // Dumps the table again after pruning, including the rows now marked deleted.
            foreach (DataRow r in loTable.Select("", "[order] asc"))
            {
                writeToLogFile(r["actiontype"].ToString() + "  :  " + r["order"].ToString() + "  :  " + r["level"].ToString() + "  :  " + r["command"].ToString() + "  :  " + r["path"].ToString() + "  :  " + r["param"].ToString() + "  :  " + r["condition"].ToString() + "  :  " + r["conditionid"].ToString(), false);
            }

            // One label per nesting level, 0 to 9. A check row stores its label at its own level,
            // and the endcheck at that level writes it. A level outside that range makes the index
            // throw, and the exception is not caught here. Labels are not cleared after an
            // endcheck.
            string[] lsLevel =
            {
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                "",
                ""
            };


            // Live rows are emitted in ascending order of the order column; rows marked deleted
            // are skipped.
            foreach (DataRow r in loTable.Select("conditionid<>'deleted'", "[order] asc"))
            {
                writeToLogFile("actiontype colubus: " + r["actiontype"].ToString().ToLower(), false);
                switch (r["actiontype"].ToString().ToLower())
                {
                    case "launchprocess":
                    case "launchprocessnowait":
                        bool lbUserDependant = true;


                        // Quotes are stripped from the command. CheckIfInternalFile decides
                        // whether the command counts as a packaged file, which gets a path prefix
                        // and an exit-code check after the run.
                        string lsProcess = r["command"].ToString().Replace("\"", "");

                        lbUserDependant = CheckIfInternalFile(lsProcess);
                        if (lbUserDependant)
                        {
                            writeToLogFile("is internal, lsMyProcess is " + lsProcess, false);
                            // Packaged files outside programfiles get a prefix. In server mode, a
                            // command that does not start with % gets %_PkgSource%\Server\ when
                            // enhanced and %_PkgCache%\Server\ otherwise, so setup.exe in enhanced
                            // server mode becomes %_PkgSource%\Server\setup.exe. Cache mode always
                            // adds %_PkgCache%\, even to a command that starts with %.
                            if (!lsProcess.ToLower().Contains("programfiles"))
                            {
                                if (lsColumbusLogic == "server")
                                {
                                    if (!(lsProcess.StartsWith("%") || lsProcess.StartsWith("\"%")))
                                    {
                                        if (lsEnhancedFunctions == "true")
                                        {
                                            lsProcess = "%_PkgSource%\\Server\\" + lsProcess;
                                        }
                                        else
                                        {
                                            lsProcess = "%_PkgCache%\\Server\\" + lsProcess;
                                        }
                                    }
                                }
                                else
                                {
                                    lsProcess = "%_PkgCache%\\" + lsProcess;
                                }
                            }
                        }
                        else
                        {
                            writeToLogFile("is not internal, lsMyProcess is " + lsProcess, false);
                        }

                        // x86 packages redirect %ProgramFiles%\ (exact case) to
                        // %ProgramFiles(x86)%\, which the final conversion turns into
                        // %_ProgramFiles32%.
                        if (lsArchitectures == "x86")
                        {
                            writeToLogFile("patching x64", false);
                            writeToLogFile("lsMyProcess is " + lsProcess, false);
                            lsProcess = lsProcess.Replace("%ProgramFiles%\\", "%ProgramFiles(x86)%\\");
                        }

                        //replace params

                        string lsParams = "";
                        try
                        {
                            // Parameters are split on spaces and rejoined, each with a leading
                            // space. Outside server mode a token ending in .msp gets %_PkgCache%\
                            // in front, so /p patch.msp /qn becomes  /p %_PkgCache%\patch.msp /qn.
                            foreach (string lsParam in r["param"].ToString().Split(Convert.ToChar(" ")))
                            {
                                string lsParams2 = lsParam;

                                if (lsParams2.ToLower().EndsWith(".msp") && lsColumbusLogic != "server")
                                {
                                    lsParams2 = "%_PkgCache%\\" + lsParams2;
                                }
                                lsParams = lsParams + " " + lsParams2;
                            }
                        }
                        catch { }

                        // A .vbs command runs through cscript.exe with the quoted script path as
                        // its only argument; the row's parameters are replaced at this point.
                        if (lsProcess.ToLower().Contains(".vbs"))
                        {
                            lsParams = "\"" + lsProcess + "\"";
                            lsProcess = "cscript.exe";
                        }

                        // For icacls, the group names Users and Everyone in the arguments become
                        // %_GroupUsers%; the match is case-sensitive.
                        if (lsProcess.ToLower().Contains("icacls") || lsParams.ToLower().Contains("icacls"))
                        {
                            writeToLogFile("found icacls with params " + lsParams, false);
                            lsParams = lsParams.Replace("Users", "%_GroupUsers%");
                            lsParams = lsParams.Replace("Everyone", "%_GroupUsers%");
                        }

                        // The section word in the error message is uninstall for any lsType
                        // containing uninstall, including useruninstall.
                        string lsMySection = "install";
                        if (lsType.ToLower().Contains("uninstall"))
                        {
                            lsMySection = "uninstall";
                        }
                        // This comparison is exact-case, unlike the lowercased switch. Only
                        // launchprocess written in lowercase gets the SHOW WAITDOWN form; every
                        // other spelling is handled like launchprocessnowait.
                        if (r["actiontype"].ToString() == "launchprocess")
                        {
                            loStringBuilder.AppendLine(" Run '" + lsProcess + " " + lsParams + "' SHOW WAITDOWN Task:5 /NoErrors");
                        }
                        else
                        {
                            // For the nowait form, enhanced mode still writes HIDE WAITDOWN and
                            // quotes a command that starts with %. Without enhanced functions it
                            // writes SHOW without WAITDOWN.
                            if (lsEnhancedFunctions == "true")
                            {
                                if (lsProcess.StartsWith("%"))
                                {
                                    loStringBuilder.AppendLine(" Run '\"" + lsProcess + "\" " + lsParams + "' HIDE WAITDOWN Task:5");
                                }
                                else
                                {
                                    loStringBuilder.AppendLine(" Run '" + lsProcess + " " + lsParams + "' HIDE WAITDOWN Task:5");
                                }
                            }
                            else
                            {
                                loStringBuilder.AppendLine(" Run '" + lsProcess + " " + lsParams + "' SHOW Task:5 /NoErrors");
                            }

                        }

                        // Packaged commands get an exit-code check. 3010 triggers a reboot, and
                        // any other non-zero value ends the script with a message naming the
                        // section and lsFriendlyName.
                        if (lbUserDependant)
                        {
                            loStringBuilder.AppendLine(" If '%_ErrorlevelRun%'='3010' Then System Reboot");
                            loStringBuilder.AppendLine(" If Not '%_ErrorlevelRun%'='3010' Then If Not '%_ErrorlevelRun%'='0' Then Exit 'Error beim Ausführen des MSI-Paketes " + lsMySection + " (" + lsFriendlyName + "): %_ErrorlevelRun%'");
                        }


                        break;
                    case "combinedsection":
                        // Combined sections split x86 and x64 bodies with labels. start install
                        // x86 sends a 64-bit OS to :combinedinstallx64, and the x86 body follows.
                        // start install x64 sends a 32-bit OS to :combinedinstallx86 and places
                        // :combinedinstallx64, and the x64 body follows. end install x64 places
                        // :combinedinstallx86. The uninstall markers work the same way.
                        if (r["param"].ToString().Contains("start install x86"))
                        {
                            loStringBuilder.AppendLine("");
                            loStringBuilder.AppendLine(" If '%_64BitOS%' = '1' Then Goto combinedinstallx64");
                            loStringBuilder.AppendLine("");
                        }
                        if (r["param"].ToString().Contains("start install x64"))
                        {
                            loStringBuilder.AppendLine("");
                            loStringBuilder.AppendLine(" If '%_64BitOS%' = '0' Then Goto combinedinstallx86");
                            loStringBuilder.AppendLine("");
                            loStringBuilder.AppendLine(":combinedinstallx64");
                        }
                        if (r["param"].ToString().Contains("end install x64"))
                        {
                            loStringBuilder.AppendLine("");
                            loStringBuilder.AppendLine(":combinedinstallx86");
                        }
                        if (r["param"].ToString().Contains("start uninstall x86"))
                        {
                            loStringBuilder.AppendLine("");
                            loStringBuilder.AppendLine(" If '%_64BitOS%' = '1' Then Goto combineduninstallx64");
                            loStringBuilder.AppendLine("");
                        }
                        if (r["param"].ToString().Contains("start uninstall x64"))
                        {
                            loStringBuilder.AppendLine("");
                            loStringBuilder.AppendLine(" If '%_64BitOS%' = '0' Then Goto combineduninstallx86");
                            loStringBuilder.AppendLine("");
                            loStringBuilder.AppendLine("");
                            loStringBuilder.AppendLine(":combineduninstallx64");
                        }
                        if (r["param"].ToString().Contains("end uninstall x64"))
                        {
                            loStringBuilder.AppendLine("");
                            loStringBuilder.AppendLine(":combineduninstallx86");
                        }
                        break;
                    case "killprocess":
                        // Enhanced mode calls EndTaskKillTask.vbs and appends .exe, so the row
                        // holds the bare process name, for example notepad. Otherwise Taskkill /F
                        // /IM uses the command as given.
                        if (lsEnhancedFunctions == "true")
                        {
                            loStringBuilder.AppendLine(" Run 'cscript.exe \"%_PkgCache%\\Tools\\EndTaskKillTask.vbs\" \"" + r["command"].ToString().Replace("\"", "") + ".exe\"' Hide Waitdown Task:2 /System /NoErrors");
                        }
                        else
                        {
                            loStringBuilder.AppendLine(" Run 'Taskkill /F /IM " + r["command"].ToString().Replace("\"", "") + "' Hide Waitdown Task:10 /System /NoErrors");
                        }
                        break;
                    case "msiexec":
                        string lsProductID = "";
                        string lsProductMSI = "";
                        string lsTransformFile = "";
                        string lsLogFileName = "";
                        string lsMSILogType = "";
                        string lsIntProductID = "";
                        string lsIntParameters = "";

                        // GetMSIParameters fills the product code, MSI file, transform, extra
                        // parameters and log values from the row's param text.
                        GetMSIParameters(r["param"].ToString(), ref lsProductID, ref lsProductMSI, ref lsIntProductID, ref lsTransformFile, ref lsIntParameters, ref lsLogFileName, ref lsMSILogType);
                        bool lbMSI = false;
                        // /x in the lowercased command writes an uninstall guarded by the
                        // INSTALLED MSIPRODUCT test. The remove log goes into the package cache in
                        // server mode and under %b_Logs% in cache mode.
                        if (r["command"].ToString().ToLower().Contains("/x"))
                        {
                            //MSI-Operation Remove start

                            string lsMyEndMSIRemove = "EndMSIRemove";

                            if (iMSIEndRemove > 0)
                            {
                                lsMyEndMSIRemove = lsMyEndMSIRemove + iMSIEndRemove.ToString();
                            }


                            loStringBuilder.AppendLine("");
                            loStringBuilder.AppendLine("; ---------- MSI uninstall ----------");

                            loStringBuilder.AppendLine(" If Not INSTALLED 'MSIPRODUCT' '" + lsProductID + "' Then goto " + lsMyEndMSIRemove);

                            if (lsColumbusLogic == "server")
                            {
                                loStringBuilder.AppendLine(" Run 'msiexec /x " + lsProductID + " /qn /L*v \"%_PkgCache%\\MSI_%_PkgIdentifier%_%_PkgLanguage%_%_PkgVersion%_%_PkgPatchLevel%_Remove.Log\"' show waitdown task:30");

                            }
                            else
                            {
                                loStringBuilder.AppendLine(" Run 'msiexec /x " + lsProductID + " /qn /L*v \"%b_Logs%\\Col_%_PkgIdentifier%_remove.Log\"' show waitdown task:30");
                            }


                            loStringBuilder.AppendLine(" If '%_ErrorLevelRun%' = '3010' Then System Reboot");
                            loStringBuilder.AppendLine(" If Not '%_ErrorlevelRun%'='3010' Then If Not '%_ErrorlevelRun%'='0' Then Exit 'Error beim Deinstallieren des Paketes (" + lsFriendlyName + "): %_ErrorlevelRun%'");
                            loStringBuilder.AppendLine(":" + lsMyEndMSIRemove);
                            //cleanup for log files
                            if (lsColumbusLogic == "server")
                            {
                                loStringBuilder.AppendLine(" Delete '%_PkgCache%\\MSI_%_PkgIdentifier%_%_PkgLanguage%_%_PkgVersion%_%_PkgPatchLevel%_*.Log' /NoErrors");
                            }

                            //MSI-Operation Remove end
                            iMSIEndRemove = iMSIEndRemove + 1;

                            lbMSI = true;
                        }

                        // /fu writes a per-user repair. Enhanced mode takes the MSI from the
                        // Server folder of the package source and logs per user into the package
                        // cache; otherwise the MSI name is used as given and logs go under
                        // %b_Logs%. A command containing both /x and /fu gets both blocks.
                        if (r["command"].ToString().ToLower().Contains("/fu"))
                        {
                            //MSI-Operation UserRepair start

                            string lsMyEndMSIRepair = "EndMSIRepair";

                            if (iMSIEndRepair > 0)
                            {
                                lsMyEndMSIRepair = lsMyEndMSIRepair + iMSIEndRepair.ToString();
                            }

                            loStringBuilder.AppendLine("; ---------- MSI user repair ----------");

                            loStringBuilder.AppendLine("If Not INSTALLED 'MSIPRODUCT' '" + lsProductID + "' Then Goto " + lsMyEndMSIRepair);
                            if (lsEnhancedFunctions == "true")
                            {
                                loStringBuilder.AppendLine(" Run 'msiexec /fu \"%_PkgSource%\\Server\\" + lsProductMSI + "\" /qn /L*v+ \"%_PkgCache%\\MSI_%_PkgIdentifier%_%_PkgLanguage%_%_PkgVersion%_%_PkgPatchLevel%_UserRepair_%_User%.Log\"' show waitdown task:10");
                            }
                            else
                            {
                                loStringBuilder.AppendLine(" Run 'msiexec /fu \"" + lsProductMSI + "\" /qn /L*v+ \"%b_Logs%\\Col_%_PkgIdentifier%_userrepair_%_User%.Log\"' show waitdown task:30");
                            }

                            loStringBuilder.AppendLine(" If '%_ErrorLevelRun%' = '3010' Then System Reboot");
                            loStringBuilder.AppendLine(" If Not '%_ErrorlevelRun%'='3010' Then If Not '%_ErrorlevelRun%'='0' Then Exit 'Error während der MSI Installation (" + lsFriendlyName + "): %_ErrorlevelRun%'");
                            loStringBuilder.AppendLine(":" + lsMyEndMSIRepair + "");
                            iMSIEndRepair = iMSIEndRepair + 1;

                            lbMSI = true;
                        }
                        // Neither /x nor /fu means install. A transform, when set, is appended as
                        // TRANSFORMS=..., with %_PkgCache%\ in front in cache mode.
                        if (lbMSI == false)
                        {
                            //MSI-Operation Install Start
                            if (lsColumbusLogic == "server")
                            {
                                string lsLaParameters = lsIntParameters;
                                writeToLogFile("laparameters is: " + lsLaParameters, false);
                                if (lsTransformFile != "")
                                {
                                    lsLaParameters = lsLaParameters + " TRANSFORMS=\"" + lsTransformFile + "\"";
                                }
                                // Enhanced server mode repairs an installed product with /Foumsv
                                // and otherwise installs with /i, both from %_PkgSource%\Server,
                                // then checks the exit code. The plain server form uses the
                                // script's own MSI command with ACTION=INSTALL instead.
                                if (lsEnhancedFunctions == "true")
                                {
                                    loStringBuilder.AppendLine(" If Installed 'MSIPRODUCT' '" + lsProductID + "' Then Run 'msiexec /Foumsv \"%_PkgSource%\\Server\\" + lsProductMSI + "\" " + lsLaParameters.Trim() + " /norestart /qn /L*v+ \"%_PkgCache%\\MSI_%_PkgIdentifier%_%_PkgLanguage%_%_PkgVersion%_%_PkgPatchLevel%_Repair.Log\"' show waitdown task:30");
                                    loStringBuilder.AppendLine(" If Not Installed 'MSIPRODUCT' '" + lsProductID + "' Then Run 'msiexec /i \"%_PkgSource%\\Server\\" + lsProductMSI + "\" " + lsLaParameters.Trim() + " /qn /L*v \"%_PkgCache%\\MSI_%_PkgIdentifier%_%_PkgLanguage%_%_PkgVersion%_%_PkgPatchLevel%_Install.Log\"' show waitdown task:30");
                                    loStringBuilder.AppendLine(" If '%_ErrorLevelRun%' = '3010' Then System Reboot");
                                    loStringBuilder.AppendLine(" If Not '%_ErrorlevelRun%'='3010' Then If Not '%_ErrorlevelRun%'='0' Then Exit 'Error während der MSI Installation (" + lsFriendlyName + "): %_ErrorlevelRun%'");
                                }
                                else
                                {
                                    loStringBuilder.AppendLine(" MSI '%_PkgSource%\\Server\\" + lsProductMSI + "' 'ACTION=\"INSTALL\" " + lsLaParameters.Trim() + "' /LOG:\"%_PkgCache%\\%_PkgIdentifier%-INSTALL.log\" /NONE");
                                }
                            }
                            else
                            {
                                string lsLaParameters = lsIntParameters;
                                writeToLogFile("laparameters is: " + lsLaParameters, false);
                                if (lsTransformFile != "")
                                {
                                    lsLaParameters = lsLaParameters + " TRANSFORMS=\"%_PkgCache%\\" + lsTransformFile + "\"";
                                }
                                loStringBuilder.AppendLine(" MSI '%_PkgCache%\\" + lsProductMSI + "' 'ACTION=\"INSTALL\" " + lsLaParameters + "' /LOG:\"%b_Logs%\\Col_%_PkgIdentifier%_install.log\" /NONE");
                            }
                            //MSI-Operation Install end



                        }
                        break;
                    case "copyfile":
                        // copyfile: a source that starts with % after trimming is copied as is.
                        // Other sources are taken from the package source, under Server in server
                        // mode. Quotes are removed from both paths.
                        if (lsColumbusLogic == "server")
                        {
                            if (r["command"].ToString().Trim().StartsWith("%"))
                            {
                                loStringBuilder.AppendLine(" Copy '" + r["command"].ToString().Replace("\"", "") + "' To '" + r["param"].ToString().Replace("\"", "") + "' /changed");
                            }
                            else
                            {

                                loStringBuilder.AppendLine(" Copy '%_PkgSource%\\Server\\" + r["command"].ToString().Replace("\"", "") + "' To '" + r["param"].ToString().Replace("\"", "") + "' /changed");
                            }
                        }
                        else
                        {
                            if (r["command"].ToString().Trim().StartsWith("%"))
                            {
                                loStringBuilder.AppendLine(" Copy '" + r["command"].ToString().Replace("\"", "") + "' To '" + r["param"].ToString().Replace("\"", "") + "' /changed");
                            }
                            else
                            {
                                loStringBuilder.AppendLine(" Copy '%_PkgSource%\\" + r["command"].ToString().Replace("\"", "") + "' To '" + r["param"].ToString().Replace("\"", "") + "' /changed");
                            }
                        }
                        break;
                    case "addfolder":
                        // addfolder writes one MD line with quotes removed; the path is not
                        // converted here, only later in the whole-script conversion.
                        loStringBuilder.AppendLine(" MD '" + r["command"].ToString().Replace("\"", "") + "' /NoErrors");

                        break;
                    case "removeshortcuts":
                        // removeshortcuts with an empty param writes nothing. Otherwise
                        // MoveShortcuts.exe cleans the named file from the common Start Menu.
                        if (r["param"].ToString() != "")
                        {
                            loStringBuilder.AppendLine(" Run '\"%_PkgCache%\\Tools\\MoveShortcuts.exe\" action=cleanup" + " path=\"%ProgramData%\\Microsoft\\Windows\\Start Menu\"" + " filename=\"" + r["param"].ToString() + "\"' Hide Waitdown Task:2 /System /NoErrors");
                        }

                        break;
                    case "expandfolder":

                        // expandfolder and copyfolder follow the copyfile rule for sources but
                        // test the untrimmed command for %. EXPAND targets param\*, and the folder
                        // copy uses \*.* on both sides with /sub.
                        if (lsColumbusLogic == "server")
                        {
                            if (r["command"].ToString().StartsWith("%"))
                            {
                                loStringBuilder.AppendLine(" EXPAND '" + r["command"].ToString().Replace("\"", "") + "' TO '" + r["param"].ToString().Replace("\"", "") + "\\*' /Changed");
                            }
                            else
                            {
                                loStringBuilder.AppendLine(" EXPAND '%_PkgSource%\\Server\\" + r["command"].ToString().Replace("\"", "") + "' To '" + r["param"].ToString().Replace("\"", "") + "\\*' /Changed");
                            }
                        }
                        else
                        {
                            if (r["command"].ToString().StartsWith("%"))
                            {
                                loStringBuilder.AppendLine(" EXPAND '" + r["command"].ToString().Replace("\"", "") + "' TO '" + r["param"].ToString().Replace("\"", "") + "\\*' /Changed");
                            }
                            else
                            {
                                loStringBuilder.AppendLine(" EXPAND '%_PkgSource%\\" + r["command"].ToString().Replace("\"", "") + "' To '" + r["param"].ToString().Replace("\"", "") + "\\*' /Changed");
                            }
                        }
                        break;
                    case "copyfolder":

                        if (lsColumbusLogic == "server")
                        {
                            if (r["command"].ToString().StartsWith("%"))
                            {
                                loStringBuilder.AppendLine(" Copy '" + r["command"].ToString().Replace("\"", "") + "\\*.*' To '" + r["param"].ToString().Replace("\"", "") + "\\*.*' /sub /changed");
                            }
                            else
                            {
                                loStringBuilder.AppendLine(" Copy '%_PkgSource%\\Server\\" + r["command"].ToString().Replace("\"", "") + "\\*.*' To '" + r["param"].ToString().Replace("\"", "") + "\\*.*' /sub /changed");
                            }
                        }
                        else
                        {
                            if (r["command"].ToString().StartsWith("%"))
                            {
                                loStringBuilder.AppendLine(" Copy '" + r["command"].ToString().Replace("\"", "") + "\\*.*' To '" + r["param"].ToString().Replace("\"", "") + "\\*.*' /sub /changed");
                            }
                            else
                            {
                                loStringBuilder.AppendLine(" Copy '%_PkgSource%\\" + r["command"].ToString().Replace("\"", "") + "\\*.*' To '" + r["param"].ToString().Replace("\"", "") + "\\*.*' /sub /changed");
                            }
                        }

                        break;
                    case "addregkey":

                        // addregkey parses the command as HIVE\path|name and the param as
                        // TYPE|value. Command HKCU\Software\Wow6432Node\App|Mode with param
                        // REG_SZ|1 gives Register32 'HKey_Current_User' 'Software\App' 'Mode' '1'
                        // 'REG_SZ'.
                        string lsHKey = "HKey_Local_Machine";
                        string lsRegPath = r["command"].ToString();
                        string lsRegKey = "";
                        string lsRegValueType = "";
                        string lsRegValue = "";

                        try
                        {
                            lsRegPath = lsRegPath.Substring(lsRegPath.IndexOf("\\") + 1);
                        }
                        catch { }

                        try
                        {
                            // Without a pipe, IndexOf returns -1, Substring throws and the catch
                            // keeps the whole path. The value name then stays empty because index
                            // 1 does not exist.
                            lsRegPath = lsRegPath.Substring(0, lsRegPath.IndexOf(Convert.ToChar("|")));
                        }
                        catch { }


                        try
                        {
                            // WOW6432Node is removed in two spellings, so the written path is
                            // always the native one.
                            lsRegPath = lsRegPath.Replace("WOW6432Node\\", "");
                            lsRegPath = lsRegPath.Replace("Wow6432Node\\", "");
                        }
                        catch { }

                        try
                        {
                            lsRegKey = r["command"].ToString().Split(Convert.ToChar("|"))[1];
                        }
                        catch { }



                        // The hive defaults to HKey_Local_Machine; prefixes HKCU, HKU and HKCR, in
                        // any case, override it.
                        if (r["command"].ToString().ToUpper().StartsWith("HKCU"))
                        {
                            lsHKey = "HKey_Current_User";
                        }
                        if (r["command"].ToString().ToUpper().StartsWith("HKU"))
                        {
                            lsHKey = "HKey_Users";
                        }
                        if (r["command"].ToString().ToUpper().StartsWith("HKCR"))
                        {
                            lsHKey = "HKey_Classes_Root";
                        }

                        try
                        {
                            lsRegValue = r["param"].ToString().Split(Convert.ToChar("|"))[1];
                        }
                        catch { }
                        try
                        {
                            lsRegValueType = r["param"].ToString().Split(Convert.ToChar("|"))[0];
                        }
                        catch { }

                        // REG_BINARY values are written as H# followed by the upper-cased value.
                        if (lsRegValueType == "REG_BINARY")
                        {
                            lsRegValue = "H#" + lsRegValue.ToUpper();
                        }


                        if (lsType != "")
                        {
                            // For the (default) name only the hive and the path are written, with
                            // no value or type.
                            if (lsRegKey == "(default)")
                            {
                                loStringBuilder.AppendLine(" Register32 '" + lsHKey + "' '" + lsRegPath + "'");
                            }
                            else
                            {
                                loStringBuilder.AppendLine(" Register32 '" + lsHKey + "' '" + lsRegPath + "' '" + lsRegKey + "' '" + lsRegValue + "' '" + lsRegValueType + "'");
                            }
                        }
                        break;
                    case "removeregkey":
                        // removeregkey parses the command the same way and writes {nil} as the
                        // value. An empty or (default) name also writes {nil} as the name. The
                        // hive names here use upper-case spelling.
                        string lsHKeyRemove = "HKEY_LOCAL_MACHINE";
                        string lsRegPathRemove = r["command"].ToString();
                        string lsRegKeyRemove = "";

                        try
                        {
                            lsRegPathRemove = lsRegPathRemove.Substring(lsRegPathRemove.IndexOf("\\") + 1);
                        }
                        catch { }

                        try
                        {
                            lsRegPathRemove = lsRegPathRemove.Substring(0, lsRegPathRemove.IndexOf(Convert.ToChar("|")));
                        }
                        catch { }

                        try
                        {
                            lsRegPathRemove = lsRegPathRemove.Replace("WOW6432Node\\", "");
                            lsRegPathRemove = lsRegPathRemove.Replace("Wow6432Node\\", "");
                        }
                        catch { }

                        try
                        {
                            lsRegKeyRemove = r["command"].ToString().Split(Convert.ToChar("|"))[1];
                        }
                        catch { }



                        if (r["command"].ToString().ToUpper().StartsWith("HKCU"))
                        {
                            lsHKeyRemove = "HKEY_CURRENT_USER";
                        }
                        if (r["command"].ToString().ToUpper().StartsWith("HKU"))
                        {
                            lsHKeyRemove = "HKEY_USERS";
                        }
                        if (r["command"].ToString().ToUpper().StartsWith("HKCR"))
                        {
                            lsHKeyRemove = "HKEY_CLASSES_ROOT";
                        }


                        if (lsHKeyRemove != "")
                        {
                            switch (lsRegKeyRemove)
                            {
                                case "(default)":
                                case "":
                                    loStringBuilder.AppendLine(" Register32 '" + lsHKeyRemove + "' '" + lsRegPathRemove + "' '{nil}' '{nil}' 'REG_SZ'");
                                    break;
                                default:
                                    loStringBuilder.AppendLine(" Register32 '" + lsHKeyRemove + "' '" + lsRegPathRemove + "' '" + lsRegKeyRemove + "' '{nil}' 'REG_SZ'");
                                    break;
                            }
                        }
                        break;

                    case "removefolder":
                        string lsFolderRemove = r["command"].ToString();
                        // Single quotes in the path are doubled so the quoted argument stays
                        // intact.
                        lsFolderRemove = GetColumbusTextWithoutSpecialCharacters(lsFolderRemove);

                        loStringBuilder.AppendLine(" RD '" + lsFolderRemove + "' /NoErrors");
                        break;
                    case "removefile":
                        string lsFileRemove = r["command"].ToString();
                        lsFileRemove = GetColumbusTextWithoutSpecialCharacters(lsFileRemove);

                        loStringBuilder.AppendLine(" Delete '" + lsFileRemove + "' /NoErrors");
                        break;
                    case "addshortcut":
                        string lsShortcutAdd = "";
                        try
                        {
                            lsShortcutAdd = r["command"].ToString();
                            lsShortcutAdd = GetColumbusTextWithoutSpecialCharacters(lsShortcutAdd);
                        }
                        catch { }

                        // addshortcut: the command is the shortcut file. A param with pipes holds
                        // path|target|icon|icon number|working dir|index; a missing trailing field
                        // stays empty, and the icon number stays 0. Without a pipe the param is
                        // written as the second argument as is.
                        if (r["param"].ToString().Contains("|"))
                        {
                            string lsPathShortcut = "";
                            string lsTargetShortcut = "";
                            string lsIconShortcut = "";
                            string lsIconNumber = "0";
                            string lsWorkingDirShortcut = "";
                            string lsIndexShortcut = "";

                            try
                            {
                                lsPathShortcut = r["param"].ToString().Split(Convert.ToChar("|"))[0];
                                lsPathShortcut = GetColumbusTextWithoutSpecialCharacters(lsPathShortcut);
                            }
                            catch { }

                            try
                            {
                                lsTargetShortcut = r["param"].ToString().Split(Convert.ToChar("|"))[1];
                                lsTargetShortcut = GetColumbusTextWithoutSpecialCharacters(lsTargetShortcut);

                            }
                            catch { }

                            try
                            {
                                lsIconShortcut = r["param"].ToString().Split(Convert.ToChar("|"))[2];
                                lsIconShortcut = GetColumbusTextWithoutSpecialCharacters(lsIconShortcut);

                            }
                            catch { }

                            try
                            {
                                lsIconNumber = r["param"].ToString().Split(Convert.ToChar("|"))[3];
                            }
                            catch { }

                            try
                            {
                                lsWorkingDirShortcut = r["param"].ToString().Split(Convert.ToChar("|"))[4];
                                lsWorkingDirShortcut = GetColumbusTextWithoutSpecialCharacters(lsWorkingDirShortcut);

                            }
                            catch { }
                            try
                            {
                                lsIndexShortcut = r["param"].ToString().Split(Convert.ToChar("|"))[5];
                                lsIndexShortcut = GetColumbusTextWithoutSpecialCharacters(lsIndexShortcut);

                            }
                            catch { }
                            writeToLogFile("lsIconPath=" + lsIconShortcut, false);
                            // A relative icon path is taken from the client folder of the package
                            // cache.
                            if (!lsIconShortcut.StartsWith("%") && lsIconShortcut != "")
                            {
                                lsIconShortcut = "%_PkgCache%\\Client\\" + lsIconShortcut;
                            }

                            // When an index is given, the path is quoted if it is not already and
                            // written as "path",index, and the icon gets ,number only when it is
                            // set. Without an index the icon is always written with ,number, so no
                            // icon gives ,0.
                            if (lsIndexShortcut != "")
                            {

                                if (!lsPathShortcut.StartsWith("\""))
                                {
                                    lsPathShortcut = "\"" + lsPathShortcut.Trim() + "\"";
                                }

                                if (lsIconShortcut != "")
                                {
                                    loStringBuilder.AppendLine(" Shortcut '" + lsShortcutAdd + "' '" + lsPathShortcut + "," + lsIndexShortcut + "' '" + lsTargetShortcut + "' '" + lsIconShortcut + "," + lsIconNumber + "' '" + lsWorkingDirShortcut + "' /NoErrors");
                                }
                                else
                                {
                                    loStringBuilder.AppendLine(" Shortcut '" + lsShortcutAdd + "' '" + lsPathShortcut + "," + lsIndexShortcut + "' '" + lsTargetShortcut + "' '" + lsIconShortcut + "' '" + lsWorkingDirShortcut + "' /NoErrors");
                                }
                            }
                            else
                            {
                                loStringBuilder.AppendLine(" Shortcut '" + lsShortcutAdd + "' '" + lsPathShortcut + "' '" + lsTargetShortcut + "' '" + lsIconShortcut + "," + lsIconNumber + "' '" + lsWorkingDirShortcut + "' /NoErrors");
                            }
                        }
                        else
                        {
                            loStringBuilder.AppendLine(" Shortcut '" + lsShortcutAdd + "' '" + r["param"].ToString() + "' /NoErrors");
                        }
                        break;
                    case "sleep":

                        // sleep: the param is in seconds, with a default of 30 when it is not an
                        // integer. Wait takes milliseconds, so 5 becomes Wait 5000 and an invalid
                        // value becomes Wait 30000.
                        int lsSleepDelay = 30;
                        try
                        {
                            lsSleepDelay = Convert.ToInt32(r["param"].ToString());
                        }
                        catch { }

                        //delay in millisecs in target
                        lsSleepDelay = lsSleepDelay * 1000;
                        loStringBuilder.AppendLine(" Wait " + lsSleepDelay.ToString());

                        break;
                    case "writeini":
                        // writeini: the param is section|key|file and the command is the value.
                        // Rows without a pipe write nothing, and a missing file field leaves 0.
                        if (r["param"].ToString().Contains("|"))
                        {
                            string lsIniSection = "";
                            string lsIniKey = "";
                            string lsIniFile = "0";
                            string lsIniValue = r["command"].ToString();

                            try
                            {
                                lsIniSection = r["param"].ToString().Split(Convert.ToChar("|"))[0];
                            }
                            catch { }

                            try
                            {
                                lsIniKey = r["param"].ToString().Split(Convert.ToChar("|"))[1];
                            }
                            catch { }

                            try
                            {
                                lsIniFile = r["param"].ToString().Split(Convert.ToChar("|"))[2];
                            }
                            catch { }
                            loStringBuilder.AppendLine(" Iniwrite '" + lsIniSection + "' '" + lsIniKey + "' '" + lsIniFile + "' '" + lsIniValue + "' /NoErrors");
                        }
                        break;
                    case "addtext":
                        string lsTextAdd = r["param"].ToString();

                        // Any Icons\ in the new text points to the client icon folder of the
                        // package cache, so Icons\app.ico becomes
                        // %_PkgCache%\Client\Icons\app.ico; replacetext does the same.
                        if (lsTextAdd.Contains("Icons\\"))
                        {
                            lsTextAdd = lsTextAdd.Replace("Icons\\", "%_PkgCache%\\Client\\Icons\\");
                        }
                        loStringBuilder.AppendLine(" Textfile '" + r["command"].ToString() + "' '" + lsTextAdd + "' /Add /NoErrors");
                        break;

                    case "removetext":
                        // Split never returns an empty array, so this branch runs, and only the
                        // part before the first pipe is removed as a line.
                        if (r["param"].ToString().Split(Convert.ToChar("|")).Length != 0)
                        {
                            loStringBuilder.AppendLine(" Textfile '" + r["command"].ToString() + "' '" + r["param"].ToString().Split(Convert.ToChar("|"))[0] + "' /DeleteLine /NoErrors");
                        }
                        else
                        {
                            loStringBuilder.AppendLine(" Textfile '" + r["command"].ToString() + "' '" + r["param"].ToString() + "' /DeleteLine /NoErrors");
                        }
                        break;

                    case "replacetext":
                        // replacetext: the param is search|replacement, and a missing part stays
                        // empty.
                        string lsTextReplaceSearch = "";
                        string lsTextReplaceReplace = "";
                        try
                        {
                            lsTextReplaceSearch = r["param"].ToString().Split(Convert.ToChar("|"))[0];
                        }
                        catch { }
                        try
                        {
                            lsTextReplaceReplace = r["param"].ToString().Split(Convert.ToChar("|"))[1];
                        }
                        catch { }
                        if (lsTextReplaceReplace.Contains("Icons\\"))
                        {
                            lsTextReplaceReplace = lsTextReplaceReplace.Replace("Icons\\", "%_PkgCache%\\Client\\Icons\\");
                        }
                        loStringBuilder.AppendLine(" Textfile '" + r["command"].ToString() + "' '" + lsTextReplaceSearch + "' '" + lsTextReplaceReplace + "' /Replace /NoErrors");
                        break;
                    case "addfilepermission":
                        // The command is the path and the first param field is the permission. The
                        // icacls call grants %_GroupUsers% that permission with object and
                        // container inheritance, across subfolders. Path %_ProgramFiles32%\App
                        // with M gives icacls.exe "%_ProgramFiles32%\App" /grant
                        // "%_GroupUsers%":(OI)(CI)M /Q /T /C.
                        string lsPath = "";
                        string lsPermission = "";
                        string lsInherit = "";
                        string lsClearPermissions = "";
                        string lsForceAccount = "";
                        try
                        {
                            lsPath = r["command"].ToString();
                        }
                        catch { }
                        try
                        {
                            lsPermission = r["param"].ToString().Split(Convert.ToChar("|"))[0];
                        }
                        catch { }
                        try
                        {
                            lsInherit = r["param"].ToString().Split(Convert.ToChar("|"))[1];
                        }
                        catch { }
                        try
                        {
                            lsClearPermissions = r["param"].ToString().Split(Convert.ToChar("|"))[2];
                        }
                        catch { }
                        try
                        {
                            lsForceAccount = r["param"].ToString().Split(Convert.ToChar("|"))[3];
                        }
                        catch { }

                        String lsCommandVerbose = " Run 'icacls.exe \"" + lsPath + "\" /grant \"%_GroupUsers%\":(OI)(CI)" + lsPermission + " /Q /T /C' HIDE WAITDOWN Task:5";

                        loStringBuilder.AppendLine(lsCommandVerbose);
                        break;
                    case "removefilepermission":
                        string lsIcaPath = "";
                        try
                        {
                            lsIcaPath = r["path"].ToString().Split(Convert.ToChar("|"))[0];
                        }
                        catch { }
                        string lsIcaPermission = "";
                        try
                        {
                            lsIcaPermission = r["param"].ToString().Split(Convert.ToChar("|"))[1];
                        }
                        catch { }
                        string lsIcaInherit = "";
                        try
                        {
                            lsIcaInherit = r["param"].ToString().Split(Convert.ToChar("|"))[2];
                        }
                        catch { }
                        string lsIcaClearPermissions = "";
                        try
                        {
                            lsIcaClearPermissions = r["param"].ToString().Split(Convert.ToChar("|"))[3];
                        }
                        catch { }
                        break;
                    //CHECKS:
                    case "checkregistry":
                        // Reads a registry value into a_label and skips the block when the result
                        // does not fit the condition. The hive prefix and its backslash are
                        // removed, and HKLM is the default. Path HKLM\SOFTWARE\Wow6432Node\App
                        // with conditionid ab-12 gives label registry_AB12, a 64-bit-OS guard, and
                        // a RegRead64 of SOFTWARE\App with value name DisplayName.
                        bool lbWOW64 = false;
                        string lsMyRegValue = r["path"].ToString();
                        string lsHKey11 = "HKey_Local_Machine";
                        string lsRegKeyId = "";
                        try
                        {
                            lsRegKeyId = r["param"].ToString();
                        }
                        catch { }

                        if (lsRegKeyId == "")
                        {
                            lsRegKeyId = "DisplayName";
                        }

                        if (lsMyRegValue.ToUpper().StartsWith("HKLM")) { lsMyRegValue = lsMyRegValue.Substring(5); }
                        if (lsMyRegValue.ToUpper().StartsWith("HKCU"))
                        {
                            lsMyRegValue = lsMyRegValue.Substring(5);
                            lsHKey11 = "HKey_Current_User";
                        }
                        if (lsMyRegValue.ToUpper().StartsWith("HKCR"))
                        {
                            lsMyRegValue = lsMyRegValue.Substring(5);
                            lsHKey11 = "HKey_Classes_Root";
                        }

                        lsLevel[Convert.ToUInt32(r["level"])] = "registry_" + r["conditionid"].ToString().Replace("-", "").ToUpper();
                        string lsRegMethod = "RegRead";
                        writeToLogFile("checkregistry condition: " + r["condition"].ToString(), false);

                        if (lsMyRegValue.ToLower().Contains("wow6432node"))
                        {
                            lbWOW64 = true;
                            lsRegMethod = "RegRead64";
                            lsMyRegValue = lsMyRegValue.Replace("wow6432node\\", "");
                            lsMyRegValue = lsMyRegValue.Replace("WOW6432Node\\", "");
                            lsMyRegValue = lsMyRegValue.Replace("Wow6432Node\\", "");
                        }

                        if (lbWOW64 == true)
                        {
                            loStringBuilder.AppendLine(" If '%_64BitOS%' = '0' Then Goto " + lsLevel[Convert.ToUInt32(r["level"])]);
                        }

                        // exists skips the block when the read value is empty; any other condition
                        // skips it when the value is set.
                        if (r["condition"].ToString().ToLower() == "exists")
                        {
                            loStringBuilder.AppendLine(" " + lsRegMethod + " '" + lsHKey11 + "' '" + lsMyRegValue + "' '" + lsRegKeyId + "' 'a_" + lsLevel[Convert.ToInt32(r["level"])] + "' /Script /Immediate");
                            loStringBuilder.AppendLine(" If '%a_" + lsLevel[Convert.ToInt32(r["level"])] + "%'='' Then Goto " + lsLevel[Convert.ToInt32(r["level"])]);
                        }
                        else
                        {
                            loStringBuilder.AppendLine(" " + lsRegMethod + " '" + lsHKey11 + "' '" + lsMyRegValue + "' '" + lsRegKeyId + "' 'a_" + lsLevel[Convert.ToInt32(r["level"])] + "' /Script /Immediate");
                            loStringBuilder.AppendLine(" If Not '%a_" + lsLevel[Convert.ToInt32(r["level"])] + "%'='' Then Goto " + lsLevel[Convert.ToInt32(r["level"])]);
                        }

                        break;
                    case "checkfile":
                        // checkfile: a path without % is taken relative to %_PkgSource%\Server, in
                        // cache mode too. exists skips the block when the file is missing, and any
                        // other condition skips it when the file is present.
                        string lsMyFilePath = r["path"].ToString();

                        lsLevel[Convert.ToUInt32(r["level"])] = "file_" + r["conditionid"].ToString().Replace("-", "").ToUpper();
                        writeToLogFile("checkfile condition: " + r["condition"].ToString(), false);

                        if (!lsMyFilePath.ToString().Contains("%"))
                        {
                            lsMyFilePath = "%_PkgSource%\\Server\\" + lsMyFilePath;
                        }

                        if (r["condition"].ToString().ToLower() == "exists")
                        {
                            loStringBuilder.AppendLine(" If Not File '" + lsMyFilePath + "' Then Goto " + lsLevel[Convert.ToUInt32(r["level"])]);
                        }
                        else
                        {
                            loStringBuilder.AppendLine(" If File '" + lsMyFilePath + "' Then Goto " + lsLevel[Convert.ToUInt32(r["level"])]);
                        }
                        break;
                    case "checkvariable":
                        string lsVariableValue = r["param"].ToString();

                        // checkvariable: exists requires %command% to equal the param, and any
                        // other condition requires it to differ. Command Mode with param 1 gives
                        // If Not '%Mode%' = '1' Then Goto var_<ID>.
                        lsLevel[Convert.ToUInt32(r["level"])] = "var_" + r["conditionid"].ToString().Replace("-", "").ToUpper();
                        writeToLogFile("checkvariable condition: " + r["condition"].ToString(), false);


                        if (r["condition"].ToString().ToLower() == "exists")
                        {
                            loStringBuilder.AppendLine(" If Not '%" + r["command"].ToString() + "%' = '" + lsVariableValue + "' Then Goto " + lsLevel[Convert.ToUInt32(r["level"])]);
                        }
                        else
                        {
                            loStringBuilder.AppendLine(" If '%" + r["command"].ToString() + "%' = '" + lsVariableValue + "' Then Goto " + lsLevel[Convert.ToUInt32(r["level"])]);
                        }

                        break;
                    case "checkarchitecture":
                        // checkarchitecture x86 skips the block on a 64-bit OS and x64 skips it on
                        // a 32-bit OS. Other values write nothing and leave the level's label
                        // unchanged.
                        switch (r["condition"].ToString().ToLower())
                        {
                            case "x86":
                                lsLevel[Convert.ToInt32(r["level"])] = "architecture_x64_" + r["conditionid"].ToString().Replace("-", "").ToUpper();
                                loStringBuilder.AppendLine(" If '%_64BitOS%' = '1' Then Goto " + lsLevel[Convert.ToUInt32(r["level"])]);
                                break;
                            case "x64":
                                lsLevel[Convert.ToInt32(r["level"])] = "architecture_x86_" + r["conditionid"].ToString().Replace("-", "").ToUpper();
                                loStringBuilder.AppendLine(" If '%_64BitOS%' = '0' Then Goto " + lsLevel[Convert.ToUInt32(r["level"])]);
                                break;
                            default:
                                break;
                        }
                        break;
                    case "endcheck":
                        // endcheck writes its level's label once. If the builder already contains
                        // that label nothing is added, so a second endcheck at the same level does
                        // not duplicate it. The Contains test scans the whole builder each time.
                        if (lsLevel[Convert.ToInt32(r["level"])] != "")
                        {
                            if (!loStringBuilder.ToString().Contains(":" + lsLevel[Convert.ToInt32(r["level"])]))
                            {
                                loStringBuilder.AppendLine("");
                                loStringBuilder.AppendLine(":" + lsLevel[Convert.ToInt32(r["level"])]);
                            }
                        }
                        break;
                    default:
                        break;
                }
            }

        }
        /// <summary>
        /// Rewrites Windows environment variables into target tokens in a fixed order.
        /// %ProgramFiles% and %ProgramFiles(x86)% become %_ProgramFiles32%, and %ProgramFiles(x64)%
        /// becomes %_ProgramFiles64%. Longer paths are replaced before the variables they start
        /// with, and most later steps are case-insensitive regex replacements. Several steps are
        /// wrapped in try blocks that keep the previous text on failure.
        /// </summary>
        public static string ConvertWindowsVariablesToColumbus(string lsLine)
        {
            string lsReturn = lsLine;

            // These plain Replace calls catch only the two spellings shown; other casings reach
            // the regex steps below.
            lsReturn = lsReturn.Replace("%ProgramFiles(x86)%", "%_ProgramFiles32%");
            lsReturn = lsReturn.Replace("%programfiles(x86)%", "%_ProgramFiles32%");

            lsReturn = lsReturn.Replace("%ProgramFiles(x64)%", "%_ProgramFiles64%");
            lsReturn = lsReturn.Replace("%programfiles(x64)%", "%_ProgramFiles64%");

            lsReturn = lsReturn.Replace("%ProgramFiles%", "%_ProgramFiles32%");
            lsReturn = lsReturn.Replace("%programfiles%", "%_ProgramFiles32%");



            try
            {
                lsReturn = System.Text.RegularExpressions.Regex.Replace(
                            lsReturn,
                            "%AppData%\\\\Microsoft\\\\Windows\\\\Start Menu",
                            "%_CommonStartMenu%",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch { }

            try
            {
                // The ...\Start Menu\Programs pattern has to run before ...\Start Menu for the
                // same variable; otherwise the shorter pattern would match first and leave
                // \Programs behind. Both pairs for ALLUSERSPROFILE and ProgramData follow that
                // order.
                lsReturn = System.Text.RegularExpressions.Regex.Replace(
                        lsReturn,
                        "%ALLUSERSPROFILE%\\\\Microsoft\\\\Windows\\\\Start Menu\\\\Programs",
                        "%_CommonPrograms%",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch { }

            try
            {
                lsReturn = System.Text.RegularExpressions.Regex.Replace(
                    lsReturn,
                    "%ALLUSERSPROFILE%\\\\Microsoft\\\\Windows\\\\Start Menu",
                    "%_CommonStartMenu%",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch { }

            try
            {
                lsReturn = System.Text.RegularExpressions.Regex.Replace(
                        lsReturn,
                        "%ProgramData%\\\\Microsoft\\\\Windows\\\\Start Menu\\\\Programs",
                        "%_CommonPrograms%",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch { }

            try
            {
                lsReturn = System.Text.RegularExpressions.Regex.Replace(
                    lsReturn,
                    "%ProgramData%\\\\Microsoft\\\\Windows\\\\Start Menu",
                    "%_CommonStartMenu%",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch { }


            lsReturn = System.Text.RegularExpressions.Regex.Replace(
                lsReturn,
                "%ProgramFiles(x86)%",
                "%_ProgramFiles32%",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            lsReturn = System.Text.RegularExpressions.Regex.Replace(
                lsReturn,
                "%ProgramFiles%",
                "%_ProgramFiles64%",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            lsReturn = System.Text.RegularExpressions.Regex.Replace(
                lsReturn,
                "%ProgramFiles%",
                "%_ProgramFile2%",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // SysWOW64 under %WINDIR% is converted before %WINDIR% itself, because after that
            // replacement this pattern can no longer match.
            lsReturn = lsReturn.Replace("%WINDIR%\\SysWOW64", "%_WindowsSystem32%");

            lsReturn = System.Text.RegularExpressions.Regex.Replace(
                                    lsReturn,
                                    "%WINDIR%\\SysWOW64",
                                    "%_WindowsSystem32%",
                                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            lsReturn = System.Text.RegularExpressions.Regex.Replace(
                                    lsReturn,
                                    "%WINDIR%",
                                    "%_Windows%",
                                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // %USERPROFILE% in any case becomes %_UserProfile%.
            lsReturn = System.Text.RegularExpressions.Regex.Replace(
                                    lsReturn,
                                    "%USERPROFILE%",
                                    "%_UserProfile%",
                                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // %APPDATA% becomes %_LocalApplicationData%, after the AppData start-menu pattern
            // above has had its chance.
            lsReturn = System.Text.RegularExpressions.Regex.Replace(
                lsReturn,
                "%APPDATA%",
                "%_LocalApplicationData%",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            try
            {
                lsReturn = System.Text.RegularExpressions.Regex.Replace(
                    lsReturn,
                    "%ProgramFiles(x86)%\\\\Common Files",
                    "%_CommonFiles%",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch { }

            // %ProgramData% becomes %_AllUsersProfile% only after the start-menu patterns that
            // begin with %ProgramData% have run.
            lsReturn = System.Text.RegularExpressions.Regex.Replace(
                lsReturn,
                "%ProgramData%",
                "%_AllUsersProfile%",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            lsReturn = System.Text.RegularExpressions.Regex.Replace(
                lsReturn,
                "%Public%\\\\Desktop%",
                "%_CommonDesktop%",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            try
            {
                lsReturn = System.Text.RegularExpressions.Regex.Replace(
                    lsReturn,
                    "%AppData%\\\\Microsoft\\\\Windows\\\\Start Menu\\\\Programs",
                    "%_CommonPrograms%",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch { }

            try
            {
                lsReturn = System.Text.RegularExpressions.Regex.Replace(
                    lsReturn,
                    "%_AllUsersProfile%\\\\Microsoft\\\\Windows\\Start Menu\\\\Programs",
                    "%_CommonStartMenu%",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch { }

            return lsReturn;
        }


        /// <summary>
        /// Maps target tokens back to Windows variables with plain case-sensitive Replace and
        /// strips the %_PkgCache%\ and %_PkgSource%\ prefixes. Every token ends with %, so no token
        /// matches inside another and the order of these calls does not matter. The mapping is not
        /// an exact inverse: %ProgramFiles%\App goes forward to %_ProgramFiles32%\App and comes
        /// back as %ProgramFiles(x86)%\App.
        /// </summary>
        public static string ConvertColumbusVariablesToWindows(string lsLine)
        {
            string lsReturn = lsLine;

            lsReturn = lsReturn.Replace("%_CommonPrograms%", "%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs");
            lsReturn = lsReturn.Replace("%_CommonStartMenu%", "%ProgramData%\\Microsoft\\Windows\\Start Menu");

            lsReturn = lsReturn.Replace("%_CommonStartup%", "%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\\Startup");

            // Only a prefix followed by a backslash is stripped, so %_PkgCache%\Client\a.ico
            // becomes the relative Client\a.ico.
            lsReturn = lsReturn.Replace("%_PkgCache%\\", "");
            lsReturn = lsReturn.Replace("%_PkgSource%\\", "");

            lsReturn = lsReturn.Replace("%_ProgramFiles32%", "%ProgramFiles(x86)%");
            lsReturn = lsReturn.Replace("%_ProgramFiles64%", "%ProgramFiles%");
            lsReturn = lsReturn.Replace("%_ProgramFiles%", "%ProgramFiles(x86)%");
            lsReturn = lsReturn.Replace("%_CommonApplicationData%", "%ProgramData%");
            lsReturn = lsReturn.Replace("%_AllUsersProfile%", "%ProgramData%");

            lsReturn = lsReturn.Replace("%_Machine%", "%COMPUTERNAME%");

            lsReturn = lsReturn.Replace("%_CommonDesktop%", "%PUBLIC%\\Desktop");

            lsReturn = lsReturn.Replace("%_Windows%", "%WINDIR%");
            // All three system-folder tokens map to %WINDIR%\System32.
            lsReturn = lsReturn.Replace("%_WindowsSystem32%", "%WINDIR%\\System32");
            lsReturn = lsReturn.Replace("%_WindowsSystem64%", "%WINDIR%\\System32");
            lsReturn = lsReturn.Replace("%_WindowsSystem%", "%WINDIR%\\System32");

            lsReturn = lsReturn.Replace("%_SystemDrive%", "%SystemDrive%");

            lsReturn = lsReturn.Replace("%_Temp%", "%TEMP%");

            lsReturn = lsReturn.Replace("%_CommonDocuments%", "%PUBLIC%\\Documents");
            try
            {
                lsReturn = lsReturn.Replace("%_CommonFiles%", "%ProgramFiles(x86)%\\Common Files");
            }
            catch { }
            try
            {
                lsReturn = lsReturn.Replace("%_CommonFiles32%", "%ProgramFiles(x86)%\\Common Files");
            }
            catch { }
            lsReturn = lsReturn.Replace("%_CommonFiles64%", "%ProgramFiles%\\Common Files");
            lsReturn = lsReturn.Replace("%_DeviceFiles%", "%WINDIR%\\Inf");
            lsReturn = lsReturn.Replace("%_Fonts%", "%WINDIR%\\Fonts");


            return lsReturn;
        }

        /// <summary>
        /// Returns the text between the first lsStart and the next lsEnd after it. An empty line,
        /// or a line without such a pair, gives an empty string. For &lt;type&gt;msi&lt;/type&gt;
        /// with &lt;type&gt; and &lt;/type&gt;, the start matches at 0, k jumps to 6, the end
        /// matches at 9, and Substring(6, 3) returns msi.
        /// </summary>
        public static string FindBetween(string lsLine, string lsStart, string lsEnd)
        {
            int k = 0;
            int startat = 0;
            string lsReturn = "";
            bool lbFound = false;
            if (lsLine.Length > 0)
            {
                do
                {
                    if (lsLine.Substring(k, lsStart.Length) == lsStart && !lbFound)
                    {
                        startat = k;
                        lbFound = true;
                        // After the start marker, k points at the first content character and the
                        // end test runs at that same k, so empty content such as <type></type>
                        // returns an empty string at once.
                        k = k + lsStart.Length;
                    }

                    // An end marker found before any start marker is ignored, and scanning
                    // continues.
                    if (lsLine.Substring(k, lsEnd.Length) == lsEnd)
                    {
                        if (lbFound)
                        {
                            lsReturn = lsLine.Substring(startat + lsStart.Length, k - startat - lsStart.Length);
                            break;
                        }
                        else
                        {
                            lbFound = false;
                        }
                    }

                    k = k + 1;
                }
                while (k < lsLine.Length - lsStart.Length);
            }
            return lsReturn;
        }
    }
}
