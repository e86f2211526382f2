/*
 * Reads licence fields out of an encrypted licence key. The constructor decrypts the key once and
 * keeps the plain text. Every property then calls GetValue, which finds a "name=" marker and
 * returns the text up to the next "|". Feature flags are true only for the exact value "1".
 * Numeric and date properties fall back to fixed defaults when the field is missing or does not
 * convert. Product is taken from the prefix the key text starts with.
 */
using System;
using System.Security;
using System.Windows.Forms;

namespace elements
{
    public class clsLicense
    {
        /// <summary>
        /// Holds the decrypted key text that every property scans again on each read. Nothing is
        /// cached per field.
        /// </summary>
        private string csLicenseKey = "";

        /// <summary>
        /// The key is decrypted here, once per instance, so later property reads do no
        /// cryptographic work.
        /// </summary>
        public clsLicense(string lsLicenseKey)
        {
            elements.clsEncryption encryption = new clsEncryption();
            csLicenseKey = encryption.DecryptString(lsLicenseKey, "");
            encryption = null;
        }

        public int CustomerNo
        {
            get
            {
                int liResult = 0;

                try
                {
                    // A missing field gives an empty string, which Convert.ToInt32 rejects, so the
                    // caught exception leaves the number at 0.
                    liResult = Convert.ToInt32(GetValue("no"));
                }
                catch
                {

                }
                return liResult;
            }
        }

        public string Product
        {
            get
            {
                string lsResult = "";
                // The prefix is compared case-insensitively. The four prefixes cannot overlap, so
                // at most one assignment fires, and a key with none of them gives an empty string.
                if (csLicenseKey.ToLower().StartsWith("fragments")){lsResult = "fragments";}
                if (csLicenseKey.ToLower().StartsWith("deliveries")) { lsResult = "deliveries"; }
                if (csLicenseKey.ToLower().StartsWith("traces")) { lsResult = "traces"; }
                if (csLicenseKey.ToLower().StartsWith("shop")) { lsResult = "shop"; }
                return lsResult;
            }
        }

        public bool FragmentsRobot
        {
            get
            {
                // Any value other than exactly "1", including a missing field or a "1" with
                // trailing spaces, makes the flag false. The other feature flags follow the same
                // rule.
                if (GetValue("rob") == "1") { return true; } else { return false; }
            }
        }

        public bool FragmentsOffice
        {
            get
            {
                if (GetValue("off") == "1") { return true; } else { return false; }
            }
        }

        public bool DeliveriesStaging
        {
            get
            {
                if (GetValue("stg") == "1") { return true; } else { return false; }
            }
        }

        public bool DeliveriesStore
        {
            get
            {
                if (GetValue("sto") == "1") { return true; } else { return false; }
            }
        }

        public bool DeliveriesPatching
        {
            get
            {
                if (GetValue("ptc") == "1") { return true; } else { return false; }
            }
        }

        public bool DeliveriesWrapper
        {
            get
            {
                
                if (GetValue("wrp") == "1") { return true; } else { return false; }
            }
        }

        public bool DeliveriesPinBoard
        {
            get
            {
                if (GetValue("pbo") == "1") { return true; } else { return false; }
            }
        }

        public bool DeliveriesVirtualApp
        {
            get
            {
                if (GetValue("vap") == "1") { return true; } else { return false; }
            }
        }

        public bool DeliveriesHome
        {
            get
            {
                if (GetValue("hom") == "1") { return true; } else { return false; }
            }
        }

        public bool DeliveriesPrinter
        {
            get
            {
                if (GetValue("prt") == "1") { return true; } else { return false; }
            }
        }

        public bool DeliveriesRemoteApp
        {
            get
            {
                if (GetValue("rap") == "1") { return true; } else { return false; }
            }
        }

        public bool DeliveriesPrivate
        {
            get
            {
                if (GetValue("prv") == "1") { return true; } else { return false; }
            }
        }

        public bool TracesAdvancedHardware
        {
            get
            {
                if (GetValue("avh") == "1") { return true; } else { return false; }
            }
        }

        public bool TracesAdvancedSoftware
        {
            get
            {
                if (GetValue("avs") == "1") { return true; } else { return false; }
            }
        }

        public bool DeliveriesRemote
        {
            get
            {
                if (GetValue("rdp") == "1") { return true; } else { return false; }
            }
        }

        public bool DeliveriesInstallRobot
        {
            get
            {
                // This reads the same "rob" field as FragmentsRobot, so the two flags always
                // agree.
                if (GetValue("rob") == "1") { return true; } else { return false; }
            }
        }

        public bool DeliveriesVNC
        {
            get
            {
                if (GetValue("vnc") == "1") { return true; } else { return false; }
            }
        }

        public bool DeliveriesBackup
        {
            get
            {
                if (GetValue("bak") == "1") { return true; } else { return false; }
            }
        }

        public bool DeliveriesBroker
        {
            get
            {
                if (GetValue("brk") == "1") { return true; } else { return false; }
            }
        }

        public bool DeliveriesFastWrapper
        {
            get
            {
                if (GetValue("fas") == "1") { return true; } else { return false; }
            }
        }

        public bool DeliveriesMobile
        {
            get
            {
                if (GetValue("mob") == "1") { return true; } else { return false; }
            }
        }

        public bool TracesEventvwr
        {
            get
            {
                if (GetValue("evw") == "1") { return true; } else { return false; }
            }
        }

        public bool TracesLicenses
        {
            get
            {
                if (GetValue("lic") == "1") { return true; } else { return false; }
            }
        }

        public bool TracesMonitor
        {
            get
            {
                if (GetValue("mon") == "1") { return true; } else { return false; }
            }
        }

        public bool TracesUsage
        {
            get
            {
                if (GetValue("usg") == "1") { return true; } else { return false; }
            }
        }

        public bool ShopBrowse
        {
            get
            {
                if (GetValue("shp") == "1") { return true; } else { return false; }
            }
        }

        public bool ShopTicket
        {
            get
            {
                if (GetValue("tik") == "1") { return true; } else { return false; }
            }
        }

        public bool ShopJournal
        {
            get
            {
                if (GetValue("jou") == "1") { return true; } else { return false; }
            }
        }

        public bool ShopTransfer
        {
            get
            {
                if (GetValue("trn") == "1") { return true; } else { return false; }
            }
        }

        public string CustomerName
        {
            get
            {
                return GetValue("cn");
            }
        }

        public int AmountOfItems
        {
            get
            {
                int liResult = 0;

                try
                {
                    liResult = Convert.ToInt32(GetValue("it"));
                }
                catch
                {

                }

                // When the customer name field is empty or missing, 100 is returned whatever "it"
                // holds. AmountOfPCs applies the same rule.
                if (GetValue("cn") == "") { liResult = 100; }

                return liResult;

            }
        }

        public int AmountOfPCs
        {
            get
            {
                int liResult = 0;

                try
                {
                    liResult = Convert.ToInt32(GetValue("pc"));
                }
                catch
                {

                }

                if (GetValue("cn") == "") { liResult = 100; }
                return liResult;

            }
        }

        public int AmountOfClients
        {
            get
            {
                // Unlike the other counts, this one defaults to 2 when the "cl" field is missing
                // or is not a number.
                int liResult = 2;

                try
                {
                    liResult = Convert.ToInt32(GetValue("cl"));
                }
                catch
                {

                }
                return liResult;

            }
        }

        public DateTime EndOfLife
        {
            get
            {
                // This fixed fallback date is returned when "eo" is missing or cannot be read as a
                // date by the current culture.
                DateTime ldResult = Convert.ToDateTime("1990-01-01");

                try
                {
                    ldResult = Convert.ToDateTime(GetValue("eo"));
                }
                catch
                {

                }
                return ldResult;

            }
        }

        /// <summary>
        /// Finds the first occurrence of the name followed by "=" and returns the text after it, up
        /// to the next "|". With the key text fragments|no=42|rob=1, GetValue("no") finds "no=" at
        /// index 10, takes from index 13 to get 42|rob=1, then cuts at "|" to return 42.
        /// </summary>
        private string GetValue(string lsName)
        {
            string lsResult = "";

            // The test is "> 0", so a marker at the very start of the key text is not found. Only
            // the searched name is lower-cased, not the key text.
            if (csLicenseKey.IndexOf(lsName.ToLower() + "=") > 0)
            {
                lsResult = csLicenseKey.Substring(csLicenseKey.IndexOf(lsName.ToLower() + "=") + (lsName.Length + 1));
            }

            // A "|" at index 0 also fails the "> 0" test, so a value that is empty and directly
            // followed by a separator is not cut here.
            if (lsResult.IndexOf("|") > 0)
            {
                lsResult = lsResult.Substring(0, lsResult.IndexOf("|"));
            }

            return lsResult;
        }
    }
}
