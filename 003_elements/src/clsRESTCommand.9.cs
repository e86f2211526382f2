/*
 * Turns one cached fast-wrapper upload into a zipped deployment package. GeneratePackage first
 * loads a plain clsNextFastPackage from the REST cache only to read its subtype. It then builds
 * the matching subclass, points it at tool and work folders under lsMapPath, and loads the cache
 * into it again. Solution data from the database or a .rootsolution file may replace its parameter
 * table, and the target type can swap the object again for an App-V or MSIX package, with
 * CopyAllProperties carrying state across. The package writes its files and deploy.xml into the
 * finalzip folder, which is zipped before the state goes back to the cache, while
 * IsPathWithinFolder keeps file reads and copies whose names come from cached or database values
 * inside their folders.
 */
using System;
using System.Data;
using Newtonsoft.Json;

namespace elements
{
    public partial class clsRESTCommand
    {

        /// <summary>
        /// Builds the package for one fast-wrapper upload of a client under lsMapPath. All work
        /// folders sit under FentatiaData\clients\&lt;client&gt;\fastwrapper\&lt;id&gt;, and the
        /// result is &lt;id&gt;_&lt;TargetType&gt;.zip in that folder. It always returns an empty
        /// string, and most file steps swallow their own errors, so a missing output shows only in
        /// the log.
        /// </summary>
        public static string GeneratePackage(ref clsDB lcDB, string lsClientId, string lsFastWrapperId, bool lbCleanTempData, string lsMapPath)

        {

            // A plain base package is loaded first only to learn the subtype and the two values
            // kept below; TempPath is the single property set before this load.
            clsNextFastPackage lcRestCommandPackage = new clsNextFastPackage();
            lcRestCommandPackage.TempPath = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\fastwrapper\" + lsFastWrapperId + @"\temp";
            lcRestCommandPackage.LoadFromRestCache();

            // The values logged here come from the base load, before the subtype object exists.
            writeToLogFile("generatepackage targettype " + lcRestCommandPackage.TargetType);
            writeToLogFile("generatepackage seletedtype " + lcRestCommandPackage.SelectedType);
            writeToLogFile("generatepackage subtype " + lcRestCommandPackage.SelectedSubType);
            writeToLogFile("generatepackage uploadtype " + lcRestCommandPackage.UploadType);

            writeToLogFile("generatepackage UploadedMainFile " + lcRestCommandPackage.UploadedMainFile);
            writeToLogFile("generatepackage FamilyId " + lcRestCommandPackage.FamilyId);
            writeToLogFile("generatepackage PublicFamilyId " + lcRestCommandPackage.PublicFamilyId);
            writeToLogFile("generatepackage ImageLogoPath " + lcRestCommandPackage.ImageLogoPath);
            writeToLogFile("generatepackage ImageLogoPathSVG " + lcRestCommandPackage.ImageLogoPathSVG);

            writeToLogFile("generatepackage UninstallKey " + lcRestCommandPackage.UninstallKey);

            writeToLogFile("generatepackage DescriptionDE " + lcRestCommandPackage.DescriptionDE);

            writeToLogFile("generatepackage parameter0 " + lcRestCommandPackage.UploadParameter0);
            writeToLogFile("generatepackage parameter1 " + lcRestCommandPackage.UploadParameter1);
            writeToLogFile("generatepackage parameter2 " + lcRestCommandPackage.UploadParameter2);

            // Both values are kept because the switch below replaces the object. The file name is
            // put back before the second cache load, and the key is the fallback when the final
            // uninstall key is empty.
            string lsUploadedMainFile = lcRestCommandPackage.UploadedMainFile;
            string lsUninstallKey = lcRestCommandPackage.UninstallKey;

            writeToLogFile("selectedsubtype " + lcRestCommandPackage.SelectedSubType);

            // Each listed subtype gets a fresh subclass instance with default state, and its data
            // comes from the second LoadFromRestCache below. A subtype with no case here keeps the
            // already loaded base object, which is then loaded a second time.
            switch (lcRestCommandPackage.SelectedSubType)
            {
                case clsNextFastPackage.SelectedSubTypeEnum.emptylegacy:
                    lcRestCommandPackage = new clsNextFastPackageBasic();
                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.font:
                    lcRestCommandPackage = new clsNextFastPackageFont();
                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.ppkg:
                    lcRestCommandPackage = new clsNextFastPackagePPKG();
                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.portable:
                    lcRestCommandPackage = new clsNextFastPackagePortable();

                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.patching:
                    lcRestCommandPackage = new clsNextFastPackageMSU();
                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.certificate:
                    lcRestCommandPackage = new clsNextFastPackageCertificate();
                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.windowsdriver:
                    lcRestCommandPackage = new clsNextFastPackageWindowsDriver();
                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.pedriver:
                    lcRestCommandPackage = new clsNextFastPackagePEDriver();

                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.psfx:
                    lcRestCommandPackage = new clsNextFastPackagePSFX();
                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.shortcut:
                    lcRestCommandPackage = new clsNextFastPackageShortcut();
                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.chromeextension:
                    lcRestCommandPackage = new clsNextFastPackageChromeExtension();

                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.edgeextension:
                    lcRestCommandPackage = new clsNextFastPackageEdgeExtension();

                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.msstore:
                    lcRestCommandPackage = new clsNextFastPackageMSStore();
                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.winget:

                    // winget becomes a silent package unless the uploaded file ends in .msi after
                    // ToLower, so "Tool.MSI" gives an installer package instead.
                    lcRestCommandPackage = new clsNextFastPackageSilent();
                    writeToLogFile("this is winget");
                    if (lsUploadedMainFile.ToLower().EndsWith(".msi"))
                    {
                        writeToLogFile("this is winget: patching to installer");
                        lcRestCommandPackage = new clsNextFastPackageInstaller();
                    }

                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.patchuninstall:
                    lcRestCommandPackage = new clsNextFastPackagePatchUninstall();

                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.office:
                    lcRestCommandPackage = new clsNextFastPackageOffice();

                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.wlan:
                    lcRestCommandPackage = new clsNextFastPackageWLAN();
                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.vsix:
                    lcRestCommandPackage = new clsNextFastPackageVSIX();
                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.uninstallsoftware:
                    lcRestCommandPackage = new clsNextFastPackageUninstallSoftware();
                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.aiprompt:
                    lcRestCommandPackage = new clsNextFastPackageAIPrompt();
                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.applocker:
                    lcRestCommandPackage = new clsNextFastPackageAppLocker();
                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.appmasking:
                    lcRestCommandPackage = new clsNextFastPackageAppMasking();
                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.macos:
                    lcRestCommandPackage = new clsNextFastPackageMacOS();
                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.macosportable:
                    lcRestCommandPackage = new clsNextFastPackageMacOSPortable();
                    break;
                case clsNextFastPackage.SelectedSubTypeEnum.msstorexp:
                    lcRestCommandPackage = new clsNextFastPackageMSStoreXP();
                    break;
            }

            writeToLogFile("generate: generate");
            // Tool locations are fixed under lsMapPath\content and are set on whichever object the
            // switch chose, before its cache load.
            lcRestCommandPackage.azuresignPath = lsMapPath + @"\content\bin\azuresign\azuresigntool.exe";
            lcRestCommandPackage.gscaperPath = lsMapPath + @"\content\bin\gscraper\GScraperExtract.exe";
            lcRestCommandPackage.sevenzPath = lsMapPath + @"\content\bin\7z\x64\7z.exe";
            lcRestCommandPackage.plutilPath = lsMapPath + @"\content\bin\plutil\plutil.exe";
            lcRestCommandPackage.officePath = lsMapPath + @"\content\bin\office";
            lcRestCommandPackage.appVPath = lsMapPath + @"\content\bin\appv";
            lcRestCommandPackage.appVExternalPath = lsMapPath + @"\content\bin\virtual";
            lcRestCommandPackage.makeAppXPath = lsMapPath + @"\content\bin\windowskits\x64\makeappx.exe";
            lcRestCommandPackage.makePriPath = lsMapPath + @"\content\bin\windowskits\x64\makepri.exe";
            lcRestCommandPackage.signToolPath = lsMapPath + @"\content\bin\windowskits\x64\signtool.exe";
            lcRestCommandPackage.psfPath = lsMapPath + @"\content\bin\psf";
            lcRestCommandPackage.inTuneWinAppUtilPath = lsMapPath + @"\content\bin\intune\IntuneWinAppUtil.exe";
            lcRestCommandPackage.inTuneMacAppUtilPath = lsMapPath + @"\content\bin\intunemacos\IntuneAppUtil.zip";
            lcRestCommandPackage.signToolCertificate = lsMapPath + @"\content\bin\windowskits\x64\package.pfx";
            lcRestCommandPackage.msiTemplate = lsMapPath + @"\content\bin\msi\template.msi";
            lcRestCommandPackage.deliveriesSetupPath = lsMapPath + @"\content\files\deliveries_setup.zip";
            lcRestCommandPackage.deliveriesSetupMacPath = lsMapPath + @"\content\files\deliveries_setup_core.dmg";
            lcRestCommandPackage.deliveriesSetupCorePath = lsMapPath + @"\content\files\deliveries_setup_core.zip";


            lcRestCommandPackage.UploadedPath = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\fastwrapper\" + lsFastWrapperId + @"\upload";
            lcRestCommandPackage.ExtractedPath = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\fastwrapper\" + lsFastWrapperId + @"\original";
            lcRestCommandPackage.ImagePath = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\fastwrapper\" + lsFastWrapperId + @"\image";
            lcRestCommandPackage.TempPath = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\fastwrapper\" + lsFastWrapperId + @"\temp";
            lcRestCommandPackage.FinalPath = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\fastwrapper\" + lsFastWrapperId + @"\final";
            lcRestCommandPackage.FinalZipPath = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\fastwrapper\" + lsFastWrapperId + @"\finalzip";
            lcRestCommandPackage.LogFile = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\fastwrapper\" + lsFastWrapperId + @"\log.xml";
            lcRestCommandPackage.MSStoreDownloader = lsMapPath + @"\content\bin\msstorexml\WingetStoreDownload.exe";
            lcRestCommandPackage.MSStoreXMLPath = lsMapPath + @"\content\msstore.xml";
            lcRestCommandPackage.WinGetXMLPath = lsMapPath + @"\content\winget.xml";

            // UploadedMainFile is restored from the first load before the second one, which fills
            // the chosen subclass with the rest of the cached state.
            lcRestCommandPackage.UploadedMainFile = lsUploadedMainFile;
            lcRestCommandPackage.LoadFromRestCache();

            // FamilyId here is the one just loaded from the cache; when it is empty the path ends
            // in "\solution\\".
            lcRestCommandPackage.AdditionalFilesPath = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\solution\" + lcRestCommandPackage.FamilyId + @"\";



            writeToLogFile("additionalfilespath is " + lcRestCommandPackage.AdditionalFilesPath);

            writeToLogFile("generate: end generate");



            writeToLogFile("additionalfilespath is " + lcRestCommandPackage.AdditionalFilesPath);




            // Counts and values logged from here on come from the second load.
            writeToLogFile("loadfromrestcache configuration has " + lcRestCommandPackage.coConfigurationTable.Rows.Count);

            writeToLogFile("uploadedmainfile is " + lcRestCommandPackage.UploadedMainFile);

            writeToLogFile("nextfastpackage " + lcRestCommandPackage.SelectedSubType);

            writeToLogFile("generatepackagex DescriptionDE " + lcRestCommandPackage.DescriptionDE);


            // Each work folder is created in its own try, so one failure does not stop the others;
            // CreateDirectory leaves an existing folder as it is. UploadedPath is not created
            // here.
            try
            {
                System.IO.Directory.CreateDirectory(lcRestCommandPackage.ExtractedPath);
            }
            catch
            {
            }

            try
            {
                System.IO.Directory.CreateDirectory(lcRestCommandPackage.ImagePath);
            }
            catch
            {
            }


            try
            {
                System.IO.Directory.CreateDirectory(lcRestCommandPackage.TempPath);
            }
            catch
            {
            }

            try
            {
                System.IO.Directory.CreateDirectory(lcRestCommandPackage.FinalPath);
            }
            catch
            {
            }
            try
            {
                System.IO.Directory.CreateDirectory(lcRestCommandPackage.FinalZipPath);
            }
            catch
            {
            }
            DataTable lcAdditionalFiles = new DataTable();
            lcAdditionalFiles.Columns.Add("type", typeof(System.String));
            lcAdditionalFiles.Columns.Add("name", typeof(System.String));
            lcAdditionalFiles.Columns.Add("parameter0", typeof(System.String));
            lcAdditionalFiles.Columns.Add("parameter1", typeof(System.String));


            writeToLogFile("familyid: " + lcRestCommandPackage.FamilyId);
            writeToLogFile("publicfamilyid: " + lcRestCommandPackage.PublicFamilyId);



            // Four upload parameters are appended as rows whose type and name are equal and whose
            // value sits in parameter0, with parameter1 left unset. When a family or public family
            // is found below, the table is replaced by the converted solution table, so these rows
            // remain only if that conversion keeps them.
            DataRow lcRow ;
            lcRow = lcRestCommandPackage.FastWrapperParameterTable.NewRow();

            lcRow["type"] = "uploadparameter0";
            lcRow["name"] = "uploadparameter0";
            lcRow["parameter0"] = lcRestCommandPackage.UploadParameter0;
            lcRestCommandPackage.FastWrapperParameterTable.Rows.Add(lcRow);

            lcRow = lcRestCommandPackage.FastWrapperParameterTable.NewRow();

            lcRow["type"] = "uploadparameter1";
            lcRow["name"] = "uploadparameter1";
            lcRow["parameter0"] = lcRestCommandPackage.UploadParameter1;
            lcRestCommandPackage.FastWrapperParameterTable.Rows.Add(lcRow);

            lcRow = lcRestCommandPackage.FastWrapperParameterTable.NewRow();

            lcRow["type"] = "uploadparameter2";
            lcRow["name"] = "uploadparameter2";
            lcRow["parameter0"] = lcRestCommandPackage.UploadParameter2;
            lcRestCommandPackage.FastWrapperParameterTable.Rows.Add(lcRow);

            lcRow = lcRestCommandPackage.FastWrapperParameterTable.NewRow();

            lcRow["type"] = "uploadparameter3";
            lcRow["name"] = "uploadparameter3";
            lcRow["parameter0"] = lcRestCommandPackage.UploadParameter3;
            lcRestCommandPackage.FastWrapperParameterTable.Rows.Add(lcRow);

            writeToLogFile("familyid " + lcRestCommandPackage.FamilyId);
            writeToLogFile("PublicFamilyId " + lcRestCommandPackage.PublicFamilyId);

            // The release-name placeholder is filled now so the solution branches below see the
            // final key.
            if (lcRestCommandPackage.UninstallKey.Contains("%replacereleasename%"))
            {
                lcRestCommandPackage.UninstallKey = lcRestCommandPackage.UninstallKey.Replace("%replacereleasename%", lcRestCommandPackage.ReleaseName);
            }

            // With no solution at all, a winget upload with a recorded silent command line passes
            // it on as silentinstallparameters. Two Windows Installer SQL steps, both named "99",
            // then remove launch conditions and desktop shortcuts from the MSI tables.
            if (lcRestCommandPackage.FamilyId == "" && lcRestCommandPackage.PublicFamilyId == "")
            {
                if ((lcRestCommandPackage.SelectedSubType == clsNextFastPackage.SelectedSubTypeEnum.winget) && (lcRestCommandPackage.OriginalSilent != ""))
                {
                    lcRow = lcRestCommandPackage.FastWrapperParameterTable.NewRow();
                    lcRow["type"] = "silentinstallparameters";
                    lcRow["name"] = "silentinstallparameters";
                    lcRow["parameter0"] = lcRestCommandPackage.OriginalSilent;


                    lcRestCommandPackage.FastWrapperParameterTable.Rows.Add(lcRow);
                }

                DataRow lcRow2 = lcRestCommandPackage.FastWrapperParameterTable.NewRow();

                lcRow2["type"] = "msistep";
                lcRow2["name"] = "99";
                lcRow2["parameter0"] = "DELETE FROM `LaunchCondition`";
                lcRow2["parameter1"] = "";
                lcRestCommandPackage.FastWrapperParameterTable.Rows.Add(lcRow2);

                DataRow lcRow3 = lcRestCommandPackage.FastWrapperParameterTable.NewRow();

                lcRow3["type"] = "msistep";
                lcRow3["name"] = "99";
                lcRow3["parameter0"] = "DELETE FROM `Shortcut` WHERE `Directory_`='DesktopFolder'";
                lcRow3["parameter1"] = "";
                lcRestCommandPackage.FastWrapperParameterTable.Rows.Add(lcRow3);



            }
            else
            {
                // Single quotes are doubled because both ids are concatenated into SQL string
                // literals; a null client id becomes an empty string first.
                string lsSafeFamilyId = lcRestCommandPackage.FamilyId.Replace("'", "''");
                string lsSafeClientId = (lsClientId ?? "").Replace("'", "''");

                // Four tables are read up front: the family and its meta rows, and every family of
                // the client with their meta rows for ReadAllMetaDataFromSolutionDB.
                DataTable lcFamilyTable = lcDB.GetDataTable("select * from sol_Family where Id='" + lsSafeFamilyId + "'", true);
                DataTable lcFamilyMetaTable = lcDB.GetDataTable("SELECT * FROM sol_Family_Meta join sol_family on sol_family.id=sol_family_meta.familyid where sol_family.id='" + lsSafeFamilyId + "'", true);

                DataTable lcClientFamilyTable = lcDB.GetDataTable("select * from sol_Family where ClientId='" + lsSafeClientId + "'", true);
                DataTable lcClientFamilyMetaTable = lcDB.GetDataTable("SELECT * FROM sol_Family_Meta join sol_family on sol_family.id=sol_family_meta.familyid where sol_family.clientid='" + lsSafeClientId + "'", true);



                if (lcRestCommandPackage.FamilyId != "")
                {
                    // A family row of type msi turns the package into an installer package. State
                    // passes through a temporary base object, and both family ids are set again
                    // from the values saved before the copy. Several msi rows repeat the swap.
                    foreach (DataRow dr in lcFamilyTable.Rows)
                    {
                        if (dr["type"].ToString() == "msi")
                        {
                            writeToLogFile("switching to msi");
                            string lsOldFamilyId = lcRestCommandPackage.FamilyId;
                            string lsOldPublicFamilyId = lcRestCommandPackage.PublicFamilyId;

                            clsNextFastPackage lsOldPackage = new clsNextFastPackage();
                            lsOldPackage.CopyAllProperties(lcRestCommandPackage);

                            lcRestCommandPackage = new clsNextFastPackageInstaller();
                            lcRestCommandPackage.CopyAllProperties(lsOldPackage);
                            lcRestCommandPackage.FamilyId = lsOldFamilyId;
                            lcRestCommandPackage.PublicFamilyId = lsOldPublicFamilyId;
                        }
                    }

                    // The id is escaped again from the current FamilyId before the msisteps and
                    // files queries.
                    lsSafeFamilyId = lcRestCommandPackage.FamilyId.Replace("'", "''");
                    // The parameter table becomes the conversion of the family, its meta rows, its
                    // MSI steps and its files; the client-wide metadata for this family is read
                    // after that.
                    lcRestCommandPackage.FastWrapperParameterTable = lcRestCommandPackage.ConvertSolutionFileToFastWrapperTable(lcFamilyTable, lcFamilyMetaTable, lcDB.GetDataTable("select * from sol_msisteps where familyid='" + lsSafeFamilyId + "'", true), lcDB.GetDataTable("select * from sol_files where familyid='" + lsSafeFamilyId + "'", true));
                    lcRestCommandPackage.ReadAllMetaDataFromSolutionDB(lcClientFamilyTable, lcClientFamilyMetaTable, lcRestCommandPackage.FamilyId);





                    writeToLogFile("reading all metadata from solutiondb (" + lcRestCommandPackage.FamilyId + ")");

                    writeToLogFile("now uninstallkey is " + lcRestCommandPackage.UninstallKey);

                    writeToLogFile("lonextfastpackage:" + lcRestCommandPackage.FastWrapperParameterTable.Rows.Count);

                    foreach (DataRow dr in lcRestCommandPackage.FastWrapperParameterTable.Rows)
                    {
                        writeToLogFile("lonextfastpackage parametertable: " + dr["type"].ToString() + " name: " + dr["name"].ToString() + " parameter0: " + dr["parameter0"].ToString() + " parameter1: " + dr["parameter1"].ToString());
                    }

                    writeToLogFile("getting additional files " + lcRestCommandPackage.AdditionalFilesPath);



                }


                // A public family is read from <PublicFamilyId>.rootsolution in the publicsolution
                // work folder. If a family id was also set, this result replaces the table built
                // from the database.
                if (lcRestCommandPackage.PublicFamilyId != "")
                {
                    try
                    {
                        string lsPublicSolutionFolder = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\fastwrapper\" + lsFastWrapperId + @"\publicsolution";
                        string lsRootSolutionFile = lsPublicSolutionFolder + @"\" + lcRestCommandPackage.PublicFamilyId + ".rootsolution";
                        writeToLogFile("looking for " + lsRootSolutionFile);
                        // An id that climbs out of the folder is skipped: "..\x" resolves to
                        // x.rootsolution in the fast-wrapper id folder, outside publicsolution.
                        if (IsPathWithinFolder(lsRootSolutionFile, lsPublicSolutionFolder) && System.IO.File.Exists(lsRootSolutionFile))
                        {
                            writeToLogFile("found rootsolution");

                            DataSet lcDataSet = new DataSet();

                            // A ReadXml failure is only logged, and the code goes on with whatever
                            // tables were read, possibly none.
                            try
                            {
                                lcDataSet.ReadXml(lsRootSolutionFile);
                            }
                            catch (System.Exception ex)
                            {
                                writeToLogFile("error " + ex.Message);
                            }
                            writeToLogFile("rootsolution tables " + lcDataSet.Tables.Count);


                            // The DataSet table indexer returns null for a missing name instead of
                            // throwing, so any of these four can reach the converter as null.
                            DataTable lcP1 = lcDataSet.Tables["family"];
                            DataTable lcP2 = lcDataSet.Tables["familymeta"];
                            DataTable lcP3 = new DataTable();

                            try
                            {
                                lcP3 = lcDataSet.Tables["msisteps"];

                            }
                            catch { }

                            DataTable lcP4 = new DataTable();

                            try
                            {
                                lcP4 = lcDataSet.Tables["files"];

                            }
                            catch { }



                            lcRestCommandPackage.FastWrapperParameterTable = lcRestCommandPackage.ConvertSolutionFileToFastWrapperTable(lcP1, lcP2, lcP3, lcP4);
                        }

                    }
                    catch
                    {
                    }
                }

            }


            // The final folders and any earlier zip are removed before building, so files from an
            // earlier run of the same id do not end up in the new archive. FinalPath, created
            // above, is emptied this way.
            try
            {
                System.IO.Directory.Delete(lcRestCommandPackage.FinalPath, true);
            }
            catch
            {
            }


            try
            {
                System.IO.Directory.CreateDirectory(lcRestCommandPackage.FinalPath);
            }
            catch
            {
            }

            try
            {
                System.IO.Directory.Delete(lcRestCommandPackage.FinalZipPath, true);
            }
            catch
            {
            }

            try
            {
                System.IO.Directory.CreateDirectory(lcRestCommandPackage.FinalZipPath);
            }
            catch
            {
            }

            try
            {
                // The zip name joins the id and the TargetType enum name, so id w9 with target msi
                // gives w9_msi.zip in the id folder; the same name is built again when zipping.
                System.IO.File.Delete(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\fastwrapper\" + lsFastWrapperId + @"\" + lsFastWrapperId + "_" + lcRestCommandPackage.TargetType + ".zip");
            }
            catch
            {
            }

            writeToLogFile("getting additional files " + lcRestCommandPackage.AdditionalFilesPath);

            // Solution files of the family are stored under their id in the solution folder and
            // copied into finalzip under their name. A row with id 7 and name readme.txt copies
            // ...\solution\<family>\7 to finalzip\readme.txt, overwriting. A path that leaves its
            // folder is skipped, and a failing copy skips only that row.
            DataTable lcAdditionals = lcDB.GetDataTable("select * from sol_Files where familyid='" + lcRestCommandPackage.FamilyId.Replace("'", "''") + "'", true);

            foreach (DataRow ar in lcAdditionals.Rows)
            {
                writeToLogFile("name is " + ar["name"]);

                try
                {
                    string lsSolutionFolder = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\solution\" + lcRestCommandPackage.FamilyId + @"\";
                    string lsSourceFile = lsSolutionFolder + ar["id"].ToString();
                    string lsTargetFile = lcRestCommandPackage.FinalZipPath + "\\" + ar["name"].ToString();
                    if (IsPathWithinFolder(lsSourceFile, lsSolutionFolder) && IsPathWithinFolder(lsTargetFile, lcRestCommandPackage.FinalZipPath))
                    {
                        System.IO.File.Copy(lsSourceFile, lsTargetFile, true);
                    }
                }
                catch
                {
                }

            }

            writeToLogFile("releasename: " + lcRestCommandPackage.ReleaseName);
            writeToLogFile("TargetType: " + lcRestCommandPackage.TargetType);






            // Only legacy, msi, appv and msix set an output name; any other target type passes an
            // empty name to SaveToFile.
            string lsOutputFileName = "";

            switch (lcRestCommandPackage.TargetType)
            {
                case clsNextFastPackage.TargetTypeEnum.legacy:
                case clsNextFastPackage.TargetTypeEnum.msi:

                    // legacy and msi both write a transform named setup.mst.
                    lsOutputFileName = lcRestCommandPackage.FinalZipPath + @"\setup.mst";
                    break;
                case clsNextFastPackage.TargetTypeEnum.appv:

                    // App-V output needs the App-V subclass, so the state is copied into a new
                    // instance, and a new braced upper-case GUID becomes both the uninstall key
                    // and the forced key.
                    clsNextFastPackage lsOldAppVPackage = lcRestCommandPackage;
                    lcRestCommandPackage = new clsNextFastPackageAppV();
                    lcRestCommandPackage.CopyAllProperties(lsOldAppVPackage);

                    lcRestCommandPackage.UninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                    lcRestCommandPackage.ForceUninstallKey = lcRestCommandPackage.UninstallKey;

                    DataTable lcAdditionalAppVx = new DataTable();

                    lcAdditionalAppVx.Columns.Add("path", typeof(System.String));
                    lcAdditionalAppVx.Columns.Add("name", typeof(System.String));
                    lcAdditionalAppVx.Columns.Add("version", typeof(System.String));


                    DataRow lcRowx;

                    lcRowx = lcAdditionalAppVx.NewRow();


                    // One application row points at the main exe in the x86 install folder for x86
                    // and in the x64 folder for every other architecture, named after Product with
                    // ReleaseName as version. It is used only when no application rows were
                    // loaded.
                    if (lcRestCommandPackage.Architecture == clsNextFastPackage.ArchitectureType.x86)
                    {
                        lcRowx["path"] = lcRestCommandPackage.MainInstallFolderx86 + "\\" +lcRestCommandPackage.MainInstallExe;
                    }
                    else
                    {
                        lcRowx["path"] = lcRestCommandPackage.MainInstallFolderx64 + "\\" +lcRestCommandPackage.MainInstallExe;
                        
                    }
                    
                    
                    lcRowx["name"] = lcRestCommandPackage.Product;
                    lcRowx["version"] = lcRestCommandPackage.ReleaseName;

                    lcAdditionalAppVx.Rows.Add(lcRowx);

                    if (lcRestCommandPackage.ApplicationTable.Rows.Count == 0)
                    {
                        lcRestCommandPackage.ApplicationTable = lcAdditionalAppVx;
                    }


                    // A GUID in the file name gives each run's App-V file a distinct name.
                    lsOutputFileName = lcRestCommandPackage.FinalZipPath + @"\output" + Guid.NewGuid().ToString() + ".appv";

                    break;

                case clsNextFastPackage.TargetTypeEnum.msix:


                    writeToLogFile("now converting to msix");
                    writeToLogFile("original softwareid is " + lcRestCommandPackage.OriginalSoftwareId);


                    // MSIX output swaps to the MSIX subclass the same way, with a fresh uninstall
                    // key.
                    clsNextFastPackage lsOldPackage = lcRestCommandPackage;
                    lcRestCommandPackage = new clsNextFastPackageMSIX();

                    lcRestCommandPackage.CopyAllProperties(lsOldPackage);

                    lcRestCommandPackage.UninstallKey = "{" + Guid.NewGuid().ToString().ToUpper() + "}";
                    lcRestCommandPackage.ForceUninstallKey = lcRestCommandPackage.UninstallKey;

                    // The name is <GUID>-<Architecture>-MUI-<ReleaseName>.msix. A non-empty
                    // OriginalSoftwareId takes the GUID's place, so id tool, x64 and release 2.1
                    // give tool-x64-MUI-2.1.msix.
                    lsOutputFileName = lcRestCommandPackage.FinalZipPath + @"\" + Guid.NewGuid().ToString().ToUpper() + "-" + lcRestCommandPackage.Architecture + "-MUI-" + lcRestCommandPackage.ReleaseName + ".msix";

                    if (lcRestCommandPackage.OriginalSoftwareId != "")
                    {
                        lsOutputFileName = lcRestCommandPackage.FinalZipPath + @"\" + lcRestCommandPackage.OriginalSoftwareId + "-" + lcRestCommandPackage.Architecture + "-MUI-" + lcRestCommandPackage.ReleaseName + ".msix";
                        
                    }

                    writeToLogFile("output file is" + lsOutputFileName);



                    break;
            }


            writeToLogFile("CopyAllFilesFromUploadedToFinalZip  ");

            // These run on the object left after every swap, with all paths set above.
            lcRestCommandPackage.CopyAllFilesFromUploadedToFinalZip();
            lcRestCommandPackage.UpdateDeliveriesSetupFiles();

            // One GUID prefixes every logo copy, so the main image and each size share a name
            // stem, such as <guid>_main.png and <guid>_64.png.
            string lsImageLogoGuid = Guid.NewGuid().ToString();


            if (lcRestCommandPackage.ImageLogoPath != "")
            {
                try
                {
                    System.IO.File.Copy(lcRestCommandPackage.ImageLogoPath, lcRestCommandPackage.FinalZipPath + @"\" + lsImageLogoGuid + "_main.png", true);
                }
                catch
                {
                }

                try
                {
                    // Each size is found by replacing "_main" in the logo path, so logo_main.png
                    // leads to logo_256.png. If the path has no "_main", the main image itself is
                    // copied under every size name. A missing size only skips that copy.
                    System.IO.File.Copy(lcRestCommandPackage.ImageLogoPath.Replace("_main", "_256"), lcRestCommandPackage.FinalZipPath + @"\" + lsImageLogoGuid + "_256.png", true);
                }
                catch
                {
                }
                try
                {
                    System.IO.File.Copy(lcRestCommandPackage.ImageLogoPath.Replace("_main", "_128"), lcRestCommandPackage.FinalZipPath + @"\" + lsImageLogoGuid + "_128.png", true);
                }
                catch
                {
                }
                try
                {
                    System.IO.File.Copy(lcRestCommandPackage.ImageLogoPath.Replace("_main", "_64"), lcRestCommandPackage.FinalZipPath + @"\" + lsImageLogoGuid + "_64.png", true);
                }
                catch
                {
                }
                try
                {
                    System.IO.File.Copy(lcRestCommandPackage.ImageLogoPath.Replace("_main", "_48"), lcRestCommandPackage.FinalZipPath + @"\" + lsImageLogoGuid + "_48.png", true);
                }
                catch
                {
                }
                try
                {
                    System.IO.File.Copy(lcRestCommandPackage.ImageLogoPath.Replace("_main", "_32"), lcRestCommandPackage.FinalZipPath + @"\" + lsImageLogoGuid + "_32.png", true);
                }
                catch
                {
                }
                try
                {
                    System.IO.File.Copy(lcRestCommandPackage.ImageLogoPath.Replace("_main", "_16"), lcRestCommandPackage.FinalZipPath + @"\" + lsImageLogoGuid + "_16.png", true);
                }
                catch
                {
                }






            }

            // Unlike the PNG copies, this one has no try, so a failing SVG copy ends
            // GeneratePackage with an exception before any package is saved.
            if (lcRestCommandPackage.ImageLogoPathSVG != "")
            {
                System.IO.File.Copy(lcRestCommandPackage.ImageLogoPathSVG, lcRestCommandPackage.FinalZipPath + @"\" + lsImageLogoGuid + ".svg", true);
            }



            /*====================================================================================================
             *  WE NOW CREATE THE ACTUAL SOFTWARE PACKAGES
             * ====================================================================================================
             */


            try
            {
                // SaveToFile gets an empty DataTable as its second argument. A failure is only
                // logged, and the build goes on to deploy.xml.
                lcRestCommandPackage.SaveToFile(lsOutputFileName, new DataTable());
            }
            catch (Exception ex)
            {
                writeToLogFile("error while saving to " + lsOutputFileName + ex.Message);
            }

            writeToLogFile("saving1 to " + lsOutputFileName);

            try
            {
                // The scripts that the deploy.xml runs (installppkg.ps1, installmsix.ps1, ...) are
                // written next to it; a failure is only logged, as for SaveToFile.
                lcRestCommandPackage.GetAdditionalScripts(lcRestCommandPackage.FinalZipPath);
            }
            catch (Exception ex)
            {
                writeToLogFile("error while getting additional scripts " + ex.Message);
            }


            writeToLogFile("creating xml " + lcRestCommandPackage.ReleaseName);

            

            foreach (DataRow dr in lcRestCommandPackage.FastWrapperParameterTable.Rows)
            {
                writeToLogFile("lonextfastpackagex parametertable: " + dr["type"].ToString() + " name: " + dr["name"].ToString() + " parameter0: " + dr["parameter0"].ToString() + " parameter1: " + dr["parameter1"].ToString());
            }

            // An empty key falls back to the one from the first cache load; App-V and MSIX targets
            // always have a new GUID key by now.
            if (lcRestCommandPackage.UninstallKey == "")
            {
                lcRestCommandPackage.UninstallKey = lsUninstallKey;
            }

            writeToLogFile("creating xml x uninstall " + lcRestCommandPackage.UninstallKey);

            // The placeholder is replaced again because a fallback key, or a key set after the
            // first replacement, may still hold it.
            lcRestCommandPackage.UninstallKey = lcRestCommandPackage.UninstallKey.Replace("%replacereleasename%", lcRestCommandPackage.ReleaseName);


            // Each of the three %resolveversion blocks cuts the token from just after its first %
            // to one character before the next %, puts % signs around it, and replaces that text
            // with what clsString.ResolveVersionDetect returns for it and ReleaseName.
            if (lcRestCommandPackage.UninstallKey.Contains("%resolveversion"))
            {

                string lsOriginalDetect = "";
                try
                {
                    lsOriginalDetect = lcRestCommandPackage.UninstallKey.Substring(lcRestCommandPackage.UninstallKey.IndexOf("%resolveversion") + 1);
                    lsOriginalDetect = lsOriginalDetect.Substring(0, lsOriginalDetect.IndexOf("%") - 1);
                    lsOriginalDetect = "%" + lsOriginalDetect + "%";
                }
                catch
                {

                }
                


                lcRestCommandPackage.UninstallKey = lcRestCommandPackage.UninstallKey.Replace(lsOriginalDetect,  clsString.ResolveVersionDetect(lsOriginalDetect, lcRestCommandPackage.ReleaseName ));
            }


            // The install folders are resolved only here, after the App-V application row and
            // SaveToFile have used them, so only later steps see the resolved value.
            if (lcRestCommandPackage.MainInstallFolderx86.Contains("%resolveversion"))
            {

                string lsOriginalDetect = "";
                try
                {
                    lsOriginalDetect = lcRestCommandPackage.MainInstallFolderx86.Substring(lcRestCommandPackage.MainInstallFolderx86.IndexOf("%resolveversion") + 1);
                    lsOriginalDetect = lsOriginalDetect.Substring(0, lsOriginalDetect.IndexOf("%") - 1);
                    lsOriginalDetect = "%" + lsOriginalDetect + "%";
                }
                catch
                {

                }



                lcRestCommandPackage.MainInstallFolderx86 = lcRestCommandPackage.MainInstallFolderx86.Replace(lsOriginalDetect, clsString.ResolveVersionDetect(lsOriginalDetect, lcRestCommandPackage.ReleaseName));
            }


            if (lcRestCommandPackage.MainInstallFolderx64.Contains("%resolveversion"))
            {

                string lsOriginalDetect = "";
                try
                {
                    lsOriginalDetect = lcRestCommandPackage.MainInstallFolderx64.Substring(lcRestCommandPackage.MainInstallFolderx64.IndexOf("%resolveversion") + 1);
                    lsOriginalDetect = lsOriginalDetect.Substring(0, lsOriginalDetect.IndexOf("%") - 1);
                    lsOriginalDetect = "%" + lsOriginalDetect + "%";
                }
                catch
                {

                }



                lcRestCommandPackage.MainInstallFolderx64 = lcRestCommandPackage.MainInstallFolderx64.Replace(lsOriginalDetect, clsString.ResolveVersionDetect(lsOriginalDetect, lcRestCommandPackage.ReleaseName));
            }




            writeToLogFile("configurationtable has " + lcRestCommandPackage.coConfigurationTable.Rows.Count);

            // DeployAsString is logged after CreateDeployXML, and the file gets BeautifyXML's
            // result.
            lcRestCommandPackage.CreateDeployXML();
            writeToLogFile("creating xml x " + lcRestCommandPackage.DeployAsString);
            string lsOutput = lcRestCommandPackage.BeautifyXML();


            writeToLogFile("deployxml is " + lsOutput, true);

            try
            {
                // The old file is removed first. WriteAllText with Encoding.UTF8 puts a byte order
                // mark ahead of the XML, and a failing write is swallowed, so a missing deploy.xml
                // shows only in the archive.
                System.IO.File.Delete(lcRestCommandPackage.FinalZipPath + @"\deploy.xml");

            }
            catch
            {
            }
            try
            {
                System.IO.File.WriteAllText(lcRestCommandPackage.FinalZipPath + @"\deploy.xml", lsOutput, System.Text.Encoding.UTF8);
            }
            catch
            {
            }


            try
            {
                // Only the top level of the image folder is scanned, and the last .png and .svg in
                // enumeration order become the logo paths. This runs after deploy.xml is written,
                // so it affects SaveImages, the logo.png copy and the saved cache.
                string[] files = System.IO.Directory.GetFiles(lcRestCommandPackage.ImagePath, "*.*", System.IO.SearchOption.TopDirectoryOnly);
                foreach (string lsFile in files)
                {

                    if (lsFile.ToLower().EndsWith(".png"))
                    {
                        lcRestCommandPackage.ImageLogoPath = lsFile;
                    }

                    if (lsFile.ToLower().EndsWith(".svg"))
                    {
                        lcRestCommandPackage.ImageLogoPathSVG = lsFile;
                    }

                }
            }
            catch
            {
            }

            try
            {
                // Images are saved into finalzip, and the logo is kept as logo.png in the original
                // folder, only when the chosen PNG exists.
                if (System.IO.File.Exists(lcRestCommandPackage.ImageLogoPath))
                {
                    lcRestCommandPackage.SaveImages(lsFastWrapperId, lcRestCommandPackage.FinalZipPath);
                    System.IO.File.Copy(lcRestCommandPackage.ImageLogoPath, lcRestCommandPackage.ExtractedPath + @"\logo.png", true);
                }

            }
            catch
            {
            }

            try
            {
                // Cleanup runs only when the caller asks, and before the zip is built from
                // finalzip.
                if (lbCleanTempData)
                {
                    lcRestCommandPackage.CleanUpAllTemporaryData();
                }
            }
            catch
            {
            }

            writeToLogFile("now zipping " + lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\fastwrapper\" + lsFastWrapperId + @"\" + lsFastWrapperId + "_" + lcRestCommandPackage.TargetType + ".zip");

            // The archive holds finalzip's contents at its root, stored without compression.
            // Zipping is outside any try, so a failure here throws out of the method and the cache
            // is not saved.
            Ionic.Zip.ZipFile lcZip;
            lcZip = new Ionic.Zip.ZipFile(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\fastwrapper\" + lsFastWrapperId + @"\" + lsFastWrapperId + "_" + lcRestCommandPackage.TargetType + ".zip");
            lcZip.CompressionLevel = Ionic.Zlib.CompressionLevel.None;
            lcZip.AddDirectory(lcRestCommandPackage.FinalZipPath, "");
            lcZip.Save();




            // The package state, as changed above, goes back to the REST cache only after the zip
            // is saved.
            lcRestCommandPackage.SaveToRestCache();

            return "";
        }

        /// <summary>
        /// Called before reading the .rootsolution file and before each solution file copy. With
        /// folder C:\d\solution\F1, the path C:\d\solution\F1\..\F2\a resolves to
        /// C:\d\solution\F2\a and fails, while C:\d\solution\F1\a passes.
        /// </summary>
        private static bool IsPathWithinFolder(string lsPath, string lsFolder)
        {
            // Both paths are made absolute, and the folder gets exactly one trailing separator of
            // the platform, so ".." segments are resolved first. A sibling such as "solution2" does
            // not match the folder "solution". The check ignores case.
            string lsFullFolder = System.IO.Path.GetFullPath(lsFolder).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
            string lsFullPath = System.IO.Path.GetFullPath(lsPath);
            return lsFullPath.StartsWith(lsFullFolder, StringComparison.OrdinalIgnoreCase);
        }


    }
    
    
    
}
