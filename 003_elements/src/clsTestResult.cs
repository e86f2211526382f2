/*
 * Reads XML snapshots that hold file, registry, application and log data captured around an
 * installer run, and turns them into packaging values, HTML summaries and an AppLocker policy.
 * GetSingleValue is the core: each call reloads a snapshot file into a DataSet, scans its
 * Applications, Files_and_folders and Registry tables, and returns the one value named by its key.
 * It uses checkvalid to reject paths of runtimes, updaters and user or temp locations.
 * GetLegacyWizResults calls it once per key, passing a table of uploaded installer files cached in
 * uploadedfiles.xml, and renders the findings as HTML with a verdict. The other public methods
 * each work on their own input, and every method shares the append-only diagnostic log written by
 * writeToLogFile.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Xml;

namespace elements
{
/// <summary>
/// Holds only static methods and no fields. The only state they share is the log file in the temp
/// folder.
/// </summary>
public class clsTestResult
    {

    /// <summary>
    /// Returns a constant string and reads no input.
    /// </summary>
    public static string gethello()
    {
        return "hello";
    }

    /// <summary>
    /// Reads the compact result file lsLegacyWizCompact as a DataSet and copies values from its
    /// first table into ref parameters. It always returns an empty string. Of the ref parameters,
    /// only lsUninstallKey, lsProduct and lsUserMainInstallFolderx64 are assigned, and each only
    /// when a matching row exists; every other ref value keeps what the caller passed in.
    /// </summary>
    public static string GetLegacyWizResultsCompact(string lsLegacyWizCompact, ref string lsInstallCommand, ref string lsMainInstallFolderx64, ref string lsMainInstallExe, ref string lsUninstallKey, ref string lsUserInstallCommand, ref string lsUserMainInstallFolderx64, ref string lsUserMainInstallExe, ref string lsUserUninstallKey, ref string lsSilentUninstallFilex86, ref string lsSilentUninstallFilex64, ref string lsSilentUninstallParameters, ref string lsManufacturer, ref string lsProduct, ref string lsReleaseName, string lsClientId, string lsFastWrapperId, string lsStep, string lsLanguage, string lsMapPath)
    {
        string lsHtml = "";
        string lsFastWrapperTempFolder = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\fastwrapper\\" + lsFastWrapperId + "\\temp";
        string lsFastWrapperUploadFolder = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\fastwrapper\\" + lsFastWrapperId + "\\upload";

        // Starts empty and is replaced by a copy of the second table of content\menu.xml. A read
        // failure, or a file with fewer than two tables, throws inside the try and leaves this
        // empty table in place.
        DataTable loUploadedFileTable = new DataTable();
        if (File.Exists(lsMapPath + "\\content\\menu.xml"))
        {
            try
            {
                DataSet loMenusDataSetx = new DataSet();
                loMenusDataSetx.ReadXml(lsMapPath + "\\content\\menu.xml");
                loUploadedFileTable = loMenusDataSetx.Tables[1].Copy();
            }
            catch
            {
            }
        }

        // The log line records which compact file is read, so a missing or unexpected path shows
        // up in testresultx.log.
        writeToLogFile("GetLegacyWizResultsCompact " + lsLegacyWizCompact);
        try
        {
            DataSet loDataSet = new DataSet();
            // If the file is missing or malformed, or the first table has no sectiontype column,
            // the exception is swallowed below and the ref values stay as passed.
            loDataSet.ReadXml(lsLegacyWizCompact);
            foreach(DataRow loDataRow in loDataSet.Tables[0].Select("sectiontype='HKLMUninstall'"))
            {

                // With several HKLMUninstall rows the loop keeps overwriting, so the last row
                // wins: rows for keys A then B leave lsUninstallKey = B, and the same holds for
                // lsProduct from tag2.
                lsUninstallKey = loDataRow["name"].ToString();
                lsProduct = loDataRow["tag2"].ToString();
            }

            foreach (DataRow loDataRow in loDataSet.Tables[0].Select("sectiontype='systemshortcut'"))
            {
                try
                {
                    // Keeps the directory part of each systemshortcut row's tag0, and again the
                    // last row wins. A value that Path rejects only skips that row, because of the
                    // inner catch.
                    lsUserMainInstallFolderx64 =Path.GetDirectoryName( loDataRow["tag0"].ToString());
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        writeToLogFile("GetLegacyWizResultsCompact uninstallkey " + lsUninstallKey);

        return lsHtml;
    }
    /// <summary>
    /// Streams the XML file and fills the four ref values from name/value element pairs, so
    /// &lt;name&gt;Product&lt;/name&gt;&lt;value&gt;X&lt;/value&gt; sets lsProduct to X. A value
    /// element is attributed to the most recent name element read, and a value seen before any name
    /// matches none of the four keys. Keys that are not found, or a missing file, leave the ref
    /// parameters as the caller passed them.
    /// </summary>
    public static void GetLegacyWizMetaValue(string lsLegacyWiz, ref string lsManufacturer, ref string lsProduct, ref string lsRelease, ref string lsType)
    {
        writeToLogFile("GetLegacyWizMetaValue: " + lsLegacyWiz);

        bool lbWeHaveProduct = false;
        bool lbWeHaveManufacturer = false;
        bool lbWeHaveRelease = false;
        bool lbWeHaveType = false;

        if (File.Exists(lsLegacyWiz))
        {
             string filex = lsLegacyWiz;
            XmlReaderSettings settings = new XmlReaderSettings();
            // Ignoring whitespace keeps indentation between the name and value elements from
            // appearing as separate nodes.
            settings.IgnoreWhitespace = true;
            using (XmlReader reader = XmlReader.Create(filex, settings))
            {
             string name = null;
             while (reader.Read())
             {
                 if (reader.NodeType == XmlNodeType.Element && reader.Name == "name")
                 {
                    // ReadElementContentAsString moves the reader past the element it reads. The
                    // value check below therefore looks at the node that follows the name element
                    // within the same loop iteration.
                    name = reader.ReadElementContentAsString();
                 }
                if (reader.NodeType == XmlNodeType.Element && reader.Name == "value")
                 {
                    if (name == "Product")
                    {
                        lbWeHaveProduct = true;
                        lsProduct = reader.ReadElementContentAsString();
                    }
                    if (name == "Manufacturer")
                    {
                        lbWeHaveManufacturer = true;
                        lsManufacturer = reader.ReadElementContentAsString();
                    }
                    if (name == "Release")
                    {
                        lbWeHaveRelease = true;
                        lsRelease = reader.ReadElementContentAsString();
                    }
                    if (name == "Type")
                    {
                        lbWeHaveType = true;
                        lsType = reader.ReadElementContentAsString();
                    }
                    // Stops reading as soon as all four keys have been seen. A key that occurs
                    // twice before that point is overwritten by the later value.
                    if (lbWeHaveProduct && lbWeHaveManufacturer && lbWeHaveRelease && lbWeHaveType)
                    {
                        break;
                    }
                }
             }
            }
        }
        writeToLogFile("GetLegacyWizMetaValue: product " + lsProduct);
        writeToLogFile("GetLegacyWizMetaValue: type " + lsType);
    }
    /// <summary>
    /// Gathers the install command, folders, main exe, uninstall key and display data from the
    /// snapshot lsLegacyWiz through repeated GetSingleValue calls. It writes four of these to the
    /// ref parameters and returns an HTML block with a summary table and a verdict. When the
    /// verdict is a warning, it adds a Next button whose onclick passes a reason code: userinstall,
    /// noinstallfolder or noparameters. The four lsUser ref parameters are not assigned here.
    /// </summary>
    public static string GetLegacyWizResults(string lsLegacyWiz,ref string lsInstallCommand,ref string lsMainInstallFolderx64,ref string lsMainInstallExe,ref string lsUninstallKey,ref string lsUserInstallCommand,ref string lsUserMainInstallFolderx64,ref string lsUserMainInstallExe,ref string lsUserUninstallKey
        ,string lsClientId, string lsFastWrapperId, string lsStep,string lsLanguage,string lsMapPath)
    {
        writeToLogFile("GetLegacyWizResults looking for legecywiz " + lsLegacyWiz);

        string lsHtml = "";
        string lsFastWrapperTempFolder=  lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\fastwrapper\\" + lsFastWrapperId + "\\temp";
        string lsFastWrapperUploadFolder = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\fastwrapper\\" + lsFastWrapperId + "\\upload";

        // Used only as the translation table that clsString.TranslateItem receives for the Next
        // button label.
        DataTable loUploadedFileTable = new DataTable();
        if (File.Exists(lsMapPath + "\\content\\menu.xml"))
        {
            try
            {
                DataSet loMenusDataSetx = new DataSet();
                loMenusDataSetx.ReadXml(lsMapPath + "\\content\\menu.xml");
                // As in the compact variant, failing to read the second table of menu.xml leaves
                // the empty table, and translation then runs against that empty table.
                loUploadedFileTable = loMenusDataSetx.Tables[1].Copy();
            }
            catch
            {
            }
        }

        // Lists the uploaded installer files. GetSingleValue compares the file names in its file
        // column with Applications rows to find the command line of the main installer.
        DataTable loDataTable = new DataTable();
        loDataTable.TableName = "files";
        loDataTable.Columns.Add("id", typeof(Guid));
        loDataTable.Columns.Add("file", typeof(string));
        try
        {
            try
            {
                if (!File.Exists(lsFastWrapperTempFolder + "\\uploadedfiles.xml"))
                {
                    foreach (string sFile in Directory.GetFiles(lsFastWrapperUploadFolder, "*.*", SearchOption.AllDirectories))
                    {
                        DataRow ldr = loDataTable.NewRow();
                        ldr["id"] = Guid.NewGuid().ToString();
                        ldr["file"] = sFile;
                        loDataTable.Rows.Add(ldr);
                    }
                    DataSet loDataSetxx = new DataSet();
                    loDataSetxx.Tables.Add(loDataTable);
                    if (loDataTable.Rows.Count > 0)
                    {
                        loDataSetxx.WriteXml(lsFastWrapperTempFolder + "\\uploadedfiles.xml");
                    }
                }
            }
            catch
            {
            }
            if (File.Exists(lsFastWrapperTempFolder + "\\uploadedfiles.xml"))
            {
                DataSet loDataSet = new DataSet();
                loDataSet.ReadXml(lsFastWrapperTempFolder + "\\uploadedfiles.xml");
                // Whether the listing was just written or already cached, the table is replaced by
                // the copy read back from the file, so later matching always sees the same shape.
                loDataTable = loDataSet.Tables[0].Copy();
            }
        }
        catch
        {
        }


        writeToLogFile("GetLegacyWizResults elgwizres "+loDataTable.Rows.Count.ToString());

        lsInstallCommand = "";
        try
        {
            // When the file exists, each GetSingleValue call re-reads and re-scans the whole
            // snapshot file, so this method parses it up to ten times.
            lsInstallCommand = GetSingleValue(lsLegacyWiz, "installcommand",loDataTable);
        }
        catch
        {
        }
        // An empty brace pair means no parameters were found, and it is shown as an empty command.
        if (lsInstallCommand == "{}")
        {
            lsInstallCommand = "";
        }

        string lsMainInstallFolderx86 = "";
        try
        {
            // The x86 folder is read from the usermaininstallfolder key, not from a machine folder
            // key.
            lsMainInstallFolderx86 = GetSingleValue(lsLegacyWiz, "usermaininstallfolder",loDataTable);
        }
        catch
        {
        }
        lsMainInstallFolderx64 = "";
        try
        {
            lsMainInstallFolderx64 = GetSingleValue(lsLegacyWiz, "maininstallfolderx64", loDataTable);
        }
        catch
        {
        }


        // Unlike the neighbouring calls, these two are not wrapped in try, so an exception
        // escaping GetSingleValue propagates to the caller of this method.
        lsMainInstallExe = GetSingleValue(lsLegacyWiz, "maininstallexe", loDataTable);
        lsUninstallKey = GetSingleValue(lsLegacyWiz, "uninstallkey", loDataTable);
        string lsProduct = "";
        try
        {
            // Product and version both go through FlattenProduct and the publisher through
            // FlattenManufacturer. The results are HTML-encoded before they go into the table.
            lsProduct = clsString.FlattenProduct(GetSingleValue(lsLegacyWiz, "displayname", loDataTable));
        }
        catch
        {
        }
        string lsVersion = "";
        try
        {
            lsVersion = clsString.FlattenProduct(GetSingleValue(lsLegacyWiz, "displayversion", loDataTable));
        }
        catch
        {
        }
        string lsManufacturer = "";
        try
        {
            lsManufacturer = clsString.FlattenManufacturer(GetSingleValue(lsLegacyWiz, "publisher", loDataTable));
        }
        catch
        {
        }
        writeToLogFile("GetLegacyWizResults lsMainInstallFolderx64 " + lsMainInstallFolderx64);
        string lsBadWithLink = "";
        // Without the snapshot file no HTML is built at all. The method then returns an empty
        // string and shows no button.
        if (File.Exists(lsLegacyWiz))
        {
            try
            {
                lsHtml += "<table style='width: 100%;'>";
                // filecount and registrycount are the row counts of the Files_and_folders and
                // Registry tables. They are inserted unencoded because they are numbers formatted
                // by ToString.
                lsHtml += "<tr><td style='width: 20%;'>Files</td><td style='width: 30%;'>" + GetSingleValue(lsLegacyWiz, "filecount", loDataTable) + "</td><td style='width: 20%;'>Manufacturer</td><td style='width: 30%;'>" + HttpUtility.HtmlEncode(lsManufacturer) + "</td></tr>";
                lsHtml += "<tr><td>Registry</td><td>" + GetSingleValue(lsLegacyWiz, "registrycount", loDataTable) + "</td><td>Product</td><td>" + HttpUtility.HtmlEncode(lsProduct) + "</td></tr>";
                string loInstallFolder = lsMainInstallFolderx64;
                if (loInstallFolder == "")
                {
                    loInstallFolder = lsMainInstallFolderx86;
                }
                 loInstallFolder = "";
                lsHtml += "<tr><td>Installfolder</td><td>" + HttpUtility.HtmlEncode(loInstallFolder) + "</td><td>Version</td><td>" + HttpUtility.HtmlEncode(lsVersion) + "</td></tr>";
                lsHtml += "</table>";
                lsHtml += "<br />";
                if (lsMainInstallFolderx64.ToLower().Contains("\\users\\") && lsMainInstallFolderx64.ToLower().Contains("\\appdata\\local\\") && lsUninstallKey == "")
                {
                    lsHtml += "<div style='background-color: #ffcccc;'>This looks bad, it got installed to the user folder.</div>";
                    lsBadWithLink = "userinstall";
                }
                else
                {
                    if ((lsMainInstallFolderx64 == "" || lsInstallCommand == "") && lsStep == "310")
                    {
                        // The missing folder is reported before the missing command, so when both
                        // are empty the code is noinstallfolder.
                        if (lsMainInstallFolderx64 == "")
                        {
                            lsHtml += "<div style='background-color: #ffcccc; height: 36px;'>This looks bad, no installation to program files detected.</div>";
                            lsBadWithLink = "noinstallfolder";
                        }
                        else
                        {
                            lsHtml += "<div style='background-color: #ffcccc; height: 36px;'>This looks bad, no installation parameters detected.</div>";
                            lsBadWithLink = "noparameters";
                        }
                    }
                    else
                    {
                        // StartsWith is case-sensitive here, so only the exact %LOCALAPPDATA%\
                        // prefix is treated as a user-drive install.
                        if (lsMainInstallFolderx64.StartsWith("%LOCALAPPDATA%\\"))
                        {
                            lsHtml += "<div style='background-color: #ffcccc; height: 36px;'>This looks bad, installed to user drive.</div>";
                            lsBadWithLink = "userinstall";
                        }
                        else
                        {
                            lsHtml += "This looks fine.";
                        }
                    }
                }
            }
            catch
            {
            }
        }
        // Wraps any real content in the framed div. An empty result stays empty, so callers can
        // test for no output.
        if (lsHtml.Length > 10)
        {
            lsHtml = "<div class='blueeplan' style='width: 98%;'>" + lsHtml + "</div>";
        }

        // The warning background colour also marks a warning verdict, since each of the four
        // warning divs contains it. A fine result therefore gets no button.
        if (lsHtml.Contains("#ffcccc;"))
        {
            lsHtml += "<table style='width: 100%;'>";
            lsHtml += "<tr><td>&nbsp;</td>";
            // lsBadWithLink is handed to the client-side setinstallfix handler. The button label
            // is translated for lsLanguage through the menu table.
            lsHtml += "<td style='width: 90px'><div class='divButtonMedium divButtonWarning' id='buttonnextx' style='width: 90px;' onclick='setinstallfix(event,\"" + lsBadWithLink + "\")' >" + clsString.TranslateItem("Next", "global", lsLanguage, ref loUploadedFileTable) + "  &gt;</div>";
            lsHtml += "</td>";
            lsHtml += "</tr>";
            lsHtml += "</table>";
        }
        return lsHtml;
    }
    /// <summary>
    /// Turns the file rows of a snapshot into an AppLocker policy XML string with a Dll and an Exe
    /// rule collection. Each accepted file yields a publisher rule when it has a signer, and a
    /// SHA256 hash rule otherwise. Rules are deduplicated by publisher or by hash, so many files
    /// from one signer produce a single publisher rule named after the first such file. A missing
    /// file produces a policy with only the three default Exe path rules.
    /// </summary>
    public static string getAppLockerXML(string lsFileName, string lsSoftwareTitle)
    {
        // Any .exe or .dll whose full name contains one of these fragments, compared in lower
        // case, gets no rule.
        string[] lsRemovePath = { "Deliveries_Setup_RunAsUserService.exe", "c:\\Windows\\", "c:\\Program Files\\", "c:\\Program Files (x86)\\", "c:\\ProgramData\\Application Data\\Microsoft\\Windows Defender\\", "c:\\ProgramData\\Microsoft\\Windows Defender", "c:\\Windows\\ServiceProfiles\\NetworkService\\AppData\\Local\\Temp", @"C:\toolset\" };
        // A second exclusion list, also matched as a substring anywhere in the lowercased name.
        // For example, c:\Program Files\App\procexp64.exe is dropped by both lists.
        string[] lsRemoveFile = { "%windir%\\","%ProgramFiles%\\","%ProgramFiles(x86)%\\","%ProgramData%\\","\\SysTracer.exe","\\TOTALCMD64.EXE","MsiExec.exe ","\\procexp64.exe",".etl" };
        DataSet loLegacyWiz = new DataSet();
        if (File.Exists(lsFileName))
        {
            writeToLogFile("found " + lsFileName);
            // There is no catch around ReadXml, so a malformed file throws to the caller.
            loLegacyWiz.ReadXml(lsFileName);
        }
        writeToLogFile("type is apppp");
       // Working table of candidate rules. type is publisher or hash, value holds the publisher
       // name or hash, and comment holds the source path; name and size are filled only for hash
       // rows.
       DataTable dtAppLocker = new DataTable();
       dtAppLocker.Columns.Add("type",typeof(string));
       dtAppLocker.Columns.Add("value", typeof(string));
       dtAppLocker.Columns.Add("comment", typeof(string));
       dtAppLocker.Columns.Add("name", typeof(string));
       dtAppLocker.Columns.Add("size", typeof(string));
        foreach (DataTable loTable in loLegacyWiz.Tables)
        {
            // Every table whose lowercased name contains file is scanned. Each such table needs a
            // name column, because the row access below is not guarded.
            if (loTable.TableName.ToLower().Contains("file"))
            {
                foreach (DataRow ldrRow in loTable.Rows)
                {
                    bool lbValid = true;
                    // Only executables and libraries are kept; every other file is just logged.
                    if(!ldrRow["name"].ToString().ToLower().EndsWith(".exe") && !ldrRow["name"].ToString().ToLower().EndsWith(".dll"))
                    {
                        lbValid = false;
                        writeToLogFile("applocker found " + ldrRow["name"].ToString().ToLower());
                    }
                    if (lbValid)
                    {
                        foreach (string lsR in lsRemovePath)
                        {
                            if (ldrRow["name"].ToString().ToLower().Contains(lsR.ToLower()))
                            {
                                lbValid = false;
                            }
                        }
                        foreach (string lsR in lsRemoveFile)
                        {
                            if (ldrRow["name"].ToString().ToLower().Contains(lsR.ToLower()))
                            {
                                lbValid = false;
                            }
                        }
                        if (lbValid)
                        {
                            string lsPublisher = "";
                            try
                            {
                                // al_Publisher and al_Hash are optional columns. When a column is
                                // absent, the access throws and the value stays empty.
                                lsPublisher = ldrRow["al_Publisher"].ToString();
                            }
                            catch
                            {
                            }
                            string lsHash = "";
                            try
                            {
                                lsHash = ldrRow["al_Hash"].ToString();
                            }
                            catch
                            {
                            }
                            // A non-empty publisher always takes precedence over the hash, so
                            // signed files never produce hash rules.
                            if (lsPublisher != "")
                            {
                                try
                                {
                                    // Single quotes are doubled for the Select filter, so a value
                                    // like a'b becomes a''b and cannot end the string literal
                                    // early.
                                    if (dtAppLocker.Select("type='publisher' and value='" + lsPublisher.Replace("'", "''") + "'").Length == 0)
                                    {
                                        DataRow loRowPublisher = dtAppLocker.NewRow();
                                        loRowPublisher["type"] = "publisher";
                                        loRowPublisher["value"] = lsPublisher;
                                        loRowPublisher["comment"] = ldrRow["name"].ToString();
                                        dtAppLocker.Rows.Add(loRowPublisher);
                                    }
                                }
                                catch
                                {
                                }
                            }
                            else
                            {
                                try
                                {
                                    // A file with neither publisher nor hash still adds one hash
                                    // row with an empty value. That row is dropped when the XML is
                                    // written, because empty values are skipped.
                                    if (dtAppLocker.Select("type='hash' and value='" + lsHash.Replace("'", "''") + "'").Length == 0)
                                    {
                                        DataRow loRowHash = dtAppLocker.NewRow();
                                        loRowHash["type"] = "hash";
                                        loRowHash["value"] = lsHash;
                                        loRowHash["comment"] = ldrRow["name"].ToString();
                                        try
                                        {
                                            loRowHash["name"] = Path.GetFileName(ldrRow["name"].ToString());
                                        }
                                        catch
                                        {
                                        }
                                        // Thousand separators are stripped from the size, so
                                        // 1,234,567 becomes 1234567 for the SourceFileLength
                                        // attribute.
                                        loRowHash["size"] = ldrRow["size"].ToString().Replace(",","");
                                        dtAppLocker.Rows.Add(loRowHash);
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }

                    }
                }
            }
        }
        StringBuilder loXML = new StringBuilder();
        loXML.AppendLine(@"<AppLockerPolicy Version=""1"">");
        loXML.AppendLine(@"  <RuleCollection Type=""Appx"" EnforcementMode=""NotConfigured"" />");
        loXML.AppendLine(@"  <RuleCollection Type=""Dll"" EnforcementMode=""Enabled"">");
        loXML.AppendLine("<!-- starting rules for " + lsSoftwareTitle + @" -->");
        // Sorting by type in descending order emits publisher rules before hash rules. Rows whose
        // name does not end in .exe go into this Dll collection, and because publisher rows never
        // have name set, every publisher rule lands here.
        foreach (DataRow loRow in dtAppLocker.Select("","type desc"))
        {
            if (loRow["value"].ToString() != "" && !loRow["name"].ToString().ToLower().EndsWith(".exe"))
            {
                if (loRow["type"].ToString() == "publisher")
                {
                    // Each rule gets a new GUID on every call, so two calls for the same snapshot
                    // produce different Ids. The rule targets the Everyone SID and allows any
                    // product, binary and version from that publisher.
                    loXML.AppendLine(@"    <FilePublisherRule Id="""+Guid.NewGuid().ToString()+@""" Name=""" + lsSoftwareTitle + ": " + loRow["comment"].ToString() + @""" Description=""" + lsSoftwareTitle + @""" UserOrGroupSid=""S-1-1-0"" Action=""Allow"">");
                    loXML.AppendLine(@"          <Conditions>");
                    loXML.AppendLine(@"            <FilePublisherCondition PublisherName=""" + loRow["value"].ToString() + @""" ProductName=""*"" BinaryName=""*"">");
                    loXML.AppendLine(@"              <BinaryVersionRange LowSection=""*"" HighSection=""*"" />");
                    loXML.AppendLine(@"            </FilePublisherCondition>");
                    loXML.AppendLine(@"          </Conditions>");
                    loXML.AppendLine(@"    </FilePublisherRule>");
                }
                if (loRow["type"].ToString() == "hash")
                {
                    // The hash rule combines the hash from al_Hash with the file name and stripped
                    // length stored in the row.
                    loXML.AppendLine(@"    <FileHashRule Id=""" + Guid.NewGuid().ToString() + @""" Name=""" + lsSoftwareTitle + ": " + loRow["comment"].ToString() + @""" Description=""" + lsSoftwareTitle + @""" UserOrGroupSid=""S-1-1-0"" Action=""Allow"">");
                    loXML.AppendLine(@"          <Conditions>");
                    loXML.AppendLine(@"            <FileHashCondition>");
                    loXML.AppendLine(@"              <FileHash Type=""SHA256"" Data=""" + loRow["value"].ToString() + @""" SourceFileName=""" + loRow["name"].ToString() + @""" SourceFileLength=""" + loRow["size"].ToString() + @""" />");
                    loXML.AppendLine(@"            </FileHashCondition>");
                    loXML.AppendLine(@"          </Conditions>");
                    loXML.AppendLine(@"    </FileHashRule>");
                }
            }
        }
        loXML.AppendLine(@"  </RuleCollection>");
        loXML.AppendLine("<!-- ending rules for " + lsSoftwareTitle + @" -->");

        // The Exe collection begins with the three default path rules, whose Ids are fixed and so
        // stay the same on every call; the software's own rules follow them.
        loXML.AppendLine(@"  <RuleCollection Type=""Exe"" EnforcementMode=""Enabled"">");

        loXML.AppendLine(@"    <FilePathRule Id=""921cc481-6e17-4653-8f75-050b80acca20"" Name=""(Default Rule) All files located in the Program Files folder"" Description=""Allows members of the Everyone group to run applications that are located in the Program Files folder."" UserOrGroupSid=""S-1-1-0"" Action=""Allow"">");
        loXML.AppendLine(@"      <Conditions>");
        loXML.AppendLine(@"        <FilePathCondition Path=""%PROGRAMFILES%\*"" />");
        loXML.AppendLine(@"      </Conditions>");
        loXML.AppendLine(@"    </FilePathRule>");

        loXML.AppendLine(@"    <FilePathRule Id=""a61c8b2c-a319-4cd0-9690-d2177cad7b51"" Name=""(Default Rule) All files located in the Windows folder"" Description=""Allows members of the Everyone group to run applications that are located in the Windows folder."" UserOrGroupSid=""S-1-1-0"" Action=""Allow"">");
        loXML.AppendLine(@"      <Conditions>");
        loXML.AppendLine(@"        <FilePathCondition Path=""%WINDIR%\*"" />");
        loXML.AppendLine(@"      </Conditions>");
        loXML.AppendLine(@"    </FilePathRule>");

        loXML.AppendLine(@"    <FilePathRule Id=""fd686d83-a829-4351-8ff4-27c7de5755d2"" Name=""(Default Rule) All files"" Description=""Allows members of the local Administrators group to run all applications."" UserOrGroupSid=""S-1-5-32-544"" Action=""Allow"">");
        loXML.AppendLine(@"      <Conditions>");
        loXML.AppendLine(@"        <FilePathCondition Path=""*"" />");
        loXML.AppendLine(@"      </Conditions>");
        loXML.AppendLine(@"    </FilePathRule>");

        loXML.AppendLine("<!-- starting rules for " + lsSoftwareTitle + @" -->");
        foreach (DataRow loRow in dtAppLocker.Select("", "type desc"))
        {
            // Only hash rows whose file name ends in .exe reach this collection, because publisher
            // rows have an empty name.
            if (loRow["value"].ToString() != "" && loRow["name"].ToString().ToLower().EndsWith(".exe"))
            {
                if (loRow["type"].ToString() == "publisher")
                {
                    loXML.AppendLine(@"    <FilePublisherRule Id=""" + Guid.NewGuid().ToString() + @""" Name=""" + lsSoftwareTitle + ": " + loRow["comment"].ToString() + @""" Description=""" + lsSoftwareTitle + @""" UserOrGroupSid=""S-1-1-0"" Action=""Allow"">");
                    loXML.AppendLine(@"          <Conditions>");
                    loXML.AppendLine(@"            <FilePublisherCondition PublisherName=""" + loRow["value"].ToString() + @""" ProductName=""*"" BinaryName=""*"">");
                    loXML.AppendLine(@"              <BinaryVersionRange LowSection=""*"" HighSection=""*"" />");
                    loXML.AppendLine(@"            </FilePublisherCondition>");
                    loXML.AppendLine(@"          </Conditions>");
                    loXML.AppendLine(@"    </FilePublisherRule>");
                }
                if (loRow["type"].ToString() == "hash")
                {
                    loXML.AppendLine(@"    <FileHashRule Id=""" + Guid.NewGuid().ToString() + @""" Name=""" + lsSoftwareTitle + ": " + loRow["comment"].ToString() + @""" Description=""" + lsSoftwareTitle + @""" UserOrGroupSid=""S-1-1-0"" Action=""Allow"">");
                    loXML.AppendLine(@"          <Conditions>");
                    loXML.AppendLine(@"            <FileHashCondition>");
                    loXML.AppendLine(@"              <FileHash Type=""SHA256"" Data=""" + loRow["value"].ToString() + @""" SourceFileName=""" + loRow["name"].ToString() + @""" SourceFileLength=""" + loRow["size"].ToString() + @""" />");
                    loXML.AppendLine(@"            </FileHashCondition>");
                    loXML.AppendLine(@"          </Conditions>");
                    loXML.AppendLine(@"    </FileHashRule>");
                }
            }
        }
        loXML.AppendLine("<!-- ending rules for " + lsSoftwareTitle + @" -->");
        loXML.AppendLine(@"  </RuleCollection>");

        // The Msi and Script collections are emitted empty and not configured.
        loXML.AppendLine(@"  <RuleCollection Type=""Msi"" EnforcementMode=""NotConfigured"" />");
        loXML.AppendLine(@"  <RuleCollection Type=""Script"" EnforcementMode=""NotConfigured"" />");
        loXML.AppendLine(@"</AppLockerPolicy>");
        return loXML.ToString();
    }
    /// <summary>
    /// Loads the snapshot XML lsFile and returns the single value selected by lsName. It returns an
    /// empty string for an unknown name or a missing file, and parses lsFile afresh on every call.
    /// The first pass over the tables handles Applications (dates and install command),
    /// Files_and_folders (counts and shortcut targets) and Registry (display data and uninstall
    /// key). The second pass falls back to .exe and then .dll files under program files or appdata
    /// to find install folders. Paths are formatted by ConvertHardcodedPathToFormattedPath before
    /// the final switch picks the result.
    /// </summary>
    public static string GetSingleValue(string lsFile,string lsName,DataTable loUploadedFileTable)
    {
        writeToLogFile("getsinglevalue");
        string lsReturnValue = "";
        writeToLogFile("getsinglevalue " + lsFile);
        string lsInstallCommand ="";
        string lsArchitecture = "x86";
        string lsUninstallKey = "";
       string lsUninstallCommand = "";
        string lsMachineUninstallFilex86 = "";
        string lsMachineUninstallFilex64 = "";
        string lsMainInstallFolderx64 = "";
        string lsMainInstallExe = "";
        string lsMainShortcut = "";
        string lsUserShortcut = "";
        string lsUserInstallFolder = "";
        string lsUserUninstallKey = "";
        string lsUserInstallExe = "";
        string lsFileCount = "";
        string lsRegistryKeyCount = "";
        string lsDisplayName = "";
        string lsPublisher = "";
        string lsDisplayVersion = "";
        // 2000-01-01 is the marker for no date found. enddate compares against it so that it takes
        // only the first row, and the marker is returned as is when the Applications table is
        // empty or absent.
        DateTime ldStartDate = Convert.ToDateTime("2000-01-01");
        DateTime ldEndDate = Convert.ToDateTime("2000-01-01");
        Int64 liFileCount = 0;
        Int64 liRegistryCount = 0;
        writeToLogFile("get single value " + lsName);
        if (File.Exists(lsFile))
        {
            writeToLogFile("found legacywiz true");
            try
            {
                DataSet loLegacyWiz = new DataSet();
                loLegacyWiz.ReadXml(lsFile);
                foreach(DataTable loTable in loLegacyWiz.Tables)
                {
                    if (loTable.TableName == "Applications")
                    {
                            if (lsName == "startdate" || lsName=="enddate")
                            {
                            // Rows come newest first, so ldEndDate takes the first row and
                            // ldStartDate ends on the last. For times t3 > t2 > t1, the end is t3
                            // and the start is t1. A start value that fails to parse keeps the
                            // previous one, but an unparsable first row throws out of the whole
                            // scan into the outer catch.
                            foreach (DataRow loRow in loTable.Select("", "CreationDate desc"))
                            {
                                try
                                {
                                    ldStartDate = Convert.ToDateTime(loRow["creationdate"].ToString());
                                }
                                catch
                                {

                                }
                                if (ldEndDate == Convert.ToDateTime("2000-01-01"))
                                {
                                    ldEndDate = Convert.ToDateTime(loRow["creationdate"].ToString());
                                }
                            }
                        }
                    }
                    if (loTable.TableName == "Applications")
                    {
                        writeToLogFile("found applications");
                        // For names containing command, such as installcommand and
                        // uninstallcommand, this takes the command line of the newest Applications
                        // row whose name contains the file name of an uploaded installer, compared
                        // in lower case.
                        if (lsName.ToLower().Contains("command"))
                        {
                            writeToLogFile("inside command");
                            foreach (DataRow loRow in loTable.Select("", "CreationDate desc"))
                            {
                                foreach(DataRow loRowFind in loUploadedFileTable.Rows)
                                {
                                    //check if the found datarow is the same as the installer file that we loaded
                                    if(loRow["name"].ToString().ToLower().Contains( Path.GetFileName( loRowFind["file"].ToString()).ToLower()))
                                    {
                                        bool lbValid = true;
                                        if (loRow["commandline"].ToString().ToLower().Contains("\\users\\"))
                                        {
                                            lbValid = false;
                                        }

                                        if (lbValid)
                                        {
                                            // found the commanmdline of the main installer :)
                                            writeToLogFile("found uploaded file");
                                            string lsTmpcommand = loRow["CommandLine"].ToString();
                                            writeToLogFile("this is the command line : " + lsTmpcommand + " (" + lsFile + ")");
                                            try
                                            {
                                                writeToLogFile(clsNextFastPackage.GetParamFromUninstallString( lsTmpcommand));
                                                // The command line is replaced by what
                                                // GetParamFromUninstallString returns. If that call
                                                // throws, the raw command line is kept and only
                                                // trimmed.
                                                lsTmpcommand = clsNextFastPackage.GetParamFromUninstallString(lsTmpcommand);
                                                writeToLogFile("now installcommand is " + lsTmpcommand);
                                            }
                                            catch (Exception exx)
                                            {
                                                writeToLogFile("error installcommand " + exx.Message);
                                            }

                                            lsTmpcommand = lsTmpcommand.Trim();
                                            if (lsTmpcommand == "{}")
                                            {
                                                lsTmpcommand = "";
                                            }
                                            lsInstallCommand = lsTmpcommand;
                                            writeToLogFile("now install/uninstallcommand is " + lsInstallCommand);
                                            // The first valid match ends the search over uploaded
                                            // files, and the outer break ends the row loop once a
                                            // non-empty command is held. A match that yields an
                                            // empty command lets older rows be tried.
                                            break;
                                        }
                                    }

                                }
                                if(lsInstallCommand!= "")
                                {
                                    break;
                                }
                            }
                        }

                    }
                    if (loTable.TableName == "Files_and_folders")
                    {
                        // File and registry counts are taken whatever lsName asks for; they are
                        // plain row counts of these tables.
                        liFileCount = loTable.Rows.Count;
                        if (lsName == "mainshortcut" ||
                            lsName == "usermainshortcut" ||
                            lsName.Contains("installfolder") ||
                            lsName.Contains("installexe"))
                        {
                            // A LIKE filter on a DataTable is case-insensitive by default, so .LNK
                            // names also match. Each accepted shortcut overwrites the previous
                            // one, so the last accepted row in table order decides mainshortcut
                            // and the folder and exe taken from it.
                            foreach (DataRow loRow in loTable.Select("name like '%.lnk'",""))
                            {
                               writeToLogFile("found link name " + loRow["name"].ToString());
                               writeToLogFile("found link target " + loRow["sc_targetpath"].ToString());
                                writeToLogFile("found lnk " + loRow["name"].ToString());

                                try
                                {
                                    //check invalid:
                                    if (checkvalid(lsName, loRow["sc_targetpath"].ToString()))
                                    {
                                        writeToLogFile("setting mainshortcut to " + loRow["name"].ToString());
                                        // The folder and exe set here take precedence over the
                                        // file scan in the second pass, which only fills a folder
                                        // that is still empty.
                                        lsMainInstallFolderx64 = Path.GetDirectoryName(loRow["sc_targetpath"].ToString());
                                        lsMainInstallExe = Path.GetFileName(loRow["sc_targetpath"].ToString());
                                        lsMainShortcut = loRow["name"].ToString();
                                    }
                                }
                                catch
                                {
                                }
                                if (loRow["sc_targetpath"].ToString().ToLower().StartsWith("c:\\users\\"))
                                {
                                    writeToLogFile("found usermainshortcut to " + loRow["sc_targetpath"].ToString());

                                    //check invalid:
                                    if (checkvalid(lsName, loRow["sc_targetpath"].ToString()))
                                    {
                                        writeToLogFile("setting usermainshortcut to " + loRow["name"].ToString());
                                        lsUserShortcut = loRow["name"].ToString();
                                        lsUserInstallExe = Path.GetFileName(loRow["sc_targetpath"].ToString());
                                        lsUserInstallFolder = Path.GetDirectoryName(loRow["sc_targetpath"].ToString());
                                    }
                                    else
                                    {
                                        writeToLogFile("sorry, " + loRow["sc_targetpath"].ToString() + " is not valid");

                                    }
                                }
                            }
                        }
                    }
                    if (loTable.TableName == "Registry")
                    {
                        liRegistryCount = loTable.Rows.Count;
                        if (lsName.Contains("display") ||
                            lsName.Contains("publisher") ||
                            lsName.Contains("uninstall"))
                        {
                            writeToLogFile("found registry");
                            //first pass, find the displayname, displayversion and publisher
                            foreach (DataRow loRow in loTable.Rows)
                            {
                                // Display name, version and publisher come from any row ending in
                                // these value names anywhere in the Registry table. With several
                                // products, the last row in table order wins.
                                if (loRow["name"].ToString().ToLower().EndsWith("\\displayname"))
                                {
                                    lsDisplayName = loRow["value"].ToString();
                                }
                                if (loRow["name"].ToString().ToLower().EndsWith("\\displayversion"))
                                {
                                    lsDisplayVersion = loRow["value"].ToString();
                                }
                                if (loRow["name"].ToString().ToLower().EndsWith("\\publisher"))
                                {
                                    lsPublisher = loRow["value"].ToString();
                                }
                                // Uninstall strings under the installer userdata branch are
                                // ignored, and the rest must pass checkvalid.
                                if (loRow["name"].ToString().ToLower().EndsWith("\\uninstallstring") && !loRow["name"].ToString().ToLower().Contains("\\installer\\userdata\\"))
                                {
                                    bool lbValid = true;
                                    //check invalid:
                                    if (!checkvalid(lsName, loRow["value"].ToString()))
                                    {
                                        lbValid = false;
                                    }

                                    if (lbValid)
                                    {
                                        writeToLogFile("found reg " + loRow["name"].ToString());
                                        string lsTempUninstallString = "";
                                        // Architecture becomes x64 as soon as one accepted entry
                                        // lies outside the wow6432node branch, and it never
                                        // reverts to x86. The Contains test is case-sensitive, so
                                        // a differently cased branch name also counts as x64.
                                        if (!loRow["name"].ToString().Contains("\\wow6432node\\"))
                                        {
                                            lsArchitecture = "x64";
                                        }
                                        string lsUninstallKeyx = "";
                                        try
                                        {
                                            lsUninstallKeyx = loRow["name"].ToString().Substring(loRow["name"].ToString().ToLower().IndexOf("\\currentversion\\uninstall\\") + "\\currentversion\\uninstall\\".Length);
                                        }
                                        catch
                                        {
                                        }
                                        try
                                        {
                                            lsUninstallKeyx = lsUninstallKeyx.Substring(0, lsUninstallKeyx.ToLower().IndexOf("\\"));
                                        }
                                        catch
                                        {
                                        }
                                        try
                                        {
                                            lsTempUninstallString = loRow["value"].ToString();
                                        }
                                        catch
                                        {
                                        }
                                        writeToLogFile("found ui " + lsUninstallKeyx);
                                        //Yes, maybe I must confirm the uninstallkey ... it really doesn't show up in the legacymodus
                                        writeToLogFile("confirming uninstallkey");
                                        bool lbIsLegacyModus = true;
                                        if (loRow["name"].ToString().ToLower().Contains("\\users\\"))
                                        {
                                            lbIsLegacyModus = false;
                                        }
                                        foreach(DataRow lr in loTable.Select("[path]='"+ loRow["path"].ToString().Replace("'", "''") + "' and [key]='displayname'"))
                                        {
                                            writeToLogFile("confirming uninstallkey with displayname " + lr["value"].ToString());
                                            if (lr["Value"].ToString().ToLower().Contains("visual c++"))
                                            {
                                                lbIsLegacyModus = false;
                                            }
                                        }
                                        //End confirm uninstallkey

                                        // Yes, found valid? 
                                        if (lbIsLegacyModus)
                                        {
                                            // confirmation done
                                            lsUninstallKey = lsUninstallKeyx;
                                            // Only the first accepted .exe uninstall string fills
                                            // the command and both uninstall files, while every
                                            // accepted entry overwrites the key. The x86 and x64
                                            // files get the same executable and differ only after
                                            // path formatting at the end.
                                            if (lsTempUninstallString.ToLower().Contains(".exe"))
                                            {
                                                //you'll never see a msi here
                                                if (lsUninstallCommand == "")
                                                {
                                                    lsUninstallCommand = clsNextFastPackage.GetParamFromUninstallString(lsTempUninstallString);
                                                }
                                                if (lsMachineUninstallFilex86 == "")
                                                {
                                                    lsMachineUninstallFilex86 = clsNextFastPackage.GetExeFromUninstallString(lsTempUninstallString);
                                                }
                                                if (lsMachineUninstallFilex64 == "")
                                                {
                                                    lsMachineUninstallFilex64 = clsNextFastPackage.GetExeFromUninstallString(lsTempUninstallString);
                                                }
                                            }
                                        }

                                    }

                                }

                            }
                            //searching for silent uninstall command
                            foreach (DataRow loRow in loTable.Rows)
                            {
                                if (loRow["name"].ToString().ToLower().EndsWith("\\quietuninstallstring"))
                                {
                                    writeToLogFile("found " + loRow["name"].ToString());
                                    string lsTempUninstallString = "";
                                    if (!loRow["name"].ToString().Contains("\\wow6432node\\"))
                                    {
                                        lsArchitecture = "x64";
                                    }
                                    string lsUninstallKeyx = "";
                                    try
                                    {
                                        lsUninstallKeyx = loRow["name"].ToString().Substring(loRow["name"].ToString().ToLower().IndexOf("\\currentversion\\uninstall\\") + "\\currentversion\\uninstall\\".Length);
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        lsUninstallKeyx = lsUninstallKeyx.Substring(0, lsUninstallKeyx.ToLower().IndexOf("\\"));
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        lsTempUninstallString = loRow["value"].ToString();
                                    }
                                    catch
                                    {
                                    }
                                    // An entry whose key could not be cut out leaves everything
                                    // from the first pass unchanged.
                                    if (lsUninstallKeyx != "")
                                    {
                                        writeToLogFile("found qui " + lsUninstallKeyx);
                                        lsUninstallKey = lsUninstallKeyx;
                                        lsUninstallCommand = clsNextFastPackage.GetParamFromUninstallString(lsTempUninstallString);
                                        lsMachineUninstallFilex86 = clsNextFastPackage.GetExeFromUninstallString(lsTempUninstallString);
                                        lsMachineUninstallFilex64 = clsNextFastPackage.GetExeFromUninstallString(lsTempUninstallString);
                                    }

                                }

                            }
                        }
                    }
                }
                //second pass, find the maininstallfolder and exe
                foreach (DataTable loTable in loLegacyWiz.Tables)
                {
                    if (loTable.TableName == "Files_and_folders")
                    {
                        if(lsName.Contains("maininstall"))
                        { 
                        // Only runs for names containing maininstall, including
                        // usermaininstallfolder and usermaininstallexe. The first valid .exe under
                        // program files sets the machine folder and exe unless the shortcut pass
                        // already did, and the first valid .exe under \appdata\ sets the user
                        // folder and exe.
                        foreach (DataRow loRow in loTable.Select("name like '%.exe'", ""))
                            {
                               // checkvalid receives lsName, so the rules applied depend on the
                               // key being asked for; for example, maininstallexe also rejects
                               // .tmp paths.
                               if (loRow["name"].ToString().ToLower().Contains("program files") && checkvalid(lsName, loRow["name"].ToString()) && lsMainInstallFolderx64 == "" )
                               {
                                    try
                                    {
                                        lsMainInstallFolderx64 = Path.GetDirectoryName(loRow["name"].ToString());
                                        lsMainInstallExe = Path.GetFileName(loRow["name"].ToString());
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (loRow["name"].ToString().ToLower().Contains("\\appdata\\") && checkvalid(lsName, loRow["name"].ToString()) && lsUserInstallFolder == "")
                                {
                                    try
                                    {
                                        lsUserInstallFolder = Path.GetDirectoryName(loRow["name"].ToString());
                                        lsUserInstallExe = Path.GetFileName(loRow["name"].ToString());
                                    }
                                    catch
                                    {
                                    }
                                }
                            }

                        }
                    }
                    if (loTable.TableName == "Files_and_folders")
                    {
                        if (lsName.Contains("maininstall"))
                        {
                            // DLLs are a fallback for folders only. They fill the machine or user
                            // folder when no .exe did, but never the exe name.
                            foreach (DataRow loRow in loTable.Select("name like '%.dll'", ""))
                            {
                                if (loRow["name"].ToString().ToLower().Contains("program files") && checkvalid(lsName, loRow["name"].ToString()))
                                {
                                    try
                                    {
                                        if (lsMainInstallFolderx64 == "")
                                        {
                                            lsMainInstallFolderx64 = Path.GetDirectoryName(loRow["name"].ToString());
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (loRow["name"].ToString().ToLower().Contains("\\appdata\\") && checkvalid(lsName, loRow["name"].ToString()))
                                {
                                    try
                                    {
                                        if (lsUserInstallFolder == "")
                                        {
                                            lsUserInstallFolder = Path.GetDirectoryName(loRow["name"].ToString());
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure inside the scan, such as a malformed file or a missing column, is
                // logged. The values found so far are still formatted and returned.
                writeToLogFile("error ex " + ex.Message);
            }
        }

        writeToLogFile("finalize: usermainshortcut is " + lsUserShortcut);

        // These conversions run outside the try block, so their exceptions reach the caller. The
        // x86 uninstall file is formatted as x86 and the other paths as x64, while the exe names
        // and the main shortcut are returned unformatted.
        lsMainInstallFolderx64 = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(lsMainInstallFolderx64, "x64");
        lsMachineUninstallFilex86 = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(lsMachineUninstallFilex86, "x86");
        lsMachineUninstallFilex64 = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(lsMachineUninstallFilex64, "x64");
        lsUserShortcut = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(lsUserShortcut, "x64");
        lsUserInstallFolder = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(lsUserInstallFolder, "x64");
        writeToLogFile("finalizex: usermainshortcut is " + lsUserShortcut);
        // For uninstallcommand with no uninstall entry found, the install command taken from the
        // Applications table is used instead.
        if (lsName=="uninstallcommand" && lsUninstallCommand=="")
        {
            lsUninstallCommand = lsInstallCommand;
        }
        // Unknown names match no case, so the empty initial value is returned.
        switch (lsName)
        {
            case "architecture":
                lsReturnValue = lsArchitecture;
                break;
            case "installcommand":
                lsReturnValue = lsInstallCommand;
                break;
            case "uninstallcommand":
                lsReturnValue = lsUninstallCommand;
                break;
            case "uninstallfilex86":
                lsReturnValue = lsMachineUninstallFilex86;
                break;
            case "uninstallfilex64":
                lsReturnValue = lsMachineUninstallFilex64;
                break;
            case "maininstallfolderx64":
                lsReturnValue = lsMainInstallFolderx64;
                break;
            case "uninstallkey":
                lsReturnValue = lsUninstallKey;
                break;
            case "maininstallexe":
                lsReturnValue = lsMainInstallExe;
                break;
            case "filecount":
                lsReturnValue = liFileCount.ToString();
                break;
            case "registrycount":
                lsReturnValue = liRegistryCount.ToString();
                break;
            case "startdate":
                // T is copied literally into the output, giving a sortable local timestamp without
                // a time zone.
                lsReturnValue = ldStartDate.ToString("yyyy-MM-ddTHH:mm:ss");
                break;
            case "enddate":
                lsReturnValue = ldEndDate.ToString("yyyy-MM-ddTHH:mm:ss");
                break;
            case "displayname":
                lsReturnValue = lsDisplayName;
                break;
            case "publisher":
                lsReturnValue = lsPublisher;
                break;
            case "displayversion":
                lsReturnValue = lsDisplayVersion;
                break;
            case "mainshortcut":
                lsReturnValue = lsMainShortcut;
                break;
            case "usermainshortcut":
                lsReturnValue = lsUserShortcut;
                break;
            case "usermaininstallfolder":
                lsReturnValue = lsUserInstallFolder;
                break;
            case "useruninstallkey":
                lsReturnValue = lsUserUninstallKey;
                break;
            case "usermaininstallexe":
                lsReturnValue = lsUserInstallExe;
                break;
        }
        writeToLogFile("returning single value [" + lsName + "]=[" + lsReturnValue + "]");
        return lsReturnValue;
    }
    /// <summary>
    /// Decodes a base64 log, guesses its text encoding and classifies it as an msi, deploy or
    /// applstarts log, setting a status colour. For msi errors it also sets an error excerpt and an
    /// error item. The three checks are independent and run in order, so a log that matches several
    /// takes the type and colour of the last match. Ref values that no matching check touches keep
    /// the caller's values, and invalid base64 throws FormatException to the caller.
    /// </summary>
    public static void GetLogContent(string lsBase64String, ref clsWebElements.LogType loLogType, ref string lsColor, ref string lsDetectedLine, ref string lsDetectedItem)
    {
        byte[] loLogBytes = Convert.FromBase64String(lsBase64String);
        string lsLogContent;

        // A byte-order mark decides the encoding and is skipped: UTF-8 first, then UTF-16
        // little-endian, then big-endian.
        if (loLogBytes.Length >= 3 && loLogBytes[0] == 0xEF && loLogBytes[1] == 0xBB && loLogBytes[2] == 0xBF)
        {
            lsLogContent = Encoding.UTF8.GetString(loLogBytes, 3, loLogBytes.Length - 3);
        }
        else if (loLogBytes.Length >= 2 && loLogBytes[0] == 0xFF && loLogBytes[1] == 0xFE)
        {
            lsLogContent = Encoding.Unicode.GetString(loLogBytes, 2, loLogBytes.Length - 2);
        }
        else if (loLogBytes.Length >= 2 && loLogBytes[0] == 0xFE && loLogBytes[1] == 0xFF)
        {
            lsLogContent = Encoding.BigEndianUnicode.GetString(loLogBytes, 2, loLogBytes.Length - 2);
        }
        else
        {
            // Without a mark, the code counts zero bytes at odd offsets, where UTF-16LE text of
            // ASCII characters keeps its high bytes. More than a quarter of the length means
            // UTF-16LE: 100 bytes of such text have 50 zero odd bytes, and 50 > 25, while plain
            // UTF-8 text has none.
            int nulCount = 0;
            for (int i = 1; i < loLogBytes.Length; i += 2)
                if (loLogBytes[i] == 0) nulCount++;
            lsLogContent = (nulCount > loLogBytes.Length / 4)
                ? Encoding.Unicode.GetString(loLogBytes)
                : Encoding.UTF8.GetString(loLogBytes);
        }
        // Non-breaking spaces become ordinary spaces and zero-width spaces are removed, so the
        // phrase searches below are not broken by them.
        lsLogContent = lsLogContent.Replace("\u00A0", " ").Replace("\u200B", "");

        if (lsLogContent.IndexOf("MSI (c)", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            writeToLogFile("found msiexe.exe");
            lsColor = "#ffcc00";
            loLogType = clsWebElements.LogType.msi;
            // Searches are ordinal and ignore case. A success line switches to the success colour,
            // and an error marker found afterwards overrides it with the error colour.
            if (lsLogContent.IndexOf("Installation completed successfully.", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                lsColor = "#009600";
            }
            if (lsLogContent.IndexOf(" -- Error ", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                try
                {
                    // First takes 30 characters from the error marker, then tries 500. When fewer
                    // than 500 remain, the second Substring throws and the 30-character excerpt
                    // stays; when fewer than 30 remain, lsDetectedLine keeps its earlier value.
                    lsDetectedLine = lsLogContent.Substring(lsLogContent.IndexOf(" -- Error ", StringComparison.OrdinalIgnoreCase), 30);
                }
                catch
                {
                }
                try
                {
                    lsDetectedLine = lsLogContent.Substring(lsLogContent.IndexOf(" -- Error ", StringComparison.OrdinalIgnoreCase), 500);
                }
                catch
                {
                }

                if (lsDetectedLine.Contains("MSI (s)"))
                {
                    try
                    {
                        // The excerpt is cut before the next MSI (s) line, so only the error text
                        // remains.
                        lsDetectedLine = lsDetectedLine.Substring(0, lsDetectedLine.IndexOf("MSI (s)"));
                    }
                    catch
                    {
                    }
                }
                lsDetectedLine = lsDetectedLine.Replace(" -- Error ", "Error ");
                lsColor = "#f17b00";
                if (lsDetectedLine.StartsWith("Error "))
                {
                    // Keeps Error plus the next five characters, so Error 12345: details becomes
                    // Error 12345.
                    lsDetectedItem = lsDetectedLine.Substring(0, "Error ".Length + 5);
                    lsDetectedItem = lsDetectedItem.Trim();
                }
            }
        }

        if (lsLogContent.IndexOf("deploy.XSD", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            writeToLogFile("found deploy.xml");
            lsColor = "#ffcc00";
            loLogType = clsWebElements.LogType.deploy;
            if (lsLogContent.IndexOf("Test Result for detection rule: TRUE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                lsColor = "#009600";
            }
            // A FALSE detection result is checked after TRUE, so it wins when both appear, and it
            // also fills the excerpt.
            if (lsLogContent.IndexOf("Test Result for detection rule: FALSE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                lsDetectedLine = "Test Result for detection rule: FALSE";
                lsColor = "#f17b00";
            }
        }

        if (lsLogContent.IndexOf("At least one user is logged on", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // A log mentioning a logged-on user is typed applstarts and always gets the success
            // colour, overriding the colour from the earlier checks. The TRUE check inside sets
            // that same colour again.
            lsColor = "#009600";
            loLogType = clsWebElements.LogType.applstarts;
            if (lsLogContent.IndexOf("Test Result for detection rule: TRUE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                lsColor = "#009600";
            }
        }
    }

    /// <summary>
    /// Decides whether a path or command value is acceptable for the key lsName, returning true
    /// unless some rule rejects it. Every test is a lowercase substring match; some rules apply to
    /// every key and the rest only to keys containing installfolder or usermain, or equal to a
    /// specific main key. For example, with maininstallexe both C:\Users\x\app.exe and D:\tmp\a.tmp
    /// are rejected, while with usermaininstallexe the first passes unless it contains \temp\.
    /// </summary>
    public static bool checkvalid(string lsName,string lsValue)
    {
        writeToLogFile("checkvalid for name [" + lsName + "] -> " + lsValue);    
        bool lbReturn = true;
        // These five rules apply to every key. \edge matches any path segment that begins with
        // edge, not only one exact folder name.
        if (lsValue.ToLower().Contains("\\edge"))
        {
            lbReturn = false;
        }
        if (lsValue.ToLower().Contains("edge.exe"))
        {
            lbReturn = false;
        }
        if (lsValue.ToLower().Contains("updater.exe"))
        {
            lbReturn = false;
        }
        if (lsValue.ToLower().Contains("\\windowsdesktop-runtime"))
        {
            lbReturn = false;
        }
        if (lsValue.ToLower().Contains("\\vc_redist"))
        {
            lbReturn = false;
        }
        if (lsName.Contains("installfolder"))
        {
            if (lsValue.ToLower().Contains("\\windowsapps\\")) // microsoft store folder
            {
                lbReturn = false;
            }
            if (lsValue.ToLower().Contains("\\edgewebview\\")) // edge webview folder
            {
                lbReturn = false;
            }
            // For folders, uninstall or updater anywhere in the path, including in a file name,
            // rejects it.
            if (lsValue.ToLower().Contains("uninstall"))
            {
                lbReturn = false;
            }
            if (lsValue.ToLower().Contains("updater"))
            {
                lbReturn = false;
            }
        }
        if (lsName=="maininstallfolderx86" && lsValue.ToLower().Contains("c:\\users\\"))
        {
                lbReturn = false;
        }
        if (lsName == "maininstallfolderx64" && lsValue.ToLower().Contains("c:\\users\\"))
        {
            lbReturn = false;
        }
        if (lsName == "maininstallexe")
        {
            if (lsValue.ToLower().Contains("c:\\users\\"))
            {
                lbReturn = false;
            }
            if (lsValue.ToLower().Contains(".tmp"))
            {
                lbReturn = false;
            }
        }
        if (lsName == "mainshortcut" && lsValue.ToLower().Contains("c:\\users\\"))
        {
            lbReturn = false;
        }
        // Every user key, such as usermainshortcut, usermaininstallfolder or usermaininstallexe,
        // rejects paths in temp folders.
        if (lsName.Contains("usermain") && lsValue.ToLower().Contains("\\temp\\"))
        {
            lbReturn = false;
        }
        writeToLogFile("checkvalid is " + lbReturn.ToString());
        return lbReturn;
    }
    /// <summary>
    /// Builds a cached copy of a snapshot next to it, holding eight tables fetched through
    /// clsWebElements.robottaskGetDataSnapshotsContent. An existing enhanced file is never rebuilt,
    /// so removing it is the only way this method refreshes it. Nothing is written when both the
    /// file and registry tables are empty, so such a snapshot is fetched again on every call.
    /// </summary>
    public static void CreateEnhancedSnapshot(string lsXMLSnapshotFile, string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
    {
        writeToLogFile("createenhancedsnapshot source " + lsXMLSnapshotFile);
        writeToLogFile("createenhancedsnapshot destination " + lsXMLSnapshotFile.Replace(".xmlsnapshot", ".xmlsnapshotenhanced"));

        // Replace changes every occurrence of .xmlsnapshot in the path, including any in folder
        // names.
        if (!File.Exists(lsXMLSnapshotFile.Replace(".xmlsnapshot", ".xmlsnapshotenhanced")))
        {
            DataTable dtMeta = clsWebElements.robottaskGetDataSnapshotsContent(lsClientId, lsXMLSnapshotFile, "meta", lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
            writeToLogFile("must recache metatable done " + dtMeta.Rows.Count.ToString());

            DataTable dtFile = clsWebElements.robottaskGetDataSnapshotsContent(lsClientId, lsXMLSnapshotFile, "Files_and_folders", lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
            writeToLogFile("must recache filetable done " + dtFile.Rows.Count.ToString());

            DataTable dtRegistry = clsWebElements.robottaskGetDataSnapshotsContent(lsClientId, lsXMLSnapshotFile, "Registry", lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
            writeToLogFile("must recache loRegistryTable done " + dtRegistry.Rows.Count.ToString());

            DataTable dtSignatures = clsWebElements.robottaskGetDataSnapshotsContent(lsClientId, lsXMLSnapshotFile, "Signatures", lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
            writeToLogFile("must recache loSignaturesTable done " + dtSignatures.Rows.Count.ToString());

            DataTable dtLogs = clsWebElements.robottaskGetDataSnapshotsContent(lsClientId, lsXMLSnapshotFile, "Logs", lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
            writeToLogFile("must recache loLogsTable done " + dtLogs.Rows.Count.ToString());

            DataTable dtApplications = clsWebElements.robottaskGetDataSnapshotsContent(lsClientId, lsXMLSnapshotFile, "Applications", lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
            writeToLogFile("must recache loApplicationsTable done " + dtApplications.Rows.Count.ToString());

            DataTable dtNetwork = clsWebElements.robottaskGetDataSnapshotsContent(lsClientId, lsXMLSnapshotFile, "Network", lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
            writeToLogFile("must recache loNetworkTable done " + dtNetwork.Rows.Count.ToString());

            DataTable dtEventlog = clsWebElements.robottaskGetDataSnapshotsContent(lsClientId, lsXMLSnapshotFile, "Eventlog", lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
            writeToLogFile("must recache loEventlogTable done " + dtEventlog.Rows.Count.ToString());
            writeToLogFile("found registry table: " + dtRegistry.Rows.Count.ToString());
            writeToLogFile("found file table: " + dtFile.Rows.Count.ToString());
            // Only the file and registry tables decide whether the result is worth caching; the
            // other six may be empty.
            if (dtFile.Rows.Count > 0 || dtRegistry.Rows.Count > 0)
            {
                try
                {
                    DataSet ds = new DataSet();
                    // Adding a table that already belongs to another DataSet, or two tables with
                    // the same name, throws. The catch logs it and no file is written.
                    ds.Tables.Add(dtMeta);          //meta table
                    ds.Tables.Add(dtFile);          //Files_and_folders table
                    ds.Tables.Add(dtSignatures);    //Signatures table
                    ds.Tables.Add(dtLogs);          //Logs table
                    ds.Tables.Add(dtRegistry);      //Registry table
                    ds.Tables.Add(dtApplications);  //Applications table
                    ds.Tables.Add(dtNetwork);       //Network table
                    ds.Tables.Add(dtEventlog);       //Eventlog table
                    // WriteSchema embeds the schema, so column types survive when the file is read
                    // back with ReadXml.
                    ds.WriteXml(lsXMLSnapshotFile.Replace(".xmlsnapshot", ".xmlsnapshotenhanced"), XmlWriteMode.WriteSchema);
                }
                catch (Exception ex)
                {
                    writeToLogFile("error " + ex.Message);
                }
            }

        }
        writeToLogFile("createenhancedsnapshot done ");
    }
    /// <summary>
    /// Appends a line stamped with the local time to testresultx.log in the temp folder, opening
    /// and closing the file on every call. Failures while writing are swallowed, so a locked or
    /// unwritable log does not stop the caller.
    /// </summary>
    public static void writeToLogFile(string logMessage)
    {
        string logline = string.Empty, path = Environment.ExpandEnvironmentVariables(@"%temp%\testresultx.log");
        logline = string.Format("{0}: {1}", DateTime.Now, logMessage);
        try
        {
            StreamWriter loStreamWriter;

            if (!File.Exists(path))
            {
                // A new StreamWriter creates the file and File.AppendText appends to an existing
                // one; both write UTF-8.
                loStreamWriter = new StreamWriter(path);
            }
            else
            {
                loStreamWriter = File.AppendText(path);
            }
            loStreamWriter.WriteLine(logline);
            loStreamWriter.Close();
        }
        catch
        {
        }
    }


}
}
