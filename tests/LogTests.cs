using System.IO;
using WelraNex;
using Xunit;

namespace Tests
{
    public class LogTests
    {
        [Fact]
        public void LogWritesAboveTheLevelAndSkipsBelowIt()
        {
            string file = Path.Combine(Path.GetTempPath(), "logtest_" + System.Guid.NewGuid().ToString("N") + ".log");
            ClueLog.config(loglevel: ClueLogLevel._3_WARNING);
            try
            {
                ClueLog.log("below the level", ClueLogLevel.INFO, file);
                ClueLog.log("a warning", ClueLogLevel._3_WARNING, file);
                ClueLog.log("an error", ClueLogLevel.error, file, subname: "", notrim: true);
            }
            finally { ClueLog.config(loglevel: ClueLogLevel._2_INFO); }
            ClueLog.log("flush", ClueLogLevel._2_INFO, Path.Combine(Path.GetTempPath(), "other.log"));
            string text = File.ReadAllText(file);
            Assert.DoesNotContain("below the level", text);
            Assert.Contains("*WARNING* a warning", text);
            Assert.Contains("*ERROR* an error", text);
        }
    }
}
