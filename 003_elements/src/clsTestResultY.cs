using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Data;
using System.Net;
using System.Xml.Linq;
using OffregLib;

namespace elements
{
    public class clsTestResultY
    {
        // Known folders and the placeholders that replace them
        private static readonly Dictionary<string, string> Placeholders =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "%MsixPackageRoot%", @"C:\Program Files\WindowsApps" },
                { "[{ProgramFilesCommonX86}]", @"C:\Program Files (x86)\Common Files" },
                { "[{ProgramFilesCommonX64}]", @"C:\Program Files\Common Files" },
                { "[{ProgramFilesX86}]", @"C:\Program Files (x86)" },
                { "[{ProgramFilesX64}]", @"C:\Program Files" },
                { "[{SystemX64}]", @"C:\WINDOWS\system32" },
                { "[{SystemX86}]", @"C:\WINDOWS\SysWOW64" },
                { "[{Windows}]", @"C:\WINDOWS" }
            };

        /// <summary>
        /// Unescapes doubled backslashes and escaped quotes, then swaps known absolute folders for
        /// their placeholders.
        /// </summary>
        private static string CleanUpRegistryString(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;

            input = input.Replace(@"\\", @"\").Replace("\\\"", "\"");

            // Replacement follows dictionary order, so a longer path must come before any prefix
            // of it. For example, "C:\Program Files (x86)\Common Files" has to be replaced before
            // "C:\Program Files (x86)", or it would become "[{ProgramFilesX86}]\Common Files". The
            // match is case-sensitive.
            foreach (var kvp in Placeholders)
                input = input.Replace(kvp.Value, kvp.Key);

            return input;
        }

        private static readonly Dictionary<string, OffregLib.RegValueType> RegTypeMap =
            new Dictionary<string, OffregLib.RegValueType>(StringComparer.OrdinalIgnoreCase)
            {
                { "REG_SZ", OffregLib.RegValueType.REG_SZ },
                { "REG_EXPAND_SZ", OffregLib.RegValueType.REG_EXPAND_SZ },
                { "REG_MULTI_SZ", OffregLib.RegValueType.REG_MULTI_SZ },
                { "REG_DWORD", OffregLib.RegValueType.REG_DWORD },
                { "REG_QWORD", OffregLib.RegValueType.REG_QWORD },
                { "REG_BINARY", OffregLib.RegValueType.REG_BINARY }
            };

        private static byte[] ParseHexBytes(string hex)
        {
            // Accepts comma- or whitespace-separated hex pairs such as "01,ff". Any part that is
            // not hex throws FormatException.
            string[] parts = hex.Split(new[] { ',', ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] bytes = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                bytes[i] = Convert.ToByte(parts[i], 16);
            return bytes;
        }

        /// <summary>
        /// Builds an offline registry hive from the "Registry" table of a snapshot XML and saves it
        /// to hiveExport. Only rows marked shelper_valid "true" with Info "add" or "changed" are
        /// written. Rows under other hives, and rows that fail, are skipped, and failures are
        /// logged by name.
        /// </summary>
        public static void createMSIXRegistryFromSnapshot(string xmlPath, string hiveExport)
        {
            // hivePath is only logged. Values are written under the hive root.
            string hivePath = @"Software\" + Guid.NewGuid().ToString();
            writeToLogFile("createMSIXRegistryFromSnapshot hivepath is " + hivePath);
            // Load registry XML from snapshot file
            DataSet ds = new DataSet();
            ds.ReadXml(xmlPath);
            DataTable t = ds.Tables["Registry"];

            using (OffregHive hive = OffregHive.Create())
            {
                OffregKey root = hive.Root;

                foreach (DataRow r in t.Rows)
                {
                    string logname = "";
                    // The name is read separately, in its own try, so the error log can still say
                    // which row failed.
                    try { logname = r["Name"].ToString(); } catch { }

                    string valid = "";
                    try { valid = r["shelper_valid"].ToString(); } catch { }

                    if (valid != "true")
                        continue;

                    try
                    {
                        // Extract raw values
                        string full = r["Name"] as string; // e.g. HKEY_LOCAL_MACHINE\SOFTWARE\Glavsoft\PowerVNC
                        string key = r["Key"] as string; // e.g. PowerVNC Client
                        string value = r["Value"] as string; // e.g. "23.5.9"
                        string type = r["Type"] as string; // e.g. REG_SZ
                        string info = r["Info"] as string; // e.g. add

                        if (info != "add" && info != "changed")
                            continue;

                        if (string.IsNullOrEmpty(full) || string.IsNullOrEmpty(type))
                            continue;

                        // Step 1: Build relative path
                        string relative = key != null && full.EndsWith(key)
                            ? full.Substring(0, full.Length - key.Length)
                            : full;

                        // "@" marks the default value, which is written with a null name.
                        if (key == "@")
                            key = null;
                        else
                            key = CleanUpRegistryString(key);

                        if (value == null)
                            value = "";
                        else
                            value = CleanUpRegistryString(value);

                        // Step 2: Map HKLM to root
                        string mappedPath = null;
                        // Substring assumes a "\" follows the hive name. A bare
                        // "HKEY_LOCAL_MACHINE" throws, and the row is logged as an error.
                        if (relative.StartsWith("HKEY_LOCAL_MACHINE"))
                            mappedPath = @"REGISTRY\MACHINE\" + relative.Substring("HKEY_LOCAL_MACHINE\\".Length);
                        else if (relative.StartsWith("HKEY_CURRENT_USER"))
                            mappedPath = @"REGISTRY\USER\" + relative.Substring("HKEY_CURRENT_USER\\".Length);
                        else
                            continue;
                        // Step 3: Create subkey tree
                        OffregKey parent = root;
                        // Creates or opens each path segment in turn. Empty segments from doubled
                        // or trailing separators are skipped.
                        foreach (var part in mappedPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
                            parent = parent.CreateSubKey(part);

                        // Step 4: Determine RegValueType
                        RegValueType rt;
                        // Type names not in the map are written as REG_SZ.
                        if (!RegTypeMap.TryGetValue(type, out rt))
                            rt = RegValueType.REG_SZ;

                        // Step 5: Write value depending on type
                        switch (rt)
                        {
                            case RegValueType.REG_MULTI_SZ:
                                // Multi-strings are split on NUL, and empty entries are dropped.
                                string[] splittedString = value.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                                parent.SetValue(key, splittedString, rt);
                                break;
                            case RegValueType.REG_DWORD:
                                // The DWORD text is parsed as hex. BitConverter writes the bytes
                                // in machine order, which is little-endian on Windows.
                                parent.SetValue(key, BitConverter.GetBytes(Convert.ToInt32(value, 16)), rt);
                                break;
                            case RegValueType.REG_BINARY:
                            case RegValueType.REG_QWORD:
                                // QWORD values are written from their hex byte text in the listed
                                // order, so the text must already be 8 bytes in little-endian
                                // order.
                                parent.SetValue(key, ParseHexBytes(value), rt);
                                break;
                            default: // REG_SZ, REG_EXPAND_SZ, REG_LINK, REG_FULL_RESOURCE_DESCRIPTOR, REG_RESOURCE_REQUIREMENTS_LIST
                                parent.SetValue(key, value, rt);
                                break;
                        }
                    }
                    catch (Exception err)
                    {
                        writeToLogFile("createMSIXRegistryFromSnapshot error 0 " + logname + "   " + err.Message);
                    }
                }
                try
                {
                    // The old export is deleted first, because saving over an existing file can
                    // fail. Errors from the delete and the save are both swallowed, so "export ok"
                    // is logged either way.
                    File.Delete(hiveExport);
                }
                catch
                {
                }

                try
                {
                    // The two numbers are the major and minor hive format version passed to
                    // OffregLib.
                    hive.SaveHive(hiveExport, 5, 1);
                }
                catch
                {

                }
            }
            writeToLogFile("createMSIXRegistryFromSnapshot export ok");
        }

        /// <summary>
        /// Applies the same transformation as CleanUpRegistryString, using its own copy of the
        /// placeholder table. The order must be kept the same way.
        /// </summary>
        private static string removeEscapeAddPlaceholders(string value)
        {
            Dictionary<string, string> placeholders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                        {
                             { "%MsixPackageRoot%", @"C:\Program Files\WindowsApps" },
                    { "[{ProgramFilesCommonX86}]", @"C:\Program Files (x86)\Common Files" },
                    { "[{ProgramFilesCommonX64}]", @"C:\Program Files\Common Files" },
                    { "[{ProgramFilesX86}]", @"C:\Program Files (x86)" },
                    { "[{ProgramFilesX64}]", @"C:\Program Files" },
                    { "[{SystemX64}]", @"C:\WINDOWS\system32" },
                    { "[{SystemX86}]", @"C:\WINDOWS\SysWOW64" },
                    { "[{Windows}]", @"C:\WINDOWS" }
            };

            if (!string.IsNullOrEmpty(value))
            {
                // 1️⃣ Replace double backslashes with single backslashes
                value = value.Replace(@"\\", @"\");

                // 2️⃣ Replace escaped quotes with real quotes
                value = value.Replace("\\\"", "\"");

                // 3️⃣ Replace actual paths with predefined placeholders
                foreach (var kvp in placeholders)
                {
                    value = value.Replace(kvp.Value, kvp.Key);
                }
            }

            return value;
        }



        /// <summary>
        /// Appends a timestamped line to testresultx.log in %temp%. Any I/O error is swallowed, so
        /// logging never throws.
        /// </summary>
        public static void writeToLogFile(string logMessage)
        {

            string lsLogMessage = string.Empty;
            string lsLogFileName = System.Environment.ExpandEnvironmentVariables("%temp%") + "\\testresultx.log";
            lsLogMessage = string.Format("{0}: {1}", DateTime.Now, logMessage);

            try
            {
                StreamWriter lwText;

                if (!File.Exists(lsLogFileName))
                {
                    lwText = new StreamWriter(lsLogFileName);
                }
                else
                {
                    lwText = File.AppendText(lsLogFileName);
                }
                lwText.WriteLine(lsLogMessage);
                lwText.Close();
            }
            catch
            {
            }
        }

        public static string gethello()
        {
            return ("hello");
        }
        /// <summary>
        /// Returns every line of the file that contains lsPath, case-insensitively. Any "|" inside
        /// a line is removed, and each line is followed by "|". An empty lsPath, a missing file or
        /// a read error gives "".
        /// </summary>
        public static string GetValueFromAnyFile(string lsType, string lsLookForItem, string lsPath, string lsName, string lsParameter0, string lsParameter1, string lsFileName)
        {
            String temp = "";
            writeToLogFile("filename is: " + lsFileName);

            try
            {
                if (lsPath != "")
                {
                    foreach (string line in File.ReadAllLines(lsFileName))
                    {
                        if (line.ToLower().Contains(lsPath.ToLower()))
                        {
                            writeToLogFile("getvaluefromanyfile " + lsPath + " found!!!");
                            temp = temp + line.Replace("|", "") + "|";
                        }
                    }

                }
            }
            catch
            {
            }
            writeToLogFile("returning " + temp);
            return (temp);
        }

        /// <summary>
        /// Retrieves sorted, distinct registry, file, folder or meta values
        /// from a snapshot difference file, joined with "|".
        /// </summary>
        public static string GetValueFromDiffFileNew(
            string lsType,
            string lsLookForItem,
            string lsPath,
            string lsName,
            string lsAction,
            string lsParameter0,
            string lsParameter1,
            string lsFileName,
            ref DataTable loFileExclusionTable)
        {
            string lsReturnValue = "";

            try
            {
                if (!glXDocs.ContainsKey(lsFileName))
                {
                    if (!File.Exists(lsFileName)) return "";
                    else glXDocs[lsFileName] = XDocument.Load(lsFileName);
                }
                var doc = glXDocs[lsFileName];

                var pathList = new List<string>();
                if (lsType == "registry")
                {
                    // define which registry change actions you allow
                    var validActions = new[] { "added", "valueschanged" };
                    // The "added" action narrows registry matches to newly added keys. Otherwise
                    // keys whose values changed also count.
                    if (lsAction == "added")
                    {
                        validActions = new[] { "added" };
                    }

                    // first gather every <key> under any registrydifferences root element
                    var allKeys = doc.Root
                                     .Elements("registrydifferences")
                                     .Descendants("key")
                                     .Where(d => ((string)d.Attribute("name")).ToLower().Contains(lsPath.ToLower()))
                                     .Where(d => validActions.Contains((string)d.Attribute("action")));
                    if (lsLookForItem == "key")
                    {
                        foreach (var keyElement in allKeys)
                        {
                            string fullKey = keyElement.Attribute("name").Value;
                            // strip off the subkey after the last “\”
                            pathList.Add(fullKey.Substring(fullKey.ToLower().LastIndexOf("\\") + 1));
                        }
                    }

                    if (lsLookForItem == "name")
                    {
                        // next drill into all elements below those,
                        // grab each element whose name attribute contains lsName
                        var nameKeys = allKeys
                                       .Descendants()
                                       .Where(d => (string)d.Attribute("name") != null)
                                       .Where(d => ((string)d.Attribute("name")).Contains(lsName));
                        foreach (var keyElement in nameKeys)
                        {
                            string lsHolderName = "";
                            try
                            {
                                // The owning key is taken as the grandparent element. If that
                                // structure is missing, the holder name stays "" and fails any
                                // non-empty path test.
                                lsHolderName = keyElement.Parent.Parent.Attribute("name").Value.ToString();
                            }
                            catch
                            {
                            }
                            bool lbValid = true;
                            if (lsPath != "")
                            {
                                lbValid = false;
                                if (lsHolderName.ToLower().Contains(lsPath.ToLower())) lbValid = true;
                            }
                            if (lbValid)
                                pathList.Add(keyElement.Attribute("name").Value);
                        }
                    }

                    if (lsLookForItem == "value")
                    {
                        // for values, use the elements whose name attribute contains lsName
                        var valueElements = allKeys
                                            .Descendants()
                                            .Where(d => (string)d.Attribute("name") != null)
                                            .Where(d => ((string)d.Attribute("name")).Contains(lsName));
                        foreach (var valueElement in valueElements)
                        {
                            string lsHolderName = "";
                            try
                            {
                                lsHolderName = valueElement.Parent.Parent.Attribute("name").Value.ToString();
                            }
                            catch
                            {
                            }
                            bool lbValid = true;
                            if (lsPath != "")
                            {
                                lbValid = false;
                                if (lsHolderName.ToLower().Contains(lsPath.ToLower())) lbValid = true;
                            }

                            // now grab the raw text of that element
                            string rawVal = valueElement.Value;
                            // and if it’s quoted, strip off exactly one leading and one trailing "
                            try
                            {
                                // Removes exactly one pair of surrounding quotes. A value that is
                                // just one quote character becomes empty.
                                if (rawVal.StartsWith("\"") && rawVal.EndsWith("\""))
                                    rawVal = rawVal.Substring(1, rawVal.Length - 2);
                            }
                            catch
                            {
                                // if something goes wrong, just keep the raw text
                            }
                            if (lbValid)
                                pathList.Add(rawVal);
                        }
                    }
                }
                else
                {
                    // only <file action="added"> under any filedifferences root element
                    var fileElements = doc.Root
                                          .Elements("filedifferences")
                                          .Descendants("file")
                                          .Where(d => (string)d.Attribute("action") == "added");

                    if (lsType == "folder")
                    {
                        foreach (var fileEl in fileElements)
                        {
                            string fullPath = fileEl.Element("fullname").Value;
                            string lcaseFullpath = fullPath.ToLower();

                            string dir = Path.GetDirectoryName(fullPath);

                            // Reports the directory of an added .exe or .dll only when it lies
                            // under a ":\program " folder or an MSIX VFS ProgramFiles folder. The
                            // extension test is a substring match.
                            if (dir.ToLower().Contains(":\\program ") || dir.ToLower().Contains("\\vfs\\programfiles"))
                            {
                                if (lcaseFullpath.Contains(".exe") || lcaseFullpath.Contains(".dll"))
                                {
                                    pathList.Add(dir);
                                }

                            }
                        }

                    }
                    else if (lsType == "meta")
                    {
                        var xsubs = doc.Root
                                      .Elements("metainformation")
                                      .Descendants("meta")
                                      .Where(d => ((string)d.Element("name")).ToLower().Contains(lsPath.ToLower()));
                        foreach (var xsub in xsubs)
                        {
                            pathList.Add(xsub.Element("value").Value);
                        }
                    }
                    else if (lsType == "file")
                    {
                        foreach (var sub in fileElements)
                        {
                            string lsParentdirectory = sub.Element("fullname").Value;
                            string lsCasedParentDirectory = lsParentdirectory.ToLower();

                            bool lbIsValid = true;
                            // Added files under these temp, cache, prefetch, Defender and
                            // package-cache folders are never reported.
                            var excludedPaths = new[] { "\\appdata\\local\\temp\\", "\\appdata\\local\\microsoft\\windows\\caches\\", @"\appdata\local\packages\", "\\microsoft\\windows defender\\", @"\windows\prefetch\", "\\asdcache\\", @"\windows\temp\", @"\package cache\" };

                            foreach (string itestit in excludedPaths)
                            {
                                if (lsCasedParentDirectory.Contains(itestit))
                                {
                                    lbIsValid = false;
                                    break;
                                }
                            }

                            foreach (DataRow ltestit in loFileExclusionTable.Rows)
                            {
                                // Exclusion values are lower-cased and "%" is removed before the
                                // substring test.
                                if (lsCasedParentDirectory.Contains(ltestit["sValue"].ToString().ToLower().Replace("%", "")))
                                {
                                    lbIsValid = false;
                                }
                            }

                            if (lbIsValid)
                            {
                                if (lsPath == "DesktopShortcuts")
                                {
                                    if (lsCasedParentDirectory.Contains(@"\desktop\") && lsCasedParentDirectory.Contains(@".lnk"))
                                    {
                                        pathList.Add(lsParentdirectory);
                                    }
                                }
                                else if (lsPath == "StartMenuShortcuts")
                                {
                                    if (lsCasedParentDirectory.Contains(@"\start menu\") &&
      (lsCasedParentDirectory.Contains(@".lnk") || lsCasedParentDirectory.Contains(@".url")))
                                    {
                                        // Start menu shortcuts are reported by file name, while
                                        // desktop shortcuts keep the full path.
                                        pathList.Add(Path.GetFileName(lsParentdirectory));
                                    }
                                }
                                else
                                {
                                    if (lsLookForItem == "name")
                                    {
                                        if (lsCasedParentDirectory.Contains(lsPath.ToLower()))
                                        {
                                            pathList.Add(lsParentdirectory);
                                        }
                                    }
                                    else if (lsLookForItem == "extension")
                                    {
                                        // An empty extension reports every remaining added file,
                                        // except those under update or client cache folders. Those
                                        // two folders are excluded for ".exe" too.
                                        if (lsPath == "")
                                        {
                                            if (lsCasedParentDirectory.Contains(@"\softwaredistribution\") || lsCasedParentDirectory.Contains(@"\ccmcache\"))
                                            {
                                                lbIsValid = false;
                                            }
                                            if (lbIsValid)
                                            {
                                                pathList.Add(lsParentdirectory);
                                            }
                                        }
                                        else if (lsCasedParentDirectory.EndsWith(lsPath.ToLower()))
                                        {

                                            if (lsPath.ToLower().EndsWith("exe"))
                                            {
                                                if (lsCasedParentDirectory.Contains(@"\softwaredistribution\") || lsCasedParentDirectory.Contains(@"\ccmcache\"))
                                                {
                                                    lbIsValid = false;
                                                }
                                            }

                                            if (lbIsValid)
                                            {
                                                pathList.Add(lsParentdirectory);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // sort & join
                string[] sorted = pathList.Distinct().ToArray();
                Array.Sort(sorted, StringComparer.InvariantCulture);
                lsReturnValue = string.Join("|", sorted);
            }
            catch
            {
                // fallback to empty
            }

            return lsReturnValue;
        }



        /// <summary>
        /// Older streaming variant of the diff query. Registry lookups scan the file text and its
        /// raw inner XML. File, folder and meta lookups use the passed XmlDocument. The output is
        /// "|"-joined and sorted, with no de-duplication for every target.
        /// </summary>
        public static string GetValueFromDiffFile2(string lsType, string lsLookForItem, string lsPath, string lsName, string lsParameter0, string lsParameter1, string lsFileName, ref XmlDocument document, ref DataTable loFileExclusionTable)
        {

            String temp = "";
            String mysecret = "";
            writeToLogFile("getvaluefromdifffile: " + lsType + " item: " + lsLookForItem + " path: " + lsPath + " name: " + lsName + " 0:[" + lsParameter0 + "] 1:[" + lsParameter1 + "]");
            string lsHits = "";
            string lsShortcutHits = "";
            string lsShortcutHitsB = "";
            long lgFileSize = 0;

            if (System.IO.File.Exists(lsFileName))
            {
                writeToLogFile("found file " + lsFileName);
                bool xprecheck = true;
                // Does a quick text pre-check before parsing. A "key" lookup needs lsPath, and
                // lsName when it is given, to appear somewhere in the lower-cased file.
                string textx = System.IO.File.ReadAllText(lsFileName);
                textx = textx.ToLower();

                if (lsType == "registry")
                {
                    switch (lsLookForItem)
                    {
                        case "key":
                            xprecheck = false;
                            if (lsPath != "")
                            {
                                if (textx.ToLower().Contains(lsPath.ToLower()))
                                {
                                    xprecheck = true;
                                }
                            }
                            if (xprecheck)
                            {
                                if (lsName != "")
                                {
                                    if (!textx.ToLower().Contains(lsName.ToLower()))
                                    {
                                        xprecheck = false;
                                    }
                                }
                            }


                            break;
                        case "name":

                            if (textx.ToLower().Contains(lsName.ToLower()))
                            {
                                xprecheck = true;
                            }
                            break;

                    }
                }
                writeToLogFile("precheck is2: " + xprecheck.ToString());
                if (xprecheck)
                {

                    switch (lsType)
                    {
                        case "registry":

                            try
                            {
                                XmlReaderSettings xsettings = new XmlReaderSettings();
                                xsettings.IgnoreWhitespace = true;
                                xsettings.IgnoreComments = true;
                                string xlastkeyname = "";
                                string actioname = "";
                                XmlReader xreader = XmlReader.Create(lsFileName, xsettings);


                                while (xreader.Read())
                                {

                                    if (((xreader.NodeType == XmlNodeType.Element) && (xreader.LocalName == "key")))
                                    {
                                        xlastkeyname = "";
                                        actioname = "";
                                        try
                                        {
                                            xlastkeyname = xreader.GetAttribute("name");
                                        }
                                        catch
                                        {
                                        }

                                        try
                                        {
                                            actioname = xreader.GetAttribute("action");
                                        }
                                        catch
                                        {
                                        }

                                        if (xlastkeyname.ToLower().Contains(lsPath.ToLower()) )
                                        {
                                            if (actioname == "added" || actioname == "valueschanged" )
                                            {
                                                if (lsLookForItem == "value")
                                                {
                                                }
                                                else if (lsLookForItem == "key")
                                                {

                                                    writeToLogFile("found key: parameter0: [" + lsParameter0 + "], parameter1: [" + lsParameter1 + "]");
                                                    try
                                                    {
                                                        // Takes the key name text after lsParameter0. If it
                                                        // is not found, IndexOf gives -1 and the slice
                                                        // starts at lsParameter0.Length - 1. Any exception
                                                        // keeps the previous mysecret.
                                                        mysecret = xlastkeyname.Substring(xlastkeyname.ToLower().IndexOf(lsParameter0.ToLower()) + lsParameter0.Length);

                                                    }
                                                    catch
                                                    {
                                                    }

                                                    writeToLogFile("found key: " + mysecret);

                                                    if (!temp.ToLower().Contains(mysecret.ToLower() + "|"))
                                                    {
                                                        temp = temp + mysecret + "|";
                                                    }

                                                } else if (lsLookForItem == "name")
                                                {
                                                    writeToLogFile("name: " + lsName);
                                                    string myxml = xreader.ReadInnerXml().ToString();
                                                    // The inner XML is split on ' name="', so each piece
                                                    // starts with a name attribute value. The element
                                                    // type is inferred from the tag at the end of the
                                                    // previous piece.
                                                    string[] mytemp1 = myxml.Split(new string[] { " name=\"" }, StringSplitOptions.None);
                                                    string mylastkeyname = "";
                                                    string mylastline = "";


                                                    foreach (string mytemp in mytemp1)
                                                    {
                                                        string mytype;

                                                        string innerhtmlit = mytemp;
                                                        writeToLogFile("innerhtmlit: " + innerhtmlit);

                                                        mytype = "key";
                                                        if (mylastline.Contains("<key"))
                                                        {
                                                            mytype = "key";
                                                            mylastkeyname = innerhtmlit;
                                                            writeToLogFile("settings lastkeyname to " + innerhtmlit);
                                                        }
                                                        if (mylastline.Contains("<value "))
                                                        {
                                                            mytype = "value";
                                                        }
                                                        if (mylastline.Contains("<values "))
                                                        {
                                                            mytype = "values";
                                                        }
                                                        if (innerhtmlit.StartsWith(lsName))
                                                        {
                                                            writeToLogFile("i have a hit: " + innerhtmlit + "(" + lsName + ")  lsMyType is " + mytype);
                                                            writeToLogFile("old value is " + mylastline);
                                                            writeToLogFile("lastkeyname is: " + mylastkeyname + " - looking for " + lsPath);

                                                            var xxbuntoxd = true;
                                                            if (lsPath != "" && mylastkeyname != "")
                                                            {
                                                                xxbuntoxd = false;
                                                                if (mylastkeyname.ToLower().Contains(lsPath.ToLower()))
                                                                {
                                                                    xxbuntoxd = true;
                                                                }
                                                            }
                                                            if (xxbuntoxd)
                                                            {
                                                                string mysecret2 = "";
                                                                try
                                                                {
                                                                    // Pulls the quoted text between '">"' and the next
                                                                    // '"</'. For example, 'Foo">"1.0"</value>' gives
                                                                    // "1.0".
                                                                    mysecret2 = innerhtmlit.Substring(innerhtmlit.IndexOf("\">\"") + "\">\"".Length);
                                                                }
                                                                catch
                                                                {
                                                                }
                                                                try
                                                                {
                                                                    mysecret2 = mysecret2.Substring(0, mysecret2.IndexOf("\"</"));
                                                                }
                                                                catch
                                                                {
                                                                }

                                                                writeToLogFile("final value is: " + mysecret2);
                                                                // Each hit replaces temp, so only the last match is
                                                                // returned.
                                                                temp = mysecret2 + "|";


                                                                writeToLogFile("looking for " + lsName + " in " + innerhtmlit);
                                                                writeToLogFile("success: " + innerhtmlit);
                                                                writeToLogFile("lastkeyname: " + mylastkeyname);
                                                            }
                                                        }
                                                        mylastline = innerhtmlit;
                                                    }


                                                }
                                            }
                                        }
                                    }





                                }
                            }
                            catch
                            {
                            }

                            break;
                        case "folder":

                            foreach (XmlNode node in document.DocumentElement.ChildNodes)
                            {
                                if (node.Name == "filedifferences")
                                {
                                    foreach (XmlNode x in node.ChildNodes)
                                    {
                                        String laction = "";
                                        String lfullname = "";
                                        try
                                        {
                                            laction = x.Attributes["action"].Value;
                                        }
                                        catch
                                        {
                                        }
                                        if (laction == "added" )
                                        {
                                            foreach (XmlNode x1 in x.ChildNodes)
                                            {
                                                if (x1.Name == "fullname")
                                                {
                                                    lfullname = x1.InnerText;
                                                    bool lbIsGood = false;
                                                    string lsDirectory = "";
                                                    try
                                                    {
                                                        lsDirectory = Path.GetDirectoryName(lfullname);
                                                    }
                                                    catch
                                                    {
                                                    }
                                                    if (lfullname.ToLower().Contains(".exe") || lfullname.ToLower().Contains(".dll"))
                                                    {
                                                        if (lsDirectory.ToLower().Contains(@":\program "))
                                                        {
                                                            lbIsGood = true;
                                                        }
                                                        if (lsDirectory.ToString().Contains(@"\start"))
                                                        {
                                                            lbIsGood = false;
                                                        }
                                                    }




                                                    if (lbIsGood)
                                                    {
                                                        writeToLogFile("found path: " + lsDirectory);
                                                    }

                                                    if (lbIsGood && (!temp.ToLower().Contains(lsDirectory.ToLower() + "|")))
                                                    {
                                                        temp = temp + lsDirectory + "|";
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            break;
                        case "meta":

                            foreach (XmlNode node in document.DocumentElement.ChildNodes)
                            {
                                if (node.Name == "metainformation")
                                {
                                    foreach (XmlNode x in node.ChildNodes)
                                    {

                                        switch (lsPath)
                                        {
                                            case "Date":
                                                if (x.ChildNodes[0].InnerText == "Date")
                                                {
                                                    temp = x.ChildNodes[1].InnerText;
                                                }
                                                break;
                                            case "OS":
                                                if (x.ChildNodes[0].InnerText == "OS")
                                                {
                                                    temp = x.ChildNodes[1].InnerText;
                                                }
                                                break;
                                            case "OSArchitecture":
                                                if (x.ChildNodes[0].InnerText == "OSArchitecture")
                                                {
                                                    temp = x.ChildNodes[1].InnerText;
                                                }
                                                break;
                                            case "ComputerName":
                                                if (x.ChildNodes[0].InnerText == "ComputerName")
                                                {
                                                    temp = x.ChildNodes[1].InnerText;
                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                            break;
                        case "file":
                            foreach (XmlNode node in document.DocumentElement.ChildNodes)
                            {
                                if (node.Name == "filedifferences")
                                {
                                    long lgOverallfilesize = 0;
                                    long lgFileCount = 0;
                                    foreach (XmlNode x in node.ChildNodes)
                                    {
                                        String action = "";
                                        String fullname = "";
                                        try
                                        {
                                            action = x.Attributes["action"].Value;
                                        }
                                        catch
                                        {
                                        }
                                        if (action == "added")
                                        {
                                            bool lbIsGood = true;
                                            foreach (XmlNode x1 in x.ChildNodes)
                                            {
                                                if (x1.Name == "fullname")
                                                {
                                                    fullname = x1.InnerText;
                                                }
                                                if (fullname.ToLower().Contains(@"\appdata\local\temp\"))
                                                {
                                                    lbIsGood = false;
                                                }
                                                if (fullname.ToLower().Contains(@"\appdata\local\microsoft\windows\caches\"))
                                                {
                                                    lbIsGood = false;
                                                }
                                                if (fullname.ToLower().Contains(@"\appdata\local\packages\"))
                                                {
                                                    lbIsGood = false;
                                                }
                                                if (fullname.ToLower().Contains(@"\microsoft\windows defender\"))
                                                {
                                                    lbIsGood = false;
                                                }
                                                if (fullname.ToLower().Contains(@"\windows\prefetch\"))
                                                {
                                                    lbIsGood = false;
                                                }
                                                if (fullname.ToLower().Contains(@"\asdcache\"))
                                                {
                                                    lbIsGood = false;
                                                }
                                                if (fullname.ToLower().Contains(@"\windows\temp\"))
                                                {
                                                    lbIsGood = false;
                                                }
                                                if (fullname.ToLower().Contains(@"\package cache\"))
                                                {
                                                    lbIsGood = false;
                                                }
                                                foreach (DataRow testit in loFileExclusionTable.Rows)
                                                {
                                                    if ((fullname.ToLower().Contains(testit["sValue"].ToString().ToLower().Replace("%", ""))))
                                                    {
                                                        lbIsGood = false;
                                                    }



                                                }

                                                if (lbIsGood)
                                                {
                                                    if (x1.Name == "size")
                                                    {
                                                        try
                                                        {
                                                            lgFileSize = Convert.ToInt64(x1.InnerText.ToString());
                                                        }
                                                        catch
                                                        {
                                                        }
                                                    }
                                                }
                                            }
                                            lgOverallfilesize = lgOverallfilesize + lgFileSize;
                                            lgFileCount = lgFileCount + 1;



                                            if (fullname.ToLower().Contains(@"\desktop\") && fullname.ToLower().Contains(@".lnk"))
                                            {

                                                lsHits = lsHits + System.IO.Path.GetFileName(fullname) + "|";

                                            }
                                            if (fullname.ToLower().Contains(@"\start menu\") && fullname.ToLower().Contains(@".lnk"))
                                            {
                                                if (!(lsShortcutHits.Contains(System.IO.Path.GetFileName(fullname) + "|")))
                                                {
                                                    lsShortcutHits = lsShortcutHits + System.IO.Path.GetFileName(fullname) + "|";
                                                }
                                            }
                                            if (fullname.ToLower().Contains(@"\start menu\") && fullname.ToLower().Contains(@".url"))
                                            {
                                                if (!(lsShortcutHits.Contains(System.IO.Path.GetFileName(fullname) + "|")))
                                                {
                                                    lsShortcutHits = lsShortcutHits + System.IO.Path.GetFileName(fullname) + "|";
                                                }
                                            }
                                            if (lsLookForItem == "name")
                                            {
                                                if (fullname.ToLower().Contains(lsPath.ToLower()))
                                                {
                                                    temp = temp + fullname + "|";
                                                }
                                            }
                                            if (lsLookForItem == "extension")
                                            {
                                                if (lsPath == "")
                                                {
                                                    if (fullname.ToLower().Contains(@"\softwaredistribution\"))
                                                    {
                                                        lbIsGood = false;
                                                    }
                                                    if (fullname.ToLower().Contains(@"\ccmcache\"))
                                                    {
                                                        lbIsGood = false;
                                                    }
                                                    if (lbIsGood)
                                                    {
                                                        lsHits = lsHits + fullname + " |";
                                                    }

                                                }
                                                else
                                                {
                                                    if (fullname.ToLower().EndsWith(lsPath.ToLower()))
                                                    {
                                                        if (lsPath.ToLower().EndsWith("exe"))
                                                        {
                                                            if (fullname.ToLower().Contains(@"\softwaredistribution\"))
                                                            {
                                                                lbIsGood = false;
                                                            }
                                                            if (fullname.ToLower().Contains(@"\ccmcache\"))
                                                            {
                                                                lbIsGood = false;
                                                            }
                                                        }
                                                        if (lbIsGood)
                                                        {
                                                            if (!lsHits.Contains(fullname + "|"))
                                                            {
                                                                lsHits = lsHits + fullname + "|";
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // Converts the summed size to whole mebibytes
                                    // (lgOverallfilesize / 1024 / 1024), so 5,242,880 bytes gives
                                    // 5. The value is not returned.
                                    lgFileSize = (lgOverallfilesize / 1024 / 1024);



                                }

                            }
                            break;
                    }

                    if (lsType == "file")
                    {
                        switch (lsPath)
                        {
                            case "DesktopShortcuts":
                                temp = lsHits;
                                break;
                            case "StartMenuShortcuts":
                                temp = lsShortcutHits;
                                break;
                            default:
                                switch (lsLookForItem)
                                {
                                    case "extension":
                                        temp = lsHits;
                                        break;
                                    case "name":
                                        break;
                                }
                                break;
                        }
                    }
                }
            }
            writeToLogFile("now sorting: ");


            // Re-sorts the joined list. An empty temp still gives one empty entry, and so returns
            // "".
            if (temp.EndsWith("|"))
            {
                temp = temp.Substring(0, temp.Length - 1);
            }
            string[] files = temp.Split(Convert.ToChar("|"));

            Array.Sort(files, StringComparer.InvariantCulture);
            writeToLogFile("array sorted");

            temp = "";


            foreach (var file in files)
            {
                temp = temp + file + "|";
            }
            if (temp.EndsWith("|"))
            {
                temp = temp.Substring(0, temp.Length - 1);
            }

            return (temp);
        }

        /// <summary>
        /// Builds one result row per check in the check table, then one row per screenshot or
        /// recording, then fills each row's verdict from the verdict table. Every snapshot value is
        /// a "|"-joined list, and the pass or fail rules compare these lists as strings. A failure
        /// inside the main block is logged, and the rows built up to that point are still returned.
        /// The table is also written next to the install snapshot as a ".xmlresult" file.
        /// </summary>
        public static DataTable GetResultTableX(string lsClientId, string lsSoftwareId, string lsReleaseId, string lsDeployId, string lsTestId, string lsPackageTypeId, string lsKeyLibrary, string lsDisplayVersionLibrary, string lsMainInstallFolderx64, string lsMainInstallExe, string lsSnapshotInstallFile, string lsSnapshotPreviousFile, string lsSnapshotUninstallFile, string lsMSIXFile, string lsAppVFile, string lsSystraceFile, string lsServerMapPath, string lsServerApplicationPath, DataTable loRobotCheckTable, DataTable loRobotSnapshotTable, DataTable loRobotVerdictTable, DataTable loFileExclusionTable, string lsLanguage, bool lbPrinterFriendly)
        {

            writeToLogFile("************************* Get Result Table *******************************");
            writeToLogFile("Checktable: " + loRobotCheckTable.Rows.Count.ToString());
            writeToLogFile("Snapshottable: " + loRobotSnapshotTable.Rows.Count.ToString());
            writeToLogFile("Verdicttable: " + loRobotVerdictTable.Rows.Count.ToString());
            writeToLogFile("lsSnapshotInstallFile: " + lsSnapshotInstallFile);


            DataTable loResultTable = new DataTable();
            loResultTable.Columns.Add("id", typeof(System.Guid));
            loResultTable.Columns.Add("CheckTitle", typeof(String));
            loResultTable.Columns.Add("LibraryValue", typeof(String));
            loResultTable.Columns.Add("PreviousValue", typeof(String));
            loResultTable.Columns.Add("SnapshotValue", typeof(String));
            loResultTable.Columns.Add("UninstallValue", typeof(String));
            loResultTable.Columns.Add("Result", typeof(String));
            loResultTable.Columns.Add("Verdict", typeof(String));
            loResultTable.Columns.Add("softwareid", typeof(String));


            clsString loString = new clsString();


            try
            {
                // The return value is discarded. The call only warms the per-file XDocument cache
                // for the install snapshot.
                GetValueFromDiffFileNew("registry", "key", "\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", "", "", "\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", "\"", lsSnapshotInstallFile, ref loFileExclusionTable).Trim();
                lsKeyLibrary = lsKeyLibrary.Trim();

                string mytabTop = "";
                string mytabBottom = "";
                int mytabType = 0;

                string lsInstallExeFiles = GetValueFromDiffFileNew("file", "extension", ".exe", "", "", "", "", lsSnapshotInstallFile, ref loFileExclusionTable);
                string lsPreviousExeFiles = GetValueFromDiffFileNew("file", "extension", ".exe", "", "", "", "", lsSnapshotPreviousFile, ref loFileExclusionTable);
                string lsUninstallExeFiles = GetValueFromDiffFileNew("file", "extension", ".exe", "", "", "", "", lsSnapshotUninstallFile, ref loFileExclusionTable);

                writeToLogFile("looking for " + lsMSIXFile);


                string lsManifest = "";
                DataTable dtMSIXReg = new DataTable();
                DataTable dtMSIXFiles = new DataTable();
                if (lsMSIXFile != "")
                {
                    dtMSIXFiles = clsNextFastPackage.ReadFileTableFromMSIX(lsMSIXFile);
                    dtMSIXReg = clsNextFastPackage.ReadBinaryRegistryFile(lsMSIXFile);
                }
                // If both MSIX and App-V files are given, the App-V tables replace the MSIX ones.
                // The systrace tables below then replace either.
                if (lsAppVFile != "")
                {
                    dtMSIXFiles = clsNextFastPackage.ReadFileTableFromMSIX(lsAppVFile);
                    dtMSIXReg = clsNextFastPackage.ReadBinaryRegistryFile(lsAppVFile);
                }
                if (lsSystraceFile != "")
                {
                    DataSet loFileSet = new DataSet();

                    // Only the last table in the systrace file set is kept, because each iteration
                    // overwrites the one before.
                    foreach (DataTable loFileTable in clsNextFastPackage.ReadFileTableFromSystrace(lsSystraceFile).Tables)
                    {
                        dtMSIXFiles = loFileTable.Copy();
                    }
                    dtMSIXReg = clsNextFastPackage.ReadRegistryTableFromSystrace(lsSystraceFile);
                    writeToLogFile("found systracefile");
                }

                // Logs every registry and file row from the package before any check runs.
                foreach (DataRow testit in dtMSIXReg.Rows)
                {
                    writeToLogFile("reg " + testit["path"].ToString() + " " + testit["name"].ToString() + ":" + testit["value"].ToString());
                }

                foreach (DataRow testit in dtMSIXFiles.Rows)
                {
                    writeToLogFile("file " + testit["path"].ToString() + " " + testit["size"].ToString() + ":" + testit["modifydate"].ToString());
                }



                if (lsAppVFile != "")
                {

                    writeToLogFile("loading from " + lsAppVFile);
                    try
                    {
                        try
                        {
                            using (ZipArchive archive = new ZipArchive(File.OpenRead(lsAppVFile), ZipArchiveMode.Read))
                            {
                                writeToLogFile("found " + archive.Entries.Count);
                                foreach (ZipArchiveEntry entry in archive.Entries)
                                {

                                    // Only the text of the last entry whose name ends in
                                    // appxmanifest.xml is kept. The entry goes through a
                                    // GUID-named temp file that is deleted after reading.
                                    if (entry.FullName.ToLower().EndsWith("appxmanifest.xml"))
                                    {
                                        try
                                        {
                                            var xfilename = System.Environment.ExpandEnvironmentVariables("%TEMP%") + @"\" + System.Guid.NewGuid().ToString();
                                            entry.ExtractToFile(xfilename);
                                            lsManifest = File.ReadAllText(xfilename);
                                            File.Delete(xfilename);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            };
                        }
                        catch (Exception ze)
                        {
                            writeToLogFile("zip is " + ze.Message);
                        }
                    }
                    catch (Exception ole)
                    {
                        writeToLogFile("error: " + ole.Message);
                    }

                }



                if (lsMSIXFile != "")
                {

                    writeToLogFile("loading from " + lsMSIXFile);
                    try
                    {
                        try
                        {
                            using (ZipArchive archive = new ZipArchive(File.OpenRead(lsMSIXFile), ZipArchiveMode.Read))
                            {
                                writeToLogFile("found " + archive.Entries.Count);
                                foreach (ZipArchiveEntry entry in archive.Entries)
                                {

                                    if (entry.FullName.ToLower().EndsWith("appxmanifest.xml"))
                                    {
                                        try
                                        {
                                            var xfilename = System.Environment.ExpandEnvironmentVariables("%TEMP%") + @"\" + System.Guid.NewGuid().ToString();
                                            entry.ExtractToFile(xfilename);
                                            lsManifest = File.ReadAllText(xfilename);
                                            File.Delete(xfilename);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            };
                        }
                        catch (Exception ze)
                        {
                            writeToLogFile("zip is " + ze.Message);
                        }
                    }
                    catch (Exception ole)
                    {
                        writeToLogFile("error: " + ole.Message);
                    }

                }
                writeToLogFile("msixfile read...");
                try
                {


                    // Package .exe paths are appended, in converted form, to the exe list taken
                    // from the snapshot diff. Paths under c:\documents and the Defender platform
                    // folder are skipped.
                    foreach (DataRow x in dtMSIXFiles.Select("path like '%.exe'", "path asc"))
                    {
                        if (!x["path"].ToString().ToLower().StartsWith(@"c:\documents"))
                        {
                            bool lbValidPath = true;
                            if (x["path"].ToString().ToLower().Contains(@"\windows defender\platform\"))
                            {
                                lbValidPath = false;
                            }
                            if (lbValidPath)
                            {
                                lsInstallExeFiles = lsInstallExeFiles + clsNextFastPackage.ConvertHardcodedPathToFormattedPath(x["path"].ToString(), "x64") + "|";
                            }
                        }
                    }
                }
                catch
                {
                }


                writeToLogFile("manifest " + lsManifest);
                writeToLogFile("previous: " + lsSnapshotPreviousFile);
                writeToLogFile("lsPrevExeFiles: " + lsPreviousExeFiles);

                foreach (DataRow x in loRobotCheckTable.Rows)
                {
                    mytabTop = "<div class=\"rtEllipsis\">";
                    mytabBottom = "</div>";
                    mytabType = 0;
                    try
                    {
                        // iHeight chooses the wrapper div for the value cells. A missing or
                        // non-numeric value keeps type 0, which is the rtEllipsis div.
                        mytabType = Convert.ToInt32(x["iHeight"]);
                    }
                    catch
                    {
                    }
                    switch (mytabType)
                    {
                        case 1:
                            mytabTop = "<div class=\"rtRightEllipsis\">";
                            break;
                        case 2:
                            mytabTop = "<div>";
                            break;
                        case 3:
                            mytabTop = "<div class=\"rtRightScroll\">";
                            break;
                    }

                    string lsPreviousValue = "";
                    string lsOrigValue = "";
                    string lsSnapshotValue = "";
                    string lsUninstallValue = "";
                    writeToLogFile("getresulttable: " + x["itemtarget"].ToString() + "*************************************************");
                    switch (x["itemtarget"].ToString())
                    {
                        case "installfolders":
                            lsOrigValue = lsMainInstallFolderx64;
                            lsSnapshotValue = "";
                            writeToLogFile("inside installfolders msixfile is " + lsMSIXFile + " exefiles is " + lsInstallExeFiles);
                            if (lsInstallExeFiles != "")
                            {
                                // Package input derives install folders from the directories of
                                // .exe files under program or system-drive roots. Snapshot input
                                // uses the folder query on the diff files instead.
                                if (lsMSIXFile != "" || lsSystraceFile != "" || lsAppVFile != "")
                                {
                                    foreach (DataRow u in dtMSIXFiles.Select("path like '%.exe'"))
                                    {
                                        if ((u["path"].ToString().ToLower().StartsWith("%program") || u["path"].ToString().ToLower().StartsWith("%systemdrive%") || u["path"].ToString().ToLower().StartsWith(@"c:\program")))
                                        {
                                            if (!u["path"].ToString().ToLower().Contains(@"\windows defender\platform") && !u["path"].ToString().ToLower().Contains(@"\windows apps\"))
                                            {
                                                string lsZipFileName = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(Path.GetDirectoryName(u["path"].ToString()), "x64");
                                                if (!(lsSnapshotValue.Contains(lsZipFileName + "|")))
                                                {
                                                    lsSnapshotValue = lsSnapshotValue + lsZipFileName + "|";
                                                }
                                            }
                                        }
                                    }
                                    if (lsSnapshotValue.EndsWith("|"))
                                    {
                                        lsSnapshotValue = lsSnapshotValue.Substring(0, lsSnapshotValue.Length - 1);
                                    }
                                }
                                else
                                {
                                    lsPreviousValue = GetValueFromDiffFileNew("folder", "", "", "", "", "", "", lsSnapshotPreviousFile, ref loFileExclusionTable);
                                    lsSnapshotValue = GetValueFromDiffFileNew("folder", "", "", "", "", "", "", lsSnapshotInstallFile, ref loFileExclusionTable);
                                    lsUninstallValue = GetValueFromDiffFileNew("folder", "", "", "", "", "", "", lsSnapshotUninstallFile, ref loFileExclusionTable);
                                }
                            }
                            break;
                        case "displayversion":
                            lsOrigValue = lsDisplayVersionLibrary;
                            lsSnapshotValue = "";
                            if (lsMSIXFile != "" || lsSystraceFile != "" || lsAppVFile != "")
                            {
                                String lsResult = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\%";
                                if (lsSystraceFile != "")
                                {
                                    lsResult = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\%";
                                }
                                    // In the package registry tables, hive paths are written
                                    // "HKLM\Software\..." for MSIX/App-V and in full
                                    // "HKEY_LOCAL_MACHINE\SOFTWARE\..." for systrace, hence the
                                    // two patterns. The trailing "%" is a LIKE wildcard matching
                                    // any subkey.
                                    foreach (DataRow u in dtMSIXReg.Select("path LIKE '" + lsResult + "' and name='displayversion'", "path ASC"))
                                    {
                                        if (!(lsSnapshotValue.Contains(u["value"].ToString() + "|")))
                                        {
                                            lsSnapshotValue = lsSnapshotValue + u["value"].ToString() + "|";
                                        }
                                    }
                                // The 32-bit view is queried separately, and its hits are appended
                                // to the same de-duplicated list.
                                lsResult = @"HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\%";
                                if (lsSystraceFile != "")
                                {
                                    lsResult = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\%";
                                }
                                foreach (DataRow u in dtMSIXReg.Select("path LIKE '" + lsResult + "' and name='displayversion'", "path ASC"))
                                    {
                                        if (!(lsSnapshotValue.Contains(u["value"].ToString() + "|")))
                                        {
                                            lsSnapshotValue = lsSnapshotValue + u["value"].ToString() + "|";
                                        }
                                    }
                            }
                            else
                            {
                                lsPreviousValue = GetValueFromDiffFileNew("registry", "value", "\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", "DisplayVersion", "", "", "\"", lsSnapshotPreviousFile, ref loFileExclusionTable);
                                lsSnapshotValue = GetValueFromDiffFileNew("registry", "value", "\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", "DisplayVersion", "", "", "\"", lsSnapshotInstallFile, ref loFileExclusionTable);
                                lsUninstallValue = GetValueFromDiffFileNew("registry", "value", "\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", "DisplayVersion", "", "", "\"", lsSnapshotUninstallFile, ref loFileExclusionTable);
                            }
                            break;
                        case "displayname":
                            lsOrigValue = "";
                            lsSnapshotValue = "";
                            if (lsMSIXFile != "" || lsSystraceFile != "" || lsAppVFile != "")
                            {
                                    String lsResult = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\%";
                                    if (lsSystraceFile != "")
                                    {
                                        lsResult = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\%";
                                    }
                                    foreach (DataRow u in dtMSIXReg.Select("path LIKE '" + lsResult + "' and name='displayname'", "path ASC"))
                                    {
                                        if (!(lsSnapshotValue.Contains(u["value"].ToString() + "|")))
                                        {
                                            lsSnapshotValue = lsSnapshotValue + u["value"].ToString() + "|";
                                        }
                                    }
                                    lsResult = @"HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\%";
                                    if (lsSystraceFile != "")
                                    {
                                        lsResult = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\%";
                                    }
                                    foreach (DataRow u in dtMSIXReg.Select("path LIKE '" + lsResult + "' and name='displayname'", "path ASC"))
                                    {
                                        if (!(lsSnapshotValue.Contains(u["value"].ToString() + "|")))
                                        {
                                            lsSnapshotValue = lsSnapshotValue + u["value"].ToString() + "|";
                                        }
                                    }
                            }
                            else
                            {
                                lsPreviousValue = GetValueFromDiffFileNew("registry", "value", "\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", "DisplayName", "", "", "\"", lsSnapshotPreviousFile, ref loFileExclusionTable);
                                lsSnapshotValue = GetValueFromDiffFileNew("registry", "value", "\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", "DisplayName", "", "", "\"", lsSnapshotInstallFile, ref loFileExclusionTable);
                                lsUninstallValue = GetValueFromDiffFileNew("registry", "value", "\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", "DisplayName", "", "", "\"", lsSnapshotUninstallFile, ref loFileExclusionTable);
                            }
                            break;
                        case "executables":
                            lsOrigValue = lsMainInstallExe;
                            lsPreviousValue = lsPreviousExeFiles;
                            lsSnapshotValue = lsInstallExeFiles;
                            lsUninstallValue = lsUninstallExeFiles;
                            break;

                        case "environment":

                            if (lsMSIXFile != "" || lsSystraceFile != "" || lsAppVFile != "")
                            {
                                lsSnapshotValue = "";

                                // The MSIX/App-V table uses native "\REGISTRY\MACHINE" paths here,
                                // unlike the "HKLM" form used for the uninstall keys. This pattern
                                // has no wildcard, so it matches only the Environment key itself.
                                string xlastkeyname = @"\REGISTRY\MACHINE\System\CurrentControlSet\Control\Session Manager\Environment";
                                if (lsSystraceFile != "")
                                {
                                    xlastkeyname = @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Session Manager\Environment";
                                }
                                foreach (DataRow u in dtMSIXReg.Select("path LIKE '" + xlastkeyname + "'", "path ASC"))
                                {
                                    try
                                    {
                                        writeToLogFile("found start");
                                        if (!(lsSnapshotValue.Contains(u["name"].ToString() + "=" + u["value"].ToString() + "|")))
                                        {
                                            lsSnapshotValue = lsSnapshotValue + u["name"].ToString() + "=" + u["value"].ToString() + "|";
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (lsSnapshotValue.EndsWith("|"))
                                {
                                    lsSnapshotValue = lsSnapshotValue.Substring(0, lsSnapshotValue.Length - 1);
                                }
                            }
                            else
                            {
                                lsPreviousValue = GetValueFromDiffFileNew("registry", "name", "\\Control\\Session Manager\\Environment", "", "", "", "", lsSnapshotPreviousFile, ref loFileExclusionTable);
                                lsSnapshotValue = GetValueFromDiffFileNew("registry", "name", "\\Control\\Session Manager\\Environment", "", "", "", "", lsSnapshotInstallFile, ref loFileExclusionTable);
                                lsUninstallValue = GetValueFromDiffFileNew("registry", "name", "\\Control\\Session Manager\\Environment", "", "", "", "", lsSnapshotUninstallFile, ref loFileExclusionTable);

                                string lsPrevx = "";
                                string lsSnapx = "";
                                string lsUninstallx = "";

                                string[] lines = lsSnapshotValue.Split(Convert.ToChar("|"));
                                foreach (string line in lines)
                                {
                                    bool lbIsGooder = true;

                                    // A line is dropped if it contains any of these fragments,
                                    // compared case-insensitively. Lines shorter than two
                                    // characters are dropped too. The empty entry that Split
                                    // returns for an empty input is removed this way.
                                    string[] exclude = "s-1-|windows push|microsoft ime|>|_|{|gupdate|Security|Triggerinfo".Split(Convert.ToChar("|"));
                                    foreach (string process in exclude)
                                    {
                                        if (line.ToLower().Contains(process.ToLower()))
                                        {
                                            lbIsGooder = false;
                                        }
                                    }
                                    if (line.Length < 2)
                                    {
                                        lbIsGooder = false;
                                    }
                                    if (lbIsGooder)
                                    {
                                        lsUninstallx = lsUninstallx + line + "|";
                                    }
                                }

                                lines = lsUninstallValue.Split(Convert.ToChar("|"));
                                foreach (string line in lines)
                                {
                                    bool lbIsGood = true;
                                    string[] exclude = "s-1-|windows push|microsoft ime|>|_|{|gupdate|Security|Triggerinfo".Split(Convert.ToChar("|"));

                                    foreach (string process in exclude)
                                    {
                                        if (line.ToLower().Contains(process.ToLower()))
                                        {
                                            lbIsGood = false;
                                        }
                                    }
                                    if (line.Length < 2)
                                    {
                                        lbIsGood = false;
                                    }
                                    if (lbIsGood)
                                    {
                                        lsSnapx = lsSnapx + line + "|";
                                    }
                                }

                                lines = lsPreviousValue.Split(Convert.ToChar("|"));
                                foreach (string line in lines)
                                {
                                    bool lbIsGood = true;
                                    string[] exclude = "s-1-|windows push|microsoft ime|>|_|{|gupdate|Security|Triggerinfo".Split(Convert.ToChar("|"));

                                    foreach (string process in exclude)
                                    {
                                        if (line.ToLower().Contains(process.ToLower()))
                                        {
                                            lbIsGood = false;
                                        }
                                    }
                                    if (line.Length < 2)
                                    {
                                        lbIsGood = false;
                                    }
                                    if (lbIsGood)
                                    {
                                        lsPrevx = lsPrevx + line + "|";
                                    }
                                }

                                if (lsUninstallx.EndsWith("|"))
                                {
                                    lsUninstallx = lsUninstallx.Substring(0, lsUninstallx.Length - 1);
                                }
                                if (lsSnapx.EndsWith("|"))
                                {
                                    lsSnapx = lsSnapx.Substring(0, lsSnapx.Length - 1);
                                }
                                if (lsPrevx.EndsWith("|"))
                                {
                                    lsPrevx = lsPrevx.Substring(0, lsPrevx.Length - 1);
                                }

                                // The filtered install list was built in lsUninstallx and the
                                // filtered uninstall list in lsSnapx. They are assigned back
                                // crosswise here so each column ends up with its own data.
                                lsSnapshotValue = lsUninstallx;
                                lsUninstallValue = lsSnapx;
                                lsPreviousValue = lsPrevx;
                            }
                            break;
                        case "uninstallkey":
                            lsSnapshotValue = "";
                            lsOrigValue = lsKeyLibrary;
                            if (lsMSIXFile != "" || lsSystraceFile != "" || lsAppVFile != "")
                            {
                                writeToLogFile("inside registry table " + dtMSIXReg.Rows.Count);

                                String lsResult = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\%";
                                if (lsSystraceFile != "")
                                {
                                    lsResult = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\%";
                                }
                                foreach (DataRow u in dtMSIXReg.Select("path LIKE '" + lsResult + "'", "path ASC"))
                                {
                                    string[] lsFileParts = u["path"].ToString().Split(Convert.ToChar("\\"));
                                    string lsPart = lsFileParts[lsFileParts.Length - 1];

                                    if (!(lsSnapshotValue.Contains(lsPart + "|")))
                                    {
                                        lsSnapshotValue = lsSnapshotValue + lsPart + "|";
                                    }

                                }
                                lsResult = @"HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\%";
                                if (lsSystraceFile != "")
                                {
                                    lsResult = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\%";
                                }
                                foreach (DataRow u in dtMSIXReg.Select("path LIKE '" + lsResult + "'", "path ASC"))
                                {
                                    string[] lsFileParts = u["path"].ToString().Split(Convert.ToChar("\\"));
                                    string lsPart = lsFileParts[lsFileParts.Length - 1];

                                    if (!(lsSnapshotValue.Contains(lsPart + "|")))
                                    {
                                        lsSnapshotValue = lsSnapshotValue + lsPart + "|";
                                    }
                                }

                            }
                            else
                            {
                                lsPreviousValue = GetValueFromDiffFileNew("registry", "key", "\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", "", "", "", "\"", lsSnapshotPreviousFile, ref loFileExclusionTable);
                                lsSnapshotValue = GetValueFromDiffFileNew("registry", "key", "\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", "", "", "", "\"", lsSnapshotInstallFile, ref loFileExclusionTable);
                                lsUninstallValue = GetValueFromDiffFileNew("registry", "key", "\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\", "", "", "", "\"", lsSnapshotUninstallFile, ref loFileExclusionTable);
                            }
                            if (lsSnapshotValue.EndsWith("|"))
                            {
                                lsSnapshotValue = lsSnapshotValue.Substring(0, lsSnapshotValue.Length - 1);
                            }
                            break;
                        case "fonts":
                            lsPreviousValue = GetValueFromDiffFileNew("file", "name", "\\windows\\fonts", "", "", "", "", lsSnapshotPreviousFile, ref loFileExclusionTable);
                            lsSnapshotValue = GetValueFromDiffFileNew("file", "name", "\\windows\\fonts", "", "", "", "", lsSnapshotInstallFile, ref loFileExclusionTable);
                            lsUninstallValue = GetValueFromDiffFileNew("file", "name", "\\windows\\fonts", "", "", "", "", lsSnapshotUninstallFile, ref loFileExclusionTable);
                            break;
                        case "drivers":
                            lsSnapshotValue = "";
                            if (lsMSIXFile != "" || lsSystraceFile != "" || lsAppVFile != "")
                            {
                                string lsPath = @"HKLM\SYSTEM\DriverDatabase\DriverPackages\%";
                                if (lsSystraceFile != "")
                                {
                                    lsPath = @"HKEY_LOCAL_MACHINE\SYSTEM\DriverDatabase\DriverPackages\%";
                                }
                                foreach (DataRow u in dtMSIXReg.Select("path LIKE '" + lsPath + "' and name='infname'", "path ASC"))
                                {
                                    lsSnapshotValue = lsSnapshotValue + u["value"].ToString() + "|";
                                }
                                if (lsSnapshotValue.EndsWith("|"))
                                {
                                    lsSnapshotValue = lsSnapshotValue.Substring(0, lsSnapshotValue.Length - 1);
                                }
                            }
                            else
                            {
                                lsPreviousValue = GetValueFromDiffFileNew("registry", "value", "\\SYSTEM\\DriverDatabase\\DriverPackages\\", "InfName", "", "", "", lsSnapshotPreviousFile, ref loFileExclusionTable);
                                lsSnapshotValue = GetValueFromDiffFileNew("registry", "value", "\\SYSTEM\\DriverDatabase\\DriverPackages\\", "InfName", "", "", "", lsSnapshotInstallFile, ref loFileExclusionTable);
                                lsUninstallValue = GetValueFromDiffFileNew("registry", "value", "\\SYSTEM\\DriverDatabase\\DriverPackages\\", "InfName", "", "", "", lsSnapshotUninstallFile, ref loFileExclusionTable);
                            }
                            break;
                        case "progid":
                            if (lsMSIXFile != "" || lsSystraceFile != "" || lsAppVFile != "")
                            {
                                lsSnapshotValue = "";
                                String lsPath = @"\REGISTRY\MACHINE\Software\Classes\%";
                                if (lsSystraceFile != "")
                                {
                                    lsPath = @"HKEY_LOCAL_MACHINE\Software\Classes\%";
                                }
                                foreach (DataRow u in dtMSIXReg.Select("path LIKE '" + lsPath + "' and name=''", "path ASC"))
                                {
                                    if (u["path"].ToString().ToLower().EndsWith("\\command"))
                                    {
                                        try
                                        {
                                            string[] lsFileParts = u["path"].ToString().Split(Convert.ToChar("\\"));
                                            // Takes the fourth segment from the end, i.e. the
                                            // class name in paths shaped like
                                            // Classes\<progid>\shell\<verb>\command. Shorter paths
                                            // throw, and the catch skips them.
                                            string lsPart = lsFileParts[lsFileParts.Length - 4];

                                            if (!(lsSnapshotValue.Contains(lsPart + "|")))
                                            {
                                                lsSnapshotValue = lsSnapshotValue + lsPart + "|";
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                if (lsSnapshotValue.EndsWith("|"))
                                {
                                    lsSnapshotValue = lsSnapshotValue.Substring(0, lsSnapshotValue.Length - 1);
                                }
                            }
                            break;
                        case "extensions":
                            if (lsMSIXFile != "" || lsSystraceFile != "" || lsAppVFile != "")
                            {
                                lsSnapshotValue = "";
                                String lsPath = @"\REGISTRY\MACHINE\Software\Classes\.%";
                                if (lsSystraceFile != "")
                                {
                                    lsPath = @"HKEY_LOCAL_MACHINE\Software\Classes\.%";
                                }
                                foreach (DataRow u in dtMSIXReg.Select("path LIKE '" + lsPath + "' and name=''", "path ASC"))
                                {
                                        string[] lsFileParts = u["path"].ToString().Split(Convert.ToChar("\\"));
                                        string lsPart = lsFileParts[lsFileParts.Length - 1];
                                        // Entries are stored lower-cased with a trailing " |", and
                                        // the duplicate check looks for that same form. The final
                                        // trim removes only the "|", so a trailing space stays on
                                        // the last entry.
                                        if (lsPart.StartsWith(".") && (!(lsSnapshotValue.Contains(lsPart.ToLower() + " |"))))
                                        {
                                            lsSnapshotValue = lsSnapshotValue + lsPart.ToLower() + " |";
                                        }
                                }
                                if (lsSnapshotValue.EndsWith("|"))
                                {
                                    lsSnapshotValue = lsSnapshotValue.Substring(0, lsSnapshotValue.Length - 1);
                                }
                            }
                            else
                            {
                                lsPreviousValue = GetValueFromDiffFileNew("registry", "name", "\\fileassociations", "", "", "", "", lsSnapshotPreviousFile, ref loFileExclusionTable);
                                lsSnapshotValue = GetValueFromDiffFileNew("registry", "name", "\\fileassociations", "", "", "", "", lsSnapshotInstallFile, ref loFileExclusionTable);
                                lsUninstallValue = GetValueFromDiffFileNew("registry", "name", "\\fileassociations", "", "", "", "", lsSnapshotUninstallFile, ref loFileExclusionTable);


                                string lsPrevx = "";
                                string lsSnapx = "";
                                string lsUninstallx = "";

                                string[] lines = lsSnapshotValue.Split(Convert.ToChar("|"));
                                foreach (string line in lines)
                                {
                                    bool lbIsGooder = true;
                                    if (!(line.StartsWith(".")))
                                    {
                                        lbIsGooder = false;
                                    }
                                    if (lbIsGooder)
                                    {
                                        lsUninstallx = lsUninstallx + line + "|";
                                    }
                                }

                                lines = lsUninstallValue.Split(Convert.ToChar("|"));
                                foreach (string line in lines)
                                {
                                    bool lbIsGood = true;
                                    if (!(line.StartsWith(".")))
                                    {
                                        lbIsGood = false;
                                    }
                                    if (lbIsGood)
                                    {
                                        lsSnapx = lsSnapx + line + "|";
                                    }
                                }

                                lines = lsPreviousValue.Split(Convert.ToChar("|"));
                                foreach (string line in lines)
                                {
                                    bool lbIsGood = true;
                                    if (!(line.StartsWith(".")))
                                    {
                                        lbIsGood = false;
                                    }
                                    if (lbIsGood)
                                    {
                                        lsPrevx = lsPrevx + line + "|";
                                    }
                                }

                                if (lsUninstallx.EndsWith("|"))
                                {
                                    lsUninstallx = lsUninstallx.Substring(0, lsUninstallx.Length - 1);
                                }
                                if (lsSnapx.EndsWith("|"))
                                {
                                    lsSnapx = lsSnapx.Substring(0, lsSnapx.Length - 1);
                                }
                                if (lsPrevx.EndsWith("|"))
                                {
                                    lsPrevx = lsPrevx.Substring(0, lsPrevx.Length - 1);
                                }


                                // The same crosswise hand-back: lsUninstallx holds the install
                                // file associations that start with "." and lsSnapx holds the
                                // uninstall ones.
                                lsSnapshotValue = lsUninstallx;
                                lsUninstallValue = lsSnapx;
                                lsPreviousValue = lsPrevx;
                            }
                            break;
                        case "startmenushortcuts":
                            if (lsMSIXFile != "" || lsSystraceFile != "" || lsAppVFile != "")
                            {
                                lsSnapshotValue = "";
                                foreach (DataRow u in dtMSIXFiles.Select("path LIKE '%.lnk' and path LIKE '%Start Menu\\Programs%'"))
                                {
                                    if (!u["path"].ToString().ToLower().StartsWith(@"c:\users") && !u["path"].ToString().StartsWith(@"c:\documents"))
                                    {
                                        lsSnapshotValue = lsSnapshotValue + clsNextFastPackage.ConvertHardcodedPathToFormattedPath(u["path"].ToString(), "x64") + "|";
                                    }
                                }
                            }
                            else
                            {
                                lsPreviousValue = GetValueFromDiffFileNew("file", "", "StartMenuShortcuts", "", "", "", "", lsSnapshotPreviousFile, ref loFileExclusionTable);
                                lsSnapshotValue = GetValueFromDiffFileNew("file", "", "StartMenuShortcuts", "", "", "", "", lsSnapshotInstallFile, ref loFileExclusionTable);
                                lsUninstallValue = GetValueFromDiffFileNew("file", "", "StartMenuShortcuts", "", "", "", "", lsSnapshotUninstallFile, ref loFileExclusionTable);
                            }
                            break;
                        case "desktopshortcuts":
                            if (lsMSIXFile != "" || lsSystraceFile != "" || lsAppVFile != "")
                            {
                                lsSnapshotValue = "";
                                foreach (DataRow u in dtMSIXFiles.Select("path LIKE '%.lnk' and path LIKE '%\\Desktop\\%'"))
                                {
                                    // Shortcut names are concatenated with no separator here,
                                    // unlike the other targets.
                                    lsSnapshotValue = lsSnapshotValue + System.IO.Path.GetFileName(u["path"].ToString());
                                }
                            }
                            else
                            {
                                lsPreviousValue = GetValueFromDiffFileNew("file", "", "DesktopShortcuts", "", "", "", "", lsSnapshotPreviousFile, ref loFileExclusionTable);
                                lsSnapshotValue = GetValueFromDiffFileNew("file", "", "DesktopShortcuts", "", "", "", "", lsSnapshotInstallFile, ref loFileExclusionTable);
                                lsUninstallValue = GetValueFromDiffFileNew("file", "", "DesktopShortcuts", "", "", "", "", lsSnapshotUninstallFile, ref loFileExclusionTable);
                            }
                            break;
                        case "services":
                            lsSnapshotValue = "";


                            writeToLogFile("inside services ");
                            if (lsMSIXFile != "" || lsSystraceFile != "" || lsAppVFile != "")
                            {
                                lsSnapshotValue = "";
                                string xlastkeyname = @"\REGISTRY\MACHINE\System\CurrentControlSet\Services\%";
                                if (lsSystraceFile != "")
                                {
                                    xlastkeyname = @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Services\%";
                                }
                                foreach (DataRow u in dtMSIXReg.Select("path LIKE '" + xlastkeyname + "' and name='start'", "path ASC"))
                                {
                                    try
                                    {
                                        writeToLogFile("found start");
                                        string[] lsFileParts = u["path"].ToString().Split(Convert.ToChar("\\"));
                                        string lsPart = lsFileParts[lsFileParts.Length - 1];
                                        writeToLogFile("finalpath is " + lsPart);
                                        bool lbIsValid = true;
                                        try
                                        {
                                            // A service key whose sixth character from the end is
                                            // "_" is skipped. Names shorter than six characters
                                            // throw, the catch swallows it, and those services
                                            // stay valid.
                                            if (lsPart.Substring(lsPart.Length - 6, 1) == "_")
                                            {
                                                lbIsValid = false;
                                            }
                                        }
                                        catch
                                        {
                                        }
                                        if (lbIsValid)
                                        {

                                            // Single quotes are doubled so the path can sit inside
                                            // a DataTable.Select string literal. If there is a
                                            // display name, the label becomes "DisplayName
                                            // (keyname)".
                                            foreach (DataRow v in dtMSIXReg.Select("path='" + u["path"].ToString().Replace("'", "''") + "' and name='displayname'", "path ASC"))
                                            {
                                                lsPart = v["value"].ToString() + " (" + lsPart + ")";
                                            }

                                            // The Start value is matched as a string. Only "2" and
                                            // "3" get a label, and any other start type is listed
                                            // without one.
                                            switch (u["value"].ToString())
                                            {
                                                case "2":
                                                    lsPart = lsPart + " (Automatic)";
                                                    break;
                                                case "3":
                                                    lsPart = lsPart + " (Manual)";
                                                    break;
                                            }

                                            if (!(lsSnapshotValue.Contains(lsPart + "|")))
                                            {
                                                lsSnapshotValue = lsSnapshotValue + lsPart + "|";
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                if (lsSnapshotValue.EndsWith("|"))
                                {
                                    lsSnapshotValue = lsSnapshotValue.Substring(0, lsSnapshotValue.Length - 1);
                                }
                            }
                            else
                            {
                                lsPreviousValue = GetValueFromDiffFileNew("registry", "key", "\\CurrentControlSet\\Services\\", "Start", "added", "", "", lsSnapshotPreviousFile, ref loFileExclusionTable);
                                lsSnapshotValue = GetValueFromDiffFileNew("registry", "key", "\\CurrentControlSet\\Services\\", "Start", "added", "", "", lsSnapshotInstallFile, ref loFileExclusionTable);
                                lsUninstallValue = GetValueFromDiffFileNew("registry", "key", "\\CurrentControlSet\\Services\\", "Start", "added", "", "", lsSnapshotUninstallFile, ref loFileExclusionTable);

                                string lsPrevx = "";
                                string lsSnapx = "";
                                string lsUninstallx = "";

                                string[] lines = lsSnapshotValue.Split(Convert.ToChar("|"));
                                foreach (string line in lines)
                                {
                                    bool lbIsGooder = true;

                                    string[] exclude = "s-1-|windows push|microsoft ime|>|_|{|gupdate|Security|Triggerinfo".Split(Convert.ToChar("|"));
                                    foreach (string process in exclude)
                                    {
                                        if (line.ToLower().Contains(process.ToLower()))
                                        {
                                            lbIsGooder = false;
                                        }
                                    }
                                    if (line.Length < 2)
                                    {
                                        lbIsGooder = false;
                                    }
                                    if (lbIsGooder)
                                    {
                                        lsUninstallx = lsUninstallx + line + "|";
                                    }
                                }

                                lines = lsUninstallValue.Split(Convert.ToChar("|"));
                                foreach (string line in lines)
                                {
                                    bool lbIsGood = true;
                                    string[] exclude = "s-1-|windows push|microsoft ime|>|_|{|gupdate|Security|Triggerinfo".Split(Convert.ToChar("|"));

                                    foreach (string process in exclude)
                                    {
                                        if (line.ToLower().Contains(process.ToLower()))
                                        {
                                            lbIsGood = false;
                                        }
                                    }
                                    if (line.Length < 2)
                                    {
                                        lbIsGood = false;
                                    }
                                    if (lbIsGood)
                                    {
                                        lsSnapx = lsSnapx + line + "|";
                                    }
                                }

                                lines = lsPreviousValue.Split(Convert.ToChar("|"));
                                foreach (string line in lines)
                                {
                                    bool lbIsGood = true;
                                    string[] exclude = "s-1-|windows push|microsoft ime|>|_|{|gupdate|Security|Triggerinfo".Split(Convert.ToChar("|"));

                                    foreach (string process in exclude)
                                    {
                                        if (line.ToLower().Contains(process.ToLower()))
                                        {
                                            lbIsGood = false;
                                        }
                                    }
                                    if (line.Length < 2)
                                    {
                                        lbIsGood = false;
                                    }
                                    if (lbIsGood)
                                    {
                                        lsPrevx = lsPrevx + line + "|";
                                    }
                                }

                                if (lsUninstallx.EndsWith("|"))
                                {
                                    lsUninstallx = lsUninstallx.Substring(0, lsUninstallx.Length - 1);
                                }
                                if (lsSnapx.EndsWith("|"))
                                {
                                    lsSnapx = lsSnapx.Substring(0, lsSnapx.Length - 1);
                                }
                                if (lsPrevx.EndsWith("|"))
                                {
                                    lsPrevx = lsPrevx.Substring(0, lsPrevx.Length - 1);
                                }


                                // The same crosswise hand-back as in the environment case:
                                // lsUninstallx holds the filtered install list and lsSnapx the
                                // filtered uninstall list.
                                lsSnapshotValue = lsUninstallx;
                                lsUninstallValue = lsSnapx;
                                lsPreviousValue = lsPrevx;
                            }
                            break;

                        default:
                            // Checks without a source file read the three diff snapshots. The
                            // uninstall snapshot is read only if its file exists. Checks with a
                            // source file scan the snapshot log files in order, and the first
                            // non-empty result wins.
                            if (x["sourcefile"].ToString() == "")
                            {
                                lsPreviousValue = GetValueFromDiffFileNew(x["itemtarget"].ToString(), x["lookforitem"].ToString(), x["itempath"].ToString(), x["itemname"].ToString(), "", x["itemparameter0"].ToString(), x["itemparameter1"].ToString(), lsSnapshotPreviousFile, ref loFileExclusionTable);
                                lsSnapshotValue = GetValueFromDiffFileNew(x["itemtarget"].ToString(), x["lookforitem"].ToString(), x["itempath"].ToString(), x["itemname"].ToString(), "", x["itemparameter0"].ToString(), x["itemparameter1"].ToString(), lsSnapshotInstallFile, ref loFileExclusionTable);
                                if (System.IO.File.Exists(lsSnapshotUninstallFile))
                                {
                                    lsUninstallValue = GetValueFromDiffFileNew(x["itemtarget"].ToString(), x["lookforitem"].ToString(), x["itempath"].ToString(), x["itemname"].ToString(), "", x["itemparameter0"].ToString(), x["itemparameter1"].ToString(), lsSnapshotUninstallFile, ref loFileExclusionTable);
                                }
                            }
                            else
                            {
                                foreach (DataRow datafile in loRobotSnapshotTable.Rows)
                                {
                                    if (lsSnapshotValue == "")
                                    {
                                        lsSnapshotValue = GetValueFromAnyFile(x["itemtarget"].ToString(), x["lookforitem"].ToString(), x["itempath"].ToString(), x["itemname"].ToString(), x["itemparameter0"].ToString(), x["itemparameter1"].ToString(), lsServerMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + datafile["snapshot_id"].ToString() + ".log");
                                    }
                                }
                            }

                            break;
                    }
                    writeToLogFile("endresulttable: " + x["itemtarget"].ToString() + "*************************************************");

                    DataRow newrow = loResultTable.NewRow();
                    newrow["id"] = x["id"].ToString();
                    newrow["checktitle"] = x["itemtitle"].ToString();

                    if (x["itemtarget"].ToString() == "executables")
                    {
                        String lsOrigEXEs = "";
                        String lsSnapEXEs = "";
                        String lsUninstEXEs = "";
                        String lsPrevEXEs = "";
                        if (lbPrinterFriendly)
                        {
                            mytabTop = "<div>";
                        }
                        else
                        {
                            mytabTop = "<div style='max-height: 200px; height: 200px; overflow-y: scroll;'>";
                        }
                        mytabBottom = "</div>";

                        // Each executable is shown by file name, with the full path as a tooltip.
                        // Both are HTML-encoded before the "|" separators become spaces.
                        foreach (string s in lsOrigValue.Split(Convert.ToChar("|")))
                        {
                            lsOrigEXEs = lsOrigEXEs + "<span title='" + WebUtility.HtmlEncode(s) + "' style='white-space: nowrap' class='middlefit' >" + WebUtility.HtmlEncode(System.IO.Path.GetFileName(s)) + "</span>" + "|";
                        }
                        foreach (string s in lsPreviousValue.Split(Convert.ToChar("|")))
                        {
                            lsPrevEXEs = lsPrevEXEs + "<span title='" + WebUtility.HtmlEncode(s) + "' style='white-space: nowrap' class='middlefit'>" + WebUtility.HtmlEncode(System.IO.Path.GetFileName(s)) + "</span>" + "|";
                        }
                        foreach (string s in lsSnapshotValue.Split(Convert.ToChar("|")))
                        {
                            lsSnapEXEs = lsSnapEXEs + "<span title='" + WebUtility.HtmlEncode(s) + "' style='white-space: nowrap' class='middlefit'>" + WebUtility.HtmlEncode(System.IO.Path.GetFileName(s)) + "</span>" + "|";
                        }
                        foreach (string s in lsUninstallValue.Split(Convert.ToChar("|")))
                        {
                            lsUninstEXEs = lsUninstEXEs + "<span title='" + WebUtility.HtmlEncode(s) + "' style='white-space: nowrap' class='middlefit'>" + WebUtility.HtmlEncode(System.IO.Path.GetFileName(s)) + "</span>" + "|";
                        }

                        newrow["libraryvalue"] = mytabTop + lsOrigEXEs.Replace("|", " ") + mytabBottom;
                        newrow["previousvalue"] = mytabTop + lsPrevEXEs.Replace("|", " ") + mytabBottom;
                        newrow["snapshotvalue"] = mytabTop + lsSnapEXEs.Replace("|", " ") + mytabBottom;
                        newrow["uninstallvalue"] = mytabTop + lsUninstEXEs.Replace("|", " ") + mytabBottom;



                    }
                    else
                    {
                        if (x["itemtarget"].ToString() == "installfolders" || x["itemtarget"].ToString() == "extensions" || x["itemtarget"].ToString() == "progid" || x["itemtarget"].ToString() == "services")
                        {
                            if (lbPrinterFriendly)
                            {
                                mytabTop = "<div>";
                            }
                            else
                            {
                                mytabTop = "<div style='max-height: 200px; height: 200px; overflow-y: scroll;'>";
                            }

                            mytabBottom = "</div>";
                        }
                        // Values are HTML-encoded before "|" is replaced with "<br />", so the
                        // line breaks are the only markup inside the wrapper.
                        newrow["libraryvalue"] = mytabTop + WebUtility.HtmlEncode(lsOrigValue).Replace("|", "<br />") + mytabBottom;
                        newrow["previousvalue"] = mytabTop + WebUtility.HtmlEncode(lsPreviousValue).Replace("|", "<br />") + mytabBottom;
                        newrow["snapshotvalue"] = mytabTop + WebUtility.HtmlEncode(lsSnapshotValue).Replace("|", "<br />") + mytabBottom;
                        newrow["uninstallvalue"] = mytabTop + WebUtility.HtmlEncode(lsUninstallValue).Replace("|", "<br />") + mytabBottom;
                    }





                    switch (x["testrule"].ToString())
                    {
                        // The verdict rests only on the install snapshot value. The previous and
                        // uninstall values are shown but never affect this rule or "warnifexist".
                        case "mustnotexist":
                            if (lsSnapshotValue != "")
                            {
                                newrow["result"] = "failed";
                            }
                            else
                            {
                                newrow["result"] = "ok";
                            }
                            break;
                        case "warnifexist":
                            if (lsSnapshotValue == "")
                            {
                                newrow["result"] = "ok";
                            }
                            else
                            {
                                newrow["result"] = "warning";
                            }
                            break;
                        case "info":
                            newrow["result"] = "";
                            break;
                        // This branch covers "mustexist", "mustexistignore" and any unknown rule.
                        // By default the row passes when something was found in the install
                        // snapshot.
                        default:
                            if (lsSnapshotValue != "")
                            {
                                newrow["result"] = "ok";
                            }
                            else
                            {
                                newrow["result"] = "failed";
                            }
                            // A non-empty library value overrides the plain exists test: the row
                            // fails unless the snapshot matches. Display versions are compared
                            // after normalising with GetCalculatedVersionZeroed. Other targets
                            // pass on a case-insensitive substring match against the whole joined
                            // list.
                            if (lsOrigValue != "")
                            {
                                newrow["result"] = "failed";
                                if (x["itemtarget"].ToString() == "displayversion")
                                {
                                    string lsCalcSnapshot = clsString.GetCalculatedVersionZeroed(lsSnapshotValue);



                                    if (clsString.GetCalculatedVersionZeroed(lsOrigValue) == lsCalcSnapshot)
                                    {
                                        newrow["result"] = "ok";
                                    }
                                    if (lsCalcSnapshot != "")
                                    {
                                        // For this one package type id, any non-empty computed
                                        // snapshot version passes, whether or not it matches the
                                        // library version.
                                        if (lsPackageTypeId.ToLower() == "97054a19-a3b6-4213-9a30-ad50d7270344")
                                        {
                                            newrow["result"] = "ok";
                                        }
                                    }
                                }
                                else
                                {
                                    if (lsSnapshotValue.ToLower().Contains(lsOrigValue.ToLower()))
                                    {
                                        newrow["result"] = "ok";
                                    }
                                }
                            }
                            // Any value found in the uninstall snapshot turns the result into a
                            // warning, even after a match, unless the rule is "mustexistignore".
                            if (x["testrule"].ToString() != "mustexistignore")
                            {
                                if (lsUninstallValue != "")
                                {
                                    newrow["result"] = "warning";
                                }
                            }
                            // For App-V input, the uninstall key, display version and display name
                            // checks always pass, overriding every rule applied above them.
                            if (lsAppVFile != "")
                            {
                                if (x["itemtarget"].ToString() == "uninstallkey" || x["itemtarget"].ToString() == "displayversion" || x["itemtarget"].ToString() == "displayname")
                                {
                                    newrow["result"] = "ok";
                                }
                            }
                            break;
                    }
                    try
                    {
                        newrow["softwareid"] = x["softwareid"].ToString();
                    }
                    catch
                    {
                    }

                    loResultTable.Rows.Add(newrow);
                }

                writeToLogFile("added all checks");

                // Only bitmap or mp4 snapshot objects without a parameter become media rows. A row
                // is added only when the matching .png or .mp4 file exists on disk.
                foreach (DataRow x in loRobotSnapshotTable.Select("([sObjectType]='snapshotbitmap' or [sObjectType]='mp4') and ([sParameter]='' OR [sParameter] IS NULL)"))
                {
                    if (System.IO.File.Exists(lsServerMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + x["snapshot_id"].ToString() + ".png"))
                    {


                        DataRow newrow = loResultTable.NewRow();
                        newrow["id"] = Guid.NewGuid().ToString();
                        newrow["checktitle"] = "Screenshot";
                        newrow["libraryvalue"] = "";
                        newrow["snapshotvalue"] = "<a href=\"" + lsServerApplicationPath + "/FentatiaData/clients/" + lsClientId + "/installrobotsnapshot/" + x["snapshot_id"].ToString() + ".png\" target=\"_new\"><img src=\"" + lsServerApplicationPath + "/FentatiaData/clients/" + lsClientId + "/installrobotsnapshot/" + x["snapshot_id"].ToString() + ".png\" width=\"320\" height=\"200\" /></a>";
                        loResultTable.Rows.Add(newrow);
                    }

                    if (System.IO.File.Exists(lsServerMapPath + @"\CluebizData\clients\" + lsClientId + @"\installrobotsnapshot\" + x["snapshot_id"].ToString() + ".mp4"))
                    {
                        DataRow newrow = loResultTable.NewRow();
                        newrow["id"] = Guid.NewGuid().ToString();
                        newrow["checktitle"] = "Recording";
                        newrow["libraryvalue"] = "";

                        string mylink = "";

                        mylink = "<video width=\"320\" height=\"200\" controls><source src=\"" + lsServerApplicationPath + "/FentatiaData/clients/" + lsClientId + "/installrobotsnapshot/" + x["snapshot_id"].ToString() + ".mp4\" type=\"video/mp4\"></video>";
                        newrow["snapshotvalue"] = mylink;
                        loResultTable.Rows.Add(newrow);
                    }
                }

                writeToLogFile("added all images");

                foreach (DataRow testit in loResultTable.Rows)
                {
                    string mycheckid = "";

                    try
                    {
                        // Looks up the verdict by the row id. When there is no match, indexing [0]
                        // throws and the verdict stays empty.
                        mycheckid = loRobotVerdictTable.Select("checkid='" + testit["id"].ToString() + "'")[0]["verdictvalue"].ToString();
                    }
                    catch
                    {
                    }
                    testit["verdict"] = mycheckid;
                }

                writeToLogFile("all done..");


                writeToLogFile("************************* End Result Table *******************************");
            }
            catch (Exception ex0)
            {
                writeToLogFile("error getresultpackage " + ex0.Message);
            }

            //save table
            try
            {
                // Any old result file is deleted before writing, so a failed write leaves no stale
                // file behind.
                File.Delete(Path.GetDirectoryName(lsSnapshotInstallFile) + @"\" + Path.GetFileNameWithoutExtension(lsSnapshotInstallFile) + ".xmlresult");
            }
            catch
            {

            }
            try
            {
                DataSet loResultSet = new DataSet();
                loResultTable.TableName = "results";
                loResultSet.Tables.Add(loResultTable.Copy());
                loResultSet.WriteXml(Path.GetDirectoryName(lsSnapshotInstallFile) + @"\" + Path.GetFileNameWithoutExtension(lsSnapshotInstallFile) + ".xmlresult");

            }
            catch
            {
            }

            return loResultTable;
        }

        /// <summary>
        /// Builds an AppLocker policy from every table whose name contains "file". Qualifying .exe
        /// and .dll files get a publisher rule when a publisher is known, and otherwise a SHA256
        /// hash rule. Rules are de-duplicated by value.
        /// </summary>
        public static string getAppLockerXML(string lsFileName, string lsSoftwareTitle)
        {

            string[] excludepath = { @"Deliveries_Setup_RunAsUserService.exe", "c:\\Windows\\", @"c:\Program Files\", @"c:\Program Files (x86)\", @"c:\ProgramData\Application Data\Microsoft\Windows Defender\", @"c:\ProgramData\Microsoft\Windows Defender", @"c:\Windows\ServiceProfiles\NetworkService\AppData\Local\Temp", @"C:\toolset\" };
            string[] excludepathinternal = { @"%windir%\", @"%ProgramFiles%\", @"%ProgramFiles(x86)%\", @"%ProgramData%\", "\\SysTracer.exe", "\\TOTALCMD64.EXE", "MsiExec.exe ", "\\procexp64.exe", ".etl" };

            DataSet loAppLockerSet = new DataSet();
            if (System.IO.File.Exists(lsFileName))
            {
                writeToLogFile("found " + lsFileName);
                loAppLockerSet.ReadXml(lsFileName);
            }
            writeToLogFile("type is apppp");
            DataTable loAppLockerTable = new DataTable();
            loAppLockerTable.Columns.Add("type", typeof(String));
            loAppLockerTable.Columns.Add("value", typeof(String));
            loAppLockerTable.Columns.Add("comment", typeof(String));
            loAppLockerTable.Columns.Add("name", typeof(String));
            loAppLockerTable.Columns.Add("size", typeof(String));

            foreach (DataTable xtable in loAppLockerSet.Tables)
            {
                if (xtable.TableName.ToLower().Contains("file"))
                {
                    foreach (DataRow x in xtable.Rows)
                    {
                        bool lbInclude = true;

                        // Only names ending in .exe or .dll are considered. Names containing any
                        // excluded path or tool fragment are then dropped.
                        if (!(x["name"].ToString().ToLower().EndsWith(".exe") || x["name"].ToString().ToLower().EndsWith(".dll")))
                        {
                            lbInclude = false;
                            writeToLogFile("applocker found " + x["name"].ToString().ToLower());
                        }

                        if (lbInclude)
                        {
                            foreach (string xx in excludepath)
                            {
                                if (x["name"].ToString().ToLower().Contains(xx.ToLower()))
                                {
                                    lbInclude = false;
                                }
                            }
                            foreach (string xx in excludepathinternal)
                            {
                                if (x["name"].ToString().ToLower().Contains(xx.ToLower()))
                                {
                                    lbInclude = false;
                                }
                            }


                            if (lbInclude)
                            {

                                string lsPublisher = "";
                                try
                                {
                                    lsPublisher = x["al_Publisher"].ToString();
                                }
                                catch
                                {
                                }
                                string lsShash = "";
                                try
                                {
                                    lsShash = x["al_Hash"].ToString();
                                }
                                catch
                                {
                                }

                                //write value
                                if (lsPublisher != "")
                                {
                                    try
                                    {
                                        if (loAppLockerTable.Select("type='publisher' and value='" + lsPublisher.Replace("'", "''") + "'").Length == 0)
                                        {
                                            DataRow newrow = loAppLockerTable.NewRow();
                                            newrow["type"] = "publisher";
                                            newrow["value"] = lsPublisher;
                                            newrow["comment"] = x["name"].ToString();
                                            loAppLockerTable.Rows.Add(newrow);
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
                                        if (loAppLockerTable.Select("type='hash' and value='" + lsShash.Replace("'", "''") + "'").Length == 0)
                                        {
                                            DataRow newrow = loAppLockerTable.NewRow();
                                            newrow["type"] = "hash";
                                            newrow["value"] = lsShash;
                                            newrow["comment"] = x["name"].ToString();
                                            try
                                            {
                                                newrow["name"] = Path.GetFileName(x["name"].ToString());
                                            }
                                            catch
                                            {
                                            }
                                            newrow["size"] = x["size"].ToString().Replace(",", "");
                                            loAppLockerTable.Rows.Add(newrow);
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

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<AppLockerPolicy Version=\"1\">");
            sb.AppendLine("  <RuleCollection Type=\"Appx\" EnforcementMode=\"NotConfigured\" />");
            sb.AppendLine("  <RuleCollection Type=\"Dll\" EnforcementMode=\"Enabled\">");
            sb.AppendLine("<!-- starting rules for " + lsSoftwareTitle + " -->");

            // "type desc" puts publisher rules before hash rules. Publisher rows never get a name,
            // so they always land in this Dll collection rather than the Exe one.
            foreach (DataRow x1 in loAppLockerTable.Select("", "type desc"))
            {
                if ((x1["value"].ToString() != "") && (!(x1["name"].ToString().ToLower().EndsWith(".exe"))))
                {
                    if (x1["type"].ToString() == "publisher")
                    {
                        // The title and comment are inserted without XML escaping, so quotes or
                        // angle brackets in them produce invalid XML.
                        sb.AppendLine("    <FilePublisherRule Id=\"" + Guid.NewGuid().ToString() + "\" Name=\"" + lsSoftwareTitle + ": " + x1["comment"].ToString() + "\" Description=\"" + lsSoftwareTitle + "\" UserOrGroupSid=\"S-1-1-0\" Action=\"Allow\">");
                        sb.AppendLine("          <Conditions>");
                        sb.AppendLine("            <FilePublisherCondition PublisherName=\"" + x1["value"].ToString() + "\" ProductName=\"*\" BinaryName=\"*\">");
                        sb.AppendLine("              <BinaryVersionRange LowSection=\"*\" HighSection=\"*\" />");
                        sb.AppendLine("            </FilePublisherCondition>");
                        sb.AppendLine("          </Conditions>");
                        sb.AppendLine("    </FilePublisherRule>");
                    }
                    if (x1["type"].ToString() == "hash")
                    {
                        sb.AppendLine("    <FileHashRule Id=\"" + Guid.NewGuid().ToString() + "\" Name=\"" + lsSoftwareTitle + ": " + x1["comment"].ToString() + "\" Description=\"" + lsSoftwareTitle + "\" UserOrGroupSid=\"S-1-1-0\" Action=\"Allow\">");
                        sb.AppendLine("          <Conditions>");
                        sb.AppendLine("            <FileHashCondition>");
                        sb.AppendLine("              <FileHash Type=\"SHA256\" Data=\"" + x1["value"].ToString() + "\" SourceFileName=\"" + x1["name"].ToString() + "\" SourceFileLength=\"" + x1["size"].ToString() + "\" />");
                        sb.AppendLine("            </FileHashCondition>");
                        sb.AppendLine("          </Conditions>");
                        sb.AppendLine("    </FileHashRule>");
                    }

                }
            }
            sb.AppendLine("  </RuleCollection>");
            sb.AppendLine("<!-- ending rules for " + lsSoftwareTitle + " -->");


            sb.AppendLine("  <RuleCollection Type=\"Exe\" EnforcementMode=\"Enabled\">");
            // These are the standard default Exe rules: Everyone may run from Program Files and
            // Windows, and Administrators (S-1-5-32-544) may run anything.
            sb.AppendLine("    <FilePathRule Id=\"921cc481-6e17-4653-8f75-050b80acca20\" Name=\"(Default Rule) All files located in the Program Files folder\" Description=\"Allows members of the Everyone group to run applications that are located in the Program Files folder.\" UserOrGroupSid=\"S-1-1-0\" Action=\"Allow\">");
            sb.AppendLine("      <Conditions>");
            sb.AppendLine("        <FilePathCondition Path=\"%PROGRAMFILES%\\*\" />");
            sb.AppendLine("      </Conditions>");
            sb.AppendLine("    </FilePathRule>");
            sb.AppendLine("    <FilePathRule Id=\"a61c8b2c-a319-4cd0-9690-d2177cad7b51\" Name=\"(Default Rule) All files located in the Windows folder\" Description=\"Allows members of the Everyone group to run applications that are located in the Windows folder.\" UserOrGroupSid=\"S-1-1-0\" Action=\"Allow\">");
            sb.AppendLine("      <Conditions>");
            sb.AppendLine("        <FilePathCondition Path=\"%WINDIR%\\*\" />");
            sb.AppendLine("      </Conditions>");
            sb.AppendLine("    </FilePathRule>");
            sb.AppendLine("    <FilePathRule Id=\"fd686d83-a829-4351-8ff4-27c7de5755d2\" Name=\"(Default Rule) All files\" Description=\"Allows members of the local Administrators group to run all applications.\" UserOrGroupSid=\"S-1-5-32-544\" Action=\"Allow\">");
            sb.AppendLine("      <Conditions>");
            sb.AppendLine("        <FilePathCondition Path=\"*\" />");
            sb.AppendLine("      </Conditions>");
            sb.AppendLine("    </FilePathRule>");

            sb.AppendLine("<!-- starting rules for " + lsSoftwareTitle + " -->");

            foreach (DataRow x1 in loAppLockerTable.Select("", "type desc"))
            {
                if ((x1["value"].ToString() != "") && (x1["name"].ToString().ToLower().EndsWith(".exe")))
                {
                    if (x1["type"].ToString() == "publisher")
                    {
                        sb.AppendLine("    <FilePublisherRule Id=\"" + Guid.NewGuid().ToString() + "\" Name=\"" + lsSoftwareTitle + ": " + x1["comment"].ToString() + "\" Description=\"" + lsSoftwareTitle + "\" UserOrGroupSid=\"S-1-1-0\" Action=\"Allow\">");
                        sb.AppendLine("          <Conditions>");
                        sb.AppendLine("            <FilePublisherCondition PublisherName=\"" + x1["value"].ToString() + "\" ProductName=\"*\" BinaryName=\"*\">");
                        sb.AppendLine("              <BinaryVersionRange LowSection=\"*\" HighSection=\"*\" />");
                        sb.AppendLine("            </FilePublisherCondition>");
                        sb.AppendLine("          </Conditions>");
                        sb.AppendLine("    </FilePublisherRule>");
                    }
                    if (x1["type"].ToString() == "hash")
                    {
                        sb.AppendLine("    <FileHashRule Id=\"" + Guid.NewGuid().ToString() + "\" Name=\"" + lsSoftwareTitle + ": " + x1["comment"].ToString() + "\" Description=\"" + lsSoftwareTitle + "\" UserOrGroupSid=\"S-1-1-0\" Action=\"Allow\">");
                        sb.AppendLine("          <Conditions>");
                        sb.AppendLine("            <FileHashCondition>");
                        sb.AppendLine("              <FileHash Type=\"SHA256\" Data=\"" + x1["value"].ToString() + "\" SourceFileName=\"" + x1["name"].ToString() + "\" SourceFileLength=\"" + x1["size"].ToString() + "\" />");
                        sb.AppendLine("            </FileHashCondition>");
                        sb.AppendLine("          </Conditions>");
                        sb.AppendLine("    </FileHashRule>");
                    }

                }
            }

            sb.AppendLine("<!-- ending rules for " + lsSoftwareTitle + " -->");
            sb.AppendLine("  </RuleCollection>");
            sb.AppendLine("  <RuleCollection Type=\"Msi\" EnforcementMode=\"NotConfigured\" />");
            sb.AppendLine("  <RuleCollection Type=\"Script\" EnforcementMode=\"NotConfigured\" />");
            sb.AppendLine("</AppLockerPolicy>");



            return sb.ToString();
        }

        /// <summary>
        /// Reads one named property from a snapshot result XML. The tables it uses are
        /// Applications, Files_and_folders and Registry. Paths are converted to placeholder form
        /// before the value is chosen. An unknown name gives "".
        /// </summary>
        public static string GetSingleValue(string lsFile, string lsName, DataTable loUploadedFileTable)
        {
            writeToLogFile("getsinglevalue");
            string value = "";

            writeToLogFile("getsinglevalue " + lsFile);

            string lsArchitecture = "x86";
            string lsUninstallKey = "";
            string lsUninstallCommand = "";
            string lsUninstallFilex86 = "";
            string lsUninstallFilex64 = "";
            string lsMaininstallFolderx86 = "";
            string lsMainInstallExe = "";
            string lsMainShortcut = "";
            string lsInstallCommand = "";
            string lsUserUninstallKey = "";
            string lsUserMainShortcut = "";
            string lsUserMaininstallFolder = "";
            string lsUserMaininstallExe = "";
            string lsDisplayName = "";
            string lsPublisher = "";
            string lsDisplayVersion = "";

            long lgCount = 0;
            long lgRegCount = 0;
            DateTime ldStartdate = Convert.ToDateTime("2000-01-01");
            DateTime ldEnddate = Convert.ToDateTime("2000-01-01");
            writeToLogFile("get single value " + lsName);
            if (System.IO.File.Exists(lsFile))
            {
                writeToLogFile("found legacywiz true");
                try
                {
                    DataSet loResultSet = new DataSet();
                    loResultSet.ReadXml(lsFile);
                    foreach (DataTable loLegacyWizTable in loResultSet.Tables)
                    {

                        if (loLegacyWizTable.TableName == "Applications")
                        {
                            if (lsName == "startdate" || lsName == "enddate")
                            {
                                // Rows are ordered newest first. The end date is set from the
                                // first row, and the start date ends on the oldest row.
                                foreach (DataRow app in loLegacyWizTable.Select("", "CreationDate desc"))
                                {
                                    try
                                    {
                                        ldStartdate = Convert.ToDateTime(app["creationdate"].ToString());
                                    }
                                    catch
                                    {
                                    }
                                    if (ldEnddate == Convert.ToDateTime("2000-01-01"))
                                    {
                                        ldEnddate = Convert.ToDateTime(app["creationdate"].ToString());
                                    }
                                }
                            }
                        }


                        if (loLegacyWizTable.TableName == "Applications")
                        {
                            writeToLogFile("found applications");
                            if (lsName.ToLower().Contains("command"))
                            {
                                writeToLogFile("inside command");
                                foreach (DataRow app in loLegacyWizTable.Select("", "CreationDate desc"))
                                {
                                    foreach (DataRow uploadedfile in loUploadedFileTable.Rows)
                                    {
                                        if (app["name"].ToString().ToLower().Contains(System.IO.Path.GetFileName(uploadedfile["file"].ToString()).ToLower()))
                                        {
                                            bool lbIsValidUninstall = true;
                                            if (app["commandline"].ToString().ToLower().Contains(@"\users\"))
                                            {
                                                lbIsValidUninstall = false;
                                            }
                                            if (lbIsValidUninstall)
                                            {
                                                writeToLogFile("found uploaded file");
                                                string lsTemp = app["CommandLine"].ToString();
                                                writeToLogFile("this is the command line : " + lsTemp + " (" + lsFile + ")");



                                                try
                                                {
                                                    writeToLogFile(clsNextFastPackage.GetParamFromUninstallString(lsTemp));
                                                    lsTemp = clsNextFastPackage.GetParamFromUninstallString(lsTemp);
                                                    writeToLogFile("now installcommand is " + lsTemp);

                                                }
                                                catch (Exception ex)
                                                {
                                                    writeToLogFile("error installcommand " + ex.Message);

                                                }

                                                lsTemp = lsTemp.Trim();
                                                // A command line reduced to "{}" is treated as
                                                // empty.
                                                if (lsTemp == "{}")
                                                {
                                                    lsTemp = "";
                                                }
                                                lsInstallCommand = lsTemp;

                                                writeToLogFile("now install/uninstallcommand is " + lsInstallCommand);
                                                break;


                                            }
                                        }


                                    }
                                    if (lsInstallCommand != "")
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        if (loLegacyWizTable.TableName == "Files_and_folders")
                        {
                            lgCount = loLegacyWizTable.Rows.Count;
                            if (lsName == "mainshortcut" || lsName == "usermainshortcut" || lsName.Contains("installfolder") || lsName.Contains("installexe"))
                            {
                                foreach (DataRow x in loLegacyWizTable.Select("name like '%.lnk'", ""))
                                {
                                    writeToLogFile("found link name " + x["name"].ToString());
                                    writeToLogFile("found link target " + x["sc_targetpath"].ToString());
                                    writeToLogFile("found lnk " + x["name"].ToString());
                                    try
                                    {
                                        if (checkvalid(lsName, x["sc_targetpath"].ToString()))
                                        {
                                            writeToLogFile("setting mainshortcut to " + x["name"].ToString());
                                            lsMaininstallFolderx86 = Path.GetDirectoryName(x["sc_targetpath"].ToString());
                                            lsMainInstallExe = Path.GetFileName(x["sc_targetpath"].ToString());
                                            lsMainShortcut = x["name"].ToString();
                                        }

                                    }
                                    catch
                                    {
                                    }

                                    if (x["sc_targetpath"].ToString().ToLower().StartsWith(@"c:\users\"))
                                    {
                                        writeToLogFile("found usermainshortcut to " + x["sc_targetpath"].ToString());


                                        if (checkvalid(lsName, x["sc_targetpath"].ToString()))
                                        {
                                            writeToLogFile("setting usermainshortcut to " + x["name"].ToString());

                                            lsUserMainShortcut = x["name"].ToString();
                                            lsUserMaininstallExe = Path.GetFileName(x["sc_targetpath"].ToString());
                                            lsUserMaininstallFolder = Path.GetDirectoryName(x["sc_targetpath"].ToString());
                                        }

                                        else
                                        {
                                            writeToLogFile("sorry, " + x["sc_targetpath"].ToString() + " is not valid");
                                        }

                                    }

                                }
                            }
                        }
                        if (loLegacyWizTable.TableName == "Registry")
                        {
                            lgRegCount = loLegacyWizTable.Rows.Count;
                            if (lsName.Contains("display") || lsName.Contains("publisher") || lsName.Contains("uninstall"))
                            {
                                writeToLogFile("found registry");
                                foreach (DataRow x in loLegacyWizTable.Rows)
                                {
                                    if (x["name"].ToString().ToLower().EndsWith("\\displayname"))
                                    {
                                        lsDisplayName = x["value"].ToString();
                                    }
                                    if (x["name"].ToString().ToLower().EndsWith("\\displayversion"))
                                    {
                                        lsDisplayVersion = x["value"].ToString();
                                    }
                                    if (x["name"].ToString().ToLower().EndsWith("\\publisher"))
                                    {
                                        lsPublisher = x["value"].ToString();
                                    }
                                    if (x["name"].ToString().ToLower().EndsWith("\\uninstallstring") && (!x["name"].ToString().ToLower().Contains(@"\installer\userdata\")))
                                    {

                                        bool lbIsValid = true;
                                        if (!checkvalid(lsName, x["value"].ToString()))
                                        {
                                            lbIsValid = false;
                                        }

                                        if (lbIsValid)
                                        {
                                            writeToLogFile("found reg " + x["name"].ToString());
                                            string lsUninstallString = "";

                                            // Any uninstall entry outside WOW6432Node marks the
                                            // package x64. The test is case-sensitive, so a
                                            // "\Wow6432Node\" spelling also counts as x64.
                                            if (!x["name"].ToString().Contains(@"\wow6432node\"))
                                            {
                                                lsArchitecture = "x64";
                                            }

                                            string lsKey = "";

                                            try
                                            {
                                                lsKey = x["name"].ToString().Substring(x["name"].ToString().ToLower().IndexOf(@"\currentversion\uninstall\") + @"\currentversion\uninstall\".Length);
                                            }
                                            catch
                                            {
                                            }
                                            try
                                            {
                                                lsKey = lsKey.Substring(0, lsKey.ToLower().IndexOf(@"\"));
                                            }
                                            catch
                                            {
                                            }
                                            try
                                            {
                                                lsUninstallString = x["value"].ToString();
                                            }
                                            catch
                                            {
                                            }

                                            writeToLogFile("found ui " + lsKey);
                                            writeToLogFile("confirming uninstallkey");
                                            bool lbIsValid2 = true;

                                            if (x["name"].ToString().ToLower().Contains(@"\users\"))
                                            {
                                                lbIsValid2 = false;
                                            }

                                            foreach (DataRow xx in loLegacyWizTable.Select("[path]='" + x["path"].ToString().Replace("'", "''") + "' and [key]='displayname'"))
                                            {
                                                writeToLogFile("confirming uninstallkey with displayname " + xx["value"].ToString());
                                                // Uninstall keys whose display name mentions "visual
                                                // c++" are not taken as the product's key.
                                                if (xx["Value"].ToString().ToLower().Contains("visual c++"))
                                                {
                                                    lbIsValid2 = false;
                                                }

                                            }

                                            if (lbIsValid2)
                                            {
                                                lsUninstallKey = lsKey;
                                                if (lsUninstallString.ToLower().Contains(".exe"))
                                                {
                                                    if (lsUninstallCommand == "")
                                                    {
                                                        lsUninstallCommand = clsNextFastPackage.GetParamFromUninstallString(lsUninstallString);
                                                    }
                                                    if (lsUninstallFilex86 == "")
                                                    {
                                                        lsUninstallFilex86 = clsNextFastPackage.GetExeFromUninstallString(lsUninstallString);
                                                    }
                                                    if (lsUninstallFilex64 == "")
                                                    {
                                                        lsUninstallFilex64 = clsNextFastPackage.GetExeFromUninstallString(lsUninstallString);
                                                    }
                                                }
                                            }
                                        }



                                    }
                                }
                                // QuietUninstallString entries override whatever the
                                // UninstallString pass set, for every row with a key.
                                foreach (DataRow x in loLegacyWizTable.Rows)
                                {
                                    if (x["name"].ToString().ToLower().EndsWith("\\quietuninstallstring"))
                                    {
                                        writeToLogFile("found " + x["name"].ToString());
                                        string lsUninstallString = "";

                                        if (!x["name"].ToString().Contains(@"\wow6432node\"))
                                        {
                                            lsArchitecture = "x64";
                                        }

                                        string lsKey = "";

                                        try
                                        {
                                            lsKey = x["name"].ToString().Substring(x["name"].ToString().ToLower().IndexOf(@"\currentversion\uninstall\") + @"\currentversion\uninstall\".Length);
                                        }
                                        catch
                                        {
                                        }
                                        try
                                        {
                                            lsKey = lsKey.Substring(0, lsKey.ToLower().IndexOf(@"\"));
                                        }
                                        catch
                                        {
                                        }
                                        try
                                        {
                                            lsUninstallString = x["value"].ToString();
                                        }
                                        catch
                                        {
                                        }


                                        if (lsKey != "")
                                        {
                                            writeToLogFile("found qui " + lsKey);

                                            lsUninstallKey = lsKey;
                                            lsUninstallCommand = clsNextFastPackage.GetParamFromUninstallString(lsUninstallString);

                                            lsUninstallFilex86 = clsNextFastPackage.GetExeFromUninstallString(lsUninstallString);

                                            lsUninstallFilex64 = clsNextFastPackage.GetExeFromUninstallString(lsUninstallString);
                                        }
                                    }
                                }
                            }

                        }



                    }
                    foreach (DataTable table in loResultSet.Tables)
                    {
                        // When no shortcut gave a main folder, this falls back to the first
                        // qualifying .exe under "program files". The .dll pass only fills the
                        // folder.
                        if ((table.TableName == "Files_and_folders") & (lsName.Contains("maininstall")))
                        {
                            foreach (DataRow file in table.Select("name like '%.exe'", ""))
                            {
                                if ((file["name"].ToString().ToLower().Contains("program files")) && (checkvalid(lsName, file["name"].ToString())))
                                {
                                    if (lsMaininstallFolderx86 == "")
                                    {
                                        try
                                        {
                                            lsMaininstallFolderx86 = Path.GetDirectoryName(file["name"].ToString());
                                            lsMainInstallExe = Path.GetFileName(file["name"].ToString());
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                if ((file["name"].ToString().ToLower().Contains(@"\appdata\")) && (checkvalid(lsName, file["name"].ToString())))
                                {

                                    if ((lsUserMaininstallFolder == ""))
                                    {
                                        try
                                        {
                                            lsUserMaininstallFolder = Path.GetDirectoryName(file["name"].ToString());
                                            lsUserMaininstallExe = Path.GetFileName(file["name"].ToString());
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                        if ((table.TableName == "Files_and_folders") & (lsName.Contains("maininstall")))
                        {
                            foreach (DataRow file in table.Select("name like '%.dll'", ""))
                            {
                                if ((file["name"].ToString().ToLower().Contains("program files")) && (checkvalid(lsName, file["name"].ToString())))
                                {
                                    if (lsMaininstallFolderx86 == "")
                                    {
                                        try
                                        {
                                            lsMaininstallFolderx86 = Path.GetDirectoryName(file["name"].ToString());
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                if ((file["name"].ToString().ToLower().Contains(@"\appdata\")) && (checkvalid(lsName, file["name"].ToString())))
                                {

                                    if ((lsUserMaininstallFolder == ""))
                                    {

                                        try
                                        {
                                            lsUserMaininstallFolder = Path.GetDirectoryName(file["name"].ToString());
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
                    writeToLogFile("error ex " + ex.Message);
                }






            }

            writeToLogFile("finalize: usermainshortcut is " + lsUserMainShortcut);

            // The x86 uninstall file is converted with "x86" and everything else with "x64". The
            // case "maininstallfolderx64" returns this folder.
            lsMaininstallFolderx86 = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(lsMaininstallFolderx86, "x64");
            lsUninstallFilex86 = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(lsUninstallFilex86, "x86");
            lsUninstallFilex64 = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(lsUninstallFilex64, "x64");
            lsUserMainShortcut = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(lsUserMainShortcut, "x64");
            lsUserMaininstallFolder = clsNextFastPackage.ConvertHardcodedPathToFormattedPath(lsUserMaininstallFolder, "x64");

            writeToLogFile("finalizex: usermainshortcut is " + lsUserMainShortcut);


            // When no uninstall command was found, the install command stands in for it.
            if ((lsName == "uninstallcommand") && (lsUninstallCommand == ""))
            {
                lsUninstallCommand = lsInstallCommand;
            }
            switch (lsName)
            {
                case "architecture":
                    value = lsArchitecture;
                    break;
                case "installcommand":
                    value = lsInstallCommand;
                    break;
                case "uninstallcommand":
                    value = lsUninstallCommand;
                    break;

                case "uninstallfilex86":
                    value = lsUninstallFilex86;
                    break;
                case "uninstallfilex64":
                    value = lsUninstallFilex64;
                    break;
                case "maininstallfolderx64":
                    value = lsMaininstallFolderx86;
                    break;
                case "uninstallkey":
                    value = lsUninstallKey;
                    break;
                case "maininstallexe":
                    value = lsMainInstallExe;
                    break;
                case "filecount":
                    value = lgCount.ToString();
                    break;
                case "registrycount":
                    value = lgRegCount.ToString();
                    break;
                case "startdate":
                    value = ldStartdate.ToString("yyyy-MM-ddTHH:mm:ss");
                    break;
                case "enddate":
                    value = ldEnddate.ToString("yyyy-MM-ddTHH:mm:ss");
                    break;
                case "displayname":
                    value = lsDisplayName;
                    break;
                case "publisher":
                    value = lsPublisher;
                    break;
                case "displayversion":
                    value = lsDisplayVersion;
                    break;
                case "mainshortcut":
                    value = lsMainShortcut;
                    break;
                case "usermainshortcut":
                    value = lsUserMainShortcut;
                    break;
                case "usermaininstallfolder":
                    value = lsUserMaininstallFolder;
                    break;
                case "useruninstallkey":
                    value = lsUserUninstallKey;
                    break;
                case "usermaininstallexe":
                    value = lsUserMaininstallExe;
                    break;
            }



            writeToLogFile("returning single value [" + lsName + "]=[" + value + "]");
            return value;
        }

        /// <summary>
        /// Rejects paths of browsers, updaters, runtimes and redistributables for every name. Rules
        /// for each name add per-user, temp and uninstall exclusions. All tests are
        /// case-insensitive substring matches.
        /// </summary>
        public static bool checkvalid(string lsName, string lsValue)
        {
            writeToLogFile("checkvalid for name [" + lsName + "] -> " + lsValue);
            bool lbIsValid = true;


            if (lsValue.ToLower().Contains(@"\edge"))
            {
                lbIsValid = false;
            }
            if (lsValue.ToLower().Contains(@"edge.exe"))
            {
                lbIsValid = false;
            }
            if (lsValue.ToLower().Contains(@"updater.exe"))
            {
                lbIsValid = false;
            }
            if (lsValue.ToLower().Contains(@"\windowsdesktop-runtime"))
            {
                lbIsValid = false;
            }
            if (lsValue.ToLower().Contains(@"\vc_redist"))
            {
                lbIsValid = false;
            }
            if (lsName.Contains("installfolder"))
            {
                if (lsValue.ToLower().Contains(@"\windowsapps\"))
                {
                    lbIsValid = false;
                }
                if (lsValue.ToLower().Contains(@"\edgewebview\"))
                {
                    lbIsValid = false;
                }
                if (lsValue.ToLower().Contains(@"uninstall"))
                {
                    lbIsValid = false;
                }
                if (lsValue.ToLower().Contains(@"updater"))
                {
                    lbIsValid = false;
                }
            }
            if ((lsName == "maininstallfolderx86") && lsValue.ToLower().Contains(@"c:\users\"))
            {
                lbIsValid = false;
            }
            if ((lsName == "maininstallfolderx64") && lsValue.ToLower().Contains(@"c:\users\"))
            {
                lbIsValid = false;
            }
            if (lsName == "maininstallexe")
            {
                if (lsValue.ToLower().Contains(@"c:\users\"))
                {
                    lbIsValid = false;
                }
                if (lsValue.ToLower().Contains(@".tmp"))
                {
                    lbIsValid = false;
                }
            }
            if ((lsName == "mainshortcut") && lsValue.ToLower().Contains(@"c:\users\"))
            {
                lbIsValid = false;
            }
            if ((lsName.Contains("usermain")) && lsValue.ToLower().Contains(@"\temp\"))
            {
                lbIsValid = false;
            }
            writeToLogFile("checkvalid is " + lbIsValid);
            return (lbIsValid);
        }

        /// <summary>
        /// This is the XDocument cache used by GetValueFromDiffFileNew, keyed by file path. Entries
        /// are never removed.
        /// </summary>
        private static Dictionary<string, System.Xml.Linq.XDocument> glXDocs = new Dictionary<string, System.Xml.Linq.XDocument>();


        /// <summary>
        /// Extracts the text between the first occurrence of lsStart and the following lsEnd.
        /// </summary>
        /// <param name="lsLine"></param>
        /// <returns></returns>
        static string FindBetween(string lsLine, string lsStart, string lsEnd)
        {
            int iLoop = 0, lastindex = 0;
            string temp = "";
            bool ldone = false;

            if (lsLine.Length > 0)
            {
                do
                {
                    if ((lsLine.Substring(iLoop, lsStart.Length) == lsStart) && ldone == false)
                    {
                        lastindex = iLoop;
                        ldone = true;
                        iLoop += lsStart.Length;
                    }

                    if (lsLine.Substring(iLoop, lsEnd.Length) == lsEnd)
                    {

                        if (ldone)
                        {
                            temp = lsLine.Substring(lastindex + lsStart.Length, iLoop - lastindex - lsStart.Length);

                            break;
                        }
                        else
                        {
                            ldone = false;


                        }
                    }

                    iLoop++;
                } while (iLoop < lsLine.Length - lsStart.Length);


            }

            return (temp);
        }


    }


}
