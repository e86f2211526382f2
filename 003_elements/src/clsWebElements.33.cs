/*
 * Decides whether one item captured in a system snapshot (a file, signature, log file, registry
 * entry, network connection, event-log source or application) counts as valid content. It runs the
 * item's text fields through a fixed list of exclusion patterns chosen by the item's type. The
 * verdict is built in a string that starts as "true" and is flipped to "false" by any matching
 * pattern. The signatures and logs branches are the exception: they first reset it to "false" and
 * then set "true" for names they accept. The type branches are separate if-blocks run in sequence,
 * so a signatures item passes through the shared files branch before its own. The verdict is
 * logged on entry and exit and converted to a bool at the end.
 */
using System;
using System.CodeDom;
using System.Diagnostics;
using System.Media;
using System.Windows.Forms;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Drawing.Imaging;
using System.Net.Mail;
using System.Xml.Linq;
using System.Security.Cryptography.X509Certificates;
using static elements.clsWebElements;
using static System.Windows.Forms.DataFormats;
using System.Security.Policy;
using WelraNex;
namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns true when the item survives every filter for its type and false otherwise.
        /// lsType picks the branch and is compared case-insensitively. A type that matches none of
        /// the seven branches keeps the initial "true" unless lsInfo is exactly "delete". Many
        /// parameters are lowered or uppercased without null checks, so lsType and every field a
        /// branch reads must be non-null. For example, a registry item needs non-null lsName, lsKey
        /// and lsPath, because ToLower or ToUpper runs on them on every registry call and would
        /// throw a NullReferenceException that is not caught here.
        /// </summary>
        public static bool robottaskGetDataSnapshotsContentValid(string lsType, string lsName, string lsSection, string lsPath, string lsKey, string lsValue, string lsInfo, string lsRemoteIP, string lsRemotePort, string lsRemoteIPInfo, string lsCountry, string lsCompany, string lsURL, string lsExe, string lsLog, string lsSource, string lsExecutablePath, string lsCommandLine)
        {
            // The entry log line carries only the type and name; the exit log line further down
            // shows the verdict.
            writeToLogFile(" robottaskGetDataSnapshotsContentValid " + lsType + " " + lsName, ClueLogLevel._2_INFO);
            // The verdict is held as the text "true" or "false". Every check below assigns only
            // one of these two literals, and the final comparison turns it into the return value.
            string lsR = "true";

            // This test is case-sensitive, so only the exact text "delete" marks the item as
            // excluded here, and comparing a null lsInfo with == does not throw. The mark carries
            // into the registry, network, eventlog and applications branches. The reset in the
            // signatures and logs branches overwrites it.
            try { if (lsInfo == "delete") { lsR = "false"; } } catch { }

            // Files and signatures share this path-based exclusion list. Each literal is lowered
            // along with the name, so every Contains or EndsWith check ignores case. For example,
            // "C:\Windows\Temp\x.dat" becomes "c:\windows\temp\x.dat" and is caught by the
            // "\temp\" check.
            if (lsType.ToLower() == "files_and_folders" || lsType.ToLower() == "signatures")
            {
                // lsName is lowered once here and reused by every check in the block; a null
                // lsName would throw at this call.
                string lsLN = lsName.ToLower();

                // Checks in this block never set "true", so their order does not matter. Any
                // single match excludes the item, and no later check in the block can bring it
                // back.
                if (lsLN.Contains("\\assembly\\NativeImages".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\PerfStringBackup.INI".ToLower())) { lsR = "false"; }
                if (lsLN.Contains(".installlog")) { lsR = "false"; }
                if (lsLN.Contains("\\microsoft\\windows\\caches\\")) { lsR = "false"; }
                if (lsLN.Contains("\\microsoft\\crypto\\")) { lsR = "false"; }
                if (lsLN.Contains("\\microsoft\\systemcertificates\\")) { lsR = "false"; }
                // EndsWith tests look only at the end of the lowered full path, so ".tmp" excludes
                // "setup.tmp" but not "setup.tmp.bak".
                if (lsLN.EndsWith(".tmp".ToLower())) { lsR = "false"; }
                if (lsLN.EndsWith(".pf".ToLower())) { lsR = "false"; }
                if (lsLN.EndsWith(".log".ToLower())) { lsR = "false"; }
                if (lsLN.EndsWith(".etl".ToLower())) { lsR = "false"; }
                if (lsLN.EndsWith(".swidtag")) { lsR = "false"; }
                if (lsLN.EndsWith("\\edb.chk".ToLower())) { lsR = "false"; }

                if (lsLN.EndsWith("\\datastore.edb".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\SoftwareDistribution\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\CBSTemp\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\System32\\CatRoot\\".ToLower())) { lsR = "false"; }
                // "\temp\" matches a folder named temp at any depth, for example
                // "d:\build\temp\out.exe", not only the system temp folders that the longer
                // patterns name.
                if (lsLN.Contains("\\temp\\")) { lsR = "false"; }
                if (lsLN.EndsWith("\\microsoft edge.lnk".ToLower())) { lsR = "false"; }
                if (lsLN.EndsWith("\\.timestamp")) { lsR = "false"; }
                if (lsLN.Contains("\\programdata\\package cache\\".ToLower())) { lsR = "false"; }

                if (lsLN.Contains("\\programdata\\packages\\")) { lsR = "false"; }
                if (lsLN.Contains("\\programdata\\usoprivate\\".ToLower())) { lsR = "false"; }
                // Here only package folders whose names begin with "microsoft." are excluded. The
                // user-profile block below drops every appdata\local\packages folder on drive C.
                if (lsLN.Contains("\\appdata\\local\\packages\\microsoft.".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\appdata\\roaming\\microsoft\\windows\\recent\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\windows\\systemtemp\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\windows\\serviceprofiles\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\windows\\servicestate\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\windows\\system32\\config\\systemprofile\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\windows\\servicing\\".ToLower())) { lsR = "false"; }

                if (lsLN.Contains("\\windows\\onesettings\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\programdata\\microsoft\\windows defender\\".ToLower())) { lsR = "false"; }


                if (lsLN.Contains("\\smsrouter\\messagestore\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\Windows\\System32\\SMI\\Store\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\Windows\\System32\\config\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\windows\\apprepository\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\windows\\appcompat\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\windows\\microsoft\\diagnosis\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\programdata\\microsoft\\diagnosis\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\microsoft\\edgewebview\\application\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\system32\\wbem\\".ToLower())) { lsR = "false"; }
                if (lsLN.EndsWith(".evtx".ToLower())) { lsR = "false"; }

                if (lsLN.EndsWith("\\serviceprofiles\\networkservice\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\windows\\microsoft\\search\\".ToLower())) { lsR = "false"; }
                if (lsLN.EndsWith(".timestamp".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\program files\\windowsapps\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\appdata\\local\\microsoft\\windows\\caches\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\appdata\\local\\temp\\".ToLower())) { lsR = "false"; }
                // The .pnf exclusion applies only inside the inf and driverstore folders. A .pnf
                // file elsewhere is kept unless another pattern matches it.
                if (lsLN.Contains("\\windows\\inf\\") && lsLN.EndsWith(".pnf".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\windows\\system32\\driverstore\\") && lsLN.EndsWith(".pnf".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\system32\\catroot2\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\ebwebview\\default\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\ebwebview\\browsermetrics".ToLower())) { lsR = "false"; }

                if (lsLN.Contains("\\windows\\logs\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\programdata\\useoshared\\logs\\".ToLower())) { lsR = "false"; }

                // These two patterns include the drive letter, so the same folders on a Windows
                // installation under another drive letter are not matched by them.
                if (lsLN.Contains("c:\\windows\\bootstat.dat".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("c:\\windows\\installer\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\microsoft\\cryptneturlcache\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\microsoft\\edge\\user data\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\appdata\\local\\microsoft\\tokenbroker\\cache".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\appdata\\local\\d3dscache\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\windows\\system32\\sru\\".ToLower())) { lsR = "false"; }


                if (lsLN.Contains("\\appdata\\local\\microsoft\\windows\\inetcache\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\appdata\\local\\fentatia\\".ToLower())) { lsR = "false"; }

                if (lsLN.Contains("\\microsoft\\edge\\application\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\microsoft\\edgecore\\".ToLower())) { lsR = "false"; }

                if (lsLN.Contains("\\microsoft\\edgeupdate\\".ToLower())) { lsR = "false"; }
                if (lsLN.EndsWith("\\system32\\config\\components".ToLower())) { lsR = "false"; }
                if (lsLN.EndsWith("\\system32\\config\\drivers".ToLower())) { lsR = "false"; }
                if (lsLN.EndsWith("\\system32\\perfstringbackup.ini".ToLower())) { lsR = "false"; }

                if (lsLN.Contains("\\tasks\\microsoft\\windows\\updateorchestrator".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\tasks\\microsoft\\windows\\softwareprotectionplatform".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\ProgramData\\Microsoft\\NetFramework\\BreadcrumbStore".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\ProgramData\\Microsoft\\Network\\Downloader\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\Windows\\system32\\Tasks\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\Windows\\system32\\wbem\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\Windows\\system32\\wdi\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\appcompat\\programs\\install\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\system32\\spp\\store\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\rescache\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\System32\\LogFiles\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\System32\\Pbr\\".ToLower())) { lsR = "false"; }
                if (lsLN.Contains("\\appreadiness\\".ToLower())) { lsR = "false"; }
                if (lsLN.EndsWith("\\MicrosoftStore\\SynchronizedSettings.dat".ToLower())) { lsR = "false"; }
                // Only .ico files somewhere beneath a programdata folder are dropped; icons
                // elsewhere pass this check.
                if (lsLN.Contains("\\programdata\\") && lsLN.EndsWith(".ico")) { lsR = "false"; }



                if (lsLN.Contains("c:\\users\\".ToLower()))
                {
                    // Downloads folders are excluded only inside C: user profiles, so
                    // "d:\downloads\setup.exe" passes this check.
                    if (lsLN.Contains("\\downloads\\".ToLower())) { lsR = "false"; }
                    if (lsLN.Contains("\\appdata\\local\\packages\\".ToLower())) { lsR = "false"; }
                    if (lsLN.Contains("\\appdata\\local\\microsoft\\vault\\".ToLower())) { lsR = "false"; }
                    if (lsLN.Contains("\\appdata\\local\\microsoft\\windows\\".ToLower())) { lsR = "false"; }
                    if (lsLN.Contains("\\appdata\\roaming\\microsoft\\spelling\\".ToLower())) { lsR = "false"; }
                }

                // lsSection is compared case-sensitively against exact section names, unlike the
                // lowered name checks. A .pdb file is excluded only in the WindowsMain section,
                // while everything in WindowsWinSxS is excluded whatever its name.
                if (lsSection == "WindowsMain" && lsLN.EndsWith(".pdb")) { lsR = "false"; }
                if (lsSection == "WindowsWinSxS") { lsR = "false"; }

                // Sysprep content is dropped only when it is reported under the WindowsSystem32
                // section; the same path under another section passes this check.
                if (lsSection == "WindowsSystem32" && lsLN.Contains("\\windows\\system32\\sysprep\\")) { lsR = "false"; }


                // This repeats the delete test without regard to case, so "Delete" or "DELETE"
                // also exclude files here. lsInfo.ToLower() throws on a null lsInfo, so files and
                // signatures items need a non-null lsInfo.
                if (lsInfo.ToLower() == "delete") { lsR = "false"; }
            }


            // For signatures the verdict is reset to "false", which discards every outcome of the
            // files branch above, including any delete mark. Only the extension and installer
            // tests below decide the result. Example: "C:\Windows\Installer\abc.dll" is set true
            // by the .dll check and then set back to false by the installer check.
            if (lsType.ToLower() == "signatures")
            {
                lsR = "false";
                // Each call passes a one-element suffix array to the EndsWithAnyNoCase helper.
                // Both checks only ever set "true", so a match on either suffix accepts the name.
                if (lsName.ToLower().EndsWithAnyNoCase(new string[] { ".exe".ToLower() })) { lsR = "true"; }
                if (lsName.ToLower().EndsWithAnyNoCase(new string[] { ".dll".ToLower() })) { lsR = "true"; }
                // The lsR == "true" guard means the installer test only runs for names already
                // accepted. A name under the installer folder with another extension is already
                // "false".
                if (lsR == "true" && lsName.ToLower().Contains("c:\\windows\\installer\\")) { lsR = "false"; }
            }


            // Logs also start from "false", and the delete mark from the top of the method plays
            // no part. Only names whose lowered form ends in ".log" can be accepted, and an
            // accepted name then goes through the exclusion list below.
            if (lsType.ToLower() == "logs")
            {
                lsR = "false";

                // Example: "C:\Windows\Logs\CBS\CBS.log" ends with ".log" once lowered and is set
                // true, then the "\cbs.log" check sets it back to false. "C:\App\run.log" matches
                // none of the patterns and stays true.
                if (lsName.ToLower().EndsWith(".log"))
                {
                    lsR = "true";
                    try
                    {
                        // Most patterns below start with a backslash, so they match only at the
                        // start of a file or folder name. For example, "\output_" excludes
                        // "c:\x\output_1.log" but not "c:\x\myoutput_1.log".
                        if (lsName.ToLower().Contains("\\output_".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\dualbrowser.log".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\MicrosoftEdgeUpdate.log".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\fastwrapper.log".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\cv_debug.log".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\_APPL_Starts.log".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\EBWebView\\Default\\Local Storage\\".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\User\\Diagnostic.log".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\System32\\sru\\".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\Microsoft\\Windows Defender\\".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\SoftwareDistribution\\DataStore\\Logs\\".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\EBWebView\\".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\MpCmdRun.log".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\StorGroupPolicy.log".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\dism.log".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\cbs.log".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\remotely_logs.log".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().StartsWith("c:\\users\\package".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().EndsWith("\\ngen.log")) { lsR = "false"; }
                        if (lsName.ToLower().EndsWith("\\edg.log")) { lsR = "false"; }
                        // "\msedge" matches any path segment that begins with msedge, such as
                        // "\msedge.log" or "\msedge_installer\".
                        if (lsName.ToLower().Contains("\\local\\microsoft\\edge")) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\msedge")) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\appdata\\local\\packages\\")) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\MpSigStub.log".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\Network\\Downloader\\".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\catroot2\\edb.log".ToLower())) { lsR = "false"; }
                        if (lsName.ToLower().Contains("\\catroot2\\edbtmp.log".ToLower())) { lsR = "false"; }
                    }
                    catch { }
                }


            }

            // Registry items do not reset the verdict, so a "delete" mark from the top still
            // excludes them. The key path in lsName is lowered once as lsPN, and lsKey, lsValue
            // and lsPath are checked in a few places below.
            if (lsType.ToLower() == "registry")
            {
                string lsPN = lsName.ToLower();
                // Both parts must hold: a match in the path and "edge" in lsValue. Because of &&,
                // lsValue is lowered only when the path contains "\active setup\", so a null
                // lsValue causes no error for other paths.
                if (lsPN.Contains("\\Active Setup\\".ToLower()) && lsValue.ToLower().Contains("edge")) { lsR = "false"; }
                // From here on, each pattern only sets "false" and is compared against the lowered
                // key path. Order therefore does not change the outcome, and the case of the key
                // in lsName is ignored.
                if (lsPN.Contains("\\Microsoft\\.NETFramework\\NGenQueue\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Enrollments\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Provisioning\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\WindowsSelfHost\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows Security Health".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Speech_OneCore\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Services\\TrustedInstaller\\".ToLower())) { lsR = "false"; }
                // Without a trailing backslash, this pattern also matches any service whose name
                // begins with UCPD. The same holds for the other Services patterns written this
                // way, such as "\services\bfe".
                if (lsPN.Contains("\\CurrentControlSet\\Services\\UCPD".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\microsoft\\wbem\\")) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Services\\edgeupdatem".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Services\\edgeupdatem".ToLower())) { lsR = "false"; }
                if (lsPN.EndsWith("\\policyapplicationstate")) { lsR = "false"; }
                // RunOnce entries are excluded only when the value name in lsKey mentions msedge;
                // other RunOnce entries pass this check.
                if (lsPN.Contains("\\currentversion\\runonce".ToLower()) && lsKey.ToLower().Contains("msedge")) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Services\\wmiaprpl".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Session Manager\\Configuration Manager\\Defrag".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Control\\USB\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\NGenService\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Software\\Microsoft\\Windows\\CurrentVersion\\Authentication\\LogonUI\\Notifications".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\AAD".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\AccountsService".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentVersion\\StructuredQuery".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Services\\HTTP\\Parameters\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Services\\bfe".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Services\\DisplayEnhancementService".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Services\\KslD".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Services\\MDCoreSvc".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Services\\WdBoot".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Services\\WdFilter".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Services\\WdNisDrv".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Services\\WdNisSvc".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Services\\WinDefend".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Services\\rdyboost".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentVersion\\WINEVT\\Publishers".ToLower())) { lsR = "false"; }
                // This pattern has no backslashes, so it matches the text anywhere in the key
                // path, including inside a longer key name.
                if (lsPN.Contains("LastMaintenanceTime".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Control\\Session Manager\\Memory Management".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Control\\WinLogon\\Notifications\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Windows\\CurrentVersion\\Store\\Configuration".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Windows\\CurrentVersion\\PushNotifications\\".ToLower())) { lsR = "false"; }
                // These two checks combine a path with an exact value name. The whole lowered
                // lsKey must equal the name, so a value called "SystemUpdateOnBootX" does not
                // match.
                if (lsPN.Contains("\\CurrentControlSet\\Control\\Session Manager".ToLower()) && lsKey.ToLower() == "SystemUpdateOnBoot".ToLower()) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Control\\PnP".ToLower()) && lsKey.ToLower() == "DisableLKG".ToLower()) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentControlSet\\Services\\ncbservice".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\CurrentVersion\\PropertySystem\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\microsoft\\edgeupdate".ToLower())) { lsR = "false"; }
                // EndsWith checks match only the key itself, not its subkeys. A path ending in
                // "\software\appdatalow" is excluded, but "...\software\appdatalow\x" passes this
                // check.
                if (lsPN.EndsWith("\\software\\appdatalow".ToLower())) { lsR = "false"; }
                if (lsPN.EndsWith("\\software\\microsoft\\pushrouter".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\devdiv\\vc\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\visualstudio\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\currentcontrolset\\control\\secureboot")) { lsR = "false"; }
                if (lsPN.Contains("\\currentcontrolset\\control\\wmi\\")) { lsR = "false"; }

                if (lsPN.Contains("\\currentcontrolset\\services\\eventlog\\")) { lsR = "false"; }
                if (lsPN.Contains("\\windows\\currentversion\\secureboot")) { lsR = "false"; }

                if (lsPN.EndsWith("\\microsoft\\device association framework".ToLower())) { lsR = "false"; }
                if (lsPN.EndsWith("\\microsoft\\wab".ToLower())) { lsR = "false"; }
                if (lsPN.EndsWith("\\software\\wbem\\scripting".ToLower())) { lsR = "false"; }

                // Matches every key beneath any "...\windows\currentversion\explorer" path,
                // including all of its subkeys, in any hive.
                if (lsPN.Contains("\\windows\\currentversion\\explorer".ToLower())) { lsR = "false"; }
                // Unlike most checks, lsValue is compared here case-sensitively and in full, so
                // "globalassocchangedcounter" in lower case would not match.
                if (lsPN.Contains("\\windows\\currentversion\\".ToLower()) && lsValue == "GlobalAssocChangedCounter") { lsR = "false"; }

                if (lsPN.Contains("\\currentcontrolset\\control\\mui\\".ToLower())) { lsR = "false"; }
                // Excludes by value name alone, whatever the key path; lsKey must be non-null
                // because it is lowered on every registry call.
                if (lsKey.ToLower() == "lockimageflags") { lsR = "false"; }
                if (lsPN.Contains("\\software\\Microsoft\\WindowsUpdate".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\Microsoft\\KGL".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\windows nt\\currentversion\\notifications\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\Microsoft\\Tracing".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\microsoft\\windows\\currentversion\\appx\\".ToLower())) { lsR = "false"; }
                // Also excludes by value name alone: any value whose lowered name contains
                // pendingfilerenameoperations is dropped.
                if (lsKey.ToLower().Contains("pendingfilerenameoperations".ToLower())) { lsR = "false"; }
                if (lsPN.EndsWith("\\edgeupdatem".ToLower())) { lsR = "false"; }
                if (lsPN.EndsWith("\\appcompatcache".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\microsoft\\windows\\currentversion\\sidebyside".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\microsoft\\windows\\currentversion\\mrt\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\microsoft\\windows\\currentversion\\storagesense\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\microsoft\\dfrg\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\windows\\currentversion\\component based servicing\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\fusion\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\microsoft\\security center\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\systemcertificates\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\system\\control\\mui\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\currentcontrolset\\enum\\storage\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\currentcontrolset\\control\\featuremanagement\\".ToLower())) { lsR = "false"; }
                if (lsPN.EndsWith("\\services\\terminpt".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\intunemanagementextension\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\edgeupdate\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\microsoft\\edge\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\SYSTEM\\CurrentControlSet\\Control\\Device".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\system\\currentcontrolset\\control\\hivelist".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\SYSTEM\\CurrentControlSet\\Services\\DsmSvc".ToLower())) { lsR = "false"; }


                if (lsPN.Contains("\\SYSTEM\\CurrentControlSet\\Services\\DsmSvc".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\SYSTEM\\CurrentControlSet\\Services\\microsoftedgeelevationservice".ToLower())) { lsR = "false"; }

                if (lsPN.Contains("\\SYSTEM\\CurrentControlSet\\Services\\bam\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\SYSTEM\\CurrentControlSet\\Services\\VSS\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\SYSTEM\\CurrentControlSet\\Services\\W32Time\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\SYSTEM\\CurrentControlSet\\Services\\Lanman".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\SYSTEM\\CurrentControlSet\\Services\\BITS".ToLower())) { lsR = "false"; }
                // These two Class patterns end partway through a GUID, so they match any class key
                // whose GUID begins with those characters.
                if (lsPN.Contains("\\SYSTEM\\CurrentControlSet\\Control\\Class\\{533c5".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\SYSTEM\\CurrentControlSet\\Control\\MUI\\UILanguages".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\SYSTEM\\CurrentControlSet\\Control\\Class\\{53487".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\SYSTEM\\CurrentControlSet\\Services\\SharedAccess\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("Microsoft\\Windows\\CurrentVersion\\Shell Extensions\\Cached".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Classes\\PackagedCom\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Control Panel\\NotifyIconSettings\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\AppModel\\StagingInfo\\".ToLower())) { lsR = "false"; }

                if (lsPN.Contains("\\Microsoft\\Windows NT\\CurrentVersion\\AppCompatFlags\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\MsixRegistryCompatibility\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Provisioning\\Sessions\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Software\\Microsoft\\EdgeWebView\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Software\\Classes\\MSEdgeHTM\\".ToLower())) { lsR = "false"; }

                if (lsPN.Contains("\\Software\\Microsoft\\Windows\\CurrentVersion\\CloudStore".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Wbem\\Tracing\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Internet explorer\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Microsoft Edge".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\SecurityManager\\CapAuthz\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\AppModel\\StateRepository\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\Appx\\AppxAllUserStore\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows NT\\CurrentVersion\\AppCompatFlags\\".ToLower())) { lsR = "false"; }

                if (lsPN.Contains("\\classes\\batfile".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\microsoft\\multimedia\\audio\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\microsoft\\windows\\currentversion\\mmdevices\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\microsoft\\windows\\currentversion\\uninstall\\connection manager".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\microsoft\\windows nt\\volatilenotifications".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\windows nt\\currentversion\\volatilenotifications\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\windows nt\\currentversion\\schedule\\taskcache\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\windows search\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\classes\\installer\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\microsoft\\windows\\currentversion\\diagnostics\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\microsoft\\authcookies\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\microsoft\\identitycrl".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\microsoft\\windows\\currentversion\\wosc\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\software\\microsoft\\windows defender".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\windows\\currentversion\\installer\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\windows defender\\threats".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\windows\\currentversion\\cloudstore\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\onedrive\\accounts\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\windows\\currentversion\\vfuprovider\\starttime".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\windows\\currentversion\\activitydatamodel\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\windows\\windows error reporting\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\windows\\currentversion\\cloudactivesync\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\windows\\currentversion\\explorer\\aam".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\windows nt\\currentversion\\superfetch\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\windows nt\\currentversion\\terminal server".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\windows\\currentversion\\setup\\pnplockdownfiles".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\windows\\windowsselfhost".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\windows nt\\currentversion\\volatilenotifications".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\microsoft\\edge\\preferencemacs\\".ToLower())) { lsR = "false"; }


                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\AppListBackup".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Software\\Microsoft\\SystemCertificates\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\SystemCertificates\\AuthRoot\\".ToLower())) { lsR = "false"; }
                // Matches every AppModel key under CurrentVersion in any hive, including the
                // StagingInfo and StateRepository subkeys.
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\AppModel\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\BITS".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\ClickNote".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\Census".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\Fcon".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\FileExplorer".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\InstallService".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\OneSettings\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\SharedDLLs".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\WaaSAssessment".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\MobileOptionPack".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\UpdatePlatform".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\WebCheck".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\WinBio".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\WindowsSelfHost\\ClientState".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\WindowsUpdate\\Orchestrator\\USOShared\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\WAB".ToLower())) { lsR = "false"; }
                // This pattern is broad: every key under Microsoft\Windows NT\CurrentVersion, in
                // any hive, is excluded. For keys under that path, the narrower Windows
                // NT\CurrentVersion checks above do not change the result.
                if (lsPN.Contains("\\Microsoft\\Windows NT\\CurrentVersion\\".ToLower())) { lsR = "false"; }
                if (lsPN.Contains("\\Microsoft\\Windows\\CurrentVersion\\UFH\\".ToLower())) { lsR = "false"; }



                // lsSection is compared case-sensitively, and any registry item from the
                // WindowsWinSxS section is excluded whatever its path.
                if (lsSection == "WindowsWinSxS") { lsR = "false"; }

                // These section names come from the SectionType enum member names through
                // ToString, so renaming one of those members changes which lsSection text matches.
                // In each of the three sections the section and value are logged first. A value
                // that contains "\edge" once lowered is then excluded.
                if (lsSection == SectionType.HKCRCLSID.ToString())
                {
                    writeToLogFileX("robottaskgetdatasnashotscontentvalid: " + lsSection + "=" + lsValue, ClueLogLevel._2_INFO);
                    // lsValue must be non-null in these sections, because it is lowered
                    // unconditionally once the section matches.
                    if (lsValue.ToLower().Contains("\\edge")) { lsR = "false"; }
                }
                if (lsSection == SectionType.HKCRProgId.ToString())
                {
                    writeToLogFileX("robottaskgetdatasnashotscontentvalid: " + lsSection + "=" + lsValue, ClueLogLevel._2_INFO);
                    if (lsValue.ToLower().Contains("\\edge")) { lsR = "false"; }
                }
                if (lsSection == SectionType.HKCRTypeLib.ToString())
                {
                    writeToLogFileX("robottaskgetdatasnashotscontentvalid: " + lsSection + "=" + lsValue, ClueLogLevel._2_INFO);
                    if (lsValue.ToLower().Contains("\\edge")) { lsR = "false"; }
                }



                // lsName is uppercased so that the match against this fixed GUID ignores the case
                // of the name.
                if (lsName.ToUpper().Contains("{31D77FA0-5792-11D0-AC29-00608C84BE1F}")) { lsR = "false"; }

                // Logs the section and value for every registry item, after all registry checks
                // except the long CLSID path test below.
                writeToLogFileX("robottaskgetdatasnashotscontentvalid: " + lsSection + "=" + lsValue, ClueLogLevel._2_INFO);

                // Three conditions must all hold: the path starts with HKEY_CURRENT_USER\CLSID\{
                // (compared in upper case), is longer than 150 characters, and ends with "}". A
                // 151-character path of that shape is excluded, while one of exactly 150
                // characters passes this check.
                if (lsPath.ToUpper().StartsWith("HKEY_CURRENT_USER\\CLSID\\{") && lsPath.Length > 150 && lsPath.ToLower().EndsWith("}")) { lsR = "false"; }

            }


            // Network items are judged by process name, remote address, port and company, and the
            // delete mark from the top still applies. lsExe, lsRemoteIP and lsCompany are used
            // without null checks.
            if (lsType.ToLower() == "network")
            {
                // The whole executable name must match, ignoring case. "MSEdge.exe" matches, but a
                // full path ending in msedge.exe does not; the WebView check below uses Contains
                // instead.
                if (lsExe.ToLower() == "msedge.exe") { lsR = "false"; }
                if (lsExe.ToLower() == "remotely_desktop.exe") { lsR = "false"; }
                if (lsExe.ToLower() == "microsoftedgeupdate.exe") { lsR = "false"; }

                if (lsRemoteIP.StartsWith("192.168".ToLower())) { lsR = "false"; }
                if (lsRemoteIP.StartsWith("10.".ToLower())) { lsR = "false"; }
                if (lsRemoteIP.StartsWith("8.8.8.8".ToLower())) { lsR = "false"; }
                if (lsRemoteIP.StartsWith("8.8.4.4".ToLower())) { lsR = "false"; }
                if (lsRemoteIP.StartsWith("0.0.0.0".ToLower())) { lsR = "false"; }
                if (lsRemoteIP.StartsWith("224.0.0.".ToLower())) { lsR = "false"; }
                // Any address containing a colon is excluded, which includes every IPv6 address in
                // its usual text form.
                if (lsRemoteIP.Contains(":".ToLower())) { lsR = "false"; }
                // The port is compared as text, so only exactly "53" matches; "053" or " 53" would
                // not.
                if (lsRemotePort == "53") { lsR = "false"; }
                if (lsExe.ToLower().Contains("msedgewebview2.exe")) { lsR = "false"; }
                // Any connection whose company text contains "microsoft", in any case, is excluded
                // whatever its address or port.
                if (lsCompany.ToLower().Contains("Microsoft".ToLower())) { lsR = "false"; }
            }

            // Event-log items are matched only by the start of the lowered source name, so every
            // provider whose name begins with one of these prefixes is excluded. For example,
            // Microsoft-Windows-Crypto-DPAPI falls under the Crypto prefix. lsSource must be
            // non-null.
            if (lsType.ToLower() == "eventlog")
            {
                if (lsSource.ToLower().StartsWith("Microsoft-Windows-WMI-Activity".ToLower())) { lsR = "false"; }
                if (lsSource.ToLower().StartsWith("Microsoft-Windows-Crypto".ToLower())) { lsR = "false"; }
                if (lsSource.ToLower().StartsWith("Microsoft-Windows-Bits".ToLower())) { lsR = "false"; }
            }

            // Applications are judged by name, executable path and command line, all lowered
            // without null checks. Most name tests use Contains, so a pattern also matches inside
            // longer names or full paths.
            if (lsType.ToLower() == "applications")
            {
                // With no leading backslash, any name that contains ngen.exe is excluded, whether
                // it is a bare file name or a full path.
                if (lsName.ToLower().Contains("ngen.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("BackgroundTaskHost.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("WerFault.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("WmiApSrv.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("SearchFilterHost.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("SearchProtocolHost.exe".ToLower())) { lsR = "false"; }
                // StartsWith tests require the name itself to begin with the executable. A name
                // given as a full path, such as "c:\windows\system32\conhost.exe", is not caught
                // by these, though the Contains tests still apply to it.
                if (lsName.ToLower().StartsWith("conhost.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().StartsWith("deliveries_setup.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().StartsWith("deliveries_setup_runasuserservice.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().StartsWith("registrysnapshot.exe".ToLower())) { lsR = "false"; }

                if (lsName.ToLower().StartsWith("usoclient.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().StartsWith("mousocoreworker.exe".ToLower())) { lsR = "false"; }

                if (lsName.ToLower().StartsWith("uieorchestrator.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().StartsWith("taskhostw.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().StartsWith("msedgewebvie.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().StartsWith("eventlog.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("edge".ToLower())) { lsR = "false"; }
                // The executable path is checked too, not only the name, so any application run
                // from a path containing "edge" is excluded.
                if (lsExecutablePath.ToLower().Contains("edge".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("tiworker".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("svchost".ToLower())) { lsR = "false"; }

                if (lsName.ToLower().StartsWith("uieorchestrator.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().StartsWith("taskhostw.exe".ToLower())) { lsR = "false"; }

                if (lsName.ToLower().StartsWith("msedgewebvie.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().StartsWith("eventlog.exe".ToLower())) { lsR = "false"; }


                if (lsName.ToLower().Contains("edge".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("tiworker".ToLower())) { lsR = "false"; }

                if (lsName.ToLower().Contains("trustedinstaller".ToLower())) { lsR = "false"; }


                if (lsName.ToLower().Contains("wermgr".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("runtimebroker".ToLower())) { lsR = "false"; }
                // This is a broad substring test: any name containing "reg", such as regedit.exe
                // or regsvr32.exe, is excluded.
                if (lsName.ToLower().Contains("reg".ToLower())) { lsR = "false"; }

                if (lsName.ToLower().Contains("dllhost".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("dismhost".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("directxdatabaseupdater".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("backgroundtransferhost".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("devicecensus".ToLower())) { lsR = "false"; }
                // This is a substring test, so any name that contains the letters sc.exe matches,
                // not only sc.exe itself; for example, misc.exe also matches.
                if (lsName.ToLower().Contains("sc.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("sppsvc.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("gamebar".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("gamebarftserver".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("identity_helper".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("rundll32".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("wmiadap".ToLower())) { lsR = "false"; }

                if (lsName.ToLower().Contains("compattelrunner".ToLower())) { lsR = "false"; }
                // Command-line checks catch processes launched from a WindowsApps folder, or whose
                // arguments contain the service and agent strings listed next. These processes are
                // excluded even when their names pass every name check.
                if (lsCommandLine.ToLower().Contains("\\windowsapps\\".ToLower())) { lsR = "false"; }

                if (lsCommandLine.ToLower().Contains("remotely_service".ToLower())) { lsR = "false"; }
                if (lsCommandLine.ToLower().Contains("remotely_agent".ToLower())) { lsR = "false"; }
                if (lsCommandLine.ToLower().Contains("restartRemotelyService".ToLower())) { lsR = "false"; }

                if (lsName.ToLower().Contains("mscorsvw.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("wmiprvse.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("\\ngen.exe".ToLower())) { lsR = "false"; }
                if (lsCommandLine.ToLower().Contains("\\ngen.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("ApplicationFrameHost.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("\\SystemSettings.exe".ToLower())) { lsR = "false"; }
                if (lsName.ToLower().Contains("\\MsMpEng.exe".ToLower())) { lsR = "false"; }
            }

            // The exit log shows the final verdict text before it is converted.
            writeToLogFile(" robottaskGetDataSnapshotsContentValid return " + lsR, ClueLogLevel._2_INFO);
            // lsR only ever holds "true" or "false", so this maps it directly to the bool result.
            if (lsR == "false")
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }

}
