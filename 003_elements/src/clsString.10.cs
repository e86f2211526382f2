/*
 * Collects string helpers for a partial class. Version strings are reduced to four numeric parts
 * and compared, INI lines, URLs and packed field values are split into their pieces, display names
 * are transliterated and stripped, and schedule interval codes are turned into texts and dates.
 * The localized lookups in GetTextForTimeSpan, TranslateItem, GetMenuItem and GetMenuValue2 all
 * build a column name from a prefix plus the suffix that getSmallLanguageCode returns, then fall
 * back to the English column. The interval codes (positive minutes, negative week and month codes)
 * are shared by GetTextForTimeSpan, GetNextScheduledTime and GetPreviousScheduledTime, and encrypt
 * and decrypt form a matched pair. None of these methods read or write fields; only SafeDict holds
 * state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace elements
{
    public partial class clsString
    {
        public static String GetCalculatedVersionOLD(String lsVersion)
        {
            // A leading "ad " marker is dropped before any other cleanup; only the exact lowercase
            // form with one trailing space matches.
            if (lsVersion.StartsWith("ad "))
            {
                try
                {
                    lsVersion = lsVersion.Substring(3).Trim();
                }
                catch { }
            }
            try
            {
                // Only a single underscore counts as a suffix marker, so "5.1_patch" keeps "5.1".
                // A string with two or more underscores keeps them all, and they are turned into
                // dots below.
                if (lsVersion.Split(Convert.ToChar("_")).Length == 2)
                {
                    try
                    {
                        lsVersion = lsVersion.Substring(0, lsVersion.IndexOf("_"));
                    }
                    catch { }
                }
            }
            catch { }

            // Order matters here. "-b" is replaced before the plain hyphen, otherwise "2-b7" would
            // become "2.b7" instead of "2.7". Spaces are removed last so the multi-word patterns
            // above them can still match.
            lsVersion = lsVersion.Replace("-b", ".");
            lsVersion = lsVersion.Replace("-", ".");
            lsVersion = lsVersion.Replace("_", ".");
            lsVersion = lsVersion.Replace(" Build ", ".");
            lsVersion = lsVersion.Replace(" build ", ".");
            lsVersion = lsVersion.Replace("-snapshot", "");
            lsVersion = lsVersion.Replace("creator", "");
            lsVersion = lsVersion.Replace(" (Build ", ".");
            lsVersion = lsVersion.Replace(")", "");
            lsVersion = lsVersion.Replace(" [update]", "");
            lsVersion = lsVersion.Replace(" ", "");

            int liMaxDots = 0;
            int liDots = 0;
            int liPosition = 0;

            // Scans for the fourth dot and records a cut position from its index, so the later
            // parsing never sees more than four dot-separated parts; the catch covers an empty
            // string, where Substring at index 0 throws.
            try
            {
                int liIndex = 0;
                do
                {
                    if (lsVersion.Substring(liIndex, 1) == ".")
                    {
                        liDots++;
                        if (liDots >= 4)
                        {
                            liPosition = (liIndex - 1);
                            break;
                        }
                    }
                    liIndex++;
                }
                while (liIndex < lsVersion.Length);
            }
            catch { }

            if (liPosition > 0)
            {
                lsVersion = lsVersion.Substring(0, liPosition);
            }

            int liMajor = 0;
            int liMinor = 0;
            int liBuild = 0;
            int liRevision = 0;

            // Each component is read in its own try so that a failure leaves only that value at 0.
            // System.Version needs at least "major.minor", so a bare number like "7" throws here
            // and is handled further down.
            try
            {
                liMajor = new System.Version(lsVersion).Major;
            }
            catch { }
            try
            {
                liMinor = new System.Version(lsVersion).Minor;
            }
            catch { }
            try
            {
                liBuild = new System.Version(lsVersion).Build;
            }
            catch { }
            try
            {
                liRevision = new System.Version(lsVersion).Revision;
            }
            catch { }

            // System.Version reports -1 for build and revision when the text has only two or three
            // parts; these checks turn that into 0 for the output.
            if (liMajor < 0)
            {
                liMajor = 0;
            }
            if (liMinor < 0)
            {
                liMinor = 0;
            }
            if (liBuild < 0)
            {
                liBuild = 0;
            }
            if (liRevision < 0)
            {
                liRevision = 0;
            }

            if (liMajor == 0 && !lsVersion.Contains("."))
            {
                int liVersion = 0;
                try
                {
                    liVersion = Convert.ToInt32(lsVersion);
                }
                catch { }

                if (liVersion > 0)
                {
                    liMajor = liVersion;
                }
            }

            return liMajor.ToString() + "." + liMinor.ToString() + "." + liBuild.ToString() + "." + liRevision.ToString();
        }

        /// <summary>
        /// Makes a version sortable as text by left-padding each dot-separated part to ten digits,
        /// which fits every non-negative Int32, so ordinal string comparison follows numeric order.
        /// Example: "1.20" gives "0000000001.0000000020.0000000000.0000000000". A part that is not
        /// a number becomes ten zeros, and parts beyond the fourth are kept.
        /// </summary>
        public static String GetCalculatedVersionZeroed(String lsVersion)
        {
            string lsResult = "0.0.0.0";

            try
            {
                List<string> loParts = lsVersion.Split('.').ToList();
                for (int i = 0; i < loParts.Count; i++)
                {
                    int result = 0;
                    // TryParse leaves result at 0 when the part is empty or not a number, so
                    // "1..3" pads the middle part as zeros.
                    int.TryParse(loParts[i], out result);
                    loParts[i] = result.ToString().PadLeft(10, '0');
                }

                // Shorter inputs are filled up to four parts; longer ones are not cut.
                while (loParts.Count < 4)
                {
                    loParts.Add("0000000000");
                }

                lsResult = string.Join(".", loParts);
            }
            catch { }
            return lsResult;
        }

        /// <summary>
        /// Builds the same ten-digit-per-part form as GetCalculatedVersionZeroed, but only ever
        /// reads the first four parts; a part that is missing or fails Convert.ToInt32 stays "0"
        /// before padding.
        /// </summary>
        public static String GetCalculatedVersionZeroedOLD(String lsVersion)
        {
            string lsBuild = "0";
            string lsRevision = "0";
            string lsMajor = "0";
            string lsMinor = "0";

            try
            {
                lsMajor = Convert.ToInt32(lsVersion.Split(Convert.ToChar("."))[0]).ToString();
            }
            catch { }

            try
            {
                lsMinor = Convert.ToInt32(lsVersion.Split(Convert.ToChar("."))[1]).ToString();
            }
            catch { }
            try
            {
                lsBuild = Convert.ToInt32(lsVersion.Split(Convert.ToChar("."))[2]).ToString();
            }
            catch { }
            try
            {
                lsRevision = Convert.ToInt32(lsVersion.Split(Convert.ToChar("."))[3]).ToString();
            }
            catch { }

            // Pads by taking 10 minus the length zeros from a longer run of zeros; if one of these
            // slices throws, the catch skips it and every later part stays unpadded.
            try
            {
                lsMajor = "000000000000000000".Substring(0, 10 - lsMajor.Length) + lsMajor;
                lsMinor = "000000000000000000".Substring(0, 10 - lsMinor.Length) + lsMinor;
                lsBuild = "000000000000000000".Substring(0, 10 - lsBuild.Length) + lsBuild;
                lsRevision = "000000000000000000".Substring(0, 10 - lsRevision.Length) + lsRevision;
            }
            catch { }

            return lsMajor + "." + lsMinor + "." + lsBuild + "." + lsRevision;
        }

        /// <summary>
        /// Compares two version strings after passing each through GetCalculatedVersion. The
        /// results must parse as System.Version, and a string that does not makes the constructor
        /// throw out of this method, since nothing here catches it. With lbAcceptEqual true, equal
        /// versions count as larger.
        /// </summary>
        public static bool IsFirstVersionLarger(String lsFirstProductVersion, String lsSecondProductVersion, bool lbAcceptEqual)
        {
            lsFirstProductVersion = clsString.GetCalculatedVersion(lsFirstProductVersion);
            System.Version loFirstVersion = new System.Version(lsFirstProductVersion);
            lsSecondProductVersion = clsString.GetCalculatedVersion(lsSecondProductVersion);
            System.Version loSecondVersion = new System.Version(lsSecondProductVersion);
            // Version.CompareTo treats an undefined build or revision (-1) as smaller than 0, so
            // "1.2" sorts below "1.2.0" if both reach this point in that form.
            var lliCompare = loFirstVersion.CompareTo(loSecondVersion);
            if (lbAcceptEqual)
            {
                return (lliCompare >= 0);
            }
            return (lliCompare > 0);
        }

        public bool IsFirstVersionLargerOLD(String lsFirstProductVersion, String lsSecondProductVersion, bool lbAcceptEqual)
        {
            bool lbResult = true;
            long liFirst = 0;
            liFirst += GetMajorFromVersion(lsFirstProductVersion) * 4096L * 4096L * 4096L;
            liFirst += GetMinorFromVersion(lsFirstProductVersion) * 4096L * 4096L;
            liFirst += GetBuildFromVersion(lsFirstProductVersion) * 4096L;
            liFirst += GetRevisionFromVersion(lsFirstProductVersion);

            long liSecond = 0;
            liSecond += GetMajorFromVersion(lsSecondProductVersion) * 4096L * 4096L * 4096L;
            liSecond += GetMinorFromVersion(lsSecondProductVersion) * 4096L * 4096L;
            liSecond += GetBuildFromVersion(lsSecondProductVersion) * 4096L;
            liSecond += GetRevisionFromVersion(lsSecondProductVersion);
            // lbResult starts true and is only cleared here. With lbAcceptEqual an equal pair
            // stays true; without it, equality also gives false.
            if (lbAcceptEqual)
            {
                if (liFirst < liSecond)
                {
                    lbResult = false;
                }
            }
            else
            {
                if (liFirst <= liSecond)
                {
                    lbResult = false;
                }
            }
            return lbResult;
        }

        /// <summary>
        /// Picks one piece out of a packed field value that may hold a colon-separated pair and a
        /// pipe-separated short and long name. Example: "a.txt|Long name.txt" gives "a.txt" when
        /// lbLongFileName is false and "Long name.txt" when it is true. A result of "." comes back
        /// empty.
        /// </summary>
        public String ResolveFieldFileName(String lsValue, bool lbLongFileName, bool lbAdminPath)
        {
            string lsfileName = lsValue;
            if (lsfileName.Contains(":"))
            {
                // Only the first colon counts. The admin branch keeps everything after it. The
                // other branch also drops the character right before the colon, so "abc :x" yields
                // "abc". A colon at position 0 makes Substring throw, because the length becomes
                // -1.
                if (lbAdminPath)
                {
                    lsfileName = lsfileName.Substring(lsfileName.IndexOf(Convert.ToChar(":")) + 1);
                }
                else
                {
                    lsfileName = lsfileName.Substring(0, lsfileName.IndexOf(Convert.ToChar(":")) - 1);
                }
            }
            // Runs after the colon split, so the pipe is searched only in the piece that survived
            // it.
            if (lsfileName.Contains("|"))
            {
                if (lbLongFileName)
                {
                    lsfileName = lsfileName.Substring(lsfileName.IndexOf("|") + 1);
                }
                else
                {
                    lsfileName = lsfileName.Substring(0, lsfileName.IndexOf("|"));
                }
            }
            if (lsfileName == ".")
            {
                lsfileName = "";
            }
            return lsfileName;
        }

        /// <summary>
        /// Returns the key of an INI line, which is the text before the first "=". A line with no
        /// "=", or with "=" at position 0, gives an empty name. Example: for the line Path = C:\x
        /// the name is Path, and for "Path" = C:\x the surrounding quotes are stripped as well.
        /// </summary>
        public String GetNameFromIniLine(String lsLine)
        {
            String lsResult = "";
            if (lsLine.IndexOf("=") > 0)
            {
                lsResult = lsLine.Substring(0, lsLine.IndexOf("="));
            }
            // Trim clears spaces and tabs at both ends, and the Replace then removes tabs inside
            // the key too. A key like "a b" keeps its inner space.
            lsResult = lsResult.Trim();
            lsResult = lsResult.Replace("\t", "");

            // A key starting with ";" marks a commented-out line and yields an empty name.
            if (lsResult.StartsWith(";"))
            {
                lsResult = "";
            }
            // A lone quote character both starts and ends with a quote; Substring(1, -1) then
            // throws and the catch leaves it as it was.
            if (lsResult.StartsWith("\"") && lsResult.EndsWith("\""))
            {
                try
                {
                    lsResult = lsResult.Substring(1, lsResult.Length - 2);
                }
                catch { }
            }
            return lsResult;
        }

        /// <summary>
        /// Returns everything after the first "=", so "a=b=c" gives "b=c". Like GetNameFromIniLine,
        /// it needs a non-empty key before the "=" and applies the same trimming, tab removal,
        /// comment and quote rules to the value.
        /// </summary>
        public String GetValueFromIniLine(String lsLine)
        {
            String lsResult = "";
            if (lsLine.IndexOf("=") > 0)
            {
                lsResult = lsLine.Substring(lsLine.IndexOf("=") + 1);
            }
            lsResult = lsResult.Trim();
            lsResult = lsResult.Replace("\t", "");

            // A value beginning with ";" is treated as empty, so an inline comment right after "="
            // blanks the value, while a ";" later in the value is kept.
            if (lsResult.StartsWith(";"))
            {
                lsResult = "";
            }
            if (lsResult.StartsWith("\"") && lsResult.EndsWith("\""))
            {
                try
                {
                    lsResult = lsResult.Substring(1, lsResult.Length - 2);
                }
                catch { }
            }
            return lsResult;
        }

        /// <summary>
        /// Reads one query parameter from an absolute URL. Uri throws on relative or malformed
        /// input, and the catch then leaves an empty string; a missing parameter also yields "".
        /// ParseQueryString URL-decodes the value, and a repeated parameter comes back as its
        /// values joined with commas.
        /// </summary>
        public static String GetValueFromURL(String lsURL, String lsName)
        {
            String lsResult = "";

            try
            {
                Uri url = new Uri(lsURL);
                string queryString = url.Query;
                var queryParams = HttpUtility.ParseQueryString(queryString);
                lsResult = queryParams.Get(lsName) ?? "";
            }
            catch { }
            lsResult = lsResult.Trim();
            // ConvertFromHTMLCharacters is an instance member, so this static method creates a
            // clsString just to call it.
            clsString loString = new clsString();
            lsResult = loString.ConvertFromHTMLCharacters(lsResult);
            return lsResult;
        }

        /// <summary>
        /// Builds a "#RRGGBB" colour string. Uri.HexEscape returns "%" plus two upper-case hex
        /// digits for a character up to 255, and Substring(1) drops the "%". Example: 255, 128, 0
        /// gives "#FF8000". A value above 255 makes HexEscape throw, and a negative one makes
        /// Convert.ToChar throw.
        /// </summary>
        public String RGBToHex(int r, int g, int b)
        {
            String lsRed = System.Uri.HexEscape(Convert.ToChar(r)).Substring(1);
            String lsGreen = System.Uri.HexEscape(Convert.ToChar(g)).Substring(1);
            String lsBlue = System.Uri.HexEscape(Convert.ToChar(b)).Substring(1);
            if (lsRed.Length == 1)
            {
                lsRed = "0" + lsRed;
            }
            if (lsGreen.Length == 1)
            {
                lsGreen = "0" + lsGreen;
            }
            if (lsBlue.Length == 1)
            {
                lsBlue = "0" + lsBlue;
            }
            return "#" + lsRed + lsGreen + lsBlue;
        }

        public long IP2Long(String lsIPAddress)
        {
            long lliIP = 0;
            long lliMultiplier = 1;
            if (lsIPAddress.Split(Convert.ToChar(".")).Length == 4)
            {
                for (long lliIndex = 3; lliIndex >= 0; lliIndex--)
                {
                    long lliCalc = 0;
                    try
                    {
                        lliCalc = Convert.ToInt32(lsIPAddress.Split(Convert.ToChar("."))[lliIndex]);
                    }
                    catch { }
                    lliIP += lliCalc * lliMultiplier; ;
                    lliMultiplier = lliMultiplier * 256;
                }
            }
            return lliIP;
        }

        /// <summary>
        /// Reports whether the Guid constructor accepts the text. It takes several layouts (32
        /// digits, hyphenated, in braces or parentheses), and null or malformed input throws, is
        /// caught and yields false.
        /// </summary>
        public bool IsGuid(String lsGuid)
        {
            bool lbIsGuid = false;
            string lsTempGUID = "";
            try
            {
                lsTempGUID = new Guid(lsGuid).ToString();
            }
            catch { }
            // A parsed Guid always formats to a non-empty string, so a non-empty result is the
            // success signal.
            if (lsTempGUID != "")
            {
                lbIsGuid = true;
            }
            return lbIsGuid;
        }

        /// <summary>
        /// Turns a display name into a compact identifier: German umlauts and ß become two-letter
        /// forms, and spaces, forward slashes and backslashes are removed. Example: "Über Büro"
        /// gives "UeberBuero". No length limit is applied.
        /// </summary>
        public String CreateAppShortName(string lsText)
        {
            string lsReplacement = lsText.Replace("ä", "ae")
                .Replace("ö", "oe")
                .Replace("ü", "ue")
                .Replace("Ä", "Ae")
                .Replace("Ö", "Oe")
                .Replace("Ü", "Ue")
                .Replace("ß", "ss")
                .Replace(" ", "")
                .Replace("/", "")
                .Replace("\\", "");
            return lsReplacement;
        }

        /// <summary>
        /// Like CreateAppShortName, but spaces become hyphens, several punctuation marks are
        /// removed, and the result is cut to liMaxLength afterwards so the limit applies to the
        /// final text. Example: "Mein Büro 2.0" with 10 becomes "Mein-Buero-20" and then
        /// "Mein-Buero". A negative liMaxLength makes Substring throw.
        /// </summary>
        public String CreateAppHyphenName(string lsText, int liMaxLength)
        {
            string lsReplacement = lsText;

            lsReplacement = lsReplacement.Replace("ä", "ae");
            lsReplacement = lsReplacement.Replace("ö", "oe");
            lsReplacement = lsReplacement.Replace("ü", "ue");
            lsReplacement = lsReplacement.Replace("Ä", "Ae");
            lsReplacement = lsReplacement.Replace("Ö", "Oe");
            lsReplacement = lsReplacement.Replace("Ü", "Ue");

            lsReplacement = lsReplacement.Replace("ß", "ss");
            lsReplacement = lsReplacement.Replace(" ", "-");
            lsReplacement = lsReplacement.Replace(".", "");
            lsReplacement = lsReplacement.Replace("/", "");
            lsReplacement = lsReplacement.Replace("*", "");
            lsReplacement = lsReplacement.Replace("?", "");
            lsReplacement = lsReplacement.Replace("&", "");
            lsReplacement = lsReplacement.Replace("+", "");
            lsReplacement = lsReplacement.Replace("?", "");
            lsReplacement = lsReplacement.Replace("'", "");
            lsReplacement = lsReplacement.Replace("\\", "");

            if (lsReplacement.Length > liMaxLength)
            {
                lsReplacement = lsReplacement.Substring(0, liMaxLength);
            }
            return lsReplacement;
        }

        /// <summary>
        /// Produces the display text for a schedule interval code by looking up a translation key
        /// in page "global" and substituting the number for the "%replace%" placeholder. Positive
        /// values are minutes; -101, -102 and -201 are week and month repeats; -2007, -2014 and
        /// -2021 are the one-, two- and three-week "after" texts.
        /// </summary>
        public String GetTextForTimeSpan(int liRecurringMinutes, String lsLanguage, ref DataTable loItemTable)
        {
            string lsTimeSpan = "";

            switch (liRecurringMinutes.ToString())
            {
                case "0":
                    lsTimeSpan = TranslateItem("schedulenever", "global", lsLanguage, ref loItemTable);
                    break;
                case "60":
                    lsTimeSpan = TranslateItem("schedule1hour", "global", lsLanguage, ref loItemTable);
                    break;
                case "120":
                    lsTimeSpan = TranslateItem("schedulexhours", "global", lsLanguage, ref loItemTable).Replace("%replace%", "2");
                    break;
                case "180":
                    lsTimeSpan = TranslateItem("schedulexhours", "global", lsLanguage, ref loItemTable).Replace("%replace%", "3");
                    break;
                case "360":
                    lsTimeSpan = TranslateItem("schedulexhours", "global", lsLanguage, ref loItemTable).Replace("%replace%", "6");
                    break;
                case "720":
                    lsTimeSpan = TranslateItem("schedulexhours", "global", lsLanguage, ref loItemTable).Replace("%replace%", "12");
                    break;
                case "1440":
                    lsTimeSpan = TranslateItem("schedule1day", "global", lsLanguage, ref loItemTable);
                    break;
                case "-101":
                    lsTimeSpan = TranslateItem("schedule1week", "global", lsLanguage, ref loItemTable);
                    break;
                case "-102":
                    lsTimeSpan = TranslateItem("schedulexweeks", "global", lsLanguage, ref loItemTable).Replace("%replace%", "2");
                    break;
                case "-201":
                    lsTimeSpan = TranslateItem("schedule1month", "global", lsLanguage, ref loItemTable);
                    break;
                case "-2007":
                    lsTimeSpan = TranslateItem("after1week", "global", lsLanguage, ref loItemTable);
                    break;
                case "-2014":
                    lsTimeSpan = TranslateItem("afterxweeks", "global", lsLanguage, ref loItemTable).Replace("%replace%", "2");
                    break;
                case "-2021":
                    lsTimeSpan = TranslateItem("afterxweeks", "global", lsLanguage, ref loItemTable).Replace("%replace%", "3");
                    break;

                // Any code not listed, including other negative codes, is shown as a number of
                // minutes. Example: 90 gives the "schedulexminutes" text with "%replace%" set to
                // "90".
                default:
                    lsTimeSpan = TranslateItem("schedulexminutes", "global", lsLanguage, ref loItemTable).Replace("%replace%", liRecurringMinutes.ToString());
                    break;
            }
            return lsTimeSpan;
        }

        /// <summary>
        /// Finds the first run time of a schedule that is not earlier than five minutes before now.
        /// It steps one interval back from the start, then forward in whole intervals. Negative
        /// codes -101 to -104 are one to four weeks and -201 to -204 are one to four months; every
        /// other value is minutes.
        /// </summary>
        public DateTime GetNextScheduledTime(DateTime ldScheduleStart, int liRecurringMinutes)
        {
            DateTime ldResult = ldScheduleStart;
            switch (liRecurringMinutes)
            {
                case -101:
                    ldResult = ldResult.AddDays(-7);
                    break;

                case -102:
                    ldResult = ldResult.AddDays(-14);
                    break;

                case -103:
                    ldResult = ldResult.AddDays(-21);
                    break;

                case -104:
                    ldResult = ldResult.AddDays(-28);
                    break;

                case -201:
                    ldResult = ldResult.AddMonths(-1);
                    break;

                case -202:
                    ldResult = ldResult.AddMonths(-2);
                    break;

                case -203:
                    ldResult = ldResult.AddMonths(-3);
                    break;

                case -204:
                    ldResult = ldResult.AddMonths(-4);
                    break;

                default:
                    ldResult = ldResult.AddMinutes(0 - liRecurringMinutes);
                    break;
            }

            // The do-while always makes at least one forward step, so with a week or minute
            // interval a start in the future comes back as itself. Example: start yesterday at
            // 08:00, 60 minutes, now 10:02. The time goes back to 07:00, then forward hour by hour
            // until 10:00, the first value not before 09:57.
            int liCounter = 0;
            do
            {
                liCounter++;
                switch (liRecurringMinutes)
                {
                    case -101:
                        ldResult = ldResult.AddDays(7);
                        break;

                    case -102:
                        ldResult = ldResult.AddDays(14);
                        break;

                    case -103:
                        ldResult = ldResult.AddDays(21);
                        break;

                    case -104:
                        ldResult = ldResult.AddDays(28);
                        break;

                    // Month steps go from the previous result, so the day of month can shrink and
                    // stay shrunk. A start on 31 January steps back to 31 December, then to 31
                    // January, then to 28 or 29 February, and from there on the 28th or 29th.
                    case -201:
                        ldResult = ldResult.AddMonths(1);
                        break;

                    case -202:
                        ldResult = ldResult.AddMonths(2);
                        break;

                    case -203:
                        ldResult = ldResult.AddMonths(3);
                        break;

                    case -204:
                        ldResult = ldResult.AddMonths(4);
                        break;

                    default:
                        ldResult = ldResult.AddMinutes(liRecurringMinutes);
                        break;
                }
                // The counter caps the loop at 100000 steps. For zero, or an unlisted negative
                // value, a step does not move the time forward, so only this cap ends the loop and
                // the time reached after 100001 steps is returned.
                if (liCounter > 100000)
                {
                    break;
                }
            }
            while (ldResult < DateTime.Now.AddMinutes(-5));
            return ldResult;
        }

        /// <summary>
        /// Returns exactly one interval before ldNextScheduledTime, using the same code mapping as
        /// GetNextScheduledTime. The 2000-01-01 start value is always replaced, because the switch
        /// has a default branch.
        /// </summary>
        public DateTime GetPreviousScheduledTime(DateTime ldNextScheduledTime, int liRecurringMinutes)
        {
            DateTime ldResult = Convert.ToDateTime("2000-01-01");

            switch (liRecurringMinutes)
            {
                case -101:
                    ldResult = ldNextScheduledTime.AddDays(-7);
                    break;

                case -102:
                    ldResult = ldNextScheduledTime.AddDays(-14);
                    break;

                case -103:
                    ldResult = ldNextScheduledTime.AddDays(-21);
                    break;

                case -104:
                    ldResult = ldNextScheduledTime.AddDays(-28);
                    break;

                case -201:
                    ldResult = ldNextScheduledTime.AddMonths(-1);
                    break;

                case -202:
                    ldResult = ldNextScheduledTime.AddMonths(-2);
                    break;

                case -203:
                    ldResult = ldNextScheduledTime.AddMonths(-3);
                    break;

                case -204:
                    ldResult = ldNextScheduledTime.AddMonths(-4);
                    break;

                default:
                    ldResult = ldNextScheduledTime.AddMinutes(0 - liRecurringMinutes);
                    break;
            }
            return ldResult;
        }

        /// <summary>
        /// Removes every "&lt;...&gt;" span with a lazy match, so "&lt;b&gt;x&lt;/b&gt;" loses each
        /// tag separately rather than everything between the first "&lt;" and the last "&gt;". The
        /// dot does not match a newline, so a tag broken across lines stays. Apostrophes are
        /// removed afterwards: "&lt;i&gt;It's&lt;/i&gt;" gives "Its".
        /// </summary>
        public String RemoveHTMLTags(String lsValue)
        {
            return Regex.Replace(lsValue, "<.*?>", string.Empty).Replace("'", "");
        }

        /// <summary>
        /// Looks up a translated text by id and page id with DataTable.Select and reads the column
        /// "value" plus the language suffix, e.g. "valuede" for "german". When that cell is empty,
        /// or the lookup throws because no row or column exists, the "valueen" column of the same
        /// row is tried. If that also fails, the result is "".
        /// </summary>
        public static String TranslateItem(String lsID, String lsPageID, String lsLanguage, ref DataTable loItemTable)
        {
            string lsItem = "";
            try
            {
                lsItem = loItemTable.Select("id='" + lsID + "' AND pageid='" + lsPageID + "'")[0]["value" + getSmallLanguageCode(lsLanguage)].ToString();
            }
            catch { }
            if (lsItem == "")
            {
                try
                {
                    lsItem = loItemTable.Select("id='" + lsID + "' AND pageid='" + lsPageID + "'")[0]["valueen"].ToString();
                }
                catch { }
            }
            return lsItem;
        }

        /// <summary>
        /// Same lookup as the four-argument overload, but the client table wins. The order is
        /// client localized, client English, base localized, base English, so a client English text
        /// is preferred over a localized text in the base table.
        /// </summary>
        public static String TranslateItem(String lsID, String lsPageID, String lsLanguage, ref DataTable loItemTable, ref DataTable loClientItemTable)
        {
            string lsItem = "";

            try
            {
                lsItem = loClientItemTable.Select("id='" + lsID + "' AND pageid='" + lsPageID + "'")[0]["value" + getSmallLanguageCode(lsLanguage)].ToString();
            }
            catch
            { }
            if (lsItem == "")
            {
                try
                {
                    lsItem = loClientItemTable.Select("id='" + lsID + "' AND pageid='" + lsPageID + "'")[0]["valueen"].ToString();
                }
                catch
                { }
            }
            if (lsItem == "")
            {
                try
                {
                    lsItem = loItemTable.Select("id='" + lsID + "' AND pageid='" + lsPageID + "'")[0]["value" + getSmallLanguageCode(lsLanguage)].ToString();
                }
                catch { }
                if (lsItem == "")
                {
                    try
                    {
                        lsItem = loItemTable.Select("id='" + lsID + "' AND pageid='" + lsPageID + "'")[0]["valueen"].ToString();
                    }
                    catch { }
                }
            }
            return lsItem;
        }

        /// <summary>
        /// Reads one field of a menu row found by id. lsItem is compared in lower case, and an
        /// unknown item name returns "". Title and description fall back to their "en" column only
        /// when the localized cell is empty; if the localized column or the row is missing, the
        /// outer catch returns "" without the fallback.
        /// </summary>
        public static String GetMenuItem(String lsID, ref DataTable loMenuTable, String lsItem, String lsLanguage)
        {
            string lsResult = "";
            switch (lsItem.ToLower())
            {
                case "title":
                    try
                    {
                        lsResult = loMenuTable.Select("id='" + lsID + "'")[0]["title" + getSmallLanguageCode(lsLanguage)].ToString();
                        if (lsResult == "")
                        {
                            try
                            {
                                lsResult = loMenuTable.Select("id='" + lsID + "'")[0]["titleen"].ToString();
                            }
                            catch
                            { }
                        }
                    }
                    catch { }
                    break;

                case "description":
                    try
                    {
                        lsResult = loMenuTable.Select("id='" + lsID + "'")[0]["description" + getSmallLanguageCode(lsLanguage)].ToString();
                        if (lsResult == "")
                        {
                            try
                            {
                                lsResult = loMenuTable.Select("id='" + lsID + "'")[0]["descriptionen"].ToString();
                            }
                            catch
                            { }
                        }
                    }
                    catch { }
                    break;

                case "url":
                    try
                    {
                        // The "/fragments2/" prefix is added only after the row is read, so a
                        // missing row yields "" rather than the bare prefix.
                        lsResult = "/fragments2/" + loMenuTable.Select("id='" + lsID + "'")[0]["url"].ToString();
                    }
                    catch { }
                    break;

                case "img":
                    try
                    {
                        lsResult = loMenuTable.Select("id='" + lsID + "'")[0]["img"].ToString();
                    }
                    catch { }
                    break;
            }
            return lsResult;
        }

        /// <summary>
        /// Like GetMenuItem, but it finds the row by its fullpath and runs Select once for all
        /// cases, and lsType is matched case-sensitively. Any exception, including no matching row
        /// or a missing localized column, sends control to the outer catch and returns "" with no
        /// English fallback.
        /// </summary>
        public static String GetMenuValue2(DataTable loMenuTable, String lsFullPath, String lsType, String lsLanguage)
        {
            string lsResult = "";
            try
            {
                DataRow[] loRows = loMenuTable.Select("fullpath='" + lsFullPath + "'");
                switch (lsType)
                {
                    case "description":
                        lsResult = loRows[0]["description" + getSmallLanguageCode(lsLanguage)].ToString();
                        if (lsResult == "")
                        {
                            try
                            {
                                lsResult = loRows[0]["descriptionen"].ToString();
                            }
                            catch
                            { }
                        }
                        break;

                    case "title":
                        lsResult = loRows[0]["title" + getSmallLanguageCode(lsLanguage)].ToString();
                        if (lsResult == "")
                        {
                            lsResult = loRows[0]["titleen"].ToString();
                        }
                        break;

                    case "url":
                        {
                            lsResult = "/fragments2/" + loRows[0]["url"].ToString();
                        }
                        break;

                    case "img":
                        {
                            lsResult = loRows[0]["img"].ToString();
                        }
                        break;
                }
            }
            catch { }
            return lsResult;
        }

        /// <summary>
        /// Derives a letter-only string from a GUID. Hyphens are removed, the text is lower-cased
        /// and reversed, then each hex digit is mapped to one of the sixteen letters g to v in
        /// digit order. Example: "12-ab" becomes "12ab", then "ba21", then "rqih".
        /// </summary>
        public static String ScrambleGUIDForSecretKey(String lsGuid)
        {
            lsGuid = lsGuid.Replace("-", "").ToLower();
            char[] loChars = lsGuid.ToCharArray();
            Array.Reverse(loChars);
            lsGuid = new string(loChars);
            // Digits are replaced first and a to f last. The letters produced (g to v) are never a
            // replacement source, so no character is converted twice. Characters that are not hex
            // digits pass through unchanged.
            lsGuid = lsGuid.Replace("0", "g");
            lsGuid = lsGuid.Replace("1", "h");
            lsGuid = lsGuid.Replace("2", "i");
            lsGuid = lsGuid.Replace("3", "j");
            lsGuid = lsGuid.Replace("4", "k");
            lsGuid = lsGuid.Replace("5", "l");
            lsGuid = lsGuid.Replace("6", "m");
            lsGuid = lsGuid.Replace("7", "n");
            lsGuid = lsGuid.Replace("8", "o");
            lsGuid = lsGuid.Replace("9", "p");
            lsGuid = lsGuid.Replace("a", "q");
            lsGuid = lsGuid.Replace("b", "r");
            lsGuid = lsGuid.Replace("c", "s");
            lsGuid = lsGuid.Replace("d", "t");
            lsGuid = lsGuid.Replace("e", "u");
            lsGuid = lsGuid.Replace("f", "v");
            return lsGuid;
        }

        /// <summary>
        /// Maps a lowercase English language name to the suffix used in the translation and menu
        /// column names. The match is exact and case-sensitive, and any other value, including
        /// "english" or "German", gives "en".
        /// </summary>
        public static String getSmallLanguageCode(String lsLanguage)
        {
            string lsResult = "en";
            switch (lsLanguage)
            {
                case "arabic":
                    lsResult = "ara";
                    break;

                case "bosnia":
                    lsResult = "bos";
                    break;

                case "bulgarian":
                    lsResult = "bul";
                    break;

                case "chinese":
                    lsResult = "chi";
                    break;

                case "czech":
                    lsResult = "cze";
                    break;

                case "danish":
                    lsResult = "dan";
                    break;

                case "dutch":
                    lsResult = "dut";
                    break;

                case "finnish":
                    lsResult = "fin";
                    break;

                case "german":
                    lsResult = "de";
                    break;

                case "spanish":
                    lsResult = "es";
                    break;

                case "italian":
                    lsResult = "it";
                    break;

                case "french":
                    lsResult = "fr";
                    break;

                case "japanese":
                    lsResult = "jpn";
                    break;

                case "ukranian":
                    lsResult = "ukr";
                    break;

                case "romania":
                    lsResult = "ro";
                    break;

                case "russian":
                    lsResult = "ru";
                    break;

                case "tamil":
                    lsResult = "tam";
                    break;

                case "norvegian":
                    lsResult = "nor";
                    break;

                case "polish":
                    lsResult = "pl";
                    break;

                case "turkish":
                    lsResult = "tr";
                    break;

                case "greek":
                    lsResult = "gre";
                    break;

                default:
                    lsResult = "en";
                    break;
            }
            return lsResult;
        }

        /// <summary>
        /// Reverses encrypt by reading every fourth character starting at index 0, lowering its
        /// code by one and prepending it, which undoes both the shift and the reversed order.
        /// Example: encrypt of "ab" is "c", three fillers, "b", three fillers; this gives "b" and
        /// then "ab". An empty string returns "".
        /// </summary>
        public static String decrypt(String lsstring)
        {
            int liIndex = 0;
            string lsResult = "";
            if (lsstring != "")
            {
                do
                {
                    lsResult = Convert.ToChar(Convert.ToInt16(Convert.ToChar(lsstring.Substring(liIndex, 1))) - 1).ToString() + lsResult;
                    liIndex += 4;
                }
                while (liIndex < lsstring.Length);
            }
            return lsResult;
        }

        /// <summary>
        /// Adds the key's UTF-8 bytes to the text's UTF-8 bytes, repeating the key as needed. In
        /// the default unchecked context, byte addition wraps at 256: "A" (65) with key "B" (66)
        /// gives 131, which encodes as "gw==". An empty key makes i % 0 throw when the text is
        /// non-empty.
        /// </summary>
        public static string StringEncode(string plainText, string key)
        {
            // Convert strings to byte arrays
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);

            // Shift each byte by the matching key byte
            for (int i = 0; i < plainBytes.Length; i++)
            {
                plainBytes[i] += keyBytes[i % keyBytes.Length];
            }

            // Convert to Base64 for transmission
            return Convert.ToBase64String(plainBytes);
        }

        /// <summary>
        /// Writes the input characters from last to first, each raised by one in code and followed
        /// by three filler characters with codes 99 to 121, so the output is four times as long and
        /// decrypt can read every fourth character. Random is seeded with the millisecond part of
        /// the clock, so calls with the same millisecond part get the same fillers. A character
        /// above code 32767 makes Convert.ToInt16 throw.
        /// </summary>
        public static String encrypt(String lsstring)
        {
            String lsTemp = "";
            int liIndex = lsstring.Length;
            String lsResult = "";

            if (lsstring != "")
            {
                Random loRandom = new Random(DateTime.Now.Millisecond);
                do
                {
                    lsTemp = lsstring.Substring(liIndex - 1, 1);
                    lsResult += Convert.ToChar(Convert.ToInt16(Convert.ToChar(lsTemp)) + 1).ToString();
                    lsResult += Convert.ToChar(Convert.ToInt16(loRandom.Next(0, 23)) + 99).ToString();
                    lsResult += Convert.ToChar(Convert.ToInt16(loRandom.Next(0, 23)) + 99).ToString();
                    lsResult += Convert.ToChar(Convert.ToInt16(loRandom.Next(0, 23)) + 99).ToString();
                    liIndex--;
                }
                while (liIndex > 0);
            }
            return lsResult;
        }

        /// <summary>
        /// Moves forward day by day and counts only Monday to Friday; the start day itself is not
        /// counted, and the time of day is kept. Example: Friday plus 1 passes Saturday and Sunday,
        /// which do not count, and returns Monday. Because the loop runs at least once, 0 or a
        /// negative count still returns the next day, even if that day falls on a weekend.
        /// </summary>
        public static DateTime AddWeekDays(DateTime ldDate, Int32 liDays)
        {
            DateTime ldReturn = ldDate;

            Int32 liCounter = 0;
            do
            {
                ldReturn = ldReturn.AddDays(1);
                liCounter++;

                if (ldReturn.DayOfWeek == DayOfWeek.Saturday || ldReturn.DayOfWeek == DayOfWeek.Sunday)
                {
                    liCounter--;
                }
            }
            while (liCounter < liDays);

            return ldReturn;
        }
    }

    /// <summary>
    /// Wraps a ConcurrentDictionary of strings so that reading a missing key returns "" instead of
    /// throwing. The indexer and Get/Set are the same operations, and a write overwrites any
    /// existing value. Has tells a missing key apart from one stored with an empty value, and a
    /// null key throws from the dictionary.
    /// </summary>
    public class SafeDict
    {
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _dict =
            new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        public string this[string key]
        {
            get { return _dict.TryGetValue(key, out var v) ? v : ""; }
            set { _dict[key] = value; }
        }
        public string Get(string name) { return _dict.TryGetValue(name, out var v) ? v : ""; }
        public void Set(string name, string value) { _dict[name] = value; }
        public bool Has(string name) { return _dict.ContainsKey(name); }
    }
}
