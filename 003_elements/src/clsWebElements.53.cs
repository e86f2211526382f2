/*
 * Builds a German and English HTML verdict about a captured software installation and stores it in
 * a verdict XML file next to the client's snapshot. The method returns an empty string on every
 * path, so callers get the result only through that file. It first checks that the snapshot and
 * verdict paths resolve inside the clients folder. It then reads manufacturer, product, version,
 * release and start/end dates from the snapshot XML and derives counts and sizes from the passed
 * DataTables. For the types "localinstall" and "intuneinstall" it collects per-role findings as
 * HTML list items from oAI.GetAnswer, translates them and assembles two tables; for any other type
 * it scores the difficulty and requests a short summary and a product description.
 */
using System;
using System.Data;
using System.IO;
using WelraNex;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// The DataTables must have the columns named in the Select filters below, such as
        /// shelper_valid (compared as the text 'true'), shelper_section, name, size, sectiontype
        /// and result. A missing column makes Select or the row indexer throw, and most blocks
        /// catch that and treat the count as zero. lsClientId and lsDeployId pick the snapshot
        /// folder and file name. A non-empty lsDirectFile replaces only the file that is read.
        /// lsLanguage gates only the MSI error explanations.
        /// </summary>
        public static string robotreportGetDataVerdict(
            string lsClientId
          , string lsDeployId
          , string lsDirectFile
          , DataTable loOverviewTable
          , DataTable loResultTable
          , DataTable loFileTable
          , DataTable loRegistryTable
          , DataTable loLogTable
          , DataTable loSignatureTable
          , DataTable loApplicationsTable
          , string lsLanguage
          , string lsApplicationPath
          , string lsMapPath)
        {
            // lsMyVersion is first filled through the ref call to GetLegacyWizMetaValue and is
            // replaced later if the snapshot has a "version" row.
            string lsMyName = "";
            string lsMyProduct = "";
            string lsMyVersion = "";

            // Backslashes are hard-coded, so the paths are built in Windows form. With lsMapPath
            // "M:\web", the snapshot becomes
            // M:\web\FentatiaData\clients\<client>\installrobotsnapshot\<deploy>.xmlsnapshotenhanced,
            // and the verdict file sits beside it with the .xmlverdict extension.
            string lsClientsFolder = lsMapPath + "\\FentatiaData\\clients\\";
            string lsMyFile = lsClientsFolder + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced";
            string lsVerdictFile = lsClientsFolder + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlverdict";
            // Both paths are normalised and must lie below the clients folder. An id such as
            // "..\..\x" resolves outside that folder, so the method logs the rejection and returns
            // before reading or writing anything.
            if (!isPathInsideFolder(lsClientsFolder, lsMyFile) || !isPathInsideFolder(lsClientsFolder, lsVerdictFile))
            {
                writeToLogFile("robotreportgetdataverdict invalid client or deploy id", ClueLogLevel._2_INFO);
                return "";
            }
            // A non-empty direct file changes only what is read; the verdict is still written to
            // lsVerdictFile built from the ids.
            if (lsDirectFile != "") { lsMyFile = lsDirectFile; }

            string lsStartDate = "";
            string lsEndDate = "";
            string lsMyType = "";
            string lsMyRelease = "";
            string lsWizName = "";
            string lsWizProduct = "";

            // The snapshot path and four ref strings are passed in. Whatever value lsMyType holds
            // afterwards decides, at the branch further down, whether the role-based report or the
            // difficulty summary is built.
            clsTestResult.GetLegacyWizMetaValue(lsMyFile, ref lsWizName, ref lsWizProduct, ref lsMyVersion, ref lsMyType);
            // The role accumulators hold runs of "<li>...</li>" items in German, and the
            // ...English variants hold their translations. An empty string means the role had no
            // finding, so its table row and its XML column are left out.
            string lsLocalInstallResultShort = "";
            string lsLocalInstallResultLong = "";
            string lsLocalInstallReport = "";
            string lsLocalInstallReportEnglish = "";
            string lsLocalInstallEngineer = "";
            string lsLocalInstallLeadTester = "";
            string lsLocalInstallApplicationOwner = "";
            string lsLocalInstallSecurityTeam = "";
            string lsLocalInstallDeployment = "";
            string lsLocalInstallEngineerEnglish = "";
            string lsLocalInstallLeadTesterEnglish = "";
            string lsLocalInstallApplicationOwnerEnglish = "";
            string lsLocalInstallSecurityTeamEnglish = "";
            string lsLocalInstallDeploymentEnglish = "";
            if (lsLocalInstallReport == "")
            {
                writeToLogFile("return is " + lsLocalInstallReport + " , " + lsMyFile, ClueLogLevel._2_INFO);
                try
                {
                    // A missing snapshot file is not treated as an error. All metadata then keeps
                    // its empty defaults, and the dates fall back to the fixed defaults set below.
                    if (File.Exists(lsMyFile))
                    {
                        writeToLogFile("read from lsmyfile " + lsMyFile, ClueLogLevel._2_INFO);
                        DataSet loInputDataset = new DataSet();
                        // ReadXml infers tables from the element names, so a "snapshot" or "meta"
                        // table exists only if the file has such elements. Any read or parse
                        // failure is swallowed by the empty catch, and values already read stay as
                        // they are.
                        loInputDataset.ReadXml(lsMyFile);
                        foreach (DataTable loInputDataTable in loInputDataset.Tables)
                        {
                            // Table names are compared in lower case, so "Meta" or "SNAPSHOT" also
                            // match. Each row must have "name" and "value" columns; otherwise the
                            // indexer throws and the outer catch skips the rest of the metadata.
                            if (loInputDataTable.TableName.ToLower() == "snapshot" || loInputDataTable.TableName.ToLower() == "meta")
                            {
                                writeToLogFile("found " + loInputDataTable.TableName.ToLower(), ClueLogLevel._2_INFO);

                                foreach (DataRow loOutputRow in loInputDataTable.Rows)
                                {
                                    writeToLogFile("found  name " + loOutputRow["name"].ToString() + " " + loOutputRow["value"].ToString(), ClueLogLevel._2_INFO);

                                    // Names are matched case-insensitively and unknown names are
                                    // ignored. When a name appears more than once, the last row
                                    // read wins.
                                    switch (loOutputRow["name"].ToString().ToLower())
                                    {
                                        case "manufacturer":
                                            lsMyName = loOutputRow["value"].ToString();
                                            break;
                                        case "product":
                                            lsMyProduct = loOutputRow["value"].ToString();
                                            break;
                                        case "version":
                                            lsMyVersion = loOutputRow["value"].ToString();
                                            break;
                                        case "releasename":
                                            lsMyRelease = loOutputRow["value"].ToString();
                                            break;
                                        case "startdate":
                                            lsStartDate = loOutputRow["value"].ToString();
                                            break;
                                        case "enddate":
                                            lsEndDate = loOutputRow["value"].ToString();
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }

                writeToLogFile("done meta, product is " + lsMyProduct, ClueLogLevel._2_INFO);
                writeToLogFile("done meta, lsStartDate is " + lsStartDate, ClueLogLevel._2_INFO);
                writeToLogFile("done meta, lsEndDate is " + lsEndDate, ClueLogLevel._2_INFO);
                long liCountSoftware = 0;
                try
                {
                    liCountSoftware = loRegistryTable.Select("shelper_valid='true'").Length;
                }
                catch (Exception ex)
                {
                    writeToLogFile("robotgetdataoverview error " + ex.Message, ClueLogLevel._2_INFO);
                }
                writeToLogFile("done reg, liCountSoftware is " + liCountSoftware, ClueLogLevel._2_INFO);
                long liCountFile = 0;
                try
                {
                    // Only rows whose shelper_valid text is exactly "true" count. If the Select
                    // throws, the error is logged and the count stays 0.
                    liCountFile = loFileTable.Select("shelper_valid='true'").Length;
                }
                catch (Exception ex)
                {
                    writeToLogFile("robotgetdataoverview error " + ex.Message, ClueLogLevel._2_INFO);
                }
                long liCountRegistry = 0;
                try
                {
                    liCountRegistry = loRegistryTable.Select("shelper_valid='true'").Length;
                }
                catch (Exception ex)
                {
                    writeToLogFile("robotgetdataoverview error " + ex.Message, ClueLogLevel._2_INFO);
                }
                long liCountLnk = 0;
                try
                {
                    // LIKE '%.lnk' matches valid file names ending in .lnk; the summary sentence
                    // reports these as created shortcuts.
                    liCountLnk = loFileTable.Select("shelper_valid='true' and [name] like '%.lnk'").Length;
                }
                catch (Exception ex)
                {
                    writeToLogFile("robotgetdataoverview error " + ex.Message, ClueLogLevel._2_INFO);
                }

                long liSumFileSize = 0;
                // Each valid file's size is converted from its text form. A row whose size is
                // empty or not a whole number is skipped by the inner catch, so it adds nothing
                // instead of stopping the sum.
                foreach (DataRow loFile in loFileTable.Select("shelper_valid='true'"))
                {
                    try
                    {
                        liSumFileSize = liSumFileSize + Convert.ToInt64(loFile["size"].ToString());
                    }
                    catch
                    {
                    }
                }
                // Dividing by 1024 twice turns bytes into whole megabytes and truncates. For
                // example, 5,242,880 bytes gives 5, and any total below 1,048,576 bytes gives 0.
                liSumFileSize = liSumFileSize / 1024 / 1024;

                // The two defaults are exactly one minute apart. When neither snapshot date can be
                // parsed, the reported duration is therefore one minute.
                DateTime ldStart = Convert.ToDateTime("2000-01-01T00:00:00");
                DateTime ldEnd = Convert.ToDateTime("2000-01-01T00:01:00");
                try
                {
                    // Convert.ToDateTime parses with the current culture. A failure leaves the
                    // default in place instead of aborting the report.
                    ldStart = Convert.ToDateTime(lsStartDate);
                }
                catch
                {
                }
                try
                {
                    ldEnd = Convert.ToDateTime(lsEndDate);
                }
                catch
                {
                }
                // The duration feeds only the "Minute/Minuten" sentence of the role-based report;
                // the two log lines show which dates were actually used.
                TimeSpan laDuration = ldEnd - ldStart;
                writeToLogFile("startdate " + ldStart.ToString("yyyy-MM-ddTHH:mm:ss"), ClueLogLevel._2_INFO);
                writeToLogFile("enddate " + ldEnd.ToString("yyyy-MM-ddTHH:mm:ss"), ClueLogLevel._2_INFO);

                // One instance serves every GetAnswer call below. Each call passes the prompt
                // text, the model string "gpt-5-nano" and three empty strings, and the returned
                // text is used directly as plain text or as an HTML fragment.
                clsOpenAI oAI = new clsOpenAI();

                string lsPrereqs = "";
                int liPrereqs = 0;
                try
                {
                    // Each overview row of sectiontype 'prereqs' adds one to liPrereqs and appends
                    // its name plus a comma to lsPrereqs. The count drives the role findings, and
                    // the length of the string drives the difficulty score in the other branch.
                    foreach (DataRow loPrereqResult in loOverviewTable.Select("sectiontype='prereqs'"))
                    {
                        liPrereqs++;
                        lsPrereqs = lsPrereqs + loPrereqResult["name"].ToString() + ",";
                    }
                }
                catch
                {
                }

                // Only these two exact, case-sensitive type strings take the role-based path.
                // Every other value, including an empty type, goes to the difficulty summary in
                // the else branch.
                if (lsMyType == "localinstall" || lsMyType == "intuneinstall")
                {
                    writeToLogFile("this is localinstall", ClueLogLevel._2_INFO);
                    // The verdict starts as successful. It flips to failed when any result row has
                    // result "failed" together with testrule "mustexist"; failed rows with other
                    // rules leave it successful. Once flipped, it never flips back.
                    string lsGerman = "Erfolgreich";
                    string lsEnglish = "Successful";
                    try
                    {
                        foreach (DataRow loRow in loResultTable.Rows)
                        {
                            if (loRow["result"].ToString() == "failed")
                            {
                                try
                                {
                                    if (loRow["testrule"].ToString() == "mustexist")
                                    {
                                        lsGerman = "Fehlgeschlagen";
                                        lsEnglish = "Failed";
                                    }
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

                    // Convert.ToInt32 rounds TotalMinutes to the nearest integer, with ties going
                    // to even. For example, 90 seconds is 1.5 and becomes 2, which selects the
                    // plural "Minuten" below; 30 seconds is 0.5 and becomes 0, which keeps the
                    // singular wording.
                    lsLocalInstallResultShort = "Die Installation war nach " + System.Convert.ToInt32(laDuration.TotalMinutes) + " Minute abgeschlossen. ";
                    if (System.Convert.ToInt32(laDuration.TotalMinutes) > 1)
                    {
                        lsLocalInstallResultShort = "Die Installation war nach " + System.Convert.ToInt32(laDuration.TotalMinutes) + " Minuten abgeschlossen. ";
                    }
                    // liSuccess counts every valid log row and is quoted as the number of
                    // error-free logs in the success sentence. Rows marked with colour #f17b00 are
                    // the ones quoted as errors in the failure text.
                    int liSuccess = loLogTable.Select("shelper_valid='true'").Length;
                    int liWarn = loLogTable.Select("shelper_valid='true' and shelper_sectioncolor='#f17b00'").Length;
                    if (lsGerman == "Erfolgreich")
                    {
                        lsLocalInstallResultShort += "Das Resultat sieht gut aus, weil alle " + liSuccess.ToString() + " Log files fehlerfrei sind.";
                    }
                    else
                    {
                        // The failure text adds a clause for each failed result row whose
                        // itemtarget is "uninstallkey". Rows without an itemtarget column are
                        // skipped by the inner catch.
                        lsLocalInstallResultShort += "Das Paket ist fehlerhaft, ";
                        foreach (DataRow loResultRow in loResultTable.Rows)
                        {
                            if (loResultRow["result"].ToString() == "failed")
                            {
                                try
                                {
                                    if (loResultRow["itemtarget"].ToString().ToLower() == "uninstallkey")
                                    {
                                        lsLocalInstallResultShort += "weil der Uninstallkey am Ende der Installation nicht erkannt wurde.";
                                    }
                                }
                                catch { }
                            }
                        }

                        // Every valid log row coloured #f17b00 adds a sentence naming the log and
                        // its detected line. A detected line that contains the detection-rule
                        // FALSE text also gets a hint that the setup or MSI probably did not start
                        // cleanly.
                        foreach (DataRow loLogFile in loLogTable.Select("shelper_valid='true' and shelper_sectioncolor='#f17b00'"))
                        {
                            lsLocalInstallResultShort += "Im Logfile " + loLogFile["name"].ToString() + " wurde der Fehler " + loLogFile["shelper_detectedline"].ToString() + " festgestellt. Bitte überprüfe dieses Log.";
                            if (loLogFile["shelper_detectedline"].ToString().Contains("Test Result for detection rule: FALSE"))
                            {
                                lsLocalInstallResultShort += "Wahrscheinlich konnte die Setup-Datei oder das MSI-Paket nicht fehlerfrei gestartet werden.";
                            }
                        }
                    }
                    // This closing sentence is appended in both outcomes and quotes the counts
                    // gathered earlier: valid files, total megabytes, valid registry rows and .lnk
                    // shortcuts.
                    lsLocalInstallResultShort = lsLocalInstallResultShort + "Es wurden " + liCountFile.ToString() + " Dateien (" + liSumFileSize.ToString() + " MB) und " + liCountRegistry.ToString() + " Registry Einträge geschrieben, ausserdem wurden " + liCountLnk.ToString() + " Verknüpfungen erstellt.";

                    int liIntegrationRegistry = 0;
                    writeToLogFile("select is  (sectiontype='" + SectionType.HKCRCLSID.ToString() + "' or sectiontype='" + SectionType.HKCRProgId.ToString() + "' or sectiontype='" + SectionType.HKCRTypeLib.ToString() + "' or sectiontype='" + SectionType.HKCRInterface.ToString() + "')", ClueLogLevel._2_INFO);
                    try
                    {
                        // Counts overview rows whose sectiontype is any of the four HKCR kinds.
                        // The enum names are concatenated as the stored strings. The result is
                        // compared with 100 below to decide whether to add the integration
                        // warnings.
                        foreach (DataRow lossectionname in loOverviewTable.Select("(sectiontype='" + SectionType.HKCRCLSID.ToString() + "' or sectiontype='" + SectionType.HKCRProgId.ToString() + "' or sectiontype='" + SectionType.HKCRTypeLib.ToString() + "' or sectiontype='" + SectionType.HKCRInterface.ToString() + "')"))
                        {
                            try
                            {
                                liIntegrationRegistry++;
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        writeToLogFile("select failed " + ex.Message, ClueLogLevel._2_INFO);
                    }
                    writeToLogFile("integrationregs: " + liIntegrationRegistry.ToString(), ClueLogLevel._2_INFO);

                    // The next blocks share one pattern: select the overview rows of one section
                    // type, count them and build a comma-terminated list of names. If a Select
                    // fails, the count stays 0 and the list stays empty, so the matching finding
                    // is simply not produced.
                    string lsExtensions = "";
                    int liExtensions = 0;
                    try
                    {
                        // Concatenating the SectionType value writes its enum name into the filter
                        // text.
                        foreach (DataRow loRow in loOverviewTable.Select("sectiontype='" + SectionType.HKCRExtension + "'"))
                        {
                            try
                            {
                                liExtensions++;
                                lsExtensions = lsExtensions + loRow["name"].ToString() + ",";
                            }
                            catch
                            { }
                        }
                    }
                    catch
                    {
                    }


                    // The Active Setup count gathered here is not what triggers the Active Setup
                    // finding; that check below queries the registry table directly.
                    string lsSetup = "";
                    int liSetup = 0;
                    try
                    {
                        foreach (DataRow loRow in loOverviewTable.Select("sectiontype='" + SectionType.HKLMActiveSetup + "'"))
                        {
                            try
                            {
                                liSetup++;
                                lsSetup = lsSetup + loRow["name"].ToString() + ",";
                            }
                            catch
                            { }
                        }
                    }
                    catch
                    {
                    }

                    // The ODBC names gathered here are quoted in the lead tester note when at
                    // least one such row exists.
                    string lsODBC = "";
                    int liODBC = 0;
                    try
                    {
                        foreach (DataRow loRow in loOverviewTable.Select("sectiontype='" + SectionType.HKLMODBC + "'"))
                        {
                            try
                            {
                                liODBC++;
                                lsODBC = lsODBC + loRow["name"].ToString() + ",";
                            }
                            catch
                            { }
                        }
                    }
                    catch
                    {
                    }
                    writeToLogFile("odbc is " + liODBC.ToString(), ClueLogLevel._2_INFO);



                    // Only the number of rows of type 'windowsapppatch' matters. Any non-zero
                    // count adds one note for the security team and one for the application owner.
                    int liCountWindowspatch = 0;
                    try
                    {
                        foreach (DataRow lossectionname in loOverviewTable.Select("sectiontype='windowsapppatch'"))
                        {
                            try
                            {
                                liCountWindowspatch += 1;
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }

                    // The service names are later quoted in parentheses in the engineer note about
                    // services that are registered and started.
                    int liCountSystemservices = 0;
                    string lsCountSystemservices = "";
                    try
                    {
                        foreach (DataRow lossectionname in loOverviewTable.Select("sectiontype='systemservices'"))
                        {
                            try
                            {
                                liCountSystemservices += 1;
                                lsCountSystemservices = lsCountSystemservices + lossectionname["name"].ToString() + ",";
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }

                    int liCountSystempath = 0;
                    string lsCountSystempath = "";
                    try
                    {
                        foreach (DataRow lossectionname in loOverviewTable.Select("sectiontype='systempath'"))
                        {
                            try
                            {
                                liCountSystempath += 1;
                                lsCountSystempath = lsCountSystempath + lossectionname["name"].ToString() + ",";
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                    // Every row of the signature table counts as an unsigned file. Its name is
                    // appended with '|' as the separator, and that list is split again below to
                    // show bare file names.
                    int liSignatureCount = 0;
                    string lsSignatureCount = "";
                    // This loop has no outer try, so a null signature table would throw out of the
                    // method here.
                    foreach (DataRow loSign in loSignatureTable.Rows)
                    {
                        try
                        {
                            liSignatureCount++;
                            lsSignatureCount = lsSignatureCount + loSign["name"].ToString() + "|";
                        }
                        catch
                        {
                        }
                    }
                    writeToLogFile("liSignatureCount is " + liSignatureCount.ToString(), ClueLogLevel._2_INFO);

                    // Rows of sectiontype 'other' are counted as installs outside the program
                    // folder. A count above 10 produces the application owner note further down.
                    int liOtherCount = 0;
                    string lsOtherCount = "";
                    try
                    {
                        foreach (DataRow lossectionname in loOverviewTable.Select("sectiontype='other'"))
                        {
                            try
                            {
                                liOtherCount += 1;
                                lsOtherCount = lossectionname["name"].ToString() + ",";
                            }
                            catch
                            {
                            }
                        }
                        if (lsOtherCount.EndsWith(",")) { lsOtherCount = lsOtherCount.Substring(0, lsOtherCount.Length - 1); }
                    }
                    catch
                    {
                    }
                    writeToLogFile("liOtherCount is " + liOtherCount.ToString(), ClueLogLevel._2_INFO);
                    // From here on, each finding adds one list item to one or more role strings.
                    // The order of these checks is the order in which the items appear in each
                    // role's list.
                    if (liCountWindowspatch > 0)
                    {
                        // The prompts ask, in German, for the text to be rewritten in informal
                        // address and for only the result. The returned text is wrapped in <li>
                        // tags as it is, with no escaping.
                        lsLocalInstallSecurityTeam = lsLocalInstallSecurityTeam + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Damit die Software funktioniert, wurde entweder vom Hersteller oder vom Engineer ein Kompatibilitätsfix eingesetzt. Damit wird das Programm auf dem neusten Windows Betriebssystem lauffähig gemacht. deine Sicherheitsabteilung über diesen Kompatibilitätspatch. Weitere Informationen über diese Technik findest du unter 'https://learn.microsoft.com/en-us/windows/win32/win7appqual/application-compatibility-toolkit--act-'.", "gpt-5-nano", "", "", "") + "</li>";
                        lsLocalInstallApplicationOwner = lsLocalInstallApplicationOwner + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Damit die Software auf der neusten Version von Windows funktioniert, wurde Kompatibilitätsfix eingesetzt. Damit wird das Programm auf dem neusten Windows Betriebssystem lauffähig gemacht. Informiere dich trotzdem, ob es nicht eine aktualisierte Version dieser Software gibt, weil es nicht garantiert werden kann, ob dieser Workaround auch in zukunft noch funktioniert. Weitere Informationen über diese Technik findest du unter 'https://learn.microsoft.com/en-us/windows/win32/win7appqual/application-compatibility-toolkit--act-'.", "gpt-5-nano", "", "", "") + "</li>";
                    }
                    // The threshold is strictly greater than 10, so exactly ten 'other' rows add
                    // nothing.
                    if (liOtherCount > 10)
                    {
                        lsLocalInstallApplicationOwner = lsLocalInstallApplicationOwner + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Die Software installiert sich nicht in das von Windows vorgesehene Programmverzeichnis, sondern nach " + lsOtherCount + ". Unter modernen Windows Betriebssytemen ist das nicht mehr zugelassen. Daher könnten sowohl Virenscanner aber auch AppLocker die Software blocken. Entweder muss die Software auf c:\\Program Files verschoben werden, oder es müssen entsprechende Ausnahmen im Virenscanner und unter Applocker eingerichtet werden.", "gpt-5-nano", "", "", "") + "</li>";
                    }
                    // The '|'-separated names are reduced to their file names with
                    // Path.GetFileName and joined with ", " before being quoted in the security
                    // note.
                    if (liSignatureCount > 0)
                    {
                        string lsFilenames = "";
                        foreach (string lsFullname in lsSignatureCount.Split(Convert.ToChar("|")))
                        {
                            lsFilenames = lsFilenames + Path.GetFileName(lsFullname) + ", ";
                        }
                        if (lsFilenames.EndsWith(", "))
                        {
                            lsFilenames = lsFilenames.Substring(0, lsFilenames.Length - 2);
                        }
                        lsLocalInstallSecurityTeam = lsLocalInstallSecurityTeam + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Die Software installiert " + liSignatureCount.ToString() + " Dateien, welche nicht signiert sind (" + lsFilenames + "). Deshalb sollte speziell geprüft werden, ob diese Dateien aus einer sicheren Quelle stammen, ausserdem sollte auch zusätzlich ein Sicherheitsscan der dateien durchgeführt werden.", "gpt-5-nano", "", "", "") + "</li>";
                    }


                    // The threshold is strictly greater than 100 HKCR rows, so exactly 100 adds
                    // nothing. Above it, both the lead tester and the deployment team get a note.
                    if (liIntegrationRegistry > 100)
                    {
                        lsLocalInstallLeadTester = lsLocalInstallLeadTester + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Teste das Paket ausführlich, weil es sich sehr in das Betriebssystem integriert. Es werden über " + liIntegrationRegistry.ToString() + " Registryeinträge unter Classes_Root erstellt.", "gpt-5-nano", "", "", "") + "</li>";
                        lsLocalInstallDeployment = lsLocalInstallDeployment + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Das Paket scheint sehr komplex. Es werden über " + liIntegrationRegistry.ToString() + " Registryeinträge unter Classes_Root erstellt. Es ist deshalb empfohlen, sich für die Pilotierung und Verteilung genügend Zeit einzuplanen.", "gpt-5-nano", "", "", "") + "</li>";
                    }


                    // A single linked extension is enough to add a file-open check for the lead
                    // tester. The prompt allows a long extension list to be shortened.
                    if (liExtensions > 0)
                    {
                        lsLocalInstallLeadTester = lsLocalInstallLeadTester + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat, kürze die Aufzählung der Extensions, wenn sie zu lange ist: Überprüfe, ob diese Dateien sauber mit der Software geöffnet werden: " + lsExtensions + ".", "gpt-5-nano", "", "", "") + "</li>";
                    }
                    if (liODBC > 0)
                    {
                        lsLocalInstallLeadTester = lsLocalInstallLeadTester + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Das Programm installiert Treiber und Einstellung für Datenbankverbindungen (ODBC), überprüfe, ob sich diese korrekt mit deinem Datenbankserver verbinden: " + lsODBC + ".", "gpt-5-nano", "", "", "") + "</li>";
                    }

                    // Prerequisites produce two items: an engineer note suggesting separate
                    // packages, and a lead tester note about conflicts with existing installs and
                    // about install order.
                    if (liPrereqs > 0)
                    {
                        lsLocalInstallEngineer = lsLocalInstallEngineer + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Die Software installiert " + liPrereqs.ToString() + " zusätzliche software prerequisites. Eventuell macht es Sinn, diese Prereqs in getrennte Pakete auszulagern und nicht in dieses Paket zu integrieren.", "gpt-5-nano", "", "", "") + "</li>";
                        lsLocalInstallLeadTester = lsLocalInstallLeadTester + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Die Software installiert " + liPrereqs.ToString() + " zusätzliche software prerequisites. Es könnte sein, dass das mit bereits bestehenden Installationen kollidieren könnte. Prüfe deshalb auch ob Applikationen, welche aud diese Prerequisites benötigen , nach der installation noch funktionieren. Prüfe ausserdem die Installationsreihenfolge mit diesen Applikationen.", "gpt-5-nano", "", "", "") + "</li>";
                    }
                    // Any registered service adds an engineer note asking whether the services
                    // should start automatically.
                    if (liCountSystemservices > 0)
                    {
                        lsLocalInstallEngineer = lsLocalInstallEngineer + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Die Software registriert und startet " + liCountSystemservices.ToString() + " Windows-dienste (" + lsCountSystemservices + "). Prüfe, ob diese automatisch gestartet werden sollen, stelle sie ansonsten auf manuell.", "gpt-5-nano", "", "", "") + "</li>";
                    }
                    // Active Setup is checked on the valid registry rows by shelper_section, not
                    // through the overview count gathered above.
                    if (loRegistryTable.Select("shelper_valid='true' and shelper_section='" + SectionType.HKLMActiveSetup + "'").Length > 0)
                    {
                        lsLocalInstallLeadTester = lsLocalInstallLeadTester + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Die Software hat einen Installationsteil, welcher im Benutzerkontext ausgeführt werden muss. Achte deshalb speziell darauf, ob die Einstellungen für alle Benutzer auf der Maschine angewendet wird. Wird die Software ein zweites mal getestet, sollte es auf einer neuen Maschine erfolgen.", "gpt-5-nano", "", "", "") + "</li>";
                    }
                    // This filter has no shelper_valid condition, so any file row whose name ends
                    // in \directx.log counts. The C# escape produces a single backslash in the
                    // filter.
                    if (loFileTable.Select("[name] like '%\\directx.log'").Length > 0)
                    {
                        lsLocalInstallLeadTester = lsLocalInstallLeadTester + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Die Software Installiert DirectX Komponenten, vermutlich braucht das Programm 3D-Beschleunigungskomponenten. Prüfe, ob deine Grafikkartentreiber aktuell sind und teste auch, ob das auf einem Remote-System performant läuft.", "gpt-5-nano", "", "", "") + "</li>";
                    }
                    // Valid file rows in the DriversETC section, that is changes under
                    // drivers\etc, add a security team note.
                    if (loFileTable.Select("shelper_valid='true' and shelper_section='" + SectionType.DriversETC + "'").Length > 0)
                    {
                        lsLocalInstallSecurityTeam = lsLocalInstallSecurityTeam + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Die Software verändert Dateien im Verzeichnis c:\\Windows\\System32\\drivers\\etc. Diese Verzeichnis enthält die Konfigurationsdateien für die Netzwerk- und Namensauflösung. Es sollte abgeklärt werden, ob das zuläassig für diese Software ist.", "gpt-5-nano", "", "", "") + "</li>";
                    }
                    // Valid driver files add two notes: hardware and virtual-machine testing for
                    // the lead tester, and a broad hardware pilot for deployment.
                    if (loFileTable.Select("shelper_valid='true' and shelper_section='" + SectionType.Drivers + "'").Length > 0)
                    {
                        lsLocalInstallLeadTester = lsLocalInstallLeadTester + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Die Software installiert eigene Treiber im System. Überprüfe, ob die Software auch auf anderen Hardwaremodellen läuft und schau, ob sie auch in einer virtuellen Umgebung laufen.", "gpt-5-nano", "", "", "") + "</li>";
                        lsLocalInstallDeployment = lsLocalInstallDeployment + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Die Software installiert eigene Treiber im System. Teste die Software während der Pilotierung auf möglichst vielen Hardwaremodellen, bevor sie in der gesamten Umgebung verteilt wird.", "gpt-5-nano", "", "", "") + "</li>";
                    }
                    // Only .exe files in the UsersLocalAppData section count. They add notes for
                    // the lead tester about user-writable executables and for the security team
                    // about application allow-listing.
                    if (loFileTable.Select("shelper_valid='true' and shelper_section='UsersLocalAppData' and [name] like '%.exe'").Length > 0)
                    {
                        lsLocalInstallLeadTester = lsLocalInstallLeadTester + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Die Software installiert ausführbare Dateien in das Benutzerverzeichnis anstelle ins Programmverzeichnis. Damit haben alle Benutzer dieser Maschine die Rechte, die Software selber zu aktualisieren. Prüfe, ob das so in Ordnung ist.", "gpt-5-nano", "", "", "") + "</li>";
                        lsLocalInstallSecurityTeam = lsLocalInstallSecurityTeam + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Die Software Installiert ausführebare Dateien in das Benutzerverzeichnis anstelle ins Programmverzeichnis. Falls Du AppLocker im Einsatz hast, musst Du diese Dateien in den Firmenrichtlinien freigeben.", "gpt-5-nano", "", "", "") + "</li>";
                    }
                    bool lbRunregistry = false;
                    // Scans the valid HKLMWindows registry rows for a lower-cased key ending in
                    // \currentversion\run. A key ending in \runonce does not pass this test; the
                    // second scan below finds it.
                    foreach (DataRow loRow in loRegistryTable.Select("shelper_valid='true' and shelper_section='" + SectionType.HKLMWindows + "'"))
                    {
                        try
                        {
                            if (loRow["shelper_key"].ToString().ToLower().EndsWith("\\currentversion\\run"))
                            {
                                lbRunregistry = true;
                            }
                        }
                        catch
                        {

                        }
                    }
                    if (lbRunregistry)
                    {
                        lsLocalInstallEngineer = lsLocalInstallEngineer + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Die Software macht einen Eintrag und in der Registry unter Run, diese exe wird für jeden Benutzer beim Start ausgeführt. Überprüfe diesen Eintrag.", "gpt-5-nano", "", "", "") + "</li>";
                    }
                    // Any valid application row whose CommandLine mentions certutil.exe is taken
                    // as the package installing certificates.
                    if (loApplicationsTable.Select("shelper_valid='true' and CommandLine like '%certutil.exe%'").Length > 0)
                    {
                        lsLocalInstallSecurityTeam = lsLocalInstallSecurityTeam + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Das Softwarepaket installiert zusätzliche Zertifikate für das System, dadurch könnten unsichere Treiber installiert oder unsichere Applikationen ausgeführt werden.", "gpt-5-nano", "", "", "") + "</li>";
                    }
                    // This repeats the scan above with the \currentversion\runonce suffix and
                    // leads to a separate engineer note.
                    bool lbRunOnceregistry = false;
                    foreach (DataRow loRow in loRegistryTable.Select("shelper_valid='true' and shelper_section='" + SectionType.HKLMWindows + "'"))
                    {
                        try
                        {
                            if (loRow["shelper_key"].ToString().ToLower().EndsWith("\\currentversion\\runonce"))
                            {
                                lbRunOnceregistry = true;
                            }
                        }
                        catch
                        {

                        }
                    }
                    if (lbRunOnceregistry)
                    {
                        lsLocalInstallEngineer = lsLocalInstallEngineer + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Die Software macht einen Eintrag und in der Registry unter RunOnce, diese exe wird einmalig für jeden Benutzer ausgeführt. Überprüfe diesen Eintrag.", "gpt-5-nano", "", "", "") + "</li>";
                    }

                    // MSI log rows are checked regardless of shelper_valid. Each row whose
                    // detected item contains "error" adds one engineer item explaining that error,
                    // but only when lsLanguage is exactly "german".
                    foreach (DataRow loRow in loLogTable.Select("shelper_logtype='msi'"))
                    {
                        if (loRow["shelper_detecteditem"].ToString().ToLower().Contains("error") && lsLanguage == "german")
                        {
                            lsLocalInstallEngineer = lsLocalInstallEngineer + "<li>" + oAI.GetAnswer("Was bedeutet der " + loRow["shelper_detecteditem"].ToString() + " bei einer MSI installation und wie kann ich es beheben, schreibe in Fliesstext und in du-form.", "gpt-5-nano", "", "", "") + "</li>";
                        }
                    }

                    // At least two valid files in SysWow64 and System32 combined are required; a
                    // single file there adds nothing.
                    if (loFileTable.Select("shelper_valid='true' and (shelper_section='" + SectionType.WindowsSysWow64 + "' or [shelper_section] = '" + SectionType.WindowsSystem32 + "')").Length > 1)
                    {
                        lsLocalInstallLeadTester = lsLocalInstallLeadTester + "<li>" + oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: Die Software installiert mehrere Dateien direkt in das Windows Verzeichnis. Das ist unschön, da andere Programme, welche die gleichen Dateien brauchen damit beschädigt werden könnten. Überprüfe, ob verwandte Programme weiterhin korrekt funktionieren.", "gpt-5-nano", "", "", "") + "</li>";
                    }


                    // The short summary is rewritten first, and the English long text is then
                    // translated from the rewritten version. These two calls must keep this order.
                    lsLocalInstallResultShort = oAI.GetAnswer("Schreibe das besser und in du-form, nur das Resultat: " + lsLocalInstallResultShort, "gpt-5-nano", "", "", "");
                    lsLocalInstallResultLong = oAI.GetAnswer("Translate this to english, keep the html tags, just the result: " + lsLocalInstallResultShort, "gpt-5-nano", "", "", "");
                    // Each role is translated as a single block, keeping the <li> tags, and only
                    // when it has content. Empty roles keep an empty English string and are left
                    // out of both tables.
                    if (lsLocalInstallEngineer != "")
                    {
                        lsLocalInstallEngineerEnglish = oAI.GetAnswer("Translate this to english, keep the html tags, just the result: " + lsLocalInstallEngineer, "gpt-5-nano", "", "", "");
                    }
                    if (lsLocalInstallApplicationOwner != "")
                    {
                        lsLocalInstallApplicationOwnerEnglish = oAI.GetAnswer("Translate this to english, keep the html tags, just the result: " + lsLocalInstallApplicationOwner, "gpt-5-nano", "", "", "");
                    }
                    if (lsLocalInstallLeadTester != "")
                    {
                        lsLocalInstallLeadTesterEnglish = oAI.GetAnswer("Translate this to english, keep the html tags, just the result: " + lsLocalInstallLeadTester, "gpt-5-nano", "", "", "");
                    }
                    if (lsLocalInstallSecurityTeam != "")
                    {
                        lsLocalInstallSecurityTeamEnglish = oAI.GetAnswer("Translate this to english, keep the html tags, just the result: " + lsLocalInstallSecurityTeam, "gpt-5-nano", "", "", "");
                    }
                    if (lsLocalInstallDeployment != "")
                    {
                        lsLocalInstallDeploymentEnglish = oAI.GetAnswer("Translate this to english, keep the html tags, just the result: " + lsLocalInstallDeployment, "gpt-5-nano", "", "", "");
                    }

                    // The English table starts with the verdict row (Successful or Failed) and the
                    // translated summary. It then adds one row per non-empty role in a fixed
                    // order: engineer, application owner, lead tester, security team, deployment.
                    lsLocalInstallReportEnglish = "";
                    lsLocalInstallReportEnglish += "<table style='width: 100%'>";
                    lsLocalInstallReportEnglish = lsLocalInstallReportEnglish + "<tr><td style='padding-left: 8px; vertical-align: top; min-width: 200px;'><b>" + lsEnglish + ":</b></td><td>" + lsLocalInstallResultLong + "<br />&nbsp;<br /></td></tr>";
                    if (lsLocalInstallEngineerEnglish != "")
                    {
                        lsLocalInstallReportEnglish = lsLocalInstallReportEnglish + "<tr><td style='padding-left: 8px; vertical-align: top;'>Engineer:</td><td><ul>" + lsLocalInstallEngineerEnglish + "</ul><br /></td></tr>";
                    }
                    if (lsLocalInstallApplicationOwnerEnglish != "")
                    {
                        lsLocalInstallReportEnglish = lsLocalInstallReportEnglish + "<tr><td style='padding-left: 8px; vertical-align: top;'>Application Owner:</td><td><ul>" + lsLocalInstallApplicationOwnerEnglish + "</ul><br /></td></tr>";
                    }
                    if (lsLocalInstallLeadTesterEnglish != "")
                    {
                        lsLocalInstallReportEnglish = lsLocalInstallReportEnglish + "<tr><td style='padding-left: 8px; vertical-align: top;'>Lead Tester:</td><td><ul>" + lsLocalInstallLeadTesterEnglish + "</ul><br /></td></tr>";
                    }
                    if (lsLocalInstallSecurityTeamEnglish != "")
                    {
                        lsLocalInstallReportEnglish = lsLocalInstallReportEnglish + "<tr><td style='padding-left: 8px; vertical-align: top;'>Security Team:</td><td><ul>" + lsLocalInstallSecurityTeamEnglish + "</ul><br /></td></tr>";
                    }
                    if (lsLocalInstallDeploymentEnglish != "")
                    {
                        lsLocalInstallReportEnglish = lsLocalInstallReportEnglish + "<tr><td style='padding-left: 8px; vertical-align: top;'>Deployment Team:</b></td><td><ul>" + lsLocalInstallDeploymentEnglish + "</ul><br /></td></tr>";
                    }
                    lsLocalInstallReportEnglish += "</table>";

                    // The German table mirrors the English one with the German verdict word and
                    // texts. The role labels are the same English words in both tables.
                    lsLocalInstallReport = "";
                    lsLocalInstallReport += "<table style='width: 100%'>";

                    lsLocalInstallReport = lsLocalInstallReport + "<tr><td style='padding-left: 8px; vertical-align: top; min-width: 200px;'><b>" + lsGerman + ":</b></td><td>" + lsLocalInstallResultShort + "<br />&nbsp;<br /></td></tr>";
                    if (lsLocalInstallEngineer != "")
                    {
                        lsLocalInstallReport = lsLocalInstallReport + "<tr><td style='padding-left: 8px; vertical-align: top;'>Engineer:</td><td><ul>" + lsLocalInstallEngineer + "</ul><br /></td></tr>";
                    }
                    if (lsLocalInstallApplicationOwner != "")
                    {
                        lsLocalInstallReport = lsLocalInstallReport + "<tr><td style='padding-left: 8px; vertical-align: top;'>Application Owner:</td><td><ul>" + lsLocalInstallApplicationOwner + "</ul><br /></td></tr>";
                    }
                    if (lsLocalInstallLeadTester != "")
                    {
                        lsLocalInstallReport = lsLocalInstallReport + "<tr><td style='padding-left: 8px; vertical-align: top;'>Lead Tester:</td><td><ul>" + lsLocalInstallLeadTester + "</ul><br /></td></tr>";
                    }
                    if (lsLocalInstallSecurityTeam != "")
                    {
                        lsLocalInstallReport = lsLocalInstallReport + "<tr><td style='padding-left: 8px; vertical-align: top;'>Security Team:</td><td><ul>" + lsLocalInstallSecurityTeam + "</ul><br /></td></tr>";
                    }
                    if (lsLocalInstallDeployment != "")
                    {
                        lsLocalInstallReport = lsLocalInstallReport + "<tr><td style='padding-left: 8px; vertical-align: top;'>Deployment Team:</b></td><td><ul>" + lsLocalInstallDeployment + "</ul><br /></td></tr>";
                    }
                    lsLocalInstallReport += "</table>";
                }
                else
                {
                    // The difficulty score adds 10 for prerequisites, 20 for COM registrations, 20
                    // for ProgramData files, 5 for more than one extension, 5 for more than one
                    // font and 25 for more than one driver. Each reason appends a German clause
                    // that ends in "und ".
                    int liDifficultyscore = 0;
                    string lbReason = "";
                    // The test measures the length of the comma-joined name list, not the count.
                    // For example, five ten-character names give 55 characters and add 10.
                    if (lsPrereqs.Length > 50)
                    {
                        liDifficultyscore = liDifficultyscore + 10;
                        lbReason += " weil es einige Prerequisites enthält und ";
                    }
                    try
                    {
                        // LIKE without wildcards acts as an equality test here. More than four
                        // matching valid registry rows are needed, so exactly four adds nothing.
                        if (loRegistryTable.Select("shelper_valid='true' and (shelper_section like 'hkcrclsid' or shelper_section like 'hkcrprogid')").Length > 4)
                        {
                            liDifficultyscore = liDifficultyscore + 20;
                            lbReason += " weil es viele dll-dateien in der Registry registriert und ";
                        }
                    }
                    catch { }
                    try
                    {
                        // The test needs more than four valid file rows whose section is exactly
                        // 'programdata'.
                        if (loFileTable.Select("shelper_valid='true' and (shelper_section = 'programdata')").Length > 4)
                        {
                            liDifficultyscore = liDifficultyscore + 20;
                            lbReason = lbReason + " weil es dateien in das Verzeichnis Programdata hinein kopiert und ";
                        }
                    }
                    catch { }
                    int liExtensions = 0;
                    try
                    {
                        // liExtensions keeps its count even when it is 1 or 0, because it is
                        // reused below to bold that number in the answer.
                        liExtensions = loRegistryTable.Select("shelper_valid='true' and shelper_section like 'hkcrextension'").Length;
                        if (liExtensions > 1)
                        {
                            liDifficultyscore = liDifficultyscore + 5;
                            lbReason = lbReason + " weil es " + liExtensions.ToString() + " Dateiendungen verknüpft und ";
                        }
                    }
                    catch
                    {
                    }
                    int liFont = 0;
                    try
                    {
                        // liFont is counted from the valid file rows in section 'fonts'. Like
                        // liExtensions, it is kept for bolding the answer.
                        liFont = loFileTable.Select("shelper_valid='true' and shelper_section like 'fonts'").Length;
                        if (liFont > 1)
                        {
                            liDifficultyscore = liDifficultyscore + 5;
                            lbReason = lbReason + " weil es " + liFont.ToString() + " Schriftarten installiert und ";
                        }
                    }
                    catch
                    {

                    }
                    try
                    {
                        // More than one driver file adds the largest single weight, so drivers
                        // alone (25) already move the label past 20.
                        if (loFileTable.Select("shelper_valid='true' and shelper_section like 'drivers'").Length > 1)
                        {
                            liDifficultyscore = liDifficultyscore + 25;
                            lbReason += " weil es Systemtreiber installiert und ";
                        }
                    }
                    catch { }
                    // This removes the last four characters, the "und " of the final clause. For
                    // example, " weil es Systemtreiber installiert und " becomes " weil es
                    // Systemtreiber installiert ". With no reasons the string is empty, Substring
                    // throws and the catch leaves it empty.
                    try
                    {
                        lbReason = lbReason.Substring(0, lbReason.Length - 4);
                    }
                    catch
                    {
                    }

                    // A score up to 20 is labelled simple, 21 to 30 rather demanding, and above 30
                    // difficult. For example, prerequisites (10) plus COM entries (20) give 30,
                    // "Eher anspruchsvoll"; adding drivers (25) gives 55, "Schwierig und Komplex".
                    string lsDifficulty = "Unkompliziert und einfach";
                    if (liDifficultyscore > 20) { lsDifficulty = "Eher anspruchsvoll"; }
                    if (liDifficultyscore > 30) { lsDifficulty = "Schwierig und Komplex"; }

                    string lsPrompt = "";
                    string lsAnswer = "";
                    // The summary is requested only when a manufacturer was read from the
                    // snapshot. Otherwise lsAnswer stays empty.
                    if (lsMyName != "")
                    {
                        lsPrompt = "Der Package Roboter stuft das Softwarepaket \"" + lsMyName + " " + lsMyProduct + "\" als " + lsDifficulty + " ein. ";
                        lsPrompt = lsPrompt + lbReason;
                        // liCountSoftware, the count of valid registry rows, is quoted as the
                        // number of registry keys.
                        lsPrompt = lsPrompt + "Die Installation ist ausserdem über " + liSumFileSize.ToString() + " MB gross und enthält " + liCountFile.ToString() + " Dateien und " + liCountSoftware.ToString() + " Registry Keys.";

                        // The prompt asks for one connected German text of at most 150 words,
                        // without paragraphs or quotation marks. It is logged in full before the
                        // request.
                        lsPrompt = "Schreibe den nachfolgenden zusammenhängenden Text besser und ohne abschnitte und anführungszeichen, mit maximal 150 wörter: " + lsPrompt;
                        writeToLogFile(lsPrompt, ClueLogLevel._2_INFO);
                        lsAnswer = oAI.GetAnswer(lsPrompt, "gpt-5-nano", "", "", "");
                        writeToLogFile("answer has " + lsAnswer.Length, ClueLogLevel._2_INFO);
                        if (lsAnswer.Length > 800)
                        {
                            lsPrompt = "Schreibe den nachfolgenden zusammenhängenden Text etwas kürzer und ohne abschnitte und anführungszeichen: " + lsAnswer;
                        }
                    }
                    // Figures and names that reappear in the returned text are wrapped in <b> by
                    // plain string replacement. The word "Mittelschwer", in either case, is
                    // replaced by the label computed from the score.
                    lsAnswer = lsAnswer.Replace(liSumFileSize.ToString() + " MB", "<b>" + liSumFileSize.ToString() + " MB</b>");
                    lsAnswer = lsAnswer.Replace(liSumFileSize.ToString(), "<b>" + liSumFileSize.ToString() + "</b>");
                    lsAnswer = lsAnswer.Replace(lsMyName, "<b>" + lsMyName + "</b>");
                    lsAnswer = lsAnswer.Replace(lsMyProduct, "<b>" + lsMyProduct + "</b>");
                    lsAnswer = lsAnswer.Replace(lsMyRelease, "<b>" + lsMyRelease + "</b>");
                    lsAnswer = lsAnswer.Replace(liCountFile.ToString(), "<b>" + liCountFile.ToString() + "</b>");
                    lsAnswer = lsAnswer.Replace(liCountSoftware.ToString(), "<b>" + liCountSoftware.ToString() + "</b>");
                    lsAnswer = lsAnswer.Replace(liExtensions.ToString(), "<b>" + liExtensions.ToString() + "</b>");
                    lsAnswer = lsAnswer.Replace(liFont.ToString(), "<b>" + liFont.ToString() + "</b>");
                    lsAnswer = lsAnswer.Replace("Mittelschwer", "<b>" + lsDifficulty + "</b>");
                    lsAnswer = lsAnswer.Replace("mittelschwer", "<b>" + lsDifficulty.ToLower() + "</b>");

                    // A second, independent request asks for a product and manufacturer
                    // description of at most 70 words. Names in it are bolded the same way.
                    string lsPrompt2 = "Erstelle eine kurzbeschreibung für die Software " + lsMyProduct + " der Firma " + lsMyName + ", ohne abschnitte und anführungszeichen, mit maximal 70 wörter.";
                    writeToLogFile(lsPrompt2, ClueLogLevel._2_INFO);
                    string lsAnswer2 = oAI.GetAnswer(lsPrompt2, "gpt-5-nano", "", "", "");
                    lsAnswer2 = lsAnswer2.Replace(lsMyName, "<b>" + lsMyName + "</b>");
                    lsAnswer2 = lsAnswer2.Replace(lsMyProduct, "<b>" + lsMyProduct + "</b>");
                    // The report is the bold difficulty label, the summary, a spacer and the
                    // description. No English report is built in this branch, so
                    // localinstallenglish is saved empty.
                    lsLocalInstallReport = "<b>" + lsDifficulty + ":</b> " + lsAnswer + "<br />&nbsp;<br />" + lsAnswer2;
                }

                // A report that contains the text "ERRORx:" is cleared. An empty report skips the
                // save below, so any earlier verdict file stays untouched.
                if (lsLocalInstallReport.Contains("ERRORx:")) { lsLocalInstallReport = ""; }

                if (lsLocalInstallReport != "")
                {
                    writeToLogFile("robotreportgethtmlverdict save to xml", ClueLogLevel._2_INFO);
                    writeToLogFile("robotreportgethtmlverdict leadtester is " + lsLocalInstallLeadTester, ClueLogLevel._2_INFO);
                    try
                    {
                        // The verdict is saved as a one-row table named "verdict". The two
                        // complete reports always get columns. The per-role German and English
                        // fragments get their own columns only for "localinstall", not for
                        // "intuneinstall".
                        string lsField = lsLanguage;
                        DataSet loVerdictDataset = new DataSet();
                        DataTable loVerdictDatatable = new DataTable();
                        loVerdictDatatable.TableName = "verdict";
                        // Column adds are wrapped in try blocks so that an existing column name
                        // does not abort the save.
                        try
                        {
                            loVerdictDatatable.Columns.Add("localinstallgerman", typeof(string));
                        }
                        catch { }
                        try
                        {
                            loVerdictDatatable.Columns.Add("localinstallenglish", typeof(string));
                        }
                        catch { }
                        DataRow loVerdictDatarow = loVerdictDatatable.NewRow();
                        if (lsLocalInstallEngineer != "" && lsMyType == "localinstall")
                        {
                            lsField = "localinstallleadengineergerman";
                            try
                            {
                                loVerdictDatatable.Columns.Add(lsField, typeof(string));
                            }
                            catch { }
                            loVerdictDatarow[lsField] = lsLocalInstallEngineer;
                        }
                        if (lsLocalInstallLeadTester != "" && lsMyType == "localinstall")
                        {
                            lsField = "localinstallleadtestergerman";
                            try
                            {
                                loVerdictDatatable.Columns.Add(lsField, typeof(string));
                            }
                            catch { }
                            loVerdictDatarow[lsField] = lsLocalInstallLeadTester;
                        }
                        if (lsLocalInstallApplicationOwner != "" && lsMyType == "localinstall")
                        {
                            lsField = "localinstallapplicationownergerman";
                            try
                            {
                                loVerdictDatatable.Columns.Add(lsField, typeof(string));
                            }
                            catch { }
                            loVerdictDatarow[lsField] = lsLocalInstallApplicationOwner;
                        }
                        if (lsLocalInstallSecurityTeam != "" && lsMyType == "localinstall")
                        {
                            lsField = "localinstallsecurityteamgerman";
                            try
                            {
                                loVerdictDatatable.Columns.Add(lsField, typeof(string));
                            }
                            catch { }
                            loVerdictDatarow[lsField] = lsLocalInstallSecurityTeam;
                        }
                        if (lsLocalInstallDeployment != "" && lsMyType == "localinstall")
                        {
                            lsField = "localinstalldeployergerman";
                            try
                            {
                                loVerdictDatatable.Columns.Add(lsField, typeof(string));
                            }
                            catch { }
                            loVerdictDatarow[lsField] = lsLocalInstallDeployment;
                        }
                        if (lsLocalInstallEngineerEnglish != "" && lsMyType == "localinstall")
                        {
                            lsField = "localinstallleadengineerenglish";
                            try
                            {
                                loVerdictDatatable.Columns.Add(lsField, typeof(string));
                            }
                            catch { }
                            loVerdictDatarow[lsField] = lsLocalInstallEngineerEnglish;
                        }
                        if (lsLocalInstallLeadTesterEnglish != "" && lsMyType == "localinstall")
                        {
                            lsField = "localinstallleadtesterenglish";
                            try
                            {
                                loVerdictDatatable.Columns.Add(lsField, typeof(string));
                            }
                            catch { }
                            loVerdictDatarow[lsField] = lsLocalInstallLeadTesterEnglish;
                        }
                        if (lsLocalInstallApplicationOwnerEnglish != "" && lsMyType == "localinstall")
                        {
                            lsField = "localinstallapplicationownerenglish";
                            try
                            {
                                loVerdictDatatable.Columns.Add(lsField, typeof(string));
                            }
                            catch { }
                            loVerdictDatarow[lsField] = lsLocalInstallApplicationOwnerEnglish;
                        }
                        if (lsLocalInstallSecurityTeamEnglish != "" && lsMyType == "localinstall")
                        {
                            lsField = "localinstallsecurityteamenglish";
                            try
                            {
                                loVerdictDatatable.Columns.Add(lsField, typeof(string));
                            }
                            catch { }
                            loVerdictDatarow[lsField] = lsLocalInstallSecurityTeamEnglish;
                        }
                        if (lsLocalInstallDeploymentEnglish != "" && lsMyType == "localinstall")
                        {
                            lsField = "localinstalldeployerenglish";
                            try
                            {
                                loVerdictDatatable.Columns.Add(lsField, typeof(string));
                            }
                            catch { }
                            loVerdictDatarow[lsField] = lsLocalInstallDeploymentEnglish;
                        }
                        // Assigning the full reports last means these two columns are filled for
                        // both report types.
                        try
                        {
                            loVerdictDatarow["localinstallgerman"] = lsLocalInstallReport;
                        }
                        catch { }
                        try
                        {
                            loVerdictDatarow["localinstallenglish"] = lsLocalInstallReportEnglish;
                        }
                        catch { }
                        // The row is added only after all columns and values are set, and the
                        // dataset receives a copy of the table.
                        loVerdictDatatable.Rows.Add(loVerdictDatarow);
                        loVerdictDataset.Tables.Add(loVerdictDatatable.Copy());
                        try
                        {
                            // WriteXml creates or overwrites the verdict file. A failure while
                            // writing is swallowed; other failures while building the table are
                            // logged by the outer catch.
                            loVerdictDataset.WriteXml(lsVerdictFile);
                        }
                        catch { }
                    }
                    catch (Exception ex)
                    {
                        writeToLogFile(ex.Message, ClueLogLevel._2_INFO);
                    }
                }
            }
            // The method returns an empty string whether the verdict was saved, skipped or the ids
            // were rejected.
            return "";
        }

        /// <summary>
        /// Returns true when lsPath, after resolving relative segments such as "..", lies inside
        /// lsFolder. Any exception from path resolution, such as invalid characters or a null
        /// argument, gives false.
        /// </summary>
        private static bool isPathInsideFolder(string lsFolder, string lsPath)
        {
            try
            {
                string lsFullFolder = Path.GetFullPath(lsFolder);
                // Appending the separator stops a sibling folder from matching as a prefix.
                // Against ...\clients, the path ...\clients2\x would pass; against ...\clients\,
                // it fails.
                if (!lsFullFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    lsFullFolder += Path.DirectorySeparatorChar;
                }
                // The comparison ignores case, which suits Windows paths. It is purely textual, so
                // it neither checks that the path exists nor resolves links.
                return Path.GetFullPath(lsPath).StartsWith(lsFullFolder, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
