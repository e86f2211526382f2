using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using elements;
using Xunit;
using static Tests.WebElementsTests;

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

        /// <summary>
        /// For an SCCM guideline the dependency graph is built from the inventory's
        /// dependencychild meta rows (the Intune branch asks MS Graph and is not run here).
        /// </summary>
        [Fact]
        public void Dependencies_SccmGraphLinksParentAndChildPackages()
        {
            string client = Id(), guideline = Id(), parent = Id(), child = Id();
            Insert("obk_Guideline", new { id = guideline, clientid = client, title = "Workstations" });
            Insert("obk_GuidelineMeta", new { id = Id(), guidelineid = guideline, name = "shopdeployment", value = "sccm" });
            Insert("inv_ManagedRaw", new { id = parent, rawid = "ScopeId_1/Application_10", guidelineid = guideline, publisher = "Acme", displayname = "Acme Suite", displayversion = "7.0" });
            Insert("inv_ManagedRaw", new { id = child, rawid = "ScopeId_1/Application_11", guidelineid = guideline, publisher = "Microsoft", displayname = "VC Runtime", displayversion = "14.38" });
            Insert("inv_ManagedRawMeta", new { id = Id(), ManagedRawId = parent, Name = "dependencychild1", Value = "ScopeId_1/Application_11" });
            Insert("inv_ManagedRawMeta", new { id = Id(), ManagedRawId = parent, Name = "sourcesize", Value = "2048" });
            string json = clsWebElements.dependencyGetJsonData(client, guideline, new DataTable(), Conn, "english", App, MapPath());
            Assert.Contains("Acme Suite", json);
            Assert.Contains("VC Runtime", json);
            Assert.Contains("2 MB", json);
        }

        [Fact]
        public void FastWrapper_ImagesListVectorBeforeSmallBitmaps()
        {
            string map = MapPath(), client = Id(), wrapper = Id();
            string folder = Path.Combine(ClientFolder(map, "FentatiaData", client, "fastwrapper"), wrapper, "image");
            Directory.CreateDirectory(folder);
            // a 1x1 PNG and an SVG logo
            File.WriteAllBytes(Path.Combine(folder, "icon.png"), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
            File.WriteAllText(Path.Combine(folder, "logo.svg"), "<svg xmlns='http://www.w3.org/2000/svg'/>");
            DataTable dt = clsWebElements.fastWrapperGetDataImages(client, wrapper, map);
            string html = clsWebElements.fastWrapperGetHTMLImages(dt, "logo.svg", client, wrapper, map);
            Assert.Contains("iconimagedimensions='1x1'", html);
            Assert.Contains("iconimagedimensions='(vector)'", html);
            Assert.True(html.IndexOf("value='logo.svg'") < html.IndexOf("value='icon.png'"));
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

        /// <summary>
        /// The staging screen of a computer lists the steps of its profile: disk, OS, driver,
        /// Windows set-up, the profile's software and actions, clean-up; before anything has run
        /// the disk step is the current one.
        /// </summary>
        [Fact]
        public void PeSetup_StagingListsTheProfilesSoftwareAfterTheSystemSteps()
        {
            string map = MapPath(), client = Id(), computer = Id(), profile = Id(), group = Id(), deploy = Id();
            AddSoftware(client, deploy, Id(), Id());
            Insert("trc_Computer", new { Id = computer, ClientId = client, Name = "NEW-PC" });
            Insert("pe_schedule", new { schedule_id = Id(), host_id = computer, profile_id = profile, iActive = 1 });
            Insert("pe_SoftwareGroup", new { softwaregroup_id = group, client_id = client, sTitle = "Base software" });
            Insert("pe_SoftwareGroupRelation", new { table_id = Id(), softwaregroup_id = group, profile_id = profile, iOrder = 1 });
            Insert("pe_SoftwareGroupContent", new { table_id = Id(), softwaregroup_id = group, deploy_id = deploy, sObjectType = "package", iOrder = 1 });
            Insert("pe_SoftwareGroupContent", new { table_id = Id(), softwaregroup_id = group, sObjectType = "patchinstall", iOrder = 2 });
            DataTable dt = clsWebElements.pesetupGetDataSoftwareForProfile(computer, true, "Latitude 5440", "", 0, "english", Conn, App, map);
            string html = clsWebElements.pesetupGetHTMLSoftwareForProfile(dt, 36, 0);
            Assert.Contains("Acme Tool 5 5.1 (0%)", html);
            Assert.Contains("Installing Patches", html);
            Assert.True(html.IndexOf("Unknown OS") < html.IndexOf("Acme Tool"));
            string current = html.Substring(html.IndexOf("<tr class='selectedline'"));
            current = current.Substring(0, current.IndexOf("</tr>"));
            Assert.Contains("progressbar.gif", current);
            Assert.Contains("Stagingpreparedisk", current);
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

        [Fact]
        public void Orders_ListShowsTheClientsOrdersWithStatusAndLastChange()
        {
            string map = MapPath(), client = Id(), user = Id(), order = Id(), status = Id();
            Insert("obk_CodeOrderStatus", new { orderstatus_id = status, iOrder = 20, sTitle = "In progress", iUserVisible = 1 });
            Insert("obk_SyncOrders", new { order_id = order, client_id = client, orderstatus_id = status, sManufacturer = "Acme", sProductName = "Tool", sVersion = "5", sAppOwnerMail = "owner@example.org", iPriority = 2 });
            Insert("obk_SyncOrders", new { order_id = Id(), client_id = Id(), orderstatus_id = status, sManufacturer = "Other", sProductName = "Customer", sVersion = "1" });
            Insert("obk_Log", new { log_id = Id(), order_id = order, dDate = new DateTime(2025, 3, 1, 9, 30, 0), sText = "created" });
            DataTable dt = clsWebElements.requestGetDataOrders(client, user, "", "", Conn, "Fentatia", "", "english", App, map);
            DataTable orderStatus = Db.Query("SELECT * FROM [obk_CodeOrderStatus]");
            DataTable docStatus = clsWebElements.documentationGetDataStatus(client, true, "english", Conn, map);
            DataTable meta = new DataTable();
            string html = clsWebElements.requestGetHTMLOrders(dt, orderStatus, docStatus, client, user, true, false, false, false, "Fentatia", "", "english", App, map, "", "", "", "", ref meta, new DataTable());
            Assert.Contains("Acme Tool 5", html);
            Assert.DoesNotContain("Other Customer", html);
            Assert.Contains("01.03.2025", html);
            // the hidden sort tag orders the list by the last change
            Assert.Contains("'lastchange':'2025-03-01T09:30:00'", html);
            Assert.Contains("In progress", html);
        }

        [Fact]
        public void Orders_DeadlineReportShowsStartAndDueDate()
        {
            string map = MapPath(), client = Id(), order = Id(), field = Id();
            Insert("obk_SyncOrders", new { order_id = order, client_id = client, sManufacturer = "Acme", sProductName = "Tool", sVersion = "5", sAppOwnerMail = "owner@example.org" });
            Insert("obk_Log", new { log_id = Id(), order_id = order, dDate = DateTime.Today.AddDays(-10), sText = "created" });
            Insert("cus_CustomField", new { customfield_id = field, client_id = client, sName = "Fälligkeitsdatum", sType = "date", sSource = "order" });
            Insert("obk_CustomFieldContent", new { table_id = Id(), order_id = order, customfield_id = field, sValue = DateTime.Today.AddDays(20).ToString("yyyy-MM-dd") });
            DataTable dt = clsWebElements.requestGetDataDeadLine(client, DateTime.Today.AddDays(-30), DateTime.Today, Conn, "english", App, map);
            string html = clsWebElements.requestGetHTMLDeadLine(dt, "", client, false, "english", map);
            Assert.Contains("Acme Tool 5", html);
            Assert.Contains("owner@example.org", html);
            Assert.Contains(DateTime.Today.AddDays(-10).ToString("dd.MM.yyyy"), html);
            Assert.Contains(DateTime.Today.AddDays(20).ToString("dd.MM.yyyy"), html);
        }

        [Fact]
        public void HardwareReport_TreeNodeListsTheManufacturersComputers()
        {
            string map = MapPath(), client = Id();
            Insert("trc_Computer", new { Id = Id(), ClientId = client, Name = "NB-001", PCManufacturer = "Dell Inc.", PCModel = "Latitude 5440", HasBattery = "true", LastLoggedInUser = "anna", LastPingDate = DateTime.Now.AddHours(-2) });
            Insert("trc_Computer", new { Id = Id(), ClientId = client, Name = "PC-002", PCManufacturer = "HP", PCModel = "EliteDesk 800", HasBattery = "false", LastPingDate = DateTime.Now.AddHours(-2) });
            // the tree names the manufacturer as the report flattens it ("Dell Inc." -> "Dell")
            DataTable dt = clsWebElements.reportHardwareGetDataTreeData(client, Conn, "Managed Hardware/computer", "level1:Dell", 90, App, map);
            string html = clsWebElements.reportHardwareGetHTMLTreeData(dt, "computer", client, "english", map);
            Assert.Contains("Latitude 5440", html);
            Assert.Contains("NB-001", html);
            Assert.DoesNotContain("EliteDesk", html);
        }

        [Fact]
        public void HardwareReport_LastRebootListsTheOldestRebootFirst()
        {
            string map = MapPath(), client = Id(), recent = Id(), stale = Id();
            Insert("trc_Computer", new { Id = recent, ClientId = client, Name = "PC-RECENT", LastLoggedInUser = "anna", LastPingDate = DateTime.Now.AddHours(-1) });
            Insert("trc_Computer", new { Id = stale, ClientId = client, Name = "PC-STALE", LastLoggedInUser = "ben", LastPingDate = DateTime.Now.AddHours(-1) });
            Insert("trc_ComputerMeta", new { Id = Id(), ComputerId = recent, Name = "lastreboot", Value = DateTime.Now.AddDays(-3).ToString("yyyy-MM-ddTHH:mm:ss") });
            Insert("trc_ComputerMeta", new { Id = Id(), ComputerId = stale, Name = "lastreboot", Value = DateTime.Now.AddDays(-60).ToString("yyyy-MM-ddTHH:mm:ss") });
            DataTable dt = clsWebElements.reportHardwareGetDataLastReboot(client, Conn, App, map);
            string html = clsWebElements.reportHardwareGetHTMLLastReboot(dt, 0, client, "english", App, map);
            Assert.Contains("(3 days ago)", html);
            Assert.Contains("(60 days ago)", html);
            Assert.True(html.IndexOf("PC-STALE") < html.IndexOf("PC-RECENT"));
        }

        [Fact]
        public void SoftwareReport_TopInstalledCountsTheDetectedInstallations()
        {
            string map = MapPath(), client = Id(), guideline = Id(), known = Id(), release = Id();
            Insert("inv_KnownSoftware", new { id = known, GuidelineId = guideline, manufacturer = "Acme", product = "Viewer" });
            Insert("inv_KnownSoftware", new { id = Id(), GuidelineId = Id(), manufacturer = "Other", product = "Guideline" });
            Insert("inv_KnownSoftwareRelease", new { id = release, KnownSoftwareId = known, releasename = "3.2" });
            Insert("inv_KnownSoftwareMeta", new { id = Id(), KnownSoftwareId = known, Name = "category", Value = "graphics" });
            string raw = Id();
            Insert("inv_SoftwareRaw", new { id = raw, HashMD5 = "A1B2C3" });
            Insert("inv_KnownSoftwareReleaseRelation", new { id = Id(), KnownSoftwareReleaseId = release, RelationHashMD5 = "A1B2C3", GuidelineId = guideline });
            for (int i = 0; i < 3; i++) Insert("inv_SoftwareRawRelation", new { id = Id(), SoftwareRawId = raw, ComputerId = Id() });
            DataTable dt = clsWebElements.reportSoftwareGetDataTopInstalledX(client, guideline, "", Conn, App, map);
            Assert.Equal(3, dt.Rows[0]["count"]);
            Assert.Equal("detected", dt.Rows[0]["type"]);
            string html = clsWebElements.reportSoftwareGetHTMLTopInstalledX(dt, client, guideline, "", "english", App, map);
            Assert.Contains("<td>Viewer</td>", html);
            Assert.Contains(">(3)</td>", html);
            Assert.Contains("registry.svg", html);
            Assert.DoesNotContain("Guideline", html);
        }

        /// <summary>
        /// Detection issues: an assigned deployment that the agent reports as not detected; the
        /// agent names it by the deployment id in lower case, SQL Server compares text without case.
        /// </summary>
        [Fact]
        public void DetectionIssues_ListAssignedDeploymentsReportedAsNotDetected()
        {
            string map = MapPath(), client = Id(), computer = Id(), deploy = Id(), release = Id();
            AddSoftware(client, deploy, release, Id());
            Db.Run("UPDATE [pe_Release] SET [UninstallKey]='{ACME-TOOL}' WHERE [ReleaseID]=@p0", Guid.Parse(release));
            Insert("trc_Computer", new { Id = computer, ClientId = client, Name = "PC-DETECT" });
            Insert("pe_Assignment", new { Id = Id(), ComputerId = computer, DeployId = deploy });
            Insert("trc_ComputerMeta", new { Id = Id(), ComputerId = computer, Name = "detect" + deploy, Value = "false" });
            string html = clsWebElements.reportDetectionGetHTMLIssues(clsWebElements.reportDetectionGetDataIssues(client, "", Conn, App, map), client, "english", App, map);
            Assert.Contains("<td>PC-DETECT</td>", html);
            Assert.Contains("<td>{ACME-TOOL}</td>", html);
        }

        [Fact]
        public void P2P_OverviewListsGatewaysWithRuleDescriptionAndDevices()
        {
            string map = MapPath(), client = Id();
            Insert("cus_General", new { table_id = Id(), client_id = client, sName = "p2pgateway1", sValue = "10.1.0.1" });
            Insert("cus_General", new { table_id = Id(), client_id = client, sName = "p2prule1", sValue = "peers in subnet" });
            Insert("cus_General", new { table_id = Id(), client_id = client, sName = "p2pgtdesc10.1.0.1", sValue = "Head office" });
            foreach (string address in new[] { "10.1.0.20", "10.1.0.21", "169.254.3.4" })
            {
                string computer = Id(), nic = Id();
                // the computer's own IPAddress is the address it reached the server from
                Insert("trc_Computer", new { Id = computer, ClientId = client, Name = "PC" + address, IPAddress = "203.0.113.7", LastPingDate = DateTime.Now.AddHours(-1) });
                Insert("pe_NetworkInterface", new { Id = nic, ComputerId = computer });
                Insert("pe_NetworkInterfaceIPAddress", new { Id = Id(), NetworkInterfaceId = nic, Address = address, Gateway = "10.1.0.1", IsV6 = 0 });
            }
            DataTable dt = clsWebElements.p2pGetDataOverviewItems(client, Conn);
            string html = clsWebElements.p2pGetHTMLOverviewItems(dt, client, "english", map);
            Assert.Contains("<td>Head office</td>", html);
            Assert.Contains("<td>peers in subnet</td>", html);
            Assert.Contains("<td>203.0.113.7</td>", html);
            Assert.Contains("<td>2</td>", html);
        }

        [Fact]
        public void WLan_NetworksAreCountedPerSsid()
        {
            string map = MapPath(), client = Id();
            foreach (var (ssid, days) in new[] { ("CORP", 1), ("CORP", 2), ("GUEST", 1), ("OLDNET", 200) })
            {
                string computer = Id();
                Insert("trc_Computer", new { Id = computer, ClientId = client, Name = "PC" + computer.Substring(0, 4), LastPingDate = DateTime.Now.AddDays(-days) });
                Insert("trc_rawWLan", new { Id = Id(), ComputerId = computer, SSID = ssid });
            }
            DataTable dt = clsWebElements.WLanGetData(client, Conn);
            string html = clsWebElements.WLanGetHTML(dt, "english", App, map).Replace("\r", "").Replace("\n", "");
            Assert.Contains("<td>CORP</td><td>2</td>", html);
            Assert.Contains("<td>GUEST</td><td>1</td>", html);
            Assert.DoesNotContain("OLDNET", html);
        }

        [Fact]
        public void Buildings_ListShowsTheAddressFromTheMetaRows()
        {
            string map = MapPath(), client = Id(), building = Id();
            Insert("pe_building", new { building_id = building, client_id = client, description = "Main building", abbreviation = "MB" });
            Insert("pe_buildingmeta", new { id = Id(), buildingid = building, name = "street", value = "Station Road" });
            Insert("pe_buildingmeta", new { id = Id(), buildingid = building, name = "streetnumber", value = "12" });
            Insert("pe_buildingmeta", new { id = Id(), buildingid = building, name = "city", value = "Springfield" });
            Insert("pe_building", new { building_id = Id(), client_id = Id(), description = "Other client's building" });
            DataTable dt = clsWebElements.assetsGetDataBuilding(client, Conn, "english", App, map);
            string html = clsWebElements.assetsGetHTMLBuilding(dt, client, "english", "", "", App, map);
            Assert.Contains("Main building", html);
            Assert.Contains("Station Road 12", html);
            Assert.Contains("Springfield", html);
            Assert.DoesNotContain("Other client", html);
        }

        [Fact]
        public void Downloads_InstallersIncludeRemoteDesktopWhenConfigured()
        {
            string map = MapPath(), client = Id();
            Insert("cus_General", new { table_id = Id(), client_id = client, sName = "remotetools", sValue = "remotely" });
            Insert("cus_pe_General", new { table_id = Id(), client_id = client, sName = "deliveriesserver", sValue = "https://portal.example.org/fragments2" });
            // the front end ships the media wizard zip; here it holds no wizard executable
            Directory.CreateDirectory(Path.Combine(map, "Content", "files"));
            using (ZipArchive archive = ZipFile.Open(Path.Combine(map, "Content", "files", "Deliveries_BootableMediaWizard.zip"), ZipArchiveMode.Create))
                using (var writer = new StreamWriter(archive.CreateEntry("readme.txt").Open())) writer.Write("x");
            DataTable dt = clsWebElements.sharedGetDataDownloads(client, client, "exe", Conn, "english", App, map);
            string html = clsWebElements.sharedGetHTMLDownloads(dt, "exe", "english", App, map);
            Assert.Contains("Remote Desktop Setup (Windows)", html);
            Assert.Contains("https://remote-portal.example.org", html);
            Assert.Contains("curl \"https://portal.example.org/fragments2/shared/interface/agentdownload?clientid=" + client + "&agenttype=deliveriesmacos\"", html);
            Assert.Contains("1.0.0", html);
        }

        [Fact]
        public void Licences_UsageShowsTheLicensedSoftwareWithTypeAndAmount()
        {
            string map = MapPath(), client = Id(), software = Id(), licence = Id(), type = "614417d5-f296-470c-b90a-b70ee485d310";
            AddSoftware(client, Id(), Id(), software, "Acme", "Office", "2024", "16.0");
            Insert("pe_licensetype", new { licensetype_id = type, sTitle = "Per user" });
            Insert("pe_license", new { license_id = licence, licensetype_id = type, sLicenseTitle = "Volume 2024", iAmount = 10, iPrice = 100, iPriceYearly = 20 });
            Insert("pe_license_content", new { table_id = Id(), license_id = licence, software_id = software });
            DataTable dt = clsWebElements.licenseGetDataLicenseUsage(client, Conn, "english", App, map);
            string html = clsWebElements.licenseGetHTMLLicenseUsage(dt, client, "english", App, map);
            Assert.Contains("Acme Office 2024", html);
            Assert.Contains("Volume 2024", html);
            Assert.Contains("person_green.svg", html);
            Assert.Contains("<td>10</td>", html);
        }
    }
}
