using System;
using System.Data;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Data.OleDb;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace elements
{
    public partial class clsString
    {
        /// <summary>
        /// Links to the NVD detail page by default. Only the exact value "cvedetails" switches the
        /// link to that site, with the ID uppercased.
        /// </summary>
        public static string GetCVEUrl(string lsWebsite, string lsCVEID)
        {
            string lsCVEUrl = "https://nvd.nist.gov/vuln/detail/" + lsCVEID;

            if ( lsWebsite == "cvedetails")
            {
                lsCVEUrl = "https://www.cvedetails.com/cve/" + lsCVEID.ToUpper();
            }

            return lsCVEUrl;
        }
        /// <summary>
        /// Always two decimals with no thousands grouping. The decimal separator follows the
        /// current culture.
        /// </summary>
        public static string FormatThousands(double ldDouble)
        {
            return ldDouble.ToString("0.00");
        }

        /// <summary>
        /// FormD splits each accented letter into a base letter and combining marks. The marks are
        /// dropped and the rest is composed again, so "é" becomes "e". Letters without a
        /// decomposition, such as "ø", stay as they are.
        /// </summary>
        public static string RemoveDiacritics(string text)
        {
            var normalizedString = text.Normalize(NormalizationForm.FormD);
            var stringBuilder = new StringBuilder();

            foreach (char c in normalizedString)
            {
                var unicodeCategory = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                if (unicodeCategory != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    stringBuilder.Append(c);
                }
            }

            return stringBuilder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Returns capture group 1 of the first match, or "" when there is no match or the pattern
        /// has no group.
        /// </summary>
        public static string regexSearch(string html, string regex)
        {
            string buffer = "";

            System.Text.RegularExpressions.Regex Rehashvlaue = new System.Text.RegularExpressions.Regex(regex);
            System.Text.RegularExpressions.Match Mhash = Rehashvlaue.Match(html);
            if (Mhash.Success)
            {
                buffer = Mhash.Groups[1].Value;
            };

            return buffer;
        }

        /// <summary>
        /// The name is matched case-insensitively on substrings. Anything not listed is "file".
        /// </summary>
        public static string GetMSStoreTypeFromFilename(string lsFilename)
        {
            // https://learn.microsoft.com/en-us/windows/win32/api/appxpackaging/ne-appxpackaging-appx_bundle_payload_package_type
            // definining the package kind is not that easy, but we can try to make a custom if not contains method for each type
            // until we have just a few variables found

            //dependency
            //    resource
            //    framework
            //    bundle
            //    main
            // file dependency
            string lsType = "file";

            if (lsFilename.ToLower().Contains("microsoft.net.native."))
            {
                lsType = "dependency";
            }
            if (lsFilename.ToLower().Contains("microsoft.vclibs."))
            {
                lsType = "dependency";
            }

            if (lsFilename.ToLower().Contains("microsoft.ui.xaml."))
            {
                lsType = "dependency";
            }
            // dependency
            // https://apps.microsoft.com/detail/9mzw2cnkmrr
            // 9MZW2CNKMRR
            if (lsFilename.ToLower().Contains("microsoft.services.store."))
            {
                lsType = "dependency";
            }

            return lsType;
        }

        /// <summary>
        /// Turns a placeholder such as "%releasename%" into a detect version built from the release
        /// name. An unknown placeholder gives "". A null lsVersionDetect throws on ToLower.
        /// </summary>
        public static string ResolveVersionDetect(string lsVersionDetect, string lsReleaseName)
        {
            // resolve version detect based upon release name
            string lsNewVersionDetect = "";

            switch (lsVersionDetect.ToLower())
            {
                case "%releasename%":
                    // straight release name
                    lsNewVersionDetect = lsReleaseName;
                    break;
                case "%releasenamethreedigits%":
                    // only use the first three digits of the release name
                    string lsReleaseNameThreeDigitsMajor = "";
                    string lsReleaseNameThreeDigitsMinor = "";
                    string lsReleaseNameThreeDigitsBuild = "";

                    // System.Version needs two to four numeric parts. When parsing fails, the part
                    // stays empty and the result becomes "..". Parts missing from a shorter
                    // version read as -1, which is printed as is.
                    try
                    {
                        // Microsoft Edge
                        System.Version installerVersion = new System.Version(lsReleaseName);
                        int liVersionPart = installerVersion.Major;
                        lsReleaseNameThreeDigitsMajor = liVersionPart.ToString();
                    }
                    catch
                    {
                        // ignore
                    }
                    try
                    {
                        // Microsoft Edge
                        System.Version installerVersion = new System.Version(lsReleaseName);
                        int liVersionPart = installerVersion.Minor;
                        lsReleaseNameThreeDigitsMinor = liVersionPart.ToString();
                    }
                    catch
                    {
                        // ignore
                    }
                    try
                    {
                        // Microsoft Edge
                        System.Version installerVersion = new System.Version(lsReleaseName);
                        int liVersionPart = installerVersion.Build;
                        lsReleaseNameThreeDigitsBuild = liVersionPart.ToString();
                    }
                    catch
                    {
                        // ignore
                    }
                    // For example, "120.0.6099.71" gives "120.0.6099".
                    lsNewVersionDetect = lsReleaseNameThreeDigitsMajor + "." + lsReleaseNameThreeDigitsMinor + "." + lsReleaseNameThreeDigitsBuild;
                    break;

                case "%releasenameonetwofour%":
                    // only use the first three digits of the release name, leading zero's are added extra for compatibility
                    string lsReleaseNameThreeDigitsOneTwoFourMajor = "";
                    string lsReleaseNameThreeDigitsOneTwoFourMinor = "";
                    string lsReleaseNameThreeDigitsOneTwoFourBuild = "";

                    try
                    {
                        // Microsoft Edge
                        System.Version installerVersion = new System.Version(lsReleaseName);
                        int liVersionPart = installerVersion.Major;
                        lsReleaseNameThreeDigitsOneTwoFourMajor = liVersionPart.ToString();
                    }
                    catch
                    {
                        // ignore
                    }
                    try
                    {
                        // Microsoft Edge
                        System.Version installerVersion = new System.Version(lsReleaseName);
                        int liVersionPart = installerVersion.Minor;
                        lsReleaseNameThreeDigitsOneTwoFourMinor = liVersionPart.ToString();
                    }
                    catch
                    {
                        // ignore
                    }
                    try
                    {
                        // Microsoft Edge
                        System.Version installerVersion = new System.Version(lsReleaseName);
                        int liVersionPart = installerVersion.Build;
                        lsReleaseNameThreeDigitsOneTwoFourBuild = liVersionPart.ToString();
                    }
                    catch
                    {
                        // ignore
                    }
                    // The minor part is padded to two digits and the build part to four. For
                    // example, "120.5.12" gives "120.05.0012".
                    if (lsReleaseNameThreeDigitsOneTwoFourMinor.Length == 1)
                    {
                        lsReleaseNameThreeDigitsOneTwoFourMinor = "0" + lsReleaseNameThreeDigitsOneTwoFourMinor;
                    }
                    if (lsReleaseNameThreeDigitsOneTwoFourBuild.Length == 1)
                    {
                        lsReleaseNameThreeDigitsOneTwoFourBuild = "0" + lsReleaseNameThreeDigitsOneTwoFourBuild;
                    }
                    if (lsReleaseNameThreeDigitsOneTwoFourBuild.Length == 2)
                    {
                        lsReleaseNameThreeDigitsOneTwoFourBuild = "0" + lsReleaseNameThreeDigitsOneTwoFourBuild;
                    }
                    if (lsReleaseNameThreeDigitsOneTwoFourBuild.Length == 3)
                    {
                        lsReleaseNameThreeDigitsOneTwoFourBuild = "0" + lsReleaseNameThreeDigitsOneTwoFourBuild;
                    }
                    lsNewVersionDetect = lsReleaseNameThreeDigitsOneTwoFourMajor + "." + lsReleaseNameThreeDigitsOneTwoFourMinor + "." + lsReleaseNameThreeDigitsOneTwoFourBuild;
                    break;

                case "%releasenameonetwo%":
                    // only use the first two digits of the release name, leading zero's are added extra for compatibility
                    string lsReleaseNameThreeDigitsOneTwoMajor = "";
                    string lsReleaseNameThreeDigitsOneTwoMinor = "";

                    try
                    {
                        // Microsoft Edge
                        System.Version installerVersion = new System.Version(lsReleaseName);
                        int liVersionPart = installerVersion.Major;
                        lsReleaseNameThreeDigitsOneTwoMajor = liVersionPart.ToString();
                    }
                    catch
                    {
                        // ignore
                    }
                    try
                    {
                        // Microsoft Edge
                        System.Version installerVersion = new System.Version(lsReleaseName);
                        int liVersionPart = installerVersion.Minor;
                        lsReleaseNameThreeDigitsOneTwoMinor = liVersionPart.ToString();
                    }
                    catch
                    {
                        // ignore
                    }
                    // For example, "3.7.1" gives "3.07".
                    if (lsReleaseNameThreeDigitsOneTwoMinor.Length == 1)
                    {
                        lsReleaseNameThreeDigitsOneTwoMinor = "0" + lsReleaseNameThreeDigitsOneTwoMinor;
                    }
                    lsNewVersionDetect = lsReleaseNameThreeDigitsOneTwoMajor + "." + lsReleaseNameThreeDigitsOneTwoMinor;
                    break;

                case "%releasenamecompressed%":
                    // compressed version of release name
                    try
                    {
                        string lsMajor = "";
                        string lsMinor = "";
                        string lsBuild = "";
                        string lsRevision = "";

                        try
                        {
                            System.Version installerVersion = new System.Version(lsReleaseName);
                            int liVersionPart = installerVersion.Major;
                            lsMajor = liVersionPart.ToString();
                        }
                        catch
                        {
                            //ignore
                        }
                        try
                        {
                            System.Version installerVersion = new System.Version(lsReleaseName);
                            int liVersionPart = installerVersion.Minor;
                            lsMinor = liVersionPart.ToString();
                        }
                        catch
                        {
                            //ignore
                        }
                        try
                        {
                            System.Version installerVersion = new System.Version(lsReleaseName);
                            int liVersionPart = installerVersion.Build;
                            lsBuild = liVersionPart.ToString();
                        }
                        catch
                        {
                            //ignore
                        }
                        try
                        {
                            System.Version installerVersion = new System.Version(lsReleaseName);
                            int liVersionPart = installerVersion.Revision;
                            lsRevision = liVersionPart.ToString();
                        }
                        catch
                        {
                            //ignore
                        }

                        lsNewVersionDetect = lsMajor;
                        if(lsMinor!="" && lsMinor!="0" && lsMinor != "-1")
                        {
                            lsNewVersionDetect = lsNewVersionDetect + "." + lsMinor;
                        }
                        if(lsBuild != "" && lsBuild != "0" && lsBuild != "-1")
                        {
                            lsNewVersionDetect = lsNewVersionDetect + "." + lsBuild;
                        }
                        if (lsRevision != "" && lsRevision != "0" && lsRevision != "-1")
                        {
                            lsNewVersionDetect = lsNewVersionDetect + "." + lsRevision;
                        }
                    }
                    catch
                    {
                        //ignore
                    }
                    break;

                case "%releasenamecompressedtwo%":
                    // compressed version of release name
                    try
                    {
                        string lsCompressedTwoMajor = "";
                        string lsCompressedTwoMinor = "";
                        string lsCompressedTwoBuild = "";
                        string lsCompressedTwoRevision = "";

                        try
                        {
                            System.Version installerVersion = new System.Version(lsReleaseName);
                            int liVersionPart = installerVersion.Major;
                            lsCompressedTwoMajor = liVersionPart.ToString();
                        }
                        catch
                        {
                            //ignore
                        }
                        try
                        {
                            System.Version installerVersion = new System.Version(lsReleaseName);
                            int liVersionPart = installerVersion.Minor;
                            lsCompressedTwoMinor = liVersionPart.ToString();
                        }
                        catch
                        {
                            //ignore
                        }
                        try
                        {
                            System.Version installerVersion = new System.Version(lsReleaseName);
                            int liVersionPart = installerVersion.Build;
                            lsCompressedTwoBuild = liVersionPart.ToString();
                        }
                        catch
                        {
                            //ignore
                        }
                        try
                        {
                            System.Version installerVersion = new System.Version(lsReleaseName);
                            int liVersionPart = installerVersion.Revision;
                            lsCompressedTwoRevision = liVersionPart.ToString();
                        }
                        catch
                        {
                            //ignore
                        }

                        lsNewVersionDetect = lsCompressedTwoMajor +"."+ lsCompressedTwoMinor;
                        if (lsCompressedTwoBuild != "" && lsCompressedTwoBuild != "0" && lsCompressedTwoBuild != "-1")
                        {
                            lsNewVersionDetect = lsNewVersionDetect + "." + lsCompressedTwoBuild;
                        }
                        if (lsCompressedTwoRevision != "" && lsCompressedTwoRevision != "0" && lsCompressedTwoRevision != "-1")
                        {
                            lsNewVersionDetect = lsNewVersionDetect + "." + lsCompressedTwoRevision;
                        }
                    }
                    catch
                    {
                        //ignore
                    }
                    break;

                default:
                    // do nothing
                    break;
            }

            // also check for %resolveversion([A].[B].[C].[Dd])%
            if (lsVersionDetect.StartsWith("%resolveversion"))
            {
                // Strips the "%resolveversion" prefix and the final character. For example,
                // "%resolveversion([A].[B].[C](.[Dd]))%" becomes "([A].[B].[C](.[Dd]))".
                lsNewVersionDetect = lsVersionDetect.Substring("%resolveversion".Length);
                lsNewVersionDetect = lsNewVersionDetect.Substring(0, lsNewVersionDetect.Length - 1);

                try
                {
                    // If the conversion throws, the stripped pattern itself is returned as the
                    // detect string.
                    lsNewVersionDetect = versionToPattern(lsReleaseName, lsNewVersionDetect);
                }
                catch
                {

                }
            }

            return lsNewVersionDetect;
        }

        /// <summary>
        /// Fills a pattern such as "[A].[B].[C](.[Dd])" from a version string. Each letter group
        /// becomes the matching version part, zero-padded to the number of letters in the group.
        /// </summary>
        static string versionToPattern(string versionString, string patternString)
        {
            try
            {
                // This substring tells what needs to be replaced with what from the versionString variable based off the reference pattern like [A].[B].[C].[Dd]
                int[] versionArray = Array.ConvertAll(versionString.Split('.'), int.Parse);

                Dictionary<string, int> splitVersion = new Dictionary<string, int>
                {
                    { "A", versionArray[0] },
                    { "B", versionArray[1] },
                    { "C", versionArray[2] },
                    { "D", versionArray[3] }
                };

                // This subSubstring extracts "A", "B" etc based on [A], [B]
                string subSubstring = @"(\[|\()(.*?)(\]|\))";

                MatchCollection m2 = Regex.Matches(patternString, subSubstring);

                foreach (Match match in m2)
                {
                    // After extracting the substring based on [A],[B],.. cleanup the [][] brackets that were extracted based on the substring
                    string matchVAlue = Regex.Replace(match.Value, @"[\[\]()]", "");

                    // Using the dictionary defined above, find the value based on the key A, B
                    int versionValue = splitVersion[matchVAlue[0].ToString()];

                    // Find the number of the characters to be represented
                    //Example: [A] = 1,, [Dd] = 2 if A=16, D=90.The resulting formatting will be 16.90
                    string formatString = versionValue.ToString("D" + matchVAlue.Length.ToString());

                    // Get all matching parts from the original string that will be replaced with strings A, B, C, D which refer to versions of the application
                    patternString = patternString.Replace(matchVAlue, formatString);
                }

                // Match pattern for (...) substring. The regex searches (, ) in the string and gets the content inside "(...)".
                m2 = Regex.Matches(patternString, @"\((.*?)\)");

                // Reverse the patternString, so that the last parentheses encountered will be considered first ((Dd)(.([Aa]))))
                for (int i = m2.Count - 1; i >= 0; i--)
                {
                    string currentMatch = m2[i].Value;

                    // Find the first number in each parenthesis text format
                    int currentMatchInt = int.Parse(Regex.Match(currentMatch, @"\d+").Value);

                    // Example: [A].[B].[C](.[Dd]).
                    // Parenthesis start matching from the more inner ones: (.[Dd]) -> [C](.[Dd]) -> [B].[C](.[Dd]) -> [A].[B].[C](.[Dd])
                    // e.g. if currentMatch=(.[Dd]), then this is the match where D is the key to looup version and "." is any character we want to show in the case our substring is not 0
                    // Format value of D is always 2 decimal chars length. Hence, if Dd equals 0, then the zero value is not representational. Hence, it is simply omitted, resulting in 
                    // for example A.B.C.(.[Dd]) to be A.B.C. If it's greater than 0, then the parentheses will be removed and we'll have A.B.C.Dd in the pattern
                    if (currentMatchInt != 0)
                        break;

                    // remove the text in the inner most outer parantheises removing it completely, leaving the parantheses (.[Dd])->(
                    patternString = patternString.Remove(patternString.Length - currentMatch.Length - 1);


                }

                // Filtering the other parentheses
                patternString = Regex.Replace(patternString, @"[\[\]()]", "");
            }
            catch
            {

            }

            return patternString;
        }

        /// <summary>
        /// Reads the numbers in patternVersion in order and assigns them to the letter groups of
        /// patternString in order. Letters without a number stay 0, and the output is always four
        /// parts in A to D order. More numbers than letter groups throws.
        /// </summary>
        static string versionFromPattern(string patternVersion, string patternString = @"[A].[B].[C].[D]")
        {
            // based upon a pattern, return the version string

            Dictionary<string, int> splitVersion = new Dictionary<string, int>
            {
                { "A", 0 },
                { "B", 0 },
                { "C", 0 },
                { "D", 0 }
            };

            // This regx extracts number from the pattern string.
            string regxPattern = "(\\d+)";

            // This regx extracts "A", "B" etc based on [A], [B]
            string regxExpr2 = @"(\[|\()(.*?)(\]|\))";

            MatchCollection m1 = Regex.Matches(patternVersion, regxPattern);
            MatchCollection m2 = Regex.Matches(patternString, regxExpr2);

            for (int i = 0; i < m1.Count; i++)
            {
                // The second character of each group, such as "[A]", is the dictionary key.
                string test = m2[i].Value[1].ToString();
                splitVersion[test] = int.Parse(m1[i].Value);
            }

            return string.Join(".", splitVersion.Values);
        }

        /// <summary>
        /// Returns "uploadtolibrary", "uploadtointune" or "" for the given deployment solution.
        /// Only "intune" without a license leads to "uploadtointune". Unknown or ignored solutions
        /// give "".
        /// </summary>
        public static string getShopSyncAction(string lsLicenseShop, string lsLicenseDeliveries, string lsDeploymentSolution)
        {
            string lsSyncAction = "";

            // license status for sync actions can be upload to library or upload to intune
            // Whether you have a Deliveries or a Shop license is determines if an app will be uploaded to the Deliveries library or if it will be uploaded to Intune directly
            // If you have a solution with only Intune support this will be the default.
            // If you have a solution with both Library as Intune support then the Library will be the default. 
            // When you use Deliveries as the solution then the Shop license will be ignored and the app will be uploaded to the library and an app can be created from there.

            bool lbIsShopLicensed = false;

            // License values are compared as exact, case-sensitive strings.
            if (lsLicenseShop == "3e0bf811-9c47-43c1-aac2-4dd4be14c76d" || lsLicenseShop == "719aacf7-5dee-4c8b-b03c-2cf8f68ad9e1")
            {
                // a shop license has been found
                lbIsShopLicensed = true;
            }
            // A Deliveries license sets the same flag as a Shop license, so the two are treated
            // alike below.
            if (lsLicenseDeliveries == "afc257c4-4915-49c1-a094-38b91e7cb4e0" || lsLicenseDeliveries == "afc257c4-4915-49c1-a094-38b91e7cb4e0")
            {
                // a Deliveries license has been found
                lbIsShopLicensed = true;
            }

            switch (lsDeploymentSolution)
            {
                case "deliveries":
                    if (lbIsShopLicensed)
                    {
                        lsSyncAction = "uploadtolibrary";
                    }
                    break;
                case "sccm":
                    if (lbIsShopLicensed)
                    {
                        lsSyncAction = "uploadtolibrary";
                    }
                    break;
                case "appv":
                    // deprecated
                    if (lbIsShopLicensed)
                    {
                        lsSyncAction = "uploadtolibrary";
                    }
                    break;
                case "uem":
                    // deprecated
                    if (lbIsShopLicensed)
                    {
                        lsSyncAction = "uploadtolibrary";
                    }
                    break;
                case "intune":
                    if (lbIsShopLicensed)
                    {
                        lsSyncAction = "uploadtolibrary";
                    }
                    else
                    {
                        lsSyncAction = "uploadtointune";
                    }
                    break;
                case "intunewinoffline":
                    // deprecated
                    // always preparation phase and anything will be prepared in the library
                    break;

                case "matrix42":
                    // a deliveries and shop licenses will be ignored
                    break;

                case "appattach":
                    // a deliveries and shop licenses will be ignored
                    break;

                default:
                    // do nothing
                    break;
            }

            return lsSyncAction;
        }

        /// <summary>
        /// Replaces every [key] found in the text with its "global" translation. Texts that start
        /// with a known prefix such as "statuschange:" are then rebuilt from their colon-separated
        /// fields. Each field rebuild is skipped when its field is missing.
        /// </summary>
        public static string ReplaceLogVariables(string lsOriginalText, ref DataTable loItemTable, DataTable loClientsMeta, string lsLanguage)
        {
            string lsReplaceText = lsOriginalText;

            // Each piece after a '[' holds a key up to its ']'. A piece without ']' throws in
            // Substring and is looked up whole.
            string[] lsSplittedOriginalLogText = lsOriginalText.Split(Convert.ToChar("["));
            foreach (string lsSingleSplit in lsSplittedOriginalLogText)
            {
                // do text replacements for default global variables
                string lsTranslate = lsSingleSplit;
                try
                {
                    lsTranslate = lsTranslate.Substring(0, lsTranslate.IndexOf("]"));
                }
                catch
                {

                }
                string lsReplacedByTranslation = TranslateItem(lsTranslate, "global", lsLanguage, ref loItemTable);
                // An empty translation leaves the bracketed text untouched.
                if (lsReplacedByTranslation != "")
                {
                    lsReplaceText = lsReplaceText.Replace("[" + lsTranslate + "]", lsReplacedByTranslation);
                }

                // do text replacements for variables start with ...
                if (lsReplaceText.StartsWith("statuschange:"))
                {
                    // statuschange:planned:processing_preparation:[changedstatus]
                    try
                    {
                        // For example, "statuschange:planned:processing_preparation:..." puts
                        // "planned" into %from% and "processing_preparation" into %to%.
                        lsReplaceText = TranslateItem("changedstatus", "global", lsLanguage, ref loItemTable).Replace("%from%", lsReplaceText.Split(Convert.ToChar(":"))[1]).Replace("%to%", lsReplaceText.Split(Convert.ToChar(":"))[2]);
                    }
                    catch
                    {

                    }
                }
                if (lsReplaceText.StartsWith("sendmail:"))
                {
                    // sendmail:technician_communication:<recipient>:[sentmail]
                    try
                    {
                        lsReplaceText = TranslateItem("sentmail", "global", lsLanguage, ref loItemTable) + "&quot;" + lsReplaceText.Split(Convert.ToChar(":"))[1] + "&quot; " + lsReplaceText.Split(Convert.ToChar(":"))[2] + ": " + lsReplaceText.Split(Convert.ToChar(":"))[3];
                    }
                    catch
                    {

                    }
                    // sendmail:email_preparation:technician_communication:<id>
                    try
                    {
                        lsReplaceText = TranslateItem("sentmail", "global", lsLanguage, ref loItemTable) + "&quot;" + lsReplaceText.Split(Convert.ToChar(":"))[1] + "&quot; " + lsReplaceText.Split(Convert.ToChar(":"))[2] + ": " + lsReplaceText.Split(Convert.ToChar(":"))[3] + " to " + lsReplaceText.Split(Convert.ToChar(":"))[4];
                    }
                    catch
                    {

                    }

                }
                if (lsReplaceText.StartsWith("uatverdict"))
                {
                    // uatverdict:deploy to branch 1:uatisok:[uatsuccess]
                    try
                    {
                        lsReplaceText = TranslateItem("uatverdict", "global", lsLanguage, ref loItemTable) + "&quot;" + lsReplaceText.Split(Convert.ToChar(":"))[1] + "&quot; " + lsReplaceText.Split(Convert.ToChar(":"))[2] + ": " + lsReplaceText.Split(Convert.ToChar(":"))[3] + " to " + lsReplaceText.Split(Convert.ToChar(":"))[4];
                    }
                    catch
                    {

                    }

                }
                if (lsReplaceText.StartsWith("satverdict"))
                {
                    // satverdict:deploy to branch 1:satisok:[satsuccess]
                    try
                    {
                        lsReplaceText = TranslateItem("satverdict", "global", lsLanguage, ref loItemTable) + "&quot;" + lsReplaceText.Split(Convert.ToChar(":"))[1] + "&quot; " + lsReplaceText.Split(Convert.ToChar(":"))[2] + ": " + lsReplaceText.Split(Convert.ToChar(":"))[3] + " to " + lsReplaceText.Split(Convert.ToChar(":"))[4];
                    }
                    catch
                    {

                    }
                }

            }

            return lsReplaceText;
        }

        /// <summary>
        /// Example: 369 minutes is 6 hours and 9 minutes, giving "6:09". Minutes are always two
        /// digits. Negative input floors the hours, so -61 gives "-2:59".
        /// </summary>
        public static string getHoursAndMinutesFromMinutes(long minutes)
        {
            // input minutes, output hours and minutes example "369" to "6:09"
            long liMinutes = 0;
            double ldHours = 0;

            try
            {
                ldHours = Convert.ToDouble(Convert.ToInt64(Math.Floor(Convert.ToDouble(minutes) / Convert.ToDouble(60))));
                liMinutes = Convert.ToInt64(Convert.ToDouble(minutes) - ldHours * 60);
            }
            catch
            {

            }

            return ldHours.ToString() + ":" + liMinutes.ToString ("00");
        }

        /// <summary>
        /// Divides by the length of the working day in hours, not 24. Example: 369 / 60 / 9 =
        /// 0.683, times 10 is 6.83, rounded to 7, then divided by 10 gives 0.7. endTime must be
        /// greater than startTime.
        /// </summary>
        public static double getWorkingDaysFromMinutes(long minutes, int startTime = 8, int endTime=17)
        {
            // input minutes, output working days rounded to one decimal
            // example 369 to 0.7

            return Convert.ToDouble(Convert.ToInt64((Convert.ToDouble(minutes)/60/(endTime - startTime))*10))/10;
        }

        /// <summary>
        /// Removes every hyphen as well as the digits 0 to 9.
        /// </summary>
        public static string RemoveNumbers(string lsValue)
        {
            return lsValue.Replace("-", "").Replace("0", "").Replace("1", "").Replace("2", "").Replace("3", "").Replace("4", "").Replace("5", "").Replace("6", "").Replace("7", "").Replace("8", "").Replace("9", "");
        }

        public static string GetVersionFromString(string lsString)
        {
            string lsVersion = "0.0.0.0";

            // try out regex from the filename we found
            try
            {
                string lsRegexExtensionA = @"\d+(\.\d+)+";
                string lsVersionRegexValue = Regex.Matches(lsString, lsRegexExtensionA)[0].Value;
                if (lsVersionRegexValue != "")
                {
                    lsVersion = lsVersionRegexValue;
                }
            }
            catch
            {

            }

            return lsVersion;
        }

        /// <summary>
        /// Only the file name without its folder or extension is searched, so digits in the path or
        /// in ".msi" are not picked up.
        /// </summary>
        public static string GetVersionFromFilename(string lsFileName)
        {
            string lsVersion = "0.0.0.0";

            try
            {
                lsVersion = GetVersionFromString(Path.GetFileNameWithoutExtension(lsFileName));
            }
            catch
            {

            }

            return lsVersion;
        }


        /// <summary>
        /// Returns the SHA-256 of the file as 64 uppercase hex characters without dashes. Any
        /// failure, such as a missing or locked file, gives "".
        /// </summary>
        public static string GetFileHashCompatible(string lsFileName)
        {
            // Instantiate a SHA256 Managed object
            // SHA256Managed gets the hash returned from the managed provider in the library, not the hardware
            // It's the latest hashing algorithm supported by Intune (https://doc.microsoft.com/en-us)
            // New processors, starting in 2008, support instructions for hardware offloads for SHA-1 (SHA extensions) and SHA-256

            string lsCalculatedHash = "";

            try
            {
                using (FileStream fs = File.OpenRead(lsFileName))
                {
                    // Instantiate a SHA256 Managed object
                    // SHA256Managed gets the hash returned from the managed provider in the library, not the hardware
                    // It's the latest hashing algorithm supported by Intune (https://doc.microsoft.com/en-us)
                    // New processors, starting in 2008, support instructions for hardware offloads for SHA-1 (SHA extensions) and SHA-256
                    SHA256Managed shaHash = new SHA256Managed();

                    lsCalculatedHash = BitConverter.ToString(shaHash.ComputeHash(fs)).Replace("-", string.Empty);
                }
            }
            catch
            {
                // do nothing
            }

            return lsCalculatedHash;
        }

        /// <summary>
        /// Builds a random string of the given length from lowercase letters, uppercase letters and
        /// digits, using the cryptographic random generator. A length of 0 gives an empty string.
        /// </summary>
        public static string GeneratePassword(int length = 8)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            char[] password = new char[length];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[1];
                for (int i = 0; i < length; i++)
                {
                    // reject values above the largest multiple of the character count to avoid bias
                    do
                    {
                        random.GetBytes(buffer);
                    }
                    while (buffer[0] >= 248);
                    // A byte from 0 to 247 modulo 62 gives an index from 0 to 61. For example, 130
                    // gives 130 - 124 = 6, which is 'g'.
                    password[i] = chars[buffer[0] % chars.Length];
                }
            }
            return new string(password);

        }

        /// <summary>
        /// Encoding.Default is the machine's ANSI code page, so non-ASCII input can hash
        /// differently between machines.
        /// </summary>
        public static string ConvertToMd5HashGUID(string lsHash)
        {
            byte[] bytes = Encoding.Default.GetBytes(lsHash);

            // The Guid constructor reads the first three fields little-endian, so the text is the
            // 16 MD5 bytes in a different order than a plain hex digest.
            return new Guid(MD5.Create().ComputeHash(bytes)).ToString();
        }

        /// <summary>
        /// Escapes XML so a page shows it as text. This must stay the mirror of EncodeXMLFromJson.
        /// </summary>
        public static string PrepareXMLForJson(string lsXML)
        {
            // read XML from Database and prepare it to show it with proper XML Highlighting
            lsXML = lsXML.Replace("&", "&amp;");
            lsXML = lsXML.Replace("\"", "&quot;");
            // The apostrophe becomes "#39;" without an ampersand. EncodeXMLFromJson turns exactly
            // that back, so the two must change together.
            lsXML = lsXML.Replace("'", "#39;");
            lsXML = lsXML.Replace("<", "&lt;");
            lsXML = lsXML.Replace(">", "&gt;");
            lsXML = lsXML.Replace("/", "&#x2F;");
            return lsXML;
        }

        public static string EncodeXMLFromJson(string lsXML)
        {
            // read prepared XML from HTML5 Textarea and prepare it to be saved in the database
            lsXML = lsXML.Replace("&quot;", "\"");
            lsXML = lsXML.Replace("#39;", "'");
            lsXML = lsXML.Replace("&lt;", "<");
            lsXML = lsXML.Replace("&gt;", ">");
            lsXML = lsXML.Replace("&#x2F;", "/");
            // "&amp;" is turned back last so that text like "&amp;lt;" ends as "&lt;" and not "<".
            lsXML = lsXML.Replace("&amp;", "&");
            return lsXML;
        }

        /// <summary>
        /// The four lists are parallel, with one language at the same index in each. Adding,
        /// removing or reordering an entry must be done in all four. An unknown type gives "".
        /// </summary>
        public static string GetLanguagesAsList(string lsType, string lsApplicationPath)
        {
            string lsOutput = "";

            switch (lsType)
            {
                case "numbers":
                    lsOutput = "1025|5146|1026|2052|1029|1030|1043|1033|1035|1036|1031|1032|1040|1041|1044|1045|1048|1049|1053|1034|1097|1055|1058.svg";
                    break;

                case "values":
                    lsOutput = "arabic|bosnia|bulgarian|chinese|czech|danish|dutch|english|finnish|french|german|greek|italian|japanese|norvegian|polish|romania|russian|swedish|spanish|tamil|turkish|ukranian";
                    break;

                case "images":
                    lsOutput = lsApplicationPath + "/content/images/lng1025.svg|" + lsApplicationPath + "/content/images/lng5146.svg|" + lsApplicationPath + "/content/images/lng1026.svg|" + lsApplicationPath + "/content/images/lng2052.svg|" + lsApplicationPath + "/content/images/lng1029.svg|" + lsApplicationPath + "/content/images/lng1030.svg|" + lsApplicationPath + "/content/images/lng1043.svg|" + lsApplicationPath + "/content/images/lng1033.svg|" + lsApplicationPath + "/content/images/lng1035.svg|" + lsApplicationPath + "/content/images/lng1036.svg|" + lsApplicationPath + "/content/images/lng1031.svg|" + lsApplicationPath + "/content/images/lng1032.svg|" + lsApplicationPath + "/content/images/lng1040.svg|" + lsApplicationPath + "/content/images/lng1041.svg|" + lsApplicationPath + "/content/images/lng1044.svg|" + lsApplicationPath + "/content/images/lng1045.svg|" + lsApplicationPath + "/content/images/lng1048.svg|" + lsApplicationPath + "/content/images/lng1049.svg|" + lsApplicationPath + "/content/images/lng1053.svg|" + lsApplicationPath + "/content/images/lng1034.svg|" + lsApplicationPath + "/content/images/lng1097.svg|" + lsApplicationPath + "/content/images/lng1055.svg|" + lsApplicationPath + "/content/images/lng1058.svg";
                    break;

                case "titles":
                    lsOutput = "Arabic|Bosnia|Bulgarian|Chinese|Czech|Danish|Dutch|English|Finnish|French|German|Greek|Italian|Japanese|Norvegian|Polish|Romania|Russian|Swedish|Spanish|Tamil|Turkish|Ukranian";
                    break;
            }


            return lsOutput;
        }

        /// <summary>
        /// Classifies a printer into types such as local or network, laser, ink, label or virtual.
        /// The checks run in order and each match overwrites the previous one, so later rules win.
        /// </summary>
        public static string GetPrinterType(string lsFlatPrinterManufacturer, string lsFlatPrinterModel, string lsPort, string lsAttributes)
        {
            // determine printer type
            /*
             * List all printers: assets_printers
             * List all connected printers: dim("select port,manufacturer,model from assets_printers where attributes&8=8 group by port,manufacturer,model;")
             * List all local printers: select port,manufacturer,model,attributes from assets_printers where port not like "\\%" and port not like "WSD-%" and port not like "%.%" and CAST(attributes as UNSIGNED) < 3000 group by port,manufacturer,model
             * List all netwerk printers : select port,manufacturer,model,attributes from assets_printers where (port like "\\%" or port like "WSD-%" or port like "%.%.%.%") and CAST(attributes as UNSIGNED) < 3000 group by port,manufacturer,model
             * Lijsten van alle gekende pc printers: dim("select port,manufacturer,model,avg(CAST(attributes as UNSIGNED))from assets_printers where port not like %.%.%.% and port not like %\\\\% and attributes not like %8 or port not like %.%.%.% and port not like %\\\\% and attributes not like %264 group by port,manufacturer,model")
             * Get also some values (-1 and 43948 and other very strange entries) display a weird value or -1
                    attributes not like '%264'
                    attributes not like '%8'
             
             */

            string lsPrinterType = "";

            int liPrinterAttributes = 0;
            try
            {
                // Non-numeric attributes count as 0.
                liPrinterAttributes = Convert.ToInt32(lsAttributes);
            }
            catch
            {
                // do nothing
            }

            bool lbIsLocalPrinter = true;
            if (lsPort.ToString().StartsWith(@"\\"))
            {
                lbIsLocalPrinter = false;
            }
            if (lsPort.ToString().StartsWith(@"WSD-"))
            {
                lbIsLocalPrinter = false;
            }
            // A port with four or more dot-separated parts, such as an IPv4 address, counts as a
            // network port.
            if (lsPort.Split(Convert.ToChar(".")).Length >= 4)
            {
                lbIsLocalPrinter = false;
            }
            if (liPrinterAttributes > 2000)
            {
                lbIsLocalPrinter = false;
            }

            // A model containing "fax" gets no local type here and stays "" unless a later rule
            // sets one.
            if (!lsFlatPrinterModel.ToLower().Contains("fax"))
            {
                if (lbIsLocalPrinter)
                {
                    if (lsFlatPrinterModel.ToLower().Contains("laser"))
                    {
                        lsPrinterType = "locallaserprinter";
                    }
                    else
                    {
                        lsPrinterType = "localinkprinter";
                    }
                }
            }
            if(!lbIsLocalPrinter)
            {
                if (lsFlatPrinterModel.ToLower().Contains("laser"))
                {
                    lsPrinterType = "networklaserprinter";
                }
                else
                {
                    lsPrinterType = "networkinkprinter";
                }
            }

            // detect if printer is atually a plotter or a qubex printer or a laser printer
            if ((liPrinterAttributes & 16) == 16)
            {
                // detect if printer is atually a plotter or a qubex printer
                // plotter has attribute hex 10 which is 16
                // plotter bit is the attibute 16 bit value atribute value is 16 decimal or 0x00000010 hex (Saved)
                lsPrinterType = "localinkprinter";
                
            }
            // Attribute values above 2000 always end up as "networklaserprinter" at this point.
            if (liPrinterAttributes > 2000)
            {
                // attribute "Keep Printed Jobs" is the 32768 bit value atribute value is 32768 decimal or 0x00008000 hex (Saved)
                // sheduled will allow greater values in the thousands and keep printed jobs 
                // FUJI XEROX Laser B/W available atributes: 546 , 1570 , 1058 , 43950 , 43948 , 1060 , 9218 , 1572 , 34978 , 34980
                // FUJI XEROX Laser Color available atributes: 43948 , 1572

                lsPrinterType = "networklaserprinter";
            }

            // determine if a printer is virtual local
            if (lsPort.ToString().ToLower() == "nul:")
            {
                lsPrinterType = "localvirtualprinter";
            }
            if (lsPort.ToString().ToLower() == "portprompt:")
            {
                lsPrinterType = "localvirtualprinter";
            }
            if (lsPort.ToString().ToLower() == "shrfax:")
            {
                lsPrinterType = "localvirtualprinter";
            }
            if (lsPort.ToString().ToLower() == "pdffile:")
            {
                lsPrinterType = "localvirtualprinter";
            }
            if (lsPort.ToString().ToLower().EndsWith("pdfprint"))
            {
                lsPrinterType = "localvirtualprinter";
            }
            if (lsPort.ToString().ToLower().StartsWith("c:\\"))
            {
                lsPrinterType = "localvirtualprinter";
            }
            if (lsFlatPrinterModel.ToLower().Contains("ink"))
            {
                lsPrinterType = "localinkprinter";
            }
            if (lsFlatPrinterModel.ToLower().Contains("photo"))
            {
                lsPrinterType = "localinkprinter";
            }
            if (lsFlatPrinterModel.ToLower().Contains("deskjet"))
            {
                lsPrinterType = "localinkprinter";
            }
            if (lsFlatPrinterModel.ToLower().Contains("officejet"))
            {
                lsPrinterType = "localinkprinter";
            }
            if (lsFlatPrinterModel.ToLower().Contains("envy"))
            {
                lsPrinterType = "localinkprinter";
            }

            // Manufacturer checks are exact and case-sensitive, so they expect names such as those
            // FlattenPrinterManufacturer returns.
            if (lsFlatPrinterManufacturer == "Zebra")
            {
                lsPrinterType = "locallabelprinter";
            }
            if (lsFlatPrinterManufacturer == "Microsoft")
            {
                lsPrinterType = "localvirtualprinter";
            }
            if (lsFlatPrinterManufacturer == "Techsmith")
            {
                lsPrinterType = "localvirtualprinter";
            }
            if (lsFlatPrinterManufacturer == "Adobe")
            {
                lsPrinterType = "localvirtualprinter";
            }
            if (lsFlatPrinterManufacturer == "Foxit")
            {
                lsPrinterType = "localvirtualprinter";
            }
            if (lsFlatPrinterManufacturer == "PDF24")
            {
                lsPrinterType = "localvirtualprinter";
            }
            // "PDF" and "XPS" are matched case-sensitively, while the other model words use
            // lowercase.
            if (lsFlatPrinterModel.Contains("PDF"))
            {
                lsPrinterType = "localvirtualprinter";
            }
            if (lsFlatPrinterModel.ToLower().Contains("webex"))
            {
                lsPrinterType = "localvirtualprinter";
            }
            if (lsFlatPrinterModel.ToLower().Contains("evernote"))
            {
                lsPrinterType = "localvirtualprinter";
            }
            if (lsFlatPrinterModel.ToLower().Contains("medavis"))
            {
                lsPrinterType = "localvirtualprinter";
            }
            if (lsFlatPrinterModel.Contains("XPS"))
            {
                lsPrinterType = "localvirtualprinter";
            }

            // Konica only turns an ink result into network laser. Every other result is kept.
            if (lsFlatPrinterManufacturer.Contains("Konica"))
            {
                if (lsPrinterType == "localinkprinter")
                {
                    lsPrinterType = "networklaserprinter";
                }
            }
            // For Kyocera, any result other than "localinkprinter", including virtual, becomes
            // "networklaserprinter".
            if (lsFlatPrinterManufacturer.Contains("Kyocera"))
            {
                if (lsPrinterType == "localinkprinter")
                {
                    lsPrinterType = "locallaserprinter";
                }
                else
                {
                    lsPrinterType = "networklaserprinter";
                }
            }
            if (lsFlatPrinterModel.ToLower().Contains("anydesk"))
            {
                lsPrinterType = "localvirtualprinter";
            }
            if (lsFlatPrinterModel.ToLower().Contains("teamviewer"))
            {
                lsPrinterType = "localvirtualprinter";
            }

            // Epson is checked last, so it overrides every earlier rule, including the virtual
            // ones. The "laser" test here is case-sensitive.
            if (lsFlatPrinterManufacturer=="Epson")
            {
                // Epson WorkForce Pro Scanner

                // these printers are guessed printers, many other printers will have this detected too
                if (lsFlatPrinterModel.ToLower().Contains("workforce") || lsFlatPrinterModel.Contains("laser"))
                {
                    if (lbIsLocalPrinter)
                    {
                        lsPrinterType = "locallaserprinter";
                    }
                    else
                    {
                        lsPrinterType = "networklaserprinter";
                    }
                }
                else
                {
                    lsPrinterType = "localinkprinter";
                }
            }

            return lsPrinterType;
        }

        /// <summary>
        /// The input is in bytes. Thresholds rise in order and each one reached overwrites the
        /// label. For example, 8589934592 bytes (8192 × 1024 × 1024) gives "8 GB", and anything
        /// under 512 MB gives "0 MB".
        /// </summary>
        public static string FlattenMemory(long liMemory)
        {
            //hoogste strooier 
            string lsFlattenMemory = "0 MB";

            long liMB = 512;
            if (liMemory >= liMB * 1024 * 1024)
            {
                lsFlattenMemory = "512 MB";
            }
            liMB = 1024;
            if (liMemory >= liMB * 1024 * 1024)
            {
                lsFlattenMemory = "1 GB";
            }
            liMB = 2048;
            if (liMemory >= liMB * 1024 * 1024)
            {
                lsFlattenMemory = "2 GB";
            }
            liMB = 4096;
            if (liMemory >= liMB * 1024 * 1024)
            {
                lsFlattenMemory = "4 GB";
            }
            // 6 GB
            liMB = 6144;
            if (liMemory >= liMB * 1024 * 1024)
            {
                lsFlattenMemory = "6 GB";
            }
            liMB = 8192;
            if (liMemory >= liMB * 1024 * 1024)
            {
                lsFlattenMemory = "8 GB";
            }
            //8gb
            //1x16
            //1x32
            liMB = 16384;
            if (liMemory >= liMB * 1024 * 1024)
            {
                lsFlattenMemory = "16 GB";
            }
            liMB = 32768;
            if (liMemory >= liMB * 1024 * 1024)
            {
                lsFlattenMemory = "32 GB";
            }
            liMB = 40960;
            if (liMemory >= liMB * 1024 * 1024)
            {
                lsFlattenMemory = "48 GB";
            }
            liMB = 65536;
            if (liMemory >= liMB * 1024 * 1024)
            {
                lsFlattenMemory = "64 GB";
            }

            //hoogste: 64GB -> anders onder 64GB
            if (liMemory >= liMB * 1024 * 1024)
            {
                lsFlattenMemory = ">64 GB";
            }
            return lsFlattenMemory;
        }

        /// <summary>
        /// Strips driver words, bracketed text and manufacturer names from a printer name to leave
        /// a short model name.
        /// </summary>
        public static string FlattenPrinterModel(string lsPrinterName)
        {
            // many printer models are not commonly known, so we need to flatten them
            
            // Konica "KONICA MINOLTA bizhub 501 PCL6[2404B621-DA07-FCCC-2A7A-4A8EAC89FE23]";
            // Kyocera "Kyocera ECOSYS M2040dn KX";
            // HP " HP Laserjet Managed MFP E62645 PCLXL"
            // HP "HP Laserjet Managed MFP E72430 PCL";
            // HP "HP Color Laserjet Flow MFP M577 PCLXL7[F26FA212-F51C-7352-CADC-C45E01E831F2]"
            // HP "HP Color Laserjet Managed MFP E47528 PCL"
            // Samsung responds to spoolsv.exe query with code 105
            // Xerox "Xerox AltaLink B8090 PS" - not test connection ready yet
            // Error: Agent not responding
            // HP Indigo 7900 Press
            // Samsung "Samsung SL-K3300 Series PCL"
            // HP "HP Color LaserJet Enterprise MFP M578 PCL6"
            // HP "HP PageWide Enterprise Color 765 PCL"
            // Samsung "Samsung SL-K3300 Series"
            // HP "HP Color LaserJet Pro MFP M277-294 (1E1E88)"
            // Konica "Konica Minolta C284e PCL" from Laptop
            // Error: Data is blank
            // NiceLabel Printserver
            // Kyocera "Kyocera ECOSYS M3655idn KX"
            // Send To Kyocera PS "Send To Kyocera"
            // Ricoh Electrographic "Ricoh C9003 Class PCL"
            // Ricoh "RICOH MP C3004 PS"
            // Toshiba "TOSHIBA e-STUDIO1618A PCL6"
            // Toshiba "TOSHIBA e-STUDIO5516AC PCL6"


            // CAN SKIP: pcl, color, class, series, pcl-6, pcl-3, mfp

            try
            {
                // flatten the printer models here
                // Canon
                //iR-ADV C5550i/ 5550P
                //imagePRESS  C650

                // Fuji
                // Apeos C7070

                // Hp

                // Konica Minolta
                // bizhub C284e
                // bizhub 225i/
                // bizhub 308e
                // C754e

                /*
                 *Canon
                iR-ADV C5550i/ 5550P
                imagePRESS C650
                HP LaserJet
                bizhub C284e
                Fuji xerox
                Apeos C7070
                HP
                Konica Minolta
                bizhub C284e
                bizhub 225i
                bizhub 308e
                C754e
                Kyocera ecosys M3655idn KX
                TECNO TEC 220 DA/FF
                 */

                lsPrinterName = lsPrinterName.Replace("Class", "");
                lsPrinterName = lsPrinterName.Replace("Series", "");
                lsPrinterName = lsPrinterName.Replace("MFP", "");
                lsPrinterName = lsPrinterName.Replace("Color", "");
                lsPrinterName = lsPrinterName.Replace("color", ""); // hp
                lsPrinterName = lsPrinterName.Replace("series", ""); // hp
                lsPrinterName = lsPrinterName.Replace(" ser", ""); // xerox
                lsPrinterName = lsPrinterName.Replace("Driver", ""); // Samsung
                // The longer "PCL-6" style tokens must go before the bare "PCL" below. Otherwise
                // their digits would stay behind.
                lsPrinterName = lsPrinterName.Replace("PCL-3", "");
                lsPrinterName = lsPrinterName.Replace("PCL-4", "");
                lsPrinterName = lsPrinterName.Replace("PCL-5", "");
                lsPrinterName = lsPrinterName.Replace("PCL-6", "");
                lsPrinterName = lsPrinterName.Replace("PCL 3", "");
                lsPrinterName = lsPrinterName.Replace("PCL 4", "");
                lsPrinterName = lsPrinterName.Replace("PCL 5", "");
                lsPrinterName = lsPrinterName.Replace("PCL 6", "");
                lsPrinterName = lsPrinterName.Replace("PCL3", ""); // hp
                lsPrinterName = lsPrinterName.Replace("PCL4", ""); // hp
                lsPrinterName = lsPrinterName.Replace("PCL5", ""); // hp
                lsPrinterName = lsPrinterName.Replace("PCL6", ""); // hp
                // Only the letters are removed, so "PCLXL" leaves "XL".
                lsPrinterName = lsPrinterName.Replace("PCL", "");
                lsPrinterName = lsPrinterName.Replace("v5.0", "");
                lsPrinterName = lsPrinterName.Replace("Script3", "");
                lsPrinterName = lsPrinterName.Replace("(NET)", "");
                lsPrinterName = lsPrinterName.Replace("LAN", "");
                lsPrinterName = lsPrinterName.Replace("FAX", "");
                lsPrinterName = lsPrinterName.Replace("Fax", "");
                lsPrinterName = lsPrinterName.Replace("Network", "");
                lsPrinterName = lsPrinterName.Replace(" Printer", "");
                lsPrinterName = lsPrinterName.Replace(" redirected 2", "");
                lsPrinterName = lsPrinterName.Replace("(", "");
                lsPrinterName = lsPrinterName.Replace(")", "");

                //[2404B621-DA07-FCCC-2A7A-4A8EAC89FE23]
                clsString oRestAPI = new clsString();
                string lbantwoord = oRestAPI.FindBetween(lsPrinterName, "[", "]");
                // When FindBetween returns text, that text is removed together with its brackets.
                // Any leftover brackets are removed next.
                if (lbantwoord != "")
                {
                    lsPrinterName = lsPrinterName.Replace("[" + lbantwoord + "]", "");
                }
                lsPrinterName = lsPrinterName.Replace("[", "");
                lsPrinterName = lsPrinterName.Replace("]", "");

                // other manufacturers
                lsPrinterName = lsPrinterName.Replace("\\", "/"); // printer found behind other print server

                // remove other white space characters
                lsPrinterName = lsPrinterName.Replace("'", "");

                // remove double whitespace
                lsPrinterName = lsPrinterName.Replace("  ", " ");
                lsPrinterName = lsPrinterName.Trim();
            }
            catch
            {
                // do nothing
            }

            // try to remove all sorts of manufacturers
            try
            {
                // all manufacturers ignore "kyocera ecosys"
                lsPrinterName = System.Text.RegularExpressions.Regex.Replace(lsPrinterName, "kyocera", "", RegexOptions.IgnoreCase);
                lsPrinterName = System.Text.RegularExpressions.Regex.Replace(lsPrinterName, "fujitsu", "", RegexOptions.IgnoreCase);
                lsPrinterName = System.Text.RegularExpressions.Regex.Replace(lsPrinterName, "hp ", "", RegexOptions.IgnoreCase);
                lsPrinterName = System.Text.RegularExpressions.Regex.Replace(lsPrinterName, " hp", "", RegexOptions.IgnoreCase);
                lsPrinterName = System.Text.RegularExpressions.Regex.Replace(lsPrinterName, "ricoh", "", RegexOptions.IgnoreCase);
                lsPrinterName = System.Text.RegularExpressions.Regex.Replace(lsPrinterName, "canon", "", RegexOptions.IgnoreCase);
                lsPrinterName = System.Text.RegularExpressions.Regex.Replace(lsPrinterName, "toshiba", "", RegexOptions.IgnoreCase);
                lsPrinterName = System.Text.RegularExpressions.Regex.Replace(lsPrinterName, "epson", "", RegexOptions.IgnoreCase);
                lsPrinterName = System.Text.RegularExpressions.Regex.Replace(lsPrinterName, "brother", "", RegexOptions.IgnoreCase);
                lsPrinterName = System.Text.RegularExpressions.Regex.Replace(lsPrinterName, "konica", "", RegexOptions.IgnoreCase);
                lsPrinterName = System.Text.RegularExpressions.Regex.Replace(lsPrinterName, "minolta", "", RegexOptions.IgnoreCase);
                lsPrinterName = System.Text.RegularExpressions.Regex.Replace(lsPrinterName, "xerox", "", RegexOptions.IgnoreCase);
                lsPrinterName = System.Text.RegularExpressions.Regex.Replace(lsPrinterName, "samsung", "", RegexOptions.IgnoreCase);
            }
            catch
            {

            }

            // remove double whitespace
            lsPrinterName = lsPrinterName.Trim();
            lsPrinterName = lsPrinterName.Replace("  ", " ");

            // sometimes removing the printer manufacturer leaves a printer model that starts with an unnecessary dash or white space "- ". This needs to be moved to the end in some cases
            if(lsPrinterName.StartsWith("- "))
            {
                try
                {
                    lsPrinterName = lsPrinterName.Substring(2);
                }
                catch
                {

                }
            }


            

            return lsPrinterName;
        }

        /// <summary>
        /// Maps a printer name to a manufacturer, or "unknown" when nothing matches. Later checks
        /// overwrite earlier ones, so the order decides which one wins.
        /// </summary>
        public static string FlattenPrinterManufacturer(string lsPrinterName)
        {
            //getkende printers

            string lsFlatManufacturer = "unknown";

            if (lsPrinterName.ToLower().Contains("canon"))
            {
                lsFlatManufacturer = "Canon";
            }

            // Ricoh PCL6[3257FF74-1F30-F3E2-35E0-4CF785438641]
            if (lsPrinterName.ToLower().Contains("ricoh"))
            {
                lsFlatManufacturer = "Ricoh";
            }

            // Ricoh PCL6[3257FF74-1F30-F3E2-35E0-4CF785438641]
            //HP Laserjet E45028 Class PCL[5E1DF21C-1527-0005-1D37-DFEF0FF1ABCA]
            // HP Laserjet Managed MFP E62645 PCLXL
            // HP LaserJet Managed E62645 PCLXL
            // HP Color Laserjet Pro MFP M277-258 (37E510)
            // HP Color LaserJet Pro MFP M277-295 (1EA546)
            // HP Color LaserJet MFP M129-134
            // HP LaserJet MFP M129 M130 134(01F446)(6)
            // Deskjet 3630
            if (lsPrinterName.Contains(" HP") || lsPrinterName.Contains("HP "))
            {
                lsFlatManufacturer = "Hewlett Packard";
            }
            if (lsPrinterName.ToLower().Contains("officejet") || lsPrinterName.ToLower().Contains("deskjet") || lsPrinterName.ToLower().Contains("laserjet"))
            {
                lsFlatManufacturer = "Hewlett Packard";
            }


            // Xerox AltaLink C8045 PS
            // WorkCentre
            if (lsPrinterName.ToLower().Contains("xerox"))
            {
                lsFlatManufacturer = "Xerox";
            }
            if (lsPrinterName.ToLower().Contains("workcenter"))
            {
                lsFlatManufacturer = "Xerox";
            }


            // Brother MFC-L2710DW Printer
            if (lsPrinterName.ToLower().Contains("brother"))
            {
                lsFlatManufacturer = "Brother";
            }

            // zo goed als ...
            //KYOCERA Document Solutions FS-1061DN
            //Kyocera ECOSYS M2040dn KX
            //Kyocera ECOSYS M3655idn KX
            //Send To Kyocera PS
            if (lsPrinterName.ToLower().Contains("kyocera"))
            {
                lsFlatManufacturer = "Kyocera";
            }

            // FUJITSU Printer!
            // FUJITSU Printer (network)
            // FUJITSU Printer (network) (2)!
            // Toshiba TOSHIBA e-STUDIO1618A PCL6
            // Toshiba TOSHIBA e-STUDIO5516AC PCL6
            if (lsPrinterName.ToLower().Contains("toshiba"))
            {
                lsFlatManufacturer = "Toshiba";
            }

            // OKI C831 PCL
            if (lsPrinterName.ToLower().Contains("oki"))
            {
                lsFlatManufacturer = "OKI";
            }

            // Epson Workforce Pro M2140 PCL
            if (lsPrinterName.ToLower().Contains("epson"))
            {
                lsFlatManufacturer = "Epson";
            }

            //Zebra ZDesigner GK420d
            //Zebra 110Xi III Plus
            //Zebra ZDesigner ZD421-203dpi ZPL
            //Zebra ZD420-203dpi ZPL
            //Zebra-ZD421-300dpi-ZPL
            //Zebra ZD421t-203dpi ZPL
            //Zebra ZD421d
            //Zebra-E2503L-300dpi-ZPL
            //Zebra GK420t (DEL)
            //Zebra ZT230-200dpi ZPL
            //Zebra GC420t
            
            if (lsPrinterName.ToLower().Contains("zebra"))
            {
                lsFlatManufacturer = "Zebra";
            }
            if (lsPrinterName.ToLower().Contains("zdesigner"))
            {
                lsFlatManufacturer = "Zebra";
            }

            if (lsPrinterName.ToLower().Contains("gestetner"))
            {
                lsFlatManufacturer = "Gestetner";
            }
            // Konica KONICA MINOLTA bizhub 501 PCL6[2404B621-DA07-FCCC-2A7A-4A8EAC89FE23]
            if (lsPrinterName.ToLower().Contains("konica"))
            {
                lsFlatManufacturer = "Konica";
            }
            if (lsPrinterName.ToLower().Contains("minolta"))
            {
                lsFlatManufacturer = "Minolta";
            }

            if (lsPrinterName.ToLower().Contains("samsung"))
            {
                lsFlatManufacturer = "Samsung";
            }
            // Checked last so that a name with both words wins over the single "Konica" or
            // "Minolta" results above.
            if (lsPrinterName.ToLower().Contains("konica") && lsPrinterName.ToLower().Contains("minolta"))
            {
                lsFlatManufacturer = "Konica Minolta";
            }

            // remove faulty single quotes from manufacturer name
            lsFlatManufacturer = lsFlatManufacturer.Replace("'", "");

            return lsFlatManufacturer;
        }
    }
}
