/*
 * Builds App-V server deployment files and edits App-V packages. AddDeploymentFiles reads options
 * from a name/value parameter table and places the package's .appv file under the deployment
 * folder. It unpacks the package to read its AppxManifest.xml, then writes a PowerShell import
 * script, an optional command wrapper, and machine and user configuration XML produced by
 * GetDynamicDeploymentFromManifest. That generator parses the manifest text in six separate
 * passes, each appending one section to a shared StringBuilder, so the order of the passes fixes
 * the order of the XML sections. ModifyAppV2 writes an update.twc command batch, hands it with the
 * .appv path to an external executable, and can follow with version rewrites; FindBetween and
 * ReplaceRealPathToAppv are string helpers used along these paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data;
using System.Diagnostics;
using System.Xml.Linq;
using System.Xml;
using System.IO.Compression;
using Newtonsoft.Json;
using System.Windows.Forms;
using System.Threading;
using ZetaLongPaths;

namespace elements
{
    /// <summary>
    /// App-V server variant of clsNextDeployment. It declares no fields of its own; every file
    /// location comes from the inherited InternalPath combined with the static paths on
    /// NextFastPackage, and all diagnostics go through writeToLogFile.
    /// </summary>
    public class clsNextDeploymentAppvServer : clsNextDeployment 
    {
        /// <summary>
        /// Produces every server-side file for one release in NextFastPackage.DeployPath +
        /// InternalPath: &lt;name&gt;.appv, appxmanifest.xml, &lt;name&gt;_DeploymentConfig.xml,
        /// &lt;name&gt;_UserConfig.xml, integrate_into_appv.ps1 and, when enabled,
        /// integrate_into_appv.cmd. Nearly every file and process step sits in its own try block,
        /// so a failed step is logged or ignored and the method carries on with whatever the
        /// earlier steps left behind.
        /// </summary>
        public override void AddDeploymentFiles(DataTable loParameterTable)
        {
            writeToLogFile("addeploymentfildes for appvserver");
            // All options start as empty strings, so a parameter that is absent from the table
            // behaves exactly like one given an empty value; for example, an empty
            // lsAdGroupPattern means no pattern is applied.
            string lsDownloadName = "";
            string lsReleaseInformation = "";
            string lsDeploymentType = "";
            string lsAppVClientId= "";
            string lsAppVReleaseId = "";
            string lsAppVPackageType = "";
            string lsShorts = "";
            string lsExtensions = "";
            string lsEnableCommand = "";
            string lsAdGroupPattern = "";

           


            // Each row is matched on its lower-cased "name" column, and unknown names are ignored.
            // Values are copied as strings without trimming or lowering. If a name occurs in more
            // than one row, the later row wins because it overwrites the variable.
            foreach (DataRow loRowPara in loParameterTable.Rows)
            {
                switch (loRowPara["name"].ToString().ToLower())
                {
                    case "clientid":
                        lsAppVClientId = loRowPara["value"].ToString();
                        break;
                            case "releaseid":
                        lsAppVReleaseId= loRowPara["value"].ToString();
                        break;
                    case "shopdeployment":
                        lsDeploymentType = loRowPara["value"].ToString();
                        break;
                    case "shopdownloadname":
                        lsDownloadName=loRowPara["value"].ToString();
                        break;
                    case "packagetypeid":
                        lsAppVPackageType = loRowPara["value"].ToString();
                        break;
                    case "releasecomment":
                        lsReleaseInformation = loRowPara["value"].ToString();
                        break;
                    case "shopappvinclshort":
                        lsShorts = loRowPara["value"].ToString();
                        break;
                    case "shopappvinclext":
                        lsExtensions = loRowPara["value"].ToString();
                        break;
                    case "shopappvserverenablecmd":
                        lsEnableCommand = loRowPara["value"].ToString();
                        break;
                    case "shopappvserveradgrouppattern":
                        lsAdGroupPattern = loRowPara["value"].ToString();
                        break;
                }
      
            }
            // Default domain for the access grant, used when no row named shopappvserverdomain
            // exists.
            string lsADomain= "RENTENOR";
            string lsADGroup = "";
            // DataTable.Select with a filter expression returns every matching row; the loop keeps
            // the value of the last one, and with no match lsADGroup stays empty.
            foreach (DataRow loRow in loParameterTable.Select ("name='adgroup'"))
            {
                lsADGroup = loRow["value"].ToString();
            }
            // A non-empty pattern replaces the plain adgroup value. The pattern goes to
            // NextFastPackage.ResolveDownloadName as its pattern argument with an empty download
            // name, and whatever comes back becomes the group. The assignment just below is
            // overwritten at once by that resolved value.
            if (lsAdGroupPattern != "")
            {
                lsADGroup = lsAdGroupPattern;
                writeToLogFile("shopappvserveradgrouppattern is " + lsAdGroupPattern);
                lsADGroup = NextFastPackage.ResolveDownloadName("", lsAdGroupPattern, lsReleaseInformation
                    , true, lsDeploymentType, loParameterTable);
                writeToLogFile("shopappvserveradgrouppattern resolved " + lsADGroup);
            }

            // As with adgroup, the last matching row wins. Without such a row the default domain
            // above stays.
            foreach (DataRow loRow in loParameterTable.Select ("name='shopappvserverdomain'"))
            {
                lsADomain = loRow["value"].ToString();
            }

            // Both integrations default to on. Only the exact lowercase value "disabled" turns one
            // off, so "Disabled" or " disabled" leave it on. These flags become the Enabled
            // attributes of the Shortcuts and FileTypeAssociations sections of both configuration
            // files.
            bool lbEnableShortCuts = true;
            bool lbEnableExtensions = true;
            if (lsShorts== "disabled")
            {
                lbEnableShortCuts = false;
            }

            if (lsExtensions== "disabled")
            {
                lbEnableExtensions = false;
            }

            // lsIntegrateApps receives the script text later and stays empty if building it fails,
            // in which case an empty script file is written. lsUserInitializeText is never filled
            // in this method and is passed empty to both configuration calls.
            string lsIntegrateApps = "";
            string lsUserInitializeText = "";
       
            // Logs the two flags so the effect of shopappvinclshort and shopappvinclext can be
            // checked after a run.
            writeToLogFile("enableshortcuts: " + lbEnableShortCuts.ToString());
            writeToLogFile("enableextensions: " + lbEnableExtensions.ToString());



            string lsAppvDownloadName = "";


            // Resolves the base file name from shopdownloadname with an empty pattern. Every later
            // output name derives from this value, for example <name>.appv and
            // <name>_DeploymentConfig.xml, and the generated script embeds it as well.
            lsAppvDownloadName =NextFastPackage.ResolveDownloadName(lsDownloadName, "", lsReleaseInformation, true, lsDeploymentType, loParameterTable);
            // Covers placing and unpacking the package. An exception that escapes the inner
            // catches is logged with the gui_addfiles prefix, and the method still goes on to read
            // the manifest.
            try
            {
                writeToLogFile("opening appvfile: " + NextFastPackage.DeployPath + InternalPath + "\\" + lsAppvDownloadName + ".appv");
                // A package already at the target path is used as is. The search below runs only
                // when it is missing.
                if (System.IO.File.Exists(NextFastPackage.DeployPath + InternalPath + "\\" + lsAppvDownloadName + ".appv")) 
                {
                    writeToLogFile("file exists");
                }
                else
                {
                    writeToLogFile("file does not exist");
                    try
                    {

                        // Searches NextFastPackage.FinalZipPath recursively for .appv files
                        // through ZetaLongPaths, which copes with paths longer than the classic
                        // Windows limit. Every file found is moved onto the same target name with
                        // overwrite, so with several matches the target ends up holding whichever
                        // file was moved last in enumeration order.
                        foreach (ZetaLongPaths.ZlpFileInfo loAppvFile in ZetaLongPaths.ZlpIOHelper.GetFiles(NextFastPackage.FinalZipPath, "*.appv", System.IO.SearchOption.AllDirectories))
                        {
                            try
                            {
                                // Creating the folder is repeated for each file found. A folder
                                // that already exists is not an error, and any failure is ignored
                                // so the move is still attempted.
                                ZetaLongPaths.ZlpIOHelper.CreateDirectory (NextFastPackage.DeployPath + InternalPath);
                            }
                            catch { }
                            try
                            {
                                // The third argument allows an existing target to be replaced, and
                                // a failed move is ignored.
                                ZetaLongPaths.ZlpIOHelper.MoveFile(loAppvFile.FullName, NextFastPackage.DeployPath + InternalPath + "\\" + lsAppvDownloadName + ".appv", true);

                            }
                            catch { }
                            try
                            {
                                // The comparison ignores case, so the target file itself is never
                                // deleted, for example when FinalZipPath lies under the deployment
                                // folder. After a successful move the source no longer exists, so
                                // this delete only removes a file that a failed move left behind.
                                if (loAppvFile.FullName.ToLower() != (NextFastPackage.DeployPath +InternalPath+ "\\" + lsAppvDownloadName + ".appv").ToLower())
                                {
                                    ZetaLongPaths.ZlpIOHelper.DeleteFile(loAppvFile.FullName);
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
                try
                {
                    // The extraction folder must exist before the archiver writes into it.
                    // Directory.CreateDirectory succeeds without change if the folder is already
                    // there.
                    System.IO.Directory.CreateDirectory(NextFastPackage.ExtractedPath);
                }
                catch { }

                try
                {
                    // Runs the archiver at NextFastPackage.sevenzPath hidden, with x, an -o target
                    // of ExtractedPath and -y, which unpacks the .appv zip container over any
                    // earlier contents without prompting. WaitForExit makes the manifest read
                    // below wait for the extraction. If the tool cannot start, the exception is
                    // swallowed and the read finds whatever the folder already held, or nothing.
                    Process loProcess = new Process();
                    loProcess.StartInfo.FileName = NextFastPackage.sevenzPath;
                    loProcess.StartInfo.Arguments = "x \"" + NextFastPackage.DeployPath + InternalPath + "\\" + lsAppvDownloadName + ".appv\" -o\"" + NextFastPackage.ExtractedPath + "\" -y";
                    loProcess.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    loProcess.Start();
                    loProcess.WaitForExit();

                }
                catch { }
            }
            catch (Exception ex)
            {
                writeToLogFile("gui_addfiles: " + ex.Message);
            }
            // Stays empty when the extracted manifest is missing. GetDynamicDeploymentFromManifest
            // then fails every parse and emits only its fixed skeleton with an empty PackageId and
            // DisplayName.
            string lsAppXManifest = "";
            try
            {
                lsAppXManifest = System.IO.File.ReadAllText(NextFastPackage.ExtractedPath +"\\appxmanifest.xml");
            }
            catch { }
            
            try
            {
                // Copies the extracted manifest next to the package, overwriting an earlier copy.
                // A missing source is ignored.
                ZetaLongPaths.ZlpIOHelper.CopyFile(NextFastPackage.ExtractedPath + "\\appxmanifest.xml", NextFastPackage.DeployPath + InternalPath + "\\appxmanifest.xml",true);
            }
            catch { }

            // Builds the import script in memory; it is written to disk further down. Each cmdlet
            // runs in its own PowerShell Try/Catch, so a failure in one step does not stop the
            // later steps from running.
            try
            {
                StringBuilder lcBuffer = new StringBuilder();
                lcBuffer.AppendLine("Try {");
                // Tries to lift the execution policy for the session that runs the script, and
                // ignores a refusal.
                lcBuffer.AppendLine("Set-ExecutionPolicy Unrestricted");
                lcBuffer.AppendLine("}");
                lcBuffer.AppendLine("Catch { }");
                lcBuffer.AppendLine("Try {");
                // Loads the App-V server cmdlets used below. If the module is missing, the later
                // Try blocks fail one by one and the script still finishes.
                lcBuffer.AppendLine("import-module appvserver");
                lcBuffer.AppendLine("}");
                lcBuffer.AppendLine("Catch { }");
                lcBuffer.AppendLine("");
                // $PSScriptRoot is the folder that holds the running script. The script therefore
                // finds the package and its configuration only while it stays in the same folder
                // as <name>.appv and <name>_DeploymentConfig.xml, which is where this method
                // writes all three.
                lcBuffer.AppendLine("$appvshare = $PSScriptRoot");
                // Values go into PowerShell single-quoted strings, where a quote is escaped by
                // doubling it. For example, a group Sales'Team becomes 'Sales''Team'. A null value
                // is written as an empty string.
                lcBuffer.AppendLine("$SecurityGroupName = '" + (lsADGroup ?? "").Replace("'", "''") + "'");
                lcBuffer.AppendLine("$SecurityDomainName = '" + (lsADomain ?? "").Replace("'", "''") + "'");
                lcBuffer.AppendLine("");
                // The package path uses the full resolved name, including any folder part it may
                // contain.
                lcBuffer.AppendLine("$mainpackage = $appvshare + '\\" + (lsAppvDownloadName ?? "").Replace("'", "''") + ".appv'");
                lcBuffer.AppendLine("$deploymentconfig =  $appvshare + '\\" + (lsAppvDownloadName ?? "").Replace("'", "''") + "_DeploymentConfig.xml'");
                // Inside single quotes '\' is a literal backslash, so a domain DOM and a group
                // USERS give the grant target DOM\USERS.
                lcBuffer.AppendLine("$domainandgroup = $SecurityDomainName + '\\' + $SecurityGroupName");
                lcBuffer.AppendLine("Try {");
                lcBuffer.AppendLine("import-appvserverpackage -PackagePath $mainpackage");
                lcBuffer.AppendLine("}");
                lcBuffer.AppendLine("Catch { }");
                lcBuffer.AppendLine("");
                // Both ids start as empty strings, so the grant, configuration and publish steps
                // receive '' when the manifest cannot be read.
                lcBuffer.AppendLine("$mainpackageid = ''");
                lcBuffer.AppendLine("$mainversionid = ''");
                lcBuffer.AppendLine("");
                // Reads the ids from the appxmanifest.xml inside the .appv zip itself rather than
                // from the import result. The entry name is matched case-insensitively, copied
                // into a memory stream and read back as text.
                lcBuffer.AppendLine("try");
                lcBuffer.AppendLine("{");
                lcBuffer.AppendLine("	[Reflection.Assembly]::LoadWithPartialName('System.IO.Compression.FileSystem')");
                lcBuffer.AppendLine("	$zipstream = [System.IO.Compression.ZipFile]::OpenRead($mainpackage)");
                lcBuffer.AppendLine("");
                lcBuffer.AppendLine("    foreach($zippedfile in $zipstream.Entries)");
                lcBuffer.AppendLine("    {");
                lcBuffer.AppendLine("        if($zippedfile.Name.ToLower() -eq 'appxmanifest.xml')");
                lcBuffer.AppendLine("        {");
                lcBuffer.AppendLine("            $memorystream = New-Object System.IO.MemoryStream");
                lcBuffer.AppendLine("            $file = $zippedfile.Open()");
                lcBuffer.AppendLine("            $file.CopyTo($memorystream)");
                lcBuffer.AppendLine("            $file.Close");
                lcBuffer.AppendLine("            $memorystream.Position=0;");
                lcBuffer.AppendLine("            $streamread = New-Object System.IO.StreamReader($memorystream)");
                lcBuffer.AppendLine("            $stringstream = $streamread.ReadToEnd()");
                // Takes the 36 characters after the attribute text, which is the length of a GUID
                // in its hyphenated 8-4-4-4-12 form; the version id below is read the same way.
                lcBuffer.AppendLine("            $mainpackageid=$stringstream.Substring($stringstream.IndexOf('appv:PackageId=\"') + 'appv:PackageId=\"'.Length,36)");
                lcBuffer.AppendLine("            $mainversionid=$stringstream.Substring($stringstream.IndexOf('appv:VersionId=\"') + 'appv:VersionId=\"'.Length,36)");
                // Leaves the entry loop as soon as the manifest entry has been read.
                lcBuffer.AppendLine("            break;");
                lcBuffer.AppendLine("        }");
                lcBuffer.AppendLine("    }");
                lcBuffer.AppendLine("}");
                lcBuffer.AppendLine("catch { }");
                lcBuffer.AppendLine("Try {");
                // Gives the domain\group account access to the imported package, identified by the
                // id read above.
                lcBuffer.AppendLine("grant-appvserverpackage -PackageID $mainpackageid -Groups $domainandgroup");
                lcBuffer.AppendLine("}");
                lcBuffer.AppendLine("Catch { }");
                lcBuffer.AppendLine("Try {");
                // Attaches the machine configuration file written by this method to the server
                // package. It must come before publishing so that the published package carries
                // it.
                lcBuffer.AppendLine("Set-AppvServerPackage -PackageID $mainpackageid -DynamicDeploymentConfigurationPath $deploymentconfig");
                lcBuffer.AppendLine("}");
                lcBuffer.AppendLine("Catch { }");
                lcBuffer.AppendLine("Try {");
                // Publishing comes last, once access and configuration are in place.
                lcBuffer.AppendLine("Publish-AppvServerPackage -PackageID $mainpackageid -Verbose");
                lcBuffer.AppendLine("}");
                lcBuffer.AppendLine("Catch { }");
                // Keeps the script text for the write below. If building it threw, lsIntegrateApps
                // remains empty.
                lsIntegrateApps = (lcBuffer.ToString());


            }
            catch { }
            
            try
            {
                // Removes a script of this name lying directly in DeployPath. The new script is
                // written into DeployPath + InternalPath further down, and a failed delete is
                // ignored.
                System.IO.File.Delete(NextFastPackage.DeployPath + "\\integrate_into_appv.ps1");
            }
            catch { }
            



            // Any lsType other than "user" makes the generator return the full
            // DeploymentConfiguration document, which holds both a user part and a machine part.
            try
            {
                writeToLogFile("adding machine");
                string lsNewBuffer = "";
                
                // An empty manifest string still yields a skeleton document, so this file is
                // written even when extraction failed.
                lsNewBuffer = GetDynamicDeploymentFromManifest(lsAppXManifest, "machine", lbEnableShortCuts, lbEnableExtensions, lsUserInitializeText);
                writeToLogFile("mybuffer: "+lsNewBuffer);

               
                // Encoding.UTF8.GetBytes emits no byte-order mark, and the generated XML has no
                // declaration, so the file is plain UTF-8 text.
                Byte[] buffer = System.Text.Encoding.UTF8.GetBytes(lsNewBuffer);
                MemoryStream memoryStream = new MemoryStream(buffer);


                memoryStream.Seek(0, SeekOrigin.Begin);
                writeToLogFile("adding machine default: " + System.IO.Path.GetFileName(lsAppvDownloadName) + "_DeploymentConfig.xml");
                // Path.GetFileName drops any folder part of the resolved name, so "sub\App" gives
                // App_DeploymentConfig.xml. The script builds its $deploymentconfig path from the
                // full name, and the two agree only when the name contains no folder part.
                System.IO.File.WriteAllBytes(NextFastPackage.DeployPath + InternalPath + "\\" + System.IO.Path.GetFileName(lsAppvDownloadName) + "_DeploymentConfig.xml", buffer);

                
            }
            catch (Exception ex)
            {
                writeToLogFile("_machine: " + ex.Message);
            }


            try
            {
                
                string lsNewBuffer = "";

                // "user" yields a standalone UserConfiguration document. Unlike the machine step,
                // a failure here is ignored without logging.
                lsNewBuffer = GetDynamicDeploymentFromManifest(lsAppXManifest, "user", lbEnableShortCuts, lbEnableExtensions,lsUserInitializeText);
                
                
                Byte[] buffer = System.Text.Encoding.UTF8.GetBytes(lsNewBuffer);
                MemoryStream memoryStream = new MemoryStream(buffer);


                memoryStream.Seek(0, SeekOrigin.Begin);
                // Named by the same rule as the machine file, but with the _UserConfig.xml suffix.
                System.IO.File.WriteAllBytes(NextFastPackage.DeployPath + InternalPath + "\\" + System.IO.Path.GetFileName(lsAppvDownloadName) + "_UserConfig.xml", buffer);

                
            }
            catch { }
            {
               
                
               
                // This block always runs, after the user configuration attempt. Encoding.ASCII
                // replaces every character above 127 with '?', so group, domain and file names in
                // the script stay intact only if they are plain ASCII.
                Byte[] buffer = System.Text.Encoding.ASCII.GetBytes(lsIntegrateApps);
                MemoryStream memoryStream = new MemoryStream(buffer);
                memoryStream.Seek(0, SeekOrigin.Begin);
                try
                {
                    // Written next to the package so that $PSScriptRoot in the script resolves to
                    // the package folder.
                    System.IO.File.WriteAllBytes(NextFastPackage.DeployPath + InternalPath + "\\integrate_into_appv.ps1", buffer);
                }
                catch { }

                // Only the exact lowercase value "enabled" of shopappvserverenablecmd produces the
                // command wrapper; any other value, or none, writes no .cmd file.
                if (lsEnableCommand == "enabled")
                {
                    StringBuilder loCmd = new StringBuilder();
                    // The script path is relative (.\), so the wrapper works only when started
                    // with the deployment folder as its current directory.
                    loCmd.AppendLine("powershell.exe -File .\\integrate_into_appv.ps1 -ExecutionPolicy ByPass");
                    Byte[] cmd = System.Text.Encoding.ASCII.GetBytes(loCmd.ToString());
                    memoryStream = new MemoryStream(cmd);
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    try
                    {
                        System.IO.File.WriteAllBytes(NextFastPackage.DeployPath + InternalPath + "\\integrate_into_appv.cmd", cmd);
                    }
                    catch { }
                }
            }



            
        }

        /// <summary>
        /// Returns lsManifestContent exactly as given.
        /// </summary>
        public static string GetNewManifest(string lsManifestContent, DataTable loParameterTable) {
            string lsNewManifest = lsManifestContent;
            return lsNewManifest;
        }

        /// <summary>
        /// Turns manifest text into an App-V dynamic configuration document. "user", in any letter
        /// case, gives a UserConfiguration root; any other value gives a DeploymentConfiguration
        /// root with UserConfiguration and MachineConfiguration parts. The flags set the Enabled
        /// attributes of shortcuts and file type associations. Each pass re-parses the manifest
        /// inside its own try, so manifest text that fails to parse yields the fixed skeleton
        /// without manifest data.
        /// </summary>
        public static string GetDynamicDeploymentFromManifest(string lsManifestContent, string lsType, bool lbEnableShortcuts, bool lbEnableExtensions, string lsUserInitializeText)
        {
            // The first pass fills only these two values, which go into the root element's
            // attributes.
            string lsPackageId = "";
            string lsDisplayName = "";
            try
            {
                XDocument loXmlDocument = XDocument.Parse(lsManifestContent);
                writeToLogFile("parsing " + lsManifestContent);
                writeToLogFile("found " + loXmlDocument.Root.FirstNode.ToString());
                foreach (XElement element in loXmlDocument.Root.Elements())
                {
                    writeToLogFile("nodetype: " + element.NodeType.ToString());
                    if (element.NodeType == XmlNodeType.Element)
                    {
                        
                        writeToLogFile("name: " + element.Name?.ToString());
                        // XName.ToString() returns "{namespace}LocalName", so a suffix test checks
                        // the local name whatever namespace the manifest uses. The same matching
                        // rule applies to every EndsWith test in this method.
                        if (element.Name.ToString().EndsWith("Identity"))
                        {

                            writeToLogFile("found identity");
                            foreach (XAttribute loAttribute in element.Attributes())
                            {
                                writeToLogFile("found attribute: " + loAttribute.Name?.ToString());
                                // Attribute names are lower-cased and matched by suffix, so
                                // "{ns}PackageId" matches "packageid". If several attributes
                                // match, the last one wins.
                                if (loAttribute.Name.ToString().ToLower().EndsWith("packageid"))
                                {
                                    lsPackageId = loAttribute.Value;
                                }
                                if (loAttribute.Name.ToString().ToLower().EndsWith("versionid"))
                                {
                                    string lsVersionId = loAttribute.Value;
                                }




                            }
                        }

                        // Within Properties, the == "" guard keeps the first child whose name ends
                        // in DisplayName.
                        if (element.Name.ToString().EndsWith("Properties"))
                        {

                            writeToLogFile("found Properties");
                            foreach (XElement loNode in element.Elements())
                            {
                                try
                                    {
                                    writeToLogFile("found node: " + loNode.Name?.ToString());
                                    writeToLogFile("found value: " + loNode.Value);
                                    if (loNode.Name.ToString().EndsWith("DisplayName")&&lsDisplayName=="")
                                    {
                                        
                                        lsDisplayName = loNode.Value;
                                    }
                                    
                                }
                                catch { }

                            }
                        }
                            // Direct children of Applications whose names end in DisplayName
                            // overwrite the value without that guard. Such a child therefore
                            // replaces a Properties value whenever Applications comes after
                            // Properties in the manifest.
                            if (element.Name.ToString().EndsWith("Applications"))
                        {

                            writeToLogFile("found Applications");
                            foreach (XElement loNode in element.Elements())
                            {
                                try
                                {
                                    writeToLogFile("found node: " + loNode.Name?.ToString());
                                    writeToLogFile("found value: " + loNode.Value);
                                    if (loNode.Name.ToString().EndsWith("DisplayName"))
                                    {

                                        lsDisplayName = loNode.Value;
                                        }

                                }
                                catch { }

                            }
                        }

                    }

                }
            }
            catch (Exception ex) 
            {
                writeToLogFile("error: " + ex.Message);
            }
           

            // PackageId and the trimmed DisplayName are inserted as found, or as empty strings.
            // The machine variant opens an inner UserConfiguration as well, so both shapes share
            // the closing tag written near the end.
            StringBuilder lcBuffer = new StringBuilder();
            if (lsType.ToLower() == "user")
            {
                lcBuffer.AppendLine("<UserConfiguration PackageId=\"" + lsPackageId + "\" DisplayName=\"" + lsDisplayName.Trim() + "\" IgnorableNamespaces=\"\" xmlns=\"http://schemas.microsoft.com/appv/2010/userconfiguration\">");
            }
            else
            {
                lcBuffer.AppendLine("<DeploymentConfiguration PackageId=\"" + lsPackageId + "\" DisplayName=\"" + lsDisplayName.Trim() + "\" IgnorableNamespaces=\"\" xmlns=\"http://schemas.microsoft.com/appv/2010/deploymentconfiguration\">");
                lcBuffer.AppendLine("<UserConfiguration>");
            }
            // Subsystems holds every section the later passes emit, up to the Services line that
            // closes it.
            lcBuffer.AppendLine("    <Subsystems>");

            // Records whether the Shortcuts wrapper has been opened. It decides the closing tags
            // after this pass and is also read by the re-parse step at the end.
            bool lbIsShortCut = false;

            // Second pass: shortcuts. An extension counts as a shortcut when its serialized text
            // contains AppV.Shortcut anywhere, whether in the Category attribute or in any nested
            // text.
            try
            {
                XDocument loXmlDocument = XDocument.Parse(lsManifestContent);
                foreach (XElement element in loXmlDocument.Root.Elements())
                {

                    if (element.NodeType == XmlNodeType.Element)
                    {
                        if (element.Name.ToString().EndsWith("Extensions"))
                        {
                            foreach (XElement loExtension in element.Elements())
                            {
                                if (loExtension.ToString().Contains("AppV.Shortcut"))
                                {
                                    writeToLogFile("found shortcuts...");
                                    // The wrapper and its Extensions element are opened only once,
                                    // on the first shortcut extension. Every later shortcut goes
                                    // inside the same wrapper.
                                    if (lbIsShortCut == false)
                                    {
                                        if (lbEnableShortcuts)
                                        {
                                            lcBuffer.AppendLine("      <Shortcuts Enabled=\"true\">");
                                        }
                                        else
                                        {
                                            lcBuffer.AppendLine("      <Shortcuts Enabled=\"false\">");
                                        }
                                        lcBuffer.AppendLine("           <Extensions>");
                                    }
                                    lbIsShortCut = true;

                                    // These fields reset for each extension. Within one extension
                                    // every child entry overwrites them, so each field keeps the
                                    // last value seen. If a second entry lacks an Icon, the output
                                    // pairs the first entry's icon with the second entry's other
                                    // fields.
                                    string lsFile = "";
                                    string lsTarget = "";
                                    string lsIcon = "";
                                    string lsArguments = "";
                                    string lsWorkingDirectory ="";
                                    string lsDescription = "";
                                    string lsCommand = "";
                                    string lsId = "";

                                    foreach (XElement loApplication in loExtension.Elements())
                                    {
                                        try
                                        {
                                            foreach (XElement loNode in loApplication.Elements())
                                            {
                                                writeToLogFile(loNode.Name.ToString() + ": " + loNode.Value.ToString());
                                                // Names are lower-cased and matched by suffix, so
                                                // "{ns}File" matches "file"; the other fields below
                                                // follow the same rule.
                                                if (loNode.Name.ToString().ToLower().EndsWith("file"))
                                                {
                                                    lsFile = loNode.Value.ToString();
                                                }
                                                if (loNode.Name.ToString().ToLower().EndsWith("target"))
                                                {
                                                    lsTarget = loNode.Value.ToString();
                                                }
                                                if (loNode.Name.ToString().ToLower().EndsWith("icon"))
                                                {
                                                    lsIcon = loNode.Value.ToString();
                                                }
                                                if (loNode.Name.ToString().ToLower().EndsWith("arguments"))
                                                {
                                                    lsArguments = loNode.Value.ToString();
                                                }
                                                if (loNode.Name.ToString().ToLower().EndsWith("workingdirectory"))
                                                {
                                                    lsWorkingDirectory = loNode.Value.ToString();
                                                }
                                                if (loNode.Name.ToString().ToLower().EndsWith("description"))
                                                {
                                                    lsDescription= loNode.Value.ToString();
                                                }
                                                if (loNode.Name.ToString().ToLower().EndsWith("showcommand"))
                                                {
                                                    lsCommand = loNode.Value.ToString();
                                                }
                                                if (loNode.Name.ToString().ToLower().EndsWith("applicationid"))
                                                {
                                                    lsId = loNode.Value.ToString();
                                                }
                                            }
                                        }
                                        catch { }
                                    }
                                    // ShowCommand falls back to "1" when the manifest gives none,
                                    // so the element is never empty.
                                    if (lsCommand == "")
                                    {
                                        lsCommand = "1";
                                    }
                                    lcBuffer.AppendLine("          <Extension Category=\"AppV.Shortcut\">");
                                    lcBuffer.AppendLine("            <Shortcut>");
                                    lcBuffer.AppendLine("              <File>" + lsFile + "</File>");
                                    lcBuffer.AppendLine("              <Target>" + lsTarget + "</Target>");
                                    lcBuffer.AppendLine("              <Icon>" + lsIcon + "</Icon>");
                                    // Empty arguments are written as a self-closing element
                                    // instead of an empty pair of tags.
                                    if (lsArguments == "")
                                    {
                                        lcBuffer.AppendLine("              <Arguments />");
                                    }else
                                    {
                                        lcBuffer.AppendLine("              <Arguments>" + lsArguments + "</Arguments>");
                                    }
                                    lcBuffer.AppendLine("              <WorkingDirectory>" + lsWorkingDirectory + "</WorkingDirectory>");
                                    lcBuffer.AppendLine("              <Description>" + lsDescription + "</Description>");
                                    lcBuffer.AppendLine("              <ShowCommand>" + lsCommand + "</ShowCommand>");
                                    lcBuffer.AppendLine("              <ApplicationId>" + lsId + "</ApplicationId>");
                                    lcBuffer.AppendLine("            </Shortcut>");
                                    lcBuffer.AppendLine("          </Extension>");



                                }
                            }
                        }



                    }

                }
            }
            catch (Exception ex)
            {
                writeToLogFile("error: " + ex.Message);
            }

            // Closing tags are added only if the wrapper was opened, so the opening and closing
            // tags always balance.
            if (lbIsShortCut == true)
            {
                lcBuffer.AppendLine("           </Extensions>");
                lcBuffer.AppendLine("      </Shortcuts>");
            }

            // Third pass: file type associations. lbIsFileType plays the same role for the
            // FileTypeAssociations wrapper as lbIsShortCut does for shortcuts.
            bool lbIsFileType = false;

            try
            {
                XDocument loXmlDocument = XDocument.Parse(lsManifestContent);
                foreach (XElement element in loXmlDocument.Root.Elements())
                {

                    if (element.NodeType == XmlNodeType.Element)
                    {
                        if (element.Name.ToString().EndsWith("Extensions"))
                        {
                            foreach (XElement loExtension in element.Elements())
                            {
                                // Marks whether the current extension was a file type association.
                                // It is used only for the log line after the association is
                                // handled.
                                bool lbShortCut = false;
                                if (loExtension.ToString().Contains("AppV.FileTypeAssociation"))
                                {

                                    lbShortCut = true;



                                    // Opened once, on the first association. Its Enabled attribute
                                    // follows lbEnableExtensions.
                                    if (lbIsFileType == false)
                                    {
                                        if (lbEnableExtensions)
                                        {
                                            lcBuffer.AppendLine(" <FileTypeAssociations Enabled=\"true\">");
                                        }else
                                        {
                                            lcBuffer.AppendLine(" <FileTypeAssociations Enabled=\"false\">");
                                        }
                                        lcBuffer.AppendLine("           <Extensions>");
                                    }
                                    lbIsFileType = true;
                                    // These fields reset for each extension, and within one
                                    // extension the == "" guards keep the first value found for
                                    // each.
                                    string lsFileExtName = "";
                                    string lsFileExtProgId = "";
                                    string lsContentType = "";
                                    string lsProgIdName = "";
                                    string lsProgIdDesc = "";
                                    string lsProgIdIcon = "";
                                    // Every association extension produces one Extension element,
                                    // even when no extension name or ProgId name is found inside
                                    // it.
                                    lcBuffer.AppendLine("       <Extension Category=\"AppV.FileTypeAssociation\">");
                                    lcBuffer.AppendLine("            <FileTypeAssociation>");

                                    foreach (XElement loElement in loExtension.Elements())
                                    {
                                        foreach (XElement loSubElement in loElement.Elements())
                                        {
                                          

                                            // Recognition relies on the serialized text containing
                                            // "<appv:FileExtension", so it works only when the
                                            // manifest uses the appv prefix for that element. The
                                            // same element under another prefix is not recognised.
                                            if (loSubElement.ToString().Contains("<appv:FileExtension"))
                                            {

                                                writeToLogFile("now parsing"+loSubElement.ToString());
                                                try
                                                {
                                                    foreach (XElement loNode in loSubElement.Elements())
                                                    {
                                                        writeToLogFile(loNode.Name.ToString() + ": " + loNode.Value.ToString());
                                                        // The first child whose lower-cased name ends in
                                                        // "name" supplies the extension, for example ".txt"
                                                        // from appv:Name.
                                                        if (loNode.Name.ToString().ToLower().EndsWith("name")&&lsFileExtName=="")
                                                        {
                                                            lsFileExtName = loNode.Value.ToString();
                                                        }
                                                        if (loNode.Name.ToString().ToLower().EndsWith("progid")&&lsFileExtProgId=="")
                                                        {
                                                            lsFileExtProgId = loNode.Value.ToString();
                                                        }
                                                        if (loNode.Name.ToString().ToLower().EndsWith("contenttype")&&lsContentType=="")
                                                        {
                                                            lsContentType= loNode.Value.ToString();
                                                        }
                                                        
                                                    }
                                                }
                                                catch { }

                                            }
                                            
                                        }
                                    }
                                    // The FileExtension block is written only when a name was
                                    // found. ProgId is always written, even if empty, while
                                    // ContentType appears only when present.
                                    if (lsFileExtName != "") 
                                    {
                                        lcBuffer.AppendLine("              <FileExtension>");
                                        lcBuffer.AppendLine("                <Name>" + lsFileExtName + "</Name>");
                                        lcBuffer.AppendLine("                <ProgId>" + lsFileExtProgId + "</ProgId>");
                                        if (lsContentType != "")
                                        {
                                            lcBuffer.AppendLine("                <ContentType>" + lsContentType + "</ContentType>");
                                        }
                                        lcBuffer.AppendLine("              </FileExtension>");
                                    }
                                    foreach (XElement loElement in loExtension.Elements())
                                    {
                                        foreach (XElement loSubElement in loElement.Elements())
                                        {

                                            

                                            // A second walk over the same grandchildren, this time
                                            // for the ProgId element.
                                            if (loSubElement.ToString().Contains("<appv:ProgId"))
                                            {

                                                writeToLogFile("now parsing" + loSubElement.ToString());
                                                try
                                                {
                                                    foreach (XElement loNode in loSubElement.Elements())
                                                    {
                                                        writeToLogFile(loNode.Name.ToString() + ": " + loNode.Value.ToString());
                                                        // Values beginning with "." are skipped, so an
                                                        // extension-like entry cannot become the ProgId
                                                        // name. Given ".txt" followed by "TxtFile", the name
                                                        // is TxtFile.
                                                        if (loNode.Name.ToString().ToLower().EndsWith("name") && lsProgIdName == "" && loNode.Value.ToString().StartsWith(".") == false)
                                                        {
                                                            lsProgIdName = loNode.Value.ToString();
                                                        }
                                                        if (loNode.Name.ToString().ToLower().EndsWith("description") && lsProgIdDesc == "")
                                                        {
                                                            lsProgIdDesc = loNode.Value.ToString();
                                                        }
                                                        if (loNode.Name.ToString().ToLower().EndsWith("defaulticon") && lsProgIdIcon == "")
                                                        {
                                                            lsProgIdIcon = loNode.Value.ToString();
                                                        }

                                                    }
                                                }
                                                catch { }

                                            }

                                        }
                                    }
                                    // The ProgId block is written only when a name was found.
                                    // Description and DefaultIcon may come out as empty elements.
                                    if (lsProgIdName != "")
                                        {
                                            lcBuffer.AppendLine("              <ProgId>");
                                            lcBuffer.AppendLine("                <Name>" + lsProgIdName + "</Name>");
                                            
                                           
                                            lcBuffer.AppendLine("                <Description>" + lsProgIdDesc + "</Description>");

                                            lcBuffer.AppendLine("                <DefaultIcon>" + lsProgIdIcon + "</DefaultIcon>");




                                        // A third walk over the ProgId element copies its shell
                                        // commands into the block that has just been opened.
                                        foreach (XElement loElement in loExtension.Elements())
                                        {
                                            foreach (XElement loSubElement in loElement.Elements())
                                            {



                                                if (loSubElement.ToString().Contains("<appv:ProgId"))
                                                {

                                                    writeToLogFile("now parsing" + loSubElement.ToString());
                                                    try
                                                    {
                                                        foreach (XElement loNode in loSubElement.Elements())
                                                        {
                                                            writeToLogFile(loNode.Name.ToString() + ": " + loNode.Value.ToString());
                                                            // Each child of the ProgId whose name ends in
                                                            // shellcommands produces its own ShellCommands
                                                            // element.
                                                            if (loNode.Name.ToString().ToLower().EndsWith("shellcommands"))
                                                            {

                                                                lcBuffer.AppendLine("               <ShellCommands>");



                                                                // Each child of ShellCommands is one command, and
                                                                // its fields reset for each one.
                                                                foreach (XElement loSubNode in loNode.Elements())
                                                                {
                                                                    string lsAppId = "";
                                                                    string lsShellCommandName = "";
                                                                    string lsShellCommandFriendly = "";
                                                                    string lsShellCommandLine = "";
                                                                    foreach (XElement loSubSubNode in loSubNode.Elements())
                                                                    {

                                                                       if (loSubSubNode.Name.ToString().ToLower().EndsWith("applicationid"))
                                                                            {
                                                                            lsAppId = loSubSubNode.Value.ToString();
                                                                        }
                                                                        // "FriendlyName" also ends in "name", and the guard
                                                                        // keeps the first match, so whichever of Name or
                                                                        // FriendlyName comes first in the document fills
                                                                        // lsShellCommandName. Given Name "Open" followed by
                                                                        // FriendlyName "Open with", the name is Open.
                                                                        if (loSubSubNode.Name.ToString().ToLower().EndsWith("name") && lsShellCommandName == "")
                                                                        {
                                                                            lsShellCommandName = loSubSubNode.Value.ToString();
                                                                        }

                                                                        if (loSubSubNode.Name.ToString().ToLower().EndsWith("friendlyname"))
                                                                        {
                                                                            lsShellCommandFriendly = loSubSubNode.Value.ToString();
                                                                        }
                                                                        if (loSubSubNode.Name.ToString().ToLower().EndsWith("commandline"))
                                                                        {
                                                                            lsShellCommandLine = loSubSubNode.Value.ToString();
                                                                        }
                                                                    }
                                                                    // An ampersand is escaped only if the value holds no
                                                                    // "&amp;" yet. A value that mixes escaped and raw
                                                                    // ampersands is left as is and may not parse.
                                                                    if (lsShellCommandName.ToLower().Contains("&amp;") == false)
                                                                    {
                                                                        lsShellCommandName = lsShellCommandName.Replace("&", "&amp;");
                                                                    }
                                                                    if (lsShellCommandFriendly.ToLower().Contains("&amp;") == false)
                                                                    {
                                                                        lsShellCommandFriendly = lsShellCommandFriendly.Replace("&", "&amp;");
                                                                    }



                                                                    // A command without a name is skipped. ApplicationId
                                                                    // and CommandLine are written even when empty, while
                                                                    // FriendlyName appears only when present.
                                                                    if (lsShellCommandName != "")
                                                                    {
                                                                        lcBuffer.AppendLine("                        <ShellCommand>");
                                                                        lcBuffer.AppendLine("							<ApplicationId>" + lsAppId+"</ApplicationId>");
                                                                        lcBuffer.AppendLine("							<Name>" + lsShellCommandName + "</Name>");
                                                                        if (lsShellCommandFriendly != "")
                                                                        {
                                                                            lcBuffer.AppendLine("							<FriendlyName>" + lsShellCommandFriendly + "</FriendlyName>");
                                                                        }
                                                                        lcBuffer.AppendLine("							<CommandLine>" + lsShellCommandLine+"</CommandLine>");
                                                                        lcBuffer.AppendLine("						</ShellCommand>");
                                                                    }

                                                                }
                                                                lcBuffer.AppendLine("               </ShellCommands>");
                                                            }
                                                                }
                                                    }
                                                    catch { }

                                                }

                                            }
                                        }






                                            // Closes the ProgId opened above. It lies inside the
                                            // same if, so the tags pair up.
                                            lcBuffer.AppendLine(" </ProgId>");
                                        }
                                        lcBuffer.AppendLine("            </FileTypeAssociation>");
                                    lcBuffer.AppendLine("          </Extension>");

                                }
                                

                                if (lbShortCut == false)
                                {
                                    writeToLogFile("did not find something...");
                                }
                                
                            }
                        }



                    }

                }
            }
            catch (Exception ex)
            {
                writeToLogFile("error: " + ex.Message);
            }

            // The wrapper is closed only if this pass opened it.
            if (lbIsFileType == true)
            {
                lcBuffer.AppendLine("           </Extensions>");
                lcBuffer.AppendLine("      </FileTypeAssociations>");
            }

            // Fourth pass: URL protocols. The wrapper is always written with Enabled="true",
            // whatever the two flags say.
            bool lbIsUrlProtocol = false;

            try
            {
                XDocument loXmlDocument = XDocument.Parse(lsManifestContent);
                foreach (XElement element in loXmlDocument.Root.Elements())
                {

                    if (element.NodeType == XmlNodeType.Element)
                    {
                        if (element.Name.ToString().EndsWith("Extensions"))
                        {
                            foreach (XElement loExtension in element.Elements())
                            {
                                if (loExtension.ToString().Contains("AppV.URLProtocol"))
                                {
                                    writeToLogFile("extensionnodeurlprotocol: " + loExtension.ToString());
                                    writeToLogFile("found urlprotocol...");
                                    if (lbIsUrlProtocol == false)
                                    {
                                        lcBuffer.AppendLine("      <URLProtocols Enabled=\"true\">");
                                        lcBuffer.AppendLine("           <Extensions>");
                                    }
                                    lbIsUrlProtocol = true;
                                    // Every grandchild whose lower-cased name ends in "name"
                                    // overwrites this value, so the last one in document order
                                    // becomes the protocol name. It is written even when empty.
                                    string lsUrlProtocolName = "";
                                    foreach (XElement loElement in loExtension.Elements())
                                    {
                                        try
                                        {
                                            foreach (XElement loNode in loElement.Elements())
                                            {
                                                writeToLogFile(loNode.Name.ToString() + ": " + loNode.Value.ToString());
                                                if (loNode.Name.ToString().ToLower().EndsWith("name"))
                                                {
                                                    lsUrlProtocolName = loNode.Value.ToString();
                                                }
                                                
                                            }
                                        }
                                        catch { }
                                    }
                                    lcBuffer.AppendLine("          <Extension Category=\"AppV.URLProtocol\">");
                                    lcBuffer.AppendLine("            <URLProtocol>");
                                    lcBuffer.AppendLine("              <Name>" + lsUrlProtocolName + "</Name>");

                                    foreach (XElement loElement in loExtension.Elements())
                                    {
                                        try
                                        {
                                            foreach (XElement loSubElement in loElement.Elements())
                                            {
                                                // Only ApplicationURLProtocol children of the
                                                // protocol element produce output below.
                                                if (loSubElement.Name.ToString().ToLower().EndsWith("applicationurlprotocol"))
                                                {
                                                    
                                                    string lsShellCommandsDescription = "";
                                                    string lsShellCommandsDefaultIcon = "";
                                                    string lsShellCommandsFriendlyTypeName = "";
                                                    string lsShellCommandsEditFlags = "";
                                                    foreach (XElement loSubsubElement in loSubElement.Elements())
                                                    {
                                                        if (loSubsubElement.Name.ToString().ToLower().EndsWith("shellcommands"))
                                                        {
                                                            if (loSubsubElement.Name.ToString().ToLower().EndsWith("description"))
                                                            {
                                                                lsShellCommandsDescription = loSubsubElement.Value;
                                                            }
                                                            if (loSubsubElement.Name.ToString().ToLower().EndsWith("defaulticon"))
                                                            {
                                                                lsShellCommandsDefaultIcon = loSubsubElement.Value;
                                                            }
                                                            if (loSubsubElement.Name.ToString().ToLower().EndsWith("friendlytypename"))
                                                            {
                                                                lsShellCommandsFriendlyTypeName = loSubsubElement.Value;
                                                            }
                                                            if (loSubsubElement.Name.ToString().ToLower().EndsWith("editflags"))
                                                            {
                                                                lsShellCommandsEditFlags = loSubsubElement.Value;
                                                            }


                                                        }
                                                    }
                                                    // Each child ending in shellcommands yields one
                                                    // ApplicationURLProtocol element with its own
                                                    // ShellCommands list.
                                                    foreach (XElement loSubsubElement in loSubElement.Elements())
                                                    {
                                                        if (loSubsubElement.Name.ToString().ToLower().EndsWith("shellcommands"))
                                                        {
                                                            lcBuffer.AppendLine("<ApplicationURLProtocol>");

                                                            // Each of these four optional elements is written
                                                            // only when its value is non-empty.
                                                            if (lsShellCommandsDescription != "")
                                                            {
                                                                lcBuffer.AppendLine("<Description>" + lsShellCommandsDescription + "</Description>");
                                                            }
                                                            if (lsShellCommandsDefaultIcon != "")
                                                            {
                                                                lcBuffer.AppendLine("<DefaultIcon>" + lsShellCommandsDefaultIcon + "</DefaultIcon>");
                                                            }
                                                            if (lsShellCommandsFriendlyTypeName != "")
                                                            {
                                                                lcBuffer.AppendLine("<FriendlyTypeName>" + lsShellCommandsFriendlyTypeName + "</FriendlyTypeName>");
                                                            }
                                                            if (lsShellCommandsEditFlags != "")
                                                            {
                                                                lcBuffer.AppendLine("<EditFlags>" + lsShellCommandsEditFlags + "</EditFlags>");
                                                            }
                                                            lcBuffer.AppendLine("<ShellCommands>");
                                                            string lsShellDesc = "";
     
                                                            // The last child ending in defaultcommand supplies
                                                            // DefaultCommand, which is left out when empty.
                                                            foreach (XElement loSubsub2Element in loSubsubElement.Elements())
                                                            {
                                                                if (loSubsub2Element.Name.ToString().ToLower().EndsWith("defaultcommand"))
                                                                {
                                                                    lsShellDesc = loSubsub2Element.Value.ToString();
                                                                }
                                                            }
                                                            if (lsShellDesc != "")
                                                            {
                                                                lcBuffer.AppendLine("<DefaultCommand>" + lsShellDesc + "</DefaultCommand>");
                                                            }

                                                            foreach (XElement loSubsub2Element in loSubsubElement.Elements())
                                                            {
                                                                // Lower-casing makes "ShellCommand" match, while
                                                                // "DefaultCommand" does not. Each match becomes one
                                                                // ShellCommand entry.
                                                                if (loSubsub2Element.Name.ToString().ToLower().EndsWith("shellcommand"))
                                                                  {
                                                                    string lsAppId = "";
                                                                    string lsShellCommandName = "";
                                                                    string lsShellCommandLine = "";
                                                                    foreach (XElement loSubNode in loSubsub2Element.Elements())
                                                                    {
                                                                        if (loSubNode.Name.ToString().ToLower().EndsWith("applicationid"))
                                                                        {
                                                                            lsAppId = loSubNode.Value.ToString();
                                                                        }
                                                                        // No first-wins guard applies here, so the last
                                                                        // child ending in "name" wins; a FriendlyName placed
                                                                        // after Name replaces it.
                                                                        if (loSubNode.Name.ToString().ToLower().EndsWith("name"))
                                                                        {
                                                                            lsShellCommandName= loSubNode.Value.ToString();
                                                                        }
                                                                        if (loSubNode.Name.ToString().ToLower().EndsWith("commandline"))
                                                                        {
                                                                            lsShellCommandLine = loSubNode.Value.ToString();
                                                                        }
                                                                    }
                                                                    // A command needs an ApplicationId to be written.
                                                                    // Name and CommandLine are optional.
                                                                    if (lsAppId != "")
                                                                    {
                                                                        lcBuffer.AppendLine("<ShellCommand>");
                                                                        lcBuffer.AppendLine("<ApplicationId>" + lsAppId + "</ApplicationId>");
                                                                        if (lsShellCommandName != "")
                                                                        {
                                                                            lcBuffer.AppendLine("<Name>" + lsShellCommandName + "</Name>");
                                                                        }

                                                                        if (lsShellCommandLine != "")
                                                                        {
                                                                            lcBuffer.AppendLine("<CommandLine>" + lsShellCommandLine + "</CommandLine>");
                                                                        }

                                                                        // Every written command gets an empty DdeExec block
                                                                        // with a self-closing DdeCommand.
                                                                        lcBuffer.AppendLine("<DdeExec>");
                                                                        lcBuffer.AppendLine("<DdeCommand />");
                                                                        lcBuffer.AppendLine("</DdeExec>");
                                                                        lcBuffer.AppendLine("</ShellCommand>");
                                                                    }
                                                                }
                                                            }
                                                            lcBuffer.AppendLine("</ShellCommands>");
                                                            lcBuffer.AppendLine("</ApplicationURLProtocol>");

                                                            
                                                        }
                                                    }
                                                    
                                                }
                                            }

                                        }
                                        catch { }

                                    }

                                    lcBuffer.AppendLine("            </URLProtocol>");
                                    lcBuffer.AppendLine("          </Extension>");

                                }
                            }
                        }



                    }

                }
            }
            catch (Exception ex)
            {
                writeToLogFile("error: " + ex.Message);
            }

            if (lbIsUrlProtocol == true)
            {
                lcBuffer.AppendLine("           </Extensions>");
                lcBuffer.AppendLine("      </URLProtocols>");
            }

            // These subsystem settings are fixed and do not depend on the manifest: COM isolated
            // with out-of-process only, and objects, registry, file system and fonts enabled.
            // EnvironmentVariables is opened here and closed after the fifth pass, which fills it.
            lcBuffer.AppendLine("      <COM Mode=\"Isolated\">");
            lcBuffer.AppendLine("        <IntegratedCOMAttributes OutOfProcessEnabled=\"true\" InProcessEnabled=\"false\" />");
            lcBuffer.AppendLine("      </COM>");
            lcBuffer.AppendLine("      <Objects Enabled=\"true\" />");
            lcBuffer.AppendLine("      <Registry Enabled=\"true\">");
            lcBuffer.AppendLine("      </Registry>");
            lcBuffer.AppendLine("      <FileSystem Enabled=\"true\" />");
            lcBuffer.AppendLine("      <Fonts Enabled=\"true\" />");
            lcBuffer.AppendLine("      <EnvironmentVariables Enabled=\"true\">");

            // Fifth pass: environment variables. Each matching extension adds one Include block,
            // so a manifest with two such extensions yields two Include blocks.
            try
            {
                XDocument loXmlDocument = XDocument.Parse(lsManifestContent);
                foreach (XElement element in loXmlDocument.Root.Elements())
                {

                    if (element.NodeType == XmlNodeType.Element)
                    {
                        if (element.Name.ToString().EndsWith("Extensions"))
                        {
                            foreach (XElement loExtension in element.Elements())
                            {
                                if (loExtension.ToString().Contains("AppV.EnvironmentVariables"))
                                {
                                    writeToLogFile("environmentvariables: " + loExtension.ToString());
                                    writeToLogFile("found environmentvariables...");

                                    string lsName = "";
                                    string lsValue = "";
                                    
                                   

                                    lcBuffer.AppendLine("<Include>");
                                    foreach (XElement loElement in loExtension.Elements())
                                    {
                                        try
                                        {
                                            foreach (XElement loSubElement in loElement.Elements())
                                            {



                                                // Works on the serialized text of each
                                                // great-grandchild. FindBetween takes the first
                                                // Name="..." and Value="..." from it. Because that
                                                // text is already XML-escaped, a value such as a&b
                                                // arrives as a&amp;b and stays valid when copied
                                                // into the attribute.
                                                foreach (XElement loSubEl in loSubElement.Elements())
                                                {
                                                    writeToLogFile("envnode: " + loSubEl.ToString());
                                                    lsName = FindBetween(loSubEl.ToString(), "Name=\"", "\"");
                                                    lsValue = FindBetween(loSubEl.ToString(), "Value=\"", "\"");
                                                    
                                                        lcBuffer.AppendLine("<Variable Name=\"" + lsName + "\" Value=\"" + lsValue + "\" />");
                                                }
                                            }
                                        }
                                        catch { }
                                    }
                                    lcBuffer.AppendLine("</Include>");
                                  

                                }
                            }
                        }



                    }

                }
            }
            catch (Exception ex)
            {
                writeToLogFile("error: " + ex.Message);
            }
            // Closes the variables section and then Subsystems. The Applications section must
            // follow, because it sits outside Subsystems.
            lcBuffer.AppendLine("          </EnvironmentVariables>");
            lcBuffer.AppendLine("      <Services Enabled=\"true\" />");
            lcBuffer.AppendLine("    </Subsystems>");
            // Sixth pass: applications. An Applications element is written for every root child
            // whose name ends in Applications.
            try
            {
                XDocument loXmlDocument = XDocument.Parse(lsManifestContent);
                foreach (XElement element in loXmlDocument.Root.Elements())
                {

                    if (element.NodeType == XmlNodeType.Element)
                    {
                        
                        if (element.Name.ToString().EndsWith("Applications"))
                        {
                            lcBuffer.AppendLine("<Applications>");
                            foreach (XElement loApplication in element.Elements())
                            {
                                // The Id comes from the application's Target child and the name
                                // from the Name child of VisualElements; in both cases the last
                                // match wins.
                                string lsAppId= "";
                                string lsApppVersion = "";
                                foreach (XElement loNode in loApplication.Elements())
                                {

                                    try
                                    {
                                        if (loNode.Name.ToString().EndsWith("Target"))
                                        {
                                            lsAppId = loNode.Value;
                                            

                                        }
                                        if (loNode.Name.ToString().EndsWith("VisualElements"))
                                        {
                                            
                                            foreach (XElement loNode2 in loNode.Elements())
                                            {
                                                if (loNode2.Name.ToString().EndsWith("Name"))
                                                {
                                                    lsApppVersion = loNode2.Value.ToString();
                                                    if (lsApppVersion.Contains("&")&&!lsApppVersion.Contains("&quot;"))
                                                    {
                                                        // An ampersand in the visual name is turned into the
                                                        // &quot; entity unless one is already present.
                                                        lsApppVersion = lsApppVersion.Replace("&", "&quot;");
                                                    }
                                                }
                                                if (loNode2.Name.ToString().EndsWith("Version"))
                                                {
                                                    string lsAppVersion = loNode2.Value.ToString();
                                                }
                                            }
                                            

                                        }
                                        

                                    }
                                    catch { }



                                }
                                // Icon and Description are always written empty. Each manifest
                                // application gets one Application entry, enabled.
                                lcBuffer.AppendLine("<Application Id=\"" + lsAppId + "\" Enabled=\"true\">");
                                lcBuffer.AppendLine("        <VisualElements>");
                                lcBuffer.AppendLine("          <Name>" + lsApppVersion + "</Name>");
                                lcBuffer.AppendLine("          <Icon />");
                                lcBuffer.AppendLine("          <Description />");
                                lcBuffer.AppendLine("        </VisualElements>");
                                lcBuffer.AppendLine(" </Application>");
                            }
                            lcBuffer.AppendLine("</Applications>");
                        }
                        
                    }

                }
            }
            catch (Exception ex)
            {
                writeToLogFile("error: " + ex.Message);
            }
            // Closes the UserConfiguration opened at the start, for both document shapes.
            lcBuffer.AppendLine(" </UserConfiguration>");
            // Only the machine variant gets this part: ProductSourceURLOptOut enabled, an empty
            // registry subsystem, an empty TerminateChildProcesses list, and then the closing root
            // tag.
            if (lsType.ToLower() != "user")
            {
                lcBuffer.AppendLine("<MachineConfiguration>");
                lcBuffer.AppendLine("<ProductSourceURLOptOut Enabled=\"true\" />");

                lcBuffer.AppendLine("    <Subsystems>");
                lcBuffer.AppendLine("      <Registry>");
                
                
                lcBuffer.AppendLine("      </Registry>");
                lcBuffer.AppendLine("    </Subsystems>");

                lcBuffer.AppendLine("    <TerminateChildProcesses>");
                lcBuffer.AppendLine("    </TerminateChildProcesses>");
                lcBuffer.AppendLine(" </MachineConfiguration>");
                lcBuffer.AppendLine("</DeploymentConfiguration>");

            }

            // Logs the assembled document before it is re-parsed, so the raw text can still be
            // inspected when the parse below fails.
            writeToLogFile(lcBuffer.ToString());
            writeToLogFile("check encoding:");
            // This block only writes to the log. Any exception it raises is caught here, so it
            // cannot change the result.
            try
            {
                try
                {
                    writeToLogFile("encoding is "+Encoding.GetEncoding(lcBuffer.ToString()).ToString());
                }
                catch (Exception ex)
                {
                    writeToLogFile(ex.InnerException?.ToString()+" "+ex.InnerException.ToString());
                }
            }
            catch { }

            writeToLogFile("removing double shortcuts");

            // Re-parses the assembled text. On success, the document's own serialization replaces
            // the buffer, so the caller receives re-indented XML. If parsing fails, the exception
            // is only logged and the text is returned exactly as built, which need not be
            // well-formed.
            try
            {


                XDocument loXmlDocument = XDocument.Parse(lcBuffer.ToString());

                
                // This walk only writes log lines. Anything appended to lcBuffer inside it is
                // discarded when the buffer is replaced below.
                foreach (XElement element in loXmlDocument.Root.Elements())
                {

                    if (element.NodeType == XmlNodeType.Element)
                    {
                        if (element.Name.ToString().EndsWith("Extensions"))
                        {
                            foreach (XElement loExtension in element.Elements())
                            {
                                if (loExtension.ToString().Contains("AppV.Shortcut"))
                                {
                                    writeToLogFile("found shortcuts...");
                                    if (lbIsShortCut == false)
                                    {
                                        if (lbEnableShortcuts)
                                        {
                                            lcBuffer.AppendLine("      <Shortcuts Enabled=\"true\">");
                                        }
                                        else
                                        {
                                            lcBuffer.AppendLine("      <Shortcuts Enabled=\"false\">");
                                        }
                                        lcBuffer.AppendLine("           <Extensions>");
                                    }
                                    lbIsShortCut = true;

                                    string lsFile = "";
                                    string lsTarget = "";

                                    foreach (XElement loApplication in loExtension.Elements())
                                    {
                                        try
                                        {
                                            foreach (XElement loNode in loApplication.Elements())
                                            {
                                                writeToLogFile(loNode.Name.ToString() + ": " + loNode.Value.ToString());
                                                if (loNode.Name.ToString().ToLower().EndsWith("file"))
                                                {
                                                    lsFile = loNode.Value.ToString();
                                                }
                                                if (loNode.Name.ToString().ToLower().EndsWith("target"))
                                                {
                                                    lsTarget = loNode.Value.ToString();
                                                }
                                                if (loNode.Name.ToString().ToLower().EndsWith("icon"))
                                                {
                                                    string lsIcon = loNode.Value.ToString();
                                                }
                                                if (loNode.Name.ToString().ToLower().EndsWith("arguments"))
                                                {
                                                    string lsArguments= loNode.Value.ToString();
                                                }
                                                if (loNode.Name.ToString().ToLower().EndsWith("workingdirectory"))
                                                {
                                                    string lsWorkingDirectory= loNode.Value.ToString();
                                                }
                                                if (loNode.Name.ToString().ToLower().EndsWith("description"))
                                                {
                                                    string lsDescription = loNode.Value.ToString();
                                                }
                                                if (loNode.Name.ToString().ToLower().EndsWith("showcommand"))
                                                {
                                                    string lsCommand= loNode.Value.ToString();
                                                }
                                                if (loNode.Name.ToString().ToLower().EndsWith("applicationid"))
                                                {
                                                    string lsId = loNode.Value.ToString();
                                                }
                                            }
                                        }
                                        catch { }
                                        writeToLogFile("found double " + lsFile + ":" + lsTarget);
                                        
                                    }



                                }
                            }
                        }
                    }
                }
                // Starting a new builder drops the hand-built text in favour of
                // XDocument.ToString(), which carries no XML declaration.
                lcBuffer = new StringBuilder();
                lcBuffer.Append(loXmlDocument.ToString());

            }
            catch (Exception ex)
            {
                writeToLogFile("error while removing " + ex.Message);
            }

            writeToLogFile("returning now...");
            return lcBuffer.ToString();
        }




        /// <summary>
        /// Returns the text between the first occurrence of lsStart and the next lsEnd found after
        /// it, or "" when lsLine is empty or no start is found. For `&lt;Variable Name="PATH"
        /// Value="x" /&gt;` with start `Name="` and end `"`, the start is at index 10, the scan
        /// resumes at 16, the quote sits at 20, and the result is Substring(16, 4), giving PATH.
        /// </summary>
        public static string FindBetween(string lsLine, String lsStart, String lsEnd)
        {
            int lnCounter = 0;
            int lnStartPos = 0;
            string lsResult = "";
            bool lbStartFound = false;

            if (lsLine.Length > 0)
            {
                do
                {
                    // Compares the slice at the current position with the start marker. Only the
                    // first occurrence is used, because lbStartFound blocks later ones.
                    if (lsLine.Substring(lnCounter,lsStart.Length) == lsStart)
                    {
                        if(!lbStartFound)
                        {
                            lnStartPos = lnCounter;
                            lbStartFound = true;
                            // Jumps past the marker, so the end search begins after it. Without
                            // this jump, the closing quote of `Name="` would itself be taken as
                            // the end.
                            lnCounter = lnCounter + lsStart.Length ;
                        }
                    }

                    // An end marker met before any start is ignored. The first one after the start
                    // ends the scan.
                    if (lsLine.Substring(lnCounter, lsEnd.Length) == lsEnd)
                    {
                        if (lbStartFound)
                        {
                            // The length is the end position minus the start position minus the
                            // marker length. In the example above that is 20 - 10 - 6 = 4.
                            lsResult = lsLine.Substring(lnStartPos + lsStart.Length, (lnCounter - lnStartPos- lsStart.Length));
                            break;
                        }
                        else
                        {
                            lbStartFound = false;
                        }
                    }
                    lnCounter++;
                } while (lnCounter < (lsLine.Length - lsStart.Length));
            }
            return lsResult;
        }


        /// <summary>
        /// Reads package options from loParameterTable, turns them into commands in an update.twc
        /// batch, and writes that batch beside lsAppVFile. It then runs lsExecuteable with
        /// /batchfileupdate on the package. When internalrelease gives a sub-release other than the
        /// default, two further /update runs set a fresh VersionId and that Version. When
        /// lsUserInitializeText is non-empty, the method also writes startvirtualenvironment.vbs
        /// beside the package.
        /// </summary>
        public static void ModifyAppV2(string lsAppVFile, string lsExecuteable, string lsReleaseName, string lsManufacturer, string lsProduct, string lsDisplayName, string lsDescription, DataTable loParameterTable, string lsUserInitializeText, string lsInternalRelease, DataTable loExcludedAppVFile)
        {
            // Collects the batch commands, one per line, in the order the external tool will apply
            // them.
            StringBuilder lsAppVFile_twc = new StringBuilder();
            
            bool lbSkipShortcuts = false;
            bool lbSkipCOM = false;
            bool lbFullControlRights = true;
            bool lbVersionAppV = true;
            string lsInternalSubRelease = "0.0.0.1";
            string lsOSVersion = "";

            // Every batch starts with this ;twc; line, ahead of all commands.
            lsAppVFile_twc.AppendLine(";twc;");
            foreach (DataRow loApp in loParameterTable.Rows)
            {
                writeToLogFile("parameter for modifyappv: " + loApp["name"].ToString() + "=" + loApp["value"].ToString());
                // Names are matched lower-cased. Values are compared lower-cased too, except
                // shopappvos, which must equal "dynamic" exactly.
                switch (loApp["name"].ToString().ToLower())
                {
                    
                    case "shopappvinclshortcut":
                        if (loApp["value"].ToString().ToLower() == "disabled")
                        {
                            // continue moves on to the next parameter row. The outcome is the same
                            // as break, since this case sets nothing.
                            continue;
                        }
                        break;
                    // An "enabled" shopappvnamedobj sets lbSkipShortcuts, which later adds the
                    // Objects NotIsolate commands.
                    case "shopappvnamedobj":
                        if (loApp["value"].ToString().ToLower() == "enabled")
                        {
                            lbSkipShortcuts = true;
                        }
                        break;

                    case "shopappvcomobj":
                        if (loApp["value"].ToString().ToLower() == "enabled")
                        {
                            lbSkipCOM = true;
                        }
                        break;

                    case "shopappvfullwrite":
                        if (loApp["value"].ToString().ToLower() == "disabled")
                        {
                            lbFullControlRights = false;
                        }
                        break;
                    case "shopappvversion":
                        if(loApp["value"].ToString().ToLower() == "disabled")
                        {
                            lbVersionAppV = false;
                        }
                        break;

                    case "internalrelease":
                        writeToLogFile("internalrelease is: " + loApp["value"].ToString());
                        try
                        {
                            lsInternalSubRelease = "0.0.0." + Convert.ToInt32(loApp["value"].ToString());
                        }
                        catch { }
                        break;
                    case "shopappvos":
                        // "dynamic" clears the OS list so that no TargetOS is added. Any other
                        // value, including "Dynamic", is searched for OS tokens below.
                        if(loApp["value"].ToString () == "dynamic")
                        {
                            lsOSVersion = "";
                        }else
                        {
                            lsOSVersion= loApp["value"].ToString();
                        }
                        


                        break;
                }
                    
                
            }

            if (lbVersionAppV == true)
            {
                try
                {
                    if (lsReleaseName.Split(Convert.ToChar(".")).Length == 4)
                {
                        lsAppVFile_twc.AppendLine("Set-ElementAttribute AppxManifest.xml -xpath \"appx:Identity\" -attributename \"Version\" -attributevalue \"" + lsReleaseName + "\"");
                    }
                }
                catch { }
            }

            // shopappvfullwrite set to "disabled" turns FullVFSWriteMode off; otherwise it is set
            // on explicitly.
            if (lbFullControlRights == false)
            {
                lsAppVFile_twc.AppendLine("Set-NodeText AppxManifest.xml -xpath \"appx:Properties/appv1.2:FullVFSWriteMode\" -nodetext \"false\"");
            }
            else
            {
                lsAppVFile_twc.AppendLine("Set-NodeText AppxManifest.xml -xpath \"appx:Properties/appv1.2:FullVFSWriteMode\" -nodetext \"true\"");
            }
            // The package description is always replaced by this fixed text. The display name
            // changes only when one was given, and it is trimmed first.
            lsAppVFile_twc.AppendLine("Set-NodeText AppxManifest.xml -xpath \"appx:Properties/appv:AppVPackageDescription\" -nodetext \"No description entered\"");
            if (lsDisplayName != "")
            {
                lsAppVFile_twc.AppendLine("Set-NodeText AppxManifest.xml -xpath \"appx:Properties/appx:DisplayName\" -nodetext \"" + lsDisplayName.Trim()+ "\"");
            }

            // The existing TargetOS node is deleted before any new one is added. With "dynamic" or
            // an empty value, no TargetOS is added back.
            lsAppVFile_twc.AppendLine("Del-SingleNode AppxManifest.xml -xpath \"appx:Prerequisites/appv:TargetOSes/appv:TargetOS\"");
            // Each token found anywhere in the value adds one TargetOS. "WC10.0x64,WS6.3x64" adds
            // WindowsClient_10.0_x64 and WindowsServer_6.3_x64. Separators do not matter, because
            // the test is Contains.
            if (lsOSVersion != "")
            {
                if (lsOSVersion.Contains("WC6.1x86"))
                {
                    lsAppVFile_twc.AppendLine("New-Element AppxManifest.xml -xpath \"appx:Prerequisites/appv:TargetOSes\" -elementname \"appv:TargetOS\" -elementtext \"WindowsClient_6.1_x86\" -namespaceURI \"http://schemas.microsoft.com/appv/2010/manifest\"");
                }
                if (lsOSVersion.Contains("WC6.1x64"))
                {
                    lsAppVFile_twc.AppendLine("New-Element AppxManifest.xml -xpath \"appx:Prerequisites/appv:TargetOSes\" -elementname \"appv:TargetOS\" -elementtext \"WindowsClient_6.1_x64\" -namespaceURI \"http://schemas.microsoft.com/appv/2010/manifest\"");
                }
                if (lsOSVersion.Contains("WC6.2x86"))
                {
                    lsAppVFile_twc.AppendLine("New-Element AppxManifest.xml -xpath \"appx:Prerequisites/appv:TargetOSes\" -elementname \"appv:TargetOS\" -elementtext \"WindowsClient_6.2_x86\" -namespaceURI \"http://schemas.microsoft.com/appv/2010/manifest\"");
                }
                if (lsOSVersion.Contains("WC6.2x64"))
                {
                    lsAppVFile_twc.AppendLine("New-Element AppxManifest.xml -xpath \"appx:Prerequisites/appv:TargetOSes\" -elementname \"appv:TargetOS\" -elementtext \"WindowsClient_6.2_x64\" -namespaceURI \"http://schemas.microsoft.com/appv/2010/manifest\"");
                }
                if (lsOSVersion.Contains("WC6.3x86"))
                {
                    lsAppVFile_twc.AppendLine("New-Element AppxManifest.xml -xpath \"appx:Prerequisites/appv:TargetOSes\" -elementname \"appv:TargetOS\" -elementtext \"WindowsClient_6.3_x86\" -namespaceURI \"http://schemas.microsoft.com/appv/2010/manifest\"");
                }
                if (lsOSVersion.Contains("WC6.3x64"))
                {
                    lsAppVFile_twc.AppendLine("New-Element AppxManifest.xml -xpath \"appx:Prerequisites/appv:TargetOSes\" -elementname \"appv:TargetOS\" -elementtext \"WindowsClient_6.3_x64\" -namespaceURI \"http://schemas.microsoft.com/appv/2010/manifest\"");
                }
                if (lsOSVersion.Contains("WC10.0x86"))
                {
                    lsAppVFile_twc.AppendLine("New-Element AppxManifest.xml -xpath \"appx:Prerequisites/appv:TargetOSes\" -elementname \"appv:TargetOS\" -elementtext \"WindowsClient_10.0_x86\" -namespaceURI \"http://schemas.microsoft.com/appv/2010/manifest\"");
                }
                if (lsOSVersion.Contains("WC10.0x64"))
                {
                    lsAppVFile_twc.AppendLine("New-Element AppxManifest.xml -xpath \"appx:Prerequisites/appv:TargetOSes\" -elementname \"appv:TargetOS\" -elementtext \"WindowsClient_10.0_x64\" -namespaceURI \"http://schemas.microsoft.com/appv/2010/manifest\"");
                }
                if (lsOSVersion.Contains("WS6.1x64"))
                {
                    lsAppVFile_twc.AppendLine("New-Element AppxManifest.xml -xpath \"appx:Prerequisites/appv:TargetOSes\" -elementname \"appv:TargetOS\" -elementtext \"WindowsServer_6.1_x64\" -namespaceURI \"http://schemas.microsoft.com/appv/2010/manifest\"");
                }
                if (lsOSVersion.Contains("WS6.2x64"))
                {
                    lsAppVFile_twc.AppendLine("New-Element AppxManifest.xml -xpath \"appx:Prerequisites/appv:TargetOSes\" -elementname \"appv:TargetOS\" -elementtext \"WindowsServer_6.2_x64\" -namespaceURI \"http://schemas.microsoft.com/appv/2010/manifest\"");
                }
                if (lsOSVersion.Contains("WS6.3x64"))
                {
                    lsAppVFile_twc.AppendLine("New-Element AppxManifest.xml -xpath \"appx:Prerequisites/appv:TargetOSes\" -elementname \"appv:TargetOS\" -elementtext \"WindowsServer_6.3_x64\" -namespaceURI \"http://schemas.microsoft.com/appv/2010/manifest\"");
                }
            }
            lsAppVFile_twc.AppendLine("");



            // The order matters. A new, untagged Extension is appended first, then any existing
            // AppV.Objects extension is removed, and only then is the last extension tagged
            // AppV.Objects. Tagging after the delete keeps the new element from being removed. It
            // then receives a NotIsolate Object named "*".
            if (lbSkipShortcuts == true)
            {
                lsAppVFile_twc.AppendLine("New-Element AppxManifest.xml -xpath \"appv:Extensions\" -elementname \"appv:Extension\" -namespaceURI \"http://schemas.microsoft.com/appv/2010/manifest\"");
                lsAppVFile_twc.AppendLine("Del-SingleNode AppxManifest.xml -xpath \"appv:Extensions/appv:Extension[@Category='AppV.Objects']\"");
                lsAppVFile_twc.AppendLine("Set-ElementAttribute AppxManifest.xml -xpath \"appv:Extensions/appv:Extension[last()]\" -attributename \"Category\" -attributevalue \"AppV.Objects\"");
                lsAppVFile_twc.AppendLine("New-Element AppxManifest.xml -xpath \"appv:Extensions/appv:Extension[last()]\" -elementname \"appv:Objects\" -namespaceURI \"http://schemas.microsoft.com/appv/2010/manifest\" -createifnotexist");
                lsAppVFile_twc.AppendLine("New-Element AppxManifest.xml -xpath \"appv:Extensions/appv:Extension[last()]/appv:Objects[last()]\" -elementname \"appv:NotIsolate\" -namespaceURI \"http://schemas.microsoft.com/appv/2010/manifest\" -createifnotexist");
                lsAppVFile_twc.AppendLine("New-Element AppxManifest.xml -xpath \"appv:Extensions/appv:Extension[last()]/appv:Objects[last()]/appv:NotIsolate[last()]\" -elementname \"appv:Object\" -namespaceURI \"http://schemas.microsoft.com/appv/2010/manifest\" -createifnotexist");
                lsAppVFile_twc.AppendLine("Set-ElementAttribute AppxManifest.xml -xpath \"appv:Extensions[last()]/appv:Extension[last()]/appv:Objects[last()]/appv:NotIsolate[last()]/appv:Object[last()]\" -attributename \"Name\" -attributevalue \"*\"");
                lsAppVFile_twc.AppendLine("");
            }

            // Switches COM to integrated mode with out-of-process only. The empty xpath adds
            // ExtensionsConfiguration at the document root when it is missing, and
            // -createifnotexist keeps repeated runs from duplicating nodes.
            if (lbSkipCOM == true)
            {
               
                lsAppVFile_twc.AppendLine("New-Element AppxManifest.xml -xpath \"\" -elementname \"appv:ExtensionsConfiguration\" -namespaceURI \"http://schemas.microsoft.com/appv/2010/manifest\" -createifnotexist");
                lsAppVFile_twc.AppendLine("New-Element AppxManifest.xml -xpath \"appv:ExtensionsConfiguration\" -elementname \"appv:COM\" -namespaceURI \"http://schemas.microsoft.com/appv/2010/manifest\" -createifnotexist");
                lsAppVFile_twc.AppendLine("Set-ElementAttribute AppxManifest.xml -xpath \"appv:ExtensionsConfiguration/appv:COM[last()]\" -attributename \"Mode\" -attributevalue \"Integrated\"");
                lsAppVFile_twc.AppendLine("New-Element AppxManifest.xml -xpath \"appv:ExtensionsConfiguration/appv:COM[last()]\" -elementname \"appv:IntegratedCOMAttributes\" -namespaceURI \"http://schemas.microsoft.com/appv/2010/manifest\" -createifnotexist");
                lsAppVFile_twc.AppendLine("Set-ElementAttribute AppxManifest.xml -xpath \"appv:ExtensionsConfiguration/appv:COM[last()]/appv:IntegratedCOMAttributes[last()]\" -attributename \"InProcessEnabled\" -attributevalue \"false\" ");
                lsAppVFile_twc.AppendLine("Set-ElementAttribute AppxManifest.xml -xpath \"appv:ExtensionsConfiguration/appv:COM[last()]/appv:IntegratedCOMAttributes[last()]\" -attributename \"OutOfProcessEnabled\" -attributevalue \"true\" ");
                lsAppVFile_twc.AppendLine("");
            }
            
            //delete registry
            
            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubKeys \"REGISTRY\\MACHINE\\SOFTWARE\\fentatia\\deliveries_setup\\usertasks\"");
            // Registry keys are removed from the package's virtual registry. Where a key and its
            // parents are listed, the deepest key comes first and its parent follows.
            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubKeys \"REGISTRY\\MACHINE\\SOFTWARE\\fentatia\\deliveries_setup\\talk\"");
            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubKeys \"REGISTRY\\MACHINE\\SOFTWARE\\fentatia\\deliveries_setup\"");
            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubKeys \"REGISTRY\\MACHINE\\SOFTWARE\\fentatia\"");

            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubKeys \"REGISTRY\\MACHINE\\SOFTWARE\\Microsoft\\ActiveSetup\"");
            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubKeys \"REGISTRY\\MACHINE\\SOFTWARE\\Wow6432Node\\Microsoft\\ActiveSetup\"");
            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubKeys \"REGISTRY\\MACHINE\\SYSTEM\\CurrentControlSet\\Services\\WSearch\"");
            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubKeys \"REGISTRY\\MACHINE\\SYSTEM\\CurrentControlSet\\Control\\MUI\"");
            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubKeys \"REGISTRY\\MACHINE\\SYSTEM\\CurrentControlSet\\Services\\BITS\"");

            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubKeys \"REGISTRY\\MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\"");
            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubKeys \"REGISTRY\\MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Notifications\"");
            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubKeys \"REGISTRY\\MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Notifications\\Data\"");
            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubKeys \"REGISTRY\\MACHINE\\SOFTWARE\\Microsoft\\Windows Search\"");
            
            // [{AppVCurrentUserSID}] is the App-V token for the current user's hive, so these
            // deletions act on per-user keys inside the package.
            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubKeys \"REGISTRY\\USER\\[{AppVCurrentUserSID}]\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\ZoneMap\"");
            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubKeys \"REGISTRY\\USER\\[{AppVCurrentUserSID}]\\Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\"");
            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubKeys \"REGISTRY\\USER\\[{AppVCurrentUserSID}]_Classes\\Local Settings\\MuiCache\"");

            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubKeys \"REGISTRY\\USER\\.DEFAULT\\SOFTWARE\\CLASSES\\LOCAL SETTINGS\\MUICACHE\"");
            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubKeys \"REGISTRY\\USER\\.DEFAULT\\SOFTWARE\\CLASSES\\LOCAL SETTINGS\\MrtCache\"");
            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubkeys \"REGISTRY\\MACHINE\\SOFTWARE\\Microsoft\\Active Setup\"");
            lsAppVFile_twc.AppendLine("Del-RegistryKeyAndSubkeys \"REGISTRY\\MACHINE\\SOFTWARE\\WOW6432Node\\Microsoft\\Active Setup\"");
            
           
            // File deletions use App-V VFS tokens such as [{ProgramFilesX86}] to address fixed
            // paths inside the package.
            lsAppVFile_twc.AppendLine("Del-File \"[{Windows}]\\temp\"");
            lsAppVFile_twc.AppendLine("Del-File \"[{ProgramFilesX64}]\\Common Files\\Adobe\\ARM\\1\\AdobeARM.exe\"");
            lsAppVFile_twc.AppendLine("Del-File \"[{ProgramFilesX86}]\\Common Files\\Adobe\\ARM\\1.0\\AdobeARM.exe\"");
            lsAppVFile_twc.AppendLine("Del-File \"[{ProgramFilesX86}]\\Common Files\\Adobe\\ARM\\1.0.7.0\\AdobeARM.exe\"");
            lsAppVFile_twc.AppendLine("Del-File \"[{ProgramFilesX86}]\\AdobeARM.exe\"");


            // Each row of loExcludedAppVFile supplies a package-relative path in its filename
            // column, translated into token form. For example,
            // "Root/VFS/ProgramFilesX86/App/a.dll" becomes "[{ProgramFilesX86}]/App/a.dll".
            if (loExcludedAppVFile.Rows.Count > 0)
            {
                foreach (DataRow loRow in loExcludedAppVFile.Rows)
                {

                    lsAppVFile_twc.AppendLine("Del-File \"" + ReplaceRealPathToAppv(loRow["filename"].ToString()) + "\"");
                }
            }
            lsAppVFile_twc.AppendLine("Del-File \"[{ProgramFilesX64}]\\Mindjet\\MindManager 18\\ActiveSetup.vbs\"");
            lsAppVFile_twc.AppendLine("Del-File \"[{ProgramFilesX86}]\\Mindjet\\MindManager 18\\ActiveSetup.vbs\"");
            lsAppVFile_twc.AppendLine("Del-File \"[{ProgramFilesX86}]\\AudaCity\\FirstTime.ini\"");
            

            writeToLogFile("userinitializetext: " + lsUserInitializeText);
            // The script path lies beside the .appv file. ExpandEnvironmentVariables resolves any
            // %VAR% in that folder, such as %TEMP%.
            string lsVBSFile = Environment.ExpandEnvironmentVariables(Path.GetDirectoryName(lsAppVFile) + "\\startvirtualenvironment.vbs");
            // Only non-empty text produces the script. The old file is removed first and the text
            // is written with StreamWriter's default UTF-8 encoding. A Del-ScriptFile command
            // naming it is then added to the batch.
            if (lsUserInitializeText != "")
            {
                try
                {
                    File.Delete(lsVBSFile);
                }
                catch
                {

                }
              
                
                try
                {
                    StreamWriter sw = new StreamWriter(lsVBSFile);
                    sw.WriteLine(lsUserInitializeText);
                    sw.Close();
                }
                catch
                {
                
                }
                lsAppVFile_twc.AppendLine("Del-ScriptFile \"startvirtualenvironment.vbs\"");
            }

            writeToLogFile("appvfile: ");
            writeToLogFile(lsAppVFile_twc.ToString());
            //writing batch

            string lsAppVFile_twc_file = Environment.ExpandEnvironmentVariables(Path.GetDirectoryName(lsAppVFile) + "\\update.twc");
            // The batch file lies beside the package and is deleted before being rewritten. A
            // failed write is logged and the tool still runs, using whatever file exists at that
            // path.
            try
            {
                File.Delete(lsAppVFile_twc_file);
            }
            catch { }
            try
            {
                writeToLogFile("writing to " + lsAppVFile_twc_file);
                StreamWriter sw = new StreamWriter(lsAppVFile_twc_file);
                sw.WriteLine(lsAppVFile_twc.ToString());
                sw.Close();
            }
            catch (Exception ex)
            {
                writeToLogFile("error: " + ex.Message);
            }

            writeToLogFile("running batchfileupdate");
            
            try
            {
                // Runs the tool with /batchfileupdate <package> <batch> -nofail, using the tool's
                // folder as working directory. It waits for the tool to exit and then pauses one
                // second before the next step. Failure to start the tool is swallowed.
                Process loProcess = new Process();
                loProcess.StartInfo.FileName = lsExecuteable;
                loProcess.StartInfo.Arguments = "/batchfileupdate \"" + lsAppVFile + "\" \"" + lsAppVFile_twc_file + "\" -nofail";

                writeToLogFile(lsExecuteable);
                writeToLogFile(loProcess.StartInfo.Arguments);
                loProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(lsExecuteable);
                loProcess.Start();
                loProcess.WaitForExit();
                Thread.Sleep(1000);

              

            }
            catch { }

            writeToLogFile("internalreleasecalculated: " + lsInternalSubRelease);
            if (lsInternalSubRelease != "0.0.0.1" || lsInternalSubRelease == "")
            {
                writeToLogFile("fixing versionid");
                writeToLogFile(lsExecuteable + " \"/update \"" + lsAppVFile +
                           "\" /Set-ElementAttribute AppxManifest.xml -xpath appx:Identity -attributename appv:VersionId -attributevalue " + Guid.NewGuid().ToString());
                // Each run gets a new random GUID as VersionId. These process starts are not in a
                // try block, so an exception from them reaches the caller.
                Process loProcess = new Process();
                loProcess.StartInfo.FileName = lsExecuteable;
                loProcess.StartInfo.Arguments = "/update \"" + lsAppVFile +
                           "\" /Set-ElementAttribute AppxManifest.xml -xpath appx:Identity -attributename appv:VersionId -attributevalue " + Guid.NewGuid().ToString();

                writeToLogFile(lsExecuteable);
                writeToLogFile(loProcess.StartInfo.Arguments);

                loProcess.StartInfo.WorkingDirectory = Path.GetDirectoryName(lsExecuteable);
                loProcess.Start();
                loProcess.WaitForExit();
                Thread.Sleep(1000);

                writeToLogFile("fixing version");
                writeToLogFile(lsExecuteable + " \"/update \"" + lsAppVFile +
                           "\" /Set-ElementAttribute AppxManifest.xml -xpath appx:Identity -attributename Version -attributevalue " + lsInternalSubRelease);

                // This runs after the batch, so this Version replaces any Version the batch set
                // from the release name.
                Process loProcess2 = new Process();
                loProcess2.StartInfo.FileName = lsExecuteable;
                loProcess2.StartInfo.Arguments = "/update \"" + lsAppVFile +
                           "\" /Set-ElementAttribute AppxManifest.xml -xpath appx:Identity -attributename Version -attributevalue " + lsInternalSubRelease;

                writeToLogFile(lsExecuteable);
                writeToLogFile(loProcess2.StartInfo.Arguments);

                loProcess2.StartInfo.WorkingDirectory = Path.GetDirectoryName(lsExecuteable);
                loProcess2.Start();
                loProcess2.WaitForExit();
                Thread.Sleep(1000);
            }

            writeToLogFile("finished batchfileupdate");
        }

        /// <summary>
        /// Turns package-relative VFS paths into App-V tokens.
        /// "Root/VFS/ProgramFilesX64/Tool/x.exe" becomes "[{ProgramFilesX64}]/Tool/x.exe". Only
        /// forward-slash forms of these two folders are replaced.
        /// </summary>
        public static string ReplaceRealPathToAppv(string lsPath)
        {
            return lsPath.Replace("Root/VFS/ProgramFilesX64", "[{ProgramFilesX64}]").Replace("Root/VFS/ProgramFilesX86", "[{ProgramFilesX86}]");
        }

        /// <summary>
        /// Removes the token brackets. "[{ProgramFilesX86}]\App" becomes "ProgramFilesX86\App",
        /// which still needs a real base folder in front of it.
        /// </summary>
        public static string ReplaceAppVPathToReal(string lsPath)
        {
            return lsPath.Replace("[{", "").Replace("}]", "");
        }
    }
}
