/*
 * Produces rule files and an installer description for a package, and can load such rule files
 * back into database rows. CopyDeploymentFiles unpacks the setup zip but skips entries whose names
 * contain deploy.xml. AddDeploymentFiles writes an .fxr rule list, a matching .fxa file and a
 * newly generated deploy.xml into NextFastPackage.DeployPath. The .fxr rules come from an install
 * snapshot for the deploy id when that file exists; otherwise they come from the config nodes of
 * NextFastPackage.Deploy, which is read before the method replaces it with the generated document.
 * ResolvePath and ResolveKey normalize snapshot entries, and ImportFromFXR parses the same
 * ##-separated, tab-delimited lines the writer emits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Web;
using System.Xml;

namespace elements
{
    /// <summary>
    /// Overrides CopyDeploymentFiles and AddDeploymentFiles of clsNextDeployment. ImportFromFXR is
    /// a separate entry point that calls neither of them; it shares only logging and EscapeSql with
    /// the rest of the class.
    /// </summary>
    public class clsNextDeploymentFSLogixMask : clsNextDeployment
    {
        /// <summary>
        /// Copies each zip entry from NextFastPackage.deliveriesSetupPath into DeployPath plus
        /// InternalPath, keeping only the bare file name. The parameter table is not read.
        /// </summary>
        public override void CopyDeploymentFiles(System.Data.DataTable loParameterTable)
        {
            
            writeToLogFile("copydeploymentfiles for maks", false);
            // The using block disposes the archive after the loop, which releases the zip file
            // handle.
            using (Ionic.Zip.ZipFile zip1 = Ionic.Zip.ZipFile.Read(NextFastPackage.deliveriesSetupPath))
            {
                foreach (Ionic.Zip.ZipEntry loEntry in zip1)
                {
                    // This is a case-insensitive substring test, so any entry whose name contains
                    // deploy.xml is left out. AddDeploymentFiles writes deploy.xml itself.
                    if (!loEntry.FileName.ToLower().Contains("deploy.xml"))

                    {
                        // Errors are swallowed per entry, so one failing entry does not stop the
                        // rest. A folder entry yields an empty file name, the target then ends in
                        // a backslash and FileStream throws, and this catch absorbs it.
                        try
                        {
                            writeToLogFile("adding file " + Path.GetFileName(loEntry.FileName) + " to " + NextFastPackage.DeployPath + this.InternalPath + "\\" + Path.GetFileName(loEntry.FileName), false);
                            MemoryStream memoryStream = new MemoryStream();
                            // Extract leaves the memory stream positioned at its end.
                            loEntry.Extract(memoryStream);
                            // The rewind is required: without it CopyTo would start at the end and
                            // write an empty file.
                            memoryStream.Seek(0, SeekOrigin.Begin);
                            // Only the file name is kept, so entries with the same name in
                            // different zip folders overwrite each other and the last one read
                            // wins. FileMode.Create truncates any existing file.
                            using (var fileStream2 = new FileStream(NextFastPackage.DeployPath + this.InternalPath + "\\" + Path.GetFileName(loEntry.FileName), FileMode.Create, FileAccess.Write))
                            {
                                memoryStream.CopyTo(fileStream2);
                            }
                        }
                        catch { }
                    }
                }
            }
        }

       
     

        /// <summary>
        /// Writes three files into DeployPath: an .fxr rule list, an .fxa file with the same base
        /// name, and a fresh deploy.xml that installs and removes both. The .fxr content comes from
        /// the snapshot branch or the deploy-xml branch. The latter reads NextFastPackage.Deploy
        /// before the end of this method loads the generated XML into that same document.
        /// </summary>
        public override void AddDeploymentFiles(System.Data.DataTable loParameterTable)
        {


            StringBuilder loSB = new StringBuilder();


            string lsApp_Manufacturer = NextFastPackage.Manufacturer;
            string lsApp_Product = NextFastPackage.Product;
            string lsApp_Version = NextFastPackage.ArchitectureAsString;
            string lsApp_Release = NextFastPackage.ReleaseName;

            foreach (System.Data.DataRow loRow in loParameterTable.Rows)
            {
                string lsName = loRow["name"].ToString().ToLower();
            }

            // Read before the branches, but only the fallback part of the deploy-xml branch uses
            // it.
            string lsMainInstallFolderx64 = NextFastPackage.MainInstallFolderx64;




            string lsLanguage = "";
            string lsArchitecture = "";

            // The random name is only a starting value; the resolved download name below replaces
            // it.
            string lsTargetFile = System.Guid.NewGuid().ToString() + ".fxr";
            string lsShopDownloadName = "";

            //-------------------------------------------------------------------------------
            foreach (System.Data.DataRow loRow in loParameterTable.Select("name='shopdownloadname'"))
            {
                // If several rows match, the last one wins.
                lsShopDownloadName = loRow["value"].ToString();
            }
            // Without a shopdownloadname parameter, a fixed token string is passed on instead. The
            // resolved name therefore always replaces the random GUID name.
            if (lsShopDownloadName == "") lsShopDownloadName = "manufacturerproductversionreleaselanguagearchitecture";




            if (lsShopDownloadName != "")
            {
                // lsLanguage is still empty here. The .fxa name further down is derived from this
                // result by swapping its extension.
                lsTargetFile = NextFastPackage.ResolveDownloadName(lsShopDownloadName, "", lsLanguage, true, "fslogixmask", loParameterTable) + ".fxr";
            }



            try
            {
                // File.Delete does not throw for a missing file, and other errors such as a locked
                // file are ignored. The StreamWriter later opens with append set to false either
                // way.
                File.Delete(NextFastPackage.DeployPath + "\\" + lsTargetFile);
            }
            catch
            {
            }

            string loDeployId = "";

            // The last matching row wins. With no deployid row the id stays empty and the
            // looked-up file name is just .xmlsnapshot.
            foreach (System.Data.DataRow loRow in loParameterTable.Select("name='deployid'"))
            {
                loDeployId = loRow["value"].ToString();
            }

            writeToLogFile("deployid is " + loDeployId, false);

            writeToLogFile("clientid is " + this.ClientId, false);

            string lsSnapShot = "";

            writeToLogFile("check " + this.MapPath + "\\FentatiaData\\clients\\" + this.ClientId + "\\installrobotsnapshot\\" + loDeployId + ".xmlsnapshot", false);

            // The snapshot is looked up under MapPath, the client id and the installrobotsnapshot
            // folder, named after the deploy id.
            if (File.Exists(this.MapPath + "\\FentatiaData\\clients\\" + this.ClientId + "\\installrobotsnapshot\\" + loDeployId + ".xmlsnapshot"))
            {
                lsSnapShot = this.MapPath + "\\FentatiaData\\clients\\" + this.ClientId + "\\installrobotsnapshot\\" + loDeployId + ".xmlsnapshot";
            }

            writeToLogFile("snapshot " + lsSnapShot, false);


            // Snapshot branch: the rules are derived from what the snapshot recorded. The else
            // branch uses the deploy.xml configuration instead.
            if (lsSnapShot != "")
            {

                writeToLogFile("found snapshot", false);

                System.Data.DataSet loSnapShots = new System.Data.DataSet();
                // ReadXml turns each repeating element of the snapshot into a table. Only the
                // tables named Files_and_folders and Registry are used below.
                loSnapShots.ReadXml(lsSnapShot);

                // Encoding.Unicode is UTF-16 little-endian, the same encoding ImportFromFXR reads
                // with.
                using (StreamWriter writer = new StreamWriter(NextFastPackage.DeployPath + "\\" + lsTargetFile, false, Encoding.Unicode))
                {

                    // Staging table: path, file (empty for directories and keys) and name, which
                    // holds the kind: directory, file or registrykey. Rows are pruned and sorted
                    // before anything is written.
                    System.Data.DataTable loTable = new System.Data.DataTable();
                    loTable.Columns.Add("path", typeof(System.String));
                    loTable.Columns.Add("file", typeof(System.String));
                    loTable.Columns.Add("name", typeof(System.String));


                    foreach (System.Data.DataTable loOriginTable in loSnapShots.Tables)
                    {



                        if (loOriginTable.TableName == "Files_and_folders")
                        {
                            // Sorting by the full file path keeps entries of one folder together.
                            // Duplicate folders are caught by the filter further down.
                            foreach (System.Data.DataRow loOriginRow in loOriginTable.Select("", "name asc"))
                            {
                                // The row's name is a full file path; only its folder is converted
                                // to placeholder form. For example, C:\Program Files\App\a.exe
                                // gives %ProgramFilesFolder64%\App.
                                string lsFilePath = ResolvePath(Path.GetDirectoryName(loOriginRow["name"].ToString()));




                                bool lbInsert = true;

                                // Shortcut files get their own file rule. It is added before the
                                // folder exclusions below, so a .lnk inside an excluded folder
                                // such as the users tree is still listed.
                                if(loOriginRow["name"].ToString().ToLower().EndsWith(".lnk"))
                                {
                                    string lsFileDestination = ResolvePath(Path.GetFileName(loOriginRow["name"].ToString()));


                                    System.Data.DataRow loTargetRow2 = loTable.NewRow();
                                    loTargetRow2["path"] = lsFilePath;
                                    loTargetRow2["file"] = lsFileDestination;
                                    loTargetRow2["name"] = "file";
                                    loTable.Rows.Add(loTargetRow2);


                                }
                               


                                // Folders under these placeholders never become directory rules.
                                // The comparison is lowercase against the forms that ResolvePath
                                // produces, e.g. %SystemDriveFolder%\Users\x.
                                if (lsFilePath.ToLower().StartsWith("%windowsfolder%\\")) { lbInsert = false; }
                                if (lsFilePath.ToLower().StartsWith("%systemfolder32%\\")) { lbInsert = false; }
                                if (lsFilePath.ToLower().StartsWith("%systemfolder64%\\")) { lbInsert = false; }
                                if (lsFilePath.ToLower().StartsWith("%systemdrivefolder%\\users\\")) { lbInsert = false; }
                                if (lsFilePath.ToLower().StartsWith("%commonappdatafolder%\\microsoft")) { lbInsert = false; }


                                if(lbInsert)
                                {
                                    // A directory rule is added only once per path. Single quotes
                                    // are doubled because the path sits inside a quoted DataTable
                                    // filter expression.
                                    if(loTable.Select("path='" + lsFilePath.Replace("'", "''") + "'").Length==0)
                                    {
                                        System.Data.DataRow loTargetRow = loTable.NewRow();
                                        loTargetRow["path"] = lsFilePath;
                                        loTargetRow["file"] = "";
                                        loTargetRow["name"] = "directory";
                                        loTable.Rows.Add(loTargetRow);
                                    }
                                }

                            }
                        }

                        // Registry rows hold full value paths. Three independent checks below can
                        // each add a key row for the same entry.
                        if (loOriginTable.TableName == "Registry")
                        {
                            foreach (System.Data.DataRow loOriginRow in loOriginTable.Select("", "name asc"))
                            {

                                // Abbreviated hives are expanded first, and HKLM SOFTWARE\Classes
                                // is folded into HKEY_CLASSES_ROOT, before any of the tests below.
                                string lsTempPath = ResolveKey(loOriginRow["name"].ToString());

                                writeToLogFile("check " + lsTempPath, false);

                                // For a DisplayName value under a CurrentVersion\Uninstall key,
                                // the key holding it is added so the uninstall entry gets a rule.
                                // This add does not check for an existing row.
                                if (lsTempPath.ToLower().EndsWith("\\displayname") && lsTempPath.ToLower().Contains("currentversion\\uninstall"))
                                {

                                    writeToLogFile("check x " + lsTempPath, false);

                                    // ResolveKey is applied to the parent of the raw name. For
                                    // example, HKLM\SOFTWARE\A\Uninstall\B\DisplayName gives
                                    // HKEY_LOCAL_MACHINE\SOFTWARE\A\Uninstall\B.
                                    string lsFilePath = ResolveKey(Path.GetDirectoryName(loOriginRow["name"].ToString()));
                                    string lsFileDestination = "";


                                    System.Data.DataRow loTargetRow = loTable.NewRow();
                                    loTargetRow["path"] = lsFilePath;
                                    loTargetRow["file"] = lsFileDestination;
                                    loTargetRow["name"] = "registrykey";
                                    loTable.Rows.Add(loTargetRow);

                                }

                                // This test is case-sensitive. Class keys are cut to the hive plus
                                // the first subkey, so HKEY_CLASSES_ROOT\.abc\shell\open becomes
                                // HKEY_CLASSES_ROOT\.abc.
                                if (lsTempPath.StartsWith("HKEY_CLASSES_ROOT\\"))
                                {
                                    writeToLogFile("name " + lsTempPath, false);


                                    string lsTempPath2 = "";

                                    try
                                    {
                                        // The path starts with the hive and a backslash, so the
                                        // split yields at least two parts; the second may be
                                        // empty.
                                        lsTempPath2 = lsTempPath.Split(System.Convert.ToChar("\\"))[0] + "\\" + lsTempPath.Split(System.Convert.ToChar("\\"))[1];
                                    }
                                    catch { }

                                    bool lbInsert = true;

                                    // The listed top-level class subkeys never become rules. Each
                                    // is compared against the lowercased two-part key.
                                    if (lsTempPath2.ToLower() == "hkey_classes_root\\wow6432node") { lbInsert = false; }
                                    if (lsTempPath2.ToLower() == "hkey_classes_root\\typelib") { lbInsert = false; }
                                    if (lsTempPath2.ToLower() == "hkey_classes_root\\record") { lbInsert = false; }
                                    if (lsTempPath2.ToLower() == "hkey_classes_root\\interface") { lbInsert = false; }
                                    if (lsTempPath2.ToLower() == "hkey_classes_root\\installer") { lbInsert = false; }
                                    if (lsTempPath2.ToLower() == "hkey_classes_root\\appid") { lbInsert = false; }
                                    if (lsTempPath2.ToLower() == "hkey_classes_root\\mime") { lbInsert = false; }
                                    if (lsTempPath2.ToLower() == "hkey_classes_root\\protocols") { lbInsert = false; }
                                    if (lsTempPath2.ToLower() == "hkey_classes_root\\comctl") { lbInsert = false; }
                                    if (lsTempPath2.ToLower() == "hkey_classes_root\\component categories") { lbInsert = false; }
                                    if (lsTempPath2.ToLower() == "hkey_classes_root\\msstdfmt") { lbInsert = false; }
                                    if (lsTempPath2.ToLower() == "hkey_classes_root\\mscomct") { lbInsert = false; }



                                    // Added once per two-part key, with quotes doubled for the
                                    // filter as above.
                                    if (lbInsert && loTable.Select("path='" + lsTempPath2.Replace("'", "''") + "'").Length == 0)
                                    {

                                        System.Data.DataRow loTargetRow = loTable.NewRow();

                                        loTargetRow["path"] = lsTempPath2;
                                        loTargetRow["file"] = "";
                                        loTargetRow["name"] = "registrykey";
                                        loTable.Rows.Add(loTargetRow);
                                    }
                                }




                                // Machine software keys; Classes entries were already moved to
                                // HKEY_CLASSES_ROOT by ResolveKey, so they do not reach this test
                                // in HKLM form.
                                if (lsTempPath.ToLower().StartsWith("hkey_local_machine\\software"))


                                {




                                    try
                                    {

                                        // The parent of the value path is the key that gets a
                                        // rule. GetDirectoryName can throw for names that are not
                                        // valid file paths, and the catch then skips the entry.
                                        string lsTempPath2 = Path.GetDirectoryName(lsTempPath);

                                        writeToLogFile("name " + lsTempPath2, false);

                                        bool lbInsert = true;

                                        // Keys whose lowercased path contains one of these
                                        // segments, Microsoft or Classes under software or under
                                        // Wow6432Node, are left out.
                                        if (lsTempPath2.ToLower().Contains("\\wow6432node\\microsoft\\")) { lbInsert = false; }
                                        if (lsTempPath2.ToLower().Contains("\\software\\microsoft\\")) { lbInsert = false; }
                                        if (lsTempPath2.ToLower().Contains("\\wow6432node\\classes\\")) { lbInsert = false; }
                                        if (lsTempPath2.ToLower().Contains("\\software\\classes\\")) { lbInsert = false; }



                                        if (lbInsert && loTable.Select("path='" + lsTempPath2.Replace("'", "''") + "'").Length == 0)
                                        {
                                            System.Data.DataRow loTargetRow = loTable.NewRow();
                                            loTargetRow["path"] = lsTempPath2;
                                            loTargetRow["file"] = "";
                                            loTargetRow["name"] = "registrykey";
                                            loTable.Rows.Add(loTargetRow);
                                        }
                                    }
                                    catch { }
                                }


                            }
                        }


                    }


                    // The column is added only now, after all rows exist. Every row starts as the
                    // string false, which the filter further down compares against.
                    loTable.Columns.Add("deleted", typeof(System.String));

                    foreach(System.Data.DataRow loRow in loTable.Select("", "name asc, path asc"))
                    {
                        loRow["deleted"] = "false";
                    }



                    writeToLogFile("remove doubles", false);


                    // Prefix pruning: a row whose path starts with another row's path, and differs
                    // from it, is marked deleted. For example, %ProgramFilesFolder64%\App and
                    // %ProgramFilesFolder64%\App\bin leave only the first. Rows with equal paths
                    // are not affected by this step.
                    foreach (System.Data.DataRow loRow in loTable.Select("", "name asc, path asc"))
                    {
                        foreach (System.Data.DataRow loRow2 in loTable.Rows)
                        {
                            if(loRow2["path"].ToString().StartsWith(loRow["path"].ToString()) && loRow2["path"].ToString()!=loRow["path"].ToString())
                            {
                                writeToLogFile("setting to deleted " + loRow2["path"].ToString(), false);

                                loRow2["deleted"] = "true";
                            }
                        }
                    }



                    // Written in sorted order: directories, then files, then registry keys, each
                    // group ordered by path.
                    foreach (System.Data.DataRow loRow in loTable.Select("deleted='false'", "name asc, path asc"))
                    {

                        string lsRule = "";

                        // directory and registrykey share one rule code and file has another. Any
                        // other kind would get an empty code, but this branch only produces these
                        // three.
                        switch (loRow["name"].ToString())
                        {
                            case "directory":
                            case "registrykey":
                                lsRule = "0x00000221";
                                break;
                            case "file":
                                lsRule = "0x00000222";
                                break;
                        }

                        // Each rule is a ## line followed by tab-separated path, file name, two
                        // empty columns and the rule code, ending with a tab. ImportFromFXR reads
                        // the first two columns of such lines.
                        writer.WriteLine("##");
                        writer.WriteLine(loRow["path"]?.ToString() + "\t" + loRow["file"]?.ToString() + "\t\t\t" + lsRule + "\t");

                    }

                }
            }
            else
            {

                // Deploy-xml branch: the rules come from the current NextFastPackage.Deploy
                // document, which the end of this method reloads with the generated deploy XML.
                writeToLogFile("deploymask " + NextFastPackage.DeployAsString + "", true);

                using (StreamWriter writer = new StreamWriter(NextFastPackage.DeployPath + "\\" + lsTargetFile, false, Encoding.Unicode))
                {




                    // First line of the .fxr. ImportFromFXR skips the first line of a file without
                    // reading its content.
                    writer.WriteLine("1");



                    // Set as soon as any fslogix config is written. The fallback rules below run
                    // only while it is still false.
                    bool lbFSLogixMask = false;

                    try
                    {

                        XmlNode loConfiguration = NextFastPackage.Deploy.SelectSingleNode("/deploy/configuration");
                        if(loConfiguration!=null)
                        {

                            writeToLogFile("configuration is not null", false);

                            // .//config finds config elements at any depth below configuration.
                            foreach(XmlNode loConfig in loConfiguration.SelectNodes(".//config"))
                            {

                                string lsType = loConfig.Attributes["type"]?.Value;
                                string lsName = loConfig.Attributes["name"]?.Value;
                                string lsValue = loConfig.Attributes["value"]?.Value;
                                string lsParameter = loConfig.Attributes["parameter"]?.Value;


                                writeToLogFile("type " + lsType, false);

                                writeToLogFile("name " + lsName, false);
                                writeToLogFile("value " + lsValue, false);
                                writeToLogFile("parameter " + lsParameter, false);


                                // A config without a type attribute leaves lsType null, so this
                                // call throws. The outer catch logs it, and any remaining configs
                                // are skipped.
                                if (lsType.ToString()=="fslogix")
                                {

                                    // value becomes the path column: HKLM\ is expanded and
                                    // %replaceproductcode% is replaced by the package's uninstall
                                    // key, so an entry ending in Uninstall\%replaceproductcode%
                                    // points at that product's own key.
                                    string lsTempPath = clsNextFastPackage.ReplaceRealPathToFSLogix(lsValue);
                                    lsTempPath = lsTempPath.Replace("HKLM\\", "HKEY_LOCAL_MACHINE\\");
                                    lsTempPath = lsTempPath.Replace("%replaceproductcode%", this.NextFastPackage.UninstallKey);

                                    
                                    
                                    // parameter becomes the file column as given.
                                    string lsFile = lsParameter;




                                    string lsFXRentry = "";

                                    lbFSLogixMask = true;

                                    writeToLogFile("path is "+ lsTempPath, false);
                                    writeToLogFile("file is "+ lsFile, false);


                                    // name picks the rule code. A name outside the three cases
                                    // leaves the code empty, and a missing name attribute throws
                                    // into the outer catch.
                                    switch (lsName.ToString())
                                    {
                                        case "directory":
                                        case "registrykey":
                                            lsFXRentry = "0x00000221";
                                            break;
                                        case "file":
                                            lsFXRentry = "0x00000222";
                                            break;
                                    }

                                    

                                    writer.WriteLine("##");
                                    writer.WriteLine(lsTempPath + "\t" + lsFile + "\t\t\t" + lsFXRentry + "\t");

                                }




                            }
                        }
               

                    }
                    catch(Exception ex) 
                    {
                        writeToLogFile("error " + ex.Message, false);
                    }


                    // Fallback used when configuration yielded no fslogix entries or threw before
                    // the first one was written.
                    if (!lbFSLogixMask)
                    {


                        try
                        {
                            XmlNode loInitalize = NextFastPackage.Deploy.SelectSingleNode("/deploy/initialize");
                            if (loInitalize != null)
                            {

                                foreach (XmlNode loAddShortCut in loInitalize.SelectNodes(".//addshortcut"))
                                {

                                    // Each shortcut path is split into folder and file name and
                                    // written as a file rule.
                                    string lsTempPath = clsNextFastPackage.ReplaceRealPathToFSLogix(loAddShortCut.Attributes["path"]?.Value);

                                    string lsTempPath2 = System.IO.Path.GetDirectoryName(lsTempPath);
                                    string lsFileName = System.IO.Path.GetFileName(lsTempPath);

                                    writer.WriteLine("##");
                                    writer.WriteLine(lsTempPath2 + "\t" + lsFileName + "\t\t\t0x00000222\t");

                                }


                            }
                        }
                        catch { }



                        // Fixed fallback rules: the main x64 install folder, then the package's
                        // uninstall key in both the native and the Wow6432Node views.
                        lsMainInstallFolderx64 = clsNextFastPackage.ReplaceRealPathToFSLogix(lsMainInstallFolderx64);
                        writer.WriteLine("##");
                        writer.WriteLine(lsMainInstallFolderx64 + "\t\t\t\t0x00000221\t");



                        writer.WriteLine("##");
                        writer.WriteLine(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + NextFastPackage.UninstallKey + "\t\t\t\t0x00000221\t");

                        writer.WriteLine("##");
                        writer.WriteLine(@"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\" + NextFastPackage.UninstallKey + "\t\t\t\t0x00000221\t");



                    }

                }

            }

            //------------------------------------------------------------------------------------------------

            try
            {
                // The .fxa shares the .fxr base name, so App.fxr gives App.fxa. It is deleted and
                // rewritten with fixed content.
                File.Delete(NextFastPackage.DeployPath + "\\" + lsTargetFile.Replace(".fxr", ".fxa"));
            }
            catch
            {
            }

            using (StreamWriter writer = new StreamWriter(NextFastPackage.DeployPath + "\\" + lsTargetFile.Replace(".fxr", ".fxa"), false, Encoding.Unicode))
            {
                // The same three lines are written for every package, independent of the rules
                // above.
                writer.WriteLine("1\t18446744073709551615");
                writer.WriteLine("0x00000012\tS-1-1-0\t\tEveryone\t0\t0");
                writer.WriteLine("0x00000011\tS-1-5-11\t\tNT-AUTORITÄT\\Authentifizierte Benutzer\t0\t0");


            }


            //----------------------------------------------------------------------------------------------------

            try
            {
                // deploy.xml is deleted and then regenerated from scratch.
                File.Delete(NextFastPackage.DeployPath + "\\deploy.xml");
            }
            catch
            {
            }

            loSB = new StringBuilder();

            string lsPDCPP = "{";


            // A new product code is made on each run, braced and uppercase in the 8-4-4-4-12 hex
            // form. It names the uninstall key that the install tasks add and the uninstall tasks
            // remove.
            System.Guid lsGuid = System.Guid.NewGuid();
            string lsTempGuid = lsPDCPP + lsGuid.ToString().ToUpper() + "}";

            string lsProductCode = lsTempGuid;



            // Metadata takes product, version, manufacturer and release from NextFastPackage.
            // Architecture, languages and both install folders are fixed values.
            loSB.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
            loSB.AppendLine(@"<?xml-stylesheet type=""text/xsl"" href=""deploy.xsl"" ?>");
            loSB.AppendLine(@"<deploy xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:noNamespaceSchemaLocation=""deploy.xsd"">");
            loSB.AppendLine(@"  <metadata>");
            loSB.AppendLine(@"    <productname>" + NextFastPackage.Product + @"</productname>");
            loSB.AppendLine(@"    <productversion>" + NextFastPackage.Version + @"</productversion>");
            loSB.AppendLine(@"    <productcode>" + lsProductCode + @"</productcode>");
            loSB.AppendLine(@"    <manufacturer>" + NextFastPackage.Manufacturer + @"</manufacturer>");
            loSB.AppendLine(@"    <packager>shop</packager>");
            loSB.AppendLine(@"    <creationdate>" + System.DateTime.Now.ToString("yyyy-MM-dd") + @"</creationdate>");
            loSB.AppendLine(@"    <type>silent</type>");
            loSB.AppendLine(@"    <releaseversion>" + NextFastPackage.ReleaseName + "</releaseversion>");
            loSB.AppendLine(@"    <languages>EN;FR;DE;IT;ES</languages>");
            loSB.AppendLine(@"    <architecture>x64</architecture>");
            loSB.AppendLine(@"    <maininstallfolderx86>%ProgramFiles%\FSLogix\Apps\Rules</maininstallfolderx86>");
            loSB.AppendLine(@"    <maininstallfolderx64>%ProgramFiles%\FSLogix\Apps\Rules</maininstallfolderx64>");


            // maininstallexe names only the first .fxr that Directory.GetFiles returns. That order
            // is not guaranteed, so with several .fxr files in DeployPath it need not be the one
            // just written.
            foreach (string fileName in Directory.GetFiles(NextFastPackage.DeployPath, "*.fxr"))
            {

                loSB.AppendLine(@"    <maininstallexe>" + System.IO.Path.GetFileName(fileName) + "</maininstallexe>");

                break;
            }



            loSB.AppendLine(@"  </metadata>");


            loSB.AppendLine(@"  <install>");
            loSB.AppendLine(@"    <tasks>");




            // Install copies every .fxa and every .fxr present in DeployPath into the rules
            // folder, not only the pair written above, with the .fxa files first.
            foreach (string fileName in Directory.GetFiles(NextFastPackage.DeployPath, "*.fxa"))
            {
                loSB.AppendLine(@"      <copyfile source=""" + System.IO.Path.GetFileName(fileName) + @"""  destination=""%ProgramFiles%\FSLogix\Apps\Rules\" + System.IO.Path.GetFileName(fileName) + @""" />");
            }

            foreach (string fileName in Directory.GetFiles(NextFastPackage.DeployPath, "*.fxr"))
            {
                loSB.AppendLine(@"      <copyfile source=""" + System.IO.Path.GetFileName(fileName) + @"""  destination=""%ProgramFiles%\FSLogix\Apps\Rules\" + System.IO.Path.GetFileName(fileName) + @""" />");
            }

            // Uninstall entry under the new product code. It holds a display name built from
            // manufacturer, product, version and release, the literal uninstall command ping
            // localhost, and SystemComponent set to 1.
            loSB.AppendLine(@"<addregkey path=""HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + lsProductCode + @""" name=""DisplayName"" value=""" + NextFastPackage.Manufacturer + @" " + NextFastPackage.Product + " " + NextFastPackage.Version + @" " + NextFastPackage.ReleaseName + @""" type=""REG_SZ"" />");
            loSB.AppendLine(@"<addregkey path=""HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + lsProductCode + @""" name=""UninstallString"" value=""ping localhost"" type=""REG_SZ"" />");
            loSB.AppendLine(@"<addregkey path=""HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + lsProductCode + @""" name=""DisplayVersion"" value=""" + NextFastPackage.ReleaseName + @""" type=""REG_SZ"" />");
            loSB.AppendLine(@"<addregkey path=""HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + lsProductCode + @""" name=""SystemComponent"" value=""1"" type=""REG_DWORD"" />");

            loSB.AppendLine(@"    </tasks>");
            loSB.AppendLine(@"  </install>");



            loSB.AppendLine(@"  <uninstall>");
            loSB.AppendLine(@"    <tasks>");



            // Uninstall mirrors install: it removes the same file names from the rules folder,
            // then deletes the uninstall key.
            foreach (string fileName in Directory.GetFiles(NextFastPackage.DeployPath, "*.fxa"))
            {
                loSB.AppendLine(@"      <removefile path=""%ProgramFiles%\FSLogix\Apps\Rules\" + System.IO.Path.GetFileName(fileName) + @""" />");
            }

            foreach (string fileName in Directory.GetFiles(NextFastPackage.DeployPath, "*.fxr"))
            {
                loSB.AppendLine(@"      <removefile path=""%ProgramFiles%\FSLogix\Apps\Rules\" + System.IO.Path.GetFileName(fileName) + @""" />");
            }

            loSB.AppendLine(@"       <removeregkey path=""HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\" + lsProductCode + @""" />");


            loSB.AppendLine(@"    </tasks>");
            loSB.AppendLine(@"  </uninstall>");
            loSB.AppendLine(@"  <repair>");
            loSB.AppendLine(@"    <tasks>");
            // Repair does nothing except end with exit code 0.
            loSB.AppendLine(@"      <abort exitcode=""0"" />");
            loSB.AppendLine(@"    </tasks>");
            loSB.AppendLine(@"  </repair>");
            loSB.AppendLine(@"</deploy>");


            // Reloads the in-memory deploy document, which the deploy-xml branch read earlier,
            // then saves it to the deploy.xml path deleted above.
            NextFastPackage.Deploy.LoadXml(loSB.ToString());
            NextFastPackage.Deploy.Save(NextFastPackage.DeployPath + "\\deploy.xml");



        }

        /// <summary>
        /// Replaces the family's fslogix rows in sol_Family_Meta with three rows per rule line of
        /// an .fxr file: fslogixtype, fslogixpath and fslogixvalue, all sharing one numbered
        /// suffix. Text values pass through EscapeSql before being quoted into the SQL.
        /// </summary>
        public void ImportFromFXR(string lsFXRFile, string lsFamilyId,string lsConnectionString)
        {


            
            writeToLogFile("importing from fxr " + lsFXRFile, false);
            writeToLogFile("importing from lsFamilyId " + lsFamilyId, false);

            clsDB loDB = new clsDB("");


            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            string lsFamilyIdSql = EscapeSql(lsFamilyId);

            // Existing rows whose name starts with fslogix are deleted first, so a repeat import
            // does not leave older numbered entries behind.
            loDB.ExecuteCommand("DELETE FROM sol_Family_Meta where name like 'fslogix%' and familyid='" + lsFamilyIdSql + "'");





            string lsLine;
            int lnLine = 0;

            // Read as UTF-16, the encoding AddDeploymentFiles writes .fxr files with.
            using (System.IO.StreamReader file = new System.IO.StreamReader(lsFXRFile, System.Text.Encoding.Unicode))

            {
                
                writeToLogFile("inside from reading " + lsFXRFile, false);
                int index = 0;
                while ((!file.EndOfStream))
                {
                    try
                    {
                        // index counts every line read, including the first line and the ##
                        // separators. In a file from the deploy-xml branch, the rules therefore
                        // get the suffixes 003, 005, 007 and so on.
                        index++;



                        string lsIndex = index.ToString();
                        // Left-pads to three digits, so 7 gives 007 and 42 gives 042. From 1000 on
                        // the suffix has four digits.
                        if (lsIndex.Length < 3) lsIndex = "0" + lsIndex;
                        if (lsIndex.Length < 3) lsIndex = "0" + lsIndex;




                        lsLine = file.ReadLine();
                        // The first line (lnLine 0) is skipped unread as a header. lnLine advances
                        // at the end of each pass, even when the body threw.
                        if (lnLine > 0)
                        {
                            // ## separators and any other lines starting with # are skipped.
                            if (!lsLine.StartsWith("#"))
                            {
                                try
                                {

                                    // A line without a tab has no second column, so the
                                    // lsContent[1] lookup throws and the inner catch logs it.
                                    string[] lsContent = lsLine.Split(System.Convert.ToChar("\t")); //fslogix im Datenbak ist immer Entry und Target getrennt

                                    string lsTypeValue = "file"; //default
                                    string lsPathValue = lsContent[0];
                                    // Only the path column is passed through
                                    // ReplaceRealPathToFSLogix. The registry test further down
                                    // checks the raw line.
                                    lsPathValue = clsNextFastPackage.ReplaceRealPathToFSLogix(lsPathValue);

                                    string lsFile = lsContent[1];

                                    // Type rules: an empty file column means directory, otherwise
                                    // file. HKLM\ anywhere in the line, or a leading HKEY_, makes
                                    // it registrykey, or registryvalue when the file column is
                                    // set. For example, HKEY_LOCAL_MACHINE\Software\X with an
                                    // empty file column gives registrykey.
                                    if (lsContent[1].ToString() == "") lsTypeValue = "directory";

                                    if (lsLine.Contains("HKLM\\") || lsLine.StartsWith("HKEY_"))
                                    {
                                        lsTypeValue = "registrykey";
                                        if (lsContent[1].ToString() != "") lsTypeValue = "registryvalue";
                                    }

                                    string lsPathValueSql = EscapeSql(lsPathValue);
                                    string lsFileSql = EscapeSql(lsFile);


                                    writeToLogFile("INSERT INTO sol_Family_Meta ([Id], [FamilyId], [name], [value]) VALUES ('" + System.Guid.NewGuid().ToString() + "','" + lsFamilyIdSql + "','fslogixtype" + lsIndex + "','" + lsTypeValue + "')", false);
                                    // Each row gets its own new Id GUID. The name column carries
                                    // the kind plus the three-digit suffix, which ties the three
                                    // rows of one rule together.
                                    loDB.ExecuteCommand("INSERT INTO sol_Family_Meta ([Id], [FamilyId], [name], [value]) VALUES ('" + System.Guid.NewGuid().ToString() + "','" + lsFamilyIdSql + "','fslogixtype" + lsIndex + "','" + lsTypeValue + "')");


                                    writeToLogFile("INSERT INTO sol_Family_Meta ([Id], [FamilyId], [name], [value]) VALUES ('" + System.Guid.NewGuid().ToString() + "','" + lsFamilyIdSql + "','fslogixpath" + lsIndex + "','" + lsPathValueSql + "')", false);
                                    loDB.ExecuteCommand("INSERT INTO sol_Family_Meta ([Id], [FamilyId], [name], [value]) VALUES ('" + System.Guid.NewGuid().ToString() + "','" + lsFamilyIdSql + "','fslogixpath" + lsIndex + "','" + lsPathValueSql + "')");


                                    writeToLogFile("INSERT INTO sol_Family_Meta ([Id], [FamilyId], [name], [value]) VALUES ('" + System.Guid.NewGuid().ToString() + "','" + lsFamilyIdSql + "','fslogixvalue" + lsIndex + "','" + lsFileSql + "')", false);
                                    loDB.ExecuteCommand("INSERT INTO sol_Family_Meta ([Id], [FamilyId], [name], [value]) VALUES ('" + System.Guid.NewGuid().ToString() + "','" + lsFamilyIdSql + "','fslogixvalue" + lsIndex + "','" + lsFileSql + "')");





                                }
                                catch(Exception ex)
                                {
                                    writeToLogFile("ex " +ex.Message, false);
                                }

                            }
                        }


                    }
                    catch
                    {
                        // Use a bare catch because anything is possible.
                    }
                    lnLine++;
                }
                writeToLogFile("done from reading " + lsFXRFile, false);
            }

           

            // Disconnects once every line has been processed.
            loDB.Connected = false;
            loDB = null;
        }

        /// <summary>
        /// Doubles single quotes so a value fits inside a quoted SQL string literal, so it's
        /// becomes it''s. Null becomes an empty string.
        /// </summary>
        private string EscapeSql(string lsValue)
        {
            if (lsValue == null) return "";
            return lsValue.Replace("'", "''");
        }

        /// <summary>
        /// Maps absolute paths on drive C to placeholder folders. Replace is case-sensitive, so C:\
        /// is lowered first and the other prefixes must match the casing shown. The specific
        /// prefixes run before c:\Windows\ and the final c:\, which would otherwise capture them:
        /// C:\Windows\SysWOW64\x gives %SystemFolder32%\x, while C:\Windows\Temp gives
        /// %WindowsFolder%\Temp.
        /// </summary>
        private string ResolvePath(string lsPath)
        {
            lsPath = lsPath.Replace("C:\\", "c:\\");
            // Program Files (x86) is not matched here, because the character after Files there is
            // a space, not a backslash.
            lsPath = lsPath.Replace("c:\\Program Files\\", "%ProgramFilesFolder64%\\");
            lsPath = lsPath.Replace("c:\\Program Files (x86)\\", "%ProgramFilesFolder32%\\");
            lsPath = lsPath.Replace("c:\\Windows\\System32\\", "%SystemFolder64%\\");
            lsPath = lsPath.Replace("c:\\Windows\\SysWOW64\\", "%SystemFolder32%\\");
            lsPath = lsPath.Replace("c:\\Windows\\", "%WindowsFolder%\\");
            lsPath = lsPath.Replace("c:\\ProgramData\\", "%CommonAppDataFolder%\\");
            lsPath = lsPath.Replace("c:\\", "%SystemDriveFolder%\\");

            return lsPath;
        }

        /// <summary>
        /// Expands HKLM, HKCU and HKCR, then folds machine Classes into HKEY_CLASSES_ROOT. For
        /// example, HKLM\software\Classes\.abc becomes HKEY_LOCAL_MACHINE\software\Classes\.abc,
        /// then HKEY_LOCAL_MACHINE\SOFTWARE\Classes\.abc, then HKEY_CLASSES_ROOT\.abc. The
        /// uppercase step must run before the fold because Replace is case-sensitive.
        /// </summary>
        private string ResolveKey(string lsPath)
        {
            lsPath = lsPath.Replace("HKLM\\", "HKEY_LOCAL_MACHINE\\");
            lsPath = lsPath.Replace("HKCU\\", "HKEY_CURRENT_USER\\");
            lsPath = lsPath.Replace("HKCR\\", "HKEY_CLASSES_ROOT\\");

            lsPath = lsPath.Replace("HKEY_LOCAL_MACHINE\\software\\", "HKEY_LOCAL_MACHINE\\SOFTWARE\\");
            lsPath = lsPath.Replace("HKEY_LOCAL_MACHINE\\SOFTWARE\\Classes\\", "HKEY_CLASSES_ROOT\\");

            return lsPath;
        }

    }
}
