using System;
using System.IO;
using System.Net;
using System.Threading;

namespace elements
{
    /// <summary>
    /// File downloads that survive a broken connection: the file is fetched into a ".part" file
    /// next to the target, retried a few times, and moved into place only when complete.
    /// </summary>
    public class clsDownload
    {
        public static void robustDownload(string lsUrl, string lsFile)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            string lsPartFile = lsFile + ".part";
            Exception loLastError = null;
            for (int liTry = 1; liTry <= 3; liTry++)
            {
                try
                {
                    using (WebClient loClient = new WebClient())
                    {
                        loClient.DownloadFile(lsUrl, lsPartFile);
                    }
                    if (File.Exists(lsFile))
                    {
                        File.Delete(lsFile);
                    }
                    File.Move(lsPartFile, lsFile);
                    return;
                }
                catch (Exception ex)
                {
                    loLastError = ex;
                    clsNextFastPackage.writeToLogFile("robustDownload try " + liTry + " " + lsUrl + ": " + ex.Message);
                    try { File.Delete(lsPartFile); } catch { }
                    Thread.Sleep(1000 * liTry);
                }
            }
            throw loLastError;
        }
    }
}
