/*
 * Translates raw values from tickets, orders, security scans, software packages and device serials
 * into display labels, colors, file names and short codes. Each method is a self-contained lookup
 * or string transform over its own arguments, and nothing is stored between calls, so call order
 * does not matter. Most lookups are exact, case-sensitive switches that fall back to a fixed
 * default, so an unlisted or differently spelled input quietly yields that default rather than an
 * error. GetSoftwareName passes OS packages through GetWindowsVersionFromBuild, and
 * GetALSARENStatus and GetColorForOrderStatus both single out one shared order status id.
 */
using System;
using System.Data.OleDb;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.Windows.Forms;
using System.Xml.Serialization;
namespace elements
{
    public partial class clsString
    {

        #region Anwendungsspezifische Tabellen

        /// <summary>
        /// Maps a free-text stage name to a numbered ticket state such as "25_DEV"; the two-digit
        /// prefixes sort alphabetically in the same order as their numbers. Matching is exact and
        /// case-sensitive, so "UAT erfolgreich" lands in 35_UAT while "UAT Erfolgreich" lands in
        /// 40_Deploy, and any unlisted text is returned unchanged by the default branch. A null
        /// lsStand reaches the default and then throws at the "fixed" check, and a null
        /// lsOrderStatusId throws at its ToLower.
        /// </summary>
        public static string GetALSARENStatus(string lsStand, string lsOrderStatusId)
        {
            string lsTicketState = lsStand;
            switch (lsStand)
            {
                case "Vorbereitung":
                    lsTicketState = "10_Auftragsqueue";
                    break;
                case "Vorbereitung Kompl.":
                case "Vorbereitung Komplett":
                case "Prep Complete":
                    lsTicketState = "15_AV-Vorbereitung";
                    break;
                case "Investigation":
                case "Anfrage":
                    lsTicketState = "20_AVOR";
                    break;
                case "UAT nicht erfolgreich":
                case "Working":
                case "In Bearbeitung":
                case "Paketierung abgeschlossen UAT Failed":
                    lsTicketState = "25_DEV";
                    break;
                case "Paketierung abgeschlossen Integrated":
                case "Paketierung abgeschlossen UAT Issues":
                case "Paketierung abgeschlossen":
                case "Integriert":
                    lsTicketState = "30_QA";
                    break;
                case "UAT gestartet":
                case "Paketierung abgeschlossen UAT Started":
                case "Paketierung abgeschlossen UAT Succesful":
                case "Paketierung abgeschlossen UAT Successful":
                case "UAT erfolgreich":
                case "UAT Akzeptanztest":
                case "QA/SAT gestartet":
                    lsTicketState = "35_UAT";
                    break;
                case "Verrechnet":
                case "UAT Erfolgreich":
                case "Erledigt Komplett":
                case "Angenommen (UAT)":
                case "Erledigt":
                case "Delivered":
                case "Erledigt zu Ergänzen":
                    lsTicketState = "40_Deploy";
                    break;
                case "Produktiv":
                    lsTicketState = "45_PROD";
                    break;
                case "Rückbau":
                    lsTicketState = "50_Rückbau";
                    break;
                case "Archive":
                case "Archiviert":
                    lsTicketState = "55_Archiviert";
                    break;
                case "Abgebrochen":
                    lsTicketState = "60_Abgebrochen";
                    break;
                case "Unterbrochen":
                    lsTicketState = "70_Zurückgestellt durch AV";
                    break;
                case "Abgelehnt":
                    lsTicketState = "90_Abgelehnt";
                    break;
                default:
                    lsTicketState = lsStand;
                    break;
            }
            // Runs after the switch, so it also applies to passed-through text: any result
            // containing "fixed" in any letter case, e.g. "Bug Fixed", becomes 40_Deploy.
            if (lsTicketState.ToString().ToLower().Contains("fixed")) { lsTicketState = "40_Deploy"; }
            // The order status id checks run last and override both the switch and the "fixed"
            // rule; ToLower lets an uppercase id match as well.
            if (lsOrderStatusId.ToLower() == "96a5b757-674a-4c37-b95c-d2cfa3ad256a") { lsTicketState = "60_Abgebrochen"; }
            if (lsOrderStatusId.ToLower() == "13b851f8-10dd-4d5b-83ab-ea8f62f1d188") { lsTicketState = "45_PROD"; }
            return lsTicketState;
        }

        /// <summary>
        /// Turns a numeric category code, given as text, into its category name. Only the exact
        /// strings "0" to "47" match; "05", " 1", null or any other text falls through and returns
        /// "", the same result that codes 35 and 41 give.
        /// </summary>
        public static string GetMPCategoryID(string lsCategoryID)
        {
            string lsValue = "";
            switch (lsCategoryID)
            {
                case "0":
                    lsValue = "Invalid";
                    break;
                case "1":
                    lsValue = "Adware";
                    break;
                case "2":
                    lsValue = "Spyware";
                    break;
                case "3":
                    lsValue = "Passwordstealer";
                    break;
                case "4":
                    lsValue = "Trojandownloader";
                    break;
                case "5":
                    lsValue = "Worm";
                    break;
                case "6":
                    lsValue = "Backdoor";
                    break;
                case "7":
                    lsValue = "Remoteaccesstrojan";
                    break;
                case "8":
                    lsValue = "Trojan";
                    break;
                case "9":
                    lsValue = "Emailflooder";
                    break;
                case "10":
                    lsValue = "Keylogger";
                    break;
                case "11":
                    lsValue = "Dialer";
                    break;
                case "12":
                    lsValue = "Monitoringsoftware";
                    break;
                case "13":
                    lsValue = "Browsermodifier";
                    break;
                case "14":
                    lsValue = "Cookie";
                    break;
                case "15":
                    lsValue = "Browserplugin";
                    break;
                case "16":
                    lsValue = "Aolexploit";
                    break;
                case "17":
                    lsValue = "Nuker";
                    break;
                case "18":
                    lsValue = "Securitydisabler";
                    break;
                case "19":
                    lsValue = "Jokeprogram";
                    break;
                case "20":
                    lsValue = "Hostileactivexcontrol";
                    break;
                case "21":
                    lsValue = "Softwarebundler";
                    break;
                case "22":
                    lsValue = "Stealthnotifier";
                    break;
                case "23":
                    lsValue = "Settingsmodifier";
                    break;
                case "24":
                    lsValue = "Toolbar";
                    break;
                case "25":
                    lsValue = "Remotecontrolsoftware";
                    break;
                case "26":
                    lsValue = "Trojanftp";
                    break;
                case "27":
                    lsValue = "Potentialunwantedsoftware";
                    break;
                case "28":
                    lsValue = "Icqexploit";
                    break;
                case "29":
                    lsValue = "Trojantelnet";
                    break;
                case "30":
                    lsValue = "Filesharingprogram";
                    break;
                case "31":
                    lsValue = "Malware_Creation_Tool";
                    break;
                case "32":
                    lsValue = "Remote_Control_Software";
                    break;
                case "33":
                    lsValue = "Tool";
                    break;
                case "34":
                    lsValue = "Trojan_Denialofservice";
                    break;
                case "35":
                    lsValue = "";
                    break;
                case "36":
                    lsValue = "Trojan_Dropper";
                    break;
                case "37":
                    lsValue = "Trojan_Massmailer";
                    break;
                case "38":
                    lsValue = "Trojan_Monitoringsoftware";
                    break;
                case "39":
                    lsValue = "Trojan_Proxyserver";
                    break;
                case "40":
                    lsValue = "Virus";
                    break;
                case "41":
                    lsValue = "";
                    break;
                case "42":
                    lsValue = "Known";
                    break;
                case "43":
                    lsValue = "Unknown";
                    break;
                case "44":
                    lsValue = "Spp";
                    break;
                case "45":
                    lsValue = "Behavior";
                    break;
                case "46":
                    lsValue = "Vulnerability";
                    break;
                case "47":
                    lsValue = "Policy";
                    break;
            }
            return lsValue;
        }

        /// <summary>
        /// Maps a severity code to a word; "3" has no case, so it returns "" just like any unlisted
        /// or null code.
        /// </summary>
        public static string GetMPSeverityID(string lsSeverityID)
        {
            string lsValue = "";
            switch (lsSeverityID)
            {
                case "0":
                    lsValue = "Unknown";
                    break;
                case "1":
                    lsValue = "Low";
                    break;
                case "2":
                    lsValue = "Moderate";
                    break;
                case "4":
                    lsValue = "High";
                    break;
                case "5":
                    lsValue = "Severe";
                    break;
            }
            return lsValue;
        }

        /// <summary>
        /// Maps the type codes "0" to "4" to a description; anything else, null included, returns
        /// "".
        /// </summary>
        public static string GetMPTypeID(string lsTypeID)
        {
            string lsValue = "";
            switch (lsTypeID)
            {
                case "0":
                    lsValue = "Known bad threat";
                    break;
                case "1":
                    lsValue = "Behavior monitoring";
                    break;
                case "2":
                    lsValue = "Unknown threat";
                    break;
                case "3":
                    lsValue = "Known good threat";
                    break;
                case "4":
                    lsValue = "Network Inspection System (NIS) threat";
                    break;
            }
            return lsValue;
        }

        /// <summary>
        /// Reads lsValue as a decimal integer, writes it as hexadecimal padded to at least six
        /// digits, and splits the first six digits into three bytes: hi, lo and up-to-date. lsName
        /// picks which test runs on them, and most tests answer with the text "True" or "False".
        /// Example: "397568" is hex 61100, padded to 061100, giving hi 6, lo 17 and up-to-date 0;
        /// firewall is False (6 &amp; 1 = 0), antivirus True (6 &amp; 4 = 4), spyware False,
        /// uptodate True, active True (17 &gt;= 16), provider "Antivirus".
        /// </summary>
        public static string GetMPSecurityProductState(string lsValue, string lsName)
        {
            long llValue = 0;
            try
            {
                // Text that is not a whole number makes Convert.ToInt64 throw; the empty catch
                // leaves llValue at 0, which pads to "000000" and makes every byte 0.
                llValue = Convert.ToInt64(lsValue);
            }
            catch
            {

            }

            // Values above 0xFFFFFF give more than six hex digits and negative values give
            // sixteen, e.g. -1 gives FFFFFFFFFFFFFFFF; the byte fields are then read from the
            // leftmost digits.
            string lsHexDecCode = llValue.ToString("X");
            // Only shorter strings are padded; zeros on the left keep the lowest byte at positions
            // 4 and 5.
            if (lsHexDecCode.Length < 6)
            {
                //Anzahl auffüllen auf 6
                lsHexDecCode = ("00000000000000".Substring(0, 6 - lsHexDecCode.Length) + lsHexDecCode);
            }
            string lsResult = lsHexDecCode;
            int liHiValue = 0;
            int liLoValue = 0;
            int liUpToDateValue = 0;
            try
            {
                // Each field is parsed in its own try, so a failed parse leaves only that field at
                // 0.
                liHiValue = int.Parse(lsResult.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {

            }
            try
            {
                liLoValue = int.Parse(lsResult.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {

            }
            try
            {
                liUpToDateValue = int.Parse(lsResult.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {

            }

            // lsName must be one of the lowercase names below; any other name, null included,
            // returns the padded hex string itself, because lsResult still holds it.
            switch (lsName)
            {
                case "firewall":
                    lsResult = "False";
                    int liFreeValue = 1;
                    // firewall tests bit 0 of the hi byte; antivirus and spyware below test bits 2
                    // and 3 of the same byte.
                    if ((liHiValue & liFreeValue) == 1)
                    {
                        lsResult = "True";
                    }
                    break;
                case "antivirus":
                    lsResult = "False";
                    int liNoVirus = 4;
                    if ((liHiValue & liNoVirus) == 4)
                    {
                        lsResult = "True";
                    }
                    break;
                case "spyware":
                    lsResult = "False";
                    int liNoMalware = 8;
                    if ((liHiValue & liNoMalware) == 8)
                    {
                        lsResult = "True";
                    }
                    break;
                case "uptodate":
                    lsResult = "False";
                    // uptodate is True only when the whole third byte is 0, so any nonzero value
                    // there, e.g. 0x10, gives False.
                    if (liUpToDateValue == 0)
                    {
                        lsResult = "True";
                    }
                    break;
                case "active":
                    lsResult = "False";
                    // active is True for lo values 16 and up, i.e. whenever the upper nibble of
                    // that byte is nonzero: 0x10 passes, 0x0F does not.
                    if (liLoValue >= 16)
                    {
                        lsResult = "True";
                    }
                    break;
                case "provider":
                    try
                    {
                        int liProvider = 4;
                        // provider tests the same bit as antivirus and returns "Antivirus" or an
                        // empty string, never "True" or "False".
                        int liSecState = (liHiValue & liProvider);

                        lsResult = "";
                        if (liSecState == 4)
                        {
                            lsResult = "Antivirus";
                        }
                    }
                    catch
                    {

                    }
                    break;
            }

            return lsResult;
        }

        /// <summary>
        /// Gives a background hex color for the numeric ticket statuses 10, 20, 40, 110 and 120;
        /// every other status keeps white (#ffffff), and 10 and 20 share one color.
        /// </summary>
        public static string GetColorForTicketStatus(int liStatus)
        {
            string lsColor = "#ffffff";
            switch (liStatus)
            {

                case 10:
                    lsColor = "#f9f9f9";
                    break;
                case 20:
                    lsColor = "#f9f9f9";
                    break;
                case 40:
                    lsColor = "#5AA1DD";
                    break;
                case 110:
                    lsColor = "#FFCC00";
                    break;
                case 120:
                    lsColor = "#F17B00";
                    break;
            }
            return lsColor;
        }

        /// <summary>
        /// Maps a lowercase ticket type to a color with an exact, case-sensitive match, so "UAT"
        /// stays white while "uat" gets #ccccff. A null lsType throws at ToString; integration,
        /// manufacturer, technical and management all share #cccccc.
        /// </summary>
        public static string GetColorForTicketType(string lsType)
        {
            string lsColor = "#ffffff";
            switch (lsType.ToString())
            {

                case "integration":
                case "manufacturer":
                case "technical":
                    lsColor = "#cccccc";
                    break;
                case "sat":
                case "uat":
                    lsColor = "#ccccff";
                    break;
                case "pilot":
                    lsColor = "#ffeb3b";
                    break;
                case "deployment":
                    lsColor = "#ffcccc";
                    break;
                case "management":
                    lsColor = "#cccccc";
                    break;

            }

            return lsColor;
        }

        /// <summary>
        /// Colors an order by its status id, starting from #5aa1dd when nothing matches. Each if is
        /// checked in turn and a later match would overwrite an earlier one, but the ids are all
        /// distinct, so at most one applies.
        /// </summary>
        public static string GetColorForOrderStatus(string lsStatusID)
        {
            string lsColor = "#5aa1dd";
            if (lsStatusID == "99cf0855-361d-40b7-81ad-87ab3af35b7d" || lsStatusID == "96a5b757-674a-4c37-b95c-d2cfa3ad256a")
            {
                lsColor = "#f17b00";
            }
            if (lsStatusID == "fa7b4cec-53c3-488a-b211-cd56c168996a")
            {
                lsColor = "#f13000";
            }
            // The uppercase comparisons match the id in any letter case, while the plain == checks
            // match only the exact lowercase spelling; a null id passes the first checks but
            // throws here at ToUpper.
            if (lsStatusID.ToUpper() == "C285EF2A-8872-4DC2-A906-A10CE2863E7A")
            {
                lsColor = "#aaaaaa";
            }
            if (lsStatusID.ToUpper() == "2732FFF8-7BF0-4E2F-879D-1BF3901B2099")
            {
                lsColor = "#777777";
            }
            if (lsStatusID.ToUpper() == "FB90E8EF-BCCD-4F81-BD55-9B652C3AA9B9")
            {
                lsColor = "#005281";
            }
            if (lsStatusID == "a3b79d50-0aa5-4c23-8f8d-b879d569c8a7")
            {
                lsColor = "#c0ffc0";
            }
            if (lsStatusID == "639a9bbc-5e83-416f-886a-fb4baf174af2")
            {
                lsColor = "#7ffc7f";
            }
            // This id and the one above differ only in their first digit and share the same green.
            if (lsStatusID == "739a9bbc-5e83-416f-886a-fb4baf174af2")
            {
                lsColor = "#7ffc7f";
            }
            if (lsStatusID == "bd31edf7-6421-4c13-a390-8195ce3479aa")
            {
                lsColor = "#ffcc00";
            }

            return lsColor;
        }

        /// <summary>
        /// Starts from the ghost image and switches to conditions.svg as soon as any check holds;
        /// no check switches back. The ghost image survives only when lsOS contains all of W7, W8
        /// and W10 in any case, lsArchitecture is neither x64 nor x86 in any case, and lsPlatform
        /// is exactly "desktop,mobile". A null lsOS or lsArchitecture throws.
        /// </summary>
        public string GetConditionsImage(string lsArchitecture, string lsOS, string lsPlatform)
        {
            string lsConditions = "conditions_ghost.svg";

            if (!lsOS.ToUpper().Contains("W7"))
            {
                lsConditions = "conditions.svg";
            }
            if (!lsOS.ToUpper().Contains("W8"))
            {
                lsConditions = "conditions.svg";
            }
            if (!lsOS.ToUpper().Contains("W10"))
            {
                lsConditions = "conditions.svg";
            }
            if (lsArchitecture.ToUpper() == "X64")
            {
                lsConditions = "conditions.svg";
            }
            if (lsArchitecture.ToUpper() == "X86")
            {
                lsConditions = "conditions.svg";
            }
            if (lsPlatform != "desktop,mobile")
            {
                lsConditions = "conditions.svg";
            }
            return lsConditions;
        }

        /// <summary>
        /// Builds a display name from manufacturer, product, version and release name, then appends
        /// tags in a fixed order: architecture, languages, package type, internal id. Example:
        /// "Acme", "Tool", "2.1", release "R1", "x64", languages "de", the AppV package type and no
        /// internal id give "Acme Tool 2.1 R1 (x64) (de) (AppV)". An empty release name still adds
        /// its leading space. Package type ids are compared after ToUpper or ToLower, so their case
        /// does not matter.
        /// </summary>
        public string GetSoftwareName(string lsManufacturer, string lsProduct, string lsVersion, string lsReleaseName, string lsArchitecture, string lsLanguages, string lsPackageTypeId, bool lbIncludeInternalId, string lsInteralId = "")
        {
            string lsName = "";
            lsName = lsManufacturer + " " + lsProduct + " " + lsVersion;
            try
            {
                lsName = lsName + " " + lsReleaseName;
            }
            catch
            {

            }
            // For the OS package type the whole name is rebuilt, replacing the release name
            // appended above with the result of GetWindowsVersionFromBuild, or with the release
            // name again when that result is empty; " (OS)" is added further down.
            if (lsPackageTypeId.ToUpper() == "9EC362A5-E60C-44B0-A9CC-BF70EA84BA30")
            {
                string lsWindowsVersion = GetWindowsVersionFromBuild(lsVersion, lsReleaseName);
                if (lsWindowsVersion == "")
                {
                    lsWindowsVersion = lsReleaseName;
                }
                lsName = lsManufacturer + " " + lsProduct + " " + lsVersion + " " + lsWindowsVersion;
            }
            if (lsArchitecture.ToString().ToLower() == "x64")
            {
                lsName += " (x64)";
            }
            // lsLanguages is trimmed before the test, so whitespace-only text adds nothing; a null
            // value throws here.
            if (lsLanguages.Trim() != "")
            {
                lsName = lsName + " (" + lsLanguages.ToString().Trim() + ")";
            }

            if (lsPackageTypeId.ToLower() == "f20b2729-dd60-43c5-bf37-3e91e50c89c8")
            {
                lsName += " (AppV)";
            }
            if (lsPackageTypeId.ToUpper() == "0AAAB7BB-D78A-4946-80D3-E96976738168")
            {
                lsName += " (App-X)";
            }
            if (lsPackageTypeId.ToLower() == "626ab26b-d7ce-4c53-8447-f8fa69273693")
            {
                lsName += " (Portable)";
            }
            if (lsPackageTypeId.ToUpper() == "9EC362A5-E60C-44B0-A9CC-BF70EA84BA30")
            {
                lsName += " (OS)";
            }
            // The internal id is appended only when lbIncludeInternalId is true and the id is
            // non-empty, so the default "" adds nothing.
            if (lbIncludeInternalId == true && lsInteralId.ToString() != "")
            {
                lsName = lsName + " " + lsInteralId.ToString();
            }
            return lsName;
        }

        /// <summary>
        /// Returns the text after the last backslash: \\server\share\setup.exe gives "setup.exe", a
        /// path ending in a backslash gives "", and text without any backslash comes back whole.
        /// </summary>
        public static string GetNameFromNetworkPath(string lsAddress)
        {

            string lsName = "";
            foreach (string lsValue in lsAddress.Split(Convert.ToChar("\\")))
            {
                lsName = lsValue;

            }
            return lsName;
        }

        /// <summary>
        /// Returns x64 if "64" appears anywhere in the text, including inside a version such as
        /// "1.64", and x86 otherwise; a null text throws.
        /// </summary>
        public string GetArchitectureFromText(string lsText)
        {
            string lsValue = "x86";
            if (lsText.Contains("64"))
            {
                lsValue = "x64";
            }
            return lsValue;
        }

        /// <summary>
        /// Strips the architecture tokens, then keeps only digits and dots in their original order,
        /// so "v1.2 (build 3)." gives "1.23." and text without any digit gives "0".
        /// </summary>
        public string GetVersionFromText(string lsText)
        {
            string lsValue = "";
            try
            {
                string lsTempInput = lsText;
                lsTempInput = lsTempInput.Replace("x86", "");
                lsTempInput = lsTempInput.Replace("x64", "");
                lsTempInput = lsTempInput.Replace("X86", "");
                lsTempInput = lsTempInput.Replace("X64", "");
                //Extrahiert Enthaltene Dezimalwerte aus dem Übergebenen Parameter.
                int liIncrement = 0;
                // The loop runs up to the length of the original lsText; when the stripped copy is
                // shorter, Substring throws at the first index past its end and the catch keeps
                // what was gathered. Example: "App 2.5 x64" strips to "App 2.5 " (8 characters),
                // collects "2.5", then throws at index 8. Empty input throws at index 0 and ends
                // as "0".
                do
                {
                    if (lsTempInput.Substring(liIncrement, 1) == ".") lsValue += lsTempInput.Substring(liIncrement, 1);
                    if (lsTempInput.Substring(liIncrement, 1) == "0") lsValue += lsTempInput.Substring(liIncrement, 1);
                    if (lsTempInput.Substring(liIncrement, 1) == "1") lsValue += lsTempInput.Substring(liIncrement, 1);
                    if (lsTempInput.Substring(liIncrement, 1) == "2") lsValue += lsTempInput.Substring(liIncrement, 1);
                    if (lsTempInput.Substring(liIncrement, 1) == "3") lsValue += lsTempInput.Substring(liIncrement, 1);
                    if (lsTempInput.Substring(liIncrement, 1) == "4") lsValue += lsTempInput.Substring(liIncrement, 1);
                    if (lsTempInput.Substring(liIncrement, 1) == "5") lsValue += lsTempInput.Substring(liIncrement, 1);
                    if (lsTempInput.Substring(liIncrement, 1) == "6") lsValue += lsTempInput.Substring(liIncrement, 1);
                    if (lsTempInput.Substring(liIncrement, 1) == "7") lsValue += lsTempInput.Substring(liIncrement, 1);
                    if (lsTempInput.Substring(liIncrement, 1) == "8") lsValue += lsTempInput.Substring(liIncrement, 1);
                    if (lsTempInput.Substring(liIncrement, 1) == "9") lsValue += lsTempInput.Substring(liIncrement, 1);
                    liIncrement = liIncrement + 1;
                }
                while (liIncrement < lsText.Length);
            }
            catch
            {

            }
            if (lsValue == "")
            {
                lsValue = "0";
            }
            return lsValue;
        }

        /// <summary>
        /// Lowercases the language name and returns a two-letter code; any name not spelled exactly
        /// as one of the keys below, "english" included, gets the default "en". A null name throws,
        /// since nothing here catches.
        /// </summary>
        public static string GetISOAbbreviationFromLanguage(string lsLanguage)
        {
            string lsISOAbbreviation = "en";
            switch (lsLanguage.ToLower())
            {
                case "arabic":
                    lsISOAbbreviation = "ar";
                    break;
                case "bosnia":
                    lsISOAbbreviation = "bs";
                    break;
                case "bulgarian":
                    lsISOAbbreviation = "bg";
                    break;
                case "chinese":
                    lsISOAbbreviation = "zh";
                    break;
                case "czech":
                    lsISOAbbreviation = "cs";
                    break;
                case "danish":
                    lsISOAbbreviation = "da";
                    break;
                case "dutch":
                    lsISOAbbreviation = "nl";
                    break;
                case "finnish":
                    lsISOAbbreviation = "fi";
                    break;
                case "german":
                    lsISOAbbreviation = "de";
                    break;
                case "spanish":
                    lsISOAbbreviation = "es";
                    break;
                case "italian":
                    lsISOAbbreviation = "it";
                    break;
                case "french":
                    lsISOAbbreviation = "fr";
                    break;
                case "japanese":
                    lsISOAbbreviation = "ja";
                    break;
                case "ukranian":
                    lsISOAbbreviation = "uk";
                    break;
                case "romania":
                    lsISOAbbreviation = "ro";
                    break;
                case "russian":
                    lsISOAbbreviation = "ru";
                    break;

                case "tamil":
                    lsISOAbbreviation = "ta";
                    break;
                case "norvegian":
                    lsISOAbbreviation = "no";
                    break;
                case "polish":
                    lsISOAbbreviation = "pl";
                    break;
                case "turkish":
                    lsISOAbbreviation = "tr";
                    break;
                case "greek":
                    lsISOAbbreviation = "el";
                    break;
            }
            return lsISOAbbreviation;
        }

        /// <summary>
        /// Picks one of ten colors from the last decimal digit of liColor, so 3, 13 and 23 all give
        /// #0C547F; a minus sign sits at the front, so -7 still uses digit 7.
        /// </summary>
        public static string GetChartColor(int liColor)
        {
            string lsColor = "#ffccee";
            switch (liColor.ToString().Substring(liColor.ToString().Length - 1))
            {
                case "0":
                    lsColor = "#5C9FD9";
                    break;
                case "1":
                    lsColor = "#F07B28";
                    break;
                case "2":
                    lsColor = "#FECB3A";
                    break;
                case "3":
                    lsColor = "#0C547F";
                    break;
                case "4":
                    lsColor = "#FF7777";
                    break;
                case "5":
                    lsColor = "#77FF77";
                    break;
                case "6":
                    lsColor = "#7777FF";
                    break;
                case "7":
                    lsColor = "#FFFF77";
                    break;
                case "8":
                    lsColor = "#FF77FF";
                    break;
                case "9":
                    lsColor = "#77FFFF";
                    break;
            }
            return lsColor;
        }

        /// <summary>
        /// Removes architecture tokens, parentheses, "bit" and "Bit", every digit, dots and commas,
        /// then shortens double spaces and trims. Example: "Tool 2.1 (x64)" becomes "Tool 2.1 ()",
        /// then "Tool 2.1 ", then "Tool . " after the digit regex, and finally "Tool". The
        /// replacements also hit letters inside words, e.g. "Orbit" becomes "Or", and the single
        /// Replace pass turns three spaces into two.
        /// </summary>
        public string RemoveVersionFromText(string lsText)
        {
            return Regex.Replace(lsText.Replace("x86", "").Replace("x64", "").Replace("X86", "").Replace("X64", "").Replace("(", "").Replace(")", "").Replace("bit", "").Replace("Bit", ""), @"\d", "").Replace(".", "").Replace(",", "").Replace("  ", " ").Trim();
        }

        /// <summary>
        /// Reads the fourth character of a serial number and maps each pair of letters to one year;
        /// letters without a case return "unknown", and so do serials shorter than four characters
        /// or null, by way of the catch. Example: a serial starting "C02X" reads X and gives 2018.
        /// </summary>
        public static string GetMacYear(string lsSerialNumber)
        {
            string lsValue = "unknown";
            try
            {
                string lsYearKey = lsSerialNumber.Substring(3, 1).ToUpper();
                Int32 liCalendarYear = 0;
                switch (lsYearKey)
                {
                    case "C":
                    case "D":
                        liCalendarYear = 2010;
                        break;
                    case "F":
                    case "G":
                        liCalendarYear = 2011;
                        break;
                    case "H":
                    case "J":
                        liCalendarYear = 2012;
                        break;
                    case "K":
                    case "L":
                        liCalendarYear = 2013;
                        break;
                    case "M":
                    case "N":
                        liCalendarYear = 2014;
                        break;
                    case "P":
                    case "Q":
                        liCalendarYear = 2015;
                        break;
                    case "R":
                    case "S":
                        liCalendarYear = 2016;
                        break;
                    case "T":
                    case "V":
                        liCalendarYear = 2017;
                        break;
                    case "W":
                    case "X":
                        liCalendarYear = 2018;
                        break;
                    case "Y":
                    case "Z":
                        liCalendarYear = 2019;
                        break;
                    default:
                        break;
                }
                // Years below 2012 are moved ten years forward, so C or D gives 2020 and F or G
                // gives 2021, while H or J stays 2012.
                if (liCalendarYear > 0)
                {
                    if (liCalendarYear < 2012)
                    {
                        liCalendarYear = liCalendarYear + 10;
                    }
                    lsValue = liCalendarYear.ToString();
                }
            }
            catch
            {

            }
            return lsValue;
        }

        #endregion
    }

}
