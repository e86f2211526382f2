/*
 * Runs the core classes against the SQL Server that Db.ConnectionString names and checks the rows
 * they leave behind. Each test makes its own GUIDs for ids, packages, users and clients, so rows
 * from earlier runs or other tests in the same tables do not change its results. The tests cover
 * row updates through clsDB, claiming and resetting jobs through clsFileAction, role lookup
 * through clsNextPermission and saving and loading steps through clsStatus. Setup rows go in
 * through the Db helper with parameters, and results are read back either through the class under
 * test or through Db.Query.
 */
using System;
using System.Data;
using System.Linq;
using elements;
using Xunit;

namespace Tests
{
    /// <summary>The database jobs of the core classes, on the SQL Server stand-in (BACKEND_TEST_DB).</summary>
    public class DatabaseTests
    {
        [Fact]
        public void ModifyRowUpdatesTheRowItReadInsteadOfAddingASecond()
        {
            string id = Guid.NewGuid().ToString(), computer = Guid.NewGuid().ToString();
            // clsDB gets an empty constructor argument, and the connection string is set
            // afterwards. Setting Connected to true opens the connection, and the assert checks
            // that this worked.
            var db = new clsDB("") { ConnectionString = Db.ConnectionString, TimeOut = 1800 };
            db.Connected = true;
            Assert.True(db.Connected);
            // The values are concatenated into the SQL, which only works here because they are
            // GUIDs made above. TimeWritten is given as an ISO text date.
            db.ExecuteCommand("INSERT INTO [trc_ComputerMeta] ([Id], [ComputerId], [Name], [Value], [TimeWritten]) VALUES ('" + id + "','" + computer + "','UUID','old','2024-01-02T03:04:05')");
            DataTable read = db.GetDataTable("SELECT * FROM [trc_ComputerMeta] WHERE [ComputerId]='" + computer + "'");
            Assert.Single(read.Rows);
            read.Rows[0]["Value"] = "new";
            // ModifyRow is expected to update the row it read: afterwards there is still one row
            // for this computer, with Value changed and Id and TimeWritten unchanged.
            db.ModifyRow(read.Rows[0], "trc_ComputerMeta");
            DataTable after = db.GetDataTable("SELECT * FROM [trc_ComputerMeta] WHERE [ComputerId]='" + computer + "'");
            // The connection is closed before the asserts, so a failing assert does not leave it
            // open.
            db.Connected = false;
            Assert.Single(after.Rows);
            Assert.Equal("new", after.Rows[0]["Value"]);
            // Id comes back as a Guid and TimeWritten as a DateTime, so the round trip keeps both
            // column types.
            Assert.Equal(new Guid(id), after.Rows[0]["Id"]);
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), after.Rows[0]["TimeWritten"]);
        }

        [Fact]
        public void FileActionQueueHandsACreatedJobOutOnceAndResetsItWhenStuck()
        {
            Guid package = Guid.NewGuid();
            // The package first gets an ele_SyncElements row, with its id as sIdentifier and type
            // msi; after that a Publish job with priority 1000 is created for it.
            Db.Insert("ele_SyncElements", "sIdentifier", package, "sType", "msi");
            clsFileAction.Create(Db.ConnectionString, package, clsFileAction.ActionType.Publish, 1000, "test");
            // Two claims run back to back. The first is expected to return this job, and the
            // second must not hand it out again, but it may return a job left in the shared table
            // by another test.
            clsFileAction first = clsFileAction.GetHighestPrioTask(Db.ConnectionString, true);
            clsFileAction second = clsFileAction.GetHighestPrioTask(Db.ConnectionString, true);
            Assert.NotNull(first);
            Assert.Equal(package, first.PackageId);
            Assert.Equal(clsFileAction.ActionType.Publish, first.Type);
            Assert.Equal(1000, first.Priority);
            Assert.True(second == null || second.PackageId != package);
            DataTable rows = Db.Query("SELECT [sStatus] FROM [ele_SyncElements_Action] WHERE [package_id]=@p0", package);
            // Assert.Single also returns the one row, and the claimed job is expected to be marked
            // running.
            Assert.Equal("running", Assert.Single(rows.Rows.Cast<DataRow>())["sStatus"]);
            // a job claimed over 300 minutes ago goes back to todo
            Db.Run("UPDATE [ele_SyncElements_Action] SET [dStart]=DATEADD(mi,-301,[dStart]) WHERE [package_id]=@p0", package);
            clsFileAction.RescheduleStupidTasks(Db.ConnectionString);
            Assert.Equal("todo", Db.Query("SELECT [sStatus] FROM [ele_SyncElements_Action] WHERE [package_id]=@p0", package).Rows[0]["sStatus"]);
        }

        [Fact]
        public void GetRolesFromDBReadsTheUsersRolesForTheClient()
        {
            Guid user = Guid.NewGuid(), client = Guid.NewGuid(), role = Guid.NewGuid(), shop = Guid.NewGuid(), deliveries = Guid.NewGuid(), robot = Guid.NewGuid();
            // The user has one relation to the client that fills all four role columns.
            Db.Insert("cus_ClientsRelation", "id", Guid.NewGuid(), "user_id", user, "client_id", client, "role_id", role,
                "shoprole_id", shop, "deliveriesrole_id", deliveries, "tracesrole_id", robot);
            // Another user's relation to the same client must not change the roles read for the
            // first user.
            Db.Insert("cus_ClientsRelation", "id", Guid.NewGuid(), "user_id", Guid.NewGuid(), "client_id", client, "role_id", Guid.NewGuid());
            string general = "", shopRole = "", deliveriesRole = "", robotRole = "";
            // The roles come back through the four ref strings as GUID text; the fourth argument
            // is passed as an empty string.
            clsNextPermission.GetRolesFromDB(Db.ConnectionString, user.ToString(), client.ToString(), "", ref general, ref shopRole, ref deliveriesRole, ref robotRole);
            Assert.Equal(role.ToString(), general);
            Assert.Equal(shop.ToString(), shopRole);
            Assert.Equal(deliveries.ToString(), deliveriesRole);
            Assert.Equal(robot.ToString(), robotRole);
        }

        [Fact]
        public void GetRolesFromDBTakesTheFixedRoleOfAnyClientAsGeneralRole()
        {
            // The user has an ordinary role at the requested client and the fixed role at another
            // client. The fixed role is expected to win as the general role.
            Guid user = Guid.NewGuid(), client = Guid.NewGuid(), fixedRole = new Guid("4918A016-D369-4375-AB13-1C5D0E4A8BC4");
            Db.Insert("cus_ClientsRelation", "id", Guid.NewGuid(), "user_id", user, "client_id", client, "role_id", Guid.NewGuid());
            Db.Insert("cus_ClientsRelation", "id", Guid.NewGuid(), "user_id", user, "client_id", Guid.NewGuid(), "role_id", fixedRole);
            string general = "", shopRole = "", deliveriesRole = "", robotRole = "";
            clsNextPermission.GetRolesFromDB(Db.ConnectionString, user.ToString(), client.ToString(), "", ref general, ref shopRole, ref deliveriesRole, ref robotRole);
            Assert.Equal(fixedRole.ToString(), general);
        }

        [Fact]
        public void StatusStepsSavedForAWizardLoadBack()
        {
            string item = Guid.NewGuid().ToString(), client = Guid.NewGuid().ToString(), download = Guid.NewGuid().ToString(), install = Guid.NewGuid().ToString();
            var saved = new clsStatus();
            saved.AddStatusItem(download, "Download", 30, 40, 1);
            saved.AddStatusItem(install, "Install", 60, 60, 2);
            // The start date is set straight in the table before saving, so the test can check
            // that it comes back from the database unchanged.
            saved.coStatusTable.Rows[0]["startdate"] = new DateTime(2024, 5, 6, 7, 8, 9);
            saved.saveStatusToDB(item, client, Db.ConnectionString);

            var loaded = new clsStatus();
            loaded.loadStatusFromDB(item, Db.ConnectionString);
            // Steps are sorted by their order column, so the checks do not depend on the order in
            // which the rows were loaded.
            var steps = loaded.coStatusTable.Rows.Cast<DataRow>().OrderBy(r => r["order"]).ToList();
            Assert.Equal(2, steps.Count);
            Assert.Equal(new Guid(download), steps[0]["id"]);
            Assert.Equal("Download", steps[0]["title"]);
            // Both duration columns come back as int, so an int literal is compared.
            Assert.Equal(30, steps[0]["expecteddurationinseconds"]);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), steps[0]["startdate"]);
            Assert.Equal("Install", steps[1]["title"]);
            Assert.Equal(60, steps[1]["expecteddurationinpercent"]);
        }
    }
}
