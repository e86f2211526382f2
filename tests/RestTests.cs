/*
 * Runs clsRESTCommand methods end to end against the test database. Each test seeds a client,
 * devices or settings through RestDb, opens a clsDB that the commands take by ref, and calls one
 * or more commands with a fixed user id and IP. It then checks the rows, return strings, folders
 * and mails those calls leave behind. Add and remove commands are run in pairs on the same clsDB,
 * so a later call sees what an earlier one wrote. The mail tests start a local SMTP server and
 * point the client's SMTP settings at its port.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using elements;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The tests share no fields except the two constants. They stay apart through fresh GUIDs and
    /// unique client names, not through cleanup.
    /// </summary>
    public class RestTests
    {
        /// <summary>
        /// These are the acting user and caller IP passed to every command. The audit test expects
        /// csIP to be stored as the IPAddress meta of the log line.
        /// </summary>
        private const string csUser = "11111111-2222-3333-4444-555555555555";
        private const string csIP = "127.0.0.1";

        [Fact]
        public void DevicePowerOffQueuesARebootTaskAndUnbreakClearsTheTokenError()
        {
            string lsClientId = RestDb.AddClient("power " + Guid.NewGuid());
            string lsComputerId = RestDb.AddComputer(lsClientId, "PC-POWER", DateTime.Now);
            // The tokenerror meta row and the pe_Token row are seeded so that the later
            // DeviceUnbreak call has something to clear.
            RestDb.Exec("INSERT INTO [trc_ComputerMeta] ([Id], [ComputerId], [Name], [Value], [TimeWritten]) VALUES (@p0, @p1, 'tokenerror', 'expired', @p2)", Guid.NewGuid().ToString(), lsComputerId, DateTime.Now);
            RestDb.Exec("INSERT INTO [pe_Token] ([Id], [ObjectId]) VALUES (@p0, @p1)", Guid.NewGuid().ToString(), lsComputerId);
            clsDB lcDB = RestDb.Open();
            string lsMapPath = RestDb.MapPath();

            // The device last pinged just now, so the command treats it as online. It queues a
            // reboot and returns the new pe_TaskReboot id.
            string lsRebootId = clsRESTCommand.DevicePowerOff(ref lcDB, lsComputerId, csUser, csIP, lsMapPath);

            DataTable loReboot = RestDb.Table("SELECT * FROM [pe_TaskReboot] WHERE [ComputerId]=@p0", lsComputerId);
            Assert.Single(loReboot.Rows);
            Assert.Equal(lsRebootId, loReboot.Rows[0]["Id"].ToString());
            // RebootId is compared with a fixed id, which pins the value the command writes.
            Assert.Equal("00000000-0000-1000-0000-000000000000", loReboot.Rows[0]["RebootId"].ToString());
            // Exactly one jobrequest=true meta row is expected, so the device is flagged once.
            Assert.Equal(1, RestDb.Count("SELECT COUNT(*) FROM [trc_ComputerMeta] WHERE [ComputerId]=@p0 AND [Name]='jobrequest' AND [Value]='true'", lsComputerId));
            Assert.Equal(1, RestDb.Count("SELECT COUNT(*) FROM [log_Main] WHERE [ClientId]=@p0 AND [Message] LIKE '%power off%'", lsClientId));

            // Runs on the same lcDB after the power-off. It must remove both the tokenerror meta
            // and the token row for the device.
            clsRESTCommand.DeviceUnbreak(ref lcDB, lsComputerId, csUser, csIP, lsMapPath);

            Assert.Equal(0, RestDb.Count("SELECT COUNT(*) FROM [trc_ComputerMeta] WHERE [ComputerId]=@p0 AND [Name]='tokenerror'", lsComputerId));
            Assert.Equal(0, RestDb.Count("SELECT COUNT(*) FROM [pe_Token] WHERE [ObjectId]=@p0", lsComputerId));
        }

        [Fact]
        public void DevicePowerOffLeavesAnOfflineDeviceAlone()
        {
            string lsClientId = RestDb.AddClient("offline " + Guid.NewGuid());
            // A last ping two hours back makes the device offline. The command then returns an
            // empty string and queues no reboot task.
            string lsComputerId = RestDb.AddComputer(lsClientId, "PC-OFF", DateTime.Now.AddHours(-2));
            clsDB lcDB = RestDb.Open();

            Assert.Equal("", clsRESTCommand.DevicePowerOff(ref lcDB, lsComputerId, csUser, csIP, RestDb.MapPath()));
            Assert.Equal(0, RestDb.Count("SELECT COUNT(*) FROM [pe_TaskReboot] WHERE [ComputerId]=@p0", lsComputerId));
        }

        [Fact]
        public void DevicePatchInstallQueuesInstallAndRescan()
        {
            string lsClientId = RestDb.AddClient("patch " + Guid.NewGuid());
            string lsComputerId = RestDb.AddComputer(lsClientId, "PC-PATCH", DateTime.Now);
            clsDB lcDB = RestDb.Open();

            // The command writes two pe_TaskPatch rows and returns the id of one of them.
            string lsTaskId = clsRESTCommand.DevicePatchInstall(ref lcDB, lsComputerId, csUser, csIP, RestDb.MapPath());

            DataTable loTasks = RestDb.Table("SELECT * FROM [pe_TaskPatch] WHERE [ComputerId]=@p0", lsComputerId);
            Assert.Equal(2, loTasks.Rows.Count);
            // DataTable.Select filters in memory. The returned id must carry the install type, and
            // exactly one row must carry the second type.
            Assert.Equal("6c6b7d55-70b5-43bd-949b-04fb4cca8097", loTasks.Select("Id='" + lsTaskId + "'")[0]["Type"].ToString());
            Assert.Single(loTasks.Select("Type='c79eb122-e617-4d1c-9b88-9e45f7ee2206'"));
        }

        [Fact]
        public void DeviceAddRefusesADuplicateNameAndDeviceRemoveDeletesTheDevice()
        {
            string lsClientId = RestDb.AddClient("devices " + Guid.NewGuid());
            clsDB lcDB = RestDb.Open();
            string lsMapPath = RestDb.MapPath();
            string lsUUID = Guid.NewGuid().ToString();

            // Empty strings are passed for the unused optional arguments; only the name and UUID
            // are checked afterwards.
            string lsComputerId = clsRESTCommand.DeviceAdd(ref lcDB, lsClientId, "new pc", "", lsUUID, "", csUser, csIP, lsMapPath);

            DataTable loComputer = RestDb.Table("SELECT * FROM [trc_Computer] WHERE [Id]=@p0", lsComputerId);
            // The test expects the name stored upper-cased with its space removed, so "new pc"
            // becomes "NEWPC".
            Assert.Equal("NEWPC", loComputer.Rows[0]["Name"].ToString());
            Assert.Equal(1, RestDb.Count("SELECT COUNT(*) FROM [trc_ComputerMeta] WHERE [ComputerId]=@p0 AND [Name]='UUID' AND [Value]=@p1", lsComputerId, lsUUID));
            // Passing the already normalised name for the same client returns "error" instead of
            // an id, so the duplicate check sees the stored form.
            Assert.Equal("error", clsRESTCommand.DeviceAdd(ref lcDB, lsClientId, "NEWPC", "", "", "", csUser, csIP, lsMapPath));

            // DeviceRemove answers "ok" when the device existed. The second call answers "error"
            // because the id is gone by then.
            Assert.Equal("ok", clsRESTCommand.DeviceRemove(ref lcDB, lsComputerId, csUser, csIP, lsMapPath));
            Assert.Equal(0, RestDb.Count("SELECT COUNT(*) FROM [trc_Computer] WHERE [Id]=@p0", lsComputerId));
            Assert.Equal("error", clsRESTCommand.DeviceRemove(ref lcDB, lsComputerId, csUser, csIP, lsMapPath));
        }

        [Fact]
        public void TaskAddSchedulesForTheDeviceAndTaskDeleteRemovesIt()
        {
            string lsClientId = RestDb.AddClient("tasks " + Guid.NewGuid());
            string lsComputerId = RestDb.AddComputer(lsClientId, "PC-TASK", DateTime.Now);
            clsDB lcDB = RestDb.Open();
            string lsMapPath = RestDb.MapPath();
            // Fixed start and end values let the stored ScheduleStart and EOLDate be compared
            // exactly.
            DateTime ldStart = new DateTime(2030, 5, 1, 8, 30, 0);

            // The call passes "now" and a separate DateTime argument, but the asserts cover only
            // the name, start, end and target.
            string lsTaskId = clsRESTCommand.TaskAdd(ref lcDB, lsClientId, lsComputerId, "reboot", "nightly reboot", "now", Convert.ToDateTime("2000-01-01T00:00:00"), ldStart, new DateTime(2031, 1, 1), csUser, csIP, lsMapPath);

            DataTable loTask = RestDb.Table("SELECT * FROM [pe_ScheduledTask] WHERE [Id]=@p0", lsTaskId);
            Assert.Equal("nightly reboot", loTask.Rows[0]["TaskName"].ToString());
            Assert.Equal(ldStart, Convert.ToDateTime(loTask.Rows[0]["ScheduleStart"]));
            Assert.Equal(new DateTime(2031, 1, 1), Convert.ToDateTime(loTask.Rows[0]["EOLDate"]));
            // The device is linked through a pe_ScheduledTaskTarget row, not through a column on
            // the task itself.
            Assert.Equal(lsComputerId, RestDb.Table("SELECT * FROM [pe_ScheduledTaskTarget] WHERE [ScheduledTaskId]=@p0", lsTaskId).Rows[0]["TargetId"].ToString());

            // TaskDelete finds the task by client and task name rather than by id. It must remove
            // the target row as well as the task.
            Assert.Equal("ok", clsRESTCommand.TaskDelete(ref lcDB, lsClientId, "nightly reboot", csUser, csIP, lsMapPath));
            Assert.Equal(0, RestDb.Count("SELECT COUNT(*) FROM [pe_ScheduledTask] WHERE [Id]=@p0", lsTaskId));
            Assert.Equal(0, RestDb.Count("SELECT COUNT(*) FROM [pe_ScheduledTaskTarget] WHERE [ScheduledTaskId]=@p0", lsTaskId));
        }

        [Fact]
        public void InstallSoftwareQueuesAnInstallTask()
        {
            string lsClientId = RestDb.AddClient("install " + Guid.NewGuid());
            string lsComputerId = RestDb.AddComputer(lsClientId, "PC-INST", DateTime.Now);
            string lsDeployId = Guid.NewGuid().ToString();
            clsDB lcDB = RestDb.Open();

            // Returns the id of the new pe_TaskInstallUninstallRepair row.
            string lsTaskId = clsRESTCommand.InstallSoftware(ref lcDB, lsComputerId, lsDeployId, csUser, csIP, RestDb.MapPath());

            DataTable loTask = RestDb.Table("SELECT * FROM [pe_TaskInstallUninstallRepair] WHERE [Id]=@p0", lsTaskId);
            Assert.Equal(lsDeployId, loTask.Rows[0]["DeployId"].ToString());
            // Both sides are lower-cased, so the check does not depend on the case in which the
            // GUID column is read back.
            Assert.Equal("4b7efac2-8a0a-439e-b3df-13f671c63236", loTask.Rows[0]["Type"].ToString().ToLower());
            // Queuing the install also sets the device's jobrequest meta, as DevicePowerOff does.
            Assert.Equal(1, RestDb.Count("SELECT COUNT(*) FROM [trc_ComputerMeta] WHERE [ComputerId]=@p0 AND [Name]='jobrequest'", lsComputerId));
        }

        [Fact]
        public void CreateManualSoftwareBuildsTheCatalogueChainAndReusesTheManufacturer()
        {
            string lsClientId = RestDb.AddClient("library " + Guid.NewGuid());
            // A unique manufacturer name keeps the manufacturer count below free of rows from
            // other tests.
            string lsManufacturer = "Maker " + Guid.NewGuid().ToString("N");
            clsDB lcDB = RestDb.Open();

            // Returns the DeployID at the end of a chain that runs from deploy XML to release,
            // package, software and manufacturer. The join below walks that chain back.
            string lsDeployId = clsRESTCommand.CreateManualSoftware(ref lcDB, lsClientId, lsManufacturer, "Tool", "1.0", "", "", csUser, csIP, RestDb.MapPath());
            // A second version of the same product under the same manufacturer.
            clsRESTCommand.CreateManualSoftware(ref lcDB, lsClientId, lsManufacturer, "Tool", "2.0", "", "", csUser, csIP, RestDb.MapPath());

            DataTable loChain = RestDb.Table("SELECT [ManufacturerTitle], [Product], [Version] FROM [pe_DeployXML] JOIN [pe_Release] ON [pe_Release].[ReleaseID]=[pe_DeployXML].[ReleaseID] JOIN [pe_Package] ON [pe_Package].[PackageID]=[pe_Release].[PackageID] JOIN [pe_Software] ON [pe_Software].[SoftwareID]=[pe_Package].[SoftwareID] JOIN [pe_Manufacturer] ON [pe_Manufacturer].[ManufacturerID]=[pe_Software].[ManufacturerID] WHERE [DeployID]=@p0", lsDeployId);
            Assert.Equal(lsManufacturer, loChain.Rows[0]["ManufacturerTitle"].ToString());
            Assert.Equal("1.0", loChain.Rows[0]["Version"].ToString());
            // One manufacturer row after two calls shows it is reused. Two pe_Software rows for
            // the client show that software rows are not shared between versions.
            Assert.Equal(1, RestDb.Count("SELECT COUNT(*) FROM [pe_Manufacturer] WHERE [ManufacturerTitle]=@p0", lsManufacturer));
            Assert.Equal(2, RestDb.Count("SELECT COUNT(*) FROM [pe_Software] WHERE [client_id]=@p0", lsClientId));
        }

        [Fact]
        public void ProfilesAndSoftwareListsAreAddedLinkedAndUnlinked()
        {
            string lsClientId = RestDb.AddClient("profiles " + Guid.NewGuid());
            clsDB lcDB = RestDb.Open();
            string lsMapPath = RestDb.MapPath();

            string lsProfileId = clsRESTCommand.ProfileAdd(ref lcDB, lsClientId, "Office", "office pcs", "", "", csUser, csIP, lsMapPath);
            // The same client and profile name again yields "error", even though the description
            // differs.
            Assert.Equal("error", clsRESTCommand.ProfileAdd(ref lcDB, lsClientId, "Office", "changed", "", "", csUser, csIP, lsMapPath));
            // With empty OS arguments the profile gets a fixed osbase_id, which is compared
            // lower-cased.
            Assert.Equal("e582c236-52a2-4122-bff1-05af930b502c", RestDb.Table("SELECT * FROM [pe_Profile] WHERE [profile_id]=@p0", lsProfileId).Rows[0]["osbase_id"].ToString().ToLower());

            string lsListId = clsRESTCommand.SoftwareListAdd(ref lcDB, lsClientId, "Basics", "", "", csUser, csIP, lsMapPath);
            // Linking the same list to the same profile twice must still leave a single relation
            // row.
            clsRESTCommand.SoftwareListLink(ref lcDB, lsListId, lsProfileId, csUser, csIP, lsMapPath);
            clsRESTCommand.SoftwareListLink(ref lcDB, lsListId, lsProfileId, csUser, csIP, lsMapPath);
            Assert.Equal(1, RestDb.Count("SELECT COUNT(*) FROM [pe_SoftwareGroupRelation] WHERE [softwaregroup_id]=@p0 AND [profile_id]=@p1", lsListId, lsProfileId));

            // Unlink returns an empty string and removes every relation row of the list.
            Assert.Equal("", clsRESTCommand.SoftwareListUnlink(ref lcDB, lsListId, lsProfileId, csUser, csIP, lsMapPath));
            Assert.Equal(0, RestDb.Count("SELECT COUNT(*) FROM [pe_SoftwareGroupRelation] WHERE [softwaregroup_id]=@p0", lsListId));
            // ProfileRemove answers with the removed profile's id.
            Assert.Equal(lsProfileId, clsRESTCommand.ProfileRemove(ref lcDB, lsProfileId, csUser, csIP, lsMapPath));
            Assert.Equal(0, RestDb.Count("SELECT COUNT(*) FROM [pe_Profile] WHERE [profile_id]=@p0", lsProfileId));
        }

        [Fact]
        public void ClientAddCreatesTheTenantAndClientRemoveDeletesIt()
        {
            clsDB lcDB = RestDb.Open();
            string lsMapPath = RestDb.MapPath();
            string lsName = "tenant " + Guid.NewGuid();

            // An empty first argument makes the command create a new client id. Here the map path
            // comes before user and IP, unlike in the other commands.
            string lsClientId = clsRESTCommand.ClientAdd(ref lcDB, "", lsName, "https://portal.test", "", lsMapPath, csUser, csIP);

            Assert.Equal(1, RestDb.Count("SELECT COUNT(*) FROM [cus_Clients] WHERE [client_id]=@p0 AND [sName]=@p1", lsClientId, lsName));
            // Each new client is expected to get three ele_CodeDB rows.
            Assert.Equal(3, RestDb.Count("SELECT COUNT(*) FROM [ele_CodeDB] WHERE [client_id]=@p0", lsClientId));
            Assert.Equal("https://portal.test", RestDb.Table("SELECT * FROM [cus_pe_General] WHERE [client_id]=@p0 AND [sName]='deliveriesserver'", lsClientId).Rows[0]["sValue"].ToString());
            // The client's package folder tree is checked through the linked data-root name.
            Assert.True(Directory.Exists(Path.Combine(lsMapPath, "CluebizData", "clients", lsClientId, "pesetup", "packages")));
            // A second client with the same name returns an empty string instead of an id.
            Assert.Equal("", clsRESTCommand.ClientAdd(ref lcDB, "", lsName, "", "", lsMapPath, csUser, csIP));

            // A device is added so that ClientRemove must also delete the client's trc_Computer
            // rows.
            RestDb.AddComputer(lsClientId, "PC-TENANT", DateTime.Now);

            Assert.True(clsRESTCommand.ClientRemove(ref lcDB, lsClientId, lsMapPath, csUser, csIP));
            Assert.Equal(0, RestDb.Count("SELECT COUNT(*) FROM [cus_Clients] WHERE [client_id]=@p0", lsClientId));
            Assert.Equal(0, RestDb.Count("SELECT COUNT(*) FROM [trc_Computer] WHERE [ClientId]=@p0", lsClientId));
            Assert.Equal(0, RestDb.Count("SELECT COUNT(*) FROM [ele_CodeDB] WHERE [client_id]=@p0", lsClientId));
            // the folder ClientAdd made under CluebizData is the one ClientRemove deletes under FentatiaData
            Assert.False(Directory.Exists(Path.Combine(lsMapPath, "CluebizData", "clients", lsClientId)));
        }

        [Fact]
        public void TicketAddOrModifyNumbersNewTicketsAndUpdatesExistingOnes()
        {
            // The client is fresh, so ticket numbering starts at 1.
            string lsClientId = RestDb.AddClient("tickets " + Guid.NewGuid());
            clsDB lcDB = RestDb.Open();
            string lsMapPath = RestDb.MapPath();
            string lsDeployId = Guid.NewGuid().ToString();

            // An empty ticket id creates a ticket. Passing the deploy id makes the ticket target a
            // library entry. The test expects status 0 to be stored as 10 and priority 2 to be
            // kept.
            string lsTicketId = clsRESTCommand.TicketAddOrModify(ref lcDB, lsClientId, "", csUser, csIP, "uat", "", lsDeployId, "", "anna@example.com", "", "REF-1", "", "", "", "", "", "", "first text", 2, 0, lsMapPath);

            DataTable loTicket = RestDb.Table("SELECT * FROM [tic_Ticket] WHERE [Id]=@p0", lsTicketId);
            Assert.Equal(1L, Convert.ToInt64(loTicket.Rows[0]["TicketNumber"]));
            Assert.Equal(10, Convert.ToInt32(loTicket.Rows[0]["Status"]));
            Assert.Equal("library", loTicket.Rows[0]["TargetType"].ToString());
            Assert.Equal(lsDeployId, loTicket.Rows[0]["TargetValue"].ToString());
            // The ticket text is also written as the first tic_Log entry.
            Assert.Equal("first text", RestDb.Table("SELECT * FROM [tic_Log] WHERE [TicketId]=@p0", lsTicketId).Rows[0]["sComment"].ToString());

            // Passing the existing id updates the ticket in place. An empty category and priority
            // -1 keep the stored "uat" and 2. Description, phone, reference number and status 40
            // are replaced.
            clsRESTCommand.TicketAddOrModify(ref lcDB, lsClientId, lsTicketId, csUser, csIP, "", "", "", "", "anna@example.com", "0791234567", "REF-2", "", "", "", "", "", "", "changed text", -1, 40, lsMapPath);

            loTicket = RestDb.Table("SELECT * FROM [tic_Ticket] WHERE [Id]=@p0", lsTicketId);
            Assert.Equal("changed text", loTicket.Rows[0]["Description"].ToString());
            Assert.Equal(40, Convert.ToInt32(loTicket.Rows[0]["Status"]));
            Assert.Equal(2, Convert.ToInt32(loTicket.Rows[0]["Priority"]));
            Assert.Equal("uat", loTicket.Rows[0]["CategoryType"].ToString());
            Assert.Equal("0791234567", loTicket.Rows[0]["Phone"].ToString());
            Assert.Equal("REF-2", RestDb.Table("SELECT * FROM [tic_TicketMeta] WHERE [TicketId]=@p0 AND [sName]='referencenumber'", lsTicketId).Rows[0]["sValue"].ToString());
            // The update is expected to add no second tic_Log row.
            Assert.Equal(1, RestDb.Count("SELECT COUNT(*) FROM [tic_Log] WHERE [TicketId]=@p0", lsTicketId));

            // A second new ticket for the same client gets the next number, 2.
            string lsSecondId = clsRESTCommand.TicketAddOrModify(ref lcDB, lsClientId, "", csUser, csIP, "sat", "", lsDeployId, "", "", "", "", "", "", "", "", "", "", "second", 1, 0, lsMapPath);
            Assert.Equal(2L, Convert.ToInt64(RestDb.Table("SELECT * FROM [tic_Ticket] WHERE [Id]=@p0", lsSecondId).Rows[0]["TicketNumber"]));
        }

        [Fact]
        public void OrderAddRefusesADuplicateAndOrderSetDetailStoresACustomField()
        {
            string lsClientId = RestDb.AddClient("orders " + Guid.NewGuid());
            // OrderAdd needs at least one order status. The status table is not per client, so one
            // is seeded only when the table is empty.
            if (RestDb.Count("SELECT COUNT(*) FROM [obk_CodeOrderStatus]") == 0)
                RestDb.Exec("INSERT INTO [obk_CodeOrderStatus] ([orderstatus_id], [iOrder]) VALUES (@p0, 5)", Guid.NewGuid().ToString());
            // The status with the lowest iOrder is the one a new order is expected to get.
            string lsFirstStatus = RestDb.Table("SELECT * FROM [obk_CodeOrderStatus] ORDER BY [iOrder] ASC").Rows[0]["orderstatus_id"].ToString();
            string lsFieldId = Guid.NewGuid().ToString();
            // A text custom field on orders for this client, which OrderSetDetail writes to below.
            RestDb.Exec("INSERT INTO [cus_CustomField] ([customfield_id], [client_id], [sName], [sType], [sSource]) VALUES (@p0, @p1, 'Cost centre', 'text', 'order')", lsFieldId, lsClientId);
            clsDB lcDB = RestDb.Open();
            string lsMapPath = RestDb.MapPath();

            // Returns the new order_id, and one obk_Log row is expected for it.
            string lsOrderId = clsRESTCommand.OrderAdd(ref lcDB, lsClientId, "Mojang", "Minecraft", "3.7", csUser, csIP, lsMapPath);

            DataTable loOrder = RestDb.Table("SELECT * FROM [obk_SyncOrders] WHERE [order_id]=@p0", lsOrderId);
            Assert.Equal("Minecraft", loOrder.Rows[0]["sProductName"].ToString());
            Assert.Equal(lsFirstStatus, loOrder.Rows[0]["orderstatus_id"].ToString());
            Assert.Equal(1, RestDb.Count("SELECT COUNT(*) FROM [obk_Log] WHERE [order_id]=@p0", lsOrderId));
            // The same manufacturer, product and version for the client yields an empty string
            // instead of a second order.
            Assert.Equal("", clsRESTCommand.OrderAdd(ref lcDB, lsClientId, "Mojang", "Minecraft", "3.7", csUser, csIP, lsMapPath));

            clsRESTCommand.OrderSetDetail(ref lcDB, lsOrderId, lsFieldId, "4711", csUser, csIP, "/fragments2", lsMapPath);
            // Setting the same field again updates the one content row rather than adding another,
            // so 4712 replaces 4711.
            clsRESTCommand.OrderSetDetail(ref lcDB, lsOrderId, lsFieldId, "4712", csUser, csIP, "/fragments2", lsMapPath);
            // This fixed id is not a cus_CustomField row. Its value is expected in the order's
            // sAppOwnerMail column, and the content table still holds one row.
            clsRESTCommand.OrderSetDetail(ref lcDB, lsOrderId, "11111111-0000-0000-0000-000000000030", "owner@example.com", csUser, csIP, "/fragments2", lsMapPath);

            DataTable loContent = RestDb.Table("SELECT * FROM [obk_CustomFieldContent] WHERE [order_id]=@p0", lsOrderId);
            Assert.Single(loContent.Rows);
            Assert.Equal("4712", loContent.Rows[0]["sValue"].ToString());
            Assert.Equal("owner@example.com", RestDb.Table("SELECT * FROM [obk_SyncOrders] WHERE [order_id]=@p0", lsOrderId).Rows[0]["sAppOwnerMail"].ToString());
        }

        [Fact]
        public void OrderSetStatusStoresTheStatusAndMailsTheGeneralAddress()
        {
            // The using block disposes the local SMTP server after the asserts. Its port is what
            // the client's smtpport meta points at.
            using (SmtpServer.LocalSmtpServer loSmtp = new SmtpServer.LocalSmtpServer())
            {
                string lsClientId = RestDb.AddClient("status " + Guid.NewGuid());
                RestDb.SetMeta("obk_Clients_Meta", lsClientId, "SMTPServer", "127.0.0.1");
                RestDb.SetMeta("obk_Clients_Meta", lsClientId, "smtpport", loSmtp.Port.ToString());
                RestDb.SetMeta("obk_Clients_Meta", lsClientId, "smtpssl", "no");
                // The general address is both sender and recipient of the status mail.
                RestDb.SetMeta("obk_Clients_Meta", lsClientId, "SMTPGeneralEMail", "orders@example.com");
                string lsOrderId = Guid.NewGuid().ToString();
                string lsStatusId = Guid.NewGuid().ToString();
                // a workflow event on the new status, for an order whose events are not mailed here
                RestDb.SetMeta("obk_Clients_Meta", lsClientId, "meta1", "team@example.com");
                RestDb.SetMeta("obk_Clients_Meta", lsClientId, "metv1", lsStatusId);
                RestDb.Exec("INSERT INTO [obk_CustomFieldContent] ([table_id], [order_id], [customfield_id], [sValue]) VALUES (@p0, @p1, '88888888-0000-0000-0000-000000009510', 'customer')", Guid.NewGuid().ToString(), lsOrderId);
                RestDb.Exec("INSERT INTO [obk_SyncOrders] ([order_id], [client_id], [sManufacturer], [sProductName], [sVersion], [iDeleted]) VALUES (@p0, @p1, 'Mojang', 'Minecraft', '3.7', 0)", lsOrderId, lsClientId);
                string lsMapPath = RestDb.MapPath();
                Directory.CreateDirectory(Path.Combine(lsMapPath, "content"));
                // The mail wrapper is read from content/mail_template.html under the map path. Its
                // %CONTENT% slot receives the body, and the HTML assert below checks for that
                // wrapper.
                File.WriteAllText(Path.Combine(lsMapPath, "content", "mail_template.html"), "<html><body>%CONTENT%</body></html>");
                clsDB lcDB = RestDb.Open();

                // Stores the new status on the order and sends the status mail through the
                // client's SMTP settings.
                clsRESTCommand.OrderSetStatus(ref lcDB, lsClientId, lsStatusId, lsOrderId, csUser, csIP, "/fragments2", lsMapPath);

                Assert.Equal(lsStatusId, RestDb.Table("SELECT * FROM [obk_SyncOrders] WHERE [order_id]=@p0", lsOrderId).Rows[0]["orderstatus_id"].ToString());
                // Single() fails if any further mail, such as one to the workflow address, was
                // sent.
                SmtpServer.ReceivedMail loMail = loSmtp.Mails.Single();
                Assert.Equal("orders@example.com", loMail.From);
                Assert.Equal(new[] { "orders@example.com" }, loMail.To.ToArray());
                Assert.Contains("<html><body>", loMail.Data);
                // The send is audited in log_Main, with "sendmail" and the recipient address in
                // the message.
                Assert.Equal(1, RestDb.Count("SELECT COUNT(*) FROM [log_Main] WHERE [ClientId]=@p0 AND [Message] LIKE '%sendmail%orders@example.com%'", lsClientId));
            }
        }

        [Fact]
        public void PrepareMailContentFillsTheClientTemplate()
        {
            // The client name is fixed here because it appears in the expected message through
            // %customer%.
            string lsClientId = RestDb.AddClient("Acme");
            string lsOrderId = Guid.NewGuid().ToString();
            RestDb.Exec("INSERT INTO [obk_SyncOrders] ([order_id], [client_id], [sManufacturer], [sProductName], [sVersion], [sAppOwnerMail], [iDeleted]) VALUES (@p0, @p1, 'Mojang', 'Minecraft', '3.7', 'anna.muster@example.com', 0)", lsOrderId, lsClientId);
            // The deliveries server setting is the base of the order link that replaces
            // %orderdescription%.
            RestDb.SetMeta("cus_pe_General", lsClientId, "deliveriesserver", "https://portal.test");
            string lsFieldId = Guid.NewGuid().ToString();
            RestDb.Exec("INSERT INTO [cus_CustomField] ([customfield_id], [client_id], [sName], [sType], [sSource]) VALUES (@p0, @p1, 'Review', 'text', 'order')", lsFieldId, lsClientId);
            RestDb.Exec("INSERT INTO [obk_CustomFieldContent] ([table_id], [order_id], [customfield_id], [sValue]) VALUES (@p0, @p1, @p2, 'yes')", Guid.NewGuid().ToString(), lsOrderId, lsFieldId);
            // condition c1: the review field equals "yes"; condition c2: it equals "no"
            foreach (string[] loCondition in new[] { new[] { "c1", "yes" }, new[] { "c2", "no" } })
            {
                // Each condition gets a title key plus base id, field id, operator and value keys,
                // all suffixed with the condition name and "x". With "eq", c1 holds for the stored
                // "yes" and c2 does not.
                RestDb.SetMeta("obk_Clients_Meta", lsClientId, "condmtitle" + loCondition[0], "review " + loCondition[1]);
                RestDb.SetMeta("obk_Clients_Meta", lsClientId, "condsbaseid" + loCondition[0] + "x", loCondition[0]);
                RestDb.SetMeta("obk_Clients_Meta", lsClientId, "condsfieldid" + loCondition[0] + "x", lsFieldId);
                RestDb.SetMeta("obk_Clients_Meta", lsClientId, "condsfieldcond" + loCondition[0] + "x", "eq");
                RestDb.SetMeta("obk_Clients_Meta", lsClientId, "condsfieldvalu" + loCondition[0] + "x", loCondition[1]);
            }
            // The maitmt/maitmv pair named "sig" gives %sig% its text.
            RestDb.SetMeta("obk_Clients_Meta", lsClientId, "maitmtsig", "Signature");
            RestDb.SetMeta("obk_Clients_Meta", lsClientId, "maitmvsig", "Your packaging team");
            string lsMapPath = RestDb.MapPath();
            // Templates are read from the client's mailtemplate folder under the real data root,
            // under the mail kind's name with the suffixes _content.txt and _subject.txt.
            string lsTemplates = Path.Combine(lsMapPath, "FentatiaData", "clients", lsClientId, "mailtemplate");
            Directory.CreateDirectory(lsTemplates);
            // Besides the named placeholders, the field's own id works as a placeholder for its
            // content, and %ifc1%…%endif% blocks are kept or dropped by their condition.
            File.WriteAllText(Path.Combine(lsTemplates, "checklist_content.txt"), "%dynamicgreetingfriendly%, please fill in the checklist for %objecttitle% (%customer%): %orderdescription%%ifc1% Review requested.%endif%%ifc2% No review.%endif% Field: %" + lsFieldId + "%. %sig%");
            File.WriteAllText(Path.Combine(lsTemplates, "checklist_subject.txt"), "Checklist %objecttitle%");
            DataTable loFields = RestDb.Table("SELECT * FROM [cus_CustomField] WHERE [client_id]=@p0", lsClientId);
            // The custom fields and their content are passed in as tables, so the method uses
            // these rows for field values.
            DataTable loContent = RestDb.Table("SELECT * FROM [obk_CustomFieldContent] WHERE [order_id]=@p0", lsOrderId);
            string lsTo = "", lsBcc = "", lsSubject = "", lsMessage = "", lsFirst = "", lsLast = "", lsGender = "";

            // The method takes a connection string rather than a clsDB and returns every result
            // through the ref strings. The recipient comes from the order's sAppOwnerMail.
            clsRESTCommand.PrepareMailContent(lsClientId, "checklist", lsOrderId, RestDb.ConnectionString, ref lsTo, ref lsBcc, ref lsSubject, ref lsMessage, ref lsFirst, ref lsLast, ref lsGender, loFields, loContent, "english", "/fragments2", lsMapPath);

            string lsLink = "https://portal.test/shop/orderdescription?order_id=" + lsOrderId;
            Assert.Equal("anna.muster@example.com", lsTo);
            // %objecttitle% expands to manufacturer, product and version joined by spaces.
            Assert.Equal("Checklist Mojang Minecraft 3.7", lsSubject);
            // Trace of the expected text: the greeting is built from the owner address, and
            // %orderdescription% becomes an anchor with the link as both href and text. Only the
            // c1 block survives because the field holds "yes". The field placeholder becomes
            // "yes", and %sig% becomes the signature value.
            Assert.Equal("Hallo Anna, please fill in the checklist for Mojang Minecraft 3.7 (Acme): <a href='" + lsLink + "'>" + lsLink + "</a> Review requested. Field: yes. Your packaging team", lsMessage);
        }

        [Fact]
        public void SysLogWritesTheAuditLineAndMailsItThroughTheClientsSmtpServer()
        {
            using (SmtpServer.LocalSmtpServer loSmtp = new SmtpServer.LocalSmtpServer())
            {
                string lsClientId = RestDb.AddClient("audit " + Guid.NewGuid());
                // The device name is expected both in the log message and in the mail subject.
                string lsComputerId = RestDb.AddComputer(lsClientId, "PC-AUDIT", DateTime.Now);
                RestDb.SetMeta("obk_Clients_Meta", lsClientId, "SMTPServer", "127.0.0.1");
                RestDb.SetMeta("obk_Clients_Meta", lsClientId, "smtpport", loSmtp.Port.ToString());
                RestDb.SetMeta("obk_Clients_Meta", lsClientId, "smtpssl", "no");
                RestDb.SetMeta("obk_Clients_Meta", lsClientId, "SMTPGeneralEMail", "portal@example.com");
                string lsTargetId = Guid.NewGuid().ToString();
                RestDb.Exec("INSERT INTO [log_target] ([Id], [TargetValue]) VALUES (@p0, 'ops@example.com')", lsTargetId);
                // This client's log rule sends log messages matching the '%unbreak%' pattern to
                // the address stored on the log target.
                RestDb.Exec("INSERT INTO [log_rule] ([Id], [ClientId], [LogTarget], [MessagePattern]) VALUES (@p0, @p1, @p2, '%unbreak%')", Guid.NewGuid().ToString(), lsClientId, lsTargetId);
                clsDB lcDB = RestDb.Open();
                string lsMapPath = RestDb.MapPath();

                clsRESTCommand.DeviceUnbreak(ref lcDB, lsComputerId, csUser, csIP, lsMapPath);

                DataTable loLog = RestDb.Table("SELECT * FROM [log_Main] WHERE [ClientId]=@p0", lsClientId);
                // The unbreak writes one log line whose message is JSON holding the action and the
                // computer name.
                Assert.Single(loLog.Rows);
                Assert.Contains("\"action\":\"unbreak\"", loLog.Rows[0]["Message"].ToString());
                Assert.Contains("\"computername\":\"PC-AUDIT\"", loLog.Rows[0]["Message"].ToString());
                // The caller IP is kept as a log_MainMeta row of that line, not inside the
                // message.
                Assert.Equal(1, RestDb.Count("SELECT COUNT(*) FROM [log_MainMeta] WHERE [LogId]=@p0 AND [Name]='IPAddress' AND [Value]=@p1", loLog.Rows[0]["Id"].ToString(), csIP));

                SmtpServer.ReceivedMail loMail = loSmtp.Mails.Single();
                Assert.Equal("portal@example.com", loMail.From);
                Assert.Equal(new[] { "ops@example.com" }, loMail.To.ToArray());
                // The subject is checked in the raw mail data; it combines the computer name and
                // the device action.
                Assert.Contains("Subject: Aktion PC-AUDIT: deviceaction unbreak", loMail.Data);

                // the rule has mailed this log line: a second action mails only the new line
                clsRESTCommand.DeviceUnbreak(ref lcDB, lsComputerId, csUser, csIP, lsMapPath);
                Assert.Equal(2, loSmtp.Mails.Count);
            }
        }
    }
}
