// clsTestResult.cs and clsTestResultY.cs compile once clsNextFastPackage.3/.9/.14.cs,
// clsWebElements.34.cs and clsNextFastPackage.ReadFileTableFromSystrace are in the build; remove
// this #if then.
using System;
using System.Data;
using System.IO;
using elements;
using Xunit;

namespace Tests
{
    // Snapshot parsing of the install robot's test results.
    public class CoreTestResultTests
    {
        /// <summary>
        /// The uninstall key used by the snapshot rows and the diff file; its last segment,
        /// AcmeTool, is the value both "uninstallkey" and the registry "key" queries are expected
        /// to return.
        /// </summary>
        const string csUninstall = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AcmeTool";

        /// <summary>
        /// Each call makes a new folder under the temp path, named "coretest_" plus a GUID in "N"
        /// form (32 hex digits, no dashes), so two tests never write the same file even when they
        /// run in parallel.
        /// </summary>
        static string TempFile(string lsName, string lsText)
        {
            string lsFolder = Path.Combine(Path.GetTempPath(), "coretest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(lsFolder);
            string lsFile = Path.Combine(lsFolder, lsName);
            File.WriteAllText(lsFile, lsText);
            return lsFile;
        }

        // A snapshot as the robot saves it: a DataSet with the Applications, Files_and_folders and
        // Registry tables.
        static string Snapshot()
        {
            // The DataSet name becomes the XML root element, and each table name becomes the
            // element name of every row that table writes.
            var loSet = new DataSet("Snapshot");
            DataTable loApps = loSet.Tables.Add("Applications");
            foreach (string c in new[] { "name", "commandline", "creationdate" }) loApps.Columns.Add(c);
            // The setup row is created at 10:00 and the msiexec row at 09:00, and the test expects
            // these two times back as enddate and startdate. The setup's command line with its
            // quoted executable left out is the expected "installcommand", "/S /NORESTART".
            loApps.Rows.Add(@"C:\Temp\acme_setup.exe", "\"C:\\Temp\\acme_setup.exe\" /S /NORESTART", "2024-05-01T10:00:00");
            loApps.Rows.Add(@"C:\Windows\System32\msiexec.exe", "msiexec /V", "2024-05-01T09:00:00");
            DataTable loFiles = loSet.Tables.Add("Files_and_folders");
            foreach (string c in new[] { "name", "sc_targetpath" }) loFiles.Columns.Add(c);
            // Two plain files and one Start Menu shortcut make three rows, which is the expected
            // "filecount" of 3. Only the shortcut fills sc_targetpath, and that target, acme.exe,
            // is the expected "maininstallexe".
            loFiles.Rows.Add(@"C:\Program Files\Acme\acme.exe", "");
            loFiles.Rows.Add(@"C:\Program Files\Acme\updater.exe", "");
            loFiles.Rows.Add(@"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Acme.lnk", @"C:\Program Files\Acme\acme.exe");
            DataTable loReg = loSet.Tables.Add("Registry");
            foreach (string c in new[] { "name", "path", "key", "value" }) loReg.Columns.Add(c);
            // Each registry row keeps the full value path in name, the key path in path, the value
            // name in key and the data in value. The quoted UninstallString is expected to split
            // into the exe path, with C:\Program Files written as %ProgramFiles%, and the command
            // "/S".
            loReg.Rows.Add(csUninstall + @"\DisplayName", csUninstall, "DisplayName", "Acme Tool");
            loReg.Rows.Add(csUninstall + @"\DisplayVersion", csUninstall, "DisplayVersion", "2.1.0");
            loReg.Rows.Add(csUninstall + @"\Publisher", csUninstall, "Publisher", "Acme");
            loReg.Rows.Add(csUninstall + @"\UninstallString", csUninstall, "UninstallString", "\"C:\\Program Files\\Acme\\uninst.exe\" /S");
            // WriteXml is called without a schema, so only the rows are written, one child element
            // per column.
            var sw = new StringWriter();
            loSet.WriteXml(sw);
            return TempFile("snapshot.xml", sw.ToString());
        }

        /// <summary>
        /// One snapshot file is read once per meta value. The uploaded-file table names
        /// acme_setup.exe, which is the same file name as the first Applications row but in another
        /// folder.
        /// </summary>
        [Fact]
        public void SnapshotGivesTheSoftwaresMetaValues()
        {
            string lsFile = Snapshot();
            var loUploaded = new DataTable();
            loUploaded.Columns.Add("file");
            loUploaded.Rows.Add(@"D:\upload\acme_setup.exe");

            Assert.Equal("Acme Tool", clsTestResult.GetSingleValue(lsFile, "displayname", loUploaded));
            Assert.Equal("2.1.0", clsTestResult.GetSingleValue(lsFile, "displayversion", loUploaded));
            Assert.Equal("Acme", clsTestResult.GetSingleValue(lsFile, "publisher", loUploaded));
            Assert.Equal("AcmeTool", clsTestResult.GetSingleValue(lsFile, "uninstallkey", loUploaded));
            Assert.Equal(@"%ProgramFiles%\Acme\uninst.exe", clsTestResult.GetSingleValue(lsFile, "uninstallfilex64", loUploaded));
            Assert.Equal("/S", clsTestResult.GetSingleValue(lsFile, "uninstallcommand", loUploaded));
            Assert.Equal("/S /NORESTART", clsTestResult.GetSingleValue(lsFile, "installcommand", loUploaded));
            Assert.Equal("acme.exe", clsTestResult.GetSingleValue(lsFile, "maininstallexe", loUploaded));
            Assert.Equal("3", clsTestResult.GetSingleValue(lsFile, "filecount", loUploaded));
            // startdate and enddate are asked with an empty uploaded-file table and are still
            // expected to come from the Applications rows.
            Assert.Equal("2024-05-01T09:00:00", clsTestResult.GetSingleValue(lsFile, "startdate", new DataTable()));
            Assert.Equal("2024-05-01T10:00:00", clsTestResult.GetSingleValue(lsFile, "enddate", new DataTable()));
            // A path that does not exist is expected to give an empty string, not an exception.
            Assert.Equal("", clsTestResult.GetSingleValue(lsFile + ".missing", "displayname", loUploaded));
        }

        /// <summary>
        /// Every query below reads the same hand-written diff file and passes the same exclusion
        /// table by ref.
        /// </summary>
        [Fact]
        public void DiffFileGivesAddedRegistryValuesFilesAndShortcuts()
        {
            // The diff holds one added and one deleted uninstall key, four added files and one
            // deleted file, and one meta entry. Registry values are stored inside double quotes,
            // but the expected results come back without them.
            string lsFile = TempFile("diff.xml",
                "<snapshotdiff>" +
                "<registrydifferences>" +
                "<key name=\"" + csUninstall + "\" action=\"added\"><values>" +
                "<value name=\"DisplayVersion\">\"2.1.0\"</value><value name=\"DisplayName\">\"Acme Tool\"</value></values></key>" +
                "<key name=\"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Old\" action=\"deleted\"><values>" +
                "<value name=\"DisplayVersion\">\"1.0\"</value></values></key>" +
                "</registrydifferences>" +
                "<filedifferences>" +
                "<file action=\"added\"><fullname>C:\\Program Files\\Acme\\acme.exe</fullname></file>" +
                "<file action=\"added\"><fullname>C:\\Users\\u\\AppData\\Local\\Temp\\setup.exe</fullname></file>" +
                "<file action=\"added\"><fullname>C:\\Program Files\\Acme\\skip\\tool.exe</fullname></file>" +
                "<file action=\"added\"><fullname>C:\\ProgramData\\Microsoft\\Windows\\Start Menu\\Programs\\Acme.lnk</fullname></file>" +
                "<file action=\"deleted\"><fullname>C:\\Program Files\\Old\\old.exe</fullname></file>" +
                "</filedifferences>" +
                "<metainformation><meta><name>Computername</name><value>PC1</value></meta></metainformation>" +
                "</snapshotdiff>");
            // The exclusions table has a single sValue column, and its one pattern starts with %
            // before the \skip\ folder name.
            var loExclusions = new DataTable();
            loExclusions.Columns.Add("sValue");
            loExclusions.Rows.Add(@"%\skip\");
            // This uninstall path has no hive in front, and both keys in the diff contain it. Only
            // the added key's DisplayVersion and key name are expected back.
            string lsUninstallPath = @"\Microsoft\Windows\CurrentVersion\Uninstall\";

            Assert.Equal("2.1.0", clsTestResultY.GetValueFromDiffFileNew("registry", "value", lsUninstallPath, "DisplayVersion", "", "", "", lsFile, ref loExclusions));
            Assert.Equal("AcmeTool", clsTestResultY.GetValueFromDiffFileNew("registry", "key", lsUninstallPath, "", "", "", "", lsFile, ref loExclusions));
            // The expected result is the full path of the first added .exe in the file list,
            // acme.exe.
            Assert.Equal(@"C:\Program Files\Acme\acme.exe", clsTestResultY.GetValueFromDiffFileNew("file", "extension", ".exe", "", "", "", "", lsFile, ref loExclusions));
            // The StartMenuShortcuts query is expected to give only the file name of the added
            // .lnk, without its folder.
            Assert.Equal("Acme.lnk", clsTestResultY.GetValueFromDiffFileNew("file", "", "StartMenuShortcuts", "", "", "", "", lsFile, ref loExclusions));
            // "computer" is expected to find the value of the Computername meta entry.
            Assert.Equal("PC1", clsTestResultY.GetValueFromDiffFileNew("meta", "", "computer", "", "", "", "", lsFile, ref loExclusions));
        }
    }
}
