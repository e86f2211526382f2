/*
 * Builds one graded result row per robot check for a single deployment. It compares expected
 * ("library") values from the database with values collected from a snapshot of files and registry
 * entries. The snapshot DataSet is read from the cached XML file when it exists, otherwise from an
 * .htm snapshot under the client's install-robot folder; if neither loads, every snapshot value
 * stays empty. Deployment XML and release rows supply the library values. Each check row then
 * selects a branch by itemtarget that gathers pipe-joined snapshot values, renders them as HTML
 * spans and grades them by testrule. The finished table is also saved as an .xmlresult file beside
 * the cache file and then returned.
 */
using System;
using System.Data;
using System.IO;
using System.Web;

namespace elements {
public partial class clsWebElements
{
/// <summary>
/// Returns one row per pe_RobotCheck row, in iOrder order. lsClientId and lsDeployId select the
/// database rows. lsCachedFileName names the snapshot cache and also fixes where the .xmlresult
/// file is written. lsMapPath is the root of the fallback snapshot path.
/// </summary>
public static System.Data.DataTable robotreportGetDataTestResult(string lsClientId, string lsDeployId, string lsCachedFileName, string lsDirectFile, string lsConnectionString, bool lbPrinterFriendly, string lsLanguage, string lsApplicationPath, string lsMapPath)
{
	clsDB loConCache = new clsDB("");
	loConCache.ConnectionString = lsConnectionString;
	// A 1800 second command timeout is set before Connected opens the connection, so every query
	// below runs with it.
	loConCache.TimeOut = 1800;
	loConCache.Connected = true;
	// Only logs whether a connection string was given, never its value.
	writeToLogFile("connectionstring is " + (string.IsNullOrEmpty(lsConnectionString) ? "empty" : "set"), WelraNex.ClueLogLevel._2_INFO);
	// Every later query runs on this same connection with dirty reads allowed, until the level is
	// set back to read committed after the loop.
	loConCache.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
	writeToLogFile("robotreportGetDataTestResult [x" + lsDeployId + "x]", WelraNex.ClueLogLevel._2_INFO);
	writeToLogFile("robotreportGetDataTestResult [x" + lsCachedFileName + "x]", WelraNex.ClueLogLevel._2_INFO);

	System.Data.DataSet loSystrace = new System.Data.DataSet();
	// The cached XML takes precedence over the .htm snapshot. A read error is swallowed, leaving
	// the DataSet empty or partly filled, and the .htm fallback is not tried in that case.
	if (System.IO.File.Exists(lsCachedFileName))
	{
		writeToLogFile("found " + lsCachedFileName, WelraNex.ClueLogLevel._2_INFO);
		try
		{
			loSystrace.ReadXml(lsCachedFileName);
		}
		catch
		{
		}
	}
	else
	{
		// Example: lsMapPath "D:\site", client "c1", deploy "d1" gives a path of the form
		// "D:\site\…\clients\c1\installrobotsnapshot\d1.htm".
		string lsPath = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".htm";
		writeToLogFile("check filename " + lsPath, WelraNex.ClueLogLevel._2_INFO);
		if (System.IO.File.Exists(lsPath))
		{
			writeToLogFile("file exists " + lsPath, WelraNex.ClueLogLevel._2_INFO);
			try
			{
				// On success this replaces the whole DataSet. On an exception the empty DataSet
				// created above remains, so all snapshot-based checks see nothing.
				loSystrace = clsNextFastPackage.ReadFileTableFromSystrace(lsPath);
			}
			catch (System.Exception loException)
			{
				writeToLogFile("error " + loException.Message, WelraNex.ClueLogLevel._2_INFO);
			}
		}
	}

	// The fixed column name is placed in brackets in the ORDER BY of the check query.
	string lsSqlOrderBy = "iOrder";
	string lsReleaseSoftwareId = "";
	System.Data.DataTable loTableResult = new System.Data.DataTable();

	// Later writes use lowercase names such as "checktitle" and "snapshotvalue"; DataRow lookup by
	// name falls back to a case-insensitive match, so they reach these columns.
	loTableResult.Columns.Add("id", typeof(System.Guid));
	loTableResult.Columns.Add("CheckTitle", typeof(string));
	loTableResult.Columns.Add("LibraryValue", typeof(string));
	loTableResult.Columns.Add("LibraryValueRaw", typeof(string));
	loTableResult.Columns.Add("PreviousValue", typeof(string));
	loTableResult.Columns.Add("PreviousValueRaw", typeof(string));
	loTableResult.Columns.Add("SnapshotValue", typeof(string));
	loTableResult.Columns.Add("SnapshotValueRaw", typeof(string));
	loTableResult.Columns.Add("UninstallValue", typeof(string));
	loTableResult.Columns.Add("UninstallValueRaw", typeof(string));
	loTableResult.Columns.Add("Result", typeof(string));
	loTableResult.Columns.Add("Verdict", typeof(string));
	loTableResult.Columns.Add("softwareid", typeof(string));
	loTableResult.Columns.Add("itemtarget", typeof(string));
	loTableResult.Columns.Add("testrule", typeof(string));
	string lsSoftwareId = "";

	clsString loString = new clsString();

	// Doubling single quotes lets the ids sit inside SQL string literals; a null id becomes an
	// empty string.
	string lsDeployIdSql = (lsDeployId ?? "").Replace("'", "''");
	string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");

	loConCache.Connected = true;
	string lsDeployXml = "";
	// If several deploy rows match, the last one's deployxml wins. If none match, lsDeployXml
	// stays empty and the tag lookups below work on empty text.
	foreach (System.Data.DataRow loRow in loConCache.GetDataTable("SELECT * "
		+ "FROM pe_Deploy "
		+ "where id='" + lsDeployIdSql + "'", true).Rows)

	{
		lsDeployXml = loRow["deployxml"].ToString();
	}

	// The text between these tags becomes the library value for installfolders (x64 folder) and
	// executables (x64 folder plus exe name).
	string lsInstallFolderX86 = loString.FindBetween(lsDeployXml, "<maininstallfolderx86>", "</maininstallfolderx86>");
	string lsInstallFolder64 = loString.FindBetween(lsDeployXml, "<maininstallfolderx64>", "</maininstallfolderx64>");
	string lsInstallExecutable = loString.FindBetween(lsDeployXml, "<maininstallexe>", "</maininstallexe>");

	writeToLogFile("connected is " + loConCache.Connected.ToString(), WelraNex.ClueLogLevel._2_INFO);
	// Diagnostic only: logs the total number of check rows across all clients.
	writeToLogFile("test " + loConCache.GetDataTable("SELECT * FROM pe_RobotCheck", true).Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);

	string lsSqlQueryTableForPackage = string.Format("select * from pe_package join pe_Release on pe_release.packageid=pe_package.packageid join pe_deployxml on pe_deployxml.releaseid=pe_release.releaseid where pe_deployxml.deployid='{0}'", lsDeployIdSql);
	System.Data.DataTable loTablePackage = loConCache.GetDataTable(lsSqlQueryTableForPackage, true);
	writeToLogFile(lsSqlQueryTableForPackage, WelraNex.ClueLogLevel._2_INFO);
	writeToLogFile("table has " + loTablePackage.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
	// The last joined row's softwareid wins. With no rows it stays empty, and the check query then
	// matches only rows whose softwareid is NULL or ''.
	foreach (System.Data.DataRow loRowReleasePackage in loTablePackage.Rows)
	{
		lsSoftwareId = loRowReleasePackage["softwareid"].ToString();


	}

	// Example: client "c1" and softwareid "s1" give WHERE [clientid]='c1' AND (softwareid IS NULL
	// OR softwareid='s1') ORDER BY [iOrder] ASC, so generic checks and checks for this software
	// both apply.
	string lsSqlQuery = "SELECT * FROM pe_RobotCheck WHERE [clientid]='" + lsClientIdSql + "' "

		+ "AND (softwareid IS NULL OR softwareid='" + lsSoftwareId.Replace("'", "''") + "') "

		+  "ORDER BY [" + lsSqlOrderBy + "] ASC";
	writeToLogFile(lsSqlQuery, WelraNex.ClueLogLevel._2_INFO);

	System.Data.DataTable loTableSQL = loConCache.GetDataTable(lsSqlQuery, true);

	System.Data.DataTable loTableExceptions = loConCache.GetDataTable("SELECT * FROM [cus_General] WHERE [sname] like 'robotfileexc%' AND [client_id]='" + lsClientIdSql + "'", true);

	string[] sysTraceIgnoreDefaultStrings = new string[] { @"c:\ProgramData\Package Cache\", @"c:\ProgramData\Application Data\Package Cache\", @"c:\Windows\Installer\", @"c:\Documents and Settings\", @"c:\Users\", @"c:\Program Files\WindowsApps\",
						 @"c:\ProgramData\Application Data\Microsoft\Windows Defender\", @"c:\ProgramData\Microsoft\Windows Defender", @"c:\Windows\ServiceProfiles\NetworkService\AppData\Local\Temp","\\uninst"};

	string lsContentBegin = "";
	string lsContentEnd = "";
	int liAlignment = 0;
	lsContentBegin = lsContentEnd;

	foreach (System.Data.DataRow loRow in loTableSQL.Rows)
	{
		// The wrapper is reset for each check. iHeight then selects the CSS: 1 right ellipsis, 2
		// plain div, 3 right scroll, anything else rtEllipsis. A DBNull or non-numeric iHeight
		// throws inside Convert, the exception is caught, and the value stays 0.
		lsContentBegin = @"<div class=""rtEllipsis"">";
		lsContentEnd = @"</div>";
		liAlignment = 0;
		try { liAlignment = Convert.ToInt32(loRow["iHeight"]); } catch { }
		switch (liAlignment)
		{
			case 1:
				lsContentBegin = "<div class=\"rtRightEllipsis\">";
				break;
			case 2:
				lsContentBegin = "<div>";
				break;
			case 3:
				lsContentBegin = "<div class=\"rtRightScroll\">";
				break;

		}

		string lsValueLibrary = "";
		string lsValuePrevious = "";
		string lsValueSnapshot = "";
		string lsValueUninstall = "";
writeToLogFile ("getresulttable: " + loRow["itemtarget"].ToString() + "*************************************************", WelraNex.ClueLogLevel._2_INFO);
		// An itemtarget not listed here leaves the library and snapshot values empty, so grading
		// below sees nothing in the snapshot.
		switch (loRow["itemtarget"].ToString())
		{
			// Collects shelper_path from snapshot file rows that end in .exe, contain none of the
			// ignore substrings and are not marked shelper_valid "false".
			case "installfolders":
				lsValueLibrary = lsInstallFolder64;
				lsValueSnapshot = "";
				foreach (System.Data.DataTable loTableSnapshot in loSystrace.Tables)
				{
					if (loTableSnapshot.TableName.ToLower().Contains("file"))
					{
						foreach (System.Data.DataRow loRowSnap in loTableSnapshot.Rows)
						{
							bool lbResult = true;
							if (!loRowSnap["name"].ToString().ToLower().EndsWith(".exe")) { lbResult = false; }
							if (lbResult)
							{
								foreach (string lsLoopDefaultException in sysTraceIgnoreDefaultStrings)
									if (loRowSnap["name"].ToString().ToLower().Contains(lsLoopDefaultException.ToLower())) { lbResult = false; }
							}

							if (lbResult && loRowSnap["shelper_valid"].ToString() == "false")
							{
								lbResult = false;
							}
							if (lbResult)
							{
								string path = "";
								path = loRowSnap["shelper_path"].ToString();


								// Duplicates are detected by substring, not by exact entry. With
								// "C:\a\b|" already present, a new path "b" finds "b|" inside it
								// and is skipped.
								if (!lsValueSnapshot.Contains(path + "|"))
								{
									lsValueSnapshot += path + "|";
								}
							}
						}
					}
				}
				// Drops the final separator, so "p1|p2|" becomes "p1|p2"; this keeps the split
				// below from producing an empty trailing item.
				if (lsValueSnapshot.EndsWith("|")) { lsValueSnapshot = lsValueSnapshot.Substring(0, lsValueSnapshot.Length - 1); }
				break;

			// The library value is the releasename of the last matching release row for the
			// deployment.
			case "displayversion":
				lsValueSnapshot = "";
				lsValueLibrary = "";
				foreach (System.Data.DataRow loRow2 in loConCache.GetDataTable("select * from pe_deployxml join pe_release on pe_release.releaseid=pe_deployxml.releaseid where pe_deployxml.deployid='" + lsDeployIdSql + "'", true).Rows)
				{
					lsValueLibrary = loRow2["releasename"].ToString();
				}
				foreach (System.Data.DataTable loTableSnapshot in loSystrace.Tables)
				{
					if (loTableSnapshot.TableName.ToLower().Contains("registry"))
					{
						foreach (System.Data.DataRow loRowSnap in loTableSnapshot.Rows)
						{
							bool lbResult = false;
							// Matches DisplayVersion values under both the native and the
							// WOW6432Node uninstall roots. Both sides are lowercased, so case in
							// the snapshot does not matter.
							if (loRowSnap["name"].ToString().ToLower().StartsWith(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\".ToLower()) && loRowSnap["name"].ToString().ToLower().EndsWith(@"\DisplayVersion".ToLower()))
							{ lbResult = true; }
							if (loRowSnap["name"].ToString().ToLower().StartsWith(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\".ToLower()) && loRowSnap["name"].ToString().ToLower().EndsWith(@"\DisplayVersion".ToLower()))
							{ lbResult = true; }
							// Rows that pass the name test must also be accepted by
							// robottaskGetDataSnapshotsContentValid, given the row's name and
							// info.
							if (lbResult && !robottaskGetDataSnapshotsContentValid("registry", loRowSnap["name"].ToString(), "", "", "", "", loRowSnap["info"].ToString(), "", "", "", "", "", "", "", "", "", "", ""))
							{ lbResult = false; }


							if (lbResult)
							{
								string lsValue = "";
								// A missing value column leaves lsValue empty. An empty value adds
								// a lone "|" only when nothing is collected yet, because "|" is
								// found inside any existing entry, and the trim below then removes
								// it.
								try { lsValue += loRowSnap["value"].ToString(); } catch { }
								if (!lsValueSnapshot.Contains(lsValue + "|")) { lsValueSnapshot += lsValue + "|"; }
							}
						}
					}
				}
				if (lsValueSnapshot.EndsWith("|")) { lsValueSnapshot = lsValueSnapshot.Substring(0, lsValueSnapshot.Length - 1); }
				break;

			// No library value is set here, so the default rule only requires that some
			// DisplayName was found.
			case "displayname":
				lsValueSnapshot = "";
				lsValueLibrary = "";
				foreach (System.Data.DataRow loRow2 in loConCache.GetDataTable("select * from pe_deployxml join pe_release on pe_release.releaseid=pe_deployxml.releaseid where pe_deployxml.deployid='" + lsDeployIdSql + "'", true).Rows)
				{
				}
				foreach (System.Data.DataTable loTableSnapshot in loSystrace.Tables)
				{
					if (loTableSnapshot.TableName.ToLower().Contains("registry"))
					{
						foreach (System.Data.DataRow loRowSnap in loTableSnapshot.Rows)
						{
							bool lbResult = false;
							if (loRowSnap["name"].ToString().ToLower().StartsWith(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\".ToLower()) && loRowSnap["name"].ToString().ToLower().EndsWith(@"\DisplayName".ToLower()))
							{ lbResult = true; }
							if (loRowSnap["name"].ToString().ToLower().StartsWith(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\".ToLower()) && loRowSnap["name"].ToString().ToLower().EndsWith(@"\DisplayName".ToLower()))
							{ lbResult = true; }
							if (lbResult)
							{
								string lsValue = "";
								try { lsValue += loRowSnap["value"].ToString(); } catch { }
								if (!(lsValueSnapshot.Contains(lsValue + "|"))) { lsValueSnapshot += lsValue + "|"; }
							}
						}
					}
				}
				if (lsValueSnapshot.EndsWith("|")) { lsValueSnapshot = lsValueSnapshot.Substring(0, lsValueSnapshot.Length - 1); }
				break;

			case "executables":
				lsValueSnapshot = "";
				// Example: folder "F" and exe "a.exe" give a library value of "F\a.exe", which is
				// later matched by substring against the formatted snapshot paths.
				lsValueLibrary = lsInstallFolder64 + "\\" + lsInstallExecutable;
				foreach (System.Data.DataTable loTableSnapshot in loSystrace.Tables)
				{
					if (loTableSnapshot.TableName.ToLower().Contains("file"))
					{
						foreach (System.Data.DataRow loRowSnap in loTableSnapshot.Rows)
						{
							bool lbResult = true;
							if (!loRowSnap["name"].ToString().ToLower().EndsWith(".exe")) { lbResult = false; }
							if (lbResult)
							{
								foreach (string lsLoopDefaultException in sysTraceIgnoreDefaultStrings)
									if (loRowSnap["name"].ToString().ToLower().Contains(lsLoopDefaultException.ToLower())) { lbResult = false; }
							}

							// For files the validity check uses the "files_and_folders" category
							// instead of "registry".
							if (lbResult && !robottaskGetDataSnapshotsContentValid("files_and_folders", loRowSnap["name"].ToString(), "", "", "", "", loRowSnap["info"].ToString(), "", "", "", "", "", "", "", "", "", "", ""))
							{
								lbResult = false;
							}
							if (lbResult)
							{
								// Only executables whose formatted path starts with "%program" or
								// "%systemdrive%" count. The same conversion is computed up to
								// three times for each row.
								if (clsNextFastPackage.ConvertHardcodedPathToFormattedPath(loRowSnap["name"].ToString(), "x64").ToString().ToLower().StartsWith("%program") || clsNextFastPackage.ConvertHardcodedPathToFormattedPath(loRowSnap["name"].ToString(), "x64").ToString().ToLower().StartsWith("%systemdrive%"))
								{
									string path = "";
									path = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(loRowSnap["name"].ToString(), "x64").ToString();

									if (!lsValueSnapshot.Contains(path + "|"))
									{
										lsValueSnapshot += path + "|";
									}
								}
							}
						}
					}
				}
				if (lsValueSnapshot.EndsWith("|")) { lsValueSnapshot = lsValueSnapshot.Substring(0, lsValueSnapshot.Length - 1); }
				break;

			// The library value is the release's uninstallkey. On the snapshot side, any row under
			// either uninstall root is valid if the content check passes.
			case "uninstallkey":
				lsValueSnapshot = "";
				lsValueLibrary = "";
				foreach (System.Data.DataRow loRow2 in loConCache.GetDataTable("select * from pe_deployxml join pe_release on pe_release.releaseid=pe_deployxml.releaseid where pe_deployxml.deployid='" + lsDeployIdSql + "'", true).Rows)
				{
					lsValueLibrary = loRow2["uninstallkey"].ToString();
				}
				foreach (System.Data.DataTable loTableSnapshot in loSystrace.Tables)
				{
					if (loTableSnapshot.TableName.ToLower().Contains("registry"))
					{
						foreach (System.Data.DataRow loRowSnap in loTableSnapshot.Rows)
						{
							bool lbResult = false;
							if (loRowSnap["name"].ToString().ToLower().StartsWith(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\".ToLower())) { lbResult = true; }
							if (loRowSnap["name"].ToString().ToLower().StartsWith(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\".ToLower())) { lbResult = true; }
							if (lbResult && !robottaskGetDataSnapshotsContentValid("registry", loRowSnap["name"].ToString(), "", "", "", "", loRowSnap["info"].ToString(), "", "", "", "", "", "", "", "", "", "", ""))
							{ lbResult = false; }


							if (lbResult)
							{
								// The parent key is taken, converted, and its last backslash
								// segment kept. For "…\Uninstall\K\DisplayName" the parent is
								// "…\Uninstall\K", and the entry becomes the final segment of the
								// converted text. Path exceptions are swallowed and leave the
								// previous text.
								string path = loRowSnap["name"].ToString();
								try { path = System.IO.Path.GetDirectoryName(path); } catch { }
								path = clsNextFastPackage.ConvertHardcodedRegToFormattedReg(path);
								try { path = System.IO.Path.GetFileName(path); } catch { }
								if (!lsValueSnapshot.Contains(path + "|"))
								{
									lsValueSnapshot += path + "|";
								}
							}
						}
					}
				}
				if (lsValueSnapshot.EndsWith("|")) { lsValueSnapshot = lsValueSnapshot.Substring(0, lsValueSnapshot.Length - 1); }
				break;

			// No library value is set, so fonts only need to be present. Each entry is the value
			// name followed by its data in parentheses: "…\Fonts\X" with value "x.ttf" gives "X
			// (x.ttf)".
			case "fonts":
			lsValueSnapshot = "";
		
				foreach (System.Data.DataTable loTableSnapshot in loSystrace.Tables)
				{
					if (loTableSnapshot.TableName.ToLower().Contains("registry"))
					{
						foreach (System.Data.DataRow loRowSnap in loTableSnapshot.Rows)
						{
							bool lbResult = true;
							if (!loRowSnap["name"].ToString().ToLower().Contains("\\currentversion\\fonts\\")) { lbResult = false; }

							if (lbResult)
							{
								string path = "";
								path = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(loRowSnap["name"].ToString(), "x64").ToString();

								try { path = System.IO.Path.GetFileName(path); } catch { }

								path = path + " (" + loRowSnap["value"].ToString() + ")";
								if (!lsValueSnapshot.Contains(path + "|"))
								{
									lsValueSnapshot += path + "|";
								}
							}
						}
					}
				}
				if (lsValueSnapshot.EndsWith("|")) { lsValueSnapshot = lsValueSnapshot.Substring(0, lsValueSnapshot.Length - 1); }
				break;

			// Collects infname values under DriverDatabase\DriverPackages. There is no trailing
			// trim here, so the string keeps a final "|" and the split below yields an extra empty
			// item.
			case "drivers":
				lsValueSnapshot = "";

				foreach (System.Data.DataTable loTableSnapshot in loSystrace.Tables)
				{
					if (loTableSnapshot.TableName.ToLower().Contains("registry"))
					{
						foreach (System.Data.DataRow loRowSnap in loTableSnapshot.Rows)
						{
							bool lbResult = false;
							if (loRowSnap["name"].ToString().ToLower().Contains(@"\DriverDatabase\DriverPackages\".ToLower()) && loRowSnap["name"].ToString().ToLower().EndsWith(@"\infname".ToLower()))
							{
								lbResult = true;
							}
							if (lbResult)
							{
								string lsValue = "";
								try { lsValue += loRowSnap["value"].ToString(); } catch { }
								if (!lsValueSnapshot.Contains(lsValue + "|")) { lsValueSnapshot += lsValue + "|"; }
							}
						}
					}
				}

				break;

			case "extensions":

				foreach (System.Data.DataTable loTableSnapshot in loSystrace.Tables)
				{
					if (loTableSnapshot.TableName.ToLower().Contains("registry"))
					{


						// The rows under either classes root are copied into a clone, so the
						// nested ProgId and command searches below only scan this reduced set.
						System.Data.DataTable loTableSnapshotReduced = loTableSnapshot.Clone();

						foreach (DataRow row in loTableSnapshot.Select("name like 'hkey_classes_root\\%' or name like 'HKEY_LOCAL_MACHINE\\software\\classes\\%'"))
						{
							DataRow loRowX = loTableSnapshotReduced.NewRow();

							foreach (DataColumn loColumn in loTableSnapshot.Columns)
								loRowX[loColumn.ColumnName] = row[loColumn.ColumnName];

							loTableSnapshotReduced.Rows.Add(loRowX);
						}

						foreach (System.Data.DataRow loRowSnap in loTableSnapshotReduced.Rows)
						{
							bool lbResult = false;
							// Only keys with "\." right after a classes root, that is
							// file-extension keys, are processed further.
							if (loRowSnap["name"].ToString().ToLower().Contains(@"HKEY_CLASSES_ROOT\.".ToLower()))
							{
								lbResult = true;
							}
							if (loRowSnap["name"].ToString().ToLower().Contains(@"HKEY_LOCAL_MACHINE\software\classes\.".ToLower()))
							{
								lbResult = true;
							}


							if (lbResult)
							{
								string lsProgId = "";
								string lsOpenWith = "";
								string lsWrittenExtension = "";
								// Strips the root and keeps the text up to the first backslash.
								// "HKEY_CLASSES_ROOT\.abc\OpenWithProgids\P.1" becomes ".abc". The
								// first Replace is case-sensitive. With no backslash left,
								// Substring throws, the exception is swallowed and the whole
								// remainder is kept.
								try { lsWrittenExtension = loRowSnap["name"].ToString(); } catch { }
								try { lsWrittenExtension = lsWrittenExtension.Replace(@"HKEY_CLASSES_ROOT\", ""); } catch { }
								try { lsWrittenExtension = lsWrittenExtension.ReplaceNoCase(@"HKEY_LOCAL_MACHINE\software\Classes\", ""); } catch { }
								try { lsWrittenExtension = lsWrittenExtension.Substring(0, lsWrittenExtension.IndexOf(@"\")); } catch { }
								writeToLogFileX("extensions is " + lsWrittenExtension, WelraNex.ClueLogLevel._2_INFO);

								// Only the first row seen for an extension resolves its ProgId;
								// later rows find it already listed. The test is a substring
								// match, so ".ab" counts as present once ".abc" is in the list.
								if (!lsValueSnapshot.ToLower().Contains(lsWrittenExtension.ToLower()))
								{
									// The ProgId is first taken from an OpenWithProgids subkey
									// name, such as "P.1" in the example above.
									try { if (loRowSnap["name"].ToString().ToLower().Contains(@"\openwithprogids\")) { lsProgId = loRowSnap["name"].ToString().Substring(loRowSnap["name"].ToString().ToLower().IndexOf(@"\openwithprogids\") + @"\OpenWithProgids\".Length); } } catch { }

									if (lsProgId == "")
									{

										// Otherwise the extension's (Default) value under
										// HKEY_CLASSES_ROOT supplies the ProgId. The last match
										// wins, and the software\classes spelling is not searched
										// here.
										foreach (System.Data.DataRow loRowSnapSearch in loTableSnapshotReduced.Rows)
										{
											try { if (loRowSnapSearch["name"].ToString().ToLower().Contains(@"HKEY_CLASSES_ROOT\".ToLower() + lsWrittenExtension.ToLower() + @"\(Default)".ToLower())) { lsProgId = loRowSnapSearch["value"].ToString(); } } catch { }
										}
									}
									if (lsProgId != "")
									{
										// The open command comes from the ProgId's
										// shell\open\command default value under
										// HKEY_CLASSES_ROOT.
										foreach (System.Data.DataRow loRowSnapSearch in loTableSnapshotReduced.Rows)
										{

											if (loRowSnapSearch["name"].ToString().ToLower().Contains(@"HKEY_CLASSES_ROOT\".ToLower() + lsProgId.ToLower() + @"\shell\open\command\(Default)".ToLower())) { lsOpenWith = loRowSnapSearch["value"].ToString(); }

										}

									}
								}
								if (lsProgId != "") { lsProgId = " (" + lsProgId + ")"; }
								if (lsOpenWith != "") { lsOpenWith = " (" + lsOpenWith + ")"; }
								// Gives entries like ".abc (P.1) (cmd)". There is no trailing trim
								// in this branch, so the list ends with "|".
								if (lsWrittenExtension != "" && !lsValueSnapshot.ToLower().Contains(lsWrittenExtension.ToLower())) { lsValueSnapshot += lsWrittenExtension + lsProgId + lsOpenWith + "|"; }
							}
						}
					}
				}
				break;

			// Keeps file rows under a Start Menu folder. The two case-sensitive Replace calls
			// strip the known ProgramData Start Menu prefixes, leaving paths relative to the Start
			// Menu.
			case "startmenushortcuts":
				lsValueSnapshot = "";

				foreach (System.Data.DataTable loTableSnapshot in loSystrace.Tables)
				{
					if (loTableSnapshot.TableName.ToLower().Contains("file"))
					{
						foreach (System.Data.DataRow loRowSnap in loTableSnapshot.Rows)
						{
							bool lbResult = true;
							if (!loRowSnap["name"].ToString().ToLower().Contains(@"\microsoft\windows\start menu")) { lbResult = false; }

							if (lbResult)
							{
								string path = "";
								path = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(loRowSnap["name"].ToString(), "x64").ToString();

								path = path.Replace(@"%ProgramData%\Microsoft\Windows\Start Menu\", "");
								path = path.Replace(@"%ProgramData%\Application Data\Microsoft\Windows\Start Menu\", "");

								if (!lsValueSnapshot.Contains(path + "|"))
								{
									lsValueSnapshot += path + "|";
								}
							}
						}
					}
				}
				if (lsValueSnapshot.EndsWith("|")) { lsValueSnapshot = lsValueSnapshot.Substring(0, lsValueSnapshot.Length - 1); }
				break;

			// Matches DisplayName values under ControlSet001 or CurrentControlSet service keys.
			case "services":
				lsValueSnapshot = "";

				foreach (System.Data.DataTable loTableSnapshot in loSystrace.Tables)
				{
					if (loTableSnapshot.TableName.ToLower().Contains("registry"))
					{
						foreach (System.Data.DataRow loRowSnap in loTableSnapshot.Rows)
						{
							bool lbResult = false;
							if (loRowSnap["name"].ToString().ContainsNoCase(@"SYSTEM\ControlSet001\Services\".ToLower()) && loRowSnap["name"].ToString().ToLower().EndsWith(@"\DisplayName".ToLower()))
							{
								lbResult = true;
							}
							if (loRowSnap["name"].ToString().ContainsNoCase(@"SYSTEM\CurrentControlSet\Services\".ToLower()) && loRowSnap["name"].ToString().ToLower().EndsWith(@"\DisplayName".ToLower()))
							{
								lbResult = true;
							}
							if (lbResult)
							{
								string lsValue = "";
								try { lsValue = loRowSnap["name"].ToString(); } catch { }
								// "…\Services\Svc\DisplayName" with value "My Service" gives "Svc
								// (My Service)". The text after \services\ is kept, and then
								// \DisplayName is removed.
								try { lsValue = lsValue.Substring(lsValue.ToLower().IndexOf(@"\services\") + @"\services\".Length); } catch { }
								lsValue = lsValue.ReplaceNoCase(@"\DisplayName", "");
								try { lsValue = lsValue = lsValue + " (" + loRowSnap["value"].ToString() + ")"; } catch { }
								if (!lsValueSnapshot.Contains(lsValue + "|")) { lsValueSnapshot += lsValue + "|"; }
							}
						}

					}
				}
				break;

		}
writeToLogFile ("endresulttable: " + loRow["itemtarget"].ToString() + "*************************************************", WelraNex.ClueLogLevel._2_INFO);
		System.Data.DataRow loRowResult = loTableResult.NewRow();
		loRowResult["id"] = loRow["id"].ToString();
		loRowResult["checktitle"] = loRow["itemtitle"].ToString();
		loRowResult["itemtarget"] = loRow["itemtarget"].ToString();
		loRowResult["testrule"] = loRow["testrule"].ToString();
		loRow["itemtarget"].ToString();
		// For list-type targets the alignment wrapper is replaced by a plain div. Both branches of
		// the printer-friendly test set the same value.
		if (loRow["itemtarget"].ToString() == "installfolders" || loRow["itemtarget"].ToString() == "extensions" ||
			loRow["itemtarget"].ToString() == "progid" || loRow["itemtarget"].ToString() == "services" || loRow["itemtarget"].ToString() == "executables" || loRow["itemtarget"].ToString() == "fonts")
		{
			if (lbPrinterFriendly) { lsContentBegin = "<div>"; } else { lsContentBegin = "<div>"; }

			lsContentEnd = "</div>";
		}

		string lsValueLibraryTemp = lsValueLibrary;
		loRowResult["libraryvalue"] = lsContentBegin;
		// An empty library value still splits into one empty item, so one empty span is rendered.
		// Each item is HTML-encoded for both the title and the text.
		foreach (string lsClassic in lsValueLibrary.Split(Convert.ToChar("|")))
		{

			string lsClassicHtml = HttpUtility.HtmlEncode(lsClassic);
			loRowResult["libraryvalue"] = loRowResult["libraryvalue"].ToString() +  "<span title='" + lsClassicHtml + "'>" + lsClassicHtml + "</span><br />";
		}
		loRowResult["libraryvalue"] = loRowResult["libraryvalue"].ToString() + lsContentEnd;

		loRowResult["snapshotvalue"] = lsContentBegin;
		foreach (string lsClassic in lsValueSnapshot.Split(Convert.ToChar("|")))
		{
			string lsStyle = "";
			if (lsValueLibraryTemp != "")
			{
				// A snapshot item is highlighted when it contains the whole library value,
				// ignoring case. With library "F\a.exe", the item "%X%\F\a.exe" is highlighted.
				if (lsClassic.ToLower().Contains(lsValueLibraryTemp.ToLower())) { lsStyle = "background-color: #e3f4ff;"; }
			}
			string lsClassicHtml = HttpUtility.HtmlEncode(lsClassic);
			loRowResult["snapshotvalue"] = loRowResult["snapshotvalue"].ToString() + "<span  class='middlefit' title='" + lsClassicHtml + "' style='" + lsStyle + "'>" + lsClassicHtml + "</span><br />";
			// The raw column starts empty, so each append puts a "|" before its item. Items "a"
			// and "b" give "|a|b", which the two trims below turn into "a|b".
			loRowResult["snapshotvalueraw"] = loRowResult["snapshotvalueraw"].ToString() + "|" + lsClassic;
		}

		loRowResult["snapshotvalue"] = loRowResult["snapshotvalue"].ToString() + lsContentEnd;
		// One trailing and one leading pipe are removed. Untrimmed branch lists like "a|" first
		// become "|a|" here and end up as "a".
		if (loRowResult["snapshotvalueraw"].ToString().EndsWith("|")) { loRowResult["snapshotvalueraw"] = loRowResult["snapshotvalueraw"].ToString().Substring(0, loRowResult["snapshotvalueraw"].ToString().Length - 1); }

		if (loRowResult["snapshotvalueraw"].ToString().StartsWith("|")) { loRowResult["snapshotvalueraw"] = loRowResult["snapshotvalueraw"].ToString().Substring(1, loRowResult["snapshotvalueraw"].ToString().Length - 1); }

		// Pipes become line breaks after encoding, so each item sits on its own line inside the
		// wrapper.
		loRowResult["previousvalue"] = lsContentBegin + HttpUtility.HtmlEncode(lsValuePrevious).Replace("|", "<br />") + lsContentEnd;
		loRowResult["previousvalueraw"] = lsValuePrevious;
		loRowResult["uninstallvalue"] = lsContentBegin + HttpUtility.HtmlEncode(lsValueUninstall).Replace("|", "<br />") + lsContentEnd;

		switch (loRow["testrule"].ToString())
		{
			// mustnotexist fails on any snapshot content. warnifexist turns content into a
			// warning. info leaves the result blank.
			case "mustnotexist":
				if (lsValueSnapshot != "") { loRowResult["result"] = "failed"; } else { loRowResult["result"] = "ok"; }
				break;

			case "warnifexist":
				if (lsValueSnapshot == "") { loRowResult["result"] = "ok"; } else { loRowResult["result"] = "warning"; }
				break;

			case "info":
				loRowResult["result"] = "";
				break;

			default:
				//mustexist & mustexistignore
				if (lsValueSnapshot != "") { loRowResult["result"] = "ok"; } else { loRowResult["result"] = "failed"; }

				if (lsValueLibrary != "")
				{
					loRowResult["result"] = "failed";
					if (loRow["itemtarget"].ToString() == "displayversion")
					{
						// Both the snapshot version and the library version pass through the same
						// helper, and the results must be equal.
						string lsZeroedString = clsString.GetCalculatedVersionZeroed(lsValueSnapshot);
						if (clsString.GetCalculatedVersionZeroed(lsValueLibrary) == lsZeroedString) { loRowResult["result"] = "ok"; }
						if (lsZeroedString != "" && lsReleaseSoftwareId.ToLower() == "97054a19-a3b6-4213-9a30-ad50d7270344") { loRowResult["result"] = "ok"; }
					}
					else
					{
						// Any other target passes when the snapshot text contains the library
						// value anywhere, ignoring case, across the whole pipe-joined string.
						if (lsValueSnapshot.ToLower().Contains(lsValueLibrary.ToLower())) { loRowResult["result"] = "ok"; }
					}

				}
				// Unless the rule is mustexistignore, a non-empty uninstall value overrides the
				// earlier outcome with a warning.
				if (loRow["testrule"].ToString() != "mustexistignore")
				{
					if (lsValueUninstall != "") { loRowResult["result"] = "warning"; }
				}

				break;


		}

		// A check table without a softwareid column just leaves this column empty.
		try { loRowResult["softwareid"] = loRow["softwareid"].ToString(); } catch { }
		loTableResult.Rows.Add(loRowResult);
	}
	
	// The default isolation level is restored before the connection is closed.
	loConCache.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
	loConCache.Connected = false;
	
// The result file takes the cache file's directory and base name. "C:\c\d1.xml" gives
// "C:\c\d1.xmlresult". Any old file is deleted first, and failures are ignored.
writeToLogFile("robotreportgetdatatestresult writing to " + System.IO.Path.GetDirectoryName(lsCachedFileName) + "\\" + System.IO.Path.GetFileNameWithoutExtension(lsCachedFileName) + ".xmlresult" , WelraNex.ClueLogLevel._2_INFO);
	try { System.IO.File.Delete(System.IO.Path.GetDirectoryName(lsCachedFileName) + "\\" + System.IO.Path.GetFileNameWithoutExtension(lsCachedFileName) + ".xmlresult" ); } catch { }
	
	try
	{
		
		System.Data.DataSet loResultSet = new System.Data.DataSet();
		// The table is named "results" for the XML. A copy goes into the DataSet so the returned
		// table does not belong to it. Write failures are swallowed, so the caller still gets the
		// table.
		loTableResult.TableName = "results";
		loResultSet.Tables.Add(loTableResult.Copy());
		loResultSet.WriteXml(System.IO.Path.GetDirectoryName(lsCachedFileName) + "\\" + System.IO.Path.GetFileNameWithoutExtension(lsCachedFileName) + ".xmlresult" );
	}
	catch
	{
	}
	
	return loTableResult;
}
}
}
