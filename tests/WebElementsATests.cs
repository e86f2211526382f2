using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using elements;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Portal screens of issue 9 not covered in WebElementsTests: one test per screen area, each
    /// through the screen's GetData (on the SQL Server stand-in, BACKEND_TEST_DB, with rows the
    /// test inserts) and then its GetHTML with the shipped content files copied to a temp map path.
    /// </summary>
    public class WebElementsATests
    {
        static string Conn => Db.ConnectionString;

        static string Id() => Guid.NewGuid().ToString();

        const string App = "/fragments2";

        /// <summary>Inserts one row; the anonymous object's properties are the columns, GUID
        /// strings go in as uniqueidentifier.</summary>
        static void Insert(string table, object row)
        {
            var values = new System.Collections.Generic.List<object>();
            foreach (var p in row.GetType().GetProperties())
            {
                object v = p.GetValue(row);
                if (v is string s && s.Length == 36 && Guid.TryParse(s, out Guid g)) v = g;
                values.Add(p.Name);
                values.Add(v);
            }
            Db.Insert(table, values.ToArray());
        }

        /// <summary>A unique map path (site root) holding a copy of the shipped content folder.</summary>
        static string MapPath()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "003_elements", "content"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            string source = Path.Combine(dir, "003_elements", "content");
            string map = Path.Combine(Path.GetTempPath(), "webelementsa_" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(map, "content", file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return map;
        }

        /// <summary>Creates (map)/(root)/clients/(client)/(sub) and returns it.</summary>
        static string ClientFolder(string map, string root, string client, string sub)
        {
            string folder = Path.Combine(map, root, "clients", client, sub);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Manufacturer, software, package, release and deployment of one library item.</summary>
        static void AddSoftware(string client, string deploy, string release, string software, string manufacturer = "Acme", string product = "Tool", string version = "5", string releaseName = "5.1")
        {
            string manufacturerId = Id(), package = Id();
            Insert("pe_Manufacturer", new { ManufacturerID = manufacturerId, ManufacturerTitle = manufacturer });
            Insert("pe_Software", new { SoftwareID = software, ManufacturerID = manufacturerId, client_id = client, Product = product, Version = version });
            Insert("pe_Package", new { PackageID = package, SoftwareID = software, PackageTypeID = "97054A19-A3B6-4213-9A30-AD50D7270344" });
            Insert("pe_Release", new { ReleaseID = release, PackageID = package, ReleaseName = releaseName });
            Insert("pe_DeployXML", new { DeployID = deploy, ReleaseID = release });
        }

        [Fact]
        public void RobotReport_TestResultJudgesTheChecksAgainstTheSnapshot()
        {
            string map = MapPath(), client = Id(), deploy = Id();
            AddSoftware(client, deploy, Id(), Id());
            Insert("pe_RobotCheck", new { id = Id(), clientid = client, iOrder = 1, ItemTitle = "Version", ItemTarget = "displayversion", TestRule = "mustexist" });
            Insert("pe_RobotCheck", new { id = Id(), clientid = client, iOrder = 2, ItemTitle = "Services", ItemTarget = "services", TestRule = "mustnotexist" });
            File.WriteAllText(Path.Combine(ClientFolder(map, "FentatiaData", client, "installrobotsnapshot"), deploy + ".htm"),
                "<html><body><h2>Registry - new</h2><table>" +
                "<tr><td>HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{A1}\\DisplayVersion</td><td>5.1.0</td></tr>" +
                "<tr><td>HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\AcmeSvc\\DisplayName</td><td>Acme Update Service</td></tr>" +
                "</table></body></html>");
            // The caller names the enhanced snapshot as cache; without it the .htm snapshot is read.
            string cache = map + "\\FentatiaData\\clients\\" + client + "\\installrobotsnapshot\\" + deploy + ".xmlsnapshotenhanced";
            DataTable dt = clsWebElements.robotreportGetDataTestResult(client, deploy, cache, "", Conn, false, "english", App, map);
            Assert.Equal("ok", dt.Select("CheckTitle='Version'")[0]["Result"]);
            Assert.Equal("failed", dt.Select("CheckTitle='Services'")[0]["Result"]);
            string html = clsWebElements.robotreportGetHTMLTestResult(dt, client, deploy, false, false, "english", App, map);
            Assert.Contains("5.1.0", html);
            Assert.Contains("AcmeSvc (Acme Update Service)", html);
        }

        [Fact]
        public void RobotReport_AppLockerListsExecutablesOutsideTheSystemFolders()
        {
            string map = MapPath(), client = Id(), deploy = Id();
            File.WriteAllText(Path.Combine(ClientFolder(map, "FentatiaData", client, "installrobotsnapshot"), deploy + ".xmlsnapshot"),
                "<snapshot>" +
                "<file><name>c:\\Tools\\Acme\\runner.exe</name><size>2048</size><al_Path>c:\\Tools\\Acme\\runner.exe</al_Path><al_Publisher>O=Acme Ltd</al_Publisher></file>" +
                "<file><name>c:\\Program Files\\Acme\\app.exe</name><size>4096</size><al_Path>x</al_Path><al_Publisher></al_Publisher></file>" +
                "<file><name>c:\\Tools\\Acme\\readme.txt</name><size>10</size><al_Path>x</al_Path><al_Publisher></al_Publisher></file>" +
                "</snapshot>");
            DataTable dt = clsWebElements.robotreportGetDataAppLocker(client, deploy, Conn, "english", App, map);
            string html = clsWebElements.robotreportGetHTMLAppLocker(dt, deploy, false, "english", App, map);
            Assert.Contains("runner.exe", html);
            Assert.Contains("secure.svg", html);
            Assert.DoesNotContain("app.exe", html);
            Assert.DoesNotContain("readme.txt", html);
        }

        [Fact]
        public void RobotReport_ChecksumsAreCreatedFromThePackageZip()
        {
            string map = MapPath(), client = Id(), release = Id();
            string zip = Path.Combine(ClientFolder(map, "cluebizdata", client, Path.Combine("pesetup", "packages")), release + ".zip");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (string name in new[] { "setup.exe", "deploy.xml", "icon.png" })
                {
                    using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("content of " + name);
                }
            }
            string hash;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes("content of setup.exe"))).Replace("-", "");
            DataTable dt = clsWebElements.robotreportGetDataChecksums(client, release, Conn, "english", App, map);
            string html = clsWebElements.robotreportGetHTMLChecksums(dt, false, "english", App, map);
            Assert.Contains("<td>setup.exe</td><td>" + hash + "</td>", html.Replace("\r", "").Replace("\n", ""));
            Assert.DoesNotContain("deploy.xml", html);
            Assert.DoesNotContain("icon.png", html);
        }

        [Fact]
        public void RobotReport_HistoryListsTheTestsOfTheDeployment()
        {
            string map = MapPath(), client = Id(), deploy = Id(), profile = Id(), test = Id();
            Insert("pe_Profile", new { profile_id = profile, client_id = client, profiletitle = "Windows 11 x64" });
            Insert("pe_RobotTest", new { test_id = test, deploy_id = deploy, profile_id = profile, sTemplate = "install", dStartDate = new DateTime(2025, 3, 4, 10, 0, 0) });
            Insert("pe_RobotTest", new { test_id = Id(), deploy_id = deploy, profile_id = profile, sTemplate = "createmsi", dStartDate = new DateTime(2025, 3, 5, 10, 0, 0) });
            Insert("pe_RobotTest", new { test_id = Id(), deploy_id = Id(), profile_id = profile, sTemplate = "uninstall", dStartDate = new DateTime(2025, 3, 6, 10, 0, 0) });
            DataTable dt = clsWebElements.robotreportGetDataHistory(test, client, "english", Conn);
            string html = clsWebElements.robotreportGetHTMLHistory(dt, client, test, "english", App, map);
            Assert.Contains("04.03.2025 10:00:00", html);
            Assert.Contains("Windows 11 x64", html);
            Assert.DoesNotContain("createmsi", html);
            Assert.DoesNotContain("uninstall", html);
        }

        /// <summary>
        /// The snapshot list is built from the snapshot files and then kept in
        /// installrobotsnapshot\index.xml; a later call takes unchanged snapshots from the index.
        /// </summary>
        [Fact]
        public void RobotTask_SnapshotsAreListedAndKeptInTheIndex()
        {
            string map = MapPath(), client = Id(), deploy = Id();
            AddSoftware(client, deploy, Id(), Id());
            string folder = ClientFolder(map, "CluebizData", client, "installrobotsnapshot");
            File.WriteAllText(Path.Combine(folder, deploy + ".xmlsnapshot"),
                "<snapshots><snapshot><name>type</name><value>localinstall</value></snapshot><snapshot><name>product</name><value>Tool</value></snapshot></snapshots>");
            File.WriteAllText(Path.Combine(folder, deploy + ".xmlresult"), "<results><result><Result>ok</Result></result></results>");
            File.SetLastWriteTime(Path.Combine(folder, deploy + ".xmlsnapshot"), DateTime.Now.AddMinutes(-5));
            File.SetLastWriteTime(Path.Combine(folder, deploy + ".xmlresult"), DateTime.Now.AddMinutes(-5));
            DataTable dt = clsWebElements.robottaskGetDataSnapshots(client, Conn, "english", App, map);
            string html = clsWebElements.robottaskGetHTMLSnapshots(dt, client, "english", App, map);
            Assert.Contains("Acme Tool 5 5.1", html);
            Assert.Contains("<td>localinstall</td>", html);
            Assert.Equal("ok", dt.Rows[0]["verdict"]);
            Assert.True(File.Exists(Path.Combine(folder, "index.xml")));

            Db.Run("DELETE FROM [pe_DeployXML] WHERE [DeployID]=@p0", Guid.Parse(deploy));
            DataTable again = clsWebElements.robottaskGetDataSnapshots(client, Conn, "english", App, map);
            Assert.Equal("Acme Tool 5 5.1", again.Rows[0]["softwarename"]);
        }

        [Fact]
        public void RobotSettings_ProfileGroupsListTheClientsGroups()
        {
            string map = MapPath(), client = Id();
            Insert("pe_profilegroup", new { profilegroup_id = Id(), client_id = client, profilegrouptitle = "Test machines" });
            Insert("pe_profilegroup", new { profilegroup_id = Id(), client_id = Id(), profilegrouptitle = "Other client" });
            DataTable dt = clsWebElements.robotsettingsGetDataProfileGroup(client, "english", Conn);
            string html = clsWebElements.robotsettingsGetHTMLProfileGroup(dt, client, "english", App, map);
            Assert.Contains("Test machines", html);
            Assert.DoesNotContain("Other client", html);
        }

        [Fact]
        public void Profiles_SoftwareListShowsTheProfilesGroupsAndTheirContent()
        {
            string map = MapPath(), client = Id(), profile = Id(), other = Id(), group = Id(), spare = Id(), deploy = Id();
            AddSoftware(client, deploy, Id(), Id());
            Insert("pe_Profile", new { profile_id = profile, client_id = client, profiletitle = "Office PCs" });
            Insert("pe_Profile", new { profile_id = other, client_id = client, profiletitle = "Lab PCs" });
            Insert("pe_SoftwareGroup", new { softwaregroup_id = group, client_id = client, sTitle = "Base software" });
            Insert("pe_SoftwareGroup", new { softwaregroup_id = spare, client_id = client, sTitle = "Spare tools" });
            Insert("pe_SoftwareGroupRelation", new { table_id = Id(), softwaregroup_id = group, profile_id = profile, iOrder = 1 });
            Insert("pe_SoftwareGroupRelation", new { table_id = Id(), softwaregroup_id = group, profile_id = other, iOrder = 1 });
            Insert("pe_SoftwareGroupContent", new { table_id = Id(), softwaregroupcontent_id = Id(), softwaregroup_id = group, deploy_id = deploy, sObjectType = "package", iOrder = 1 });
            Insert("pe_SoftwareGroupContent", new { table_id = Id(), softwaregroupcontent_id = Id(), softwaregroup_id = group, sObjectType = "reboot", iOrder = 2 });
            string html = clsWebElements.profileGetHTMLSoftwareListForProfile(
                clsWebElements.profileGetDataSoftwareListForProfile(client, Conn),
                clsWebElements.profileGetDataSoftwareListContentForProfile(profile, "english", Conn, App, map),
                new DataTable(),
                clsWebElements.profileGetDataSoftwareGroups(client, Conn),
                clsWebElements.profileGetDataSoftwareGroupRelations(client, Conn),
                profile, client, "english", App, map);
            Assert.Contains("<strong>Base software</strong>", html);
            Assert.Contains("Lab PCs", html);
            Assert.Contains(">Acme Tool 5 5.1<", html);
            Assert.Contains(">Reboot<", html);
            Assert.Contains("'>Spare tools</option>", html);
        }

        [Fact]
        public void Settings_CustomFieldsListTheUngroupedOrderFields()
        {
            string map = MapPath(), client = Id(), group = Id();
            Insert("cus_CustomFieldGroup", new { customfieldgroup_id = group, client_id = client, sgroupname = "Extra", iOrder = 1 });
            Insert("cus_CustomField", new { customfield_id = Id(), client_id = client, sName = "Cost centre", sType = "text", sSource = "order", sPattern = "CC-[0-9]+", iOrder = 2, iRequired = 1, iVisibility = 1 });
            Insert("cus_CustomField", new { customfield_id = Id(), client_id = client, sName = "Due week", sType = "date", sSource = "", iOrder = 1, iRequired = 0, iVisibility = 1 });
            Insert("cus_CustomField", new { customfield_id = Id(), client_id = client, sName = "Grouped field", sType = "text", sSource = "order", customfieldgroup_id = group, iOrder = 3, iRequired = 0, iVisibility = 1 });
            Insert("cus_CustomField", new { customfield_id = Id(), client_id = client, sName = "Ticket field", sType = "text", sSource = "ticket", iOrder = 4, iRequired = 0, iVisibility = 1 });
            DataTable dt = clsWebElements.settingsCustomFieldsGetData(client, "order", "", "00000000-0000-0000-0000-000000000000", 9, Conn, App, map);
            string html = clsWebElements.settingsCustomFieldsGetHTML(dt, client, "", "english", map);
            Assert.True(html.IndexOf("Due week") >= 0 && html.IndexOf("Due week") < html.IndexOf("Cost centre"));
            Assert.Contains("CC-[0-9]+", html);
            Assert.Contains("mandatory.svg", html);
            Assert.DoesNotContain("Grouped field", html);
            Assert.DoesNotContain("Ticket field", html);
        }

        [Fact]
        public void MailTemplates_ClientTemplatesOnDiskJoinTheStandardOnes()
        {
            string map = MapPath(), client = Id();
            string folder = ClientFolder(map, "CluebizData", client, "mailtemplate");
            File.WriteAllText(Path.Combine(folder, "welcome_subject.txt"), "Welcome");
            File.WriteAllText(Path.Combine(folder, "welcome_content.txt"), "Hello");
            File.WriteAllText(Path.Combine(folder, "checklist_subject.txt"), "Checklist");
            Insert("cus_CustomField", new { customfield_id = Id(), client_id = client, sName = "Cost centre", sType = "text", sSource = "order" });
            DataTable items = clsWebElements.mailtemplateGetItems(client, Conn, "english", App, map);
            Assert.Single(items.Select("name='welcome'"));
            Assert.Single(items.Select("name='checklist'"));
            Assert.EndsWith("mailtemplate\\welcome_subject.txt", items.Select("name='welcome'")[0]["pathsubject"].ToString());
            string legend = clsWebElements.mailTemplateGetHTMLLegend(clsWebElements.mailTemplateGetDataLegend(client, Conn, "english", App, map), client, "english", App, map);
            Assert.Contains("Cost centre", legend);
            Assert.Contains("%objecttitle%", legend);
        }

        [Fact]
        public void Patching_PatchesShowKbAndInstalledCount()
        {
            string map = MapPath(), client = Id(), update = Id(), otherUpdate = Id(), kb = Id();
            Insert("trc_wu_Update", new { Id = update, Title = "2025-03 Cumulative Update for Windows 11", Type = "software", MsrcSeverity = "Critical", MaxDownloadSize = 734003200L, LastDeploymentChangeTime = new DateTime(2025, 3, 11) });
            Insert("trc_wu_Update", new { Id = otherUpdate, Title = "Other customer's update", Type = "software", LastDeploymentChangeTime = new DateTime(2025, 3, 11) });
            Insert("trc_wu_KBArticle", new { Id = kb, KBArticleID = "5053598" });
            Insert("trc_wu_UpdateKBArticle", new { Id = Id(), UpdateID = update, KBArticleID = kb });
            Insert("trc_wu_CustomerUpdates", new { Id = Id(), CustomerID = client, UpdateId = update });
            Insert("trc_wu_CustomerUpdates", new { Id = Id(), CustomerID = Id(), UpdateId = otherUpdate });
            foreach (int installed in new[] { 1, 1, 0 })
            {
                string computer = Id();
                Insert("trc_Computer", new { Id = computer, ClientId = client, Name = "PC" + computer.Substring(0, 4), LastPingDate = DateTime.Now.AddDays(-1) });
                Insert("trc_wu_ComputerUpdates", new { Id = Id(), ComputerId = computer, UpdateID = update, IsInstalled = installed });
            }
            DataTable dt = clsWebElements.patchingGetDataPatches(client, "", "", Conn, App);
            string html = clsWebElements.patchingGetHTMLPatches(dt, 0, client, "", "", "", "english", App, map);
            Assert.Contains("KB5053598", html);
            Assert.Contains("2025-03 Cumulative Update for Windows 11", html);
            Assert.Contains(">2/3</td>", html);
            Assert.DoesNotContain("Other customer", html);
        }
    }
}
