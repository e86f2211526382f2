/*
 * Turns a registry table and a file table into summary rows for one report section and appends
 * them to a table the caller passes in. The "special" type builds its rows by matching patterns
 * across the whole registry table. Types starting with "files" or "registry" keep only the valid
 * source rows of the section and shorten each path or key to a grouping label. Most branches skip
 * a label the section already holds. A final pass over the output table fills the label column
 * from matching registry entries for some sections.
 */
using System;
using System.Linq;
using System.Data;
using WelraNex;
using System.IO;
using System.Web;

namespace elements
{
    public partial class clsWebElements 
    {


        /// <summary>
        /// Adds rows for lsSection to loReturnTable and changes no rows of the two source tables.
        /// loReturnTable must already have the columns sectiontype, name, size, tag0, tag1, tag2
        /// and label. Registry rows need name, key, value and the shelper_* columns; file rows need
        /// name, size and the shelper_* columns. Rows already in loReturnTable stay there and count
        /// for duplicate checks. Because Select is used, filters on the source tables compare text
        /// case-insensitively unless a table has CaseSensitive set.
        /// </summary>
        public static void robotreportGetDataOverviewXRows(System.Data.DataTable loRegistryTable, System.Data.DataTable loFileTable, ref System.Data.DataTable loReturnTable, string lsType, string lsSection)
        {
            // Running total of the size column over every selected file row, whether or not that
            // row produced an output row.
            Int64 ln_size = 0;
            // Counts the selected source rows; in the prereqs case only the rows that produced a
            // label are counted.
            Int64 ln_count = 0;
            // Collects display names joined with "<br />" separators; setuptype first sets it to
            // "?" so it can tell whether anything matched.
            string ls_data = "";

            writeToLogFile("robotreportGetDataOverviewXRows type " + lsType, ClueLogLevel._2_INFO);
            writeToLogFile("robotreportGetDataOverviewXRows section " + lsSection, ClueLogLevel._2_INFO);

            // Exact, case-sensitive match on "special", while the other branch lower-cases lsType
            // and tests only its start. A section name this switch does not list adds nothing, but
            // it still reaches the labelling switch at the end.
            if (lsType == "special")
            {
                #region fill with special information

                switch (lsSection)
                {

                    case "setuptype":
                        // "?" means nothing found yet; the first match replaces it with "", so the
                        // check after the loop tells whether the first search produced any row.
                        ls_data = "?";
                        // Looks only at rows flagged valid; the Select comparison ignores case by
                        // default, so "True" matches as well.
                        DataRow[] rows = loRegistryTable.Select("shelper_valid='true'");
                        for (int i = 0; i < rows.Length; i++)
                        {
                            DataRow rowItem = rows[i];

                            // Both sides are lower-cased, so any casing of the hive prefix and of
                            // the value name matches. For example,
                            // HKEY_LOCAL_MACHINE\SOFTWARE\Vendor\App\UninstallString qualifies,
                            // and the row's value, the uninstall command, becomes the output name.
                            if (rowItem["name"].ToString().ToLower().StartsWith("HKEY_LOCAL_MACHINE\\SOFTWARE\\".ToLower()) && rowItem["name"].ToString().ToLower().EndsWith("\\UninstallString".ToLower()))
                            {
                                if (ls_data == "?") { ls_data = ""; }

                                ls_data += rowItem["value"].ToString() + "<br />";

                                DataRow newRow = loReturnTable.NewRow();
                                newRow["sectiontype"] = lsSection;
                                newRow["name"] = rowItem["value"].ToString();
                                // Rows built from registry entries get -1 in size, where rows
                                // built from files copy the source size or 0.
                                newRow["size"] = -1;
                                newRow["tag0"] = rowItem["shelper_key"].ToString();
                                newRow["tag1"] = rowItem["shelper_name"].ToString();
                                newRow["tag2"] = rowItem["shelper_value"].ToString();
                                loReturnTable.Rows.Add(newRow);
                            }
                        }

                        // Second search, run only when no uninstall string was found. It scans all
                        // registry rows, including ones not flagged valid, for keys under the
                        // installer products branch.
                        if (ls_data == "?")
                        {
                            foreach (DataRow rowItem in loRegistryTable.Rows)
                            {
                                if (rowItem["name"].ToString().ToLower().StartsWith("HKEY_LOCAL_MACHINE\\SOFTWARE\\".ToLower()) && rowItem["name"].ToString().ToLower().EndsWith("\\classes\\installer\\products"))
                                {
                                    if (ls_data == "?") { ls_data = ""; }

                                    // Here the output name comes from the row's key column, not
                                    // its value, because the match is made on the registry path.
                                    ls_data += rowItem["key"].ToString() + "<br />";

                                    DataRow newRow = loReturnTable.NewRow();
                                    newRow["sectiontype"] = lsSection;
                                    newRow["name"] = rowItem["key"].ToString();
                                    newRow["size"] = -1;
                                    newRow["tag0"] = rowItem["shelper_key"].ToString();
                                    newRow["tag1"] = rowItem["shelper_name"].ToString();
                                    newRow["tag2"] = rowItem["shelper_value"].ToString();
                                    loReturnTable.Rows.Add(newRow);
                                }
                            }
                        }

                        break;

                    case "prereqs":
                        // Every registry row whose value name is DisplayName is a candidate, valid
                        // or not.
                        rows = loRegistryTable.Select("shelper_name='DisplayName'");
                        for (int i = 0; i < rows.Length; i++)
                        {
                            DataRow rowItem = rows[i];


                            // Contains is case-sensitive, so only keys holding "\Uninstall" with
                            // that exact casing are used.
                            if (rowItem["shelper_key"].ToString().Contains("\\Uninstall"))
                            {
                                writeToLogFile("prereqs: found " + rowItem["shelper_value"].ToString(), ClueLogLevel._2_INFO);

                                // The helper turns the entry into a prerequisite label; an empty
                                // string means the entry is not one, and the row is skipped with
                                // no count.
                                string ls_prereq = robotreportGetDataOverviewXRowsGetPrereqLabel(rowItem, loRegistryTable);

                                if (ls_prereq != "")
                                {
                                    writeToLogFile("adding " + ls_prereq + " to table", ClueLogLevel._2_INFO);

                                    // The name is compared with quotes doubled, so a label
                                    // containing an apostrophe does not break the filter. A label
                                    // that is already present adds no second row, but it is still
                                    // counted and appended to ls_data below.
                                    if (loReturnTable.Select("sectiontype='" + lsSection + "' and [name]='" + ls_prereq.Replace("'", "''") + "'").Length == 0)
                                    {
                                        DataRow newRow = loReturnTable.NewRow();
                                        newRow["sectiontype"] = lsSection;
                                        newRow["name"] = ls_prereq;
                                        newRow["size"] = -1;
                                        newRow["tag0"] = rowItem["shelper_key"].ToString();
                                        newRow["tag1"] = rowItem["shelper_name"].ToString();
                                        newRow["tag2"] = rowItem["shelper_value"].ToString();
                                        loReturnTable.Rows.Add(newRow);
                                    }

                                    writeToLogFile("addingsuccessful", ClueLogLevel._2_INFO);

                                    ls_data += rowItem["shelper_value"].ToString() + "<br />";
                                    ln_count++;
                                }


                            }

                        }

                        // In a DataTable LIKE filter the backslash is literal, so this matches any
                        // file path that ends in "\directx.log".
                        rows = loFileTable.Select("shelper_path like '%\\directx.log'");
                        for (int i = 0; i < rows.Length; i++)
                        {
                            DataRow rowItem = rows[i];
                            string ls_label = "Microsoft DirectX Components";


                            #region check if there is already a DataRow for this section with this name
                            // Several matching log files still give at most one row, because the
                            // fixed label is added only while the section does not have it yet.
                            if (loReturnTable.Select("sectiontype='" + lsSection + "' and [name]='" + ls_label + "'").Length == 0)
                            {
                                DataRow newRow = loReturnTable.NewRow();
                                newRow["sectiontype"] = lsSection;
                                newRow["name"] = ls_label;
                                newRow["size"] = -1;
                                newRow["tag0"] = "";
                                newRow["tag1"] = "";
                                newRow["tag2"] = "";
                                loReturnTable.Rows.Add(newRow);
                            }
                            #endregion

                        }



                        break;
                }
            #endregion
            }
            else
            {
                // Any exception in the files or registry loops ends the loop at that row without a
                // message. Rows added up to that point stay in loReturnTable, and the labelling
                // pass still runs.
                try
                {


                    #region handle files

                    // Prefix test on the lower-cased type, so a type such as "Files" or one with
                    // extra text after "files" takes this branch.
                    if (lsType.ToLower().StartsWith("files"))
                    {


                        // lsSection is inserted into the filter as given, so it must not contain
                        // an apostrophe.
                        DataRow[] rows = loFileTable.Select("shelper_section='" + lsSection + "' and shelper_valid='true'");
                        for (int i = 0; i < rows.Length; i++)
                        {
                            DataRow rowItem = rows[i];

                            // Sections are compared in lower case here, so "SystemShortcut" and
                            // "systemshortcut" take the same branch.
                            switch (lsSection.ToLower())
                            {
                                case "systemshortcut":
                                case "usershortcut":
                                    #region systemshortcut, usershortcut


                                    // The shortcut's file name without its extension becomes the
                                    // entry; for example "Editor.lnk" gives "Editor". These two
                                    // sections do not check for duplicates, so every shortcut adds
                                    // a row.
                                    ls_data += Path.GetFileNameWithoutExtension(rowItem["name"].ToString()) + "<br />";

                                    DataRow newRow = loReturnTable.NewRow();
                                    newRow["sectiontype"] = lsSection;
                                    newRow["name"] = Path.GetFileNameWithoutExtension(rowItem["name"].ToString());
                                    // Shortcut rows get 0 in size, where the other file sections
                                    // copy the source size.
                                    newRow["size"] = 0;
                                    // Reading a column the file table lacks throws; catching it
                                    // lets a shortcut row without a target path still be added,
                                    // with tag0 left unset.
                                    try
                                    {
                                        newRow["tag0"] = rowItem["sc_TargetPath"].ToString();
                                    }
                                    catch { }
                                    loReturnTable.Rows.Add(newRow);
                                    break;
                                #endregion

                                case "userslocalappdata":
                                    #region userslocalappdata

                                    string ls_level1 = "";

                                    try
                                    {
                                        // Keeps the first two path segments as the group. For
                                        // example "Vendor\App\cache\x.dat" gives "Vendor\App". A
                                        // path without a backslash makes index 1 throw, the label
                                        // stays "", and the row is skipped.
                                        ls_level1 = rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[0] + "\\" + rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[1];
                                    }
                                    catch { }

                                    // only unique values
                                    if ((ls_level1 != "") && (loReturnTable.Select("name='" + ls_level1.Replace("'", "''") + "' and sectiontype='" + lsSection + "'").Length == 0))
                                    {
                                        DataRow newRow11 = loReturnTable.NewRow();
                                        newRow11["sectiontype"] = lsSection;
                                        newRow11["name"] = ls_level1;
                                        try
                                        {
                                            // Only the first file of a group sets its size; later
                                            // files of the same group add nothing to that row. A
                                            // size that cannot be converted leaves the column
                                            // unset.
                                            newRow11["size"] = Convert.ToInt64(rowItem["size"].ToString());
                                        }
                                        catch { }
                                        loReturnTable.Rows.Add(newRow11);
                                    }
                                    break;
                                #endregion

                                case "other":
                                    #region other 
                                    string ls_level2 = "";

                                    try
                                    {
                                        // Uses three segments when the third has no dot, which
                                        // treats a dotted segment as a file name. For example
                                        // "A\B\C\file.txt" gives "A\B\C", while "A\B\file.txt"
                                        // gives nothing here.
                                        if (rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[2].Contains(".") == false)
                                        {
                                            ls_level2 = rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[0] + "\\" + rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[1] + "\\" + rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[2];
                                        }
                                    }
                                    catch { }

                                    try
                                    {
                                        // A fourth segment without a dot replaces the
                                        // three-segment label. "A\B\C\D\f.txt" ends as "A\B\C\D".
                                        // A path with fewer than four segments throws, which keeps
                                        // the earlier result.
                                        if (rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[3].Contains(".") == false)
                                        {
                                            ls_level2 = rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[0] + "\\" + rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[1] + "\\" + rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[2] + "\\" + rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[3];
                                        }
                                    }
                                    catch { }


                                    // The row is skipped when neither depth gave a label, or when
                                    // the section already has that label.
                                    if ((ls_level2 != "") && (loReturnTable.Select("name='" + ls_level2.Replace("'", "''") + "' and sectiontype='" + lsSection + "'").Length == 0))
                                    {
                                        DataRow newRow22 = loReturnTable.NewRow();
                                        newRow22["sectiontype"] = lsSection;
                                        newRow22["name"] = ls_level2;
                                        try
                                        {
                                            newRow22["size"] = Convert.ToInt64(rowItem["size"].ToString());
                                        }
                                        catch { }
                                        loReturnTable.Rows.Add(newRow22);

                                    }

                                    break;
                                #endregion

                                // These four sections use the same three-or-four-segment grouping
                                // as "other": a deeper dot-free segment replaces the shorter
                                // label, and an index past the end is ignored.
                                case "programfiles":
                                case "programdata":
                                case "commonfiles":
                                case "usersmain":
                                    #region two levels 
                                    string ls_leveltwo2 = "";

                                    try
                                    {
                                        if (rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[2].Contains(".") == false)
                                        {
                                            ls_leveltwo2 = rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[0] + "\\" + rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[1] + "\\" + rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[2];
                                        }
                                    }
                                    catch { }

                                    try
                                    {
                                        if (rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[3].Contains(".") == false)
                                        {
                                            ls_leveltwo2 = rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[0] + "\\" + rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[1] + "\\" + rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[2] + "\\" + rowItem["shelper_path"].ToString().Split(Convert.ToChar("\\"))[3];
                                        }
                                    }
                                    catch { }


                                    // Only the first file of each new label adds a row and sets
                                    // its size; a path too short for either depth adds nothing.
                                    if ((ls_leveltwo2 != "") && (loReturnTable.Select("name='" + ls_leveltwo2.Replace("'", "''") + "' and sectiontype='" + lsSection + "'").Length == 0))
                                    {
                                        DataRow newRow2020 = loReturnTable.NewRow();
                                        newRow2020["sectiontype"] = lsSection;
                                        newRow2020["name"] = ls_leveltwo2;
                                        try
                                        {
                                            newRow2020["size"] = Convert.ToInt64(rowItem["size"].ToString());
                                        }
                                        catch { }
                                        loReturnTable.Rows.Add(newRow2020);

                                    }

                                    break;
                                #endregion

                                case "windowsmain":
                                case "windowssyswow64":
                                case "windowssystem32":
                                case "windowsapppatch":
                                case "driversetc":
                                    #region windows

                                    // Here the full relative path is the entry, so each distinct
                                    // file gets its own row, and a path already in the section is
                                    // skipped.
                                    if (loReturnTable.Select("name='" + rowItem["shelper_path"].ToString().Replace("'", "''") + "' and sectiontype='" + lsSection + "'").Length == 0)
                                    {
                                        DataRow newRow3 = loReturnTable.NewRow();
                                        newRow3["sectiontype"] = lsSection;
                                        newRow3["name"] = rowItem["shelper_path"].ToString();
                                        try
                                        {
                                            newRow3["size"] = Convert.ToInt64(rowItem["size"].ToString());
                                        }
                                        catch { }
                                        loReturnTable.Rows.Add(newRow3);
                                    }



                                    break;
                                #endregion

                                case "fonts":
                                    #region fonts

                                    // Fonts are listed by file name alone, for example
                                    // "folder\sample.ttf" gives "sample.ttf". The same file name
                                    // under two paths therefore gives one row, and the labelling
                                    // pass looks this name up among registry values.
                                    if (loReturnTable.Select("name='" + Path.GetFileName(rowItem["shelper_path"].ToString()).Replace("'", "''") + "' and sectiontype='" + lsSection + "'").Length == 0)
                                    {
                                        DataRow newRow3 = loReturnTable.NewRow();
                                        newRow3["sectiontype"] = lsSection;
                                        newRow3["name"] = Path.GetFileName(rowItem["shelper_path"].ToString());
                                        try
                                        {
                                            newRow3["size"] = Convert.ToInt64(rowItem["size"].ToString());
                                        }
                                        catch { }
                                        loReturnTable.Rows.Add(newRow3);
                                    }
                                    break;
                                #endregion

                                case "drivers":
                                    #region drivers

                                    // Only .inf files inside the driver store's file repository
                                    // become rows, and the test ignores case. Other driver files
                                    // are only counted and summed below.
                                    if (
                                        (rowItem["shelper_path"].ToString().ToLower().Contains("\\driverstore\\filerepository\\")) &&
                                        (rowItem["shelper_path"].ToString().ToLower().EndsWith(".inf"))
                                        )
                                    {
                                        #region inf
                                        if (loReturnTable.Select("name='" + Path.GetFileName(rowItem["shelper_path"].ToString()).Replace("'", "''") + "' and sectiontype='" + lsSection + "'").Length == 0)
                                        {
                                            DataRow newRow4 = loReturnTable.NewRow();
                                            newRow4["sectiontype"] = lsSection;
                                            newRow4["name"] = Path.GetFileName(rowItem["shelper_path"].ToString());
                                            try
                                            {
                                                newRow4["size"] = Convert.ToInt64(rowItem["size"].ToString());
                                            }
                                            catch { }
                                            loReturnTable.Rows.Add(newRow4);
                                        }
                                        #endregion
                                    }
                                    #endregion
                                    break;

                            }

                            // Reached for every selected file row in every section. A size that
                            // cannot be converted throws to the outer catch, which stops the
                            // remaining rows.
                            ln_size += Convert.ToInt64(rowItem["size"]);
                            ln_count++;

                        }

                    }
                    #endregion

                    #region handle registry

                    if (lsType.ToLower().StartsWith("registry"))
                    {
                        // Registry sections are selected the same way as file sections: rows
                        // flagged valid whose shelper_section equals lsSection.
                        DataRow[] rows = loRegistryTable.Select("shelper_section='" + lsSection + "' and shelper_valid='true'");
                        for (int i = 0; i < rows.Length; i++)
                        {
                            DataRow rowItem = rows[i];

                            switch (lsSection.ToLower())
                            {
                                case "hkcumain":
                                case "hklmsoftware":
                                case "hklmwindows":
                                    #region levels 3,4,5, 6,7
                                    string ls_labelshort = "";

                                    // The four tries run in turn, and each one that has enough
                                    // segments replaces the last. The label is thus the first five
                                    // key segments, or the whole key if it is shorter.
                                    // "A\B\C\D\E\F" gives "A\B\C\D\E", and "A\B\C" gives "A\B\C".
                                    try
                                    {
                                        ls_labelshort = rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[0] + "\\" + rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[1];
                                    }
                                    catch { }

                                    try
                                    {
                                        ls_labelshort = rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[0] + "\\" + rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[1] + "\\" + rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[2];
                                    }
                                    catch { }

                                    try
                                    {
                                        ls_labelshort = rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[0] + "\\" + rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[1] + "\\" + rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[2] + "\\" + rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[3];
                                    }
                                    catch { }

                                    try
                                    {
                                        ls_labelshort = rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[0] + "\\" + rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[1] + "\\" + rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[2] + "\\" + rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[3] + "\\" + rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[4];
                                    }
                                    catch { }

                                    // A key with a single segment makes the first try throw, which
                                    // leaves the label empty, so no row is added.
                                    if ((ls_labelshort != "") && (loReturnTable.Select("name='" + ls_labelshort.Replace("'", "''") + "' and sectiontype='" + lsSection + "'").Length == 0))
                                    {
                                        DataRow newRow_ = loReturnTable.NewRow();
                                        newRow_["sectiontype"] = lsSection;
                                        newRow_["name"] = ls_labelshort;
                                        newRow_["size"] = -1;
                                        newRow_["tag0"] = rowItem["shelper_key"].ToString();
                                        newRow_["tag1"] = rowItem["shelper_name"].ToString();
                                        newRow_["tag2"] = rowItem["shelper_value"].ToString();
                                        loReturnTable.Rows.Add(newRow_);

                                    }
                                    break;
                                #endregion

                                case "hkcrextension":
                                    #region 
                                    string ls_extension = "";

                                    // A key under a \wow6432node\ branch has one extra segment, so
                                    // the extension moves from index 3 to 4. For example
                                    // HKEY_LOCAL_MACHINE\SOFTWARE\Classes\.txt gives ".txt" at
                                    // index 3.
                                    if (rowItem["shelper_key"].ToString().ToLower().Contains("\\wow6432node\\"))
                                    {
                                        try
                                        {
                                            ls_extension = rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[4];
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            ls_extension = rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[3];
                                        }
                                        catch { }
                                    }



                                    // Only segments that start with a dot are kept. They are
                                    // lower-cased, so ".TXT" and ".txt" give one row.
                                    if (ls_extension.StartsWith(".") && (loReturnTable.Select("name='" + ls_extension.ToLower().Replace("'", "''") + "' and sectiontype='" + lsSection + "'").Length == 0))
                                    {
                                        DataRow newRow_ = loReturnTable.NewRow();
                                        newRow_["sectiontype"] = lsSection;
                                        newRow_["name"] = ls_extension.ToLower();
                                        newRow_["size"] = -1;
                                        newRow_["tag0"] = rowItem["shelper_key"].ToString();
                                        newRow_["tag1"] = rowItem["shelper_name"].ToString();
                                        newRow_["tag2"] = rowItem["shelper_value"].ToString();
                                        loReturnTable.Rows.Add(newRow_);

                                    }
                                    break;
                                #endregion

                                case "hkcrprogid":
                                    #region

                                    string ls_progid = "";
                                    if (rowItem["shelper_key"].ToString().ToLower().Contains("\\wow6432node\\"))
                                    {
                                        try
                                        {
                                            ls_progid = rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[4];
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            ls_progid = rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[3];
                                        }
                                        catch { }
                                    }
                                    
                                    // Unlike the other registry cases, this one does not test for
                                    // an empty ProgID. A key too short for the index can therefore
                                    // add a single row with an empty name to the section.
                                    if (loReturnTable.Select("name='" + ls_progid.ToLower().Replace("'", "''") + "' and sectiontype='" + lsSection + "'").Length == 0)
                                    {
                                        DataRow newRow_ = loReturnTable.NewRow();
                                        newRow_["sectiontype"] = lsSection;
                                        newRow_["name"] = ls_progid.ToLower();
                                        newRow_["size"] = -1;
                                        newRow_["tag0"] = rowItem["shelper_key"].ToString();
                                        newRow_["tag1"] = rowItem["shelper_name"].ToString();
                                        newRow_["tag2"] = rowItem["shelper_value"].ToString();
                                        loReturnTable.Rows.Add(newRow_);

                                    }
                                    break;
                                #endregion

                                case "hklmodbc":
                                case "hkcrtypelib":
                                case "hkcrinterface":
                                case "hkcrrecord":
                                case "systempath":
                                case "hkcrapplications":
                                case "hkcrappid":
                                case "hkcrclsid":
                                case "systemservices":
                                    #region level 5
                                    string ls_label5 = "";
                                    // Takes the segment at index 4, or 5 under a wow6432node
                                    // branch. For example
                                    // HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\Svc\Parameters
                                    // gives "Svc", and every value below that key falls into the
                                    // same row.
                                    if (rowItem["shelper_key"].ToString().ToLower().Contains("\\wow6432node\\"))
                                    {
                                        try
                                        {
                                            ls_label5 = rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[5];
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            ls_label5 = rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[4];
                                        }
                                        catch { }
                                    }

                                    if (ls_label5 != "")
                                    {

                                        bool lb_get = true;

                                        // The two ODBC list keys sit at the same depth as driver
                                        // and source entries; they are excluded so that only named
                                        // entries appear.
                                        if (ls_label5.ToLower() == "odbc data sources") { lb_get = false; }
                                        if (ls_label5.ToLower() == "odbc drivers") { lb_get = false; }

                                        // The name is lower-cased before the duplicate test and
                                        // storage, so entries that differ only in case merge into
                                        // one row.
                                        if (lb_get && (loReturnTable.Select("name='" + ls_label5.ToLower().Replace("'", "''") + "' and sectiontype='" + lsSection + "'").Length == 0))
                                        {
                                            DataRow newRow_ = loReturnTable.NewRow();
                                            newRow_["sectiontype"] = lsSection;
                                            newRow_["name"] = ls_label5.ToLower();
                                            newRow_["size"] = -1;
                                            newRow_["tag0"] = rowItem["shelper_key"].ToString();
                                            newRow_["tag1"] = rowItem["shelper_name"].ToString();
                                            newRow_["tag2"] = rowItem["shelper_value"].ToString();
                                            loReturnTable.Rows.Add(newRow_);

                                        }
                                    }
                                    break;
                                #endregion

                                case "hkcrprotocols":
                                    #region level 6
                                    string ls_label6 = "";
                                    // Takes the segment at index 5, or 6 under a wow6432node
                                    // branch; a shorter key leaves the label empty, and the row is
                                    // skipped.
                                    if (rowItem["shelper_key"].ToString().ToLower().Contains("\\wow6432node\\"))
                                    {
                                        try
                                        {
                                            ls_label6 = rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[6];
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            ls_label6 = rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[5];
                                        }
                                        catch { }
                                    }

                                    if ((ls_label6 != "") && (loReturnTable.Select("name='" + ls_label6.ToLower().Replace("'", "''") + "' and sectiontype='" + lsSection + "'").Length == 0))
                                    {
                                        DataRow newRow_ = loReturnTable.NewRow();
                                        newRow_["sectiontype"] = lsSection;
                                        newRow_["name"] = ls_label6.ToLower();
                                        newRow_["size"] = -1;
                                        newRow_["tag0"] = rowItem["shelper_key"].ToString();
                                        newRow_["tag1"] = rowItem["shelper_name"].ToString();
                                        newRow_["tag2"] = rowItem["shelper_value"].ToString();
                                        loReturnTable.Rows.Add(newRow_);

                                    }
                                    break;
                                #endregion

                                case "hkcrmime":
                                case "hklmapppaths":
                                case "hklmactivesetup":
                                    #region level 7
                                    string ls_label7 = "";
                                    // These sections group one level deeper, at index 6 or 7 under
                                    // wow6432node, and lower-case the result like the other
                                    // registry cases.
                                    if (rowItem["shelper_key"].ToString().ToLower().Contains("\\wow6432node\\"))
                                    {
                                        try
                                        {
                                            ls_label7 = rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[7];
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            ls_label7 = rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[6];
                                        }
                                        catch { }
                                    }

                                    if ((ls_label7 != "") && (loReturnTable.Select("name='" + ls_label7.ToLower().Replace("'", "''") + "' and sectiontype='" + lsSection + "'").Length == 0))
                                    {
                                        DataRow newRow_ = loReturnTable.NewRow();
                                        newRow_["sectiontype"] = lsSection;
                                        newRow_["name"] = ls_label7.ToLower();
                                        newRow_["size"] = -1;
                                        newRow_["tag0"] = rowItem["shelper_key"].ToString();
                                        newRow_["tag1"] = rowItem["shelper_name"].ToString();
                                        newRow_["tag2"] = rowItem["shelper_value"].ToString();
                                        loReturnTable.Rows.Add(newRow_);

                                    }
                                    break;
                                #endregion

                                case "hkcuuninstall":
                                case "hklmuninstall":
                                #region uninstall
                                string ls_label7To8 = "";
                                    if (rowItem["shelper_key"].ToString().ToLower().Contains("\\wow6432node\\"))
                                    {
                                        try
                                        {
                                            ls_label7To8 = rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[7];
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            ls_label7To8 = rowItem["shelper_key"].ToString().Split(Convert.ToChar("\\"))[6];
                                        }
                                        catch { }
                                    }

                                    // Uses the same index as the level 7 cases. The duplicate test
                                    // lower-cases the name but the stored name keeps its case, so
                                    // the first casing seen is the one shown. For example
                                    // HKEY_CURRENT_USER\A\B\C\D\Uninstall\App gives "App".
                                    if ((ls_label7To8 != "") && (loReturnTable.Select("name='" + ls_label7To8.ToLower().Replace("'", "''") + "' and sectiontype='" + lsSection + "'").Length == 0))
                                    {
                                        DataRow newRow_ = loReturnTable.NewRow();
                                        newRow_["sectiontype"] = lsSection;
                                        newRow_["name"] = ls_label7To8;
                                        newRow_["size"] = -1;
                                        newRow_["tag0"] = rowItem["shelper_key"].ToString();
                                        newRow_["tag1"] = rowItem["shelper_name"].ToString();
                                        newRow_["tag2"] = rowItem["shelper_value"].ToString();
                                        loReturnTable.Rows.Add(newRow_);

                                    }
                                    break;
                                #endregion
                            }

                            // Counts every selected registry row, including those that added no
                            // output row.
                            ln_count++;

                        }

                    }
                    #endregion

                }
                catch
                {
                }


                ln_count.ToString();
                
                if (lsType.ToLower().StartsWith("files"))
                {
                    string.Concat(ln_count.ToString(), " (", clsString.GetSizeAsString(ln_size), ")");
                }


            }

            // Runs after both branches and walks every row of loReturnTable, whatever its
            // sectiontype. Each row's tag0 (the source key) is used to look up a display label in
            // the registry table. Rows whose tag0 has no match keep their label unchanged.
            switch (lsSection.ToLower())
            {
                case "prereqs":
                    foreach (DataRow row in loReturnTable.Rows)
                    {
                    }

                    break;
                case "hkcuuninstall":
                case "hklmuninstall":
                    foreach (DataRow row in loReturnTable.Rows)
                    {
                        // Finds the UninstallString value stored under the same key as the row;
                        // the key's apostrophes are doubled for the filter.
                        DataRow[] rows=loRegistryTable.Select("shelper_key='" + row["tag0"].ToString().Replace("'", "''") + "' and shelper_name='UninstallString'");
                        for (int i = 0; i < rows.Length; i++)
                        {
                            // An uninstall command that mentions msiexec marks the entry as "msi";
                            // any other command marks it as "setup". When several values match,
                            // the last one decides.
                            if (rows[i]["shelper_value"].ToString().ToLower().Contains("msiexec"))
                            {
                                try
                                {
                                    row["label"] = "msi";
                                }
                                catch {
                                }
                            }
                            else
                            {
                                // This assignment is outside a try, so a table without a label
                                // column throws here and the exception reaches the caller.
                                row["label"] = "setup";
                            }
                        }
                    }

                    break;

                case "hkcrextension":
                    foreach (DataRow row in loReturnTable.Rows)
                    {
                        // "@" is the value name used for the key's default value. That value, such
                        // as the ProgID the extension points to, becomes the label.
                        DataRow[] rows=loRegistryTable.Select("shelper_key='" + row["tag0"].ToString().Replace("'", "''") + "' and shelper_name='@'");
                        for (int i = 0; i < rows.Length; i++)
                        {
                            DataRow rowLabel = rows[i];
                            row["label"] = rowLabel["shelper_value"].ToString();
                        }
                    }

                    break;

                case "systemservices":
                    foreach (DataRow row in loReturnTable.Rows)
                    {
                        // Select ignores case by default, so "displayname" also matches value
                        // names stored as "DisplayName".
                        DataRow[] rows = loRegistryTable.Select("shelper_key='" + row["tag0"].ToString().Replace("'", "''") + "' and shelper_name='displayname'");
                        for (int i = 0; i < rows.Length; i++)
                        {
                            DataRow rowLabel = rows[i];
                            row["label"] = rowLabel["shelper_value"].ToString();
                        }
                    }

                    break;

                case "systempath":
                    foreach (DataRow row in loReturnTable.Rows)
                    {
                        // Uses the value named "path" under the row's key as its label; when the
                        // key holds more than one such row, the last one wins.
                        DataRow[] rows=loRegistryTable.Select("shelper_key='" + row["tag0"].ToString().Replace("'", "''") + "' and shelper_name='path'");
                        for (int i = 0; i < rows.Length; i++)
                        {
                            DataRow rowLabel = rows[i];
                            row["label"] = rowLabel["shelper_value"].ToString();
                        }
                    }

                    break;

                case "hkcrprotocols":
                    foreach (DataRow row in loReturnTable.Rows)
                    {
                        // Looks at every value under the row's key, with no filter on the value
                        // name.
                        DataRow[] rows=loRegistryTable.Select("shelper_key='" + row["tag0"].ToString().Replace("'", "''") + "'");
                        for (int i = 0; i < rows.Length; i++)
                        {
                            DataRow rowLabel = rows[i];
                            // Empty values are skipped, so the last non-empty value under the key
                            // becomes the label.
                            if (rowLabel["shelper_value"].ToString() != "")
                            {
                                row["label"] = rowLabel["shelper_value"].ToString();
                            }
                        }
                    }

                    break;

                case "fonts":

                    foreach (DataRow row in loReturnTable.Rows)
                    {
                        try
                        {
                            // Fonts are matched the other way round: the file name must equal a
                            // registry value, and the value's name becomes the label. An error
                            // here skips only that row.
                            DataRow[] rows=loRegistryTable.Select("shelper_value='" + row["name"].ToString().Replace("'", "''") + "'");
                            for (int i = 0; i < rows.Length; i++)
                            {
                                DataRow rowLabel = rows[i];
                                // A match with an empty value name leaves the label unchanged;
                                // among several matches the last named one wins.
                                if (rowLabel["shelper_name"].ToString() != "")
                                {
                                    row["label"] = rowLabel["shelper_name"].ToString();
                                }
                            }
                        }
                        catch { }
                    }

                    break;

            }
        }
    }
}
