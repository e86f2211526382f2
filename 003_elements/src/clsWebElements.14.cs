/*
 * Builds report data for one deployment from that client's install-robot snapshot files under the
 * map path. The firewall method loads the snapshot as a DataSet, either from the XML snapshot or,
 * failing that, from the .htm trace parsed by clsNextFastPackage. It then gathers firewall-rule
 * registry entries and executable files into one table, removes duplicate names and ranks each
 * row. The verdict method reads the language-specific verdict text from the .xmlverdict file. Both
 * readers first pass every file path through robotreportIsInSnapshotFolder. The prerequisite
 * helper turns a registry row into a Visual C++ or .NET runtime label.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Web;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {

        /// <summary>
        /// Returns a table with columns sourcetype, name, size and order, one row per distinct
        /// name; an empty table comes back when no snapshot file exists or it cannot be read.
        /// </summary>
        public static System.Data.DataTable robotreportGetDataFirewall(String lsClientId, String lsDeployId, String lsConnectionString, String lsLanguage, String lsApplicationPath, String lsMapPath)
        {


            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // The isolation level set here is put back to READ COMMITTED just before the
            // connection is closed at the end of the method.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            string lsDataFileParam = "";

            writeToLogFile("getdatafirewall [x" + lsDeployId + "x]", ClueLogLevel._2_INFO);

            System.Data.DataSet myFastpackage = new System.Data.DataSet();
            System.Data.DataTable loFWTable = new System.Data.DataTable();

            // The .xmlsnapshot file takes precedence; the .htm path below is tried only when this
            // path fails the folder check or the file does not exist.
            lsDataFileParam = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + lsDeployId + ".xmlsnapshot";
            if (robotreportIsInSnapshotFolder(lsMapPath, lsClientId, lsDataFileParam) && System.IO.File.Exists(lsDataFileParam))
            {
                try
                {
                    // A read error is swallowed, leaving the DataSet empty or partly filled, so
                    // the method goes on and returns whatever rows it can build.
                    myFastpackage.ReadXml(lsDataFileParam);
                }
                catch { }
            }
            else
            {
                lsDataFileParam = lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + lsDeployId + ".htm";
                writeToLogFile("check filename " + lsDataFileParam, ClueLogLevel._2_INFO);
                if (robotreportIsInSnapshotFolder(lsMapPath, lsClientId, lsDataFileParam) && System.IO.File.Exists(lsDataFileParam))
                {
                    writeToLogFile("file exists " + lsDataFileParam, ClueLogLevel._2_INFO);
                    try
                    {
                        // This replaces the empty DataSet created above; on an exception the empty
                        // one is kept and only the message is logged.
                        myFastpackage = clsNextFastPackage.ReadFileTableFromSystrace(lsDataFileParam);
                    } catch(Exception e)
                    {
                        writeToLogFile("error " + e.Message, ClueLogLevel._2_INFO);
                    }
                }

            }

            loFWTable.Columns.Add("sourcetype", typeof(String));
            loFWTable.Columns.Add("name", typeof(String));
            loFWTable.Columns.Add("size", typeof(String));
            loFWTable.Columns.Add("order", typeof(String));

            string[] lsSkipPath = { "Deliveries_Setup_RunAsUserService.exe", @"c:\ProgramData\Package Cache\", @"c:\ProgramData\Application Data\Package Cache\", @"c:\Windows\Installer\", @"c:\Documents and Settings\", @"c:\Users\", @"c:\Program Files\WindowsApps\", @"c:\ProgramData\Application Data\Microsoft\Windows Defender\", @"c:\ProgramData\Microsoft\Windows Defender", @"c:\Windows\ServiceProfiles\NetworkService\AppData\Local\Temp", @"\uninst" };

            // Registry tables are scanned before file tables, so registry rows come first in
            // loFWTable and win when the final pass drops later rows with the same name.
            foreach (System.Data.DataTable loTab in myFastpackage.Tables)
            {

                if (loTab.TableName.ToLower().Contains("registry"))
                {

                    foreach (System.Data.DataRow loDataRow in loTab.Rows)
                    {
                        // Only values under the FirewallRules key are taken; both sides are
                        // lowercased, so key case in the snapshot does not matter.
                        if (loDataRow["name"].ToString().ToLower().StartsWith(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules\".ToLower()))
                        {
                            System.Data.DataRow loRow = loFWTable.NewRow();
                            loRow["sourcetype"] = "registry";
                            try
                            {
                                // A rule value is a '|'-separated list of fields; the field
                                // starting with "app=" (any case) supplies the program path, e.g.
                                // "App=C:\tool.exe" gives "C:\tool.exe" before the x64 path
                                // conversion.
                                foreach (String ls in loDataRow["value"].ToString().Split(System.Convert.ToChar("|")))
                                {
                                    if (ls.ToLower().StartsWith("app="))
                                    {
                                        try
                                        {
                                            loRow["name"] = ls.Substring(4);
                                            loRow["name"] = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(loRow["name"].ToString(), "x64");
                                        }
                                        catch { }
                                    }
                                }
                            }
                            catch { }
                            // The row is added even when no app= field was found, leaving its name
                            // unset; registry rows are not checked for duplicates here.
                            loFWTable.Rows.Add(loRow);
                        }
                    }
                }
            }

            foreach (System.Data.DataTable loTab in myFastpackage.Tables)
            {
                if (loTab.TableName.ToLower().Contains("file"))
                {

                    foreach (System.Data.DataRow loDataRow in loTab.Rows)
                    {
                        bool ok = true;
                        // Only names ending in ".exe", in any case, are considered; all other
                        // files are skipped.
                        if (!loDataRow["name"].ToString().ToLower().EndsWith(".exe")) { ok = false; }
                        if (ok)
                        {
                            foreach (String lsSkip in lsSkipPath)
                            {
                                if (loDataRow["name"].ToString().ToLower().Contains(lsSkip.ToLower())) { ok = false; }
                            }
                        }
                        if (ok)
                        {

                            System.Data.DataRow loRow = loFWTable.NewRow();
                            loRow["sourcetype"] = "file";
                            loRow["name"] = loDataRow["name"].ToString();
                            loRow["name"] = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(loDataRow["name"].ToString(), "x64");
                            try
                            {
                                // The size column may be missing from a file table; the empty
                                // catch then leaves size unset instead of failing.
                                loRow["size"] = loDataRow["size"].ToString();
                            }
                            catch { }
                            // Single quotes are doubled so the name can sit inside a DataTable
                            // filter expression; a file is skipped if any row already in
                            // loFWTable, registry rows included, has the same converted name.
                            if (loFWTable.Select(@"name='" + loRow["name"].ToString().Replace("'", "''") + @"'").Length == 0)
                            {
                                loFWTable.Rows.Add(loRow);
                            }
                        }

                    }
                }
            }

            // Clone copies only the columns, so loFinalTable starts empty and is filled below in
            // the same row order, keeping the first row for each name.
            DataTable loFinalTable = loFWTable.Clone();
            foreach (DataRow loRow in loFWTable.Rows)
            {
                if (loFinalTable.Select(@"name='" + loRow["name"].ToString().Replace("'", "''") + @"'").Length == 0)
                {
                    System.Data.DataRow loTempRow = loFinalTable.NewRow();
                    foreach (DataColumn loCol in loFWTable.Columns)
                    {
                        loTempRow[loCol.ColumnName] = loRow[loCol.ColumnName];
                    }

                    // Registry rows get order "1"; file rows get "2" when the table holds any
                    // registry row and "3" otherwise. One firewall rule plus two executables gives
                    // 1, 2, 2; executables alone give 3, 3.
                    String lsOrder = "3";
                    if (loFWTable.Select(@"sourcetype='registry'").Length > 0) { lsOrder = "2"; }

                    if (loRow["sourcetype"].ToString() == "registry") { lsOrder = "1"; }

                    loTempRow["order"] = lsOrder;

                    loFinalTable.Rows.Add(loTempRow);

                }
            }

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;

            return loFinalTable;
        }




        /// <summary>
        /// Returns the English text when lsLanguage is exactly "english" and the German text for
        /// any other value; the result is an empty string unless the test type is "localinstall"
        /// and the verdict file yields the column.
        /// </summary>
        public static string robotreportGetHTMLVerdict(String lsClientId, String lsDeployId, String lsTestType, String lsLanguage, String lsApplicationPath, String lsMapPath)
        {

            writeToLogFile("robotreportGetHTMLVerdict: start", ClueLogLevel._2_INFO);
            writeToLogFile("robotreportGetHTMLVerdict: testtype " + lsTestType, ClueLogLevel._2_INFO);

            String lsGerman = "";
            String lsEnglish = "";

            writeToLogFile("robotreportGetHTMLVerdict: " + lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + lsDeployId + ".xmlverdict", ClueLogLevel._2_INFO);

            try
            {
                // The same path is rebuilt here and below; the folder check must pass before the
                // file is checked or read.
                if (robotreportIsInSnapshotFolder(lsMapPath, lsClientId, lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + lsDeployId + ".xmlverdict") && System.IO.File.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + lsDeployId + ".xmlverdict"))
                {
                    System.Data.DataSet myVerdictSet = new System.Data.DataSet();
                    myVerdictSet.ReadXml(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + lsDeployId + ".xmlverdict");
                    foreach (System.Data.DataTable loVerdictTable in myVerdictSet.Tables)
                    {
                        // Only the table named exactly "verdict" is used; when it has several
                        // rows, the last one with a readable column wins because each row
                        // overwrites the strings.
                        if (loVerdictTable.TableName == "verdict")
                        {
                            foreach (System.Data.DataRow loRow in loVerdictTable.Rows)
                            {
                                if (lsTestType == "localinstall")
                                {
                                    try
                                    {
                                        // A missing column throws, which the empty catch absorbs,
                                        // keeping the value from any earlier row or the empty
                                        // default.
                                        lsEnglish = loRow["localinstallenglish"].ToString();
                                    }
                                    catch { }
                                    try
                                    {
                                        lsGerman = loRow["localinstallgerman"].ToString();
                                    }
                                    catch { }

                                    try
                                    {
                                        loRow["localinstallgeneralenglish"].ToString();
                                    }
                                    catch { }
                                    try
                                    {
                                        loRow["localinstallgeneralgerman"].ToString();
                                    }
                                    catch { }
                                    try
                                    {
                                        loRow["localinstallapplicationownerenglish"].ToString();
                                    }
                                    catch { }
                                    try
                                    {
                                        loRow["localinstalldeployerenglish"].ToString();
                                    }
                                    catch { }
                                    try
                                    {
                                        loRow["localinstallengineerenglish"].ToString();
                                    }
                                    catch { }
                                    try
                                    {
                                        loRow["localinstallleadtesterenglish"].ToString();
                                    }
                                    catch { }
                                    try
                                    {
                                        loRow["localinstallsecurityteamenglish"].ToString();
                                    }
                                    catch { }
                                    try
                                    {
                                        loRow["localinstallapplicationownergerman"].ToString();
                                    }
                                    catch { }
                                    try
                                    {
                                        loRow["localinstalldeployergerman"].ToString();
                                    }
                                    catch { }
                                    try
                                    {
                                        loRow["localinstallengineergerman"].ToString();
                                    }
                                    catch { }
                                    try
                                    {
                                        loRow["localinstallleadtestergerman"].ToString();
                                    }
                                    catch { }
                                    try
                                    {
                                        loRow["localinstallsecurityteamgerman"].ToString();
                                    }
                                    catch { }




                                }
                            }
                        }
                    }

                }
            }
            catch { }

            String lsVerdict = "";
            // Any failure inside the outer try, such as unreadable XML, ends up here with both
            // strings still empty.
            if (lsLanguage == "english") { lsVerdict = lsEnglish; } else { lsVerdict = lsGerman; }

            writeToLogFile("robotreportGetHTMLVerdict: done returning " + lsVerdict, ClueLogLevel._2_INFO);
            return lsVerdict;
        }



        /// <summary>
        /// Returns true only when lsPath, resolved by GetFullPath (which collapses ".." segments),
        /// lies strictly inside the client's snapshot folder, and that folder lies strictly inside
        /// the clients folder. A client id of ".." resolves the snapshot folder outside the clients
        /// folder and yields false; a deploy id like "..\..\x" yields false the same way.
        /// </summary>
        private static bool robotreportIsInSnapshotFolder(String lsMapPath, String lsClientId, String lsPath)
        {
            try
            {
                String lsClientsFolder = Path.GetFullPath(lsMapPath + @"\CluebizData\clients\");
                String lsSnapshotFolder = Path.GetFullPath(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\");
                String lsFullPath = Path.GetFullPath(lsPath);
                // The length checks require a real name beyond each prefix, so the clients folder
                // itself does not pass as a snapshot folder and the snapshot folder itself does
                // not pass as a file path.
                return lsSnapshotFolder.StartsWith(lsClientsFolder, StringComparison.OrdinalIgnoreCase)
                    && lsSnapshotFolder.Length > lsClientsFolder.Length
                    && lsFullPath.StartsWith(lsSnapshotFolder, StringComparison.OrdinalIgnoreCase)
                    && lsFullPath.Length > lsSnapshotFolder.Length;
            }
            catch
            {
                // Any exception from GetFullPath, such as illegal path characters, is treated as
                // outside the folder.
                return false;
            }
        }

        /// <summary>
        /// Returns a label only for rows whose shelper_value mentions "c++" or ".net" (any case)
        /// and whose key has a DisplayVersion entry in loTable; otherwise the result is an empty
        /// string.
        /// </summary>
        public static String robotreportGetDataOverviewXRowsGetPrereqLabel(System.Data.DataRow loRegistryRow, System.Data.DataTable loTable)
        {
            String lsPrereqLabel = "";

            bool lbIsPrereq = false;
            if (loRegistryRow["shelper_value"].ToString().ToLower().Contains("c++")) { lbIsPrereq = true; }
            if (loRegistryRow["shelper_value"].ToString().ToLower().Contains(".net")) { lbIsPrereq = true; }

            if (lbIsPrereq)
            {

                writeToLogFile("prereqs: ok " + loRegistryRow["shelper_value"].ToString(), ClueLogLevel._2_INFO);

                // The architecture defaults to "x86" and becomes "x64" only when the value text
                // contains "x64"; it appears in both the C++ and the .NET label.
                String lsVisualCPlusPlus = "x86";
                try
                {
                    if (loRegistryRow["shelper_value"].ToString().ToLower().Contains("x64")) { lsVisualCPlusPlus = "x64"; }
                }
                catch { }

                String lsDisplayVersion = "";

                try
                {

                    writeToLogFile("looking for shelper_key='" + loRegistryRow["shelper_key"].ToString() + "' and shelper_name='DisplayVersion'", ClueLogLevel._2_INFO);

                    // Finds the DisplayVersion value stored under the same registry key; if
                    // several rows match, the last one is kept.
                    foreach (DataRow loRow in loTable.Select(@"shelper_key='" + loRegistryRow["shelper_key"].ToString() + "' and shelper_name='DisplayVersion'"))
                    {
                        lsDisplayVersion = loRow["shelper_value"].ToString();
                    }

                }
                catch (Exception e)
                {
                    writeToLogFile("error ex " + e.Message, ClueLogLevel._2_INFO);
                }

                String lsRuntimeVersion = "";

                try
                {
                    if (loRegistryRow["shelper_value"].ToString().ToLower().Contains("c++"))
                    {
                        // Takes the four characters starting at the first "20". For "Microsoft
                        // Visual C++ 2015-2022 Redistributable (x64)" that gives "2015"; if fewer
                        // than four characters remain, Substring throws and the outer catch leaves
                        // the version empty.
                        if (loRegistryRow["shelper_value"].ToString().IndexOf("20") > 0)
                        {
                            lsRuntimeVersion = loRegistryRow["shelper_value"].ToString().Substring(loRegistryRow["shelper_value"].ToString().IndexOf("20"), 4);
                        }
                    }

                    else if (loRegistryRow["shelper_value"].ToString().ToLower().Contains(".net"))
                    {
                        if (lsDisplayVersion != "")
                        {
                            try
                            {
                                // For .NET the runtime version is the major part of
                                // DisplayVersion, e.g. "8.0.4" gives "8"; a string Version cannot
                                // parse leaves it empty.
                                int li = new Version(lsDisplayVersion).Major;
                                lsRuntimeVersion = li.ToString();
                            }
                            catch { }
                        }
                        try
                        {
                            // A major version above 20 clears both strings, so no .NET label is
                            // produced; an empty runtime version makes ToInt32 throw, and the
                            // empty catch absorbs it.
                            if (System.Convert.ToInt32(lsRuntimeVersion) > 20) 
                            {
                                lsRuntimeVersion = "";
                                lsDisplayVersion = "";
                            }
                        } catch { }
                    }
                }
                catch { }
                // With the C++ example above and DisplayVersion "14.38.33130" the label is
                // "Microsoft Visual C++ Runtime 2015 x64 14.38.33130"; a value naming both "c++"
                // and ".net" ends with the .NET label because it is assigned second.
                if (lsDisplayVersion != "")
                {
                    if (loRegistryRow["shelper_value"].ToString().ToLower().Contains("c++"))
                    {
                        lsPrereqLabel = "Microsoft Visual C++ Runtime " + lsRuntimeVersion + " " + lsVisualCPlusPlus + " " + lsDisplayVersion;
                    }
                    if (loRegistryRow["shelper_value"].ToString().ToLower().Contains(".net"))
                    {
                        lsPrereqLabel = "Microsoft .NET Runtime " + lsRuntimeVersion + " " + lsVisualCPlusPlus + " " + lsDisplayVersion;
                    }
                }

            }

            return lsPrereqLabel;
        }

    }



}
