/*
 * Turns flat scan tables, whose rows carry shelper_section, shelper_path, shelper_key,
 * shelper_name and shelper_value columns, into per-section overview data for a report.
 * robotreportGetDataOverview2Row condenses the rows of one section into a single summary row. It
 * collects distinct, shortened names in a scratch table, decorates some of them with values looked
 * up in the same source table, and writes an HTML list, a comma list, a count and a size.
 * robotreportGetDataOverviewX assembles a whole overview table by calling
 * robotreportGetDataOverviewXRows once per registry, file and special section in a fixed order. It
 * caches that table as an XML file, which later calls read back instead of recomputing.
 */
using System;
using System.Linq;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Net.Http;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Creates a row in loReturnTable's schema that summarises lsSection, but never adds it to
        /// that table. lsType chooses the branch: "special" runs hand-written lookups, and types
        /// starting with "files" or "registry" run the per-section name extraction. Any other type
        /// only counts rows. loTable must hold the columns used by the filters below. loItemTable
        /// is passed by ref to the translation helper.
        /// </summary>
        public static DataRow robotreportGetDataOverview2Row(DataTable loTable, DataTable loReturnTable, string lsType, string lsSection, string lsLanguage, DataTable loItemTable)
        {
            DataRow loRowReturn = loReturnTable.NewRow();
            Int64 llSize = 0;
            long llCount = 0;
            string lsValue = "";
            string lsValueRaw = "";
            writeToLogFile("robotreportGetDataOverviewRow type " + lsType, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("robotreportGetDataOverviewRow section " + lsSection, WelraNex.ClueLogLevel._2_INFO);
            
            // Scratch list of item names for this section. name is the shown text and may be
            // decorated later. nameraw keeps the undecorated text for the comma list. raw holds
            // the full registry key, which is used to look up other values of that key.
            DataTable loNamesRaw = new DataTable();
            loNamesRaw.Columns.Add("name", typeof(string));
            loNamesRaw.Columns.Add("nameraw", typeof(string));
            loNamesRaw.Columns.Add("raw", typeof(string));
            loNamesRaw.Columns.Add("tag", typeof(string));

            // Special sections read columns named name, value and key directly, not the shelper_*
            // ones. They build lsValue themselves and never fill loNamesRaw.
            if (lsType == "special")
            {
                //setuptype
                switch (lsSection)
                {
                    case "setuptype":
                        // ? marks that nothing has been found yet. The first match clears it so
                        // the list does not start with it. It stays as the result when both
                        // searches find nothing.
                        lsValue = "?";
                        // First pass: among valid rows, each
                        // HKEY_LOCAL_MACHINE\SOFTWARE\...\UninstallString entry contributes its
                        // value. Both sides are lowered, so the match ignores case.
                        DataRow[] dtPre = loTable.Select("shelper_valid='true'");
                        for (int i = 0; i < dtPre.Length; i++)
                        {
                            DataRow loRowPrefetch = dtPre[i];
                            if (loRowPrefetch["name"].ToString().ToLower().StartsWith("HKEY_LOCAL_MACHINE\\SOFTWARE\\".ToLower()) &&
                                loRowPrefetch["name"].ToString().ToLower().EndsWith("\\UninstallString".ToLower()))
                            {
                                if (lsValue == "?") lsValue = "";
                                lsValue += loRowPrefetch["value"].ToString() + "<br />";
                            }
                        }
                        // Fallback, run only when no uninstall string was found. It scans all
                        // rows, valid or not, for an installer products key under HKLM\SOFTWARE
                        // and lists that row's key column instead.
                        if (lsValue == "?")
                        {
                            foreach (DataRow loRow in loTable.Rows)
                            {
                                if (loRow["name"].ToString().ToLower().StartsWith("HKEY_LOCAL_MACHINE\\SOFTWARE\\".ToLower()) &&
                                    loRow["name"].ToString().ToLower().EndsWith("\\classes\\installer\\products"))
                                {
                                    if (lsValue == "?") lsValue = "";
                                    lsValue += loRow["key"].ToString() + "<br />";
                                }
                            }
                        }
                        break;
                    // Lists each DisplayName value that contains c++ in any case and counts the
                    // matches. setuptype leaves llCount at 0.
                    case "prereqs":
                        DataRow[] dtPreqs = loTable.Select("shelper_name='DisplayName'");
                        for (int i = 0; i < dtPreqs.Length; i++)
                        {
                            DataRow loRowPrereqs = dtPreqs[i];
                            if (loRowPrereqs["shelper_value"].ToString().ToLower().Contains("c++"))
                            {
                                lsValue += loRowPrereqs["shelper_value"].ToString() + "<br />";
                                llCount = llCount + 1;
                            }
                        }
                        break;
                }
                // Title and tooltip come from translation keys built from the lowered section,
                // e.g. HKCRMain gives sectionhkcrmaintitle. Only this special branch falls back to
                // the raw section name when the translation is empty.
                loRowReturn["name"] = clsString.TranslateItem("section" + lsSection.ToLower() + "title", "fastwrapper", lsLanguage, ref loItemTable);
                if (loRowReturn["name"].ToString() == "") loRowReturn["name"] = lsSection;
                loRowReturn["tooltip"] = clsString.TranslateItem("section" + lsSection.ToLower() + "short", "fastwrapper", lsLanguage, ref loItemTable);
                // Special rows carry no count text in value. Their findings go to items instead.
                loRowReturn["value"] = "";
                loRowReturn["count"] = llCount;
                loRowReturn["size"] = llSize;
                loRowReturn["verdict"] = "0";
                loRowReturn["section"] = lsSection;
                loRowReturn["items"] = lsValue;
                loRowReturn["itemsraw"] = lsValueRaw;
                loRowReturn["color"] = clsString.GetSectionColor(loRowReturn["section"].ToString());
            }
            else
            {
                try
                {
                    // Only valid rows of the requested section are read. The whole loop sits in
                    // one try, so the first exception, such as a size that cannot be converted,
                    // silently ends processing and keeps what was gathered up to that row.
                    DataRow[] dtDataRows = loTable.Select("shelper_section='" + lsSection + "' and shelper_valid='true'");
                    for (int i = 0; i < dtDataRows.Length; i++)
                    {
                        DataRow loRowDataRow = dtDataRows[i];
                        // File sections reduce each path to a display name chosen by section. The
                        // size of every row is summed whichever case applies.
                        if (lsType.ToLower().StartsWith("files"))
                        {
                            switch (lsSection.ToLower())
                            {
                                // Shortcuts go straight into lsValue by file name without
                                // extension, with no duplicate check. They never enter loNamesRaw,
                                // so this list is not replaced by the rebuild at the end.
                                case "systemshortcut":
                                case "usershortcut":
                                    lsValue = lsValue + Path.GetFileNameWithoutExtension(loRowDataRow["name"].ToString()) + "<br />";
                                    break;
                                case "userslocalappdata":
                                    string lsValueTemp = "";
                                    try
                                    {
                                        // Keeps the first two path segments, e.g. A\B\C\x.dat
                                        // gives A\B. A path with no backslash makes index 1 throw,
                                        // and the empty catch leaves the value empty, so nothing
                                        // is added.
                                        lsValueTemp = loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[0] + "\\" + loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[1];
                                    }
                                    catch
                                    {
                                    }

                                    // A name is added only once. Doubling single quotes keeps a
                                    // name with an apostrophe from breaking the filter expression.
                                    if (lsValueTemp != "" && loNamesRaw.Select("name='" + lsValueTemp.Replace("'", "''") + "'").Length == 0)
                                    {
                                        DataRow loNewRow = loNamesRaw.NewRow();
                                        loNewRow["name"] = lsValueTemp;
                                        loNamesRaw.Rows.Add(loNewRow);
                                    }
                                    break;
                                // Takes the deeper of the third and fourth segments that has no
                                // dot, treating a dotted segment as a file name. A\B\C\x.exe gives
                                // A\B\C, and A\B\C\D\x.dll gives A\B\C\D. A\B\x.exe gives nothing,
                                // because the third segment has a dot and the fourth does not
                                // exist.
                                case "other":
                                    string lsValueOTemp = "";
                                    try
                                    {
                                        if (!loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[2].Contains("."))
                                        {
                                            lsValueOTemp = loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[0] + "\\" + loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[1] + "\\" + loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[2];
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    // This second attempt runs after the first and overwrites its
                                    // result when the fourth segment also has no dot.
                                    try
                                    {
                                        if (!loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[3].Contains("."))
                                        {
                                            lsValueOTemp = loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[0] + "\\" + loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[1] + "\\" + loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[2] + "\\" + loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[3];
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    if (lsValueOTemp != "" && loNamesRaw.Select("name='" + lsValueOTemp.Replace("'", "''") + "'").Length == 0)
                                    {
                                        DataRow loNewRow = loNamesRaw.NewRow();
                                        loNewRow["name"] = lsValueOTemp;
                                        loNamesRaw.Rows.Add(loNewRow);
                                    }
                                    break;
                                // Applies the same three-or-four segment rule as other to these
                                // folder sections.
                                case "programfiles":
                                case "programdata":
                                case "commonfiles":
                                case "usersmain":
                                    string lsValueUMTemp = "";
                                    try
                                    {
                                        if (!loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[2].Contains("."))
                                        {
                                            lsValueUMTemp = loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[0] + "\\" + loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[1] + "\\" + loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[2];
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        if (!loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[3].Contains("."))
                                        {
                                            lsValueUMTemp = loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[0] + "\\" + loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[1] + "\\" + loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[2] + "\\" + loRowDataRow["shelper_path"].ToString().Split(Convert.ToChar("\\"))[3];
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    if (lsValueUMTemp != "" && loNamesRaw.Select("name='" + lsValueUMTemp.Replace("'", "''") + "'").Length == 0)
                                    {
                                        DataRow loNewRow = loNamesRaw.NewRow();
                                        loNewRow["name"] = lsValueUMTemp;
                                        loNamesRaw.Rows.Add(loNewRow);
                                    }
                                    break;
                                // Windows folder sections list the full path of every row. There
                                // is no duplicate check, so a path that occurs twice is listed
                                // twice.
                                case "windowsmain":
                                case "windowssyswow64":
                                case "windowssystem32":
                                case "windowsapppatch":
                                case "driversetc":
                                    DataRow loNewRowWin = loNamesRaw.NewRow();
                                    loNewRowWin["name"] = loRowDataRow["shelper_path"].ToString();
                                    loNamesRaw.Rows.Add(loNewRowWin);
                                    break;
                                // Fonts are listed by file name. Later each one is decorated with
                                // the value name of any row whose value equals that file name.
                                case "fonts":
                                    DataRow loNewRowWinFont = loNamesRaw.NewRow();
                                    loNewRowWinFont["name"] = Path.GetFileName(loRowDataRow["shelper_path"].ToString());
                                    loNamesRaw.Rows.Add(loNewRowWinFont);
                                    break;
                                // Only .inf files inside the driver store's file repository are
                                // listed, by file name. Other driver rows still add to count and
                                // size.
                                case "drivers":
                                    if (loRowDataRow["shelper_path"].ToString().ToLower().Contains("\\driverstore\\filerepository\\") &&
                                        loRowDataRow["shelper_path"].ToString().ToLower().EndsWith(".inf"))
                                    {
                                        DataRow loNewRowDrivers = loNamesRaw.NewRow();
                                        loNewRowDrivers["name"] = Path.GetFileName(loRowDataRow["shelper_path"].ToString());
                                        loNamesRaw.Rows.Add(loNewRowDrivers);
                                    }
                                    break;
                            }
                            // Added for every valid file row of the section, listed or not. A size
                            // that cannot be converted throws, and the outer catch then ends the
                            // loop.
                            llSize = llSize + Convert.ToInt64(loRowDataRow["size"]);
                        }
                        // Registry sections take one backslash segment of shelper_key as the name.
                        // When a key contains \wow6432node\, the index moves one further, because
                        // that extra segment shifts everything after it.
                        if (lsType.ToLower().StartsWith("registry"))
                        {
                            switch (lsSection.ToLower())
                            {
                                // Each try builds a longer prefix and overwrites the one before.
                                // Once a segment is missing, that try and all later ones throw.
                                // The result is the key cut to at most five segments: A\B\C stays
                                // A\B\C, and A\B\C\D\E\F gives A\B\C\D\E.
                                case "hkcumain":
                                case "hklmsoftware":
                                case "hklmwindows":
                                    string lsValueTemp2 = "";
                                    try
                                    {
                                        lsValueTemp2 = loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[0] + "\\" + loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[1];
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        lsValueTemp2 = loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[0] + "\\" + loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[1] + "\\" + loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[2];
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        lsValueTemp2 = loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[0] + "\\" + loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[1] + "\\" + loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[2] + "\\" + loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[3];
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        lsValueTemp2 = loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[0] + "\\" + loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[1] + "\\" + loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[2] + "\\" + loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[3] + "\\" + loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[4];
                                    }
                                    catch
                                    {
                                    }
                                    if (lsValueTemp2 != "" && loNamesRaw.Select("name='" + lsValueTemp2.Replace("'", "''") + "'").Length == 0)
                                    {
                                        DataRow loNewRow = loNamesRaw.NewRow();
                                        loNewRow["name"] = lsValueTemp2;
                                        loNamesRaw.Rows.Add(loNewRow);
                                    }
                                    break;
                                // Extension keys use segment 3, or 4 under wow6432node. Only names
                                // starting with a dot are kept, in lower case, and the full key
                                // goes into raw so that the key's default value can be looked up
                                // afterwards.
                                case "hkcrextension":
                                    string lsValueTempC = "";
                                    if (loRowDataRow["shelper_key"].ToString().ToLower().Contains("\\wow6432node\\"))
                                    {
                                        try { lsValueTempC = loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[4]; } catch {}
                                    }
                                    else
                                    {
                                        try { lsValueTempC = loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[3]; } catch {}
                                    }
                                    if (lsValueTempC.StartsWith(".") && loNamesRaw.Select("name='" + lsValueTempC.Replace("'", "''") + "'").Length == 0)
                                    {
                                        DataRow loNewRow = loNamesRaw.NewRow();
                                        loNewRow["name"] = lsValueTempC.ToLower();
                                        loNewRow["raw"] = loRowDataRow["shelper_key"].ToString();
                                        loNamesRaw.Rows.Add(loNewRow);
                                    }
                                    break;
                                // Uses the same segment choice as extensions, but with no dot or
                                // empty check. The first key too short for the index therefore
                                // adds one entry with an empty name.
                                case "hkcrprogid":
                                    string lsValueTempCS = "";
                                    if (loRowDataRow["shelper_key"].ToString().ToLower().Contains("\\wow6432node\\"))
                                    {
                                        try { lsValueTempCS = loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[4]; } catch {}
                                    }
                                    else
                                    {
                                        try { lsValueTempCS = loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[3]; } catch {}
                                    }
                                    if (loNamesRaw.Select("name='" + lsValueTempCS.Replace("'", "''") + "'").Length == 0)
                                    {
                                        DataRow loNewRow = loNamesRaw.NewRow();
                                        loNewRow["name"] = lsValueTempCS.ToLower();
                                        loNewRow["raw"] = loRowDataRow["shelper_key"].ToString();
                                        loNamesRaw.Rows.Add(loNewRow);
                                    }
                                    break;
                                // These sections share segment 4, or 5 under wow6432node. The two
                                // ODBC container names are skipped, so only entries below them are
                                // listed. raw keeps the full key for the service display name and
                                // path lookups further down.
                                case "hklmodbc":
                                case "hkcrtypelib":
                                case "hkcrinterface":
                                case "hkcrrecord":
                                case "systempath":
                                case "hkcrapplications":
                                case "hkcrappid":
                                case "hkcrclsid":
                                case "systemservices":
                                    string lsValueTempClsId = "";
                                    if (loRowDataRow["shelper_key"].ToString().ToLower().Contains("\\wow6432node\\"))
                                    {
                                        try { lsValueTempClsId = loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[5]; } catch {}
                                    }
                                    else
                                    {
                                        try { lsValueTempClsId = loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[4]; } catch {}
                                    }
                                    if (lsValueTempClsId != "" && loNamesRaw.Select("name='" + lsValueTempClsId.Replace("'", "''") + "'").Length == 0)
                                    {
                                        bool lbAdd = true;
                                        if (lsValueTempClsId.ToLower() == "odbc data sources") lbAdd = false;
                                        if (lsValueTempClsId.ToLower() == "odbc drivers") lbAdd = false;
                                        if (lbAdd)
                                        {
                                            DataRow loNewRow = loNamesRaw.NewRow();
                                            loNewRow["name"] = lsValueTempClsId.ToLower();
                                            loNewRow["raw"] = loRowDataRow["shelper_key"].ToString();
                                            loNamesRaw.Rows.Add(loNewRow);
                                        }
                                    }
                                    break;
                                // Protocol keys use segment 5, or 6 under wow6432node.
                                case "hkcrprotocols":
                                    string lsValueTempCrpr = "";
                                    if (loRowDataRow["shelper_key"].ToString().ToLower().Contains("\\wow6432node\\"))
                                    {
                                        try { lsValueTempCrpr = loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[6]; } catch {}
                                    }
                                    else
                                    {
                                        try { lsValueTempCrpr = loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[5]; } catch {}
                                    }
                                    if (lsValueTempCrpr != "" && loNamesRaw.Select("name='" + lsValueTempCrpr.Replace("'", "''") + "'").Length == 0)
                                    {
                                        DataRow loNewRow = loNamesRaw.NewRow();
                                        loNewRow["name"] = lsValueTempCrpr.ToLower();
                                        loNewRow["raw"] = loRowDataRow["shelper_key"].ToString();
                                        loNamesRaw.Rows.Add(loNewRow);
                                    }
                                    break;
                                // MIME, App Paths and Active Setup names come from segment 6, or 7
                                // under wow6432node.
                                case "hkcrmime":
                                case "hklmapppaths":
                                case "hklmactivesetup":
                                    string lsValueTempCrmi = "";
                                    if (loRowDataRow["shelper_key"].ToString().ToLower().Contains("\\wow6432node\\"))
                                    {
                                        try { lsValueTempCrmi = loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[7]; } catch {}
                                    }
                                    else
                                    {
                                        try { lsValueTempCrmi = loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[6]; } catch {}
                                    }
                                    if (lsValueTempCrmi != "" && loNamesRaw.Select("name='" + lsValueTempCrmi.Replace("'", "''") + "'").Length == 0)
                                    {
                                        DataRow loNewRow = loNamesRaw.NewRow();
                                        loNewRow["name"] = lsValueTempCrmi.ToLower();
                                        loNewRow["raw"] = loRowDataRow["shelper_key"].ToString();
                                        loNamesRaw.Rows.Add(loNewRow);
                                    }
                                    break;
                                // Uninstall entries use segment 6, or 7 under wow6432node, and
                                // keep their original case, unlike the lowered names above. The
                                // stored key is used later to tell MSI uninstallers from setup
                                // ones.
                                case "hklmuninstall":
                                case "hkcuuninstall":
                                    string lsValueTemp = "";
                                    if (loRowDataRow["shelper_key"].ToString().ToLower().Contains("\\wow6432node\\"))
                                    {
                                        try { lsValueTemp = loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[7]; } catch {}
                                    }
                                    else
                                    {
                                        try { lsValueTemp = loRowDataRow["shelper_key"].ToString().Split(Convert.ToChar("\\"))[6]; } catch {}
                                    }
                                    if (lsValueTemp != "" && loNamesRaw.Select("name='" + lsValueTemp.Replace("'", "''") + "'").Length == 0)
                                    {
                                        DataRow loNewRow = loNamesRaw.NewRow();
                                        loNewRow["name"] = lsValueTemp;
                                        loNewRow["raw"] = loRowDataRow["shelper_key"].ToString();
                                        loNamesRaw.Rows.Add(loNewRow);
                                    }
                                    break;
                            }
                        }
                        // Counts every row of the section, so count means rows, not distinct
                        // names, unless the rebuild at the end replaces it.
                        llCount = llCount + 1;
                    }
                }
                catch
                {
                }
                // For file sections the value is the row count followed by the formatted total
                // size in parentheses. Other types show only the count.
                string lsExtraItemCountInfo = llCount.ToString();
                if (lsType.ToLower().StartsWith("files"))
                {
                    lsExtraItemCountInfo = llCount.ToString() + " (" + clsString.GetSizeAsString(llSize) + ")";
                }
                // Unlike the special branch, an empty translation is stored as it is.
                loRowReturn["name"] = clsString.TranslateItem("section" + lsSection.ToLower() + "title", "fastwrapper", lsLanguage, ref loItemTable);
                loRowReturn["tooltip"] = clsString.TranslateItem("section" + lsSection.ToLower() + "short", "fastwrapper", lsLanguage, ref loItemTable);
                loRowReturn["count"] = llCount;
                loRowReturn["size"] = llSize;
                loRowReturn["value"] = lsExtraItemCountInfo;
                loRowReturn["verdict"] = "0";
                loRowReturn["section"] = lsSection;
                loRowReturn["items"] = lsValue;
                loRowReturn["itemsraw"] = lsValueRaw;
                loRowReturn["color"] = clsString.GetSectionColor(loRowReturn["section"].ToString());
            }
            // Copies each name to nameraw before any decoration. The comma list then holds the
            // plain names, while the HTML list gets the suffixes added below.
            foreach (DataRow loNameRawX in loNamesRaw.Rows)
            {
                loNameRawX["nameraw"] = loNameRawX["name"].ToString();
            }
            // Most decorations select rows of loTable by the key stored in raw, which only the
            // registry cases fill. Fonts match by value instead.
            switch (lsSection.ToLower())
            {
                case "hkcuuninstall":
                case "hklmuninstall":
                    foreach (DataRow loUninstRow in loNamesRaw.Rows)
                    {
                        DataRow[] dtVals = loTable.Select("shelper_key='" + loUninstRow["raw"].ToString().Replace("'", "''") + "' and shelper_name='UninstallString'");
                        for (int i = 0; i < dtVals.Length; i++)
                        {
                            // Adds one suffix per UninstallString value under the key: msiexec in
                            // any case marks an MSI uninstall, anything else a setup program. A
                            // key with two such values gets two suffixes.
                            if (dtVals[i]["shelper_value"].ToString().ToLower().Contains("msiexec"))
                            {
                                loUninstRow["name"] = loUninstRow["name"].ToString() + " (msi)";
                            }
                            else
                            {
                                loUninstRow["name"] = loUninstRow["name"].ToString() + " (setup)";
                            }
                        }
                    }
                    break;
                // Appends the key's default value, stored under the name @. For example, .abc with
                // default value X becomes .abc (X).
                case "hkcrextension":
                    foreach (DataRow loExtRow in loNamesRaw.Rows)
                    {
                        DataRow[] dtVals = loTable.Select("shelper_key='" + loExtRow["raw"].ToString().Replace("'", "''") + "' and shelper_name='@'");
                        for (int i = 0; i < dtVals.Length; i++)
                        {
                            DataRow loValRow = dtVals[i];
                            loExtRow["name"] = loExtRow["name"].ToString() + " (" + loValRow["shelper_value"].ToString() + ")";
                        }
                    }
                    break;
                // Appends each display name of the service key to both the shown name and nameraw.
                case "systemservices":
                    foreach (DataRow loExtRow in loNamesRaw.Rows)
                    {
                        DataRow[] dtVals = loTable.Select("shelper_key='" + loExtRow["raw"].ToString().Replace("'", "''") + "' and shelper_name='displayname'");
                        for (int i = 0; i < dtVals.Length; i++)
                        {
                            DataRow loValRow = dtVals[i];
                            loExtRow["name"] = loExtRow["name"].ToString() + " (" + loValRow["shelper_value"].ToString() + ")";
                            // nameraw grows without a separator. Name svc with display name Svc
                            // Host gives svcSvc Host, and the final join adds another comma after
                            // that.
                            loExtRow["nameraw"] = loExtRow["nameraw"]?.ToString() + loValRow["shelper_value"].ToString() +",";
                        }
                    }
                    break;
                // Appends each path value of the key to both the shown name and nameraw, the same
                // way as services.
                case "systempath":
                    foreach (DataRow loExtRow in loNamesRaw.Rows)
                    {
                        DataRow[] dtVals = loTable.Select("shelper_key='" + loExtRow["raw"].ToString().Replace("'", "''") + "' and shelper_name='path'");
                        for (int i = 0; i < dtVals.Length; i++)
                        {
                            DataRow loValRow = dtVals[i];
                            loExtRow["name"] = loExtRow["name"].ToString() + " (" + loValRow["shelper_value"].ToString() + ")";
                            loExtRow["nameraw"] = loExtRow["nameraw"]?.ToString() + loValRow["shelper_value"].ToString() + ",";
                        }
                    }
                    break;
                // Appends every non-empty value stored directly under the protocol key, whatever
                // its value name.
                case "hkcrprotocols":
                    foreach (DataRow loExtRow in loNamesRaw.Rows)
                    {
                        DataRow[] dtVals = loTable.Select("shelper_key='" + loExtRow["raw"].ToString().Replace("'", "''") + "'");
                        for (int i = 0; i < dtVals.Length; i++)
                        {
                            DataRow loValRow = dtVals[i];
                            if(loValRow["shelper_value"].ToString() != "") loExtRow["name"] = loExtRow["name"].ToString() + " (" + loValRow["shelper_value"].ToString() + ")";
                        }
                    }
                    break;
                // Matches the font file name against value data anywhere in loTable and appends
                // each non-empty value name. Each font has its own try, so a failing filter skips
                // only that font.
                case "fonts":
                    foreach (DataRow loExtRow in loNamesRaw.Rows)
                    {
                        try
                        {
                            DataRow[] dtVals = loTable.Select("shelper_value='" + loExtRow["name"].ToString().Replace("'", "''") + "'");
                            for (int i = 0; i < dtVals.Length; i++)
                            {
                                DataRow loValRow = dtVals[i];
                                if (loValRow["shelper_name"].ToString() != "") loExtRow["name"] = loExtRow["name"].ToString() + " (" + loValRow["shelper_name"].ToString() + ")";
                            }
                        }
                        catch
                        {
                        }
                    }
                    break;
            }
            // When names were collected, they replace whatever lsValue held. The special findings
            // and the shortcut list stay only because those paths never fill loNamesRaw.
            if (loNamesRaw.Rows.Count > 0)
            {
                lsValue = "";
                string lsValueNamesRaw = "";
                // The empty filter selects every row, sorted by the decorated name in ascending
                // order.
                DataRow[] dtNames = loNamesRaw.Select("", "[name] asc");
                for (int i = 0; i < dtNames.Length; i++)
                {
                    DataRow loNameRaw = dtNames[i];
                    lsValue = lsValue + loNameRaw["name"].ToString() + "<br />";
                    lsValueNamesRaw = lsValueNamesRaw + loNameRaw["nameraw"].ToString() + ",";
                }
                loRowReturn["items"] = lsValue;
                loRowReturn["itemsraw"] = lsValueNamesRaw;
                // count becomes the number of distinct names instead of the number of rows.
                loRowReturn["count"] = loNamesRaw.Rows.Count;
                // Only the exact type registry refreshes the value text. File types keep the row
                // count and size computed earlier, so their value and count can differ.
                if (lsType == "registry")
                {
                    loRowReturn["value"] = loRowReturn["count"].ToString();
                }
            }
            return loRowReturn;
        }
        /// <summary>
        /// Returns the overview table cached at lsCompactFileName. If that file exists, it is read
        /// back and returned. Otherwise every section is computed and the result is written to that
        /// path for the next call. Any exception is swallowed, and whatever table exists at that
        /// point is returned.
        /// </summary>
        public static DataTable robotreportGetDataOverviewX(string lsClientId, string lsDeployId, string lsCompactFileName, 
            string lsConnectionString, 
            DataTable loFileTable, DataTable loRegistryTable, string lsMapPath)
        {
            // Default schema. It is returned as it is if computing fails before any section runs.
            // A cached file brings its own columns instead.
            DataTable loOverviewTable = new DataTable();
            loOverviewTable.Columns.Add("sectiontype", typeof(string));
            loOverviewTable.Columns.Add("name", typeof(string));
            loOverviewTable.Columns.Add("size", typeof(long));
            loOverviewTable.Columns.Add("label", typeof(string));
            loOverviewTable.Columns.Add("tag0", typeof(string));
            loOverviewTable.Columns.Add("tag1", typeof(string));
            loOverviewTable.Columns.Add("tag2", typeof(string));
            try
            {
                if (File.Exists(lsCompactFileName))
                {
                    DataSet loSet = new DataSet();
                    loSet.ReadXml(lsCompactFileName);
                    // Only the first table of the cached file is used. Copy gives a table that is
                    // not owned by the temporary DataSet.
                    loOverviewTable = loSet.Tables[0].Copy();
                }
                else
                {
                    // Registry sections in report order. The enum names, turned into strings, are
                    // the section names handed to the row builder.
                    string[] laRegistry = {
                        clsWebElements.SectionType.HKCUMain.ToString(),
                        clsWebElements.SectionType.HKCRMain.ToString(),
                        clsWebElements.SectionType.HKCRAppId.ToString(),
                        clsWebElements.SectionType.HKCRApplications.ToString(),
                        clsWebElements.SectionType.HKCRCLSID.ToString(),
                        clsWebElements.SectionType.HKCRExtension.ToString(),
                        clsWebElements.SectionType.HKCRInstaller.ToString(),
                        clsWebElements.SectionType.HKCRInterface.ToString(),
                        clsWebElements.SectionType.HKCRMIME.ToString(),
                        clsWebElements.SectionType.HKCRProgId.ToString(),
                        clsWebElements.SectionType.HKCRProtocols.ToString(),
                        clsWebElements.SectionType.HKCRRecord.ToString(),
                        clsWebElements.SectionType.HKCRTypeLib.ToString(),
                        clsWebElements.SectionType.HKLMSoftware.ToString(),
                        clsWebElements.SectionType.HKLMWindows.ToString(),
                        clsWebElements.SectionType.HKLMODBC.ToString(),
                        clsWebElements.SectionType.HKLMActiveSetup.ToString(),
                        clsWebElements.SectionType.HKLMAppPaths.ToString(),
                        clsWebElements.SectionType.HKLMUninstall.ToString(),
                        clsWebElements.SectionType.HKLMMicrosoftNET.ToString(),
                        clsWebElements.SectionType.HKLMInternetSettings.ToString(),
                        clsWebElements.SectionType.SYSTEMMain.ToString(),
                        clsWebElements.SectionType.SYSTEMDrivers.ToString(),
                        clsWebElements.SectionType.SYSTEMServices.ToString(),
                        clsWebElements.SectionType.SYSTEMPath.ToString()
                    };
                    foreach (string lsSectionX in laRegistry)
                    {
                        // The overview table is passed by ref, so the helper may add to it or
                        // replace it. Registry sections also receive the file table.
                        robotreportGetDataOverviewXRows(loRegistryTable, loFileTable, ref loOverviewTable, "registry", lsSectionX);
                    }
                    string[] laFiles = {
                        clsWebElements.SectionType.UsersMain.ToString(),
                        clsWebElements.SectionType.UsersAppData.ToString(),
                        clsWebElements.SectionType.UsersLocalAppData.ToString(),
                        clsWebElements.SectionType.ProgramFiles.ToString(),
                        clsWebElements.SectionType.Other.ToString(),
                        clsWebElements.SectionType.CommonFiles.ToString(),
                        clsWebElements.SectionType.ProgramData.ToString(),
                        clsWebElements.SectionType.WindowsMain.ToString(),
                        clsWebElements.SectionType.WindowsSystem32.ToString(),
                        clsWebElements.SectionType.WindowsSysWow64.ToString(),
                        clsWebElements.SectionType.WindowsWinSxS.ToString(),
                        clsWebElements.SectionType.WindowsMicrosoftNET.ToString(),
                        clsWebElements.SectionType.WindowsPrefetch.ToString(),
                        clsWebElements.SectionType.WindowsAppPatch.ToString(),
                        clsWebElements.SectionType.WindowsInstallerCache.ToString(),
                        clsWebElements.SectionType.WindowsSoftwareDistribution.ToString(),
                        clsWebElements.SectionType.DownloadedInstallations.ToString(),
                        clsWebElements.SectionType.PackageCache.ToString(),
                        clsWebElements.SectionType.Drivers.ToString(),
                        clsWebElements.SectionType.DriversETC.ToString(),
                        clsWebElements.SectionType.Fonts.ToString(),
                        clsWebElements.SectionType.UserShortcut.ToString(),
                        clsWebElements.SectionType.SystemShortcut.ToString()
                    };
                    foreach (string lsSectionX in laFiles)
                    {
                        // File sections pass the file table as both source tables.
                        robotreportGetDataOverviewXRows(loFileTable, loFileTable, ref loOverviewTable, "files_and_folders", lsSectionX);
                    }
                    string[] laSpecial = {
                        "setuptype",
                        "prereqs"
                    };
                    foreach (string lsSectionX in laSpecial)
                    {
                        // The special sections run last, on the registry table with the file table
                        // passed alongside.
                        robotreportGetDataOverviewXRows(loRegistryTable, loFileTable, ref loOverviewTable, "special", lsSectionX);
                    }
                    // Clears the path before writing. File.Delete does nothing when no file
                    // exists, and any error here is ignored, so the write below is still tried.
                    try
                    {
                        File.Delete(lsCompactFileName);
                    }
                    catch
                    {
                    }
                    try
                    {
                        DataSet loSet = new DataSet();
                        // Adding the table to this DataSet lets WriteXml write its rows. No inline
                        // schema is written, so on the next read the column types are inferred
                        // from the XML. A failed write leaves no cache, and the next call
                        // recomputes.
                        loSet.Tables.Add(loOverviewTable);
                        loSet.WriteXml(lsCompactFileName);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            // This is the cached copy, the freshly computed table, or, after an early failure, the
            // empty default schema.
            return loOverviewTable;
        }
    }
}
