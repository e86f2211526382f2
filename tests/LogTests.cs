/*
 * Checks ClueLog's level filter and its size-based rotation by writing to temp files.
 * ClueLog.config changes settings that persist across calls, so each test restores them in
 * finally, even when logging throws. Before a file is read, one more line goes to other.log,
 * because writing to another file reopens the writer, as noted in the rotation test.
 */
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
            // At _3_WARNING the INFO line is dropped, while the warning and error lines are
            // written with their level tags.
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

        [Fact]
        public void LogRotatesAFullFileToNumberedArchives()
        {
            string dir = Path.Combine(Path.GetTempPath(), "logrot_" + System.Guid.NewGuid().ToString("N"));
            string file = Path.Combine(dir, "app.log");
            ClueLog.config(maxfilesize: 0, maxfilecount: 3);
            try
            {
                // another file's lines between (as db.log's between a job's) reopen the writer
                for (int i = 1; i <= 4; i++)
                {
                    ClueLog.log("line " + i, ClueLogLevel._2_INFO, file);
                    ClueLog.log("between", ClueLogLevel._2_INFO, Path.Combine(dir, "db.log"));
                }
            }
            finally { ClueLog.config(maxfilesize: 10, maxfilecount: 20); }
            ClueLog.log("flush", ClueLogLevel._2_INFO, Path.Combine(Path.GetTempPath(), "other.log"));
            // with maxfilecount 3 two archives are kept: _1 is dropped and _2 moves down
            Assert.Contains("line 2", File.ReadAllText(Path.Combine(dir, "app_1.log")));
            Assert.Contains("line 3", File.ReadAllText(Path.Combine(dir, "app_2.log")));
            Assert.Contains("line 4", File.ReadAllText(file));
        }
    }
}
