/*
 * Runs clsMSGraphAPI's Intune and directory calls against a local GraphServer, a new one for each
 * test instance. The constructor starts the server, points clsMSGraphAPI's static login and Graph
 * base URLs at it, and signs in with a cache folder under a fresh temp directory. Dispose puts the
 * saved URLs back, stops the server and deletes the directory. Each test seeds records with
 * server.Add, which returns the stored record whose "id" is read back. It then calls the client
 * and checks the DataTable or string that comes back.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using elements;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    // Intune through clsMSGraphAPI, against the GraphServer stand-in (stubs/GraphServer) that each
    // test starts on a free port of 127.0.0.1.
    public class GraphTests : IDisposable
    {
        const string Tenant = "11111111-2222-3333-4444-555555555555";
        readonly GraphServer.GraphServer server = new GraphServer.GraphServer();
        /// <summary>
        /// A unique folder per instance keeps the token cache and upload files of one test apart
        /// from every other test.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "graphtest_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the URLs in force
        /// before they are redirected, for Dispose to restore.
        /// </summary>
        readonly string loginBase = clsMSGraphAPI.csLoginBaseUrl;
        readonly string graphBase = clsMSGraphAPI.csGraphBaseUrl;
        readonly clsMSGraphAPI graph = new clsMSGraphAPI();

        public GraphTests()
        {
            // Start comes first so that BaseUrl holds the server's port before it is copied into
            // the static fields.
            server.Start();
            clsMSGraphAPI.csLoginBaseUrl = server.BaseUrl;
            clsMSGraphAPI.csGraphBaseUrl = server.BaseUrl;
            Directory.CreateDirectory(dir);
            // The sign-in happens once per test, after the redirect. The graphcache subfolder does
            // not exist yet, and the first test checks that this call creates it.
            graph.getAccessTokens(Tenant, Path.Combine(dir, "graphcache"));
        }

        public void Dispose()
        {
            // The static URLs are restored before the server stops, so code running later in the
            // process does not keep calling a closed port.
            clsMSGraphAPI.csLoginBaseUrl = loginBase;
            clsMSGraphAPI.csGraphBaseUrl = graphBase;
            server.Stop();
            // Cleanup is best effort: any exception from the delete is swallowed so that it cannot
            // fail a test that already passed.
            try { Directory.Delete(dir, true); } catch { }
        }

        [Fact]
        public void SignInGetsTokenWithRolesAndMakesCacheFolder()
        {
            // The role string must be among what getPermissions reports for the token obtained in
            // the constructor.
            Assert.Contains("DeviceManagementApps.ReadWrite.All", graph.getPermissions());
            Assert.True(Directory.Exists(Path.Combine(dir, "graphcache")));
        }

        [Fact]
        public void ListsIntuneApps()
        {
            server.Add(Tenant, "deviceAppManagement/mobileApps", new JObject { ["displayName"] = "7-Zip 23.01", ["notes"] = "release-42" });
            // The DataTable filter picks the row by display name. Single fails if the app is
            // missing or listed twice, so the notes value is checked on exactly one row.
            DataTable apps = graph.getMobileAppList(true);
            Assert.Equal("release-42", apps.Select("displayName='7-Zip 23.01'").Single()["notes"]);
        }

        [Fact]
        public void ListsManagedDevices()
        {
            server.Add(Tenant, "deviceManagement/managedDevices", new JObject { ["deviceName"] = "PC-0815", ["operatingSystem"] = "Windows" });
            DataTable devices = graph.getManagedDevices(true);
            Assert.Equal("Windows", devices.Select("deviceName='PC-0815'").Single()["operatingSystem"]);
        }

        [Fact]
        public void CreatesAndListsGroups()
        {
            server.Add(Tenant, "groups", new JObject { ["displayName"] = "All staff", ["mailNickname"] = "allstaff" });
            // One group is seeded on the server and one is created through the client. getGroup is
            // called with empty string filters and must list both, and the created group is then
            // found by name to check its nickname.
            graph.createGroup("Pilot users", "first ring", "pilotusers", "");
            DataTable groups = graph.getGroup("", true, "", true);
            Assert.Equal("pilotusers", groups.Select("displayName='Pilot users'").Single()["mailNickname"]);
        }

        [Fact]
        public void CreatesGroupAssignment()
        {
            string appId = (string)server.Add(Tenant, "deviceAppManagement/mobileApps", new JObject { ["displayName"] = "Notepad++" })["id"];
            string groupId = (string)server.Add(Tenant, "groups", new JObject { ["displayName"] = "Ring 1" })["id"];
            // The group table is loaded before the assignment and handed to
            // getMobileAppAssignments. The expected shelper_groupname "Ring 1" is the seeded
            // group's display name.
            DataTable groups = graph.getGroup("", true, "", true);

            graph.createGroupAssignment(appId, groupId, "required");

            // Single demands exactly one assignment row for the app after the one
            // createGroupAssignment call.
            DataRow row = graph.getMobileAppAssignments(appId, groups, false, true).Rows.Cast<DataRow>().Single();
            Assert.Equal(groupId, row["shelper_groupid"]);
            Assert.Equal("Ring 1", row["shelper_groupname"]);
            Assert.Equal("required", row["shelper_intent"]);
        }

        [Fact]
        public void ListsAssignmentsOfADeploymentPerApp()
        {
            string groupId = (string)server.Add(Tenant, "groups", new JObject { ["displayName"] = "Ring 1" })["id"];
            // Both apps carry notes "release-9", and each gets the same group assignment.
            // Assert.Equal compares sequences, so getAssignedListAsTable must return the two ids
            // in the order x64, arm64.
            string[] appIds = new[] { "x64", "arm64" }.Select(n => (string)server.Add(Tenant, "deviceAppManagement/mobileApps", new JObject { ["displayName"] = "Tool " + n, ["notes"] = "release-9" })["id"]).ToArray();
            foreach (string appId in appIds) graph.createGroupAssignment(appId, groupId, "required");

            Assert.Equal(appIds, graph.getAssignedListAsTable("release-9", "").Rows.Cast<DataRow>().Select(r => (string)r["appId"]));
        }

        [Fact]
        public void AddsListsAndRemovesGroupMembers()
        {
            string userId = (string)server.Add(Tenant, "users", new JObject { ["displayName"] = "Anna Berg", ["userPrincipalName"] = "anna@contoso.example" })["id"];
            string groupId = (string)server.Add(Tenant, "groups", new JObject { ["displayName"] = "Ring 1" })["id"];

            // Membership is checked three ways: by the group's member list, by principal name plus
            // group name, and, after removal, by user and group id.
            graph.addMember(groupId, userId);
            Assert.Equal(userId, graph.getMembers(groupId).Rows.Cast<DataRow>().Single()["id"]);
            Assert.True(graph.userIsInGroupName("anna@contoso.example", "Ring 1"));

            graph.removeMember(groupId, userId);
            Assert.False(graph.userIsInGroupId(userId, groupId));
        }

        [Fact]
        public void FindsGroupAndUserByName()
        {
            server.Add(Tenant, "groups", new JObject { ["displayName"] = "Ring 1" });
            string groupId = (string)server.Add(Tenant, "groups", new JObject { ["displayName"] = "Ring 2" })["id"];
            // The user's principal name and mail differ. getUsers searches with "anna", which
            // occurs in both, and must still yield a single row.
            string userId = (string)server.Add(Tenant, "users", new JObject { ["userPrincipalName"] = "anna@contoso.example", ["mail"] = "anna.berg@contoso.example" })["id"];

            // Two groups exist, so groupGetByName has to tell them apart, and only "Ring 2" may
            // come back.
            Assert.Equal(groupId, graph.groupGetByName("Ring 2").Rows.Cast<DataRow>().Single()["id"]);
            Assert.Equal(userId, graph.userGetId("anna@contoso.example"));
            Assert.Equal(userId, graph.getUsers("", "anna", false).Rows.Cast<DataRow>().Single()["id"]);
        }

        [Fact]
        public void CreatesDependencyAndReadsItBack()
        {
            string appId = (string)server.Add(Tenant, "deviceAppManagement/mobileApps", new JObject { ["displayName"] = "Tool 2.0" })["id"];
            string runtimeId = (string)server.Add(Tenant, "deviceAppManagement/mobileApps", new JObject { ["displayName"] = "Runtime 8" })["id"];

            graph.createDependency(appId, runtimeId, "autoInstall");

            // The relation read back must point at the runtime app and keep the dependency type
            // passed to createDependency.
            DataRow relation = graph.getMobileAppRelationsships(appId).Rows.Cast<DataRow>().Single();
            Assert.Equal(runtimeId, relation["targetId"]);
            Assert.Equal("autoInstall", relation["dependencyType"]);
        }

        [Fact]
        public void ReadsAppInstallStatusPerDevice()
        {
            string appId = (string)server.Add(Tenant, "deviceAppManagement/mobileApps", new JObject { ["displayName"] = "Tool 2.0" })["id"];
            string deviceId = (string)server.Add(Tenant, "deviceManagement/managedDevices", new JObject { ["deviceName"] = "PC-0815", ["operatingSystem"] = "Windows" })["id"];
            // Install statuses sit under the app's own route, so the app id is part of the seeded
            // path. The deviceId ties the status to the managed device added above.
            server.Add(Tenant, "deviceAppManagement/mobileApps/" + appId + "/deviceStatuses", new JObject { ["deviceId"] = deviceId, ["deviceName"] = "PC-0815", ["installState"] = "installed" });
            DataTable devices = graph.getManagedDevices(true);

            // devices is passed by ref, so the method may change or replace the caller's table.
            // DeviceId and AppInstallState must match the seeded status.
            DataRow row = graph.getMobileAppsInstallStatus(appId, ref devices, false, true).Rows.Cast<DataRow>().Single();
            Assert.Equal(deviceId, row["DeviceId"]);
            Assert.Equal("installed", row["AppInstallState"]);
        }

        [Fact]
        public void AddsAndRemovesAppCategories()
        {
            string appId = (string)server.Add(Tenant, "deviceAppManagement/mobileApps", new JObject { ["displayName"] = "Tool 2.0" })["id"];
            string categoryId = (string)server.Add(Tenant, "deviceAppManagement/mobileAppCategories", new JObject { ["displayName"] = "Business" })["id"];
            // A second category exists on the server but is never attached to the app.
            server.Add(Tenant, "deviceAppManagement/mobileAppCategories", new JObject { ["displayName"] = "Utilities" });

            graph.addCategories(appId, categoryId);
            // The category is checked by searching the app's categories string for its display
            // name, once after adding it and once after removeCategories, which takes only the app
            // id.
            Assert.Contains("Business", (string)graph.getMobileAppList(true).Select("id='" + appId + "'").Single()["categories"]);

            graph.removeCategories(appId);
            Assert.DoesNotContain("Business", (string)graph.getMobileAppList(true).Select("id='" + appId + "'").Single()["categories"]);
        }

        [Fact]
        public void ListsEntraDevices()
        {
            server.Add(Tenant, "devices", new JObject { ["displayName"] = "PC-0815", ["operatingSystem"] = "Windows" });
            // Entra devices come from the "devices" route, a separate list from the managed
            // devices above.
            Assert.Equal("Windows", graph.getDevices().Select("displayName='PC-0815'").Single()["operatingSystem"]);
        }

        [Fact]
        public void UploadsPkgAndCommitsItsContent()
        {
            string pkg = Path.Combine(dir, "tool.pkg");
            // 100000 bytes in a repeating 0 to 255 pattern, because the byte cast wraps: i = 256
            // gives 0, and i = 300 gives 44.
            File.WriteAllBytes(pkg, Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray());
            string logo = Path.Combine(dir, "logo.png");
            File.WriteAllBytes(logo, new byte[] { 137, 80, 78, 71 });

            // Success is reported as the string "OK". The reloaded list must show
            // committedContentVersion "1" for the app named "Tool 1.2.3".
            Assert.Equal("OK", graph.UploadPKG2(pkg, "com.example.tool", "1.2.3", "Example", "Tool 1.2.3", logo, "release-7", "a tool"));

            DataRow app = graph.getMobileAppList(true).Select("displayName='Tool 1.2.3'").Single();
            Assert.Equal("1", app["committedContentVersion"]);
        }

        [Fact]
        public void UploadsIntunewinAndCommitsItsContent()
        {
            // A package shaped like IntuneWinAppUtil's output: Detection.xml with the encryption
            // info, and the content as HMAC + IV + cipher text (random bytes stand for the cipher).
            byte[] macKey = new byte[32], iv = new byte[16], cipher = new byte[7000];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) { rng.GetBytes(macKey); rng.GetBytes(iv); rng.GetBytes(cipher); }
            // The MAC covers the IV followed by the cipher text, the same order in which they are
            // written after the MAC in the content entry below.
            byte[] mac = new HMACSHA256(macKey).ComputeHash(iv.Concat(cipher).ToArray());
            string intunewin = Path.Combine(dir, "deliveries_setup.intunewin");
            using (ZipArchive zip = ZipFile.Open(intunewin, ZipArchiveMode.Create))
            {
                using (StreamWriter w = new StreamWriter(zip.CreateEntry("IntuneWinPackage/Metadata/Detection.xml").Open()))
                {
                    // MacKey, InitializationVector and Mac are the base64 forms of the arrays
                    // above, so the metadata agrees with the content bytes.
                    w.Write("<ApplicationInfo><Name>deliveries_setup.exe</Name><UnencryptedContentSize>6990</UnencryptedContentSize><EncryptionInfo>"
                        + "<EncryptionKey>" + Convert.ToBase64String(new byte[32]) + "</EncryptionKey><MacKey>" + Convert.ToBase64String(macKey) + "</MacKey>"
                        + "<InitializationVector>" + Convert.ToBase64String(iv) + "</InitializationVector><Mac>" + Convert.ToBase64String(mac) + "</Mac>"
                        + "<ProfileIdentifier>ProfileVersion1</ProfileIdentifier><FileDigest>AA==</FileDigest><FileDigestAlgorithm>SHA256</FileDigestAlgorithm>"
                        + "</EncryptionInfo></ApplicationInfo>");
                }
                // NoCompression stores the entry bytes exactly as written.
                using (Stream s = zip.CreateEntry("IntuneWinPackage/Contents/IntunePackage.intunewin", CompressionLevel.NoCompression).Open())
                {
                    // Content layout: a 32-byte MAC, a 16-byte IV, then the 7000-byte cipher, 7048
                    // bytes in all.
                    s.Write(mac, 0, 32); s.Write(iv, 0, 16); s.Write(cipher, 0, cipher.Length);
                }
            }
            string logo = Path.Combine(dir, "logo.png");
            File.WriteAllBytes(logo, new byte[] { 137, 80, 78, 71 });

            string appId = graph.UploadMobileApp2(intunewin, logo, "Example", "Tool", "Tool 2.0", "Tool 2.0 update", "Tool 2.0 repair",
                "2.0", "a tool", "release-8", "{0A1B}", "x64", "", "", "", "", false, "available", "", "", "", "");

            // UploadMobileApp2 returns the new app's id, which selects the row whose name and
            // committed content version are checked.
            DataRow app = graph.getMobileAppList(true).Select("id='" + appId + "'").Single();
            Assert.Equal("Tool 2.0", app["displayName"]);
            Assert.Equal("1", app["committedContentVersion"]);
        }
    }
}
