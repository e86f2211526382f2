/*
 * Builds a deployment folder for a package: CopyDeploymentFiles reads settings from a name/value
 * parameter table and fills the folder at NextFastPackage.DeployPath plus InternalPath. It may
 * write a GUI page and its support files, extracts a template zip, copies the package output,
 * prunes unwanted files, unpacks a setup runner, and writes deploy.xml or App-V scripts depending
 * on the package type. NextFastPackage must be set first, since nearly every step reads its paths
 * and properties. CommandLineToArgs is a standalone helper that splits a command line using the
 * Windows shell's rules. PrepareInternalPath and AddDeploymentFiles are empty virtual methods that
 * subclasses may override.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using Ionic.Zip;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Net.Http;
using Microsoft.CSharp;
using System.ComponentModel;

namespace elements
{
    public partial class clsNextDeployment
    {
        /// <summary>
        /// The string is marshalled as UTF-16 (LPWStr), and SetLastError lets Win32Exception pick
        /// up the error code when the call returns a null pointer.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("shell32.dll", SetLastError = true, EntryPoint = "CommandLineToArgvW")]
        static extern IntPtr CommandLineToArgvW(
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        string lpCmdLine, out int pNumArgs);
        /// <summary>
        /// Splits a command line the way Windows does: for example, setup.exe "C:\My Dir" -y gives
        /// three elements: setup.exe, C:\My Dir and -y, with the quotes removed.
        /// </summary>
        public static string[] CommandLineToArgs(string commandLine)
        {
            int argc;
            // argv points to an unmanaged array of argc string pointers, which the shell allocates
            // in a single block.
            var argv = CommandLineToArgvW(commandLine, out argc);
            // A parameterless Win32Exception reports the last Win32 error, which SetLastError
            // preserved from the call above.
            if (argv == IntPtr.Zero)
                throw new Win32Exception();
            // The finally block releases the unmanaged block even if copying a string throws
            // partway through.
            try
            {
                var args = new string[argc];
                for (var i = 0; i < args.Length; i++)
                {
                    // Element i of the pointer array sits at byte offset i times the pointer size,
                    // which is 8 in a 64-bit process and 4 in a 32-bit one.
                    var p = Marshal.ReadIntPtr(argv, i * IntPtr.Size);
                    args[i] = Marshal.PtrToStringUni(p);
                }
                return args;
            }
            finally
            {
                // Each string was already copied into a managed string, so the block can be
                // released before the array is returned.
                Marshal.FreeHGlobal(argv);
            }
        }

        private DeploymentSolutionType coDeploymentSolution;

        public string InternalPath
        {
            get { return csInternalPath; }
            set { csInternalPath = value; }
        }
        public string DeploymentTemplatePath
        {
            get { return csDeploymentTemplatePath; }
            set { csDeploymentTemplatePath = value; }
        }
        public string FastWrapperId
        {
            get { return csFastWrapperId; }
            set { csFastWrapperId = value; }
        }
        public string ClientId
        {
            get { return csClientId; }
            set { csClientId = value; }
        }

        /// <summary>
        /// Adds a backslash and InternalPath only when InternalPath is not empty: DeployPath
        /// "D:\out" with InternalPath "x64" gives "D:\out\x64", and an empty InternalPath gives
        /// "D:\out". A null InternalPath passes the check and concatenates as empty, giving
        /// "D:\out\".
        /// </summary>
        public string FinalDeployPath
        {
            get
            {
                string lsRetVal;
                lsRetVal = NextFastPackage.DeployPath;
                if (csInternalPath != "") { lsRetVal = lsRetVal + "\\" + csInternalPath; }
                return lsRetVal;
            }
        }
        /// <summary>
        /// This must be assigned before FinalDeployPath or CopyDeploymentFiles is used, because
        /// both read its members without a null check.
        /// </summary>
        public clsNextFastPackage NextFastPackage
        {
            get { return coNextFastPackage; }
            set { coNextFastPackage = value; }
        }
        public clsNextDeployment.DeploymentSolutionType DeploymentSolution
        {
            get { return coDeploymentSolution; }
            set { coDeploymentSolution = value; }
        }
        public string ToolsDir
        {
            get { return csToolsDir; }
            set { csToolsDir = value; }
        }
        public string DeliveriesServer
        {
            get { return csDeliveriesServer; }
            set { csDeliveriesServer = value; }
        }
        public System.Data.DataTable PackageInfoTable
        {
            get { return coPackageInfoTable; }
            set { coPackageInfoTable = value; }
        }
        public System.Data.DataTable PrereqTable
        {
            get { return coPrereqTable; }
            set { coPrereqTable = value; }
        }
        public string Language
        {
            get { return csLanguage; }
            set { csLanguage = value; }
        }
        public string ApplicationPath
        {
            get { return csApplicationPath; }
            set { csApplicationPath = value; }
        }
        public string MapPath
        {
            get { return csMapPath; }
            set { csMapPath = value; }
        }
        /// <summary>
        /// The parameter table must have "name", "value" and "custom" columns. Throughout this
        /// method, InternalPath is appended to DeployPath with no separator added, so the target
        /// folder is exactly the concatenation of the two strings.
        /// </summary>
        public virtual void CopyDeploymentFiles(System.Data.DataTable loParameterTable)
        {
            string lsClientId;
            string lsReleaseId;
            string lsShopDeployment;
            string lsDownloadName;
            string lsPackageTypeId;
            string lsReleaseComment;
            string lsPackageFormat;
            string lsAppDeployVersion;
            string lsShopDeploymentAlternate;

            writeToLogFile("copydeploymentfiles: internalpath [" + InternalPath + "]");
            // Logs the same concatenated target folder that the copy and write steps below use.
            writeToLogFile("copydeploymentfiles: internalpathfull [" + NextFastPackage.DeployPath + InternalPath + "]");
            // The folder is created only when DeployPath is set, and a failure is ignored; later
            // writes into it then fail inside their own handlers.
            if (NextFastPackage.DeployPath != "")
            {
                try
                {
                    // ZetaLongPaths is used here so that target paths longer than the classic
                    // Windows path limit can still be created.
                    ZetaLongPaths.ZlpIOHelper.CreateDirectory(NextFastPackage.DeployPath + InternalPath);
                }
                catch{}
            }

            // Every setting starts as an empty string, so a parameter that is absent compares as
            // "" in the checks below instead of as null.
            lsDownloadName = "";
            lsPackageTypeId = "";
            lsReleaseComment = "";
            lsShopDeployment = "";
            lsClientId = "";
            lsReleaseId = "";
            lsPackageFormat = "";
            lsAppDeployVersion = "";
            lsShopDeploymentAlternate = "";

            // The first pass matches parameter names case-insensitively; unknown names are
            // ignored, and if a name appears more than once the last row wins.
            foreach (DataRow loRow in loParameterTable.Rows)
            {
                switch (loRow["name"].ToString().ToLower())
                {
                    case "clientid":
                        lsClientId = loRow["value"].ToString();
                        break;
                    case "releaseid":
                        lsReleaseId = loRow["value"].ToString();
                        break;
                    case "shopdeployment":
                        lsShopDeployment = loRow["value"].ToString();
                        break;
                    case "shopdownloadname":
                        lsDownloadName = loRow["value"].ToString();
                        break;
                    case "packagetypeid":
                        lsPackageTypeId = loRow["value"].ToString();
                        break;
                    case "releasecomment":
                        lsReleaseComment = loRow["value"].ToString();
                        break;
                    case "shoppackageformat":
                        lsPackageFormat = loRow["value"].ToString();
                        break;
                    case "shopappdeployversion":
                        lsAppDeployVersion = loRow["value"].ToString();
                        break;
                    case "shopdeploymentalternate":
                        lsShopDeploymentAlternate = loRow["value"].ToString();
                        break;
                }
            }


            string lsMainInstallFolderx86;
            string lsMainInstallFolderx64;
            string lsMainInstallExe;

            lsMainInstallFolderx86 = NextFastPackage.GetMetaData("maininstallfolderx86");
            lsMainInstallFolderx64 = NextFastPackage.GetMetaData("maininstallfolderx64");
            lsMainInstallExe = NextFastPackage.GetMetaData("maininstallexe");

            writeToLogFile("copydeployment " + NextFastPackage.DeployAsString);
            writeToLogFile("maininstallfolder is " + lsMainInstallFolderx64);

            string lsTimeout;
            string lsTimeoutClose;
            string lsProcesses;

            lsTimeout = "";
            lsTimeoutClose = "";
            lsProcesses = "";

            string lsLogout;

            lsLogout = "";

            // The second pass reads flags from rows marked custom "true", comparing their values
            // case-sensitively. If both informreboot and softreboot appear, the later row decides
            // lsLogout. The two timeout names are matched case-sensitively here, unlike the
            // lowered names in the first pass.
            foreach (DataRow loRow in loParameterTable.Rows)
            {
                if (loRow["custom"].ToString().ToLower() == "true")
                {
                    if (loRow["value"].ToString() == "askuser")
                    {
                        lsProcesses = "askuser";
                    }
                    if (loRow["value"].ToString() == "informreboot")
                    {
                        lsLogout = "informreboot";
                    }
                    if (loRow["value"].ToString() == "softreboot")
                    {
                        lsLogout = "softreboot";
                    }
                }
                if (loRow["name"].ToString() == "shopprocessclosetimeout")
                {
                    lsTimeout = loRow["value"].ToString();
                }
                if (loRow["name"].ToString() == "shopprocessclosetimeoutexit")
                {
                    lsTimeoutClose = loRow["value"].ToString();
                }
            }

            // The close timeout defaults to "20" when it is missing or empty, while lsTimeout
            // stays empty in that case.
            if (lsTimeoutClose  == "")
            {
                lsTimeoutClose = "20";
            }

            writeToLogFile("processes: " + lsProcesses);

            writeToLogFile("deployment is " + lsShopDeployment);
            writeToLogFile("packageformat is " + lsPackageFormat);

            string lsTempDeployment;

            // The template zip is named after the shop deployment: for example, template path
            // "C:\templates" and deployment "msixweb" give "C:\templates\msixweb.zip".
            lsTempDeployment = DeploymentTemplatePath + "\\" + lsShopDeployment + ".zip";
            if (lsShopDeploymentAlternate.Contains("res"))
            {
                lsTempDeployment = DeploymentTemplatePath + "\\" + lsShopDeployment + ".zip";
            }
            
            writeToLogFile("tempdeployment is " + lsTempDeployment);

            //deploygui.html
            if ((lsProcesses == "askuser") || (lsLogout == "informreboot"))
            {
                // This block runs only when processes are set to askuser or logout is set to
                // informreboot. Source files come from the folder of DeliveriesSetupPath with
                // "\files" replaced: "C:\d\files\setup.zip" gives "C:\d\bin\deploygui". Existing
                // target files are overwritten, and any failure skips the remaining files.
                try
                {
                    //copy deploygui
                    string[] lsFiles = System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(NextFastPackage.DeliveriesSetupPath).Replace("\\files", "\\bin\\deploygui"));
                    foreach (string lsFile in lsFiles)
                    {
                        System.IO.File.Copy(lsFile, NextFastPackage.DeployPath + InternalPath + "\\" + System.IO.Path.GetFileName(lsFile), true);
                    }
                }
                catch
                {
                }
                // Copies from the serviceui x64 folder in the same way, but skips files whose
                // names end in ".css" or ".js"; that check is case-sensitive.
                try
                {
                    //copy setupui
                    string[] lsFiles = System.IO.Directory.GetFiles(System.IO.Path.GetDirectoryName(NextFastPackage.DeliveriesSetupPath).Replace("\\files", "\\bin\\serviceui\\x64"));
                    foreach (string lsFile in lsFiles)
                    {
                        if (!(lsFile.EndsWith(".css") || (lsFile.EndsWith(".js"))))
                        {
                            System.IO.File.Copy(lsFile, NextFastPackage.DeployPath + InternalPath + "\\" + System.IO.Path.GetFileName(lsFile), true);
                        }
                    }
                }
                catch
                {
                }
                //create deploygui html
                writeToLogFile("create " + NextFastPackage.DeployPath + InternalPath + "\\deploygui.html");
                try
                {
                    string lsSoftwareTitle;
                    string lsSoftwareTarget;
                    string lsSoftwareLocation;

                    // The page title joins Manufacturer and Product with a single space.
                    lsSoftwareTitle = NextFastPackage.Manufacturer + " " + NextFastPackage.Product;
                    lsSoftwareTarget = NextFastPackage.MainInstallFolderx64;
                    lsSoftwareLocation = "german";

                    writeToLogFile("deploygui softwaretitle is " + lsSoftwareTitle);
                    writeToLogFile("mappath is " + MapPath);

                    System.Text.StringBuilder loStringBuilder = new System.Text.StringBuilder();
                    // Passes the client id, title, x64 target folder, both timeouts, the location
                    // value and MapPath to the HTML generator; the result overwrites
                    // deploygui.html in the target folder.
                    loStringBuilder.Append(clsWebElements.deployguigethtml("process", lsClientId, "", false, false, lsSoftwareTitle, lsSoftwareTarget, lsTimeout, lsTimeoutClose, "", lsSoftwareLocation, MapPath, ""));

                    System.IO.File.WriteAllText(NextFastPackage.DeployPath + InternalPath + "\\deploygui.html", loStringBuilder.ToString());
                }
                catch (Exception ex)
                {
                    // A failure here is logged and the deployment continues without the page.
                    writeToLogFile("deploygui error: " + ex.Message);
                }
            }



            //add additional files from the deployment template
            if (System.IO.File.Exists(lsTempDeployment))
            {
                // Template entries are written relative to DeployPath itself, not to DeployPath
                // plus InternalPath, keeping their folder structure. Each entry is first extracted
                // into memory and rewound so it can be copied to disk.
                using (ZipFile file = ZipFile.Read(lsTempDeployment))
                {
                    foreach (ZipEntry zipEntry in file)
                    {
                        writeToLogFile("parsing file " + zipEntry.FileName);
                        try
                        {
                            writeToLogFile("adding file ");
                            System.IO.MemoryStream loMemStream = new System.IO.MemoryStream();
                            zipEntry.Extract(loMemStream);
                            loMemStream.Seek(0, System.IO.SeekOrigin.Begin);
                           
                            // Entries whose names contain ".ds_store" in any letter case are left
                            // out.
                            if (!(zipEntry.FileName.ToLower().Contains(".ds_store"))) 
                            {
                                // An entry name that resolves outside DeployPath, such as
                                // "..\x.dll", is logged and skipped instead of being written.
                                if (!IsPathInsideFolder(NextFastPackage.DeployPath + "\\", NextFastPackage.DeployPath + "\\" + zipEntry.FileName))
                                {
                                    writeToLogFile("skipping file " + zipEntry.FileName);
                                }
                                else if (!(lsShopDeployment.ToLower() == "columbus"))
                                {
                                    // Files are written only when the shop deployment is not
                                    // "columbus" (compared in any case). Each write creates the
                                    // entry's folder, deletes any existing file, and then creates
                                    // the file fresh.
                                    try
                                    {
                                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(NextFastPackage.DeployPath + "\\" + zipEntry.FileName));
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        System.IO.File.Delete(NextFastPackage.DeployPath + "\\" + zipEntry.FileName);
                                    }
                                    catch
                                    {
                                    }
                                    using (System.IO.FileStream fileStream = new System.IO.FileStream(NextFastPackage.DeployPath + "\\" + zipEntry.FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                                    {
                                        loMemStream.CopyTo(fileStream);
                                    }
                                }
                            }
                            // "success" is logged for skipped entries too. Any exception for one
                            // entry is swallowed, so the remaining entries are still processed.
                            writeToLogFile("success");
                        }
                        catch
                        {
                        }
                    }
                }
            }

            //get realfilename
            NextFastPackage.ResolveDownloadName(lsDownloadName, "", lsReleaseComment, true, lsShopDeployment, loParameterTable);

            // The output folder at FinalZipPath is copied into the target, except for the
            // appdeploy package format.
            writeToLogFile("copying folder " + NextFastPackage.FinalZipPath + " to [" + NextFastPackage.DeployPath + InternalPath + "]");
            if (lsPackageFormat != "appdeploy")
            {
                CopyFolder(NextFastPackage.FinalZipPath, NextFastPackage.DeployPath + InternalPath);
            }

            //remove files
            try
            {
                // File.Delete does nothing when a file is absent, and any other failure while
                // removing these three files is ignored.
                System.IO.File.Delete(NextFastPackage.DeployPath + InternalPath + "\\deliveries_setup.exe");
            }
            catch { }

            try
            {
                System.IO.File.Delete(NextFastPackage.DeployPath + InternalPath + "\\deploy.xsd");
            }
            catch { }

            try
            {
                System.IO.File.Delete(NextFastPackage.DeployPath + InternalPath + "\\deploy.xsl");

            }
            catch { }

            if (lsPackageFormat != "appdeploy")
            {
                // Only top-level files are checked for pruning; files in subfolders stay.
                string[] lsFiles = System.IO.Directory.GetFiles(NextFastPackage.DeployPath + InternalPath, "*.*", SearchOption.TopDirectoryOnly);
                foreach (string lsFile in lsFiles)
                {
                    // A file is deleted if it is one of the listed library assemblies, starts with
                    // "telerik.wincontrols", or is a sized icon ending in _main, _256, _128, _64,
                    // _48, _32 or _16 ".png" whose name lacks the release id. With release id
                    // "abc", "abc_256.png" stays and "other_256.png" goes. An empty release id
                    // matches every name, so all icons are kept.
                    Boolean lbDelete = false;

                    switch (System.IO.Path.GetFileName(lsFile).ToLower())
                    {
                        case "ionic.zip.dll":
                            lbDelete = true;
                            break;
                        case "telerikcommon.dll":
                            lbDelete = true;
                            break;
                        case "deliveries.fastwrapper.convertengine.dll":
                            lbDelete = true;
                            break;
                    }

                    if (System.IO.Path.GetFileName(lsFile).ToLower().StartsWith("telerik.wincontrols"))
                    {
                        lbDelete = true;
                    }

                    if (System.IO.Path.GetFileName(lsFile).ToLower().EndsWith("_main.png") && (!System.IO.Path.GetFileName(lsFile).ToLower().Contains(lsReleaseId.ToLower())))
                    {
                        lbDelete = true;
                    }
                    if (System.IO.Path.GetFileName(lsFile).ToLower().EndsWith("_256.png") && (!System.IO.Path.GetFileName(lsFile).ToLower().Contains(lsReleaseId.ToLower())))
                    {
                        lbDelete = true;
                    }
                    if (System.IO.Path.GetFileName(lsFile).ToLower().EndsWith("_128.png") && (!System.IO.Path.GetFileName(lsFile).ToLower().Contains(lsReleaseId.ToLower())))
                    {
                        lbDelete = true;
                    }
                    if (System.IO.Path.GetFileName(lsFile).ToLower().EndsWith("_64.png") && (!System.IO.Path.GetFileName(lsFile).ToLower().Contains(lsReleaseId.ToLower())))
                    {
                        lbDelete = true;
                    }
                    if (System.IO.Path.GetFileName(lsFile).ToLower().EndsWith("_48.png") && (!System.IO.Path.GetFileName(lsFile).ToLower().Contains(lsReleaseId.ToLower())))
                    {
                        lbDelete = true;
                    }
                    if (System.IO.Path.GetFileName(lsFile).ToLower().EndsWith("_32.png") && (!System.IO.Path.GetFileName(lsFile).ToLower().Contains(lsReleaseId.ToLower())))
                    {
                        lbDelete = true;
                    }
                    if (System.IO.Path.GetFileName(lsFile).ToLower().EndsWith("_16.png") && (!System.IO.Path.GetFileName(lsFile).ToLower().Contains(lsReleaseId.ToLower())))
                    {
                        lbDelete = true;
                    }

                    // Each file's name and delete decision are logged, whether or not it is
                    // deleted.
                    writeToLogFile(System.IO.Path.GetFileName(lsFile).ToLower() + ":" + lbDelete.ToString());

                    if (lbDelete == true)
                    {
                        try
                        {
                            System.IO.File.Delete(lsFile);
                        }
                        catch
                        {

                        }
                    }
                }
            }

            //extract deploy runner into folder
                if ((lsPackageFormat != "appdeploy") && (lsShopDeployment != "msixappattach") && (lsShopDeployment != "msixweb"))
                {
                    // The runner is unpacked only when the format is not appdeploy and the
                    // deployment is neither msixappattach nor msixweb.
                    string lsDepSetupPath;

                    // An arm64 build, or a package type id equal to the listed value, uses the
                    // core setup archive and extracts it with an external process; every other
                    // case is read with Ionic.Zip.
                    if (NextFastPackage.Architecture == clsNextFastPackage.ArchitectureType.arm64 || lsPackageTypeId.ToLower() == "801a3add-beef-45bb-a281-250ab39c5d51")
                    {
                        lsDepSetupPath = NextFastPackage.DeliveriesSetupCorePath;

                        Process proc = new Process();
                        proc.StartInfo.FileName = NextFastPackage.sevenzPath;
                        // The arguments are in 7-Zip form: "x" extracts with full paths, -o names
                        // the output folder (here the target folder), and -y answers yes to
                        // overwrite prompts.
                        proc.StartInfo.Arguments = @"x """ + lsDepSetupPath + @""" -o""" + NextFastPackage.DeployPath + InternalPath + @""" -y";
                        proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        proc.Start();
                        // The call blocks until extraction ends, so later steps see the files; the
                        // exit code is not checked.
                        proc.WaitForExit();
                    }
                    else
                    {
                        // Entries are flattened: GetFileName drops their folder part, so
                        // "bin/a.dll" lands as "a.dll" in the target, and later entries with the
                        // same name overwrite earlier ones. Any entry whose name contains
                        // "deploy.xml" is skipped.
                        lsDepSetupPath = NextFastPackage.deliveriesSetupPath;

                        using (ZipFile zip = ZipFile.Read(lsDepSetupPath))
                        {
                            foreach (ZipEntry e in zip)
                            {
                                if (!(e.FileName.ToLower().Contains("deploy.xml")))
                                {
                                    try
                                    {
                                        writeToLogFile("adding file " + System.IO.Path.GetFileName(e.FileName) + " to " + NextFastPackage.DeployPath + InternalPath + @"\" + System.IO.Path.GetFileName(e.FileName));
                                        System.IO.MemoryStream loMemStream = new System.IO.MemoryStream();
                                        e.Extract(loMemStream);
                                        loMemStream.Seek(0, System.IO.SeekOrigin.Begin);

                                        using (System.IO.FileStream fileStream = new System.IO.FileStream(NextFastPackage.DeployPath + InternalPath + "\\" + System.IO.Path.GetFileName(e.FileName), System.IO.FileMode.Create, System.IO.FileAccess.Write))
                                        {
                                            loMemStream.CopyTo(fileStream);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }

                }

            //write deploy.xml
            switch (NextFastPackage.NextFastPackageType)
            {
                // App-V packages get deploy.xml generated from a separate clsNextFastPackageAppV
                // instance, plus PowerShell install and uninstall scripts.
                case clsNextFastPackage.NextFastPackageTypeEnum.appv:

                    try
                    {
                        System.IO.Directory.CreateDirectory(NextFastPackage.DeployPath + InternalPath);
                    }
                    catch
                    {
                    }

                    writeToLogFile("this is appv deploy");

                    clsNextFastPackageAppV loNextFastPackageAppV;
                    XmlDocument loXmlDoc;

                    loNextFastPackageAppV = new clsNextFastPackageAppV();
                    // The properties are copied first, then CreateDeployXML runs, and only then is
                    // DeployAsString read from the copy.
                    loNextFastPackageAppV.CopyAllProperties(NextFastPackage);

                    loNextFastPackageAppV.CreateDeployXML();

                    try
                    {
                        loXmlDoc = new XmlDocument();
                        // Parsing the string into an XmlDocument before saving means that
                        // malformed XML throws, is logged, and leaves no file written.
                        loXmlDoc.Load(new XmlTextReader(new StringReader(loNextFastPackageAppV.DeployAsString)));
                        //save xml
                        loXmlDoc.Save(NextFastPackage.DeployPath + InternalPath + "\\deploy.xml");
                    }
                    catch (Exception ex)
                    {
                        writeToLogFile("error: ex " + ex.Message);
                    }

                    //create scripts
                    byte[] buffer;
                    string lsFileName;

                    // The script text is encoded as ASCII, so any non-ASCII character becomes "?"
                    // in the written file.
                    buffer = Encoding.ASCII.GetBytes(clsNextFastPackageAppV.GetAppVScript("install", loParameterTable));
                    MemoryStream ms = new MemoryStream(buffer);
                    ms.Seek(0, SeekOrigin.Begin);
                    lsFileName = NextFastPackage.DeployPath + InternalPath + "\\installappv.ps1";
                    try
                    {
                        System.IO.File.WriteAllBytes(lsFileName, buffer);

                    }
                    catch
                    {
                    }

                    buffer = Encoding.ASCII.GetBytes(clsNextFastPackageAppV.GetAppVScript("uninstall", loParameterTable));
                    ms = new MemoryStream(buffer);
                    ms.Seek(0, SeekOrigin.Begin);
                    lsFileName = NextFastPackage.DeployPath + InternalPath + "\\uninstallappv.ps1";
                    try
                    {
                        System.IO.File.WriteAllBytes(lsFileName, buffer);
                    }
                    catch
                    {
                    }
                    break;
                // Each .msix file in FinalZipPath is copied into the target, and UploadedMainFile
                // is set for each one, so the last file copied wins. File.Copy does not overwrite
                // here, so an existing target file throws and stops the loop.
                case clsNextFastPackage.NextFastPackageTypeEnum.msix:

                    try
                    {
                        System.IO.Directory.CreateDirectory(NextFastPackage.DeployPath + InternalPath);
                    }
                    catch
                    {
                    }

                    writeToLogFile("this is msix deployment...");

                    try
                    {
                        string[] lsMsixFiles = System.IO.Directory.GetFiles(NextFastPackage.FinalZipPath, "*.msix");
                        foreach (string lsMsixFile in lsMsixFiles)
                        {
                            writeToLogFile("found file " + lsMsixFile);
                            System.IO.File.Copy(lsMsixFile, NextFastPackage.DeployPath + InternalPath + "\\" + System.IO.Path.GetFileName(lsMsixFile));
                            NextFastPackage.UploadedMainFile = System.IO.Path.GetFileName(lsMsixFile);
                        }
                    }
                    catch
                    {
                    }
                    break;
                default:
                    break;
            }
            // For every type except App-V, any deploy.xml already in the target is removed, so one
            // written below comes only from NextFastPackage.DeployAsString.
            if (NextFastPackage.NextFastPackageType != clsNextFastPackage.NextFastPackageTypeEnum.appv)
            {
                try
                {
                    System.IO.File.Delete(NextFastPackage.DeployPath + InternalPath + "\\deploy.xml");
                }
                catch {; }
            }

            // For msixappattach and msixweb deployments nothing is written, so no deploy.xml
            // remains; App-V keeps the one it wrote above.
            if ((lsShopDeployment != "msixappattach") && (lsShopDeployment != "msixweb") && (NextFastPackage.NextFastPackageType != clsNextFastPackage.NextFastPackageTypeEnum.appv))
            {
                try
                {
                    string lsFileNameTemp;

                    lsFileNameTemp = NextFastPackage.DeployPath + InternalPath + "\\deploy.xml";

                    // The XML is logged before parsing and again after the round trip through
                    // XmlDocument, so the two log lines can be compared.
                    writeToLogFile("deploy before deploy " + NextFastPackage.DeployAsString, true);

                    XmlDocument loXmlDoc;

                    loXmlDoc = new XmlDocument();
                    loXmlDoc.Load(new XmlTextReader(new StringReader(NextFastPackage.DeployAsString)));
                    //save xml
                    loXmlDoc.Save(lsFileNameTemp);

                    writeToLogFile("deploy after deploy " + loXmlDoc.OuterXml.ToString(), true);
                }
                catch (Exception ex)
                {
                    writeToLogFile("deploy erre: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// This has an empty body; a subclass can override it, and CopyDeploymentFiles does not
        /// call it.
        /// </summary>
        public virtual void PrepareInternalPath(System.Data.DataTable loParameterTable)
        {
        }
        /// <summary>
        /// This also has an empty body for overriding, and CopyDeploymentFiles does not call it
        /// either.
        /// </summary>
        public virtual void AddDeploymentFiles(System.Data.DataTable loParameterTable)
        {

        }
        /// <summary>
        /// GetFullPath resolves ".." segments before the prefix test: base "C:\deploy\" with path
        /// "C:\deploy\..\evil.txt" resolves to "C:\evil.txt", which does not start with
        /// "C:\deploy\", so the result is false.
        /// </summary>
        private static bool IsPathInsideFolder(string lsBasePath, string lsPath)
        {
            string lsBase = System.IO.Path.GetFullPath(lsBasePath);
            // The trailing separator stops a sibling folder such as "C:\deploy2" from counting as
            // inside "C:\deploy".
            if (!lsBase.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                lsBase = lsBase + System.IO.Path.DirectorySeparatorChar;
            }
            // Relative paths are resolved against the current directory, and the comparison
            // ignores case, matching Windows file names.
            string lsFull = System.IO.Path.GetFullPath(lsPath);
            return lsFull.StartsWith(lsBase, StringComparison.OrdinalIgnoreCase);
        }
    }
}
