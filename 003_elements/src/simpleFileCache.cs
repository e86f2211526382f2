/*
 * Stores string values as files in a cache folder, one file per entry, named with the entry, an
 * underscore and the Unix time at which it expires. Set replaces the entry's file, Get finds it by
 * prefix, returns empty once the stamp has passed and otherwise reads it, and Remove deletes it. A
 * named mutex per entry wraps each write and read.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace elements
{
    public static class simpleFileCache
    {
        static string cscachePath = "";

        static simpleFileCache()
        {
            if (cscachePath == "")
                cscachePath = Path.GetTempPath() + "simpleFileCache\\";

            try
            {
                Directory.CreateDirectory(cscachePath);
            }
            catch { }
        }

        public static string cachePath
        {
            set
            {
                cscachePath = value;

                try
                {
                    Directory.CreateDirectory(cscachePath);
                }
                catch { }
            }
            get
            {
                return cscachePath;
            }
        }

        /// <summary>
        /// duration is in seconds, one day by default: with the clock at 1000000 seconds, the
        /// default names the file entry_1086400.
        /// </summary>
        public static void Set(string entry, string value, int duration = 86400)
        {
            long dateExpiration = DateTimeOffset.Now.ToUnixTimeSeconds() + duration;
            string[] checkFiles = Directory.GetFiles(cscachePath, entry + "_*");

            if (checkFiles.Length > 0)
                File.Delete(checkFiles[0]);

            using (Mutex mutex = new Mutex(false, entry))
            {

                mutex.WaitOne();
                // The file name is appended directly, so cscachePath must end with a separator;
                // the default path does.
                File.WriteAllText(cscachePath + entry + "_" + dateExpiration.ToString(), value);
                mutex.ReleaseMutex();
            }
        }

        public static string Get(string entry, bool checkExpiration = true)
        {
            string entryValue = "";
            string[] checkFiles = Directory.GetFiles(cscachePath, entry + "_*");

            // Missing, expired and unreadable entries all give an empty string, the same as a
            // stored empty value.
            if (checkFiles.Length == 0)
                return "";

            if (checkExpiration == true)
            {
                try
                {
                    // The expiry is the text after the last underscore in the full path; if it
                    // fails to parse, the catch lets the file be read as if unexpired.
                    long dateStorage = (long)Convert.ToDouble(checkFiles[0].Split('_').Last());
                    DateTimeOffset dateNow = DateTimeOffset.Now;

                    if (dateNow.ToUnixTimeSeconds() > dateStorage)
                        return "";
                }
                catch { }
            }

            using (Mutex mutex = new Mutex(false, entry))
            {
                mutex.WaitOne();
                try
                {
                    entryValue = File.ReadAllText(checkFiles[0]);
                }
                catch { }
                mutex.ReleaseMutex();
            }
            return entryValue;
        }

        public static void Remove(string entry)
        {
            string[] checkFiles = Directory.GetFiles(cscachePath, entry + "_*");

            if (checkFiles.Length > 0)
                File.Delete(checkFiles[0]);
        }

    }
}
