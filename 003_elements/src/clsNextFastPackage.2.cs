/*
 * Turns a package's metadata into one export table and into names built from that metadata. The
 * ConfigurationTable getter copies the stored configuration rows and then adds one typed row for
 * each entry of the virtual mapping, shortcut, ProgId, context menu, extension, verb, application
 * and capability tables, all in a shared type/name/value/parameter layout. CopyAllProperties
 * carries metadata, paths, tool settings, tables and upload parameters over from another package.
 * The three Resolve/Replace methods read naming options from a parameter table and fill package
 * values into placeholder templates or fixed schemes. ResolveDownloadName delegates custom
 * templates to ReplaceAllNamingVariables.
 */
using System;
using System.Linq;
using System.Data;
using System.Windows.Forms;

namespace elements
{
    public partial class clsNextFastPackage
    {
        // Table with metadata -------------------------------------------------------
        public DataTable ConfigurationTable
        {
            // Each get builds a new table from scratch. Callers that read it in a loop, such as
            // ResolveLogName and ResolveDownloadName, pay for the full rebuild every time. Rows
            // they add to the returned table never reach the backing configuration table.
            get
            {
                // Clone copies only the column schema, not the rows. This keeps the rows added
                // below out of coConfigurationTable. Every later step writes the columns "type",
                // "name", "value" and "parameter", so the stored configuration schema must contain
                // them.
                DataTable loExcelConfigurationTable = coConfigurationTable.Clone();

                // The outer try keeps the getter from throwing when the configuration table itself
                // cannot be enumerated. In that case the result holds only the rows appended by
                // the later blocks.
                try
                {
                    // A DataRow belongs to exactly one table, and Rows.Add rejects a row that is
                    // owned by another table. For that reason each source row is rebuilt with
                    // NewRow and copied value by value.
                    foreach (System.Data.DataRow loConfigurationRow in coConfigurationTable.Rows)
                    {
                        // The per-row try skips only the row that fails and lets the loop continue
                        // with the next one. The outer try covers a failure of the enumeration
                        // itself.
                        try
                        {
                            System.Data.DataRow loNewRow = loExcelConfigurationTable.NewRow();
                            // The loop walks the clone's columns, which match the source's columns
                            // by construction, so each name lookup on loConfigurationRow finds its
                            // column.
                            foreach (System.Data.DataColumn loColumn in loExcelConfigurationTable.Columns)
                            {
                                loNewRow[loColumn.ColumnName] = loConfigurationRow[loColumn.ColumnName];
                            }
                            loExcelConfigurationTable.Rows.Add(loNewRow);
                        }
                        catch
                        {

                        }
                    }
                }
                catch
                {

                }

                // Virtual mappings are merged only conditionally. All the raw tables below are
                // appended without any comparable check.
                try
                {
                    // Select uses DataTable expression syntax, and the brackets quote the column
                    // name type. The literal matches the string that
                    // MetaDataType.virtualmappingitem.ToString() produces below. Rows written by
                    // this getter are therefore recognised if they reach the backing table again.
                    System.Data.DataRow[] lof_VirtualMapping = loExcelConfigurationTable.Select("[type]='virtualmappingitem'");
                    // If the configuration already carries any virtualmappingitem row, the whole
                    // mapping table is left out. This prevents listing the same mappings twice.
                    if (lof_VirtualMapping.Length == 0)
                    {
                        try
                        {
                            foreach (System.Data.DataRow loConfigurationRow in this.coVirtualMappingTable.Rows)
                            {
                                // A DBNull field gives "" from ToString, so mapping rows whose
                                // lookfor is null are skipped just like rows where it is empty.
                                if (loConfigurationRow["lookfor"].ToString() != "")
                                {
                                    try
                                    {
                                        System.Data.DataRow loNewRow = loExcelConfigurationTable.NewRow();
                                        // Enum ToString yields the member name, so the type column
                                        // holds the bare identifier with no namespace or number.
                                        loNewRow["type"] = clsNextFastPackage.MetaDataType.virtualmappingitem.ToString();
                                        // Every mapping row gets the fixed name "folder". The
                                        // search text goes into value and the replacement goes
                                        // into parameter, so a reader splits the two by column,
                                        // not by name.
                                        loNewRow["name"] = "folder";
                                        loNewRow["value"] = loConfigurationRow["lookfor"].ToString();
                                        loNewRow["parameter"] = loConfigurationRow["replace"].ToString();
                                        loExcelConfigurationTable.Rows.Add(loNewRow);
                                    }
                                    catch
                                    {

                                    }
                                }
                            }
                        }
                        catch
                        {

                        }
                    }
                }
                catch
                {

                }

                try
                {

                    // Shortcut mapping: path becomes name, destination becomes value and arguments
                    // becomes parameter. A shortcut with no arguments gives an empty parameter,
                    // because DBNull and "" both turn into "".
                    foreach (System.Data.DataRow loShortcutRow in coShortcutTable.Rows)
                    {
                        // As in each raw block, a row whose source columns are missing or whose
                        // values don't fit the schema is dropped alone. The rows added before it
                        // stay in the result.
                        try
                        {
                            System.Data.DataRow loNewRow = loExcelConfigurationTable.NewRow();
                            loNewRow["type"] = clsNextFastPackage.MetaDataType.rawshortcut.ToString();
                            loNewRow["name"] = loShortcutRow["path"].ToString();
                            loNewRow["value"] = loShortcutRow["destination"].ToString();
                            loNewRow["parameter"] = loShortcutRow["arguments"].ToString();
                            loExcelConfigurationTable.Rows.Add(loNewRow);
                        }
                        catch
                        {

                        }
                    }
                }
                catch
                {

                }

                try
                {

                    // ProgId rows keep the ProgId as name and the description as value.
                    foreach (System.Data.DataRow loProgIdRow in coProgIdTable.Rows)
                    {
                        try
                        {
                            System.Data.DataRow loNewRow = loExcelConfigurationTable.NewRow();
                            loNewRow["type"] = clsNextFastPackage.MetaDataType.rawprogid.ToString();
                            loNewRow["name"] = loProgIdRow["progid"].ToString();
                            loNewRow["value"] = loProgIdRow["description"].ToString();
                            // Two source fields share one column, joined by "|". For example,
                            // command "tool.exe %1" and icon "tool.exe,0" become "tool.exe
                            // %1|tool.exe,0". A missing icon leaves a trailing "|".
                            loNewRow["parameter"] = loProgIdRow["command"].ToString() + "|" + loProgIdRow["icon"].ToString();
                            loExcelConfigurationTable.Rows.Add(loNewRow);
                        }
                        catch
                        {

                        }
                    }
                }
                catch
                {

                }

                try
                {

                    // Context menu rows use displayname as name and classid as value.
                    foreach (System.Data.DataRow loContextMenuRow in coContextMenuTable.Rows)
                    {
                        try
                        {
                            System.Data.DataRow loNewRow = loExcelConfigurationTable.NewRow();
                            loNewRow["type"] = clsNextFastPackage.MetaDataType.rawcontextmenu.ToString();
                            loNewRow["name"] = loContextMenuRow["displayname"].ToString();
                            loNewRow["value"] = loContextMenuRow["classid"].ToString();
                            // Path and itemtype are packed like the ProgId parameter, as
                            // path|itemtype. For example, path "*\shell" with itemtype "file"
                            // gives "*\shell|file".
                            loNewRow["parameter"] = loContextMenuRow["path"].ToString() + "|" + loContextMenuRow["itemtype"].ToString();
                            loExcelConfigurationTable.Rows.Add(loNewRow);
                        }
                        catch
                        {

                        }
                    }
                }
                catch
                {

                }

                try
                {

                    // Extension rows map extension to name and the owning progid to value.
                    foreach (System.Data.DataRow loExtensionRow in coExtensionTable.Rows)
                    {
                        try
                        {
                            System.Data.DataRow loNewRow = loExcelConfigurationTable.NewRow();
                            loNewRow["type"] = clsNextFastPackage.MetaDataType.rawextension.ToString();
                            loNewRow["name"] = loExtensionRow["extension"].ToString();
                            loNewRow["value"] = loExtensionRow["progid"].ToString();
                            // Extensions have no third field, so parameter is set to "" rather
                            // than left as DBNull.
                            loNewRow["parameter"] = "";
                            loExcelConfigurationTable.Rows.Add(loNewRow);
                        }
                        catch
                        {

                        }
                    }
                }
                catch
                {

                }

                try
                {

                    // Verb rows use the verb as name, its progid as value and its command as
                    // parameter.
                    foreach (System.Data.DataRow loVerbRow in coVerbTable.Rows)
                    {
                        try
                        {
                            System.Data.DataRow loNewRow = loExcelConfigurationTable.NewRow();
                            loNewRow["type"] = clsNextFastPackage.MetaDataType.rawverb.ToString();
                            loNewRow["name"] = loVerbRow["verb"].ToString();
                            loNewRow["value"] = loVerbRow["progid"].ToString();
                            loNewRow["parameter"] = loVerbRow["command"].ToString();
                            loExcelConfigurationTable.Rows.Add(loNewRow);
                        }
                        catch
                        {

                        }
                    }
                }
                catch
                {

                }

                try
                {

                    // The application's path goes into name and its name goes into value. This
                    // crossing is what any reader of rawapplication rows must expect.
                    foreach (System.Data.DataRow loApplicationRow in coApplicationTable.Rows)
                    {
                        try
                        {
                            System.Data.DataRow loNewRow = loExcelConfigurationTable.NewRow();
                            loNewRow["type"] = clsNextFastPackage.MetaDataType.rawapplication.ToString();
                            loNewRow["name"] = loApplicationRow["path"].ToString();
                            loNewRow["value"] = loApplicationRow["name"].ToString();
                            loNewRow["parameter"] = loApplicationRow["version"].ToString();
                            loExcelConfigurationTable.Rows.Add(loNewRow);
                        }
                        catch
                        {

                        }
                    }
                }
                catch
                {

                }

                try
                {

                    // Capability rows carry only the capability text. Value and parameter are
                    // empty strings.
                    foreach (System.Data.DataRow capRow in coCapabilitiesTable.Rows)
                    {
                        try
                        {
                            System.Data.DataRow loNewRow = loExcelConfigurationTable.NewRow();
                            loNewRow["type"] = clsNextFastPackage.MetaDataType.rawcapability.ToString();
                            loNewRow["name"] = capRow["capability"].ToString();
                            loNewRow["value"] = "";
                            loNewRow["parameter"] = "";
                            loExcelConfigurationTable.Rows.Add(loNewRow);
                        }
                        catch
                        {

                        }
                    }
                }
                catch
                {

                }

                // Row order in the result: the copied configuration rows, then the mappings (only
                // when none were present), then shortcuts, ProgIds, context menus, extensions,
                // verbs, applications and capabilities.
                return loExcelConfigurationTable;
            }
            set
            {
                // The setter stores the passed table object itself as the backing table. Any row
                // edits the caller makes to it afterwards show up in the next get.
                this.coConfigurationTable = value;
            }
        }

        /// <summary>
        /// Copies the other package's state onto this one group by group: descriptive metadata,
        /// working paths, final paths, the metadata tables, tool and certificate settings, and
        /// upload parameters. A numbered log line follows each group.
        /// </summary>
        public void CopyAllProperties(clsNextFastPackage loOriginalPackage)
        {
            // The scalar groups have no try around them. If an accessor throws there, the method
            // stops, and the last numbered log line shows which group finished.
            writeToLogFile("copy properties", false);

            // copy metadata
            this.Manufacturer = loOriginalPackage.Manufacturer;
            // Scalars are assigned one by one in a fixed order. A property added to the class is
            // only carried over if a line for it is added here.
            this.Product = loOriginalPackage.Product;
            this.Version = loOriginalPackage.Version;
            this.ReleaseName = loOriginalPackage.ReleaseName;
            this.Architecture = loOriginalPackage.Architecture;
            this.Languages = loOriginalPackage.Languages;
            this.ReleaseComment = loOriginalPackage.ReleaseComment;
            this.OriginalSoftwareId = loOriginalPackage.OriginalSoftwareId;
            this.UninstallKey = loOriginalPackage.UninstallKey;
            this.DescriptionEN = loOriginalPackage.DescriptionEN;
            this.DescriptionDE = loOriginalPackage.DescriptionDE;
            this.DescriptionFR = loOriginalPackage.DescriptionFR;
            this.DescriptionIT = loOriginalPackage.DescriptionIT;
            this.DescriptionES = loOriginalPackage.DescriptionES;
            this.MainInstallExe = loOriginalPackage.MainInstallExe;
            this.MainInstallFolderx86 = loOriginalPackage.MainInstallFolderx86;
            this.MainInstallFolderx64 = loOriginalPackage.MainInstallFolderx64;
            this.ManifestAppName= loOriginalPackage.ManifestAppName;
            this.ManifestPublisher = loOriginalPackage.ManifestPublisher;
            this.MSStoreXMLPath = loOriginalPackage.MSStoreXMLPath;
            this.MSStoreType = loOriginalPackage.MSStoreType;
            this.MSStoreScope = loOriginalPackage.MSStoreScope;
            this.MSStoreDisplayname = loOriginalPackage.MSStoreDisplayname;
            this.ImageLogoPath = loOriginalPackage.ImageLogoPath;
            this.ImageLogoPathSVG = loOriginalPackage.ImageLogoPathSVG;
            this.OriginalCopyright = loOriginalPackage.OriginalCopyright;
            this.OriginalDescription = loOriginalPackage.OriginalDescription;
            this.OriginalManufacturer = loOriginalPackage.OriginalManufacturer;
            this.OriginalProduct = loOriginalPackage.OriginalProduct;
            this.OriginalSilent = loOriginalPackage.OriginalSilent;
            this.OriginalVersion = loOriginalPackage.OriginalVersion;
            this.OriginalUpgradeCode = loOriginalPackage.OriginalUpgradeCode;
            this.OriginalProductCode = loOriginalPackage.OriginalProductCode;
            this.OriginalSignature = loOriginalPackage.OriginalSignature;
            writeToLogFile("done copying properties 1", false);

            // copy other properties

            this.TargetType = loOriginalPackage.TargetType;
            // TargetType, UploadType and NextFastPackageType are copied along with the extraction,
            // temp, image and upload locations. A copy therefore points at the same working
            // folders as its source.
            this.UploadType = loOriginalPackage.UploadType;
            this.NextFastPackageType = loOriginalPackage.NextFastPackageType;
            this.AdditionalFilesPath = loOriginalPackage.AdditionalFilesPath;
            this.ExtractedPath = loOriginalPackage.ExtractedPath;
            this.ExtractedMainFile = loOriginalPackage.ExtractedMainFile;
            this.TempPath = loOriginalPackage.TempPath;
            this.ImagePath = loOriginalPackage.ImagePath;
            this.UploadedPath = loOriginalPackage.UploadedPath;
            this.UploadedMainFile = loOriginalPackage.UploadedMainFile;
            writeToLogFile("done copying properties 2", false);

            // copy final paths
            this.FinalPath = loOriginalPackage.FinalPath;
            // FinalPath, FinalZipPath and DeployPath are copied after the working paths, so the
            // copy shares the same output locations.
            this.FinalZipPath = loOriginalPackage.FinalZipPath;
            this.DeployPath = loOriginalPackage.DeployPath;
            writeToLogFile("done copying properties 2a", false);

            // copy all metadata tables
            try
            {
                // Each table assignment has its own try. A getter or setter that throws for one
                // table skips only that table and does not stop the rest.
                this.VirtualMappingTable = loOriginalPackage.VirtualMappingTable;
            }
            catch
            {

            }

            // The remaining tables follow the same pattern, one guarded assignment each, ending
            // with FastWrapperParameterTable.
            try
            {
                this.ExtensionTable = loOriginalPackage.ExtensionTable;
            }
            catch
            {

            }

            try
            {
                this.VerbTable = loOriginalPackage.VerbTable;
            }
            catch
            {

            }

            try
            {
                this.PublicExeTable = loOriginalPackage.PublicExeTable;
            }
            catch
            {

            }

            try
            {
                this.ProgIdTable = loOriginalPackage.ProgIdTable;
            }
            catch
            {

            }

            try
            {
                this.ContextMenuTable = loOriginalPackage.ContextMenuTable;
            }
            catch
            {

            }

            try
            {
                this.ClassTable = loOriginalPackage.ClassTable;
            }
            catch
            {

            }

            try
            {
                this.ShortcutTable = loOriginalPackage.ShortcutTable;
            }
            catch
            {

            }

            try
            {
                this.CapabilitiesTable = loOriginalPackage.CapabilitiesTable;
            }
            catch
            {

            }

            try
            {
                this.FastWrapperParameterTable = loOriginalPackage.FastWrapperParameterTable;
            }
            catch
            {

            }
            writeToLogFile("done copying properties 3", false);

            // copy all exe paths
            this.azuresignPath = loOriginalPackage.azuresignPath;
            // The tool, template and certificate fields are copied unguarded, one assignment per
            // field.
            this.csgscaperPath = loOriginalPackage.gscaperPath;
            this.MSStoreXMLPath = loOriginalPackage.MSStoreXMLPath;
            this.MSStoreDownloader = loOriginalPackage.MSStoreDownloader;
            this.sevenzPath = loOriginalPackage.sevenzPath;
            this.plutilPath = loOriginalPackage.plutilPath;
            this.officePath = loOriginalPackage.officePath;
            this.psfPath = loOriginalPackage.psfPath;
            this.appVPath = loOriginalPackage.appVPath;
            this.appVExternalPath = loOriginalPackage.appVExternalPath;
            this.deliveriesSetupPath = loOriginalPackage.deliveriesSetupPath;
            this.deliveriesSetupCorePath = loOriginalPackage.deliveriesSetupCorePath;
            this.signToolCertificate = loOriginalPackage.signToolCertificate;
            this.certificatePublisher = loOriginalPackage.certificatePublisher;
            this.certificateKVC = loOriginalPackage.certificateKVC;
            this.certificateKVI = loOriginalPackage.certificateKVI;
            this.certificateKVS = loOriginalPackage.certificateKVS;
            this.certificateKVT = loOriginalPackage.certificateKVT;
            this.certificateKVU = loOriginalPackage.certificateKVU;
            this.msiTemplate = loOriginalPackage.msiTemplate;
            this.signToolPath = loOriginalPackage.signToolPath;
            this.inTuneWinAppUtilPath = loOriginalPackage.inTuneWinAppUtilPath;
            this.inTuneMacAppUtilPath = loOriginalPackage.inTuneMacAppUtilPath;
            this.makeAppXPath = loOriginalPackage.makeAppXPath;
            this.makePriPath = loOriginalPackage.makePriPath;
            this.deployTemplatePath = loOriginalPackage.deployTemplatePath;
            writeToLogFile("done copying properties 4", false);

            // copy all upload parameters
            this.UploadParameter0 = loOriginalPackage.UploadParameter0;
            // UploadParameter0 through UploadParameter4 are copied in index order.
            this.UploadParameter1 = loOriginalPackage.UploadParameter1;
            this.UploadParameter2 = loOriginalPackage.UploadParameter2;
            this.UploadParameter3 = loOriginalPackage.UploadParameter3;
            this.UploadParameter4 = loOriginalPackage.UploadParameter4;
            // LogFile changes here, after every progress message except the last has already been
            // written.
            this.LogFile = loOriginalPackage.LogFile;

            writeToLogFile("done copying properties", false);
        }

        /// <summary>
        /// Builds a log name by filling placeholders in lsNewValue, in both [Name] and %Name% form,
        /// from package properties and parameter options. Only "remove" changes how spaces are
        /// treated inside Manufacturer, Product and Version. In the default mode, "underscore",
        /// spaces anywhere in the result become underscores at the end.
        /// </summary>
        public string ResolveLogName(string lsNewValue, DataTable loParameterTable)
        {
            // The default "00" is a custom numeric format that pads to at least two digits. An
            // internal id of 7 becomes "07", and 123 stays "123".
            string shopinternalidpattern = "00";
            string lsBlankSpaces = "";
            string statusdate8yyyymmdd = "";

            // A null parameter table, or one without a custom or name column, throws inside this
            // try. All three options then keep their defaults.
            try
            {
                // Only rows whose custom column isn't "true" are considered. When a name repeats,
                // the last matching row wins, because each case simply overwrites the value.
                foreach (System.Data.DataRow parameterItem in loParameterTable.Select("custom<>'true'"))
                {
                    switch (parameterItem["name"].ToString())
                    {
                        case "shopinternalidpattern":
                            shopinternalidpattern = parameterItem["value"].ToString();
                            break;
                        case "shopblankspaces":
                            lsBlankSpaces = parameterItem["value"].ToString();
                            break;
                        case "statusdate8yyyymmdd":
                            statusdate8yyyymmdd = parameterItem["value"].ToString();
                            break;
                    }
                }
            }
            catch
            {

            }

            if (statusdate8yyyymmdd == "")
            {
                // Without a statusdate8yyyymmdd parameter, [StatusDate8yyyyMMdd] falls back to the
                // current local date in the same eight-digit form as [yyyyMMdd].
                statusdate8yyyymmdd = DateTime.Now.ToString("yyyyMMdd");
            }

            try
            {
                // Reading ConfigurationTable runs the whole getter above for this loop.
                foreach (System.Data.DataRow parameterItem in this.ConfigurationTable.Rows)
                {
                    if (parameterItem["name"].ToString() == "versiondetect")
                    {
                        string lsVersionDetect = parameterItem["value"].ToString();
                    }
                }
            }
            catch
            {

            }

            // The internal id defaults to 1. An empty InternalId skips parsing. Text such as "A1",
            // or a number outside the Int32 range, makes Convert.ToInt32 throw, and 1 is kept.
            int liInternalId = 1;
            if (InternalId != "")
            {
                try
                {
                    liInternalId = Convert.ToInt32(InternalId);
                }
                catch
                {

                }
            }

            string lsInternalId = liInternalId.ToString();
            try
            {
                // If the pattern is not a valid format string, ToString throws and the plain
                // decimal text from the line above is used. With the pattern "0000" and InternalId
                // "42", the result is "0042".
                lsInternalId = liInternalId.ToString(shopinternalidpattern);
            }
            catch
            {

            }
            if (lsBlankSpaces == "")
            {
                // An absent or empty shopblankspaces is treated as "underscore", which enables the
                // final replacement of every space.
                lsBlankSpaces = "underscore";
            }

            // The three values are converted to underscores first in every mode. Only "remove"
            // replaces them below. With "space", Manufacturer "Big Co" still becomes "Big_Co",
            // while spaces in the template text itself stay.
            string myProduct = Product.Replace(" ", "_");
            string myManufacturer = Manufacturer.Replace(" ", "_");
            string myVersion = Version.Replace(" ", "_");

            if (lsBlankSpaces == "remove")
            {
                myProduct = Product.Replace(" ", "");
                myManufacturer = Manufacturer.Replace(" ", "");
                myVersion = Version.Replace(" ", "");
            }

            writeToLogFile("ResolveLogName " + lsNewValue, false);
            writeToLogFile("ResolveLogName " + statusdate8yyyymmdd, false);

            // String.Replace is ordinal and case-sensitive, so "[product]" is not filled. The
            // closing bracket keeps "[Product]" from matching inside "[ProductName]".
            // [ProductCode] and [UninstallKey] both receive UninstallKey.
            lsNewValue = lsNewValue.Replace("[Manufacturer]", myManufacturer);
            lsNewValue = lsNewValue.Replace("[Product]", myProduct);
            lsNewValue = lsNewValue.Replace("[ProductName]", myProduct);
            lsNewValue = lsNewValue.Replace("[Version]", myVersion);
            // ReleaseName, UninstallKey, architecture and language are inserted without space
            // handling. Only the final underscore pass touches their spaces.
            lsNewValue = lsNewValue.Replace("[ReleaseName]", ReleaseName);
            lsNewValue = lsNewValue.Replace("[UninstallKey]", UninstallKey);
            lsNewValue = lsNewValue.Replace("[Architecture]", ArchitectureAsString);
            lsNewValue = lsNewValue.Replace("[Language]", RealLanguages3);
            lsNewValue = lsNewValue.Replace("[ProductCode]", UninstallKey);
            lsNewValue = lsNewValue.Replace("[Internal]", lsInternalId);
            // [yyyyMMdd] is always today's date. [StatusDate8yyyyMMdd] uses the parameter value
            // when one was given.
            lsNewValue = lsNewValue.Replace("[yyyyMMdd]", DateTime.Now.ToString("yyyyMMdd"));
            lsNewValue = lsNewValue.Replace("[StatusDate8yyyyMMdd]", statusdate8yyyymmdd);

            // The percent pass runs on the already-filled string. A value inserted above that
            // happens to contain a %Name% placeholder is therefore filled as well.
            lsNewValue = lsNewValue.Replace("%Manufacturer%", myManufacturer);
            lsNewValue = lsNewValue.Replace("%Product%", myProduct);
            lsNewValue = lsNewValue.Replace("%ProductName%", myProduct);
            lsNewValue = lsNewValue.Replace("%Version%", myVersion);
            lsNewValue = lsNewValue.Replace("%ReleaseName%", ReleaseName);
            lsNewValue = lsNewValue.Replace("%UninstallKey%", UninstallKey);
            lsNewValue = lsNewValue.Replace("%Architecture%", ArchitectureAsString);
            lsNewValue = lsNewValue.Replace("%Language%", RealLanguages3);
            lsNewValue = lsNewValue.Replace("%ProductCode%", UninstallKey);
            lsNewValue = lsNewValue.Replace("%Internal%", lsInternalId);
            lsNewValue = lsNewValue.Replace("%yyyyMMdd%", DateTime.Now.ToString("yyyyMMdd"));
            lsNewValue = lsNewValue.Replace("%StatusDate8yyyyMMdd%", statusdate8yyyymmdd);

            if (lsBlankSpaces == "underscore")
            {
                // This pass also covers literal template text. "[Manufacturer] [Product]" with
                // "Big Co" and "App X" becomes "Big_Co App_X", and then "Big_Co_App_X".
                lsNewValue = lsNewValue.Replace(" ", "_");
            }

            return lsNewValue;
        }

        /// <summary>
        /// Replaces the naming variables ([Manufacturer], [Product], [ProductName], [Version],
        /// [ReleaseName], [UninstallKey], [ProductCode], [Architecture], [Language], [Internal],
        /// [yyyyMMdd], [StatusDate8yyyyMMdd], also in %Name% form) in a customer pattern. The
        /// pattern's own text is kept as it is; with lbUseUnderscores the spaces in manufacturer,
        /// product and version become underscores (or are removed for shopblankspaces=remove,
        /// kept for shopblankspaces=space), as ResolveDownloadName does.
        /// </summary>
        public string ReplaceAllNamingVariables(string lsNewValue, bool lbUseUnderscores, DataTable loParameterTable)
        {
            // The option reading, date fallback and internal-id formatting below follow
            // ResolveLogName step for step. Unlike ResolveLogName, an empty shopblankspaces isn't
            // defaulted, and no final pass replaces spaces in the whole string.
            string shopinternalidpattern = "00";
            string lsBlankSpaces = "";
            string statusdate8yyyymmdd = "";

            try
            {
                // Each option takes the last non-custom row of that name. A missing or unreadable
                // table leaves the defaults in place.
                foreach (System.Data.DataRow parameterItem in loParameterTable.Select("custom<>'true'"))
                {
                    switch (parameterItem["name"].ToString())
                    {
                        case "shopinternalidpattern":
                            shopinternalidpattern = parameterItem["value"].ToString();
                            break;
                        case "shopblankspaces":
                            lsBlankSpaces = parameterItem["value"].ToString();
                            break;
                        case "statusdate8yyyymmdd":
                            statusdate8yyyymmdd = parameterItem["value"].ToString();
                            break;
                    }
                }
            }
            catch
            {

            }

            if (statusdate8yyyymmdd == "")
            {
                statusdate8yyyymmdd = DateTime.Now.ToString("yyyyMMdd");
            }

            // InternalId "15" with the pattern "000" yields "015". An unparsable InternalId gives
            // "01" with the default pattern.
            int liInternalId = 1;
            if (InternalId != "")
            {
                try
                {
                    liInternalId = Convert.ToInt32(InternalId);
                }
                catch
                {

                }
            }

            string lsInternalId = liInternalId.ToString();
            try
            {
                lsInternalId = liInternalId.ToString(shopinternalidpattern);
            }
            catch
            {

            }

            string myProduct = Product;
            string myManufacturer = Manufacturer;
            string myVersion = Version;
            // With lbUseUnderscores false, the raw values are inserted whatever the mode. With it
            // true, the modes give: empty or unknown means underscores, "remove" means no spaces,
            // "space" means unchanged.
            if (lbUseUnderscores == true && lsBlankSpaces != "space")
            {
                myProduct = Product.Replace(" ", "_");
                myManufacturer = Manufacturer.Replace(" ", "_");
                myVersion = Version.Replace(" ", "_");

                if (lsBlankSpaces == "remove")
                {
                    myProduct = Product.Replace(" ", "");
                    myManufacturer = Manufacturer.Replace(" ", "");
                    myVersion = Version.Replace(" ", "");
                }
            }

            writeToLogFile("ReplaceAllNamingVariables " + lsNewValue, false);

            // string.Format builds "[Manufacturer]" and then "%Manufacturer%" from the same list,
            // so both syntaxes receive identical values. The bracket pass runs completely before
            // the percent pass.
            foreach (string lsFormat in new string[] { "[{0}]", "%{0}%" })
            {
                lsNewValue = lsNewValue.Replace(string.Format(lsFormat, "Manufacturer"), myManufacturer);
                lsNewValue = lsNewValue.Replace(string.Format(lsFormat, "Product"), myProduct);
                lsNewValue = lsNewValue.Replace(string.Format(lsFormat, "ProductName"), myProduct);
                lsNewValue = lsNewValue.Replace(string.Format(lsFormat, "Version"), myVersion);
                lsNewValue = lsNewValue.Replace(string.Format(lsFormat, "ReleaseName"), ReleaseName);
                lsNewValue = lsNewValue.Replace(string.Format(lsFormat, "UninstallKey"), UninstallKey);
                lsNewValue = lsNewValue.Replace(string.Format(lsFormat, "Architecture"), ArchitectureAsString);
                lsNewValue = lsNewValue.Replace(string.Format(lsFormat, "Language"), RealLanguages3);
                lsNewValue = lsNewValue.Replace(string.Format(lsFormat, "ProductCode"), UninstallKey);
                lsNewValue = lsNewValue.Replace(string.Format(lsFormat, "Internal"), lsInternalId);
                lsNewValue = lsNewValue.Replace(string.Format(lsFormat, "yyyyMMdd"), DateTime.Now.ToString("yyyyMMdd"));
                lsNewValue = lsNewValue.Replace(string.Format(lsFormat, "StatusDate8yyyyMMdd"), statusdate8yyyymmdd);
            }

            return lsNewValue;
        }

        /// <summary>
        /// Matches the scheme key exactly and case-sensitively, and joins the parts with plain
        /// spaces. Product "Viewer" with Version "2.1" gives "Viewer 2.1" for "productversion". Any
        /// other key, including different casing, returns "".
        /// </summary>
        public string ResolveApplicationName(string lsDownloadName)
        {
            string lsReturns = "";
            switch (lsDownloadName)
            {
                case "productversion":
                    lsReturns = Product + " " + Version;
                    break;

                case "productrelease":
                    lsReturns = Product + " " + ReleaseName;
                    break;

                case "manufacturerproductversion":
                    lsReturns = Manufacturer + " " + Product + " " + Version;
                    break;
            }

            return lsReturns;
        }


        /// <summary>
        /// Picks a naming scheme by the lowercased lsDownloadName, builds the name from package
        /// values and parameters, and then lets lsDeployment replace it completely for some
        /// deployment values. Underscores are collapsed last. Custom patterns go through
        /// ReplaceAllNamingVariables, which reads the parameter options again on its own.
        /// </summary>
        public string ResolveDownloadName(string lsDownloadName, string lsPatternCustom, string lsReleaseComment, bool lbUseUnderscores, string lsDeployment, DataTable loParameterTable)
        {
            writeToLogFile("Baking your package now... (" + lsDownloadName + ")", false);
            writeToLogFile("Baking your package now... (version is " + this.Version + ")", false);
            clsString oclsString = new clsString();
            
            // metadaten

            string lsReturns = "";

            // suche nach paramter "pkgidentifier"
            string lsPkgIdentifier = "99999";
            // pkgidentifier is looked up by name regardless of the custom flag. The last matching
            // row wins, and "99999" stays when none exists or the table can't be queried.
            try
            {
                foreach (System.Data.DataRow parameterItem in loParameterTable.Select("name='pkgidentifier'"))
                {
                    lsPkgIdentifier = parameterItem["value"].ToString();
                }
            }
            catch
            {

            }

            // suche nach paramter "shopdeploymentalternate"
            string shopdeploymentalternate = "";
            try
            {
                // shopdeploymentalternate is only consulted by the deployment override near the
                // end, where "appvserver" is combined with a value containing "res".
                foreach (System.Data.DataRow parameterItem in loParameterTable.Select("name='shopdeploymentalternate'"))
                {
                    shopdeploymentalternate = parameterItem["value"].ToString();
                }
            }
            catch
            {

            }

            // lsBlankSpacesOriginal keeps the parameter exactly as given, before the defaulting
            // below. The underscore decision compares it with "space", and the custom-pattern
            // branches compare it with "spaces".
            string lsBlankSpacesOriginal = "";
            string lsBlankSpaces = "";
            string shopinternalidpattern = "00";
            try
            {
                // Unlike the two methods above, this option pass does not read
                // statusdate8yyyymmdd.
                foreach (System.Data.DataRow parameterItem in loParameterTable.Select("custom<>'true'"))
                {
                    switch (parameterItem["name"].ToString())
                    {
                        case "shopinternalidpattern":
                            shopinternalidpattern = parameterItem["value"].ToString();
                            break;
                        case "shopblankspaces":
                            lsBlankSpaces = parameterItem["value"].ToString();
                            lsBlankSpacesOriginal = parameterItem["value"].ToString();
                            break;
                    }
                }
            }
            catch
            {

            }

            try
            {
                // As in ResolveLogName, this loop triggers a full rebuild of the
                // ConfigurationTable export.
                foreach (System.Data.DataRow parameterItem in this.ConfigurationTable.Rows)
                {
                    if (parameterItem["name"].ToString() == "versiondetect")
                    {
                        string lsVersionDetect = parameterItem["value"].ToString();
                    }
                }
            }
            catch
            {

            }

            int liInternalId = 1;
            if (InternalId != "")
            {
                try
                {
                    liInternalId = Convert.ToInt32(InternalId);
                }
                catch
                {

                }
            }

            // The same internal-id rules apply as in ResolveLogName. The formatted value appears
            // only in the schemes ending in "internal".
            string lsInternalId = liInternalId.ToString();
            try
            {
                lsInternalId = liInternalId.ToString(shopinternalidpattern);
            }
            catch
            {

            }
            // After these two checks, an empty value and "underscorefonly" both read as
            // "underscore". Only "remove" changes the result further down.
            if (lsBlankSpaces == "")
            {
                lsBlankSpaces = "underscore";
            }
            if (lsBlankSpaces == "underscorefonly")
            {
                lsBlankSpaces = "underscore";
            }

            writeToLogFile("shopblankspacesoriginal is [" + lsBlankSpacesOriginal + "]", false);
            string myProduct = Product;
            string myManufacturer = Manufacturer;
            string myVersion = Version;

            writeToLogFile("myManufacturer is " + this.Manufacturer, false);
            writeToLogFile("myProduct is " + myProduct, false);

            // The check uses the unmodified option. With lbUseUnderscores true and no option set,
            // Manufacturer "Big Co" becomes "Big_Co"; with "remove" it becomes "BigCo"; with
            // "space" it stays "Big Co".
            if (lbUseUnderscores == true && lsBlankSpacesOriginal != "space")
            {
                myProduct = Product.Replace(" ", "_");
                myManufacturer = Manufacturer.Replace(" ", "_");
                myVersion = Version.Replace(" ", "_");

                if (lsBlankSpaces == "remove")
                {
                    myProduct = Product.Replace(" ", "");
                    myManufacturer = Manufacturer.Replace(" ", "");
                    myVersion = Version.Replace(" ", "");
                }
            }

            writeToLogFile("myManufacturer is now " + this.Manufacturer, false);
            writeToLogFile("myProduct is now " + myProduct, false);

            // Lowercasing lets "ProductVersion" and "productversion" select the same case. The
            // case labels are therefore all lowercase.
            switch (lsDownloadName.ToLower())
            {
                case "productrelease":
                    // In every underscore scheme, ReleaseName always has its spaces turned into
                    // underscores, whatever the shopblankspaces mode. Product "Data Tool" with
                    // ReleaseName "2 SP1" gives "Data_Tool_2_SP1" for productrelease.
                    lsReturns = myProduct + "_" + ReleaseName.Replace(" ", "_");
                    break;

                case "productversion":
                    lsReturns = myProduct + "_" + myVersion;
                    break;

                case "productreleaseinternal":
                    // With the default "00" pattern and InternalId "3", this appends "_03" after
                    // the release.
                    lsReturns = myProduct + "_" + ReleaseName.Replace(" ", "_") + "_" + lsInternalId;
                    break;

                case "manufacturerproductversion":
                    lsReturns = myManufacturer + "_" + myProduct + "_" + myVersion;
                    break;

                case "manufacturerproductversionrelease":
                    lsReturns = myManufacturer + "_" + myProduct + "_" + myVersion + "_" + ReleaseName.Replace(" ", "_");
                    break;

                case "manufacturerproductversionreleaseinternal":
                    lsReturns = myManufacturer + "_" + myProduct + "_" + myVersion + "_" + ReleaseName.Replace(" ", "_") + "_" + lsInternalId;
                    break;

                case "manufacturerproductversionreleasearchitecture":
                    // Architecture spaces become underscores. The architecture text comes from
                    // ArchitectureAsString, not from the Architecture property.
                    lsReturns = myManufacturer + "_" + myProduct + "_" + myVersion + "_" + ReleaseName.Replace(" ", "_") + "_" + ArchitectureAsString.Replace(" ", "_");
                    break;

                case "manufacturerproductversionreleaselanguagearchitecture":
                    // The two ...language... schemes differ only in order. This one puts the
                    // language before the architecture, and the next one puts it after.
                    lsReturns = myManufacturer + "_" + myProduct + "_" + myVersion + "_" + ReleaseName.Replace(" ", "_") + "_" + RealLanguages3 + "_" + ArchitectureAsString.Replace(" ", "_");
                    break;

                case "manufacturerproductversionreleasearchitecturelanguage":
                    lsReturns = myManufacturer + "_" + myProduct + "_" + myVersion + "_" + ReleaseName.Replace(" ", "_") + "_" + ArchitectureAsString.Replace(" ", "_") + "_" + RealLanguages3;
                    break;

                case "manufacturerproductversionreleasearchitecturelanguageinternal":
                    lsReturns = myManufacturer + "_" + myProduct + "_" + myVersion + "_" + ReleaseName.Replace(" ", "_") + "_" + ArchitectureAsString.Replace(" ", "_") + "_" + RealLanguages3 + "_" + lsInternalId;
                    break;

                case "manufacturerproductversionarchitecturelanguage":
                    lsReturns = myManufacturer + "_" + myProduct + "_" + myVersion + "_" + ArchitectureAsString.Replace(" ", "_") + "_" + RealLanguages3;
                    break;

                case "manufacturerproductrelease":
                    lsReturns = myManufacturer + "_" + myProduct + "_" + ReleaseName.Replace(" ", "_");
                    break;

                case "manufacturerproductreleaseinternal":
                    lsReturns = myManufacturer + "_" + myProduct + "_" + ReleaseName.Replace(" ", "_") + "_" + lsInternalId;
                    break;

                case "manufacturerproductreleasearchitecturelanguage":
                    // This scheme uses the raw Manufacturer, Product and ReleaseName joined by
                    // spaces, with no underscore handling. Any Languages value containing ";"
                    // collapses to "ML".
                    string lsLanguages = Languages;
                    if (lsLanguages.Contains(";"))
                        lsLanguages = "ML";

                    // An architecture text containing "x64" inserts "_64bit_". With Manufacturer
                    // "Vendor", Product "Tool", ReleaseName "5" and Languages "en;de", the result
                    // is "Vendor Tool 5_64bit_ML".
                    if (ArchitectureAsString.Contains("x64"))
                    {
                        lsReturns = Manufacturer + " " + Product + " " + ReleaseName + "_64bit_" + lsLanguages;
                    }
                    else
                    {
                        lsReturns = Manufacturer + " " + Product + " " + ReleaseName + "_" + lsLanguages;
                    }
                    break;

                case "pkgidentifiermanufacturerproductversionrelease":
                    // The pkgidentifier value (default "99999") leads the name, and the literal
                    // ".UNI" is appended after the release.
                    lsReturns = lsPkgIdentifier + "_" + myManufacturer + "_" + myProduct + "_" + myVersion + "_" + ReleaseName.Replace(" ", "_") + ".UNI";
                    break;                    

                case "pkgidentifiermanufacturerproductrelease":
                case "alsaren":
                    // The id is chosen in this order: an eight-character InternalId overrides
                    // everything; otherwise an eight-character lsReleaseComment; otherwise the
                    // packageid parameter. The parameter is read only while the id still equals
                    // "00000000".
                    string lsPkgId = "00000000";
                    if (lsReleaseComment.Length == 8)
                    {
                        lsPkgId = lsReleaseComment;
                    }

                    if (lsPkgId == "00000000")
                    {
                        // The name match is case-insensitive and the last packageid row wins. A
                        // packageid with an empty value leaves an empty id, so the result starts
                        // with " - ".
                        foreach (System.Data.DataRow parameterItem in loParameterTable.Rows)
                        {
                            if (parameterItem["name"].ToString().ToLower() == "packageid")
                            {
                                lsPkgId = parameterItem["value"].ToString();
                            }
                        }
                    }

                    if (InternalId.Length == 8)
                    {
                        lsPkgId = InternalId;
                    }

                    // The result is "<id> - Manufacturer Product ReleaseName" with spaces kept.
                    // For example: "12345678 - Vendor Tool 5".
                    lsReturns = lsPkgId + " - " + Manufacturer + " " + Product + " " + ReleaseName;
                    if (lsPkgId != "")
                    {
                        lsReleaseComment = lsPkgId;
                    }
                    break;
                    

                case "special":
                    // Both parts have literal defaults. Any parameter name containing "precode" or
                    // "packagecode", compared in lowercase, replaces them, and the last such row
                    // wins. The result is "precode-packagecode".
                    string precode = "CZF";
                    string packagecode = "CS0000238";
                    foreach (System.Data.DataRow parameterItem in loParameterTable.Rows)
                    {
                        if (parameterItem["name"].ToString().ToLower().Contains("precode"))
                        {
                            precode = parameterItem["value"].ToString();
                        }
                    }
                    foreach (System.Data.DataRow parameterItem in loParameterTable.Rows)
                    {
                        if (parameterItem["name"].ToString().ToLower().Contains("packagecode"))
                        {
                            packagecode = parameterItem["value"].ToString();
                        }
                    }
                    lsReturns = precode + "-" + packagecode;
                    break;

                case "edwclproductreleaselng":
                    // Parameter names here are matched with case-sensitive Contains, so a name
                    // only needs to include the token. Flag values are compared in lowercase with
                    // "ja".
                    string lsDBDatenbankSoftwareErsatz = "";
                    string lsDBVersionErsatz = "";
                    string lsMandantenErsatz = "";
                    string lsDBSoftwareInARchitekturNameInkl = "Nein";
                    string lsDBSoftwareInSpracheNameInkl = "Nein";
                    //DBSoftware, DBVersion, DBArchInkl, DBSpracheInkl, MandantNVS, MandantGMD, MandantSAG

                    //DB SOFTWARE Ersatz
                    //DB VERSION Ersatz
                    //Mandanten Ersatz
                    //SW Name für Architektur-Inkl.? (Nein, Ja)
                    //SW Name für Sprache-Inkl.? (Nein, Ja)
                    foreach (System.Data.DataRow parameterItem in loParameterTable.Rows)
                    {
                        if (parameterItem["name"].ToString().Contains("DBSoftware"))
                        {
                            lsDBDatenbankSoftwareErsatz = parameterItem["value"].ToString();
                        }
                        if (parameterItem["name"].ToString().Contains("DBVersion"))
                        {
                            lsDBVersionErsatz = parameterItem["value"].ToString();
                        }
                        if (parameterItem["name"].ToString().Contains("DBArchInkl"))
                        {
                            lsDBSoftwareInARchitekturNameInkl = parameterItem["value"].ToString();
                        }
                        if (parameterItem["name"].ToString().Contains("DBSpracheInkl"))
                        {
                            lsDBSoftwareInSpracheNameInkl = parameterItem["value"].ToString();
                        }
                        // Each enabled Mandant flag appends its code and a "+", in table row
                        // order. NVS and GMD enabled in that row order give "NVS+GMD+", which
                        // becomes "NVS+GMD" after the trailing "+" is cut.
                        if (parameterItem["name"].ToString().Contains("MandantNVS"))
                        {
                            if (parameterItem["value"].ToString().ToLower() == "ja")
                            {
                                lsMandantenErsatz = lsMandantenErsatz + "NVS+";
                            }
                        }
                        if (parameterItem["name"].ToString().Contains("MandantGMD"))
                        {
                            if (parameterItem["value"].ToString().ToLower() == "ja")
                            {
                                lsMandantenErsatz = lsMandantenErsatz + "GMD+";
                            }
                        }
                        if (parameterItem["name"].ToString().Contains("MandantSAG"))
                        {
                            if (parameterItem["value"].ToString().ToLower() == "ja")
                            {
                                lsMandantenErsatz = lsMandantenErsatz + "SAG+";
                            }
                        }
                        // Every parameter name seen by this scheme is logged, whether it matched a
                        // token or not.
                        writeToLogFile("NamingCustomer: " + parameterItem["name"].ToString(), false);
                    }
                    if (lsMandantenErsatz != "")
                    {
                        lsMandantenErsatz = lsMandantenErsatz.Substring(0, lsMandantenErsatz.Length - 1);
                    }
                    // Without DBSoftware, the product name is uppercased and has its spaces
                    // removed. Without DBVersion, ReleaseName has its dots turned into dashes.
                    if (lsDBDatenbankSoftwareErsatz == "")
                    {
                        lsDBDatenbankSoftwareErsatz = Product.ToUpper();
                        lsDBDatenbankSoftwareErsatz = lsDBDatenbankSoftwareErsatz.Replace(" ", "");
                    }
                    if (lsDBVersionErsatz == "")
                    {
                        lsDBVersionErsatz = ReleaseName.Replace(".", "-");
                    }

                    // Product "Lab Suite" and ReleaseName "4.2" with no parameters give
                    // "E-LABSUITE-4-2". A DBVersion value also has its dots replaced here.
                    lsReturns = "E-" + lsDBDatenbankSoftwareErsatz.ToUpper() + "-" + lsDBVersionErsatz.Replace(".", "-");
                    if (lsMandantenErsatz != "")
                    {
                        lsReturns = lsReturns + "-" + lsMandantenErsatz;
                    }
                    // The architecture is appended in uppercase only when it is non-empty and
                    // DBArchInkl is "ja". The language is appended only when DBSpracheInkl is
                    // "ja".
                    if (ArchitectureAsString != "" && lsDBSoftwareInARchitekturNameInkl.ToLower() == "ja")
                    {
                        lsReturns = lsReturns + "-" + ArchitectureAsString.ToUpper();
                    }
                    if (lsDBSoftwareInSpracheNameInkl.ToLower() == "ja")
                    {
                        lsReturns = lsReturns + "-" + RealLanguages3;
                    }
                    break;

                case "custom":
                    // A new GUID is the fallback, so the name stays unique when no custom pattern
                    // row exists. When both pattern names are present, shopintunenamingcustom is
                    // processed second and wins.
                    lsReturns = Guid.NewGuid().ToString();

                    // Each pattern row replaces the running result before placeholders are filled.
                    // Only the last row of each name survives.
                    foreach (System.Data.DataRow customDownloadNaming in loParameterTable.Select("name='shopdownloadnamecustom'"))
                    {
                        lsReturns = customDownloadNaming["value"].ToString();
                        if (lsBlankSpacesOriginal == "spaces")
                        {
                            lsReturns = ReplaceAllNamingVariables(lsReturns, false, loParameterTable);
                        }
                        else
                        {
                            lsReturns = ReplaceAllNamingVariables(lsReturns, true, loParameterTable);
                        }
                    }

                    foreach (System.Data.DataRow customIntuneNaming in loParameterTable.Select("name='shopintunenamingcustom'"))
                    {
                        lsReturns = customIntuneNaming["value"].ToString();
                        if (lsBlankSpacesOriginal == "spaces")
                        {
                            lsReturns = ReplaceAllNamingVariables(lsReturns, false, loParameterTable);
                        }
                        else
                        {
                            lsReturns = ReplaceAllNamingVariables(lsReturns, true, loParameterTable);
                        }
                    }
                    break;


                case "customautoupdate":
                    lsReturns = Guid.NewGuid().ToString();

                    // The auto-update variant reads only shopintunenamingcustomau and falls back
                    // to a fresh GUID.
                    foreach (System.Data.DataRow customIntuneNaming in loParameterTable.Select("name='shopintunenamingcustomau'"))
                    {
                        lsReturns = customIntuneNaming["value"].ToString();
                        if (lsBlankSpacesOriginal == "spaces")
                        {
                            lsReturns = ReplaceAllNamingVariables(lsReturns, false, loParameterTable);
                        }
                        else
                        {
                            lsReturns = ReplaceAllNamingVariables(lsReturns, true, loParameterTable);
                        }
                    }
                    break;

                case "customrepair":
                    lsReturns = Guid.NewGuid().ToString();

                    // The repair variant reads only shopintunenamingcustomrp, with the same GUID
                    // fallback.
                    foreach (System.Data.DataRow customIntuneNaming in loParameterTable.Select("name='shopintunenamingcustomrp'"))
                    {
                        lsReturns = customIntuneNaming["value"].ToString();
                        if (lsBlankSpacesOriginal == "spaces")
                        {
                            lsReturns = ReplaceAllNamingVariables(lsReturns, false, loParameterTable);
                        }
                        else
                        {
                            lsReturns = ReplaceAllNamingVariables(lsReturns, true, loParameterTable);
                        }
                    }
                    break;



                default:
                    // Unknown scheme names end up here. A non-empty lsPatternCustom is used as a
                    // template; otherwise the name is Manufacturer_Product_Version_Release.
                    if (lsPatternCustom != "")
                    {
                        writeToLogFile("this is default (" + lsBlankSpacesOriginal + ")", false);
                        lsReturns = lsPatternCustom;
                        if (lsBlankSpacesOriginal == "spaces")
                        {
                            lsReturns = ReplaceAllNamingVariables(lsReturns, false, loParameterTable);
                        }
                        else
                        {
                            lsReturns = ReplaceAllNamingVariables(lsReturns, true, loParameterTable);
                        }
                    }
                    else
                    {
                        lsReturns = myManufacturer + "_" + myProduct + "_" + myVersion + "_" + ReleaseName.Replace(" ", "_");
                    }
                    break;
            }

            // The deployment checks run after the scheme and discard its result entirely. With
            // "custom01", "Big Co", "App X" and "5 SP1" give "BigCo_AppX_5SP1_001".
            if (lsDeployment == "custom01")
            {
                lsReturns = Manufacturer.Replace(" ", "") + "_" + Product.Replace(" ", "") + "_" + ReleaseName.Replace(" ", "") + "_001";
            }

            // For "uem", or for "appvserver" when the alternate deployment contains "res", the
            // name becomes Manufacturer_Product_Release_v followed by InternalRelease. Spaces are
            // removed, and InternalRelease defaults to "01".
            if (lsDeployment == "uem" || (lsDeployment == "appvserver" && shopdeploymentalternate.Contains("res")))
            {
                string lsInternalRelease = "01";
                foreach (System.Data.DataRow customIntuneNaming in loParameterTable.Select("name='InternalRelease'"))
                {
                    lsInternalRelease = customIntuneNaming["value"].ToString();
                }
                lsReturns = Manufacturer.Replace(" ", "") + "_" + Product.Replace(" ", "") + "_" + ReleaseName.Replace(" ", "") + "_v" + lsInternalRelease;

                string lsPackageName = "";
                try
                {
                    // Indexing [0] throws when no packagename row exists. The catch leaves the
                    // name empty, so a non-empty packagename replaces the built name completely.
                    lsPackageName = loParameterTable.Select("name='packagename'")[0]["value"].ToString();
                }
                catch
                {

                }
                if (lsPackageName != "")
                {
                    lsReturns = lsPackageName;
                }
            }

            if (lsDeployment == "continental")
            {
                // This override uses the PackageId parameter, or the literal default when none
                // exists. The result is "<id>_Manufacturer Product_ReleaseName" with spaces inside
                // kept.
                string lsPackageId = "OF0009999";
                foreach (System.Data.DataRow customIntuneNaming in loParameterTable.Select("name='PackageId'"))
                {
                    lsPackageId = customIntuneNaming["value"].ToString();
                }
                lsReturns = lsPackageId + "_" + Manufacturer + " " + Product + "_" + ReleaseName;
            }

            // Replace makes one non-overlapping pass. "a__b" becomes "a_b", but three underscores
            // in a row become two.
            lsReturns = lsReturns.Replace("__", "_");
            writeToLogFile("ResolveDownloadName returning " + lsReturns, false);
            return lsReturns;
        }
    }
}
