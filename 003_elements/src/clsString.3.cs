/*
 * Static helpers that normalise hardware and software descriptions (vendor names, CPU names,
 * monitor EDID codes, version strings, dates) and format values for display (durations, byte
 * sizes, colours, ids, entity-escaped text). Each method is stateless and independent; none keeps
 * data between calls. Most choose their result through a run of separate if checks over the same
 * variable, where the last matching check wins, so reordering checks changes results. Parse
 * failures are mostly swallowed by empty catch blocks, which leave a default or the last good
 * value in place. The EDID helpers and the size helper use the same width bands and panel-maker
 * codes, so changing one usually means checking the others.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace elements
{
    public partial class clsString
    {
        /// <summary>
        /// Maps a free-text vendor string to one canonical name, then strips legal suffixes,
        /// punctuation, tags and control characters. The keyword checks run against the value as it
        /// is being rewritten, so a canonical name set early is itself tested by every later check.
        /// Keyword matching is by substring of the lower-cased text, so a short keyword also
        /// matches inside a longer unrelated word. A string containing two keywords ends up with
        /// the canonical name of the later check.
        /// </summary>
        public static string FlattenManufacturer(string lsManufacturer)
        {
            // These two calls run before the try, so a null argument throws to the caller instead
            // of being caught, and any exception from RemoveDiacritics also reaches the caller.
            lsManufacturer = lsManufacturer.Replace("Operations GmbH", "");
            lsManufacturer = RemoveDiacritics(lsManufacturer);

            try
            {
                // Each check is a separate if rather than else-if, so all of them run and the last
                // match wins; add a new keyword below any check whose canonical result it must
                // override.
                if (lsManufacturer.ToLower().Contains("wondershare")) { lsManufacturer = "Wondershare"; }
                if (lsManufacturer.ToLower().Contains("foxit")) { lsManufacturer = "Foxit"; }
                if (lsManufacturer.ToLower().Contains("python")) { lsManufacturer = "Python"; }
                if (lsManufacturer.ToLower().Contains("opera")) { lsManufacturer = "Opera"; }
                if (lsManufacturer.ToLower().Contains("philips")) { lsManufacturer = "Philips"; }
                if (lsManufacturer.ToLower().Contains("tracker")) { lsManufacturer = "Tracker"; }
                if (lsManufacturer.ToLower().Contains("konica")) { lsManufacturer = "Konica Minolta"; }
                if (lsManufacturer.ToLower().Contains("displaylink")) { lsManufacturer = "DisplayLink"; }
                if (lsManufacturer.ToLower().Contains("minolta")) { lsManufacturer = "Konica Minolta"; }
                if (lsManufacturer.ToLower().Contains("garmin")) { lsManufacturer = "Garmin"; }
                if (lsManufacturer.ToLower().Contains("akamai")) { lsManufacturer = "Akamai"; }
                if (lsManufacturer.ToLower().Contains("zyxel")) { lsManufacturer = "Zyxel"; }
                if (lsManufacturer.ToLower().Contains("zoho")) { lsManufacturer = "Zoho"; }
                if (lsManufacturer.ToLower().Contains("barco")) { lsManufacturer = "Barco"; }
                if (lsManufacturer.ToLower().Contains("sap")) { lsManufacturer = "SAP"; }
                if (lsManufacturer.ToLower().Contains("ricoh")) { lsManufacturer = "Ricoh"; }
                if (lsManufacturer.ToLower().Contains("oki")) { lsManufacturer = "OKI"; }
                if (lsManufacturer.ToLower().Contains("leica")) { lsManufacturer = "Leica"; }
                if (lsManufacturer.ToLower().Contains("chicony")) { lsManufacturer = "Chicony"; }
                if (lsManufacturer.ToLower().Contains("aomei technology")) { lsManufacturer = "AOMEI"; }
                if (lsManufacturer.ToLower().Contains("veeam")) { lsManufacturer = "Veeam"; }
                if (lsManufacturer.ToLower().Contains("quest software")) { lsManufacturer = "Quest"; }
                if (lsManufacturer.ToLower().Contains("cyberlink")) { lsManufacturer = "Cyberlink"; }
                if (lsManufacturer.ToLower().Contains("jmicron")) { lsManufacturer = "JMicron"; }

                if (lsManufacturer.ToLower().Contains("samsung")) { lsManufacturer = "Samsung"; }
                if (lsManufacturer.ToLower().Contains("microsoft")) { lsManufacturer = "Microsoft"; }
                // Exact, case-sensitive match, so only the bare two-letter value is mapped here;
                // longer forms rely on the checks below.
                if (lsManufacturer == "HP") { lsManufacturer = "Hewlett Packard"; }
                if (lsManufacturer.ToLower().Contains("razer")) { lsManufacturer = "Razer"; }
                if (lsManufacturer.ToLower().Contains("zoom")) { lsManufacturer = "Zoom"; }
                if (lsManufacturer.ToLower().Contains("parallels")) { lsManufacturer = "Parallels"; }
                if (lsManufacturer == "HPE") { lsManufacturer = "Hewlett Packard"; }
                // Case-sensitive and needs the trailing space, so the prefix is matched only as a
                // separate word at the start or middle, not at the end of the string.
                if (lsManufacturer.Contains("HP ")) { lsManufacturer = "Hewlett Packard"; }
                if (lsManufacturer.ToLower().Contains("hewlett")) { lsManufacturer = "Hewlett Packard"; }
                if (lsManufacturer.ToLower().Contains("brother")) { lsManufacturer = "Brother"; }
                if (lsManufacturer.ToLower().Contains("cisco")) { lsManufacturer = "Cisco"; }
                if (lsManufacturer.ToLower().Contains("citrix")) { lsManufacturer = "Citrix"; }
                if (lsManufacturer.ToLower().Contains("adobe")) { lsManufacturer = "Adobe"; }
                if (lsManufacturer.ToLower().Contains("acmeo")) { lsManufacturer = "acmeo"; }
                if (lsManufacturer.ToLower().Contains("zeiss")) { lsManufacturer = "Carl Zeiss"; }
                if (lsManufacturer.ToLower().Contains("canon")) { lsManufacturer = "Canon"; }
                if (lsManufacturer.ToLower().Contains("parallels")) { lsManufacturer = "Parallels"; }

                if (lsManufacturer.ToLower().Contains("ibm")) { lsManufacturer = "IBM"; }
                if (lsManufacturer.ToLower().Contains("kaspersky")) { lsManufacturer = "Kaspersky"; }

                if (lsManufacturer.ToLower().Contains("lenovo")) { lsManufacturer = "Lenovo"; }
                if (lsManufacturer.ToLower().Contains("wacom")) { lsManufacturer = "Wacom"; }
                if (lsManufacturer.ToLower().Contains("google")) { lsManufacturer = "Google"; }


                if (lsManufacturer.ToLower().Contains("oracle")) { lsManufacturer = "Oracle"; }
                if (lsManufacturer.ToLower().Contains("realtek")) { lsManufacturer = "Realtek"; }
                if (lsManufacturer.ToLower().Contains("intel")) { lsManufacturer = "Intel"; }
                if (lsManufacturer.ToLower().Contains("analog")) { lsManufacturer = "Analog Devices"; }
                if (lsManufacturer.ToLower().Contains("dell")) { lsManufacturer = "Dell"; }
                if (lsManufacturer.ToLower().Contains("wortmann")) { lsManufacturer = "Wortmann"; }
                if (lsManufacturer.ToLower().Contains("beckhoff")) { lsManufacturer = "Beckhoff"; }
                if (lsManufacturer.ToLower().Contains("thinkcell")) { lsManufacturer = "Thinkcell"; }
                if (lsManufacturer.ToLower().Contains("think cell")) { lsManufacturer = "Thinkcell"; }
                if (lsManufacturer.ToLower().Contains("asus")) { lsManufacturer = "ASUS"; }
                if (lsManufacturer.ToLower().Contains("vmware")) { lsManufacturer = "VMWare"; }
                if (lsManufacturer.ToLower().Contains("ati ")) { lsManufacturer = "AMD"; }
                if (lsManufacturer.ToLower().Contains("advanced micro")) { lsManufacturer = "AMD"; }
                if (lsManufacturer.ToLower().Contains("epson")) { lsManufacturer = "Epson"; }
                if (lsManufacturer.ToLower().Contains("sony")) { lsManufacturer = "Sony"; }
                if (lsManufacturer.ToLower().Contains("acer")) { lsManufacturer = "Acer"; }
                if (lsManufacturer.ToLower().Contains("gigabyte")) { lsManufacturer = "Gigabyte"; }
                if (lsManufacturer.ToLower().Contains("fujitsu")) { lsManufacturer = "Fujitsu"; }
                if (lsManufacturer.ToLower().Contains("logitech")) { lsManufacturer = "Logitech"; }
                if (lsManufacturer.ToLower().Contains("fluke")) { lsManufacturer = "Fluke"; }
                if (lsManufacturer.ToLower() == "logi") { lsManufacturer = "Logitech"; }
                if (lsManufacturer.ToLower().Contains("utax")) { lsManufacturer = "UTAX"; }
                if (lsManufacturer.ToLower().Contains("zebra")) { lsManufacturer = "Zebra"; }
                if (lsManufacturer.ToLower().Contains("zdesigner")) { lsManufacturer = "Zebra"; }
                if (lsManufacturer.ToLower().Contains("matrox")) { lsManufacturer = "Matrox"; }
                if (lsManufacturer.ToLower().Contains("dassault")) { lsManufacturer = "Dassault"; }
                if (lsManufacturer.ToLower().Contains("ubisoft")) { lsManufacturer = "UbiSoft"; }
                if (lsManufacturer.ToLower().Contains("avira")) { lsManufacturer = "Avira"; }
                if (lsManufacturer.ToLower().Contains("american megatrends")) { lsManufacturer = "American Megatrends"; }
                if (lsManufacturer.ToLower().Contains("synology")) { lsManufacturer = "Synology"; }
                if (lsManufacturer.ToLower().Contains("synaptics")) { lsManufacturer = "Synaptics"; }
                if (lsManufacturer.ToLower().Contains("xerox")) { lsManufacturer = "Xerox"; }

                // Placed after every vendor mapping so that these placeholder values override any
                // keyword match; the first two checks are case-sensitive, the third is not.
                if (lsManufacturer.Contains("OEM")) { lsManufacturer = "Unknown"; }
                if (lsManufacturer.Contains("O.E.M.")) { lsManufacturer = "Unknown"; }
                if (lsManufacturer.ToLower().Contains("system manufacturer")) { lsManufacturer = "Unknown"; }

                // From here on the text is only trimmed of noise; no further canonical mapping
                // happens, so a value not mapped above keeps its own wording.
                lsManufacturer = lsManufacturer.Replace("\"", "");
                lsManufacturer = lsManufacturer.Replace("www.", "");
                lsManufacturer = lsManufacturer.Replace(".com", "");

                // Suffix removal is case-sensitive and needs the leading space. " Ltd." is listed
                // before " Ltd" so the dot goes with it: "Foo Ltd." becomes "Foo", not "Foo.".
                lsManufacturer = lsManufacturer.Replace(" Corporation", "");
                lsManufacturer = lsManufacturer.Replace(" Group Limited", "");
                lsManufacturer = lsManufacturer.Replace(" LIMITED", "");
                lsManufacturer = lsManufacturer.Replace(" LCC", "");
                lsManufacturer = lsManufacturer.Replace(" SA", "");
                lsManufacturer = lsManufacturer.Replace(" AG", "");
                lsManufacturer = lsManufacturer.Replace(" Limited", "");
                lsManufacturer = lsManufacturer.Replace(" Ltd.", "");
                lsManufacturer = lsManufacturer.Replace(" Ltd", "");
                lsManufacturer = lsManufacturer.Replace(" Technologies", "");
                lsManufacturer = lsManufacturer.Replace(" Inc", "");
                lsManufacturer = lsManufacturer.Replace(" inc", "");
                lsManufacturer = lsManufacturer.Replace(" s.r.l.", "");
                lsManufacturer = lsManufacturer.Replace(" S.R.L", "");
                lsManufacturer = lsManufacturer.Replace(" B.V.", "");
                lsManufacturer = lsManufacturer.Replace(" LLC", "");
                lsManufacturer = lsManufacturer.Replace(" GmbH", "");
                lsManufacturer = lsManufacturer.Replace(" Co.", "");
                lsManufacturer = lsManufacturer.Replace(" Co ", "");
                lsManufacturer = lsManufacturer.Replace(" KG", "");
                // '&', ':' and '/' become spaces so the words either side stay apart, while ','
                // and '.' are dropped outright.
                lsManufacturer = lsManufacturer.Replace("&", " ");
                lsManufacturer = lsManufacturer.Replace(",", "");
                lsManufacturer = lsManufacturer.Replace(".", "");
                lsManufacturer = lsManufacturer.Replace(":", " ");
                lsManufacturer = lsManufacturer.Replace("/", " ");
                lsManufacturer = lsManufacturer.Replace("™", "");

                // One Replace pass halves runs of spaces rather than collapsing them: four spaces
                // become two, three become two. Only Trim at the end removes outer spaces.
                lsManufacturer = lsManufacturer.Replace("  ", " ");

                // The lazy pattern removes each tag-like span separately, so "A<b>B</b>" becomes
                // "AB" instead of the whole span from the first '<' to the last '>'.
                lsManufacturer = System.Text.RegularExpressions.Regex.Replace(lsManufacturer, "<.*?>", String.Empty);

                // Line breaks and other control characters are deleted without a replacement
                // space, so words split by a line break are joined.
                lsManufacturer = lsManufacturer.Replace(Environment.NewLine, "");
                lsManufacturer = lsManufacturer.Replace("\r", "");
                lsManufacturer = lsManufacturer.Replace("\n", "");
                lsManufacturer = lsManufacturer.Replace("\x00", "");
                lsManufacturer = lsManufacturer.Replace("\x07", "");
                lsManufacturer = lsManufacturer.Replace("\x08", "");
                lsManufacturer = lsManufacturer.Replace("\x0C", "");
                lsManufacturer = lsManufacturer.Replace("\t", "");
                lsManufacturer = lsManufacturer.Replace("\x0B", "");
                lsManufacturer = lsManufacturer.Replace("/", " ");
                lsManufacturer = lsManufacturer.Replace("&", " ");
                lsManufacturer = lsManufacturer.Replace("  ", " ");

                // Trim runs after all replacements, since several of them can leave a leading or
                // trailing space.
                lsManufacturer = lsManufacturer.Trim();

                try
                {
                    if (lsManufacturer.EndsWith(".")) { lsManufacturer = lsManufacturer.Substring(0, lsManufacturer.Length - 1); }
                }
                catch
                {
                }
                try
                {
                    if (lsManufacturer.EndsWith(",")) { lsManufacturer = lsManufacturer.Substring(0, lsManufacturer.Length - 1); }
                }
                catch
                {
                }
                try
                {
                    if (lsManufacturer.EndsWith(".")) { lsManufacturer = lsManufacturer.Substring(0, lsManufacturer.Length - 1); }
                }
                catch
                {
                }


                // Values over 255 characters are cut to their first 254.
                if (lsManufacturer.Length > 255) { lsManufacturer = lsManufacturer.Substring(0, 254); }
            }
            catch
            {
            }
            // If anything inside the try threw, the value is returned as it stood at that moment,
            // partly normalised.
            return lsManufacturer;
        }

        /// <summary>
        /// Reduces a processor description to a family label by substring checks on the lower-cased
        /// original text. Every check reads the unchanged input, so the last match wins: a name
        /// containing both "core" and " i5" yields "i5". A name matching none is returned
        /// unchanged.
        /// </summary>
        public static string FlattenCPUName(string lsName)
        {
            var lsBody = lsName;
            if (lsName.ToLower().Contains("atom")) { lsBody = "Atom"; }
            if (lsName.ToLower().Contains("core")) { lsBody = "Core"; }
            if (lsName.ToLower().Contains("2 duo")) { lsBody = "Core Duo"; }
            if (lsName.ToLower().Contains("2 quad")) { lsBody = "Core Duo Quad"; }
            if (lsName.ToLower().Contains("xeon")) { lsBody = "Xeon"; }
            if (lsName.ToLower().Contains("pentium")) { lsBody = "Pentium"; }
            if (lsName.ToLower().Contains(" i3")) { lsBody = "i3"; }
            if (lsName.ToLower().Contains(" i5")) { lsBody = "i5"; }
            if (lsName.ToLower().Contains(" i7")) { lsBody = "i7"; }
            if (lsName.ToLower().Contains("arm")) { lsBody = "ARM"; }

            return lsBody;
        }

        /// <summary>
        /// Classifies a monitor as "internal" or "external" from its EDID vendor code, width and
        /// the host machine's vendor, model, type and monitor count. It starts from "external", and
        /// each rule can only switch it to "internal", never back, so any single matching rule
        /// decides the result.
        /// </summary>
        public static string FlattenEDIDIsExternal(
            string lsManufacturerId,
            string lsPCManufacturer,
            string lsPCModel,
            string lsPCType,
            int liCountMonitor,
            string lsDescriptor3,
            string lsDescriptor4,
            string lsSizeWidth,
            string lsSizeHeight
            )
        {
            // Unparsable or empty sizes leave the value at 0 instead of failing; a width of 0
            // still passes the "<= 30" test below.
            int liWidth = 0;
            int liHeight = 0;
            try
            {
                liWidth = Convert.ToInt32(lsSizeWidth);
            }
            catch
            {
            }
            try
            {
                liHeight = Convert.ToInt32(lsSizeHeight);
            }
            catch
            {
            }

            // The listed three-letter codes are vendor codes for which the monitor is always
            // classed as internal, whatever the other arguments say.
            string lsType = "external";
            switch (lsManufacturerId)
            {
                case "AUO":
                case "SDC":
                case "CMN":
                case "LGD":
                case "BOE":
                case "EXN":
                case "IVO":
                case "CYP":
                    lsType = "internal";
                    break;
            }

            // Both checks are case-sensitive substring tests; the vendor spelling compared here is
            // the canonical form FlattenManufacturer returns.
            if (lsPCModel.Contains("Virtual"))
            {
                lsType = "internal";
            }
            if (lsPCManufacturer.Contains("VMWare"))
            {
                lsType = "internal";
            }

            // A display whose EDID vendor code matches the host's own vendor is treated as built
            // in when it is at most 30 units wide, including when the width could not be parsed.
            if ((lsPCManufacturer == "Lenovo") 
                && (lsManufacturerId == "LEN")
                && (liWidth <= 30)
                )
            {
                lsType = "internal";
            }

            // A notebook or tablet that reports exactly one monitor is taken to be using its own
            // screen.
            if (
                liCountMonitor == 1
                )
            {
                if ((lsPCType == "notebook") || (lsPCType == "tablet"))
                {
                    lsType = "internal";
                }
            }

            // Widths 31 to 37 fall in the same bands GetZollFromSize turns into its three smallest
            // labels, so a notebook or tablet display that size is classed as internal even when
            // several monitors are attached.
            if (
                (lsPCType == "notebook") || (lsPCType == "tablet")
                )
            {
                if ((liWidth >= 31) && (liWidth < 38)) { lsType = "internal"; }
            }
            
            return lsType;
        }

        /// <summary>
        /// Turns a three-letter EDID vendor code into a display name. The lookup upper-cases the
        /// code, so "del" and "DEL" match the same case, but an unknown code is returned exactly as
        /// passed, without upper-casing.
        /// </summary>
        public static string FlattenEDIDManufacturer(string lsManufacturerId)
        {
            string lsTitle = lsManufacturerId;

            // Several codes can map to one name; add a new code as an extra case label on the
            // existing group rather than a second case with the same name.
            switch (lsManufacturerId.ToUpper())
            {
                case "AOC": lsTitle = "AOC"; break;
                case "BNQ": lsTitle = "BENQ"; break;
                case "DEL": lsTitle = "Dell"; break;
                case "CEI": lsTitle = "Crestron"; break;
                case "PLN": lsTitle = "Planar"; break;
                case "VES": lsTitle = "Vestel"; break;
                case "VIZ": lsTitle = "Vizio"; break;
                case "IVM": lsTitle = "Iiyama"; break;
                case "CYP": lsTitle = "Cypress"; break;
                
                case "SAM":
                case "SKT":
                case "SSE":
                case "STN":
                case "KYK":
                case "SEM":
                case "SEC":
                    lsTitle = "Samsung";
                    break;

                case "SNY":
                case "SON":
                    lsTitle = "Sony";
                    break;

                case "FUS":
                case "FUJ":
                    lsTitle = "Fujitsu";
                    break;

                case "AUO":
                    lsTitle = "AU Optronics";
                    break;

                case "EXN":
                    lsTitle = "Extron";
                    break;

                case "DST":
                    lsTitle = "DSTech";
                    break;

                case "ACI":
                case "AUS":
                    lsTitle = "ASUS";
                    break;

                case "LEN": lsTitle = "Lenovo"; break;
                case "GSM": lsTitle = "Goldstar"; break;
                case "MSH": lsTitle = "Microsoft"; break;
                case "HTC": lsTitle = "Hitachi"; break;
                case "MEI": lsTitle = "Panasonic"; break;
                case "MAX": lsTitle = "Maxdata"; break;                

                case "HWP": 
                case "HPN":
                    lsTitle = "Hewlett Packard"; 
                    break;
                case "CMN":
                    lsTitle = "Chimei Innolux";
                    break;
                
                case "ENC": lsTitle = "Eizo"; break;
                case "ACR": lsTitle = "Acer"; break;
                case "PHL": lsTitle = "Philips"; break;
                case "LPL": lsTitle = "LG"; break;
                case "ELO": lsTitle = "Elo"; break;
                case "SHP": lsTitle = "Sharp"; break;
                case "VSC": lsTitle = "ViewSonic"; break;
            }

            return lsTitle;
        }

        /// <summary>
        /// Builds a model name from two EDID text descriptors. For most vendors, both non-empty
        /// descriptors are combined; for the vendor codes in the switch, the second descriptor is
        /// replaced by a short suffix or dropped.
        /// </summary>
        public static string FlattenEDIDModel(string lsManufacturerId,string lsDescriptor3,string lsDescriptor4)
        {
            string lsModel = ""; 
            // Worked cases: "A" and "B" give "A (B)"; "" and "B" give "B"; "A" and "" give "A";
            // two empty strings give "".
            if (lsDescriptor3 != "") { lsModel = lsDescriptor3; }

            if (lsDescriptor4 != "")
            {
                if (lsModel == "") { lsModel = lsDescriptor4; }
                else { lsModel = lsModel + " (" + lsDescriptor4 + ")"; }
            }
            // For these codes the combined value is thrown away and only the first descriptor is
            // kept, even when it is empty.
            switch (lsManufacturerId.ToUpper())
            {
                case "SAM":
                case "SKT":
                case "SSE":
                case "STN":
                case "KYK":
                case "SEM":
                    {
                        lsModel = lsDescriptor3;
                        if (lsModel.ToLower().Trim() == "syncmaster")
                        {
                            try
                            {
                                // Only when the first descriptor is the series keyword are the
                                // first four characters of the second appended. If the second
                                // descriptor is shorter than four characters, Substring throws and
                                // the model stays as the first descriptor alone.
                                lsModel = lsModel + " " + lsDescriptor4.Substring(0, 4);
                            }
                            catch
                            {
                            }
                        }
                    }
                    break;
            }

            return lsModel;
        }

        public static string FlattenVersion(string lsVersion)
        {
            string lsBack = "";

            // Convert.ToInt64 accepts surrounding whitespace and a sign, so " 5" is read as 5.
            // Text such as "Beta" throws and is kept as "beta". Each part is followed by a dot,
            // removed later.
            string[] laVersion = lsVersion.Split(Convert.ToChar("."));
            foreach (string lsItem in laVersion)
            {
                long lbInteger = -1;
                try
                {
                    lbInteger = Convert.ToInt64(lsItem);
                }
                catch { }

                if(lbInteger != -1)
                {
                    lsBack = lsBack + lbInteger.ToString() + ".";
                }
                else
                {
                    lsBack = lsBack + lsItem.ToLower().Trim() + ".";
                }
            }

            // Removes the trailing dot, then appends ".0" until there are four parts. Versions
            // with more than four parts are left as they are, never shortened.
            if (
                (lsBack.EndsWith(".")) 
                && 
                (lsBack.Length > 1)
                )
            {
                lsBack = lsBack.Substring(0, lsBack.Length - 1);
                if(lsBack.Split(Convert.ToChar(".")).Length < 4)
                {
                    do
                    {
                        lsBack = lsBack + ".0";
                    }
                    while (lsBack.Split(Convert.ToChar(".")).Length < 4);
                }

            }
            // Empty input yields one empty part, so the loop builds "."; being only one character
            // long, it skips the trimming and is turned into "" here.
            if(lsBack == ".") { lsBack = ""; }
            return lsBack;
        }

        /// <summary>
        /// Returns a 32-character token. Each character is chosen from a cryptographically strong
        /// random byte, reduced modulo the size of the character set.
        /// </summary>
        public static string GetRandomToken()
        {
            const string chars = "abcdefghijklmnopqrstuvxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            var laBytes = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(laBytes);
            }
            // One character per byte, so the token length always equals the byte array length.
            return new string(laBytes
              .Select(b => chars[b % chars.Length]).ToArray());
        }

        /// <summary>
        /// Converts a date string to "yyyy-MM-ddTHH:mm:ss". Strings containing '/' are first tried
        /// as month-first dates, with and without a time, using the invariant culture. Anything
        /// else, or anything still unconverted, goes to Convert.ToDateTime with the current
        /// culture. A value no step can parse is returned unchanged.
        /// </summary>
        public static string ConverToDateTime(string lsValue)
        {
            string lsBack = lsValue;

            // Both exact attempts parse the original argument. After a successful first attempt
            // the result has no '/' left, so the second attempt is skipped.
            if (lsBack.Contains("/"))
            {
                try
                {
                    var ldTime = DateTime.ParseExact(lsValue, "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                    lsBack = ldTime.ToString("yyyy-MM-ddTHH:mm:ss");
                }
                catch
                {
                }
            }

            // Only reached with a '/' still present, that is, when the date-only format failed;
            // this covers month-first values that also carry a 24-hour time.
            if (lsBack.Contains("/"))
            {
                try
                {
                    var ldTime = DateTime.ParseExact(lsValue, "MM/dd/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    lsBack = ldTime.ToString("yyyy-MM-ddTHH:mm:ss");
                }
                catch
                {
                }
            }

            try
            {

                // Runs on every path. An already converted value parses back to the same moment.
                // An unconverted one is read under the current culture, so the result for the same
                // input can differ between machines.
                lsBack = Convert.ToDateTime(lsBack).ToString("yyyy-MM-ddTHH:mm:ss");
            }
            catch
            {
            }
            return lsBack;
        }

        /// <summary>
        /// Picks a highlight colour from the start of a section name, compared case-insensitively.
        /// The checks run in order and the last matching prefix wins, so a more specific prefix
        /// must come after the general one it refines. Examples: "driversetc" comes after
        /// "drivers", and "othergeneral" comes after "other".
        /// </summary>
        public static string GetSectionColor(string lsSection)
        {
            string lsBack = "#ffffff";
            if (lsSection.ToLower().StartsWith("signaturenok")) lsBack = "#f17b00";

            if (lsSection.ToLower().StartsWith("programdata")) lsBack = "#ffcc00";
            if (lsSection.ToLower().StartsWith("drivers")) lsBack = "#ffcc00";
            if (lsSection.ToLower().StartsWith("systemservices")) lsBack = "#ffcc00";
            // Inside this branch, the longer prefix resets the colour to the default, so only
            // other names starting with that prefix get highlighted.
            if (lsSection.ToLower().StartsWith("hkcr"))
            {
                lsBack = "#ffcc00";
                if (lsSection.ToLower().StartsWith("hkcrinstaller")) lsBack = "#ffffff";
            }
            if (lsSection.ToLower().StartsWith("hklmwindows")) lsBack = "#f17b00";
            if (lsSection.ToLower().StartsWith("fonts")) lsBack = "#ffcc00";
            if (lsSection.ToLower().StartsWith("hklmodbc")) lsBack = "#ffcc00";
            if (lsSection.ToLower().StartsWith("hklminternetsettings")) lsBack = "#ffcc00";


            // These overrides come after the general checks above; for example a name starting
            // "driversetc" first matches "drivers" and gets "#ffcc00", then ends up as "#f17b00"
            // here.
            if (lsSection.ToLower().StartsWith("systemmain")) lsBack = "#f17b00";
            if (lsSection.ToLower().StartsWith("windowsmain")) lsBack = "#f17b00";
            if (lsSection.ToLower().StartsWith("windowssystem32")) lsBack = "#f17b00";
            if (lsSection.ToLower().StartsWith("windowssyswow64")) lsBack = "#f17b00";
            if (lsSection.ToLower().StartsWith("driversetc")) lsBack = "#f17b00";
            if (lsSection.ToLower().StartsWith("other")) lsBack = "#f17b00";
            if (lsSection.ToLower().StartsWith("othergeneral")) lsBack = "#ffffff";
            if (lsSection.ToLower().StartsWith("windowsapppatch")) lsBack = "#f17b00";
            if (lsSection.ToLower().StartsWith("windowscppruntime")) lsBack = "#ffcc00";
            if (lsSection.ToLower().StartsWith("usersappdatalocal")) lsBack = "#ffcc00";
            if (lsSection.ToLower().StartsWith("usersappdataroaming")) lsBack = "#ffcc00";
            if (lsSection.ToLower().StartsWith("hklmmicrosoftnet")) lsBack = "#ffcc00";
            return lsBack;
        }

        /// <summary>
        /// Turns a file path into an id-safe token by replacing ':', '\' and space with '_': "C:\a
        /// b" becomes "C__a_b". Different paths can produce the same id, for example "a b" and
        /// "a_b".
        /// </summary>
        public static string PathToId(string lsPath)
        {
            return lsPath.Replace(":", "_").Replace("\\", "_").Replace(" ","_");
        }

        /// <summary>
        /// Replaces each listed named or numeric entity with its character. Entities not in the
        /// list, including "&amp;amp;", are left as they are.
        /// </summary>
        public static string DecodeFromHTML(string lsValue)
        {
            lsValue = lsValue.Replace("&bsol;", "\\");
            lsValue = lsValue.Replace("&colon;", ":");
            lsValue = lsValue.Replace("&quot;", "\"");
            lsValue = lsValue.Replace("&apos;", "'");
            lsValue = lsValue.Replace("&lt;", "<");
            lsValue = lsValue.Replace("&gt;", ">");
            lsValue = lsValue.Replace("&sol;", "/");
            lsValue = lsValue.Replace("&#123;", "{");
            lsValue = lsValue.Replace("&#125;", "}");
            return lsValue;
        }

        /// <summary>
        /// Replaces special characters with entities, then escapes '&amp;'. Because that step comes
        /// after the entities are produced, it also hits their own '&amp;': "&lt;" becomes
        /// "&amp;lt;" and then "&amp;amp;lt;". Tabs and line breaks become spaces.
        /// </summary>
        public static string EncodeAsHTML(string lsValue,bool notallowdoubleminus)
        {
            lsValue = lsValue.Replace("\\", "&bsol;");
            lsValue = lsValue.Replace(":", "&colon;");
            lsValue = lsValue.Replace("\"", "&quot;");
            lsValue = lsValue.Replace("'", "&apos;");
            lsValue = lsValue.Replace("<", "&lt;");
            lsValue = lsValue.Replace(">", "&gt;");
            lsValue = lsValue.Replace("/", "&sol;");
            lsValue = lsValue.Replace("{", "&#123;");
            lsValue = lsValue.Replace("}", "&#125;");
            // Any '&' already in the input is escaped in the same pass as the '&' of the new
            // entities, so the two can no longer be told apart.
            lsValue = lsValue.Replace("&", "&amp;");
            // Runs after the '&' step, so the numeric references for '-' produced here keep their
            // leading '&' unescaped.
            if (notallowdoubleminus) lsValue = lsValue.Replace("--", "&#45;&#45;");
            // Each tab, CR and LF becomes one space, so a CRLF pair turns into two spaces.
            lsValue = lsValue.Replace("\t", " ");
            lsValue = lsValue.Replace("\r", " ");
            lsValue = lsValue.Replace("\n", " ");
            return lsValue;
        }


        /// <summary>
        /// Returns true when an installer property is one to treat as known: an exact name from the
        /// switch, a name with one of the listed prefixes, or a value containing one of the listed
        /// markers. All comparisons are case-sensitive, and any single match is enough.
        /// </summary>
        public static bool IsKnownProperty(string lsProperty,string lsValue)
        {
            bool lbBack = false;

            switch (lsProperty)
            {
                case "ALLUSERS":
                case "INSTALLLEVEL":
                case "REBOOT":
                case "PRIMARYFOLDER":
                case "MSIRMSHUTDOWN":
                case "REINSTALLMODE":
                case "ROOTDRIVE":
                case "PALMUSERS":
                case "LIMITUI":
                case "MSIDISABLERMRESTART":
                case "MSIRESTARTMANAGERCONTROL":
                case "MSIFASTINSTALL":
                case "PROMPTROLLBACKCOST":
                    lbBack = true;
                    break;
            }

            // Prefix checks can only set the result to true, so their order does not matter.
            if (lsProperty.StartsWith("ARP")) lbBack = true;
            if (lsProperty.StartsWith("IS_PROGMSG")) lbBack = true;
            if (lsProperty.StartsWith("PROGMSG_")) lbBack = true;
            if (lsProperty.StartsWith("WIXUI_")) lbBack = true;

            // These look at the value rather than the name, so an unlisted property still counts
            // as known when its value contains one of these substrings.
            if (lsValue.Contains("{\\")) lbBack = true;
            if (lsValue.Contains("[0]")) lbBack = true;
            if (lsValue.Contains("_IIS_")) lbBack = true;

            if (lsValue.Contains("PROGMSG_")) lbBack = true;
            return lbBack;
        }

        /// <summary>
        /// Maps a size string such as "34 x 19 cm" to a size label using the width band only. The
        /// text before the first lowercase 'x' is the width; "cm" and spaces are removed before
        /// parsing. "34 x 19 cm" gives width 34 and label "15". An uppercase 'X' is not a
        /// separator, so the whole string is then read as the width and fails to parse.
        /// </summary>
        public static string GetZollFromSize(string lsSize)
        {
            string lsWidth = "";
            string lsHeight = "";
            try
            {
                // A string without 'x' leaves the whole text as the width; indexing [1] below then
                // throws, and the empty catch leaves the height empty.
                lsWidth = lsSize.Split(Convert.ToChar("x"))[0];

            }
            catch
            {
            }
            try
            {
                lsHeight = lsSize.Split(Convert.ToChar("x"))[1];

            }
            catch
            {
            }

            lsWidth = lsWidth.Replace("cm", "");
            lsHeight = lsHeight.Replace("cm", "");
            lsWidth = lsWidth.Trim();
            lsHeight = lsHeight.Trim();

            // -1 marks an unparsed value. Decimals such as "34.5" fail Convert.ToInt32, so they
            // also fall through to "unknown".
            int liWidth = -1;
            try
            {
                liWidth = Convert.ToInt32(lsWidth);
            }
            catch
            {
            }
            int liHeight = -1;
            try
            {
                liHeight = Convert.ToInt32(lsHeight);
            }
            catch
            {
            }

            string lsBack = "";

            // The bands are half-open (lower bound included, upper excluded) and do not overlap,
            // so at most one label is set. Widths below 31 or from 102 upward match none.
            if (liWidth >= 31 && liWidth < 33) lsBack = "14";
            if (liWidth >= 33 && liWidth < 35) lsBack = "15";
            if (liWidth >= 35 && liWidth < 38) lsBack = "16";
            if (liWidth >= 38 && liWidth < 46) lsBack = "17";
            if (liWidth >= 46 && liWidth < 49) lsBack = "21";
            if (liWidth >= 49 && liWidth < 53) lsBack = "22";
            if (liWidth >= 53 && liWidth < 58) lsBack = "24";
            if (liWidth >= 58 && liWidth < 71) lsBack = "26";
            if (liWidth >= 71 && liWidth < 80) lsBack = "32";
            if (liWidth >= 80 && liWidth < 82) lsBack = "34";
            if (liWidth >= 82 && liWidth < 88) lsBack = "37";
            if (liWidth >= 88 && liWidth < 93) lsBack = "40";
            if (liWidth >= 93 && liWidth < 102) lsBack = "46";
            // Covers both an unparsed width (-1) and a width outside every band.
            if (lsBack == "") { lsBack = "unknown"; }

            return lsBack;
        }


        /// <summary>
        /// Formats a minute count with caller-supplied singular and plural titles. Three stages run
        /// in sequence, and each later stage overwrites the earlier one. Up to 60 gives minutes, 61
        /// to 1440 gives "h:mm" hours, and above 1440 gives whole days. Examples: 1 gives "1
        /// minute", 125 gives "2:05 hours", 1441 gives "1 day", 3000 gives "2 days".
        /// </summary>
        public static string GetDurationAsString(long liMinutes, string lsMinuteTitle,string lsMinutesTitle,string lsHourTitle,string lsHoursTitle,string lsDayTitle,string lsDaysTitle)
        {
            // Zero and negative counts both give "0" with the plural minute title.
            string lsDuration = "0 "+lsMinutesTitle;
            if (liMinutes > 0)
            {
                lsDuration = liMinutes.ToString();
                if (lsDuration == "1")
                {
                    lsDuration = lsDuration + " " + lsMinuteTitle;
                }
                else
                {
                    lsDuration = lsDuration + " " + lsMinutesTitle;
                }
            }
            // Starts at 61, so exactly 60 stays "60 minutes". The long division already truncates,
            // so Math.Floor changes nothing. Minutes are padded to two digits: 61 gives "1:01"
            // with the singular hour title, and 1440 gives "24:00".
            if (liMinutes > 60)
            {
                var liHours = Convert.ToInt64(Math.Floor(Convert.ToDouble(liMinutes / 60)));
                lsDuration = Convert.ToString(liHours);
                var lsMinutes = Convert.ToString(liMinutes - (liHours * 60));
                if (lsMinutes.Length == 1)
                {
                    lsMinutes = "0" + lsMinutes;
                }
                if (lsDuration == "1")
                {
                    lsDuration = lsDuration + ":" + lsMinutes + " " + lsHourTitle;
                }
                else
                {
                    lsDuration = lsDuration + ":" + lsMinutes + " " + lsHoursTitle;
                }
            }
            // Only whole days are shown; the remaining hours and minutes are dropped, so 2879
            // minutes gives "1 day".
            if (liMinutes > 1440)
            {
                lsDuration = Convert.ToString(Convert.ToInt64(Math.Floor(Convert.ToDouble(liMinutes / 60 / 24))));
                if (lsDuration == "1")
                {
                    lsDuration = lsDuration + " " + lsDayTitle;
                }
                else
                {
                    lsDuration = lsDuration + " " + lsDaysTitle;
                }
            }
            return lsDuration;

        }

        /// <summary>
        /// Formats a byte count in the largest unit it strictly exceeds, using integer division.
        /// Examples: 1536 gives "1 KB", 1024 gives "1024 Bytes", 5368709120 gives "5 GB". Each
        /// larger unit is tried first, and an empty lsSizeCalc passes control to the next smaller
        /// unit.
        /// </summary>
        public static string GetSizeAsString(long liSize)
        {
            string lsSize = "0 Bytes";
            string lsSizeCalc = "";
            string lsUnit = "KB";

            // The threshold product fits in an int and is widened for the comparison with the
            // long.
            if (liSize > 1024 * 1024 * 1024)
            {
                lsUnit = "GB";
                lsSizeCalc = Convert.ToString(liSize / 1024 / 1024 / 1024);
            }
            if (lsSizeCalc == "")
            {
                lsUnit = "MB";
                if (liSize > 1024 * 1024)
                {
                    lsSizeCalc = Convert.ToString(liSize / 1024 / 1024);
                }
            }
            if (lsSizeCalc == "")
            {
                lsUnit = "KB";
                if (liSize > 1024)
                {
                    lsSizeCalc = Convert.ToString(liSize / 1024);
                }
            }
            // Reached for counts of 1024 and below, including zero and negative values, which are
            // printed as-is with "Bytes".
            if (lsSizeCalc == "")
            {
                lsUnit = "Bytes";
                lsSizeCalc = Convert.ToString(liSize);
            }

            if (lsSizeCalc != "")
            {
                lsSize = lsSizeCalc + " " + lsUnit;
            }
            return lsSize;

        }
    }
}
