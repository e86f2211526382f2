/*
 * Builds the data tables and HTML fragments for two views: the step list of a computer's staging
 * job, and a test center's run history and prerequisites. Each data method opens a clsDB
 * connection, turns on dirty reads, runs SQL built by string concatenation and returns a
 * DataTable. The matching HTML method renders that table as a striped table.
 * pesetupGetDataSoftwareForProfile feeds pesetupGetHTMLSoftwareForProfile through the columns
 * deployid, shelper_software, shelper_image, bhelper_selected and ihelper_progress.
 * robotreportGetDataHistory feeds robotreportGetHTMLHistory through its added sSelect and
 * shelper_startdate columns. Several methods translate labels with the second table of
 * content\menu.xml.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
namespace elements {
	public partial class clsWebElements {
		/// <summary>
		/// Renders one table row per entry, using the dDateTime, sUser, sCompatibleValue and
		/// sCompatibleMessage columns. The header labels are translated through the menu table, and
		/// an empty input table gives an empty string.
		/// </summary>
		public static string robotreportGetHTMLVerdictHistory(DataTable loDataTable, string lsLanguage, string lsMapPath) {
			StringBuilder lcHTML = new StringBuilder();
			string lsColor = "#ffffff";
			// loMenu stays an empty table if menu.xml is missing or cannot be read, and
			// TranslateItem receives it by ref in either case.
			DataTable loMenu = new DataTable();

			// The file path is joined with a leading backslash, so lsMapPath is expected to have
			// no trailing separator.
			if(File.Exists(lsMapPath + "\\content\\menu.xml")==true) {
				try { 
					DataSet dsWorkspacetasks = new DataSet();
					dsWorkspacetasks.ReadXml(lsMapPath + "\\content\\menu.xml");
					// Only the second table of the parsed XML is kept. Any failure, such as bad
					// XML or a file with fewer than two tables, is swallowed and leaves loMenu
					// empty.
					loMenu = dsWorkspacetasks.Tables[1].Copy();
				}
				catch { }
			}


			// Without rows, not even the header is written.
			if(loDataTable.Rows.Count > 0) {
				lcHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
				lcHTML.AppendLine("<tr style='background-color: #cccccc; height: 36px;'>");
				lcHTML.AppendLine("<td style='width: 20%;'>"+clsString.TranslateItem("date","global",lsLanguage,ref loMenu)+"</td>");
				lcHTML.AppendLine("<td style='width: 20%;'>"+clsString.TranslateItem("assignee","global",lsLanguage,ref loMenu)+"</td>");
				lcHTML.AppendLine("<td style='width: 20%;'>"+clsString.TranslateItem("verdict","global",lsLanguage,ref loMenu)+"</td>");
				lcHTML.AppendLine("<td style='width: 40%;'>"+clsString.TranslateItem("comment","global",lsLanguage,ref loMenu)+"</td>");
				lcHTML.AppendLine("</tr>");
				foreach(DataRow dr in loDataTable.Rows) {
					// Stripes alternate starting from #ffffff, so the first data row is #eeeeee,
					// the second #ffffff, and so on.
					if(lsColor=="#eeeeee") {
						lsColor="#ffffff";
					}
					else {
						lsColor="#eeeeee";
					}
					lcHTML.AppendLine("<tr style='background-color: "+lsColor+"; height: 36px;'>");
					// Cell values are the plain ToString text of each field and are inserted
					// without HTML encoding.
					lcHTML.AppendLine("<td>"+dr["dDateTime"].ToString()+"</td>");
					lcHTML.AppendLine("<td>"+dr["sUser"].ToString()+"</td>");
					lcHTML.AppendLine("<td>"+dr["sCompatibleValue"].ToString()+"</td>");
					lcHTML.AppendLine("<td>"+dr["sCompatibleMessage"].ToString()+"</td>");
					lcHTML.AppendLine("</tr>");
				}
				lcHTML.AppendLine("</table>");
			}
			return lcHTML.ToString();
		}
		/// <summary>
		/// Returns the ordered steps of a computer's staging job: disk preparation, OS, driver,
		/// Windows preparation, each software group item of the profile, and cleanup. Steps before
		/// the current one get 100 percent, the current one is selected and shows its part
		/// progress, and later ones stay at 0. Without an active schedule and with liStatus of 50
		/// or less, a single "No Job" row is returned.
		/// </summary>
		public static System.Data.DataTable pesetupGetDataSoftwareForProfile(string lsComputerId, bool lbHasBatteries, string lsModel, string lsArchitectureId, int liStatus, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath) {
			clsDB loDB = new clsDB("");
				loDB.ConnectionString=lsConnectionString;
				loDB.Connected=true;

			// Applies dirty reads to every following query on this connection.
			loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
		
			writeToLogFile("pesetupgetdatasoftwareforprofile: "+lsComputerId,WelraNex.ClueLogLevel._2_INFO);
			writeToLogFile("pesetupgetdatasoftwareforprofile: "+lsLanguage,WelraNex.ClueLogLevel._2_INFO);
			// lsComputerId passes through EscapeSqlLiteral before it is concatenated into the
			// queries below.
			lsComputerId = EscapeSqlLiteral(lsComputerId);
			DataTable loMenu = new DataTable();

			if(File.Exists(lsMapPath + "\\content\\menu.xml")==true) {
				try { 
					DataSet dsWorkspacetasks = new DataSet();
					dsWorkspacetasks.ReadXml(lsMapPath + "\\content\\menu.xml");
					loMenu = dsWorkspacetasks.Tables[1].Copy();
				}
				catch { }
			}

			// Loaded once, then filtered in memory per package with DataTable.Select to build
			// language abbreviations.
			DataTable ltPackageLanguages = loDB.GetDataTable("select * from pe_PackageLanguages join pe_language on pe_language.language_id=pe_PackageLanguages.LanguageID",true);

			string lsProfileId = "";
			string lsHardwareDeployId = "";
			string lsClientId = "";
			string lsOsId = "";
			string lsLanguageId = "";
			string lsActive = "";
			string lsOSReleaseId = "";

			// If several schedule rows match, the last one's values win. If none match, lsActive
			// stays empty and only liStatus > 50 enables the job branch.
			foreach(DataRow loScheduleDR in loDB.GetDataTable("SELECT * FROM [pe_schedule] JOIN trc_Computer on trc_Computer.id=pe_schedule.host_id where [host_id]='"+lsComputerId+"'",true).Rows) {
				lsProfileId = loScheduleDR["profile_id"].ToString();
				lsOsId = loScheduleDR["os_id"].ToString();
				lsLanguageId = loScheduleDR["language_id"].ToString();
				lsClientId = loScheduleDR["clientid"].ToString();
				lsActive = loScheduleDR["iActive"].ToString();
			}

			clsString loString = new clsString();
			clsReport loReport = new clsReport("");
			// The fallback lookups below and the disk-step check test whether lsCurrentDeployId
			// still holds this starting value, meaning that no lookup replaced it.
			string lsCurrentDeployId = "00000000-0000-0000-0000-000000000000";
			string lsDriverDeployId = "";
			string lsDriverName = "";
			string lsDriverReleaseId = "";
			string lsOSName = "";
			DataTable ltSoftware = new DataTable();


			bool lbAlreadyDone = false;

			// The same condition guards the step building at 167, so the lookups here and the rows
			// there run together.
			if(lsActive=="1" || liStatus>50) {
				// The computer's stagingos meta value becomes the OS step's deploy id; the last
				// matching row wins.
				foreach(DataRow loMetaDR in loDB.GetDataTable("SELECT * FROM [trc_ComputerMeta] WHERE [ComputerId]='"+lsComputerId+"' AND [Name]='stagingos'",true).Rows) {
					lsHardwareDeployId = loMetaDR["value"].ToString();
				}

				// Resolves the OS title, with spaces removed, and the OS release id from the
				// hardware deploy id. The title is then handed to the driver lookup.
				foreach(DataRow loOSDR in loDB.GetDataTable("select * from pe_DeployXML join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID join pe_Package on pe_Package.PackageID=pe_Release.PackageID join pe_os on pe_os.OSTitle=pe_Package.PackageComment where DeployID='"+lsHardwareDeployId+"'" ,true).Rows) {
					lsOSName=loOSDR["ostitle"].ToString().Replace(" ","");
				
					string lsOSLanguage = "";
					foreach(DataRow loR in loDB.GetDataTable("select * from pe_PackageLanguages where PackageID='"+loOSDR["packageid"].ToString()+"'",true).Rows) {
						lsOSLanguage=loR["languageid"].ToString();
					}
					lsOSReleaseId=loOSDR["releaseid"].ToString();
				}

				// clsReport picks the driver deploy from client, model, architecture and OS name.
				lsDriverDeployId = loReport.GetDriverDeployIdForStaging(lsClientId,lsModel,lsArchitectureId,loDB,lsOSName);

				// Lists every group content of the profile, ordered by group order and then
				// content order. The left joins keep rows with no deploy or package; such rows
				// have an empty Product and are labelled by sObjecttype at 326.
				string lsSQLSoftware = "";
				lsSQLSoftware+="select * from pe_SoftwareGroupRelation ";
				lsSQLSoftware+="join pe_softwaregroup on pe_SoftwareGroup.softwaregroup_id=pe_SoftwareGroupRelation.softwaregroup_id ";
				lsSQLSoftware+="join pe_SoftwareGroupContent on pe_SoftwareGroupContent.softwaregroup_id=pe_SoftwareGroup.softwaregroup_id ";
				lsSQLSoftware+="left outer join pe_Deployxml on pe_DeployXML.DeployID=pe_SoftwareGroupContent.deploy_id ";
				lsSQLSoftware+="left outer join pe_Release on pe_Release.ReleaseID=pe_DeployXML.ReleaseID ";
				lsSQLSoftware+="left outer join pe_Package on pe_Package.PackageID=pe_Release.PackageID ";
				lsSQLSoftware+="left outer join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID ";
				lsSQLSoftware+="left outer join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID ";
				lsSQLSoftware+="where pe_softwaregrouprelation.profile_id='"+lsProfileId+"' ";
				lsSQLSoftware+="order by pe_SoftwareGroupRelation.iOrder asc, pe_Softwaregroupcontent.iOrder asc ";
				ltSoftware = loDB.GetDataTable(lsSQLSoftware,true);

				writeToLogFile("softwaretable has: " + ltSoftware.Rows.Count.ToString(),WelraNex.ClueLogLevel._2_INFO);

				// Takes the latest finished package part of this computer and maps its release to
				// a deploy id, which becomes the first candidate for the current step.
				foreach(DataRow loSWDR in loDB.GetDataTable("select top(1) [packageid] [releaseid] from pe_ComputerPackagePart join pe_ProductivePackagePart on pe_ProductivePackagePart.Id=pe_ComputerPackagePart.PackagePartId where ComputerId='"+lsComputerId+"' ORDER BY [FinishedDate] DESC",true).Rows) {
					foreach(DataRow loTDR in loDB.GetDataTable("SELECT * FROM pe_DeployXML WHERE ReleaseId='"+loSWDR["releaseid"].ToString()+"'",true).Rows) {
						lsCurrentDeployId=loTDR["deployid"].ToString();
					}
				}
				lbAlreadyDone = false;
		
				// lbAlreadyDone is true only when at least one staging row exists and every
				// staging row finished within the last 10 hours. Example: 5 rows, one not yet
				// finished, gives 4 against 5, so it stays false.
				DataTable ltStaging = loDB.GetDataTable("select * from pe_Staging where ComputerId='"+lsComputerId+"' and (FinishedDate>'"+DateTime.Now.AddHours(-10).ToString("yyyy-MM-ddTHH:mm:ss")+"') order by FinishedDate desc",true);
				DataTable ltStagingAll = loDB.GetDataTable("select * from pe_Staging where ComputerId='"+lsComputerId+"'",true);
				if(ltStaging.Rows.Count > 0 && ltStaging.Rows.Count==ltStagingAll.Rows.Count) {
					lbAlreadyDone=true;
				}
				// First fallback: staging rows that have started but not finished. Because the
				// loop keeps the last row, the one with the highest [order] wins.
				if(lsCurrentDeployId=="00000000-0000-0000-0000-000000000000") {
					foreach(DataRow loStagingDR in loDB.GetDataTable("select * from pe_Staging where ComputerId='"+lsComputerId+"' and StartedDate is not null and FinishedDate is null order by [order] asc",true).Rows) {
						lsCurrentDeployId=loStagingDR["deployid"].ToString();
					}
				}
				// Second fallback: the most recently finished staging row that has a deploy id.
				if(lsCurrentDeployId=="00000000-0000-0000-0000-000000000000") {
					foreach(DataRow loStagingDR in loDB.GetDataTable("select top(1) * from pe_Staging where ComputerId='"+lsComputerId+"' and FinishedDate is not null and DeployId is not null order by [FinishedDate] desc",true).Rows) {
						lsCurrentDeployId=loStagingDR["deployid"].ToString();
					}
				}
				// Builds the driver's display name, always with "x64" as architecture, and its
				// release id for the icon path.
				foreach(DataRow loStagingDR in loDB.GetDataTable("SELECT * FROM pe_Software join pe_Manufacturer on pe_Manufacturer.manufacturerid=pe_software.manufacturerid join pe_Package on pe_Package.softwareid=pe_software.softwareid join pe_Release on pe_Release.PackageId=pe_Package.packageid join pe_deployxml on pe_deployxml.releaseid=pe_release.releaseid where deployid='"+lsDriverDeployId+"'",true).Rows) {
					lsDriverName = loString.GetSoftwareName(loStagingDR["manufacturertitle"].ToString(),loStagingDR["product"].ToString(),loStagingDR["version"].ToString(),loStagingDR["releasename"].ToString(),"x64","",loStagingDR["packagetypeid"].ToString(),false,"");
					lsDriverReleaseId = loStagingDR["releaseid"].ToString();
				}
			}
			
			// This schema is what pesetupGetHTMLSoftwareForProfile reads.
			DataTable ltReturn = new DataTable();
			ltReturn.Columns.Add("deployid",typeof(string));
			ltReturn.Columns.Add("shelper_software",typeof(string));
			ltReturn.Columns.Add("shelper_image",typeof(string));
			ltReturn.Columns.Add("bhelper_selected",typeof(Boolean));
			ltReturn.Columns.Add("ihelper_progress",typeof(int));

			if(lsActive=="1" || liStatus>50) {
				// Turns true once any step has been marked current. Steps handled after that no
				// longer get 100 percent, so the earlier steps read as done and the later ones as
				// pending.
				bool lbReachedCurrent = false;
				writeToLogFile("disk",WelraNex.ClueLogLevel._2_INFO);
				DataRow drReturn = ltReturn.NewRow();
				drReturn["deployid"]="";
				drReturn["shelper_software"]=clsString.TranslateItem("stagingpreparedisk","global",lsLanguage,ref loMenu);
				drReturn["shelper_image"]="/fragments2/content/images/hdd.svg";						
				drReturn["ihelper_progress"]=0;
				drReturn["bhelper_selected"]=false;
				// The disk step is current only at status 0 with no deploy found. Its progress is
				// a fixed 10.
				if(liStatus==0 && lsCurrentDeployId=="00000000-0000-0000-0000-000000000000") {
					lbReachedCurrent=true;
					drReturn["shelper_image"]="/fragments2/content/images/progressbar.gif";
					drReturn["ihelper_progress"]=10;
					drReturn["bhelper_selected"]=true;
				}
				ltReturn.Rows.Add(drReturn);

				writeToLogFile("os",WelraNex.ClueLogLevel._2_INFO);
				DataRow drOsReturn = ltReturn.NewRow();
				drOsReturn["deployid"]=lsHardwareDeployId;

				DataTable ltOSs = loReport.GetAllAvailableOS(lsClientId,loDB);
				// The connection is set to connected again after GetAllAvailableOS and before the
				// queries that follow.
				loDB.Connected=true;
				DataRow[] laOS = ltOSs.Select("deployid='"+lsHardwareDeployId+"'");
				if(laOS.Length==0) {
					drOsReturn["shelper_software"]="Unknown OS";
				}
				else {
					string lsOSLanguage = "";
					// Joins the package's language abbreviations, for example "DE FR". The result
					// is cleared for "EN" or anything longer than two characters, so only a single
					// non-English code is shown.
					if(ltPackageLanguages.Rows.Count > 0) {
						foreach(DataRow loR in ltPackageLanguages.Select("packageid='"+laOS[0]["PackageId"].ToString()+"'")) {
							lsOSLanguage+=" " + loR["abbreviation"].ToString();
						}
						lsOSLanguage=lsOSLanguage.Trim();
					}
					if(lsOSLanguage=="EN") { lsOSLanguage=""; }
					if(lsOSLanguage.Length>2) {  lsOSLanguage=""; }
					drOsReturn["shelper_software"]=loString.GetSoftwareName("Microsoft",laOS[0]["Product"].ToString(),laOS[0]["Version"].ToString(),laOS[0]["ReleaseName"].ToString(),laOS[0]["title"].ToString(),lsOSLanguage,laOS[0]["packagetypeid"].ToString(),true,"");
				}
				drOsReturn["shelper_image"]="/fragments2/content/images/windows.svg";
				// The OS step is current when the current deploy is the hardware deploy. It shows
				// the progress image in either case, but it is selected only below status 50.
				if(lsCurrentDeployId==lsHardwareDeployId) {
					//current: set running
					lbReachedCurrent=true;
					drOsReturn["bhelper_selected"]=false;
					if(liStatus<50) {
						drOsReturn["bhelper_selected"]=true;
					}
					drOsReturn["shelper_image"]="/fragments2/content/images/progressbar.gif";

					DataTable ltPackages = loDB.GetDataTable("select * from pe_ComputerPackagePart join pe_productivepackagePart on pe_productivepackagePart.id=pe_ComputerPackagePart.packagepartid where ComputerId='"+lsComputerId+"' and packageid='"+lsOSReleaseId+"'",true);
					DataTable ltPackagesAll = loDB.GetDataTable("select * from pe_productivepackagePart where packageid='"+lsOSReleaseId+"'",true);

					drOsReturn["ihelper_progress"]=0;
					try {
						// Progress is the computer's finished parts for the release divided by all
						// parts, times 100. Example: 3 of 8 gives 37.5, and Convert.ToInt32 rounds
						// it to 38. With 0 total parts the division gives NaN or Infinity,
						// Convert.ToInt32 throws, and progress stays 0.
						drOsReturn["ihelper_progress"]=Convert.ToInt32((Convert.ToDouble(ltPackages.Rows.Count)/Convert.ToDouble(ltPackagesAll.Rows.Count))*Convert.ToDouble(100));
					}
					catch { }
				}
				else {
					drOsReturn["ihelper_progress"]=0;
					// When no earlier step is current, the OS step counts as done. At this point
					// that means the disk step was not marked.
					if(lbReachedCurrent==false) {
						//done: set to 100%
						drOsReturn["ihelper_progress"]=100;
					}
					drOsReturn["bhelper_selected"]=false;
				}
				ltReturn.Rows.Add(drOsReturn);
					

				writeToLogFile("driver",WelraNex.ClueLogLevel._2_INFO);
				DataRow drDriverReturn = ltReturn.NewRow();
				drDriverReturn["deployid"]=lsDriverDeployId;
				drDriverReturn["shelper_software"]=lsDriverName;
				// The icon path is built from client id and release id, and it is replaced below
				// when no driver name was found.
				drDriverReturn["shelper_image"]="/fragments2/FentatiaData/clients/"+lsClientId+"/pesetup/packages/"+lsDriverReleaseId+"_256.png";
				if(drDriverReturn["shelper_software"].ToString()=="") {
					drDriverReturn["shelper_software"]="Unknown driver";
					drDriverReturn["shelper_image"]="/fragments2/content/images/transparent.png";
				}
				drDriverReturn["ihelper_progress"]=0;
				// 100 is set before the current check, which overwrites it when the driver is the
				// running step.
				if(lbReachedCurrent==false) {
					//done: set to 100%
					drDriverReturn["ihelper_progress"]=100;
				}
				drDriverReturn["bhelper_selected"]=false;
				// The driver counts as current only below status 50. From 50 on, the Windows
				// preparation row takes over.
				if(lsCurrentDeployId==lsDriverDeployId && liStatus<50) {
					//current: set running
					lbReachedCurrent=true;
					drDriverReturn["bhelper_selected"]=true;
					drDriverReturn["shelper_image"]="/fragments2/content/images/progressbar.gif";

					DataTable ltPackages = loDB.GetDataTable("select * from pe_ComputerPackagePart join pe_productivepackagePart on pe_productivepackagePart.id=pe_ComputerPackagePart.packagepartid where ComputerId='"+lsComputerId+"' and packageid='"+lsDriverReleaseId+"'",true);
					DataTable ltPackagesAll = loDB.GetDataTable("select * from pe_productivepackagePart where packageid='"+lsDriverReleaseId+"'",true);

					drDriverReturn["ihelper_progress"]=0;
					try {
						drDriverReturn["ihelper_progress"]=Convert.ToInt32((Convert.ToDouble(ltPackages.Rows.Count)/Convert.ToDouble(ltPackagesAll.Rows.Count))*Convert.ToDouble(100));
					}
					catch { }
				}
				ltReturn.Rows.Add(drDriverReturn);
					

				writeToLogFile("preparing windows",WelraNex.ClueLogLevel._2_INFO);
				DataRow drSettingsReturn = ltReturn.NewRow();
				drSettingsReturn["deployid"]="";
				drSettingsReturn["shelper_software"]=clsString.TranslateItem("stagingpreparewindows","global",lsLanguage,ref loMenu);
				drSettingsReturn["shelper_image"]="/fragments2/content/images/windows.svg";
				drSettingsReturn["ihelper_progress"]=0;
				drSettingsReturn["bhelper_selected"]=false;
				// This step becomes current when the current deploy is the driver or the OS and
				// the status is at least 50. The test does not look at lbReachedCurrent.
				if((lsCurrentDeployId==lsDriverDeployId || lsCurrentDeployId==lsHardwareDeployId) && liStatus>=50) {
					//current: set running
					lbReachedCurrent=true;
					drSettingsReturn["shelper_image"]="/fragments2/content/images/progressbar.gif";
					drSettingsReturn["ihelper_progress"]=10;
					drSettingsReturn["bhelper_selected"]=true;
				}
				ltReturn.Rows.Add(drSettingsReturn);
					
				//coming now: all software-lines
				writeToLogFile("software",WelraNex.ClueLogLevel._2_INFO);
				// Each software row is built inside its own try block. An exception logs the
				// message and drops only that row.
				foreach(DataRow drSW in ltSoftware.Rows) {
					try {
						DataRow drSWReturn = ltReturn.NewRow();
						drSWReturn["shelper_image"]="/fragments2/FentatiaData/clients/"+drSW["client_id"].ToString()+"/pesetup/packages/"+drSW["ReleaseId"].ToString()+"_256.png";
						drSWReturn["ihelper_progress"]=0;
						drSWReturn["bhelper_selected"]=false;
						// Rows before the current one get 100. The first row whose deployid
						// matches, with status up to 80, becomes current with computed progress.
						// Rows after it stay at 0.
						if(lbReachedCurrent==false) {
							//done: set to 100%
							drSWReturn["ihelper_progress"]=100;
							if(drSW["deployid"].ToString()==lsCurrentDeployId && liStatus<=80) {
								//current: set running
								lbReachedCurrent=true;
								drSWReturn["bhelper_selected"]=true;
								drSWReturn["shelper_image"]="/fragments2/content/images/progressbar.gif";

								DataTable ltPackages = loDB.GetDataTable("select * from pe_ComputerPackagePart join pe_productivepackagePart on pe_productivepackagePart.id=pe_ComputerPackagePart.packagepartid where ComputerId='"+lsComputerId+"' and packageid='"+drSW["releaseid"].ToString()+"'",true);
								DataTable ltPackagesAll = loDB.GetDataTable("select * from pe_productivepackagePart where packageid='"+drSW["releaseid"].ToString()+"'",true);
								drSWReturn["ihelper_progress"]=0;
								try {
									drSWReturn["ihelper_progress"]=Convert.ToInt32((Convert.ToDouble(ltPackages.Rows.Count)/Convert.ToDouble(ltPackagesAll.Rows.Count))*Convert.ToDouble(100));
								}
								catch { }
							}
						}
						// Rows with no joined deploy get an empty deployid, so the HTML renderer
						// shows no percent for them.
						drSWReturn["deployid"]=drSW["deployid"].ToString();
						string lsLang = "";
						if(ltPackageLanguages.Rows.Count > 0) {
							foreach(DataRow loR in ltPackageLanguages.Select("packageid='"+drSW["PackageId"].ToString()+"'")) {
								lsLang+=" " + loR["abbreviation"].ToString();
							}
							lsLang=lsLang.Trim();
						}
						if(lsLang=="EN") { lsLang=""; }
						if(lsLang.Length>2) {  lsLang=""; }
						string lsArch = "x86";
						// The architecture id is compared in upper case against one fixed id; any
						// other value, including an empty one, yields "x86".
						if(drSW["architectureid"].ToString().ToUpper()=="303678C9-C5F9-4221-9077-34F5C1F7DF86") {
							lsArch="x64";
						}
						drSWReturn["shelper_software"]=loString.GetSoftwareName(drSW["ManufacturerTitle"].ToString(),drSW["Product"].ToString(),drSW["Version"].ToString(),drSW["ReleaseName"].ToString(),lsArch,lsLang,drSW["packagetypeid"].ToString(),true,"");
						// An empty Product means no package was joined. sObjecttype then chooses
						// the label and icon, and unknown types show their raw text with the
						// package icon path built above.
						if(drSW["Product"].ToString()=="") {
							switch(drSW["sObjecttype"].ToString().ToLower()) {
								case "reboot":
									drSWReturn["shelper_software"]=clsString.TranslateItem("btnReboot","global",lsLanguage,ref loMenu);
									drSWReturn["shelper_image"]="/fragments2/content/images/reboot.svg";
									break;
								case "patchread":
									drSWReturn["shelper_software"]="Reading Patches";
									drSWReturn["shelper_image"]="/fragments2/content/images/patchscan.svg";
									break;
								case "patchinstall":
									drSWReturn["shelper_software"]="Installing Patches";
									drSWReturn["shelper_image"]="/fragments2/content/images/install.svg";
									break;
								default:
									drSWReturn["shelper_software"]=drSW["sObjecttype"].ToString();
									break;
							}
						}
						ltReturn.Rows.Add(drSWReturn);
					}
					catch (Exception ex) {
						writeToLogFile("error software: " + ex.Message,WelraNex.ClueLogLevel._2_INFO);

					}
				}
				writeToLogFile("cleanup",WelraNex.ClueLogLevel._2_INFO);
				DataRow drCleanupReturn = ltReturn.NewRow();
				drCleanupReturn["deployid"]="";
				drCleanupReturn["shelper_software"]=clsString.TranslateItem("stagingcleaningup","global",lsLanguage,ref loMenu);
				drCleanupReturn["shelper_image"]="/fragments2/content/images/transparent.png";
				drCleanupReturn["ihelper_progress"]=0;
				drCleanupReturn["bhelper_selected"]=false;				
				// Cleanup is current above status 80 or when lbAlreadyDone is true. The
				// non-short-circuit | on two bools gives the same result as ||.
				if(liStatus>80 |  lbAlreadyDone==true) {//cleanup
					//current: set running
					lbReachedCurrent=true;
					drCleanupReturn["shelper_image"]="/fragments2/content/images/progressbar.gif";
					drCleanupReturn["ihelper_progress"]=10;
					drCleanupReturn["bhelper_selected"]=true;
					
				}
				ltReturn.Rows.Add(drCleanupReturn);

				loString=null;
			}
			else {
				// Without an active job, the result is a single placeholder row with no deploy id.
				DataRow drReturn = ltReturn.NewRow();
				drReturn["deployid"]="";
				drReturn["shelper_software"]="No Job";
				drReturn["shelper_image"]="/fragments2/content/images/transparent.png";
				drReturn["ihelper_progress"]=0;
				drReturn["bhelper_selected"]=false;
				ltReturn.Rows.Add(drReturn);
			}
			// The connection is closed after the final command and the reference is dropped.
			loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
			loDB.Connected=false;
			loDB = null;
			writeToLogFile("returntable has: " + ltReturn.Rows.Count.ToString(),WelraNex.ClueLogLevel._2_INFO);
			return ltReturn;
		}
		/// <summary>
		/// Renders the step table. liRowHeight sets the pixel height of each row, and icons are
		/// liRowHeight - 4 pixels square. A positive liHeight wraps the table in a scrolling div
		/// with id divsoftwareprofile.
		/// </summary>
		public static string pesetupGetHTMLSoftwareForProfile(System.Data.DataTable loDataTable, int liRowHeight, int liHeight) {
			StringBuilder lcHTML = new StringBuilder();
			string lsColor = "#ffffff";

			int liScrollHeight = 0;
			// liScrollHeight adds up the heights of the rows above the first selected row.
			// Example: row height 40 with the 4th row selected gives 120.
			bool lbHasReachedRunning = false;
			if(liHeight>0) {
				lcHTML.AppendLine("<div style='height: "+liHeight.ToString()+"px; width: 100%; overflow-y: scroll;' id='divsoftwareprofile'>");
			}
			lcHTML.AppendLine("<table style='width: 100%;'  class='gridsearchtable'>");
			foreach(DataRow loDR in loDataTable.Rows) {
				if(lsColor=="#eeeeee") {
					lsColor="#ffffff";
				}
				else {
					lsColor="#eeeeee";
				}
				string lsLineColor = lsColor;
				string lsClass = "normalline";
				// A Boolean true prints as "True" and is lower-cased here; DBNull prints as "" and
				// counts as not selected.
				if(loDR["bhelper_selected"].ToString().ToLower()=="true") {				
					lbHasReachedRunning=true;
					lsClass = "selectedline";
					// A selected row's blue overrides its stripe for that row only, since lsColor
					// keeps alternating.
					lsLineColor="#5aa1dd";
				}
				if(lbHasReachedRunning==false) {
					liScrollHeight+=liRowHeight;
				}			
				lcHTML.AppendLine("<tr class='"+lsClass+"' style='background-color: "+lsLineColor+"; height: "+liRowHeight.ToString()+"px; '>");

				string lsSoftwareCol = loDR["shelper_software"].ToString();
				// The percent suffix is added only to rows that have a deploy id and a progress
				// value, for example "Name (38%)". Disk, preparation and cleanup rows show the
				// name alone.
				if(loDR["deployid"].ToString()!="" && loDR["ihelper_progress"].ToString().Length > 0) {
					lsSoftwareCol+=" (" + loDR["ihelper_progress"].ToString() + "%)";
				}
				
				// Double quotes in the image path become single quotes so they fit the
				// single-quoted src attribute. The tooltip shows the deploy id.
				lcHTML.AppendLine("<td style='width: "+liRowHeight.ToString()+"px;'><img src='"+loDR["shelper_image"].ToString().Replace("\"","'")+"' style='width: "+(liRowHeight-4).ToString()+"px; height: "+(liRowHeight-4).ToString()+"px;' title='"+loDR["deployid"].ToString()+"' /></td>");
				lcHTML.AppendLine("<td><div title='"+loDR["shelper_software"].ToString()+"'>"+lsSoftwareCol+"</div></td>");
				lcHTML.AppendLine("</tr>");
			}
			
			lcHTML.AppendLine("</table>");
			if(liHeight>0) {
				lcHTML.AppendLine("</div>");
			}
			// The returned value is taken here, with every double quote in the markup turned into
			// a single quote.
			string lsReturn = lcHTML.ToString().Replace("\"","'");
			if(liScrollHeight > liHeight ) {
				lcHTML.AppendLine("<script language='javascript'>");
				lcHTML.AppendLine("var objDiv = document.getElementById('divsoftwareprofile');");
				lcHTML.AppendLine("objDiv.scrollTop = objDiv.scrollHeight;");
				lcHTML.AppendLine("</script>");
			}
			return lsReturn;
		}
		/// <summary>
		/// Finds the deploy of the given test, then returns every robot test of that deploy with
		/// its profile, newest first. Two HTML string columns are added for the renderer.
		/// </summary>
		public static DataTable robotreportGetDataHistory(string lsTestId, string lsClientId, string lsLanguage, string lsConnectionString) {
			clsDB loDB = new clsDB("");
				loDB.ConnectionString=lsConnectionString;
				loDB.Connected=true;
			loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
			string lsDeployId = "";
			
			// Only lsTestId is escaped. If several rows match, the last one's deploy wins; if none
			// match, lsDeployId stays empty and the later query matches deploy_id=''.
			foreach(DataRow loDR in loDB.GetDataTable("SELECT * FROM pe_RobotTest where [test_id]='"+EscapeSqlLiteral(lsTestId)+"'",true).Rows) {
				lsDeployId=loDR["deploy_id"].ToString();
			}
			string lsPackageId = "";
			string lsReleaseId = "";
			string lsSoftwareId = "";
			foreach(DataRow loDR in loDB.GetDataTable("SELECT * FROM pe_Package JOIN pe_Release on pe_Release.PackageId=pe_Package.PackageId join pe_DeployXML on pe_DeployXML.ReleaseId=pe_Release.ReleaseId where [deployid]='"+lsDeployId+"'",true).Rows) {
				lsPackageId = loDR["packageid"].ToString();
				lsReleaseId = loDR["releaseid"].ToString();
				lsSoftwareId = loDR["softwareid"].ToString();
			}
		

			DataTable ltTests = new DataTable();
			string lsSQL = "";
			lsSQL+="SELECT * FROM [pe_robottest] ";
			lsSQL+="join pe_profile on pe_profile.profile_id=pe_robottest.profile_id ";
			lsSQL+="where deploy_id='"+lsDeployId+"' ";
			// Excludes the createvirtual, createappx and createmsi templates and empty ones. A
			// NULL sTemplate is excluded too, because comparisons with NULL are never true in SQL.
			lsSQL+="and ([sTemplate]<>'createvirtual' and [sTemplate]<>'createappx' and [sTemplate]<>'createmsi' AND sTemplate<>'') ";
			lsSQL+=" order by [dStartDate] DESC";
			ltTests = loDB.GetDataTable(lsSQL,true);
			writeToLogFile("history: found "+ltTests.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
			// The columns are added after loading, so they start as DBNull in every row.
			ltTests.Columns.Add("sSelect",typeof(string));
			ltTests.Columns.Add("shelper_startdate",typeof(string));
			foreach(DataRow dr in ltTests.Rows) {
				dr["sSelect"]="";
				// Links to the uat page for this test, with a select icon.
				dr["sSelect"]="<a href=\"uat?test_id="+dr["test_id"].ToString()+"\"><div class='divButton'><img src='/fragments2/Content/images/select.svg' style='width: 22px; height: 22px;'></div></a>";
				try {
					// The date is parsed from its string form with the current culture. If parsing
					// fails, shelper_startdate stays DBNull and later renders as empty text.
					dr["shelper_startdate"]="<a href=\"uat?test_id="+dr["test_id"].ToString()+"\">"+Convert.ToDateTime(dr["dStartDate"].ToString()).ToString("dd.MM.yyyy HH:mm:ss")+"</a>";
				}
				catch { }
			}
			// Isolation is set back to read committed before the connection is closed.
			loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
			loDB.Connected=false;
			loDB = null;
			return ltTests;
		}
		/// <summary>
		/// Renders the rows produced by robotreportGetDataHistory. The heading appears only when
		/// there are rows, the row whose test_id equals lsTestId is highlighted, and each row has a
		/// delete button.
		/// </summary>
		public static string robotreportGetHTMLHistory(System.Data.DataTable loTable, string lsClientId, string lsTestId, string lsLanguage, string lsApplicationPath, string lsMapPath) {
			StringBuilder lcHTML = new StringBuilder();
			DataTable loMenu = new DataTable();

			// The menu table is used only for the translated tooltip of the delete button.
			if(System.IO.File.Exists(lsMapPath + "\\content\\menu.xml")==true) {
				try { 
					DataSet dsWorkspacetasks = new DataSet();
					dsWorkspacetasks.ReadXml(lsMapPath + "\\content\\menu.xml");
					loMenu = dsWorkspacetasks.Tables[1].Copy();
				}
				catch { }
			}

			if(loTable.Rows.Count > 0) {
				lcHTML.AppendLine("<h2>Testcenter: Performed Tests</h2><br />");
			}
			string lsColor = "#ffffff";
			lcHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
			foreach(DataRow dr in loTable.Rows) {
				if(lsColor=="#eeeeee") {
					lsColor="#ffffff";
				}
				else {
					lsColor="#eeeeee";
				}
				// The highlight replaces lsColor itself, but the striping still holds. The next
				// row sees a value that is not "#eeeeee" and takes "#eeeeee", which is what it
				// would have taken after a "#ffffff" row.
				if(lsTestId == dr["test_id"].ToString()) {
					lsColor = "#5aa1dd";
				}
				lcHTML.AppendLine("<tr style='background-color: "+lsColor+"; height: 36px;'>");
				lcHTML.AppendLine("<td style='width: 36px;'>"+dr["sSelect"].ToString()+"</td>");
				lcHTML.AppendLine("<td style='width: 160px;'>"+dr["shelper_startdate"].ToString()+"</td>");
				lcHTML.AppendLine("<td>"+dr["sTemplate"].ToString()+" </td>");
				lcHTML.AppendLine("<td>"+dr["profiletitle"].ToString()+" </td>");
				// Through C# escaping, the output reads
				// robottestdeleteclick(event,"{\"clientid\":\"…\",…}"), so the handler receives a
				// JSON text string. The values are inserted without escaping.
				lcHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='robottestdeleteclick(event,\"{\\\"clientid\\\":\\\""+lsClientId+"\\\",\\\"testid\\\":\\\""+dr["test_id"].ToString()+"\\\",\\\"language\\\":\\\""+lsLanguage+"\\\"}\")' ><img src='"+lsApplicationPath+"/Content/images/trash.svg' title='"+clsString.TranslateItem("delete","library",lsLanguage,ref loMenu)+"' style='width: 22px; height: 22px;' /></div></td>");
				lcHTML.AppendLine("</tr>");
			}
			lcHTML.AppendLine("</table>");
			return lcHTML.ToString();
		}
		/// <summary>
		/// Maps the test to its deploy and then to its package, and lists the packages that
		/// pe_Dependency links to that package as packagechild_id under one fixed dependency type.
		/// Each result has text, value and image columns.
		/// </summary>
		public static DataTable robotreportGetDataPrequisites(string lsTestId, string lsClientId, string lsConnectionString) {
			clsDB loDB = new clsDB("");
				loDB.ConnectionString=lsConnectionString;
				loDB.Connected=true;
			loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
			string lsDeployId = "";
			foreach(DataRow loDR in loDB.GetDataTable("SELECT * FROM pe_RobotTest where [test_id]='"+EscapeSqlLiteral(lsTestId)+"'",true).Rows) {
				lsDeployId=loDR["deploy_id"].ToString();
			}
			string lsPackageId = "";
			string lsReleaseId = "";
			string lsSoftwareId = "";
			// The last matching row wins. Only lsPackageId is used further on.
			foreach(DataRow loDR in loDB.GetDataTable("SELECT * FROM pe_Package JOIN pe_Release on pe_Release.PackageId=pe_Package.PackageId join pe_DeployXML on pe_DeployXML.ReleaseId=pe_Release.ReleaseId where [deployid]='"+lsDeployId+"'",true).Rows) {
				lsPackageId = loDR["packageid"].ToString();
				lsReleaseId = loDR["releaseid"].ToString();
				lsSoftwareId = loDR["softwareid"].ToString();
			}
		
			DataTable ltPlugins = new DataTable();
				ltPlugins.Columns.Add("text",typeof(string));
				ltPlugins.Columns.Add("value",typeof(string));
				ltPlugins.Columns.Add("image",typeof(string));

			// Package icons are looked up per client as <ReleaseId>_256.png in this folder.
			string lsImageDir = "/fragments2/FentatiaData/clients/"+lsClientId+"/pesetup/packages/";
			string lsSQL = "";
			lsSQL+="SELECT * FROM [pe_Dependency] ";
			lsSQL+="JOIN [pe_Release] ON [pe_Release].[PackageId]=[pe_Dependency].package_id ";
			lsSQL+="JOIN [pe_DeployXML] on [pe_DeployXML].[ReleaseId]=[pe_Release].[ReleaseId] ";
			lsSQL+="JOIN [pe_Package] ON [pe_Package].[PackageId]=[pe_Release].[PackageId] ";
			lsSQL+="JOIN [pe_Software] ON [pe_Software].[SoftwareId]=[pe_Package].[SoftwareId] ";
			lsSQL+="JOIN [pe_Manufacturer] ON [pe_Manufacturer].[ManufacturerId]=[pe_Software].[ManufacturerId] ";
			lsSQL+="WHERE [packagechild_id]='"+lsPackageId+"' AND [dependencytype_id]='42467e29-5429-4725-a2b8-6882e73921cd'";
			// Because of the joins, a dependency package with several releases or deploys produces
			// one row per deploy.
			foreach(DataRow loDR in loDB.GetDataTable(lsSQL,true).Rows) {
				DataRow lr = ltPlugins.NewRow();
				// Manufacturer, product and version are joined with single spaces; value carries
				// the deploy id.
				lr["text"]=loDR["ManufacturerTitle"].ToString()+" "+loDR["Product"].ToString()+" "+loDR["Version"].ToString();
				lr["value"]=loDR["deployid"].ToString();
				lr["image"]=lsImageDir+loDR["ReleaseId"].ToString()+"_256.png";
				ltPlugins.Rows.Add(lr);
			}
			loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
			loDB.Connected=false;
			loDB = null;
			return ltPlugins;
		}
		/// <summary>
		/// Renders one icon row per prerequisite. Looking up "Text" finds the "text" column because
		/// DataRow column names are case-insensitive. The heading appears only when there are rows,
		/// but the table tags are always written.
		/// </summary>
		public static string robotreportGetHTMLPrequisites(System.Data.DataTable loTable) {
			StringBuilder lcHTML = new StringBuilder();
			string lsColor = "#ffffff";
			if(loTable.Rows.Count > 0) {
				lcHTML.AppendLine("    <h2 style='float: left;'>Testcenter: Prerequisites</h2><br />");
			}
			lcHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
			foreach(DataRow dr in loTable.Rows) {
				if(lsColor=="#eeeeee") {
					lsColor="#ffffff";
				}
				else {
					lsColor="#eeeeee";
				}
				lcHTML.AppendLine("<tr style='background-color: "+lsColor+"; height: 36px;'>");
				// The image path is inserted unchanged, and the icon is fixed at 32 pixels.
				lcHTML.AppendLine("<td style='width: 36px;'><img src='"+dr["image"].ToString()+"' style='width: 32px; height: 32px;' /></td>");
				lcHTML.AppendLine("<td style='width: 35%;'>"+dr["Text"].ToString()+" </td>");
				lcHTML.AppendLine("</tr>");
			}
			lcHTML.AppendLine("</table>");
			return lcHTML.ToString();
		}
	}
}
