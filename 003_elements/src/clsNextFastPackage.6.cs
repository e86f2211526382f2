/*
 * Gathers package metadata (manufacturer, product, version, release name, architecture, install
 * folders, shortcuts, ProgIds, extensions, verbs, executables and silent switches) from a database
 * query, an uploaded .msi, a packaged .appx/.msix/.appv file, or a plain executable and its
 * extracted folder. ReadAllMetaDataFromInstallerFile picks a path by file extension and fills the
 * class's shared fields and tables. GetMetaInforFromExe overwrites only the fields for which it
 * found a non-empty value, so whatever the earlier steps set survives gaps. ReadMappingTable and
 * GetApplicationTable then turn those tables into path mappings and an application list.
 * GetAdditionalScripts and GetMSIXAppInstaller produce files and XML for the output folder.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace elements
{
    public partial class clsNextFastPackage
    {



        /// <summary>
        /// Fills manufacturer, product, version and release name from the rows that join one
        /// deployment record back to its release, package, software and manufacturer. Each returned
        /// row overwrites the four fields, so the last row wins. With no rows the fields keep their
        /// previous values.
        /// </summary>
        public virtual void ReadAllMetaDataFromDB(string lsConnectionString, string lsDeployId)
        {
            clsDB dbs;
            dbs = new clsDB("");

            dbs.ConnectionString = lsConnectionString;
            // Setting Connected to true opens the connection before the query. It is set back to
            // false after the rows are read.
            dbs.Connected = true;
            string lsSQL = "";
            lsSQL += "SELECT * ";
            lsSQL += "FROM pe_Software ";
            lsSQL += "JOIN pe_Package on pe_Package.SoftwareId=pe_Software.SoftwareId ";
            lsSQL += "JOIN pe_Release on pe_Release.PackageId=pe_Package.PackageId ";
            lsSQL += "JOIN pe_DeployXML on pe_DeployXML.ReleaseId=pe_Release.ReleaseId ";
            lsSQL += "JOIN pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";

            // Single quotes in the deploy id are doubled so the value stays inside the SQL string
            // literal, and a null id becomes an empty string. For example, ab'c is sent as
            // 'ab''c'.
            lsSQL += "WHERE pe_DeployXML.DeployId='" + (lsDeployId ?? "").Replace("'", "''") + "' ";


            DataTable loTable = dbs.GetDataTable(lsSQL, true);
            foreach (DataRow loRow in loTable.Rows)
            {
                csManufacturer = loRow["manufacturertitle"].ToString();
                csProduct = loRow["product"].ToString();
                csVersion = loRow["version"].ToString();
                csReleaseName = loRow["releasename"].ToString();
            }
            dbs.Connected = false;
            dbs = null;

        }

        public virtual void ReadAllMetaDataFromOnline()
        {
        }


        /// <summary>
        /// Chooses the reader by the lower-cased extension of csUploadedMainFile: .msi is read
        /// table by table, .appx/.msix and their bundle forms and .appv are handed to their own
        /// classes, and anything else is treated as an executable. The portable step at the end
        /// runs after whichever branch was taken.
        /// </summary>
        public virtual void ReadAllMetaDataFromInstallerFile()
        {
            writeToLogFile("Reading meta data from installer file", true);
            clsString fo = new clsString();
            writeToLogFile("ReadAllMetaDataFromInstallerFile: " + UploadType.ToString(), false);
            writeToLogFile("ReadAllMetaDataFromInstallerFile: " + Path.GetFileName(csUploadedMainFile), false);
            if (csUploadedMainFile.ToLower().EndsWith(".msi"))
            {
                writeToLogFile("readallmetadatafrominstallerfile: " + Path.GetFileName(csUploadedMainFile), false);

                //read uploaded file


                clsNextFastPackageInstaller lpInstaller;

                lpInstaller = new clsNextFastPackageInstaller();
                lpInstaller.MSIFileName = csUploadedMainFile;

                writeToLogFile("Importing Property table", true);
                // Property, Component, Shortcut, Directory, File, Feature, CustomAction,
                // LaunchCondition and Summary are loaded without a try block, so a failure while
                // loading any of them leaves this method with an exception.
                DataTable loMSIPropertyTable = lpInstaller.LoadMSITable("Property");

                //Product Name
                //Manufacturer
                //ProductCode (UninstallKey)
                //ProductVersion (ReleaseName)
                //UpgradeCode
                writeToLogFile("Importing Component table", true);
                DataTable loMSIComponentTable = lpInstaller.LoadMSITable("Component");

                // Registry, ProgId, Class and Extension start as empty tables and are loaded
                // inside try blocks that swallow errors. If one of them cannot be read, the later
                // Get calls receive an empty table in its place.
                DataTable loMSIRegistryTable = new DataTable();
                try
                {
                    writeToLogFile("Importing Registry table", true);
                    loMSIRegistryTable = lpInstaller.LoadMSITable("Registry");
                    writeToLogFile("Imported " + loMSIRegistryTable.Rows.Count.ToString(), true);
                }
                catch { }
                DataTable loMSIProgIdTable = new DataTable();
                try
                {
                    writeToLogFile("Importing ProgId table", true);
                    loMSIProgIdTable = lpInstaller.LoadMSITable("ProgId");
                    writeToLogFile("Imported " + loMSIProgIdTable.Rows.Count.ToString(), true);
                }
                catch { }
                DataTable loMSIClassTable = new DataTable();
                try
                {
                    writeToLogFile("Importing Class table", true);
                    loMSIClassTable = lpInstaller.LoadMSITable("Class");
                    writeToLogFile("Imported " + loMSIClassTable.Rows.Count.ToString(), true);
                }
                catch { }
                DataTable loMSIExtensionTable = new DataTable();
                try
                {
                    writeToLogFile("Importing Extension table", true);
                    loMSIExtensionTable = lpInstaller.LoadMSITable("Extension");
                    writeToLogFile("Imported " + loMSIExtensionTable.Rows.Count.ToString(), true);
                }
                catch { }
                writeToLogFile("Importing Shortcut table", true);
                DataTable loMSIShortcutTable = lpInstaller.LoadMSITable("Shortcut");

                writeToLogFile("Importing Directory table", true);
                DataTable loMSIDirectoryTable = lpInstaller.LoadMSITable("Directory");

                writeToLogFile("Importing File table", true);
                DataTable loMSIFileTable = lpInstaller.LoadMSITable("File");

                writeToLogFile("Importing Feature table", true);
                DataTable loMSIFeatureTable = lpInstaller.LoadMSITable("Feature");
                writeToLogFile("Importing CustomAction table", true);
                DataTable loMSICustomActionTable = lpInstaller.LoadMSITable("CustomAction");
                writeToLogFile("Importing LaunchCondition table", true);
                DataTable loMSILaunchConditionTable = lpInstaller.LoadMSITable("LaunchCondition");


                writeToLogFile("Importing Summary table", true);
                DataTable loMSISummaryTable = lpInstaller.LoadMSITable("Summary");

                // Every Summary row whose Summary column is Template resets the architecture to
                // x86 and then to x64 when its value contains 64. With several such rows the last
                // one decides. For example, a value of x64;1033 gives x64. When no such row
                // exists, coArchitecture keeps its previous value.
                DataRow[] laSummaryRows = loMSISummaryTable.Select("Summary='Template'");
                foreach (DataRow loRow in laSummaryRows)
                {
                    coArchitecture = ArchitectureType.x86;
                    if (loRow["value"].ToString().Contains("64"))
                    {
                        coArchitecture = ArchitectureType.x64;
                    }
                }


                // Only the five listed property names are used, and rows with other names are
                // ignored. The Original* fields keep the raw MSI text, while the cs* fields hold
                // the flattened or derived forms.
                foreach (DataRow loRow in loMSIPropertyTable.Rows)
                {
                    switch (loRow["Property"].ToString())
                    {
                        case "ProductName":
                            OriginalProduct = loRow["Value"].ToString();
                            string lsVersion = clsString.GetVersionFromString(OriginalProduct);
                            csProduct = OriginalProduct;
                            // Whatever version text GetVersionFromString finds in the product name
                            // is cut out before flattening, unless it is empty or 0.0.0.0. That
                            // keeps a version number out of the product field, because the version
                            // comes separately from ProductVersion.
                            if (lsVersion != "" && lsVersion != "0.0.0.0")
                            {
                                csProduct = csProduct.Replace(lsVersion, "");
                            }
                            csProduct = clsString.FlattenProduct(csProduct);
                            
                            break;
                        case "Manufacturer":
                            OriginalManufacturer = loRow["Value"].ToString();
                            csManufacturer = clsString.FlattenManufacturer(loRow["Value"].ToString());
                            break;
                        case "ProductCode":
                            csUninstallkey = loRow["Value"].ToString();
                            OriginalProductCode = loRow["value"].ToString();
                            break;
                        case "ProductVersion":
                            OriginalVersion = loRow["Value"].ToString();
                            csReleaseName = loRow["Value"].ToString();
                            // csVersion holds whatever GetMajorFromVersion derives from
                            // ProductVersion. The full ProductVersion string goes to
                            // csReleaseName.
                            csVersion = "" + fo.GetMajorFromVersion(loRow["Value"].ToString()).ToString();
                            break;
                        case "UpgradeCode":
                            OriginalUpgradeCode = loRow["Value"].ToString();
                            break;
                    }
                }
                // Only the file name is kept from the main executable path that the installer
                // tables resolve to. ReadMappingTable later matches executables by this name.
                csExtractedMainFile = Path.GetFileName(lpInstaller.GetMainFileForVirtualization(coArchitecture.ToString(), loMSIShortcutTable, loMSIComponentTable, loMSIFileTable, loMSIDirectoryTable, loMSIPropertyTable, loMSICustomActionTable));
                // Shortcuts are derived from the MSI only when none are loaded yet, so a table
                // filled earlier is not replaced. A failure leaves the existing empty table.
                if (coShortcutTable.Rows.Count == 0)
                {
                    writeToLogFile("readfrommetainstallerfile shortcut", false);
                    try
                    {
                        coShortcutTable = lpInstaller.GetShortcuts(coArchitecture.ToString(), loMSIShortcutTable, loMSIComponentTable, loMSIFileTable, loMSIDirectoryTable, loMSIPropertyTable, loMSIFeatureTable, loMSICustomActionTable, true);
                    }
                    catch { }
                }
                // ProgIds, extensions, verbs and public executables are each derived in their own
                // try block. A failure in one leaves that field's previous table and does not stop
                // the others.
                try
                {
                    coProgIdTable = lpInstaller.GetProgIds(loMSIRegistryTable, loMSIProgIdTable, loMSIExtensionTable, loMSIClassTable, coArchitecture.ToString(), loMSIComponentTable, loMSIFileTable, loMSIDirectoryTable, loMSIPropertyTable, loMSIFeatureTable, loMSICustomActionTable);
                }
                catch { }
                try
                {
                    coExtensionTable = lpInstaller.GetExtensions(loMSIRegistryTable, loMSIExtensionTable, loMSIProgIdTable, coArchitecture.ToString(), loMSIComponentTable, loMSIFileTable, loMSIDirectoryTable, loMSIPropertyTable, loMSIFeatureTable);
                }
                catch { }

                try
                {
                    coVerbTable = lpInstaller.GetVerbs(loMSIRegistryTable, loMSIProgIdTable, coArchitecture.ToString(), loMSIComponentTable, loMSIFileTable, loMSIDirectoryTable, loMSIPropertyTable, loMSIFeatureTable, loMSICustomActionTable);
                }
                catch { }

                try
                {
                    coPublicExeTable = lpInstaller.GetPublicExe(loMSIFileTable, loMSIComponentTable, loMSIDirectoryTable, loMSIPropertyTable, loMSICustomActionTable, loMSIFeatureTable, coArchitecture.ToString());
                }
                catch { }

                //fill
                coMSIPropertyTable = loMSIPropertyTable;

                coMSILaunchConditionTable = loMSILaunchConditionTable;
                coMSIShortcutTable = loMSIShortcutTable;
                coMSIFeatureTable = loMSIFeatureTable;
                coMSIRegistryTable = loMSIRegistryTable;
                // GetApplicationTable reads coProgIdTable and coShortcutTable, so it must run
                // after GetProgIds and GetShortcuts above.
                GetApplicationTable();


                try
                {
                    // Both folders are resolved by the same call with the same arguments. They
                    // differ only after the x86 rewrite and the backslash trimming below.
                    MainInstallFolderx86 = lpInstaller.GetMainFolderForVirtualization(coArchitecture.ToString(), loMSIShortcutTable, loMSIComponentTable, loMSIFileTable, loMSIDirectoryTable, loMSIPropertyTable, loMSICustomActionTable, loMSIFeatureTable);
                    MainInstallFolderx64 = lpInstaller.GetMainFolderForVirtualization(coArchitecture.ToString(), loMSIShortcutTable, loMSIComponentTable, loMSIFileTable, loMSIDirectoryTable, loMSIPropertyTable, loMSICustomActionTable, loMSIFeatureTable);

                    // For a 32-bit package, the x64 folder variant is moved under
                    // %ProgramFiles(x86)%. For example, %ProgramFiles%\App becomes
                    // %ProgramFiles(x86)%\App.
                    if (ArchitectureAsString == "x86")
                    {
                        MainInstallFolderx64 = MainInstallFolderx64.Replace("%ProgramFiles%", "%ProgramFiles(x86)%");
                    }

                    //don't want a backslash at the end
                    if (MainInstallFolderx86.EndsWith("\\")) {
                        // Only one trailing backslash is removed. For example, %ProgramFiles%\App\
                        // becomes %ProgramFiles%\App.
                        MainInstallFolderx86 = MainInstallFolderx86.Substring(0, MainInstallFolderx86.Length - 1);
                    }

                    if (MainInstallFolderx64.EndsWith("\\"))
                    {
                        MainInstallFolderx64 = MainInstallFolderx64.Substring(0, MainInstallFolderx64.Length - 1);
                    }
                }
                catch { }
                writeToLogFile("readallmetadatafrominstallerfile: property table has " + loMSIPropertyTable.Rows.Count.ToString(), false);

            }
            else if (csUploadedMainFile.ToLower().EndsWith(".appx") || csUploadedMainFile.ToLower().EndsWith(".msix") ||
                csUploadedMainFile.ToLower().EndsWith(".appxbundle") || csUploadedMainFile.ToLower().EndsWith(".msixbundle"))
            {

                writeToLogFile("csuploadedmainfile()", false);
                clsNextFastPackageMSIX lpMSIX;
                lpMSIX = new clsNextFastPackageMSIX();

                // The helper gets the same upload, extraction, image and temp paths, so it reads
                // the same files this instance would read.
                lpMSIX.UploadedMainFile = csUploadedMainFile;
                lpMSIX.ExtractedPath = csExtractedPath;
                lpMSIX.ImagePath = ImagePath;
                lpMSIX.TempPath = TempPath;


                lpMSIX.ReadAllMetaDataFromInstallerFile();
                writeToLogFile("csuploadedmainfile()", false);
                // All six values are copied together only when the helper found a manufacturer. An
                // empty manufacturer leaves every current field unchanged.
                if (lpMSIX.Manufacturer != "")
                {
                    Manufacturer = lpMSIX.Manufacturer;
                    Product = lpMSIX.Product;
                    Version = lpMSIX.Version;
                    ReleaseName = lpMSIX.ReleaseName;
                    Architecture = lpMSIX.Architecture;
                    Languages = lpMSIX.Languages;
                }
            }
            else if (csUploadedMainFile.ToLower().EndsWith(".appv"))
            {
                clsNextFastPackageAppV lpAppV;
                lpAppV = new clsNextFastPackageAppV();

                lpAppV.UploadedMainFile = csUploadedMainFile;
                lpAppV.ExtractedPath = csExtractedPath;
                lpAppV.ImagePath = ImagePath;
                lpAppV.TempPath = TempPath;


                lpAppV.ReadAllMetaDataFromInstallerFile();

                // As in the package branch, an empty manufacturer from the .appv reader means none
                // of the six fields are replaced.
                if (lpAppV.Manufacturer != "")
                {
                    Manufacturer = lpAppV.Manufacturer;
                    Product = lpAppV.Product;
                    Version = lpAppV.Version;
                    ReleaseName = lpAppV.ReleaseName;
                    Architecture = lpAppV.Architecture;
                    Languages = lpAppV.Languages;
                }

            }
            else
            {
                writeToLogFile("get metainformation from " + csUploadedMainFile, false);
                writeToLogFile("Reading meta data from " + Path.GetFileName(csUploadedMainFile), true);
                // Version resources, signature and silent switches come from the uploaded
                // executable itself before the extracted folder is scanned.
                GetMetaInforFromExe(csUploadedMainFile);

                writeToLogFile("Reading meta data from extracted folder", true);

                //read folder



                if (ExtractedPath != "")
                {
                    try
                    {
                        // Every .exe under ExtractedPath, in any subfolder, is added to
                        // coPublicExeTable as a path relative to that folder. Errors during the
                        // scan are swallowed, so the rows added before an error stay.
                        DirectoryInfo soFolder = new DirectoryInfo(ExtractedPath);

                        foreach (System.IO.FileInfo soFile in soFolder.GetFiles("*.exe", SearchOption.AllDirectories))
                        {
                            DataRow loPublicExeRow = coPublicExeTable.NewRow();
                            string lsRelativeFilename = soFile.FullName;
                            // Cutting ExtractedPath plus one separator gives the relative path.
                            // For example, C:\x and C:\x\bin\a.exe give bin\a.exe.
                            lsRelativeFilename = lsRelativeFilename.Substring(ExtractedPath.Length + 1);
                            loPublicExeRow["path"] = lsRelativeFilename;
                            coPublicExeTable.Rows.Add(loPublicExeRow);
                        }
                    }
                    catch { }
                }
                writeToLogFile("Reading meta data successful", true);
            }
            // For portable uploads the extracted main executable is read after the branch above.
            // Any non-empty values it yields override what the uploaded file gave.
            if (UploadType == UploadTypeEnum.portable)
            {
                writeToLogFile("readallmetadatafrominstallerfile portable: " + Path.GetFileName(csExtractedMainFile), false);

                GetMetaInforFromExe(ExtractedPath + "\\" + csExtractedMainFile);
                writeToLogFile("product " + csProduct, false);
            }


        }


        /// <summary>
        /// Reads version resources, the signature and silent-install markers from one executable
        /// and writes only the non-empty results into the instance fields. .appv files are skipped
        /// entirely. A missing file still resets OriginalSilent to an empty string.
        /// </summary>
        public void GetMetaInforFromExe(string lsExeFile)
        {
            string lsProduct = "";
            string lsCompany = "";
            string lsReleaseName = "";
            string lsCopyright = "";
            string lsDescription = "";
            string lsArch = "";
            string lsSilent = "";
            string lsSignature = "";
            //get silent parameters
            writeToLogFile("Dissecting the setup file for parameters...", false);
            if (!lsExeFile.ToLower().EndsWith(".appv"))
            {
                if (File.Exists(lsExeFile))
                {
                    try
                    {
                        FileVersionInfo oFileVersion;
                        oFileVersion = FileVersionInfo.GetVersionInfo(lsExeFile);

                        // Each resource field is read in its own try block, so a null field only
                        // leaves that one local empty.
                        try
                        {
                            lsProduct = clsString.FlattenProduct(oFileVersion.ProductName.ToString().Trim());

                        }
                        catch { }

                        try
                        {
                            lsCompany = clsString.FlattenManufacturer(oFileVersion.CompanyName.ToString().Trim());
                        }
                        catch { }

                        try
                        {
                            lsReleaseName = oFileVersion.ProductVersion.ToString().Trim();
                            
                            // Commas and spaces are normalised out of the product version. For
                            // example, 1, 2, 3 becomes 1.2.3.
                            lsReleaseName = lsReleaseName.Replace(",", ".");
                            lsReleaseName = lsReleaseName.Replace(" ", "");
                        }
                        catch { }

                        try
                        {
                            lsCopyright = oFileVersion.LegalCopyright.ToString().Trim();
                        }
                        catch { }


                        try
                        {
                            lsDescription = oFileVersion.FileDescription.ToString().Trim();
                        }
                        catch { }

                        try
                        {
                            // When FileVersion can be read, its calculated form replaces the
                            // ProductVersion value taken above. The ProductVersion result is kept
                            // only if this call throws.
                            lsReleaseName = clsString.GetCalculatedVersion(oFileVersion.FileVersion.ToString().Trim());
                        }
                        catch { }


                        if (lsReleaseName == "0.0.0.0") { lsReleaseName = ""; }
                    }
                    catch (Exception x)
                    {
                        writeToLogFile("noooo " + x.Message, false);
                    }


                    string lsSignatureThumbprint = "";
                    string lsSignatureName = "";
                    bool lbSigned = false;
                    writeToLogFile("Getting signatures2... " + lsExeFile, false);
                    try
                    {
                        // The ref arguments stay empty and unsigned if reading the signature
                        // throws.
                        clsChecksum.GetSignature(lsExeFile, ref lsSignatureThumbprint, ref lsSignature, ref lsSignatureName, ref lbSigned);
                    }
                    catch { }
                    writeToLogFile("Done getting signatures, " + lsSignatureThumbprint + "=" + lbSigned + "...", false);


                    string filenameOnly = Path.GetFileNameWithoutExtension(lsExeFile);
                    // When no usable version came from the resources, the version is taken from
                    // the file name instead.
                    if (lsReleaseName == "")
                    {
                        lsReleaseName = clsString.GetVersionFromFilename(lsExeFile);
                    }

                    // The architecture is set to x64 only when the file name without its extension
                    // contains 64. Otherwise ArchitectureAsString is left as it was.
                    if (filenameOnly.Contains("64")) { lsArch = "x64"; }

                    if (lsProduct != "") {
                        OriginalProduct = lsProduct;
                        csProduct = clsString.FlattenProduct(lsProduct);

                    }


                    if (lsCompany != "") {
                        OriginalManufacturer = lsCompany;
                        csManufacturer = clsString.FlattenManufacturer(lsCompany);
                    }

                    if (lsReleaseName != "")
                    {
                        OriginalVersion = lsReleaseName;
                        csReleaseName = lsReleaseName;
                    }
                    if (lsDescription != "") {
                        OriginalDescription = lsDescription;
                    }

                    if (lsCopyright != "") {
                        OriginalCopyright = lsCopyright;
                    }
                    if (lsArch != "") {
                        ArchitectureAsString = lsArch;
                    }

                    clsString fo = new clsString();
                    // Version is always recomputed from csReleaseName, even when this file
                    // supplied no release name, so it follows whatever release name is current.
                    Version = fo.GetMajorFromVersion(csReleaseName).ToString();
                    fo = null;

                    if (lsSignature != "")
                    {
                        OriginalSignature = lsSignature;
                    }


                    try
                    {
                        writeToLogFile("reading all bytes", false);
                        byte[] byteArray = File.ReadAllBytes(lsExeFile);

                        // The whole binary is decoded as UTF-8 only to search for marker strings.
                        // The checks run in order and each match overwrites lsSilent, so the later
                        // checks win. For example, a file containing both the Nullsoft marker and
                        // /VERYSILENT ends with /VERYSILENT /NORESTART, and a wixburn marker
                        // overrides everything before it.
                        string lsPEContent = Encoding.UTF8.GetString(byteArray);

                        //NSIS
                        if (lsPEContent.Contains("Nullsoft.NSIS"))
                        {
                            // Inside the Nullsoft branch, an asInvoker manifest level adds
                            // /AllUsers in front of the usual switches.
                            if (lsPEContent.Contains("level=\"asInvoker\""))
                            {
                                lsSilent = "/AllUsers /S /NORESTART";
                            }
                            else
                            {
                                lsSilent = "/S /NORESTART";
                            }
                        }
                        if (lsPEContent.Contains("Nullsoft Install System v2.")) { lsSilent = "/S /NORESTART"; }
                        if (lsPEContent.Contains("JR.Inno.Setup")) { lsSilent = "/VERYSILENT /NORESTART"; }

                        if (lsPEContent.Contains("/SILENT")) { lsSilent = "/SILENT /NORESTART"; }

                        if (lsPEContent.Contains("/VERYSILENT")) { lsSilent = "/VERYSILENT /NORESTART"; }

                        if (lsPEContent.Contains("wixburn"))
                        {
                            lsSilent = "/quiet ";
                        }


                    }
                    catch { }

                }

                OriginalSilent = lsSilent;
                writeToLogFile("silent meta is " + lsSilent, false);

            }

        }



        /// <summary>
        /// Builds coVirtualMappingTable, whose rows pair a lookfor path prefix from the extracted
        /// tree with a replace path in the virtual layout. .appv uploads get a single fixed
        /// Root\VFS\ to \ mapping and skip the scan. Other uploads are scanned only while the table
        /// is still empty.
        /// </summary>
        public void ReadMappingTable()
        {

            writeToLogFile("ReadMappingTable: " + csExtractedMainFile, false);
            bool lbJustOne = false;
            if (csUploadedMainFile.ToLower().EndsWith(".appv"))
            {
                DataRow dr;
                dr = coVirtualMappingTable.NewRow();
                dr["lookfor"] = "Root\\VFS\\";
                dr["replace"] = "\\";
                coVirtualMappingTable.Rows.Add(dr);
                lbJustOne = true;
            }
            if (!lbJustOne)
            {
                if (coVirtualMappingTable.Rows.Count == 0)
                {
                    writeToLogFile("mappingtable: " + csExtractedMainFile, false);
                    try
                    {
                        // Every .exe under the extraction folder whose name matches the main file
                        // name, ignoring case, produces a candidate row. Errors during the scan
                        // are swallowed.
                        foreach (string file in Directory.GetFiles(csExtractedPath, "*.exe", SearchOption.AllDirectories))
                        {
                            if (Path.GetFileName(file).ToLower() == Path.GetFileName(csExtractedMainFile).ToLower())
                            {
                                writeToLogFile("found mapping exe " + file, false);

                                DataRow dr;
                                dr = coVirtualMappingTable.NewRow();
                                // lookfor is the main file's folder relative to the extraction
                                // root. For example, root C:\e, file C:\e\app\tool.exe and main
                                // file tool.exe give app\. A file directly in the root leaves an
                                // empty string, which becomes \.
                                string lsRemaining = file.Replace(csExtractedPath + "\\", "");
                                writeToLogFile("lookfor0 is " + lsRemaining, false);
                                string lsLookFor = lsRemaining.Replace(csExtractedMainFile, "");
                                writeToLogFile("lookfor1 is " + lsLookFor, false);
                                if (lsRemaining != "" && lsLookFor == "")
                                {
                                    lsLookFor = "\\";

                                }
                                writeToLogFile("lookfor1 fixed is " + lsLookFor, false);
                                string lsReplace = "";
                                // The replacement comes from the last public-executable row whose
                                // path ends in a backslash plus the main file name. Its folder is
                                // converted to the internal virtual form and a backslash is
                                // appended.
                                foreach (DataRow loRow in coPublicExeTable.Rows)
                                {
                                    if (loRow["path"].ToString().ToLower().EndsWith("\\" + Path.GetFileName(csExtractedMainFile).ToLower()))
                                    {
                                        lsReplace = ConvertRealPathToInternalVirtualPath(Path.GetDirectoryName(loRow["path"].ToString()), coArchitecture.ToString()) + "\\";
                                    }
                                }

                                // A root-level executable with no matching public row maps to a
                                // ProgramFiles[architecture] folder named after the file. For
                                // example, Tool.exe gives ProgramFiles[architecture]\tool\.
                                if (lsLookFor == "\\" && lsReplace == "")
                                {
                                    lsReplace = "ProgramFiles[architecture]\\" + Path.GetFileNameWithoutExtension(csExtractedMainFile).ToLower() + "\\";
                                }
                                dr["lookfor"] = lsLookFor;
                                dr["replace"] = lsReplace;
                                // Rows with an empty lookfor are dropped. Because of the \
                                // substitution above, that happens only when the relative path
                                // itself was empty.
                                if (lsLookFor != "")
                                {
                                    coVirtualMappingTable.Rows.Add(dr);
                                }
                            }
                        }
                    }
                    catch
                    {


                    }
                }
            }
        }

       

        /// <summary>
        /// Rebuilds coApplicationTable from scratch. Executables come first from the ProgId verb
        /// commands, then from shortcut destinations ending in .exe. A path already in the table is
        /// not added again, and every row is labelled with the current Product and ReleaseName.
        /// </summary>
        private void GetApplicationTable()
        {
            coApplicationTable.Rows.Clear();
            foreach (DataRow loRow in coProgIdTable.Rows)
            {
                // GetApplicationFromVerbCommand extracts the executable from a verb command line.
                // An empty result means the ProgId row is skipped.
                string lsPath = GetApplicationFromVerbCommand(loRow["command"].ToString());

                string lsName = Product;
                string lsVersion = ReleaseName;


                if (lsPath != "")
                {
                    if (coApplicationTable.Select("path='" + lsPath + "'").Length == 0)
                    {
                        DataRow loNewRow;

                        loNewRow = coApplicationTable.NewRow();
                        loNewRow["path"] = lsPath;
                        loNewRow["name"] = lsName;
                        loNewRow["version"] = lsVersion;
                        coApplicationTable.Rows.Add(loNewRow);

                    }
                }


            }

            foreach (DataRow loRow in coShortcutTable.Rows)
            {
                string lsPath = loRow["destination"].ToString();

                string lsName = Product;
                string lsVersion = ReleaseName;


                if (lsPath.ToLower().EndsWith(".exe"))
                {
                    if (coApplicationTable.Select("path='" + lsPath + "'").Length == 0)
                    {
                        DataRow loNewRow;

                        loNewRow = coApplicationTable.NewRow();
                        loNewRow["path"] = lsPath;
                        loNewRow["name"] = lsName;
                        loNewRow["version"] = lsVersion;
                        coApplicationTable.Rows.Add(loNewRow);

                    }
                }


            }
        }





        /// <summary>
        /// Prepares the output folder. For .appv uploads it writes install and uninstall PowerShell
        /// scripts and copies the package. For .msix/.appx and bundle uploads it copies the package
        /// unless the target type is appv. It returns true in every case.
        /// </summary>
        public virtual bool GetAdditionalScripts(string lsTargetFolder)
        {
            writeToLogFile("Getting additional scripts", true);
            if (csUploadedMainFile.ToLower().EndsWith(".appv"))
            {
                File.WriteAllText(lsTargetFolder + "\\installappv.ps1", clsNextFastPackageAppV.GetPowershellScript("install"));
                File.WriteAllText(lsTargetFolder + "\\uninstallappv.ps1", clsNextFastPackageAppV.GetPowershellScript("uninstall"));

                writeToLogFile("copy uploadedmainfile " + csUploadedMainFile, false);
                try
                {
                    // File.Copy without the overwrite flag throws if the file already exists. That
                    // error, like any other copy error, is swallowed here.
                    File.Copy(csUploadedMainFile, lsTargetFolder + "\\" + Path.GetFileName(csUploadedMainFile));

                }
                catch { }

            }
            writeToLogFile("what is targettype " + TargetTypeAsString, false);
            if (TargetType != TargetTypeEnum.appv)
            {
                if (csUploadedMainFile.ToLower().EndsWith(".msix") || csUploadedMainFile.ToLower().EndsWith(".appx") ||
                    csUploadedMainFile.ToLower().EndsWith(".appxbundle") || csUploadedMainFile.ToLower().EndsWith(".msixbundle"))
                {


                    writeToLogFile("copy uploadedmainfile " + csUploadedMainFile, false);
                    try
                    {
                        File.Copy(csUploadedMainFile, lsTargetFolder + "\\" + Path.GetFileName(csUploadedMainFile));

                    }
                    catch { }



                }


            }


            return true;
        }




        public void CleanUpAllTemporaryData()
        {
            writeToLogFile("Finalizing package", true);

        }


        /// <summary>
        /// Builds the AppInstaller XML text by concatenating strings. The same version goes on both
        /// the root element and MainPackage, and the publisher comes from certificatePublisher.
        /// Update settings are included only when lsComputerId does not contain the fixed all-ones
        /// GUID string.
        /// </summary>
        public string GetMSIXAppInstaller(string lsName, string lsMSIXName, string lsAbsoluteUri, string lsVersion, string lsArchitecture, string lsComputerId)
        {


            StringBuilder sb = new StringBuilder();


            sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
            sb.AppendLine("<AppInstaller");
            sb.AppendLine("    Uri=\"" + lsAbsoluteUri + "\"");
            sb.AppendLine("\tVersion=\"" + lsVersion + "\"");
            sb.AppendLine("\txmlns=\"http://schemas.microsoft.com/appx/appinstaller/2018\" >");
            sb.AppendLine("");
            sb.AppendLine("\t<MainPackage");
            sb.AppendLine("\t\tUri=\"" + lsMSIXName + "\"");
            sb.AppendLine("\t\tName=\"" + lsName + "\" Publisher=\"" + certificatePublisher + "\" Version=\"" + lsVersion + "\" ProcessorArchitecture=\"" + lsArchitecture + "\" />");
            sb.AppendLine("\t\t");

            if (lsComputerId.Contains("11111111-1111-1111-1111-111111111111") == false)
            {
                sb.AppendLine("\t<UpdateSettings>");
                // HoursBetweenUpdateChecks of 0 makes the update check run on every launch.
                // Together with the background task and ForceUpdateFromAnyVersion, the installed
                // package follows the published version even if that version is lower.
                sb.AppendLine("\t\t<OnLaunch HoursBetweenUpdateChecks=\"0\"/>");
                sb.AppendLine("\t\t<AutomaticBackgroundTask/>");
                sb.AppendLine("\t\t<ForceUpdateFromAnyVersion>true</ForceUpdateFromAnyVersion>");
                sb.AppendLine("\t</UpdateSettings>");
            }
            sb.AppendLine("</AppInstaller>");

            return sb.ToString();

        }


    }

}
