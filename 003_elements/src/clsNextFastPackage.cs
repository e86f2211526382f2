/*
 * Holds the settings and working data for one packaging job: product metadata, working folders,
 * paths to external tools, signing values, and a set of DataTables describing shortcuts, file
 * associations, COM classes and Windows Installer rows. The constructor must run before use,
 * because it gives each table its column schema; after that, callers fill the tables and read or
 * write the fields through properties. Most properties only store and return a value. The
 * *AsString properties turn free text into enum values and fall back to a "nothing" or x86 member
 * when the text doesn't match. RealLanguages and RealLanguages3 derive language codes from the
 * Languages string.
 */
using Ionic.Zip;
using System;
using System.Data;
using System.Net.Http;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;

namespace elements
{
	public partial class clsNextFastPackage
	{
		

		/// <summary>
		/// Starts as an empty XmlDocument with no root element; none of the properties here reads
		/// or replaces it.
		/// </summary>
		private XmlDocument coDeploy = new XmlDocument();
		private string csProduct = "";
		private string csVersion = "1";
		private string csUninstallkey = "";
		/// <summary>
		/// Exposed through ForceUninstallKey; csUninstallkey above is a separate field that no
		/// property here reads or writes.
		/// </summary>
		private string csForceUninstallkey = "";

		private string csManufacturer = "";
		private string csReleaseName = "1.0.0.0";
		private string csReleaseComment = "";
		/// <summary>
		/// Raw language text; RealLanguages trims it and reduces a list to "ML", and RealLanguages3
		/// maps that result to a three-letter code.
		/// </summary>
		private string csLanguages = "";
		private string csInternalId = "";
		private string csManifestAppName = "";
		private string csManifestPublisher = "";

		private string csMSStoreXMLPath = "";
		private string csMSStoreXPXMLPath = "";
		private string csMSStoreType = "";
		private string csMSStoreScope = "";
		private string csMSStoreDisplayname = "";
		private string csMSStoreDownloader = "";
		private string csWinGetXMLPath = "";

		private string csDescriptionEN = "";
		private string csDescriptionDE = "";
		private string csDescriptionFR = "";
		private string csDescriptionIT = "";
		private string csDescriptionES = "";
		private string csOriginalSoftwareId = "";

		/// <summary>
		/// Replaced in the constructor by a table with a single string "path" column, so this
		/// initializer's empty schema is never what callers see.
		/// </summary>
		private DataTable coVendorSourceFiles = new DataTable();
		private string csUploadedPath = "";
		private string csUploadedMainFile = "";
		private string csExtractedPath = "";
		private string csExtractedMainFile = "";
		private string csTempPath = "";
		private string csImagePath = "";
		private string csFinalPath = "";
		private string csFinalZipPath = "";
		private string csSnapshotPath = "";
		private string csDeployPath = "";
		private string csImageLogoPath = "";
		private string csImageLogoPathSVG = "";
		private string csImageOverlayPath = "";
		private string csAdditionalFilesPath = "";
		/// <summary>
		/// Pairs of "lookfor" and "replace" strings once the constructor has run; exposed through
		/// VirtualMappingTable.
		/// </summary>
		private DataTable coVirtualMappingTable = new DataTable();
		/// <summary>
		/// Default location used by sevenzPath until a caller assigns another path; nothing here
		/// checks that the file exists.
		/// </summary>
		private string cs7zPath = @"C:\Program Files\7-Zip\7z.exe";
		private string csgscaperPath = "";
		private string csicnsreaderPath = "";
		private string csazuresignPath = "";
		private string csplutilPath = "";
		private string csofficePath = "";
		private string cspsfPath = "";
		private string csAppVPath = "";
		private string csAppVExternalPath = "";
		private string csDeliveriesSetupPath = "";
		private string csDeliveriesSetupMacPath = "";
		private string csDeliveriesSetupCorePath = "";
		private string csMakeAppXPath = "";
		private string csMakePriPath = "";
		private string csDeployTemplatePath = "";
		/// <summary>
		/// Default distinguished-name text returned by certificatePublisher until it is
		/// overwritten; it is a single comma-separated string and is stored and returned unchanged.
		/// </summary>
		private string csCertificatePublisher = "E=info@vendor.example, CN=Example Vendor GmbH, O=Example Vendor GmbH, STREET=Sample Street 1, L=Sampletown, S=Sample State, C=CH, OID.1.3.6.1.4.1.311.60.2.1.2=Sample State, OID.1.3.6.1.4.1.311.60.2.1.3=CH, SERIALNUMBER=CHE-000.000.000, OID.2.5.4.15=Private Organization";
		/// <summary>
		/// Default value returned by AppleDeveloperID until a caller sets it.
		/// </summary>
		private string csAppleDeveloperID = "Example Vendor GmbH (TEAM_ID_PLACEHOLDER)";
		private string csSignToolCertificate = "";
		private string csCertificateKVU = "";
		private string csCertificateKVT = "";
		private string csCertificateKVI = "";
		private string csCertificateKVS = "";
		private string csCertificateKVC = "";
		private string csSigningServer = "";
		private string csSignToolPath = "";
		private string csInTuneWinAppUtilPath = "";
		private string csInTuneMacAppUtilPath = "";
		private string csMSITemplate = "";
		private string csDMGLabel = "";
		private string csMainInstallFolderx86 = "";
		private string csMainInstallFolderx64 = "";
		private string csMainInstallExe = "";
		private string csFamilyId = "";
		private string csPublicFamilyId = "";
		/// <summary>
		/// Public field, unlike the other tables, so callers can read or replace it directly
		/// without a property; the constructor assigns it a new four-column table.
		/// </summary>
		public DataTable coConfigurationTable = new DataTable();
		private DataTable coShortcutTable = new DataTable();
		private DataTable coPublicExeTable = new DataTable();
		private DataTable coProgIdTable = new DataTable();
		private DataTable coContextMenuTable = new DataTable();
		private DataTable coExtensionTable = new DataTable();
		private DataTable coVerbTable = new DataTable();
		private DataTable coApplicationTable = new DataTable();
		private DataTable coClassTable = new DataTable();
		private DataTable coTypeLibTable = new DataTable();
		private DataTable coCapabilitiesTable = new DataTable();
		private DataTable coMSILaunchConditionTable = new DataTable();
		private DataTable coMSIPropertyTable = new DataTable();
		private DataTable coMSIShortcutTable = new DataTable();
		private DataTable coMSIFeatureTable = new DataTable();
		private DataTable coMSIRegistryTable = new DataTable();
		private DataTable coFastWrapperParameterTable = new DataTable();
		/// <summary>
		/// Public fields with no property wrapper, each starting empty; nothing in this class
		/// writes them, so any value comes from the caller.
		/// </summary>
		public string OriginalManufacturer = "";
		public string OriginalProduct = "";
		public string OriginalVersion = "";
		public string OriginalCopyright = "";
		public string OriginalDescription = "";
		public string OriginalSilent = "";
		public string OriginalUpgradeCode = "";
		public string OriginalSignature = "";
		public string OriginalProductCode = "";
		/// <summary>
		/// Ten free-form upload parameter slots, each exposed one-to-one by UploadParameter0
		/// through UploadParameter9.
		/// </summary>
		private string csUploadParameter0 = "";
		private string csUploadParameter1 = "";
		private string csUploadParameter2 = "";
		private string csUploadParameter3 = "";
		private string csUploadParameter4 = "";
		private string csUploadParameter5 = "";
		private string csUploadParameter6 = "";
		private string csUploadParameter7 = "";
		private string csUploadParameter8 = "";
		private string csUploadParameter9 = "";
		/// <summary>
		/// The install fix text, its main parameter and six numbered parameters; each is a plain
		/// pass-through through its matching InstallFix* property.
		/// </summary>
		private string csInstallFix = "";
		private string csInstallFixParameter = "";
		private string csInstallFixParameter0 = "";
		private string csInstallFixParameter1 = "";
		private string csInstallFixParameter2 = "";
		private string csInstallFixParameter3 = "";
		private string csInstallFixParameter4 = "";
		private string csInstallFixParameter5 = "";
		/// <summary>
		/// Configuration item strings for files, registry and shortcuts; stored as given by
		/// ConfigItemFiles, ConfigItemReg and ConfigItemShortcuts.
		/// </summary>
		private string csConfigItemFiles = "";
		private string csConfigItemReg = "";
		private string csConfigItemShortcuts = "";

		private SelectedTypeEnum coSelectedType;

		private SelectedSubTypeEnum coSelectedSubType;

		private NextFastPackageTypeEnum coNextFastPackageType;

		private ArchitectureType coArchitecture;

		private TargetTypeEnum coTargetType;

		/// <summary>
		/// Defaults to UploadTypeEnum.nothing, the member with value 0, until one of the setters
		/// changes it.
		/// </summary>
		private UploadTypeEnum coUploadType;
		/// <summary>
		/// Upload kinds. The string setter maps text onto only part of this list, so vdi and
		/// isoimage can only be assigned through UploadType.
		/// </summary>
		public enum UploadTypeEnum
		{
			nothing,
			portable,
			setup,
			appv,
			macos,
			msix,
			macosportable,
			legacywiz,
			vdi,
			isoimage
		}

		/// <summary>
		/// Gives every DataTable field a fresh table with its column schema. All columns are typed
		/// string, including numeric-looking ones such as Level, IconIndex and Attributes, so
		/// readers must parse those values themselves.
		/// </summary>
		public clsNextFastPackage()
		{
			// Re-creating the table here discards the field initializer's empty table; callers
			// that kept a reference to a table from a previous instance aren't affected.
			coVendorSourceFiles = new DataTable();
			coVendorSourceFiles.Columns.Add("path", typeof(string));

			// The only assignment of coTargetType shown; TargetTypeAsString is read-only, so it
			// reports "nothing" unless other code sets the field.
			coTargetType = TargetTypeEnum.nothing;


			// Rows of type, name and two parameter strings for the wrapper, exposed through
			// FastWrapperParameterTable.
			coFastWrapperParameterTable = new DataTable();
			coFastWrapperParameterTable.Columns.Add("type", typeof(string));
			coFastWrapperParameterTable.Columns.Add("name", typeof(string));
			coFastWrapperParameterTable.Columns.Add("parameter0", typeof(string));
			coFastWrapperParameterTable.Columns.Add("parameter1", typeof(string));

			// Type, name, value and parameter columns; this is the table behind the public
			// coConfigurationTable field.
			coConfigurationTable = new DataTable();
			coConfigurationTable.Columns.Add("type", typeof(string));
			coConfigurationTable.Columns.Add("name", typeof(string));
			coConfigurationTable.Columns.Add("value", typeof(string));
			coConfigurationTable.Columns.Add("parameter", typeof(string));

			coVirtualMappingTable = new DataTable();
			coVirtualMappingTable.Columns.Add("lookfor", typeof(string));
			coVirtualMappingTable.Columns.Add("replace", typeof(string));

			// The MSI* tables use the column names of the matching Windows Installer database
			// tables (Property, Feature, Registry, LaunchCondition, Shortcut), so rows can map
			// field-for-field onto those tables.
			coMSIPropertyTable = new DataTable();
			coMSIPropertyTable.Columns.Add("Property", typeof(string));
			coMSIPropertyTable.Columns.Add("Value", typeof(string));

			// Feature_Parent and Directory_ hold keys of other rows as plain strings; no relation
			// or constraint links them here.
			coMSIFeatureTable = new DataTable();
			coMSIFeatureTable.Columns.Add("Feature", typeof(string));
			coMSIFeatureTable.Columns.Add("Feature_Parent", typeof(string));
			coMSIFeatureTable.Columns.Add("Title", typeof(string));                   
			coMSIFeatureTable.Columns.Add("Description", typeof(string));     
			coMSIFeatureTable.Columns.Add("Display", typeof(string));                 
			coMSIFeatureTable.Columns.Add("Level", typeof(string));                  
			coMSIFeatureTable.Columns.Add("Directory_", typeof(string));                   
			coMSIFeatureTable.Columns.Add("Attributes", typeof(string));

			// Registry rows carry Root and Component_ as strings; nothing here checks that the
			// component exists.
			coMSIRegistryTable = new DataTable();
			coMSIRegistryTable.Columns.Add("Registry", typeof(string));
			coMSIRegistryTable.Columns.Add("Root", typeof(string));
			coMSIRegistryTable.Columns.Add("Key", typeof(string));
			coMSIRegistryTable.Columns.Add("Name", typeof(string));
			coMSIRegistryTable.Columns.Add("Value", typeof(string));
			coMSIRegistryTable.Columns.Add("Component_", typeof(string));

			coMSILaunchConditionTable = new DataTable();
			coMSILaunchConditionTable.Columns.Add("Condition", typeof(string));
			coMSILaunchConditionTable.Columns.Add("Description", typeof(string));

			// Twelve columns in the Windows Installer Shortcut table order, with Directory_,
			// Component_ and Icon_ again kept as unchecked key strings.
			coMSIShortcutTable = new DataTable();
			coMSIShortcutTable.Columns.Add("Shortcut", typeof(string));            
			coMSIShortcutTable.Columns.Add("Directory_", typeof(string));          
			coMSIShortcutTable.Columns.Add("Name", typeof(string));                
			coMSIShortcutTable.Columns.Add("Component_", typeof(string));          
			coMSIShortcutTable.Columns.Add("Target", typeof(string));              
			coMSIShortcutTable.Columns.Add("Arguments", typeof(string));           
			coMSIShortcutTable.Columns.Add("Description", typeof(string));         
			coMSIShortcutTable.Columns.Add("Hotkey", typeof(string));              
			coMSIShortcutTable.Columns.Add("Icon_", typeof(string));               
			coMSIShortcutTable.Columns.Add("IconIndex", typeof(string));           
			coMSIShortcutTable.Columns.Add("ShowCmd", typeof(string));             
			coMSIShortcutTable.Columns.Add("WkDir", typeof(string));               
			

			// Package-level shortcut description, independent of coMSIShortcutTable: target path,
			// destination, arguments, working folder, icon path and index, and description.
			coShortcutTable = new DataTable();
			coShortcutTable.Columns.Add("path", typeof(string));
			coShortcutTable.Columns.Add("destination", typeof(string));
			coShortcutTable.Columns.Add("arguments", typeof(string));
			coShortcutTable.Columns.Add("workdir", typeof(string));
			coShortcutTable.Columns.Add("iconpath", typeof(string));
			coShortcutTable.Columns.Add("iconindex", typeof(string));
			coShortcutTable.Columns.Add("description", typeof(string));

			
			// A single "path" column listing executables to expose.
			coPublicExeTable = new DataTable();
			coPublicExeTable.Columns.Add("path", typeof(string));

		
			// ProgIDs with description, icon, command, class id and a parent ProgID; the parent is
			// only a string and isn't checked against other rows.
			coProgIdTable = new DataTable();
			coProgIdTable.Columns.Add("progid", typeof(string));
			coProgIdTable.Columns.Add("description", typeof(string));
			coProgIdTable.Columns.Add("icon", typeof(string));
			coProgIdTable.Columns.Add("command", typeof(string));
			coProgIdTable.Columns.Add("clsid", typeof(string));
			coProgIdTable.Columns.Add("parent", typeof(string));

		
			// Context menu entries with display name, class id, path and item type.
			coContextMenuTable = new DataTable();
			coContextMenuTable.Columns.Add("displayname", typeof(string));
			coContextMenuTable.Columns.Add("classid", typeof(string));
			coContextMenuTable.Columns.Add("path", typeof(string));
			coContextMenuTable.Columns.Add("itemtype", typeof(string));           

			
			// Maps a file extension to a ProgID; the "progid" column name is shared with
			// coProgIdTable, coVerbTable and coClassTable, and no DataRelation enforces a match.
			coExtensionTable = new DataTable();
			coExtensionTable.Columns.Add("extension", typeof(string));
			coExtensionTable.Columns.Add("progid", typeof(string));

		
			// Verbs with command and friendly name, keyed by the ProgID they belong to.
			coVerbTable = new DataTable();
			coVerbTable.Columns.Add("verb", typeof(string));
			coVerbTable.Columns.Add("command", typeof(string));
			coVerbTable.Columns.Add("friendlyname", typeof(string));
			coVerbTable.Columns.Add("progid", typeof(string));

		
			// Applications listed by path, name and version.
			coApplicationTable = new DataTable();
			coApplicationTable.Columns.Add("path", typeof(string));
			coApplicationTable.Columns.Add("name", typeof(string));
			coApplicationTable.Columns.Add("version", typeof(string));

		
			// COM class rows: CLSID, architecture, ProgID, type library, in-process server,
			// version and version-independent ProgID.
			coClassTable = new DataTable();
			coClassTable.Columns.Add("clsid", typeof(string));
			coClassTable.Columns.Add("architecture", typeof(string));
			coClassTable.Columns.Add("progid", typeof(string));
			coClassTable.Columns.Add("typelib", typeof(string));
			coClassTable.Columns.Add("inprocserver", typeof(string));
			coClassTable.Columns.Add("version", typeof(string));
			coClassTable.Columns.Add("versionindependentprogid", typeof(string));

		
			// Type libraries with separate win32 and win64 columns so one row can describe both
			// bitnesses.
			coTypeLibTable = new DataTable();
			coTypeLibTable.Columns.Add("typelibid", typeof(string));
			coTypeLibTable.Columns.Add("version", typeof(string));
			coTypeLibTable.Columns.Add("description", typeof(string));
			coTypeLibTable.Columns.Add("win32", typeof(string));
			coTypeLibTable.Columns.Add("win64", typeof(string));

		
			// A single "capability" column, one capability per row.
			coCapabilitiesTable = new DataTable();
			coCapabilitiesTable.Columns.Add("capability", typeof(string));
		}
		/// <summary>
		/// The getter returns the enum member name, e.g. "appv". The setter compares the
		/// lower-cased text, so "AppV" and "EXISTINGAPPV" both give appv.
		/// </summary>
		public string UploadTypeAsString
		{
			get
			{
				return coUploadType.ToString();
			}
			set
			{
				// Resetting before the switch makes any unmatched text leave nothing. A null value
				// throws at ToLower after this reset, so the field is already nothing when the
				// exception leaves the setter.
				coUploadType = UploadTypeEnum.nothing;
				switch (value.ToLower())
				{
					case "portable":
						{
							coUploadType = UploadTypeEnum.portable;
							break;
						}

					case "setup":
						{
							coUploadType = UploadTypeEnum.setup;
							break;
						}

					// "existingappv" is an alias, so reading the property back afterwards gives
					// "appv", not the text that was set.
					case "appv":
					case "existingappv":
						{
							coUploadType = UploadTypeEnum.appv;
							break;
						}

					case "macos":
						{
							coUploadType = UploadTypeEnum.macos;
							break;
						}

					case "macosportable":
						{
							coUploadType = UploadTypeEnum.macosportable;
							break;
						}

					// Likewise "existingmsix" reads back as "msix".
					case "msix":
					case "existingmsix":
						{
							coUploadType = UploadTypeEnum.msix;
							break;
						}
					case "legacywiz":
						{
							coUploadType = UploadTypeEnum.legacywiz;
							break;
						}
				}
			}
		}
	

		/// <summary>
		/// Direct enum access; unlike the string setter, it accepts any member without mapping.
		/// </summary>
		public NextFastPackageTypeEnum NextFastPackageType
		{
			get
			{
				return coNextFastPackageType;
			}
			set
			{
				coNextFastPackageType = value;
			}
		}

		
		/// <summary>
		/// Case-insensitive mapping of six names; for example, "MSI" gives msi and "zip" gives
		/// nothing.
		/// </summary>
		public string NextFastPackageTypeAsString
		{
			get
			{
				return coNextFastPackageType.ToString();
			}
			set
			{
				// Same reset-first pattern as UploadTypeAsString: text that matches no case, such
				// as an empty string, leaves nothing.
				coNextFastPackageType = NextFastPackageTypeEnum.nothing;
				switch (value.ToLower())
				{
					case "msix":
						{
							coNextFastPackageType = NextFastPackageTypeEnum.msix;
							break;
						}

					case "msi":
						{
							coNextFastPackageType = NextFastPackageTypeEnum.msi;
							break;
						}

					case "silent":
						{
							coNextFastPackageType = NextFastPackageTypeEnum.silent;
							break;
						}
					case "appv":
						{
							coNextFastPackageType = NextFastPackageTypeEnum.appv;
							break;
						}
					case "font":
						{
							coNextFastPackageType = NextFastPackageTypeEnum.font;
							break;
						}
					case "vsix":
						{
							coNextFastPackageType = NextFastPackageTypeEnum.vsix;
							break;
						}
				}
			}
		}

		private string csManifestFile = "";
		/// <summary>
		/// Starts as an empty XDocument. ManifestFile only stores a path, and setting it does not
		/// load or replace this document.
		/// </summary>
		private XDocument coManifestDocument = new XDocument();

		public string ManifestFile
		{
			get
			{
				return csManifestFile;
			}
			set
			{
				csManifestFile = value;
			}
		}

		public XDocument ManifestDocument
		{
			get
			{
				return coManifestDocument;
			}
			set
			{
				coManifestDocument = value;
			}
		}

		/// <summary>
		/// Accepts every UploadTypeEnum member, including vdi and isoimage, which the string setter
		/// never produces.
		/// </summary>
		public UploadTypeEnum UploadType
		{
			get
			{
				return coUploadType;
			}
			set
			{
				coUploadType = value;
			}
		}

		#region External Properties 
		/// <summary>
		/// The properties in this region mostly store and return their field with no validation, so
		/// null or empty values are kept as given. MainInstallFolderx86 and MainInstallFolderx64
		/// are the exceptions, since they rewrite slashes.
		/// </summary>
		public string MSStoreXMLPath
		{
			get
			{
				return csMSStoreXMLPath;
			}
			set
			{
				csMSStoreXMLPath = value;
			}
		}

		public string MSStoreXPXMLPath
		{
			get
			{
				return csMSStoreXPXMLPath;
			}
			set
			{
				csMSStoreXPXMLPath = value;
			}
		}

		public string ManifestAppName
		{
			get
			{
				return csManifestAppName;
			}
			set
			{
				csManifestAppName = value;
			}
		}

		public string ManifestPublisher
		{
			get
			{
				return csManifestPublisher;
			}
			set
			{
				csManifestPublisher = value;
			}
		}

		public string MSStoreType
		{
			get
			{
				return csMSStoreType;
			}
			set
			{
				csMSStoreType = value;
			}
		}
		public string MSStoreScope
		{
			get
			{
				return csMSStoreScope;
			}
			set
			{
				csMSStoreScope = value;
			}
		}

		public string WinGetXMLPath
		{
			get
			{
				return csWinGetXMLPath;
			}
			set
			{
				csWinGetXMLPath = value;
			}
		}

		public string MSStoreDisplayname
		{
			get
			{
				return csMSStoreDisplayname;
			}
			set
			{
				csMSStoreDisplayname = value;
			}
		}

		public string FamilyId
		{
			get
			{
				return csFamilyId;
			}
			set
			{
				csFamilyId = value;
			}
		}
		public string PublicFamilyId
		{
			get
			{
				return csPublicFamilyId;
			}
			set
			{
				csPublicFamilyId = value;
			}
		}

		public string MainInstallFolderx86
		{
			get
			{
				return csMainInstallFolderx86;
			}
			set
			{
				// Turns forward slashes into backslashes, so "Program Files/App/bin" is stored as
				// "Program Files\App\bin". A null value throws here.
				csMainInstallFolderx86 = value.Replace("/", @"\");
			}
		}
		public string MainInstallFolderx64
		{
			get
			{
				return csMainInstallFolderx64;
			}
			set
			{
				// Same normalisation as the x86 folder; text that already uses backslashes is
				// stored unchanged.
				csMainInstallFolderx64 = value.Replace("/", @"\");
			}
		}
		public string LogFile
		{
			get
			{
				return csLogFile;
			}
			set
			{
				csLogFile = value;
			}
		}

		public string ImageLogoPath
		{
			get
			{
				return csImageLogoPath;
			}
			set
			{
				csImageLogoPath = value;
			}
		}

		public string ImageLogoPathSVG
		{
			get
			{
				return csImageLogoPathSVG;
			}
			set
			{
				csImageLogoPathSVG = value;
			}
		}

		

		public string AppleDeveloperID
		{
			get
			{
				return csAppleDeveloperID;
			}
			set
			{
				csAppleDeveloperID = value;
			}
		}

		public string ImageOverlayPath
		{
			get
			{
				return csImageOverlayPath;
			}
			set
			{
				csImageOverlayPath = value;
			}
		}

		public string MainInstallExe
		{
			get
			{
				return csMainInstallExe;
			}
			set
			{
				csMainInstallExe = value;
			}
		}

		public string InternalId
		{
			get
			{
				return csInternalId;
			}
			set
			{
				csInternalId = value;
			}
		}

		public string DescriptionEN
		{
			get
			{
				return csDescriptionEN;
			}
			set
			{
				csDescriptionEN = value;
			}
		}

		public string DescriptionDE
		{
			get
			{
				return csDescriptionDE;
			}
			set
			{
				csDescriptionDE = value;
			}
		}

		public string DescriptionFR
		{
			get
			{
				return csDescriptionFR;
			}
			set
			{
				csDescriptionFR = value;
			}
		}

		public string DescriptionIT
		{
			get
			{
				return csDescriptionIT;
			}
			set
			{
				csDescriptionIT = value;
			}
		}

		public string DescriptionES
		{
			get
			{
				return csDescriptionES;
			}
			set
			{
				csDescriptionES = value;
			}
		}

		public string UploadedPath
		{
			get
			{
				return csUploadedPath;
			}
			set
			{
				csUploadedPath = value;
			}
		}

		public string AdditionalFilesPath
		{
			get
			{
				return csAdditionalFilesPath;
			}
			set
			{
				csAdditionalFilesPath = value;
			}
		}

		public string DeliveriesSetupPath
		{
			get
			{
				return csDeliveriesSetupPath;
			}
			set
			{
				csDeliveriesSetupPath = value;
			}
		}

		public string InstallFix
		{
			get
			{
				return csInstallFix;
			}
			set
			{
				csInstallFix = value;
			}
		}

		public string InstallFixParameter
		{
			get
			{
				return csInstallFixParameter;
			}
			set
			{
				csInstallFixParameter = value;
			}
		}

		public string ConfigItemFiles
		{
			get
			{
				return csConfigItemFiles;
			}
			set
			{
				csConfigItemFiles = value;
			}
		}

		public string ConfigItemShortcuts
		{
			get
			{
				return csConfigItemShortcuts;
			}
			set
			{
				csConfigItemShortcuts = value;
			}
		}

		public string ConfigItemReg
		{
			get
			{
				return csConfigItemReg;
			}
			set
			{
				csConfigItemReg = value;
			}
		}

		public string InstallFixParameter0
		{
			get
			{
				return csInstallFixParameter0;
			}
			set
			{
				csInstallFixParameter0 = value;
			}
		}

		public string InstallFixParameter1
		{
			get
			{
				return csInstallFixParameter1;
			}
			set
			{
				csInstallFixParameter1 = value;
			}
		}

		public string InstallFixParameter2
		{
			get
			{
				return csInstallFixParameter2;
			}
			set
			{
				csInstallFixParameter2 = value;
			}
		}

		public string InstallFixParameter3
		{
			get
			{
				return csInstallFixParameter3;
			}
			set
			{
				csInstallFixParameter3 = value;
			}
		}

		public string InstallFixParameter4
		{
			get
			{
				return csInstallFixParameter4;
			}
			set
			{
				csInstallFixParameter4 = value;
			}
		}

		public string InstallFixParameter5
		{
			get
			{
				return csInstallFixParameter5;
			}
			set
			{
				csInstallFixParameter5 = value;
			}
		}

		public string UploadParameter0
		{
			get
			{
				return csUploadParameter0;
			}
			set
			{
				csUploadParameter0 = value;
			}
		}

		public string UploadParameter1
		{
			get
			{
				return csUploadParameter1;
			}
			set
			{
				csUploadParameter1 = value;
			}
		}

		public string UploadParameter2
		{
			get
			{
				return csUploadParameter2;
			}
			set
			{
				csUploadParameter2 = value;
			}
		}

		public string UploadParameter3
		{
			get
			{
				return csUploadParameter3;
			}
			set
			{
				csUploadParameter3 = value;
			}
		}

		public string UploadParameter4
		{
			get
			{
				return csUploadParameter4;
			}
			set
			{
				csUploadParameter4 = value;
			}
		}

		public string UploadParameter5
		{
			get
			{
				return csUploadParameter5;
			}
			set
			{
				csUploadParameter5 = value;
			}
		}

		public string UploadParameter6
		{
			get
			{
				return csUploadParameter6;
			}
			set
			{
				csUploadParameter6 = value;
			}
		}

		public string UploadParameter7
		{
			get
			{
				return csUploadParameter7;
			}
			set
			{
				csUploadParameter7 = value;
			}
		}

		public string UploadParameter8
		{
			get
			{
				return csUploadParameter8;
			}
			set
			{
				csUploadParameter8 = value;
			}
		}

		public string UploadParameter9
		{
			get
			{
				return csUploadParameter9;
			}
			set
			{
				csUploadParameter9 = value;
			}
		}

		public string DeliveriesSetupCorePath
		{
			get
			{
				return csDeliveriesSetupCorePath;
			}
			set
			{
				csDeliveriesSetupCorePath = value;
			}
		}

		/// <summary>
		/// This and the other table setters replace the whole table. The new table isn't checked
		/// against the constructor's columns, so code that reads columns such as "lookfor" relies
		/// on the caller supplying them.
		/// </summary>
		public DataTable VirtualMappingTable
		{
			get
			{
				return coVirtualMappingTable;
			}
			set
			{
				coVirtualMappingTable = value;
			}
		}

		public DataTable ShortcutTable
		{
			get
			{
				return coShortcutTable;
			}
			set
			{
				coShortcutTable = value;
			}
		}
        
		public DataTable ProgIdTable
		{
			get
			{
				return coProgIdTable;
			}
			set
			{
				coProgIdTable = value;
			}
		}

		public DataTable ContextMenuTable
		{
			get
			{
				return coContextMenuTable;
			}
			set
			{
				coContextMenuTable = value;
			}
		}

		public DataTable CapabilitiesTable
		{
			get
			{
				return coCapabilitiesTable;
			}
			set
			{
				coCapabilitiesTable = value;
			}
		}
		public DataTable ClassTable
		{
			get
			{
				return coClassTable;
			}
			set
			{
				coClassTable = value;
			}
		}
		public DataTable PublicExeTable
		{
			get
			{
				return coPublicExeTable;
			}
			set
			{
				coPublicExeTable = value;
			}
		}

        
		public DataTable ExtensionTable
		{
			get
			{
				return coExtensionTable;
			}
			set
			{
				coExtensionTable = value;
			}
		}

		public DataTable VerbTable
		{
			get
			{
				return coVerbTable;
			}
			set
			{
				coVerbTable = value;
			}
		}

		public DataTable ApplicationTable
		{
			get
			{
				return coApplicationTable;
			}
			set
			{
				coApplicationTable = value;
			}
		}

		public DataTable MSIPropertyTable
		{
			get
			{
				return coMSIPropertyTable;
			}
			set
			{
				coMSIPropertyTable = value;
			}
		}

		public DataTable MSIFeatureTable
		{
			get
			{
				return coMSIFeatureTable;
			}
			set
			{
				coMSIFeatureTable = value;
			}
		}

		public DataTable MSIRegistryTable
		{
			get
			{
				return coMSIRegistryTable;
			}
			set
			{
				coMSIRegistryTable = value;
			}
		}

		public DataTable MSIShortcutTable
		{
			get
			{
				return coMSIShortcutTable;
			}
			set
			{
				coMSIShortcutTable = value;
			}
		}

		public DataTable MSILaunchConditionTable
		{
			get
			{
				return coMSILaunchConditionTable;
			}
			set
			{
				coMSILaunchConditionTable = value;
			}
		}

		

		
		/// <summary>
		/// Replacing this table drops the type/name/parameter0/parameter1 schema unless the new
		/// table has it.
		/// </summary>
		public DataTable FastWrapperParameterTable
		{
			get
			{
				return coFastWrapperParameterTable;
			}
			set
			{
				coFastWrapperParameterTable = value;
			}
		}

		public string ReleaseComment
		{
			get
			{
				return csReleaseComment;
			}
			set
			{
				csReleaseComment = value;
			}
		}

		public SelectedTypeEnum SelectedType
		{
			get
			{
				return coSelectedType;
			}
			set
			{
				coSelectedType = value;
			}
		}
		/// <summary>
		/// Write-only. The value is reset to nothing first and then parsed, so text Enum.Parse
		/// rejects (null, empty or an unknown name) is swallowed by the empty catch and leaves
		/// nothing.
		/// </summary>
		public string SelectedTypeAsString
		{
			set
			{
				coSelectedType = SelectedTypeEnum.nothing;
				try
				{
					// This Enum.Parse overload is case-sensitive, so a name must match the member
					// exactly. It also accepts a numeric string such as "2", which is cast to the
					// enum even when no member has that value.
					coSelectedType = (SelectedTypeEnum)Enum.Parse(typeof(SelectedTypeEnum), value);
				}
				catch
				{
				}
			}
		}

		public string SelectedSubTypeAsString
		{
			set
			{
				coSelectedSubType = SelectedSubTypeEnum.nothing;
				try
				{
					// Same parse-and-swallow behaviour for the sub-type: a rejected value leaves
					// SelectedSubTypeEnum.nothing with no error reported.
					coSelectedSubType = (SelectedSubTypeEnum)Enum.Parse(typeof(SelectedSubTypeEnum), value);
				}
				catch
				{
				}
			}
		}
		public SelectedSubTypeEnum SelectedSubType
		{
			get
			{
				return coSelectedSubType;
			}
			set
			{
				coSelectedSubType = value;
			}
		}

		/// <summary>
		/// The camelCase names are the ones GeneratePackage sets; deliveriesSetupPath and
		/// deliveriesSetupCorePath share their fields with DeliveriesSetupPath/DeliveriesSetupCorePath.
		/// </summary>

		public string DeployPath
		{
			get
			{
				return csDeployPath;
			}
			set
			{
				csDeployPath = value;
			}
		}

		public string ReleaseName
		{
			get
			{
				return csReleaseName;
			}
			set
			{
				csReleaseName = value;
			}
		}

		public string Version
		{
			get
			{
				return csVersion;
			}
			set
			{
				csVersion = value;
			}
		}

		public string ForceUninstallKey
		{
			get
			{
				return csForceUninstallkey;
			}
			set
			{
				csForceUninstallkey = value;
			}
		}

		public string Languages
		{
			get
			{
				return csLanguages;
			}
			set
			{
				csLanguages = value;
			}
		}

		public string OriginalSoftwareId
		{
			get
			{
				return csOriginalSoftwareId;
			}
			set
			{
				csOriginalSoftwareId = value;
			}
		}

		public string UploadedMainFile
		{
			get
			{
				return csUploadedMainFile;
			}
			set
			{
				csUploadedMainFile = value;
			}
		}

		public string ExtractedPath
		{
			get
			{
				return csExtractedPath;
			}
			set
			{
				csExtractedPath = value;
			}
		}

		public string ExtractedMainFile
		{
			get
			{
				return csExtractedMainFile;
			}
			set
			{
				csExtractedMainFile = value;
			}
		}

		public string TempPath
		{
			get
			{
				return csTempPath;
			}
			set
			{
				csTempPath = value;
			}
		}

		public string ImagePath
		{
			get
			{
				return csImagePath;
			}
			set
			{
				csImagePath = value;
			}
		}

		public string FinalPath
		{
			get
			{
				return csFinalPath;
			}
			set
			{
				csFinalPath = value;
			}
		}

		public string FinalZipPath
		{
			get
			{
				return csFinalZipPath;
			}
			set
			{
				csFinalZipPath = value;
			}
		}

		public string SnapshotPath
		{
			get
			{
				return csSnapshotPath;
			}
			set
			{
				csSnapshotPath = value;
			}
		}

		public string MSStoreDownloader
		{
			get
			{
				return csMSStoreDownloader;
			}
			set
			{
				csMSStoreDownloader = value;
			}
		}

		public string DMGLabel
		{
			get
			{
				return csDMGLabel;
			}
			set
			{
				csDMGLabel = value;
			}
		}

		public string SigningServer
		{
			get
			{
				return csSigningServer;
			}
			set
			{
				csSigningServer = value;
			}
		}

		/// <summary>
		/// Returns the 7-Zip default path until a caller sets it; the name begins with a word
		/// because a C# identifier can't start with a digit.
		/// </summary>
		public string sevenzPath
		{
			get
			{
				return cs7zPath;
			}
			set
			{
				cs7zPath = value;
			}
		}

		public string gscaperPath
		{
			get
			{
				return csgscaperPath;
			}
			set
			{
				csgscaperPath = value;
			}
		}

		public string icnsreaderPath
		{
			get
			{
				return csicnsreaderPath;
			}
			set
			{
				csicnsreaderPath = value;
			}
		}

		public string azuresignPath
		{
			get
			{
				return csazuresignPath;
			}
			set
			{
				csazuresignPath = value;
			}
		}

		public string plutilPath
		{
			get
			{
				return csplutilPath;
			}
			set
			{
				csplutilPath = value;
			}
		}

		public string officePath
		{
			get
			{
				return csofficePath;
			}
			set
			{
				csofficePath = value;
			}
		}

		public string psfPath
		{
			get
			{
				return cspsfPath;
			}
			set
			{
				cspsfPath = value;
			}
		}

		public string appVPath
		{
			get
			{
				return csAppVPath;
			}
			set
			{
				csAppVPath = value;
			}
		}

		public string appVExternalPath
		{
			get
			{
				return csAppVExternalPath;
			}
			set
			{
				csAppVExternalPath = value;
			}
		}

		public string deliveriesSetupPath
		{
			get
			{
				return csDeliveriesSetupPath;
			}
			set
			{
				csDeliveriesSetupPath = value;
			}
		}

		public string deliveriesSetupMacPath
		{
			get
			{
				return csDeliveriesSetupMacPath;
			}
			set
			{
				csDeliveriesSetupMacPath = value;
			}
		}

		public string deliveriesSetupCorePath
		{
			get
			{
				return csDeliveriesSetupCorePath;
			}
			set
			{
				csDeliveriesSetupCorePath = value;
			}
		}

		public string makeAppXPath
		{
			get
			{
				return csMakeAppXPath;
			}
			set
			{
				csMakeAppXPath = value;
			}
		}

		public string makePriPath
		{
			get
			{
				return csMakePriPath;
			}
			set
			{
				csMakePriPath = value;
			}
		}

		public string deployTemplatePath
		{
			get
			{
				return csDeployTemplatePath;
			}
			set
			{
				csDeployTemplatePath = value;
			}
		}

		/// <summary>
		/// Returns the default distinguished name from csCertificatePublisher until a caller
		/// replaces it; the text is neither parsed nor validated here.
		/// </summary>
		public string certificatePublisher
		{
			get
			{
				return csCertificatePublisher;
			}
			set
			{
				csCertificatePublisher = value;
			}
		}

		/// <summary>
		/// The signing-related properties from here to signToolPath store their strings unchanged
		/// and start empty.
		/// </summary>
		public string signToolCertificate
		{
			get
			{
				return csSignToolCertificate;
			}
			set
			{
				csSignToolCertificate = value;
			}
		}

		public string certificateKVU
		{
			get
			{
				return csCertificateKVU;
			}
			set
			{
				csCertificateKVU = value;
			}
		}

		public string certificateKVT
		{
			get
			{
				return csCertificateKVT;
			}
			set
			{
				csCertificateKVT = value;
			}
		}

		public string certificateKVI
		{
			get
			{
				return csCertificateKVI;
			}
			set
			{
				csCertificateKVI = value;
			}
		}

		public string certificateKVS
		{
			get
			{
				return csCertificateKVS;
			}
			set
			{
				csCertificateKVS = value;
			}
		}

		public string certificateKVC
		{
			get
			{
				return csCertificateKVC;
			}
			set
			{
				csCertificateKVC = value;
			}
		}

		public string signToolPath
		{
			get
			{
				return csSignToolPath;
			}
			set
			{
				csSignToolPath = value;
			}
		}

		public string inTuneWinAppUtilPath
		{
			get
			{
				return csInTuneWinAppUtilPath;
			}
			set
			{
				csInTuneWinAppUtilPath = value;
			}
		}

		public string inTuneMacAppUtilPath
		{
			get
			{
				return csInTuneMacAppUtilPath;
			}
			set
			{
				csInTuneMacAppUtilPath = value;
			}
		}

		public string msiTemplate
		{
			get
			{
				return csMSITemplate;
			}
			set
			{
				csMSITemplate = value;
			}
		}

		public ArchitectureType Architecture
		{
			get
			{
				return coArchitecture;
			}
			set
			{
				coArchitecture = value;
			}
		}

		/// <summary>
		/// Reads back the enum member name ("x86", "x64", "arm", "arm64"). Matching on set is
		/// case-insensitive; "amd64" counts as x64, and any other text (e.g. "neutral") gives x86.
		/// </summary>
		public string ArchitectureAsString
		{
			get
			{
				return coArchitecture.ToString();
			}
			set
			{
				// x86 is set before the switch, so it is what any text outside the listed cases
				// ends with.
				coArchitecture = ArchitectureType.x86;
				// A null value throws at ToLower after the field has already been set to x86.
				switch (value.ToLower())
				{
					case "x64":
					case "amd64":
						{
							coArchitecture = ArchitectureType.x64;
							break;
						}
					case "arm":
						{
							coArchitecture = ArchitectureType.arm;
							break;
						}
					case "arm64":
						{
							coArchitecture = ArchitectureType.arm64;
							break;
						}
				}
			}
		}

		/// <summary>
		/// Read-only text form of coTargetType; no setter exists, so this string can't change the
		/// target type.
		/// </summary>
		public string TargetTypeAsString
		{
			get
			{
				return coTargetType.ToString();
			}
		}

		/// <summary>
		/// Languages holds "EN" or a list such as "EN;DE" (or "EN,DE"). RealLanguages gives the single
		/// language, or "ML" for several (as the download naming does).
		/// </summary>
		public string RealLanguages
		{
			get
			{
				// Trimming first means " EN " gives "EN". Case is kept, so "de" stays lower-case
				// here and RealLanguages3 upper-cases it.
				string lsLanguages = csLanguages.Trim();
				// Any separator means several languages: "EN;DE" and "EN,DE" both give "ML". A
				// single code, or an empty string, is returned as trimmed.
				if (lsLanguages.Contains(";") || lsLanguages.Contains(","))
				{
					return "ML";
				}
				return lsLanguages;
			}
		}

		/// <summary>
		/// Three-letter form of the language: DEU, ENU, FRA, ITA, SVE, ESN; several or no languages
		/// give "MUI".
		/// </summary>
		public string RealLanguages3
		{
			get
			{
				// Works on the upper-cased RealLanguages result, so "de" maps to "DEU". A literal
				// "ML" in Languages is treated the same as a list.
				switch (RealLanguages.ToUpper())
				{
					case "DE":
						return "DEU";
					case "EN":
						return "ENU";
					case "FR":
						return "FRA";
					case "IT":
						return "ITA";
					case "SE":
						return "SVE";
					case "ES":
						return "ESN";
					case "ML":
					case "":
						return "MUI";
				}
				// Codes outside the table come back upper-cased but otherwise unchanged, so "nl"
				// gives "NL" rather than a three-letter form.
				return RealLanguages.ToUpper();
			}
		}

		#endregion
	}
}
