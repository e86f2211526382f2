/*
 * Builds a deployment package folder around a PowerShell deployment toolkit. Payload files go into
 * a Files subfolder and toolkit files from a template zip go beside them. The toolkit's config XML
 * and Deploy-Application.ps1 are then regenerated from package data. CopyDeploymentFiles relies on
 * InternalPath, which PrepareInternalPath sets, and on NextFastPackage for paths and package
 * fields. The template text captured from the zip passes through CreateAppDeployScripts, which
 * rewrites it line by line and, at marker comments, inserts PowerShell that
 * GetMyAppDeploymentPSScript builds from install, userinstall and uninstall action tables parsed
 * from the package's deployment XML.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Drawing;

using System.Windows.Forms;
using System.IO;
using System.IO.Compression;

using System.Net.Http;

using System.Web.Script.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;


using Microsoft.Win32;
using System.Xml.Serialization;


using System.Linq;
using System.Web;


using ZetaLongPaths;

using System.Data;
using Ionic.Zip;

namespace elements
{
    /// <summary>
    /// Overrides the clsNextDeployment hooks for the toolkit-based package type. Its only state of
    /// its own is the inherited InternalPath, which PrepareInternalPath sets and
    /// CopyDeploymentFiles appends to NextFastPackage.DeployPath. All other input comes from the
    /// name/value parameter table passed to each hook and from NextFastPackage.
    /// </summary>
    public class clsNextDeploymentAppDeploy: clsNextDeployment
    {

        //ApplicationPageScriptPath
        public override void PrepareInternalPath(DataTable loParameterTable)
        {

            // The parameter table is ignored; the payload subfolder is always "/Files". It is
            // concatenated without a separator, so a DeployPath of "C:\pkg" gives "C:\pkg/Files"
            // for both the directory creation and the payload copy.
            InternalPath = "/Files";
        }


        /// <summary>
        /// Runs in four stages: copy the payload into DeployPath plus InternalPath; read the shop
        /// parameters; unpack the toolkit template into DeployPath while keeping the text of its
        /// config XML and deployment script; regenerate and overwrite both files through
        /// CreateAppDeployScripts. The two rewrites depend on the texts captured during unpacking,
        /// so the unpacking must come first.
        /// </summary>
        public override void CopyDeploymentFiles(DataTable loParameterTable)
        {
            clsNextDeployment.writeToLogFile("appdeploy: deploypath is " + NextFastPackage.DeployPath + this.InternalPath, false);

            // The payload directory is created only when DeployPath is non-empty, and any
            // exception is swallowed. An existing folder or a failed creation is therefore not
            // reported, and CopyFolder below runs either way.
            if (NextFastPackage.DeployPath != "")
            {
                try
                {
                    ZlpIOHelper.CreateDirectory(NextFastPackage.DeployPath + this.InternalPath);
                }
                catch
                {
                }
            }

            // The built payload (FinalZipPath) lands under the Files subfolder. The toolkit files
            // unpacked below go to the DeployPath root, so the generated script and the payload
            // end up side by side with the payload one level down.
            clsNextDeployment.CopyFolder(NextFastPackage.FinalZipPath, NextFastPackage.DeployPath + this.InternalPath);

            // Each value stays empty when the table has no row with the matching name. An empty
            // shopappdeployversion keeps the default template name chosen below.
            string lsShopDownloadName = "";
            string lsShopPackageType = "";
            string lsReleaseId = "";
            string lsShopAppDeployVersion = "";

            // Names are lowercased before the switch, so matching ignores case. When a name
            // repeats, the last row wins. A null row becomes a null switch key and falls through
            // to default. Of the values read here, lsReleaseId, lsShopDownloadName,
            // lsShopPackageType and lsShopAppDeployVersion are the ones passed on to the later
            // steps.
            foreach (DataRow lrwParameter in loParameterTable.Rows)
            {
                switch (lrwParameter != null ? lrwParameter["name"].ToString().ToLower() : null)
                {
                    case "clientid":
                        string lsPackageClientId = lrwParameter["value"].ToString();
                        break;
                    case "releaseid":
                        lsReleaseId = lrwParameter["value"].ToString();
                        break;
                    case "shopdeployment":
                        string lsShopDeployment = lrwParameter["value"].ToString();
                        break;
                    case "shopdownloadname":
                        lsShopDownloadName = lrwParameter["value"].ToString();
                        break;
                    case "packagetypeid":
                        lsShopPackageType = lrwParameter["value"].ToString();
                        break;
                    case "releasecomment":
                        string lsReleaseCommentDe = lrwParameter["value"].ToString();
                        break;
                    case "shoppackageformat":
                        string liArchivFormat = lrwParameter["value"].ToString();
                        break;
                    case "shopappdeployversion":
                        lsShopAppDeployVersion = lrwParameter["value"].ToString();
                        break;
                    case "shopdeploymentalternate":
                        string lsShopDeploymentAlternate = lrwParameter["value"].ToString();
                        break;
                    default:
                        break;
                }
            }

            //TEMPLATE
            string lsTemplateName = "PSAppDeployToolkit_v3.8.4.zip";

            // Any non-empty version selects "PSAppDeployToolkit_v" + version + ".zip", so "3.9.0"
            // gives "PSAppDeployToolkit_v3.9.0.zip" and "custom" gives
            // "PSAppDeployToolkit_vcustom.zip". Only an empty value keeps the built-in default
            // name.
            if (lsShopAppDeployVersion == "custom")
            {
                lsTemplateName = "PSAppDeployToolkit_v" + lsShopAppDeployVersion + ".zip";
            }
            else if (lsShopAppDeployVersion != "")
            {
                lsTemplateName = "PSAppDeployToolkit_v" + lsShopAppDeployVersion + ".zip";
            }
            // The template file is looked up in the inherited DeploymentTemplatePath folder,
            // joined with a backslash.
            string lsAppTemplateFile = DeploymentTemplatePath + "\\"+ lsTemplateName;

            writeToLogFile("appdeploy: tempfile is " + lsAppTemplateFile, false);

            // These hold the raw template texts of the config XML and the deployment script. They
            // stay empty if the template zip is missing or lacks those entries.
            // CreateAppDeployScripts then produces minimal output: a blank line plus the closing
            // config tag for the XML, and a single blank line for the script.
            string lsAppDeployDeploymentContent = "";
            string lsAppDeployConfigContent = "";

            // A missing template is not an error. Nothing is unpacked, but both regenerated files
            // are still written afterwards from the empty texts.
            if (System.IO.File.Exists(lsAppTemplateFile))
            {
                // Ionic.Zip reads the archive, and the using block disposes it after all entries
                // have been processed.
                using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(lsAppTemplateFile))
                {
                    foreach (ZipEntry e in zip)
                    {
                        writeToLogFile("appdeploy: parsing file " + e.FileName, false);

                        // Each entry is extracted fully into memory. The stream is rewound because
                        // CopyTo writes from the current position. ToArray, used for the captured
                        // texts, returns the whole buffer whatever the position, so the same
                        // stream serves both the disk copy and the text capture.
                        MemoryStream ms = new MemoryStream();

                        e.Extract(ms);

                        ms.Seek(0, SeekOrigin.Begin);

                        writeToLogFile("appdeploy: add file appdeploy: " + e.FileName, false);

                        // Only entries whose path contains "Toolkit/" are unpacked; all others are
                        // skipped.
                        if (e.FileName.Contains("Toolkit/"))
                        {
                            writeToLogFile("appdeploy: this is not ending with appdeploytoolkitbanner.png or appdeploytoolkitextensions.ps1", false);
                            string lsFileName = e.FileName;

                            // The prefix length is cut from the front, which assumes the entry
                            // path begins with "Toolkit/". For example,
                            // "Toolkit/AppDeployToolkit/AppDeployToolkitMain.ps1" becomes
                            // "AppDeployToolkit/AppDeployToolkitMain.ps1", so the Toolkit folder's
                            // contents land directly in DeployPath.
                            lsFileName = lsFileName.Substring("Toolkit/".Length);

                            writeToLogFile("appdeploy: entry: " + lsFileName, false);

                            // The entry for the "Toolkit/" folder itself strips to an empty name
                            // and is skipped here.
                            if (lsFileName != "")
                            {
                                try
                                {
                                    // The parent folder is created before the FileStream opens,
                                    // because FileMode.Create does not create missing directories.
                                    // Failures here are swallowed and show up, at most, as a
                                    // failed write below.
                                    writeToLogFile("appdeploy: creating directory " + Path.GetDirectoryName(NextFastPackage.DeployPath + "\\" + lsFileName), false);
                                    ZlpIOHelper.CreateDirectory(Path.GetDirectoryName(NextFastPackage.DeployPath + "\\" + lsFileName));
                                }
                                catch
                                {
                                }
                                try
                                {
                                    // FileMode.Create overwrites a file that already exists. Any
                                    // exception from opening or writing is swallowed, and the loop
                                    // moves on to the next entry.
                                    using (System.IO.FileStream fileStream = new System.IO.FileStream(NextFastPackage.DeployPath +"\\"+ lsFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                                    {
                                        ms.CopyTo(fileStream);
                                    }
                                }
                                catch
                                {

                                }

                                // The match uses the lowercased full entry path, so any folder
                                // depth and any capitalisation count. If several entries match,
                                // the last one read supplies the config template text. The bytes
                                // are decoded as UTF-8, matching the UTF-8 encoding used when the
                                // config is written back.
                                if (e.FileName.ToLower().EndsWith("appdeploytoolkitconfig.xml"))
                                {
                                    try
                                    {
                                        writeToLogFile("configx: " + NextFastPackage.DeployPath + "\\" + lsFileName, false);

                                        UTF8Encoding encoding = new UTF8Encoding(false);
                                        lsAppDeployConfigContent = encoding.GetString(ms.ToArray());
                                    }
                                    catch
                                    {
                                    }
                                }
                                // The script text is decoded with code page 1252, the same code
                                // page used when the regenerated script is written. Single-byte
                                // characters therefore survive the round trip unchanged.
                                if (e.FileName.ToLower().EndsWith("deploy-application.ps1"))
                                {
                                    lsAppDeployDeploymentContent = System.Text.Encoding.GetEncoding(1252).GetString(ms.ToArray());
                                    writeToLogFile(lsAppDeployDeploymentContent, false);
                                }
                            }
                        }
                    }
                }
            }

            writeToLogFile("lsAppDeployConfigContent: "+ lsAppDeployConfigContent, false);

            writeToLogFile("creating config", false);
            // With type "appdeploytoolkitconfig", CreateAppDeployScripts rewrites only the
            // captured XML text, using the shop* values it reads from loParameterTable. The
            // package fields passed alongside matter only for the other output types.
            string lsDeployConfigXMLContent = CreateAppDeployScripts(NextFastPackage.DeployAsString, lsAppDeployConfigContent, "appdeploytoolkitconfig", NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.ReleaseName, lsShopPackageType, NextFastPackage.ArchitectureAsString, NextFastPackage.UninstallKey, lsShopDownloadName, loParameterTable, lsReleaseId, NextFastPackage.DescriptionEN, NextFastPackage.MainInstallFolderx86, NextFastPackage.MainInstallFolderx64, NextFastPackage.MainInstallExe, NextFastPackage.RealLanguages3, false);

            try
            {
                // Only the string literal has its slashes turned into backslashes, because member
                // access binds tighter than "+". DeployPath is left as it is. The delete failing,
                // for example because the file is absent, is ignored.
                ZlpIOHelper.DeleteFile(NextFastPackage.DeployPath + "/AppDeployToolkit/AppDeployToolkitConfig.xml".Replace("/", @"\"));
            }
            catch
            {
            }
            try
            {
                // The file is written as UTF-8 without a byte order mark. A write failure is
                // logged rather than thrown, so the script generation below still runs.
                ZlpIOHelper.WriteAllText(NextFastPackage.DeployPath + "/AppDeployToolkit/AppDeployToolkitConfig.xml".Replace("/", @"\"), lsDeployConfigXMLContent, new System.Text.UTF8Encoding(false));
            }
            catch
            {
                writeToLogFile("error writing to " + NextFastPackage.DeployPath + "/AppDeployToolkit/AppDeployToolkitConfig.xml".Replace("/", @"\"), false);
            }

            writeToLogFile("creating script", false);
            // The script text gets the same package fields. lbAppDeployMustCreatePackageXML is
            // false, so the app vendor, name, version, language, revision and architecture lines
            // in the template are replaced.
            string lsDeployPS1Content = CreateAppDeployScripts(NextFastPackage.DeployAsString, lsAppDeployDeploymentContent, "deployps1", NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version, NextFastPackage.ReleaseName, lsShopPackageType, NextFastPackage.ArchitectureAsString, NextFastPackage.UninstallKey, lsShopDownloadName, loParameterTable, lsReleaseId, NextFastPackage.DescriptionEN, NextFastPackage.MainInstallFolderx86, NextFastPackage.MainInstallFolderx64, NextFastPackage.MainInstallExe, NextFastPackage.RealLanguages3, false);

            try
            {
                // The old script is deleted first so the freshly generated bytes replace it
                // completely. A delete failure is ignored.
                ZlpIOHelper.DeleteFile(NextFastPackage.DeployPath + "/Deploy-Application.ps1".Replace("/", @"\"));
            }
            catch
            {
            }

            // The script is encoded with code page 1252 to match how the template was read.
            // Characters outside that code page do not survive unchanged.
            byte[] bytes = System.Text.Encoding.GetEncoding(1252).GetBytes(lsDeployPS1Content);
            // This write has no try/catch, so an IO failure here propagates to the caller, unlike
            // the config write above.
            ZlpIOHelper.WriteAllBytes(NextFastPackage.DeployPath + "/Deploy-Application.ps1", bytes);
        }

        /// <summary>
        /// Scans the parameter rows for the name "deliveriesplus", matched case-insensitively after
        /// ToLower, with a null-row guard like the one in CopyDeploymentFiles.
        /// </summary>
        public override void AddDeploymentFiles(DataTable loParameterTable)
        {

            foreach (DataRow lrwParameter in loParameterTable.Rows)
            {
                switch (lrwParameter != null ? lrwParameter["name"].ToString().ToLower() : null)
                {
                    case "deliveriesplus":
                        string lsTracesPlusPath =  lrwParameter["value"].ToString();
                        break;

                }
            }
        }

        /// <summary>
        /// Returns text chosen by lsType. "packagexml" builds a fixed XML skeleton.
        /// "appdeploytoolkitconfig" rewrites the config template line by line. "deployps1" rewrites
        /// the deployment script and splices in generated PowerShell. Any other type returns an
        /// empty string. lsDeployXML is parsed into the install, userinstall and uninstall tables
        /// that the script branch renders through GetMyAppDeploymentPSScript.
        /// </summary>
        private string CreateAppDeployScripts(string lsDeployXML, string lsDeployScriptContent, string lsType, string lsManufacturer, string lsProduct, string lsVersion, string lsReleaseName, string lsPackageTypeId, string lsArchitectures, string lsUninstallKey, string lsDownloadName, DataTable loParameterTable, string lsReleaseId, string lsDescription, string lsMainInstallFolderx86, string lsMainInstallFolderx64, string lsMainExe, string lsRealLanguage, bool lbAppDeployMustCreatePackageXML)
        {
            // This revision string is used for $appRevision unless a parameter supplies one. All
            // shop values default to empty, which leaves the matching template lines untouched.
            string lsShopRevision = "1234567";
            string lsShopProcess = "";
            string lsShopAppDeployEndMessage = "";
            string lsShopAppDeployMSIInstallParams = "";
            string lsShopAppDeployMSISilentParams = "";
            string lsShopAppDeployMSIUninstallParams = "";
            string lsShopAppDeployLogStyle = "";
            string lsShopAppDeployDynamicRunningProcessEvaluation = "";

            // Matching uses Contains on the lowercased name, not equality. Any name holding the
            // key as a substring matches, for example "xrevisionnumber". Every test runs for every
            // row, and later rows overwrite earlier values.
            foreach (DataRow lrwParameter in loParameterTable.Rows)
            {
                if (lrwParameter[@"name"].ToString().ToLower().Contains("revisionnumber"))
                {
                    lsShopRevision = lrwParameter["value"].ToString();
                }
                if (lrwParameter[@"name"].ToString().ToLower().Contains("productowner"))
                {
                }
                if (lrwParameter[@"name"].ToString().ToLower().Contains("packagetype"))
                {
                }
                if (lrwParameter[@"name"].ToString().ToLower().Contains("shopprocess"))
                {
                    lsShopProcess = lrwParameter["value"].ToString();
                }

                if (lrwParameter[@"name"].ToString().ToLower().Contains("shopappdeployendmessage"))
                {
                    lsShopAppDeployEndMessage = lrwParameter["value"].ToString();
                }
                if (lrwParameter[@"name"].ToString().ToLower().Contains("shopappdeploymsiinstallparams"))
                {
                    lsShopAppDeployMSIInstallParams = lrwParameter["value"].ToString();
                }
                if (lrwParameter[@"name"].ToString().ToLower().Contains("shopappdeploymsisilentparams"))
                {
                    lsShopAppDeployMSISilentParams = lrwParameter["value"].ToString();
                }
                if (lrwParameter[@"name"].ToString().ToLower().Contains("shopappdeploymsiuninstallparams"))
                {
                    lsShopAppDeployMSIUninstallParams = lrwParameter["value"].ToString();
                }
                if (lrwParameter[@"name"].ToString().ToLower().Contains("shopappdeploylogstyle"))
                {
                    lsShopAppDeployLogStyle = lrwParameter["value"].ToString();
                }
                if (lrwParameter[@"name"].ToString().ToLower().Contains("shopappdeploydynamicrunningprocessevaluation"))
                {
                    lsShopAppDeployDynamicRunningProcessEvaluation = lrwParameter["value"].ToString();
                }

            }

            // The three tables all come from the same deployment XML, selected by section name.
            // Their rows are later read by column: actiontype, command, param, order, level, path,
            // condition, conditionid and options.
            DataTable lrwTableInstall = clsNextDeployment.ConvertXMLToDataTable("install", lsDeployXML, false);
            DataTable lrwTableUserInstall = clsNextDeployment.ConvertXMLToDataTable("userinstall", lsDeployXML, false);

            DataTable lrwTableUninstall = clsNextDeployment.ConvertXMLToDataTable("uninstall", lsDeployXML, false);

            // lsCloseApps collects killprocess commands from the install and uninstall tables as a
            // lowercase comma list. This list becomes $CloseApps in the script, which is why the
            // killprocess case in GetMyAppDeploymentPSScript emits no code of its own.
            string lsCloseApps = "";

            DataRow[] lrwRows = lrwTableInstall.Select("actiontype='killprocess'");

            for (int lnRow = 0; lnRow < lrwRows.Length; lnRow++)
            {
                DataRow lrwRow = lrwRows[lnRow];
                // Duplicates are detected by substring, so a command already contained in the list
                // is skipped. For example, "word" arriving after "winword," is not added.
                if (!lsCloseApps.ToLower().Contains(lrwRow["command"].ToString().ToLower()))
                {
                    lsCloseApps = lsCloseApps + lrwRow["command"].ToString().ToLower() + ",";
                }
            }
            // Uninstall rows are appended after install rows, using the same substring-based
            // duplicate check.
            lrwRows = lrwTableUninstall.Select("actiontype='killprocess'");

            for (int lnRow = 0; lnRow < lrwRows.Length; lnRow++)
            {
                DataRow lrwRow = lrwRows[lnRow];
                if (!lsCloseApps.ToLower().Contains(lrwRow["command"].ToString().ToLower()))
                {
                    lsCloseApps = lsCloseApps + lrwRow["command"].ToString().ToLower() + ",";
                }
            }

            // Every entry carries a trailing comma, so the uploaderservice entry is removed
            // wherever it sits. The final comma is trimmed next. For example,
            // "excel,uploaderservice," becomes "excel," and then "excel".
            lsCloseApps = lsCloseApps.Replace("uploaderservice,", "");
            if (lsCloseApps.EndsWith(","))
            {
                lsCloseApps = lsCloseApps.Substring(0, lsCloseApps.Length - 1);
            }

            // One builder collects the output of whichever branch runs. In the script branch,
            // GetMyAppDeploymentPSScript appends to this same builder by reference.
            StringBuilder lstrbScript = new StringBuilder();

            switch (lsType)
            {
                // This branch builds XML from scratch; lsDeployScriptContent is not used here. The
                // Version element carries lsReleaseName, and most of the other elements are fixed
                // text.
                case "packagexml":
                    lstrbScript.AppendLine(@"<?xml version=""1.0"" encoding=""ISO-8859-1""?>");
                    lstrbScript.AppendLine(@"");
                    lstrbScript.AppendLine("<Package>");
                    // Manufacturer, product and release name are inserted into the element text
                    // without XML escaping.
                    lstrbScript.AppendLine("	<Manufacturer>" + lsManufacturer + "</Manufacturer> <!-- Results in ConfigMgr Field: \"Localized application name\" -->");
                    lstrbScript.AppendLine("	<ProductName>" + lsProduct + "</ProductName> <!-- Results in ConfigMgr Field: \"Localized application name\" -->");
                    lstrbScript.AppendLine("	<Version>" + lsReleaseName + "</Version> <!-- Results in ConfigMgr Field: \"Localized application name\" -->");
                    lstrbScript.AppendLine("	<Language>C</Language> <!-- Results in ConfigMgr Field: \"Name\" -->");
                    lstrbScript.AppendLine("	<LanguageShort></LanguageShort> <!-- Results in ConfigMgr Field: \"Localized application name\" -->");
                    lstrbScript.AppendLine("	<BuildNumber>0001</BuildNumber> <!-- Results in ConfigMgr Field: \"Name\" -->");
                    lstrbScript.AppendLine("	<Comment></Comment> <!-- Results in ConfigMgr Field: \"Administrator Comments\" -->");
                    lstrbScript.AppendLine("	<ProductCode></ProductCode> <!-- Results in ConfigMgr Field: \"Product code\" -->");
                    lstrbScript.AppendLine(@"");
                    lstrbScript.AppendLine("	<MetaData>");
                    lstrbScript.AppendLine("		<Status>");
                    lstrbScript.AppendLine("			<Stages>");
                    lstrbScript.AppendLine("				<!-- Possible Stage Name: Development, Productive, Deactivated, UAT -->");
                    lstrbScript.AppendLine("				<Stage Enabled=\"True\" Name=\"Development\" /> <!-- Results in ConfigMgr Category: \"|| Status || Stages || Development\" -->");
                    lstrbScript.AppendLine("			</Stages>");
                    lstrbScript.AppendLine("		</Status>");
                    lstrbScript.AppendLine("");
                    lstrbScript.AppendLine("		<Support>");
                    lstrbScript.AppendLine("			<Languages>");

                    lstrbScript.AppendLine("				<Language IsDefaultLanguage=\"False\" Enabled=\"False\" Name=\"en\" /> <!-- Results in ConfigMgr Category: \"|| Support || Languages || en\" -->");
                    lstrbScript.AppendLine("				<Language IsDefaultLanguage=\"False\" Enabled=\"False\" Name=\"de\" /> <!-- Results in ConfigMgr Category: \"|| Support || Languages || de\" -->");
                    lstrbScript.AppendLine("				<Language IsDefaultLanguage=\"False\" Enabled=\"False\" Name=\"it\" /> <!-- Results in ConfigMgr Category: \"|| Support || Languages || it\" -->");
                    lstrbScript.AppendLine("				<Language IsDefaultLanguage=\"False\" Enabled=\"False\" Name=\"fr\" /> <!-- Results in ConfigMgr Category: \"|| Support || Languages || fr\" -->");
                    lstrbScript.AppendLine("			</Languages>");
                    lstrbScript.AppendLine("");
                    // Each platform flag defaults to the text "False" and takes the value of the
                    // row whose lowercased name equals the key exactly; the last such row wins.
                    // The value is placed verbatim into the Enabled attribute, so a stored value
                    // of "True" enables that platform.
                    string lsPlatformVDI = "False";
                    foreach (DataRow lrwParameter in loParameterTable.Rows)
                    {
                        if (lrwParameter[@"name"].ToString().ToLower() == "platformvdi")
                        {
                            lsPlatformVDI = lrwParameter[@"value"].ToString();
                        }
                    }
                    string lsPlatformRich = "False";
                    foreach (DataRow lrwParameter in loParameterTable.Rows)
                    {
                        if (lrwParameter[@"name"].ToString().ToLower() == "platformrich")
                        {
                            lsPlatformRich = lrwParameter[@"value"].ToString();
                        }
                    }
                    string lsPlatformTS = "False";
                    foreach (DataRow lrwParameter in loParameterTable.Rows)
                    {
                        if (lrwParameter[@"name"].ToString().ToLower() == "platformts")
                        {
                            lsPlatformTS = lrwParameter[@"value"].ToString();
                        }
                    }
                    string lsPlatformServer = "False";
                    foreach (DataRow lrwParameter in loParameterTable.Rows)
                    {
                        if (lrwParameter[@"name"].ToString().ToLower() == "platformserver")
                        {
                            lsPlatformServer = lrwParameter[@"value"].ToString();
                        }
                    }
                    // The four platform entries come out in the fixed order VDI, Rich, TS, Server,
                    // each carrying the flag read above.
                    lstrbScript.AppendLine("\t\t\t<Platforms>");
                    lstrbScript.AppendLine("\t\t\t\t<Platform Enabled=\"" + lsPlatformVDI + "\" Name=\"VDI\" /> <!-- Results in ConfigMgr Category: \"|| Support || Platforms || VDI \" -->");
                    lstrbScript.AppendLine("\t\t\t\t<Platform Enabled=\"" + lsPlatformRich + "\" Name=\"Rich\" /> <!-- Results in ConfigMgr Category: \"|| Support || Platforms || Rich \" -->");
                    lstrbScript.AppendLine("\t\t\t\t<Platform Enabled=\"" + lsPlatformTS + "\" Name=\"TS\" /> <!-- Results in ConfigMgr Category: \"|| Support || Platforms || TS \" -->");
                    lstrbScript.AppendLine("\t\t\t\t<Platform Enabled=\"" + lsPlatformServer + "\" Name=\"Server\" /> <!-- Results in ConfigMgr Category: \"|| Support || Platforms || Server \" -->");
                    lstrbScript.AppendLine("\t\t\t</Platforms>");
                    lstrbScript.AppendLine("\t\t</Support>");
                    lstrbScript.AppendLine("");
                    lstrbScript.AppendLine("\t\t<DisplayInfos>");
                    lstrbScript.AppendLine("\t\t\t<GlobalConfigs> ");
                    lstrbScript.AppendLine("\t\t\t\t<GlobalConfig Enabled=\"False\" Name=\"Public\" /> <!-- Results in ConfigMgr Category: \"|| DisplayInfos || GlobalConfigs || Public -->");
                    lstrbScript.AppendLine("\t\t\t\t<GlobalConfig Enabled=\"False\" Name=\"Category\" /> <!-- Results in ConfigMgr Category: \"|| DisplayInfos || GlobalConfigs || Category || Office-SW | MS Office | text processing \" -->");
                    lstrbScript.AppendLine("\t\t\t\t<GlobalConfig Enabled=\"False\" Name=\"SupportsUninstall\" /> <!-- Results in ConfigMgr Category: \"|| DisplayInfos || GlobalConfigs || SupportsUninstall -->");
                    lstrbScript.AppendLine("\t\t\t\t<GlobalConfig Enabled=\"False\" Name=\"PriceCode\" /> <!-- Results in ConfigMgr Category: \"|| DisplayInfos || GlobalConfigs || PriceCode || 1 -->");
                    lstrbScript.AppendLine("\t\t\t\t<GlobalConfig Enabled=\"False\" Name=\"RequiresApproval\" /> <!-- Results in ConfigMgr Category: \"|| DisplayInfos || GlobalConfigs || RequiresApproval -->");
                    lstrbScript.AppendLine("\t\t\t\t<GlobalConfig Enabled=\"True\" Name=\"Company\">999</GlobalConfig> <!-- Results in ConfigMgr Category: \"|| DisplayInfos || GlobalConfigs || Company || CompanyName -->");
                    lstrbScript.AppendLine("\t\t\t</GlobalConfigs>");
                    lstrbScript.AppendLine("");
                    lstrbScript.AppendLine("\t\t\t<DisplayInfo Language=\"de\" isDefault=\"False\"> <!-- Results in ConfigMgr Field: \"Language\" -->");
                    lstrbScript.AppendLine("\t\t\t\t<Description></Description> <!-- Results in ConfigMgr Field: \"Localized Description\" -->");
                    lstrbScript.AppendLine("\t\t\t</DisplayInfo>");
                    lstrbScript.AppendLine("");
                    lstrbScript.AppendLine("\t\t\t<DisplayInfo Language=\"en\" isDefault=\"True\"> <!-- Results in ConfigMgr Field: \"Language\" -->");
                    lstrbScript.AppendLine("\t\t\t\t<Description></Description> <!-- Results in ConfigMgr Field: \"Localized Description\" -->");
                    lstrbScript.AppendLine("\t\t\t</DisplayInfo>");
                    lstrbScript.AppendLine("");
                    lstrbScript.AppendLine("\t\t\t<DisplayInfo Language=\"it\" isDefault=\"False\"> <!-- Results in ConfigMgr Field: \"Language\" -->");
                    lstrbScript.AppendLine("\t\t\t\t<Description></Description> <!-- Results in ConfigMgr Field: \"Localized Description\" -->");
                    lstrbScript.AppendLine("\t\t\t</DisplayInfo>");
                    lstrbScript.AppendLine("");
                    lstrbScript.AppendLine("\t\t\t<DisplayInfo Language=\"fr\" isDefault=\"False\"> <!-- Results in ConfigMgr Field: \"Language\" -->");
                    lstrbScript.AppendLine("\t\t\t\t<Description></Description> <!-- Results in ConfigMgr Field: \"Localized Description\" -->");
                    lstrbScript.AppendLine("\t\t\t</DisplayInfo>");
                    lstrbScript.AppendLine("\t\t</DisplayInfos>");
                    lstrbScript.AppendLine("\t</MetaData>");
                    lstrbScript.AppendLine("</Package>");

                    break;
                // The config template is rebuilt one line at a time. Each tag listed below is
                // replaced only when its shop parameter is non-empty, so missing parameters keep
                // the template's own value.
                case "appdeploytoolkitconfig":
                    bool lbDeployConfig = false;
                    // Splitting on "\n" and then removing "\r" handles both LF and CRLF templates.
                    // AppendLine then writes every line with the platform newline.
                    string[] laLogFile = lsDeployScriptContent.Split(System.Convert.ToChar("\n"));

                    for (int puppy = 0; puppy < laLogFile.Length; puppy++)
                    {
                        string lsLine = laLogFile[puppy];

                        string lsNewLine = lsLine;

                        lsNewLine = lsNewLine.Replace("\r", "");
                        lsNewLine = lsNewLine.Replace("\n", "");
                        // A matching line is replaced whole, including its indentation and
                        // anything else on it. For example, "
                        // <MSI_InstallParams>/QB</MSI_InstallParams>" with the parameter "/qn"
                        // becomes "<MSI_InstallParams>/qn</MSI_InstallParams>". The value is
                        // inserted without XML escaping.
                        if (lsShopAppDeployLogStyle != "")
                        {
                            if (lsNewLine.ToLower().Contains("<toolkit_logstyle>"))
                            {
                                lsNewLine = "<Toolkit_LogStyle>" + lsShopAppDeployLogStyle + "</Toolkit_LogStyle>";
                            }
                        }
                        if (lsShopAppDeployMSIInstallParams != "")
                        {
                            if (lsNewLine.ToLower().Contains("<msi_installparams>"))
                            {
                                lsNewLine = "<MSI_InstallParams>" + lsShopAppDeployMSIInstallParams + "</MSI_InstallParams>";
                            }
                        }

                        if (lsShopAppDeployMSISilentParams != "")
                        {
                            if (lsNewLine.ToLower().Contains("<msi_silentparams>"))
                            {
                                lsNewLine = "<MSI_SilentParams>" + lsShopAppDeployMSISilentParams + "</MSI_SilentParams>";
                            }
                        }

                        if (lsShopAppDeployMSIUninstallParams != "")
                        {
                            if (lsNewLine.ToLower().Contains("<msi_uninstallparams>"))
                            {
                                lsNewLine = "<MSI_UninstallParams>" + lsShopAppDeployMSIUninstallParams + "</MSI_UninstallParams>";
                            }
                        }

                        if (lsShopAppDeployDynamicRunningProcessEvaluation != "")
                        {
                            if (lsNewLine.ToLower().Contains("<installationwelcomeprompt_dynamicrunningprocessevaluation>"))
                            {
                                lsNewLine = "<InstallationWelcomePrompt_DynamicRunningProcessEvaluation>" + lsShopAppDeployDynamicRunningProcessEvaluation + "</InstallationWelcomePrompt_DynamicRunningProcessEvaluation>";
                            }
                        }

                        if (!lbDeployConfig)
                        {
                            lstrbScript.AppendLine(lsNewLine);
                        }

                    }

                        // This guarantees the output ends with the root closing tag even when the
                        // template text is empty or truncated. An empty template yields a blank
                        // line followed by "</AppDeployToolkit_Config>".
                        if (!lstrbScript.ToString().Contains("</AppDeployToolkit_Config>"))
                        {
                            lstrbScript.AppendLine("</AppDeployToolkit_Config>");
                        }



                    break;
                // The script branch copies the template and replaces variable lines. At four
                // markers it inserts helper functions, pre-install uninstall steps, install steps
                // and uninstall or repair steps.
                case "deployps1":
                    // lbSkipLines switches on after the install, uninstall and repair inserts. It
                    // drops the template's own lines in those sections until a "##*" separator
                    // line appears.
                    bool lbSkipLines = false;
                    try
                    {
                        // Logs the first template line. The try/catch keeps logging problems from
                        // stopping generation.
                        writeToLogFile((lsDeployScriptContent.Split(System.Convert.ToChar("\n")))[0], false);
                    }
                    catch
                    {
                    }

                    // Lines are handled one at a time. Each line is either replaced, expanded into
                    // an inserted block, dropped while skipping, or copied with its "\r" removed.
                    string[] laDeployFile = lsDeployScriptContent.Split(System.Convert.ToChar("\n"));

                    for (int puppy = 0; puppy < laDeployFile.Length; puppy++)
                    {
                        string lsLine = laDeployFile[puppy];
                        string lsNewLine = lsLine;
                        lsNewLine = lsNewLine.Replace("\r", "");

                        // A line is replaced whenever it contains the lowercased declaration, so
                        // the template's own value and comments on that line are lost. For
                        // example, a product "O'Neil Tools" gives "   [string]$appName = 'O''Neil
                        // Tools'".
                        if (!lbAppDeployMustCreatePackageXML)
                        { 
                            if (lsNewLine.ToLower().Contains("[string]$appvendor"))
                            {
                                lsNewLine = "   [string]$appVendor = '" + EscapeSingleQuoted(lsManufacturer) + "'";
                            }
                            if (lsNewLine.ToLower().Contains("[string]$appname"))
                            {
                                lsNewLine = "   [string]$appName = '" + EscapeSingleQuoted(lsProduct) + "'";
                            }
                            if (lsNewLine.ToLower().Contains("[string]$appversion"))
                            {
                                lsNewLine = "   [string]$appVersion = '" + EscapeSingleQuoted(lsReleaseName) + "'";
                            }
                            if (lsNewLine.ToLower().Contains("[string]$applang"))
                            {
                                lsNewLine = "   [string]$appLang = '" + EscapeSingleQuoted(lsRealLanguage) + "'";
                            }
                            if (lsNewLine.ToLower().Contains("[string]$apprevision"))
                            {
                                lsNewLine = "   [string]$appRevision = '" + EscapeSingleQuoted(lsShopRevision) + "'";
                            }
                            if (lsNewLine.ToLower().Contains("[string]$apparch"))
                            {
                                lsNewLine = "   [string]$appArch = '" + EscapeSingleQuoted(lsArchitectures) + "'";
                            }
                        }
                        // The script date is always the local date at generation time, formatted
                        // as day, month and four-digit year separated by dots.
                        if (lsNewLine.ToLower().Contains("[string]$appscriptdate"))
                        {
                            lsNewLine = "   [string]$appScriptDate = '" + DateTime.Now.ToString("dd.MM.yyyy") + "'";
                        }
                        // $CloseApps receives the comma list built from the killprocess rows. It
                        // is empty when there are none.
                        if (lsNewLine.ToLower().Contains("[string]$closeapps"))
                        {
                            lsNewLine = "   [string]$CloseApps = '" + EscapeSingleQuoted(lsCloseApps) + "'";
                        }

                        // The template line containing this marker text becomes either a
                        // completion prompt or an empty line. The message gets a full stop added
                        // inside the quotes, so "Setup finished" is shown as "Setup finished.".
                        if (lsNewLine.ToLower().Contains("you can customize text"))
                        {
                            if (lsShopAppDeployEndMessage != "")
                            {
                                lsNewLine = "		If (-not $useDefaultMsi) { Show-InstallationPrompt -Message '" + EscapeSingleQuoted(lsShopAppDeployEndMessage) + ".' -ButtonRightText 'OK' -Icon Information -NoWait }";
                            }
                            else
                            {
                                lsNewLine = "";
                            }
                        }

                        // lbWriteLine records that an inserted block has already written this
                        // line, so the generic copy at the end of the loop must not write it
                        // again.
                        bool lbWriteLine = false;

                        // The three helper functions and $scriptFolder are placed before the
                        // execution-policy line. The install folders are written as comments ahead
                        // of them. The template line itself follows. Add-Path and Remove-Path rows
                        // rendered later call these functions, which PowerShell resolves
                        // regardless of letter case, so they exist only if the template contains
                        // this marker.
                        if (lsNewLine.ToLower().Contains("set the script execution policy for this process"))
                        {
                            lstrbScript.AppendLine("#InstallFolderx86: " + lsMainInstallFolderx86);
                            lstrbScript.AppendLine("#InstallFolderx64: " + lsMainInstallFolderx64);
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("Function global:ADD-PATH()");
                        lstrbScript.AppendLine("{");
                        lstrbScript.AppendLine("[Cmdletbinding()]");
                        lstrbScript.AppendLine("param");
                        lstrbScript.AppendLine("( ");
                        lstrbScript.AppendLine("[parameter(Mandatory=$True, ValueFromPipeline=$True, Position=0)]");
                        lstrbScript.AppendLine("[String]$AddedFolder");
                        lstrbScript.AppendLine(")");
                        lstrbScript.AppendLine("");
                        // The generated ADD-PATH reads the machine PATH from the registry. It
                        // returns early when no folder is given or when the folder already appears
                        // anywhere in the session $ENV:PATH, which is a plain substring match.
                        lstrbScript.AppendLine("$OldPath=(Get-ItemProperty -Path 'Registry::HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Control\\Session Manager\\Environment' -Name PATH).Path");
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("IF (!$AddedFolder)");
                        lstrbScript.AppendLine("{ Return 'No Folder Supplied. $ENV:PATH Unchanged'}");
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("IF ($ENV:PATH | Select-String -SimpleMatch $AddedFolder)");
                        lstrbScript.AppendLine("{ Return 'Folder already within $ENV:PATH' }");
                        lstrbScript.AppendLine("");
                        // Appends with a ";" separator and writes to both the registry and the
                        // current session, so later steps in the same run see the new path.
                        lstrbScript.AppendLine("$NewPath=$OldPath+';'+$AddedFolder");
                        lstrbScript.AppendLine("Set-ItemProperty -Path 'Registry::HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Control\\Session Manager\\Environment' -Name PATH -Value $NewPath");
                        lstrbScript.AppendLine("$env:Path = $newPath");
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("Return $NewPath");
                        lstrbScript.AppendLine("}");
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("Function global:REMOVE-PATH()");
                        lstrbScript.AppendLine("{");
                        lstrbScript.AppendLine("[Cmdletbinding()]");
                        lstrbScript.AppendLine("param");
                        lstrbScript.AppendLine("( ");
                        lstrbScript.AppendLine("[parameter(Mandatory=$True, ValueFromPipeline=$True, Position=0)]");
                        lstrbScript.AppendLine("[String]$RemovedFolder");
                        lstrbScript.AppendLine(")");
                        lstrbScript.AppendLine("");
                        // The generated REMOVE-PATH deletes every occurrence of the folder text
                        // but not its separator. For example, removing "C:\b" from "C:\a;C:\b"
                        // leaves "C:\a;".
                        lstrbScript.AppendLine("$NewPath = (Get-ItemProperty -Path 'Registry::HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Control\\Session Manager\\Environment' -Name PATH).Path");
                        lstrbScript.AppendLine("$NewPath = $NewPath.Replace($RemovedFolder,$NULL)");
                        lstrbScript.AppendLine("Set-ItemProperty -Path 'Registry::HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Control\\Session Manager\\Environment' -Name PATH -Value $newPath");
                        lstrbScript.AppendLine("$env:Path = $newPath");
                        lstrbScript.AppendLine("Return $NewPath");
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("}");
                        lstrbScript.AppendLine("");

                        // The generated EXTRACT-FOLDER deletes the target folder recursively, then
                        // unzips into it. Errors from both steps are swallowed, and it always
                        // returns $true.
                        lstrbScript.AppendLine("Function global:EXTRACT-FOLDER()");
                        lstrbScript.AppendLine("{");
                        lstrbScript.AppendLine("[Cmdletbinding()]");
                        lstrbScript.AppendLine("param");
                        lstrbScript.AppendLine("( ");
                        lstrbScript.AppendLine("[parameter(Mandatory=$True, ValueFromPipeline=$True, Position=0)]");
                        lstrbScript.AppendLine("[String]$zipfile,");
                        lstrbScript.AppendLine("[parameter(Mandatory=$True, ValueFromPipeline=$True, Position=1)]");
                        lstrbScript.AppendLine("[String]$outpath");
                        lstrbScript.AppendLine(")");
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("[Reflection.Assembly]::LoadWithPartialName('System.IO.Compression.FileSystem')");
                        lstrbScript.AppendLine("try {");
                        lstrbScript.AppendLine("[System.IO.Directory]::Delete($outpath, $true)");
                        lstrbScript.AppendLine("}");

                        lstrbScript.AppendLine("catch { } ");
                        lstrbScript.AppendLine("try {");
                        lstrbScript.AppendLine("[System.IO.Compression.ZipFile]::ExtractToDirectory($zipfile, $outpath)");
                        lstrbScript.AppendLine("}");
                        lstrbScript.AppendLine("catch { } ");
                        lstrbScript.AppendLine("Return $true");
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("}");
                        lstrbScript.AppendLine("");
                        // $scriptFolder is set from the running script's location. The
                        // userinstall, uninstall and repair blocks later assign it to
                        // $ActiveSetupSource.
                        lstrbScript.AppendLine("$scriptFolder =  split-path -parent $MyInvocation.MyCommand.Definition");

                        // The raw template line is written here and not lsNewLine.
                        lstrbScript.AppendLine(lsLine);
                        lbWriteLine = true;
                    }
                    // At the pre-installation marker, the marker line is kept and uninstall steps
                    // follow it. lbSkipLines is not set, so the template's own lines that come
                    // next are still copied.
                    if (lsNewLine.ToLower().Contains("perform pre-installation tasks here"))
                    {
                        lstrbScript.AppendLine(lsLine);
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("## DeployXML: preuninstallation start ");
                        lstrbScript.AppendLine("");
                        foreach (DataRow lrwParameter in loParameterTable.Rows)
                        {
                            // A non-empty "uninstalldisplaynames" value becomes one wildcard
                            // Remove-MSIApplications call. The whole value is passed as a single
                            // name.
                            if (lrwParameter["name"].ToString().ToLower() == "uninstalldisplaynames" && lrwParameter["value"].ToString() != "")
                            {
                                lstrbScript.AppendLine("       Remove-MSIApplications -WildCard -Name '" + EscapeSingleQuoted(lrwParameter["value"].ToString()) + "'");
                            }
                            if (lrwParameter["name"].ToString().ToLower() == "uninstallproductcodes" && lrwParameter["value"].ToString() != "")
                            {
                                // Product codes are split on ";", trimmed, and empty pieces are
                                // dropped. For example, "{A}; {B};" yields two Execute-MSI
                                // uninstall lines, for {A} and {B}.
                                foreach (string productCode in lrwParameter["value"].ToString().Split(System.Convert.ToChar(";")))
                                {
                                    if (productCode.Trim() != "")
                                    {
                                        lstrbScript.AppendLine("       Execute-MSI -Action Uninstall -Path '" + EscapeSingleQuoted(productCode.Trim()) + "'");
                                    }
                                }
                            }
                        }
                        // liJump 1 lets msiexec "/x" rows in the uninstall table produce
                        // Execute-MSI uninstall lines, so previous versions are removed before
                        // installing.
                        GetMyAppDeploymentPSScript(ref lstrbScript, ref lrwTableUninstall, "uninstall", lsUninstallKey, lsShopProcess, lsPackageTypeId, 1);
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("## DeployXML: preuninstallation end ");
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("");

                        lbWriteLine = true;
                    }
                    // The install marker gets the install table. liJump 2 suppresses msiexec
                    // uninstall rows in this section.
                    if (lsNewLine.ToLower().Contains("perform installation tasks here"))
                    {
                        lstrbScript.AppendLine(lsLine);
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("## DeployXML: installation start ");
                        lstrbScript.AppendLine("");

                            // The install table is rendered in ascending "order" column order.
                            GetMyAppDeploymentPSScript(ref lstrbScript, ref lrwTableInstall, "install", lsUninstallKey, lsShopProcess, lsPackageTypeId, 2);
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("## DeployXML: installation end ");
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("");

                        // The userinstall table's rows are only counted here. Any row switches on
                        // the per-user block, which copies ActiveSetup.vbs next to the installed
                        // program, registers it with Set-ActiveSetup and runs it once as the
                        // current user.
                        if (lrwTableUserInstall.Rows.Count > 0)
                        {
                            lstrbScript.AppendLine("");
                            lstrbScript.AppendLine("");
                            lstrbScript.AppendLine("## DeployXML: userinstallation start ");
                            lstrbScript.AppendLine("");
                            lstrbScript.AppendLine("#arch" + lsArchitectures);
                            lstrbScript.AppendLine("#x86: " + lsMainInstallFolderx86);
                            lstrbScript.AppendLine("#x64: " + lsMainInstallFolderx64);
                            // Any architecture string containing "x64", such as "x86,x64", selects
                            // the x64 install folder; anything else selects the x86 folder. The
                            // folder text is expanded for environment variables when the script
                            // runs.
                            if (lsArchitectures.ToLower().Contains("x64"))
                            {
                                lstrbScript.AppendLine("$ActiveSetupTarget = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsMainInstallFolderx64) + "')");
                            }
                            else
                            {
                                lstrbScript.AppendLine("$ActiveSetupTarget = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsMainInstallFolderx86) + "')");
                            }
                            lstrbScript.AppendLine("$ActiveSetupTarget = $ActiveSetupTarget");
                            lstrbScript.AppendLine("$ActiveSetupSource = ${scriptFolder}");
                            lstrbScript.AppendLine("$ActiveSetupSource = \"${scriptDirectory}\\ActiveSetup.vbs\"");
                            // The per-user steps run only when the expanded target folder is
                            // non-empty, and their errors are swallowed by the emitted try/catch.
                            lstrbScript.AppendLine("if($ActiveSetupTarget -ne '') {");
                            lstrbScript.AppendLine("try {");
                            lstrbScript.AppendLine("Copy-File -Path $ActiveSetupSource -Destination $ActiveSetupTarget -ContinueOnError $true");
                            lstrbScript.AppendLine("Set-ActiveSetup -StubExePath \"$ActiveSetupTarget\\ActiveSetup.vbs\"");
                            lstrbScript.AppendLine("Execute-ProcessAsUser -Path \"$ActiveSetupTarget\\ActiveSetup.vbs\"");
                            lstrbScript.AppendLine("}");
                            lstrbScript.AppendLine("catch { }");
                            lstrbScript.AppendLine("}");
                            lstrbScript.AppendLine("");
                            lstrbScript.AppendLine("");
                            lstrbScript.AppendLine("## DeployXML: userinstallation end ");
                            lstrbScript.AppendLine("");
                            lstrbScript.AppendLine("");
                        }

                        // Template lines that follow the install marker are dropped until the next
                        // "##*" separator, so only the generated install steps remain in that
                        // section.
                        lbSkipLines = true;
                        lbWriteLine = true;
                    }

                    // Uninstall mirrors the install setup in reverse. It removes the ActiveSetup
                    // stub, runs the parameter-driven MSI removals, renders the uninstall table
                    // and then purges the ActiveSetup key registered during install.
                    if (lsNewLine.ToLower().Contains("perform uninstallation tasks here"))
                    {
                        lstrbScript.AppendLine(lsLine);
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("## DeployXML: uninstallation start ");
                        lstrbScript.AppendLine("");



                        // The stub is deleted from the same architecture-dependent folder the
                        // install block copied it to, so the two choices must stay in step.
                        if (lrwTableUserInstall.Rows.Count > 0)
                        {
                            lstrbScript.AppendLine("#arch" + lsArchitectures);
                            lstrbScript.AppendLine("#x86: " + lsMainInstallFolderx86);
                            lstrbScript.AppendLine("#x64: " + lsMainInstallFolderx64);
                            if (lsArchitectures.ToLower().Contains("x64"))
                            {
                                lstrbScript.AppendLine("$ActiveSetupTarget = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsMainInstallFolderx64) + "')");
                            }
                            else
                            {
                                lstrbScript.AppendLine("$ActiveSetupTarget = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsMainInstallFolderx86) + "')");
                            }
                            lstrbScript.AppendLine("$ActiveSetupTarget = $ActiveSetupTarget");
                            lstrbScript.AppendLine("$ActiveSetupSource = ${scriptFolder}");
                            lstrbScript.AppendLine("$ActiveSetupSource = \"${scriptDirectory}\\ActiveSetup.vbs\"");
                            lstrbScript.AppendLine("Remove-File -Path \"$ActiveSetupTarget\\ActiveSetup.vbs\" -ContinueOnError $true");
                        }

                        // The same uninstalldisplaynames and uninstallproductcodes handling as in
                        // the pre-installation block, repeated here for the uninstall section.
                        foreach (DataRow lrwParameter in loParameterTable.Rows)
                        {
                            if (lrwParameter["name"].ToString().ToLower() == "uninstalldisplaynames" && lrwParameter["value"].ToString() != "")
                            {
                                lstrbScript.AppendLine("       Remove-MSIApplications -WildCard -Name '" + EscapeSingleQuoted(lrwParameter["value"].ToString()) + "'");
                            }
                            if (lrwParameter["name"].ToString().ToLower() == "uninstallproductcodes" && lrwParameter["value"].ToString() != "")
                            {
                                foreach (string productCode in lrwParameter["value"].ToString().Split(System.Convert.ToChar(";")))
                                {
                                    if (productCode.Trim() != "")
                                    {
                                        lstrbScript.AppendLine("       Execute-MSI -Action Uninstall -Path '" + EscapeSingleQuoted(productCode.Trim()) + "'");
                                    }
                                }
                            }
                        }

                        // liJump 5 lets "/x" msiexec rows emit uninstall lines in this section.
                        GetMyAppDeploymentPSScript(ref lstrbScript, ref lrwTableUninstall, "uninstall", lsProduct, lsShopProcess, lsPackageTypeId, 5);
                        lstrbScript.AppendLine("");

                        // $installName is a variable of the template script. The key is purged
                        // only when an ActiveSetup entry was created, that is, when userinstall
                        // rows exist.
                        if (lrwTableUserInstall.Rows.Count > 0)
                        {
                            lstrbScript.AppendLine("Set-ActiveSetup -Key \"$installName\" -PurgeActiveSetupKey");
                        }

                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("## DeployXML: uninstallation end ");
                        lstrbScript.AppendLine("");

                        lbSkipLines = true;
                        lbWriteLine = true;
                    }

                    // Repair performs the same steps as uninstall on the uninstall table, with the
                    // same liJump 5, and closes with the same end comment text as the uninstall
                    // block.
                    if (lsNewLine.ToLower().Contains("perform repair tasks here"))
                    {
                        lstrbScript.AppendLine(lsLine);
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("## DeployXML: repair start ");
                        lstrbScript.AppendLine("");

                        if (lrwTableUserInstall.Rows.Count > 0)
                        {
                            lstrbScript.AppendLine("#arch" + lsArchitectures);
                            lstrbScript.AppendLine("#x86: " + lsMainInstallFolderx86);
                            lstrbScript.AppendLine("#x64: " + lsMainInstallFolderx64);
                            if (lsArchitectures.ToLower().Contains("x64"))
                            {
                                lstrbScript.AppendLine("$ActiveSetupTarget = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsMainInstallFolderx64) + "')");
                            }
                            else
                            {
                                lstrbScript.AppendLine("$ActiveSetupTarget = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsMainInstallFolderx86) + "')");
                            }
                            lstrbScript.AppendLine("$ActiveSetupTarget = $ActiveSetupTarget");
                            lstrbScript.AppendLine("$ActiveSetupSource = ${scriptFolder}");
                            lstrbScript.AppendLine("$ActiveSetupSource = \"${scriptDirectory}\\ActiveSetup.vbs\"");
                            lstrbScript.AppendLine("Remove-File -Path \"$ActiveSetupTarget\\ActiveSetup.vbs\" -ContinueOnError $true");
                        }

                        foreach (DataRow lrwParameter in loParameterTable.Rows)
                        {
                            if (lrwParameter["name"].ToString().ToLower() == "uninstalldisplaynames" && lrwParameter["value"].ToString() != "")
                            {
                                lstrbScript.AppendLine("       Remove-MSIApplications -WildCard -Name '" + EscapeSingleQuoted(lrwParameter["value"].ToString()) + "'");
                            }
                            if (lrwParameter["name"].ToString().ToLower() == "uninstallproductcodes" && lrwParameter["value"].ToString() != "")
                            {
                                foreach (string productCode in lrwParameter["value"].ToString().Split(System.Convert.ToChar(";")))
                                {
                                    if (productCode.Trim() != "")
                                    {
                                        lstrbScript.AppendLine("       Execute-MSI -Action Uninstall -Path '" + EscapeSingleQuoted(productCode.Trim()) + "'");
                                    }
                                }
                            }
                        }

                        // The repair section also renders the uninstall table.
                        GetMyAppDeploymentPSScript(ref lstrbScript, ref lrwTableUninstall, "repair", lsProduct, lsShopProcess, lsPackageTypeId, 5);
                        lstrbScript.AppendLine("");

                        if (lrwTableUserInstall.Rows.Count > 0)
                        {
                            lstrbScript.AppendLine("Set-ActiveSetup -Key \"$installName\" -PurgeActiveSetupKey");
                        }

                        lstrbScript.AppendLine("");
                        lstrbScript.AppendLine("## DeployXML: uninstallation end ");
                        lstrbScript.AppendLine("");

                        lbSkipLines = true;
                        lbWriteLine = true;
                    }

                    // Lines already written by an insert are not copied again. While skipping, the
                    // first raw line containing "##*" ends the skip and is itself written. For
                    // example, after the install marker the lines "Show-Welcome", "" and "##*===="
                    // produce only "##*====".
                    if (!lbWriteLine)
                    {
                        // The test uses lsLine, the raw template line, not the rewritten
                        // lsNewLine.
                        if (lbSkipLines && lsLine.Contains("##*"))
                        {
                            lbSkipLines = false;
                        }
                        if (!lbSkipLines)
                        {
                            lstrbScript.AppendLine(lsNewLine);
                        }
                    }
                }
                    break;
                default:
                    break;

            }

            // Every branch falls through to here; an unknown lsType leaves the builder empty and
            // returns "".
            string lsReturnScript = lstrbScript.ToString();

            // A single leading "?" is removed from the output; any other leading text is kept.
            if (lsReturnScript.StartsWith("?"))
            {
                lsReturnScript = lsReturnScript.Substring(1);
            }

            return lsReturnScript;

        }

        /// <summary>
        /// Makes text safe inside a PowerShell single-quoted literal by doubling each quote
        /// character. null becomes "". For example, "O'Brien" becomes "O''Brien".
        /// </summary>
        private static string EscapeSingleQuoted(string lsValue)
        {
            if (lsValue == null)
            {
                return "";
            }
            StringBuilder lstrbValue = new StringBuilder(lsValue.Length);
            foreach (char lcChar in lsValue)
            {
                lstrbValue.Append(lcChar);
                // PowerShell also treats the typographic single quotes U+2018, U+2019, U+201A and
                // U+201B as quote delimiters, so they are doubled as well.
                if (lcChar == '\'' || lcChar == '\u2018' || lcChar == '\u2019' || lcChar == '\u201A' || lcChar == '\u201B')
                {
                    lstrbValue.Append(lcChar);
                }
            }
            return lstrbValue.ToString();
        }

        /// <summary>
        /// Escapes text for use inside a braced variable name ${...}. null becomes "".
        /// </summary>
        private static string EscapeBracedVariableName(string lsValue)
        {
            if (lsValue == null)
            {
                return "";
            }
            // Backticks are doubled first, so the backticks added for braces are not escaped
            // again. For example, "a}b" becomes "a`}b", giving ${variablea`}b}.
            return lsValue.Replace("`", "``").Replace("{", "`{").Replace("}", "`}");
        }

        /// <summary>
        /// Appends one block of PowerShell per action row, in ascending "order". check* rows open
        /// an "if (...) {" that a later endcheck row closes. lsLastCommand carries state between
        /// rows: it suppresses a repeated launch or MSI install and merges consecutive checks of
        /// the same kind into one block. Actions that do not launch anything reset it. liJump 2
        /// marks the install section, where MSI uninstall rows are skipped.
        /// </summary>
        public static void GetMyAppDeploymentPSScript(ref StringBuilder loStringBuilder, ref DataTable loTable, string lsTableType, string lsUninstallKey, string lsShopProcess, string lsPackgeTypeId, int liJump)
        {
            
            // An empty filter returns every row, sorted by the "order" column.
            DataRow[] lrwRows = loTable.Select("", "order asc");

            // lsLastCommand starts empty, so the first launch, MSI or check row always produces
            // output.
            string lsLastCommand = "";
            string lsLastAddString = "";

            foreach (DataRow lrwRow in lrwRows)
            {
                string lsSpace = "";

                // The level column must parse as an integer; a non-numeric value makes
                // Convert.ToInt32 throw out of the method.
                for (int i = 1; i < System.Convert.ToInt32(lrwRow["level"].ToString()); i++)
                {
                    lsSpace = lsSpace + "  ";
                }

                // The action type is lowercased, so matching ignores case. Unknown types fall into
                // default and emit nothing.
                switch (lrwRow["actiontype"].ToString().ToLower())
                {
                    case "launchprocess":
                    case "launchprocessnowait":

                        string lsCommand = lrwRow["command"].ToString();

                        // A bare msiexec is replaced with its full System32 path, which then takes
                        // the default launch path below.
                        if (lsCommand.ToLower() == "msiexec" || lsCommand.ToLower() == "msiexec.exe")
                        {
                            lsCommand = @"%WINDIR%\System32\msiexec.exe";
                        }

                        string lsParameter = lrwRow["param"].ToString();
                        // Doubled quotes are collapsed, so ""C:\x y"" becomes "C:\x y".
                        lsParameter = lsParameter.Replace("\"\"", "\"");

                        // Patch arguments are redirected to the package's files folder. `/p
                        // "fix.msp"` becomes `/p "$dirFiles\files\fix.msp"` and `/p fix.msp`
                        // becomes `/p $dirFiles\files\fix.msp`. The emitted script later swaps
                        // $dirFiles for its own directory.
                        if (lsParameter.ToLower().Contains("/p") && lsParameter.ToLower().Contains(".msp"))
                        {
                            clsNextDeployment.writeToLogFile("patch for adobe: " + lsParameter, false);
                            bool lbQuotedPatch = false;
                            if (lsParameter.Contains("/p \""))
                            {
                                lbQuotedPatch = true;
                                lsParameter = lsParameter.Replace("/p \"", "/p \"$dirFiles\\files\\");
                            }
                            if (!lbQuotedPatch)
                            {
                                lsParameter = lsParameter.Replace("/p ", "/p $dirFiles\\files\\");
                            }
                        }

                        // The launch path depends on the command. cmd, taskkill and
                        // checkupdate.vbs emit nothing, powershell gets special handling, and any
                        // other command goes through the generic launcher.
                        switch (lsCommand.ToLower())
                        {
                            // cmd rows produce no script output.
                            case "cmd.exe":
                            case "cmd":

                                string lstest = "";
                                try
                                {
                                    lstest = Path.GetFileName(lsCommand);
                                }
                                catch
                                {

                                }
                                break;
                            // powershell is called by its full path. For an App-V parameter, the
                            // script runs a bundled script file instead of the row's parameters;
                            // "uninstallappv" also contains "installappv", so it is checked second
                            // and wins.
                            case "powershell":
                            case "powershell.exe":
                                    lsCommand = @"%WINDIR%\System32\WindowsPowerShell\v1.0\powershell.exe";
                                    loStringBuilder.AppendLine("# powershell " + lrwRow["actiontype"].ToString()); ;

                                    // The bundled script is expected beside the generated script,
                                    // and the working directory is its Files subfolder.
                                    if (lsParameter.Contains("installappv"))
                                    {
                                        string scriptName = "installappv.ps1";

                                        if (lsParameter.Contains("uninstallappv"))
                                        {
                                            scriptName = "uninstallappv.ps1";
                                        }

                                        loStringBuilder.AppendLine("   $processExecutable = [System.Environment]::ExpandEnvironmentVariables('" + lsCommand + "')");
                                        loStringBuilder.AppendLine("   $processTempWorkingDirectory = [System.IO.Path]::GetDirectoryName($MyInvocation.MyCommand.Path)");
                                        loStringBuilder.AppendLine("   $processParameters = '-File \"' + $processTempWorkingDirectory + '\\" + scriptName + "\" -ExecutionPolicy ByPass'");
                                        loStringBuilder.AppendLine("   $processWorkingDirectory = $processTempWorkingDirectory + \"\\Files\"");
                                        loStringBuilder.AppendLine("   Execute-Process -Path $processExecutable -Parameters $processParameters -WorkingDirectory $processWorkingDirectory -WindowStyle Hidden -ContinueOnError $true");


                                    }
                                    else
                                    {
                                        loStringBuilder.AppendLine("   $processExecutable = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsCommand) + "')");
                                        loStringBuilder.AppendLine("   $processTempParameters = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsParameter) + "')");
                                        // '$dirFiles' is a literal in the single-quoted string,
                                        // and .Replace swaps it for the running script's
                                        // directory. For example, "$dirFiles\files\a.ps1" becomes
                                        // "<scriptdir>\files\a.ps1".
                                        loStringBuilder.AppendLine("   $processParameters = $processTempParameters.Replace('$dirFiles', [System.IO.Path]::GetDirectoryName($MyInvocation.MyCommand.Path))");

                                        loStringBuilder.AppendLine("   Execute-Process -Path $processExecutable -Parameters $processParameters -WindowStyle Hidden -ContinueOnError $true");

                                    }

                                break;
                            // These commands are skipped without emitting anything. lsLastCommand
                            // is still updated after the switch.
                            case "taskkill":
                            case "checkupdate.vbs":
                                break;
                            // The generic launcher splits on two axes: wait or no-wait, and
                            // command form. A command containing "%" is expanded from the
                            // environment; any other is looked for in the package.
                            default:
                                // A command equal to lsLastCommand is not launched again.
                                // lsLastCommand ends up holding the previous row's raw command
                                // text.
                                if (lsCommand != lsLastCommand)
                                {
                                    // The no-wait variant adds -NoWait, so the deployment does not
                                    // wait for the process. The emitted Test-Path guard silently
                                    // skips an executable that does not exist.
                                    if (lrwRow["actiontype"].ToString().ToLower() == "launchprocessnowait")
                                    {
                                        if (lsCommand.Contains("%"))
                                        {
                                            string lsCommandProcess = lsCommand;

                                            // A command without a dot gets ".exe" appended, so
                                            // "%SystemRoot%\notepad" becomes
                                            // "%SystemRoot%\notepad.exe". A dot anywhere in the
                                            // text, even in a folder name, prevents this.
                                            if (!lsCommandProcess.Contains("."))
                                            {
                                                lsCommandProcess = lsCommandProcess + ".exe";
                                            }

                                            loStringBuilder.AppendLine("   $processExecutable = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsCommandProcess) + "')");
                                            loStringBuilder.AppendLine("   $processTempParameters = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsParameter) + "')");
                                            loStringBuilder.AppendLine("   $processParameters = $processTempParameters.Replace('$dirFiles', [System.IO.Path]::GetDirectoryName($MyInvocation.MyCommand.Path))");

                                            loStringBuilder.AppendLine("   if ((Test-Path -LiteralPath $processExecutable)) {");

                                            loStringBuilder.AppendLine("       if ($processParameters -eq '') {");
                                            loStringBuilder.AppendLine("           Execute-Process -Path $processExecutable -WindowStyle Hidden -NoWait -ContinueOnError $true");
                                            loStringBuilder.AppendLine("       }");
                                            loStringBuilder.AppendLine("       else {");
                                            loStringBuilder.AppendLine("           Execute-Process -Path $processExecutable -Parameters $processParameters -WindowStyle Hidden -NoWait -ContinueOnError $true");
                                            loStringBuilder.AppendLine("       }");


                                            loStringBuilder.AppendLine("   }");
                                        }
                                        else
                                        {
                                            loStringBuilder.AppendLine("#   process is ::" + lsCommand + "::");
                                            // The "$dirFiles" text is removed and the command is
                                            // resolved against the Files subfolder beside the
                                            // script. For example, "setup" becomes
                                            // "<scriptdir>\Files\setup.exe".
                                            string lsCommandProcess = lsCommand.Replace("$dirFiles", "");

                                            if (!lsCommandProcess.Contains("."))
                                            {
                                                lsCommandProcess = lsCommandProcess + ".exe";
                                            }

                                            // In the C# literal "'\\Files\\" each double backslash
                                            // is a single one, so the script sees '\Files\'.
                                            loStringBuilder.AppendLine("   $processExecutable = [System.IO.Path]::GetDirectoryName($MyInvocation.MyCommand.Path) + '\\Files\\" + EscapeSingleQuoted(lsCommandProcess) +"'");
                                            loStringBuilder.AppendLine("   $processTempParameters = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsParameter) + "')");
                                            loStringBuilder.AppendLine("   $processParameters = $processTempParameters.Replace('$dirFiles', [System.IO.Path]::GetDirectoryName($MyInvocation.MyCommand.Path))");

                                            loStringBuilder.AppendLine("   if ((Test-Path -LiteralPath $processExecutable)) {");

                                            loStringBuilder.AppendLine("       if ($processParameters -eq '') {");
                                            loStringBuilder.AppendLine("           Execute-Process -Path $processExecutable -WindowStyle Hidden -NoWait -ContinueOnError $true");
                                            loStringBuilder.AppendLine("       }");
                                            loStringBuilder.AppendLine("       else {");
                                            loStringBuilder.AppendLine("           Execute-Process -Path $processExecutable -Parameters $processParameters -WindowStyle Hidden -NoWait -ContinueOnError $true");
                                            loStringBuilder.AppendLine("       }");



                                            loStringBuilder.AppendLine("   }");

                                        }
                                    }
                                    else
                                    {
                                        
                                        // The waiting variant runs the process without -NoWait, so
                                        // later steps start only after it finishes.
                                        loStringBuilder.AppendLine("# now process");

                                        // Environment-variable commands are expanded when the
                                        // script runs and guarded by Test-Path, as in the no-wait
                                        // branch.
                                        if (lsCommand.Contains("%"))
                                        {
                                            string lsCommandProcess = lsCommand;

                                            if (!lsCommandProcess.Contains("."))
                                            {
                                                lsCommandProcess = lsCommandProcess + ".exe";
                                            }
                                            loStringBuilder.AppendLine("   $processExecutable = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsCommandProcess) + "')");
                                            loStringBuilder.AppendLine("   $processTempParameters = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsParameter) + "')");
                                            loStringBuilder.AppendLine("   $processParameters = $processTempParameters.Replace('$dirFiles', [System.IO.Path]::GetDirectoryName($MyInvocation.MyCommand.Path))");

                                            loStringBuilder.AppendLine("   if ((Test-Path -LiteralPath $processExecutable)) {");
                                            loStringBuilder.AppendLine("       if ($processParameters -eq '') {");
                                            loStringBuilder.AppendLine("           Execute-Process -Path $processExecutable -WindowStyle Hidden -ContinueOnError $true");
                                            loStringBuilder.AppendLine("       }");
                                            loStringBuilder.AppendLine("       else {");
                                            loStringBuilder.AppendLine("           Execute-Process -Path $processExecutable -Parameters $processParameters -WindowStyle Hidden -ContinueOnError $true");
                                            loStringBuilder.AppendLine("       }");
                                            loStringBuilder.AppendLine("   }");
                                        }
                                        else
                                        {
                                            // Commands without "%" are resolved either as package
                                            // files or as commands the system finds on its own,
                                            // depending on CheckIfInternalFile.
                                            string lsCommandProcess = lsCommand.Replace("$dirFiles", "");

                                            if (!lsCommandProcess.Contains("."))
                                            {
                                                lsCommandProcess = lsCommandProcess + ".exe";
                                            }

                                            // CheckIfInternalFile is inherited from
                                            // clsNextDeployment. When it returns true, the
                                            // executable is taken from the Files subfolder and
                                            // guarded by Test-Path.
                                            if (clsNextDeployment.CheckIfInternalFile(lsCommandProcess))
                                            {
                                                loStringBuilder.AppendLine("   $processExecutable = [System.IO.Path]::GetDirectoryName($MyInvocation.MyCommand.Path) + '\\Files\\" + EscapeSingleQuoted(lsCommandProcess) + "'");
                                                loStringBuilder.AppendLine("   $processTempParameters = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsParameter) + "')");
                                                loStringBuilder.AppendLine("   $processParameters = $processTempParameters.Replace('$dirFiles', [System.IO.Path]::GetDirectoryName($MyInvocation.MyCommand.Path))");
                                                loStringBuilder.AppendLine("   if ((Test-Path -LiteralPath $processExecutable)) {");
                                                loStringBuilder.AppendLine("       if ($processParameters -eq '') {");
                                                loStringBuilder.AppendLine("	Execute-Process -Path $processExecutable -WindowStyle Hidden -ContinueOnError $true");
                                                loStringBuilder.AppendLine("       }");
                                                loStringBuilder.AppendLine("       else {");
                                                loStringBuilder.AppendLine("	Execute-Process -Path $processExecutable -Parameters $processParameters -WindowStyle Hidden -ContinueOnError $true");
                                                loStringBuilder.AppendLine("       }");
                                                loStringBuilder.AppendLine("   }");
                                            }
                                            else
                                            {
                                                // Other commands are passed to Execute-Process as
                                                // written, without a path or a Test-Path guard.
                                                loStringBuilder.AppendLine("   $processExecutable = '" + EscapeSingleQuoted(lsCommandProcess) + "'");
                                                // For setx, the parameters stay in a plain
                                                // single-quoted string without
                                                // ExpandEnvironmentVariables. References such as
                                                // %PATH% therefore reach setx unexpanded.
                                                if (lsCommandProcess.ToLower().Contains("setx"))
                                                {
                                                    loStringBuilder.AppendLine("   $processTempParameters = '" + EscapeSingleQuoted(lsParameter) + "'");
                                                }
                                                else
                                                {
                                                    // The check lowercases the text but the Replace is
                                                    // case-sensitive, so only "Scripts\" exactly is
                                                    // rewritten. For example, "Scripts\run.cmd" becomes
                                                    // "$dirFiles\Files\Scripts\run.cmd" and, at run
                                                    // time, "<scriptdir>\Files\Scripts\run.cmd".
                                                    if (lsParameter.ToLower().Contains("scripts\\"))
                                                    {
                                                        lsParameter = lsParameter.Replace("Scripts\\", "$dirFiles\\Files\\Scripts\\");
                                                    }
                                                    loStringBuilder.AppendLine("   $processTempParameters = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsParameter) + "')");
                                                }
                                                loStringBuilder.AppendLine("   $processParameters = $processTempParameters.Replace('$dirFiles', [System.IO.Path]::GetDirectoryName($MyInvocation.MyCommand.Path))");
                                                loStringBuilder.AppendLine("   if ($processParameters -eq '') {");
                                                loStringBuilder.AppendLine("	Execute-Process -Path $processExecutable -WindowStyle Hidden -ContinueOnError $true");
                                                loStringBuilder.AppendLine("   } else {");
                                                loStringBuilder.AppendLine("	Execute-Process -Path $processExecutable -Parameters $processParameters -WindowStyle Hidden -ContinueOnError $true");
                                                loStringBuilder.AppendLine("	}");
                                            }
                                        }
                                    }
                                }
                                lsLastCommand = lsCommand;
                            
                                break;

                        }
                        // After any launch row, lsLastCommand holds the raw command text,
                        // replacing the value set inside the default case.
                        lsLastCommand = lrwRow["command"].ToString();
                        clsNextDeployment.writeToLogFile("settings lastcommand to: " + lsLastCommand, false);
                        break;
                    // Opens a block that runs only when the installed UI culture's LCID equals the
                    // command value, for example "1031". No closing brace is written here; a later
                    // endcheck row must supply it.
                    case "checklanguagecode":
                        loStringBuilder.AppendLine("# checklanguagecode " + lrwRow["command"].ToString());
                        loStringBuilder.AppendLine("if ([CultureInfo]::InstalledUICulture.LCID.ToString() -eq '" + EscapeSingleQuoted(lrwRow["command"].ToString()) + "')");
                        loStringBuilder.AppendLine("{");

                        break;
                    // Calls the ADD-PATH or REMOVE-PATH function injected at the execution-policy
                    // marker. Without that marker in the template, the call has nothing to resolve
                    // to.
                    case "addpath":
                        loStringBuilder.AppendLine("# addpath " + lrwRow["command"].ToString());
                        loStringBuilder.AppendLine("Add-Path '" + EscapeSingleQuoted(lrwRow["command"].ToString()) + "'");
                        break;
                    case "removepath":
                        loStringBuilder.AppendLine("# removepath " + lrwRow["command"].ToString());
                        loStringBuilder.AppendLine("Remove-Path '" + EscapeSingleQuoted(lrwRow["command"].ToString()) + "'");
                        break;
                    // The param value becomes a wildcard name for Remove-MSIApplications.
                    case "removeexistingsoftware":
                        writeToLogFile("this is removeexistingsoftware!!!" + lrwRow["param"].ToString(), false);
                        string lsProductCode = lrwRow["command"].ToString();
                        loStringBuilder.AppendLine("	Remove-MSIApplications -WildCard -Name '" + EscapeSingleQuoted(lrwRow["param"].ToString()) + "'");
                        break;
                    // Parses an msiexec argument list into MSI file, patch, product code,
                    // transform and extra properties. It then emits one Execute-MSI call:
                    // uninstall by product code, patch, or install with optional transform and
                    // properties.
                    case "msiexec":
                        writeToLogFile("this is msiexec!!!" + lrwRow["param"].ToString(), false);
                        string lsParameterMSIFile = "";
                        string lsParameterMSTFile = "";
                        string lsParameterMPPFile = "";
                        string lsParameterProductCode = "";
                        string lsParameterMSIParameters = "";
                        Boolean lbMSIInstallType = true;
                        writeToLogFile("!!! " + lrwRow["command"].ToString(), false);
                        // A command starting with "/x", in any case, marks an uninstall.
                        // Everything else is treated as install or patch.
                        if (lrwRow["command"].ToString().ToLower().StartsWith("/x"))
                        {
                            lbMSIInstallType = false;
                            writeToLogFile("found uninstall!!!", false);
                        }

                        try
                        {
                            // Arguments come from the inherited CommandLineToArgs. Any exception
                            // while classifying them is caught below, and whatever was collected
                            // before it is used.
                            string[] laInstallFile = clsNextDeployment.CommandLineToArgs(lrwRow["param"].ToString());

                            for (int forlenz = 0; forlenz < laInstallFile.Length; forlenz++)
                            {
                                bool lbNextParam = false;
                                string lsLine = laInstallFile[forlenz];
                                writeToLogFile("argument!!!" + lsLine, false);
                                // An argument may match several tests. Any match marks it as
                                // consumed so it is not also treated as a property. For example,
                                // the arguments "/i", "app.msi", "TRANSFORMS=de.mst",
                                // "ALLUSERS=1", "INSTALLDIR=C:\x" and "/qn" give file app.msi,
                                // transform de.mst and the property "INSTALLDIR=C:\x".
                                if (lsLine.ToLower().Contains(".msi"))
                                {
                                    lsParameterMSIFile = lsLine;
                                    lbNextParam = true;
                                }
                                if (lsLine.ToLower().Contains(".msp"))
                                {
                                    lsParameterMPPFile = lsLine;
                                    lbNextParam = true;
                                }
                                // The product code is trimmed to the braces, so "PRODUCT={1234}x"
                                // becomes "{1234}". The try blocks cover the Substring calls.
                                if (lsLine.Contains("{") && lsLine.Contains("}"))
                                {
                                    lsParameterProductCode = lsLine;
                                    try
                                    {
                                        if (!lsParameterProductCode.StartsWith("{"))
                                        {
                                            lsParameterProductCode = lsParameterProductCode.Substring(lsParameterProductCode.IndexOf("{"));
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        if (!lsParameterProductCode.EndsWith("}"))
                                        {
                                            lsParameterProductCode = lsParameterProductCode.Substring(0, lsParameterProductCode.IndexOf("}") + 1);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    lbNextParam = true;
                                }
                                // The transform value is cleaned of property prefixes and quotes,
                                // so "TRANSFORMS=\"de.mst\"" becomes "de.mst". Later the folder
                                // part is stripped with Path.GetFileName.
                                if (lsLine.ToLower().Contains(".mst"))
                                {
                                    lsParameterMSTFile = lsLine;

                                    lsParameterMSTFile = lsParameterMSTFile.Replace("TRANSFORMS=", "");
                                    lsParameterMSTFile = lsParameterMSTFile.Replace("TRANSFORMS =", "");
                                    lsParameterMSTFile = lsParameterMSTFile.Replace("\"", "");
                                    lsParameterMSTFile = lsParameterMSTFile.Replace("TSC_TRANSFORM=", "");

                                    lbNextParam = true;
                                }
                                // Only unconsumed NAME=VALUE arguments are passed on. Those
                                // containing REBOOT, ALLUSERS or ROOTDRIVE, those starting with
                                // MSI, and those with an empty value are dropped. Switches without
                                // "=", such as "/qn", are dropped as well.
                                if (lbNextParam == false && lsLine.Contains("="))
                                {
                                    bool lbValidParameter = true;

                                    if (lsLine.Contains("REBOOT"))
                                    {
                                        lbValidParameter = false;
                                    }
                                    if (lsLine.StartsWith("MSI"))
                                    {
                                        lbValidParameter = false;
                                    }
                                    if (lsLine.Contains("ALLUSERS"))
                                    {
                                        lbValidParameter = false;
                                    }
                                    if (lsLine.Contains("ROOTDRIVE"))
                                    {
                                        lbValidParameter = false;
                                    }
                                    if (lsLine.Trim().EndsWith("="))
                                    {
                                        lbValidParameter = false;
                                    }
                                    if (lbValidParameter == true)
                                    {
                                        lsParameterMSIParameters = lsParameterMSIParameters + " " + lsLine;
                                    }
                                }


                            }
                        }
                        catch
                        {
                        }

                        // Each property was added with a leading space; the first one is removed
                        // here.
                        if (lsParameterMSIParameters.StartsWith(" "))
                        {
                            lsParameterMSIParameters = lsParameterMSIParameters.Substring(1);
                        }

                        clsNextDeployment.writeToLogFile("chkecking if lslastcommand: " + lsParameterMSIFile + " -> " + lsLastCommand, false);
                        // Uninstall lines need a product code and are emitted in every section
                        // except install (liJump 2).
                        if (!lbMSIInstallType)
                        {
                            // An empty product code still produces an Execute-MSI line, with an
                            // empty path.
                            if (liJump != 2)
                            {
                                loStringBuilder.AppendLine("	" + "Execute-MSI -Action Uninstall -Path '" + EscapeSingleQuoted(lsParameterProductCode) + "'");
                            }
                        }
                        else
                        {
                            // An install whose MSI file equals lsLastCommand, normally the
                            // previous MSI row's file, is skipped, so consecutive rows for the
                            // same MSI give one call.
                            if (lsParameterMSIFile != lsLastCommand)
                            {
                                // A patch row emits a patch call naming both the MSI and the .msp
                                // file, and ignores transform and properties.
                                if (lsParameterMPPFile != "")
                                {
                                    loStringBuilder.AppendLine("	" + "Execute-MSI -Action Patch -Path '" + EscapeSingleQuoted(lsParameterMSIFile) + "' -Path '" + EscapeSingleQuoted(lsParameterMPPFile) + "'");
                                }
                                else if (lsLastAddString == "" || lsLastAddString != lsParameterProductCode)
                                {
                                    if (lsParameterMSIParameters != "")
                                    {
                                        lsParameterMSIParameters = " " + lsParameterMSIParameters;
                                    }
                                    if (lsParameterMSTFile != "")
                                    {
                                        try
                                        {
                                            // Only the transform's file name is kept. For example,
                                            // "C:\t\de.mst" becomes "de.mst".
                                            lsParameterMSTFile = Path.GetFileName(lsParameterMSTFile);
                                        }
                                        catch
                                        {
                                        }

                                        if (lsParameterMSIParameters.Trim() == "")
                                        {
                                            loStringBuilder.AppendLine("	" + "Execute-MSI -Action Install -Path '" + EscapeSingleQuoted(lsParameterMSIFile) + "' -Transform '" + EscapeSingleQuoted(lsParameterMSTFile) + "'");
                                        }
                                        else
                                        {
                                            loStringBuilder.AppendLine("	" + "Execute-MSI -Action Install -Path '" + EscapeSingleQuoted(lsParameterMSIFile) + "' -Transform '" + EscapeSingleQuoted(lsParameterMSTFile) + "' -AddParameters '" + EscapeSingleQuoted(lsParameterMSIParameters.Trim()) + "'");
                                        }
                                    }
                                    else
                                    {
                                        if (lsParameterMSIParameters.Trim() == "")
                                        {
                                            loStringBuilder.AppendLine("	" + "Execute-MSI -Action Install -Path '" + EscapeSingleQuoted(lsParameterMSIFile) + "'");
                                        }
                                        else
                                        {
                                            loStringBuilder.AppendLine("	" + "Execute-MSI -Action Install -Path '" + EscapeSingleQuoted(lsParameterMSIFile) + "' -AddParameters '" + EscapeSingleQuoted(lsParameterMSIParameters.Trim()) + "'");
                                        }
                                    }
                                }
                            }
                            
                        }
                        // lsLastCommand is set to the MSI file even for uninstall rows, which is
                        // what the duplicate check above compares against.
                        lsLastCommand = lsParameterMSIFile;
                        break;

                    // Three path forms are handled. A path starting with "%" is expanded, one
                    // containing ":\" is used as an absolute path, and anything else is taken
                    // under "files" in the session's current location, not the script folder.
                    case "removefile":
                        if (lrwRow["command"].ToString().StartsWith("%"))
                        {
                            loStringBuilder.AppendLine("   $filepath = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lrwRow["command"].ToString()) + "')");
                        }
                        else if (lrwRow["command"].ToString().Contains(@":\"))
                        {
                            loStringBuilder.AppendLine("   $filepath = '" + EscapeSingleQuoted(lrwRow["command"].ToString()) + "'");
                        }
                        else
                        {
                            loStringBuilder.AppendLine("   $filepath = (Get-Item -Path '.\\' -Verbose).FullName");
                            loStringBuilder.AppendLine("   $filepath = $filepath + '\\files\\' + '" + EscapeSingleQuoted(lrwRow["command"].ToString()) + "'");
                        }
                        loStringBuilder.AppendLine("	" + "Remove-File -Path $filepath -ContinueOnError $true");
                        // Resetting lsLastCommand lets a following launch or MSI row with the same
                        // command be emitted again. It also ends any run of merged checks.
                        lsLastCommand = "";
                        break;

                    // The command has the form HIVE\key|value. For example,
                    // "HKLM\SOFTWARE\WOW6432Node\App|Mode" removes the value Mode under
                    // HKEY_LOCAL_MACHINE\SOFTWARE\App. Only the prefixes HKCU, HKU and HKCR change
                    // the hive; any other prefix maps to HKEY_LOCAL_MACHINE.
                    case "removeregkey":
                        string hive = @"HKEY_LOCAL_MACHINE";
                        string regpath = lrwRow["command"].ToString();
                        string tvl = "";

                        try
                        {
                            // Drops everything up to and including the first backslash, which is
                            // the hive prefix. Text without a backslash is kept whole, because
                            // IndexOf returns -1.
                            regpath = regpath.Substring(regpath.IndexOf(@"\") + 1);
                        }
                        catch
                        {
                        }
                        try
                        {
                            // Without "|", IndexOf returns -1, Substring throws, and the catch
                            // keeps the path unchanged.
                            regpath = regpath.Substring(0, regpath.IndexOf(System.Convert.ToChar("|")));
                        }
                        catch
                        {
                        }
                        try
                        {
                            // WOW6432Node segments are removed in either spelling, so the key is
                            // written without the 32-bit redirection segment.
                            regpath = regpath.Replace(@"WOW6432Node\", "");
                            regpath = regpath.Replace(@"Wow6432Node\", "");
                        }
                        catch
                        {
                        }

                        try
                        {
                            // Without "|" the index [1] throws, and tvl stays empty, which removes
                            // the whole key.
                            tvl = lrwRow["command"].ToString().Split(System.Convert.ToChar("|"))[1];
                        }
                        catch
                        {
                        }


                        // "HKCU" does not start with "HKU", so the two checks cannot both apply.
                        if (lrwRow["command"].ToString().ToUpper().StartsWith("HKCU"))
                        {
                            hive = @"HKEY_CURRENT_USER";
                        }
                        if (lrwRow["command"].ToString().ToUpper().StartsWith("HKU"))
                        {

                            hive = "HKEY_USERS";
                        }

                        if (lrwRow["command"].ToString().ToUpper().StartsWith("HKCR"))
                        {
                            hive = "HKEY_CLASSES_ROOT";
                        }
                        if (hive != "")
                        {
                            
                            // Both "(default)" and an empty name remove the key itself instead of
                            // a single named value.
                            if (tvl == "(default)" || tvl == "")
                            {
                                loStringBuilder.AppendLine("	" + "Remove-RegistryKey -Key '" + hive + @"\" + EscapeSingleQuoted(regpath) + @"' -ContinueOnError $true");
                            }
                            else
                            {
                                loStringBuilder.AppendLine("	" + "Remove-RegistryKey -Key '" + hive + @"\" + EscapeSingleQuoted(regpath) + @"' -Name '" + EscapeSingleQuoted(tvl) + "' -ContinueOnError $true"); 
                            }
                        }

                        break;
                    // The "%CurrentFolder%\" prefix is removed first. The source is then resolved
                    // like removefile's path, except that relative names are taken from $dirFiles,
                    // a variable of the template script.
                    case "copyfile":
                        string lsSourceFile = lrwRow["command"].ToString();
                        lsSourceFile = lsSourceFile.Replace("%CurrentFolder%\\", "");

                        if (lsSourceFile.StartsWith("%"))
                        {
                            loStringBuilder.AppendLine("   $filesource = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsSourceFile) + "')");
                        }
                        else if (lsSourceFile.Contains(@":\"))
                        {
                            loStringBuilder.AppendLine("   $filesource = '" + EscapeSingleQuoted(lsSourceFile) + "'");
                        }
                        else
                        {
                            // A relative source such as "app.ini" becomes $dirFiles + '\app.ini'
                            // at run time.
                            loStringBuilder.AppendLine("   $filesource = $dirFiles + '\\" + EscapeSingleQuoted(lsSourceFile) + "'");
                        }

                        // The destination is expanded at run time and only its folder is used. For
                        // example, "%ProgramFiles%\App\app.ini" gives the target folder
                        // "<expanded>\App\", and the copied file keeps its source name.
                        loStringBuilder.AppendLine("   $filedestination = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lrwRow["param"].ToString()) + "')");
                        loStringBuilder.AppendLine("   $filetargetfolder = [System.IO.Path]::GetDirectoryName($filedestination) + '\\'");

                        loStringBuilder.AppendLine("   try");
                        loStringBuilder.AppendLine("   {");
                        loStringBuilder.AppendLine("       [System.IO.Directory]::CreateDirectory([System.IO.Path]::GetDirectoryName($filedestination))");
                        loStringBuilder.AppendLine("   }");
                        loStringBuilder.AppendLine("   catch { }");

                        // The destination folder is created first, with errors ignored, because
                        // Copy-File is given only a folder.
                        loStringBuilder.AppendLine("   Copy-File -Path $filesource -Destination $filetargetfolder -ContinueOnError $true");

                        lsLastCommand = "";

                        break;

                    // The source is either an environment path or a folder under "files" in the
                    // current location. Copy-Item -Recurse -Container copies the folder itself
                    // into the destination.
                    case "copyfolder":
                        if (lrwRow["command"].ToString().StartsWith("%"))
                        {
                            loStringBuilder.AppendLine("    $foldersource = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lrwRow["command"].ToString()) + "')");
                        }
                        else
                        {
                            loStringBuilder.AppendLine("    $foldersource = (Get-Item -Path '.\\' -Verbose).FullName");
                            loStringBuilder.AppendLine("    $foldersource = $foldersource + '\\files\\' + '" + EscapeSingleQuoted(lrwRow["command"].ToString()) + "'");
                        }
                        string lsTargetFolder = lrwRow["param"].ToString();

                        // When the target ends in the source folder's own name, that last segment
                        // is trimmed so the copy is not nested. For example, source "Data" with
                        // target "%ProgramData%\Data" copies into "%ProgramData%\", producing
                        // "%ProgramData%\Data". This applies only to targets starting with "%".
                        if (lsTargetFolder.StartsWith("%") && Path.GetFileName(lsTargetFolder).ToLower() == Path.GetFileName(lrwRow["command"].ToString().ToLower()))
                        {
                            lsTargetFolder = lsTargetFolder.Substring(0, lsTargetFolder.Length - Path.GetFileName(lsTargetFolder).Length);
                        }
                        loStringBuilder.AppendLine("    $folderdestination = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsTargetFolder) + "')");

                        loStringBuilder.AppendLine("   try");
                        loStringBuilder.AppendLine("   {");
                        loStringBuilder.AppendLine("       [System.IO.Directory]::CreateDirectory($folderdestination)");
                        loStringBuilder.AppendLine("   }");
                        loStringBuilder.AppendLine("   catch { }");



                        loStringBuilder.AppendLine("try {");
                        loStringBuilder.AppendLine("    Copy-Item -Path $foldersource -Destination $folderdestination -Recurse -Container");
                        loStringBuilder.AppendLine("}");
                        loStringBuilder.AppendLine("catch { }");

                        lsLastCommand = "";
                        break;

                    // A folder path starting with "%" is expanded; anything else, even an absolute
                    // path, is treated as relative to "files" in the current location.
                    case "removefolder":

                        if (lrwRow["command"].ToString().StartsWith("%"))
                        {
                            loStringBuilder.AppendLine("   $folderpath = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lrwRow["command"].ToString()) + "')");
                        }
                        else
                        {
                            loStringBuilder.AppendLine("   $folderpath = (Get-Item -Path '.\\' -Verbose).FullName");
                            loStringBuilder.AppendLine("   $folderpath = $folderpath + '\\files\\' + '" + EscapeSingleQuoted(lrwRow["command"].ToString()) + "'");
                        }

                        loStringBuilder.AppendLine("	Remove-Folder -Path $folderpath -ContinueOnError $true");


                        lsLastCommand = "";
                        break;

                    // The key is parsed exactly as for removeregkey. The param has the form
                    // TYPE|VALUE. For example, command "HKCU\Software\App|Lang" with param
                    // "REG_SZ|de" gives Set-RegistryKey -Key 'HKEY_CURRENT_USER\Software\App'
                    // -Name 'Lang' -Value 'de' -Type 'String'.
                    case "addregkey":

                        string hive2 = @"HKEY_LOCAL_MACHINE";
                        string regpath2 = lrwRow["command"].ToString();
                        string regname2 = "";
                        string regtype = "";
                        string regvalue = "";

                        try
                        {
                            regpath2 = regpath2.Substring(regpath2.IndexOf(@"\") + 1);
                        }
                        catch
                        {
                        }
                        try
                        {
                            regpath2 = regpath2.Substring(0, regpath2.IndexOf(System.Convert.ToChar("|")));
                        }
                        catch
                        {
                        }
                        try
                        {
                            regpath2 = regpath2.Replace(@"WOW6432Node\", "");
                            regpath2 = regpath2.Replace(@"Wow6432Node\", "");
                        }
                        catch
                        {
                        }

                        try
                        {
                            regname2 = lrwRow["command"].ToString().Split(System.Convert.ToChar("|"))[1];
                        }
                        catch
                        {
                        }

                        if (lrwRow["command"].ToString().ToUpper().StartsWith("HKCU"))
                        {
                            hive2 = @"HKEY_CURRENT_USER";
                        }
                        if (lrwRow["command"].ToString().ToUpper().StartsWith("HKU"))
                        {
                            hive2 = "HKEY_USERS";

                        }
                        if (lrwRow["command"].ToString().ToUpper().StartsWith("HKCR"))
                        {
                            hive2 = "HKEY_CLASSES_ROOT";
                        }



                        if (hive2 != "")
                        {

                            try
                            {
                                // Without "|" the index [1] throws and the value stays empty,
                                // while index [0] below still yields the whole param as the type.
                                regvalue = lrwRow["param"].ToString().Split(System.Convert.ToChar("|"))[1];
                            }
                            catch
                            {
                            }

                            try
                            {
                                regtype = lrwRow["param"].ToString().Split(System.Convert.ToChar("|"))[0];
                            }
                            catch
                            {
                            }

                            // Nothing is written when the type is empty, for example when the
                            // param column is empty.
                            if (regtype != "")
                            {
                                string regvaluetype = "String";
                                // Only REG_EXPAND_SZ and REG_DWORD get their own types; every
                                // other type name, such as REG_MULTI_SZ, is written as String.
                                switch (regtype)
                                {
                                    case "REG_EXPAND_SZ":
                                        regvaluetype = "ExpandString";
                                        break;
                                    case "REG_DWORD":
                                        regvaluetype = "DWord";
                                        break;
                                    default:
                                        regvaluetype = "String";
                                        break;
                                }

                                loStringBuilder.AppendLine("	" + "Set-RegistryKey -Key '" + hive2 + @"\" + EscapeSingleQuoted(regpath2) + @"' -Name '" + EscapeSingleQuoted(regname2) + "' -Value '" + EscapeSingleQuoted(regvalue) + "' -Type '" + regvaluetype + "' -ContinueOnError $true");
                            }
                        }
                        
                        lsLastCommand = "";
                        break;
                    // The command is the full shortcut file path and the param holds the target,
                    // optionally followed by "|"-separated fields. Only the first field, the
                    // target, is used in the emitted New-Shortcut.
                    case "addshortcut":
                        string lsShortcutTarget = "";
                        string lsShortcutFile = "";
                        string lsShortcutFolder = "";

                        // With "|" present, the target is the first field; without it, the whole
                        // param is the target.
                        if (lrwRow["param"].ToString().Contains("|"))
                        {
                            try
                            {
                                lsShortcutTarget = lrwRow["param"].ToString().Split(System.Convert.ToChar("|"))[0];
                            }
                            catch
                            {
                            }
                            try
                            {
                                string lsShortcutRootDir = lrwRow["param"].ToString().Split(System.Convert.ToChar("|"))[1];
                            }
                            catch
                            {
                            }
                            try
                            {
                                string lsShortcutWorkDir = lrwRow["param"].ToString().Split(System.Convert.ToChar("|"))[2];
                            }
                            catch
                            {
                            }
                            try
                            {
                                string lsShortcutArgs = lrwRow["param"].ToString().Split(System.Convert.ToChar("|"))[3];
                            }
                            catch
                            {
                            }
                            try
                            {
                                string lsShortcutIconFile = lrwRow["param"].ToString().Split(System.Convert.ToChar("|"))[4];
                            }
                            catch
                            {
                            }

                            try
                            {
                                // Path.GetFileName and GetDirectoryName split the shortcut path.
                                // For example, "%CommonStartMenu%\App\App.lnk" gives the folder
                                // "%CommonStartMenu%\App" and the file "App.lnk". Invalid path
                                // characters are caught and leave the parts empty.
                                lsShortcutFile = Path.GetFileName(lrwRow["command"].ToString());
                            }
                            catch
                            {
                            }
                            try
                            {
                                lsShortcutFolder = Path.GetDirectoryName(lrwRow["command"].ToString());
                            }
                            catch
                            {
                            }
                        }
                        else
                        {
                            try
                            {
                                lsShortcutTarget = lrwRow["param"].ToString();
                            }
                            catch
                            {
                            }
                            try
                            {
                                lsShortcutFile = Path.GetFileName(lrwRow["command"].ToString());
                            }
                            catch
                            {
                            }
                            try
                            {
                                lsShortcutFolder = Path.GetDirectoryName(lrwRow["command"].ToString());
                            }
                            catch
                            {
                            }
                        }
                        // No shortcut is written when the command has no file name part, such as a
                        // path ending in a backslash.
                        if (lsShortcutFile != "")
                        {

                            loStringBuilder.AppendLine("   $shortcutpath = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsShortcutFolder + "\\" + lsShortcutFile) + "')");
                            loStringBuilder.AppendLine("   $shortcuttarget = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsShortcutTarget) + "')");

                            loStringBuilder.AppendLine("   try");
                            loStringBuilder.AppendLine("   {");
                            loStringBuilder.AppendLine("       [System.IO.Directory]::CreateDirectory([System.IO.Path]::GetDirectoryName($shortcutpath))");
                            loStringBuilder.AppendLine("   }");
                            loStringBuilder.AppendLine("   catch { }");

                            loStringBuilder.AppendLine("	New-Shortcut -Path $shortcutpath -TargetPath $shortcuttarget -ContinueOnError $true");

                        }
                        lsLastCommand = "";
                        break;


                    // Copies a folder from "files" over an existing target with -Force. The
                    // "%CurrentFolder%\" prefix is removed from the source first.
                    case "expandfolder":

                        string lsExpSource = lrwRow["command"].ToString();
                        lsExpSource = lsExpSource.Replace("%CurrentFolder%\\", "");

                        string lsExpTargetX64 = lrwRow["param"].ToString();

                        loStringBuilder.AppendLine("$checkFolder = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsExpTargetX64) + "')");

                        // The copy runs only if the expanded target already exists, so this action
                        // never creates the destination.
                        loStringBuilder.AppendLine("if ((Test-Path -LiteralPath $checkFolder)) {");
                        loStringBuilder.AppendLine("    $foldersource = (Get-Item -Path '.\\' -Verbose).FullName");
                        loStringBuilder.AppendLine("    $foldersource = $foldersource + '\\files\\' + '" + EscapeSingleQuoted(lsExpSource) + "'");
                        loStringBuilder.AppendLine("    $folderdestination = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lsExpTargetX64) + "')");

                        loStringBuilder.AppendLine("try {");
                        loStringBuilder.AppendLine(@"           Copy-Item -Path $foldersource -Destination $folderdestination -Recurse -Container -Force");
                        loStringBuilder.AppendLine("}");
                        loStringBuilder.AppendLine("catch { }");
                        loStringBuilder.AppendLine("} ");

                            lsLastCommand = "";
                        break;

                    // Stores the param in a script variable named "variable" followed by the
                    // command text. For example, command "Lang" with param "de" emits
                    // ${variableLang} = 'de', which checkvariable rows compare later.
                    case "setvariable":
                        loStringBuilder.AppendLine("#setvariable");
                        // Braces keep names containing spaces or symbols valid;
                        // EscapeBracedVariableName protects backticks and braces inside the name.
                        loStringBuilder.AppendLine("${variable" + EscapeBracedVariableName(lrwRow["command"].ToString()) + "} = '" + EscapeSingleQuoted(lrwRow["param"].ToString()) + "'");
                        lsLastCommand = "";
                        break;


                    // Processes to close are handled through $CloseApps in the script header,
                    // which CreateAppDeployScripts builds from these rows, so only lsLastCommand
                    // is reset here.
                    case "killprocess":

                        lsLastCommand = "";
                        if (lsShopProcess == "kill" && lsPackgeTypeId.ToLower() != "97054a19-a3b6-4213-9a30-ad50d7270344")
                        {
                        }
                        break;

                    // Opens a block that runs only on the matching OS architecture. Only "x86" and
                    // "x64" write an "if ... {". Other values write just the detection line.
                    case "checkarchitecture":
                        loStringBuilder.AppendLine("# checkarchitecture " + lrwRow["command"].ToString() + " " + lrwRow["conditionid"].ToString());
                        // -match treats '(x64)' as a regex group, so any SystemType containing
                        // "x64", such as "x64-based PC", makes $os_type $true.
                        loStringBuilder.AppendLine("$os_type = (Get-WmiObject -Class Win32_ComputerSystem).SystemType -match '(x64)'");

                        // The architecture value is lowercased, so "X64" and "x64" select the same
                        // branch.
                        switch (lrwRow["command"].ToString().ToLower())
                        {
                            case "x86":
                                loStringBuilder.AppendLine("if($os_type -eq $false) {");
                                break;
                            case "x64":
                                loStringBuilder.AppendLine("if($os_type -eq $true) {");
                                break;
                            default:
                                break;
                        }
                        lsLastCommand = "";
                        break;
                    // Tests for a registry key, not a value, using Test-Path -PathType Container.
                    case "checkregistry":
                        // A run of consecutive checkregistry rows opens a single block from the
                        // first row. Later rows in the run write nothing until another action type
                        // or endcheck intervenes.
                        if (lsLastCommand != "checkregistry")
                        {
                            loStringBuilder.AppendLine("# checkregistry " + lrwRow["param"].ToString() + " " + lrwRow["path"].ToString() + " " + lrwRow["conditionid"].ToString());
                            string lsCheckRegistry = lrwRow["path"].ToString();
                            // Short hive prefixes are turned into PowerShell drive names. For
                            // example, "HKLM\SOFTWARE\App" becomes 'HKLM:\SOFTWARE\App'.
                            lsCheckRegistry = lsCheckRegistry.Replace("HKLM\\", "HKLM:\\");
                            lsCheckRegistry = lsCheckRegistry.Replace("HKCU\\", "HKCU:\\");
                            lsCheckRegistry = lsCheckRegistry.Replace("HKCR\\", "HKCR:\\");

                            // The condition "exists", in any case, tests presence; any other
                            // condition value tests absence.
                            if (lrwRow["condition"].ToString().ToLower() == "exists")
                            {
                                loStringBuilder.AppendLine("if (Test-Path -Path '" + EscapeSingleQuoted(lsCheckRegistry) + "' -PathType Container) {");
                            }
                            else
                            {
                                loStringBuilder.AppendLine("if ( -not (Test-Path -Path '" + EscapeSingleQuoted(lsCheckRegistry) + "' -PathType Container) ) {");
                            }
                        }
                        lsLastCommand = "checkregistry";
                        break;
                    // Compares the variable written by a setvariable row with the param value.
                    // Consecutive checkvariable rows are merged in the same way as registry
                    // checks.
                    case "checkvariable":
                        if (lsLastCommand != "checkvariable")
                        {
                            loStringBuilder.AppendLine("# checkvariable " + lrwRow["param"].ToString() + " " + lrwRow["conditionid"].ToString());

                            // "exists" emits an equality test. For example, ${variableLang} -eq
                            // 'de'. Any other condition emits -ne.
                            if (lrwRow["condition"].ToString().ToLower() == "exists")
                            {
                                loStringBuilder.AppendLine("if (${variable" + EscapeBracedVariableName(lrwRow["command"].ToString()) + "} -eq '" + EscapeSingleQuoted(lrwRow["param"].ToString()) + "') {");
                            }
                            else
                            {
                                loStringBuilder.AppendLine("if (${variable" + EscapeBracedVariableName(lrwRow["command"].ToString()) + "} -ne '" + EscapeSingleQuoted(lrwRow["param"].ToString()) + "') {");
                            }
                        }
                        lsLastCommand = "checkvariable";
                        break;
                    // Opens a block that runs when the expanded path exists. Consecutive checkfile
                    // rows share one block.
                    case "checkfile":
                        if (lsLastCommand != "checkfile")
                        {
                            loStringBuilder.AppendLine("# checkfile " + lrwRow["path"].ToString() + " " + lrwRow["conditionid"].ToString());
                            loStringBuilder.AppendLine("$checkFile = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lrwRow["path"].ToString()) + "')");
                            loStringBuilder.AppendLine("if (Test-Path -LiteralPath $checkFile) {");
                        }
                        lsLastCommand = "checkfile";
                        break;
                    // Opens a block that runs when the folder exists. With options "true" the
                    // folder must also be empty.
                    case "checkfolder":
                        if (lsLastCommand != "checkfolder")
                        {
                            loStringBuilder.AppendLine("# checkfolder " + lrwRow["path"].ToString() + " " + lrwRow["conditionid"].ToString() + " " + lrwRow["options"].ToString());

                            loStringBuilder.AppendLine("$hasItems = $false");
                            loStringBuilder.AppendLine("$checkFolder = [System.Environment]::ExpandEnvironmentVariables('" + EscapeSingleQuoted(lrwRow["path"].ToString()) + "')");
                            // Only the exact text "true" turns on the emptiness test. For example,
                            // a folder holding one file sets $hasItems to $true, and the block
                            // then does not run.
                            if (lrwRow["options"].ToString() == "true")
                            {
                                loStringBuilder.AppendLine("if((Get-ChildItem \"$checkFolder\" | Measure-Object).Count -eq 0)");
                                loStringBuilder.AppendLine("{");
                                loStringBuilder.AppendLine("} else { ");
                                loStringBuilder.AppendLine("$hasItems = $true");
                                loStringBuilder.AppendLine(" }");
                            }

                            // Without the emptiness test, $hasItems stays $false and only
                            // existence matters.
                            loStringBuilder.AppendLine("if ((Test-Path -LiteralPath $checkFolder) -and ($hasItems -eq $false)) {");
                        }
                        lsLastCommand = "checkfolder";
                        break;
                    // Closes the most recently opened block and writes a comment naming the
                    // previous action and the row's conditionid.
                    case "endcheck":

                        loStringBuilder.AppendLine("}");
                        
                        // Setting lsLastCommand to "endcheck" lets the next check of the same kind
                        // open a fresh block instead of being merged into the closed one.
                        loStringBuilder.AppendLine("# " + lsLastCommand + " " + lrwRow["conditionid"].ToString());

                        lsLastCommand = "endcheck";
                        break;
                    default:
                        break;
                }
            }
            
        }
    }
}
