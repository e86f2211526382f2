/*
 * Calls the database-free helpers of the elements library with fixed inputs and checks their exact
 * outputs. clsString is tested for version numbers, Windows builds, hardware flattening, the
 * online icon and software names. clsJson and ClueJson2 read JSON, simpleFileCache is set, read
 * and removed, clsStatus renders its step table as HTML, and packagesGraph builds nodes from
 * relation JSON. Only the ClueJson2 and cache tests touch the disk: one writes to a temp folder,
 * the other uses the cache's own store with a unique entry name.
 */
using System;
using System.IO;
using elements;
using Xunit;

namespace Tests
{
    // The core jobs of the back end that need no database, called as the front end calls them.
    public class CoreTests
    {
        /// <summary>
        /// Gives the calling test its own new, empty folder under the temp path, named with a GUID.
        /// </summary>
        static string TempFolder()
        {
            string lsFolder = Path.Combine(Path.GetTempPath(), "coretest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(lsFolder);
            return lsFolder;
        }

        [Fact]
        public void VersionsAreNormalisedAndComparedAsNumbers()
        {
            // The expected result keeps only the number groups 2, 5 and 1 from "v2.5-rc1" and pads
            // them with .0 to four parts.
            Assert.Equal("2.5.1.0", clsString.GetCalculatedVersion("v2.5-rc1"));
            // The comparison is numeric: 10 beats 9, even though "1" sorts before "9" as text.
            Assert.True(clsString.IsFirstVersionLarger("10.0.2", "9.9", false));
            Assert.False(clsString.IsFirstVersionLarger("1.2", "1.2.0.0", false));
            Assert.True(clsString.IsFirstVersionLarger("1.2", "1.2.0.0", true));
        }

        [Fact]
        public void WindowsBuildsGiveTheirReleaseAndMainVersion()
        {
            // The release name is taken from the build: 19045 is expected to give 22H2, and 22631
            // gives 23H2 even with no product name and no revision part.
            Assert.Equal("22H2", clsString.GetWindowsVersionFromBuild("Windows 10", "10.0.19045.3803"));
            Assert.Equal("23H2", clsString.GetWindowsVersionFromBuild("", "10.0.22631"));
            // A 10.0 build 22631 is expected to count as Windows 11 and 19045 as Windows 10. A 6.1
            // build gets an empty string.
            Assert.Equal("11", clsString.GetWindowsMainVersionFromBuild("10.0.22631.2861"));
            Assert.Equal("10", clsString.GetWindowsMainVersionFromBuild("10.0.19045"));
            Assert.Equal("", clsString.GetWindowsMainVersionFromBuild("6.1.7601"));
        }

        [Fact]
        public void HardwareIsFlattenedToTypeYearAndSize()
        {
            // The first argument "true" together with a Latitude model is expected to give
            // notebook. A VMware maker is expected to give virtual, and that call leaves out the
            // last two arguments.
            Assert.Equal("notebook", clsString.GetPCTypeFromPC("true", "Dell Inc.", "Latitude 7490", "PC1", "Windows 11", "", ""));
            Assert.Equal("virtual", clsString.GetPCTypeFromPC("false", "VMware, Inc.", "VMware7,1", "VM1", "Windows 10"));
            // The processor year is read from the model: an i5-6500 is expected to give 2015.
            Assert.Equal("2015", clsString.GetProcessorYear("Intel(R) Core(TM) i5-6500 CPU @ 3.20GHz"));
            // The input is in bytes: 8 × 1024³ bytes is expected to give "8 GB".
            Assert.Equal("8 GB", clsString.FlattenMemory(8L * 1024 * 1024 * 1024));
            // Only the family name is kept from the full brand string.
            Assert.Equal("i7", clsString.FlattenCPUName("Intel(R) Core(TM) i7-8650U"));
        }

        [Fact]
        public void OlderShortParameterListsKeepTheRules()
        {
            // The report and screen callers pass only date, minutes and days: no token error.
            var loString = new clsString();
            // All four calls use 10 minutes and 90 days. A timestamp two minutes old falls inside
            // the 10 minutes, so the power_on icon is expected.
            Assert.Equal("power_on.svg", loString.GetImageForOnline(DateTime.Now.AddMinutes(-2), 10, 90));
            // Two hours is past the 10 minutes but well inside the 90 days, so power_off is
            // expected.
            Assert.Equal("power_off.svg", loString.GetImageForOnline(DateTime.Now.AddHours(-2), 10, 90, false));
            // 100 days is past the 90-day limit, so power_dead is expected.
            Assert.Equal("power_dead.svg", loString.GetImageForOnline(DateTime.Now.AddDays(-100), 10, 90));
            // The "expired" argument is expected to win over a current timestamp and give the
            // broken icon.
            Assert.Equal("broken.svg", loString.GetImageForOnline(DateTime.Now, 10, 90, false, "", "expired"));
            // clsWebElements.13 leaves out the internal id while asking for it.
            Assert.Equal("Acme Tool 2.0 R1 (x64) (de) (AppV)", loString.GetSoftwareName("Acme", "Tool", "2.0", "R1", "x64", "de", "f20b2729-dd60-43c5-bf37-3e91e50c89c8", true));
        }

        [Fact]
        public void JsonValueIsReadFromTheMessage()
        {
            // The message is read as flat text, with "," between pairs and ":" between key and
            // value. The data value is URL-encoded, and %3A is expected to come back as ":".
            string lsData = "{\"machineID\":\"m1\",\"cmd\":\"install\",\"data\":\"x%3Ay\"}";
            Assert.Equal("install", clsJson.getValue("cmd", lsData, ",", ":"));
            Assert.Equal("x:y", clsJson.getValue("data", lsData, ",", ":"));
        }

        [Fact]
        public void ClueJsonParsesSetsSavesAndLoads()
        {
            string lsFile = Path.Combine(TempFolder(), "settings.json");
            // Get takes a dotted path in which numbers index arrays, so a.list.1 is the second
            // element. Whole numbers come back as long, which is why the test compares with 2L.
            dynamic loJson = ClueJson2.Parse("{\"a\":{\"list\":[1,2,3]},\"name\":\"x\"}");
            Assert.Equal(2L, loJson.Get("a.list.1"));
            Assert.Equal("x", loJson.name);
            // Set on a path that does not exist yet is expected to create the extra array and its
            // object at index 0, and to return true.
            Assert.True(loJson.Set("a.extra.0.title", "new"));
            loJson.Save(lsFile);

            dynamic loLoaded = ClueJson2.Load(lsFile);
            Assert.Equal("new", loLoaded.Get("a.extra.0.title"));
            Assert.Equal(3L, loLoaded.Get("a.list.2"));
            // A missing path gives an empty string rather than null, while JSON that cannot be
            // parsed gives null from Parse.
            Assert.Equal("", loLoaded.Get("a.missing"));
            Assert.Null(ClueJson2.Parse("{broken"));
        }

        [Fact]
        public void FileCacheKeepsValuesUntilRemovedOrExpired()
        {
            // A unique entry name, so this test cannot collide with other runs in the shared cache
            // store.
            string lsEntry = "coretest" + Guid.NewGuid().ToString("N");
            simpleFileCache.Set(lsEntry, "<xml>cached</xml>");
            Assert.Equal("<xml>cached</xml>", simpleFileCache.Get(lsEntry));
            // A second Set on the same entry replaces the first value.
            simpleFileCache.Set(lsEntry, "second");
            Assert.Equal("second", simpleFileCache.Get(lsEntry));
            simpleFileCache.Remove(lsEntry);
            Assert.Equal("", simpleFileCache.Get(lsEntry));

            // A negative lifetime makes the entry expired at once. Get with its default hides the
            // expired value, while Get with false still returns it.
            simpleFileCache.Set(lsEntry, "old", -10);
            Assert.Equal("", simpleFileCache.Get(lsEntry));
            Assert.Equal("old", simpleFileCache.Get(lsEntry, false));
            // Removing the entry at the end keeps the expired value from staying in the cache
            // store.
            simpleFileCache.Remove(lsEntry);
        }

        [Fact]
        public void StatusListMarksDoneCurrentAndComingSteps()
        {
            var loStatus = new clsStatus();
            // The numbers are the expected duration in seconds, the expected share in percent and
            // the order; DatabaseTests reads the first two back under those column names. The
            // three shares add up to 100.
            loStatus.AddStatusItem(Guid.NewGuid().ToString(), "Download", 10, 20, 1);
            loStatus.AddStatusItem(Guid.NewGuid().ToString(), "Extract", 10, 30, 2);
            loStatus.AddStatusItem(Guid.NewGuid().ToString(), "Upload", 10, 50, 3);

            // With "Extract 3 of 7" as the current status, the rows are expected to show Download
            // done (accept.svg), Extract running (loading.svg) and Upload still to come
            // (transparent.png).
            string lsHTML = loStatus.GetHTMLList("Extract 3 of 7");
            // Splitting on "<tr>" gives the text before the first row plus one part per row, so
            // three steps give four parts.
            string[] laRows = lsHTML.Split(new[] { "<tr>" }, StringSplitOptions.None);
            Assert.Equal(4, laRows.Length);
            Assert.Contains("accept.svg", laRows[1]);
            Assert.Contains("Download", laRows[1]);
            Assert.Contains("loading.svg", laRows[2]);
            Assert.Contains("transparent.png", laRows[3]);
            Assert.DoesNotContain("'", lsHTML);
            // With an empty current status, no step is expected to be marked as done.
            Assert.DoesNotContain("accept.svg", loStatus.GetHTMLList(""));
        }

        [Fact]
        public void PackagesGraphBuildsNodesAndDepths()
        {
            // Two supersedence edges, a→b and b→c, and one dependency edge, a→d, give four
            // distinct ids.
            string lsJson = "{\"value\":[" +
                "{\"supersedenceType\":\"update\",\"sourceId\":\"a\",\"sourceDisplayName\":\"App 3\",\"targetId\":\"b\",\"targetDisplayName\":\"App 2\"}," +
                "{\"supersedenceType\":\"replace\",\"sourceId\":\"b\",\"sourceDisplayName\":\"App 2\",\"targetId\":\"c\",\"targetDisplayName\":\"App 1\"}," +
                "{\"dependencyType\":\"autoInstall\",\"sourceId\":\"a\",\"sourceDisplayName\":\"App 3\",\"targetId\":\"d\",\"targetDisplayName\":\"Runtime\"}]}";
            var loGraph = new packagesGraph(lsJson);

            Assert.Equal(4, loGraph.nodes.Count);
            Assert.Equal("App 1", loGraph.getNode("c").name);
            // The expected depths are the length of the longest chain that leaves a node through
            // that edge. a→b→c gives 2 and b→c gives 1. Going upward, c←b←a gives 2 for c's parent
            // b, and a→d gives 1.
            Assert.Equal(2, loGraph.getNode("a").children["b"].maxDepth);
            Assert.Equal(1, loGraph.getNode("b").children["c"].maxDepth);
            Assert.Equal(2, loGraph.getNode("c").parents["b"].maxDepth);
            Assert.Equal(1, loGraph.getNode("a").children["d"].maxDepth);
            // The dependency type is also kept on the edge as seen from the target node's side.
            Assert.Equal("autoInstall", loGraph.getNode("d").parents["a"].type);
        }
    }
}
