/*
 * Rewrites an already built package according to name/value guideline rows, choosing the work by
 * NextFastPackage.NextFastPackageType. For App-V it unpacks the .appv from FinalZipPath, edits
 * AppxManifest.xml, repacks through SaveToFile and copies the result under DeployPath plus
 * InternalPath. For MSI it queues property and summary edits in a change table, applies them to a
 * copy and derives setup.mst from the difference against the original. For MSIX it unpacks, edits
 * the manifest, rebuilds resources, packs and signs through external tools. Every branch reads and
 * writes fields of the shared NextFastPackage, and an advanced active setup type finally writes a
 * userinstall.ps1 into DeployPath.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net.Http;
using System.IO.Compression;
using Deliveries.FastWrapper.Logic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Data;

namespace elements
{
    public partial class clsNextDeployment
    {
        /// <summary>
        /// Expects loParameterTable to have "name" and "value" columns, because every row is read
        /// by those column names and a missing column throws before any file is touched.
        /// NextFastPackage must already point at a FinalZipPath holding the built package and at an
        /// ExtractedPath usable as a working area. Most file and process steps swallow their own
        /// exceptions, so the method usually returns normally even when a step failed, and the
        /// lines written through writeToLogFile are the main trace of what happened.
        /// </summary>
        public virtual void ApplyGuidelineParametersToFiles(DataTable loParameterTable)
        {
            // These four values feed ResolveDownloadName and the active setup check after the
            // switch; an empty string means the parameter row was absent.
            string lsTitleInfo = "";
            string lsCommentsOverwrite = "";
            string lsDeployment = "";
            string lsActiveSetupType = "";
            // Declared at method scope rather than inside the App-V branch, although only the
            // App-V parameter loop can turn it off and only the App-V manifest step reads it.
            bool llAPPVSpecifyVersion = true;

            // Parameter names are lowercased before matching, so ShopDownloadName and
            // shopdownloadname both hit, while values are kept exactly as given. When a name
            // appears twice, the later row wins because each match simply overwrites the variable.
            foreach (DataRow loParameter in loParameterTable.Rows)
            {
                switch (loParameter["name"].ToString().ToLower())
                {
                    // The release comment is passed as the third argument of both
                    // ResolveDownloadName calls in the App-V branch, for the manifest display name
                    // and for the deployed file name.
                    case "releasecomment":
                        lsCommentsOverwrite = loParameter["value"].ToString();
                        break;
                    case "shopdownloadname":
                        lsTitleInfo = loParameter["value"].ToString();
                        break;
                    case "shopdeployment":
                        lsDeployment = loParameter["value"].ToString();
                        break;
                    // Read here for every package type; only the exact value advanced is acted on,
                    // after the switch.
                    case "shopactivesetuptype":
                        lsActiveSetupType = loParameter["value"].ToString();
                        break;
                }
            }
            // These lines record the runtime type and the package type enum before branching, so
            // the log shows which branch is about to run.
            writeToLogFile("applyguidelineparameterstofiles: xxx");
            writeToLogFile("applyguidelineparameterstofiles: " + NextFastPackage.GetType().ToString());
            writeToLogFile("applyguidelineparameterstofiles: " + NextFastPackage.NextFastPackageType.ToString());

            // Only appv, msi and msix have cases; any other package type skips straight to the
            // active setup step after the switch and changes no package file.
            switch (NextFastPackage.NextFastPackageType)
            {
                case clsNextFastPackage.NextFastPackageTypeEnum.appv:
                    writeToLogFile("applyguidelineparameterstofiles (NextFastPackage.FinalZipPath): " + NextFastPackage.FinalZipPath);
                    string lsAppvMainFile = "";
                    // Only the top level of FinalZipPath is searched. GetFiles returns files in no
                    // guaranteed order, so with several .appv files the one kept is whichever
                    // comes last; with none, lsAppvMainFile stays empty and the extraction below
                    // has nothing to unpack.
                    foreach (string lsFile in System.IO.Directory.GetFiles(NextFastPackage.FinalZipPath, "*.appv", System.IO.SearchOption.TopDirectoryOnly))
                    {
                        if (lsFile.ToLower().EndsWith(".appv"))
                        {
                            lsAppvMainFile = lsFile;
                        }
                    }
                    writeToLogFile("applyguidelineparameterstofiles (found): " + lsAppvMainFile);

                    // save meta info

                    string lsResetManufacturer = "";
                    string lsResetProduct = "";
                    string lsResetVersion = "";
                    string lsResetReleaseName = "";
                    string lsResetLanguage = "";
                    string lsResetArchitecture = "";

                    // The six fields are copied out because ReadAllMetaDataFromInstallerFile is
                    // called next and the restore that follows puts these values back. Any other
                    // field the read changes keeps its new value, so the restore protects only
                    // these six.
                    lsResetManufacturer = NextFastPackage.Manufacturer;
                    lsResetProduct = NextFastPackage.Product;
                    lsResetVersion = NextFastPackage.Version;
                    lsResetReleaseName = NextFastPackage.ReleaseName;
                    lsResetLanguage = NextFastPackage.Languages;
                    lsResetArchitecture = NextFastPackage.ArchitectureAsString;


                    // Must run after the copies above and before the restore below; moving it
                    // earlier would lose nothing, but moving it after the restore would let values
                    // read from the file replace the saved ones.
                    NextFastPackage.ReadAllMetaDataFromInstallerFile();

                    // restore meta info

                    NextFastPackage.Manufacturer = lsResetManufacturer;
                    NextFastPackage.Product = lsResetProduct;
                    NextFastPackage.Version = lsResetVersion;
                    NextFastPackage.ReleaseName = lsResetReleaseName;
                    NextFastPackage.Languages = lsResetLanguage;
                    NextFastPackage.ArchitectureAsString = lsResetArchitecture;

                    // Logged after the restore, so the count shows the shortcut table as it stands
                    // once the metadata step is done.
                    writeToLogFile("shortcuts has " +NextFastPackage.ShortcutTable.Rows.Count.ToString());

                    // No path separator is inserted, so the working folder is a sibling of
                    // ExtractedPath and not a child: ExtractedPath C:\work\pkg gives
                    // C:\work\pkg_new_ followed by a fresh GUID. The GUID keeps repeated runs from
                    // landing in a folder left over from an earlier run.
                    string lsNewAppvFileName = NextFastPackage.ExtractedPath + "_new_" + System.Guid.NewGuid().ToString();

                    try
                    {
                        // CreateDirectory does nothing for an existing folder; any other failure
                        // is ignored here and shows up later, when extraction or the manifest load
                        // finds nothing.
                        System.IO.Directory.CreateDirectory(lsNewAppvFileName);
                    }
                    catch
                    {
                    }
                    writeToLogFile("applyguidelineparameterstofiles (created): " + lsNewAppvFileName);

                    // extracting appv

                    try
                    {
                        // The tool at sevenzPath is run with x, the quoted archive path, -o joined
                        // directly to the quoted target folder, and -y. The window is hidden, so
                        // nothing can answer an interactive prompt.
                        System.Diagnostics.Process loJob = new System.Diagnostics.Process();
                        loJob.StartInfo.FileName = NextFastPackage.sevenzPath;
                        loJob.StartInfo.Arguments = "x \"" + lsAppvMainFile + "\" -o\"" + lsNewAppvFileName + "\" -y";
                        loJob.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                        loJob.Start();
                        // WaitForExit blocks until unpacking finishes, which the VFS step and the
                        // manifest load below depend on. The exit code is not examined, so a
                        // failed extraction is noticed only when AppxManifest.xml cannot be
                        // loaded.
                        loJob.WaitForExit();
                    }
                    catch
                    {
                    }

                    // Runs on the unpacked tree before any manifest edits and outside a try, so an
                    // exception here ends the method while the original .appv still exists.
                    clsNextFastPackage.FixVFSAfterExtract(lsNewAppvFileName);    

                    try
                    {
                        // The original archive is removed once unpacked, because SaveToFile later
                        // writes the rebuilt package to this same path.
                        System.IO.File.Delete(lsAppvMainFile);
                    }
                    catch
                    {
                    }

                    // lnWorksheetTypeMode is not changed anywhere in this method, so the repack
                    // step guarded by it further down always runs.
                    int lnWorksheetTypeMode = 0;
                    // Defaults: shortcuts on, named objects off, COM integration off, full VFS
                    // write on. The loop below only moves each flag away from its default, so any
                    // value other than the exact trigger word, compared case-insensitively, leaves
                    // the default in place.
                    bool llAPPVAddShortcuts = true;
                    bool llAPPVNamedPipesObjects = false;
                    bool llAPPVContextFile = false;
                    bool llAPPVAllowFullVFSWrite = true;
                    bool changedValues = false;
                    string lsWorksheetTempVersion = "";

                    // This second pass over the same rows handles the App-V specific names and
                    // logs every name=value pair, giving a complete dump of the parameters in the
                    // log.
                    foreach (DataRow loParameter in loParameterTable.Rows)
                    {
                        writeToLogFile("parameter for modifyappv: " + loParameter["name"].ToString() + "=" + loParameter["value"].ToString());

                        switch (loParameter["name"].ToString().ToLower())
                        {
                            case "shopappvos":
                                if (loParameter["value"].ToString() != "dynamic")
                                {
                                    loParameter["value"].ToString();
                                }
                                break;
                            // enabled, in any case, switches on the COM block that is inserted
                            // into the manifest text after the XML save.
                            case "shopappvcomobj":
                                if (loParameter["value"].ToString().ToLower() == "enabled")
                                {
                                    llAPPVContextFile = true;
                                }
                                break;
                            case "shopappvnamedobj":
                                if (loParameter["value"].ToString().ToLower() == "enabled")
                                {
                                    llAPPVNamedPipesObjects = true;
                                }
                                break;
                            // Only the word disabled, in any case, turns full VFS write off; an
                            // empty or unknown value keeps it on.
                            case "shopappvfullwrite":
                                if (loParameter["value"].ToString().ToLower() == "disabled")
                                {
                                    llAPPVAllowFullVFSWrite = false;
                                }
                                break;
                            // Clearing llAPPVSpecifyVersion stops the Identity step below from
                            // replacing the manifest Version with ReleaseName.
                            case "shopappvversion":
                                if (loParameter["value"].ToString().ToLower() == "disabled")
                                {
                                    llAPPVSpecifyVersion = false;
                                }
                                break;
                            case "shopappvinclshortcut":
                                if (loParameter["value"].ToString().ToLower() == "disabled")
                                {
                                    llAPPVAddShortcuts = false;
                                }
                                break;
                            // A numeric value becomes a four-part version string; for example 42
                            // gives 0.0.0.42. Convert.ToInt32 throws on text such as 4.2 or an
                            // empty string, and the catch then leaves lsWorksheetTempVersion at
                            // its earlier value.
                            case "internalrelease":
                                writeToLogFile("internalrelease is: " + loParameter["value"].ToString());
                                try
                                {
                                    lsWorksheetTempVersion = "0.0.0." + Convert.ToInt32(loParameter["value"].ToString()).ToString();
                                }
                                catch
                                {
                                }
                                break;
                        }
                    }
                    try
                    {
                        // modify appxmanifest.xml
                        XmlDocument mafDoc = new XmlDocument();
                        // AppxManifest.xml is expected at the root of the unpacked folder. If it
                        // is missing, Load throws and control jumps to the catch at the end of
                        // this block, so none of the XML edits are saved.
                        mafDoc.Load(lsNewAppvFileName + "\\AppxManifest.xml");
                        string lsNewSoftwareId = "";
                        string lsNewVersionId = "";
                        // DataTable.Select matches according to the table's CaseSensitive setting
                        // and returns every row with that name; the loop leaves the value of the
                        // last one, lowercased.
                        foreach (DataRow loParameter in loParameterTable.Select("name='softwareid'"))
                        {
                            lsNewSoftwareId = loParameter["value"].ToString().ToLower();
                        }
                        foreach (DataRow loParameter in loParameterTable.Select("name='releaseid'"))
                        {
                            lsNewVersionId = loParameter["value"].ToString().ToLower();
                        }
                        writeToLogFile("appvversion is " + llAPPVSpecifyVersion.ToString());
                        // The count covers only the document's top-level nodes, such as an XML
                        // declaration plus the root element, not the elements deeper in the tree.
                        writeToLogFile("found identity nodes: " + mafDoc.ChildNodes.Count);
                        // The walk descends by position: the top-level Package element, its direct
                        // children, and for Properties one level further. Names are compared as
                        // qualified names including any prefix, so a root written with a prefix
                        // would not match and no edit would be made.
                        foreach (XmlNode xmlNode1 in mafDoc.ChildNodes)
                        {
                            string lsElementsNodeName = "";

                            try
                            {
                                lsElementsNodeName = xmlNode1.Name;
                            }
                            catch
                            {
                            }
                            writeToLogFile(lsElementsNodeName);
                            if (lsElementsNodeName == "Package")
                            {
                                foreach (XmlNode xmlNode2 in xmlNode1.ChildNodes)
                                {
                                    string lsElementsNode2Name = "";

                                    try
                                    {
                                        lsElementsNode2Name = xmlNode2.Name;
                                    }
                                    catch
                                    {
                                    }
                                    switch (lsElementsNode2Name)
                                    {
                                        case "Identity":
                                            writeToLogFile("fixing Identity stuff");
                                            // Attributes returns null for an absent attribute, so
                                            // a manifest without Version, appv:PackageId or
                                            // appv:VersionId raises a NullReferenceException here;
                                            // the outer catch logs it and the save below is
                                            // skipped, leaving the manifest unchanged.
                                            if (llAPPVSpecifyVersion)
                                            {
                                                writeToLogFile("now version is " + xmlNode2.Attributes["Version"].Value);
                                                // The new version is ReleaseName as restored above,
                                                // not the value that
                                                // ReadAllMetaDataFromInstallerFile read from the
                                                // file.
                                                xmlNode2.Attributes["Version"].Value = NextFastPackage.ReleaseName;
                                                writeToLogFile("new version is " + NextFastPackage.ReleaseName);
                                            }

                                            // An empty id means no softwareid or releaseid row was
                                            // given; the ids already in the manifest are then
                                            // kept.
                                            if (lsNewSoftwareId != "")
                                            {
                                                xmlNode2.Attributes["appv:PackageId"].Value = lsNewSoftwareId;
                                            }
                                            if (lsNewVersionId != "")
                                            {
                                                xmlNode2.Attributes["appv:VersionId"].Value = lsNewVersionId;
                                            }
                                            break;
                                        case "Properties":
                                            writeToLogFile("fixing Properties stuff");
                                            foreach (XmlNode xmlNode3 in xmlNode2.ChildNodes)
                                            {
                                                string lsElementsNode3Name = "";

                                                try
                                                {
                                                    lsElementsNode3Name = xmlNode3.Name;
                                                }
                                                catch
                                                {
                                                }
                                                switch (lsElementsNode3Name)
                                                {
                                                    case "DisplayName":
                                                        // The display name comes from ResolveDownloadName
                                                        // with false as its fourth argument; the deployed
                                                        // file name further down uses true with the same
                                                        // other inputs, so the two strings can differ.
                                                        xmlNode3.InnerText = NextFastPackage.ResolveDownloadName(lsTitleInfo, "", lsCommentsOverwrite, false, lsDeployment, loParameterTable);
                                                        break;
                                                    // The element is matched by its prefixed name. When
                                                    // full VFS write is disabled the existing text is
                                                    // left as it is rather than set to false, and when
                                                    // the element is absent nothing is added.
                                                    case "appv1.2:FullVFSWriteMode":
                                                        if (llAPPVAllowFullVFSWrite)
                                                        {
                                                            xmlNode3.InnerText = "true";
                                                            changedValues = true;
                                                        }
                                                        break;
                                                }
                                            }
                                            break;
                                    }
                                }
                            }
                        }

                        writeToLogFile("saving manifest");
                        try
                        {
                            // The old manifest is deleted before saving; a failed delete is
                            // ignored, and Save then writes over the file anyway.
                            File.Delete(lsNewAppvFileName + "\\AppxManifest.xml");
                        }
                        catch
                        {

                        }

                        // The save must happen before the text edits below, because they reload
                        // the manifest from disk and would otherwise work on the unedited file.
                        mafDoc.Save(lsNewAppvFileName + "\\AppxManifest.xml");
                    }
                    catch (Exception ex)
                    {
                        // Any failure while loading, walking or saving the manifest lands here and
                        // is only logged; the App-V build then continues with whatever manifest is
                        // on disk.
                        writeToLogFile("error " + ex.Message);
                    }

                    // The named-object and COM additions work on the saved text rather than on the
                    // XmlDocument, so they see the edits written just above.
                    if (llAPPVNamedPipesObjects)
                    {
                        // ReadAllText is outside any try, so a missing manifest at this point ends
                        // the whole method with an exception.
                        string lsFileNamedAppVFixup = System.IO.File.ReadAllText(lsNewAppvFileName + "\\AppxManifest.xml");
                        // The Contains check keeps a repeated run from inserting the block twice.
                        // If the manifest has no </appv:Extensions> closing tag, Replace finds
                        // nothing and the text is written back unchanged.
                        if (!lsFileNamedAppVFixup.Contains("NotIsolate"))
                        {
                            // The new extension is placed just before the closing tag, which keeps
                            // it inside the extensions list; Replace acts on every occurrence of
                            // that tag.
                            lsFileNamedAppVFixup = lsFileNamedAppVFixup.Replace("</appv:Extensions>", "<appv:Extension Category=\"AppV.Objects\"><appv:Objects><appv:NotIsolate><appv:Object Name=\"*\" /></appv:NotIsolate></appv:Objects></appv:Extension></appv:Extensions>");
                        }
                        try
                        {
                            // WriteAllText replaces an existing file by itself; with this delete
                            // first, a failed write leaves the folder with no manifest at all.
                            System.IO.File.Delete(lsNewAppvFileName + "\\AppxManifest.xml");
                        }
                        catch
                        {

                        }
                        try
                        {
                            System.IO.File.WriteAllText(lsNewAppvFileName + "\\AppxManifest.xml", lsFileNamedAppVFixup);
                        }
                        catch
                        {
                        }
                    }
                    // When both options are on, this block reads the file written by the
                    // named-object block, so both additions end up in the manifest.
                    if (llAPPVContextFile)
                    {
                        string lsFileNamedAppVFixup = System.IO.File.ReadAllText(lsNewAppvFileName + "\\AppxManifest.xml");
                        if (!lsFileNamedAppVFixup.Contains("IntegratedCOMAttributes"))
                        {
                            // The COM configuration is inserted right before </Package>, making it
                            // the last child of the root; it enables out-of-process and disables
                            // in-process COM integration.
                            lsFileNamedAppVFixup = lsFileNamedAppVFixup.Replace("</Package>", "<appv:ExtensionsConfiguration><appv:COM Mode=\"Integrated\"><appv:IntegratedCOMAttributes InProcessEnabled=\"false\" OutOfProcessEnabled=\"true\" /></appv:COM></appv:ExtensionsConfiguration></Package>");
                        }
                        try
                        {
                            System.IO.File.Delete(lsNewAppvFileName + "\\AppxManifest.xml");
                        }
                        catch
                        {

                        }
                        try
                        {
                            System.IO.File.WriteAllText(lsNewAppvFileName + "\\AppxManifest.xml", lsFileNamedAppVFixup);
                        }
                        catch
                        {
                        }
                    }
                    // OK changing config done
                    // now finish and create new appvfile

                    if (lnWorksheetTypeMode != 2)
                    {
                        // ExtractedPath is repointed at the edited folder before SaveToFile and
                        // stays that way after this method returns, so later users of
                        // NextFastPackage see the edited tree.
                        NextFastPackage.ExtractedPath = lsNewAppvFileName;
                        // SaveToFile receives the original .appv path inside FinalZipPath, the
                        // same file deleted after unpacking, together with the parameter rows.
                        NextFastPackage.SaveToFile(lsAppvMainFile, loParameterTable);
                       
                        try
                        {
                            // DeployPath and InternalPath are joined without a separator, so
                            // InternalPath must carry its own leading backslash when it names a
                            // subfolder.
                            System.IO.Directory.CreateDirectory(NextFastPackage.DeployPath+InternalPath);
                        }
                        catch
                        {
                        }
                        string lsNewName = "";
                        // The fourth argument true here, against false for the manifest display
                        // name, selects the form used as the deployed file name.
                        lsNewName = NextFastPackage.ResolveDownloadName(lsTitleInfo, "", lsCommentsOverwrite, true, lsDeployment, loParameterTable);
                        try
                        {
                            // File.Copy without overwrite throws if a file of that name is already
                            // deployed; the error is swallowed and the source is still deleted
                            // below, so the rebuilt package then exists in neither place.
                            System.IO.File.Copy(lsAppvMainFile, NextFastPackage.DeployPath + InternalPath + @"\" + lsNewName + ".appv");
                        }
                        catch
                        {
                        }
                        try
                        {
                            // Removing the .appv from FinalZipPath leaves the copy under
                            // DeployPath as the only rebuilt package.
                            System.IO.File.Delete(lsAppvMainFile);
                        }
                        catch
                        {
                        }
                        writeToLogFile("extracting files done");
                    }
                    break;
                case clsNextFastPackage.NextFastPackageTypeEnum.msi:
                    // Each directory scan in this branch sits in its own try, so a missing
                    // FinalZipPath leaves both file names empty and the branch then does nothing
                    // further.
                    writeToLogFile("applyguidelineparameterstofiles (NextFastPackage.FinalZipPath): " + NextFastPackage.FinalZipPath);
                    string lsMSIMainFile = "";
                    string lsMSTMainFile = "";
                    try
                    {
                        // A search pattern with a three-letter extension also matches longer
                        // extensions that begin with it, so *.msi returns .msix files as well; the
                        // EndsWith check drops those. With several MSIs the last one returned is
                        // used.
                        foreach (string lsFile in System.IO.Directory.GetFiles(NextFastPackage.FinalZipPath, "*.msi", System.IO.SearchOption.TopDirectoryOnly))
                        {
                            if (lsFile.ToLower().EndsWith(".msi"))
                            {
                                lsMSIMainFile = lsFile;
                            }
                        }
                    }
                    catch
                    {
                    }
                    try
                    { 
                        // The same filtering applies to *.mst. An empty lsMSTMainFile just means
                        // no transform is merged below.
                        foreach (string lsFile in System.IO.Directory.GetFiles(NextFastPackage.FinalZipPath, "*.mst", System.IO.SearchOption.TopDirectoryOnly))
                        {
                            if (lsFile.ToLower().EndsWith(".mst"))
                            {
                                lsMSTMainFile = lsFile;
                            }
                        }
                    }
                    catch
                    {
                    }
                    writeToLogFile("applyguidelineparameterstofiles (lsFoundMSI): " + lsMSIMainFile);
                    writeToLogFile("applyguidelineparameterstofiles (lsFoundMST): " + lsMSTMainFile);

                    // extract msi here
                    if (lsMSIMainFile != "")
                    {
                        try
                        {
                            // ExtractedPath serves as scratch space here; unlike the App-V branch,
                            // the working copy is placed inside it.
                            System.IO.Directory.CreateDirectory(NextFastPackage.ExtractedPath);
                        }
                        catch
                        {
                        }
                        // A GUID file name keeps the working copy apart from earlier runs and from
                        // the original, which has to stay unchanged because the transform is
                        // generated against it.
                        string lsNewMSIFileName = NextFastPackage.ExtractedPath+"\\package_new_" + System.Guid.NewGuid().ToString() + ".msi";
                        try
                        {
                            // Overwrite is allowed; if the copy fails, the later steps act on a
                            // missing file and their errors are swallowed by the catch below.
                            System.IO.File.Copy(lsMSIMainFile, lsNewMSIFileName,  true);
                        }
                        catch
                        {
                        }
                        try
                        {
                            // The transform path is rebuilt from FinalZipPath and the file name.
                            // When no MST was found, Path.GetFileName of an empty string is empty,
                            // the path names the folder itself, File.Exists returns false and
                            // nothing is merged.
                            if (System.IO.File.Exists(NextFastPackage.FinalZipPath + "\\" + System.IO.Path.GetFileName(lsMSTMainFile)))
                            {
                                // Merging first means the Property and Summary values read below
                                // already include the transform's changes.
                                clsNextFastPackageInstaller.MergeTransformWithMSI(lsNewMSIFileName, NextFastPackage.FinalZipPath + "\\" + System.IO.Path.GetFileName(lsMSTMainFile));
                            }
                        }
                        catch
                        {
                        }
                        writeToLogFile("adding properties");

                        try
                        {
                            // One helper object serves every MSI step; its MSIFileName decides
                            // which file each call works on and is switched twice further down.
                            clsNextFastPackageInstaller loMSIPackage = new clsNextFastPackageInstaller();
                            loMSIPackage.MSIFileName = lsNewMSIFileName;

                            // Both tables are read from the merged working copy. The Select
                            // filters below rely on the Property table having Property and Value
                            // columns and the Summary table having Summary and Value columns.
                            DataTable loMSITable = loMSIPackage.LoadMSITable("Property");
                            DataTable loSummaryTable = loMSIPackage.LoadMSITable("Summary");
                            
                            // Each change row holds a type (msistep, msipropertychange,
                            // msipropertydelete or msisummarychange), the property or summary
                            // name, and two parameters: for msistep a complete SQL statement, for
                            // the change kinds the current value in parameter0 and the new one in
                            // parameter1.
                            DataTable loChangesTable = new DataTable();
                            loChangesTable.Columns.Add("type", typeof(string));
                            loChangesTable.Columns.Add("name", typeof(string));
                            loChangesTable.Columns.Add("parameter0", typeof(string));
                            loChangesTable.Columns.Add("parameter1", typeof(string));
                    
                            try
                            {
                                // MSIRMSHUTDOWN
                                DataRow[] loFoundRows = loMSITable.Select("Property='MSIRMSHUTDOWN'");
                                // MSIRMSHUTDOWN is always set to 1: an insert statement is queued
                                // when the property is absent, otherwise a change from its current
                                // value.
                                if (loFoundRows.Length==0)
                                {
                                    DataRow loChangeRow = loChangesTable.NewRow();
                                    loChangeRow["type"] = "msistep";
                                    loChangeRow["name"] = "MSIRMSHUTDOWN";
                                    loChangeRow["parameter0"] = "INSERT INTO `Property` (`Property`, `Value`) VALUES ('MSIRMSHUTDOWN','1')";
                                    loChangesTable.Rows.Add(loChangeRow);
                                }
                                else
                                {
                                    DataRow loChangeRow = loChangesTable.NewRow();
                                    loChangeRow["type"] = "msipropertychange";
                                    loChangeRow["name"] = "MSIRMSHUTDOWN";
                                    loChangeRow["parameter0"] = loFoundRows[0]["Value"].ToString();
                                    loChangeRow["parameter1"] = "1";
                                    loChangesTable.Rows.Add(loChangeRow);
                                }
                                
                                // ALLUSERS
                                loFoundRows = loMSITable.Select("Property='ALLUSERS'");
                                // ALLUSERS defaults to 1 when no shopallusers row exists; the
                                // exact, case-sensitive value ignore leaves the property as it is.
                                string lsALLUSERS5 = "1";
                                foreach (DataRow loParameter in loParameterTable.Select("name='shopallusers'"))
                                {
                                    lsALLUSERS5 = loParameter["value"].ToString();
                                }
                                if (lsALLUSERS5 != "ignore")
                                {
                                    if (loFoundRows.Length == 0)
                                    {
                                        DataRow loChangeRow = loChangesTable.NewRow();
                                        loChangeRow["type"] = "msistep";
                                        loChangeRow["name"] = "ALLUSERS";
                                        // Single quotes are stripped from values placed in SQL
                                        // text so they cannot end the string literal early, for
                                        // example it's becomes its; change rows keep the value as
                                        // given.
                                        loChangeRow["parameter0"] = "INSERT INTO `Property` (`Property`, `Value`) VALUES ('ALLUSERS','" + lsALLUSERS5.Replace("'", "") + "')";
                                        loChangesTable.Rows.Add(loChangeRow);
                                    }
                                    else
                                    {
                                        DataRow loChangeRow = loChangesTable.NewRow();
                                        loChangeRow["type"] = "msipropertychange";
                                        loChangeRow["name"] = "ALLUSERS";
                                        loChangeRow["parameter0"] = loFoundRows[0]["Value"].ToString();
                                        loChangeRow["parameter1"] = lsALLUSERS5;
                                        loChangesTable.Rows.Add(loChangeRow);
                                    }
                                }

                                // ARPCONTACT
                                writeToLogFile("shoparpmsicontact");
                                // The ARP and summary blocks below share one shape: the parameter
                                // row must exist and have a non-empty value, then an insert or a
                                // change is queued depending on whether the MSI already has the
                                // entry. Only the first row with that name is used, unlike the
                                // loops above that keep the last.
                                if (loParameterTable.Select("name='shoparpmsicontact'").Length  > 0 )
                                {
                                    loFoundRows = loMSITable.Select("Property='ARPCONTACT'");

                                    writeToLogFile("found shoparpmsicontact");
                                    string lsARPCOMPANY = "";
                                    try
                                    {
                                        lsARPCOMPANY = loParameterTable.Select("name='shoparpmsicontact'")[0]["value"].ToString();
                                    }
                                    catch { }
                                    writeToLogFile("found shoparpmsicontact, adding " + lsARPCOMPANY);
                                    // An empty value, whether given that way or left by a failed
                                    // read, queues nothing for ARPCONTACT.
                                    if (lsARPCOMPANY != "")
                                    {
                                        if (loFoundRows.Length == 0)
                                        {
                                            writeToLogFile("adding arpcontact");
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msistep";
                                            loChangeRow["name"] = "ARPCONTACT";
                                            loChangeRow["parameter0"] = "INSERT INTO `Property` (`Property`, `Value`) VALUES ('ARPCONTACT','" + lsARPCOMPANY.Replace("'", "") + "')";
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                        else
                                        {
                                            writeToLogFile("changing arpcontact");
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertychange";
                                            loChangeRow["name"] = "ARPCONTACT";
                                            loChangeRow["parameter0"] = loFoundRows[0]["Value"].ToString();
                                            loChangeRow["parameter1"] = lsARPCOMPANY;
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                    }
                                }
                        
                                // ARPCOMMENTS
                                writeToLogFile("now comments");
                                // ARPCOMMENTS follows the same pattern as ARPCONTACT, looked up in
                                // the Property table by name.
                                if (loParameterTable.Select("name='shoparpmsicomments'").Length > 0)
                                {
                                    loFoundRows = loMSITable.Select("Property='ARPCOMMENTS'");
                                    string lsARPCOMMENTS = "";
                                    try
                                    {
                                        lsARPCOMMENTS = loParameterTable.Select("name='shoparpmsicomments'")[0]["value"].ToString();
                                    }
                                    catch { }
                                    if (lsARPCOMMENTS != "")
                                    {
                                        if (loFoundRows.Length == 0)
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msistep";
                                            loChangeRow["name"] = "ARPCOMMENTS";
                                            loChangeRow["parameter0"] = "INSERT INTO `Property` (`Property`, `Value`) VALUES ('ARPCOMMENTS','" + lsARPCOMMENTS.Replace("'", "") + "')";
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                        else
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertychange";
                                            loChangeRow["name"] = "ARPCOMMENTS";
                                            loChangeRow["parameter0"] = loFoundRows[0]["Value"].ToString();
                                            loChangeRow["parameter1"] = lsARPCOMMENTS;
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                    }
                                }

                                // shopsummarycomments
                                writeToLogFile("now shopsummarycomments");
                                // Summary entries are looked up by the Summary column of the
                                // summary table rather than the Property table.
                                if (loParameterTable.Select("name='shopsummarycomments'").Length > 0)
                                {
                                    // Summary entries are always queued as msisummarychange; a
                                    // missing entry gets an empty old value instead of an insert
                                    // statement.
                                    loFoundRows = loSummaryTable.Select("Summary='Comments'");
                                    string lsSummary = "";
                                    try
                                    {
                                        lsSummary = loParameterTable.Select("name='shopsummarycomments'")[0]["value"].ToString();
                                    }
                                    catch { }
                                    if (lsSummary != "")
                                    {
                                        if (loFoundRows.Length == 0)
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msisummarychange";
                                            loChangeRow["name"] = "Comments";
                                            loChangeRow["parameter0"] = "";
                                            loChangeRow["parameter1"] = lsSummary;
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                        else
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msisummarychange";
                                            loChangeRow["name"] = "Comments";
                                            loChangeRow["parameter0"] = loFoundRows[0]["Value"].ToString();
                                            loChangeRow["parameter1"] = lsSummary;
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                    }
                                }

                                // shopsummeryauthor
                                if (loParameterTable.Select("name='shopsummaryauthor'").Length > 0)
                                {
                                    loFoundRows = loSummaryTable.Select("Summary='Author'");
                                    string lsSummary = "";
                                    try
                                    {
                                        lsSummary = loParameterTable.Select("name='shopsummaryauthor'")[0]["value"].ToString();
                                    }
                                    catch { }
                                    if (lsSummary != "")
                                    {
                                        if (loFoundRows.Length == 0)
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msisummarychange";
                                            loChangeRow["name"] = "Author";
                                            loChangeRow["parameter0"] = "";
                                            loChangeRow["parameter1"] = lsSummary;
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                        else
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msisummarychange";
                                            loChangeRow["name"] = "Author";
                                            loChangeRow["parameter0"] = loFoundRows[0]["Value"].ToString();
                                            loChangeRow["parameter1"] = lsSummary;
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                    }
                                }
                    

                                // shopsummarysubject
                                writeToLogFile("shopsummarysubject");
                                if (loParameterTable.Select("name='shopsummarysubject'").Length > 0)
                                {
                                    loFoundRows = loSummaryTable.Select("Summary='Subject'");
                                    string lsSummary = "";
                                    try
                                    {
                                        lsSummary = loParameterTable.Select("name='shopsummarysubject'")[0]["value"].ToString();
                                    }
                                    catch { }
                                    if (lsSummary != "")
                                    {
                                        if (loFoundRows.Length == 0)
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msisummarychange";
                                            loChangeRow["name"] = "Subject";
                                            loChangeRow["parameter0"] = "";
                                            loChangeRow["parameter1"] = lsSummary;
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                        else
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msisummarychange";
                                            loChangeRow["name"] = "Subject";
                                            loChangeRow["parameter0"] = loFoundRows[0]["Value"].ToString();
                                            loChangeRow["parameter1"] = lsSummary;
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                    }
                                }

                                // shopsummarytitle
                                if (loParameterTable.Select("name='shopsummarytitle'").Length > 0)
                                {
                                    loFoundRows = loSummaryTable.Select("Summary='Title'");
                                    string lsSummary = "";
                                    try
                                    {
                                        lsSummary = loParameterTable.Select("name='shopsummarytitle'")[0]["value"].ToString();
                                        // The title may contain [Manufacturer], [Product] and
                                        // [Version] placeholders filled from the package metadata:
                                        // with Vendor, Tool and 2.1, the template [Manufacturer]
                                        // [Product] [Version] becomes Vendor Tool 2.1. Other
                                        // bracketed words stay as written.
                                        lsSummary = lsSummary.Replace("[Manufacturer]", NextFastPackage.Manufacturer);
                                        lsSummary = lsSummary.Replace("[Product]", NextFastPackage.Product);
                                        lsSummary = lsSummary.Replace("[Version]", NextFastPackage.Version);
                                    }
                                    catch { }
                                    if (lsSummary != "")
                                    {
                                        if (loFoundRows.Length == 0)
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msisummarychange";
                                            loChangeRow["name"] = "Title";
                                            loChangeRow["parameter0"] = "";
                                            loChangeRow["parameter1"] = lsSummary;
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                        else
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msisummarychange";
                                            loChangeRow["name"] = "Title";
                                            loChangeRow["parameter0"] = loFoundRows[0]["Value"].ToString();
                                            loChangeRow["parameter1"] = lsSummary;
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                    }
                                }
                                
                                // shopsummarykeywords
                                if (loParameterTable.Select("name='shopsummarykeywords'").Length > 0)
                                {
                                    // Keywords follow the same rule as the other summary entries,
                                    // with no placeholder filling.
                                    loFoundRows = loSummaryTable.Select("Summary='Keywords'");
                                    string lsSummaryKeywords = "";
                                    try
                                    {
                                        lsSummaryKeywords = loParameterTable.Select("name='shopsummarykeywords'")[0]["value"].ToString();
                                    }
                                    catch { }
                                    if (lsSummaryKeywords != "")
                                    {
                                        if (loFoundRows.Length == 0)
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msisummarychange";
                                            loChangeRow["name"] = "Keywords";
                                            loChangeRow["parameter0"] = "";
                                            loChangeRow["parameter1"] = lsSummaryKeywords;
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                        else
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msisummarychange";
                                            loChangeRow["name"] = "Keywords";
                                            loChangeRow["parameter0"] = loFoundRows[0]["Value"].ToString();
                                            loChangeRow["parameter1"] = lsSummaryKeywords;
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                    }
                                }

                                // shoparpmsihelplink
                                writeToLogFile("shoparpmsihelplink");
                                if (loParameterTable.Select("name='shoparpmsihelplink'").Length > 0 )
                                {
                                    string lsARPHELPLINK = "";
                                    try
                                    {
                                        lsARPHELPLINK = loParameterTable.Select("name='shoparpmsihelplink'")[0]["value"].ToString();
                                    }
                                    catch { }
                                    if (lsARPHELPLINK != "" )
                                    {
                                        // The literal [remove] queues a deletion of ARPHELPLINK;
                                        // any other non-empty value queues a change to that value.
                                        if (lsARPHELPLINK == "[remove]")
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertydelete";
                                            loChangeRow["name"] = "ARPHELPLINK";
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                        else
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertychange";
                                            loChangeRow["name"] = "ARPHELPLINK";
                                            loChangeRow["parameter0"] = loFoundRows[0]["Value"].ToString();
                                            loChangeRow["parameter1"] = lsARPHELPLINK;
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                    }
                                }

                                // shoparsmsihelptelephone
                                if (loParameterTable.Select("name='shoparpmsihelptelephone'").Length > 0)
                                {
                                    string lsARPHELPTELEPHONE = "";
                                    try
                                    {
                                        lsARPHELPTELEPHONE = loParameterTable.Select("name='shoparpmsihelptelephone'")[0]["value"].ToString();
                                    }
                                    catch { }
                                    if (lsARPHELPTELEPHONE != "")
                                    {
                                        if (lsARPHELPTELEPHONE == "[remove]")
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertydelete";
                                            loChangeRow["name"] = "ARPHELPTELEPHONE";
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                        else
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertychange";
                                            loChangeRow["name"] = "ARPHELPTELEPHONE";
                                            loChangeRow["parameter0"] = loFoundRows[0]["Value"].ToString();
                                            loChangeRow["parameter1"] = lsARPHELPTELEPHONE;
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                    }
                                }

                                // shoparpmsireadme
                                if (loParameterTable.Select("name='shoparpmsireadme'").Length > 0)
                                {
                                    string lsARPREADME = "";
                                    try
                                    {
                                        lsARPREADME = loParameterTable.Select("name='shoparpmsireadme'")[0]["value"].ToString();
                                    }
                                    catch { }
                                    if (lsARPREADME != "")
                                    {
                                        if (lsARPREADME == "[remove]")
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertydelete";
                                            loChangeRow["name"] = "ARPREADME";
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                        else
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertychange";
                                            loChangeRow["name"] = "ARPREADME";
                                            loChangeRow["parameter0"] = loFoundRows[0]["Value"].ToString();
                                            loChangeRow["parameter1"] = lsARPREADME;
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                    }
                                }

                                // shoparpmsiurlinfoabout
                                if (loParameterTable.Select("name='shoparpmsiurlinfoabout'").Length > 0)
                                {
                                    string lsARPURLINFOABOUT = "";
                                    try
                                    {
                                        lsARPURLINFOABOUT = loParameterTable.Select("name='shoparpmsiurlinfoabout'")[0]["value"].ToString();
                                    }
                                    catch { }
                                    if (lsARPURLINFOABOUT != "")
                                    {
                                        if (lsARPURLINFOABOUT == "[remove]")
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertydelete";
                                            loChangeRow["name"] = "ARPURLINFOABOUT";
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                        else
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertychange";
                                            loChangeRow["name"] = "ARPURLINFOABOUT";
                                            loChangeRow["parameter0"] = loFoundRows[0]["Value"].ToString();
                                            loChangeRow["parameter1"] = lsARPURLINFOABOUT;
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                    }
                                }

                                if (loParameterTable.Select("name='shoparpmsiurlinfoabout'").Length > 0)
                                {
                                    string lsARPURLINFOABOUT = "";
                                    try
                                    {
                                        lsARPURLINFOABOUT = loParameterTable.Select("name='shoparpmsiurlinfoabout'")[0]["value"].ToString();
                                    }
                                    catch { }
                                    if (lsARPURLINFOABOUT != "")
                                    {
                                        if (lsARPURLINFOABOUT == "[remove]")
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertydelete";
                                            loChangeRow["name"] = "ARPURLINFOABOUT";
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                        else
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertychange";
                                            loChangeRow["name"] = "ARPURLINFOABOUT";
                                            loChangeRow["parameter0"] = loFoundRows[0]["Value"].ToString();
                                            loChangeRow["parameter1"] = lsARPURLINFOABOUT;
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                    }
                                }

                                // shoparpmsiurlupdateinfo
                                if (loParameterTable.Select("name='shoparpmsiurlupdateinfo'").Length > 0)
                                {
                                    string lsARPURLINFOABOUT = "";
                                    try
                                    {
                                        lsARPURLINFOABOUT = loParameterTable.Select("name='shoparpmsiurlupdateinfo'")[0]["value"].ToString();
                                    }
                                    catch { }
                                    if (lsARPURLINFOABOUT != "")
                                    {
                                        if (lsARPURLINFOABOUT == "[remove]")
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertydelete";
                                            loChangeRow["name"] = "ARPURLUPDATEINFO";
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                        else
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertychange";
                                            loChangeRow["name"] = "ARPURLUPDATEINFO";
                                            loChangeRow["parameter0"] = loFoundRows[0]["Value"].ToString();
                                            loChangeRow["parameter1"] = lsARPURLINFOABOUT;
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                    }
                                }

                                // shoparprepair
                                writeToLogFile("shoparprepair");
                                // The filter needs both the name and the exact value disabled, so
                                // this block runs only for that value; lsARPREPAIR then reads
                                // disabled and the change sets ARPNOREPAIR to 1 with an empty old
                                // value.
                                if (loParameterTable.Select("name='shoparprepair' and value='disabled'").Length > 0)
                                {
                                    string lsARPREPAIR = "";
                                    try
                                    {
                                        lsARPREPAIR = loParameterTable.Select("name='shoparprepair'")[0]["value"].ToString();
                                    }
                                    catch { }
                                    if (lsARPREPAIR != "")
                                    {
                                        if (lsARPREPAIR == "[remove]")
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertydelete";
                                            loChangeRow["name"] = "ARPNOREPAIR";
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                        else
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertychange";
                                            loChangeRow["name"] = "ARPNOREPAIR";
                                            loChangeRow["parameter0"] = "";
                                            loChangeRow["parameter1"] = "1";
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                    }
                                }

                                // shoparpremove
                                writeToLogFile("shoparpremove");
                                // As with repair, only the value disabled gets past this filter,
                                // and it queues ARPNOREMOVE set to 1.
                                if (loParameterTable.Select("name='shoparpremove' and value='disabled'").Length > 0)
                                {
                                    string lsARPREMOVE = "";
                                    try
                                    {
                                        lsARPREMOVE = loParameterTable.Select("name='shoparpremove'")[0]["value"].ToString();
                                    }
                                    catch { }
                                    if (lsARPREMOVE != "")
                                    {
                                        if (lsARPREMOVE == "[remove]")
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertydelete";
                                            loChangeRow["name"] = "ARPNOREMOVE";
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                        else
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertychange";
                                            loChangeRow["name"] = "ARPNOREMOVE";
                                            loChangeRow["parameter0"] = "";
                                            loChangeRow["parameter1"] = "1";
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                    }
                                }

                                // shoparpmodify
                                writeToLogFile("shoparpmodify");
                                // As with repair and remove, only the value disabled gets past
                                // this filter, and it queues ARPNOMODIFY set to 1.
                                if (loParameterTable.Select("name='shoparpmodify' and value='disabled'").Length > 0)
                                {
                                    string lsARPMODIFY = "";
                                    try
                                    {
                                        lsARPMODIFY = loParameterTable.Select("name='shoparpmodify'")[0]["value"].ToString();
                                    }
                                    catch { }
                                    if (lsARPMODIFY != "")
                                    {
                                        if (lsARPMODIFY == "[remove]")
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertydelete";
                                            loChangeRow["name"] = "ARPNOMODIFY";
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                        else
                                        {
                                            DataRow loChangeRow = loChangesTable.NewRow();
                                            loChangeRow["type"] = "msipropertychange";
                                            loChangeRow["name"] = "ARPNOMODIFY";
                                            loChangeRow["parameter0"] = "";
                                            loChangeRow["parameter1"] = "1";
                                            loChangesTable.Rows.Add(loChangeRow);
                                        }
                                    }
                                }

                                // ASSIGN property
                                string lsRootDrive = @"C:\";
                                // ROOTDRIVE defaults to C:\ and is skipped for ignore in any case.
                                // Unlike the entries above, it is written straight into the loaded
                                // Property table rows rather than queued in loChangesTable.
                                foreach (DataRow loParameter in loParameterTable.Select("name='shoprootdrive'"))
                                {
                                    lsRootDrive = loParameter["value"].ToString();
                                }
                                if (lsRootDrive.ToLower() != "ignore")
                                {
                                    // Looked up again here because loFoundRows still holds the
                                    // result of an earlier Select.
                                    loFoundRows = loMSITable.Select("Property='ROOTDRIVE'");

                                    if (loFoundRows.Length == 0)
                                    {
                                        DataRow loMSIRow = loMSITable.NewRow();
                                        loMSIRow["Property"] = "ROOTDRIVE";
                                        loMSIRow["Value"] = lsRootDrive;
                                        loMSITable.Rows.Add(loMSIRow);
                                    }
                                    else
                                    {
                                        // Only the first matching row is updated; a new row is
                                        // added when none exists.
                                        loFoundRows[0]["Value"] = lsRootDrive;
                                    }
                                }

                                writeToLogFile("all done");

                                try
                                {
                                    // The merged working copy becomes package_final.msi; overwrite
                                    // is allowed, so a file of that name left from an earlier run
                                    // is replaced.
                                    System.IO.File.Copy(lsNewMSIFileName, NextFastPackage.FinalZipPath + "\\package_final.msi", true);
                                }
                                catch
                                {
                                }
                                // MSIFileName is switched before each call, because it decides
                                // which file the change steps and the transform work on.
                                loMSIPackage.MSIFileName = NextFastPackage.FinalZipPath + "\\package_final.msi";
                                // The queued changes are applied first to package_final.msi, with
                                // the flag false.
                                loMSIPackage.ApplyFastWrapperStepsToMSI(loChangesTable, false);
                    
                                // GenerateTransform receives the untouched original, the edited
                                // package_final.msi and the setup.mst path. Because
                                // package_final.msi started from the merged copy, the new
                                // transform carries the merged transform's edits as well as the
                                // queued ones.
                                loMSIPackage.GenerateTransform(NextFastPackage.FinalZipPath + "\\" + System.IO.Path.GetFileName(lsMSIMainFile), loMSIPackage.MSIFileName, NextFastPackage.FinalZipPath + "\\setup.mst");
                                loMSIPackage.MSIFileName = NextFastPackage.FinalZipPath + "\\" + System.IO.Path.GetFileName(lsMSIMainFile);
                                // The same change table is then applied to the original MSI path
                                // with the flag true; this comes after the transform is generated,
                                // so nothing this call does to the original can affect setup.mst.
                                loMSIPackage.ApplyFastWrapperStepsToMSI(loChangesTable, true);
                            }
                            catch
                            {
                            }
                            // Failures while building or applying changes are swallowed by the
                            // catch just above without a log line. This cleanup still runs and
                            // removes the working copy.
                            try
                            {
                                System.IO.File.Delete(lsNewMSIFileName);
                            }
                            catch
                            {
                            }
                            try
                            {
                                // With package_final.msi removed as well, FinalZipPath keeps the
                                // original MSI and setup.mst.
                                System.IO.File.Delete(NextFastPackage.FinalZipPath + "\\package_final.msi");
                            }
                            catch
                            { }               
                        }   
                        catch (Exception ex)
                        {
                            writeToLogFile("error: " + ex.Message);
                        }
                    }                    
                    break;
                case clsNextFastPackage.NextFastPackageTypeEnum.msix:
                    writeToLogFile("applyguidelineparameterstofiles (NextFastPackage.FinalZipPath): " + NextFastPackage.FinalZipPath);
                    string lsMSIXMainFile = "";
                    // *.msix returns only that extension; as in the other branches, the last match
                    // is used when several exist.
                    foreach (string lsFile in System.IO.Directory.GetFiles(NextFastPackage.FinalZipPath, "*.msix", System.IO.SearchOption.TopDirectoryOnly))
                    {
                        if (lsFile.ToLower().EndsWith(".msix"))
                        {
                            lsMSIXMainFile = lsFile;
                        }
                    }
                    // Here the working folder is a child of ExtractedPath, for example
                    // C:\work\pkg\package_new_ followed by a fresh GUID.
                    string lsNewMSIXDir = NextFastPackage.ExtractedPath + "\\package_new_" + System.Guid.NewGuid().ToString();
                    try
                    {
                        System.IO.Directory.CreateDirectory(lsNewMSIXDir);
                    }
                    catch
                    {
                    }
                    // Extraction uses the same argument layout and hidden window as the App-V
                    // branch, and the exit code is again not examined.
                    System.Diagnostics.Process loZIP = new System.Diagnostics.Process();
                    try
                    {
                        loZIP.StartInfo.FileName = NextFastPackage.sevenzPath;
                        loZIP.StartInfo.Arguments = "x \"" + lsMSIXMainFile + "\" -o\"" + lsNewMSIXDir + "\" -y";
                        loZIP.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                        loZIP.Start();
                        loZIP.WaitForExit();
                    }
                    catch
                    {
                    }

                    // VFS fixing runs before the original .msix is deleted and outside a try, so
                    // an exception here ends the method with the original package still in place.
                    clsNextFastPackage.FixVFSAfterExtract(lsNewMSIXDir);    

                    try
                    {
                        // The original is deleted because the pack step later writes the new
                        // package to the same path.
                        System.IO.File.Delete(lsMSIXMainFile);
                    }
                    catch
                    {

                    }
                    writeToLogFile("extracted from " + lsMSIXMainFile + " to " + lsNewMSIXDir);
                    try
                    {
                        writeToLogFile(lsNewMSIXDir + "\\AppxManifest.xml");
                        // modify appxmanifest.xml
                        XmlDocument mafDoc = new XmlDocument();
                        // As in the App-V branch, a missing manifest or a missing attribute throws
                        // into the catch below, and the save is skipped.
                        mafDoc.Load(lsNewMSIXDir + "\\AppxManifest.xml");
                        foreach (XmlNode xmlNode1 in mafDoc.ChildNodes)
                        {
                            string lsElementsNodeName = "";

                            try
                            {
                                lsElementsNodeName = xmlNode1.Name;
                            }
                            catch
                            {
                            }
                            writeToLogFile(lsElementsNodeName);
                            if (lsElementsNodeName == "Package")
                            {
                                foreach (XmlNode xmlNode2 in xmlNode1.ChildNodes)
                                {
                                    string lsElementsNode2Name = "";

                                    try
                                    {
                                        lsElementsNode2Name = xmlNode2.Name;
                                    }
                                    catch
                                    {
                                    }
                                    switch (lsElementsNode2Name)
                                    {
                                        case "Identity":
                                            writeToLogFile("fixing Identity stuff");
                                            // Signing requires the manifest Publisher to equal the
                                            // signing certificate's subject, so Publisher is
                                            // replaced with certificatePublisher when one is set;
                                            // an empty value keeps the original publisher.
                                            if (NextFastPackage.certificatePublisher != "")
                                            {
                                                xmlNode2.Attributes["Publisher"].Value = NextFastPackage.certificatePublisher;
                                            }
                                            break;
                                        // Properties and Resources are matched explicitly and left
                                        // unchanged.
                                        case "Properties":
                                        case "Resources":
                                            break;
                                        case "Applications":
                                            // Each Application element's direct children are
                                            // scanned for uap:VisualElements so its Description
                                            // can be set.
                                            foreach (XmlNode xmlNode3 in xmlNode2.ChildNodes)
                                            {
                                                 writeToLogFile("application: " + xmlNode3.Name);
                                                foreach (XmlNode xmlNode4 in xmlNode3.ChildNodes)
                                                {
                                                    try
                                                    {
                                                        writeToLogFile("applicationsub: " + xmlNode4.Name);
                                                        // The description is written only when DescriptionEN
                                                        // is non-empty and the element already has a
                                                        // Description attribute; a missing attribute throws
                                                        // into the inner catch and that element is skipped.
                                                        if (xmlNode4.Name == "uap:VisualElements" && NextFastPackage.DescriptionEN != "")
                                                        {
                                                            try
                                                            {
                                                                xmlNode4.Attributes["Description"].Value = clsString.RemoveUglyJsonCharacters(NextFastPackage.DescriptionEN);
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
                                            }
                                            break; 
                                        case "Dependencies":
                        // Within Dependencies, the entry named MSIXCore.Desktop is removed and the
                        // entry named Windows.Desktop gets MinVersion 10.0.17763.0. Entries
                        // without a Name or MinVersion attribute throw into the catches and are
                        // left alone.
                        foreach (XmlNode dDep in xmlNode2.ChildNodes)
                        {
                            try
                            {
                                if (dDep.Attributes["Name"].Value.ToString() == "MSIXCore.Desktop")
                                {
                                    xmlNode2.RemoveChild(dDep);
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                if (dDep.Attributes["Name"].Value.ToString() == "Windows.Desktop")
                                {
                                    dDep.Attributes["MinVersion"].Value = "10.0.17763.0";
                                }
                            }
                            catch
                            {
                            }
                        }
                        break;
                                    }
                                }
                            }
                        }
                        // Save writes over the manifest in place; unlike the App-V branch there is
                        // no delete before it.
                        mafDoc.Save(lsNewMSIXDir + "\\AppxManifest.xml");
                    }
                    catch (Exception ex)
                    {
                        // A failure anywhere in load, edit or save is only logged, and packing
                        // continues with the manifest on disk.
                        writeToLogFile("error: ex" + ex.Message);
                    }

                    // pack MSIX again - with signing options from metadata

                    try
                    {
                        // Deleting again before packing leaves the target path free even if the
                        // first attempt did not remove the file.
                        System.IO.File.Delete(lsMSIXMainFile);
                    }
                    catch
                    {

                    }
                    // signToolPath is overwritten on the shared NextFastPackage, so it still holds
                    // azuresignPath after this method returns.
                    NextFastPackage.signToolPath = NextFastPackage.azuresignPath;
                    // The five certificate fields go in as -kvu, -kvt, -kvi, -kvs and -kvc,
                    // followed by a timestamp server and the quoted .msix path. The certificate
                    // values are not quoted, so a value containing a space would be split into
                    // separate arguments.
                    string lsSignParameters = "sign -kvu " + NextFastPackage.certificateKVU + " -kvt " + NextFastPackage.certificateKVT + " -kvi " + NextFastPackage.certificateKVI + " -kvs " + NextFastPackage.certificateKVS + " -kvc " + NextFastPackage.certificateKVC + " -tr http://timestamp.digicert.com -v \"" + lsMSIXMainFile + "\"";
                    // Resources are rebuilt in two calls of the tool at makePriPath: first
                    // priconfig.xml is created in the working folder for en-US, then resources.pri
                    // is generated from the folder, that config and the manifest.
                    string lsMakePriParameters = "createconfig /cf \"" + lsNewMSIXDir + "\\priconfig.xml\" /dq en-US";
                    writeToLogFile("executing: " + NextFastPackage.makePriPath);
                    writeToLogFile("parameters: " + lsMakePriParameters);
                    System.Diagnostics.Process loPri = new System.Diagnostics.Process();

                    loPri.StartInfo.FileName = NextFastPackage.makePriPath;
                    loPri.StartInfo.Arguments = lsMakePriParameters;

                    loPri.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    // Redirecting output requires UseShellExecute false. The loop below reads
                    // until the stream ends, which both logs the tool's output and waits for the
                    // process, since the stream closes when it exits.
                    loPri.StartInfo.RedirectStandardOutput = true;
                    loPri.StartInfo.UseShellExecute = false;
                    loPri.StartInfo.CreateNoWindow = true;
                    loPri.Start();

                    while (!loPri.StandardOutput.EndOfStream)
                    {
                        writeToLogFile(loPri.StandardOutput.ReadLine());
                    }
                    // The second call reads priconfig.xml written by the first, so the order of
                    // the two calls must be kept.
                    lsMakePriParameters = "new /pr \"" + lsNewMSIXDir + "\" /cf \"" + lsNewMSIXDir + "\\priconfig.xml\" /mn \"" + lsNewMSIXDir + "\\AppXManifest.xml\" /o /of \"" + lsNewMSIXDir + "\\resources.pri\"";
                                      writeToLogFile("executing: " + NextFastPackage.makePriPath);
                    writeToLogFile("parameters: " + lsMakePriParameters);
                    // A new Process object is used for the second call rather than reusing the
                    // finished one.
                    loPri = new System.Diagnostics.Process();

                    loPri.StartInfo.FileName = NextFastPackage.makePriPath;
                    loPri.StartInfo.Arguments = lsMakePriParameters;

                    loPri.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    loPri.StartInfo.RedirectStandardOutput = true;
                    loPri.StartInfo.UseShellExecute = false;
                    loPri.StartInfo.CreateNoWindow = true;
                    loPri.Start();

                    while (!loPri.StandardOutput.EndOfStream)
                    {
                        writeToLogFile(loPri.StandardOutput.ReadLine());
                    }

                    // Packing reads the edited folder, including the new resources.pri, and writes
                    // to the original .msix path deleted earlier; it must follow both resource
                    // calls and come before signing.
                    lsMakePriParameters = "pack /v /h SHA256 /d \"" + lsNewMSIXDir + "\" /p \"" + lsMSIXMainFile + "\" /nv";
                    writeToLogFile("executing: " + NextFastPackage.makeAppXPath);
                    writeToLogFile("parameters: " + lsMakePriParameters);
                    System.Diagnostics.Process loMakeMsix = new System.Diagnostics.Process();

                    loMakeMsix.StartInfo.FileName = NextFastPackage.makeAppXPath;
                    loMakeMsix.StartInfo.Arguments = lsMakePriParameters;

                    loMakeMsix.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    loMakeMsix.StartInfo.RedirectStandardOutput = true;
                    loMakeMsix.StartInfo.UseShellExecute = false;
                    loMakeMsix.StartInfo.CreateNoWindow = true;
                    loMakeMsix.Start();

                    // End of stream here marks the pack tool as finished, so the file exists
                    // before signing starts.
                    while (!loMakeMsix.StandardOutput.EndOfStream)
                    {
                        writeToLogFile(loMakeMsix.StandardOutput.ReadLine());
                    }

                    writeToLogFile("executing: " + NextFastPackage.signToolPath);
                    // The log masks certificateKVS by replacing every occurrence with ***; the
                    // IsNullOrEmpty check matters because String.Replace throws on an empty search
                    // string.
                    writeToLogFile("parameters: " + (string.IsNullOrEmpty(NextFastPackage.certificateKVS) ? lsSignParameters : lsSignParameters.Replace(NextFastPackage.certificateKVS, "***")));
                    System.Diagnostics.Process loSign = new System.Diagnostics.Process();

                    loSign.StartInfo.FileName = NextFastPackage.signToolPath;
                    loSign.StartInfo.Arguments = lsSignParameters;

                    loSign.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                    loSign.StartInfo.RedirectStandardOutput = true;
                    loSign.StartInfo.UseShellExecute = false;
                    loSign.StartInfo.CreateNoWindow = true;
                    // Signing runs last on the packed file. None of the tool calls in this branch
                    // has its exit code examined, so success shows only in the logged output.
                    loSign.Start();

                    while (!loSign.StandardOutput.EndOfStream)
                    {
                        writeToLogFile(loSign.StandardOutput.ReadLine());
                    }

                    writeToLogFile("done signing");

                    writeToLogFile("file is " + lsMSIXMainFile);

                    writeToLogFile("extracting files done");
                    break;
            }

            // This runs after the switch for every package type, including those without a case;
            // the comparison is exact, so Advanced does not match.
            if (lsActiveSetupType == "advanced")
            {
                try
                {
                    // The script text is built from the deploy mode string and the current
                    // manufacturer, product and version, which in the App-V branch are the
                    // restored values. Writing it overwrites any earlier userinstall.ps1, and any
                    // failure is ignored.
                    string lsNewPSScript = clsConvertEngine.CreatePSScripts("userinstall", NextFastPackage.DeployAsString, NextFastPackage.Manufacturer, NextFastPackage.Product, NextFastPackage.Version);
                    System.IO.File.WriteAllText(NextFastPackage.DeployPath + @"\userinstall.ps1", lsNewPSScript);
                }
                catch
                {
                }
            }
            // Reached on every path that does not throw, including package types without a case.
            writeToLogFile("applyguidelineparameterstofiles: done");
        }
    }
}
