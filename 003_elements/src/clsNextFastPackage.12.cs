/*
 * Works out which known software family an uploaded installer belongs to, and prepares the files
 * that go into the final package folders. DetectSolutionFile first tries a direct upgrade-code
 * lookup in the family metadata. If that fails, it walks every family, builds a per-family table
 * of matched detection rules, and falls back to uninstall-key and extracted-executable-name
 * checks. The copy methods move uploaded, setup-archive, external and generated text files into
 * FinalZipPath or the final folder. They log each step through writeToLogFile and swallow most I/O
 * errors. The static helpers read a PE header's machine type and URL-decode file and folder names
 * in an extracted tree.
 */
using System;
using System.Data;
using System.IO;
using Ionic.Zip;
using ZetaLongPaths;

namespace elements
{
    public partial class clsNextFastPackage
    {
        /// <summary>
        /// Returns the id of the matching family, or "" when none matches. An upgrade-code hit in
        /// the family metadata short-circuits the whole rule scan. Otherwise each family's
        /// detection rules are scored against the installer's metadata, source file name and file
        /// lists, with further fallbacks for families that no rule matched. The result depends on
        /// instance state as well as the arguments: NextFastPackageTypeAsString, SelectedSubType,
        /// UninstallKey and ExtractedPath.
        /// </summary>
        public string DetectSolutionFile(DataTable loDetectionTable, DataTable loFamilyTable, DataTable loRequiredFilesTable, DataTable loFamilyMetaTable, string lsSourceFile, string lsProductName, string lsManufacturer, string lsReleaseVersion, string lsCopyright, string lsSignature, string lsDescription, string lsUpgradeCode, DataTable loUploadedFiles, DataTable loExtractedFiles)
        {
            // These log lines only record the inputs and the current object state; none of them
            // affects which family is chosen.
            writeToLogFile("detectsolutionfile: :" + lsProductName);
            writeToLogFile("detectsolutionfile: copyright is " + lsCopyright);
            writeToLogFile("detectsolutionfile: description is " + lsDescription);
            writeToLogFile("detectsolutionfile: signature is " + lsSignature);
            writeToLogFile("detectsolutionfile: upgradecode is " + lsUpgradeCode);
            writeToLogFile("detectsolutionfile: uninstallkey is " + UninstallKey);
            writeToLogFile("detectsolutionfile: type is " + SelectedSubType);
            writeToLogFile("detectsolutionfile: nextfastpackagetype is " + NextFastPackageTypeAsString);
            writeToLogFile("detectsolutionfile: uploadtype is " + UploadTypeAsString);
            writeToLogFile("detectsolutionfile: now subtype is " + SelectedSubType);

            // Both file tables are read here without a null check, so null tables throw before any
            // matching starts.
            writeToLogFile("uploaded files: " + loUploadedFiles.Rows.Count);
            writeToLogFile("extracted files: " + loExtractedFiles.Rows.Count);

            string lsFamilyID = "";
            writeToLogFile("Looking into " + loFamilyTable.Rows.Count + " possible solutions.");
            writeToLogFile("Familymeta table has " + loFamilyMetaTable.Rows.Count + " items");
            // Holds the rules that matched for the family currently being scanned. Rows are added
            // only when their familyid is non-empty, and the table is cleared at the start of
            // every family.
            DataTable loRuleTable = new DataTable();
            loRuleTable.Columns.Add("ruleid");
            loRuleTable.Columns.Add("rule");
            loRuleTable.Columns.Add("familyid");
            // Upgrade-code shortcut: a metadata row named upgradecode whose value equals the code
            // identifies the family directly. The single quotes are doubled so the code is a valid
            // DataTable.Select literal.
            if (lsUpgradeCode != "")
            {
                try
                {
                    // If several families list the same upgrade code, the last row returned wins.
                    // An expression error is swallowed and leaves lsFamilyID empty, so the rule
                    // scan below runs instead.
                    foreach (DataRow loFamilyMetaRow in loFamilyMetaTable.Select("name='upgradecode' and value='" + lsUpgradeCode.Replace("'", "''") + "'"))
                    {
                        lsFamilyID = loFamilyMetaRow["familyid"].ToString();
                    }
                }
                catch
                {
                }
            }
            // The rule scan runs only when the upgrade-code shortcut found nothing.
            if (lsFamilyID == "")
            {
                int lnItemProcessed = 0;

                bool foundSignature = false;
                foreach (DataRow loFamilyRow in loFamilyTable.Rows)
                {
                    // foundSignature is checked at the top of the next iteration, so the family
                    // whose signature matched still finishes its rules and result selection before
                    // the scan stops.
                    if (foundSignature)
                    {
                        break;
                    }

                    // Clearing per family keeps one family's matched rules from counting towards
                    // the next family.
                    loRuleTable.Rows.Clear();
                    lnItemProcessed++;

                    // Each detection row of this family becomes one candidate rule row, evaluated
                    // according to its field column.
                    foreach (DataRow loRow in loDetectionTable.Select("familyid='" + loFamilyRow["id"].ToString() + "'"))
                    {
                        DataRow loNewRow = loRuleTable.NewRow();
                        loNewRow["ruleid"] = loRow["id"].ToString();
                        // An empty familyid means "rule not matched"; only rows whose familyid was
                        // filled in are kept, at the Add below.
                        loNewRow["familyid"] = "";
                        // Percent signs are removed for the substring tests, so a pattern of
                        // "%setup.exe" is compared as "setup.exe". The fileexists LIKE queries
                        // further down use the raw pattern and keep the wildcards.
                        string lcPattern = loRow["pattern"].ToString().Replace("%", "");
                        switch (NextFastPackageTypeAsString)
                        {
                            // macos installer
                            case "macos":
                                // macOS rules only match on the macossourcefile field, as a
                                // case-insensitive substring of the source file name; other fields
                                // leave the row unmatched.
                                if (lcPattern != "")
                                {
                                    try
                                    {
                                        loNewRow["rule"] = loRow["field"].ToString().ToLower();
                                        if (loRow["field"].ToString().ToLower() == "macossourcefile")
                                        {
                                            if (lsSourceFile.ToLower().Contains(lcPattern.ToLower()))
                                            {
                                                loNewRow["familyid"] = loFamilyRow["id"].ToString();
                                            }
                                        }

                                    }
                                    catch
                                    {
                                    }
                                }

                                break;

                            //virtual packages
                            case "nothing":
                                // Virtual packages ignore the rule's pattern. Each extracted file
                                // name is looked up as a virtualextractedmainfile value in the
                                // family metadata, and the familyid copied from there may belong
                                // to a different family than the one being scanned. A later
                                // extracted file that also matches overwrites the earlier id.
                                foreach (DataRow loRow3 in loExtractedFiles.Rows)
                                {
                                    try
                                    {

                                        foreach (DataRow loRow2 in loFamilyMetaTable.Select("[name]='virtualextractedmainfile' and value='" + Path.GetFileName(loRow3["file"].ToString()).Replace("'", "''") + "'"))
                                        {
                                            if (loRow2["value"].ToString() != "")
                                            {
                                                loNewRow["familyid"] = loRow2["familyid"].ToString();
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }

                                break;
                            // Every other package type is split into MSI families, tested only
                            // against .msi sources, and all other families, treated as exe
                            // installers.
                            default:
                                if (lcPattern != "")
                                {


                                    // check for msi packages
                                    if (loFamilyRow["type"].ToString().ToLower() == "msi")
                                    {

                                        // An MSI family can only match an .msi source; for any
                                        // other source every rule of that family stays unmatched.
                                        if (lsSourceFile.ToLower().EndsWith(".msi"))
                                        {
                                            loNewRow["rule"] = loRow["field"].ToString().ToLower();
                                            switch (loRow["field"].ToString().ToLower())
                                            {
                                                // A case-insensitive substring match: pattern "acme"
                                                // matches product name "Acme Tools 5". The id is set
                                                // first and then cleared when the text does not
                                                // contain the pattern.
                                                case "productname":
                                                    loNewRow["familyid"] = loFamilyRow["id"].ToString();
                                                    if (!lsProductName.ToLower().Contains(lcPattern.ToLower()))
                                                    {
                                                        loNewRow["familyid"] = "";
                                                    }

                                                    break;
                                                case "manufacturer":
                                                    loNewRow["familyid"] = loFamilyRow["id"].ToString();
                                                    if (!lsManufacturer.ToLower().Contains(lcPattern.ToLower()))
                                                    {
                                                        loNewRow["familyid"] = "";
                                                    }

                                                    break;
                                                case "copyright":
                                                    // ignore for msi files
                                                    loNewRow["familyid"] = "";
                                                    break;
                                                case "sourcefile":
                                                    writeToLogFile("comparing sourcefile (msi): " + lsSourceFile + " containts " + lcPattern);
                                                    // Prefixing a backslash lets a pattern anchor at the
                                                    // start of a bare name. For source "setup_v2.msi"
                                                    // and pattern "\setup", the string "\setup_v2.msi"
                                                    // contains "\setup", while "mysetup.msi" would not
                                                    // match.
                                                    if (("\\" + lsSourceFile.ToLower()).Contains(lcPattern.ToLower()))
                                                    {
                                                        loNewRow["familyid"] = loFamilyRow["id"].ToString();
                                                    }

                                                    break;
                                                // An MSI fileexists rule can match in two ways:
                                                // through the family's required files among the
                                                // extracted files, or through the pattern's file
                                                // name among the uploaded files. Either one sets the
                                                // family id.
                                                case "fileexists":
                                                    writeToLogFile("comparing fileexists: " + lcPattern);

                                                    loNewRow["familyid"] = "";
                                                    // This column dump only writes to the log.
                                                    foreach (DataColumn loCol in loRequiredFilesTable.Columns)
                                                    {
                                                        writeToLogFile("RequiredFilesTable " + loCol.ColumnName);
                                                    }

                                                    // check for the files
                                                    try
                                                    {
                                                        writeToLogFile("extracted files has " + loExtractedFiles.Rows.Count);
                                                        // The rule matches when any one of the family's
                                                        // required files appears among the extracted files.
                                                        // File names are compared case-insensitively with
                                                        // directory parts dropped, so "bin\App.dll" matches
                                                        // "C:\x\app.dll".
                                                        if (loExtractedFiles.Rows.Count > 0)
                                                        {
                                                            foreach (DataRow irow in loRequiredFilesTable.Select("familyid='" + loFamilyRow["id"].ToString() + "'"))
                                                            {
                                                                writeToLogFile("extracted files are " + Path.GetFileName(irow["filename"].ToString().ToLower()));
                                                                // make sure those files exist in virtual extracted table
                                                                try
                                                                {
                                                                    foreach (DataRow jrow in loExtractedFiles.Rows)
                                                                    {
                                                                        writeToLogFile("checking filename " + jrow["file"].ToString());
                                                                        if (Path.GetFileName(irow["filename"].ToString()).ToLower() == Path.GetFileName(jrow["file"].ToString()).ToLower())
                                                                        {
                                                                            writeToLogFile("found filename " + jrow["file"].ToString());
                                                                            loNewRow["familyid"] = loFamilyRow["id"].ToString();

                                                                        }
                                                                    }

                                                                }
                                                                catch
                                                                {
                                                                }

                                                                writeToLogFile("comparing extracted [" + irow["filename"].ToString() + "] to [" + loRow["pattern"].ToString());
                                                            }
                                                        }
                                                    }
                                                    catch
                                                    {
                                                    }

                                                    writeToLogFile("uploadedFiles files has " + loUploadedFiles.Rows.Count);
                                                    foreach (DataColumn loCol in loUploadedFiles.Columns)
                                                    {
                                                        writeToLogFile("UploadedFiles " + loCol.ColumnName);
                                                    }

                                                    // Second source: the uploaded file list, checked
                                                    // independently of the extracted-file result above.
                                                    if (loUploadedFiles.Rows.Count > 0)
                                                    {
                                                        bool foundAll = true;
                                                        bool foundOne = false;
                                                        foreach (DataRow irow in loUploadedFiles.Rows)
                                                        {
                                                            writeToLogFile("comparing uploaded [" + Path.GetFileName(irow["file"].ToString()).ToLower() + "] to [" + loRow["pattern"].ToString().ToLower());
                                                            // The whole uploaded file value is compared with
                                                            // only the file-name part of the raw pattern.
                                                            // Pattern "bin\setup.exe" therefore matches an
                                                            // uploaded entry "Setup.exe" but not "x\Setup.exe".
                                                            if (irow["file"].ToString().ToLower() == Path.GetFileName(loRow["pattern"].ToString().ToLower()))
                                                            {
                                                                foundOne = true;
                                                                writeToLogFile("found filename " + irow["file"].ToString());
                                                            }
                                                        }

                                                        // foundAll ends up true exactly when at least one
                                                        // uploaded file matched.
                                                        if (!foundOne)
                                                        {
                                                            foundAll = false;
                                                        }

                                                        if (foundAll)
                                                        {
                                                            loNewRow["familyid"] = loFamilyRow["id"].ToString();
                                                        }

                                                    }


                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Exe installers
                                        loNewRow["rule"] = loRow["field"].ToString().ToLower();

                                        // check with order of precedence
                                        // first signature
                                        if (loRow["field"].ToString().ToLower() == "signature")
                                        {
                                            // Signature rules are evaluated first. An empty
                                            // signature never matches, and a non-empty one must
                                            // contain the pattern, ignoring case.
                                            if (lsSignature != "")
                                            {
                                                loNewRow["familyid"] = loFamilyRow["id"].ToString();

                                                writeToLogFile("signature looking into " + lsSignature.ToLower() + " contains " + lcPattern);
                                                if (!lsSignature.ToLower().Contains(lcPattern.ToLower()))
                                                {
                                                    writeToLogFile("no, not really...");
                                                    loNewRow["familyid"] = "";
                                                }

                                                // A matching signature sets foundSignature, which
                                                // stops the family loop once this family has been
                                                // resolved.
                                                if (loNewRow["familyid"].ToString() != "")
                                                {
                                                    writeToLogFile("ok, found...");
                                                    foundSignature = true;
                                                }
                                            }
                                            else
                                            {
                                                loNewRow["familyid"] = "";
                                            }
                                        }


                                        // only check other stuff if signagure could not be found
                                        if (loNewRow["familyid"].ToString() == "")
                                        {
                                            // second test metadata productname
                                            switch (loRow["field"].ToString().ToLower())
                                            {
                                                // A rule row arrives here with familyid already set
                                                // only when it was a matching signature rule, so
                                                // every non-signature rule of an exe family is
                                                // always evaluated. A non-matching signature rule
                                                // falls to the default branch and stays unmatched.
                                                case "productname":
                                                    loNewRow["familyid"] = loFamilyRow["id"].ToString();
                                                    if (!lsProductName.ToLower().Contains(lcPattern.ToLower()))
                                                    {
                                                        loNewRow["familyid"] = "";
                                                    }

                                                    break;
                                                case "manufacturer":
                                                    loNewRow["familyid"] = loFamilyRow["id"].ToString();
                                                    if (!lsManufacturer.ToLower().Contains(lcPattern.ToLower()))
                                                    {
                                                        loNewRow["familyid"] = "";
                                                    }

                                                    break;
                                                // Same backslash-anchored substring test as in the
                                                // MSI branch.
                                                case "sourcefile":
                                                    writeToLogFile("comparing sourcefile: " + lsSourceFile + " containts " + lcPattern);
                                                    if (("\\" + lsSourceFile.ToLower()).Contains(lcPattern.ToLower()))
                                                    {
                                                        loNewRow["familyid"] = loFamilyRow["id"].ToString();
                                                    }

                                                    break;
                                                case "copyright":
                                                    if (lsCopyright != "")
                                                    {
                                                        loNewRow["familyid"] = loFamilyRow["id"].ToString();
                                                        if (!lsCopyright.ToLower().Contains(lcPattern.ToLower()))
                                                        {
                                                            loNewRow["familyid"] = "";
                                                        }
                                                    }

                                                    break;
                                                // The raw pattern is used as a LIKE expression
                                                // against the uploaded files, so "%setup%" matches
                                                // "mysetup.exe". A pattern that breaks the filter
                                                // expression throws, the exception is swallowed, and
                                                // the rule stays unmatched.
                                                case "fileexists":
                                                    loNewRow["familyid"] = "";
                                                    if (loUploadedFiles.Rows.Count > 0)
                                                    {
                                                        try
                                                        {
                                                            foreach (DataRow irow in loUploadedFiles.Select("[file] like '" + loRow["pattern"].ToString() + "'"))
                                                            {
                                                                loNewRow["familyid"] = loFamilyRow["id"].ToString();
                                                            }
                                                        }
                                                        catch
                                                        {
                                                        }
                                                    }

                                                    // if not found, try to check for all the needed files
                                                    if (loNewRow["familyid"].ToString() == "")
                                                    {
                                                        // Fallback when no uploaded file matched. The same
                                                        // LIKE pattern is tried on the extracted files, and
                                                        // if that also finds nothing, the family's required
                                                        // files are checked against them.
                                                        if (loExtractedFiles.Rows.Count > 0)
                                                        {

                                                            bool foundInExtracted = false;
                                                            try
                                                            {

                                                                foreach (DataRow irow in loExtractedFiles.Select("[file] like '" +
                                                                                                                 loRow["pattern"] +
                                                                                                                 "'"))
                                                                {
                                                                    foundInExtracted = true;
                                                                    loNewRow["familyid"] = loFamilyRow["id"].ToString();
                                                                }
                                                            }
                                                            catch
                                                            {
                                                            }

                                                            if (!foundInExtracted)
                                                            {
                                                                // Any required file whose filename equals an
                                                                // extracted file's file value exactly, as a
                                                                // case-sensitive full-string comparison, counts as
                                                                // found.
                                                                foreach (DataRow jrow in loRequiredFilesTable.Select("familyid='" +
                                                                loFamilyRow[
                                                                             "id"]
                                                                +
                                                                                     "'"))
                                                                {
                                                                    bool foundOne = false;
                                                                    foreach (DataRow krow in loExtractedFiles.Rows)
                                                                    {
                                                                        if (krow["file"].ToString() ==
                                                                            jrow["filename"].ToString())
                                                                        {
                                                                            foundOne = true;
                                                                        }
                                                                    }

                                                                    if (foundOne)
                                                                    {
                                                                        foundInExtracted = true;
                                                                    }
                                                                }

                                                            }


                                                            if (foundInExtracted)
                                                            {
                                                                loNewRow["familyid"] = loFamilyRow["id"].ToString();
                                                            }


                                                        }

                                                    }

                                                    break;

                                                // The description must be non-empty and contain the
                                                // pattern, ignoring case; otherwise the rule stays
                                                // unmatched.
                                                case "description":
                                                    loNewRow["familyid"] = "";
                                                    if (lsDescription != "")
                                                    {
                                                        if (lsDescription.ToLower().Contains(lcPattern.ToLower()))
                                                        {
                                                            loNewRow["familyid"] = loFamilyRow["id"].ToString();
                                                        }
                                                        else
                                                        {
                                                            loNewRow["familyid"] = "";
                                                        }
                                                    }

                                                    break;
                                                default:
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            // Reached only for a signature rule that matched.
                                            writeToLogFile("skipping already found...");
                                        }
                                    }
                                }

                                break;
                        }


                        try
                        {
                            // Only matched rule rows go into the table. An Add failure is
                            // swallowed and simply loses that match.
                            if (loNewRow["familyid"].ToString() != "")
                            {
                                loRuleTable.Rows.Add(loNewRow);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Fallbacks for a family where no rule matched. Because only non-empty rows
                    // are ever added, both conditions here mean the same thing.
                    if (loRuleTable.Select("familyid<>''").Length == 0 || loRuleTable.Rows.Count == 0)
                    {
                        // For macOS, a family matches when its macosproductcode metadata equals
                        // UninstallKey, ignoring case. The break keeps only the first such row.
                        if (SelectedSubType == SelectedSubTypeEnum.macos)
                        {

                            // search for the uninstall key
                            foreach (DataRow loRow in loFamilyMetaTable.Select("name='macosproductcode'"))
                            {
                                if (loRow["value"].ToString() != "")
                                {
                                    // The added row carries only a familyid; its ruleid and rule
                                    // stay empty.
                                    if (loRow["value"].ToString().ToLower() == UninstallKey.ToString().ToLower())
                                    {
                                        DataRow lNewRow = loRuleTable.NewRow();
                                        lNewRow["familyid"] = loRow["familyid"].ToString();
                                        loRuleTable.Rows.Add(lNewRow);
                                        break;
                                    }

                                }

                            }

                        }
                        else
                        {
                            // only if still not recognized, we can look for virtual extracted catches
                            // this could be the case when the main installer is not the first package

                            if (Directory.Exists(ExtractedPath))
                            {
                                // Scans every .exe under ExtractedPath recursively and matches it
                                // by file name against virtualextractedmainfile values. The break
                                // leaves only the inner loop, so several executables can each add
                                // a row. This search does not depend on the current family and is
                                // repeated for every family left unmatched.
                                foreach (ZlpFileInfo loFile in ZlpIOHelper.GetFiles(ExtractedPath, "*.exe",
                                    SearchOption.AllDirectories))
                                {
                                    foreach (DataRow loRow in
                                        loFamilyMetaTable.Select("[name]='virtualextractedmainfile'"))
                                    {
                                        if (loRow["value"].ToString().ToLower() ==
                                            Path.GetFileName(loFile.FullName).ToLower())
                                        {
                                            DataRow lNewRow = loRuleTable.NewRow();
                                            lNewRow["familyid"] = loRow["familyid"].ToString();
                                            loRuleTable.Rows.Add(lNewRow);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // lFinished becomes true as soon as the rule table has any row, since the
                    // table always has three columns. The last matched row therefore decides
                    // lsFamilyID for this family.
                    if (loRuleTable.Select("familyid<>''").Length != 0)
                    {
                        foreach (DataRow loRow in loRuleTable.Select("familyid<>''"))
                        {
                            bool lFinished = false;

                            foreach (DataRow loRow2 in loRuleTable.Rows)
                            {
                                foreach (DataColumn loRow4 in loRuleTable.Columns)
                                {
                                    lFinished = true;
                                }
                            }

                            if (lFinished)
                            {
                                // This runs inside the family loop, so a later family that also
                                // matches replaces an id found for an earlier one. Only a
                                // signature match ends the scan early.
                                lsFamilyID = loRow["familyid"].ToString();
                            }
                        }

                    }

                    // Last fallback, outside macOS: an .exe source whose bare file name equals a
                    // virtualextractedmainfile value selects that family. The break keeps the
                    // first matching metadata row.
                    if (lsFamilyID == "" && SelectedSubType != SelectedSubTypeEnum.macos)
                    {
                        // try using the name of the uploaded file - this only works with virtual packages
                        if (Path.GetFileName(lsSourceFile).ToLower().EndsWith(".exe"))
                        {
                            foreach (DataRow loRow in loFamilyMetaTable.Select("[name]='virtualextractedmainfile'"))
                            {
                                if (loRow["value"].ToString().ToLower() == Path.GetFileName(lsSourceFile).ToLower())
                                {
                                    lsFamilyID = loRow["familyid"].ToString();
                                    try
                                    {
                                        loRow["solution"].ToString();
                                        break;
                                    }
                                    catch
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // found match
            if (lsFamilyID != "")
            {
                // The log only reports whether an id was found; the id itself is the return value.
                writeToLogFile(
                    "Found an existing solution in the global database (" + lsFamilyID + ").");
            }
            else
            {
                writeToLogFile("File is not recognized by the global database.");
            }


            // "" means unrecognized, so callers must test for the empty string rather than null.
            return lsFamilyID;
        }






        /// <summary>
        /// Copies every entry of the archive at csDeliveriesSetupPath, except deploy.xml, flat into
        /// FinalZipPath and overwrites files of the same name. The method does not create
        /// FinalZipPath itself.
        /// </summary>
        public virtual void UpdateDeliveriesSetupFiles()
        {
            writeToLogFile("Adding common package language files", true);
            writeToLogFile("UpdateDeliveriesSetupFiles " + csDeliveriesSetupPath);
            using (ZipFile zip1 = ZipFile.Read(csDeliveriesSetupPath))
            {

                foreach (ZipEntry e in zip1)
                {
                    // The test is a substring match, so any entry whose path contains "deploy.xml"
                    // anywhere is skipped, including something like "cfg/deploy.xml.bak".
                    if (!e.FileName.ToLower().Contains("deploy.xml"))
                    {
                        try
                        {
                            writeToLogFile("adding file " + Path.GetFileName(e.FileName));

                            // Each entry is extracted to memory first. The stream must be rewound
                            // before CopyTo; otherwise the copy starts at the end and writes
                            // nothing.
                            MemoryStream ms = new MemoryStream();

                            e.Extract(ms);
                            ms.Seek(0, SeekOrigin.Begin);


                            try
                            {
                                // Only the entry's file name is used, so entries from different
                                // archive folders that share a name overwrite each other and the
                                // later entry wins. A failed delete is ignored.
                                File.Delete(FinalZipPath + "\\" + Path.GetFileName(e.FileName));
                            }
                            catch
                            {
                            }

                            using (FileStream output =
                                new FileStream(FinalZipPath + "\\" + Path.GetFileName(e.FileName), FileMode.Create,
                                    FileAccess.Write))
                            {
                                ms.CopyTo(output);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Only the msixportable workflow does anything here; every other workflow type returns
        /// without touching any folder.
        /// </summary>
        public virtual void CopyAllFilesFromUploadedToFinal(string lsWorkflowType)
        {
            // MSIX -  put all collected files under vfs\ProgramFilesX64

            if (lsWorkflowType == "msixportable")
            {
                try
                {
                    // The final folder is removed first so that no files from an earlier run
                    // remain beside the new copy. A failure, such as the folder being missing, is
                    // ignored.
                    Directory.Delete(csFinalPath, true);
                }
                catch
                {
                }

                writeToLogFile("workflowtype msixportable simplecopy [" + csUploadedPath + "] [" + csFinalPath +
                               "\\VFS\\ProgramFilesX64]");
                // All uploaded files end up under VFS\ProgramFilesX64 inside the final folder.
                CopyFolderSimple(csUploadedPath, csFinalPath + "\\VFS\\ProgramFilesX64");
            }
        }


        /// <summary>
        /// Fills FinalZipPath with the uploaded files, unless the programfileswithsecurity fix is
        /// set. It then adds external files and writes external text files named in the wrapper
        /// parameter tables.
        /// </summary>
        public virtual void CopyAllFilesFromUploadedToFinalZip()
        {
            // this function is used to collect files for creating .zip (appv) or .intunewin (win32) packages
            writeToLogFile("Preparing files for packaging", true);

            try
            {
                // Creates the target folder; a failure is ignored and surfaces later as failed
                // copies.
                ZlpIOHelper.CreateDirectory(FinalZipPath);
            }
            catch
            {
            }

            writeToLogFile("now copyallfilesfromuploadedtofinalzip");
            bool lFixCopy = false;
            // Only the exact value "programfileswithsecurity" skips the folder copy and the
            // parameter logging below; any other value behaves like an empty one.
            if (InstallFixParameter != "")
            {
                if (InstallFixParameter == "programfileswithsecurity")
                {
                    lFixCopy = true;
                }
            }


            if (!lFixCopy)
            {
                try
                {
                    switch (TargetType)
                    {
                        case TargetTypeEnum.appv:
                        case TargetTypeEnum.msix:
                            // appv and msix package are recreated from the extracted folders
                            CopyFolderSimple(UploadedPath,
                                FinalZipPath); // uploadedpath is the subfolder, FinalZipPath is the main folder

                            // msix packages are not kept in appv packages
                            if (TargetType == TargetTypeEnum.appv)
                            {
                                // Only top-level .msix files are removed for App-V targets; files
                                // in subfolders are left alone.
                                foreach (string lcFile in Directory.GetFiles(FinalZipPath))
                                {
                                    if (lcFile.ToLower().EndsWith(".msix"))
                                    {
                                        File.Delete(lcFile);
                                    }
                                }
                            }

                            break;
                        default:
                            // the package is prepared already as needed
                            CopyFolderSimple(UploadedPath, FinalZipPath);
                            break;
                    }
                }
                catch (Exception e)
                {
                    // A copy failure is logged, and the external-file steps below still run.
                    writeToLogFile("error: " + e.Message);

                }

                writeToLogFile("copyallfilesfromuploadedtofinalzip " + coFastWrapperParameterTable.Rows.Count);
                // An empty filter returns every row, so this logs all wrapper parameters.
                foreach (DataRow loRow in coFastWrapperParameterTable.Select(""))
                {

                    writeToLogFile("copyallfilesfromuploadedtofinalzip " + loRow["name"] + ":" + loRow["type"] + ": " +
                                   loRow["parameter1"]);
                }
            }


            // external files - usually eventviewer general
            foreach (DataRow loRow in coFastWrapperParameterTable.Select("type='externalfile'"))
            {
                // For each externalfile row, the target named by the name column is deleted and
                // then copied twice: first from the path in parameter1, then from the
                // additional-files folder.
                try
                {
                    File.Delete(FinalZipPath + "\\" + loRow["name"].ToString());
                }
                catch
                {
                }

                writeToLogFile("copy " + csAdditionalFilesPath + "\\" + loRow["parameter1"] + " to " + FinalZipPath +
                               "\\" + loRow["name"].ToString());
                try
                {
                    // The first copy takes parameter1 as a full source path; any failure is
                    // swallowed.
                    File.Copy(loRow["parameter1"].ToString(), csFinalZipPath + "\\" + loRow["name"].ToString(), true);
                }
                catch
                {
                }

                writeToLogFile("copy " + csAdditionalFilesPath + "\\" + loRow["name"] + " to " + FinalZipPath + "\\" +
                               loRow["name"].ToString());
                try
                {
                    // The second copy uses the additional-files folder. If both sources exist,
                    // this one overwrites the first.
                    File.Copy(csAdditionalFilesPath + "\\" + loRow["name"].ToString(),
                        csFinalZipPath + "\\" + loRow["name"].ToString(), true);
                }
                catch
                {
                }
            }

            // external text like reboot.bat
            foreach (DataRow loRow in FastWrapperParameterTable.Select("type='externaltext'"))
            {
                // Each externaltext row becomes a file named by the name column whose content is
                // parameter1.
                try
                {
                    File.Delete(FinalZipPath + "\\" + loRow["name"].ToString());
                }
                catch
                {
                }

                writeToLogFile("creating " + FinalZipPath + "\\" + loRow["name"].ToString());
                try
                {
                    // The delete above matters because OpenOrCreate does not truncate an existing
                    // file, so longer old content would survive past the new text.
                    using (FileStream ls = new FileStream(FinalZipPath + "\\" + loRow["name"].ToString(),
                        FileMode.OpenOrCreate))
                    {
                        using (StreamWriter lo = new StreamWriter(ls))
                        {
                            lo.Write(loRow["parameter1"]);
                        }
                    }
                }
                catch
                {
                }
            }
        }





        // Architecture stuff


        #region PE Machine Types
        public static MachineType GetDllMachineType(string dllPath)
        {
            //see http://www.microsoft.com/whdc/system/platform/firmware/PECOFF.mspx

            FileStream fs = new FileStream(dllPath, FileMode.Open, FileAccess.Read);
            // Reads the PE machine field: the DOS header holds the PE header offset at 0x3C, the
            // 4-byte "PE\0\0" signature sits at that offset, and the 16-bit Machine value follows
            // it directly.
            BinaryReader br = new BinaryReader(fs);
            // Offset 0x3C is where the DOS header stores the 32-bit file offset of the PE
            // signature.
            fs.Seek(0x3c, SeekOrigin.Begin);
            Int32 peOffset = br.ReadInt32();
            fs.Seek(peOffset, SeekOrigin.Begin);
            UInt32 peHead = br.ReadUInt32();
            // A file without the signature, such as a non-PE file, throws instead of returning a
            // machine type.
            if (peHead != 0x00004550) // "PE\0\0", little-endian
                throw new Exception("Can't find PE header");
            // The cast keeps whatever 16-bit value is there, even one that has no named
            // MachineType member.
            MachineType machineType = (MachineType)br.ReadUInt16();
            br.Close();
            fs.Close();
            return machineType;
        }

        /// <summary>
        /// Maps a PE machine type to "x64" or "x86". Any failure, including a missing file or a
        /// non-PE file, returns the default "x86".
        /// </summary>
        public static string GetArchitectureFromExe(string dllPath)
        {
            string lcArch = "x86";
            try
            {
                // Both IA64 and AMD64 map to x64; I386 and every other machine type map to x86.
                switch (GetDllMachineType(dllPath))
                {
                    case MachineType.IMAGE_FILE_MACHINE_IA64:
                        lcArch = "x64";
                        break;
                    case MachineType.IMAGE_FILE_MACHINE_I386:
                        lcArch = "x86";
                        break;
                    case MachineType.IMAGE_FILE_MACHINE_AMD64:
                        lcArch = "x64";
                        break;
                    default:
                        lcArch = "x86";
                        break;
                }
            }
            catch
            {
            }

            return lcArch;
        }


        #endregion


        #region VFS
        /// <summary>
        /// Runs FixVFSFolder once on the given path and returns true whatever that call reports.
        /// </summary>
        public static bool FixVFSAfterExtract(string lsPath)
        {
            bool lDone = false;

            do
            {
                lDone = FixVFSFolder(lsPath);
                lDone = false;
            } while (lDone);

            return true;
        }


        /// <summary>
        /// Recursively URL-decodes folder and file names below lsPath. It returns false when it
        /// renamed, or tried to rename, anything in this subtree. Files directly inside lsPath are
        /// not processed; only files inside its subfolders are.
        /// </summary>
        private static bool FixVFSFolder(string lsPath)
        {
            bool lDone = true;

            clsString loString = new clsString();

            foreach (ZlpDirectoryInfo loFolder in ZlpIOHelper.GetDirectories(lsPath, "*.*", SearchOption.TopDirectoryOnly))
            {
                // Children are handled first, so renaming this folder afterwards does not
                // invalidate the paths used inside it.
                bool lDoneSub = FixVFSFolder(loFolder.FullName);

                // if not filename, rename this one
                string lcFilename = Path.GetFileName(loFolder.FullName);

                // HttpUtility.UrlDecode turns "%20" and "+" into spaces, so "Program%20Files"
                // becomes "Program Files" and "a+b" becomes "a b".
                var HtmlFilenameDecoded = System.Web.HttpUtility.UrlDecode(lcFilename);
                string lcFolderPath = loFolder.FullName;
                // A folder is renamed only when decoding changes more than letter case and the
                // decoded name is a valid single file name.
                if (lcFilename.ToLower() != HtmlFilenameDecoded.ToLower() && IsPlainFileName(HtmlFilenameDecoded))
                {
                    // The new path keeps the same parent folder and swaps in the decoded name.
                    lcFolderPath = ZlpPathHelper.GetDirectoryPathNameFromFilePath(loFolder.FullName) + "\\" + HtmlFilenameDecoded;
                    try
                    {
                        ZlpIOHelper.MoveDirectory(loFolder.FullName, lcFolderPath, false);
                    }
                    catch
                    {

                    }

                    // Set even when the move failed, because the rename was attempted.
                    lDone = false;
                }

                if (!lDoneSub)
                {
                    lDone = false;
                }

                try
                {
                    // Files are listed under the possibly renamed path. If the move failed, that
                    // path does not exist, the listing throws, and this folder's files keep their
                    // encoded names.
                    foreach (ZlpFileInfo loFile in ZlpIOHelper.GetFiles(lcFolderPath, "*.*", SearchOption.TopDirectoryOnly))
                    {
                        string filename = ZlpPathHelper.GetFileNameFromFilePath(loFile.FullName);

                        // clean only
                        if (filename.ToLower() != System.Web.HttpUtility.UrlDecode(filename).ToLower() && IsPlainFileName(System.Web.HttpUtility.UrlDecode(filename)))
                        {
                            writeToLogFile("move file from [" + loFile.FullName + "] to [" + ZlpPathHelper.GetDirectoryPathNameFromFilePath(loFile.FullName) + "\\" + System.Web.HttpUtility.UrlDecode(filename) + "]");
                            try
                            {
                                // The move does not overwrite, so it fails silently when a file
                                // with the decoded name already exists.
                                ZlpIOHelper.MoveFile(loFile.FullName, ZlpPathHelper.GetDirectoryPathNameFromFilePath(loFile.FullName) + "\\" + System.Web.HttpUtility.UrlDecode(filename), false);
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

            return lDone;
        }

        /// <summary>
        /// Accepts only a non-empty name other than "." or ".." that contains no invalid file-name
        /// characters. A decoded "%2F" yields "/", which is rejected, so decoding can never create
        /// a path separator.
        /// </summary>
        private static bool IsPlainFileName(string lsName)
        {
            return !string.IsNullOrEmpty(lsName) && lsName != "." && lsName != ".." &&
                   lsName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }


        #endregion

    }
}
