/*
 * Turns raw device, order and directory values into display strings for the web views: image file
 * names for login, online state, printers, PCs and operating systems, lead and verdict labels, a
 * small German wording table and a query-string lookup. Most methods start from a default and run
 * a chain of independent if-checks, so a later matching check overwrites an earlier one and the
 * order of the checks decides the result. Parse failures are swallowed by empty catch blocks and
 * leave the default in place. GetImageForPC feeds GetLargeImageForPC, and the labels from
 * getPatchVerdict are mapped to sort keys and colours by getPatchVerdictOrder and
 * getPatchVerdictColor.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;
using System.Net.Http;
using System.Net.Http.Headers;

namespace elements
{
    public partial class clsString
    {
        #region Login

        //
        // get the login image with a little bit of a variation, depened on the time of the day
        //
        public string GetImageForLogin()
        {
            // A new Random is created per call, and Next(0, 7) yields 0 to 6, so the daytime
            // default is one of robot00.png to robot06.png.
            Random l_rng = new Random();
            // The checks below run in order and each match replaces the name, so the seasonal
            // rules beat the night rule, e.g. 20:00 on 20 December gives a Christmas image, not a
            // sleeping one.
            string l_login_img = "robot0" + l_rng.Next(0, 7).ToString() + ".png";

            // after 6 pm
            if (DateTime.Now > Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-ddT18:00:00"))){ l_login_img = "robotsleeping0" + l_rng.Next(0, 4).ToString() + ".png"; }

            // before 6 am
            if (DateTime.Now < Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-ddT06:00:00"))) { l_login_img = "robotsleeping0" + l_rng.Next(0, 4).ToString() + ".png"; }

            // october
            if (DateTime.Now.Month == 10) { if (DateTime.Now.Day > 15) { l_login_img = "robothalloween.png"; } }

            // december
            if (DateTime.Now.Month == 12) { if (DateTime.Now.Day > 14) { l_login_img = "robotchristmas0" + l_rng.Next(0, 3).ToString() + ".png"; } }

            // The October image applies from the 16th and the December one from the 15th; the
            // December pick uses Next(0, 3), so 00 to 02, and the night pick Next(0, 4), so 00 to
            // 03.
            return l_login_img;
        }

        #endregion

        #region Wording

        //
        // get the building id of the computer
        //
        public static string GetBuildingId(string lsComputerId, string lsGeneralBuildingId, string lsProfileId, ref DataTable loGatewayTable, ref DataTable loBuildingComputerRelationTable, ref DataTable loGeneralTable, ref DataTable loProfileLocationTable)
        {
            // Sources in order of precedence: the general building id is the start value, any row
            // in the computer relation table replaces it (the last matching row wins), the gateway
            // mapping is tried only while the id is still empty, and the profile location is the
            // last fallback. An exception anywhere ends the search and returns whatever was found
            // so far; an empty string means no source matched.
            string l_building_id = lsGeneralBuildingId;
            try
            {
                // load the new location of the device
                foreach (DataRow l_row in loBuildingComputerRelationTable.Select("computer_id='" + lsComputerId + "'"))
                {
                    l_building_id = l_row["building_id"].ToString();
                }

                // Reached only when the general id was empty and no relation row gave a value; the
                // gateway table row for this computer supplies the gateway value used to find a
                // configured gateway.
                if (l_building_id == "")
                {
                    // newly installed machines - map them based on the gateway
                    foreach (DataRow l_row in loGatewayTable.Select("id='" + lsComputerId + "'"))
                    {
                        // get the id of the gateway
                        string l_gateway = "";
                        // General settings named p2pgateway plus a suffix hold text in svalue; the
                        // first one whose svalue contains this computer's gateway value decides
                        // the suffix, e.g. sName p2pgateway3 gives suffix 3.
                        foreach (DataRow l_gw in loGeneralTable.Select("sname like 'p2pgateway%'"))
                        {
                            if (l_gw["svalue"].ToString().Contains(l_row["gateway"].ToString()))
                            {
                                // Only the suffix is kept, because it links this gateway to the
                                // setting p2pbuilding plus the same suffix.
                                l_gateway = l_gw["sName"].ToString().Replace("p2pgateway", "");
                                break;
                            }
                        }

                        // get the building id now
                        if (l_gateway != "")
                        {
                            // With suffix 3 this looks up sname p2pbuilding3; its sValue becomes
                            // the building id, the last matching row winning.
                            foreach (DataRow l_buil in loGeneralTable.Select("sname='p2pbuilding" + l_gateway + "'"))
                            {
                                l_building_id = l_buil["sValue"].ToString();
                            }
                        }
                    }
                }

                // the machines location is not defined - try to get something
                if (l_building_id == "")
                {
                    try
                    {
                        // Takes the first row of the profile setting profbui plus the profile id;
                        // when no row exists, indexing [0] throws and the inner catch keeps the id
                        // empty.
                        l_building_id = loProfileLocationTable.Select("sName='profbui" + lsProfileId + "'")[0]["sValue"].ToString();
                    }
                    catch
                    {
                        // didn't work
                    }
                }
            }
            catch
            {

            }
            return l_building_id;
        }

        //
        // get the lead from the status of a order
        //
        public static string GetLeadFromStatus(int liStatus, string lsProviderName, DataTable loOrderClientMetaTable)
        {
            // Default lead for any status not listed in the switch and not overridden by a
            // setting.
            string l_lead = "customer";

            // Fixed status numbers: 8, 20, 50, 60 and 68 give the provider the lead, 5 and 66 the
            // application; every other status keeps customer.
            switch (liStatus)
            {
                case 8:
                case 20:
                case 50:
                case 60:
                case 68:
                    l_lead = lsProviderName;
                    break;
                case 5:
                case 66:
                    l_lead = "application";
                    break;
            }

            // A client setting orderlead plus the status number overrides the fixed mapping, the
            // last matching row winning; e.g. status 5 with a row orderlead5 = customer returns
            // customer instead of application.
            foreach (DataRow l_row in loOrderClientMetaTable.Select("sname='orderlead" + liStatus.ToString() + "'"))
            {
                l_lead = l_row["sValue"].ToString();
            }

            // A configured value equal to this literal is replaced by the provider name the caller
            // passes in.
            if (l_lead == "fentatia")
            {
                l_lead = lsProviderName;
            }

            return l_lead;
        }

        //
        // check for chinese char
        //
        public static bool IsChinese(string text)
        {
            // Returns true on the first character whose Unicode category is OtherLetter. That
            // category covers letters of scripts without case, which includes Chinese but also
            // other scripts such as Japanese kana, Arabic or Thai. An empty string returns false;
            // a null string throws on text.Length.
            bool l_return = false;
            for (int i = 0; i < text.Length; i++)
            {
                if (char.GetUnicodeCategory(text[i]) ==
                    System.Globalization.UnicodeCategory.OtherLetter)
                {
                    l_return = true;
                    break;
                }
            }
            return l_return;
        }

        //
        // get the lead from the current status - this allows to handle special wordings
        //
        public static string GetLeadFromOrderStatus(string lsOrderStatusId, string lsUATStatus, string lsInternal, string lsTargetLead, string lsPosponeDate, bool lbEnableKanban, string lsProvidername, string lsCustomerName)
        {
            string l_lead = "";

            // The lowercased provider name is the lead for any status id not listed in the switch.
            l_lead = lsProvidername.ToLower();
            // Status ids are compared lowercased, so the case labels must stay lowercase to match.
            // An empty lead means nobody holds the order, and the postpone step below is then
            // skipped.
            switch (lsOrderStatusId.ToLower())
            {
                case "739a9bbc-5e83-416f-886a-fb4baf174af2": l_lead = ""; break; // cancelled
                case "639a9bbc-5e83-416f-886a-fb4baf174af2": l_lead = "customer"; break; // Delivery Agreed
                case "c285ef2a-8872-4dc2-a906-a10ce2863e7a": l_lead = "application"; break; // application/UAT
                case "89cf0855-361d-40b7-81ad-87ab3af35b7d": l_lead = "customer"; break; // were delivered
                case "99cf0855-361d-40b7-81ad-87ab3af35b7d": l_lead = "customer"; break; // were delivered
                case "a3b79d50-0aa5-4c23-8f8d-b879d569c8a7": l_lead = "customer"; if (lsUATStatus == "20") { l_lead = "application"; } break; // x were delivered
                case "c933272a-4eaa-4252-9f02-73582e19dab1": l_lead = ""; break; // x were delivered
                case "96a5b757-674a-4c37-b95c-d2cfa3ad256a": l_lead = ""; break; // x were delivered
                case "3b5ed017-e50f-4148-b74a-ca2ec034d50b": l_lead = ""; break; // x were delivered
                case "13b851f8-10dd-4d5b-83ab-ea8f62f1d188": l_lead = ""; break; // x were delivered
            }

            // change kanban - postpone
            if (l_lead != "" & lsTargetLead != "")
            {
                // Postponing needs both a current lead and a target lead. An unparsable postpone
                // date falls back to yesterday, which keeps the lead unchanged; only a parsed date
                // still in the future hands the lead to the target.
                DateTime l_postpone_date = DateTime.Now.AddDays(-1);
                try { l_postpone_date = Convert.ToDateTime(lsPosponeDate); } catch { }
                if (DateTime.Now < l_postpone_date) { l_lead = lsTargetLead; }
            }

            // remove the lead from the order if it's an internal order
            if (lsInternal == "customer" & l_lead.ToLower() == lsProvidername.ToLower()) { l_lead = "customer"; }

            // The internal-order rule runs after postponing, so for internal orders a target lead
            // equal to the provider name (ignoring case) is also turned into customer.
            return l_lead;
        }

        //
        // calculate the verdict for the computer reboot
        //
        public static string GetVerdictForReboot(string lsLastReboot, string lsLastPing, string lsLastPatch, string lsPatchingRebootDays, string lsHostDeadDays)
        {
            string l_verdict = "";
            // Labels carry a leading digit: 1bad, 2warning, 4good; the result starts as 4good.
            l_verdict = "4good";

            // get all the data
            DateTime l_last_reboot = Convert.ToDateTime("2000-01-01");
            // 2000-01-01 stands for a missing or unparsable date; the ping checks below compare
            // against it.
            DateTime l_last_ping = Convert.ToDateTime("2000-01-01");
            DateTime l_last_patch = Convert.ToDateTime("2000-01-01");

            try { l_last_reboot = Convert.ToDateTime(lsLastReboot); } catch { }
            try { l_last_ping = Convert.ToDateTime(lsLastPing); } catch { }
            try { l_last_patch = Convert.ToDateTime(lsLastPatch); } catch { }

            // Defaults when parsing fails: host dead days 0, patching reboot days 30, reboot age
            // 0.
            int l_host_dead_days = 0;
            int l_patching_reboot_days = 30;
            int l_last_reboot_days = 0;

            try { l_host_dead_days = Convert.ToInt32(lsHostDeadDays); } catch { }
            try { l_patching_reboot_days = Convert.ToInt32(lsPatchingRebootDays); } catch { }
            // Convert.ToInt32 rounds the fractional day count to the nearest whole number, so a
            // reboot 8.6 days ago counts as 9; with the default reboot date the age is the days
            // since 2000-01-01. The age then drives the next steps: more than 8 days gives
            // 2warning when the reboot limit is positive, more than the limit gives 1bad, e.g. 40
            // days with limit 30 gives 1bad.
            try { l_last_reboot_days = Convert.ToInt32((DateTime.Now - l_last_reboot).TotalDays); } catch { }

            // if we are warning about patches
            try { if (l_patching_reboot_days > 0 & l_last_reboot_days > 8) { l_verdict = "2warning"; } } catch { }

            // set bad
            try { if (l_last_reboot_days > l_patching_reboot_days) { l_verdict = "1bad"; } } catch { }

            // check ping check
            if (l_last_ping != Convert.ToDateTime("2000-01-01")) { if ((DateTime.Now - l_last_ping).TotalDays > l_host_dead_days) { l_verdict = "4good"; } }

            // check 30 day reboot policy
            if (l_last_ping != Convert.ToDateTime("2000-01-01")) { if ((DateTime.Now - l_last_ping).TotalDays > l_patching_reboot_days) { l_verdict = "4good"; } }

            // check last basic
            if ((DateTime.Now - l_last_ping).TotalDays > l_host_dead_days) { l_verdict = "4good"; }

            // if pending reboot for patch and new patch also include reboot in verdict
            if (l_last_patch > l_last_reboot) { l_verdict = "2warning"; }

            // The patch check runs last: a patch date later than the last reboot returns 2warning
            // regardless of the earlier steps, while two dates both left at 2000-01-01 are equal
            // and skip it.
            return l_verdict;
        }

        //
        // get the online image for the computer
        //
        public string GetImageForOnline(DateTime? ldLastPingDate, int liMinutesOffline, int liDaysDead, bool lbWireless = false, string lsDoNotDisturb = "", string lsTokenError = "", string lsWorkstationName = null, string lsUserName = null, string lsDomain = null)
        {
            // Builds the name in stages: base state (off, on or dead), then logon and wireless
            // suffixes only for online devices, then do-not-disturb, which replaces any on or off
            // variant (dropping logon and wireless) but leaves dead alone, and finally a non-empty
            // token error, which returns broken.svg over everything. A null ldLastPingDate makes
            // .Value throw and the catch keeps power_off.svg.
            string l_image = "power_off.svg";

            // get the status
            try
            {
                // Online when the last ping plus the allowed offline minutes is still in the
                // future, e.g. a ping 3 minutes ago with liMinutesOffline 5.
                if (ldLastPingDate.Value.AddMinutes(liMinutesOffline) > DateTime.Now) { l_image = "power_on.svg"; }
                TimeSpan ts = DateTime.Now - ldLastPingDate.Value;
                // The dead check runs after the online check and overrides it; the day count is
                // rounded by Convert.ToInt32, so 2.6 days counts as 3 and is dead when liDaysDead
                // is 2.
                if (Convert.ToInt32(ts.TotalDays) > liDaysDead) { l_image = "power_dead.svg"; }
            }
            catch { }

            // we are online and someone has logged on
            if (l_image == "power_on.svg" & lsUserName != null && lsUserName.ToString() != "" ) { l_image = "power_on_logon.svg"; }

            // wireless icon
            if (l_image.Contains("power_on")) { if (lbWireless == true) { if (l_image.Contains("_on_logon")) { l_image = "power_on_logon_wireless.svg"; } else { l_image = "power_on_wireless.svg"; } } }

            // donotdisturb
            if (lsDoNotDisturb == "true") { if (l_image.Contains("power_on")) { l_image = "power_on_donotdisturb.svg"; } else if (l_image.Contains("power_off")) { l_image = "power_off_donotdisturb.svg"; } }

            // comodotoken
            if (lsTokenError != "") { l_image = "broken.svg"; }

            // return the image
            return l_image;
        }

        //
        // simple wording translation
        //
        public string Translate(string lsValue, string lsLanguage)
        {
            // Only the language german (any case) is translated, and values match ignoring case;
            // any other value or language returns the input unchanged with its original casing.
            string l_wording = lsValue;
            if (lsLanguage.ToLower() == "german")
            {
                switch (lsValue.ToLower())
                {
                    case "request": l_wording = "Anfrage"; break;
                    case "investigation": l_wording = "Prüfung"; break;
                    case "offer": l_wording = "Angebot"; break;
                    case "confirmation": l_wording = "Bestätigung"; break;
                    case "working": l_wording = "In Bearbeitung"; break;
                    case "delivered": l_wording = "Geliefert"; break;
                    case "accepted": l_wording = "Angenommen"; break;
                    case "rejected": l_wording = "Abgelehnt"; break;
                    case "cancelled": l_wording = "Abgebrochen"; break;
                    case "interrupted": l_wording = "Unterbrochen"; break;
                }
            }

            return l_wording;
        }

        // get the value of the parameter
        public static string getParameterValue(string lsURL, string lsName)
        {
            // Returns the empty string when the name is not present.
            string l_value = "";

            string l_paramstring = "";
            // Takes everything after the first question mark; without one, IndexOf returns -1, so
            // the whole string is treated as the query.
            try { l_paramstring = lsURL.Substring(lsURL.IndexOf("?") + 1); } catch { }
            // Replace is case-sensitive, so only these exact spellings are decoded; "%3B" or "%3d"
            // stay as they are. "&amp;" covers HTML-encoded links.
            l_paramstring = l_paramstring.Replace("%3b", ";");
            l_paramstring = l_paramstring.Replace("&amp;", "&");
            l_paramstring = l_paramstring.Replace("%3D", "=");

            string[] l_parameter;
            // Splits into key=value pairs; pairs without an equals sign are ignored.
            l_parameter = l_paramstring.Split(Convert.ToChar("&"));
            foreach (string l_param in l_parameter)
            {
                if (l_param.Contains("="))
                {
                    string l_key = "";
                    string l_val = "";
                    // Only the text between the first and second equals sign is kept, so a=b=c
                    // gives b. Keys match ignoring case and a repeated key keeps its last value,
                    // e.g. ?ID=1&amp;id=7 with name id returns 7.
                    try { l_key = l_param.Split(Convert.ToChar("="))[0]; } catch { }
                    try { l_val = l_param.Split(Convert.ToChar("="))[1]; } catch { }
                    if (l_key.ToLower() == lsName.ToLower()) { l_value = l_val; }
                }
            }

            return l_value;
        }

        // get the patch verdict for the device
        public static string getPatchVerdict(string lsImageOnline, int liTotalPatches, int liOpenPatches, string lsFreeBytes, int liMinFree, int liLimitBad, int liLimitVeryBad, int liLastRebootDays, int liPatchingRebootDays, string lsLastChangeTime, string lsOperatingSystem, string lsOSVersion)
        {
            // Verdict steps run in order and later ones overwrite: patch limits, reboot age,
            // missing change time, end-of-life (only while still Good), then low disk space, which
            // wins over everything. Patch limits apply only when the online image name has no dead
            // in it and at least one patch is known, e.g. limits 5 and 10 give Good for 3 open,
            // Warning for 7 and Bad for 12; with no patches it stays Unknown.
            string l_verdict = "Unknown";

            // work on the patch limits
            try { if (lsImageOnline.ToString().ToLower().Contains("dead") == false) { if (liTotalPatches > 0) { if (liOpenPatches > liLimitBad) { if (liOpenPatches > liLimitVeryBad) { l_verdict = "Bad"; } else { l_verdict = "Warning"; } } else { l_verdict = "Good"; } } } } catch { }

            // go on reboot from days
            try { if (liLastRebootDays > liPatchingRebootDays) { l_verdict = "Reboot"; } } catch { }

            // if there was no change time, go outdated, no ping since ever - should use it only if there is no patch in scan
            if (lsLastChangeTime == "") { l_verdict = "Outdated"; }

            // check for EOL OS
            if (l_verdict == "Good")
            {
                // The Windows version comes from GetWindowsVersionFromBuild with the same OS name
                // and version that were passed in.
                string l_windows_version = GetWindowsVersionFromBuild(lsOperatingSystem, lsOSVersion);

                // Non-server systems whose version is in this list become EOL; server names skip
                // the list and rely on the 2008 and 2003 checks below, which are case-sensitive
                // substring matches on the OS name.
                if (lsOperatingSystem.ToLower().Contains("server") == false)
                {
                    if (l_windows_version == "1507" | l_windows_version == "1511" | l_windows_version == "1607" | l_windows_version == "1703" | l_windows_version == "1709")
                    {
                        l_verdict = "EOL";
                    }
                }
                if (lsOperatingSystem.Contains("2008") == true) { l_verdict = "EOL"; }
                if (lsOperatingSystem.Contains("2003") == true) { l_verdict = "EOL"; }
            }

            // check for minimum free disk space
            Int64 l_freebytes = -1;
            // liMinFree counts units of 1024 × 1024 × 1024 bytes: 10 gives 10,737,418,240 bytes.
            // Each factor is converted to Int64 before multiplying, so the product is computed in
            // 64-bit arithmetic.
            Int64 l_minfreebytes = Convert.ToInt64(liMinFree) * Convert.ToInt64(1024) * Convert.ToInt64(1024) * Convert.ToInt64(1024);

            // An unparsable free-bytes value leaves -1, which skips the disk check; a parsed value
            // below the minimum sets full.
            try { l_freebytes = Convert.ToInt64(lsFreeBytes); } catch { }
            if (l_freebytes != -1) { if (l_freebytes < l_minfreebytes) { l_verdict = "full"; } }

            return l_verdict;
        }

        //
        // function to order the values in different kanban views
        //
        public static int getPatchVerdictOrder(string lsVerdict)
        {
            // Maps the labels from getPatchVerdict to sort keys ignoring case: full, eol,
            // outdated, reboot and bad get the lowest numbers, good the highest, and any other
            // text 0.
            int l_order = 0;
            switch (lsVerdict.ToLower())
            {
                case "unknown": l_order = 30; break;
                case "bad": l_order = 11; break;
                case "warning": l_order = 15; break;
                case "good": l_order = 50; break;
                case "reboot": l_order = 10; break;
                case "outdated": l_order = 9; break;
                case "eol": l_order = 8; break;
                case "full": l_order = 7; break;
            }
            return l_order;
        }

        //
        // get color for verdict
        //
        public static string getPatchVerdictColor(string lsVerdict)
        {
            // Labels match ignoring case; colours come from GetChartColor with index 0 for good, 2
            // for warning and 1 for every other known problem label, while unknown is grey and
            // anything else transparent.
            string l_color = "transparent";

            switch (lsVerdict.ToLower())
            {
                case "unknown": l_color = "#aaaaaa"; break;
                case "outdated": l_color = clsString.GetChartColor(1); break;
                case "eol": l_color = clsString.GetChartColor(1); break;
                case "full": l_color = clsString.GetChartColor(1); break;
                case "reboot": l_color = clsString.GetChartColor(1); break;
                case "good": l_color = clsString.GetChartColor(0); break;
                case "warning": l_color = clsString.GetChartColor(2); break;
                case "bad": l_color = clsString.GetChartColor(1); break;
            }

            return l_color;
        }

        // get a date from the hexstring that comes from ad
        public DateTime GetDateFromHexString(string lsValue)
        {
            // 1601-01-01 is both the base date of the value and the result for empty or unparsable
            // input.
            DateTime ld_return = Convert.ToDateTime("1601-01-01");

            if (lsValue != "")
            {
                try
                {
                    // Reads 16 hex digits as 8 bytes in little-endian order: the pair at index 0
                    // is the lowest byte and the pair at index 14 the highest, each weighted by
                    // 256 to the power of its position. The count is in 100-nanosecond ticks, so
                    // dividing by 10,000,000 × 86,400 gives fractional days, e.g. 864,000,000,000
                    // ticks is 1 day. Shorter strings or non-hex digits throw and keep the
                    // default.
                    double l_timeticks = Convert.ToDouble(
                            int.Parse(lsValue.Substring(14, 2), NumberStyles.HexNumber) * (Int64)Math.Pow(256, 7) +
                           int.Parse(lsValue.Substring(12, 2), NumberStyles.HexNumber) * (Int64)Math.Pow(256, 6) +
                           int.Parse(lsValue.Substring(10, 2), NumberStyles.HexNumber) * (Int64)Math.Pow(256, 5) +
                           int.Parse(lsValue.Substring(8, 2), NumberStyles.HexNumber) * (Int64)Math.Pow(256, 4) +
                           int.Parse(lsValue.Substring(6, 2), NumberStyles.HexNumber) * (Int64)Math.Pow(256, 3) +
                           int.Parse(lsValue.Substring(4, 2), NumberStyles.HexNumber) * (Int64)Math.Pow(256, 2) +
                           int.Parse(lsValue.Substring(2, 2), NumberStyles.HexNumber) * (Int64)Math.Pow(256, 1) +
                           int.Parse(lsValue.Substring(0, 2), NumberStyles.HexNumber)) / ((Int64)(10000000) * (Int64)(86400));

                    // Adding fractional days keeps the time of day in the result.
                    ld_return = Convert.ToDateTime("1601-01-01").AddDays(l_timeticks);
                }
                catch { }
            }

            return ld_return;
        }

        //
        // get the printer image
        //
        public string GetImageForPrinter(string lsPrinterType)
        {
            // Case-sensitive substring checks where later ones win, so a type containing both
            // label and virtual gets the virtual image.
            string l_image = "printer.svg";
            if (lsPrinterType.Contains("ink")) { l_image = "printer_ink.svg"; }
            if (lsPrinterType.Contains("label")) { l_image = "printer_label.svg"; }
            if (lsPrinterType.Contains("virtual")) { l_image = "printer_virtual.svg"; }

            return l_image;
        }

        //
        // get the owner of the pc
        //
        public string GetPCOwner(string lsLastLoggedInUser, string lsLogin, string lsFriendlyName, string lsServerApplicationPath, bool lbIncludeImage)
        {
            // Starts from the last logged-in user unless it contains admin in any case; a null
            // argument throws on ToLower.
            string l_owner = "";

            // get the default user from the last logged in user field
            if (lsLastLoggedInUser.ToLower().Contains("admin") == false)
            {
                if (lsLastLoggedInUser.ToString().Contains("\\"))
                {
                    // Drops the domain part before the backslash, e.g. DOMAIN\jdoe gives jdoe.
                    l_owner = lsLastLoggedInUser.Substring(lsLastLoggedInUser.IndexOf("\\") + 1);
                }
                else
                {
                    l_owner = lsLastLoggedInUser;
                }
            }

            // set usage to crm if we found one
            if (lsLogin != "")
            {
                // A non-empty login replaces the logged-in user, shown as friendly name plus
                // lowercased login when a friendly name exists.
                l_owner = lsLogin;

                if (lsFriendlyName != "")
                {
                    l_owner = lsFriendlyName + " (" + lsLogin.ToLower() + ")";
                }
            }

            // final cleanup
            if (l_owner.ToString().Contains("\\")) { try { l_owner = l_owner.Substring(l_owner.ToString().IndexOf("\\") + 1); } catch { } }
            // Capitalises the first letter only when the name is longer than 2 characters, its
            // first letter is lowercase and its second is not uppercase, e.g. jdoe becomes Jdoe.
            if (l_owner.Length > 2) { if (l_owner.Substring(0, 1) != l_owner.Substring(0, 1).ToUpper()) { if (l_owner.Substring(1, 1) == l_owner.Substring(1, 1).ToLower()) { l_owner = l_owner.Substring(0, 1).ToUpper() + l_owner.Substring(1); } } }
            // Any name with @ is lowercased in full, undoing the capitalisation, e.g. friendly
            // name Tester with login TEST@site gives tester (test@site).
            if (l_owner.Contains("@")) { l_owner = l_owner.ToLower(); }
            l_owner = l_owner.Trim();

            return l_owner;
        }

        //
        // don't ask me how this is working
        //
        public string GetLargeImageForPC(string lsHasBattery, string lsPCManufacturer, string lsPCModel, string lsOperatingSystem, string lsHasTouch, string lsIsWorkstation, DataTable loHardwareTable, string lsServerMapPath, string lsClientId)
        {
            // The small dashboard name from GetImageForPC picks the base 256-pixel picture; the
            // trailing dot in each check keeps host_n. from matching host_neo2. or host_nano., and
            // a tablet shares the notebook picture.
            string l_image = GetImageForPC(lsHasBattery, lsPCManufacturer, lsPCModel, lsOperatingSystem, lsHasTouch, lsIsWorkstation);
            // Later steps override in order: package image from the hardware table, model-name
            // images, phone and tablet images, and last a host_ plus model .jpg file in the
            // content images folder, which beats all. The hardware match uses the model with
            // spaces removed as PackageComment, and the ReleaseID _256.png under the client's
            // package folder is used only when that file exists.
            string l_img = "~/Content/images/host_d_256.png";

            // device images
            if (l_image.Contains("host_d.")) { l_img = "~/Content/images/host_d_256.png"; }
            if (l_image.Contains("host_w.")) { l_img = "~/Content/images/host_w_256.png"; }
            if (l_image.Contains("host_n.")) { l_img = "~/Content/images/host_n_256.png"; }
            if (l_image.Contains("host_t.")) { l_img = "~/Content/images/host_n_256.png"; }
            if (l_image.Contains("host_v.")) { l_img = "~/Content/images/host_v_256.png"; }
            if (l_image.Contains("host_s.")) { l_img = "~/Content/images/host_s_256.png"; }
            if (l_image.Contains("host_neo2.")) { l_img = "~/Content/images/model_default_neo2_256.png"; }
            if (l_image.Contains("host_nano.")) { l_img = "~/Content/images/model_default_nano_256.png"; }

            // get the image from the releases?
            if (lsPCModel != "") { try { foreach (DataRow l_row in loHardwareTable.Select("PackageComment='" + lsPCModel.Replace(" ", "") + "'")) { if (File.Exists(lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + l_row["ReleaseID"].ToString() + "_256.png")) { l_img = "~/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + l_row["ReleaseID"].ToString() + "_256.png"; } } } catch { } }

            // special model images
            if (lsPCModel.ToLower().Contains("surface")) { l_img = "~/Content/images/host_surface_256.png"; }
            // Manufacturer and model matches here ignore case and the last match wins, so a model
            // matching both the elitebook check and the elite-plus-x2 check gets the later image.
            if (lsPCManufacturer.ToLower().Contains("lenovo") & lsPCModel.ToLower().Contains("10t")) { l_img = "~/Content/images/host_thinkcentre_256.png"; }
            if (lsPCModel.ToLower().Contains("optiplex")) { l_img = "~/Content/images/host_optiplex_256.png"; }
            if (lsPCModel.ToLower().Contains("probook")) { l_img = "~/Content/images/host_probook_256.png"; }
            if (lsPCModel.ToLower().Contains("elitebook")) { l_img = "~/Content/images/host_elitebook_256.png"; }
            if (lsPCModel.ToLower().Contains("elite") & lsPCModel.ToLower().Contains("x2")) { l_img = "~/Content/images/host_spectre_256.png"; }

            // exchange device with smartphone
            if (lsOperatingSystem == "ios" | lsOperatingSystem == "osx") { if (lsPCModel.ToLower().Contains("iphone")) { l_img = "~/Content/images/model_default_iphone_256.png"; } }
            // The phone and tablet checks need the OS to be exactly ios or osx, compared
            // case-sensitively.
            if (lsOperatingSystem == "ios" | lsOperatingSystem == "osx") { if (lsPCModel.ToLower().Contains("ipad")) { l_img = "~/Content/images/model_default_ipad_256.png"; } }

            // check if the file exists?
            if (File.Exists(lsServerMapPath + "\\content\\images\\host_" + lsPCModel + ".jpg")) { l_img = "~/Content/images/host_" + lsPCModel + ".jpg"; }

            // The final file check puts the model text into the path as given, spaces and case
            // included.
            return l_img;
        }

        //
        // get the pc image for displaying in the modals
        //
        public static string GetImageForPC(string lsPCType)
        {
            // Exact, case-sensitive match on type names; any other type, including virtual or
            // iphone from GetPCTypeFromPC, gets the desktop image host_d.svg.
            string l_image = "";
            switch (lsPCType)
            {
                case "notebook": l_image = "host_n.svg"; break;
                case "tablet": l_image = "host_t.svg"; break;
                case "workstation": l_image = "host_w.svg"; break;
                case "server": l_image = "host_s.svg"; break;
                case "applenotebook": l_image = "apple.svg"; break;
                case "appledesktop": l_image = "apple.svg"; break;
                case "docking": l_image = "docking.svg"; break;

                default: l_image = "host_d.svg"; break;
            }
            return l_image;
        }

        //
        // get the pc image for the dashboards
        //     
        public string GetImageForPC(string lsHasBattery, string lsPCManufacturer, string lsPCModel, string lsOperatingSystem, string lsHasTouch, string lsIsWorkstation)
        {
            // Every check runs and the last match wins, so the model-name rules at the end beat OS
            // and manufacturer rules, e.g. a server OS on a model containing tower ends as
            // host_w.svg. lsHasBattery counts as a battery unless it is exactly false in any case,
            // so an empty value gives a notebook.
            string l_image = "host_d.svg";

            if (lsHasBattery.ToLower() != "false") { l_image = "host_n.svg"; }
            // Touch only matters for notebooks; for other machines lsIsWorkstation must parse as
            // an integer above 1 to give host_w.svg, and an unparsable value keeps the desktop.
            if (l_image == "host_n.svg") { if (lsHasTouch != "") { l_image = "host_t.svg"; } } else { try { if (Convert.ToInt32(lsIsWorkstation) > 1) { l_image = "host_w.svg"; } } catch { } }
            if (lsPCManufacturer.ToLower().Contains("vmware")) { l_image = "host_v.svg"; }
            if (lsPCModel.ToLower().Contains("vmware")) { l_image = "host_v.svg"; }
            if (lsPCModel.ToLower().Contains("virtual")) { l_image = "host_v.svg"; }
            if (lsPCManufacturer.ToLower().Contains("citrix")) { l_image = "host_v.svg"; }
            if (lsOperatingSystem.ToLower().Contains("docking")) { l_image = "docking.svg"; }
            if (lsPCModel.ToLower().Contains("iphone")) { l_image = "host_iphone.svg"; }
            if (lsOperatingSystem.ToLower().StartsWith("android")) { l_image = "host_android.svg"; }
            if (lsPCModel.ToLower().Contains("neo2")) { l_image = "host_neo2.svg"; }
            if (lsPCModel.ToLower().Contains("nano")) { l_image = "host_nano.svg"; }
            if (lsOperatingSystem.ToLower().Contains("osx")) { l_image = "apple.svg"; }
            if (lsOperatingSystem.ToLower().Contains("server")) { l_image = "host_s.svg"; }
            if (lsPCManufacturer.ToLower().Contains("raspberry")) { l_image = "host_pi.svg"; }
            if (lsPCManufacturer.ToLower().Contains("apple")) { l_image = "apple.svg"; }
            if (lsPCModel.ToLower().Contains("tower")) { l_image = "host_w.svg"; }
            if (lsPCModel.ToLower().Contains("precision")) { l_image = "host_w.svg"; }
            if (lsPCModel.ToLower().Contains("workstation")) { l_image = "host_w.svg"; }
            if (lsPCModel.ToLower().Contains("elitebook")) { l_image = "host_n.svg"; }
            if (lsPCModel.ToLower().Contains("surface")) { l_image = "host_n.svg"; }
            if (lsPCModel.ToLower().Contains("elite x")) { l_image = "host_t.svg"; }

            return l_image;
        }

        //
        // get the pc type for the database
        //
        public static string GetPCTypeFromPC(string lsHasBattery, string lsPCManufacturer, string lsPCModel, string lsPCName, string lsOperatingSystem, string lsHasTouch = "", string lsIsWorkstation = "")
        {
            // Same rule chain as GetImageForPC but returning type names for the database, with
            // extra model and PC-name rules; the last match wins. Both optional parameters default
            // to empty, and an empty lsIsWorkstation fails to parse, so a machine without a
            // battery stays desktop.
            string l_image = "desktop";

            if (lsHasBattery.ToLower() != "false") { l_image = "notebook"; }
            if (l_image == "notebook") { if (lsHasTouch != "") { l_image = "tablet"; } } else { try { if (Convert.ToInt32(lsIsWorkstation) > 1) { l_image = "workstation"; } } catch { } }
            if (lsPCManufacturer.ToLower().Contains("vmware")) { l_image = "virtual"; }
            if (lsPCModel.ToLower().Contains("vmware")) { l_image = "virtual"; }
            if (lsPCModel.ToLower().Contains("virtual")) { l_image = "virtual"; }
            if (lsPCManufacturer.ToLower().Contains("citrix")) { l_image = "virtual"; }
            if (lsOperatingSystem.ToLower().Contains("docking")) { l_image = "docking"; }
            if (lsPCModel.ToLower().Contains("iphone")) { l_image = "iphone"; }
            if (lsPCName.ToLower().Contains("iphone")) { l_image = "iphone"; }
            if (lsOperatingSystem.ToLower().StartsWith("android")) { l_image = "androidphone"; }
            if (lsOperatingSystem.ToLower().Contains("osx")) { l_image = "appledesktop"; }
            if (lsOperatingSystem.ToLower().Contains("server")) { l_image = "server"; }
            if (lsPCManufacturer.ToLower().Contains("raspberry")) { l_image = "raspberry"; }
            // For this manufacturer the model decides: book in it gives applenotebook, otherwise
            // appledesktop.
            if (lsPCManufacturer.ToLower().Contains("apple")) { if (lsPCModel.ToLower().Contains("book")) { l_image = "applenotebook"; } else { l_image = "appledesktop"; } }
            if (lsPCModel.ToLower().Contains("hololens")) { l_image = "hololens"; }
            if (lsPCModel.ToLower().Contains("tower")) { l_image = "workstation"; }
            if (lsPCModel.ToLower().Contains("precision")) { l_image = "workstation"; }
            if (lsPCModel.ToLower().Contains("workstation")) { l_image = "workstation"; }
            if (lsPCModel.ToLower().Contains("latitude")) { l_image = "notebook"; }
            if (lsPCModel.ToLower().Contains("elitebook")) { l_image = "notebook"; }
            if (lsPCModel.ToLower().Contains(" air")) { l_image = "notebook"; }
            if (lsPCModel.ToLower().Contains("macbook")) { l_image = "notebook"; }
            if (lsPCModel.ToLower().Contains("surface")) { l_image = "tablet"; }
            if (lsPCModel.ToLower().Contains("elite x")) { l_image = "tower"; }

            return l_image;
        }

        //
        // get the os image
        //
        public static string GetImageForOS(string lsOperatingSystem, string lsWMIName, string lsOSVersion, string lsArchitecture, string lsExactOS, DataTable loOSTable, string lsApplicationPath)
        {
            string l_image = "";

            // Starts from a transparent placeholder under the application path; the steps below
            // override it in order.
            l_image = lsApplicationPath + "/Content/images/transparent.png";

            // GetRealOS gives the name used both for the table lookup and for the tooltip; the row
            // whose oslongtitle equals it gives os_ plus os_id _256.png, the last row winning.
            string l_osname = GetRealOS(lsOperatingSystem, lsWMIName, lsArchitecture, lsExactOS, loOSTable);
            foreach (DataRow l_row in loOSTable.Select("oslongtitle='" + l_osname + "'")) { l_image = lsApplicationPath + "/Content/images/os_" + l_row["os_id"].ToString() + "_256.png"; }

            // Any OS name containing windows replaces the table image; server names get a fixed
            // image and clear lsOSVersion, so the version lookup below and the tooltip get no
            // version.
            if (lsOperatingSystem.ToLower().Contains("windows"))
            {
                l_image = lsApplicationPath + "/Content/images/windows.svg";
                if (lsOperatingSystem.ToLower().Contains("server")) { l_image = lsApplicationPath + "/Content/images/os_bb45238f-a5f0-4acf-825b-9f738277bfe7_256.png"; lsOSVersion = ""; }
            }

            // fix for the official order of windows 10 and 22h versions
            if (l_image.ToLower().Contains("os_87337e37-79a2-4b70-85ab-dd7fcc8df3a7")) { l_image = lsApplicationPath + "/Content/images/windows.svg"; }

            // ubuntu
            if (l_osname.ToLower() == "ubuntu") { l_image = lsApplicationPath + "/Content/images/ubuntu.svg"; }

            // apple
            if (lsOperatingSystem.ToLower().Contains("macos")) { l_image = lsApplicationPath + "/content/images/apple.svg"; }

            // linux
            if (lsOperatingSystem.ToLower().Contains("raspb")) { l_image = lsApplicationPath + "/content/images/raspbian.svg"; }

            // fix windows 10 issue
            if (lsOperatingSystem == "" & lsOSVersion.StartsWith("10.")) { lsOperatingSystem = ("Windows 10 " + lsArchitecture); }

            // windows version
            string l_version = GetWindowsVersionFromBuild(lsOperatingSystem, lsOSVersion);
            // For Windows names a missing build version falls back to the name; the 8.1 check runs
            // after the 8 check because windows 8.1 also contains windows 8. Any 11 in the name
            // switches to the Windows 11 image and rewrites the tooltip name.
            if (l_osname.ToLower().Contains("windows"))
            {
                if (l_image.Contains("transparent")) { l_image = lsApplicationPath + "/Content/images/windows.svg"; }
                if (l_version == "")
                {
                    if (l_osname.ToLower().Contains("windows 7")) { l_version = "7"; }
                    if (l_osname.ToLower().Contains("windows 8")) { l_version = "8"; }
                    if (l_osname.ToLower().Contains("windows 8.1")) { l_version = "8.1"; }
                }
                if (l_osname.Contains("11")) { l_image = lsApplicationPath + "/content/images/windows11.svg"; l_osname = "Windows 11 " + lsArchitecture; }
            }
            // A version found for a non-Windows name still replaces the transparent placeholder
            // with the Windows image.
            if (l_image.Contains("transparent")) { if (l_version != "") { l_image = lsApplicationPath + "/content/images/windows.svg"; } }

            // return the result
            l_image = "<div style='position: relative: text-align: center; color: #000000; height: 36px;'>" +
                      "<img src='" + HttpUtility.HtmlAttributeEncode(l_image) + "' style='width 22px; height: 22px; margin: 5px;' title='" + HttpUtility.HtmlAttributeEncode(l_osname + " " + lsOSVersion) + "' />" +
                      "<div style='position: relative; top: -28px; left: 2px; height: 36px; width: 26px; letter-spacing: -1px; font-weight: bold; text-shadow: 1px 1px #fff; text-align: center;'>" + HttpUtility.HtmlEncode(l_version) + "</div>" +
                      "</div>";
            // The image path and tooltip are attribute-encoded and the version badge HTML-encoded
            // before being placed in the markup.
            return l_image;
        }

        //
        // get the value in a ui-representation
        //
        public static string GetOrderChargedString(string lsValue, DataTable loLog, string lsLanguage, ref DataTable loItemTable)
        {
            // Maps the stored charge value: empty is not yet charged, 0 charged, -1 not
            // chargeable, and any other value, including null, becomes Charged plus the value in
            // brackets, e.g. 12 gives Charged (12) and null gives Charged ().
            string l_return = "";

            // not yet charged
            if (lsValue == "") { l_return = "Not yet charged"; }

            // charging was done
            if (lsValue == "0") { l_return = "Charged"; }

            // not chargable
            if (lsValue == "-1") { l_return = "Not chargable"; }

            // not charged - error
            if (l_return == "") { l_return = "Charged (" + lsValue + ")"; }

            return l_return;
        }
        #endregion
    }
}
