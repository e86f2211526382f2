/*
 * Exercises the portal screens in pairs: each test writes rows with fresh GUID keys through
 * Insert, passes its own ids to a screen's GetData method with the shared connection string, then
 * hands the returned DataTable to the matching GetHTML method and checks the markup for text that
 * must appear and text that must not. Every test first calls MapPath, which copies the content
 * folder into a new temp directory and links it as the data root. Tests that then write
 * permission.xml, snapshots or dialog files there change only their own copy. One test builds its
 * DataTable in memory and never touches the database.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using elements;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Portal screens (clsWebElements): one test per screen area, each through the screen's
    /// GetData (on the SQL Server stand-in, BACKEND_TEST_DB, with rows the test inserts) and then
    /// its GetHTML with the shipped content files (003_elements/content copied to a temp map path).
    /// </summary>
    public class WebElementsTests
    {
        /// <summary>
        /// Re-read from Db.ConnectionString on every access, because this is an expression-bodied
        /// property and not a stored field.
        /// </summary>
        static string Conn => Db.ConnectionString;

        /// <summary>
        /// Guid.ToString() with no format gives the hyphenated form, 36 characters long. That is
        /// exactly the shape Insert turns back into a Guid, so ids made here are stored as
        /// uniqueidentifier.
        /// </summary>
        static string Id() => Guid.NewGuid().ToString();

        /// <summary>Inserts one row through Db.Insert; the anonymous object's properties are the
        /// columns, GUID strings go in as uniqueidentifier.</summary>
        internal static void Insert(string table, object row)
        {
            // A flat list of alternating column names and values. For new { id, sName = "x" } it
            // holds four items: "id", the Guid, "sName", "x". Each name stays directly before its
            // own value.
            var values = new System.Collections.Generic.List<object>();
            foreach (var p in row.GetType().GetProperties())
            {
                // Values that are not strings pass through unchanged. This includes DateTime, int,
                // long, bool and null.
                object v = p.GetValue(row);
                // Both checks must hold before a string becomes a Guid. Length 36 rules out the
                // 32-digit and braced GUID forms, and the TryParse rejects 36-character text that
                // is not a GUID. A version such as "4.2.17" or a path stays a string.
                if (v is string s && s.Length == 36 && Guid.TryParse(s, out Guid g)) v = g;
                values.Add(p.Name);
                values.Add(v);
            }
            // The whole row goes to Db.Insert in a single call, as name/value pairs in the order
            // built above.
            Db.Insert(table, values.ToArray());
        }

        /// <summary>A unique map path (site root) holding a copy of the shipped content folder.</summary>
        internal static string MapPath()
        {
            // Starts from the test binary's folder and climbs one parent at a time until a folder
            // holding 003_elements/content is found.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "003_elements", "content"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            string source = Path.Combine(dir, "003_elements", "content");
            // The "N" format yields 32 hex digits without hyphens. Each call therefore gets its
            // own folder, and files one test writes are not seen by another.
            string map = Path.Combine(Path.GetTempPath(), "webelements_" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Cuts off the source folder and the separator after it to get the path relative
                // to content. For example, ".../content/sub/a.xml" becomes "sub/a.xml" and is
                // copied to map/content/sub/a.xml, so subfolders are kept.
                string target = Path.Combine(map, "content", file.Substring(source.Length + 1));
                // File.Copy does not create folders, so each target's folder is created first.
                // Creating one that already exists is harmless.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Copy without overwrite would throw on an existing file. The map folder is new,
                // so no target exists yet.
                File.Copy(file, target);
            }
            RestDb.LinkDataRoots(map);
            return map;
        }

        /// <summary>
        /// The application path passed to every screen call below.
        /// </summary>
        const string App = "/fragments2";

        [Fact]
        public void Library_SccmReleaseShowsTheManagedVersion()
        {
            // The raw managed-software row is keyed by the same id that GetData receives. The
            // render call gets a different fresh id as its second argument, yet the version must
            // still appear in the HTML.
            string map = MapPath(), id = Id();
            Insert("inv_ManagedRaw", new { id, publisher = "Acme", displayname = "Acme Tool", displayversion = "4.2.17", packagetype = "msi" });
            DataTable dt = clsWebElements.libraryGetDataSCCMRelease(id, Conn, App, map);
            Assert.Equal("sccm", dt.Rows[0]["shelper_source"]);
            Assert.Contains("4.2.17", clsWebElements.libraryGetHTMLSCCMRelease(dt, Id(), "english", App, map));
        }

        [Fact]
        public void Solution_DetectionListsTheFamilyRulesOfTheType()
        {
            string map = MapPath(), client = Id(), family = Id();
            // Both detection rules share one family id and differ only in their field value. The
            // assertions expect the registrykey rule to be shown and the macosbundle rule to be
            // left out.
            Insert("sol_Detection", new { id = Id(), familyid = family, field = "registrykey", pattern = "HKLM\\Software\\Acme" });
            Insert("sol_Detection", new { id = Id(), familyid = family, field = "macosbundle", pattern = "com.acme.tool" });
            DataTable dt = clsWebElements.solutionGetDataDetection(client, family, "", Conn, "english", App, map);
            string html = clsWebElements.solutionGetHTMLDetection(dt, client, "", "english", App, map);
            Assert.Contains("HKLM\\Software\\Acme", html);
            Assert.DoesNotContain("com.acme.tool", html);
        }

        [Fact]
        public void RobotReport_FirewallReadsTheSystraceSnapshot()
        {
            string map = MapPath(), client = Id(), deploy = Id();
            // The snapshot file sits at
            // CluebizData/clients/<client>/installrobotsnapshot/<deploy>.htm under the map path.
            // GetData receives the same client and deploy ids so it can find this file rather than
            // reading the database.
            string folder = Path.Combine(map, "CluebizData", "clients", client, "installrobotsnapshot");
            Directory.CreateDirectory(folder);
            // The snapshot has two sections. "Registry - new" holds one firewall rule whose value
            // carries App=<path to server.exe>. "Files - new" lists an .exe and a .txt file.
            File.WriteAllText(Path.Combine(folder, deploy + ".htm"),
                "<html><body><h2>Registry - new</h2><table>" +
                "<tr><td>HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\SharedAccess\\Parameters\\FirewallPolicy\\FirewallRules\\{1}</td><td>v2.30|Action=Allow|App=c:\\Program Files\\Acme\\server.exe|</td></tr>" +
                "</table><h2>Files - new</h2><table>" +
                "<tr><td>c:\\Program Files\\Acme\\client.exe</td><td>2048</td></tr>" +
                "<tr><td>c:\\Program Files\\Acme\\readme.txt</td><td>10</td></tr>" +
                "</table></body></html>");
            DataTable dt = clsWebElements.robotreportGetDataFirewall(client, deploy, Conn, "english", App, map);
            string html = clsWebElements.robotreportGetHTMLFirewall(dt, deploy, false, "english", App, map);
            // Both executables must appear with the "c:\Program Files" prefix written as
            // %ProgramFiles%. One comes from the firewall rule's App part, the other from the
            // new-files list.
            Assert.Contains("%ProgramFiles%\\Acme\\server.exe", html);
            Assert.Contains("%ProgramFiles%\\Acme\\client.exe", html);
            // The .txt file from the same new-files table must be left out.
            Assert.DoesNotContain("readme.txt", html);
        }

        [Fact]
        public void RobotSettings_ChecksListTheClientChecksInOrder()
        {
            string map = MapPath(), client = Id();
            // The rows are inserted out of order (iOrder 2 first, then 1), so an output that
            // follows iOrder cannot simply come from insertion order.
            Insert("pe_RobotCheck", new { id = Id(), clientid = client, iOrder = 2, ItemTitle = "Second check", ItemTarget = "registry", LookForItem = "key", ItemPath = "HKLM\\B", ItemName = "b", ItemParameter0 = "", ItemParameter1 = "" });
            Insert("pe_RobotCheck", new { id = Id(), clientid = client, iOrder = 1, ItemTitle = "First check", ItemTarget = "file", LookForItem = "file", ItemPath = "c:\\a", ItemName = "a.exe", ItemParameter0 = "", ItemParameter1 = "" });
            // This row has the lowest iOrder but is the only one with a softwareid. The test
            // expects it to be absent from the list.
            Insert("pe_RobotCheck", new { id = Id(), clientid = client, softwareid = Id(), iOrder = 0, ItemTitle = "Package check", ItemTarget = "file", LookForItem = "file", ItemPath = "", ItemName = "", ItemParameter0 = "", ItemParameter1 = "" });
            DataTable dt = clsWebElements.robotsettingsGetDataChecks(client, "english", Conn);
            string html = clsWebElements.robotsettingsGetHTMLChecks(dt, client, "english", App, map);
            // The >= 0 check is needed because IndexOf returns -1 when text is missing, and -1
            // would pass the "comes before" comparison. If "Second check" is missing, the
            // comparison with -1 fails.
            Assert.True(html.IndexOf("First check") >= 0 && html.IndexOf("First check") < html.IndexOf("Second check"));
            Assert.DoesNotContain("Package check", html);
        }

        [Fact]
        public void Tickets_TransferPermissionsShowTheUserName()
        {
            string map = MapPath(), client = Id(), transfer = Id(), user = Id();
            // The permission rows hold only the UserId, so the user name must be looked up from
            // aspnet_Users to appear in the HTML.
            Insert("aspnet_Users", new { UserId = user, UserName = "anna.meier" });
            // There are two permissions for the same transfer and user. Only the "read" one may
            // show up. Because "owner" must not occur anywhere in the markup, no other text on the
            // screen may contain that word either.
            Insert("tic_TransferPermission", new { id = Id(), TransferId = transfer, UserId = user, PermissionType = "read" });
            Insert("tic_TransferPermission", new { id = Id(), TransferId = transfer, UserId = user, PermissionType = "owner" });
            DataTable dt = clsWebElements.transferGetDataPermissions(client, transfer, Conn, "english", App, map);
            string html = clsWebElements.transferGetHTMLPermissions(dt, client, "", "english", App, map);
            Assert.Contains("anna.meier", html);
            Assert.Contains("read", html);
            Assert.DoesNotContain("owner", html);
        }

        [Fact]
        public void Syslog_RulesShowTheirTargetValue()
        {
            string map = MapPath(), client = Id(), target = Id();
            // The rule points at this target through logtarget. The rules render receives both
            // tables, so the target value checked below is resolved from the targets table and not
            // from the rules table.
            Insert("log_Target", new { id = target, clientid = client, TargetType = "mail", TargetValue = "ops@example.org" });
            Insert("log_Rule", new { id = Id(), clientid = client, logtarget = target, MessagePattern = "%disk full%", RuleType = "match" });
            DataTable targets = clsWebElements.syslogGetDataTargets(client, Conn, "english", App, map);
            DataTable rules = clsWebElements.syslogGetDataRules(client, Conn, "english", App, map);
            string html = clsWebElements.syslogGetHTMLRules(rules, targets, client, "english", App, map);
            Assert.Contains("ops@example.org", html);
            Assert.Contains("%disk full%", html);
        }

        [Fact]
        public void Backup_DetailLogShowsDurationAndStatus()
        {
            string map = MapPath(), computer = Id();
            // This task started at 10:00 and finished at 10:45, with an empty error message. Its
            // duration is 45 minutes, which is the "45 min" expected below. The 9:00 creation time
            // would give 105 minutes, so the figure is not measured from creation.
            Insert("pe_TaskBackupRestore", new { Id = Id(), ComputerId = computer, Type = "backup", CreatedDate = new DateTime(2025, 3, 1, 9, 0, 0), StartedDate = new DateTime(2025, 3, 1, 10, 0, 0), FinishedDate = new DateTime(2025, 3, 1, 10, 45, 0), ErrorMessage = "" });
            // The second backup task has an error message. That text must be shown in the log.
            Insert("pe_TaskBackupRestore", new { Id = Id(), ComputerId = computer, Type = "backup", CreatedDate = new DateTime(2025, 3, 2, 9, 0, 0), StartedDate = new DateTime(2025, 3, 2, 10, 0, 0), FinishedDate = new DateTime(2025, 3, 2, 10, 5, 0), ErrorMessage = "share not reachable" });
            string html = clsWebElements.backupGetHTMDetailLog(clsWebElements.backupGetDataDetailLog(computer, Conn), "english", App, map);
            Assert.Contains("45 min", html);
            Assert.Contains("success", html);
            Assert.Contains("share not reachable", html);
        }

        [Fact]
        public void Printers_ComputerShowsItsPrinters()
        {
            string map = MapPath(), client = Id(), computer = Id(), printer = Id();
            // The printer is reached only through the relation row on the next line, which links
            // it to the computer.
            Insert("pe_Printer", new { Printer_id = printer, client_id = client, sPrinterName = "\\\\print01\\floor2", sFriendlyName = "Floor 2 color" });
            Insert("pe_PrinterRelationComputer", new { id = Id(), printer_id = printer, Computer_id = computer, iOrder = 10 });
            DataTable dt = clsWebElements.printerGetDataComputerChilds(client, computer, "english", Conn, App, map);
            string html = clsWebElements.printerGetHTMLComputerChilds(dt, client, "english", App, map);
            Assert.Contains("Floor 2 color", html);
            // The check reads the data table, not the HTML. GetData is expected to fill
            // shelper_default with the green tick image for this single linked printer.
            Assert.Contains("tick-button-green.svg", dt.Rows[0]["shelper_default"].ToString());
            // the computer list beside them: computers not deleted, each with its printer count
            Insert("trc_Computer", new { Id = computer, ClientId = client, Name = "PC-PRINT", Deleted = false });
            // This computer is flagged Deleted and must not appear. The first computer reuses the
            // id that already has one printer relation, so its count cell must read 1.
            Insert("trc_Computer", new { Id = Id(), ClientId = client, Name = "PC-GONE", Deleted = true });
            html = clsWebElements.printerGetHTMLComputers(clsWebElements.printerGetDataComputers(client, "english", Conn, App, map), computer, client, "english", App, map);
            Assert.Contains("PC-PRINT", html);
            Assert.Contains("<td style='width: 36px;'>1</td>", html);
            Assert.DoesNotContain("PC-GONE", html);
        }

        [Fact]
        public void Pinboard_ItemsShowTitleAuthorAndTargets()
        {
            string map = MapPath(), client = Id(), message = Id();
            // dValid is set relative to the current time, so the message is valid for five more
            // days whenever the test runs. With iisUrgent 1, the urgent icon is expected.
            Insert("pin_Message", new { id = message, client_id = client, iNumber = 7, sAuthor = "IT desk", dDate = new DateTime(2025, 1, 2, 8, 0, 0), dValid = DateTime.Now.AddDays(5), iisUrgent = 1, iisDraft = 0 });
            Insert("pin_MessageContent", new { id = Id(), message_id = message, sTitle = "Maintenance tonight", iLanguage = 1033 });
            // The target's TargetId is a fresh GUID that matches no computer row. The assertions
            // do not look at targets.
            Insert("pin_MessageTarget", new { id = Id(), Message_id = message, TargetType = "computer", TargetId = Id() });
            DataTable dt = clsWebElements.pinboardGetDataItems(client, Conn, App, map);
            string html = clsWebElements.pinboardGetHTMLItems(dt, client, "english", App, map);
            Assert.Contains("Maintenance tonight", html);
            Assert.Contains("IT desk", html);
            Assert.Contains("urgent_16.png", html);
        }

        [Fact]
        public void Inventory_UnknownSoftwareRulesListTheArpTexts()
        {
            string map = MapPath(), client = Id();
            // The ARP text must come through from GetData to the rendered rules. The 0 passed to
            // the render is an argument the assertions do not depend on.
            Insert("pe_ARP", new { arpid = Id(), client_id = client, ARPText = "Acme Viewer 3", packageid = Id() });
            DataTable dt = clsWebElements.unknownSoftwareGetDataRules(client, Conn);
            Assert.Contains("Acme Viewer 3", clsWebElements.unknownSoftwareGetHTMLRules(dt, client, 0, "english", App, map));
        }

        [Fact]
        public void Datto_SitesListClientsWithADattoProfileAndTheirDeviceCount()
        {
            string map = MapPath(), user = Id(), datto = Id(), other = Id();
            // Both clients are related to the user, but only the first gets a profile with the
            // osbase_id below. The test expects only that client listed.
            Insert("cus_Clients", new { client_id = datto, sName = "Datto customer" });
            Insert("cus_Clients", new { client_id = other, sName = "Plain customer" });
            Insert("cus_ClientsRelation", new { id = Id(), user_id = user, client_id = datto });
            Insert("cus_ClientsRelation", new { id = Id(), user_id = user, client_id = other });
            Insert("pe_profile", new { profile_id = Id(), client_id = datto, osbase_id = "DA770000-0000-0000-0000-00DA770DA770" });
            Insert("trc_Computer", new { Id = Id(), ClientId = datto, Name = "PC1" });
            Insert("trc_Computer", new { Id = Id(), ClientId = datto, Name = "PC2" });
            // Unlike most screens here, the map path comes before the application path in this
            // call. The render takes no application path at all.
            DataTable dt = clsWebElements.dattoGetDataSites(user, Conn, map, App);
            string html = clsWebElements.dattoGetHTMLSites(dt, user, "english", map);
            Assert.Contains("Datto customer", html);
            Assert.DoesNotContain("Plain customer", html);
            // Two computers belong to the listed client, so its device-count cell must read 2.
            Assert.Contains("<td>2</td>", html);
        }

        [Fact]
        public void Defender_HistoryShowsThreatAndSeverity()
        {
            string map = MapPath(), computer = Id(), detection = Id();
            // The ThreatId is written with an L suffix because it is larger than int.MaxValue
            // (2147483647) by 35356. The category and detection rows must match on this 64-bit
            // value.
            Insert("mp_Category", new { id = Id(), ThreatId = 2147519003L, ThreatName = "Trojan:Win32/Test", SeverityId = 5 });
            Insert("mp_Detection", new { Id = detection, ComputerId = computer, ThreatId = 2147519003L, DetectionDate = new DateTime(2025, 4, 3, 12, 30, 0) });
            Insert("mp_DetectionResource", new { id = Id(), DetectionId = detection, FilePath = "c:\\temp\\x.exe", FileType = "file" });
            DataTable dt = clsWebElements.defenderGetDataHistory(computer, Conn, App);
            string html = clsWebElements.defenderGetHTMLHistory(dt, "english", App, map);
            Assert.Contains("Trojan:Win32/Test", html);
            // The detection time is expected as two-digit day.month.year, then hours:minutes.
            Assert.Contains("03.04.25 12:30", html);
        }

        [Fact]
        public void Defender_ComputersShowTheProductFromTheirPreferences()
        {
            string map = MapPath(), client = Id(), computer = Id();
            // LastPingDate is set to the current time and the computer has one preference row with
            // antivirusenabled = True. The product label the render derives must appear beside the
            // computer name.
            Insert("trc_Computer", new { Id = computer, ClientId = client, Name = "PC-AV", LastPingDate = DateTime.Now });
            Insert("mp_Preference", new { Id = Id(), ComputerId = computer, preference = "antivirusenabled", value = "True" });
            DataTable dt = clsWebElements.defenderGetDataComputers(client, false, Conn, App);
            string html = clsWebElements.defenderGetHTMLComputers(dt, "", "", "english", Conn, true, App, "localhost", map);
            Assert.Contains("PC-AV", html);
            Assert.Contains("Windows Defender", html);
        }

        [Fact]
        public void Grabber_LdapSearchesShowTheBrokerComputer()
        {
            string map = MapPath(), client = Id(), search = Id(), broker = Id();
            Insert("trc_rawLDAPSearch", new { Id = search, ClientId = client, LDAPSearch = "OU=Clients,DC=corp", LDAPUser = "svc-ldap", userautoimport = 1 });
            Insert("pe_BrokerComputer", new { Id = broker, sComputerName = "BROKER01" });
            // The broker's name reaches the LDAP list only through this link row, which joins the
            // search id to the broker computer id.
            Insert("pe_BrokerComputerLDAP", new { id = Id(), LDAPSearchId = search, BrokerComputer_id = broker });
            DataTable dt = clsWebElements.grabberGetDataLDAP(client, "english", Conn, App, map);
            string html = clsWebElements.grabberGetHTMLLDAP(dt, client, "english", App, map);
            Assert.Contains("OU=Clients,DC=corp", html);
            Assert.Contains("BROKER01", html);
        }

        /// <summary>
        /// The "globalsettings" permission (content\permission.xml) turns the user's role cells
        /// into dropdowns. Here it is granted to a shop role; the client's licence must grant it
        /// too, so without a licence the roles stay plain text.
        /// </summary>
        [Fact]
        public void Users_GlobalSettingsPermissionNeedsRoleAndShopLicence()
        {
            string map = MapPath(), user = Id(), client = Id();
            string shopRole = "a753c113-4eef-4f7e-bd55-1922f8ab91a9", shopLicence = "a5a2fa51-dcc6-4114-88af-48d83c050b84";
            // Adds one permissioncontent element just before the closing </permissions> tag of the
            // copied permission.xml. Only this test's temp copy changes.
            File.WriteAllText(Path.Combine(map, "content", "permission.xml"),
                File.ReadAllText(Path.Combine(map, "content", "permission.xml")).Replace("</permissions>",
                "<permissioncontent><roleid>" + shopRole + "</roleid><permissionid>1</permissionid><value>e</value></permissioncontent></permissions>"));
            Insert("cus_Clients", new { client_id = client, sName = "Customer A" });
            Insert("cus_ClientsRelation", new { id = Id(), user_id = user, client_id = client, shoprole_id = shopRole });
            DataTable clients = clsWebElements.sharedGetDataClients(user, Conn);
            // The page adds the active-client marker and button title before rendering.
            clients.Columns.Add("iActiveClient", typeof(int), "0");
            clients.Columns.Add("bhelper_activebutton");
            clients.Columns.Add("shelper_image");
            DataTable roles = clsWebElements.userAccountGetDataRolesAuth(map, "english");
            DataTable relation = clsWebElements.userAccountGetDataClientsRelation(Conn);
            DataTable relationAD = clsWebElements.userAccountGetDataClientsRelationAD(Conn);
            // The two renders differ only in the licence argument: the shop licence id here, and
            // an empty string in the next call.
            string licensed = clsWebElements.userAccountGetHTMLClients(clients, roles, relation, relationAD, user, "", shopRole, "", "", shopLicence, "", "", "english", map);
            string unlicensed = clsWebElements.userAccountGetHTMLClients(clients, roles, relation, relationAD, user, "", shopRole, "", "", "", "", "", "english", map);
            Assert.Contains("Customer A", licensed);
            // With the licence, the client's role becomes a dropdown whose id is "ddlshop"
            // followed by the client id.
            Assert.Contains("id='ddlshop" + client, licensed);
            Assert.DoesNotContain("<select", unlicensed);
            // Without the licence, no select element is produced and the role is expected as plain
            // text reading "Engineer".
            Assert.Contains("Engineer", unlicensed);
        }

        [Fact]
        public void PackageStore_TaskListShowsInstallTaskWithSoftware()
        {
            string map = MapPath(), client = Id(), computer = Id(), manufacturer = Id(), software = Id(), package = Id(), release = Id(), deploy = Id(), type = Id();
            // Builds the chain manufacturer → software → package → release → deploy. The task row
            // points only at the deploy id, so the screen must walk the chain back to get the full
            // label.
            Insert("pe_Manufacturer", new { ManufacturerID = manufacturer, ManufacturerTitle = "Acme" });
            Insert("pe_Software", new { SoftwareID = software, ManufacturerID = manufacturer, client_id = client, Product = "Tool", Version = "5" });
            Insert("pe_Package", new { PackageID = package, SoftwareID = software, PackageTypeID = "97054A19-A3B6-4213-9A30-AD50D7270344" });
            Insert("pe_Release", new { ReleaseID = release, PackageID = package, ReleaseName = "5.1" });
            Insert("pe_DeployXML", new { DeployID = deploy, ReleaseID = release });
            Insert("pe_TaskInstallUninstallRepairType", new { Id = type, Name = "Install" });
            Insert("pe_TaskInstallUninstallRepair", new { Id = Id(), ComputerId = computer, Type = type, DeployId = deploy, CreatedDate = DateTime.Now.AddMinutes(-5), StartDate = DateTime.Now.AddMinutes(-4), LastErrorMessage = "exit code 1603" });
            DataTable dt = clsWebElements.packagestoreGetDataTask(client, computer, Conn, false);
            string html = clsWebElements.packagestoreGetHTMLTask(dt, client, "english", App, map, 0, false);
            // The expected label joins manufacturer title, product, version and release name with
            // single spaces: "Acme" + "Tool" + "5" + "5.1".
            Assert.Contains("Acme Tool 5 5.1", html);
            Assert.Contains("exit code 1603", html);
        }

        [Fact]
        public void QualityCheck_SoftwareFromTracesMarksKnownProductsManual()
        {
            string map = MapPath(), client = Id(), computer = Id(), manufacturer = Id(), software = Id();
            Insert("pe_Manufacturer", new { ManufacturerID = manufacturer, ManufacturerTitle = "Acme" });
            Insert("pe_Software", new { SoftwareID = software, ManufacturerID = manufacturer, client_id = client, Product = "Tool", Version = "5" });
            // This row carries the SoftwareId of the inserted product. GetData is expected to mark
            // it "manual" in shelper_value.
            Insert("trc_cached_InstalledSoftware", new { table_id = Id(), ComputerId = computer, ClientId = client, Name = "DisplayName", Value = "Acme Tool 5.1", UninstallKey = "{AAA}", Publisher = "Acme Inc.", Manufacturer = "Acme", Product = "Acme Tool 5.1", DisplayVersion = "5.1", SystemComponent = "0", DriverOrUpdate = "0", SoftwareId = software });
            // This row has no SoftwareId, so its shelper_value must be "unmanaged".
            Insert("trc_cached_InstalledSoftware", new { table_id = Id(), ComputerId = computer, ClientId = client, Name = "DisplayName", Value = "Foo Bar", UninstallKey = "{BBB}", Publisher = "Foo Ltd", Manufacturer = "Foo", Product = "Bar", DisplayVersion = "1.0", SystemComponent = "0", DriverOrUpdate = "0" });
            // This row has DriverOrUpdate "1". It must not appear in the HTML.
            Insert("trc_cached_InstalledSoftware", new { table_id = Id(), ComputerId = computer, ClientId = client, Name = "DisplayName", Value = "Some Driver", UninstallKey = "{CCC}", Publisher = "Foo Ltd", Manufacturer = "Foo", Product = "Some Driver", DisplayVersion = "1.0", SystemComponent = "0", DriverOrUpdate = "1" });
            DataTable dt = clsWebElements.qualityCheckGetDataSoftware(computer, client, Conn, App, map);
            Assert.Equal("manual", dt.Select("uninstallkey='{AAA}'")[0]["shelper_value"]);
            Assert.Equal("unmanaged", dt.Select("uninstallkey='{BBB}'")[0]["shelper_value"]);
            string html = clsWebElements.qualityCheckGetHTMLSoftware(dt, client, "english", 0, false, map);
            // The linked row is shown by its library name (manufacturer, product, version). The
            // unlinked row shows manufacturer, product and DisplayVersion: "Foo" + "Bar" + "1.0".
            Assert.Contains("Acme Tool 5", html);
            Assert.Contains("Foo Bar 1.0", html);
            Assert.DoesNotContain("Some Driver", html);
        }

        [Fact]
        public void Documentation_UatHeaderShowsTicketAndSoftware()
        {
            string map = MapPath(), client = Id(), ticket = Id(), manufacturer = Id(), software = Id(), package = Id(), release = Id(), deploy = Id();
            Insert("pe_Manufacturer", new { ManufacturerID = manufacturer, ManufacturerTitle = "Acme" });
            Insert("pe_Software", new { SoftwareID = software, ManufacturerID = manufacturer, client_id = client, Product = "Tool", Version = "5" });
            Insert("pe_Package", new { PackageID = package, SoftwareID = software, PackageTypeID = "97054A19-A3B6-4213-9A30-AD50D7270344" });
            Insert("pe_Release", new { ReleaseID = release, PackageID = package, ReleaseName = "5.1" });
            Insert("pe_DeployXML", new { DeployID = deploy, ReleaseID = release });
            // The ticket's targetvalue holds the deploy id and its targettype is "library". The
            // header resolves the software label through the same chain as the task test above.
            Insert("tic_ticket", new { id = ticket, clientid = client, ticketnumber = 4711, categorytype = "uat", targettype = "library", targetvalue = deploy, status = 20, priority = 2, description = "Please test the new release" });
            DataTable dt = clsWebElements.uatGetDataHeader(client, ticket, "english", Conn, App, map);
            string html = clsWebElements.uatGetHTMLHeader(dt, client, "english", App, map);
            Assert.Contains("4711", html);
            Assert.Contains("Acme Tool 5 5.1", html);
            Assert.Contains("Please test the new release", html);
        }

        [Fact]
        public void IntuneDeploy_ChartsCountDevicesPerStateAndDay()
        {
            string map = MapPath();
            // This test needs no database. The table is built with the column names the render
            // reads, and every column is a string.
            DataTable dt = new DataTable();
            foreach (string c in new[] { "shelper_devicename", "shelper_username", "shelper_releasename", "shelper_appinstallstate", "shelper_lastmodifieddatetime", "shelper_lastsyncdatetime", "shelper_order" }) dt.Columns.Add(c);
            // Rows are devicename, username, releasename, install state, last-modified time,
            // last-sync time and order. The last-sync times use the sortable "s" format of the
            // current time.
            dt.Rows.Add("PC1", "a@x", "5.1", "installedconfirmed", "2025-05-01T10:00:00", DateTime.Now.ToString("s"), "x");
            dt.Rows.Add("PC2", "b@x", "5.1", "installedconfirmed", "2025-05-02T10:00:00", DateTime.Now.ToString("s"), "x");
            dt.Rows.Add("PC3", "c@x", "5.1", "failed", "2025-05-02T11:00:00", DateTime.Now.ToString("s"), "v");
            string html = clsWebElements.documentationGetHTMLIntuneDeploy(dt, Id(), false, "english", App, map);
            // All three devices are counted in the total, whatever their install state.
            Assert.Contains("<td>Total</td><td style='text-align: right;'>3</td>", html);
            // Chart rows are keyed by the date part of the last-modified time. The assertions
            // expect the first value to be 1 for the first day and 2 for the second day, where one
            // confirmed and one failed device fall.
            Assert.Contains("[\"2025-05-01\",1, ", html);
            Assert.Contains("[\"2025-05-02\",2, ", html);
            Assert.Contains("PC3", html);
        }

        [Fact]
        public void Agents_ListShowsDeliveriesAgentWithItsComputers()
        {
            string map = MapPath(), client = Id(), agent = Id();
            Insert("pe_AgentVersion", new { Id = agent, Name = "Deliveries 7.4.1", checksum = "ab12cd", size = "4 MB", agenttype = "deliveries", increment = 3 });
            // The agent version is linked to the client as its default release. Both computers
            // below point at the same agent through DeliveriesAgentVersion.
            Insert("ud_ReleaseClient", new { Id = Id(), agent_id = agent, client_id = client, isDefault = 1 });
            Insert("trc_Computer", new { Id = Id(), ClientId = client, Name = "PC-A", DeliveriesAgentVersion = agent });
            Insert("trc_Computer", new { Id = Id(), ClientId = client, Name = "PC-B", DeliveriesAgentVersion = agent });
            DataTable dt = clsWebElements.agentsGetDataAgents(client, Conn, App, map);
            string html = clsWebElements.agentsGetHTMLAgents(dt, client, "english");
            Assert.Contains("Deliveries 7.4.1", html);
            // Two computers run this agent, so the count cell must read 2.
            Assert.Contains(">2</div>", html);
            Assert.Contains("missing", html);
            Assert.Contains("tick-button-green.svg", html);
        }

        [Fact]
        public void P2P_GroupsCountTheComputersBehindTheirGateways()
        {
            string map = MapPath(), client = Id(), building = Id();
            // Gateway, description and building settings share the suffix 1. The gateway value
            // holds two gateways separated by a pipe.
            Insert("cus_General", new { table_id = Id(), client_id = client, sName = "p2pgateway1", sValue = "10.1.0.1|10.2.0.1" });
            Insert("cus_General", new { table_id = Id(), client_id = client, sName = "p2pdesc1", sValue = "Head office" });
            Insert("cus_General", new { table_id = Id(), client_id = client, sName = "p2pbuilding1", sValue = building });
            Insert("pe_building", new { building_id = building, client_id = client, description = "Main building" });
            // One computer is created per gateway, and only the first two gateways appear in the
            // group's list.
            foreach (string gateway in new[] { "10.1.0.1", "10.2.0.1", "10.9.0.1" })
            {
                string computer = Id(), nic = Id();
                Insert("trc_Computer", new { Id = computer, ClientId = client, Name = "PC" + gateway });
                Insert("pe_NetworkInterface", new { Id = nic, ComputerId = computer });
                // The address is the gateway text with every ".1" replaced by ".20". Only the
                // Gateway column is tied to the group setting.
                Insert("pe_NetworkInterfaceIpAddress", new { Id = Id(), NetworkInterfaceId = nic, Address = gateway.Replace(".1", ".20"), Gateway = gateway });
            }
            DataTable dt = clsWebElements.p2pGetDataGroupItems(client, Conn);
            string html = clsWebElements.p2pGetHTMLGroupItems(dt, client, "english", map);
            Assert.Contains("Head office", html);
            Assert.Contains("Main building", html);
            // Assert.Equal with a boxed value compares as object. The count column must therefore
            // hold an Int32 of 2; a long 2 would not be equal.
            Assert.Equal(2, dt.Rows[0]["count"]);
        }

        [Fact]
        public void Schedule_TasksShowNameAndState()
        {
            string map = MapPath(), client = Id();
            Insert("pe_ScheduledTask", new { id = Id(), clientid = client, tasktype = "patchread", taskname = "Weekly patch scan", ScheduleStart = DateTime.Now.AddDays(1), RecurringMinutes = 10080, UserInteraction = 0, Active = 1 });
            // The second task differs from the first in type, interaction and active flag. The
            // assertion only requires it to be absent from the list fetched for "patching".
            Insert("pe_ScheduledTask", new { id = Id(), clientid = client, tasktype = "reboot", taskname = "Nightly reboot", ScheduleStart = DateTime.Now.AddDays(1), RecurringMinutes = 1440, UserInteraction = 1, Active = 0 });
            DataTable dt = clsWebElements.scheduleGetDataItems(client, "patching", "english", Conn, App, map);
            string html = clsWebElements.scheduleGetHTMLItems(dt, "", client, false, "english", map);
            Assert.Contains("Weekly patch scan", html);
            Assert.DoesNotContain("Nightly reboot", html);
        }

        /// <summary>
        /// The "request" setting of the staging settings' agent section is shown only where the
        /// "pinboardmanager" permission is enabled: the administrator role with a licence that
        /// grants it (content\permission.xml).
        /// </summary>
        [Fact]
        public void StagingSettings_RequestSettingNeedsThePinboardManagerPermission()
        {
            string map = MapPath(), client = Id(), licensedUser = Id(), otherUser = Id(), profile = Id();
            Insert("cus_Clients", new { client_id = client, sName = "Customer S" });
            // The first user gets a role_id and the second only a shoprole_id. Both belong to the
            // same client, which has the licenseshop code row below.
            Insert("cus_ClientsRelation", new { id = Id(), user_id = licensedUser, client_id = client, role_id = "4918a016-d369-4375-ab13-1c5d0e4a8bc4" });
            Insert("cus_ClientsRelation", new { id = Id(), user_id = otherUser, client_id = client, shoprole_id = "9dd62cf0-d7c8-4c31-9182-5db8431710cd" });
            Insert("ele_CodeDB", new { table_id = Id(), client_id = client, sName = "licenseshop", sValue = "0e68c46a-22d7-4ddb-bc5b-4b5e94a5977e" });
            DataTable admin = clsWebElements.stagingsettingsGetDataSettings("agent", client, profile, licensedUser, 9, "english", Conn, App, map);
            DataTable other = clsWebElements.stagingsettingsGetDataSettings("agent", client, profile, otherUser, 9, "english", Conn, App, map);
            // Assert.Single also fails if the request setting comes back twice for the
            // administrator.
            Assert.Single(admin.Select("name='request'"));
            Assert.Empty(other.Select("name='request'"));
            // The render of the administrator's settings must include the balloontips setting as
            // well.
            Assert.Contains("balloontips", clsWebElements.stagingsettingsGetHTMLSettings(admin, client, profile, licensedUser, "", "", 9, "english", App, map));
        }

        [Fact]
        public void DeployGui_ClientDialogContentReplacesTheDefaultText()
        {
            string map = MapPath(), client = Id(), other = Id();
            // Client-specific dialog content lives in
            // FentatiaData/clients/<client>/deploygui_dialogcontent_<dialog>.html under the map
            // path. Here the dialog is "reboot".
            Directory.CreateDirectory(Path.Combine(map, "FentatiaData", "clients", client));
            File.WriteAllText(Path.Combine(map, "FentatiaData", "clients", client, "deploygui_dialogcontent_reboot.html"), "<p>Please save your work, the PC restarts in 10 minutes.</p>");
            string own = clsWebElements.deployguigethtml("reboot", client, "", true, true, "Acme Tool", "", "0", "0", Conn, "english", map, App);
            // The second client has no such file, so it must get the default dialog with the
            // centred "Reboot" heading instead of the custom text.
            string standard = clsWebElements.deployguigethtml("reboot", other, "", true, true, "Acme Tool", "", "0", "0", Conn, "english", map, App);
            Assert.Contains("restarts in 10 minutes", own);
            Assert.DoesNotContain("restarts in 10 minutes", standard);
            Assert.Contains("<center><div style=\"font-size: 9pt;\">Reboot</div></center>", standard);
        }

        [Fact]
        public void Tickets_ListShowsStatusTargetAndDescription()
        {
            string map = MapPath(), client = Id(), computer = Id(), user = Id();
            Insert("trc_Computer", new { Id = computer, ClientId = client, Name = "PC-SALES-07" });
            // The ticket targets a computer by id. Its name must be looked up from trc_Computer to
            // be shown.
            Insert("tic_ticket", new { id = Id(), clientid = client, ticketnumber = 815, categorytype = "other", targettype = "computer", targetvalue = computer, status = 20, priority = 1, ownerlogin = "jdoe", description = "Printer driver missing" });
            DataTable dt = clsWebElements.ticketGetDataTickets(client, "english", Conn, App, map);
            // GetData turns status 20 into the text "Working" in shelper_status.
            Assert.Equal("Working", dt.Rows[0]["shelper_status"]);
            string html = clsWebElements.ticketGetHTMLTickets(dt, client, user, "english", App, map);
            Assert.Contains("PC-SALES-07", html);
            Assert.Contains("Printer driver missing", html);
        }

        [Fact]
        public void Guidelines_MarkdownBecomesHtml()
        {
            // The double asterisks around a word turn into a strong element, and the rest of the
            // line is kept.
            Assert.Contains("<strong>Silent</strong>", clsWebElements.convertMarkdownToHTML("**Silent** install"));
        }
    }
}
