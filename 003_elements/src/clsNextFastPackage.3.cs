/*
 * Reads offline registry hive files into flat tables, manages the package's deploy XML document,
 * and drives several external tools: an archive extractor, the packaging tool at
 * inTuneWinAppUtilPath and an image converter. Package properties are saved to
 * TempPath\restcache.xml by SaveToRestCache and read back by LoadFromRestCache. Both use a
 * "restcache" table of name/value rows plus an optional "configuration" table, and the key names
 * written by one are the names matched by the other. Nearly every step swallows its own
 * exceptions, so callers get no error signal beyond what writeToLogFile records.
 */
using Newtonsoft.Json;
using OffregLib;
using System.IO;
using System.IO.Compression;
using System.Data;
using System.Xml;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using ZetaLongPaths;
using Microsoft.Win32;
using System.Text;
using TracesAndDeliveries;
using System.Windows.Forms;

namespace elements {
    public partial class clsNextFastPackage {

        /// <summary>
        /// Opens the hive file, collects every value of every key through readRegKeys, then copies
        /// each entry into a row with the string columns path, name, value and type. The hive is
        /// disposed before the rows are built, which works because the list already holds only
        /// strings. An empty hive yields the four columns and no rows, and a failure in Open is not
        /// caught here.
        /// </summary>
        private static DataTable readregistryfile (string lsRegistryFile) {
            // Holds anonymous objects with path, name, value and kind; dynamic lets the loop below
            // read those properties by name.
            var keyList = new List<dynamic>();
            DataTable loFile = new DataTable();

            loFile.Columns.Add("path", typeof(string));
            loFile.Columns.Add("name", typeof(string));
            loFile.Columns.Add("value", typeof(string));
            loFile.Columns.Add("type", typeof(string));

            // The using block closes the hive handle even if the recursive walk throws part way.
            using (OffregLib.OffregHive offreg = OffregLib.OffregHive.Open(lsRegistryFile))
            {
                readRegKeys(offreg.Root, keyList);
            }

            foreach (var tst in keyList) {
                var newRow = loFile.NewRow();
                newRow["path"] = tst.path;
                newRow["name"] = tst.name;
                newRow["value"] = tst.value;
                // The "type" column is filled from the kind property, which holds the RegValueType
                // name as text.
                newRow["type"] = tst.kind;
                loFile.Rows.Add(newRow);
            }

            return loFile;
        }
        /// <summary>
        /// Depth-first walk: each key's values are appended before its subkeys are visited, so a
        /// parent's entries always come before its children's. Each entry records key.FullName as
        /// its path and stores both value and kind as strings.
        /// </summary>
        public static void readRegKeys(OffregKey key, List<dynamic> keyList) {
            foreach (var valueName in key.GetValueNames())
            {
                // Declared dynamic so a byte array can be swapped for its decoded string in place.
                dynamic value = key.GetValue(valueName);
                RegValueType valueKind = key.GetValueKind(valueName);

                // A byte array's ToString returns its type name "System.Byte[]", so this catches
                // binary values and reinterprets them as UTF-16LE text, e.g. bytes 48 00 69 00
                // become "Hi". If the cast or decoding throws, value keeps its old content and its
                // ToString is stored. A string value that literally reads "System.Byte[]" also
                // enters here and simply fails the cast.
                if (value.ToString()=="System.Byte[]") {
                    try {
                        value = System.Text.Encoding.Unicode.GetString((byte[])key.GetValue(valueName));

                    } catch
                    {
                    }
                }

                // One entry per value name, including the key's default value; everything is
                // flattened to strings so later searches can compare text.
                keyList.Add(new {
                    path= key.FullName,
                    name= valueName,
                    value = value.ToString(),
                    kind= valueKind.ToString()
                });
            }

            foreach (var subkeyName in key.GetSubKeyNames())
            {
                var subKey = key.OpenSubKey(subkeyName);
                readRegKeys(subKey, keyList);
            }
        }
        /// <summary>
        /// Uses reflection on the first element's runtime type to find the property named by
        /// property, then keeps the entries whose value contains search, ignoring case. Every
        /// element must share that type, which holds for lists built by readRegKeys. An empty list
        /// throws at keyList[0], and an unknown property name leaves objProperty null so the
        /// predicate throws. Example: property "name", search "display" matches "DisplayName" and
        /// "DisplayVersion".
        /// </summary>
        public static List<dynamic> findRegKeys(List<dynamic> keyList, string property, string search) {
            dynamic objProperty = keyList[0].GetType().GetProperty(property);
            return keyList.FindAll(tst => (((string)objProperty.GetValue(tst)).ToLower().Contains(search.ToLower())));
        }
        /// <summary>
        /// Loads a deploy XML text into the package's deploy document.
        /// </summary>
        public void LoadXML(string lsXML)
        {
            // Replaces the whole content of coDeploy; malformed XML throws to the caller.
            coDeploy.LoadXml(lsXML);
        }

        /// <summary>
        /// Plain wrapper over coTargetType; LoadFromRestCache resets it to legacy.
        /// </summary>
        public virtual TargetTypeEnum TargetType {
            get { return coTargetType; }
            set { coTargetType = value; }
        }

        /// <summary>
        /// Returns the document's outer XML cut just after the first "&lt;/deploy&gt;", dropping
        /// anything that follows. Example: "&lt;deploy&gt;&lt;a/&gt;&lt;/deploy&gt;&lt;!--x--&gt;"
        /// becomes "&lt;deploy&gt;&lt;a/&gt;&lt;/deploy&gt;". If coDeploy is null the first step
        /// fails and "" is returned, because Substring(0, -1) then throws and is ignored. If there
        /// is no closing tag, such as with a self-closing &lt;deploy/&gt;, the full outer XML is
        /// returned unchanged.
        /// </summary>
        public string DeployAsString {
            get {
                string lsDeploy = "";

                try {
                    lsDeploy = coDeploy.OuterXml;
                } catch {
                }

                try {
                    lsDeploy = lsDeploy.Substring(0, lsDeploy.IndexOf("</deploy>")) + "</deploy>";
                } catch {
                }
                return lsDeploy;
            }
        }
        /// <summary>
        /// Hands out the same XmlDocument instance, so edits made through it show up in
        /// DeployAsString. The setter swaps the reference that LoadXML and DeployAsString use from
        /// then on.
        /// </summary>
        public XmlDocument Deploy {
            get { return coDeploy; }
            set {
                coDeploy = value;
            }
        }
        /// <summary>
        /// Acts only when the path is non-empty and names an existing file. It empties
        /// csFinalZipPath by deleting it recursively and recreating it, then runs the program at
        /// cs7zPath with "x" for extraction that keeps folders, "-o" for the output folder and "-y"
        /// to answer yes to prompts. The caller cannot tell success from failure, because every
        /// error is ignored.
        /// </summary>
        public virtual void ExtractZipFileReadOnly(string lsZipFileReadOnly) {
            if ((lsZipFileReadOnly != "") && ZlpIOHelper.FileExists(lsZipFileReadOnly)) {
                try {
                    // A failed delete, for example when the folder does not exist yet, is ignored
                    // so that a first run still proceeds.
                    ZlpIOHelper.DeleteDirectory(csFinalZipPath, true);
                }
                catch { };
                try {
                    ZlpIOHelper.CreateDirectory(csFinalZipPath);
                }
                catch { };
                try {
                    writeToLogFile("Extracting " + Path.GetFileName(lsZipFileReadOnly), false);

                    Process process = new Process();
                    process.StartInfo.FileName = cs7zPath;
                    process.StartInfo.Arguments = "x \"" + lsZipFileReadOnly + "\" -o\"" + csFinalZipPath + "\" -y";
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.Start();

                    // Reading the redirected output until it ends keeps the pipe drained so the
                    // child does not stall on a full buffer. The method returns once the stream
                    // closes and does not check the exit code.
                    while (!process.StandardOutput.EndOfStream)
                    {
                        try {
                            var line = process.StandardOutput.ReadLine();
                            // Only lines containing a backslash are logged, by their file-name
                            // part; e.g. "folder\setup.msi" logs "Extracting setup.msi".
                            if (line.Contains("\\")) {
                                writeToLogFile("Extracting " + Path.GetFileName(line.Trim()), false);
                            }
                        }
                        catch { }
                    }
                } catch {
                }
                
            }
        }
        /// <summary>
        /// Reads TempPath\restcache.xml into a DataSet whose schema is inferred from the file. The
        /// "restcache" table supplies name/value rows that are mapped onto properties, and a
        /// "configuration" table replaces coConfigurationTable. A missing or unreadable file is
        /// swallowed, leaving the properties as they were.
        /// </summary>
        public void LoadFromRestCache() {
            writeToLogFile("loadfromrestcache " + this.TempPath + "\\restcache.xml", false);

            try {
                DataSet loSet = new DataSet();
                loSet.ReadXml(this.TempPath + "\\restcache.xml");


                foreach (DataTable loTable in loSet.Tables) {
                    if (loTable.TableName == "restcache") {


                        foreach (DataRow loRow in loTable.Rows) {
                            // Unknown names are ignored, and if a name appears twice the later row
                            // wins. Several properties are set through their AsString setters
                            // because the cache holds only text.
                            switch (loRow["name"].ToString()) {
                                case "Manufacturer":
                                    Manufacturer = loRow["value"].ToString();
                                    break;
                                case "Product":
                                    Product = loRow["value"].ToString();
                                    break;
                                case "Version":
                                    Version = loRow["value"].ToString();
                                    break;
                                case "ReleaseName":
                                    ReleaseName = loRow["value"].ToString();
                                    break;
                                case "Architecture":
                                    ArchitectureAsString = loRow["value"].ToString();
                                    break;
                                case "Languages":
                                    Languages = loRow["value"].ToString();
                                    break;
                                case "OriginalSilent":
                                    OriginalSilent = loRow["value"].ToString();
                                    break;
                                case "UninstallKey":
                                    UninstallKey = loRow["value"].ToString();
                                    break;
                                case "ForceUninstallKey":
                                    ForceUninstallKey = loRow["value"].ToString();
                                    break;
                                case "SelectedType":
                                    SelectedTypeAsString = loRow["value"].ToString();
                                    break;
                                case "SelectedSubType":
                                    SelectedSubTypeAsString = loRow["value"].ToString();
                                    break;
                                case "MSStoreType":
                                    MSStoreType = loRow["value"].ToString();
                                    break;
                                case "ManifestAppName":
                                    ManifestAppName = loRow["value"].ToString();
                                    break;
                                case "ManifestPublisher":
                                    ManifestPublisher = loRow["value"].ToString();
                                    break;
                                case "MSStoreDisplayName":
                                // Both spellings map to the same property; SaveToRestCache writes
                                // the "MSStoreDisplayname" form.
                                case "MSStoreDisplayname":
                                    MSStoreDisplayname = loRow["value"].ToString();
                                    break;
                                case "MSStoreScope":
                                    MSStoreScope = loRow["value"].ToString();
                                    break;
                                case "UploadParameter0":
                                    UploadParameter0 = loRow["value"].ToString();
                                    break;
                                case "UploadParameter1":
                                    UploadParameter1 = loRow["value"].ToString();
                                    break;
                                case "UploadParameter2":
                                    UploadParameter2 = loRow["value"].ToString();
                                    break;
                                case "UploadParameter3":
                                    UploadParameter3 = loRow["value"].ToString();
                                    break;
                                case "UploadParameter4":
                                    UploadParameter4 = loRow["value"].ToString();
                                    break;

                                // "Value" still resolves to the "value" column, because DataRow
                                // lookup by name falls back to a case-insensitive match when there
                                // is no exact one.
                                case "MainInstallFolderx86":
                                    MainInstallFolderx86 = loRow["Value"].ToString();
                                    break;
                                case "MainInstallFolderx64":
                                    MainInstallFolderx64 = loRow["Value"].ToString();
                                    break;
                                case "MainInstallExe":
                                    MainInstallExe = loRow["Value"].ToString();
                                    break;
                                case "DescriptionEN":
                                    DescriptionEN = loRow["Value"].ToString();
                                    break;
                                case "DescriptionDE":
                                    DescriptionDE = loRow["Value"].ToString();
                                    break;
                                case "DescriptionFR":
                                    DescriptionFR = loRow["Value"].ToString();
                                    break;
                                case "DescriptionIT":
                                    DescriptionIT = loRow["Value"].ToString();
                                    break;
                                case "DescriptionES":
                                    DescriptionES = loRow["Value"].ToString();
                                    break;

                                case "UploadedMainFile":
                                    UploadedMainFile = loRow["value"].ToString();
                                    break;
                                case "UploadType":
                                    UploadTypeAsString = loRow["value"].ToString();
                                    break;
                                case "ImageLogoPathSVG":
                                    ImageLogoPathSVG = loRow["value"].ToString();
                                    break;
                                case "FamilyId":
                                    FamilyId = loRow["value"].ToString();
                                    break;
                                case "PublicFamilyId":
                                    PublicFamilyId = loRow["value"].ToString();
                                    break;
                                case "ImageLogoPath":
                                    ImageLogoPath = loRow["value"].ToString();
                                    break;
                            }
                        }
                    }

                    if (loTable.TableName == "configuration") {
                        // Copy gives an independent table, schema included, that outlives loSet
                        // and replaces any earlier configuration table.
                        coConfigurationTable = loTable.Copy();
                        try {
                            // Adding a column that already exists throws a duplicate-name error,
                            // which is ignored, so the table always ends with type and parameter
                            // columns.
                            coConfigurationTable.Columns.Add("type", typeof(string));
                        }
                        catch { };
                        try {
                            coConfigurationTable.Columns.Add("parameter", typeof(string));
                        }
                        catch { };
                    }

                }

                
            } catch {

            }

            

            // These assignments run after the try block, so they apply even when the cache is
            // missing, and they come after any cache values.
            SelectedType = SelectedTypeEnum.package;
            TargetType = TargetTypeEnum.legacy;
        }
        /// <summary>
        /// Writes one name/value row per package property, then saves them and any configuration
        /// rows as XML in TempPath. coConfigurationTable must not be null, since the first line
        /// dereferences it.
        /// </summary>
        public void SaveToRestCache() {
            // The table name becomes the XML element name that LoadFromRestCache looks for.
            coConfigurationTable.TableName = "configuration";

            writeToLogFile("savetorestcache " + coConfigurationTable.Columns.Count.ToString(), false);
            writeToLogFile("savetorestcache " + coConfigurationTable.Rows.Count.ToString(), false);

            DataTable loRestSet = new DataTable();
            loRestSet.TableName = "restcache";
            loRestSet.Columns.Add("name", typeof(string));
            loRestSet.Columns.Add("value", typeof(string));

            DataRow loNewRow;

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "Manufacturer";
            loNewRow["value"] = Manufacturer;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "Product";
            loNewRow["value"] = Product;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "Version";
            loNewRow["value"] = Version;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "ReleaseName";
            loNewRow["value"] = ReleaseName;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "Architecture";
            loNewRow["value"] = Architecture;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "Languages";
            loNewRow["value"] = Languages;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "SelectedType";
            // Enum values are stored by name; LoadFromRestCache feeds them back through
            // SelectedTypeAsString and SelectedSubTypeAsString.
            loNewRow["value"] = SelectedType.ToString();
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "SelectedSubType";
            loNewRow["value"] = SelectedSubType.ToString();
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "UploadType";
            loNewRow["value"] = UploadTypeAsString.ToString();
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "OriginalSilent";
            loNewRow["value"] = OriginalSilent;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "UninstallKey";
            loNewRow["value"] = UninstallKey;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "ForceUninstallKey";
            loNewRow["value"] = ForceUninstallKey;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "MSStoreType";
            loNewRow["value"] = MSStoreType;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "ManifestAppName";
            loNewRow["value"] = ManifestAppName;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "ManifestPublisher";
            loNewRow["value"] = ManifestPublisher;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "MSStoreDisplayname";
            loNewRow["value"] = MSStoreDisplayname;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "MSStoreScope";
            loNewRow["value"] = MSStoreScope;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "UploadParameter0";
            loNewRow["value"] = UploadParameter0;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "UploadParameter1";
            loNewRow["value"] = UploadParameter1;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "UploadParameter2";
            loNewRow["value"] = UploadParameter2;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "UploadParameter3";
            loNewRow["value"] = UploadParameter3;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "UploadParameter4";
            loNewRow["value"] = UploadParameter4;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "MainInstallFolderx86";
            loNewRow["value"] = MainInstallFolderx86;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "MainInstallFolderx64";
            loNewRow["value"] = MainInstallFolderx64;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "MainInstallExe";
            loNewRow["value"] = MainInstallExe;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "DescriptionEN";
            loNewRow["value"] = DescriptionEN;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "DescriptionDE";
            loNewRow["value"] = DescriptionDE;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "DescriptionFR";
            loNewRow["value"] = DescriptionFR;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "DescriptionIT";
            loNewRow["value"] = DescriptionIT;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "DescriptionES";
            loNewRow["value"] = DescriptionES;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "UploadedMainFile";
            loNewRow["value"] = UploadedMainFile;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "FamilyId";
            loNewRow["value"] = FamilyId;
            loRestSet.Rows.Add(loNewRow);
            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "PublicFamilyId";
            loNewRow["value"] = PublicFamilyId;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "ImageLogoPath";
            loNewRow["value"] = ImageLogoPath;
            loRestSet.Rows.Add(loNewRow);

            loNewRow = loRestSet.NewRow();
            loNewRow["name"] = "ImageLogoPathSVG";
            loNewRow["value"] = ImageLogoPathSVG;
            loRestSet.Rows.Add(loNewRow);

            // The old file is removed first, and any delete failure is ignored.
            try {
                File.Delete(TempPath + "\\restcache.xml");
            } catch { };

            DataSet loSet = new DataSet();
            // A DataTable can belong to only one DataSet, so copies are added instead of the live
            // tables.
            loSet.Tables.Add(loRestSet.Copy());

            // An empty configuration table is left out, and a later load then keeps whatever
            // coConfigurationTable held before.
            if (coConfigurationTable.Rows.Count > 0) { 
                loSet.Tables.Add(coConfigurationTable.Copy());
            }

            // WriteXml(string) writes data without a schema, so on reading back every value is
            // inferred as text.
            loSet.WriteXml(TempPath + "\\restcache.xml");

        }
        /// <summary>
        /// Runs only if the tool exists. It first removes any o: drive mapping, then maps o: to
        /// csDeployPath with subst so the tool can be given short o: paths. The tool gets -c for
        /// the source folder, -s for deliveries_setup.exe and -o for the output folder. The mapping
        /// is removed again at the end. It always returns true and checks no exit codes.
        /// </summary>
        public virtual Boolean SaveToIntuneFile() {
            writeToLogFile("savetointunefile", false);

            writeToLogFile("looking for " + inTuneWinAppUtilPath, false);
            if (File.Exists(inTuneWinAppUtilPath)) {

                writeToLogFile("substitute to o: " + csDeployPath, false);
                ProcessStartInfo subst = new ProcessStartInfo("subst.exe");
                subst.Arguments = "/D o:";

                writeToLogFile("running subst.exe " + subst.Arguments, false);
                Process.Start(subst).WaitForExit();

                ProcessStartInfo substTarget = new ProcessStartInfo("subst.exe");
                substTarget.Arguments = "o: \"" + this.csDeployPath + "\"";
                writeToLogFile("running subst.exe " + substTarget.Arguments, false);
                Process.Start(substTarget).WaitForExit();

                // Falls back to full csDeployPath paths when the setup file is not visible through
                // o:, for example if the mapping did not take.
                if (File.Exists("o:\\deliveries_setup.exe")) {
                    writeToLogFile("running " + inTuneWinAppUtilPath, false);
                    ProcessStartInfo loApp = new ProcessStartInfo(inTuneWinAppUtilPath);
                    loApp.WorkingDirectory = "o:";
                    loApp.Arguments = "-c \"o:\" -s \"o:\\deliveries_setup.exe\" -o \"o:\"";

                    writeToLogFile("running " + inTuneWinAppUtilPath, false);
                    writeToLogFile("running " + loApp.Arguments, false);
                    Process.Start(loApp).WaitForExit();
                } else {
                    writeToLogFile("running " + inTuneWinAppUtilPath, false);
                    ProcessStartInfo loApp = new ProcessStartInfo(inTuneWinAppUtilPath);
                    loApp.WorkingDirectory = csDeployPath;
                    loApp.Arguments = "-c \"" + this.csDeployPath + "\" -s \"" + this.csDeployPath + "\\deliveries_setup.exe\" -o \"" + this.csDeployPath + "\"";

                    writeToLogFile("running " + inTuneWinAppUtilPath, false);
                    writeToLogFile("running " + loApp.Arguments, false);
                    Process.Start(loApp).WaitForExit();
                }

                // Reuses the "/D o:" start info to remove the mapping made above.
                Process.Start(subst).WaitForExit();
            }

            return true;
        }
        /// <summary>
        /// Renders the file in csImageLogoPathSVG (a field, not a parameter) to lsTargetFile using
        /// the program at lsExePath, and does nothing if that program is missing. The arguments
        /// rasterize at density 768 on a transparent background, fit the image into 4000x4000 and
        /// pad it centred to that square, then force the exact target size with "!" and sharpen.
        /// Example: 256 and 256 give "-resize 256x256!". Because the image is first padded to a
        /// square, a square target keeps the proportions, while a non-square one stretches it.
        /// </summary>
        private void ConvertSVGtoPNG(int liWidth, int liHeight, string lsTargetFile, string lsExePath) {
            writeToLogFile("convertsvgtopng ", false);

            if (File.Exists(lsExePath)) {
                try {

                    string lsArguments = "-background none -density 768 \"" + csImageLogoPathSVG + "\" -alpha on -filter Lanczos -resize 4000x4000 -gravity center -extent 4000x4000 -resize " + liWidth.ToString() + "x" + liHeight.ToString() + "! -unsharp 0x1 \"" + lsTargetFile + "\"";

                    Process lpProcess = new Process {
                        StartInfo = {
                        FileName = lsExePath,
                        Arguments = lsArguments,
                        WindowStyle = ProcessWindowStyle.Hidden,
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                      }
                    };

                    writeToLogFile("convertsvgtopng running " + lsExePath, false);
                    writeToLogFile("convertsvgtopng args " + lsArguments, false);

                    lpProcess.Start();
                    lpProcess.WaitForExit();

                    writeToLogFile("convertsvgtopng done saving " + lsTargetFile, false);
                } catch (Exception ex) {
                    // Only failures to start or wait are caught and logged; the converter's own
                    // exit code is not checked.
                    writeToLogFile("convertsvgtopng error " + ex.ToString(), false);
                }
            }

        }
    }
}
