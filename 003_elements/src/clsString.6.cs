/*
 * Utility conversions on strings, grouped in one part of the shared clsString class; this part
 * keeps no fields, so each method works only on its arguments. Three Windows helpers turn raw
 * system values (an edition string, a build string, a numeric store value) into short labels, and
 * GetWindowsVersionFromMSStore hands its result on to GetWindowsVersionFromBuild, which, like
 * GetWindowsMainVersionFromBuild, first passes its build through GetCalculatedVersion. Other
 * methods escape or strip text for JSON, SQL, HTML and URL use, pad IPv4 octets, fill %replace…%
 * placeholders, map type names to SQL type names and element keys to icon files, hash text with
 * MD5, and build a scene description for a 3D viewer as JSON-style text.
 */
namespace elements
{
    using System;
    using System.Text;
    using System.Web;
    using System.Security.Cryptography;


    public partial class clsString
    {
        /// <summary>
        /// Reduces a raw edition value to a short display name. Worked example: "Windows 10
        /// Pro|C:\WINDOWS|x" keeps only the text before the first pipe, "Windows 10 Pro", whose
        /// "Pro" ending is then expanded, giving "Windows 10 Professional". Null input throws at
        /// the first Split, because nothing here catches it.
        /// </summary>
        public static string GetWindowsEditionFromWMI(string lsValue)
        {
            string lsEdition = lsValue;
            // Only the part before the first pipe is kept when a pipe is present; input without a
            // pipe passes through whole.
            if (lsValue.Split(System.Convert.ToChar("|")).Length>1)
            {
                lsEdition = lsValue.Split(System.Convert.ToChar("|"))[0];
            }
            // The check is made before the vendor word is stripped and the text is trimmed, so a
            // value with trailing spaces after "Pro" is not expanded.
            if(lsEdition.EndsWith("Pro"))
            {
                lsEdition = lsEdition.Replace("Pro", "Professional");
            }
            if (lsEdition.Contains("2015"))
            {
                lsEdition = lsEdition.Replace("2015", "");
            }
            // Removing the vendor word leaves a leading or doubled space, which the next two steps
            // reduce; the single Replace pass turns each pair of spaces into one, so three spaces
            // become two.
            lsEdition = lsEdition.Replace("Microsoft", "");
            lsEdition = lsEdition.Replace("  ", " ");
            lsEdition = lsEdition.Trim();
            return lsEdition;
        }

        /// <summary>
        /// Returns "10" or "11" from the build component of a version string, or "" when the build
        /// is below 10240 or the text cannot be parsed. Worked example: a calculated version of
        /// "10.0.22631.0" has Build 22631, which passes both thresholds and yields "11".
        /// </summary>
        public static string GetWindowsMainVersionFromBuild(string lsBuild)
        {
            string lsRetVal = "";
            string lsVersion = GetCalculatedVersion(lsBuild);
            try
            {
                // Version throws on malformed text, and the empty catch turns that into the ""
                // result. A two-part version such as "10.0" parses but has Build -1, so it also
                // returns "".
                Version tmpVersion = new Version(lsVersion);
                long lnBuildNr = tmpVersion.Build;
                // The order matters: the 22000 test runs second and overwrites the "10" set by the
                // first test, so any build from 22000 up ends as "11".
                if (lnBuildNr >= 10240) { lsRetVal = "10"; }
                if (lnBuildNr >= 22000) { lsRetVal = "11"; }
            }
            catch { }
            return lsRetVal;

        }


        /// <summary>
        /// Maps a numeric store value to a fixed dotted version, sets the ref argument to the main
        /// version "10" or "11" for recognised values, and returns the release label that
        /// GetWindowsVersionFromBuild gives for that dotted version rather than the dotted version
        /// itself.
        /// </summary>
        public static string GetWindowsVersionFromMSStore(string lsMSStoreValue, ref string lsOperatingSytem)
        {
            string lsVersion = "";


            // Two different keys map to the same 19045 version. A value not listed leaves the ref
            // argument exactly as the caller passed it, and lsVersion stays "".
            switch (lsMSStoreValue)
            {
                case "2814751208898560":
                    lsOperatingSytem = "11";
                    lsVersion = "10.0.22000.0";
                    break;
                case "2814751015239680":
                    lsOperatingSytem = "10";
                    lsVersion = "10.0.19045.0";
                    break;
                case "2814751014977536":
                    lsOperatingSytem = "10";
                    lsVersion = "10.0.19045.0";
                    break;
                case "2814750931222528":
                    lsOperatingSytem = "10";
                    lsVersion = "10.0.17763.0";
                    break;
                case "2814750835277824":
                    lsOperatingSytem = "10";
                    lsVersion = "10.0.16299.0";
                    break;
                case "1688862745165824":
                    lsOperatingSytem = "10";
                    lsVersion = "10.0.15063.0";
                    break;
                case "2814750710366208":
                    lsOperatingSytem = "10";
                    lsVersion = "10.0.14393.0";
                    break;
            }

            // The empty first argument is accepted because GetWindowsVersionFromBuild decides only
            // from the build. For "10.0.17763.0", for example, the label becomes "1809".
            lsVersion =GetWindowsVersionFromBuild("", lsVersion);
            return lsVersion;
        }

        /// <summary>
        /// Returns the feature-update label for a build number, or "" for any build not listed or
        /// any text that fails to parse, since both nested catch blocks swallow every exception.
        /// </summary>
        public static string GetWindowsVersionFromBuild(string lsOperatingSytem, string lsBuild)
        {
            string lsVersion = "";
            try
            {
                // Only the third component of the calculated version is used, so the revision is
                // ignored: "10.0.19045.3803" and "10.0.19045.0" both give "22H2".
                string lsLocalVersion = GetCalculatedVersion(lsBuild);
                

                try
                {

                    Version tmpVersion = new Version(lsLocalVersion);
                    long lnBuildNr = tmpVersion.Build;
                    // Labels are not unique across builds: 22621 and 19045 both give "22H2", and
                    // 22000 and 19044 both give "21H2". A caller needing to tell them apart must
                    // pair the label with GetWindowsMainVersionFromBuild.
                    switch (lnBuildNr)
                    {
                        case 26200:
                            lsVersion = "25H2";
                            break;
                        case 26100:
                            lsVersion = "24H2";
                            break;
                        case 22631:
                            lsVersion = "23H2";
                            break;
                        case 22621:
                            lsVersion = "22H2";
                            break;
                        case 22000:
                            lsVersion = "21H2";
                            break;
                        case 19045:
                            lsVersion = "22H2";
                            break;
                        case 19044:
                            lsVersion = "21H2";
                            break;
                        case 19041:
                            lsVersion = "20H1";
                            break;
                        case 19042:
                            lsVersion = "20H2";
                            break;
                        case 19043:
                            lsVersion = "21H1";
                            break;
                        case 18363:
                            lsVersion = "1909";
                            break;
                        case 18362:
                            lsVersion = "1903";
                            break;
                        case 17763:
                            lsVersion = "1809";
                            break;
                        case 17134:
                            lsVersion = "1803";
                            break;
                        case 16299:
                            lsVersion = "1709";
                            break;
                        case 15063:
                            lsVersion = "1703";
                            break;
                        case 14393:
                            lsVersion = "1607";
                            break;
                        case 10586:
                            lsVersion = "1511";
                            break;
                        case 10240:
                            lsVersion = "1507";
                            break;
                    }

                }
                catch
                {
                }


                


            }
            catch { }
            return lsVersion;
        }

        /// <summary>
        /// Strips characters that would break a JSON or markup value. The first stage drops control
        /// byte 1 and every non-ASCII character except the listed umlauts and sharp s. The second
        /// stage turns quotes, brackets, braces, slashes, angle brackets, question marks and
        /// whitespace controls into spaces. Worked example: "Ärger &lt;x&gt;" keeps Ä, turns both
        /// angle brackets into spaces, and after collapsing and trimming returns "Ärger x"; an "é"
        /// would be dropped. Null input throws.
        /// </summary>
        public static string RemoveUglyJsonCharacters(string lsValue)
        {
            string lsRetVal = "";

            // The ASCII encoder writes byte 63 (the question mark) for every character it cannot
            // represent. That lets the byte switch below catch all non-ASCII characters together
            // with literal question marks.
            byte[] bytes = Encoding.ASCII.GetBytes(lsValue);
            int lnC = 0;
            foreach (byte b in bytes)
            {
                bool lbAdd = true;


                // lnC runs alongside the byte loop, so each byte is judged together with the
                // character at the same position, and kept characters are copied from the original
                // string rather than from the bytes.
                string lsC = lsValue.Substring(lnC, 1);
                switch (lsC)
                {
                    // These characters also become byte 63, so they are matched by their real
                    // value first to keep them from being dropped with the other non-ASCII
                    // characters.
                    case "Ä":
                    case "Ö":
                    case "Ü":
                    case "ä":
                    case "ö":
                    case "ü":
                    case "ß":
                        lbAdd = true;
                        break;
                    default:
                        switch (b)
                        {
                            // Byte 1 and byte 63 are the only bytes removed in this stage; every
                            // other byte, including other control characters, is kept for the
                            // replacements below.
                            case 1:
                            case 63:
                                lbAdd = false;
                                break;
                            default:
                                lbAdd = true;
                                break;
                        }
                        break;
                }

                if (lbAdd) { lsRetVal = lsRetVal + lsValue.Substring(lnC, 1); }

                lnC = lnC + 1;
            }

            // A first collapse and trim before the replacements; because the replacements add new
            // spaces, the same two steps run again at the end.
            lsRetVal = lsRetVal.Replace("  ", " ");
            lsRetVal = lsRetVal.Trim();

            // Each of these characters becomes a space rather than being deleted, so words on
            // either side of it stay apart.
            lsRetVal = lsRetVal.Replace("<", " ");
            lsRetVal = lsRetVal.Replace(">", " ");
            lsRetVal = lsRetVal.Replace("\"", " ");
            lsRetVal = lsRetVal.Replace("/", " ");
            lsRetVal = lsRetVal.Replace("\\", " ");
            lsRetVal = lsRetVal.Replace("'", " ");
            lsRetVal = lsRetVal.Replace("\\\\", " ");
            lsRetVal = lsRetVal.Replace("[", " ");
            lsRetVal = lsRetVal.Replace("]", " ");
            lsRetVal = lsRetVal.Replace("}", " ");
            lsRetVal = lsRetVal.Replace("{", " ");
            lsRetVal = lsRetVal.Replace("\\", " ");
            lsRetVal = lsRetVal.Replace("?", " ");
            lsRetVal = lsRetVal.Replace("\u0005", " ");
            lsRetVal = lsRetVal.Replace("\t", " ");
            lsRetVal = lsRetVal.Replace("\r", " ");
            lsRetVal = lsRetVal.Replace("\n", " ");

            // Unlike the characters above, this control character is removed outright without
            // leaving a space.
            lsRetVal = lsRetVal.Replace("\u0007", "");

            // A final single pass, so a run of three spaces left by adjacent replaced characters
            // still ends as two.
            lsRetVal = lsRetVal.Replace("  ", " ");
            lsRetVal = lsRetVal.Trim();

            return lsRetVal;
        }

        /// <summary>
        /// Escapes text for a single-quoted string literal. Backslashes are doubled before quotes
        /// are escaped; in the other order the backslash added for a quote would be doubled as
        /// well. Worked example: a\b'c becomes a\\b\'c.
        /// </summary>
        public static string PrepareForJsonTextOnly(string lsValue)
        {
            return lsValue.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        public static string GetFormattedIPV4(string lsValue)
        {
            string lsPart1 = "000";
            string lsPart2 = "000";
            string lsPart3 = "000";
            string lsPart4 = "000";

            try
            {
                lsPart1 = lsValue.Split(System.Convert.ToChar("."))[0];
            }
            catch { }

            try
            {
                lsPart2 = lsValue.Split(System.Convert.ToChar("."))[1];
            }
            catch { }

            try
            {
                lsPart3 = lsValue.Split(System.Convert.ToChar("."))[2];
            }
            catch { }

            try
            {
                lsPart4 = lsValue.Split(System.Convert.ToChar("."))[3];
            }
            catch { }


            // Only parts shorter than three characters are padded; a longer part such as "1234" is
            // kept unchanged, and an empty part becomes "000".
            if (lsPart1.Length < 3) { lsPart1 = "000000".Substring(0, 3 - lsPart1.Length ) + lsPart1; }
            if (lsPart2.Length < 3) { lsPart2 = "000000".Substring(0, 3 - lsPart2.Length) + lsPart2; }
            if (lsPart3.Length < 3) { lsPart3 = "000000".Substring(0, 3 - lsPart3.Length) + lsPart3; }
            if (lsPart4.Length < 3) { lsPart4 = "000000".Substring(0, 3 - lsPart4.Length) + lsPart4; }


            lsValue = lsPart1 + "." + lsPart2 + "." + lsPart3 + "." + lsPart4;
            return lsValue;
        }


        /// <summary>
        /// Turns a backslash-escaped quote into the entity pair for backslash and quote, then any
        /// remaining quote into &amp;quot;. The escaped form must be replaced first; otherwise its
        /// quote would already be an entity and the backslash would stay. Worked example: say
        /// \"hi\" becomes say &amp;#92;&amp;quot;hi&amp;#92;&amp;quot;.
        /// </summary>
        public string PrepareForJson(string lsValue)
        {
            return lsValue.Replace("\\\"", "&#92;&quot;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// Fills the %replace…% placeholders in a template. The release name serves both
        /// %replacereleasename% and %replaceversion%, and %replaceversionnodot% gets it with dots
        /// removed. The language placeholder is filled from a numeric language code. No placeholder
        /// is a prefix of another, because each ends with a percent sign, so the order of the
        /// replacements does not change the result.
        /// </summary>
        public static string ReplaceVariables(string lsText, string lsProductCode, string lsInstallExeFile, string lsInstallExeFile64, string lsReleaseName, string lsLanguageAbbreviation)
        {
            string lsRetVal = lsText;
            try
            {
                lsRetVal = lsRetVal.Replace("%replaceproductcode%", lsProductCode);
                lsRetVal = lsRetVal.Replace("%replaceinstallexefile%", lsInstallExeFile);
                lsRetVal = lsRetVal.Replace("%replaceinstallexefile64%", lsInstallExeFile64);
                lsRetVal = lsRetVal.Replace("%replacereleasename%", lsReleaseName);
                lsRetVal = lsRetVal.Replace("%replaceversion%", lsReleaseName);
            }
            catch { }

            // Kept in its own try so that a null release name only leaves this placeholder
            // unreplaced while the earlier replacements still stand. Worked example: "1.2.3" gives
            // "123".
            try
            {
                lsRetVal = lsRetVal.Replace("%replaceversionnodot%", lsReleaseName.Replace(".", ""));
            }
            catch { }
            // An empty code leaves %replacelanguagelcid% in the text. A null code passes this test
            // and falls to the default case.
            if (lsLanguageAbbreviation != "")
            {
                switch (lsLanguageAbbreviation)
                {
                    case "1033":
                        lsRetVal = lsRetVal.Replace("%replacelanguagelcid%", "en-us");
                        break;
                    case "1031":
                        lsRetVal = lsRetVal.Replace("%replacelanguagelcid%", "de");
                        break;
                    case "1036":
                        lsRetVal = lsRetVal.Replace("%replacelanguagelcid%", "fr");
                        break;
                    case "1040":
                        lsRetVal = lsRetVal.Replace("%replacelanguagelcid%", "it");
                        break;
                    // Every non-empty code not listed above, including null, falls back to
                    // "en-us".
                    default:
                        lsRetVal = lsRetVal.Replace("%replacelanguagelcid%", "en-us");
                        break;
                }
            }

            return lsRetVal;
        }

        /// <summary>
        /// Maps a full type name, as in "System.Int32", to a SQL column type name. Int16 and Int32
        /// share "int", Object and Byte[] share "binary", and any name not listed returns "".
        /// </summary>
        public string GetStringFromType(string lsType)
        {
            string lsRetVal = "";

            switch (lsType)
            {
                case "System.Int32":
                    lsRetVal = "int";
                    break;
                case "System.Int16":
                    lsRetVal = "int";
                    break;
                case "System.Object":
                    lsRetVal = "binary";
                    break;
                case "System.Byte[]":
                    lsRetVal = "binary";
                    break;
                case "System.String":
                    lsRetVal = "nvarchar";
                    break;
                case "System.Single":
                    lsRetVal = "smallint";
                    break;
                case "System.Boolean":
                    lsRetVal = "bit";
                    break;
                case "System.DateTime":
                    lsRetVal = "datetime";
                    break;
                default:
                    lsRetVal = "";
                    break;
            }

            return lsRetVal;
        }

        /// <summary>
        /// Prepares text for use inside SQL. With lbEscaped false, quotes are rewritten as CHAR(39)
        /// concatenations and line feeds are removed; with it true, quotes are doubled and the
        /// characters *, [ and ] are each wrapped in brackets.
        /// </summary>
        public string RemoveHighComma(string lsString, bool lbEscaped)
        {
            string lsRetVal = lsString;

            if (lbEscaped == false)
            {
                // Worked example: it's becomes it'+ CHAR(39) +'s, which closes the literal,
                // appends the quote character and reopens the literal.
                lsRetVal = lsRetVal.Replace("'", "'+ CHAR(39) +'");
                // Cleans up adjacent quotes. Input '' first becomes '+ CHAR(39) +''+ CHAR(39) +',
                // and this step collapses it to '+ CHAR(39) + CHAR(39) +', chaining both quote
                // characters without an empty literal between them.
                lsRetVal = lsRetVal.Replace("'+ CHAR(39) +''", "'+ CHAR(39) ");
                // Only line feeds are removed here; carriage returns stay in the text.
                lsRetVal = lsRetVal.Replace("\n", "");
            }
            else
            {
                // Worked example: a*b'c becomes a[*]b''c. The builder is sized to the input
                // length, and the added brackets and quotes grow it beyond that.
                StringBuilder builder = new StringBuilder(lsString.Length);
                for (int i = 0; i < lsString.Length; i++)
                {
                    char ch = lsString[i];
                    switch (ch)
                    {
                        case '*':
                        case '[':
                        case ']':
                            builder.Append("[").Append(ch).Append("]");
                            break;
                        case '\'':
                            builder.Append("''");
                            break;
                        default:
                            builder.Append(ch);
                            break;
                    }
                }

                lsRetVal = builder.ToString();
            }



            return lsRetVal;
        }

        /// <summary>
        /// Returns the text between the first occurrence of lsStart and the next occurrence of
        /// lsEnd after it, or "" when either is not found or lsLine is empty. An end marker seen
        /// before any start marker is ignored.
        /// </summary>
        public string FindBetween(string lsLine, string lsStart, string lsEnd)
        {
            int i = 0;
            string lsRetVal = "";
            int lnStartC = 0;
            bool lbFoundStart = false;

            if (lsLine.Length > 0)
            {
                // The loop stops lsStart.Length characters before the end of the line, so
                // Substring never reads past the line when testing for the start marker.
                while (i < (lsLine.Length - lsStart.Length))
                {
                    // Only the first start marker is recorded. i jumps past it, so the end test in
                    // the same pass begins at the first character after the marker.
                    if ((lsLine.Substring(i, lsStart.Length) == lsStart) && (lbFoundStart == false))
                    {
                        lnStartC = i;
                        lbFoundStart = true;
                        i = i + lsStart.Length;
                    }


                    // Worked example: for "x=<a>b" with markers "<" and ">", the start is found at
                    // 2 and i moves to 3; at i = 4 the end matches, and the result is the one
                    // character "a".
                    if (lsLine.Substring(i, lsEnd.Length) == lsEnd)
                    {
                        if (lbFoundStart == true)
                        {
                            // The length is the distance from the end of the start marker to the
                            // end marker, i - lnStartC - lsStart.Length.
                            lsRetVal = lsLine.Substring(lnStartC + lsStart.Length, i - lnStartC - lsStart.Length);
                            break;
                        }
                        else
                        {
                            lbFoundStart = false;
                        }
                    }



                    i = i + 1;
                }
            }


            return lsRetVal;
        }

        /// <summary>
        /// Case-insensitive replace: matches are found in upper-cased copies of the text and
        /// pattern, while the copied characters come from the original, so the text outside the
        /// matches keeps its case.
        /// </summary>
        public string ReplaceEx(string original, string pattern, string replacement)
        {
            int index = 0;
            int count = 0;
            int pos = index;
            count = pos;
            string upperString = original.ToUpper();
            string upperPattern = pattern.ToUpper();
            // The worst case has as many matches as fit in the text, each growing it by the length
            // difference. Worked example: "aXa", pattern "x", replacement "yy" gives 3 / 1 * (2 -
            // 1) = 3 extra slots. A shorter replacement makes diff negative, and Math.Max keeps
            // the buffer at the original length.
            int diff = (original.Length / pattern.Length) * (replacement.Length - pattern.Length);
            char[] chars = new char[original.Length + Math.Max(0, diff)];
            // Each pass copies the unmatched run since the last match, then the replacement, then
            // resumes the search after the match. For "aXa" that gives "a", "yy", then the
            // trailing "a", making "ayya".
            while ((pos = upperString.IndexOf(upperPattern, count)) != -1)
            {
                for (int i = count; i < pos; ++i)
                    chars[index++] = original[i];
                for (int i = 0; i < replacement.Length; ++i)
                    chars[index++] = replacement[i];
                count = pos + pattern.Length;
            }

            // count stays 0 only when no match was found, so the original string is returned
            // without building a copy.
            if (count == 0)
                return original;
            for (var i = count; i < original.Length; ++i)
                chars[index++] = original[i];
            return new string(chars, 0, index);
        }

        public static string ReplaceCaseInsensitive(string input, string search, string replacement)
        {
            // Regex.Escape makes the search text match literally, and doubling each dollar sign
            // stops the replacement from being read as group references, so a replacement of "$5"
            // is inserted as written. IgnoreCase makes the match case-insensitive.
            string result = System.Text.RegularExpressions.Regex.Replace(
                input,
                System.Text.RegularExpressions.Regex.Escape(search),
                replacement.Replace("$", "$$"),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
            );
            return result;
        }

        /// <summary>
        /// Encodes only spaces, as %20; every other character passes through. For null input the
        /// catch swallows the exception and null is returned.
        /// </summary>
        public string ConvertIntoURLCharacter(string Input)
        {
            string lsRetVal = Input;


            try
            {
                lsRetVal = lsRetVal.Replace(" ", "%20");
            }
            catch { }

            return lsRetVal;
        }

        /// <summary>
        /// Applies HTML encoding and then URL encoding to the result, so a single ampersand ends as
        /// the URL-encoded form of "&amp;amp;". ConvertFromHTMLCharacters undoes this only in part.
        /// </summary>
        public string ConvertIntoHTMLCharacters(string Input)
        {
            string lsRetVal = Input;



            try
            {
                lsRetVal = HttpUtility.HtmlEncode(lsRetVal);
            }
            catch { }

            try
            {
                // After this step spaces are written as "+" and other reserved characters as
                // percent escapes; the "\r\n" replacement below runs on this encoded text.
                lsRetVal = HttpUtility.UrlEncode(lsRetVal);
            }
            catch { }

            lsRetVal = lsRetVal.Replace("\r\n", "%0D");
            return lsRetVal;
        }

        /// <summary>
        /// Applies HtmlDecode and then UrlDecode, so entities produced by ConvertIntoHTMLCharacters
        /// are still present after URL decoding. The two Replace calls then restore only &amp;amp;
        /// and &amp;quot;; other entities such as &amp;lt; stay encoded. A "+" in the input becomes
        /// a space.
        /// </summary>
        public string ConvertFromHTMLCharacters(string Input)
        {

            string lsRetVal = HttpUtility.UrlDecode(HttpUtility.HtmlDecode(Input));

            // &amp; is replaced before &quot;, so text that decoded to "&amp;quot;" ends as
            // "&quot;" rather than as a quote.
            lsRetVal = lsRetVal.Replace("&amp;", "&");
            lsRetVal = lsRetVal.Replace("&quot;", "\"");

            return lsRetVal;
        }

        /// <summary>
        /// Looks up the 16-pixel icon file for an element-type key. Several keys share a file (os
        /// and os2, cmd and bat, sft and osd), and any key not listed, including null, gets
        /// "transparent.png".
        /// </summary>
        public string GetImageForElementType(string lsString)
        {
            string lsRetVal = "transparent.png";

            switch (lsString)
            {
                case "os":
                    lsRetVal = "osicon_16.png";
                    break;
                case "os2":
                    lsRetVal = "osicon_16.png";
                    break;
                case "msm":
                    lsRetVal = "mergemodule_16.png";
                    break;
                case "hotfix":
                    lsRetVal = "hotfixicon_16.png";
                    break;
                case "mst":
                    lsRetVal = "file_mst_16.png";
                    break;
                case "msp":
                    lsRetVal = "file_msp_16.png";
                    break;
                case "policy":
                    lsRetVal = "file_pol_16.png";
                    break;
                case "inf":
                    lsRetVal = "file_ini_16.gif";
                    break;
                case "reg":
                    lsRetVal = "file_reg_16.png";
                    break;
                case "vmx":
                    lsRetVal = "file_vmdk_16.png";
                    break;
                case "sap":
                    lsRetVal = "sapicon_16.png";
                    break;
                case "script":
                    lsRetVal = "file_vbs_16.gif";
                    break;
                case "columb":
                    lsRetVal = "columbusicon_16.png";
                    break;
                case "thinapp":
                    lsRetVal = "thinappicon_16.png";
                    break;
                case "msu":
                    lsRetVal = "file_msu_16.png";
                    break;
                case "manifest":
                    lsRetVal = "file_000_16.gif";
                    break;
                case "kix":
                    lsRetVal = "file_kix_16.png";
                    break;
                case "enteo":
                    lsRetVal = "file_enteo_16.png";
                    break;
                case "matrix":
                    lsRetVal = "file_matrix_16.png";
                    break;
                case "radia":
                    lsRetVal = "file_radia_16.png";
                    break;
                case "sdb":
                    lsRetVal = "file_sdb_16.png";
                    break;
                case "wrapper":
                    lsRetVal = "file_wrp_16.png";
                    break;
                case "native":
                    lsRetVal = "file_native_16.png";
                    break;
                case "cmd":
                    lsRetVal = "file_cmd_16.png";
                    break;
                case "bat":
                    lsRetVal = "file_cmd_16.png";
                    break;
                case "sft":
                    lsRetVal = "file_sft_16.png";
                    break;
                case "osd":
                    lsRetVal = "file_sft_16.png";
                    break;
                case "snapshot":
                    lsRetVal = "file_dff_16.png";
                    break;
                case "msi":
                    lsRetVal = "file_msi_16.png";
                    break;
            }

            return lsRetVal;
        }

        /// <summary>
        /// Returns the MD5 hash of the lower-cased text as 32 lower-case hex digits, so "ABC" and
        /// "abc" give the same value. Null input throws at ToLower.
        /// </summary>
        public string GetMD5FromString(string lsString)
        {
            // Lower-casing before encoding is what makes the hash independent of letter case;
            // ToLower uses the current culture.
            var buffer = Encoding.UTF8.GetBytes(lsString.ToLower());

            var cryptoService = new MD5CryptoServiceProvider();
            buffer = cryptoService.ComputeHash(buffer);

            StringBuilder sb = new StringBuilder();
            // The "x2" format writes each byte as exactly two hex digits, keeping leading zeros,
            // so the length is always twice the 16-byte hash.
            foreach (byte b in buffer)
                sb.Append(b.ToString("x2").ToLower());

            GC.Collect();
            return sb.ToString();
        }

        /// <summary>
        /// Always returns the scene key "default".
        /// </summary>
        public string GetSceneForLogin()
        {
            string lsRetVal = "default";

            return lsRetVal;
        }

        /// <summary>
        /// Builds the text of a JSON-style scene description with a type, a gui flag, a camera and,
        /// for known scene keys, a GLTFObjects array holding one model entry. The camera and the
        /// model are chosen by two separate switches, so a key can have its own camera without a
        /// model entry, or a model entry with the default camera.
        /// </summary>
        public string GetSimpleScene(string lsScene, bool lbEnableControls, bool lbShowGui, string lsApplicationPath)
        {
            string lsDisableControls = "";
            // When present, this fragment ends with a comma and a space so that it sits in front
            // of "position" inside the camera object.
            if (lbEnableControls == false) { lsDisableControls = "\"disablecontrols\":true, "; }


            // A non-empty application path gets a trailing slash; an empty one stays empty.
            if (lsApplicationPath != "")
            {
                if (lsApplicationPath.EndsWith("/") == false)
                {
                    lsApplicationPath = lsApplicationPath + "/";
                }
            }


            // The default camera sits at (0, 2, 5), looks at (0, 0.5, 0) and uses zoom (2, 5). The
            // values are kept as strings and written into the output unchanged, so they must
            // already be valid JSON numbers.
            string CamPositionX = "0";
            string CamPositionY = "2";
            string CamPositionZ = "5";

            string CamTargetX = "0";
            string CamTargetY = "0.5";
            string CamTargetZ = "0";

            string CamZoomX = "2";
            string CamZoomY = "5";

            // Only these six keys change the camera. Worked example: "computerdesktop" moves it to
            // (0, 1, 5.5) and sets the zoom to (2, 5.5).
            switch (lsScene)
            {
                case "macmini":
                    CamPositionX = "4";
                    break;
                case "computernotebook":
                    CamPositionZ = "4";
                    break;
                case "computerworkstation":
                    CamPositionZ = "4";
                    break;
                case "computerdesktop":
                    CamPositionZ = "5.5";
                    CamZoomY = "5.5";
                    CamPositionY = "1";
                    break;
                case "computerserver":
                    CamPositionZ = "4";
                    CamZoomY = "4";

                    CamPositionY = "0.8";
                    break;
                case "imac":
                    CamPositionZ = "10";
                    CamZoomY = "10";
                    CamPositionY = "15";
                    CamPositionX = "-340";
                    break;
            }

            StringBuilder lsRetVal = new StringBuilder();
            lsRetVal.AppendLine("        {");
            lsRetVal.AppendLine("        \"type\":\"basic\",");
            // bool.ToString gives "True" or "False", and lower-casing turns that into the JSON
            // literal true or false.
            lsRetVal.AppendLine("        \"gui\":{\"show\":" + lbShowGui.ToString().ToLower() + "},");
            // Worked example: "computerdesktop" with controls disabled writes
            // "camera":{"disablecontrols":true, "position":[0,1,5.5], "target":[0,0.5,0],
            // "zoom":[2,5.5]}.
            lsRetVal.AppendLine("        \"camera\":{" + lsDisableControls + "\"position\":[" + CamPositionX + "," + CamPositionY + "," + CamPositionZ + "], \"target\":[" + CamTargetX + "," + CamTargetY + "," + CamTargetZ + "], \"zoom\":[" + CamZoomX + "," + CamZoomY + "]}, ");


            // Each known key adds one model entry with a name, a model path relative to the
            // viewer, a uniform scale, a position and a rotation whose fourth element gives the
            // Euler order "YXZ". A key not listed here adds no GLTFObjects entry.
            switch (lsScene)
            {
                case "macmini":

                    lsRetVal.AppendLine("        \"GLTFObjects\": [");
                    lsRetVal.AppendLine("        {");
                    lsRetVal.AppendLine("        \"name\":\"apple_macmini\",");
                    lsRetVal.AppendLine("        \"url\":\"apple_macmini/scene.gltf\",");
                    lsRetVal.AppendLine("        \"scale\": [0.015,0.015,0.015],");
                    lsRetVal.AppendLine("        \"position\":[0,0,1.5],");
                    lsRetVal.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                    lsRetVal.AppendLine("        }");
                    lsRetVal.AppendLine("        ]");

                    break;
                    
                case "hololens":
                    lsRetVal.AppendLine("        \"GLTFObjects\": [");
                    lsRetVal.AppendLine("        {");
                    lsRetVal.AppendLine("        \"name\":\"computer_hololens\",");
                    lsRetVal.AppendLine("        \"url\":\"computer_hololens/scene.gltf\",");
                    lsRetVal.AppendLine("        \"scale\": [0.015,0.015,0.015],");
                    lsRetVal.AppendLine("        \"position\":[0,0,1.5],");
                    lsRetVal.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                    lsRetVal.AppendLine("        }");
                    lsRetVal.AppendLine("        ]");

                    break;
                case "computerdesktop":

                    lsRetVal.AppendLine("        \"GLTFObjects\": [");
                    lsRetVal.AppendLine("        {");
                    lsRetVal.AppendLine("        \"name\":\"computer_desktop\",");
                    lsRetVal.AppendLine("        \"url\":\"computer_desktop/scene.gltf\",");
                    lsRetVal.AppendLine("        \"scale\": [2.5,2.5,2.5],");
                    lsRetVal.AppendLine("        \"position\":[0,1,0],");
                    lsRetVal.AppendLine("        \"rotation\":[0,-45,0,\"YXZ\"]");
                    lsRetVal.AppendLine("        }");
                    lsRetVal.AppendLine("        ]");

                    break;
                case "computerworkstation":
                    lsRetVal.AppendLine("        \"GLTFObjects\": [");
                    lsRetVal.AppendLine("        {");
                    lsRetVal.AppendLine("        \"name\":\"computer_workstation\",");
                    lsRetVal.AppendLine("        \"url\":\"computer_workstation/scene.gltf\",");
                    lsRetVal.AppendLine("        \"scale\": [0.02,0.02,0.02],");
                    lsRetVal.AppendLine("        \"position\":[0,0,0],");
                    lsRetVal.AppendLine("        \"rotation\":[0,-45,0,\"YXZ\"]");
                    lsRetVal.AppendLine("        }");
                    lsRetVal.AppendLine("        ]");
                    break;
                case "computerraspberry":
                    lsRetVal.AppendLine("        \"GLTFObjects\": [");
                    lsRetVal.AppendLine("        {");
                    lsRetVal.AppendLine("        \"name\":\"computer_raspberry\",");
                    lsRetVal.AppendLine("        \"url\":\"computer_raspberry/scene.gltf\",");
                    lsRetVal.AppendLine("        \"scale\": [0.5,0.5,0.5],");
                    lsRetVal.AppendLine("        \"position\":[-0.5,0.2,0],");
                    lsRetVal.AppendLine("        \"rotation\":[0,-45,0,\"YXZ\"]");
                    lsRetVal.AppendLine("        }");
                    lsRetVal.AppendLine("        ]");
                    break;
                case "computernotebook":
                    lsRetVal.AppendLine("        \"GLTFObjects\": [");
                    lsRetVal.AppendLine("        {");
                    lsRetVal.AppendLine("        \"name\":\"computer_notebook\",");
                    lsRetVal.AppendLine("        \"url\":\"computer_notebook/scene.gltf\",");
                    lsRetVal.AppendLine("        \"scale\": [0.5,0.5,0.5],");
                    lsRetVal.AppendLine("        \"position\":[-0.5,0.2,0],");
                    lsRetVal.AppendLine("        \"rotation\":[0,-45,0,\"YXZ\"]");
                    lsRetVal.AppendLine("        }");
                    lsRetVal.AppendLine("        ]");
                    break;
                case "computerelitebook":
                    lsRetVal.AppendLine("        \"GLTFObjects\": [");
                    lsRetVal.AppendLine("        {");
                    lsRetVal.AppendLine("        \"name\":\"computer_elitebook\",");
                    lsRetVal.AppendLine("        \"url\":\"computer_elitebook/scene.gltf\",");
                    lsRetVal.AppendLine("        \"scale\": [0.2,0.2,0.2],");
                    lsRetVal.AppendLine("        \"position\":[-0.5,0.2,0],");
                    lsRetVal.AppendLine("        \"rotation\":[0,-45,0,\"YXZ\"]");
                    lsRetVal.AppendLine("        }");
                    lsRetVal.AppendLine("        ]");
                    break;
                case "computerprobook":
                    lsRetVal.AppendLine("        \"GLTFObjects\": [");
                    lsRetVal.AppendLine("        {");
                    lsRetVal.AppendLine("        \"name\":\"computer_probook\",");
                    lsRetVal.AppendLine("        \"url\":\"computer_probook/scene.gltf\",");
                    lsRetVal.AppendLine("        \"scale\": [7,7,7],");
                    lsRetVal.AppendLine("        \"position\":[-0.6,0,0],");
                    lsRetVal.AppendLine("        \"rotation\":[0,-45,0,\"YXZ\"]");
                    lsRetVal.AppendLine("        }");
                    lsRetVal.AppendLine("        ]");
                    break;
                case "computerserver":
                    lsRetVal.AppendLine("        \"GLTFObjects\": [");
                    lsRetVal.AppendLine("        {");
                    lsRetVal.AppendLine("        \"name\":\"computer_server\",");
                    lsRetVal.AppendLine("        \"url\":\"computer_server/scene.gltf\",");
                    lsRetVal.AppendLine("        \"scale\": [0.5,0.5,0.5],");
                    lsRetVal.AppendLine("        \"position\":[0,-0.5,0],");
                    lsRetVal.AppendLine("        \"rotation\":[0,-125,0,\"YXZ\"]");
                    lsRetVal.AppendLine("        }");
                    lsRetVal.AppendLine("        ]");
                    break;
                case "computersurface":
                    lsRetVal.AppendLine("        \"GLTFObjects\": [");
                    lsRetVal.AppendLine("        {");
                    lsRetVal.AppendLine("        \"name\":\"computer_surface\",");
                    lsRetVal.AppendLine("        \"url\":\"computer_surface/scene.gltf\",");
                    lsRetVal.AppendLine("        \"scale\": [5.5,5.5,5.5],");
                    lsRetVal.AppendLine("        \"position\":[1,2,0],");
                    lsRetVal.AppendLine("        \"rotation\":[0,-45,0,\"YXZ\"]");
                    lsRetVal.AppendLine("        }");
                    lsRetVal.AppendLine("        ]");
                    break;
                case "computerthinkcentre":
                    lsRetVal.AppendLine("        \"GLTFObjects\": [");
                    lsRetVal.AppendLine("        {");
                    lsRetVal.AppendLine("        \"name\":\"computer_thinkcentre\",");
                    lsRetVal.AppendLine("        \"url\":\"computer_thinkcentre/scene.gltf\",");
                    lsRetVal.AppendLine("        \"scale\": [0.003,0.003,0.003],");
                    lsRetVal.AppendLine("        \"position\":[0,1.1,0],");
                    lsRetVal.AppendLine("        \"rotation\":[0,-25,0,\"YXZ\"]");
                    lsRetVal.AppendLine("        }");
                    lsRetVal.AppendLine("        ]");
                    break;
                case "computeroptiplex":
                    lsRetVal.AppendLine("        \"GLTFObjects\": [");
                    lsRetVal.AppendLine("        {");
                    lsRetVal.AppendLine("        \"name\":\"computer_optiplex\",");
                    lsRetVal.AppendLine("        \"url\":\"computer_optiplex/scene.gltf\",");
                    lsRetVal.AppendLine("        \"scale\": [0.0035,0.0035,0.0035],");
                    lsRetVal.AppendLine("        \"position\":[0,0.9,0],");
                    lsRetVal.AppendLine("        \"rotation\":[0,-25,0,\"YXZ\"]");
                    lsRetVal.AppendLine("        }");
                    lsRetVal.AppendLine("        ]");
                    break;
                case "computerspectre":
                    lsRetVal.AppendLine("        \"GLTFObjects\": [");
                    lsRetVal.AppendLine("        {");
                    lsRetVal.AppendLine("        \"name\":\"computer_spectre\",");
                    lsRetVal.AppendLine("        \"url\":\"computer_spectre/scene.gltf\",");
                    lsRetVal.AppendLine("        \"scale\": [0.4,0.4,0.4],");
                    lsRetVal.AppendLine("        \"position\":[0,0,0],");
                    lsRetVal.AppendLine("        \"rotation\":[0,-135,0,\"YXZ\"]");
                    lsRetVal.AppendLine("        }");
                    lsRetVal.AppendLine("        ]");
                    break;
                case "computervirtual":
                    lsRetVal.AppendLine("        \"GLTFObjects\": [");
                    lsRetVal.AppendLine("        {");
                    lsRetVal.AppendLine("        \"name\":\"computer_virtual\",");
                    lsRetVal.AppendLine("        \"url\":\"computer_virtual/scene.gltf\",");
                    lsRetVal.AppendLine("        \"scale\": [0.05,0.05,0.05],");
                    lsRetVal.AppendLine("        \"position\":[0,0,0],");
                    lsRetVal.AppendLine("        \"rotation\":[0,-45,0,\"YXZ\"]");
                    lsRetVal.AppendLine("        }");
                    lsRetVal.AppendLine("        ]");
                    break;
                case "imac":
                    lsRetVal.AppendLine("        \"GLTFObjects\": [");
                    lsRetVal.AppendLine("        {");
                    lsRetVal.AppendLine("        \"name\":\"apple_imac\",");
                    lsRetVal.AppendLine("        \"url\":\"apple_imac/scene.gltf\",");
                    lsRetVal.AppendLine("        \"scale\": [0.015,0.015,0.015],");
                    lsRetVal.AppendLine("        \"position\":[-40,-3,-5],");
                    lsRetVal.AppendLine("        \"rotation\":[0,0,0,\"YXZ\"]");
                    lsRetVal.AppendLine("        }");
                    lsRetVal.AppendLine("        ]");
                    break;
            }
            // Closes the outer object opened at the top, for every scene key.
            lsRetVal.AppendLine("       }");



            return lsRetVal.ToString();
        }
    }


}
