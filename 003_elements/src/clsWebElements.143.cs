/*
 * Holds helpers for the clsWebElements partial class: a working-day test, a JSON POST helper for a
 * remote business interface, a static cache of compiled XSLT transforms, and enums for log kinds
 * and registry or file-system sections. The working-day test rejects weekends first and then any
 * date in a fixed holiday list. The POST helper wraps a command and its data in one JSON envelope,
 * sends it with the process's default credentials, and returns whatever Json.NET parses from the
 * reply.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Xsl;
using System.Web;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Security;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Gives false for a Saturday, a Sunday or a listed holiday, and true otherwise; the time
        /// of day never affects the answer.
        /// </summary>
        static bool isWorkDay(DateTime date)
        {
            //计算date是否是工作日

            DateTime queryDate = date.Date;

            if (date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday)
            {
                return false;
            }
            // Define a list of public holidays
            List<DateTime> publicHolidays = new List<DateTime>
            {
                new DateTime(2022, 1, 1), new DateTime(2022, 4, 15), new DateTime(2022, 4, 18),
                new DateTime(2022, 5, 1), new DateTime(2022, 5, 26), new DateTime(2022, 6, 6),
                new DateTime(2022, 10, 3), new DateTime(2022, 12, 25), new DateTime(2022, 12, 26),
                new DateTime(2023, 1, 1), new DateTime(2023, 4, 7), new DateTime(2023, 4, 10),
                new DateTime(2023, 5, 1), new DateTime(2023, 5, 18), new DateTime(2023, 5, 29),
                new DateTime(2023, 10, 3), new DateTime(2023, 12, 25), new DateTime(2023, 12, 26),
                new DateTime(2024, 1, 1), new DateTime(2024, 3, 29), new DateTime(2024, 4, 1),
                new DateTime(2024, 5, 1), new DateTime(2024, 5, 9), new DateTime(2024, 5, 20),
                new DateTime(2024, 10, 3), new DateTime(2024, 12, 25), new DateTime(2024, 12, 26),
                new DateTime(2025, 1, 1), new DateTime(2025, 4, 18), new DateTime(2025, 4, 21),
                new DateTime(2025, 5, 1), new DateTime(2025, 5, 9), new DateTime(2025, 5, 29),
                new DateTime(2025, 10, 3), new DateTime(2025, 12, 25), new DateTime(2025, 12, 26),
                new DateTime(2026, 1, 1), new DateTime(2026, 4, 3), new DateTime(2026, 4, 6),
                new DateTime(2026, 5, 1), new DateTime(2026, 5, 14), new DateTime(2026, 5, 25),
                new DateTime(2026, 10, 3), new DateTime(2026, 12, 25), new DateTime(2026, 12, 26)
            };

            // DateTime equality compares ticks, so the midnight list entries match only because
            // queryDate has its time stripped: a listed holiday at 14:30 becomes midnight,
            // Contains finds it and the method returns false. A weekday outside the listed years
            // is always a work day.
            if (publicHolidays.Contains(queryDate))
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// The parsed reply comes back as a plain object, such as a JObject for an object reply, so
        /// callers must cast or index it; errors raised by UploadString reach the caller.
        /// </summary>
        static object _jsonExternal(string url, string cmd, string data)
        {
            using (WebClient client = new WebClient())
            {
                string urlEx = url;

                // A URL already ending in .aspx is used as given; any other is treated as a base
                // and gets the interface page path appended, which begins with a slash.
                if (urlEx.EndsWith(".aspx") == false)
                    urlEx += "/aspwebforms/shared/interface/jsonbusiness.aspx";

                string log = "";
                // log starts empty, so logmode is always sent as full.
                if (log == "")
                    log = "full";

                // cmd is placed between quotes as given and data is inserted unquoted, so data
                // must already be JSON text; with cmd list and data {"id":1} the body is
                // {"cmd":"list","data":{"id":1},"logmode":"full"}.
                string sJsonEx = "{\"cmd\":\"" + cmd + "\",\"data\":" + data + ",\"logmode\":\"" + log + "\"}";
                client.UseDefaultCredentials = true;
                client.Headers["ContentType"] = "application/json";
                client.Encoding = System.Text.Encoding.UTF8;
                string htmlEx = client.UploadString(urlEx, "POST", sJsonEx);

                return JsonConvert.DeserializeObject(htmlEx);
            }
        }

        /// <summary>
        /// Maps a string key to a compiled XSLT transform so a stylesheet can be compiled once and
        /// reused; it is one static dictionary shared by all callers.
        /// </summary>
        static Dictionary<string, System.Xml.Xsl.XslCompiledTransform> cachedTransforms = new Dictionary<string, System.Xml.Xsl.XslCompiledTransform>();

        public enum LogType
        {
            msi,
            deploy,
            applstarts,
            unknown,
        }

        public enum SectionType
        {
            HKCRMain,
            HKCRCLSID, HKCRAppId, HKCRApplications, HKCRMIME, HKCRProtocols, HKCRRecord, HKCRExtension, HKCRInstaller, HKCRInterface, HKCRProgId, HKCRTypeLib,
            HKCUMain,
            HKLMInstaller, HKLMUninstall, HKLMAppPaths, HKLMActiveSetup, HKLMSoftware, HKLMODBC, HKLMWindows, HKLMInternetSettings, HKLMMicrosoftNET,
            Other, OtherGeneral,
            DownloadedInstallations,
            SYSTEMMain, SYSTEMDrivers, SYSTEMServices, SYSTEMPath,
            Fonts, ProgramData, ProgramFiles, PackageCache, CommonFiles, Drivers, DriversETC, SystemShortcut,
            UsersMain, UsersAppData, UsersLocalAppData, UserShortcut,
            WindowsAppPatch, WindowsInstallerCache, WindowsSoftwareDistribution, WindowsMain, WindowsSystem32, WindowsSysWow64, WindowsWinSxS, WindowsMicrosoftNET, WindowsPrefetch, WindowsCppRuntime,
        }
    }
}
