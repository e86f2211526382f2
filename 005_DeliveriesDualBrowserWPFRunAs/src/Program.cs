/*
 * Starts the program named by the first command-line argument, passes the second argument as its
 * argument string, and waits for it to exit. Both values are first appended to runas.log in the
 * temp folder; with no first argument nothing is logged or started.
 */
using System;
using System.Windows.Forms;

namespace Deliveries.DualBrowserWPF.RunAs
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string filename = "";
            string arguments = "";

            // An absent argument throws and is swallowed, so the value keeps its empty default;
            // arguments past the second are ignored.
            try
            {
                filename = args[0];
            }
            catch { }
            try {
                arguments = args[1];
            }
            catch { }

            if (filename != "")
            {
                writeToLogFile("filename is [" + filename + "]");
                writeToLogFile("Arguments is [" + arguments + "]");

                var proc = new System.Diagnostics.Process();
                proc.StartInfo.FileName = filename;
                proc.StartInfo.Arguments = arguments;
                // Without the shell, FileName must name an executable directly rather than a
                // document.
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                proc.Start();
                // Blocks until the child exits, so this process lives as long as it does.
                proc.WaitForExit();
            }
        }

        public static void writeToLogFile(string logMessage)
        {
            String line = String.Empty;
            string logPath = System.Environment.ExpandEnvironmentVariables("%TEMP%") + "\\runas.log";
            line = string.Format("{0}: {1}", DateTime.Now, logMessage);
            // Any I/O failure is swallowed, so a failed log write never stops the launch.
            try
            {
                System.IO.StreamWriter sw;
                if (! System.IO.File.Exists(logPath)) {
                    sw = new System.IO.StreamWriter(logPath);
                } else {
                    sw = System.IO.File.AppendText(logPath);
                }
                sw.WriteLine(line);
                sw.Close();
            }
            catch
            {
            }
          }
    }
}
