/*
 * Builds lookup data for report and shop screens: a list of Windows versions, the deployment
 * targets and package file formats a user can pick, a device's last reboot time worked out from
 * two sources, and an XML schema read as a single line of text. The methods share no fields. Each
 * list method creates a new DataTable of string columns, fills it row by row and returns it, so
 * the caller owns the result. Translated labels come from clsString.TranslateItem, which gets the
 * caller's item table by reference on every call. Only the version list uses the database, through
 * the clsDB object passed to it.
 */
using System;
using System.Data;
using System.Linq;
using System.Web.UI;
using WelraNex;
using static elements.clsNextDeployment;

namespace elements
{
public partial class clsReport
    {

        /// <summary>
        /// Returns one row per operating-system variant. Rows from the database come first, except
        /// those whose ostitle begins with "W10". Then come fixed Windows 10 and 11 rows, followed
        /// by copies derived from those fixed rows. The connection is switched on before the query
        /// and switched off just before the method returns.
        /// </summary>
        public DataTable GetWindowsVersions(clsDB lcDB)
        {
            DataTable loWindowsVersions = new DataTable();

            // "os" holds the short key, "osfamily" the group label, "ostitle" the long display
            // name and "version" a dotted version string. Nothing in this method writes "order",
            // so it stays DBNull in every row.
            loWindowsVersions.Columns.Add("os", typeof(string));
            loWindowsVersions.Columns.Add("osfamily", typeof(string));
            loWindowsVersions.Columns.Add("ostitle", typeof(string));
            loWindowsVersions.Columns.Add("version", typeof(string));
            loWindowsVersions.Columns.Add("order", typeof(Int32));


            //os added with an sql string
            lcDB.Connected = true;
            // The left outer join keeps an OS that has no family; its null family columns become
            // empty text through ToString. Sorting on [order] sets the order of the database rows
            // at the top of the result, and the brackets are needed because ORDER is an SQL
            // keyword.
            DataTable loSqlResult = lcDB.GetDataTable("select * from pe_os left outer join pe_osfamily on pe_osfamily.osfamily_id=pe_os.osfamily_id order by [order] asc", true);
            foreach (DataRow dr in loSqlResult.Rows)
            {
                // Database rows keyed "W10..." are skipped here, so all Windows 10 entries come
                // from the fixed rows below. Database rows with any other key, including Windows
                // 11 keys, are kept.
                if (!dr["ostitle"].ToString().StartsWith("W10")) { 
                    DataRow loNewDr = loWindowsVersions.NewRow();
                    // The database short title becomes the "os" key, and the long title becomes
                    // the display "ostitle".
                    loNewDr["os"] = dr["ostitle"].ToString();
                    loNewDr["osfamily"] = dr["sFamilyTitle"].ToString();
                    loNewDr["ostitle"] = dr["oslongtitle"].ToString();
                    // The version stays empty text when none of the three prefix tests below
                    // matches the key.
                    loNewDr["version"] = "";
                    if (loNewDr["os"].ToString().StartsWith("W7"))
                    {
                        loNewDr["version"] = "6.1.7600.0";
                    }
                    // A "W81" key also starts with "W8". It first receives this value and is then
                    // overwritten by the next test. The W81 test must stay after the W8 test, or
                    // every W81 row would keep the W8 version.
                    if (loNewDr["os"].ToString().StartsWith("W8"))
                    {
                        loNewDr["version"] = "6.2.9200.0";
                    }
                    if (loNewDr["os"].ToString().StartsWith("W81"))
                    {
                        loNewDr["version"] = "6.3.9200.0";
                    }
                    loWindowsVersions.Rows.Add(loNewDr);
                }
            }


            //Windows 10 x86
            DataRow r111 = loWindowsVersions.NewRow();
            r111["os"] = "W10PRO x86";
            r111["osfamily"] = "Windows 10 x86";
            r111["ostitle"] = "Windows 10 Professional x86 (1507)";
            r111["version"] = "10.0.10240.0";
            loWindowsVersions.Rows.Add(r111);

            DataRow r112 = loWindowsVersions.NewRow();
            r112["os"] = "W10PRO x86";
            r112["osfamily"] = "Windows 10 x86";
            r112["ostitle"] = "Windows 10 Professional x86 (1511)";
            r112["version"] = "10.0.10586.3";
            loWindowsVersions.Rows.Add(r112);

            DataRow r113 = loWindowsVersions.NewRow();
            r113["os"] = "W10PRO x86";
            r113["osfamily"] = "Windows 10 x86";
            r113["ostitle"] = "Windows 10 Professional x86 (1607)";
            r113["version"] = "10.0.14393.10";
            loWindowsVersions.Rows.Add(r113);

            DataRow r114 = loWindowsVersions.NewRow();
            r114["os"] = "W10PRO x86";
            r114["osfamily"] = "Windows 10 x86";
            r114["ostitle"] = "Windows 10 Professional x86 (1703)";
            r114["version"] = "10.0.15063.138";
            loWindowsVersions.Rows.Add(r114);

            DataRow r115 = loWindowsVersions.NewRow();
            r115["os"] = "W10PRO x86";
            r115["osfamily"] = "Windows 10 x86";
            r115["ostitle"] = "Windows 10 Professional x86 (1709)";
            r115["version"] = "10.0.16299.19";
            loWindowsVersions.Rows.Add(r115);

            DataRow r116 = loWindowsVersions.NewRow();
            r116["os"] = "W10PRO x86";
            r116["osfamily"] = "Windows 10 x86";
            r116["ostitle"] = "Windows 10 Professional x86 (1803)";
            r116["version"] = "10.0.17134.48";
            loWindowsVersions.Rows.Add(r116);

            DataRow r117 = loWindowsVersions.NewRow();
            r117["os"] = "W10PRO x86";
            r117["osfamily"] = "Windows 10 x86";
            r117["ostitle"] = "Windows 10 Professional x86 (1809)";
            r117["version"] = "10.0.17763.1";
            loWindowsVersions.Rows.Add(r117);

            DataRow r118 = loWindowsVersions.NewRow();
            r118["os"] = "W10PRO x86";
            r118["osfamily"] = "Windows 10 x86";
            r118["ostitle"] = "Windows 10 Professional x86 (1903)";
            r118["version"] = "10.0.18362.1";
            loWindowsVersions.Rows.Add(r118);

            DataRow r119 = loWindowsVersions.NewRow();
            r119["os"] = "W10PRO x86";
            r119["osfamily"] = "Windows 10 x86";
            r119["ostitle"] = "Windows 10 Professional x86 (1909)";
            r119["version"] = "10.0.18363.1";
            loWindowsVersions.Rows.Add(r119);

            DataRow r120 = loWindowsVersions.NewRow();
            r120["os"] = "W10PRO x86";
            r120["osfamily"] = "Windows 10 x86";
            r120["ostitle"] = "Windows 10 Professional x86 (20H1)";
            r120["version"] = "10.0.19041.1";
            loWindowsVersions.Rows.Add(r120);

            DataRow r121 = loWindowsVersions.NewRow();
            r121["os"] = "W10PRO x86";
            r121["osfamily"] = "Windows 10 x86";
            r121["ostitle"] = "Windows 10 Professional x86 (20H2)";
            r121["version"] = "10.0.19042.1";
            loWindowsVersions.Rows.Add(r121);

            DataRow r122 = loWindowsVersions.NewRow();
            r122["os"] = "W10PRO x86";
            r122["osfamily"] = "Windows 10 x86";
            r122["ostitle"] = "Windows 10 Professional x86 (21H1)";
            r122["version"] = "10.0.19043.1";
            loWindowsVersions.Rows.Add(r122);

            DataRow r123 = loWindowsVersions.NewRow();
            r123["os"] = "W10PRO x86";
            r123["osfamily"] = "Windows 10 x86";
            r123["ostitle"] = "Windows 10 Professional x86 (21H2)";
            r123["version"] = "10.0.19044.1";
            loWindowsVersions.Rows.Add(r123);

            DataRow r124 = loWindowsVersions.NewRow();
            r124["os"] = "W10PRO x86";
            r124["osfamily"] = "Windows 10 x86";
            r124["ostitle"] = "Windows 10 Professional x86 (22H2)";
            r124["version"] = "10.0.19045.1";
            loWindowsVersions.Rows.Add(r124);

            ////Windows 10 x64
            foreach (DataRow dr in loWindowsVersions.Select("", ""))
            {
                if (dr["os"].ToString() == "W10PRO x86")
                {
                    DataRow r211 = loWindowsVersions.NewRow();
                    r211["os"] = "W10PRO x64";
                    r211["osfamily"] = "Windows 10 x64";
                    r211["ostitle"] = dr["ostitle"].ToString().Replace("x86", "x64");
                    r211["version"] = dr["version"].ToString();
                    loWindowsVersions.Rows.Add(r211);
                }
            }


            //Windows 11 x64
            DataRow r311 = loWindowsVersions.NewRow();
            r311["os"] = "W11PRO x64";
            r311["osfamily"] = "Windows 11 x64";
            r311["ostitle"] = "Windows 11 Professional x64 (21H2)";
            r311["version"] = "10.0.22000.556";
            loWindowsVersions.Rows.Add(r311);

            DataRow r312 = loWindowsVersions.NewRow();
            r312["os"] = "W11PRO x64";
            r312["osfamily"] = "Windows 11 x64";
            r312["ostitle"] = "Windows 11 Professional x64 (22H2)";
            r312["version"] = "10.0.22621.105";
            loWindowsVersions.Rows.Add(r312);

            DataRow r313 = loWindowsVersions.NewRow();
            r313["os"] = "W11PRO x64";
            r313["osfamily"] = "Windows 11 x64";
            r313["ostitle"] = "Windows 11 Professional x64 (23H2)";
            r313["version"] = "10.0.22631.614";
            loWindowsVersions.Rows.Add(r313);

            DataRow r314 = loWindowsVersions.NewRow();
            r314["os"] = "W11PRO x64";
            r314["osfamily"] = "Windows 11 x64";
            r314["ostitle"] = "Windows 11 Professional x64 (24H2)";
            r314["version"] = "10.0.26100.863";
            loWindowsVersions.Rows.Add(r314);




            //Windows Enterprise
            foreach (DataRow dr in loWindowsVersions.Select("", ""))
            {
                if (dr["os"].ToString() == "W10PRO x86")
                {
                    DataRow rent1 = loWindowsVersions.NewRow();
                    rent1["os"] = "W10ENT x86";
                    rent1["osfamily"] = "Windows 10 x86";
                    // Only the word "Professional" in the title changes. The version is copied
                    // unchanged, so both editions match the same build string.
                    rent1["ostitle"] = dr["ostitle"].ToString().Replace("Professional", "Enterprise");
                    rent1["version"] = dr["version"].ToString();
                    loWindowsVersions.Rows.Add(rent1);
                }
                if (dr["os"].ToString() == "W11PRO x64")
                {
                    DataRow rent1 = loWindowsVersions.NewRow();
                    rent1["os"] = "W11ENT x64";
                    rent1["osfamily"] = "Windows 11 x64";
                    rent1["ostitle"] = dr["ostitle"].ToString().Replace("Professional", "Enterprise");
                    rent1["version"] = dr["version"].ToString();
                    loWindowsVersions.Rows.Add(rent1);
                }

            }
            // A third pass builds 64-bit Enterprise rows from the x86 Pro rows, swapping both the
            // architecture word and the edition word. It reads the x86 rows, not the x64 Pro rows,
            // so all four Windows 10 variants come from the one fixed x86 list. Example: "Windows
            // 10 Professional x86 (22H2)" becomes "Windows 10 Enterprise x64 (22H2)" with version
            // "10.0.19045.1". This pass adds 14 rows, bringing the fixed Windows 10 rows to 56.
            foreach (DataRow dr in loWindowsVersions.Select("", ""))
            {
                if (dr["os"].ToString() == "W10PRO x86")
                {
                    DataRow rent1 = loWindowsVersions.NewRow();
                    rent1["os"] = "W10ENT x64";
                    rent1["osfamily"] = "Windows 10 x64";
                    rent1["ostitle"] = dr["ostitle"].ToString().Replace("x86", "x64").Replace("Professional", "Enterprise");
                    rent1["version"] = dr["version"].ToString();
                    loWindowsVersions.Rows.Add(rent1);

                }
            }


            // No step after the query reads the database, so switching the connection off here
            // only closes it once the in-memory table is complete.
            lcDB.Connected = false;

            // Row order in the result is: database rows, Windows 10 Pro x86, Windows 10 Pro x64,
            // Windows 11 Pro, then Enterprise rows for Windows 10 x86, Windows 11 and Windows 10
            // x64, in that order.
            return loWindowsVersions;
        }

        /// <summary>
        /// Builds the deployment targets a shop user can choose from. Each row has a display name,
        /// a key in "value", an icon path in "image", and "enabled" stored as the text "true" or
        /// "false", not as a bool. lbAlternate picks one of two lists that share a single entry.
        /// lsClientId can add extra entries to the standard list only.
        /// </summary>
        public DataTable GetShopDeploymentFormats(string lsClientId, ref DataTable loItemTable, string lsLanguage, bool lbAlternate)
        {
            DataTable loResult = new DataTable();

            loResult.Columns.Add("name", typeof(string));
            loResult.Columns.Add("value", typeof(string));
            loResult.Columns.Add("image", typeof(string));
            loResult.Columns.Add("enabled", typeof(string));




            // This is the standard list. Entries named through TranslateItem are localized using
            // the caller's item table; the rest have fixed names. Each "value" is the name of a
            // DeploymentSolutionType member, produced by Convert.ToString, so renaming a member
            // changes the key that reaches callers.
            if (!lbAlternate)
            {
                DataRow r1 = loResult.NewRow();
                r1["name"] = clsString.TranslateItem("deploymenttitledeliveries", "global", lsLanguage, ref loItemTable);
                r1["value"] = Convert.ToString(DeploymentSolutionType.deliveries);
                r1["enabled"] = "true";
                r1["image"] = "/fragments2/content/images/deliveries_16.png";
                loResult.Rows.Add(r1);


                DataRow r2 = loResult.NewRow();
                r2["name"] = clsString.TranslateItem("deploymenttitlesccm", "global", lsLanguage, ref loItemTable);
                r2["value"] = Convert.ToString(DeploymentSolutionType.sccm);
                r2["enabled"] = "true";
                r2["image"] = "/fragments2/content/images/deployment_sccm_16.png";
                loResult.Rows.Add(r2);

                DataRow r3 = loResult.NewRow();
                r3["name"] = clsString.TranslateItem("deploymenttitleintune", "global", lsLanguage, ref loItemTable);
                r3["value"] = Convert.ToString(DeploymentSolutionType.intune);
                r3["enabled"] = "true";
                r3["image"] = "/fragments2/content/images/deployment_intune_16.png";
                loResult.Rows.Add(r3);

                DataRow r3b = loResult.NewRow();
                r3b["name"] = clsString.TranslateItem("deploymenttitleintuneoffline", "global", lsLanguage, ref loItemTable);
                r3b["value"] = Convert.ToString(DeploymentSolutionType.intunewinoffline);
                r3b["enabled"] = "true";
                r3b["image"] = "/fragments2/content/images/deployment_intune_16.png";
                loResult.Rows.Add(r3b);

                DataRow r4 = loResult.NewRow();
                r4["name"] = clsString.TranslateItem("deploymenttitledattormm", "global", lsLanguage, ref loItemTable);
                r4["value"] = Convert.ToString(DeploymentSolutionType.dattormm);
                r4["enabled"] = "true";
                r4["image"] = "/fragments2/content/images/deployment_dattormm.svg";
                loResult.Rows.Add(r4);

                DataRow r4winget = loResult.NewRow();
                r4winget["name"] = "Microsoft WinGet";
                r4winget["value"] = Convert.ToString(DeploymentSolutionType.winget);
                r4winget["enabled"] = "true";
                r4winget["image"] = "/fragments2/content/images/deployment_winget.svg";
                loResult.Rows.Add(r4winget);

                DataRow r4fslogixmask = loResult.NewRow();
                r4fslogixmask["name"] = "Microsoft FSLogix App Masking";
                r4fslogixmask["value"] = Convert.ToString(DeploymentSolutionType.fslogixmask);
                r4fslogixmask["enabled"] = "true";
                r4fslogixmask["image"] = "/fragments2/content/images/deployment_fslogixmask.svg";
                loResult.Rows.Add(r4fslogixmask);

                DataRow r4defenderwhitelist = loResult.NewRow();
                r4defenderwhitelist["name"] = "Microsoft Defender Profile";
                r4defenderwhitelist["value"] = Convert.ToString(DeploymentSolutionType.defenderwhitelist);
                r4defenderwhitelist["enabled"] = "true";
                r4defenderwhitelist["image"] = "/fragments2/content/images/deployment_defenderwhitelist.svg";
                loResult.Rows.Add(r4defenderwhitelist);

                // Entries with "enabled" set to "false" are still added. Hiding them or greying
                // them out is left to the code that reads the column.
                DataRow r5 = loResult.NewRow();
                r5["name"] = "Microsoft ClickOnce";
                r5["value"] = Convert.ToString(DeploymentSolutionType.clickonce);
                r5["enabled"] = "false";
                r5["image"] = "/fragments2/content/images/transparent.png";
                loResult.Rows.Add(r5);

                DataRow r6 = loResult.NewRow();
                r6["name"] = clsString.TranslateItem("deploymenttitleappvserver", "global", lsLanguage, ref loItemTable);
                r6["value"] = Convert.ToString(DeploymentSolutionType.appvserver);
                r6["enabled"] = "false";
                r6["image"] = "/fragments2/content/images/transparent.png";
                loResult.Rows.Add(r6);


                DataRow r61 = loResult.NewRow();
                r61["name"] = clsString.TranslateItem("deploymenttitlemsixappattach", "global", lsLanguage, ref loItemTable);
                r61["value"] = Convert.ToString(DeploymentSolutionType.msixappattach);
                r61["enabled"] = "false";
                r61["image"] = "/fragments2/content/images/transparent.png";
                loResult.Rows.Add(r61);

                DataRow r62 = loResult.NewRow();
                r62["name"] = clsString.TranslateItem("deploymenttitlemsixweb", "global", lsLanguage, ref loItemTable);
                r62["value"] = Convert.ToString(DeploymentSolutionType.msixweb);
                r62["enabled"] = "false";
                r62["image"] = "/fragments2/content/images/transparent.png";
                loResult.Rows.Add(r62);

                DataRow r7 = loResult.NewRow();
                r7["name"] = "netECM";
                r7["value"] = Convert.ToString(DeploymentSolutionType.netecm);
                r7["enabled"] = "true";
                r7["image"] = "/fragments2/content/images/deployment_netecm_16.png";
                loResult.Rows.Add(r7);

                DataRow r8 = loResult.NewRow();
                r8["name"] = "VI Clients";
                r8["value"] = Convert.ToString(DeploymentSolutionType.viclient);
                r8["enabled"] = "true";
                r8["image"] = "/fragments2/content/images/transparent.png";
                loResult.Rows.Add(r8);

                DataRow r9 = loResult.NewRow();
                r9["name"] = "Airwatch";
                r9["value"] = Convert.ToString(DeploymentSolutionType.airwatch);
                r9["enabled"] = "true";
                r9["image"] = "/fragments2/content/images/deployment_airwatch_16.png";
                loResult.Rows.Add(r9);

                DataRow r10 = loResult.NewRow();
                r10["name"] = "Flexera CSI";
                r10["value"] = Convert.ToString(DeploymentSolutionType.secunia);
                r10["enabled"] = "true";
                r10["image"] = "/fragments2/content/images/deployment_secunia_16.png";
                loResult.Rows.Add(r10);

                DataRow r11 = loResult.NewRow();
                r11["name"] = "Baramundi";
                r11["value"] = Convert.ToString(DeploymentSolutionType.baramundi);
                r11["enabled"] = "true";
                r11["image"] = "/fragments2/content/images/deployment_baramundi_16.png";
                loResult.Rows.Add(r11);

                DataRow r12 = loResult.NewRow();
                r12["name"] = "Columbus";
                r12["value"] = Convert.ToString(DeploymentSolutionType.columbus);
                r12["enabled"] = "true";
                r12["image"] = "/fragments2/content/images/deployment_columbus_16.png";
                loResult.Rows.Add(r12);

                DataRow r13 = loResult.NewRow();
                r13["name"] = "Ivanti DSM";
                r13["value"] = Convert.ToString(DeploymentSolutionType.dsm);
                r13["enabled"] = "true";
                r13["image"] = "/fragments2/content/images/deployment_heat_16.png";
                loResult.Rows.Add(r13);
            }

            //alternate deployments

            if (lbAlternate)
            {
                DataRow r201 = loResult.NewRow();
                r201["name"] = "Windows Firewall";
                r201["value"] = "windowsfirewall";
                r201["enabled"] = "true";
                r201["image"] = "/fragments2/content/images/transparent.png";
                loResult.Rows.Add(r201);
            }

            if (lbAlternate)
            {
                DataRow r202 = loResult.NewRow();
                r202["name"] = "Windows Defender";
                r202["value"] = "windowsdefender";
                r202["enabled"] = "true";
                r202["image"] = "/fragments2/content/images/transparent.png";
                loResult.Rows.Add(r202);
            }

            if (lbAlternate)
            {
                DataRow r203 = loResult.NewRow();
                r203["name"] = "AppLocker";
                r203["value"] = "applocker";
                r203["enabled"] = "true";
                r203["image"] = "/fragments2/content/images/transparent.png";
                loResult.Rows.Add(r203);
            }

            if (lbAlternate)
            {
                DataRow r204 = loResult.NewRow();
                r204["name"] = "Microsoft UEV";
                r204["value"] = "uev";
                r204["enabled"] = "true";
                r204["image"] = "/fragments2/content/images/transparent.png";
                loResult.Rows.Add(r204);
            }

            if (lbAlternate)
            {
                DataRow r205 = loResult.NewRow();
                r205["name"] = "Microsoft Extension GPO";
                r205["value"] = "gpo";
                r205["enabled"] = "true";
                r205["image"] = "/fragments2/content/images/transparent.png";
                loResult.Rows.Add(r205);
            }


            // This entry is added in both modes. It ends the alternate list, and in the standard
            // list it sits between the main entries and the trailing disabled ones.
            DataRow ret1 = loResult.NewRow();
            ret1["name"] = "Ivanti RES";
            ret1["value"] = Convert.ToString(DeploymentSolutionType.res);
            ret1["enabled"] = "true";
            ret1["image"] = "/fragments2/content/images/transparent.png";
            loResult.Rows.Add(ret1);


            // The four trailing disabled entries and the per-client entries belong only to the
            // standard list.
            if (!lbAlternate)
            {
                DataRow ret2 = loResult.NewRow();
                ret2["name"] = "Matrix42";
                ret2["value"] = Convert.ToString(DeploymentSolutionType.matrix42);
                ret2["enabled"] = "false";
                ret2["image"] = "/fragments2/content/images/deployment_matrix42_16.png";
                loResult.Rows.Add(ret2);
            }

            if (!lbAlternate)
            {
                DataRow ret3 = loResult.NewRow();
                ret3["name"] = "OPSI";
                ret3["value"] = Convert.ToString(DeploymentSolutionType.opsi);
                ret3["enabled"] = "false";
                ret3["image"] = "/fragments2/content/images/deployment_opsi_16.png";
                loResult.Rows.Add(ret3);
            }

            if (!lbAlternate)
            {
                DataRow ret6 = loResult.NewRow();
                ret6["name"] = "Chocolatey";
                ret6["value"] = Convert.ToString(DeploymentSolutionType.chocolatey);
                ret6["enabled"] = "false";
                ret6["image"] = "https://portal.example/fragments2/content/images/deployment_chocolatey_16.png";
                loResult.Rows.Add(ret6);
            }

            if (!lbAlternate)
            {
                DataRow ret7 = loResult.NewRow();
                ret7["name"] = "BulkTesting";
                ret7["value"] = Convert.ToString(DeploymentSolutionType.bulktesting);
                ret7["enabled"] = "false";
                ret7["image"] = "https://portal.example/fragments2/content/images/transparent.png";
                loResult.Rows.Add(ret7);
            }

            if (!lbAlternate)
            {

                // Client ids are matched regardless of case by lowercasing lsClientId and
                // comparing it with a fixed lowercase id. lsClientId must not be null in standard
                // mode, because ToLower is called on it; in alternate mode it is never read. Each
                // of the two ids adds one entry with a plain string key, and any other id adds
                // nothing.
                if (lsClientId.ToLower() == "bdcf2bfd-ee31-4007-9fc6-f257b9c9aaab")
                {
                    DataRow r21 = loResult.NewRow();
                    r21["name"] = "ALSAREN";
                    r21["value"] = "uem";
                    r21["enabled"] = "true";
                    r21["image"] = "https://portal.example/fragments2/content/images/transparent.png";
                    loResult.Rows.Add(r21);
                }

                if (lsClientId.ToLower() == "595e221c-81f3-44c4-9870-a01f4a49b81e")
                {
                    DataRow r21 = loResult.NewRow();
                    r21["name"] = "SCCM Advanced";
                    r21["value"] = "sccmadvanced";
                    r21["enabled"] = "true";
                    r21["image"] = "https://portal.example/fragments2/content/images/transparent.png";
                    loResult.Rows.Add(r21);
                }

            }

            // The standard list has 24 rows, or 25 when the client id matches one of the two ids
            // above. The alternate list has 6 rows.
            return loResult;
        }


        //get last reboot time for devices
        public static DateTime GetLastRebootForDevice(string lsComputerId, string lsComputerMetaLastReboot, DataTable loWMILastRebootTable )
        {
            // Logs the device id, the metadata value and the row count of the collected table at
            // info level before any parsing, so a wrong result can be traced back to its inputs.
            writeToLogFile("getlastrebootfordevice " + lsComputerId, ClueLogLevel._2_INFO);
            writeToLogFile("getlastrebootfordevice lsComputerMetaLastReboot " + lsComputerMetaLastReboot, ClueLogLevel._2_INFO);
            writeToLogFile("getlastrebootfordevice " + loWMILastRebootTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);

            // A metadata value that begins with "00" is treated as missing, so the collected table
            // decides instead. lsComputerMetaLastReboot must not be null, because StartsWith is
            // called on it.
            if (lsComputerMetaLastReboot.StartsWith("00"))
            {
                lsComputerMetaLastReboot = "";
            }

            // The fixed date parsed here is the sentinel for "no known reboot". Callers get
            // exactly this value back when neither source yields a usable time.
            DateTime loLastRebootTime = Convert.ToDateTime("2000-01-01");
            DateTime loWMILastReboot = Convert.ToDateTime("2000-01-01");

            // Rows are filtered on computerid, with single quotes doubled so an id containing one
            // cannot break the filter expression. A null id becomes an empty string and matches
            // only rows whose id is empty. When several rows match, the last one that parses wins.
            foreach (DataRow drWMI in loWMILastRebootTable.Select("computerid='" + (lsComputerId ?? "").Replace("'", "''") + "'"))
            {
                try
                {
                    // value0 is read as a compact timestamp: characters 0-3 are the year, 4-5 the
                    // month, 6-7 the day, 8-9 the hour, 10-11 the minute and 12-13 the second.
                    // These are rebuilt into a "yyyy-MM-ddTHH:mm:ss" string. Anything after the
                    // fourteenth character is ignored, so no offset in it is applied.
                    loWMILastReboot = Convert.ToDateTime(
                    drWMI["value0"].ToString().Substring(0, 4) + "-" +
                    drWMI["value0"].ToString().Substring(4, 2) + "-" +
                    drWMI["value0"].ToString().Substring(6, 2) + "T" +
                    drWMI["value0"].ToString().Substring(8, 2) + ":" +
                    drWMI["value0"].ToString().Substring(10, 2) + ":" +
                    drWMI["value0"].ToString().Substring(12, 2));
                }
                catch { }
                // A value shorter than fourteen characters, or one that is not a valid date, makes
                // Substring or Convert throw. The empty catch then leaves loWMILastReboot at its
                // previous value, either the sentinel or an earlier row's time, and this line logs
                // that value.
                writeToLogFile("getlastrebootfordevice wmi " + loWMILastReboot.ToString(), ClueLogLevel._2_INFO);
            }

            writeToLogFile("getlastrebootfordevice wmi " + loWMILastReboot.ToString(), ClueLogLevel._2_INFO);

            // When a metadata value is present, it alone decides the result. If it cannot be
            // parsed, the method returns the sentinel even when a valid collected time exists.
            if (lsComputerMetaLastReboot.ToString() != "")
            {
                loLastRebootTime = Convert.ToDateTime("2000-01-01");
                try
                {
                    // Convert.ToDateTime parses using the current culture's date rules, so the
                    // same text can succeed on one server and fail on another.
                    loLastRebootTime = Convert.ToDateTime(lsComputerMetaLastReboot);
                }
                catch { }
            }
            else
            {
                // The collected time is used only if some row parsed to a value other than the
                // sentinel; otherwise the sentinel is returned.
                if (loWMILastReboot != Convert.ToDateTime("2000-01-01"))
                {
                    loLastRebootTime = loWMILastReboot;
                }
            }
            return loLastRebootTime;
        }



        /// <summary>
        /// Returns the package file formats offered for one deployment key. Each row has a name, a
        /// key in "value" and an icon path. Rows are added or skipped by exact, case-sensitive
        /// comparisons on lsDepoyment. A null key matches none of the tests, so it gets the same
        /// three rows as any key not listed.
        /// </summary>
        public DataTable GetShopPackageFileFormats(string lsDepoyment, ref DataTable loItemTable, string lsLanguage)
        {
            DataTable loResult = new DataTable();

            loResult.Columns.Add("name", typeof(string));
            loResult.Columns.Add("value", typeof(string));
            loResult.Columns.Add("image", typeof(string));

            // The two keys tested here get neither "deliveries" format. Every other key, including
            // "deliveries" itself, gets both.
            if (!((lsDepoyment == "airwatch") || (lsDepoyment == "intune")))
            {
                DataRow r1 = loResult.NewRow();
                r1["name"] = clsString.TranslateItem("deploymenttitledeployxml", "global", lsLanguage, ref loItemTable);
                r1["value"] = "deliveries";
                r1["image"] = "https://portal.example/fragments2/content/images/deliveries_16.png";
                loResult.Rows.Add(r1);
            }

            if (!((lsDepoyment == "airwatch") || (lsDepoyment == "intune")))
            {
                DataRow r1 = loResult.NewRow();
                r1["name"] = clsString.TranslateItem("deploymenttitledeployxmlcore", "global", lsLanguage, ref loItemTable);
                r1["value"] = "deliveriescore";
                r1["image"] = "https://portal.example/fragments2/content/images/deliveries_16.png";
                loResult.Rows.Add(r1);
            }

            // The generic "appdeploy" format is offered only to keys outside this six-key list.
            // For example, "deliveries" gets deliveries and deliveriescore but not appdeploy,
            // while a key not listed gets all three.
            if (!((lsDepoyment == "deliveries") ||
                (lsDepoyment == "airwatch") ||
                (lsDepoyment == "intune") ||
                (lsDepoyment == "opsi") ||
                (lsDepoyment == "columbus") ||
                (lsDepoyment == "dsm")))
            {

                DataRow r2 = loResult.NewRow();
                r2["name"] = clsString.TranslateItem("deploymenttitleappdeploy", "global", lsLanguage, ref loItemTable);
                r2["value"] = "appdeploy";
                r2["image"] = "https://portal.example/fragments2/content/images/deployment_appdeploy_16.png";
                loResult.Rows.Add(r2);
            }

            // The two keys that got no "deliveries" formats receive "msiwrapped" instead, and one
            // of them also gets the extra wrapped format from the next block. Each of the two
            // therefore ends up with at least one row.
            if ((lsDepoyment == "airwatch") || (lsDepoyment == "intune"))
            {
                DataRow r3 = loResult.NewRow();
                r3["name"] = "MSI Wrapped";
                r3["value"] = "msiwrapped";
                r3["image"] = "https://portal.example/fragments2/content/images/file_msi_16.png";
                loResult.Rows.Add(r3);
            }

            if ((lsDepoyment == "intune"))
            {
                DataRow r3 = loResult.NewRow();
                r3["name"] = "Intune Wrapped";
                r3["value"] = "intunewrapped";
                r3["image"] = "https://portal.example/fragments2/content/images/deployment_intune_16.png";
                loResult.Rows.Add(r3);
            }

            // These two blocks give their keys a format of their own in place of appdeploy, since
            // both keys are in the exclusion list above. Each such key ends with three rows:
            // deliveries, deliveriescore and its own format.
            if ((lsDepoyment == "columbus"))
            {

                DataRow r3 = loResult.NewRow();
                r3["name"] = "Columbus";
                r3["value"] = "columbus";
                r3["image"] = "https://portal.example/fragments2/content/images/deployment_columbus_16.png";
                loResult.Rows.Add(r3);
            }


            if ((lsDepoyment == "dsm"))
            {

                DataRow r3 = loResult.NewRow();
                r3["name"] = "Landesk DSM";
                r3["value"] = "dsm";
                r3["image"] = "https://portal.example/fragments2/content/images/deployment_heat_16.png";
                loResult.Rows.Add(r3);
            }


            return loResult;
        }


        /// <summary>
        /// Reads deploy.xsd from the content folder under lsMapPath and returns it with all
        /// carriage returns, line feeds and tabs removed. Returns an empty string if the file does
        /// not exist. Example: "&lt;a&gt;\r\n\t&lt;b/&gt;" becomes "&lt;a&gt;&lt;b/&gt;". The parts
        /// are joined with a backslash, so lsMapPath is expected to be a Windows directory path.
        /// </summary>
        public static string GetXSD(string lsMapPath)
        {
            string lsXSD = "";
            if (System.IO.File.Exists(lsMapPath + "\\content\\deploy.xsd"))
            {
                lsXSD = System.IO.File.ReadAllText(lsMapPath + "\\content\\deploy.xsd");
                // Spaces are kept, so any indentation made of spaces stays in the returned text;
                // only these four control sequences are removed.
                lsXSD = lsXSD.Replace("\r\n", string.Empty); //remove
                lsXSD = lsXSD.Replace("\r", string.Empty); //remove
                lsXSD = lsXSD.Replace("\n", string.Empty); //remove
                lsXSD = lsXSD.Replace("\t", string.Empty); //remove
            }            
            return lsXSD;
        }



    }
}
