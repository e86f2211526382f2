/*
 * Exercises the second group of portal screens in clsWebElements, one fact per screen area. Each
 * fact seeds rows through Insert under fresh GUIDs and calls the screen's GetData method with Conn
 * and App. It then feeds the returned DataTable to the matching GetHTML method with the content
 * folder from MapPath, and asserts on fragments of the markup or on helper columns of the table.
 * Every fact makes its own client id, so rows from other facts in the same database stay out of
 * its results. Several facts write content XML files or start a local shop server before they call
 * the screen.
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
    /// Portal screens, second half (clsWebElements.71 to .143 and the named files): one test per
    /// screen area, through the screen's GetData on the SQL Server stand-in (rows the test
    /// inserts) and then its GetHTML with the shipped content files.
    /// </summary>
    public class WebElementsBTests
    {
        /// <summary>
        /// Connection string handed to every GetData call, read fresh on each access.
        /// </summary>
        static string Conn => Db.ConnectionString;

        /// <summary>
        /// Fresh GUID text for every key, so repeated runs and parallel facts never collide on
        /// primary keys or client ids.
        /// </summary>
        static string Id() => Guid.NewGuid().ToString();

        /// <summary>
        /// Forwards to the helper of the same name in WebElementsTests; the anonymous object's
        /// property names are the column names of the row.
        /// </summary>
        static void Insert(string table, object row) => WebElementsTests.Insert(table, row);

        /// <summary>
        /// Root folder the screens read their content files from; some facts also write files under
        /// it.
        /// </summary>
        static string MapPath() => WebElementsTests.MapPath();

        /// <summary>
        /// Application path passed to every screen; it comes back as the prefix of image links such
        /// as /fragments2/content/images/… and is appended to the shop server URL.
        /// </summary>
        const string App = "/fragments2";

        /// <summary>Manufacturer, software, package, release and deployment of one client; returns the deploy id.</summary>
        static string AddRelease(string client, string manufacturer, string product, string version, string release)
        {
            // One GUID per level of the chain manufacturer → software → package → release →
            // deploy; each row below points at the one before it.
            string m = Id(), software = Id(), package = Id(), rel = Id(), deploy = Id();
            // The manufacturer title, product, version and release name end up joined by spaces in
            // several screens, for example the title, "Tool", "5" and "5.1" render as one line
            // ending in "Tool 5 5.1".
            Insert("pe_Manufacturer", new { ManufacturerID = m, ManufacturerTitle = manufacturer });
            // client_id sits on the software row, which is how the screens tie the whole chain to
            // one client.
            Insert("pe_Software", new { SoftwareID = software, ManufacturerID = m, client_id = client, Product = product, Version = version });
            // Package type and architecture are fixed GUIDs shared by every package these helpers
            // make, so the lookup rows below are shared too.
            Insert("pe_Package", new { PackageID = package, SoftwareID = software, PackageTypeID = "97054A19-A3B6-4213-9A30-AD50D7270344", ArchitectureID = "1A6BE3D8-2E1E-4A4D-9B8E-1B5C6A0C0001" });
            Insert("pe_Release", new { ReleaseID = rel, PackageID = package, ReleaseName = release });
            // The deploy id returned below is the handle the screens take; the release id behind
            // it is found again with a join when a fact needs it.
            Insert("pe_DeployXML", new { DeployID = deploy, ReleaseID = rel });
            // the shared code rows of that package type and architecture
            if (Db.Query("SELECT * FROM [pe_PackageType] WHERE [PackageTypeID]='97054A19-A3B6-4213-9A30-AD50D7270344'").Rows.Count == 0)
                Insert("pe_PackageType", new { PackageTypeID = "97054A19-A3B6-4213-9A30-AD50D7270344", PackageTypeTitle = "MSI", Description = "MSI", GroupType = 0 });
            // Inserted only when absent, so after any number of AddRelease calls there is at most
            // one row for this architecture; the package screens show its title, x64.
            if (Db.Query("SELECT * FROM [pe_Architecture] WHERE [ArchitectureID]='1A6BE3D8-2E1E-4A4D-9B8E-1B5C6A0C0001'").Rows.Count == 0)
                Insert("pe_Architecture", new { ArchitectureID = "1A6BE3D8-2E1E-4A4D-9B8E-1B5C6A0C0001", Title = "x64" });
            // Only the deploy id is returned; callers that need the release, package or software
            // id read it back through pe_DeployXML.
            return deploy;
        }

        /// <summary>
        /// The blocked list keeps computers whose task count for one deployment is above 50.
        /// </summary>
        [Fact]
        public void Blocked_IssuesListComputersWithMoreThan50TasksForOneDeployment()
        {
            // type is a fresh GUID with no matching task type row; the blocked screen is only
            // checked on computer names and the release line.
            string map = MapPath(), client = Id(), blocked = Id(), fine = Id(), type = Id();
            string deploy = AddRelease(client, "Acme", "Tool", "5", "5.1");
            Insert("trc_Computer", new { Id = blocked, ClientId = client, Name = "PC-LOOP", LastPingDate = DateTime.Now });
            Insert("trc_Computer", new { Id = fine, ClientId = client, Name = "PC-FINE", LastPingDate = DateTime.Now });
            // 51 tasks for PC-LOOP, one over the limit of 50, so it must be listed.
            for (int i = 0; i < 51; i++) Insert("pe_TaskInstallUninstallRepair", new { Id = Id(), ComputerId = blocked, Type = type, DeployId = deploy, CreatedDate = DateTime.Now });
            // 3 tasks for PC-FINE stay under the limit, so it must not appear.
            for (int i = 0; i < 3; i++) Insert("pe_TaskInstallUninstallRepair", new { Id = Id(), ComputerId = fine, Type = type, DeployId = deploy, CreatedDate = DateTime.Now });
            // The false flag and App are passed as the screen takes them; the table holds the
            // computers over the limit.
            DataTable dt = clsWebElements.blockedGetDataIssues(client, false, Conn, App);
            string html = clsWebElements.blockedGetHTMLIssues(dt, "english", App, map);
            Assert.Contains("PC-LOOP", html);
            Assert.DoesNotContain("PC-FINE", html);
            // The deployment is named by manufacturer, product, version and release joined by
            // spaces, from the chain AddRelease built.
            Assert.Contains("Acme Tool 5 5.1", html);
        }

        [Fact]
        public void Patching_ComputersShowTheReleasedMissingPatches()
        {
            // Three updates: released and missing, missing but not released, and released but
            // already installed.
            string map = MapPath(), client = Id(), computer = Id(), released = Id(), other = Id(), installed = Id();
            Insert("trc_Computer", new { Id = computer, ClientId = client, Name = "PC-PATCH", LastPingDate = DateTime.Now, OperatingSystem = "Windows 10 Pro" });
            // Titles are built from the first four characters of each update GUID, so each title
            // differs; MsrcSeverity and the user-input flag are set on all three alike.
            foreach (string update in new[] { released, other, installed })
                Insert("trc_wu_Update", new { Id = update, Title = "KB" + update.Substring(0, 4), Type = "update", MsrcSeverity = "Critical", InstallationBehaviorCanRequestUserInput = 0 });
            // IsInstalled 0 on this computer: missing.
            Insert("trc_wu_ComputerUpdates", new { Id = Id(), ComputerId = computer, UpdateId = released, IsInstalled = 0 });
            Insert("trc_wu_ComputerUpdates", new { Id = Id(), ComputerId = computer, UpdateId = other, IsInstalled = 0 });
            // IsInstalled 1: present, so it is not counted even though it is released below.
            Insert("trc_wu_ComputerUpdates", new { Id = Id(), ComputerId = computer, UpdateId = installed, IsInstalled = 1 });
            // released for the client (no patch group: the client id stands for the group)
            Insert("trc_wu_UpdatePatchGroupContent", new { Id = Id(), PatchGroupId = client, UpdateId = released, Action = 1 });
            // Only the released update that is still missing counts: released and installed is
            // dropped, missing and unreleased is dropped, leaving 1.
            Insert("trc_wu_UpdatePatchGroupContent", new { Id = Id(), PatchGroupId = client, UpdateId = installed, Action = 1 });
            DataTable dt = clsWebElements.patchingGetDataComputers(client, false, Conn, App);
            // Helper column of the first row, checked on the table before any HTML is built.
            Assert.Equal("1", dt.Rows[0]["shelper_opennative"]);
            // The true flag and the host name "localhost" are passed as the screen takes them; the
            // count shows in a div titled Patches.
            string html = clsWebElements.patchingGetHTMLComputers(dt, "", "", client, true, "english", Conn, App, "localhost", map);
            Assert.Contains("PC-PATCH", html);
            // The patch count cell must read 1, the single update that is both released and
            // missing.
            Assert.Contains("title='Patches'>1</div>", html);
        }

        [Fact]
        public void Rollout_LeftSideListsComputersWithoutTheSoftwareAndNotSelected()
        {
            // deploy is a bare GUID with no release rows; the rollout query only needs it to match
            // pe_Assignment.DeployId.
            string map = MapPath(), client = Id(), with = Id(), without = Id(), selected = Id(), deploy = Id();
            Insert("trc_Computer", new { Id = with, ClientId = client, Name = "PC-HAS", LastPingDate = DateTime.Now });
            Insert("trc_Computer", new { Id = without, ClientId = client, Name = "PC-LACKS", LastPingDate = DateTime.Now });
            Insert("trc_Computer", new { Id = selected, ClientId = client, Name = "PC-PICKED", LastPingDate = DateTime.Now });
            // PC-HAS already has an assignment for the deployment, so the "notinstalled" filter
            // drops it.
            Insert("pe_Assignment", new { Id = Id(), ComputerId = with, DeployId = deploy });
            // The same table feeds both sides; the side and the selected computer are decided in
            // GetHTML.
            DataTable dt = clsWebElements.rolloutGetDataPC(client, deploy, "notinstalled", "", "", "", Conn, App);
            // The fourth argument is the id of the picked computer; the left side leaves it out.
            string left = clsWebElements.rolloutGetHTMLPC(dt, client, "left", selected, "english", map);
            // The right side shows the picked computer and carries the right-hand search tag
            // class.
            string right = clsWebElements.rolloutGetHTMLPC(dt, client, "right", selected, "english", map);
            Assert.Contains("PC-LACKS", left);
            Assert.DoesNotContain("PC-HAS", left);
            Assert.DoesNotContain("PC-PICKED", left);
            // PC-PICKED has no assignment, so it is in the table; only the side split moves it to
            // the right.
            Assert.Contains("PC-PICKED", right);
            Assert.Contains("searchtagright", right);
        }
        [Fact]
        public void HardwareReport_HddShowsUsedOfTotalAndDropsDeadComputers()
        {
            string map = MapPath(), client = Id(), alive = Id(), dead = Id();
            // Byte counts below are whole gibibytes so the screen's GB figures come out exact.
            const long GiB = 1024L * 1024 * 1024;
            Insert("trc_Computer", new { Id = alive, ClientId = client, Name = "PC-DISK", LastPingDate = DateTime.Now });
            // Last ping 200 days back; the report leaves this computer out.
            Insert("trc_Computer", new { Id = dead, ClientId = client, Name = "PC-GONE", LastPingDate = DateTime.Now.AddDays(-200) });
            // 500 GiB total with 100 GiB free: used = 500 − 100 = 400, and 400 / 500 = 80 %, hence
            // "400/500 GB (80%)".
            Insert("trc_rawHarddisk", new { Id = Id(), ComputerId = alive, Letter = "c", IsSystemDrive = 1, TotalBytes = 500 * GiB, FreeBytes = 100 * GiB });
            // Same drive layout on the old computer; only its last ping differs, so its absence
            // tests the age filter alone.
            Insert("trc_rawHarddisk", new { Id = Id(), ComputerId = dead, Letter = "c", IsSystemDrive = 1, TotalBytes = 500 * GiB, FreeBytes = 10 * GiB });
            DataTable dt = clsWebElements.reportHardwareGetDataHDD(client, Conn, App, map);
            // The 0 and the client id are passed as the screen takes them.
            string html = clsWebElements.reportHardwareGetHTMLHDD(dt, 0, client, "english", App, map);
            Assert.Contains("PC-DISK", html);
            Assert.Contains("400/500 GB (80%)", html);
            Assert.DoesNotContain("PC-GONE", html);
        }

        [Fact]
        public void OrderReport_ChartCountsTheClientOrdersPerStatusAndTheListTagsThem()
        {
            // Two order statuses with high iOrder values and iUserVisible 1; their titles are the
            // labels the chart and list show.
            string map = MapPath(), client = Id(), other = Id(), building = Id(), testing = Id();
            Insert("obk_CodeOrderStatus", new { orderstatus_id = building, iOrder = 9101, sTitle = "Packaging running", iUserVisible = 1 });
            Insert("obk_CodeOrderStatus", new { orderstatus_id = testing, iOrder = 9102, sTitle = "Customer testing", iUserVisible = 1 });
            // Two orders of this client in the first status.
            Insert("obk_SyncOrders", new { order_id = Id(), client_id = client, orderstatus_id = building, sManufacturer = "Acme", sProductName = "Tool" });
            Insert("obk_SyncOrders", new { order_id = Id(), client_id = client, orderstatus_id = building, sManufacturer = "Acme", sProductName = "Viewer" });
            // The manufacturer "A&B" carries an ampersand, which the list must HTML-encode as
            // &amp;.
            Insert("obk_SyncOrders", new { order_id = Id(), client_id = client, orderstatus_id = testing, sManufacturer = "A&B", sProductName = "Editor" });
            Insert("obk_SyncOrders", new { order_id = Id(), client_id = client, orderstatus_id = testing, sManufacturer = "Acme", sProductName = "Printer Driver" });
            // This order belongs to a different client id and shares the second status.
            Insert("obk_SyncOrders", new { order_id = Id(), client_id = other, orderstatus_id = testing, sManufacturer = "Acme", sProductName = "Other" });
            // Chart grouped by "status" over a window of "90"; the counts land in table cells
            // ahead of the status title.
            DataTable dt = clsWebElements.reportOrdersGetDataOverviewChart(client, "orders", "status", "", "", false, "90", Conn, "english", App, map);
            string html = clsWebElements.reportOrdersGetHTMLOverviewChart(dt, "english", map);
            // Count and title cells are separated by Environment.NewLine in the markup, so the
            // expected fragment joins them the same way.
            Assert.Contains("<td>2</td>" + Environment.NewLine + "<td>Packaging running</td>", html);
            Assert.Contains("<td>1</td>" + Environment.NewLine + "<td>Customer testing</td>", html);
            // the list's hidden search tag stays markup, its values encoded
            dt = clsWebElements.reportOrdersGetDataOverviewList(client, "orders", "status", "Customer testing", "", Conn, "english", App, map);
            html = clsWebElements.reportOrdersGetHTMLOverviewList(dt, "english", map);
            // Both the visible text and the JSON value inside the hidden searchlisttag div carry
            // &amp;, while the div and its quotes stay raw markup; the search value ends with a
            // space after the product.
            Assert.Contains("A&amp;B Editor<div style=\"display: none\" class=\"searchlisttag\">{ \"MainContent_txtSearchList\":\"A&amp;B Editor \" }</div>", html);
        }

        [Fact]
        public void ComputerInfo_ShowsNameAndLastUser()
        {
            string map = MapPath(), client = Id(), computer = Id();
            // The login is stored with a domain prefix and a doubled backslash in C#; the
            // assertion below only looks for the user part.
            Insert("trc_Computer", new { Id = computer, ClientId = client, Name = "PC-INFO-1", LastPingDate = DateTime.Now, PCManufacturer = "Lenovo", PCModel = "ThinkPad T14", LastLoggedInUser = "CORP\\jdoe", OperatingSystem = "Windows 11 Pro" });
            DataTable dt = clsWebElements.GetDataComputerInfo(computer, client, Conn, App, map);
            // Width 300, height 200, false and 9 are passed as the screen takes them, with
            // "staging" as the mode text.
            string html = clsWebElements.GetHTMLComputerInfo(dt, computer, client, "", Conn, "staging", "english", App, map, "localhost", 300, 200, false, 9);
            Assert.Contains("PC-INFO-1", html);
            // The last logged-in user shows at least by its user part; whether the domain prefix
            // is kept is not checked.
            Assert.Contains("jdoe", html);
        }

        [Fact]
        public void Staging_ComputerListShowsNameAndProfile()
        {
            string map = MapPath(), client = Id(), computer = Id(), profile = Id();
            Insert("trc_Computer", new { Id = computer, ClientId = client, Name = "PC-STAGE-3", LastPingDate = DateTime.Now });
            // Profile of this client that the schedule below points at.
            Insert("pe_Profile", new { profile_id = profile, client_id = client, profiletitle = "Office standard" });
            // An active schedule links the computer to the profile, which is how the profile title
            // reaches the computer's row.
            Insert("pe_schedule", new { schedule_id = Id(), host_id = computer, profile_id = profile, iActive = 1 });
            // Empty filter and a 90 argument are passed as the screen takes them.
            DataTable dt = clsWebElements.stagingGetDataComputers(client, "", 90, Conn, App, map);
            // The profile table passed to GetHTML is read straight from pe_Profile for this
            // client; the client id must be parsed to a Guid for the parameter.
            DataTable profiles = Db.Query("SELECT * FROM [pe_Profile] WHERE [client_id]=@p0", Guid.Parse(client));
            // Three empty DataTables and empty strings fill the remaining inputs; only the
            // computer table and the profiles matter for the checks.
            string html = clsWebElements.stagingGetHTMLComputers(dt, new DataTable(), client, "", profiles, new DataTable(), new DataTable(), "", false, "", "", "", true, "english", App, "localhost", map);
            Assert.Contains("PC-STAGE-3", html);
            // The profile title is printed right after a non-breaking space entity.
            Assert.Contains("&nbsp;Office standard", html);
        }

        [Fact]
        public void Tickets_FormListsTheClientTargetsAndTheComputerOfTheTicket()
        {
            string map = MapPath(), client = Id(), computer = Id(), ticket = Id();
            // No LastPingDate: the ticket form lists the computer without needing a recent ping.
            Insert("trc_Computer", new { Id = computer, ClientId = client, Name = "PC-TICKET" });
            // Deleted 0 keeps the target selectable in the form.
            Insert("tic_Target", new { TargetId = Id(), clientid = client, TargetName = "ERP system", Deleted = 0 });
            // The client setting tickettargetdisabledmobile = 1 removes the Mobile choice from the
            // target list.
            Insert("cus_General", new { table_id = Id(), client_id = client, sName = "tickettargetdisabledmobile", sValue = "1" });
            // The ticket targets this computer by id, so the computer option must be preselected.
            Insert("tic_ticket", new { id = ticket, clientid = client, ticketnumber = 4242, categorytype = "hardware", targettype = "computer", targetvalue = computer, status = 10, priority = 2, ownerlogin = "anna", description = "Fan is loud" });
            // The empty strings fill the form's remaining inputs for this existing ticket.
            DataTable dt = clsWebElements.ticketGetDataMain(client, ticket, "", "", "", "", "", "", "english", Conn, App, map);
            string html = clsWebElements.ticketGetHTMLMain(dt, client, ticket, "english", App, map);
            Assert.Contains(">ERP system</option>", html);
            Assert.DoesNotContain(">Mobile</option>", html);
            // The markup has two spaces before "selected"; the value attribute is the computer
            // GUID in the same text form as inserted.
            Assert.Contains("value='" + computer + "'  selected >PC-TICKET</option>", html);
        }

        [Fact]
        public void Settings_InformationGrabberShowsTheClientHeartbeat()
        {
            string map = MapPath(), client = Id(), user = Id();
            // The client's heartbeat time is stored as a string of milliseconds; 120000 is one of
            // the select's option values.
            Insert("cus_General", new { table_id = Id(), client_id = client, sName = "heartbeattime", sValue = "120000" });
            // user is a fresh GUID with no user row; only the client setting is checked.
            DataTable dt = clsWebElements.settingsGetDataInformationGrabber(client, user, Conn, "english", App, map);
            string html = clsWebElements.settingsGetHTMLInformationGrabber(dt, "english", App, map);
            // The stored value becomes the selected option, with the same two-space gap before
            // "selected".
            Assert.Contains("<option value='120000'  selected >", html);
        }

        [Fact]
        public void Users_ClientUsersShowRoleAndLockAndHideSuperusers()
        {
            string map = MapPath(), client = Id(), engineer = Id(), admin = Id(), roleEngineer = Id(), roleSuper = Id();
            // Role titles are matched by text; "superuser" is the title that gets hidden.
            Insert("ele_CodeRole", new { role_id = roleEngineer, sRoleTitle = "Engineer" });
            Insert("ele_CodeRole", new { role_id = roleSuper, sRoleTitle = "superuser" });
            Insert("aspnet_Users", new { UserId = engineer, UserName = "eva.engineer" });
            Insert("aspnet_Users", new { UserId = admin, UserName = "sam.super" });
            // IsLockedOut 1 turns into the "(locked)" status text on the user's row.
            Insert("aspnet_Membership", new { UserId = engineer, IsLockedOut = 1 });
            Insert("aspnet_Membership", new { UserId = admin, IsLockedOut = 0 });
            Insert("cus_ClientsRelation", new { id = Id(), user_id = engineer, client_id = client, role_id = roleEngineer });
            // The superuser is related to the same client, so only the role decides whether it is
            // shown.
            Insert("cus_ClientsRelation", new { id = Id(), user_id = admin, client_id = client, role_id = roleSuper });
            // With an empty third argument the superuser is left out, so Single() fails unless
            // exactly the engineer remains.
            DataTable dt = clsWebElements.clientGetDataUsers(client, "forms", "", Conn, "english", App, map);
            DataRow eva = dt.Rows.Cast<DataRow>().Single();
            Assert.Equal("eva.engineer", eva["username"]);
            Assert.Equal("Engineer", eva["shelper_fragmentsroletitle"]);
            Assert.Equal("(locked)", eva["shelper_status"]);
            // With "9" as the third argument both related users come back, 2 rows.
            Assert.Equal(2, clsWebElements.clientGetDataUsers(client, "forms", "9", Conn, "english", App, map).Rows.Count);
        }

        [Fact]
        public void TrayIcon_ShowsTheRunningInstallAndItsDownloadProgress()
        {
            string map = MapPath(), client = Id(), computer = Id(), type = Id();
            // The install runs against a full release chain so the tray can name the product.
            string deploy = AddRelease(client, "Acme", "Tool", "5", "5.1");
            // Reads the release id behind the deploy id; package parts are keyed by it.
            string release = Db.Query("SELECT [ReleaseID] FROM [pe_DeployXML] WHERE [DeployID]=@p0", Guid.Parse(deploy)).Rows[0][0].ToString();
            Insert("trc_Computer", new { Id = computer, ClientId = client, Name = "PC-TRAY" });
            // The task type named "Install" is what the tray shows as the running action.
            Insert("pe_TaskInstallUninstallRepairType", new { Id = type, Name = "Install" });
            // Created two minutes back, so the task is recent and still counts as running.
            Insert("pe_TaskInstallUninstallRepair", new { Id = Id(), ComputerId = computer, Type = type, DeployId = deploy, CreatedDate = DateTime.Now.AddMinutes(-2) });
            // Four package parts for the release; the computer holds two of them below, so the
            // download is still in progress.
            string[] parts = { Id(), Id(), Id(), Id() };
            foreach (string part in parts) Insert("pe_ProductivePackagePart", new { Id = part, PackageId = release });
            // Parts present on the computer; the other two are missing, which keeps the state at
            // Downloading.
            Insert("pe_ComputerPackagePart", new { Id = Id(), ComputerId = computer, PackagePartId = parts[0] });
            Insert("pe_ComputerPackagePart", new { Id = Id(), ComputerId = computer, PackagePartId = parts[1] });
            // Computer, user name and the client version "7.4" are passed as the tray request
            // carries them; the method returns markup directly with no separate GetData step.
            string html = clsWebElements.trayciconGet(computer, "", "", "english", "jdoe", "7.4", "", Conn, App, map);
            Assert.Contains("<td>Acme Tool 5 5.1</td>", html);
            Assert.Contains("Downloading</td>", html);
            // The progress text the tray shows for two of four parts present; the figure comes
            // from the tray code, not from a plain 2/4.
            Assert.Contains(">35%</div>", html);
        }

        [Fact]
        public void PackageStore_PackagesListOnlyReleasedStoreDeployments()
        {
            string map = MapPath(), client = Id(), store = Id();
            // Both deployments belong to the same client; only their release status in the store
            // differs.
            string released = AddRelease(client, "Acme", "Tool", "5", "5.1");
            string pending = AddRelease(client, "Acme", "Beta", "6", "6.0");
            // The store collection of the client, found by its CollectionTypeId and titled
            // "(all)".
            Insert("pe_Collection", new { CollectionID = store, ClientId = client, CollectionTypeId = "AF62C891-F5B4-46A4-A6C7-B8D73458CBC0", CollectionTitle = "(all)" });
            // StatusId of the deployment that is expected in the list.
            Insert("pe_DeployXMLRelease", new { TableId = Id(), DeployId = released, CollectionId = store, StatusId = "e87d986b-7c9b-4a2e-8bb9-ba7e5ea33845" });
            // Same collection with a different StatusId; the test expects this deployment to stay
            // out.
            Insert("pe_DeployXMLRelease", new { TableId = Id(), DeployId = pending, CollectionId = store, StatusId = "a236799e-30b4-4de8-81a3-d0dcb50ece24" });
            foreach (string deploy in new[] { released, pending })
            {
                // Reads release and package ids for the deploy; the productive package row reuses
                // the release id as its own id.
                DataRow ids = Db.Query("SELECT [pe_Release].[ReleaseID], [pe_Release].[PackageID] FROM [pe_DeployXML] JOIN [pe_Release] ON [pe_Release].[ReleaseID]=[pe_DeployXML].[ReleaseID] WHERE [DeployID]=@p0", Guid.Parse(deploy)).Rows[0];
                // Size is 1 MiB as a long, matching a bigint column.
                Insert("pe_ProductivePackage", new { Id = ids[0].ToString(), ClientId = client, Size = 1048576L });
                // Deleted is set to 0 explicitly on release, package and deploy rows, since the
                // inserts from AddRelease leave that column out.
                Db.Run("UPDATE [pe_Release] SET [Deleted]=0 WHERE [ReleaseID]=@p0", ids[0]);
                Db.Run("UPDATE [pe_Package] SET [Deleted]=0 WHERE [PackageID]=@p0", ids[1]);
                Db.Run("UPDATE [pe_DeployXML] SET [Deleted]=0 WHERE [DeployID]=@p0", Guid.Parse(deploy));
            }
            // Empty filters and false return every store deployment of the client.
            DataTable dt = clsWebElements.packagestoreGetDataPackages(client, "", "", false, "", "", Conn, "english", App, map);
            string html = clsWebElements.packagestoreGetHTMLPackages(dt, client, "", "english", App, map);
            Assert.Contains("Acme Tool 5 5.1", html);
            // The pending deployment is checked by manufacturer and product only, so no version
            // text is needed.
            Assert.DoesNotContain("Acme Beta", html);
        }

        [Fact]
        public void Documentation_FormHubShowsTheIntegrationStepAndHistoryTheOrderLog()
        {
            string map = MapPath(), client = Id(), order = Id(), deploy = Id(), ticket = Id(), user = Id();
            // The user name is what the history shows for each log entry of this user.
            Insert("aspnet_Users", new { UserId = user, UserName = "paul.packager" });
            // an order in integration with its integration ticket, started on 4 March
            Insert("obk_SyncOrders", new { order_id = order, client_id = client, deploy_id = deploy, orderstatus_id = "a3b79d50-0aa5-4c23-8f8d-b879d569c8a7", sManufacturer = "Acme", sProductName = "Tool", sVersion = "5" });
            // An integration ticket whose target value is the order's deploy id; status 20 is set
            // as reached by the log row below.
            Insert("tic_ticket", new { id = ticket, clientid = client, ticketnumber = 77, categorytype = "integration", targettype = "shop", targetvalue = deploy, status = 20, priority = 2, description = "integrate" });
            // The status change from 10 to 20 gives the integration step its start date, shown as
            // dd.MM.yyyy.
            Insert("tic_Log", new { id = Id(), ticketid = ticket, dDateTime = new DateTime(2025, 3, 4, 8, 0, 0), sType = "statuschange", sValue = "10|20" });
            // Log entry of this order, shown in its history.
            Insert("obk_Log", new { log_id = Id(), order_id = order, user_id = user, dDate = new DateTime(2025, 2, 3, 9, 15, 0), sText = "Source files received" });
            // Same user and time but a fresh order id; the history must not show it.
            Insert("obk_Log", new { log_id = Id(), order_id = Id(), user_id = user, dDate = new DateTime(2025, 2, 3, 9, 15, 0), sText = "Another order" });

            // The hub template is per client; the steps are then filled in for one order from that
            // template.
            DataTable hub = clsWebElements.documentationGetDataFormHubTemplate(client, Conn, "english", App, map);
            DataTable steps = clsWebElements.documentationGetDataFormHub(order, hub, Conn, "english", App, map);
            // The Integration step picks up the id of the ticket linked through the deploy id.
            Assert.Equal(ticket, steps.Select("title='Integration'")[0]["ticketid"].ToString());
            // The steps render as a table in step order.
            string hubHtml = clsWebElements.documentationGetHTMLFormHub(steps, client, order, user, "english", App, map);
            // Positions of the step title, its start date and the next step's title in the markup.
            int integration = hubHtml.IndexOf("<td>Integration</td>"), started = hubHtml.IndexOf("<td>04.03.2025</td>"), sat = hubHtml.IndexOf("<td>System Acceptance Test</td>");
            // The start date must fall after the Integration cell and before the System Acceptance
            // Test cell, so it belongs to the Integration row.
            Assert.True(integration >= 0 && integration < started && started < sat);

            // History of one order; the true flag is passed as the screen takes it.
            DataTable log = clsWebElements.documentationGetDataHistory(order, client, true, "english", Conn, App, map);
            // Client meta rows for the history screen; none are inserted here, so the table may be
            // empty.
            DataTable meta = Db.Query("SELECT * FROM [obk_Clients_Meta] WHERE [client_id]=@p0", Guid.Parse(client));
            // The false flags and 0 are passed as the screen takes them.
            string logHtml = clsWebElements.documentationGetHTMLHistory(log, meta, client, order, user, "english", false, 0, false, App, map);
            Assert.Contains("paul.packager", logHtml);
            Assert.Contains("Source files received", logHtml);
            Assert.DoesNotContain("Another order", logHtml);
        }

        [Fact]
        public void Solutions_ListShowsPublicAndPackagedVersionPerFamily()
        {
            string client = Id(), family = Id(), shopGroup = Id(), shop = Id(), otherFamily = Id();
            // Empty version: the product line carries no version, and the release name alone gives
            // the packaged version.
            string deploy = AddRelease(client, "Acme", "Tool", "", "5.1");
            // Reads package and software ids of the deploy; the family below links to the software
            // id.
            DataRow ids = Db.Query("SELECT [pe_Package].[PackageID], [pe_Package].[SoftwareID] FROM [pe_DeployXML] JOIN [pe_Release] ON [pe_Release].[ReleaseID]=[pe_DeployXML].[ReleaseID] JOIN [pe_Package] ON [pe_Package].[PackageID]=[pe_Release].[PackageID] WHERE [DeployID]=@p0", Guid.Parse(deploy)).Rows[0];
            // Puts the package on a different architecture GUID from the shared default; the
            // family's legacy x64 cell reads from it.
            Db.Run("UPDATE [pe_Package] SET [ArchitectureID]='303678C9-C5F9-4221-9077-34F5C1F7DF86' WHERE [PackageID]=@p0", ids[0]);
            // released to the client's shop: a collection titled with the id of its "shop" group
            Insert("cus_trc_groups", new { group_id = shopGroup, client_id = client, sGroupTitle = "shop" });
            // The shop collection is titled with the group id, not with readable text; that is how
            // the release reaches the client's shop.
            Insert("pe_Collection", new { CollectionID = shop, ClientId = client, CollectionTitle = shopGroup });
            // Released StatusId on the shop collection.
            Insert("pe_DeployXMLRelease", new { TableId = Id(), DeployId = deploy, CollectionId = shop, StatusId = "e87d986b-7c9b-4a2e-8bb9-ba7e5ea33845" });
            // LocalSoftwareId links the family to the client's own software, whose release is 5.1.
            Insert("sol_Family", new { id = family, clientid = client, Manufacturer = "Acme", Product = "Tool", LocalSoftwareId = ids[1].ToString() });
            // Family meta enablelegacyx64 = 1 switches on the legacy x64 column.
            Insert("sol_Family_Meta", new { id = Id(), familyid = family, name = "enablelegacyx64", value = "1" });
            // The public version from a custom source is 6.0.
            Insert("sol_PublicVersion", new { id = Id(), familyid = family, source = "custom", build = "6.0" });
            // A family of another client; Single() below fails if it leaks in.
            Insert("sol_Family", new { id = otherFamily, clientid = Id(), Manufacturer = "Other", Product = "Thing" });
            // MapPath is called again here rather than kept in a local.
            DataTable dt = clsWebElements.solutionGetDataItems(client, "english", Conn, App, MapPath());
            DataRow row = dt.Rows.Cast<DataRow>().Single();
            // The packaged release 5.1 is padded to four parts: 5.1.0.0.
            Assert.Equal("5.1.0.0", row["shelper_versionlegacyx64"]);
            Assert.Equal(false, row["bhelper_matchversionlegacyx64"]);
            // Two empty DataTables fill the extra inputs of the HTML step.
            string html = clsWebElements.solutionGetHTMLItems(dt, new DataTable(), new DataTable(), client, "english");
            Assert.Contains("Acme Tool", html);
            // The public version 6.0 is shown padded the same way as 6.0.0.0.
            Assert.Contains("6.0.0.0", html);
            // outdated: the cell offers to build the public version
            Assert.Contains("title=\"5.1.0.0\" style=\"width: 62px\">x64</div>", html);
        }

        [Fact]
        public void PackageInfo_HeaderShowsSoftwareReleaseArchitectureAndCreationDate()
        {
            string map = MapPath(), client = Id();
            // The header shows manufacturer, product and version, release, architecture and
            // creation date from this chain.
            string deploy = AddRelease(client, "Acme", "Tool", "5", "5.1");
            // The productive package id is the release id.
            string release = Db.Query("SELECT [ReleaseID] FROM [pe_DeployXML] WHERE [DeployID]=@p0", Guid.Parse(deploy)).Rows[0][0].ToString();
            // Sizes of 3 and 9 MiB; the creation date is rendered as dd.MM.yyyy in the header.
            Insert("pe_ProductivePackage", new { Id = release, ClientId = client, Size = 3L * 1024 * 1024, UnzippedSize = 9L * 1024 * 1024, CreationTime = new DateTime(2025, 6, 1) });
            DataTable dt = clsWebElements.packageinfoGetDataHeaderFromDB(deploy, client, "english", Conn, App, map);
            string html = clsWebElements.packageinfoGetHTMLHeader(dt, "english", App, map);
            Assert.Contains("<td style='width: 60%'>Acme</td>", html);
            // Product and version share one cell, separated by a space.
            Assert.Contains("<td style='width: 60%'>Tool 5</td>", html);
            Assert.Contains("<td style='width: 60%'>5.1</td>", html);
            // The shared architecture row from AddRelease gives "x64".
            Assert.Contains("<td style='width: 60%'>x64</td>", html);
            Assert.Contains("<td style='width: 60%'>01.06.2025</td>", html);
        }

        [Fact]
        public void UpdateHub_ListsNewReleasesNewerThanTheClientPackage()
        {
            // tool and viewer are the catalogue software ids the client's software is linked to
            // below.
            string map = MapPath(), client = Id(), tool = Id(), viewer = Id();
            // Each pair is a deploy of the client and the catalogue id its software is linked to;
            // releases are 5.1 and 3.0.
            foreach (var (deploy, original) in new[] { (AddRelease(client, "Acme", "Tool", "", "5.1"), tool), (AddRelease(client, "Acme", "Viewer", "", "3.0"), viewer) })
                Db.Run("UPDATE [pe_Software] SET [OriginalSoftwareID]=@p0 WHERE [SoftwareID]=(SELECT [pe_Package].[SoftwareID] FROM [pe_DeployXML] JOIN [pe_Release] ON [pe_Release].[ReleaseID]=[pe_DeployXML].[ReleaseID] JOIN [pe_Package] ON [pe_Package].[PackageID]=[pe_Release].[PackageID] WHERE [DeployID]=@p1)", Guid.Parse(original), Guid.Parse(deploy));
            // the portal's catalogue files: releases of the last 90 days and the family index
            string day = DateTime.Now.AddDays(-1).ToString("yyyy-MM-ddTHH:mm:ss");
            // File.WriteAllText replaces the catalogue file under the content folder; Tool 6.0 is
            // newer than the client's 5.1, Viewer 2.0 is older than 3.0.
            File.WriteAllText(Path.Combine(map, "content", "newrelease90days.xml"),
                "<releases><release><manufacturer>Acme</manufacturer><product>Tool</product><releasename>6.0</releasename><date>" + day + "</date><softwareid>" + tool + "</softwareid><type>packagestore</type></release>" +
                "<release><manufacturer>Acme</manufacturer><product>Viewer</product><releasename>2.0</releasename><date>" + day + "</date><softwareid>" + viewer + "</softwareid><type>packagestore</type></release></releases>");
            // The family index knows only the Tool software id, with file media and an empty
            // winget URL.
            File.WriteAllText(Path.Combine(map, "content", "familyinfoslim.xml"), "<families><family><id>" + Id() + "</id><softwareid>" + tool + "</softwareid><selectmedia>file</selectmedia><wingeturl></wingeturl></family></families>");
            // A window of the last seven days; yesterday's releases are in it.
            DateTime from = DateTime.Now.AddDays(-7), to = DateTime.Now;
            DataTable dt = clsWebElements.updateHubGetData(client, from, to, false, "english", Conn, App, map);
            // The same window and false are passed to the HTML step.
            string html = clsWebElements.updateHubGetHTML(dt, from, to, client, false, "english", App, map);
            // One row per new release: product title, client's release 5.1 right-aligned,
            // catalogue release 6.0 right-aligned, each cell on its own line.
            Assert.Contains("<td>Acme Tool</td>" + Environment.NewLine + "<td style='text-align: right;'>5.1</td>" + Environment.NewLine + "<td style='text-align: right;'>6.0</td>", html);
            // Viewer's catalogue release 2.0 is not newer than 3.0, so it is left out.
            Assert.DoesNotContain("Acme Viewer", html);
        }

        [Fact]
        public void Guidelines_NamingSectionShowsOwnAndInheritedValues()
        {
            string map = MapPath(), client = Id(), parent = Id(), child = Id(), user = Id();
            // Parent guideline; the child below inherits from it through parentid.
            Insert("obk_Guideline", new { id = parent, clientid = client, title = "Company" });
            Insert("obk_Guideline", new { id = child, clientid = client, title = "Department", parentid = parent });
            // Own value of the child for shopinternalpath.
            Insert("obk_GuidelineMeta", new { id = Id(), guidelineid = child, name = "shopinternalpath", value = "Apps\\Acme" });
            // Parent value for shopadditionalfolders; the child shows it as inherited.
            Insert("obk_GuidelineMeta", new { id = Id(), guidelineid = parent, name = "shopadditionalfolders", value = "C:\\Logs|C:\\Temp" });
            // Data for the child in the "naming" section; rows are keyed by setting name in the id
            // column.
            DataTable dt = clsWebElements.guidelinesGetData(client, child, "naming", "english", Conn, App, map);
            // Own values come back in sValue.
            Assert.Equal("Apps\\Acme", dt.Select("id='shopinternalpath'")[0]["sValue"]);
            // Values set only on the parent come back in sParentValue of the child's row.
            Assert.Equal("C:\\Logs|C:\\Temp", dt.Select("id='shopadditionalfolders'")[0]["sParentValue"]);
            // Passed by ref to the HTML step, which may replace it.
            DataTable orderMeta = new DataTable();
            // Title "Naming" becomes the h2 heading; the description and false are passed as the
            // screen takes them.
            string html = clsWebElements.guidelinesGetHTML(dt, child, "naming", user, "Naming", "How packages are named", client, "english", Conn, App, map, ref orderMeta, false);
            Assert.Contains("<h2>Naming</h2>", html);
            // The setting shopinternalpath is rendered with the label "Internal Path".
            Assert.Contains("Internal Path", html);
            Assert.Contains("Apps\\Acme", html);
        }

        [Fact]
        public void RobotMsix_ListsTheClientMsixFilesWithPublishState()
        {
            string map = MapPath(), client = Id(), store = Id(), msixGroup = Id(), msixCollection = Id();
            string deploy = AddRelease(client, "Acme", "Tool", "5", "5.1");
            // The software id is lowered because it becomes the start of the MSIX file name below.
            string software = Db.Query("SELECT [pe_Package].[SoftwareID] FROM [pe_DeployXML] JOIN [pe_Release] ON [pe_Release].[ReleaseID]=[pe_DeployXML].[ReleaseID] JOIN [pe_Package] ON [pe_Package].[PackageID]=[pe_Release].[PackageID] WHERE [DeployID]=@p0", Guid.Parse(deploy)).Rows[0][0].ToString().ToLower();
            Insert("pe_Collection", new { CollectionID = store, ClientId = client, CollectionTypeId = "AF62C891-F5B4-46A4-A6C7-B8D73458CBC0", CollectionTitle = "(all)" });
            // Released to the client store, so the deploy is known to the robot list.
            Insert("pe_DeployXMLRelease", new { TableId = Id(), DeployId = deploy, CollectionId = store, StatusId = "e87d986b-7c9b-4a2e-8bb9-ba7e5ea33845" });
            Insert("cus_trc_groups", new { group_id = msixGroup, client_id = client, sGroupTitle = "msix" });
            // The msix collection is titled with the msix group id, as the shop collection is in
            // other facts.
            Insert("pe_Collection", new { CollectionID = msixCollection, ClientId = client, CollectionTitle = msixGroup });
            // The MSIX publish state is the StatusId on the msix collection, written here in upper
            // case; the select must preselect this exact text.
            Insert("pe_DeployXMLRelease", new { TableId = Id(), DeployId = deploy, CollectionId = msixCollection, StatusId = "A236799E-30B4-4DE8-81A3-D0DCB50ECE24" });
            // MSIX files of a client are read from this folder under the content root.
            string folder = Path.Combine(map, "FentatiaData", "clients", client, "msix");
            Directory.CreateDirectory(folder);
            // Name: lowered software id, product, architecture and four-part version, joined by
            // hyphens; 2048 zero bytes give the file a size.
            File.WriteAllBytes(Path.Combine(folder, software + "-tool-x64-5.1.0.0.msix"), new byte[2048]);
            DataTable dt = clsWebElements.robotMSIXGetDataItems(client, Conn, map);
            // The file is matched back to its deploy through the software id; both sides are
            // lowered before comparing.
            Assert.Equal(deploy, dt.Rows[0]["deployid"].ToString().ToLower());
            // A fresh GUID fills the third argument.
            string html = clsWebElements.robotMSIXGetHTMLItems(dt, client, Id(), "english");
            // Title built as manufacturer, product, version, architecture in parentheses and the
            // four-part version from the file name.
            Assert.Contains("<td>Acme Tool 5 (x64) 5.1.0.0</td>", html);
            // The preselected option carries the publish StatusId and reads True.
            Assert.Contains("value='A236799E-30B4-4DE8-81A3-D0DCB50ECE24' selected>True", html);
        }

        /// <summary>
        /// The Datto catalog reads the shop server's software catalog (stubs/ShopServer, started
        /// here on a free port of 127.0.0.1 and set through clsWebElements.csShopServerUrl) and
        /// compares it with the versions the client's computers report.
        /// </summary>
        [Fact]
        public void Datto_CatalogOffersUpdateWhereComputersRunAnOlderVersion()
        {
            // tool and viewer are catalogue software ids offered by the local shop server.
            string map = MapPath(), client = Id(), computer = Id(), tool = Id(), viewer = Id();
            var shop = new ShopServer.ShopServer();
            // Tool is offered at 6.0; a computer below reports 5.1, so an update is offered.
            shop.Add(new Newtonsoft.Json.Linq.JObject { ["softwareid"] = tool, ["deployid"] = Id(), ["softwarename"] = "Acme Tool", ["releasename"] = "6.0", ["manufacturer"] = "Acme", ["product"] = "Tool" });
            // Viewer is offered at 2.0 and no computer reports it; it still appears in the
            // catalog.
            shop.Add(new Newtonsoft.Json.Linq.JObject { ["softwareid"] = viewer, ["deployid"] = Id(), ["softwarename"] = "Acme Viewer", ["releasename"] = "2.0", ["manufacturer"] = "Acme", ["product"] = "Viewer" });
            Insert("trc_Computer", new { Id = computer, ClientId = client, Name = "PC-DATTO" });
            // All registry values below share one uninstall key path, which groups them as one
            // installed product.
            string key = "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\AcmeTool";
            // The softwareid registry value links the installed product to the catalogue id.
            Insert("trc_rawRegistry", new { Id = Id(), ComputerId = computer, KeyPath = key, Name = "softwareid", Value = tool });
            Insert("trc_rawRegistry", new { Id = Id(), ComputerId = computer, KeyPath = key, Name = "displayversion", Value = "5.1" });
            Insert("trc_rawRegistry", new { Id = Id(), ComputerId = computer, KeyPath = key, Name = "architecture", Value = "x64" });
            // csShopServerUrl is static, so it is saved here and put back in finally; otherwise
            // later facts would call this server.
            string saved = clsWebElements.csShopServerUrl;
            // Started before the screen reads from it; BaseUrl is only used after Start.
            shop.Start();
            try
            {
                // The screen builds its catalogue request from this base, with the app path
                // appended.
                clsWebElements.csShopServerUrl = shop.BaseUrl + "/fragments2";
                DataTable dt = clsWebElements.dattoSoftwareGetDataCatalog(client, Id(), Conn, map, App);
                string html = clsWebElements.dattoSoftwareGetHTMLCatalog(dt, client, Id(), "english", map, App);
                Assert.Contains("Acme Viewer", html);
                // Cuts the markup from the first "Acme Tool" up to the next </tr>, so the checks
                // below apply to that row alone.
                string row = html.Substring(html.IndexOf("Acme Tool"));
                row = row.Substring(0, row.IndexOf("</tr>"));
                // The installed 5.1 and the offered 6.0 are both shown padded to four parts.
                Assert.Contains(">5.1.0.0</td>", row);
                Assert.Contains(">6.0.0.0</td>", row);
                Assert.Contains("Update now...", row);
            }
            finally
            {
                clsWebElements.csShopServerUrl = saved;
                // Stopped after the URL is restored, also when an assertion fails.
                shop.Stop();
            }
        }

        /// <summary>
        /// The software inventory report reads the package server's catalog in the background
        /// (stubs/ShopServer; the client's cus_pe_General "PackageServer" setting points at it)
        /// and marks installed software for which the catalog has a newer release; each product
        /// counts the PCs that have it.
        /// </summary>
        [Fact]
        public void SoftwareReport_TopInstalledShowsTheCatalogUpdateOfDetectedSoftware()
        {
            // guideline is a fresh GUID with no guideline rows.
            string map = MapPath(), client = Id(), computer = Id(), tool = Id(), guideline = Id();
            var shop = new ShopServer.ShopServer();
            shop.Add(new Newtonsoft.Json.Linq.JObject { ["softwareid"] = tool, ["deployid"] = Id(), ["softwarename"] = "Acme Tool", ["releasename"] = "6.0.0.0", ["manufacturer"] = "Acme", ["product"] = "Tool" });
            // Started before its URL is stored, so the client setting points at a listening
            // server.
            shop.Start();
            try
            {
                // The client's PackageServer setting points the report at the local server.
                Insert("cus_pe_General", new { table_id = Id(), client_id = client, sName = "PackageServer", sValue = shop.BaseUrl + "/fragments2" });
                // Acme Tool on two PCs, Beta Viewer on the first one alone: each product counts its PCs
                string second = Id();
                Insert("trc_Computer", new { Id = computer, ClientId = client, Name = "PC-INV" });
                Insert("trc_Computer", new { Id = second, ClientId = client, Name = "PC-INV2" });
                // Each tuple is computer, product code, display name, version and publisher; Tool
                // lands on both computers, Viewer on the first only.
                foreach (var (pc, code, name, version, publisher) in new[] { (computer, "{ACME-TOOL}", "Acme Tool", "5.1", "Acme"), (second, "{ACME-TOOL}", "Acme Tool", "5.1", "Acme"), (computer, "{BETA-VIEW}", "Beta Viewer", "2.0", "Beta") })
                {
                    // The product code is the last part of the uninstall key path, which the
                    // detection rule matches on.
                    string key = "HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + code;
                    Insert("trc_rawRegistry", new { Id = Id(), ComputerId = pc, KeyPath = key, Name = "DisplayName", Value = name });
                    Insert("trc_rawRegistry", new { Id = Id(), ComputerId = pc, KeyPath = key, Name = "DisplayVersion", Value = version });
                    Insert("trc_rawRegistry", new { Id = Id(), ComputerId = pc, KeyPath = key, Name = "Publisher", Value = publisher });
                }
                // the portal's detection rules: the product code identifies the catalog software
                File.WriteAllText(Path.Combine(map, "content", "detectsoftware.xml"),
                    "<detection><rule><softwareid>" + tool + "</softwareid><type>productcode</type><parameter>{ACME-TOOL}</parameter><manufacturer>Acme</manufacturer><product>Tool</product></rule></detection>");
                // The true flag is passed as the screen takes it.
                DataTable dt = clsWebElements.reportSoftwareGetDataTopInstalled(client, guideline, true, Conn, App, map);
                // Rows are keyed by the original display name from the registry.
                DataRow row = dt.Select("shelper_originaldisplayname='Acme Tool'").Single();
                Assert.Equal("update", row["update"]);
                // Counts are longs: 2 computers report Tool.
                Assert.Equal(2L, row["ihelper_realcount"]);
                // Viewer is found on the first computer only: 1.
                Assert.Equal(1L, dt.Select("shelper_originaldisplayname='Beta Viewer'").Single()["ihelper_realcount"]);
                // The 0 is passed as the screen takes it.
                string html = clsWebElements.reportSoftwareGetHTMLTopInstalled(dt, 0, client, guideline, "english", App, map);
                // The update cell carries an update attribute and a cloud download image under the
                // app path.
                Assert.Contains("update='update'><img src='/fragments2/content/images/downloadfromcloud.svg'", html);
                Assert.Contains(">6.0.0.0</td>", html);
            }
            finally
            {
                // Stopped in finally so a failing assertion does not leave the server listening.
                shop.Stop();
            }
        }

        [Fact]
        public void Shop_ImportTableListsReleasedPackagesForTheLicenceAndTheHeaderShowsThem()
        {
            string map = MapPath(), shopClient = Id(), shopGroup = Id(), shop = Id();
            // Released to the shop below.
            string released = AddRelease(shopClient, "Acme", "Tool", "5", "5.1");
            // Never released to the shop; the import table must leave it out.
            string unreleased = AddRelease(shopClient, "Acme", "Draft", "1", "0.9");
            // The shop group of the client; its id titles the shop collection.
            Insert("cus_trc_groups", new { group_id = shopGroup, client_id = shopClient, sGroupTitle = "shop" });
            Insert("pe_Collection", new { CollectionID = shop, ClientId = shopClient, CollectionTitle = shopGroup });
            Insert("pe_DeployXMLRelease", new { TableId = Id(), DeployId = released, CollectionId = shop, StatusId = "e87d986b-7c9b-4a2e-8bb9-ba7e5ea33845" });
            // Both deployments get a productive package keyed by their release id, so only the
            // shop release decides who is listed.
            foreach (string deploy in new[] { released, unreleased })
                Insert("pe_ProductivePackage", new { Id = Db.Query("SELECT [ReleaseID] FROM [pe_DeployXML] WHERE [DeployID]=@p0", Guid.Parse(deploy)).Rows[0][0].ToString(), ClientId = shopClient, Size = 1024L, CreationTime = DateTime.Now.AddDays(-3) });
            // the "standard" shop licence: released packages are available, not to buy
            DataTable dt = clsWebElements.publicShopGetImportTable(shopClient, "", false, "", "a5a2fa51-dcc6-4114-88af-48d83c050b84", "english", Conn, "low", App, map);
            // Rows are named by product and version, without the release.
            DataRow row = dt.Select("shelper_softwarename='Acme Tool 5'").Single();
            Assert.Empty(dt.Select("shelper_softwarename='Acme Draft 1'"));
            // Helper columns are strings: "true" and "legacy".
            Assert.Equal("true", row["shelper_available"]);
            Assert.Equal("legacy", row["shelper_format"]);
            // The header is built from the row's own manufacturer, product, version and release
            // columns plus an image path.
            string html = clsWebElements.shopGetHTMLSoftwareHeader(row["manufacturertitle"].ToString(), row["product"].ToString(), row["version"].ToString(), row["releasename"].ToString(), "/img/tool.png", "english", App, map);
            // Version followed by the release in parentheses.
            Assert.Contains("<td>5 (5.1)</td>", html);
        }

        [Fact]
        public void EnvScan_ListShowsScannedSoftwareAndItsCatalogMatch()
        {
            // guideline is a fresh GUID; it only names the envscan file below.
            string map = MapPath(), client = Id(), guideline = Id(), tool = Id();
            // the shop catalog as the package server answers it
            var answer = Newtonsoft.Json.Linq.JObject.Parse("{\"data\":{\"packages\":[{\"softwareid\":\"" + tool + "\",\"softwarename\":\"Acme Tool (catalog)\",\"releasename\":\"6.0\",\"image\":\"/img/acme\",\"tags\":\"\"}]}}");
            // Turns the answer into the catalogue table that the envscan step takes as input.
            DataTable catalog = clsWebElements.appLibraryImportGetDataFromExternal(answer, "", "", client, "", "", map);
            // Envscan files sit per client under the content root, one file per guideline.
            string folder = Path.Combine(map, "cluebizdata", "clients", client, "envscan");
            Directory.CreateDirectory(folder);
            // One scanned package with the catalogue software id, and one with an empty software
            // id.
            File.WriteAllText(Path.Combine(folder, guideline + ".xml"),
                "<envscan><packages><product>Acme Tool</product><softwareid>" + tool + "</softwareid><localversion>5.1</localversion><maininstallfile>C:\\Apps\\Acme\\setup.exe</maininstallfile><assignments>12</assignments></packages>" +
                "<packages><product>Foo App</product><softwareid></softwareid><localversion>1.0</localversion><maininstallfile>C:\\Apps\\Foo\\setup.exe</maininstallfile><assignments>3</assignments></packages></envscan>");
            // The catalogue is matched through the software id; the catalogue's name is carried
            // into shelper_remotesoftwarename.
            DataTable dt = clsWebElements.envScanCompactGetData(client, guideline, "", "", Conn, catalog, "english", map);
            Assert.Equal("Acme Tool (catalog)", dt.Select("softwarename='Acme Tool'")[0]["shelper_remotesoftwarename"]);
            string html = clsWebElements.envScanListGetHTML(dt, client, false, "english", map);
            Assert.Contains("Acme Tool", html);
            // The package without a software id is still listed.
            Assert.Contains("Foo App", html);
            // The catalogue match brings the cloud download image into the list.
            Assert.Contains("downloadfromcloud.svg", html);
        }
    }
}
