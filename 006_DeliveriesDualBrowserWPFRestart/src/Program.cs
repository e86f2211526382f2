/*
 * Reads name=value command-line arguments for a url and an executable path, stops each running
 * process whose main module is that executable, then starts it again elevated with the url passed
 * as one quoted argument. QuoteArgument escapes that argument so the new process parses it back
 * intact.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Deliveries.DualBrowserWPF.Restart
{
    class Program
    {
        static void Main(string[] args)
        {
            string strUrl = "";
            string strProcess = "";

            foreach (string strArg in args)
            {
                Console.WriteLine("===");
                Console.WriteLine(strArg);
                Console.WriteLine("***");

                string strName = "";
                string strValue = "";

                try
                {
                    // With no '=', IndexOf returns -1, Substring throws and the name stays empty,
                    // so the argument is ignored.
                    strName = strArg.ToString().Substring(0, strArg.ToString().IndexOf("="));
                }
                catch { }
                try
                {
                    // Only the first '=' splits, so "url=a=b" gives value "a=b".
                    strValue = strArg.ToString().Substring(strArg.ToString().IndexOf("=") + 1);
                }
                catch { }

                Console.WriteLine("name: " + strName);
                Console.WriteLine("value: " + strValue);

                // Names match case-insensitively, a repeated name keeps its last value, and
                // unknown names are ignored.
                switch (strName.ToLower())
                {
                    case "url":
                        strUrl = strValue;
                        break;
                    case "process":
                        strProcess = strValue;
                        break;
                }
            }

            if(strProcess != "" && File.Exists(strProcess))
            {
                // Matching by bare file name can find same-named executables in other folders, so
                // each full path is compared below.
                Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(strProcess));
                foreach (Process p in processes)
                {
                    // Processes whose MainModule cannot be read throw here and are skipped.
                    try
                    {
                        Console.WriteLine("found " + p.MainModule.FileName.ToString());
                        Console.WriteLine("comparing " + p.MainModule.FileName.ToString().ToLower() + " to " + strProcess.ToLower());

                        if(p.MainModule.FileName.ToString().ToLower() == strProcess.ToLower())
                        {
                            Console.WriteLine("killing process");

                            try
                            {
                                p.Kill();
                            }
                            catch ( Exception e)
                            {
                                Console.WriteLine("error " + e.Message);
                            }
                        }
                    }
                    catch { }
                }

                // Kill does not wait for exit, so this pause gives killed processes time to end
                // before the restart.
                Thread.Sleep(1000);

                Console.Write("starting " + strProcess);

                // UseShellExecute must be true for the runas verb to request elevation; "url=" is
                // passed even when no url was given.
                Process proc = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        Arguments = QuoteArgument("url=" + strUrl),
                        FileName = strProcess,
                        UseShellExecute = true,
                        Verb = "runas"
                    }
                };
                proc.Start();
            }
        }

        private static string QuoteArgument(string strArg)
        {
            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in strArg)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    // Backslashes before a quote are doubled, plus one to escape the quote: a\"b
                    // becomes a\\\"b.
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so they do not escape the closing quote: C:\
            // becomes "C:\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
