/*
 * Builds deploy XML for a software release and renders an HTML preview of a package's shortcuts as
 * a start-menu grid. It also supplies a fixed list of download-name options. GetXMLForDeployId
 * takes the stored XML from the database, or else the deploy.xml inside the release's zip (read by
 * GetXMLDocFromZip), or else a generated skeleton. It then loads the result into
 * clsNextFastPackage and overlays product, version, release, manufacturer, languages and
 * architecture from the joined release rows. GetShortcuts places shortcut rows into a DataTable of
 * iX/iY cells through GetShortcuts_Fill, fills gaps and background colours, then walks that grid
 * to render a Web Forms Table into an HTML string.
 */
using Ionic.Zip;
using OffregLib;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// Returns an empty XmlDocument when the file does not exist or no entry's full name equals
        /// "deploy.xml" ignoring case. An entry inside a subfolder, such as "x/deploy.xml",
        /// therefore does not match. Only the first match is extracted, into memory.
        /// </summary>
        static XmlDocument GetXMLDocFromZip(string lsFileName)
		{
			bool bDeployFound = false;
			XmlDocument loXMLDocument = new XmlDocument();
			if (!File.Exists(lsFileName))
			{	return loXMLDocument;
			}
			ZipFile loZipFile = new ZipFile();
			MemoryStream loMemoryStream = new MemoryStream();
            // The archive is read inside a using block, so it is disposed once the loop ends; by
            // then the extracted bytes already sit in the memory stream.
            using (var loZipFile2 = Ionic.Zip.ZipFile.Read(lsFileName))
            {
                foreach(ZipEntry loZipEntry in loZipFile2)
                {
			        if (loZipEntry.FileName.ToLower() == "deploy.xml")
			        {	
				        loZipEntry.Extract(loMemoryStream);
				        bDeployFound = true;
				        break;
			        }
                }
            }
			if (bDeployFound)
			{	
				// Extract leaves the stream positioned at its end, so it must be rewound or
				// ReadToEnd would return an empty string.
				loMemoryStream.Position = 0;
				StreamReader loStreamReader = new StreamReader(loMemoryStream);
				string lsXML = loStreamReader.ReadToEnd();
				// Every occurrence of "utf-16" in the text becomes "utf-8", not only the one in
				// the declaration. The string is then parsed directly, so malformed XML throws out
				// of this method.
				lsXML = lsXML.Replace("utf-16", "utf-8");
				loXMLDocument.LoadXml(lsXML);
			}
			loMemoryStream.Close();
			loMemoryStream.Dispose();
			return loXMLDocument;
		}
		
		
		/// <summary>
		/// Resolves XML in three steps: pe_deploy.DeployXML for the id, then deploy.xml from the
		/// release zip under lsMapPath, then a generated skeleton. Whatever is found is flattened
		/// to one line and, when lbUseDoubleBackSlash is set, escaped. It is then rebuilt through
		/// clsNextFastPackage for each joined release row. An empty lsDeployId skips both lookups
		/// and goes straight to the skeleton.
		/// </summary>
		public static string GetXMLForDeployId(string lsDeployId, bool lbUseDoubleBackSlash, ref clsDB lcDB, string lsMapPath)
		{	string lsDeployXML = "";
			if (lsDeployId != "")
			{	
				string lsReleaseId = "";
				string lsClientId = "";
				string lsSQL = "";
				lsSQL += "SELECT * FROM [pe_Software] ";
				lsSQL += "JOIN [pe_Package] ON [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId] ";
				lsSQL += "JOIN [pe_Release] ON [pe_Release].[PackageId]=[pe_Package].[PackageId] ";
				lsSQL += "JOIN [pe_DeployXML] on [pe_DeployXML].[ReleaseId]=[pe_Release].[ReleaseId] ";
				lsSQL += "JOIN [pe_Manufacturer] on [pe_Manufacturer].[ManufacturerId]=[pe_Software].[ManufacturerId] ";
				lsSQL += "WHERE [pe_DeployXML].[DeployId]='" + EscapeSqlValue(lsDeployId) + "' ";
				// If several rows match, the last row's release and client ids win; with none,
				// both stay empty and the zip path below contains empty segments.
				foreach (DataRow loDataRow in lcDB.GetDataTable(lsSQL, true).Rows)
				{	
					lsReleaseId = loDataRow["releaseid"].ToString();
					lsClientId = loDataRow["client_id"].ToString();
				}
				
				// Stored XML in pe_deploy takes precedence over the zip; if several rows come
				// back, the last one's value is kept.
				foreach (DataRow loDataRow in lcDB.GetDataTable("select * from pe_deploy where id='" + EscapeSqlValue(lsDeployId) + "'", true).Rows)
				{	
					lsDeployXML = loDataRow["DeployXML"].ToString();
				}
				
				if (lsDeployXML == "")
				{	
					// For client "c1" and release "r1" the archive looked for is
					// <lsMapPath>\…\clients\c1\pesetup\packages\r1.zip.
					if (File.Exists (lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + lsReleaseId + ".zip") == true)
					{	
						XmlDocument loXMLDocSource = GetXMLDocFromZip (lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + lsReleaseId + ".zip");
						
						// Serializes the loaded document back to text. A zip without deploy.xml
						// gives an empty document, which leaves the string empty and so leads to
						// the skeleton below.
						StringWriter loStringWriter = new StringWriter();
						XmlTextWriter loXMLTextWriter = new XmlTextWriter(loStringWriter);
						loXMLDocSource.WriteTo(loXMLTextWriter);
						lsDeployXML = loStringWriter.ToString();
					}
				}
			}
			
			// "\r\n" is removed before lone "\r" and "\n", so each Windows line break disappears
			// as a unit and the XML ends up on one line. Tabs become single spaces.
			lsDeployXML = lsDeployXML.Replace("\r\n", string.Empty);
			lsDeployXML = lsDeployXML.Replace("\r", string.Empty);
			lsDeployXML = lsDeployXML.Replace("\n", string.Empty);
			lsDeployXML = lsDeployXML.Replace("\t", " ");
			lsDeployXML = lsDeployXML.Replace("'", "'");
			
			// The catch is empty. Any exception in the skeleton, the query or clsNextFastPackage
			// leaves lsDeployXML at its last assigned value, which is then returned as it stands.
			try
			{	
				// The skeleton uses the current year as productversion, a new upper-case GUID in
				// braces as productcode, and today's date as yyyy-MM-dd. Install, uninstall and
				// repair each hold a single abort with exit code 0.
				if (lsDeployXML == "")
				{	lsDeployXML = "<?xml version=\"1.0\" encoding=\"utf-8\"?><?xml-stylesheet type=\"text/xsl\" href=\"deploy.xsl\"?><deploy xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"deploy.xsd\"><metadata><productname>New Software</productname><productversion>" + DateTime.Now.Year.ToString() + "</productversion><productcode>{" + System.Guid.NewGuid().ToString().ToUpper() + "}</productcode><manufacturer>Fentatia</manufacturer><packager>deliveries</packager><creationdate>" + DateTime.Now.ToString("yyyy-MM-dd") + "</creationdate><type>MSI</type><releaseversion>1.0.0.0</releaseversion><languages>EN,DE,FR,ES,IT</languages></metadata><install><tasks><abort exitcode=\"0\" /></tasks></install><uninstall><tasks><abort exitcode=\"0\" /></tasks></uninstall><repair><tasks><abort exitcode=\"0\" /></tasks></repair></deploy>";
				}
				
				// Backslashes are doubled, so C:\Temp becomes C:\\Temp, and apostrophes become
				// &apos;. This happens before clsNextFastPackage parses the text, so these escapes
				// are part of what it loads.
				if (lbUseDoubleBackSlash)
				{
					lsDeployXML = lsDeployXML.Replace("\\", "\\\\");
					lsDeployXML = lsDeployXML.Replace("'", "&apos;");
				}
				
				string lsSQL = "";
				lsSQL += "SELECT * FROM [pe_Software] ";
				lsSQL += "JOIN [pe_Package] ON [pe_Package].[SoftwareId]=[pe_Software].[SoftwareId] ";
				lsSQL += "JOIN [pe_Release] ON [pe_Release].[PackageId]=[pe_Package].[PackageId] ";
				lsSQL += "JOIN [pe_DeployXML] on [pe_DeployXML].[ReleaseId]=[pe_Release].[ReleaseId] ";
				lsSQL += "JOIN [pe_Manufacturer] on [pe_Manufacturer].[ManufacturerId]=[pe_Software].[ManufacturerId] ";
				lsSQL += "WHERE [pe_DeployXML].[DeployId]='" + EscapeSqlValue(lsDeployId) + "' ";
				// The same join as above. Each row reloads lsDeployXML, which after the first row
				// is the previous row's beautified output, so with several rows the last one's
				// values end up on top. With no rows the XML is returned without any overlay.
				foreach (DataRow loDataRow in lcDB.GetDataTable(lsSQL, true).Rows)
				{	clsNextFastPackage loNextFastPackage = new clsNextFastPackage();
					loNextFastPackage.LoadXML(lsDeployXML);
					loNextFastPackage.Product = loDataRow["Product"].ToString();
					loNextFastPackage.Version = loDataRow["Version"].ToString();
					loNextFastPackage.ReleaseName = loDataRow["releasename"].ToString();
					loNextFastPackage.Manufacturer = loDataRow["manufacturertitle"].ToString();
					loNextFastPackage.UninstallKey = loDataRow["uninstallkey"].ToString();
					
					string lsLanguages = "";
					// Builds a comma list from the package's language abbreviations. Rows EN and
					// DE give "EN,DE,", and the trailing comma is trimmed to "EN,DE".
					foreach (DataRow loDataRow3 in lcDB.GetDataTable("select * from pe_packagelanguages join pe_language on pe_language.language_id=pe_PackageLanguages.LanguageID where packageid='" + loDataRow["packageid"].ToString() + "'", true).Rows)
					{
						lsLanguages = lsLanguages + loDataRow3["abbreviation"].ToString() + ",";
						
					}
					if (lsLanguages.EndsWith(","))
					{	lsLanguages = lsLanguages.Substring(0, lsLanguages.Length - 1);
					}
					
					// A package with no language rows gets the fixed default list
					// "EN,DE,FR,IT,ES".
					if (lsLanguages == "")
					{	lsLanguages = "EN,DE,FR,IT,ES";
					}
					
					
					loNextFastPackage.Languages = lsLanguages;
					
					// Only this one architecture id, compared in lower case, maps to x64; any
					// other value, including an empty one, gives x86.
					if (loDataRow["architectureid"].ToString().ToLower() == "303678c9-c5f9-4221-9077-34f5c1f7df86")
					{
						loNextFastPackage.Architecture = clsNextFastPackage.ArchitectureType.x64;
					}
					else
					{
						loNextFastPackage.Architecture = clsNextFastPackage.ArchitectureType.x86;
					}
					
					
					// The beautified XML replaces lsDeployXML and becomes the return value unless
					// a later row or an exception intervenes.
					lsDeployXML = loNextFastPackage.BeautifyXML();
				}
			}
			catch
			{
			}
			
			return lsDeployXML;
		}
		
		/// <summary>
		/// Returns a fresh two-column table of display names and keys in a fixed order. Each key is
		/// the name's parts run together in lower case with separators dropped: "Product + Version"
		/// becomes "productversion", and "E-DWCL-PRODUCT-RELEASE-LNG" becomes
		/// "edwclproductreleaselng".
		/// </summary>
		public DataTable GetShopDownloadNames()
		{
			DataTable loDifferentNameTable = new DataTable();
			loDifferentNameTable.Columns.Add("name", Type.GetType("System.String"));
			loDifferentNameTable.Columns.Add("value", Type.GetType("System.String"));
			DataRow loNewDataRow = null;
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "ReleaseId";
			loNewDataRow["value"] = "releaseid";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "Product + Release";
			loNewDataRow["value"] = "productrelease";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "Product + Version";
			loNewDataRow["value"] = "productversion";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "Product + Release + Internal";
			loNewDataRow["value"] = "productreleaseinternal";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "Manufacturer + Product + Version";
			loNewDataRow["value"] = "manufacturerproductversion";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "Manufacturer + Product + Version + Release";
			loNewDataRow["value"] = "manufacturerproductversionrelease";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "Manufacturer + Product + Version + Release + Internal";
			loNewDataRow["value"] = "manufacturerproductversionreleaseinternal";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "Manufacturer + Product + Version + Architecture + Language";
			loNewDataRow["value"] = "manufacturerproductversionarchitecturelanguage";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "Manufacturer + Product + Version + Release + Architecture";
			loNewDataRow["value"] = "manufacturerproductversionreleasearchitecture";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "Manufacturer + Product + Version + Release + Language + Architecture";
			loNewDataRow["value"] = "manufacturerproductversionreleaselanguagearchitecture";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "Manufacturer + Product + Version + Release + Architecture + Language + Internal";
			loNewDataRow["value"] = "manufacturerproductversionreleasearchitecturelanguageinternal";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "Manufacturer + Product + Release";
			loNewDataRow["value"] = "manufacturerproductrelease";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "Manufacturer + Product + Release + Internal";
			loNewDataRow["value"] = "manufacturerproductreleaseinternal";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "Manufacturer + Product + Release + Architecture";
			loNewDataRow["value"] = "manufacturerproductreleasearchitecture";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "Manufacturer + Product + Release + Architecture + Language";
			loNewDataRow["value"] = "manufacturerproductreleasearchitecturelanguage";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "Manufacturer + Product + Release + Language + Type + Internal";
			loNewDataRow["value"] = "manufacturerproductreleaselanguagetypeinternal";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "PkgIdentifier + Manufacturer + Product + Version";
			loNewDataRow["value"] = "pkgidentifiermanufacturerproductversion";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "PkgIdentifier + Manufacturer + Product + Version + Release";
			loNewDataRow["value"] = "pkgidentifiermanufacturerproductversionrelease";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "PkgIdentifier + Manufacturer + Product + Release";
			loNewDataRow["value"] = "pkgidentifiermanufacturerproductrelease";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "PkgIdentifier + Manufacturer + Product + Release";
			loNewDataRow["value"] = "pkgidentifiermanufacturerproductrelease";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "E-DWCL-PRODUCT-RELEASE-LNG";
			loNewDataRow["value"] = "edwclproductreleaselng";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "Special";
			loNewDataRow["value"] = "special";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			loNewDataRow = loDifferentNameTable.NewRow();
			loNewDataRow["name"] = "Custom";
			loNewDataRow["value"] = "custom";
			loDifferentNameTable.Rows.Add(loNewDataRow);
			return loDifferentNameTable;
		}
		
		/// <summary>
		/// Renders an HTML table that lays out the packages' shortcuts as a start menu, with
		/// desktop icons on the right and a taskbar row at the bottom. lsPackageIds must hold at
		/// least one id, since element 0 is read unconditionally and alone decides the client and
		/// architecture. A null array or a query with no shortcut rows yields an empty string.
		/// </summary>
		public string GetShortcuts(string[] lsPackageIds, clsDB lcDB, string lsWebImageRoot, int liWidth, int liHeight)
		{
			// Opens the connection for the queries below; it is set back to false near the end of
			// the non-null branch.
			lcDB.Connected = true;
			StringBuilder loStringBuilder = new StringBuilder();
			System.Web.UI.HtmlTextWriter loHtmlTextWriter = new System.Web.UI.HtmlTextWriter(new StringWriter(loStringBuilder));
			clsString loString = new clsString();
			
			if (lsPackageIds != null)
			{	string lsOSTemplateID = "a1e7999e-07a7-4c83-9cbf-98ab2542ee89";
				string lsClientId = "";
				string lsArchitectureID = "6a737b5b-fc2f-4fed-bb87-26be4084a557";
				
				// The sync-element row matching the first id supplies the client and architecture
				// used for the OS template lookup.
				DataTable loDataTable = lcDB.GetDataTable("SELECT * FROM [ele_SyncElements] WHERE [sIdentifier]='" + EscapeSqlValue(lsPackageIds[0]) + "'", true);
				string[] lasSingleOrMultiPackageIds = new string[] { lsPackageIds[0] };
				
				if (loDataTable.Rows.Count > 0)
				{	lsClientId = loDataTable.Rows[0]["client_id"].ToString();
					lsArchitectureID = loDataTable.Rows[0]["architecture_id"].ToString();
				}
				
				loDataTable = null;
				
				// A single id is expanded through GetPackageIDsFromPackageID on a cloned
				// connection; several ids are used exactly as given.
				if (lsPackageIds.Length == 1)
				{	lasSingleOrMultiPackageIds = GetPackageIDsFromPackageID(lsPackageIds[0], lcDB.Clone());
				}
				else
				{	lasSingleOrMultiPackageIds = lsPackageIds;
				}
				
				lsOSTemplateID = GetActualOSTemplateID(lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientId + "'", true), lsClientId, lsArchitectureID);
				
				// For ids a and b the filter becomes "WHERE ([package_id]='a' OR [package_id]='b'
				// ) ". The Substring drops the final three characters "OR ". The ORDER BY decides
				// the order in which rows are placed into the grid below.
				string lsSQL = "";
				lsSQL += "SELECT * FROM [ele_vieShortcut] JOIN [ele_vieDirectory] ON [ele_vieDirectory].[table_id]=[ele_vieShortcut].[sDirectory] ";
				lsSQL += " WHERE (";
				foreach (string lsPackageId in lasSingleOrMultiPackageIds)
				{	lsSQL += "[ele_vieShortcut].[package_id]='" + EscapeSqlValue(lsPackageId) + "' OR ";
				}
				lsSQL = lsSQL.Substring(0, lsSQL.Length - 3);
				lsSQL += ") ";
				lsSQL += "ORDER BY [ele_vieDirectory].[sRoot] ASC, [ele_vieDirectory].[sPath] DESC, [ele_vieShortcut].[sFileName] ASC ";
				
				DataTable loShortcutTable = lcDB.GetDataTable(lsSQL, true);
				
				if (loShortcutTable.Rows.Count > 0)
				{	DataTable loMatrixTable = new DataTable();
					loMatrixTable.Columns.Add("iX", Type.GetType("System.Int32"));
					loMatrixTable.Columns.Add("iY", Type.GetType("System.Int32"));
					loMatrixTable.Columns.Add("table_id", Type.GetType("System.String"));
					loMatrixTable.Columns.Add("sText", Type.GetType("System.String"));
					loMatrixTable.Columns.Add("sIcon", Type.GetType("System.String"));
					loMatrixTable.Columns.Add("sTarget", Type.GetType("System.String"));
					loMatrixTable.Columns.Add("sBackColor", Type.GetType("System.String"));
					loMatrixTable.Columns.Add("sParent", Type.GetType("System.String"));
					loMatrixTable.Columns.Add("iIsDirectory", Type.GetType("System.Int32"));
					loMatrixTable.Columns.Add("iTopBorder", Type.GetType("System.Int32"));
					
					DataRow loDataRow = loMatrixTable.NewRow();
					loDataRow["iX"] = 0;
					loDataRow["iY"] = 7;
					loDataRow["sText"] = "Programs";
					loDataRow["sIcon"] = lsWebImageRoot + "folder_16.png";
					loDataRow["sBackColor"] = "#dddddd";
					loMatrixTable.Rows.Add(loDataRow);
					
					loDataRow = loMatrixTable.NewRow();
					
					loDataRow = loMatrixTable.NewRow();
					loDataRow["iX"] = 0;
					loDataRow["iY"] = 8;
					loDataRow["sText"] = "Favorites";
					loDataRow["sIcon"] = lsWebImageRoot + "folder_16.png";
					loDataRow["sBackColor"] = "#dddddd";
					loMatrixTable.Rows.Add(loDataRow);
					
					loDataRow = loMatrixTable.NewRow();
					loDataRow["iX"] = 0;
					loDataRow["iY"] = 9;
					loDataRow["sText"] = "Documents";
					loDataRow["sIcon"] = lsWebImageRoot + "folder_16.png";
					loDataRow["sBackColor"] = "#dddddd";
					loMatrixTable.Rows.Add(loDataRow);
					
					loDataRow = loMatrixTable.NewRow();
					loDataRow["iX"] = 0;
					loDataRow["iY"] = 10;
					loDataRow["sText"] = "Settings";
					loDataRow["sIcon"] = lsWebImageRoot + "transparent.png";
					loDataRow["sBackColor"] = "#dddddd";
					loMatrixTable.Rows.Add(loDataRow);
					
					loDataRow = loMatrixTable.NewRow();
					loDataRow["iX"] = 0;
					loDataRow["iY"] = 11;
					loDataRow["sText"] = "Search";
					loDataRow["sIcon"] = lsWebImageRoot + "transparent.png";
					loDataRow["sBackColor"] = "#dddddd";
					loMatrixTable.Rows.Add(loDataRow);
					
					loDataRow = loMatrixTable.NewRow();
					loDataRow["iX"] = 0;
					loDataRow["iY"] = 12;
					loDataRow["sText"] = "Help & Support";
					loDataRow["sIcon"] = lsWebImageRoot + "transparent.png";
					loDataRow["sBackColor"] = "#dddddd";
					loMatrixTable.Rows.Add(loDataRow);
					
					loDataRow = loMatrixTable.NewRow();
					loDataRow["iX"] = 0;
					loDataRow["iY"] = 13;
					loDataRow["sText"] = "Run";
					loDataRow["sIcon"] = lsWebImageRoot + "transparent.png";
					loDataRow["sBackColor"] = "#dddddd";
					loMatrixTable.Rows.Add(loDataRow);
					
					int liX = 0;
					int liY = 0;
					
					DataRow[] loRows = loShortcutTable.Select("sRoot='MStartMenuFolder'");
					if (loRows.Length > 0)
					{	liY = 6 - loRows.Length;
						loDataRow = loMatrixTable.NewRow();
						loDataRow["iX"] = 0;
						loDataRow["iY"] = liHeight - 10;
						loDataRow["sText"] = "______________________";
						loDataRow["sBackColor"] = "#dddddd";
						loMatrixTable.Rows.Add(loDataRow);
						GetShortcuts_Fill(0, 6 - loRows.Length, liWidth, loRows, loMatrixTable, lsWebImageRoot, "");
					}
					
					GetShortcuts_Fill(1, 7, liWidth, loShortcutTable.Select("sRoot='Mx86ProgramMenuFolder' OR sRoot='Mx64ProgramMenuFolder'"), loMatrixTable, lsWebImageRoot, "");
					
					loRows = loShortcutTable.Select("sRoot='MStartupFolder'");
					if (loRows.Length > 0)
					{	liY = 7;
						if (loMatrixTable.Select("iX=1", "iY DESC").Length > 0)
						{	liY = Convert.ToInt32(loMatrixTable.Select("iX=1", "iY DESC")[0]["iY"].ToString()) + 1;
						}
						loDataRow = loMatrixTable.NewRow();
						loDataRow["iX"] = 1;
						loDataRow["iY"] = liY;
						loDataRow["sText"] = "Startup";
						loDataRow["sBackColor"] = "#dddddd";
						loDataRow["iIsDirectory"] = 1;
						loDataRow["sIcon"] = lsWebImageRoot + "folder_16.png";
						loMatrixTable.Rows.Add(loDataRow);
						GetShortcuts_Fill(2, liY, liWidth, loRows, loMatrixTable, lsWebImageRoot, "Startup");
					}
					
					// GetShortcuts_Order runs on the placed grid before its height is measured.
					GetShortcuts_Order(loMatrixTable);
					
					// liMaxY becomes the largest iY in the grid, and stays liHeight if that lookup
					// throws.
					int liMaxY = liHeight;
					try
					{	liMaxY = Convert.ToInt32(loMatrixTable.Select("", "iY DESC")[0]["iY"]);
					}
					catch
					{
					}
					
					// Grows the height so the separator, Log Out and Shut Down rows at liHeight -
					// 2 to liHeight sit below all content. For example, liMaxY 18 and liHeight 20
					// give 22, placing them at 20 to 22.
					if (liHeight < liMaxY + 4)
					{	liHeight = liMaxY + 4;
					}
					
					for (int i = 14; i <= liHeight - 3; i++)
					{	loDataRow = loMatrixTable.NewRow();
						loDataRow["iX"] = 0;
						loDataRow["iY"] = i;
						loDataRow["sText"] = "&nbsp;";
						loDataRow["sBackColor"] = "#dddddd";
						loMatrixTable.Rows.Add(loDataRow);
					}
					loDataRow = loMatrixTable.NewRow();
					loDataRow["iX"] = 0;
					loDataRow["iY"] = liHeight - 2;
					loDataRow["sText"] = "______________________";
					loDataRow["sBackColor"] = "#dddddd";
					loMatrixTable.Rows.Add(loDataRow);
					loDataRow = loMatrixTable.NewRow();
					loDataRow["iX"] = 0;
					loDataRow["iY"] = liHeight - 1;
					loDataRow["sText"] = "Log Out";
					loDataRow["sIcon"] = lsWebImageRoot + "transparent.png";
					loDataRow["sBackColor"] = "#dddddd";
					loMatrixTable.Rows.Add(loDataRow);
					loDataRow = loMatrixTable.NewRow();
					loDataRow["iX"] = 0;
					loDataRow["iY"] = liHeight;
					loDataRow["sText"] = "Shut Down";
					loDataRow["sIcon"] = lsWebImageRoot + "transparent.png";
					loDataRow["sBackColor"] = "#dddddd";
					loMatrixTable.Rows.Add(loDataRow);
					
					// Scans column 0 top-down below liMaxY. From the first grey cell onward, every
					// line is made grey: existing cells are recoloured and missing ones are added
					// blank. Lines above that cell keep the blue default applied when rendering.
					bool lbDarkBlue = false;
					for (int liRow = 0; liRow < liMaxY; liRow++)
					{	DataRow[] loCellRows = loMatrixTable.Select("iX=0 AND iY=" + liRow.ToString());
						if (loCellRows.Length > 0 && loCellRows[0]["sBackColor"].ToString() == "#dddddd")
						{	lbDarkBlue = true;
						}
						if (lbDarkBlue)
						{	loCellRows = loMatrixTable.Select("iX=0 AND iY=" + liRow.ToString());
							if (loCellRows.Length > 0)
							{	loCellRows[0]["sBackColor"] = "#dddddd";
							}
							else
							{	loDataRow = loMatrixTable.NewRow();
								loDataRow["iX"] = 0;
								loDataRow["iY"] = liRow;
								loDataRow["sText"] = "&nbsp;";
								loDataRow["sBackColor"] = "#dddddd";
								loMatrixTable.Rows.Add(loDataRow);
							}
						}
					}
					
					for (int liColumn = 1; liColumn < 5; liColumn++)
					{	bool lbDarkBlue2 = false;
						for (int liRow = liMaxY; liRow > 0; liRow--)
						{	DataRow[] loCellRows = loMatrixTable.Select("iX=" + liColumn.ToString() + " AND iY=" + liRow.ToString());
							if (loCellRows.Length > 0 && loCellRows[0]["sBackColor"].ToString() == "#dddddd")
							{	lbDarkBlue2 = true;
							}
							if (lbDarkBlue2)
							{	if (loMatrixTable.Select("iX=" + (liColumn + 1).ToString() + " AND iY=" + liRow.ToString()).Length > 0)
								{	loCellRows = loMatrixTable.Select("iX=" + liColumn.ToString() + " AND iY=" + liRow.ToString());
									if (loCellRows.Length > 0)
									{	loCellRows[0]["sBackColor"] = "#dddddd";
									}
									else
									{	loDataRow = loMatrixTable.NewRow();
										loDataRow["iX"] = liColumn;
										loDataRow["iY"] = liRow;
										loDataRow["sText"] = "&nbsp;";
										loDataRow["sBackColor"] = "#dddddd";
										loMatrixTable.Rows.Add(loDataRow);
									}
								}
							}
						}
					}
					
					System.Web.UI.WebControls.Table loTable = new System.Web.UI.WebControls.Table();
					loTable.Style.Add("width", "100%");
					loTable.Style.Add("margin", "0px");
					loTable.Style.Add("padding", "0px");
					loTable.Style.Add("border-collapse", "collapse");
					loTable.Style.Add("border-spacing", "0px");
					
					liX = 0;
					liY = 0;
					
					// Header row: a blue cell spanning 6 columns, plus a right-hand cell for
					// desktop icons. That cell spans liHeight + 2 rows, which covers the header
					// and the liHeight + 1 grid rows. Its width is 1/(liWidth+1) of 100 percent,
					// rounded to an integer, so liWidth 5 gives 17%.
					System.Web.UI.WebControls.TableRow loTableRow = new System.Web.UI.WebControls.TableRow();
					loTableRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
					loTableRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
					loTableRow.Cells[0].ColumnSpan = 6;
					loTableRow.Cells[0].Style.Add("background-color", "#396da5");
					loTableRow.Cells[0].Text = "&nbsp;";
					loTableRow.Cells[1].RowSpan = liHeight + 2;
					loTableRow.Cells[1].Style.Add("width", Convert.ToInt32(Convert.ToDouble(1) / Convert.ToDouble(liWidth + 1) * Convert.ToDouble(100)).ToString() + "%");
					loTableRow.Cells[1].Style.Add("background-color", "#396da5");
					loTableRow.Cells[1].VerticalAlign = System.Web.UI.WebControls.VerticalAlign.Top;
					loTableRow.Cells[1].HorizontalAlign = System.Web.UI.WebControls.HorizontalAlign.Center;
					loTableRow.Cells[1].Text = "&nbsp;<br />";
					// Each desktop shortcut adds a 48-pixel icon with its HTML-encoded target as
					// title, and its file name without a trailing ".lnk" as a caption.
					foreach (DataRow loDesktopRow in loShortcutTable.Select("sRoot='MDesktopFolder'"))
					{	string lsText = "";
						lsText = loDesktopRow["sFileName"].ToString();
						if (lsText.ToLower().EndsWith(".lnk"))
						{	lsText = lsText.Substring(0, lsText.Length - 4);
						}
						loTableRow.Cells[1].Text += "<img src=\"" + lsWebImageRoot + "shortcut_48.png\" Title=\"" + System.Web.HttpUtility.HtmlEncode(loDesktopRow["sTargetText"].ToString()) + "\" /><br />";
						loTableRow.Cells[1].Text += "<div style=\"font-size: x-small; color: #ffffff;\">" + System.Web.HttpUtility.HtmlEncode(lsText) + "</div><br />";
						loTableRow.Cells[1].Text += "<br />";
					}
					
					loTable.Rows.Add(loTableRow);
					
					do
					{	liX = 0;
						loTableRow = new System.Web.UI.WebControls.TableRow();
						System.Web.UI.WebControls.TableCell loTableCell = new System.Web.UI.WebControls.TableCell();
						loTableCell.Style.Add("background-color", "#396da5");
						loTableCell.Style.Add("width", "10px");
						loTableCell.Text = "&nbsp;";
						loTableRow.Cells.Add(loTableCell);
						do
						{	System.Web.UI.WebControls.TableCell loTableCell2 = new System.Web.UI.WebControls.TableCell();
							DataRow[] loRows2 = loMatrixTable.Select("iX=" + liX.ToString() + " AND iY=" + liY.ToString());
							loTableCell2.Style.Add("width", Convert.ToInt32(Convert.ToDouble(1) / Convert.ToDouble(liWidth + 1) * Convert.ToDouble(100)).ToString() + "%");
							loTableCell2.Style.Add("background-color", "#396da5");
							loTableCell2.Text = "&nbsp;";
							// Only the first grid row found at a coordinate is drawn; a coordinate
							// with no entry stays a blank blue cell.
							if (loRows2.Length > 0)
							{	loTableCell2.Style.Add("background-color", loRows2[0]["sBackColor"].ToString());
								if (loRows2[0]["iTopBorder"].ToString() == "1")
								{	loTableCell2.Style.Add("border-top", "1px solid white");
								}
								loTableCell2.Text = "";
								if (loRows2[0]["sIcon"].ToString() != "")
								{	loTableCell2.Text += "<div style=\"max-width: 20px; height: 16px; position:relative; float: left; overflow: hidden;\"><img src=\"" + loRows2[0]["sIcon"].ToString() + "\" width=\"16\" height=\"20\" />&nbsp;</div>";
								}
								// sText is inserted without encoding, because GetShortcuts_Fill
								// already HTML-encodes names and the fixed rows hold markup such
								// as "&nbsp;".
								loTableCell2.Text += "<div style=\"max-width: 120px; height: 16px; position:relative; float: left; overflow: hidden;\">" + loRows2[0]["sText"].ToString() + "</div>";
								loTableCell2.ToolTip = loRows2[0]["sTarget"].ToString() + "\r" + loRows2[0]["sParent"].ToString();
							}
							loTableRow.Cells.Add(loTableCell2);
							liX++;
						} while (liX < liWidth);
						loTable.Rows.Add(loTableRow);
						liY++;
					} while (liY <= liHeight);
					
					// Taskbar row. The two listed OS template ids get a blue background image and
					// the "_vi" start image; any other id gets grey with a white top border and
					// the "_xp" start image.
					loTableRow = new System.Web.UI.WebControls.TableRow();
					loTableRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
					loTableRow.Cells.Add(new System.Web.UI.WebControls.TableCell());
					loTableRow.Cells[0].ColumnSpan = 6;
					switch (lsOSTemplateID)
					{	case "ab267ae6-c9c9-4220-931d-eee4d4b93f35":
							loTableRow.Cells[0].Style.Add("background-color", "#396da5");
							loTableRow.Cells[0].Style.Add("background-image", "url('" + lsWebImageRoot + "startmenu_bg_vi.png')");
							loTableRow.Cells[0].Text = "<img src=\"" + lsWebImageRoot + "startmenu_start_vi.png\" />&nbsp;";
							break;
						case "bd76ec6c-af3f-4d01-819c-1fec9ecb71be":
							loTableRow.Cells[0].Style.Add("background-color", "#396da5");
							loTableRow.Cells[0].Style.Add("background-image", "url('" + lsWebImageRoot + "startmenu_bg_vi.png')");
							loTableRow.Cells[0].Text = "<img src=\"" + lsWebImageRoot + "startmenu_start_vi.png\" />&nbsp;";
							break;
						default:
							loTableRow.Cells[0].Style.Add("border-top", "1px solid white");
							loTableRow.Cells[0].Style.Add("background-color", "#dddddd");
							loTableRow.Cells[0].Text = "<img src=\"" + lsWebImageRoot + "startmenu_start_xp.png\" />&nbsp;";
							break;
					}
					
					switch (lsOSTemplateID)
					{	case "ab267ae6-c9c9-4220-931d-eee4d4b93f35":
							loTableRow.Cells[1].Style.Add("color", "#ffffff");
							loTableRow.Cells[1].Style.Add("background-color", "#396da5");
							loTableRow.Cells[1].Style.Add("background-image", "url('" + lsWebImageRoot + "startmenu_bg_vi.png')");
							break;
						case "bd76ec6c-af3f-4d01-819c-1fec9ecb71be":
							loTableRow.Cells[1].Style.Add("color", "#ffffff");
							loTableRow.Cells[1].Style.Add("background-color", "#396da5");
							loTableRow.Cells[1].Style.Add("background-image", "url('" + lsWebImageRoot + "startmenu_bg_vi.png')");
							break;
						default:
							loTableRow.Cells[1].Style.Add("border-top", "1px solid white");
							loTableRow.Cells[1].Style.Add("background-color", "#dddddd");
							break;
					}
					loTableRow.Cells[1].Style.Add("text-align", "right");
					// The clock cell shows the current time in 12-hour hh:mm form without an AM/PM
					// marker.
					loTableRow.Cells[1].Text = DateTime.Now.ToString("hh:mm") + "&nbsp;";
					loTable.Rows.Add(loTableRow);
					
					// The table renders through the HtmlTextWriter into loStringBuilder, whose
					// text is returned.
					loTable.RenderControl(loHtmlTextWriter);
				}
				
				lcDB.Connected = false;
			}
			
			return loStringBuilder.ToString();
		}
		
		/// <summary>
		/// Fills the grid column by column, for each column i from liStartX to liWidth - 1. Every
		/// shortcut's backslash-separated sPath is walked with empty segments skipped, and a
		/// segment lands in column liStartX plus its depth. For example, sPath "Tools\Sub" with
		/// file "a.lnk" from column 1 puts Tools in column 1, Sub in column 2 and "a" in column 3.
		/// Folders are matched by text within a column only, so equal names under different parents
		/// share one cell.
		/// </summary>
		void GetShortcuts_Fill(int liStartX, int liStartY, int liWidth, DataRow[] loVieShortcutRows, DataTable loMatrixTable, string lsWebImageRoot, string lsParentDirectory)
		{
			int liX = liStartX;
			int liY = liStartY;
			clsString loString = new clsString();
			
			for (int i = liStartX; i < liWidth; i++)
			{	liY = liStartY;
				string lsParent = lsParentDirectory;
				foreach (DataRow loDataRow in loVieShortcutRows)
				{	liX = liStartX;
					foreach (string lsEntry in loDataRow["sPath"].ToString().Split(Convert.ToChar("\\")))
					{	if (lsEntry != "")
						{	if (liX == i)
							{	DataRow[] arrDataRows = loMatrixTable.Select("sText='" + loString.RemoveHighComma(System.Web.HttpUtility.HtmlEncode(lsEntry), true) + "' AND iX=" + liX.ToString());
								if (arrDataRows.Length == 0)
								{	DataRow loNewDataRow = loMatrixTable.NewRow();
									loNewDataRow["iX"] = liX;
									loNewDataRow["iY"] = liY;
									loNewDataRow["table_id"] = loDataRow["table_id"].ToString();
									loNewDataRow["sText"] = System.Web.HttpUtility.HtmlEncode(lsEntry);
									loNewDataRow["sIcon"] = lsWebImageRoot + "folder_16.png";
									loNewDataRow["sBackColor"] = "#dddddd";
									loNewDataRow["sParent"] = lsParent;
									loNewDataRow["iIsDirectory"] = "1";
									loMatrixTable.Rows.Add(loNewDataRow);
									liY++;
								}
								else
								{	liY = Convert.ToInt32(arrDataRows[0]["iY"].ToString());
								}
							}
							// lsParent tracks the segment just left of column i, or stays
							// lsParentDirectory when the path does not reach that deep.
							if (liX < i)
							{	lsParent = lsEntry;
							}
							liX++;
						}
					}
					// After the walk, liX equals liStartX plus the number of non-empty segments.
					// The file itself belongs in column i only when that depth equals i.
					if (liX == i)
					{	string lsText = loDataRow["sFileName"].ToString();
						if (lsText.ToLower().EndsWith(".lnk"))
						{	lsText = lsText.Substring(0, lsText.Length - 4);
						}
						DataRow[] arrDataRows = loMatrixTable.Select("sText='" + loString.RemoveHighComma(System.Web.HttpUtility.HtmlEncode(lsText), true) + "' AND iX=" + liX.ToString());
						if (arrDataRows.Length == 0)
						{	DataRow loNewDataRow = loMatrixTable.NewRow();
							loNewDataRow["iX"] = liX;
							loNewDataRow["iY"] = liY;
							loNewDataRow["table_id"] = loDataRow["table_id"].ToString();
							loNewDataRow["sText"] = System.Web.HttpUtility.HtmlEncode(lsText);
							// File cells get the file icon, their target text for the tooltip, and
							// iIsDirectory "0"; folder cells above carry "1" instead.
							loNewDataRow["sIcon"] = lsWebImageRoot + "file_000_16.gif";
							loNewDataRow["sTarget"] = loDataRow["sTargetText"].ToString();
							loNewDataRow["sBackColor"] = "#dddddd";
							loNewDataRow["sParent"] = lsParent;
							loNewDataRow["iIsDirectory"] = "0";
							loMatrixTable.Rows.Add(loNewDataRow);
							liY++;
						}
					}
				}
			}
			
			loString = null;
		}
    }
}
