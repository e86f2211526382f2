/*
 * Builds documentation and dashboard output for software deployments. It resolves a deployment's
 * identifiers from the database, loads snapshot XML from the client's data folders and passes the
 * resulting tables to report builders. It also lists recently built wrapper projects, and turns a
 * deployment's XML into documentation with deploy.xsl, compiling each distinct stylesheet once.
 * Finally it writes standalone HTML pages for a PDF header, body and footer. Each method is a
 * static entry point that opens and closes its own database connection. The methods share only the
 * log writer and the cache of compiled transforms.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using WelraNex;

namespace elements
{
	public partial class clsWebElements
	{
		/// <summary>
		/// Finds the client, software and deploy IDs for an order, with a fallback lookup when the
		/// order has no deploy ID. It then reads the registry and file tables from that
		/// deployment's enhanced snapshot file. These tables go to robotreportGetDataOverviewX, and
		/// the HTML built from its result by robotreportGetHTMLOverviewX is appended. The returned
		/// text always starts with the method-name marker line. When the report step throws, that
		/// marker line is all that is returned.
		/// </summary>
		public static string documentationGetHTMLPackageInformation(string lsOrderId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
		{
			// These start empty, and each query loop below overwrites them, so the last row
			// returned wins. An empty deploy ID after the order query starts the fallback lookup.
			string lsDeployID = "";
			string lsClientID = "";
			string lsSoftwareId = "";
			System.Text.StringBuilder loOutput = new System.Text.StringBuilder();

			loOutput.AppendLine("documentationGetHTMLPackageInformation");

			clsDB loDB = new clsDB("");
			loDB.ConnectionString = lsConnectionString;
			loDB.TimeOut = 1800;
			loDB.Connected = true;
			// READ UNCOMMITTED lets the following SELECTs read rows without waiting on locks held
			// by other transactions, at the cost of possibly seeing uncommitted data.
			loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

			DataTable loDataTable = new DataTable();

			if (File.Exists(lsMapPath + "\\content\\menu.xml"))
			{
				try
				{

					DataSet loXMLDataset = new DataSet();
					loXMLDataset.ReadXml(lsMapPath + "\\content\\menu.xml");
					DataTable loChages = loXMLDataset.Tables[1].Copy();

				}
				catch
				{
				}
			}

			writeToLogFile("documentationGetHTMLPackageInformation", ClueLogLevel._2_INFO);
			writeToLogFile("documentationGetHTMLPackageInformation orderid " + lsOrderId, ClueLogLevel._2_INFO);
			// Single quotes in the order ID are doubled before it is embedded in the SQL, so an ID
			// of O'1 becomes 'O''1'. If several rows match, the values of the last row are kept.
			foreach (DataRow loRow in loDB.GetDataTable("SELECT * FROM obk_syncorders where order_id='" + lsOrderId.Replace("'", "''") + "'", true).Rows)
			{
				lsDeployID = loRow["deploy_id"].ToString();
				lsClientID = loRow["client_id"].ToString();
				lsSoftwareId = loRow["software_id"].ToString();

			}
			// This also runs when an order row was found but its deploy_id was empty. In that case
			// the client and software IDs from that row drive the lookup. With no order row at
			// all, both IDs are empty strings.
			if (lsDeployID == "")
			{
				// zero result, try with software id
				try
				{
					String lsCollectionId = "";
					writeToLogFile("select * from pe_collection join cus_trc_Groups on convert(nvarchar(36), cus_trc_Groups.group_id) = pe_Collection.CollectionTitle where sgrouptitle = 'shop' and client_id = '" + lsClientID.Replace("'", "''") + "'", ClueLogLevel._2_INFO);
					// Finds the client's collection by joining on the group ID, written as text,
					// against the collection title, for the group titled 'shop'. The last matching
					// collection wins. With no match, the ID stays empty and the next query is
					// filtered on an empty collection.
					foreach (DataRow loRow in loDB.GetDataTable("select * from pe_collection join cus_trc_Groups on convert(nvarchar(36), cus_trc_Groups.group_id) = pe_Collection.CollectionTitle where sgrouptitle = 'shop' and client_id = '" + lsClientID.Replace("'", "''") + "'", true).Rows)
					{
						lsCollectionId = loRow["collectionid"].ToString();
						writeToLogFile("collection is: " + lsCollectionId, ClueLogLevel._2_INFO);
					}

					writeToLogFile("select * from pe_Software join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID join pe_Release on pe_Release.PackageID=pe_Package.PackageID join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID join pe_DeployXMLRelease on pe_DeployXML.DeployID=pe_DeployXMLRelease.DeployID where pe_DeployXMLRelease.CollectionID='" + lsCollectionId.Replace("'", "''") + "' and pe_Software.SoftwareID='" + lsSoftwareId.Replace("'", "''") + "'", ClueLogLevel._2_INFO);
					// Walks software, package, release, deploy XML and deploy XML release to find
					// a deployment of this software in that collection. The last deployid returned
					// wins. Any exception in either query is swallowed, leaving the deploy ID as
					// it was at that point.
					foreach (DataRow loRow in loDB.GetDataTable("select * from pe_Software join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID join pe_Release on pe_Release.PackageID=pe_Package.PackageID join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID join pe_DeployXMLRelease on pe_DeployXML.DeployID=pe_DeployXMLRelease.DeployID where pe_DeployXMLRelease.CollectionID='" + lsCollectionId.Replace("'", "''") + "' and pe_Software.SoftwareID='" + lsSoftwareId.Replace("'", "''") + "'", true).Rows)
					{
						lsDeployID = loRow["deployid"].ToString();
					}

				}
				catch
				{
				}

			}

			writeToLogFile("documentationGetHTMLPackageInformation deployid " + lsDeployID, ClueLogLevel._2_INFO);



			loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
			loDB.Connected = false;
			loDB = null;

			// Empty tables stand in when the snapshot file is missing, so the report builders
			// receive zero-row tables rather than null.
			DataTable loRegistryTable = new DataTable();
			DataTable loFileTable = new DataTable();

			writeToLogFile(lsMapPath + "\\cluebizdata\\clients\\" + lsClientID + "\\installrobotsnapshot\\" + lsDeployID + ".xmlsnapshotenhanced", ClueLogLevel._2_INFO);
			// The file name is the deploy ID plus ".xmlsnapshotenhanced". With an empty deploy ID,
			// the name is just the extension.
			if (File.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientID + "\\installrobotsnapshot\\" + lsDeployID + ".xmlsnapshotenhanced"))
			{

				var loDataset = new DataSet();

				loDataset.ReadXml(lsMapPath + "\\cluebizdata\\clients\\" + lsClientID + "\\installrobotsnapshot\\" + lsDeployID + ".xmlsnapshotenhanced");

				// Table names are matched in lower case: "registry" must match exactly, while the
				// file table only has to contain "files_and_folders". If several tables match, the
				// last copy wins. Copy() detaches each table from the dataset it came from.
				foreach (DataTable loTable in loDataset.Tables)
				{
					if (loTable.TableName.ToLower() == "registry")
					{
						loRegistryTable = loTable.Copy();
						writeToLogFile("registry has " + loRegistryTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
					}

					if (loTable.TableName.ToLower().Contains("files_and_folders"))
					{
						writeToLogFile("found " + loTable.TableName, ClueLogLevel._2_INFO);
						loFileTable = loTable.Copy();
						writeToLogFile("filetable has " + loFileTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
					}
				}


			}
			else
			{
				writeToLogFile("file not found", ClueLogLevel._2_INFO);
			}

			writeToLogFile("documentationGetHTMLPackageInformation registry " + loRegistryTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);


			try
			{
				// This path uses the FentatiaData root and the ".xmlsnapshotcompact" extension. It
				// is passed to the overview builder together with the two tables read above.
				string lsFilePath = lsMapPath + "\\FentatiaData\\clients\\" + lsClientID.ToString() + "\\installrobotsnapshot\\" + lsDeployID.ToString() + ".xmlsnapshotcompact" ;

				DataTable loOverviewTableTable = robotreportGetDataOverviewX(lsClientID, lsDeployID, lsFilePath, lsConnectionString, loFileTable, loRegistryTable, lsMapPath);

				writeToLogFile("documentationGetHTMLPackageInformation loOverviewTableTable " + loOverviewTableTable.Rows.Count.ToString(),ClueLogLevel._2_INFO);

								
				loOutput.AppendLine(robotreportGetHTMLOverviewX(loOverviewTableTable, lsClientID, lsDeployID, false, false, false, lsLanguage, lsApplicationPath, lsMapPath));

			}
			catch (Exception err)
			{
                writeToLogFile("documentationGetHTMLPackageInformation error " + err.Message, ClueLogLevel._2_INFO);
			}



			return loOutput.ToString();
		}

		/// <summary>
		/// Return a table of wrapper projects of a client built within the last 24 hours, with their package ZIP files and reports
		/// </summary>
		/// <param name="lsType">not used</param>
		/// <param name="lsClientId">Client ID</param>
		/// <param name="lsLanguage">not used</param>
		/// <param name="lsGuidelineId">not used</param>
		/// <param name="lsConnectionString">Database connection string</param>
		/// <param name="lsMapPath">MapPath</param>
		/// <returns></returns>
		public static DataTable fastWrapperGetDataDashboard(string lsType, string lsClientId, string lsLanguage, string lsGuidelineId, string lsConnectionString, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.Connected = true;

            // Reads the client's general settings. The deliveriesserver value is the base for
            // every URL in the result. If it is missing, the URLs start with "/" and become
            // server-relative.
            DataTable loGeneralTable = loDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + lsClientId.Replace("'", "''") + "'",true);

            string gsDeliveriesServer = "";
            // DataTable.Select uses the table's CaseSensitive setting, which is false by default,
            // so the name matches regardless of case. The last matching row wins.
            foreach (DataRow loRow in loGeneralTable.Select("sname='deliveriesserver'"))
            {
                gsDeliveriesServer = loRow["sValue"].ToString();
            }

			// Every column is a string, including datetime, which holds formatted text. Columns
			// left unassigned on a row stay DBNull.
			DataTable loDataTable = new DataTable();
            loDataTable.Columns.Add("id", typeof(string));
            loDataTable.Columns.Add("title", typeof(string));
            loDataTable.Columns.Add("datetime", typeof(string));
            loDataTable.Columns.Add("url", typeof(string));
            loDataTable.Columns.Add("report", typeof(string));
            loDataTable.Columns.Add("manufacturer", typeof(string));
            loDataTable.Columns.Add("product", typeof(string));
            loDataTable.Columns.Add("version", typeof(string));
            loDataTable.Columns.Add("releasename", typeof(string));

            string lsDropFolder = lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\fastwrapper";

            writeToLogFile("fastWrapperGetHTMLDashboard looking for project files  in " + lsDropFolder, ClueLogLevel._2_INFO);

            // Any failure while listing the drop folder, such as the folder not existing, is
            // swallowed. The table is then returned with whatever rows were already added.
            try
            {
                // Each top-level subfolder is one project. A project is listed only if
                // finalzip\deploy.xml exists, that file was written within the last 24 hours, and
                // temp\project.json exists.
                foreach (string loDir in Directory.GetDirectories(lsDropFolder, "*", SearchOption.TopDirectoryOnly))
                {
                    writeToLogFile("fastWrapperGetHTMLDashboard checking " + loDir + "\\finalzip\\deploy.xml", ClueLogLevel._2_INFO);
                    if (File.Exists(loDir + "\\finalzip\\deploy.xml"))
                    {
                        writeToLogFile("fastWrapperGetHTMLDashboard checking " + loDir + "\\temp\\project.json", ClueLogLevel._2_INFO);
                        // Compares local times. Example: a deploy.xml written at 10:00 gives a
                        // cutoff of 10:00 the next day, so the project shows at 09:00 next day but
                        // not at 11:00.
                        if (new System.IO.FileInfo(loDir + "\\finalzip\\deploy.xml").LastWriteTime.AddHours(24) > System.DateTime.Now)
                        {
                            if (File.Exists(loDir + "\\temp\\project.json"))
                            {
                                writeToLogFile("fastWrapperGetHTMLDashboard found " + loDir + "\\temp\\project.json", ClueLogLevel._2_INFO);

                                try
                                {
                                    DataRow loRow = loDataTable.NewRow();
                                    loRow["id"] = Path.GetFileName(loDir);

									// If the project folder holds several ZIP files, the URL of
									// the last one enumerated is kept. With none, url stays
									// DBNull.
									foreach (string loFile in System.IO.Directory.GetFiles(loDir, "*.zip", SearchOption.TopDirectoryOnly))
									{
										loRow["url"] = gsDeliveriesServer + "/FentatiaData/clients/" + lsClientId + "/fastwrapper/" + loRow["id"].ToString() + "/" + System.IO.Path.GetFileName(loFile);
									}

									// If reading or parsing deploy.xml below throws, the outer
									// catch logs the error and this row is never added.
									loRow["title"] = Path.GetFileName(loDir);

									clsNextFastPackage loNextFast = new clsNextFastPackage();
									// The whole deploy.xml is read as text and parsed by
									// clsNextFastPackage. Its manufacturer, product, version and
									// release name fill the columns and make up the final title,
									// which replaces the folder name set above.
									StreamReader loStreamReader = new StreamReader(loDir + "\\finalzip\\deploy.xml");
									string lsXML = loStreamReader.ReadToEnd();
									loStreamReader.Dispose();
									loNextFast.LoadXML(lsXML);
									loRow["manufacturer"] = loNextFast.Manufacturer;
									loRow["product"] = loNextFast.Product;
									loRow["version"] = loNextFast.Version;
									loRow["releasename"] = loNextFast.ReleaseName;
									loRow["title"] = loNextFast.Manufacturer + " " + loNextFast.Product + " " + loNextFast.ReleaseName;

                                    // Sortable local timestamp text. A file written at 2:05:09 PM
                                    // gives a value ending in "T14:05:09".
                                    loRow["datetime"] = new System.IO.FileInfo(loDir + "\\finalzip\\deploy.xml").LastWriteTime.ToString("yyyy-MM-ddTHH:mm:ss");

                                    loRow["report"] = "";

                                    // collect report id if InstallRobot ran
                                    try
                                    {
                                        // A report link is set when any snapshot file name starts
                                        // with the project folder name, compared in lower case.
                                        // For example, folder "abc" matches
                                        // "ABC.xmlsnapshotenhanced". A failure here leaves report
                                        // empty but still adds the row.
                                        foreach (string loFile in Directory.GetFiles(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot", "*", SearchOption.TopDirectoryOnly))
                                        {
                                            if (Path.GetFileName(loFile).ToLower().StartsWith(loRow["id"].ToString().ToLower()))
                                            {
                                                loRow["report"] = gsDeliveriesServer + "/fragments/installrobot/snapshot?deployid=" + loRow["id"].ToString();
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    writeToLogFile("fastWrapperGetHTMLDashboard adding row", ClueLogLevel._2_INFO);
                                    loDataTable.Rows.Add(loRow);

                                }
                                catch (Exception err)
                                {
                                    writeToLogFile("fastWrapperGetHTMLDashboard adding row error " + err.Message, ClueLogLevel._2_INFO);
                                }

                            }
                        }
                    }
                }
            }
            catch { }
            // The connection was needed only for the settings query, but it stays open until the
            // folder scan ends.
            loDB.Connected = false;
            loDB = null;

            return loDataTable;
        }

		/// <summary>
		/// Transform the deploy XML of a deployment with deploy.xsl into a documentation.
		/// If the database holds no deploy XML, it is read from the package ZIP file.
		/// </summary>
		/// <param name="lsDeployID">Deploy ID</param>
		/// <param name="lsConnectionString">Database connection string</param>
		/// <param name="lsLanguage">not used</param>
		/// <param name="lsMapPath">MapPath</param>
		/// <param name="dummy">not used</param>
		/// <returns></returns>
		public static string documentationGetXSLDoc(string lsDeployID, string lsConnectionString, string lsLanguage, string lsMapPath, string dummy)
		{

			string lsPackageId = "";
			string lsXMLContent = "";
			string lsXSLT = "";
			string lsClientId = "";

			clsDB loDB = new clsDB("");
			loDB.ConnectionString = lsConnectionString;
			loDB.TimeOut = 1800;
			loDB.Connected = true;
			loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

			DataTable loDataTable = new DataTable();

			if (File.Exists(lsMapPath + "\\content\\menu.xml"))
			{
				try
				{

					DataSet loXMLDataset = new DataSet();
					loXMLDataset.ReadXml(lsMapPath + "\\content\\menu.xml");
					DataTable loChages = loXMLDataset.Tables[1].Copy();

				}
				catch
				{
				}
			}

			

			writeToLogFile("documentationGetXSLDoc: " + lsDeployID, ClueLogLevel._2_INFO);
			

			// An empty deploy ID skips both the database and the ZIP lookup, so an empty string
			// reaches the transform below.
			if (lsDeployID != "")
			{
				// Joins the deployment through its deploy XML, release and package to the
				// software. The last matching row supplies the XML, package ID and client ID.
				foreach (DataRow loRow in loDB.GetDataTable("SELECT * FROM [pe_Deploy] join pe_DeployXML on pe_DeployXML.DeployId=pe_Deploy.id join pe_Release on pe_Release.Releaseid=pe_DeployXML.Releaseid join pe_Package on pe_Package.packageid=pe_Release.packageid join pe_Software on pe_Software.softwareid=pe_Package.SoftwareId where pe_Deploy.id='" + lsDeployID.Replace("'", "''") + "'", true).Rows)
				{
					lsXMLContent = loRow["deployxml"].ToString();
					lsPackageId = loRow["packageid"].ToString();
					lsClientId = loRow["client_id"].ToString();
				}

				// When the database holds no XML, it falls back to the package ZIP, located by the
				// client ID and package ID found above.
				if (lsXMLContent == "")
				{
					// check if zip file
					string lsZipFile = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId.ToString() + "\\pesetup\\packages\\" + lsPackageId.ToString() + ".zip";
					writeToLogFile("zipfile is " + lsZipFile, ClueLogLevel._2_INFO);
					if (File.Exists(lsZipFile))
					{
						
						using (Ionic.Zip.ZipFile loZIP2 = Ionic.Zip.ZipFile.Read(lsZipFile))
						{
							foreach (Ionic.Zip.ZipEntry loEntry in loZIP2.Entries)
							{
								writeToLogFile("parsing " + loEntry.FileName, ClueLogLevel._2_INFO);
								// Any entry whose name ends in deploy.xml, in any case, is read.
								// Each match overwrites the content taken from the one before.
								if (loEntry.FileName.ToLower().EndsWith("deploy.xml"))
								{
									writeToLogFile("reading from original", ClueLogLevel._2_INFO);

									// A new GUID gives every extraction its own folder under
									// %TEMP%. Extract writes the entry into that folder under its
									// path inside the archive.
									string lsOriginalLocation = Environment.ExpandEnvironmentVariables("%TEMP%\\" + System.Guid.NewGuid().ToString());

									try
									{
										writeToLogFile("extracting to: " + lsOriginalLocation, ClueLogLevel._2_INFO);
										loEntry.Extract(lsOriginalLocation);
										
										// Reading deploy.xml directly under the folder fits an
										// entry stored at the archive root.
										string lsOriginalXML = System.IO.File.ReadAllText(lsOriginalLocation + "\\deploy.xml", System.Text.Encoding.UTF8);
										// XML header beinhaltet UTF-16, vermutlich wird Encoding irgendwo ausgewertet
										lsOriginalXML = lsOriginalXML.Replace("utf-16", "utf-8");
										writeToLogFile("text is: " + lsOriginalXML, ClueLogLevel._2_INFO);

										XmlDocument loDoc = new XmlDocument();
										// With no resolver, parsing fetches no external DTDs or
										// entities.
										loDoc.XmlResolver = null;
										try
										{
											// If parsing fails, the document stays empty and
											// InnerXml below yields an empty string.
											loDoc.LoadXml(lsOriginalXML);
											
										}
										catch (Exception err)
										{
											writeToLogFile("error0: " + err.Message, ClueLogLevel._2_INFO);
										}

										lsXMLContent = loDoc.InnerXml;

										writeToLogFile("replace %25", ClueLogLevel._2_INFO);
										// The order of these two replacements matters: "%2527"
										// first becomes "%27" and then "'". Text that was encoded
										// twice is therefore fully decoded.
										lsXMLContent = lsXMLContent.Replace("%25", "%");

										lsXMLContent = lsXMLContent.Replace("%27", "'");

										loDoc = null;

										// The temporary folder and everything extracted into it
										// are removed recursively.
										Directory.Delete(lsOriginalLocation, true);
									}
									catch (Exception err)
									{
										writeToLogFile("error2: " + err.Message, ClueLogLevel._2_INFO);
									}

									writeToLogFile("reading from original: " + lsXMLContent, ClueLogLevel._2_INFO);

								}
							}
						}
					}
				}
			}


			writeToLogFile("xmlcontent is " + lsXMLContent, ClueLogLevel._2_INFO);

			/* deploy.xsl */
			try
			{
				// A missing stylesheet is swallowed, which leaves the XSLT text empty. The load in
				// GetAndCacheTransform then throws, and nothing here catches that.
				lsXSLT = File.ReadAllText(lsMapPath + "\\content\\xsl\\deploy.xsl");
			}
			catch
			{
			}

			// The stylesheet is compiled only the first time this exact text is seen, and later
			// calls reuse the compiled transform.
			var loTrans = GetAndCacheTransform(lsXSLT);

			var loStringWriter = new StringWriter();
			// The transform writes its result into the StringWriter, and the null argument means
			// no stylesheet parameters are passed. Errors here, including an empty XML string, are
			// not caught and reach the caller.
			using (var loXmlReader = XmlReader.Create(new StringReader(lsXMLContent)))
			{
				loTrans.Transform(loXmlReader, null, loStringWriter);
			}


			loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
			loDB.Connected = false;
			loDB = null;

			return loStringWriter.ToString();
		}

		/// <summary>
		/// Looks up cachedTransforms using the full stylesheet text as the key, and compiles and
		/// stores a transform only on a miss. Because the key is the text itself, any change to
		/// deploy.xsl creates a new entry and leaves the old one in place. The transform is added
		/// only after Load succeeds, so a stylesheet that fails to compile is never cached.
		/// </summary>
		private static XslCompiledTransform GetAndCacheTransform(string xslt)
		{
			XslCompiledTransform loTransform;

			if (!cachedTransforms.TryGetValue(xslt, out loTransform))
			{
				// it wasn't there, so the next step is to build it
				loTransform = new XslCompiledTransform();
				using (var loXmlReader = XmlReader.Create(new StringReader(xslt)))
				{
					loTransform.Load(loXmlReader);
				}

				// and add it for next time
				cachedTransforms.Add(xslt, loTransform);
			}

			return loTransform;
		}


		/// <summary>
		/// Builds the HTML page used as the PDF footer. When the page loads, its script fills page
		/// placeholders from the query string of the page's URL. For example, ?page=3&amp;topage=10
		/// makes the footer read "Page 3 of 10".
		/// </summary>
		public static string pdfGetFooter()
        {
            System.Text.StringBuilder loOutput = new System.Text.StringBuilder();

            loOutput.AppendLine("<!DOCTYPE HTML>");
            loOutput.AppendLine("<html>");
            loOutput.AppendLine("<head>");
            loOutput.AppendLine("\t<meta charset=\"utf-8\"/>");
            loOutput.AppendLine("\t<style type=\"text/css\">");
            loOutput.AppendLine("\t  body {");
            loOutput.AppendLine("\t  \tmargin-left: 1cm;");
            loOutput.AppendLine("\t  \tmargin-right: 1cm;");
            loOutput.AppendLine("       font-family: Gill Sans,Gill Sans MT,Calibri,sans-serif;");
            loOutput.AppendLine("\t  }");
            loOutput.AppendLine("\t</style>");


            loOutput.AppendLine("<script>");
            loOutput.AppendLine("  function subst() {");

            loOutput.AppendLine("      var vars = {};");
            loOutput.AppendLine("      var query_strings_from_url = document.location.search.substring(1).split('&');");
            loOutput.AppendLine("      for (var query_string in query_strings_from_url) {");
            loOutput.AppendLine("          if (query_strings_from_url.hasOwnProperty(query_string)) {");
            // split with a limit of 2 keeps at most two parts, so "a=b=c" sets a to "b". decodeURI
            // then decodes the value.
            loOutput.AppendLine("              var temp_var = query_strings_from_url[query_string].split('=', 2);");
            loOutput.AppendLine("              vars[temp_var[0]] = decodeURI(temp_var[1]);");
            loOutput.AppendLine("          }");
            loOutput.AppendLine("      }");
            // Only elements carrying one of these class names are filled. Here that means the
            // section cell and the two page spans.
            loOutput.AppendLine("      var css_selector_classes = ['page', 'frompage', 'topage', 'webpage', 'section', 'subsection', 'date', 'isodate', 'time', 'title', 'doctitle', 'sitepage', 'sitepages'];");
            loOutput.AppendLine("      for (var css_class in css_selector_classes) {");
            loOutput.AppendLine("          if (css_selector_classes.hasOwnProperty(css_class)) {");
            loOutput.AppendLine("              var element = document.getElementsByClassName(css_selector_classes[css_class]);");
            loOutput.AppendLine("              for (var j = 0; j < element.length; ++j) {");
            loOutput.AppendLine("                  element[j].textContent = vars[css_selector_classes[css_class]];");
            loOutput.AppendLine("              }");
            loOutput.AppendLine("          }");
            loOutput.AppendLine("      }");
            loOutput.AppendLine("  }");
            loOutput.AppendLine("  </script></head><body onload=\"subst()\">");
            loOutput.AppendLine("<br />");

            loOutput.AppendLine("  <table style=\"border-top: 1px solid black; width: 100%;\">");
            loOutput.AppendLine("    <tr>");
            loOutput.AppendLine("      <td class=\"section\"></td>");
            loOutput.AppendLine("      <td style=\"text-align: right;\">");
            loOutput.AppendLine("        Page <span class=\"page\"></span> of <span class=\"topage\"></span>");
            loOutput.AppendLine("      </td>");
            loOutput.AppendLine("    </tr>");
            loOutput.AppendLine("  </table>");

            loOutput.AppendLine("  </body></html>");

            return loOutput.ToString();

        }

        /// <summary>
        /// Builds the PDF body page: a title row with an optional 128×128 logo, followed by lsHTML.
        /// The title and body are inserted verbatim, so any markup they contain is kept.
        /// </summary>
        public static string pdfGetContent(string lsHTML, string lsMainTitle, string lsLogo)
        {
            System.Text.StringBuilder loOutput = new System.Text.StringBuilder();
            loOutput.AppendLine("<!DOCTYPE HTML>");
            loOutput.AppendLine("<html>");
            loOutput.AppendLine("<head>");
            loOutput.AppendLine("\t<meta charset=\"utf-8\"/>");
            loOutput.AppendLine("\t<style type=\"text/css\">");
            loOutput.AppendLine("\t  body {");
            loOutput.AppendLine("\t  \tmargin: 1cm;");
            loOutput.AppendLine("       font-family: Gill Sans,Gill Sans MT,Calibri,sans-serif;");
            loOutput.AppendLine("\t  }");
            loOutput.AppendLine("\t</style>");
            loOutput.AppendLine("</head>");
            loOutput.AppendLine("<body>");
            // The emitted script assigns Function.prototype.bind only where it is not already
            // defined.
            loOutput.AppendLine("<script type=\"javascript\">");
            loOutput.AppendLine("{");
            if (1 == 1)
            {
                loOutput.AppendLine("                        Function.prototype.bind = Function.prototype.bind || function(thisp) {");
                loOutput.AppendLine("                            var fn = this;");
                loOutput.AppendLine("                            return function() {");
                loOutput.AppendLine("                                return fn.apply(thisp, arguments);");
                loOutput.AppendLine("                            };");
                loOutput.AppendLine("                        };");
            }

            loOutput.AppendLine("</script>");
            loOutput.AppendLine("<table style=\"width: 100%;\">");
            loOutput.AppendLine("<tr>");
            loOutput.AppendLine("<td style=\"width: 90%; vertical-align: top;\"><h1>" + lsMainTitle + "</h1></td><td style=\"vertical-align: top; width: 150px; text-align: right;\">");

            // An empty logo leaves the right-hand cell empty.
            if (lsLogo != "")
            {
                loOutput.AppendLine("<img src=\"" + lsLogo + "\" width=\"128\" height=\"128\" />");
            }
            loOutput.AppendLine("</td></tr>");
            loOutput.AppendLine("</table>");

            loOutput.AppendLine("<br>");
            loOutput.AppendLine(lsHTML);

            loOutput.AppendLine("</body>");
            loOutput.AppendLine("</html>");

            return loOutput.ToString();
        }

        /// <summary>
        /// Builds the PDF header page with the logo on the left and the build time on the right. A
        /// logo without "/" is treated as a file name on the deliveries server, so "logo.png" with
        /// server S becomes S/content/images/logo.png. Values containing "/" are used as given.
        /// Unlike pdfGetContent, this page emits the img tag even when the logo is empty.
        /// </summary>
        public static string pdfGetHeader(string lsDeliveriesServer, string lsLogo)
        {
            if (lsLogo != "")
            {
                if (!lsLogo.Contains("/"))
                {
                    lsLogo = lsDeliveriesServer + "/content/images/" + lsLogo;
                }
            }

            System.Text.StringBuilder loOutput = new System.Text.StringBuilder();
            loOutput.AppendLine("<!DOCTYPE HTML>");
            loOutput.AppendLine("<html>");
            loOutput.AppendLine("<head>");
            loOutput.AppendLine("\t<meta charset=\"utf-8\"/>");
            loOutput.AppendLine("\t<style type=\"text/css\">");
            loOutput.AppendLine("\t  body {");
            loOutput.AppendLine("\t  \tmargin: 1cm;");
            loOutput.AppendLine("       font-family: Gill Sans,Gill Sans MT,Calibri,sans-serif;");
            loOutput.AppendLine("\t  }");
            loOutput.AppendLine("\t</style>");
            loOutput.AppendLine("</head>");
            loOutput.AppendLine("<body>");
            loOutput.AppendLine("<script type=\"javascript\">");
            loOutput.AppendLine("{");
            if (1 == 1)
            {
                loOutput.AppendLine("                        Function.prototype.bind = Function.prototype.bind || function(thisp) {");
                loOutput.AppendLine("                            var fn = this;");
                loOutput.AppendLine("                            return function() {");
                loOutput.AppendLine("                                return fn.apply(thisp, arguments);");
                loOutput.AppendLine("                            };");
                loOutput.AppendLine("                        };");
            }
            
            loOutput.AppendLine("</script>");

            loOutput.AppendLine("<table style=\"border-bottom: 1px solid black; width: 100%;\">");
            loOutput.AppendLine("<tr><td style=\"width: 25%\"><img src=\"" + lsLogo + "\" width=\"200\" height=\"100\"></td>");

            loOutput.AppendLine("<td style=\"width: 50%; vertical-align: top;\"></td><td style='vertical-align: top; text-align: right;'>");
            // The server's local time when this header is built, formatted day.month.year with a
            // 24-hour clock.
            loOutput.AppendLine("<br />" + System.DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            loOutput.AppendLine("</td></tr>");
            loOutput.AppendLine("</table>");

            loOutput.AppendLine("</body>");
            loOutput.AppendLine("</html>");

            return loOutput.ToString();

        }

    }
}
