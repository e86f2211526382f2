/*
 * Writes timestamped lines to a log file through one shared static writer, filtering by level and
 * trimming long info messages. config sets process-wide defaults, and log falls back to them. log
 * resolves the target path and drops lines below the configured level unless the caller's subname
 * matches debugid. It then prefixes the level tag and the time and appends the line. The writer is
 * opened on first write, reopened when the target path changes, and rotated into numbered files by
 * makeNewlogFile once it grows past maxfilesize; a handler registered at type initialization
 * flushes and closes it when the process exits.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace WelraNex
{
    /// <summary>
    /// Levels run from 1 to 6, and their numeric order drives filtering; the lowercase and extra
    /// names are aliases sharing those values, so _1_DEBUG and debug both equal _1_VERBOSE.
    /// </summary>
    public enum ClueLogLevel
    {
        _1_VERBOSE = 1,
        _2_INFO,
        _3_WARNING,
        _4_ERROR,
        _5_FATAL,
        _6_NOLOG,
        _1_DEBUG = 1, debug = 1, INFO = 2, info = 2, error = 4
    }
    public class ClueLog
    {
        /// <summary>
        /// These are the defaults used when config is never called; maxfilesize is in megabytes,
        /// and an empty logfile turns logging off altogether.
        /// </summary>
        class LogSettings {
            public string logfile = "";
            public ClueLogLevel loglevel = ClueLogLevel._2_INFO;
            public Boolean stopwatch = false;
            public int maxfilesize = 10;
            public int maxfilecount = 20;
            public int maxinfo = 2048;
            public string debugid = "-1";
        }
        static LogSettings mySettings = new LogSettings();

        /// <summary>
        /// Started in the static constructor, so the elapsed time shown in log lines counts from
        /// type initialization or from the last resetStopwatch.
        /// </summary>
        static Stopwatch myStopWatch = new Stopwatch();
        /// <summary>
        /// One writer is shared by every call whatever its target file, and it stays null until the
        /// first write.
        /// </summary>
        static StreamWriter myStreamWriter = null;

        static ClueLog()
        {
            // Failures here are swallowed so the class still loads, in which case the exit handler
            // may not be registered.
            try {
                myStopWatch.Start();
                AppDomain.CurrentDomain.ProcessExit += new EventHandler(ClueLogClose);
            } catch {}
        }

        private static void ClueLogClose(object o = null, EventArgs args = null) {
            try {
                if(myStreamWriter != null) {
                    myStreamWriter.Flush();
                    myStreamWriter.Close();
                }
            } catch {}
        }

        /// <summary>
        /// Each parameter's sentinel ("", 0, null, -1) means keep the current value, so those exact
        /// values cannot be stored through this method. logfile is expanded and made absolute here
        /// so that it matches the full name later read from the open stream.
        /// </summary>
        public static void config(string logfile="", ClueLogLevel loglevel = 0, 
            Boolean? stopwatch = null, int maxfilesize = -1, int maxfilecount = -1, int maxinfo = -1, string debugid = "") {
            if (logfile != "") { mySettings.logfile = Path.GetFullPath(Environment.ExpandEnvironmentVariables(logfile)); }
            if (loglevel != 0) { mySettings.loglevel = loglevel; }
            if (stopwatch != null) { mySettings.stopwatch = (Boolean)stopwatch; }
            if (maxfilesize != -1) { mySettings.maxfilesize = maxfilesize; }
            if (maxfilecount != -1) { mySettings.maxfilecount = maxfilecount; }
            if (maxinfo != -1) { mySettings.maxinfo = maxinfo; }
            if (debugid != "") { mySettings.debugid = debugid; }
        }

        public static void log(string text, ClueLogLevel loglevel = ClueLogLevel._2_INFO, 
            string logfile="", string subname="", Boolean notrim = false) {
            try {

                //---logfile
                if (logfile == "") {
                    logfile = mySettings.logfile;
                } else {
                    logfile = Path.GetFullPath(Environment.ExpandEnvironmentVariables(logfile));
                }

                //---если логфайл пустой, ничего не делаем (ни журнала, ни отладки)
                if(logfile == "") { return; }

                //---создаем папку, если нет
                String Folder = "";
                try { Folder = Path.GetDirectoryName(logfile); } catch {}
                if (Folder != "" && !Directory.Exists(Folder)) {
                    try { Directory.CreateDirectory(Folder); } catch {}
                }

                //---выбор нужен ли log в зависимости от loglevel
                if (loglevel < mySettings.loglevel && subname != mySettings.debugid) { return; }

                //---trim
                if (loglevel == ClueLogLevel._2_INFO && !notrim && subname != mySettings.debugid && text.Length > mySettings.maxinfo) {
                    // Only info lines are cut; with maxinfo 2048, a 5000-character text keeps its
                    // first 2048 characters plus the marker.
                    text = text.Substring(0, mySettings.maxinfo) + " ...TRIM...";
                }

                //---loglevel
                string[] loglevelstring = { "", "", "", "*WARNING* ", "*ERROR* ", "*FATAL* ", "" };
                // Indexed by the numeric level, so levels 1, 2 and 6 get no tag; a value outside 0
                // to 6 throws here and the outer catch drops the line.
                text = loglevelstring[(int)loglevel] + text;

                //---stopwatch
                if (mySettings.stopwatch) {
                    // The millisecond figure is rounded to one decimal place.
                    text = string.Format("{0} {1}ms {2}", DateTime.Now, Math.Round(myStopWatch.Elapsed.TotalMilliseconds, 1), text);
                } else {
                    text = string.Format("{0} {1}", DateTime.Now, text);
                }

                //---Проверка даты последнего обновления файла, если прочитать не удалось, остается "2000-01-01"
                DateTime LastFileUpdate  = Convert.ToDateTime("2000-01-01");
                try { LastFileUpdate  = new FileInfo(logfile).LastWriteTime; } catch {}

                try {
                    if(myStreamWriter == null)  {
                        myStreamWriter = openStreamWriter(logfile);
                    } else if(((FileStream)(myStreamWriter.BaseStream)).Name != logfile) {
                        myStreamWriter.Flush();
                        myStreamWriter.Close();
                        myStreamWriter = openStreamWriter(logfile);
                    }

                    // Rotation is checked against the file's length before this line is
                    // written, so a file can exceed the limit by one line. maxfilesize is in
                    // megabytes, e.g. 10 gives 10485760 bytes.
                    if(myStreamWriter.BaseStream.Length > mySettings.maxfilesize * 1024*1024) {
                        makeNewlogFile(logfile);
                    }

                    //---пишем в лог
                    myStreamWriter.BaseStream.Position = myStreamWriter.BaseStream.Length;
                    myStreamWriter.WriteLine(text);
                    myStreamWriter.Flush();
                } catch {}


                //---Проверка даты последнего обновления файла, если дата не изменилась, файл удаляется
                DateTime LastFileUpdateNew = Convert.ToDateTime("2000-01-01");
                try { LastFileUpdateNew = new FileInfo(logfile).LastWriteTime; } catch {}
                //Если дата через конструкцию осталась 2000-01-01 значит файл отсутствует и ничего не делаем
                if (LastFileUpdateNew  != Convert.ToDateTime("2000-01-01") && LastFileUpdate  != Convert.ToDateTime("2000-01-01") && LastFileUpdate == LastFileUpdateNew) {
                    try { File.Delete(logfile); } catch {}
                }

            } catch {}
        }

        /// <summary>
        /// Timings in later log lines are measured from this call.
        /// </summary>
        public static void resetStopwatch() {
            myStopWatch.Restart();
        }

        /// <summary>
        /// Archives the current file as name_N.ext, using the first free N from 1 to
        /// maxfilecount-1, then reopens a fresh file at the original path. Example with
        /// maxfilecount 20 and app.log: if app_1 through app_19 all exist, app_1 is deleted, 2 to
        /// 19 shift down by one, and the current file becomes app_19.
        /// </summary>
        private static void makeNewlogFile(string logfile) {
            try {
                myStreamWriter.Flush();
                myStreamWriter.Close();
                string FileName = Path.GetFileNameWithoutExtension(logfile);
                string FormatLog = Path.GetExtension(logfile);
                string FullName = Path.Combine(Path.GetDirectoryName(logfile), FileName);
                int i = 1;
                for(i = 1;i < mySettings.maxfilecount;i++) {
                    if(!File.Exists(FullName + "_" + i.ToString() +  FormatLog)) { break; }
                }
                if(i == mySettings.maxfilecount) {
                    File.Delete(FullName + "_1" +  FormatLog);
                    for(int j = 2;j < mySettings.maxfilecount;j++) {
                        File.Move(FullName + "_" + j.ToString() +  FormatLog, FullName + "_" + (j-1).ToString() +  FormatLog);
                    }
                    i = mySettings.maxfilecount - 1;
                }
                File.Move(logfile, FullName + "_" + i.ToString() +  FormatLog);
                // If any step above throws, the catch skips this reassignment and the shared
                // writer stays closed, so later writes in log throw and are swallowed there.
                myStreamWriter = openStreamWriter(logfile);
            } catch {}
        }

        private static StreamWriter openStreamWriter(string logfile) {
            // OpenOrCreate keeps existing content, and ReadWrite sharing lets other handles read
            // or write the file while this one is open.
            return new StreamWriter(new FileStream(logfile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite));
        }

        /// <summary>
        /// Folds each character into a 64-bit value by adding its code and then multiplying by the
        /// prime constant, and returns the result as decimal text.
        /// </summary>
        private static string hashString(string read) {
            const ulong FNV_offset_basis = 3074457345618258791ul;
            const ulong FNV_prime = 3074457345618258799ul;
            var hash = FNV_offset_basis;
            for (int i = 0; i < read.Length; i++)
            {
                hash += read[i];
                hash *= FNV_prime;
            }
            return hash.ToString();
        } 

    }
}
