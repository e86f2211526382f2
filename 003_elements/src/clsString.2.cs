/*
 * Normalizes raw hardware, software and network inventory strings into short manufacturer, model,
 * product and license values, classifies devices as internal or virtual, grades disk usage, and
 * maps statuses and manufacturers to image file names. Every method is static and keeps no state
 * between calls. The ModelAndName and FromMac methods return through ref parameters, overwriting
 * some of them and leaving others as the caller passed them in. Most rules are chains of
 * independent if statements, so when several match, the last one in the code wins. Values such as
 * "Western Digital" or "VMWare" produced here line up with the lowercased keys in
 * GetImageForManufacturer, and GetHDDStatus builds on GetHDDPercent.
 */
using System;

namespace elements
{
    public partial class clsString
    {
        /// <summary>
        /// Derives manufacturer, model and display name for a printer. The product string is
        /// preferred; the printer name is used only when the product yields no known manufacturer.
        /// Keyword checks on the model then override the manufacturer, and the name is always taken
        /// from lsPrinterName, whichever source supplied the model.
        /// </summary>
        public static void FlattenPrinterManufacturerModelAndName (string lsPrinterName, string lsProduct, ref string lsManufacturer, ref string lsModel, ref string lsName)
        {
            string lsManufacturerFromProduct = "";
            // The result is compared with lowercase "unknown", while the empty-manufacturer
            // fallback further down writes "Unknown" with a capital letter.
            lsManufacturerFromProduct = clsString.FlattenPrinterManufacturer (lsProduct);
            if ((lsManufacturerFromProduct != "unknown"))
            {
                lsManufacturer = lsManufacturerFromProduct;
                lsModel = clsString.FlattenPrinterModel (lsProduct);
            }

            else
            {
                lsManufacturer = clsString.FlattenPrinterManufacturer (lsPrinterName);
                lsModel = clsString.FlattenPrinterModel (lsPrinterName);
            }

            // These checks look only at the model, not the name, and all but one are
            // case-sensitive. Only some of them also strip the keyword from the model; the others
            // keep it in the model text.
            if (lsModel.Contains("Microsoft"))
            {
                lsManufacturer = "Microsoft";
                lsModel = lsModel.Replace("Microsoft", "");
            }
            // Needs both a "24" and a case-insensitive "pdf" in the model, for example "X 24 Pdf"
            // gives manufacturer "PDF24" while the model text is left unchanged.
            if ((lsModel.Contains ("24") && lsModel.ToLower().Contains ("pdf")))
            {
                lsManufacturer = "PDF24";
            }

            if (lsModel.Contains("OneNote"))
            {
                lsManufacturer = "Microsoft";
            }
            if (lsModel.Contains("Foxit"))
            {
                lsManufacturer = "Foxit";
                lsModel = lsModel.Replace("Foxit", "");
            }
            if (lsModel.Contains("Snagit"))
            {
                lsManufacturer = "Techsmith";
            }

            if (lsModel.Contains("Adobe"))
            {
                lsManufacturer = "Adobe";
            }

            if (lsModel.Contains("AnyDesk"))
            {
                lsManufacturer = "AnyDesk";
            }

            if (lsModel.Contains("Evernote"))
            {
                lsManufacturer = "Evernote";
            }

            // Removing the longer "ZebraZDesigner" first matters: removing "Zebra" first would
            // leave "ZDesigner" behind. For example "ZebraZDesigner GK420d" becomes " GK420d" and
            // then "GK420d" after the trim.
            if (lsModel.Contains("Zebra"))
            {
                lsManufacturer = "Zebra";
                lsModel = lsModel.Replace("ZebraZDesigner", "");
                lsModel = lsModel.Replace("Zebra", "");
                lsModel = lsModel.Replace("  ", " ");
                lsModel = lsModel.Trim();
            }

            // Only an empty string is replaced here; any other value from the manufacturer lookup,
            // including lowercase "unknown", passes through unchanged.
            if (lsManufacturer == "")
            {
                lsManufacturer = "Unknown";
            }
            lsManufacturer = lsManufacturer.Trim();
            lsName = lsPrinterName.Trim();
            lsModel = lsModel.Trim();
            // Apostrophes are removed from the name only; manufacturer and model keep theirs.
            lsName = lsName.Replace("'", "");
        }

        /// <summary>
        /// Decides whether a device counts as internal. A base verdict comes from the PC model
        /// ("virtual") or the manufacturer ("citrix"), and then the per-type rules can raise it to
        /// true or force it back to false. Hardware types are matched case-sensitively, and any
        /// type without a case keeps the base verdict.
        /// </summary>
        public static bool FlattenIsInternal(string lsHardwareType, string lsManufacturer, string lsModel, string lsPCManufacturer, string lsPCModel)
        {
            bool lbReturnValue = false;

            if ((lsPCModel.ToLower().Contains("virtual")))
            {
                lbReturnValue = true;
            }

            if ((lsManufacturer.ToLower().Contains("citrix")))
            {
                lbReturnValue = true;
            }

            switch (lsHardwareType)
            {
                case "audio":
                    {
                        // An audio device whose model mentions "display" is reported as not
                        // internal, even when the virtual or citrix checks above set true.
                        if ((lsModel.ToLower().Contains("display")))
                        {
                            lbReturnValue = false;
                        }

                        break;
                    }

                case "display":
                    {
                        if ((lsManufacturer.ToLower().Contains("intel")))
                        {
                            lbReturnValue = true;
                        }

                        break;
                    }

                case "mouse":
                    {
                        if ((lsManufacturer.ToLower().Contains("elan")))
                        {
                            lbReturnValue = true;
                        }

                        if ((lsManufacturer.ToLower().Contains("synaptics")))
                        {
                            lbReturnValue = true;
                        }

                        break;
                    }
                // Label printers always come out false, whatever the earlier checks decided.
                case "locallabelprinter":
                    {
                        lbReturnValue = false;
                        break;
                    }
            }

            return lbReturnValue;

        }

        /// <summary>
        /// Treats a disk as internal unless its interface type is exactly "USB", with a
        /// case-sensitive match. A manufacturer containing "barco" overrides that, so ("USB",
        /// "Barco") still returns true.
        /// </summary>
        public static bool FlattenHDDIsInternal(string lsWMIInterfaceType, string lsManufacturer)
        {
            bool lbReturnValue = true;

            switch (lsWMIInterfaceType)
            {
                case "USB":
                    {
                        lbReturnValue = false;
                        break;
                    }
            }

            if ((lsManufacturer.ToLower().Contains("barco")))
            {
                lbReturnValue = true;
            }

            return lbReturnValue;

        }

        /// <summary>
        /// Splits a disk model string into manufacturer and model by looking for known vendor
        /// keywords, matched case-insensitively in lsOriginalModel. lsName is always cleared.
        /// lsManufacturer keeps the caller's value when no keyword matches and that value is not
        /// empty.
        /// </summary>
        public static void FlattenHDDManufacturerModelAndName(string lsPNP, string lsOriginalModel, ref string lsManufacturer, ref string lsModel, ref string lsName)
        {
            lsModel = lsOriginalModel;
            lsName = "";

            // Detection uses the lowercased original, but removal is case-sensitive and needs the
            // exact capitalisation followed by a space. For example "SAMSUNG SSD 860" sets
            // manufacturer "Samsung" yet leaves the model as "SAMSUNG SSD 860".
            if (lsOriginalModel.ToLower().Contains("generic"))
            {
                lsManufacturer = "Generic";
                lsModel = lsModel.Replace("Generic ", "");
            }

            // Each keyword check tests the unmodified original, so a later match overrides an
            // earlier manufacturer. The model, however, loses every prefix that was matched along
            // the way, for example "Generic Kingston X" gives manufacturer "Kingston" and model
            // "X".
            if (lsOriginalModel.ToLower().Contains("samsung"))
            {
                lsManufacturer = "Samsung";
                lsModel = lsModel.Replace("Samsung ", "");
            }

            if (lsOriginalModel.ToLower().Contains("toshiba"))
            {
                lsManufacturer = "Toshiba";
                lsModel = lsModel.Replace("Toshiba ", "");
            }

            if (lsOriginalModel.ToLower().Contains("sandisk"))
            {
                lsManufacturer = "SanDisk";
                lsModel = lsModel.Replace("SanDisk ", "");
            }

            if (lsOriginalModel.ToLower().Contains("barco"))
            {
                lsManufacturer = "Barco";
                lsModel = lsModel.Replace("Barco ", "");
            }

            if (lsOriginalModel.ToLower().Contains("kingston"))
            {
                lsManufacturer = "Kingston";
                lsModel = lsModel.Replace("Kingston ", "");
            }

            // This check sets only the manufacturer; the model text keeps its "WD Elements"
            // wording.
            if (lsOriginalModel.ToLower().Contains("wd elements"))
            {
                lsManufacturer = "Western Digital";
            }


            // Falls back to "Generic" only when the caller passed an empty manufacturer and no
            // keyword matched.
            if (lsManufacturer == "")
            {
                lsManufacturer = "Generic";
            }

            // A single pass halves runs of spaces rather than fully collapsing them: four spaces
            // become two, and the Trim only deals with the ends.
            lsModel = lsModel.Replace("  ", " ");
            lsModel = lsModel.Trim();
        }

        /// <summary>
        /// Decides whether a device is virtual, using the same base checks as FlattenIsInternal but
        /// different per-type rules. For audio and display, the type rules can only turn the result
        /// on. Label printers are always reported as not virtual.
        /// </summary>
        public static bool FlattenIsVirtual(string lsHardwareType, string lsManufacturer, string lsModel, string lsPCManufacturer, string lsPCModel)
        {
            bool lbReturnValue = false;

            if ((lsPCModel.ToLower().Contains("virtual")))
            {
                lbReturnValue = true;
            }

            if ((lsManufacturer.ToLower().Contains("citrix")))
            {
                lbReturnValue = true;
            }

            switch (lsHardwareType)
            {
                case "audio":
                    {
                        // The audio rules look for "usb" in the manufacturer text as a separate
                        // word, a dash-delimited token, a prefix or a suffix. For example "USB
                        // Audio Device" lowercases to "usb audio device" and matches StartsWith.
                        if ((lsManufacturer.ToLower().Contains(" usb ")))
                        {
                            lbReturnValue = true;
                        }

                        if ((lsManufacturer.ToLower().Contains("-usb-")))
                        {
                            lbReturnValue = true;
                        }

                        if ((lsManufacturer.ToLower().StartsWith("usb")))
                        {
                            lbReturnValue = true;
                        }

                        if ((lsManufacturer.ToLower().EndsWith("usb")))
                        {
                            lbReturnValue = true;
                        }

                        break;
                    }

                case "display":
                    {
                        // A manufacturer string starting with "(" marks a display as virtual. This
                        // check needs no lowercasing because the parenthesis has no case.
                        if ((lsManufacturer.StartsWith("(")))
                        {
                            lbReturnValue = true;
                        }

                        if ((lsManufacturer.ToLower().Contains("mirrorop")))
                        {
                            lbReturnValue = true;
                        }

                        break;
                    }

                case "locallabelprinter":
                    {
                        lbReturnValue = false;
                        break;
                    }
            }

            return lbReturnValue;

        }

        /// <summary>
        /// Maps free-text license wording to a short label. Any text longer than three characters
        /// defaults to "Proprietary", and keyword checks then override that in code order, so the
        /// last match wins: free, mit, propri, apache, then gpl. Text of three characters or fewer
        /// with no keyword returns an empty string.
        /// </summary>
        public static string FlattenLicense(string lsLicense)
        {
            string lsReturnValue = "";

            if (lsLicense.Length > 3)
            {
                lsReturnValue = "Proprietary";
            }

            // For example "GPL v3" is longer than three characters, so it becomes "Proprietary",
            // then matches "gpl" and its digit 3 gives "GPL 3". A text containing both digits,
            // such as "GPL 2 or 3", ends as "GPL 3" because the 3 check runs second. Plain "GPL"
            // returns "" because it is too short for the default and has no digit.
            if (((lsLicense.ToLower ().Contains ("gpl")) || (lsLicense.ToLower().Contains ("general public license"))))
            {
                if ((lsLicense.Contains ("2")))
                {
                    lsReturnValue = "GPL 2";
                }
                if ((lsLicense.Contains ("3")))
                {
                    lsReturnValue = "GPL 3";
                }
            }

            if ((lsLicense.ToLower ().Contains ("apache")))
            {
                lsReturnValue = "Apache 2";
            }

            if ((lsLicense.ToLower ().Contains ("propri")))
            {
                lsReturnValue = "Proprietary";
            }

            if ((lsLicense.ToLower ().Contains ("mit")))
            {
                lsReturnValue = "MIT";
            }

            if ((lsLicense.ToLower ().Contains ("free")))
            {
                lsReturnValue = "Free";
            }

            return lsReturnValue;
        }

        /// <summary>
        /// Shortens a path for a drop-down. Known environment-variable prefixes are abbreviated
        /// first; only the exact capitalisation shown, followed by a backslash, is replaced.
        /// </summary>
        public static string ShortenPathForDropDownX(string lsPath)
        {
            string lsReturnValue = lsPath;

            lsReturnValue = lsReturnValue.Replace("%ProgramFiles%\\", "%PF%\\");
            lsReturnValue = lsReturnValue.Replace("%ProgramFiles(x86)%\\", "%PF86%\\");
            lsReturnValue = lsReturnValue.Replace("%ProgramData%\\", "%PDat%\\");
            lsReturnValue = lsReturnValue.Replace("%windir%\\", "%WIN%\\");
            lsReturnValue = lsReturnValue.Replace("%LOCALAPPDATA%\\", "%LCAPDat%\\");
            lsReturnValue = lsReturnValue.Replace("%USERPROFILE%\\", "%UP%\\");

            // A path still longer than 40 characters keeps its first 10 and last 27 characters
            // around "...", which makes exactly 40. For example a 55-character path loses its
            // middle 15 characters plus 3 more to fit the ellipsis.
            if ((lsReturnValue.Length > 40 ))
            {
                try
                {
                    lsReturnValue = lsReturnValue.Substring(0, 10) + "..." + lsReturnValue.Substring(lsReturnValue.Length - 27);
                }
                catch
                {
                }
            }

            return lsReturnValue;
        }

        /// <summary>
        /// Reduces a raw product or model string to a short name through an ordered pipeline: strip
        /// punctuation and marks, drop parenthesised text and doubled words, remove vendor names,
        /// apply special cases, clean control characters and cap the length. It finishes by
        /// collapsing known Office-style product prefixes. Any exception inside the main try leaves
        /// lsProduct at whatever stage it had reached.
        /// </summary>
        public static string FlattenProduct(string lsProduct)
        {
            // replacing manufacturers here and setting manufacturer separately later, as some of them are at the end of the name and some at the beginning,  and we want only products with dots to get more information to shorten
            try
            {
                // Dots are removed before anything else and again near the end, after
                // RemoveDiacritics and the vendor removals have run.
                lsProduct = lsProduct.Replace(".", "");
                lsProduct = lsProduct.Replace(":", "");
                try
                {
                    lsProduct = lsProduct.Replace("(R)", "");
                }
                catch
                {
                }
                try
                {
                    // Hyphens become spaces rather than being deleted, so hyphenated words stay
                    // separate for the duplicate-word and vendor steps.
                    lsProduct = lsProduct.Replace("-", " ");
                }
                catch
                {
                }
                try
                {
                    lsProduct = lsProduct.Replace("(C)", "");
                }
                catch
                {
                }
                try
                {
                    lsProduct = lsProduct.Replace("(c)", "");
                }
                catch
                {
                }
                try
                {
                    lsProduct = lsProduct.Replace("®", "");
                }
                catch
                {
                }
                try
                {
                    lsProduct = lsProduct.Replace("™", "");
                }
                catch
                {
                }
                try
                {
                    lsProduct = lsProduct.Replace("64 Bit", "");
                }
                catch
                {
                }

                // remove parentheses and any text within:
                lsProduct = System.Text.RegularExpressions.Regex.Replace(lsProduct, @" ?\(.*?\)", string.Empty);

                // "Lenovo Lenovo"
                try
                {
                    // Collapses a word that is repeated right after itself, matched
                    // case-sensitively, for example "Lenovo Lenovo ThinkPad" becomes "Lenovo
                    // ThinkPad". "Lenovo LENOVO" is left as it is.
                    lsProduct = System.Text.RegularExpressions.Regex.Replace(lsProduct, @"\b(\w+)\s+\1\b", "$1");
                }
                catch
                {
                }

                lsProduct = RemoveDiacritics(lsProduct);

                try
                {
                    // Vendor names are deleted from wherever they occur. The entries written with
                    // a trailing space are removed only when a space follows them. The gaps left
                    // behind are closed by the later double-space replacement and trim.
                    lsProduct = lsProduct.Replace("Microsoft", "");
                    lsProduct = lsProduct.Replace("Realtek", "");
                    lsProduct = lsProduct.Replace("NVIDIA", "");
                    lsProduct = lsProduct.Replace("Conexant", "");
                    lsProduct = lsProduct.Replace("IDT", "");
                    lsProduct = lsProduct.Replace("Intel", "");
                    lsProduct = lsProduct.Replace("Dell", "");
                    lsProduct = lsProduct.Replace("ATI ", "");
                    lsProduct = lsProduct.Replace("AMD ", "");
                    lsProduct = lsProduct.Replace("Brother ", "");
                    lsProduct = lsProduct.Replace("Canon ", "");
                    lsProduct = lsProduct.Replace("Epson ", "");
                    lsProduct = lsProduct.Replace("EPSON ", "");
                    lsProduct = lsProduct.Replace("Samsung ", "");
                    lsProduct = lsProduct.Replace("Adobe ", "");
                    lsProduct = lsProduct.Replace("(NET)", "");
                    lsProduct = lsProduct.Replace("Installer", "");
                    lsProduct = lsProduct.Replace("installer", "");
                }
                catch
                {
                }


                try
                {
                    // "HP " is stripped only as a prefix or as a spaced word in the middle; the
                    // inner form is replaced with nothing, which joins its neighbours.
                    if ((lsProduct.StartsWith("HP ")))
                    {
                        lsProduct = lsProduct.Substring(3);
                    }
                }
                catch
                {
                }

                try
                {
                    if ((lsProduct.Contains(" HP ")))
                    {
                        lsProduct = lsProduct.Replace(" HP ", "");
                    }
                }
                catch
                {
                }

                try
                {
                    if ((lsProduct.Contains(" series")))
                    {
                        lsProduct = lsProduct.Replace(" series", "");
                    }
                }
                catch
                {
                }

                lsProduct = lsProduct.Replace("PCL 3", "");
                lsProduct = lsProduct.Replace("PCL 5", "");
                lsProduct = lsProduct.Replace("PCL 6", "");

                try
                {
                    // Any product mentioning virtual platform or VMware is replaced entirely, so
                    // the later clean-up steps see only "Virtual Platform".
                    if ((lsProduct.ToLower().Contains("virtual platform")))
                    {
                        lsProduct = "Virtual Platform";
                    }
                }
                catch
                {
                }

                try
                {
                    if ((lsProduct.ToLower().Contains("vmware")))
                    {
                        lsProduct = "Virtual Platform";
                    }
                }
                catch
                {
                }

                // Runs before the comma removal below, so the lowercase text can still be compared
                // with its comma intact.
                if (lsProduct.ToLower() == "imac11,3")
                {
                    lsProduct = "iMac (27,2010)";
                }

                // A second prefix check: earlier removals can leave a new leading "HP ", and this
                // one drops two characters and then trims.
                if (lsProduct.StartsWith("HP "))
                {
                    try
                    {

                        lsProduct = lsProduct.Substring(2).Trim();
                    }
                    catch
                    {
                    }
                }

                if (lsProduct.StartsWith("HPEliteBook"))
                {
                    try
                    {
                        // For example "HPEliteBook840G5" becomes "EliteBook 840G5" here, and the
                        // "0G" rule just below turns it into "EliteBook 840 G5".
                        lsProduct = lsProduct.Replace("HPEliteBook", "EliteBook ");
                    }
                    catch
                    {
                    }
                }

                if (lsProduct.Contains("EliteBook"))
                {
                    if ((lsProduct.Contains("0G")))
                    {
                        lsProduct = lsProduct.Replace("0G", "0 G");
                    }
                    if ((lsProduct.Contains("Notebook PC")))
                    {
                        lsProduct = lsProduct.Replace("Notebook PC", "");
                    }
                }

                if (lsProduct.Contains("elite x"))
                {
                    lsProduct = lsProduct.Replace("Tablet", "");
                }

                // Citrix Workspace variants collapse to one name, except helper, launcher and
                // updater components, which keep their full text.
                if (lsProduct.Contains("Citrix Workspace"))
                {
                    if (!lsProduct.Contains("Helper") && !lsProduct.Contains("Launcher") && !lsProduct.Contains("Updater"))
                    {
                        lsProduct = "Citrix Workspace";
                    }
                }

                lsProduct = lsProduct.Replace("[Fixed]", "");
                lsProduct = lsProduct.Replace(".", "");
                lsProduct = lsProduct.Replace(",", "");
                // Removes anything written like a markup tag, lazily from each "<" to the nearest
                // ">", so "a<b>c<d>" becomes "ac".
                lsProduct = System.Text.RegularExpressions.Regex.Replace(lsProduct, "<.*?>", string.Empty);
                lsProduct = lsProduct.Replace(Environment.NewLine, "");
                lsProduct = lsProduct.Replace("\r", "");
                lsProduct = lsProduct.Replace("\n", "");
                lsProduct = lsProduct.Replace("\0", "");
                lsProduct = lsProduct.Replace("\a", "");
                lsProduct = lsProduct.Replace("\b", "");
                lsProduct = lsProduct.Replace("\f", "");
                lsProduct = lsProduct.Replace("\t", "");
                lsProduct = lsProduct.Replace("\v", "");
                lsProduct = lsProduct.Replace("/", "");
                lsProduct = lsProduct.Replace("  ", " ");

                // Strings over 255 characters are cut to 254, not 255. Because this cut happens
                // before the trim, the final length can end up shorter.
                if (lsProduct.Length > 255)
                {

                    lsProduct = lsProduct.Substring(0, 254);
                }

                lsProduct = lsProduct.Trim();
                lsProduct = lsProduct.Trim();
            }
            catch
            {
            }

            // These prefix checks run outside the try, so a null input throws here even though the
            // steps above swallowed their errors. They are case-sensitive and rely on the earlier
            // vendor removal and trim, for example "Microsoft Excel 2016" becomes "Excel 2016" and
            // then "Excel".
            if (lsProduct.StartsWith("OneNote"))
            {
                lsProduct = "OneNote";
            }
            if (lsProduct.StartsWith("Access"))
            {
                lsProduct = "Access";
            }
            if (lsProduct.StartsWith("InfoPath"))
            {
                lsProduct = "InfoPath";
            }
            if (lsProduct.StartsWith("Outlook"))
            {
                lsProduct = "Outlook";
            }
            if (lsProduct.StartsWith("Excel"))
            {
                lsProduct = "Excel";
            }
            if (lsProduct.StartsWith("PowerPoint"))
            {
                lsProduct = "PowerPoint";
            }
            if (lsProduct.StartsWith("Word"))
            {
                lsProduct = "Word";
            }
            if (lsProduct.StartsWith("OneNote"))
            {
                lsProduct = "OneNote";
            }
            if (lsProduct.StartsWith("Groove"))
            {
                lsProduct = "Groove";
            }
            if (lsProduct.StartsWith("Skype for Business"))
            {
                lsProduct = "Skype for Business";
            }
            return lsProduct;
        }

        /// <summary>
        /// Fills manufacturer, product and type from the first six hex characters of a MAC address,
        /// compared upper-cased, so the address must have no separators for a prefix to match.
        /// Afterwards, keyword rules on the manufacturer and device name adjust the type. Fields a
        /// rule does not set keep the caller's values.
        /// </summary>
        public static void FlattenManufacturerFromMac(string lsMac, string lsName, ref string lsManufacturer, ref string lsProduct, ref string lsType)
        {

            // https://en.wikipedia.org/wiki/MAC_address#Ranges_of_group_and_locally_administered_addresses

            if (lsMac.ToUpper().StartsWith("0CD746")) { lsManufacturer = "Apple"; lsProduct = "iPhone"; lsType = "iPhone"; }
            // All table prefixes are distinct six-character strings, so at most one row applies.
            // Rows that set only the manufacturer leave product and type as they came in.
            if (lsMac.ToUpper().StartsWith("54E43A")) { lsManufacturer = "Apple"; lsProduct = "iPhone"; lsType = "iPhone"; }
            if (lsMac.ToUpper().StartsWith("741BB2")) { lsManufacturer = "Apple"; lsProduct = "AirPort"; lsType = "Router"; }
            if (lsMac.ToUpper().StartsWith("20C9D0")) { lsManufacturer = "Apple"; lsProduct = "AirPort"; lsType = "Router"; }
            if (lsMac.ToUpper().StartsWith("90EF68")) { lsManufacturer = "Zyxel"; lsProduct = "Modem"; lsType = "Router"; }
            if (lsMac.ToUpper().StartsWith("F4EC38")) { lsManufacturer = "TP-Link"; lsProduct = "Modem"; lsType = "Router"; }
            if (lsMac.ToUpper().StartsWith("C46E1F")) { lsManufacturer = "TP-Link"; lsProduct = "Modem"; lsType = "Router"; }
            if (lsMac.ToUpper().StartsWith("00000C")) { lsManufacturer = "Cisco"; lsProduct = "Modem"; lsType = "Router"; }
            if (lsMac.ToUpper().StartsWith("705681")) { lsManufacturer = "Apple"; lsProduct = "AppleTV"; lsType = "TVBox"; }
            if (lsMac.ToUpper().StartsWith("A8995C")) { lsManufacturer = "AIZO"; lsProduct = "DigitalStrom"; lsType = "Computer"; }
            if (lsMac.ToUpper().StartsWith("00C0EE")) { lsManufacturer = "Kyocera"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("0017C8")) { lsManufacturer = "Kyocera"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("002673")) { lsManufacturer = "Ricoh"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("000074")) { lsManufacturer = "Ricoh"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("5C8A38")) { lsManufacturer = "Hewlett Packard"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("2C233A")) { lsManufacturer = "Hewlett Packard"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("10604B")) { lsManufacturer = "Hewlett Packard"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("F4CE46")) { lsManufacturer = "Hewlett Packard"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("A45D36")) { lsManufacturer = "Hewlett Packard"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("784859")) { lsManufacturer = "Hewlett Packard"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("443192")) { lsManufacturer = "Hewlett Packard"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("ECB1D7")) { lsManufacturer = "Hewlett Packard"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("E4115B")) { lsManufacturer = "Hewlett Packard"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("0002E7")) { lsManufacturer = "CAB"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("F48139")) { lsManufacturer = "Canon"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("000085")) { lsManufacturer = "Canon"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("AC1826")) { lsManufacturer = "Epson"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("00206B")) { lsManufacturer = "Konica"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("0021B7")) { lsManufacturer = "LexMark"; lsProduct = ""; lsType = "Printer"; }
            if (lsMac.ToUpper().StartsWith("C49A02")) { lsManufacturer = "LG Electronics"; lsProduct = ""; lsType = "Phone"; }
            if (lsMac.ToUpper().StartsWith("ACCF85")) { lsManufacturer = "HUAWEI"; lsProduct = ""; lsType = "Phone"; }
            if (lsMac.ToUpper().StartsWith("C43ABE")) { lsManufacturer = "Sony"; lsProduct = ""; lsType = "Phone"; }
            if (lsMac.ToUpper().StartsWith("AC5F3E")) { lsManufacturer = "Samsung"; lsProduct = ""; lsType = "Phone"; }
            if (lsMac.ToUpper().StartsWith("20FDF1")) { lsManufacturer = "3COM"; }
            if (lsMac.ToUpper().StartsWith("001788")) { lsManufacturer = "Philips"; }
            if (lsMac.ToUpper().StartsWith("60A37D")) { lsManufacturer = "Apple"; }
            if (lsMac.ToUpper().StartsWith("ACBC32")) { lsManufacturer = "Apple"; }
            if (lsMac.ToUpper().StartsWith("00155D")) { lsManufacturer = "Microsoft"; lsProduct = "Hyper-V"; lsType = "Virtual"; }
            if (lsMac.ToUpper().StartsWith("005056")) { lsManufacturer = "VMWare"; lsProduct = "VMWare"; lsType = "Virtual"; }
            if (lsMac.ToUpper().StartsWith("000C29")) { lsManufacturer = "VMWare"; lsProduct = "VMWare"; lsType = "Virtual"; }


            // These rules read the manufacturer as it stands after the table, so a value supplied
            // by the caller can also set the type, for example "Synology Inc" gives type "NAS".
            if ((lsManufacturer.ToLower().Contains("vmware")))
            {
                lsType = "Virtual";
            }

            if ((lsManufacturer.ToLower().Contains("xerox")))
            {
                lsType = "Printer";
            }

            if ((lsManufacturer.ToLower().Contains("canon")))
            {
                lsType = "Printer";
            }

            if ((lsManufacturer.ToLower().Contains("synology")))
            {
                lsType = "NAS";
            }

            // The name check runs after the manufacturer checks and overwrites both manufacturer
            // and type. Because it sets the manufacturer to AVM, the Hewlett rule below no longer
            // applies.
            if ((lsName.ToLower().Contains("fritz")))
            {
                lsManufacturer = "AVM";
                lsType = "Router";
            }


            if ((lsManufacturer.ToLower().Contains("hewlett")))
            {
                // Uses the non-short-circuit |, so StartsWith is evaluated even when the name is
                // empty. A name such as "Office-PC" keeps whatever type was already set.
                if (lsName == "" | lsName.StartsWith("HP"))
                {
                    lsType = "Printer";
                }

            }
        }


        /// <summary>
        /// Returns the used share of a disk as a whole percentage. Both the used and total byte
        /// counts are first cut down to whole GiB by integer division.
        /// </summary>
        public static int GetHDDPercent(long liTotal, long liFree)
        {
            int liReturnValue = 0;

            // Truncation happens before the ratio is taken, so small disks lose precision. For
            // example 500 GiB total with 100 GiB free gives 400 / 500 = 80.
            long liUsed = (long)Convert.ToInt64((liTotal - liFree) / 1024 / 1024 / 1024);
            long liTotalGB = (long)Convert.ToInt64(liTotal / 1024 / 1024 / 1024);

            try
            {
                // Convert.ToInt32 rounds to the nearest integer, sending halves to the even
                // neighbour. A disk under 1 GiB has liTotalGB 0, so the division gives NaN or
                // infinity; Convert throws on that, and the catch leaves the result at 0.
                liReturnValue = Convert.ToInt32(((double)liUsed / (double)liTotalGB) * (double)100);
            }

            catch
            {
            }

            return liReturnValue;
        }



        /// <summary>
        /// Grades a disk as 0, 1 or 2. Usage above 75 percent gives 1 and above 90 percent gives 2.
        /// Any status other than "" or "OK" forces 2, whatever the usage.
        /// </summary>
        public static int GetHDDStatus(long liTotal, long liFree , string lsStatus)
        {

            int liReturnValue = 0;


            int liPercent = GetHDDPercent(liTotal, liFree);

            if ((liPercent > 75))
            {
                liReturnValue = 1;
            }

            if ((liPercent > 90))
            {
                liReturnValue = 2;
            }

            // For example 80 percent usage with status "OK" gives 1, and the same usage with
            // status "Degraded" gives 2. A null status also counts as neither "" nor "OK".
            if ((lsStatus != "") && (lsStatus != "OK"))
            {
                liReturnValue = 2;
            }

            return liReturnValue;
        }


        /// <summary>
        /// Maps a patch verdict to an icon file, matching the exact lowercase keys. Any other
        /// value, including differently cased text, gets "transparent.png".
        /// </summary>
        public static string GetImageForPatchVerdict(string lsStatus)
        {

            string lsReturnValue = "transparent.png";
            switch (lsStatus)
            {

                case "full":
                    {
                        lsReturnValue = "diskfull.svg";
                        break;
                    }

                case "eol":
                    {
                        lsReturnValue = "endoflife.svg";
                        break;
                    }

                case "outdated":
                    {
                        lsReturnValue = "outdated.svg";
                        break;
                    }

                case "reboot":
                    {
                        lsReturnValue = "reboot.svg";
                        break;
                    }
            }
            return lsReturnValue;
        }

        /// <summary>
        /// Maps a manufacturer name to a logo file by comparing the whole lowercased name, so
        /// "Hewlett Packard" finds hp.svg but "HP" does not. Names without a case fall back to
        /// "transparent.png", and a null name throws at ToLower.
        /// </summary>
        public static string GetImageForManufacturer(string lsManufacturer)
        {
            string lsReturnValue = "transparent.png";

            switch (lsManufacturer.ToLower())
            {
                case "acer":
                    {
                        lsReturnValue = "acer.svg";
                        break;
                    }

                case "brother":
                    {
                        lsReturnValue = "brother.svg";
                        break;
                    }

                case "broadcom":
                    {
                        lsReturnValue = "broadcom.svg";
                        break;
                    }

                case "chicony":
                    {
                        lsReturnValue = "chicony.svg";
                        break;
                    }

                case "konica minolta":
                    {
                        lsReturnValue = "konica.svg";
                        break;
                    }

                case "kyocera":
                    {
                        lsReturnValue = "kyocera.svg";
                        break;
                    }

                case "epson":
                    {
                        lsReturnValue = "epson.svg";
                        break;
                    }

                case "carl zeiss":
                    {
                        lsReturnValue = "zeiss.svg";
                        break;
                    }

                case "oki":
                    {
                        lsReturnValue = "oki.svg";
                        break;
                    }

                case "ricoh":
                    {
                        lsReturnValue = "ricoh.svg";
                        break;
                    }

                case "dell":
                    {
                        lsReturnValue = "dell.svg";
                        break;
                    }

                case "sandisk":
                    {
                        lsReturnValue = "sandisk.svg";
                        break;
                    }

                // Matches the "Western Digital" value set by FlattenHDDManufacturerModelAndName.
                case "western digital":
                    {
                        lsReturnValue = "westerndigital.svg";
                        break;
                    }

                case "kingston":
                    {
                        lsReturnValue = "kingston.svg";
                        break;
                    }

                case "conexant":
                    {
                        lsReturnValue = "conexant.svg";
                        break;
                    }

                case "maxdata":
                    {
                        lsReturnValue = "maxdata.svg";
                        break;
                    }

                case "analog devices":
                    {
                        lsReturnValue = "analog.svg";
                        break;
                    }

                case "synaptics":
                    {
                        lsReturnValue = "synaptics.svg";
                        break;
                    }

                case "crestron":
                    {
                        lsReturnValue = "crestron.svg";
                        break;
                    }

                case "aoc":
                    {
                        lsReturnValue = "aoc.svg";
                        break;
                    }

                case "canon":
                    {
                        lsReturnValue = "canon.svg";
                        break;
                    }

                case "logitech":
                    {
                        lsReturnValue = "logitech.svg";
                        break;
                    }

                case "beckhoff":
                    {
                        lsReturnValue = "beckhoff.svg";
                        break;
                    }

                case "lenovo":
                    {
                        lsReturnValue = "lenovo.svg";
                        break;
                    }

                case "razer":
                    {
                        lsReturnValue = "razer.svg";
                        break;
                    }

                case "parallels":
                    {
                        lsReturnValue = "parallels.svg";
                        break;
                    }

                case "hewlett packard":
                    {
                        lsReturnValue = "hp.svg";
                        break;
                    }

                case "microsoft":
                    {
                        lsReturnValue = "microsoft.svg";
                        break;
                    }

                case "matrox":
                    {
                        lsReturnValue = "matrox.svg";
                        break;
                    }

                case "apple":
                    {
                        lsReturnValue = "apple.svg";
                        break;
                    }

                case "vmware":
                    {
                        lsReturnValue = "vmware.svg";
                        break;
                    }

                case "fujitsu":
                    {
                        lsReturnValue = "fujitsu.svg";
                        break;
                    }

                case "gestetner":
                    {
                        lsReturnValue = "gestetner.svg";
                        break;
                    }

                case "intel":
                    {
                        lsReturnValue = "intel.svg";
                        break;
                    }

                case "wortmann":
                    {
                        lsReturnValue = "wortmann.svg";
                        break;
                    }

                case "asus":
                    {
                        lsReturnValue = "asus.svg";
                        break;
                    }

                case "amd":
                    {
                        lsReturnValue = "amd.svg";
                        break;
                    }

                case "gigabyte":
                    {
                        lsReturnValue = "gigabyte.svg";
                        break;
                    }

                case "national instruments":
                    {
                        lsReturnValue = "nationalinstruments.svg";
                        break;
                    }

                case "packard bell":
                    {
                        lsReturnValue = "packardbell.svg";
                        break;
                    }

                case "toshiba":
                    {
                        lsReturnValue = "toshiba.svg";
                        break;
                    }

                case "samsung":
                    {
                        lsReturnValue = "samsung.svg";
                        break;
                    }

                case "sony":
                    {
                        lsReturnValue = "sony.svg";
                        break;
                    }

                case "philips":
                    {
                        lsReturnValue = "philips.svg";
                        break;
                    }

                case "benq":
                    {
                        lsReturnValue = "benq.svg";
                        break;
                    }

                case "lg":
                    {
                        lsReturnValue = "lg.svg";
                        break;
                    }

                case "nec":
                    {
                        lsReturnValue = "nec.svg";
                        break;
                    }

                case "eizo":
                    {
                        lsReturnValue = "eizo.svg";
                        break;
                    }

                case "xerox":
                    {
                        lsReturnValue = "xerox.svg";
                        break;
                    }

                case "nvidia":
                    {
                        lsReturnValue = "nvidia.svg";
                        break;
                    }

                case "realtek":
                    {
                        lsReturnValue = "realtek.svg";
                        break;
                    }

                case "leica":
                    {
                        lsReturnValue = "leica.svg";
                        break;
                    }

            }
            return lsReturnValue;
        }
    }
}
